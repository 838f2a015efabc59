/*
 * Wraps a config-driven IMAP4 client (Imap4) with the steps a mail front end needs: logging in
 * from config keys, building an XML mail list from fetched headers, keeping per-mailbox status and
 * list files under a local directory, and changing messages on the server. Messages are addressed
 * by source strings whose fields are joined by ",::;" and hold a server ID, mailbox, UID validity
 * and UID; create_mailListItems builds them, and the delete, flag, move and fetch methods split
 * them again. Delete, flag, move and copy requests are first queued in instance buffers by the
 * *_add methods. The matching *_exec method then groups them per mailbox with pack_sources, sends
 * them over one connection and empties the queue. Mailbox names are mostly held as UTF-8 and
 * converted to modified UTF-7 for server commands, and results travel as strings starting with
 * "OK:" or "NG:".
 */
using System;
using TorveNix;
using SecBase;
using System.Text;

namespace KjTcpIp
{
	public class Imap4util
	{
		/// <summary>
		/// Optional sink; while it is null, log and eLog write nothing, so every method also works
		/// without logging.
		/// </summary>
		private DbgLog _log;
		/// <summary>
		/// Only passed on to MailAnalyze when headers are parsed in create_mailListItems.
		/// </summary>
		private string _workDir;

		/// <summary>
		/// Pending sources for delMails_exec; created on the first delMails_add and emptied after a
		/// run, so adds and the exec must go through the same instance.
		/// </summary>
		TorveNix.StringUtil delMails_buff;
        /// <summary>
        /// Pending moves stored as destination/source pairs; moveMails_exec removes each
        /// destination's group as it handles it.
        /// </summary>
        TorveNix.TripleStr movMails_buff;
        /// <summary>
        /// Pending copies in the same destination/source layout, drained group by group by
        /// copyMails_exec.
        /// </summary>
        TorveNix.TripleStr copyMails_buff;
        /// <summary>
        /// Sources queued by flagMails_add with '+'; the '-' queue is kept separately in
        /// unflagMails_buff.
        /// </summary>
        TorveNix.StringUtil flagMails_buff;
        TorveNix.StringUtil unflagMails_buff;
		
