/*
 * Downloads a real-time search results page for a term and turns each result into an Atom-style
 * entry string for the owning form's timeline list. getXml_search builds the query URL, gets the
 * page through httpGet, cuts the HTML into entries and pulls a screen name, icon, body, link,
 * numeric id and posting time from each; tweetText strips markup from the body. Each built entry
 * goes through the form's filtering and is added to the received list only when accepted. The form
 * object, which supplies proxy, working directory, time zone, filters and log, is taken once at
 * construction and shared by every method.
 */
using System;
using System.Collections;

using KjString = TorveNix.KjString;
using KjTime = TorveNix.KjTime;

namespace twitteryGirls
{
	/// <summary>
	/// One instance serves one form; it keeps no per-search state, so all search progress travels
	/// through the getXml_search parameters.
	/// </summary>
	public class gTwSearch
	{
		private twGirlsForm		_f1;

		private TorveNix.DbgLog	_log;
		public TorveNix.DbgLog Log { get { return _log; } }

		//--------------------------
		private void log(string mess)
		{
			if (_log == null) { return; }
			_log.wLog("[gTwSearch]" + mess);
		}

		private void eLog(string str)
		{
			if (_log == null) { return; }
			_log.wLog("[!][gTwSearch]" + str);
		}

		public gTwSearch(twGirlsForm f1)
		{
			_f1 = f1;

			// The log is borrowed from the form; if it is null, log and eLog return without
			// writing.
			_log = f1.Log;
		}

		/// <summary>
		/// Returns a string starting with OK_PREFIX or NG_PREFIX instead of throwing; on success
		/// acc is the last access object, whose PageTextBody holds the final page.
		/// </summary>
		private string httpGet(string url, string referer, out KjTcpIp.HttpAccess acc)
		{
			string	regName = "[httpGet]";
			acc = null;
			string				retStr;

			try
			{
				if (twGirlsForm.DebugNow)
				{
					log(regName + KjString.str_Enter + " Getting " + url + " Now...");
				}
				string				httpUrl = url;

				int					cntRelo;

				// The cookie set is created once, outside the loop, so cookies received on a
				// redirect are sent with the next request.
				TorveNix.TripleStr	cookie = new TorveNix.TripleStr(0);
				const int			RELOC_MAX	= 3;	// HTTPリダイレクト上限回数

				cntRelo = RELOC_MAX;
				// Each pass sends one request; the loop ends when a response is not a redirect, and
				// a redirect on the 16th pass ends the call with NG.
				for (int i = 0; i < 16; i++)
				{
					// httpUrl can be replaced by a redirect target, so it is checked again on
					// every pass.
					if (KjString.isNOZLS(httpUrl)) { return KjString.NG_PREFIX + " httpUrl is NOZLS"; }

					// 該当WebページへHttp接続…  アクセス準備
					acc = new KjTcpIp.HttpAccess(	oAuthTwit.oAuthTwitter.web_UserAgent,
						httpUrl, referer, false, _f1.Env.WorkDir);
					if (twGirlsForm.DebugNow)
					{
						acc.log = _log;
					}
					acc.mDLG_notice		= dlg_downloadNotice;
					acc.dlg_NoticeUserInfo	= "dummy";
					acc.Header_AcceptLang = oAuthTwit.oAuthTwitter.web_AcceLang;
					acc.Header_AcceptChar = "Shift_JIS,utf-8;q=0.7,*;q=0.7";
					acc.Header_NoCache	= false;

					// ヘッダ部 送信...
					string	hostName;
					int		portNum;
					bool	useProxy;
					// The proxy settings decide the host and port to connect to and whether
					// getWebPage goes through the proxy.
					_f1.PROXY.getServer(httpUrl, out hostName, out portNum, out useProxy);
					if (!acc.init_getHeader(hostName, portNum, _f1.PROXY.AbsoluteURI, true))
					{
						return KjString.NG_PREFIX + " init_getHeader() returned false";
					}

					// Cookieを設定…
					acc.setCookie(cookie, httpUrl);

					// 本文 受信...
					string	retMess;
					if (!acc.getWebPage(60, 256, useProxy))
					{
						retMess = " ? getWebPage(), httpUrl=" + httpUrl;
						eLog(regName + retMess);
						return KjString.NG_PREFIX + retMess;
					}

					// 操作結果あり。 リダイレクトにより再度リクエストが届いていないか？
					acc.receivedCookies(ref cookie);
					// isRelocated returns null for the final page; a non-empty string is the next
					// URL, and an empty one leaves httpUrl unchanged, so the same URL is requested
					// again.
					if ((retMess = acc.isRelocated(cntRelo)) == null)
					{
						break;	// リダイレクトじゃない＝目的のページを受信できている
					}
					if (i == 15)
					{
						retMess = " ? redirect limit exceeded, httpUrl=" + httpUrl;
						eLog(regName + retMess);
						return KjString.NG_PREFIX + retMess;
					}
					if (retMess.Length > 0) { httpUrl = retMess; }
					if (twGirlsForm.DebugNow)
					{
						log(regName + "[" + i + "] TryLoop. httpUrl=" + httpUrl);
					}
				}
				if (twGirlsForm.DebugNow)
				{
					log(regName + KjString.str_End);
				}
				retStr = KjString.OK_PREFIX;
			}
			catch (Exception exc)
			{
				// Exceptions become NG strings, so callers only need to test the prefix.
				eLog(regName + exc.ToString());
				retStr = KjString.NG_PREFIX + exc.ToString();
			}
			return retStr;
		}

