/*
 * Checks one user's webmail inbox and gives the owning manager an HTML summary file for
 * notification. exec calls getWebPage. getWebPage either reuses a cached login cookie or logs in
 * through get_initialPage, then opens the mail portal and posts away any status-form pages. It
 * finds the inbox URL in the mail-check form and trims the folder page into a summary with
 * get_mailTable. One cookie store is passed by ref through every request helper, so cookies from
 * each response go out with the next request. It is saved after success and deleted on most
 * failure paths. Each summary is compared with the user's cached info file, so an unchanged result
 * only refreshes that file's date and sends no notice.
 */
using System;
using System.Net.Sockets;
using System.Windows.Forms;
using TorveNix;
using KjTcpIp;
using KjFormClassNs;

namespace RenvoTix
{
	/// <summary>
	/// Each instance checks a single account. Form, logger, work directories and proxy settings are
	/// all reached through the manager's form.
	/// </summary>
	internal class webMailCk_yah
	{
		// データ
		private webMailManager				_mother;
		/// <summary>
		/// Taken from the manager. It supplies Log, BaseDir, WorkDir, PROXY, DebugNow and Colors to
		/// every step.
		/// </summary>
		private Form1						_f1;
		/// <summary>
		/// Passed with _user to getCommonHeader and newMailNotice to pick the account's header and
		/// notice.
		/// </summary>
		private	string						_id;
		/// <summary>
		/// The login name. It is posted in the login form, is part of every log tag and names the
		/// cookie cache file.
		/// </summary>
		private	string						_user;
		private	string						_passw;
		/// <summary>
		/// May be null; log and eLog then drop their messages.
		/// </summary>
		private TorveNix.DbgLog				_log;

		
		/// <summary>
		/// Sent as the user agent by every HttpAccess this class creates.
		/// </summary>
		private static readonly string		UserAgent = "Mozilla/5.0 (Windows; U; Windows NT 6.1; en-GB; rv:1.9.2.16) Gecko/20110319 Firefox/3.6.16";
		
		// LOG制御
		private void log(string str)
		{
			if (_log == null)
				return;

			_log.wLog("[webMailCk_yah]" + str);
		}
		/// <summary>
		/// Same as log, but the "[!]" prefix marks the line as an error.
		/// </summary>
		private void eLog(string str)
		{
			if (_log == null)
				return;

			_log.wLog("[!][webMailCk_yah]" + str);
		}
		
		/// <summary>
		/// mother must be non-null and have F1 set, because F1 and F1.Log are read at once.
		/// </summary>
		public webMailCk_yah(webMailManager mother, string id, string user, string passw)
		{
			_mother		= mother;
			_f1			= _mother.F1;
			_id			= id;
			_user		= user;
			_passw		= passw;
			_log		= _f1.Log;
		}

		/// <summary>
		/// Returns -1 when getWebPage fails and 1 otherwise. popup is forwarded unchanged to
		/// newMailNotice.
		/// </summary>
		public int exec(bool popup)
		{
			if (!getWebPage(popup))
				return -1;

			
			return 1;
		}

