/*
 * Talks to the service's web API for one account: it fetches that account's blocked users page by
 * page, turns them into display rows, and unblocks a user by screen name. get_blockingUsers calls
 * getXml_blockingUsers for page 0, 1, 2 and so on. It cuts each <user> element out of the XML and
 * stores it in a Hashtable keyed by screen name. The table is kept by the caller and passed by
 * ref. getNeta_blockingUsers then flattens that table into triples. The request methods retry only
 * on 5xx-style failures and report errors as strings starting with the NG prefix instead of
 * throwing.
 */
using System;
using System.Collections.Generic;	// for List
using System.Windows.Forms;

using KjTcpIp;
using TorveNix;
using KjFormClassNs;			// for "ColorPack"


namespace twitteryGirls {
	public class BlockingInfo {
		// Fields
		// =========================================== //
		private twGirlsForm				_f1;
		private TorveNix.DbgLog			_log;

		// ======================= Accessor ========================== //
		public TorveNix.DbgLog Log {
			get { return _log; } 
		}
		// ============= s-------------------------- //
		private void log(string mess) {
			if (_log == null) return;
			_log.wLog("[BlockingInfo]" + mess);
		}

		// ============= e-------------------------- //
		private void eLog(string str) {
			if (_log == null) return;
			_log.wLog("[!][BlockingInfo]" + str);
		}

		// へんすう
		// ================================================= //

		public BlockingInfo(twGirlsForm f1) {
			_f1  = f1;
			_log = f1.Log;
		}

		// ================================================= //
		private string getXml_blockingUsers(AccountContainer ac, int page) {
			string	 myName = "[getXml_blockingUsers][" + ac.LongName + "]";
			try {
				if (twGirlsForm.DebugNow)
					log( myName + KjString.str_Enter );
				oAuthTwit.oAuthTwitter tw = ac.get_oAuthTwitter();
				if (tw == null) {
					// Errors are returned as NG-prefixed strings, and callers test the prefix
					// instead of catching exceptions.
					return ( KjString.NG_PREFIX + " oAuthTwitter null");
				}
				int	statusCode = 0;
				string url    = "http://api.twitter.com/1/blocks/blocking.xml";
				string prms   = "page=" + page;
				string result = KjString.NG_PREFIX;

				// 正常に結果を得るまでループ
				for (int k=0 ; k < 6 ; k++) {
					// Retries only when the reply starts with NG_PREFIX followed by "5", a
					// server-side failure; any other reply, good or bad, ends the loop at once.
					result = tw.oAuthWebRequest( oAuthTwit.oAuthTwitter.Method.GET
							, url, prms, ref statusCode);
					if (result.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)	// NG応答
					 && result.StartsWith(KjString.NG_PREFIX+"5", StringComparison.Ordinal)	// 5??: サーバーがNG
							) {
						// 6回失敗すればあきらめる
						if (twGirlsForm.DebugNow)
							log( myName + "[" + k + "] tw.oAuthWebRequest() returned " + KjString.CrLf + result);
						// The wait grows by one second per try: 2 s after the first failure and 7
						// s after the sixth, up to 27 s in all.
						System.Threading.Thread.Sleep(2000 + k*1000);
						continue;
					}
					break;	// from for(;;)
				}
				if (result.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))	{// 取得失敗
					string uMsg1   = KjString.NG_PREFIX + ac.LongName + " blockingリストを取得できません。(blocks/blocking Error)";
					if (twGirlsForm.DebugNow) {
						uMsg1 += " [DEBUG] " + result;
					}
					_f1.showUserMessage_cft(null, uMsg1, false);
					return result;
				}

				else if (result.IndexOf("<h2>Twitter is over capacity.", StringComparison.OrdinalIgnoreCase) >= 0) {	// サーバ混雑の応答
					string uMsg1   = KjString.NG_PREFIX + ac.LongName + " サーバが混雑しています。(Twitter is over capacity.)";
					_f1.showUserMessage_cft(uMsg1, uMsg1, false);
					return uMsg1;
				}

