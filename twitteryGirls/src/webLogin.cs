/*
 * Signs an account in through the service's web login form and caches the session cookie per
 * account. It also fetches profile pictures, caches them in memory and on disk, and shows them in
 * a viewer window. It lists incoming follow requests in selection dialogs and accepts or declines
 * the chosen ones through an OAuth API call. It also reads the id of a user's latest post from
 * their profile page. Each web fetch builds a fresh HttpAccess per hop and follows redirects.
 * Every method reports its result as a string starting with KjString.OK_PREFIX or
 * KjString.NG_PREFIX, and callers branch on that prefix.
 */
using System;
using System.Collections.Generic;
using TorveNix;
using System.Collections;
using System.Windows.Forms;
using AntiAdAmz;
using KjFormClassNs;
using KjTcpIp;
using oAuthTwit;
using System.Drawing;
using System.Drawing.Imaging;

namespace twitteryGirls
{
	/// <summary>
	/// One instance serves one twGirlsForm. It borrows that form's log, proxy settings, work
	/// folders, account list and dialog marshalling. Only the profile-image table is static and
	/// shared by all instances.
	/// </summary>
	public class webLogin
	{
		/// <summary>
		/// Owning form. It supplies Env, PROXY, TwitDir, MyAccounts and Udesc, opens dialogs
		/// through execDlg_p2 and posts user messages.
		/// </summary>
		private twGirlsForm	_f1;

        /// <summary>
        /// Taken from the form in the constructor. It may be null, and then all logging through log
        /// and eLog is silently skipped.
        /// </summary>
        private DbgLog      _log;
        public DbgLog Log { get { return _log; } }
        /// <summary>
        /// Writes a normal trace line tagged "[webLogin]". It does nothing when no log was
        /// supplied.
        /// </summary>
        private void log(string mess)
        {
            if (_log == null) return;

            _log.wLog("[webLogin]" + mess);
        }

        /// <summary>
        /// Writes an error line tagged "[!][webLogin]" so errors can be told apart from traces. It
        /// does nothing when no log was supplied.
        /// </summary>
        private void eLog(string str)
        {
            if (_log == null) return;

            _log.wLog("[!][webLogin]" + str);
        }

        /// <summary>
        /// The form must already hold its log, because the reference is copied once here and never
        /// refreshed.
        /// </summary>
        public webLogin(twGirlsForm f1)
        {
            _f1 = f1;
            _log= f1.Log;
        }

        //================================================================
        //
        //   webでログインし、クッキーを取得
        //
        //================================================================
        private string _login(string scrname, string passw, out HttpAccess acc, out TripleStr cookie)
        {
            // Runs the whole web sign-in in two phases. First it GETs the login page, following
            // redirects and collecting cookies, then it POSTs the filled sign-in form and follows
            // the reply's redirects. acc returns the last response and cookie returns every cookie
            // gathered. On an early failure both outs can still be null, so callers must check the
            // prefix before using them.
            string FUNC = "[_login][" + scrname + "]";
            acc = null;
            cookie = null;

            try
            {
                if (twGirlsForm.DebugNow) log(FUNC + KjString.str_Enter);
                // An empty name or password fails at once with a short reason, before any network
                // traffic.
                if (KjString.isNOZLS(scrname))      return KjString.NG_PREFIX + "? scrname";
                if (KjString.isNOZLS(passw))        return KjString.NG_PREFIX + "? passw";

                string httpUrl = "https://twitter.com/login";
                string httpReferer = "http://twitter.com/";

                string tmp;
                // Empty cookie jar, filled by receivedCookies after every hop and replayed by
                // setCookie before the next one, so session cookies carry across redirects and
                // into the POST.
                cookie = new TripleStr(0);
                int maxOfRelocation = 3;

                // Redirect loop with at most 16 hops. isRelocated returns null when there is
                // nothing more to follow, which ends the loop. A non-empty string becomes the next
                // URL. An empty string leaves httpUrl as is, so the same URL is requested again on
                // the next pass.
                for(int i=0; i<16; i++)
                {
                    if (KjString.isNOZLS(httpUrl))  return KjString.NG_PREFIX + " httpUrl is NOZLS";
                    acc = new HttpAccess(oAuthTwit.oAuthTwitter.web_UserAgent, httpUrl, httpReferer, false, _f1.Env.WorkDir);
					if (twGirlsForm.DebugNow) acc.log = _log;
                    acc.Header_AcceptLang = oAuthTwit.oAuthTwitter.web_AcceLang;
                    acc.Header_AcceptChar = "Shift_JIS,utf-8;q=0.7,*;q=0.7";
                    acc.Header_NoCache = false;
                    string server;
                    int port;
                    bool do_ssl;
                    // The proxy object decides, for this URL, which server and port to connect to
                    // and whether SSL is used. init_getHeader then targets that server.
                    _f1.PROXY.getServer(httpUrl, out server, out port, out do_ssl);
                    if (! acc.init_getHeader(server, port, _f1.PROXY.AbsoluteURI, true)) return KjString.NG_PREFIX + " init_getHeader() returned false";

                    // Cookies must be attached after the header is initialised and before
                    // getWebPage, or the request goes out without the session so far.
                    acc.setCookie(cookie, httpUrl);
                    if (! acc.getWebPage(60, 256, do_ssl))
                    {
                        tmp = " ? getWebPage(), httpUrl=" + httpUrl;
                        eLog(FUNC + tmp);
                        return KjString.NG_PREFIX + tmp;
                    }

                    acc.receivedCookies(ref cookie);
                    if ((tmp = acc.isRelocated(maxOfRelocation)) == null) break;
                    if (tmp.Length > 0) httpUrl = tmp;

                    if (twGirlsForm.DebugNow) log(FUNC + "[" + i + "] TryLoop. httpUrl=" + httpUrl);
                }

                // The sign-in form is located by class="signin". The field search below starts at
                // that position, so any other form on the page is not filled by mistake.
                int sPos = webPageFormParams.findFormByAttribute(acc.PageTextBody, "class", "signin");
                if (sPos < 0) return KjString.NG_PREFIX + " class signin NotFound";

                webPageFormParams pm = new webPageFormParams(acc.PageTextBody, sPos, _log);
                // Both fields are overwritten in place. If either input name is missing from the
                // form, the method fails rather than posting an incomplete form.
                if (!pm.setParam("session[username_or_email]", true, scrname, false))   return KjString.NG_PREFIX + " session[username_or_email] NotFound";
                if (!pm.setParam("session[password]", true, passw, false))              return KjString.NG_PREFIX + " session[password] NotFound";

                // The hidden token read from the page is added back as an explicit text input so
                // that it is sure to be part of the encoded POST body. The server rejects the form
                // without it.
                string authenTkn = pm.getParam("authenticity_token", true);
                if (KjString.isNOZLS(authenTkn))
                    return KjString.NG_PREFIX + " authenticity_token NotFound";
                pm.Add_textInput(false, "authenticity_token", authenTkn, false, true);

                // After URL encoding the body holds only ASCII, so converting it with ToAscii
                // keeps every byte. The UTF-8 argument only controls how non-ASCII characters are
                // percent-encoded.
                string postData = pm.get_postData_urlencoded("UTF-8");
                log(FUNC + " POST DATA.Length=" + postData.Length);
                byte[] postBy = ByteConv.ToAscii(postData);

                // The form's action attribute is resolved against the sessions URL. A relative
                // action therefore becomes absolute, and an absolute one is used as written.
                string postUrl = HttpAccess.createURL("https://twitter.com/sessions", pm.UrlAction);
                log(FUNC + " postUrl=" + postUrl + "  postData.Length=" + postBy.Length);

                // The login page's final URL becomes the referer for the whole second phase.
                httpReferer = httpUrl;
                httpUrl = postUrl;
                maxOfRelocation = 3;
                bool first = true;
                acc = null;
                for(int i=0; i<16; i++)
                {
                    if (KjString.isNOZLS(httpUrl))  return KjString.NG_PREFIX + " httpUrl is NOZLS";
                    acc = new HttpAccess(oAuthTwit.oAuthTwitter.web_UserAgent, httpUrl, httpReferer, false, _f1.Env.WorkDir);
					if (twGirlsForm.DebugNow) acc.log = _log;
                    acc.Header_AcceptLang = oAuthTwit.oAuthTwitter.web_AcceLang;
                    acc.Header_AcceptChar = "Shift_JIS,utf-8;q=0.7,*;q=0.7";
                    acc.Header_NoCache = false;
                    string server;
                    int port;
                    bool do_ssl;
                    _f1.PROXY.getServer(httpUrl, out server, out port, out do_ssl);

                    // Only the first request of the second phase is a POST carrying the form body.
                    // After a redirect, first turns false and each later hop is a plain GET of the
                    // new location.
                    if (first)
                    {
                        if (! acc.init_postHeader(server, port, _f1.PROXY.AbsoluteURI, "application/x-www-form-urlencoded", postBy))
                            return KjString.NG_PREFIX + " init_postHeader() returned false";
                    }
                    else
                    {
                        if (! acc.init_getHeader(server, port, _f1.PROXY.AbsoluteURI, false)) return KjString.NG_PREFIX + " init_getHeader() returned false";
                    }

                    acc.setCookie(cookie, httpUrl);
                    if (! acc.getWebPage(60, 256, do_ssl))
                    {
                        tmp = " ? getWebPage(), httpUrl=" + httpUrl;
                        eLog(FUNC + tmp);
                        return KjString.NG_PREFIX + tmp;
                    }

                    acc.receivedCookies(ref cookie);
                    if ((tmp = acc.isRelocated(maxOfRelocation)) == null) break;
                    // A non-empty redirect target switches the loop to GET requests. The referer
                    // stays the login page, as the existing note says.
                    if (tmp.Length > 0)
                    {
                        httpUrl = tmp;
                        first = false;
                        //httpReferer=変更なし
                    }

					if (twGirlsForm.DebugNow) log(FUNC + "[" + i + "] TryLoop. httpUrl=" + httpUrl);
                }
				if (twGirlsForm.DebugNow) log(FUNC + " Login Check, Got:" + KjString.CrLf + acc.PageTextBody);

				SSSutil	form_tag;
                sPos = webPageFormParams.findTagByAttribute(acc.PageTextBody, 0, "<form", "action", "status/update", StringUtil.cmpMode.Equals | StringUtil.cmpMode.Decapital, out form_tag);
				if (sPos < 0)
				{
					sPos = webPageFormParams.findTagByAttribute(acc.PageTextBody, 0, "<div", "class", "main-content", StringUtil.cmpMode.Include | StringUtil.cmpMode.Decapital, out form_tag);
					if (sPos < 0)
					{
						sPos = webPageFormParams.findTagByAttribute(acc.PageTextBody, 0, "<form", "action", "/logout", StringUtil.cmpMode.Equals | StringUtil.cmpMode.Decapital, out form_tag);
						if (sPos < 0 && acc.PageTextBody.IndexOf(".replace(\"https://") < 0)
							return KjString.NG_PREFIX + " LoginMarker NotFound";
					}
				}

				if (twGirlsForm.DebugNow) log(FUNC + KjString.str_End);
				return KjString.OK_PREFIX;
            }
            catch (Exception exc)
            {
                // Any exception becomes an NG result carrying the full exception text, so the
                // caller never sees a throw.
                eLog(FUNC + exc.ToString());
                return KjString.NG_PREFIX + exc.ToString();
            }
        }

