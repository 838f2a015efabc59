/*
 * Runs two account-maintenance flows that go from dialogs to background threads and back. In
 * Refollow, a multi-select form lists candidate users, and its OK event starts a worker that
 * follows each chosen user until a limit or authorization error stops it, then saves follow
 * timestamps and the NG list and shows a summary. In remove-oneway, an optional input dialog
 * collects the elapsed-hours filter, the NG-list mode, how to handle users with no stamp, and a
 * log choice. A worker then builds the set of followed accounts that are not followers, filters
 * it, fetches profile XML and shows a selection form. The OK event of that form starts a second
 * worker that unfollows the chosen users, stopping at 250. State moves between steps only through
 * event args and an object[] read by index, while dialogs run through _f1.execDlg_p1 and workers
 * through Threader.
 */
using System;
using System.Collections;
using System.Text;
using System.Windows.Forms;

using KjFormClassNs;
using TorveNix;
using KjTcpIp;
using oAuthTwit;

namespace twitteryGirls
{
	public partial class accountSettings
	{
		//------------------------------------------------------
		//--------   Refollow  (フォローのやり直し)
		//------------------------------------------------------
		//# 2017_1223_155442 新規追加
		//-- 対象ユーザーの選択に使用するフォームを表示
		private void dlg_refollowDialog(object _longname, object _neta, object _einfmode)
		{
			string procName = "[dlg_refollowDialog]";
			try {
				log(procName + KjString.str_Enter);
				string[]	neta = _neta as string[];
				string		longname = _longname as string;
				int			einfMode = (int)_einfmode;
				// neta holds three strings per user (display text, value, description), so 12
				// strings give 4 users in the title count.
				int			entsMax = neta.Length / 3;
				KjSelectForm f2 = new KjSelectForm(_f1.Left - 10, _f1.Top - 10, _f1.Env, neta, 0, "リフォローするユーザーの選択: Refollow  【" + longname + "】   全" + entsMax + "件");
				f2.addEv_OnSelectOk(new KjSelectForm.SelectOkEventHandler(showRefollowDialog_Ev));
				f2.TopLevel = true;
				f2.MultiSelect = true;
				f2.hideDisplay_value();
				f2.FormWidth = 750;
				f2.FormHeight = 350;
				// einfMode and longname come back as user_int and user_str in the
				// SelectOkEventArgs that showRefollowDialog_th reads.
				f2.set_userParam(einfMode, longname);
				// The form calls this callback for the highlighted item, and the callback shows
				// that user's description in _f1.Udesc.
				f2.noticeCurrentItem = dlg_selectformOpt_showUserInfo;
				f2.Show(_f1);
				log(procName + KjString.str_End);
			} catch ( Exception ex ) {
				eLog(procName + ex.ToString());
			}
		}
		//#MyEv
		private void showRefollowDialog_Ev(object s, SelectOkEventArgs ev)
		{
			string  procName = "[showRefollowDialog_Ev]";
			try {
				log(procName + KjString.str_Enter);
				// The follow calls run on a Threader thread, so the form's OK handler returns at
				// once; the event args are the only parameter passed.
				Threader f1 = new Threader(showRefollowDialog_th, new Object[] { ev });
				f1.priority = -2; f1.go();
				log(procName + KjString.str_End);
			} catch ( Exception ex ) {
				eLog(procName + ex.ToString());
				if ( twGirlsForm.DebugNow ) {
					MessageBox.Show(_f1, procName + ex.ToString());
				}
			}
		}
		//--
		private void showRefollowDialog_th(object[] prms)
		{
			string procName = "[showRefollowDialog_th]";
			try {
				log(procName + KjString.str_Enter);
				SelectOkEventArgs	theEv    = prms[0] as SelectOkEventArgs;
				string		longname = theEv.user_str;
				int			einfMode = theEv.user_int;
				// The account is looked up again by the long name that came back through the event
				// args.
				AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(longname, false);
				if ( ac == null ) {
					MessageBox.Show(_f1, "アカウント「"+longname+"」がありません");
					return;
				}
				// The follower count becomes maxCreateInTH, and the friends count is passed by ref
				// so the wrapper can keep the following total up to date for the final message.
				twUsersShow		targetInfo = new twUsersShow(_f1, ac.ScreenName);
				int				maxCreateInTH = targetInfo.xml_FollowersCount;
				int			tItem_fing  = targetInfo.xml_FriendsCount;
				StringUtil	neta  = null;
				KjString	eev = new KjString(theEv.selectedValue);		//-- "\n"区切りの文字列を配列にして返します
				// The selected values are split by the form's separator into a StringUtil queue.
				neta = eev.split_byStr(theEv.Separator);  //++ "\n"区切りの文字列を配列にして返します
				int			tocNo = 0, neta_maxItem = 0;
				bool		inclimit = false, n401 = false;
				Hashtable	ninfo = null;
				string		f_reason = null;
				if ( neta != null ) neta_maxItem = neta.Length;
				while ( neta != null ) {
					// getTop(true) takes and removes the first entry, so each name is handled once
					// and a null ends the loop.
					string add_scrname = neta.getTop(true); if ( add_scrname == null ) break;
					if ( twGirlsForm.DebugNow ) log(procName + " add_scrname="+add_scrname);
					// f_reason, tItem_fing, tocNo and ninfo are passed by ref and shared across
					// calls; tocNo ends up as the number of follows reported.
					string ret = friendships_create_wrapper(
							ac, add_scrname, einfMode, ref f_reason, null, 
							ref tItem_fing, maxCreateInTH, ref tocNo, accountSettings.MsgMode.NgListMsg, 
							ref ninfo
					);	//-- ここで、フォローする
					if ( twGirlsForm.DebugNow ) log(procName + " friendships_create_wrapper() returned " + ret);
					// A result starting with NG_PREFIX+"MAX:" or NG_PREFIX+"401:" stops the whole
					// loop and sets a note for the summary, while any other result moves on to the
					// next name.
					if ( ret.StartsWith(KjString.NG_PREFIX+"MAX:", StringComparison.Ordinal) ) {
						inclimit = true; break;
					} else if ( ret.StartsWith(KjString.NG_PREFIX+"401:", StringComparison.Ordinal) ) {
						n401 = true; break;
					}
				}
				// Both saves run after the loop, even after an early stop, so whatever the wrapper
				// recorded is written.
				ac.followedTicks_Save(true);
				ac.followNgUser_Save(true);
				// For example, 10 selected and 7 followed gives "10件中、7件をフォローしました".
				string ss = "【"+ac.LongName+"】 Refollow" + KjString.CrLf + neta_maxItem + "件中、" + tocNo + "件をフォローしました。(" + tItem_fing + "件フォローしています)";
				if ( inclimit ) ss += KjString.CrLf + "(フォロー追加上限に達しています)";
				if ( n401 ) ss += KjString.CrLf + "(アプリケーションキーが正しくありません)";
				PopupMessage.execBy_DLG(_f1, ss, 30, PopupMessage.DispMode.OnTop, _f1.Env);
				log(procName + KjString.str_End);
			} catch ( Exception ex ) {
				eLog(procName + ex.ToString());
			}
		}
		//------------------------------------------------------
		//--------   RemovdeOneway (不整合ユーザーリムーブ機能)
		//------------------------------------------------------
		//# 2017_1226_134305 新規追加
		//#myTh  リムーブ対象の確定
		private void removeOneway_th(object[] prms)
		{
			try {
				InputEndEventArgs ev1 = prms[0] as InputEndEventArgs;
				// When check1 is 1, the filtering dialog runs first on the UI side; otherwise the
				// worker is called with ev1 only, so ev2 is null and there is no time filter, NG
				// mode 0 and no log.
				if ( ev1.check1 == 1 ) {	//-- リムーブ済みユーザーの記録フラグあり
					_f1.execDlg_p1(dlg_removeOnewayFilteringDialog, ev1);
				} else {
					removeOneway_getTargetInfo_th(prms);
				}
			} catch {
			}
		}
		//#DlgCall
		private void dlg_removeOnewayFilteringDialog(object _ev)
		{
			string procName = "[dlg_removeOnewayFilteringDialog]";
			try {
				if ( twGirlsForm.DebugNow ) log(procName + KjString.str_Enter);
				InputEndEventArgs ev1 = _ev as InputEndEventArgs;
				if ( _ev == null ) return;
				KjInputForm f2 = new KjInputForm(
						_f1.Left - 20, _f1.Top - 20,
						"「" + ev1.Select1 + "」がフォローした時からの経過時間で、ユーザーをリムーブ対象とするかどうかを絞り込みます。",
						"Target filtering: Filter out the following users dealing with elapsed time from " + ev1.Select1 + " followed.",
						_f1.Env
				);
				// These are elapsed-hour choices, and the "$$SELECTED:" prefix marks 96 as the
				// preselected entry.
				StringUtil	sslist = new StringUtil();
				sslist.add("0 (絞り込み無し)");
				sslist.add("24 (１日経過)");
				sslist.add("48 (２日経過)");
				sslist.add("72 (３日経過)");
				sslist.add("$$SELECTED:96 (４日経過)");
				sslist.add("120 (５日経過)");
				sslist.add("144 (６日経過)");
				sslist.add("168 (７日経過)");
				sslist.add("192 (８日経過)");
				sslist.add("216 (９日経過)");
				sslist.add("240 (10日経過)");
				sslist.add("360 (15日経過)");
				sslist.add("480 (20日経過)");
				sslist.add("600 (25日経過)");
				sslist.add("720 (30日経過)");
				sslist.add("1440 (60日経過)");
				f2.set_selectList(1, ref sslist, "Elapsed Time: フォローからの経過時間 (hour)", false);
				// The hour choice is later parsed as an integer, and these character sets cover
				// the space, colon and parentheses around the number in each entry.
				f2.P_TrimChars[1] = KjString.SpCrLfString + ":()";
				f2.P_TailChars[1] = KjString.SpCrLfString + ":()";
				f2.P_AsciiMode[1] = "";
				// Entered hour values are limited to the range 0 to 72000.
				f2.set_intRange(1, 0, 72000);
				f2.set_ImeMode(1, ImeMode.Off);
				StringUtil	ssnglist = new StringUtil();
				// By prefix, these choices become eInfMode 3, 1, 2 and 0 in
				// removeOneway_getTargetInfo_th; bit 1 means read the NG list when filtering and
				// bit 2 means add removed users to it.
				ssnglist.add("Read/Write: リムーブしたユーザーを登録 ＆ リフォロー時に参照");
				ssnglist.add("Read: リフォロー時に参照するのみ (リムーブしたユーザーは登録しない)");
				ssnglist.add("Write: リムーブしたユーザーの登録のみ (リフォロー時に参照しない)");
				ssnglist.add("No: 参照しない");
				f2.set_selectList(2, ref ssnglist, "NG List: 「フォローNGリスト」の参照・登録", true);
				StringUtil	ssstamplist = new StringUtil();
				ssstamplist.add("Include: リムーブ対象に含める");
				ssstamplist.add("No: 含めない");
				f2.set_selectList(3, ref ssstamplist, "NoStamp: フォロー時刻の記録の無いユーザーの処理", true);
				f2.set_checkBox1("Log: Write filtering log", false, 0, null);
				f2.addEv_OnInputEnd(new KjInputForm.InputEndEventHandler(removeOnewayFilteringDialogEv));
				// This is a bitmask that covers fields 1, 2 and 3.
				f2.Obligatory = 1 + 2 + 4;
				f2.TopLevel = true;
				// The first dialog's args ride along as UserObj, so the worker receives them as
				// prms[0].
				f2.UserObj = _ev;
				f2.Show(_f1);
			} catch ( Exception ex ) {
				if ( twGirlsForm.DebugNow ) {
					MessageBox.Show(_f1, procName + ex.ToString());
				}
				eLog(procName + ex.ToString());
			}
		}
		//#MyEv
		private void removeOnewayFilteringDialogEv(object s, InputEndEventArgs ev2)
		{
			string procName = "[removeOnewayFilteringDialogEv]";
			try {
				if ( twGirlsForm.DebugNow ) log(procName + KjString.str_Enter);
				// A cancelled dialog ends the flow here.
				if ( ev2.result != true ) return;
				// The order matters: the worker reads ev1 from index 0 and the filter settings
				// from index 1.
				Threader f1 = new Threader(removeOneway_getTargetInfo_th, new Object[] { ev2.UserObj, ev2 });
				f1.priority = -1; f1.go();
			} catch {
			}
		}

