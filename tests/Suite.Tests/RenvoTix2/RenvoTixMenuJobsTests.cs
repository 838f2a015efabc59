using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using KjFormClassNs;
using RenvoTix;
using TorveNix;
using Xunit;
using Suite.Tests.RenvoTix;
using static Suite.Tests.Forms.DialogTests;

namespace Suite.Tests.RenvoTix2
{
	/// <summary>The filter, proxy and tool jobs started from the RenvoTix window's menus (Form1.filterProxyTools.cs), answered through their dialogs.</summary>
	[Collection("RenvoTix")]
	public class RenvoTixMenuJobsTests
	{
		readonly RenvoTixHost _h;
		public RenvoTixMenuJobsTests(RenvoTixHost h) { _h = h; }

		string Dir(string name)
		{
			string d = Path.Combine(_h.Home, name);
			Directory.CreateDirectory(d);
			return d;
		}

		/// <summary>Clicks a menu item of the main window (queued: the handler may open a modal dialog).</summary>
		void Menu(string top, string item)
		{
			MenuItem m = _h.Ui(() => _h.Form.Menu.MenuItems.Cast<MenuItem>().First(t => t.Text == top).MenuItems.Cast<MenuItem>().First(i => i.Text == item));
			_h.Form.BeginInvoke(new Action(() => m.PerformClick()));
		}

		Form Open(Func<Form, bool> match, int seconds = 30)
		{
			Form f = null;
			try { RenvoTixHost.WaitFor(() => (f = _h.Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(match))) != null, seconds); }
			catch (Exception) { throw new TimeoutException("no such window; open: " + _h.Ui(() => string.Join("|", Application.OpenForms.Cast<Form>().Select(x => x.GetType().Name + ":" + x.Text + ":" + x.Visible)))); }
			return f;
		}

		/// <summary>Fills the rows of a KjInputForm and presses OK (queued: its handler may open the next dialog).</summary>
		void Answer(Form f, params string[] rows)
		{
			_h.Ui(() => {
				ComboBox[] c = Field<ComboBox[]>(f, "combos");
				for (int i = 0; i < rows.Length; i++) if (rows[i] != null) c[i + 1].Text = rows[i];
				return 0;
			});
			_h.Form.BeginInvoke(new Action(() => Field<Button>(f, "buttonOK").PerformClick()));
		}

