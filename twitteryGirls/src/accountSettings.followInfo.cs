/*
 * Runs two dialog flows on the main form _f1. In the first, a request whose Select3 prefix selects
 * tweets, favorites, DMs, mentions or public tweets opens an input form for output folder, file
 * name and timestamp options. Its end handler starts a worker thread that builds a tab id or
 * file-mode target and registers a watch, favorites, DM or mentions fetch with _f1. In the second,
 * a form picks an account, list type and screen name. Its handler fetches the follow list on a
 * worker thread and shows it in a multi-select form, or first opens a report-options form. Results
 * pass between steps as InputEndEventArgs inside object arrays or UserObj, so positions must match
 * on both sides.
 */
using KjFormClassNs;
using TorveNix;
using KjTcpIp;
using System;
using System.Collections;
using System.Windows.Forms;

namespace twitteryGirls
{
    public partial class accountSettings
    {
        /// <summary>
        /// Shows the export options form for a request already made in an earlier dialog. _prms
        /// must be an object array whose first item is that dialog's InputEndEventArgs: Select2 is
        /// the target id, Select3 the kind prefix and UserStr0 the account long name. If the
        /// account is not found, a popup is shown and no form opens.
        /// </summary>
        private void dlg_getMyTweetsDialog_opt2(object _prms, object _dummy)
        {
            string t1 = "[dlg_getMyTweetsDialog_opt2]";

            try
            {
                log(t1 + KjString.str_Enter);

                object[] po = _prms as object[];
                InputEndEventArgs ev3 = po[0] as InputEndEventArgs;

                string pureId = ev3.Select2;
                // Select3 prefix to kind: "Fav:" gives 1, "DM:" 2, "Mnt:" 3, the
                // TwWatchInfo.str_TwPub prefix 4, and anything else 0 (all tweets).
                // getMyTweetsDialogEnd_th repeats this mapping from the same event, so the two
                // must be changed together.
                int kind = 0;
                if (ev3.Select3.StartsWith("Fav:", StringComparison.Ordinal))
                {
                    kind = 1;
                }
                else if (ev3.Select3.StartsWith("DM:", StringComparison.Ordinal))
                {
                    kind = 2;
                }
                else if (ev3.Select3.StartsWith("Mnt:", StringComparison.Ordinal))
                {
                    kind = 3;
                }
                else if (ev3.Select3.StartsWith($"{TwWatchInfo.str_TwPub}:", StringComparison.Ordinal))
                {
                    kind = 4;
                }

                string longName1 = ev3.UserStr0;
                AccountContainer acnt_cont =
                    _f1.MyAccounts.get_AccountContainer_alt(longName1, false);
                if (acnt_cont == null)
                {
                    PopupMessage dlg11 =
                        new PopupMessage(_f1.Left - 10, _f1.Top - 10,
                        "?「" + longName1 + "」のAccountContainerがありません",
                        30, _f1.Env);
                    dlg11.TopLevel = true;
                    dlg11.Show(_f1);
                    return;
                }

                int x1 = _f1.Left + 10;
                int y1 = _f1.Top + 10;
                // Field 1 is the output folder, field 2 the file name without extension, and field
                // 3 the timestamp choice; the end thread reads them as Select1, Select2 and
                // Select3 of the new event.
                KjInputForm dlg1 = new KjInputForm(x1, y1,
                    "アカウント「" + acnt_cont.LongName + "」を使用して、@" + pureId
                    + " の 全ツイート(限度あり) をファイルに取得します。",
                    "Get @" + pureId + "'s tweets to the file: " + acnt_cont.LongName,
                    _f1.Env);

                StringUtil su3 = new StringUtil();
                su3.add(KjDir.DesktopDirectory);
                su3.add(KjDir.myDocDir);
                su3.add(_f1.Env.WorkDir);
                dlg1.set_selectList(1, ref su3, "Dir: 出力先フォルダ", false);
                // An empty folder is accepted here; the end thread then writes to a default file
                // on the desktop because KjDir.Exists fails for the folder.
                dlg1.P_CheckMode[1] = KjInputForm.CheckFlags.AllowEmpty;
                dlg1.set_browseMode(1, 'd', KjDir.DesktopDirectory);

                StringUtil su2 = new StringUtil();

                string sMode = string.Empty;
                if (kind == 0)
                {
                    sMode = "Tweets(All)";
                }
                else if (kind == 1)
                {
                    sMode = "Favorites";
                }
                else if (kind == 2)
                {
                    sMode = "DM";
                }
                else if (kind == 3)
                {
                    sMode = "Mentions";
                }
                else if (kind == 4)
                {
                    sMode = "Tweets(Pub)";
                }
                // Default file name is "@id Mode", for example "@abc Favorites" for kind 1; the
                // empty second entry is also offered as a choice.
                su2.add($"@{pureId} {sMode}");
                su2.add("");

                dlg1.set_selectList(2, ref su2, "Filename: 出力ファイル名" +
                    " (拡張子含まない)", false);
                dlg1.P_MaxLength[2] = 64;
                dlg1.P_FilenameCharConv[2] = 2;

                StringUtil su3a = new StringUtil();
                // Only the "No:" prefix is tested later: it sets bit 1 of addMode, so the exact
                // wording after the colon can change freely.
                su3a.add("Yes: 末尾に追加");
                su3a.add("No: 出力無し");
                dlg1.set_selectList(3, ref su3a, "TimeStamp: ツイート日時の出力", true);

                // The URL-removal checkbox is offered only for tweet exports (kind 0 or 4); when
                // it is checked, bit 2 of addMode is set.
                if (kind == 0 || kind == 4)
                {
                    dlg1.set_checkBox1("Remove URL: 含まれるURLは取り除く", false, 0);
                }

                KjInputForm.InputEndEventHandler evh3 =
                    new KjInputForm.InputEndEventHandler(dlg_getMyTweetsDialog_opt2Ev);
                dlg1.addEv_OnInputEnd(evh3);

                dlg1.Obligatory = 7;
                dlg1.TopLevel = true;
                // The original request event rides along in UserObj so the end handler can hand
                // both events to the worker thread.
                dlg1.UserObj = ev3;
                dlg1.Show(_f1);

                log(t1 + KjString.str_End);
            }
            catch (Exception ex)
            {
                eLog(t1 + ex.ToString());
            }
        }


