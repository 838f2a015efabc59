/*
 * Fetches configured web resources on a schedule in a background thread, saves what it gets and
 * records changed content. activate stops any earlier worker, loads the access-timing file into
 * the TimeEvent scheduler and into _httpCfg, and only then starts getter_thread. That thread takes
 * matured event names and runs one GET per name. Each GET reads the event's ".info" settings,
 * skips disabled or recently fetched items, follows relocations, and saves header and body files;
 * it can then append a line to rss\rssUpdate.txt and send a UDP notice. RSSupdateFile acts as a
 * lock on that file, shared by the writer and by rssUpdateFile_collectByEvent, which removes lines
 * by event for the UDP reply.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using KjTcpIp;
using TorveNix;

//-----
namespace BelvaVel
{
public class ElvaTo_httpGet
{
ElvaTo _main;	DbgLog _log;
TimeEvent _tEvent;	StringUtil _httpCfg;
/// <summary>
/// The worker loop polls getter_thread_active between passes. The worker sets _trd back to null
/// when it exits, and activate polls _trd to learn that.
/// </summary>
public bool getter_thread_active;	Thread _trd;
KjUdp.UdpRecv _UDP;
/// <summary>
/// Guards rss\rssUpdate.txt: callers wait for 0, hold it at 1 while they read or write, then set it
/// back to 0.
/// </summary>
public MonitoredInt RSSupdateFile;

//-----
public ElvaTo_httpGet(ElvaTo mainCls)
{
	getter_thread_active = true;
	RSSupdateFile = new MonitoredInt(0);
	_tEvent = new TimeEvent(true);
	_main = mainCls;
	_log = mainCls.Log;
	if(_log != null) _tEvent.set_log(_log, "HTTP");
	_trd = null;
	_UDP = mainCls.UDPr;
}

//-----
void log(string str)
{
	if(_log == null) return;
	_log.wLog("[ElvaToHttp]" + str);
}

//-----
void eLog(string str, Exception ex)
{
	if(_log == null) return;
	_log.wLog("[!][ElvaToHttp]" + str);
	if(ex != null) _log.wLog(" Exception Inf:" + ex.ToString());
}

//-----
public bool activate()
{
	int c;

	// Waits 30 × 100 ms, about 3 s, for the old worker to exit. The worker sleeps 1 s per pass and
	// may be inside a GET, so it is aborted if it has not cleared _trd by then.
	if(_trd != null){
		log("[activate] Stop current thread");
		getter_thread_active = false;
		for(c = 0; c < 30; c ++){
			Thread.Sleep(100);
			if(_trd == null) break;
		}
		if(_trd != null) {
			try {  _trd.Abort();  } catch { }
			_trd = null;
		}
	}
	// This must come before the thread starts, because each GET reads _httpCfg, which only
	// load_accessTiming fills.
	if(!load_accessTiming()){
		eLog("[activate] load_accessTiming() noticed error!", null);
		return(false);
	}
	getter_thread_active = true;
	Thread trd = new Thread(new ThreadStart(getter_thread));
	if(trd != null){
		// A background thread does not keep the process alive when the foreground threads end.
		trd.IsBackground = true;
		_trd = trd;
		trd.Start();
	}
	else {
		eLog("[activate]  thread start FAILURE.", null);
		return(false);
	}
	return(true);
}

//-----
void getter_thread()
{
	string pre = "[getter_thread]";
	StringUtil eva;
	int limiter = 0;

	log(pre + KjString.str_Enter);
	while(getter_thread_active){
		eva = _tEvent.getMaturedEvent_sync(true);
		if(eva != null && eva.Length > 0){
			log(pre + " Got maturedEvent");	// Only when got matred.
			string v;
			// getTop(true) takes each event name off the head of the list until it returns null,
			// and each name is fetched in turn.
			for(; ;){
				v = eva.getTop(true);
				if(v == null) break;
				Thread.Sleep(0);	// Yield
				getter_thread_GET(v);
			}
			eva = null;
		}
		// Each pass sleeps 1 s and adds 1000 to limiter, so the "LOOPING NOW" heartbeat is logged
		// every 15 passes, which is at least 15 s.
		Thread.Sleep(1000);
		limiter += 1000;
		if(limiter >= 15000){	// 15sec
			if(_log != null){
				log(pre + " LOOPING NOW");
				if(_tEvent.Log == null) log(pre + " _tEventにログがねぇ！！");
			}
			limiter = 0;
		}
	}
	log(pre + KjString.str_End);
	_trd = null;
}

//-----
bool get_proxySetting(string selector, out string server, out int port)
{
	// Reads the config line "http.proxy.<selector>", e.g. "http.proxy.office", and takes its
	// server and port values; port falls back to 80. Returns false if _httpCfg is unset, the line
	// is empty or no server is given.
	server = null;	port = 80;
	if(_httpCfg == null) return(false);

	string att = "http.proxy." + selector;
	string tmp = _httpCfg.getConfigLine(att, null, false);
	if(KjString.isNOZLS(tmp)) return(false);
	KjString ks = new KjString(tmp);
	SSSutil sss = ks.get_elementValue(true, false);
	server = sss.getV1_nMssC("server", null);
	port = sss.getV1int_nM("port", 80);
	if(KjString.isNOZLS(server)) return(false);
	return(true);
}

//-----
bool getter_thread_GET(string ev)
{
	string pre = "[getter_thread_GET][" + ev + "]";

	// Any exception from a single event is logged here, so it does not end the worker loop.
	try {
		return(_getter_thread_GET(ev));
	}
	catch(Exception ex){
		eLog(pre, ex);
	}
	return(false);
}

//-----
bool _getter_thread_GET(string ev)
{
	string pre = "[getter_thread_GET][" + ev + "]";
	SSSutil sss = null;
	string v;
	int c, port;

	log(pre + KjString.str_Enter);
	// The "<ev>.info" line carries this event's element values: url, stopfile, auto, saveheaderas,
	// savebodyas, proxy, notice, noticeinfo and the ftp fields.
	string url_string = _httpCfg.getConfigLine(ev + ".info", null, false);
	if(url_string == null){
		eLog(pre + " " + ev + ".info definition is NOT found.", null);
		return(false);
	}
	KjString ks = new KjString(url_string);
	sss = ks.get_elementValue(true, false);
	if(sss == null){
		eLog(pre + " sss null. tmp=" + url_string, null);
		return(false);
	}

	///
	string stfile = sss.getV1_nMssC("stopfile", null);
	if(KjFile.Exists(stfile, true)){
		log(pre + " End, stopFile exists");
		return(false);
	}
	// Absent "auto" counts as true, so only an explicit false disables the event.
	bool atv = sss.getV1bool_nM("auto", true);
	if(!atv){
		log(pre + " auto is False, return.");
		return(false);
	}

	///
	url_string = sss.getV1_nMssC("saveheaderas", null);
	if(url_string != null) url_string = KjLog.convert_Keywords(url_string);
	// The saved header file's last write time marks the previous fetch. Example: interval 600 s
	// and header written 300 s ago, so accessTime + interval lies 300 s ahead; the next tick moves
	// there and this fetch is skipped.
	if(KjFile.Exists(url_string, true)){
		long accessTime, urlInt;
		accessTime = KjTime.getTicks_fileLastWrite(url_string);
		urlInt = _tEvent.getInterval(ev);
		// A negative interval is clamped to 0, so any existing header file counts as old enough.
		if(urlInt < 0) urlInt = 0;
		urlInt = KjTime.convSecToTicks(urlInt);
		if(accessTime + urlInt > KjTime.Now){
			_tEvent.set_nextTick_sync(ev, accessTime + urlInt);
			log(pre + " Got Recently, Skip. headerFile=" + KjTime.convTicksToString(accessTime, ""));
			return(false);
		}
		log(pre + " Access interval=" +KjTime.convTicksToSec(urlInt) +"[sec]"
			+" headerFile=" + KjTime.convTicksToString(accessTime, ""));
	}
	else {
		log(pre + " Access, Newly Added Item");
	}

	//
	string ftpserver = sss.getV1_nMssC("ftpserver", "");
	string ftpuser = sss.getV1_nMssC("ftpuser", "");
	string ftppassw = sss.getV1_nMssC("ftppassw", "");
	string ftpfile = sss.getV1_nMssC("ftpfile", "");
	string proxy = sss.getV1_nMssC("proxy", null);
	string noticeinfo = sss.getV1_nMssC("noticeinfo", "(noInfo)");
	string url = sss.getV1_nMssC("url", null);
	if(KjString.isNOZLS(url)){
		eLog(pre + " url is NOT defined, return.", null);
		return(false);
	}

	//
	HttpAccess ha = null;
	// Up to 8 tries. Each try builds a new HttpAccess for the current url, and a non-empty
	// relocation target from isRelocated(5) becomes the url for the next try. A null result ends
	// the loop. A failed page fetch reschedules the event 90 s later, but an init failure just
	// returns.
	for(c = 0; c < 8; c ++){
		ha = new HttpAccess(null, url, null, false, ElvaTo.WorkDir);
		ha.log = _log;
		ha.minimumWaitMsec = 3000;
		string proxySer = null;
		// Port is reset each try so that a proxy lookup that failed falls back to 80.
		port = 80;
		if(proxy != null){
			if(get_proxySetting(proxy, out proxySer, out port)){
				log(pre + " Got proxy server \"" + proxySer +"\":" +port);
			}
		}
		bool proxyToBeUsed = false;
		if(proxySer != null) proxyToBeUsed = true;
		//
		if(!ha.init_getHeader(proxySer, port, proxyToBeUsed, false)){
			eLog(pre + " ? init_header()", null);
			return(false);
		}
		if(!ha.getWebPage(60, c, false)){
			eLog(pre + " ? getWebPage(), Try AGAIN 90sec Later!", null);
			_tEvent.reg_timeLimit_secAfter_sync(ev, 90);
			return(false);
		}
		if((url_string = ha.isRelocated(5)) == null) break;	// escape
		if(url_string.Length > 0){
			url = url_string; continue;
		}
	}

	///
	string ext = null;
	string hdFile = sss.getV1_nMssC("saveheaderas", null);
	// A while loop that runs at most once; a null saveheaderas skips saving the header. The old
	// header is kept as ".bak".
	while(hdFile != null){	// Once
		hdFile = KjLog.convert_Keywords(hdFile);
		KjFile.Rename(hdFile, hdFile + ".bak", true);
		v = ha.PageHeaders;
		// When no headers came back, this placeholder is saved instead, and its octet-stream
		// Content-Type still feeds ext.
		if(v == null) v = "X-DummyHeader: Empty" +"\r\n" +"Content-Type: application/octet-stream";
		StringUtil su = new StringUtil(null, 0);
		su.split_byLine(v);
		url_string = su.getValue_igC("Content-Type", null);
		if(url_string != null) ext = MailAnalyze.get_fileExtension(url_string);
		if(url_string != null) url_string = url_string.Trim(new char[] { '\r','\n',' ','\t' });

		//--- File Save (.work → header file)
		KjLog kl = new KjLog(hdFile + ".work", true);
		kl.writeText_open("UTF-8", true, "\r\n", true);
		kl.writeText_noCRLF(v);
		kl.Close();
		for(c = 0; c < 2000; c += 50){
			if(!KjFile.Exists(hdFile, true)) break;
			Thread.Sleep(50);
		}
		kl.Rename(hdFile, true);
		break;	// Once roop
	}

	///
	ks = new KjString(sss.getV1_nMssC("savebodyas", null));
	// When Content-Type gave an extension, the configured body name is cut at '.' by useFormer and
	// given "." + ext.
	if(ext != null && ks.not_NOZLS){
		ks.useFormer('.');
		ks.append("." +ext);
	}


	while(ks.not_NOZLS){
		ks.String = KjLog.convert_Keywords(ks.String);
		// The previous body becomes ".bak"; checkWebUpdate hashes it against the new body.
		KjFile.Rename(ks.String, ks.String + ".bak", true);
		// A text body is trimmed and written in the page's own encoding, and an empty body is
		// written as "? Empty". A binary body goes straight to the file through get_recvBinary.
		if(ha.isText){
			url_string = ha.PageTextBody;
			if(KjString.isNOZLS(url_string)) url_string = "? Empty";
			else url_string = url_string.Trim(new char[] { '\r','\n',' ','\t' });//新の処理

			KjLog kl = new KjLog(ks.String, true);
			kl.writeText_open(ha.EncType_webPageBody, true, "\r\n", false);
			kl.writeText_noCRLF(url_string);
			kl.Close();
		}
		else {
			ha.get_recvBinary(ks.String);
		}
		break;
	}

	if(noticeinfo.Equals("CheckUpdate")) checkWebUpdate(ev, hdFile, ks.String);

	///
	if(sss.getV1bool_nM("notice", false)){
		url_string = sss.getV1_nMssC("noticeinfo", "(noInfo)");
		KjUdp.UdpRecv ur = _UDP;
		ur.putMessage("httpReceived+++" +url_string +"+++" +ks.String +"+++"
			+hdFile +"+++" +ev + "+++" +
			ftpserver + "+++" + ftpuser +"+++"
			+ftppassw + "+++" + ftpfile + "+++", 4
			, ElvaTo.ViewUdpAddr, ElvaTo.ViewUdpPort);
	}

	return true;
}

//-----
bool checkWebUpdate(string ev, string headerFname, string bodyFname)
{
	string pre = "[checkWebUpdate][" + ev + "]";
	string bakFname, bakHash, newHash;

	log(pre + KjString.str_Enter);
	bakFname = bodyFname +".bak";	bakHash = "x2";
	// If there is no ".bak" to compare with, the body counts as new: an entry is recorded and true
	// is returned. Equal hashes return false with no entry, and differing hashes record an entry.
	if(EncDec.get_MD5hash_ofFile(bakFname, ref bakHash) == null){
		update_rssUpdateTxt(ev, headerFname, bodyFname);	// NotFoundは失敗ではない
		log(pre + " End, NotFound \"" +bakFname +"\"");
		return(true);
	}
	newHash = "x2";
	if(EncDec.get_MD5hash_ofFile(bodyFname, ref newHash) == null){
		eLog(pre + " End, NotFound \"" +bodyFname+ "\"", null);
		return(false);
	}
	try {
		if(String.Equals(newHash, bakHash)){	// Not changed
			log(pre + " End, NotChanged: \"" +bodyFname+ "\"");
			return(false);
		}
	}
	catch { return(false); }
	update_rssUpdateTxt(ev, headerFname, bodyFname);
	log(pre + " End, Changed");
	return(true);
}

//-----
bool update_rssUpdateTxt(string ev, string fnameHead, string fnameBody)
{
	// Holds the lock for the append and always sets it back to 0 in finally, even if writing
	// throws.
	RSSupdateFile.setAifB_waiting(1, 0, 3000, 5, true);	// wait until zero.
	KjLog kl = null;
	try {
	kl = new KjLog(true, ElvaTo.BaseDir + @"\rss", "rssUpdate", "txt");
	kl.writeText_open("UTF-8", false, "\r\n", true);

	string v;
	long now = KjTime.Now;
	// '&' is escaped before ",,," so that the '&' inside "&tripleComma;" is not escaped again.
	// Example: "a,,,b&c" becomes "a&amp;b..." no, becomes "a&tripleComma;b&amp;c".
	KjString.swap_str(ref ev, "&", "&amp;");
	KjString.swap_str(ref ev, ",,,", "&tripleComma;");
	KjString.swap_str(ref fnameHead, "&", "&amp;");
	KjString.swap_str(ref fnameHead, ",,,", "&tripleComma;");
	KjString.swap_str(ref fnameBody, "&", "&amp;");
	KjString.swap_str(ref fnameBody, ",,,", "&tripleComma;");
	// Fields are 0 ticks, 1 event, 2 header path and 3 body path, separated by ",,,", with a
	// trailing separator.
	v = "" +now +",,," +ev +",,," + fnameHead + ",,," + fnameBody +",,,";
	kl.writeText_one(v);
	kl.Close();
	}
	finally {
		if(kl != null) kl.Close();
		//
		RSSupdateFile.Value = 0;
	}
	return(true);
}

//-----
public StringUtil rssUpdateFile_collectByEvent(string ev, bool deleteYes)
{
	StringUtil ret_su = new StringUtil(null, 0);	// NotCare
	RSSupdateFile.setAifB_waiting(1, 0, 3000, 5, true);	// wait until zero.

	///
	KjLog kl = new KjLog(false, ElvaTo.BaseDir + @"\rss", "rssUpdate", "txt");
	StringUtil su = kl.readFile_flags(KjLog.rMode.ANALYZE | KjLog.rMode.SILENT_FAIL, 0);
	// The lock is released during matching and taken again before the rewrite, and lines appended
	// in between are read again and kept.
	RSSupdateFile.Value = 0;	// Now can be added.
	if(su == null) return(ret_su);
	// read_max keeps the count read now; lines past it in the later re-read were appended in
	// between.
	int c, line_max = su.Length, read_max = su.Length;
	if(line_max < 1) return(ret_su);

	//
	if(ev == null){
		string line = su.getTop(false);
		if(line == null) return(ret_su);
		StringUtil buf = new StringUtil(null, 0);
		buf.split_byString(line, ",,,", true, "");
		ev = buf.get_Item(1);
		KjString.swap_str(ref ev, "&tripleComma;", ",,,");
		KjString.swap_str(ref ev, "&amp;", "&");
		if(KjString.isNOZLS(ev)) return(ret_su);
		log("[rssUpdateFile_collectByEvent] Got event. \"" +ev +"\"");
	}

	for(c = 0; c < line_max; c ++){
		var ss = su.getAsStringUtil(c, ",,,", true, "");
		if(ss == null) continue;
		ss.swap_str("&tripleComma;", ",,,");	// ev, fnameHead, fnameBody は、文字列置換される。
		ss.swap_str("&amp;", "&");	// event以外。
		if(ss.isEquals(1, ev)){
			// The raw, still-escaped line is returned, so callers must unescape its fields.
			ret_su.put(su.get_Item(c));
			// Deleting at index c shifts the later lines by one place, so c and line_max step back.
			if(deleteYes){
				su.delete(c);
				c --;
				line_max --;
			}
		}
	}
	// The file is re-read under the lock, lines appended since the first read are added to the
	// kept ones, and the whole list is written back.
	if(deleteYes){
		RSSupdateFile.setAifB_waiting(1, 0, 3000, 5, true);	// wait until zero.
		kl = new KjLog(false, ElvaTo.BaseDir + @"\rss", "rssUpdate", "txt");
		StringUtil su_now = kl.readFile_flags(KjLog.rMode.ANALYZE | KjLog.rMode.SILENT_FAIL, 0);
		if(su_now != null){
			for(c = read_max; c < su_now.Length; c ++) su.put(su_now.get_Item(c));
		}
		kl = new KjLog(false, ElvaTo.BaseDir + @"\rss", "rssUpdate", "txt");
		kl.writeText_open("UTF-8", true, "\r\n", true);
		kl.writeStringUtil(su, null);
		kl.Close();
		RSSupdateFile.Value = 0;
	}
	ret_su.dump(_log, "rssUpdateFile_collectByEvent:" +ev+ ": retv Dump");
	return(ret_su);
}

//-----
public bool rssUpdateFile_reply_fileUpdateInfo(StringUtil recvData)
{
	string srv = null;
	int port = -1;

	// reply to Issuer
	if(recvData != null){
		srv = recvData.get_Item(3);	// SenderAddress
		port = recvData.getAsInteger(4, -1);	// Sender Port No
	}
	if(KjString.isNOZLS(srv)) srv = _main.Config.getValue_ssC("RenvoTix.Recv.addr", "localhost");
	if(port < 1) port = _main.Config.getValue("RenvoTix.Recv.port", 9100);

	// Check event field
	StringUtil su = this.rssUpdateFile_collectByEvent(null, true);
	if(su.Length < 1){
		_UDP.putMessage("@fileUpdateInfo+++No+++0+++(NoEvent)+++(NoHeader)+++(NoBody)+++"
			, 3, srv, port);
		return(false);
	}
	string line = null;
	su.getTail(ref line);
	if(KjString.isNOZLS(line)){
		_UDP.putMessage("@fileUpdateInfo+++No+++0+++(NoEvent)+++(NoHeader)+++(NoBody)+++"
			, 3, srv, port);
		return(false);
	}
	StringUtil su2 = new StringUtil(null, 0);
	su2.split_byString(line, ",,,", true, "");

	//--- copy to RSS folder
	KjString ks = new KjString(su2.get_Item(3));
	ks.Replace("&tripleComma;", ",,,", true);
	ks.Replace("&amp;", "&", true);
	// The body file is copied into WorkDir under a name built from "update_" and parts of the body
	// path, and the reply carries that copy's path.
	string[] sar = KjFile.get_fInfStrings(ks.String);
	KjLog kl = new KjLog(ElvaTo.WorkDir, "update_" +sar[1], 0, sar[2]);
	kl.setTrunc(true);
	KjFile.copyFileAtoB(ks.String, kl.FileName, true);
	ks.String = kl.FileName;

	//--- Reply
	ks.Replace("&", "&amp;", true);	// 上に書くと、 双方向置き換えの事故が起きる。
	// ",,," and "+++" are escaped after '&', and "+++" is escaped because it separates the UDP
	// fields. The reply fields are ticks, event, header path and the copy's path.
	ks.Replace(",,,", "&tripleComma;", true);
	ks.Replace("+++", "&triplePlus;", true);
	KjString kv = new KjString(su2.get_Item(1));
	kv.Replace("+++", "&triplePlus;", true);
	KjString kw = new KjString(su2.get_Item(2));
	kw.Replace("+++", "&triplePlus;", true);
	StringBuilder sb = new StringBuilder(256);
	sb.Append("@fileUpdateInfo+++Yes+++");
	sb.Append(su2.get_Item(0));
	sb.Append("+++");
	sb.Append(kv.String);
	sb.Append("+++");
	sb.Append(kw.String);
	sb.Append("+++");
	sb.Append(ks.String);
	sb.Append("+++");
	_UDP.putMessage(sb.ToString(), 3, srv, port);

	return(true);
}

//-----
bool load_accessTiming()
{
	string pre = "[load_accessTiming]";
	try {
		log(pre + KjString.str_Enter);

		//---
		string atfn = _main.Config.getValue_ssC("http.access.file", null);
		if(atfn == null){ log(pre + " http.access.file is NOT defined in config."); return(false); }
		LSutil seeklist = null;
		// The same access file is read as plain lines to find "<ev>.info:" entries and as
		// scheduler rows by readConfigFile.
		StringUtil su = new KjLog(atfn, false).readFile_flags(KjLog.rMode.ANALYZE | KjLog.rMode.SILENT_FAIL, 0);
		// A single-pass block; break leaves it whether or not rows were found.
		while(su != null){
			SSSutil rsss = _tEvent.readConfigFile(atfn);
			if(rsss == null) break;
			seeklist = new LSutil();
			string[] column;

			while((column = rsss.getTop_nM(true)) != null){
				if(column[1] == null) continue;
				// Only rows whose second column is "NOW", in any case, are seeded with a previous
				// access time.
				if(!column[1].Equals("NOW", StringComparison.OrdinalIgnoreCase)) continue;
				string tmp = su.get_startsWith(column[0] +".info:", false);
				if(tmp == null){ eLog(pre+ " NotFound; " +column[0] +".info:", null); continue; }
				KjString ks = new KjString(tmp);
				if(!ks.useLatter(':')) continue;
				SSSutil sss = ks.get_elementValue(true, false);
				if(sss == null) continue;
				string hdFile = KjLog.convert_Keywords(sss.getV1_nMssC("saveheaderas"));
				long accessTime = KjTime.getTicks_fileLastWrite(hdFile);
				// A negative time means the header file is missing, so that event is left
				// unseeded.
				if(accessTime < 0){ eLog(pre +" NotFound; hdFile=" +hdFile, null); continue; }
				// seeklist maps each event's last header write time to the event, and an empty
				// list is passed as null.
				seeklist.put_nM(accessTime, column[0]);
				log(pre +" Set prevTm, ev=" +column[0] +" time=" +KjTime.convTicksToString(accessTime, "?") +" file=" +hdFile);
			}
			break;
		}
		if(seeklist != null){
			if(seeklist.Length < 1) seeklist = null;
		}
		int c = 0;
		// A negative count from the scheduler means registration failed.
		c = _tEvent.registEvent_sync(/*Thread-Safe*/atfn, "HTTP", seeklist, true);
		log(pre +" _tEvent.registEvent_sync() returned " +c);
		if(c < 0){ log(pre + " End, registEvent_sync() Error!"); return(false); }

		KjLog kl = new KjLog(atfn, false);
		// The same file is kept as _httpCfg, which holds the ".info" and "http.proxy." lines used
		// by each GET.
		_httpCfg = kl.readFile_flags(KjLog.rMode.ANALYZE | KjLog.rMode.SILENT_FAIL, 0);
		if(_httpCfg == null){ eLog(pre + " cannot read \"" +atfn +"\" as http config file.", null); return(false); }

		///
		log(pre + KjString.str_End);
		return(true);
	}
	catch(Exception ex) {
		eLog(pre, ex);
	}
	return(false);
}

}}

//-----
