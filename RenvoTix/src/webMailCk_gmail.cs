/*
 * Checks one Gmail account for new mail by scraping its web pages over HTTP, for a webMailManager
 * that stores results and raises notices. exec retries getWebPage, which runs get_initialPage: a
 * chain of GET requests, a login form POST and followed redirects that all share the cookie jar in
 * _cookie, which is loaded from and saved to a per-account file. getMailTable cuts the inbox page
 * down to its class="th" table, fetches the newest message through getLatestMail and asks the
 * manager whether that message changed. When it has changed, saveNewMail writes the table into an
 * HTML temp file and the manager is notified. Results travel upward as 1 (done), 2 (table missing,
 * retry with a fresh login) or -1 (access failed).
 */
using System;

using TorveNix;
using KjTcpIp;

namespace RenvoTix
{
    /// Gmail Access class
    class webMailCk_gmail
    {
        /// --- Log
        private void log(string str)
        {
            // Logging is optional: with no DbgLog taken from the form, nothing is written.
            if (_log == null) return;
            _log.wLog("[webMailCk_gmail]" + str);
        }
        //
        private void eLog(string str)
        {
            // Same as log, but the "[!]" prefix marks error lines.
            if (_log == null) return;
            _log.wLog("[!][webMailCk_gmail]" + str);
        }


        /// --- Fields
        private webMailManager _mother;
        /// <summary>
        /// Cookie jar for one run: every request attaches it before sending and merges received
        /// cookies back, so later hops carry session cookies set earlier. get_initialPage reloads
        /// it from disk at the start of each chain.
        /// </summary>
        private TripleStr _cookie;
        /// <summary>
        /// Taken from the manager and used for work and base directories, proxy lookup, the debug
        /// flag and the log.
        /// </summary>
        private Form1 _f1;

        /// <summary>
        /// Passed only to the manager, for the saved file header and the notice.
        /// </summary>
        private string _id;
        private string _user;
        private string _passw;

        private DbgLog _log;
        //
        private bool _debug = false;

        /// <summary>new mail is  arrive?</summary>
        /// <param name="mother">mother (webMailManager class instance)</param>
        /// <param name="id">webMail.ini ID</param>
        /// <param name="user">Account name</param>
        /// <param name="passw">Account password</param>
        public webMailCk_gmail(webMailManager mother, string id, string user, string passw)
        {
            // _mother must be non-null with F1 set, since F1 and its Log are read right here.
            _mother = mother;
            _f1 = _mother.F1;

            _id = id;
            _user = user;
            _passw = passw;

            _log = _f1.Log;
        }


        /// <summary>Access Gmail & get unread mail</summary>
        /// <param name="popup">pop up "new mail...."</param>
        public int exec(bool popup)
        {
            // Up to three attempts: a negative result returns at once and 1 stops the loop. Result
            // 2 means getWebPage found no mail table and has already deleted the saved cookies, so
            // the next pass logs in afresh. After three 2s, 2 is returned.
            int res = 2;
            for (int i = 0; i < 3; i++)
            {
                res = getWebPage(popup);
                if (res < 0) return res; //abend
                if (res == 1) break; //OK
                //res == 2: cookie NG. retry one time.
            }

            return res;
        }


