/*
 * Fetches mail from one POP3 account on a background thread and keeps an XML mail list up to date
 * with it. exec loads the account's config, or writes a default pop3.cfg template when there is
 * none. It then fills the shared fields _pop3_dirCfg, _pop3_dir and _pop3_DONE, starts
 * Thread_GoPop3, and polls _pop3_DONE until the worker sets it or the wait limit passes. The
 * worker reads its settings and merges pending side files into the list through refresh_listFile.
 * It then runs the Pop3_access transfer, appends one <mail> block per received file in
 * write_mailList, and writes the prevNum and condition files. Results come back to callers through
 * _receivedMailCount and _moreMailOnServer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using TorveNix;
using KjTcpIp;

namespace BelvaVel {
	public class ElvaTo_pop3Thread {
		private ElvaTo	_ElvaTo;
		private	DbgLog	_log;
		private	DbgLog	_klog;
		private string	_p3conf_fname;
		/// <summary>
		/// Cleared when the worker starts and set from Pop3_access after the transfer; callers read
		/// it through is_moreMailOnServer after exec returns.
		/// </summary>
		private	bool	_moreMailOnServer;
		private	string	_tZone;
		/// <summary>
		/// Zeroed and set only inside pop3_exec; exec copies it out after waiting, so when the
		/// worker leaves early the reported count is whatever the field last held.
		/// </summary>
		private	int		_receivedMailCount;

		//-----------------------------------------------
		private StringUtil	_pop3_dirCfg;
		/// <summary>
		/// Created false by exec just before the worker starts; Thread_GoPop3 sets Value to 1 on
		/// each of its return paths, which ends exec's polling loop.
		/// </summary>
		private	MonitoredInt	_pop3_DONE;
		private	string		_pop3_dir;
		/// <summary>
		/// Rebuilt from pop3.copyDirect on every pop3_exec; each entry holds four strings (key,
		/// mode, dir, macro) that write_mailList tests against the subject.
		/// </summary>
		private	TripleStr	_copyDirec;

		public ElvaTo_pop3Thread(ElvaTo elvato) {
			_ElvaTo			= elvato;
			_moreMailOnServer	= false;
			_log	= null;
			// Both settings fall back to defaults when the keys are missing: a pop3_dir.txt under
			// ElvaTo.CtrlDir, and KjTime.LocalTimeOffset, which write_mailList later passes to
			// get_date.
			_p3conf_fname	= _ElvaTo.Config.getValue_ssC("pop3.access.file", ElvaTo.CtrlDir + "\\pop3_dir.txt");
			_tZone	= _ElvaTo.Config.getValue_ssC("RenvoTix.mail.localTime", KjTime.LocalTimeOffset);
		}


		public bool	is_moreMailOnServer() {
			return _moreMailOnServer;
		}
		public void	set_log(DbgLog log) {
			_log	= log;
		}
		public void	set_klog(DbgLog klog) {
			_klog	= klog;
		}

		// --------------------------------
		private void klog(string mess) {
			if (_klog == null) {
				return;
			}
			_klog.wLog(mess);
		}
		private void log(string mess) {
			if (_log == null) {
				return;
			}
			_log.wLog("[pop3Th]" + mess);
		}
		/// <summary>
		/// Errors carry the "[!][pop3Th]" tag; when an exception is given, its full text goes on a
		/// second line.
		/// </summary>
		private	void eLog(string str, Exception ex) {
			if (_log == null) {
				return;
			}
			_log.wLog("[!][pop3Th]" + str);
			if (ex != null) {
				_log.wLog(" Exception Inf:" + ex.ToString() );
			}
		}


		//--------------------------------
		// 
		public bool	exec(string ev_name, out int recvMailCount) {
			// -1 stays as the result when no transfer was started, that is, when the config is
			// missing or the thread could not be created.
			recvMailCount	= -1;
			string	fun	= "[exec][" + ev_name + "]";
			string	path0;
			StringUtil	p3_config	= _ElvaTo.get_serverConf(ev_name, out path0);
			// With no pop3.cfg found, a template with placeholder user and password is written
			// into path0 and exec returns false; a later exec will load that file.
			if (p3_config == null) {
				eLog("[exec] pop3.cfg NOT found in \"" + path0 + "\"", null);
				KjLog	klog1	= new KjLog(true, path0, "pop3", "cfg");
				klog1.writeText_open("shift_jis", true, "\r\n", true);
				klog1.writeText_one("# \"pop3.cfg\" Default creation.");
				klog1.writeText_one("");
				klog1.writeText_one("pop3.server:");
				klog1.writeText_one("#pop3.port: 110");
				klog1.writeText_one("#pop3.secure: ");
				klog1.writeText_one("#pop3.apop: false");
				klog1.writeText_one("pop3.user: USER");
				klog1.writeText_one("pop3.pass: PASSWORD");
				klog1.writeText_one("pop3.fileDir: \"" + path0 + "\\fileDir\" ");
				klog1.writeText_one("pop3.mailList: \"" + path0 + "\\mailList.xml\" ");
				klog1.writeText_one("pop3.conditionFile: \"" + path0 + "\\condition.txt\" ");
				klog1.writeText_one("pop3.stopFile: \"" + path0 + "\\access_stop.txt\" ");
				klog1.writeText_one("#pop3.time.oneMailWait:    240");
				klog1.writeText_one("#pop3.time.waitSecForReply: 60");
				klog1.writeText_one("#pop3.deleteMail: yes");
				klog1.writeText_one("#pop3.filter: \"" + path0 + "\\filter.txt\" ");
				klog1.writeText_one("#pop3.retrMaxSize: 1000000 ");
				klog1.Close();
				return	false;
			}

			// The worker takes no arguments and reads these fields, so they must be set before
			// Start; a second exec on the same instance would overwrite them.
			_pop3_dirCfg	= p3_config;
			_pop3_dir		= path0;
			_pop3_DONE	= new MonitoredInt(false);
			Thread	th0	= null;
			try {
				th0	= new Thread(new ThreadStart( this.Thread_GoPop3));
				// A background thread does not keep the process alive if the application exits
				// while a transfer is hung.
				th0.IsBackground	= true;
				th0.Start();
			} catch (Exception e) {
				eLog(fun, e);
				return	false;
			}
			log(fun + " Wait start. (Watching _pop3_DONE)" );
			int i;
			// Polls every 50 ms for up to 480000 ms; i only sums the sleep steps, so the "Elapsed"
			// value logged below leaves out time spent outside Sleep.
			for (i = 0; i <= 480000; i += 50) {
				if (_pop3_DONE.isTrue)	break;
				Thread.Sleep(50);
			}
			log(fun + " Exited Thread_GoPop3() waiting loop");
			// A worker still running after the limit is aborted; exec still returns true and
			// reports the current _receivedMailCount.
			if (_pop3_DONE.isFalse) {
				// Thread_GoPop3()を終了させる
				try {
					th0.Abort();
					th0	= null;
				}catch {
				}
			}
			recvMailCount	= _receivedMailCount;
			log(fun + " Wait done. Elapsed " + i + "[msec]" + ", recvMailCount=" + recvMailCount);
			return true;
		}//* exec()

		private void Thread_GoPop3() {
			string	pop_fun	= "[Thread_GoPop3][" + _pop3_dir + "]";
			log(pop_fun + KjString.str_Enter);
			_moreMailOnServer	= false;
			if (_pop3_dirCfg == null) {
				eLog(pop_fun + " No config!", null);
				_pop3_DONE.Value	= 1;
				return;
			}
			// 実行中断ファイル
			string	stopFile	= _pop3_dirCfg.getValue_ssC("pop3.stopFile", null);
			// While the stop file exists, the server is not contacted at all; only the pending
			// side files are merged into the mail list.
			if (KjFile.Exists(stopFile, true)) {
				log(pop_fun + " Stop file \"" + stopFile + "\" exists!");
				log(pop_fun + " Enter refresh_listFile()...");
				refresh_listFile();
				log(pop_fun + " refresh_listFile() DONE.");
				_pop3_DONE.Value	= 1;
				log(pop_fun + " Exit.");
				return;
			}
			// プロバイダServerは1つなので、ここで確定ではあるが、わかりやすい位置に置いておく
			string	server	= _pop3_dirCfg.getValue_ssC("pop3.server", null);
			int		port	= _pop3_dirCfg.getValue_asInt("pop3.port", 110);

			// ユーザープロバイダアカウントは1つなので、ここで確定ではあるが、わかりやすい位置に置いておく
			string	user	= _pop3_dirCfg.getValue_ssC("pop3.user", "pop3User@example.com");
			string	pass	= _pop3_dirCfg.getValue_ssC("pop3.pass", "pop3Pass");

			string	fileDir	= _pop3_dirCfg.getValue_ssC("pop3.fileDir", _pop3_dir + "\\fileDir");

			// The flags are joined into one string; for example, apop true and secure "SSL" give
			// "|APOP||SSL|", and apop false with no secure value gives "||".
			string	option	= "";
			if (_pop3_dirCfg.getValue_asBool("pop3.apop", false))
				option	+= "|APOP|";
			string	strSecure	= _pop3_dirCfg.getValue_ssC("pop3.secure", "");
			option	+= "|" + strSecure + "|";
			int		retrMaxSize	= _pop3_dirCfg.getValue_asInt("pop3.retrMaxSize", -1);

			int		waitSecForReply	= _pop3_dirCfg.getValue_asInt("pop3.time.waitSecForReply", 60);
			int		oneMailWait		= _pop3_dirCfg.getValue_asInt("pop3.time.oneMailWait", 300);
			log(pop_fun + " oneMailWait=" + oneMailWait + " waitSecForReply=" + waitSecForReply + " retrMaxSize=" + retrMaxSize);
			pass	= Rossa.decode(pass);

			int		prevNum;
			int		remaSize;
			// In keep-on-server mode, the saved position is read back and handed to Pop3_access so
			// that it can resume. When mail is deleted, any saved prevNum.txt is removed so that a
			// later switch of mode does not resume from a stale point.
			bool	deleteMail	= _pop3_dirCfg.getValue_asBool("pop3.deleteMail", true, false);
			if (!deleteMail) {
				prevNum	= read_prevNum(out remaSize);
			}else {
				remaSize	= -1;
				prevNum		= 0;
				del_prevNum();
			}

			if (server == null) {
				eLog(pop_fun + " pop3.server is NOT defined!", null);
				_pop3_DONE.Value	= 1;
				return;
			}
			fileDir	= KjLog.convert_Keywords(fileDir);
			log(pop_fun + "[" + server + "] Transacting...");

			// Received files go into a per-date folder under fileDir, created on demand by
			// get_todayDir.
			string	fDirToday	= get_todayDir(fileDir);

			Pop3_access	p3	= new Pop3_access(server, port, fDirToday, option);
			p3.WaitSecForReply.Value	= waitSecForReply;
			p3.OneMailWait.Value		= oneMailWait;

			string	rrFname	= _pop3_dirCfg.getValue_ssC("pop3.set_comRecvReplyFname_DEBUG", null);
			if (rrFname != null) {
				p3.comRecvReplyFname_DEBUG	= rrFname;
			}
			p3.log	= _log;
			p3.set_user(user, pass);
			p3.RetrMaxSize	= retrMaxSize;

			if (!deleteMail) {
				p3.set_prevNum(prevNum, remaSize);
			}
			// prevNum is saved after the transfer even if it failed, and the condition file always
			// records the outcome together with p3's error code.
			bool	rslt	= pop3_exec(p3, fDirToday);
			if (!deleteMail) {
				write_prevNum(p3);
			}
			writeConditionFile(rslt, p3.errorNo_MailReceive);

			_moreMailOnServer	= p3.is_moreMailOnServer();

			p3	= null;
			_pop3_DONE.Value	= 1;
			log(pop_fun + "[" + server + "] Exited.");
		}//* Thread_GoPop3()

		/// <summary>
		/// Reads prevNum and remainSize from prevNum.txt in the account folder; a missing file
		/// gives 0 and -1, the same values used in delete mode.
		/// </summary>
		private int	read_prevNum(out int remaSize) {
			log("[read_prevNum] \"remain on server\" mode.");
			KjLog	kprev	= new KjLog(false, _pop3_dir, "prevNum","txt");
			StringUtil	su_prev	= kprev.readFile_flags(KjLog.rMode.NOWAIT | KjLog.rMode.CNVTEXT, 0);
			if (su_prev == null) {
				log("[read_prevNum] no file, prevNum=0");
				remaSize	= -1;
				return	0;
			}
			int	prevNum	= su_prev.getValue_asInt("prevNum", 0);
			remaSize	= su_prev.getValue_asInt("remainSize", -1);
			log("[read_prevNum] Reading key, Got prevNum=" + prevNum + " remaSize=" + remaSize);
			return	prevNum;
		}//* read_prevNum()
		private void	write_prevNum(Pop3_access p3) {
			// A basePointLast below 1 writes nothing, so the previous prevNum.txt stays in place;
			// remainCount is stored but read_prevNum does not read it back.
			int prevNum	= p3.basePointLast;
			if (prevNum < 1)	return;
			int	remainSize	= p3.remainInfo_size;
			int remainCount	= p3.remainInfo_count;
			KjLog	kprev	= new KjLog(true, _pop3_dir, "prevNum","txt");
			kprev.writeText_open("UTF-8", true, "\r\n", true);
			kprev.writeText_one("prevNum: " + prevNum);
			kprev.writeText_one("remainSize: " + remainSize);
			kprev.writeText_one("remainCount: " + remainCount);
			kprev.Close();
		}
		private	void	del_prevNum() {
			KjFile.Delete(_pop3_dir + "\\prevNum.txt");
		}
		
		/// <summary>
		/// Writes the boolean result ("True"/"False") and a dated status line; codes 0, 2, 3 and 4
		/// get a suffix text, and any other code gets an empty one.
		/// </summary>
		private void	writeConditionFile(bool rslt, int pop3_errorCode) {
			string	sufix	= "";
			if (pop3_errorCode == 0)			sufix	= " OK";
			else if (pop3_errorCode == 2)	sufix	= " TCP/IP接続不可";
			else if (pop3_errorCode == 3)	sufix	= " TCP/IP接続不可(timeOut含む)";
			else if (pop3_errorCode == 4) sufix	= " User/Pass異常";

			string	condFile	= _pop3_dirCfg.getValue_ssC("pop3.conditionFile", null);
			if (condFile == null) {
				log("[writeConditionFile] pop3.conditionFile is NOT defined in pop3's cfg.");
				return;
			}
			KjLog	kcond	= new KjLog(condFile, true);
			kcond.writeText_open("UTF-8", true, "\r\n", true);
			kcond.writeText_one(rslt.ToString());
			kcond.writeText_one_withDate(sufix, "  ");
			kcond.Close();
			kcond	= null;
		}//* writeConditionFile()

		// ret	:	true==OK
		private bool	pop3_exec(Pop3_access p3, string fDirToday) {
			bool	ans	= true;
			string	fun	= "[pop3_exec]";
			log(fun + KjString.str_Enter + ", fDirToday=" + fDirToday);
			_receivedMailCount	= 0;
			refresh_listFile();
			log(fun + " refresh_listFile() DONE");
			if (_pop3_dirCfg.getValue_asBool("debug.SV4.pop3NG", false, false)) {
				p3.debug_pop3NG	= true;
			}
			// The fallback here is 246, while Thread_GoPop3 uses 300 for the same key, so an
			// absent key gives different values to OneMailWait and to receive().
			int		oneMailWait	= _pop3_dirCfg.getValue_asInt("pop3.time.oneMailWait", 246);

			// 自動コピーの定義 <i>...</i> を読み込む
			_copyDirec	= null;
			// pop3.copyDirect holds <i>...</i> items. Items that do not start with <i>, or do not
			// unpack into exactly four parts, are skipped, and the list stays null if none is
			// valid.
			string	cpDef	= _pop3_dirCfg.cfgValue_get("pop3.copyDirect", false);
			if (cpDef != null) {
				StringUtil	su_cp	= KjString.split_by_embracingString(cpDef, "<i>", "</i>");
				if (su_cp != null && su_cp.Length >= 1) {
					string	item;
					while ((item = su_cp.getTop(true)) != null) {
						if (!item.StartsWith("<i>"))	continue;
						item	= KjString.tagUnpack(item, "i");
						string[]	parts	= KjString.yinyangUnpack(item);
						if (parts == null || parts.Length != 4)	continue;
						if (_copyDirec == null)	_copyDirec	= new TripleStr(0, 4);
						_copyDirec.add_nM(parts);
					}
				}
			}
			if (ElvaTo.DebugNow && _copyDirec != null) {
				_copyDirec.Log	= _log;
				_copyDirec.dump();
			}

			log(fun + " Let's  p3.receive(" + oneMailWait + ")...");
			if (!p3.receive(oneMailWait)) {
				log(fun + " Error noticed by receive() method.");
				ans	= false;
				klog("[Error] POP3サーバのアクセスでエラーが発生しました。(" + p3.get_HostPortString(":") + ")");
			}
			int		count	= p3.mail_count;
			if (count < 1) {
				log(fun + " p3.receive() : POP3に、新規メールはありません.");
				return	ans;
			}
			_receivedMailCount	= count;
			log(fun + " p3.receive() : POP3から" + count.ToString() + "件受信しました.");
			klog("[INFO] POP3から" + count.ToString() + "件受信しました.");

			string	fname;
			// The loop relies on each read of mail_fname giving the next file name and finally
			// null. An exception on one mail is logged and the next mail is still listed.
			while ((fname = p3.mail_fname) != null) {
				try {
					write_mailList(fDirToday, fname);
				} catch (Exception e) {
					eLog(fun + " ? write_mailList()", e);
				}
			}
			log(fun + " Ends as " + ans.ToString() + ". fDirToday=\"" + fDirToday + "\" ");
			return	ans;
		}//* pop3_exec()

		/// <summary>
		/// The static overload does the work; its text log is collected in a StringBuilder and
		/// written as a single log entry.
		/// </summary>
		private void	refresh_listFile() {
			StringBuilder	sb	= new StringBuilder(1024);
			refresh_listFile(_pop3_dirCfg, sb);
			log(sb.ToString());
			return;
		}//*  refresh_listFile()
		/// <summary>
		/// Merges the side files (.deleted, .notFound, .reFwd, .flags, .yonda) into the ".use"
		/// list, then appends ".apd" and deletes the side files it read, whether or not the merge ran.
		/// </summary>
		public static	void	refresh_listFile(StringUtil pop3Conf, StringBuilder dLog) {
			string	pop_fun	= "[refresh_listFile]";
			KjLog		tmp;
			string		rslt;
			string		mL_fname	= pop3Conf.getValue_ssC("pop3.mailList", null);
			if (mL_fname == null) {
				if (dLog != null) {
					dLog.Append(pop_fun + " \"pop3.mailList\" is NOT defined in config. " + "\r\n");
				}
				return;
			}
			mL_fname	= KjLog.convert_Keywords(mL_fname);
			StringUtil	su_not		= null;
			StringUtil	su_reF		= null;
			StringUtil	su_fwdF		= null;
			StringUtil	su_yonF		= null;
			StringUtil	su_delF		= null;
			bool	existF  = false;
			// The .reFwd and .flags files are read with BLOCK_U and without CNVTEXT, while
			// .notFound, .yonda and .deleted use CNVTEXT; each read waits up to 20000 ms.
			KjLog.rMode	readMode_1	= KjLog.rMode.NOWAIT | KjLog.rMode.BLOCK_U | KjLog.rMode.BLOCK;
			KjLog.rMode	readMode_2	= KjLog.rMode.NOWAIT | KjLog.rMode.CNVTEXT | KjLog.rMode.BLOCK;
			string	ff_not	= mL_fname + ".notFound";
			if (KjFile.Exists(ff_not)) {
				tmp	= new KjLog(ff_not);
				su_not	= tmp.readFile_flags(readMode_2, 20000);
				if (su_not == null)	ff_not	= null;	// unread, so kept for the next pass
				else if (su_not.Length > 0)	existF	= true;
			}
			if (su_not == null)	su_not	= new StringUtil(null);
			string	ff_reF	= mL_fname + ".reFwd";
			if (KjFile.Exists(ff_reF)) {
				tmp	= new KjLog(ff_reF);
				su_reF	= tmp.readFile_flags(readMode_1, 20000);
				if (su_reF == null)	ff_reF	= null;	// unread, so kept for the next pass
				else if (su_reF.Length > 0)	existF	= true;
			}
			if (su_reF == null)	su_reF	= new StringUtil(null);

			string	ff_fwdF	= mL_fname + ".flags";
			if (KjFile.Exists(ff_fwdF)) {
				tmp	= new KjLog(ff_fwdF);
				su_fwdF	= tmp.readFile_flags(readMode_1, 20000);
				if (su_fwdF == null)	ff_fwdF	= null;	// unread, so kept for the next pass
				else if (su_fwdF.Length > 0)	existF	= true;
			}
			if (su_fwdF == null)	su_fwdF	= new StringUtil(null);

			string	ff_yon	= mL_fname + ".yonda";
			if (KjFile.Exists(ff_yon)) {
				tmp	= new KjLog(ff_yon);
				su_yonF	= tmp.readFile_flags(readMode_2, 20000);
				if (su_yonF == null)	ff_yon	= null;	// unread, so kept for the next pass
				else if (su_yonF.Length > 0)	existF	= true;
			}
			if (su_yonF == null)	su_yonF	= new StringUtil(null);

			// .deleted Ver2.63
			string	f_del	= mL_fname + ".deleted";
			if (KjFile.Exists(f_del) ) {
				tmp	= new KjLog(f_del);
				if (dLog != null) dLog.Append(pop_fun + " File \"" + f_del + "\" LOCKED for read." + "\r\n");
				su_delF	= tmp.readFile_flags(readMode_2, 20000);
				if (dLog != null) dLog.Append(pop_fun + " File \"" + f_del + "\" UNLOCKED." + "\r\n");
				if (su_delF == null)	f_del	= null;	// unread, so kept for the next pass
				else if (su_delF.Length > 0)	existF	= true;
			}
			if (su_delF == null)	su_delF	= new StringUtil(null);

			// This loop runs at most once because of the break at its end; it is entered only when
			// some side file had at least one line.
			while (existF) {
				if (dLog != null) {
					dLog.Append(pop_fun + " Enter WhileLoop, mL_fname=\"" + mL_fname + "\" " + "\r\n");
					dLog.Append(pop_fun + " .notFound file contains " + su_not.Length + " lines." + "\r\n");
					dLog.Append(pop_fun + " .reFwd file contains    " + su_reF.Length +  " lines." + "\r\n");
					dLog.Append(pop_fun + " .flags file contains    " + su_fwdF.Length +  " lines." + "\r\n");
					dLog.Append(pop_fun + " .yonda file contains    " + su_yonF.Length +  " lines." + "\r\n");
					dLog.Append(pop_fun + " .deleted file contains  " + su_delF.Length +  " lines." + "\r\n");
				}
				string	f_src	= mL_fname + ".use";
				long	tikSt	= KjTime.Now;
				byte[]	dbgd	= null;
				int		dbgLen	= -1;
				if (dLog != null) {
					dLog.Append(pop_fun + " Read usefile \"" + f_src + "\"... " + "\r\n");
				}
				// The whole .use list is read as bytes up to 30000 ms, then closed and unlocked
				// before the rewrite starts.
				KjLog	kio	= new KjLog(f_src);
				kio.readBinData(-1, ref dbgd, out dbgLen, 30000);
				kio.Close();
				kio.UnsetMutex();
				kio	= null;
				if (dLog != null) {
					dLog.Append(pop_fun + " Red usefile \"" + f_src + "\" " + "\r\n");
				}

				System.Threading.Thread.Sleep(10);
				long	diffSec	= KjTime.getDiff_tik2sec(tikSt);
				if (dLog != null) {
					dLog.Append(pop_fun + "su_src読込時間[sec]=" + diffSec + " " + "\r\n");
				}

				tikSt	= KjTime.Now;
				KjLog	klogw	= new KjLog(mL_fname + ".wri", false);
				klogw.writeText_open("utf-8", true, "\r\n", true);
				int		ip	= 0;
				string	enm	= "utf-8";
				Encoding	unicode_enc	= TextEnc.getEncoding( ref enm );
				for(;;) {
					// get_XmlDataBlockByte advances ip past each <mail> block and returns null
					// after the last one, which ends the loop.
					byte[]	dd	= KjByte.get_XmlDataBlockByte(dbgd, dbgLen, "mail", ref ip);
					if (dd == null)	break;
					KjString	tKjs	= new KjString(unicode_enc.GetString(dd));
					string	origf	= tKjs.Xml_getElement_wConv("source", "");
					// The source is lowercased before lookup; .deleted, .notFound and .yonda are
					// searched with getIndex_igC, while .reFwd and .flags use getIndex.
					origf	= origf.ToLower();

					// 定義ファイルによる状態反映
					// ・取消し・統合・未読化
					int	idx	= su_delF.getIndex_igC(origf);
					// Not found
					if (idx == su_delF.NullIndex)	idx	= su_not.getIndex_igC(origf);
					// A source listed in .deleted, or else in .notFound, gets an index other than
					// the not-found marker, and its block is left out of the .wri file.
					if (idx == su_not.NullIndex) {
						// reFwd
						if ((idx = su_reF.getIndex(origf)) != su_reF.NullIndex) {
							if (dLog != null) {
								dLog.Append(pop_fun + " Detect origf=\"" + origf + "\" in su_reF, idx=" + idx + "\r\n");
							}
							if (mailFlags.updateXml_reFwd(tKjs, idx)) {
								if (dLog != null) {
									dLog.Append(pop_fun + " 'blk' updated" + "\r\n");
								}
							}
						}
						// フラグ付け
						if ((idx = su_fwdF.getIndex(origf)) != su_fwdF.NullIndex) {
							if (dLog != null) {
								dLog.Append(pop_fun + " Detect origf=\"" + origf + "\" in su_flgF, idx=" + idx + "\r\n");
							}
							// The line position in .flags decides the mark: a match on the first
							// line (index 0) clears the flag, and a match on any later line sets
							// it to "*".
							if (idx == 0)	tKjs.setXml("flag", "");
							else		tKjs.setXml("flag", "*");
						}
						// 読んだ
						if ((idx = su_yonF.getIndex_igC(origf)) != su_yonF.NullIndex) {
							if (dLog != null) {
								dLog.Append(pop_fun + " Detect origf=\"" + origf + "\" in su_yonF, idx=" + idx + " " + "\r\n");
							}
							// A source listed in .yonda loses the "NEW!" value that write_mailList
							// gave mark1.
							tKjs.setXml("mark1", "");
						}

						klogw.writeText_one(tKjs.ToString());
					} else if (dLog != null) {
						dLog.Append(pop_fun + " Delete section of \"" + origf + "\" " + "\r\n");
					}
					System.Threading.Thread.Sleep(0);
				}
				klogw.Close();
				diffSec	= KjTime.getDiff_tik2sec(tikSt);
				if (dLog != null) {
					dLog.Append(pop_fun + "wri_f記録時間[sec]=" + diffSec + " " + "\r\n");
				}

				// .wri replaces .use under the .use mutex, so writers that take the same mutex do
				// not interleave with the swap; an "NG:" result is only logged.
				Mutex	mtx2	= KjLog.UseMutex(mL_fname + ".use", 30000);
				rslt	= klogw.Rename(mL_fname + ".use", true);
				if (rslt.StartsWith("NG:") ) {
					if (dLog != null) {
						dLog.Append(pop_fun + " rename() ERROR! " + rslt + " " + "\r\n");
					}
				}
				KjLog.FreeMutex(mtx2);
				mtx2	= null;
				dbgd	= null;
				dbgLen	= -1;
				System.Threading.Thread.Sleep(10);
				break;
			}
			if (dLog != null) {
				dLog.Append(pop_fun + "[OK] \".reFwd\", \".notFound\", \".yonda\" transaction DONE." + "\r\n");
			}
			// Pending .apd lines are written into .use after the merge and .apd is deleted, but
			// only when it could be read.
			if (KjFile.Exists(mL_fname + ".apd")) {
				if (dLog != null) {
					dLog.Append(pop_fun + " Transact \".apd\" file. \"" + mL_fname + ".apd\" " + "\r\n");
				}
				KjLog	apLog	= new KjLog(mL_fname + ".apd", false/*mutex*/);
				StringUtil	su	= apLog.readFile_flags(KjLog.rMode.CNVTEXT | KjLog.rMode.BLOCK | KjLog.rMode.BLOCK_U, 30000);
				apLog.UnsetMutex();
				if (null != su) {
					KjLog	wURLog	= new KjLog(mL_fname + ".use");
					wURLog.writeText_open("utf-8", false, "\r\n", true, 30000);
					wURLog.writeStringUtil(su);
					wURLog.Close();
					wURLog.UnsetMutex();
					wURLog	= null;
					KjFile.Delete(mL_fname + ".apd");
				}
			}
			// Side files are removed only when they were read. A file that existed but was empty
			// is deleted, and one whose read returned null is left for the next call.
			if (ff_not != null)	KjFile.Delete(ff_not);
			if (ff_reF != null)	KjFile.Delete(ff_reF);
			if (ff_fwdF != null)	KjFile.Delete(ff_fwdF);
			if (ff_yon != null)	KjFile.Delete(ff_yon);
			if (f_del != null)	KjFile.Delete(f_del);
			if (dLog != null) {
				dLog.Append(pop_fun + " End." + "\r\n");
			}
		}//*  refresh_listFile()


		/// <summary>
		/// Builds base\[YYYY]\[MM]\[DD], passes it through convert_Keywords, and creates the
		/// folder.
		/// </summary>
		private string	get_todayDir(string	base_dir) {
			// An empty base folder falls back to ELVATO_HOME, or C:\ElvaTo when that is unset.
			if (KjString.isNOZLS(base_dir))	base_dir	= _ElvaTo.Config.getValue_wM("ELVATO_HOME", "C:\\ElvaTo");
			string	fDirToday	= base_dir + "\\[YYYY]\\[MM]\\[DD]";
			// Collapses doubled separators; for example, a base of "D:\mail\" first gives
			// "D:\mail\\[YYYY]..." and then "D:\mail\[YYYY]\[MM]\[DD]".
			fDirToday	= fDirToday.Replace("\\\\", "\\");
			fDirToday	= KjLog.convert_Keywords(fDirToday) ;
			KjDir.createDir(fDirToday, true);
			return	fDirToday;
		}


		// ret	==	false:「List work」に出来なかった
		private bool	write_mailList(string fDirToday, string fname) {
			// Returns false only when pop3.mailList is unset, and pop3_exec ignores the result.
			// Otherwise it appends one <mail> block to the ".use" list and runs any matching copy
			// rules.
			string	wl_fun	= "[write_mailList][" + fname + "]";
			MailAnalyze	ma_src	= new MailAnalyze(true, fDirToday, fname, MailAnalyze.DotMode.UNKNOWN);
			ma_src.set_log(_log);
			byte[]		headerByte;
			int			bodyPoint;
			ma_src.analyze_headerOnly(out headerByte, out bodyPoint);
			log(wl_fun + " boundary=" + ma_src.get_boundary());
			string	mailList_fname	= _pop3_dirCfg.getValue_ssC("pop3.mailList", null);
			mailList_fname	= KjLog.convert_Keywords(mailList_fname);
			if (KjString.isNOZLS(mailList_fname)) {
				log(wl_fun + " \"pop3.mailList\" is NOT defined in config.");
				return	false;
			}
			log(wl_fun + " pop3.mailList=\"" + mailList_fname + "\"");

			string	subject	= ma_src.get_subject("");
			string[]	fromAr	= ma_src.get_From(false, "", "");
			string	fromAddr	= fromAr[0];
			string	fromName	= fromAr[1];
			// These values stay as the result when get_date does not overwrite its ref arguments.
			string	dateYMD		= "2000/01/01";
			string	dateHMS		= "00:00:00";
			long	dateTick	= ma_src.get_date(_tZone, ref dateYMD, ref dateHMS);
			string	contentType	= ma_src.get_headerStr("content-type", null, true);
			string	toAddr		= ma_src.get_toAddress("");
			string	ReceivedList	= ma_src.get_ReceivedList();

			long	recvTick	= KjTime.Now;
			string[]	recvLocal	= KjTime.convTicksToString(recvTick, "//", "::");
			string	recvDateYMD	= recvLocal[0];
			string	recvDateHMS	= recvLocal[1];

			// The "source" value written here is what refresh_listFile later lowercases and looks
			// up in the side files; the .use mutex is held for up to 30000 ms.
			KjLog	wr_log	= new KjLog(mailList_fname + ".use", true);
			wr_log.writeText_open("utf-8", false, "\r\n", false, 30000);
			wr_log.writeXml_sTag("mail", null);
			wr_log.writeXml_tag("subject", subject);
			wr_log.writeXml_tag("from-addr", fromAddr);
			wr_log.writeXml_tag("from-name", fromName);
			wr_log.writeXml_tag("date-ymd", dateYMD);
			wr_log.writeXml_tag("date-hms", dateHMS);
			wr_log.writeXml_tag("date-ticks", dateTick.ToString());
			wr_log.writeXml_tag("source", fname);
			wr_log.writeXml_tag("content-type", contentType);
			wr_log.writeXml_tag("recv-ymd", recvDateYMD);
			wr_log.writeXml_tag("recv-hms", recvDateHMS);
			wr_log.writeXml_tag("recv-ticks", recvTick.ToString());
			wr_log.writeXml_tag("to-addr", toAddr);
			wr_log.writeXml_tag("size", KjFile.Size(fname).ToString());
			// New entries start with mark1 "NEW!" and empty flag and reFwd fields, which
			// refresh_listFile changes according to the .yonda, .flags and .reFwd files.
			wr_log.writeXml_tag("mark1", "NEW!");
			wr_log.writeXml_tag("flag", "");
			wr_log.writeXml_tag("reFwd", "");
			wr_log.writeXml_tag("recvIpList", ReceivedList);
			wr_log.writeXml_eTag("mail");
			wr_log.Close();
			wr_log.UnsetMutex();
			log(wl_fun + " Appended to the list. \"" + wr_log.FileName + "\"");
			wr_log	= null;

			// Every rule is tested against each mail, so one mail can be copied to several
			// folders.
			if (_copyDirec != null && subject != null) {
				// リストに記載された文字列に合致する場合「自動コピー」を行う
				int			tri_1	= -1;
				TripleObj	tnode0	= _copyDirec;
				TripleObj	node1	= null;
				while (tnode0 != null) {
					object[]	objAr	= null;
					int	idx	= tnode0.fetchNext(ref tri_1, ref objAr, ref node1);
					if (idx == tnode0.NullIndex || objAr == null) {
						break;
					}
					string	key	= objAr[0] as string;
					string	mode	= objAr[1] as string;
					string	dir	= objAr[2] as string;
					string	macro	= objAr[3] as string;
					if (ElvaTo.DebugNow) {
						log(wl_fun + " key=" + key + " mode=" + mode + " dir=" + dir + " macro=" + macro + " subj=" + subject);
					}
					bool	matched	= false;
					// This loop runs once; each branch breaks, and a null mode means no match.
					while (mode != null) {
						// A mode shorter than two characters becomes " s", which means a
						// case-sensitive substring test.
						if (mode.Length < 2)	mode	= " s";
						StringComparison	scType	= StringComparison.Ordinal;
						// For example, key "Invoice" with mode "^i" matches the subject "invoice
						// 12", because StartsWith ignores case.
						if (mode[1] == 'i')		scType	= StringComparison.OrdinalIgnoreCase;
						if (mode[0] == '^') {
							// 前方一致
							if (false == subject.StartsWith(key, scType) )	break;
							matched	= true;
							break;
						}
						if (mode[0] == '$') {
							// 後方一致
							if (false == subject.EndsWith(key, scType) )	break;
							matched	= true;
							break;
						}
						// '*' and any other first character both use a substring test.
						if (mode[0] == '*') {
							if (subject.IndexOf(key, 0, scType) < 0)	break;
							matched	= true;
							break;
						}
						// 部分一致
						if (subject.IndexOf(key, 0, scType) < 0)	break;
						matched	= true;
						break;
					}
					if (matched) {
						string	rslt	= KjFile.copyFileAtoB_Ar(fname, dir, null, " (", 2, ")", null);
						// A failed copy sends a POPUP message; a successful one sends MACRO_EXEC
						// with the copy result and the rule's macro, both over UDP to the view
						// address.
						if (rslt.StartsWith("NG:")) {
							eLog(wl_fun + rslt, null);
							string	msg	= "!受信したメールを " + dir + " にコピーできません." + "\r\n" + rslt;
							_ElvaTo.UDPr.putMessage("caution+++POPUP+++" + msg + "+++10+++", 4, ElvaTo.ViewUdpAddr, ElvaTo.ViewUdpPort);
						}else {
							_ElvaTo.UDPr.putMessage("caution+++MACRO_EXEC+++" + rslt + "+++" + macro + "+++", 4, ElvaTo.ViewUdpAddr, ElvaTo.ViewUdpPort);

						}
					}
					// fetchNext returns the next node through node1; the loop ends when it returns
					// null or fetchNext reports no more entries.
					tnode0	= node1;
				}
			}
			return	true;
		}//* write_mailList
	}//* class ElvaTo_pop3Thread
}