		/// <summary>
		/// 振り分け実行 sorts on its own thread under Form13: the rules' input dialog opens
		/// while the sorting waits for it, then the Bayesian rule moves the mail that the learned
		/// words score as spam, and the list comes back without it.
		/// </summary>
		[Fact]
		public void Sorting_entry_waits_for_its_input_under_Form13_and_Bayesian_rule_moves_spam()
		{
			Form1 f = _h.Form;
			File.WriteAllText(f.CtrlDir + "/skipWord.txt", "# skip words\r\nthe,and,of,for\r\n");
			ElvaTo_wordSplit.loadSkipWords(f.CtrlDir + @"\skipWord.txt");
			lock (f.Locker) {
				f.wordDB.Clear(); f.wordDB_nBad = f.wordDB_nGood = 0;
				foreach (string s in new[] { "buy cheap pills casino bonus", "casino bonus win cheap pills", "cheap pills casino bonus offer",
					"cheap casino pills bonus now", "bonus pills casino cheap deal" }) { new ElvaTo_wordSplit(f, s, ElvaTo_wordSplit.culcMode.Ng).feedBack(f.wordDB); f.wordDB_nBad++; }
				foreach (string s in new[] { "meeting agenda for the project review", "project review and meeting agenda", "agenda of the project meeting review" })
					{ new ElvaTo_wordSplit(f, s, ElvaTo_wordSplit.culcMode.Ok).feedBack(f.wordDB); f.wordDB_nGood++; }
				ElvaTo_wordSplit.writeDB(f.wordDB, f.wordDB_nBad, f.wordDB_nGood, f.CtrlDir + @"\wordDB.txt");
			}
			string inbox = Dir("bayin"), spam = Dir("bayspam");
			StringBuilder xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<mailList>\r\n");
			string[] body = { "cheap casino pills bonus", "project meeting agenda review" };
			for (int i = 0; i < 2; i++) {
				string src = Path.Combine(inbox, "b" + i + ".dat");
				File.WriteAllText(src, "From: a@x.test\r\nTo: renvo@x.test\r\nSubject: s" + i + "\r\nContent-Type: text/plain\r\n\r\n" + body[i] + "\r\n");
				xml.Append("<mail><Num>" + (i + 1) + "</Num><subject>s" + i + "</subject><from-addr>a@x.test</from-addr><from-name>A</from-name><source>" + src
					+ "</source><content-type>text/plain</content-type><to-addr>renvo@x.test</to-addr><size>90</size><flag></flag><reFwd></reFwd><recvIpList></recvIpList></mail>\r\n");
			}
			File.WriteAllText(Path.Combine(inbox, "mailList.xml"), xml + "</mailList>\r\n");
			_h.Ui(() => f.set_mailListReply(Path.Combine(inbox, "mailList.xml"), 0));	// the list as the service's reply shows it
			File.WriteAllText(f.CtrlDir + "/furiwake.conf", "UTF-8\r\ninitially {\r\ninput UserString.(\"Sorting\") message=\"go on?\" $1=\"Note\"\r\n"
				+ "input Wait.(60)\r\n}\r\nif Bayesian dir=\"" + spam + "\"\r\n");

			Menu("フィルタ", "振り分け実行");
			Form input = Open(x => x is KjInputForm && x.Text.Contains("Sorting"));
			Assert.True(_h.Ui(() => Application.OpenForms.OfType<Form13>().Any()));
			Answer(input, "ok");
			_h.CloseWhenShown(x => x.Text.Contains("Filtering done"));
			RenvoTixHost.WaitFor(() => _h.Ui(() => !Application.OpenForms.OfType<Form13>().Any()), 30);
			Assert.True(File.Exists(Path.Combine(spam, "b0.dat")));
			Assert.True(File.Exists(Path.Combine(inbox, "b1.dat")));
			Assert.Equal(1, f.MailDataSet.Tables[0].Rows.Count);
		}

		/// <summary>
		/// フィルタ → DNSBL チェック finds the zone bl.test usable (its SOA through nslookup, from the
		/// dnsmasq of .ci/run), reports the mail's relay listed there (its range from the whois stand-in),
		/// and an `if DNSBL` rule sorts that mail. (A block no other test asks: the process keeps whois ranges.)
		/// </summary>
		[Fact]
		public void Dnsbl_check_reports_the_listed_relay_and_its_rule_sorts_it()
		{
			string inbox = Dir("blin"), box = Dir("blbox"), src = Path.Combine(inbox, "r.dat"), t = Dir("blwhois");
			int port = Suite.Tests.Misc.MiscRepo.FreePort();
			using (var stub = Suite.Tests.Misc.MiscRepo.StartWhois(port)) {
				try {
					File.WriteAllText(Path.Combine(t, "tcpClient.inf"), File.ReadAllText(Path.Combine(Suite.Tests.Misc.MiscRepo.Root(), "stubs", "whois", "tcpClient.inf")).Replace(":4343", ":" + port));
					File.WriteAllText(Path.Combine(t, "ccTld.txt"), "203.0.113.0 203.0.113.255 us");
					RalleNex.WhoIs.init_whoIsDb(null, t + "\\tcpClient.inf", t + "\\admin.txt", t + "\\admin2.txt", t + "\\ccTld.txt", t + "\\ccTldName.txt");
					File.WriteAllText(src, "Received: from relay.example.test (relay.example.test [203.0.113.199]) by in.x.test; Fri, 18 Dec 2026 10:00:00 +0900\r\n"
						+ "From: a@x.test\r\nTo: renvo@x.test\r\nSubject: relayed\r\n\r\nbody\r\n");
					_h.Ui(() => _h.Form.show_mail(src, -1));
					Menu("フィルタ", "DNSBL チェック");
					string text = null;
					RenvoTixHost.WaitFor(() => (text = _h.Ui(() => _h.Form.messageAreaText)).Contains("[DNSBL] "), 30);
					Assert.StartsWith("[DNSBL] SPAM 1 203.0.113.199 bl.test 127.0.0.2", text.Substring(text.IndexOf("[DNSBL] ")));
				}
				finally { stub.Kill(); }
			}
			File.WriteAllText(Path.Combine(inbox, "mailList.xml"), "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<mailList>\r\n<mail><Num>1</Num><subject>relayed</subject>"
				+ "<from-addr>a@x.test</from-addr><from-name>A</from-name><source>" + src + "</source><content-type>text/plain</content-type><to-addr>renvo@x.test</to-addr>"
				+ "<size>90</size><flag></flag><reFwd></reFwd><recvIpList>203.0.113.199</recvIpList></mail>\r\n</mailList>\r\n");
			System.Data.DataSet ds = new System.Data.DataSet();
			ds.ReadXml(Path.Combine(inbox, "mailList.xml"));
			StringUtil rules = new StringUtil();
			rules.add("if DNSBL.Listed(\"bl.test\") dir=\"" + box + "\"");
			Assert.Equal(1, new ElvaToFuriwake(_h.Form).furiwake(ds, rules));
			_h.CloseWhenShown(f => f.Text.Contains("Filtering done"));
			Assert.True(File.Exists(Path.Combine(box, "r.dat")));
		}