        /// <summary>Get webpage & check new mail are coming</summary>
        private int getWebPage(bool popUp)
        {
            // Prefix naming the method and account, added to every log line from this call.
            string cMN = "[getWebPage][" + _user + "]";
            log(cMN + KjString.str_Enter + ", popUp=" + popUp);

            HttpAccess acc = null;
            int i;
            string messyPageUrl = null;

            // Up to four tries of the whole login chain. After a failed try the cookie file is
            // deleted and the jar emptied, so the next try neither reloads nor sends stale session
            // cookies; a 500 ms pause separates tries.
            for (i = 0; i < 4; i++)
            {
                //--- set _cookie
                acc = get_initialPage(out messyPageUrl); if (acc != null) break;

                saveCookie(null);
                _cookie = new TripleStr(0);

                eLog(cMN + "[" + i + "] Access error");
                System.Threading.Thread.Sleep(500);
            }
            // Four failed chains give -1, which exec returns without retrying.
            if (acc == null) { eLog(cMN + " Access error (RetryOut)"); return -1; }

            // Keeps the cookies gathered by the successful chain so the next check can start from
            // them.
            saveCookie(_cookie);

            // Name that identifies this account's stored result for the manager; used both to
            // refresh its file date and in the notice.
            string fileMidName = _mother.InfFile(6, _user);

            //--- get: mailtable
            string mailTable = acc.PageTextBody;
            // Result is a marker string, the rebuilt table, or on some parse failures the whole
            // page unchanged.
            mailTable = getMailTable(mailTable, messyPageUrl);
            // No table: drop saved and in-memory cookies and return 2, so exec repeats the chain
            // without them.
            if (KjString.isEquals_igC(mailTable, "NG:NoTable:"))
            {
                saveCookie(null);
                _cookie = new TripleStr(0);

                log(cMN + mailTable);
                return 2;
            }
            // Newest message equals the stored one: only the stored file's date is refreshed, no
            // notice is raised, and the check counts as done.
            if (KjString.isEquals_igC(mailTable, "NotChanged:"))
            {
                _mother.updateFiledate(fileMidName);

                log(cMN + mailTable);
                return 1;
            }

            if (_f1.DebugNow)
                log(cMN + "Got MailTable:\r\n" + mailTable);

            //save & notice
            string srcPath = saveNewMail(mailTable);
            _mother.newMailNotice(srcPath, fileMidName, popUp, _id, _user);

            return 1;
        }


