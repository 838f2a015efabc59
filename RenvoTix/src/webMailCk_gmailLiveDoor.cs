/*
 * Checks a LiveDoor-hosted Gmail inbox by scraping its web pages with HttpAccess. exec calls
 * getWebPage, which calls get_initialPage. That method logs in through the livedoor_id and
 * password form, then steps past the confirmation, skip and acs pages until the plain HTML inbox
 * is reached. getMailTable cuts the inbox table out of that page, fetches the newest message and
 * compares it with the stored one through webMailManager. Only changed content is written to an
 * HTML file and announced. The shared _cookie jar is loaded from a per-user file and updated by
 * every request. The file is saved after a successful login and deleted after failures.
 */
using System;
using System.Threading;
using System.Windows.Forms;

using TorveNix;
using KjTcpIp;

using AyumipizKwsk;

namespace RenvoTix
{
	/// <summary>
	/// webMailで、特にCookieを使うタイプの処理。
	/// </summary>
	internal class webMailCk_gmailLiveDoor
	{
		/// <summary>
		/// Supplies the form, info-file paths, change detection, content compaction and the
		/// new-mail notice.
		/// </summary>
		private webMailManager _mother;
		/// <summary>
		/// One jar for the whole login chain. Each request sends it with setCookie and refreshes it
		/// with receivedCookies, so the steps must run in order.
		/// </summary>
		TripleStr _cookie;
		private Form1 _f1;
		private string _id, _user, _passw;

		private TorveNix.DbgLog _log;
		private bool _debug;

		// LogControl関数
		//----------------------------------
		private void log(string str)
		{ if (_log == null) return; _log.wLog("[webMailCk_gmailLiveDoor]" + str); }

		private void eLog(string str)
		{ if (_log == null) return; _log.wLog("[!][webMailCk_gmailLiveDoor]" + str); }
		//----------------------------------
		// 処理本体


		//----------------------------------
		public webMailCk_gmailLiveDoor(webMailManager mother, string id, string user, string passw)
		{
			// The log comes from mother.F1, so the manager must already hold its form.
			_mother = mother;
			_f1 = _mother.F1;
			_id = id;
			_user = user;
			_passw = passw;

			_log = _f1.Log;
		}


		/// <summary>
		/// メールの取得
		/// </summary>
		/// <param name="popup"></param>
		/// <returns>1=成功 0 or 負=失敗</returns>
		public int exec(bool popup)
		{
			// Up to three attempts. A negative status (user break or error) or 1 returns at once,
			// and status 2 tries again with a fresh login. Three 2s in a row give 0.
			for (int tries = 0; tries < 3; tries++)
			{
				int stat = getWebPage(popup);
				if (stat < 0)
					return stat; //user break or error
				if (stat == 1) // OK
					return 1;
				// retry
			}
			return 0;
		}
		//-----------------------------------------------
		/// <summary>
		/// 必要であればpopupして、受信箱ページを取得し新着を確認する</summary>
		/// <returns>1=ok 負=回収失敗 2=再試行</returns>
		private int getWebPage(bool popUp)
		{
			// Returns 1 on success, -1 when the pages cannot be reached, and 2 when the inbox
			// table is missing.
			string fn = "[getWebPage][" + _user + "]";
			HttpAccess acc = null;
			log(fn + KjString.str_Enter + ", popUp="+popUp);

			int retry;
			string httpUrl = null;
			// Up to four logins. After each failure the saved cookie file is deleted, the jar is
			// emptied and the loop waits 500 ms. httpUrl ends as the final inbox URL.
			for (retry = 0; retry < 4; retry++)
			{
				acc = get_initialPage(out httpUrl);
                if (acc != null)
                    break;

                saveCookie(null);

                _cookie = new TripleStr(0);
                eLog(fn + "[" + retry + "] Access error");

                System.Threading.Thread.Sleep(500);
            }
            if (acc == null)
            {
                eLog(fn + " Access error (RetryOut)");
                return -1;
            }
            // The session reached the inbox, so its cookies are kept for the next check.
            saveCookie(_cookie); // 外に出てから成功している為、クッキーは保存

			// The same 8 is passed to LatestMessUnchanged in getMailTable.
			string filePath = _mother.InfFile(8, _user);
			string mTable = acc.PageTextBody;
			mTable = getMailTable(mTable, httpUrl);
		    // A missing inbox table suggests the session is not logged in. The cookie is dropped
		    // so that exec's next attempt logs in from scratch.
		    if (KjString.isEquals_igC(mTable, "NG:NoTable:"))
		    {
		        saveCookie(null);
		        _cookie = new TripleStr(0);
				log(fn + mTable);
		        return 2; // 未認証状態、再ログインして成功したらおそらく回復
		    }
			// Nothing new: only the info file's date is touched, and no notice is sent.
			if (KjString.isEquals_igC(mTable, "NotChanged:"))
			{
				_mother.updateFiledate(filePath);
				log(fn + mTable);
				return 1;
			}

			if (_f1.DebugNow)
			{
				log(fn + "Got MailTable:\r\n" + mTable);
			}

			// mTable now holds the rewritten inbox table with the newest message inserted.
			string tmpPath = saveNewMail(mTable);
			_mother.newMailNotice(tmpPath, filePath, popUp, _id, _user);
			return 1;
		}

