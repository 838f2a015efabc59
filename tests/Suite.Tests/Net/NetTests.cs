using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using KjTcpIp;
using TorveNix;
using Xunit;

namespace Suite.Tests.Net
{
	/// <summary>HttpAccess against an in-process HttpListener on 127.0.0.1.</summary>
	public class HttpAccessTests : IDisposable
	{
		private readonly HttpListener _ls = new HttpListener();
		private readonly string _base;
		private readonly string _dir = Path.Combine(Path.GetTempPath(), "netTests_" + Guid.NewGuid().ToString("N"));

		public HttpAccessTests()
		{
			Directory.CreateDirectory(_dir);
			var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			_base = "http://127.0.0.1:" + port + "/";
			_ls.Prefixes.Add(_base);
			_ls.Start();
			new Thread(serve) { IsBackground = true }.Start();
		}

		private void serve()
		{
			while (_ls.IsListening) {
				HttpListenerContext c;
				try { c = _ls.GetContext(); } catch { return; }
				var q = c.Request; var r = c.Response;
				byte[] body = Encoding.UTF8.GetBytes("<html>" + q.Url.AbsolutePath + " cookie=" + q.Headers["Cookie"] + "</html>");
				switch (q.Url.AbsolutePath) {
					case "/redirect": r.StatusCode = 302; r.RedirectLocation = "/target"; break;
					case "/setcookie": r.AppendHeader("Set-Cookie", "sid=abc123; path=/"); break;
					case "/missing": r.StatusCode = 404; break;
					case "/gzip":
						var ms = new MemoryStream();
						using (var gz = new GZipStream(ms, CompressionMode.Compress, true)) gz.Write(body, 0, body.Length);
						body = ms.ToArray(); r.AppendHeader("Content-Encoding", "gzip"); break;
					case "/deflate":
						var zs = new MemoryStream();
						zs.WriteByte(0x78); zs.WriteByte(0x9C);
						using (var df = new DeflateStream(zs, CompressionMode.Compress, true)) df.Write(body, 0, body.Length);
						body = zs.ToArray(); r.AppendHeader("Content-Encoding", "deflate"); break;
					case "/chunked": r.SendChunked = true; break;
					case "/post": body = Encoding.UTF8.GetBytes(new StreamReader(q.InputStream).ReadToEnd() + "|" + q.ContentType); break;
				}
				r.ContentType = "text/html; charset=utf-8";
				if (!r.SendChunked) r.ContentLength64 = body.Length;
				r.OutputStream.Write(body, 0, body.Length);
				r.Close();
			}
		}

		public void Dispose() { _ls.Close(); try { Directory.Delete(_dir, true); } catch { } }

		private HttpAccess get(string path, TripleStr jar = null, byte[] post = null, string ctype = "application/x-www-form-urlencoded")
		{
			var ha = new HttpAccess(null, _base.TrimEnd('/') + path, null, false, _dir);
			var px = new ProxySet(false, false, "", -1, "", -1, null);
			string h; int p; bool sec;
			px.getServer(ha.URL, out h, out p, out sec);
			Assert.True(post == null ? ha.init_getHeader(h, p, px.AbsoluteURI, true) : ha.init_postHeader(h, p, px.AbsoluteURI, ctype, post));
			ha.setCookie(jar, ha.URL);
			Assert.True(ha.getWebPage(10, 1, sec));
			return ha;
		}

		[Fact]
		public void Redirect_cookies_and_encoded_bodies()
		{
			var ha = get("/redirect");
			Assert.Equal(302, ha.ResultCode.Value);
			Assert.Equal(_base + "target", ha.isRelocated(3));
			TripleStr jar = null;
			get("/setcookie").receivedCookies(ref jar);
			string cf = Path.Combine(_dir, "cookie.txt");
			Assert.True(HttpAccess.saveCookie(jar, cf));
			Assert.Contains("cookie=sid=abc123", get("/page", HttpAccess.loadCookie(cf, 3600)).PageTextBody);
			ha = get("/gzip");
			Assert.Null(ha.isRelocated(3));
			Assert.Equal("<html>/gzip cookie=</html>", ha.PageTextBody);
			Assert.Equal("<html>/deflate cookie=</html>", get("/deflate").PageTextBody);
			Assert.Equal("<html>/chunked cookie=</html>", get("/chunked").PageTextBody);
		}

