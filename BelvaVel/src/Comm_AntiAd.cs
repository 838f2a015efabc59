/*
 * Handles one UDP control command and manages per-host local redirects. CommXX_AntiAdList
 * dispatches on command[1]: it switches filtering, the banned-URL log and the proxy dump on or
 * off, writes dumps to files, and edits per-host tables. It ends by sending "@antiAd+++" with a
 * status word, the command name and optional fields back to the sender's address. RedirectHosts
 * keeps static state: an ordered list of host patterns and a table of packed redirect info,
 * guarded by _locker, plus a reply table guarded by _replies_locker. localRedirect either serves a
 * mapped local file or asks the viewer over UDP for content. It then polls until a "Redir-Rep"
 * command registers the reply file under its sequence number.
 */
using System;
using System.Collections;


namespace BelvaVel {
/// <summary>
/// Holds only the main object and its logger, so each command is handled on its own with no state
/// kept between calls.
/// </summary>
internal class Comm_AntiAd {
	
	// --------------------------------
	
	ElvaTo _main;
	/// <summary>
	/// May be null; log and eLog then write nothing.
	/// </summary>
	TorveNix.DbgLog _log;

	void log(string mess) {
		if(_log==null) return;
		_log.wLog("[Comm_AntiAd]"+mess);
	}

	void eLog(string str) {
		if(_log==null) return;
		_log.wLog("[!][Comm_AntiAd]"+str);
	}

	// --------------------------------
	
	public Comm_AntiAd(ElvaTo elvato) {
		_main = elvato;
		// The logger is read once here, so later output goes to the logger that elvato had at
		// construction.
		_log = elvato.Log;
	}

	// --------------------------------