		// ログインしてINBOXのページを得る
		private HttpAccess get_initialPage_loginIndex(out string httpUrl)
		{
			// Two redirect-following phases: first a GET of the login page, then a POST of the
			// login form. Returns the response after the last redirect, or null on any failure.
			string fn = "[get_initialPage_loginIndex]";
			httpUrl = null;
			try
			{
				log(fn + KjString.str_Enter);

				// LiveDoorは、gmail.livedoor.comでもmail.google.com/a/livedoor.comでも同じログイン・ページが取得出来、
				// かつそれぞれに固有のCookie が振られている模様。

                httpUrl = "http://mail.google.com/a/livedoor.com";
				string referer = "http://gmail.livedoor.com/";
				HttpAccess acc = null;
				int retry;
				// Redirect loop, repeated in every fetch below. Each round builds a new HttpAccess
				// with the proxy chosen for that URL, and null from isRelocated(3) ends it. A
				// non-empty value becomes the next URL, and an empty one repeats the same URL.
				// After 16 rounds the last response is used.
				for (retry = 0; retry < 16; retry++)
				{
					if (KjString.isNOZLS(httpUrl))
						return null;
					acc = new HttpAccess("Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US; rv:1.8.0.9) Gecko/20061206 Firefox/1.5.0.9", httpUrl, referer, false, _f1.Colors.WorkDir);
					acc.log = _log;
					acc.Header_AcceptLang = "en-us,en;q=0.5";
					acc.minimumWaitMsec = 40000;
					string proxyServer;
					int proxyPort;
					bool proxyUse;
					_f1.PROXY.getServer(httpUrl, out proxyServer, out proxyPort, out proxyUse);
                    if (!acc.init_getHeader(proxyServer, proxyPort, _f1.PROXY.AbsoluteURI, false))
                        return null;

                    acc.setCookie(_cookie, httpUrl);

					if (!acc.getWebPage(40, retry, proxyUse))
					    return null;

					acc.receivedCookies(ref _cookie);

					string relocated;
					if ((relocated = acc.isRelocated(3)) == null)
						break;
					else if (relocated.Length > 0)
						httpUrl = relocated;
				}
				// The final login-page URL serves as referer and as the base for the form action.
				referer = httpUrl;

				// Falls back to position 0 when no form named loginForm is found.
				int formPos = webPageFormParams.findFormByAttribute(acc.PageTextBody, "name", "loginForm");
				if (formPos < 0)
				{
					formPos = 0;
				}
				webPageFormParams form = new webPageFormParams(acc.PageTextBody, formPos, _log);
				KjString livedoor_id = new KjString(_user);
				if (livedoor_id.Divide("@", null))
					livedoor_id.useFormer();
				// If the field cannot be set, the page is saved under WorkDir for inspection and
				// the login is abandoned.
				if (!form.setParam("livedoor_id",
						webPageFormParams.setParamMode.PostOnly | webPageFormParams.setParamMode.CanCreate, 
						livedoor_id.String, false))
				{
					string filepath = _f1.Colors.WorkDir + @"\gmailLvError - livedoor_id NotFound " + KjString.FilenameCharsConvert(_user, 2) + ".html";
					acc.get_recvBinary(filepath);
					eLog(fn + " livedoor_id NotFound, See: " + filepath);
					return null;
				}
				form.setParam("password",
					webPageFormParams.setParamMode.PostOnly | webPageFormParams.setParamMode.CanCreate, 
					_passw, false);
				string post_str = form.get_postData_urlencoded("UTF-8");

				log(fn + " post_str.Length=" + post_str.Length);
				// A null result from ToAscii aborts the login.
				byte[] pData = ByteConv.ToAscii(post_str);
				if (pData == null)
					return null;

    			httpUrl = HttpAccess.createURL(referer, form.UrlAction);
                log(fn + " Let's login httpUrl=" + httpUrl + " refer=" + referer);

				acc = null;
				for (retry = 0; retry < 16; retry++)
				{
					if (KjString.isNOZLS(httpUrl))
						return null;
					acc = new HttpAccess("Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US; rv:1.8.0.9) Gecko/20061206 Firefox/1.5.0.9", httpUrl, referer, false, _f1.Colors.WorkDir);
					acc.log = _log;
					acc.Header_AcceptLang = "en-us,en;q=0.5";
					acc.minimumWaitMsec = 40000;
					string proxyServer;
					int proxyPort;
					bool proxyUse;
					_f1.PROXY.getServer(httpUrl, out proxyServer, out proxyPort, out proxyUse);
					// Only the first request carries the POST body. Redirects after the login are
					// followed with GETs.
					if (retry == 0)
					{
						if (!acc.init_postHeader(proxyServer, proxyPort, _f1.PROXY.AbsoluteURI, "application/x-www-form-urlencoded", pData))
							return null;
					}
					else
					{
						if (!acc.init_getHeader(proxyServer, proxyPort, _f1.PROXY.AbsoluteURI, false))
							return null;
					}

                    acc.setCookie(_cookie, httpUrl);
					if (!acc.getWebPage(40, retry, proxyUse))
					    return null;

                    acc.receivedCookies(ref _cookie);
				    
                    string relocated;
					if ((relocated = acc.isRelocated(3)) == null)
						break;
					else if (relocated.Length > 0)
						httpUrl = relocated;
				}

				if (_f1.DebugNow)
				{
					string filepath = _f1.Colors.WorkDir + @"\gmailLvDebug-Login " +
						KjString.FilenameCharsConvert(_user, 2) + ".html";
					acc.get_recvBinary(filepath);
					log(fn + "[DUBEG] See: " + filepath);
				}

				log(fn + KjString.str_End);
				return acc;
			}
			catch (Exception ex)
			{
				eLog(fn + ex.ToString());
				return null;
			}
		}

		
		// 確認ページ・取次ぎフォームを越えてINBOXのページを得る
		private HttpAccess get_initialPage_acs(HttpAccess acc, ref string httpUrl, out string ui_zy)
		{
			// Steps from the post-login page to the inbox. It may call /gmail/go, then follow an a
			// class="skip" link, then either follow a ui=html&zy= link or submit the acsForm.
			// httpUrl is updated by ref to the last URL requested.
			string fn = "[get_initialPage_acs]";
			ui_zy = null;

			log(fn + KjString.str_Enter);

			// Found only past position 0. The shortcut URL is requested directly, skipping the
			// mail-confirmation page.
			if (acc.PageTextBody.IndexOf(@"/gmail/go""", StringComparison.Ordinal) > 0)
			{
				// これ、 http://member.livedoor.com/gmail/go を叩いてる。「メールの確認」をスキップ
				acc = null;
				string refer = httpUrl;
				httpUrl = "http://member.livedoor.com/gmail/go";
				log(fn + " httpUrl=" + httpUrl + " refer=" + refer);
			
				int retry; // レディレクト
				for (retry = 0; retry < 16; retry++)
				{
					if (KjString.isNOZLS(httpUrl))
						return null;

					acc = new HttpAccess("Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US; rv:1.8.0.9) Gecko/20061206 Firefox/1.5.0.9", httpUrl, refer, false, _f1.Colors.WorkDir);
					acc.log = _log;
					acc.Header_AcceptLang = "en-us,en;q=0.5";
					acc.minimumWaitMsec = 40000;
					string proxyServer;
					int proxyPort;
					bool proxyUse;
					_f1.PROXY.getServer(httpUrl, out proxyServer, out proxyPort, out proxyUse);
				    if (!acc.init_getHeader(proxyServer, proxyPort, _f1.PROXY.AbsoluteURI, false))
				        return null;

				    acc.setCookie(_cookie, httpUrl);
                    
					if (!acc.getWebPage(40, retry, proxyUse))
				        return null;

                    acc.receivedCookies(ref _cookie);

					string relocated;
					if ((relocated = acc.isRelocated(3)) == null)
						break;
					else if (relocated.Length > 0)
						httpUrl = relocated;
				}

				log(fn + " skipped mail confirmation");
			}

			SSSutil aTag;
			// A link of class "skip" with a non-empty href is followed the same way.
			int sp1 = webPageFormParams.findTagByAttribute(acc.PageTextBody, 0, "<a", "class", "skip", StringUtil.cmpMode.MgCase, out aTag);
			string href1 = null;
			if (sp1 >= 0)
			{
				href1 = aTag.getV1_nMigC("href");
				if (!String.IsNullOrEmpty(href1))
				{
					string refer = httpUrl;
					httpUrl = href1;
					acc = null;
					log(fn + " getting... httpUrl=" + httpUrl + " refer=" + refer);

					int retry; // レディレクト
					for (retry = 0; retry < 16; retry++)
					{
						if (KjString.isNOZLS(httpUrl))
							return null;

						acc = new HttpAccess("Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US; rv:1.8.0.9) Gecko/20061206 Firefox/1.5.0.9", httpUrl, refer, false, _f1.Colors.WorkDir);
						acc.log = _log;
						acc.Header_AcceptLang = "en-us,en;q=0.5";
						acc.minimumWaitMsec = 40000;
						string proxyServer;
						int proxyPort;
						bool proxyUse;
						_f1.PROXY.getServer(httpUrl, out proxyServer, out proxyPort, out proxyUse);
						if (!acc.init_getHeader(proxyServer, proxyPort, _f1.PROXY.AbsoluteURI, false))
							return null;

					    acc.setCookie(_cookie, httpUrl);
					    if (!acc.getWebPage(40, retry, proxyUse))
							 return null;

                        acc.receivedCookies(ref _cookie);

						string relocated;
						if ((relocated = acc.isRelocated(3)) == null)
							break;
						else if (relocated.Length > 0)
							httpUrl = relocated;
					}
					log(fn + " skipped mail confirmation (type2)");
				}
			}

			int acsForm = webPageFormParams.findFormByAttribute(acc.PageTextBody, "id", "acsForm");
			// No acsForm: the page is either the basic inbox or a link to it.
			if (acsForm < 0)
			{
				// A zy=n link marks the basic page itself, which is returned without another
				// request.
				if (acc.PageTextBody.IndexOf("<a href=\"?ui=html&zy=n\">") > 0)
				{
					ui_zy = "?ui=html&zy=n";
					return acc; // 基本ページがここ
				}
				if (acc.PageTextBody.IndexOf("href=\"?ui=html&zy=d") > 0)
					ui_zy = "?ui=html&zy=d";
				// When both zy=d and zy=e links exist, zy=e wins because it is checked last.
				if (acc.PageTextBody.IndexOf("href=\"?ui=html&zy=e") > 0)
					ui_zy = "?ui=html&zy=e";
				if (ui_zy != null)
				{
					httpUrl = HttpAccess.createURL(httpUrl, ui_zy);
					log(fn + " httpUrl=" + httpUrl);
		
					acc = null;
					string refer = httpUrl;
					int retry; // レディレクト
					for (retry = 0; retry < 16; retry++)
					{
						if (KjString.isNOZLS(httpUrl))
							return null;
						acc = new HttpAccess("Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US; rv:1.8.0.9) Gecko/20061206 Firefox/1.5.0.9", httpUrl, refer, false, _f1.Colors.WorkDir);
						acc.log = _log;
						acc.Header_AcceptLang = "en-us,en;q=0.5";
						acc.minimumWaitMsec = 40000;
						string proxyServer;
						int proxyPort;
						bool proxyUse;
						_f1.PROXY.getServer(httpUrl, out proxyServer, out proxyPort, out proxyUse);
						if (!acc.init_getHeader(proxyServer, proxyPort, _f1.PROXY.AbsoluteURI, false))
							return null;

						acc.setCookie(_cookie, httpUrl);
                        if (!acc.getWebPage(40, retry, proxyUse))
							return null;

                        acc.receivedCookies(ref _cookie);

						string relocated;
						if ((relocated = acc.isRelocated(3)) == null)
							break;
						else if (relocated.Length > 0)
							httpUrl = relocated;
					}

					if (_debug)
					{
						KjLog debugLog = new KjLog(_f1.WorkDir, "gmailLvDebug get_initialPage_acs", 0, "html");
						acc.get_recvBinary(debugLog.FileName);
					}

					return acc;
				}

                // Neither form nor link: the page is saved to the desktop and null is returned.
                KjLog logOut = new KjLog(KjDir.DesktopDirectory, "gmailLvDebug-NoFormError", 0, "html");
                acc.get_recvBinary(logOut.FileName);

				eLog(fn + " acsForm NotFound, see " + logOut.FileName);

				return null;
			}

			// The acsForm fields are posted as found on the page, with nothing filled in.
			webPageFormParams form = new webPageFormParams(acc.PageTextBody, acsForm, _log);
			string post_str = form.get_postData_urlencoded("UTF-8");
			if (_debug)
			{
				log(fn + " acsForm PostData is:\r\n" + post_str);
			}

			string refer_ = httpUrl;
			httpUrl = HttpAccess.createURL(httpUrl, form.UrlAction);
			log(fn + " PostURL=" + httpUrl);
			log(fn + " refer=" + refer_);

			// On a failed conversion the page is saved under WorkDir with a time-stamped name.
			byte[] pData = ByteConv.ToAscii(post_str);
			if (pData == null)
			{
                eLog(fn + " pData is null, acsPostText is:\r\n" + post_str);

                string filepath = _f1.WorkDir + "\\LiveDoorGmailError " + KjTime.Now.ToString() + ".html";
                acc.get_recvBinary(filepath);
                
                eLog(fn + " See " + filepath);
                return null;
			}

			acc = null;
			int retry2; // レディレクト
			for (retry2 = 0; retry2 < 16; retry2++)
			{
				if (KjString.isNOZLS(httpUrl))
					return null;

				acc = new HttpAccess("Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US; rv:1.8.0.9) Gecko/20061206 Firefox/1.5.0.9", httpUrl, refer_, false, _f1.Colors.WorkDir);
				acc.log = _log;
				acc.Header_AcceptLang = "en-us,en;q=0.5";
				acc.minimumWaitMsec = 40000;
				string proxyServer;
				int proxyPort;
				bool proxyUse;
				_f1.PROXY.getServer(httpUrl, out proxyServer, out proxyPort, out proxyUse);
				// POST on the first round only, then GETs while redirected.
				if (retry2 == 0)
				{
					if (!acc.init_postHeader(proxyServer, proxyPort, _f1.PROXY.AbsoluteURI, "application/x-www-form-urlencoded", pData))
						return null;
				}
				else
				{
					if (!acc.init_getHeader(proxyServer, proxyPort, _f1.PROXY.AbsoluteURI, false))
						return null;
				}
				acc.setCookie(_cookie, httpUrl);
				if (!acc.getWebPage(40, retry2, proxyUse))
					return null;

                acc.receivedCookies(ref _cookie);

				string relocated;
				if ((relocated = acc.isRelocated(3)) == null)
					break;
				else if (relocated.Length > 0)
					httpUrl = relocated;
			}

			log(fn + KjString.str_End);
			return acc;
		}