		/// <summary>
		/// Keyed-MD5 takes an SMTP "334" challenge and a user, asks the password in a second
		/// dialog and shows the CRAM-MD5 answer (RFC 2195's example) in a third.
		/// </summary>
		[Fact]
		public void KeyedMd5_tool_answers_a_cram_md5_challenge()
		{
			Menu("ツール", "Keyed-MD5");
			Answer(Open(x => x.Text.Contains("KEYED-MD5")), "334 PDE4OTYuNjk3MTcwOTUyQHBvc3RvZmZpY2UucmVzdG9uLm1jaS5uZXQ+", "tim");
			Answer(Open(x => x.Text.Contains("Input password for userID \"tim\"")), "tanstaaftanstaaf");
			Form r = Open(x => x.Text.Contains("Converted userID \"tim\""));
			Assert.Equal("dGltIGI5MTNhNjAyYzdlZGE3YTQ5NWI0ZTZlNzMzNGQzODkw", _h.Ui(() => Field<ComboBox[]>(r, "combos")[1].Text));
			_h.Ui(() => { Field<Button>(r, "buttonCancel").PerformClick(); return 0; });
		}

		/// <summary>
		/// A certificate that 自己署名証明書 作成's code put into Mono's LocalMachine "My" store
		/// is chosen in 証明書 ストアから削除's dialogs (store, location, the picker) and is gone.
		/// </summary>
		[Fact]
		public void Certificate_put_into_the_store_is_deleted_from_it()
		{
			string pfx = Path.Combine(Dir("delcert"), "del.pfx");
			StringBuilder msg;
			Assert.StartsWith("OK:", new ElvaTo_createCertif(_h.Form, null, "CN=RenvoTix delete test", null).createPfxFile("p1", pfx, out msg, "p2"));
			string thumb = new X509Certificate2(pfx, "p1").Thumbprint;
			Func<bool> inStore = () => {
				X509Store st = new X509Store(StoreName.My, StoreLocation.LocalMachine);
				st.Open(OpenFlags.ReadOnly);
				try { return st.Certificates.Find(X509FindType.FindByThumbprint, thumb, false).Count > 0; } finally { st.Close(); }
			};
			Assert.True(inStore());
			Menu("ツール", "証明書 ストアから削除");
			Answer(Open(x => x.Text.Contains("Verify X.509 certificate")), "My : (個人)", null, "LocalMachine: PC共通");
			Form pick = Open(x => x.Text == "Select an X509 Certificate");
			_h.Ui(() => {
				ListBox lb = pick.Controls.OfType<ListBox>().First();
				lb.SelectedIndex = lb.Items.Cast<string>().ToList().FindIndex(t => t.Contains(thumb));
				return 0;
			});
			_h.Form.BeginInvoke(new Action(() => ((Button)pick.AcceptButton).PerformClick()));
			RenvoTixHost.WaitFor(() => !inStore(), 30);
		}