				string uMsg   = ac.LongName + ": BlockList(" + ac.ScreenName + ") " + TorveNix.KjTime.convTicksToString(-1, "");
				_f1.showUserMessage_cft(null, uMsg, true);
				if (twGirlsForm.DebugNow)
					log( myName + KjString.str_End );
				return result;
			}
			catch (Exception e) {
				eLog( myName + e.ToString() );
				return KjString.NGEX_PREFIX + myName + e.ToString();
			}
		}

		// ================= s-------------------------- //
		public string get_blockingUsers(AccountContainer		ac
					, ref System.Collections.Hashtable		infoXml) {
			string myName = "[get_blockingUsers][" + ac.LongName + "]";
			try {
				if (twGirlsForm.DebugNow)
					log( myName + KjString.str_Enter );

				// Paging starts at 0, and the number grows after each good reply.
				int page = 0;
				// A caller may pass null and receive a new table, or pass a filled one so that new
				// users are added to it.
				if (infoXml == null)
					infoXml  = new System.Collections.Hashtable();
				bool alreadyHas = false;
				int ctr;
				do {
					KjString	result_xml = new KjString( getXml_blockingUsers(ac, page) );
					// The first failing page ends the whole fetch; users stored from earlier pages
					// stay in infoXml.
					if ( result_xml.StartsWith(KjString.NG_PREFIX)) {
						eLog( myName + " getXml_blockingUsers() returned " + result_xml.String );
						return result_xml.String;
					}
					page++;
					int pos=0;
					ctr=0;
					for (;;) {
						int ipos = result_xml.indexOf("<user>", pos);
						if (ipos < 0)	break;
						// Six is the length of "<user>", so ipos points at the element's inner
						// text; seven is skipped later for "</user>".
						ipos += 6;
						int iend = result_xml.indexOf("</user>", ipos);
						if (iend < 0)	break;
						int len1 = iend - ipos;

						KjString userData = new KjString(result_xml.substring( ipos, len1, false ));
						string scrName = _f1.getFromXml_scrname(userData, null);
						if (scrName != null) {
							if (twGirlsForm.DebugNow)	log( myName + "[page=" + page + "] @" + scrName + ":" + KjString.CrLf + userData.String);
							// 格納
							if (infoXml.Contains(scrName)) {
								alreadyHas = true;
								break;
							}
							try {
								infoXml[scrName] = userData.String;
							}
							catch {}
						}
						pos = iend + 7;
						// Counts every <user> element, including ones with no screen name, so a
						// page of only such elements still asks for the next page.
						ctr++;
					}
					if (twGirlsForm.DebugNow)	log( myName + "[page=" + page + "] count=" + ctr );
					
				} while	(ctr >= 1 && alreadyHas == false);

				if (twGirlsForm.DebugNow)
					log( myName + KjString.str_End );
				return KjString.OK_PREFIX;
			}
			catch (Exception e) {
				return KjString.NGEX_PREFIX + e.ToString();
			}
		}


		// ================= s-------------------------- //
		public string[] getNeta_blockingUsers(System.Collections.Hashtable infoXml) {
			string myName = "[get_blockingUsers]";
			try {
				if (twGirlsForm.DebugNow)
					log( myName + KjString.str_Enter );
				if (twGirlsForm.DebugNow)
					log( myName + " blockingCount=" + infoXml.Count );
				// An empty table gives null, not an empty array.
				if (infoXml.Count < 1)	return null;

				// Three slots per user, in the order display "name@screen", screen name,
				// description. For example, 2 users give 6 entries, and users follow Hashtable
				// order.
				string[] friends = new string[infoXml.Count * 3];
				int i=0;
				foreach (Object key in infoXml.Keys) {
					KjString z = new KjString( infoXml[key] as string );
					string nameFN = z.Xml_getElement_wConv("name" , "");
					// Both conversions are applied, first the HttpAccess one and then the
					// webPageFormParams one, to the name here and to the description below.
					nameFN = KjTcpIp.HttpAccess.convHtmlmetaToString(nameFN);	 // <br> とかを変換
					nameFN = webPageFormParams.convFromHtmlMetaToChar(nameFN);
					if (twGirlsForm.DebugNow)
						log( myName + " key=" + key + " name=" + nameFN );

					string scrName = key as string;

					friends[i] = nameFN + "@" + scrName;		// msg[0]
					i++;
					friends[i] = scrName;						// screenName
					i++;
					string desc = z.Xml_getElement_wConv("description", "");
					desc = KjTcpIp.HttpAccess.convHtmlmetaToString(desc);	 // <br> とかを変換
					desc = webPageFormParams.convFromHtmlMetaToChar(desc);
					friends[i] = desc;		// msg[2]	description
					i++;
				}

				if (twGirlsForm.DebugNow)
					log( myName + KjString.str_End );
				return friends;
			}
			catch (Exception e) {
				eLog( myName + e.ToString() );
				return null;
			}
		}


		// ================================================= //
		public string unblockUser(AccountContainer ac, string scrname) {
			string	 myName = "[unblockUser][" + ac.LongName + "]";
			try {
				if (twGirlsForm.DebugNow)
					log( myName + KjString.str_Enter );
				oAuthTwit.oAuthTwitter tw = ac.get_oAuthTwitter();
				if (tw == null) {
					return ( KjString.NG_PREFIX + " oAuthTwitter null");
				}
				int	statusCode = 0;
				string url    = "http://api.twitter.com/1/blocks/destroy.xml";
				// The screen name is appended to the POST parameters as given.
				string prms   = "screen_name=" + scrname;
				string result = KjString.NG_PREFIX;

				// 正常に結果を得るまでループ
				for (int k=0 ; k < 6 ; k++) {
					// Uses the same retry rule and back-off as getXml_blockingUsers, so a server
					// error can delay the unblock by up to 27 seconds.
					result = tw.oAuthWebRequest( oAuthTwit.oAuthTwitter.Method.POST
							, url, prms, ref statusCode);
					if (result.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)	// NG応答
					 && result.StartsWith(KjString.NG_PREFIX+"5", StringComparison.Ordinal)	// 5??: サーバーがNG
							) {
						// 6回失敗すればあきらめる
						if (twGirlsForm.DebugNow)
							log( myName + "[" + k + "] tw.oAuthWebRequest() returned " + KjString.CrLf + result);
						System.Threading.Thread.Sleep(2000 + k*1000);
						continue;
					}
					break;	// from for(;;)
				}
				if (result.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))	{// 取得失敗
					string uMsg1   = KjString.NG_PREFIX + ac.LongName + " ブロック解除できません。(blocks/destroy Error)";
					if (twGirlsForm.DebugNow) {
						uMsg1 += " [DEBUG] " + result;
					}
					_f1.showUserMessage_cft(null, uMsg1, false);
					return result;
				}

				else if (result.IndexOf("<h2>Twitter is over capacity.", StringComparison.OrdinalIgnoreCase) >= 0) {	// サーバ混雑の応答
					string uMsg1   = KjString.NG_PREFIX + ac.LongName + " サーバが混雑しています。(Twitter is over capacity.)";
					_f1.showUserMessage_cft(uMsg1, uMsg1, false);
					return uMsg1;
				}

				string uMsg   = ac.LongName + ": Unblock(" + scrname + ") " + TorveNix.KjTime.convTicksToString(-1, "");
				_f1.showUserMessage_cft(null, uMsg, true);
				if (twGirlsForm.DebugNow)
					log( myName + KjString.str_End );
				return result;
			}
			catch (Exception e) {
				eLog( myName + e.ToString() );
				return KjString.NGEX_PREFIX + myName + e.ToString();
			}
		}





	} // class
} // namespace
