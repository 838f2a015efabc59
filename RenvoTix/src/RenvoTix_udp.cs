/*
 * Runs this program's UDP link to a background service (SERV) and a capture process (CAPT). The
 * constructor reads addresses and ports from the configuration, then starts three background
 * threads that share one UdpRecv socket wrapper. The receive thread binds a local port and
 * announces startup. The send thread drains the outgoing queue. The command thread polls received
 * messages and dispatches them by function name to the cmd_* handlers. Public request methods
 * queue "+++"-separated commands with putMessage. Replies update UI state or fire one-shot events.
 * The SERV and CAPT ports can change at run time when cmd_startup handles startup messages.
 */
using System;
using System.Data;
using System.Collections;
using System.Windows.Forms;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Net.Sockets;

using TorveNix;
using KjUdp;
using KjFormClassNs;
using KjTcpIp;
using KjPunycode;
using KjCrypt;

namespace RenvoTix
{
	public class RenvoTix_udp
	{
		/// <summary>
		/// Receive, send and command threads; each is a background thread, so none of them keeps
		/// the process alive on exit.
		/// </summary>
		private Thread trd1;
		private Thread trd2;
		private Thread trd3;
		/// <summary>
		/// Cleared by UdpRecv_th_Exit; the receive loop checks it every 200 ms.
		/// </summary>
		private bool UdpRecv_th_valid = true;
		/// <summary>
		/// Stops the send loop, which checks it only when the outgoing queue has nothing busy.
		/// </summary>
		public bool UdpSend_th_valid = true;
		/// <summary>
		/// Stops the command loop, which checks it once per poll.
		/// </summary>
		public bool UdpComd_th_valid = true;
		StringUtil _cfg;
		DbgLog _log;

		/// <summary>
		/// Collects the file names that "captured" messages report (see cmd_captured).
		/// </summary>
		public StringUtil _capfile;

		/// <summary>
		/// Socket wrapper shared by all three threads: bound by the receive thread, drained by the
		/// send thread, polled by the command thread.
		/// </summary>
		UdpRecv _UDPr;
		string _UdpCmd_VIEW_ADDR;
		int    _UdpCmd_VIEW_PORT;
		string _UdpCmd_SERV_ADDR;
		int    _UdpCmd_SERV_PORT;
		/// <summary>
		/// Set only when the service answers a startup with an '@'-prefixed reply; until then the
		/// receive loop resends startup every 2 seconds.
		/// </summary>
		bool   _UdpCmd_SERV_StartupReplied;
		string _UdpCmd_CAPT_ADDR;
		int    _UdpCmd_CAPT_PORT;
		Form1  _form1;
		string _workDir;
		/// <summary>
		/// True while a mailList request is outstanding; replies that arrive while it is false are
		/// treated as cancelled and dropped.
		/// </summary>
		MonitoredInt _reqNow;

		/// <summary>
		/// Each event below has its own lock, guarding handler registration and the one-shot
		/// firing.
		/// </summary>
		object _antiAdRespLocker = new object();
		object _contentsFilterRespLocker = new object();
		object _aisRespLocker = new object();

		/// <summary>
		/// Maps a host to the tick time of its last restriction popup; used to hold back repeat
		/// popups for the same host within 300 seconds.
		/// </summary>
		private Hashtable c0611RH = new Hashtable();		// 0611応答の表示ホスト

		/// <summary>
		/// Time/URL pairs of accessed hosts, trimmed to 512 entries before each add.
		/// </summary>
		StringUtil _hostNames = new StringUtil();
		public bool DispHostRealTime = false;				// ホスト名リアルタイム表示

		/*
		 * VIEWに通知したURL
		 */
		LSutil _noticedUrl = new LSutil();
		/// <summary>
		/// Tick time of the last URL notice; -1 until the first one. A gap of more than 8000 ms
		/// starts a new _noticedUrl list.
		/// </summary>
		long _noticedUrl_accTicks = -1;
		readonly object _noticedUrl_locker = new object();		// _noticedUrl_accTicks 用にローカルロックを作成する

		/*
		 * ------------------------------------------------------------
		 * constructor
		 *
		 */
		public RenvoTix_udp(Form1 form1)
		{
			// These values are cached before init_Udp and the threads run, because both read them.
			_form1 = form1;
			_log   = form1.Log;
			_cfg   = _form1.get_cfg();
			_workDir = form1.WorkDir;
			if (form1.DebugNow)
			{
				// The UdpRecv debug flag is only read from the configuration when the form is in
				// debug mode.
				UdpRecv.Debug = _cfg.getValue_asBool("debug.View.UdpRecv", false);
				log("[RenvoTix_udp] UdpRecv.Debug=" + UdpRecv.Debug);
			}
			
			// Must run before the threads start, because every thread uses _UDPr and the port
			// fields.
			init_Udp();

			trd1 = new Thread(new ThreadStart(UdpRecv_th));
			if (trd1 != null)
			{
				trd1.IsBackground = true;
				trd1.Start();
			}

			trd2 = new Thread(new ThreadStart(UdpSend_th));
			if (trd2 != null)
			{
				trd2.IsBackground = true;
				trd2.Start();
			}

			trd3 = new Thread(new ThreadStart(UdpComd_th));
			if (trd3 != null)
			{
				trd3.IsBackground = true;
				trd3.Start();
			}

			_capfile = new StringUtil();
		}

		/*
		 * init_Udp()
		 *
		 */
		bool init_Udp()
		{
			string CDm = "[init_Udp]";
			log(CDm + KjString.str_Enter);

			// Each address and port comes from the configuration, with the localhost defaults 9000
			// (SERV) and 9100 (VIEW).
			_UdpCmd_SERV_ADDR    = _cfg.getValue_ssC("ElvaTo.Recv.addr", "localhost");
			_UdpCmd_SERV_PORT    = _cfg.getValue_asInt("ElvaTo.Recv.port", 9000);
			_UdpCmd_VIEW_ADDR    = _cfg.getValue_ssC("RenvoTix.Recv.addr", "localhost");
			_UdpCmd_VIEW_PORT    = _cfg.getValue_asInt("RenvoTix.Recv.port", 9100);
			_UdpCmd_CAPT_ADDR    = _cfg.getValue_ssC("GTcapture.Recv.addr", "localhost");
			// The capture process's port is taken first from its port info file under BaseDir; a
			// value below 1 means none was found, so the configured port (default 9200) is used.
			_UdpCmd_CAPT_PORT    = UdpRecv.portInfoFile_Read(_form1.BaseDir, "CAPT");
			if (_UdpCmd_CAPT_PORT < 1)
			{
				_UdpCmd_CAPT_PORT = _cfg.getValue_asInt("GTcapture.Recv.port", 9200);
			}

			// Only the wrapper is created here; the socket is bound later, in UdpRecv_th.
			_UDPr = new UdpRecv("VIEW", -1, 0, _log);

			// Starts with no mailList request outstanding.
			_reqNow = new MonitoredInt(false);

			log(CDm + KjString.str_End);
			return true;
		}

		public DbgLog get_log()
		{
			return _log;
		}

		/*
		 * log()
		 */
		private void log(string mess)
		{
			// With no log attached, logging is silently skipped.
			if (_log == null)
				return;
			
			_log.wLog("[RenvoTix_udp]" + mess);
		}	

		/*
		 * eLog()
		 */
		private void eLog(string str)
		{
			if (_log == null)
				return;
			
			_log.wLog("[!][RenvoTix_udp]" + str);
		}

		/*
		 * UDP受信スレッド 停止
		 *
		 */
		public void UdpRecv_th_Exit()
		{
			// Closes the socket before clearing the flag, so the receive loop's sleep returns into
			// a closed socket and the loop ends.
			_UDPr.close("[UdpRecv_th_Exit]");
			UdpRecv_th_valid = false;
		}

