/*
 * Runs a Windows service process that hosts HTTP and HTTPS proxy listeners, a UDP command channel,
 * and timed POP3/IMAP4 polling, plus two buffered log files. OnStart reads configuration through
 * ElvaTo_init, creates the UDP endpoint UDPr, and starts up to five background threads: UDP
 * receive, UDP send with stall monitoring, command dispatch, POP3 and IMAP4. After the threads it
 * builds the AntiAd filter, the header editors, the optional contents filter and the two proxy
 * servers. UdpComd_th splits each incoming payload on "+++" and dispatches on its first token to a
 * CommXX_* handler, which replies through UDPr.putMessage. Shutdown runs once through _onStop,
 * which clears the thread flags, waits briefly for the mail loops and flushes the logs.
 */
namespace BelvaVel {
	using System;
	using System.Collections;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Threading;
	using System.ServiceProcess;
	using System.Security.Cryptography.X509Certificates;

	using TorveNix;
	using KjTcpIp;
	using KjUdp;

	using AntiAdNs;
	using AntiAdAmz;

	/// <summary>
	/// GTmailのクラスです.
	/// </summary>
    public class ElvaTo : ServiceBase {
		//----
		// [フィールド]
		private System.Threading.Thread trd1;
		/// <summary>
		/// With trd1, these hold the five worker threads: trd2 runs UdpSend_th, trd3 UdpComd_th,
		/// trd4 Thread_Pop3 and trd5 Thread_Imap4. All are started as background threads, so they
		/// do not keep the process alive by themselves.
		/// </summary>
		private System.Threading.Thread trd2;
		private System.Threading.Thread trd3;
		private System.Threading.Thread trd4;
		private System.Threading.Thread trd5;
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Loop flags for the three UDP threads, all cleared together by _onStop. UdpRecv_th tests
		/// its flag only between recvAndDecode calls, and UdpSend_th tests its flag only on a pass
		/// where sendMan reported nothing sent.
		/// </summary>
		private bool UdpRecv_th_valid = true;
		private bool UdpSend_th_valid = true;
		private bool UdpComd_th_valid = true;

		/// <summary>
		/// Directory roots, assigned only in OnStart: _baseDir from ElvaTo_init, _ctrlDir as
		/// _baseDir plus "\ctrl", and _workDir from ElvaTo_init. They stay null if OnStart returns
		/// before that point, and every path property below is built from them.
		/// </summary>
		private static string _baseDir = null;
		private static string _workDir = null;
		private static string _ctrlDir = null;

		/// <summary>
		/// Shared configuration list returned by ElvaTo_init; the AIS handler and get_serverConf
		/// lock its SyncRoot while reading or rewriting entries.
		/// </summary>
		private TorveNix.StringUtil _cfg = null;
		private TorveNix.DbgLog _log = null;

		/// <summary>
		/// Created in set_portSetting; every UDP thread, command handler and notify method sends or
		/// receives through it.
		/// </summary>
		public UdpRecv UDPr = null;
		/// <summary>
		/// Records a last-access time per event name after each POP3/IMAP4 poll; the same instance
		/// is handed to _MLS in OnStart.
		/// </summary>
		private TorveNix.LSutil  _LastAccess = null;
		private ElvaTo_httpGet  _Http = null;

		/// <summary>
		/// Local address read from "ElvaTo.Recv.addr" in set_portSetting and only stored here.
		/// </summary>
		private string _CMD_Laddr = null;

		// スケジュールが無くても mailList / changeInterval が空の予定を引けるように
		private TorveNix.TimeEvent _tEVENTpop3 = new TorveNix.TimeEvent(true);
		/// <summary>
		/// Thread_Pop3 and Thread_Imap4 replace these placeholders with instances loaded from the
		/// schedule file. Until then, lookups from UdpComd_th and CommXX_changeInterval run against
		/// the empty schedules and simply find nothing.
		/// </summary>
		private TorveNix.TimeEvent _tEVENTimap4 = new TorveNix.TimeEvent(true);

		/// <summary>
		/// Receives mailList requests forwarded by UdpComd_th; its threads are stopped first in
		/// _onStop.
		/// </summary>
		private ElvaTo_MLS _MLS = null;
		private ElvaTo_init Init = null;

    	/// <summary>
    	/// Passed to the AntiAd constructor in OnStart; nothing in this class assigns it, so it
    	/// stays null unless set from outside before start.
    	/// </summary>
    	public static KjTcpIp.ProxySet HttpProxy = null;

		/// <summary>
		/// OnStart reads the debug keys only while this is already true, so with the false default
		/// those keys are never consulted and debug output stays off.
		/// </summary>
		public static bool DebugNow = false;
		public static bool DebugSecureSoc = false;

		// debug
		public static int SendWaitMsecHttp  = 400;
		public static int SendWaitMsecHttps = 450;
		public static int SendWaitMsecHttp_mn  = 50;
		public static int SendWaitMsecHttps_mn = 100;

		public static string ViewUdpAddr = null;
		public static int ViewUdpPort = -1;

		/// <summary>
		/// Makes _onStop run its body only once, because both OnStop and the STOP-SERV command call
		/// it.
		/// </summary>
		private bool _onStopDone = false;

		//---
		public static bool proxy_deleteHeader_keepAlive = true;

		/// <summary>
		/// 0=そのまま, 1=削除, 2=Connectionへ変換
		/// </summary>
		public static int proxy_deleteHeader_proxyConnection = 2;

		/// <summary>
		/// 0=そのまま, 1=削除
		/// </summary>
		public static int proxy_deleteHeader_Connection = 1;



		/// <summary>
		/// Set to true only after the schedule has been registered, so a thread that returns early
		/// leaves its flag false and _onStop does not wait for it. Each flag is reset to false when
		/// its loop ends.
		/// </summary>
		private bool TRD4_WORKING = false; // POP3スレッド稼働状況。falseならTRD4は死亡中。
		private bool TRD5_WORKING = false; // IMAP4スレッド稼働状況。falseならTRD5は死亡中。

		// 監視用
		private TorveNix.MonitoredLong thread3_ticks = new TorveNix.MonitoredLong(0);
		/// <summary>
		/// Stop flags for the POP3 and IMAP4 loops. They are checked between the 100 ms sleep
		/// slices, so each loop reacts within about 100 ms of _onStop clearing them.
		/// </summary>
		private bool thread_trd4_valid = true;
		/// <summary>
		/// Heartbeat timestamps refreshed once per loop pass: thread3 by UdpComd_th, thread4 by
		/// Thread_Pop3 and thread5 by Thread_Imap4. UdpSend_th logs a stall whenever any of them is
		/// more than 5 seconds old.
		/// </summary>
		private TorveNix.MonitoredLong thread4_ticks = new TorveNix.MonitoredLong(0);
		private bool thread_trd5_valid = true;
		private TorveNix.MonitoredLong thread5_ticks = new TorveNix.MonitoredLong(0);

		/// <summary>
		/// Fixed prefix for onEditHtmlXml_th log lines, kept in one field so every line from that
		/// method carries the same tag.
		/// </summary>
		private static readonly string LogId_onEditHtmlXml_th = "[onEditHtmlXml_th]";

		/// <summary>
		/// Plain HTTP and HTTPS proxy listeners, created near the end of OnStart and closed at the
		/// start of _onStop.
		/// </summary>
		private AsServer _asServer_n;
		private AsServer_s _asServer_s;

		/// <summary>
		/// Created near the end of OnStart; UdpSend_th polls every 500 ms until this is non-null
		/// before it enters its loop.
		/// </summary>
		public AsClientClsMngr asClieClsMngr = null;

		/// <summary>
		/// Left null unless "ElvaTo.ProxyServer.ContentsFilter" is true and the word DB loads;
		/// CommXX_contentsFilter and _onStop check for null before using it.
		/// </summary>
		public Svc_wordDB ContentsFilter = null;
		public AntiAdNs.AntiAd AntiAd = null;
		public HttpHeaderCharsetRemover CsetRemover = null;
		public UserAgentRepl UA_Repl = null;
		public ReqHeaderEdit ReqHdrEdit = null;

		//-----
		/// <summary>
		/// アクセス禁止のログが有効かどうかを表わします.
		/// </summary>
		public static bool BannedUrlLogUse {
			// Reads the flag without taking the lock, so a reader can see a change a moment before
			// or after the buffer state changes.
			get {
				return _bannedUrlLogUse;
			}
			// Enabling creates the line buffer once and keeps it afterwards. Disabling flushes the
			// pending lines to disk before it clears the flag. Both branches run under
			// _bannedUrlLogLocker so they cannot interleave with bannedLog_write, and setting the
			// current value again returns at once.
			set {
				if (value) {
					lock(_bannedUrlLogLocker) {
						if (_bannedUrlLogUse) {
							return;
						}
						if (_bannedUrlLog == null) {
							_bannedUrlLog = new TorveNix.StringUtil(null, 0);
						}
						_bannedUrlLogUse = true;
					}
				}
				else {
					lock(_bannedUrlLogLocker) {
						if (!_bannedUrlLogUse) {
							return;
						}
						bannedLog_flush();
						_bannedUrlLogUse = false;
					}
				}
			}
		}

		private static bool _bannedUrlLogUse = false;
		private static object _bannedUrlLogLocker = new object();
		/// <summary>
		/// In-memory queue of pending log lines. bannedLog_write does not check _bannedUrlLogUse;
		/// until the setter has created this buffer, its add call throws and the catch drops the
		/// line.
		/// </summary>
		private static TorveNix.StringUtil _bannedUrlLog = null;

