/*
 * Follows and unfollows accounts through OAuth-signed POST requests, and turns API failures into
 * user messages plus short NG_PREFIX result tags. friendships_create sends one follow request,
 * retries briefly on transient errors, and sorts 401, 403 and 404 replies by their error text. For
 * removal, removeFollow_th gathers the account's followings through get_followingInfo and its
 * watch list. It packs them as string triples and has the main form open a multi-select dialog
 * through dlg_removeFollowDialog. When the user confirms, removeFollowDialog_Ev starts
 * removeFollowDialog_th on a worker, which drops the selected watch entries from the account and
 * calls unfollow for the other selected values. Every path reports through _f1.showUserMessage_cft
 * and logs through log and eLog.
 */
using System;
using System.Threading;
using System.Collections;
using System.Windows.Forms;
using TorveNix;
using KjFormClassNs;
using oAuthTwit;

namespace twitteryGirls
{
	public partial class accountSettings
	{

		#region "follow/unfollow"
		///<summary>
		/// friendships/create
		///</summary>
		private string friendships_create(oAuthTwit.oAuthTwitter tw, AccountContainer ac, string scr_name, MsgMode mMode, ref int fing_count, int fers_count)
		{
			// Returns the raw response on success, or a string starting with NG_PREFIX whose tag
			// (MAX:, 403:SENT:, 404:NF:, 401:RO: and so on) names the cause. Negative fing_count
			// or fers_count means the caller does not know that count. Because fing_count is
			// passed by ref, any fetched or incremented value flows back to the caller.
			string trcMth = "[friendships_create]";
			try{
				log(trcMth + TorveNix.KjString.str_Enter);
				// Sleep(0) gives up the rest of the current time slice before the network work
				// starts.
				Thread.Sleep(0);

				string url = "http://api.twitter.com/1/friendships/create/" + scr_name + ".xml";
				twUsersShow usersShow_obj = null;

				// Both missing counts are read from one shared twUsersShow of the acting account,
				// so at most one profile lookup is made even when both counts are negative.
				if(fing_count < 0)
				{
					if(usersShow_obj == null)
					{
						usersShow_obj = new twUsersShow(_f1, ac.ScreenName);
					}
					fing_count = usersShow_obj.xml_FriendsCount;
				}
				if(fers_count < 0)
				{
					if(usersShow_obj == null)
					{
						usersShow_obj = new twUsersShow(_f1, ac.ScreenName);
					}
					fers_count = usersShow_obj.xml_FollowersCount;
				}

				string kys_value = "";
				int rsltCode = -1;
				string resp = null;
				// Makes up to three attempts. Only a response starting with NG_PREFIX plus
				// "GetError:" causes another try, 500 ms later. Any other reply, success or HTTP
				// error, ends the loop. After the loop rsltCode and resp hold the last attempt,
				// e.g. two GetError replies followed by a 403 leave rsltCode at 403.
				for(int i = 0 ; i < 3 ; i ++)
				{
					if(twGirlsForm.DebugNow){ log(trcMth + "[i=" + i + "] Try oAuthWebRequest()..."); }
					resp = tw.oAuthWebRequest(oAuthTwit.oAuthTwitter.Method.POST, url, kys_value, ref rsltCode);
					if(twGirlsForm.DebugNow){ log(trcMth + "[i=" + i + "] rsltCode=" + rsltCode + " resp:" + TorveNix.KjString.CrLf + resp); }
					bool ret = false;
					if(resp != null && resp.StartsWith(TorveNix.KjString.NG_PREFIX + "GetError:", StringComparison.Ordinal)){ ret = true; }
					if( !(ret) ){ break; }
					Thread.Sleep(500);
				}
				// Status codes are checked before the response text, so 401, 403 and 404 each
				// produce their own tagged result and never reach the generic NG branch further
				// down.
				if(rsltCode == 403)
				{
					//リクエストは、理解されましたが、許可されていません。 
					string m403 = _f1.getErrorTagContents(resp);

					// The limit is computed from the follower count even when the 403 text gives
					// another reason; it is also written to the log.
					int addLimit = followAddLimit(fers_count);
					log(trcMth + " 403応答 fers_count=" + fers_count + " fing_count=" + fing_count + " addLimit=" + addLimit);

					//■利用制限
					//You are unable to follow more people at this time. Our system limits how many accounts you can follow per day.
					bool isLimit = false;
					// The limit case is tested first and also fires on counts alone. An account
					// with 2500 followings and 1000 followers (limit 2000) gets the MAX: tag
					// whatever the 403 text says.
					if(m403.IndexOf("unable to follow more people at this time", StringComparison.OrdinalIgnoreCase) >= 0){ isLimit = true; }
					if(fing_count > addLimit){ isLimit = true; }
					// Every branch shows its message in the status area. The message also appears
					// as a popup only when mMode includes the Popup flag. Each branch then returns
					// a distinct tag so callers can tell the causes apart.
					if(isLimit)
					{
						string msg = ac.LongName + ": follow追加上限に達しています。(現在、@" + scr_name + " は追加できません)" + TorveNix.KjString.CrLf + "(friendships/create 403 Error, following Limit)";
						string popupMsg = null;
						if((mMode & MsgMode.Popup) == MsgMode.Popup){ popupMsg = msg; }
						_f1.showUserMessage_cft(popupMsg, msg, false);
						return TorveNix.KjString.NG_PREFIX + "MAX:";
					}

					//■自分の先約
					bool isBan = false;
					// Matches both the Japanese and the English wording of the pending-request
					// error; all text tests here are case-insensitive substring searches.
					if(m403.IndexOf("にフォローのリクエストを送ってあります", StringComparison.OrdinalIgnoreCase) >= 0){ isBan = true; }
					if(m403.IndexOf("already requested to", StringComparison.OrdinalIgnoreCase) >= 0){ isBan = true; }
					if(isBan)
					{
						string msg1 = ac.LongName + ": @" + scr_name + " へのフォローリクエストは送信済です。(friendships/create 403 Error, Already Sent)";
						string popupMsg1 = null;
						if((mMode & MsgMode.Popup) == MsgMode.Popup){ popupMsg1 = msg1; }
						_f1.showUserMessage_cft(popupMsg1, msg1, false);
						return TorveNix.KjString.NG_PREFIX + "403:SENT:";
					}

					//■既にフォロー済
					//……は既にあなたのリストに登録されています。
					bool isEx = false;
					// Checked only after the limit and pending-request cases, so a reply that
					// matched either of those never reaches this test.
					if(m403.IndexOf("は既にあなたのリストに登録されています", StringComparison.OrdinalIgnoreCase) >= 0){ isEx = true; }
					if(m403.IndexOf("already on your list", StringComparison.OrdinalIgnoreCase) >= 0){ isEx = true; }
					if(isEx)
					{
						string msg2 = ac.LongName + ": @" + scr_name + " はフォロー済です。(friendships/create 403 Error, Already on your list)";
						string popupMsg2 = null;
						if((mMode & MsgMode.Popup) == MsgMode.Popup){ popupMsg2 = msg2; }
						_f1.showUserMessage_cft(popupMsg2, msg2, false);
						return TorveNix.KjString.NG_PREFIX + "403:EX:";
					}

					//■Blockedユーザ
					//あなたはブロックされたのでこのユーザーをフォローすることができません。 
					//You have been blocked from following this account
					bool isBLocked = false;
					if(m403.IndexOf("ブロックされたのでこのユーザーをフォローすることができません", StringComparison.OrdinalIgnoreCase) >= 0){ isBLocked = true; }
					if(m403.IndexOf("have been blocked from following this", StringComparison.OrdinalIgnoreCase) >= 0){ isBLocked = true; }
					if(isBLocked)
					{
						string msg3 = ac.LongName + ": @" + scr_name + " からブロックされています。(friendships/create 403 Error, Blocked)";
						string popupMsg3 = null;
						if((mMode & MsgMode.Popup) == MsgMode.Popup){ popupMsg3 = msg3; }
						_f1.showUserMessage_cft(popupMsg3, msg3, false);
						return TorveNix.KjString.NG_PREFIX + "403:BLOCKED:";
					}

					//■凍結アカウント
					bool isSuspend = false;
					if(m403.IndexOf("this account has been suspended", StringComparison.OrdinalIgnoreCase) >= 0){ isSuspend = true; }
					if(isSuspend)
					{
						string msg4 = ac.LongName + ": @" + scr_name + " は運営から凍結されています。(friendships/create 403 Error, Suspended)";
						string popupMsg4 = null;
						if((mMode & MsgMode.Popup) == MsgMode.Popup){ popupMsg4 = msg4; }
						_f1.showUserMessage_cft(popupMsg4, msg4, false);
						return TorveNix.KjString.NG_PREFIX + "403:SUS:";
					}
					// No known text matched, so the raw error contents go into the message and the
					// plain "403:" tag is returned.
					string msg5 = ac.LongName + ": @" + scr_name + " を追加できません。(friendships/create 403 Error, " + m403 + ")";
					string popupMsg5 = null;
					if((mMode & MsgMode.Popup) == MsgMode.Popup){ popupMsg5 = msg5; }
					_f1.showUserMessage_cft(popupMsg5, msg5, false);
					return TorveNix.KjString.NG_PREFIX + "403:";
				}
				else if(rsltCode == 404)
				{
					//ユーザ scr_name が存在しません。 
					string m404 = _f1.getErrorTagContents(resp);
					log(trcMth + " 404 error=" + m404);

					// Only an error text containing "Not found" gets the NF tag; any other 404
					// returns the generic "404:" tag and quotes the contents.
					if(m404.IndexOf("Not found", StringComparison.OrdinalIgnoreCase) >= 0)
					{
						string msg4 = ac.LongName + ": @" + scr_name + " は存在しません。(friendships/create 404 Error, NotFound)";
						string popupMsg4 = null;
						if((mMode & MsgMode.Popup) == MsgMode.Popup){ popupMsg4 = msg4; }
						_f1.showUserMessage_cft(popupMsg4, msg4, false);
						return TorveNix.KjString.NG_PREFIX + "404:NF:";
					}
					string msg = ac.LongName + ": @" + scr_name + " のフォローで 404エラー です。(friendships/create 404 Error, " + m404 + ")";
					string popupMsg = null;
					if((mMode & MsgMode.Popup) == MsgMode.Popup){ popupMsg = msg; }
					_f1.showUserMessage_cft(popupMsg, msg, false);
					return TorveNix.KjString.NG_PREFIX + "404:";
				}
				else if(rsltCode == 401)
				{
					string m401 = _f1.getErrorTagContents(resp);
					log(trcMth + " 401 error=" + m401);

					// A read-only application key cannot POST, so this tag tells the caller that
					// retrying with the same key will not help.
					if(m401.IndexOf("Read-only application cannot", StringComparison.OrdinalIgnoreCase) >= 0)
					{
						string msg4 = ac.LongName + ": このアプリケーションキーではPOSTできません。(friendships/create 401 Error, Read-only application key)";
						string popupMsg4 = null;
						if((mMode & MsgMode.Popup) == MsgMode.Popup){ popupMsg4 = msg4; }
						_f1.showUserMessage_cft(popupMsg4, msg4, false);
						return TorveNix.KjString.NG_PREFIX + "401:RO:";
					}
					string msg = ac.LongName + ": @" + scr_name + " のフォローで 401エラー です。(friendships/create 404 Error, " + m401 + ")";
					string popupMsg = null;
					if((mMode & MsgMode.Popup) == MsgMode.Popup){ popupMsg = msg; }
					_f1.showUserMessage_cft(popupMsg, msg, false);
					return TorveNix.KjString.NG_PREFIX + "401:";
				}
				else if(resp.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal))
				{
					string msg = TorveNix.KjString.NG_PREFIX + ac.LongName + " follow追加でエラー。(friendships/create Error at @" + scr_name + ")";
					if(twGirlsForm.DebugNow){ msg +=  " [DEBUG] " + resp; }
					_f1.showUserMessage_cft(null, msg, false);
					return resp;
				}

				// Reaching this point means no error status and no NG_PREFIX, so the follow counts
				// as done. The incremented total goes back through ref for callers that follow
				// several users in a row.
				fing_count = fing_count+1;
				string msgOk = ac.LongName + ": [OK] follow(" + scr_name + ")" + "  Total:" + fing_count + " " +  TorveNix.KjTime.convTicksToString(-1, "");
				_f1.showUserMessage_cft(null, msgOk, false);
				log(trcMth + TorveNix.KjString.str_End);
				return resp;
			}catch(Exception err){
				eLog(trcMth + err.ToString());
				return TorveNix.KjString.NG_PREFIX + trcMth + err.ToString();
			}
		}