	public void CommXX_AntiAdList(TorveNix.StringUtil rcvData, TorveNix.StringUtil command) {
		// Prefix for this command's log lines, built from command[0].
		string x = "[CommXX_AntiAdList]["+command[0]+"]";
		log(x+TorveNix.KjString.str_Enter+", "+command[1]);
		// rply becomes the status word, and xname and xname2 become optional trailing reply
		// fields; a field left null is omitted from the reply. xname3 only holds intermediate
		// values.
		string rply = null, xname = null, xname2 = null, xname3 = null;
		
		// Reloads the AntiAd list and clears the image reply URLs, but leaves Enable as it was;
		// the reply reports that unchanged state.
		if(command.isEquals(1, "reset")) {
			AsClient.antiad_clearImageReplyUrlList();
			_main.AntiAd.clear_AntiAdList(true);
			if(_main.AntiAd.Enable == true)
				rply = "Enable";
			else
				rply = "Disable";
			ElvaTo.bannedLog_write(ElvaTo.LogType.Reload, "AntiAdフィルタはリロードされました");
			
		} else if(command.isEquals(1, "stop")) {
			_main.AntiAd.Enable = false;
			AsClient.antiad_clearImageReplyUrlList();
			// Any command[2] other than exactly "cuc=enable", including a missing one, turns CUC
			// off.
			if(command.isEquals(2, "cuc=enable"))	_main.AntiAd.CUC_Enable = true;
			else	_main.AntiAd.CUC_Enable = false;
			rply = "Disable";
			if(_main.AntiAd.CUC_Enable)		xname = "cuc=enable";
			else	xname = "cuc=disable";
			ElvaTo.bannedLog_write(ElvaTo.LogType.Stop, "AntiAdは一時的に停止されました");
			
		} else if(command.isEquals(1, "start")) {
			// Unlike "stop", "start" does not clear the image reply URL list.
			_main.AntiAd.Enable = true;
			if(command.isEquals(2, "cuc=enable"))	_main.AntiAd.CUC_Enable = true;
			else	_main.AntiAd.CUC_Enable = false;
			rply = "Enable";
			if(_main.AntiAd.CUC_Enable)		xname = "cuc=enable";
			else	xname = "cuc=disable";
			ElvaTo.bannedLog_write(ElvaTo.LogType.Start, "AntiAdは再開されました (" + xname + ")");
			
		} else if(command.isEquals(1, "status")) {
			if(_main.AntiAd.Enable == true)
				rply = "Enable";
			else
				rply = "Disable";
			if(_main.AntiAd.CUC_Enable)	xname = "cuc=enable";
			else	xname = "cuc=disable";
			
		} else if(command.isEquals(1, "exhost-add")) {
			rply = "Nop";
			// Reply stays "Nop" unless exceptionalHosts_addOne reports that something was added.
			if(_main.AntiAd.exceptionalHosts_addOne(command[2], command[3]))
				rply = "OK";
			xname = command[2];
		 	
		} else if(command.isEquals(1, "exhost-remove")) {
			rply = "Nop";
			if(_main.AntiAd.exceptionalHosts_removeOne(command[2]))
				rply = "OK";
			xname = command[2];
			
		} else if(command.isEquals(1, "exhost-file")) {
			string exhText = _main.AntiAd.exceptionalHosts_toString();
			// The name argument is command[1], which here is always the literal "exhost-file". The
			// reply returns the resulting file name.
			TorveNix.KjLog exhFile = new TorveNix.KjLog(ElvaTo.WorkDir, command[1], 0, "txt");
			exhFile.writeText_openAfresh("UTF-8", true);
			exhFile.writeText_noCRLF(exhText);
			exhFile.Close();
			rply = "OK";
			xname = exhFile.FileName;
			
		} else if(command.isEquals(1, "banLog-status")) {
			if(ElvaTo.BannedUrlLogUse == true)
				rply = "Enable";
			else
				rply = "Disable";
			
		} else if(command.isEquals(1, "banLog-start")) {
			ElvaTo.BannedUrlLogUse = true;
			rply = "Enable";
			
		} else if(command.isEquals(1, "banLog-stop")) {
			ElvaTo.BannedUrlLogUse = false;
			rply = "Disable";
			
		} else if(command.isEquals(1, "banLog-clear")) {
			// Logging is off while the log is cleared and is then restored, so the reply always
			// reflects the state before the command.
			if(ElvaTo.BannedUrlLogUse) {
				ElvaTo.BannedUrlLogUse = false;		// logging stop.
				ElvaTo.bannedLog_clear();
				ElvaTo.BannedUrlLogUse = true;
				rply = "Enable";
			} else {
				ElvaTo.bannedLog_clear();
				rply = "Disable";
			}
			
		} else if(command.isEquals(1, "banLog-show")) {
			// When logging is on, it is switched off, the thread yields and a collection is forced
			// before it is switched back on. The reply only names the log file.
			if(ElvaTo.BannedUrlLogUse) {
				ElvaTo.BannedUrlLogUse = false;		// logging stop.
				System.Threading.Thread.Sleep(0);
				GC.Collect();
				ElvaTo.BannedUrlLogUse = true;
			}
			rply = "OK";
			xname = ElvaTo.bannedLogFilename;
			
		} else if(command.isEquals(1, "proxyDump-status")) {
			if(ElvaTo.ProxyDumpEnable == true)
				rply = "Enable";
			else
				rply = "Disable";
			
		} else if(command.isEquals(1, "proxyDump-start")) {
			ElvaTo.ProxyDumpEnable = true;
			rply = "Enable";
			
		} else if(command.isEquals(1, "proxyDump-stop")) {
			ElvaTo.ProxyDumpEnable = false;
			rply = "Disable";
			
		} else if(command.isEquals(1, "proxyDump-log")) {
			// Dumping is paused and resumed only if it was on. Both branches reply with the dump
			// log file name.
			if(ElvaTo.ProxyDumpEnable) {
				ElvaTo.ProxyDumpEnable = false;	// dump stop.
				System.Threading.Thread.Sleep(0);
				GC.Collect();
				ElvaTo.ProxyDumpEnable = true;
				rply = "Enable";
				xname = ElvaTo.proxyDumpLogFilename;
			} else {
				rply = "Enable";
				xname = ElvaTo.proxyDumpLogFilename;
			}
			
		} else if(command.isEquals(1, "proxyDump-clear")) {
			// Deletes ProxyDumpPath recursively. If dumping was on, it stays off until the delete
			// returns.
			if(ElvaTo.ProxyDumpEnable) {
				ElvaTo.ProxyDumpEnable = false;		// dump stop.
				System.Threading.Thread.Sleep(0);
				GC.Collect();
				TorveNix.KjDir.deleteDirectory(ElvaTo.ProxyDumpPath, true);
				ElvaTo.ProxyDumpEnable = true;
				rply = "OK";
			} else {
				TorveNix.KjDir.deleteDirectory(ElvaTo.ProxyDumpPath, true);
				rply = "OK";
			}
			
		} else if(command.isEquals(1, "accLog-dump")) {
			rply = "OK";
			// Writes every entry of the HttpHeaderLog chain into a new "accLog-dump" text file,
			// one line per entry.
			TorveNix.KjLog accInfo = new TorveNix.KjLog(ElvaTo.WorkDir, "accLog-dump", 0, "txt");
			accInfo.writeText_openAfresh("UTF-8", true);
			TorveNix.BindataUtil wData = AsClient.HttpHeaderLog;
			TorveNix.BindataUtil next = null;
			int index = -1;
			byte[] bText = null;
			int bLen = -1;
			// The lock is held for the whole walk. mUnlock sits after the catch, so an exception
			// inside the loop still releases it.
			AsClient.HttpHeaderLog.mLock();
				try {
			while(wData!=null) {
				xname2 = null;
				// fetchNext steps through the entries of wData and hands over the next block in
				// next. The loop stops on NullIndex or when next is null.
				int kr = wData.fetchNext(ref index, ref bText, ref bLen, ref next);
				if(kr==wData.NullIndex) break;
				// A missing or empty buffer still writes an empty line, so the entry keeps its
				// place in the file.
				if(bText==null || bText.Length<1 || bLen<1)
					 xname2 = "";
				else {
					// 【速度対策】
					// KjString による HTTPヘッダの分割は処置が重い。
					// とくに String.Replace と String.SubString が問題。
					TorveNix.KjByte.swapChar(bText, (byte)0, (byte)32);
					// The buffer's 0 bytes have just been turned into spaces. Only the first bLen
					// bytes are converted.
					xname2 = TorveNix.ByteConv.Ascii2Uni(bText, bLen);
				}
				// CR and LF become visible markers so each header block stays on one line, e.g.
				// "Host: a\r\n" is written as "Host: a[\r][\n]".
				xname2 = xname2.Replace("\r", "[\\r]");
				xname2 = xname2.Replace("\n", "[\\n]");
				accInfo.writeText_one(xname2);
				wData = next;
				}
			} catch(Exception e) { eLog(x+e.ToString()); }
				AsClient.HttpHeaderLog.mUnlock();
			accInfo.Close();
			// Replies with the caller's id from command[2] and the dump file's name.
			xname = command[2];
			xname2 = accInfo.FileName;
							
		} else if(command.isEquals(1, "charsetCut-addHost")) {
			rply = "NG";
			// The host is command[3]. When command[4] is "save", the table is persisted after the
			// change; removeHost always replies OK.
			if(_main.CsetRemover.Add(command[3]))
				rply = "OK";
			xname = command[2];
			xname2 = command[3];
			if(command.isEquals(4, "save"))
				_main.CsetRemover.saveTable();
		 	
		} else if(command.isEquals(1, "charsetCut-removeHost")) {
			rply = "OK";
			_main.CsetRemover.Remove(command[3]);
			xname = command[2];
			xname2 = command[3];
			if(command.isEquals(4, "save"))
				_main.CsetRemover.saveTable();
			
		} else if(command.isEquals(1, "charsetCut-dump")) {
			xname = command[2];
			// command[3] must be an existing directory, otherwise the reply is NG with "Bad Dir".
			// If it exists, the text returned by DumpAsText is sent back, and a leading "NG:"
			// turns the status to NG.
			if(TorveNix.KjDir.Exists(command[3], true)==false) {
				rply = "NG";
				xname = command[2];
				xname2 = "Bad Dir, " + command[3];
			} else {
				xname2 = _main.CsetRemover.DumpAsText(command[3]);
				if(xname2.StartsWith("NG:", StringComparison.Ordinal))	rply = "NG";
				else	rply = "OK";
				if(command.isEquals(4, "save"))
					_main.CsetRemover.saveTable();
			}
		 	
		} else if(command.isEquals(1, "UA-Repl-addHost")) {
			rply = "NG";
			// Trims the value and strips a leading "User-Agent:" header name. For example,
			// "User-Agent: Foo/1.0\r\n" and "Foo/1.0" both store "Foo/1.0".
			TorveNix.KjString UA_Value = new TorveNix.KjString(command[4]);
			UA_Value.Trim(null, TorveNix.KjString.SpCrLfString);
			if(UA_Value.StartsWith_igC("User-Agent:")) {
				UA_Value.useLatter(':');
				UA_Value.Trim(null, TorveNix.KjString.SpCrLfString);
			}
			// Add is attempted only when not_NOZLS holds. The reply joins host and value with "♐".
			if(UA_Value.not_NOZLS && _main.UA_Repl.Add(command[3], UA_Value.String))
				rply = "OK";
			xname = command[2];
			xname2 = command[3] + "♐" + UA_Value.String;
			if(command.isEquals(5, "save"))
				_main.UA_Repl.saveTable();
		 	
		} else if(command.isEquals(1, "UA-Repl-removeHost")) {
			rply = "OK";
			_main.UA_Repl.Remove(command[3]);
			xname = command[2];
			xname2 = command[3];
			if(command.isEquals(4, "save"))
				_main.UA_Repl.saveTable();
			
		} else if(command.isEquals(1, "UA-Repl-dump")) {
			xname = command[2];
			// Same directory check and NG-prefix test as charsetCut-dump, using
			// KjString.NG_PREFIX.
			if(TorveNix.KjDir.Exists(command[3], true)==false) {
				rply = "NG";
				xname = command[2];
				xname2 = "Bad Dir, " + command[3];
			} else {
				xname2 = _main.UA_Repl.DumpAsText(command[3]);
				if(xname2.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal))	rply = "NG";
				else	rply = "OK";
				if(command.isEquals(4, "save"))
					_main.UA_Repl.saveTable();
			}
		 	
		} else if(command.isEquals(1, "ReqHdrEdit-addHost")) {
			rply = "NG";
			xname = string.Empty;
			xname3 = string.Empty;
			string xname4 = string.Empty;
			// command[4] must unpack into exactly two non-empty parts: a path starting with '/'
			// and an existing macro file. Any failure leaves a "?" message in xname, which blocks
			// the Add below.
			string[] yies = TorveNix.KjString.yinyangUnpack(command[4]);
			if(yies==null || yies.Length!=2) {
				xname = "? prm4: "+command[4];
			} else if(string.IsNullOrEmpty(yies[0]) || string.IsNullOrEmpty(yies[1])) {
				xname = "? prm4: "+command[4];
			} else if(yies[0][0]!='/') {
				xname = "? path= error (prm4): "+command[4];
			} else if(TorveNix.KjFile.Exists(yies[1], false)==false) {
				xname = "? CallbackMacro= (prm4): "+command[4];
			} else {
				xname3 = yies[0];
				xname4 = yies[1];
			}
			log(x+" cmd4_path="+xname3+" cmd4_macro="+xname4);
			// An empty xname means validation passed. Add receives the packed command[4]
			// unchanged, while the reply repacks host, path and macro.
			if(xname.Length<1 && _main.ReqHdrEdit.Add(command[3], command[4])) {
				rply = "OK";
				xname = command[2];
				xname2 = TorveNix.KjString.yinyangPack(new string[] { command[3], xname3, xname4 });
				if(command.isEquals(5, "save"))
					_main.ReqHdrEdit.saveTable();
			}
		 	
		} else if(command.isEquals(1, "ReqHdrEdit-removeHost")) {
			rply = "OK";
			_main.ReqHdrEdit.Remove(command[3]);
			xname = command[2];
			xname2 = command[3];
			if(command.isEquals(4, "save"))
				_main.ReqHdrEdit.saveTable();
			
		} else if(command.isEquals(1, "ReqHdrEdit-dump")) {
			xname = command[2];
			if(TorveNix.KjDir.Exists(command[3], true)==false) {
				rply = "NG";
				xname = command[2];
				xname2 = "Bad Dir, " + command[3];
			} else {
				xname2 = _main.ReqHdrEdit.DumpAsText(command[3]);
				if(xname2.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal))	rply = "NG";
				else	rply = "OK";
				if(command.isEquals(4, "save"))
					_main.ReqHdrEdit.saveTable();
			}
		 	
