using System;
using System.Collections;
using System.Data;
using System.Windows.Forms;
using TorveNix;

namespace RenvoTix
{
	/// <summary>
	/// The menus of the filtering, proxy, macro, certificate and network jobs: each item hands
	/// on to the helper class that does the job.
	/// </summary>
	public partial class Form1
	{
		private Form1_AIS _ais;
		private MenuItem _menuAisEnable, _menuAisEdit;

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			// the Bayesian filter's skip words, as the service's twin loads them (Svc_wordDB)
			ElvaTo_wordSplit.loadSkipWords(get_cfg().getValue_ssC("Bayesian.skipWord", CtrlDir + @"\skipWord.txt"));
			menuItem_contentsFilterSave.Click += (s, a) => ContFilter.menu_conFilter_save();
			_menuAisEnable = new MenuItem("AIS 有効/無効", (s, a) => ais().enableMenuClicked());
			_menuAisEdit = new MenuItem("AIS ダミーID", (s, a) => ais().editDummyId());
			mainMenu1.MenuItems.Add(new MenuItem("フィルタ", new MenuItem[] {
				new MenuItem("振り分け実行", (s, a) => exec_furiwake()),
				new MenuItem("振り分けテスト", (s, a) => { FuriwakeTestMode = true; try { exec_furiwake(); } finally { FuriwakeTestMode = false; } }),
				new MenuItem("SPAMとして学習", (s, a) => learn_wordDB(ElvaTo_wordSplit.culcMode.Ng)),
				new MenuItem("通常メールとして学習", (s, a) => learn_wordDB(ElvaTo_wordSplit.culcMode.Ok)),
				new MenuItem("DNSBL チェック", (s, a) => menu83_DNSBL()),
				new MenuItem("Received 経路", (s, a) => menu84_SOA()),
				new MenuItem("Whois (管理者)", (s, a) => whois_mailRelays()) }));
			mainMenu1.MenuItems.Add(new MenuItem("プロキシ", new MenuItem[] {
				new MenuItem("AntiAd 開始/停止", (s, a) => new Form1_antiAdStartStop(this, 0)),
				new MenuItem("AntiAd リセット", (s, a) => new Form1_antiAdStartStop(this, 1)),
				new MenuItem("AntiAd 共通フィルタ編集", (s, a) => new Form1_antiAdStartStop(this, 2)),
				new MenuItem("AntiAd 応答キャプチャ開始/停止", (s, a) => new Form1_antiAdStartStop(this, 3)),
				new MenuItem("AntiAd 応答キャプチャ ログ", (s, a) => new Form1_antiAdStartStop(this, 4)),
				new MenuItem("AntiAd 応答キャプチャ クリア", (s, a) => new Form1_antiAdStartStop(this, 5)),
				new MenuItem("AntiAd 対象外ホスト", (s, a) => new Form1_antiAdStartStop(this, 6)),
				new MenuItem("ContentsFilter 開始/停止", (s, a) => ContFilter.menu_conFilter_startStop()),
				new MenuItem("ContentsFilter OK学習", (s, a) => ContFilter.menu_conFilter_learnAsOk()),
				new MenuItem("ContentsFilter NG学習", (s, a) => ContFilter.menu_conFilter_learnAsNg()),
				menuItem_contentsFilterSave,
				new MenuItem("ContentsFilter ダイエット", (s, a) => ContFilter.menu_conFilter_diet()),
				_menuAisEnable, _menuAisEdit,
				new MenuItem("AIS 状態", (s, a) => ais().AisSendStatusComm()),
				new MenuItem("ホスト名表示", (s, a) => Udp.disp_hostName(true)),
				new MenuItem("受信間隔 変更", (s, a) => changeInterval()),
				new MenuItem("Webメール チェック", (s, a) => WebMail.checkAccess()),
				new MenuItem("Webメール 追加", (s, a) => WebMail.addEntry()),
				new MenuItem("Webメール 表示", (s, a) => WebMail.showEntry()) }));
			mainMenu1.MenuItems.Add(new MenuItem("ツール", new MenuItem[] {
				new MenuItem("マクロ実行", (s, a) => new Form1_execMacroDialog(this, this).showDialog()),
				new MenuItem("JPEGカプセルのマクロ実行...", (s, a) => {
					OpenFileDialog d = new OpenFileDialog();
					d.Filter = "JPEG|*.jpg;*.jpeg";
					if (d.ShowDialog(this) == DialogResult.OK) new Form1_jpegCapsule(this, this).exec_fromMain(d.FileName, true);
				}),
				new MenuItem("ID/パスワード (マクロ用)", (s, a) => new SetPassw(this, this).setPassw()),
				new MenuItem("USBカメラ 撮影 (GTcapture)", (s, a) => { Udp.captureWakeupReq(); Udp.sendComm_capture("F1_" + KjTime.Now, 0, ""); }),
				new MenuItem("ダウンロードマクロ状態", (s, a) => new DownloaderGui(this, this).showDownloadMacroStatus()),
				new MenuItem("ダウンロードマクロ中断", (s, a) => new DownloaderGui(this, this).cancelDownloadMacro()),
				new MenuItem("自己署名証明書 作成", (s, a) => new Form1_createSelfsignedCert(this).show_certCreateDialog()),
				new MenuItem("pfx 表示", (s, a) => new Form1_createSelfsignedCert(this).show_dumpPfxDialog()),
				new MenuItem("証明書 表示", (s, a) => new Form1_createSelfsignedCert(this).show_dumpCertDialog()),
				new MenuItem("証明書 検証", (s, a) => new VerifyCertUI(this).doCheck()),
				new MenuItem("証明書 ストアから削除", (s, a) => new DelCertFromStore(this, ElvaToSetup.isElevatedPrivileges).doDelete()),
				new MenuItem("Keyed-MD5", (s, a) => new Form1_keyedMd5Tool(this).show_toolDialog()),
				new MenuItem("Ping", (s, a) => new execIcmpPing(this, this).ping(get_cfg().getValue_ssC("Ping.host", "127.0.0.1"), 2000)),
				new MenuItem("UPnP ポート開放", (s, a) => upnp(true)),
				new MenuItem("UPnP ポート閉鎖", (s, a) => upnp(false)),
				new MenuItem("TCP/UDP ポート一覧", (s, a) => new Form16_tcpUdpInfo(Left + 10, Top + 10, Log).Show()),
				new MenuItem("時報・チャイム", (s, a) => new Form1_optionsSound(this).show_chimeSettingDialog()),
				new MenuItem("時報", (s, a) => new Form1_optionsSound(this).show_setHourlyClockChimeDialog()),
				new MenuItem("マスター音量", (s, a) => new Form1_optionsSound(this).show_masterVolumeControlDialog()),
				new MenuItem("Wave 音量", (s, a) => new Form1_optionsSound(this).show_waveVolumeControlDialog()),
				new MenuItem("自動サウンド停止", (s, a) => new Form1_optionsSound(this).set_autoplaySettings((MenuItem)s)) { Checked = Colors.Mute },
				new MenuItem("ポップアップヘルプ", (s, a) => new Form1_showPpopupHelp(this, this).show_yesNoDialog(Form1_showPpopupHelp.HelpType.MailFiltering)) }));
			// the bookmark menu from ctrl\bookmark.txt (Form1_Bookmark's entry point; it rebuilds it after add/edit)
			menu346_createFromFile();
			// the macro bookmarks' menu (ctrl\macroBookmarks.txt, with its add and edit items)
			new Form1_macroBookmark(this, this).createBookmarkMenu_fromFile();
		}

