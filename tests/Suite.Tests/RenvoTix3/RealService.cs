using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Suite.Tests.RenvoTix;
using Xunit;

namespace Suite.Tests.RenvoTix3
{
	/// <summary>
	/// The real ElvaTo service under mono-service (as the README starts it) on the data folder of the
	/// RenvoTix window, with its HTTP proxy on a free port and a loopback web server for its requests.
	/// The service announces itself with STARTUP and the window then talks to it; at the end the
	/// window is pointed back at the test's UDP answerer the same way.
	/// </summary>
	public class RealService : IDisposable
	{
		public readonly int HttpPort = FreeTcpPort(), WebPort = FreeTcpPort();
		public readonly Dictionary<string, string> Pages = new Dictionary<string, string>();
		/// <summary>The request lines (path and query) the web server got.</summary>
		public readonly List<string> Hits = new List<string>();
		public RenvoTixHost H;
		public string Ctrl, FtpFile;
		/// <summary>A fetched mail whose subject holds it is copied by the account's pop3.copyDirect rules (a folder that is missing, then HOME/copied with HOME/caution.macro).</summary>
		public readonly string CautionKey = "renvo-caution-" + Guid.NewGuid().ToString("N");
		/// <summary>The From of the update notices that the changes of page2 (noticeinfo=CheckUpdate; its first fetch counts) make the window mail (updateNotice.mail.*).</summary>
		public readonly string NoticeFrom = "notice-" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@x.test";

		public static string Rss(string title)
		{
			return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<rss version=\"2.0\"><channel><title>feed</title><link>http://127.0.0.1/</link><description>d</description>"
				+ "<item><title>" + title + "</title><link>http://127.0.0.1/" + title.Replace(' ', '_') + "</link><description>" + title + " text</description>"
				+ "<pubDate>" + DateTime.UtcNow.ToString("r") + "</pubDate></item></channel></rss>";
		}
		Process _proc;
		readonly HttpListener _web = new HttpListener();

