/*
 * Runs per-account actions from the main form _f1: a follow wrapper that checks and maintains the
 * account's follow NG list, a WhoBlockedMe.txt log with an optional spam report, a read-pointer
 * reset dialog, retiring an account into a sub-account, and a get-tweets dialog. Most features run
 * in steps. A *_th method takes an InputEndEventArgs in prms[0] and hands a dialog builder to
 * _f1.execDlg_p1 or execDlg_p2. The dialog then registers an OK handler on KjInputForm and passes
 * the account through UserObj or UserStr0, and the handler does the work or starts a Threader.
 * Results travel as strings tagged with KjString.OK_PREFIX, NG_PREFIX or NGEX_PREFIX rather than
 * as exceptions, and most methods catch everything. whoBlockedMe_Locker keeps two callers from
 * writing the blocked-by log at the same time.
 */
namespace twitteryGirls
{
using System;
using System.IO;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Text.RegularExpressions;

using TorveNix;
using KjFormClassNs;
using PellaLin;
using oAuthTwit;
using Regexp = System.Text.RegularExpressions.Regex;
using IOPath = System.IO.Path;



public partial class accountSettings
{

  #region "#IX フォロー実行"
    /// <summary>
    /// Follows tg_scrname for ac and returns a tagged string. It returns OK_PREFIX when the user is
    /// already followed ("AF:Cache:"), newly followed ("XML:" plus the API reply) or already
    /// requested (403:EX). Otherwise it returns the NG reply, or NGEX with the exception text.
    /// eInfMode is a bit set: 1 checks the NG list first, and 2 lets the call add or remove NG list
    /// entries. fing_count, addCount and ft_key are updated in place. ng collects names whose
    /// follow failed in an unclassified way, and those names are flushed on the next success.
    /// </summary>
    string friendships_create_wrapper(
        AccountContainer ac,
        string tg_scrname,
        int eInfMode,
        ref string ft_key,
        Hashtable flw_info,
        ref int fing_count,
        int fers_count,
        ref int addCount,
        MsgMode mMode,
        ref Hashtable ng)
    {
    string e_Mth = "[friendships_create_wrapper][" + ac.LongName + "]";
    string f_Res, resp;
    oAuthTwitter oAT;
    string fc_sender;
        try
        {
            if (twGirlsForm.DebugNow) { log(e_Mth + KjString.str_Enter); }
            // ng is passed by ref, so a caller that passes null gets a fresh table back and can
            // keep it across calls.
            if (ng == null) { ng = new Hashtable(); }

            // すでにフォロー中ならリターン
            if (flw_info != null && flw_info.Contains(tg_scrname)) {
                if (twGirlsForm.DebugNow) { log(e_Mth + " follow済: " + tg_scrname); }
                // An already followed user is taken off the NG list when bit 2 is set.
                // followedTicks_Get below zero means no follow time is recorded yet, so one is
                // added.
                if ((eInfMode & 2) == 2) { ac.followNgUser_Remove(tg_scrname); }	// (2)=NG.add
                if (ac.followedTicks_Get(tg_scrname) < 0L) {
                    ac.followedTicks_Add(tg_scrname);
                }
                fc_sender = KjString.OK_PREFIX +"AF:Cache:";
                goto END_FT1;
            }

            // フォローNGユーザーリスト該当ならリターン
            if ((eInfMode & 1) == 1)	/* (1)=NC.chk */
            if (ac.isFollowNgUser(tg_scrname, false)) {
                if (twGirlsForm.DebugNow) { log(e_Mth + " フォローNGリスト登録済: " + tg_scrname); }
                if ((mMode & MsgMode.NgListMsg) == MsgMode.NgListMsg) {
                    string f_popup = null;  // popup無しは null
                    // The long popup text is built only when mMode holds both NgListMsg and Popup;
                    // the short English line is always passed.
                    if ((mMode & MsgMode.Popup) == MsgMode.Popup) {
                        f_popup = "!@" + tg_scrname + " は、アカウント「" + ac.LongName + "」の「NGユーザーリスト」に登録されています";
                    }
                    _f1.showUserMessage_cft(
                        f_popup,
                        ac.LongName + ": @" + tg_scrname + " is on your NG User List",
                        true);
                }
                fc_sender = KjString.NG_PREFIX + "NGL:@" + tg_scrname;
                goto END_FT1;
            }

            // oAuthTwitter 設定
            oAT = ac.get_oAuthTwitter();
            // Without an oAuthTwitter object no API call is made, and the caller gets NG with
            // "TW:".
            if (oAT == null) {
                fc_sender = KjString.NG_PREFIX + "TW:";
                goto END_FT1;
            }

            // フォロー API 実行
            resp = this.friendships_create(
                        oAT,
                        ac,
                        tg_scrname, /* Twitter の ScreenName */
                        mMode,
                        ref fing_count,
                        fers_count);
            if (twGirlsForm.DebugNow) {
                log(e_Mth + " friendships_create("+ tg_scrname +") returned " + resp);
                log(e_Mth + " friendships_create("+ tg_scrname +") 最新fing_count値=" + fing_count);
            }

            // Any reply not tagged NG counts as success. The follow is recorded in the following
            // info, the daily follow log (which may update ft_key), the account's follow ticks and
            // addCount.
            if (!resp.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
            {
                getFollowStatus gstf = new getFollowStatus(_f1);
                f_Res = gstf.add_UserInfoFollowing(ac.ScreenName, tg_scrname, resp);
                if (twGirlsForm.DebugNow) {
                    log(e_Mth +" add_UserInfoFollowing("+ ac.ScreenName +", "+ tg_scrname +", resp) returned " + f_Res); }
                addCount += 1;

                _f1.FollowToday.Add(ac.ScreenName, tg_scrname, ref ft_key);

                string fro;
                fro = ac.followedTicks_Add(tg_scrname);
                if (twGirlsForm.DebugNow) {
                    log(e_Mth +" followedTicks_add("+ tg_scrname +") returned " + fro); }
                // NG.add
                if (ng != null) {
                    if (ng.Count > 0 && (eInfMode & 2) == 2) {
                        foreach (string scrn in ng.Keys) { ac.followNgUser_Add(scrn); }
                    }
                    ng.Clear();
                }
                fc_sender = KjString.OK_PREFIX + "XML:" + resp;
            }
            else if (resp.StartsWith(KjString.NG_PREFIX + "403:", StringComparison.Ordinal))
            {
                // For the 403 sub-codes, SENT is passed through and EX is reported as OK. SUS and
                // BLOCKED add the user to the NG list under bit 2, and BLOCKED also logs the block
                // and may report the user through whoBlockedMe_add.
                if (resp.StartsWith(KjString.NG_PREFIX + "403:SENT:", StringComparison.Ordinal))
                    fc_sender = resp;
                else if (resp.StartsWith(KjString.NG_PREFIX + "403:EX:", StringComparison.Ordinal)) {
                    fc_sender = KjString.OK_PREFIX + "AF:403:";		// 「すで要求 403」 --> "OK:AF" 扱いする
                }
                else if (resp.StartsWith(KjString.NG_PREFIX + "403:SUS:", StringComparison.Ordinal))
                {
                    if ((eInfMode & 2) == 2) { ac.followNgUser_Add(tg_scrname); }
                    fc_sender = resp;
                }
                else if (resp.StartsWith(KjString.NG_PREFIX + "403:BLOCKED:", StringComparison.Ordinal))
                {
                    if ((eInfMode & 2) == 2) { ac.followNgUser_Add(tg_scrname); }
                    whoBlockedMe_add(ac, tg_scrname);
                    fc_sender = resp;
                }
                else {
                try {
                    // Other 403 replies are queued here. Only the key matters, because the flush
                    // above reads ng.Keys.
                    ng[tg_scrname] = null;
                } catch {}
                    fc_sender = resp;
                }
            }
            else if (resp.StartsWith(KjString.NG_PREFIX + "MAX:", StringComparison.Ordinal)) {	// (MAX:...)
                fc_sender = resp;
            }
            else if (resp.StartsWith(KjString.NG_PREFIX + "404:", StringComparison.Ordinal))
            {
                // 404:NF puts the user on the NG list under bit 2, while other 404 replies are
                // queued in ng like unclassified 403s.
                if (resp.StartsWith(KjString.NG_PREFIX + "404:NF:", StringComparison.Ordinal))
                {
                    if ((eInfMode & 2) == 2) { ac.followNgUser_Add(tg_scrname); }
                    fc_sender = resp;
                }
                else {
                try {
                    ng[tg_scrname] = null;
                } catch {}
                    fc_sender = resp;
                }
            }
            else if (resp.StartsWith(KjString.NG_PREFIX + "401:", StringComparison.Ordinal)) {
                fc_sender = resp;
            }
            else {
                // Unrecognized replies are shown to the user only in debug mode, and the reply
                // itself is still returned.
                f_Res = e_Mth +" tg_scrname="+ tg_scrname
                        + " friendships_create() returned:" + KjString.CrLf + resp;
                if (twGirlsForm.DebugNow) {
                    _f1.showUserMessage_cft(f_Res, f_Res, true);
                }
                fc_sender = resp;
            }
        }
        catch(Exception ex)
        {
            // Any exception ends in an NGEX string, so callers always get a tagged result.
            fc_sender = KjString.NGEX_PREFIX + ex.ToString();
        }

    // Every early exit jumps here, so the single return hands back fc_sender.
    END_FT1:

        return fc_sender;
    }
  #endregion


  #region "#WY: こちらをブロックしているユーザーリスト"

    /// <summary>
    /// Returns the path of WhoBlockedMe.txt in f1.TwitDir, creating the file with three comment
    /// header lines when it is missing. On failure it returns an NG or NGEX string instead of a
    /// path. The method is static, so it needs only the form.
    /// </summary>
    static string whoBlockedMe_init(twGirlsForm f1)
    {
    string fn="";
    KjLog	f_Lgg;
        try {
            fn = f1.TwitDir +"\\WhoBlockedMe.txt";
            // An existing file is returned as is; this test runs before the lock is taken.
            if (KjFile.Exists(fn)) return fn;

            lock (whoBlockedMe_Locker) {
                if (KjFile.Exists(fn)) return fn;
                f_Lgg = new KjLog(fn);
                if (!(f_Lgg.writeText_openAfresh( null))) {
                    return (KjString.NG_PREFIX +" file open error, "+ fn);
                }
                f_Lgg.writeText_one("// Who blocked me?  (Created: "+ KjTime.convTicksToString(-1L, "") +")");
                f_Lgg.writeText_one("// This file: "+ f_Lgg.FileName);
                f_Lgg.writeText_one("// "); // 最終行改行対策
                f_Lgg.Close();
            }
        }
        catch(Exception ex) {
            return (KjString.NGEX_PREFIX + ex.ToString());
        }
        return fn;	// ^OK
    }

    /* ブロックしているユーザーの登録
     */
    string whoBlockedMe_add(AccountContainer ac, string scrname)
    {
    // Appends "<own screen name> BlockedBy <scrname>" padded to 50 characters, followed by a
    // timestamp, then acts on ac.revengeIfBlocked. Example: a 20-character entry gets 30 spaces
    // before the "(" of the time. It returns OK_PREFIX even when the report fails, because the
    // report result is only logged.
    string e_Mth ="[whoBlockedMe_add]";
    string fn;
    KjLog	f_Lgg;
    string buf;
    int rev_mode;
        try {

        // 現行のログ
            fn = whoBlockedMe_init(_f1);
            // Opening, appending and closing all happen under whoBlockedMe_Locker, the same lock
            // used when the file is created.
            lock (whoBlockedMe_Locker) {
                f_Lgg = new KjLog(fn);
                if (!(f_Lgg.writeText_openAppend( null))) {
                    return (KjString.NG_PREFIX +" file open-append error, "+ fn);
                }
                buf = ac.ScreenName + " BlockedBy " + scrname;
                f_Lgg.writeText_one( buf.PadRight(50, ' ') +"("+ KjTime.convTicksToString(-1L, "") +")" );
                f_Lgg.Close();
            }

        // revenge
            rev_mode = ac.revengeIfBlocked;
            if (twGirlsForm.DebugNow) {
                log(e_Mth +" revenge="+ rev_mode); }
            // For revengeIfBlocked, zero or less does nothing, 2 reports with block_flag set, and
            // any other positive value reports without blocking.
            if (rev_mode > 0) {
                twReportSpam	f_Rsp = new twReportSpam(_f1);
                bool block_flag = false;
                if (rev_mode == 2) {block_flag = true;}

                string fc;
                fc = f_Rsp.reportSpam_cft( block_flag, ac, scrname);
                if (twGirlsForm.DebugNow) {
                    log(e_Mth +" reportSpam_cft() returned: "+ fc);
                }
            }
        }
        catch(Exception ex) {
            return (KjString.NGEX_PREFIX + ex.ToString());
        }
        return (KjString.OK_PREFIX);
    }

  #endregion


  #region "#RS: Reset Read-Pointer"

    /********************************************************************
     * Twit TL などのポインタ（位置インデックス）リセット
     */
    private void resetTimelinePointer_th(object[] prms)
    {
        // Entry point for the read-pointer reset: Select1 of prms[0] holds the chosen account's
        // long name, and the dialog is built through _f1.execDlg_p2. All exceptions are swallowed.
        try {
        // 引数
            InputEndEventArgs evA = prms[0] as InputEndEventArgs;
            string o_longName = evA.Select1;

            _f1.execDlg_p2(
                new twGirlsForm.DLG_p2(resetReadPointerDialog),
                o_longName, null);
        }
        catch {}
    }

    private void resetReadPointerDialog(
            object o_longName,
            object _dummy)
    {
    // Builds a two-list KjInputForm for the account: list 1 names the pointer to reset and list 2
    // gives the value. Each list 1 item reads "key: description", and resetReadPointerDialogEv
    // uses the part before ':', so the key must lead each item. The account reaches the handler
    // through UserObj.
    string e_Mth = "[resetReadPointerDialog]";
        try {
            log(e_Mth + KjString.str_Enter);

            string longname = o_longName as string;
            var ac = _f1.MyAccounts.get_AccountContainer_alt(longname);
            if (ac == null) { // Defence NullRef
                return;
            }

        // [Form] Dialog
            string e_inf = "アカウント「" + ac.LongName + "」で管理している "
                    + "リードポインタ(読み出し開始位置) をリセットします。";
            KjInputForm f_In = new KjInputForm(
                        _f1.Left +10, _f1.Top +10,
                        e_inf, "Reset Timeline Read Pointer: " + longname,
                        _f1.Env);
            StringUtil buf_u = new StringUtil();
            StringUtil Sbf;
            string[] watches;
            string fc;
            StringUtil cList;
            string[] words;
            string w_input;
            string w_tabname;

        // 設定値項目リストの作成
            buf_u.add(ac.ScreenName + ": My TL (現在値=" + ac.LatestId("") + ")");
            buf_u.add("#DM " + ac.ScreenName + ": My DM (現在値=" + ac.LatestId(AccountContainer.LatestIdKey_DM) + ")");
            buf_u.add("#MT " + ac.ScreenName + ": Mentions (現在値=" + ac.LatestId(AccountContainer.LatestIdKey_MENTIONS) + ")");
            watches = ac.WatchList;
            if (watches != null) {
            int i;
                for (i=0; i < watches.Length; i++) {
                    fc = watches[i];
                    // Watch entries are packed strings. Field 0 is the pointer key and field 2 is
                    // an optional tab name shown in the description; entries with no key are
                    // skipped.
                    words = KjString.yinyangUnpack(fc);
                    if (words == null || words.Length < 1) { continue; }
                    w_input = words[0];
                    if (string.IsNullOrEmpty(w_input)) { continue; }
                    w_tabname = TwTabMngr.str_Timeline;
                    if (words.Length >=3 && !string.IsNullOrEmpty(words[2])) {
                        w_tabname = words[2];
                    }
                    buf_u.add( w_input + ": Watch (現在値=" + ac.LatestId(w_input) + ", Tab=\"" + w_tabname + "\")" );
                }
            }
            cList = _f1.uList.uLists_getIDs(ac.ScreenName);
            // getTop(true) removes items from cList until it yields null, so this loop consumes
            // the list.
            while (cList != null) {
                fc = cList.getTop(true);	// PopNull
                if (fc == null) { break; }
                buf_u.add(fc + ": uList (現在値=" + ac.LatestId(fc) + ")");
            }

            f_In.set_selectList(1, ref buf_u, "ScreenName: リセット対象のScreenName", true);

            Sbf = new StringUtil();
            Sbf.add("0  (クリア)");
            Sbf.add("-1 (項目削除)");
            f_In.set_selectList(2, ref Sbf, "Reset: リセット値", false);

            f_In.set_ImeMode(2, ImeMode.Off);

            f_In.addEv_OnInputEnd(new KjInputForm.InputEndEventHandler(resetReadPointerDialogEv));

            f_In.Obligatory = 3;
            f_In.TopLevel = true;
            // UserObj is how the OK handler gets the account back.
            f_In.UserObj = ac;
            f_In.Show(_f1);
            log(e_Mth + KjString.str_End);
        }
        catch(Exception ex) {
            eLog(e_Mth + ex.ToString());
        }
    }

    /// <summary>
    /// OK handler that maps the picked item to a LatestId key, applies ac.LatestId_reset with the
    /// parsed value and reports the result. It returns quietly on cancel, on a missing account, or
    /// when the item has no usable text before ':'.
    /// </summary>
    private void resetReadPointerDialogEv(object s, InputEndEventArgs ev2)
    {
    string e_Mth = "[resetReadPointerDialogEv]";
        try {
            log(e_Mth + KjString.str_Enter);
            if (ev2.result == false) { return; }

            var ac = ev2.UserObj as AccountContainer;	// Myself
            if (ac == null) { // Defence NullRef
                return;
            }
            e_Mth = e_Mth +"["+ ac.LongName +"]";

            var w_scrname = new KjString(ev2.Select1);
            if (!w_scrname.useFormer(':')) {
                    return; } // impossible
            if (w_scrname.NOZLS) {
                return; }

            string w_input = null;
            // Example: the item "#DM abc: My DM (...)" yields "#DM abc", which maps to
            // LatestIdKey_DM. The own screen name maps to the empty key of the main timeline.
            if (w_scrname.Equals(ac.ScreenName)) {w_input = "";}
            else if (w_scrname.StartsWith("#DM ")) {w_input = AccountContainer.LatestIdKey_DM;}
            else if (w_scrname.StartsWith("#MT ")) {w_input = AccountContainer.LatestIdKey_MENTIONS;}
            else {w_input = w_scrname.String;}

            long	w_id = 0L;
            KjString.convToInteger64(ev2.Select2, ref w_id);

            ac.LatestId_reset(w_input, w_id);

        // log
            log(e_Mth +" ac.LatestId_reset("+ w_input +", "+ w_id +") done, scrname="+w_scrname.String);

            string sc_wk = _f1.MyAccounts.LongName(w_scrname.String);
            if (string.IsNullOrEmpty(sc_wk)) {sc_wk = ("@" + w_scrname.String);}
            string inf_msg = "アカウント " + sc_wk + " のTLポインタは ";
            if (w_scrname.StartsWith("#DM ")) {
                inf_msg = "アカウント " + sc_wk + " のDMポインタは ";
            }
            // w_id below 0 is reported as entry removal, 0 as a clear, and any other number as set
            // to that value. Clearing the own timeline pointer also schedules that account's
            // timeline timer for now.
            if (w_id < 0L) { inf_msg = inf_msg + "登録削除"; }
            else if (w_id == 0L) {
                inf_msg = inf_msg + "０クリア";
                if (w_scrname.Equals(ac.ScreenName)) {
                    twGirlsForm.timeEv.set_nextTick_sync(
                            (twGirlsForm.Cmd_Timeline + ac.ScreenName),
                            KjTime.Now);
                }
            }
            else { inf_msg = inf_msg + "値＝" + w_id.ToString() + " に設定"; }

            inf_msg += "されました。";
            _f1.showUserMessage_direct(inf_msg, inf_msg, false);

            log(e_Mth + KjString.str_End);
        }
        catch(Exception ex) {
            eLog(e_Mth + ex.ToString());
        }
    }
  #endregion


  #region "#RM: Revoke MyAccount"

    /********************************************************************
     * このアカウントの使用停止
     * prms: InputEndEventArgs, .Select1=screen_name
     */
    private void revokeMyAccount_th(object[] prms)
    {
    // Retires the account named in Select1 by renaming its account file to .bak, refreshing the
    // account list and removing its timeline timer. With check1 == 1 it becomes a sub-account
    // instead: original app keys are required, the file is first copied into AccountDir\RT, the
    // sub-account link on the record tab is hidden, and after a login the original profile icon is
    // moved into RT\Icons.
    string e_Mth = "[revokeMyAccount_th]";
        try {
            if (twGirlsForm.DebugNow) { log( e_Mth + KjString.str_Enter); }

            InputEndEventArgs evA = prms[0] as InputEndEventArgs;
            string screen_name = evA.Select1;
            bool isOrgKeysRequired = false;
            if (evA.check1 == 1) {                  // Original Key 要求
                isOrgKeysRequired = true;
            }

            var ac = _f1.MyAccounts.get_AccountContainer(screen_name, false);  // CloneEntries も含める
            if (ac == null) {
                PopupMessage.execBy_DLG(_f1,
                    ("?「" + screen_name + "」のAccountContainerがありません"),
                    20, PopupMessage.DispMode.QuickSilver, _f1.Env);
                return;
            }

            // Without original client keys the sub-account path stops before touching any file and
            // opens the help page for setting them up.
            if (isOrgKeysRequired == true && ac.hasOriginalClientKeys() == false) {
                _f1.showUserMessage_cft((
                "!アカウント「" + ac.LongName + "」は、"
                + "オリジナルのアプリケーションキーを持っていません。"
                  + KjString.CrLf + KjString.CrLf
                + "このアカウントをサブアカウントに設定するには "
                + "オリジナルのアプリケーションキーを設定してください。"
                ), (ac.LongName + ": Sub-Account MUST has original App-Keys"), false);

            // ブラウザでオリジナルのアプリケーションキーターゲット表示
                _f1.Env.execWebApp( _f1.Env.HelpDir + "\\wt_loginNew_appNew.html" );
                return;
            }

            FileInfo f_Inf = null;
        // Copy file to RT
            string dh_acHistr;
            // This while loop runs at most once and works as a breakable block. It copies the file
            // only when original keys are required and AccountDir\RT exists, building the name
            // from get_fInfStrings parts 1 and 2 joined by a dot.
            while (isOrgKeysRequired)  {
                dh_acHistr = _f1.AccountDir + "\\RT";
                if (KjDir.Exists(dh_acHistr) == false ) {
                    break;
                }

                string[] wks;
                wks = KjFile.get_fInfStrings(ac.AccountFile);
                f_Inf = KjFile.copyFileAtoB(
                         ac.AccountFile,
                         (dh_acHistr + "\\" + wks[1] +"."+ wks[2]),
                         true);
                break;
            }

        // Rename
            string f_Res = null;
            // The rename happens in both modes and comes after the optional copy, so the RT copy
            // is made from the original file name.
            f_Res = KjFile.Rename(ac.AccountFile, (ac.AccountFile + ".bak"), true);

            _f1.MyAccounts.add_AccountContainerList(ac.ScreenName, null, false);//update

        // Timer event 使用停止
            twGirlsForm.timeEv.del_event_sync(twGirlsForm.Cmd_Timeline + ac.ScreenName);

            // f_Inf is null when no RT copy was made, so the account is simply revoked and the
            // login and icon steps are skipped.
            if (f_Inf == null) {	// Original Key OFF
                _f1.showUserMessage_cft((
                    "【" + ac.LongName + "】 このアカウントの使用を停止しました。"), (ac.LongName + ": Revoked"), false);
                return;
            }

        // 記録タブにある twsingle.exe 起動のリンクを非表示に(操作回数を減らす)
            _f1.execDlg_p1(
                    new twGirlsForm.DLG_p1(dlg_writeTab_SubAcLink_Visible), true);

        // Login
            string signinHtml = null;
            webLogin f_login = new webLogin(_f1);
            string n_id = ac.LongName;
            AccountContainer ac2;
            TripleStr http_rea;
            // The login is by long name, and it fills ac2 and http_rea, which the icon download
            // then uses.
            f_Res = f_login.Login(n_id, out ac2, out http_rea);
            if (twGirlsForm.DebugNow) {
                log(e_Mth +" Login() returned "+ f_Res);
            }
            if (f_Res.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) == false) {
            // Get Original Icon
                f_Res = f_login.get_originalProfileImage(ac2.ScreenName, -1, http_rea);
                if (twGirlsForm.DebugNow) {
                    log(e_Mth +" get_originalProfileImage() returned "+ f_Res);
                }
                if (f_Res.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) == false) {
                string[] words2;
                words2 = KjFile.get_fInfStrings(f_Res);
                string dir_wk;
                // The icon name is "icon " plus ac.Name with file-name characters converted, then
                // "@" and the screen name, then the downloaded file's extension. The file is moved
                // only when RT\Icons already exists.
                dir_wk = _f1.AccountDir + "\\RT\\Icons"
                    + "\\icon " + KjString.FilenameCharsConvert(ac.Name, 2)
                    + "@" + ac.ScreenName + "." + words2[2];
                if (KjDir.Exists(_f1.AccountDir + "\\RT\\Icons")) {
                    signinHtml = KjFile.Rename(f_Res,
                        dir_wk, true);
                    // signinHtml holds the moved icon path. Any NG result leaves it null, which
                    // selects the message asking for the icon to be set by hand.
                    if (signinHtml.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
                        signinHtml = null;
                    }
                }
            }}

        // 完了報告
            if (signinHtml == null) {
                _f1.showUserMessage_cft((
                    "【" + ac.LongName + "】 "
                  + "このアカウントをサブアカウント（予備）に設定しました。"
                  + KjString.CrLf
                  + "(※Drag&Drop用のアイコンファイルは手動で設定してください)"
                ), (ac.LongName + ": This account is moved to Sub-Account"), false);
                try {
                    // Both endings open the icon folder in a new Explorer window, and a failure
                    // there is ignored.
                    System.Diagnostics.Process.Start( "EXPLORER.EXE", "/n, \"" + powerRetweet.get_IconDir(_f1) + "\"" );
                } catch {}
                return;
            }
            else {
                _f1.showUserMessage_cft(false, (
                    "【" + ac.LongName + "】 "
                  + "このアカウントをサブアカウント（予備）に設定しました。"
                  + KjString.CrLf
                  + KjString.CrLf
                  + "Icon: \"" + signinHtml + "\""
                ), (ac.LongName + ": This account is moved to Sub-Account"), false, signinHtml, null, null);
                try {
                    System.Diagnostics.Process.Start( "EXPLORER.EXE", "/n, \"" + powerRetweet.get_IconDir(_f1) + "\"" );
                } catch {}
            }
            if (twGirlsForm.DebugNow) { log( e_Mth + KjString.str_End); }
        }
        catch (Exception ex) {
            eLog(e_Mth + ex.ToString());
            if (twGirlsForm.DebugNow) {
                MessageBox.Show(_f1, ex.ToString() );
            }
        }
    }