	 	// CommDr からの送信メッセージ中の ShowThread:DataDown= の受取。
		} else if(command.isEquals(1, "ClientDump-Reg")) {
			// 'Dnl+++' + key + '+++' + Url + '+++' + Trg + '+++' + Target + '+++' + XDat(4種)->(prm5=XDat) + callbackMacro + '+++' + Fmt
			string[] xDat = TorveNix.KjString.yinyangUnpack(command[5]);
			// Keyed by command[4], with command[5] unpacked as extra data, command[6] as callback
			// macro and command[7] as sub-info.
			AsClientDumpInfo dInf = new AsClientDumpInfo(command[4], xDat, command[3]);
			dInf.CallbackMacro = command[6];
			dInf.SubInfo = command[7];
			xname3 = AsClientDumpMngr.addTarget(command[4], dInf);
			if(ElvaTo.DebugNow) {
				log(x+"["+command[1]+"] addTarget("+command[4]+") returned "+xname3);
			}
			// The first two characters of addTarget's result become the status word, so that
			// result must have at least two characters.
			rply = xname3.Substring(0,2);
			xname = command[2];
			xname2 = xname3;

	 	// CommDr からの送信メッセージ中の ShowThread:DataDown= の取消。
		} else if(command.isEquals(1, "ClientDump-Del")) {
			rply = "OK";
			// 'Dnl-' + key + '+++' + Url
			AsClientDumpMngr.remove(command[3], command[4]);
			xname = command[2];

	 	// CommDr からの送信メッセージ中の PostDataDump= の受取。
		} else if(command.isEquals(1, "PostDataDump")) {
			// 'PostDataDump' + '+++' + WaitId + '+++' + mode
			if(command.isEquals(3, "ON"))
				AsClient.PostDataDump.Value = 1;
			else if(command.isEquals(3, "OFF"))
				AsClient.PostDataDump.Value = 0;
			if(ElvaTo.DebugNow) {
				log(x+"["+command[1]+"] waitId="+command[2]+" mode="+command[3]);
			}
			// Replies OK even when command[3] is neither "ON" nor "OFF"; PostDataDump then keeps
			// its previous value.
			rply = "OK";
			xname = command[2];
			xname2 = command[3];

	 	// CommDr からの送信メッセージ中の Redirect= の受取。
		} else if(command.isEquals(1, "Redir-Reg")) {
			// 'Redir+++' + TargetHost + '+++' + prm6
			xname2 = TorveNix.KjString.yinyangPack(new string[] { command[4], command[5], command[6] });
			// command[4..6] are packed into one info string. localRedirect later unpacks it as
			// mode or directory, then its two remaining parts.
			RedirectHosts.addTarget(command[3], xname2);
			if(ElvaTo.DebugNow) {
				log(x+"["+command[1]+"] addTarget("+command[3]+",)");
			}
			rply = "OK";
			xname = command[2];

	 	// CommDr からの送信メッセージ中の Redirect= の取消。
		} else if(command.isEquals(1, "Redir-Del")) {
			// 'Redir+++' + TargetHost
			rply = "OK";
			RedirectHosts.delTarget(command[3]);
			xname = command[2];

		} else if(command.isEquals(1, "Redir-Rep")) {
			// 'Redir+++' + prm3 + '+++' + prm4
			rply = "OK";
			// Registers reply file command[4] under sequence number command[3], which ends the
			// matching wait in localRedirect.
			RedirectHosts.reg_redirContents(command[3], command[4]);
			xname = command[2];
			xname2 = command[3];

	 	// CommDr からの送信メッセージ中の Redirect= の受取。
		} else if(command.isEquals(1, "Redir-ON")) {
			// 'Redir-ON' + '+++' + 'clear'
			rply = "OK";
			// Clearing first and enabling last means "Redir-ON clear" ends enabled, even though
			// Clear itself sets enable false.
			if(command.isEquals(3, "clear"))
				RedirectHosts.Clear();
			RedirectHosts.Enable = true;
			xname = command[2];

	 	// CommDr からの送信メッセージ中の Redirect= の受取。
		} else if(command.isEquals(1, "Redir-OFF")) {
			// 'Redir-OFF' + '+++' + 'clear'
			rply = "OK";
			RedirectHosts.Enable = false;
			if(command.isEquals(3, "clear"))
				RedirectHosts.Clear();
			xname = command[2];

		}
		
