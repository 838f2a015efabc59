/*
 * Runs the unattended maintenance pass over a queue of accounts on a worker thread.
 * autoMaintenanceWork2_th drains the queue through autoMaintenance_cft, which chooses for each
 * account whether to skip it, only refollow, or remove one-way follows and then refollow, and then
 * may add new follows from a list file. autoMaintenance_removeOneway fetches the following and
 * follower tables and checks their sizes against the profile counts with isAllowableDifference,
 * retrying once after 10 s. It then calls autoMaintenance_unfollow and autoMaintenance_refollow.
 * The static autoMaintenance_interrupt flag, set by AutoMaintenance_Stop, is polled between
 * accounts and between single requests. Each worker finishes by handing dlg_RunAutoMaintenanceEnd
 * to the form, which counts finished workers and tidies up after the last one.
 */
using System;
using System.Text;
using System.Xml; // xmlNodeList
using System.Windows.Forms;
using System.Threading;
using System.Collections;
using oAuthTwit;
using KjFormClassNs;
using TorveNix;


namespace twitteryGirls
{
	//========================================================
	// [Auto Maintenance - Remove oneway-follow 、Refollow]
	//========================================================
	public partial class accountSettings : object
	{
		/// <summary>
		/// Worker body: prms[0] must be the StringUtil queue of account names and prms[1] a boxed
		/// int worker index. Any exception is only logged, or also shown when DebugNow is set.
		/// </summary>
		private void autoMaintenanceWork2_th(object[] prms)
		{
			string cmn = Convert.ToString("[autoMaintenanceWork2_th]");
			try
			{
				int spec_index = (int)prms[1];
				cmn += "[suIdx=" + spec_index + "]";
				log(cmn + KjString.str_Enter);

				string res;
				StringUtil su = prms[0] as StringUtil;
				su.dump(_log, cmn);

				// Passed as null on purpose; autoMaintenance_cft allocates the builder first, so
				// resultLog is non-null when the report dialog reads it.
				StringBuilder resultLog = null;
				res = autoMaintenance_cft(su, ref resultLog);
				log(cmn + " autoMaintenance_cft() returned " + res);

				// Turns the zero-based worker index into the one-based position shown in the
				// dialog, e.g. index 1 of 3 workers shows "[2/3]".
				int complete_rslt = spec_index + 1;
				KjMessageBox.execBy_DLG(_f1, _f1.Env
					, "ok"
					, "Auto Maintenance Completed"
					, "["
							+ complete_rslt + "/" + autoMaintenanceThreadCount_all + "] "
							+ "オートメンテナンスによる Remove、Refollow が完了しました。"
						, "Detail Info", resultLog.ToString()
					, null, PopupMessage.DispMode.Up_DontFocus | PopupMessage.DispMode.MslidNotChange | PopupMessage.DispMode.Cover_owner
					, null);

				// The finished-worker count is updated through the form's execDlg_p1 callback, not
				// directly on this thread.
				_f1.execDlg_p1(dlg_RunAutoMaintenanceEnd, null);
				log(cmn + KjString.str_End);
			}
			catch (Exception twex)
			{
				eLog(cmn + twex.ToString());
				if (twGirlsForm.DebugNow == true)
					MessageBox.Show(_f1, cmn + twex.ToString());
			}
		}
		/// <summary>
		/// Called once per finished worker. addAndRead(1) increments the shared counter and returns
		/// the new value, so with autoMaintenanceThreadCount_all = 3 only the call that reads 3 or
		/// more restores the menus and saves.
		/// </summary>
		private void dlg_RunAutoMaintenanceEnd(object _dummy)
		{
			try
			{
				int comp_cnt = autoMaintenanceThreadCount_end.addAndRead(1);
				if (comp_cnt >= autoMaintenanceThreadCount_all)
				{
					_f1.実行RunToolStripMenuItem.Enabled = true;
					_f1.中断StopToolStripMenuItem.Enabled = false;

					// Both counters go back to -1 and the stop flag is cleared; a flag left true
					// would end the next run after its first account.
					autoMaintenanceThreadCount_end.Value = -1;
					autoMaintenanceThreadCount_all = -1;
					autoMaintenance_interrupt = false;

					// The follow tables are saved once, after every worker has finished, not per
					// account.
					_f1.FollowToday.Save_followTargetTable(false);
					_f1.FollowToday.Save_followTodayTable(false);

					_f1.showUserMessage_direct("オートメンテナンスが終了しました。", "Auto Maintenance: Completed"
							, false);
				}
			}
			catch
			{ }
		}
		/// <summary>
		/// Only raises the flag. Running workers see it at their next check, so a request already
		/// in flight still completes.
		/// </summary>
		public static void AutoMaintenance_Stop()
		{
			autoMaintenance_interrupt = true;
		}