        /// <summary>
        /// Does nothing when the form was cancelled. Otherwise it starts getMyTweetsDialogEnd_th
        /// with the array {original request, options result}, in that order, which the thread
        /// relies on. Exceptions are swallowed.
        /// </summary>
        private void dlg_getMyTweetsDialog_opt2Ev(object s, InputEndEventArgs ev3)
        {
            try
            {
                if (ev3.result == false)
                {
                    return;
                }

                InputEndEventArgs _f1_prm = ev3.UserObj as InputEndEventArgs;
                Threader
                    th = new Threader(getMyTweetsDialogEnd_th,
                                        new object[2] { _f1_prm, ev3 });
                th.priority = -1;
                th.go();
            }
            catch { }
        }

        /// <summary>
        /// Worker-thread end of the export. It works out the destination: a tab id taken from the
        /// original request, or else a file-mode string naming a text file. It then registers the
        /// fetch that matches the kind with _f1. prms[0] must be the original request event;
        /// prms[1], when present, is the options form result.
        /// </summary>
        private void getMyTweetsDialogEnd_th(object[] prms)
        {
            string t1 = "[getMyTweetsDialogEnd_th]";

            try
            {
                if (twGirlsForm.DebugNow)
                {
                    log(t1 + KjString.str_Enter);
                }

                InputEndEventArgs ev3_1 = null;
                InputEndEventArgs ev3_1_org = prms[0] as InputEndEventArgs;
                if (prms.Length >= 2)
                {
                    ev3_1 = prms[1] as InputEndEventArgs;
                }

                string pureId = ev3_1_org.Select2;
                int kind = 0;
                if (ev3_1_org.Select3.StartsWith("Fav:", StringComparison.Ordinal))
                {
                    kind = 1;
                }
                else if (ev3_1_org.Select3.StartsWith("DM:", StringComparison.Ordinal))
                {
                    kind = 2;
                }
                else if (ev3_1_org.Select3.StartsWith("Mnt:", StringComparison.Ordinal))
                {
                    kind = 3;
                }
                else if (ev3_1_org.Select3.StartsWith(TwWatchInfo.str_TwPub + ":", StringComparison.Ordinal))
                {
                    kind = 4;    // v170915
                }

                string longName1 = ev3_1_org.UserStr0;
                string pageId_str = null;
                // The original request supplies a tab id in Select1 unless its check1 is 1; an
                // empty or missing id falls through to file mode below.
                if (ev3_1_org.check1 != 1)
                {
                    pageId_str = ev3_1_org.Select1;
                }

                int addMode = 0;
                // File mode: build the output path and the addMode bits, then pack both into
                // pageId_str as the file-mode prefix followed by "✪", addMode, ":" and the path.
                if (string.IsNullOrEmpty(pageId_str))
                {
                    string filename1 = null;

                    // Runs at most once; each break ends the block. If the chosen folder does not
                    // exist, filename1 stays null and the desktop default is used. Bit 1 (no
                    // timestamps) is set only on this path, so the timestamp choice is ignored
                    // when the fallback is used.
                    while (ev3_1 != null)
                    {
                        if (!KjDir.Exists(ev3_1.Select1, true))
                        {
                            break;
                        }
                        // For example, folder C:\Out, name "@abc Tweets(All)" and TimeStamp "No:
                        // ..." give C:\Out\@abc Tweets(All).txt with addMode 1.
                        filename1 = ev3_1.Select1 + "\\" + ev3_1.Select2 + ".txt";
                        if (ev3_1.Select3.StartsWith("No:", StringComparison.Ordinal))
                        {
                            addMode = addMode | 1;
                        }
                        break;
                    }

                    // Bit 2 records the Remove URL checkbox whether or not the folder was found;
                    // with both bits set, addMode is 3 and the target reads "✪3:".
                    if (ev3_1.check1 == 1)
                    {
                        addMode = addMode | 2;
                    }

                    // Fallback name on the desktop: for DM the account long name, converted to
                    // file name characters, is used; for the other kinds "@" plus the target id.
                    // Kind 1 with target abc gives Desktop\@abc Favorites.txt.
                    if (filename1 == null)
                    {
                        filename1 = KjDir.DesktopDirectory + "\\";
                        if (kind == 2)
                        {
                            filename1 = filename1 +
                                KjString.FilenameCharsConvert(longName1, 2) + " ";
                        }
                        else
                        {
                            filename1 = filename1 + "@" + ev3_1_org.Select2 + " ";
                        }

                        if (kind == 0)
                        {
                            filename1 = filename1 + "Tweets(All)";
                        }
                        else if (kind == 1)
                        {
                            filename1 = filename1 + "Favorites";
                        }
                        else if (kind == 2)
                        {
                            filename1 = filename1 + "DM";
                        }
                        else if (kind == 3)
                        {
                            filename1 = filename1 + "Mentions";
                        }
                        else if (kind == 4)
                        {
                            filename1 = filename1 + "Tweets(Pub)";
                        }
                        filename1 = filename1 + ".txt";
                    }

                    // An existing output file is renamed to .bak first, so a new export does not
                    // mix with an older one at the same path.
                    KjFile.Rename(filename1, filename1 + ".bak", true);

                    // File Mode
                    pageId_str = twGirlsForm.fileMode_IdPrefix1
                        + "✪" + addMode + ":" + filename1;
                    // Backslashes in the path are doubled before the value is put into the
                    // commands below, including the quoted tab value of the #watch command.
                    pageId_str = pageId_str.Replace("\\", "\\\\");
                }

                if (twGirlsForm.DebugNow)
                {
                    log($"{t1} kind={kind} pageId_str={pageId_str}");
                }

                // The account is looked up again on this thread; if it is not found, an error
                // popup is shown and nothing is registered.
                AccountContainer acnt_cont =
                    _f1.MyAccounts.get_AccountContainer_alt(longName1, false);
                if (acnt_cont == null)
                {
                    PopupMessage.execBy_DLG(_f1,
                        "?「" + longName1 + "」のAccountContainerがありません",
                        20, PopupMessage.DispMode.error, _f1.Env);
                    return;
                }

                // Tweet exports go through a #watch command. An empty target falls back to the
                // account's own screen name, and the id is wrapped in scrname_OnceForAll and a
                // closing parenthesis. Kind 4 also adds a mode attribute with the public-tweets
                // marker.
                if (kind == 0 || kind == 4) // v170915
                {
                    if (string.IsNullOrEmpty(pureId))
                    {
                        pureId = acnt_cont.ScreenName;
                    }
                    pureId = scrname_OnceForAll + pureId + ")";
                    string s1 = "#watch: scr_name=\""
                        + pureId
                        + "\" tab=\"" + pageId_str + "\" interval=999";

                    if (kind == 4)
                    {    // v170915
                        s1 += " mode=\"" + TwWatchInfo.str_TwPub + "\"";
                    }

                    log($"{t1} account={acnt_cont.LongName}, cmd={s1}");

                    _f1.add_watch(s1, acnt_cont.ScreenName);
                }
                else if (kind == 1)
                {
                    string scr_name = acnt_cont.ScreenName;
                    // When the target is the account itself (case-insensitive compare), a null
                    // target is passed to add_favorites instead of the id.
                    if (scr_name.Equals(pureId, StringComparison.OrdinalIgnoreCase))
                    {
                        pureId = null;
                    }
                    _f1.add_favorites(scr_name, pureId, pageId_str);
                }
                else if (kind == 2)
                {
                    string scr_name = acnt_cont.ScreenName;
                    // DM and mention exports use only the account's screen name; the target id
                    // from the request is not passed on.
                    _f1.add_DM_ALL(scr_name, pageId_str);
                }
                else if (kind == 3)
                {
                    string scr_name = acnt_cont.ScreenName;
                    _f1.add_Mentions_ALL(scr_name, pageId_str);
                }

                if (twGirlsForm.DebugNow)
                {
                    log(t1 + KjString.str_End);
                }
            }
            catch (Exception ex)
            {
                eLog(t1 + ex.ToString());
                if (twGirlsForm.DebugNow)
                {
                    MessageBox.Show(_f1, ex.ToString());
                }
            }
        }