		public Imap4util(string workDir)
		{
			_workDir = workDir;
		}
		/// <summary>
		/// The same log object is handed to every Imap4 that loginImap4 creates, through set_log.
		/// </summary>
		public TorveNix.DbgLog Log {
			get {return _log;}
			set {_log = value;}
		}
		/// <summary>
		/// log()
		/// </summary>
		/// <param name="mess"></param>
		private void log(string mess)
		{
			// The class tag prefix lets lines from this helper be told apart in a shared log.
			if(_log == null)return;
			_log.wLog("[Imap4util]"+ mess);
		}
		/// <summary>
		/// Error variant: the line carries a "[!]" marker, and when an exception is given its full
		/// ToString text is logged on a second line; callers pass null when there is no exception.
		/// </summary>
		private void eLog(string str, Exception ex)
		{
			if(_log == null)return;
			_log.wLog("[!][imap4util]"+ str);
			if(ex != null){
				_log.wLog(" Exception Inf:"+ ex.ToString());
			}
		}
		/// <summary>
		/// cfgから user, passの取得
		/// </summary>
		/// <param name="cfg"></param>
		/// <param name="user"></param>
		/// <param name="pass"></param>
		/// <returns></returns>
		public bool get_userAndPass(TorveNix.StringUtil cfg, out string user, out string pass)
		{
			// The "NG:" placeholders are the defaults for missing keys, so a missing imap4.user or
			// imap4.pass is caught by the prefix checks below. On a false return, user and pass
			// hold those placeholders or the raw config text, never decoded values.
			if(cfg == null){
				user = "NG:user@example.com";
				pass = "NG:pass@example.com";
				return false;
			}
			user = cfg.getValue_ssC("imap4.user", "NG:user@example.com");
			pass = cfg.getValue_ssC("imap4.pass", "NG:pass@example.com");
			if(user.StartsWith("NG:"))return false;
			if(pass.StartsWith("NG:"))return false;
            // Both stored values go through Rossa.decode only after both keys are known to be
            // present.
            user = Rossa.decode(user);
			pass = Rossa.decode(pass);
			return true;
		}
		/// <summary>
		/// cfg, dir からImap4対象の作成、ログイン、error_messageのSet
		///  dir == null ならば cfgの "LOCAL-DIR"
		/// </summary>
		/// <param name="cfg"></param>
		/// <param name="dir"></param>
		/// <param name="errorInfo"></param>
		///  Ng なら、Errorを errorInfo に入れて、
		///  return null;
		/// <returns></returns>
		public Imap4 loginImap4(TorveNix.StringUtil cfg, string dir, out string errorInfo)
		{
            string tStr;
			// On every failure path errorInfo gets an "NG:" text and null is returned. On success
			// it becomes "OK: " plus the server name, and the returned, logged-in Imap4 belongs to
			// the caller, who must log out and dispose it.
			string message = "[loginImap4]["+ dir +"]";
			errorInfo = "";
			if(cfg == null){
				errorInfo = "NG: cfg is null";
				eLog(message + errorInfo, null);
				return null;
			}
			// When no directory is given, LOCAL-DIR decides where imap4_log.txt goes; the message
			// prefix is rebuilt so the logs show the resolved directory.
			if(dir == null){
				dir = cfg.getValue_ssC("LOCAL-DIR", "");
				message = "[loginImap4]["+ dir +"]";
			}
			
			/// 緊急停止/管理的停止
			string imap4_stopFile = cfg.getValue_ssC("imap4.stopFile", null);
			// If the file named by imap4.stopFile exists, login is refused before credentials are
			// read or a connection is made; this path uses the normal log and writes no condition
			// file.
			if(KjFile.Exists(imap4_stopFile, true)){
				errorInfo = "NG:NIS: Not In Service. Stopped by \"imap4.stopFile:\" "+ imap4_stopFile;
				log (message + errorInfo);
				return null;
			}
			
			string user;
			string pass;
			if(get_userAndPass(cfg, out user, out pass) == false){
				errorInfo = "NG: BAD config, user/pass error";
				eLog(message +" "+ errorInfo, null);
				// Config errors also go into the condition file, so anything watching that file
				// sees the failure.
				writeConditionFile(cfg, false, errorInfo);
				return null;
			}

			string server    = cfg.getValue_ssC ("imap4.server", null);
			int    port      = cfg.getValue_asInt ("imap4.port", 143);
			bool   auic      = cfg.getValue_asBool("imap4.cramMD5", false, false);
			bool   logOn     = cfg.getValue_asBool("imap4.log", false, false);
			SecuProtoFlags secu = SecuProtoFlags.None;
			// Only tls1 and ssl3, compared after lower-casing, change the protocol. "TLS1"
			// therefore selects TLS1, while any other value, including an empty one, leaves
			// SecuProtoFlags.None.
			tStr = cfg.getValue_ssC("imap4.secure", "");
			tStr = tStr.ToLower();
			if(tStr.Equals("tls1")){
				secu = SecuProtoFlags.TLS1;
			}
			if(tStr.Equals("ssl3")){
				secu = SecuProtoFlags.SSL3;
			}
			
			if(KjString.isNOZLS(server)){
				errorInfo = "NG: \"imap4.server:\" is NOT defined";
				eLog(message + errorInfo, null);
				writeConditionFile(cfg, false, errorInfo);
				return null;
			}

			/// imap4_log.txt
			log(message +"["+ server +"] Let's create Imap4...");
			// A null log path means Imap4 keeps no protocol log; imap4.log set to true puts the
			// log at dir\imap4_log.txt.
			string imap4_log = null;
			if(logOn){
				imap4_log = dir +"\\imap4_log.txt";
			}
			Imap4 i4 = new Imap4(server, port, secu, imap4_log);
			i4.set_log(_log);
			i4.Cfg = cfg;
			// imap4.retrMaxSize defaults to -1 when absent and is handed to the client unchanged.
			i4.RetrMaxSize = cfg.getValue_asInt("imap4.retrMaxSize", -1);
			// Connect waits up to 10 s. On an "NG:" reply the client is disposed before returning,
			// so no connection object is left to the caller.
			tStr = i4.connect(10*1000);
			if(tStr.StartsWith("NG:")){
				errorInfo = tStr +" i4.connect() error";
				eLog(message + tStr, null);
				writeConditionFile(cfg, false, tStr);
				i4.Dispose();
				return null;
			}
			// imap4.cramMD5 selects the CRAM-MD5 login; otherwise a plain login with a 20 s
			// timeout is used. Either failure writes the condition file and disposes the client.
			if(auic){
				tStr = i4.login_cramMD5(user, pass);
				if(tStr.StartsWith("NG:")){
					errorInfo = tStr +" i4.login_cramMD5() error";
					eLog(message + tStr, null);
					writeConditionFile(cfg, false, errorInfo);
					i4.Dispose();
					return null;
				}
			}else{
				tStr = i4.login(user, pass, 20*1000);
				if(tStr.StartsWith("NG:")){
					errorInfo = tStr +" i4.login() error";
					eLog(message + tStr, null);
					writeConditionFile(cfg, false, errorInfo);
					i4.Dispose();
					return null;
				}
			}
			errorInfo = "OK: "+ server;
			log(message +"["+ server +"] End");
			return i4;
		}
		public void writeConditionFile(TorveNix.StringUtil cfg, bool rslt, string resultMessage)
		{
			// Without imap4.conditionFile nothing is written. Otherwise the file gets the boolean
			// result as True or False, then the message with a date, as UTF-8 lines ending in
			// CRLF.
			string conditionFile = cfg.getValue_ssC("imap4.conditionFile", null);
			if(conditionFile == null){
				log ("[writeConditionFile] \"imap4.conditionFile\" is NOT defined in pop3's cfg.");
				return;
			}
			
			TorveNix.KjLog kl = new TorveNix.KjLog(conditionFile, true);
			kl.writeText_open("UTF-8", true, "\r\n", true);
			kl.writeText_one ( rslt.ToString() );
			kl.writeText_one_withDate ( resultMessage, "  " );
			kl.Close();
			kl = null;
			return;
		}
		/// <summary>
		/// cfg, dir(or cfg), mailBox から status情報(mailboxStatus)を読みこみ
		/// </summary>
		/// <param name="cfg"></param>
		/// <param name="dir"></param>
		/// <param name="mailBox"></param>
		/// <returns></returns>
		public TorveNix.LSutil readStatusFile(TorveNix.StringUtil cfg, string dir, string mailBox)
		{
            string tStr;
		    string message = "[readStatusFile]["+ mailBox +"]";
			// A missing LOCAL-DIR does not throw: the caller gets a status list whose only entry
			// has key -1 and an "NG:" message as its value.
			if(dir == null){
				dir = cfg.getValue_ssC("LOCAL-DIR", null);
				if(dir == null){
					TorveNix.LSutil mbStatus1 = new TorveNix.LSutil();
					mbStatus1.put_nM(-1L, "NG: LOCAL-DIR not defined");
					return mbStatus1;
				}
			}
			// INBOX is matched case-insensitively and always uses dir\inboxStatus.txt, with no
			// config override.
			if(string.Compare(mailBox, "INBOX", true) == 0){
				tStr = dir +"\\inboxStatus.txt";
				TorveNix.LSutil mbStatus = new TorveNix.LSutil(tStr, false, ",::;", false);
				return mbStatus;
			}
			// Other mailboxes turn hierarchy backslashes into dots. With dir C:\d, "Work\Sub"
			// gives C:\d\Work.Sub.status.txt, unless the key imap4.mailBox.status.Work\Sub names
			// another path.
			string mBoxWe_u8 = mailBox.Replace("\\", ".");
			tStr = dir +"\\"+ mBoxWe_u8 +".status.txt";
			tStr = cfg.getValue_ssC("imap4.mailBox.status."+ mailBox, tStr);
			TorveNix.LSutil mbStatus2 = new TorveNix.LSutil(tStr, false, ",::;", false);
			return mbStatus2;
		}
		/// <summary>
		/// Uses the same file names as readStatusFile but takes dir as given, without the LOCAL-DIR
		/// fallback, so callers pass the resolved directory. The current file is first copied to a
		/// .bak beside it. A non-null status is then saved over the file, while a null status
		/// deletes it and leaves only the backup.
		/// </summary>
		public void writeStatusFile(TorveNix.LSutil mailboxStatus, TorveNix.StringUtil cfg, string dir, string mailBox)
		{
			string tStr;
            string message = "[writeStatusFile][" + mailBox + "]";
			if(string.Compare(mailBox, "INBOX", true) == 0){
				tStr = dir +"\\inboxStatus.txt";
				KjFile.copy_inThisDir(tStr, ".bak", true);
				if(mailboxStatus != null){
					log(message +" Status file UPDATED. \""+ tStr +"\" ");
					mailboxStatus.saveToFile_nM(tStr, ",::;", true);
				}else{
					log(message +" Status file delete ONLY. \""+ tStr +"\" ");
					KjFile.Delete(tStr);
				}
				return;
			}
			string mBoxWe_u8 = mailBox.Replace("\\", ".");
			tStr = dir +"\\"+ mBoxWe_u8 +".status.txt";
			tStr = cfg.getValue_ssC("imap4.mailBox.status."+ mailBox, tStr);
			KjFile.copy_inThisDir(tStr, ".bak", true);
			if(mailboxStatus != null){
				log(message +" Status file UPDATED. \""+ tStr +"\" ");
				mailboxStatus.saveToFile_nM(tStr, ",::;", true);
			}else{
				log(message +" Status file delete ONLY. \""+ tStr +"\" ");
				KjFile.Delete(tStr);
			}
			return;
		}
		/// <summary>
		/// createMailboxList   <mailList>.use 書き込み
		/// </summary>
		/// <param name="i4"></param>
		/// <param name="mailBox_u8"></param>
		/// <param name="statusInfo"></param>
		/// <param name="dir"></param>
		/// <param name="outputFnameM"></param>
		/// <returns></returns>
		public bool createMailboxList(
			Imap4          i4, 
			string         mailBox_u8,
			out TorveNix.LSutil statusInfo,
			string         dir,
			ref string     outputFnameM,
			TorveNix.LSutil       fwF,
			TorveNix.LSutil       rrF)
		{
			// Any exception from the fetch or the file writing is caught and logged and becomes a
			// false return, with statusInfo possibly still null.
			bool rslt = false;
			statusInfo = null;
			try{
				i4.clear_recv();
				// A null outputFnameM is filled with the mailbox's default list name (no suffix)
				// and handed back through ref, so the caller learns which base name was used.
				if(outputFnameM == null){
					outputFnameM = get_dotUseFilename(mailBox_u8, "", i4.Cfg, dir);
				}
				rslt = _createMailboxList(
					i4, mailBox_u8, outputFnameM
					, out statusInfo
					, fwF, rrF);
			}catch(Exception ex){
				eLog("[createMailboxList]", ex);
			}
			return rslt;
		}
		/// <summary>
		/// Fetches all headers of one mailbox and writes the XML list to a temporary
		/// "&lt;name&gt;.creatingNow" file. It then swaps that file into "&lt;name&gt;.use" under a
		/// mutex tied to the .use path, so readers never see a half-written list. The method
		/// returns false only when the header fetch fails; a failed rename is logged but still
		/// returns true.
		/// </summary>
		private bool _createMailboxList(
			Imap4          i4, 
			string         mailBox_u8,
			string         dotUseM,
			out TorveNix.LSutil statusInfo,
			TorveNix.LSutil       fwF,
			TorveNix.LSutil       rrF)
		{
            string tStr;
			string message = "[_createMailboxList]["+ mailBox_u8 +"]";
			log(message + KjString.str_Enter);
			
			// The server needs the modified UTF-7 form of the name, while mailBox_u8 stays UTF-8
			// for the list entries.
			ModUtf7 mod7i = new ModUtf7();
            string mailBox_u7 = mod7i.Utf8ToModUtf7(mailBox_u8);

			int timeOut = 60*1000;
			TorveNix.BindataUtil headers;
			FetchInfo fetchInfo;
			long validity;
			// timeOut is passed by ref, so the client may change it. statusInfo comes straight
			// from this call and is what the caller receives.
			tStr = i4.getHeaders(mailBox_u7, ref timeOut, out headers, out fetchInfo, out validity, out statusInfo);
			if(tStr.StartsWith("NG:")){
				eLog(message +" getHeaders() returned error, "+ tStr, null);
				return false;
			}
			
			// The list goes to a side file first, so a failure while writing leaves the previous
			// .use file untouched.
			KjLog klog = new KjLog(dotUseM +".creatingNow", true);
			klog.writeText_open("UTF-8", true, "\r\n", false);
			klog.writeText_XmlHeader();
			klog.writeXml_sTag("mailList", null);
			
			string serverName = i4.Cfg.getValue_ssC("SERVER-ID", "");
			
			TorveNix.StringUtil listItems = create_mailListItems(ref headers, ref fetchInfo, i4.Cfg, mailBox_u8, validity, fwF, rrF);

			klog.writeStringUtil(listItems, "\r\n");
			klog.writeXml_eTag("mailList");
			klog.Close();

			// The existing list is kept as .bak before it is replaced.
			KjFile.copyFileAtoB(dotUseM +".use", dotUseM +".bak", true);
			string useMail = dotUseM +".use";
			// The mutex is held only for the rename, with a wait of up to 30 s, so other code
			// locking the same .use path cannot read it mid-swap.
			System.Threading.Mutex mutx  = KjLog.UseMutex(useMail, 30*1000);
			tStr = KjFile.Rename(klog.FileName, useMail, true);
			KjLog.FreeMutex(mutx);
			
			if(tStr.StartsWith("NG:")){
				eLog(message +" \""+ useMail +"\" CANNOT create,"+ tStr , null);
			}else{
				log(message +" Created. \""+ useMail +"\" ");
				KjFile.Delete(klog.FileName);
			}
			log(message + KjString.str_End);
			return true;
		}
		/// <summary>
		/// createMailListItems
		/// </summary>
		/// <param name="heads"></param>
		/// <param name="fetchInfo"></param>
		/// <param name="cfg"></param>
		/// <param name="mailBox_u8"></param>
		/// <param name="uidValidity"></param>
		/// <param name="fwF"></param>
		/// <param name="rrF"></param>
		/// <returns></returns>
		public TorveNix.StringUtil create_mailListItems(
			ref TorveNix.BindataUtil heads,
			ref FetchInfo fetchInfo,
			TorveNix.StringUtil cfg,
			string mailBox_u8,
			long uidValidity,
			TorveNix.LSutil fwF,
			TorveNix.LSutil rrF)
		{
            string tStr;
			// Returns an empty list, not null, when fetchInfo or heads is missing.
			TorveNix.StringUtil sU = new TorveNix.StringUtil(null,0);
			string message = "[create_mailListItems]["+ mailBox_u8 +"]";
			if(fetchInfo == null || heads == null){
				eLog(message +" headInfo or heads is null!", null);
				return sU;
			}
			log(message +" Enter. fetchInfo.Length="+ fetchInfo.Length);
			// tZone defaults to the machine's local offset and is used to render the Date header.
			string tZone = cfg.getValue_ssC("tZone", KjTime.LocalTimeOffset);
			// accInf is the fixed prefix of every source string. With SERVER-ID s1, mailbox INBOX
			// and validity 5, UID 42 yields ",::;s1,::;INBOX,::;5,::;42", the five-field form that
			// deleteMails and flagMails split, with an empty field 0.
			string accInf = ",::;"
							+ cfg.getValue_ssC("SERVER-ID", "?")
							+",::;"
							+ mailBox_u8
							+",::;"
							+ uidValidity.ToString()
							+",::;";

			long uid;
			string flags;
			long size;
			byte[] header;
			int headerSize;
			// Entries are taken from the tail of fetchInfo with removal, last first, so fetchInfo
			// is consumed; the loop ends when GetTail returns NullIndex.
			while(true){
				int idx = fetchInfo.GetTail(out uid, out flags, out size, true);
				if(idx == fetchInfo.NullIndex){
					break;
				}
				header = null;
				// Header bytes are looked up by the index GetTail returned. The first entry
				// without a header stops the whole loop and leaves the remaining entries
				// unprocessed.
				headerSize = heads.getBindata(idx, ref header);
				if(headerSize < 1 || header == null){
					eLog(message +" No header! uid="+ uid.ToString() +" 残数="+ fetchInfo.Length, null);
					break;
				}
				log(message +" tIdx="+ idx +" flags="+ flags +" uid="+ uid.ToString());
				TorveNix.StringUtil sUflgs = new TorveNix.StringUtil(null,0);
				if(flags == null)flags = "";
				// The IMAP flag list arrives in parentheses; "(\Seen \Answered)" becomes the two
				// items \Seen and \Answered, which are later matched case-insensitively.
				flags = flags.Trim(new char[]{'(', ')'});
				sUflgs.split_byChar_noEsc(flags, ' ', false);
				
				MailAnalyze ma = new MailAnalyze(true, _workDir, header, headerSize, MailAnalyze.DotMode.off);
				byte[] headPack;
				int headPacksiz;
				ma.analyze_headerOnly(out headPack, out headPacksiz);

				/// mailListItems作成
				System.Text.StringBuilder mailListItems = new StringBuilder(512);
				mailListItems.Append("<mail>");
				/// subject
				mailListItems.Append(KjString.Xml_createString("subject",   ma.get_subject("")));
				
				// get_From returns the address at index 0 and the display name at index 1.
				string[] addrs   = ma.get_From(false, "", "");
				mailListItems.Append(KjString.Xml_createString("from-addr", addrs[0]));
				mailListItems.Append(KjString.Xml_createString("from-name", addrs[1]));
				
				// These placeholders are passed by ref and are what gets written if get_date
				// leaves them unchanged; its return value becomes date-ticks.
				string hdrD = "2000/01/01";
				string hdrT = "00:00:00";
				long hdrK = ma.get_date(tZone, ref hdrD, ref hdrT);
				mailListItems.Append(KjString.Xml_createString("date-ymd", hdrD));
				mailListItems.Append(KjString.Xml_createString("date-hms", hdrT));
				mailListItems.Append(KjString.Xml_createString("date-ticks", hdrK.ToString()));
				
				tStr = accInf + uid.ToString();
				mailListItems.Append(KjString.Xml_createString("source", tStr));
				mailListItems.Append(KjString.Xml_createString("content-type", ma.get_headerStr("content-type", null, true)));
				/// 受領日(時)
				long recvTime = KjTime.Now;
				string[] recvDT = KjTime.convTicksToString(recvTime, "//", "::");
				mailListItems.Append(KjString.Xml_createString("recv-ymd", recvDT[0]));
				mailListItems.Append(KjString.Xml_createString("recv-hms", recvDT[1]));
				mailListItems.Append(KjString.Xml_createString("recv-ticks", recvTime.ToString()));
				string toAddr = ma.get_toAddress("");
				mailListItems.Append(KjString.Xml_createString("to-addr", toAddr));
				mailListItems.Append(KjString.Xml_createString("size", size.ToString()));
				
				// mark1 is "NEW!" for every message without \Seen and empty otherwise.
				if(sUflgs.Contains_igC("\\seen")){ tStr = "";}else{ tStr = "NEW!";}
				mailListItems.Append(KjString.Xml_createString("mark1", tStr));
				
				/// reFwd
				mailFlags mflags = new mailFlags();
				if(sUflgs.Contains_igC("\\answered")){
					mflags.Re = true;
				}
				if(fwF != null){
					if(fwF.getIndex_byLong_nM(uid) != fwF.NullIndex){
						mflags.Fwd = true;
					}
				}
				if(rrF != null){
					if(rrF.getIndex_byLong_nM(uid) != rrF.NullIndex){
						mflags.Rr = true;
					}
				}
				mailListItems.Append(KjString.Xml_createString("reFwd", mflags.asString));
				/// flag を処理するなら
				if(sUflgs.Contains_igC("\\flagged")){
					mailListItems.Append(KjString.Xml_createString("flag", "*"));
				}else{
					mailListItems.Append(KjString.Xml_createString("flag", ""));
				}
				/// recvIpList
				mailListItems.Append(KjString.Xml_createString("recvIpList", ma.get_ReceivedList()));
				mailListItems.Append("</mail>");
				sU.put(mailListItems.ToString());
			}
			log(message +" End. retv.Length="+ sU.Length);
			return sU;
		}