		// A command name matching no branch leaves rply null and replies "Error".
		if(rply==null)	rply = "Error";
		// For example, status "OK", command "Redir-Del" and xname "7" give
		// "@antiAd+++OK+++Redir-Del+++7+++".
		string sndData = "@antiAd+++" + rply + "+++" + command[1] + "+++";
		if(xname!=null)	sndData += xname + "+++";
		if(xname2!=null)	sndData += xname2 + "+++";
		// Sent back to the address in rcvData[3] and the port in rcvData[4], which defaults to 0.
		_main.UDPr.putMessage(sndData, 4, rcvData[3], rcvData.getAsInteger(4,0));
		log(x+TorveNix.KjString.str_End);
	}
	// endof public void CommXX_AntiAdList

}

// --------------------------------
// リダイレクトホスト兼ローカルリダイレトクラス
//
internal class RedirectHosts {

	/// <summary>
	/// _hostKeys keeps patterns in insertion order for isTarget. _redirInfo maps each exact pattern
	/// string to its packed info. Both are created on first add and set to null by Clear.
	/// </summary>
	private static TorveNix.StringUtil _hostKeys = null;
	private static Hashtable _redirInfo = null;
	private static readonly object _locker = new object();
	private static bool enable = false;

	ElvaTo _main;
	TorveNix.DbgLog _log;
	private readonly string logMarker = "[RedirectHosts]";