		private Form1_AIS ais()
		{
			if (_ais == null) _ais = new Form1_AIS(this, _menuAisEnable, _menuAisEdit);
			return _ais;
		}

		/// <summary>Sends the service a new polling interval for the account in the account box.</summary>
		private void changeInterval()
		{
			string acc = get_selectedAccount();
			if (acc == null) return;
			bool imap = isImap4Server();
			KjFormClassNs.KjInputForm f = new KjFormClassNs.KjInputForm(Left + 10, Top + 10, acc + " の受信間隔を変更します", "Change Interval: " + acc, Colors);
			StringUtil v = new StringUtil(null, 0);
			v.add("10"); v.add("30"); v.add("60");
			f.set_selectList(1, ref v, "Interval", false);
			StringUtil u = new StringUtil(null, 0);
			u.add("min"); u.add("hour"); u.add("day"); u.add("sec");
			f.set_selectList(2, ref u, "Unit", true);
			f.Obligatory = 3;
			f.addEv_OnInputEnd((o, e) => {
				int n;
				if (e.result && int.TryParse(e.Select1, out n)) Udp.sendComm_changeInterval(acc, n, e.Select2, imap ? "4" : "3");
			});
			f.ShowDialog(this);
		}

		/// <summary>
		/// Sorts the mails of the list on screen by the rules of ctrl\furiwake.conf on a thread of
		/// its own, while Form13 shows the progress (its rules' input dialogs open over Form13, and
		/// Cancel stops after the current mail); the list is shown again at the end.
		/// </summary>
		public void exec_furiwake()
		{
			StringUtil su;
			string r = ElvaToFuriwake.readFilteringFile(CtrlDir + @"\furiwake.conf", 0, out su);
			DataSet ds = MailDataSet;
			if (su == null || ds == null || _f13 != null) { Henrietta.add_wM("[振り分け] " + r + "\r\n"); return; }
			ElvaToFuriwake fw = new ElvaToFuriwake(this);
			dataGridView1.DataSource = null;
			_f13 = new Form13(Left + 10, Top + 10);
			_f13.Show(this);
			new System.Threading.Thread(() => {
				try { fw.furiwake(ds, su); } catch (Exception ex) { log("[exec_furiwake] " + ex); }
				BeginInvoke(new Action(() => { _f13.Close(); _f13 = null; dlg_showMailList(ds); }));
			}) { IsBackground = true, Name = "furiwake" }.Start();
		}