		/// <summary>
		/// get_reFwdList
		/// </summary>
		/// <param name="fname"></param>
		/// <param name="reF"></param>
		/// <param name="fwF"></param>
		/// <param name="rrF"></param>
		/// <param name="re2F"></param>
		/// <param name="fw2F"></param>
		/// <param name="rr2F"></param>
		public void get_reFwdList(string fname, out LSutil reF,
		                          out LSutil fwF, out LSutil rrF,
		                          out StringUtil re2F, out StringUtil fw2F, out StringUtil rr2F)
		{
			// Reads a flag-tagged file in which the value getTop returns for each line is a bit
			// set: 4 marks re, 2 fw and 8 rr, so a line with 6 lands in both the re and fw lists.
			// Lines that start with the separator are source strings, keyed by field 3 parsed as a
			// long (the list's default when it is not a number). Other lines are kept as plain
			// text in the *2F lists.
			string message = "[get_reFwdList]["+ fname +"]";
			int i;
			TorveNix.KjLog kl = new KjLog(fname, false);
			TorveNix.StringUtil sU = kl.readFile_flags(KjLog.rMode.removeCR, 0);
			
			string w;
			reF  = new LSutil();
			fwF  = new LSutil();
			rrF  = new LSutil();
			re2F = new TorveNix.StringUtil(null,0);
			fw2F = new TorveNix.StringUtil(null,0);
			rr2F = new TorveNix.StringUtil(null,0);
			// A null read result skips the loop, so all six outputs end up null below.
			while(sU != null){
				w = null;
				int mode = sU.getTop(ref w, true);
				if(mode == sU.NullIndex)break;
				if(w != null){
					if(w.StartsWith(",::;")){
						TorveNix.StringUtil sUitem = new TorveNix.StringUtil(null,0);
						sUitem.split_byString(w, ",::;");
						if((mode & 4) == 4)reF.put_nM ( sUitem.getAsLong(3, reF.L.DefValue), w );
						if((mode & 2) == 2)fwF.put_nM ( sUitem.getAsLong(3, fwF.L.DefValue), w );
						if((mode & 8) == 8)rrF.put_nM ( sUitem.getAsLong(3, rrF.L.DefValue), w );
					}else{
						if((mode & 4) == 4)re2F.put(w);
						if((mode & 2) == 2)fw2F.put(w);
						if((mode & 8) == 8)rr2F.put(w);
					}
				}
			}
			// Empty lists are returned as null, so callers such as create_mailListItems test for
			// null instead of length.
			if((i = reF.Length) > 0){
				log(message +" reF contains "+ i +" UIDs");
			}else{
				reF = null;
			}
			if((i = fwF.Length) > 0){
				log(message +" fwF contains "+ i +" UIDs");
			}else{
				fwF = null;
			}
			if((i = rrF.Length) > 0){
				log(message +" rrF contains "+ i +" UIDs");
			}else{
				rrF = null;
			}
			if((i = re2F.Length) > 0){
				log(message +" re2F contains "+ i +" files");
			}else{
				re2F = null;
			}
			if((i = fw2F.Length) > 0){
				log(message +" fw2F contains "+ i +" files");
			}else{
				fw2F = null;
			}
			if((i = rr2F.Length) > 0){
				log(message +" rr2F contains "+ i +" files");
			}else{
				rr2F = null;
			}
		}
		/// <summary>
		/// get_dotUseFilename
		/// </summary>
		/// <param name="mailBox_u8"></param>
		/// <param name="dotUse"></param>
		/// <param name="cfg"></param>
		/// <param name="imap4Dir"></param>
		/// <returns></returns>
		public string get_dotUseFilename(string mailBox_u8, string dotUse, TorveNix.StringUtil cfg, string imap4Dir)
		{
			// Returns an empty string when neither imap4Dir nor LOCAL-DIR is set.
			string file = null;
			if(imap4Dir == null){
				imap4Dir = cfg.getValue_ssC("LOCAL-DIR", null);
				if(imap4Dir == null){
					return "";
				}
			}
			log("[get_dotUseFilename] mailBox="+ mailBox_u8 +" imap4Dir=\""+ imap4Dir +"\" ");
			// INBOX uses dir\mailList.xml or the imap4.mailList override. dotUse is appended as a
			// suffix before keyword expansion, so "" gives the base name.
			if(string.Compare("INBOX", mailBox_u8, true) == 0){
				file = imap4Dir +"\\mailList.xml";
				file = cfg.getValue_ssC("imap4.mailList", file);
				file = KjLog.convert_Keywords(file +dotUse);
				// Doubled backslashes, as when a configured directory already ends in one,
				// collapse to a single one.
				file = file.Replace("\\\\","\\");
				return file;
			}
			
			// Other mailboxes turn backslashes into dots: "Work\Sub" under C:\d becomes
			// C:\d\mailList.Work.Sub.xml, unless imap4.mailList.for.Work\Sub overrides it.
			file = mailBox_u8.Replace("\\", ".");
			var file2 = imap4Dir +"\\mailList."+ file +".xml";
			file = cfg.getValue_ssC("imap4.mailList.for."+ mailBox_u8, file2);
			file = KjLog.convert_Keywords(file +dotUse);
			file = file.Replace("\\\\","\\");
			return file;
		}