	// --------------------------------
	// このプロパティを使わず、手動でこの値を判定した場合は要注意。
	//

	public static bool Enable {
		get {
			bool ret;
			lock(_locker) {
				ret = enable;
			}
			return ret;
		}
		set {
			lock(_locker) {
				enable = value;
			}
		}
	}

	/// <summary>
	/// Disables redirects and drops both tables and the pending replies. addTarget and
	/// localRedirect recreate them lazily. Exceptions are swallowed.
	/// </summary>
	public static void Clear() {
		try {
			lock(_locker) {
				enable = false;
				if(_hostKeys!=null) {
					_hostKeys.deleteALL();
					_hostKeys = null;
				}
				if(_redirInfo!=null) {
					_redirInfo.Clear();
					_redirInfo = null;
				}
			}
			lock(_replies_locker) {
				if(_replies!=null) {
					_replies.Clear();
					_replies = null;
				}
			}
		} catch {}
	}

	// --------------------------------
	public static string isTarget(string host) {
		// Returns the first matching pattern in list order, not the host. All matching ignores
		// case. For example, ".example.com" matches "ads.example.com" but not "example.com", while
		// "$example.com" matches both.
		string key = null;
		try {
			lock(_locker) {
				if(enable==false) return null;
				if(_hostKeys==null) return null;
				TorveNix.StringUtil utilt = _hostKeys, nextUtilt = null;
				int matchId = -1;
				while(utilt!=null) {
					// The scan stops at the end of the list or at any key shorter than two
					// characters, so no later pattern is checked.
					if(utilt.NullIndex==utilt.fetchNext(ref matchId, ref key, ref nextUtilt)
					   || key==null || key.Length<2) break;
					// ワイルドカード検索用予約記号(緊急対応までの暫定記号)
					// ^		... left-justified matching.
					if(key[0]=='^') {
						if(host.StartsWith(key.Substring(1), StringComparison.OrdinalIgnoreCase))
							return key;
					// .(DOT)	... backward partial matching (dot included).
					} else if(key[0]=='.') {
						if(host.EndsWith(key, StringComparison.OrdinalIgnoreCase))
							return key;
					// $(DOLLOR)... bakward partial matching.
					} else if(key[0]=='$') {
						if(host.EndsWith(key.Substring(1), StringComparison.OrdinalIgnoreCase))
							return key;
					// *(AST)	... partial matching.
					} else if(key[0]=='*') {
						if(host.IndexOf(key.Substring(1), StringComparison.OrdinalIgnoreCase) >= 0)
							return key;
					// 完全一致対象文字列
					} else {
						if(host.Equals(key, StringComparison.OrdinalIgnoreCase))
							return key;
					}
					utilt = nextUtilt;
				}
				return null;
			}
		} catch {
			// Any exception makes the lookup report no match.
			key = null;
		}
		return key;
	}