		private HttpAccess get_initialPage(out string lastUrl)
		{
			// Loads the saved jar, logs in, then passes the acs step once or twice. Any failure
			// deletes the cookie file and returns null. lastUrl ends as the URL of the returned
			// page.
			string fn = "[get_initialPage]";
			log(fn + KjString.str_Enter);

			// cookie読込み
			_cookie = loadCookie();
            if (_cookie != null)
            {
                _cookie.Log = _log;
                _cookie.dump();
            }

			HttpAccess acc = get_initialPage_loginIndex(out lastUrl);
			if (acc == null)
			{
				eLog(fn + "? get_initialPage_loginIndex()");
				saveCookie(null);
				return null;
			}
			if (_debug)
			{
				KjLog debugLog = new KjLog(_f1.WorkDir, "gmailLvDebug-1", 0, "html");
				acc.get_recvBinary(debugLog.FileName);
			}

			//
			// アナウンスメント取次ぎ
			//
			string formData;
			acc = get_initialPage_acs(acc, ref lastUrl, out formData);
			if (acc == null)
			{
				eLog(fn + "? get_initialPage_acs() returned null");
				saveCookie(null);
				return null;
			}
			if (_debug)
			{
				KjLog debugLog = new KjLog(_f1.WorkDir, "gmailLvDebug-2", 0, "html");
				acc.get_recvBinary(debugLog.FileName);
			}

            //----------------------------------------
            HttpAccess.setCookieManually(ref _cookie, "TZ", 
                    _mother.F1.Util.TimezoneOffset.ToString(), ".google.com", "/");
            // A page still linking to zy=e runs the acs step a second time. This time the TZ
            // cookie set just above is in the jar.
            if (acc.PageTextBody.IndexOf("href=\"?ui=html&zy=e\">") > 0)
			{
				acc = get_initialPage_acs(acc, ref lastUrl, out formData);
				if (acc == null)
				{
					eLog(fn + "? get_initialPage_acs() 2nd call, returned null");
					saveCookie(null);
					return null;
				}
			}
			if (_debug)
			{
				KjLog debugLog = new KjLog(_f1.WorkDir, "gmailLvDebug-3", 0, "html");
				acc.get_recvBinary(debugLog.FileName);
			}

			return acc;
		}
		//