		//#getCashedFollowingFollowersTable
		//-- login名の, リムーブ対象となるユーザー一覧表を作成
		//-- 内部でget_followInfo(フォロワー)を実行。
		//------------------------------------------
		private string get_OnewayFollowingTable_cft(string longname, ref twUsersShow targetInfo, int add_fing, int add_fers, out Hashtable ref_info, out Hashtable ers_info, out Hashtable ing_info, bool popupRsvMsg)
		{
			string procName = "[get_FollowingFollowersTable_cft][" + longname + "]";
			ref_info = null; ers_info = null; ing_info = null;
			try {
				if ( twGirlsForm.DebugNow ) log(procName + KjString.str_Enter);
				// Popups use a count of 50 when enabled and -1 when suppressed.
				int popupRsvCount = 50; if ( !popupRsvMsg ) popupRsvCount = -1;
				// Judging by the log text, a false fourth argument fetches followers into ers_info
				// and true fetches following into ing_info; each failure returns its own NG code,
				// 1 or 2.
				string f = get_followInfo(longname, null, false, ref targetInfo, add_fers, out ers_info, true, popupRsvCount);
				if ( f.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) ) {
					eLog(procName + " get_followersInfo(" + longname + ") returned " + f);
					PopupMessage.execBy_DLG(_f1, f, 30, PopupMessage.DispMode.OnTop, _f1.Env);
					return KjString.NG_PREFIX + "1:";
				}
				// A null table becomes an empty one so the later Contains checks work.
				if ( ers_info == null ) ers_info = new Hashtable();

				f = get_followInfo(longname, null, true, ref targetInfo, add_fing, out ing_info, true, popupRsvCount);
				if ( f.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) ) {
					eLog(procName + " get_followingInfo(" + longname + ") returned " + f);
					PopupMessage.execBy_DLG(_f1, f, 30, PopupMessage.DispMode.OnTop, _f1.Env);
					return KjString.NG_PREFIX + "2:";
				}
				if ( ing_info == null ) ing_info = new Hashtable();

