/*
 * Routes a choice from the account-settings menu to a background worker, and runs the dialogs that
 * change the login password, the name, location and URL, the profile image and the description.
 * accountSettingDialogEv records the chosen account and option in shared fields, matches Select2
 * against known prefixes, and starts exactly one Threader worker with the event as its argument.
 * The password, name and image options each take three hops: a worker that pauses and passes a
 * dialog builder to _f1.execDlg_p2, the builder that fills a KjInputForm and shows it, and an
 * input-end handler. That handler either stores the value or starts another worker to send it. The
 * account name travels in UserStr0 and is looked up again in _f1.MyAccounts at each hop, so an
 * account removed in between is silently skipped.
 */
using KjFormClassNs;
using TorveNix;
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;

namespace twitteryGirls
{
    public partial class accountSettings
    {
        /// <summary>
        /// Only a confirmed input (result exactly true) does anything. Select1 carries the account,
        /// Select2 the option text. The branches are tested in order and the first StartsWith match
        /// wins, so an option whose prefix starts with an earlier one's prefix would be taken by
        /// the earlier branch. Each branch starts a worker and returns, and the handler's own
        /// thread never waits for the work. Text matching no prefix is only logged as an error.
        /// </summary>
        private void accountSettingDialogEv(object s, InputEndEventArgs ev1)
        {
            string t1 = "[accountSettingDialogEv]";

            try
            {
                log(t1 + KjString.str_Enter + ", " + ev1.Select2);

                // _selected_account and _selected_option2 are left untouched when the input was
                // not confirmed.
                if (ev1.result != true)
                {
                    return;
                }
                // _selected_account is set before any worker starts, so workers started here can
                // read it.
                _selected_account = ev1.Select1;

                //--------
                while (string.IsNullOrEmpty(ev1.Select2) == false)
                {
                    // The while runs at most once, and break is used as an early exit. When
                    // Select2 has no ':' or sb2.NOZLS is true after taking the former part,
                    // _selected_option2 keeps whatever value it had before.
                    KjString sb2 = new KjString(ev1.Select2);
                    if (sb2.Divide(":", null) == false)
                    {
                        break;
                    }
                    sb2.useFormer();
                    if (sb2.NOZLS == true)
                    {
                        break;
                    }
                    // The colon is put back, so for "Interval: 60" the stored value is
                    // "Interval:". That has the same shape as the prefixes tested below.
                    _selected_option2 = sb2.String + ":";
                    break;
                }
                //--------

                if (ev1.Select2.StartsWith("Interval:", StringComparison.Ordinal) == true)
                {
                    // Every worker gets the event args as prms[0] and is given priority -1 before
                    // go(), the same on all branches.
                    Threader th1 = new Threader(setIntervalDialog_th, new object[] { ev1 });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith(SL_Tab, StringComparison.Ordinal) == true)
                {
                    Threader th1 = new Threader(setAccountTabDialog_th, new object[] { ev1 });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith(SL_follow, StringComparison.Ordinal) == true)
                {
                    Threader th1 = new Threader(addFollow_th, new object[] { ev1 });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith(SL_remove, StringComparison.Ordinal) == true)
                {
                    Threader th1 = new Threader(removeFollow_th, new object[] { ev1 });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith(SL_remove2, StringComparison.Ordinal) == true)
                {
                    Threader th1 = new Threader(removeFollow2_th, new object[] { ev1 });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith("TL/MyTweetOnly:", StringComparison.Ordinal) == true)
                {
                    Threader th1 = new Threader(timeline_myTweetOnly_th, new object[] { ev1 });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith(SL_AutoM, StringComparison.Ordinal) == true)
                {
                    Threader th1 = new Threader(autoMaintenance_OnOff_th, new object[] { ev1 });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith(SL_AutoM2, StringComparison.Ordinal) == true)
                {
                    Threader th1 = new Threader(autoMaintenance2_th, new object[] { ev1 });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith(SL_fwdTime, StringComparison.Ordinal) == true)
                {
                    Threader th1 = new Threader(followedTimeInfo_dump_th, new object[] { ev1 });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith("Merge Time Info:", StringComparison.Ordinal) == true)
                {
                    Threader th1 = new Threader(merge_followedTimeInfo_th, new object[] { ev1 });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith(SL_followNgList, StringComparison.Ordinal) == true)
                {
                    Threader th1 = new Threader(followNgListMaintenance_th, new object[] { ev1 });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith(SL_TwMacro, StringComparison.Ordinal) == true)
                {
                    Threader th1 = new Threader(TwMacro_th, new object[] { ev1 });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith(SL_svcKey, StringComparison.Ordinal) == true)
                {
                    Threader th1 = new Threader(changeSvcAppKey_th, new object[] { ev1 });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith(SL_FtpKey, StringComparison.Ordinal) == true)
                {
                    Threader th1 = new Threader(ftpSettings_th, new object[] { ev1 });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith(SL_Uploader, StringComparison.Ordinal) == true)
                {
                    Threader th1 = new Threader(setDefaultUploader_th, new object[] { ev1 });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith("Add follows:", StringComparison.Ordinal) == true)
                {
                    Threader th1 = new Threader(launch_addFollowsByListfileDialog_th, new object[] { ev1 });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith("ReFollow:", StringComparison.Ordinal) == true)
                {
                    Threader th1 = new Threader(refollow_showOptionPage_th, new object[] { ev1 });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith(SL_removeOneway, StringComparison.Ordinal) == true)
                {
                    Threader th1 = new Threader(removeOneway_th, new object[] { ev1 });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith(SL_block, StringComparison.Ordinal) == true)
                {
                    Threader th1 = new Threader(blockUser_th, new object[] { ev1 });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith(SL_unblock, StringComparison.Ordinal) == true)
                {
                    Threader th1 = new Threader(unblock_th, new object[] { ev1 });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith(SL_reportSpam, StringComparison.Ordinal) == true)
                {
                    Threader th1 = new Threader(reportSpam_th, new object[] { ev1 });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith("Reset TL:", StringComparison.Ordinal) == true)
                {
                    Threader th1 = new Threader(resetTimelinePointer_th, new object[] { ev1 });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith("Revoke:", StringComparison.Ordinal) == true)
                {
                    Threader th1 = new Threader(revokeMyAccount_th, new object[] { ev1 });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith("My Tweets:", StringComparison.Ordinal) == true)
                {
                    Threader th1 = new Threader(getMyTweets_th, new object[] { ev1 });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith(SL_showFollowers, StringComparison.Ordinal) == true)
                {
                    // The followers, send-DM and followings options all go to showFollowInfo_th
                    // with a null second argument. Only send-DM passes true as the third, so
                    // followers and followings can be told apart only through ev1.Select2.
                    Threader th1 = new Threader(showFollowInfo_th, new object[] { ev1, null, false });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith(SL_sendDM, StringComparison.Ordinal) == true)
                {
                    Threader th1 = new Threader(showFollowInfo_th, new object[] { ev1, null, true });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith(SL_showFollowings, StringComparison.Ordinal) == true)
                {
                    Threader th1 = new Threader(showFollowInfo_th, new object[] { ev1, null, false });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith(SL_followerList, StringComparison.Ordinal) == true)
                {
                    // The follower-list export gets ev1 plus a false flag as its second argument.
                    Threader th1 = new Threader(createFollowersListTextfile_th, new object[] { ev1, false });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith("Change Passw:", StringComparison.Ordinal) == true)
                {
                    Threader th1 = new Threader(changeWebloginPassw_th, new object[] { ev1 });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith(SL_changeAppKeys, StringComparison.Ordinal) == true)
                {
                    Threader th1 = new Threader(changeAppKeys_th, new object[] { ev1 });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith("Change Name:", StringComparison.Ordinal) == true)
                {
                    Threader th1 = new Threader(entry_changeName_th, new object[] { ev1 });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith(SL_editDescr, StringComparison.Ordinal) == true)
                {
                    Threader th1 = new Threader(entry_editDescription_th, new object[] { ev1 });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith(SL_profImage, StringComparison.Ordinal) == true)
                {
                    Threader th1 = new Threader(entry_uploadProfileImage_th, new object[] { ev1 });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith("Friend Req:", StringComparison.Ordinal) == true)
                {
                    Threader th1 = new Threader(launchFriendRequestsAcceptDialog_th, new object[] { ev1 });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith("Deny Friend Req:", StringComparison.Ordinal) == true)
                {
                    Threader th1 = new Threader(launchFriendRequestsDenyDialog_th, new object[] { ev1 });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else if (ev1.Select2.StartsWith(SL_dumpAccountList, StringComparison.Ordinal) == true)
                {
                    Threader th1 = new Threader(dumpMyAccount_th, new object[] { ev1 });
                    th1.priority = -1;
                    th1.go();
                    return;
                }
                else log(t1 + KjString.str_End + " (ERROR!)");
            }
            catch (Exception ex1)
            {
                // In debug mode the exception is also shown in a message box owned by the form.
                // eLog records it in every case.
                if (twGirlsForm.DebugNow == true)
                {
                    MessageBox.Show(_f1, t1 + ex1.ToString());
                }

                eLog(t1 + ex1.ToString());
            }
        }

        /// <summary>
        /// Waits 50 ms, then asks a new webLogin bound to the form to run the accept dialog for the
        /// account in Select1. A reply beginning with NG_PREFIX is an error, and its text after the
        /// prefix is shown in a popup with 30 and display mode 5 passed through. Any exception is
        /// swallowed without logging.
        /// </summary>
        private void launchFriendRequestsAcceptDialog_th(object[] prms)
        {
            string t1 = "[launchFriendRequestsAcceptDialog_th]";

            try
            {
                Thread.Sleep(50);
                InputEndEventArgs ev1 = prms[0] as InputEndEventArgs;

                webLogin q1 = new webLogin(_f1);

                // In debug mode the raw reply is logged whether it reports success or failure.
                string r1 = q1.showFriendRequestsAcceptDialog_cft(ev1.Select1);
                if (twGirlsForm.DebugNow == true)
                {
                    log(t1 + " showFriendRequests_cft() returned " + r1);
                }

                if (r1.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) == true)
                {
                    // Only the part after the prefix is shown. For a reply "NG_PREFIX + timeout",
                    // the popup shows "timeout".
                    r1 = r1.Substring(KjString.NG_PREFIX.Length);
                    PopupMessage.execBy_DLG(_f1, r1, 30, (PopupMessage.DispMode)5, _f1.Env);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same steps as the accept variant. Only the webLogin call and the log label differ, and
        /// errors are likewise stripped of NG_PREFIX and shown in a popup.
        /// </summary>
        private void launchFriendRequestsDenyDialog_th(object[] prms)
        {
            string t1 = "[launchFriendRequestsDenyDialog_th]";

            try
            {
                Thread.Sleep(50);
                InputEndEventArgs ev1 = prms[0] as InputEndEventArgs;
                webLogin q1 = new webLogin(_f1);
                string r1 = q1.showFriendRequestsDenyDialog_cft(ev1.Select1);
                if (twGirlsForm.DebugNow == true)
                {
                    log(t1 + " showFriendRequestsDenyDialog_cft() returned " + r1);
                }

                if (r1.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) == true)
                {
                    r1 = r1.Substring(KjString.NG_PREFIX.Length);
                    PopupMessage.execBy_DLG(_f1, r1, 30, (PopupMessage.DispMode)5, _f1.Env);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does not build the dialog on this worker. It passes dlg_changeWebloginPasswDialog to
        /// _f1.execDlg_p2 with the menu event as the first argument and null as the unused second.
        /// </summary>
        private void changeWebloginPassw_th(object[] prms)
        {
            try
            {
                Thread.Sleep(100);     // 作動に, 少し時間が必要である...
                _f1.execDlg_p2(new twGirlsForm.DLG_p2(dlg_changeWebloginPasswDialog), prms[0], null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a one-field input for the password used when logging in from a web browser. The
        /// selection list is empty, so nothing is pre-filled. The account name is kept in UserStr0,
        /// because changeWebloginPasswDialogEv receives only the finished event and needs it to
        /// find the account.
        /// </summary>
        private void dlg_changeWebloginPasswDialog(object _ev, object _dummy)
        {
            string t1 = "[dlg_changeWebloginPasswDialog]";

            try
            {
                log(t1 + KjString.str_Enter);

                InputEndEventArgs prm = _ev as InputEndEventArgs;
                string acct = prm.Select1;

                KjInputForm dlg120 = new KjInputForm
                    (
                      _f1.Left - 10, _f1.Top - 10,
                      "アカウント「" + acct + "」の、Webブラウザからログインするときのパスワードの登録を変更します。",
                      "Change Login Password: " + acct, _f1.Env
                    );
                StringUtil sblist = new StringUtil();

                dlg120.set_selectList(1, ref sblist, "Passw: ログインパスワード", false);
                // IME is switched off for field 1, and passwMode 1 is set on the form, as suits
                // entering a password. Obligatory is set to 1.
                dlg120.set_ImeMode(1, ImeMode.Off);
                dlg120.passwMode = 1;
                KjInputForm.InputEndEventHandler g1 = new KjInputForm.InputEndEventHandler(changeWebloginPasswDialogEv);
                dlg120.addEv_OnInputEnd(g1);
                dlg120.Obligatory = 1;
                dlg120.TopLevel = true;
                dlg120.UserStr0 = acct;
                dlg120.Show(_f1);

                log(t1 + KjString.str_End);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stores the entered password (Select1) into the account container's Wssap property.
        /// Nothing is sent over the network here. An unconfirmed input or an unknown account ends
        /// the handler without any message.
        /// </summary>
        private void changeWebloginPasswDialogEv(object s, InputEndEventArgs ev2)
        {
            string t1 = "[changeWebloginPasswDialogEv]";

            try
            {
                log(t1 + KjString.str_Enter);
                if (ev2.result != true) return;

                // The account is found again by name, so if it was removed while the dialog was
                // open the value is dropped.
                AccountContainer x9 = _f1.MyAccounts.get_AccountContainer_alt(ev2.UserStr0, false);
                if (x9 == null)
                {
                    return;
                }
                x9.Wssap = ev2.Select1;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same handoff as the password entry: a short pause on this worker, then execDlg_p2 with
        /// the menu event and null.
        /// </summary>
        private void entry_changeName_th(object[] prms)
        {
            try
            {
                Thread.Sleep(100);     // 作動に, 少し時間が必要である...
                _f1.execDlg_p2(new twGirlsForm.DLG_p2(dlg_changeNameDialog), prms[0], null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a three-field dialog for name, location and URL. Each field is editable and
        /// offers candidate values. An unregistered account gets a message box and no dialog. The
        /// current profile is read through twUsersShow for the account's screen name. That object's
        /// xml_Location and xml_UserUrl supply the first candidate of fields 2 and 3, and it rides
        /// along on UserObj.
        /// </summary>
        private void dlg_changeNameDialog(object _ev, object _dummy)
        {
            string t1 = "[dlg_changeNameDialog]";

            try
            {
                log(t1 + KjString.str_Enter);

                InputEndEventArgs prm = _ev as InputEndEventArgs;
                string acct = prm.Select1;

                AccountContainer x9 = _f1.MyAccounts.get_AccountContainer_alt(acct, false);
                if (x9 == null)
                {
                    MessageBox.Show(_f1, "アカウント「" + acct + "」の登録はありません。");
                    return;
                }

                twUsersShow X61 = new twUsersShow(_f1, x9.ScreenName);

                KjInputForm dlg120 = new KjInputForm
                    (
                      _f1.Left - 10, _f1.Top - 10,
                      "アカウント「" + x9.LongName + "」の、名前を変更します (@" + x9.ScreenName + " のScreen Nameではありません)。",
                      "Change Name: " + prm.Select1, _f1.Env
                    );

                {
                    StringUtil sblist = new StringUtil();

                    // First name candidate: the account string cut before a '(' found by
                    // DivideRev. With no '(' the whole string is used, and it is added only when
                    // not empty.
                    KjString stw1 = new KjString(prm.Select1);
                    if (stw1.DivideRev("(", null) == true) stw1.useFormer();
                    if (stw1.not_NOZLS == true) sblist.add(stw1.String);

                    // A blank choice is always offered.
                    sblist.add("");
                    // The part of UserId before '@' is offered only when useFormer('@') succeeds
                    // and leaves a non-empty string.
                    KjString stw2 = new KjString(x9.UserId);
                    if
                        (
                          stw2.useFormer('@')
                          && stw2.NOZLS == false
                        )
                    {
                        sblist.add(stw2.String);
                    }
                    // Clipboard text is trimmed of spaces, CR/LF and LRM characters and offered as
                    // a name. Text longer than 16 characters keeps its first 16, so a 25-character
                    // clipboard gives a 16-character candidate. An empty clipboard adds nothing.
                    stw1 = KjFormCls.getClipboard(null);
                    stw1.Trim(null, KjString.SpCrLfLrmChars);
                    if (stw1.NOZLS == false)
                    {
                        if (stw1.Length > 16) stw1.substring(0, 16, true);
                        sblist.add(stw1.String);
                    }

                    // Fixed sample names are always appended after the computed candidates.
                    sblist.add("山田太郎");
                    sblist.add("アストラガルス地球双六");
                    sblist.add("ワタシ空想生命体");

                    dlg120.set_selectList(1, ref sblist, "Name: 名前", KjInputForm.SelectorType.Editable, 20);
                }

                {
                    StringUtil sblist = new StringUtil();

                    // The current location comes first, then a blank choice, then fixed place
                    // names.
                    sblist.add(X61.xml_Location);

                    sblist.add("");
                    sblist.add("千代田区");
                    sblist.add("新宿区");
                    sblist.add("渋谷区");
                    sblist.add("大阪府");
                    sblist.add("函館五稜郭");
                    sblist.add("尖閣諸島");
                    sblist.add("大工町寺町米町仏町");

                    dlg120.set_selectList(2, ref sblist, "Location: 場所 (不要なら省略)", KjInputForm.SelectorType.Editable, 30);
                }

                {
                    StringUtil sblist = new StringUtil();

                    sblist.add(X61.xml_UserUrl);

                    sblist.add("");
                    KjString stw1 = KjFormCls.getClipboard(null);
                    stw1.Trim(null, TorveNix.KjString.SpCrLfLrmChars);
                    if (stw1.NOZLS == false)
                    {
                        if (stw1.Length > 512) stw1.substring(0, 512, true);
                        if (stw1.StartsWith_igC("http://") == true)
                        {
                            sblist.add(stw1.String);
                        }
                        else if (stw1.StartsWith_igC("ttp://") == true)
                        {
                            sblist.add(stw1.String);
                        }
                    }
                    // A fixed help address is always the last URL candidate.
                    sblist.add("http://help.example/Help/wt_top.html");

                    dlg120.set_selectList(3, ref sblist, "URL: ホームページ、ブログなどのアドレス (不要なら省略)", KjInputForm.SelectorType.Editable, 2048);
                }

                KjInputForm.InputEndEventHandler g1 = new KjInputForm.InputEndEventHandler(changeNameDialogEv);
                dlg120.addEv_OnInputEnd(g1);
                dlg120.Obligatory = 1;
                dlg120.TopLevel = true;
                // UserStr0 carries the account name to changeNameDialogEv and changeNameNext_th,
                // which look the account up again.
                dlg120.UserStr0 = acct;
                dlg120.UserObj = X61;
                dlg120.Show(_f1);

                log(t1 + KjString.str_End);
            }
            catch
            {
            }
        }

        /// <summary>
        /// On confirmation the profile update is handed to a new Threader running
        /// changeNameNext_th. Unlike the menu branches, no priority is set on it. An unconfirmed
        /// dialog does nothing.
        /// </summary>
        private void changeNameDialogEv(object s, InputEndEventArgs ev2)
        {
            try
            {
                if (ev2.result != true) return;

                Threader th1 = new Threader(changeNameNext_th, new object[] { ev2 });
                th1.go();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fields are read in dialog order: Select1 is the name, Select2 the location, Select3 the
        /// URL. All three are passed to updateProfile_changeName as entered, empty ones included. A
        /// result starting with NG_PREFIX counts as failure and any other result as success. On
        /// success the local account list is renamed only after the remote change went through.
        /// </summary>
        private void changeNameNext_th(object[] prms)
        {
            try
            {
                Thread.Sleep(100);     // 作動に, 少し時間が必要である...

                InputEndEventArgs ev2 = prms[0] as InputEndEventArgs;

                string timNa = ev2.Select1;
                string timLo = ev2.Select2;
                string timUr = ev2.Select3;
                string acct = ev2.UserStr0;

                AccountContainer x9 = _f1.MyAccounts.get_AccountContainer_alt(acct, false);
                if (x9 == null)
                {
                    return;
                }

                string f2 = x9.updateProfile_changeName(timNa, timLo, timUr, null);
                // On failure the message names each non-empty field that was asked for. A name "X"
                // with a blank location and URL gives "【acct】 名前を「X」に、変更できません。", followed by two
                // CR/LFs and the error text.
                if (f2.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) == true)
                {
                    string msg1 = "【" + acct + "】 ";
                    if (string.IsNullOrEmpty(timNa) == false)
                    {
                        msg1 = msg1 + "名前を「" + timNa + "」に、";
                    }
                    if (string.IsNullOrEmpty(timLo) == false)
                    {
                        msg1 = msg1 + "場所を「" + timLo + "」に、";
                    }
                    if (string.IsNullOrEmpty(timUr) == false)
                    {
                        msg1 = msg1 + "URLを「" + timUr + "」に、";
                    }
                    msg1 = msg1 + "変更できません。" + TorveNix.KjString.CrLf + TorveNix.KjString.CrLf + f2;
                    _f1.showUserMessage_cft(msg1, acct + ": update_profile error", false);
                }
                else
                {
                    // The success notice passes null as the message body. Its title carries the
                    // account and the time string from convTicksToString(-1, "").
                    _f1.showUserMessage_cft
                        (
                          null,
                          acct + ": 'name' is changed (" + TorveNix.KjTime.convTicksToString(-1, "") + ")",
                          true
                        );

                    // Runs only on success, so the account list keeps the old name when the update
                    // fails.
                    _f1.MyAccounts.changeName(x9, timNa);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same handoff pattern as the name and password entries, here leading to the profile-image
        /// dialog.
        /// </summary>
        private void entry_uploadProfileImage_th(object[] prms)
        {
            try
            {
                Thread.Sleep(100);     // 作動に, 少し時間が必要である...
                _f1.execDlg_p2(new twGirlsForm.DLG_p2(dlg_uploadProfileImageDialog), prms[0], null);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Builds a single-field dialog for the image file path. Candidates are a blank choice and
        /// the clipboard text, the latter only when it names an existing file. A browse button for
        /// files starts in the user's Pictures folder. An unregistered account gets a message box
        /// instead.
        /// </summary>
        private void dlg_uploadProfileImageDialog(object _ev, object _dummy)
        {
            string t1 = "[dlg_uploadProfileImageDialog]";

            try
            {
                log(t1 + KjString.str_Enter);

                InputEndEventArgs prm = _ev as InputEndEventArgs;
                string acct = prm.Select1;

                AccountContainer x9 = _f1.MyAccounts.get_AccountContainer_alt(acct, false);
                if (x9 == null)
                {
                    MessageBox.Show(_f1, "アカウント「" + acct + "」の登録はありません。");
                    return;
                }

                KjInputForm dlg120 = new KjInputForm
                    (
                      _f1.Left - 10, _f1.Top - 10,
                      "アカウント「" + x9.LongName + "」の、プロファイル画像を変更します。",
                      "Upload Profile Image: " + prm.Select1, _f1.Env
                    );

                {
                    StringUtil sblist = new StringUtil();

                    KjString stw1 = new KjString(prm.Select1);

                    sblist.add("");
                    stw1 = KjFormCls.getClipboard(null);
                    stw1.Trim(null, KjString.SpCrLfLrmChars);
                    // Clipboard text that is not an existing file path is simply not offered.
                    if (KjFile.Exists(stw1.String, true) == true)
                    {
                        sblist.add(stw1.String);
                    }

                    dlg120.set_selectList(1, ref sblist, "ImageFile: プロフ画像 (↓ここにDrag&Drop可能)", KjInputForm.SelectorType.Editable, 2048);
                    dlg120.set_browseMode(1, 'f', KjDir.myPictures);
                }

                KjInputForm.InputEndEventHandler g1 = new KjInputForm.InputEndEventHandler(uploadProfileImageDialogEv);
                dlg120.addEv_OnInputEnd(g1);
                dlg120.Obligatory = 1;
                dlg120.TopLevel = true;
                dlg120.UserStr0 = prm.Select1;
                dlg120.Show(_f1);

                log(t1 + KjString.str_End);
            }
            catch
            {
            }
        }

        /// <summary>
        /// A confirmed dialog starts uploadProfileImage_th on a new Threader. An unconfirmed one is
        /// dropped.
        /// </summary>
        private void uploadProfileImageDialogEv(object s, InputEndEventArgs ev2)
        {
            try
            {
                if (ev2.result != true) return;

                Threader th1 = new Threader(uploadProfileImage_th, new object[] { ev2 });
                th1.go();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uploads the file named in Select1 for the account in UserStr0 through
        /// _f1.oAuthWebRequest_uploadProfileImage. A returned string starting with NG_PREFIX is
        /// shown as an error, with the file path and error text in the body and the error text in
        /// the title as well. Otherwise a success notice carrying the image path is shown. Unlike
        /// the other workers, an exception here is shown in a message box instead of being
        /// swallowed.
        /// </summary>
        private void uploadProfileImage_th(object[] prms)
        {
            try
            {
                Thread.Sleep(100);     // 作動に, 少し時間が必要である...

                InputEndEventArgs ev2 = prms[0] as InputEndEventArgs;

                string fnameImg = ev2.Select1;
                string acct = ev2.UserStr0;

                AccountContainer acctCon = _f1.MyAccounts.get_AccountContainer_alt(acct, false);
                if (acctCon == null)
                {
                    return;
                }
                {
                    int resultCode;
                    string errmsg1 = _f1.oAuthWebRequest_uploadProfileImage(acctCon, fnameImg, out resultCode);

                    if (errmsg1.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) == true)
                    {
                        string msg1 = "【" + acct + "】 ";
                        msg1 = msg1 + "プロフ画像を「" + fnameImg + "」に変更できません。"
                            + TorveNix.KjString.CrLf
                            + TorveNix.KjString.CrLf
                            + errmsg1;
                        _f1.showUserMessage_cft(msg1, acct + ": upload profile image error, " + errmsg1, false);
                    }
                    else
                    {
                        string msg1 = "【" + acct + "】 プロフ画像をアップロードしました。";
                        _f1.showUserMessage_cft
                            (
                              false,
                              msg1,
                              acct + ": profile image is changed (" + TorveNix.KjTime.convTicksToString(-1, "") + ")",
                              true,
                              fnameImg,
                              null, null
                            );
                    }
                }
            }
            catch (Exception ex1)
            {
                MessageBox.Show(ex1.ToString());
            }
        }


        /// <summary>
        /// Unlike the other entries, this worker reads the profile itself. It turns Select1 into a
        /// screen name with ScreenNameFilter.convToScrname and reads the current description
        /// through twUsersShow. That description is passed as the second argument of execDlg_p2, so
        /// changeDescriptionDialog receives both the menu event and the existing text.
        /// </summary>
        private void entry_editDescription_th(object[] prms)
        {
            try
            {
                Thread.Sleep(100);     // 作動に, 少し時間が必要である...

                InputEndEventArgs ev2 = prms[0] as InputEndEventArgs;
                string screen_name = ScreenNameFilter.convToScrname(ev2.Select1);
                twUsersShow X1 = new twUsersShow(_f1, screen_name);
                string descr1 = X1.xml_Description;
                _f1.execDlg_p2(new twGirlsForm.DLG_p2(changeDescriptionDialog), prms[0], descr1);
            }
            catch
            {
            }
        }
    }
}
