/*
 * Fetches a user's follower, following, incoming-request and pending-request lists from the
 * service's XML API, page by page by following next_cursor, and keeps follower and following lists
 * as pairs of binary cache files. Each API helper retries the signed GET on some failures and
 * turns an over-capacity page into an NG string. It also reports progress through the form. Public
 * methods return strings that start with KjString.OK_PREFIX or NG_PREFIX instead of throwing.
 * getStatusInfo tries the cache first through sfCacheFile, which expires files by age; otherwise
 * it downloads the list and rewrites both files. Single entries are added through add_UserInfo or
 * removed through sfCacheEdit_load, sfCacheEdit_del and sfCacheEdit_save, which share three fields
 * and must run in that order.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;

using System.Threading;

using TorveNix;
using KjTcpIp;

namespace twitteryGirls
{
	/// <summary>
	/// Takes accounts, the cache directory and the message display from the owning form. One
	/// instance also carries an in-progress cache edit between the sfCacheEdit_ calls.
	/// </summary>
	public class getFollowStatus
	{
		private twGirlsForm _f1;
		private DbgLog _log;
		public DbgLog Log { get { return _log; } }
		/// <summary>
		/// Both logging helpers do nothing when the form had no log at construction; eLog prefixes
		/// lines with [!] so errors can be found in the log.
		/// </summary>
		private void log(string mess)
		{
			if (_log==null) return;
			_log.wLog("[getFollowStatus]"+mess);
		}
		private void eLog(string str)
		{  // エラーログ
			if (_log==null) return;
			_log.wLog("[!][getFollowStatus]"+str);
		}
		/// <summary>
		/// The log is read from the form once, here, so a log the form creates later is never used
		/// by this instance.
		/// </summary>
		public getFollowStatus(twGirlsForm f1)
		{
			_f1 = f1;
			_log = f1.Log;
		}

		#region Incoming関連 (already followed me) ------------------
		/// <summary>
		/// Collects the ids of incoming requests into ids as comma-joined batches of at most 50,
		/// each usable as one user_id parameter for users_lookup; id_count is the total across all
		/// batches. Example: 120 ids spread over two pages give batches of 50, 50 and 20. On any
		/// failure ids is null and id_count is -1.
		/// </summary>
		public string getIncomingInfo(string longName, out StringUtil ids, out int id_count)
		{  // リストのキャッシュはしない //
			string rt, routine = "[getIncomingInfo]["+longName+"]";
			ids = new StringUtil(null, 0);
			id_count = 0;
			try
			{
				if (twGirlsForm.DebugNow) { log(routine+KjString.str_Enter); }

				AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(longName, false);
				if (ac==null)
				{
					ids = null;
					id_count = -1;
					_f1.showUserMessage_cft("!アカウント「"+longName+"」がありません", "Account NotFound: "+longName, false);
					return KjString.NG_PREFIX+"AccountError:"+longName;
				}

				rt = ac.LongName+": Getting Latest @"+ac.ScreenName
					+"'s Incomings info from the server ...";
				_f1.showUserMessage_cft(null, rt, true);

				// サーバから最新情報を取得する //
				bool last_page = false;
				// A cursor of -1 requests the first page; each page's next_cursor drives the next
				// request until it is empty or 0.
				string cursor = "-1";
				string tmpIds = null;
				int tmp_count = 0;
				string resp_string = null;
				int resp_page = 0;
				while (cursor!=null)
				{
					KjString ks_tmp = new KjString(friendships_incoming(ac, cursor));
					if (twGirlsForm.DebugNow) { log(routine+" friendships_incoming() returned "+ks_tmp.String); }
					// A failed page leaves last_page false, which turns the whole call into an NG
					// result after the loop.
					if (ks_tmp.StartsWith(KjString.NG_PREFIX))
					{
						resp_string = ks_tmp.String;
						break;
					}
					resp_page++;
					int node1 = 0;
					while (true)
					{
						// Scans the raw text instead of parsing XML: each <id>…</id> pair is cut
						// out by index, the 4 skips the opening tag and the 5 added later moves
						// the search past the closing tag.
						int node = ks_tmp.indexOf("<id>", node1);
						if (node<0) { break; }
						node = node+4;
						int node_end = ks_tmp.indexOf("</id>", node);
						if (node_end<0) { break; }
						int node_length = node_end-node;
						rt = ks_tmp.substring(node, node_length, false);
						if (!string.IsNullOrEmpty(rt))
						{
							// The batch counter carries across page boundaries, so one batch can
							// hold ids from two pages.
							if (tmp_count==0) { tmpIds = rt; }
							else { tmpIds = tmpIds+","+rt; }
							tmp_count++;
							id_count++;
							if (tmp_count>=50)
							{  // 最大50件
								ids.add(tmpIds);
								tmp_count = 0; tmpIds = null;
							}
						}
						node1 = node_end+5;
					}

					cursor = ks_tmp.Xml_getElement("next_cursor");
					log(routine+"[page="+resp_page+"] next_cursor="+cursor);
					// Only the final page flushes the last partial batch; without this the
					// trailing ids, fewer than 50, would never reach ids.
					if (string.IsNullOrEmpty(cursor) || cursor.Equals("0"))
					{  // 終了
						last_page = true;
						if (tmp_count>0) {
							ids.add(tmpIds); tmp_count = 0; tmpIds = null;
						}
						break;
					}
				}
				if (!last_page)
				{
					ids = null;
					id_count = -1;
					log(routine+KjString.str_End+" (isOK=false)");
					return KjString.NG_PREFIX+resp_string;
				}
				
				if (twGirlsForm.DebugNow) { log(routine+KjString.str_End); }
				return KjString.OK_PREFIX;
			}
			catch (Exception ex) {
				ids = null;
				id_count = -1;
				eLog(routine+ex.ToString());
				return KjString.NG_PREFIX+routine+ex.ToString();
			}
		}
		/// <summary>
		/// Requests one page of incoming follow requests for the account and returns the raw reply,
		/// or an NG string.
		/// </summary>
		private string friendships_incoming(AccountContainer ac, string cursor)
		{
			string rt, routine = "[friendships_incoming]";
			try {
				routine = routine+"["+ac.ScreenName+"]";
				log(routine+KjString.str_Enter+", cursor="+cursor);

				oAuthTwit.oAuthTwitter tw = ac.get_oAuthTwitter();
				if (tw==null) { return KjString.NG_PREFIX+"oAuthTwitter-Error:"+ac.LongName; }
				string url = "http://api.twitter.com/1/friendships/incoming.xml";
				string reqParams = "cursor="+cursor;
				string ret_str = KjString.NG_PREFIX;
				int api_statusCode = 0;
				// Makes up to six attempts, waiting 2 s after the first failure and one second
				// more after each later one, up to 7 s.
				for (int again=0; again<6; again++)
				{
					ret_str = tw.oAuthWebRequest(oAuthTwit.oAuthTwitter.Method.GET, url, reqParams, ref api_statusCode);
					// The second clause is false only for a reply starting with NG_PREFIX+"5", so
					// only that and NG_PREFIX+"GetError:" are retried; any other NG reply ends the
					// loop at once.
					if (!ret_str.StartsWith(KjString.NG_PREFIX+"GetError:", StringComparison.Ordinal) &&
						(!ret_str.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) || !ret_str.StartsWith(KjString.NG_PREFIX+"5",StringComparison.Ordinal)))
					{  // nice
						break;
					}
					else { Thread.Sleep(2000+(again*1000)); }
				}
				
				// 応答
				if (ret_str.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
				{
					// The message shown to the user is separate from the returned value, which is
					// the unchanged request result so callers can log it.
					rt = KjString.NG_PREFIX+ac.LongName+" followリストを取得できません。(friendships/incoming Error)";
					if (twGirlsForm.DebugNow) { rt = rt+" [DEBUG] "+ret_str; }
					_f1.showUserMessage_cft(null, rt, false);
					return ret_str;
				}
				// A reply that did not fail but contains the service's over-capacity HTML page
				// becomes an NG string here, so callers never scan it for ids or users.
				if (ret_str.IndexOf("<h2>Twitter is over capacity.", StringComparison.OrdinalIgnoreCase)>=0)
				{
					rt = KjString.NG_PREFIX+ac.LongName
						+" サーバが混雑しています。(Twitter is over capacity.)";
					_f1.showUserMessage_cft(rt, rt, false);
					return rt;
				}

				rt = ac.LongName+": IncomingList "+KjTime.convTicksToString(-1);
				_f1.showUserMessage_cft(null, rt, true);

				log(routine+KjString.str_End);
				return ret_str;
			}
			catch (Exception ex) {
				eLog(routine+ex.ToString());
				return KjString.NG_PREFIX+routine+ex.ToString();
			}
		}
		#endregion Incoming

		#region Users(id) 関連 (already followed me) ------------------
		/// <summary>
		/// ids にある ids の infoXml(xmlベースのuser_info), infoNam(name/表示名), infoId(id_str)を返します。
		/// </summary>
		public string getUserInfo(string longName, StringUtil ids, out Hashtable infoXml, out Hashtable infoNam, out Hashtable infoId)
		{
			// Sends each batch in ids, as built by getIncomingInfo, to users_lookup and fills
			// three tables keyed by screen name: the raw <user> XML, the decoded display name and
			// the id. The tables are created before anything can fail, so on error callers get
			// empty or partly filled tables, never null.
			string rt, routine = "[getUserInfo]["+longName+"]";
			infoXml = new Hashtable();
			infoNam = new Hashtable();
			infoId = new Hashtable();
			try
			{
				if (twGirlsForm.DebugNow) { log(routine+KjString.str_Enter); }

				AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(longName, false);
				if (ac==null)
				{
					_f1.showUserMessage_cft("!アカウント「"+longName+"」がありません", "Account NotFound: "+longName, false);
					return KjString.NG_PREFIX+"AccountError:"+longName;
				}

				rt = ac.LongName+": Getting Latest @"+ac.ScreenName
					+"'s Incomings info from the server ...";
				_f1.showUserMessage_cft(null, rt, true);

				int userCount = 0;
				StringUtil tag_next = null;
				StringUtil ids_tag = ids;
				int tag_ni = -1;
				while (ids_tag!=null)
				{
					rt = null;
					int nilen = ids_tag.fetchNext(ref tag_ni, ref rt, ref tag_next);
					// The loop ends when fetchNext returns NullIndex or yields an empty batch.
					if (nilen==ids_tag.NullIndex || string.IsNullOrEmpty(rt)) { break; }

					if (twGirlsForm.DebugNow) { log(routine+" tmp="+rt); }
					KjString ks_tmp = new KjString(users_lookup(ac, null, rt));
					if (twGirlsForm.DebugNow) { log(routine+" users_lookup() returned "+ks_tmp.String); }
					// A failed lookup ends the call with an NG result; entries from earlier
					// batches stay in the tables.
					if (ks_tmp.StartsWith(KjString.NG_PREFIX))
					{
						rt = ks_tmp.String;
						log(routine+KjString.str_End+" (isOK=false)");
						return rt;
					}

					int node1 = 0;
					while (true)
					{
						int node = ks_tmp.indexOf("<user>", node1);
						if (node<0) { break; }
						node = node+6;
						int node_end = ks_tmp.indexOf("</user>", node);
						if (node_end<0) { break; }
						int node_length = node_end-node;

						KjString ks_ts = new KjString(ks_tmp.substring(node, node_length, false));
						string ts_scrname = _f1.getFromXml_scrname(ks_ts, null);
						// The name goes through Xml_getElement_wConv and then the two HTML-meta
						// conversion helpers, the same sequence used in getStatusInfo and
						// add_UserInfo, so names in every table are converted alike.
						string ts_name = ks_ts.Xml_getElement_wConv("name");
						ts_name = HttpAccess.convHtmlmetaToString(ts_name);
						ts_name = webPageFormParams.convFromHtmlMetaToChar(ts_name);
						string ts_id = ks_ts.Xml_getElement("id");

						// Users without a screen name are skipped because it is the key; a screen
						// name seen twice overwrites the earlier entry.
						if (ts_scrname!=null)
						{
							userCount = userCount+1;
							if (twGirlsForm.DebugNow) { log(routine+"["+userCount+"] "+ts_name+"@"+ts_scrname+" id="+ts_id); }
						
							try { infoXml[ts_scrname] = ks_ts.String; } catch {}
							try { infoNam[ts_scrname] = ts_name; } catch {}
							try { infoId[ts_scrname] = ts_id; } catch {}
						}

						// Moves the search past "</user>", which is 7 characters long.
						node1 = node_end+7;
					}
				}

				if (twGirlsForm.DebugNow) { log(routine+KjString.str_End); }
				return KjString.OK_PREFIX;
			}
			catch (Exception ex) {
				eLog(routine+ex.ToString());
				return KjString.NG_PREFIX+routine+ex.ToString();
			}
		}
		/// <summary>
		/// Builds the query from screen names, user ids or both, joined with &amp; when both are
		/// given. Retries and reply handling are the same as in friendships_incoming.
		/// </summary>
		private string users_lookup(AccountContainer ac, string scrnames, string user_ids)
		{
			string rt, routine = "[users_lookup]";
			try {
				routine = routine+"["+ac.ScreenName+"]";
				log(routine+KjString.str_Enter);

				oAuthTwit.oAuthTwitter tw = ac.get_oAuthTwitter();
				if (tw==null) { return KjString.NG_PREFIX+"oAuthTwitter-Error:"+ac.LongName; }
				string url = "http://api.twitter.com/1/users/lookup.xml";
				string reqParams = String.Empty;
				if (!string.IsNullOrEmpty(scrnames))
				{
					if (!string.IsNullOrEmpty(reqParams)) { reqParams += "&"; }
					reqParams += "screen_name="+scrnames;
				}
				if (!string.IsNullOrEmpty(user_ids))
				{
					if (!string.IsNullOrEmpty(reqParams)) { reqParams += "&"; }
					reqParams += "user_id="+user_ids;
				}
				string ret_str = KjString.NG_PREFIX;
				int api_statusCode = 0;
				for (int again=0; again<6; again++)
				{
					ret_str = tw.oAuthWebRequest(oAuthTwit.oAuthTwitter.Method.GET, url, reqParams, ref api_statusCode);
					if (!ret_str.StartsWith(KjString.NG_PREFIX+"GetError:", StringComparison.Ordinal) &&
						(!ret_str.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) || !ret_str.StartsWith(KjString.NG_PREFIX+"5",StringComparison.Ordinal)))
					{  // nice
						break;
					}
					else { Thread.Sleep(2000+(again*1000)); }
				}
				
				// 応答
				if (ret_str.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
				{
					rt = KjString.NG_PREFIX+ac.LongName+" ユーザー情報リストを取得できません。(users/lookup Error)";
					if (twGirlsForm.DebugNow) { rt = rt+" [DEBUG] "+ret_str; }
					_f1.showUserMessage_cft(null, rt, false);
					return ret_str;
				}
				if (ret_str.IndexOf("<h2>Twitter is over capacity.", StringComparison.OrdinalIgnoreCase)>=0)
				{
					rt = KjString.NG_PREFIX+ac.LongName
						+" サーバが混雑しています。(Twitter is over capacity.)";
					_f1.showUserMessage_cft(rt, rt, false);
					return rt;
				}

				rt = ac.LongName+": IncomingList "+KjTime.convTicksToString(-1);
				_f1.showUserMessage_cft(null, rt, true);

				log(routine+KjString.str_End);
				return ret_str;
			}
			catch (Exception ex) {
				eLog(routine+ex.ToString());
				return KjString.NG_PREFIX+routine+ex.ToString();
			}
		}
		#endregion Users(id)

		#region followers/followings 関連 ------------------
		/// <summary>
		/// Fetches one page of followers, or of friends when followingMode is set, for scr_name;
		/// when scr_name is empty only the cursor is sent. Retries and reply handling are the same
		/// as in friendships_incoming.
		/// </summary>
		private string statuses_followers(oAuthTwit.oAuthTwitter tw, AccountContainer ac, string scr_name, bool followingMode, string cursor)
		{
			string rt, routine = "[statuses_followers]["+scr_name+"]";
			try {
				log(routine+KjString.str_Enter+", cursor="+cursor);

				string fw = "followers";
				if (followingMode) { fw = "friends"; }

				string url = "http://api.twitter.com/1/statuses/"+fw+".xml";
				string reqParams = "";
				if (!string.IsNullOrEmpty(scr_name))
				{
					reqParams = "screen_name="+scr_name+"&cursor="+cursor;
				}
				else
				{
					reqParams = "cursor="+cursor;
				}
				string ret_str = KjString.NG_PREFIX;
				int api_statusCode = 0;
				for (int again=0; again<6; again++)
				{
					ret_str = tw.oAuthWebRequest(oAuthTwit.oAuthTwitter.Method.GET, url, reqParams, ref api_statusCode);
					if (!ret_str.StartsWith(KjString.NG_PREFIX+"GetError:", StringComparison.Ordinal) &&
						(!ret_str.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) || !ret_str.StartsWith(KjString.NG_PREFIX+"5",StringComparison.Ordinal)))
					{  // nice
						break;
					}
					else { Thread.Sleep(2000+(again*1000)); }
				}
				
				// 応答
				if (ret_str.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
				{
					rt = KjString.NG_PREFIX+ac.LongName+" followリストを取得できません。(statuses/"+fw+" Error)";
					if (twGirlsForm.DebugNow) { rt = rt+" [DEBUG] "+ret_str; }
					_f1.showUserMessage_cft(null, rt, false);
					return ret_str;
				}
				if (ret_str.IndexOf("<h2>Twitter is over capacity.", StringComparison.OrdinalIgnoreCase)>=0)
				{
					rt = KjString.NG_PREFIX+ac.LongName
						+" サーバが混雑しています。(Twitter is over capacity.)";
					_f1.showUserMessage_cft(rt, rt, false);
					return rt;
				}

				rt = null;
				string fm = "followers";
				if (followingMode) { fm = "followings"; }
				if (string.IsNullOrEmpty(scr_name))
				{
					rt = ac.LongName+": "+fm+"List "+KjTime.convTicksToString(-1);
				}
				else
				{
					rt = ac.LongName+": "+fm+"List("+scr_name+") "+KjTime.convTicksToString(-1);
				}
				_f1.showUserMessage_cft(null, rt, true);

				log(routine+KjString.str_End);
				return ret_str;
			}
			catch (Exception ex) {
				eLog(routine+ex.ToString());
				return KjString.NG_PREFIX+routine+ex.ToString();
			}
		}

		/// <summary>
		/// フォロワ/フォロイング情報をサーバから取得します。scr_nameに"@"は不要です。
		/// </summary>
		public string getStatusInfo(string longName, string scr_name, bool followingMode, int f_count, int progressPopup, out Hashtable infoXml, bool getInfoXml, out Hashtable infoNam, bool getInfoNam)
		{
			// Returns a user's followers or followings as two tables keyed by screen name: raw
			// <user> XML and display name. f_count is the count the caller expects; it sets the
			// cache lifetime and is compared with the cached count. A cache hit returns OK with
			// "CACHE:" and the file path. Tables not asked for by getInfoXml or getInfoNam come
			// back null, and both are null on failure.
			string rt, routine = "[getStatusInfo]["+longName+"]";
			infoXml = null;
			infoNam = null;
			try
			{
				if (twGirlsForm.DebugNow) { log(routine+KjString.str_Enter+" followingMode="+followingMode+" f_count="+f_count); }

				// A negative count is rejected because sfCacheFile treats a negative count as a
				// request for the bare path, which would skip the expiry check.
				if (f_count<0)
				{
					return KjString.NG_PREFIX+"ParamError: f_count<0";
				}

				AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(longName, false);
				if (ac==null)
				{
					// Falls back to powerRetweet's account lookup when the name is not one of
					// MyAccounts.
					ac = powerRetweet.getAccount(_f1, longName);
				}
				if (ac==null)
				{
					_f1.showUserMessage_cft("!アカウント「"+longName+"」がありません", "Account NotFound: "+longName, false);
					return KjString.NG_PREFIX+"AccountError:"+longName;
				}

				bool ownList = false;
				// An empty scr_name means the account's own list; ownList only changes the wording
				// of the cache message.
				if (string.IsNullOrEmpty(scr_name))
				{
					scr_name = ac.ScreenName; ownList = true;
				}
				if (twGirlsForm.DebugNow) { log(routine+" scr_name="+scr_name+" 自list="+ownList); }

				// キャッシュがあれば // サーバから検索取得した後に格納したもの
				string sfCacheFname = sfCacheFile(scr_name, followingMode, f_count);
				// A non-null path here means both cache files exist and are within their age
				// limit; sfCacheFile has already moved stale files to .bak.
				if (sfCacheFname!=null)
				{
					bool cacheOk = true;
					int infoCount = -1;
					if (getInfoXml)
					{
						infoXml = load_sfCache(sfCacheFname);
						// An unreadable or empty table counts as broken and both files are
						// deleted. delete_sfCachefile resolves the name as an account, so files
						// are only removed for the user's own accounts.
						if (infoXml==null || infoXml.Count<1)
						{  // 壊れている
							delete_sfCachefile(scr_name, followingMode);
							cacheOk = false;
						}
						else { infoCount = infoXml.Count; }
					}
					if (cacheOk && getInfoNam)
					{
						infoNam = load_sfCache(sfCacheFname+"2");
						if (infoNam==null || infoNam.Count<1)
						{  // 壊れている
							delete_sfCachefile(scr_name, followingMode);
							cacheOk = false;
						}
						else { infoCount = infoNam.Count; }
					}
					// Both files are written from the same download, so a count mismatch means
					// only one of them is current.
					if (cacheOk && getInfoXml && getInfoNam && infoXml.Count!=infoNam.Count)
					{  // 片方のみ読めた状態
						delete_sfCachefile(scr_name, followingMode);
						cacheOk = false;
					}
				
					// フォローバックの状態が変化して、差がある時は、サーバーから取得 (メッセージボックスON時)
					if (cacheOk && f_count!=infoCount)
					{
						// When neither table was requested, infoCount stays -1 and always differs
						// from f_count, so the decision passes to isAllowableDifference. A
						// difference it does not allow falls through to a fresh download.
						log(routine+" f_count!=infoCount, f_count(server)="+f_count+" infoCount(cache)="+infoCount);
						accountSettings acc_setting = new accountSettings(_f1);
						if (!acc_setting.isAllowableDifference(followingMode, scr_name, f_count, infoCount))
						{
							cacheOk = false;
						}
					}
					// フォローバックの状態が変化して、差がある時は、サーバーから取得 (メッセージボックスON時) (ここまで)

					if (cacheOk)
					{
						// キャッシュデータ採用 ///
						int differnce = 0;
						// The absolute difference is only reported in the log and message; the
						// decision to accept the cache was made above.
						if (f_count>infoCount) { differnce = f_count-infoCount; }
						else { differnce = infoCount-f_count; }
						log(routine+" difference="+differnce+" is allowable");

						string fm = "followersList";
						if (followingMode) { fm = "followingsList"; }
						if (ownList)
						{
							rt = ac.LongName+": "+fm+" Cache";
							_f1.showUserMessage_cft(null, rt, true);
						}
						else
						{
							rt = ac.LongName+": "+fm+"("+scr_name+") Cache"
								+"  (differnce="+differnce+")";
							_f1.showUserMessage_cft(null, rt, true);
						}
						if (twGirlsForm.DebugNow) { log(routine+KjString.str_End+" (CACHE "+sfCacheFname+")"); }
						return KjString.OK_PREFIX+"CACHE:"+sfCacheFname;
					}
				}

				// サーバから取得 ///
				rt = ac.LongName+": Getting Latest @"+scr_name+"'s ";
				if (followingMode) { rt += "followings"; }
				else { rt += "followers"; };
				rt += " info from the server ...";
				_f1.showUserMessage_cft(null, rt, true);

				oAuthTwit.oAuthTwitter tw = ac.get_oAuthTwitter();
				if (tw==null)
				{
					_f1.showUserMessage_cft("!アカウント「"+longName+"」のoAuthTwitterがありません", "oAuthTwitter NotFound: "+longName, false);
					return KjString.NG_PREFIX+"oAuthTwitter-Error:"+longName;
				}
				// A negative progressPopup turns the waiting message off. Otherwise it appears
				// once the expected count reaches the threshold, e.g. progressPopup 1000 with
				// f_count 2500.
				if (progressPopup>=0 && f_count>=progressPopup)
				{
					string s1 = null;
					string s2 = null;
					if (followingMode) { s1 = "フォロー中リスト"; s2="followingsList"; }
					else { s1 = "フォロワリスト"; s2="followersList"; }

					_f1.showUserMessage_cft("ユーザー @"+scr_name+" の"+s1+"("
						+f_count+"件)をサーバーから取得しています。"
						+KjString.CrLf+"(しばらくお待ちください)",
						longName+": Getting "+s2+"("+scr_name+") from server", true);

				}

				// サーバから最新情報を取得する //
				bool last_page = false;
				string cursor = "-1";
				// Both tables are always filled from the server, even if only one was requested,
				// so both cache files can be rewritten together.
				infoXml = new Hashtable(16);
				infoNam = new Hashtable(16);
				int resp_page = 0;
				string resp_string = null;
				while (cursor!=null)
				{
					KjString ks_tmp = new KjString(statuses_followers(tw, ac,
						scr_name, followingMode, cursor));
					if (ks_tmp.StartsWith(KjString.NG_PREFIX))
					{
						resp_string = ks_tmp.String;
						eLog(routine+" statuses_followers() returned "+resp_string);
						break;
					}
					resp_page++;
					int node1 = 0;
					while (true)
					{
						int node = ks_tmp.indexOf("<user>", node1);
						if (node<0) { break; }
						node = node+6;
						int node_end = ks_tmp.indexOf("</user>", node);
						if (node_end<0) { break; }
						int node_length = node_end-node;

						KjString ks_ts = new KjString(ks_tmp.substring(node, node_length, false));
						string ts_scrname = _f1.getFromXml_scrname(ks_ts, null);
						string ts_name = ks_ts.Xml_getElement_wConv("name");
						ts_name = HttpAccess.convHtmlmetaToString(ts_name);
						ts_name = webPageFormParams.convFromHtmlMetaToChar(ts_name);

						// As in getUserInfo, entries without a screen name are dropped, and a
						// repeated screen name keeps the later page's data.
						if (ts_scrname!=null)
						{
							if (twGirlsForm.DebugNow) { log(routine+"[page="+resp_page+"] "+ts_name+"@"+ts_scrname); }
							try { infoXml[ts_scrname] = ks_ts.String; } catch {}
							try { infoNam[ts_scrname] = ts_name; } catch {}
						}

						node1 = node_end+7;
					}

					cursor = ks_tmp.Xml_getElement("next_cursor");
					log(routine+"[page="+resp_page+"] next_cursor="+cursor);
					if (string.IsNullOrEmpty(cursor) || cursor.Equals("0"))
					{  // 終了
						last_page = true;
						break;
					}
				}
				// A failure on any page discards everything collected so far; the NG result
				// carries the failing page's reply.
				if (!last_page)
				{
					infoXml = null;
					infoNam = null;
					log(routine+KjString.str_End+" (isOK=false)");
					return KjString.NG_PREFIX+resp_string;
				}


				// キャッシュファイルに格納する //
				bool metOk = false;
				// Empty results are not cached, so a later call downloads again instead of reading
				// an empty file that the cache check would reject as broken.
				if (f_count>=0 && infoXml!=null && infoXml.Count>0)
				{ metOk = true; }
				if (metOk)
				{
					// Passing -1 returns the path without existence or age checks; save_sfCache
					// moves the previous file to .bak before writing.
					string sfCacheFname2 = sfCacheFile(scr_name, followingMode, -1);
					bool ret = save_sfCache(sfCacheFname2, true, infoXml);
					if (ret) { log(routine+" Serialized and Saved: "+sfCacheFname2); }
				}

				bool metOk2 = false;
				if (f_count>=0 && infoNam!=null && infoNam.Count>0)
				{ metOk2 = true; }
				if (metOk2)
				{
					string sfCacheFname2 = sfCacheFile(scr_name, followingMode, -1)+"2";
					bool ret = save_sfCache(sfCacheFname2, true, infoNam);
					if (ret) { log(routine+" Serialized and Saved: "+sfCacheFname2); }
				}

				// Unrequested tables are dropped only after both have been saved.
				if (!getInfoXml) { infoXml = null; }
				if (!getInfoNam) { infoNam = null; }

				if (twGirlsForm.DebugNow) { log(routine+KjString.str_End); }
				return KjString.OK_PREFIX;
			}
			catch (Exception ex) {
				eLog(routine+ex.ToString());
				return KjString.NG_PREFIX+routine+ex.ToString();
			}
		}
		#endregion followers/followings
		
		#region キャッシュから状態取得 ---------------------------
		/// <summary>
		/// Replaces info with a new table that maps each of its keys to that screen name's cached
		/// &lt;user&gt; XML, read from the followers or followings file without the age check. If
		/// any key is missing from the cache, info is left unchanged and "Unmatch:" is returned. An
		/// empty info yields an empty table and OK.
		/// </summary>
		public string getXmlInfo(string scrname, bool followingMode, ref Hashtable info)
		{  // scrname に、infoのキーに存在しないユーザー名があればNG_PREFIXが返る。
			string rt, routine = "[getXmlInfo]";
			try {
				if (twGirlsForm.DebugNow)
				{ routine = routine+"["+scrname+"]";
				  log(routine+KjString.str_Enter+", followingMode="+followingMode); }

				string sfCacheFname;
				Hashtable infoXml;
				Hashtable infoXml2;
				if (info==null) { return KjString.NG_PREFIX+"NULL:"; }
				sfCacheFname = sfCacheFile(scrname, followingMode, -1);
				if (sfCacheFname==null) { return KjString.NG_PREFIX+"NoCache:"; }
				infoXml = load_sfCache(sfCacheFname);
				if (infoXml==null)
				{ return KjString.NG_PREFIX+"BadCache: "+sfCacheFname; }
				infoXml2 = new Hashtable();

				foreach (object tmp_obj in info.Keys)
				{
					// Keys are copied only when the cache holds them, so the count comparison
					// below catches any that are missing.
					try { if (infoXml.Contains(tmp_obj)) { infoXml2[tmp_obj] = infoXml[tmp_obj]; } } catch {}
				}
				if (info.Count!=infoXml2.Count) { return KjString.NG_PREFIX+"Unmatch:"; }
				info = infoXml2;

				log(routine+KjString.str_End);
				return KjString.OK_PREFIX;
			}
			catch (Exception ex) {
				eLog(routine+ex.ToString());
				return KjString.NG_PREFIX+routine+ex.ToString();
			}
		}
		#endregion キャッシュから状態取得

		#region followers/followings file cache 関連 ------------------
		/// <param name="info">キーにユーザー名、値にサーバからのユーザーデータを入れる</param>
		private bool save_sfCache(string fname, bool bkup, Hashtable info)
		{
			// Writes info to fname in the write_sfCache layout. An existing file is first renamed
			// to .bak when bkup is set, or deleted otherwise. Returns false when the folder taken
			// from get_fInfStrings does not exist, by which point the old file has already been
			// moved aside. Any write or close error also gives false.
			string routine = "[save_sfCache]";
			try {
				if (KjFile.Exists(fname))
				{
					if (bkup) { KjFile.Rename(fname, fname+".bak"); }
					else { KjFile.Delete(fname); }
				}
				string[] fn = KjFile.get_fInfStrings(fname);
				if (!KjDir.Exists(fn[0])) { return false; }

				FileStream s1 = null;
				BinaryWriter bw1 = null;
				bool ret1 = false;
				try
				{
					s1 = new FileStream(fname, FileMode.Create);
					bw1 = new BinaryWriter(s1, Encoding.UTF8);
					write_sfCache(bw1, info);
					bw1.Flush();
					ret1 = true;
				}
				catch (Exception ex1) {
					eLog(routine+ex1.ToString());
					ret1 = false;
				}
				try { s1.Close(); } catch { ret1 = false; }
				return ret1;
			}
			catch (Exception ex) {
				eLog(routine+ex.ToString());
				return false;
			}
		}
		/// <summary>
		/// Stores an Int32 count, or -1 for a null table, then for each entry a length-prefixed
		/// UTF-8 key, a bool telling whether a value follows, and the value. Keys and values are
		/// stored as strings, so values that are not strings come back as their text.
		/// </summary>
		private static void write_sfCache(BinaryWriter bw, Hashtable info)
		{  // 件数、キー、値(null可)の順に書き込む
			if (info==null) { bw.Write(-1); return; }
			bw.Write(info.Count);
			foreach (DictionaryEntry de in info)
			{
				bw.Write(Convert.ToString(de.Key));
				bw.Write(de.Value!=null);
				if (de.Value!=null) { bw.Write(Convert.ToString(de.Value)); }
			}
		}
		/// <summary>
		/// Reads exactly what write_sfCache writes. A -1 count gives null, which callers treat as a
		/// broken cache; a truncated file throws, and load_sfCache turns that into null.
		/// </summary>
		private static Hashtable read_sfCache(BinaryReader br)
		{
			int count = br.ReadInt32();
			if (count<0) { return null; }
			Hashtable ret = new Hashtable();
			for (int i=0; i<count; i++)
			{
				string key = br.ReadString();
				string value = null;
				if (br.ReadBoolean()) { value = br.ReadString(); }
				ret[key] = value;
			}
			return ret;
		}
		public Hashtable load_sfCache(string fname)
		{
			string routine = "[load_sfCache]";
			FileStream s = null;
			try {
				if (twGirlsForm.DebugNow) { log(routine+KjString.str_Enter+", fname="+fname); }
				if (string.IsNullOrEmpty(fname)) {
					eLog(routine+" fname NOZLS");
					return null;
				}

				// FileMode.Open throws for a missing file, so a missing cache ends as null, the
				// same result as a damaged one.
				s = new FileStream(fname, FileMode.Open);
				Hashtable ret = read_sfCache(new BinaryReader(s, Encoding.UTF8));
				try { s.Close(); } catch {}
				if (twGirlsForm.DebugNow) { log(routine+KjString.str_End); }
				return ret;
			}
			catch (Exception ex) {
				try { s.Close(); } catch {}
				eLog(routine+ex.ToString());
				return null;
			}
		}
		/// <summary>
		/// Builds the path sfCacheDir\followers &lt;name&gt;.bin, or followings, with the name
		/// table at the same path plus "2". A negative f_count returns the path unchecked.
		/// Otherwise returns null when the main file is missing, when the "2" file is missing (the
		/// lone main file is deleted), or when the files are past their lifetime (both are renamed
		/// to .bak).
		/// </summary>
		public string sfCacheFile(string scr_name, bool followingMode, int f_count)
		{
			string routine = "[sfCacheFile]";
			try{
				if (twGirlsForm.DebugNow) { log(routine+KjString.str_Enter+", scr_name="+scr_name+" followingMode="+followingMode+" f_count="+f_count); }

				string lname = "followers";
				if (followingMode) { lname = "followings"; }
				string file_name;
				file_name = _f1.sfCacheDir+"\\"+lname+" "+scr_name+".bin";
				if (f_count<0)
				{
					return file_name;
				}
				
				// ファイルがない場合は、新規格納する //
				if (!KjFile.Exists(file_name))
				{
					if (twGirlsForm.DebugNow) { log(routine+KjString.str_End+" (NotFound)"); }
					return null;
				}

				if (!KjFile.Exists(file_name+"2"))
				{
					KjFile.Delete(file_name);
					if (twGirlsForm.DebugNow) { log(routine+KjString.str_End+" (NotFound2)"); }
					return null;
				}

				// Age is taken from the main file's last write time only.
				long time_tik = KjTime.getTicks_fileLastWrite(file_name);
				long diff_sec = KjTime.getDiff_tik2sec(time_tik);
				
				// f_count 3000 gives 5 hours, that is 18000 s; 999 gives 2 hours.
				int lmtTime_sec = (f_count/1000)+2; // 1000ユーザーにつき1時間、最低2時間 // 切り捨て除算
				long lmt_sec = 3600L*lmtTime_sec;
				if (diff_sec>lmt_sec)
				{
					if (twGirlsForm.DebugNow) { log(routine+" diff_sec("+diff_sec+") > limit_sec("+lmt_sec+")"); }
					KjFile.Rename(file_name, file_name+".bak");
					KjFile.Rename(file_name+"2", file_name+"2.bak");
					if (twGirlsForm.DebugNow) { log(routine+KjString.str_End+" (moved to .bak)"); }
					return null;
				}
				else
				{
					if (twGirlsForm.DebugNow) { log(routine+" diff_sec("+diff_sec+") <= limit_sec("+lmt_sec+")"); }
				}

				if (twGirlsForm.DebugNow) { log(routine+KjString.str_End+" ("+file_name+")"); }
				return file_name;
			}
			catch (Exception ex) {
				eLog(routine+ex.ToString());
				return null;
			}
		}
		/// <summary>
		/// Takes a long name or a screen name, resolves it through MyAccounts, and deletes both
		/// files for that account's screen name. Names that are not own accounts are ignored, and
		/// every error is swallowed.
		/// </summary>
		public void delete_sfCachefile(string longname_or_scrname, bool followingMode)
		{
			string routine = "[delete_sfCachefile]["+longname_or_scrname+"]";
			try{
				log(routine+KjString.str_Enter+", longname_or_scrname="+longname_or_scrname);

				AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(longname_or_scrname, false);
				if (ac==null) { return; }

				// キャッシュデータを消す // //
				string sfCacheFname = sfCacheFile(ac.ScreenName, followingMode, -1);
				KjFile.Delete(sfCacheFname);
				KjFile.Delete(sfCacheFname+"2");
				log(routine+KjString.str_End);
			}
			catch {}
		}
		#endregion followers/followings file cache 関連

		#region followersAddDel --------------------------
		/// <summary>
		/// These wrappers fix followingMode: true edits the followings cache, false the followers
		/// cache.
		/// </summary>
		public string add_UserInfoFollowing(string my_srcname, string add_scrname, string add_xml_string)
		{
			return add_UserInfo(my_srcname, add_scrname, true, add_xml_string);
		}
		public string add_UserInfoFollower(string my_srcname, string add_scrname, string add_xml_string)
		{
			return add_UserInfo(my_srcname, add_scrname, false, add_xml_string);
		}

		/// <summary>
		/// サーバーから取得したフォロワ情報に、自分のユーザー情報(add_xml_string)を追加する
		/// </summary>
		public string add_UserInfo(string my_srcname, string tg_scrname, bool followingMode, string xml_str)
		{
			// Stores one user in my_srcname's cached list under tg_scrname: the inner text of the
			// first <user> element of xml_str goes into the XML file and its converted name into
			// the name file. The cache is looked up with a count of 3000, so after 5 hours it has
			// expired and the call returns OK with "Cache-Timeout:", with nothing to update.
			string routine = "[add_UserInfo]";
			try {
				if (twGirlsForm.DebugNow)
				{ log(routine+KjString.str_Enter+", my_srcname="+my_srcname+" tg_scrname="+tg_scrname+" followingMode="+followingMode); }

				string sfCacheFname;
				sfCacheFname = sfCacheFile(my_srcname, followingMode, 3000);
				if (sfCacheFname==null) { return KjString.OK_PREFIX+"Cache-Timeout:"; }
				Hashtable infoXml = load_sfCache(sfCacheFname);
				if (infoXml==null)
				{
					// An unreadable XML file is deleted with its partner and the call reports OK
					// with "NoCache:"; the next getStatusInfo then finds no cache and downloads.
					KjFile.Delete(sfCacheFname);
					KjFile.Delete(sfCacheFname+"2");
					return KjString.OK_PREFIX+"NoCache:";
				}

				KjString ks_tmp = new KjString(xml_str);
				int node = ks_tmp.indexOf("<user>", 0);
				if (node<0) { return KjString.NG_PREFIX+"XmlError:1:"; }
				node = node+6;
				int node_end = ks_tmp.indexOf("</user>", node);
				if (node_end<0) { return KjString.NG_PREFIX+"XmlError:2:"; }
				int node_length = node_end-node;

				KjString ks_ts = new KjString(ks_tmp.substring(node, node_length, false));
				// The screen name read here is not used; the key is always tg_scrname as passed.
				_f1.getFromXml_scrname(ks_ts, null);
				string ts_name = ks_ts.Xml_getElement_wConv("name");
					ts_name = HttpAccess.convHtmlmetaToString(ts_name);
					ts_name = webPageFormParams.convFromHtmlMetaToChar(ts_name);

				try { if (infoXml.Contains(tg_scrname)) { infoXml.Remove(tg_scrname); } } catch {}
				bool ret1 = false;
				try {
					infoXml[tg_scrname] = ks_ts.String;
					ret1 = true;
				}
				catch (Exception ex1) { return KjString.NG_PREFIX+ex1.ToString(); }
				if (!ret1) { return KjString.NG_PREFIX+" isOk false"; }

				// The XML file is saved before the name file is read. If the name file cannot be
				// loaded, the two files keep different counts and getStatusInfo rejects the pair.
				bool ret2 = save_sfCache(sfCacheFname, true, infoXml);
				log(routine+" save_sfCache("+sfCacheFname+", ...) returned "+ret2);

				infoXml = load_sfCache(sfCacheFname+"2");
				if (infoXml!=null)
				{
					try { if (infoXml.Contains(tg_scrname)) { infoXml.Remove(tg_scrname); } } catch {}
					try {
						infoXml[tg_scrname] = ts_name;
					}
					catch (Exception ex1) { return KjString.NG_PREFIX+ex1.ToString(); }

					bool ret3 = save_sfCache(sfCacheFname+"2", true, infoXml);
					log(routine+" save_sfCache("+sfCacheFname+"2, ...) returned "+ret3);
				}
				
				log(routine+KjString.str_End);
				return KjString.OK_PREFIX;
			}
			catch (Exception ex) {
				return KjString.NG_PREFIX+ex.ToString();
			}
		}
		#endregion followersAddDel

		#region followersAddDel（まとめて行う） -----------------------------
		public string del_UserInfoFollower(string cache_scrname, string delete_scrname) { return del_UserInfo(cache_scrname, delete_scrname, false); }
		public string del_UserInfoFollowing(string cache_scrname, string delete_scrname) { return del_UserInfo(cache_scrname, delete_scrname, true); }

		/// <summary>
		/// サーバーから取得したフォロワ情報から、指定ユーザー(delete_scrname)のユーザー情報を削除する
		/// </summary>
		public string del_UserInfo(string my_scrname, string tg_scrname, bool followingMode)
		{
			// Removes tg_scrname from both cache files of my_scrname by running load, delete and
			// save in order; the first NG result stops the sequence.
			string routine = "[del_followersUserInfo]";
			string rt;
			try {
				if (twGirlsForm.DebugNow)
				{ routine = routine+"["+my_scrname+"][tg="+tg_scrname+"]";
				  log(routine+KjString.str_Enter+", followingMode="+followingMode); }

				rt = sfCacheEdit_load(my_scrname, followingMode);
				if (twGirlsForm.DebugNow) { log(routine+" sfCacheEdit_load() returned "+rt); }
				// "Cache-Timeout:" is an OK result, so the sequence continues. sfCacheEdit_del
				// then finds the tables null, as every save leaves them, and returns NG, unless an
				// earlier load was never saved.
				if (rt.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) { return rt; }

				rt = sfCacheEdit_del(tg_scrname);
				if (twGirlsForm.DebugNow) { log(routine+" sfCacheEdit_del("+tg_scrname+") returned "+rt); }
				if (rt.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) { return rt; }
				
				rt = sfCacheEdit_save();
				if (twGirlsForm.DebugNow) { log(routine+" sfCacheEdit_save() returned "+rt); }

				if (twGirlsForm.DebugNow) { log(routine+KjString.str_End); }
				return rt;
			}
			catch (Exception ex) {
				eLog(routine+ex.ToString());
				return KjString.NG_PREFIX+ex.ToString();
			}
		}

		/// <summary>
		/// State shared by sfCacheEdit_load, _del and _save: the XML table, the name table and the
		/// main file path. A successful load sets them and save clears them, so calls must run
		/// load, then any number of deletes, then save.
		/// </summary>
		Hashtable _sfCache1 = null;
		Hashtable _sfCache2 = null;
		string _sfCacheFname = null;
		public string sfCacheEdit_load(string my_scrname, bool followingMode)
		{
			string rt, routine = "[sfCacheEdit_load]";
			try {
				log(routine+KjString.str_Enter+", my_scrname="+my_scrname+" followingMode="+followingMode);

				// A count of 3000 gives the same 5-hour lifetime that add_UserInfo uses.
				_sfCacheFname = sfCacheFile(my_scrname, followingMode, 3000);
				if (_sfCacheFname==null)
				{ return KjString.OK_PREFIX+"Cache-Timeout:"; }

				_sfCache1 = load_sfCache(_sfCacheFname);
				if (_sfCache1==null)
				{
					// If either file fails to load, both are deleted for own accounts, so a later
					// getStatusInfo starts from a fresh download.
					delete_sfCachefile(my_scrname, followingMode);
					return KjString.NG_PREFIX+"ReadError:";
				}

				_sfCache2 = load_sfCache(_sfCacheFname+"2");
				if (_sfCache2==null)
				{
					delete_sfCachefile(my_scrname, followingMode);
					_sfCache1 = null;
					return KjString.NG_PREFIX+"ReadError:";
				}

				log(routine+KjString.str_End);
				return KjString.OK_PREFIX;
			}
			catch (Exception ex) { return KjString.NG_PREFIX+ex.ToString(); }
		}
		public string sfCacheEdit_del(string tg_scrname)
		{
			string routine = "[sfCacheEdit_del]";
			try {
				log(routine+KjString.str_Enter+", tg_scrname="+tg_scrname);

				// Removing a name that is absent is not an error. Both tables change in memory
				// only, until sfCacheEdit_save writes them.
				if (_sfCache1==null) { return KjString.NG_PREFIX+" _sfCache1 null"; }
				if (_sfCache2==null) { return KjString.NG_PREFIX+" _sfCache2 null"; }

				try { if (_sfCache1.Contains(tg_scrname)) { _sfCache1.Remove(tg_scrname); } } catch {}
				try { if (_sfCache2.Contains(tg_scrname)) { _sfCache2.Remove(tg_scrname); } } catch {}

				log(routine+KjString.str_End);
				return KjString.OK_PREFIX;
			}
			catch (Exception ex) { return KjString.NG_PREFIX+ex.ToString(); }
		}
		public string sfCacheEdit_save()
		{
			string routine = "[sfCacheEdit_save]";
			try {
				log(routine+KjString.str_Enter);

				// Each file keeps its old version as .bak. The fields are cleared whatever the
				// save results, and those results appear only in the log, not in the returned
				// string.
				bool ret1 = save_sfCache(_sfCacheFname, true, _sfCache1);
				log(routine+" save_sfCache("+_sfCacheFname+", ...) returned "+ret1);
				_sfCache1 = null;
				
				bool ret2 = save_sfCache(_sfCacheFname+"2", true, _sfCache2);
				log(routine+" save_sfCache("+_sfCacheFname+"2, ...) returned "+ret2);
				_sfCache2 = null;
				
				_sfCacheFname = null;

				log(routine+KjString.str_End);
				return KjString.OK_PREFIX;
			}
			catch (Exception ex) { return KjString.NG_PREFIX+ex.ToString(); }
		}
		#endregion followersAddDel（まとめて行う）

		#region 承認待ちリスト
		/// <summary>
		/// Fetches one page of incoming or outgoing pending follow requests. Unlike the other
		/// fetchers it makes at most five attempts with a fixed 2-second wait and retries only
		/// replies starting with NG_PREFIX+"5".
		/// </summary>
		private string get_pendingRequestXml(oAuthTwit.oAuthTwitter tw, AccountContainer ac, bool outgoingMode, string cursor)
		{
			string rt, routine = "[get_pendingRequestXml]";
			try {
				log(routine+KjString.str_Enter+", cursor="+cursor);

				string fw = "incoming";
				if (outgoingMode) { fw = "outgoing"; }

				string url = "http://api.twitter.com/1/friendships/"+fw+".xml";
				string reqParams = "cursor="+cursor;
				string ret_str = KjString.NG_PREFIX;
				int api_statusCode = 0;
				for (int again=0; again<5; again++)
				{
					ret_str = tw.oAuthWebRequest(oAuthTwit.oAuthTwitter.Method.GET, url, reqParams, ref api_statusCode);
					if (twGirlsForm.DebugNow) { log(routine+"["+again+"] tw.oAuthWebRequest() resp:"+KjString.CrLf+ret_str); }

					if (!ret_str.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) || !ret_str.StartsWith(KjString.NG_PREFIX+"5",StringComparison.Ordinal))
					{  // nice
						break;
					}
					else { Thread.Sleep(2000); }
				}
				
				// 応答
				if (ret_str.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
				{
					rt = KjString.NG_PREFIX+ac.LongName+" pendingリストを取得できません。(friendships/"+fw+" Error)";
					if (twGirlsForm.DebugNow) { rt = rt+" [DEBUG] "+ret_str; }
					_f1.showUserMessage_cft(null, rt, false);
					return ret_str;
				}
				if (ret_str.IndexOf("<h2>Twitter is over capacity.", StringComparison.OrdinalIgnoreCase)>=0)
				{
					rt = KjString.NG_PREFIX+ac.LongName
						+" サーバが混雑しています。(Twitter is over capacity.)";
					_f1.showUserMessage_cft(rt, rt, false);
					return rt;
				}

				rt = ac.LongName+": "+fw+"List "+KjTime.convTicksToString(-1);
				_f1.showUserMessage_cft(null, rt, true);

				log(routine+KjString.str_End);
				return ret_str;
			}
			catch (Exception ex) {
				eLog(routine+ex.ToString());
				return KjString.NG_PREFIX+routine+ex.ToString();
			}
		}

		/// <summary>
		/// Collects pending request ids, incoming or outgoing, as the keys of infoId, so duplicates
		/// collapse into one entry. The OK result ends with the count: 12 ids give OK_PREFIX+"12:".
		/// On failure infoId is null.
		/// </summary>
		public string getPendingIds(string longName, bool outgoingMode, out Hashtable infoId)
		{
			string routine = "[getPendingIds]["+longName+"]";
			infoId = null;
			try
			{
				log(routine+KjString.str_Enter+" outgoingMode="+outgoingMode);

				AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(longName, false);
				if (ac==null)
				{
					_f1.showUserMessage_cft("!アカウント「"+longName+"」がありません", "Account NotFound: "+longName, false);
					return KjString.NG_PREFIX+"AccountError:"+longName;
				}
				oAuthTwit.oAuthTwitter tw = ac.get_oAuthTwitter();
				if (tw==null)
				{
					_f1.showUserMessage_cft("!アカウント「"+longName+"」のoAuthTwitterがありません", "oAuthTwitter NotFound: "+longName, false);
					return KjString.NG_PREFIX+"oAuthTwitter-Error:"+longName;
				}

				// サーバから最新情報を取得する //
				bool last_page = false;
				string cursor = "-1";
				infoId = new Hashtable();
				int resp_page = 0;
				string resp_string = null;
				while (cursor!=null)
				{
					KjString ks_resp = new KjString(get_pendingRequestXml(tw, ac,
						outgoingMode, cursor));
					if (ks_resp.StartsWith(KjString.NG_PREFIX))
					{
						resp_string = ks_resp.String;
						eLog(routine+" statuses_followers() returned "+resp_string);
						break;
					}
					resp_page++;
					int node1 = 0;
					while (true)
					{
						int node = ks_resp.indexOf("<id>", node1);
						if (node<0) { break; }
						node = node+4;
						int node_end = ks_resp.indexOf("</id>", node);
						if (node_end<0) { break; }
						int node_length = node_end-node;

						KjString ks_ts = new KjString(ks_resp.substring(node, node_length, false));
						if (twGirlsForm.DebugNow) { log(routine+"[page="+resp_page+"] :"+ks_ts.String); }
						// Values stay null; only the id's presence as a key carries information.
						try { infoId[ks_ts.String] = null; }
						catch {}

						node1 = node_end+5;
					}

					cursor = ks_resp.Xml_getElement("next_cursor");
					log(routine+"[page="+resp_page+"] next_cursor="+cursor);
					if (string.IsNullOrEmpty(cursor) || cursor.Equals("0"))
					{  // 終了
						last_page = true;
						break;
					}
				}
				if (!last_page)
				{
					infoId = null;
					log(routine+KjString.str_End+" (isOK=false)");
					return KjString.NG_PREFIX+resp_string;
				}

				log(routine+KjString.str_End);
				return KjString.OK_PREFIX+infoId.Count+":";
			}
			catch (Exception ex) {
				eLog(routine+ex.ToString());
				return KjString.NG_PREFIX+routine+ex.ToString();
			}
		}
		#endregion 承認待ちリスト
	}
}