		/*
		 * UDP受信スレッド
		 *
		 */
		private void UdpRecv_th()
		{
			// Tags the thread's log lines with the configured port; the port may be moved past
			// that value below.
			string CDm = "[UdpRecv_th][Port=" + _UdpCmd_VIEW_PORT + "]";
			try
			{
			
			log(CDm + KjString.str_Enter);

			/*
			 * ポートが使用しているか確認する
			 */
			int i;
			// One snapshot of the system's TCP/UDP table is taken, and every port tried below is
			// checked against it.
			DataSet data = Form16_tcpUdpInfo.CollectTcpUdpStatus(true, _log);
			KjDataSet kdata = new KjDataSet(data);
			kdata.log = _log;
			if (_form1.DebugNow)
			{
				kdata.writeXmlFile(0, KjDir.DesktopDirectory + "\\stat.xml", "UTF-8");
			}

			// Tries up to 100 ports, from the configured one upward. For example, if 9100 is
			// listed as in use and 9101 binds, the loop breaks with _UdpCmd_VIEW_PORT = 9101. The
			// port only advances on an in-use or failed attempt.
			for (i = 0; i < 100; i++)
			{
				int rowidx = kdata.getRowIndexIfEqualsUint(0, "localPort", (uint)_UdpCmd_VIEW_PORT);
				// A negative index means no process owns this port in the snapshot, so a bind is
				// attempted.
				if (rowidx < 0)
				{
					if (_UDPr.create_udpClie(_UdpCmd_VIEW_PORT, false))
					{
						break;
					}
					if (UdpRecv.Debug)
					{
						log(CDm + " _CMD_Lport=" + _UdpCmd_VIEW_PORT + ", " + _UDPr.create_udpClie_error);
					}
				}
				else
				{
					// The port is taken: its owner is logged and no bind is attempted.
					string ppath = kdata.get_contentsStr(0, rowidx, "procPath", "(不明)");
					uint pid = kdata.get_contentsUint(0, rowidx, "pid", 0u);
					log(CDm + " port使用中 port=" + _UdpCmd_VIEW_PORT + " ppath=" + ppath + " pid=" + pid);
				}
				_UdpCmd_VIEW_PORT++;
			}
			// Publishes the bound port to a port info file under BaseDir, the same mechanism
			// init_Udp reads for CAPT. Startup is only announced when the result starts with the
			// OK prefix.
			string puf = _UDPr.portInfoFile_Create(_form1.BaseDir);
			if (puf.StartsWith(KjString.OK_PREFIX, StringComparison.Ordinal))
			{
				/*
				 * サービスに起動通知する
				 */
				Thread.Sleep(0);
				// A message without a number makes the service forget the numbers it has seen from
				// this port (UdpRecv.getMessage_messID), as this session's numbers start at 0 again.
				_UDPr.send("<,:;STARTUP+++", _UdpCmd_SERV_ADDR, _UdpCmd_SERV_PORT);
				// Both the service and the capture process are told this side's port.
				_UDPr.sendStartUp(false, _UdpCmd_SERV_ADDR, _UdpCmd_SERV_PORT);
				_UDPr.sendStartUp(false, _UdpCmd_CAPT_ADDR, _UdpCmd_CAPT_PORT);
			}
			else
			{
				// On failure the error is shown in the form's message area. Any UI exception is
				// swallowed so that the socket is still closed and the thread ends.
				string rep = null;
				try
				{
					rep = "[!] UDPソケット初期化エラー(Port異常) _CMD_Lport=" + _UdpCmd_VIEW_PORT + KjString.CrLf +
						_UDPr.create_udpClie_error + KjString.CrLf;
					_form1.Henrietta.add_wM(rep);
					eLog(CDm + rep);
				}
				catch
				{
				}
				_UDPr.close(CDm);
				eLog(CDm + KjString.str_End + ", " + rep);
				return;
			}

			/*
			 * 受信開始
			 */
			UdpRecvInfo info = new UdpRecvInfo();
			info.LocaEndPoint = _UDPr.LocalEndPoint;
			string resultOfRecvStart = _UDPr.beginReceiveWrapper(info, 64, 250);
			// An NG-prefixed result means reception could not start; the thread reports the error,
			// closes the socket and ends.
			if (resultOfRecvStart.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
			{
				try
				{
					string rep = "[!] UDPソケット開始エラー(Port異常) _CMD_Lport=" + _UdpCmd_VIEW_PORT + KjString.CrLf +
						resultOfRecvStart + KjString.CrLf;
					_form1.Henrietta.add_wM(rep);
					eLog(CDm + rep);
				}
				catch
				{
				}
				_UDPr.close(CDm);
				eLog(CDm + " End, " + resultOfRecvStart);
				return;
			}

			/*
			 * GTmailビジー・タイムアウト
			 */
			int Ctime = 0;
			// Ctime drives a "looping" log line every 5000 ms; c250 counts the milliseconds since
			// the last startup resend.
			int c250 = 0;

			/*
			 * ループ
			 */
			while(UdpRecv_th_valid)
			{
				Thread.Sleep(200);
				if (_log != null)
				{
					// The heartbeat is only counted when a log exists.
					Ctime += 200;
					if (Ctime >= 5000)
					{
						log(CDm + " looping...");
						Ctime = 0;
					}
				}

				if (!_UdpCmd_SERV_StartupReplied)
				{
					c250 += 200;
					// Resends startup to the service every 2000 ms (ten 200 ms sleeps) until
					// cmd_startup marks it replied.
					if (c250 >= 2000)
					{
						_UDPr.sendStartUp(false, _UdpCmd_SERV_ADDR, _UdpCmd_SERV_PORT);
						c250 = 0;
					}
				}

				// Any receive error ends the loop. The message is only shown while the thread is
				// still meant to run, so a stop through UdpRecv_th_Exit is not reported as a
				// socket error.
				if (_UDPr.receiveError != null)
				{
					try
					{
						if (UdpRecv_th_valid)
						{
							string rep = "[!] UDPソケットエラー(Port異常) _CMD_Lport=" + _UdpCmd_VIEW_PORT + KjString.CrLf +
								_UDPr.receiveError + KjString.CrLf;
							_form1.Henrietta.add_wM(rep);
							eLog(CDm + rep);
						}
					}
					catch
					{
					}
					break;
				}
			}
			_UDPr.close(CDm);
			log(CDm + KjString.str_End);

			}
			catch
			{
			}
		}

		/*
		 * UDP送信スレッド
		 *
		 */
		private void UdpSend_th()
		{
			string CDm = "[UdpSend_th]";
			int ret;
			int ctime = 0;

			log(CDm + KjString.str_Enter + " LOOP");
			while (true)
			{
				// A positive result means sends are still pending. The thread retries after 25 ms
				// and skips the stop check, so it only exits once sendMan reports nothing busy.
				ret = _UDPr.sendMan(100);
				if (ret > 0)
				{
					log(CDm + " Busy loop");
					try
					{
						Thread.Sleep(25);
					}
					catch
					{
					}
					continue;
				}
				if (!UdpSend_th_valid)
				{
					break;
				}
				
				try
				{
					// Idle wait; ctime drives a debug "Idling" line roughly every 5 seconds.
					Thread.Sleep(200);
					ctime += 200;
				}
				catch
				{
				}
				if (ctime > 5000)
				{
					if (UdpRecv.Debug)
					{
						log(CDm + "[DEBUG] Idling loop");
					}
					ctime = 0;
				}
			}
			log(CDm + " Loop Exited");
		}

		/*
		 * UDPコマンド受信スレッド
		 */
		private void UdpComd_th()
		{
			bool wslp = true;
			string func = null;
			log("[XX] Enter LOOP");
			while (UdpComd_th_valid)
			{
				wslp = true;
				StringUtil comd;
				// A null result means nothing is queued, and the thread sleeps 250 ms before
				// polling again.
				if ((comd = _UDPr.getMessage(true, true)) != null)
				{
					// Used as a breakable block that runs at most once. Only messages whose item 0
					// is 1 are handled (-999 stands for a non-number). Item 2 is the payload,
					// split on "+++" into dv; dv item 0 is the function name.
					while (comd.getAsInteger(0, -999) == 1)
					{
						StringUtil dv = new StringUtil();
						dv.split_byString(comd.getString(2), "+++", false, null);
						func = dv.get_Item(0);
						if (func != null)
						{
							// When sendResp returns true, the message needs no dispatch here.
							if (_UDPr.sendResp(comd, func))
							{
								break;
							}
							else
							{
								// The first matching name wins and every branch breaks, so each
								// message reaches exactly one handler.
								if (func.Equals("@wakeup"))
								{
									_form1.wakeUpCapture.setTrue();
									break;
								}
								if (func.Equals("@mailList"))
								{
									cmd_mailList_rep(dv);
									log("[XX] @mailList処理完了");
									break;
								}
								if (func.Equals("@restartRSS"))
								{
									cmd_restartRSS_rep(dv);
									break;
								}
								if (func.Equals("@antiAd"))
								{
									cmd_antiAd_rep(dv);
									break;
								}
								if (func.Equals("@contentsFilter"))
								{
									cmd_contentsFilter_rep(dv);
									break;
								}
								if (func.Equals("@ais"))
								{
									cmd_ais_rep(dv);
									break;
								}
								if (func.Equals("@fileUpdateInfo"))
								{
									cmd_fileUpdateInfo_rep(dv);
									break;
								}
								if (func.Equals("captured", StringComparison.Ordinal))
								{
									cmd_captured(dv);
									break;
								}
								if (func.Equals("@capture", StringComparison.Ordinal))
								{
									cmd_capture_rep(dv);
									break;
								}
								if (func.Equals("httpReceived", StringComparison.Ordinal))
								{
									cmd_httpReceived(dv);
									break;
								}
								if (func.Equals("caution", StringComparison.Ordinal))
								{
									cmd_caution(dv);
									break;
								}
								if (func.Equals("newMail", StringComparison.Ordinal))
								{
									cmd_newMail(dv);
									break;
								}

								if (func.Equals("waveSound", StringComparison.Ordinal))
								{
									cmd_waveSound(dv);
									break;
								}
								if (func.Equals("@hostName", StringComparison.Ordinal))
								{
									cmd_hostName(dv);
									break;
								}
								if (func.Equals("@STARTUP", StringComparison.Ordinal))
								{
									// 起動コマンド送信への応答を受け取った。ポート番号情報等を取得
									cmd_startup(dv);
									break;
								}
								if (func.Equals("STARTUP", StringComparison.Ordinal))
								{
									// サービス再起動通知を受け取った
									cmd_startup(dv);
									// After taking the ports, the sender's address (item 3) and
									// port (item 4) are answered with a startup reply; a missing
									// or non-numeric port (-1) skips the reply.
									int val;
									if ((val = comd.getAsInteger(4, -1)) == -1)
									{
										break;
									}
									_UDPr.sendStartUp(true, comd.get_Item(3), val);
									break;
								}

								// Unknown function names are only logged.
								log("[?][XX] what? \"" + comd.getString(2) + "\"");
								break;
							}
						}
						// Clearing wslp makes the loop poll again at once, since more messages may
						// be queued.
						wslp = false;
						break;
					}
					wslp = false;
				}
				if (wslp)
				{
					try
					{
						Thread.Sleep(250);
					}
					catch
					{
					}
				}
				if (UdpRecv.Debug)
				{
					log("[XX][DEBUG] Looping Now...");
				}
			}
			log("[XX] Exit LOOP");
		}		

		/*
		 * cmd_startup()
		 * 
		 * 起動通知情報
		 */
		private void cmd_startup(StringUtil comd)
		{
			// Handles dv from "@STARTUP" (reply to our startup) or "STARTUP" (the service
			// announcing a restart). Only item 1 is read, e.g. "UDP_PORT_SERV=9000": the prefix is
			// stripped to "SERV=9000", which divides into id "SERV" and port 9000. The while loop
			// runs at most once and is left by break.
			string CDm = "[cmd_startup]";
			try
			{
			log(CDm + KjString.str_Enter);
			while (comd.isStartsWith(1, "UDP_PORT_"))
			{
				KjString work = new KjString(comd.get_Item(1));
				work.substring("UDP_PORT_".Length, true);
				if (!work.Divide("=", null))
				{
					break;
				}
				string id = work.DivFormer;
				if (id == null)
				{
					break;
				}
				int val = -1;
				// Non-numeric ports and ports below 1 are ignored.
				if (!KjString.convToInteger32(work.DivLatter, ref val) || val < 1)
				{
					break;
				}
				if (_log != null)
				{
					log(CDm + "[" + comd.get_Item(0) + "] id=" + id + " port=" + val);
				}
				// Our own port is never overwritten from a remote message.
				if (id.Equals("VIEW", StringComparison.Ordinal))
				{
					break;
				}
				if (id.Equals("SERV", StringComparison.Ordinal))
				{
					_UdpCmd_SERV_PORT = val;
					// Every SERV entry updates the port. Only an '@'-prefixed reply marks startup
					// as answered; a plain restart notice does not stop the receive thread's
					// resends.
					if (comd.get_Item(0)[0] != '@')
					{
						// サービス起動開始通知
						break;
					}
					// 起動コマンド送信への応答
					_UdpCmd_SERV_StartupReplied = true;
					break;
				}
				if (id.Equals("CAPT", StringComparison.Ordinal))
				{
					_UdpCmd_CAPT_PORT = val;
					break;
				}
				break;
			}
			log(CDm + KjString.str_End);
			}
			catch (Exception ex)
			{
				eLog(CDm + ex.ToString());
			}
		}

		/*
		 * RSS再取得要求をGTmail_serviceに通知する
		 *
		 */
		public bool restartRSS_Req(string paramA)
		{
			// A port below 1 means no usable service port, so nothing is queued. A true return
			// only means the command was queued, not that it was delivered.
			if (_UdpCmd_SERV_PORT < 1)
			{
				log("[!][restartRSS_Req]  GTmailサービスのポート設定が異常です! _SVC_Lport=" + _UdpCmd_SERV_PORT);
				return false;
			}
			log("[restartRSS_Req] paramA=" + paramA + " _SVC_Lport=" + _UdpCmd_SERV_PORT);
			_UDPr.putMessage("restartRSS+++" + paramA + "+++", 4, _UdpCmd_SERV_ADDR, _UdpCmd_SERV_PORT);
			return true;
		}

		/*
		 * FileUpdateInfoをGTmail_serviceに通知する
		 *
		 */
		public bool fileUpdateInfo_Req(string paramA)
		{
			string CDm = "[fileUpdateInfo_Req]";
			if (_UdpCmd_SERV_PORT < 1)
			{
				eLog(CDm + " GTmailサービスのポート設定が異常です! _SVC_Lport=" + _UdpCmd_SERV_PORT);
				return false;
			}
			log(CDm + " paramA=" + paramA + " _SVC_Lport=" + _UdpCmd_SERV_PORT);
			// Each reply to this request (cmd_fileUpdateInfo_rep) issues it again, so update
			// notices keep cycling until the service answers "No".
			_UDPr.putMessage("fileUpdateInfo+++" + paramA + "+++", 4, _UdpCmd_SERV_ADDR, _UdpCmd_SERV_PORT);
			return true;
		}

		/*
		 * mailListReq()
		 *
		 * リストアイテム要求をGTmail_serviceに通知する
		 *
		 *	dirId    "<NULL>" - リストのタイトル行の要求
		 *           "noDir"  - １件ずつ表示の初期化(
		 *	subInfo な し  - ヘッダ検索リストのタイトル行要求
		 *           あ り  - ヘッダ検索リストを部分検索
		 */
		public bool mailListReq(string dirId, string subInfo)
		{
			if (_UdpCmd_SERV_PORT < 1)
			{
				log("[!][mailListReq]  GTmailサービスのポート設定が異常です! _SVC_Lport=" + _UdpCmd_SERV_PORT);
				return false;
			}
			log("[mailListReq] dirId=" + dirId + " subInfo=" + subInfo + " _SVC_Lport=" + _UdpCmd_SERV_PORT);

			// Calling again while a request is outstanding acts as a cancel: the flag is cleared
			// and false is returned. Any later reply is then dropped by cmd_mailList_rep. A null
			// dirId also clears the flag.
			if (_reqNow.isTrue || dirId == null)
			{
				_reqNow.setFalse();
				return false;
			}
			_reqNow.setTrue();
			// "+++" is the field separator, so it is escaped inside values; e.g. dirId "a+++b" is
			// sent as "a&TriplePlus;b".
			if (dirId != null && dirId.IndexOf("+++") >= 0)
			{
				dirId = dirId.Replace("+++", "&TriplePlus;");
			}
			if (subInfo != null && subInfo.IndexOf("+++") >= 0)
			{
				subInfo = subInfo.Replace("+++", "&TriplePlus;");
			}
			StringBuilder sb = new StringBuilder(256);
			sb.Append("mailList+++");
			sb.Append(dirId);
			sb.Append("+++");
			// A null subInfo leaves the field out entirely, e.g. "mailList+++inbox+++".
			if (subInfo != null)
			{
				sb.Append(subInfo);
				sb.Append("+++");
			}
			_UDPr.putMessage(sb.ToString(), 4, _UdpCmd_SERV_ADDR, _UdpCmd_SERV_PORT);
			return true;
		}

		/*
		 * [COMD] RSS再取得処理応答
		 *
		 * "+++restartRSS+++file+++(No file),OK/NG+++"
		 */
		private void cmd_restartRSS_rep(StringUtil comd)
		{
			// An NG reply shows a modal message box on the form; any other reply is only logged.
			if (comd.isEquals(1, "NG"))
			{
				MessageBox.Show(_form1, 
					"[!] RSS設定情報の更新処理で、「プロセルピナサービス」がNG応答しました。",
					"Error: Service Error!");
				return;
			}
			log("[cmd_restartRSS_rep] Response OK!");
		}

		/*
		 * sendComm_antiAd()
		 */
		public void sendComm_antiAd(params string[] subCommand)
		{
			try
			{
				// Each argument is followed by "+++"; no arguments gives just "antiAd+++". A null
				// array throws inside the try, and nothing is sent.
				StringBuilder sb = new StringBuilder(256);
				sb.Append("antiAd+++");
				for (int i = 0; i < subCommand.Length; i++)
				{
					sb.Append(subCommand[i]);
					sb.Append("+++");
				}
				_UDPr.putMessage(sb.ToString(), 4, _UdpCmd_SERV_ADDR, _UdpCmd_SERV_PORT);
			}
			catch
			{
			}
		}

		// 応答を受け取った
		public event AntiAdRespEventHandler OnAntiAdRespEventHandler;

		/// <summary>
		/// Runs on the command thread, so the handlers registered for this reply run there too, not
		/// on the UI thread.
		/// </summary>
		private void cmd_antiAd_rep(StringUtil comd)
		{
			CommandReplyEventArgs ev = new CommandReplyEventArgs(comd);
			OnAntiAdResp(ev);
		}

		// アンチ広告の応答イベントハンドラー登録
		public void addEv_OnAntiAdResp(AntiAdRespEventHandler hdr)
		{
			lock (_antiAdRespLocker)
			{
				try
				{
					OnAntiAdRespEventHandler += hdr;
				}
				catch
				{
				}
			}
		}

		// アンチ広告の応答イベントハンドラー解除
		public void remEv_OnAntiAdResp(AntiAdRespEventHandler hdr)
		{
			lock (_antiAdRespLocker)
			{
				try
				{
					OnAntiAdRespEventHandler -= hdr;
				}
				catch
				{
				}
			}
		}

		/*
		 * アンチ広告の応答イベント発生
		 */
		protected void OnAntiAdResp(CommandReplyEventArgs e)
		{
			// The handler list is cleared after one firing, so each subscriber must register again
			// before every request whose reply it wants. Handler exceptions are swallowed.
			lock (_antiAdRespLocker)
			{
				// --- アンチ広告の応答イベント ---
				if (OnAntiAdRespEventHandler == null) return;
				try
				{
					OnAntiAdRespEventHandler(this, e);
				}
				catch
				{
				}
				OnAntiAdRespEventHandler = null;
			}
		}

		/*
		 * sendComm_contentsFilter()
		 */
		public void sendComm_contentsFilter(params string[] mode)
		{
			try
			{
				StringBuilder sb = new StringBuilder(256);
				sb.Append("contentsFilter+++");
				for (int i = 0; i < mode.Length; i++)
				{
					sb.Append(mode[i]);
					sb.Append("+++");
				}
				_UDPr.putMessage(sb.ToString(), 4, _UdpCmd_SERV_ADDR, _UdpCmd_SERV_PORT);
			}
			catch
			{
			}
		}

		// 応答を受け取った
		public event ContentsFilterRespEventHandler OnContentsFilterRespEventHandler;

		private void cmd_contentsFilter_rep(StringUtil comd)
		{
			CommandReplyEventArgs ev = new CommandReplyEventArgs(comd);
			OnContentsFilterResp(ev);
		}

		/*
		 * コンテンツフィルタの応答イベント発生
		 */
		protected void OnContentsFilterResp(CommandReplyEventArgs e)
		{
			// One-shot like OnAntiAdResp: fired once, then cleared, all under its own lock.
			lock (_contentsFilterRespLocker)
			{
				// --- コンテンツフィルタの応答イベント ---
				if (OnContentsFilterRespEventHandler == null) return;
				try
				{
					OnContentsFilterRespEventHandler(this, e);
				}
				catch
				{
				}
				OnContentsFilterRespEventHandler = null;
			}
		}

		// 対象データ応答イベントハンドラー登録
		public void addEv_OnContentsFilterResp(ContentsFilterRespEventHandler hdr)
		{
			lock (_contentsFilterRespLocker)
			{
				OnContentsFilterRespEventHandler += hdr;
			}
		}

		/*
		 * sendComm_ais()
		 */
		public void sendComm_ais(string mode, string kind, string dummyId)
		{
			// Null kind or dummyId leave empty fields but keep every separator, so positions stay
			// fixed; mode "m" with both null gives "ais+++m+++++++++".
			StringBuilder sb = new StringBuilder(128);
			sb.Append("ais+++");
			sb.Append(mode);
			sb.Append("+++");
			if (kind != null)
			{
				sb.Append(kind);
			}
			sb.Append("+++");
			if (dummyId != null)
			{
				sb.Append(dummyId);
			}
			sb.Append("+++");
			_UDPr.putMessage(sb.ToString(), 4, _UdpCmd_SERV_ADDR, _UdpCmd_SERV_PORT);
		}

		public event AisRespEventHandler OnAisRespEventHandler;

		private void cmd_ais_rep(StringUtil comd)
		{
			CommandReplyEventArgs ev = new CommandReplyEventArgs(comd);
			OnAisResp(ev);
		}

		// 応答を受け取った
		public void addEv_OnAisResp(AisRespEventHandler hdr)
		{
			lock (_aisRespLocker)
			{
				OnAisRespEventHandler += hdr;
			}
		}

		/*
		 * AISの対象データ応答イベント発生
		 */
		protected void OnAisResp(CommandReplyEventArgs e)
		{
			// One-shot like the other reply events: the registration list is cleared after one
			// firing.
			lock (_aisRespLocker)
			{
				if (OnAisRespEventHandler == null) return;
				try
				{
					OnAisRespEventHandler(this, e);
				}
				catch
				{
				}
				OnAisRespEventHandler = null;
			}
		}

		/*
		 * [COMD] リストアイテム要求に対する応答
		 *
		 * "NG+++mailList+++(ファイル名),OK/NG+++(ファイル容量)+++"
		 * "OK+++mailList+++(ファイル名),OK/NG+++OK:(件数)+++<NOZLS>"
		 *
		 *	+++mailList+++NG+++(ファイル名),OK/NG+++(ファイル容量)+++
		 */
		private void cmd_mailList_rep(StringUtil comd)
		{
			// A "GOING" progress reply shows the count (item 3) and label (item 2) and extends the
			// form's button click time by 60. Progress replies are ignored once the request is no
			// longer outstanding.
			if (comd.isEquals(1, "GOING"))
			{
				if (_reqNow.isFalse) return;
				_form1.Henrietta.add_wM(comd.getString(3) + "件処理中... (" + comd.getString(2) + ")\r\n");
				_form1.set_btnClickTime(60);
				return;
			}
			if (_reqNow.isFalse)
			{
				log("[cmd_mailList_rep] recv after Cancel. \"" + comd + "\"");
				return;
			}
			if (comd.isEquals(1, "NG"))
			{
				_reqNow.setFalse();
				// An item 3 ending in ":No file)" means the server has no received mail; any other
				// NG is shown as a service error with item 3 as its detail.
				if (comd.isEndsWith(3, ":No file)"))
				{
					_form1.Henrietta.add_wM("\r\n[!] 受信したメールはありません\r\n" + 
						"サーバ識別名称 : \"" + comd.get_Item(2) + "\"\r\n");
				}
				else
				{
					_form1.Henrietta.add_wM("\r\n[!] 一覧を表示できません (サービスがエラーを通知しています)\r\n" +
						"サーバ識別名称 : \"" + comd.get_Item(2) + "\"\r\n" + 
						comd.get_Item(3) + "\r\n");
				}
				_form1.set_mailListReply("NG:" + comd.get_Item(2), -1);
				return;
			}
			// A success reply must name the list file in item 3; an empty name is reported as a
			// failure, with the same NG reply to the form.
			string fL = comd.get_Item(3);
			if (fL == null || fL.Length < 1)
			{
				_reqNow.setFalse();
				_form1.Henrietta.add_wM("一覧を表示できません (2)");
				_form1.set_mailListReply("NG:" + comd.get_Item(2), -1);
				return;
			}
			_reqNow.setFalse();
			// The request counts as done before the form loads the list, so a late duplicate reply
			// is dropped.
			_form1.LoadingKey.setValue(comd.get_Item(2), comd.get_Item(4));
			if (!_form1.set_mailListReply(fL, 0))
			{
				_form1.Henrietta.add_wM("set_mailListReply() returned false!\r\nError: cmd_mailList_rep()");
			}
		}

		/*
		 * sendComm_capture()
		 */
		public void sendComm_capture(string reqId, int devId, string macrofile)
		{
			// Queued to the capture process's port, not the service; the fields are request id,
			// device id and macro file name.
			StringBuilder sb = new StringBuilder(256);
			sb.Append("capture+++");
			sb.Append(reqId);
			sb.Append("+++");
			sb.Append(devId);
			sb.Append("+++");
			sb.Append(macrofile);	// filename
			sb.Append("+++");
			_UDPr.putMessage(sb.ToString(), 4, _UdpCmd_CAPT_ADDR, _UdpCmd_CAPT_PORT);
		}

		/*
		 * captureWakeupReq()
		 */
		public bool captureWakeupReq()
		{
			// returns: true - キューしました / false - 失敗した
			_UDPr.putMessage("wakeup+++RenvoTix+++", 3, _UdpCmd_CAPT_ADDR, _UdpCmd_CAPT_PORT);
			// Always returns true, because the message is only queued here.
			return true;
		}

		/*
		 * captured
		 */
		private void cmd_captured(StringUtil comd)
		{
			// Item 1 is the captured file name.
			_capfile.put_wM(comd.getString(1));
		}

		/*
		 * captureQuit()
		 */
		public bool captureQuit()
		{
			// returns: true - キューしました / false - 失敗した
			_UDPr.putMessage("quit+++RenvoTix+++", 3, _UdpCmd_CAPT_ADDR, _UdpCmd_CAPT_PORT);
			return true;
		}

		/*
		 * cmd_capture_rep()
		 */
		private void cmd_capture_rep(StringUtil comd)
		{
			try
			{
				// If item 4 names an existing file, it is run as a macro with items 0–4 as
				// parameters and its result goes to dlg_cmdCaptureRep_macroExecResult. Otherwise
				// only a 30-second notice with item 3 is shown.
				if (KjFile.Exists(comd.get_Item(4), true))
				{
					int i;
					StringUtil sp = new StringUtil();
					for (i = 0; i < 5; i++)
					{
						sp.add(comd.get_Item(i));
					}
					Downloader d = new Downloader(sp, comd.get_Item(4), 
						_form1.Colors, _form1.PROXY, _form1.Log);
					d.Notice = _form1.DownloadNotice;
					d.mDLG_endNotice = new Downloader.DLG_endNotice(dlg_cmdCaptureRep_macroExecResult);
					d.exec(_form1.BaseDir+"\\downLoad", _form1, _form1);

					return;
				}
				PopupMessage.execBy_DLG(
					_form1, 
					"UsbCamから画像を取得しました。\r\n" + comd.get_Item(3), 
					30,
					PopupMessage.DispMode.NearCenter | PopupMessage.DispMode.NoActive,
					_form1.Colors);
			}
			catch
			{
			}
		}

		/*
		 * dlg_cmdCaptureRep_macroExecResult()
		 */
		private void dlg_cmdCaptureRep_macroExecResult(string macroFile, TorveNix.StringUtil output, int endCode)
		{
			string CDm = "[dlg_cmdCaution_macroExecResult]";
			try
			{
				log(CDm + KjString.str_Enter);
				if (output == null)
				{
					return;
				}

				// End code 2 adds an error heading and 3 a cancel heading. The popup only appears
				// if the resulting text is not null or empty.
				string ret = output.get_connectedValue("\r\n");
				if (endCode == 2)
				{
					ret = "!マクロでエラーが発生しました。\r\n\r\n" + ret;
				}
				else if (endCode == 3)
				{
					ret = "マクロは実行中にキャンセルされました。\r\n\r\n" + ret;
				}

				if (KjString.notNOZLS(ret))
				{
					PopupMessage.execBy_DLG(
						_form1,
						ret,
						30,
						PopupMessage.DispMode.NearCenter | PopupMessage.DispMode.NoActive,
						_form1.Colors);
				}
				log(CDm + ret);
			}
			catch (Exception ex)
			{
				eLog(CDm + ex.ToString());
			}
			return;
		}

		/*
		 * サービス停止要求
		 */
		public bool sendComm_stopServ()
		{
			string CDm = "[sendComm_stopServ]";
			try
			{
				log(CDm + KjString.str_Enter);
				string status;
				// A service that is not running counts as stopped, so true is returned at once.
				ElvaToSetup.get_serviceList("PROSERPINE Service", out status);
				if (!status.Equals("running", StringComparison.Ordinal))
				{
					log(CDm + KjString.str_End + " (status=" + status + ")");
					return true;
				}

				string flg = _form1.BaseDir + "\\STOP-SERV.txt";
				// Any old marker file is deleted first, so only a marker written after this
				// request counts as the service having stopped.
				KjFile.Delete(flg);
				_UDPr.putMessage("STOP-SERV+++", 1, _UdpCmd_SERV_ADDR, _UdpCmd_SERV_PORT);
				Thread.Sleep(1000);
				// After the first 1 s wait, the loop runs for t = 1000, 1500, …, 4500, eight
				// rounds. Each round checks for the marker, then the service status, then resends
				// and waits 500 ms, about 5 seconds in all. It returns false if the service is
				// still running after that.
				for (int t = 1000; t < 5000; t += 500)
				{
					if (KjFile.Exists(flg, true))
					{
						KjFile.Delete(flg);
						log(CDm + KjString.str_End + " (marker detected)");
						return true;
					}
					ElvaToSetup.get_serviceList("PROSERPINE Service", out status);
					if (!status.Equals("running", StringComparison.Ordinal))
					{
						log(CDm + KjString.str_End + " (status=" + status + ")");
						return true;
					}
					_UDPr.putMessage("STOP-SERV+++", 1, _UdpCmd_SERV_ADDR, _UdpCmd_SERV_PORT);
					Thread.Sleep(500);
				}
				log(CDm + KjString.str_End + " (cannot stop)");
				return false;
			}
			catch
			{
			}
			return false;
		}

		/*
		 * cmd_httpReceived()
		 * 
		 */
		private void cmd_httpReceived(StringUtil comd)
		{
			log("[cmd_httpReceived]" + KjString.str_Enter);
			// All work is handed to RenvoTix_udpHttpRcv.
			if (comd == null) 
			{
				return;
			}
			RenvoTix_udpHttpRcv x = new RenvoTix_udpHttpRcv(_form1, comd);
			x.go();
		}

		/*
		 * cmd_fileUpdateInfo_rep()
		 *
		 */
		private void cmd_fileUpdateInfo_rep(TorveNix.StringUtil comd)
		{
			string CDm = "[cmd_fileUpdateInfo_rep]";

			// A "No" reply ends the update cycle, because no new request is sent.
			if (comd.isEquals(1, "No"))
			{
				return;
			}
			// "&amp;" is unescaped last, so a value containing "&amp;triplePlus;" ends as the
			// literal text "&triplePlus;" rather than "+++".
			comd.swap_str("&triplePlus;", "+++");
			comd.swap_str("&tripleComma;", ",,,");
			comd.swap_str("&amp;", "&");

			SSSutil ptrn = null;

			string hapFile = "";
			// The shared configuration is read under its SyncRoot.
			lock (_cfg.SyncRoot) 
			{
				hapFile = _cfg.getValue_ssC("http.access.file", "{{ELVATO_HOME}}\\ctrl\\httpGet.txt");
			}
			// The keyword pattern comes from the line keyed "<item 3>.info" in the access file.
			// With no such line, an empty pattern is used, and kwd is null.
			string gottenLine = KjLog.getValue_wholeLine(hapFile, comd.get_Item(3) + ".info");
			if (gottenLine != null)
			{
				KjString kstr = new KjString(gottenLine); 
				ptrn = kstr.get_elementValue(true, false);
			}
			if (ptrn == null)
			{
				ptrn = new SSSutil();
			}

			/*
			 * keyword要素取得
			 */
			string kwd = ptrn.getV1_nMssC("keyword", null);
			KjString kuw = new KjString(kwd);
			// The keyword may hold quote marks escaped as "&quot;".
			kuw.swap_str("&quot;", '"');
			kwd = kuw.ToString();

			// titleLine-Info
			string title = "【更新されています：" + comd.get_Item(3) + "】";
			string targetfile = comd.get_Item(5);
			// Item 5 is the updated file. If it is missing, a vague title notice is shown for item
			// 4 and the request is re-armed before returning.
			if (!KjFile.Exists(ref targetfile, true))
			{
				title += " ...詳細不明(???) file \"" + targetfile + "\" is NOT found.";
				_form1._TtlLoop.setTitleLoopMessage (
					comd.get_Item(4),	// URL
					title,
					"",
					"titleLoop");

				log(CDm + " Let's Loop. (詳細不明通知)");
				fileUpdateInfo_Req(CDm);
				return;
			}

			string noticeFile = "";
			KjTcpIp.RSSanalyze rss = new KjTcpIp.RSSanalyze(targetfile, _workDir);
			rss.set_log(_log);
			// If the file cannot be read as RSS items, the whole file becomes the notice.
			// Otherwise only items dated from the page's date on and matching the keyword are
			// written to a new file, named in retStrs[0].
			if (!rss.readXmlFile(RSSanalyze.ITEM))
			{
				log(CDm + " ? readXmlFile() " + rss.errorCause);
				noticeFile = targetfile;
			}
			else 
			{
				/*
				 * ページ作成日時で、対象とするRSSを絞る
				 */
				string pdat = cmd_fileUpdateInfo_rep_getDate(comd.get_Item(4));
				// Item 4 serves as the URL in the title notice and as the header file whose Date
				// line is read.
				string[] retStrs = rss.getContents_byFile(_workDir, "RSScontents", pdat, kwd,
					KjTcpIp.RSSanalyze.PUB_DATE, KjTcpIp.RSSanalyze.LINK);

				noticeFile = retStrs[0];
			}


			log(CDm + " Got titleLine=\"" + title + "\" file=\"" + noticeFile + "\"");

			_form1._TtlLoop.setTitleLoopMessage (
				comd.get_Item(4),	// URL
				title,
				noticeFile,
				"titleLoop");
			_form1._TtlLoop.send_updateNoticeMail(noticeFile, comd.get_Item(3), title);
			

			// Looping Now!
			fileUpdateInfo_Req(CDm);
		}

		/*
		 * cmd_fileUpdateInfo_rep_getDate()
		 */
		private string cmd_fileUpdateInfo_rep_getDate(string hdFile)
		{
			// Reads the header file's lines and finds the first one starting with "Date" (ignoring
			// case). Its value is converted to a Y/M/D H:M:S string in local time. Either failure
			// returns an all-asterisk string of the same shape.
			string CDm = "[cmd_fileUpdateInfo_rep_getDate]";
			log(CDm + " Enter. hdFile=\"" + hdFile + "\"");

			KjLog l = new KjLog(hdFile, false);
			StringUtil su = l.readFile_flags(KjLog.rMode.line | KjLog.rMode.Keiro, 0);
			l = null;
			string val = su.get_startsWith_igC("Date", false);
			if (val == null)
			{
				log(CDm + " No 'Date:' in header? Check \"" + hdFile + "\"");
				return "****/**/** **:**:**";
			}

			string lTime = _form1.Util.LocalTime;
			string ret = KjTime.convTime_fromStr_toYMDHMSstr(val, lTime);
			if (ret == null)
			{
				log(CDm + " convTime_fromStr_toYMDHMSstr() Error! str=\"" + val + "\"");
				return "****/**/** **:**:**";
			}

			log(CDm + " Conv OK. " + val + " ==> " + ret);
			return ret;
		}

		/// <summary>
		/// Lets the new-mail popup be posted to the UI thread with BeginInvoke.
		/// </summary>
		private delegate void DLG_cmd_newMail(object eventName, object count);

		/*
		 * cmd_caution()
		 */
		private void cmd_caution(StringUtil comd)
		{
			// The tag includes the subcommand (item 1) only in debug mode.
			string CDm = "";
			try
			{
				if (_form1.DebugNow)
				{
					CDm = "[cmd_caution][" + comd.get_Item(1) + "]";
				}
				log(CDm + KjString.str_Enter);

				if (comd.isEquals(1, "POP3 STOP"))
				{
					// Item 2 is the number of seconds the service's POP3 access has been stalled;
					// the warning stays up for 60 seconds.
					string msg = "!プロセルピナサービスのPOP3アクセスが"+comd.get_Item(2)+"秒間停止しています!\r\nしばらく待っても改善しない場合は、プロセルピナサービスを再起動してください";
					PopupMessage.execBy_DLG(
						_form1,
						msg,
						60,
						PopupMessage.DispMode.Default |
						PopupMessage.DispMode.Movable |
						PopupMessage.DispMode.FormResizable,
						_form1.Colors
						);
					return;
				}

				if (comd.isEquals(1, "POPUP"))
				{
					// Item 2 is the text and item 3 the display seconds, default 10.
					int dispsec = comd.getAsInteger(3, 10);
					KjFormClassNs.PopupMessage.execBy_DLG(
						_form1,
						comd.get_Item(2),
						dispsec,
						KjFormClassNs.PopupMessage.DispMode.Default |
						KjFormClassNs.PopupMessage.DispMode.Movable |
						KjFormClassNs.PopupMessage.DispMode.FormResizable,
						_form1.Colors
						);
					return;
				}

				if (comd.isEquals(1, "MACRO_EXEC"))
				{
					// Items 2 and 3 are the mail file and macro file; the form calls back
					// dlg_cmdCaution_macroExec, which runs the macro on a worker thread.
					_form1.execDlg_p2(new Form1.DLG_p2(dlg_cmdCaution_macroExec),
						comd.get_Item(2), comd.get_Item(3));
					return;
				}

				if (comd.isEquals(1, "0611RC"))
				{
					string msg = "【0611 Ristricted】コンテンツフィルタにより、アクセスはブロックされました。\r\nURL: " +
						comd.get_Item(2);
					PopupMessage.execBy_DLG(
						_form1,
						msg,
						10,
						PopupMessage.DispMode.ActiveWindow |
						PopupMessage.DispMode.EventButton,
						_form1.Colors,
						"コンテンツフィルタについて", _form1.HelpDir + "\\contentsFilter.html");

					return;
				}
				if (comd.isEquals(1, "0611RH"))
				{
					string host = comd.get_Item(2);
					// Repeat notices for a host are held back for 300 seconds from its last shown
					// popup. A held-back repeat does not refresh the time: a popup at t, a repeat
					// at t+120 s is skipped, and a repeat at t+400 s is shown and restarts the 300
					// seconds.
					if (c0611RH.Contains(host))
					{
						long diff = KjTime.getDiff_tik2sec((long)c0611RH[host]);
						if (diff < 300)
						{
							log(CDm + " Exists: " + host);
							return;
						}
						try
						{
							c0611RH.Remove(host);
						}
						catch
						{
						}
					}
					string msg = "【0611 Ristricted】コンテンツフィルタにより、アクセスが制限されているホストです。\r\nHOST: " + host;
					PopupMessage.execBy_DLG(
						_form1,
						msg,
						10,
						PopupMessage.DispMode.ActiveWindow |
						PopupMessage.DispMode.EventButton,
						_form1.Colors,
						"コンテンツフィルタについて", _form1.HelpDir + "\\contentsFilter.html");

					try
					{
						c0611RH.Add(host, KjTime.Now);
					}
					catch
					{
					}
					return;
				}

				// Unknown subcommands are logged with a dump of the whole message.
				eLog(CDm + " UnknownCommand");
				comd.dump(_log, CDm);
				return;

			}
			catch
			{
			}
		}

		/*
		 * dlg_cmdCaution_macroExec()
		 */
		private void dlg_cmdCaution_macroExec(object mailfile, object macrofile)
		{
			try
			{
				// Moves the file checks and macro start off the caller onto a Threader worker,
				// passing the two file names as its parameters.
				TorveNix.Threader.X x = new TorveNix.Threader.X(cmd_caution_macroExec_th);
				TorveNix.Threader th = new TorveNix.Threader(x, mailfile, macrofile);
				th.go();
			}
			catch
			{
			}
		}

		/*
		 * cmd_caution_macroExec_th()
		 *
		 * 0:filename of ElvaTo  1:filename of MACRO
		 */
		private void cmd_caution_macroExec_th(object[] prm)
		{
			try
			{
				// prm[0] is the mail file and prm[1] the macro file, as strings.
				string mailfile  = prm[0] as string;
				string macrofile = prm[1] as string;

				if (!KjFile.Exists(ref mailfile, true))
				{
					PopupMessage.execBy_DLG(
						_form1, 
						"!Mail Not Found: " + mailfile, 
						15,
						PopupMessage.DispMode.NotEasyIdleTimer,
						_form1.Colors);
					return;
				}
				if (!KjFile.Exists(ref macrofile, true))
				{
					// A macro named "None" (any case) means no macro is wanted, so nothing is
					// shown.
					if (macrofile.Equals("None", StringComparison.OrdinalIgnoreCase))
					{
						return;
					}
					PopupMessage.execBy_DLG(
						_form1, 
						"!指定されたマクロがありません: " + macrofile, 
						30,
						PopupMessage.DispMode.NotEasyIdleTimer,
						_form1.Colors);
					return;
				}

				StringUtil sp = new StringUtil();
				// The mail file is the macro's only parameter; the result arrives in
				// dlg_cmdCaution_macroExecResult.
				sp.add(mailfile);
				Downloader d = new Downloader(sp, macrofile, 
					_form1.Colors, _form1.PROXY, _form1.Log);
				d.Notice = _form1.DownloadNotice;
				d.mDLG_endNotice = new Downloader.DLG_endNotice(dlg_cmdCaution_macroExecResult);
				d.exec(_form1.BaseDir+"\\downLoad", _form1, _form1);
			}
			catch
			{
			}
		}

		/*
		 * dlg_cmdCaution_macroExecResult()
		 */
		private void dlg_cmdCaution_macroExecResult(string macroFile, TorveNix.StringUtil output, int endCode)
		{
			string CDm = "[dlg_cmdCaution_macroExecResult]";
			try
			{

				log(CDm + KjString.str_Enter);
				if (output == null)
				{
					return;
				}

				string ret = output.get_connectedValue("\r\n");
				// Trims ASCII, ideographic and no-break spaces and line breaks, so output that is
				// only whitespace, with end code 0, gives no popup.
				ret = ret.Trim(new char[] { ' ', '\t', '\u3000', '\u00A0', '\r', '\n' });
				if (endCode == 2)
				{
					ret = "!マクロでエラーが発生しました。\r\n\r\n" + ret;
				}
				else if (endCode == 3)
				{
					ret = "マクロは実行中にキャンセルされました。\r\n\r\n" + ret;
				}

				if (KjString.notNOZLS(ret))
				{
					PopupMessage.execBy_DLG(
						_form1,
						ret,
						30,
						PopupMessage.DispMode.NearCenter | PopupMessage.DispMode.NoActive,
						_form1.Colors);
				}
				log(CDm + ret);
			}
			catch (Exception ex)
			{
				eLog(CDm + ex.ToString());
			}
			return;

		}

		/*
		 * cmd_newMail()
		 */
		private void cmd_newMail(StringUtil comd)
		{
			try
			{
				// 着信音
				string wav;
				// 通常の着信音のファイル名
				wav = _cfg.getValue_wM("RenvoTix.wav.newMail", _form1.Colors.ChimeCopy);
				// 特別の着信音
				wav = _cfg.getValue_wM("RenvoTix.wav.newMail."+comd.get_Item(1), wav);
				if (KjFile.Exists(ref wav, true))
				{
					_form1.Colors.playSound(wav, true);
				}

				if (!_form1.NewMailPopup)
				{
					return;
				}

				// This runs on the command thread, so the popup is posted to the form's thread and
				// not waited for.
				_form1.BeginInvoke(new DLG_cmd_newMail(dlg_cmd_newMail), 
					comd.get_Item(1), comd.get_Item(2));
			}
			catch (Exception ex)
			{
				eLog("[cmd_newMail]" + ex.ToString());
			}
		}

		/*
		 * dlg_cmd_newMail()
		 */
		private void dlg_cmd_newMail(object eventName, object count)
		{

			// Places the popup 40 pixels above and left of the main form, shown for 4 seconds.
			int __left = _form1.Left - 40;
			int __top  = _form1.Top  - 40;

			PopupMessage pm = new PopupMessage(__left, __top,
				"新しいメールが「" + (string)eventName + "」にあります。\r\n" +
				 "(検出件数=" + (string)count + ")",
				4,
				_form1.Colors);
			pm.TopLevel = true;

			if (_form1.NewMailPopup)
			{
				// Ticking the box turns new-mail popups off through newMailEndEv.
				pm.useCheckBox("以降はこのポップアップを表示しない");
				KjFormClassNs.PopupMessage.DispEndEventHandler hdr;
				hdr = new KjFormClassNs.PopupMessage.DispEndEventHandler(newMailEndEv);
				pm.addEv_OnDispEnd(hdr);
			}

			// --- ここでは待たない ---
			pm.Show();
			return;
		}

		private void newMailEndEv(object o, DispEndEventArgs e)
		{
			if (e.Checked)
			{
				_form1.NewMailPopup = false;
			}
		}

		/*
		 * cmd_waveSound()
		 */
		private void cmd_waveSound(StringUtil comd)
		{
			string fileN = comd.getString(1);
			if (!KjFile.Exists(ref fileN, true))
			{
				log("[cmd_waveSound] No file. \"" + fileN + "\"");
				return;
			}
			_form1.Colors.playSound(fileN, true);
		}

		/*
		 * cmd_hostName()
		 * 
		 */
		private void cmd_hostName(StringUtil comd)
		{
			// Item 1 selects the action: "URL" opens the URL in a web app, and the macro kinds run
			// cmd_callbackMacro. Anything else is a host access, with scheme (item 1), host (item
			// 2) and port (item 3).
			if (comd.isEquals(1, "URL"))
			{
				cmd_hostName_URL(comd);
				return;
			}

			if (comd.isEquals(1, "CBM") || comd.isEquals(1, "CST"))
			{
				cmd_callbackMacro(comd);
				return;
			}

			if (comd.isEquals(1, "REDIR"))
			{
				cmd_callbackMacro(comd);
				return;
			}

			if (comd.isEquals(1, "ReqHdrEdit"))
			{
				cmd_callbackMacro(comd);
				return;

			}

			while (_hostNames.Length > 512)
			{
				_hostNames.getTop(true);
			}
			bool omitPort = true;
			if (comd.isEquals(1, "https") && comd.isEquals(3, "443"))
			{
				omitPort = false;
			} 
			else if (comd.isEquals(1, "http") && comd.isEquals(3, "80"))
			{
				omitPort = false;
			}
			string url = comd.get_Item(1) + "://" + comd.get_Item(2);
			if (omitPort)
			{
				url += ":" + comd.get_Item(3) + "/";
			}
			else
			{
				url += "/";
			}

			if (DispHostRealTime)
			{
				_form1.Henrietta.add_wM(url + "\r\n");
			}
			// Recorded with the current time of day, for disp_hostName.
			_hostNames.add_wM(KjTime.hmsmTime(), url);

		}

		/*
		 * cmd_hostName_URL_check()
		 * ----
		 * 通知済みのURLをチェック
		 * ----
		 * [ent] url: 検索URL
		 * [ret] true:通知済み
		 */
		private bool cmd_hostName_URL_check(string url)
		{
			// Callers must hold _noticedUrl_locker. Returns true only for a URL noticed less than
			// 4000 ms ago, and refreshes its time, so a stream of related requests keeps the entry
			// alive. Stale entries are removed.
			string CDm = "[cmd_hostName_URL_check]";
			try
			{
				// ---- 通知済チェック ----
				if (_noticedUrl.Length < 1)
				{
					// 通知済URLが無い
					return false;
				}
				int idx;
				if (!_noticedUrl.getIndex_byString_nM(url, out idx))
				{
					// "url"は通知済みではない
					return false;
				}
				long ti = _noticedUrl.getLong_nM(idx);
				if (ti < 1)
				{
					// データがおかしい?値が取れない
					return false;
				}
				if (KjTime.getDiff_tik2msec(ti) > 4000)
				{
					// 通知済みだが、４秒以上経過しているので期限切れ
					_noticedUrl.delete_nM(idx);
					return false;
				}
				// 通知済み、４秒以内なのでtureとする
				_noticedUrl.replaceLongByIndex_nM(idx, KjTime.Now);
				return true;
			}
			catch (Exception ex)
			{
				eLog(CDm + ex.ToString());
			}
			return false;
		}

		/*
		 * cmd_hostName_URL()
		 * 
		 */
		private void cmd_hostName_URL(TorveNix.StringUtil comd)
		{
			string CDm = "[cmd_hostName_URL]";
			try
			{
				if (_form1.DebugNow)
				{
					log(CDm + " Checking URL=" + comd.get_Item(2) + " Referer=" + comd.get_Item(4));
				}

				lock (_noticedUrl_locker)
				{
					// After more than 8000 ms without a notice the list is replaced, so every URL
					// may be notified again.
					if (_noticedUrl_accTicks > 0 && KjTime.getDiff_tik2msec(_noticedUrl_accTicks) > 8000)
					{
						// [RT-130] 久しぶりなのでもう一度通知しても良い
						_noticedUrl = new LSutil();
						if (_form1.DebugNow)
						{
							log(CDm + " _noticedUrl newly created");
						}
					}
				}
				_noticedUrl_accTicks = KjTime.Now;

				// ---- 通知済チェック ----
				bool isNoticed = false;
				lock (_noticedUrl_locker)
				{
					// The referer (item 4) is checked first, then the URL (item 2). A request that
					// follows a just-notified page is therefore not notified again; for example, a
					// page noticed at t and a request with that page as referer at t+1 s is
					// skipped.
					isNoticed = cmd_hostName_URL_check(comd.get_Item(4));
					if (!isNoticed) 
					{
						// Try 検索(Refererの確認は済)
						isNoticed = cmd_hostName_URL_check(comd.get_Item(2));
					}
					if (isNoticed)
					{
						return;
					}
					// 通知する場合は、通知済みを登録する
					_noticedUrl.put_nM(KjTime.Now, comd.get_Item(2));
				}

				// 以下はUI(APIHook)に向けての通知
				string rep;
				// The URL maps to a web app key and the user agent (item 3) to the app keys it
				// belongs to. If the requesting agent already belongs to the URL's app, nothing is
				// done; otherwise the URL is opened in that app.
				string appK = _form1.Colors.plMngr.HstRel.get_webAppKey(comd.get_Item(2), out rep);
				int uaid = _form1.Colors.plMngr.AppInf.get_userAgentId(comd.get_Item(3));
				string[] appKeys = _form1.Colors.plMngr.AppInf.get_AppKeys_byUaid(uaid);
				if (appKeys == null)
				{
					if (_form1.DebugNow)
					{
						log(CDm + " No appkeys for UAID=" + uaid + ", UA=" + comd.get_Item(3));
					}
					return;
				}
				for (int i = 0; i < appKeys.Length; i++)
				{
					if (appK.Equals(appKeys[i], StringComparison.Ordinal))
					{
						if (_form1.DebugNow)
						{
							log(CDm + " No Action. appkey=" + appK + " uaid=" + uaid + " UA=" + comd.get_Item(3));
						}
						return;
					}
				}
				string[] apps = {appK,};
				if (!_form1.Colors.execWeb_byAppkeys(comd.get_Item(2), apps))
				{
					if (_form1.DebugNow)
					{
						log(CDm + " execWeb_byAppkeys() returned false");
					}
				}
				if (_form1.DebugNow)
				{
					log(CDm + KjString.str_End);
				}
				return;
			}
			catch
			{
			}
		}

		/*
		 * cmd_callbackMacro()
		 */
		private void cmd_callbackMacro(StringUtil comd)
		{
			string CDm = "[cmd_callbackMacro]";
			try
			{
				if (_form1.DebugNow)
				{
					log(CDm + KjString.str_Enter + ", macro=" + comd.get_Item(2));
				}

				// The whole message is passed as the macro's parameters; item 2 is the macro file.
				Downloader d = new Downloader(
					comd,
					comd.get_Item(2),	// macro
					_form1.Colors,
					_form1.PROXY, 
					_log
					);
				
				d.Notice = _form1.DownloadNotice;
				d.mDLG_endNotice = new Downloader.DLG_endNotice(dlg_cmd_callbackMacroResult);
				d.exec(_form1.BaseDir + "\\downLoad", _form1, _form1);

				if (_form1.DebugNow)
				{
					log(CDm + KjString.str_End);
				}
			}
			catch
			{
			}
		}

		/*
		 * dlg_cmd_callbackMacroResult()
		 * 
		 */
		private void dlg_cmd_callbackMacroResult(string macroFile, StringUtil output, int endCode)
		{
			string CDm = "[dlg_cmd_callbackMacroResult]";
			try
			{
				if (_form1.DebugNow)
				{
					log(CDm + KjString.str_Enter + ", endCode=" + endCode);
				}

				string warn;
				// End code 2 is an execution error shown for 30 seconds; code 3 is a cancel shown
				// for 8. Both also set the download notice.
				if (endCode == 2)
				{
					warn = "!Exec Error: " + macroFile;
					PopupMessage.execBy_DLG(
						_form1,
						warn,
						30,
						PopupMessage.DispMode.NotEasyIdleTimer,
						_form1.Colors);

					_form1.DownloadNotice.Value = warn;
					if (_form1.DebugNow)
					{
						log(CDm + KjString.str_End + ", " + warn);
					}
					return;
				}
				if (endCode == 3)
				{
					warn = "Exec Canceled: " + macroFile;
					PopupMessage.execBy_DLG(
						_form1,
						warn,
						8,
						PopupMessage.DispMode.NotEasyIdleTimer,
						_form1.Colors);

					_form1.DownloadNotice.Value = warn;
					if (_form1.DebugNow)
					{
						log(CDm + KjString.str_End + ", " + warn);
					}
					return;
				}

				KjString kout = new KjString(output.get_connectedValue(KjString.CrLf));
				kout.Trim(null, KjString.SpCrLfChars);
				// Output that is empty after trimming only updates the download notice.
				if (kout.NOZLS)
				{
					warn = "End: " + macroFile;
					_form1.DownloadNotice.Value = warn;
					if (_form1.DebugNow)
					{
						log(CDm + KjString.str_End + ", " + warn);
					}
					return;
				}

				int waitsec = 15;
				// Breakable block. Output starting with '#' may carry the display seconds before
				// its first ';'. If that parses, the rest becomes the message. A parse failure
				// keeps the whole text, with the seconds left at 15 unless the parse already wrote
				// a value. A value below 3 becomes 5, and the whole text is kept.
				while (kout.get_Item(0) == '#')
				{
					if (!kout.Divide(";", null) || kout.isNOZLS_divFormer || kout.isNOZLS_divLatter ||
						!KjString.convToInteger32(kout.DivFormer, ref waitsec))
					{
						break;
					}
					if (waitsec < 3)
					{
						waitsec = 5;
						break;
					}
					kout.useLatter();
					break;
				}

				PopupMessage.execBy_DLG(
					_form1,
					kout.String,
					waitsec,
					PopupMessage.DispMode.Default,
					_form1.Colors);
				if (_form1.DebugNow)
				{
					log(CDm + KjString.str_End + ", " + kout.String);
				}
			}
			catch (Exception ex)
			{
				eLog(CDm + ex.ToString());
			}

		}

		/*
		 * disp_hostName()
		 */
		public bool disp_hostName(bool disp)
		{
			string uri = null;

			// An empty list returns false whether displaying or clearing.
			if (_hostNames.Length < 1)
			{
				return false; // データが無いので表示できない
			}

			if (!disp)
			{
				// 消去(初期化)
				_hostNames.deleteALL_wM();
				// Clearing also tells the service to clear its own host list.
				_UDPr.putMessage("hostName+++clear+++", 
					4, _UdpCmd_SERV_ADDR, _UdpCmd_SERV_PORT);
				return true;
			}

			log("[disp_hostName] Creating Form3...");
			StringBuilder disp_str = new StringBuilder(512);
			// The list is walked under its SyncRoot with fetchNext, one time/URL pair per line,
			// until the null index is returned.
			lock (_hostNames.SyncRoot)
			{
				StringUtil prev = null;
				int cnt = -1;
				for (StringUtil curr = _hostNames;
					curr != null; curr = prev)
				{
					int time;
					if ((time = curr.fetchNext(ref cnt, ref uri, ref prev)) == curr.NullIndex)
					{
						break;
					}
					disp_str.Append(KjTime.hmsmTimeString(time));
					disp_str.Append("  ");
					disp_str.Append(uri);
					disp_str.Append("\r\n");
				}
			}

			// Non-modal text window placed 10 pixels inside the main form's corner.
			Form3 f3 = new Form3(_form1.Left+10, _form1.Top+10, _form1, true, false);
			f3.set_displayText(disp_str.ToString(), "HTTP Host Access List", false);
			f3.setDispMode_browserButton(false, false);
			f3.TopLevel = true;

			log("[disp_hostName] Let's Show Form3...");
			f3.Show();
			return true;
		}

		/*
		 * イベント通知の間隔を変更通知
		 */
		public void sendComm_changeInterval(string server_id, int val, string unit, string kind)
		{
			StringBuilder sb = new StringBuilder(256);
			sb.Append("changeInterval+++");
			sb.Append(server_id);
			sb.Append("+++");
			sb.Append(val);
			sb.Append("+++");
			sb.Append(unit);
			sb.Append("+++");
			// Kind "3" is sent as POP3 and "4" as IMAP4; anything else is sent as given. ("srv",
			// 10, "min", "3") gives "changeInterval+++srv+++10+++min+++POP3+++".
			if (kind.Equals("3"))
			{
				sb.Append("POP3");
			}
			else if (kind.Equals("4"))
			{
				sb.Append("IMAP4");
			}
			else
			{
				sb.Append(kind);
			}
			sb.Append("+++");
			_UDPr.putMessage(sb.ToString(), 4, _UdpCmd_SERV_ADDR, _UdpCmd_SERV_PORT);
		}

		/// <summary>
		/// The three reply delegates share one signature; each serves one of the one-shot reply
		/// events above.
		/// </summary>
		public delegate void AisRespEventHandler(object sender, CommandReplyEventArgs e);
		public delegate void AntiAdRespEventHandler(object sender, CommandReplyEventArgs e);
		public delegate void ContentsFilterRespEventHandler(object sender, CommandReplyEventArgs e);

	}
}