		/// <summary>With ScriptGlobals: Form3's マクロ実行 runs a macro on the shown text, here JScriptEvaluate on it.</summary>
		[Fact]
		public void Macro_on_Form3_text_evaluates_it_as_script()
		{
			string mac = Path.Combine(Dir("f3macro"), "eval.macro");
			File.WriteAllLines(mac, new[] { "UTF-8", ":Start {", " Ex:JScriptEvaluate: src=input[0] o:result=str[1] o:out=str[2];", " put: value=str[2];", " end:", " }" });
			Form3 f3 = _h.Ui(() => {
				Form3 x = new Form3(_h.Form.Left + 10, _h.Form.Top + 10, _h.Form, true, false);
				x.set_displayText("function Main() { return 6 * 7; }", "script", false);
				x.Show(_h.Form);
				return x;
			});
			_h.Form.BeginInvoke(new Action(() => Field<MenuItem>(f3, "menu_jScript").PerformClick()));
			Answer(Open(x => x.Text.Contains("Choose the Macro")), mac, "Body: 本文すべて");
			Form r = Open(x => x is Form3 && x.Text.Contains("Macro Executed"));
			Assert.Contains("42", _h.Ui(() => Field<TextBox>(r, "textBox1").Text));
			_h.Ui(() => { r.Close(); f3.Close(); return 0; });
		}

		/// <summary>A macro bookmark added from the マクロ menu (kept in ctrl/macroBookmarks.txt) becomes an item that runs its macro with its parameter.</summary>
		[Fact]
		public void Macro_bookmark_added_from_the_menu_runs_with_its_parameter()
		{
			string mac = Path.Combine(Dir("bookmark"), "bm.macro");
			File.WriteAllLines(mac, new[] { "UTF-8", ":Start {", " put: value=input[0];", " end:", " }" });
			Menu("マクロ", "追加 (&Add the Bookmark) ...");
			Answer(Open(x => x.Text.Contains("Add Macro")), "bm test", mac, "anonymous");
			RenvoTixHost.WaitFor(() => _h.Ui(() => _h.Form.Menu.MenuItems.Cast<MenuItem>().First(t => t.Text == "マクロ").MenuItems.Cast<MenuItem>().Any(i => i.Text == "bm test")), 30);
			// {{ELVATO_HOME}} as the window registered it at its start (twitteryGirls' tests in this process register theirs)
			KjLog.set_convKeys("ELVATO_HOME", _h.Form.BaseDir);
			Menu("マクロ", "bm test");
			Form r = Open(x => x is Form3 && x.Text.Contains("bm.macro"));
			Assert.Contains("anonymous", _h.Ui(() => Field<TextBox>(r, "textBox1").Text));
			_h.Ui(() => { r.Close(); return 0; });
		}