		/// <summary>
		/// Every caller holds _bannedUrlLogLocker while this runs. Any exception is swallowed;
		/// lines already taken from the buffer by then are lost, and the rest stay queued for the
		/// next flush.
		/// </summary>
		private static void bannedLog_flush() {
			try {
				TorveNix.KjTime.convTicksToString(-1L, null, null);
				string str;
				string fname = bannedLogFilename;
				// Rotation example: with the log at 600,000 bytes, .bk2 becomes .bk3, .bk1 becomes
				// .bk2 and the log becomes .bk1, and then a new file is appended to. The renames
				// go oldest first so each name is freed before it is reused.
				if (TorveNix.KjFile.Size(fname) >= 500000L) {
					// 500kバイトを超えていたらローテーションする
					string fname1 = fname + ".bk1";
					string fname2 = fname + ".bk2";
					string fname3 = fname + ".bk3";
					TorveNix.KjFile.Rename(fname2,fname3,true);
					TorveNix.KjFile.Rename(fname1,fname2,true);
					TorveNix.KjFile.Rename(fname ,fname1,true);
				}
				// Opens the log for appending in UTF-8, then drains the buffer front to back until
				// getTop returns null, keeping the lines in the order they were queued.
				TorveNix.KjLog lo = new TorveNix.KjLog(fname, true);
				lo.writeText_openAppend("UTF-8", true);
				while (_bannedUrlLog != null) {
					str = _bannedUrlLog.getTop(true);
					if (str == null) {
						break;
					}
					lo.writeText_one(str);
				}
				lo.Close();
			}
			catch {
			}
		}

		/// <summary>
		/// アクセス禁止ログをクリアします.
		/// </summary>
		public static void bannedLog_clear() {
			// Moves the current log to .bk2 and the first backup to .bk3, so the next flush starts
			// a new file. It takes no lock and leaves the in-memory buffer untouched.
			try {
				string fname = bannedLogFilename;
				string fname1 = fname + ".bk1";
				string fname2 = fname + ".bk2";
				string fname3 = fname + ".bk3";
				TorveNix.KjFile.Rename(fname1,fname3,true);
				TorveNix.KjFile.Rename(fname ,fname2,true);
			}
			catch {
			}
		}

		/// <summary>
		/// アクセス禁止のログファイルの保存先ディレクトリを表わします.
		/// </summary>
		private static string bannedLogPath {
			get {
				// Folder under the base directory that holds the banned-URL log and its .bk1 to
				// .bk3 backups.
				return _baseDir + "\\アク禁ログ";
			}
		}

		/// <summary>
		/// アクセス禁止のログファイル名を表わします.
		/// </summary>
		public static string bannedLogFilename {
			get {
				return bannedLogPath + "\\AccessBannedUrlLog.log";
			}
		}

		/// <summary>
		/// アクセス禁止の種類を表わす列挙子
		/// </summary>
		public enum LogType {
			/// <summary>
			/// AntiAd
			/// </summary>
			AntiAd,
			/// <summary>
			/// HTTPリクエストヘッダ(ContentsFilter)
			/// </summary>
			RC0611,
			/// <summary>
			/// HTTPリクエストヘッダ(ContentsFilterHost)
			/// </summary>
			RH0611,
			/// <summary>
			/// DestinationUrlFilterInitial
			/// </summary>
			LoadInitialFilter,
			/// <summary>
			/// DestinationUrlFilterSubstitutive
			/// </summary>
			LoadSubstitutiveFilter,
			/// <summary>
			/// DestinationUrlFilterInclude
			/// </summary>
			LoadIncludedFilter,
			/// <summary>
			/// AntiAd リロード
			/// </summary>
			Reload,
			/// <summary>
			/// AntiAd Start
			/// </summary>
			Start,
			/// <summary>
			/// AntiAd Stop
			/// </summary>
			Stop,
			/// <summary>
			/// AntiAd Allow by Referer
			/// </summary>
			AllowByReferer,
			/// <summary>
			/// AntiAd Allow by Host
			/// </summary>
			AllowByHost,
			/// <summary>
			/// OnLoad get
			/// </summary>
			OnLoadGet,
			/// <summary>
			/// OnLoad update
			/// </summary>
			OnLoadUpdate,
			/// <summary>
			/// AntiAd Allow by Subinfo
			/// </summary>
			AllowBySubinfo
		}
		/// <summary>
		/// Indexed by (int)LogType, so entries must stay in enum order. There are 14 strings for
		/// the 14 members, and adding a member without a string makes bannedLog_write throw, which
		/// its catch swallows.
		/// </summary>
		private static string[] LogTypeStr = new string[] {
						 "AntiAd-Blk(H)"
						,"0611R-Cts"
						,"0611R-Hst"
						,"Load-Ini"
						,"Load-Sub"
						,"Load-INC"
						,"AntiAd-Reload"
						,"AntiAd-Start"
						,"AntiAd-Stop"
						,"AntiAd-Alw(R)"
						,"AntiAd-Alw(H)"
						,"OnLoad.Get"
						,"OnLoad.Update"
						,"AntiAd-Alw(S)"
							  };
		/// <summary>
		/// Buffers one line per event and writes to disk only when the buffer passes 256 lines,
		/// that is, on the 257th pending line. The flush runs inside the lock, so file I/O happens
		/// on the thread that logged.
		/// </summary>
		public static void bannedLog_write(ElvaTo.LogType type, string url) {
			try {
				lock(_bannedUrlLogLocker) {
					// Line format is a timestamp, then the LogTypeStr tag in brackets, then two
					// spaces and the URL, for example "... [AntiAd-Stop]  text".
					_bannedUrlLog.@add(TorveNix.KjTime.convTicksToString(-1L, "*") + " [" + LogTypeStr[(int)type] + "]  " + url);
					if (_bannedUrlLog.Length > 256) {
						// 256行ごとにファイルに書込む
						bannedLog_flush();
					}
				}
			}
			catch {
			}
		}

		//----
		public static bool ProxyDumpEnable {
			// Same enable/disable pattern as BannedUrlLogUse: the buffer is created once, and
			// disabling flushes it before the flag is cleared, all under _proxyDumpLogLocker.
			get {
				return _proxyDumpEnable;
			}
			set {
				if (value) {
					lock(_proxyDumpLogLocker) {
						if (_proxyDumpEnable) {
							return;
						}
						if (_proxyDumpLog == null) {
							_proxyDumpLog = new TorveNix.StringUtil(null, 0);
						}
						_proxyDumpEnable = true;
					}
				}
				else {
					lock(_proxyDumpLogLocker) {
						if (!_proxyDumpEnable) {
							return;
						}
						proxyDumpLog_flush();
						_proxyDumpEnable = false;
					}
				}
			}
		}

		private static bool _proxyDumpEnable = false;
		private static object _proxyDumpLogLocker = new object();
		private static TorveNix.StringUtil _proxyDumpLog = null;

		/// <summary>
		/// Same size-based rotation and append-and-drain steps as bannedLog_flush, applied to
		/// dumpFiles.log; callers hold _proxyDumpLogLocker.
		/// </summary>
		private static void proxyDumpLog_flush() {
			try {
				TorveNix.KjTime.convTicksToString(-1L, null, null);
				string str;
				string fname = proxyDumpLogFilename;
				if (TorveNix.KjFile.Size(fname) >= 500000L) {
					// 500kバイトを超えていたらローテーションする
					string fname1 = fname + ".bk1";
					string fname2 = fname + ".bk2";
					string fname3 = fname + ".bk3";
					TorveNix.KjFile.Rename(fname2,fname3,true);
					TorveNix.KjFile.Rename(fname1,fname2,true);
					TorveNix.KjFile.Rename(fname ,fname1,true);
				}
				TorveNix.KjLog lo = new TorveNix.KjLog(fname, true);
				lo.writeText_openAppend("UTF-8", true);
				while (_proxyDumpLog != null) {
					str = _proxyDumpLog.getTop(true);
					if (str == null) {
						break;
					}
					lo.writeText_one(str);
				}
				lo.Close();
			}
			catch {
			}
		}

		/// <summary>
		/// プロキシダンプの保存先ディレクトリを表わします.
		/// </summary>
		public static string ProxyDumpPath {
			get {
				return _baseDir + "\\proxyDump";
			}
		}

		/// <summary>
		/// プロキシダンプのログファイル名を表わします.
		/// </summary>
		public static string proxyDumpLogFilename {
			get {
				return ProxyDumpPath + "\\dumpFiles.log";
			}
		}

		public static void proxyDumpLog_write(DateTime tm, string url, string fname) {
			try {
				string fname2 = "file:///" + fname.Replace('\\','/');
				string line = "<tr><td class=\"item\">"
							 + TorveNix.KjTime.convTicksToString(tm.Ticks, "*")
							 + "<br />\r\n"
							 + "&nbsp;<a href=\"http://" + url + "\"><b>" + url + "</b></a><br />\r\n"
							 + "&nbsp;<a href=\"" + fname2 + "\">" + fname + "</a></td></tr>";
				lock(_proxyDumpLogLocker) {
					_proxyDumpLog.@add(line);
					if (_proxyDumpLog.Length > 256) {
						// 256行ごとにファイルに書込む
						proxyDumpLog_flush();
					}
				}
			}
			catch {
			}
		}