		/// <summary>
		/// Progress callback attached to every access object; it only logs in debug mode and
		/// returns true unless that logging throws.
		/// </summary>
		private bool dlg_downloadNotice(int id, int recvSz, int totalSz, object userInfo)
		{
			string	regName = null;

			try
			{
				if (twGirlsForm.DebugNow)
				{
					regName = "[dlg_downloadNotice][" + id + "]";
					log(regName + " recvSz=" + recvSz + " totalSz=" + totalSz);
				}
				return true;
			}
			catch { }
			return false;
		}


		//----------------------------------------

		/// <summary>
		/// Pageをサーチ＆抽出…  ①最後に参照したもの、②フィルタリングしたもの、 を除く
		/// </summary>
		/// <param name="tweets">抽出したツィート群…  itemにテキスト順にArrayList(３次元配列)</param>
		/// <param name="maxId">抽出した中で最も新しいポストのid番号</param>
		/// <returns>これから処理指すべき数</returns>
		public int getXml_search(string event_key, AccountContainer ac, 
			string searchword_jpn, long markId, out bool markId_found,
			ref twRecvInfo tweets, ref long maxId, ref long minId)
		{
			string	regName = "[getXml_search]";
			string	retMess;
			int		count = 0;
			// Returns the number of entries parsed before the mark or the end of the page,
			// including filtered ones; any failure returns 0 and leaves the ref values as they
			// were at that point.
			markId_found = false;

			try
			{
				if (twGirlsForm.DebugNow)
				{
					regName	+= "[" + event_key + "][" + searchword_jpn + "]";
					retMess	= regName + KjString.str_Enter
						+ ", markId=" + markId
						+ " maxId=" + maxId
						+ " minId=" + minId
						;
					log(retMess);
				}

				// A caller may pass null and receives a new list through the ref parameter.
				if (tweets == null)
				{
					tweets	= new twRecvInfo(_f1);
				}

				//--------------------
				// Googleリアルタイムサーチ（HTML）より抽出...
				string	rcv_buffer = null;
				string	src_word = searchword_jpn;
				// A word of only ASCII letters and digits goes into the query as is; anything else
				// is UTF-8 URL-encoded with spaces as %20.
				if (TorveNix.EncDec.isAZaz09ASCII(searchword_jpn, null) == false)	// %%%% KjStringでないので注意 %%%%
				{
					KjString	kjs = new KjString(searchword_jpn);
					src_word = kjs.UrlEncodeX("UTF-8", true, null, true, "%20");
				}

				string	url
					= @"http://www.google.co.jp/search?num=100&hl=ja&lr=&safe=off&client=firefox-proserpine"
					+ @"&rls=proserpine.org.mozilla%3Aen-US%3Aofficial&channel=s&prmdo=1&as_qdr=all&tbs=mbl%3A1&q="
					+ src_word	// 検索語…  全角文字はURL Encode
					+ @"&aq=f&aqi=g1&aql=&oq=&gs_rfai=";
				log(regName + " query=" + url);

				KjTcpIp.HttpAccess	acc;
				// The query URL doubles as its own referer.
				retMess	= httpGet(url, url, out acc);
				if (retMess.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
				{
					eLog(regName + retMess);
					return 0;
				}

				//--------------------
				rcv_buffer = acc.PageTextBody;
				if (twGirlsForm.DebugNow)
				{
					log(regName + " HTML:" + KjString.CrLf + rcv_buffer);
				}

				if (string.IsNullOrEmpty(rcv_buffer))
				{
					log(regName + " contents NOZLS");
					return 0;
				}

				//------------------------------------------
				// Twitterから時刻情報を取得した際に反映した タイムゾーン
				int			tZoneMin;
				// The configured zone is read as minutes and turned into ticks; for example 540
				// minutes gives 32400 seconds, converted with convSecToTicks.
				KjTime.convTime_tZone(_f1.twDataSet.tZone, "tZone?", out tZoneMin);	// 時分秒は無視
				long		tZone	= KjTime.convSecToTicks(tZoneMin * 60L);

				//------------------------------------------
				// フィルタリング情報を取得しておく...
				Hashtable	tabFilterSnam	= _f1.get_tabFilterSnam(event_key, TwTabMngr.str_Search);
				Hashtable	tabFilterText	= _f1.get_tabFilterText(event_key, TwTabMngr.str_Search);

				//------------------------------------------
				// 個別ツイートの情報を切り出して個別登録
				int	pos = 0;
				string			s;
				int				w;
				for (; ; )
				{
					// 切り出し開始位置
					pos = rcv_buffer.IndexOf(@"<li class=""g s""", pos, StringComparison.Ordinal);
					if (pos < 0) { break; }

					// 切り出し開始位置補正
					pos = rcv_buffer.IndexOf("<table class=ts", pos, StringComparison.Ordinal);
					if (pos < 0) { break; }

					// 切り出し終了位置
					int end_of_entry = rcv_buffer.IndexOf("</table>", pos, StringComparison.Ordinal);
					if (end_of_entry < 0) { break; }
					end_of_entry += "</table>".Length;

					// 個別情報切り出し
					// "<title></title><link href/><updated></updated>..."フォーマットの3枚4項を生成
					KjString	kjsTok = new KjString(rcv_buffer.Substring(pos, end_of_entry - pos));
					// Moving pos past the entry makes the next search start after it.
					pos = end_of_entry;

					// アイコンのURL…
					w = kjsTok.indexOf("<a href");
					if (w < 0) { continue; }
					w = kjsTok.indexOf("http://", w);
					if (w < 0) { continue; }
					s = kjsTok.substringUntil(w, KjString.SpCrLfString + "\">");
					if (string.IsNullOrEmpty(s)) { continue; }
					KjString	kjsUrl = new KjString(s);
					if (kjsUrl.DivideRev("/") == false) { continue; }
					kjsUrl.useLatter();
					if (twGirlsForm.DebugNow)
					{
						log(regName + "[DEBUG] scrname=" + kjsUrl.String);
					}

					w = kjsTok.indexOf("<img src=", w);
					if (w < 0) { continue; }
					w = kjsTok.indexOf("http://", w);
					string	icon_url = kjsTok.substringUntil(w, KjString.SpCrLfString + "\">");
					if (string.IsNullOrEmpty(icon_url)) { continue; }
					if (twGirlsForm.DebugNow)
					{
						log(regName + "[DEBUG] icon_url=" + icon_url);
					}

					// ツイート本文
					w = kjsTok.indexOf(kjsUrl.String + "</a>", w);
					if (w < 0) { continue; }
					int end_of_title = kjsTok.indexOf("</div>", w);
					if (end_of_title < 0) { continue; }
					s = kjsTok.substring(w, end_of_title - w);
					if (string.IsNullOrEmpty(s)) { continue; }
					string	text_str	= tweetText(s);
					if (twGirlsForm.DebugNow)
					{
						log(regName + "[DEBUG] text=" + text_str);
					}

					//リンク
					w = kjsTok.indexOf("/url?q=http://", end_of_title);
					int w2 = kjsTok.indexOf("/url?url=http://", end_of_title);
					// Whichever of the two redirect link forms comes first is used; if only one is
					// present, that one is taken.
					if (w < 0)
					{ w = w2; }
					else if (w2 < 0)
					{ }
					else if (w < w2)
					{ }
					else
					{ w = w2; }
					if (twGirlsForm.DebugNow)
					{
						log(regName + " /url?～=" + w);
					}
					if (w < 0) { continue; }
					// After the prefix, "q=" is two characters and "url=" is four, so w lands on
					// the start of the target URL.
					w += "/url?".Length;
					if (kjsTok[w] == 'q')
					{ w += 2; } else { w += 4; }
					s = kjsTok.substringUntil(w, KjString.SpCrLfString + "\">");
					if (string.IsNullOrEmpty(s)) { continue; }
					KjString	kjsTmp = new KjString(s);
					// The target is cut at the first &amp; to drop trailing parameters, and the id
					// is its last path segment, e.g. .../status/12345&amp;sa=U gives the link
					// .../status/12345 and id 12345.
					if (kjsTmp.Divide("&amp;") == false) { continue; }
					kjsTmp.useFormer();
					if (kjsTmp.NOZLS) { continue; }
					KjString	kjsId = new KjString(kjsTmp.String);
					if (kjsId.DivideRev("/") == false) { continue; }
					kjsId.useLatter();
					if (twGirlsForm.DebugNow)
					{
						log(regName + " id=" + kjsId.String);
					}
					long		whenAri = 0;
					// An id that does not parse as a 64-bit integer skips the entry.
					if (KjString.convToInteger64(kjsId.String, ref whenAri) == false) { continue; }

					// 今回のリロード契機となった既述越えを発見…
					if (markId > 0 && markId == whenAri)
					{
						markId_found = true;
						break;
					}
					// maxId and minId are ref values carried across calls, and a value below 1
					// counts as unset; ids 50, 80, 30 in turn give maxId 80 and minId 30.
					if (maxId < 1) { maxId = whenAri; }
					else if (maxId < whenAri) { maxId = whenAri; }
					if (minId < 1) { minId = whenAri; }
					else if (minId > whenAri) { minId = whenAri; }

					//-----
					long	dwLoc	= KjTime.Now;	// Local TZの今がいつかシリアル化…
					w = kjsTok.indexOf("class=\"rtdelta\"", w);
					if (w >= 0)
					{
						w = kjsTok.indexOf(">", w);
						if (w >= 0)
						{
							w++;
							string	timeDelta = kjsTok.substringUntil(w, KjString.SpCrLfString + "<>");
							if (!string.IsNullOrEmpty(timeDelta))
							{
								long	sec = 0;
								if (KjString.convToInteger64(timeDelta, ref sec))
								{
									if (twGirlsForm.DebugNow)
									{
										log(regName + " sec_diff=" + sec);
									}
									long	tDiff = KjTime.convSecToTicks(sec);
									dwLoc	-= tDiff;	// 投稿時からローカル時刻は経過…
								}
							}
						}
					}
					if (twGirlsForm.DebugNow)
					{
						log(regName + " tk値(LOC)=" + dwLoc + ", " + KjTime.convTicksToString(dwLoc, "?"));
					}

					// The configured zone offset is taken off so that the later zone-aware time
					// formatting does not apply it twice.
					dwLoc	-= tZone;	// tメソッドでタイムゾーン加味の時刻計算されるので調整…

					if (twGirlsForm.DebugNow)
					{
						log(regName + " tk値(STD)=" + dwLoc + ", " + KjTime.convTicksToString(dwLoc, "?"));
					}

					//-----
					string	wholeM	// 整形後…   %% 尚、<summary>の要素には改行を含めない。 %%
					// Atomフォーマットで文字列を生成して、汎用表示へ渡す「登録ツイート」データ…
					= "<title>" + kjsUrl.String						// scrname
					+ "</title><link href=" + kjsTmp.String			// urlペア
					+ "<updated>#" + dwLoc.ToString()				// ローカル時刻を保持
					+ "</updated><author><name>" + kjsUrl.String + "</name></author>"
					+ "<id>tag:twitter.com,(略)/" + kjsId.String
					+ "</id><summary type=\"html\">"				// 全文
					+ text_str
					+ "</summary>";
					if (twGirlsForm.DebugNow)
					{
						log(regName + "[DEBUG] writeId=" + kjsId.String + " scrname=" + kjsUrl.String
							+ " text_str=" + text_str);
					}

					//------------------------------------------
					// フィルタリング結果を考慮して最終段階としてリストへ加えるか否かの受容判定…
					if (_f1.filtering(	tweets,
						twGirlsForm.resultMsg.Search2,
						ac.ScreenName, wholeM,
						event_key,
						tabFilterSnam, kjsUrl.String,
						tabFilterText, text_str	) == false)
					{
						// 同一コール内表示重複コントロール…表示テキストから、指定文字を除く等して正規化IDを作ります
						string	targetId	= _f1.targetTab_get_pageIdStr(event_key);

						// 所定時刻の「ツイートリスト」に「ツイート」を登録する
						tweets.add(targetId, twGirlsForm.resultMsg.Search2,
							ac.ScreenName, wholeM, event_key);
					}
					count++;
				}

				//------------------
				retMess	= regName
					+ " markId_found=" + markId_found
					+ " entryCount=" + count
					+ " maxId(最新writeId)=" + maxId
					+ " minId(最古writeId)=" + minId
					;
				log(retMess);
				if (twGirlsForm.DebugNow)
				{
					log(regName + KjString.str_End);
				}
				return count;
			}
			catch (Exception exc)
			{
				eLog(regName + exc.ToString());
				return 0;
			}
		}

		//-------------
		private string tweetText(string src)
		{
			string	regName = "[tweetText]";
			try
			{
				if (twGirlsForm.DebugNow)
				{
					log(regName + KjString.str_Enter + ", src=" + src);
				}
				KjString	kjs1 = new KjString(src);
				if (kjs1.Divide("</a>"))
				{
					kjs1.useLatter();
				}
				kjs1.Replace("<em>", "", true);
				kjs1.Replace("</em>", "", true);
				kjs1.Replace("<b>", "", true);
				kjs1.Replace("</b>", "", true);
				kjs1.Trim("", KjString.SpCrLfLrmChars);
				// Each pass removes one opening anchor tag and its first closing tag, so the loop
				// ends once no "<a " is left or a tag has no ">"; e.g. see <a href=x>#tag</a> now
				// becomes see #tag now.
				for (; ; )
				{
					if (twGirlsForm.DebugNow)
					{
						log(regName + " del a-href, checking... kjs=" + kjs1.String);
					}
					int pos1, pos2;
					pos1 = kjs1.indexOf("<a ");
					if (pos1 < 0) { break; }
					pos2 = kjs1.indexOf(">", pos1);
					if (pos2 < 0) { break; }

					// The hashtag, mention and plain-link branches all unwrap the anchor in the
					// same way.
					if (kjs1.StartsWith(">#", pos2))
					{
						string	headStr1 = kjs1.substring(0, pos1);
						KjString	kjsElem = new KjString(kjs1.substring(pos2 + 1));
						if (kjsElem.Divide("</a>", ""))
						{
							kjs1.String = headStr1 + kjsElem.DivFormer + kjsElem.DivLatter;
						}
						else
						{
							kjs1.String = headStr1 + kjsElem.String;
						}
					}
					else if (kjs1.StartsWith(">@", pos2))
					{
						string	headStr1 = kjs1.substring(0, pos1);
						KjString	kjsElem = new KjString(kjs1.substring(pos2 + 1));
						if (kjsElem.Divide("</a>", ""))
						{
							kjs1.String = headStr1 + kjsElem.DivFormer + kjsElem.DivLatter;
						}
						else
						{
							kjs1.String = headStr1 + kjsElem.String;
						}
					}
					else
					{
						string	headStr1 = kjs1.substring(0, pos1);
						KjString	kjsElem = new KjString(kjs1.substring(pos2 + 1));
						if (kjsElem.Divide("</a>", ""))
						{
							kjs1.String = kjs1.String = headStr1 + kjsElem.DivFormer + kjsElem.DivLatter;
						}
						else
						{
							kjs1.String = headStr1 + kjsElem.String;
						}
					}
				}
				// A second trim removes spaces and line breaks left at the edges after unwrapping.
				kjs1.Trim("", KjString.SpCrLfChars);
				if (twGirlsForm.DebugNow)
				{
					log(regName + KjString.str_End + ", str=" + kjs1.String);
				}
				return kjs1.String;
			}
			catch { }
			return src;
		}
	}
}