		/// <summary>Pages by absolute URL, as a forward HTTP proxy on loopback answers them; the URLs asked for are kept.</summary>
		/// <summary>
		/// While a macro run from マクロ実行 waits in its form, ツール → ダウンロードマクロ状態 lists
		/// it, and ダウンロードマクロ中断 (the entry chosen, OK) cancels it: the status then lists none.
		/// </summary>
		[Fact]
		public void Download_macro_status_lists_the_run_and_cancel_ends_it()
		{
			string mac = Path.Combine(Dir("dlStatus"), "waiting.macro");
			File.WriteAllLines(mac, new[] { "UTF-8", ":Start {", " set: str[\"5.0.name\"] = \"one\";", " set: str[\"5.0.key\"] = \"k1\";", " set: str[\"5.0.value\"] = \"v1\";",
				" Ex:SelectForm: prefix=str[5] count=1 waitSec=60 title=Waiting o:waitId=str[1] o:result=str[2];",
				" Ex:InputForm.Wait: waitId=str[1] o:result=str[3];", " end:", " }" });
			Menu("ツール", "マクロ実行");
			Answer(Open(x => x.Text.Contains("Execute Macro")), mac);
			Form waiting = Open(x => x is KjSelectForm && x.Text == "Waiting");
			Menu("ツール", "ダウンロードマクロ状態");
			Form st = Open(x => x is Form3 && x.Text.Contains("ダウンロードマクロ実行状況"));
			Func<string> status = () => _h.Ui(() => Field<TextBox>(st, "textBox1").Text);
			RenvoTixHost.WaitFor(() => status().Contains("waiting"), 30);
			Menu("ツール", "ダウンロードマクロ中断");
			Form cancel = Open(x => x is KjSelectForm && x.Text.Contains("中断"));
			_h.Form.BeginInvoke(new Action(() => Field<Button>(cancel, "buttonOK").PerformClick()));
			RenvoTixHost.WaitFor(() => status().Contains("実行中のダウンロードマクロはありません"), 30);
			_h.Ui(() => { st.Close(); if (!waiting.IsDisposed) waiting.Close(); return 0; });
		}

		/// <summary>TCP/UDP ポート一覧 names the process of each socket, as the Windows table does: a port this process listens on shows its pid and program, in one Listen row, though it has just had connections (their sockets in TIME_WAIT, each once with its own state).</summary>
		[Fact]
		public void Port_table_names_the_owning_process()
		{
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			try {
				int port = ((IPEndPoint)l.LocalEndpoint).Port;
				for (int i = 0; i < 3; i++)
					using (TcpClient c = new TcpClient("127.0.0.1", port))
					using (TcpClient a = l.AcceptTcpClient()) {
						a.Close();	// the listener's side closes first, so its socket stays in TIME_WAIT
						c.GetStream().Read(new byte[1], 0, 1);
					}
				Menu("ツール", "TCP/UDP ポート一覧");
				Form f = Open(x => x is Form16_tcpUdpInfo);
				System.Data.DataRow[] rows = _h.Ui(() => ((System.Data.DataTable)Field<DataGridView>(f, "_grid").DataSource).Select("localPort = " + port));
				_h.Ui(() => { f.Close(); return 0; });
				Assert.Equal(3, rows.Count(x => (string)x["state"] == "TimeWait"));
				System.Data.DataRow r = Assert.Single(rows, x => (string)x["state"] == "Listen");
				Assert.Equal((uint)System.Diagnostics.Process.GetCurrentProcess().Id, (uint)r["pid"]);
				Assert.True(File.Exists((string)r["procPath"]) && ((string)r["procPath"]).Contains("mono"), (string)r["procPath"]);
			}
			finally { l.Stop(); }
		}

		static TcpListener Proxy(System.Collections.Generic.Dictionary<string, byte[]> pages, System.Collections.Concurrent.ConcurrentQueue<string> asked)
		{
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			new Thread(() => {
				for (;;) {
					TcpClient c;
					try { c = l.AcceptTcpClient(); } catch { return; }
					using (c) {
						NetworkStream s = c.GetStream();
						StreamReader rd = new StreamReader(s, Encoding.ASCII);
						string url = rd.ReadLine().Split(' ')[1];
						while (!string.IsNullOrEmpty(rd.ReadLine())) { }
						asked.Enqueue(url);
						byte[] b;
						bool ok = pages.TryGetValue(url, out b);
						byte[] head = Encoding.ASCII.GetBytes((ok ? "HTTP/1.0 200 OK" : "HTTP/1.0 404 Not Found") + "\r\nContent-Type: " + (url.EndsWith(".zip") ? "application/zip" : "text/plain") + "\r\nContent-Length: " + (ok ? b.Length : 0) + "\r\nConnection: close\r\n\r\n");
						s.Write(head, 0, head.Length);
						if (ok) s.Write(b, 0, b.Length);
					}
				}
			}) { IsBackground = true }.Start();
			return l;
		}