		private string get_baseUrl(string page)
		{
			try
			{
				int basePos = page.IndexOf("<base ");
				if (basePos < 0)
					basePos = 0;
				int startPos = page.IndexOf(@"href=""", basePos, StringComparison.OrdinalIgnoreCase);
				if (startPos < 0)
					return null;
				startPos += @"href=""".Length;

				int endPos = page.IndexOf('"', startPos);
				if (endPos < 0)
					return null;
				string baseUrl = page.Substring(startPos, endPos - startPos);
				if (baseUrl.Length < 1)
					return null;
				return baseUrl;
			}
			catch
			{
			}
			return null;
		}

		/// <summary>
		/// 指示ページをgetする
		/// </summary>
		/// <param name="url"></param>
		/// <param name="refer"></param>
		/// <param name="httpUrl"></param>
		/// <returns></returns>
		private HttpAccess getPage(string url, string refer, out string httpUrl)
		{
			// A GET with the redirect loop. httpUrl returns the URL that was finally loaded.
			string fn = "[getPage][" + url + "]";
			log(fn + KjString.str_Enter);
			httpUrl = url;

			HttpAccess acc = null;
			int retry;
			for (retry = 0; retry < 16; retry++)
			{
				if (KjString.isNOZLS(httpUrl))
					return null;
				acc = new HttpAccess("Mozilla/5.0 (Windows; U; Windows NT 5.1; en-US; rv:1.8.0.9) Gecko/20061206 Firefox/1.5.0.9", httpUrl, refer, false, _f1.Colors.WorkDir);
				acc.log = _log;
				acc.Header_AcceptLang = "en-us,en;q=0.5";
				acc.minimumWaitMsec = 40000;
				string proxyServer;
				int proxyPort;
				bool proxyUse;
				_f1.PROXY.getServer(httpUrl, out proxyServer, out proxyPort, out proxyUse);
				if (!acc.init_getHeader(proxyServer, proxyPort, _f1.PROXY.AbsoluteURI, false))
					return null;

                acc.setCookie(_cookie, httpUrl);
				if (!acc.getWebPage(40, retry, proxyUse))
				    return null;

                acc.receivedCookies(ref _cookie);

				string relocated;
				if ((relocated = acc.isRelocated(3)) == null)
					break;
				else if (relocated.Length > 0)
					httpUrl = relocated;
			}

			return acc;
		}
		//