        /// <summary>get web page</summary>
        private HttpAccess get_initialPage(out string lastUrl)
        {
            string cMN = "[get_initialPage]";
            log(cMN + KjString.str_Enter);

            // Each chain starts from the cookies saved on disk; 900 is passed to
            // HttpAccess.loadCookie along with the path.
            _cookie = loadCookie();
            if (_cookie != null)
            {
                _cookie.Log = _log;
                _cookie.dump();
            }


            string url, refer;
            HttpAccess acc;

            // --- 1.
            url = "http://mail.google.com/";

            acc = getPage(url, null, out lastUrl);
            if (acc == null)
            {
                eLog(cMN + "? getPage() Url=" + url);
                return null;
            }

            if (_debug)
            {
                KjLog tmpLog1 = new KjLog(_f1.WorkDir, "gmailDebug-1", 0, "html");
                acc.get_recvBinary(tmpLog1.FileName);
            }


            // --- 2.
            url = "https://mail.google.com/mail?view=page&name=browser";
            // The final URL of step 1 becomes the Referer for step 2.
            refer = lastUrl;

            acc = getPage(url, refer, out lastUrl);
            if (acc == null)
            {
                eLog(cMN + "? getPage() Url=" + url + " Ref=" + refer);
                return null;
            }
            if (_debug)
            {
                KjLog tmpLog2 = new KjLog(_f1.WorkDir, "gmailDebug-2", 0, "html");
                acc.get_recvBinary(tmpLog2.FileName);
            }

            // add "TZ" cookie
            HttpAccess.setCookieManually(ref _cookie, "TZ", _mother.F1.Util.TimezoneOffset.ToString(),
                ".google.com", "/");
            HttpAccess.setCookieManually(ref _cookie, "GMAIL_RTT", "400",
                ".google.com", "/");

            // GMAIL_LOGIN is "T" + start + "/" + start + "/" + end in JavaScript milliseconds; the
            // 3210 ms sleep puts end about 3.2 s after start, e.g. start 1000 gives about
            // T1000/1000/4210.
            long ts_bs = KjTime.getJavaScriptTime();
            System.Threading.Thread.Sleep(3210);
            long ts_wb = KjTime.getJavaScriptTime();

            HttpAccess.setCookieManually(ref _cookie, "GMAIL_LOGIN",
                "T" + ts_bs + "/" + ts_bs + "/" + ts_wb,
                ".google.com", "/");

            // With no login form fPar is null, the POST block is skipped, and step 4 resolves
            // against the URL left by step 2.
            webPageFormParams fPar = getFormParams(acc, lastUrl);
            if (fPar != null)
            {
                // The form action is resolved against the page URL it came from.
                url = HttpAccess.createURL(lastUrl, fPar.UrlAction);
                refer = lastUrl;

                // In "service" URLs an encoded "?" (%3F) is inserted after the encoded "mail/",
                // turning "mail%2F&service" into "mail%2F%3F&service".
                if (url.IndexOf("://mail.google.com/mail/?service", StringComparison.OrdinalIgnoreCase) >= 0)
                    url = url.Replace("mail%2F&service", "mail%2F%3F&service");


                log(cMN + " PostUrl=" + url + " Referer=" + refer);


                // The body is built once as UTF-8 form-urlencoded text converted to ASCII bytes;
                // only the first request of the loop sends it.
                string postData = fPar.get_postData_urlencoded("UTF-8");
                log(cMN + " POST DATA length=" + postData.Length);
                //
                byte[] ps = ByteConv.ToAscii(postData);


                int i;
                acc = null;
                bool isPost = true;
                string loUrl = url;
                // Up to 16 requests: first the POST, then a GET for each redirect target from
                // isRelocated. null means no redirect and ends the loop; an empty string leaves
                // URL and method as they are, so the same request is sent again. After 16 rounds
                // the last response stays in acc.
                for (i = 0; i < 16; i++)
                {
                    // A URL for which KjString.isNOZLS is true ends the whole chain with null.
                    if (KjString.isNOZLS(loUrl)) return null;

                    // Unlike getPage, null is passed where getPage passes its user-agent string.
                    acc = new HttpAccess(
                        null,
                        loUrl, refer, false, _f1.Colors.WorkDir);
                    acc.log = _log;
                    acc.Header_AcceptLang = "en-us,en;q=0.5";

                    acc.minimumWaitMsec = 30000; // like Gmail

                    string server;
                    int port;
                    bool useProxy;
                    // Proxy is looked up per hop, because a redirect may lead to another host.
                    _f1.PROXY.getServer(loUrl, out server, out port, out useProxy);

                    if (isPost)
                    {
                        if (!acc.init_postHeader(server, port, _f1.PROXY.AbsoluteURI, "application/x-www-form-urlencoded", ps))
                            return null;
                    }
                    else
                    {
                        if (!acc.init_getHeader(server, port, _f1.PROXY.AbsoluteURI, false))
                            return null;
                    }
                    // Cookies are attached for the current hop's URL and merged after its
                    // response, so each redirect sees those set by the hop before.
                    acc.setCookie(_cookie, loUrl);

                    // A failed fetch aborts the chain with null.
                    if (!acc.getWebPage(30, i, useProxy)) return null;

                    acc.receivedCookies(ref _cookie);

                    string reloc = acc.isRelocated(3);
                    if (reloc == null) break;
                    if (reloc.Length > 0)
                    {
                        loUrl = reloc;
                        isPost = false;
                    }
                }
                // The last URL requested becomes the base and Referer for step 4.
                lastUrl = loUrl;

                if (_debug)
                {
                    KjLog tmpLog3 = new KjLog(_f1.WorkDir, "gmailDebug-3", 0, "html");
                    acc.get_recvBinary(tmpLog3.FileName);
                    log(cMN + " lastUrl=" + lastUrl + ", see: " + tmpLog3.FileName);
                }
            }






            // --- 4.
            refer = lastUrl;
            // Step 4: "?ui=html&zy=n" resolved against the post-login URL requests the HTML view.
            url = HttpAccess.createURL(lastUrl, "?ui=html&zy=n");

            acc = getPage(url, refer, out lastUrl);
            if (acc == null)
            {
                eLog(cMN + "? getPage() Url=" + url + " Ref=" + refer);
                return null;
            }
            if (_debug)
            {
                KjLog tmpLog5 = new KjLog(_f1.WorkDir, "gmailDebug-5", 0, "html");
                acc.get_recvBinary(tmpLog5.FileName);
            }


            // --- 5.
            refer = lastUrl;
            // Step 5: the HTML view's <base href> resolved with "?" gives the URL of the page
            // whose body getWebPage reads the mail table from.
            url = get_RecvTrayUrl(acc.PageTextBody);

            acc = getPage(url, refer, out lastUrl);
            if (acc == null)
            {
                eLog(cMN + "? getPage() Url=" + url + " Ref=" + refer);
                return null;
            }
            if (_debug)
            {
                KjLog tmpLog6 = new KjLog(_f1.WorkDir, "gmailDebug-6", 0, "html");
                acc.get_recvBinary(tmpLog6.FileName);
            }




            // Both this response and the lastUrl out value go to getWebPage, which passes them to
            // getMailTable.
            return acc;
        }


