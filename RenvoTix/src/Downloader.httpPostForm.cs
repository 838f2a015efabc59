/*
 * Macro command handlers on Downloader cover three jobs: an HTTP POST that follows relocations,
 * saving and loading cookies, and a group of form commands. The form commands parse HTML held in a
 * string into the shared _fp field, then set, delete, select, read or url-encode its parameters.
 * Each handler first calls read_IdTable with the ExecId and returns 3 when no entry exists. It
 * then parses the text after ':' into a TripleStr and returns 2 when that fails. comm_formAnalyser
 * must run before the other form commands, which report "NG: Null Instance" while _fp is null. The
 * _cookie field is sent and updated by comm_httpPost and written or replaced by the cookie
 * commands.
 */
using System;
using System.Windows.Forms;  // MessageBoxXXX, DialogResult
using System.Threading;  // Thread.Sleep()

using TorveNix;
using PellaLin;
using KjTcpIp;
using KjFormClassNs;

namespace RenvoTix
{
	partial class Downloader
	{
		/// <summary>
		/// Sends a POST built from the command's keys, follows relocations as GETs, then copies
		/// reply details into the macro variables named by the O: keys. It returns 2 on a missing
		/// URL or a failed header setup. It returns 0 when getWebPage fails, after reporting
		/// through O:result, so the macro keeps running.
		/// </summary>
		private int comm_httpPost(KjMacro mother, KjString comm) {
			string gMarker = "[comm_httpPost][Id=" + mother.ExecId + "]";
			mother.uLog(gMarker + KjString.str_Enter);
			if (read_IdTable(mother.ExecId) == null) {
				mother.uLog(gMarker + " Canceled. ExecId=" + mother.ExecId);
				return 3;
			}
			string e;
			TripleStr tri = null;

			if (comm != null && comm.useLatter(':')) {
				tri = comm.get_elementValue_bsEsc(true);
			}
			if (tri == null) {
				mother.uLogError(gMarker + " ? " + comm.String);
				return 2;
			}
			// 0)
			string httpUrl = mother.getStrValue(tri, "url");
			// When the "url.sE" flag is set, the url value is stored encrypted and is passed
			// through EncDec.simpleDecrypt before any further use.
			if (mother.isFlagged(tri, "url.sE")) {
				httpUrl = EncDec.simpleDecrypt(httpUrl);
			}
			string base_httpUrl = null;

			if (KjString.isNOZLS(httpUrl)) {
				mother.uLogError(gMarker + " ? url= , " + comm.String);
				return 2;
			}
			// 0-2) Analyse "... (base=...)"
			while (true) {
				int _p = httpUrl.IndexOf("(base=");
				// Requiring _p > 0 ignores a marker at the very start, and the suffix is only
				// taken when the URL ends with ')'.
				if (_p > 0 && httpUrl[httpUrl.Length-1] == ')') {
					KjString s = new KjString(httpUrl);
					if (s.Divide("(base=", null)) {
						httpUrl = s.DivFormer;
						s.useLatter();
						s.trimTail(1, null);
						base_httpUrl = "http:" + s.String;
						break;
					}
				}
				break;
			}
			// 0-3) Analyse ",base=..."
			if (null == base_httpUrl) {
				// The separate "base" key is used only when the URL carried no "(base=...)"
				// suffix; an empty value counts as no base.
				base_httpUrl = mother.getStrValue(tri, "base");
				if (KjString.isNOZLS(base_httpUrl)) {
					base_httpUrl = null;
				}
			}
			replace_IdTable(mother.ExecId, _mac.MacroFilenameShort+": "+httpUrl, "Connecting...");
			mother.uLog(gMarker + " httpUrl=" + httpUrl + " base=" + base_httpUrl);

			// P)
			ProxySet pxy_use = _pxy;
			// The optional "proxy" key names a proxy settings file. If the file exists, a new
			// ProxySet is used even when it reports not Enable; that case is only logged. If the
			// file is missing, the default _pxy stays in use.
			string t = tri.get2ndString_igC("proxy");
			if (t != null) {
				t = mother.conv_typedString(t);
				if (KjFile.Exists(t, true)) {
					pxy_use = new ProxySet(t);
					if (!pxy_use.Enable) {
						mother.uLogError(gMarker + " BadFile, proxy="+t);
					}
				}
				else {
					mother.uLogError(gMarker + " NotFound, proxy="+t);
				}
			}
			// P2)
			bool bPreResolve = mother.readAsBool(tri, "preResolve", false);
			if (mother.UserDebug)
				mother.uLog(gMarker + " preResolve=" + bPreResolve);
			// 2) UserAgent
			string userAgent = tri.get2ndString_igC("userAgent");
			if (userAgent != null) {
				userAgent = mother.conv_typedString(userAgent);
			}
			string accLang = tri.get2ndString_igC("acceptLanguage");
			if (accLang != null) {
				accLang = mother.conv_typedString(accLang);
			}
			// 3) PostData
			string postCharset = tri.get2ndString_igC("postencode");
			// Defaults are written with quotes so they go through conv_typedString the same way as
			// a value given in the command.
			if (postCharset == null)
				postCharset = "\"UTF-8\"";
			postCharset = mother.conv_typedString(postCharset);

			string cType = tri.get2ndString_igC("ctype");
			if (cType == null)
				cType = "\"application/x-www-form-urlencoded\"";
			cType = mother.conv_typedString(cType);

			string post = tri.get2ndString_igC("post");

			long longv;
			string strv;
			byte[] byteBuf;

			// A string post value is converted to bytes in postCharset. That argument is passed by
			// ref, and the logged charset is whatever the conversion leaves in it. A value that
			// leaves byteBuf null is sent as an empty body.
			KjMacro.varKind k = mother.command_set_var(post, out longv, out strv, out byteBuf);
			if (k == KjMacro.varKind.TYPE_STR) {
				byteBuf = ByteConv.Uni2Other(strv, ref postCharset);
			}
			if (byteBuf == null)
				byteBuf = new byte[0];

			mother.uLog(gMarker + " PostData is encoded in " + postCharset
				+ ", length=" + byteBuf.Length);

			// 7) AutoRefresh
			long lAutoRefresh = 3;
			e = tri.get2ndString_igC("autoRefreshSec");
			mother.getLongValue(e, ref lAutoRefresh);

			// 9-4) MinimumWait
			long lMinimumWait = -1;
			e = tri.get2ndString_igC("minimumWaitSec");
			mother.getLongValue(e, ref lMinimumWait);

			// A missing or small minimumWaitSec (default -1) becomes 30; for example 10 stays 10
			// but 4 becomes 30. The value is later multiplied by 1000 into milliseconds.
			if (lMinimumWait < 5)
				lMinimumWait = 30;

			// 9-3) TotalWait
			long lTotalWait = 3600;
			e = tri.get2ndString_igC("totalWaitSec");
			mother.getLongValue(e, ref lTotalWait);
			// totalWaitSec defaults to 3600 and is floored at 30; it is the whole-transfer limit
			// given to getWebPage.
			if (lTotalWait < 30)
				lTotalWait = 30;

			// M) Connection Main
			HttpAccess ha = null;
			bool bFlagPost = true;

			// At most 16 requests are made. The first is a POST; once isRelocated returns a
			// non-empty URL, later rounds GET that URL. An empty return repeats the same URL with
			// the same method. After 16 rounds, the outputs below use the last reply.
			for (int i = 0; i < 16; i++) {

				if (KjString.isNOZLS(httpUrl))  // ? net_error
					return 2;

				// A fresh HttpAccess is built for every round; only httpUrl, bFlagPost and _cookie
				// carry over between rounds.
				ha = new HttpAccess(
					userAgent,
					httpUrl,
					base_httpUrl,
					bPreResolve,
					_env.WorkDir);

				ha.log = _log;
				ha.mDLG_notice = new HttpAccess.DLG_notice(
					this.dlg_downloadNotice);
				ha.dlg_NoticeUserInfo = new string[] {
					_mac.MacroFilenameShort, httpUrl };

				if (accLang != null)
					ha.Header_AcceptLang = accLang;

				ha.minimumWaitMsec = 1000 * (int)lMinimumWait;

				string host;
				int port;
				bool f_ssl;
				// The proxy set decides the host, port and SSL flag for this URL; AbsoluteURI is
				// passed on to the header setup.
				pxy_use.getServer(httpUrl, out host, out port, out f_ssl);

				if (bFlagPost) {
					// The POST body and content type are used only on the first request;
					// redirected requests use init_getHeader.
					if (!ha.init_postHeader(host, port, pxy_use.AbsoluteURI, cType, byteBuf))
						return 2;
				}
				else {
					if (!ha.init_getHeader(host, port, pxy_use.AbsoluteURI, true))
						return 2;
				}
				ha.setCookie(_cookie, httpUrl);

				// ExecId is passed so the transfer can be tied to this command's entry in the id
				// table.
				if (!ha.getWebPage((int)lTotalWait, mother.ExecId, f_ssl)) {
					mother.uLogError(gMarker
						+ " ? getWebPage(), httpUrl=" + httpUrl);

					// On a failed transfer, O:result is filled by setResultCode with a null
					// HttpAccess, since no reply exists.
					if ((e = tri.get2ndString_igC("O:result")) != null) {
						this.setResultCode(mother, e, null);
					}
					return 0; // bugfix 040522a
				}
				// Range 2) of 4 : after getWebPage() Good
				ha.receivedCookies(ref _cookie);

				if ((e = ha.isRelocated((int)lAutoRefresh)) != null) {
					if (e.Length > 0) {
						httpUrl = e;
						bFlagPost = false;
					}
				}
				else {  // No need to Reconnect
					break;
				}
			} // for i

			// Each output below runs only when its key is present and names a resolvable variable.
			// Several of them may be given together.
			if ((e = tri.get2ndString_igC("O:cType")) != null) {
				string buf;

				KjMacro.varType kSet;
				object brSet = mother.get_varHashkey(e, out kSet);
				if (brSet != null) { // null is miss

					// O:cType receives the reply's content type, with "" passed as the argument
					// here.
					buf = ha.get_replyContentType("");
					mother.setValue_fromString(buf, brSet, kSet);
				}
			}
			// 10-2) Analyse Comm
			if ((e = tri.get2ndString_igC("O:ext")) != null)
			{
				string buf;

				KjMacro.varType kSet;
				object brSet = mother.get_varHashkey(e, out kSet);
				if (brSet != null) { // null is miss

					// O:ext maps the reply's content type to a file extension; an empty result is
					// stored as "bin".
					buf = e = MailAnalyze.get_fileExtension(
						ha.get_replyContentType(null));

					if (KjString.isNOZLS(buf))
						buf = "bin";
					mother.setValue_fromString(buf, brSet, kSet);
				}
			}
			if ((e = tri.get2ndString_igC("o:lasturl")) != null)
			{
				KjMacro.varType kSet;
				object brSet = mother.get_varHashkey(e, out kSet);
				if (brSet != null) { // null is miss

					// o:lasturl receives the URL after all relocations, not the one given in the
					// command.
					mother.setValue_fromString(httpUrl, brSet, kSet);
				}
			}
			if ((e = tri.get2ndString_igC("O:text")) != null) {
				KjMacro.varType kSet;
				object brSet = mother.get_varHashkey(e, out kSet);
				if (brSet != null) { // null is miss
					// A binary target variable gets the raw received bytes; any other kind gets
					// the decoded page text.
					if ((kSet & KjMacro.varType.TYPE_BIN) == KjMacro.varType.TYPE_BIN) {
						mother.setValue_fromBinary(kSet, brSet, ha.ReceivedBinary);
					}
					else {
						mother.setValue_fromString(ha.PageTextBody, brSet, kSet);
					}
				}
			}
			if ((e = tri.get2ndString_igC("o:bin")) != null) {
				KjMacro.varType kSet;
				object brSet = mother.get_varHashkey(e, out kSet);
				if (brSet != null) { // null is miss
					// A binary target gets the bytes directly. Otherwise the body is written to a
					// file in _downloadDir, named by getMidName with the content-type extension
					// and set to truncate, and the variable receives that file's path.
					if ((kSet & KjMacro.varType.TYPE_BIN) == KjMacro.varType.TYPE_BIN) {
						mother.setValue_fromBinary(kSet, brSet, ha.ReceivedBinary);
					}
					else {
						string _ext;

						_ext = ha.get_replyContentType(null);
						_ext = MailAnalyze.get_fileExtension(_ext);
						e = getMidName(httpUrl, _ext);
						KjLog _log2 = new KjLog(_downloadDir, e, 0, _ext);
						_log2.setTrunc(true);
						ha.get_recvBinary(_log2.FileName);
						mother.setValue_fromString(_log2.FileName, brSet, kSet);
					}
				}
			}
			if ((e = tri.get2ndString_igC("o:result")) != null) {
				this.setResultCode(mother, e, ha);
			}
			// The id table entry is marked "Received" with the final URL.
			this.replace_IdTable(mother.ExecId, _mac.MacroFilenameShort+": "+httpUrl
				, "Received");
			return 0;
		} // comm_httpPost()