		/// <summary>
		/// そっこーWeb ページ全文字列を、書き込んでそのページを間借りしてしまう
		/// </summary>
		/// <param name="src"></param>
		/// <returns></returns>
		private string saveNewMail(string src)
		{
			// Renaming href= to ferh= keeps the copied links from being followed in the written
			// page.
			src = src.Replace("href=", "ferh=");

			KjLog mailFile = new KjLog(_f1.WorkDir, "wB", 0, "tmp");
			// Returns null when the temp file cannot be opened. Otherwise the file holds the
			// manager's header, a title link and src, and its name is returned.
			if (!mailFile.writeText_openAfresh("UTF-8", false))
				return null;

			mailFile.writeText_one(_mother.getCommonHeader(_id, _user));

			mailFile.writeText_one("<div align=\"center\"><span class=\"Nor\">\r\n");
			mailFile.writeText_one("<br /><div align=\"left\"><a style=\"color:#000000\" href=\"http://www.livedoor.com/r/user_mail/\"><b>LiveDoor Gmail</b> (http://www.livedoor.com/r/user_mail/)</a><br /></div>\r\n");
			mailFile.writeText_one("<br />\r\n");
			mailFile.writeText_noCRLF(src);
			mailFile.writeText_one("</span></div>");
			mailFile.writeText_one("</body></html>");

			mailFile.Close();
			if (_f1.DebugNow)
			{
				string fn = "[saveNewMail][" + _user + "]";
				log(fn + " Wrote " + mailFile.FileName);
			}
			return mailFile.FileName;
		}
		//------------------------------------

