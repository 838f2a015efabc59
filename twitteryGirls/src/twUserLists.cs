/*
 * Reads, creates, follows, deletes and edits an account's user lists through the service's REST
 * API, and drives the dialogs used to choose them. Three lock-guarded tables map each list uri to
 * the accounts that reference it and to its packed details, and map each numeric list id back to
 * its uri. get_uListInfo fills these tables for the account's own created and subscribed lists,
 * and the create, follow, unfollow and delete paths keep them current. Most actions run as a
 * chain: a form's OK event starts a Threader worker, the worker calls the API, and any follow-up
 * form is opened back through the main form's execDlg_p* methods. List members are cached on disk
 * as two binary tables per owner and list, reused for up to 1800 seconds. Periodic collection is a
 * timed event keyed by list and account, whose key getXml_uListTimeline uses to pick the receiving
 * tab.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using TorveNix;
using KjTcpIp;
using oAuthTwit;
using KjFormClassNs;

namespace twitteryGirls
{
	// UserList関係のクラス
	public class twUserLists {
		/// <summary>
		/// Main form that supplies accounts, the logger, dialog plumbing and user messages. Every
		/// method reaches the rest of the program through it.
		/// </summary>
		private twGirlsForm _f1;
		// Logファイル記録クラス
		private DbgLog _log;
		/// <summary>
		/// Exposes the logger taken from the form at construction, so it is the same object the
		/// form held then.
		/// </summary>
		public DbgLog Log { get { return _log; } }
		/// <summary>
		/// Both logging helpers do nothing when the form supplied no logger. The error variant adds
		/// "[!]" so failures can be picked out of the shared log.
		/// </summary>
		private void log(string mess) { if(_log == null) return; _log.wLog("[twUserLists]" + mess); }
		private void eLog(string str) { if(_log == null) return; _log.wLog("[!][twUserLists]" + str); }

		// uri → 参照しているアカウントのscreen_name(yinyangPack)
		private Hashtable uLists   = new Hashtable(16);
		// uri → リスト情報(yinyangPack: mode / member_count / subscriber_count / description / name / id)
		private Hashtable uListInfo= new Hashtable(16);
		// リストId(数値) → uri
		private Hashtable uListNum = new Hashtable(16);

		/// <summary>
		/// Chooses which listing get_uListInfo requests and the tag each row gets: Created gives
		/// lists.xml and "自", Subscribing gives lists/subscriptions.xml and "読", and HasBeenAddedTo
		/// gives lists/memberships.xml and "加".
		/// </summary>
		private enum Ulist_Kind {Created, Subscribing, HasBeenAddedTo};

		// コンストラクタ
		public twUserLists(twGirlsForm f1) {
			// The form must not be null. Its Log is read immediately, so a null form throws here
			// before any table is used.
			_f1 = f1;
			_log = f1.Log;
		}

		// ==================================================================
		// ユーザーリスト情報表示
		// ==================================================================

		public string uListInfo_cmd(AccountContainer ac, string cmd) {
			string mth = "[uListInfo_cmd]";
			try {
				log(mth + KjString.str_Enter);
				oAuthTwitter tw = ac.get_oAuthTwitter();
				if(tw == null) {
					return KjString.NG_PREFIX + " No oAuth";
				}
				// Takes the "scr_name" parameter from the command text, then trims spaces, '@' and
				// ':' from its ends, so "@abc:" becomes "abc". An empty result later means the
				// account's own lists.
				TripleStr reg = _f1.get_commandParams(cmd);
				KjString scr_name = new KjString(reg.get2ndString_igC("scr_name"));
				scr_name.Trim(null, KjString.SpChars);
				scr_name.Trim(null, new char[] {'@', ':'});

				// Defaults to created lists. A "sub" parameter found at index 0 switches to
				// subscribed lists; failing that, an "add" parameter at index 0 switches to lists
				// the user was added to.
				Ulist_Kind ulist_kind = Ulist_Kind.Created;
				if(reg.getIndex_igC("sub") == 0) {
					ulist_kind = Ulist_Kind.Subscribing;
				}
				else if(reg.getIndex_igC("add") == 0) {
					ulist_kind = Ulist_Kind.HasBeenAddedTo;
				}

				// Only the first page is requested: the cursor starts null, and cursor_nxt is
				// never followed. The rows collected in info stay local, so the caller receives
				// only the OK or NG string, while the cache tables are still updated for the
				// account's own lists.
				TripleStr info = null;
				String cursor_now = null;
				String cursor_nxt;
				String rslt = get_uListInfo(ac, scr_name.String, ulist_kind, ref info, cursor_now, out cursor_nxt);
				log(mth + KjString.str_End);
				return rslt;
			}
			catch(Exception e) {
				// Any exception is logged and returned as NG_PREFIX plus the exception text, so
				// command callers can test the prefix.
				eLog(mth + e.ToString());
				return KjString.NG_PREFIX + e.ToString();
			}
		}

		/// <summary>
		/// Fetches one page of one kind of list for scr_name and appends a row {tag, uri, list XML}
		/// per list to info, creating info when it is null. cursor_nxt is set only when a further
		/// page exists. OK_PREFIX is returned even after an API error has been reported to the
		/// user; the paging loops still end because cursor_nxt stays null.
		/// </summary>
		private string get_uListInfo(AccountContainer ac, String scr_name, Ulist_Kind list_kind, ref TripleStr info, string cursor_now, out string cursor_nxt) {
			string mth = "[get_uListInfo]";
			cursor_nxt = null;
			try {
				if(twGirlsForm.DebugNow) log(mth + KjString.str_Enter);
				// Yields the rest of the time slice before the network call. This runs on worker
				// threads.
				System.Threading.Thread.Sleep(0);

				oAuthTwitter os = ac.get_oAuthTwitter();
				if(os == null) {
					return KjString.NG_PREFIX + " No oAuth";
				}

				// 自分のみuListCacheする
				bool bCache = false;
				// A missing name means the account itself. A case-insensitive match is rewritten
				// to the account's own spelling so table entries use one form. Only the account's
				// created and subscribed lists are cached; memberships and other users' lists
				// never are.
				if(string.IsNullOrEmpty(scr_name)) scr_name = ac.ScreenName;
				if(scr_name.Equals(ac.ScreenName, StringComparison.OrdinalIgnoreCase)) {
					scr_name = ac.ScreenName;
					if(list_kind != Ulist_Kind.HasBeenAddedTo) bCache = true;
				}

				string path = null;
				if(list_kind == Ulist_Kind.Subscribing) {
					path = "http://api.twitter.com/1/" + scr_name + "/lists/subscriptions.xml";
				}
				else if(list_kind == Ulist_Kind.Created) {
					path = "http://api.twitter.com/1/" + scr_name + "/lists.xml";
				}
				else {
					path = "http://api.twitter.com/1/" + scr_name + "/lists/memberships.xml";
				}

				// Cursor "-1" asks for the first page. Later calls pass back the next_cursor
				// string from the previous page.
				if(string.IsNullOrEmpty(cursor_now)) cursor_now = "-1";
				string postdata = "cursor=" + cursor_now;
				int rsltCode = 0;
				string resp = os.oAuthWebRequest(oAuthTwitter.Method.GET, path, postdata, ref rsltCode);
				if(twGirlsForm.DebugNow) { log(mth + " resp:" + KjString.CrLf + resp); }

				// A transport-level NG only produces a status line. No rows are added and the
				// method still returns OK.
				if(resp.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
					string mess = KjString.NG_PREFIX + scr_name + " users/listsエラー";
					if(twGirlsForm.DebugNow) mess += " [DEBUG]" + mth + " " + resp;
					_f1.showUserMessage_cft(null, mess, false);
				}
				else {
					// getErrorMessage returns text when the body is an error reply from the
					// service. That text is shown as "@name: Error, ..." and no rows are parsed.
					string mess2 = _f1.getErrorMessage(resp);
					if(mess2 != null) {
						resp = "@" + scr_name + ": Error, " + mess2;
						_f1.showUserMessage_cft(null, resp, false);
					}
					else {
						// info is created only once, so repeated calls with the same ref keep
						// adding rows across pages and list kinds.
						if(info == null) {
							info = new TripleStr(0);
						}
						KjString ksResp = new KjString(resp);
						// Xmlの個々のリストの情報の取得
						int from_idx = 0;
						// Walks each <list>…</list> block in turn. Adding 6 skips the "<list>" tag
						// itself, and from_idx moves to the closing tag so the next search starts
						// after this list. The scan stops at the first unmatched tag.
						while(true) {
							int idS = ksResp.indexOf("<list>", from_idx);
							if(idS < 0) break;
							idS += 6;
							int idE = ksResp.indexOf("</list>", idS);
							if(idE < 0) break;
							from_idx = idE;
							resp = ksResp.substring(idS , idE-idS, false);

							if(twGirlsForm.DebugNow) log(mth + " list:" + KjString.CrLf + resp);

							KjString ksResp_1 = new KjString(resp);
							// The uri element is trimmed of slashes, so "/abc/friends" becomes
							// "abc/friends". This owner/slug form is the key used by all three
							// tables.
							string uri = ksResp_1.Xml_getElement("uri", null);
							uri = uri.Trim('/');
							if(twGirlsForm.DebugNow) log(mth + " uri:" + uri);

							// Own lists go into both tables: the account is appended to the uri's
							// referencing accounts, and the list's details and numeric id are
							// recorded.
							if(bCache) {
								uLists_reg(uri, scr_name);
								uListInfo_reg(uri, ksResp_1);
							}

							if(list_kind == Ulist_Kind.Subscribing) {
								info.add_nM(new string[] {"読", uri, ksResp_1.String});
							}
							else if(list_kind == Ulist_Kind.Created) {
								info.add_nM(new string[] {"自", uri, ksResp_1.String});
							}
							else {
								info.add_nM(new string[] {"加", uri, ksResp_1.String});
							}
						}

						// next_cursor取得
						resp = ksResp.Xml_getElement("next_cursor", from_idx, null);
						if(!string.IsNullOrEmpty(resp) && resp.Length > 5) {
							cursor_nxt = resp;
						}
					}
				}
				if(twGirlsForm.DebugNow) log(mth + KjString.str_End);
				return KjString.OK_PREFIX;
			}
			catch(System.Exception e) {
				eLog(mth + e.ToString());
				return KjString.NG_PREFIX + e.ToString();
			}
		}

		// uListキャッシュ保存dir
		private string uListCacheDir { get { return _f1.AccountDir + "\\uListCache"; } }

		/// <summary>
		/// Writes a lists response to the uListCache folder, named from url through
		/// FilenameCharsConvert mode 2. Text lacking "&lt;lists_list&gt;" is refused with false.
		/// The text is written as UTF-8 with no trailing line break, and any exception also yields
		/// false.
		/// </summary>
		private bool get_uListInfo_saveCache(string url, string xml_str) {
			try {
				// <lists_list>が無いのはエラー
				if(xml_str.IndexOf("<lists_list>", StringComparison.Ordinal) < 0) return false;

				string fname = uListCacheDir + "\\" + KjString.FilenameCharsConvert(url, 2);
				// An existing cache file is first moved to the ".bak" name, so one previous copy
				// survives the rewrite.
				if(KjFile.Exists(fname, false)) KjFile.Rename(fname, fname + ".bak", true);
				KjLog kjl = new KjLog(fname, true);
				kjl.writeText_openAfresh("UTF-8", false);
				kjl.writeText_noCRLF(xml_str);
				kjl.Close();
				return true;
			}
			catch {
				return false;
			}
		}

		// uri → 参照しているアカウントを追加
		private void uLists_reg(string uri, string scr_name) {
			// Adds scr_name to the packed account string stored for uri, or starts a new string
			// for a new uri. The old entry is removed before the new one is stored. All of this
			// runs under the uLists lock, and exceptions are swallowed.
			try {
				lock(uLists.SyncRoot) {
					if(uLists.Contains(uri)) {
						string old_neta = uLists[uri] as string;
						uLists.Remove(uri);
						string neta = KjString.yinyangPackAppend(old_neta, scr_name, false);
						uLists[uri] = neta;
					}
					else {
						string neta = KjString.yinyangPackAppend(null, scr_name, false);
						uLists[uri] = neta;
					}
				}
			}
			catch {}
		}

		// uri → 参照しているアカウントを削除
		private void uLists_del(string uri, string scr_name) {
			// Removes one account, or all accounts when scr_name is empty, from a list's
			// referencing accounts. A name equal to the whole stored string (a single account)
			// also drops the entry, as does a removal that leaves the string empty. When the entry
			// goes, its uListInfo details go too. The numeric id mapping in uListNum is left as
			// is.
			try {
				bool del = false;
				lock(uLists.SyncRoot) {
					// Returning inside the lock statement still releases the lock. An unknown uri
					// changes nothing.
					if(!uLists.Contains(uri)) return;

					// idを指定しないときは全員削除
					if(string.IsNullOrEmpty(scr_name)) {
						uLists.Remove(uri);
						del = true;
					}
					else {
						string old_neta = uLists[uri] as string;
						// idが等しいとき全員削除
						if(string.Equals(scr_name, old_neta, StringComparison.OrdinalIgnoreCase)) {
							uLists.Remove(uri);
							del = true;
						}
						else {
							string neta = KjString.yinyangPackRemove(old_neta, scr_name);
							if(string.IsNullOrEmpty(neta)) {
								uLists.Remove(uri);
								del = true;
							}
							else {
								uLists[uri] = neta;
							}
						}
					}
				}
				// The uListInfo lock is taken only after the uLists lock is released, so this
				// method never holds both at once.
				if(del) {
					lock(uListInfo.SyncRoot) {
						if(uListInfo.Contains(uri)) uListInfo.Remove(uri);
					}
				}
			}
			catch {}
		}

		// 自分の参照リストに含まれる全リストId取得
		public StringUtil uLists_getIDs(string scr_name) {
			// Collects every list uri whose packed account string contains scr_name, compared
			// ignoring case. The while statement runs at most once and serves as a block that can
			// be left with break. Any exception, including a null scr_name, returns null instead
			// of a partial holder.
			try {
				StringUtil holder = new StringUtil(null, 0);
				lock(uLists.SyncRoot) {
					foreach(Object o1 in uLists.Keys) {
						string old_neta = uLists[o1] as string;
						while(!string.IsNullOrEmpty(old_neta)) {
							string[] neta = KjString.yinyangUnpack(old_neta);
							if(neta == null || neta.Length < 1) break;
							for(int j=0; j < neta.Length; j++) {
								if(string.IsNullOrEmpty(neta[j])) continue;
								if(scr_name.Equals(neta[j], StringComparison.OrdinalIgnoreCase)) {
									holder.add(o1 as string);
								}
							}
							break;
						}
					}
					return holder;
				}
			}
			catch {
				return null;
			}
		}

		/// <summary>
		/// Packs a list's mode, member count, subscriber count, description, name and id into
		/// uListInfo under uri, and maps the id back to uri in uListNum. Description and name pass
		/// through two HTML entity decoders in turn. Missing elements become empty strings, and
		/// exceptions are swallowed.
		/// </summary>
		private void uListInfo_reg(string uri, KjString lis) {
			try {
				string id = lis.Xml_getElement("id", string.Empty);
				string md  = lis.Xml_getElement("mode", string.Empty);
				string cnt = lis.Xml_getElement("member_count", string.Empty);
				string s_cnt = lis.Xml_getElement("subscriber_count", string.Empty);
				string descr = lis.Xml_getElement_wConv("description", string.Empty);
				descr = HttpAccess.convHtmlmetaToString(descr);
				descr = webPageFormParams.convFromHtmlMetaToChar(descr);

				string name  = lis.Xml_getElement_wConv("name", string.Empty);
				name = HttpAccess.convHtmlmetaToString(name);
				name = webPageFormParams.convFromHtmlMetaToChar(name);

				// The field order here is the position order uListInfo_get reads back: index 0 is
				// mode, 1 and 2 are the counts, and 3 to 5 are description, name and id.
				string inf = KjString.yinyangPack(new string[] {md, cnt, s_cnt, descr, name, id});
				lock(uListInfo.SyncRoot) {
					if(uListInfo.Contains(uri)) {
						uListInfo.Remove(uri);
					}
					uListInfo[uri] = inf;
				}
				// The two tables are locked one after the other, never nested. A list whose id
				// element is empty is still stored, under the empty key.
				lock(uListNum.SyncRoot) {
					if(uListNum.Contains(id)) {
						uListNum.Remove(id);
					}
					uListNum[id] = uri;
				}
			}
			catch {}
		}

		/// <summary>
		/// Reads back what uListInfo_reg stored for uri. The out values are set to false, zeros and
		/// empty strings first, so an unknown uri or a failure leaves those defaults and returns
		/// false. Only a mode equal to "private", ignoring case, sets isPrivate.
		/// </summary>
		private bool uListInfo_get(string uri, out bool isPrivate, out int count, out int s_count, out string text, out string ulist_name, out string list_id_num) {
			isPrivate = false;
			count = 0;
			s_count = 0;
			text = string.Empty;
			ulist_name = string.Empty;
			list_id_num = string.Empty;
			try {
				string inf = null;
				lock(uListInfo.SyncRoot) {
					if(!uListInfo.Contains(uri)) return false;
					try {
						inf = uListInfo[uri] as string;
					}
					catch {}
				}
				if(inf == null) return false;

				string[] neta = KjString.yinyangUnpack(inf);
				if(neta[0].Equals("private", StringComparison.OrdinalIgnoreCase)) {
					isPrivate = true;
				}
				KjString.convertToInt32_strict(neta[1], ref count);
				KjString.convertToInt32_strict(neta[2], ref s_count);
				// The trailing fields are read only when the packed string is long enough, so
				// shorter packed strings still give the counts.
				if(neta.Length >= 4) text = neta[3];
				if(neta.Length >= 5) ulist_name = neta[4];
				if(neta.Length >= 6) list_id_num = neta[5];
				return true;
			}
			catch {
				return false;
			}
		}

		/// <summary>
		/// Turns a numeric list id into its cached owner/slug uri. Null means the id was never
		/// cached, or the lookup failed.
		/// </summary>
		private string uListNum_getUri(string listId_num) {
			try {
				string s = null;
				lock(uListNum.SyncRoot) {
					if(uListNum.Contains(listId_num)) {
						s = uListNum[listId_num] as string;
					}
				}
				return s;
			}
			catch {
				return null;
			}
		}

		// ==================================================================
		// 他人のユーザーリスト取得と表示の横断処理
		// ==================================================================
		public TripleStr collect_othUserlists(AccountContainer ac, string tg_scrname, bool memberships){
			// Gathers another user's created lists, then subscribed lists, then, when memberships
			// is true, the lists the user was added to, all into one TripleStr. Each kind is paged
			// until no next cursor remains, and progress is shown per page. Null is returned when
			// nothing was found or an exception occurs.
			string mth = "[collect_othUserlists]";
			try{
				if(twGirlsForm.DebugNow){
					mth = mth +  "[" + ac.LongName + "][tg=" + tg_scrname + "]";
					log(mth + KjString.str_Enter);
				}

				TripleStr retStr = null;
				string rslt = null;

				// 他人の全リスト取得
				string cursor_now = null;
				string cursor_nxt = null;
				// Starting i at 1 and stopping below 512 allows at most 511 pages per kind. The
				// page number i is shown in the progress message.
				for(int i=1; i<512; i++){
					_f1.showUserMessage_cft(null, ac.LongName + ": Getting Userlists which be created by @" + tg_scrname + " ... (Page " + i + ")",false);
					rslt = get_uListInfo(ac, tg_scrname, Ulist_Kind.Created, ref retStr, cursor_now, out cursor_nxt);
					if(twGirlsForm.DebugNow) log(mth + " 自リスト get_uListInfo() returned " + rslt);
					if(string.IsNullOrEmpty(cursor_nxt)) break;
					cursor_now = cursor_nxt;
				}

				// 他人の読リスト取得
				cursor_now = null;
				cursor_nxt = null;
				for(int i=1; i<512; i++){
					_f1.showUserMessage_cft(null, ac.LongName + ": Getting Userlists which @" + tg_scrname + " is subscribing ... (Page " + i + ")", false);
					rslt = get_uListInfo(ac, tg_scrname, Ulist_Kind.Subscribing, ref retStr, cursor_now, out cursor_nxt);
					if(twGirlsForm.DebugNow) log(mth + " 読リスト get_uListInfo() returned " + rslt);
					if(string.IsNullOrEmpty(cursor_nxt)) break;
					cursor_now = cursor_nxt;
				}

				// 他人の加リスト取得
				if(memberships){
					cursor_now = null;
					cursor_nxt = null;
					for(int i=1; i<512; i++){
						_f1.showUserMessage_cft(null, ac.LongName + ": Getting Userlists which @" + tg_scrname + " has been added to ... (Page " + i + ")",false);
						rslt = get_uListInfo(ac, tg_scrname, Ulist_Kind.HasBeenAddedTo, ref retStr, cursor_now, out cursor_nxt);
						if(twGirlsForm.DebugNow) log(mth + " 加リスト get_uListInfo() returned " + rslt);
						if(string.IsNullOrEmpty(cursor_nxt)) break;
						cursor_now = cursor_nxt;
					}
				}

				// Userlistが一つも無かった場合はnullを返す
				if(retStr != null && retStr.Length < 1){
					retStr = null;
				}

				// DebugFileへ内容を記録
				int count = 0;
				if(retStr != null){
					count = retStr.count();
					retStr.Log = _log;
					retStr.dump(mth);
				}

				_f1.showUserMessage_cft(null, ac.LongName + ": Got " + count + " Userlists of @" + tg_scrname, false);
				if(twGirlsForm.DebugNow) log(mth + KjString.str_End);
				return retStr;
			}
			catch(System.Exception e) {
				eLog(mth + e.ToString());
				return null;
			}
		}

		// ユーザーリスト選択リスト作成
		// 結果は、
		//   index +0: [種別] uri　(リスト名, メンバー数, 購読者数)
		//   index +1: uri
		//   index +2: [種別] ※説明 http://twitter.com/uri
		private string[] selectOthUserlistDialog_Netaget(TripleStr tStr) {
			// Turns collected rows into the three-strings-per-item array that KjSelectForm takes.
			// The array is sized Length * 3. The walk ends as soon as fetchNext returns the
			// NullIndex, yields no row, or yields no next node. A null tStr throws, and the catch
			// returns null.
			string mth = "[selectOthUserlistDialog_Netaget]";
			string[] retStr = null;
			int i_neta = 0;
			try{
				log(mth + KjString.str_Enter);
				retStr = new string[tStr.Length * 3];
				if(retStr.Length < 1) return null;
				TripleObj nextT = null;
				int nextIndex = -1;
				for(TripleObj t1 = tStr; t1 != null; t1 = nextT){
					// TripleStrObjを取得
					Object[] addr = null;
					if(t1.fetchNext(ref nextIndex, ref addr, ref nextT) == tStr.NullIndex) break;
					if(addr == null) break;
					if(nextT == null) break;

					string kind = addr[0] as string;
					string uri = addr[1] as string;
					KjString xml = new KjString(addr[2] as string);
					string cnt = xml.Xml_getElement("member_count", "");
					string s_cnt = xml.Xml_getElement("subscriber_count", "");
					string descr_s  = xml.Xml_getElement_wConv("description", "");
					descr_s = HttpAccess.convHtmlmetaToString(descr_s);
					descr_s = webPageFormParams.convFromHtmlMetaToChar(descr_s);
					string ulist_name  = xml.Xml_getElement_wConv("name", "");
					ulist_name = HttpAccess.convHtmlmetaToString(ulist_name);
					ulist_name = webPageFormParams.convFromHtmlMetaToChar(ulist_name);

					retStr[i_neta] = "[" + kind + "] " + uri + " \u3000(" + ulist_name + ", Contains " + cnt + " users, Subscribed by " + s_cnt + " users)";
					i_neta++;
					// The second string of each item is what the select form reports as
					// selectedValue. othUserlistSelectDialog_th passes it to othUserlist_follow as
					// the owner/slug list id.
					retStr[i_neta] = uri;
					i_neta++;
					// Third string: the kind tag, the decoded description after "※" when one
					// exists, and the list's web address.
					retStr[i_neta] = "[" + kind + "]";
					if(!string.IsNullOrEmpty(descr_s)) {
						retStr[i_neta] = retStr[i_neta] + " ※" + descr_s;
					}
					retStr[i_neta] = retStr[i_neta] + " http://twitter.com/" + uri;
					i_neta++;
				}

				log(mth + KjString.str_End);
				return retStr;
			}
			catch(Exception e){
				eLog(mth + e.ToString());

				if(twGirlsForm.DebugNow)
					MessageBox.Show(mth + e.ToString());

				return null;
			}
		}
		/// <summary>
		/// Opens a modeless input form asking for one of the user's accounts (field 1), a target
		/// screen name (field 2) and whether to include memberships (check box). The answer arrives
		/// later in showOthUserlistsDialogEv. Without any registered account, the form is never
		/// shown.
		/// </summary>
		public void showOthUserlistsDialog(){
			string mth = "[showOthUserlistsDialog]";
			try{
				log(mth + KjString.str_Enter);
				KjInputForm frmInput = new KjInputForm(_f1.Left + 10, _f1.Top + 10,
					"あるユーザーのユーザーリストをWeb表示、または、そのユーザーリストを購読(参照することを登録)します。", "Show/Subscribe Userlists of a Specific User", _f1.Env);
				if(twGirlsForm.DebugNow) frmInput.Log = _log;

				//アカウント読み込み
				StringUtil holder = new StringUtil(null, 0);
				_f1.MyAccounts.get_MyLongnameList_ex(ref holder, false, null);
				if(holder.Length < 1) {
					MessageBox.Show(_f1, "アカウントの登録がありません");
					return;
				}
				frmInput.set_selectList(1, ref holder, "Account: 参照に使用する(あなたの)アカウント", KjInputForm.SelectorType.Edittable | KjInputForm.SelectorType.Combo, 4096);
				frmInput.set_userFunc(1, "Info", new KjInputForm.DLG_selectorUserFunc(accountSettingDialog_showUserDescr));
				frmInput.P_MinLength[1] = 5;	// @abc@ で5文字

				// Field 2 is filled with the screen-name candidates from ScnFilter, and the same
				// filter applies its input settings to that field.
				StringUtil holder2 = _f1.ScnFilter.getScreenName_dialogSelectorCandidate();
				frmInput.set_selectList(2, ref holder2, "User: ユーザー名 (@abcd , etc)", false);
				_f1.ScnFilter.setScrnameParamSettings(ref frmInput, 2);

				frmInput.set_checkBox1("with Memberships: このユーザーを含むユーザーリストも取得", false, 0, null);

				// イベントハンドラ登録
				KjInputForm.InputEndEventHandler ev = new KjInputForm.InputEndEventHandler(showOthUserlistsDialogEv);
				frmInput.addEv_OnInputEnd(ev);

				// 表示
				frmInput.Obligatory = 0x03;
				frmInput.TopLevel = true;
				frmInput.Show(_f1);
			}
			catch(Exception e){
				if(twGirlsForm.DebugNow)
					MessageBox.Show(_f1, mth + e.ToString());
				eLog(mth + e.ToString());
			}
		}
		/// <summary>
		/// A cancelled form is ignored. Otherwise the network work runs on a Threader with priority
		/// -1, so the form's event returns at once.
		/// </summary>
		private void showOthUserlistsDialogEv(object s, InputEndEventArgs ev1) {
			try {
				if(!ev1.result) return;
				Threader thr = new Threader(showOthUserlistsDialog_th, new object[] { ev1 });
				thr.priority = -1;
				thr.go();
			}
			catch {}
		}
		/// <summary>
		/// Resolves the chosen account from field 1, gathers the target's lists, and builds the
		/// select rows. Each failure step shows its own message and stops. The select form is
		/// opened through execDlg_p2 rather than directly from this worker thread.
		/// </summary>
		private void showOthUserlistsDialog_th(object[] prms) {
			string mth = "[showOthUserlistsDialog_th]";
			try{
				log(mth + KjString.str_Enter);

				InputEndEventArgs ev1 = prms[0] as InputEndEventArgs;
				string scr_name = ev1.Select2;

				AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(ev1.Select1, false);
				if(ac == null){
					_f1.showUserMessage_cft("!アカウント「" + ev1.Select1 + "」がありません",
						"Account NotFound: " + ev1.Select1, false);
					return;
				}

				bool memberships = false;
				// check1 equal to 1 means the memberships box was ticked, which adds the third
				// paging pass.
				if(ev1.check1 == 1) memberships = true;

				TripleStr holder = collect_othUserlists(ac, scr_name, memberships);
				if(holder == null){
					_f1.showUserMessage_cft("!ユーザー @" + scr_name + " に関するユーザーリストはありません",
						"Userlist NotFound: @" + scr_name, false);
					return;
				}

				string[] neta = selectOthUserlistDialog_Netaget(holder);
				if(neta == null){
					_f1.showUserMessage_cft("!ユーザー @" + scr_name + " に関するユーザーリストの一覧を作成できません",
						"Userlist NotFound: @" + scr_name, false);
					return;
				}

				_f1.execDlg_p2(new twGirlsForm.DLG_p2(othUserlistSelectDialog), neta, ac.LongName);
				log(mth + KjString.str_End);
			}
			catch(Exception e){
				eLog(mth + e.ToString());
			}
		}


		/// <summary>
		/// Shows the gathered lists for the user to pick one to follow. set_userParam(-1, longname)
		/// makes the account's long name come back as user_str in the OK event. The title shows the
		/// item count, which is the array length divided by 3.
		/// </summary>
		private void othUserlistSelectDialog(object _neta, object _longname) {
			string mth = "[othUserlistSelectDialog]";
			try {
				string[] neta = _neta as string[];
				string longname = _longname as string;

				int neta_count = neta.Length/3;
				KjSelectForm.SelectOkEventHandler ev;
				KjSelectForm frmSelect = new KjSelectForm(_f1.Left + 10, _f1.Top + 10, _f1.Env, neta, 0, "アカウント「" + longname + "」でフォローするリストの選択 (全" + neta_count + "件、[Info]ボタンでWeb表示)");
				ev = new KjSelectForm.SelectOkEventHandler(othUserlistSelectDialogEv);
				frmSelect.addEv_OnSelectOk(ev);
				frmSelect.TopLevel = true;
				frmSelect.MultiSelect = false;
				frmSelect.set_userParam(-1, longname);
				frmSelect.FormWidth = _f1.Width;
				// The Info button is routed to the same web-view handler the own-list dialogs use.
				frmSelect.noticeCurrentItem = new KjSelectForm.DLG_noticeCurrentItem(show_uList_dialog_InfoButton);
				frmSelect.Show(_f1);
			}
			catch (Exception e) {
				eLog(mth + e.ToString());
				if(twGirlsForm.DebugNow) MessageBox.Show(mth + e.ToString());
			}
		}
		/// <summary>
		/// Runs the follow on a worker thread so the select form's event returns at once.
		/// </summary>
		private void othUserlistSelectDialogEv(object s, SelectOkEventArgs ev2)
		{
			try
			{
				Threader thr = new Threader(othUserlistSelectDialog_th, new object[] { ev2 });
				thr.go();
			}
			catch{}
		}
		/// <summary>
		/// Follows the selected owner/slug list with the account named in user_str. On success, the
		/// list is recorded as referenced by that account, and the response is parsed as list XML
		/// to fill its details and numeric id, so it shows up in the own-list dialogs without a
		/// refresh.
		/// </summary>
		private void othUserlistSelectDialog_th(object[] prms) {
			string mth = "[othUserlistSelectDialog_th]";
			try {
				log(mth + KjString.str_Enter);
				SelectOkEventArgs ev = prms[0] as SelectOkEventArgs;
				string my_scrname = ev.user_str;

				AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(my_scrname, false);
				if(ac == null){
					_f1.showUserMessage_cft("!アカウント「" + my_scrname + "」がありません",
						my_scrname + ": Account NotFound", false);
					return;
				}

				_f1.showUserMessage_cft(null, my_scrname + ": list " + ev.selectedValue, true);
				string rslt = othUserlist_follow(ac, ev.selectedValue);
				log(mth + " othUserlist_follow() returned " + rslt);
				if(rslt.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
					_f1.showUserMessage_cft("!アカウント「" + my_scrname + "」で「" + ev.selectedValue + "」のリストをフォローできません"
						+ KjString.CrLf + rslt, my_scrname + ": Cannot follow the list " + ev.selectedValue, false);
					return;
				}
				else {
					_f1.showUserMessage_cft("アカウント「" + my_scrname + "」で「" + ev.selectedValue + "」のリストをフォローしました",
						my_scrname + ": Followed the list " + ev.selectedValue, false);
					// リストのキャッシュ
					uLists_reg(ev.selectedValue, ac.ScreenName);
					uListInfo_reg(ev.selectedValue, new KjString(rslt));
				}
				log(mth + KjString.str_End);
			}
			catch(Exception e) {
				eLog(mth + e.ToString());
				if(twGirlsForm.DebugNow)
					MessageBox.Show(mth + e.ToString());
			}
		}

		// フォロー
		// HTTP POST /1/:id/subscribers
		// parameters
		// list_id :: The id of the list to subscribe
		public string othUserlist_follow(AccountContainer ac, string list_id) {
			// Subscribes the account to list_id, given as "owner/slug". The URL uses the whole id,
			// and the list_id parameter carries only the part after '/': "abc/friends" sends
			// "list_id=friends". The raw response is returned, or NGEX_PREFIX plus the exception
			// text.
			string mth = "[othUserlist_follow][" + ac.LongName + "]";
			try{
				if(twGirlsForm.DebugNow){
					mth += "[" + list_id + "]";
					log(mth + KjString.str_Enter);
				}
				oAuthTwitter tw = ac.get_oAuthTwitter();
				if(tw == null) {
					return KjString.NG_PREFIX + " Account Error of " + ac.LongName;
				}
				string url = "http://api.twitter.com/1/" + list_id + "/subscribers.xml";
				KjString ksTmp1 = new KjString(list_id);
				ksTmp1.useLatter('/');
				string postdata = "list_id=" + ksTmp1.String;
				int rsltCode = 0;
				string resp = tw.oAuthWebRequest(oAuthTwitter.Method.POST, url, postdata, ref rsltCode);
				if(twGirlsForm.DebugNow){
					log(mth + " rsltCode=" + rsltCode + " " + url + ":" + KjString.CrLf + resp);
				}
				if(twGirlsForm.DebugNow) log(mth + KjString.str_End);
				return resp;
			}
			catch(Exception e) {
				eLog(mth + e.ToString());
				return KjString.NGEX_PREFIX + e.ToString();
			}
		}

		// フォロー解除
		// HTTP POST /1/:id/subscribers (_method=DELETE)
		private string othUserlist_unfollow(AccountContainer ac, string list_id) {
			// Unsubscribes by POSTing to the same subscribers URL with "_method=DELETE" as the
			// body, so a POST carries the delete. The raw response, or NGEX_PREFIX with the
			// exception, is returned for the caller to test.
			string mth = "[othUserlist_unfollow][" + ac.LongName + "]";
			try{
				if(twGirlsForm.DebugNow){
					mth += "[" + list_id + "]";
					log(mth + KjString.str_Enter);
				}
				oAuthTwitter tw = ac.get_oAuthTwitter();
				if(tw == null) {
					return KjString.NG_PREFIX + " Account Error of " + ac.LongName;
				}
				string url = "http://api.twitter.com/1/" + list_id + "/subscribers.xml";
				string postdata = "_method=DELETE";
				int rsltCode = 0;
				string resp = tw.oAuthWebRequest(oAuthTwitter.Method.POST, url, postdata, ref rsltCode);
				if(twGirlsForm.DebugNow){
					log(mth + " rsltCode=" + rsltCode + " " + url + ":" + KjString.CrLf + resp);
				}
				if(twGirlsForm.DebugNow) log(mth + KjString.str_End);
				return resp;
			}
			catch(Exception e) {
				eLog(mth + e.ToString());
				return KjString.NGEX_PREFIX + e.ToString();
			}
		}

		// ==================================================================
		// 自分のユーザーリスト取得と表示
		// ==================================================================
		public void collect_myUserlists(AccountContainer ac) {
			// Refreshes the cache tables for the account's own created lists, then its subscribed
			// lists. Passing a null name makes get_uListInfo use the account itself with caching
			// on. The collected rows are used only for a debug dump; the lasting effect is the
			// refreshed tables.
			string mth = "[collect_myUserlists]";
			try{
				if(twGirlsForm.DebugNow){
					mth += "[" + ac.LongName + "]";
					log(mth + KjString.str_Enter);
				}

				ac.get_oAuthTwitter();

				string rslt = null;
				TripleStr retStr = null;

				// 自リスト取得
				string cursor_now = null;
				string cursor_nxt = null;
				// Same 511-page cap as collect_othUserlists. Each kind stops at the first page
				// without a usable next cursor.
				for(int i=1; i<512; i++){
					rslt = get_uListInfo(ac, null, Ulist_Kind.Created, ref retStr, cursor_now, out cursor_nxt);
					if(twGirlsForm.DebugNow) log(mth + " 自リスト get_uListInfo() returned " + rslt);
					if(string.IsNullOrEmpty(cursor_nxt)) break;
					cursor_now = cursor_nxt;
				}

				// 読リスト取得
				cursor_now = null;
				cursor_nxt = null;
				for(int i=1; i<512; i++){
					rslt = get_uListInfo(ac, null, Ulist_Kind.Subscribing, ref retStr, cursor_now, out cursor_nxt);
					if(twGirlsForm.DebugNow) log(mth + " 読リスト get_uListInfo() returned " + rslt);
					if(string.IsNullOrEmpty(cursor_nxt)) break;
					cursor_now = cursor_nxt;
				}

				// DebugFileへ内容を記録
				if(retStr != null && twGirlsForm.DebugNow){
					retStr.Log = _log;
					retStr.dump(mth);
				}
				if(twGirlsForm.DebugNow) log(mth + KjString.str_End);
			}
			catch(System.Exception e) {
				eLog(mth + e.ToString());
			}
		}

		// ユーザーリスト選択リスト作成
		// 結果は、
		//   index +0: ユーザーリスト名　(uri, メンバー数, 購読者数)   ☑参照アカウント
		//   index +1: リストId(数値)/参照アカウント
		//   index +2: [Private] ※説明 http://twitter.com/uri
		private string[] select_uList_dialog_netaGet() {
			// Builds three strings per cached list from uLists, in the table's enumeration order.
			// It holds the uLists lock while uListInfo_get takes the uListInfo lock, so here the
			// two locks nest in that order. If anything throws, three null strings are returned
			// instead.
			string[] retStr = null;
			try{
				lock(uLists.SyncRoot) {
					retStr = new string[uLists.Count * 3];
					int i_neta = 0;
					foreach(Object o1 in uLists.Keys) {
						string neta = uLists[o1] as string;
						string uri  = o1 as string;
						if(neta == null) neta = string.Empty;
						bool isPrivate;
						int count, s_count;
						string text;
						string ulist_name;
						string listId_num;
						uListInfo_get(uri, out isPrivate, out count, out s_count, out text, out ulist_name, out listId_num);
						// Display line: the list name, then uri and counts, then "☑" and the
						// referencing accounts, with each '☯' in the packed string shown as a
						// comma.
						retStr[i_neta] = ulist_name + " \u3000(" + uri + ", Contains " + count + " users, Subscribed by " + s_count + " users)   ☑" + neta.Replace('☯', ',');
						i_neta++;
						// Selected value: numeric id, '/', then the packed accounts, such as
						// "123456/abc" for one account. Later handlers take the part before the
						// first '/' as the id.
						retStr[i_neta] = listId_num + "/" + neta;
						i_neta++;
						// Third string: "[Private]" or nothing, the description after "※" when
						// present, then the list's web address.
						if(isPrivate) {
							retStr[i_neta] = "[Private]";
						}
						else {
							retStr[i_neta] = "";
						}
						if(!string.IsNullOrEmpty(text)) {
							retStr[i_neta] = retStr[i_neta] + " ※" + text;
						}
						retStr[i_neta] = retStr[i_neta] + " http://twitter.com/" + uri;
						i_neta++;
					}
				}
				return retStr;
			}
			catch{
				retStr = new string[3];
				return retStr;
			}
		}

		/// <summary>
		/// Keeps only the rows whose list is owned by one of the user's accounts. Rows come from
		/// neta, or from the cache when neta is null or shorter than 3. Each row's id, the part
		/// before '/', is looked up to get its uri, and the uri's part before '/' is the owner; for
		/// example "123/abc" gives "abc/friends" and owner "abc". Rows with an unknown id are
		/// skipped, and null is returned when none remain.
		/// </summary>
		private string[] selectNeta_myUserList(string[] neta){
			string mth = "[selectNeta_myUserList]";
			try {
				log(mth + KjString.str_Enter);
				if(neta == null || neta.Length < 3) {
					neta = select_uList_dialog_netaGet();
					if(neta == null) {
						log(mth + KjString.str_End + " (No UserList)");
						return null;
					}
				}
				log(mth + " neta.Length=" + neta.Length);
				// An empty cache gives a zero-length array rather than null, so this second check
				// is what stops it.
				if(neta.Length < 1) return null;

				// 選択可能リスト作成
				string retStr;
				StringUtil holder = new StringUtil(null, 0);
				for(int i=0; i<neta.Length; i+=3) {
					string key = neta[i];		// 表示文字列
					string uri = neta[i + 1];	// リストId(数値)/参照アカウント
					string url = neta[i + 2];	// 説明とurl

					KjString ksTmp1 = new KjString(uri);
					ksTmp1.useFormer('/');
					string full_name = uListNum_getUri(ksTmp1.String);
					if(string.IsNullOrEmpty(full_name)) continue;

					ksTmp1.String = full_name;
					ksTmp1.useFormer('/');
					log(mth + " checking owner... str1=" + uri + " uri=" + full_name);

					// 自分が作成したリストのみ
					if(_f1.MyAccounts.isMyScrname(ksTmp1.String))
					{
						holder.@add(key);
						holder.@add(uri);
						holder.@add(url);
					}
				}
				if(holder.Length < 1) {
					log(mth + KjString.str_End + " (No Created UserList)");
					return null;
				}

				// 配列で返す
				string[] ret = new string[holder.Length];
				int j = 0;
				// getTop(true) takes entries from the front of the holder, so this loop copies
				// them in their added order and ends when the holder is empty.
				for(;;) {
					retStr = holder.getTop(true);
					if(retStr == null) break;
					ret[j] = retStr;
					j++;
				}
				log(mth + KjString.str_End);
				return ret;
			}
			catch (System.Exception e) {
				eLog(mth + e.ToString());
				return null;
			}
		}

		// 自分のユーザーリスト一覧の表示
		public void show_uList_dialog(int mode)
		{
			// Lists every cached list for viewing. Mode 2 turns the same form into an unsubscribe
			// picker. The mode comes back as user_int in show_uList_dialog_Ev.
			string mth = "[show_uList_dialog]";
			try
			{
				string mess = "Show: 表示するユーザーリストの選択 (Webで表示する場合は[Info]ボタン)";
				if(mode == 2) mess = "Unsubscribe: ユーザーリストの購読(参照登録)を解除";

				KjSelectForm frmSelect = new KjSelectForm(_f1.Left + 10, _f1.Top + 10,
					_f1.Env, select_uList_dialog_netaGet(), 0, mess);

				KjSelectForm.SelectOkEventHandler ev = new KjSelectForm.SelectOkEventHandler(show_uList_dialog_Ev);
				frmSelect.addEv_OnSelectOk(ev);
				frmSelect.TopLevel = true;
				frmSelect.MultiSelect = false;
				frmSelect.FormWidth = 800;

				frmSelect.set_userParam(mode, null);
				frmSelect.noticeCurrentItem = new KjSelectForm.DLG_noticeCurrentItem(show_uList_dialog_InfoButton);
				frmSelect.Show(_f1);
			}
			catch (System.Exception e){
				eLog(mth + e.ToString());
			}
		}

		/// <summary>
		/// Opens a list's web page from a selected value such as "123/abc". The part before '/' is
		/// the numeric id, which uListNum turns into "owner/slug". When the slug part is empty, the
		/// owner's memberships page is opened instead. An unknown id, or a uri without '/', logs
		/// the problem and returns false.
		/// </summary>
		private bool show_uList_dialog_InfoButton(string info) {
			string mth = "[show_uList_dialog_InfoButton]";
			try {
				log(mth + KjString.str_Enter + ", info=" + info);
				KjString ks = new KjString(info);
				// When there is no '/', the whole string is taken as the id.
				if(ks.Divide("/", null)) ks.useFormer();
				string listId_num = ks.String;
				string uri = uListNum_getUri(listId_num);
				if(string.IsNullOrEmpty(uri)) {
					eLog(mth + " Bad param, info=" + info);
					if(twGirlsForm.DebugNow)
						MessageBox.Show(mth + "[DEBUG] Bad param: " + info);
					return false;
				}
				ks.String = uri;
				if(!ks.Divide("/", null)) {
					eLog(mth + " Bad uri, uri=" + uri + " info=" + info);
					if(twGirlsForm.DebugNow)
						MessageBox.Show(mth + "[DEBUG] Bad uri: " + uri);
					return false;
				}
				string owner = ks.DivFormer;
				string listName = ks.DivLatter;

				// 一般的なユーザーリスト閲覧URL
				if(string.IsNullOrEmpty(listName)) {
					string url1 = "http://twitter.com/" + owner + "/lists/memberships";
					_f1.Env.execWebApp(url1);
					return true;
				}

				// 特定のユーザーリストの閲覧
				listName = HttpAccess.convHtmlmetaToString(listName);
				string url = "http://twitter.com/" + owner + "/" + listName;
				_f1.Env.execWebApp(url);
				log(mth + KjString.str_End + " (url=" + url + ")");
				return true;
			}
			catch(Exception e) {
				eLog(mth + e.ToString());
				return false;
			}
		}

		// ダイアログ選択結果
		private void show_uList_dialog_Ev(object s, SelectOkEventArgs ev)
		{
			// Hands the selection to a worker thread, which goes straight back to the form through
			// execDlg_p1 to open the second page. In debug mode the mode and value are shown
			// first.
			string mth = "[show_uList_dialog_Ev]";
			try
			{
				if(twGirlsForm.DebugNow){
					MessageBox.Show(_f1, mth + "[DEBUG] mode=" + ev.user_int + " ev.selectedValue=" + ev.selectedValue);
				}

				Threader thr = new Threader(showUlistDialog_goPage2_th, new object[] { ev });
				thr.go();
			}
			catch {}
		}

		// 2ページ目へ
		private void showUlistDialog_goPage2_th(object[] prms)
		{
			try {
				Thread.Sleep(0);
				_f1.execDlg_p1(new twGirlsForm.DLG_p1(dlg_showUlistDialogPage2), prms);
			}
			catch {}
		}
		/// <summary>
		/// Second page for a selected list. The value's numeric id is replaced by the list's cached
		/// owner/slug uri, which is then split at '/' twice: owner, slug, and the rest is unpacked
		/// into the accounts offered. An id not in the cache ends here without a message, and an
		/// empty unpack shows an "unknown account" box.
		/// </summary>
		private void dlg_showUlistDialogPage2(Object o_prms){
			string mth = "[dlg_showUlistDialogPage2]";
			try {
				log(mth + KjString.str_Enter);

				object[] prms = o_prms as object[];
				SelectOkEventArgs ev1 = prms[0] as SelectOkEventArgs;

				KjString ks = new KjString(uListNum_getUri(ev1.selectedValue.Split('/')[0]) + ev1.selectedValue.Substring(ev1.selectedValue.IndexOf('/')));
				if(!ks.Divide("/", null)) return;
				string listId_num = ks.DivFormer;
				ks.useLatter();
				if(!ks.Divide("/", null)) return;
				string scr_name = ks.DivFormer;
				string listId_slug = ks.DivLatter;
				string listId = listId_num + "/" + scr_name;
				string[] myScrNames = KjString.yinyangUnpack(listId_slug);
				if(myScrNames == null || myScrNames.Length < 1) {
					MessageBox.Show(_f1, mth + " アカウント不明 ev.selectedValue=" + ev1.selectedValue);
					return;
				}

				// 登録解除の場合
				if(ev1.user_int == 2) {
					KjInputForm frmInput = new KjInputForm(_f1.Left + 10, _f1.Top + 10,
						"リスト「" + listId + "」の参照を解除します", "Unsubscribe: " + listId + "  (" + listId_slug.Replace('☯', ',') + ")", _f1.Env);

					StringUtil holder1 = new StringUtil(null, 0);
					for(int i=0; i < myScrNames.Length; i++) {
						holder1.@add(myScrNames[i]);
					}
					frmInput.set_selectList(1, ref holder1, "Account: アカウント", true);

					KjInputForm.InputEndEventHandler evh1 = new KjInputForm.InputEndEventHandler(showUlistDialogPage3_Ev);
					frmInput.addEv_OnInputEnd(evh1);

					frmInput.Obligatory = 0x01;
					frmInput.TopLevel = true;
					frmInput.UserObj = ev1;
					frmInput.Show(_f1);
					log(mth + KjString.str_End);
					return;
				}

				// 表示の場合
				KjInputForm frmInput2 = new KjInputForm(_f1.Left + 10, _f1.Top + 10,
					"リスト「" + listId + "」を表示します", "Show List:" + listId + "  (" + listId_slug.Replace('☯', ',') + ")", _f1.Env);

				StringUtil holder = new StringUtil(null, 0);
				for(int i=0; i < myScrNames.Length; i++) {
					holder.@add(myScrNames[i]);
				}
				frmInput2.set_selectList(1, ref holder, "Account: アカウント", true);

				// Tab candidates: scr_name, "@" plus the id, "tmp", and then the current and
				// closed tabs except those whose names end in "Search".
				StringUtil holder2 = new StringUtil(null, 0);
				holder2.@add(scr_name);
				holder2.@add("@" + listId_num);
				holder2.@add("tmp");
				StringUtil holder_b = _f1.targetTab_info(twGirlsForm.CTN_flags.CurrentAndClosed);
				if(holder_b != null) {
					holder_b.deleteALL_if("Search", StringUtil.cmpMode.EndWith);
					holder2.moveFrom(holder_b);
				}
				frmInput2.set_selectList(2, ref holder2, "Tab: 表示先", false);
				// The tab name is converted to filename-safe characters, trimmed of spaces and
				// line breaks, and limited to 32 characters, since it names the tab used for
				// storage.
				frmInput2.P_FilenameCharConv[2] = 2;
				frmInput2.P_TrimChars[2] = KjString.SpCrLfString;
				frmInput2.P_MaxLength[2] = 32;

				twAccessInterval.get_inputSelector(frmInput2, 3, "Interval: 自動更新間隔", 60, 300);

				KjInputForm.InputEndEventHandler evh = new KjInputForm.InputEndEventHandler(showUlistDialogPage2_Ev);
				frmInput2.addEv_OnInputEnd(evh);

				// 表示
				frmInput2.Obligatory = 0x07;
				frmInput2.TopLevel = true;
				frmInput2.UserObj = ev1;
				frmInput2.Show(_f1);
				log(mth + KjString.str_End);
			}
			catch(Exception e) {
				eLog(mth + e.ToString());
			}
		}
		/// <summary>
		/// A cancelled form does nothing. Otherwise the collection is registered on a worker
		/// thread.
		/// </summary>
		private void showUlistDialogPage2_Ev(object s, InputEndEventArgs ev) {
			try{
				if(!ev.result) return;
				Threader thr = new Threader(showUlistDialogPage2_th, new object[] { ev });
				thr.go();
			}
			catch{}
		}
		/// <summary>
		/// Starts periodic collection. The event key is Cmd_uList plus the packed pair
		/// {"owner/slug", chosen account}. showUlistDialogPage3_th builds the same key to stop it,
		/// so both must stay in step.
		/// </summary>
		private void showUlistDialogPage2_th(object[] prms)
		{
			string mth = "[showUlistDialogPage2_th]";
			try {
				if(twGirlsForm.DebugNow){
					log(mth + KjString.str_Enter);
				}

				InputEndEventArgs ev2 = prms[0] as InputEndEventArgs;

				SelectOkEventArgs ev1 = ev2.UserObj as SelectOkEventArgs;
				KjString ks = new KjString(uListNum_getUri(ev1.selectedValue.Split('/')[0]) + ev1.selectedValue.Substring(ev1.selectedValue.IndexOf('/')));
				if(!ks.Divide("/", null)) return;
				string listId_num = ks.DivFormer;
				ks.useLatter();
				if(!ks.Divide("/", null)) return;
				string scr_name = ks.DivFormer;
				string listId = listId_num + "/" + scr_name;

				string _dlStr_p1;
				// event_keyはリストIdとアカウント名
				string[] prms_p1 = new string[2];
				prms_p1[0] = listId;
				prms_p1[1] = ev2.Select1;
				_dlStr_p1 = KjString.yinyangPack(prms_p1);

				string event_key = twGirlsForm.Cmd_uList + _dlStr_p1;
				if(twGirlsForm.DebugNow) {
					log(mth + " event_key=" + event_key + " ev2.Select1=" + ev2.Select1);
				}
				// select2: 保存ファイル名
				// select3: 更新間隔(s)
				int interval = 180;
				// The interval starts at 180 seconds and is replaced from field 3. Anything below
				// 20 is raised to 20, so an entry of "5" runs every 20 seconds.
				KjString.convertToInt32_strict(ev2.Select3, ref interval);
				if(interval < 20) interval = 20;
				if(twGirlsForm.DebugNow) log(mth + " interval=" + interval);

				// 保存用タブ登録
				_f1.targetTab_reg(event_key, ev2.Select2);
				log(mth + " targetTab登録 event_key=" + event_key + " pageId_str=" + ev2.Select2);

				// 登録
				twGirlsForm.timeEv.regEvent_sync(event_key, 0, interval);

				if(twGirlsForm.DebugNow) log(mth + KjString.str_End);
			}
			catch(Exception e) {
				eLog(mth + e.ToString());
			}
		}


		// 登録解除画面から来た時
		private void showUlistDialogPage3_Ev(object s, InputEndEventArgs ev) {
			try{
				if(!ev.result) return;
				Threader thr = new Threader(showUlistDialogPage3_th, new object[] { ev });
				thr.go();
			}
			catch{}
		}
		/// <summary>
		/// Stops collection and unsubscribes the chosen account from the list. If the first account
		/// lookup fails, the method returns either way; the fallback lookup only decides whether
		/// the "not found" message is shown.
		/// </summary>
		private void showUlistDialogPage3_th(object[] prms)
		{
			string mth = "[showUlistDialogPage3_th]";
			try {
				if(twGirlsForm.DebugNow) {
					log(mth + KjString.str_Enter);
				}

				InputEndEventArgs ev2 = prms[0] as InputEndEventArgs;

				SelectOkEventArgs ev1 = ev2.UserObj as SelectOkEventArgs;
				KjString ks = new KjString(uListNum_getUri(ev1.selectedValue.Split('/')[0]) + ev1.selectedValue.Substring(ev1.selectedValue.IndexOf('/')));
				if(!ks.Divide("/", null)) return;
				string listId_num = ks.DivFormer;
				ks.useLatter();
				if(!ks.Divide("/", null)) return;
				string scr_name = ks.DivFormer;
				string my_scrname = ev2.Select1;

				AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(my_scrname, false);
				if(ac == null){
					ac = powerRetweet.getAccount(_f1, my_scrname);
					if(ac == null) {
						_f1.showUserMessage_cft("!アカウント「" + my_scrname + "」がありません",
							"Account NotFound: " + my_scrname, false);
					}
					return;
				}

				// Eventを削除
				string listid_full = listId_num + "/" + scr_name;
				string _dlStr_p1;
				// event_keyはリストIdとアカウント名
				string[] prms_p1 = new string[2];
				prms_p1[0] = listid_full;
				prms_p1[1] = ev2.Select1;
				_dlStr_p1 = KjString.yinyangPack(prms_p1);

				string event_key = twGirlsForm.Cmd_uList + _dlStr_p1;
				if(twGirlsForm.DebugNow) {
					log(mth + " event_key=" + event_key + " my_scrname=" + my_scrname);
				}
				twGirlsForm.timeEv.del_event_sync(event_key);
				if(twGirlsForm.DebugNow) {
					LongUtil uti = new LongUtil(null, 0, -1);
					StringUtil sutl = twGirlsForm.timeEv.getInfo_Events_sync(ref uti);
					sutl.dump(_log, mth + "[timeEv]");
					uti.dump(_log);
				}

				// 登録解除
				string rslt = othUserlist_unfollow(ac, listid_full);
				if(rslt.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
					_f1.showUserMessage_cft("!アカウント「" + my_scrname + "」で、リスト「" + listid_full + "」を解除できません。"
						+ KjString.CrLf + KjString.CrLf + rslt,
						ac.LongName + ": Cannot Unsubscribe \"" + listid_full + "\"", false);
					if(twGirlsForm.DebugNow) {
						log(mth + KjString.str_End);
					}
					return;
				}

				// 結果取得
				KjString ks2 = new KjString(rslt);
				// uri
				string ulist_name = ks2.Xml_getElement("uri", "");
				// リスト名
				string list_id = ks2.Xml_getElement_wConv("name", "");
				list_id = HttpAccess.convHtmlmetaToString(list_id);
				list_id = webPageFormParams.convFromHtmlMetaToChar(list_id);

				_f1.showUserMessage_cft("アカウント「" + my_scrname + "」によるリスト「" + listid_full + "」の登録を解除しました。"
					+ KjString.CrLf + KjString.CrLf + "URI: " + ulist_name + KjString.CrLf + "Name: " + list_id,
					ac.LongName + ": Unsubscribed \"" + listid_full + "\" (" + list_id + ")", false);

				// キャッシュも削除
				uLists_del(listid_full, my_scrname);

				if(twGirlsForm.DebugNow) {
					log(mth + KjString.str_End);
				}
			}
			catch(Exception e) {
				eLog(mth + e.ToString());
			}
		}

		// listのtweet一覧取得
		public int getXml_uListTimeline(int page, string event_key, AccountContainer ac, string list_id, long sinceId, long maxId, out long minId, ref twRecvInfo tweets) {
			// Reads one page of up to 200 statuses of list_id, given as "owner/slug", which
			// becomes "owner/lists/slug" in the path. Statuses that pass the tab's filters are
			// added to tweets under the event's tab. minId returns the lowest status id seen, or
			// -1, for paging older. The highest id is saved as the account's latest id for the
			// list. The return is the number of statuses read, filtered ones included.
			string mth = "[getXml_uListTimeline]";
			int count = 0;
			minId = -1;
			try {
				if(twGirlsForm.DebugNow){
					mth = mth +  "[ev=" + event_key + "][listId=" + list_id + "][page=" + page + "]";
					log(mth + KjString.str_Enter + ", sinceId=" + sinceId + " maxId=" + maxId + " longName=" + ac.LongName);
				}

				oAuthTwitter os = ac.get_oAuthTwitter();
				if(os == null) {
					return 0;
				}

				if(tweets == null) tweets = new twRecvInfo(_f1);
				twGirlsForm.resultMsg info = twGirlsForm.resultMsg.uList;

				long write_id_max = 0;

				// For example "abc/friends" becomes "abc/lists/friends".
				string str_A1 = list_id.Replace("/", "/lists/");
				string path = "http://api.twitter.com/1/" + str_A1 + "/statuses.xml";
				string postdata = "";
				// Each parameter is added with a leading '&', and the Trim drops the first one.
				// sinceId 100 and maxId 0 give "since_id=100&count=200".
				if(sinceId > 0) postdata += "&since_id=" + sinceId.ToString();
				if(maxId > 0) postdata += "&max_id=" + maxId.ToString();
				postdata += "&count=200";
				postdata = postdata.Trim('&');
				int rsltCode = 0;
				string rslt = os.oAuthWebRequest(oAuthTwitter.Method.GET, path, postdata, ref rsltCode);
				if(twGirlsForm.DebugNow) log(mth + " page=" + page + " rsltCode=" + rsltCode + " " + path + ":" + KjString.CrLf + rslt);

				// 結果確認
				if(_f1.resultChecker(ac, rslt, page, info, ac.LongName, list_id) == false) {
					return 0;
				}

				// フィルタの取得
				Hashtable filter_unm = _f1.get_tabFilterSnam(event_key, TwTabMngr.str_Timeline);
				Hashtable filter_txt = _f1.get_tabFilterText(event_key, TwTabMngr.str_Timeline);

				//filtering
				string str_a1 = "<status>";
				string str_a2 = "</status>";
				int idx = 0;
				int x_tags;
				// Scans each <status>…</status> block, then resumes after the closing tag. An
				// unmatched opening tag ends the scan.
				while((x_tags = rslt.IndexOf(str_a1, idx, StringComparison.Ordinal)) >= 0) {
					x_tags += str_a1.Length;
					int y_tags = rslt.IndexOf(str_a2, x_tags, StringComparison.Ordinal);
					if(y_tags < 0) break;

					int len = y_tags - x_tags;
					// This while runs at most once per status and is used as a block that break
					// can leave. A status with no parsable id or no screen name is skipped
					// uncounted.
					while(len > 0) {
						KjString tweet_str = new KjString(rslt.Substring(x_tags ,len));
						// The retweeted_status element, when present and non-empty, is passed
						// along so the screen name and text come from the original tweet.
						KjString urls1      = new KjString(tweet_str.Xml_getElement("retweeted_status", null));
						if(urls1.NOZLS) urls1 = null;

						string writeId    = tweet_str.Xml_getElement("id", null);
						//書込日(書込時刻)
						long writeId_l = 0;
						if(!KjString.convertToInt64(writeId, ref writeId_l)) break;
						// 最大値取得
						if(writeId_l > write_id_max) write_id_max = writeId_l;
						// minId starts at -1, so the first id sets it, and each lower id replaces
						// it.
						if(minId < 0) minId = writeId_l;
						else if(minId > writeId_l) minId = writeId_l;

						//呟いたユーザーのスクリーンネーム
						string scrname = _f1.getFromXml_scrname(tweet_str, urls1);
						if(scrname == null) break;
						string rt_orig_text = _f1.getFromXml_text(tweet_str, urls1, "");

						if(twGirlsForm.DebugNow) log(mth + "[DEBUG] writeId=" + writeId + " " + rt_orig_text);

						// tweets.add runs only when filtering returns false. The tab id is looked
						// up from the event key for each status.
						if(_f1.filtering(tweets, info, ac.ScreenName, tweet_str.String, ac.LongName, filter_unm, scrname, filter_txt, rt_orig_text) == false){
							string tabIdStr = _f1.targetTab_get_pageIdStr(event_key);
							tweets.add(tabIdStr, info, ac.ScreenName, tweet_str.String, ac.LongName);
						}
						// Statuses that filtering held back are still counted.
						count++;
						break;
					}
					idx = y_tags + str_a2.Length;
				}
				log(mth + " totalCount=" + count + ", tableCount=" + tweets.tableCount +
					" writeId_max=" + write_id_max + " sinceId=" + sinceId + " maxId=" + maxId + " minId=" + minId);

				// The latest id is stored only when at least one id was parsed, so an empty page
				// keeps the earlier mark.
				if(write_id_max > 0){
					ac.LatestId_set(list_id, write_id_max, false);
				}
				if(twGirlsForm.DebugNow) log(mth + KjString.str_End);
			}
			catch(System.Exception e) {
				eLog(mth + e.ToString());
			}
			return count;
		}

		// ==================================================================
		// ユーザーリストの定期収集停止
		// ==================================================================
		private string[] stopUlistDialog_netaGet() {
			// Builds select rows for the running list-collection events. The timed-event keys are
			// kept only if they start with "#uList:", and Substring(7) drops those seven
			// characters before unpacking. prms[0] is the list id and prms[1] the account. The
			// whole key is the row's value, so the stop handler can delete it directly. Null means
			// no such event, or an error.
			try {
				LongUtil uti = null;
				StringUtil holder = twGirlsForm.timeEv.getInfo_Events_sync(ref uti);
				if(holder == null || holder.Length < 1) return null;

				// ユーザーリストのイベントのみ残す
				holder.deleteALL_if("#uList:", StringUtil.cmpMode.NotStartWith);
				if(holder.Length < 1) return null;

				string[] retStr = new string[holder.Length * 3];
				int i_neta = 0;
				while(true) {
					string event_key = holder.getTop(true);
					if(event_key == null) break;
					string[] prms = KjString.yinyangUnpack(event_key.Substring(7));
					retStr[i_neta] = prms[0] + "   ☑" + prms[1];
					i_neta++;
					retStr[i_neta] = event_key;
					i_neta++;

					bool isPrivate;
					int count, s_count;
					string text;
					string ulist_name;
					string listId_num;
					// Details are looked up with the packed list id. When the tables hold nothing
					// under that string, the defaults give a row without "[Private]" or a
					// description.
					uListInfo_get(prms[0], out isPrivate, out count, out s_count, out text, out ulist_name, out listId_num);
					if(isPrivate) {
						retStr[i_neta] = "[Private]";
					}
					else {
						retStr[i_neta] = "";
					}
					if(!string.IsNullOrEmpty(text)) {
						retStr[i_neta] = retStr[i_neta] + " ※" + text;
					}
					retStr[i_neta] = retStr[i_neta] + " http://twitter.com/" + prms[0];
					i_neta++;
				}
				return retStr;
			}
			catch {
				return null;
			}
		}

		/// <summary>
		/// Shows a notice when nothing is being collected. Otherwise it opens a modal multi-select
		/// form of running list events.
		/// </summary>
		public void stopUlistDialog() {
			string mth = "[stopUlistDialog]";
			try {
				string[] neta = stopUlistDialog_netaGet();
				if(neta == null) {
					PopupMessage pop = new PopupMessage(_f1.Left + 10, _f1.Top + 10,
						"現在定期収集中のユーザーリストはありません。" + KjString.CrLf + "(No Active uList)", 15, _f1.Env);
					pop.Show(_f1);
					return;
				}

				KjSelectForm frmSelect = new KjSelectForm(_f1.Left + 10, _f1.Top + 10,
					_f1.Env, neta, 0, "定期収集を停止するユーザーリストの選択");
				KjSelectForm.SelectOkEventHandler ev = new KjSelectForm.SelectOkEventHandler(stopUlistDialog_Ev);
				frmSelect.addEv_OnSelectOk(ev);
				frmSelect.TopLevel = true;
				frmSelect.MultiSelect = true;
				frmSelect.ShowDialog(_f1);
			}
			catch(Exception e) {
				eLog(mth + e.ToString());
			}
		}
		private void stopUlistDialog_Ev(object s, SelectOkEventArgs ev) {
			try {
				Threader thr = new Threader(stopUlistDialog_goPage2_th, new object[] { ev });
				thr.go();
			}
			catch {}
		}
		/// <summary>
		/// Deletes each selected event key. The select form joins multiple selections with
		/// ev.Separator, and each deletion's result code is logged.
		/// </summary>
		private void stopUlistDialog_goPage2_th(object[] prms) {
			string mth = "[stopUlistDialog_goPage2_th]";
			try {
				log(mth + KjString.str_Enter);
				Thread.Sleep(0);
				SelectOkEventArgs ev = prms[0] as SelectOkEventArgs;
				KjString ks = new KjString(ev.selectedValue);
				StringUtil holder = ks.split_byStr(ev.Separator);
				if(holder == null || holder.Length < 1) return;

				while(true) {
					string event_key = holder.getTop(true);
					if(event_key == null) break;
					int rslt = twGirlsForm.timeEv.del_event_sync(event_key);
					log(mth + " timeEv.del_event_sync(" + event_key + ") returned " + rslt);
				}
				log(mth + KjString.str_End);
			}
			catch {}
		}

		// ==================================================================
		// ユーザーリスト作成
		// ==================================================================
		private string create_userList(AccountContainer ac, string name, bool isPublic, string description, out string uri) {
			// Creates a list for the account. An empty name returns NG without a request. The name
			// and the optional description are trimmed, cut to 140 characters, and URL-encoded as
			// UTF-8, leaving "-_.~" as is and spaces as "%20". The raw response is returned. On
			// success, uri receives the new list's owner/slug with the slashes trimmed.
			string mth = "[create_userList]";
			uri = null;
			try {
				log(mth + KjString.str_Enter);

				oAuthTwitter tw = ac.get_oAuthTwitter();
				if(tw == null) {
					return KjString.NG_PREFIX + " oAuthTwitter null";
				}

				string path = "http://api.twitter.com/1/" + ac.ScreenName + "/lists.xml";
				string f_val;
				string postdata = null;

				if(string.IsNullOrEmpty(name)) {
					return KjString.NG_PREFIX + " name NOZLS";
				}

				KjString ksTmp1 = new KjString(name);
				ksTmp1.Trim(null, KjString.SpCrLfChars);
				if(ksTmp1.isNull) ksTmp1.String = "";
				if(ksTmp1.Length > 140) ksTmp1.substring(0, 140, true);
				ksTmp1.UrlEncodeX("UTF-8", true, "-_.~", true, "%20");
				f_val = ksTmp1.String;
				postdata = "name=" + f_val;

				// The while runs at most once and serves as an "if" block. An empty description
				// sends no description parameter.
				while(!string.IsNullOrEmpty(description)){
					KjString ksTmp2 = new KjString(description);
					ksTmp2.Trim(null, KjString.SpCrLfChars);
					if(ksTmp2.isNull) ksTmp2.String = "";
					if(ksTmp2.Length > 140) ksTmp2.substring(0, 140, true);
					ksTmp2.UrlEncodeX("UTF-8", true, "-_.~", true, "%20");
					f_val = ksTmp2.String;
					postdata += "&description=" + f_val;
					break;
				}

				if(isPublic) {
					postdata += "&mode=public";
				}
				else {
					postdata += "&mode=private";
				}

				int rsltCode = 0;
				string resp = tw.oAuthWebRequest(oAuthTwitter.Method.POST, path, postdata, ref rsltCode);
				log(mth + " rsltCode=" + rsltCode + " resp:" + KjString.CrLf + resp);

				// uri is read only from replies without the NG prefix, so a failed request leaves
				// it null, which is how the caller tells success.
				if(!resp.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)) {
					KjString ksXml = new KjString(resp);
					uri = ksXml.Xml_getElement("uri", null);
					if(uri != null) uri = uri.Trim('/');
				}
				log(mth + KjString.str_End + " (uri=" + uri + ")");
				return resp;
			}
			catch(Exception e) {
				return KjString.NGEX_PREFIX + e.ToString();
			}
		}

		// 選択中アカウントのユーザー情報表示
		private bool accountSettingDialog_showUserDescr(object selInfo) {
			// Info button of the account field: the field's text is turned into a screen name and
			// that user's profile is shown. False means the conversion or display threw.
			try {
				InputEndEventArgs ev = selInfo as InputEndEventArgs;
				string scr_name = ScreenNameFilter.convToScrname(ev.Select1);
				_f1.Udesc.showDescription(scr_name, false);
				return true;
			}
			catch {
				return false;
			}
		}

		/// <summary>
		/// Opens a modeless form for account, list name, optional description and a Public check
		/// box. The result goes to createUserlistDialogEv. Nothing opens when no account is
		/// registered.
		/// </summary>
		public void createUserlistDialog() {
			string mth = "[createUserlistDialog]";
			try {
				log(mth + KjString.str_Enter);
				KjInputForm frmInput = new KjInputForm(_f1.Left + 10, _f1.Top + 10,
					"ユーザーリストの作成", "Create User List", _f1.Env);
				if(twGirlsForm.DebugNow) frmInput.Log = _log;

				//アカウント読み込み
				StringUtil holder = new StringUtil(null, 0);
				_f1.MyAccounts.get_MyLongnameList_ex(ref holder, false, null);
				if(holder.Length < 1) {
					MessageBox.Show(_f1, "アカウントの登録がありません");
					return;
				}
				frmInput.set_selectList(1, ref holder, "Account: アカウント", KjInputForm.SelectorType.Edittable | KjInputForm.SelectorType.Combo, 4096);
				frmInput.set_userFunc(1, "Info", new KjInputForm.DLG_selectorUserFunc(accountSettingDialog_showUserDescr));
				frmInput.P_MinLength[1] = 5;

				StringUtil holder2 = new StringUtil(null, 0);
				frmInput.set_selectList(2, ref holder2, "List Name: ユーザーリスト名 (日本語OK)", false);

				StringUtil holder3 = new StringUtil(null, 0);
				frmInput.set_selectList(3, ref holder3, "Description: 詳細 (省略可)", false);

				frmInput.set_checkBox1("Public: 全体に公開するリスト", false, 0, null);

				// イベントハンドラ登録
				KjInputForm.InputEndEventHandler ev = new KjInputForm.InputEndEventHandler(createUserlistDialogEv);
				frmInput.addEv_OnInputEnd(ev);

				// 表示
				frmInput.Obligatory = 0x03;
				frmInput.TopLevel = true;
				frmInput.Show(_f1);
			}
			catch(Exception e) {
				if(twGirlsForm.DebugNow)
					MessageBox.Show(_f1, mth + e.ToString());
				eLog(mth + e.ToString());
			}
		}
		/// <summary>
		/// A cancelled form is ignored. Otherwise creation runs on a Threader with priority -1.
		/// </summary>
		private void createUserlistDialogEv(object s, InputEndEventArgs ev1) {
			try {
				if(!ev1.result) return;
				Threader thr = new Threader(createUserlistDialog_th, new object[] { ev1 });
				thr.priority = -1;
				thr.go();
			}
			catch {}
		}
		/// <summary>
		/// Creates the list. On success it records the list in the cache tables from the response
		/// XML, then reads the numeric id back through uListInfo_get for the confirmation message.
		/// When creation fails, uri stays null and only the log shows the response.
		/// </summary>
		private void createUserlistDialog_th(object[] prms) {
			string mth = "[createUserlistDialog_th]";
			try {
				log(mth + KjString.str_Enter);
				InputEndEventArgs ev1 = prms[0] as InputEndEventArgs;

				AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(ev1.Select1, false);
				if(ac == null) {
					_f1.showUserMessage_cft("!アカウント「" + ev1.Select1 + "」がありません",
						"Account NotFound: " + ev1.Select1, false);
					return;
				}

				bool isPublic = false;
				if(ev1.check1 == 1) isPublic = true;

				string uri;
				string rslt = create_userList(ac, ev1.Select2, isPublic, ev1.Select3, out uri);
				log(mth + " create_userList() returned " + rslt);
				if(uri != null) {
					// リストのキャッシュ
					uLists_reg(uri, ac.ScreenName);
					uListInfo_reg(uri, new KjString(rslt));

					bool isPrivate;
					int count, s_count;
					string text;
					string ulist_name;
					string listId_num;
					uListInfo_get(uri, out isPrivate, out count, out s_count, out text, out ulist_name, out listId_num);

					string mess = "アカウント「" + ac.LongName + "」でユーザーリスト「" + ev1.Select2 + "」を作成しました。" + KjString.CrLf;
					mess += "作成されたリストは ";
					if(isPublic) {
						mess += "Public(全体に公開)";
					}
					else {
						mess += "Private(外部には非公開)";
					}
					mess = mess + " です。" + KjString.CrLf + KjString.CrLf;
					mess = mess + "リスト識別Id(URI): " + uri + KjString.CrLf;
					mess = mess + "リストId: " + listId_num + KjString.CrLf;
					_f1.showUserMessage_cft(mess,
						ac.LongName + ": UserList is created, uri=" + uri + " (" + ev1.Select2 + ")", false);
				}
				log(mth + KjString.str_End);
			}
			catch(Exception e) {
				eLog(mth + e.ToString());
			}
		}

		// ==================================================================
		// 自分のユーザーリスト削除
		// ==================================================================
		private string delete_userList(AccountContainer ac, string listId_num) {
			// Deletes a list by numeric id with a POST to lists/destroy. The raw response, or
			// NGEX_PREFIX with the exception, is returned for the caller to test.
			string mth = "[delete_userList]";
			try {
				if(twGirlsForm.DebugNow){
					mth += "[" + ac.LongName + "][listId_num=" + listId_num + "]";
					log(mth + KjString.str_Enter);
				}

				oAuthTwitter tw = ac.get_oAuthTwitter();
				if(tw == null) {
					return KjString.NG_PREFIX + " oAuthTwitter null";
				}
				string url = "http://api.twitter.com/1/lists/destroy.xml";
				string postdata = "list_id=" + listId_num;
				int rsltCode = 0;
				string foo;
				foo = tw.oAuthWebRequest(oAuthTwitter.Method.POST, url, postdata, ref rsltCode);
				if(twGirlsForm.DebugNow){
					log(mth + " tw.oAuthWebRequest() rsltCode=" + rsltCode + " resp:" + KjString.CrLf + foo);
				}

				if(twGirlsForm.DebugNow) log(mth + KjString.str_End);
				return foo;
			}
			catch (System.Exception e) {
				eLog(mth + e.ToString());
				return KjString.NGEX_PREFIX + e.ToString();
			}
		}

		/// <summary>
		/// Offers only the lists the user's accounts own, with multiple selection, and sends the
		/// result to deleteMyUserListDialog_th.
		/// </summary>
		public void deleteMyUserListDialog() {
			string mth = "[deleteMyUserListDialog]";
			try {
				log(mth + KjString.str_Enter);
				string[] neta = selectNeta_myUserList(null);
				if(neta == null) {
					_f1.showUserMessage_cft("!作成したユーザーリストはありません", "Created UsrList NotFound", false);
					return;
				}

				KjSelectForm frmSelect = new KjSelectForm(_f1.Left + 10, _f1.Top + 10,
					_f1.Env, neta, 0, "削除するリストの選択");
				KjSelectForm.SelectOkEventHandler ev = new KjSelectForm.SelectOkEventHandler(deleteMyUserListDialogEv);
				frmSelect.addEv_OnSelectOk(ev);
				frmSelect.TopLevel = true;
				frmSelect.MultiSelect = true;
				frmSelect.noticeCurrentItem = new KjSelectForm.DLG_noticeCurrentItem(show_uList_dialog_InfoButton);
				frmSelect.FormWidth = _f1.Width;
				frmSelect.Show(_f1);
				log(mth + KjString.str_End);
			}
			catch(Exception e) {
				eLog(mth + e.ToString());
			}
		}
		private void deleteMyUserListDialogEv(object s, SelectOkEventArgs ev) {
			try {
				Threader thr = new Threader(deleteMyUserListDialog_th, new object[] { ev });
				thr.go();
			}
			catch {}
		}
		/// <summary>
		/// Deletes each selected list. The id before '/' is turned into its uri, and the uri's
		/// owner picks the account. Entries without a cached uri or an account are skipped, the
		/// latter with a message. Each result line is gathered into one final message listing the
		/// deleted slugs.
		/// </summary>
		private void deleteMyUserListDialog_th(object[] prms) {
			string mth = "[deleteMyUserListDialog_th]";
			try {
				Thread.Sleep(0);
				log(mth + KjString.str_Enter);
				SelectOkEventArgs ev = prms[0] as SelectOkEventArgs;
				KjString ks = new KjString(ev.selectedValue);
				StringUtil holder = ks.split_byStr(ev.Separator);
				if(holder == null || holder.Length < 1) return;

				string mess = "";
				string deleted = "";
				while(true) {
					string str1 = holder.getTop(true);
					if(str1 == null) break;

					ks = new KjString(str1);
					if(ks.Divide("/", null)) ks.useFormer();
					string listId_num = ks.String;
					string uri = uListNum_getUri(listId_num);
					ks.String = uri;
					if(!ks.Divide("/", null)) continue;

					string owner = ks.DivFormer;
					string listId_slug = ks.DivLatter;
					log(mth + " owner=" + owner + " listId_num=" + listId_num + " listId_slug=" + listId_slug);

					AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(owner, false);
					if(ac == null) {
						_f1.showUserMessage_cft("@" + owner + " のアカウントがありません", "Account NotFound for @" + owner, false);
						continue;
					}

					string rslt = delete_userList(ac, listId_num);
					mess = mess + "リスト Id=" + listId_num + " の削除: ";
					if(rslt.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
						mess += rslt;
					}
					else {
						// A successful delete drops the list's cache entry for every account,
						// since a null name removes the whole entry and its details.
						uLists_del(uri, null);
						mess += KjString.OK_PREFIX;
						if(deleted.Length > 0) deleted += ", ";
						deleted += listId_slug;
					}
					mess += KjString.CrLf;
				}
				_f1.showUserMessage_cft(mess, "Deleted UserList: " + deleted, false);
				log(mth + KjString.str_End);
			}
			catch(Exception e) {
				eLog(mth + e.ToString());
			}
		}

		// ==================================================================
		// ユーザーリストへのメンバー追加
		// ==================================================================
		private string adds_multipleMembers(AccountContainer ac, string list_id_num, string scrnames) {
			// Adds the comma-joined screen names to a list by numeric id through
			// lists/members/create_all. The names go into the body as given, and the raw response
			// is returned.
			string mth = "[adds_multipleMembers][" + list_id_num + "]";
			try {
				log(mth + KjString.str_Enter);

				oAuthTwitter tw = ac.get_oAuthTwitter();
				if(tw == null) {
					return KjString.NG_PREFIX + " oAuthTwitter null";
				}
				string url = "http://api.twitter.com/1/lists/members/create_all.xml";
				string postdata = "screen_name=" + scrnames + "&list_id=" + list_id_num;
				log(mth + " url=" + url + " postdata=" + postdata);
				int rsltCode = 0;
				string resp = tw.oAuthWebRequest(oAuthTwitter.Method.POST, url, postdata, ref rsltCode);
				log(mth + " rsltCode=" + rsltCode + " resp:" + KjString.CrLf + resp);
				log(mth + KjString.str_End);
				return resp;
			}
			catch(Exception e) {
				return KjString.NGEX_PREFIX + e.ToString();
			}
		}

		/// <summary>
		/// Lets the user pick one of their own lists to add members to. tg_scrname travels as
		/// user_str to the worker and changes the title when given.
		/// </summary>
		public void addsMultipleMembersDialog(string tg_scrname) {
			string mth = "[addsMultipleMembersDialog]";
			try {
				log(mth + KjString.str_Enter);
				string mess = "ユーザーを追加するリストの選択";
				if(!string.IsNullOrEmpty(tg_scrname)) {
					mess = "@" + tg_scrname + " を" + mess;
				}
				string[] neta = selectNeta_myUserList(null);
				if(neta == null) {
					_f1.showUserMessage_cft("!作成したユーザーリストはありません", "Created UsrList NotFound", false);
					return;
				}

				KjSelectForm frmSelect = new KjSelectForm(_f1.Left + 10, _f1.Top + 10,
					_f1.Env, neta, 0, mess);
				KjSelectForm.SelectOkEventHandler ev = new KjSelectForm.SelectOkEventHandler(addsMultipleMembersDialogEv);
				frmSelect.addEv_OnSelectOk(ev);
				frmSelect.TopLevel = true;
				frmSelect.MultiSelect = false;
				frmSelect.set_userParam(-1, tg_scrname);
				frmSelect.FormWidth = _f1.Width;
				frmSelect.noticeCurrentItem = new KjSelectForm.DLG_noticeCurrentItem(show_uList_dialog_InfoButton);
				frmSelect.Show(_f1);
				log(mth + KjString.str_End);
			}
			catch(Exception e) {
				eLog(mth + e.ToString());
			}
		}
		private void addsMultipleMembersDialogEv(object s, SelectOkEventArgs ev) {
			try {
				Threader thr = new Threader(addsMultipleMembersDialog_th, new object[] { ev });
				thr.go();
			}
			catch {}
		}
		/// <summary>
		/// Resolves the chosen list's id, uri and owner, and packs {owner, id, target}. The member
		/// dialog opens only when no target name came in; a target already given is added at once,
		/// as if typed into that dialog.
		/// </summary>
		private void addsMultipleMembersDialog_th(object[] prms) {
			string mth = "[addsMultipleMembersDialog_th]";
			try {
				Thread.Sleep(0);
				log(mth + KjString.str_Enter);
				SelectOkEventArgs ev = prms[0] as SelectOkEventArgs;
				KjString ks = new KjString(ev.selectedValue);
				if(!ks.Divide("/", null)) return;
				string listId_num = ks.DivFormer;
				string uri = uListNum_getUri(listId_num);
				if(string.IsNullOrEmpty(uri)) return;
				ks.String = uri;
				if(!ks.Divide("/", null)) return;
				string owner = ks.DivFormer;
				ks.useLatter();
				string listId_slug = ks.String;
				string tg_scrname = ev.user_str;
				log(mth + " owner=" + owner + " listId_num=" + listId_num + " listId_slug=" + listId_slug + " tg_scrname=" + tg_scrname);

				string[] str_params = new string[3];
				str_params[0] = owner;
				str_params[1] = listId_num;
				str_params[2] = tg_scrname;
				if(string.IsNullOrEmpty(tg_scrname)) {
					_f1.execDlg_p1(new twGirlsForm.DLG_p1(addsMultipleMembersSelectTargetDialog), str_params);
				}
				else {
					InputEndEventArgs tg = new InputEndEventArgs(true, tg_scrname, null, null);
					tg.set_user_values(str_params);
					addsMultipleMembersSelectTargetDialog_th(new object[] { tg });
				}
				log(mth + KjString.str_End);
			}
			catch(Exception e) {
				eLog(mth + e.ToString());
			}
		}
		/// <summary>
		/// Input form for the screen names to add. Nothing opens unless the list's details are
		/// cached. Candidates are gathered from the selected text, the current string, the selected
		/// tweet, two registered name files, collected names, the user's own accounts and sample
		/// users. Empty entries separate the groups. The packed parameters ride in UserObj to the
		/// next handler.
		/// </summary>
		private void addsMultipleMembersSelectTargetDialog(object _str_params) {
			string mth = "[addsMultipleMembersSelectTargetDialog]";
			try {
				log(mth + KjString.str_Enter);
				string[] str_params = _str_params as string[];
				string owner = str_params[0];
				string listId_num = str_params[1];
				string uri = uListNum_getUri(listId_num);

				bool isPrivate;
				int count, s_count;
				string text;
				string ulist_name;
				string str1;
				if(!uListInfo_get(uri, out isPrivate, out count, out s_count, out text, out ulist_name, out str1)) return;

				KjInputForm frmInput = new KjInputForm(_f1.Left + 10, _f1.Top + 10,
					"@" + owner + " のリスト「" + ulist_name + "」(Id=" + listId_num + ") に追加するユーザーの設定",
					"Add Member(s) to @" + owner + "'s Userlist \"" + ulist_name + "\" (Id=" + listId_num + ", uri=/" + uri + ")", _f1.Env);
				if(twGirlsForm.DebugNow) frmInput.Log = _log;

				// 候補の作成
				StringUtil holder = new StringUtil(null, 0);
				str1 = _f1.ScnFilter.getScreenName_grBox1MsgboxSelectedText(-1);
				if(str1 != null) holder.@add(str1);
				str1 = _f1.ScnFilter.getScreenName_fromString(null);
				if(str1 != null) holder.@add(str1);
				_f1.ScnFilter.getScreenName_fromSelectedTweet(-1, ScreenNameFilter.SnAddMode.ALL, ref holder);
				holder.@add("");
				int added = 0;
				added += _f1.ScnFilter.addScreenNames_fromRegfile("follow.scrnames.add", 16, ref holder);
				added += _f1.ScnFilter.addScreenNames_fromRegfile("follow.scrnames.del", 16, ref holder);
				if(added > 0) holder.@add("");
				if(_f1.ScnFilter.collectScreenNames(-1, 32, true, ref holder) > 0) holder.@add("");
				if(_f1.MyAccounts.get_MyScrnameList("@", true, ref holder) > 0) holder.@add("");
				accountSettings.addSampleUsers(ref holder);

				frmInput.set_selectList(1, ref holder, "ScreenName: リストに追加するユーザー", false);
				setScrnameParamSettings(ref frmInput, 1);

				KjInputForm.InputEndEventHandler ev = new KjInputForm.InputEndEventHandler(addsMultipleMembersSelectTargetDialogEv);
				frmInput.addEv_OnInputEnd(ev);

				// 表示
				frmInput.Obligatory = 0x01;
				frmInput.TopLevel = true;
				frmInput.UserObj = _str_params;
				frmInput.Show(_f1);
				log(mth + KjString.str_End);
			}
			catch(Exception e) {
				eLog(mth + e.ToString());
			}
		}
		// 複数スクリーンネーム入力欄の設定
		public void setScrnameParamSettings(ref KjInputForm f, int idx) {
			try {
				f.P_TrimChars[idx] = KjString.SpCrLfString + "@:#(){}[]<>\"?/|^!$%&'.,;=+-*~`\\";
				f.P_TailChars[idx] = KjString.CrLf + "()";
				f.P_AsciiMode[idx] = "_, @";
				f.P_MaxLength[idx] = 8499;
				f.P_MinLength[idx] = 3;
			}
			catch {}
		}
		private void addsMultipleMembersSelectTargetDialogEv(object s, InputEndEventArgs ev) {
			try {
				if(!ev.result) return;
				Threader thr = new Threader(addsMultipleMembersSelectTargetDialog_th, new object[] { ev });
				thr.go();
			}
			catch {}
		}
		private void addsMultipleMembersSelectTargetDialog_th(object[] prms) {
			string mth = "[addsMultipleMembersSelectTargetDialog_th]";
			try {
				Thread.Sleep(0);
				log(mth + KjString.str_Enter);
				InputEndEventArgs ev = prms[0] as InputEndEventArgs;
				string[] str_params = ev.UserObj as string[];
				string owner = str_params[0];
				string listId_num = str_params[1];

				AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(owner, false);
				if(ac == null) return;

				string scrnames = ev.Select1;
				if(string.IsNullOrEmpty(scrnames)) return;
				scrnames = scrnames.Replace(" ", "");
				scrnames = scrnames.Replace("@", "");
				log(mth + " scrnames=" + scrnames);

				string rslt = adds_multipleMembers(ac, listId_num, scrnames);
				log(mth + " adds_multipleMembers() returned " + rslt);
				if(rslt.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
					_f1.showUserMessage_cft("!@" + owner + " のリスト\"" + listId_num + "\" に " + scrnames + " を追加できません。"
						+ KjString.CrLf + KjString.CrLf + rslt,
						ac.LongName + ": Cannot add " + scrnames + " to the userlist \"" + listId_num + "\"" + KjString.CrLf + rslt, false);
				}
				else {
					lmCache_addMember(rslt, ac.ScreenName, listId_num);
					_f1.showUserMessage_cft("@" + owner + " のリスト\"" + listId_num + "\" に " + scrnames + " を追加しました。",
						ac.LongName + ": " + scrnames + " is added to the userlist \"" + listId_num + "\"", false);
					collect_myUserlists(ac);
				}
				log(mth + KjString.str_End);
			}
			catch(Exception e) {
				eLog(mth + e.ToString());
			}
		}

		// ==================================================================
		// リストメンバーのキャッシュ
		// ==================================================================
		private const string lmCacheHeader = "lmCache1";

		/// <summary>
		/// Writes a table to fname as a header string, the entry count, then for each entry its
		/// key, a bool for whether a value follows, and the value. BinaryWriter writes strings
		/// length-prefixed in UTF-8. An existing file is renamed to ".bak" or deleted first. A
		/// missing folder returns false.
		/// </summary>
		private bool lmCache_Save(string fname, bool bkup, Hashtable info){
			string mth = "[lmCache_Save]";
			try{
				// backup機能
				if(KjFile.Exists(fname, true)) {
					if(bkup) KjFile.Rename(fname, fname + ".bak", true);
					else     KjFile.Delete(fname);
				}

				// Dir exists
				string[] splits = KjFile.get_fInfStrings(fname);
				if(!KjDir.Exists(splits[0], true)) {
					return false;
				}

				FileStream fs = null;
				bool isOK = false;

				// Any write failure returns false. The stream is closed in its own try, so a
				// failed close also yields false.
				try {
					fs = new FileStream(fname, FileMode.Create);
					//Hashtable情報(キーと値の文字列)を書き込む
					BinaryWriter bw = new BinaryWriter(fs, Encoding.UTF8);
					bw.Write(lmCacheHeader);
					bw.Write(info.Count);
					foreach(DictionaryEntry de in info) {
						bw.Write(Convert.ToString(de.Key));
						string val = de.Value as string;
						bw.Write(val != null);
						if(val != null) bw.Write(val);
					}
					bw.Flush();
					isOK = true;
				}
				catch (System.Exception e){
					eLog(mth + e.ToString());
					isOK = false;
				}

				try{
					//後始末する
					fs.Close();
				}
				catch{
					isOK = false;
				}
				return isOK;
			}
			catch(System.Exception e){
				eLog(mth + e.ToString());
				return false;
			}
		}

		/// <summary>
		/// Reads a file written by lmCache_Save. A wrong header is logged and gives null. Entries
		/// saved with no value come back as null values. Any exception, including a missing file,
		/// closes the stream and returns null.
		/// </summary>
		private Hashtable lmCache_Load(string fname){
			string mth = "[lmCache_Load]";
			FileStream fs = null;
			try{
				if(twGirlsForm.DebugNow) log(mth + KjString.str_Enter + ", fname=" + fname);
				if(string.IsNullOrEmpty(fname)) {
					eLog(mth + " fname NOZLS");
					return null;
				}

				//ファイルを開く
				fs = new FileStream(fname, FileMode.Open);
				//Hashtableを読み込む
				BinaryReader br = new BinaryReader(fs, Encoding.UTF8);
				Hashtable info = null;
				if(string.Equals(br.ReadString(), lmCacheHeader, StringComparison.Ordinal)) {
					int n = br.ReadInt32();
					info = new Hashtable(16);
					for(int i=0; i < n; i++) {
						string key = br.ReadString();
						string val = null;
						if(br.ReadBoolean()) val = br.ReadString();
						info[key] = val;
					}
				}
				else {
					eLog(mth + " Bad cache format: " + fname);
				}

				//後始末する
				try{ fs.Close(); }
				catch{}
				if(twGirlsForm.DebugNow) log(mth + KjString.str_End);
				return info;
			}
			catch (System.Exception e) {
				//後始末する
				try{ fs.Close(); }
				catch{}
				eLog(mth + e.ToString());
				return null;
			}
		}

		// screen_nameとリストIdでキャッシュファイル指定 (Cache dir/listMembers xxxx xxxx.bin)
		// 期限を過ぎたものは対象外
		public string lmCacheFile(string scr_name, string list_id, int limit_sec) {
			// Path of a member cache: sfCacheDir\listMembers <scr_name> <list_id>.bin, with the
			// display-name table in the same path plus "2". A negative limit_sec returns the path
			// unchecked. Otherwise null is returned when the file is missing, when its "2" partner
			// is missing (the main file is then deleted), or when it is older than limit_sec. With
			// 1800, a file written 2000 seconds ago is moved, with its partner, to ".bak".
			string mth = "[lmCacheFile]";
			try {
				if(twGirlsForm.DebugNow) log(mth + KjString.str_Enter + ", scr_name=" + scr_name + " list_id=" + list_id + " limit_sec=" + limit_sec);
				string fname1 = _f1.sfCacheDir + "\\listMembers " + scr_name + " " + list_id + ".bin";

				// 期限の指定が無いときはファイル名のみ返す
				if(limit_sec < 0) return fname1;

				// このファイルがないとき
				if(!KjFile.Exists(fname1, true)) {
					if(twGirlsForm.DebugNow) log(mth + KjString.str_End + " (NotFound)");
					return null;
				}

				// ファイル名１があり、ファイル名2がない→廃棄
				if(!KjFile.Exists(fname1 + "2", true)) {
					KjFile.Delete(fname1);
					if(twGirlsForm.DebugNow) log(mth + KjString.str_End + " (NotFound2)");
					return null;
				}

				// 新しければOK
				long wtime = KjTime.getTicks_fileLastWrite(fname1);
				long delta = KjTime.getDiff_tik2sec(wtime);
				if(delta > limit_sec) {
					// 古いものは.bakへ退避
					KjFile.Rename(fname1, fname1 + ".bak", true);
					KjFile.Rename(fname1 + "2", fname1 + "2.bak", true);
					if(twGirlsForm.DebugNow) log(mth + KjString.str_End + " (moved to .bak)");
					return null;
				}

				if(twGirlsForm.DebugNow) log(mth + KjString.str_End + " (" + fname1 + ")");
				return fname1;
			}
			catch (System.Exception e) {
				eLog(mth + e.ToString());
				return null;
			}
		}

		// キャッシュファイル削除
		public void lmCache_DeleteFile(string scrname, string list_id) {
			// Deletes both cache files of a list, whatever their age, since a negative limit gives
			// the bare path.
			string mth = "[lmCache_DeleteFile][" + scrname + "]";
			try {
				log(mth + KjString.str_Enter + ", list_id=" + list_id);
				string fName = lmCacheFile(scrname, list_id, -1);
				KjFile.Delete(fName);
				KjFile.Delete(fName + "2");
				log(mth + KjString.str_End);
			}
			catch {}
		}

		// キャッシュからメンバーを削除
		private string lmCache_removeMember(string scrname, string list_id, string rm_scrname) {
			// Removes one member from both cache tables after a successful removal on the service.
			// list_id is reduced to the part after '/'. A stale, missing, unreadable or mismatched
			// cache is deleted, so the next read fetches fresh data. These cases still return OK,
			// because the removal on the service already succeeded.
			string mth = "[lmCache_removeMember][" + scrname + "]";
			try {
				if(twGirlsForm.DebugNow) log(mth + KjString.str_Enter);

				KjString ks = new KjString(list_id);
				if(ks.useLatter('/')) list_id = ks.String;
				if(twGirlsForm.DebugNow) {
					mth += "[" + list_id + "]";
					log(mth + " rm_scrname=" + rm_scrname);
				}

				string fname = lmCacheFile(scrname, list_id, 1800);
				string fname2= lmCacheFile(scrname, list_id, 1800) + "2";
				if(fname == null || fname2 == null) {
					lmCache_DeleteFile(scrname, list_id);
					return KjString.OK_PREFIX + "DEL_CACHE:";
				}
				Hashtable infoXml = lmCache_Load(fname);
				Hashtable infoNam = lmCache_Load(fname2);
				if(infoXml == null || infoNam == null) {
					lmCache_DeleteFile(scrname, list_id);
					return KjString.OK_PREFIX + "BAD_CACHE:";
				}
				// The member must be in both tables; otherwise the two files no longer agree and
				// are discarded together.
				if(!infoXml.Contains(rm_scrname) || !infoNam.Contains(rm_scrname)) {
					lmCache_DeleteFile(scrname, list_id);
					return KjString.OK_PREFIX + "CACHE_UNMATCH:";
				}
				try {
					infoXml.Remove(rm_scrname);
				}
				catch {}
				try {
					infoNam.Remove(rm_scrname);
				}
				catch {}

				bool r1 = lmCache_Save(fname, true, infoXml);
				if(r1) log(mth + " Serialized and Saved: " + fname);
				bool r2 = lmCache_Save(fname2, true, infoNam);
				if(r2) log(mth + " Serialized and Saved: " + fname2);

				if(twGirlsForm.DebugNow) log(mth + KjString.str_End);
				return KjString.OK_PREFIX + "SAVED:";
			}
			catch (System.Exception e) {
				eLog(mth + e.ToString());
				return KjString.NGEX_PREFIX + e.ToString();
			}
		}

		// ユーザーリストに含まれるメンバを1ページ分キャッシュファイルに追加
		private string lmCache_addMember(string xml_src, string scrname, string list_id) {
			// Merges the <user> blocks of an add-members response into the cached tables, then
			// saves both with backups. Unlike removal, a missing or unreadable cache returns NG
			// after deleting it, so the next read rebuilds it from the server.
			string mth = "[lmCache_removeMember]";
			try {
				if(twGirlsForm.DebugNow) log(mth + KjString.str_Enter);

				KjString ks = new KjString(list_id);
				if(ks.useLatter('/')) list_id = ks.String;
				if(twGirlsForm.DebugNow) {
					mth += "[" + scrname + "/" + list_id + "]";
					log(mth + " list_id=" + list_id);
				}

				string fname = lmCacheFile(scrname, list_id, 1800);
				string fname2= lmCacheFile(scrname, list_id, 1800) + "2";
				if(fname == null || fname2 == null) {
					lmCache_DeleteFile(scrname, list_id);
					return KjString.NG_PREFIX + "DEL_CACHE:";
				}
				Hashtable infoXml = lmCache_Load(fname);
				Hashtable infoNam = lmCache_Load(fname2);
				if(infoXml == null || infoNam == null) {
					lmCache_DeleteFile(scrname, list_id);
					return KjString.NG_PREFIX + "BAD_CACHE:";
				}
				string rslt = lmCache_addMember_toTable(xml_src, infoXml, infoNam);
				if(rslt.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
					return rslt;
				}

				lmCache_Save(fname, true, infoXml);
				lmCache_Save(fname2, true, infoNam);

				if(twGirlsForm.DebugNow) log(mth + KjString.str_End);
				return rslt;
			}
			catch (System.Exception e) {
				return KjString.NGEX_PREFIX + e.ToString();
			}
		}

		// ユーザーリストに含まれるメンバをHashtableに追加
		private string lmCache_addMember_toTable(string xml_src, Hashtable infoXml, Hashtable infoNam) {
			// Stores each <user> block of xml_src under its screen name: the raw block in infoXml,
			// the decoded name in infoNam. Existing keys are replaced. The return is "OK" plus the
			// count of users stored in both tables, "NG...0:" when none were, or the input itself
			// when it already starts with the NG prefix.
			int count = 0;
			try {
				if(string.IsNullOrEmpty(xml_src)) {
					return KjString.NG_PREFIX + "Empty:";
				}
				if(xml_src.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
					return xml_src;
				}
				KjString ksAll = new KjString(xml_src);

				int x_from = 0;
				int x_tags, y_tags;
				KjString ksXXup;
				string xmlScrName, xmlUserName;
				while(true) {
					x_tags = ksAll.indexOf("<user>", x_from);
					if(x_tags < 0) break;
					x_tags += 6;
					y_tags = ksAll.indexOf("</user>", x_tags);
					if(y_tags < 0) break;
					int len = y_tags - x_tags;

					ksXXup = new KjString(ksAll.substring(x_tags, len, false));
					xmlScrName = _f1.getFromXml_scrname(ksXXup, null);
					xmlUserName = ksXXup.Xml_getElement_wConv("name", null);
					xmlUserName = HttpAccess.convHtmlmetaToString(xmlUserName);
					xmlUserName = webPageFormParams.convFromHtmlMetaToChar(xmlUserName);

					if(xmlScrName != null) {
						int rslt = 0;
						try {
							if(infoXml.Contains(xmlScrName)) infoXml.Remove(xmlScrName);
						}
						catch {}
						try {
							infoXml[xmlScrName] = ksXXup.String;
							rslt++;
						}
						catch {}

						try {
							if(infoNam.Contains(xmlScrName)) infoNam.Remove(xmlScrName);
						}
						catch {}
						try {
							infoNam[xmlScrName] = xmlUserName;
							rslt++;
						}
						catch {}
						if(rslt == 2) count++;
					}
					// The scan resumes after "</user>", so blocks are taken in order and never
					// overlap.
					x_from = y_tags + "</user>".Length;
				}
				if(count < 1) {
					return KjString.NG_PREFIX + "0:";
				}
				return KjString.OK_PREFIX + count + ":";
			}
			catch (System.Exception e) {
				return KjString.NGEX_PREFIX + e.ToString();
			}
		}

		// ユーザーリストに含まれるメンバを1ページ分xml形式で取得
		private string getXml_listMembers(AccountContainer ac, string listId_num, string cursor) {
			// Fetches one page of a list's members by numeric id and cursor. The raw XML is
			// returned, or an NG string when the request fails or the body contains the
			// over-capacity heading.
			string mth = "[getXml_listMembers]";
			try {
				if(twGirlsForm.DebugNow){
					mth += "[" + ac.LongName + "][listId_num=" + listId_num + "]";
					log(mth + KjString.str_Enter + ", cursor=" + cursor);
				}

				oAuthTwitter os = ac.get_oAuthTwitter();
				if(os == null) {
					return KjString.NG_PREFIX + "oAuthTwitter-Error:" + ac.LongName;
				}
				string path = "http://api.twitter.com/1/lists/members.xml";
				string postdata = "list_id=" + listId_num + "&cursor=" + cursor;
				string rslt = KjString.NG_PREFIX;
				// 混雑対策
				int rsltCode = 0;
				// Up to six attempts are made while the reply is NG with a 5xx code. The waits
				// grow from 2 to 7 seconds, 27 seconds in all when every attempt fails.
				for(int i=0; i < 6; i++) {
					rslt = os.oAuthWebRequest(oAuthTwitter.Method.GET, path, postdata, ref rsltCode);
					if(twGirlsForm.DebugNow) log(mth + "[" + i + "] tw.oAuthWebRequest() returned " + rsltCode + ", " + KjString.CrLf + rslt);
					if(rslt.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) && rsltCode >= 500 && rsltCode < 600) {
						Thread.Sleep(2000 + i * 1000);
					}
					else {
						break;
					}
				}

				if(rslt.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
					string mess = KjString.NG_PREFIX + ac.LongName + " リスト Id=" +  listId_num + " のメンバーリストを取得できません。(lists/members Error)";
					if(twGirlsForm.DebugNow) mess += " [DEBUG] " + rslt;
					_f1.showUserMessage_cft(null, mess, false);
					return rslt;
				}
				// This page can come back without the NG prefix, so it is checked separately and
				// turned into an NG message.
				if(rslt.IndexOf("<h2>Twitter is over capacity.", StringComparison.OrdinalIgnoreCase) >= 0) {
					string mess = KjString.NG_PREFIX + ac.LongName + " サーバが混雑しています。(Twitter is over capacity.)";
					_f1.showUserMessage_cft(mess, mess, false);
					return mess;
				}

				string mess2 = ac.LongName + ": uListMembers(" + listId_num + ") " + KjTime.convTicksToString(-1, "");
				_f1.showUserMessage_cft(null, mess2, true);
				if(twGirlsForm.DebugNow) log(mth + KjString.str_End);
				return rslt;
			}
			catch (System.Exception e) {
				eLog(mth + e.ToString());
				return KjString.NG_PREFIX + mth + e.ToString();
			}
		}

		// ユーザリスト内の全メンバを一度キャッシュ
		// tableは   key:ScreenName / value:<user>内xml全体
		public string getListMembersInfo(AccountContainer ac, string scr_name,
		 string listId_slug, string listId_num, int toutSec_cache,
		 out Hashtable infoXml, bool getInfoXml, out Hashtable infoNam, bool getInfoNam) {
			// Fills infoXml (screen name to user XML) and infoNam (screen name to display name)
			// for a list. It uses the disk cache when it is younger than toutSec_cache and
			// complete; otherwise it pages the server from cursor -1 and saves both tables. The
			// cache is named by owner and slug, while the server is asked by numeric id. A table
			// not requested comes back null.
			string mth = "[getListMembersInfo][" + ac.LongName + "]";
			string retMess = null;
			infoXml = null;
			infoNam = null;
			try {
				log(mth + KjString.str_Enter + ", scr_name=" + scr_name + " listId_slug=" + listId_slug + " listId_num=" + listId_num);

				// 自分のリストの全員取得
				bool my_owner = false;
				// An empty owner name means the account's own list.
				if(string.IsNullOrEmpty(scr_name)) {
					scr_name = ac.ScreenName;
					my_owner = true;
				}
				if(twGirlsForm.DebugNow) log(mth + " scr_name=" + scr_name + " owner_is_me=" + my_owner);

				// A negative toutSec_cache skips the existence and age checks, so the load step
				// alone decides whether the cache is used.
				string fName = lmCacheFile(scr_name, listId_slug, toutSec_cache);
				bool cacheOK = (fName != null);
				if(cacheOK && getInfoXml) {
					infoXml = lmCache_Load(fName);
					if(infoXml == null || infoXml.Count < 1) {
						lmCache_DeleteFile(scr_name, listId_slug);
						cacheOK = false;
					}
				}
				if(cacheOK && getInfoNam) {
					infoNam = lmCache_Load(fName + "2");
					if(infoNam == null || infoNam.Count < 1) {
						lmCache_DeleteFile(scr_name, listId_slug);
						cacheOK = false;
					}
				}
				// When both tables are wanted but their sizes differ, the files are deleted and
				// the method falls through to the server.
				if(cacheOK) {
					if(getInfoXml && getInfoNam && infoXml.Count != infoNam.Count) {
						lmCache_DeleteFile(scr_name, listId_slug);
					}
					else {
						retMess = ac.LongName + ": UserList " + scr_name + "/" + listId_slug + " Cache";
						_f1.showUserMessage_cft(null, retMess, true);
						log(mth + KjString.str_End + " (CACHE " + fName + ")");
						return KjString.OK_PREFIX + "CACHE:" + fName;
					}
				}

				log(mth + " Get Latest Data from Server...");

				bool allgot = false;
				string cur = "-1";
				infoXml = new Hashtable(16);
				infoNam = new Hashtable(16);
				int pageCnt = 0;
				string respErr = null;
				// Each page's <user> blocks are stored by screen name. A later page overwrites an
				// earlier entry for the same name.
				while(cur != null) {
					KjString resp = new KjString(getXml_listMembers(ac, listId_num, cur));
					if(resp.StartsWith(KjString.NG_PREFIX)) {
						respErr = resp.String;
						eLog(mth + " getXml_listMembers() returned " + respErr);
						break;
					}
					pageCnt++;
					int from_idx = 0;
					while(true) {
						int tmp_start = resp.indexOf("<user>", from_idx);
						if(tmp_start < 0) break;
						tmp_start += 6;
						int tmp_end = resp.indexOf("</user>", tmp_start);
						if(tmp_end < 0) break;
						int tmp_len = tmp_end - tmp_start;
						// プロフィール情報を取得
						KjString inf = new KjString(resp.substring(tmp_start, tmp_len, false));
						string xmlScrName = _f1.getFromXml_scrname(inf, null);
						string xmlUserName = inf.Xml_getElement_wConv("name", null);
						xmlUserName = HttpAccess.convHtmlmetaToString(xmlUserName);
						xmlUserName = webPageFormParams.convFromHtmlMetaToChar(xmlUserName);

						if(xmlScrName != null) {
							if(twGirlsForm.DebugNow) log(mth + "[page=" + pageCnt + "] " + xmlUserName + "@" + xmlScrName + ":" + KjString.CrLf + inf.String);
							try {
								infoXml[xmlScrName] = inf.String;
							}
							catch {}
							try {
								infoNam[xmlScrName] = xmlUserName;
							}
							catch {}
						}
						from_idx = tmp_end + "</user>".Length;
					}

					//＜次ページ目のカーソルを取得＞
					cur = resp.Xml_getElement("next_cursor", null);
					log(mth + "[page=" + pageCnt + "] next_cursor=" + cur);
					// A missing next_cursor or "0" marks the last page. Only this path sets
					// allgot.
					if(string.IsNullOrEmpty(cur) || cur.Equals("0", StringComparison.Ordinal)) {
						allgot = true;
						break;
					}
				}

				// 取得が途中で失敗
				if(allgot == false) {
					infoXml = null;
					infoNam = null;
					log(mth + KjString.str_End + " (isOK=false)");
					return KjString.NG_PREFIX + respErr;
				}

				// キャッシュファイル保存
				if(allgot) {
					string foo = lmCacheFile(scr_name, listId_slug, -1);
					bool r1 = lmCache_Save(foo, true, infoXml);
					if(r1) log(mth + " Serialized and Saved: " + foo);
					string foo2= lmCacheFile(scr_name, listId_slug, -1) + "2";
					bool r2 = lmCache_Save(foo2, true, infoNam);
					if(r2) log(mth + " Serialized and Saved: " + foo2);
				}

				if(getInfoXml == false) infoXml = null;
				if(getInfoNam == false) infoNam = null;
				log(mth + KjString.str_End);
				return KjString.OK_PREFIX;
			}
			catch (System.Exception e) {
				eLog(mth + e.ToString());
				return KjString.NGEX_PREFIX + mth + e.ToString();
			}
		}

		// リストメンバーの一覧を取得してダイアログ表示
		private string removeListMembers_cft(string listId_num) {
			// Loads a list's members and shows them for removal. The id leads to "owner/slug", the
			// owner must be one of the user's accounts, and members come from a cache up to 1800
			// seconds old. Errors the user should see return "NG" plus "X:", which the caller
			// reports. Earlier failures return plain NG strings.
			string mth = "[removeListMembers_cft][listId_num=" + listId_num + "]";
			try {
				log(mth + KjString.str_Enter);
				string rslt;

				string uri = uListNum_getUri(listId_num);
				if(string.IsNullOrEmpty(uri)) {
					return KjString.NG_PREFIX + "BAD_ID: " + listId_num;
				}
				KjString ks = new KjString(uri);
				if(!ks.Divide("/", null)) {
					return KjString.NG_PREFIX + "URI: " + uri;
				}
				string scr_name = ks.DivFormer;
				string listId_slug = ks.DivLatter;

				if(string.IsNullOrEmpty(scr_name)) {
					return KjString.NG_PREFIX + "URI: " + uri;
				}
				if(string.IsNullOrEmpty(listId_slug)) {
					return KjString.NG_PREFIX + "URI: " + uri;
				}
				AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(scr_name, false);
				if(ac == null) {
					return KjString.NG_PREFIX + "AC: " + uri;
				}

				Hashtable infoXml, infoNam;
				rslt = getListMembersInfo(ac, scr_name, listId_slug, listId_num, 1800, out infoXml, true, out infoNam, false);
				if(rslt.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
					eLog(mth + " getListMembersInfo(" + scr_name + ", " + listId_slug + ") returned " + rslt);
					_f1.showUserMessage_cft("リストがありません", ac.LongName + ": No list for " + scr_name + "/" + listId_slug, false);
					return KjString.NG_PREFIX + "X:NoList: " + uri;
				}
				if(infoXml == null || infoXml.Count < 1) {
					_f1.showUserMessage_cft("リスト「" + scr_name + "/" + listId_slug + "」に含まれるメンバーはありません",
						ac.LongName + ": No member is registed in the list of " + scr_name + "/" + listId_slug, false);
					return KjString.NG_PREFIX + "X:NoMember: " + uri;
				}
				//メンバーがいる場合は、対象メンバーのリストをダイアログに出して削除
				string[] dispStr = new string[infoXml.Count * 3];
				int i_neta = 0;
				int lmCount = infoXml.Count;
				log(mth + " lmCount=" + lmCount);
				if(lmCount > 0) {
					foreach(Object o_id in infoXml.Keys) {
						KjString xml = new KjString(infoXml[o_id] as string);
						string ulist_name = xml.Xml_getElement_wConv("name", "");
						ulist_name = HttpAccess.convHtmlmetaToString(ulist_name);
						ulist_name = webPageFormParams.convFromHtmlMetaToChar(ulist_name);
						log(mth + " name=" + ulist_name);
						string scrname = o_id as string;
						dispStr[i_neta] = ulist_name + "@" + scrname;
						i_neta++;
						dispStr[i_neta] = scrname;
						i_neta++;
						string s_val = xml.Xml_getElement_wConv("description", "");
						s_val = HttpAccess.convHtmlmetaToString(s_val);
						s_val = webPageFormParams.convFromHtmlMetaToChar(s_val);
						dispStr[i_neta] = s_val;
						i_neta++;
					}
				}
				_f1.execDlg_p3(new twGirlsForm.DLG_p3(dlg_removeListMemberDialog), ac, dispStr, uri);
				log(mth + KjString.str_End);
				return KjString.OK_PREFIX;
			}
			catch (System.Exception e) {
				eLog(mth + e.ToString());
				if(twGirlsForm.DebugNow)
					MessageBox.Show(_f1, mth + e.ToString());
				return KjString.NGEX_PREFIX + e.ToString();
			}
		}
		/// <summary>
		/// Opens the multi-select member form. set_userParam(neta_count, uri) makes the list's uri
		/// come back as user_str, and UserObject carries the account. The value column is hidden,
		/// and the Info button shows the profile for the value, a screen name.
		/// </summary>
		private void dlg_removeListMemberDialog(Object _ac, Object _neta, Object _uri){
			string mth = "[dlg_removeListMemberDialog]";
			try{
				log(mth + KjString.str_Enter);

				AccountContainer ac = _ac as AccountContainer;
				string[] neta = _neta as string[];
				string uri = _uri as string;

				int neta_count = neta.Length / 3;
				KjSelectForm.SelectOkEventHandler ev;
				KjSelectForm frmSelect = new KjSelectForm(_f1.Left + 10, _f1.Top + 10,
					_f1.Env, neta, 0,
					"【" + uri + "】リストメンバーを外す: Remove the User(s) (全" + neta_count + "件、" + ac.LongName + ")");
				ev = new KjSelectForm.SelectOkEventHandler(removeListMemberDialogEv);
				frmSelect.addEv_OnSelectOk(ev);
				frmSelect.TopLevel = true;
				frmSelect.MultiSelect = true;
				frmSelect.hideDisplay_value();
				frmSelect.FormWidth = 750;
				frmSelect.FormHeight = 350;
				frmSelect.set_userParam(neta_count, uri);
				frmSelect.UserObject = ac;
				frmSelect.noticeCurrentItem = new KjSelectForm.DLG_noticeCurrentItem(showUserInfo_byInfoButton);
				frmSelect.Show(_f1);
				log(mth + KjString.str_End);
			}
			catch(Exception e) {
				eLog(mth + e.ToString());
			}
		}
		private bool showUserInfo_byInfoButton(string info) {
			try {
				log("[showUserInfo_byInfoButton] info=" + info);
				_f1.Udesc.showDescription(info, false);
				return true;
			}
			catch {
				return false;
			}
		}
		/// <summary>
		/// Removal runs on a Threader with priority -2, so the form's event returns at once.
		/// </summary>
		private void removeListMemberDialogEv(object s, SelectOkEventArgs ev) {
			string mth = "[removeListMemberDialogEv]";
			try{
				log(mth + KjString.str_Enter);
				Threader thr = new Threader(removeListMemberDialogEv_th, new object[] { ev });
				thr.priority = -2;
				thr.go();
				log(mth + KjString.str_End);
			}
			catch(Exception e) {
				eLog(mth + e.ToString());
				if(twGirlsForm.DebugNow)
					MessageBox.Show(_f1, mth + e.ToString());
			}
		}
		/// <summary>
		/// Removes each selected screen name in turn. listId_num here holds the uri given to
		/// set_userParam, such as "abc/friends". Failures are listed and followed by a 1-second
		/// pause; successes are also taken out of the member cache. A final message lists both
		/// groups.
		/// </summary>
		private void removeListMemberDialogEv_th(object[] prms)
		{
			string mth = "[removeListMemberDialogEv_th]";
			try {
				log(mth + KjString.str_Enter);

				SelectOkEventArgs ev = prms[0] as SelectOkEventArgs;
				string listId_num = ev.user_str;
				AccountContainer ac = ev.UserObject as AccountContainer;

				KjString ks = new KjString(ev.selectedValue);
				StringUtil holder = ks.split_byStr(ev.Separator);
				if(holder == null || holder.Length < 1) return;

				if(twGirlsForm.DebugNow) {
					holder.dump(_log, mth);
				}

				string scr_name = "";	// 削除できなかったユーザー
				string mes_name = "";	// 削除したユーザー
				string str2;
				string rslt;
				while(true){
					str2 = holder.getTop(true);
					// An empty name also ends the loop, so names after an empty one are not
					// processed.
					if(string.IsNullOrEmpty(str2)) break;
					rslt = removeListMember(ac, listId_num, str2);
					log(mth + " removeListMember(ac, " + listId_num + ", " + str2 + ") returned " + rslt);
					if(rslt.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
						_f1.showUserMessage_cft(null, listId_num + ": UserList Remove Rrror, " + rslt, false);
						if(string.IsNullOrEmpty(scr_name)) scr_name = str2;
						else scr_name = scr_name + ", " + str2;
						Thread.Sleep(1000);
						continue;
					}

					if(string.IsNullOrEmpty(mes_name)) mes_name = str2;
					else mes_name = mes_name + ", " + str2;

					// キャッシュからも削除
					rslt = lmCache_removeMember(ac.ScreenName, listId_num, str2);
					log(mth + " lmCache_removeMember() returned " + rslt);
				}
				string mes = "【" + ac.LongName + "】ユーザーリスト「" + listId_num + "」の管理" + KjString.CrLf + KjString.CrLf;
				if(!string.IsNullOrEmpty(mes_name)) {
					mes += "[REMOVE OK] リストから次のユーザーを削除しました。" + mes_name + KjString.CrLf;
				}
				if(!string.IsNullOrEmpty(scr_name)) {
					mes += "[Error] 次のユーザーを削除できません。" + scr_name + KjString.CrLf;
				}
				_f1.showUserMessage_cft(mes, ac.LongName + ": Remove member(s) from UserList " + listId_num + " , " + mes_name, false);
				log(mth + KjString.str_End);
			}
			catch(Exception e) {
				eLog(mth + e.ToString());
				if(twGirlsForm.DebugNow)
					MessageBox.Show(_f1, mth + e.ToString());
			}
		}

		// ひとり消去
		private string removeListMember(AccountContainer ac, string list_id, string target_id) {
			// Removes one member. list_id is reduced to its slug, and the request goes to the
			// account's own "<screen name>/<slug>/members.xml" with "_method=DELETE&id=" and the
			// target.
			string mth = "[removeListMember][" + ac.ScreenName + "]";
			try {

				if(twGirlsForm.DebugNow) log(mth + KjString.str_Enter);

				KjString ksTmp1 = new KjString(list_id);
				if(ksTmp1.useLatter('/')) list_id = ksTmp1.String;

				oAuthTwitter os = ac.get_oAuthTwitter();
				if(os == null) {
					return KjString.NG_PREFIX + "oAuthTwitter-Error:" + ac.LongName;
				}

				string path = "http://api.twitter.com/1/" + ac.ScreenName + "/" + list_id + "/members.xml";
				string postdata = "_method=DELETE&id=" + target_id;
				if(twGirlsForm.DebugNow) log(mth + " url=" + path + " postData=" + postdata);
				string rslt = KjString.NG_PREFIX;
				//混雑対策
				int rsltCode = 0;
				// Each reply starting with the NG prefix followed by "5" triggers a retry, up to
				// six attempts in all, with waits growing from 2 to 7 seconds. Any other reply
				// ends the loop.
				for(int i=0; i < 6; i++) {
					rslt = os.oAuthWebRequest(oAuthTwitter.Method.POST, path, postdata, ref rsltCode);
					if(!(rslt.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) && rslt.StartsWith(KjString.NG_PREFIX + "5", StringComparison.Ordinal))) {
						break;
					}
					if(twGirlsForm.DebugNow) log(mth + "[" + i + "] tw.oAuthWebRequest() returned " + KjString.CrLf + rslt);
					Thread.Sleep(2000 + i * 1000);
				}

				if(rslt.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
					string mess = KjString.NG_PREFIX + ac.LongName + " メンバーを削除できません。(" + list_id + "/members Error)";
					if(twGirlsForm.DebugNow) mess += " [DEBUG] " + rslt;
					_f1.showUserMessage_cft(null, mess, false);
					return rslt;
				}
				if(rslt.IndexOf("<h2>Twitter is over capacity.", StringComparison.OrdinalIgnoreCase) >= 0) {
					string mess = KjString.NG_PREFIX + ac.LongName + " サーバが混雑しています。(Twitter is over capacity.)";
					_f1.showUserMessage_cft(mess, mess, false);
					return mess;
				}

				if(twGirlsForm.DebugNow) {
					string mess = " list=" + list_id + " target=" + target_id + " " + KjTime.convTicksToString(-1, "") + "  resp: " + rslt;
					_f1.showUserMessage_cft(null, mth + mess, true);
				}

				//処理結果返却
				if(twGirlsForm.DebugNow) log(mth + KjString.str_End);

				return rslt;
			}
			catch(Exception e) {
				eLog(mth + e.ToString());
				return KjString.NG_PREFIX + mth + e.ToString();
			}
		}

		// ユーザーリスト･メンバー削除
		public void removeMembersFromUserlistDialog() {
			// Lets the user pick one or more of their own lists, whose members are then offered
			// for removal.
			string mth = "[removeMembersFromUserlistDialog]";
			try {
				log(mth + KjString.str_Enter);
				string[] neta = selectNeta_myUserList(null);
				if(neta == null) {
					_f1.showUserMessage_cft("!作成したユーザーリストはありません", "Created UsrList NotFound", false);
					return;
				}

				int neta_count = neta.Length / 3;
				KjSelectForm frmSelect = new KjSelectForm(_f1.Left + 10, _f1.Top + 10,
					_f1.Env, neta, 0, "ユーザーリストの選択 (全" + neta_count + "件、[Info]ボタンでWeb表示)");
				KjSelectForm.SelectOkEventHandler ev = new KjSelectForm.SelectOkEventHandler(removeMembersFromUserlistDialogEv);
				frmSelect.addEv_OnSelectOk(ev);
				frmSelect.TopLevel = true;
				frmSelect.MultiSelect = true;
				frmSelect.FormWidth = 800;
				frmSelect.noticeCurrentItem = new KjSelectForm.DLG_noticeCurrentItem(show_uList_dialog_InfoButton);
				frmSelect.Show(_f1);
				log(mth + KjString.str_End);
			}
			catch(Exception e) {
				eLog(mth + e.ToString());
			}
		}
		private void removeMembersFromUserlistDialogEv(object s, SelectOkEventArgs ev) {
			try {
				Threader thr = new Threader(removeMembersFromUserlistDialog_th, new object[] { ev });
				thr.go();
			}
			catch {}
		}
		/// <summary>
		/// For each selected list, the numeric id is turned into its uri, and the member form is
		/// prepared through removeListMembers_cft. Entries whose uri is not cached are skipped, and
		/// only the "X:" errors are shown to the user; the rest are only logged.
		/// </summary>
		private void removeMembersFromUserlistDialog_th(object[] prms) {
			string mth = "[removeMembersFromUserlistDialog_th]";
			try {
				Thread.Sleep(0);
				log(mth + KjString.str_Enter);
				SelectOkEventArgs ev = prms[0] as SelectOkEventArgs;
				KjString ks = new KjString(ev.selectedValue);
				StringUtil holder = ks.split_byStr(ev.Separator);
				if(holder == null || holder.Length < 1) return;

				while(true) {
					string str1 = holder.getTop(true);
					if(str1 == null) break;
					log(mth + " key=" + str1);

					ks = new KjString(str1);
					if(ks.Divide("/", null)) ks.useFormer();
					string listId_num = ks.String;
					string uri = uListNum_getUri(listId_num);
					ks.String = uri;
					if(!ks.Divide("/", null)) continue;

					string owner = ks.DivFormer;
					string listId_slug = ks.DivLatter;
					log(mth + " owner=" + owner + " listId_num=" + listId_num + " listId_slug=" + listId_slug);

					string rslt = removeListMembers_cft(listId_num);
					log(mth + " removeListMembers_cft(" + listId_num + ") returned " + rslt);
					if(rslt.StartsWith(KjString.NG_PREFIX + "X:", StringComparison.Ordinal)) {
						_f1.showUserMessage_cft("!ユーザーリストからユーザー削除でエラーです。" + KjString.CrLf + rslt, rslt, true);
					}
				}
				log(mth + KjString.str_End);
			}
			catch(Exception e) {
				eLog(mth + e.ToString());
			}
		}
	}
}