		/// <summary>
		/// Writes _cookie to the given file, or to cookie.txt under WorkDir when no file is named.
		/// It returns 2 when HttpAccess.saveCookie fails.
		/// </summary>
		private int comm_saveCookie(KjMacro mother, KjString comm) {
			string gMarker = "[comm_saveCookie][Id=" + mother.ExecId + "]";
			mother.uLog(gMarker + KjString.str_Enter);
			if (read_IdTable(mother.ExecId) == null) {
				mother.uLogError(gMarker+" Canceled. ExecId="+ mother.ExecId); // bugfix 040902g
				return 3;
			}
			TripleStr tri = null;

			if (comm != null && comm.useLatter(':')) {
				tri = comm.get_elementValue_bsEsc(true);
			}
			if (tri == null) {
				mother.uLogError(gMarker+" ? " + comm.String);
				return 2;
			}
			string fp = mother.get_filenameFullpath(tri, false);
			if (fp == null) {
				fp = _env.WorkDir + @"\cookie.txt";
			}
			// In debug mode the cookie set is dumped into the log before saving.
			if (_f1.DebugNow) {
				_cookie.Log = _log;
				_cookie.dump();
			}
			if (!HttpAccess.saveCookie(_cookie, fp)) {
				mother.uLogError(gMarker + " ? Save error");
				return 2;
			}
			mother.uLog(gMarker+" Saved, " + fp);

			return 0;
		} // comm_saveCookie()
		/// <summary>
		/// Replaces _cookie with the contents of a cookie file. timeoutSec defaults to 3600 and is
		/// passed to HttpAccess.loadCookie.
		/// </summary>
		private int comm_loadCookie(KjMacro mother, KjString comm) {
			string gMarker = "[comm_loadCookie][Id=" + mother.ExecId + "]";
			log(gMarker + KjString.str_Enter);
			if (read_IdTable(mother.ExecId) == null) {
				eLog(gMarker+" Canceled. ExecId="+ mother.ExecId); // bugfix 040902g
				return 3;
			}
			TripleStr tri = null;

			if (comm != null && comm.useLatter(':')) {
				tri = comm.get_elementValue_bsEsc(true);
			}
			if (tri == null) {
				eLog(gMarker+" ? " + comm.String);
				return 2;
			}
			long ago = 3600;

			string t = tri.get2ndString_igC("timeoutSec");
			mother.getLongValue(t, ref ago);

			// A negative timeoutSec clears _cookie and returns without reading any file.
			if (ago < 0) {
				mother.uLog(gMarker + " toutSec="+ago+", Drop current cookie");
				_cookie = null;
				return 0;
			}
			string fp = mother.get_filenameFullpath(tri, true);
			if (fp == null) {
				fp = _env.WorkDir + @"\cookie.txt";
			}
			// _cookie is replaced by whatever loadCookie returns, so the previous cookies are not
			// merged in.
			_cookie = HttpAccess.loadCookie(fp, (int)ago);

			return 0;
		} // comm_loadCookie()