		/// <summary>
		/// Pops account names from su until it is empty or interrupted and writes a per-account
		/// report into log. It returns the NG prefix plus "NoAccounts" for an empty queue and the
		/// NGEX prefix plus the exception text on a throw. Otherwise it returns the plain OK
		/// prefix, even when single accounts failed; those failures appear only in log.
		/// </summary>
		public string autoMaintenance_cft(StringUtil su, ref StringBuilder log)
		{
			try
			{
				if (log == null)
					log = new StringBuilder();
				if (su == null || su.Length < 1)
				{
					return KjString.NG_PREFIX + "NoAccounts";
				}

				string su_tp;
				string res;
				// Each name is resolved to its AccountContainer. Names with no container add
				// nothing to the report but are still followed by the interrupt check.
				while ((su_tp = su.getTop(true)) != null)
				{
					twUsersShow myInf = null;

					AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(su_tp, false);
					if (ac != null)
					{
						string suspendSts = null;
						// The suspension check runs for every account. suspendSts keeps the result
						// only when it starts with the NG prefix, so null means the account is
						// usable.
						res = this.suspendCheck(ac.ScreenName);
						if (res.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) == true)
						{
							suspendSts = res;
						}
						// AutoMaintenance selects the mode: -2 excluded, -1 refollow only, 0 or
						// more the elapsed-hours value handed to the removal step. Values below -2
						// add only a blank report line.
						if (ac.AutoMaintenance == -2)
						{
							log.Append(su_tp + ": 対象外" + KjString.CrLf);
						}
						else if (ac.AutoMaintenance == -1)
						{
							log.Append(su_tp + ": Refollow" + KjString.CrLf);
							string rmvmax_dummy;
							int rmCount, flCount;
							// Passing -1 as the elapsed hours makes autoMaintenance_removeOneway
							// skip removal and only refollow.
							res = this.autoMaintenance_removeOneway(ac, out myInf, -1, out rmvmax_dummy, out rmCount, out flCount);
							log.Append("result: " + res + KjString.CrLf);
							log.Append("refollowed count: " + flCount + KjString.CrLf);
						}
						else if (ac.AutoMaintenance >= 0)
						{
							log.Append(su_tp + ": Remove OneWay / Refollow" + KjString.CrLf);

							// A suspended account gets -1 here, so refollowing still runs but no
							// one-way follow is removed.
							int elapsed = ac.AutoMaintenance;
							if (suspendSts != null)
							{
								elapsed = -1;
								_f1.showUserMessage_cft(
									"アカウント　"
										+ ac.LongName
										+ " (http://twitter.com/" + ac.ScreenName + ")　が"
										+ "一時的に表示できなくなっています。Remove処理はスキップします。" + KjString.CrLf
										+ KjString.CrLf
										+ suspendSts
									, ac.LongName + ": Account is not available temporary, Skip removing of oneway-follow."
									, false);

								log.Append("Note: Skip removing of oneway-follow, " + res + KjString.CrLf);
							}

							string rmvmax_atonce;
							int removedCount, followedCount;
							res = this.autoMaintenance_removeOneway(ac, out myInf, elapsed, out rmvmax_atonce, out removedCount, out followedCount);
							log.Append("result: " + res + KjString.CrLf);
							log.Append("removed count: " + removedCount);
							if (rmvmax_atonce != null)
							{
								log.Append(" (" + rmvmax_atonce + ")");
							}
							log.Append(KjString.CrLf);
							log.Append("refollowed count: " + followedCount + KjString.CrLf);

							// Used as a block that can be left with break: it runs at most once,
							// ends with an unconditional break, and is skipped when myInf was
							// never filled.
							while (myInf != null)
							{
								if (res.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) == true)
								{
									log.Append("newly follow result: (SKIPPED)" + KjString.CrLf);
									break;
								}
								// An "ok:MAX:" result from the refollow step means the follow
								// limit was reached, so no new follows are attempted.
								if (res.StartsWith(KjString.OK_PREFIX + "MAX:", StringComparison.Ordinal) == true)
								{
									log.Append("newly follow result: (SKIPPED, following max)" + KjString.CrLf);
									break;
								}
								// Estimates the following count after this run. Example: 100
								// friends + 5 refollowed - 25 removed = 80, so half is 40, and 39
								// followers means new follows are skipped.
								int after = myInf.xml_FriendsCount + followedCount - removedCount;
								if (after >= 80)
								{
									// The shift halves the value, rounding down (81 gives 40).
									int after_half = after >> 1;
									if (myInf.xml_FollowersCount < after_half)
									{
										log.Append("newly follow result: (SKIPPED, too few followers)" + KjString.CrLf);
										break;
									}
								}
								int wait_min = ac.AddLimitAtOnce_getWaitMin();
								if (wait_min > 0)
								{
									log.Append("newly follow result: (SKIPPED, add-at-once 6h limit, wait " + wait_min + " min)" + KjString.CrLf);
									break;
								}

								string target = ac.AutoMaintenance_TargetList;
								int newlyFollowedCount = 0;
								// Another once-only block. It runs only when the target list file
								// exists and always ends in a break.
								while (KjFile.Exists(target, true) == true)
								{
									if (suspendSts != null)
									{
										_f1.showUserMessage_cft(
											Convert.ToString("アカウント「")
												+ ac.LongName
												+ "」が一時的に使用できなくなっています。新規follow追加処理は"
												+ "スキップします。" + KjString.CrLf
												+ KjString.CrLf
												+ suspendSts
											, ac.LongName + ": Account is not available temporary, wait for a while."
											, false);

										log.Append("newly follow result: " + suspendSts + KjString.CrLf);
										break;
									}
									// myInf is passed by ref, so the list-file step can replace
									// the profile used just below for the followable count.
									res = autoMaintenance_addFollowsByListfile(ac, ref myInf,
										followedCount, removedCount, 3, target, out newlyFollowedCount);
									log.Append("newly follow result: " + res + KjString.CrLf);
									log.Append("newly followed count: " + newlyFollowedCount.ToString() + KjString.CrLf);
									break;
								}
								// Net change in following is refollowed + newly followed -
								// removed. A negative followable count is clamped to 0.
								int followable = myInf.get_followableCount(0, followedCount + newlyFollowedCount - removedCount);
								if (followable < 0)
								{
									followable = 0;
								}
								// res is now either the refollow result or the list-file result.
								// Either way a MAX result forces the followable count to 0.
								if (res.StartsWith(KjString.OK_PREFIX + "MAX:", StringComparison.Ordinal) == true)
								{
									followable = 0;
								}
								log.Append("followable count: " + followable + KjString.CrLf);
								break;
							} // end of while (myInf != null)
						} // end of if(ac.AutoMaintenance >= 0)
						log.Append(KjString.CrLf);
						
					} //end of if (ac != null)

					// Checked after each account; any names still in su are left unprocessed.
					if (autoMaintenance_interrupt == true)
					{
						log.Append("オートメンテナンスを中断しました。" + KjString.CrLf);
						log.Append(KjString.CrLf);
						break;
					}

				} // end of while (stringuitil != null)