        /// <summary>get <base href="..."> from WebPage</summary>
        private string get_baseUrl(string page)
        {
            try
            {
                int sp = page.IndexOf("<base ");
                if (sp < 0) sp = 0;

                sp = page.IndexOf("href=\"", sp, StringComparison.OrdinalIgnoreCase);
                if (sp < 0) return null; //NotFound
                sp += "href=\"".Length;

                int ep = page.IndexOf('"', sp);
                if (ep < 0) return null; //NotFound

                string baseUrl = page.Substring(sp, ep - sp);
                if (baseUrl.Length < 1) return null;

                return baseUrl;
            }
            catch { }

            return null;
        }


        /// <summary>get receive trayAddress of the page</summary>
        private string get_RecvTrayUrl(string page)
        {
            try
            {
                // No base URL means no inbox URL: null is returned.
                string baseUrl = get_baseUrl(page);
                if (baseUrl == null) return null;

                return HttpAccess.createURL(baseUrl, "?");
            }
            catch { }

            return null;
        }


        /// <summary>get url from JavaScript lj()</summary>
        private string get_jsLocationReplace(string page)
        {
            try
            {
                // Takes the text between the first .location.replace(" and the next quote, turning
                // each \x26 escape into &; e.g. replace("a?b\x26c") gives "a?b&c".
                int sp = page.IndexOf(" lj()");
                if (sp < 0) sp = 0;

                sp = page.IndexOf(".location.replace(\"");
                if (sp < 0) return null; //NotFound
                sp += ".location.replace(\"".Length;

                int ep = page.IndexOf('"', sp);
                if (ep < 0) return null; //NotFound

                string url = page.Substring(sp, ep - sp);
                if (url.Length < 1) return null;

                url = url.Replace("\\x26", "&");
                return url;
            }
            catch { }

            return null;
        }


        /// <summary>get <frameset onload=lj()> example:<frame src="..."> <frame src="...">. </summary>
        private bool get_framesetSrc(string page, out string frm1, out string frm2)
        {
            // Both outputs start as null; on a false return frm1 may already hold the first value.
            frm1 = null;
            frm2 = null;

            try
            {
                // Without the frameset marker, the search starts at the top of the page.
                int sp = page.IndexOf("frameset onload=lj()");
                if (sp < 0) sp = 0;

                int i;
                for (i = 0; i < 2; i++)
                {
                    sp = KjString.indexOf_igC(page, sp, null, "<frame", " \t\r\n");
                    if (sp < 0) return false; //NotFound

                    sp = KjString.indexOf_igC(page, sp, " \t\r\n", "src=\"", null);
                    if (sp < 0) return false; //NotFound
                    sp += "src=\"".Length;

                    int ep = page.IndexOf('"', sp);
                    if (ep < 0) return false; //NotFound

                    string s = page.Substring(sp, ep - sp);
                    if (s.Length < 1) return false;

                    // Entity &amp; in the src value becomes a plain &.
                    s = s.Replace("&amp;", "&");

                    if (i == 0) frm1 = s;
                    else frm2 = s;

                    // The next pass searches on from the closing quote, so the second frame found
                    // is a later one.
                    sp = ep;
                }

                return true;
            }
            catch { }

            return false;
        }


        /// <summary>Get input/select form parameters from HTML Source</summary>
        private webPageFormParams getFormParams(HttpAccess acc, string lastUrl)
        {
            string cMN = "[getFormParams]";

            try
            {
                // The login form is found by id="gaia_loginform"; if absent the whole page is
                // logged and null skips the POST.
                int bodyStPos = webPageFormParams.findFormByAttribute(acc.PageTextBody, "id", "gaia_loginform");
                if (bodyStPos < 0) //form not found
                {
                    eLog(cMN + " id=gaia_loginform NotFound in:\r\n" + acc.PageTextBody);
                    return null;
                }

                webPageFormParams fPar = new webPageFormParams(acc.PageTextBody, bodyStPos, _log);

                // The account name and password fill the form's Email and Passwd fields.
                fPar.setParam("Email", true, _user, false);
                fPar.setParam("Passwd", true, _passw, false);


                string contValue = fPar.getParam("continue", true);
                log(cMN + " continue=" + contValue);

                // The continue URL has &amp; decoded, ui and zy removed and is re-encoded before
                // being written back, so the post-login target carries neither; step 4 later adds
                // ui=html&zy=n itself.
                if (contValue != null)
                {
                    contValue = contValue.Replace("&amp;", "&");

                    webPageFormParams cPar = new webPageFormParams(contValue, -1, _log);

                    cPar.deleteParam("ui", true);  //for brouser
                    cPar.deleteParam("zy", true);  //for brouser

                    contValue = cPar.getUrl_withUrlencodedParams("UTF-8");
                    log(cMN + " Modified continue=" + contValue);

                    fPar.setParam("continue", true, contValue, false);
                }

                log(cMN + " PostData prepared");

                return fPar;
            }
            catch (Exception exc) { eLog(cMN + exc.ToString()); }

            return null;
        }


