/*
 * Fetches the text behind a pasted post link on a background thread and writes it, quoted, into
 * one of the form's text boxes. The constructor starts the worker at once. The worker first looks
 * the URL up in two shared static caches, one for formatted text and one for raw text, and skips
 * fetching only when both give non-empty entries. Otherwise it either asks twUsersShow for a
 * profile description, when the link names only a user, or downloads the post page, following
 * redirects, and reduces its entry-content span to plain text. The result is formatted and handed
 * to dlg_replaceMsg through execDgridDlg, which edits the target boxes under the page's locker and
 * then stores the formatted text in Msg. A separate static helper checks post links and rebuilds
 * them in a normal form.
 */
using System;
using System.Threading;
using System.Collections;
using KjTcpIp;
using TorveNix;
using KjFormClassNs;
using oAuthTwit;

namespace twitteryGirls {
    class getTwMsgFromUrl {
        twGirlsForm _f1;
        string _url;
        int _pageId;
        /// <summary>
        /// Selects the target in dlg_replaceMsg: 2 updates the retweet area and the message box, 3
        /// fills the new-post box as well, and any other value touches only the message box.
        /// </summary>
        int _grBoxId;
        /// <summary>
        /// True only when both caches held non-empty text; it also stops dlg_replaceMsg from
        /// storing the result in Msg again.
        /// </summary>
        bool _cached;
        string _sender_scrname;
        DbgLog _log;
        /// <summary>
        /// Quoted, formatted text, while _replace_msg_orig holds the raw text. The worker thread
        /// sets both before it passes dlg_replaceMsg to execDgridDlg, and that delegate reads them.
        /// </summary>
        string _replace_msg;
        string _replace_msg_orig;

        void log(string mess) {
            _log?.wLog("[getTwMsgFromUrl]" + mess);
        }
        void eLog(string str) {
            _log?.wLog("[!][getTwMsgFromUrl]" + str);
        }

        // ========================================================

