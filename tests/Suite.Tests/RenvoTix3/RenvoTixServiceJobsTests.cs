using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using KjFormClassNs;
using RenvoTix;
using Suite.Tests.RenvoTix;
using Xunit;

namespace Suite.Tests.RenvoTix3
{
	/// <summary>The service jobs of RenvoTix, each from the window's menu handler, against the real ElvaTo service.</summary>
	[Collection("RenvoTix")]
	public partial class RenvoTixServiceJobsTests : IClassFixture<RealService>
	{
		readonly RenvoTixHost _h;
		readonly RealService _s;
		public RenvoTixServiceJobsTests(RenvoTixHost h, RealService s) { _h = h; _s = s; s.Start(h); }

		bool Blocked(string path) { return !_s.Proxied(path).Contains("hello from " + path); }

		/// <summary>
		/// AntiAd stop/start (its dialog), an exception host added and removed, the response
		/// capture started and cleared, the common filter edited, reset; each answered by the service
		/// and seen in what the proxy does.
		/// </summary>
		[Fact]
		public void AntiAd_menus_drive_the_service()
		{
			Assert.True(Blocked("/ads/a.gif"));
			Ui.Menu(_h, "プロキシ", "AntiAd 開始/停止");
			Ui.InputOk(_h, Ui.WaitForm<KjInputForm>(_h, f => f.Text.Contains("AntiAd")), "Disable:", "Enable:");
			Ui.Popup(_h, "AntiAdを一時的に無効です。CUCは有効です");
			Assert.False(Blocked("/ads/a.gif"));
			Ui.Menu(_h, "プロキシ", "AntiAd 開始/停止");
			Ui.InputOk(_h, Ui.WaitForm<KjInputForm>(_h, f => f.Text.Contains("AntiAd")), "Enable:", "Enable:");
			Ui.Popup(_h, "AntiAdは有効です");
			Assert.True(Blocked("/ads/a.gif"));

			Ui.Menu(_h, "プロキシ", "AntiAd 対象外ホスト");
			Ui.InputOk(_h, Ui.WaitForm<KjInputForm>(_h, f => f.Text.Contains("Exceptional")), "Add:", "127.0.0.1", "Strict:");
			Ui.Popup(_h, "AntiAd対象外として登録されました");
			Assert.False(Blocked("/ads/b.gif"));
			Ui.Menu(_h, "プロキシ", "AntiAd 対象外ホスト");
			Ui.InputOk(_h, Ui.WaitForm<KjInputForm>(_h, f => f.Text.Contains("Exceptional")), "Remove:", "127.0.0.1");
			Ui.Popup(_h, "AntiAdの対象になりました");
			Assert.True(Blocked("/ads/b.gif"));

			Ui.Menu(_h, "プロキシ", "AntiAd 応答キャプチャ開始/停止");
			KjMessageBox mb = Ui.WaitForm<KjMessageBox>(_h, f => f.Text.Contains("Reply Capture"));
			_h.Ui(() => { Ui.Field<Button>(mb, "button1").PerformClick(); return 0; });
			Ui.Popup(_h, "応答キャプチャを開始しました");
			_s.Proxied("/captured.txt");
			RenvoTixHost.WaitFor(() => Directory.Exists(Path.Combine(_h.Home, "proxyDump")) && Directory.GetFiles(Path.Combine(_h.Home, "proxyDump"), "*.dump").Length > 0, 20);
			Assert.Contains("ProxyDump.Enable: \"True\"", File.ReadAllText(Path.Combine(_s.Ctrl, "ElvaTo.cfg")));
			Ui.Menu(_h, "プロキシ", "AntiAd 応答キャプチャ クリア");
			Ui.Popup(_h, "応答キャプチャはクリアされました");

			Ui.Menu(_h, "プロキシ", "AntiAd 共通フィルタ編集");
			Form3 ed = Ui.WaitForm<Form3>(_h, f => f.Text.Contains("AntiAd Common Filter"));
			_h.Ui(() => { Ui.Field<TextBox>(ed, "textBox1").Text = "* /ads/ +\r\n* /banner/ +\r\n"; Ui.Field<Button>(ed, "button_ok").PerformClick(); return 0; });
			RenvoTixHost.WaitFor(() => Blocked("/banner/c.gif"), 20);	// saved, and the service reset to load it

			Ui.Menu(_h, "プロキシ", "AntiAd リセット");
			Ui.Popup(_h, "ロードされていたAntiAdフィルタはクリアされました");
			Assert.Contains("Content-Length: " + new FileInfo(Path.Combine(_s.Ctrl, "antiAd.gif")).Length + "\r\n", _s.Proxied("/ads/d.gif"));	// the image read once again, not appended
		}