		/// <summary>
		/// getMailboxList
		/// </summary>
		/// <param name="i4"></param>
		/// <param name="mBoxs">mBox_u8, hierarchicalName, attributes, namespace</param>
		/// <param name="mBoxInf">mBox_u8, mBox_utf7</param>
		/// <param name="dirs">namespace, directories</param>
		/// <returns></returns>
		public string getMailboxList(
			Imap4 i4,
			ref TorveNix.SSSutil mBoxs,
			ref TorveNix.SSSutil mBoxInf,
			ref TorveNix.SSSutil dirs
		)
		{
            int i;
            string tStr;
			string message = "[getMailboxList]";
			// The three lists are created if null even when i4 is null, so callers always get
			// non-null containers back.
			if(mBoxs == null){
				mBoxs = new TorveNix.SSSutil();
			}
			if(mBoxInf == null){
				mBoxInf = new TorveNix.SSSutil();
			}
			if(dirs == null){
				dirs = new TorveNix.SSSutil();
			}
			if(i4 == null){
				return "NG: Imap4 is null.";
			}
			
			/// 得る
			TorveNix.SSSutil dirList;
			int timeOut = 10*1000;
			// Each dirList row holds the raw reply lines in Su1 and the namespace in Su2. Its Su3
			// value becomes the second column of dirs, which getTrashDir reads as the namespace
			// delimiter.
			tStr = i4.dir(out dirList, ref timeOut, 16);
			if(tStr.StartsWith("NG:")){
				eLog(message +" dir() error. "+ tStr, null);
				return tStr;
			}
			
			/// 分解
			ModUtf7 mod7i = new ModUtf7();
			for(i=0; i<dirList.Length; i++){
				
				TorveNix.StringUtil sU = dirList.Su1.getAsStringUtil(i, "\r\n", false, null);
				string mBoxNS = dirList.Su2.get_Item(i);
				while(true){
					TorveNix.KjString ks = sU.getTop_asKjString(true, false);
					if(ks == null)break;
					
					log(message +"["+ mBoxNS +"] \""+ ks.String +"\"");
					// This while ends in a break, so it is a single pass that allows early exit.
					// An IMAP LIST reply has the form * LIST (attributes) "delimiter" "name": the
					// attributes are read first, then the delimiter, then the quoted name. A NIL
					// delimiter becomes an empty string, and the cursor skips the four characters
					// "nil ".
					while(ks.StartsWith_igC("* LIST ")){ /// mailbox-data
						int pIdx;
						string attribute = ks.get_nestedEmbracingString1st(0, '(', ')', false, "", out pIdx);
						if(attribute == null || pIdx<0)break;
						int p2Idx = pIdx+1;
						
						string hierarchicalName = null;
						if(ks.StartsWith_igC(p2Idx, "nil ")){
							pIdx = p2Idx+4;
							hierarchicalName = "";
						}else{
							hierarchicalName = ks.get_nonNestedEmbracingString(p2Idx, '"', '"', false, "", out pIdx);
						}
						if(hierarchicalName == null || pIdx<0)break;
						
						p2Idx = pIdx;
						string mBox_utf7 = ks.get_nonNestedEmbracingString(p2Idx, '"', '"', false, "", out pIdx);
						if(mBox_utf7 == null)break;
						/// mBox from UTF7 → u8
						string mBox_u8 = mod7i.fromModUtf7(mBox_utf7);
						log(message +" \""+ mBox_utf7 +"\"(u7) → \""+ mBox_u8 +"\"(Uni)  flags="+ attribute);
						int pp = mBoxs.put_nM(mBox_u8, hierarchicalName, attribute, mBoxNS);
						
						/// mbox_u7 <--> mbox_u8 変換用情報
						mBoxInf.putNS_nM(pp, mBox_u8, mBox_utf7, null);
						
						/// Trash 保存場所を確保
						while(i4.TrashBox == null){
							if(KjString.Compare_igC(mBox_u8, "trash")){
								setTrashDir(i4, mBox_u8, hierarchicalName);
								break;
							}
							if(KjString.Compare_igC(mBox_u8, "ゴミ箱")){
								setTrashDir(i4, mBox_u8, hierarchicalName);
								break;
							}
							if(KjString.Compare_igC(mBox_u8, "ごみ箱")){
								setTrashDir(i4, mBox_u8, hierarchicalName);
								break;
							}
							
							tStr = hierarchicalName +"trash";
							if(KjString.EndsWith_igC(mBox_u8, tStr)){
								setTrashDir(i4, mBox_u8, hierarchicalName);
								break;
							}
							
							tStr = hierarchicalName +"ゴミ箱";
							if(KjString.EndsWith_igC(mBox_u8, tStr)){
								setTrashDir(i4, mBox_u8, hierarchicalName);
								break;
							}
							
							tStr = hierarchicalName +"ごみ箱";
							if(KjString.EndsWith_igC(mBox_u8, tStr)){
								setTrashDir(i4, mBox_u8, hierarchicalName);
								break;
							}
							break;
						}
						break;
					}
				}
				// dirs gets one row per namespace; a namespace that repeats is skipped.
				if(dirs.Su0.Contains(mBoxNS))continue;
				dirs.put_nM(mBoxNS, dirList.Su3.get_Item(i), null);
				continue;
			}
			return "OK:";
		}
		/// <summary>
		/// fromListReplyToFolders
		/// </summary>
		/// <param name="src"></param>
		/// <param name="mBoxs">mBoxWe, hierarchicalName, attributes, mailbox(modUtf7)</param>
		public string fromListReplyToFolders(string src, ref TorveNix.SSSutil mBoxs)
		{
			// Parses a raw LIST reply into rows and skips lines that do not parse. Each row holds
			// the UTF-8 name, the delimiter, the attributes and the raw modified UTF-7 name;
			// deleteMailBox and deleteMailBox_u7 read these as vals[0], [1] and [3].
			if(mBoxs == null){
				mBoxs = new TorveNix.SSSutil();
			}
			
			/// 分解
			TorveNix.StringUtil sU = new TorveNix.StringUtil(null,0);
			sU.split_byString(src, "\r\n");
				
			while(true){
				TorveNix.KjString ks = sU.getTop_asKjString(true, false);
				if(ks == null)break;
				
				if(ks.StartsWith_igC("* LIST ")){ /// mailbox-data
					int pIdx;
					string attribute = ks.get_nestedEmbracingString1st(0, '(', ')', false, "", out pIdx);
					if(attribute == null)continue;
					if(pIdx<0)continue;
					
					int p2Idx = pIdx;
					string hierarchicalName = ks.get_nonNestedEmbracingString(p2Idx, '"', '"', false, "", out pIdx);
					if(hierarchicalName == null)continue;
					if(pIdx<0)continue;
					
					p2Idx = pIdx;
					string mBox_utf7 = ks.get_nonNestedEmbracingString(p2Idx, '"', '"', false, "", out pIdx);
					if(mBox_utf7 == null)continue;
					
					/// mBox from UTF7 → u8
					ModUtf7 mod7i = new ModUtf7();
					string mBoxWe = mod7i.fromModUtf7(mBox_utf7);
					
					mBoxs.put_nM(mBoxWe, hierarchicalName, attribute, mBox_utf7);
					continue;
				}
			}
			return "OK:";
		}
		/// <summary>
		/// deleteOneMail
		/// </summary>
		/// <param name="cfg"></param>
		/// <param name="dir"></param>
		/// <param name="i4"></param>
		/// <param name="source"></param>
		/// <returns></returns>
		public string deleteOneMail(TorveNix.StringUtil cfg, string dir, Imap4 i4, string source)
		{
            string tStr;
			// When no client is passed, one is logged in here and localI4 marks it as owned. Every
			// return path then logs it out and disposes it, while a client supplied by the caller
			// is left open.
			bool localI4 = false;
			if(i4 == null){
				i4 = loginImap4(cfg, dir, out tStr);
				if(i4 == null){
					return tStr;
				}
				localI4 = true;
			}
			/// 分解
			TorveNix.StringUtil sU = new TorveNix.StringUtil(null,0);
			// The source must split into at least five fields: item 2 is the UTF-8 mailbox, 3 the
			// UID validity and 4 a single numeric UID. A UID that is not a number reads as -1 and
			// is rejected.
			sU.split_byString(source, ",::;", true, "");
			if(sU.Length < 5){
				if(localI4){
					i4.logout(5000, false);
					i4.Dispose();
					i4 = null;
				}
				return "NG: BAD SMVU format, \""+ source +"\"";
			}
			long valid = sU.getAsLong(3, -1);
			long uid = sU.getAsLong(4, -1);
			if(uid < 0){
				if(localI4){
					i4.logout(5000, false);
					i4.Dispose();
					i4 = null;
				}
				return "NG: Bad UID \""+ source +"\"";
			}
			int timeout = 5000;
			ModUtf7 mod7i = new ModUtf7();
			tStr = i4.setMessageFlags_deleted(mod7i.Utf8ToModUtf7(sU.get_Item(2)), valid, uid, ref timeout);
			if(tStr.StartsWith("NG:")){
				if(localI4){
					i4.logout(5000, false);
					i4.Dispose();
					i4 = null;
				}
				return tStr;
			}
			if(localI4){
				i4.logout(5000, false);
				i4.Dispose();
				i4 = null;
			}
			return "OK: Deleted. UID="+ sU.get_Item(4);
		}
		/// <summary>
		/// deleteMails
		/// i4.unSelectは呼び出し元でやる
		/// </summary>
		/// <param name="i4"></param>
		/// <param name="source"></param>
		/// <returns></returns>
		public string deleteMails(Imap4 i4, string source)
		{
            string tStr;
			string message = "[deleteMails]";
			log(message +" Enter.  source=\""+ source +"\"");
			// Uses the same field layout as deleteOneMail, but passes the UID field on as text. A
			// comma list such as "10,11" from pack_sources therefore marks several messages in one
			// request, and only an empty UID is rejected.
			if(i4 == null){
				return "NG: i4 null";
			}
			/// 分解
			TorveNix.StringUtil sU = new TorveNix.StringUtil(null,0);
			sU.split_byString(source, ",::;", true, "");
			if(sU.Length < 5){
				return "NG: BAD SMVU format, \""+ source +"\"";
			}
			long valid = sU.getAsLong(3, -1);
			if(sU.get_Item(4).Length<1){
				return "NG: Bad UID \""+ source +"\"";
			}
			
			ModUtf7 mod7i = new ModUtf7();
			string mBox_u7 = mod7i.Utf8ToModUtf7(sU.get_Item(2));
			log(message +" mBox_u7=\""+ mBox_u7 +"\"");
			
			int timeout = 10*1000;
			tStr = i4.setMessageFlags_deleted(mBox_u7, valid, sU.get_Item(4), ref timeout);
			if(tStr.StartsWith("NG:")){
				return tStr;
			}
			return "OK: Deleted. UID="+ sU.get_Item(4);
		}
		/// <summary>
		/// delMails_add  削除対象をbuffに追加
		/// </summary>
		/// <param name="source">SMVU</param>
		public void delMails_add(string source)
		{
			// Sources are stored unchanged; grouping happens only at exec time.
			if(delMails_buff == null){
				delMails_buff = new TorveNix.StringUtil(null,0);
			}
			delMails_buff.put(source);
		}
		/// <summary>
		/// delMails_exec
		/// 削除実行してbuff0.deleteALL()します
		/// </summary>
		/// <param name="i4"></param>
		/// 4. TCP送受信して削除
		public TorveNix.TripleStr delMails_exec(Imap4 i4)
		{
            string tStr;
			TorveNix.TripleStr ret = null;
			// Returns null and keeps the queue when nothing is queued or no client is given.
			if(delMails_buff == null || delMails_buff.Length<1){
				return ret;
			}
			if(i4 == null){
				return ret;
			}
			
			string[] vals = delMails_buff.asStringArray;
			// After packing, separator-prefixed entries are server messages and anything else is
			// reported as LOCAL: with no action. Results are rows of status, source and reply.
			string[] srcs = pack_sources(vals);;
			ret = new TorveNix.TripleStr(0);
			for(int ii=0; ii<srcs.Length; ii++){
				if(srcs[ii].StartsWith(",::;")){
					tStr = deleteMails(i4, srcs[ii]);
					if(tStr.StartsWith("NG:") == true){
						ret.add_nM("NG:", srcs[ii], tStr);
					}else{
						ret.add_nM("OK:", srcs[ii], tStr);
					}
				}else{
					ret.add_nM("LOCAL:", srcs[ii]);
				}
			}

			// One unSelect closes whatever mailbox the deletes left selected, and its failure is
			// added as a "**:" row. The queue is cleared whether or not the deletes succeeded.
			tStr = i4.unSelect(8*1000);
			if(tStr.StartsWith("NG:")){
				ret.add_nM("**:","unSelect()", tStr);
			}
			delMails_buff.deleteALL();
			return ret;
		}
		/// <summary>
		/// pack_sources SMVU を mBox単位で纏める。
		/// </summary>
		/// <param name="sources"></param>
		/// <returns></returns>
		public string[] pack_sources(string[] sources)
		{
			// Null or empty input gives null, and a single source is returned as is. Each
			// separator-prefixed source is split at its last separator: the part before it keys
			// the group and the UID after it is appended with a comma. So
			// ",::;s1,::;INBOX,::;5,::;10" and the same prefix with 11 become
			// ",::;s1,::;INBOX,::;5,::;10,11". Sources without the prefix, or with an empty part
			// on either side, stay one per row under the LOCALFILE marker.
			string message = "[pack_sources]";
			if(sources == null)return null;
			log(message +" Enter.  Length="+ sources.Length);
			if(sources.Length == 0)return null;
			if(sources.Length < 2)return sources;
			int i;
			TorveNix.SSSutil sss = new TorveNix.SSSutil();
			for(i=0; i<sources.Length; i++){
				KjString wk = new KjString(sources[i]);
				bool flg = true;
				while(wk.StartsWith(",::;")){
					if(wk.LastDivide(",::;", null) == false)break;
					if(wk.isNOZLS_divFormer)break;
					if(wk.isNOZLS_divLatter)break;
					flg = false;
					string strA = wk.DivFormer;///sss.Su0
					string strB = wk.DivLatter;///sss.Su1
					int idx = sss.Su0.getIndex(strA);
					if(idx == sss.Su0.NullIndex){
						log(message +" New Member. strA="+ strA +", strB="+ strB);
						sss.put_nM(strA, strB, null);
						break;
					}
					log(message +" appendTo(). idx="+ idx +", strB="+ strB);
					sss.Su1.appendTo(idx, ","+ strB);
					break;
				}
				if(flg){
					log(message +" LocalFile. sources["+i+"]="+ sources[i]);
					sss.put_nM("LOCALFILE", sources[i], null);
				}
			}
			// The result has one slot per group or local entry, and LOCALFILE rows are returned as
			// the bare source.
			int uX = sss.Length;
			log(message +" sss.Length="+ uX);
			string[] ret = new string[uX];
			
			for(i=0; i<uX; i++){
				int qX = -1;
				string[] tStr = sss.getTop_nM(true, ref qX);
				if(qX < 0 || tStr == null)break;
				if(tStr[0].Equals("LOCALFILE")){
					ret[i] = tStr[1];
				}else{
					ret[i] = tStr[0] +",::;"+ tStr[1];
				}
			}
			return ret;
		}
		/// <summary>
		/// moveMails
		/// </summary>
		/// <param name="i4"></param>
		/// <param name="srcMailBox"></param>
		/// <param name="srcUidValidity"></param>
		/// <param name="uid"></param>
		/// <param name="dstMailBox">Destination,, Utf8</param>
		/// <returns></returns>
		public string moveMails(Imap4 i4, string srcMailBox, long srcUidValidity, string uid, string dstMailBox)
		{
			// Both mailbox names are always converted to modified UTF-7 here, so callers pass
			// UTF-8 names. Any pending received data is cleared before the command. An exception
			// becomes an "NG:" string carrying the exception text instead of propagating.
			string message = "[moveMails]";
			string mvMl = "NG: ?";
			ModUtf7 m7 = new ModUtf7();
			try{
				log(message +" "+ srcMailBox +" → "+ dstMailBox +" uid="+ uid);
				srcMailBox = m7.Utf8ToModUtf7(srcMailBox);
				dstMailBox = m7.Utf8ToModUtf7(dstMailBox);
				int timeout = 15*1000;
				i4.clear_recv();
				mvMl = i4.moveMails(srcMailBox, srcUidValidity, uid, dstMailBox, ref timeout);
				log(message +" i4.moveMails() returned \""+ mvMl +"\"");
			}catch(Exception ex){
				eLog(message, ex);
				string o5 = "NG: moveMails() catch exception. "+ ex.ToString();
				return o5;
			}
			return mvMl;
		}
		/// <summary>
		/// copyMails
		/// </summary>
		/// <param name="i4"></param>
		/// <param name="srcMailBox"></param>
		/// <param name="uid"></param>
		/// <param name="dstMailBox"></param>
		/// <returns></returns>
		public string copyMails(Imap4 i4, string srcMailBox, long srcUidValidity, string uid, string dstMailBox)
		{
			// Mirrors moveMails step for step, calling the client's copyMails with the same 15 s
			// timeout and the same exception handling.
			string message = "[copyMails]";
			string cyMl = "NG: ?";
			ModUtf7 m7 = new ModUtf7();
			try{
				log(message +" "+ srcMailBox +" → "+ dstMailBox +" uid="+ uid);
				srcMailBox = m7.Utf8ToModUtf7(srcMailBox);
				dstMailBox = m7.Utf8ToModUtf7(dstMailBox);
				int timeout = 15*1000;
				i4.clear_recv();
				cyMl = i4.copyMails(srcMailBox, srcUidValidity, uid, dstMailBox, ref timeout);
				log(message +" i4.copyMails() returned \""+ cyMl +"\"");
			}catch(Exception ex){
				eLog(message, ex);
				string o5 = "NG: copyMails() catch exception. "+ ex.ToString();
				return o5;
			}
			return cyMl;
		}
		/// <summary>
		/// move
		/// </summary>
		/// <param name="destBox"></param>
		/// <param name="src_smvu"></param>
		public void movMails_add(string destBox, string src_smvu)
		{
			// Pairs are stored as destination, then source; moveMails_exec later gathers every
			// pair with the same destination.
			if(movMails_buff == null){
				movMails_buff = new TorveNix.TripleStr(0);
			}
			movMails_buff.add_nM(destBox, src_smvu);
		}
		/// <summary>
		/// moveMail_exec
		/// </summary>
		/// <param name="i4"></param>
		/// <returns></returns>
		public TorveNix.TripleStr moveMails_exec(Imap4 i4)
		{
            // Each round reads the first pending pair without removing it, collects every pair
            // with that destination into t3buf and then deletes them from the queue; the loop ends
            // once every destination has been handled. A new result object is returned even when
            // nothing is queued.
            string tStr, file = null;
			string message = "[moveMails_exec]";
			int i;
			TorveNix.TripleStr ret = new TorveNix.TripleStr(0);
			if(movMails_buff == null || movMails_buff.Length<1){
				return ret;
			}
			while(true){
				object[] vals = null;
				int qq = movMails_buff.getTop_nM(ref vals, false);
				if(qq == movMails_buff.NullIndex)break;
				
				TorveNix.TripleStr t3buf = new TorveNix.TripleStr(0);
				TorveNix.TripleObj t3obj = t3buf;
				string dstMailBox = vals[0] as string;
			log(message +" dstMailBox="+ dstMailBox );
				movMails_buff.collect_byTypeA(ref t3obj, vals[0]);
				movMails_buff.deleteALL_ifEqualsA(vals[0]);
				string[] sources = t3buf.collectString(1);
				string[] packed  = pack_sources(sources);
				// A group whose sources pack to null is skipped; its pairs have already been
				// removed.
				if(packed == null) continue;
				log(message +" packed.Length="+ packed.Length);
				TorveNix.SSSutil toBeUploaded = new TorveNix.SSSutil();
				for(i=0; i<packed.Length; i++)
				{
					// Server sources are moved with the packed UID list. Replies are sorted into
					// OK:, NG:TIMEOUT:, NG: or "**:" for anything else, and NG:TIMEOUT: is tested
					// before the broader NG:.
					if(packed[i].StartsWith(",::;")){
			log(message +" packed["+ i +"]="+ packed[i]);
						TorveNix.StringUtil sU = new TorveNix.StringUtil(null,0);
						sU.split_byString(packed[i], ",::;", true, null);
						// Packed entries keep the five-field layout: item 2 is the mailbox, 3 the
						// validity and 4 the UID list.
						long srcUidValidity = sU.getAsLong(3,-1);
						tStr = moveMails(i4, sU.get_Item(2), srcUidValidity, sU.get_Item(4), dstMailBox);
						if(tStr.StartsWith("OK:")){
							ret.add_nM("OK:", packed[i], tStr);
						}else if(tStr.StartsWith("NG:TIMEOUT:")){
							ret.add_nM("NG:TIMEOUT:", packed[i], tStr);
						}else if(tStr.StartsWith("NG:")){
							ret.add_nM("NG:", packed[i], tStr);
						}else{
							ret.add_nM("**:", packed[i], tStr);
						}
					}else{
			log(message +" Upload packed["+ i +"]="+ packed[i]);
						// Other entries are taken as local files and uploaded into the destination
						// instead of moved.
						toBeUploaded.put_nM(packed[i], "", null);
					}
				}
				if(toBeUploaded.Length > 0){
					// uploadMails may log in a new client and hand it back through ref i4. Each
					// result row whose value is 1 counts as OK and any other as NG, with the file
					// name in both columns.
					TorveNix.StringUtil upResults = uploadMails(ref i4, null, ref toBeUploaded, dstMailBox);
					while(true){
						int zz = upResults.getTop(ref file, true);
						if(zz == upResults.NullIndex)break;
						if(zz == 1){
							ret.add_nM("OK:", file, file);
						}else{
							ret.add_nM("NG:", file, file);
						}
					}
				}
			}
			return ret;
		}
		/// <summary>
		/// copyMails_add
		/// </summary>
		/// <param name="destBox"></param>
		/// <param name="src_smvu"></param>
		public void copyMails_add(string destBox, string src_smvu)
		{
			// Uses the same queue layout as movMails_add, kept in a separate buffer for
			// copyMails_exec.
			if(copyMails_buff == null){
				copyMails_buff = new TorveNix.TripleStr(0);
			}
			copyMails_buff.add_nM(destBox, src_smvu);
		}
		/// <summary>
		/// copyMails_exec    
		///		buff0.deleteALL()します
		/// </summary>
		/// <param name="i4"></param>
		/// <returns></returns>
		public TorveNix.TripleStr copyMails_exec(Imap4 i4)
		{
            string tStr, file = null;
			string message = "[copyMails_exec]";
			int i;
			TorveNix.TripleStr ret = new TorveNix.TripleStr(0);
			// Follows moveMails_exec exactly, except that server entries go through copyMails;
			// local files are still uploaded to the destination.
			if(copyMails_buff == null || copyMails_buff.Length<1){
				return ret;
			}
			while(true){
				object[] vals = null;
				int qq = copyMails_buff.getTop_nM(ref vals, false);
				if(qq == copyMails_buff.NullIndex)break;
				
				TorveNix.TripleStr t3buf = new TorveNix.TripleStr(0);
				TorveNix.TripleObj t3obj = t3buf;
				string dstMailBox = vals[0] as string;
			log(message +" dstMailBox="+ dstMailBox );
				copyMails_buff.collect_byTypeA(ref t3obj, vals[0]);
				copyMails_buff.deleteALL_ifEqualsA(vals[0]);
				string[] sources = t3buf.collectString(1);
				string[] packed  = pack_sources(sources);
				if(packed == null) continue;
				log(message +" packed.Length="+ packed.Length);
				TorveNix.SSSutil toBeUploaded = new TorveNix.SSSutil();
				for(i=0; i<packed.Length; i++)
				{
					if(packed[i].StartsWith(",::;")){
			log(message +" packed["+ i +"]="+ packed[i]);
						TorveNix.StringUtil sU = new TorveNix.StringUtil(null,0);
						sU.split_byString(packed[i], ",::;", true, null);
						long srcUidValidity = sU.getAsLong(3,-1);
						tStr = copyMails(i4, sU.get_Item(2), srcUidValidity, sU.get_Item(4), dstMailBox);
						if(tStr.StartsWith("OK:")){
							ret.add_nM("OK:", packed[i], tStr);
						}else if(tStr.StartsWith("NG:TIMEOUT:")){
							ret.add_nM("NG:TIMEOUT:", packed[i], tStr);
						}else if(tStr.StartsWith("NG:")){
							ret.add_nM("NG:", packed[i], tStr);
						}else{
							ret.add_nM("**:", packed[i], tStr);
						}
					}else{
						log(message +" Upload packed["+ i +"]="+ packed[i]);
						toBeUploaded.put_nM(packed[i], "", null);
					}
				}
				if(toBeUploaded.Length > 0){
					TorveNix.StringUtil upResults = uploadMails(ref i4, null, ref toBeUploaded, dstMailBox);
					while(true){
						int zz = upResults.getTop(ref file, true);
						if(zz == upResults.NullIndex)break;
						if(zz == 1){
							ret.add_nM("OK:", file, file);
						}else{
							ret.add_nM("NG:", file, file);
						}
					}
				}
			}
			return ret;
		}
		/// <summary>
		/// uploadMails
		/// </summary>
		/// <param name="cfg"></param>
		/// <param name="i4"></param>
		/// <param name="files"></param>
		/// <param name="dstMailBox"></param>
		/// <returns></returns>
		public TorveNix.StringUtil uploadMails(ref Imap4 i4, TorveNix.StringUtil cfg, ref TorveNix.SSSutil files, string dstMailBox)
		{
            string tStr;
			TorveNix.StringUtil ret = new TorveNix.StringUtil(null,0);
			string message = "[uploadMails]["+ dstMailBox +"]";
			log(message +" Enter.");
			
			// cfg falls back to i4.Cfg. Without either, the result is a single row with key -1 and
			// the reason instead of an exception; every early failure below uses the same -1 row
			// form.
			if(cfg == null){
				if(i4 == null){
					tStr = " i4, cfg both null";
					ret.putNS(-1, tStr);
					eLog(message + tStr, null);
					return ret;
				}
				cfg = i4.Cfg;
				if(cfg == null){
					tStr = " No cfg";
					ret.putNS(-1, tStr);
					eLog(message + tStr, null);
					return ret;
				}
			}
			if(dstMailBox == null){
				tStr = "dstMailBox is null";
				ret.putNS(-1, tStr);
				eLog(message + tStr, null);
				return ret;
			}
			// A destination given as a source string is reduced to its item 1, the mailbox field
			// in this two-argument split.
			if(dstMailBox.StartsWith(",::;")){
				TorveNix.StringUtil sU = new TorveNix.StringUtil(null,0);
				sU.split_byString(dstMailBox, ",::;");
				dstMailBox = sU.get_Item(1);
			}
			// Names that are not plain ASCII letters and digits are converted to modified UTF-7;
			// plain names are sent as is.
			if(EncDec.isAZaz09ASCII(dstMailBox) == false){
				var mod7 = new ModUtf7();
				dstMailBox = mod7.Utf8ToModUtf7(dstMailBox);
				log(message +" mUTF-7 converted → \""+ dstMailBox +"\" ");
			}
			// Without a client, one is logged in from cfg and returned to the caller through ref,
			// who then owns it.
			if(i4 == null){
				i4 = loginImap4(cfg, null, out tStr);
				if(i4 ==  null){
					ret.putNS(-1, tStr);
					eLog(message + tStr, null);
					return ret;
				}
			}
			i4.clear_recv();
			string tZone = cfg.getValue_ssC("tZone", TorveNix.KjTime.LocalTimeOffset);
			// The timeout grows with the batch: 5 s plus 1 s per file, so three files allow 8000
			// ms. files is passed by ref to the client.
			int tOut = 5*1000+files.Length*1000;
			ret = i4.uploadMails(ref files, -1, tZone, dstMailBox, ref tOut);
			return ret;
		}
		/// <summary>
		/// imap4_deleteLocalList
		///   .reFwd, .deleted, .yonda を .bak にリネーム
		/// </summary>
		/// <param name="cfg"></param>
		/// <param name="mailBox"></param>
		public void imap4_deleteLocalList(TorveNix.StringUtil cfg, string mailBox)
		{
			// Renames the three side files of the mailbox's list (.reFwd, .deleted, .yonda) to
			// .bak. Each rename runs under its own path-named mutex taken with a wait argument of
			// 10, and all three mutexes are released after the renames.
			string message = "[imap4_deleteLocalList]";
			log(message + KjString.str_Enter);
			string dotUse = get_dotUseFilename(mailBox, "", cfg, null);
			string reFwdFile   = dotUse +".reFwd";
			string deletedFile = dotUse +".deleted";
			string yondaFile   = dotUse +".yonda";
			System.Threading.Mutex mutxReFwd   = KjLog.UseMutex(reFwdFile, 10);
			System.Threading.Mutex mutxDeleted = KjLog.UseMutex(deletedFile, 10);
			System.Threading.Mutex mutxYonda   = KjLog.UseMutex(yondaFile, 10);
			KjFile.Rename(reFwdFile, reFwdFile +".bak", true);
			KjFile.Rename(deletedFile, deletedFile +".bak", true);
			KjFile.Rename(yondaFile, yondaFile +".bak", true);
			KjLog.FreeMutex(mutxReFwd);
			KjLog.FreeMutex(mutxDeleted);
			KjLog.FreeMutex(mutxYonda);
			log(message +" End LocalList deleted \""+ mailBox +"\"");
		}
		/// <summary>
		/// setMailFlag_answered（返信
		///   cgi Mode=n SessionID= MailSource=
		///   → cgiMain.cs execute()...switch: → doCgiMain.cs doSwitch_CASE_cmdN()
		/// </summary>
		/// <param name="i4"></param>
		/// <param name="smvu_s"></param>
		/// <param name="withUnsel"></param>
		/// <returns></returns>
		public string setMailFlag_answered(ref Imap4 i4, TorveNix.StringUtil cfg, string smvu_s, bool withUnsel, out string mailBox)
		{
			// Flag value 4 selects \Answered in addFlags.
			return addFlags(ref i4, cfg, smvu_s, 4, withUnsel, out mailBox);
		}