		//--------
		/// <summary>
		/// サービス停止処理の本体.
		/// </summary>
		/// <param name="caller"></param>
		private void _onStop(string caller) {
			// Shutdown order: close the UDP endpoint and proxy listeners, save the credential
			// mode, stop _MLS threads, clear the loop flags, wait for the mail threads, then save
			// and flush the filter DB and logs. Writing STOP-SERV.txt and closing the debug log
			// come last, so earlier steps can still log.
			string myName = "[_onStop]" + caller;
			
			try {
				// The flag is tested and set without a lock; it stops a second call, such as
				// OnStop after STOP-SERV, from repeating the shutdown.
				if (_onStopDone) {
					return;
				}
				_onStopDone = true;

				log("\r\n\r\n\r\n");
				log(myName + TorveNix.KjString.str_Enter);

				if (UDPr != null) {
					UDPr.close(myName);
				}

				// プロキシの待ち受けを閉じる
				if (_asServer_n != null) {
					_asServer_n.Close();
				}
				if (_asServer_s != null) {
					_asServer_s.Close();
				}

				// OnStart reads this same ctrl\verifyMode.txt back through AsClient.load_credMode
				// when the file exists, so the mode survives a restart.
				string fnm = _ctrlDir + "\\verifyMode.txt";
				if (AsClient.save_credMode(fnm)) {
					log(myName + " Saved \"" + fnm +  "\"");
				}

					// UDP送受信スレッドを終了させます
				_MLS.stop_Threads();

				UdpRecv_th_valid = false;
				UdpSend_th_valid = false;
				UdpComd_th_valid = false;
				thread_trd4_valid = false;
				thread_trd5_valid = false;

			// wait...
				System.Threading.Thread.Sleep(100);
				for (int i = 0; i < 10; ++i) {
					if (! TRD4_WORKING && ! TRD5_WORKING) {
						break;
					}
					log(myName + " Waiting...");
					System.Threading.Thread.Sleep(100);
				}
				log(myName + " Detect Thread4,5(Pop3,Imap4) is STOPPED.");

				// Saves the word DB only when it has unsaved changes.
				if (ContentsFilter != null) {
					if (ContentsFilter.Changed) {
						ContentsFilter.saveDB(null, null, true);
					}
				}

				// Each flush takes its own log lock, so no write can add lines while the final
				// contents go to disk.
				lock(_bannedUrlLogLocker) {
					bannedLog_flush();
				}
				lock(_proxyDumpLogLocker) {
					proxyDumpLog_flush();
				}

				CsetRemover.Close();
				UA_Repl.Close();
				ReqHdrEdit.Close();

				string str3 = myName + TorveNix.KjString.str_End + "" +
							" (プロセルピナWindowsサービス部 停止)";

				// STOP-SERV.txt is rewritten from scratch on each stop and holds a single dated
				// line; if that fails, the error goes to the Windows event log instead.
				try {
					TorveNix.KjLog log = new TorveNix.KjLog(ElvaTo.BaseDir + "\\STOP-SERV.txt", false);
					log.writeText_openAfresh("UTF-8", true);
					log.writeText_one_withDate(str3, " ");
					log.Close();
				}
				catch (Exception e) {
					try {
						EventLog.WriteEntry(myName + e.ToString());
					}
					catch {
					}
				}

				// wLog(null) followed by a 100 ms pause lets queued debug lines go out before the
				// logger is disposed.
				if (_log != null) {
					try {
						log(str3);
						_log.wLog(null);
						System.Threading.Thread.Sleep(100);
						_log.Dispose();
					}
					catch (Exception e) {
						try {
							EventLog.WriteEntry(myName + e.ToString());
						}
						catch {
						}
					}
				}

				try {
					EventLog.WriteEntry(myName + str3);
				}
				catch {
				}
			}
			catch (Exception e) {
				// Any failure in the sequence above skips the remaining steps; it is logged to the
				// debug log if one exists and always attempted to the event log.
				if (_log != null) {
					eLog(myName, e);
				}
				try {
					EventLog.WriteEntry(myName + e.ToString());
				}
				catch {
				}
			}
		}

		/// <summary>
		/// UDP受信用のスレッドの本体
		/// </summary>
		private void UdpRecv_th() {
			// Runs until the flag is cleared or recvAndDecode returns a negative value. An
			// exception is logged and followed by a 1 second pause, so a failing socket cannot
			// spin the loop.
			string myName = "[UdpRecv_th:" + UDPr.LocalPort + "]";
			log(myName + " Enter Loop...");

			while (UdpRecv_th_valid) {
				try {
					log(myName + "[GO] Enter recvAndDecode()...");
					int ret = UDPr.recvAndDecode();
					if (_log != null) {
						log(myName + " recvAndDecode() returned " + ret);
					}
					if (ret < 0) {
						break;
					}
				}
				catch (Exception ex) {
					eLog(myName, ex);
					Thread.Sleep(1000);
				}
			}
			log(myName + " Exited the Loop");
		}

		/// <summary>
		/// UDP送信用のスレッドの本体
		/// </summary>
		private void UdpSend_th() {
			// Busy passes, where sendMan reports work, sleep only 25 ms to keep the send queue
			// draining. Idle passes sleep 200 ms and are the only place the loop can exit, so the
			// queue empties before the thread stops.
			string myName = "[UdpSend_th]";

			int ret;
			int v = 0;
			// asClieClsMngr is assigned near the end of OnStart, after this thread has started, so
			// the loop waits for it.
			while (asClieClsMngr == null) {
				Thread.Sleep(500);
			}

			log(myName + TorveNix.KjString.str_Enter + " LOOP");

			for (;;) {
				ret = UDPr.sendMan(100);
				if (ret > 0) {
					// busy loop
					if (DebugNow) {
						log(myName + " Busy loop");
					}
					try {
						Thread.Sleep(25);
					}
					catch {
					}
				}
				else {
					// idling loop
					if (! UdpSend_th_valid) {
						break;
					}
					try {
						Thread.Sleep(200);
						v += 200;
					}
					catch {
					}
					// v grows by 200 on each idle pass, so the idle message appears on the 26th
					// consecutive pass (5200 > 5000), roughly every 5 seconds.
					if (v > 5 * 1000) {
						log(myName + " Idling loop");
						v = 0;
					}
					try {
						// Stall check run on every idle pass: a heartbeat more than 5 seconds old
						// is logged again each time until its thread refreshes it.
						if (thread3_ticks.readPastSec() > 5) {
							eLog("Thread3 5秒以上の停滞", null);
						}
						if (thread4_ticks.readPastSec() > 5) {
							eLog("Thread4 5秒以上の停滞", null);
						}
						if (thread5_ticks.readPastSec() > 5) {
							eLog("Thread5 5秒以上の停滞", null);
						}
					}
					catch (Exception exc) {
						eLog(myName, exc);
					}
				}
				// Runs after every pass, busy or idle, so the client-manager check keeps going
				// while traffic flows.
				asClieClsMngr.check_asClient();
			}

			log(myName + TorveNix.KjString.str_End);
		}

		/// <summary>
		/// UDP送受信スレッドで直接処理されるコマンド処理.
		/// </summary>
		private void UdpComd_th() {
			// Dispatch loop for decoded UDP messages. The inner while runs at most once and uses
			// break as an early exit. A message counts only when field 0 is 1; its field 2 payload
			// is split on "+++", so "mailList+++acct1" gives st[0] "mailList" and st[1] "acct1".
			// Fields 3 and 4 carry the reply address and port that handlers answer to.
			string myName = "[UdpComd_th]";

			bool idle = true;
			TorveNix.StringUtil rcvData;
			TorveNix.StringUtil st;
			long last = TorveNix.KjTime.Now;

			log(myName + TorveNix.KjString.str_Enter + " LOOP");

			while (UdpComd_th_valid) {
				idle = true;

				if ((rcvData = UDPr.getMessage(true, true)) != null) {
					while (rcvData.getAsInteger(0, -999) == 1) {
						if (_log != null) {
							log(myName + " recvData正常応答メッセージ検出");
						}

						st = new TorveNix.StringUtil(null, 0);
						st.split_byString(rcvData.get_Item(2), "+++", false, null);

						// When sendResp returns true, the message is finished and none of the
						// command branches below run.
						if (UDPr.sendResp(rcvData, st.get_Item(0))) {
							break;
						}

						if (st.isEquals(0, "mailList")) {
							//------------
							string svNm = null;
							// Looks up the name in the POP3 schedule first and only then in IMAP4,
							// so a name present in both is treated as POP3. A name found in
							// neither gets an NG reply.
							int pos = _tEVENTpop3.updateEvent_sync(st.getString(1), -1L, -1);
							if (pos < 0) {
								pos = _tEVENTimap4.updateEvent_sync(st.get_Item(1), -1L, -1);
								if (pos >= 0) {
									svNm = "imap4";
								}
							}
							else {
								svNm = "pop3";
							}
							if (svNm == null) {
								eLog("[XX][" + st.get_Item(0) + "] \"" + st.get_Item(1) + "\" is Unknown.", null);
								CommXX_mailListNg(rcvData, st);
								break;
							}
							// Passes the POP3 heartbeat value along with the request.
							_MLS.request(svNm, rcvData, thread4_ticks.Value);
							// どちらかに該当したら、そこでお終い！
							break;
						}
						//----
						if (st.isEquals(0, "restartRSS")) {
							CommXX_restartRSS(rcvData, st);
							break;
						}
						if (st.isEquals(0, "fileUpdateInfo")) {
							_Http.rssUpdateFile_reply_fileUpdateInfo(rcvData);
							break;
						}
						if (st.isEquals(0, "antiAd")) {
							CommXX_AntiAd(rcvData, st);
							break;
						}
						if (st.isEquals(0, "ais")) {
							CommXX_AIS(rcvData, st);
							break;
						}
						if (st.isEquals(0, "hostName")) {
							CommXX_hostName(rcvData, st);
							break;
						}
						if (st.isEquals(0, "changeInterval")) {
							CommXX_changeInterval(rcvData, st);
							break;
						}
						if (st.isEquals(0, "contentsFilter")) {
							CommXX_contentsFilter(rcvData, st);
							break;
						}
						//----
						if (st.isEquals(0, "@STARTUP")) {
							// 呼び出された方の処理
							CommXX_startup(st);
							break;
						}
						// STARTUP is answered with sendStartUp to the address in field 3 and port
						// in field 4; a missing or invalid port leaves it unanswered. @STARTUP
						// only applies the port settings.
						if (st.isEquals(0, "STARTUP")) {
							// 呼び出した方の処理
							CommXX_startup(st);
							int port = rcvData.getAsInteger(4, -1);	// UDP受信に使うポート
							if (port == -1) {
								break;
							}
							UDPr.sendStartUp(true, rcvData.get_Item(3), port);
							break;
						}
						// Shuts down from inside this thread, so no further messages are handled,
						// and return ends the dispatch loop.
						if (st.isEquals(0, "STOP-SERV")) {
							_onStop(myName);
							Dispose(true);
							// サービスのプロセスを終了 (mono-service は ServiceBase.Stop() では終わらない); only the ElvaTo that Main runs: a host running a derived service keeps its process
							if (GetType() == typeof(ElvaTo)) Environment.Exit(0);
							return;
						}
						// An unrecognised command is only logged; no reply is sent.
						if (_log != null) {
							eLog(myName + " ? \"" + rcvData.getString(2) + "\"", null);
						}
						break;
					}
					// After handling a message the loop skips its sleep and polls again at once,
					// so bursts drain quickly.
					idle = false;
				}

				if (idle) {
					try {
						Thread.Sleep(200);
					}
					catch {
					}
					if (DebugNow) {
						exec_debugCommand();

						// In debug mode the idle message is written at most once per second.
						long last2 = TorveNix.KjTime.getDiff_tik2sec(last);
						if (last2 > 1L) {
							log("[XX] Looping Now (idling)");
							last = TorveNix.KjTime.Now;
						}
					}
				}
				else {
					log("[XX] Looping Now (busy)");
				}

				// Refreshed on every pass, busy or idle, so UdpSend_th reports a stall only when
				// this loop is actually blocked.
				thread3_ticks.setTimeNow();
			}

			log(myName + " Exit LOOP");
		}


