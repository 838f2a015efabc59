/*
 * Builds the per-account follow-upkeep dialogs and runs their results on background threads: the
 * prompt after one-way removal that offers a refollow, the merge and dump of follow-time records,
 * the two auto-maintenance settings dialogs, and the launcher that splits all accounts among
 * worker threads. Each dialog carries the account's long name in UserStr0 or UserObject, and its
 * handler looks the account up again through get_AccountContainer_alt, returning quietly if it is
 * gone. Confirmed work is handed to a Threader, and results come back to the user through
 * showUserMessage_cft or showUserMessage_direct. Settings are written straight onto the
 * AccountContainer properties.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using TorveNix;
using KjFormClassNs;
using KjJson;

namespace twitteryGirls
{
    public partial class accountSettings
    {
        /// <summary>
        /// Shows the outcome of a one-way removal pass and asks whether to go on to refollow; the
        /// same object array it receives is stored on the message box so removeOnewayResult_Ev and
        /// launchRefollow_th can read it back unchanged.
        /// </summary>
        private void removeOnewayResult(object _rs_prm)
        {
            try
            {
                object[] rs = _rs_prm as object[];
                // Slot 2 holds the account, slot 3 the candidate count (negative when there were
                // none), slot 4 the number actually removed and slot 6 a flag word;
                // launchRefollow_th relies on this same layout.
                AccountContainer my = rs[2] as AccountContainer;
                int no_re_remove = (int)rs[3];
                int removeCount = (int)rs[4];
                int sf = (int)rs[6];
                string log = null;
                // A negative candidate count selects the "nothing to remove" wording; zero still
                // takes the counted branch, so with 0 candidates the text reports 0 of 0 removed.
                if (no_re_remove >= 0)
                {
                    log = "【" + my.LongName + "】 Removed " + removeCount + " Users.";
                }
                else
                {
                    log = "【" + my.LongName + "】 Removed No Users.";
                }
                string guide = null;
                if (no_re_remove >= 0)
                {
                    // With 10 candidates and 4 removals the guide line reads "10件中4件…", giving the
                    // removed count against the candidate count.
                    guide = no_re_remove + "件中" + removeCount + "件のユーザーをリムーブしました。";
                }
                else
                {
                    guide = "フォローしていないユーザーへのフォローは０件でした。";
                }
                guide += (KjString.CrLf + "続いてリフォローをチェックしますか？");

                string moment = null;
                if (no_re_remove >= 0)
                {
                    moment = my.LongName + " をフォローしていない " + no_re_remove + "件のユーザー のうち、" + removeCount + "件のユーザーをリムーブしました。";
                }
                else
                {
                    moment = my.LongName + "をフォローしていないユーザーへの、" + my.LongName + "からのフォローは０件でした。";
                }
                // The long text shown in the dialog spells out what refollow means for this
                // account by its Name and says that Yes starts it.
                moment += (KjString.CrLf + KjString.CrLf + "続いて リフォロー(「" + 
                    my.Name + "」をフォローしていて、「" + my.Name + "」がフォローしていないユーザーを、「" +
                    my.Name + "」でフォローする)をチェックしますか？" + KjString.CrLf + "(リフォローする場合は Yes を選択)");

                moment += (KjString.CrLf + "※リフォロー時に「フォローNGリスト」");
                // Bit 0x01 of the flag word chooses whether the text says the follow-NG list is
                // consulted during refollow; the same flags travel on in slot 6 to the refollow
                // call.
                if ((sf & 0x01) == 0x01)
                {
                    moment += ("を参照する");
                }
                else
                {
                    moment += ("は参照しない");
                }
                moment += "設定です";
                // The box is placed 16 pixels right and down from the main form and answers
                // through removeOnewayResult_Ev.
                KjMessageBox calkgui = new KjMessageBox(_f1.Left + 16, _f1.Top + 16, _f1.Env, "yesno",
                    log, guide, my.LongName, moment, "リフォローしますか？");
                KjMessageBox.MessageConfEventHandler gui = new KjMessageBox.MessageConfEventHandler(removeOnewayResult_Ev);
                calkgui.addEv_OnMessageConf(gui);
                calkgui.TopLevel = true;
                // Keeping the original array here is what lets the handler rebuild the refollow
                // arguments without any shared field.
                calkgui.UserObject = _rs_prm;
                calkgui.wideWidth(130);
                calkgui.WordWrap = true;
                calkgui.Show(_f1);
            }
            catch
            {
            }

        }
        /// <summary>
        /// Runs only on a Yes answer; the refollow itself is started on a Threader so the dialog
        /// callback returns at once.
        /// </summary>
        private void removeOnewayResult_Ev(object sender, MessageConfEventArgs e)
        {
            try
            {
                if (!e.isYes)
                {
                    return;
                }
                // The whole event args object is passed, and launchRefollow_th reads it back from
                // the first element of its parameter array.
                Threader th = new Threader(launchRefollow_th, e);
                th.priority = -2;
                th.go();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rebuilds the argument array for refollow_th from the removal result kept on the message
        /// box and calls it directly on this thread.
        /// </summary>
        private void launchRefollow_th(object[] param)
        {
            try
            {
                MessageConfEventArgs ev = param[0] as MessageConfEventArgs;
                object[] o = ev.UserObject as object[];
                AccountContainer my = o[2] as AccountContainer;
                int removeCount = 0;
                // A missing or non-integer removal count is swallowed here so the refollow still
                // runs with a count of 0.
                try
                {
                    removeCount = (int)o[4];
                }
                catch
                {
                }
                // The new array is the long name, slots 0, 1 and 5 of the original, the removal
                // count negated (3 removed becomes -3), a 0, and the flag word from slot 6.
                object[] osf = new object[] { my.LongName, o[0], o[1], o[5],
                    -removeCount, 0, o[6]
                    };
                refollow_th(osf);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads the account long name chosen in the previous input form and asks the main form to
        /// open the merge dialog for it; the second argument is unused.
        /// </summary>
        private void merge_followedTimeInfo_th(object[] prms)
        {
            try
            {
                InputEndEventArgs e = prms[0] as InputEndEventArgs;
                string s1 = e.Select1;
                _f1.execDlg_p2(new twGirlsForm.DLG_p2(mergeFollowedTimeInfoDialog), s1, null);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Builds a file-picker form listing follow-time record files found on disk for the chosen
        /// account and sends the confirmed file to mergeFollowedTimeInfoDialogEv.
        /// </summary>
        private void mergeFollowedTimeInfoDialog(object o_longName, object _dummy)
        {
            string MethodName = "[mergeFollowedTimeInfoDialog]";
            try
            {
                log(MethodName + KjString.str_Enter);
                string longName = o_longName as string;
                // An unknown long name ends the method without showing anything.
                AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(longName);
                if (ac == null)
                {
                    return;
                }
                string guide = longName + ": 「フォロー時刻情報」を マージ(他ファイルから追加) します。";
                KjInputForm ef = new KjInputForm(_f1.Left + 10, _f1.Top + 10, guide,
                    ac.LongName + ": Merge \"Follow Time Info\" by File (.bin file)", _f1.Env);
                StringUtil read = new StringUtil();
                // The list starts with an empty entry, and each folder's matches are followed by
                // another empty entry so the three groups stay apart.
                read.add("");
                // Files matching "followedTicks *.bin" are gathered from the desktop, then the
                // cache folder, then the documents folder, in that order.
                StringUtil filelist = KjDir.get_fileList(KjDir.DesktopDirectory, "followedTicks *.bin");
                if (filelist != null && filelist.Length > 0)
                {
                    read.moveFrom(filelist);
                    read.add("");
                }
                filelist = KjDir.get_fileList(_f1.sfCacheDir, "followedTicks *.bin");
                if (filelist != null && filelist.Length > 0)
                {
                    read.moveFrom(filelist);
                    read.add("");
                }
                filelist = KjDir.get_fileList(KjDir.myDocDir, "followedTicks *.bin");
                if (filelist != null && filelist.Length > 0)
                {
                    read.moveFrom(filelist);
                    read.add("");
                }
                // Field 1 can also be filled by browsing, starting in the cache folder and
                // filtered to .bin files.
                ef.set_selectList(1, ref read, "Merge File: マージする「フォロー時刻情報」のファイル", false);
                ef.set_browseMode(1, 'f', _f1.sfCacheDir);
                ef.set_fileFilter(1, "フォロー時刻情報ファイル", "bin");
                KjInputForm.InputEndEventHandler ev = new KjInputForm.InputEndEventHandler(mergeFollowedTimeInfoDialogEv);
                ef.addEv_OnInputEnd(ev);
                // Obligatory is 1 here, matching the single field this form defines.
                ef.Obligatory = 1;
                ef.TopLevel = true;
                // Only the name is carried, not the AccountContainer, so the handler works on
                // whatever account holds that name when the form closes.
                ef.UserStr0 = longName;
                ef.Show(_f1);
                log(MethodName + KjString.str_End);
            }
            catch (Exception e)
            {
                eLog(MethodName + e.ToString());
            }

        }
        /// <summary>
        /// On confirmation starts the merge on a Threader; a cancelled form (result false) does
        /// nothing.
        /// </summary>
        private void mergeFollowedTimeInfoDialogEv(object s, InputEndEventArgs ev2)
        {
            string MethodName = "[mergeFollowedTimeInfoDialogEv]";
            try
            {
                log(MethodName + KjString.str_Enter);
                if (!ev2.result)
                {
                    return;
                }
                Threader th = new Threader(mergeFollowedTimeInfo_th, ev2);
                th.priority = -1;
                th.go();
                log(MethodName + KjString.str_End);
            }
            catch (Exception e)
            {
                eLog(MethodName + e.ToString());
            }

        }
        /// <summary>
        /// Merges the chosen file into the account's follow-time records and reports the result
        /// text with the added, updated and skipped counts.
        /// </summary>
        private void mergeFollowedTimeInfo_th(object[] prms)
        {
            string MethodName = "[mergeFollowedTimeInfo_th]";
            try
            {
                log(MethodName + KjString.str_Enter);
                InputEndEventArgs e = prms[0] as InputEndEventArgs;
                string longName = e.UserStr0;
                // The account is looked up again by name, so a removal between dialog and thread
                // ends the work quietly.
                AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(longName);
                if (ac == null)
                {
                    return;
                }
                int added, updated, skipped;
                // followedTicks_Merge fills the three counters through out parameters, and they
                // are shown in the message as they come back.
                string ret_msg = ac.followedTicks_Merge(e.Select1, out added, out updated, out skipped);
                _f1.showUserMessage_cft("『フォロー追加情報』のファイル「" + e.Select1 + "」を、「" +
                    ac.LongName + "」にマージしました。" + KjString.CrLf + "結果: " + ret_msg + KjString.CrLf +
                    "新規追加: " + added + "件" + KjString.CrLf + "更新: " + updated + "件" + KjString.CrLf +
                    "Skipped: " + skipped + "件", ac.LongName + ": Merge \"Follow Time Info\", " + ret_msg, false);
                log(MethodName + KjString.str_End);
            }
            catch (Exception e)
            {
                eLog(MethodName + e.ToString());
            }

        }
        /// <summary>
        /// Fetches the account's current following information and then writes its follow-time
        /// records out through followedTicks_Dump, opening the result with execWebApp.
        /// </summary>
        private void followedTimeInfo_dump_th(object[] prms)
        {
            string MethodName = "[followedTimeInfo_dump_th]";
            try
            {
                log(MethodName + KjString.str_Enter);
                string r;
                InputEndEventArgs e = prms[0] as InputEndEventArgs;
                string longName = e.Select1;
                AccountContainer acc = _f1.MyAccounts.get_AccountContainer_alt(longName);
                if (acc == null)
                {
                    return;
                }
                twUsersShow tus = null;
                Hashtable htFI;
                // The lookup fills htFI, the table that followedTicks_Dump needs next; an
                // NG-prefixed result stops the work before the dump.
                r = get_followInfo(acc.LongName, acc.ScreenName, true, ref tus, 0, out htFI, true, 50);
                if (r.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                {
                    _f1.showUserMessage_cft("!【" + acc.LongName + "】 フォロー中情報を取得できません。" + KjString.CrLf + r, acc.LongName + ": Cannot Get Following User Info, " + r, false);
                    return;
                }
                // The dump is given the table just fetched, so it only runs after a successful
                // get_followInfo.
                r = acc.followedTicks_Dump(htFI);
                if (r.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                {
                    _f1.showUserMessage_cft("!【" + acc.LongName + "】 フォロー時刻情報を表示できません。" + KjString.CrLf + r, acc.LongName + ": Cannot Get Followed Time Info, " + r, false);
                    return;
                }
                // Any result that does not start with the NG prefix is treated as success, and the
                // length of the OK prefix is cut off so only the text after it is passed on.
                r = r.Substring(KjString.OK_PREFIX.Length);
                // The same stripped text is opened with execWebApp and also repeated in the
                // message shown to the user.
                _f1.Env.execWebApp(r);
                _f1.showUserMessage_cft("【" + acc.LongName + "】 フォロー時刻情報を出力しました。" + KjString.CrLf +
                    KjString.CrLf + r, acc.LongName + ": Dump Followed Time Info, " + r, false);
                log(MethodName + KjString.str_End);
            }
            catch (Exception e)
            {
                eLog(MethodName + e.ToString());
            }

        }
        /// <summary>
        /// Reads the long name chosen earlier and asks the main form to open the second
        /// auto-maintenance settings dialog for it.
        /// </summary>
        private void autoMaintenance2_th(object[] prms)
        {
            try
            {
                InputEndEventArgs e = prms[0] as InputEndEventArgs;
                string s1 = e.Select1;
                _f1.execDlg_p2(new twGirlsForm.DLG_p2(autoMaintenance2_settingDialog), s1, null);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Builds a form for the total add limit (field 1), the reaction when blocked (field 2) and
        /// the daily add limit (field 3); fields 1 and 3 appear only while the account's target
        /// list file exists.
        /// </summary>
        private void autoMaintenance2_settingDialog(object o_longName, object _dummy)
        {
            string MethodName = "[autoMaintenance2_settingDialog]";
            try
            {
                log(MethodName + KjString.str_Enter);
                string longName = o_longName as string;
                AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(longName);
                if (ac == null)
                {
                    return;
                }
                string guide = "オートメンテナンス設定 2";
                KjInputForm ef = new KjInputForm(_f1.Left + 10, _f1.Top + 10, guide,
                    "Auto Maintenance Settings 2: " + longName,
                    _f1.Env);
                // Without an existing target list this form holds only field 2, and the handler
                // then skips both limits because Select1 and Select3 come back empty.
                if (KjFile.Exists(ac.AutoMaintenance_TargetList))
                {
                    StringUtil SL1 = new StringUtil();
                    // The current value comes first with a note in parentheses, followed by fixed
                    // presets from 1000 to 10000.
                    SL1.add(ac.AutoMaintenance_addLimitPerUser + " (現在の設定)");
                    SL1.add("1000");
                    SL1.add("2000");
                    SL1.add("4000");
                    SL1.add("8000");
                    SL1.add("8500");
                    SL1.add("9000");
                    SL1.add("10000");
                    ef.set_selectList(1, ref SL1, "Add Limit: Stop adding if follower count exceeds", false);
                    // Entries are checked against the range 0 to 100000.
                    ef.set_intRange(1, 0, 100000);
                    // The trim and tail character sets for field 1 both include spaces, CR/LF and
                    // parentheses, the characters around the note on the current-value entry.
                    ef.P_TrimChars[1] = KjString.SpCrLfString + "()";
                    ef.P_TailChars[1] = KjString.SpCrLfString + "()";
                    ef.set_ImeMode(1, ImeMode.Off);
                }
                {
                StringUtil SL1 = new StringUtil();
                    // Only values 0, 1 and 2 get a current-setting entry; any other value starts
                    // the list with the blank separator.
                    if (ac.revengeIfBlocked == 0)
                    {
                        SL1.add("OFF: Do Nothing (現在の設定)");
                    }
                    else if (ac.revengeIfBlocked == 1)
                    {
                        SL1.add("BLK: Block if Blocked (現在の設定)");
                    }
                    else if (ac.revengeIfBlocked == 2)
                    {
                        SL1.add("SPM: RepSm if Blocked (現在の設定)");
                    }
                    // After a blank entry, the three choices carry the OFF:, BLK: and SPM:
                    // prefixes that autoMaintenance2SettingDialogEv matches to store 0, 1 or 2.
                    SL1.add("");
                    SL1.add("OFF: Do Nothing");
                    SL1.add("BLK: Block if Blocked");
                    SL1.add("SPM: RepSm if Blocked");
                    ef.set_selectList(2, ref SL1, "AutoBlock: Action if Blocked (optional)", true);
                }
                if (KjFile.Exists(ac.AutoMaintenance_TargetList))
                {
                    // The top of the daily range is the default-key constant, or twice the
                    // original-key constant when the account has its own client keys.
                    int maxCount = AccountContainer.AutoMaintenance_addLimitPerDayDef_cKeyDef;
                    if (ac.hasOriginalClientKeys())
                    {
                        maxCount = AccountContainer.AutoMaintenance_addLimitPerDayDef_cKeyOrig * 2;
                    }
                    StringUtil SL1 = new StringUtil();
                    SL1.add(ac.AutoMaintenance_addLimitPerDay + " (現在の設定)");
                    SL1.add("");
                    // Presets above the maximum are left out and the maximum itself is always
                    // appended; if the maximum were 12, the list would be the current value, a
                    // blank, 8, 10, 12.
                    if (8 <= maxCount)
                    {
                        SL1.add("8");
                    }
                    if (10 <= maxCount)
                    {
                        SL1.add("10");
                    }
                    if (15 <= maxCount)
                    {
                        SL1.add("15");
                    }
                    if (20 <= maxCount)
                    {
                        SL1.add("20");
                    }
                    if (30 <= maxCount)
                    {
                        SL1.add("30");
                    }
                    SL1.add(maxCount.ToString());
                    ef.set_selectList(3, ref SL1, "DayLimit: １日間での追加件数上限 (0～" + maxCount + ")", false);
                    // The range check uses the same maximum, so the list and the check cannot
                    // disagree.
                    ef.set_intRange(3, 0, maxCount);
                    ef.P_TrimChars[3] = KjString.SpCrLfString;
                    ef.P_TailChars[3] = KjString.SpCrLfString + "()";
                }
                KjInputForm.InputEndEventHandler ev = new KjInputForm.InputEndEventHandler(autoMaintenance2SettingDialogEv);
                ef.addEv_OnInputEnd(ev);
                ef.Obligatory = 1;
                ef.TopLevel = true;
                ef.UserStr0 = longName;
                ef.Show(_f1);
                log(MethodName + KjString.str_End);
            }
            catch (Exception e)
            {
                eLog(MethodName + e.ToString());
            }

        }
        /// <summary>
        /// Applies the second settings form: the blocked reaction, then the total limit, then the
        /// daily limit, and collects a summary text in omoi to show at the end.
        /// </summary>
        private void autoMaintenance2SettingDialogEv(object s, InputEndEventArgs ev2)
        {
            string MethodName = "[autoMaintenance2SettingDialogEv]";
            try
            {
                log(MethodName + KjString.str_Enter);
                if (!ev2.result)
                {
                    return;
                }
                string longName = ev2.UserStr0;
                AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(longName);
                if (ac == null)
                {
                    return;
                }
                string omoi = "【" + ac.LongName + "】" + KjString.CrLf;
                // An empty field 2 leaves revengeIfBlocked as it is, but the AutoBlock line is
                // still added to the summary.
                if (!String.IsNullOrEmpty(ev2.Select2))
                {
                    int am = -1;
                    // Matching is on the exact ordinal prefix; text without one of the three
                    // prefixes keeps am at -1 and changes nothing.
                    if (ev2.Select2.StartsWith("OFF:", StringComparison.Ordinal))
                    {
                        am = 0;
                    }
                    else if (ev2.Select2.StartsWith("BLK:", StringComparison.Ordinal))
                    {
                        am = 1;
                    }
                    else if (ev2.Select2.StartsWith("SPM:", StringComparison.Ordinal))
                    {
                        am = 2;
                    }
                    // The property is only written when the value actually differs.
                    if ((am >= 0) && (ac.revengeIfBlocked != am))
                    {
                        ac.revengeIfBlocked = am;
                    }
                }
                omoi = omoi + "AutoBlock: " + ac.revengeIfBlocked + " (" + ev2.Select2 + ")" + KjString.CrLf;
                if (!String.IsNullOrEmpty(ev2.Select1))
                {
                    {
                        // tl starts at 8000, and whatever tl holds after the strict conversion is
                        // stored, so that preset is what gets kept if the conversion leaves it
                        // unchanged.
                        int tl = 8000;
                        KjString.convertToInt32_strict(ev2.Select1, ref tl);
                        ac.AutoMaintenance_addLimitPerUser = tl;
                    }
                    {
                        omoi = omoi + "Auto Maintenance Total Limit: " + ac.AutoMaintenance_addLimitPerUser + " [followings]" + KjString.CrLf;
                    }
                }
                if (!String.IsNullOrEmpty(ev2.Select3))
                {
                    // dl starts at -1, and whatever dl holds after the strict conversion is stored
                    // as the daily limit.
                    int dl = -1;
                    KjString.convertToInt32_strict(ev2.Select3, ref dl);
                    ac.AutoMaintenance_addLimitPerDay = dl;
                    omoi = omoi + "Auto Maintenance Day Limit: " + ac.AutoMaintenance_addLimitPerDay + " [followings/day]" + KjString.CrLf;
                }
                // The target list path is reported only while the file still exists.
                if (KjFile.Exists(ac.AutoMaintenance_TargetList))
                {
                    omoi = omoi + KjString.CrLf + "Auto Maintenance follow list: " + ac.AutoMaintenance_TargetList + KjString.CrLf;
                }
                _f1.showUserMessage_cft(omoi, ac.LongName + ": Auto Maintenance Add Limit: " + ac.AutoMaintenance_addLimitPerUser, false);
                log(MethodName + KjString.str_End);
            }
            catch (Exception e)
            {
                eLog(MethodName + e.ToString());
            }

        }

        /// <summary>
        /// Reads the long name chosen earlier and asks the main form to open the main
        /// auto-maintenance settings dialog for it.
        /// </summary>
        private void autoMaintenance_OnOff_th(object[] prms)
        {
            try
            {
                InputEndEventArgs e = prms[0] as InputEndEventArgs;
                string s1 = e.Select1;
                _f1.execDlg_p2(new twGirlsForm.DLG_p2(autoMaintenanceSettingDialog), s1, null);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Builds the form for the auto-maintenance mode (field 1), the hours since following
        /// (field 2) and a screen-name list file (field 3), marking the current choices with
        /// "$$SELECTED:".
        /// </summary>
        private void autoMaintenanceSettingDialog(object o_longName, object _dummy)
        {
            string MethodName = "[autoMaintenanceSettingDialog]";
            try
            {
                log(MethodName + KjString.str_Enter);
                string longName = o_longName as string;
                AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(longName);
                if (ac == null)
                {
                    return;
                }
                // AutoMaintenance encodes the mode: 0 or more is Remove & Refollow with that many
                // hours, -1 is refollow only, and any other value is shown and treated as -2, not
                // used.
                int au_mode = ac.AutoMaintenance;
                string guide = "オートメンテナンス設定  (現在のMODE: ";
                if (au_mode >= 0)
                {
                    guide += "Remove & Refollow)";
                }
                else if (au_mode == -1)
                {
                    guide += "Refollow)";
                }
                else
                {
                    au_mode = -2;
                    guide += "NotUse)";
                }
                KjInputForm ef = new KjInputForm(_f1.Left + 10, _f1.Top + 10, guide,
                    "AutoMaintenance: " + longName,
                    _f1.Env);
                StringUtil SL = new StringUtil();
                {
                    string guide_tmp;
                    // Exactly one of the three mode entries gets the "$$SELECTED:" prefix, chosen
                    // from the normalised mode.
                    if (au_mode == -2)
                    {
                        guide_tmp = "$$SELECTED:";
                    }
                    else
                    {
                        guide_tmp = "";
                    }
                    SL.add(guide_tmp + "NotUse: 使用しない");
                    if (au_mode == -1)
                    {
                        guide_tmp = "$$SELECTED:";
                    }
                    else
                    {
                        guide_tmp = "";
                    }
                    // The entry is spelled "Refolow:", and autoMaintenanceSettingDialogEv matches
                    // this same spelling, so both must change together.
                    SL.add(guide_tmp + "Refolow: リフォローのみ");
                    if (au_mode >= 0)
                    {
                        guide_tmp = "$$SELECTED:";
                    }
                    else
                    {
                        guide_tmp = "";
                    }
                    SL.add(guide_tmp + "Remove & Refollow: OneWay削除とリフォロー");
                }
                ef.set_selectList(1, ref SL, "Mode: オートメンテナンスモード", true);
                // These rules, keyed on the prefix of the selected mode text, switch the
                // visibility of fields 2 and 3: off for NotUse and Refolow, on for Remove &
                // Refollow.
                ef.add_onChageAction(1,"^s:", "NotUse:", 2, "vis:off");
                ef.add_onChageAction(1,"^s:", "NotUse:", 3, "vis:off/");
                ef.add_onChageAction(1,"^s:", "Refolow:", 2, "vis:off");
                ef.add_onChageAction(1,"^s:", "Refolow:", 3, "vis:off/");
                ef.add_onChageAction(1,"^s:", "Remove & Refollow:", 2, "vis:on");
                ef.add_onChageAction(1,"^s:", "Remove & Refollow:", 3, "vis:on/");
                StringUtil SL2 = new StringUtil();
                // When a removal mode is already set, its hour value is listed first.
                if (au_mode >= 0)
                {
                    SL2.add(au_mode + " (" + au_mode + "時間、現在値)");
                }
                // The short waits of 0 to 72 hours are offered only to accounts with their own
                // client keys.
                if (ac.hasOriginalClientKeys())
                {
                    SL2.add("0 (絞り込み無し)");
                    SL2.add("24 (１日経過)");
                    SL2.add("48 (２日経過)");
                    SL2.add("72 (３日経過)");
                }
                {
                    // 96 hours is preselected when no hour value is currently set, so it becomes
                    // the default for turning removal on.
                    if (au_mode >= 0)
                    {
                        SL2.add("96 (４日経過)");
                    }
                    else
                    {
                        SL2.add("$$SELECTED:96 (４日経過)");
                    }
                }
                SL2.add("120 (５日経過)");
                SL2.add("144 (６日経過)");
                SL2.add("168 (７日経過)");
                SL2.add("192 (８日経過)");
                SL2.add("216 (９日経過)");
                SL2.add("240 (10日経過)");
                SL2.add("360 (15日経過)");
                SL2.add("480 (20日経過)");
                SL2.add("600 (25日経過)");
                SL2.add("720 (30日経過)");
                ef.set_selectList(2, ref SL2, "Elapsed Time: フォローからの経過時間 (hour)", false);
                // Spaces, CR/LF, colons and parentheses are set as trim and tail characters for
                // field 2, the characters that surround the number in entries such as "48 (２日経過)".
                ef.P_TrimChars[2] = KjString.SpCrLfString + ":()";
                ef.P_TailChars[2] = KjString.SpCrLfString + ":()";
                ef.P_AsciiMode[2] = "";
                // The accepted range is 0 to 72000 hours.
                ef.set_intRange(2, 0, 72000);
                ef.set_ImeMode(2, ImeMode.Off);
                StringUtil SL3 = new StringUtil();
                {
                    // An existing target list is offered first, then a blank entry, a note entry,
                    // and any paths saved under the follow.add_by_listfile registry key.
                    string tl = ac.AutoMaintenance_TargetList;
                    if (KjFile.Exists(tl))
                    {
                        SL3.add(tl);
                    }
                    SL3.add("");
                    SL3.add("(「アカウント引越し」でのみ使用します。それ以外は空白を指定します。)");
                    StringUtil SL2X = _f1.Env.Reg.getValues("follow.add_by_listfile");
                    if (SL2X != null)
                    {
                        SL3.moveFrom(SL2X);
                    }
                }
                ef.set_selectList(3, ref SL3, "ScreenName List: ユーザー名リスト (新規追加用) ※不要なら省略", false);
                ef.set_browseMode(3, 'f', KjDir.DesktopDirectory);
                ef.set_fileFilter(3, "ユーザー名リスト", "txt,text");
                ef.set_fileFilter(3, "All files", "*");
                // Field 3 is checked for an existing file and flagged mandatory, and field 3 is
                // also the Obligatory value set below.
                ef.P_CheckMode[3] = KjInputForm.CheckFlags.F_Exist | KjInputForm.CheckFlags.I_mandatory;
                KjInputForm.InputEndEventHandler ev = new KjInputForm.InputEndEventHandler(autoMaintenanceSettingDialogEv);
                ef.addEv_OnInputEnd(ev);
                ef.Obligatory = 3;
                ef.TopLevel = true;
                ef.UserStr0 = longName;
                ef.Show(_f1);
                log(MethodName + KjString.str_End);
            }
            catch (Exception e)
            {
                eLog(MethodName + e.ToString());
            }

        }
        /// <summary>
        /// Applies the main settings form: the mode and hours to AutoMaintenance, the list file to
        /// AutoMaintenance_TargetList, and shows the result directly.
        /// </summary>
        private void autoMaintenanceSettingDialogEv(object s, InputEndEventArgs ev2)
        {
            string MethodName = "[autoMaintenanceSettingDialogEv]";
            try
            {
                log(MethodName + KjString.str_Enter);
                if (!ev2.result)
                {
                    return;
                }
                string longName = ev2.UserStr0;
                AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(longName);
                if (ac == null)
                {
                    return;
                }
                // au_mode stays at -2 unless the removal branch parses field 2, so the unfollow
                // explanation below appears only for Remove & Refollow.
                int au_mode = -2;
                if (ev2.Select1.StartsWith("NotUse:", StringComparison.Ordinal))
                {
                    ac.AutoMaintenance = -2;
                }
                else if (ev2.Select1.StartsWith("Refolow:", StringComparison.Ordinal))
                {
                    ac.AutoMaintenance = -1;
                }
                else
                {
                    // A text that does not parse, or a negative value, leaves AutoMaintenance
                    // unchanged even though Remove & Refollow was chosen; 96 is stored as 96
                    // hours.
                    if (KjString.convToInteger32(ev2.Select2, ref au_mode))
                    {
                        if (au_mode >= 0)
                        {
                            ac.AutoMaintenance = au_mode;
                        }
                    }
                }
                // An existing file replaces the list and an empty field clears it; a non-empty
                // path to a missing file leaves the old setting in place.
                if (KjFile.Exists(ev2.Select3))
                {
                    ac.AutoMaintenance_TargetList = ev2.Select3;
                }
                else if (String.IsNullOrEmpty(ev2.Select3))
                {
                    ac.AutoMaintenance_TargetList = null;
                }
                string omoi = "【" + ac.LongName + "】AutoMaintenance Settings" + KjString.CrLf + "Mode: " + ev2.Select1 + KjString.CrLf;
                if (au_mode >= 0)
                {
                    // For 96 hours the text says users followed at least 96 hours ago who do not
                    // follow back will be unfollowed.
                    omoi = omoi + KjString.CrLf + ac.LongName + " がfollowしてから" + au_mode + "時間経過しているユーザーで、" + ac.LongName + " をfollowしていないユーザーはfollowを解除します。" + KjString.CrLf;
                }
                if (ac.AutoMaintenance_TargetList != null)
                {
                    omoi = omoi + KjString.CrLf + "ScreenName List (アカウント引越し): " + ac.AutoMaintenance_TargetList + KjString.CrLf;
                }
                _f1.showUserMessage_direct(omoi, longName + ": Changed AutoMaintenance Settings, " + ev2.Select1, false);
                log(MethodName + KjString.str_End);
            }
            catch (Exception e)
            {
                eLog(MethodName + e.ToString());
            }

        }
        /// <summary>
        /// Starts an auto-maintenance run for all accounts from the menu.
        /// </summary>
        public void AutoMaintenance_launch()
        {
            try
            {
                // Run is disabled and Stop enabled before the control thread starts, so a second
                // run cannot be launched from the menu while this one is starting.
                _f1.実行RunToolStripMenuItem.Enabled = false;
                _f1.中断StopToolStripMenuItem.Enabled = true;

                //================================================================
                //// Maintenance Control Thread 
                //================================================================
                Threader th = new Threader(autoMaintenanceWork_th, "");
                th.priority = -2;
                th.go();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Control thread: gathers every account name, spreads the names round-robin over at most
        /// WORKER_THREAD_DEFAULT lists, resets the shared run counters and starts one
        /// autoMaintenanceWork2_th per list.
        /// </summary>
        private void autoMaintenanceWork_th(object[] prms)
        {
            string MethodName = "[autoMaintenanceWork_th]";
            try
            {
                log(MethodName + KjString.str_Enter);
                //===============================================================
                /// Get Account List
                //===============================================================
                StringUtil ac = _f1.MyAccounts.get_MyLongnameList();
                // A null list becomes an empty one so collectAccountInfo always gets an object it
                // can fill through ref.
                if (ac == null)
                {
                    ac = new StringUtil();
                }
                powerRetweet.collectAccountInfo(_f1, ref ac);
                //===============================================================

                //===============================================================
                /// Check
                //===============================================================
                if (ac == null || ac.Length < 1)
                {
                    _f1.showUserMessage_cft("?アカウントが登録されていません。", "Account Error", true);
                    return;
                }
                //===============================================================


                //****************************************************************
                /// Account List to Worker's List (Thread Distribution)
                //****************************************************************

                //================================================================
                /// Make Dest List
                //================================================================
                int sux_size = ac.Length;
                // The number of workers is the smaller of the account count and
                // WORKER_THREAD_DEFAULT, so no worker list is left empty.
                if (sux_size > WORKER_THREAD_DEFAULT)
                {
                    sux_size = WORKER_THREAD_DEFAULT;
                }
                StringUtil[] sux = new StringUtil[sux_size];
                for (int i = 0; i < sux.Length; i++)
                    {
                    sux[i] = new StringUtil();
                }
                //================================================================

                //================================================================
                /// 配分ループ
                //================================================================
                int position = 0;
                // The loop only ends when getTop returns null, so it depends on getTop(true) using
                // up the list as it goes.
                for (; ; )
                {
                    // 作業リストから取り出し
                    string one = ac.getTop(true);
                    if (one == null)
                    {
                        break;
                    }
                    // 配分先リストに追加
                    int i2 = position % sux.Length;
                    // position % sux.Length deals names in turn; with 5 accounts and 2 workers,
                    // sux[0] gets the 1st, 3rd and 5th and sux[1] the 2nd and 4th.
                    sux[i2].add(one);
                    log(MethodName + " sux[" + i2 + "].add(" + one + ");");
                    // 次へ
                    position = position + 1;
                }
                //================================================================
                //****************************************************************
                /// List Distribution completed  
                //****************************************************************
                //====================================================
                /// Thread Count Control
                //====================================================
                this.autoMaintenanceThreadCount_all = sux.Length;
                // The total is set to the number of lists, the finished counter is reset to 0 and
                // the interrupt flag is cleared, all before any worker starts.
                autoMaintenanceThreadCount_end.Value = 0;
                autoMaintenance_interrupt = false;
                //====================================================
                /// Thread Launch
                //====================================================
                for (int i = 0; i < sux.Length; i++)
                {
                    // The length check skips empty lists; with the worker count capped at the
                    // account count, every list receives at least one name.
                    if (sux[i].Length > 0)
                    {
                        log(MethodName + " Starting thread for sux[" + i + "] ...");
                        // Each worker gets its own list and its index in sux.
                        Threader th = new Threader(autoMaintenanceWork2_th, new object[] { sux[i], i });
                        th.priority = -2;
                        th.go();
                    }
                }
                log(MethodName + KjString.str_End);
            }
            catch (Exception e)
            {
                eLog(MethodName + e.ToString());
            }
        }
    }
}