    /// <summary>
    /// Called through execDlg_p1 with a boxed bool. Any failure, including an argument that is not
    /// a bool, is ignored.
    /// </summary>
    private void dlg_writeTab_SubAcLink_Visible(object _bool)
    {
        try { _f1.writeTab_SubAcLink.Visible = (bool) _bool; }
        catch {}
    }
  #endregion


  #region "#TMs: Show User Timelines"

    /********************************************************************
     * 対象ユーザーのTimelineを開く
     * <param name="prms">[0] InputEndEventArgs, .Select1="ユーザー"</param>
     */
    private void getMyTweets_th(object[] prms)
    {
        // Looks up the timeline tab for the user in Select1 and passes its tab info as the default
        // tab to dlg_getMyTweetsDialog. When targetTab_get returns 2, the main timeline tab name
        // is used instead.
        try {
        // 引数
            InputEndEventArgs evA = prms[0] as InputEndEventArgs;
            string ivTabInfo;
            bool ivJpn;
            string dest = twGirlsForm.Cmd_Timeline + ScreenNameFilter.convToScrname( evA.Select1 );
            int color = _f1.targetTab_get(dest, out ivTabInfo, out ivJpn);
            if (color == 2) {
                color = 1;
                ivTabInfo = TwTabMngr.str_Timeline;
            }

            _f1.execDlg_p2(
                new twGirlsForm.DLG_p2(dlg_getMyTweetsDialog),
                prms, ivTabInfo);
        }
        catch {}
    }


