using System;
using System.Text.RegularExpressions;

using TorveNix;
using KjTcpIp;

namespace RenvoTix
{
    /// Webmail checkers that log in through the site's login form and read the inbox list
    /// (mixi, Hotmail): the steps of webMailCk_gmail with each site's URLs, form fields and list.
    abstract class webMailCk_form
    {
        protected void log(string str) { if (_log != null) _log.wLog("[" + GetType().Name + "]" + str); }
        protected void eLog(string str) { if (_log != null) _log.wLog("[!][" + GetType().Name + "]" + str); }

        protected webMailManager _mother;
        protected TripleStr _cookie;
        protected Form1 _f1;
        protected string _id;
        protected string _user;
        protected string _passw;
        protected DbgLog _log;

        /// <summary>webmail type (webMailManager.InfFile, LatestMessUnchanged).</summary>
        protected abstract int Type { get; }
        protected abstract string LoginUrl { get; }
        protected abstract string InboxUrl { get; }
        /// <summary>form field names: login name, password.</summary>
        protected abstract string[] Fields { get; }
        /// <summary>class of the inbox list table.</summary>
        protected abstract string ListClass { get; }

        protected webMailCk_form(webMailManager mother, string id, string user, string passw)
        {
            _mother = mother;
            _f1 = _mother.F1;
            _id = id;
            _user = user;
            _passw = passw;
            _log = _f1.Log;
        }

        /// <summary>Log in, read the inbox and notice new mail.</summary>
        /// <returns>1 OK, -1 access error.</returns>
        public int exec(bool popUp)
        {
            string cMN = "[exec][" + _user + "]";
            _cookie = loadCookie();
            if (_cookie == null) _cookie = new TripleStr(0);
            string lastUrl;
            HttpAccess acc = null;
            for (int i = 0; i < 2 && acc == null; i++)
            {
                acc = getPage(InboxUrl, null, null, out lastUrl);
                if (acc != null && webPageFormParams.findTagByAttribute(acc.PageTextBody, 0, "<table", "class", ListClass) < 0)
                    acc = login(lastUrl) ? getPage(InboxUrl, null, null, out lastUrl) : null;
            }
            if (acc == null) { eLog(cMN + " Access error"); saveCookie(null); return -1; }
            saveCookie(_cookie);

            string fileMidName = _mother.InfFile(Type, _user);
            string tbl = getMailTable(acc.PageTextBody);
            if (tbl == null) { eLog(cMN + " No list"); return -1; }
            if (tbl.Equals("NotChanged:"))
            {
                _mother.updateFiledate(fileMidName);
                log(cMN + tbl);
                return 1;
            }
            _mother.newMailNotice(saveNewMail(tbl), fileMidName, popUp, _id, _user);
            return 1;
        }

        /// <summary>Posts the login form of LoginUrl with the account.</summary>
        private bool login(string refer)
        {
            string lastUrl;
            HttpAccess acc = getPage(LoginUrl, refer, null, out lastUrl);
            if (acc == null) return false;
            int pos = webPageFormParams.findTagByAttribute(acc.PageTextBody, 0, "<input", "name", Fields[1]);
            pos = (pos < 0) ? -1 : acc.PageTextBody.LastIndexOf("<form", pos, StringComparison.OrdinalIgnoreCase);
            if (pos < 0) { eLog("[login] No login form"); return false; }
            webPageFormParams fPar = new webPageFormParams(acc.PageTextBody, pos, _log);
            fPar.setParam(Fields[0], true, _user, false);
            fPar.setParam(Fields[1], true, _passw, false);
            string url = HttpAccess.createURL(lastUrl, fPar.UrlAction);
            return getPage(url, lastUrl, ByteConv.ToAscii(fPar.get_postData_urlencoded("UTF-8")), out lastUrl) != null;
        }

