/*
 * Lets the user bind a relation key to an application through dialogs, and decrypts a text block
 * embedded in a larger string. ElvaTo_editExtRel takes a key from a selection dialog or its
 * constructor, looks up the current application and option, and hops through a Threader thread
 * back onto the form's UI thread with BeginInvoke to show an input form. That form's handler saves
 * or deletes the relation through ExtRel. ElvaTo_decRijn must first run get_encryptedContents,
 * which records the block bounds, the IV, the charset, an optional key location and the Base64
 * payload in fields; decrypt or decrypt_auto then get key bytes from a passphrase hash, a local
 * key file or an http URL and pass them to decryptByKey. Key XML fetched over http is kept in the
 * static _urlCache, which all instances share under mLock/mUnlock.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Threading;
using System.Text;

using TorveNix;
using KjTcpIp;
using KjFormClassNs;
using PellaLin;
using KjCrypt;
using IWshRuntimeLibrary;

namespace RenvoTix {
    /// <summary>
    /// Runs the dialogs that create, change or delete the application linked to one relation key in
    /// _f1.Colors.plMngr.ExtRel. Every dialog is owned by _f.
    /// </summary>
    public class ElvaTo_editExtRel {
        private System.Windows.Forms.Form _f ;
        private Form1 _f1 ;
        /// <summary>
        /// When not null, this object is launched through ExtRel.exec right after a new relation
        /// has been saved.
        /// </summary>
        private string _launchObject ;

        /// <summary>
        /// With no key given, the constructor opens the modal key-selection dialog right away.
        /// </summary>
        public ElvaTo_editExtRel(System.Windows.Forms.Form f, Form1 f1) {
            _f = f ;
            _f1 = f1 ;
            editExtRel() ;
        }

        /// <summary>
        /// Same as the four-argument form with no object to launch afterwards.
        /// </summary>
        public ElvaTo_editExtRel(System.Windows.Forms.Form f, Form1 f1, string key) : this(f, f1, key, null) { }
        public ElvaTo_editExtRel(System.Windows.Forms.Form f, Form1 f1, string key, string launchObject) {
            _f = f ;
            _f1 = f1 ;
            _launchObject = launchObject ;
            // A null or empty key falls back to the key picker instead of going straight to the
            // application dialog.
            if (KjString.isNOZLS(key)) {
                editExtRel() ;
                return ;
            }
            string appriOption ;
            // Reads the current application and its option argument before switching threads, so
            // the later dialog can show them as defaults.
            string app = _f1.Colors.plMngr.ExtRel.getApplication(key,out appriOption) ;
            Threader th = new Threader(new Threader.X(menu151Ev_th)
                                       ,new object[]{key,app,appriOption}) ;
            th.go() ;
        }
        private void editExtRel() {
            // Lists the extensions that already have relations; the dialog opens 10 pixels below
            // and to the right of the owner form.
            string[] list = _f1.Colors.plMngr.ExtRel.extensions ;
            KjSelectForm f = new KjSelectForm(_f.Left+10,_f.Top+10,_f1.Colors,
                                              list,0,"Choose the Relation Key: 関連を設定するキーを選択") ;
            // Extra values passed to enableInputDirect for typing a key directly; the leading
            // empty string is one of these entries.
            string[] exts = new string[]{
                "","rar","application/x-rar",
                "application/rar",
                "application/x-rar-compressed",
                "application/x-compressed",
            } ;
            f.enableInputDirect(exts) ;
            KjSelectForm.SelectOkEventHandler sev = new KjSelectForm.SelectOkEventHandler(menu151Ev) ;
            f.addEv_OnSelectOk(sev) ;
            // The help page path is built from HelpDir with a backslash separator.
            f.HelpPage = _f1.HelpDir + "\\editObjRelations.html" ;
            f.ShowDialog(_f) ;
        }
        /// <summary>
        /// Selection handler: repeats the constructor's lookup for the chosen key and goes on to
        /// the same threaded dialog path.
        /// </summary>
        private void menu151Ev(object s, SelectOkEventArgs ev) {
            string key = ev.selectedValue ;
            string appriOption = null ;
            string app = _f1.Colors.plMngr.ExtRel.getApplication(key, out appriOption) ;
            Threader th = new Threader(new Threader.X(menu151Ev_th),
                                       new object[]{key,app,appriOption}) ;
            th.go() ;
        }
        /// <summary>
        /// Runs on a Threader thread. It pauses 100 ms and then posts dlg_menu151 to _f's UI thread
        /// with BeginInvoke, so the next form is created on the thread that owns _f. Any exception
        /// is swallowed, so a failure only means no dialog appears.
        /// </summary>
        private void menu151Ev_th(object[] prm) {
            try{
                System.GC.Collect(1) ;
                Thread.Sleep(100) ;
                DLG_menu151 dlg = new DLG_menu151(dlg_menu151) ;
                _f.BeginInvoke(dlg,prm) ;
            }
            catch{}
        }
        /// <summary>
        /// The parameter order must match the object array built by callers: key, application path,
        /// option arguments.
        /// </summary>
        private delegate void DLG_menu151(object o_key, object o_app, object o_args) ;
        /// <summary>
        /// Builds the input form. List 1 holds candidate executables and list 2 holds option
        /// arguments, and the form's end event goes to menu151Ev_2. It runs on the UI thread
        /// through BeginInvoke.
        /// </summary>
        private void dlg_menu151(object o_key, object o_app, object o_args) {
            string sFile ;
            bool is_new = true ;
            string key = o_key as string ;
            // An empty key shows nothing.
            if (KjString.isNOZLS(key)) { return ; }
            string subject = "\"" + key + "\"に関連するアプリケーションを指定" ;
            // For web relation keys the subject adds a note that a web browser is expected.
            if (ExtRelations.isWebRelationkey(key)) {
                subject += " (Webブラウザを指定してください)" ;
            }
            KjInputForm f = new KjInputForm(_f.Left+10,_f.Top+10,
                                subject,
                                "Coose the application relating with \"" + key + "\""
                                ,_f1.Colors) ;
            StringUtil su1 = new StringUtil(null,0) ;
            string str = o_app as string ;
            // A saved application is added first, so it appears at the top of the list; it also
            // marks the relation as existing, which later enables the delete checkbox.
            if (KjString.notNOZLS(str)) {
                addExecPath(su1,str) ;
                is_new = false ;
            }
            // The FileName of this KjLog, built in WorkDir with the key, is handed to
            // ExtRelations.findExecutable to get a suggested executable, and the file is deleted
            // right after the lookup.
            KjLog app_log = new KjLog(_f1.WorkDir,"a",0,key) ;
            app_log.setTrunc(true) ;
            addExecPath(su1,ExtRelations.findExecutable(app_log.FileName)) ;
            KjFile.Delete(app_log.FileName);
            // An empty entry follows the saved and suggested paths and comes before the scanned
            // browser executables.
            su1.add("") ;

            // Searches fixed install folders under the program files, local app data and roaming
            // app data folders for known browser executable names, and appends each match found by
            // get_fileList_recur.
            sFile = KjDir.ProgramFilesDir + @"\Internet Explorer" ;
            StringUtil sus = KjDir.get_fileList_recur(sFile,"iexplore.exe") ;
            su1.moveFrom(sus) ;
            sFile = KjDir.ProgramFilesDir + @"\Mozilla Firefox" ;
            sus = KjDir.get_fileList_recur(sFile,"firefox.exe") ;
            su1.moveFrom(sus) ;
            sFile = KjDir.LocalAppDataDir + @"\Google\Chrome" ;
            sus = KjDir.get_fileList_recur(sFile,"chrome.exe") ;
            su1.moveFrom(sus) ;
            sFile = KjDir.AppDataDir + @"\Google\Chrome" ;
            sus = KjDir.get_fileList_recur(sFile,"chrome.exe") ;
            su1.moveFrom(sus) ;
            sFile = KjDir.ProgramFilesDir + @"\Opera" ;
            sus = KjDir.get_fileList_recur(sFile,"opera.exe") ;
            su1.moveFrom(sus) ;
            sFile = KjDir.ProgramFilesDir + @"\Fenrir & Co\Sleipnir" ;
            sus = KjDir.get_fileList_recur(sFile,"Sleipnir.exe") ;
            su1.moveFrom(sus) ;
            sFile = KjDir.ProgramFilesDir + @"\Lunascape" ;
            sus = KjDir.get_fileList_recur(sFile,"Luna.exe") ;
            su1.moveFrom(sus) ;

            // List 1 also lets the user browse for a file, starting in the program files folder
            // and offering executable and all-file filters.
            f.set_selectList(1,ref su1,"Choose the application",false) ;
            f.set_browseMode(1,'f',KjDir.ProgramFilesDir) ;
            f.set_fileFilter(1,"Application","exe") ;
            f.set_fileFilter(1,"All Files","*") ;

            // The option list puts the saved option first when there is one, then an empty entry,
            // then the {{TARGET_OBJ}} placeholder.
            StringUtil su = new StringUtil(null,0) ;
            string opt = o_args as string ;
            if (KjString.notNOZLS(opt)) {
                su.add(opt) ;
            }
            su.add("") ;
            su.add("{{TARGET_OBJ}}") ;
            f.set_selectList(2,ref su,"Option Arguments (省略可)",false) ;
            // The delete checkbox is offered only when a saved application was shown, since a new
            // relation has nothing to delete.
            if (!is_new) {
                f.set_checkBox1("Delete: この設定を削除",false) ;
            }
            // Makes list 1 obligatory, so the form needs an application path.
            f.Obligatory = KjInputForm.ob_select1 ;
            KjInputForm.InputEndEventHandler ev = new KjInputForm.InputEndEventHandler(menu151Ev_2) ;
            f.addEv_OnInputEnd(ev) ;
            // UserStr0 carries the key through the form to menu151Ev_2, because the handler
            // receives no other reference to it.
            f.UserStr0 = key ;
            f.ShowDialog(_f) ;
        }
        /// <summary>
        /// Adds a path to su1 unless it is empty or already present (compared case-insensitively).
        /// A .lnk shortcut is replaced by its Windows Script Host TargetPath when that target
        /// exists; otherwise the .lnk path itself is kept. For example, "C:\a\Tool.LNK" pointing at
        /// an existing "C:\b\tool.exe" adds "C:\b\tool.exe". Returns false for empty input or any
        /// exception, and true otherwise, even when the path was a duplicate.
        /// </summary>
        private bool addExecPath(StringUtil su1, string item) {
            try {
                KjString ks = new KjString(item) ;
                if (ks.NOZLS){
                    return false ;
                }
                if (ks.EndsWith_igC(".lnk")){
                    WshShell ws = new WshShellClass() ;
                    IWshShortcut wt =(IWshShortcut)ws.CreateShortcut(ks.String) ;
                    string linkTo = wt.TargetPath ;
                    if (KjFile.Exists(linkTo,false)) {
                        ks.String  = linkTo ;
                    }
                }
                if (!su1.Contains_igC(ks.String)) {
                    su1.add(ks.String) ;
                }
                return true ;
            }
            catch{}
            return false ;
        }
        /// <summary>
        /// Handles the end of the application dialog. Cancel does nothing, and a checked delete box
        /// removes the relation without checking list 1. A path that does not exist produces an
        /// error popup and nothing is saved.
        /// </summary>
        private void menu151Ev_2(object s, InputEndEventArgs ev) {
            if (!ev.result) { return ; }
            if (ev.isCheck1Yes) {
                _f1.Colors.plMngr.ExtRel.deleteApplicationInfo(ev.UserStr0) ;
                return ;
            }
            if (!KjFile.Exists(ev.Select1,false)) {
                PopupMessage.execBy_DLG(_f,
                                        "NoFile \"" + ev.Select1 + "\"",30,
                                        PopupMessage.DispMode.ER_NEWLINE_OK,
                                        _f1.Colors) ;
                return ;
            }
            string opt = ev.Select2 ;
            // An empty option argument is stored as null rather than as an empty string.
            if (KjString.isNOZLS(opt)) { opt = null ; }
            _f1.Colors.plMngr.ExtRel.changeApplicationInfo(ev.UserStr0, ev.Select1, opt) ;
            // Launching happens only after changeApplicationInfo, so the object opens with the
            // relation just saved.
            if (_launchObject != null) {
                _f1.Colors.plMngr.ExtRel.exec(_launchObject) ;
            }
        }
    }
    /// <summary>
    /// Finds an "Encryption:" block in _src, decrypts its Base64 payload with RijndaelUtil, and can
    /// write the plaintext back over the block in _txBox.
    /// </summary>
    public class ElvaTo_decRijn{
        /// <summary>
        /// Only stores references; nothing is parsed until get_encryptedContents runs.
        /// </summary>
        public ElvaTo_decRijn(string src, Form1 f1, Form baseForm, TextBox txBox) {
            _src = src ;
            _f1 = f1 ;
            _cfg = f1.get_cfg() ;
            _baseForm = baseForm ;
            _log = f1.Log ;
            _txBox = txBox ;
        }
        /// <summary>
        /// Both logging helpers do nothing when Form1 supplied no log; eLog adds a "[!]" prefix to
        /// error lines.
        /// </summary>
        private void log(string str) {
            if (_log == null) { return ; }
            _log.wLog("[ElvaTo_decRijn]" + str);
        }
        private void eLog(string str) {
            if (_log == null) { return ; }
            _log.wLog("[!][ElvaTo_decRijn]" + str);
        }
        /// <summary>
        /// Returns true when a block was found and its payload decoded. As side effects it sets
        /// _pos0/_pos1 to the block bounds and _iv, _charset, _decodeKeyUrl and _encry from the
        /// block. Any exception is logged and gives false.
        /// </summary>
        public bool get_encryptedContents() {
            string funcName = "[get_encryptedContents]" ;
            try {
                string elem ;
                // Encryption:
                string s_para1 = "---\r\nEncryption:" ;
                _pos0 = _src.IndexOf(s_para1) ;
                if (_pos0 < 0) { return false ; }
                // Moves the start back over every dash on the opening line, so the whole dashed
                // line is replaced later. Example: in "x\r\n-----\r\nEncryption:" the match starts
                // at index 5, and the loop steps back to index 3, stopping at the '\n' at index 2.
                while (_pos0 > 0 && _src[_pos0 - 1] == '-') { _pos0-- ; }
                string s_para2 = "---\r\n" ;
                // The closing "---\r\n" is searched only after the header text, and _pos1 is moved
                // past its CRLF so that the tail starts on the following line.
                _pos1 = _src.IndexOf(s_para2, _pos0 + s_para1.Length) ;
                if (_pos1 < 0) { return false ; }
                _pos1 += s_para2.Length ;
                 KjString ks = new KjString(_src.Substring(_pos0, _pos1 - _pos0) );
                log(funcName + " kjs=" + ks.String) ;
                StringUtil su1 = null ;
                // Splits the block into lines. Header lines are read from the top of su1 until the
                // first empty line; what remains is the body.
                ks.splitBy_CRLFcode(ref su1) ;
                while (true) {
                    elem = su1.getTop(true) ;
                    if (KjString.isNOZLS(elem)) { break ; }
                    // Takes the text after the first colon and trims spaces, tabs and ideographic
                    // spaces. An empty value leaves _iv unchanged, and an invalid Base64 value
                    // throws into the outer catch.
                    if (KjString.StartsWith_igC(elem,0,"IV:")) {
                        KjString kse = new KjString(elem) ;
                        if (kse.Divide(":",null)) {
                            kse.useLatter() ;
                            kse.Trim(null," \t　") ;
                            log(funcName + " IV=\"" + kse.String + "\"") ;
                            if (kse.NOZLS) { continue ; }
                            _iv = Convert.FromBase64String(kse.String) ;
                        }
                        continue ;
                    } // "IV:"
                    // Reads the charset parameter from the semicolon-separated Content-Type
                    // values; when it is missing, UTF-8 is used.
                    if (KjString.StartsWith_igC(elem,0,"Content-Type:")) {
                        KjString kse = new KjString(elem) ;
                        // Content-Type:application/xml; charset="Shift_JIS"
                        SSSutil sux = kse.get_elementValue(true,false,';','=') ;
                        _charset = sux.getV1_nMssC("charset","UTF-8") ;
                        log(funcName +  " _charset=\"" + _charset + "\"") ;
                        continue ;
                    } // "Content-Type:"
                    if (KjString.StartsWith_igC(elem,0,"Key:")) {
                        KjString kse = new KjString(elem) ;
                        if (kse.Divide(":",null)) {
                            kse.useLatter() ;
                            kse.Trim(null," \t　") ;
                            log(funcName + " dKey=\"" + kse.String + "\"") ;
                            if (kse.StartsWith("http://")
                                || kse[1] == ':') {
                                _decodeKeyUrl = kse.String ;
                            }
                        }
                    } // "Key:"
                } // while()
                // A null _iv is only logged; it is passed on as null to RijndaelUtil.
                if (_iv == null) {
                    log(funcName + " _iv is null, use default IV") ;
                }
                // Drops the delimiter lines that match "---" and joins the remaining lines into
                // one Base64 string.
                su1.deleteALL_if("---") ;
                elem = su1.get_connectedValue(null) ;
                log(funcName + " b64=" + elem) ;
                // Malformed Base64 throws FormatException, which ends in the catch and gives
                // false.
                _encry = Convert.FromBase64String(elem) ;
                if (_encry == null) {
                    log(funcName + " b64 decode error") ;
                    return false ;
                }
                return true ;
            }
            catch(Exception ex) {
                eLog(funcName + ex.ToString()) ;
            }
            return false ;
        }
        /// <summary>
        /// Returns the key XML text, or a string starting with "NG:" that describes the failure,
        /// and never null. A cached http entry is used first; otherwise http URLs are fetched and
        /// other values are read as local files.
        /// </summary>
        private string get_keyXml() {
            string funcName = "[get_keyXml]" ;
            if (_decodeKeyUrl == null) { return "NG: No Key" ; }
            // まずcacheからretrieveする
            object[] oa = null ;
            // The cache is static and shared by all instances, so lookups run under its lock.
            // Entry member 1 holds the XML stored by registInCache.
            _urlCache.mLock() ;
            int idx = _urlCache.getIndexAndMembers_byTypeA(_decodeKeyUrl,ref oa) ;
            _urlCache.mUnlock() ;
            string ret_c ;
            if (idx != _urlCache.NullIndex) {
                ret_c = oa[1] as string ;
                if (KjString.notNOZLS(ret_c)) {
                    log(funcName + " Detected in _urlCache") ;
                    return ret_c ;
                }
            }
            // Allows up to 8 requests and follows relocations: each pass builds a new HttpAccess
            // with proxy settings for the current URL and a 20-second page wait. When
            // isRelocated(3) returns null the loop stops on that page; otherwise the returned URL
            // is requested next.
            if (_decodeKeyUrl.StartsWith("http://")) {
                HttpAccess hta = null ;
                string t_url = _decodeKeyUrl ;
                for(int rl = 0 ; rl < 8 ; rl++) {
                    if (KjString.isNOZLS(t_url)) {
                        eLog(funcName + " httpUrl NOZLS!") ;
                        return "NG: Bad URL" ;
                    }
                    hta = new HttpAccess(null,t_url, null, false, _f1.Colors.WorkDir) ;
                    hta.log = _log ;
                    hta.minimumWaitMsec = 2000 ;
                    string prxHost ; int prxPort ; bool SSL ;
                    _f1.PROXY.getServer(t_url,out prxHost, out prxPort, out SSL) ;
                    if (!hta.init_getHeader(prxHost, prxPort,_f1.PROXY.AbsoluteURI, false)) {
                        ret_c = "NG: init_header()" ;
                        eLog(funcName + ret_c) ;
                        return ret_c ;
                    }
                    if (!hta.getWebPage(20,rl,SSL)) {
                        ret_c = "NG: getWebPage() 20[sec] Timeout" ;
                        eLog(funcName + ret_c) ;
                        return ret_c ;
                    }
                    if ((ret_c = hta.isRelocated(3)) == null) {
                        break ;
                    }
                    t_url = ret_c ;   // continues
                }
                // After 8 relocations without a final page, the body of the last response is still
                // used.
                string ret_str = hta.PageTextBody ;
                if (KjString.isNOZLS(ret_str)) { return "NG: Empty page" ; }
                return ret_str ;
            }
            else if (KjFile.Exists(_decodeKeyUrl, true)) {
                // ファイル
                KjLog lo = new KjLog(_decodeKeyUrl,false) ;
                string text4 = null ;
                string dt4 = null ;
                int pos4 = -1 ;
                lo.readFileContents(ref text4,ref dt4,ref pos4) ;
                if (text4 == null) { return "NG: Empty file" ; }
                return text4 ;
            }
            return  "NG: No file" ;
        }
        private string _error ;
        /// <summary>
        /// Turns key XML into key bytes, or returns null and puts the reason in _error. Failure
        /// strings from get_keyXml are passed through unchanged.
        /// </summary>
        private byte[] getKeyFromXml(string xml_str) {
            string funcName = "[getKeyFromXml]" ;
            log(funcName + " Enter") ;
            if (xml_str == null) {
                _error = "NG: Key is empty" ; return null ;
            }
            if (xml_str.StartsWith("NG:")) {
                _error = xml_str ; return null ;
            }
            // 自前解析
            KjString kns = new KjString(xml_str) ;
            string expire = kns.Xml_getElement("expire", null) ;
            // An optional expire element is converted using the local time zone setting. Once
            // KjTime.Now reaches that time, the key is refused with "NG: Expired" followed by the
            // formatted expiry time.
            if (expire != null) {
                long ct, dmy ;
                string t_tz = _f1.Util.LocalTime ;
                int[] ia = KjTime.convTime_fromStr_toYMDHMS(expire,t_tz,out ct, out dmy) ;
                if (KjTime.Now >= ct) {
                    expire = KjTime.convToStr_YmdhmsArray(ia) ;
                    expire = "NG: Expired " + expire ;
                    _error = expire ;
                    log(funcName + expire) ;
                    return null ;
                }
            }
            // The key element holds Base64 text; its decoded bytes are used directly as the cipher
            // key, even though the variable is named md5.
            KjString ksr = new KjString(kns.Xml_getElement("key", null)) ;
            byte[] md5 = ksr.fromBase64String() ;
            if (md5 == null) { _error = "NG: B64 decode error" ; return null ; }
            return md5 ;
        }
        /// <summary>
        /// Overwrites _decodeKeyUrl as a side effect. The XML is cached only when key bytes were
        /// obtained, and only http URLs are cached.
        /// </summary>
        public byte[] getKeyFromUri(string  xml_uri) {
            _decodeKeyUrl = xml_uri ;
            string xml_str = get_keyXml() ;
            byte[] retV = getKeyFromXml(xml_str) ;
            if (retV != null) {
                registInCache(xml_uri, xml_str) ; // key取得のためのXML を格納
            }
            return retV ;
        }
        /// <summary>
        /// Stores only http URLs, so local key files are read again on each use. An existing entry
        /// is kept, not overwritten, and the result is true for both new and existing http entries.
        /// </summary>
        private bool registInCache(string xml_url, string xml_str) {
            if (xml_url == null) { return false ; }
            if (!xml_url.StartsWith("http://")) { return false ; }
            object[] oa = null ;
            _urlCache.mLock() ;
            if (_urlCache.getIndexAndMembers_byTypeA(xml_url, ref oa) == _urlCache.NullIndex) {
                int idx = _urlCache.add_nM(new string[]{xml_url, xml_str}) ;
                log("[registInCache] Regist in _urlCache idx=" + idx + " URL=" + xml_url) ;
            }
            _urlCache.mUnlock() ;
            return true ;
        }
        /// <summary>
        /// Decrypts without any popup and returns the plaintext, or null with the reason in error.
        /// get_encryptedContents must have filled _encry and _iv first. A key location from the
        /// block header takes precedence, and key_str is then ignored.
        /// </summary>
        public string decrypt_auto(string key_str, bool urlMode, out string error) {
            string funcName = "[decrypt_auto]" ;
            byte[] md5 = null ;
            try {
                // URI case
                log(funcName + KjString.str_Enter + " urlMode=" + urlMode) ;
                error = null ;
                // In urlMode, key_str becomes the key location only when the header supplied none.
                if (_decodeKeyUrl == null) {
                    if (urlMode) {
                        _decodeKeyUrl = key_str ;
                    }
                }
                if (_decodeKeyUrl != null) {
                    string xml_str = get_keyXml() ;
                    md5 = getKeyFromXml(xml_str) ;
                    if (md5 == null) {
                        error = _error ; return null ;
                    }
                    if (!decryptByKey(md5,false)) {
                        error = _decrypted_error ; return null ;
                    }
                    registInCache(_decodeKeyUrl,xml_str) ; // key取得のためのXML を格納
                    return _decrypted_str ;
                }
                // hashでやってみる
                string dummy = "x2" ;
                md5 = TorveNix.EncDec.get_MD5hash(key_str,"UTF-8",ref dummy) ;
                log(funcName + " key hash computed") ;
                if (!decryptByKey(md5,false)) {
                    error = _decrypted_error ;
                    eLog(funcName + " End, error=" + error) ;
                    return  null ;
                }
                log(funcName + " End") ;
                return _decrypted_str ;
            }
            catch(Exception ex) {
                error = ex.ToString() ;
                eLog(funcName + " End, error=" + error) ;
            }
            return null ;
        }
        /// <summary>
        /// Interactive decryption. It returns true once a background thread or the dialog has
        /// started; the result and any errors reach the user through popups.
        /// </summary>
        public bool decrypt() {
            string funcName = "[decrypt]" ;
            if (_decodeKeyUrl != null) {
                try {
                    decrypt_th = new Thread(new ThreadStart(decrypy_th)) ;
                    decrypt_th.IsBackground = true ;
                    decrypt_th.Start() ; 
                    return true ;
                }
                catch{}
            }
            else {
                try {
                    // Without a payload from get_encryptedContents there is nothing to decrypt, so
                    // the dialog is not shown.
                    if (_encry == null) { return false ; }
                    KjInputForm f = new KjInputForm(_baseForm.Left+10,_baseForm.Top+10,
                                        "パスワードまたはパスフレーズ",
                                        "Input passward or passphrase"
                                        ,_f1.Colors) ;
                    StringUtil su1 = new StringUtil(null,0) ;
                    su1.put("") ;
                    su1.put("Input the passward or passphrase here") ;
                    f.set_selectList(KjInputForm.ob_select1,ref su1,"Passward",false) ;
                    f.set_browseMode(KjInputForm.ob_select2, 'f', null) ;

                    StringUtil su2 = new StringUtil(null,0) ;
                    // Key URIs stored in the registry value "partialEncrypt.URI" are listed ahead
                    // of the hint entries.
                    StringUtil su =_f1.Reg.getValues("partialEncrypt.URI") ;
                    if (su != null) {
                        su2.moveFrom(su,":TAIL:") ;
                    }
                    su2.put("") ;
                    su2.put(@"C:\Documents and Settings\～ (キーファイルの指定も可能: You can use the local keyfile)") ;
                    su2.put("http://～ (サーバ上のキーも指定可能: You can use the key on the server)") ;
                    f.set_selectList(KjInputForm.ob_select2,ref su2,"Key file",false) ;
                    f.set_checkBox1("キーファイルを使用(Use Key file)", false, KjInputForm.UF_isUseSelect2ForObject) ;

                    // Both lists are marked obligatory by combining their flags.
                    f.Obligatory = KjInputForm.ob_select2 | KjInputForm.ob_select1 ;
                    KjInputForm.InputEndEventHandler ev = new KjInputForm.InputEndEventHandler(decryptEv) ;
                    f.addEv_OnInputEnd(ev) ;
                    f.ShowDialog(_baseForm) ;
                    return true ;
                }
                catch(Exception ex) {
                    eLog(funcName + ex.ToString()) ;
                }
            }
            return false ;
        }
        /// <summary>
        /// Background path used when the block header named a key location. The key is cached only
        /// after decryption succeeds.
        /// </summary>
        private void decrypy_th() {
            try {
                string xml = get_keyXml() ;
                byte[] md5 = getKeyFromXml(xml) ;
                if (md5 == null) {
                    KjMessageBox.execBy_DLG(_baseForm, _f1.Colors, "Error: Bad Key",
                                            "!指定されているキーは、使用できません。\r\n"
                                            + _decodeKeyUrl + "\r\n" + _error,
                                            PopupMessage.DispMode.POPUP_MSG_MODE) ;
                    return ;
                }
                // decryptByKey with popup shows its own error messages, so a failure here only
                // needs to return.
                if (!decryptByKey(md5,true)) { return ; }
                registInCache(_decodeKeyUrl,xml) ; // key取得のためのXML を格納
            }
            catch(Exception ex) {
                eLog("[decrypy_th]" + ex.ToString()) ;
                KjMessageBox.execBy_DLG(_baseForm, _f1.Colors, "Error: Bad Key",
                                        "!" + _decodeKeyUrl + "\r\n" + ex.Message,
                                        PopupMessage.DispMode.POPUP_MSG_MODE) ;
            }
        }
        private delegate void DLG_decrypt(object dec_mess) ;
        /// <summary>
        /// An empty passphrase means the key file or URL in list 2 is used; otherwise the
        /// passphrase is hashed. Both paths run on a Threader thread, off the dialog's thread.
        /// </summary>
        private void decryptEv(object s, InputEndEventArgs ev) {
            if (!ev.result) { return ; }
            if (KjString.isNOZLS(ev.Select1)) {
                Threader th = new Threader(new Threader.X(decryptEv_getThread),
                                           new object[]{ev}) ;
                th.go() ;
            }
            else {
                Threader th = new Threader(new Threader.X(decryptEv_th),
                                           new object[]{ev}) ;
                th.go() ;
            }
        }
        /// <summary>
        /// Hashes the typed passphrase as UTF-8 and decrypts with popups enabled, so results and
        /// errors are shown to the user.
        /// </summary>
        private void decryptEv_th(object[] prms) {
            string funcName = "[decryptEv_th]" ;
            try {
                InputEndEventArgs ev = prms[0] as InputEndEventArgs ;
                string dummy = null ;
                byte[] md5 = TorveNix.EncDec.get_MD5hash(ev.Select1,"UTF-8",ref dummy) ;
                log(funcName + " key hash computed") ;
                decryptByKey(md5,true) ;
                Thread.CurrentThread.Abort() ;
            }
            catch{}
        }
        private void decryptEv_getThread(object[] prms) {
            try {
                InputEndEventArgs  ev = prms[0] as InputEndEventArgs  ;
                if (KjString.notNOZLS(ev.Select2)) {
                    if ( ev.Select2.StartsWith("http://")
                         || KjFile.Exists(ev.Select2, false)) {
                        _decodeKeyUrl = ev.Select2 ;
                        string xml = get_keyXml() ;
                        byte[] md5 = getKeyFromXml(xml) ;
                        if (md5 == null) {
                            KjMessageBox.execBy_DLG(_baseForm, _f1.Colors, "Error: Bad file",
                                                    "!正しくないキーファイルです。\r\n"
                                                    + ev.Select2,
                                                    PopupMessage.DispMode.POPUP_MSG_MODE) ;
                            return ;
                        }
                        if (decryptByKey(md5,true)) {
                            registInCache(_decodeKeyUrl,xml) ; // key取得のためのXML を格納
                        }
                        return ;
                    }
                }
                KjMessageBox.execBy_DLG(_baseForm, _f1.Colors, "passward is too short",
                                        "パスワードが短すぎます",
                                        PopupMessage.DispMode.POPUP_MSG_MODE) ;
            }
            catch {}
            Thread.CurrentThread.Abort() ;
        }
        /// <summary>
        /// Clears the previous result and error first, so the fields always describe this attempt.
        /// The key bytes and _iv go to RijndaelUtil, _encry is decrypted, and the output is decoded
        /// with _charset. With popup set, each failure is also shown in a message box, and success
        /// schedules decryptTh; the method returns true before that dialog appears.
        /// </summary>
        private bool decryptByKey(byte[] md5, bool popup) {
            string funcName = "[decryptByKey]" ;
            _decrypted_str = null ;
            _decrypted_error = null ;
            try {
                if (md5 == null || md5.Length < 1) {
                    _decrypted_error = "MD5 hashが計算できません。" ;
                    eLog(funcName + _decrypted_error) ;
                    if (popup) {
                        KjMessageBox.execBy_DLG(_baseForm, _f1.Colors, "Error: Cannot get MD5 hash",
                                                "!" + _decrypted_error,
                                                PopupMessage.DispMode.POPUP_MSG_MODE) ;
                    }
                    return false ;
                }
                RijndaelUtil rue = new RijndaelUtil(md5,_iv) ;
                if (!rue.EncDec) {
                    _decrypted_error = "Rijndael使用不可\r\n" + rue.ErrorString ;
                    eLog(funcName + _decrypted_error) ;
                    if (popup) {
                        KjMessageBox.execBy_DLG(_baseForm, _f1.Colors, "Error: Rijndael is NOT available",
                                                "!" + _decrypted_error,
                                                PopupMessage.DispMode.POPUP_MSG_MODE) ;
                    }
                    return false ;
                }
                byte[] decrypted = rue.decrypt(_encry) ;
                if (decrypted == null) {
                    _decrypted_error = "解読できません。パスワードが違うのかもしれません。\r\n" + rue.ErrorString;
                    eLog(funcName + _decrypted_error) ;
                    if (popup) {
                        KjMessageBox.execBy_DLG(_baseForm, _f1.Colors, "Error: Cannot decrypt",
                                                "!" + _decrypted_error,
                                                PopupMessage.DispMode.POPUP_MSG_MODE) ;
                    }
                    return false ;
                }
                System.Text.Encoding enc = TextEnc.getEncoding(_charset) ;
                _decrypted_str = enc.GetString(decrypted);
                if (popup) {
                    Threader th = new Threader(new Threader.X(decryptTh),
                                               new object[]{_decrypted_str}) ;
                    th.go() ;
                }
                return true ;
            }
            catch(Exception ex) {
                _decrypted_error = "Exception: " + ex.ToString() ;
                eLog(funcName + _decrypted_error) ;
            }
            return false ;
        }
         /// <summary>
         /// Waits 100 ms on its thread, then posts dlg_decrypt to _baseForm's UI thread with
         /// BeginInvoke.
         /// </summary>
         private void decryptTh(object[] prms) {
             try{
                 Thread.Sleep(100) ;
                 DLG_decrypt dlg = new DLG_decrypt(dlg_decrypt) ;
                 object[] oa = new object[]{prms[0]} ;
                 _baseForm.BeginInvoke(dlg, oa) ;
             }
             catch{}
             Thread.CurrentThread.Abort() ;
         }
         /// <summary>
         /// Copies the plaintext to the clipboard before asking whether it is correct, so the copy
         /// exists even when the user answers No. The confirmation box is widened to show the text.
         /// </summary>
         private void dlg_decrypt(object dec_mess) {
             string funcName = "[dlg_decrypt]" ;
             try {
                 string text = dec_mess  as string;
                 _f1.copyToClipboard(text) ;
                 KjMessageBox f = new KjMessageBox(_baseForm.Left+10,_baseForm.Top+10,_f1.Colors
                                                  ,"YesNo","Decrypted"
                                                  ,"?パスワードが正しい場合、正しく復号化されています。\r\nこの内容はクリップボードにコピーされています。"
                                                  ,"Decrypted As:"
                                                  ,text, "正しく複号化されていますか?") ;
                 f.wideHeight() ;
                 f.wideWidth(200) ;
                 KjMessageBox.MessageConfEventHandler ev = new KjMessageBox.MessageConfEventHandler(decryptYesNoEv) ;
                 f.addEv_OnMessageConf(ev) ;
                 f.ShowDialog(_baseForm) ;
             }
             catch(Exception ex) {
                 eLog(funcName + ex.ToString()) ;
             }
         }
         /// <summary>
         /// On Yes, joins the text before the block, the plaintext and the text after the block
         /// into _txBox. For example, "A\r\n---\r\nEncryption:…---\r\nB" becomes "A\r\n" +
         /// plaintext + "B". It relies on _pos0/_pos1 having been set for this same _src.
         /// </summary>
         private void decryptYesNoEv(object sender, MessageConfEventArgs e) {
             if (!e.isYes) { return ; }
             string top = "" ;
             if (_pos0 != 0 ) {
                 top = _src.Substring(0, _pos0) ;
             }
             string tail = _src.Substring(_pos1) ;
             if (_txBox!= null ) {
                 _txBox.Text = top + _decrypted_str + tail ;
             }
         }
#region FIELD
         Form1 _f1 ;
         Form _baseForm ;
         DbgLog _log ;
         TextBox _txBox ;
         string _src ;
         /// <summary>
         /// A null IV stays null and is passed on that way to RijndaelUtil, which the log describes
         /// as the default IV.
         /// </summary>
         byte[] _iv = null;
         byte[] _encry = null ;
        string _decrypted_str ;
        string _decrypted_error ;
        string _decodeKeyUrl ;
        /// <summary>
        /// UTF-8 is used unless a Content-Type charset overrides it.
        /// </summary>
        string _charset = "UTF-8" ;
        /// <summary>
        /// Block bounds in _src, left at -1 until get_encryptedContents finds a block.
        /// </summary>
        int _pos0 = -1, _pos1 = -1 ;
        /// <summary>
        /// Static, so key XML fetched by one instance is reused by every later instance in the
        /// process; each access goes through mLock/mUnlock.
        /// </summary>
        static TripleStr _urlCache = new TripleStr(0) ;
        StringUtil _cfg ;
        /// <summary>
        /// Holds the background thread started by decrypt for a header-supplied key location.
        /// </summary>
        Thread decrypt_th ;
#endregion FIELD

    }
}