		/// <summary>
		/// The content filter paused and enabled again, a page's source learned as
		/// bad (the service then blocks the page and sends its caution, shown by the window),
		/// the dictionary saved and thinned.
		/// </summary>
		[Fact]
		public void ContentsFilter_menus_pause_learn_save_and_diet()
		{
			Ui.Menu(_h, "プロキシ", "ContentsFilter 開始/停止");
			Ui.InputOk(_h, Ui.WaitForm<KjInputForm>(_h, f => f.Text.Contains("Enable Now")), "Disable:");
			Ui.Popup(_h, "コンテンツフィルタを「無効」にしました");
			Ui.Menu(_h, "プロキシ", "ContentsFilter 開始/停止");
			Ui.InputOk(_h, Ui.WaitForm<KjInputForm>(_h, f => f.Text.Contains("Disable Now")), "Enable:");
			Ui.Popup(_h, "コンテンツフィルタを「有効」にしました");

			string spam = "roulette jackpot roulette jackpot roulette jackpot roulette jackpot roulette jackpot roulette jackpot";
			lock (_s.Pages) _s.Pages["/spam.html"] = "<html><body>" + spam + "</body></html>";
			Assert.Contains(spam, _s.Proxied("/spam.html"));
			Ui.Menu(_h, "プロキシ", "ContentsFilter NG学習");
			Ui.InputOk(_h, Ui.WaitForm<KjInputForm>(_h, f => f.Text.Contains("Learn Web Page As Bad")), null, "SOURCE MODE:");
			Form3 src = Ui.WaitForm<Form3>(_h, f => f.Text.Contains("Input Source"));
			_h.Ui(() => { Ui.Field<TextBox>(src, "textBox1").Text = "<html>\r\n" + spam + "\r\n</html>"; Ui.Field<Button>(src, "button_ok").PerformClick(); return 0; });
			Ui.Popup(_h, "OK: SOURCE MODE");
			Assert.Contains("0611 Restricted", _s.Proxied("/spam.html"));
			Ui.Popup(_h, "コンテンツフィルタにより、アクセスはブロックされました");

			Ui.Menu(_h, "プロキシ", "ContentsFilter 保存");
			Ui.Popup(_h, "Contents Filterの辞書を保存しました");
			Assert.Contains("jackpot:00000006", File.ReadAllText(Path.Combine(_s.Ctrl, "wordDB_web.txt")));
			Ui.Menu(_h, "プロキシ", "ContentsFilter ダイエット");
			Ui.InputOk(_h, Ui.WaitForm<KjInputForm>(_h, f => f.Text.Contains("Reduce")), "Replace:");
			Ui.Popup(_h, "(mode=Replace)");
		}
	
		/// <summary>
		/// AIS stays behind the registration check: the toggle (unregistered) sends
		/// nothing and disables both AIS menus; the status the service answers keeps them disabled.
		/// </summary>
		[Fact]
		public void Ais_is_refused_to_an_unregistered_user()
		{
			MenuItem enable = Ui.Item(_h, "プロキシ", "AIS 有効/無効"), edit = Ui.Item(_h, "プロキシ", "AIS ダミーID");
			Ui.Menu(_h, "プロキシ", "AIS 有効/無効");
			RenvoTixHost.WaitFor(() => !_h.Ui(() => enable.Enabled || edit.Enabled), 10);
			Assert.DoesNotContain("AIS.Enable", File.ReadAllText(Path.Combine(_s.Ctrl, "ElvaTo.cfg")));
			Ui.Menu(_h, "プロキシ", "AIS 状態");
			RenvoTixHost.WaitFor(() => _h.Ui(() => enable.Checked), 20);	// the service's AIS is on
			Assert.False(_h.Ui(() => enable.Enabled || edit.Enabled));
		}

		/// <summary>The hosts the service connected to are listed by the host-name menu.</summary>
		[Fact]
		public void Host_names_menu_lists_the_hosts_the_proxy_reached()
		{
			Assert.Contains("hello from /host.txt", _s.Proxied("/host.txt"));
			Form3 f = null;
			RenvoTixHost.WaitFor(() => {
				Ui.Menu(_h, "プロキシ", "ホスト名表示");
				try { f = Ui.WaitForm<Form3>(_h, x => x.Text.Contains("HTTP Host Access List"), 2); } catch (TimeoutException) { }
				return f != null;
			}, 30);
			Assert.Contains("127.0.0.1", Ui.Text(_h, f));
			_h.Ui(() => { f.Close(); return 0; });
		}