        /// <summary>GET (post null) or POST, following relocations with the cookies.</summary>
        private HttpAccess getPage(string url, string refer, byte[] post, out string httpUrl)
        {
            httpUrl = url;
            HttpAccess acc = null;
            for (int retry = 0; retry < 16; retry++)
            {
                if (KjString.isNOZLS(httpUrl)) return null;
                acc = new HttpAccess(null, httpUrl, refer, false, _f1.Colors.WorkDir);
                acc.log = _log;
                string server;
                int port;
                bool useProxy;
                _f1.PROXY.getServer(httpUrl, out server, out port, out useProxy);
                bool ok = (post != null)
                    ? acc.init_postHeader(server, port, _f1.PROXY.AbsoluteURI, "application/x-www-form-urlencoded", post)
                    : acc.init_getHeader(server, port, _f1.PROXY.AbsoluteURI, false);
                if (!ok) return null;
                acc.setCookie(_cookie, httpUrl);
                if (!acc.getWebPage(30, retry, useProxy)) return null;
                acc.receivedCookies(ref _cookie);
                string reloc = acc.isRelocated(3);
                if (reloc == null) break;
                if (reloc.Length > 0) { refer = httpUrl; httpUrl = HttpAccess.createURL(httpUrl, reloc); post = null; }
            }
            return acc;
        }

        /// <summary>The list table, "NotChanged:" when its first row is the one seen last time, null without it.</summary>
        private string getMailTable(string page)
        {
            int sp = webPageFormParams.findTagByAttribute(page, 0, "<table", "class", ListClass);
            if (sp < 0) return null;
            int ep = page.IndexOf("</table>", sp, StringComparison.OrdinalIgnoreCase);
            if (ep < 0) return null;
            string tbl = page.Substring(sp, ep + "</table>".Length - sp);
            Match m = Regex.Match(tbl, "<tr[^>]*>.*?</tr>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            string latest = m.Success ? Regex.Replace(m.Value, "<[^>]+>", " ").Trim() : "No Mail";
            if (_mother.LatestMessUnchanged(Type, _user, latest)) return "NotChanged:";
            log("[getMailTable] LatestMail: " + latest);
            return tbl;
        }

        private string saveNewMail(string tbl)
        {
            KjLog aLog = new KjLog(_f1.WorkDir, "wB", 0, "tmp");
            if (!aLog.writeText_openAfresh("UTF-8", false)) return null;
            aLog.writeText_one(_mother.getCommonHeader(_id, _user));
            aLog.writeText_one("<div align=\"left\"><a href=\"" + InboxUrl + "\"><b>" + _id + "</b> (" + InboxUrl + ")</a><br /></div>");
            aLog.writeText_noCRLF(tbl.Replace("href=", "ferh="));
            aLog.writeText_one("</body></html>");
            aLog.Close();
            return aLog.FileName;
        }

        private string cookieFile()
        {
            string wMailDir = _f1.BaseDir + "\\webMail";
            if (!KjDir.Exists(wMailDir, true)) return null;
            KjString fn = new KjString("wM" + Type + "_" + _user);
            fn.swap_chars(KjString.FilenameCharsBad, "_", true);
            return wMailDir + "\\" + fn.String + ".eikooc";
        }

        private TripleStr loadCookie()
        {
            string cF = cookieFile();
            return (cF == null) ? null : HttpAccess.loadCookie(cF, 900);
        }

        private void saveCookie(TripleStr cookie)
        {
            string cF = cookieFile();
            if (cF == null) return;
            if (cookie == null) { KjFile.Delete(cF); return; }
            HttpAccess.saveCookie(cookie, cF);
        }
    }

    /// mixi: new messages of the message box.
    class webMailCk_mixi : webMailCk_form
    {
        public webMailCk_mixi(webMailManager mother, string id, string user, string passw) : base(mother, id, user, passw) { }
        protected override int Type { get { return 4; } }
        protected override string LoginUrl { get { return "http://mixi.jp/login.pl"; } }
        protected override string InboxUrl { get { return "http://mixi.jp/list_message.pl"; } }
        protected override string[] Fields { get { return new string[] { "email", "password" }; } }
        protected override string ListClass { get { return "messageList"; } }
    }

    /// Hotmail (Windows Live): the inbox list.
    class webMailCk_hotm : webMailCk_form
    {
        public webMailCk_hotm(webMailManager mother, string id, string user, string passw) : base(mother, id, user, passw) { }
        protected override int Type { get { return 5; } }
        protected override string LoginUrl { get { return "http://login.live.com/login.srf"; } }
        protected override string InboxUrl { get { return "http://mail.live.com/mail/InboxLight.aspx"; } }
        protected override string[] Fields { get { return new string[] { "login", "passwd" }; } }
        protected override string ListClass { get { return "InboxTable"; } }
    }
}