		[Fact]
		public void MultiCollector_saves_every_url()
		{
			var urls = new SSSutil();
			urls.put_nM(_base + "one.html", null, null);
			urls.put_nM(_base + "two.html", null, null);
			var coll = new HttpMultiCollector(urls, false, HttpMultiCollector.waitMsecHint(urls, 5, 10), _dir, null);
			var done = new ManualResetEvent(false);
			int downloads = 0;
			CollectEndEventArgs end = null;
			coll.addEv_OnDownloadEnd((s, e) => Interlocked.Increment(ref downloads));
			coll.addEv_OnCollectEnd((s, e) => { end = e; done.Set(); });
			Assert.True(coll.goCollect(2, 0));
			Assert.True(done.WaitOne(30000));
			Assert.True(end.result);
			Assert.Equal(2, downloads);
			string url, baseUrl, local, mode;
			Assert.True(end.getTop(out url, out baseUrl, out local, out mode));
			Assert.Equal("text", mode);
			Assert.Contains(new Uri(url).AbsolutePath, File.ReadAllText(local));
		}

		[Fact]
		public void Post_form_and_errors()
		{
			var fp = new webPageFormParams("<form action=\"/post\"><input type=hidden name=tok value=\"a&amp;b\"><input name=user value=x></form>", 0, null);
			Assert.True(fp.setParam("user", true, "名前", false));
			Assert.Equal("/post", fp.UrlAction);
			var ha = get(fp.UrlAction, null, Encoding.ASCII.GetBytes(fp.get_postData_urlencoded("UTF-8")));
			Assert.StartsWith("tok=a%26b&user=%e5%90%8d%e5%89%8d|application/x-www-form-urlencoded", ha.PageTextBody);
			var mp = new webPageFormParams(null, 0, null);
			string file = Path.Combine(_dir, "up.bin");
			File.WriteAllText(file, "FILEDATA");
			mp.Add_textInput(false, "key", "v1", false, false);
			mp.Add_fileInput(false, "media", file, false, false);
			string ctype;
			byte[] mbody = mp.get_postData_multipartFormData("UTF-8", out ctype).Byte;
			ha = get("/post", null, mbody, ctype);
			Assert.Contains("name=\"media\"; filename=\"up.bin\"", ha.PageTextBody);
			Assert.Contains("FILEDATA", ha.PageTextBody);
			Assert.EndsWith("|" + ctype, ha.PageTextBody);
			Assert.Equal(404, get("/missing").ResultCode.Value);
			var bad = new HttpAccess(null, "http://127.0.0.1:1/", null, false, _dir);
			Assert.True(bad.init_getHeader("127.0.0.1", 1, false, true));
			Assert.False(bad.getWebPage(5, 1, false));
		}
	}

	/// <summary>MailAnalyze on a sample multipart mail with encoded words and Received lines.</summary>
	public class MailAnalyzeTests
	{
		[Fact]
		public void Multipart_encoded_words_and_received()
		{
			string dir = Path.Combine(Path.GetTempPath(), "ma_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			string f = Path.Combine(dir, "m.txt");
			File.WriteAllText(f, "Received: from mx.example.net (mx.example.net [192.0.2.7]) by local\r\n"
				+ "From: =?UTF-8?B?5aSq6YOO?= <taro@example.com>\r\nTo: hana@example.org\r\n"
				+ "Subject: =?UTF-8?B?44GT44KT44Gr44Gh44Gv?=\r\nMIME-Version: 1.0\r\n"
				+ "Content-Type: multipart/mixed; boundary=\"BB\"\r\n\r\n"
				+ "--BB\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n"
				+ Convert.ToBase64String(Encoding.UTF8.GetBytes("本文です")) + "\r\n--BB--\r\n");
			var ma = new MailAnalyze(false, dir, f);
			Assert.True(ma.analyze());
			Assert.Equal("こんにちは", ma.get_subject(""));
			Assert.Equal("taro@example.com", ma.get_From(false, "", "")[0]);
			Assert.Contains("192.0.2.7", ma.get_ReceivedList());
			Assert.Contains("本文です", ma.get_blocksContentsAny("text/plain", true));
		}
	}