		/// <summary>
		/// Parses st[1], for example "UDP_PORT_VIEW=9100": the prefix is removed, "VIEW=9100" is
		/// split at "=", and id "VIEW" with port 9100 replaces ViewUdpPort. Other ids, missing "=",
		/// non-numeric text or ports below 1 change nothing. The while is a single-pass block.
		/// </summary>
		private void CommXX_startup(TorveNix.StringUtil comd) {
			string myName = "[CommXX_startup]";
			try {
				log(myName + TorveNix.KjString.str_Enter);

				while (comd.isStartsWith(1, "UDP_PORT_")) {
					TorveNix.KjString ks = new TorveNix.KjString(comd.get_Item(1));
					ks.substring("UDP_PORT_".Length, true);
					if (! ks.Divide("=", null)) {
						break;
					}
					string id = ks.DivFormer;
					if (id == null) {
						break;
					}
					int port = -1;
					if ((! TorveNix.KjString.convToInteger32(ks.DivLatter, ref port)) || (port < 1)) {
						break;
					}
					if (_log != null) {
						log(myName + "[" + comd.get_Item(0) + "] id=" + id + " port=" + port);
					}

					if (! id.Equals("VIEW", StringComparison.Ordinal)) {
						break;
					}

					ViewUdpPort = port;
					break;
				}

				log(myName + TorveNix.KjString.str_End);
			}
			catch (Exception e) {
				eLog(myName, e);
			}
		}

		/// <summary>
		/// A new Comm_AntiAd is created for each command, so no handler state carries over between
		/// requests; exceptions are swallowed without a reply.
		/// </summary>
		private void CommXX_AntiAd(TorveNix.StringUtil rcvData, TorveNix.StringUtil command) {
			try {
				Comm_AntiAd comm = new Comm_AntiAd(this);
				comm.CommXX_AntiAdList(rcvData, command);
			}
			catch {
			}
		}

		private void CommXX_AIS(TorveNix.StringUtil rcvData, TorveNix.StringUtil command) {
			string myName = "[CommXX_AIS][" + command.get_Item(0) + "]";
			log(myName + TorveNix.KjString.str_Enter);

			string rpm  = "Error";
			string comd = "*";
			if (command.isEquals(1, "set")) {
				string strSearch = "AIS.Id." + command.get_Item(2) + ":";
				string ais_id = null;
				// Only "amazon" changes the live AIS id, and an empty or missing value selects the
				// default. Other names are still written to config, with an empty value.
				if (command.isEquals(2, "amazon")) {
					if (TorveNix.KjString.isNOZLS(command.get_Item(3))) {
						ais_id = AntiAdAmazon.AIS_ID_Default;
					}
					else {
						ais_id = command.get_Item(3);
					}
					AntiAdAmazon.AIS_ID.Value = ais_id;
				}
				// deleteALL_if with MatchTop removes every line that starts with the key before
				// the new one is added, so exactly one entry remains.
				lock(_cfg.SyncRoot) {
					_cfg.deleteALL_if(strSearch, TorveNix.StringUtil.cmpMode.MatchTop);
					_cfg.add(strSearch + " " + ais_id);
				}
				rpm = "set";
			}
			else if (command.isEquals(1, "stop")) {
				// Changes the live switch first and then persists it as the "AIS.Enable:" config
				// line, so later reads of the config see the same value.
				AntiAd.AIS_Enable = false;
				string strSearch = "AIS.Enable:";
				lock(_cfg.SyncRoot) {
					_cfg.deleteALL_if(strSearch, TorveNix.StringUtil.cmpMode.MatchTop);
					_cfg.add(strSearch + " " + false.ToString());
				}
				rpm = "Disable";
			}
			else if (command.isEquals(1, "start")) {
				AntiAd.AIS_Enable = true;
				string strSearch = "AIS.Enable:";
				lock(_cfg.SyncRoot) {
					_cfg.deleteALL_if(strSearch, TorveNix.StringUtil.cmpMode.MatchTop);
					_cfg.add(strSearch + " " + true.ToString());
				}
				rpm = "Enable";
			}
			else if (command.isEquals(1, "status")) {
				if (AntiAd.AIS_Enable) {
					comd = "Enable";
				}
				else {
					comd = "Disable";
				}
				rpm = "status";
			}
			
			UDPr.putMessage("@ais+++" + rpm + "+++" + comd + "+++",
						4, rcvData.get_Item(3), rcvData.getAsInteger(4,0));
			
			log(myName + TorveNix.KjString.str_End);
		}

		/// <summary>
		/// NG reply that echoes the command name and the unknown server name back to the requester.
		/// </summary>
		private void CommXX_mailListNg(TorveNix.StringUtil rcvData, TorveNix.StringUtil comd) {
			string myName = "[CommXX_mailListNg]";
			log(myName + TorveNix.KjString.str_Enter);

			UDPr.putMessage(
				"@" + comd.get_Item(0) + "+++NG+++" + comd.get_Item(1) + "無効なサーバ識別名+++",
				3, rcvData.getString(3), rcvData.getAsInteger(4,0));
		}

		/// <summary>
		/// Replies OK only when _Http exists and activate() succeeds; a null _Http, a failed
		/// activate or an exception each send a different NG text. The bool result is not used by
		/// the dispatcher.
		/// </summary>
		private bool CommXX_restartRSS(TorveNix.StringUtil rcvData, TorveNix.StringUtil comd) {
			string myName = "[CommXX_restartRSS]";
			log(myName + TorveNix.KjString.str_Enter);

			try {
				if (_Http == null) {
					UDPr.putMessage(
						"@restartRSS+++NG+++" +	"'_Http' NULL+++",
						3, rcvData.getString(3), rcvData.getAsInteger(4,0));
					return false;
				}

				if (!_Http.activate()) {
					UDPr.putMessage(
						"@restartRSS+++NG+++" +	"active() failed+++",
						3, rcvData.getString(3), rcvData.getAsInteger(4,0));
					return false;
				}

				UDPr.putMessage(
						"@restartRSS+++OK+++" +	"active() done+++",
					 		3, rcvData.getString(3), rcvData.getAsInteger(4,0));
				return true;
			}
			catch (Exception ex) {
				eLog(myName, ex);
			}
			UDPr.putMessage(
				"@restartRSS+++NG+++" +	"Exception+++",
				3, rcvData.getString(3), rcvData.getAsInteger(4,0));
			return false;
		}

		//----
		private bool dlg_onloadNotice(object infoPack) {
			try {
				object[] infoPack2 = infoPack as object[];
				string str1 = infoPack2[0] as string;
				bool UpdateSuccess = (bool) infoPack2[1];
				string str3 = infoPack2[2] as string;
				if (str1 == "get") {
					bannedLog_write(
						ElvaTo.LogType.OnLoadGet,
						str3);
					return true;
				}
				if (str1 == "update") {
					bannedLog_write(
						ElvaTo.LogType.OnLoadUpdate,
						str3);
					if (UpdateSuccess) {
						AntiAd.clear_AntiAdList(true);
						bannedLog_write(
							ElvaTo.LogType.Reload,
							"AntiAdフィルタはリロードされました"
						);
					}
					return true;
				}
			}
			catch {
			}
			return false;
		}


		//----
		/// <summary>
		/// 基準ディレクトリを表わします.
		/// </summary>
		public static string BaseDir {
			get {
				return _baseDir;
			}
		}

		public static string WorkDir {
			get {
				return _workDir;
			}
		}

		public static string CtrlDir {
			get {
				return _ctrlDir;
			}
		}

		/// <summary>
		/// config ファイルを管理するクラスを表わします.
		/// </summary>
		public TorveNix.StringUtil Config {
			get {
				return _cfg;
			}
		}

		/// <summary>
		/// メインの稼働状況を表示するログを表わします.
		/// </summary>
		public TorveNix.DbgLog Log {
			get {
				return _log;
			}
		}

		/// <summary>
		/// Reads the command port (default 9000) and the view address. The view port comes from the
		/// "VIEW" port-info file first and falls back to config (default 9100) when that gives less
		/// than 1. It then creates UDPr, writes its own port-info file, and announces startup to
		/// the view only if that write reports OK. The result starts with OK_PREFIX or NG_PREFIX.
		/// </summary>
		private string set_portSetting() {
			try {
				_CMD_Laddr = _cfg.getValue_ssC("ElvaTo.Recv.addr", "localhost");
				int _CMD_Lport = _cfg.getValue_asInt("ElvaTo.Recv.port", 9000);

				ViewUdpAddr = _cfg.getValue_ssC("RenvoTix.Recv.addr", "localhost");
				ViewUdpPort = UdpRecv.portInfoFile_Read(_baseDir, "VIEW");
				if (ViewUdpPort < 1) {
					ViewUdpPort = _cfg.getValue_asInt("RenvoTix.Recv.port", 9100);
				}

				UDPr = new UdpRecv("SERV", _CMD_Lport, 100, _log);
				string pLast = UDPr.portInfoFile_Create(_baseDir);

				if (pLast.StartsWith(KjString.OK_PREFIX, StringComparison.Ordinal)) {
					UDPr.sendStartUp(false, ViewUdpAddr, ViewUdpPort);
				}
				else {
					return pLast;
				}
				return KjString.OK_PREFIX;
			}
			catch (Exception e) {
				return KjString.NG_PREFIX + e.ToString();
			}
		}