        public getTwMsgFromUrl(twGirlsForm f1, string url, int pageid, int grBoxId, string sender_scrname) {
            _f1 = f1;
            _log = f1.Log;
            _url = url;
            _pageId = pageid;
            _grBoxId = grBoxId;
            _sender_scrname = sender_scrname;				//オリジナル（不明の場合はnull）
            // The thread starts inside the constructor, so every field above must be assigned
            // first. Being a background thread, it does not keep the process alive.
            Thread th = new Thread(getTwMsg_th);
            th.IsBackground = true;
            th.Start();
        }
        /// <summary>
        /// Space, tab, ideographic space, no-break space, CR, LF and '/'. Trimming the slash lets a
        /// link ending in "/" still count as a bare user page.
        /// </summary>
        static char[] urlTrimChars = new char[] { (char)' ', (char)0x0009, (char)0x3000, (char)0x00a0, (char)0x000d, (char)0x000a, (char)'/' };
        string isTopPageUrl(string url)
        {
            try
            {
                url = url.Trim(urlTrimChars);
                int p1 = url.IndexOf("://twitter.com/");
                if (p1 < 0)
                {
                    return null;
                }
                p1 += "://twitter.com/".Length;
                url = url.Substring(p1);
                if (url.StartsWith("#!/", StringComparison.Ordinal))
                {
                    url = url.Substring(3);
                }
                if (url.IndexOf('/',0) < 0)
                {
                    return url;
                }
            }
            catch
            {
            }
            return null;
        }
        void getTwMsg_th() {
            string tag = "[getTwMsg_th]";
            try {
                if (twGirlsForm.DebugNow) {
                    log(tag + KjString.str_Enter + ", _url=" + _url);
                }
                int count = 0;
                // A table over 1024 entries is emptied whole rather than trimmed. In that case
                // this URL is not looked up, so it is fetched again.
                lock (Msg.SyncRoot) {
                    if (Msg.Count > 1024) {
                        Msg.Clear();
                    } else if (Msg.Contains(_url)) {
                        _replace_msg = Msg[_url] as string;
                        if (string.IsNullOrEmpty(_replace_msg) == false) {
                            count++;
                        }
                    }
                }
                lock (Org.SyncRoot) {
                    if (Org.Count > 1024) {
                        Org.Clear();
                    } else if (Org.Contains(_url)) {
                        _replace_msg_orig = Org[_url] as string;
                        if (string.IsNullOrEmpty(_replace_msg_orig) == false) {
                            count++;
                        }
                    }
                }
                // Both entries are needed. A hit in Msg alone leaves _replace_msg set, but the
                // fetch below overwrites it.
                if (count >= 2) {
                    _cached = true;
                }
                if (twGirlsForm.DebugNow) {
                    log(tag + " _replace_msg=" + _replace_msg);
                    log(tag + " _replace_msg_orig=" + _replace_msg_orig);
                }
                if (_cached) {
                    //キャッシュにある
                    _f1.execDgridDlg(_pageId, dlg_replaceMsg, null);
                    if (twGirlsForm.DebugNow) {
                        log(tag + KjString.str_End + " (cached)");
                    }
                    return;
                }
                string body_str = null;
                // A bare user link is answered with the profile description, and any other link by
                // downloading the page.
                string top_page_scrname = isTopPageUrl(_url);
                if (string.IsNullOrEmpty(top_page_scrname) == false)
                {
                    twUsersShow show = new twUsersShow(_f1, top_page_scrname);
                    body_str = show.xml_Description;
                }
                else
                {
                    string msg_url = _url;
                    if (msg_url.IndexOf("/#!/", StringComparison.Ordinal) >= 0)
                    {
                        msg_url = msg_url.Replace("/#!/", "/");
                    }
                    // On every early return below, dlg_replaceMsg is never called, so the target
                    // boxes stay unchanged.
                    HttpAccess http = getMsg_httpGet(msg_url);
                    if (http == null)
                    {
                        eLog(tag + " getMsg_httpGet() returned null");
                        return;
                    }
                    // Finds the span whose class is entry-content, skips to the end of its opening
                    // tag and takes the text up to the next "</span", matched case-insensitively.
                    int p1 = webPageFormParams.findTagByAttribute(http.PageTextBody, 0, "<span", "class", "entry-content");
                    if (p1 < 0)
                    {
                        log(tag + " class=entry-content NotFound");
                        return;
                    }
                    p1 = http.PageTextBody.IndexOf('>', p1);
                    if (p1 < 0)
                    {
                        return;
                    }
                    p1++;
                    int p2 = http.PageTextBody.IndexOf("</span", p1, StringComparison.OrdinalIgnoreCase);
                    if (p2 < 0)
                    {
                        return;
                    }
                    KjString kstr = new KjString(http.PageTextBody.Substring(p1, p2 - p1));
                    // Splits the fragment into tags and text, drops every piece starting with "<"
                    // and joins the rest, leaving only the visible text.
                    StringUtil stu = kstr.splitBy_embracingChar('<', '>', false);
                    stu.deleteALL_if("<", StringUtil.cmpMode.IgCaseAndFormer);		//<img といったタグを除く
                    body_str = kstr.String = stu.get_connectedValue(null);

                    // Entities are decoded by two helpers in turn, so the result reaches the
                    // formatter as plain characters.
                    body_str = HttpAccess.convHtmlmetaToString(body_str);
                    body_str = webPageFormParams.convFromHtmlMetaToChar(body_str);
                }
                // An empty result still reaches dlg_replaceMsg, which logs it and returns without
                // editing anything.
                if (body_str == null)
                {
                    body_str = "";
                }
                if (true)
                {
                    bool write_pending = false;
                    // The raw text is kept before formatting, because the retweet and QT paths use
                    // it unquoted.
                    _replace_msg_orig = body_str;
                    body_str = _f1.statusFormater(body_str, ref write_pending, _sender_scrname);
                    // When statusFormater_isReply finds a reply marker, only the lines after the
                    // first get "> ". Otherwise every line does. For lines "a" and "b" this gives
                    // "a", CrLf, "> b" versus "> a", CrLf, "> b".
                    string reply_to = _f1.statusFormater_isReply(body_str);	//"RT"
                    //自分で replyしたURLの場合は、 "> " を前置したくない時もあるので
                    if (string.IsNullOrEmpty(reply_to) == false)
                    {       //［＞前置しない］
                        body_str = body_str.Replace(KjString.CrLf, KjString.CrLf + "> ");
                    }
                    else
                    {       //［＞前置する］
                        body_str = "> " + body_str.Replace(KjString.CrLf, KjString.CrLf + "> ");
                    }
                    _replace_msg = body_str;
                }
                    
                log(tag + "_replace_msg_orig: " + _replace_msg_orig);
                log(tag + "_replace_msg: " + _replace_msg);
                _f1.execDgridDlg(_pageId, dlg_replaceMsg, null);

                if (twGirlsForm.DebugNow)
                {
                    log(tag + KjString.str_End);
                }
            } catch (Exception ex) {
                eLog(tag + ex.ToString());
            }
        }
        void dlg_replaceMsg(object dmy, object o_pageId) {
            const string tag = "[dlg_replaceMsg]";
            try {
                if (twGirlsForm.DebugNow) {
                    log(tag + KjString.str_Enter + ", _pageId=" + _pageId + " _url=" + _url + " _cached=" + _cached);
                }
                // Both texts must be non-empty; an empty fetch result or a half-filled cache ends
                // here.
                if (string.IsNullOrEmpty(_replace_msg)) {
                    eLog(tag + " _replace_msg is NOZLS");
                    return;
                }
                if (string.IsNullOrEmpty(_replace_msg_orig)) {
                    eLog(tag + " _replace_msg_orig is NOZLS");
                    return;
                }
                // Without a locker for this page id, nothing is edited and nothing is cached.
                object page_locker = _f1.TwTabManager.getLocker(_pageId);
                if (page_locker == null) {
                    log(tag + " page_locker null");
                    return;
                }
                lock (page_locker) {
                    // Each replace call gets the placeholder, the URL plus CrLf plus "> ...", and
                    // the URL followed by the quoted text. Since 2 is not 3, the else branch below
                    // also updates the message box.
                    if (_grBoxId == 2) {	//RT以下
                        _f1.TwTabManager.set_grBox2_RtMessageTextReplace(_pageId, _url + KjString.CrLf + "> ...", _url + KjString.CrLf + _replace_msg);
                        if (_pageId == 1) {
                            // Page 1 is updated through TwTabManager directly, and other pages
                            // through their TwTab object, which may be absent.
                            _f1.TwTabManager.TwInfoRetweet_p1_replace(4, _replace_msg_orig);
                        } else {
                            TwTab tt = _f1.TwTabManager.get_TwTab(_pageId);
                            if (tt != null) {
                                tt.TwInfoRetweet_replace(4, _replace_msg_orig);
                            }
                        }
                    }
                    if (_grBoxId == 3) { //発言ポスト
                        _f1.TwTabManager.set_grBox1_messageTextReplace(_pageId, _url + KjString.CrLf + "> ...", _url + KjString.CrLf + _replace_msg);
                        string sample = _f1.get_qtSample(_replace_msg_orig);
                        string edt_qt = _f1.edit_for_QT(_sender_scrname, true, _replace_msg_orig);
                        // The sample text is put in front and selected, so typing replaces it at
                        // once, and the box gets focus.
                        _f1.writeTab_msgTbox.Text = sample + edt_qt;
                        _f1.writeTab_msgTbox.SelectionStart = 0;
                        _f1.writeTab_msgTbox.SelectionLength = sample.Length;
                        _f1.writeTab_msgTbox.Focus();
                    } else {
                        _f1.TwTabManager.set_grBox1_messageTextReplace(_pageId, _url + KjString.CrLf + "> ...", _url + KjString.CrLf + _replace_msg);
                    }
                }

                // Only fetched results are stored. Org is not written here, so this method never
                // fills both tables that the worker's cache check needs.
                lock (Msg.SyncRoot) {
                    if (_cached == false) {
                        try {
                            if (Msg.Contains(_url)) {
                                Msg.Remove(_url);
                            }
                        } catch {
                        }
                        Msg[_url] = _replace_msg;
                        if (twGirlsForm.DebugNow) {
                            log(tag + " 登録 Msg[" + _url + "]=" + _replace_msg);
                        }
                    }
                }
                if (twGirlsForm.DebugNow) {
                    log(tag + KjString.str_End);
                }
            } catch (Exception ex) {
                eLog(tag + ex.ToString());
            }
        }