		private string getMidName(string httpUrl, string ext) {
			if (ext == null)
				ext = "bin";

			KjString ms = new KjString(httpUrl);
			if (!ms.LastDivide("/", null)) {
				ms.String = null;
			}
			else {
				ms.useLatter();
			}
			ms.Trim(null, KjString.SpChars);
			if (ms.isNull)
				return "Macro";
			
			ms.useFormer('?');
			if (!ext.Equals("bin", StringComparison.OrdinalIgnoreCase)
					&& ms.LastDivide(".", null)) {
				ms.useFormer();
			}
			ms.Trim(null, KjString.SpChars);

			if (ms.isNull)
				return "Macro";

			ms.swap_chars(KjString.FilenameCharsBad, "_", true);

			return ms.String;
			
		} // getMidName()

		// http-FormAnalyser
		private int comm_formAnalyser(KjMacro mother, KjString comm) {
			string gMarker = "[comm_formAnalyser][Id=" + mother.ExecId + "]";
			log(gMarker + KjString.str_Enter);
			if (read_IdTable(mother.ExecId) == null) {
				eLog(gMarker+" Canceled. ExecId="+ mother.ExecId);
				return 3;
			}
			TripleStr tri = null;

			if (comm != null && comm.useLatter(':')) {
				tri = comm.get_elementValue_bsEsc(true);
			}
			if (tri == null) {
				eLog(gMarker+" ? " + comm.String);
				return 2;
			}
			string t = tri.get2ndString_igC("src");
			long longv;
			string strv;
			byte[] byteBuf;

			KjMacro.varKind knd;

			knd = mother.command_set_var(t, out longv, out strv, out byteBuf);
			if (knd != KjMacro.varKind.TYPE_STR) {
				return 2;
			}
			// start-point
			long tmpPos = 0;

			// The optional pos must resolve to a long; it is the start offset for the parse, and
			// negative values become 0.
			t = tri.get2ndString_igC("pos");
			if (KjString.notNOZLS(t)) {
				string posStr;

				knd = mother.command_set_var(t, out tmpPos, out posStr, out byteBuf);
				if (knd != KjMacro.varKind.TYPE_LONG) {
					return 2;
				}
				if (tmpPos < 0)
					tmpPos = 0;
			}
			_fp = new webPageFormParams(strv, (int)tmpPos, _log);
			mother.setValue_fromString(tri, "O:EncType", _fp.Enctype);
			mother.setValue_fromString(tri, "O:Action", _fp.UrlAction);

			return 0;
		} // comm_formAnalyser()