        //================================================================
        //
        //   ログインし、クッキーを取得
        //　　　Access Toke を含んだauthCookie を取得する
        //　　　ただし、そのままでは使えないオプションがあるので注意
        //　　　　（oAuth.Tcpはできないので、
        //　　　　　KjTcpIpを使うなどの別の工夫か必要）
        //
        //================================================================
        public string Login(string longname_or_scrname, out AccountContainer ac, out TripleStr cookie)
        {
            // Resolves an account by long name or screen name and returns its web session cookie,
            // signing in only when none is cached yet. On success ac is always set. cookie is set
            // too, except when an exception escapes after the lookup.
            string FUNC = "[Login][" + longname_or_scrname + "]";
            ac = null;
            cookie = null;

            try
            {
                // A missing account and a missing stored password are reported with distinct tags
                // (ACNT: and PASW:) so callers can tell them apart.
                ac = _f1.MyAccounts.get_AccountContainer_alt(longname_or_scrname, false);
                if (ac == null) { string err1 = " No AccountContainer for " + longname_or_scrname; log(FUNC + err1);     return KjString.NG_PREFIX + "ACNT:" + err1;}
                if (KjString.isNOZLS(ac.Wssap) == true) { string err1 = " No Password for " + longname_or_scrname;   log(FUNC + err1);     return KjString.NG_PREFIX + "PASW:" + err1;}

                // The per-account lock makes concurrent callers for the same account wait. Only
                // the first one performs the web login, and the rest pick up the cookie it stored.
                lock(ac.webloginSync)
                {
                    // A cookie already stored on the account is returned as is. Nothing in this
                    // class clears or refreshes it, so a later login only happens once other code
                    // resets webloginCookie.
                    cookie = ac.webloginCookie; if (cookie != null) return KjString.OK_PREFIX;

                    HttpAccess acc; string tmp;
                    tmp = _login(ac.ScreenName, ac.Wssap, out acc, out cookie);
                    if (twGirlsForm.DebugNow) log(FUNC + " _login() returned " + tmp);
                    // The detailed reason from _login is only logged. The caller receives just
                    // "LOGIN:" after the NG prefix.
                    if (tmp.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) return KjString.NG_PREFIX + "LOGIN:";

                    if (twGirlsForm.DebugNow)   { log(FUNC + " Got:" + KjString.CrLf + acc.PageTextBody); cookie.Log = _log; cookie.dump(FUNC); }

                    // The cookie is stored only after a successful _login, so a failed attempt
                    // leaves the account ready to retry.
                    ac.webloginCookie = cookie;
                }

                return KjString.OK_PREFIX;
            }
            catch (Exception exc)
            {
                eLog(FUNC + exc.ToString());
                return KjString.NG_PREFIX + exc.ToString();
            }
        }

