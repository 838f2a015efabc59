/*
 * Manages each account's follow NG list. A worker thread reads the action chosen in an input form
 * and hands it to add, remove, dump, merge, remove-followers, user-name-list update, auto
 * maintenance or one-way handling. The manual Merge action and the rules-file auto maintenance
 * both go through followNgList_mergeList, which in mutual mode also merges back into the partner
 * account named at the end of the file name. Removing followers gets the account's followers from
 * get_followInfo or from its cache and strips them from every targeted account's list. The
 * user-name list update opens an input form, and that form's end event starts a further thread.
 * Each manual list edit is framed by a followNgUser_Save(false) call before it and a
 * followNgUser_Save(true) call after it.
 */
using System;
using System.Collections;
using System.Windows.Forms;

using System.Text;
using TorveNix;
using KjFormClassNs;

namespace twitteryGirls
{
    public partial class accountSettings
    {
        /// <summary>
        /// フォローNGリストをメンテナンスするスレッド([Thread] Follow NG List)
        /// </summary>
        /// <param name="prms">InputEndEventArgsが格納されたForm(KjInputForm)のパラメータ配列。</param>
        private void followNgListMaintenance2_th(object[] prms)
        {
			string l_FN = "[followNgListMaintenance2_th]";
			try
			{
				log(l_FN + KjString.str_Enter);
				{
					{
						// prms[0] must be the InputEndEventArgs from the input form. UserStr0
						// carries the account long name, Select1 the action, Select2 a user name,
						// Select3 a file name for merging and check1 the mutual flag.
						KjFormClassNs.InputEndEventArgs ev2 = prms[0] as KjFormClassNs.InputEndEventArgs;
                        string longname = ev2.UserStr0;
                        string src_ext;
                        AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(longname, false);
						// An unknown long name ends the thread without any message to the user.
						if (ac == null)
						{
							return;
						}
						// Select1 is matched by ordinal prefix, and the first matching branch
						// wins. "Remove flw:" never reaches the "Remove:" branch, because its
						// seventh character is a space, not a colon. Text that matches no prefix
						// only logs the end.
						if (ev2.Select1.StartsWith("Add:", StringComparison.Ordinal))
						{
							{
								// followNgUser_Save(false) before the edit and
								// followNgUser_Save(true) after it frame the Add, Remove, Dump and
								// Merge actions alike.
								ac.followNgUser_Save(false);
								src_ext = ac.followNgUser_Add(ev2.Select2);
								// followNgUser_Add returns text. A result starting with OK_PREFIX
								// means success. Any other result is the reason, and it is
								// appended to both the popup and the log text.
								if (src_ext.StartsWith(KjString.OK_PREFIX, StringComparison.Ordinal))
								{
									_f1.showUserMessage_cft("アカウント「" + ac.LongName + "」の『フォローNGリスト』に、 @" + ev2.Select2 + " を追加しました。", ac.LongName + ": Add @" + ev2.Select2 + " to Follow NG List", false);
								}
								else
								{
									_f1.showUserMessage_cft("!アカウント「" + ac.LongName + "」の『フォローNGリスト』に、 @" + ev2.Select2 + " を追加できません。" + KjString.CrLf + src_ext, ac.LongName + ": Cannot add @" + ev2.Select2 + " to Follow NG List, " + src_ext, false);
								}
								ac.followNgUser_Save(true);
							}
						}
						else
                        if (ev2.Select1.StartsWith("Remove:", StringComparison.Ordinal))
						{
							{
								ac.followNgUser_Save(false);
                                // followNgUser_Remove returns false when the user was not in the
                                // list, and that case is reported as already unregistered.
                                bool found = ac.followNgUser_Remove(ev2.Select2);
                                if (found)
								{
                                    _f1.showUserMessage_cft("アカウント「" + ac.LongName + "」の『フォローNGリスト』から、 @" + ev2.Select2 + " を削除しました。", ac.LongName + ": Remove @" + ev2.Select2 + " from Follow NG List", false);
                                }
								else
								{
									_f1.showUserMessage_cft("!アカウント「" + ac.LongName + "」の『フォローNGリスト』から、 @" + ev2.Select2 + " を削除できません。(既に未登録)", ac.LongName + ": Cannot remove @" + ev2.Select2 + " from Follow NG List", false);
								}
								ac.followNgUser_Save(true);
							}
						}
						else
                        if (ev2.Select1.StartsWith("Dump:", StringComparison.Ordinal))
						{
							{
								ac.followNgUser_Save(false);
                                // followNgUser_Duplicate returns null when the account has no
                                // list. Its keys are the screen names, so the dump follows hash
                                // order, not the order in which names were added.
                                Hashtable ht = ac.followNgUser_Duplicate();
                                if (ht != null)
								{
									string filename;
									filename = KjDir.DesktopDirectory + "\\followNgUsers " + ac.ScreenName + ".txt";
									// An earlier dump with the same desktop file name is moved to
									// a ".bak" name before the new file is written.
									KjFile.Rename(filename, (filename + ".bak"), true);
									KjLog log = new KjLog(filename, false);
									log.writeText_openAfresh(null, true);
									foreach (object obj in ht.Keys)
									{
										// Writes one screen name per line.
										log.writeText_one(obj as string);
									}
									log.Close();
									_f1.showUserMessage_cft("アカウント「" + ac.LongName + "」の『フォローNGリスト』を、「" + log.FileName + "」に出力しました。", ac.LongName + ": Dump \"Follow NG List\" to " + log.FileName, false);
								}
								else
								{
									_f1.showUserMessage_cft("!アカウント「" + ac.LongName + "」には『フォローNGリスト』はありません。", ac.LongName + ": No \"Follow NG List\"", false);
								}
								ac.followNgUser_Save(true);
							}
						}
						else
                        if (ev2.Select1.StartsWith("Merge:", StringComparison.Ordinal))
						{
							{
								ac.followNgUser_Save(false);
								bool m_mode = false;
								// Only a check1 value of exactly 1 turns mutual mode on. Any other
								// value merges one way.
								if (ev2.check1 == 1)
								{
									m_mode = true;
								}
								int added_count;
								// popup_msg is true, so followNgList_mergeList shows its own
								// result messages. Here its return text is only logged and
								// added_count goes unused.
								src_ext = this.followNgList_mergeList(ac, ev2.Select3, m_mode, true, out added_count);
								log(l_FN + " followNgList_mergeList() returned " + src_ext);
								ac.followNgUser_Save(true);
							}
						}
						else
						if (ev2.Select1.StartsWith("Remove flw:", StringComparison.Ordinal))
						{
							{
								ac.followNgUser_Save(true);
								// Removes this account's followers from every account's list.
								// alt_mode true lets the work go on with cached follower data when
								// the live fetch reports NG.
								this.followNgList_RemoveFollowersFromAll_cft(longname, true);
							}
						}
						else
						if (ev2.Select1.StartsWith("Update SN-List:", StringComparison.Ordinal))
						{
							{
								// execDlg_p1 runs dlg_updateScreenNameList with ac as its
								// argument.
								_f1.execDlg_p1(dlg_updateScreenNameList, ac);
							}
						}
						else
						if (ev2.Select1.StartsWith("Auto-Mtn:", StringComparison.Ordinal))
						{
							{
								// Passing null makes auto maintenance use the default rules file
								// under TwitDir.
								this.followNgListAutoMaintenance_cft(null);
							}
						}
						else
						if (ev2.Select1.StartsWith("OneWay FNL:", StringComparison.Ordinal))
						{
							{
								this.onewayFollowingNgUsers_cft();
							}
						}
						else
						{
							{
								log(l_FN + KjString.str_End);
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				// Exceptions are logged here and not passed on, so the form that started the
				// thread never sees a failure.
				eLog(l_FN + e.ToString());
			}
        }

        /// <summary>
        /// フォローNGリストのマージ
        /// </summary>
        /// <param name="ac">対象のアカウントのデータ</param>
        /// <param name="tg_fname">ファイル名</param>
        /// <param name="mutual_mode">相互モード。マージ対象ファイルと同じアカウントのリストにマージする。</param>
        /// <param name="popup_msg">結果をポップアップする。</param>
        /// <param name="added_count">新規に追加された件数。</param>
        private string followNgList_mergeList(AccountContainer ac, string tg_fname, bool mutual_mode, bool popup_msg, out int added_count)
        {
			string l_FN = "[followNgList_mergeList]";
			added_count = 0;
            string src_ext;
            try
            {
                log(l_FN + KjString.str_Enter);
                int cnt1, cnt2;
                // From the popup text, cnt1 is the number of names newly added and cnt2 the number
                // already present. Only cnt1 counts toward added_count.
                src_ext = ac.followNgUser_Merge(tg_fname, out cnt1, out cnt2);
                added_count += cnt1;
                if (src_ext.StartsWith(KjString.OK_PREFIX, StringComparison.Ordinal))
                {
                    string msg = null;
                    if (popup_msg)
                    {
                        msg = "アカウント「" + ac.LongName + "」の『フォローNGリスト』に、ファイル「" + tg_fname + "」の『フォローNGリスト』を追加しました。" + KjString.CrLf + "新規追加:" + cnt1 + "件 (重複:" + cnt2 + "件)";
                    }
                    // A merge that adds nothing is logged silently, for example cnt1=0 and cnt2=12
                    // gives a silent "Added 0 users". Once cnt1 > 0, the source file is named and
                    // the message is no longer silent.
                    bool silent_mode = true;
                    src_ext = ac.LongName + ": Added " + cnt1 + " users to \"Follow NG List\"";
                    if (cnt1 > 0)
                    {
                        src_ext += " from \"" + tg_fname + "\"";
                        silent_mode = false;
                    }
                    _f1.showUserMessage_cft(msg, src_ext, silent_mode);
                    ac.followNgUser_Save(true);
                    // The merged file is remembered as the last selection only after a successful
                    // forward merge. A failed merge or the mutual leg leaves it unchanged.
                    _selected_followNgUserFile = tg_fname;
                }
                else
                {
                    string msg = null;
                    if (popup_msg)
                    {
                        msg = "アカウント「" + ac.LongName + "」の『フォローNGリスト』に、ファイル「" + tg_fname + "」からの追加はありません。";
                    }
                    // When popup_msg is false, msg stays null and only the log text is shown.
                    _f1.showUserMessage_cft(msg, ac.LongName + ": \"Follow NG List\" no items added, " + tg_fname, false);
                }

                // 相互モードの場合。
                // 対象アカウントの『フォローNGリスト』を、
                // マージ元ファイル名末尾のアカウントにも、
                // 逆方向に追加する。
                if (mutual_mode)
                {
                    string file_1_t;
                    string[] inf;
                    AccountContainer ac_t;
                    KjString str = null;
                    file_1_t = _f1.sfCacheDir + "\\followNgUsers " + ac.ScreenName + ".bin";  // followNgUsers
                    if (KjFile.Exists(file_1_t, true))
                    {
                        inf = KjFile.get_fInfStrings(tg_fname);
                        // The partner account is the text after the last space of inf[1]. Auto
                        // maintenance passes "...\followNgUsers bob.bin", so the partner looked up
                        // there comes from the source token "bob".
                        if (!string.IsNullOrEmpty(inf[1]))
                        {
                            // ファイル名末尾の "@screen_name .txt" を、screen_name に変換。
                            str = new KjString(inf[1]);
                            // DivideRev fails when the name has no space, and then no reverse
                            // merge happens.
                            if (str.DivideRev(" ", null))
                            {
                                str.useLatter();
                                log(l_FN + " mutual mode, add to @" + str.String);
                                ac_t = _f1.MyAccounts.get_AccountContainer_alt(str.String, false);
                                if (ac_t != null)
                                {
                                    src_ext = ac_t.followNgUser_Merge(file_1_t, out cnt1, out cnt2);
                                    // added_count sums both legs, so the caller sees additions
                                    // made in either direction.
                                    added_count += cnt1;
                                    if (src_ext.StartsWith(KjString.OK_PREFIX, StringComparison.Ordinal))
                                    {
                                        string msg = null;
                                        if (popup_msg)
                                        {
                                            msg = "アカウント「" + ac_t.LongName + "」の『フォローNGリスト』に、ファイル「" + file_1_t + "」の『フォローNGリスト』を追加しました。" + KjString.CrLf + "新規追加:" + cnt1 + "件 (重複:" + cnt2 + "件)";
                                        }
                                        bool silent_mode = true;
                                        src_ext = ac_t.LongName + ": Added " + cnt1 + " users to \"Follow NG List\"";
                                        if (cnt1 > 0)
                                        {
                                            src_ext += " from \"" + file_1_t + "\"";
                                            silent_mode = false;
                                        }
                                        _f1.showUserMessage_cft(msg, src_ext, silent_mode);
                                        // Only the partner's list is saved on this path. The
                                        // forward account was already saved above.
                                        ac_t.followNgUser_Save(true);
                                    }
                                    else
                                    {
                                        string msg = null;
                                        if (popup_msg)
                                        {
                                            msg = "アカウント「" + ac_t.LongName + "」の『フォローNGリスト』に、ファイル「" + file_1_t + "」からの追加はありません。";
                                        }
                                        _f1.showUserMessage_cft(msg, ac_t.LongName + ": \"Follow NG List\" no items added, " + file_1_t, false);
                                    }
                                }
                            }
                        }
                    }
                }
                log(l_FN + KjString.str_End + " (added_count=" + added_count + ")");
                // The result is reset to OK_PREFIX whenever no exception occurred. Callers see a
                // non-OK result only from the catch path, even when a merge added nothing or
                // returned NG.
                src_ext = KjString.OK_PREFIX;
            }
            catch (Exception e)
            {
                eLog(l_FN + e.ToString());
                // An exception becomes NGEX_PREFIX followed by the exception text.
                src_ext = KjString.NGEX_PREFIX + e.ToString();
            }
            return src_ext;
        }

        /// <summary>
        /// フォローNGリストの自動メンテナンス
        /// </summary>
        /// <param name="fname">メンテナンスファイル名(シート)</param>
        private void followNgListAutoMaintenance_cft(string fname)
        {
			string l_FN = "[followNgListAutoMaintenance_cft]";
			try
			{
				log(l_FN + KjString.str_Enter);
				{
					if (string.IsNullOrEmpty(fname))
					{
						// A null or empty fname falls back to the default rules file in TwitDir.
						fname = _f1.TwitDir + "\\Follow NG List AutoMaintenance.txt";
					}
                    
                    // ファイルが無い場合は、雛形を作っておいて、終了。
                    if (!KjFile.Exists(fname, true))
                    {
                        KjLog out_log = new KjLog (fname, false);
                        out_log.writeText_openAfresh(null, true);
                        out_log.writeText_one("// 『フォローNGリスト』　オートメンテナンスファイルのサンプル");
                        out_log.writeText_one("// ThisFile: " + out_log.FileName);
                        out_log.writeText_one("// ( / または # で開始される行はコメント行です)");
                        out_log.writeText_one("// ");
                        out_log.writeText_one("// 書式例1: destination_screenName ⇔ source_screenName");
                        out_log.writeText_one("// 書式例2: destination_screenName ← source_screenName");
                        // This line starts with "/", so it is read as a comment like the others.
                        out_log.writeText_one("/ /書式例3: destination_screenName * NOP");                        
                        out_log.writeText_one("// ");
                        out_log.writeText_one("// 「 ⇔ 」リストの相互補完。(destination_screenNameとsource_screenNameのフォローNGリストは同一内容になる)");
                        out_log.writeText_one("// 「 ← 」source_screenNameにある登録でdestination_screenNameに無い物を、destination_screenNameに追加。");
                        out_log.writeText_one("// 「 * 」destination_screenNameはメンテナンス対象外");
                        out_log.writeText_one("// ");
                        out_log.Close();
                        _f1.showUserMessage_cft("?メンテナンスファイル「" + fname + "」がありません。(新規作成します)", "File NotFound: " + fname , true);
                        System.Threading.Thread.Sleep(5000);
                        _f1.Env.execWebApp(out_log.FileName);
                        return;
                    }
                    
                    // These three tables serve as sets keyed by the rule line text, with null
                    // values. A line handled on every pass still counts once in the summary.
                    Hashtable err_lines = new Hashtable();
                    Hashtable admited_lines = new Hashtable();
                    Hashtable skipped_lines = new Hashtable();
                    int i;
                    // Runs up to 15 passes, rereading the whole file each time, and stops after
                    // the first pass that adds nothing. With "alice ← bob" followed by "bob ←
                    // carol", bob gains carol's entries after alice was merged in pass 1, so alice
                    // can receive them in pass 2, and pass 3 ends the loop.
                    for (i = 1; i < 16; i++)
                    {
                        int added_cnt = 0;
                        KjLog fnal_in = new KjLog(fname, false);
                        // Lines are taken from the StringUtil one at a time with getTop(true)
                        // until it returns null.
                        StringUtil su = fnal_in.readFile_flags(KjLog.rMode.toStringUtil_UsingTrim, 0);
                        while (su != null)
                        {
                            string act = su.getTop(true);
                            if (act == null)
                            {
                                break;
                            }
                            act = act.Trim(KjString.SpCrLfChars);
                            // Lines starting with "/" or "#" are comments.
                            if (!act.StartsWith("/", StringComparison.Ordinal) && !act.StartsWith("#", StringComparison.Ordinal))
                            {
                                string destination = null, source = null;
                                string operator_str = null;
                                bool mutual_mode = false;
                                // A rule needs at least three whitespace-separated tokens, and
                                // tokens after the third are ignored. The two names are trimmed
                                // with TrimCharsForScrname and the operator with SpCrLfLrmChars.
                                string[] act_a = act.Split(KjString.SpCrLfChars, StringSplitOptions.RemoveEmptyEntries);
                                if (act_a != null && act_a.Length >= 3)
                                {
                                    if (act_a[0] != null)
                                    {
                                        act_a[0] = act_a[0].Trim(ScreenNameFilter.TrimCharsForScrname);
                                    }
                                    if (act_a[1] != null)
                                    {
                                        act_a[1] = act_a[1].Trim(KjString.SpCrLfLrmChars);
                                    }
                                    if (act_a[2] != null)
                                    {
                                        act_a[2] = act_a[2].Trim(ScreenNameFilter.TrimCharsForScrname);
                                    }

                                    if (!string.IsNullOrEmpty(act_a[0]) && !string.IsNullOrEmpty(act_a[1]) && !string.IsNullOrEmpty(act_a[2]))
                                    {
                                        // "←" puts the destination on the left, and "→" swaps the
                                        // sides, so "bob → alice" equals "alice ← bob". "⇔" works
                                        // like "←" plus mutual mode. Any other operator, including
                                        // the template's "*", leaves operator_str null, and the
                                        // line is counted as skipped.
                                        if (act_a[1].Equals("←", StringComparison.Ordinal))
                                        {
                                            destination = act_a[0];
                                            source = act_a[2];
                                            operator_str = act_a[1];
                                        }
                                        else
                                        if (act_a[1].Equals("→", StringComparison.Ordinal))
                                        {
                                            destination = act_a[2];
                                            source = act_a[0];
                                            operator_str = act_a[1];
                                        }
                                        else
                                        if (act_a[1].Equals("⇔", StringComparison.Ordinal))
                                        {
                                            destination = act_a[0];
                                            source = act_a[2];
                                            operator_str = act_a[1];
                                            mutual_mode = true;
                                        }
                                    }
                                }
                                // Skipped lines are logged silently and never reach the account
                                // lookups.
                                if (string.IsNullOrEmpty(operator_str))
                                {
                                    _f1.showUserMessage_cft(null, "Follow NG List: Skipped this, " + act , true);
                                    try
                                    {
                                        if (!skipped_lines.Contains(act))
                                        {
                                            skipped_lines[act] = null;
                                        }
                                        continue;
                                    }
                                    catch
                                    {
                                        continue;
                                    }
                                }
                                AccountContainer ac_d, ac_s;
                                // The destination must be one of the user's own accounts, or the
                                // line is recorded as an error. The destination is checked first,
                                // so a line where both names are unknown reports only the
                                // destination.
                                ac_d = _f1.MyAccounts.get_AccountContainer_alt(destination, false);
                                if (ac_d == null)
                                {
                                    _f1.showUserMessage_cft(null, "Follow NG List: @" + destination + " is not your account, " + act, true);
                                    try
                                    {
                                        if (!err_lines.Contains(act))
                                        {
                                            err_lines[act] = null;
                                        }
                                        continue;
                                    }
                                    catch
                                    {
                                        continue;
                                    }
                                }
                                ac_d.followNgUser_Save(true);
                                ac_s = _f1.MyAccounts.get_AccountContainer_alt(source, false);
                                if (ac_s == null)
                                {
                                    _f1.showUserMessage_cft(null, "Follow NG List: @" + source + " is not your account, " + act, true);
                                    try
                                    {
                                        if (!err_lines.Contains(act))
                                        {
                                            err_lines[act] = null;
                                        }
                                        continue;
                                    }
                                    catch
                                    {
                                        continue;
                                    }
                                }
                                ac_s.followNgUser_Save(true);
                                // The source list is read from its cache file in sfCacheDir. The
                                // file name uses the source token as written in the rules line,
                                // not ac_s.ScreenName.
                                string fng_file = _f1.sfCacheDir + "\\followNgUsers " + source + ".bin";
                                int added_cnt_t;
                                // popup_msg is false, so each merge only logs, and the user sees
                                // the one summary at the end.
                                string src_ext = this.followNgList_mergeList(ac_d, fng_file, mutual_mode, false, out added_cnt_t);
                                log(l_FN + " followNgList_mergeList() returned " + src_ext);
                                // followNgList_mergeList returns OK unless it threw, so a line is
                                // admitted whenever its merge ran without an exception.
                                if (src_ext.StartsWith(KjString.OK_PREFIX, StringComparison.Ordinal))
                                {
                                    try
                                    {
                                        if (!admited_lines.Contains(act))
                                        {
                                            admited_lines[act] = null;
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        if (!err_lines.Contains(act))
                                        {
                                            err_lines[act] = null;
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                                // In mutual mode, added_cnt_t also counts what the reverse leg
                                // added, so either direction keeps the passes going.
                                added_cnt += added_cnt_t;
                                ac_d.followNgUser_Save(true);
                                if (mutual_mode)
                                {
                                    ac_s.followNgUser_Save(true);
                                }
                            }
                        }
                        // A pass that added nothing to any list ends the repetition.
                        if (added_cnt < 1)
                        {
                            break;
                        }
                        _f1.showUserMessage_cft(null, "Follow NG List: checking now... (step " + i + ")", true);
                    }
                    // The summary gives the counts of distinct admitted, skipped and error lines,
                    // then the text of each error line.
                    string err_message = ("フォローNGリストのメンテナンスが終了しました。" + KjString.CrLf + 
                        "完了: " + admited_lines.Count + "件" + KjString.CrLf + 
                        "Skipped: " + skipped_lines.Count + "件" + KjString.CrLf + 
                        "Error: " + err_lines.Count + "件" + KjString.CrLf);
                    if (err_lines.Count > 0)
                    {
                        err_message += (KjString.CrLf + "Error Lines:" + KjString.CrLf);
                        foreach (object obj in err_lines.Keys)
                        {
                            err_message += " " + obj + KjString.CrLf;
                        }
                    }
                    _f1.showUserMessage_cft(err_message, "Follow NG List: Completed", true);
                }
                log(l_FN + KjString.str_End);
            }
            catch
            {
            }
        }

        /// <summary>
        /// アカウントのフォロワを、各アカウントの『フォローNGリスト』から削除する。
        /// </summary>
        /// <param name="ac">フォロワを取得するアカウント</param>
        /// <param name="target_longnames">処理対象アカウント。nullの場合は全アカウント。</param>
        /// <param name="alt_mode">フォロワ情報を取得できない場合も続行する。</param>
        /// <param name="xlog">処理内容</param>
        /// <returns>OK_PREFIX、またはエラー内容</returns>
        public string followNgList_removeFollowers_cft(AccountContainer ac, StringUtil target_longnames, bool alt_mode, out StringBuilder xlog)
        {
            // ac must not be null. ac.LongName is read before the try block, so a null ac throws
            // to the caller.
            string l_FN = "[followNgList_removeFollowers_cft][" + ac.LongName + "]";
            xlog = new StringBuilder();
            string src_ext;
            try
            {
                log(l_FN + KjString.str_Enter);
                twUsersShow data1 = null;
                // get_followInfo fills data1 with the account's profile data and ers_info with its
                // followers, keyed by screen name.
                src_ext = get_followInfo(ac.LongName, null, false, ref data1, 0, out Hashtable ers_info, true, 50);
                // This loop runs at most once and acts as an if. Without alt_mode, an NG result
                // aborts with a "TBL-E:" error. With alt_mode, the work goes on with whatever
                // ers_info holds or with the cache.
                while (src_ext.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                {
                    if (alt_mode)
                    {
                        break;
                    }
                    eLog(l_FN + " get_followersInfo(" + ac.LongName + ") returned " + src_ext);
                    _f1.showUserMessage_cft("!現在、アカウント「" + ac.LongName + "」のフォロワ情報を取得できません", ac.LongName + ": Cannot get follower info, " + src_ext, true);
                    return KjString.NG_PREFIX + "TBL-E:" + src_ext;
                }
                // When no follower table came back, the follower cache from getFollowStatus is
                // used. If there is no cache either, an empty table means nothing is removed.
                if (ers_info == null)
                {
                    // フォロワ情報のキャッシュから取得
                    getFollowStatus sgc_ = new getFollowStatus(_f1);
                    src_ext = sgc_.sfCacheFile(ac.ScreenName, false, -1);
                    ers_info = sgc_.load_sfCache(src_ext);
                    if (ers_info == null)
                    {
                        ers_info = new Hashtable();
                    }
                }
                // Tolerance of 25 per mille. For 4000 followers the limit is 4000*25/1000 = 100,
                // so 3850 cached entries (a difference of 150) abort, while 3920 (a difference of
                // 80) pass. Integer division makes the limit 0 below 40 followers, so any
                // difference aborts there.
                const int error_limit = 25;     // 誤差の許容値(‰)
                while (data1 != null)
                {
                    // The check is skipped when data1 is null or the followers count is 0.
                    if (data1.xml_FollowersCount >= 1)
                    {
                        int err_cnt = data1.xml_FollowersCount - ers_info.Count;
                        if (err_cnt < 0)
                        {
                            err_cnt = -err_cnt;
                        }
                        int limit_cnt = data1.xml_FollowersCount * error_limit / 1000;
                        if (err_cnt > limit_cnt)
                        {
                            _f1.showUserMessage_cft("!現在、アカウント「" + ac.LongName + "」のフォロワ数=" + data1.xml_FollowersCount + " と、取得できたデータ数=" + ers_info.Count + " の誤差が大きすぎます", ac.LongName + ": Cannot follower count unmatch", true);
                            return KjString.NG_PREFIX + "TBL-E:" + src_ext;
                        }
                    }
                    break;
                }
                if (data1 != null)
                {
                    log(l_FN + " FollowersCount=" + data1.xml_FollowersCount + " ers_info=" + ers_info.Count);
                }
                // A null target list means every one of the user's own accounts, including ac
                // itself.
                if (target_longnames == null)
                {
                    target_longnames = _f1.MyAccounts.get_MyLongnameList();
                }
                if (target_longnames == null || target_longnames.Length < 1)
                {
                    // An empty account list returns "NoAccount:" without any dialog.
                    return KjString.NG_PREFIX + "NoAccount:";
                }
                while ((src_ext = target_longnames.getTop(true)) != null)
                {
                    // Names that match no account are skipped and leave no entry in xlog.
                    AccountContainer ac_t = _f1.MyAccounts.get_AccountContainer_alt(src_ext, false);
                    if (ac_t == null)
                    {
                        continue;
                    }
                    xlog.Append(ac_t.LongName + KjString.CrLf);
                    string act;
                    int act_cnt = 0;
                    foreach (object obj in ers_info.Keys)
                    {
                        act = obj as string;
                        // followNgUser_Remove is true only for names actually present, so act_cnt
                        // counts real deletions per account.
                        if (ac_t.followNgUser_Remove(act))
                        {
                            xlog.Append(" @" + act + KjString.CrLf);
                            act_cnt++;
                        }
                    }
                    xlog.Append("→ " + act_cnt + "件削除しました。" + KjString.CrLf);
                    // The text returned by followNgUser_Save is copied into the report for each
                    // account.
                    string s1 = ac_t.followNgUser_Save(true);
                    xlog.Append("FileSave: " + s1 + KjString.CrLf);
                    xlog.Append(KjString.CrLf);
                }
                // The report dialog is shown even when every count is zero.
                KjMessageBox.execBy_DLG(_f1, _f1.Env, "ok", "Remove followers from all \"Follow NG List\"", 
                    "アカウント「" + ac.LongName + "」のフォロワを、全ての『フォローNGリスト』から削除しました。", "Details", xlog.ToString(), null, PopupMessage.DispMode.ScrollBar, null);
                log(l_FN + KjString.str_End);
                src_ext = KjString.OK_PREFIX;
            }
            catch (Exception e)
            {
                eLog(l_FN + e.ToString());
                src_ext = KjString.NGEX_PREFIX + e.ToString();
            }
            return src_ext;
        }

        private void followNgList_RemoveFollowersFromAll_cft(string longname, bool alt_mode)
        {
            string l_FN = "[followNgList_removeFollowers_cft][" + longname + "]";
            try
            {
                log(l_FN + KjString.str_Enter);
                AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(longname, false);
                if (ac == null)
                {
                    return;
                }
                StringUtil target_longnames = null;   // 処理対象ユーザ、省略された場合は全アカウントを対象にする。
                // A null target list makes the removal cover every account. The returned text is
                // only logged, and xlog has already been shown in the dialog.
                string src_ext = this.followNgList_removeFollowers_cft(ac, target_longnames, alt_mode, out StringBuilder xlog);
                log(l_FN + " followNgList_removeFollowers_cft() returned " + src_ext);
                log(l_FN + KjString.str_End);
            }
            catch (Exception e)
            {
                eLog(l_FN + e.ToString());
            }
        }

        /// <summary>
        /// UI＞フォローパネル＞"Follow NG List"パネル＞Manage＞アップデートScrnameList
        /// </summary>
        /// <param name="_ac">対象のアカウント(AccountContainer)</param>
        private void dlg_updateScreenNameList(object _ac)
        {
            string l_FN = "[dlg_updateScreenNameList]";
            try
            {
                log(l_FN + KjString.str_Enter);
                AccountContainer ac = _ac as AccountContainer;
                string dir_s = null;
                // The folder of the previously used file becomes the starting folder. If that file
                // or its folder is gone, My Documents is used.
                if (KjFile.Exists(dlg_updateScreenNameList_SNL, false))
                {
                    string[] fInf1 = KjFile.get_fInfStrings(dlg_updateScreenNameList_SNL);
                    dir_s = fInf1[0];
                }
                // dir_s が見つかららない場合。
                if (!KjDir.Exists(dir_s, false))
                {
                    dir_s = KjDir.myDocDir;
                }
                // The choice list is built in this order: the previous file, then "SNL *.txt"
                // files, then "followers *.txt" files from that folder. Each non-empty group is
                // followed by an empty entry as a separator, and a group with no files adds no
                // separator, because moveFrom must move something first.
                StringUtil su = new StringUtil((StringUtil)null, 0);
                // 以前使ったファイル名
                if (KjFile.Exists(dlg_updateScreenNameList_SNL, false))
                {
                    su.add(dlg_updateScreenNameList_SNL);
                    su.add(string.Empty);
                }
                // SNLリストの拡張キーワード
                StringUtil su2 = KjDir.get_fileList(dir_s, "SNL *.txt", -1);
                if (su2 != null && su.moveFrom(su2) > 0)
                {
                    su.add(string.Empty);
                }
                // FFLリストの拡張キーワード
                su2 = KjDir.get_fileList(dir_s, "followers *.txt", -1);
                if (su2 != null && su.moveFrom(su2) > 0)
                {
                    su.add(string.Empty);
                }
                KjInputForm inf = new KjInputForm(_f1.Left + 10, _f1.Top + 10, "アカウント「" + ac.LongName + "」の『フォローNGリスト』に含まれるユーザーを、指定した『ユーザー名リスト』から削除します。", ac.LongName + ": Update ScreenName List by " + ac.ScreenName + "'s \"Follow NG List\"", _f1.Env);
                // Field 1 is a selection list with a file browse button that starts at dir_s and
                // filters on "SNL *.txt".
                inf.set_selectList(1, ref su, "ScreenName List: アップデートする『ユーザー名リスト』", false);
                inf.set_browseMode(1, 'f', dir_s);
                inf.set_fileFilter(1, "フォローNGリスト", "?SNL *.txt");
                // Work starts only when the form ends, in updateScreenNameListEv. UserStr0 carries
                // the long name on to that handler.
                KjInputForm.InputEndEventHandler value = new KjFormClassNs.KjInputForm.InputEndEventHandler(updateScreenNameListEv);
                inf.addEv_OnInputEnd(value);
                inf.Obligatory = 1;
                inf.TopLevel = true;
                inf.UserStr0 = ac.LongName;
                inf.FormWidth = 750;
                // The form is shown modeless, owned by _f1, so this method returns at once.
                inf.Show((IWin32Window)_f1);
                log(l_FN + KjString.str_End);
            }
            catch (Exception e)
            {
                eLog(l_FN + e.ToString());
            }
        }
        private void updateScreenNameListEv(object s, InputEndEventArgs ev2)
        {
            string l_FN = "[updateScreenNameListEv]";
            try
            {
                log(l_FN + KjString.str_Enter);
                // result is false when the form was cancelled, and nothing is done then.
                if (!ev2.result)
                {
                    // キャンセルされた場合。
                    return;
                }
                // The update runs on a new Threader thread with priority -1, with ev2 as its only
                // parameter, so the form's event handler returns without waiting for it.
                new Threader(new TorveNix.Threader.X(this.updateScreenNameList_th), new object[] { ev2 }) { priority = -1 }.go();
                log(l_FN + KjString.str_End);
            }
            catch (Exception e)
            {
                eLog(l_FN + e.ToString());
            }
        }
    }
}