		///<summary>
		///フォロー追加上限を計算する
		///</summary>
		///<param name="followers_count">Followers=フォロワーの数</param>
		public static int followAddLimit(int followers_count)
		{
			// Allows 10% more than the follower count, minus 2, with a floor of 2000. For 1000
			// followers: 11000/10 - 2 = 1098, which is raised to 2000. For 3000 followers: 3300 -
			// 2 = 3298. Multiplying before the integer division keeps the tenths.
			int ret = followers_count * 11;
			ret /= 10;
			ret -= 2;
			if(ret < 2000){ ret = 2000; }
			return ret;
		}

		/// <summary>
		/// Fetches the followings of longName through getFollowStatus and hands the table out
		/// through infoTable. It returns OK_PREFIX on success. On any failure it returns a
		/// NG_PREFIX string and infoTable stays null. The account's current friends count, read
		/// through twUsersShow, is passed on to getStatusInfo.
		/// </summary>
		private string get_followingInfo(string longName, out Hashtable infoTable, bool subInfo)
		{
			string trcMth = "[get_followingInfo][" + longName + "]";
			infoTable = null;
			try{
				log(trcMth + TorveNix.KjString.str_Enter);

				//follow数を知る
				twUsersShow usersShow_obj = new twUsersShow(_f1, ScreenNameFilter.convToScrname(longName));

				//followなユーザ一覧を得る
				Hashtable followingsTable, followingsSubInfoTable;
				bool getInfo = false;
				bool getSubInfo = false;
				// subInfo chooses which one of the two tables is requested; only the matching out
				// table is read afterwards.
				if(subInfo){ getSubInfo = true; }else{ getInfo = true; }

				getFollowStatus getFolObj = new getFollowStatus(_f1);
				string rslt = getFolObj.getStatusInfo(longName, null, true, usersShow_obj.xml_FriendsCount, 50, out followingsTable, getInfo, out followingsSubInfoTable, getSubInfo);
				if(rslt.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal))
				{
					string msg = trcMth + " getStatusInfo() returned " + rslt;
					eLog(msg);
					return TorveNix.KjString.NG_PREFIX + msg;
				}
		
				//Following取得を判定
				if(getInfo){ infoTable = followingsTable; }else{ infoTable = followingsSubInfoTable; }
				// A successful call that still left the chosen table null is turned into a NG
				// result, so callers can rely on a non-null table whenever OK_PREFIX comes back.
				if(infoTable == null)
				{
					return TorveNix.KjString.NG_PREFIX + " getInfo_statusesFriends() returned null";
				}
				return TorveNix.KjString.OK_PREFIX;
			}catch(Exception err){
				eLog(trcMth + err.ToString());
				return TorveNix.KjString.NG_PREFIX + err.ToString();
			}
		}
		#endregion	///<`[follow/unfollow]

		#region "[remove follow users]"
		//フォロー外しダイアログの表示
		private void removeFollow_th(object[] prms)
		{
			// prms[0] is the InputEndEventArgs whose Select1 names the account. This method only
			// builds the dialog list and hands it to the main form; nothing is removed here.
			string trcMth = "[removeFollow_th]";
			try{
				log(trcMth + TorveNix.KjString.str_Enter);

				InputEndEventArgs ev = prms[0] as InputEndEventArgs;
				Hashtable followingsTable;
				// A failed fetch is only logged. An empty table is substituted, so the account's
				// watch entries can still be listed and removed.
				string rslt = get_followingInfo(ev.Select1, out followingsTable, false);
				if(rslt.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal))
				{
					eLog(trcMth + " get_followInfo(" + ev.Select1 + ") returned " + rslt);
				}
				if(followingsTable == null){ followingsTable = new Hashtable(); }

				//"Following" の人数を読む
				int followCount = followingsTable.Count;
	
				//watchList読んでおこう
				AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(ev.Select1, false);
				string[] wLst = null;
				int watchCount = 0;
				if(ac != null)
				{
					//WatchListを読む
					wLst = ac.WatchList;
					if(wLst != null){ watchCount = wLst.Length; }
				}

				//フォローをどうするか聞きダイアログを出す
				string[] infoList = new string[ (followCount + watchCount) * 3 ];
				int i = 0;

				log(trcMth + " followCount=" + followCount);
				if(followCount > 0)
				{
					//ループして表示
					foreach(object scrname in followingsTable.Keys)
					{
						// Each table value is an XML fragment for one user. Name and description
						// are read from it and HTML entities are decoded by two helpers in turn.
						// The key, a screen name, becomes the item's value, which
						// removeFollowDialog_th later passes straight to unfollow.
						KjString kjStr = new KjString(followingsTable[ scrname ] as string);
						string name = kjStr.Xml_getElement_wConv("name", "");
						name = KjTcpIp.HttpAccess.convHtmlmetaToString(name);
						name = KjTcpIp.webPageFormParams.convFromHtmlMetaToChar(name);
						log(trcMth + " name=" + name);
						string name_str = scrname as string;
						infoList[i] = "[Following] " + name + "@" + name_str; i ++;
						infoList[i] = name_str; i ++;

						//自己紹介欄も読んでみよう
						string description = kjStr.Xml_getElement_wConv("description", "");
						description = KjTcpIp.HttpAccess.convHtmlmetaToString(description);
						description = KjTcpIp.webPageFormParams.convFromHtmlMetaToChar(description);
						infoList[i] = "[Following] " + description; i ++;
					}
				}
				
				log(trcMth + " watchCount=" + watchCount);
				if(watchCount > 0)
				{
					//watchList追加する
					for(int w = 0 ; w < wLst.Length ; w ++)
					{
						log(trcMth + " watch[" + w + "]=" + wLst[w]);

						string name = null;		//ディスプレイ名
						string period = null;
						string showTL = null;
						TwWatchInfo.Mode md = TwWatchInfo.Mode.f_NoError;
						// A watch entry is a packed string. Its first field is the target,
						// optionally prefixed to mark an other-timeline or public watch, followed
						// by an optional period and display tab.
						string[] aryWd = KjString.yinyangUnpack(wLst[w]);
						if(aryWd != null && aryWd.Length>=1)
						{
							if(aryWd[0].StartsWith(AccountContainer.LatestIdKey_OTHTL, StringComparison.Ordinal))
							{
								aryWd[0] = aryWd[0].Substring(AccountContainer.LatestIdKey_OTHTL.Length);
								md = TwWatchInfo.Mode.OTH_TL;
							}

							if(aryWd[0].StartsWith(AccountContainer.LatestIdKey_WATCH2, StringComparison.Ordinal))
							{
								aryWd[0] = aryWd[0].Substring(AccountContainer.LatestIdKey_WATCH2.Length);
								md = TwWatchInfo.Mode.f_Public;
							}

							// With one field the period is empty and the tab defaults to
							// str_Timeline; with two fields only the tab defaults. For example, an
							// unpacked entry with fields name and "60" gives period 60 on the
							// timeline tab.
							if(aryWd.Length == 1)
							{
								name = aryWd[0];
								period = "";
								showTL = TwTabMngr.str_Timeline;
							}
							else if(aryWd.Length == 2)
							{
								name = aryWd[0];
								period = aryWd[1];
								showTL = TwTabMngr.str_Timeline;
							}
							else
							{
								name = aryWd[0];
								period = aryWd[1];
								showTL = aryWd[2];
							}
						}
						string title = twGirlsForm.Names.AtmarkedName(name);
						infoList[i] = "["+ (TwWatchInfo.WatchModeStr(md)) + "] " + title ; i ++;
						// The value keeps the whole packed entry behind a command prefix,
						// Cmd_Watch2 for public watches and Cmd_Watch otherwise. This lets
						// removeFollowDialog_th tell watches apart from screen names and rebuild
						// the name and mode.
						if(md == TwWatchInfo.Mode.f_Public)
						{
							infoList[i] = twGirlsForm.Cmd_Watch2 + wLst[w] ; i ++;
						}
						else
						{
							infoList[i] = twGirlsForm.Cmd_Watch + wLst[w] ; i ++;
						}
						infoList[i] = "[" + (TwWatchInfo.WatchModeStr(md)) + "] " ; 
						infoList[i] = infoList[i] + "起動時にwatchしています: " + title + "   表示先:" + showTL;
						// The interval part of the description is added only when a period was
						// stored.
						if(string.IsNullOrEmpty(period) == false)
						{
							infoList[i] = infoList[i] +  "  間隔:" + period + "[秒]";
						}
						i ++;
					}
				}
				//ここでフォローを外すかダイアログ
				_f1.execDlg_p2(new twGirlsForm.DLG_p2(dlg_removeFollowDialog), ev, infoList);

				log(trcMth + TorveNix.KjString.str_End);
			}catch(Exception err){
				eLog(trcMth + err.ToString());
				if(twGirlsForm.DebugNow){ MessageBox.Show(_f1, trcMth + err.ToString()); }
			}
		}
		/// <summary>
		/// Opens a non-modal multi-select dialog over the triples built by removeFollow_th. The
		/// owner name is stored with set_userParam and comes back as SelectOkEventArgs.user_str,
		/// which is how removeFollowDialog_th finds the account again.
		/// </summary>
		private void dlg_removeFollowDialog(object _ev, object _neta)
		{
			string trcMth = "[dlg_removeFollowDialog]";
			try{
				log(trcMth + TorveNix.KjString.str_Enter);
				KjFormClassNs.InputEndEventArgs ev = _ev as KjFormClassNs.InputEndEventArgs;

				//parameters
				string[] info_lst = _neta as string[];
				string owner = ev.Select1;
	
				//show form
				int fLeft = _f1.Left + 10, fTop = _f1.Top + 10;
				KjFormClassNs.ColorPack col = _f1.Env;
				string[] msg_lst = info_lst;
				// For example, an 18-string list shows "全6件" in the title.
				int msg_lst_len = (info_lst.Length / 3);	//１アイテムに３文字列ずつあるので、その数を渡します。
				int longText_line = 0;
				KjFormClassNs.KjSelectForm frm = new KjFormClassNs.KjSelectForm(fLeft , fTop , col , msg_lst , longText_line , "フォローを外す: Unfollow the User(s)   【" + owner + "】   " + "全" + msg_lst_len + "件");
				KjFormClassNs.KjSelectForm.SelectOkEventHandler dlg_ev = new KjFormClassNs.KjSelectForm.SelectOkEventHandler(removeFollowDialog_Ev);
				frm.addEv_OnSelectOk(dlg_ev);
				frm.TopLevel = true;
				frm.MultiSelect = true;
				frm.hideDisplay_value();
				frm.FormWidth = 750;
				frm.FormHeight = 350;
				frm.set_userParam(-1, owner);
				// Current-item notifications from the dialog go to dlg_selectformOpt_showUserInfo.
				frm.noticeCurrentItem = new KjFormClassNs.KjSelectForm.DLG_noticeCurrentItem(dlg_selectformOpt_showUserInfo);
				frm.Show(_f1);
				log(trcMth + TorveNix.KjString.str_End);
			}catch(Exception err){
				eLog(trcMth + err.ToString());
			}
		}
		private void removeFollowDialog_Ev(object s , KjFormClassNs.SelectOkEventArgs ev )
		{
			string trcMth = "[removeFollowDialog_Ev]";
			try{
				log(trcMth + TorveNix.KjString.str_Enter);
				// The OK handler only starts removeFollowDialog_th on a Threader at priority -2,
				// so the unfollow requests run off the dialog's event handler.
				Threader th = new Threader(new TorveNix.Threader.X(removeFollowDialog_th) , new object[]{ ev });
				th.priority = -2;
				th.go();
				log(trcMth + TorveNix.KjString.str_End);
			}catch(Exception err){
				eLog(trcMth + err.ToString());
				if(twGirlsForm.DebugNow){ MessageBox.Show(_f1, trcMth + err.ToString()); }
			}
		}
		private void removeFollowDialog_th(object[] prms)
		{
			string trcMth = "[removeFollowDialog_th]";
			try{
				if(twGirlsForm.DebugNow){ log(trcMth + TorveNix.KjString.str_Enter); }
				// ev.selectedValue holds all chosen item values joined by ev.Separator.
				KjFormClassNs.SelectOkEventArgs ev = prms[0] as KjFormClassNs.SelectOkEventArgs;
				string owner = ev.user_str;
				AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(owner, false);
				if(ac == null)
				{
					// The account may have been removed after the dialog opened; in that case
					// nothing is processed.
					MessageBox.Show(_f1, "アカウント「" + owner + "」がありません");
					return;
				}

				///<読み取ったデータを分解して、フォローを外す>///////////
				TorveNix.KjString kjStr = new TorveNix.KjString(ev.selectedValue);

				// Values are taken from the front one at a time until getTop yields null. rmv_key
				// is shared by every unfollow call in this pass.
				TorveNix.StringUtil slObj = kjStr.split_byStr(ev.Separator);
				string rmv_key = null;
				while(slObj != null)
				{
					string tmp = slObj.getTop(true);
					if(tmp == null){ break; }
					if(twGirlsForm.DebugNow){ log(trcMth + " tmp=" + tmp); }

					if(TwWatchInfo.isWatchEvent(tmp))
					{
						TwWatchInfo.Mode md = TwWatchInfo.Mode.f_NoError;
						// The command prefix is stripped first, and Cmd_Watch2 selects public
						// mode. A prefix inside the packed target then overrides that mode, the
						// same way removeFollow_th derived it.
						if(tmp.StartsWith(twGirlsForm.Cmd_Watch, StringComparison.Ordinal))
						{
							tmp = tmp.Substring(twGirlsForm.Cmd_Watch.Length);
						}
						else if(tmp.StartsWith(twGirlsForm.Cmd_Watch2, StringComparison.Ordinal))
						{
							tmp = tmp.Substring(twGirlsForm.Cmd_Watch2.Length);
							md = TwWatchInfo.Mode.f_Public;
						}
						string[] aryWd = TorveNix.KjString.yinyangUnpack(tmp);
						if(aryWd != null && aryWd.Length>=1)
						{
							string name = string.Empty;
							if(aryWd[0] != null)
							{
								if(aryWd[0].StartsWith(AccountContainer.LatestIdKey_OTHTL, StringComparison.Ordinal))
								{
									name = aryWd[0].Substring(AccountContainer.LatestIdKey_OTHTL.Length);
									md = TwWatchInfo.Mode.OTH_TL;
								}
								else if(aryWd[0].StartsWith(AccountContainer.LatestIdKey_WATCH2, StringComparison.Ordinal))
								{
									name = aryWd[0].Substring(AccountContainer.LatestIdKey_WATCH2.Length);
									md = TwWatchInfo.Mode.f_Public;
								}
								else
								{
									name = aryWd[0];
								}
							}
							// Deletion is attempted only when the list holds this name in this
							// mode. A false result is logged but does not stop the remaining
							// items.
							name = name.Trim(ScreenNameFilter.TrimCharsForScrname);	///<SCREEN NAMEになっているか一応確認します。
							if(ac.WatchList_Contains(name, md))
							{
								if(ac.WatchList_del(name, md) == false)
								{
									eLog(trcMth + " ac.WatchList_del(" + name + ") returned false");
								}
								else
								{
									log(trcMth + " ac.WatchList_del(" + name + ") returned true");
								}
							}
						}
					}
					else
					{
						//unfollow
						string msg = unfollow(ac, tmp, false, true, ref rmv_key);
						if(msg.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal))
						{
							eLog(trcMth + msg);
							continue;
						}
						//該当データを、現Followingの記録から削除しておこう

						getFollowStatus gFolObj = new getFollowStatus(_f1);
						// Removes the user from the stored followings of the account, so later
						// lists no longer show it.
						tmp = gFolObj.del_UserInfoFollowing(ac.ScreenName, tmp);
						log(trcMth + " del_UserInfoFollowing(" + ac.ScreenName + ", " + tmp + ") returned " + tmp);
					}
				}
				///<フォローを外す>///////////
				if(twGirlsForm.DebugNow){ log(trcMth + TorveNix.KjString.str_End); }
			}catch(Exception err){
				eLog(trcMth + err.ToString());
			}
		}

		///<summary>
		///unfollow
		///</summary>
		///<param name="rmv_key">削除キー</param>
		private string unfollow(AccountContainer ac, string scr_name, bool tryMode, bool add_envreg, ref string rmv_key)
		{
			// Posts friendships/destroy for scr_name with the account's OAuth client. It returns
			// resp on success, an OK_PREFIX tag when the user was not being followed, and a
			// NG_PREFIX string on failure. add_envreg appends the name to the
			// "follow.scrnames.del" registry entry. rmv_key is passed by ref to RemoveToday.Add,
			// which may update it.
			int rsltCode = -1;
			string trcMth = "[unfollow][" + scr_name + "]";
			try{
				if(twGirlsForm.DebugNow){ log(trcMth + TorveNix.KjString.str_Enter); }

				oAuthTwit.oAuthTwitter tw = ac.get_oAuthTwitter();
				if(tw == null)
				{
					return TorveNix.KjString.NG_PREFIX + " oAuthTwitter null";
				}
				string url = "http://api.twitter.com/1/friendships/destroy/" + scr_name + ".xml";
				string kys_value = "";
				string resp = tw.oAuthWebRequest(oAuthTwit.oAuthTwitter.Method.POST, url, kys_value, ref rsltCode);
				if(twGirlsForm.DebugNow){ log(trcMth + " resp:" + TorveNix.KjString.CrLf + resp); }

				// Any response not starting with NG_PREFIX counts as a successful unfollow. Only
				// this path adds the account to RemoveToday.
				if(resp.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal) == false)
				{	//unfollow成功
					if(add_envreg)
					{
						//フォロー外しキャンセル用 追加します。
						_f1.Env.Reg.setAppend("follow.scrnames.del", scr_name, true, 64);
					}

					//今日フォロバ外ししたリストにも入れよう
					_f1.RemoveToday.Add(ac.ScreenName, ref rmv_key);

					//画面に状態表示する
					string msg = ac.LongName + ": unfollow(" + scr_name + ") " + TorveNix.KjTime.convTicksToString(-1, "");
					_f1.showUserMessage_cft(null, msg, false);
					if(twGirlsForm.DebugNow){ log(trcMth + TorveNix.KjString.str_End); }
				}
				else
				{
					// In tryMode every failure is shown as unnecessary and the NG response is
					// returned unchanged, skipping the 404 and not-friends handling below.
					if(tryMode)
					{
						string msg0 = ac.LongName + ": unfollow(" + scr_name + ") Unnecessary " + TorveNix.KjTime.convTicksToString(-1, "");
						_f1.showUserMessage_cft(null, msg0, true);
						return resp;
					}

					//アンフォロー相手をフォローしていない場合
					if(rsltCode == 404)
					{
						return TorveNix.KjString.OK_PREFIX + "AR:404 NotFound";
					}
					else if(resp.IndexOf("You are not friends with the specified user", StringComparison.OrdinalIgnoreCase) > 0)
					{
						if(add_envreg)
						{
							//フォロー外しキャンセル用 追加します。
							_f1.Env.Reg.setAppend("follow.scrnames.del", scr_name, true, 64);
						}

						string msg = ac.LongName + ": unfollow(" + scr_name + ") (既にRemove済でした) " + TorveNix.KjTime.convTicksToString(-1, "");
						_f1.showUserMessage_cft(null, msg, false);
						if(twGirlsForm.DebugNow){ log(trcMth + TorveNix.KjString.str_End); }

						return TorveNix.KjString.OK_PREFIX + "AR:403 NotFollowing";
					}

					// All other failures show an error, adding the raw response in debug mode, and
					// return the NG response from the request.
					string msg1 = TorveNix.KjString.NG_PREFIX + ac.LongName + " unfollowに失敗しました。(friendships/destroy Error)";
					if(twGirlsForm.DebugNow){ msg1 =  msg1 + " [DEBUG] " + resp; }
					_f1.showUserMessage_cft(null, msg1, false);
				}
				return resp;
			}catch(Exception err){
				eLog(trcMth + err.ToString());
				return TorveNix.KjString.NG_PREFIX + trcMth + err.ToString();
			}
		}
		#endregion	///<`[remove follow users]
	}
}