        /// <summary>
        /// Fetches the follower or following list of scr_name through getFollowStatus and returns
        /// its result string; a failure returns a string starting with KjString.NG_PREFIX and
        /// leaves infoTable null. If us_target is null it is created here for scr_name and
        /// add_count is reset. The requested count is add_count plus the target's current friends
        /// count (followingMode) or followers count. subInfo picks which table is returned as
        /// infoTable.
        /// </summary>
        public string get_followInfo(string longName, string scr_name, bool followingMode,
                               ref twUsersShow us_target,
                               int add_count, out Hashtable infoTable, bool subInfo, int pgsMsg = 50)
        {   // v170620
            string t1 = "[get_followInfo]";
            infoTable = null;

            try
            {
                if (twGirlsForm.DebugNow)
                {
                    t1 = string.Concat(t1, "[", longName, "]", "[ing=", followingMode, "]");
                    log(t1 + KjString.str_Enter);
                }

                // An empty screen name is derived from the account long name.
                if (string.IsNullOrEmpty(scr_name))
                {
                    scr_name = ScreenNameFilter.convToScrname(longName);
                }

                if (twGirlsForm.DebugNow)
                {
                    log($"{t1} scr_name={scr_name}");
                }

                // v170311
                if (us_target == null)
                {
                    us_target = new twUsersShow(_f1, scr_name);
                    add_count = 0;       // 初期化済み
                }

                int follow_count = add_count;
                int followCount = -1;

                if (followingMode)
                {
                    followCount = us_target.xml_FriendsCount;
                }
                else
                {
                    followCount = us_target.xml_FollowersCount;
                }
                // A negative count means the user profile could not be read; the call stops before
                // any list request is made.
                if (followCount < 0)
                {
                    string msg1 = KjString.NG_PREFIX + " Server Access Error -or- API Limit for " + longName;
                    eLog(msg1);
                    return msg1;
                }
                // For example, add_count 0 and 120 followers request 120 entries; a caller that
                // passes an existing us_target with add_count 30 requests 150.
                follow_count += followCount;

                // TCP CALL
                getFollowStatus follow_ref = new getFollowStatus(_f1);

                bool includeEntities_sts = false;
                bool includeEntities_fif = false;
                // Exactly one of the two include-entities flags is set: the one for the name table
                // when subInfo is true, otherwise the one for the status table.
                if (subInfo)
                {
                    includeEntities_fif = true;
                }
                else
                {
                    includeEntities_sts = true;
                }

                string result_str =
                    follow_ref.getStatusInfo(longName, scr_name, followingMode, follow_count, pgsMsg, out Hashtable infoXml, includeEntities_sts,
                                            out Hashtable infoNam, includeEntities_fif);

                // A failed list call is logged and returned with the method tag after the prefix,
                // so callers testing only the prefix still see the failure.
                if (result_str.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                {
                    string msg1 = t1 + " getStatusInfo() returned " + result_str;
                    eLog(msg1);
                    return KjString.NG_PREFIX + msg1;
                }
                else
                {
                    // A success result with the selected table missing is still reported as a
                    // failure, so a success return always comes with a non-null infoTable.
                    if (subInfo)
                    {
                        if (infoNam == null)
                        {
                            return KjString.NG_PREFIX +
                                " getStatusInfo() returned infoNam null";
                        }
                        infoTable = infoNam;
                    }
                    else
                    {
                        if (infoXml == null)
                        {
                            return KjString.NG_PREFIX +
                                " getStatusInfo() returned infoXml null";
                        }
                        infoTable = infoXml;
                    }
                }

                if (twGirlsForm.DebugNow)
                {
                    log(t1 + KjString.str_End + ", " + result_str);
                }
                return result_str;
            }
            catch (Exception e2)
            {
                eLog(t1 + e2.ToString());
                return KjString.NG_PREFIX + e2.ToString();
            }
        }

        /// <summary>
        /// Worker thread for the follow list. prms holds the account form result, an optional
        /// report-options result (may be null) and a bool. It fetches the list, may write a report
        /// file and open the resulting files, then turns the table into display triples and passes
        /// them to dlg_showFollowInfoDialog through _f1.execDlg_p2.
        /// </summary>
        private void showFollowInfo_th(object[] prms)
        {
            string t1 = "[showFollowInfo_th]";

            try
            {
                log(t1 + KjString.str_Enter);

                InputEndEventArgs ev1 = prms[0] as InputEndEventArgs;
                InputEndEventArgs ev3_1 = prms[1] as InputEndEventArgs;
                bool followingMode = (bool)prms[2];

                string longName1 = ev1.Select1;
                string scr_name = ev1.Select3;
                if (string.IsNullOrEmpty(scr_name))
                {
                    scr_name = ScreenNameFilter.convToScrname(longName1);
                }
                // The list type comes from the form's Select2 prefix, not from prms[2]; prms[2]
                // only decides the mode of the list dialog later.
                bool followingMode1 = false;
                if (ev1.Select2.StartsWith(SL_showFollowings, StringComparison.Ordinal))
                {
                    followingMode1 = true;
                }

                twUsersShow us_target = null;
                // subInfo false, so infoResult is the status table; 50 is passed as the
                // progress-message value.
                string result_str =
                    get_followInfo(longName1, scr_name, followingMode1,
                                    ref us_target, 0, out Hashtable infoResult,
                                    false, 50);

                if (result_str.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                {
                    eLog($"{t1} get_followersInfo({scr_name}) returned {result_str}");
                    PopupMessage.execBy_DLG(_f1, result_str, 30,
                           PopupMessage.DispMode.error, _f1.Env);
                    return;
                }

                // check outdir option
                string tmpFilename = null;
                int pageId = 0;

                // When the report checkbox is set, the folder comes from the options result if it
                // exists, otherwise WorkDir. The options Select2 is parsed as an integer into
                // pageId, which stays 0 when empty.
                if (ev1.check1 == 1)    // out to textfile
                {
                    if (ev3_1 != null && KjDir.Exists(ev3_1.Select1, true))
                    {
                        tmpFilename = ev3_1.Select1;
                    }
                    else
                    {
                        tmpFilename = _f1.Env.WorkDir;
                    }

                    if (ev3_1 != null && !string.IsNullOrEmpty(ev3_1.Select2))
                    {
                        KjString.convToInteger32(ev3_1.Select2, ref pageId);
                    }
                }

                // create report text
                result_str =
                    create_followInfoTextfile(scr_name, infoResult,
                                                followingMode1, ref tmpFilename,
                                                out string tmpFilename_tweetOut,
                                                pageId, out string tmpFilename_prof);
                log(t1 + " create_followInfoTextfile() returned " + result_str);

                if (result_str.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                {
                    if (twGirlsForm.DebugNow)
                    {
                        _f1.showUserMessage_cft("!" + t1 + result_str,
                                            t1 + result_str, false);
                    }
                }
                else
                {
                    if (KjFile.Exists(tmpFilename))
                    {
                        _f1.Env.execWebApp(tmpFilename, true);
                    }

                    if (KjFile.Exists(tmpFilename_prof))
                    {
                        _f1.Env.execWebApp(tmpFilename_prof, true);
                    }
                }

                // An empty or missing table ends with a popup naming the checked user and the
                // account used, and no list is shown.
                if (infoResult == null || infoResult.Count < 1)
                {
                    string str_itemname = "followers";
                    if (followingMode1) str_itemname = "followings";
                    PopupMessage.execBy_DLG(_f1,
                        "User @" + scr_name + " has NO " + str_itemname + ". (checked by " + longName1 + ")",
                        30, PopupMessage.DispMode.error, _f1.Env);
                    return;
                }

                int fCount = infoResult.Count;
                // Three strings per user: display text "name@id", the bare id as the selected
                // value, and the description. With 2 users the array has 6 entries, and the dialog
                // divides its length by 3 to get the user count.
                string[] xList2 = new string[fCount * 3];
                int iCount = 0;
                log($"{t1} followingMode={followingMode1} fCount={fCount}");

                if (fCount > 0)
                {
                    foreach (object fId in infoResult.Keys)
                    {
                        // name取出し
                        KjString xml1b = new KjString(infoResult[fId] as string);
                        // Each table value is XML text; name and description are read from it and
                        // HTML entities are decoded in two passes before display.
                        string str_name = xml1b.Xml_getElement_wConv("name");
                        str_name = HttpAccess.convHtmlmetaToString(str_name);
                        str_name = webPageFormParams.convFromHtmlMetaToChar(str_name);
                        if (twGirlsForm.DebugNow)
                        {
                            log(t1 + " name=" + str_name);
                        }

                        string str_fId = fId as string;
                        xList2[iCount] = str_name + "@" + str_fId;
                        iCount++;

                        // item2
                        xList2[iCount] = str_fId;
                        iCount++;

                        // desc取出し2
                        string str_desc = xml1b.Xml_getElement_wConv("description");
                        str_desc = HttpAccess.convHtmlmetaToString(str_desc);
                        str_desc = webPageFormParams.convFromHtmlMetaToChar(str_desc);
                        xList2[iCount] = str_desc;
                        iCount++;
                    }
                }

                // Parameter order is fixed: dlg_showFollowInfoDialog reads target, dialog mode
                // flag, long name, screen name and list type from these same positions.
                object[] prmpack = new object[5];
                prmpack[0] = us_target;
                prmpack[1] = followingMode;
                prmpack[2] = longName1;
                prmpack[3] = scr_name;
                prmpack[4] = followingMode1;

                _f1.execDlg_p2(dlg_showFollowInfoDialog, xList2, prmpack);
                log(t1 + KjString.str_End);
            }
            catch (Exception ex)
            {
                eLog(t1 + ex.ToString());
                if (twGirlsForm.DebugNow)
                {
                    MessageBox.Show(_f1, t1 + ex.ToString());
                }
            }
        }

        /// <summary>
        /// Builds the multi-select list of users from the triples made by showFollowInfo_th. The
        /// mode flag in _prmpack decides whether a selection opens profiles (0) or fills a
        /// direct-message recipient (1). The list type only changes the title texts.
        /// </summary>
        private void dlg_showFollowInfoDialog(object _neta, object _prmpack)
        {
            string t1 = "[dlg_showFollowInfoDialog]";

            try
            {
                log($"{t1}{KjString.str_Enter}");

                string[] xList = _neta as string[];
                object[] po = _prmpack as object[];
                twUsersShow us_target = po[0] as twUsersShow;
                int mode = 0;
                bool followingMode = (bool)po[1];
                if (followingMode) mode = 1;
                string longName = po[2] as string;
                string sel2_screen_name = po[3] as string;
                bool followingMode1 = (bool)po[4];
                string sttMes = "フォロワ";
                string msgStop = "Followers";
                if (followingMode1)
                {
                    sttMes = "フォロー中";
                    msgStop = "Followings";
                }

                int fCount = xList.Length / 3;
                int x1 = _f1.Left + 10;
                int y1 = _f1.Top + 10;

                KjSelectForm dlg1 = new KjSelectForm(x1, y1, _f1.Env,
                    xList, 0,
                    us_target.AtmarkedName + " " + sttMes + "一覧: 全" + fCount
                    + "件 (" + msgStop + " of @" + sel2_screen_name + ")");

                KjSelectForm.SelectOkEventHandler evh5 =
                    new KjSelectForm.SelectOkEventHandler(showFollowInfoDialog_Ev);
                dlg1.addEv_OnSelectOk(evh5);
                dlg1.TopLevel = true;
                dlg1.MultiSelect = true;
                dlg1.hideDisplay_value();
                dlg1.FormWidth = 800;
                dlg1.FormHeight = 350;
                // The select handler treats user_int 1 as DM mode and uses user_str as the sending
                // account, so these two values must keep that meaning.
                dlg1.set_userParam(mode, longName);

                // Moving through the list calls dlg_selectformOpt_showUserInfo for the current
                // item.
                dlg1.noticeCurrentItem = dlg_selectformOpt_showUserInfo;

                string selTitle = "Webブラウザで表示するユーザーの選択";
                if (mode == 1)
                {
                    selTitle = "DM送信先の選択";
                }

                if (followingMode1)
                {
                    selTitle = selTitle + " (以下のユーザーは @" + sel2_screen_name + " がフォローしています)";
                }

                dlg1.SelectionTitle = selTitle;
                dlg1.Show(_f1);
                log($"{t1}{KjString.str_End}");
            }
            catch (Exception e)
            {
                eLog($"{t1}{e.ToString()}");
            }
        }

        private void showFollowInfoDialog_Ev(object s, SelectOkEventArgs ev)
        {
            string t1 = "[showFollowerPageDialog_Ev]";

            try
            {
                log($"{t1}{KjString.str_Enter}");

                if (ev.user_int == 1)
                {   // DM MODE
                    string user_sName = ev.user_str;
                    KjString xml1 = new KjString(ev.selectedValue);
                    StringUtil su1 = xml1.split_byStr(ev.Separator);

                    string tmp = su1?.getTop(true);      // ここでは1つのみ処理
                    if (string.IsNullOrEmpty(tmp))
                    {
                        return;
                    }
                    log($"{t1}[DM MODE] tmp={tmp}");
                    tmp = ScreenNameFilter.convToScrname(tmp);
                    _f1.writeTab_setDmText(user_sName, "@" + tmp + " ");
                    return;
                }

                Threader
                    th = new Threader(showFollowInfoDialogEv_th, new object[1] { ev });
                th.priority = -2;    // 2だとメッセージチェックができないので下げる
                th.go();
                log($"{t1}{KjString.str_End}");
            }
            catch (Exception e)
            {
                eLog($"{t1}{e.ToString()}");
                if (twGirlsForm.DebugNow)
                {
                    MessageBox.Show(_f1, t1 + e.ToString());
                }
            }
        }

        /// <summary>
        /// Splits the selected values by the form's separator and opens one profile web page per
        /// value, waiting 250 ms between pages. num is checked after each open, so at most 51 pages
        /// open: the 51st makes num 51, which ends the loop before another wait.
        /// </summary>
        private void showFollowInfoDialogEv_th(object[] prms)
        {
            string t1 = "[showFollowInfoDialogEv_th]";

            try
            {
                log($"{t1}{KjString.str_Enter}");
                SelectOkEventArgs ev = prms[0] as SelectOkEventArgs;
                KjString xml1 = new KjString(ev.selectedValue);
                StringUtil su1 = xml1.split_byStr(ev.Separator);

                int num = 0;

                while (su1 != null)
                {
                    string tmp = su1.getTop(true);
                    if (tmp == null)
                    {
                        break;
                    }
                    log($"{t1} tmp={tmp}");

                    string url1 = "http://twitter.com/" + tmp;
                    _f1.Env.execWebApp(url1);

                    num++;
                    if (num > 50)
                    {
                        break;
                    }
                    System.Threading.Thread.Sleep(250);
                }
                log($"{t1}{KjString.str_End}");
            }
            catch (Exception e)
            {
                eLog($"{t1}{e.ToString()}");
            }
        }

        /// <param name="pageId">
        ///  0: Global<br/>
        ///  1-: Tab Page
        /// </param>
        public void showFollowerDitailInfoDialog(int pageId, string target_scrname,
                                            bool followingMode, int selctFocus)
        {
            string t1 = $"[showFollowerDitailInfoDialog][pageId={pageId}]";

            string sn;
            try
            {
                log($"{t1}{KjString.str_Enter}");

                int x1 = _f1.Left + 10;
                int y1 = _f1.Top + 10;

                KjInputForm dlg1 = new KjInputForm(x1, y1, "ScreenNameで指定したユーザーの"
                    + "フォロワまたはフォロー中ユーザーを一覧で表示", "Show Followers or Followings",
                    _f1.Env);

                if (twGirlsForm.DebugNow)
                {
                    dlg1.Log = _log;
                }

                // The account of the selected tweet on this page, when found, is listed first with
                // an empty separator entry; the full list of own accounts follows.
                StringUtil su1 = _f1.ScnFilter.getMyLongname_fromSelectedTweet(pageId);
                if (su1 == null)
                {
                    su1 = new StringUtil();
                }
                else
                {
                    su1.add("");
                }
                _f1.MyAccounts.get_MyLongnameList_ex(ref su1);
                if (su1.Length < 1)
                {
                    MessageBox.Show(_f1, "アカウントの登録がありません");
                    return;
                }
                dlg1.set_selectList(1, ref su1, "Your Account: 参照に使用する(あなたの)アカウント", true);
                dlg1.P_MinLength[1] = 5;

                StringUtil s1 = new StringUtil();

                // Runs at most once: the given name gets a leading "@" and is dropped when it is
                // still shorter than 4 characters, so "ab" becomes "@ab" (3 characters) and is not
                // listed.
                while (!string.IsNullOrEmpty(target_scrname))
                {
                    if (target_scrname[0] != '@')
                    {
                        target_scrname = "@" + target_scrname;
                    }
                    if (target_scrname.Length < 4)
                    {
                        break;
                    }
                    s1.add(target_scrname);
                    s1.add("");
                    break;
                }

                sn = _f1.ScnFilter.getScreenName_grBox1MsgboxSelectedText(pageId);
                if (sn != null) s1.add(sn);

                sn = _f1.ScnFilter.getScreenName_fromString(KjFormCls.getClipboard(null));
                if (sn != null) s1.add(sn);

                // 該当ページの選択中ツイート
                _f1.ScnFilter.getScreenName_fromSelectedTweet(pageId,
                    ScreenNameFilter.SnAddMode.ALL, ref s1);

                sn = _f1.ScnFilter.getScreenName_fromClipboard();
                if (sn != null) s1.add(sn);

                // An empty entry is added after the candidate groups here and after each later
                // group that added names, separating them in the list.
                s1.add("");

                int sn_cnt = 0;
                sn_cnt += _f1.ScnFilter.addScreenNames_fromRegfile(
                    "follow.scrnames.add", 8, ref s1);
                sn_cnt += _f1.ScnFilter.addScreenNames_fromRegfile(
                    "follow.scrnames.del", 8, ref s1);
                if (sn_cnt > 0)
                {
                    s1.add("");
                }

                // 現存するページより
                if (_f1.ScnFilter.collectScreenNames(pageId, 32, true, ref s1) > 0)
                {
                    s1.add("");
                }

                // 自分のアカウント
                if (_f1.MyAccounts.get_MyScrnameList("@", true, ref s1) > 0)
                {
                    s1.add("");
                }

                addSampleUsers(ref s1);

                StringUtil s2 = new StringUtil();
                s2.add(SL_showFollowers + " フォロワ (Followers)");
                string selstr = "";
                // The "$$SELECTED:" prefix marks the followings entry when the caller asks for
                // following mode.
                if (followingMode)
                {
                    selstr = "$$SELECTED:";
                }
                s2.add(selstr + SL_showFollowings + " フォロー中ユーザー (Followings)");

                dlg1.set_selectList(2, ref s2, "UserType: ユーザー一覧の種類", true);

                dlg1.set_selectList(3, ref s1, "ScreenName: フォロワを表示するユーザー", false);
                _f1.ScnFilter.setScrnameParamSettings(ref dlg1, 3);

                // check1 of the result is this report checkbox; the end handler uses it to choose
                // between listing at once and asking for report options first.
                dlg1.set_checkBox1("UserReport: リポート作成(テキストファイル)", false, 0);

                KjInputForm.InputEndEventHandler evh6 =
                    new KjInputForm.InputEndEventHandler(showFollowerDitailInfoDialogEv);
                dlg1.addEv_OnInputEnd(evh6);

                dlg1.Obligatory = 7;
                dlg1.TopLevel = true;
                // Only fields 2 and 3 are accepted as the initial focus; other values keep the
                // form's default.
                if (selctFocus == 2 || selctFocus == 3)
                {
                    dlg1.SelectFocus = selctFocus;
                }
                dlg1.Show(_f1);
            }
            catch (Exception e)
            {
                if (twGirlsForm.DebugNow)
                {
                    MessageBox.Show(_f1, t1 + e.ToString());
                }
                eLog(t1 + e.ToString());
            }
        }

        /// <summary>
        /// Ignores cancel. Without the report checkbox, showFollowInfo_th starts at once with a
        /// null options result and false, so the list opens in browse mode. With it, a worker
        /// thread asks _f1 to show the report-options form first. Exceptions are swallowed.
        /// </summary>
        private void showFollowerDitailInfoDialogEv(object s, InputEndEventArgs ev1)
        {
            try
            {
                if (ev1.result == false)
                {
                    return;
                }

                if (ev1.check1 != 1)
                {
                    Threader t1 = new Threader(showFollowInfo_th,
                        new object[3] { ev1, null, false });
                    t1.priority = -1;
                    t1.go();
                }
                else
                {
                    Threader t2 = new Threader(showFollowDitailInfoDialog_th, new object[1] { ev1 });
                    t2.priority = -1;
                    t2.go();
                }
            }
            catch { }
        }

        /// <summary>
        /// Worker-thread step that passes the account form result to
        /// showFollowDitailInfoDialogPage2 through _f1.execDlg_p1.
        /// </summary>
        private void showFollowDitailInfoDialog_th(object[] prms)
        {
            try
            {
                _f1.execDlg_p1(showFollowDitailInfoDialogPage2, prms[0]);
            }
            catch { }
        }

        /// <summary>
        /// Shows the report-options form for the chosen user: output folder and an optional
        /// follower-count threshold for a pick-up list. The account form result is kept in UserObj
        /// so showFollowDitailInfoDialogPage2Ev gets both results. A non-InputEndEventArgs argument
        /// returns without showing anything.
        /// </summary>
        private void showFollowDitailInfoDialogPage2(object _ev1)
        {
            string t1 = "[showFollowDitailInfoDialogPage2]";

            try
            {
                log($"{t1}{KjString.str_Enter}");

                InputEndEventArgs ev1 = _ev1 as InputEndEventArgs;
                if (ev1 == null)
                {
                    return;
                }

                int x1 = _f1.Left + 15;
                int y1 = _f1.Top + 15;

                // 出力ディレクトリ指定要
                KjInputForm dlg2 = new KjInputForm(x1, y1,
                    "@" + ev1.Select3 + " のユーザーリポートのオプション ("
                    + ev1.Select2 + ")",
                    "User Report Option: @" + ev1.Select3 + " " + ev1.Select2, _f1.Env);
                if (twGirlsForm.DebugNow)
                {
                    dlg2.Log = _log;
                }

                StringUtil s1 = new StringUtil();
                s1.add(KjDir.myDocDir);
                s1.add(KjDir.DesktopDirectory);
                dlg2.set_selectList(1, ref s1, "Output Dir: 出力先フォルダ", true);
                dlg2.set_browseMode(1, 'd', KjDir.myDocDir);

                StringUtil InputItemS = new StringUtil();
                // Each choice starts with the number and is followed by a label; the
                // trailing-character and trim settings of field 2 together with the 0 to
                // int.MaxValue range work on the number entered or chosen.
                InputItemS.add("0  (不要)");
                InputItemS.add("10000  (1万件以上のフォロワのいるユーザーをピックアップ)");
                InputItemS.add("20000  (2万件)");
                InputItemS.add("30000  (3万件)");
                dlg2.set_selectList(2, ref InputItemS, "PickUp: ピックアップの作成 (optional)", false);
                dlg2.set_intRange(2, 0, int.MaxValue);
                dlg2.set_ImeMode(2, ImeMode.Off);

                dlg2.P_TailChars[2] = KjString.SpCrLfString;
                dlg2.P_TrimChars[2] = KjString.SpCrLfString;

                KjInputForm.InputEndEventHandler evh7 =
                    new KjInputForm.InputEndEventHandler(showFollowDitailInfoDialogPage2Ev);
                dlg2.addEv_OnInputEnd(evh7);

                // Obligatory is 1 here, where the other forms in this file use 7.
                dlg2.Obligatory = 1;
                dlg2.UserObj = ev1;
                dlg2.TopLevel = true;
                dlg2.Show(_f1);
            }
            catch (Exception ex)
            {
                if (twGirlsForm.DebugNow)
                {
                    MessageBox.Show(_f1, t1 + ex.ToString());
                }
                eLog(t1 + ex.ToString());
            }
        }
    }
}