		/// <summary>
		/// cookieデータの取得
		/// </summary>
		private TripleStr loadCookie()
		{
			// Path is BaseDir\webMail\wM8_<user>.eikooc, with bad filename characters in the user
			// replaced by "_". Returns null when the folder check fails.
			string wmDir = _f1.BaseDir + @"\webMail";
			if (!KjDir.Exists(wmDir, true))
				return null;
			KjString savePath = new KjString("wM8_" + _user);
			savePath.swap_chars(KjString.FilenameCharsBad, "_", true);
			savePath.String = wmDir + @"\" + savePath.String + ".eikooc";

			return HttpAccess.loadCookie(savePath.String, 900);
		}

		private void saveCookie(TripleStr cookie)
		{
			// Uses the same path as loadCookie. A null cookie deletes the file instead of writing
			// it.
			string wmDir = _f1.BaseDir + @"\webMail";
			if (!KjDir.Exists(wmDir, true))
				return;
			KjString savePath = new KjString("wM8_" + _user);
			savePath.swap_chars(KjString.FilenameCharsBad, "_", true);
			savePath.String = wmDir + @"\" + savePath.String + ".eikooc";
			if (cookie == null)
			{
				KjFile.Delete(savePath.String);
				return;
			}
			HttpAccess.saveCookie(cookie, savePath.String);
		}
		//------------------------------------

