using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using KjCrypt;
using SecBase;
using SecCert;
using SecOptions;
using SecShare;
using Xunit;

namespace Suite.Tests.Ssl
{
	/// <summary>A self-signed RSA certificate (PEM and a legacy PFX for Mono) made by openssl.</summary>
	public class SslCerts
	{
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "ssl_" + Guid.NewGuid().ToString("N"));
		public string Cert { get { return Path.Combine(Dir, "c.pem"); } }
		public string Key { get { return Path.Combine(Dir, "k.pem"); } }
		public string Pfx { get { return Path.Combine(Dir, "s.pfx"); } }

		public SslCerts()
		{
			Directory.CreateDirectory(Dir);
			Run("req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=localhost -keyout " + Key + " -out " + Cert).WaitForExit();
			Run("pkcs12 -export -legacy -passout pass:pw -in " + Cert + " -inkey " + Key + " -out " + Pfx).WaitForExit();
		}

		public static Process Run(string args)
		{
			var psi = new ProcessStartInfo("openssl", args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
			return Process.Start(psi);
		}

		public static int FreePort()
		{
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}
	}

	/// <summary>openssl s_server on loopback; Output collects what it prints (data from the client too).</summary>
	public class SServer : IDisposable
	{
		public readonly int Port = SslCerts.FreePort();
		public readonly Process Proc;
		public readonly StringBuilder Output = new StringBuilder();