	public static void addTarget(string host, string redirInfo) {
		try {
			lock(_locker) {
				if(_hostKeys==null)
					_hostKeys = new TorveNix.StringUtil(null, 0);
				// add_once keeps a single copy of the pattern. The info entry is replaced, so
				// registering a host again updates its info.
				_hostKeys.Contains_nM(host, TorveNix.StringUtil.opMode.add_once);
				if(_redirInfo==null)
					_redirInfo = new Hashtable(32);
				try {
					if(_redirInfo.ContainsKey(host))
						_redirInfo.Remove(host);
				} catch {}
				_redirInfo.Add(host, redirInfo);
			}
		} catch {}
	}

	/// <summary>
	/// Removes the pattern and its info. An unknown host changes nothing.
	/// </summary>
	public static void delTarget(string host) {
		try {
			lock(_locker) {
				if(_hostKeys!=null)
					_hostKeys.Contains_nM(host, TorveNix.StringUtil.opMode.remove);
				if(_redirInfo!=null) {
					try {
						if(_redirInfo.ContainsKey(host))
							_redirInfo.Remove(host);
					} catch {}
				}
			}
		} catch {}
	}
	// endof delTarget

	// --------------------------------
	// Redirect (localRedirect内から使われている)
	// --------------------------------

	public static void reg_redirContents(string seq_num, string fname) {
		// Hashtable.Add throws on a duplicate sequence number, and that is swallowed, so the first
		// reply for a number wins.
		try {
			lock(_replies_locker) {
				try {
					_replies.Add(seq_num, fname);
				} catch {}
			}
		} catch {}
	}

	/// <summary>
	/// Shared counter; each non-static redirect takes a new number through addAndRead(1) and uses
	/// it as the reply key.
	/// </summary>
	static TorveNix.MonitoredInt _callbackSeqNum = new TorveNix.MonitoredInt(0);
	static Hashtable _replies = null;
	static readonly object _replies_locker = new object();