		/// <summary>
		/// addFlags
		///   cgi Mode=n SessionID= MailSource=
		///   → cgiMain.cs execute()...switch: → doCgiMain.cs doSwitch_CASE_cmdN()
		/// </summary>
		/// <param name="i4"></param>
		/// <param name="smvu_s"></param>
		/// <param name="flags">\Answered, \Deleted, \Flagged</param>
		/// <param name="withUnsel"></param>
		/// <param name="mailBox"></param>
		/// <returns></returns>
		public string addFlags(ref Imap4 i4, TorveNix.StringUtil cfg, string smvu, int flags, bool withUnsel, out string mailBox)
		{
			// flags is a bit set: 0x04 adds \Answered, 0x10 \Deleted and 0x20 \Flagged, joined by
			// spaces, so 0x14 sends "\Answered \Deleted". With none of these bits set, the method
			// returns "NG: No flags" without sending the flag command.
			string message = "[addFlags]";
			log(message + KjString.str_Enter +", smvu="+ smvu +" flags="+ flags);
			
			mailBox = null;
			// A missing client is logged in and returned through ref; mailBox stays null on every
			// early return.
			if(i4 == null){
				string errorInfo;
				i4 = this.loginImap4(cfg, null, out errorInfo);
				if(i4 == null){
					return errorInfo;
				}
			}
			TorveNix.StringUtil sU = new TorveNix.StringUtil(null,0);
			// This two-argument split is read one index lower than in deleteMails: item 1 is the
			// mailbox, 2 the validity and 3 the UID. Fewer than four items is rejected.
			sU.split_byString(smvu, ",::;");
			if(sU.Length < 4){
				return "NG: NOT SMVU, \""+ smvu +"\"";
			}
			
			mailBox = sU.get_Item(1);
			string mBox_u7 = null;
			if(EncDec.isAZaz09ASCII(mailBox) == false){
				var mod7i = new ModUtf7();
				mBox_u7 = mod7i.Utf8ToModUtf7(mailBox);
				log(message +" Converted: "+ mailBox +" → "+ mBox_u7);
			}else{
				mBox_u7 = mailBox;
			}
			
			int timeout = 5*1000;
			long validity = sU.getAsLong(2, -1);
			StringBuilder flgsb = new StringBuilder(128);
			if((flags & 0x04) == 0x04){
				if(flgsb.Length>0)flgsb.Append(" ");
				flgsb.Append("\\Answered");
			}
			if((flags & 0x10) == 0x10){
				if(flgsb.Length>0)flgsb.Append(" ");
				flgsb.Append("\\Deleted");
			}
			if((flags & 0x20) == 0x20){
				if(flgsb.Length>0)flgsb.Append(" ");
				flgsb.Append("\\Flagged");
			}
			if(flgsb.Length<1)return "NG: No flags";
			string tStr = i4.setMessageFlags(
								mBox_u7, 
								validity, 
								sU.get_Item(3), 
								'+',
								flgsb.ToString(),
								ref timeout
								);
			// unSelect runs before the result is checked, so the mailbox is released even when the
			// flag change failed; its own reply is not checked.
			if(withUnsel){
				i4.unSelect(5000);
			}
			if(tStr.StartsWith("NG:"))return tStr;
			return "OK:";
		}
		/// <summary>
		/// createMailBox
		///   子フォルダー含む create
		/// </summary>
		/// <param name="i4"></param>
		/// <param name="mBoxFullpath">utf8</param>
		/// <param name="u7_mBox"></param>
		/// <returns></returns>
		public string createMailBox(Imap4 i4, string mBoxFullpath, out string u7_mBox)
		{
            string tStr;
			u7_mBox = "";
			string message = "[createMailBox]["+ mBoxFullpath +"]";
			log(message +" Enter.");
			
			///MailBoxの作成
			if(EncDec.isAZaz09ASCII(mBoxFullpath) == false){
				var mod7i = new ModUtf7();
				u7_mBox = mod7i.Utf8ToModUtf7(mBoxFullpath);
				log(message +" Converted: "+ mBoxFullpath +" → "+ u7_mBox);
			}else{
				u7_mBox = mBoxFullpath;
			}
			tStr = i4.createMailBox(u7_mBox, 5*1000);
			if(tStr.StartsWith("NG:")){
				eLog(message +" createMailBox() failed. "+ tStr, null);
			}
			tStr = i4.subscribeMailBox(u7_mBox, 5*1000);
			if(tStr.StartsWith("NG:")){
				eLog(message +" subscribeMailBox() failed. "+ tStr, null);
				return tStr;
			}
			log(message +" End.");
			return "OK:";
		}