		/// <summary>
		/// A shorter polling interval for the account sent to the service makes it fetch the
		/// account's mail (dovecot) at once instead of at the hour its schedule named.
		/// </summary>
		[Fact]
		public void Interval_change_makes_the_service_poll_the_account()
		{
			string subj = "renvo-interval-" + Guid.NewGuid().ToString("N");
			File.WriteAllText("/tmp/suite_dovecot/home/renvouser/Maildir/new/" + Guid.NewGuid().ToString("N") + ".rv",
				"From: s@example.com\r\nTo: renvouser@example.com\r\nSubject: " + subj + "\r\n\r\nbody\r\n");
			Ui.Menu(_h, "プロキシ", "受信間隔 変更");
			Ui.InputOk(_h, Ui.WaitForm<KjInputForm>(_h, f => f.Text.Contains("Change Interval: mail1")), "10", "min");
			string dir = Path.Combine(_h.Home, "mail1", "fileDir");
			RenvoTixHost.WaitFor(() => Directory.Exists(dir) && Array.Exists(Directory.GetFiles(dir, "pop3_*.txt", SearchOption.AllDirectories), f => File.ReadAllText(f).Contains(subj)), 60);
		}

		/// <summary>
		/// The feed the service fetched is turned into a news page and put on the FTP server
		/// (vsftpd); after the feed changes, the service's re-fetch (restartRSS) puts the new news there.
		/// </summary>
		[Fact]
		public void Rss_news_is_uploaded_by_ftp_and_renewed_when_the_feed_changes()
		{
			string up = Path.Combine("/tmp/suite_ftp", _s.FtpFile);
			RenvoTixHost.WaitFor(() => File.Exists(up) && File.ReadAllText(up).Contains("First news"), 60);
			lock (_s.Pages) _s.Pages["/rss.xml"] = RealService.Rss("Second news");
			File.Delete(Path.Combine(_h.Home, "rss1.hdr"));	// else the last fetch counts as recent
			Assert.True(_h.Form.Udp.restartRSS_Req(""));
			RenvoTixHost.WaitFor(() => File.ReadAllText(up).Contains("Second news"), 60);
			File.Delete(up);
		}

		/// <summary>A change of the page that the service checks (page2, CheckUpdate), reported at the window's fileUpdateInfo poll, is mailed as its update notice through SMTP server 1, the page attached as the part the window writes (its own Content-* lines).</summary>
		[Fact]
		public void Update_notice_is_mailed_when_the_page_changes()
		{
			string mail = RenvoTixJobsABCTests.Exim("From: " + _s.NoticeFrom, 90);
			Assert.Matches("\n--.+\nContent-Type: text/plain; charset=\"UTF-8\"\nContent-Transfer-Encoding: 8bit\n\nhello from /page2.html\n", mail);
		}

		/// <summary>
		/// The whois admin of each relay in the shown mail's Received headers, asked of the
		/// whois stand-in from the filter menu, is written to the message area. (A block no other test
		/// asks: the ranges whois answered are kept for the process with the server that answered.)
		/// </summary>
		[Fact]
		public void Whois_admin_of_the_shown_mails_relays()
		{
			int port = Suite.Tests.Misc.MiscRepo.FreePort();
			using (var stub = Suite.Tests.Misc.MiscRepo.StartWhois(port)) {
				try {
					string t = Path.Combine(_h.Home, "whois3");
					Directory.CreateDirectory(t);
					File.WriteAllText(Path.Combine(t, "tcpClient.inf"), File.ReadAllText(Path.Combine(Suite.Tests.Misc.MiscRepo.Root(), "stubs", "whois", "tcpClient.inf")).Replace(":4343", ":" + port));
					File.WriteAllText(Path.Combine(t, "ccTld.txt"), "198.51.100.0 198.51.100.255 us");
					RalleNex.WhoIs.init_whoIsDb(null, t + "\\tcpClient.inf", t + "\\admin.txt", t + "\\admin2.txt", t + "\\ccTld.txt", t + "\\ccTldName.txt");
					RalleNex.SpamChecker_gTLD.SpamChecker_gTLD_init(t + "\\gtld.dat", t + "\\gtld2.dat", t + "\\gtld", t, null, null, null, null, null);
					string mail = Path.Combine(t, "relayed.txt");
					File.WriteAllText(mail, "Received: from mx.example.jp (mx.example.jp [198.51.100.9]) by in.x.test; Fri, 18 Dec 2026 10:00:00 +0900\r\n"
						+ "From: a@example.jp\r\nTo: renvo@x.test\r\nSubject: relayed\r\n\r\nbody\r\n");
					_h.Ui(() => { _h.Form.show_mail(mail, -1); return 0; });
					Ui.Menu(_h, "フィルタ", "Whois (管理者)");
					RenvoTixHost.WaitFor(() => _h.Ui(() => _h.Form.messageAreaText).Contains("[Whois] 198.51.100.9: "), 90);
					Assert.Contains("[Whois] 198.51.100.9: nic-hdl:      TN2-US", _h.Ui(() => _h.Form.messageAreaText));
				}
				finally { stub.Kill(); }
			}
		}
	