		// サーバーから Web ページをつかんだら...に指定されている部分を取出し
		private string getMailTable(string webPage, string webPageUrl)
		{
			// Returns "NG:NoTable:", "NotChanged:", the rebuilt table, or the whole page when the
			// table's end cannot be found or an exception occurs.
			string fn = "[getMailTable][" + _user + "]";
			try
			{
				log(fn + KjString.str_Enter + ", webPageUrl=" + webPageUrl);

				if (_f1.DebugNow)
				{
					KjLog pageFile = new KjLog(_f1.WorkDir, "liveDoorGmail_getMailTable", 0, "htm");
					pageFile.writeText_openAfresh("UTF-8", false);
					pageFile.writeText_noCRLF(webPage);
					pageFile.Close();
					log(fn + " Wrote " + pageFile.FileName);
				}

				// The inbox list is the table with class "th". Its absence is read upstream as
				// being logged out.
				int tStPos = webPageFormParams.findTagByAttribute(webPage, 0, "<table", "class", "th");
				if (tStPos < 0)
				{
					eLog(fn + " No class=th table in:\r\n" + webPage);
					return "NG:NoTable:";
				}

                int mTblStPos = webPage.IndexOf('>', tStPos);
                if (mTblStPos < 0)
                    return webPage;
                // Skipping past the opening tag's '>' drops the original table attributes, which
                // are replaced by class type1 at 95% width.
                mTblStPos++; // タグ部分から取り除く;

				// Takes the first </table> after the opening tag.
				int mTblEdPos = webPage.IndexOf("</table>", tStPos, StringComparison.OrdinalIgnoreCase);
				if (mTblEdPos < 0)
				{
					eLog(fn + " sPos=" + tStPos + ", No </table> in:\r\n" + webPage);
					return webPage;
				}
				mTblEdPos += "</table>".Length;

				if (_f1.DebugNow)
				{
					log(fn + " Got table:\r\n" + webPage.Substring(tStPos, mTblEdPos - tStPos));
				}
				string mTable = "<table class=\"type1\" width=\"95%\">" + webPage.Substring(mTblStPos, mTblEdPos - mTblStPos);

				// set <base url> to src="/..." part
				string baseUrl_h = baseUrlHost(webPage);
				mTable = mTable.Replace(" src=\"/", " src=\"http://" + baseUrl_h + "/");

				string latestMailHTML = getLatestMail(webPage, webPageUrl, mTable);
			    if (latestMailHTML == null)
			    {
			        log(fn + " NoMail");
			        // A placeholder still gives the change check a value to compare.
			        latestMailHTML = "No Mail";
			    }
				// The newest message is compared with the one stored for this user. A match means
				// no new mail.
				if (_mother.LatestMessUnchanged(8, _user, latestMailHTML))
				{
					log(fn + "NotChanged:");
					return "NotChanged:";
				}

				log(fn + " LatestMail:\r\n" + latestMailHTML);
				// 取れたら、差し込む。
				insertMailContents(ref mTable, latestMailHTML);

				return mTable;
			}
			catch (Exception ex)
			{
				eLog(fn + ex.ToString());
			}
			return webPage;
		}
		//-------------------------------------------------------

		private string baseUrlHost(string webPage)
		{
			string baseUrl = get_baseUrl(webPage);
			if (baseUrl == null) return null;

			KjString bUrl = new KjString(baseUrl);
			if (bUrl.Divide("://", null))
				bUrl.useLatter();
			return bUrl.substringUntil(0, "/?", null, true);
		}