		/// <summary>
		/// Returns true when a summary was produced or found unchanged. Returns false when any page
		/// is missing or cannot be parsed.
		/// </summary>
		private bool getWebPage(bool popUp)
		{
			string					chk = "[getWebPage][" + _user + "]";
			string					htm;
			HttpAccess				acc = null;
			TripleStr				loginCookie;
			string					lastUrl;

			log(chk + KjString.str_Enter + ", popUp=" + popUp);
			
			// A null cookie means no usable cache, so a full login runs first. With a cached
			// cookie the login is skipped, and acc stays null until the portal request below.
			loginCookie = loadCookie();
			if (loginCookie == null)
			{
				// get_initialPage can fill loginCookie even when it returns null, which is why the
				// dump runs before the failure check.
				acc = get_initialPage(ref loginCookie);
				if (loginCookie != null)
				{
					loginCookie.Log = _log;
					loginCookie.dump();
				}

				if (acc == null)
				{
					eLog(chk + " access error");
					// Deleting the cache file forces a fresh login on the next run.
					saveCookie(null);
					return false;
				}

				htm = acc.PageTextBody;
			}

			
			// Waits 250 before the request. lastUrl gets the URL reached after redirects and is
			// used below as base URL and referer.
			if ((acc = get_mailPage(250, "http://www.yahoo.co.jp/r/ma", null, out lastUrl, ref loginCookie)) == null)
			{
				eLog(chk + " ? login");
				saveCookie(null);
				return false;
			}

			htm = acc.PageTextBody;


			// 2011/4/19 [mail.yahoo.co.jp/r/ma]→[13. YAHOO! JAPAN 各種設定変更のお願い]に飛ばされることがある
			int						mTag = webPageFormParams.findFormByAttribute(htm, "id", "updateStatusForm");
			// Re-posts the status form while it keeps appearing, at most 8 times. A null response
			// ends the loop and keeps the last good page. Only a form position above 0 counts as
			// found.
			int						consentTry = 0;
			while (mTag > 0 && consentTry++ < 8)
			{
				string				refer;
				HttpAccess			acc2;
				// refer is assigned the old lastUrl before the call writes the new one through
				// out. On a null result the helper has already set lastUrl back to that referer,
				// so it is unchanged.
				acc2 = post_jpconsentUseOldversion(250, htm, refer = lastUrl, out lastUrl, ref loginCookie);
				if (acc2 == null)
					break;

				acc = acc2;
				htm = acc.PageTextBody;
				mTag = webPageFormParams.findFormByAttribute(htm, "id", "updateStatusForm");
			}


			// The result is either an absolute folder URL or a string starting with NG_PREFIX that
			// names the reason.
			string				newmailUrl = getNewmailUrl(htm, lastUrl);

			if (_f1.DebugNow)
				log(chk + " urlNewMail=" + newmailUrl);

			if (newmailUrl.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
			{
				// NOMAIL means the mail-check button exists with no form value. This is treated as
				// an empty inbox and reported with a fixed message page instead of an error.
				if (newmailUrl.StartsWith(KjString.NG_PREFIX + "NOMAIL:", StringComparison.Ordinal))
				{
					saveCookie(loginCookie);
					string		sysFile		= _mother.InfFile(3, _user);
					string		body		= create_MailTable("メールはありません。");	// 2010/7/24 "新着メッセージはありません" では、即エラー返しとなっていていかにも変

					// メッセージの生成
					log(chk + " Wrote " + body);
					// If the new file matches the cached info file, only its date is refreshed and
					// no notice is sent.
					if (KjFile.isSameContents(body, sysFile))
					{
						log(chk + " Contents NotChanged, " + body);
						_mother.updateFiledate(sysFile);
						return true;
					}
					else
					{
						_mother.updateFiledate(sysFile);
						_mother.newMailNotice(body, sysFile, popUp, _id, _user);
						return true;
					}
				}
				else
				{
					// Any other NG reason (not logged in, no marker, bad URL) discards the cookie
					// and logs the whole page.
					saveCookie(null);
					eLog(chk + " Bad reply at http://www.yahoo.co.jp/r/ma" + KjString.CrLf + htm);
					return false;
				}
			}


			// lastUrl is copied because the next call overwrites it through its out parameter.
			string				refer2 = lastUrl;
			if ((acc = get_mailPage(250, newmailUrl, refer2, out lastUrl, ref loginCookie)) == null)
			{
				eLog(chk + " ? newmail");
				saveCookie(null);
				return false;
			}


			htm = acc.PageTextBody;
			// The table class is renamed from tbldata to type1 before trimming, so the summary
			// keeps the table under that class.
			htm = htm.Replace("class=\"tbldata\"", "class=\"type1\"");

			if (_f1.DebugNow)
			{
				// Debug only: saves the raw received bytes of the folder page in the work
				// directory.
				TorveNix.KjLog	f = new TorveNix.KjLog(_f1.WorkDir + "\\" + chk + "type1.htm", false);
				acc.get_recvBinary(f.FileName);
			}

			string	sysFile2	= _mother.InfFile(3, _user);
			// Returns null on a parse failure, the literal "NotChanged:" when the result matches
			// the cached file, and otherwise the path of a new summary file.
			string	body2		= get_mailTable(htm, lastUrl, sysFile2, ref loginCookie);

			// This failure path leaves the cookie file untouched, so a cached login survives.
			if (body2 == null)
			{
				// 現在ページが見つかりません
				return false;
			}
			else if (body2.Equals("NotChanged:"))
			{
				saveCookie(loginCookie);
				_mother.updateFiledate(sysFile2);
				log(chk + body2);
				return true;
			}
			else
			{
				// The notice is sent first, then the cookie is saved for the next run.
				_mother.newMailNotice(body2, sysFile2, popUp, _id, _user);
				saveCookie(loginCookie);
				return true;
			}
		}

		////////////////////////////////////////////////////////////////////////////////////////////////
		// ログインCookieのキャッシュ

		private TorveNix.TripleStr loadCookie()
		{
			// The cache lives under BaseDir\webMail. If the directory check fails, no cache is
			// read.
			string			fDir = _f1.BaseDir + "\\" + "webMail";
			if (!KjDir.Exists(fDir, true))
				return null;

			// The file name is "wM3_" plus the user name, with characters listed in
			// FilenameCharsBad swapped to "_". saveCookie builds the same path and must stay in
			// step with this.
			KjString		fnam2 = new KjString("wM3_" + _user);
			fnam2.swap_chars(KjString.FilenameCharsBad, "_", true);
			string			cookieFile = fDir + @"\" + fnam2.String + ".eikooc";

			return HttpAccess.loadCookie(cookieFile, 3600);
		}

		private void saveCookie(TorveNix.TripleStr cookie)
		{
			string			fDir = _f1.BaseDir + "\\" + "webMail";
			if (!KjDir.Exists(fDir, true))
				return;

			KjString		fnam2 = new KjString("wM3_" + _user);
			fnam2.swap_chars(KjString.FilenameCharsBad, "_", true);
			string			cookieFile = fDir + @"\" + fnam2.String + ".eikooc";

			// A null cookie deletes the cache file instead of writing it.
			if (cookie == null)
			{
				KjFile.Delete(cookieFile);
				return;
			}
			HttpAccess.saveCookie(cookie, cookieFile);
		}

		///////////////////////////////////////////////////////////////////////////////////////
		// Yahoo! メールのログイン画面から始める場合の処理
		// ＜ユーザー名をID＞と言われる場合もあるので注意！！

		private HttpAccess get_initialPage(ref TorveNix.TripleStr cookie)
		{
			// Runs the whole login and returns the response for the portal top page, or null. The
			// ref cookie collects cookies across every request, including those made before a
			// failure.
			string					chk = "[get_initialPage][" + _user + "]";
			
			log(chk + KjString.str_Enter);
			
			int						fTag;
			string					srcStr;
			string					url				= "http://mail.yahoo.co.jp/";
			// The first request carries a search-results page as its referer.
			string					refer			= "http://www.google.co.jp/search?q=yahoo+mail&ie=utf-8&oe=utf-8&aq=t&rls=org.mozilla:en-GB:official&client=firefox-a";
			string					lastUrl;

			// Get "http://mail.yahoo.co.jp/", 
			HttpAccess				acc = get_mailPage(0, url, refer, out lastUrl, ref cookie);
			if (acc == null)
			{
				eLog(chk + " ? " + url);
				return null;
			}

			// If the redirects from the mail top page did not end on the login verify page, that
			// page is requested directly.
			log(chk + " url=" + url + " lastUrl=" + lastUrl);


			// Refresh encountered, 
			if (lastUrl.IndexOf("/config/login_verify2?", StringComparison.OrdinalIgnoreCase) < 0)
			{
				url				= "https://login.yahoo.co.jp/config/login_verify2?.src=ym";
				if ((acc = get_mailPage(0, url, refer, out lastUrl, ref cookie)) == null)
				{
					eLog(chk + " ? " + url);
					return null;
				}

				log(chk + " url=" + url + " lastUrl=" + lastUrl);
			}


			// Make Login Form, 
			int						compTag;
			srcStr					= acc.PageTextBody;
			// Marks the script text that fills the ".albatross" field. The value posted for that
			// field is cut from the quoted text after this marker.
			string					markAlba = @".getElementsByName("".albatross"")";

			if ((compTag = srcStr.IndexOf(markAlba, StringComparison.OrdinalIgnoreCase)) < 0)
			{
				// Without the marker, the user gets an error popup and the login stops.
				PopupMessage.execBy_DLG(_f1, @"!Yahoo!のログインページが取得できません。(ログインできません)", 15, PopupMessage.DispMode.Error, _f1.Colors);
				return null;
			}
			// Moves compTag past the marker so the substring starts at the script's value part.
			compTag			+= markAlba.Length;


			TorveNix.KjString		srcStr2		= new TorveNix.KjString(srcStr.Substring(compTag));
			// Cuts the text after the marker around double quotes, leaving the value posted as
			// .albatross below.
			srcStr2.useLatter('"');
			srcStr2.useFormer('"');


			if ((fTag = webPageFormParams.findFormByAttribute(srcStr, "name", "login_form")) < 0)
			{
				eLog(chk + " login_form NotFound" + KjString.CrLf + srcStr);
				return null;
			}


			webPageFormParams		wpFrm;
			byte[]					postData;
			string					postUrl;

			// The form is rebuilt from the page at fTag. Credentials go into login and passwd,
			// .nojs is removed, and .src and .done are set to fixed values.
			wpFrm			= new webPageFormParams(srcStr, fTag, _log);
			wpFrm.setParam("login",					false,	_user,	false);		// の値を変える
			wpFrm.setParam("passwd",				false,	_passw,	false);		// の値を変える
			wpFrm.deleteParam(".nojs", true);									// の要素を消す
			wpFrm.setParam(".src",		true,	"ym",	true);					// の値を変える
			wpFrm.setParam(".done",		true,	"http%3A%2F%2Fmail.yahoo.co.jp",	true);

			// 設定されていれば追加
			if (srcStr2.not_NOZLS)
				wpFrm.setParam(".albatross", true, srcStr2.String, false);

			// 転送文字列の作成
			string					postStr	= wpFrm.get_postData_urlencoded(acc.EncType_webPageBody);
			// Only a placeholder is logged, because the encoded form holds the password.
			log(chk + " POST DATA: (hidden)");
			postData		= ByteConv.ToAscii(postStr);


			acc				= null;
			bool					postFlag = true;
			refer			= "https://login.yahoo.co.jp/config/login_verify2?.src=ym";
			postUrl			= wpFrm.UrlAction;
			// Follows up to 16 hops. The first request POSTs the credentials. Once a non-empty
			// redirect target arrives, later requests are GETs. An empty redirect string repeats
			// the same URL and method. A null from isRelocated means the final page was reached.
			for (int i = 0; i < 16; ++i)
			{
				// access
				if (KjString.isNOZLS(postUrl))
					return null;

				acc				= new HttpAccess(UserAgent, postUrl, refer, false, _mother.F1.Colors.WorkDir);
				acc.log			= _log;
				acc.minimumWaitMsec = 40000;
				string		httpServer;
				int			httpPort;
				bool		need_proxy;
				// The proxy is looked up for each hop, because a redirect can change the host.
				_f1.PROXY.getServer(postUrl, out httpServer, out httpPort, out need_proxy);
				if (postFlag)
				{
					if (!acc.init_postHeader(httpServer, httpPort, _f1.PROXY.AbsoluteURI,
						"application/x-www-form-urlencoded", postData))
						return null;		// HttpAccess生成(POST)
				}
				else
				{
					if (!acc.init_getHeader(httpServer, httpPort, _f1.PROXY.AbsoluteURI, false))
						return null;		// HttpAccess生成(GET)
				}

				// Cookies go in before the request and come back out after it, so cookies set on
				// each hop reach the next one.
				acc.setCookie(cookie, postUrl);						// Cookieの付与(入力)
				if (!acc.getWebPage(30, i, need_proxy))
					return null;					// 100 または タイムアウト
				acc.receivedCookies(ref cookie);					// Cookieの取り出し(出力)

				// Check redirect
				string	nextUrl;
				if ((nextUrl = acc.isRelocated(3)) == null)
					break;
				else if (nextUrl.Length > 0)
				{
					postUrl			= nextUrl;
					postFlag		= false;			// 2011/4/19 1回目以降はGET
				}
			}

			if (acc == null)
			{
				eLog(chk + " ? login");
				return null;
			}

			// ログインシール設定の案内が出た場合は、もう一度ログインする
			if (acc.PageTextBody.IndexOf("この画面は、Yahoo! JAPANがログインシール設定率向上のため") > 0)
			{
				// A login-seal notice page holds a second login form. Only login and passwd are
				// filled again before posting it.
				log(chk + " login 2nd");
				srcStr			= acc.PageTextBody;

				if ((fTag = webPageFormParams.findFormByAttribute(srcStr, "name", "login_form")) < 0)
				{
					eLog(chk + " login_form NotFound(2)\r\n" + srcStr);
					return null;
				}

				wpFrm			= new webPageFormParams(srcStr, fTag, _log);
				wpFrm.setParam("login",					false,	_user,	false);		// の値を変える
				wpFrm.setParam("passwd",				false,	_passw,	false);		// の値を変える

				// 転送文字列の作成
				postStr			= wpFrm.get_postData_urlencoded(acc.EncType_webPageBody);
				log(chk + " POST DATA: (hidden)");
				postData		= ByteConv.ToAscii(postStr);

				acc				= null;
				postFlag		= true;
				// The referer is the lastUrl from the earlier GETs, not the URL reached by the
				// first POST chain.
				refer			= lastUrl;
				postUrl			= wpFrm.UrlAction;
				for (int i = 0; i < 16; ++i)
				{
					// access
					if (KjString.isNOZLS(postUrl))
						return null;

					acc				= new HttpAccess(UserAgent, postUrl, refer, false, _mother.F1.Colors.WorkDir);
					acc.log			= _log;
					acc.minimumWaitMsec = 40000;
					string		httpServer;
					int			httpPort;
					bool		need_proxy;
					_f1.PROXY.getServer(postUrl, out httpServer, out httpPort, out need_proxy);
					if (postFlag)
					{
						if (!acc.init_postHeader(httpServer, httpPort, _f1.PROXY.AbsoluteURI,
							"application/x-www-form-urlencoded", postData))
							return null;		// HttpAccess生成(POST)
					}
					else
					{
						if (!acc.init_getHeader(httpServer, httpPort, _f1.PROXY.AbsoluteURI, false))
							return null;		// HttpAccess生成(GET)
					}

					acc.setCookie(cookie, postUrl);						// Cookieの付与(入力)
					if (!acc.getWebPage(30, i, need_proxy))
						return null;					// 100 または タイムアウト
					acc.receivedCookies(ref cookie);					// Cookieの取り出し(出力)

					// Check redirect
					string	nextUrl;
					if ((nextUrl = acc.isRelocated(3)) == null)
						break;
					else if (nextUrl.Length > 0)
					{
						postUrl			= nextUrl;
						postFlag		= false;			// 1回目以降はGET
					}
				}

				if (acc == null)
				{
					eLog(chk + " ? login(2)");
					return null;
				}
			}

			var sr3				= acc.PageTextBody;

			// An error-page title means the login chain ended on an error page.
			if (sr3.IndexOf("<title>指定されたページを表示できません", StringComparison.Ordinal) >= 0)
			{
				eLog(chk + " 指定されたページを表示できません" + KjString.CrLf + acc.PageTextBody);
				return null;
			}


			// A character-verification page cannot be passed here. It is saved to the work
			// directory and reported by popup, with no retry.
			if (sr3.IndexOf("<title>文字認証を行います", StringComparison.Ordinal) >= 0)
			{
				eLog(chk + " 文字認証を行います" + KjString.CrLf + acc.PageTextBody);
				// debug
				acc.get_recvBinary(_f1.Colors.WorkDir + @"\" + chk + "Yahoo!ログインで文字認証.html");

				// ポップアップで通告
				PopupMessage.execBy_DLG(_f1, "!Yahoo!のログインで文字認証が必要になっています。(ログインできません)", 15, PopupMessage.DispMode.Error, _f1.Colors);
				return null;
			}

			if (_f1.DebugNow)
			{
				TorveNix.KjLog	gg = new TorveNix.KjLog(_f1.WorkDir + "\\" + chk + "Login完了.htm", false);
				gg.writeText_openAfresh(acc.EncType_webPageBody, false);
				gg.writeText_one(acc.PageTextBody);
				gg.Close();

				log(chk + " Login完了! : " + gg.FileName);
			}


			// After login, the portal top page is fetched with no referer. That response is the
			// return value, and getWebPage reads its body.
			url				= "http://www.yahoo.co.jp/";
			refer			= null;
			if ((acc = get_mailPage(0, url, refer, out lastUrl, ref cookie)) == null)
			{
				eLog(chk + " ? after login");
				return null;
			}

			return acc;
		}

		/// <summary>
		/// 「メールの確認」ボタン付きのFormを探して、そのURLを返す。
		/// </summary>
		/// <param name="page">HTML文書本体</param>
		/// <param name="urlSrc">上記HTML文書のURL (Receiedされた文字列)</param>
		private string getNewmailUrl(string page, string urlSrc)
		{
			// Returns NG_PREFIX + "NOMAIL:" when the marker appears only as button text, NotLogin
			// when the page holds a login form, NoMarker or BAD_URL otherwise, and the absolute
			// folder URL on success.
			string		chk					= "[getNewmailUrl][" + _user + "]";
			string		markStr;
			
			if (_f1.DebugNow)
			{
				log(chk + KjString.str_Enter);
				var f = new TorveNix.KjLog(_f1.WorkDir + @"\" + chk + KjString.str_Enter + ".htm", false);
				f.writeText_openAfresh(null, false);
				f.writeText_one(page);
				f.Close();
				log(chk + " page is: " + f.FileName);
			}


			// page中の「メールの確認」
			KjString	_all			= new KjString(page);
			
			// 2011/3/17 06以降リニューアルされ、tableを使わなくなった
			markStr					= "value=\"メールの確認\"";

			// Case-insensitive search from the start for the button's value attribute.
			int			markPt			= _all.indexOf_igC(0, markStr);
			if (markPt < 0)
			{
				if (_all.indexOf_igC(0, ">メールの確認</button") >= 0)
					return KjString.NG_PREFIX + "NOMAIL:";
				else if (webPageFormParams.findFormByAttribute(page, "name", "login_form") > 0)
					return KjString.NG_PREFIX + "NotLogin: This page is LoginForm (not logged in yet!)";
				else
					return KjString.NG_PREFIX + " NoMarker; " + markStr;
			}


			// 上記「メールの確認」マークを含む <form...>...</form>
			markStr					= "<form";
			// Searches backward from the button to the nearest "<form", so the form that encloses
			// the button is the one used.
			int			fromTag		= _all.lastIndexOf(markPt, 0, markStr, false);
			if (fromTag < 0)
				return KjString.NG_PREFIX + " NoMarker; " + markStr;


			var fp2					= new webPageFormParams(_all.String, fromTag, _log);

			// 遷移先のデータ抽出
			string		getForm		= fp2.getUrl_withUrlencodedParams("UTF-8");
			log(chk + " GET URL: " + getForm);

			// A relative action is made absolute using the page's own URL. Only results containing
			// "/ShowFolder?" are accepted below.
			string		urlAbs		= HttpAccess.createURL(urlSrc, getForm);
			log(chk + " Full URL: " + urlAbs);

			// "/ShowFolder?"の以降しか反映されない模様
			if (urlAbs.IndexOf("/ShowFolder?", StringComparison.OrdinalIgnoreCase) < 0)
				return KjString.NG_PREFIX + "BAD_URL: " + urlAbs;


			// 進行
			return urlAbs;
		}

		///////////////////////////////////////////////////////////////////////////////////////
		// HTTP GETで指定URLを取得する
		private HttpAccess get_mailPage(int waitMsec, string url, string refer, out string httpUrl, ref TorveNix.TripleStr cookie)
		{
			// GETs url and follows redirects, up to 8 requests. httpUrl ends as the last URL
			// requested. If all 8 requests redirect, the eighth redirect response itself is
			// returned.
			string					chk		= "[get_mailPage][" + _user + "][" + url + "]";

			log(chk + KjString.str_Enter);
			// Waits waitMsec before the first request. Callers pass 0 or 250.
			System.Threading.Thread.Sleep(waitMsec);

			httpUrl					= url;
			// A null cookie is replaced with an empty store, so callers holding a null get a
			// usable store back.
			if (cookie == null)
				cookie				= new TripleStr(0);		// Cookie初期化
				

			HttpAccess				acc = null;
			int						i;

			for (i = 0; i < 8; ++i)
			{
				// access
				if (KjString.isNOZLS(httpUrl))
					return null;

				if (_f1.DebugNow)
					log(chk + "[i=" + i + "] url=" + httpUrl + " refer=" + refer);

				acc			= new HttpAccess(UserAgent, httpUrl, refer, false, _mother.F1.Colors.WorkDir);
				acc.log		= _log;
				acc.minimumWaitMsec = 40000;
				string		httpServer;
				int			httpPort;
				bool		need_proxy;
				_f1.PROXY.getServer(httpUrl, out httpServer, out httpPort, out need_proxy);
				if (!acc.init_getHeader(httpServer, httpPort, _f1.PROXY.AbsoluteURI, false))		// HttpAccess生成(GET)
					return null;

				acc.setCookie(cookie, httpUrl);						// Cookieの付与(入力)

				if (!acc.getWebPage(30, i, need_proxy))
				{
					if (_f1.DebugNow)
						eLog(chk + " acc.getWebPage() returned false");
					return null;					// 100 または タイムアウト
				}
				acc.receivedCookies(ref cookie);					// Cookieの取り出し(出力)

				// Check redirect
				string	nextUrl;
				if ((nextUrl = acc.isRelocated(3)) == null)
					break;

				// Any non-null redirect is taken, even an empty one. An empty URL then makes the
				// next pass return null.
				httpUrl		= nextUrl;
				if (_f1.DebugNow)
					log(chk + "[i=" + i + "] 転送, 次=" + httpUrl);
			}

			return acc;
		}

		/// <summary>
		/// srcPageの id="updateStatusForm" のフォームをPOSTし、その応答を返す。
		/// </summary>
		private HttpAccess post_jpconsentUseOldversion(int waitMsec, string srcPage, string refer,
			out string httpUrl, ref TorveNix.TripleStr cookie)
		{
			// Posts the updateStatusForm form with newStatus set to "1" and returns the final
			// response, or null.
			string					chk = "[post_jpconsentUseOldversion]";
			log(chk + KjString.str_Enter);
			System.Threading.Thread.Sleep(waitMsec);


			// httpUrl is set to refer at once, so even an early null return leaves the caller's
			// URL at its old value.
			httpUrl						= refer;

			string					markStr;

			// フォームの位置
			markStr						= "updateStatusForm";
			int			fTag			= webPageFormParams.findFormByAttribute(srcPage, "id", markStr);
			if (fTag < 0)
			{
				eLog(chk + " id=" + markStr + " NotFound");
				return null;
			}

			var wpFrm					= new webPageFormParams(srcPage, fTag, _log);

			wpFrm.setParam("newStatus", true, "1", false);

			markStr						= wpFrm.get_postData_urlencoded("UTF-8");
			log(chk + " POST DATA:\r\n" + markStr);
			byte[]						postData = ByteConv.ToAscii(markStr);

			// Empty post data means the form could not be encoded, so nothing is sent.
			if (postData == null || postData.Length < 1)
			{
				eLog(chk + " FormError");
				return null;
			}

			// The form action is resolved against the referring page URL.
			httpUrl						= HttpAccess.createURL(refer, wpFrm.UrlAction);
			log(chk + " httpUrl=" + httpUrl);


			HttpAccess					acc = null;
			bool						postFlag = true;
			// Uses the same POST-then-GET redirect handling as the login loop, capped at 8
			// requests.
			for (int i = 0; i < 8; ++i)
			{
				// Access
				if (KjString.isNOZLS(httpUrl))
					return null;

				acc					= new HttpAccess(UserAgent, httpUrl, refer, false, _mother.F1.Colors.WorkDir);
				acc.log				= _log;
				acc.minimumWaitMsec = 40000;

				string		httpServer;
				int			httpPort;
				bool		need_proxy;
				_f1.PROXY.getServer(httpUrl, out httpServer, out httpPort, out need_proxy);
				if (postFlag)
				{
					if (!acc.init_postHeader(httpServer, httpPort, _f1.PROXY.AbsoluteURI,
						"application/x-www-form-urlencoded", postData))
						return null;		// HttpAccess生成(POST)
				}
				else
				{
					if (!acc.init_getHeader(httpServer, httpPort, _f1.PROXY.AbsoluteURI, false))
						return null;		// HttpAccess生成(GET)
				}

				acc.setCookie(cookie, httpUrl);							// Cookieの付与(入力)
				if (!acc.getWebPage(30, i, need_proxy))
					return null;						// ページの取得
				acc.receivedCookies(ref cookie);						// Cookieの取り出し(出力)

				// Check redirect
				string		nextUrl;
				if ((nextUrl = acc.isRelocated(3)) == null)
					break;
				else if (nextUrl.Length > 0)
				{
					httpUrl			= nextUrl;
					postFlag		= false;			// 2011/7/25 1回目以降はGET
				}
			}

			return acc;
		}

		/// <summary>
		/// ログアウトするページの Url を求める
		/// </summary>
		private string getLogoutUrl(string pageSrc, string urlSrc)
		{
			KjString		strAll		= new KjString(pageSrc);
			const string	keywStr		= ">ログアウト</a>";

			int				keywPt		= strAll.indexOf_igC(0, keywStr);
			if (keywPt < 0)
				return "NG: NoMarker";

			int				fromTag		= strAll.lastIndexOf(keywPt, 0, "<a href=", false);
			if (fromTag < 0)
				return "NG: NoMarker";


			strAll.substring(fromTag, keywPt - fromTag, true);
			if (!strAll.Divide_igC("href=", null))
				return "NG: ? href=";


			strAll.useLatter();
			strAll.skipGet_oneWord(" \t", false, null, true);
			
			return HttpAccess.createURL(urlSrc, strAll.String);
		}

		/// <summary>
		/// Cuts the folder page down to the mail list and inserts the latest message text. Writes a
		/// summary file and returns its path, "NotChanged:", null, or the result of checkNewMail2.
		/// </summary>
		private string get_mailTable(string src, string baseUrl, string cachedFile, ref TorveNix.TripleStr cookie)
		{
			int			i;
			string		chk				= "[get_mailTable][" + _user + "]";
			
			log(chk + KjString.str_Enter);

			if (_f1.DebugNow)
			{
				TorveNix.KjLog	f = new TorveNix.KjLog(_f1.WorkDir + @"\" + chk + "[DEBUG]1.htm", false);
				f.writeText_openAfresh(null, false);
				f.writeText_one(src);
				f.Close();

				log(chk + " 'src' is: " + f.FileName);
			}


			KjString		strAll		= new KjString(src);

			// 一覧の目印を探す
			string			markStr		= "選択したメールを移動";
			// The move-selected-mail control text marks the list page.
			int				markTag		= strAll.indexOf(markStr);

			string			body;
			if (markTag < 0)
			{
				// Double check "No New Mail", ...
				markStr				= ">受信箱フォルダにメールはありません。</";
				// An empty-inbox message found at a position above 0 produces a fixed summary
				// instead of a list.
				if ((markTag = strAll.indexOf(markStr)) > 0)
				{
					body			= create_MailTable("受信箱フォルダにメールはありません。");
					log(chk + " Wrote " + body);
					if (KjFile.isSameContents(body, cachedFile))
					{
						log(chk + " List NotChanged:");
						// When unchanged, the new file is renamed onto the cached path before
						// "NotChanged:" is returned.
						KjFile.Rename(body, cachedFile, true);
						return "NotChanged:";
					}
					else
						return body;
				}


				// If the compose element is missing too, the page is saved and handed to
				// checkNewMail2. If it is present, list extraction goes on without the list
				// marker.
				markStr				= "id=\"global_compose_top\"";
				if ((markTag = strAll.indexOf(markStr)) < 0)
				{
					// メールの確認ボタンは存在するが、ここからでは押せない階層にいるのだろう。
					TorveNix.KjLog		f = new TorveNix.KjLog(_f1.WorkDir + @"\" + chk + "keyw NotFound.htm", false);
					f.writeText_openAfresh(null, false);
					f.writeText_one(src);
					f.Close();
					eLog(chk + " NotFound " + markStr + " : " + f.FileName);

					return checkNewMail2(src, cachedFile);
				}
			}

			// Refreshの無効化
			strAll.ReplaceAll_igC("HTTP-EQUIV=Refresh", "PTTH-VIUQE=hserfeR");

			// <script>...</script>を大量に消去
			for (i = 0; i < 512; ++i)
			{
				// The meta refresh was reversed just above so the saved file cannot redirect.
				// Script and noscript elements are then deleted one per pass, at most 512 each,
				// until none remain.
				if (!strAll.Xml_delElement("script", 0))
					break;
			}
			for (i = 0; i < 512; ++i)
			{
				if (!strAll.Xml_delElement("noscript", 0))
					break;
			}
			
			if (_f1.DebugNow)
			{
				TorveNix.KjLog	f = new TorveNix.KjLog(_f1.WorkDir + @"\" + chk + "[DEBUG]2.htm", false);
				f.writeText_openAfresh(null, false);
				f.writeText_one(strAll.String);
				f.Close();

				log(chk + " delete script: " + f.FileName);
			}


			// html/body/div/#yui-main を取得する
			SSSutil		fmVals;
			int			Pt;

			// Finds div id yui-main. The text is cut to start there, and getTagInner then keeps
			// only that div's inner content.
			Pt	= webPageFormParams.findTagByAttribute_debug(strAll.String, 0, "<div", "id", "yui-main", TorveNix.StringUtil.cmpMode.IGNORECASE | TorveNix.StringUtil.cmpMode.NOTHING_WHEN_ZLS, out fmVals, _log);
			if (Pt < 0)
			{
				eLog(chk + " yui-main NotFound (" + Pt + ") :" + KjString.CrLf + strAll.String);
				return null;
			}
			strAll.substring(Pt, true);

			int		s, e;
			string	s2		= webPageFormParams.getTagInner(strAll.String, 0, "div", out s, out e);
			if (string.IsNullOrEmpty(s2))
				log(chk + " div get error:" + KjString.CrLf + strAll.String);
			strAll.String		= s2;


			// #container を取得する
			Pt	= webPageFormParams.findTagByAttribute_debug(strAll.String, 0, "<div", "id", "container", TorveNix.StringUtil.cmpMode.IGNORECASE | TorveNix.StringUtil.cmpMode.NOTHING_WHEN_ZLS, out fmVals, _log);
			// Narrows the same way to div id container inside yui-main. If it is missing, the page
			// is saved and null is returned.
			if (Pt < 0)
			{
				TorveNix.KjLog		f = new TorveNix.KjLog(_f1.WorkDir + @"\" + chk + "container NotFound.htm", false);
				f.writeText_openAfresh(null, false);
				f.writeText_one(src);
				f.Close();
				eLog(chk + " container NotFound (" + Pt + ") : " + f.FileName);
				return null;
			}
			strAll.substring(Pt, true);

			s2		= webPageFormParams.getTagInner(strAll.String, 0, "div", out s, out e);
			if (string.IsNullOrEmpty(s2))
				log(chk + " div get error:" + KjString.CrLf + strAll.String);
			strAll.String		= s2;


			if (_f1.DebugNow)
			{
				TorveNix.KjLog	f = new TorveNix.KjLog(_f1.WorkDir + @"\" + chk + "[DEBUG]3.htm", false);
				f.writeText_openAfresh(null, false);
				f.writeText_one(strAll.String);
				f.Close();

				log(chk + " got \"yui-main\": " + f.FileName);
			}


			// <input type="checkbox" ... />
			string str1;
			// Removes checkbox inputs one at a time until deleteTag returns null.
			while ((str1 = webPageFormParams.deleteTag(strAll.String, 0, "input", "type", "checkbox",
				TorveNix.StringUtil.cmpMode.IGNORECASE | TorveNix.StringUtil.cmpMode.NOTHING_WHEN_ZLS)) != null)
			{
				strAll.String		= str1;
			}


			if (_f1.DebugNow)
			{
				TorveNix.KjLog		f = new TorveNix.KjLog(_f1.WorkDir + @"\" + chk + "[DEBUG]4.htm", false);
				f.writeText_openAfresh(null, false);
				f.writeText_one(strAll.String);
				f.Close();

				log(chk + " got \"yui-main\": " + f.FileName);
			}


			// 最新メールの表示を取得する
			string		str_LatestMail		= get_latestMail(strAll.String, baseUrl, ref cookie);
			// 2012/2/21 重複確認
			if (_mother.LatestMessUnchanged(3, _user, str_LatestMail))
				return "NotChanged:";


			// <a...>...</a>を破壊 (辞典作成が目的ならば、ここで消してしまうのは損なのだが、仕方ない)
			while ((str1 = webPageFormParams.deleteTag(strAll.String, 0, "a", null, null,
				TorveNix.StringUtil.cmpMode.IGNORECASE)) != null)
			{
				// Anchors are stripped only after get_latestMail has read the first showMessage
				// link, which it needs to fetch the message. LatestMessUnchanged has already
				// returned "NotChanged:" when that text is the same as before.
				strAll.String		= str1;
			}

			// 最新メールの挿入
			string		searchStr	= "</a></h2></div></td>";
			// The latest mail goes before the closing marker. For example,
			// "X</a></h2></div></td>Y" becomes "X", CRLF, the span with the latest mail, CRLF,
			// then "</a></h2></div></td>Y". If the marker is missing, nothing is inserted.
			if (strAll.Divide(searchStr, null))
			{
				strAll.String		= strAll.DivFormer + KjString.CrLf +
					"<span style=\"font-size:10px;\">" + str_LatestMail + "</span>" + KjString.CrLf +
					searchStr + strAll.DivLatter;
			}


			// ヘッダーとフッタ
			body					= create_MailTable(strAll.String);
			log(chk + " Wrote " + body);
			
			if (KjFile.isSameContents(body, cachedFile))
			{
				log(chk + " List NotChanged:");
				KjFile.Rename(body, cachedFile, true);
				return "NotChanged:";
			}
			return body;
		}
		
		// ネットワークにアクセスしないXHTMLメッセージ
		private string create_MailTable(string msg)
		{
			// Writes a temp file in WorkDir with prefix wB and extension tmp. It holds the
			// manager's common header, a link block, msg with no trailing newline, and the closing
			// tags. Returns the file path, or null if any step throws.
			string			chk = "[create_MailTable]";

			try
			{
				TorveNix.KjLog	hf2		= new TorveNix.KjLog(_f1.WorkDir, "wB", 0, "tmp");
				hf2.writeText_openAfresh(null, false);

				hf2.writeText_one(_mother.getCommonHeader(_id, _user));
				hf2.writeText_one("<div align=\"center\"><span class=\"Nor\">");
				hf2.writeText_one("<br /><div align=\"left\"><a style=\"color:#000000\" href=\"http://www.yahoo.co.jp/r/ma\"><b>Yahoo! Mail</b> (http://www.yahoo.co.jp/r/ma)</a><br /></div>");
				hf2.writeText_one("<br />");
				hf2.writeText_noCRLF(msg);
				hf2.writeText_one("</span></div>");
				hf2.writeText_one("</body></html>");


				hf2.Close();

				log(chk + " Wrote " + hf2.FileName);
				return hf2.FileName;
			}
			catch
			{
				return null;
			}
		}

		private string checkNewMail2(string src, string cachedFile)
		{
			// Accepts only a page containing the no-messages-in-inbox text; anything else returns
			// null. Writes the same layout as create_MailTable, but in UTF-8 and with no exception
			// handling.
			string chk = "[checkNewMail2]";
			
			KjString		all	= new KjString(src);


			string strkeyw		= "受信箱フォルダにメッセージはありません";
			{
				int		qt		= all.indexOf(strkeyw);
				if (qt < 0)
				{
					eLog(chk + " NotFound: " + strkeyw + "\r\n" + src);
					return null;
				}
			}


			TorveNix.KjLog		hf2 = new TorveNix.KjLog(_f1.WorkDir, "wB", 0, "tmp");
			hf2.writeText_openAfresh("UTF-8", false);

			hf2.writeText_one(_mother.getCommonHeader(_id, _user));
			hf2.writeText_one("<div align=\"center\"><span class=\"Nor\">\r\n");
			hf2.writeText_one("<br /><div align=\"left\"><a style=\"color:#000000\" href=\"http://www.yahoo.co.jp/r/ma\"><b>Yahoo! Mail</b> (http://www.yahoo.co.jp/r/ma)</a><br /></div>\r\n");
			hf2.writeText_one("<br />\r\n");
			hf2.writeText_noCRLF(strkeyw);
			hf2.writeText_one("</span></div>");
			hf2.writeText_one("</body></html>");
			
			hf2.Close();
			log(chk + " Wrote " + hf2.FileName);

			// A matching cached file gets replaced by the new one, and "NotChanged:" is returned
			// instead of a path.
			if (KjFile.isSameContents(hf2.FileName, cachedFile))
			{
				KjFile.Rename(hf2.FileName, cachedFile, true);
				return "NotChanged:";
			}
			return hf2.FileName;
		}

		// 最新メールの表示を取得する
		private string get_latestMail(string page, string baseUrl, ref TorveNix.TripleStr cookie)
		{
			// Returns the inner content of the plainMail div from the first message linked by a
			// showMessage href. Returns null when the link, page or div is missing, or when
			// anything throws.
			const string	chk		= "[get_latestMail]";

			try
			{
				log(chk + KjString.str_Enter);


				SSSutil	lRefs;
				int		s		= webPageFormParams.findTagByAttribute(page, 0, "<a",
					"href", "showMessage?", TorveNix.StringUtil.cmpMode.IGNORECASE, out lRefs);
				if (s < 0)
					return null;


				string	lHref	= lRefs.getV1_nMssC("href");
				// The href is resolved against the folder page URL, which is also the referer for
				// the fetch.
				string	mailURL	= HttpAccess.createURL(baseUrl, lHref);
				log(chk + " url=" + mailURL);


				string	refer2;
				// Goes through get_mailPage, so cookies from the message page update the shared
				// store.
				var		acc		= get_mailPage(0, mailURL, baseUrl, out refer2, ref cookie);
				if (acc == null)
					return null;

				if (_f1.DebugNow)
				{
					// Debug only: saves the raw message page to the work directory.
					TorveNix.KjLog	f = new TorveNix.KjLog(_f1.WorkDir, "yahooMail_lastMail", 0, "htm");
					acc.get_recvBinary(f.FileName);
				}


				int		plainTag	= webPageFormParams.findTagByAttribute(acc.PageTextBody, 0, "<div",
					"class", "plainMail", TorveNix.StringUtil.cmpMode.IGNORECASE | TorveNix.StringUtil.cmpMode.NOTHING_WHEN_ZLS, out lRefs);
				if (plainTag < 0)
					return null;

				int e;
				// s is reused here only as an out parameter. The inner div text is what gets
				// inserted into the summary.
				string s2	= webPageFormParams.getTagInner(acc.PageTextBody, plainTag, "div", out s, out e);
				log(chk + " plainMail=" + s2);
				

				log(chk + KjString.str_End);
				return s2;
			}
			catch (Exception te)
			{
				eLog(chk + te.ToString());
				return null;
			}
		}
	}
}
