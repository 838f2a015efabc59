/*
 * Runs an ICMP ping on a background thread and reports the outcome as a popup over the base form.
 * ping checks the input and hands off to ping_th through a Threader. When the process has elevated
 * privileges, ping_th pings directly with KjPing. Otherwise it writes a request file into the work
 * directory, starts proserpineIcmp.exe with that file's path, and polls for a ".out" reply whose
 * result, ErrorInfo and IcmpInfo values decide the message. Form1 supplies the log, the work and
 * help directories, the colours and the debug flag.
 */
using System;
using System.Windows.Forms;

using TorveNix;
using KjTcpIp;
using KjFormClassNs;

namespace RenvoTix
{
	/// <summary>
	/// ICMP ping：root（管理者権限）実行ファイルproserpineIcmp.exeの実行に必要なIPC資料を生成して実行する。
	/// </summary>

	public class execIcmpPing
	{
		private Form1 _f1;
		private Form _baseForm;
		private DbgLog _log;
//------------------------------------------------------------------------------

		private void log (string str)
		{
			// Without a log on the form, logging is skipped silently.
			if (this._log == null) {
				return;
			}
			_log.wLog("[execIcmpPing]" + str);
		}
//------------------------------------------------------------------------------

		private void eLog (string str)
		{
			if (this._log == null) {
				return;
			}
			_log.wLog("[!][execIcmpPing]" + str);
		}
//------------------------------------------------------------------------------

		public execIcmpPing (Form1 f1, Form baseform)
		{
			this._f1 = f1;
			this._baseForm = baseform;
			this._log = f1.Log;
		}
//------------------------------------------------------------------------------

		/// <summary>
		/// ping（ICMP） を実行する
		/// </summary>
		/// <param name="host">FQDNか IPアドレス</param>
		/// <param name="waitMsec">待ち時間(ミリ秒)</param>
		/// <remarks>コール直後に戻る。コールは「メインスレッド」で行うこと。 </remarks>

		public void ping (string host, int waitMsec)
		{
			try {
				if (string.IsNullOrEmpty (host)) {
					return;
				}
				// Zero or negative waits become 2500 ms.
				if (waitMsec < 1) {
					waitMsec = 2500;
				}
				// The call returns at once and ping_th does the work; the argument order host,
				// waitMsec must match the reads of prm[0] and prm[1] in ping_th.
				Threader th = new Threader (ping_th, 
																		host,
																		waitMsec);
				th.go();
			} catch {}
		}

//------------------------------------------------------------------------------
		/// <summary>
		/// 別Thread
		/// </summary>
		/// <param name="prm"></param>