	/// <summary>The proxy choice of ProxySet: hosts on the exclusion list are reached directly.</summary>
	public class ProxySetTests
	{
		[Fact]
		public void Excluded_hosts_go_direct()
		{
			var list = new StringUtil(null, 0);
			list.put(".example.com");
			var px = new ProxySet(true, true, "proxy.test", 8080, "", -1, list);
			string h; int p; bool sec;
			Assert.True(px.getServer("http://www.example.com/a.html", out h, out p, out sec));
			Assert.Equal("www.example.com", h);
			Assert.Equal(80, p);
			Assert.True(px.getServer("http://other.test/", out h, out p, out sec));
			Assert.Equal("proxy.test", h);
			Assert.Equal(8080, p);
			var set = new StringUtil(null, 0);
			set.put("Intra.Example.Org");
			Assert.Equal(1, px.set_noProxyForList(set));
			Assert.True(px.getServer("http://intra.example.org/", out h, out p, out sec));
			Assert.Equal("intra.example.org", h);
		}
	}

	/// <summary>deChunker on a saved chunked reply (the dechunk step of a captured download).</summary>
	public class DeChunkerTests
	{
		[Fact]
		public void Chunked_file_is_joined()
		{
			string dir = Path.Combine(Path.GetTempPath(), "dc_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			string head = "HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n";
			string f = Path.Combine(dir, "reply.bin");
			File.WriteAllText(f, head + "5\r\nhello\r\n7;x=y\r\n, world\r\n0\r\n\r\n");
			string outFile;
			Assert.StartsWith("OK", new deChunker(null).dechunkFile(f, head.Length, dir, out outFile));
			Assert.Equal("hello, world", File.ReadAllText(outFile));
		}
	}

	/// <summary>POP3 and IMAP against the dovecot that .ci/run starts on 127.0.0.1:11110/11143.</summary>
	[Collection("testuser mailbox")]
	public class MailServerTests
	{
		internal static string dropMail(string subject)
		{
			string d = "/tmp/suite_dovecot/home/testuser/Maildir/new";
			Directory.CreateDirectory(d);
			string f = Path.Combine(d, Guid.NewGuid().ToString("N") + ".mail");
			File.WriteAllText(f, "From: a@example.com\r\nTo: testuser@example.com\r\nSubject: " + subject + "\r\n\r\nbody\r\n.line\r\n");
			return f;
		}

