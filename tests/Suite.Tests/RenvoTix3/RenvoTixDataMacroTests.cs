using System;
using System.IO;
using KjFormClassNs;
using Suite.Tests.RenvoTix;
using Xunit;

namespace Suite.Tests.RenvoTix3
{
	/// <summary>
	/// The macros the program ships (RenvoTix/ctrl/macro), and the service's
	/// cautions, against the real ElvaTo service (the fixture of RenvoTixServiceJobsTests).
	/// </summary>
	public partial class RenvoTixServiceJobsTests
	{
		int Hits(string rawUrl) { lock (_s.Hits) return _s.Hits.FindAll(u => u == rawUrl).Count; }

		/// <summary>Copies the program's shipped macros into the data folder's ctrl/macro, as the README does.</summary>
		void ShipMacros()
		{
			string src = Path.Combine(Suite.Tests.Misc.MiscRepo.Root(), "RenvoTix", "ctrl", "macro"), dst = Path.Combine(_s.Ctrl, "macro");
			Directory.CreateDirectory(dst);
			foreach (string f in Directory.GetFiles(src)) File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true);
		}

		/// <summary>応答キャプチャ ログ: the log page is built from the shipped ctrl/replyCaptureLog_pageTop._html and _pageBottom._html.</summary>
		[Fact]
		public void Reply_capture_log_page_has_the_shipped_top_and_bottom()
		{
			foreach (string f in Directory.GetFiles(Path.Combine(Suite.Tests.Misc.MiscRepo.Root(), "RenvoTix", "ctrl"), "replyCaptureLog_page*"))
				File.Copy(f, Path.Combine(_s.Ctrl, Path.GetFileName(f)), true);
			DateTime since = DateTime.Now.AddSeconds(-1);
			// (asked again while a late reply of another command takes the handler: any @antiAd reply ends them all)
			RenvoTixHost.WaitFor(() => { Ui.Menu(_h, "プロキシ", "AntiAd 応答キャプチャ ログ"); System.Threading.Thread.Sleep(2000); return WorkFileWith(since, "</table></body></html>"); }, 30);
		}

		/// <summary>
		/// URL MODE: OK learning of a page's URL runs contentsFilterGetPage.txt, which fetches
		/// the page through the service's proxy and hands the source to the service's learning.
		/// </summary>
		[Fact]
		public void ContentsFilter_learns_a_page_by_its_url()
		{
			ShipMacros();
			string url = "http://127.0.0.1:" + _s.WebPort + "/goodpage.html";
			lock (_s.Pages) _s.Pages["/goodpage.html"] = "<html><body>weather forecast sunny weather forecast</body></html>";
			KjTcpIp.ProxySet keep = _h.Form.PROXY;
			try {
				_h.Form.PROXY = new KjTcpIp.ProxySet(true, true, "127.0.0.1", _s.HttpPort, "127.0.0.1", _s.HttpPort, null);
				Ui.Menu(_h, "プロキシ", "ContentsFilter OK学習");
				Ui.InputOk(_h, Ui.WaitForm<KjInputForm>(_h, f => f.Text.Contains("Learn Web Page As Good")), url, "URL MODE:");
				Ui.Popup(_h, "OK: URL=" + url, 60);
				Assert.Equal(1, Hits("/goodpage.html"));
			}
			finally { _h.Form.PROXY = keep; }
		}

		/// <summary>
		/// ■ Add the Bookmark runs zzSystem-createReferer.txt (the page is fetched, its URL
		/// kept as the Referer); the new AntiLink bookmark is on the menu and opens the page.
		/// </summary>
		[Fact]
		public void Bookmark_added_from_the_menu_opens_its_page()
		{
			ShipMacros();
			DateTime since = DateTime.Now.AddSeconds(-1);
			string url = "http://127.0.0.1:" + _s.WebPort + "/bmadd.html";
			lock (_s.Pages) _s.Pages["/bmadd.html"] = "<html><body>added bookmark page</body></html>";
			KjTcpIp.ProxySet keep = _h.Form.PROXY;
			try {
				_h.Form.PROXY = new KjTcpIp.ProxySet(true, true, "127.0.0.1", _s.HttpPort, "127.0.0.1", _s.HttpPort, null);
				Ui.Menu(_h, "ブックマーク", "■ Add the Bookmark (ブックマーク追加) ...");
				Ui.InputOk(_h, Ui.WaitForm<KjInputForm>(_h, f => f.Text.Contains("URLブックマーク")), "addedbm", url, "AntiLink:");
				RenvoTixHost.WaitFor(() => File.Exists(Path.Combine(_s.Ctrl, "bookmark.txt")) && File.ReadAllText(Path.Combine(_s.Ctrl, "bookmark.txt")).Contains("addedbm " + url + "(base=//127.0.0.1:" + _s.WebPort + "/bmadd.html) (AntiLink)"), 60);
				Assert.Equal(1, Hits("/bmadd.html"));
				RenvoTixHost.WaitFor(() => { try { Ui.Item(_h, "ブックマーク", "[AntiLink] addedbm"); return true; } catch (Exception) { return false; } }, 20);
				Ui.Menu(_h, "ブックマーク", "[AntiLink] addedbm");
				RenvoTixHost.WaitFor(() => Hits("/bmadd.html") == 2 && WorkFileWith(since, "added bookmark page"), 60);
			}
			finally { _h.Form.PROXY = keep; }
		}

		/// <summary>
		/// The service's cautions: a fetched mail matching the account's pop3.copyDirect rules (RealService) is
		/// copied, the window then runs the rule's macro on the copy (MACRO_EXEC) and shows its
		/// output; a copy that fails comes as a POPUP; a stalled POP3 worker (180 s) comes as
		/// POP3 STOP, sent here as the service sends it.
		/// </summary>
		[Fact]
		public void Service_cautions_popup_macro_exec_and_pop3_stop()
		{
			string key = _s.CautionKey, copied = Path.Combine(_h.Home, "copied");
			Directory.CreateDirectory(copied);
			File.WriteAllLines(Path.Combine(_h.Home, "caution.macro"), new[] { "UTF-8", "put: \"copied \" input[0]", "end:" });
			File.WriteAllText("/tmp/suite_dovecot/home/renvouser/Maildir/new/" + Guid.NewGuid().ToString("N") + ".rv",
				"From: s@example.com\r\nTo: renvouser@example.com\r\nSubject: " + key + "\r\n\r\nbody\r\n");
			if (!_h.Form.Udp.mailListReq("mail1", null)) _h.Form.Udp.mailListReq("mail1", null);	// the list request makes the service fetch at once
			Assert.Contains("にコピーできません", Ui.Popup(_h, _h.Home + "/no/such/dir", 90));
			string shown = Ui.Popup(_h, "copied ", 60);	// the macro's output: its input[0], the copy
			Assert.Contains(Path.GetFileName(Assert.Single(Directory.GetFiles(copied))), shown);

			var svc = new KjUdp.UdpRecv("SERV", RenvoTixHost.FreeUdpPort(), 1, null);	// a port of its own: the service's numbers are not its
			try {
				svc.putMessage("caution+++POP3 STOP+++200+++", 3, "127.0.0.1", _h.ViewPort);
				svc.sendMan(4);
				Ui.Popup(_h, "POP3アクセスが200秒間停止しています");
			}
			finally { svc.close("test"); }
		}
	}
}
