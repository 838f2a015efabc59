using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

using TorveNix;
using KjTcpIp;
using KjFormClassNs;
using RalleNex;

namespace RenvoTix
{
	/// <summary>
	/// The main window: the mail list, the text area and the menus; it holds the folders, the
	/// settings and the helper objects that the other classes reach as _f1.
	/// </summary>
	public partial class Form1 : Form
	{
		public delegate void DLG_p1(object p1);
		public delegate void DLG_p2(object p1, object p2);
		public delegate void DLG_p3(object p1, object p2, object p3);

		public readonly string const_Version       = "2.63";
		public readonly string const_UserAgentName = "RenvoTix";
		public readonly string const_X_Mailer      = "X-Mailer: RenvoTix 2.63";
		public readonly string const_User_Agent    = "User-Agent: Mozilla/4.0 (compatible; RenvoTix 2.63)";

		// folders and settings
		public string BaseDir;
		public string CtrlDir;
		public string WorkDir;
		public string HelpDir;
		public string TrashDir;
		public KjString gtServerDir;
		public DbgLog Log;
		public bool DebugNow;
		public bool FuriwakeTestMode;
		public bool AYUMI = true;
		private StringUtil _cfg;
		public StringUtil Config { get { return _cfg; } }
		public StringUtil get_cfg() { return _cfg; }
		public Config ConfigEditor;
		public StringUtil ServConfig;
		public registryFile Reg;
		public registryFile get_Reg() { return Reg; }
		public ColorPack Colors;
		public ProxySet PROXY;

		// status and shared state
		public StringUtil Henrietta = new StringUtil(null);
		public MonitoredString DownloadNotice = new MonitoredString("");
		public MonitoredString LoadingKey = new MonitoredString("");
		public MonitoredInt MCL_ACCESS = new MonitoredInt(0);
		public MonitoredInt wakeUpCapture = new MonitoredInt(false);
		public CommonTemporaryHashtable CTH = new CommonTemporaryHashtable();
		public FileTrasher _trasher = new FileTrasher();
		public object Locker = new object();
		public Hashtable wordDB = new Hashtable();
		public int wordDB_nBad;
		public int wordDB_nGood;
		public bool NewMailPopup = true;
		public bool ExitOption_prepareZip;
		public bool TexthtmlConfirmDialog_skipMode;
		public bool textHtmlRadioButtonChecked;

		// window contents
		public Font tBox1Font;
		public string messageAreaText { get { return tBox1.Text; } }
		public string messageAreaSelectedText { get { return tBox1.SelectedText; } }
		public DataSet AddressBook;
		public MailAnalyze _MAIL;
		public Imap4 Imap4Object;
		public Form3 _subForm3;
		public DataSet MailDataSet;

		// helper objects
		public RenvoTix_udp Udp;
		public ViewUtil Util;
		public ElvaTo_titleLoop _TtlLoop;
		public ElvaTo_SMTP _SMTP;
		public SpamChecker _DSBL;
		public AntiAdNs.AntiAd AntiAd;
		public ElvaTo_autoSend AutoSend;
		public ElvaTo_DispoNotif _SendId;
		public RenvoTix_pgp _PGPusers;
		public MyAddress MyAddressInf;
		public Form1_shortCut shortCut;
		public ElvaToSetup Setup;
		internal webMailManager WebMail;
		public ContentsFilter ContFilter;
		private GtServer _gtServer;
		private Update_AntiAdList _updAntiAdList;
		private Update_ctrlMacro _updCtrlMacro;
		private Update_downloadMacro _updDownloadMacro;
		private Form13 _f13;
		private int _btnClickTime;
		private string _mailListFile;

		private void log(string str) { if (Log == null) return; Log.wLog("[Form1]" + str); }

		public Form1()
		{
			BaseDir = ElvaToSetup.get_ELVATO_HOME(false);
			if (BaseDir == null) return;
			CtrlDir = BaseDir + @"\ctrl";
			read_config();
			InitializeComponent();
			tBox1Font = tBox1.Font;
			this.Load += new EventHandler(Form1_Load);
			this.FormClosing += new FormClosingEventHandler(Form1_FormClosing);
		}