        /// <summary>request page with Referer</summary>
        private HttpAccess getPage(string url, string refer, out string httpUrl)
        {
            string cMN = "[getPage][" + url + "]";
            log(cMN + KjString.str_Enter);

            // httpUrl follows each redirect, so on return it holds the last URL requested.
            httpUrl = url;

            int retry;
            string reloc;
            HttpAccess acc = null;
            // Up to 16 GETs with a fixed browser user-agent, following redirects and sharing
            // _cookie as the POST loop does; failure to build the header or fetch returns null. An
            // empty relocation repeats the same URL; after 16 rounds the last response is
            // returned.
            for (retry = 0; retry < 16; retry++)
            {
                if (KjString.isNOZLS(httpUrl)) return null;

                acc = new HttpAccess(
                   "Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US; rv:1.8.0.9) Gecko/20061206 Firefox/1.5.0.9",
                   httpUrl,
                   refer, false, _f1.Colors.WorkDir);

                acc.log = _log;
                acc.Header_AcceptLang = "en-us,en;q=0.5";

                acc.minimumWaitMsec = 40000;

                string server;
                int port;
                bool useProxy;
                _f1.PROXY.getServer(httpUrl, out server, out port, out useProxy);

                if (!acc.init_getHeader(server, port, _f1.PROXY.AbsoluteURI, false))
                    return null;

                acc.setCookie(_cookie, httpUrl);

                if (!acc.getWebPage(40, retry, useProxy)) return null;

                acc.receivedCookies(ref _cookie);

                reloc = acc.isRelocated(3);
                if (reloc == null) break;

                if (reloc.Length > 0) httpUrl = reloc;
            }

            return acc;
        }


        /// <summary>save mails</summary>
        private string saveNewMail(string src)
        {
            // Every href= in the table becomes ferh=, which HTML does not know, so those links are
            // inert in the saved file; the Gmail link written below is added after this replace
            // and stays active.
            src = src.Replace("href=", "ferh=");


            // Temp file "wB" with extension .tmp in the work directory; null is returned if it
            // cannot be opened.
            KjLog aLog = new KjLog(_f1.WorkDir, "wB", 0, "tmp");
            if (!aLog.writeText_openAfresh("UTF-8", false)) return null; //err

            // Order of output: manager header, centered wrapper, Gmail link line, table, then
            // closing tags.
            aLog.writeText_one(_mother.getCommonHeader(_id, _user));

            aLog.writeText_one("<div align=\"center\">" +
                "<span class=\"Nor\">\r\n");

            aLog.writeText_one(
                "<br /><div align=\"left\">" +
                "<a style=\"color:#000000\" href=\"http://mail.google.com/\">" +
                "<b>Google Gmail</b> (http://mail.google.com/)" +
                "</a><br /></div>\r\n"
                );

            aLog.writeText_one(
                "<br />\r\n");

            aLog.writeText_noCRLF(src);

            aLog.writeText_one("</span></div>");

            aLog.writeText_one("</body></html>");

            aLog.Close();


            if (_f1.DebugNow)
            {
                string cMN = "[saveNewMail][" + _user + "]";
                log(cMN + " Wrote " + aLog.FileName);
            }

            // This path becomes srcPath in getWebPage's notice.
            return aLog.FileName;
        }