		public SServer(SslCerts certs, string protocol)
		{
			Proc = SslCerts.Run("s_server -accept 127.0.0.1:" + Port + " -cert " + certs.Cert + " -key " + certs.Key + " " + protocol);
			var ready = new ManualResetEvent(false);
			Proc.OutputDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); if (e.Data == "ACCEPT") ready.Set(); };
			Proc.ErrorDataReceived += (s, e) => { lock (Output) Output.AppendLine(e.Data); };
			Proc.BeginOutputReadLine();
			Proc.BeginErrorReadLine();
			Assert.True(ready.WaitOne(10000), "s_server did not start");
		}

		public bool WaitFor(string text)
		{
			for (int i = 0; i < 100; i++, Thread.Sleep(50)) lock (Output) if (Output.ToString().Contains(text)) return true;
			return false;
		}

		public void Dispose()
		{
			try { Proc.Kill(); } catch { }
		}
	}

	public class SslTests : IClassFixture<SslCerts>
	{
		private const string Tls10 = "-tls1 -cipher AES128-SHA:AES256-SHA:@SECLEVEL=0";
		private readonly SslCerts _certs;
		public SslTests(SslCerts certs) { _certs = certs; }

		// as 004 AsClient.connect makes its outside socket: options given, Connect runs the handshake
		private static secSocket clientSocket(SecuProtoFlags proto, CredVerifyMode mode)
		{
			var so = new SecurityOptions(proto);
			so.AllowedAlgorithms = CipherFlags.Ssa3_GroA_Rsa_aes128sha | CipherFlags.Ssa3_GroA_DSS_aes256sha;
			so.Entity = ConnectionEnd.Client;
			so.VerifyMode = mode;
			so.CommonName = "localhost";
			return new secSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp, so);
		}

		[Fact]
		public void Client_Tls10_handshake_and_data_both_ways()
		{
			using (var srv = new SServer(_certs, Tls10))
			{
				secSocket s = clientSocket(SecBase.SecuProtoFlags.Default, CredVerifyMode.noNeed);
				s.Connect(new IPEndPoint(IPAddress.Loopback, srv.Port));
				Assert.True(srv.WaitFor("CIPHER is AES128-SHA"));
				byte[] hello = Encoding.ASCII.GetBytes("hello from secSocket\n");
				Assert.Equal(hello.Length, s.Send(hello, 0, hello.Length, System.Net.Sockets.SocketFlags.None));
				Assert.True(srv.WaitFor("hello from secSocket"));
				srv.Proc.StandardInput.WriteLine("hello from s_server");
				srv.Proc.StandardInput.Flush();
				byte[] buf = new byte[100];
				IAsyncResult ar = s.BeginReceive(buf, 0, buf.Length, System.Net.Sockets.SocketFlags.None, null, null);
				int n = s.EndReceive(ar);
				Assert.Equal("hello from s_server\n", Encoding.ASCII.GetString(buf, 0, n));
				s.Shutdown(SocketShutdown.Both, 1000);
				s.Close("[test]", 100);
			}
		}

		[Fact]
		public void Client_untrusted_certificate_fails_with_NG_and_alert()
		{
			using (var srv = new SServer(_certs, Tls10))
			{
				secSocket s = clientSocket(SecBase.SecuProtoFlags.Default, CredVerifyMode.Auto);
				var ex = Assert.Throws<SecurityException>(() => s.Connect(new IPEndPoint(IPAddress.Loopback, srv.Port)));
				Assert.StartsWith("NG:", ex.Message);
				Assert.Contains("certificate was rejected", ex.Message);
				Assert.True(srv.WaitFor("alert bad certificate"));
			}
		}

		[Fact]
		public void Client_protocol_refused_by_server_reports_its_alert()
		{
			using (var srv = new SServer(_certs, "-tls1_2"))
			{
				// as NetConn.startTls: a plain connection upgraded afterwards
				secSocket s = new secSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				s.Connect(new IPEndPoint(IPAddress.Loopback, srv.Port));
				var so = new SecurityOptions(SecBase.SecuProtoFlags.TLS1);
				so.VerifyMode = CredVerifyMode.noNeed;
				string r = s.UpgradeToSecueProtocol(so);
				Assert.StartsWith("NG:", r);
				Assert.Contains("ProtocolVersion", r);
				s.Close("[test]", 100);
			}
		}

		[Fact]
		public void Server_accepts_tls_client_with_pfx()
		{
			// as 004 AsServer_s + AsClient.insideReceive: accept plain, then upgrade as server with the PFX
			var listen = new secSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			listen.Bind(new IPEndPoint(IPAddress.Loopback, 0));
			listen.Listen(5);
			int port = ((IPEndPoint)listen.LocalEndPoint).Port;
			IAsyncResult acc = listen.BeginAccept(null, null);
			var tcp = new TcpClient();
			tcp.Connect(IPAddress.Loopback, port);
			var soc = new secSocket(listen.EndAccept(acc), new SecurityOptions(listen.ProtocolFlags));
			var so = new SecurityOptions((SecBase.SecuProtoFlags)6);
			so.Entity = ConnectionEnd.server;
			string err;
			so.Certificate = Certificate.createFromPfxFile(null, out err, _certs.Pfx, "pw", true, KeysetLocation.MACHINE_KEYSET);
			Assert.Equal("OK:", err);
			var ssl = new SslStream(tcp.GetStream(), false, (a, b, c, d) => true);
			var auth = ssl.AuthenticateAsClientAsync("localhost");
			Assert.Equal("OK:", soc.UpgradeToSecueProtocol(so));
			auth.Wait(10000);
			ssl.Write(Encoding.ASCII.GetBytes("ping"));
			byte[] buf = new byte[10];
			int n = soc.EndReceive(soc.BeginReceive(buf, 0, buf.Length, System.Net.Sockets.SocketFlags.None, null, null));
			Assert.Equal("ping", Encoding.ASCII.GetString(buf, 0, n));
			soc.EndSend(soc.BeginSend(Encoding.ASCII.GetBytes("pong"), 0, 4, System.Net.Sockets.SocketFlags.None, null, null));
			n = ssl.Read(buf, 0, buf.Length);
			Assert.Equal("pong", Encoding.ASCII.GetString(buf, 0, n));
			soc.Close("[test]", 100);
			listen.Close("[test]", 100);
		}

		[Fact]
		public void Pfx_with_wrong_password_gives_NG()
		{
			string err;
			Assert.Null(Certificate.createFromPfxFile(null, out err, _certs.Pfx, "wrong", true, KeysetLocation.MACHINE_KEYSET));
			Assert.StartsWith("NG:", err);
		}
	}

	public class SslCryptoTests
	{
		private static byte[] fill(byte b, int n) { byte[] r = new byte[n]; for (int i = 0; i < n; i++) r[i] = b; return r; }
		private static string hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }

		[Fact]
		public void Tls10_PRF_matches_known_vector()
		{
			// secret 48 x 0xab, label "PRF Testvector", seed 64 x 0xcd (the TLS 1.0 PRF test vector)
			var prf = new PRF_deriveBytes(null, fill(0xab, 48), "PRF Testvector", fill(0xcd, 64));
			Assert.Equal("d3d4d1e349b5d515044666d51de32bab258cb521b6b053463e354832fd976754", hex(prf.GetBytes(32)));
			Assert.Equal("443bcf9a296519bc289abcbc1187e4eb", hex(prf.GetBytes(16)));	// the stream goes on
		}

		[Fact]
		public void Ssl3_record_MAC_and_master_secret_match_known_values()
		{
			byte[] secret = new byte[20];
			for (int i = 0; i < 20; i++) secret[i] = (byte)i;
			var mac = new Ssl3RecordMac(HashType.SHA1, secret);
			Assert.Equal("97b32681bbdc089ff9aa09e372cc02952cc66713", hex(mac.ComputeHash(Encoding.ASCII.GetBytes("record data"))));
			byte[] pre = new byte[48];
			pre[0] = 3;
			for (int i = 2; i < 48; i++) pre[i] = (byte)(i - 2);
			Assert.Equal("fba4d5cc41ef0ce463c143879496a9ae4802bb1f2f3c6ea5b4543387e171dd2028f5d5f2f0cbce6658dcf58eb377bc4a",
				hex(Ssl3_ciphers.generateMasterSecret(pre, fill(1, 32), fill(2, 32))));
		}

		[Fact]
		public void Record_layer_round_trip_and_tampered_record_is_rejected()
		{
			CipherDefinition def = CipherSuites.get_cipherDefinition(CipherFlags.Ssa3_GroA_Rsa_aes128sha);
			byte[] key = fill(7, 16), iv = fill(9, 16), macKey = fill(5, 20);
			var tx = new RecLayer(null, new ProtocolVersion(3, 1));
			var rx = new RecLayer(null, new ProtocolVersion(3, 1));
			tx.setStateLocal(def.createTransform(key, iv, true), def.BulkCipherName, new HMACSHA1(macKey));
			rx.setStateRemote(def.createTransform(key, iv, false), def.BulkCipherName, new HMACSHA1(macKey));
			byte[] data = Encoding.ASCII.GetBytes("some application data");
			for (int i = 0; i < 2; i++)	// the second record checks the chained IV and the sequence number
			{
				byte[] rec = tx.encryptBytes(data, 0, data.Length, ContentType.application_data);
				Assert.Equal(data, rx.decrypt(new RecMessage(rec, 0)).byteData);
			}
			byte[] bad = tx.encryptBytes(data, 0, data.Length, ContentType.application_data);
			bad[bad.Length - 20] ^= 1;
			var ex = Assert.Throws<SslException>(() => rx.decrypt(new RecMessage(bad, 0)));
			Assert.Equal(ErrorEnum.BadRecordMac, ex.ErrorEnum);
		}

		[Fact]
		public void RijndaelUtil_round_trip()
		{
			string enc = RijndaelUtil.simpleEncrypt("KEY_PLACEHOLDER", "secret text", "UTF-8");
			Assert.NotEqual("secret text", enc);
			Assert.Equal("secret text", RijndaelUtil.simpleDecrypt("KEY_PLACEHOLDER", enc));
			var r = new RijndaelUtil(fill(1, 16), fill(2, 16));
			Assert.True(r.EncDec);
			Assert.Equal(new byte[] { 1, 2, 3 }, r.decrypt(r.encrypt(new byte[] { 1, 2, 3 })));
		}
	}
}