		bool Hit(string rawUrl) { lock (_s.Hits) return _s.Hits.Contains(rawUrl); }

		/// <summary>Selects text in the mail area and clicks its context-menu item (Form1_shortCut's numbering).</summary>
		void ContextMenu(string text, int item)
		{
			TextBox t = Ui.Field<TextBox>(_h.Form, "tBox1");
			_h.Ui(() => { t.Text = text; t.SelectAll(); t.ContextMenu.MenuItems[item].PerformClick(); return 0; });
		}

		/// <summary>A file written under the work folder since the test began, holding the words.</summary>
		bool WorkFileWith(DateTime since, string words)
		{
			foreach (string f in Directory.GetFiles(_h.Form.WorkDir, "*", SearchOption.AllDirectories))
				if (!f.EndsWith(".log", StringComparison.Ordinal) && File.GetLastWriteTime(f) >= since && File.ReadAllText(f).Contains(words)) return true;
			return false;
		}

		/// <summary>
		/// AntiLink from the mail text's context menu fetches the page (through the
		/// service's proxy) into a local file for the browser.
		/// </summary>
		[Fact]
		public void AntiLink_fetches_the_page_through_the_proxy()
		{
			DateTime since = DateTime.Now.AddSeconds(-1);
			lock (_s.Pages) _s.Pages["/al.html"] = "<html><body><p>antilink page</p><a href=\"http://127.0.0.1:" + _s.WebPort + "/next.html\">next</a></body></html>";
			KjTcpIp.ProxySet keep = _h.Form.PROXY;
			try {
				_h.Form.PROXY = new KjTcpIp.ProxySet(true, true, "127.0.0.1", _s.HttpPort, "127.0.0.1", _s.HttpPort, null);
				ContextMenu("http://127.0.0.1:" + _s.WebPort + "/al.html", 18);
				RenvoTixHost.WaitFor(() => Hit("/al.html") && WorkFileWith(since, "antilink page"), 60);
			}
			finally { _h.Form.PROXY = keep; }
		}

		/// <summary>AntiLink's local copy of a page keeps the page's event handler attributes, but turned off.</summary>
		[Fact]
		public void AntiLink_copy_turns_off_event_handlers()
		{
			DateTime since = DateTime.Now.AddSeconds(-1);
			lock (_s.Pages) _s.Pages["/alon.html"] = "<html><body onload=\"start()\"><p onclick=\"show()\">antilink handlers</p></body></html>";
			KjTcpIp.ProxySet keep = _h.Form.PROXY;
			try {
				_h.Form.PROXY = new KjTcpIp.ProxySet(true, true, "127.0.0.1", _s.HttpPort, "127.0.0.1", _s.HttpPort, null);
				ContextMenu("http://127.0.0.1:" + _s.WebPort + "/alon.html", 18);
				RenvoTixHost.WaitFor(() => Hit("/alon.html") && WorkFileWith(since, "antilink handlers"), 60);
				Assert.True(WorkFileWith(since, "<body noload=\"start()\"><p noclick=\"show()\">antilink handlers"));
				Assert.False(WorkFileWith(since, "onload="));
			}
			finally { _h.Form.PROXY = keep; }
		}

		/// <summary>The custom web search runs its entry (a search macro) with the selected words.</summary>
		[Fact]
		public void Custom_web_search_runs_its_entry_with_the_selected_words()
		{
			string mac = Path.Combine(_h.Home, "search.macro");
			File.WriteAllLines(mac, new[] { "UTF-8", ":Start {", " set: str[1] = \"http://127.0.0.1:" + _s.WebPort + "/search?q=\" input[0]",
				" Ex:Http-Get: url=str[1] o:text=str[2];", " end:", " }" });
			lock (_h.Form.Config.SyncRoot) _h.Form.Config.add("RenvoTix.MovieSearch.URL: \"loopback☤" + mac + "\"");
			ContextMenu("renvoword", 20);
			RenvoTixHost.WaitFor(() => Hit("/search?q=renvoword"), 60);
		}