        /// <summary>Load cookie</summary>
        private TripleStr loadCookie()
        {
            // Path BaseDir\webMail\wM6_<user>.eikooc, with characters listed in
            // KjString.FilenameCharsBad replaced by "_"; saveCookie builds the same path, and both
            // must stay identical. If the directory check fails, no cookies are loaded.
            string wMailDir = _f1.BaseDir + "\\webMail";
            if (!KjDir.Exists(wMailDir, true))
                return null;

            KjString fn = new KjString("wM6_" + _user);
            fn.swap_chars(KjString.FilenameCharsBad, "_", true);

            string cF = wMailDir + "\\" + fn.String + ".eikooc";

            return HttpAccess.loadCookie(cF, 900);
        }
        //
        private void saveCookie(TripleStr cookie)
        {
            string wMailDir = _f1.BaseDir + "\\webMail";
            if (!KjDir.Exists(wMailDir, true))
                return; //err

            KjString fn = new KjString("wM6_" + _user);
            fn.swap_chars(KjString.FilenameCharsBad, "_", true);
            //
            string cF = wMailDir + "\\" + fn.String + ".eikooc";
            // A null cookie means delete the file; getWebPage uses this to drop a session.
            if (cookie == null)
            {
                KjFile.Delete(cF);
                return;
            }

            HttpAccess.saveCookie(cookie, cF);
        }



        /// <summary>get summary table as HTML</summary>
        /// <param name="webPage">Gmail web page</param>
        /// <param name="webPageUrl">Base URL (for create URL for link of new message)</param>
        private string getMailTable(string webPage, string webPageUrl)
        {
            string cMN = "[getMailTable][" + _user + "]";
            try
            {
                log(cMN + KjString.str_Enter + ", webPageUrl=" + webPageUrl);

                if (_f1.DebugNow)
                {
                    KjLog ok = new KjLog(_f1.WorkDir, "gmail_getMailTable", 0, "htm");
                    ok.writeText_openAfresh("UTF-8", false);
                    ok.writeText_noCRLF(webPage);
                    ok.Close();
                    log(cMN + " Wrote " + ok.FileName);
                }


                // A missing class="th" table logs the page and returns the "NG:NoTable:" marker
                // that triggers a fresh login.
                int bodyStPos = webPageFormParams.findTagByAttribute(webPage, 0, "<table", "class", "th");
                if (bodyStPos < 0)
                {
                    eLog(cMN + " No class=th table in:\r\n" + webPage);
                    return "NG:NoTable:"; //fail
                }

                // Without the tag's closing '>' or a later "</table>", the whole page is returned
                // and later used as if it were the table.
                int sp = webPage.IndexOf('>', bodyStPos);
                if (sp < 0) return webPage;
                ++sp;

                int ep = webPage.IndexOf("</table>", bodyStPos, StringComparison.OrdinalIgnoreCase);
                if (ep < 0) { eLog(cMN + " sPos=" + bodyStPos + ", No </table> in:\r\n" + webPage); return webPage; }
                ep += "</table>".Length;

                if (_f1.DebugNow)
                    log(cMN + " Got table:\r\n" + webPage.Substring(bodyStPos, ep - bodyStPos));


                // The original opening tag is replaced: '<table class="th" x>ROWS</table>' becomes
                // '<table class="type1" width="95%">ROWS</table>'.
                string tbl = "<table class=\"type1\" width=\"95%\">" +
                        webPage.Substring(sp, ep - sp);

                string hostName = baseUrlHost(webPage);

                // Root-relative image paths are made absolute with the host taken from the page's
                // base URL.
                tbl = tbl.Replace(" src=\"/", " src=\"http://" + hostName + "/");


                string latestMail = getLatestMail(webPage, webPageUrl, tbl);
                // With no message found, the text "No Mail" is still compared, so a change between
                // some mail and none counts as a change.
                if (latestMail == null)
                {
                    log(cMN + " NoMail");
                    latestMail = "No Mail";
                }

                //--compare: mail
                if (_mother.LatestMessUnchanged(6, _user, latestMail))
                {
                    log(cMN + "NotChanged:");
                    return "NotChanged:";
                }
                log(cMN + " LatestMail:\r\n" + latestMail);

                // The boolean result is ignored; on failure the table is returned without the
                // message row.
                insertMailContents(ref tbl, latestMail);

                return tbl;
            }
            catch (Exception exc) { eLog(cMN + exc.ToString()); }

            // Any exception returns the whole page.
            return webPage;
        }

        /// <summary>get host</summary>
        private string baseUrlHost(string webPage)
        {
            // Host for getMailTable's absolute image paths, cut from the <base href> URL; null
            // when the page has none.
            string baseUrl = get_baseUrl(webPage);
            if (baseUrl == null) return null;

            KjString bUrl = new KjString(baseUrl);
            if (bUrl.Divide("://", null))
                bUrl.useLatter();
            return bUrl.substringUntil(0, "/?", null, true);
        }