		private void ping_th (params object[] prm)
		{
			string PN = "[ping_th]";
			try {
				// Entry and exit are logged only while the form is in debug mode.
				if (_f1.DebugNow) {
					log( PN + KjString.str_Enter);
				}

				string result_str;
				string host = prm[0] as string;
				if (string.IsNullOrEmpty(host)) {
					eLog (PN + " ? host");
					return;
				}
				// prm[1] is unboxed straight to int, so ping has to pass an int here.
				int waitMsec = (int)prm[1];
				log (PN + " host=" + host + " waitMsec=" + waitMsec + " ElvaToSetup.isElevatedPrivileges=" + ElvaToSetup.isElevatedPrivileges);

				//----- 特権あり、ipc不要！

				if (ElvaToSetup.isElevatedPrivileges) {
					// With privileges the ping runs in this process, and no request or reply file
					// is used.
					KjPing kPing = new KjPing(host, _log);
					kPing.ping (waitMsec);

					// A null result means the ping failed, and errorMessage is shown instead.
					if (kPing.result != null) {
						PopupMessage.execBy_DLG(_baseForm, 
																		"[OK] " + kPing.result,
																		20,
																		PopupMessage.DispMode.Always,
																		_f1.Colors);
					} else {
						string errTitle = null;
						string errURL = null;
						string errMsg = kPing.errorMessage;
						// Destination Unreachable (type 3) links to the error-code help page and
						// shows the ICMP code.
						if (kPing.ResultType == 3) {	//other見ることねぇかも
							errTitle = "[エラーコード詳細]";
							errURL = _f1.HelpDir + @"\icmpPingErrorCode.html";
							errMsg = "Destination Unreachable(Type=3) 宛先到達不能\r\n Code=" + kPing.ResultCode;
						}
						PopupMessage.execBy_DLG(_baseForm, 
																		"![NG] " + errMsg,
																		20,
																		PopupMessage.DispMode.Always,
																		_f1.Colors,
																		errTitle,
																		errURL);
					}
					kPing.Dispose();  
				} else {

					//----- 特権なし。ipc……。

					result_str = KjString.FilenameCharsConvert (KjTime.convTicksToString (-1, ""), 2);
					string constrF = _f1.WorkDir + @"\ping " 
														+ KjString.FilenameCharsConvert (host, 2)
														+ " " + result_str + ".tmp";
					KjLog outLog = new KjLog(constrF, false);
					// The file is rewritten with two lines, host: "<host>" and waitMsec: <n>, and
					// its path is passed to the helper below.
					outLog.writeText_openAfresh (null, true);
					outLog.writeText_one ("host: \"" + host + "\"");
					outLog.writeText_one ("waitMsec: " + waitMsec);
					outLog.Close();

					//----- ping/アプリケーション実行

					string appFile = KjDir.AssemblyDir + @"\proserpineIcmp.exe";
					// The helper gets the request file path quoted and is not waited for; -999
					// means no wait.
					result_str = KjGoProcess.Run2(appFile,
														"\"" + outLog.FileName + "\"", false,
														_f1.WorkDir,
														-999);	//待たない。
					// A launch failure comes back as text that starts with NG_PREFIX, and it is
					// shown as-is.
					if (result_str.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
						PopupMessage.execBy_DLG(_baseForm, 
																		result_str,
																		20,
																		PopupMessage.DispMode.Always,
																		_f1.Colors);
						return;
					}

					//----- 実行結果待ち。

					waitMsec += 500;
					// waitMsec was raised by 500 before this loop; e.g. 2500 becomes 3000, which
					// gives up to 12 checks 250 ms apart.
					while (waitMsec > 0) {
						// The helper's reply is expected in the request file name with ".out"
						// appended.
						if (KjFile.Exists(constrF + ".out", true)) {
							break;
						}
						System.Threading.Thread.Sleep(250);
						waitMsec -= 250;
					}
					// The reply file is checked again because the loop also ends when the time
					// runs out.
					if (KjFile.Exists(constrF + ".out", true) == false) {
						PopupMessage.execBy_DLG(_baseForm, 
																		"! proserpineIcmp.exe Timeout",
																		20,
																		PopupMessage.DispMode.Always,
																		_f1.Colors);
						return;
					}
					KjLog resultLog = new KjLog(constrF + ".out", false);
					// The reply file is read with a wait of 0, and a null read is reported as an
					// empty reply.
					StringUtil fb = resultLog.readFile_flags (KjLog.rMode.RMEMPTY, 0);
					if (fb == null) {
						PopupMessage.execBy_DLG(_baseForm, 
																		"! proserpineIcmp.exe Empty Reply",
																		20,
																		PopupMessage.DispMode.Always,
																		_f1.Colors);
						return;
					}

					//----- 結果を調べる

					result_str = fb.getValue_igC("result", null);
					if (result_str == null) {
						PopupMessage.execBy_DLG(_baseForm, 
																		"! proserpineIcmp.exe Error, 'result:' NotFound",
																		20,
																		PopupMessage.DispMode.Always,
																		_f1.Colors);
						return;
					}

					// Any result other than OK, case ignored, is shown with its ErrorInfo; "E3:"
					// entries get the error-code help link.
					if (!result_str.Equals("OK", StringComparison.OrdinalIgnoreCase)) {
						string errTitle = null;
						string errURL = null;
						// When ErrorInfo is absent, the result text itself becomes the message.
						string errMsg = fb.getValue_igC("ErrorInfo", result_str);
						if (errMsg.StartsWith("E3:", StringComparison.Ordinal)) {	//other見ることねぇかも
							errTitle = "[エラーコード詳細]";
							errURL = _f1.HelpDir + @"\icmpPingErrorCode.html";
						}
						PopupMessage.execBy_DLG(_baseForm, 
																		"![NG] " + errMsg,
																		20,
																		PopupMessage.DispMode.Always,
																		_f1.Colors,
																		errTitle,
																		errURL);
						return;
					} else {
						// On OK, the IcmpInfo value is the popup text.
						string result0 = fb.getValue_igC("IcmpInfo", null);
						PopupMessage.execBy_DLG(_baseForm, 
																	result0,
																	20,
																	PopupMessage.DispMode.Always,
																	_f1.Colors);
					}
				}
			
				if (_f1.DebugNow) {
					log( PN + KjString.str_End);
				}
			} catch (Exception e) {
				// An exception ends the thread with a log entry only, and no popup is shown.
				this.eLog (PN + e.ToString());
			}
		}
	} // end of class execIcmpPing
} // end of namespace