		/// <summary>
		/// サービスが開始されたときに実行される.
		/// </summary>
		/// <param name="args"></param>
		protected override void OnStart(string[] args) {
			// Startup order matters: configuration and logging first, then UDPr, then _MLS and
			// _Http, then the threads that depend on them, and the proxy listeners and client
			// manager last. Any early return leaves the service running without threads or
			// listeners.
			string myName = "[OnStart]";
			string mes;
			
			if (DebugNow) {
				try {
					EventLog.WriteEntry(
						myName
						 + " AssemblyDir=" + TorveNix.KjDir.AssemblyDir
						 + " AppDataDir="  + TorveNix.KjDir.AppDataDir
					);
				}
				catch {
				}
			}
			try {
				// Raising process priority can fail for lack of rights; the failure is only
				// reported to the event log.
				Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.High;
			}
			catch (Exception ex) {
				mes = myName + ex.ToString();
				try {
					EventLog.WriteEntry(mes);
				}
				catch {
				}
			}

			Init = new ElvaTo_init(args);
			// A fatal error from ElvaTo_init ends startup before any directory, config or log
			// field is assigned.
			if (Init.FatalError != null) {
				try {
					EventLog.WriteEntry(myName + " 起動できません! "
									+ Init.FatalError);
				}
				catch {
				}
				try {
					EventLog.WriteEntry(
						myName
						 + " AssemblyDir=" + TorveNix.KjDir.AssemblyDir
						 + " AppDataDir="  + TorveNix.KjDir.AppDataDir
					);
				}
				catch {
				}
				return;
			}
			_baseDir = Init.BaseDir;
			if (! TorveNix.KjDir.Exists(_baseDir, false)) {
				mes = myName + " 起動できません! (_baseDir Error, baseDir=" + _baseDir + ") "
						+ "AssemblyDirの ELVATO_HOME.cfg を確認してください.";
				try {
					EventLog.WriteEntry(mes);
				}
				catch {
				}

				try {
					EventLog.WriteEntry(
						myName
						 + " AssemblyDir=" + TorveNix.KjDir.AssemblyDir
						 + " AppDataDir="  + TorveNix.KjDir.AppDataDir
					);
				}
				catch {
				}
				return;
			}
			_ctrlDir = _baseDir + "\\ctrl";
			_workDir = Init.WorkDir;

			_cfg = Init.get_cfg();
			_log = Init.get_log();

			// Single-pass block for the debug keys; it runs only when DebugNow is already true.
			while (DebugNow) {
				DebugNow = _cfg.getValue_asBool("debug", false);
				log(myName + " debug=" + DebugNow);
				if (! DebugNow) {
					break;
				}
				DebugSecureSoc = _cfg.getValue_asBool("debug.SSL", false);
				log(myName + " debug.SSL=" + DebugSecureSoc);
				AntiAdNs.AntiAd.DebugNow = _cfg.getValue_asBool("debug.AntiAd", false);
				log(myName + " debug.AntiAd=" + AntiAdNs.AntiAd.DebugNow);
				break;
			}

			AsClient.Initialize();

			// Copies messages that ElvaTo_init queued before logging existed into the Windows
			// event log, until the queue is empty.
			for (;;) {
				mes = Init.evLog.getTop_wM(true);
				if (mes == null) {
					break;
				}
				try {
					EventLog.WriteEntry(mes);
				}
				catch {
				}
			}

			if (_cfg.getValue_asBool("AntiAd.Log", false)) {
				BannedUrlLogUse = true;
			}
			if (_cfg.getValue_asBool("ProxyDump.Enable", false)) {
				ProxyDumpEnable = true;
			}

			// 通信終了待ちのスリープ時間 (server側)
			int sleepMsec = _cfg.getValue_asInt("AsClient.ShutdownToCloseWaitMsec.https", -1);
			if (sleepMsec >= 0) {
				AsClient.SocketCloseWaitMsec_https = sleepMsec;
			}
			sleepMsec = _cfg.getValue_asInt("AsClient.ShutdownToCloseWaitMsec.http", -1);
			if (sleepMsec >= 0) {
				AsClient.SocketCloseWaitMsec_http = sleepMsec;
			}

			sleepMsec = _cfg.getValue_asInt("AsClient.ExitLoopWaiter.msec", -1);
			if (sleepMsec >= 0) {
				AsClient.ExitLoopWaiter_msec = sleepMsec;
			}
			sleepMsec = _cfg.getValue_asInt("AsClient.ExitLoopWaiter.msecMn", -1);
			if (sleepMsec >= 0) {
				AsClient.ExitLoopWaiter_msecMn = sleepMsec;
			}

			try {
				int workerThreads;
				int completionPortThreads;
				ThreadPool.GetMaxThreads(out workerThreads, out completionPortThreads);
				log(myName + " ThreadPool Max: workerThreads=" + workerThreads 
						 + ", completionPortThreads=" + completionPortThreads);

				ThreadPool.GetMinThreads(out workerThreads, out completionPortThreads);
				log(myName + " ThreadPool System-Min: workerThreads=" + workerThreads 
						 + ", completionPortThreads=" + completionPortThreads);

				// Without config overrides, the thread pool minimums are raised to eight times the
				// system values, so a system minimum of 4 worker threads becomes 32. SetMinThreads
				// refusing the values is only logged.
				workerThreads        = _cfg.getValue_asInt("ThreadPool.MinThreads.Worker" , workerThreads*8);
				completionPortThreads = _cfg.getValue_asInt("ThreadPool.MinThreads.cpPort", completionPortThreads*8);
				bool boolRet = ThreadPool.SetMinThreads(
									workerThreads, 
									completionPortThreads
							   );
				log(myName + " SetMinThreads(" + workerThreads 
						 + ", " + completionPortThreads 
						 + ") returned " + boolRet); 
			}
			catch {
			}

			// Must succeed before the threads start, because every thread uses UDPr.
			mes = set_portSetting();
			if (! mes.StartsWith(KjString.OK_PREFIX, StringComparison.Ordinal)) {
				mes = myName + " 起動できません! " + mes;
				eLog(mes, null);
				try {
					EventLog.WriteEntry(mes);
				}
				catch {
				}
				return;
			}

			// _MLS is created before the command thread starts, because mailList requests go
			// straight to it.
			_MLS = new ElvaTo_MLS(this);

			_LastAccess = new TorveNix.LSutil();
			_MLS.set_LastAccessInstance(_LastAccess);

			KjTcpIp.MailAnalyze.init_seqNum(0);

			_Http = new ElvaTo_httpGet(this);
			_Http.activate();

			try {
				trd1 = new Thread(new ThreadStart(this.UdpRecv_th));
				trd1.IsBackground = true;
				trd1.Priority = ThreadPriority.Normal;
				trd1.Start();
			}
			catch {
			}

			try {
				trd2 = new Thread(new ThreadStart(this.UdpSend_th));
				trd2.IsBackground = true;
				trd2.Priority = ThreadPriority.BelowNormal;
				trd2.Start();
			}
			catch {
			}

			try {
				trd3 = new Thread(new ThreadStart(this.UdpComd_th));
				trd3.IsBackground = true;
				trd3.Priority = ThreadPriority.BelowNormal;
				trd3.Start();
			}
			catch {
			}
		
			// POP3 and IMAP4 polling default to enabled; only an explicit false in config skips
			// starting the thread.
			try {
				string k = "ElvaTo.debug.Pop3.Enable";
				if (! _cfg.getValue_asBool(k, true)) {
					log(myName + " " + k + " is false, POP3 NOT ENABLE");
				}
				else {
					trd4 = new Thread(new ThreadStart(this.Thread_Pop3));
					trd4.IsBackground = true;
					trd4.Priority = ThreadPriority.BelowNormal;
					trd4.Start();
				}
			}
			catch {
			}

			try {
				string k = "ElvaTo.debug.Imap4.Enable";
				if (! _cfg.getValue_asBool(k, true)) {
					log(myName + " " + k + " is false, IMAP4 NOT ENABLE");
				}
				else {
					trd5 = new Thread(new ThreadStart(this.Thread_Imap4));
					trd5.IsBackground = true;
					trd5.Priority = ThreadPriority.BelowNormal;
					trd5.Start();
				}
			}
			catch {
			}

			//
			AntiAdNs.AntiAd.DLG_onLoadNotice dlg = new AntiAdNs.AntiAd.DLG_onLoadNotice(dlg_onloadNotice);

			AntiAd = new AntiAdNs.AntiAd(
											_cfg,
											_ctrlDir,
											_workDir,
											HttpProxy,
											_log,
											dlg
										);

			CsetRemover = new HttpHeaderCharsetRemover(this, _ctrlDir);
			UA_Repl     = new UserAgentRepl(this, _ctrlDir);
			ReqHdrEdit  = new ReqHeaderEdit(this, _ctrlDir);

			// Single-pass block for the optional contents filter. A failed word-DB load leaves
			// ContentsFilter null and startup continues without it. The user-defined host list is
			// loaded with true and the system list with false.
			for (;;) {
				if (! _cfg.getValue_asBool_igC("ElvaTo.ProxyServer.ContentsFilter", false)) {
					break;
				}

				log(myName + " Loading ContentsFilter ...");
				ContentsFilter = new Svc_wordDB(_ctrlDir, _cfg, _log);
				if (! ContentsFilter.load_wordDB()) {
					mes = myName + " load_wordDB() returned false";
					eLog(mes, null);
					try {
						EventLog.WriteEntry(mes);
					}
					catch {
					}
					ContentsFilter = null;
					break;
				}

				int ret = ContentsFilter.load_safeUrls(_ctrlDir + "\\contentsFilter_safeUrls.txt");
				log(myName + " ContentsFilter SAFE: " + ret + " URLs");

				ret = ContentsFilter.load_Hosts(_ctrlDir + "\\contentsFilter_hosts_userDef.txt",
						true);
				log(myName + " ContentsFilter: Registed " + ret + " HOSTs (USER DEF)");

				ret = ContentsFilter.load_Hosts(_ctrlDir + "\\contentsFilter_hosts.txt",
						false);
				log(myName + " ContentsFilter: Registed " + ret + " HOSTs (SYSTEM DEF)");
				break;
			}

			// Listener ports default to 5678 for HTTP and 6789 for HTTPS.
			int port_n = _cfg.getValue_asInt("ProxyServer.port.http", 5678);
			int port_s = _cfg.getValue_asInt("ProxyServer.port.https", 6789);

			_asServer_n = new AsServer(port_n, this);
			_asServer_s = new AsServer_s(port_s, this);

			// Creating the client manager here is what lets UdpSend_th leave its wait loop.
			asClieClsMngr = new AsClientClsMngr(_log);

			// debug用設定
			SendWaitMsecHttp  = _cfg.getValue_asInt("ProxyServer.SendWaitMsec.Http" , 400);
			SendWaitMsecHttps = _cfg.getValue_asInt("ProxyServer.SendWaitMsec.Https", 400);
			SendWaitMsecHttp_mn  = _cfg.getValue_asInt("ProxyServer.SendWaitMsec.Http.Minimum" , 50);
			SendWaitMsecHttps_mn = _cfg.getValue_asInt("ProxyServer.SendWaitMsec.Https.Minimum", 100);
						//----
			if (KjFile.Exists(_ctrlDir + "\\verifyMode.txt", true)) {
				AsClient.load_credMode(_ctrlDir + "\\verifyMode.txt");
			}
		}