        /// <summary>get latest message</summary>
        private string getLatestMail(string webPage, string webPageUrl, string tbl)
        {
            string cMN = "[getLatestMail][" + _user + "]";

            try
            {
                log(cMN + KjString.str_Enter);

                int sp, ep;
                string matO;

                // First table link whose href starts "?v="; adding 7 skips ' href="', so '
                // href="?v=abc"' yields "?v=abc".
                sp = tbl.IndexOf(" href=\"?v=", StringComparison.OrdinalIgnoreCase);
                if (sp < 0) return null;
                sp += 7;

                ep = tbl.IndexOf('"', sp);
                if (ep < 0) return null;

                string mailUrl = tbl.Substring(sp, ep - sp);
                if (KjString.isNOZLS(mailUrl)) return null;

                //make mail URL
                string baseUrl = get_baseUrl(webPage);
                // Resolved against the page's base URL and fetched with the inbox URL as Referer;
                // redirects are followed.
                mailUrl = HttpAccess.createURL(baseUrl, mailUrl);

                string notUsed;
                HttpAccess acc = getPage(mailUrl, webPageUrl, out notUsed);
                if (acc == null) return null;

                if (_f1.DebugNow)
                {
                    KjLog ok = new KjLog(_f1.WorkDir, "gmail-Latestmail", 0, "html");
                    acc.get_recvBinary(ok.FileName);
                    log(cMN + " wrote: " + ok.FileMidName);
                }

                string src = acc.PageTextBody;

                // The body is narrowed to the content of the first div with class "msg"; the loop
                // always breaks after one pass. Without that div, or without its end tag, the
                // whole page is kept.
                int div_Start_p = webPageFormParams.findTagByAttribute(src, 0, "<div", "class", "msg");
                //
                while (div_Start_p >= 0)
                {
                    sp = src.IndexOf('>', div_Start_p);
                    if (sp >= 0) sp++;

                    int div_End_p = webPageFormParams.findEndTag(src, sp, "div");
                    if (div_End_p < 0) break;

                    src = src.Substring(sp, div_End_p - sp);

                    break;
                }



                KjString src2 = new KjString(src);
                sp = 0;
                // Each <a> element whose opening tag contains view=att is cut out from its start
                // through "</a>" (ep + 4) and scanning resumes at the same place; any other link
                // is kept and scanning resumes after its "</a>".
                while (true)
                {
                    sp = webPageFormParams.findStartTag(src2.String, sp, "a", out matO);
                    if (sp < 0) break;

                    ep = webPageFormParams.findEndTag(src2.String, sp + matO.Length, "a");
                    if (ep < 0) break;

                    if (KjString.indexOf_igC(matO, 0, "&?;", "view=att", "&\">'") > 0)
                    {
                        string c1 = src2.substring(0, sp);
                        string c2 = src2.substring(ep + 4);
                        src2.String = c1 + c2;
                    }
                    else
                    {
                        sp = ep + 4;
                    }
                }


                // The manager compacts the text; this result is both compared as the latest
                // message and inserted into the table.
                _mother.compactContents(ref src2);
                if (_f1.DebugNow)
                    log(cMN + " Got:\r\n" + src2.String);

                return src2.String;
            }
            catch
            { }

            return null;
        }


        /// <summary>insert this message to message list tBale.</summary>
        private bool insertMailContents(ref string tbl, string mail)
        {
            try
            {
                // The search from refP + 3 skips the first "<tr", so the insert lands before the
                // second row: rows A,B become A, message row, 20-pixel spacer row, B. With fewer
                // than two rows, false is returned and tbl is untouched.
                int refP = KjString.indexOf_igC(tbl, 0, null, "<tr", "\x9\xA\xD\x20>");
                if (refP < 0) return false;

                refP = KjString.indexOf_igC(tbl, refP + 3, null, "<tr", "\x9\xA\xD\x20>");
                if (refP < 0) return false;


                string pre2 = tbl.Substring(0, refP);
                string suf = tbl.Substring(refP);

                string ins = "<tr><td>&nbsp;</td><td colspan=\"3\" class=\"lblueBack\">" + mail + "</td></tr>";

                ins += "<tr><td colspan=\"4\" height=\"20\">&nbsp;</td></tr>";

                tbl = pre2 + ins + suf;


                return true;
            }
            catch { }

            return false;
        }
    }
}