        /// <summary>
        /// Sends up to 16 requests and follows redirects, carrying cookies from one hop to the
        /// next. It returns the last HttpAccess, whose PageTextBody the caller parses, or null on
        /// an empty URL, a header setup failure, a page fetch failure or an exception.
        /// </summary>
        HttpAccess getMsg_httpGet(string msg_url) {
            const string tag = "[getMsg_httpGet]";
            int R;
            HttpAccess http = null;
            string last_url = msg_url;
            string err_str;
            const int times = 3;
            try {
                if (twGirlsForm.DebugNow) {
                    log(tag + KjString.str_Enter + " Getting " + msg_url + " Now...");
                }
                // Created once outside the loop, so cookies received on a redirect are sent with
                // the next request.
                TripleStr cookie_statuses = new TripleStr(0);

                for (R = 0x00; R < 16; R++) {
                    if (KjString.isNOZLS(last_url)) {
                        eLog(tag + " last_url is NOZLS");
                        return null;
                    }
                    http = new HttpAccess(oAuthTwitter.web_UserAgent, last_url, null, false, _f1.Env.WorkDir);
                    http.dlg_NoticeUserInfo = "dummy";
                    http.Header_AcceptLang = oAuthTwitter.web_AcceLang;
                    string proxyServer;
                    int proxyPort;
                    bool proxySsl;
                    // The proxy is looked up for each URL, since a redirect can change the host or
                    // scheme.
                    _f1.PROXY.getServer(last_url, out proxyServer, out proxyPort, out proxySsl);
                    if (http.init_getHeader(proxyServer, proxyPort, _f1.PROXY.AbsoluteURI, true) == false) {
                        eLog(tag + " init_getHeader() returned false");
                        return null;
                    }
                    http.setCookie(cookie_statuses, last_url);
                    if (http.getWebPage(60, 256, proxySsl) == false) {
                        err_str = " ? getWebPage(), last_url=" + last_url;
                        eLog(tag + err_str);
                        return null;
                    }
                    http.receivedCookies(ref cookie_statuses);
                    // A null from isRelocated means no redirect and ends the loop. A non-empty
                    // string becomes the next URL, and an empty one repeats the same URL. After 16
                    // passes without a break, the last response is returned as it is.
                    if ((err_str = http.isRelocated(times)) == null) {
                        break;
                    }
                    if (err_str.Length > 0) {
                        last_url = err_str;						// Relocated Urlを使え
                    }
                    log(tag + "[" + R + "] TryLoop. last_url=" + last_url);
                }
                log(tag + KjString.str_End);
            } catch (Exception ex) {
                eLog(tag + ex.ToString());
                return null;
            }
            return http;
        }