		[Fact]
		public void Pop3_receives_deletes_and_rejects_bad_password()
		{
			dropMail("pop-one");
			string dir = Path.Combine(Path.GetTempPath(), "p3_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			var big = new Pop3_access("127.0.0.1", 11110, dir, "");
			big.set_user("testuser", "testpass");
			big.RetrMaxSize = 10;
			Assert.True(big.receive(30));
			Assert.True(big.is_moreMailOnServer());
			Assert.DoesNotContain(".line", File.ReadAllText(big.mail_fname));
			var p3 = new Pop3_access("127.0.0.1", 11110, dir, "|APOP|");
			p3.set_user("testuser", "testpass");
			Assert.True(p3.receive(30));
			Assert.True(p3.mail_count >= 1);
			string text = File.ReadAllText(p3.mail_fname);
			Assert.Contains("\r\n.line\r\n", text);
			var again = new Pop3_access("127.0.0.1", 11110, dir, "");
			again.set_user("testuser", "testpass");
			Assert.True(again.receive(30));
			Assert.Equal(0, again.mail_count);
			var bad = new Pop3_access("127.0.0.1", 11110, dir, "");
			bad.set_user("testuser", "wrong");
			Assert.False(bad.receive(30));
			Assert.Equal(4, bad.errorNo_MailReceive);
			var refused = new Pop3_access("127.0.0.1", 1, dir, "");
			Assert.False(refused.receive(5));
			Assert.Equal(2, refused.errorNo_MailReceive);
		}

		[Fact]
		public void Imap4_headers_fetch_flags_and_missing_mail()
		{
			dropMail("imap-one");
			var i4 = new Imap4("127.0.0.1", 11143, SecBase.SecuProtoFlags.None, null);
			Assert.StartsWith("OK:", i4.connect(10000));
			Assert.StartsWith("NG:", new Imap4("127.0.0.1", 11143, SecBase.SecuProtoFlags.None, null).login("testuser", "wrong", 10000) ?? "NG:");
			Assert.StartsWith("OK:", i4.login_cramMD5("testuser", "testpass"));
			int t = 10000; BindataUtil heads; FetchInfo fi; long val; LSutil st;
			Assert.StartsWith("OK:", i4.getHeaders("INBOX", ref t, out heads, out fi, out val, out st));
			long uid; string flags; long size;
			int idx = fi.GetTail(out uid, out flags, out size, false);
			Assert.NotEqual(fi.NullIndex, idx);
			int sz;
			byte[] mail = i4.fetchTheMail("INBOX", uid, ref t, out sz);
			Assert.Contains("Subject: imap-one", Encoding.ASCII.GetString(mail));
			Assert.StartsWith("OK:", i4.setMessageFlags_flagged("INBOX", val, uid.ToString(), ref t));
			LSutil fl, st2;
			Assert.StartsWith("OK:", i4.getFlags("INBOX", ref t, ref val, out fl, out st2));
			Assert.Contains("\\Flagged", fl.getString_byLong(uid, ""));
			Assert.Null(i4.fetchTheMail("INBOX", 999999, ref t, out sz));
			string box = new ModUtf7().Utf8ToModUtf7("テスト" + Guid.NewGuid().ToString("N").Substring(0, 6));
			Assert.Equal(box, new ModUtf7().Utf8ToModUtf7(new ModUtf7().fromModUtf7(box)));
			Assert.StartsWith("OK:", i4.createMailBox(box, 5000));
			Assert.StartsWith("OK:", i4.copyMails("INBOX", val, uid.ToString(), box, ref t));
			string up = Path.GetTempFileName();
			File.WriteAllText(up, "From: u@example.com\r\nSubject: uploaded\r\n\r\nbody\r\n");
			var files = new SSSutil();
			files.put_nM(up, "", null);
			string upName = null;
			Assert.Equal(1, i4.uploadMails(ref files, -1, "+0900", box, ref t).getTop(ref upName, true));
			long val2;
			Assert.StartsWith("OK:", i4.getHeaders(box, ref t, out heads, out fi, out val2, out st));
			Assert.Equal(2, fi.Length);
			Assert.StartsWith("OK:", i4.moveMails(box, val2, "1:*", "INBOX", ref t));
			Assert.StartsWith("OK:", i4.unSelect(5000));
			Assert.StartsWith("OK:", i4.deleteMailBox(box, 5000));
			i4.logout(5000, true);
		}
	}

	/// <summary>The IMAP mail-list job of Imap4util (login from a config, folder list, INBOX list file).</summary>
	[Collection("testuser mailbox")]
	public class Imap4utilTests
	{
		[Fact]
		public void Login_folders_and_inbox_list()
		{
			MailServerTests.dropMail("imap-list");
			string dir = Path.Combine(Path.GetTempPath(), "i4u_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			var cfg = new StringUtil(null, 0);
			foreach (string l in new[] { "imap4.server: 127.0.0.1", "imap4.port: 11143", "imap4.user: testuser", "imap4.pass: testpass",
				"imap4.cramMD5: true", "SERVER-ID: s1", "LOCAL-DIR: " + dir }) cfg.put(l);
			var util = new Imap4util(dir);
			string err;
			Imap4 i4 = util.loginImap4(cfg, dir, out err);
			Assert.NotNull(i4);
			SSSutil boxes = null, inf = null, dirs = null;
			Assert.StartsWith("OK", util.getMailboxList(i4, ref boxes, ref inf, ref dirs));
			Assert.NotEqual(-1, boxes.getIndex_nM("INBOX"));
			LSutil st;
			string useName = null;
			Assert.True(util.createMailboxList(i4, "INBOX", out st, dir, ref useName, null, null));
			Assert.Contains("<subject>imap-list</subject>", File.ReadAllText(useName + ".use"));
			Assert.True(st.getLong_byString_nM("uidvalidity", -1) > 0);
			i4.logout(5000, true);
		}
	}