		//================================================================
		//
		//   プロファイルイメージを表示
		//
		//================================================================
		public string getCachedProfileImage(string	scrname)
		{
			// Returns the cached local file for a screen name, or null. An entry whose file has
			// disappeared from disk also yields null, though the stale entry itself is left in the
			// table.
			try
			{
				lock(profImages.SyncRoot)
				{
					// The whole lookup runs under the table's SyncRoot, so a parallel
					// setCachedProfileImage cannot change the entry between the check and the
					// read.
					if (! profImages.Contains(scrname))		return null;

					string fname = profImages[scrname] as string;
					if (KjFile.Exists(fname, true))			return fname;
				}
				return null;
			}
			catch
			{
				// Any failure, including the file check throwing, is treated as a cache miss.
				return null;
			}
		}
		/// <summary>
		/// Records or replaces the local file for a screen name in the shared table. Errors are
		/// swallowed, since the cache is only an optimisation.
		/// </summary>
		public void setCachedProfileImage(string scrname, string fname)
		{
			try
			{
				lock(profImages.SyncRoot)
				{
					// The explicit Remove followed by the indexer assignment leaves exactly one
					// entry per screen name.
					if (profImages.Contains(scrname))	profImages.Remove(scrname);
					profImages[scrname] = fname;
				}
			}
			catch
			{
			}
		}


		//### プロファイルイメージを、とにかく取得する
		//### 戻りはローカルファイル名か、エラー文字列
        public string get_originalProfileImage(string scrname, int tout_min, TripleStr cookie)
		{
			// Resolves a user's profile picture to a local file path, or returns an NG string. It
			// checks three levels in order: the in-memory table, a file on disk younger than
			// tout_min minutes, and finally a fresh download through the profile_image page. The
			// download scrapes the image URL from that page.
			string FUNC = "[get_originalProfileImage]";
            try
            {
                if (twGirlsForm.DebugNow) log(FUNC + KjString.str_Enter);
				// A cache hit returns before any network traffic. The freshness limit tout_min is
				// not applied to entries found here.
				string tmp = getCachedProfileImage(scrname);
				if (! string.IsNullOrEmpty(tmp))
				{
					if (twGirlsForm.DebugNow) log(FUNC + KjString.str_End + " (Cache:" + scrname+ ")");
					return tmp;
				}

                HttpAccess acc = null;
				// This page is used only to find the real image URL in its HTML. The image itself
				// is fetched in the second loop below.
				string httpUrl = "http://twitter.com/account/profile_image/" + scrname + "?hreflang=en";
                string httpReferer = "http://twitter.com/";
                int maxOfRelocation = 3;
				for(int i=0; i<16; i++)
				{
					if (KjString.isNOZLS(httpUrl))	return KjString.NG_PREFIX + " httpUrl is NOZLS";
                    acc = new HttpAccess(oAuthTwit.oAuthTwitter.web_UserAgent, httpUrl, httpReferer, false, _f1.Env.WorkDir);
					if (twGirlsForm.DebugNow) acc.log = _log;
					acc.Header_AcceptLang = oAuthTwit.oAuthTwitter.web_AcceLang;
					acc.Header_AcceptChar = "Shift_JIS,utf-8;q=0.7,*;q=0.7";
					acc.Header_NoCache = false;
					string server;
					int port;
					bool do_ssl;
					_f1.PROXY.getServer(httpUrl, out server, out port, out do_ssl);
					if (! acc.init_getHeader(server, port, _f1.PROXY.AbsoluteURI, true))	return KjString.NG_PREFIX + " init_getHeader() returned false";

					acc.setCookie(cookie, httpUrl);
					if (! acc.getWebPage(60, 256, do_ssl))
                    {
                        tmp = " ? getWebPage(), httpUrl=" + httpUrl;
                        eLog(FUNC + tmp);
                        return KjString.NG_PREFIX + tmp;
                    }

					acc.receivedCookies(ref cookie);
					if ((tmp=acc.isRelocated(maxOfRelocation)) == null)	break;
					if (tmp.Length > 0) httpUrl = tmp;

					if (twGirlsForm.DebugNow) log(FUNC + "[" + i + "] TryLoop. httpUrl=" + httpUrl);
				}
				if (twGirlsForm.DebugNow) log(FUNC + " Got:" + KjString.CrLf + acc.PageTextBody);

                SSSutil tag_pos;
                // The img search starts inside the first div with class "section", so images
                // elsewhere on the page are not picked up.
                int dPos = webPageFormParams.findTagByAttribute(acc.PageTextBody, 0, "<div", "class", "section");
                if (dPos < 0) return KjString.NG_PREFIX + " div NotFound";

                int xPos = webPageFormParams.findTagByAttribute(acc.PageTextBody, dPos, "<img", "src", "/profile_images/", StringUtil.cmpMode.Equals | StringUtil.cmpMode.Decapital, out tag_pos);
                if (xPos < 0) return KjString.NG_PREFIX + " img NotFound";
				string url = tag_pos.getV1_nMssC("src", null);
                if (KjString.isNOZLS(url)) return KjString.NG_PREFIX + " img NOZLS";

				// The src value may be relative. It is resolved against httpUrl, which after the
				// loop holds the last redirect target, not the starting URL.
				url = HttpAccess.createURL(httpUrl, url);

				// 保管先のフォルダを調べて、なければ失敗
				string locdir = _f1.TwitDir + "\\profileImages";
				// The profileImages folder under TwitDir must already exist, because this method
				// never creates it.
				if (KjDir.Exists(locdir, true) == false) return KjString.NG_PREFIX + " Bad dir, " + locdir;

				// 保管先のファイル名を決める
				KjString kString = new KjString(url);
				// The name is taken from the last URL segment. For example,
				// ".../profile_images/123/pic.png" keeps "pic.png", and for screen name "alice"
				// the file becomes "<dir>\alice pic.png". If the URL has no "/", the whole URL is
				// kept and converted.
				if (kString.DivideRev("/", null))
						kString.useLatter();
				string locFn = locdir + "\\" + scrname + " " + KjString.FilenameCharsConvert(kString.String, 2);

				// 保管先のファイルが既にあって、最後のアクセスからの時間が規定時間未満なら
				// ファイルを使う
				if (KjFile.Exists(locFn, true))
				{
					// Disk-cache age check. The limit in minutes is turned into ticks and compared
					// with the time since the file's creation, not its last access. With the 2880
					// used by show_profileImage, the limit is 172800 seconds, so a file created
					// less than two days ago is reused without a download.
					long tout_sec = tout_min * 60L;
					long tout_tik = KjTime.convSecToTicks(tout_sec);

					long creTik = KjTime.getTicks_fileCreation(locFn);
					long difTik = KjTime.getDiff_tik2tik(creTik);
					// A fresh enough file is also put into the memory table, so the next call
					// returns it without touching the disk clock again.
					if (difTik < tout_tik)
					{
						log(FUNC + " Use Cache: " + locFn);
						setCachedProfileImage(scrname, locFn);
						return locFn;
					}
				}

				// 実際にアクセスして、ローカルへ保管する
                acc = null;
                // The image request uses the profile_image page's final URL as referer and the
                // same cookie jar.
                httpReferer = httpUrl;
				httpUrl = url;
                maxOfRelocation = 3;
                for(int i=0; i<16; i++)
				{
					if (KjString.isNOZLS(httpUrl))  return KjString.NG_PREFIX + " httpUrl is NOZLS";
                    acc = new HttpAccess(oAuthTwit.oAuthTwitter.web_UserAgent, httpUrl, httpReferer, false, _f1.Env.WorkDir);
					if (twGirlsForm.DebugNow) acc.log = _log;
					acc.Header_AcceptLang = oAuthTwit.oAuthTwitter.web_AcceLang;
					acc.Header_AcceptChar = "Shift_JIS,utf-8;q=0.7,*;q=0.7";
					acc.Header_NoCache = false;
					string server;
					int port;
					bool do_ssl;
					_f1.PROXY.getServer(httpUrl, out server, out port, out do_ssl);
					if (! acc.init_getHeader(server, port, _f1.PROXY.AbsoluteURI, true))	return KjString.NG_PREFIX + " init_getHeader() returned false";

					acc.setCookie(cookie, httpUrl);
					if (! acc.getWebPage(60, 256, do_ssl))
					{
						tmp = " ? getWebPage(), httpUrl=" + httpUrl;
						eLog(FUNC + tmp);
						return KjString.NG_PREFIX + tmp;
					}

					acc.receivedCookies(ref cookie);
					if ((tmp = acc.isRelocated(maxOfRelocation)) == null) break;
					if (tmp.Length > 0) httpUrl = tmp;

					if (twGirlsForm.DebugNow) log(FUNC + "[" + i + "] TryLoop. httpUrl=" + httpUrl);
				}

                // A body shorter than 10 bytes is treated as no image.
                if (acc.ReceivedBinarySize < 10) return KjString.NG_PREFIX + " Empty";

				string contentType = acc.get_replyContentType("");
				// The reply's Content-Type must be one the viewer supports. Any other reply, such
				// as an error page, fails here before anything is written to disk.
				if (! KjImageView.isSupportedContentType(contentType)) return KjString.NG_PREFIX + " Not Image cType, " + contentType;

				// ローカルへ保管する
				if (acc.get_recvBinary(locFn) > 10) setCachedProfileImage(scrname, locFn);

				// locFn goes into the memory table only when get_recvBinary reports more than 10
				// bytes written. The path is returned to the caller in either case.
				if (twGirlsForm.DebugNow) log(FUNC + KjString.str_End);
				return locFn;
            }
            catch (Exception e)
            {
                // Exceptions become an NG string, so the result is always either a path or an NG
                // message.
                return KjString.NG_PREFIX + e.ToString();
            }
		}