		public static int FreeTcpPort()
		{
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		public void Start(RenvoTixHost h)
		{
			if (_proc != null) return;
			H = h;
			Ctrl = Path.Combine(h.Home, "ctrl");
			Directory.CreateDirectory(Path.Combine(Ctrl, "antiAdList"));
			File.AppendAllText(Path.Combine(Ctrl, "ElvaTo.cfg"), "ProxyServer.port.http: " + HttpPort + "\nProxyServer.port.https: " + FreeTcpPort()
				+ "\nElvaTo.debug.log: \"" + h.Home + "/work/ElvaTo_debug.log\"\nElvaTo.ProxyServer.ContentsFilter: true\n");
			File.WriteAllText(Path.Combine(Ctrl, "proxySettings_SVC.txt"), "useProxy: false\n");
			// the account's own mailbox (the window's other tests name svcuser, whose messages others delete), left on the server
			string pop3cfg = Path.Combine(h.Home, "mail1", "pop3.cfg");
			File.WriteAllText(pop3cfg, File.ReadAllText(pop3cfg).Replace("pop3.user: svcuser", "pop3.user: renvouser") + "pop3.deleteMail: no\n"
				+ "pop3.copyDirect: <i>" + CautionKey + "☯*s☯" + h.Home + "/no/such/dir☯None</i><i>" + CautionKey + "☯*s☯" + h.Home + "/copied☯" + h.Home + "/caution.macro</i>\n");
			File.WriteAllText(Path.Combine(Ctrl, "allowLink.txt"), "UTF-8\r\n# links AntiLink keeps\r\n");	// the window's AntiLink list
			File.WriteAllText(Path.Combine(Ctrl, "antiAd.txt"), "* /ads/ +\n");
			File.WriteAllBytes(Path.Combine(Ctrl, "antiAd.gif"), Convert.FromBase64String("R0lGODlhAQABAIAAAAAAAP///yH5BAEAAAAALAAAAAABAAEAAAIBRAA7"));
			File.WriteAllText(Path.Combine(Ctrl, "proxyLocalReply_pageTop._html"), "<html><body>");
			File.WriteAllText(Path.Combine(Ctrl, "proxyLocalReply_pageBottom._html"), "</body></html>");
			if (!File.Exists(Path.Combine(Ctrl, "wordDB.txt"))) File.WriteAllText(Path.Combine(Ctrl, "wordDB.txt"), "-Count: nBad=1 nGood=1\r\nweather:00020000\r\n");
			// a feed fetched at the service's start (and on restartRSS), its news put on the loopback vsftpd
			Pages["/rss.xml"] = Rss("First news");
			FtpFile = "renvo_rss_" + Guid.NewGuid().ToString("N") + ".html";
			File.WriteAllText(Path.Combine(Ctrl, "http_access.txt"), "# web update check\n//HTTP \nrss1, NOW(+1hour)\npage2, NOW(+1hour)\n//---\n"
				+ "rss1.info: url=http://127.0.0.1:" + WebPort + "/rss.xml; saveheaderas=" + h.Home + "/rss1.hdr; savebodyas=" + h.Home
				+ "/rss1.xml; noticeinfo=RSStitleLoop; notice=true; ftpserver=127.0.0.1:11021; ftpuser=" + KjTcpIp.Rossa.encode("ftptest")
				+ "; ftppassw=" + KjTcpIp.Rossa.encode("ftppass") + "; ftpfile=" + FtpFile + "\n"
				+ "page2.info: url=http://127.0.0.1:" + WebPort + "/page2.html; saveheaderas=" + h.Home + "/page2.hdr; savebodyas=" + h.Home + "/page2.html; noticeinfo=CheckUpdate\n"
				+ "updateNotice.mail: true\nupdateNotice.mail.SMTP-ID: 1\nupdateNotice.mail.From: " + NoticeFrom + "\nupdateNotice.mail.To: hana@x.test\n");

			_web.Prefixes.Add("http://127.0.0.1:" + WebPort + "/");
			_web.Start();
			new Thread(Web) { IsBackground = true }.Start();

			// ELVATO_HOME.cfg beside the assembly: mono-service's -d: folder; the assemblies come from the test's folder
			string bin = AppDomain.CurrentDomain.BaseDirectory, d = h.Home + "_svc";
			Directory.CreateDirectory(d);
			File.WriteAllText(Path.Combine(d, "ELVATO_HOME.cfg"), h.Home);
			// the window drops a message number it saw from this port in the last minutes (a resend), and the answerer on the port
			// used them before the service starts its own at 1 again: the protocol's reset, from the port, makes the window forget them
			h.Serv.send("<,:;STARTUP+++", "127.0.0.1", h.ViewPort);
			var psi = new ProcessStartInfo("mono-service", "--no-daemon -l:" + d + "/lock -d:" + d + " " + Path.Combine(bin, "BelvaVel.exe"))
				{ UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
			psi.EnvironmentVariables["MONO_PATH"] = bin;
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			_proc = Process.Start(psi);
			_proc.OutputDataReceived += (s, e) => { };
			_proc.ErrorDataReceived += (s, e) => { };
			_proc.BeginOutputReadLine();
			_proc.BeginErrorReadLine();
			// the service writes its port file, then announces itself to the window (STARTUP)
			RenvoTixHost.WaitFor(() => { try { new TcpClient("127.0.0.1", HttpPort).Close(); return true; } catch (SocketException) { return false; } }, 60);
			RenvoTixHost.WaitFor(() => KjUdp.UdpRecv.portInfoFile_Read(h.Home, "SERV") > 0 && ServPortOfWindow() == KjUdp.UdpRecv.portInfoFile_Read(h.Home, "SERV"), 60);
		}

		int ServPortOfWindow()
		{
			return (int)typeof(global::RenvoTix.RenvoTix_udp).GetField("_UdpCmd_SERV_PORT", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(H.Form.Udp);
		}

		void Web()
		{
			while (_web.IsListening) {
				try {
					HttpListenerContext c = _web.GetContext();
					string page;
					lock (Hits) Hits.Add(c.Request.RawUrl);
					lock (Pages) if (!Pages.TryGetValue(c.Request.Url.AbsolutePath, out page)) page = "hello from " + c.Request.Url.AbsolutePath;
					byte[] b = Encoding.UTF8.GetBytes(page);
					c.Response.ContentType = page.StartsWith("<?xml", StringComparison.Ordinal) ? "text/xml" : page.StartsWith("<", StringComparison.Ordinal) ? "text/html" : "text/plain";
					c.Response.ContentLength64 = b.Length;
					c.Response.OutputStream.Write(b, 0, b.Length);
					c.Response.Close();
				}
				catch { }
			}
		}

		/// <summary>GET through the service's HTTP proxy; returns the whole reply.</summary>
		public string Proxied(string path, string host = null)
		{
			string url = "http://" + (host ?? "127.0.0.1:" + WebPort) + path;
			return Encoding.UTF8.GetString(Suite.Tests.Service.ElvaToFixture.Request(HttpPort,
				"GET " + url + " HTTP/1.1\r\nHost: " + new Uri(url).Authority + "\r\nConnection: close\r\n\r\n"));
		}

		public void Dispose()
		{
			if (_proc == null) return;
			try {
				Process.Start("kill", "-TERM " + _proc.Id).WaitForExit();	// mono-service calls OnStop
				if (!_proc.WaitForExit(15000)) _proc.Kill();
			} catch { }
			try { _web.Stop(); } catch { }
			File.Delete(Path.Combine(H.Home, "UDP_COMMAND_PORT_SERV.txt"));
			// the test's answerer announces itself as a restarted service would
			H.Serv.sendStartUp(false, "127.0.0.1", H.ViewPort);
		}
	}

	/// <summary>Finding and driving the dialogs the menu handlers open on the window's thread.</summary>
	public static class Ui
	{
		/// <summary>Waits for an open, visible form of type T (and matching cond) and returns it.</summary>
		public static T WaitForm<T>(RenvoTixHost h, Func<T, bool> cond = null, int seconds = 30) where T : Form
		{
			T found = null;
			RenvoTixHost.WaitFor(() => (found = h.Ui(() => {
				foreach (Form f in Application.OpenForms)
					if (f is T && f.Visible && (cond == null || cond((T)f))) return (T)f;
				return null;
			})) != null, seconds);
			return found;
		}

		/// <summary>Clicks the window's menu item top → item (as a user does; dialogs it opens stay open).</summary>
		public static void Menu(RenvoTixHost h, string top, string item)
		{
			MenuItem mi = Item(h, top, item);
			h.Form.BeginInvoke(new Action(mi.PerformClick));
		}

		public static MenuItem Item(RenvoTixHost h, string top, string item)
		{
			MenuItem mi = h.Ui(() => {
				foreach (MenuItem t in h.Form.Menu.MenuItems)
					if (t.Text == top) foreach (MenuItem i in t.MenuItems) if (i.Text == item) return i;
				return null;
			});
			Assert.NotNull(mi);
			return mi;
		}

		/// <summary>All the text a form shows (its controls, recursively).</summary>
		public static string Text(RenvoTixHost h, Control c)
		{
			return h.Ui(() => AllText(c));
		}

		static string AllText(Control c)
		{
			StringBuilder sb = new StringBuilder(c.Text).Append('\n');
			foreach (Control x in c.Controls) sb.Append(AllText(x));
			return sb.ToString();
		}

		public static T Field<T>(object o, string name)
		{
			return (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(o);
		}

		/// <summary>A popup (PopupMessage) whose text holds the words; it is closed.</summary>
		public static string Popup(RenvoTixHost h, string words, int seconds = 30)
		{
			KjFormClassNs.PopupMessage p = WaitForm<KjFormClassNs.PopupMessage>(h, f => AllText(f).Contains(words), seconds);
			string t = Text(h, p);
			h.Ui(() => { p.Close(); return 0; });
			return t;
		}

		/// <summary>Picks the items of a KjInputForm's rows (1-based; null leaves a row) and presses OK.</summary>
		public static void InputOk(RenvoTixHost h, KjFormClassNs.KjInputForm f, params string[] rows)
		{
			h.Ui(() => {
				ComboBox[] c = Field<ComboBox[]>(f, "combos");
				for (int i = 0; i < rows.Length; i++) {
					if (rows[i] == null) continue;
					int k = -1;
					for (int j = 0; j < c[i + 1].Items.Count; j++) if (c[i + 1].Items[j].ToString().StartsWith(rows[i], StringComparison.Ordinal)) k = j;
					if (k >= 0) c[i + 1].SelectedIndex = k; else c[i + 1].Text = rows[i];
				}
				Field<Button>(f, "buttonOK").PerformClick();
				return 0;
			});
			Assert.False(h.Ui(() => f.Visible), "dialog stays open: " + Text(h, f));
		}
	}
}