	// --------------------------------
	
	public RedirectHosts(ElvaTo main) {
		_main = main;
		_log = main.Log;
	}

	// --------------------------------

	private void log(string str) {
		if(_log==null) return;
		try {
			_log.wLog(logMarker + "[TID=" + System.Threading.Thread.CurrentThread.ManagedThreadId + "]" + str);
		} catch {}
	}

	private void eLog(string str) {
		if(_log==null) return;
		try {
			_log.wLog("[!]" + logMarker + "[TID=" + System.Threading.Thread.CurrentThread.ManagedThreadId + "]" + str);
		} catch {}
	}

	/// <summary>
	/// Returns 100 with replyData filled when content is found, and -1 with replyData null
	/// otherwise. In the non-static path it blocks the calling thread for up to 60 seconds.
	/// </summary>
	public long localRedirect(AsClient clie, AsClient.InsideInfo insInf, string urlParts, out TorveNix.KjByte replyData) {
		string x = "[localRedirect]";
		replyData = null;
		
		try {
			if(_log!=null) log(x+TorveNix.KjString.str_Enter+" urlParts="+urlParts);
			string htnKey = RedirectHosts.isTarget(insInf.netInfo.remoteHostname);
			string rInf = null;
			lock(_locker) {
				try {
					// Indexing a Hashtable with a missing key yields null, so an unregistered key
					// gives a null rInf.
					rInf = _redirInfo[htnKey] as string;
				} catch {}
			}
			if(_log!=null) log(x+" key="+htnKey+" rInf="+rInf);
			string[] subCmds = TorveNix.KjString.yinyangUnpack(rInf);
			// "static" mode maps the URL to a local file using subCmds[1] and needs no viewer
			// round trip.
			if(subCmds[0].Equals("static", StringComparison.Ordinal)) {
				string localFileName = staticLocalRedirect(insInf, urlParts, subCmds[1]);
				if(localFileName==null) {
					if(_log!=null) log(x+TorveNix.KjString.str_End+" (No Redirect, rInf="+rInf+")");
					return -1;
				}
				// 以下で見つけたファイルが存在することを確認済み。
				byte[] redData = TorveNix.KjLog.readBinFile(localFileName);
				replyData = new TorveNix.KjByte(redData);
				if(_log!=null) log(x+TorveNix.KjString.str_End+" (Got Data, "+subCmds[0]+")");
				return 100;
			}
			// -----------------------
			// systemは存在チェックとリカバリをしておく。
			if(TorveNix.KjDir.Exists(subCmds[0], true)==false)
				subCmds[0] = ElvaTo.BaseDir + "\\work";
			// -----------------------
			TorveNix.KjLog thInfo = new TorveNix.KjLog(subCmds[0], insInf.netInfo.remoteHostname, 0, "bin");
			if(insInf.recvBytes_in!=null)
				thInfo.writeBinData(insInf.recvBytes_in);
			int addit = _callbackSeqNum.addAndRead(1);
			string callbackCond = addit.ToString();
			lock(_replies_locker) {
				if(_replies==null) {
					_replies = new Hashtable(16);
				}
			}
			// Fields: subCmds[1], host, request dump file, sequence number, subCmds[2] and the
			// URL, sent to the viewer's UDP address.
			_main.UDPr.putMessage("@hostName+++REDIR+++" + subCmds[1] + "+++" + insInf.netInfo.remoteHostname + "+++"
				+ thInfo.FileName + "+++" + callbackCond + "+++" + subCmds[2] + "+++" + urlParts + "+++"
				, 3, ElvaTo.ViewUdpAddr, ElvaTo.ViewUdpPort);
			if(_log!=null) log(x+" waiting... (seq_num="+callbackCond+")");
			// -----------------------
			// 応答を最大60秒待つ。
			int resw = 0;
			// Polls every 250 ms, so at most 240 checks before giving up at 60000 ms.
			while(resw<60000) {
				System.Threading.Thread.Sleep(250);
				resw += 250;
				lock(_replies_locker) {
					if(_replies.ContainsKey(callbackCond)) break;
				}
			}
			if(_log!=null) log(x+" waited "+resw+"[msec]");
			// -----------------------
			string redirFile = null;
			lock(_replies_locker) {
				try {
					// The entry is removed whether or not it arrived. A missing or nonexistent
					// reply file ends with -1.
					redirFile = _replies[callbackCond] as string;
				} catch {}
				try {
					_replies.Remove(callbackCond);
				} catch {}
			}
			if(TorveNix.KjFile.Exists(redirFile, true)==false) {
				log(x+TorveNix.KjString.str_End+" (Wait Timeout)");
				return -1;
			}
			byte[] readData = TorveNix.KjLog.readBinFile(redirFile);
			replyData = new TorveNix.KjByte(readData);
			if(_log!=null) log(x+TorveNix.KjString.str_End+" (Got Data)");
			return 100;
		} catch(Exception e) {
			eLog(x+e.ToString());
		}
		return -1;
	}
	// endof localRedirect