		/// <summary>
		/// Bookmarks written with the bookmark menu's editor make the menu; an http bookmark
		/// opens by AntiLink, an ftp:// bookmark lists the FTP server's folder (Form1_ftpMenu) and
		/// fetches the file chosen.
		/// </summary>
		[Fact]
		public void Bookmarks_open_http_and_ftp_pages()
		{
			DateTime since = DateTime.Now.AddSeconds(-1);
			string ftpName = "bm_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".txt";
			File.WriteAllText(Path.Combine("/tmp/suite_ftp", ftpName), "bookmarked ftp file");
			_h.Form.Reg.setString("ftp.loginInfo." + global::TorveNix.EncDec.convToBase64str_fromStr("ftptest", "UTF-8"), KjTcpIp.Rossa.encode("ftppass", "ENCRYPTION_KEY_PLACEHOLDER"));
			lock (_s.Pages) _s.Pages["/bm.html"] = "<html><body>bookmarked page</body></html>";
			try {
				Ui.Menu(_h, "ブックマーク", "■ Edit Bookmarks (ブックマーク編集) ...");
				Form3 ed = Ui.WaitForm<Form3>(_h, f => f.Text.Contains("Edit Bookmarks"));
				_h.Ui(() => {
					Ui.Field<TextBox>(ed, "textBox1").Text = "bmpage http://127.0.0.1:" + _s.WebPort + "/bm.html (AntiLink)\r\nftpbm ftp://127.0.0.1:11021/tmp/suite_ftp/ (ftptest)\r\n";
					Ui.Field<Button>(ed, "button_ok").PerformClick();
					return 0;
				});
				Ui.Menu(_h, "ブックマーク", "[AntiLink] bmpage");
				RenvoTixHost.WaitFor(() => Hit("/bm.html") && WorkFileWith(since, "bookmarked page"), 60);

				Ui.Menu(_h, "ブックマーク", "[Ftp] ftpbm");
				KjSelectForm sel = Ui.WaitForm<KjSelectForm>(_h, f => f.Text.Contains("ftp://127.0.0.1:11021/tmp/suite_ftp"));
				_h.Ui(() => {
					ListBox l = Ui.Field<ListBox>(sel, "listBox1");
					l.SelectedIndex = l.Items.IndexOf(ftpName);
					Ui.Field<Button>(sel, "buttonOK").PerformClick();
					return 0;
				});
				RenvoTixHost.WaitFor(() => WorkFileWith(since, "bookmarked ftp file"), 60);
			}
			finally { File.Delete(Path.Combine("/tmp/suite_ftp", ftpName)); }
		}
	
		/// <summary>
		/// The Gmail checker logs in through the login form (HTTPS through the stand-in),
		/// reads the inbox table and the newest message, and writes a notice page only for a new one.
		/// </summary>
		[Fact]
		public void Gmail_checker_notices_only_a_new_latest_mail()
		{
			int port = Suite.Tests.Misc.MiscRepo.FreePort();
			string dataFile = Path.Combine(_h.Home, "gmail_data.txt");
			File.WriteAllText(dataFile, "account gmail hana pw3\nmail gmail hana bob hello from gmail\n");
			var p = Suite.Tests.Misc.MiscRepo.StartWebmail(port, dataFile);
			KjTcpIp.ProxySet keep = _h.Form.PROXY;
			try {
				_h.Form.PROXY = new KjTcpIp.ProxySet(true, true, "127.0.0.1", port, "127.0.0.1", port, null);
				object mgr = typeof(Form1).GetField("WebMail", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).GetValue(_h.Form);
				Type ct = typeof(Form1).Assembly.GetType("RenvoTix.webMailCk_gmail");
				object ck = Activator.CreateInstance(ct, mgr, "webMailCk_gmail", "hana", "pw3");
				System.Reflection.MethodInfo exec = ct.GetMethod("exec");
				string inf = (string)mgr.GetType().GetMethod("InfFile").Invoke(mgr, new object[] { 6, "hana" });
				Assert.Equal(1, exec.Invoke(ck, new object[] { false }));
				Assert.Contains("hello from gmail", File.ReadAllText(inf));
				File.WriteAllText(inf, "seen");
				Assert.Equal(1, exec.Invoke(ck, new object[] { false }));	// the same newest mail: no new page
				Assert.Equal("seen", File.ReadAllText(inf));
				File.AppendAllText(dataFile, "mail gmail hana carol second gmail\n");
				Assert.Equal(1, exec.Invoke(ck, new object[] { false }));
				Assert.Contains("second gmail", File.ReadAllText(inf));
			}
			finally { _h.Form.PROXY = keep; p.Kill(); }
		}
	}
}