		/// <summary>
		/// Changes one parameter of the parsed form. opType 0 sets a value, 1 sets a select choice,
		/// 2 adds a text input and 3 adds a file input; any other opType gives an NG result. It
		/// returns 0 whether it succeeds or not; the outcome goes to O:result as an "OK:" or
		/// NG_PREFIX string.
		/// </summary>
		private int comm_formAnalyserSet(KjMacro mother, KjString comm
				, int opType
		) {
			string gMarker = "[comm_formAnalyserSet][Id=" + mother.ExecId + "]";
			mother.uLog(gMarker + KjString.str_Enter);
			if (read_IdTable(mother.ExecId) == null) { // bugfix 040902g
				mother.uLogError(gMarker+" Canceled. ExecId="+ mother.ExecId);
				return 3;
			}
			string e;
			TripleStr tri = null;

			if (comm != null && comm.useLatter(':')) {
				tri = comm.get_elementValue_bsEsc(true);
			}
			if (tri == null) {
				mother.uLogError(gMarker+" ? " + comm.String); // bugfix 040902g
				return 2;
			}
			string t = tri.get2ndString_igC("name");
			long longv;
			string name;
			byte[] byteBuf;

			KjMacro.varKind knd = mother.command_set_var(t, out longv, out name, out byteBuf);
			if (mother.UserDebug) {
				mother.uLog(gMarker+" command_set_var("+t+",) returned " + knd + ", longv=" + longv
					+ " name=" + name); // bugfix 041124c
			}
			if (knd != KjMacro.varKind.TYPE_STR) {
				return 2;
			}
			// 0-1)
			string value;

			t = tri.get2ndString_igC("value");
			knd = mother.command_set_var(t, out longv, out value, out byteBuf);
			if (mother.UserDebug) {
				mother.uLog(gMarker+" command_set_var("+t+",) returned " + knd + ", val_long=" + longv
					+ " val_str=" + value); // bugfix 041124c
			}
			// A numeric value is accepted by turning it into its decimal text, so 42 is used as
			// "42".
			if (knd == KjMacro.varKind.TYPE_LONG) {  // bugfix 041127c
				value = longv.ToString();
				knd = KjMacro.varKind.TYPE_STR;
			}
			if (knd != KjMacro.varKind.TYPE_STR) {
				return 2;
			}
			// 1)
			bool f_igC = false;
			// Here igC is read with isFlagged, while the delete and get commands read it with
			// readAsBool.
			if (mother.isFlagged(tri, "igC"))
				f_igC = true;

			// 2) encoded?
			bool f_encoded = mother.readAsBool(tri, "encoded", false);
			if (mother.UserDebug) {
				mother.uLog(gMarker + " encoded=" + f_encoded);
			}
			// 3)
			object br_set = null;
			KjMacro.varType k_set = KjMacro.varType.MIN_VALUE;

			if ((e = tri.get2ndString_igC("O:result")) != null)
			{
				br_set = mother.get_varHashkey(e, out k_set);
			}

			if (_fp == null) {
				mother.setValue_fromString("NG: Null Instance", br_set, k_set);
				mother.uLogError(gMarker+" _fp is null"); // bugfix 040902g
				return 0;
			}
			// The no_dup_check flag turns off the scrutiny argument, and no_conv_HTML_CER turns
			// off the HTML conversion argument. Both only reach the add operations (opType 2 and
			// 3).
			bool f_scrutiny = true;
			if (mother.isFlagged(tri, "no_dup_check"))
				f_scrutiny = false;

			bool f_convHTML = true;
			if (mother.isFlagged(tri, "no_conv_HTML_CER"))
				f_convHTML = false;

			bool bGood = false;
			if (opType == 0) {
				bGood = _fp.setParam(name, f_igC, value, f_encoded);
			}
			else if (opType == 1) {
				bGood = _fp.setParamSelect(name, value, f_encoded);
			}
			else if (opType == 2) {
				bGood = _fp.Add_textInput(f_scrutiny
					, name, value, f_encoded, f_convHTML);
			}
			else if (opType == 3) {
				bGood = _fp.Add_fileInput(f_scrutiny
					, name, value, f_encoded, f_convHTML);
			}

			if (!bGood) {
				e = KjString.NG_PREFIX
					+ " name=" + name
					+ " igC=" + f_igC
					+ " value=" + value
					+ " encoded=" + f_encoded;
				mother.setValue_fromString(e, br_set, k_set);
				mother.uLogError(gMarker+ e); // bugfix 040902g
				return 0;
			}
			e = "OK: name=" + name
				+ " igC=" + f_igC
				+ " value=" + value
				+ " encoded=" + f_encoded;
			mother.setValue_fromString(e, br_set, k_set);
			mother.uLog(gMarker + e);
			return 0;
		} // comm_formAnalyserSet()