		bool Shown(string text)
		{
			Func<Control, bool> has = null;
			has = c => (c.Text ?? "").Contains(text) || c.Controls.Cast<Control>().Any(has);
			return _h.Ui(() => Application.OpenForms.Cast<Form>().Any(has));
		}

		/// <summary>
		/// The AntiAd list update reads the info page of each AntiAd.list URL; the newer
		/// filter that the maker's site offers is refused to an unregistered user (a popup says so,
		/// nothing is fetched), one from another site is downloaded and unpacked into ctrl/antiAdList.
		/// </summary>
		[Fact]
		public void List_update_refuses_the_makers_file_to_an_unregistered_user()
		{
			Assert.False(_h.Form.Util.RegularUser);
			var zip = new MemoryStream();
			using (var z = new Ionic.Zip.ZipFile()) { z.AddEntry("listed.txt", "ads.example.test"); z.Save(zip); }
			var asked = new System.Collections.Concurrent.ConcurrentQueue<string>();
			TcpListener px = Proxy(new System.Collections.Generic.Dictionary<string, byte[]> {
				{ "http://www.lorrofen.test/antiAd/info.txt", Encoding.ASCII.GetBytes("File:latest:http://www.lorrofen.test/antiAd/f1.zip\r\n") },
				{ "http://lists.example.test/info.txt", Encoding.ASCII.GetBytes("File:latest:http://lists.example.test/f2.zip\r\n") },
				{ "http://lists.example.test/f2.zip", zip.ToArray() } }, asked);
			KjTcpIp.ProxySet keep = _h.Form.PROXY;
			try {
				int port = ((IPEndPoint)px.LocalEndpoint).Port;
				_h.Form.PROXY = new KjTcpIp.ProxySet(true, true, "127.0.0.1", port, "127.0.0.1", port, null);
				_h.Form.Config.put("AntiAd.list: \"http://www.lorrofen.test/antiAd/info.txt;http://lists.example.test/info.txt\"");
				Assert.True(new Update_AntiAdList(_h.Form).execute());
				RenvoTixHost.WaitFor(() => asked.Contains("http://lists.example.test/f2.zip"), 60);
				RenvoTixHost.WaitFor(() => Shown("正規ユーザ"), 30);
				Assert.DoesNotContain("http://www.lorrofen.test/antiAd/f1.zip", asked);
				RenvoTixHost.WaitFor(() => File.Exists(Path.Combine(_h.Form.CtrlDir, "antiAdList", "listed.txt")), 30);
			}
			finally { _h.Form.PROXY = keep; px.Stop(); }
		}

		/// <summary>Wave 音量 sets the wave volume (the winmm stand-in keeps it) as the track bar moves; Cancel puts the old volume back.</summary>
		[Fact]
		public void Wave_volume_follows_the_track_bar_and_cancel_restores_it()
		{
			uint v0, v;
			KjSoundNs.KjSound.waveOutSetVolume(IntPtr.Zero, 0x80008000);
			KjSoundNs.KjSound.waveOutGetVolume(IntPtr.Zero, out v0);
			Menu("ツール", "Wave 音量");
			Form d = Open(x => x.Text.Contains("Volume Control: Wave"));
			Assert.Equal(50, _h.Ui(() => Field<TrackBar>(d, "trackBar1").Value));
			_h.Ui(() => { Field<TrackBar>(d, "trackBar1").Value = 30; return 0; });
			KjSoundNs.KjSound.waveOutGetVolume(IntPtr.Zero, out v);
			Assert.Equal(30u * 65535 / 100 * 0x10001, v);
			_h.Form.BeginInvoke(new Action(() => Field<Button>(d, "buttonCancel").PerformClick()));
			RenvoTixHost.WaitFor(() => { KjSoundNs.KjSound.waveOutGetVolume(IntPtr.Zero, out v); return v == v0; }, 30);
		}