    /* getMyTweets.dlg
     */
    private void dlg_getMyTweetsDialog(object _prms, object _pageid_str)
    {
    // Builds the get-tweets dialog for the account found from Select1: list 1 is the tab, list 2
    // the target user and list 3 the kind, plus a file-output checkbox. Select1 is kept in
    // UserStr0 for the OK handler.
    string e_Mth = "[dlg_getMyTweetsDialog]";
        try {
            log(e_Mth + KjString.str_Enter);

            object[] prms = _prms as object[];
            InputEndEventArgs evA = prms[0] as InputEndEventArgs;
            string pageid_str = _pageid_str as string;

            // 対象アカウントの確認
            var ac = _f1.MyAccounts.get_AccountContainer_alt(evA.Select1);
            if (ac == null) {
                var pop = new PopupMessage(_f1.Left - 10, _f1.Top - 10,
                            "?「" + evA.Select1 + "」のAccountContainerがありません",
                            30, _f1.Env);
                pop.TopLevel = true;
                pop.Show(_f1);
                return;
            }

           // [Form] Dialog
            var f_In = new KjInputForm(
                        _f1.Left +10, _f1.Top +10,
                        "アカウント「" + ac.LongName + "」を使用して、指定ユーザーの"
                        + " 全ツイート(限度あり) を取得し、表示します",
                        "Get Tweets and Show: " + ac.LongName,
                        _f1.Env);
            // Tab candidates in order are the passed tab info, a blank, the Timeline tab (asked to
            // come first), the parts of a "label (name)" selection, current and closed tabs
            // without search tabs, and "tmp".
            var buf_u = new StringUtil();
            buf_u.add(pageid_str);
            buf_u.add("");
            buf_u.Contains_nM(TwTabMngr.str_Timeline, StringUtil.opMode.MakeFirst);
            // separate (alt)label
                KjString wk = new KjString (evA.Select1);
                string alt_scrn;
                // Example: "Work (abc)" divided at "(" gives "@abc" after trimming ")" and the
                // label "Work" after trimming SpChars.
                if (wk.DivideRev("(", null)) {
                    alt_scrn = wk.DivLatter;
                    if (!string.IsNullOrEmpty(alt_scrn)) {
                        buf_u.add("@" + alt_scrn.Trim(')'));
                        string w_label = wk.DivFormer;
                        if (!string.IsNullOrEmpty(w_label)) {
                        buf_u.add(w_label.Trim (KjString.SpChars));
                        }
                    }
                }
            StringUtil fromT;
                fromT = _f1.targetTab_info(twGirlsForm.CTN_flags.CurrentAndClosed);
                if (fromT != null) {
                    fromT.deleteALL_if(TwTabMngr.str_Search, StringUtil.cmpMode.WithoutMnCHAR_LRound);
                    buf_u.moveFrom(fromT);
                }
            buf_u.add("tmp");
            f_In.set_selectList(1, ref buf_u, "Tab: 表示するタブ", false);
                // The tab name can be typed in, so it is converted to file-name characters,
                // trimmed of spaces and line breaks, and capped at 32 characters.
                f_In.P_FilenameCharConv[1] = 2;	// for tmpYYYY...
                f_In.P_TrimChars[1] = KjString.SpCrLfString;
                f_In.P_MaxLength[1] = 32;	// .tmpYYYYmmDD_HHMM...

            // Blank entries separate the groups: the own screen name, filter candidates, names
            // from follow.scrnames.add with 32 passed as the limit, then sample users. A separator
            // is added only after a group that added something.
            StringUtil tgtC = new StringUtil();	// for combo-box
            tgtC.add("@" + ac.ScreenName);
            tgtC.add("");
            if (_f1.ScnFilter.setScrnameCandidate(-1, ref tgtC) > 0) {
                tgtC.add("");
            }
            if (_f1.ScnFilter.addScreenNames_fromRegfile("follow.scrnames.add", 32, ref tgtC) > 0) {
                tgtC.add("");
            }
            addSampleUsers(ref tgtC);

            f_In.set_selectList(2, ref tgtC, "Target User: 取得対象ユーザーのScreenName (@abcd など)", false);
            _f1.ScnFilter.setScrnameParamSettings(ref f_In, 2);

            StringUtil kindCb = new StringUtil();
            kindCb.add( TwWatchInfo.str_TwAll + ": Postされた全てのツイート (reply含む)");
            kindCb.add( TwWatchInfo.str_TwPub + ": Postされたツイート (replyを除く)");
            kindCb.add( "DM: DM");
            kindCb.add( "Mnt: Mentions");
            kindCb.add( "Fav: Favorites");
            f_In.set_selectList(3, ref kindCb, "Kind: 取得内容", true);
            // Changing the kind toggles field 2: all tweets, public tweets and favorites show the
            // target user field, while DM and mentions hide it.
            f_In.add_onChageAction(3, "^s:", (TwWatchInfo.str_TwAll + ":"), 2, "vis:on/");
            f_In.add_onChageAction(3, "^s:", (TwWatchInfo.str_TwPub + ":"), 2, "vis:on/");
            f_In.add_onChageAction(3, "^s:", "DM:", 2, "vis:off/");
            f_In.add_onChageAction(3, "^s:", "Mnt:", 2, "vis:off/");
            f_In.add_onChageAction(3, "^s:", "Fav:", 2, "vis:on/");
            // Checkbox 1 arrives as check1 in the OK event and selects the file-output path.
            f_In.set_checkBox1("FileMode: ファイルに出力", false, 16);	// opt.2

            f_In.addEv_OnInputEnd(new KjInputForm.InputEndEventHandler(getMyTweetsDialogEv));
            f_In.Obligatory = 7;
            f_In.TopLevel = true;
            f_In.UserStr0 = evA.Select1;
            f_In.Show(_f1);
            log(e_Mth + KjString.str_End);
        }
        catch(Exception ex) {
            eLog(e_Mth + ex.ToString());
        }
    }