				// An empty following table while the profile reports a nonzero friends count is
				// treated as a failed fetch, not as "nothing to remove".
				if ( ing_info.Count < 1 && targetInfo.xml_FriendsCount != 0 ) {
					string ss = null;
					if ( popupRsvMsg ) ss = "!フォロー中=" + targetInfo.xml_FriendsCount + "[件] に対し、取得できたデータはありません。";
					_f1.showUserMessage_cft(ss, longname + ": Error, following user info is empty (FriendsCount=" + targetInfo.xml_FriendsCount + ")", false);
					return KjString.NG_PREFIX+"NO-FOLLOWING:";
				}

				// The keys become the followed accounts missing from followers, with null values;
				// for example, following {a,b,c} and followers {b} give {a,c}.
				ref_info = new Hashtable();
				foreach ( object OneObj in ing_info.Keys ) {   //-----------------[ 差分抽出ループ ]
					try {
						if ( ers_info.Contains(OneObj) == false ) {
							ref_info[OneObj] = null;
						}
					} catch {
					}
				}
				// An empty difference returns OK_PREFIX+"RESOLVED:", which callers do not treat as
				// an error, with ref_info left empty.
				if ( ref_info.Count < 1 ) {
					if ( popupRsvMsg ) {
						PopupMessage.execBy_DLG(_f1, "【"+longname+"】をフォローしていないユーザーへの、【"+longname+"】からのフォローはありません", 
							30, PopupMessage.DispMode.OnTop, _f1.Env);
					}
					return KjString.OK_PREFIX+"RESOLVED:";
				}
				if ( twGirlsForm.DebugNow ) log(procName + KjString.str_End);
				return KjString.OK_PREFIX;
			} catch ( Exception ex ) {
				return KjString.NGEX_PREFIX + ex.ToString();
			}
		}
		//----------
		private void removeOneway_getTargetInfo_th(object[] prms)
		{
			string procName = "[removeOneway_getTargetInfo_th]";
			try {
				if ( twGirlsForm.DebugNow ) log(procName + KjString.str_Enter + ", prms.Length=" + prms.Length);
				InputEndEventArgs ev1 = null;
				InputEndEventArgs ev2 = null;
				// prms holds one element on the direct path and two after the filtering dialog.
				if ( prms.Length >= 1 ) ev1 = prms[0] as InputEndEventArgs;
				if ( prms.Length >= 2 ) ev2 = prms[1] as InputEndEventArgs;
				StringBuilder  sb = null;
				// A StringBuilder exists only when the log checkbox was ticked, and
				// filt_byElapsedTime appends its lines to it.
				if ( ev2 != null ) {
					if ( ev2.check1 == 1 ) {
						sb = new StringBuilder();
					}
				}
				// The mode stays 0 when there was no dialog or "No:" was chosen.
				int		eInfMode = 0;
				if ( ev2 != null ) {
					if ( ev2.Select2.StartsWith("Read/Write:", StringComparison.Ordinal) ) {
						eInfMode = 3;
					} else if ( ev2.Select2.StartsWith("Read:", StringComparison.Ordinal) ) {
						eInfMode = 1;
					} else if ( ev2.Select2.StartsWith("Write:", StringComparison.Ordinal) ) {
						eInfMode = 2;
					}
				}
				AccountContainer	ac = _f1.MyAccounts.get_AccountContainer_alt(ev1.Select1, false);
				if ( ac == null ) { MessageBox.Show(procName + " No AccountContainer for " + ev1.Select1); return; }

				twUsersShow targetInfo = null;
				Hashtable	ref_info, ers_info, ing_info;
				// targetInfo starts as null and is filled through ref by get_followInfo; popups
				// are suppressed on this path.
				string f = get_OnewayFollowingTable_cft(ev1.Select1, ref targetInfo, 0, 0, out ref_info, out ers_info, out ing_info, false);
				if ( f.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) ) {
					eLog(procName + " get_OnewayFollowingTable_cft() returned " + f);
					return;
				}
				// With no targets, removeOnewayResult gets -1 for both counts in place of selected
				// and removed numbers.
				if ( ref_info.Count < 1 ) {   //-- リムーブ対象ユーザーなし
					_f1.execDlg_p1(removeOnewayResult, new object[] { ers_info, ing_info, ac, -1, -1, targetInfo, eInfMode });
					if ( twGirlsForm.DebugNow ) log(procName + KjString.str_End + " (ref_info.Count<1)");
					return;
				}
				if ( ev2 != null ) {
					int	chk2 = -1;
					// The filter runs only when the hour choice parses to 1 or more, so "0" skips
					// it; incl decides whether users without a follow stamp stay, and readmode
					// comes from bit 1.
					if ( KjString.convToInteger32(ev2.Select1, ref chk2) && chk2 >= 1 ) {
						bool	incl = false;
						if ( ev2.Select3.StartsWith("Include:", StringComparison.Ordinal) ) incl = true;
						bool	readmode = false;
						if ( (eInfMode&1) == 1 ) readmode = true;
						f = ac.filt_byElapsedTime(ref ref_info, chk2, incl, readmode, sb);
						log(procName + " filt_byElapsedTime() returned " + f);
						// The filter signals that nothing remains by setting ref_info to null.
						if ( ref_info == null ) { //-- フィルタリングにより、リムーブ対象ユーザーなし
							_f1.execDlg_p1(removeOnewayResult, new object[] { ers_info, ing_info, ac, -1, -1, targetInfo, eInfMode });
							log(procName + KjString.str_End + " (No remains by filtering)");
							return;
						}
					}
				}
				if ( sb != null ) {
					// The log goes to the desktop under the account's screen name, and any earlier
					// log is renamed to .bak before a fresh UTF-8 file is written.
					string log_fname = KjDir.DesktopDirectory+"\\@"+ac.ScreenName+" filteringLog.txt";
					KjFile.Rename(log_fname, log_fname + ".bak", true);
					KjLog	logFile = new KjLog(log_fname, false);
					logFile.writeText_openAfresh("UTF-8", true);
					logFile.writeText_one("【" + ac.LongName + " をフォローしていないユーザーの一覧】 ()内はフォローした日時" + KjString.CrLf);
					logFile.writeText_one(sb.ToString());
					logFile.Close();
				}

				getFollowStatus	gfs = new getFollowStatus(_f1);
				// getXmlInfo fills each ref_info value with that user's profile XML, from which
				// the name and description are read below.
				f = gfs.getXmlInfo(ScreenNameFilter.convToScrname(ev1.Select1), true, ref ref_info);
				log(procName + " getXmlInfo() returned " + f);
				// Each user takes three slots: "name@screenname" for display, the screen name as
				// the value, and the decoded description, which matches the /3 count in the
				// dialogs.
				string[] neta = new string[ref_info.Count * 3]; int ix = 0;
				log(procName + " ref_info.Count=" + ref_info.Count);
				if ( ref_info.Count > 0 ) {
					foreach ( object okey in ref_info.Keys ) {
						KjString	kev = new KjString(ref_info[okey] as string);
						string name = kev.Xml_getElement_wConv("name", "");
						name = HttpAccess.convHtmlmetaToString(name);
						name = webPageFormParams.convFromHtmlMetaToChar(name);
						if ( twGirlsForm.DebugNow ) log(procName + " name=" + name);
						string okey_str = okey as string;
						neta[ix] = name + "@" + okey_str; ix++;
						neta[ix] = okey_str; ix++;
						string desc = kev.Xml_getElement_wConv("description", "");
						desc = HttpAccess.convHtmlmetaToString(desc);
						desc = webPageFormParams.convFromHtmlMetaToChar(desc);
						neta[ix] = desc; ix++;
					}
				}
				// This array is read by index in removeOnewayDialog_th: 0 and 1 are tables, 3 is
				// the account, 4 the filter args, 5 targetInfo and 6 the mode, while index 2 feeds
				// the form.
				_f1.execDlg_p1(dlg_removeOnewayDialog, new object[] { ers_info, ing_info, neta, ev1.Select1, ev2, targetInfo, eInfMode });
				if ( twGirlsForm.DebugNow ) log(procName + KjString.str_End);
			} catch ( Exception ex ) {
				eLog(procName + ex.ToString());
				if ( twGirlsForm.DebugNow ) {
					MessageBox.Show(_f1, procName + ex.ToString());
				}
			}
		}
		//#mySelectOpt  選択肢説明用
		private bool dlg_selectformOpt_showUserInfo(string info)
		{
			try {
				log("[dlg_selectformOpt_showUserInfo] info=" + info);
				_f1.Udesc.showDescription(info, false);
				return true; 
			} catch {
				return false; 
			}
		}
		//#DlgCall
		private void dlg_removeOnewayDialog(object _dlgprm)
		{
			string procName = "[dlg_removeOnewayDialog]";
			try {
				log(procName + KjString.str_Enter);
				object[]	prm = _dlgprm as object[];
				string[]	neta = prm[2] as string[];
				string		longname = prm[3] as string;
				int			entsMax = neta.Length / 3;
				KjSelectForm f2 = new KjSelectForm(_f1.Left - 15, _f1.Top - 15, _f1.Env, neta, 0, "リムーブするユーザーの選択: Remove  【" + longname + "】   全" + entsMax + "件");
				f2.addEv_OnSelectOk(new KjSelectForm.SelectOkEventHandler(removeOnewayDialog_Ev));
				f2.TopLevel = true;
				f2.MultiSelect = true;
				f2.hideDisplay_value();
				f2.FormWidth = 750;
				f2.FormHeight = 350;
				// user_int is -1 here because the real mode travels in UserObject at index 6.
				f2.set_userParam(-1, longname);
				f2.UserObject = _dlgprm;
				f2.noticeCurrentItem = dlg_selectformOpt_showUserInfo;
				f2.Show(_f1);
				log(procName + KjString.str_End);
			} catch ( Exception ex ) {
				eLog(procName + ex.ToString());
			}
		}
		//#MyEv
		private void removeOnewayDialog_Ev(object s, SelectOkEventArgs ev)
		{
			string  procName = "[removeOnewayDialog_Ev]";
			try {
				log(procName + KjString.str_Enter);
				Threader f1 = new Threader(removeOnewayDialog_th, new Object[] { ev });
				f1.priority = -2; f1.go();
				log(procName + KjString.str_End);
			} catch ( Exception ex ) {
				eLog(procName + ex.ToString());
				if ( twGirlsForm.DebugNow ) {
					MessageBox.Show(_f1, procName + ex.ToString());
				}
			}
		}
		//--
		private void removeOnewayDialog_th(object[] prms)
		{
			string procName = "[removeOnewayDialog_th]";
			try {
				if ( twGirlsForm.DebugNow ) log(procName + KjString.str_Enter);
				SelectOkEventArgs	ev1  = prms[0] as SelectOkEventArgs;
				object[]	prm  = ev1.UserObject as object[];
				object		ers_info = prm[0];
				object		ing_info = prm[1];
				string		longname = prm[3] as string;
				InputEndEventArgs		ev2  = prm[4] as InputEndEventArgs;
				twUsersShow	targetInfo = prm[5] as twUsersShow;
				int			einfMode = (int)prm[6];
				// The loop runs at most once, as a debug-only block that logs the filter choices.
				while ( ev2 != null ) {
					if ( twGirlsForm.DebugNow == false ) break;
					log(procName + " ev2.Select1=" + ev2.Select1);
					log(procName + " ev2.Select2=" + ev2.Select2);
					log(procName + " ev2.Select3=" + ev2.Select3);
					break;
				}
				if ( twGirlsForm.DebugNow ) log(procName + " eInfMode=" + einfMode);
				AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(longname, false);
				if ( ac == null ) {
					MessageBox.Show(_f1, "アカウント「"+longname+"」がありません");
					return;
				}
				oAuthTwitter	oat = ac.get_oAuthTwitter();
				if ( oat == null ) {
					MessageBox.Show(_f1, "アカウント「"+longname+"」のoAuthTwitterがありません");
					return;
				}

				getFollowStatus	gfs = new getFollowStatus(_f1);
				// The cache is loaded before the deletions and saved once after the loop,
				// including when the 250 cap stops it.
				gfs.sfCacheEdit_load(ac.ScreenName, true);
				KjString	eev = new KjString(ev1.selectedValue);		//-- "\n"区切りの文字列を配列にして返します
				StringUtil	neta = eev.split_byStr(ev1.Separator);  //++ "\n"区切りの文字列を配列にして返します
				int			tocNo = 0, neta_maxItem = 0;
				string f_reason = null;
				if ( neta != null ) neta_maxItem = neta.Length;
				while ( neta != null ) {
					string tmp = neta.getTop(true); if ( tmp == null ) break;
					log(procName + " tmp=" + tmp);
					// An NG result is logged and skipped, so it is not counted, not removed from
					// the cache and not added to the NG list.
					string ret = unfollow(ac, tmp, false, false, ref f_reason);
					if ( twGirlsForm.DebugNow ) log(procName + " unfollow(" + tmp + ") returned " + ret);
					if ( ret.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) ) {
						eLog(procName + ret);
						continue;
					}
					//### KjString.OK_PREFIX+RSV / KjString.OK_PREFIX+AR 以外のときのみ意味あり
					if ( ret.StartsWith(KjString.OK_PREFIX+"AR:", StringComparison.Ordinal) == false ) {
						tocNo++;
					}
					string del_ssret = gfs.sfCacheEdit_del(tmp);
					if ( twGirlsForm.DebugNow ) log(procName + " sfCacheEdit_del(" + tmp + ") returned " + del_ssret);
					// In the Write and Read/Write modes, each removed user is added to the NG
					// list.
					if ( (einfMode & 2) == 2 ) {
						ac.followNgUser_Add(tmp);
					}
					// The loop stops after 250 counted unfollows, leaving the remaining selections
					// untouched.
					if ( tocNo >= 250 ) break;
				}
				gfs.sfCacheEdit_save();
				// At the cap, a summary popup replaces the result dialog.
				if ( tocNo >= 250 ) {
					string ss = "【"+ac.LongName+"】 Remove(フォロー解除)" + KjString.CrLf + neta_maxItem + "件中、" + tocNo + "件をリムーブしました。";
					ss += KjString.CrLf + "(一度にリムーブできる最大数は250件に制限しています)";
					PopupMessage.execBy_DLG(_f1, ss, 30, PopupMessage.DispMode.OnTop, _f1.Env);
					log(procName + KjString.str_End);
					return;
				}
				// Otherwise removeOnewayResult receives the number selected and the number
				// unfollowed.
				_f1.execDlg_p1(removeOnewayResult, new object[] { ers_info, ing_info, ac, neta_maxItem, tocNo, targetInfo, einfMode });
				log(procName + KjString.str_End);
			} catch ( Exception ex ) {
				eLog(procName + ex.ToString());
			}
		}
	}
}