		private void read_config()
		{
			_cfg = new StringUtil(null);
			_cfg.put("ELVATO_HOME: \"" + BaseDir + "\"");
			// {{ELVATO_HOME}} in the files' paths (macro bookmarks, config values), as the service registers it
			KjLog.set_convKeys("ELVATO_HOME", BaseDir);
			KjLog.set_convKeys("SYSTEM_DIR", Environment.SystemDirectory);
			KjLog cfgLog = new KjLog(false, CtrlDir, "ElvaTo", "cfg");
			StringUtil cfg3 = cfgLog.readFile_flags(KjLog.rMode.skipNumCmt | KjLog.rMode.skipComment, 0);
			if (cfg3 != null && cfg3.Length > 0) _cfg.moveFrom(cfg3);

			WorkDir  = BaseDir + @"\work";
			HelpDir  = BaseDir + @"\help";
			TrashDir = _cfg.getValue_ssC("dir.trash", BaseDir + @"\trash");
			KjDir.createDir(WorkDir);
			gtServerDir = new KjString(_cfg.getValue_ssC("RenvoTix.GtServer.dir", BaseDir + @"\gtServer\"));

			string lgF = _cfg.getValue_ssC("RenvoTix.debug.log", null);
			if (lgF != null) {
				Log = new DbgLog(lgF, true);
				Log.encoding = "UTF-8";
				Log.DumpDir = WorkDir;
			}
			DebugNow = _cfg.getValue_asBool("RenvoTix.debug", false);
			NewMailPopup = _cfg.getValue_asBool("RenvoTix.newMail.popup", true);

			Reg = new registryFile(_cfg.getValue_ssC("file.registry", CtrlDir + @"\RenvoTix.reg"), Log);
			Colors = new ColorPack(_cfg.getValue_ssC("RenvoTix.color", "white"), Log);
			Colors.CtrlDir = CtrlDir;
			Colors.WorkDir = WorkDir;
			Colors.HelpDir = HelpDir;
			Colors.Reg = Reg;
			// the chimes and the mute that the sound options write (Form1_optionsSound)
			Colors.ChimeCopy = _cfg.getValue_ssC("RenvoTix.wav.onCopy", Colors.ChimeCopy);
			Colors.ChimeDel = _cfg.getValue_ssC("RenvoTix.wav.onTrash", Colors.ChimeDel);
			bool mute = false;
			Reg.get_flag("setting.autoSound.stop", ref mute);
			Colors.Mute = mute;
			string pxF = _cfg.getValue_ssC("RenvoTix.proxySettings.config", CtrlDir + @"\proxySettings.txt");
			PROXY = KjFile.Exists(pxF, false) ? new ProxySet(pxF) : new ProxySet();
			AddressBook = new DataSet("addressBook");
			// the address book: rows of addr, name, opt (ConfReadingTo, ElvaTo_SMTP's autosend, furiwake)
			string abF = _cfg.getValue_ssC("RenvoTix.addressBook", CtrlDir + @"\addressBook.xml");
			if (KjFile.Exists(abF, false)) using (System.IO.StreamReader r = new System.IO.StreamReader(abF)) AddressBook.ReadXml(r);
		}

		/// <summary>
		/// Start-up: the helper objects in the order their constructors need (the UDP side needs
		/// Log, cfg, WorkDir, BaseDir and Henrietta), then the service is asked for the mail list.
		/// </summary>
		private void Form1_Load(object sender, EventArgs e)
		{
			Setup = new ElvaToSetup(this);
			Setup.unzipProserpineFiles();
			ConfigEditor = new Config(this);
			Udp = new RenvoTix_udp(this);
			Util = new ViewUtil(this);
			MyAddressInf = new MyAddress(this);
			_PGPusers = new RenvoTix_pgp(this);
			AutoSend = new ElvaTo_autoSend(this);
			_SendId = new ElvaTo_DispoNotif(this);
			// terminate.txt is the stop signal ElvaTo_SMTP leaves at exit; a new session starts without it
			KjFile.Delete(WorkDir + @"\terminate.txt");
			_SMTP = new ElvaTo_SMTP(this);
			_SMTP.get_smtpServerList(true);	// the SMTP server list, read by callers that ask without reloading (update notice, read receipt, furiwake)
			_TtlLoop = new ElvaTo_titleLoop(this);

			_DSBL = new SpamChecker(Log,
				_cfg.getValue_ssC("DNSBL.cache.black", WorkDir + @"\dnsblCacheBL.txt"),
				_cfg.getValue_ssC("DNSBL.cache.allow", WorkDir + @"\dnsblCacheAL.txt"),
				_cfg.getValue_ssC("DNSBL.allowNetList", CtrlDir + @"\allowNetList.txt"),
				_cfg.getValue_asBool("DNSBL.checkAllowNet", true),
				_cfg.getValue_ssC("DNSBL.nslookup", null), PROXY);
			StringUtil zones = new StringUtil(null);
			zones.split_byString(_cfg.getValue_ssC("DNSBL.servers", ""), ",");
			for (int i = 0; i < zones.Length; i++) {
				string z = zones.getString(i);
				if (z != null && z.Trim().Length > 0) _DSBL.add_DnsblServer(z.Trim());
			}
			// a DNSBL hit counts once whois gives its range, asked by the IP's country (gTLD_Man)
			_DSBL.gTLDman._mDLG_get_ccTLD = ip => WhoIs.ccTLD.get_ccTLD(ip);
			WhoIs.init_whoIsDb(Log, _cfg.getValue_ssC("WhoisDb.file", CtrlDir + @"\tcpClient.inf"),
				WorkDir + @"\whoisAdmin.cache", WorkDir + @"\whoisAdmin2.cache",
				WorkDir + @"\ipCcTld.cache", _cfg.getValue_ssC("ccTLD.file", CtrlDir + @"\ccTLD.txt"));
			AntiAd = new AntiAdNs.AntiAd(_cfg, CtrlDir, WorkDir, PROXY, Log, null);
			shortCut = new Form1_shortCut(this, tBox1);
			WebMail = new webMailManager(this);
			ContFilter = new ContentsFilter(this);
			int gtPort = _cfg.getValue_asInt("RenvoTix.GtServer.port", -1);
			if (gtPort > 0) _gtServer = new GtServer(gtPort, this);

			// Windows' service manager (install macros, sc) is not there under Mono: the service is
			// started by mono-service (README) and found over UDP (RenvoTix_udp's STARTUP).
			if (OnWindows) Setup.initialMessage();
			else Henrietta.add_wM("PROSERPINE(プロセルピナ) version " + const_Version + "\r\n[ベースポジション] ELVATO_HOME=\"" + BaseDir + "\"\r\n");
			Setup.urlStart(true, true);
			fill_accountCombo();
			_updAntiAdList = new Update_AntiAdList(this);
			_updCtrlMacro = new Update_ctrlMacro(this);
			_updDownloadMacro = new Update_downloadMacro(this);
			timer1.Start();
			timer2.Start();
			Colors.playWave(_cfg.getValue_ssC("RenvoTix.wav.onStart", "stop"), true);
		}

		private void Form1_FormClosing(object sender, FormClosingEventArgs e)
		{
			AYUMI = false;
			timer1.Stop();
			timer2.Stop();
			if (_SMTP != null) _SMTP.set_terminate();
			if (AutoSend != null) AutoSend.Close();
			if (_SendId != null) _SendId.save_sendIdInfo();
			if (menu_exitOption_changeDir.Checked || menu_exitOption_createDir.Checked) exitOption_baseDir();
			if (Udp != null) Udp.UdpRecv_th_Exit();
			_trasher.Dispose();
		}

		/// <summary>
		/// The exit options of ファイル→データフォルダを移動/新規作成 (Form1_exitOption): ELVATO_HOME.cfg is
		/// put aside as .bak, so the next start asks for the data folder (ElvaToSetup.get_ELVATO_HOME);
		/// with ExitOption_prepareZip the setting zips unpacked before (*.zip.bak) are put back, and the
		/// next start unpacks them into that folder (unzipProserpineFiles).
		/// </summary>
		private void exitOption_baseDir()
		{
			string cfg = ViewUtil.UserAppDataDir + @"\ELVATO_HOME.cfg";
			KjFile.Rename(cfg, cfg + ".bak", true);
			if (!ExitOption_prepareZip) return;
			StringUtil zips = KjDir.get_fileList(ViewUtil.UserAppDataDir, "*.zip.bak", -1);
			for (string z; (z = zips.getTop(true)) != null; ) KjFile.Rename(z, z.Substring(0, z.Length - 4), true);
		}

		public string execDlg_p1(DLG_p1 mDLG, object p1)
		{
			try {
				BeginInvoke(mDLG, new object[] { p1 });
			} catch (Exception ex) {
				return KjString.NG_PREFIX + ex.ToString();
			}
			return KjString.OK_PREFIX;
		}

		public string execDlg_p2(DLG_p2 mDLG, params object[] pxx)
		{
			try {
				BeginInvoke(mDLG, pxx);
			} catch (Exception ex) {
				return KjString.NG_PREFIX + ex.ToString();
			}
			return KjString.OK_PREFIX;
		}

		public string execDlg_p3(DLG_p3 mDLG, params object[] pxx)
		{
			try {
				BeginInvoke(mDLG, pxx);
			} catch (Exception ex) {
				return KjString.NG_PREFIX + ex.ToString();
			}
			return KjString.OK_PREFIX;
		}

		/// <summary>The queued messages (Henrietta) go to the text area.</summary>
		private void timer1_Tick(object sender, EventArgs e)
		{
			string s = null;
			while (Henrietta.getTop_wM(ref s, true) != Henrietta.NullIndex) {
				if (s != null) tBox1.AppendText(s);
				s = null;
			}
			if (_btnClickTime > 0) _btnClickTime--;
		}

		/// <summary>Webmail checks and the list/macro updates; each keeps its own interval.</summary>
		private void timer2_Tick(object sender, EventArgs e)
		{
			WebMail.checkAccess();
			_updAntiAdList.execute();
			_updCtrlMacro.execute();
			_updDownloadMacro.execute();
		}

		public void set_btnClickTime(int sec) { _btnClickTime = sec * 5; }

		/// <summary>The ticker line; the title-loop and SMTP threads call it, so it is set on the window's thread.</summary>
		public void set_textBox8(string str)
		{
			if (InvokeRequired) { if (IsHandleCreated) BeginInvoke(new Action<string>(set_textBox8), str); return; }
			textBox8.Text = str;
		}

		/// <summary>Ticker text while idle; false when the mail list is being loaded.</summary>
		public bool set_onIdle(int mode, string str)
		{
			if (_btnClickTime > 0) return false;
			set_textBox8(str);
			return true;
		}

		public void cannotStart()
		{
			MessageBox.Show(this, "プロセルピナを起動できません。(ELVATO_HOME=\"" + BaseDir + "\")", "RenvoTix");
			AYUMI = false;
		}

		public void DEBUG() { if (DebugNow) log("[DEBUG] list=" + _mailListFile); }

		public static bool OnWindows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }

		/// <summary>Starts (or stops) the service through the service manager.</summary>
		public void activateService(bool start)
		{
			try {
				System.ServiceProcess.ServiceController sc = new System.ServiceProcess.ServiceController("PROSERPINE Service");
				if (start) sc.Start(); else sc.Stop();
			} catch (Exception ex) {
				Henrietta.add_wM("[!] PROSERPINE Service: " + ex.Message + "\r\n");
			}
		}

		public void enableMenu143(bool enable) { menuItem_autoSend.Enabled = enable; }

		public void copyToClipboard(string text)
		{
			if (text == null) return;
			try { Clipboard.SetDataObject(text, true); } catch (Exception ex) { log("[copyToClipboard] " + ex.Message); }
		}

		public void showUACmessage()
		{
			MessageBox.Show(this, "この操作には管理者権限が必要です。", "RenvoTix");
		}

		public void launch_internetShortcut(string file, bool deleteAfter, bool background)
		{
			string url = new WindowsUrlFile(file).URL();
			if (url != null) shortCut.hdt_urlBrowserPush(!background, url);
			if (deleteAfter) KjFile.Delete(file);
		}

		public void exec_browser_Ev(object sender, GetEndEventArgs e)
		{
			new Form1_antiLink_collectImages(this, this).start_thread(e);
		}

		public void saveImagesCollectEndEv(object sender, KjTcpIp.CollectEndEventArgs e)
		{
			Henrietta.add_wM("[images] " + (e.result ? "OK" : "NG") + " " + e.totalNum + " URL(s) -> " + e.saveDir + "\r\n");
		}

		public void saveImagesCollectEndEvXXX(object sender, DownloadEndEventArgs e)
		{
			Henrietta.add_wM("[images] " + (e.result ? "OK" : "NG") + " " + e.url + " -> " + e.localFile + "\r\n");
		}

		public void F13_Label1Message(string str)
		{
			if (_f13 != null) _f13.Label1Message(str);
		}

		public void F13_beginInvoke(Delegate d, object[] args)
		{
			if (_f13 != null) _f13.BeginInvoke(d, args); else BeginInvoke(d, args);
		}
	}
}