    /* OK-Event (getMyTweets.dlg)
     */
    private void getMyTweetsDialogEv(object s, InputEndEventArgs ev2)
    {
        // Does nothing on cancel. check1 == 1 starts getMyTweetsDialog_opt2_th and any other value
        // starts getMyTweetsDialogEnd_th, each on a Threader with priority -1 that receives ev2.
        try {	/* 全般操作失敗に備えて、try ... 外す場合は動作確認の徹底を */
            if (ev2.result == false) { return; }
            if (ev2.check1 != 1) {	// without file-output
            Threader te;
                te = new Threader(new Threader.X(getMyTweetsDialogEnd_th), ev2);
                te.priority = -1;
                te.go();
            }
            else {	// with file-output
            Threader tw;
                tw = new Threader(new Threader.X(getMyTweetsDialog_opt2_th), ev2);
                tw.priority = -1;
                tw.go();
            }
        }
        catch {}
    }


    /// <summary>
    /// File-output path that opens dlg_getMyTweetsDialog_opt2 through _f1.execDlg_p2 with the same
    /// prms and null as the second argument, swallowing any exception.
    /// </summary>
    private void getMyTweetsDialog_opt2_th(object[] prms)
    {
        try {
            _f1.execDlg_p2(
                new twGirlsForm.DLG_p2(dlg_getMyTweetsDialog_opt2), prms, null);
        }
        catch {}
    }
  #endregion


}//class accountSettings

}