		//----
		/// <summary>
		/// サービスが停止されたときに実行される.
		/// </summary>
		protected override void OnStop() {
			// Service-manager stop path; all the work is in _onStop, which skips its body if
			// STOP-SERV already ran it.
			string myName = "[OnStop]";
			log(myName + TorveNix.KjString.str_Enter);

			_onStop(myName);

			log(myName + TorveNix.KjString.str_End);
		}

		//-------------------
		// [定数]
		public const string PROSERPINE_SERVICE = "PROSERPINE Service";

		// [コンストラクタ(1)]
		/// <summary> 
		/// このサービスの構造関数
		/// </summary>
        public ElvaTo() {
			// This call is required by the Windows.Forms Designer.
			InitializeComponent();
		}


		// The main entry point for the process
		/// <summary>
		/// サービスを起動し、このサービスを制御するスレッドの実行を開始します.
		/// [... STATIC ...]
		/// </summary>
		[MTAThread]
		static void Main() {
			// ServiceBase.Run blocks while the service runs. If it throws, the exception text is
			// written to ElvaToException.txt in the current working directory.
			ServiceBase[] ServicesToRun;

			// ここが本来の主格.
			ServicesToRun = new ServiceBase[] {new ElvaTo()};
			
			try {
				ServiceBase.Run(ServicesToRun);
			}
			catch (Exception e) {
				TorveNix.KjLog lg = new TorveNix.KjLog("ElvaToException.txt", false);
				lg.writeText_openAfresh("UTF-8", true);
				lg.writeText_one_withDate(e.ToString(), " ");
				lg.Close();
			}		
		}


		//--------
		/// <summary>
		/// このメソッドはデザイナのサポートに必要です。このメソッドの内容をコード エディタで変更しないでください.
		/// </summary>
        private void InitializeComponent() {
			components = new System.ComponentModel.Container();
            this.ServiceName = "ElvaTo";
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			// Also reached from the STOP-SERV command after _onStop. wLog(null) plus Sleep(0)
			// gives queued log lines a chance to go out before the logger is disposed; all errors
			// are swallowed.
			try {
				if( disposing && components != null) {
					components.Dispose();
				}

				// ログ出力を終わらせる
				try {
					if (_log != null) {
						_log.wLog(null);
						System.Threading.Thread.Sleep(0);
						_log.Dispose();
					}
				}
				catch {
				}

				base.Dispose( disposing );
			}
			catch {
			}
		}


		//-----------
		/// <summary>
		/// logにコメントを送る.
		/// </summary>
		/// <param name="mess"></param>
		private void log(string mess) {
			// Messages are dropped silently until OnStart assigns _log.
			if (_log == null) {
				return;
			}
			_log.wLog("[ElvaTo]" + mess);
		}

		/// <summary>
		/// logに例外情報を送る.
		/// </summary>
		/// <param name="str"></param>
		/// <param name="ex"></param>
		private void eLog(string str, Exception ex) {
			// Same as log, but with a "[!]" marker and the exception text appended when one is
			// given.
			if (_log == null) {
				return;
			}
			if (ex != null) {
				_log.wLog("[!][ElvaTo]" + str + ex.ToString());
			}
			else {
				_log.wLog("[!][ElvaTo]" + str);
			}
		}




// MLS. ---------------------------

		private void Thread_Pop3() {
			// Schedule file path comes from config, with a default under ctrl. fname is passed by
			// reference, so the path registered afterwards is whatever Exists leaves in it; if the
			// file is missing the thread ends without setting TRD4_WORKING.
			string myName = "[Thread_Pop3]";

			string fname = _cfg.getValue_ssC("pop3.access.file", @"{{ELVATO_HOME}}\ctrl\pop3_dir.txt");
			if (! KjFile.Exists(ref fname, true)) {
				eLog(myName + " \"pop3.access.file\" NotFound, " + fname, null);
				return;
			}
			_tEVENTpop3 = new TorveNix.TimeEvent(true);
			_tEVENTpop3.set_log(_log, "POP3");

			_tEVENTpop3.registEvent_sync(fname, "POP3", null, false);

			// Holds event names whose server reported more mail. They are merged into the next
			// pass, about 3 seconds later, instead of waiting for their next scheduled time.
			TorveNix.StringUtil holder = new TorveNix.StringUtil(null, 0);
  			TRD4_WORKING = true;

			// [LOOP]
			while (thread_trd4_valid) {
				TorveNix.StringUtil evList = _tEVENTpop3.getMaturedEvent_sync(true);
				evList.moveFrom(holder);
				string threadNm;
				ElvaTo_pop3Thread pop3;
				int sum;

				while ((threadNm = evList.getTop(true)) != null) {
					pop3 = new ElvaTo_pop3Thread(this);
					pop3.set_log(_log);
					// sum is reset before each exec so a failed poll, whose exception is
					// swallowed, cannot report the previous account's count.
					sum = 0;
					try {
						pop3.exec(threadNm, out sum);
					}
					catch {
					}
					// Single-pass block: a positive new-mail count sends
					// "newMail+++name+++count+++" to the configured address and port, unless
					// config or UDPr is missing.
					while (sum > 0) {
						// 新着メールがあった場合

						if ((_cfg == null) || (UDPr == null)) {
							break;
						}

						UDPr.putMessage(
							 "newMail+++" + threadNm + "+++" + sum + "+++",
							 4,
							 _cfg.getValue_ssC("RenvoTix.Recv.addr", "localhost"),
							 _cfg.getValue("RenvoTix.Recv.port", 9100)
						);
						break;
					}
					_LastAccess.setTimeNow_wM(threadNm);

					if (pop3.is_moreMailOnServer()) {
						holder.put(threadNm);
					}
				}

				long th3_ticks = thread4_ticks.setTimeNow();
				if (DebugNow) {
					log("[Pop3] Looping... (tick=" + th3_ticks + ")");
				}
				// The 3 second pause is split into 30 slices of 100 ms so a stop request ends the
				// wait early.
				int sleepMsecMax = 3000;
				while (sleepMsecMax > 0) {
					System.Threading.Thread.Sleep(100);
					sleepMsecMax -= 100;
					if (! thread_trd4_valid) {
						break;
					}
				}
				if (! thread_trd4_valid) {
					break;
				}
			}
			TRD4_WORKING = false;
			log("[POP3] Loop Exited. TRD4 set to OFF.");
		}

		/// <summary>
		/// Same loop shape as Thread_Pop3 without the carry-over holder. It registers the file
		/// named by "pop3.access.file" under "IMAP4" and does no existence check, returning early
		/// only when the key is absent.
		/// </summary>
		private void Thread_Imap4() {
			string fname = _cfg.getValue_ssC("pop3.access.file", null);
			if (fname == null) {
				log("[IMAP4] \"pop3.access.file\" is NOT defined in config.");
				return;
			}
			_tEVENTimap4 = new TorveNix.TimeEvent(true);
			_tEVENTimap4.set_log(_log, "IMAP4");

			_tEVENTimap4.registEvent_sync(fname, "IMAP4", null, false);

			TRD5_WORKING = true;

			// [LOOP]
			while (thread_trd5_valid) {
				TorveNix.StringUtil evList = _tEVENTimap4.getMaturedEvent_sync(true);
				string threadNm;
				ElvaTo_imap4Thread imap4;

				while ((threadNm = evList.getTop(true)) != null) {
					imap4 = new ElvaTo_imap4Thread(this);
					try {
						imap4.exec(threadNm);
					}
					catch {
					}
					_LastAccess.setTimeNow_wM(threadNm);
				}

				long th3_ticks = thread5_ticks.setTimeNow();
				if (DebugNow) {
					log("[Imap4] Looping... (tick=" + th3_ticks + ")");
				}
				int sleepMsecMax = 3000;
				while (sleepMsecMax > 0) {
					System.Threading.Thread.Sleep(100);
					sleepMsecMax -= 100;
					if (! thread_trd5_valid) {
						break;
					}
				}
			}
			TRD5_WORKING = false;
			log("[IMAP4] Loop Exited. TRD5 set to OFF.");
		}