		/// <summary>
		/// Removes a parameter from _fp by name, with an optional value that stays null when the
		/// value key is absent. deleteParam's outcome is not checked, so O:result always receives
		/// "OK:" once _fp exists.
		/// </summary>
		private int comm_formAnalyserDelete(KjMacro mother, KjString comm) {
			string gMarker = "[comm_formAnalyserDelete][Id=" + mother.ExecId + "]";
			mother.uLog(gMarker + KjString.str_Enter);
			if (read_IdTable(mother.ExecId) == null) { // bugfix 040902g
				mother.uLogError(gMarker+" Canceled. ExecId="+ mother.ExecId);
				return 3;
			}
			string e;
			TripleStr tri = null;

			if (comm != null && comm.useLatter(':')) {
				tri = comm.get_elementValue_bsEsc(true);
			}
			if (tri == null) {
				mother.uLogError(gMarker+" ? " + comm.String);
				return 2;
			}
			string t = tri.get2ndString_igC("name");
			string name = null;
			// Unlike the other form commands, name and value are read through getStringValue, and
			// a failed read returns 2.
			if (!mother.getStringValue(t, ref name))
				return 2;
			
			// 0-1)
			string value = null;

			t = tri.get2ndString_igC("value");
			if (t != null) {
				if (!mother.getStringValue(t, ref value))
					return 2;
			}
			log(gMarker+" name="+name+" value="+value); // bugfix 040902g
			// 1)
			bool f_igC = mother.readAsBool(tri, "igC", false);

			// 3)
			object br_set = null;
			KjMacro.varType k_set = KjMacro.varType.MIN_VALUE;

			if ((e = tri.get2ndString_igC("O:result")) != null)
			{
				br_set = mother.get_varHashkey(e, out k_set);
			}

			if (_fp == null) {
				mother.setValue_fromString("NG: Null Instance", br_set, k_set);
				mother.uLogError(gMarker+" _fp is null"); // bugfix 040902g
				return 0;
			}
			// The single igC flag is passed in both flag positions of deleteParam.
			_fp.deleteParam(name, f_igC, value, f_igC);

			// 3)
			e = "OK: name=" + name
				+ " igC=" + f_igC
				+ " value=" + value;
			mother.setValue_fromString(e, br_set, k_set);
			mother.uLog(gMarker + e);
			return 0;
		} // comm_formAnalyserDelete()