		/// <summary>
		/// Inbox テーブル中実際のメール部分を得る
		/// </summary>
		/// <param name="webPage">Inbox のWeb ページ</param>
		/// <param name="webPageUrl">Inboxページに至るURL</param>
		/// <param name="tbl">Inbox中、テーブルの部分だけをパースし、クライアント書式に整形・簡単化したメールテーブル</param>
		/// <returns></returns>
		private string getLatestMail(string webPage, string webPageUrl, string tbl)
		{
			// Opens the first ?v= link in the table, keeps the message div and strips attachment
			// links. Returns the compacted HTML, or null if any step fails.
			string fn = "[getLatestMail][" + _user + "]";
			try
			{
				log(fn + KjString.str_Enter);

				int p1, p2;
				string href1;
				p1 = tbl.IndexOf(" href=\"?v=", StringComparison.OrdinalIgnoreCase);
				if (p1 < 0) return null;
				// Seven characters skip the space, href= and the quote, so href1 starts at "?v=".
				p1 += 7;
				p2 = tbl.IndexOf('"', p1);
				if (p2 < 0) return null;
				href1 = tbl.Substring(p1, p2 - p1);
				if (KjString.isNOZLS(href1)) return null;

				// The link is resolved against the base URL and fetched with the inbox URL as
				// referer.
				string baseUrl = get_baseUrl(webPage);
				href1 = HttpAccess.createURL(baseUrl, href1);
				string httpUrl;
				HttpAccess acc = getPage(href1, webPageUrl, out httpUrl);
				if (acc == null)
					return null;
				if (_f1.DebugNow)
				{
					KjLog pageFile = new KjLog(_f1.WorkDir, "livedoorGmail-Latestmail", 0, "html");
					acc.get_recvBinary(pageFile.FileName);
					log(fn + " wrote: " + pageFile.FileMidName);
				}

				webPage = acc.PageTextBody;

				// Narrows to the inside of div class="msg" when it is found. Otherwise the whole
				// page is kept.
				int htmlPos = webPageFormParams.findTagByAttribute(webPage, 0, "<div", "class", "msg");
				if (htmlPos >= 0)
				{

					int sStPos = webPage.IndexOf('>', htmlPos);
					if (sStPos >= 0)
						htmlPos = sStPos + 1;
					int sEdPos = webPageFormParams.findEndTag(webPage, htmlPos, "div");
					if (sEdPos >= 0)
					{
						webPage = webPage.Substring(htmlPos, sEdPos - htmlPos);
					}
				}
				TorveNix.KjString msgText = new KjString(webPage);

				// 添付(view=att)へのリンク <a>...</a> を除去
				p1 = 0;
				// Removes each a...a element whose start tag has view=att, rescanning from the
				// same spot. Other links are skipped by moving past their four-character closing
				// tag.
				while (true)
				{
					p1 = webPageFormParams.findStartTag(msgText.String, p1, "a", out href1);
					if (p1 < 0)
						break;
					p2 = webPageFormParams.findEndTag(msgText.String, p1 + href1.Length, "a");
					if (p2 < 0)
						break;
					if (KjString.indexOf_igC(href1, 0, "&?", "view=att", "&\">'") > 0)
					{
						href1 = msgText.substring(0, p1);
						string href2 = msgText.substring(p2 + 4);
						msgText.String = href1 + href2;
					}
					else
						p1 = p2 + 4;
				}

				_mother.compactContents(ref msgText);

				if (_f1.DebugNow)
				{
					log(fn + " Got:\r\n" + msgText.String);
				}
				return msgText.String;
			}
			catch
			{
			}
			return null;
		}
		//

		/// <summary>
		/// 受信メール一覧
		/// </summary>
		/// <param name="tbl"></param>
		/// <param name="mail"></param>
		/// <returns></returns>
		private bool insertMailContents(ref string tbl, string mail)
		{
			// Inserts two rows before the table's second tr: the message spanning three columns,
			// then a 20px spacer. The new rows therefore follow the first row. Returns false and
			// leaves tbl unchanged when fewer than two rows exist.
			try
			{
				int p1;
				p1 = KjString.indexOf_igC(tbl, 0, null, "<tr", " \t\r\n>");
				if (p1 < 0)
					return false;
				p1 = KjString.indexOf_igC(tbl, p1 + 3, null, "<tr", " \t\r\n>");
				if (p1 < 0)
					return false;
				string one, two;
				one = tbl.Substring(0, p1);
				two = tbl.Substring(p1);
				string mid;
				mid = "<tr><td>&nbsp;</td><td colspan=\"3\" class=\"lblueBack\">" + mail + "</td></tr>";
				mid += "<tr><td colspan=\"4\" height=\"20\">&nbsp;</td></tr>";
				tbl = one + mid + two;
				return true;
			}
			catch
			{
			}
			return false;
		}
	}
}