		//---
		private void exec_debugCommand() {
		}



		/// <summary>
		/// ServerのConfigurationファイルから
		/// </summary>
		/// <param name="ev_name"></param>
		/// <param name="dir_str"></param>
		/// <returns></returns>
		public TorveNix.StringUtil get_serverConf(string ev_name, out string dir_str) {
			// Finds the "<ev_name>.dir" line in the POP3 access file, for example "acct1.dir:
			// C:\m\acct1 x". After keyword conversion it splits at the first ":" and takes the
			// first word of the rest, so dir_str is "C:\m\acct1". Words are separated by space,
			// tab or ideographic space. Returns null on any format problem.
			dir_str = null;

			string def_pop = null;
			string tz = null;
			lock(_cfg.SyncRoot) {
				def_pop = _cfg.getValue_ssC("pop3.access.file",
								_ctrlDir + "\\pop3_dir.txt");
				tz      = _cfg.getValue_ssC("RenvoTix.mail.localTime",
								TorveNix.KjTime.LocalTimeOffset);
			}
			string wLine = TorveNix.KjLog.getValue_wholeLine(def_pop, ev_name + ".dir");

			if (wLine == null) {
				eLog("[get_serverConf] No def \"" + ev_name + ".dir\" in " + def_pop, null);
				return null;
			}
			wLine = TorveNix.KjLog.convert_Keywords(wLine);

			TorveNix.KjString kstr = new TorveNix.KjString(wLine);
			if (! kstr.Divide(":", null)) {
				eLog("[get_serverConf] format error. \"" + wLine + "\"", null);
				return null;
			}
			if (kstr.isNOZLS_divLatter) {
				eLog("[get_serverConf] format error. \"" + wLine + "\"", null);
				return null;
			}
			kstr.useLatter();
			dir_str = kstr.skipGet_oneWord(" \t\u3000", false, null);
			
			if (TorveNix.KjString.isNOZLS(dir_str)) {
				eLog("[get_serverConf] Format error at \"" + wLine + "\", dir_str is NOZLS!", null);
				return null;
			}

			log("[get_serverConf] dir=\"" + dir_str + "\" ");

			// Tries the pop3 cfg file in that folder first and falls back to imap4. hs goes in as
			// "X2" and its returned value is stored in the MD5-Hash line; a null result from
			// md5Hash means no usable file.
			TorveNix.KjLog  lg = new TorveNix.KjLog(true, dir_str,   "pop3", "cfg"); // まずはpop3サーバから
			string hs = "X2";
			if (lg.md5Hash(ref hs) == null) {
				lg = new TorveNix.KjLog(true, dir_str, "imap4", "cfg"); // なければIMAP4サーバから
				hs = "X2";
				if (lg.md5Hash(ref hs) == null) {
					return null;
				}
			}

			// Returns the cfg contents with five fixed lines appended: kind, local dir, server id,
			// time zone and hash. The time zone comes from config or the local offset.
			TorveNix.StringUtil rStr = lg.readFile_flags(TorveNix.KjLog.rMode.NoField,0);
			if (rStr != null) {
				rStr.put("SERVER-KIND: pop3");
				rStr.put("LOCAL-DIR: \"" + dir_str + "\" ");
				rStr.put("SERVER-ID: \"" + ev_name + "\" ");
				rStr.put("tZone: \"" + tz + "\" ");
				rStr.put("MD5-Hash: \"" + hs + "\" ");
				return rStr;
			}
			return null;
		}


		//-----
		private string[] _netConn_hostCache = null;
		private int       _netConn_hostCacheIdx = -1;
		private object    _netConn_locker = new object();

		/// <summary>
		/// ThreadPool thread
		/// </summary>
		/// <param name="e"></param>
		public void httpProxy_netsideConnect(NetsideConnectEventArgs e) {
			// Runs on thread-pool threads. A host name already in the 16-slot ring cache is
			// skipped; a new one overwrites the slot at the current index, which then advances and
			// wraps, so the 17th new host replaces slot 0. Checking and inserting happen under one
			// lock, so concurrent calls report a host at most once.
			string myName = "[httpProxy_netsideConnect]";
			try {
				if (DebugNow) {
					myName = myName + "[th=" + e.threadId + "]";
					log(myName + TorveNix.KjString.str_Enter);
				}

				if (e.HostName == null) {
					return;
				}

			// hostnameをキャッシュから引いてみて、過去にあればなにもしない
				lock(_netConn_locker) {
					if (_netConn_hostCache == null) {
						_netConn_hostCache = new string[16];
						_netConn_hostCacheIdx = 0;
						for (int _i = 0; _i < _netConn_hostCache.Length; ++_i) {
							// Slots start as empty strings so the Equals comparison below never
							// runs on null.
							_netConn_hostCache[_i] = "";
						}
					}
					for (int _i = 0; _i < _netConn_hostCache.Length; ++_i) {
						if (_netConn_hostCache[_i].Equals(e.HostName, StringComparison.Ordinal)) {
							return;
						}
					}
					_netConn_hostCache[_netConn_hostCacheIdx] = e.HostName;
					++_netConn_hostCacheIdx;
					if (_netConn_hostCacheIdx >= _netConn_hostCache.Length) {
						_netConn_hostCacheIdx = 0;
					}
				}

				string site = "http";
				if (e.SecureConn) {
					site = "https";
				}
				// Sends "@hostName+++http|https+++host+++port+++" to the view address.
				UDPr.putMessage("@hostName+++"
								+ site + "+++"
								+ e.HostName + "+++"
								+ e.HostPort + "+++",
								1, ViewUdpAddr, ViewUdpPort);
			}
			catch {
			}
		}

		//----
		/// <summary>
		/// フィルタ文字列を生成し送信.
		/// ProxyClient_th にて行う.
		/// </summary>
		/// <param name="_insInf"></param>
		public void onEditHtmlXml_th(object _insInf) {
			// Sends a URL notice to the view side. When AntiAd returns callback info for this host
			// and URL, the message also carries that info, the sent header and a trimmed UTF-8
			// text from the stack. Otherwise "+++++++++" adds three empty fields, so the field
			// count stays the same. Errors are swallowed.
			try {
				if (DebugNow) {
					log(LogId_onEditHtmlXml_th + TorveNix.KjString.str_Enter);
				}
				AsClient.InsideInfo insInf = _insInf as AsClient.InsideInfo;

				// ヘッダ送信処理
				string str = null;
				string body = null;
				try {
					// A failure while looking up callback info leaves str null, so the notice is
					// still sent, just without the extra fields.
					str = AntiAd.UrlNotif.getCallbackInfo(insInf.netInfo.remoteHostname,
													insInf.netInfo.UrlParts.String);
				}
				catch {
				}
				if (str != null) {
					if (DebugNow) {
						log(LogId_onEditHtmlXml_th + " ヘッダ通知対象, callbackInfo=" + str);
					}
					body = insInf.netInfo.stack.getAsUtf8(0, 
													insInf.netInfo.stackBodydataPos);
					if (body != null) {
						body = body.Trim(TorveNix.KjString.SpCrLfChars);
					}
					else {
						body = "";
					}
				}

				string scheme = "http://";
				if (insInf.netInfo.SecureConnection) {
					scheme = "https://";
				}
				string url = scheme + insInf.netInfo.UrlParts.String;

				string mes = "@hostName+++URL+++"
								+ url + "+++"
								+ insInf.userAgentOriginal + "+++"
								+ insInf.netInfo.referer + "+++";
				if (body != null) {
					mes = mes
						+ str + "+++"
						+ insInf.SendHeader + "+++"
						+ body + "+++";
				}
				else {
					mes = mes + "+++++++++";
				}

				UDPr.putMessage(mes, 1,
							ViewUdpAddr, ViewUdpPort);

				if (DebugNow) {
					log(LogId_onEditHtmlXml_th + TorveNix.KjString.str_End);
				}
			}
			catch {
			}
		}

		/// <summary>
		/// Capture notice tagged CBM that reports the dump file; notifyCaptureStart sends the same
		/// layout tagged CST with the destination folder instead.
		/// </summary>
		public void notifyCapturedReply(AsClient.InsideInfo insInf) {
			try {
				UDPr.putMessage("@hostName+++CBM+++" 
						+ insInf.dumpInfo.CallbackMacro + "+++"
						+ insInf.netInfo.remoteHostname + "+++"
						+ insInf.netInfo.contentType + "+++"
						+ insInf.dumpFile + "+++"
						+ insInf.dumpInfo.SubInfo + "+++",
					3, ViewUdpAddr, ViewUdpPort);
			}
			catch {
			}
		}
		public void notifyCaptureStart(AsClient.InsideInfo insInf) {
			try {
				UDPr.putMessage("@hostName+++CST+++" 
						+ insInf.dumpInfo.CallbackMacro + "+++"
						+ insInf.netInfo.remoteHostname + "+++"
						+ insInf.netInfo.contentType + "+++"
						+ insInf.dumpInfo.DestDir + "+++"
						+ insInf.dumpInfo.SubInfo + "+++",
					3, ViewUdpAddr, ViewUdpPort);
			}
			catch {
			}
		}

		//----------
		private void CommXX_hostName(TorveNix.StringUtil recvData, TorveNix.StringUtil comd) {
			// Dropping the cache makes httpProxy_netsideConnect rebuild it on the next call and
			// report every host again; the AsClient data log is cleared as well.
			lock(_netConn_locker) {
				_netConn_hostCache = null;
			}

			AsClient.clear_dataLog();
		}