		/// <summary>
		/// Selects a radio choice in _fp. Separate name_igC and value_igC flags are passed to
		/// setParamRadio, and the outcome is reported through the lowercase key "o:result".
		/// </summary>
		private int comm_formAnalyserSelectRadio(KjMacro mother, KjString comm) {
			string gMarker = "[comm_formAnalyserSelectRadio][Id=" + mother.ExecId + "]";
			mother.uLog(gMarker + KjString.str_Enter);
			if (read_IdTable(mother.ExecId) == null) { // bugfix 040902g
				mother.uLogError(gMarker+" Canceled. ExecId="+ mother.ExecId);
				return 3;
			}
			string e;
			TripleStr tri = null;

			if (comm != null && comm.useLatter(':')) {
				tri = comm.get_elementValue_bsEsc(true);
			}
			if (tri == null) {
				mother.uLogError(gMarker+" ? " + comm.String); // bugfix 040902g
				return 2;
			}
			string t = tri.get2ndString_igC("name");
			long longv;
			string name;
			byte[] byteBuf;

			KjMacro.varKind knd = mother.command_set_var(t, out longv, out name, out byteBuf);
			if (knd != KjMacro.varKind.TYPE_STR) {
				return 2;
			}
			// 0-1)
			string value;

			t = tri.get2ndString_igC("value");
			knd = mother.command_set_var(t, out longv, out value, out byteBuf);
			if (knd == KjMacro.varKind.TYPE_LONG) {  // bugfix 041127c
				value = longv.ToString();
				knd = KjMacro.varKind.TYPE_STR;
			}
			if (knd != KjMacro.varKind.TYPE_STR) {
				return 2;
			}
			// 1)
			log(gMarker+" name="+name+" value="+value); // bugfix 040902g
			bool f_name_igC = mother.readAsBool(tri, "name_igC", false);
			bool f_value_igC = mother.readAsBool(tri, "value_igC", false);

			// 3)
			object br_set = null;
			KjMacro.varType k_set = KjMacro.varType.MIN_VALUE;

			if ((e = tri.get2ndString_igC("o:result")) != null)
			{
				br_set = mother.get_varHashkey(e, out k_set);
			}

			if (_fp == null) {
				mother.setValue_fromString("NG: Null Instance", br_set, k_set);
				mother.uLogError(gMarker+" _fp is null"); // bugfix 040902g
				return 0;
			}
			if (!_fp.setParamRadio(name, f_name_igC, value, f_value_igC))
			{
				e = KjString.NG_PREFIX
					+ " name=" + name
					+ " n_igC=" + f_name_igC
					+ " value=" + value
					+ " v_igC=" + f_value_igC;
				mother.setValue_fromString(e, br_set, k_set);
				mother.uLogError(gMarker+ e); // bugfix 040902g
				return 0;
			}
			e = "OK: name=" + name
				+ " n_igC=" + f_name_igC
				+ " value=" + value
				+ " v_igC=" + f_value_igC;
			mother.setValue_fromString(e, br_set, k_set);
			mother.uLog(gMarker + e);
			return 0;
		} // comm_formAnalyserSelectRadio()