				return KjString.OK_PREFIX;
			}
			catch (Exception ex)
			{
				return KjString.NGEX_PREFIX + ex.ToString();
			}
		}

		/// <summary>
		/// The out values are set before the try, so every return path, including the catch, hands
		/// back defined counts. NG results from this method carry a "TBL-E:", "UnMatch:" or
		/// "UNF-E:" tag; otherwise it returns the refollow result.
		/// </summary>
		private string autoMaintenance_removeOneway(AccountContainer ac, out twUsersShow myInf, int elapsed_hours,
			out string rmvmax_atonce, out int removedCount, out int followedCount
		)
		{
			string cmn = "[autoMaintenance_removeOneway]"
				+ "[" + ac.LongName + "]";

			rmvmax_atonce = null;
			removedCount = 0;
			followedCount = 0;

			string res;
			int skipCount = 0;
			myInf = null;
			try
			{
				if (twGirlsForm.DebugNow == true)
					log(cmn + KjString.str_Enter);

				Hashtable ref_info;
				Hashtable ers_info;
				Hashtable ing_info;
				// Fills ref_info (the entries later filtered by age and unfollowed), ers_info
				// (followers) and ing_info (following) for this account.
				res = get_OnewayFollowingTable_cft(ac.LongName, ref myInf, 0, 0, out ref_info, out ers_info, out ing_info, false);
				log(cmn + " get_OnewayFollowingTable_cft() returned " + res);
				// Used as an if. The only NG accepted is "NO-FOLLOWING:" while the profile shows
				// zero friends; an account that follows nobody then goes on with an empty
				// following table. Any other NG aborts with the "TBL-E:" tag.
				while (res.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
				{
					if (res.StartsWith(KjString.NG_PREFIX + "NO-FOLLOWING:", StringComparison.Ordinal)
						&& myInf.xml_FriendsCount == 0)
					{
						if (ing_info == null)
							ing_info = new Hashtable();
						break;
					}
					else
					{
						res = KjString.NG_PREFIX + "TBL-E:" + res;
						return res;
					}
				}
				log(cmn + "[Step1] " + "ref_info=" + ref_info.Count + "件"
					+ ", ing_info=" + ing_info.Count + "件"
					+ ", ers_info=" + ers_info.Count + "件");

				// If the following table is outside the tolerance of the profile friends count,
				// the method waits 10 s and fetches every table once more. A second mismatch
				// aborts with "UnMatch" before anything is unfollowed.
				if (isAllowableDifference(true, myInf, ing_info) == false)
				{
					Thread.Sleep(10000);
					res = get_OnewayFollowingTable_cft(ac.LongName, ref myInf, 0, 0, out ref_info, out ers_info, out ing_info, false);
					log(cmn + " get_OnewayFollowingTable_cft() returned " + res);
					if (res.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) == true)
					{
						res = KjString.NG_PREFIX + "TBL-E:" + res;
						return res;
					}
					if (isAllowableDifference(true, myInf, ing_info) == false)
					{
						res = KjString.NG_PREFIX
							+ "UnMatch: FriendsCount=" + myInf.xml_FriendsCount
							+ " DataCount=" + ing_info.Count;
						return res;
						// -> Friendships UnMatch stop
					}
				}
				log(cmn + "[Step2] " + "ref_info=" + ref_info.Count + "件"
					+ ", ing_info=" + ing_info.Count + "件"
					+ ", ers_info=" + ers_info.Count + "件");

				// Same check for the follower table. The refetch also replaces ing_info, so the
				// following table is checked again after this fetch.
				if (isAllowableDifference(false, myInf, ers_info) == false)
				{
					Thread.Sleep(10000);
					res = get_OnewayFollowingTable_cft(ac.LongName, ref myInf, 0, 0, out ref_info, out ers_info, out ing_info, false);
					log(cmn + " get_OnewayFollowingTable_cft() returned " + res);
					if (res.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) == true)
					{
						res = KjString.NG_PREFIX + "TBL-E:" + res;
						return res;
					}
					if (isAllowableDifference(false, myInf, ers_info) == false)
					{
						res = KjString.NG_PREFIX
							+ "UnMatch: FollowersCount=" + myInf.xml_FollowersCount
							+ " DataCount=" + ers_info.Count;
						return res;
					}
					if (isAllowableDifference(true, myInf, ing_info) == false)
					{
						res = KjString.NG_PREFIX
							+ "UnMatch: FriendsCount=" + myInf.xml_FriendsCount
							+ " DataCount=" + ing_info.Count;
						return res;
					}
				}
				log(cmn + "[Step3] " + "ref_info=" + ref_info.Count + "件"
					+ ", ing_info=" + ing_info.Count + "件"
					+ ", ers_info=" + ers_info.Count + "件");

				// Nothing to remove, or removal disabled by negative hours: only refollow, with no
				// friends-count adjustment.
				if (ref_info.Count <= 0 || elapsed_hours < 0)
				{
					res = autoMaintenance_refollow(ac, myInf,
							0, ers_info, ing_info,
							out skipCount, out followedCount);
					log(cmn + " autoMaintenance_refollow() returned " + res);
					return res;
				}

				// Narrows ref_info by elapsed_hours; the method may set it to null, which leads to
				// refollow only.
				res = ac.filt_byElapsedTime(ref ref_info, elapsed_hours, false, false, null);
				if (twGirlsForm.DebugNow == true)
					log(cmn + " filt_byElapsedTime() returned " + res);
				if (ref_info == null)
				{
					res = autoMaintenance_refollow(ac, myInf,
							0, ers_info, ing_info,
							out skipCount, out followedCount);
					log(cmn + " autoMaintenance_refollow() returned " + res);
					return res;
				}
				log(cmn + "[Step4] " + "ref_info=" + ref_info.Count + "件"
					+ ", ing_info=" + ing_info.Count + "件"
					+ ", ers_info=" + ers_info.Count + "件");

				if (twGirlsForm.DebugNow == true)
				{
					foreach (object tg_scrname in ref_info.Keys)
					{
						log(cmn + " ref_info Dump: @" + tg_scrname);
					}
				}
				// reg_ngList is true here, so each user removed without an error is also passed to
				// followNgUser_Add.
				res = autoMaintenance_unfollow(ac, myInf, ers_info, ing_info, ref_info, true,
						out removedCount);
				log(cmn + " autoMaintenance_unfollow() returned " + res
					+ ", removed " + removedCount + " users");
				if (res.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
				{
					res = KjString.NG_PREFIX + "UNF-E:" + res;
					return res;
				}
				else if (res.StartsWith(KjString.OK_PREFIX + "MAX:", StringComparison.Ordinal))
				{
					// Strips only the OK prefix, so rmvmax_atonce keeps "MAX:..." or "6H:..." for
					// the report, which shows it in parentheses after the removed count.
					rmvmax_atonce = res.Substring((KjString.OK_PREFIX).Length);
				}
				else if (res.StartsWith(KjString.OK_PREFIX + "6H:", StringComparison.Ordinal))
				{
					rmvmax_atonce = res.Substring((KjString.OK_PREFIX).Length);
				}

				// The negative removed count lowers the friends count the refollow step starts
				// from, e.g. 300 friends and 20 removed give 280.
				res = autoMaintenance_refollow(ac, myInf,
						-removedCount, ers_info, ing_info,
						out skipCount, out followedCount);
				log(cmn + " autoMaintenance_refollow() returned " + res);

				if (twGirlsForm.DebugNow == true)
					log(cmn + KjString.str_End);

				return res;
			}
			catch (Exception ex)
			{
				eLog(cmn + ex.ToString());
				return KjString.NGEX_PREFIX + ex.ToString();
			}
		}

		/// <summary>
		/// Compares the table size with the friends count in ing_mode, else with the followers
		/// count. A negative profile count means unknown and is always accepted.
		/// </summary>
		private bool isAllowableDifference(bool ing_mode, twUsersShow myInf, Hashtable table)
		{
			string cmn = "[isAllowableDifference]";
			try
			{
				int infoCount = myInf.xml_FollowersCount;
				if (ing_mode == true)
				{
					infoCount = myInf.xml_FriendsCount;
				}
				if (infoCount < 0)
				{
					return true;
				}
				return isAllowableDifference(ing_mode, myInf.xml_ScreenName, infoCount, table.Count);
			}
			catch (Exception ex)
			{
				MessageBox.Show(cmn + ex.ToString());
				// An exception here counts as a mismatch, which leads the caller to refetch or
				// abort.
				return false;
			}
		}
		/// <summary>
		/// The tolerance is a per-mille rate of the profile count: 20 (2.0%) below 500, 15 between
		/// 500 and 999, 10 from 1000. Example: 800 gives 800*15/1000 = 12, so a table of 790 passes
		/// (diff 10) and 785 fails (diff 15).
		/// </summary>
		public bool isAllowableDifference(bool ing_mode, string scrname, int infoCount, int tableCount)
		{
			string cmn = "[isAllowableDifference][" + scrname + "]";
			try
			{
				if (infoCount < 0)
				{
					return true;
				}
				int rate = 20; // 2.0% default
				if (infoCount >= 1000)
				{
					rate = 10;
				}
				else if (infoCount >= 500)
				{
					rate = 15;
				}

				int diff = infoCount - tableCount;
				if (diff < 0)
				{
					diff = -diff;
				}
				int allowc = infoCount * rate / 1000;
				// Integer division gives 0 for small counts, e.g. 30*20/1000, so at least one
				// entry of difference is always allowed.
				if (allowc < 1)
				{
					allowc = 1;
				}
				if (diff <= allowc)
				{
					return true;
				}

				string emsg = cmn
					+ "[DEBUG][@" + scrname + "] ? ing_mode=" + ing_mode
					+ " rate=" + rate
					+ " infoCount=" + infoCount
					+ " tableCount=" + tableCount
					+ "";
				log(emsg);
				if (twGirlsForm.DebugNow == true)
				{
					_f1.showUserMessage_cft(emsg, emsg, false);
				}
				return false;
			}
			catch (Exception ex)
			{
				eLog(cmn + ex.ToString());
				MessageBox.Show(cmn + ex.ToString());
				// Unlike the wrapper above, an exception here counts as acceptable.
				return true;
			}
		}


		// ok res="ok:MAX:Removing Limit of Remove-At-Once"
		// ok res="ok:6H:Remove-at-once 6h limit, wait 226 min)"
		private string autoMaintenance_unfollow(AccountContainer ac, twUsersShow myInf,
			Hashtable ers_info, Hashtable ing_info, Hashtable ref_info, bool reg_ngList,
			out int removedCount)
		{
			// Unfollows the users in ref_info under three limits: a 6-hour pause after the per-run
			// cap was hit, the per-account daily total in RemoveToday, and a per-run cap of half
			// the daily limit. Results are "ok:6H:", "ok:MAX:", the plain OK prefix, or NG/NGEX.
			string cmn = "[autoMaintenance_unfollow]";
			removedCount = 0;

			try
			{
				if (twGirlsForm.DebugNow == true)
					log(cmn + KjString.str_Enter);

				// A non-negative RemoveLimitAtOnceTicks is the time the per-run cap was last hit.
				// Example: stamped 134 min ago gives 360 - 134 = 226 min still to wait and no
				// removal. Under one elapsed second the pause is not applied.
				long limit_ticks = ac.RemoveLimitAtOnceTicks;
				if (limit_ticks >= 0L)
				{
					long elapsed_min = KjTime.getDiff_tik2sec(limit_ticks);
					if (elapsed_min >= 1L)
					{
						elapsed_min = (elapsed_min) / 60L;
						if (elapsed_min < 360L)
						{
							int remain = 360 - (int)elapsed_min;

							log(cmn + " removing is SKIPPED, remove-at-once 6h limit, wait " + remain + " min)");
							return (KjString.OK_PREFIX + "6H:Remove-at-once 6h limit, wait " + remain + " min)");
						}
					}
				}

				string res;
				oAuthTwitter oat = ac.get_oAuthTwitter();
				if (oat == null)
				{
					return KjString.NG_PREFIX + " oAuthTwitter null";
				}

				getFollowStatus gfsEdit = new getFollowStatus(_f1);
					// 本スレッドで高速で呼び出されたときの為に、エラー警告用オブジェクトは別に作成する
					// 同一オブジェクトで呼び出しても正しく動作するが、演算を稼ぐ為に作りなおし。

				gfsEdit.sfCacheEdit_load(ac.ScreenName, true);

				string targetScrname;
				string res2 = null;
				int at_all = ref_info.Count;
				// With a daily limit of 40, at most 20 users are removed in one run.
				int limit_remove = count_DayLimitRmvPerAccount >> 1;	// 一度にリムーブできる最大数
				foreach (object tg_scrname in ref_info.Keys)
				{
					targetScrname = tg_scrname as string;

					if (twGirlsForm.DebugNow == true)
						log(cmn + " tg_scrname=" + targetScrname);

					// The daily count is read again before each request, so the loop stops, after
					// one message, once today's total reaches count_DayLimitRmvPerAccount.
					int todayRcCount = _f1.RemoveToday.ReadCount(ac.ScreenName, ref res2);
					if (todayRcCount >= count_DayLimitRmvPerAccount)
					{
						_f1.showUserMessage_cft(
							Convert.ToString("アカウント「")
							+ ac.LongName
							+ "」において、本日Removeした件数が "
							+ count_DayLimitRmvPerAccount + "件"
							+ " またはそれ以上になっています。" + KjString.CrLf
							+ "本日は、オートメンテナンスではこれ以上のRemoveを行いません。"
							, ac.LongName + ": Auto Maintenance Remove Day Limit ("
								+ count_DayLimitRmvPerAccount + ")"
							, false);
						break;
					}

					res = this.unfollow(ac, targetScrname, false,
							false
							,
							ref res2
							);
					if (twGirlsForm.DebugNow == true)
						log(cmn + " unfollow(" + targetScrname + ") returned " + res);

					// A failed unfollow is only logged; the loop goes on with the next user.
					if (res.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) == true)
					{

						eLog(cmn + res);
					}
					else
					{
						// "ok:AR:" results are not counted as removed, but the cache entry is
						// still deleted and the user still recorded.
						if (res.StartsWith(KjString.OK_PREFIX + "AR:", StringComparison.Ordinal) == false)
						{
							removedCount++;
						}
						string fsEdRes = gfsEdit.sfCacheEdit_del(targetScrname);
						if (twGirlsForm.DebugNow == true)
						{
							log(cmn + " sfCacheEdit_del(" + targetScrname + ") returned " + fsEdRes);
						}

						if (reg_ngList == true)
						{
							ac.followNgUser_Add(targetScrname);
						}
					}

					// The cap and the stop flag are checked after every attempt, successful or
					// not.
					if(removedCount >= limit_remove || autoMaintenance_interrupt == true)
					{
						break;
					}
			
				} // end of foreach()
		

				// The cache and the daily remove counts are saved once after the loop, including
				// after an early break.
				gfsEdit.sfCacheEdit_save();
				_f1.RemoveToday.Save(false);

				// Hitting the cap shows a popup and stamps the current time, which starts the
				// 6-hour pause checked at the top of the next run.
				if (removedCount >= limit_remove)
				{
					string msg = "【" + ac.LongName + "】 Remove(フォロー解除)" + KjString.CrLf
						+ at_all + "件中、" + removedCount + "件をリムーブしました。";
						
					msg += KjString.CrLf;
					msg += "(一度にリムーブできる最大数は " + limit_remove + "件 に制限しています)";

					PopupMessage.execBy_DLG(_f1, msg, 30, PopupMessage.DispMode.Up_NoFocus | PopupMessage.DispMode.Cover_owner, _f1.Env);

					ac.RemoveLimitAtOnceTicks = KjTime.Now;

					log(cmn + KjString.str_End + " (remove max)");
					return KjString.OK_PREFIX + "MAX:Removing Limit of Remove-At-Once";

				}
				else
				{
					log(cmn + KjString.str_End);
					return KjString.OK_PREFIX;
				}
			}
			catch (Exception ex)
			{
				eLog(cmn + ex.ToString());
				return KjString.NGEX_PREFIX + ex.ToString();
			}
		}



		/// <summary>
		/// Follows back every follower missing from ing_info. followCandidate returns how many
		/// there were. friends starts at the profile count plus fing_count_adj, and
		/// friendships_create_wrapper receives friends and followedCount by ref. Returns "ok:AF:"
		/// when there is nobody to refollow, "ok:MAX:" when the follow limit stopped the loop, the
		/// NG prefix plus "401:" when a request was refused, else the plain OK prefix.
		/// </summary>
		private string autoMaintenance_refollow(AccountContainer ac, twUsersShow myInf, int fing_count_adj,
				Hashtable ers_info, Hashtable ing_info,
				out int followCandidate, out int followedCount)
		{
			string cmn = "[autoMaintenance_refollow]";
			followCandidate = 0;
			followedCount = 0;

			try
			{
				log(cmn + KjString.str_Enter);

				// [Step 1]新規でリフォローすべきＩＤリストを作成
				Hashtable add_info = new Hashtable();
				foreach (object tg_scrname in ers_info.Keys)
				{
					try
					{
						// An error while checking one key drops only that key.
						if (ing_info.Contains(tg_scrname) == false)
						{
							add_info[tg_scrname] = null;
						}
					}
					catch
					{ }
				}
				if (add_info.Count < 1)
				{
					return KjString.OK_PREFIX + "AF:";
						// For an instance, this account follows everyone ever.
				}

				int followers = myInf.xml_FollowersCount;
				int friends = myInf.xml_FriendsCount + fing_count_adj;

				followCandidate = add_info.Count;

				Hashtable twEx = null;

				bool aReqeustErr = false;
				bool aFailOver = false;
				string lastTargetScrname = null;
				string res;
				string res2 = null;
				foreach (object tg_scrname in add_info.Keys)
				{
					lastTargetScrname = tg_scrname as string;

					if (twGirlsForm.DebugNow == true)
						log(cmn + " add_scrname=" + lastTargetScrname);

					res = friendships_create_wrapper(ac,
						lastTargetScrname,
						2,
						ref res2,
						null,
						ref friends,
						followers,
						ref followedCount,
						accountSettings.MsgMode.None,
						ref twEx);

					if (twGirlsForm.DebugNow == true)
						log(cmn + " friendships_create_wrapper() returned " + res);

					// A MAX or 401 result, or the stop flag, ends the loop. Users not yet reached
					// are left for the next run.
					if (res.StartsWith(KjString.NG_PREFIX + "MAX:", StringComparison.Ordinal) == true)
					{
						aFailOver = true;
					}

					if (res.StartsWith(KjString.NG_PREFIX + "401:", StringComparison.Ordinal) == true)
					{
						aReqeustErr = true;
					}

					if(aFailOver == true
					|| aReqeustErr == true
					|| autoMaintenance_interrupt == true)
					{
						break;
					}

				} // end of foreach()

				// The NG list and follow times are saved after the loop whatever ended it.
				ac.followNgUser_Save(true);
				ac.followedTicks_Save(true);

				string resClone = KjString.OK_PREFIX;
				if (aFailOver == true)
					resClone += "MAX:";
				if (aReqeustErr == true)
					resClone = KjString.NG_PREFIX + "401:" + lastTargetScrname;
				log(cmn + KjString.str_End + ", " + resClone);
				return resClone;

			}
			catch (Exception ex)
			{
				eLog(cmn + ex.ToString());
				return KjString.NGEX_PREFIX + ex.ToString();
			}
		}

	} // end of accountSettings class

} // end of namespace twitteryGirls