		//### プロファイルイメージを表示する
		public void show_profileImage(string scrname, TripleStr cookie, bool fromThread)
		{
			try
			{
				// The disk-cache lifetime for displayed pictures is 2880 minutes, which is 48
				// hours.
				int tout_min = 2880;
				// A caller already on a worker thread runs the fetch inline. Otherwise a new
				// low-priority Threader does the work, so the network access does not block the
				// caller.
				if (fromThread)
				{
					// The array order (scrname, tout_min, cookie) must match the indexes that
					// showProfileImage_th reads.
					object[] prm = new object[] {scrname, tout_min, cookie};
					showProfileImage_th(prm);
					return;
				}
				Threader.X x = new Threader.X(showProfileImage_th);
                Threader trd = new Threader(x, new object[]{ scrname, tout_min, cookie });
				trd.priority = -1;
                trd.go();
			}
			catch
            {}
		}

        private void showProfileImage_th(object[] prm)
        {
            string FUNC = "[showProfileImage_th]";
            try
            {
                // Unpacks the parameters in the order show_profileImage packed them. A wrong type
                // in slot 1 throws and ends up only in the error log.
                string scrname = prm[0] as string;
                int tout_min = (int)prm[1];
                TripleStr cookie = prm[2] as TripleStr;
				if (twGirlsForm.DebugNow) FUNC += "[" + scrname + "]";

                string fname = get_originalProfileImage(scrname, tout_min, cookie);
				if (twGirlsForm.DebugNow) log(FUNC + " get_originalProfileImage() returned " + fname);

				// A failure is shown to the user as a popup with the NG text, and no viewer is
				// opened.
				if (fname.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
				{
                    PopupMessage.execBy_DLG(_f1, "!プロファイルイメージを表示できません。" + KjString.CrLf + fname, 30, PopupMessage.DispMode.Minimal, _f1.Env);
                    return;
                }

                // The window itself is created in dlg_showProfileImage, which receives the path
                // through the form's execDlg_p2. The second argument is unused filler.
                _f1.execDlg_p2(new twGirlsForm.DLG_p2(dlg_showProfileImage), fname, "");
            }
            catch (Exception e)
            {
                eLog(FUNC + e.ToString());
            }
        }

        private void dlg_showProfileImage(object o_fname, object o_dmmy)
        {
            string FUNC = "[dlg_showProfileImage]";
            try
            {
                if (twGirlsForm.DebugNow) log(FUNC + KjString.str_Enter);
                string fname = o_fname as string;
                // The viewer opens 10 pixels up and left of the main form and is made a top-level
                // window, so it is not clipped to the form.
                KjImageView v1 = new KjImageView(_f1.Left - 10, _f1.Top - 10, fname, _f1.Env, KjImageView.OpMode.Mode_Plus, null, null);
                v1.log = _log;
                v1.TopLevel = true;
                v1.Show();
                if (twGirlsForm.DebugNow) log(FUNC + KjString.str_End);
            }
            catch (Exception e)
            {
                eLog(FUNC + e.ToString());
            }
        }


		//### アカウントが　フォローしていない(申請中の)ユーザー一覧を作る
		//＃♯ Ｇｅｔ、Ａｃｃｅｐｔ、Ｆａｖｏｒｉｔｅが処理の対象
		private string friendRequests_getNeta(string longname_or_scrname, string menu_prefix, out string[] neta)
		{
			// Builds the flat list for the request dialogs. Each pending requester adds three
			// strings to neta: the display label (menu_prefix + long name, @screen name and id), a
			// yin-yang-packed value of long name, screen name and id, and a one-line description.
			// The returned "NG0:" prefix means there are no requests, which the dialog openers
			// check for.
			string FUNC = "[friendRequests_getNeta]";
			neta = null;
			try
			{
				if (twGirlsForm.DebugNow)	log(FUNC + KjString.str_Enter);

				string	tmp;
                getFollowStatus getfs = new getFollowStatus(_f1);

				// 申請されてきてるユーザー一覧のinHTML
				StringUtil requestArrivalPageHTML;
				int findErr;
				// Fetches the incoming-requests page HTML. Any NG result from that step is passed
				// back to the caller unchanged.
				tmp = getfs.getIncomingInfo(longname_or_scrname, out requestArrivalPageHTML, out findErr);
				if (twGirlsForm.DebugNow)	log(FUNC + " getIncomingInfo() returned " + tmp);
				if (tmp.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                {
                    return tmp;
                }

                //===要求されてきてるユーザー一覧===
                // longname(scr.term)をテーブルにして、
                // 内容はid=userNumaber
				Hashtable rqAcceptUserIds, rqAcceptLongnames, rqAcceptScreenNames;
                // Parses the page into three tables sharing the same keys. The keys are used below
                // as screen names, and the other two tables give the long name and the value shown
                // as id.
                tmp=getfs.getUserInfo(longname_or_scrname, requestArrivalPageHTML, out rqAcceptUserIds, out rqAcceptLongnames, out rqAcceptScreenNames);
				if (twGirlsForm.DebugNow)	log(FUNC + " getUserInfo() returned " + tmp);
				if (tmp.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) return tmp;
                // NG_PREFIX + "0:" marks the empty case so callers can show "no requests" instead
                // of an error.
                if (rqAcceptUserIds.Count < 1) return KjString.NG_PREFIX + "0:";

				// 展開
				neta = new string[rqAcceptUserIds.Count*3];
				int rqPos = 0;
				foreach (object rqId in rqAcceptUserIds.Keys)
				{
                    string screenName = rqId as string;
                    // Keys that are empty or not strings are skipped, so no entry is written for
                    // them.
                    if (KjString.isNOZLS(screenName) == false)
                    {
                        string longName = rqAcceptLongnames[rqId] as string;
                        string rqUserResource = rqAcceptScreenNames[rqId] as string;

                        neta[rqPos] = menu_prefix + longName + "@" + screenName + "  (id=" + rqUserResource + ")"; rqPos ++;
                        // The middle string is the one the select form returns when an item is
                        // chosen. The handlers unpack it with yinyangUnpack as [0] long name, [1]
                        // screen name, [2] id.
                        neta[rqPos] = KjString.yinyangPack(new string[]{longName, screenName, rqUserResource }); rqPos ++;
                        neta[rqPos] = longName + "  @" + screenName + "  id=" + rqUserResource; rqPos ++;
                    }
				}
				if (twGirlsForm.DebugNow)   log(FUNC + KjString.str_End);
				return KjString.OK_PREFIX;
			}
			catch(Exception e)
			{
                // Exceptions use NGEX_PREFIX. Callers test with StartsWith(NG_PREFIX), which only
                // holds if NGEX_PREFIX begins with NG_PREFIX.
                return KjString.NGEX_PREFIX + e.ToString();
			}
		}

        public string showFriendRequestsAcceptDialog_cft(string longname_or_scrname)
        {
            // Opens the accept dialog for an account's pending requests, or returns a user-facing
            // NG message. That message distinguishes "no requests" from other failures.
            string FUNC = "[showFriendRequestsDialog_cft][" + longname_or_scrname + "]";

            try
            {
                log(FUNC + KjString.str_Enter);

                string[] neta;
                string tmp = friendRequests_getNeta(longname_or_scrname, "", out neta);
                if (tmp.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                {
                    // The "0:" marker from friendRequests_getNeta selects the "no requests"
                    // wording.
                    if (tmp.StartsWith(KjString.NG_PREFIX + "0:", StringComparison.Ordinal))
                    {
                        tmp = "「" + longname_or_scrname + "」へのリクエストはありません。" + KjString.CrLf + tmp;
                        return KjString.NG_PREFIX + tmp;
                    }
                    tmp = "!アカウント「" + longname_or_scrname + "」において、処理できません。" + KjString.CrLf + tmp;
                    return KjString.NG_PREFIX + tmp;
                }
                // The first argument is a three-slot info array. Only slot 0, the account name, is
                // read later, where it travels with the dialog as its UserObject.
                _f1.execDlg_p2(new twGirlsForm.DLG_p2(dlg_showFriendRequestsAcceptDialog), new string[]{longname_or_scrname, null, null}, neta);

                log(FUNC + KjString.str_End);
                return KjString.OK_PREFIX;
            }
            catch (Exception e)
            {
                return KjString.NG_PREFIX + e.ToString();
            }
        }
        private void dlg_showFriendRequestsAcceptDialog(object o_pInf, object o_neta)
        {
            try
            {
                string[] pInf = o_pInf as string[];
                string[] neta =    o_neta as string[];
                string longname = pInf[0];
                // Each request takes three entries, so for example 6 entries make a count of 2 in
                // the title.
                int cnt = neta.Length/3;

                KjSelectForm form = new KjSelectForm(
                        _f1.Left - 10,
                        _f1.Top  - 10,
                        _f1.Env, neta, 0, "許容するフレンドリクエストの選択: Friend Requests   【" + longname + "】   全" + cnt + "件");
                // Confirming the selection calls showFriendRequestsAcceptDialogEv. With
                // MultiSelect on, any subset of the requests can be accepted at once.
                form.addEv_OnSelectOk(new KjSelectForm.SelectOkEventHandler(showFriendRequestsAcceptDialogEv));
                form.TopLevel = true;
                form.MultiSelect = true;

                form.hideDisplay_value();
                form.FormWidth = 750;
                form.FormHeight = 350;

                // The info array is attached to the form so the confirm event can recover which
                // account the dialog belongs to.
                form.UserObject = o_pInf;
                // As the highlighted item changes, the form passes its packed value here, and the
                // user's description is shown.
                form.noticeCurrentItem = new KjSelectForm.DLG_noticeCurrentItem(dlg_selectformOpt_showUserInfo);
                form.Show(_f1);
            }
            catch
            { }
        }
        private bool dlg_selectformOpt_showUserInfo(string info)
        {
            try
            {
                log("[dlg_selectformOpt_showUserInfo] info=" + info);
                // The value is a packed triple, and index 1 is the screen name. A malformed value
                // throws and is reported to the select form as false.
                string[] sar = KjString.yinyangUnpack(info);
                _f1.Udesc.showDescription(sar[1], false);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void showFriendRequestsAcceptDialogEv(object s, SelectOkEventArgs ev)
        {
            string FUNC = "[showFriendRequestsDialogEv]";
            try
            {
                log(FUNC + KjString.str_Enter);

                // The accept work runs on a low-priority worker thread, so the dialog's event
                // handler returns before any API call is made.
                Threader.X x = new Threader.X(showFriendRequestsDialog_th);
                Threader trd = new Threader(x, new object[]{ev});
				trd.priority = -1;
                trd.go();

                log(FUNC + KjString.str_End);
            }
            catch (Exception e)
            {
                eLog(FUNC + e.ToString());
                if (twGirlsForm.DebugNow)
                    MessageBox.Show(_f1, FUNC + e.ToString());
            }
        }
        private void showFriendRequestsDialog_th(object[] prms)
        {
            string FUNC = "[showFriendRequestsDialog_th]";
            try
            {
                log(FUNC + KjString.str_Enter);

            //==========
            //選択アイテムから自分の名前と、
            //許容するfriend_userNumberのリストを作ります
                string tmp;

                // Everything needed, including the account name, the selection and the full neta
                // list, travels inside the event arguments.
                SelectOkEventArgs ev = prms[0] as SelectOkEventArgs;
                string[] pInf = ev.UserObject as string[];
                string longname = pInf[0];
				if (twGirlsForm.DebugNow)	log(FUNC + " longName=" + longname);


                // The selected packed values arrive as one string joined by ev.Separator and are
                // split back into a list.
                KjString kString = new KjString(ev.selectedValue);
                StringUtil acceptedIds = kString.split_byStr(ev.Separator);

                //選択アイテムでないprjection setのアイテムは、denylistを構成できる
                StringUtil denyIds = new StringUtil(null, 0);
                // Walks the middle entry of every triple. Each request the user did not select
                // becomes a deny candidate. For example, with three requests and one selected, two
                // packed values land in denyIds.
                for(int i=0; i<ev.neta.Length; i+=3)
                {
                        if (! acceptedIds.Contains(ev.neta[i+1])) denyIds.add(ev.neta[i+1]);
                }
                string[] denyNeta = null;
                if (denyIds.Length > 0)
                {
					if (twGirlsForm.DebugNow)	denyIds.dump(_log, FUNC);
                    denyNeta = new string[denyIds.Length*3];
                    // Drains denyIds into a new three-per-request array in the same
                    // label/value/description layout, with "[Deny] " labels, so the deny dialog
                    // can be built from it.
                    for(int i=0; (tmp=denyIds.getTop(true)) != null; )
                    {
						string[] id = KjString.yinyangUnpack(tmp);
                        denyNeta[i] = "[Deny] " + id[0] + "@" + id[1]; i++;
                        denyNeta[i] = tmp; i++;
                        denyNeta[i] = id[0] + "  @" + id[1] + "  id=" + id[2]; i++;
                    }
                }

                //==========
                //accept の通知
                AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(longname, false);
                // The account is looked up again by name, because only the name was carried
                // through the dialog.
                if (ac == null)
                {
                    _f1.showUserMessage_cft("アカウント " + longname + " がありません。", longname + ": No Account", false);
                    return;
                }

                int acceptOkCnt = 0;
                // Accepts one selection at a time until the list runs out. Each failure gets its
                // own user message, and processing goes on with the next one.
                while (acceptedIds != null)
                {
                    tmp = acceptedIds.getTop(true); if (tmp == null) break;
					if (twGirlsForm.DebugNow)	log(FUNC + " tmp=" + tmp);
                    string[] id = KjString.yinyangUnpack(tmp);
                    // Index 2 of the packed triple, the id, is what the API request sends as
                    // user_id.
                    tmp =  friendships_Accept(true, ac, id[2]);
                    if (tmp.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                    {
                        eLog(FUNC + " _acceptFriendRequest() returned " + tmp);
                        _f1.showUserMessage_cft("!「" + longname + "」のアカウントで id=" + id[2] + " (" + id[0] + "@" + id[1] + ") をアクセプトできませんでした。" + KjString.CrLf + tmp,
                                                longname + ": Cannot accept friend request from id=" + id[2] + "  " + tmp, false);
                    }
                    else
                    {
                        _f1.showUserMessage_cft(null, longname + ": Accept friend request from " + id[2], true);
                        acceptOkCnt ++;
                    }
                }
                // The deny dialog for the unselected requests opens only after all accepts have
                // been attempted.
                if (denyNeta != null)
                    _f1.execDlg_p2(new twGirlsForm.DLG_p2(dlg_denyFriendRequestsDialog), pInf, denyNeta);
                // The summary message is shown only when at least one accept succeeded.
                if (acceptOkCnt > 0)
                    _f1.showUserMessage_cft("アカウント「" + longname + "」で、" + acceptOkCnt + "件 のフォロー要求を許可しました。", longname + ": Accept friend request from " + acceptOkCnt + " users", false);
                log(FUNC + KjString.str_End);
            }
            catch (Exception e)
            {
                eLog(FUNC + e.ToString());
            }
        }

        private void dlg_denyFriendRequestsDialog(object o_pInf, object o_neta2)
        {
            string FUNC = "[dlg_denyFriendRequestsDialog]";
            try
            {
                log(FUNC + KjString.str_Enter);

                string[] pInf = o_pInf as string[];
                string[] neta2 = o_neta2 as string[];
                string longname = pInf[0];
                // Same three-per-request layout, so entries divided by three gives the number of
                // requests offered for declining.
                int cnt = neta2.Length / 3;

                KjSelectForm form = new KjSelectForm(
                        _f1.Left - 15,
                        _f1.Top  - 15,
                        _f1.Env, neta2, 0, "拒否するフレンドリクエストの選択: Decline Friend Requests   【" + longname + "】   全" + cnt + "件");
                // Confirming this dialog leads to denyFriendRequestsDialogEv, which runs the
                // declines on a worker thread.
                form.addEv_OnSelectOk(new KjSelectForm.SelectOkEventHandler(denyFriendRequestsDialogEv));
                form.TopLevel = true;
                form.MultiSelect = true;

                form.hideDisplay_value();
                form.FormWidth = 750;
                form.FormHeight = 350;

                form.UserObject = o_pInf;

                form.Show(_f1);
                log(FUNC + KjString.str_End);
            }
            catch (Exception e)
            {
                eLog(FUNC + e.ToString());
            }
        }
        private void denyFriendRequestsDialogEv(object s, SelectOkEventArgs ev)
        {
            string FUNC = "[denyFriendRequestsDialogEv]";
            try
            {
                log(FUNC + KjString.str_Enter);

                // Hands the decline work to a low-priority worker thread so the UI event returns
                // at once.
                Threader.X x = new Threader.X(denyFriendRequestsDialog_th);
                Threader trd = new Threader(x, new object[]{ev});
				trd.priority = -1;
                trd.go();

                log(FUNC + KjString.str_End);
            }
            catch (Exception e)
            {
                eLog(FUNC + e.ToString());
                if (twGirlsForm.DebugNow)
                    MessageBox.Show(_f1, FUNC + e.ToString());
            }
        }
        private void denyFriendRequestsDialog_th(object[] prms)
        {
            string FUNC = "[denyFriendRequestsDialog_th]";
            try
            {
                log(FUNC + KjString.str_Enter);

            //==========
            //選択アイテムから自分の名前と、
            //拒否するfriend_userNumberのリストを作ります
                string tmp;

                // The account name comes from the info array attached to the dialog as UserObject.
                SelectOkEventArgs ev = prms[0] as SelectOkEventArgs;
                string[] pInf = ev.UserObject as string[];
                string longname = pInf[0];
				if (twGirlsForm.DebugNow)	log(FUNC + " longName=" + longname);

                KjString kString = new KjString(ev.selectedValue);
                // Only the requests the user ticked in the deny dialog are declined. Unticked ones
                // are left pending.
                StringUtil denyIds = kString.split_byStr(ev.Separator);

                //==========
                //accept の通知
                AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(longname, false);
                if (ac == null)
                {
                    _f1.showUserMessage_cft("アカウント " + longname + " がありません。", longname + ": No Account", false);
                    return;
                }

                // Processes each ticked request. A failure is reported and skipped with continue,
                // so one bad entry does not stop the rest.
                while (denyIds != null)
                {
                    tmp = denyIds.getTop(true); if (tmp == null) break;
					if (twGirlsForm.DebugNow)	log(FUNC + " tmp=" + tmp);
                    string[] id = KjString.yinyangUnpack(tmp);
                    // Passing false selects the decline variant of the request built in
                    // friendships_Accept.
                    tmp = friendships_Accept(false, ac, id[2]);
                    if (tmp.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                    {
                        eLog(FUNC + " _acceptFriendRequest() returned " + tmp);
                        _f1.showUserMessage_cft("!「" + longname + "」のアカウントで " + id[2] + " を拒否できませんでした。" + KjString.CrLf + tmp,
                                                longname + ": Cannot deny friend request from " + id[2] + "  " + tmp, false);
                        continue;
                    }
                    _f1.showUserMessage_cft(null, longname + ": Deny friend request from " + id[2], false);
                }

                log(FUNC + KjString.str_End);
            }
            catch (Exception e)
            {
                eLog(FUNC + e.ToString());
            }
        }


        private string friendships_Accept(bool accept, AccountContainer ac, string tg_userid)
        {
            // Sends one accept or decline request for user id tg_userid through the account's
            // OAuth client and retries on failure. On success it returns the reply text and
            // schedules a timeline refresh. On failure it returns the last reply text, or an NG
            // string when there is no client or an exception occurs.
            string FUNC = "[friendships_Accept]";
			if (twGirlsForm.DebugNow) FUNC += "[" + ac.LongName + "][tg=" + tg_userid + "]";
            try
            {
				if (twGirlsForm.DebugNow) log(FUNC + KjString.str_Enter);

        		// Without an OAuth client for the account, nothing can be sent, and the NG result
        		// names the account.
        		oAuthTwitter tw = ac.get_oAuthTwitter();
        		if (tw == null) return KjString.NG_PREFIX + "AC:" + ac.LongName;

                string url = "https://api.twitter.com/1/friendships/accept.xml";
                if (!accept) url = "https://api.twitter.com/1/friendships/deny.xml";
                string postData="user_id=" + tg_userid;

                string rsltXmlStr=null, rsltJsonStr=null;
				int rsltCode = 0;
                // Up to four attempts. An attempt counts as success only when the reply does not
                // start with NG_PREFIX and the HTTP status is 200.
                for(int tLoop=0; tLoop<4; tLoop++)
                {
					string tLoopStr = FUNC + "[try:" + tLoop + "]";
                    string recvStr = tw.oAuthWebRequest(oAuthTwitter.Method.POST, url, postData, ref rsltCode);
					if (twGirlsForm.DebugNow) log(tLoopStr + " rsltCode=" + rsltCode + ", tw.oAuthWebRequest() returned:" + KjString.CrLf + recvStr);
                    //JSON Error: {"request":"\/1\/friendships\/accept.json","error":"Cannot deny locks."}
                    if ((recvStr.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) == false) && (rsltCode == 200))
                    {
                        // On success the reply is kept as the result and rsltXmlStr is cleared.
                        // The check after the loop relies on this to tell success from failure.
                        rsltXmlStr=null;
                        rsltJsonStr = recvStr;
                        break;
                    }

                    // On failure the reply is kept as the error text. If every attempt fails, the
                    // last reply is what gets returned.
                    rsltXmlStr = recvStr;
                    rsltJsonStr = null;
					if (twGirlsForm.DebugNow) _f1.showUserMessage_cft(ac.LongName + tLoopStr + "[DEBUG] rsltCode=" + rsltCode + ", tw.oAuthWebRequest() returned:" + KjString.CrLf + rsltXmlStr,
                                                                        ac.LongName + ": [DEBUG] friendships/accept error, " + rsltXmlStr, true);

					// A 403 whose XML error element carries code "37" ends the retries at once,
					// since repeating the same request is not attempted for that code.
					if (rsltCode == 403)
					{
						KjString kString = new KjString(rsltXmlStr);
						string errSt = kString.Xml_getAttrValue("error", "code", 0);
						if (errSt.Equals("37", StringComparison.Ordinal)) break;
					}

					// Waits 3 seconds between attempts, so four failed attempts take roughly 12
					// seconds beyond the requests themselves.
					System.Threading.Thread.Sleep(3000);
				}


                // A non-null rsltXmlStr here means no attempt succeeded.
                if (rsltXmlStr != null)
                {
						log(FUNC + KjString.str_End + ", " + rsltXmlStr);
                        return rsltXmlStr;
                }

				// The success message carries the current time, formatted by
				// KjTime.convTicksToString.
				string msg = ac.LongName + ": friendships/accept userId=" + tg_userid + " " + KjTime.convTicksToString(-1, "");
				_f1.showUserMessage_cft(null, msg, false);

				// 履歴を再取得させたいので、5秒後にタイムラインを取る
				twGirlsForm.timeEv.set_nextTick_sync(twGirlsForm.Cmd_Timeline + ac.ScreenName, KjTime.Now + KjTime.convSecToTicks(5));

				log(FUNC + KjString.str_End);
                // rsltJsonStr is returned only on the success path, and it is then the reply from
                // the attempt that passed the check.
                return rsltJsonStr;
            }
            catch (Exception e)
            {
                eLog(FUNC + e.ToString());
                return KjString.NGEX_PREFIX + e.ToString();
            }
        }



        //==========================================================================
        public string showFriendRequestsDenyDialog_cft(string longname_or_scrname)
        {
            // Same flow as the accept dialog opener, but the labels get a "[Deny] " prefix and the
            // dialog that opens declines the chosen requests.
            string FUNC = "[showFriendRequestsDenyDialog_cft][" + longname_or_scrname + "]";

            try
            {
                log(FUNC + KjString.str_Enter);

                string[] neta;
                // Any NG result, including the "0:" no-requests marker, is turned into a
                // user-facing message below.
                string tmp = friendRequests_getNeta(longname_or_scrname, "[Deny] ", out neta);
                if (tmp.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                {
                    if (tmp.StartsWith(KjString.NG_PREFIX + "0:", StringComparison.Ordinal))
                    {
                        tmp = "「" + longname_or_scrname + "」へのリクエストはありません。" + KjString.CrLf + tmp;
                        return KjString.NG_PREFIX + tmp;
                    }
                    tmp = "!アカウント「" + longname_or_scrname + "」において、処理できません。" + KjString.CrLf + tmp;
                    return KjString.NG_PREFIX + tmp;
                }
                // The info array carries only the account name in slot 0 for the event handler.
                _f1.execDlg_p2(new twGirlsForm.DLG_p2(dlg_showFriendRequestsDenyDialog), new string[]{longname_or_scrname, null, null}, neta);

                log(FUNC + KjString.str_End);
                return KjString.OK_PREFIX;
            }
            catch (Exception e)
            {
                return KjString.NG_PREFIX + e.ToString();
            }
        }
        private void dlg_showFriendRequestsDenyDialog(object o_pInf, object o_neta)
        {
            try
            {
                string[] pInf = o_pInf as string[];
                string[] neta =    o_neta as string[];
                string longname = pInf[0];
                // Each request occupies three entries, hence the division by three for the count
                // in the title.
                int cnt = neta.Length/3;

                KjSelectForm form = new KjSelectForm(
                        _f1.Left - 10,
                        _f1.Top  - 10,
                        _f1.Env, neta, 0, "拒否するフレンドリクエストの選択: Decline Friend Requests   【" + longname + "】   全" + cnt + "件");
                form.addEv_OnSelectOk(new KjSelectForm.SelectOkEventHandler(showFriendRequestsDenyDialogEv));
                form.TopLevel = true;
                form.MultiSelect = true;

                form.hideDisplay_value();
                form.FormWidth = 750;
                form.FormHeight = 350;

                form.UserObject = o_pInf;

                // Highlighting an entry shows that requester's user description, as in the accept
                // dialog.
                form.noticeCurrentItem = new KjSelectForm.DLG_noticeCurrentItem(dlg_selectformOpt_showUserInfo);
                form.Show(_f1);
            }
            catch
            { }
        }

        private void showFriendRequestsDenyDialogEv(object s, SelectOkEventArgs ev)
        {
            string FUNC = "[showFriendRequestsDenyDialogEv]";
            try
            {
                log(FUNC + KjString.str_Enter);

                // Declining runs on a low-priority worker thread so the dialog event returns
                // immediately.
                Threader.X x = new Threader.X(showFriendRequestsDenyDialog_th);
                Threader trd = new Threader(x, new object[]{ev});
				trd.priority = -1;
                trd.go();

                log(FUNC + KjString.str_End);
            }
            catch (Exception e)
            {
                eLog(FUNC + e.ToString());
                if (twGirlsForm.DebugNow)
                    MessageBox.Show(_f1, FUNC + e.ToString());
            }
        }
        private void showFriendRequestsDenyDialog_th(object[] prms)
        {
            string FUNC = "[showFriendRequestsDenyDialog_th]";
            try
            {
                log(FUNC + KjString.str_Enter);

            //==========
            //選択アイテムから自分の名前と、
            //拒否するfriend_userNumberのリストを作ります
                string tmp;

                // The account and the selection are recovered from the event arguments, since the
                // thread receives nothing else.
                SelectOkEventArgs ev = prms[0] as SelectOkEventArgs;
                string[] pInf = ev.UserObject as string[];
                string longname = pInf[0];
				if (twGirlsForm.DebugNow)	log(FUNC + " longName=" + longname);

                KjString kString = new KjString(ev.selectedValue);
                // The selected packed values are split on the form's separator. Each one is
                // unpacked later into long name, screen name and id.
                StringUtil denyIds = kString.split_byStr(ev.Separator);

                //==========
                //accept の通知
                AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(longname, false);
                if (ac == null)
                {
                    _f1.showUserMessage_cft("アカウント " + longname + " がありません。", longname + ": No Account", false);
                    return;
                }

                // Each selected request is declined in turn. A failure produces a user message and
                // moves on to the next entry.
                while (denyIds != null)
                {
                    tmp = denyIds.getTop(true); if (tmp == null) break;
					if (twGirlsForm.DebugNow)	log(FUNC + " tmp=" + tmp);
                    string[] id = KjString.yinyangUnpack(tmp);
                    tmp = friendships_Accept(false, ac, id[2]);
                    if (tmp.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                    {
                        eLog(FUNC + " _acceptFriendRequest() returned " + tmp);
                        _f1.showUserMessage_cft("!「" + longname + "」のアカウントで " + id[2] + " を拒否できませんでした。" + KjString.CrLf + tmp,
                                                longname + ": Cannot deny friend request from " + id[2] + "  " + tmp, false);
                        continue;
                    }
                    _f1.showUserMessage_cft(null, longname + ": Deny friend request from " + id[2], false);
                }
                log(FUNC + KjString.str_End);
            }
            catch (Exception e)
            {
                eLog(FUNC + e.ToString());
            }
        }

		//### 指定のアカウントの直近の status_id を取る
        public string get_latestTweetOnWebpage(AccountContainer ac, string tg_scrname, TripleStr cookie)
		{
			// Scrapes a user's public page for the id of their newest post. It returns OK_PREFIX
			// followed by that id, or an NG string. The account is used only for log tags.
			string FUNC = "[get_latestTweetOnWebpage][" + ac.LongName + "]";
			try
			{
				if (twGirlsForm.DebugNow)	log(FUNC + KjString.str_Enter + " tg=" + tg_scrname);

				string tmp;

                HttpAccess acc = null;
				// The page fetched is the target's profile, not the signed-in account's.
				string httpUrl = "http://twitter.com/" + tg_scrname;
                string httpReferer = "http://twitter.com/";
                int maxOfRelocation = 3;
				for(int i=0; i<16; i++)
				{
					if (KjString.isNOZLS(httpUrl))	return KjString.NG_PREFIX + " httpUrl is NOZLS";
                    acc = new HttpAccess(oAuthTwit.oAuthTwitter.web_UserAgent, httpUrl, httpReferer, false, _f1.Env.WorkDir);
					if (twGirlsForm.DebugNow) acc.log = _log;
					acc.Header_AcceptLang = oAuthTwit.oAuthTwitter.web_AcceLang;
					acc.Header_AcceptChar = "Shift_JIS,utf-8;q=0.7,*;q=0.7";
					acc.Header_NoCache = false;
					string server;
					int port;
					bool do_ssl;
					_f1.PROXY.getServer(httpUrl, out server, out port, out do_ssl);
					if (! acc.init_getHeader(server, port, _f1.PROXY.AbsoluteURI, true)) return KjString.NG_PREFIX + " init_getHeader() returned false";

					// This loop neither attaches nor collects cookies, so the page is requested
					// without the session.
					if (! acc.getWebPage(60, 256, do_ssl))
					{
						tmp = " ? getWebPage(), httpUrl=" + httpUrl;
						eLog(FUNC + tmp);
						return KjString.NG_PREFIX + tmp;
					}

					if ((tmp=acc.isRelocated(maxOfRelocation)) == null)	break;
					if (tmp.Length > 0) httpUrl = tmp;

					if (twGirlsForm.DebugNow) log(FUNC + "[" + i + "] TryLoop. httpUrl=" + httpUrl);
				}
				if (twGirlsForm.DebugNow)   log(FUNC + " Got:" + KjString.CrLf + acc.PageTextBody);

                // The search narrows step by step: the first div with class "section", then an ol
                // with class "statuses" after it, then an li with class "latest-status" after
                // that. Each search starts where the previous one matched.
                int dPos = webPageFormParams.findTagByAttribute(acc.PageTextBody, 0, "<div", "class", "section");
                if (dPos < 0) return KjString.NG_PREFIX + " div (class=section) NotFound";

                int xPos = webPageFormParams.findTagByAttribute(acc.PageTextBody, dPos, "<ol", "class", "statuses");
                if (xPos < 0) return KjString.NG_PREFIX + " ol (class=statuses) NotFound";

				SSSutil	tag;
                xPos = webPageFormParams.findTagByAttribute(acc.PageTextBody, xPos, "<li", "class", "latest-status", StringUtil.cmpMode.Equals | StringUtil.cmpMode.Decapital, out tag);
                if (xPos < 0) return KjString.NG_PREFIX + " latest-status NotFound";

				tmp = tag.getV1_nMssC("id", null);
                if (KjString.isNOZLS(tmp)) return KjString.NG_PREFIX + " id NOZLS";
				// The post id is the part of the li's id attribute after the '_'. For example,
				// "status_12345" yields OK_PREFIX + "12345". An id with no '_' fails as "bad id".
				KjString id = new KjString(tmp);
				if (id.useLatter('_') == false) return KjString.NG_PREFIX + " bad id";

				if (twGirlsForm.DebugNow)	log(FUNC + " id=" + id.String);
				return KjString.OK_PREFIX + id.String;
			}
			catch(Exception e)
			{
				return KjString.NG_PREFIX + e.ToString();
			}
		}



        /// <summary>
        /// Static table from screen name to local image path, shared by every webLogin instance.
        /// All access goes through its SyncRoot in getCachedProfileImage and setCachedProfileImage.
        /// </summary>
        private static System.Collections.Hashtable	profImages = new System.Collections.Hashtable();
    }
}
