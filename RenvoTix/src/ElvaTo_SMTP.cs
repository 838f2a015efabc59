/*
 * Runs a background mail loop: for each smtp.dir line of ElvaTo.cfg it first generates *.mail.txt
 * files from the AutosendList rules and converts queued *.mail.txt files through createMail_txREAL
 * with the "z_txt" extension, then connects to that line's SMTP server, authenticates and sends
 * every *.mail.z_txt file found. Sent files get a .sent extension, and failed ones are copied to a
 * sendError file and deleted. Between passes the thread waits up to 15 seconds, waking early when
 * another thread raises SMTP_SEND or sets the terminate order. The same object keeps the server
 * list tables, an XML export, a per-server info log, a registry-seeded stop list, template
 * read/write helpers and a diagnostic send test that runs on the loop thread.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

using TorveNix;
using KjFormClassNs;
using SecBase;

namespace RenvoTix
{
	public class ElvaTo_SMTP
	{
		/// <summary>
		/// Shared abort flag: the loop tests it between steps, and every KjSmtp created here
		/// receives it, so one set_terminate call stops both the loop and any conversion or session
		/// in progress.
		/// </summary>
		private MonitoredInt _terminateOrder = new MonitoredInt(false); //On 内部スレッド用アボートフラグ

		/// <summary>
		/// 15000 ms between passes; the wait loop sleeps in 300 ms steps, so a full wait is 50
		/// steps unless it is cut short.
		/// </summary>
		private int _waitMsec = 1000 * 15;

		/// <summary>
		/// Wake-up counter raised from outside the loop; a positive value ends the inter-pass wait
		/// at once, and send_mails subtracts the number of files it found, clamped to 0..0xffff.
		/// </summary>
		public MonitoredInt SMTP_SEND = new MonitoredInt( 0 ); //送信命令フラグ

		private Form1 _form1;
		private StringUtil _cfg;
		private registryFile _reg;
		private DbgLog _log;
		/// <summary>
		/// Handed to every KjSmtp as SmtpStatus and read back through Status().
		/// </summary>
		private MonitoredString _smtpStatus = new MonitoredString( null );

		private String _baseDir;
		private String _workDir;


		/// <summary>
		/// Becomes true only after Thread_mailSend has left its loop, so callers can poll
		/// isTerminated() after set_terminate().
		/// </summary>
		private bool _terminated = false;

		//スレッド
		private System.Threading.Thread _trd1;

		/// <summary>
		/// The thread is started before _MessEx, sendTest, _SmtpInfo and the stop list are created;
		/// Thread_mailSend sleeps two seconds before its first use of any of them.
		/// </summary>
		public ElvaTo_SMTP(Form1 form1)
		{
			this._form1 = form1;
			this._cfg = form1.get_cfg();
			this._reg = form1.get_Reg();
			this._log = form1.Log;
			this._baseDir = this._form1.BaseDir;
			this._workDir = this._form1.WorkDir;

			//スレッドの初期化
			this._trd1 = new System.Threading.Thread(new System.Threading.ThreadStart(this.Thread_mailSend));
			if (this._trd1 != null) {
				this._trd1.IsBackground = true;
				this._trd1.Start();
			}
			this._MessEx = new StringUtil( null, 0 );
			this.sendTest = new MonitoredString( null );
			this._SmtpInfo = new SSSutil();
			this.stopList_init();
		}

		/// <summary>
		/// Normal log lines carry the "[Send]" prefix; with no log object the call does nothing.
		/// </summary>
		private void log(String str)
		{
			if (this._log == null) {
				return;
			}
			this._log.wLog("[Send]" + str);
		}
		/// <summary>
		/// Error lines carry "[!][Send]", and the exception text goes on a second line only when ex
		/// is given.
		/// </summary>
		private void eLog(String str, Exception ex)
		{
			if (this._log == null) {
				return;
			}
			this._log.wLog("[!][Send]" + str);
			if (ex != null) {
				this._log.wLog("[!][Send] Exception Inf:" + ex.ToString());
			}
		}
		#region スレッド
		/// <summary>
		/// Besides raising the flag, this writes terminate.txt in the work directory, which is the
		/// path each KjSmtp gets as terminateSignal.
		/// </summary>
		public void set_terminate()
		{
			this._terminateOrder.setTrue();

			//ベース側の監視用ファイルを作る
			KjLog kjl = new KjLog(this._workDir + "\\terminate.txt", true);
			kjl.setTrunc(true);
		}
		public bool isTerminated()
		{
			return this._terminated;
		}
		/// <summary>
		/// Clears the terminate flag on entry, so a set_terminate issued before the thread reaches
		/// this point is undone. Each pass works through every configured directory, create first
		/// and then send, then handles a pending send-test request and waits.
		/// </summary>
		public void Thread_mailSend()
		{
			String pwho = "[Thread_mailSend]";
			int newindex;
			String arg_fname;
			StringUtil dirs = null;
			int continuousCount__AccessEmpty = 0;
			this._terminated = false;
			this._terminateOrder.setFalse();
			System.Threading.Thread.Sleep(2000);
			this.log(pwho + " Enter Loop...");
			while (this._terminateOrder.isFalse) {
				// Returns a copy of the cached smtp.dir list unless set_smtpListIsChanged or a
				// failed read has asked for a reread.
				dirs = this.get_smtpDir_fromConfig(false);
				int bosu = dirs.Length;
				for (newindex = 0; newindex < bosu; newindex++) {
					try {
						// A failure in the conversion step is logged and the send step for the
						// same directory still runs, so files converted in earlier passes are not
						// held back.
						this.create_txREAL(dirs.get_Item(newindex));
					} catch (Exception ex) {
						this.eLog(pwho + " ? create_txREAL()", ex);
					}
					if (this._terminateOrder.isTrue) {
						break;
					}
					this.send_mails(dirs.get_Item(newindex));
					System.Threading.Thread.Sleep(100);
					if (this._terminateOrder.isTrue) {
						break;
					}
				}
				if (this._terminateOrder.isTrue) {
					break;
				}
				// A send-test request is placed here by sendTest_commandHelp_setParam on another
				// thread; it runs on this thread, and sendTest_commandHelp clears the slot on each
				// of its return paths.
				arg_fname = this.sendTest.Value;
				if (arg_fname != null) {
					this.sendTest_commandHelp(arg_fname);
				}
				// looptime stays 0 only when SMTP_SEND was already positive before the first
				// sleep; any real wait resets the count of back-to-back passes.
				int looptime = 0;
				while (looptime < this._waitMsec) {
					if ((this.SMTP_SEND.Value > 0) || this._terminateOrder.isTrue) {
						break;
					}
					System.Threading.Thread.Sleep(300);
					looptime += 300;
					continuousCount__AccessEmpty = 0;
				}
				if (this._terminateOrder.isTrue) {
					break;
				}
				// Counts passes that started with no wait at all. If SMTP_SEND stays at, say, 1
				// while no files are found, nothing lowers it and passes run back to back; after
				// 201 such passes it is lowered by one (to 0 here), a 2-second pause follows, and
				// normal 15-second waits resume.
				if (looptime == 0) {
					continuousCount__AccessEmpty++;
					if (continuousCount__AccessEmpty > 200) {
						continuousCount__AccessEmpty = 0;
						int xxx = this.SMTP_SEND.addAndRead(-1, 0, 99999);
						log(pwho + " SMTP_SEND Unmatch resolving route, cd=" + xxx);
						System.Threading.Thread.Sleep(2000);
					}
				}
				System.Threading.Thread.Sleep(100);
				this.log(pwho + " Looping...");
			}
			this._terminated = true;
		}
		/// <summary>
		/// Returns every status line collected by the KjSmtp sessions, or null if reading throws.
		/// </summary>
		public String[] Status()
		{
			try {
				return this._smtpStatus.readALL();
			} catch {

			}
			return null;
		}
		#endregion
		#region SMTPの送信
		/// <summary>
		/// dir_config is "directory ; key=value ..."; only the text before the first ';' is used
		/// here, trimmed of spaces, tabs and quotes. Returns false on a format error or when no
		/// *.mail.txt exists, and true after the list has been processed. Autosend generation runs
		/// first so its new files are converted in the same pass.
		/// </summary>
		private bool create_txREAL(String dir_config)
		{
			String pwho = "[create_txREAL]";

			if (this._form1.DebugNow) {
				this.log(pwho + KjString.str_Enter);
			}
			//入力
			KjString s = new KjString( dir_config );
			if (!s.Divide(";", null)) {
				this.eLog(pwho + " format error(1), \"" + dir_config + "\" ", null);
				return false;
			}
			String dir = s.DivFormer;
			KjString s_dir = new KjString( dir );
			s_dir.Trim(null, new char[] { ' ', '\t', '"' });
			if (s_dir.NOZLS) {
				this.eLog(pwho + " format error(2), \"" + dir_config + "\" ", null);
				return false;
			}
			pwho = pwho + "[" + s_dir.String + "]";

			this.autosend_createMailTxt(s_dir.String);

			StringUtil al = KjDir.get_fileList(s_dir.String, "*.mail.txt", 1);
			if (al.Length < 1) {
				return false;
			}
			this.log(pwho + "found " + al.Length + " files (*.mail.txt)");
			
			// This KjSmtp has no server or port; this method only calls createMail_txREAL and
			// sendFile_getErrorMessage on it and never connects.
			KjTcpIp.KjSmtp smtp = new KjTcpIp.KjSmtp(null, -1, this._workDir,
					this._terminateOrder);
			smtp.SmtpStatus = this._smtpStatus;
			smtp.Log = this._log;
			smtp.terminateSignal = this._workDir + "\\terminate.txt";
			smtp.pgpInfo = this._form1._PGPusers.get_pgpInfo();

			String text_fname;
			String sendFName_att;
			String arg_fname;
			while (true) {
				// getTop(true) takes entries off the list, so the loop ends when the list is
				// empty.
				dir = al.getTop(true);
				if (dir == null) {
					break;
				}
				// The form gets code 2 around each conversion and 0 again afterwards.
				this._form1.setSignal_sending(null, 2);
				this.log(pwho + " Let's convert \"" + dir + "\"");
				// A negative result is a failure code that sendFile_getErrorMessage turns into
				// text; on success text_fname names the converted file.
				int eee = smtp.createMail_txREAL(dir, "z_txt",
						out text_fname, out sendFName_att, 
						ref this._terminateOrder);
				this.log(pwho + " \"" + dir + "\" ==> \""
						+ text_fname + "\" retc=" + eee);
				this._form1.setSignal_sending(null, 0);
				// On failure the source lines are copied into a file whose extension is swapped to
				// "sendError", with an "// Error:" line at the smallest index, and the source is
				// deleted so the next pass does not retry it.
				if (eee < 0) {
					String str_err = smtp.sendFile_getErrorMessage(eee);
					KjLog tmplog = new KjLog(dir, false);
					StringUtil su = tmplog.readFile_flags(KjLog.rMode.FILE_TEXT
							| KjLog.rMode.RM_SS_RETAIN
							| KjLog.rMode.SORT_OFF,
							0);
					//ランタイムエラーをメールファイルに書き出す
					su.putByMinIndex("// Error: \"" + str_err + "\" (" + dir + ")");
					//エラー用メールファイル新規作成
					arg_fname = KjFile.createFilename_swapExtension(dir, "sendError");
					tmplog = new KjLog(arg_fname, false);
					tmplog.writeText_openAfresh( "UTF-8", true );
					tmplog.writeText_sequencial( su );
					tmplog.Close();
					System.Threading.Thread.Sleep(10);
					KjFile.Delete(dir);
					this.SmtpErrorSound(dir_config);
				} else {
					// Maps the new Message-ID to the converted file; after a successful send,
					// send_mails_inside moves that entry to the .sent name through changeFilename.
					this._form1._SendId.setSendId(smtp.MessageID, text_fname);
				}
			}
			if (this._form1.DebugNow) {
				this.log(pwho + KjString.str_End);
			}
			return true;
		}
		/// <summary>
		/// Prefers the encrypted TsilDnesotua.enc list, decrypted while the mutex from
		/// KjLog.UseMutex is held (waiting up to 3000 ms). If that file is absent or cannot be
		/// decrypted, AutosendList.txt is copied to a .tmp file, read from the copy in descending
		/// order ignoring case, and the copy is deleted. Returns null when neither source gives
		/// data.
		/// </summary>
		private StringUtil get_decodedAutosendlistFile(String dir)
		{
			String fileNm = dir + "\\TsilDnesotua";
			String fileNmTmp = fileNm + ".tmp";
			String fileNmEnc = fileNm + ".enc";
			// Removes any .tmp left from an earlier call before the copy is attempted.
			KjFile.Delete(fileNmTmp);
			if (KjFile.Exists(fileNmEnc, true)) {
				System.Threading.Mutex mu = KjLog.UseMutex(fileNmEnc, 3000);
				StringUtil sda = EncDec.DecryptTextFile(fileNmEnc, "AUTOSEND_LIST_KEY_PLACEHOLDER");
				KjLog.FreeMutex(mu);
				if (sda != null) {
					return sda;
				}
				this.eLog("[get_decodedAutosendlistFile] DecodeできないTsilDnesotua.encファイル " + fileNmEnc, null);
			}
			// copyFileAtoB gives a non-null result on success; a null result means there is no
			// plain list and the method returns null.
			if (KjFile.copyFileAtoB(dir + "\\AutosendList.txt", fileNmTmp, true)
					!= null) {
				KjLog lg = new KjLog(fileNmTmp, false);
				StringUtil su = lg.readFile_flags(
						KjLog.rMode.SORT_DESCEND_IGC | KjLog.rMode.SORT_ON
						| KjLog.rMode.FILE_TEXT
						| KjLog.rMode.RM_SS_RETAIN
						| KjLog.rMode.RM_LINECOMMENT_OFF, 3000);
				KjFile.Delete(fileNmTmp);
				return su;
			}
			return null;
		}
		/// <summary>
		/// Each list line is "extension pattern ; template file ; target directory", fields 0, 1
		/// and 2, with the target defaulting to dir. For each file in the target matching the
		/// pattern, the filled-in template is written as an Autosend_*.mail.txt into dir and
		/// recorded in mailCreateList. Returns "OK:" after the list, or null when there is no list.
		/// </summary>
		private String autosend_createMailTxt(String dir)
		{
			String pwho = "[autosend_createMailTxt][" + dir + "]";

			if (this._form1.DebugNow) {
				this.log(pwho + KjString.str_Enter);
			}

			String line;
			StringUtil listdt;

			//ファイルAutosendList.txt から読込む
			listdt = this.get_decodedAutosendlistFile( dir );
			// No list file (or an unreadable one) means nothing to generate; this is not logged as
			// an error.
			if (listdt == null) {
				if (this._form1.DebugNow) {
					this.log(pwho + KjString.str_End);
				}
				return null;
			}
			while (true) {
				line = listdt.getTop(true);
				if (line == null) {
					break;
				}
				if (this._form1.DebugNow) {
					this.log(pwho + line);
				}
				KjString ks = new KjString(line);
				//ダブル引用符で括られた部分を取出す（取出した部分は、後で元の場所に戻される）
				SSSutil sss = new SSSutil();
				// Quoted sections are swapped for placeholders before splitting, so a ';' inside
				// quotes does not split a field; each field is restored with
				// embracingReplacer_reverse before use.
				ks.embracingReplacer('"', '"', false, ref sss,
						"__QUOTED__");
				StringUtil spS2 = ks.split(";", 256,
						true, false);
				// This loop has no exit at its end: it repeats the same rule until one of its
				// checks breaks, normally when get_fileList finds no more matching files in the
				// target directory.
				while (spS2 != null) {
					KjString ks_instruction = new KjString(spS2.get_Item(1));
					ks_instruction.embracingReplacer_reverse(sss);
					//復元後、ダブル引用符を取外す。
					ks_instruction.Trim(null, new char[] { '"' });
					if (ks_instruction.NOZLS) {
						break;
					}
					// A missing template file ends this rule with a log entry; the next list line
					// is still processed.
					if (!KjFile.Exists(ks_instruction.String, true)) {
						this.eLog(pwho + " NotFound \"" + ks_instruction.String + "\"", null);
						break;
					}
					KjString ks_send_fextension = new KjString(spS2.get_Item(0));
					ks_send_fextension.embracingReplacer_reverse(sss);
					ks_send_fextension.Trim(null, new char[] { '"' });
					if (ks_send_fextension.NOZLS) {
						break;
					}
					String fextension = ks_send_fextension.Trim(false, "_",
							new char[] { '*', '.' });
					KjString targetDir = new KjString(spS2.get_Item(2));
					targetDir.embracingReplacer_reverse(sss);
					targetDir.Trim(null, new char[] { '"' });
					if (targetDir.NOZLS) {
						targetDir.String = dir;
					}
					//拡張子フィルタに一致したファイルを探す
					StringUtil alist = KjDir.get_fileList(targetDir.String, ks_send_fextension.String, 1);
					// No matching files ends the rule. After the files have been handled, this is
					// the usual way out of the enclosing loop.
					if (alist.Length < 1) {
						break;
					}
					this.log(pwho + " found " + alist.Length + " file(s)");

					String toList;
					// The third argument is true, so To: addresses that are not on the Autosend
					// list are dropped.
					String outXmail_mailTmpl = this.templateFile_read(ks_instruction.String, out toList, true);
					if (outXmail_mailTmpl == null) {
						break;
					}
					// A template error is shown as a popup and ends processing of this line.
					if (outXmail_mailTmpl.StartsWith("NG:")) {
						PopupMessage.execBy_DLG(this._form1, "!Autosendでエラーです。\r\n"
							+ outXmail_mailTmpl,
							30, PopupMessage.DispMode.REPLACE_OR_NOTHING,
							this._form1.Colors);
						break;
					}

					while (true) { //目的ディレクトリのファイル繰返し
						//１ファイル送信
						line = alist.getTop(true);	//ファイル名
						if (line == null) {
							break;
						}
						this.log(pwho + " " + line + " の .mail.txt を作成しますよ...");

						String con = outXmail_mailTmpl;

						String[] fInf = KjFile.get_fInfStrings(line);
						// fInf holds directory, base name and extension, as used throughout this
						// file, so the attachment name is the file's own "base.ext".
						String filenameOnMail = fInf[1] + "." + fInf[2];

						// The {{LOCAL_FILE}} path is the matched file's name with its extension
						// replaced by the pattern-derived extension plus ".send"; a null result
						// ends this rule.
						String fname_local = KjFile.changeExtension(line,
								fextension + ".send");
						if (fname_local == null) {
							break;
						}

						con = con.Replace("{{LOCAL_FILE}}", fname_local);
						con = con.Replace("{{FILENAME}}", filenameOnMail);

						//Autosend_[YYYYMMDD]_[HHMMSS]_xxxx_00001.mail.txt
						KjLog kjlg = new KjLog(dir, "Autosend_[YYYYMMDD]_[HHMMSS]_" + fextension, 0, "mail.txt");
						kjlg.writeText_openAfresh("UTF-8", true);
						kjlg.writeText_one(con);
						kjlg.Close();

						this.log(pwho + " " + kjlg.FileName + " 作成");

						// The memo is recorded with the mail file name, the attachment name as
						// subject, the accepted To list and "(*)" as sender.
						this.create_autosend_memo( kjlg.FileName, 
								filenameOnMail, toList, "(*)");
					}//ファイルの繰返し
				} //spS2
			}
			if (this._form1.DebugNow) {
				this.log(pwho + KjString.str_End);
			}

			return "OK:";
		}
		/// <summary>
		/// テンプレートファイルを読込み、To:/Cc:/Bcc: をアドレス帳とAutosendリストで
		/// 検証したヘッダと本文を返す
		/// </summary>
		/// <param name="file">テンプレートファイル（.encなら暗号化ファイル）</param>
		/// <param name="toList">有効なTo:アドレスの一覧</param>
		/// <param name="autosend_only">true: To:はAutosendリストのアドレスのみ</param>
		/// <returns>メール本文、-OR- NG: で始まるエラーメッセージ</returns>
		private String templateFile_read(String file, out String toList, bool autosend_only)
		{
			// Any NG: result also writes a .status file next to the template through
			// readTemplate_status, so the outcome can be seen without the log.
			String pwho = "[templateFile_read]";
			String str = null;
			this.log(pwho + KjString.str_Enter + ", " + file);
			StringUtil lines = null;
			// The ".enc" suffix test ignores case; such templates are decrypted with the same key
			// templateFile_write uses when it encrypts non-.txt templates.
			if (KjString.EndsWith_igC(file, ".enc")) {
				lines = EncDec.DecryptTextFile(file, "TEMPLATE_KEY_PLACEHOLDER");
			} else {
				KjLog lg = new KjLog(file, false);
				lines = lg.readFile_flags(KjLog.rMode.FILE_TEXT, 0);
			}
			// toList is set before the first return so the out parameter is assigned on every
			// path, including the error returns.
			toList = "";
			if (lines == null) {
				str = "File \"" + file + "\" not found -or- read error";
				this.readTemplate_status(file, false, str);
				this.eLog(pwho + str, null);
				return "NG:" + str;
			}
			String toLine = lines.getMultiLine_igC("To", true, null, true);
			if (toLine == null) {
				str = "To: not found in " + file;
				this.readTemplate_status(file, false, str);
				this.eLog(pwho + str, null);
				lines.dump(this._log, pwho);
				return "NG:" + str;
			}
			SSSutil toAddrs = KjTcpIp.MailAnalyze.get_CcAddress(toLine, this._log);
			if ((toAddrs == null) || (toAddrs.Length < 1)) {
				str = " To: NotFound in " + file;
				this.readTemplate_status(file, false, str);
				this.eLog(pwho + str, null);
				return "NG:" + str;
			}
			KjDataSet addressBook = new KjDataSet(this._form1.AddressBook);
			StringUtil su = toAddrs.Su0;
			StringUtil next = null;
			int pos = -1;
			int idx;
			// fetchNext walks the address table while delete_nM removes the current row. A To
			// address survives only if it is in the address book and either appears on the
			// Autosend list or autosend_only is false. For example, with autosend_only true, an
			// address that is in the book but not listed is dropped.
			for (; su != null; su = next) {
				idx = su.fetchNext(ref pos, ref str, ref next);
				if (idx == su.NullIndex) {
					break;
				}
				if (addressBook.getRowIndexIfEquals(0, "addr", str, true) < 0) {
					toAddrs.delete_nM(idx);
					this.log(pwho + " " + str + "はAddressBookに無い");
				} else if (this._form1.AutoSend.isListed(str)) {
					this.log(pwho + " " + str + "はAutosendアドレス");
				} else if (autosend_only) {
					toAddrs.delete_nM(idx);
					this.log(pwho + " " + str + "はAutosendリストに無い");
				} else {
					this.log(pwho + " " + str + "はAutosend以外だが許容");
				}
			}
			// If filtering removed every To address, the template is refused, even though the To:
			// header itself was present.
			if (toAddrs.Length < 1) {
				str = "No valid  To: address in " + file;
				this.readTemplate_status(file, false, str);
				this.eLog(pwho + str, null);
				return "NG:" + str;
			}
			// Cc and Bcc are filtered more strictly than To: each address must be both in the
			// address book and on the Autosend list whatever autosend_only is. A missing header or
			// an empty result gives null, and that header is left out.
			SSSutil ccAddrs = this.templateFile_filterAddress(
					lines.getMultiLine_igC("Cc", true, null, true), "[Cc] ", addressBook, pwho);
			SSSutil bccAddrs = this.templateFile_filterAddress(
					lines.getMultiLine_igC("Bcc", true, null, true), "[Bcc] ", addressBook, pwho);

			StringBuilder sb = new StringBuilder(256);
			StringBuilder sbTo = new StringBuilder(128);
			// Only To addresses go into toList, joined with ", "; Cc and Bcc are written to the
			// headers but not listed.
			this.templateFile_appendAddress(sb, toAddrs, "To: ", sbTo);
			toList = sbTo.ToString();
			if (ccAddrs != null) {
				this.templateFile_appendAddress(sb, ccAddrs, "Cc: ", null);
			}
			if (bccAddrs != null) {
				this.templateFile_appendAddress(sb, bccAddrs, "Bcc: ", null);
			}
			// After the rebuilt address headers, each line still held in lines is appended with
			// CRLF endings.
			while (true) {
				str = lines.getTop(true);
				if (str == null) {
					break;
				}
				sb.Append(str);
				sb.Append("\r\n");
			}
			this.readTemplate_status(file, true, "Read " + file);
			this.log(pwho + KjString.str_End);
			return sb.ToString();
		}
		//Cc:/Bcc: のアドレスをアドレス帳とAutosendリストで絞込む。残らなければ null
		private SSSutil templateFile_filterAddress(String line, String tag,
				KjDataSet addressBook, String pwho)
		{
			// Returns null for a missing header line or when MailAnalyze finds no addresses, as
			// well as when nothing survives the filter.
			if (line == null) {
				return null;
			}
			SSSutil addrs = KjTcpIp.MailAnalyze.get_CcAddress(line, this._log);
			if (addrs == null) {
				return null;
			}
			StringUtil su = addrs.Su0;
			StringUtil next = null;
			int pos = -1;
			String addr = null;
			for (; su != null; su = next) {
				int idx = su.fetchNext(ref pos, ref addr, ref next);
				if (idx == su.NullIndex) {
					break;
				}
				if (addressBook.getRowIndexIfEquals(0, "addr", addr, true) < 0) {
					addrs.delete_nM(idx);
					this.log(pwho + tag + addr + "はAddressBookに無い");
				} else if (this._form1.AutoSend.isListed(addr)) {
					this.log(pwho + tag + addr + "は有効アドレス");
				} else {
					addrs.delete_nM(idx);
					this.log(pwho + tag + addr + "はAutosendリストに無い");
				}
			}
			if (addrs.Length < 1) {
				return null;
			}
			return addrs;
		}
		//アドレスのヘッダ行を書く。names が null でなければアドレスを列挙して返す
		private void templateFile_appendAddress(StringBuilder sb, SSSutil addrs,
				String head, StringBuilder names)
		{
			// Each row is {address, display name}. The first row starts with head, and later rows
			// follow ",\r\n " so the header continues on an indented line. For example, two rows
			// give "To: <a@x> (Name1),\r\n <b@y> (Name2)\r\n". A name made only of letters,
			// digits, '_', '-' and '.' is written as is; any other name goes through
			// encodeToB64encoding with UTF-8.
			int count = 0;
			while (true) {
				String[] one = addrs.getTop_nM(true);
				if (one == null) {
					break;
				}
				if (count != 0) {
					sb.Append(",\r\n ");
				} else {
					sb.Append(head);
				}
				sb.Append("<");
				sb.Append(one[0]);
				sb.Append("> (");
				if (names != null) {
					if (names.Length > 0) {
						names.Append(", ");
					}
					names.Append(one[0]);
				}
				if (EncDec.isAZaz09ASCII(one[1], new char[] { '_', '-', '.' })) {
					sb.Append(one[1]);
				} else {
					sb.Append(EncDec.encodeToB64encoding(one[1], "UTF-8"));
				}
				sb.Append(")");
				count++;
			}
			// The closing CRLF is written only when at least one address was added, so an empty
			// table adds nothing.
			if (count > 0) {
				sb.Append("\r\n");
			}
		}
		/// <summary>
		/// テンプレートファイルから配信メールを作る
		/// ・テンプレートファイルの To: などを取込む
		/// ・autosend_only が有効なら、To: はAutosendリストにあるアドレスのみ
		/// ・Cc:とかBcc:も適用
		///
		/// .statusファイルを作る都合上、templateFileへのフルパスが必要
		/// </summary>
		/// <param name="templateFile">template.txt へのフルパス</param>
		/// <param name="targetFile">添付するファイル名</param>
		/// <param name="autosend_only">true:autosendリストのみ</param>
		/// <param name="filenameOnMail">添付ファイル名</param>
		/// <param name="subject">subjectのデフォールト値</param>
		/// <param name="subjEnc">件名のエンコード</param>
		/// <param name="dir">.mail.txtの作成先</param>
		/// <param name="smtp_id">dir が null のとき使うSMTPサーバID</param>
		/// <returns>作成したファイル名、-OR- NG: で始まるエラーメッセージ</returns>
		public String templateFile_createMail(
				String templateFile, String targetFile,
				bool autosend_only,
				String filenameOnMail, String subject,
				String subjEnc, String dir, int smtp_id)
		{
			// Every failure, including an exception, comes back as a string starting with "NG:",
			// so callers must test the prefix instead of catching exceptions.
			String pwho = "[templateFile_createMail][" + dir + "]";
			String rtn;
			try {
				this.log(pwho + KjString.str_Enter);
				// With no dir, the smtp.dir line whose id element equals smtp_id supplies the
				// directory: the part before ';', trimmed of spaces, tabs, full-width and no-break
				// spaces, and quotes. If no id matches, dir stays null.
				if (dir == null) {
					StringUtil dirs = this.get_smtpDir_fromConfig(false);
					while (dirs != null) {
						String line = dirs.getTop(true);
						if (line == null) {
							break;
						}
						KjString ks = new KjString(line);
						SSSutil sss = ks.get_elementValue(true, false);
						int vid = sss.getV1int_nM("id", -1);
						if (vid == smtp_id) {
							ks.useFormer(';');
							ks.Trim(null, new char[] { ' ', '\t', '\u3000', '\u00A0', '"' });
							dir = ks.String;
							break;
						}
					}
				}
				if (!KjDir.Exists(dir, false)) {
					rtn = "NG:" + pwho + "No Dir, " + dir;
					return rtn;
				}
				// targetFile is passed by ref, so the path placed into {{LOCAL_FILE}} is whatever
				// Exists leaves in it.
				if (!KjFile.Exists(ref targetFile, true)) {
					rtn = "NG:" + pwho + "FileNotFound, " + targetFile;
					return rtn;
				}
				String[] fInf = KjFile.get_fInfStrings(targetFile);
				// The content type guessed from the extension fills {{AUTO_CTYPE}}, which
				// templateFile_write puts in when no usable type was given.
				String ctype = KjTcpIp.MailAnalyze.getContentType_byExtension(fInf[2], null);

				String outXmail_mailTmpl;
				String toList;

				outXmail_mailTmpl = this.templateFile_read(templateFile, out toList, autosend_only);

				if (outXmail_mailTmpl == null) {
					rtn = "NG:" + pwho + "No Template, " + templateFile;
					return rtn;
				}
				if (outXmail_mailTmpl.StartsWith("NG:")) {
					rtn = outXmail_mailTmpl;
					return rtn;
				}
				// The attachment name is defaulted before the subject so the subject default can
				// use it. For example, targetFile "C:\d\report.pdf" with no name and no subject
				// fills both {{FILENAME}} and {{SUBJECT}} with "report.pdf".
				if (KjString.isNOZLS(filenameOnMail)) {
					filenameOnMail = fInf[1] + "." + fInf[2];
				}
				outXmail_mailTmpl =  outXmail_mailTmpl.Replace("{{LOCAL_FILE}}", targetFile);
				outXmail_mailTmpl = outXmail_mailTmpl.Replace("{{AUTO_CTYPE}}", ctype);
				outXmail_mailTmpl = outXmail_mailTmpl.Replace("{{FILENAME}}", filenameOnMail);
				if (KjString.isNOZLS(subject)) {
					subject = filenameOnMail;
				}
				if (KjString.isNOZLS(subjEnc)) {
					subjEnc = "UTF-8";
				}
				outXmail_mailTmpl = outXmail_mailTmpl.Replace("{{SUBJECT}}", subject);
				outXmail_mailTmpl = outXmail_mailTmpl.Replace("{{SUBJECT_ENC}}", subjEnc);
				// The result is a TmplMail_*.mail.txt in an SMTP directory; the loop's next
				// create_txREAL pass for that directory converts and queues it.
				KjLog lg = new KjLog(dir, 
						"TmplMail_[YYYYMMDD]_[HHMMSS]_" + fInf[1] + "_" + fInf[2],
						0, "mail.txt");
				lg.writeText_openAfresh("UTF-8", true);
				lg.writeText_one(outXmail_mailTmpl);
				lg.Close();
				this.log(pwho + " " + lg.FileName + " 作成");

				this.create_autosend_memo(lg.FileName, subject, toList, "(*)");

				this.log(pwho + KjString.str_End);
				rtn = lg.FileName;
			} catch (Exception ex) {
				rtn = "NG:" + pwho + ex.ToString();
			}
			return rtn;
		}
		/// <summary>
		/// The status file sits next to the template: "x.txt" becomes "x.status", while "x.enc"
		/// becomes "x.enc.status". It holds "OK:" or "NG:" and then the dated message; if the file
		/// cannot be opened the status is skipped without notice.
		/// </summary>
		private void readTemplate_status(String templFile, bool isOk, String status)
		{
			KjString ks = new KjString(templFile);
			if (ks.EndsWith_igC(".txt")) {
				ks.trimTail(4, "", true);
			}
			ks.append(".status");
			KjLog lg = new KjLog(ks.String, true);
			if (!(lg.writeText_openAfresh("UTF-8", true))) {
				return;
			}
			if (isOk) {
				lg.writeText_one("OK:");
			} else {
				lg.writeText_one("NG:");
			}
			lg.writeText_one_withDate(status, "");
			lg.Close();
		}

		#region templateFile_write
		/// <summary>
		/// 添付送信用のテンプレートファイルを書込む。
		/// cType が無効なら automaticに決まる「{{AUTO_CTYPE}}」を使用する
		/// </summary>
		/// <param name="destFile"></param>
		/// <param name="cType"></param>
		/// <param name="time_jst"></param>
		/// <param name="mail_to_addr"></param>
		/// <param name="mail_to_jname"></param>
		/// <param name="mail_to_jname_cset"></param>
		/// <param name="mail_from_addr"></param>
		/// <param name="mail_from_jname"></param>
		/// <param name="mail_from_jname_cset"></param>
		/// <returns>"NG:" 付きのエラー文、-OR-
		/// 正常時は「destファイル名」か「destfileの暗号化ファイル名」</returns>
		public String templateFile_write( String destFile, String cType,
			String time_jst, 
			String mail_to_addr, String mail_to_jname, String mail_to_jname_cset,
			String mail_from_addr, String mail_from_jname, String mail_from_jname_cset)
		{
			// Returns destFile for a .txt destination, the encrypted file's name for any other
			// extension, or an "NG:" string on failure or exception.
			String rtn;
			try {
				// Keywords in the destination path are expanded before it is split into directory,
				// base name and extension.
				destFile = KjLog.convert_Keywords(destFile);

				String[] fInf = KjFile.get_fInfStrings(destFile);
				if (!KjDir.Exists(fInf[0], true)) {
					rtn = "NG:? destFile: " + destFile;
					return rtn;
				}

				// A type is used only if it contains '/' after its first character; otherwise the
				// token is written. For example, " text/plain " is trimmed to "text/plain", while
				// "/plain" (slash at index 0) or "plain" fall back to {{AUTO_CTYPE}}.
				if (KjString.isNOZLS(cType)) {
					cType = "{{AUTO_CTYPE}}";
				} else {
					if (cType.IndexOf('/') < 1) {
						cType = "{{AUTO_CTYPE}}";
					} else {
						cType = cType.Trim( ' ', '\t', '\u3000', '.', '/', '*', '?', '"', '\'', '|');
						if (KjString.isNOZLS(cType)) {
							cType = "{{AUTO_CTYPE}}";
						}
					}
				}

				// The template is first written to the destination with "_tmp" appended to the
				// extension, for example "tmpl.enc_tmp", and becomes the final file only at the
				// end.
				KjLog lg = new KjLog(false, fInf[0], fInf[1], fInf[2] + "_tmp");
				if (!(lg.writeText_openAfresh("UTF-8", true))) {
					rtn = "NG:? destFile: " + destFile;
					return rtn;
				}
				// The ##ElvaTo.CMD## lines are directives, not headers. The {{...}} tokens are
				// filled in by templateFile_createMail.
				lg.writeText_one("##ElvaTo.CMD##DATE " + time_jst);
				lg.writeText_one("##ElvaTo.CMD##ID");
				lg.writeText_one("##ElvaTo.CMD##Attachment as=\"" + cType
					+ "\" file=\"{{LOCAL_FILE}}\" cType-rfc2231=false cDisposition-rfc2231=true  "
					+ "filename=\"{{FILENAME}}\" filename-encType=\"UTF-8\"");
				lg.writeText_one("MIME-Version: 1.0");
				lg.writeText_one(this._form1.const_X_Mailer);
				lg.writeText_one(this._form1.const_User_Agent);
				lg.writeText_one("Subject: {{SUBJECT}}");
				lg.writeText_one("X-Subject-encoding: {{SUBJECT_ENC}}");

				String t;
				if (mail_to_jname != null) {
					mail_to_jname = mail_to_jname.Trim(' ', '\t', '\u3000');
					if (mail_to_jname.Length < 1) {
						mail_to_jname = null;
					}
				}
				//To:の名前部分
				if ((mail_to_jname != null) && !EncDec.isAZaz09ASCII(mail_to_jname, new char[] { ' ' })) {
					t = EncDec.encodeToB64encoding(mail_to_jname, mail_to_jname_cset);
					if (KjString.isNOZLS(t)) {
						mail_to_jname = EncDec.encodeToB64encoding(mail_to_jname, "UTF-8");
					} else {
						mail_to_jname = t;
					}
				}
				if (KjString.isNOZLS(mail_to_jname)) {
					lg.writeText_one("To: " + mail_to_addr);
				} else {
					lg.writeText_one("To: " + mail_to_addr + " (" + mail_to_jname + ")");
				}

				if (mail_from_jname != null) {
					mail_from_jname = mail_from_jname.Trim(' ', '\t', '\u3000');
					if (mail_from_jname.Length < 1) {
						mail_from_jname = null;
					}
				}
				//From:の名前部分
				if ((mail_from_jname != null) && !EncDec.isAZaz09ASCII(mail_from_jname, new char[] { ' ' })) {
					t = EncDec.encodeToB64encoding(mail_from_jname, mail_from_jname_cset);
					if (KjString.isNOZLS(t)) {
						mail_from_jname = EncDec.encodeToB64encoding(mail_from_jname, "UTF-8");
					} else {
						mail_from_jname = t;
					}
				}
				if (KjString.isNOZLS(mail_from_jname)) {
					lg.writeText_one("From: " + mail_from_addr);
				} else {
					lg.writeText_one("From: " + mail_from_addr + " ("
							+ mail_from_jname + ")");
				}

				lg.writeText_one("");
				lg.writeText_one("(Simple attachment)");
				lg.Close();

				String tmpName = lg.FileName;
				// A .txt destination is kept as plain text: the _tmp file goes back under its real
				// extension and destFile is returned.
				if (fInf[2].Equals("txt", StringComparison.OrdinalIgnoreCase)) {
					KjFile.changeExtension(tmpName, fInf[2]);
					rtn = destFile;
					return rtn;
				}
				//txt 以外は暗号化して保存する
				String encName = fInf[0] + "\\" + fInf[1] + "." + fInf[2];
				KjFile.Delete(encName);
				EncDec.EncryptFile(tmpName, encName, "TEMPLATE_KEY_PLACEHOLDER", null);
				if (!this._form1.DebugNow) {
					KjFile.Delete(tmpName);
				}
				rtn = encName;
			} catch (Exception ex) {
				rtn = "NG:" + ex.ToString();
			}
			return rtn;
		}
		#endregion templateFile_write
		/// <summary>
		/// メールファイルのメタ情報を mailCreateList.txt に追記する
		/// </summary>
		/// <param name="mailtxt_fname">メールファイル名</param>
		/// <param name="subject">件名</param>
		/// <param name="toAddr">宛先アドレス</param>
		/// <param name="fromAddr">差出人</param>
		public void create_autosend_memo(String mailtxt_fname, String subject, String toAddr,
				String fromAddr)
		{
			// The mail file is recorded under its .pending name: "X.mail.txt" becomes "X.pending".
			// Other names are recorded unchanged.
			String pwho = "[create_autosend_memo]";

			String fname;
			fname= mailtxt_fname;
			{
				KjString ks = new KjString(fname);
				fname = ".mail.txt";
				if (ks.EndsWith_ssC(fname)) {
					ks.trimTail(fname.Length, null, true);
					ks.append(".pending");
				}
				fname = ks.String;
			}
			//ファイルをウォッチしてるスレッドに情報を渡す(ロックしつつ)
			this._form1.MCL_ACCESS.setAnotB_waiting(-999, -999, 5000, true);
			// mailCreateList.txt in the control directory is opened for appending while MCL_ACCESS
			// is held, after waiting up to 5000 ms; Value = 0 at the end releases it for the
			// thread watching the file.
			KjLog klog = new KjLog( false,
				this._form1.CtrlDir, "mailCreateList", "txt");
			klog.writeText_open("UTF-8", false, "\r\n", true);

			StringBuilder sb = new StringBuilder(512);
			// One record holds fields separated by ",::;": "(new file)", "NEW:", file name,
			// subject, To list, sender. The separator is replaced inside the values with a
			// full-width variant, so the field count always stays the same.
			sb.Append(",::;(new file)");
			sb.Append(",::;NEW:,::;");
			sb.Append(fname);
			sb.Append(",::;");	//欄　ファイル名
			KjString ks2 = new KjString(subject);	//,::;が混入するとエラー
			ks2.Replace(",::;", ",:：;", true);
			sb.Append(ks2.String);
			sb.Append(",::;");	//欄　件名
			ks2 = new KjString(toAddr);	//,::;が混入するとエラー
			ks2.Replace(",::;", ",:：;", true);
			sb.Append(ks2.String);
			sb.Append(",::;");	//欄　宛先
			ks2 = new KjString(fromAddr);	//,::;が混入するとエラー
			ks2.Replace(",::;", ",:：;", true);
			sb.Append(ks2.String);
			sb.Append(",::;");	//欄　差出人

			fname = sb.ToString();
			// A write count below 1 is only logged; the record is lost but the lock is still
			// released.
			if (klog.writeText_one_withDate(fname, null) < 1) {
				eLog(pwho + " ? writeText_one_withDate()", null);
			}
			klog.Close();

			this._form1.MCL_ACCESS.Value = 0;
		}



		//(Send処理)送信完了 ---<
		#endregion
		#region SMTP接続と送信
		private void SmtpErrorSound(string dir_config)
		{
			// An "error.wav" element in the smtp.dir line overrides the form's network-error chime
			// for that server.
			KjString ks = new KjString(dir_config);
			SSSutil ssc = ks.get_elementValue(true, false);
			String wav = ssc.getV1_nMssC("error.wav", null);
			if (wav == null) {
				wav = this._form1.Colors.ChimeNetworkError;
			}
			this.log("[SmtpErrorSound] .wav file: \"" + wav + "\"");
			this._form1.Colors.playSound(wav, true);
		}
		/// <summary>
		/// Runs one directory's send and keeps SMTP_SEND in step: the number of files found is
		/// subtracted, clamped to 0..0xffff. For example, SMTP_SEND 3 with 2 files found leaves 1.
		/// On success the subtraction happens only while SMTP_SEND is positive; detected stays -1
		/// on format errors, so nothing is subtracted then.
		/// </summary>
		private bool send_mails(String dir_config)
		{
			String pwho = "[send_mails]";
			if (this._form1.DebugNow) {
				this.log(pwho + KjString.str_Enter);
			}
			int detected;
			//送信ファイルを検証
			if (!(this.send_mails_inside( dir_config, out detected ))) {
				this.SmtpErrorSound(dir_config);
				this.eLog(pwho + " ? send_mails_inside(), dir_config=" + dir_config, null);
				if (detected > 0) {
					int xx = this.SMTP_SEND.addAndRead(-detected, 0, 0xffff);
					this.log(pwho + " Detected " + detected + " mails. Now SMTP_SEND=" + xx );
				}
				this._form1.setSignal_sending(null, 0);
				this.log(pwho + KjString.str_End + " (return false)");
				return false;
			}
			if ((detected > 0) && (this.SMTP_SEND.Value > 0)) {
				this.SMTP_SEND.addAndRead(-detected, 0, 0xffff);
			}
			this._form1.setSignal_sending(null, 0);

			if (this._form1.DebugNow) {
				this.log(pwho + KjString.str_End);
			}
			return true;
		}

		//送信実行
		//戻り値＝true: 通信エラー無し、false: 通信エラーである。
		private bool send_mails_inside(String dir_config, out int detected)
		{
			// Returns false only for configuration or connection/hello/authentication failures;
			// stopped servers, missing directories and empty queues return true. Per-file send
			// errors are written to sendError files and still return true.
			String pwho = "[send_mails_inside]";
			String fname;
			if (this._form1.DebugNow) {
				this.log(pwho + " Enter, dir_config=\"" + dir_config + "\"");
			}
			detected = -1;
			//dir と sssをSplit
			KjString s = new KjString(dir_config);
			if (!s.Divide(";", null)) {
				this.eLog(pwho + " format error(1), \"" + dir_config + "\"", null);
				return false;
			}
			String dir = s.DivFormer;
			KjString s_dir = new KjString(dir);
			s_dir.Trim(null, new char[] { ' ', '\t', '"' });
			if (s_dir.NOZLS) {
				this.eLog(pwho + " format error(2), \"" + dir_config + "\"", null);
				return false;
			}
			// After the directory, the rest of the line is parsed into key=value elements such as
			// server, port, conn_wait, smtps, ehlo/helo, smtp-auth and splitsize.
			s.useLatter();
			SSSutil sss = s.get_elementValue(true, false);

			//SMTPサーバ情報

			String server = sss.getV1_nMssC("server", null);
			if (server == null) {
				this.eLog(pwho + " \"server\" No definition, \"" + s.String + "\"", null);
				return false;
			}
			pwho = pwho + "[" + server + "]";

			// A server on the stop list is skipped with true and its files wait in place until it
			// is removed from the list.
			if (this._stopServList.Contains(server)) {
				this.log(pwho + " server access STOPPED");
				return true;
			}
			// A missing send directory is created and reported in _SmtpInfo, with detected 0 so
			// SMTP_SEND is not changed.
			if (!KjDir.Exists(s_dir.String, false)) {
				this.log(pwho + " No directory, \"" + s_dir.String + "\" ");
				this._SmtpInfo.put_nM(KjTime.Now.ToString(), server,
						"[Error] 送信ファイルのディレクトリ \"" + s_dir.String + "\" がありません\r\n");
				if (KjDir.createDir(s_dir.String, true)) {
					this._SmtpInfo.put_nM(KjTime.Now.ToString(), server,
							"[Info] 送信ファイルのディレクトリ \"" + s_dir.String + "\" を作成します. \r\n");
				}
				detected = 0;
				return true;
			}

			System.Threading.Thread.Sleep(0);
			//送信対象の収集
			StringUtil al = KjDir.get_fileList(s_dir.String, "*.mail.z_txt", 1);
			// The queue is listed before any connection, so an empty directory never opens a
			// session.
			detected = al.Length;
			if (detected < 1) {
				return true;
			}

			int smtpPort = sss.getV1int_nM("port", 25);
			KjTcpIp.KjSmtp smtp = new KjTcpIp.KjSmtp(server, smtpPort,
					this._workDir, this._terminateOrder);
			smtp.SmtpStatus = this._smtpStatus;
			smtp.Log = this._log;
			smtp.protoLog = new StringUtil(null, 0);
			smtp.terminateSignal = this._workDir + "\\terminate.txt";
			//接続
			int conn_wait = sss.getV1int_nM("conn_wait", 60);
			if (conn_wait < 5) {
				conn_wait = 60;
			}
			this._form1.setSignal_sending(server, 1);

			// POP before SMTP runs first when a pbs element exists; "smtps" is upper-cased, so
			// "ssl3" or "tls1" select SSL3 or TLS and any other value gives a plain connection.
			SecuProtoFlags secFlags = SecuProtoFlags.None;

			//POP before SMTP
			this.send_mails_pbs(smtp, sss);
			fname = sss.getV1_nMssC("smtps", "");
			fname = fname.ToUpper();
			if (fname.Equals("SSL3")) {
				secFlags = SecuProtoFlags.Type_SSL3;
			}
			if (fname.Equals("TLS1")) {
				secFlags = SecuProtoFlags.Type_TLS;
			}
			if (!(smtp.Connect(conn_wait, secFlags))) {
				this.eLog(pwho + " Connect error to \"" + server + "\" ", null);
				this._SmtpInfo.put_nM(KjTime.Now.ToString(), server,
						"[Error] SMTPサーバ \"" + server + "\" に接続できません.\r\n");
				this._form1.setSignal_sending(null, 0);
				smtp.trashTmpFiles();
				smtp = null;
				return false;
			}
			String helloReply;
			fname = null;
			// The hello reply is kept because the authentication steps search it for the
			// mechanisms the server advertises.
			if (!(this.sendHello(smtp, sss, s_dir, out fname))) {
				this.eLog(pwho + " sendHello() error: " + fname, null);
				smtp.Disconnect();
				return false;
			}
			helloReply = fname;

			// On failure smtpAuth has already disconnected and cleared the session.
			if (!(this.smtpAuth(server, ref smtp, sss, helloReply))) {
				return false;
			}
			int splitsize = -1;
			splitsize = sss.getV1int_nM("splitsize", -1);
			bool smtpRsetError = false;
			int sendError = 0;
			int sentOK = 0;
			bool re_hello = false;
			// After an RSET the next file gets a fresh hello and authentication on the same
			// connection; if either fails the loop ends and the remaining files stay queued for a
			// later pass.
			while (true) {
				if (re_hello) {
					if (!this.sendHello(smtp, sss, s_dir, out fname)
							|| !this.smtpAuth(server, ref smtp, sss, fname)) {
						break;
					}
					re_hello = false;
				}
				dir = al.getTop(true);
				if (dir == null) {
					break;
				}
				this.log(pwho + " Let's send \"" + dir + "\"");
				int xx2 = smtp.sendFile2(dir, splitsize, true);
				this.log(pwho + " sent \"" + dir + "\", code=" + xx2);
				// A result of -4 after at least one success ends the session without writing a
				// sendError file, so that file and the rest stay queued for the next pass.
				if (xx2 < 0) {
					if ((sentOK > 0) && (xx2 == -4)) {
						break;
					}
					String str_err = smtp.sendFile_getErrorMessage(xx2);
					KjLog tmplog = new KjLog(dir, false);
					StringUtil su = tmplog.readFile_flags(
							KjLog.rMode.FILE_TEXT | KjLog.rMode.RM_SS_RETAIN
							| KjLog.rMode.SORT_OFF, 0);
					//ランタイムエラーをメールファイルに書き出す
					StringBuilder sb2 = new StringBuilder( 256 );
					// The error header also includes the protocol trace for this file, each line
					// marked [Send] (type 0) or [Recv], with CR and LF shown as [CR] and [LF] so
					// each exchange fits on one comment line.
					sb2.Append("//\r\n// Error: \"");
					sb2.Append(str_err);
					sb2.Append("\" (");
					sb2.Append(server);
					sb2.Append(")\r\n//\r\n");
					while (smtp.protoLog != null) {
						String tStr = null;
						int ctype = smtp.protoLog.getTop_wM(ref tStr, true);
						if (ctype == smtp.protoLog.NullIndex) {
							break;
						}
						sb2.Append("//");
						if (ctype == 0) {
							sb2.Append("[Send]");
						} else {
							sb2.Append("[Recv]");
						}
						sb2.Append(' ');
						tStr = tStr.Replace("\r", "[CR]");
						tStr = tStr.Replace("\n", "[LF]");
						sb2.Append(tStr);
						sb2.Append("\r\n");
					}
					sb2.Append("//");
					su.putByMinIndex(sb2.ToString());
					//エラー用メールファイル新規作成
					fname = KjFile.createFilename_swapExtension(dir, "sendError");
					// The sendError copy replaces the original, which is deleted so it is not sent
					// again.
					tmplog = new KjLog(fname, false);
					tmplog.writeText_open("UTF-8", true, "\r\n", true);
					tmplog.writeText_sequencial(su);
					tmplog.Close();
					this.SmtpErrorSound(dir_config);
					System.Threading.Thread.Sleep(10);
					KjFile.Delete(dir);
					sendError++;

					// A failed RSET ends the session; the remaining files wait for the next pass.
					smtpRsetError = smtp.commandSmtp_RSET(false);
					if (!smtpRsetError) {
						break;
					}
					re_hello = true;
					System.Threading.Thread.Sleep(100);
				} else if (smtp.RcptToError.Length > 0) {
					String str_err = "一部、送信できなかった宛先があります(" + smtp.RcptToError.get_connectedValue(", ") + ")";
					KjLog tmplog = new KjLog(dir, false);
					StringUtil su = tmplog.readFile_flags(
						KjLog.rMode.FILE_TEXT | KjLog.rMode.RM_SS_RETAIN
						| KjLog.rMode.SORT_OFF,
						0);
					//ランタイムエラーをメールファイルに書き出す
					su.putByMinIndex("// Error: \"" + str_err + "\" (" + server + ")");
					//エラー用メールファイル新規作成
					fname = KjFile.createFilename_swapExtension(dir, "sendError");
					tmplog = new KjLog(fname, false);
					tmplog.writeText_openAfresh("UTF-8", true);
					tmplog.writeText_sequencial(su);
					tmplog.Close();
					this.SmtpErrorSound(dir_config);
					System.Threading.Thread.Sleep(10);
					KjFile.Delete(dir);
					sendError++;
				} else {
					sentOK++;
					//送信完了
					String sentNmae = KjFile.changeExtension( dir, "sent" );
					// Success renames the file to .sent and moves its Message-ID entry to the new
					// name.
					if (sentNmae != null) {
						this._form1._SendId.changeFilename(dir, sentNmae);
					}
					this.log(pwho + " 送信完了 \"" + sentNmae + "\"");
				}
				// The trace is cleared after each file so an error header shows only that file's
				// exchange.
				smtp.protoLog.deleteALL_wM();
			}	//while

			if (sendError > 0) {
				this.log(pwho + " Error mail count=" + sendError);
				this._SmtpInfo.put_nM(KjTime.Now.ToString(), server,
						"[Error] 送信エラーになったメールが " + sendError.ToString() + "件 あります.\r\n");
			}
			if (sentOK > 0) {
				this.log(pwho + " Sent mail count=" + sentOK );
				this._SmtpInfo.put_nM(KjTime.Now.ToString(), server,
						"[Info] " + sentOK.ToString() + "件のメールを送信しました.\r\n");
			}
			// smtpAuth sets the session to null through its ref parameter when re-authentication
			// fails, so this check skips a second disconnect.
			if (smtp != null) {
				smtp.Disconnect();
				smtp.trashTmpFiles();
				smtp = null;
			}

			if (this._form1.DebugNow) {
				this.log(pwho + KjString.str_End);
			}

			return true;
		}
		/// <summary>
		/// The three steps run in order and each returns true when smtp-auth names some other
		/// mechanism, so only the configured one acts, and no smtp-auth means no authentication. An
		/// unsupported mechanism rewrites smtp-auth in sss and passes on: for example, CRAM-MD5
		/// against a server advertising only PLAIN becomes Login, then Plain1, and PLAIN is used.
		/// The rewrite lasts for this sss, so later re-authentication in the same session uses it
		/// directly.
		/// </summary>
		private bool smtpAuth(String server, ref KjTcpIp.KjSmtp smtp, SSSutil sss, String helloReply)
		{
			String pwho = "[smtpAuth][" + server + "]";
			this.log(pwho + KjString.str_Enter);
			bool f = false;

			if (!this.send_mails_cramMD5(smtp, sss, helloReply)) {
				this.eLog(pwho + " send_mails_cramMD5() returned false.", null);
			} else if (!this.send_mails_authLogin(smtp, sss, helloReply)) {
				this.eLog(pwho + " send_mails_authLogin() returned false.", null);
			} else if (!this.send_mails_authPlain(smtp, sss, helloReply)) {
				this.eLog(pwho + " send_mails_authPlain() returned false.", null);
			} else {
				f = true;
			}
			if (!f) {
				String strErr1 = "[Error] SMTP認証に失敗しました。";
				this._SmtpInfo.put_nM(KjTime.Now.ToString(), server,
					strErr1 + "\r\n");
				this._form1.setSignal_sending(null, 0);
				smtp.Disconnect();
				smtp.trashTmpFiles();
				smtp = null;
				this.eLog(pwho + strErr1, null);
				return false;
			}
			this.log(pwho + KjString.str_End);
			return true;
		}

		/// <summary>
		/// "ehlo" wins over "helo"; with neither, isOk stays false and the call fails. The command
		/// and the server reply are always appended to hello.txt in the send directory, so the
		/// handshake can be checked without the main log.
		/// </summary>
		private bool sendHello(KjTcpIp.KjSmtp smtp, SSSutil sss, KjString s_dir, out String helloPrm)
		{
			String pwho = "[sendHello]";
			String prm;
			String prm2 = null;
			helloPrm = null;
			bool isOk = false;
			prm = sss.getV1_nMssC("ehlo", null);
			if (prm != null) {
				isOk = smtp.commandSmtp_EHLO(prm, false, out helloPrm);
				prm2 = "EHLO";
			} else {
				prm = sss.getV1_nMssC("helo", null);
				if (prm != null) {
					isOk = smtp.commandSmtp_HELO(prm, false, out helloPrm);
					prm2 = "HELO";
				}
			}
			String server;
			//トレースログは送信ファイルディレクトリに作る
			if (s_dir != null) {
				KjLog kkl = new KjLog( false, s_dir.String, "hello", "txt");
				kkl.writeText_open("UTF-8", true, "\r\n", true, 3000);
				kkl.writeText_one_withDate("\""
					+ prm2 + " " + prm + "\" response: " + isOk, " ");
				kkl.writeText_one("");
				kkl.writeText_one(helloPrm);
				kkl.Close();
				kkl.UnsetMutex();
			}
			server = sss.getV1_nMssC("server", null);

			if (!(isOk)) {
				this.eLog(pwho + " Error at commandSmtp_HELO() \"" + prm2
					+ "\" \"" + helloPrm + "\"", null);
				this._SmtpInfo.put_nM(KjTime.Now.ToString(), server,
					"[Error] SMTP接続エラー. 「" + helloPrm + "」\r\n");
				this._form1.setSignal_sending(null, 0);
				smtp.trashTmpFiles();
				return false;
			}
			return true;
		}

		/// <summary>
		/// The mechanism is found in the hello reply as a whole word, ignoring case, bounded by
		/// spaces or tabs. Both credentials must be set; they are decoded with Rossa.decode before
		/// use, and a missing one disconnects and fails.
		/// </summary>
		private bool send_mails_cramMD5(KjTcpIp.KjSmtp smtp, SSSutil sss, String helloReply)
		{
			String pwho = "[send_mails_cramMD5]";

			String authx;
			authx = sss.getV1_nMssC("smtp-auth", null);
			if (KjString.isNOZLS(authx)) {
				return true;
			}
			if (!(authx.Equals("CRAM-MD5"))) {
				return true;
			}

			//サーバがCRAM-MD5をサポートしているか確認
			int includePos = KjString.indexOf_igC(helloReply, 0, " \t", "CRAM-MD5", " \t");
			if (includePos < 0) {
				this.log(pwho + " CRAM-MD5 is NOT supported by server.");
				sss.replaceV1_nM("smtp-auth", "Login");
				return true;
			}

			String authInf0, authInf1;
			authInf0 = sss.getV1_nMssC("authinf0", null);
			authInf1 = sss.getV1_nMssC("authinf1", null);
			if (KjString.isNOZLS(authInf0) || KjString.isNOZLS(authInf1)) {
				this.eLog("[send_mails_cramMD5] authInf0, authInf1 Error!", null);
				smtp.Disconnect();
				return false;
			}
			authInf0 = KjTcpIp.Rossa.decode(authInf0);
			authInf1 = KjTcpIp.Rossa.decode(authInf1);

			String authCode_13bytes;

			authCode_13bytes = smtp.cramMD5(authInf0, authInf1, true);
			if (authCode_13bytes == null) {
				this.eLog(pwho + " cramMD5() returned null", null);
				return false;
			}
			this.log(pwho + " cramMD5() returned \"" + authCode_13bytes + "\"");
			return true;
		}

		/// <summary>
		/// Handles "Plain1" and "Plain2". seqType 3, the default, first tries sequence 2 and then
		/// sequence 1; any other value tries just that sequence.
		/// </summary>
		private bool send_mails_authPlain(KjTcpIp.KjSmtp smtp, SSSutil sss, String helloReply)
		{
			String gaibu;
			String encKind;
			encKind = sss.getV1_nMssC("smtp-auth", null);
			if (KjString.isNOZLS(encKind)) {
				return true;
			}
			bool flg = false;
			if (encKind.Equals("Plain1")) {
				flg= true;
			}
			if (encKind.Equals("Plain2")) {
				flg= true;
			}
			if (!flg) {
				return true;
			}

			int authSeqType = sss.getV1int_nM("smtp-auth-plain-seqType", 3);

			this.log("[send_mails_authPlain][" +encKind+ "] seqType=" + authSeqType);
			String authInf0, authInf1;
			authInf0 = sss.getV1_nMssC("authinf0", null);
			authInf1 = sss.getV1_nMssC("authinf1", null);
			if (KjString.isNOZLS(authInf0) || KjString.isNOZLS(authInf1)) {
				this.eLog("[send_mails_authPlain] authInf0, authInf1 Error!", null);
				smtp.Disconnect();
				return false;
			}
			authInf0 = KjTcpIp.Rossa.decode(authInf0);
			authInf1 = KjTcpIp.Rossa.decode(authInf1);

			if (authSeqType != 3) {
				gaibu = smtp.authPlain(encKind, authSeqType, authInf0, authInf1, true);
				if (gaibu == null) {
					this.eLog("[send_mails_authPlain] smtp.authPlain() returned null!", null);
					return false;
				}
				this.log("[send_mails_authPlain] smtp.authPlain() returned \"" + gaibu + "\"");
				return true;
			}
			this.log("[send_mails_authPlain][" + encKind + "] Try smtp.authPlain() by seqPtn=2...");
			gaibu = smtp.authPlain(encKind, 2, authInf0, authInf1, false);
			if (gaibu != null) {
				this.log("[send_mails_authPlain] smtp.authPlain() returned \"" + gaibu + "\"");
				return true;
			}
			this.log("[send_mails_authPlain][" + encKind + "] Try smtp.authPlain() by seqPtn=1...");
			gaibu = smtp.authPlain(encKind, 1, authInf0, authInf1, true);
			if (gaibu != null) {
				this.log("[send_mails_authPlain] smtp.authPlain() returned \"" + gaibu + "\"");
				return true;
			}
			this.eLog("[send_mails_authPlain] smtp.authPlain() challenge failure!", null);
			return false;
		}
		/// <summary>
		/// When LOGIN is not advertised, smtp-auth is rewritten to "Plain1" so the PLAIN step that
		/// follows takes over.
		/// </summary>
		private bool send_mails_authLogin(KjTcpIp.KjSmtp smtp, SSSutil sss, String helloReply)
		{
			String pwho =  "[send_mails_authLogin]";
			String gaibu;
			String encKind;
			encKind = sss.getV1_nMssC("smtp-auth", null);
			if (KjString.isNOZLS(encKind)) {
				return true;
			}
			bool flg = false;
			if (encKind.Equals("Login")) {
				flg= true;
			}
			if (!flg) {
				return true;
			}
			int includePos = KjString.indexOf_igC(helloReply, 0, " \t", "LOGIN", " \t");
			if (includePos < 0) {
				this.log(pwho + " LOGIN is NOT supported by server.");
				sss.replaceV1_nM("smtp-auth", "Plain1");
				return true;
			}
			String authInf0, authInf1;
			authInf0 = sss.getV1_nMssC("authinf0", null);
			authInf1 = sss.getV1_nMssC("authinf1", null);
			if (KjString.isNOZLS(authInf0) || KjString.isNOZLS(authInf1)) {
				this.eLog(pwho + " authInf0, authInf1 Error!", null);
				smtp.Disconnect();
				return false;
			}
			authInf0 = KjTcpIp.Rossa.decode(authInf0);
			authInf1 = KjTcpIp.Rossa.decode(authInf1);
			gaibu = smtp.authLogin(authInf0, authInf1, true);
			if (gaibu == null) {
				this.eLog( pwho + " smtp.authLogin() returned null.", null);
				return false;
			}
			this.log(pwho + " smtp.authLogin() returned \"" + gaibu + "\"");
			return true;
		}

		//POP before SMTP
		//smtp の設定に
		//pbs="pop_serv;;;pop_pwd..."
		//があるときに実行する。
		//戻り値　true: POP3にアクセスした
		private bool send_mails_pbs(KjTcpIp.KjSmtp smtp, SSSutil sss)
		{
			// pbs is split on ";;;" with quotes trimmed and field 1 decoded in place; 2, 3 or 4
			// fields choose the popBeforeSmtp overload, and a fourth field is read as an integer
			// with 110 as the default. Any other field count returns false without POP access.
			String pbsx;
			pbsx = sss.getV1_nMssC("pbs", null);
			if (KjString.isNOZLS(pbsx)) {
				return false;
			}
			bool apop_no_P_param = sss.getV1bool_nM("apop", false);
			String pop_acc;
			StringUtil asP4;
			this.log("[send_mails_pbs] server=" + smtp + ", apop=" + apop_no_P_param);
			pop_acc = "";
			{
				asP4 = new StringUtil(null, 0);
				asP4.split_byString(pbsx, ";;;", false, null);
				asP4.trimPair('"');
				String  pbsPwd = KjTcpIp.Rossa.decode(asP4.get_Item(1));
				asP4.replaceOne(1, pbsPwd);
				if (asP4.Length == 2) {
					this.log("[send_mails_pbs] pop3 accessing...");
					smtp.popBeforeSmtp(apop_no_P_param,
							asP4.getString(0), asP4.getString(1));
					this.log("[send_mails_pbs] pop3 access (user=" + pop_acc + ") DONE.");
					return true;
				}
				if (asP4.Length == 3) {
					this.log("[send_mails_pbs] pop3 accessing...");
					smtp.popBeforeSmtp(apop_no_P_param,
							asP4.getString(0), asP4.getString(1), asP4.getString(2));
					this.log("[send_mails_pbs] pop3 access (user=" + pop_acc + ") DONE.");
					return true;
				}
				if (asP4.Length == 4) {
					this.log("[send_mails_pbs] pop3 accessing...");
					smtp.popBeforeSmtp(apop_no_P_param,
							asP4.getString(0), asP4.getString(1), asP4.getString(2),
						asP4.getAsInteger(3, 110));
					this.log("[send_mails_pbs] pop3 access (user=" + pop_acc + ") DONE.");
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Cache of the smtp.dir lines and the flag that forces a reread; set_smtpListIsChanged
		/// raises the flag.
		/// </summary>
		private StringUtil _getSmtpDir_reserve;
		private bool _getSmtpDir_fromFILE = true;
		/// <summary>
		/// The first call, a fromFileYes call, or set_smtpListIsChanged re-reads ElvaTo.cfg under
		/// the config editor lock. Otherwise the cached list is returned. Callers always get a
		/// copy, because they consume it with getTop(true).
		/// </summary>
		private StringUtil get_smtpDir_fromConfig(bool fromFileYes)
		{
			String pwho = "[get_smtpDir_fromConfig]";
			StringUtil smtpDirs = null;
			StringUtil al = null;
			if (fromFileYes || this._getSmtpDir_reserve == null) {
				this._getSmtpDir_fromFILE = true;
			}
			if (!this._getSmtpDir_fromFILE) {
				this.log(pwho + " Use _getSmtpDir_reserve, not file.");
				smtpDirs = this._getSmtpDir_reserve.duplicate();
				return smtpDirs;
			}
			// The flag is lowered before reading; a failed read raises it again so the next call
			// retries the file.
			this._getSmtpDir_fromFILE = false;

			// If the editor lock cannot be taken, al stays null and the cached list (or an empty
			// one) is returned instead.
			System.Threading.Mutex mu = this._form1.ConfigEditor.Lock();
			if (mu != null) {
				this.log(pwho + " read from file.");
				KjLog kjcl = new KjLog(this._baseDir + "\\ctrl\\ElvaTo.cfg", false);
				al = kjcl.readFile_flags(KjLog.rMode.FILE_TEXT
						| KjLog.rMode.RM_SS_RETAIN
						| KjLog.rMode.SORT_OFF, 0);
				this._form1.ConfigEditor.Unlock(mu);
			}
			if (al == null) {
				this._getSmtpDir_fromFILE = true;
				if (this._getSmtpDir_reserve != null) {
					return this._getSmtpDir_reserve.duplicate();
				}
				return new StringUtil(null, 0);
			}
			smtpDirs = new StringUtil(null, 0);
			while (true) {
				// Each call takes the next smtp.dir value from al, so the loop collects every such
				// line in file order.
				String dirs = al.getConfigLine("smtp.dir", null, true);
				if (dirs == null) {
					break;
				}
				this.log(pwho + " setting \"" + dirs + "\"");
				smtpDirs.put(dirs);
			}

			this._getSmtpDir_reserve = smtpDirs.duplicate();
			return smtpDirs;
		}
		#endregion
		#region SMTPサーバ登録リスト

		/// <summary>
		/// Menu list cache; set_smtpListIsChanged forces both this list and the directory list to
		/// be rebuilt.
		/// </summary>
		private StringUtil _smtpServerList_reserve;
		private bool _smtpServerListInf_RELOAD = true;
		public void set_smtpListIsChanged()
		{
			this._getSmtpDir_fromFILE = true;
			this._smtpServerListInf_RELOAD = true;
		}
		/// <summary>
		/// Tables keyed by the numeric server id: A holds server, directory, pbs and splitsize; B
		/// holds smtp-auth and the two credentials; C holds the port.
		/// </summary>
		private SSSutil _smtpServerListInfA;
		private SSSutil _smtpServerListInfB;
		private SSSutil _smtpServerListInfC;
		/// <summary>
		/// smtpサーバ一覧
		/// </summary>
		/// <param name="reloadYes">リロードするには true</param>
		/// <returns></returns>
		public StringUtil get_smtpServerList(bool reloadYes)
		{
			// Unless a reload is due, a copy of the cached menu list is returned. A rebuild
			// rereads the file, refills all three tables, writes the XML export and raises
			// OnServListOk with its path.
			int xx;
			StringUtil rtn = new StringUtil(null, 0);

			KjString ks_dir = null;
			if (reloadYes || (this._smtpServerListInfA == null)
					|| (this._smtpServerList_reserve == null)) {
				this._smtpServerListInf_RELOAD= true;
			}
			if (!this._smtpServerListInf_RELOAD) {
				rtn = this._smtpServerList_reserve.duplicate_wL();
				return rtn;
			}
			this._smtpServerListInf_RELOAD = false;

			// A forced reread, so the tables match the file even when the directory cache is still
			// valid.
			this.log("[get_smtpServerList] start");
			//smtpディレクトリを取得
			StringUtil asca = this.get_smtpDir_fromConfig(true);
			if (asca == null) {
				this.eLog("[get_smtpServerList] get_smtpDir_fromConfig() returned null.", null);
				return null;
			}
			this._smtpServerListInfA = new SSSutil();
			this._smtpServerListInfB = new SSSutil();
			this._smtpServerListInfC = new SSSutil();
			int listLimit = asca.Length;
			for (xx = 0; xx < listLimit; xx++) {
				ks_dir = asca.getAsKjString(xx, true);
				if (ks_dir == null) {
					continue;
				}
				String dir = ks_dir.skipGet_oneWord(" \t", false, null);
				SSSutil ssc = ks_dir.get_elementValue(true, false);
				String server = ssc.getV1_nMssC("server", null);
				String str_id = ssc.getV1_nMssC("id", null);
				String pgp = ssc.getV1_nMssC("pbs", null);
				String splitSize = ssc.getV1_nMssC("splitsize", null);
				String smtpAuthPrm = ssc.getV1_nMssC("smtp-auth", null);
				String smtpAuthInf0 = ssc.getV1_nMssC("authinf0", null);
				String smtpAuthInf1 = ssc.getV1_nMssC("authinf1", null);
				String smtpPort = ssc.getV1_nMssC("port", "25");
				this.log("[get_smtpServerList] Checking Inf...  ID=" + str_id
					+ " server=\"" + server
					+ "\" dir=\"" + dir
					+ "\" splitSize=\"" + splitSize + "\"");
				// Lines without a directory, server or id are skipped entirely.
				if ((dir == null) || (server == null) || (str_id == null)) {
					//splitSize は null でも良い
					this.eLog("[get_smtpServerList] Inf deficient!", null);
					continue;
				}				
				int jxa = -1;
				KjString.convToInteger32(str_id, ref jxa);
				str_id = "(ID:" + str_id + ")";
				//メニュー表示
				rtn.put(server + " " + str_id);
				// An id that is not a number still gets a menu entry "server (ID:x)" but no table
				// rows, so the info lookups by id cannot find it.
				if (jxa != -1) {
					this._smtpServerListInfA.putNS_wM(jxa, server, dir, pgp, splitSize);
					this._smtpServerListInfB.putNS_wM(jxa, smtpAuthPrm, smtpAuthInf0
						, smtpAuthInf1);
					this._smtpServerListInfC.putNS_wM(jxa, smtpPort, null, null);
				} else {
					this.eLog("[get_smtpServerList] str_id CANNOT convert! \"" + str_id + "\" ", null);
				}
			}
			this._smtpServerList_reserve = rtn.duplicate();
			String rFile_WORK = this.creXml_smtpServerList(asca);
			ServListOkEventArgs evargs99 = new ServListOkEventArgs(rFile_WORK, null);
			this.OnServListOk(evargs99);
			this.log("[get_smtpServerList] End.  XML file=\"" +rFile_WORK + "\"");
			return rtn;
		}

		#region 外部送出文字列
		/// <summary>
		/// Writes smtpServerList.xml in the work directory, one smtpServer node per line. Ids are
		/// padded to four digits, for example "7" becomes "0007", and a missing id becomes "9999".
		/// The loop stops at the first line that cannot be read or parsed.
		/// </summary>
		private String creXml_smtpServerList(StringUtil su)
		{
			String pwho = "[creXml_smtpServerList]";
			if (this._smtpServerList_reserve == null) {
				return null;
			}
			KjLog kjcl = new KjLog( true, this._workDir,
				"smtpServerList", "xml");
			kjcl.writeText_open("UTF-8", true, "\r\n", false);
			kjcl.writeText_XmlHeader();
			kjcl.writeXml_sTag("smtpList", null);

			for (int xx = 0; xx < su.Length; xx++) {
				KjString ks = su.getAsKjString(xx, true);
				if (ks == null) {
					break;
				}
				SSSutil ssc = ks.get_elementValue(true, false);
				if (ssc == null) {
					System.Windows.Forms.MessageBox.Show("sss is null! kjs=" + ks.ToString());
					break;
				}
				NodeCreator nc = new NodeCreator(null, "smtpServer");
				String str = ssc.getV1_nMssC("id", "9999");
				String idStr = str.PadLeft(4, '0');
				nc.append_EC("id", idStr);
				nc.append_EC("server", ssc.getV1_nMssC("server", "??"));
				nc.append_EC("port", ssc.getV1_nMssC("port", "25"));
				nc.append_EC("auth", ssc.getV1_nMssC("smtp-auth", ""));
				// authinf0 is passed through Rossa.decode before it is written; a decode that
				// gives empty text is logged with the raw value.
				str = ssc.getV1_nMssC("authinf0", "");
				if (KjString.notNOZLS(str)) {
					str = KjTcpIp.Rossa.decode(str);
					if (KjString.isNOZLS(str)) {
						this.eLog(pwho + " decode error, "
							+ ssc.getV1_nMssC("authinf0", ""), null);
					}
				}
				nc.append_EC("authinf0", str);
				this.log(pwho + "[" + idStr + "] authinf0=" + str);
				str = ssc.getV1_nMssC("smtps", "");
				nc.append_EC("SMTPs", str);
				// Any pbs value other than "false" shows as "*", and a missing pbs counts as
				// "false".
				str = ssc.getV1_nMssC("pbs", "false");
				str = str.ToLower();
				if (str.Equals("false")) {
					nc.append_EC("pbs", "");
				} else {
					nc.append_EC("pbs", "*");
				}
				str = ssc.getV1_nMssC("ehlo", null);
				if (str == null) {
					str = "HELO " + ssc.getV1_nMssC("helo", "???");
				} else {
					str = "EHLO " + str;
				}
				nc.append_EC("ehlo", str);
				nc.append_EC("dir", ks.skipGet_oneWord(null, false, ""));
				str = ssc.getV1_nMssC("splitsize", "");
				nc.append_EC("splitSize", str);
				str = nc.get_contents(true);
				kjcl.writeText_one(str);
			}
			kjcl.writeXml_eTag("smtpList");
			kjcl.Close();
			return kjcl.FileName;
		}
		#endregion
		#region イベントハンドラ　< smtpサーバ登録リストを踏まえてメニュー表示 >
		//サーバ一覧を作成したらイベントを発生させる。
		public delegate void ServListOkEventHandler(object sender, ServListOkEventArgs e);
		/// <summary>
		/// Backing delegate for the event; OnServListOk calls it after each rebuild of the server
		/// list.
		/// </summary>
		private ServListOkEventHandler _servListOk;
		/// <summary>
		/// The add and remove accessors are synchronized; addEv_OnServListOk and remEv_OnServListOk
		/// change the same delegate without that lock.
		/// </summary>
		public event ServListOkEventHandler OnServListOkHandler
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add {
				_servListOk += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove {
				_servListOk -= value;
			}
		}
		public void addEv_OnServListOk(ServListOkEventHandler hdr)
		{
			_servListOk += hdr;
		}
		public void remEv_OnServListOk(ServListOkEventHandler hdr)
		{
			_servListOk -= hdr;
		}
		protected void OnServListOk(ServListOkEventArgs e)
		{
			if (_servListOk != null) {
				_servListOk(this, e);
			}
		}
		/// <summary>
		/// Returns the table A row for one id, or null when the id is absent or the tables were
		/// never built, since that access throws and the exception is swallowed.
		/// </summary>
		public String[] get_smtpServerInfoA(int idx, bool fromFileYes)
		{
			try {
				if (fromFileYes) {
					this.get_smtpServerList(true);
				}
				return this._smtpServerListInfA.get_wM(idx);
			} catch {
			}
			return null;
		}
		public SSSutil get_smtpServerListInfA(bool fromFileYes)
		{
			if (fromFileYes) {
				this.get_smtpServerList(true);
			}
			return this._smtpServerListInfA.duplicate();
		}
		public SSSutil get_smtpServerListInfB(bool fromFileYes)
		{
			if (fromFileYes) {
				this.get_smtpServerList(true);
			}
			return this._smtpServerListInfB.duplicate();
		}
		public SSSutil get_smtpServerListInfC(bool fromFileYes)
		{
			if (fromFileYes) {
				this.get_smtpServerList(true);
			}
			return this._smtpServerListInfC.duplicate();
		}
		/// <summary>
		/// Counts the rows of table A only, so ids that were not numeric are not counted; it is 0
		/// before the first build.
		/// </summary>
		public int RegCount
		{
			get {
				try {
					return this._smtpServerListInfA.Length;
				} catch {
				}
				return 0;
			}
		}

		/// <summary>
		/// サーバの情報を識別子付きで返す
		/// </summary>
		/// <param name="fromFileYes">最新情報に更新する場合は true</param>
		/// <param name="getActiveOnly">停止中のサーバを除く場合は true</param>
		/// <returns>TripleStrオブジェクト</returns>
		public TripleStr get_smtpServerListInfo(bool fromFileYes, bool getActiveOnly)
		{
			// Joins the three tables by id and skips any id missing from one of them; with
			// getActiveOnly, servers on the stop list are left out. The result has 12 columns per
			// id, laid out as the inline comments show.
			if (fromFileYes) {
				this.get_smtpServerList(true);
			}
			TripleStr rtn = new TripleStr(0, 12);
			int[] ary5 = null;
			while (true) {
				String z_key;
				int key = this._smtpServerListInfA.Su0
					.fetchNextLine(ref ary5, out z_key);
				if (key == this._smtpServerListInfA.Su0.NullIndex) {
					break;
				}
				String[] tmpSTRn0 = this._smtpServerListInfA.get_nM(key);
				String[] tmpSTRn1 = this._smtpServerListInfB.get_nM(key);
				String[] tmpSTRn2 = this._smtpServerListInfC.get_nM(key);
				if (tmpSTRn0 == null) {
					continue;
				}
				if (tmpSTRn1 == null) {
					continue;
				}
				if (tmpSTRn2 == null) {
					continue;
				}
				if (getActiveOnly) {
					if (this.stopList_isExists(tmpSTRn0[0])) {
						continue;
					}
				}
				rtn.addNS_nM(key, tmpSTRn0[0], tmpSTRn0[1], tmpSTRn0[2], tmpSTRn0[3], 	//0 1 2 3
					tmpSTRn1[0], tmpSTRn1[1], tmpSTRn1[2], tmpSTRn1[3],	//4 5 6 7
					tmpSTRn2[0], tmpSTRn2[1], tmpSTRn2[2], tmpSTRn2[3]);
			}
			return rtn;
		}
		/// <summary>
		/// Both wrappers list files in the server's send directory: .pending memos or queued
		/// *.mail.txt files.
		/// </summary>
		public StringUtil getPendingMessages(int svID, ref String[] info)
		{
			return this._getWaitingMessages("*.pending", svID, ref info);
		}
		public StringUtil getWaitingMessages(int svID, ref String[] info)
		{
			return this._getWaitingMessages("*.mail.txt", svID, ref info);
		}

		/// <summary>
		/// info receives the table A row for svID (server, directory, ...). Returns null for an
		/// unknown id or when no file matches.
		/// </summary>
		public StringUtil _getWaitingMessages(String ptn, int svID, ref String[] info)
		{
			StringUtil su = null;
			String[] arg1_line_wDir_id;
			arg1_line_wDir_id = this._smtpServerListInfA.get_nM(svID);
			if (arg1_line_wDir_id == null) {
				this.eLog("[_getWaitingMessages] ID=" + svID.ToString()
					+ " is NOT registed in _smtpServerListInf !", null);
				this.eLog("[getWaitingMessages] _smtpServerListInf.Length="
					+ this._smtpServerListInfA.Length.ToString(), null);
				return null;
			}
			info = arg1_line_wDir_id;
			this.log("[_getWaitingMessages][" + info[0]
				+ "] dir=\"" + info[1]
				+ "\" for svID=" + svID.ToString());
			su = KjDir.get_fileList( info[1], ptn, -1);
			if (su != null) {
				if (su.Length < 1) {
					return null;
				}
			}
			return su;
		}
		#endregion
		#endregion
		#region 送信テスト
		/// <summary>
		/// Holds at most one pending test request; null means none is queued.
		/// </summary>
		private MonitoredString sendTest;
		public bool sendTest_commandHelp_isReady()
		{
			if (this.sendTest.Value == null) {
				return true;
			}
			return false;
		}
		/// <summary>
		/// Refuses a new request while one is still pending, so a test cannot be overwritten before
		/// the loop runs it.
		/// </summary>
		public bool sendTest_commandHelp_setParam(String host_and_id)
		{
			if (this.sendTest.Value != null) {
				return false;
			}
			this.sendTest.Value = host_and_id;
			return true;
		}

		/// <summary>
		/// host_and_id has the form "server (ID:49)": the id text comes from inside "(ID:" and ")",
		/// and the server is the trimmed text before "(". The matching smtp.dir line needs both the
		/// same id and exactly the same server. The test connects, sends EHLO/HELO, optionally
		/// probes AUTH LOGIN, AUTH PLAIN and AUTH, and then expects 214 from HELP. Progress goes to
		/// _MessEx.
		/// </summary>
		public bool sendTest_commandHelp(String host_and_id)
		{
			//パターン　server (ID:49)
			int port = -1;
			int str_id = -1;
			String fname = null;
			SSSutil ssc = null;

			KjString kt = new KjString(host_and_id); 
			kt.skip_theseChars(" \t", true, null);
			String smtpid_txt = kt.get_firstEmbracingString("(ID:", ")");
			if (smtpid_txt == null) {
				this._MessEx.add_wM("[!] ID is NOT defined (see \"ctrl\\ElvaTo.cfg\").");
				this.sendTest.setNull();
				return false;
			}
			kt.Divide("(", null);
			kt.useFormer();
			kt.trim(" \t", true);
			String server = kt.ToString();
			if (server == null) {
				this._MessEx.add_wM("[!] Illegal parameter. (\""
					+ host_and_id + "\").");
				this.sendTest.setNull();
				return false;
			}
			this._MessEx.add_wM("Searching config... (for \"" + host_and_id + "\")");
			StringUtil smtpDirs = this.get_smtpDir_fromConfig(false);
			bool detected = false;
			while (smtpDirs != null) {
				fname = smtpDirs.getTop(true);
				if (fname == null) {
					this._MessEx.add_wM("[!] No definition. (see \"ctrl\\ElvaTo.cfg\").");
					this.sendTest.setNull();
					return false;
				}
				kt = new KjString(fname);
				ssc = kt.get_elementValue(true, false);
				if (ssc == null) {
					this._MessEx.add_wM("[!] Illegal config value. (see \"ctrl\\ElvaTo.cfg\", "
						+ fname + ").");
					this.sendTest.setNull();
					return false;
				}
				port = ssc.getV1int_nM("port", 25);
				str_id = ssc.getV1int_nM("id", -1);
				int int_id = -1;
				KjString.convToInteger32(smtpid_txt, ref int_id);
				if (str_id == int_id) {
					String sif = ssc.getV1_nMssC("server", null);
					if ((sif != null) && (sif.Equals(server))) {
						detected = true;
					}
				}
				if (detected) {
					break;
				}
			}
			if (!detected) {
				this._MessEx.add_wM("[!] Matching data(ID=" + smtpid_txt
						+ ") is NOT found. (see \"ctrl\\ElvaTo.cfg\").");
				this.sendTest.setNull();
				return false;
			}

			KjTcpIp.KjSmtp smtp = new KjTcpIp.KjSmtp(server, port,
					this._workDir, this._terminateOrder);
			smtp.Log = this._log;

			bool apop_noP = ssc.getV1bool_nM("apop", false);
			fname = ssc.getV1_nMssC("pbs", null);

			// This test reads pbs in the same ";;;" format as the send path.
			while (fname != null) {
				//POP before SMTP
				this._MessEx.add_wM("[Executing] pop3 access... (apop=" + apop_noP + ")");
				// The pbs value is read in the same ";;;" format as in send_mails_pbs.
				if (this.send_mails_pbs(smtp, ssc)) {
					this._MessEx.add_wM("[Executing] pop3 access DONE.\r\n\r\n");
				} else {
					this._MessEx.add_wM("[Error] pbs setting is invalid, cannot access pop3.");
				}
				break;
			}
			// The test waits up to 180 seconds by default, longer than the 60-second default of
			// the send path.
			int conn_wait = ssc.getV1int_nM("conn_wait", 180);
			this._MessEx.add_wM("Connecting to \"" + server + "\"...  (MAXwait:"
					+ conn_wait.ToString() + "[sec])");
			long ctick1 = KjTime.Now;
			fname = ssc.getV1_nMssC("SMTPs", "");
			fname = fname.ToUpper();
			bool connected;
			if (fname.Equals("TLS1")) {
				connected = smtp.Connect(conn_wait, SecuProtoFlags.Type_TLS );
			} else if (fname.Equals("SSL3")) {
				connected = smtp.Connect(conn_wait, SecuProtoFlags.Type_SSL3);
			} else {
				connected = smtp.Connect(conn_wait, SecuProtoFlags.None);
			}
			long ctick2 = KjTime.getDiff_tik2sec(ctick1);
			if (!connected) {
				this._MessEx.add_wM("[Error] Cannot connect to \"" + server + "\".  Elapsed time: " + ctick2.ToString() + "[sec]");
				smtp.Disconnect();
				this.sendTest.setNull();
				return false;
			}
			this._MessEx.add_wM("Server Connected.  Elapsed time: " + ctick2.ToString() + "[sec]");
			this._MessEx.add_wM("Initial Message from server is :");
			this._MessEx.add_wM(smtp.connMess);

			String corresp = null;
			String prm1 = null, prm2 = null;
			fname = ssc.getV1_nMssC("ehlo", null);
			if (fname != null) {
				prm1 = "EHLO ";
				prm2 = fname;
			} else {
				fname = ssc.getV1_nMssC("helo", null);
				if (fname != null) {
					prm1 = "HELO ";
					prm2 = fname;
				} else {
					this._MessEx.add_wM("EHLO or HELO is NOT defined, use default.");
					prm1 = "EHLO ";
					prm2 = "sendtest.client.example";
				}
			}
			this._MessEx.put_wM("Sending '" + prm1 + prm2 + "'...");
			if (smtp.send_and_Check(prm1 + prm2, 250, ref corresp) <= 0) {
				this._MessEx.add_wM("[Error] \"" + prm1 + prm2 + "\" error:" + corresp);
				smtp.Disconnect();
				this.sendTest.setNull();
				return false;
			}
			this._MessEx.add_wM("Sent '" + prm1 + "' OK. \r\n");

			// The AUTH probes only report the reply; a failure does not end the test.
			fname = ssc.getV1_nMssC("auth-login", null);
			if (fname != null) {
				this._MessEx.put_wM("Sending 'AUTH LOGIN'...");
				if (smtp.send_and_Check("AUTH LOGIN", 334, ref corresp) <= 0) {
					this._MessEx.add_wM("[Error] \"AUTH LOGIN\" error:" + corresp);
				} else {
					this._MessEx.add_wM("Command 'AUTH LOGIN' Replied. as: \r\n" + corresp);
				}
			}
			fname = ssc.getV1_nMssC("auth-plain", null);
			if (fname != null) {
				this._MessEx.put_wM("Sending 'AUTH PLAIN'...");
				if (smtp.send_and_Check("AUTH PLAIN", 334, ref corresp) <= 0) {
					this._MessEx.add_wM("[Error] \"AUTH PLAIN\" error:" + corresp);
				} else {
					this._MessEx.add_wM("Command 'AUTH PLAIN' Replied. as: \r\n" + corresp);
				}
			}

			fname = ssc.getV1_nMssC("auth", null);
			if (fname != null) {
				this._MessEx.put_wM("Sending 'AUTH'...");
				if (smtp.send_and_Check("AUTH", 334, ref corresp) <= 0) {
					this._MessEx.add_wM("[Error] \"AUTH\" error:" + corresp);
				} else {
					this._MessEx.add_wM("Command 'AUTH' Replied. as: \r\n" + corresp);
				}
			}
			this._MessEx.put_wM("Sending 'HELP'...");
			if (smtp.send_and_Check("HELP", 214, ref corresp) <= 0) {
				this._MessEx.add_wM("[Error] \"HELP\" error:" + corresp);
				smtp.Disconnect();
				this.sendTest.setNull();
				return false;
			}
			this._MessEx.add_wM("Command 'HELP' Replied. Result is: \r\n" + corresp);

			smtp.Disconnect();
			this.sendTest.setNull();
			return true;
		}
		#endregion
		#region SMTPの他の情報
		StringUtil _MessEx; // 送信テストのメッセージ

		/// <summary>
		/// Takes every queued test message off _MessEx and joins them with CRLF; returns null when
		/// there was nothing queued.
		/// </summary>
		public String get_MessEx()
		{
			String rtn = "";
			while (true) {
				String o = null;
				int ret = this._MessEx.getTop_wM(ref o, true);
				if (ret == this._MessEx.NullIndex) {
					break;
				}
				rtn = rtn + o + "\r\n";
			}
			if (rtn.Length < 1) {
				return null;
			}
			return rtn;
		}
		/// <summary>
		/// Per-server event log; each entry holds tick time, server name and message text.
		/// </summary>
		private SSSutil _SmtpInfo;
		/// <summary>
		/// SSSutil による共通フォーマットの送信サーバ情報収集
		/// </summary>
		/// <param name="serverName"></param>
		/// <returns></returns>
		public StringUtil collect_SmtpServerInfo(String serverName)
		{
			// An empty or null name returns every entry with its server in brackets. A name
			// returns only entries whose server column matches, without that column. Times are
			// shown with "//" and "::" as separators, and null means no entries.
			int key = -1;
			String[] tmpSTR3 = null;
			String[] tmBuf = null;
			SSSutil tmpSSS = null;

			if (serverName != null) {
				this.log("[collect_SmtpServerInfo] collecting by \""
					+ serverName + "\" ");
				if (serverName.Length < 1) {
					serverName = null;
				}
			}
			if (serverName == null) {
				tmpSSS = this._SmtpInfo.duplicate();
			} else {
				tmpSSS = this._SmtpInfo.collectMembers_nM(1,serverName);
			}
			if (tmpSSS == null) {
				return null;
			}
			if (tmpSSS.Length < 1) {
				return null;
			}

			StringUtil rtn = new StringUtil(null, 0);
			while (true)   	//一項目ずつ読出す
			{
				tmpSTR3 = tmpSSS.getTop_nM(true, ref key);
				if (tmpSTR3 == null) {
					break;
				}
				if (key < 0) {
					break;
				}
				tmBuf = KjTime.convTicksToString(tmpSTR3[0],
						"//", "::");
				if (serverName != null) {
					rtn.put(tmBuf[0] + " " + tmBuf[1] + " " + tmpSTR3[2]);
				} else {
					rtn.put(tmBuf[0] + " " + tmBuf[1]
							+ " [" + tmpSTR3[1] + "] " + tmpSTR3[2]);
				}
			}
			return rtn;
		}

		/// <summary>
		/// サーバ停止リスト
		/// </summary>
		private StringUtil _stopServList;
		/// <summary>
		/// Adding an address that is already listed does nothing; otherwise the stop is recorded in
		/// _SmtpInfo, and send_mails_inside skips that server from its next pass.
		/// </summary>
		public void stopList_add(String server)
		{
			if (this._stopServList.Contains(server)) {
				return;
			}
			//サーバ停止リストに追加する
			this._stopServList.put(server);
			this._SmtpInfo.put_nM(KjTime.Now.ToString(), server,
					"[Info] SMTPサーバ \""+server+"\" へのアクセスは停止されました.\r\n");
		}
		public bool stopList_isExists(String server)
		{
			return this._stopServList.Contains(server);
		}
		/// <summary>
		/// Removal is recorded in _SmtpInfo only when the server was actually listed.
		/// </summary>
		public void stopList_remove(String server)
		{
			if (!(this._stopServList.Contains(server))) {
				return;
			}
			this._stopServList.deleteOne_ssC(server);
			this._SmtpInfo.put_nM(KjTime.Now.ToString(), server,
					"[Info] SMTPサーバ \"" + server + "\" へのアクセスが再開されました.\r\n");
		}
		/// <summary>
		/// Seeds the stop list from the registry values under "smtp.stopList"; null entries are
		/// skipped.
		/// </summary>
		private void stopList_init()
		{
			if (this._reg == null) {
				return;
			}
			this._stopServList = new StringUtil(null, 0);
			//レジストリから読込む
			StringUtil al = this._reg.getValues("smtp.stopList");
			if (al == null) {
				return;
			}
			int nLine = al.Length;
			this.log("[stopList_init] " + nLine.ToString()
					+ " servers is detected in _reg.");
			for (int i = 0; i < nLine; i++) {
				String str = al.getString(i);
				if (str == null) {
					continue;
				}
				this._stopServList.put(str);
				this.log("[stopList_init] Stop SMTP access to \"" + str + "\" ");
			}
		}
		#endregion
	}
}