		/// <summary>Learns the mail on screen as spam (Ng) or not (Ok) into ctrl\wordDB.txt.</summary>
		public string learn_wordDB(ElvaTo_wordSplit.culcMode okNg)
		{
			if (_MAIL == null) return "NG: no mail";
			lock (Locker) {
				load_wordDB();
				new ElvaTo_wordSplit(this, messageAreaText, okNg).feedBack(wordDB);
				if (okNg == ElvaTo_wordSplit.culcMode.Ng) wordDB_nBad++; else wordDB_nGood++;
				return ElvaTo_wordSplit.writeDB(wordDB, wordDB_nBad, wordDB_nGood, CtrlDir + @"\wordDB.txt");
			}
		}

		/// <summary>Whois admin of each relay in the shown mail's Received headers (threads; shown in the message area).</summary>
		public void whois_mailRelays()
		{
			if (_MAIL == null) return;
			StringUtil ips = new StringUtil();
			ips.split_byString(_MAIL.get_ReceivedList(), ",");
			ElvaTo_WhoIs w = new ElvaTo_WhoIs(this, ips);
			if (!w.go()) return;
			new System.Threading.Thread(() => {
				w.isAllThreadExecuted(60000);
				for (int i = 0; i < ips.Length; i++) Henrietta.add_wM("[Whois] " + ips.getString(i) + ": " + w.get_AdminInfo(ips.getString(i)) + "\r\n");
			}) { IsBackground = true }.Start();
		}

		private void upnp(bool open)
		{
			int port = get_cfg().getValue_asInt("UPnP.port", 9100);
			upnpClient u = new upnpClient(Log, WorkDir);
			// UPnP.gateway names the router when it is not a gateway of this machine's NICs
			// (stubs/upnp on 127.0.0.1); the port is mapped to this machine (UPnP.client).
			string gw = get_cfg().getValue_ssC("UPnP.gateway", null);
			string r;
			if (gw == null) r = u.firewallPort_openClose(open, port) ? "OK" : "NG";
			else {
				string me = get_cfg().getValue_ssC("UPnP.client", "127.0.0.1");
				r = open ? u.open_firewallPort(me, gw, port) : u.close_firewallPort(me, gw, port);
			}
			MessageBox.Show(this, "UPnP " + (open ? "open " : "close ") + port + ": " + r);
		}
	}
}