		/// <summary>ポップアップヘルプ asks with the texts of the shipped help/helpDialog_mailFiltering.txt; "don't show again" is kept in the registry file.</summary>
		[Fact]
		public void Popup_help_asks_and_keeps_dont_show_again()
		{
			Directory.CreateDirectory(_h.Form.HelpDir);
			File.Copy(Path.Combine(Suite.Tests.Misc.MiscRepo.Root(), "RenvoTix", "help", "helpDialog_mailFiltering.txt"), Path.Combine(_h.Form.HelpDir, "helpDialog_mailFiltering.txt"), true);
			Menu("ツール", "ポップアップヘルプ");
			Form b = Open(x => x is KjMessageBox && x.Text.Contains("メール振り分け"));
			Assert.True(Shown("furiwake.conf"));
			_h.Ui(() => { Field<CheckBox>(b, "checkBox1").Checked = true; Field<Button>(b, "button2").PerformClick(); return 0; });
			bool show = true;
			RenvoTixHost.WaitFor(() => _h.Form.Reg.get_flag(Form14.RegKey_popupHelp_atMailDatasetBind, ref show) && !show, 30);
		}

		/// <summary>
		/// Form3_collectImageUrl: a macro run on Form3's text with CollectImageDialog saves the
		/// images the text links to into the folder chosen (offered: the last one, kept in the registry file).
		/// </summary>
		[Fact]
		public void Macro_collects_the_images_a_text_links_to()
		{
			string dir = Dir("collected"), mac = Path.Combine(Dir("collect"), "collect.macro");
			File.WriteAllLines(mac, new[] { "UTF-8", ":Start {", " Ex:CollectImageDialog: src=input[0] o:result=str[1];", " end:", " }" });
			byte[] png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");
			var asked = new System.Collections.Concurrent.ConcurrentQueue<string>();
			TcpListener px = Proxy(new System.Collections.Generic.Dictionary<string, byte[]> { { "http://img.example.test/pic/a.png", png } }, asked);
			KjTcpIp.ProxySet keep = _h.Form.PROXY;
			try {
				int port = ((IPEndPoint)px.LocalEndpoint).Port;
				_h.Form.PROXY = new KjTcpIp.ProxySet(true, true, "127.0.0.1", port, "127.0.0.1", port, null);
				_h.Form.Reg.setString("dir.save.images.hrefLinked", dir);
				Form3 f3 = _h.Ui(() => {
					Form3 x = new Form3(_h.Form.Left + 10, _h.Form.Top + 10, _h.Form, true, false);
					x.set_displayText("<html><body><img src=\"http://img.example.test/pic/a.png\"></body></html>", "page", false);
					x.Show(_h.Form);
					return x;
				});
				_h.Form.BeginInvoke(new Action(() => Field<MenuItem>(f3, "menu_jScript").PerformClick()));
				Answer(Open(x => x.Text.Contains("Choose the Macro")), mac, "Body: 本文すべて");
				Form fb = Open(x => x.GetType().Name.Contains("Dialog") && x != _h.Form && !(x is KjInputForm));
				Func<Control, Button> ok = null;
				ok = c => c.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "OK") ?? c.Controls.Cast<Control>().Select(ok).FirstOrDefault(b => b != null);
				_h.Form.BeginInvoke(new Action(() => ok(fb).PerformClick()));
				RenvoTixHost.WaitFor(() => Directory.GetFiles(dir).Length > 0, 60);
				Assert.Equal(png, File.ReadAllBytes(Directory.GetFiles(dir)[0]));
				_h.Ui(() => { f3.Close(); return 0; });
			}
			finally { _h.Form.PROXY = keep; px.Stop(); }
		}
	}
}