		/// <summary>
		/// fetchOneMailHeader
		/// </summary>
		/// <param name="i4"></param>
		/// <param name="smvu_s"></param>
		/// <param name="headerSize"></param>
		/// <returns></returns>
		public byte[] fetchOneMailHeader(Imap4 i4, string smvu_s, out int headerSize)
		{
			string message = "[fetchOneMailHeader]";
			log(message + KjString.str_Enter);
			headerSize = -1;
			// Uses the two-argument split: item 1 is the mailbox and item 3 the UID, and the
			// validity field is not passed on. headerSize starts at -1 and is then set by the
			// client, whose byte array is returned unchanged.
			i4.clear_recv();
			TorveNix.StringUtil sU = new TorveNix.StringUtil(null,0);
			sU.split_byString(smvu_s, ",::;");
			
			string mailBox_u8 = sU.get_Item(1);
			string mBox_u7 = "";
			if(EncDec.isAZaz09ASCII(mailBox_u8) == false){
				var mod7i = new ModUtf7();
				mBox_u7 = mod7i.Utf8ToModUtf7(mailBox_u8);
			}else{
				mBox_u7 = mailBox_u8;
			}
			log(message +" Converted: "+ mailBox_u8 +" → "+ mBox_u7);
			int timeout = 20*1000;
			byte[] retv = i4.fetchTheMailHeader(
										mBox_u7,
										sU.getAsLong(3, -1),
										ref timeout,
										out headerSize
										);
			log(message +" End. headerSize="+ headerSize);
			return retv;
		}
		/// <summary>
		/// fetchOneMail
		/// </summary>
		/// <param name="i4"></param>
		/// <param name="smvu_s"></param>
		/// <param name="mailSize"></param>
		/// <returns></returns>
		public byte[] fetchOneMail(Imap4 i4, string smvu_s, out int mailSize)
		{
			string message = "[fetchOneMail]";
			log(message + KjString.str_Enter);
			mailSize = -1;
			// Same steps as fetchOneMailHeader, but the whole message is fetched, with mailSize
			// set by the client.
			i4.clear_recv();
			TorveNix.StringUtil sU = new TorveNix.StringUtil(null,0);
			sU.split_byString(smvu_s, ",::;");
			
			string mailBox_u8 = sU.get_Item(1);
			string mBox_u7 = "";
			if(EncDec.isAZaz09ASCII(mailBox_u8) == false){
				var mod7i = new ModUtf7();
				mBox_u7 = mod7i.Utf8ToModUtf7(mailBox_u8);
			}else{
				mBox_u7 = mailBox_u8;
			}
			log(message +" Converted: "+ mailBox_u8 +" → "+ mBox_u7);
			int timeout = 20*1000;
			byte[] retv = i4.fetchTheMail(
										mBox_u7,
										sU.getAsLong(3, -1),
										ref timeout,
										out mailSize
										);
			log(message +" End. mailSize="+ mailSize);
			return retv;
		}
		/// <summary>
		/// Compares two encoded names after giving each a trailing delimiter, so with "/" the names
		/// "A" and "A/" are equal. The comparison is ordinal and case-sensitive, and any null
		/// argument gives false.
		/// </summary>
		public bool isSameMailbox_u7(string mBox1_u7, string mBox2_u7, string delim)
		{
			if(mBox1_u7 == null || mBox2_u7 == null || delim == null){
				return false;
			}
			if(!mBox1_u7.EndsWith(delim)){
				mBox1_u7 += delim;
			}
			if(!mBox2_u7.EndsWith(delim)){
				mBox2_u7 += delim;
			}
			return mBox1_u7.Equals(mBox2_u7);
		}