		/// <summary>
		/// RenvoTix
		/// </summary>
		/// <param name="comd"></param>
		private void CommXX_changeInterval(TorveNix.StringUtil recvData, TorveNix.StringUtil comd) {
			// Converts the interval to seconds: "2" with "hour" gives 7200, "min" multiplies by
			// 60, "day" by 86400, and "sec" or any other unit leaves the number as is. The server
			// name in field 4 selects the schedule by a case-insensitive "pop" or "imap" prefix.
			// No reply is sent; a failed update is only logged.
			int t = -1;
			// [0]=changeInterval,
			// [1]=EvName,
			// [2]=time,
			// [3]=sec|min|hour|day,
			// [4]=servName
			if (! TorveNix.KjString.convertToInt32_strict(comd.get_Item(2), ref t)) {
				return;
			}
			if (comd.isEquals(3, "min")) {
				t = t * 60;
			}
			else if (comd.isEquals(3, "hour")) {
				t = t * 60 * 60;
			}
			else if (comd.isEquals(3, "day")) {
				t = t * 60 * 60 * 24;
			}
			string servNm = comd.get_Item(4);
			log(comd.get_Item(0) + " "
					+ comd.get_Item(1) + "(" + servNm + ") "
					+ comd.get_Item(2) + comd.get_Item(3));
			if (TorveNix.KjString.isNOZLS(servNm)) {
				return;
			}
			if (servNm.StartsWith("pop", StringComparison.OrdinalIgnoreCase)) {
				if (_tEVENTpop3.setInterval_sync(comd.get_Item(1), t)) {
					log(comd.get_Item(0) + TorveNix.KjString.str_End);
					return;
				}
			}
			else if (servNm.StartsWith("imap", StringComparison.OrdinalIgnoreCase)) {
				if (_tEVENTimap4.setInterval_sync(comd.get_Item(1), t)) {
					log(comd.get_Item(0) + TorveNix.KjString.str_End);
					return;
				}
			}
			eLog(comd.get_Item(0), null);
		}

		/// <summary>
		/// Picks the subcommand by a prefix of field 1, so "status" matches "sta". Status is
		/// answered even when the filter is null, reporting "null"; every other subcommand first
		/// requires a loaded filter. Replies echo field 1, and an unrecognised subcommand gets no
		/// reply.
		/// </summary>
		private void CommXX_contentsFilter(TorveNix.StringUtil recvData, TorveNix.StringUtil comd) {
			try {
				log(comd.get_Item(0) + TorveNix.KjString.str_Enter);

				if (comd.isStartsWith(1, "sta")) {
					// contentsFilterのステータスの取得
					string enable_str = "null";
					string changed_str = "null";
					if (ContentsFilter != null) {
						if (ContentsFilter.Enable) {
							enable_str = "enable";
						}
						else {
							enable_str = "disable";
						}
						if (ContentsFilter.Changed) {
							changed_str = "changed";
						}
						else {
							changed_str = "notChanged";
						}
					}
					UDPr.putMessage("@contentsFilter+++ok+++"
									+ comd.get_Item(1) + "+++"
									+ enable_str + "+++"
									+ changed_str + "+++", 
						3, ViewUdpAddr, ViewUdpPort);
					return;
				}

				// オフ状態での応答
				if (ContentsFilter == null) {
					UDPr.putMessage("@contentsFilter+++ng+++"
									+ comd.get_Item(1) + "+++null+++",
						1, ViewUdpAddr, ViewUdpPort);
					return;
				}

				if (comd.isStartsWith(1, "ena")) {
					// contentsFilterのenable化
					if (ContentsFilter.Enable) {
						return;
					}
					ContentsFilter.load_wordDB();
					ContentsFilter.Enable = true;
					UDPr.putMessage("@contentsFilter+++ok+++"
									+ comd.get_Item(1) + "+++"
									+ comd.get_Item(1) + "+++",
						1, ViewUdpAddr, ViewUdpPort);
					return;
				}

				if (comd.isStartsWith(1, "dis")) {
					// contentsFilterのディスアクティべート
					ContentsFilter.Enable = false;
					UDPr.putMessage("@contentsFilter+++ok+++"
									+ comd.get_Item(1) + "+++"
									+ comd.get_Item(1) + "+++",
						1, ViewUdpAddr, ViewUdpPort);
					return;
				}

				if (comd.isStartsWith(1, "dro")) {
					// contentsFilterのdrop
					ContentsFilter.Enable = false;
					ContentsFilter.drop_wordDB();
					UDPr.putMessage("@contentsFilter+++ok+++"
									+ comd.get_Item(1) + "+++"
									+ comd.get_Item(1) + "+++",
						1, ViewUdpAddr, ViewUdpPort);
					return;
				}

				// Reload turns filtering off while the DB is dropped and reloaded, then turns it
				// back on.
				if (comd.isStartsWith(1, "relo")) {
					// contentsFilterのリロード
					ContentsFilter.Enable = false;
					ContentsFilter.drop_wordDB();
					ContentsFilter.load_wordDB();
					ContentsFilter.Enable = true;
					UDPr.putMessage("@contentsFilter+++ok+++"
									+ comd.get_Item(1) + "+++"
									+ comd.get_Item(1) + "+++",
						1, ViewUdpAddr, ViewUdpPort);
					return;
				}

				if (comd.isStartsWith(1, "save")) {
					// contentsFilterのセーブ
					if (! ContentsFilter.Changed) {
						UDPr.putMessage("@contentsFilter+++ng+++" +
										comd.get_Item(1) + "+++" +
										"needless+++",
										1, ViewUdpAddr, ViewUdpPort);
						return;
					}
					string res1 = ContentsFilter.saveDB(null, null, true);
					if (res1.StartsWith("NG:")) {
						UDPr.putMessage("@contentsFilter+++ng+++" +
										comd.get_Item(1) + "+++" +
										"write error+++",
										1, ViewUdpAddr, ViewUdpPort);
						return;
					}
					UDPr.putMessage("@contentsFilter+++ok+++"
									+ comd.get_Item(1) + "+++"
									+ res1 + "+++",
						1, ViewUdpAddr, ViewUdpPort);
					return;
				}

				// Field 3 names a UTF-8 file to learn from. Exactly "L:ng" trains in Ng mode, and
				// any other "L:" value uses None. A feedback count below 1 is reported as
				// NotFeedbacked.
				if (comd.isStartsWith(1, "L:")) {
					// ng or good 受け取り
					string strM = TorveNix.KjLog.readFile2(comd.get_Item(3), "UTF-8",
								"\r\n", true);
					if (TorveNix.KjString.isNOZLS(strM)) {
						UDPr.putMessage("@contentsFilter+++ng+++" +
										comd.get_Item(1) + "+++" +
										comd.get_Item(2) + "+++" +
										comd.get_Item(3) + "+++NotFound+++",
										1, ViewUdpAddr, ViewUdpPort);
						return;
					}
					Svc_wordSplit.culcMode mode = Svc_wordSplit.culcMode.None;
					if (comd.isEquals(1, "L:ng")) {
						mode = Svc_wordSplit.culcMode.Ng;
					}
					Svc_wordSplit wSplit = new Svc_wordSplit(_log, strM, mode);
					int feedb;
					if ((feedb = ContentsFilter.feedBack(wSplit.Words, mode)) < 1) {
						UDPr.putMessage("@contentsFilter+++ng+++" +
										comd.get_Item(1) + "+++" +
										comd.get_Item(2) + "+++" +
										comd.get_Item(3) + "+++NotFeedbacked+++",
										1, ViewUdpAddr, ViewUdpPort);
					}
					else {
						UDPr.putMessage("@contentsFilter+++ok+++" +
										comd.get_Item(1) + "+++" +
										comd.get_Item(2) + "+++" +
										comd.get_Item(3) + "+++" +
										feedb + "+++",
										1, ViewUdpAddr, ViewUdpPort);
					}
					return;
				}

				// Reloads the DB and then shrinks it at a level from 1 to 5. With field 2
				// "Replace" the result replaces the live dictionary; otherwise it is written to
				// the loaded file name plus ".new" with the current nBad and nGood counts. A null
				// result is reported as "needless" together with the report text.
				if (comd.isEquals(1, "diet")) {
					ContentsFilter.load_wordDB();

					int level = comd.getAsInteger(3, -1);
					if ((level < 1) || (level > 5)) {
						UDPr.putMessage("@contentsFilter+++ng+++" +
										comd.get_Item(1) + "+++" +
										comd.get_Item(2) + "+++" +
										comd.get_Item(3) + "+++Bad level+++",
										1, ViewUdpAddr, ViewUdpPort);
						return;
					}
					string reportMes;
					Hashtable newDict = ContentsFilter.reduceBayesianDictionary(level, out reportMes);

					if (newDict == null) {
						UDPr.putMessage("@contentsFilter+++ng+++" +
										comd.get_Item(1) + "+++" +
										comd.get_Item(2) + "+++" +
										comd.get_Item(3) + "+++needless+++" +
										reportMes + "+++",
										1, ViewUdpAddr, ViewUdpPort);
						return;
					}
					if (comd.isEquals(2, "Replace")) {
						//置き換えの場合
						ContentsFilter.replaceDB(newDict);
						UDPr.putMessage("@contentsFilter+++ok+++" +
										comd.get_Item(1) + "+++" +
										comd.get_Item(2) + "+++" +
										comd.get_Item(3) + "+++" +
										reportMes + "+++",
										1, ViewUdpAddr, ViewUdpPort);
					}
					else {
						//保存場合
						string wfile = ContentsFilter.LoadedFile + ".new";
						string write_res = 
									Svc_wordDB.writeDB(
										newDict,
										ContentsFilter.nBad,
										ContentsFilter.nGood,
										wfile
									);
						if (write_res.StartsWith("NG:")) {
							UDPr.putMessage("@contentsFilter+++ng+++" +
											comd.get_Item(1) + "+++" +
											comd.get_Item(2) + "+++" +
											comd.get_Item(3) + "+++write error+++",
											1, ViewUdpAddr, ViewUdpPort);
						}
						else {
							UDPr.putMessage("@contentsFilter+++ok+++" +
											comd.get_Item(1) + "+++" +
											comd.get_Item(2) + "+++" +
											comd.get_Item(3) + "+++" +
											wfile + "+++",
											1, ViewUdpAddr, ViewUdpPort);
						}
					}

					return;
				}


				log(comd.get_Item(0) + TorveNix.KjString.str_End);
			}
			catch {
			}
		}
	}
}