	/// <summary>KjSmtp against the exim that .ci/run starts on 127.0.0.1:11025 (smtpuser/smtppass).</summary>
	public class KjSmtpTests
	{
		[Fact]
		public void Auth_convert_and_send_with_a_rejected_recipient()
		{
			string dir = Path.Combine(Path.GetTempPath(), "smtp_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			string att = Path.Combine(dir, "data.bin");
			File.WriteAllBytes(att, new byte[] { 1, 2, 3, 250 });
			var k = new KjLog(dir, "a", 0, "mail.txt");
			k.writeText_open("UTF-8", true, "\r\n", true);
			foreach (string l in new[] { "##ElvaTo.CMD##DATE +0900", "##ElvaTo.CMD##ID", "##ElvaTo.CMD##MULTIPART-MIXED",
				"MIME-Version: 1.0", "Subject: 更新通知", "X-Subject-encoding: iso-2022-jp", "From: a@x.test", "To: bob@x.test, nosuchuser@x.test", "",
				"##ElvaTo.CMD##BOUNDARY", ".ElvaTo.encodeThis: send-charset=ISO-2022-JP send-ctEnc=7bit", "本文です", ".dot", ".ElvaTo.encodeEnd:",
				"##ElvaTo.CMD##BOUNDARY", "##ElvaTo.CMD##INC as=\"application/octet-stream\" file=\"" + att + "\" filename=\"data.bin\"",
				"##ElvaTo.CMD##BOUNDARY--" }) k.writeText_one(l);
			k.Close();
			string src = k.FileName;
			var term = new MonitoredInt(0);
			var smtp = new KjSmtp("127.0.0.1", 11025, dir, term);
			string txt, attOut;
			Assert.Equal(0, smtp.createMail_txREAL(src, "z_txt", out txt, out attOut, ref term));
			Assert.True(smtp.popBeforeSmtp(false, "testuser", "testpass", "127.0.0.1", 11110));
			Assert.False(smtp.popBeforeSmtp(true, "testuser", "wrong", "127.0.0.1", 11110));
			Assert.True(smtp.Connect(10, SecBase.SecuProtoFlags.None));
			string hello;
			Assert.True(smtp.commandSmtp_EHLO("client.test", false, out hello));
			Assert.Null(smtp.authLogin("smtpuser", "wrong", true));
			Assert.NotNull(smtp.cramMD5("smtpuser", "smtppass", true));
			Assert.True(smtp.sendFile2(txt, -1, true) > 0);
			Assert.Equal("nosuchuser@x.test", smtp.RcptToError.get_connectedValue(","));
			smtp.Disconnect();
			string got = null, gotFile = null;
			for (int i = 0; i < 100 && got == null; i++, Thread.Sleep(100))
				foreach (string f in Directory.Exists("/tmp/suite_exim/mail/new") ? Directory.GetFiles("/tmp/suite_exim/mail/new") : new string[0])
					if (File.ReadAllText(f).Contains(smtp.MessageID)) { got = File.ReadAllText(f); gotFile = f; }
			Assert.NotNull(got);
			Assert.Contains("Subject: =?iso-2022-jp?B?", got);
			Assert.Contains("Content-Type: multipart/mixed", got);
			Assert.Contains("charset=ISO-2022-JP", got);
			Assert.Contains(Encoding.GetEncoding("iso-2022-jp").GetString(Encoding.GetEncoding("iso-2022-jp").GetBytes("本文です")) , Encoding.GetEncoding("iso-2022-jp").GetString(File.ReadAllBytes(gotFile)));
			Assert.Contains("\n.dot\n", got.Replace("\r", ""));
			Assert.Contains(Convert.ToBase64String(new byte[] { 1, 2, 3, 250 }), got);
			Assert.False(new KjSmtp("127.0.0.1", 1, dir, term).Connect(5, SecBase.SecuProtoFlags.None));
		}
	}