		/// <summary>
		/// deleteMailBox
		/// </summary>
		/// <param name="cfg"></param>
		/// <param name="i4"></param>
		/// <param name="sdsm"></param>
		/// <param name="recur"></param>
		/// <param name="movTrash"></param>
		/// <returns></returns>
		public string deleteMailBox(TorveNix.StringUtil cfg, Imap4 i4, string sdsm, bool recur, string movTrash)
		{
			// convToNameInfo turns sdsm into a LIST pattern plus sM, used for server commands, and
			// sY, used for local cache paths. With recur, the immediate children (the '%'
			// wildcard) are listed and each is deleted first by a recursive call, so the tree is
			// removed depth-first. The box's UIDs are then read, their cached .dat files removed,
			// the messages moved to movTrash and the box deleted; only a failure of the final
			// delete is returned.
			string message = "[deleteMailBox]["+ sdsm +"]";
			log(message +" Enter.  recur="+ recur);
			
			int j;
			string tStr;

			string sD;
			string sM;
			string sY;
			string nameInfo = i4.convToNameInfo(sdsm, out sD, out sM, out sY);
			if(nameInfo == null){
				tStr = "NG: convToNameInfo() error!";
				eLog(message +" "+ tStr, null);
				return tStr;
			}
			while(recur){
				if(nameInfo == null){
					eLog(message +" SDSM/DSM format error. sdsm="+ sdsm, null);
					break;
				}
				TorveNix.SSSutil sss = null;
				int timeOut = 10*1000;
				tStr = i4.dir_doList('%', nameInfo, ref timeOut, ref sss);
				if(tStr.StartsWith("NG:")){
					eLog(message +" dir_doList() returned error, nameInfo="+ nameInfo +", "+ tStr, null);
					break;
				}
				int tNum = sss.Length;
				if(tNum < 1)break;
				log(message +" Got "+ tNum +" folders by dir_doList(), nameInfo="+ nameInfo);
				sss.dump(_log);
				TorveNix.SSSutil mBoxs = new TorveNix.SSSutil();
				while(true){
					int idx = -1;
					string[] vals = sss.getTop_nM(true, ref idx);
					if(idx == -1 || vals == null)break;
					fromListReplyToFolders(vals[1], ref mBoxs );
				}
				log(message +" mBoxs contains "+ mBoxs.Length +" members.");
				/// mailBox巡回して、個別にdeleteMailBox() を呼び出す
				while(true){
					int idx = -1;
					string[] vals = mBoxs.getTop_nM(true, ref idx);
					if(idx == -1 || vals == null)break;
					// Each child is addressed by joining its delimiter and UTF-8 name with the
					// separator, and recur is passed on. A child's failure is logged but does not
					// stop the parent.
					tStr = deleteMailBox(cfg, i4, (vals[1] +",::;"+ vals[0]), recur, movTrash);
					if(tStr.StartsWith("NG:")){
						eLog(message +" deleteMailBox() returned error, vals[0]="+ vals[0], null);
					}
				}
				break;
			}
			int timeout = 10*1000;
			long valid = -1;
			TorveNix.LSutil mInf;
			TorveNix.LSutil mTmp;
			// getFlags fills mInf with a UID and flag string per message, plus the UID validity
			// used for the cache path. A failure is only logged, and a null mInf skips the cache
			// and move steps.
			tStr = i4.getFlags(sM, ref timeout, ref valid, out mInf, out mTmp);
			if(tStr.StartsWith("NG:")){
				eLog(message +" getFlags() returned errror, "+ tStr, null );
			}
			int qQ = 0;
			System.Text.StringBuilder uidList = new StringBuilder(256);
			// Single-pass block: for each entry, the local cache file is deleted when it exists
			// and the UID is added to a comma list, so UIDs 3 and 7 give "3,7"; qQ counts them.
			while(mInf != null){
				qQ = 0;
				if((j = mInf.Length) < 1){
					break;
				}
				for(int i=0; i<j; i++){
					long u;
					string fl;
					if(mInf.getValues_nM(i, out u, out fl)){
						string lfile;
						if(this.getMailFile_imap4Local(cfg, sY, valid, u, out lfile)){
							log(message +" Delete "+ sY +" uid="+ u +" local cashe, \""+ lfile +"\"");
							KjFile.Delete(lfile);
						}
					}
					if(qQ != 0){
						uidList.Append(',');
					}
					uidList.Append(u.ToString());
					qQ++;
				}
				log(message +" Deleted all local cashe of "+ sY);
				break;
			}
			// Messages go to movTrash only when at least one UID was found. A failed move is
			// logged, and the mailbox is still deleted.
			while(qQ > 0){
				
				/// Trash
				timeout = 10*1000;
				tStr = i4.moveMails(sM, -1, uidList.ToString(), movTrash, ref timeout);
				if(tStr.StartsWith("NG:")){
					eLog(message +" moveMails() returned error, "+ tStr, null);
				}
				break;
			}
			/// delete
			timeout = 5*1000;
			tStr = i4.deleteMailBox(sM, timeout);
			if(tStr.StartsWith("NG:")){
				eLog(message +" deleteMailBox() returned error, "+ tStr, null);
				return tStr;
			}
			log(message +"Done.");
			return tStr;
		}
		/// <summary>
		/// deleteMailBox
		/// </summary>
		/// <param name="i4"></param>
		/// <param name="mBox_u7"></param>
		/// <param name="delim"></param>
		/// <param name="recur"></param>
		/// <param name="moveTrash"></param>
		/// <returns></returns>
		public string deleteMailBox_u7(TorveNix.StringUtil cfg, Imap4 i4, string mBox_u7, string delim, bool recur, bool moveTrash)
		{
			// Works like deleteMailBox but takes the encoded name and delimiter directly, and it
			// needs a trash mailbox. The trash is found or created through getTrashDir before
			// anything else, and the method fails if none is available. Children are recursed into
			// using the raw encoded name and delimiter from each LIST row.
			string message = "[deleteMailBox_u7]["+ mBox_u7 +"]";
			log(message +" Enter.  recur="+ recur);

			int j;
			string tStr;
			
			if(i4.TrashInf == null){
				i4.TrashInf = getTrashDir(i4, true);
				if(i4.TrashInf == null){
					tStr = "NG: getTrashDir() returned null";
					eLog(message + tStr, null);
					return tStr;
				}
			}
			
			string nameInfo = i4.convToNameInfo_u7(mBox_u7, delim);
			if(nameInfo == null){
				tStr = "NG: convToNameInfo_u7() error!";
				eLog(message + tStr, null);
				return tStr;
			}
			while(recur){
				TorveNix.SSSutil sss = null;
				int timeOut = 10*1000;
				tStr = i4.dir_doList('%', nameInfo, ref timeOut, ref sss);
				if(tStr.StartsWith("NG:")){
					eLog(message +" dir_doList() returned error, nameInfo="+ nameInfo +", "+ tStr, null);
					break;
				}
				int tNum = sss.Length;
				if(tNum < 1)break;
				log(message +" Got "+ tNum +" folders by dir_doList(), nameInfo="+ nameInfo);
				sss.dump(_log);
				TorveNix.SSSutil mBoxs = new TorveNix.SSSutil();
				while(true){
					int idx = -1;
					string[] vals = sss.getTop_nM(true, ref idx);
					if(idx == -1 || vals == null)break;
					fromListReplyToFolders(vals[1], ref mBoxs );
				}
				log(message +" mBoxs contains "+ mBoxs.Length +" members.");
				/// mailBox巡回して、個別にdeleteMailBox_u7() を呼び出す
				while(true){
					int idx = -1;
					string[] vals = mBoxs.getTop_nM(true, ref idx);
					if(idx == -1 || vals == null)break;
					tStr = deleteMailBox_u7(cfg, i4, vals[3], vals[1], recur, moveTrash);
					if(tStr.StartsWith("NG:")){
						eLog(message +" deleteMailBox_u7() returned error, vals[0]="+ vals[0], null);
					}
				}
				break;
			}
			int timeout = 10*1000;
			long valid = -1;
			TorveNix.LSutil mInf;
			TorveNix.LSutil mTmp;
			tStr = i4.getFlags(mBox_u7, ref timeout, ref valid, out mInf, out mTmp);
			if(tStr.StartsWith("NG:")){
				eLog(message +" getFlags() returned errror, "+ tStr, null );
			}
			int qQ = 0;
			System.Text.StringBuilder uidList = new StringBuilder(256);
			while(mInf != null){
				qQ = 0;
				if((j = mInf.Length) < 1){
					break;
				}
				for(int i=0; i<j; i++){
					long u;
					string fl;
					if(mInf.getValues_nM(i, out u, out fl)){
						string lfile;
						if(getMailFile_imap4Local_u7(cfg, mBox_u7, valid, u, out lfile)){
							log(message +" Delete "+ mBox_u7 +" uid="+ u +" local cashe, \""+ lfile +"\"");
							KjFile.Delete(lfile);
						}
					}
					if(qQ != 0){
						uidList.Append(',');
					}
					uidList.Append(u.ToString());
					qQ++;
				}
				log(message +" Deleted all local cashe of "+ mBox_u7);
				break;
			}
			// With moveTrash set, a failed move to trash returns before the delete, so the mailbox
			// is not removed while its messages remain in it. Without moveTrash, the messages are
			// not moved before the delete.
			while(qQ > 0 && moveTrash){
				/// Trash
				timeout = 10*1000;
				ModUtf7 m7 = new ModUtf7();
				// TrashBox holds the UTF-8 name, so it is encoded here for the command.
				string uTrash = m7.Utf8ToModUtf7(i4.TrashBox);
				tStr = i4.moveMails(mBox_u7, -1, uidList.ToString(), uTrash, ref timeout);
				if(tStr.StartsWith("NG:")){
					eLog(message +" moveMails() returned error, "+ tStr, null);
					return tStr;
				}
				break;
			}
			/// delete
			timeout = 5*1000;
			tStr = i4.deleteMailBox(mBox_u7, timeout);
			if(tStr.StartsWith("NG:")){
				eLog(message +" deleteMailBox() returned error, "+ tStr, null);
				return tStr;
			}
			log(message +"Done.");
			return tStr;
		}
		/// <summary>
		/// Decodes the name to UTF-8 and delegates. An empty decoded name returns false with the
		/// generic NG text.
		/// </summary>
		public bool getMailFile_imap4Local_u7(
						TorveNix.StringUtil cfg,
						string mBox_u7,
						long valid,
						long uid,
						out string localFile)
		{
			localFile = "NG:IMAP4: Error";
			ModUtf7 u7 = new ModUtf7();
			string uBox = u7.fromModUtf7(mBox_u7);
			if(KjString.isNOZLS(uBox)){
				return false;
			}
			return getMailFile_imap4Local(cfg, uBox, valid, uid, out localFile);
		}
		/// <summary>
		/// getMailFile_imap4Local
		/// </summary>
		/// <param name="cfg"></param>
		/// <param name="mBox_u8"></param>
		/// <param name="valid"></param>
		/// <param name="uid"></param>
		/// <param name="localFile"></param>
		/// <returns></returns>
		public bool getMailFile_imap4Local(
						TorveNix.StringUtil cfg,
						string mBox_u8,
						long valid,
						long uid,
						out string localFile)
		{
            string tStr;
			log("[getMailFile_imap4Local] Enter."
				+"  valid="+ valid +" uid="+ uid +" ");
			// localFile always holds either an NG reason or the built path, so callers can log it
			// after a false return.
			localFile = "NG:IMAP4: Error";
			if(cfg == null){
				localFile = "NG:IMAP4: cfg is null";
				return false;
			}
			tStr = cfg.getValue_ssC("imap4.fileDir", null);
			if(tStr == null){
				localFile = "NG:IMAP4: No def in cfg. \"imap4.fileDir\"";
				return false;
			}
			localFile = $"{tStr}\\{mBox_u8}\\{valid}\\{uid}.dat";
			// The resolved path must stay under fileDir, so a mailbox name such as "..\x" that
			// resolves outside is refused before any file check.
			if(isInsideDir(tStr +"\\", localFile) == false){
				log("[getMailFile_imap4Local] Path is outside of \"imap4.fileDir\". mBox=\""+ mBox_u8 +"\"");
				localFile = "NG:IMAP4: Bad mailbox name";
				return false;
			}
			// Returns false when the file does not exist, although localFile still holds the path.
			if(KjFile.Exists(ref localFile, true) == false){
				return false;
			}
			return true;
		}
		/// <summary>
		/// Both paths are normalised with GetFullPath, and the base gets a trailing separator so
		/// that C:\m\ does not accept C:\mx\a. The prefix test ignores case, and any exception from
		/// normalisation, such as illegal path characters, counts as outside.
		/// </summary>
		private static bool isInsideDir(string baseDir, string path)
		{
			try{
				string basePath = System.IO.Path.GetFullPath(baseDir);
				string sep = System.IO.Path.DirectorySeparatorChar.ToString();
				if(!basePath.EndsWith(sep)){
					basePath += sep;
				}
				string fullPath = System.IO.Path.GetFullPath(path);
				return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
			}catch(Exception){
				return false;
			}
		}
		/// <summary>
		/// get_imap4ConfigTrashDir
		/// </summary>
		/// <param name="cfg"></param>
		/// <returns>string[] serverID, delimiter, name</returns>
		public string[] get_imap4ConfigTrashDir(TorveNix.StringUtil cfg)
		{
			// Reads the imap4.Trash value and its delimiter element. SERVER-ID and a non-empty
			// trash name are required, otherwise the result is null. A missing delimiter becomes
			// "", and the array is ordered server ID, delimiter, name.
			if(cfg == null){
				return null;
			}
			string server = cfg.getValue_ssC("SERVER-ID", null);
			if(server == null){ return null;}
			string[] flump = cfg.getValueElement_igC("imap4.Trash", "delimiter");
			if(flump == null){ return null;}
			if(KjString.isNOZLS(flump[0])){
				return null;
			}
			if(flump[1] == null){
				flump[1] ="";
			}
			var ret = new string[] {server, flump[1], flump[0]};
			return ret;
		}