		/// <summary>
		/// Reads one parameter's value from _fp into the variable named by O:value. A missing
		/// parameter gives an NG result and leaves O:value unset. Log lines use the
		/// comm_formAnalyserSet marker.
		/// </summary>
		private int comm_formAnalyserGet(KjMacro mother, KjString comm) {
			string gMarker = "[comm_formAnalyserSet][Id=" + mother.ExecId + "]";
			mother.uLog(gMarker + KjString.str_Enter);
			if (read_IdTable(mother.ExecId) == null) { // bugfix 040902g
				mother.uLogError(gMarker+" Canceled. ExecId="+ mother.ExecId);
				return 3;
			}
			string e;
			TripleStr tri = null;

			if (comm != null && comm.useLatter(':')) {
				tri = comm.get_elementValue_bsEsc(true);
			}
			if (tri == null) {
				mother.uLogError(gMarker+" ? " + comm.String); // bugfix 040902g
				return 2;
			}
			string t = tri.get2ndString_igC("name");
			long longv;
			string name;
			byte[] byteBuf;

			KjMacro.varKind knd = mother.command_set_var(t, out longv, out name, out byteBuf);
			if (knd != KjMacro.varKind.TYPE_STR) {
				return 2;
			}
			log(gMarker+" name="+name); // bugfix 040902g
			// 1)
			bool f_igC = mother.readAsBool(tri, "igC", false);

			// 3)
			object br_set = null;
			KjMacro.varType k_set = KjMacro.varType.MIN_VALUE;

			if ((e = tri.get2ndString_igC("O:result")) != null)
			{
				br_set = mother.get_varHashkey(e, out k_set);
			}

			if (null == _fp) {
				mother.setValue_fromString("NG: Null Instance", br_set, k_set);
				mother.uLogError(gMarker+" _fp is null"); // bugfix 040902g
				return 0;
			}
			string value;

			if ((value = _fp.getParam(name, f_igC)) == null) {
				e = KjString.NG_PREFIX
					+ " name=" + name
					+ " igC=" + f_igC
					+ " value=" + value;
				mother.setValue_fromString(e, br_set, k_set);
				mother.uLogError(gMarker+ e); // bugfix 040902g
				return 0;
			}
			// set value to O:value=XXXXXX.
			if ((e = tri.get2ndString_igC("O:value")) != null) {
				KjMacro.varType sk_set = KjMacro.varType.MIN_VALUE;
				object sbr_set = mother.get_varHashkey(e, out sk_set);
				mother.setValue_fromString(value, sbr_set, sk_set);
			}

			e = "OK: name=" + name
				+ " igC=" + f_igC
				+ " value=" + value;
			mother.setValue_fromString(e, br_set, k_set);
			mother.uLog(gMarker + e);
			return 0;
		} // comm_formAnalyserGet()