	/// <summary>Ftp against the vsftpd that .ci/run starts on 127.0.0.1:11021 (ftptest/ftppass).</summary>
	public class FtpTests
	{
		[Fact]
		public void Mkdir_store_list_retrieve_delete()
		{
			string dir = Path.Combine(Path.GetTempPath(), "ftp_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			string local = Path.Combine(dir, "up.txt");
			File.WriteAllText(local, "ftp body");
			Assert.Equal(-3, new Ftp(1, "127.0.0.1:11021", "ftptest", "wrong", "UTF-8").Connect());
			var ftp = new Ftp(1, "127.0.0.1:11021", "ftptest", "ftppass", "UTF-8");
			Assert.Equal(0, ftp.Connect());
			Assert.StartsWith("OK:", ftp.setBinMode());
			string sub = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
			Assert.StartsWith("OK:", ftp.createDir("/tmp/suite_ftp", new[] { sub, "b" }));
			string rdir = ftp.connectName_DirDir("/tmp/suite_ftp", sub + "/b");
			Assert.StartsWith("OK:", ftp.storeFile(true, local, rdir + "/up.txt", 20, true));
			string[] names;
			Assert.StartsWith("OK:", ftp.NLST(true, rdir, false, 20, out names));
			Assert.Contains("up.txt", names);
			string reply, err;
			Assert.Equal(8L, ftp.getSizeList(false, rdir, true, null, 20, out reply, out err, 4, 0)["up.txt"]);
			string back = Path.Combine(dir, "back");
			Directory.CreateDirectory(back);
			ftp.retrieveFile(rdir + "/up.txt", back, true, 20);
			Assert.Equal("ftp body", File.ReadAllText(ftp.get_recvFileName()));
			string d = rdir, n = "UP.TXT";
			var chk = Ftp.DELE_checkModeFlags.preCheck | Ftp.DELE_checkModeFlags.igC | Ftp.DELE_checkModeFlags.afterCheck;
			Assert.StartsWith("OK:", ftp.deleteRemoteFile(true, ref d, ref n, chk));
			Assert.StartsWith("NG:", ftp.deleteRemoteFile(true, ref d, ref n, chk));
			ftp.Disconnect();
		}
	}

	/// <summary>The TLS variants over secSocket: s_server -www (11443), dovecot POP3S/IMAPS (11995/11993).</summary>
	[Collection("testuser mailbox")]
	public class TlsClientTests
	{
		[Fact]
		public void Https_pop3s_and_imaps()
		{
			string dir = Path.Combine(Path.GetTempPath(), "tls_" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			var ha = new HttpAccess(null, "https://127.0.0.1:11443/", null, false, dir);
			var px = new ProxySet(false, false, "", -1, "", -1, null);
			string h; int p; bool sec;
			px.getServer(ha.URL, out h, out p, out sec);
			Assert.True(sec);
			Assert.True(ha.init_getHeader(h, p, px.AbsoluteURI, true));
			Assert.True(ha.getWebPage(20, 1, sec));
			Assert.Equal(200, ha.ResultCode.Value);
			Assert.Contains("<HTML>", ha.PageTextBody);
			var p3 = new Pop3_access("127.0.0.1", 11995, dir, "|TLS1|");
			p3.set_user("testuser", "testpass");
			Assert.True(p3.receive(30));
			var i4 = new Imap4("127.0.0.1", 11993, SecBase.SecuProtoFlags.TLS1, null);
			Assert.StartsWith("OK:", i4.connect(10000));
			Assert.StartsWith("OK:", i4.login("testuser", "testpass", 10000));
			i4.logout(5000, true);
		}
	}
}