		/// <summary>
		/// setTrashDir
		///  getMailboxList() から呼び出される。（辞書引きと同じ）
		/// </summary>
		/// <param name="i4"></param>
		/// <param name="mBox_u8"></param>
		/// <param name="delimiter"></param>
		/// <returns></returns>
		public bool setTrashDir(Imap4 i4, string mBox_u8, string delimiter)
		{
			string message = "[setTrashDir]";
			// Only the first call sets the trash box; later calls return false. A trash name
			// configured under imap4.Trash takes priority, and the detected mailbox is then
			// ignored.
			if(i4.TrashBox != null){
				return false;
			}
			if(i4.Cfg != null){
				string[] trsh = this.get_imap4ConfigTrashDir(i4.Cfg);
				if(trsh != null){
					i4.set_trashBox(trsh[1], trsh[2]);
					log(message +"["+ trsh[0] +"] Set from cfg, \""+ trsh[2] +"\"");
					return true;
				}
			}
			i4.set_trashBox(delimiter, mBox_u8);
			return true;
		}
		/// <summary>
		/// getTrashDir
		///  getMailboxList() で TrashBox を探し、無ければ create == true で作成
		/// </summary>
		/// <param name="i4"></param>
		/// <param name="create"></param>
		/// <returns></returns>
		public string[] getTrashDir(Imap4 i4, bool create)
		{
			string tStr;
			string delim;
			string trashBox;
			int idx;
			string message = "[getTrashDir]";
			// Returns the cached TrashInf when it is set. Otherwise a full getMailboxList pass may
			// set it through setTrashDir. If that does not happen and create is true, three
			// single-pass attempts follow, each falling to the next on a break: the empty
			// namespace, an INBOX namespace, then an INBOX mailbox. Each attempt creates a Trash
			// box and registers it on success.
			if(i4.TrashInf != null){
				return i4.TrashInf;
			}
			log(message +" Let's call getMailboxList() for setting TrashBox");
			TorveNix.SSSutil mBoxs = null;
			TorveNix.SSSutil mBoxInf = null;
			TorveNix.SSSutil dirs = null;
			getMailboxList(i4, ref mBoxs, ref mBoxInf, ref dirs);
			if(i4.TrashInf != null){
				return i4.TrashInf;
			}
			if(create == false){
				return null;
			}
			
			/// namespace が空
			idx = dirs.Su0.getIndex("");
			// Empty namespace: if its delimiter is empty, Trash is created under INBOX with
			// INBOX's own delimiter, e.g. "INBOX.Trash" for "."; otherwise a top-level "Trash" is
			// created and registered with an empty delimiter.
			while(idx != dirs.Su0.NullIndex){
				log(message +" Namespace ZLS");
				delim = dirs.Su1.getString(idx);
				if(KjString.isNOZLS(delim)){
					idx = mBoxs.Su0.getIndex_igC("inbox");
					if(idx == mBoxs.Su0.NullIndex)break;
					delim = mBoxs.Su1.get_Item(idx);
					if(KjString.isNOZLS(delim))break;
					trashBox = mBoxs.Su0.get_Item(idx) + delim +"Trash";
					tStr = i4.createMailBox(trashBox, 10*1000);
					if(tStr.StartsWith("OK:") == false)break;
					i4.set_trashBox(delim, trashBox);
					return i4.TrashInf;
				}
				tStr = i4.createMailBox("Trash", 10*1000);
				if(tStr.StartsWith("OK:") == false)break;
				i4.set_trashBox("", "Trash");
				return i4.TrashInf;
			}
			
			/// namespace INBOX
			idx = dirs.Su0.getIndex_igC("INBOX");
			// INBOX namespace: the box is named namespace plus delimiter plus Trash, and an empty
			// delimiter skips this attempt.
			while(idx != dirs.Su0.NullIndex){
				log(message +" Namespace \""+ dirs.Su0.get_Item(idx) +"\"");
				delim = dirs.Su1.get_Item(idx);
				if(KjString.isNOZLS(delim))break;
				trashBox = dirs.Su0.get_Item(idx) + delim +"Trash";
				tStr = i4.createMailBox(trashBox, 10*1000);
				if(tStr.StartsWith("OK:") == false)break;
				i4.set_trashBox(delim, trashBox);
				return i4.TrashInf;
			}
			
			/// namespace 無し、INBOX あり
			idx = mBoxs.Su0.getIndex_igC("inbox");
			// The last attempt uses the INBOX mailbox's delimiter from the LIST rows; null is
			// returned when every attempt fails.
			while(idx != mBoxs.Su0.NullIndex){
				log(message +" No namespace, but INBOX exists. \""+ mBoxs.Su0.get_Item(idx) +"\"");
				delim = mBoxs.Su1.get_Item(idx);
				if(KjString.isNOZLS(delim))break;
				trashBox = mBoxs.Su0.get_Item(idx) + delim +"Trash";
				tStr = i4.createMailBox(trashBox, 10*1000);
				if(tStr.StartsWith("OK:") == false)break;
				i4.set_trashBox(delim, trashBox);
				return i4.TrashInf;
			}
			return null;
		}
		/// <summary>
		/// get1stFolders_u7
		///  getTrashDir() から呼ばれる
		/// </summary>
		/// <param name="i4"></param>
		/// <param name="mBox_u7"></param>
		/// <param name="delim">mailbox の delimiter, null なら "."</param>
		/// <param name="sss">Su0: " list_flags"（そのconvToNameInfo_u7対応の戻り値） Su1: delim(今回取れていれば)</param>
		/// <returns></returns>
		public string get1stFolders_u7(
									Imap4 i4, 
									string mBox_u7, string delim, 
									ref TorveNix.SSSutil sss)
		{
			// Lists only the immediate children of the encoded mailbox with the '%' wildcard into
			// sss, which is created if null, and reports the count as "OK: N subfolders". sss is
			// non-null on return even when i4 is null.
			int j;
			string tStr;
			string message = "[get1stFolders_u7]["+ mBox_u7 +"]";
			log(message +" Enter.");
			if(sss == null){
				sss = new TorveNix.SSSutil();
			}
			if(i4 == null){
				return "NG: i4 null";
			}
			
			string nameInfo = i4.convToNameInfo_u7(mBox_u7, delim);
			if(nameInfo == null){
				tStr = "NG: convToNameInfo_u7() error!";
				eLog(message +" "+ tStr, null);
				return tStr;
			}
			if(nameInfo == null){
				tStr = "NG: mailBox format error. mBox_u7="+ mBox_u7 +" delim="+ delim;
				eLog(message +" "+ tStr, null);
				return tStr;
			}
			int timeOut = 10*1000;
			tStr = i4.dir_doList('%', nameInfo, ref timeOut, ref sss);
			if(tStr.StartsWith("NG:")){
				tStr = "NG: dir_doList() returned error (nameInfo="+ nameInfo +"), "+ tStr;
				eLog(message +" "+ tStr, null);
				return tStr;
			}
			j = sss.Length;
			return "OK: "+ j +" subfolders";
		}
		/// <summary>
		/// get1stFolders
		///    cgiMain.cs doSwitch_CASE_cmdSx; dirを見てます。
		/// </summary>
		/// <param name="i4"></param>
		/// <param name="sdsm">"sDsM,,sY-sM-sD")</param>
		/// <param name="sss"></param>
		/// <returns></returns>
		public string get1stFolders(Imap4 i4, string sdsm, ref TorveNix.SSSutil sss)
		{
			// Same as get1stFolders_u7, but the LIST pattern is built from the combined name form
			// through convToNameInfo.
			int j;
			string tStr;
			string message = "[get1stFolders]["+ sdsm +"]";
			log(message +" Enter.");
			if(sss == null){
				sss = new TorveNix.SSSutil();
			}
			if(i4 == null){
				return "NG: i4 null";
			}
			string sD;
			string sM;
			string sY;
			string nameInfo = i4.convToNameInfo(sdsm, out sD, out sM, out sY);
			if(nameInfo == null){
				tStr = "NG: convToNameInfo() error!";
				eLog(message +" "+ tStr, null);
				return tStr;
			}
			if(nameInfo == null){
				tStr = "NG: sDsM/DsM format error. sdsm="+ sdsm;
				eLog(message +" "+ tStr, null);
				return tStr;
			}
			int timeOut = 10*1000;
			tStr = i4.dir_doList('%', nameInfo, ref timeOut, ref sss);
			if(tStr.StartsWith("NG:")){
				tStr = "NG: dir_doList() returned error (nameInfo="+ nameInfo +"), "+ tStr;
				eLog(message +" "+ tStr, null);
				return tStr;
			}
			j = sss.Length;
			return "OK: "+ j +" subfolders";
		}
		/// <summary>
		/// get_ServerId
		/// </summary>
		/// <param name="cfg"></param>
		/// <returns></returns>
		public string get_ServerId(TorveNix.StringUtil cfg)
		{
			// Builds an identity string from server, port and the decoded user joined by the
			// separator, e.g. "host1,::;143,::;u". A missing server or a port below 1 is rejected
			// first.
			string server = cfg.getValue_ssC("imap4.server", null);
			int port = cfg.getValue_asInt("imap4.port", 143);
			if(server == null || port < 1){
				return "NG: Bad config, server -or- port";
			}
			string user;
			string pass;
			if(get_userAndPass(cfg, out user, out pass) == false){
				// On a credential failure the message includes the user value, which is then the
				// raw config text or its "NG:" placeholder, not a decoded name.
				return "NG: Bad config, user -or- pass "+ server +",::;"+ port +",::;"+ user;
			}
			return server +",::;"+ port +",::;"+ user;
		}
		/// <summary>
		/// flagMails_add
		/// </summary>
		/// <param name="addMode"></param>
		/// <param name="source"></param>
		public void flagMails_add(char addMode, string source)
		{
			// '+' queues the source for flagMails_exec and '-' for unflagMails_exec; any other
			// character is ignored.
			if(addMode == '+'){
				if(flagMails_buff == null){
					flagMails_buff = new TorveNix.StringUtil(null,0);
				}
				flagMails_buff.put(source);
			}
			if(addMode == '-'){
				if(unflagMails_buff == null){
					unflagMails_buff = new TorveNix.StringUtil(null,0);
				}
				unflagMails_buff.put(source);
			}
		}
		/// <summary>
		/// flagMails_exec
		/// </summary>
		/// <param name="i4"></param>
		/// <returns></returns>
		/// 4. TCP送受信してflag追加
		public TorveNix.TripleStr flagMails_exec(Imap4 i4)
		{
            string tStr;
			// Returns null and keeps the queue when there is no client or nothing is queued.
			// Packed server entries get \Flagged through flagMails, and other entries are reported
			// as LOCAL:. Unlike delMails_exec, no unSelect is sent; the queue is cleared at the
			// end.
			if(i4 == null){
				return null;
			}
			TorveNix.TripleStr ret = null;
			if(flagMails_buff == null || flagMails_buff.Length < 1){
				return ret;
			}
			string[] vals = flagMails_buff.asStringArray;
			string[] srcs = pack_sources(vals);
			ret = new TorveNix.TripleStr(0);
			for(int ii=0; ii<srcs.Length; ii++){
				if(srcs[ii].StartsWith(",::;")){
					tStr = flagMails(i4, true, srcs[ii]);
					if(tStr.StartsWith("NG:")){
						ret.add_nM("NG:", srcs[ii], tStr);
					}else{
						ret.add_nM("OK:", srcs[ii], tStr);
					}
				}else{
					ret.add_nM("LOCAL:", srcs[ii]);
				}
			}
			flagMails_buff.deleteALL();
			return ret;
		}
		/// <summary>
		/// unflagMails_exec
		/// </summary>
		/// <param name="i4"></param>
		/// <returns></returns>
		/// 4. TCP送受信してunflag追加
		public TorveNix.TripleStr unflagMails_exec(Imap4 i4)
		{
            string tStr;
			// Mirror of flagMails_exec over the unflag queue, calling flagMails with addFlag
			// false.
			if(i4 == null){
				return null;
			}
			TorveNix.TripleStr ret = null;
			if(unflagMails_buff == null || unflagMails_buff.Length < 1){
				return ret;
			}
			string[] vals = unflagMails_buff.asStringArray;
			string[] srcs = pack_sources(vals);
			ret = new TorveNix.TripleStr(0);
			for(int ii=0; ii<srcs.Length; ii++){
				if(srcs[ii].StartsWith(",::;")){
					tStr = flagMails(i4, false, srcs[ii]);
					if(tStr.StartsWith("NG:")){
						ret.add_nM("NG:", srcs[ii], tStr);
					}else{
						ret.add_nM("OK:", srcs[ii], tStr);
					}
				}else{
					ret.add_nM("LOCAL:", srcs[ii]);
				}
			}
			unflagMails_buff.deleteALL();
			return ret;
		}
		/// <summary>
		/// flagMails()
		/// i4.unSelectは呼び出し元でやる
		/// </summary>
		/// <param name="i4"></param>
		/// <param name="source"></param>
		/// <returns></returns>
		public string flagMails(Imap4 i4, bool addFlag, string source)
		{
            string tStr;
			// Uses the same five-field layout and UID-list handling as deleteMails. addFlag
			// chooses between setting and clearing the flag, and the mailbox stays selected for
			// the caller to unSelect.
			string message = "[flagMails][addFlag="+addFlag+"]";
			log(message +" Enter.  source=\""+ source +"\"");
			if(i4 == null){
				return "NG: i4 null";
			}
			
			TorveNix.StringUtil sU = new TorveNix.StringUtil(null,0);
			sU.split_byString(source, ",::;", true, "");
			if(sU.Length < 5){
				return "NG: BAD SMVU format, \""+ source +"\"";
			}
			
			long valid = sU.getAsLong(3, -1);
			if(sU.get_Item(4).Length<1){
				return "NG: Bad UID \""+ source +"\"";
			}
			ModUtf7 mod7i = new ModUtf7();
			string mBox_u7 = mod7i.Utf8ToModUtf7(sU.get_Item(2));
			log(message +" mBox_u7=\""+ mBox_u7 +"\"");
			int timeout = 10*1000;
			if(addFlag){
				tStr = i4.setMessageFlags_flagged(mBox_u7, valid, sU.get_Item(4), ref timeout);
			}else{
				tStr = i4.setMessageFlags_unflagged(mBox_u7, valid, sU.get_Item(4), ref timeout);
			}
			if(tStr.StartsWith("NG:")){
				return tStr;
			}
			return "OK: UID="+ sU.get_Item(4);
		}
	}
}
