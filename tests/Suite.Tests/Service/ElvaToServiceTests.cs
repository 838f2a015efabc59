using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Suite.Tests.Service
{
	/// <summary>The service started as mono-service starts it (OnStart), with a data folder made like the README's.</summary>
	public class ElvaToFixture : IDisposable
	{
		class Svc : BelvaVel.ElvaTo
		{
			public void Start() { OnStart(new string[0]); }
			public void Halt() { OnStop(); }
		}

		public static readonly int HttpPort = FreePort(), HttpsPort = FreePort(), WebPort = FreePort();
		public readonly string Home = Path.Combine(Path.GetTempPath(), "elvato_" + Guid.NewGuid().ToString("N"));
		public readonly KjUdp.UdpRecv View;
		public int WebHits;
		public string LastReferer;
		/// <summary>Pages of the loopback web server by path: content type and body; other paths get "hello from PATH".</summary>
		public readonly System.Collections.Generic.Dictionary<string, string[]> Pages = new System.Collections.Generic.Dictionary<string, string[]>();
		volatile bool _closing;
		readonly Svc _svc = new Svc();
		readonly HttpListener _web = new HttpListener();

		public ElvaToFixture()
		{
			string ctrl = Path.Combine(Home, "ctrl");
			Directory.CreateDirectory(Path.Combine(ctrl, "antiAdList"));
			Directory.CreateDirectory(Path.Combine(Home, "mail1"));
			Directory.CreateDirectory(Path.Combine(Home, "imap1"));
			File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ELVATO_HOME.cfg"), Home);
			File.WriteAllText(Path.Combine(ctrl, "ElvaTo.cfg"),
				"ElvaTo.Recv.port: " + Suite.Tests.RenvoTix.RenvoTixHost.FreeUdpPort() + "\nProxyServer.port.http: " + HttpPort + "\nProxyServer.port.https: " + HttpsPort
				+ "\nElvaTo.pfx.file: \"" + ctrl + "/ElvaTo.pfx\"\npop3.access.file: \"" + ctrl + "/pop3_dir.txt\"\n"
				+ "ElvaTo.ProxyServer.ContentsFilter: true\nhttp.access.file: \"" + ctrl + "/http_access.txt\"\n");
			File.WriteAllText(Path.Combine(ctrl, "proxySettings_SVC.txt"), "useProxy: false\n");
			File.WriteAllText(Path.Combine(ctrl, "antiAd.txt"), "* /ads/ +\nRefSw 127.0.0.1 /ref/ http://swapped.example{{PATH}}\n"
				+ "!DIV 127.0.0.1 next:nxkey\n!DIV 127.0.0.1 adbox\n!JS-DOCW 127.0.0.1 /js/,,,ad.example\n!SCR 127.0.0.1 【^other.example】trackme\n");
			File.WriteAllText(Path.Combine(ctrl, "wordDB.txt"), "-Count: nBad=1 nGood=1\r\nweather:00020000\r\n");
			File.WriteAllText(Path.Combine(ctrl, "contentsFilter_hosts_userDef.txt"), "UTF-8\r\n1,bad1.example\r\n1,bad2.example\r\n");
			File.WriteAllText(Path.Combine(ctrl, "http_access.txt"), "# web update check\n//HTTP \nrss1, NOW(+1hour)\n//---\n"
				+ "rss1.info: url=http://127.0.0.1:" + WebPort + "/feed.xml; saveheaderas=" + Home + "/rss1.hdr; savebodyas=" + Home
				+ "/rss1.xml; noticeinfo=CheckUpdate; notice=true\n");
			Pages["/feed.xml"] = new[] { "text/xml", "<rss><item>one</item></rss>" };
			File.WriteAllBytes(Path.Combine(ctrl, "antiAd.gif"), Gif);
			File.WriteAllText(Path.Combine(ctrl, "proxyLocalReply_pageTop._html"), "<html><body>");
			File.WriteAllText(Path.Combine(ctrl, "proxyLocalReply_pageBottom._html"), "</body></html>");
			File.WriteAllText(Path.Combine(ctrl, "pop3_dir.txt"),
				"# schedule\n//POP3 \nmail1, NOW(+1hour)\n//---\n//IMAP4 \nimap1, NOW(+1hour)\n//---\nmail1.dir: " + Home + "/mail1\nimap1.dir: " + Home + "/imap1\n");
			File.WriteAllText(Path.Combine(Home, "imap1", "imap4.cfg"), "imap4.server: 127.0.0.1\nimap4.port: 11143\nimap4.user: svcimap\nimap4.pass: testpass\n"
				+ "imap4.mailList: \"" + Home + "/imap1/mailList.xml\"\nimap4.fileDir: \"" + Home + "/imap1/fileDir\"\n");
			File.WriteAllText(Path.Combine(Home, "mail1", "pop3.cfg"),
				"pop3.server: 127.0.0.1\npop3.port: 11110\npop3.user: svcuser\npop3.pass: testpass\npop3.deleteMail: no\n"
				+ "pop3.fileDir: \"" + Home + "/mail1/fileDir\"\npop3.mailList: \"" + Home + "/mail1/mailList.xml\"\n");
			// the HTTPS side's certificate, with the program's own default password
			Process.Start(new ProcessStartInfo("openssl", "pkcs12 -export -legacy -in /tmp/suite_tls/cert.pem -inkey /tmp/suite_tls/key.pem"
				+ " -out " + ctrl + "/ElvaTo.pfx -passout pass:<PFX_PASSWORD>") { UseShellExecute = false }).WaitForExit();
			// one mail for the POP3 job
			string maildir = "/tmp/suite_dovecot/home/svcuser/Maildir/new/";
			if (Directory.Exists(maildir))
				File.WriteAllText(maildir + Guid.NewGuid().ToString("N") + ".svc", "From: s@example.com\r\nTo: svcuser@example.com\r\nSubject: svc-test\r\n\r\nbody\r\n");

			// the GUI's end of the UDP channel: the service reads its port from UDP_COMMAND_PORT_VIEW.txt
			View = new KjUdp.UdpRecv("VIEW", Suite.Tests.RenvoTix.RenvoTixHost.FreeUdpPort(), 50, null);
			View.portInfoFile_Create(Home);
			new Thread(() => { while (!_closing && View.recvAndDecode() >= 0) { } }) { IsBackground = true }.Start();

			_web.Prefixes.Add("http://127.0.0.1:" + WebPort + "/");
			_web.Start();
			new Thread(Web) { IsBackground = true }.Start();

			_svc.Start();
		}

		static int FreePort()
		{
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		public static readonly byte[] Gif = Convert.FromBase64String("R0lGODlhAQABAIAAAAAAAP///yH5BAEAAAAALAAAAAABAAEAAAIBRAA7");

		void Web()
		{
			while (_web.IsListening)
			{
				try
				{
					HttpListenerContext c = _web.GetContext();
					Interlocked.Increment(ref WebHits);
					LastReferer = c.Request.Headers["Referer"];
					string[] page;
					if (!Pages.TryGetValue(c.Request.Url.AbsolutePath, out page))
						page = new[] { "text/plain", "hello from " + c.Request.Url.AbsolutePath };
					byte[] b = Encoding.ASCII.GetBytes(page[1]);
					c.Response.ContentType = page[0];
					c.Response.ContentLength64 = b.Length;
					c.Response.OutputStream.Write(b, 0, b.Length);
					c.Response.Close();
				}
				catch { }
			}
		}

		/// <summary>One request through the proxy on a fresh connection; returns the raw reply.</summary>
		public static byte[] Request(int port, string request)
		{
			using (var tc = new TcpClient("127.0.0.1", port))
			{
				tc.ReceiveTimeout = 15000;
				Stream s = tc.GetStream();
				byte[] r = Encoding.ASCII.GetBytes(request);
				s.Write(r, 0, r.Length);
				return ReadReply(s);
			}
		}

		/// <summary>Reads header and body (Content-Length, or until the peer closes).</summary>
		public static byte[] ReadReply(Stream s)
		{
			var ms = new MemoryStream();
			byte[] buf = new byte[8192];
			int len = -1, n;
			while (len < 0 || ms.Length < len)
			{
				try { n = s.Read(buf, 0, buf.Length); } catch (IOException) { break; }
				if (n <= 0) break;
				ms.Write(buf, 0, n);
				string text = Encoding.ASCII.GetString(ms.ToArray());
				int hEnd = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
				int cl = text.IndexOf("\r\nContent-Length:", StringComparison.OrdinalIgnoreCase);
				if (len < 0 && hEnd > 0 && cl > 0 && cl < hEnd)
					len = hEnd + 4 + int.Parse(text.Substring(cl + 17, text.IndexOf('\r', cl + 2) - cl - 17).Trim());
			}
			return ms.ToArray();
		}

		/// <summary>Sends a command as the GUI does (null sends nothing) and returns the first message starting with replyPrefix.</summary>
		public string Command(string command, string replyPrefix)
		{
			if (command != null)
				Assert.True(View.putMessage(command, 3, "127.0.0.1", KjUdp.UdpRecv.portInfoFile_Read(Home, "SERV")));
			for (int i = 0; i < 200; i++)
			{
				View.sendMan(4);
				Thread.Sleep(100);
				global::TorveNix.StringUtil m;
				while ((m = View.getMessage(true, true)) != null)
					if (m.getString(2) != null && m.getString(2).StartsWith(replyPrefix, StringComparison.Ordinal))
						return m.getString(2);
			}
			return null;
		}

		public void Dispose()
		{
			_closing = true;
			try { _svc.Halt(); } catch { }
			try { _web.Stop(); } catch { }
			try { View.close("test"); } catch { }
		}
	}

	public class ElvaToServiceTests : IClassFixture<ElvaToFixture>
	{
		readonly ElvaToFixture _f;
		public ElvaToServiceTests(ElvaToFixture f) { _f = f; }

		static string Get(string url)
		{
			return "GET " + url + " HTTP/1.1\r\nHost: " + new Uri(url).Authority + "\r\nConnection: close\r\n\r\n";
		}

		[Fact]
		public void ProxiedGetReachesTheWebServer()
		{
			string r = Encoding.ASCII.GetString(ElvaToFixture.Request(ElvaToFixture.HttpPort,
				Get("http://127.0.0.1:" + ElvaToFixture.WebPort + "/index.html")));
			Assert.StartsWith("HTTP/1.1 200", r);
			Assert.EndsWith("hello from /index.html", r);
		}

		[Fact]
		public void ListedUrlsAreAnsweredLocally()
		{
			int hits = _f.WebHits;
			byte[] img = ElvaToFixture.Request(ElvaToFixture.HttpPort, Get("http://127.0.0.1:" + ElvaToFixture.WebPort + "/ads/banner.gif"));
			string head = Encoding.ASCII.GetString(img);
			Assert.Contains("Content-Type: image/gif", head);
			byte[] tail = new byte[ElvaToFixture.Gif.Length];
			Array.Copy(img, img.Length - tail.Length, tail, 0, tail.Length);
			Assert.Equal(ElvaToFixture.Gif, tail);
			string page = Encoding.ASCII.GetString(ElvaToFixture.Request(ElvaToFixture.HttpPort,
				Get("http://127.0.0.1:" + ElvaToFixture.WebPort + "/ads/page.html")));
			Assert.EndsWith("<html>AntiAd</html>", page);
			Assert.Equal(hits, _f.WebHits);
		}

		[Fact]
		public void RequestToTheProxyItselfGetsTheControlPage()
		{
			// header and page go out as two sends of one reply
			string r = Encoding.UTF8.GetString(ElvaToFixture.Request(ElvaToFixture.HttpPort,
				Get("http://localhost:" + ElvaToFixture.HttpPort + "/ctrl/header/keep-alive")));
			Assert.StartsWith("HTTP/1.1 200", r);
			Assert.EndsWith("<html><body>Delete Keep-Alive Header: True</body></html>", r);
		}

		[Fact]
		public void LocalfileControlPageServesFilesOfTheControlFolderOnly()
		{
			Func<string, string> local = f => Encoding.UTF8.GetString(ElvaToFixture.Request(ElvaToFixture.HttpPort,
				Get("http://localhost:" + ElvaToFixture.HttpPort + "/ctrl/localfile/" + Uri.EscapeDataString(f))));
			Assert.EndsWith("\r\n\r\n<html><body>", local(Path.Combine(_f.Home, "ctrl", "proxyLocalReply_pageTop._html")));
			Assert.Contains("Localfile NotFound", local(Path.Combine(_f.Home, "mail1", "pop3.cfg")));
		}

		[Fact]
		public void ConnectTunnelsTlsWithTheServiceCertificate()
		{
			using (var tc = new TcpClient("127.0.0.1", ElvaToFixture.HttpsPort))
			{
				tc.ReceiveTimeout = 15000;
				NetworkStream ns = tc.GetStream();
				byte[] c = Encoding.ASCII.GetBytes("CONNECT 127.0.0.1:11443 HTTP/1.1\r\nHost: 127.0.0.1:11443\r\n\r\n");
				ns.Write(c, 0, c.Length);
				byte[] buf = new byte[256];
				string reply = Encoding.ASCII.GetString(buf, 0, ns.Read(buf, 0, buf.Length));
				Assert.StartsWith("HTTP/1.1 200", reply);
				using (var ssl = new SslStream(ns, false, (a, b, d, e) => true))
				{
					ssl.AuthenticateAsClient("127.0.0.1", null, System.Security.Authentication.SslProtocols.Tls, false);
					byte[] g = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: 127.0.0.1:11443\r\nConnection: close\r\n\r\n");
					ssl.Write(g, 0, g.Length);
					string r = Encoding.ASCII.GetString(ElvaToFixture.ReadReply(ssl));
					Assert.StartsWith("HTTP/1.0 200", r);	// openssl s_server -www status page
					Assert.Contains("s_server", r);
				}
			}
		}

		string WaitForFetchedMail()
		{
			string dir = Path.Combine(_f.Home, "mail1", "fileDir");
			for (int i = 0; i < 300; i++)
			{
				if (File.Exists(Path.Combine(_f.Home, "mail1", "mailList.xml.use")) && Directory.Exists(dir)
					&& Directory.GetFiles(dir, "pop3_*.txt", SearchOption.AllDirectories).Length > 0)
					return dir;
				Thread.Sleep(100);
			}
			return null;
		}

		[Fact]
		public void Pop3FetchStoresTheMailsInTheMailFolder()
		{
			string dir = WaitForFetchedMail();
			Assert.NotNull(dir);
			bool found = false;
			foreach (string f in Directory.GetFiles(dir, "pop3_*.txt", SearchOption.AllDirectories))
				found |= File.ReadAllText(f).Contains("Subject: svc-test");
			Assert.True(found);
		}

		[Fact]
		public void MailListRequestIsAnsweredWithTheListXml()
		{
			Assert.NotNull(WaitForFetchedMail());
			string xml = _f.Command("mailList+++mail1+++", "@mailList+++");
			Assert.NotNull(xml);
			string[] p = xml.Split(new[] { "+++" }, StringSplitOptions.None);
			Assert.Equal("OK", p[1]);
			Assert.Equal("mail1", p[2]);
			string list = File.ReadAllText(p[3].Replace('\\', '/'));
			Assert.Contains("<mail>", list);
			Assert.Contains("<subject>svc-test</subject>", list);
		}

		/// <summary>
		/// IMAP mail list of a mailbox: when the kept session has dropped, the list is built afresh,
		/// and that list replaces the stored .use file.
		/// </summary>
		[Fact]
		public void ImapMailListBuiltAfreshAfterADroppedSessionIsStored()
		{
			string box = "svc" + Guid.NewGuid().ToString("N").Substring(0, 8), later = "imap-" + Guid.NewGuid().ToString("N");
			var i4 = new KjTcpIp.Imap4("127.0.0.1", 11143, SecBase.SecuProtoFlags.None, null);
			Assert.StartsWith("OK:", i4.connect(10000));
			Assert.StartsWith("OK:", i4.login_cramMD5("svcimap", "testpass"));
			Assert.StartsWith("OK:", i4.createMailBox(box, 5000));
			Action<string> upload = subject =>
			{
				string up = Path.GetTempFileName();
				File.WriteAllText(up, "From: s@example.com\r\nSubject: " + subject + "\r\n\r\nbody\r\n");
				int t = 10000; var files = new global::TorveNix.SSSutil(); files.put_nM(up, "", null);
				i4.uploadMails(ref files, -1, "+0900", box, ref t);
			};
			upload("imap-first");
			string req = "mailList+++imap1+++" + box + "+++";
			Assert.StartsWith("@mailList+++OK+++imap1+++", _f.Command(req, "@mailList+++"));	// built afresh: no .use yet
			Assert.StartsWith("@mailList+++OK+++imap1+++", _f.Command(req, "@mailList+++"));	// synced on the session kept
			upload(later);
			Process.Start("doveadm", "-c /tmp/suite_dovecot/run/dovecot.conf kick svcimap").WaitForExit();
			Assert.StartsWith("@mailList+++OK+++imap1+++", _f.Command(req, "@mailList+++"));
			Assert.Contains(later, File.ReadAllText(Path.Combine(_f.Home, "imap1", "mailList." + box + ".xml.use")));
		}

		string Proxied(string path, string referer = null)
		{
			string req = Get("http://127.0.0.1:" + ElvaToFixture.WebPort + path);
			if (referer != null)
				req = req.Replace("\r\n\r\n", "\r\nReferer: " + referer + "\r\n\r\n");
			return Encoding.ASCII.GetString(ElvaToFixture.Request(ElvaToFixture.HttpPort, req));
		}

		[Fact]
		public void RefererIsSwappedUnderTheListedPath()
		{
			Proxied("/index.html");	// the lists load on the first request
			Proxied("/ref/a.txt", "http://orig.example/x");
			Assert.Equal("http://swapped.example/ref/a.txt", _f.LastReferer);
			Proxied("/b.txt", "http://orig.example/x");
			Assert.Equal("http://orig.example/x", _f.LastReferer);
		}

		[Fact]
		public void ListedDivsAndDocumentWritesAreCutOut()
		{
			_f.Pages["/cut.html"] = new[] { "text/html", "<html><body><div class=\"adbox\">AD</div><p>kept</p></body></html>" };
			_f.Pages["/js/a.js"] = new[] { "application/x-javascript", "var x=1;document.write('<img src=\"http://ad.example/a.gif\">');var y=2;" };
			Proxied("/index.html");
			Assert.EndsWith("\r\n\r\n<html><body><p>kept</p></body></html>", Proxied("/cut.html"));
			Assert.EndsWith("\r\n\r\nvar x=1;;var y=2;", Proxied("/js/a.js"));
		}

		[Fact]
		public void NextRuleCutsTheFollowingDivAndLaterRulesTheEnclosingOne()
		{
			_f.Pages["/next.html"] = new[] { "text/html", "<html><body><b>nxkey</b><div>promo</div><div class=\"adbox\">AD</div><p>kept</p></body></html>" };
			Proxied("/index.html");
			Assert.EndsWith("\r\n\r\n<html><body><b>nxkey</b><p>kept</p></body></html>", Proxied("/next.html"));
		}

		[Fact]
		public void DocumentWriteCutSparesOtherCallsAndTakesNestedCallsWhole()
		{
			_f.Pages["/js/b.js"] = new[] { "application/x-javascript", "document.write('top');var u='ad.example';document.write(unescape('%3Cimg src=ad.example%3E'));var z=3;" };
			Proxied("/index.html");
			Assert.EndsWith("\r\n\r\ndocument.write('top');var u='ad.example';;var z=3;", Proxied("/js/b.js"));
		}

		[Fact]
		public void ScriptRuleWithAHostListCutsTheScriptOnOtherHosts()
		{
			_f.Pages["/scr.html"] = new[] { "text/html", "<html><body><script>var t='trackme';</script><p>kept</p></body></html>" };
			Proxied("/index.html");
			Assert.EndsWith("\r\n\r\n<html><body><p>kept</p></body></html>", Proxied("/scr.html"));
		}

		[Fact]
		public void ContentFilterLearnsAPageOverUdpAndThenCutsIt()
		{
			string spam = "casino jackpot casino jackpot casino jackpot casino jackpot casino jackpot";
			_f.Pages["/spam.html"] = new[] { "text/html", "<html><body>" + spam + "</body></html>" };
			Assert.Contains(spam, Proxied("/spam.html"));
			string learn = Path.Combine(_f.Home, "learn.txt");
			File.WriteAllText(learn, "UTF-8\r\n" + spam + "\r\n");	// the GUI's file: its first line is skipped
			Assert.StartsWith("@contentsFilter+++ok+++L:ng+++", _f.Command("contentsFilter+++L:ng+++1+++" + learn + "+++", "@contentsFilter+++"));
			Assert.Contains("0611 Restricted", Proxied("/spam.html"));
			Assert.StartsWith("@contentsFilter+++ok+++save+++OK:", _f.Command("contentsFilter+++save+++", "@contentsFilter+++"));
			Assert.Contains("casino:00000005", File.ReadAllText(Path.Combine(_f.Home, "ctrl", "wordDB_web.txt")));
		}

		[Fact]
		public void HostsListedForTheContentFilterGetTheBlockPage()
		{
			foreach (string host in new[] { "bad1.example", "bad2.example" })
				Assert.Contains("Host: " + host + "<br />", Encoding.UTF8.GetString(
					ElvaToFixture.Request(ElvaToFixture.HttpPort, Get("http://" + host + "/x.html"))));
		}

		[Fact]
		public void WebUpdateCheckReportsChangedPagesToTheGui()
		{
			string upd = Path.Combine(_f.Home, "rss", "rssUpdate.txt");	// the page is fetched at start
			for (int i = 0; i < 150 && !(File.Exists(upd) && File.ReadAllText(upd).Contains("rss1")); i++)
				Thread.Sleep(100);
			string[] p = _f.Command("fileUpdateInfo+++", "@fileUpdateInfo+++").Split(new[] { "+++" }, StringSplitOptions.None);
			Assert.Equal(new[] { "Yes", "rss1" }, new[] { p[1], p[3] });
			Assert.Equal("<rss><item>one</item></rss>", File.ReadAllText(p[5].Replace('\\', '/')));

			_f.Pages["/feed.xml"] = new[] { "text/xml", "<rss><item>two</item></rss>" };
			File.Delete(Path.Combine(_f.Home, "rss1.hdr"));	// else the last fetch counts as recent
			string got = _f.Command("restartRSS+++", "httpReceived+++");
			Assert.StartsWith("httpReceived+++CheckUpdate+++", got);
			Assert.Equal("<rss><item>two</item></rss>", File.ReadAllText(got.Split(new[] { "+++" }, StringSplitOptions.None)[2].Replace('\\', '/')));
		}
	}

	/// <summary>STOP-SERV (as RenvoTix's stop request sends it) in a service of its own: it stops and says so in STOP-SERV.txt.</summary>
	public class ElvaToStopTests : IClassFixture<ElvaToFixture>
	{
		readonly ElvaToFixture _f;
		public ElvaToStopTests(ElvaToFixture f) { _f = f; }

		[Fact]
		public void Stop_request_stops_the_service_and_leaves_its_host_process_running()
		{
			Assert.True(_f.View.putMessage("STOP-SERV+++", 1, "127.0.0.1", KjUdp.UdpRecv.portInfoFile_Read(_f.Home, "SERV")));
			Suite.Tests.RenvoTix.RenvoTixHost.WaitFor(() => { _f.View.sendMan(4); return File.Exists(Path.Combine(_f.Home, "STOP-SERV.txt")); }, 30);
			Thread.Sleep(1000);	// the process would have ended right after the marker
		}
	}
}