        // ========================================================
        //
        // http://twitter.com/(scrname)/status/(id) 等を分析したり
        // http://twitter.com/#!/(scrname)/status/(id)
        // http://twitter.com/#!/(scrname)/statuses/(id)
        //
        public static string getTweetUrl(string src_str, out string scrname, out string id) {
            scrname = null;
            id = null;
            try {
                KjString kstr = null;
                if (src_str == null) {
                    kstr = KjFormCls.getClipboard(null);
                } else {
                    kstr = new KjString(src_str);
                }

                kstr.Trim(null, KjString.SpCrLfLrmChars);
                if (kstr.NOZLS) {
                    return KjString.NG_PREFIX + "Empty:";
                }
                if (kstr.Divide_igC(".com/", null) == false
                     && kstr.Divide_igC(".fm/users/", null) == false) {
                    return KjString.NG_PREFIX + "NO_URL:";
                }

                kstr.useLatter();

                if (kstr.StartsWith("#!/")) {
                    kstr.substring(3, true);		//"#!/"を除去する
                }
                string url = kstr.substringUntil(0, KjString.SpCrLfLrmChars, null, true);
                kstr.String = url;

                if (kstr.Divide("/status/", null) == false) {
                    return KjString.NG_PREFIX + "BAD_URL:";
                }
                scrname = kstr.DivFormer;
                id = kstr.DivLatter;
                if (string.IsNullOrEmpty(scrname) || string.IsNullOrEmpty(id)) {
                    return KjString.NG_PREFIX + "BAD_URL:";
                }
                // The name needs at least 3 characters of letters, digits or '_', and the id at
                // least 10 letters or digits. The example gives "ab_c" and "1234567890", which
                // pass.
                if (scrname.Length < 3) {
                    return KjString.NG_PREFIX + "BAD_SCRNAME:";
                }
                if (id.Length < 10) {
                    return KjString.NG_PREFIX + "BAD_ID:";
                }
                if (EncDec.isAZaz09ASCII(scrname, new char[] { '_' }) == false) {
                    return KjString.NG_PREFIX + "BAD_SCRNAME:";
                }
                if (EncDec.isAZaz09ASCII(id, null) == false) {
                    return KjString.NG_PREFIX + "BAD_ID:";
                }

                return "http://twitter.com/" + scrname + "/status/" + id;
            } catch (Exception ex) {
                return KjString.NGEX_PREFIX + ex.ToString();
            }
        }

        // ========================================================

        public static Hashtable Msg = new Hashtable(16);		//key=url, value=msg（整形されメッセージ）
        /// <summary>
        /// Both tables are shared by every instance and thread. Each is read or written only inside
        /// a lock on its own SyncRoot.
        /// </summary>
        public static Hashtable Org = new Hashtable(16);		//key=url, value=msg（オリジナル）
    }
}
