/*
 * Refreshes every registered account's cached followings and followers lists on several background
 * threads, and runs per-account dialogs for uploader application keys and FTP upload settings. For
 * the refresh, updateFollowInfoCache_th deals the accounts round-robin into WORKER_THREAD_DEFAULT
 * sets and starts one Threader per non-empty set. Each worker runs updateFollowInfoCacheWork2_th,
 * which drains its set through updateFollowInfoCache_cft, shows a result dialog and then posts
 * dlg_UpdateFollowInfoCacheEnd. That handler counts finished workers in
 * updateFollowInfoCache_thCount_end against updateFollowInfoCache_thCount_all. The static
 * updateFollowInfoCache_interrupt flag, set by updateFollowInfoCache_Stop, lets a run stop between
 * accounts. Every settings chain follows one order: a _th entry finds the account, the dialog is
 * built through execDlg_p2, the modeless KjInputForm's end event hands off to a new thread, and
 * that thread writes the values into the AccountContainer.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using TorveNix;
using KjFormClassNs;


namespace twitteryGirls
{
    public partial class accountSettings
    {
        // ***********************************************
        // サポートメソッド群ここから
        // ************************************************
        private void updateFollowInfoCache_th(object[] prms)
        {
            // Prefix that tags every log line written by this method.
            string log_pd = "[updateFollowInfoCache_th]";

            try
            {
                log(log_pd + KjString.str_Enter);

                string one_su;
                // prms[0] must be a boxed int. It is passed to every worker and in the end becomes
                // the argument of dlg_UpdateFollowInfoCacheEnd, which only casts it.
                int msgboxTime = (int)prms[0];

                // Obtain the accounts
                StringUtil sus = _f1.MyAccounts.get_MyLongnameList();
                // A null list is replaced with an empty one so that collectAccountInfo always
                // receives a StringUtil by ref.
                if (sus == null)
                {
                    sus = new StringUtil(null);
                }

                // Collect account info for all registerd account, just in case.
                powerRetweet.collectAccountInfo(_f1, ref sus);
                // collectAccountInfo takes sus by ref and may replace it, so null and emptiness
                // are checked again after the call.
                if (sus == null || sus.Length < 1)
                {
                    // Returns before the counters or the interrupt flag are touched, so they keep
                    // whatever values the last run left.
                    _f1.showUserMessage_cft("!「Witches Tweet」にアカウントが登録されていません。", "Account NotFound", true);
                    return;
                }

                // 始めた事だけ報告する / Say a few words to start loading
                if (sus.Length >= 3)
                {
                    // The progress notice is shown only for three or more accounts. Smaller runs
                    // report only at the end.
                    _f1.showUserMessage_cft(sus.Length + "件のアカウントについて、follow情報キャッシュの更新を行っています…",
                        "Updating Followers/Followings Cache Now...", false); // no-pin
                }

                // **********
                // サブスレッド(1)たちの数
                // Number of child threads.
                int thCount1 = WORKER_THREAD_DEFAULT;
                // One work set per worker slot. Every set starts empty so that the Length check
                // below can skip unused slots.
                StringUtil[] suxs = new StringUtil[thCount1];
                for (int i = 0; i < suxs.Length; i++) suxs[i] = new StringUtil(null);

                // サブスレッド(1)用の各々の作業集合に、アカウントを振り分ける
                // 複数のスレッドから同じWebサイトに同時アクセスしないように。
                // Distribute the account to several sets.
                // Do not make the same web site to access twice at the
                // same time.
                int distributor1 = 0;
                while (true)
                {
                    // The loop ends only when getTop returns null, so each call must take the
                    // entry off sus. After the loop sus is empty and every account sits in exactly
                    // one set.
                    one_su = sus.getTop(true);
                    if (one_su == null) break;

                    // Round-robin assignment. With 4 slots and 6 accounts, accounts 0 to 5 go to
                    // slots 0,1,2,3,0,1, so slots 0 and 1 hold two accounts and slots 2 and 3 hold
                    // one.
                    int slot = distributor1 % suxs.Length;
                    suxs[slot].add(one_su);

                    log(log_pd + " sux[" + slot + "].add(" + one_su + ");");
                    distributor1++;
                }
                // The total is the number of threads started below, one per non-empty slot.
                // dlg_UpdateFollowInfoCacheEnd compares its count against this value. The end
                // counter starts from 0 for this run.
                this.updateFollowInfoCache_thCount_all = Math.Min(distributor1, suxs.Length);
                this.updateFollowInfoCache_thCount_end.Value = 0;


                // 中断の初期化
                // Clear interruption flag.
                updateFollowInfoCache_interrupt = false;

                // サブスレッド(1)入口：updateFollowInfoCacheWork2_th()
                for (int i = 0; i < suxs.Length; ++i)
                {
                    // Slots that received no account get no thread.
                    if (suxs[i].Length <= 0) continue;

                    log(log_pd + " Starting thread for sux[" + i + "] ...");

                    // Each worker receives its own set, its slot index and msgboxTime, in the
                    // order that updateFollowInfoCacheWork2_th reads from prms.
                    Threader th = new Threader(
                        new Threader.X(updateFollowInfoCacheWork2_th),
                        new object[] { suxs[i], i, msgboxTime });
                    th.priority = -2;
                    th.go();
                }

                log(log_pd + KjString.str_End);
            }
            catch (System.Exception ex)
            {
                // Any exception is only logged. Depending on where it happened, some workers may
                // already be running.
                eLog(log_pd + ex.ToString());
            }
            return;
        }

        /// <summary>
        /// Worker body for one slot. It processes the whole set, then always shows a completion
        /// dialog and reports its end, whatever status code comes back.
        /// </summary>
        private void updateFollowInfoCacheWork2_th(object[] prms)
        {
            string log_pd = "[updateFollowInfoCacheWork2_th]";

            try
            {
                string one_su;
                // The slot index is used only in the log prefix and in the "[index/total]" part of
                // the dialog text.
                int suIdx = (int)prms[1];
                int msgboxTime = (int)prms[2];

                log_pd = log_pd + "[suIdx=" + suIdx + "]";
                log(log_pd + KjString.str_Enter + ", dummy=" + msgboxTime);

                StringUtil suList = prms[0] as StringUtil;

                // Logs the set's contents before updateFollowInfoCache_cft empties it.
                suList.dump(_log, log_pd);

                // 一覧表示を作成しながら、1-account単位に保存情報更新を取る。
                StringBuilder xlog = null;
                // xlog is passed as null on purpose. updateFollowInfoCache_cft allocates the
                // buffer and fills it with one report block per account.
                one_su = updateFollowInfoCache_cft(suList, ref xlog, msgboxTime);

                // The status code is only logged. The dialog below shows xlog's detail text
                // whether the code is OK or NG.
                log(log_pd + " updateFollowInfoCache_cft() returned " + one_su);

                // The message starts with the slot index over the slot total, so slot 1 of 4 shows
                // "[1/4]".
                KjMessageBox.execBy_DLG(_f1, _f1.Env,
                    "ok",
                    "Updating of Followings/Followers Status is Completed",
                    "[" + suIdx + "/" + updateFollowInfoCache_thCount_all + "] " +
                    "フォロー情報キャッシュの更新が完了しました。",
                    "Detail Info", xlog.ToString(),
                    null, (PopupMessage.DispMode)773, null);

                // Posts the end handler through execDlg_p1 with msgboxTime as its argument. Each
                // worker that reaches this line adds one to the end count.
                _f1.execDlg_p1(new twGirlsForm.DLG_p1(dlg_UpdateFollowInfoCacheEnd), msgboxTime);


                log(log_pd + KjString.str_End);
            }
            catch (System.Exception ex)
            {
                eLog(log_pd + ex.ToString());
                // Besides the log, the exception is shown in a message box while
                // twGirlsForm.DebugNow is set.
                if (twGirlsForm.DebugNow) MessageBox.Show(_f1, log_pd + ex.ToString());
            }

            return;
        }

        /// <summary>
        /// Runs once per finished worker. The last one restores the menu and resets the shared run
        /// state.
        /// </summary>
        private void dlg_UpdateFollowInfoCacheEnd(object _dummy)
        {
            try
            {
                // Only the cast is done. If the argument is not a boxed int, the cast throws and
                // the catch below shows the exception.
                int dummy = (int)_dummy;

                // Reads the count after this worker's increment. With a total of 4, the fourth
                // call reads 4 and takes the reset branch.
                int cur_thCount_end = updateFollowInfoCache_thCount_end.addAndRead(1);
                if (cur_thCount_end >= updateFollowInfoCache_thCount_all)
                {
                    _f1.Menu_UpdateFollowInfoCache_go_tsmi.Enabled = true;
                    _f1.Menu_UpdateFollowInfoCache_stop_tsmi.Enabled = false;
                    // -1 in both counters marks that no refresh is running.
                    // updateFollowInfoCache_th sets them again when the next run starts.
                    this.updateFollowInfoCache_thCount_end.Value = -1;
                    this.updateFollowInfoCache_thCount_all = -1;
                    // The interrupt flag is cleared so that a Stop pressed during this run does
                    // not carry over.
                    updateFollowInfoCache_interrupt = false;

                    _f1.showUserMessage_direct(
                        "フォロー情報キャッシュの更新が終了しました。",
                        "OK: Updating of Followers/Followings Status is Completed", false);
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
            return;
        }

        /// <summary>
        /// Only sets the shared static flag. Workers check it after finishing each account, so the
        /// account in progress still completes and the rest of its set is skipped.
        /// </summary>
        public static void updateFollowInfoCache_Stop()
        {
            updateFollowInfoCache_interrupt = true;
        }

        /// <summary>
        /// １つのアカウント分、フォロー情報キャッシュの更新を行う。
        /// Update Follow Info cache for 1-account.
        /// </summary>
        /// <param name="su">登録されているアカウント群 / Account list</param>
        /// <param name="xlog"></param>
        /// <returns>処理状態コード / Status code</returns>
        public string updateFollowInfoCache_cft(StringUtil su, ref StringBuilder xlog, int dummy)
        {
            try
            {
                // Allocates the report buffer when the caller passes null, so the caller always
                // gets a usable StringBuilder back on the normal path.
                if (xlog == null)
                {
                    xlog = new StringBuilder();
                }

                // An empty or null set returns an NG code at once and leaves the report empty.
                if (su == null || su.Length < 1)
                {
                    return KjString.NG_PREFIX + "NoAccounts";
                }

                string longName, errMsg;
                twUsersShow xml_obj;

                while (true)
                {
                    // 「絞る」ように集中的に処理したい。
                    longName = su.getTop(true);
                    // Accounts are taken off the set one at a time until it is empty or the
                    // interrupt flag stops the loop.
                    if (longName == null) break;

                    xlog.Append(longName + ":" + KjString.CrLf);

                    xml_obj = null;

                    // An unknown long name is recorded as an error and the loop moves on to the
                    // next account.
                    AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(longName);
                    if (ac == null)
                    {
                        xlog.Append(" result: Error, No Account" + KjString.CrLf);
                    }
                    else
                    {
                        xlog.Append(" followings: ");
                        // 3attempts at max
                        Hashtable xml_ht = null;
                        // lastCheck: -1 means all three attempts failed the difference check, 0
                        // means the phase stopped on an error or an empty result, and 1 means the
                        // result was accepted.
                        int lastCheck = -1;
                        for (int i = 0; i < 3; ++i)
                        {
                            // The third argument true selects followings. The same call with false
                            // fetches followers in the second phase.
                            errMsg = get_followInfo(longName, ac.ScreenName,
                                true, ref xml_obj, 0, out xml_ht, true, 100);

                            // An NG status code stops this phase at once. A server-side error is
                            // not retried, only a result with too large a difference is.
                            if (errMsg.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                            {
                                xlog.Append(errMsg);
                                lastCheck = 0;
                                break;
                            }

                            // An empty or missing table counts as success and is reported as
                            // having no followings.
                            if (xml_ht == null || xml_ht.Count < 1)
                            {
                                xlog.Append("OK (No followings)");
                                lastCheck = 0;
                                break;
                            }

                            // isAllowableDifference checks the fetched table against xml_obj. If
                            // the check fails, the fetch is repeated, up to three times in all.
                            if (isAllowableDifference(true, xml_obj, xml_ht))
                            {
                                xlog.Append("OK (got " + xml_ht.Count + " followings)");
                                lastCheck = 1;
                                break;
                            }
                        }

                        // Reached only after three attempts that each returned a non-empty table
                        // that failed the difference check.
                        if (lastCheck < 0)
                        {
                            int difCount;
                            // A negative friends count in the profile data is reported as a server
                            // error instead of a difference.
                            difCount = xml_obj.xml_FriendsCount;

                            if (difCount < 0)
                            {
                                xlog.Append("NG (Server Error)");
                            }
                            else
                            {
                                // Absolute difference between the profile count and the fetched
                                // count. A profile count of 120 with 100 fetched gives 20, and
                                // with 130 fetched gives -10, which is flipped to 10.
                                difCount = difCount - xml_ht.Count;
                                if (difCount < 0) difCount = -difCount;
                                xlog.Append("NG (too much difference, " + difCount + ")");
                            }
                        }
                        xlog.Append(KjString.CrLf);

                        // **********
                        xlog.Append(" followers: ");
                        // 3attempts at max
                        xml_ht = null;
                        lastCheck = -1;
                        for (int i = 0; i < 3; ++i)
                        {
                            // false selects followers. The retry, error and empty rules are the
                            // same as in the followings phase.
                            errMsg = get_followInfo(longName, ac.ScreenName,
                                false, ref xml_obj, 0, out xml_ht, true, 100);

                            if (errMsg.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                            {
                                xlog.Append(errMsg);
                                lastCheck = 0;
                                break;
                            }

                            if (xml_ht == null || xml_ht.Count < 1)
                            {
                                xlog.Append("OK (No followers)");
                                lastCheck = 0;
                                break;
                            }

                            if (isAllowableDifference(false, xml_obj, xml_ht))
                            {
                                xlog.Append("OK (got " + xml_ht.Count + " followers)");
                                lastCheck = 1;
                                break;
                            }
                        }

                        if (lastCheck < 0)
                        {
                            int difCount;
                            // Same report as the followings phase, but based on the profile's
                            // followers count.
                            difCount = xml_obj.xml_FollowersCount;

                            if (difCount < 0)
                            {
                                xlog.Append("NG (Server Error)");
                            }
                            else
                            {
                                difCount = difCount - xml_ht.Count;
                                if (difCount < 0) difCount = -difCount;
                                xlog.Append("NG (too much difference, " + difCount + ")");
                            }
                        }
                        xlog.Append(KjString.CrLf);
                    }

                    xlog.Append(KjString.CrLf);
                    // Checked only after both phases of an account are done, so Stop never leaves
                    // one account half updated. Accounts not yet taken stay in su.
                    if (updateFollowInfoCache_interrupt)
                    {
                        xlog.Append("タイムスタンプチェックを中断しました。" + KjString.CrLf);
                        xlog.Append(KjString.CrLf);
                        break;
                    }
                }
                // ***************

                return KjString.OK_PREFIX;
            }

            catch (System.Exception ex)
            {
                // The exception text follows NGEX_PREFIX. xlog keeps whatever was appended before
                // the failure.
                return KjString.NGEX_PREFIX + ex.ToString();
            }
        }
        // ***********************************************
        // サポートメソッド群ここまで
        // ************************************************



        // ***********************************************
        // Service application key 設定用ここから
        // ************************************************
        // **************
        private void changeSvcAppKey_th(object[] prms)
        {
            // Entry for the application-key dialog. It runs on a worker thread and passes dialog
            // creation to execDlg_p2.
            try
            {
                // Short pause before reading the event arguments, as the inline note says, to wait
                // for the event to be released.
                Thread.Sleep(50); // event 解除待ち

                InputEndEventArgs ev = prms[0] as InputEndEventArgs;
                // Select1 from the menu event holds the account's long name. An unknown name
                // returns without showing anything.
                AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(ev.Select1);
                if (ac == null) return;

                // Passes the event arguments and the account, which arrive in
                // dlg_changeSvcAppKeyDialog as _ev and _ac.
                _f1.execDlg_p2(
                    new twGirlsForm.DLG_p2(dlg_changeSvcAppKeyDialog), prms[0], ac);
            }
            catch
            {
                // none Thread Error
            }
        }

        private void dlg_changeSvcAppKeyDialog(object _ev, object _ac)
        {
            string log_pd = "[dlg_changeSvcAppKeyDialog]";

            try
            {
                log(log_pd + KjString.str_Enter);

                AccountContainer ac = _ac as AccountContainer;

                // The form is placed 10 pixels up and left of the parent window's position.
                KjInputForm ipform = new KjInputForm(
                    _f1.Left - 10, _f1.Top - 10,
                    "アカウント「" + ac.LongName + "」で使用する" +
                        " サービス(アップローダー等)のAPPキー" +
                        " を登録・変更します。",
                    ac.LongName + ": Change Service's Application Key",
                    _f1.Env);

                StringUtil suL = new StringUtil(null);
                // Each key field is filled only with the currently stored key, if any, so an unset
                // key shows an empty field.
                if (ac.AppKey_twitpic != null)
                    suL.add(ac.AppKey_twitpic);
                ipform.set_selectList(1, ref suL,
                    "twitpic: twitpic.com Application Key",
                    KjInputForm.SelectorType.NoSelector, 100);
                ipform.set_ImeMode(1, ImeMode.Off);
                // Spaces and line breaks are trimmed. A minimum length of 0 lets the user clear a
                // key, and the confirmation message then reports the default key.
                ipform.P_TrimChars[1] = TorveNix.KjString.SpCrLfString;
                ipform.P_MaxLength[1] = 50;
                ipform.P_MinLength[1] = 0;

                StringUtil suM = new StringUtil(null);
                if (ac.AppKey_yfrog != null)
                    suM.add(ac.AppKey_yfrog);
                ipform.set_selectList(2, ref suM,
                    "yfrog: yfrog.com Application Key",
                    KjInputForm.SelectorType.NoSelector, 100);
                ipform.set_ImeMode(2, ImeMode.Off);
                ipform.P_TrimChars[2] = TorveNix.KjString.SpCrLfString;
                ipform.P_MaxLength[2] = 50;
                ipform.P_MinLength[2] = 0;

                KjInputForm.InputEndEventHandler ev =
                    new KjInputForm.InputEndEventHandler(changeSvcAppKeysDialogEv);
                // The handler is attached before Show, so the modeless form's result always
                // reaches changeSvcAppKeysDialogEv.
                ipform.addEv_OnInputEnd(ev);

                ipform.TopLevel = true;
                // UserObj carries the account through to the handler, which reads it back as
                // ev2.UserObj.
                ipform.UserObj = ac;
                // Show is modeless and returns at once. The values arrive later through the
                // input-end event.
                ipform.Show(_f1); // モードレス
                log(log_pd + KjString.str_End);
            }
            catch { }
        }

        private void changeSvcAppKeysDialogEv(object s, InputEndEventArgs ev2)
        {
            string log_pd = "[changeSvcAppKeysDialogEv]";

            try
            {
                log(log_pd + KjString.str_Enter);

                // A cancelled form changes nothing.
                if (ev2.result == false) return;

                // イベントハンドラの中では処理を戻すのに時間が掛かると
                // 「操作に失敗しました」とかいう変なエラーが出るので
                // 別のスレッドに任せる
                Threader.X threadCallout = new Threader.X(changeSvcAppKeysDialogEv_th);
                // The event arguments are handed on whole, so the thread reads both keys and the
                // account from them.
                Threader th = new Threader(threadCallout, new object[] { ev2 });
                th.go();
            }
            catch { }
        }

        /// <summary>
        /// Stores both keys and reports them. It runs on its own thread, away from the event
        /// handler.
        /// </summary>
        private void changeSvcAppKeysDialogEv_th(object[] prms)
        {
            string log_pd = "[changeSvcAppKeysDialogEv_th]";
            try
            {
                log(log_pd + KjString.str_Enter);

                Thread.Sleep(0);
                string msg;

                InputEndEventArgs ev2 = prms[0] as InputEndEventArgs;

                AccountContainer ac = ev2.UserObj as AccountContainer;
                // No account in UserObj means nothing is stored.
                if (ac == null) return;

                // Both keys are overwritten as entered, blanks included. A blank key is reported
                // as "(default key)".
                ac.AppKey_twitpic = ev2.Select1;
                ac.AppKey_yfrog = ev2.Select2;

                msg = "アカウント「" + ac.LongName +
                    "」で使用するサービスのアプリケーションキーを変更しました。" +
                    KjString.CrLf + KjString.CrLf;

                msg = msg + "twitpic: ";
                if (String.IsNullOrEmpty(ac.AppKey_twitpic) == true)
                {
                    msg = msg + "(default key)";
                }
                else
                {
                    msg = msg + ac.AppKey_twitpic;
                }
                msg = msg + KjString.CrLf;

                msg = msg + "yfrog: ";
                if (String.IsNullOrEmpty(ac.AppKey_yfrog) == true)
                {
                    msg = msg + "(default key)";
                }
                else
                {
                    msg = msg + ac.AppKey_yfrog;
                }
                msg = msg + KjString.CrLf;

                _f1.showUserMessage_cft(msg,
                    ac.LongName + ": Service's Application keys are changed.", false);

                log(log_pd + KjString.str_End);
            }
            catch { }
        }
        // ***********************************************
        // Service application key 設定用ここまで
        // ************************************************


        // ******************
        // FTP settings用ここから
        // ******************
        private void ftpSettings_th(object[] prms)
        {
            try
            {
                Thread.Sleep(50); // event 解除待ち

                InputEndEventArgs ev = prms[0] as InputEndEventArgs;
                AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(ev.Select1);
                if (ac == null) return;

                _f1.execDlg_p2(
                    new twGirlsForm.DLG_p2(dlg_ftpSettingsDialog), prms[0], ac);
            }
            catch
            {
                // none Thread Error
            }
        }

        /// <summary>
        /// First FTP page: server, user, password and the drag-and-drop checkbox. Nothing is stored
        /// on the account until the second page is confirmed.
        /// </summary>
        private void dlg_ftpSettingsDialog(object _ev, object _ac)
        {
            string log_pd = "[dlg_ftpSettingsDialog]";

            try
            {
                log(log_pd + KjString.str_Enter);

                AccountContainer ac = _ac as AccountContainer;

                KjInputForm ipform = new KjInputForm(
                    _f1.Left - 10, _f1.Top - 10,
                    "アカウント「" + ac.LongName + "」で使用するFTPの設定を登録・変更します。",
                    ac.LongName + ": FTP Settings",
                    _f1.Env);

                // The current server comes first, then an empty entry for clearing the settings,
                // then fixed host suggestions.
                StringUtil suS = new StringUtil(null);
                if (ac.ftpServer != null) suS.add(ac.ftpServer);
                suS.add(String.Empty);
                suS.add("ftp.geocities.jp");
                suS.add("ftp.anime.geocities.jp");
                suS.add("ftp.akiba.geocities.jp");
                suS.add("(subdomain).atwebpages.com");
                suS.add("(subdomain).getenjoyment.net");
                ipform.set_selectList(1, ref suS,
                    "Server: FTP Server (設定削除する場合はクリア)",
                    KjInputForm.SelectorType.NoSelector, 100);
                ipform.set_ImeMode(1, ImeMode.Off);
                ipform.P_pasteAtOnce[1] = "/";
                ipform.P_TrimChars[1] = TorveNix.KjString.SpCrLfString;
                ipform.P_MaxLength[1] = 256;
                ipform.P_MinLength[1] = 0;

                StringUtil suM = new StringUtil(null);
                if (ac.ftpUser != null) suM.add(ac.ftpUser);
                ipform.set_selectList(2, ref suM,
                    "User: FTP User",
                    KjInputForm.SelectorType.NoSelector, 100);
                ipform.set_ImeMode(2, ImeMode.Off);
                ipform.P_TrimChars[2] = TorveNix.KjString.SpCrLfString;
                ipform.P_MaxLength[2] = 256;
                ipform.P_MinLength[2] = 0;

                // The empty entry comes first so the password field defaults to blank. As the
                // label says, a blank password keeps the stored one.
                StringUtil suL = new StringUtil(null);
                suL.add(String.Empty);
                if (ac.ftpPassw != null) suL.add(ac.ftpPassw);
                ipform.set_selectList(3, ref suL,
                    "Passw: FTP Password (変更しない場合は空白)",
                    KjInputForm.SelectorType.NoSelector, 100);
                ipform.set_ImeMode(3, ImeMode.Off);
                ipform.passwMode = 3;
                ipform.P_TrimChars[3] = TorveNix.KjString.SpCrLfString;
                ipform.P_MaxLength[3] = 256;
                ipform.P_MinLength[3] = 0;

                bool bx = false;
                // The checkbox starts ticked only when FTP is already the account's default
                // uploader.
                if (ac.defUploader == AccountContainer.defaultUploader.ftp) bx = true;
                ipform.set_checkBox1("Drag＆Drop: Drag＆Dropで使用する", bx);

                KjInputForm.InputEndEventHandler ev =
                    new KjInputForm.InputEndEventHandler(ftpSettingsDialogEv);
                ipform.addEv_OnInputEnd(ev);

                ipform.TopLevel = true;
                ipform.UserObj = ac;
                ipform.HelpPage = _f1.Env.HelpDir + "\\wt_ftpUpload_settings_page1.html";
                ipform.Show(_f1); // モードレス
                log(log_pd + KjString.str_End);
            }
            catch { }
        }

        /// <summary>
        /// Cancel ends the FTP chain without changing anything. Otherwise the arguments go to a new
        /// thread.
        /// </summary>
        private void ftpSettingsDialogEv(object s, InputEndEventArgs ev2)
        {
            string log_pd = "[ftpSettingsDialogEv]";

            try
            {
                log(log_pd + KjString.str_Enter);

                if (ev2.result == false) return;

                // イベントハンドラの中では処理を戻すのに時間が掛かると
                // 「操作に失敗しました」とかいう変なエラーが出るので
                // 別のスレッドに任せる
                Threader.X threadCallout = new Threader.X(ftpSettingsDialogEv_th);
                Threader th = new Threader(threadCallout, new object[] { ev2 });
                th.go();
            }
            catch { }
        }

        /// <summary>
        /// Checks the first page, then opens the second page. The first page's values are not
        /// applied yet.
        /// </summary>
        private void ftpSettingsDialogEv_th(object[] prms)
        {
            string log_pd = "[ftpSettingsDialogEv_th]";
            try
            {
                log(log_pd + KjString.str_Enter);

                Thread.Sleep(0);
                string msg;

                InputEndEventArgs ev2 = prms[0] as InputEndEventArgs;

                AccountContainer ac = ev2.UserObj as AccountContainer;
                if (ac == null) return;

                // error check
                if (String.IsNullOrEmpty(ac.ftpPassw) && String.IsNullOrEmpty(ev2.Select3))
                {
                    msg = "」がありますが、パスワード設定がありません。";
                    if (String.IsNullOrEmpty(ev2.Select1) == false)
                    {
                        _f1.showUserMessage_cft("!サーバ設定「" + ev2.Select1 + msg,
                            ac.LongName + ": Error, FTP settings, No password for server " + ev2.Select1, true);
                        return;
                    }
                    if (String.IsNullOrEmpty(ev2.Select2) == false)
                    {
                        _f1.showUserMessage_cft("!ユーザー設定「" + ev2.Select2 + msg,
                            ac.LongName + ": Error, FTP settings, No password for user " + ev2.Select2, true);
                        return;
                    }
                }

                // The argument order is account then event arguments, matching the (_ac, _ev2)
                // parameters of dlg_ftpSettingsDialog2. This is the reverse of the first page's
                // dialog.
                _f1.execDlg_p2(
                    new twGirlsForm.DLG_p2(dlg_ftpSettingsDialog2), ac, ev2);
            }
            catch { }
        }

        /// <summary>
        /// Second FTP page: folder Id, web path and remote directory. It carries the first page's
        /// arguments forward without applying them.
        /// </summary>
        private void dlg_ftpSettingsDialog2(object _ac, object _ev2)
        {
            string log_pd = "[dlg_ftpSettingsDialog2]";

            try
            {
                log(log_pd + KjString.str_Enter);

                AccountContainer ac = _ac as AccountContainer;
                InputEndEventArgs ev2 = _ev2 as InputEndEventArgs;

                KjInputForm ipform = new KjInputForm(
                    _f1.Left - 10, _f1.Top - 10,
                    "アカウント「" + ac.LongName + "」で使用するFTPの設定を登録・変更します。",
                    ac.LongName + ": FTP Settings (user=" + ev2.Select2 + ", server=" + ev2.Select1 + ")",
                    _f1.Env);

                // サーバかユーザが空なら、設定の削除
                bool clearing = false;
                // An empty server or user means the settings are being deleted. Every minimum
                // length drops to 0 and no web-path or directory suggestions are offered.
                if (String.IsNullOrEmpty(ev2.Select1)) clearing = true;
                else if (String.IsNullOrEmpty(ev2.Select2)) clearing = true;

                // Id choices, in order: the current Id, an empty entry, the screen name, the long
                // name converted for use as a file name, then existing folder names under
                // TwitDir\FtpUpload.
                StringUtil suI = new StringUtil(null);
                if (ac.ftpId != null) suI.add(ac.ftpId);
                suI.add(String.Empty);
                suI.add(ac.ScreenName);
                suI.add(KjString.FilenameCharsConvert(ac.LongName, 2));
                StringUtil suDirs = KjDir.get_dirList_shortName(_f1.TwitDir + "\\FtpUpload");
                // suDirs may be null when the folder cannot be listed. In that case only the
                // entries above are offered.
                if (suDirs != null) suI.moveFrom(suDirs);
                ipform.set_selectList(1, ref suI,
                    "Id: FTP設定の名前 (PC上のフォルダ名)",
                    KjInputForm.SelectorType.NoSelector, 64);
                ipform.P_TrimChars[1] = TorveNix.KjString.SpCrLfString;
                ipform.P_MaxLength[1] = 64;
                ipform.P_MinLength[1] = clearing ? 0 : 1;

                StringUtil suW = new StringUtil(null);
                if (clearing == false)
                {
                    if (ac.ftpWebPath != null) suW.add(ac.ftpWebPath);

                    bool knownHost;
                    // getWebHost gives a suggested host and says whether the server is known. A
                    // known host goes first, ahead of the empty entry. For an unknown host the
                    // empty entry goes first, followed by the variants below.
                    string webHost = ftpUpload.getWebHost(ev2.Select1, ev2.Select2, out knownHost);
                    if (knownHost)
                    {
                        suW.add(webHost);
                        suW.add(String.Empty);
                    }
                    else
                    {
                        suW.add(String.Empty);
                        if (String.IsNullOrEmpty(webHost) == false)
                        {
                            suW.add(webHost);
                            if (webHost.StartsWith("www", StringComparison.OrdinalIgnoreCase) == false)
                                suW.add("www." + webHost);
                            suW.add(webHost + "/" + ev2.Select2);
                        }
                    }
                    // A sample host always closes the list.
                    suW.add("www.example.com");
                }
                ipform.set_selectList(2, ref suW,
                    "WebPath: Webアクセス時のパス",
                    KjInputForm.SelectorType.NoSelector, 256);
                ipform.P_TrimChars[2] = TorveNix.KjString.SpCrLfString;
                ipform.P_BadChars[2] = ":";
                ipform.P_MaxLength[2] = 256;
                ipform.P_MinLength[2] = clearing ? 0 : 4;

                StringUtil suR = new StringUtil(null);
                if (ac.ftpRmtDir != null) suR.add(ac.ftpRmtDir);
                if (clearing == false)
                {
                    // A server-specific upload directory, when one is known, goes first. The
                    // remaining entries are generic options, including "(XPWD)", which is also
                    // filled in later when the field is left empty.
                    string uploadDir = ftpUpload.getUploadDir(ev2.Select1);
                    if (String.IsNullOrEmpty(uploadDir) == false)
                    {
                        suR.add(uploadDir);
                        suR.add(String.Empty);
                    }
                    suR.add("(XPWD)");
                    suR.add("/public_html");
                    suR.add("/" + ev2.Select2);
                    suR.add("/");
                }
                ipform.set_selectList(3, ref suR,
                    "RmtDir: Remote Directory (アップロード先のdir)",
                    KjInputForm.SelectorType.NoSelector, 128);
                ipform.set_ImeMode(3, ImeMode.Off);
                ipform.P_TrimChars[3] = TorveNix.KjString.SpCrLfString;
                ipform.P_MaxLength[3] = 256;
                ipform.P_MinLength[3] = clearing ? 0 : 1;

                KjInputForm.InputEndEventHandler ev =
                    new KjInputForm.InputEndEventHandler(ftpSettingsDialog2Ev);
                ipform.addEv_OnInputEnd(ev);

                ipform.Obligatory = 0;
                ipform.TopLevel = true;
                // Both the account and the first page's arguments travel in UserObj, because the
                // first page's values are applied only when this page is confirmed.
                ipform.UserObj = new object[] { ac, ev2 };
                ipform.HelpPage = _f1.Env.HelpDir + "\\wt_ftpUpload_settings_page2.html";
                ipform.Show(_f1); // モードレス
                log(log_pd + KjString.str_End);
            }
            catch { }
        }

        private void ftpSettingsDialog2Ev(object s, InputEndEventArgs ev3)
        {
            try
            {
                // Cancelling here also discards the first page's input, since the account has not
                // been changed yet.
                if (ev3.result == false) return;

                // 別のスレッドに任せる
                Threader.X threadCallout = new Threader.X(ftpSettingsDialog2Ev_th);
                Threader th = new Threader(threadCallout, new object[] { ev3 });
                th.go();
            }
            catch { }
        }

        /// <summary>
        /// Applies both pages to the account, fills defaults for empty fields, prepares the upload
        /// template and folder, then reports.
        /// </summary>
        private void ftpSettingsDialog2Ev_th(object[] prms)
        {
            string log_pd = "[ftpSettingsDialog2Ev_th]";
            try
            {
                log(log_pd + KjString.str_Enter);

                Thread.Sleep(0);
                string msg;

                InputEndEventArgs ev3 = prms[0] as InputEndEventArgs;
                object[] userObjs = ev3.UserObj as object[];
                AccountContainer ac = userObjs[0] as AccountContainer;
                InputEndEventArgs ev2 = userObjs[1] as InputEndEventArgs;

                // Server and user are always overwritten from the first page, blanks included. A
                // blank in either one means clearing.
                ac.ftpServer = ev2.Select1;
                ac.ftpUser = ev2.Select2;

                bool clearing = false;
                if (String.IsNullOrEmpty(ac.ftpServer)) clearing = true;
                else if (String.IsNullOrEmpty(ac.ftpUser)) clearing = true;

                // The password is replaced only when a new one was typed.
                if (String.IsNullOrEmpty(ev2.Select3) == false) ac.ftpPassw = ev2.Select3;

                // A ticked box makes FTP the default uploader. An unticked box leaves defUploader
                // as it was.
                if (ev2.check1 == 1)
                    ac.defUploader = AccountContainer.defaultUploader.ftp;

                // When not clearing, empty fields get defaults: the Id falls back to the screen
                // name, the web path to getWebHost's suggestion and the remote directory to
                // "(XPWD)".
                ac.ftpId = ev3.Select1;
                if (String.IsNullOrEmpty(ac.ftpId) && clearing == false)
                    ac.ftpId = ac.ScreenName;

                ac.ftpWebPath = ev3.Select2;
                if (String.IsNullOrEmpty(ac.ftpWebPath) && clearing == false)
                {
                    bool knownHost;
                    ac.ftpWebPath = ftpUpload.getWebHost(ac.ftpServer, ac.ftpUser, out knownHost);
                }

                ac.ftpRmtDir = ev3.Select3;
                if (String.IsNullOrEmpty(ac.ftpRmtDir) && clearing == false)
                    ac.ftpRmtDir = "(XPWD)";

                msg = "アカウント「" + ac.LongName + "」で使用するFTPの設定を変更しました。" +
                    KjString.CrLf + KjString.CrLf;

                msg = msg + "FTP Server: ";
                if (String.IsNullOrEmpty(ac.ftpServer) == true)
                {
                    msg = msg + "(None)";
                }
                else
                {
                    msg = msg + ac.ftpServer;
                    if (ac.defUploader == AccountContainer.defaultUploader.ftp)
                        msg = msg + " (Drag＆Drop default)";
                }
                msg = msg + KjString.CrLf;

                msg = msg + "User: ";
                if (String.IsNullOrEmpty(ac.ftpUser) == true)
                {
                    msg = msg + "(None)";
                }
                else
                {
                    msg = msg + ac.ftpUser;
                }
                msg = msg + KjString.CrLf;

                msg = msg + "Passw: ";
                if (String.IsNullOrEmpty(ac.ftpPassw) == true)
                {
                    msg = msg + "(None)";
                }
                else
                {
                    // Only the password's length is shown in the message, never its text.
                    msg = msg + "(" + ac.ftpPassw.Length + " chars)";
                }
                msg = msg + KjString.CrLf;

                msg = msg + "Remote dir: " + ac.ftpRmtDir + KjString.CrLf;

                msg = msg + "Web path: ";
                if (String.IsNullOrEmpty(ac.ftpWebPath) == true)
                {
                    msg = msg + "(None)";
                }
                else
                {
                    msg = msg + "http://" + ac.ftpWebPath;
                }
                msg = msg + KjString.CrLf;

                msg = msg + "FTP Id: " + ac.ftpId + KjString.CrLf + KjString.CrLf;

                // The local folder is TwitDir\FtpUpload\ plus the Id. This is the same directory
                // whose subfolders the second page lists as Id choices.
                string ftpFolder = _f1.TwitDir + "\\FtpUpload\\" + ac.ftpId;
                msg = msg + "Folder: " + ftpFolder + KjString.CrLf;

                // アップロード用のテンプレートを用意する
                twGirlsForm.get_FtpUploadComment(_f1, ac, null);
                ftpUpload_geo uploader = new ftpUpload_geo(_f1, ac, null, null);
                ftpUpload.WebServerId serverId = ftpUpload.get_webServerId(ac.ftpServer);
                // The template is chosen from the server id that get_webServerId derives from the
                // stored server name.
                uploader.createTemplate(serverId);

                try
                {
                    // Opens the folder in a new Explorer window. A failure here is ignored, so the
                    // help page and message still follow.
                    Process.Start("EXPLORER.EXE", "/n, \"" + ftpFolder + "\"");
                }
                catch { }

                _f1.Env.execWebApp(_f1.Env.HelpDir + "\\wt_ftpUpload_settings.html");

                _f1.showUserMessage_cft(msg,
                    ac.LongName + ": FTP Settings Changed. Id=" + ac.ftpId, false);

                log(log_pd + KjString.str_End);
            }
            catch { }
        }
        // ***********************************************
        // FTP settings用ここまで
        // ************************************************


        // ***********************************************
        // defDrop設定用ここから
        // ************************************************
        private void setDefaultUploader_th(object[] prms)
        {
            // Looks up the account by the long name in Select1, returns if it is unknown, and then
            // posts dlg_setDefaultUploaderDialog through execDlg_p1 with the account as its
            // argument.
            try
            {
                InputEndEventArgs ev = prms[0] as InputEndEventArgs;
                AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(ev.Select1);
                if (ac == null) return;

                Thread.Sleep(0); // event 解除待ち

                _f1.execDlg_p1(
                    new twGirlsForm.DLG_p1(dlg_setDefaultUploaderDialog), ac);
            }
            catch { }
        }

        // **************
        // ***********************************************
        // defDrop設定用ここまで
        // ************************************************
    }
}