		/// <summary>
		/// Produces the form's url-encoded post data into the variable named by O:PostData, which
		/// is required and returns 2 when absent or unresolvable. The O:result key receives "OK:",
		/// "NG: empty", or NG_PREFIX plus the data when storing fails.
		/// </summary>
		private int comm_formAnalyserGetUrlencoded(KjMacro mother, KjString comm) {
			string gMarker = "[comm_formAnalyserGetUrlencoded][Id=" + mother.ExecId + "]";
			mother.uLog(gMarker + KjString.str_Enter);
			if (read_IdTable(mother.ExecId) == null) { // bugfix 040902g
				mother.uLogError(gMarker+" Canceled. ExecId="+ mother.ExecId);
				return 3;
			}
			string e;
			TripleStr tri = null;

			if (comm != null && comm.useLatter(':')) {
				tri = comm.get_elementValue_bsEsc(true);
			}
			if (tri == null) {
				mother.uLogError(gMarker+" ? " + comm.String); // bugfix 040902g
				return 2;
			}
			string encType = null;
			string t = tri.get2ndString_igC("encType");
			if (t != null) {
				long longv;
				byte[] byteBuf;

				mother.command_set_var(t, out longv, out encType, out byteBuf);
			}
			// An empty encType is treated as not given and passed as null.
			if (encType != null && encType.Length < 1)
				encType = null;
			// 3)
			object br_get = null;
			KjMacro.varType k_get = KjMacro.varType.MIN_VALUE;

			if ((e = tri.get2ndString_igC("O:PostData")) != null)
			{
				br_get = mother.get_varHashkey(e, out k_get);
			}
			if (null == br_get) {
				mother.uLogError(gMarker+" ? O:PostData"); // bugfix 040902g
				return 2;
			}
			object br_set = null;
			KjMacro.varType k_set = KjMacro.varType.MIN_VALUE;

			if ((e = tri.get2ndString_igC("o:result")) != null)
			{
				br_set = mother.get_varHashkey(e, out k_set);
			}

			if (null == _fp) {
				// The null-instance message is written only when a result variable was resolved.
				if ( br_set != null)  // bugfix 040902g
					mother.setValue_fromString("NG: Null Instance", br_set, k_set);
				mother.uLogError(gMarker+" _fp is null"); // bugfix 040902g
				return 0;
			}
			string value = _fp.get_postData_urlencoded(encType);

			if (KjString.isNOZLS(value)) {
				value = "NG: empty";
				mother.setValue_fromString(value, br_set, k_set);
				mother.uLogError(gMarker+ value); // bugfix 040902g
				return 0;
			}
			mother.uLog(gMarker + " Got Url-Encoded; " + value);

			if (mother.setValue_fromString(value, br_get, k_get)) {
				value = "OK:";
			}
			else {
				value = KjString.NG_PREFIX + value;
			}
			mother.setValue_fromString(value, br_set, k_set);
			log(gMarker + value);
			return 0;
		} // comm_formAnalyserGetUrlencoded()
	}
}