	/// --------------------------------
	/// staticLocalRedirect
	/// --------------------------------
	/// 返し値──ターゲットのファイル名(フルパス)
	private string staticLocalRedirect(AsClient.InsideInfo insInf, string url_sring, string altInfo) {
		string x = "[staticLocalRedirect]";
		try {
			if(_log!=null) log(x+TorveNix.KjString.str_Enter+" host="+insInf.netInfo.remoteHostname+" url_sring="+url_sring+" altInfo="+altInfo);
			// クエリ文字列を除去する。
			int qPos = url_sring.IndexOf('?');
			if(qPos>=0) {
				url_sring = url_sring.Substring(0, qPos);
			}
			// ディレクトリ指定ならファイル名を補う (http://www.hatena.ne.jp/j → j/index.html でマッチするように。)
			if(url_sring.EndsWith("/", StringComparison.Ordinal)) {
				url_sring += "index.html";
			}
			// 先頭にホスト名があれば除去する。
			if(url_sring.StartsWith(insInf.netInfo.remoteHostname + "/", StringComparison.OrdinalIgnoreCase)) {
				url_sring = url_sring.Substring(insInf.netInfo.remoteHostname.Length);
			}
			if(_log!=null) log(x+" target path="+url_sring);
			string[] rArr = TorveNix.KjString.yinyangUnpack(altInfo);
			if(rArr.Length<1) return null;	// No alt exist.
			// 対象ファイル名を、システムローカルファイル名に変更。
			for(qPos=0; qPos<rArr.Length; qPos++) {
				TorveNix.KjString urlBuff = new TorveNix.KjString(rArr[qPos]);
				// Each entry splits on "♐»»" into a URL prefix and a local base. Every path
				// through the loop body breaks or returns, so each entry is tried at most once.
				while(urlBuff.Divide("♐»»", "")) {
					if(urlBuff.isNOZLS_divFormer
					   || url_sring.StartsWith(urlBuff.DivFormer, StringComparison.OrdinalIgnoreCase)==false) break;
					string tParts = url_sring.Substring(urlBuff.DivFormer.Length);
					// The local base and the rest of the path are concatenated directly. With
					// prefix "/img/" and base "D:\\web\\", "/img/a.png" maps to "D:\\web\\a.png".
					string localFilename = urlBuff.DivLatter + tParts;
					localFilename = localFilename.Replace('/', '\\');
					// Rejects candidates that resolve outside the base, such as one built from
					// "/img/../../x".
					if(isWithinBase(urlBuff.DivLatter.Replace('/', '\\'), localFilename)==false) {
						log(x+" Matched, but outside of base: "+localFilename);
						break;
					}
					if(TorveNix.KjFile.Exists(localFilename, true)) {
						log(x+TorveNix.KjString.str_End+" localPath="+localFilename);
						return localFilename;
					} else {
						log(x+" Matched, but NotFound: "+localFilename);
						break;
					}
				}
			}
			log(x+TorveNix.KjString.str_End+" (NoRedirect)");
			return null;
		}
		// endof try{}
		catch {
			return null;
		}
	}
	// endof staticLocalRedirect

	private static bool isWithinBase(string baseDir, string path) {
		// With no base, any segment made only of dots and spaces that contains ".." is rejected.
		// Otherwise the full path must start with the full base plus a separator, so "D:\\web2\\x"
		// fails for base "D:\\web", ignoring case.
		if(string.IsNullOrEmpty(baseDir)) {
			foreach(string seg in path.Split('\\'))
				if(seg.Trim().TrimEnd('.').Length==0 && seg.Contains("..")) return false;
			return true;
		}
		string fullBase = System.IO.Path.GetFullPath(baseDir);
		if(fullBase.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)==false)
			fullBase += System.IO.Path.DirectorySeparatorChar;
		string fullPath = System.IO.Path.GetFullPath(path);
		return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
	}

}
// endof class RedirectHosts

// ----------------------------------
}
