/*
 * Exports a user's follower or following list to text reports, from a live fetch or from a saved
 * cache, and rates the accounts in it by their follower and following counts. On the live path,
 * createFollowersListTextfile_th runs on a worker thread and passes the fetched table to
 * create_followInfoTextfile; the cache path, createFollowListTextfileCache_cft, does the same with
 * a table loaded from disk. create_followInfoTextfile writes a screen-name list, an optional
 * detailed user report and an optional list of users over a follower threshold; isBadUser scores
 * each user and userReport_writeJudge turns the share of good users into a rating. The re-follow
 * path chains a dialog, an option dialog and a worker thread that collects followers not followed
 * back and hands them to a further dialog.
 */
using System;
using System.Threading;
using System.IO;
using System.Windows.Forms;
using System.Collections;
using TorveNix;
using KjTcpIp;
using KjFormClassNs;

using PopupMessage = KjFormClassNs.PopupMessage;

namespace twitteryGirls
{
    public partial class accountSettings
    {

        /// <summary>
        /// Input-end handler for the second page of the follow-detail dialog. If the dialog was
        /// confirmed, it starts showFollowInfo_th on a background Threader with the first-page
        /// args, this page's args and false. Any exception is swallowed.
        /// </summary>
        private void showFollowDitailInfoDialogPage2Ev(object s, InputEndEventArgs ev2)
        {
            try
            {
                if (!ev2.result) return;
                // The first page's event args travel in this page's UserObj, so both pages'
                // answers reach the thread.
                InputEndEventArgs ev = ev2.UserObj as InputEndEventArgs;
                TorveNix.Threader th = new TorveNix.Threader(
                    new TorveNix.Threader.X(showFollowInfo_th),
                    new object[] { ev, ev2,
                            false,
                    });
                th.priority = -1;   //アプリ終了と共に終了させる
                th.go();
            }
            catch { }
        }

        /// <summary>
        /// キャッシュファイルからフォロワ一覧テキストファイルを作成する
        /// </summary>
        private void createFollowListTextfileCache_cft(string tg_scrname, bool followingMode)
        {
            // Runs on the caller's thread. When called from createFollowersListTextfile_th, that
            // is a worker thread, so the five-second sleep below does not block the form.
            string dbp = "[createFollowListTextfileCache_cft]";
            try
            {
                log(dbp + KjString.str_Enter);

                getFollowStatus gfs = new getFollowStatus(_f1);

                // Asks getFollowStatus for the cache file path of this user and mode. A null or
                // empty path means no cache exists, and the user is told so in Japanese and
                // English.
                string canifle = gfs.sfCacheFile(tg_scrname, followingMode, -1);
                if (string.IsNullOrEmpty(canifle))
                {
                    string target_n = "フォロワ";
                    string target_e = "Followers";
                    if (followingMode)
                    {
                        target_n = "フォロー中";
                        target_e = "Followings";
                    }

                    _f1.showUserMessage_cft(
                        "! @" + tg_scrname + " の" + target_n + "一覧のキャッシュファイルはありません。",
                        "No Cache File for @" + tg_scrname + " " + target_e + " list", false);
                    return;
                }

                string f;
                Hashtable info = null;
                f = canifle;
                info = gfs.load_sfCache(f);

                // Falls back through sibling files in a fixed order: the base name, then name+"2",
                // name+".bak", name+"2.bak". The first one that loads a non-empty table wins. For
                // example, if the base file is empty and the "2" file holds 40 entries, the ".bak"
                // files are never read.
                if (info == null || info.Count <= 0)
                {
                    f = canifle + "2";
                    info = gfs.load_sfCache(f);
                    if (info == null || info.Count <= 0)
                    {
                        f = canifle + ".bak";
                        info = gfs.load_sfCache(f);
                        if (info == null || info.Count <= 0)
                        {
                            f = canifle + "2.bak";
                            info = gfs.load_sfCache(f);
                        }
                    }
                }

                // If all four candidates came back null or empty, the outcome is the same as
                // having no cache file at all.
                if (info == null || info.Count < 1)
                {
                    string target_n = "フォロワ";
                    string target_e = "Followers";
                    if (followingMode)
                    {
                        target_n = "フォロー中";
                        target_e = "Followings";
                    }

                    _f1.showUserMessage_cft(
                        "! @" + tg_scrname + " の" + target_n + "一覧のキャッシュファイルはありません。",
                        "No Cache File for @" + tg_scrname + " " + target_e + " list", false);
                    return;
                }

                // urep_dir goes in as the work directory so that a user report is also written. On
                // return it holds the report's full path if the report was created.
                string urep_dir = _f1.Env.WorkDir;
                string judge;
                string pname;
                // pickup is 0 here, so no over-threshold file is made, and pname stays null.
                f = create_followInfoTextfile(tg_scrname,
                    info, followingMode, ref urep_dir, out judge, 0, out pname);
                if (f.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                {
                    eLog(dbp + " create_followInfoTextfile() returned " + f);
                    PopupMessage.execBy_DLG(_f1, f, 30, PopupMessage.DispMode.Error, _f1.Env);
                    return;
                }
                string theF = f;
                // The name list is opened first. The report is opened only after the popup and the
                // delay below.
                _f1.Env.execWebApp(theF, true, null, null);    //createした結果を開く

                PopupMessage.execBy_DLG(_f1,
                    "ユーザー @" + tg_scrname +
                    "をフォローしているユーザー(" +
                    info.Count +
                    "件)のリストを" + KjString.CrLf +
                    "「" + theF +
                    "」" + KjString.CrLf +
                    "に作成しました",
                    60, (PopupMessage.DispMode)(
                    PopupMessage.DispMode.OpenDirOnDesktopButton |
                    PopupMessage.DispMode.Information |
                    PopupMessage.DispMode.CanNotAutoCancel), _f1.Env);

                // After a successful report, urep_dir names a file, so this check decides whether
                // there is a report to open.
                if (KjFile.Exists(urep_dir, false))  //アスキー名ならOK(短い名前なら存在し始めるが)
                {
                    System.Threading.Thread.Sleep(5000);    //メインをさきに開くために少し待つ
                    _f1.Env.execWebApp(urep_dir, true, null, null);    //createした結果を開く
                }

                log(dbp + KjString.str_End);
                return;
            }
            catch (Exception e)
            {
                eLog(dbp + e.ToString());
                if (twGirlsForm.DebugNow) MessageBox.Show(_f1, dbp + e.ToString());
                return;
            }
        }



        /// <summary>
        /// urep_dirが空でない値を返した場合、それがユーザレポートのファイル名
        /// </summary>
        private void createFollowersListTextfile_th(object[] prms)
        {
            string dbp = "[createFollowersListTextfile_th]";
            try
            {
                log(dbp + KjString.str_Enter);
                string f;
                // prms[0] is the dialog's InputEndEventArgs and prms[1] is a boxed bool. True
                // means the following list, false means the follower list.
                InputEndEventArgs ev = prms[0] as InputEndEventArgs;
                bool followingMode = (bool)prms[1];
                // When check1 is 1, the cache path takes over completely, and Select3 is used as
                // the target screen name.
                if (ev.check1 == 1)
                {
                    //「過去」のキャッシュファイルを利用するモード
                    createFollowListTextfileCache_cft(ev.Select3, followingMode);
                    return;
                }

                Hashtable info;
                twUsersShow ttp = null;
                // Fetches the list live through get_followInfo, using Select1 and Select3. Any
                // result that starts with NG_PREFIX is treated as an error and shown in a popup.
                f = get_followInfo(ev.Select1, ev.Select3, followingMode, ref ttp, 0, out info, false, 50);
                if (f.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                {
                    eLog(dbp + " get_followersInfo() returned " + f);
                    PopupMessage.execBy_DLG(_f1, f, 30, PopupMessage.DispMode.Error, _f1.Env);
                    return;
                }

                // Same report handling as the cache path. The work directory goes in, and the
                // report path comes back in urep_dir if the report was written.
                string urep_dir = _f1.Env.WorkDir;
                string judge; //未使用
                string pname;
                f = create_followInfoTextfile(ev.Select3,
                    info, followingMode, ref urep_dir, out judge, 0, out pname);
                if (f.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                {
                    eLog(dbp + " create_followInfoTextfile() returned " + f);
                    PopupMessage.execBy_DLG(_f1, f, 30, PopupMessage.DispMode.Error, _f1.Env);
                    return;
                }
                string theF = f;
                _f1.Env.execWebApp(theF, true, null, null);
                PopupMessage.execBy_DLG(_f1,
                    "ユーザー @" + ev.Select3 +
                    " をフォローしているユーザー(" +
                    info.Count +
                    "件)のリストを" + KjString.CrLf +
                    "「" + theF +
                    "」" + KjString.CrLf +
                    "に作成しました",
                    60, (PopupMessage.DispMode)(
                    PopupMessage.DispMode.OpenDirOnDesktopButton |
                    PopupMessage.DispMode.Information |
                    PopupMessage.DispMode.CanNotAutoCancel), _f1.Env);

                if (KjFile.Exists(urep_dir, false))  //アスキー名ならOK(短い名前なら存在し始めるが)
                {
                    System.Threading.Thread.Sleep(5000);    //メインをさきに開くために少し待つ
                    _f1.Env.execWebApp(urep_dir, true, null, null);    //createした結果を開く
                }
                log(dbp + KjString.str_End);
            }
            catch (Exception e)
            {
                eLog(dbp + e.ToString());
                if (twGirlsForm.DebugNow)
                {
                    MessageBox.Show(_f1, dbp + e.ToString());
                }
            }
        }

        /// <summary>
        /// 目的のユーザーがフォローしているユーザーの情報を指定のディレクトリにテキストファイルとして作成する。
        /// </summary>
        /// <param name="scrname">目的のユーザ(@は前置しても省略しても可)</param>
        /// <param name="info">getFollowingInfo_core()からの戻り</param>
        /// <param name="followingMode">true=following false=followers</param>
        /// <param name="urep_dir">非空文字列渡すと使用レポートファイルを作成。返り値はurep_dirの値に更新されます</param>
        /// <param name="judge">信頼度</param>
        /// <param name="pickup">フォロワ数がpickup件以上のユーザーを抜粋してテキストファイルを作成する。0にすると何もしない。</param>
        /// <param name="pickup_fname">抽出テキストファイルの完全パス名を返す。</param>
        /// <returns>エラーのときは、TorveNix.KjString.NGEX_PREFIX またはTorveNix.KjString.NG_PREFIXを先頭に付けた文字列。作成したユーザー名リストファイルの完全パス名を返す。</returns>
        public string create_followInfoTextfile(string scrname, Hashtable info,
            bool followingMode, ref string urep_dir, out string judge, int pickup, out string pickup_fname)
        {
            // judge and pickup_fname are cleared before the try block, so every early return and
            // the exception path leave them null unless a report or pickup file is completed.
            string dbp = "[create_followInfoTextfile][" + scrname + "]";
            judge = null;
            pickup_fname = null;
            try
            {
                if (twGirlsForm.DebugNow)
                {
                    log(dbp + TorveNix.KjString.str_Enter + ", followingMode=" + followingMode);
                }
                // A leading or trailing '@' is stripped, so "@abc" and "abc" produce the same file
                // names.
                scrname = scrname.Trim('@');

                string f2 = "followers";
                if (followingMode) f2 = "followings";
                // An empty or null table gives an NG_PREFIX message and no files are touched.
                if (info == null || info.Count < 1)
                {
                    return KjString.NG_PREFIX + "No " + f2 + " for @" + scrname;
                }

                // FilenameCharsConvert turns the screen name into the part of the file name. For
                // example, followers of abc give "followers abc.txt" in sfCacheDir.
                int udcount = info.Count;
                string fname_part = KjString.FilenameCharsConvert(scrname, 2);
                //ユーザー名リストは必ず作成する。
                string w0 = _f1.sfCacheDir + @"\" + f2 + " " + fname_part + ".txt";
                // Any previous list is renamed to .bak before the new file is opened afresh. Only
                // one older copy is kept.
                KjFile.Rename(w0, w0 + ".bak", true);
                KjLog w = new KjLog(w0, false);
                w.writeText_openAfresh(null, true);  //openAfresh
                w.writeText_one("// ユーザー名リスト(" + f2 + " ScreenName List of @" + scrname + ")");
                w.writeText_one("//  Created:" + KjTime.convTicksToString(-1, ""));
                w.writeText_one("//  This file is: " + w.FileName);
                w.writeText_one("//  " + f2 + " count: " + udcount);
                w.writeText_one("// ");

                if (twGirlsForm.DebugNow) log(dbp + " urep_dir=" + urep_dir);
                // w2 and w3 stay null unless their files open. Every later write checks for null,
                // so a failed open just skips that output.
                KjLog w2 = null;    //Detail User Report LogFile
                KjLog w3 = null;    //PickUp Followers/followings Log

                // The loop runs at most once and is used as a block that can be left early with
                // break. An empty urep_dir skips both the report and the pickup file. The pickup
                // file is only tried after the report opened.
                while (!string.IsNullOrEmpty(urep_dir))
                {
                    string w1 = urep_dir + @"\" + f2 + " " + fname_part + ".UserReport.txt";
                    KjFile.Rename(w1, w1 + ".bak", true);
                    w2 = new KjLog(w1, true);    //canBeEmptyObj
                    if (!w2.writeText_openAfresh(null, true))
                    {
                        w2 = null;  //openに失敗したらnullにして以後処理しない
                        break;
                    }
                    w2.writeText_one("// USER REPORT (" + KjTime.convTicksToString(-1, "") + ")");
                    w2.writeText_one("//  Source: " + f2 + " of @" + scrname + " (" + udcount + " users)");
                    w2.writeText_one("//  This file is: " + w2.FileName);
                    w2.writeText_one("//  ScreenName List is: " + w.FileName);
                    w2.writeText_one("// ");
                    if (twGirlsForm.DebugNow) log(dbp + " w2=" + w2.FileName);

                    // pickup below 1 means no over-threshold file. The report alone is kept.
                    if (pickup < 1) break;

                    //抜粋ファイル
                    w1 = urep_dir + @"\" + f2 + " " + fname_part + ".Over" + pickup + ".txt";
                    KjFile.Rename(w1, w1 + ".bak", true);
                    w3 = new KjLog(w1, true);    //canBeEmptyObj
                    if (!w3.writeText_openAfresh(null, true))
                    {
                        w3 = null;  //openに失敗したらnullにして以後処理しない
                        break;
                    }
                    w3.writeText_one("// Over " + pickup + " followers (" + KjTime.convTicksToString(-1, "") + ")");
                    w3.writeText_one("//  Source: " + f2 + " of @" + scrname + " (" + udcount + " users)");
                    w3.writeText_one("//  This file is: " + w3.FileName);
                    w3.writeText_one("//  ScreenName List is: " + w.FileName);
                    w3.writeText_one("// ");
                    if (twGirlsForm.DebugNow) log(dbp + " w3=" + w3.FileName);
                    break;
                }

                if (twGirlsForm.DebugNow)
                {
                    log(dbp + " " + f2 + " count=" + udcount);
                }

                // bad_count only grows while the report is being written. Without a report it
                // stays 0 and no judgment is made.
                int bad_count = 0;
                if (udcount > 0)
                {
                    // Keys are screen names and values are per-user XML text. Hashtable
                    // enumeration order is undefined, so lines are not sorted.
                    foreach (object ukey in info.Keys)
                    {
                        string sukey = ukey as string;
                        KjString kstr = new KjString(info[ukey] as string);
                        if (twGirlsForm.DebugNow)
                        {
                            log(dbp + sukey + " xml: " + kstr.String);
                        }
                        // The display name has HTML entities decoded twice, by two different
                        // helpers, before it is written.
                        string nm = kstr.Xml_getElement_wConv("name", "");
                        nm = KjTcpIp.HttpAccess.convHtmlmetaToString(nm);
                        nm = webPageFormParams.convFromHtmlMetaToChar(nm);
                        if (twGirlsForm.DebugNow)
                        {
                            log(dbp + " name=" + nm);
                        }
                        string bio = kstr.Xml_getElement_wConv("description", "");
                        bio = KjTcpIp.HttpAccess.convHtmlmetaToString(bio);
                        KjString bio_kstr = new KjString(webPageFormParams.convFromHtmlMetaToChar(bio));
                        bio_kstr.swap_str(KjString.CrLf, ' ', true);
                        bio_kstr.swap_chars(KjString.CrLf + "\u3000\t", " ", true);
                        while (bio_kstr.indexOf("  ") >= 0)
                        {
                            bio_kstr.swap_str("  ", ' ', true);
                        }
                        bio_kstr.Trim("", KjString.SpCrLfChars);
                        // The name-list line is the screen name, a space, then the name and
                        // cleaned bio packed by yinyangPack under "description". The same line is
                        // reused for the pickup file.
                        string ln5 = KjString.yinyangPack(nm, "description", bio_kstr.String);
                        w.writeText_one(sukey + " " + ln5);
                        // Counts are read without conversion. The report line pads the screen name
                        // to 18 and each count to 6 so that columns line up.
                        if (w2 != null)
                        {
                            string usr_followers_cnt = kstr.Xml_getElement("followers_count", "");
                            string usr_following_cnt = kstr.Xml_getElement("friends_count", "");
                            string usr_list_cnt = kstr.Xml_getElement("listed_count", "");
                            w2.writeText_one(
                                sukey.PadRight(18, ' ') +
                                "followers:" + usr_followers_cnt.PadRight(6, ' ') +
                                " following:" + usr_following_cnt.PadRight(6, ' ') +
                                " Name:" + nm +
                                " List:" + usr_list_cnt +
                                " Bio:" + bio_kstr.String
                                );
                            // ers and ing start at -1 and keep that value if convToInteger32
                            // leaves them untouched. A following count of -1 makes isBadUser
                            // return false.
                            int ers = -1;
                            KjString.convToInteger32(usr_followers_cnt, ref ers);
                            int ing = -1;
                            KjString.convToInteger32(usr_following_cnt, ref ing);

                            bool bad_user = isBadUser(ers, ing);
                            if (bad_user) bad_count++;

                            //抜粋ファイル
                            if (w3 != null)
                            {
                                // A user goes into the pickup file when their follower count is at
                                // least the threshold. For example, with pickup 1000, a user with
                                // 1000 followers is included and one with 999 is not.
                                if (ers >= pickup)
                                {
                                    w3.writeText_one(sukey + " " + ln5);
                                }
                            }
                        }
                    }
                }

                // The name list is always closed. The report gets its judgment block appended
                // before it is closed.
                w.Close();
                if (w2 != null)
                {
                    // The good count is total minus bad. For example, 50 users with 14 bad pass 36
                    // as good_count.
                    judge = userReport_writeJudge(w2, scrname, followingMode, udcount, (udcount - bad_count));
                    w2.Close();
                    // This is where urep_dir changes from the directory that was passed in to the
                    // report's full path.
                    urep_dir = w2.FileName;
                }
                if (w3 != null)
                {
                    w3.Close();
                    pickup_fname = w3.FileName;
                }

                if (twGirlsForm.DebugNow) log(dbp + TorveNix.KjString.str_End);
                // On success the return value is the name list's path, which always lies in
                // sfCacheDir whatever urep_dir was.
                return w.FileName;
            }
            catch (Exception fcte)
            {
                // On any exception the NGEX_PREFIX text is returned, and open files are not closed
                // here.
                eLog(dbp + fcte.ToString());
                if (twGirlsForm.DebugNow) MessageBox.Show(_f1, dbp + fcte.ToString());
                return KjString.NGEX_PREFIX + fcte.ToString();
            }
        }

        /// <summary>
        /// アカウントが「不良」かを判定する
        /// </summary>
        /// <param name="f_ers">followers</param>
        /// <param name="f_ing">following</param>
        /// <returns>true=不良</returns>
        public static bool isBadUser(int f_ers, int f_ing)
        {
            // Only following counts of 300 or more can mark a user bad, so a user with fewer than
            // 300 followings is always good.
            try
            {   //フォロワ数が500前後を基準としたフォロイング数の多さで判定
                if (f_ing < 300) return false;  //300以下なら問題なし

                //3000 or up
                if (f_ers >= 3000 && f_ing >= 3000)
                {
                    // When both counts are at least 3000, following as many as or more than your
                    // followers is bad.
                    if (f_ing >= f_ers) return true;
                    // d2 is about 3.3% of followers, using integer division. For example, with
                    // 5000 followers, d2 = 500000/3000 = 166, and 4834 or more followings is bad.
                    // So 5000/4900 is bad and 5000/4800 is good.
                    int d2 = f_ers * 100 / 3000;
                    if (f_ing >= f_ers - d2) return true;
                    return false;   //f_ingフォロワ3000以上の3%程度までは任せる
                }

                // d1 scales the following count by 500/1800 with integer division. For f_ing 507,
                // d1 = 253500/1800 = 140, which is good. For f_ing 508, d1 = 141, which goes on to
                // the ratio test.
                int d1 = 500 * f_ing / 1800;
                if (d1 <= 140) return false;  //f_ingが約500以下なら問題なし

                // Bad when followings exceed followers plus d1. For example, 200 followers and 700
                // followings give d1 = 194, and 394 < 700 means bad. With 600 followers, 794 >
                // 700, so the user is good.
                if ((f_ers + d1) < f_ing) return true;  //f_ingフォロワ1800以下の中~低位
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// userReport_xxx.txtの冒頭部分を作成する
        /// </summary>
        /// <param name="w2">ファイル</param>
        /// <param name="scrname">@userid</param>
        /// <param name="followingMode">true=followings false=followers</param>
        /// <param name="total">フォロワの場合、フォロワ総数 フォローの場合、フォロイング総数</param>
        /// <param name="good_count">鑑定OKの数</param>
        /// <returns>信頼度文字列</returns>
        public static string userReport_writeJudge(KjLog w2, string scrname,
            bool followingMode, int total, int good_count)
        {
            try
            {
                // With no report file there is nothing to write and null is returned. The caller's
                // judge then stays null.
                if (w2 == null) return null;
                string nlevel;
                // rate is the percentage of good users. For example, 36 good out of 50 gives 72.0.
                // Callers pass a total of at least 1.
                double rate = (good_count * 100.0) / (double)total;

                // Following mode rates the account by whom it follows. Follower mode rates the
                // quality of its followers. The two use different minimum sizes and bands.
                if (followingMode)
                {
                    // Fewer than 20 followings is not rated. The report gets the "not rated"
                    // label, and that label is returned as the judgment.
                    if (total < 20)
                    {
                        w2.writeText_one("");
                        w2.writeText_one("アカウント信頼度 : (判定対象外)");
                        return "判定対象外";
                    }

                    // The bands are checked from the bottom up, then from the top down. Rates from
                    // 70 up to but not including 85 keep Normal. For example, a rate of 55 lands
                    // in Low and 90 lands in Good.
                    nlevel = "Normal/普通";
                    if (rate < 20) nlevel = "Trash/瓦礫";
                    else if (rate < 40) nlevel = "Coarse/粗悪";
                    else if (rate < 50) nlevel = "Bad/低信頼度";
                    else if (rate < 60) nlevel = "Low/低信頼度";
                    else if (rate < 70) nlevel = "Below Normal/やや低信頼度";
                    else if (rate >= 95) nlevel = "Superior/特級";
                    else if (rate >= 85) nlevel = "Good/良好";
                    // The "#.000" format drops a leading zero, so a rate of 0.5 prints as ".500".
                    // A rate of exactly 0 prints as ".000".
                    string rate_str = rate.ToString("#.000") + "[%]  (" + nlevel + ")";
                    w2.writeText_one("");
                    w2.writeText_one("アカウント信頼度 : " + rate_str);
                    w2.writeText_one("");
                    w2.writeText_one(
                        "※ follow傾向から判定したアカウント @" +
                        scrname +
                        " の信頼度は " +
                        rate.ToString("#.000") +
                        " です。");
                    w2.writeText_one(
                        "※ 業者、数増やしゲームをしているユーザーをfollowしている数が多いほど、低い値になります。");
                    w2.writeText_one(
                        "※ アカウント信頼度は目安です。@" +
                        scrname +
                        "の発言内容とは無関係です。");
                    return rate_str;
                }

                // The follower-side minimum is 10 users, lower than the following-side minimum of
                // 20.
                if (total < 10)
                {
                    w2.writeText_one("");
                    w2.writeText_one("フォロワ品質 : (判定対象外)");
                    return "判定対象外";
                }

                // Rates from 40 up to but not including 70 stay Normal. For example, 72.0 falls
                // through the low bands and lands in Good, and 85 lands in Superior.
                nlevel = "Normal/普通";
                if (rate < 10) nlevel = "Coarse/粗悪";
                else if (rate < 30) nlevel = "Bad/低品質";
                else if (rate < 40) nlevel = "Below Normal/やや低信頼度";
                else if (rate >= 90) nlevel = "Very Superior/超特級";
                else if (rate >= 80) nlevel = "Superior/特級";
                else if (rate >= 70) nlevel = "Good/良好";
                string res = rate.ToString("#.000") + "[%]  (" + nlevel + ")";
                w2.writeText_one("");
                w2.writeText_one("フォロワ品質 : " + res);
                w2.writeText_one("");
                w2.writeText_one(
                    "※ アカウント @" +
                    scrname +
                    " のフォロワを判定した値は " +
                    rate.ToString("#.000") +
                    " です。"
                );
                w2.writeText_one(
                   "※ 値が高いほど、良質なフォロワに恵まれています。");
                w2.writeText_one(
                    "※ 値が低いときは、業者や数増やしゲームをしているユーザーに好まれていることを示します。");

                return res;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// フォローリストで後からフォロー状態を変化させ、それを反映させます
        /// </summary>
        /// <param name="prms"></param>
        private void refollow_showOptionPage_th(object[] prms)
        {
            //今のアカウントを強制置き換えするので、この実行でリムーブ・リフォローはしない
            try
            {
                // Has the form show refollowOptionDialog through execDlg_p2, passing along the
                // dialog args from prms[0]. Any exception is swallowed.
                _f1.execDlg_p2(new twGirlsForm.DLG_p2(refollowOptionDialog), prms[0], null);
            }
            catch { }
        }
        /// <summary>
        /// Builds the re-follow option dialog for the account named in Select1. Confirming it leads
        /// to refollowOptionDialogEv and then to refollow_th.
        /// </summary>
        private void refollowOptionDialog(object _ev1, object _dummy)
        {
            string dbp = "[refollowOptionDialog]";
            try
            {
                log(dbp + KjString.str_Enter);
                InputEndEventArgs ev1 = _ev1 as InputEndEventArgs;
                string reqName = ev1.Select1;
                // If the name does not match one of the registered accounts, nothing is shown and
                // no message is given.
                AccountContainer ac0 = _f1.MyAccounts.get_AccountContainer_alt(reqName, false);
                if (ac0 == null) {
                    return;
                }
                string msg = reqName + ": リフォローのオプションを指定します。";
                KjFormClassNs.KjInputForm f1 = new KjInputForm(
                    _f1.Left + 10, _f1.Top + 10,
                    msg,
                    ac0.LongName + ": Select Refollow Option", _f1.Env);
                // The option texts begin with the prefixes that refollow_th matches to choose its
                // mode, so they must change together.
                StringUtil sl = new StringUtil(null, 0);
                sl.add("Read/Write: 参照・更新");
                sl.add("Read: 参照のみ");
                sl.add("Write: 更新");
                sl.add("No: 参照しない");
                f1.set_selectList(1, ref sl, "NG List: 「フォローNGリスト」の参照", true);
                KjInputForm.InputEndEventHandler IEHandler;
                IEHandler = new KjInputForm.InputEndEventHandler(refollowOptionDialogEv);
                f1.addEv_OnInputEnd(IEHandler);
                f1.Obligatory = 1;
                f1.TopLevel = true;
                // The first dialog's args ride along in UserObj so that the account name reaches
                // refollow_th.
                f1.UserObj = ev1;
                f1.Show(_f1);
                log(dbp + KjString.str_End);
            }
            catch (Exception e)
            {
                eLog(dbp + e.ToString());
            }
        }
        /// <summary>
        /// Input-end handler for the option dialog. On confirm it starts refollow_th on a
        /// background thread with the first and second dialogs' args. On cancel it does nothing.
        /// </summary>
        private void refollowOptionDialogEv(object s, InputEndEventArgs ev2)
        {
            string dbp = "[refollowOptionDialogEv]";
            try
            {
                log(dbp + KjString.str_Enter);
                if (!ev2.result) return;
                InputEndEventArgs ev1 = ev2.UserObj as InputEndEventArgs;

                Threader th = new Threader(
                    new Threader.X(refollow_th),
                    new object[] {
                        ev1, ev2,
                    }
                );
                th.priority = -1;   //アプリ終了と共に終了させる
                th.go();
                log(dbp + KjString.str_End);
            }
            catch (Exception e)
            {
                eLog(dbp + e.ToString());
            }
        }

        /// <summary>
        /// Collects the followers that the account does not follow back and opens the re-follow
        /// dialog with them. It accepts two shapes of prms, told apart by the type of prms[0].
        /// </summary>
        private void refollow_th(object[] prms)
        {
            string dbp = "[refollow_th]";
            try
            {
                log(dbp + KjString.str_Enter);
                string f;

                //PRM_1 = scrname or InputEndEventArgs
                //PRM_2 = follwers_info or InputEndEventArgs(selectAs)
                //PRM_3 = followings_info
                //PRM_4 = own twUsersShow
                //PRM_5 = add_fing_cnt
                //PRM_6 = add_fers_cnt
                //PRM_7 = mode

                string scrname = null;
                twUsersShow ttp = null;
                int add_fing_cnt = 0;
                int add_fers_cnt = 0;
                Hashtable followers_info = null;
                Hashtable followings_info = null;
                int mode = 0;

                // In the dialog shape, the account comes from the first dialog's Select1 and the
                // follow tables are fetched here.
                InputEndEventArgs ev_ini1 = prms[0] as InputEndEventArgs;
                if (ev_ini1 != null)  //dfferent from originally excecuted th
                {
                    scrname = ev_ini1.Select1;

                    InputEndEventArgs ev2 = prms[1] as InputEndEventArgs;
                    // The option prefix sets the mode: Read/Write gives 3, Read gives 1, Write
                    // gives 2. "No:" or anything else leaves it at 0.
                    if (ev2.Select1.StartsWith("Read/Write:", StringComparison.Ordinal)) {
                        mode = 3;
                    } else if (ev2.Select1.StartsWith("Read:", StringComparison.Ordinal)) {
                        mode = 1;
                    } else if (ev2.Select1.StartsWith("Write:", StringComparison.Ordinal)) {
                        mode = 2;
                    }
                    
                }
                else
                {
                    // In the direct shape, tables may be passed in already fetched. Non-matching
                    // types become null and are fetched below.
                    scrname = prms[0] as string;
                    followers_info = prms[1] as Hashtable;
                    followings_info = prms[2] as Hashtable;
                    ttp = prms[3] as twUsersShow;
                    // The extra counts are only read when a twUsersShow is given. A missing or
                    // non-int slot leaves the count at 0 because the cast's exception is
                    // swallowed.
                    if (ttp != null)
                    {
                        try
                        {
                            add_fing_cnt = (int)prms[4];
                        }
                        catch
                        {
                        }
                        try
                        {
                            add_fers_cnt = (int)prms[5];
                        }
                        catch
                        {
                        }
                        log(dbp + " xml_FriendsCount=" + ttp.xml_FriendsCount + " add_fing_count=" + add_fing_cnt);
                        log(dbp + " xml_FollowersCount=" + ttp.xml_FollowersCount + " add_fers_count=" + add_fers_cnt);
                    }
                    // The mode falls back to 0 in the same way if prms[6] is missing or is not an
                    // int.
                    try
                    {
                        mode = (int)prms[6];
                    }
                    catch
                    {
                    }
                }

                if (string.IsNullOrEmpty(scrname))
                {
                    System.Windows.Forms.MessageBox.Show(dbp + " ? prms");
                    return;
                }
                // my_scrname, the converted form of the name, is what getXmlInfo receives.
                // get_followInfo receives scrname as given.
                string my_scrname = ScreenNameFilter.convToScrname(scrname);
                log(dbp + " my_scrname=" + my_scrname + " eInfMode=" + mode);

                // Followers are fetched only if the caller did not supply them. add_fers_cnt is
                // passed through to get_followInfo.
                if (followers_info == null)
                {
                    f = get_followInfo(scrname, null, false, ref ttp, add_fers_cnt, out followers_info, true, 50);
                    if (f.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                    {
                        eLog(dbp + " get_followInfo(" + scrname + ") returned " + f);
                        PopupMessage.execBy_DLG(_f1, f, 30, PopupMessage.DispMode.Error, _f1.Env);
                        return;
                    }
                }
                // With no followers there is nothing to compare, so the thread ends with a popup.
                if (followers_info == null || followers_info.Count < 1)
                {
                    PopupMessage.execBy_DLG(_f1, "No followers for " + scrname, 30, PopupMessage.DispMode.Error, _f1.Env);
                    return;
                }

                if (followings_info == null)
                {
                    f = get_followInfo(scrname, null, true, ref ttp, add_fing_cnt, out followings_info, true, 50);
                    if (f.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                    {
                        eLog(dbp + " get_followingInfo(" + scrname + ") returned " + f);
                        PopupMessage.execBy_DLG(_f1, f, 30, PopupMessage.DispMode.Error, _f1.Env);
                        return;
                    }
                }
                // If the followings fetch gives no table, an empty one is used, so every follower
                // counts as not followed back.
                if (followings_info == null) followings_info = new Hashtable();
                Hashtable rmvChkRef = new Hashtable();

                // rmvChkRef gets a key for each follower missing from followings. The values start
                // as null and are filled by getXmlInfo below.
                foreach (object uk in followers_info.Keys)
                {
                    try
                    {
                        if (!followings_info.Contains(uk))
                        {
                            rmvChkRef[uk] = null;
                        }
                    }
                    catch
                    {
                    }
                }

                // If every follower is already followed, a popup says so and no dialog opens.
                if (rmvChkRef.Count < 1)
                {
                    PopupMessage.execBy_DLG(_f1, "【" + scrname + "】すべてフォローしています", 30, PopupMessage.DispMode.Error, _f1.Env);
                    return;
                }

                //リムーブ・リフォロー対象一覧
                getFollowStatus gfs = new getFollowStatus(_f1);
                // The table goes in by ref. The loop below reads each value as that user's XML
                // text. The returned string is only logged.
                f = gfs.getXmlInfo(my_scrname, false, ref rmvChkRef);
                if (twGirlsForm.DebugNow)
                {
                    log(dbp + " getXmlInfo() returned " + f);
                }

                // Each user takes three slots in a row: "name@screenname", then the screen name,
                // then the decoded bio. For example, two users give six entries. The array, the
                // original scrname and the mode go to dlg_refollowDialog through execDlg_p3.
                string[] reqs = new string[rmvChkRef.Count * 3];
                int posc = 0;
                log(dbp + " ref_info.Count=" + rmvChkRef.Count);
                if (rmvChkRef.Count > 0)
                {
                    foreach (object uk in rmvChkRef.Keys)
                    {
                        KjString kstr = new KjString(rmvChkRef[uk] as string);
                        string nm = kstr.Xml_getElement_wConv("name", "");
                        nm = KjTcpIp.HttpAccess.convHtmlmetaToString(nm);
                        nm = webPageFormParams.convFromHtmlMetaToChar(nm);
                        log(dbp + " name=" + nm);
                        string unm = uk as string;
                        // The display name is decoded the same way as in the text reports. The bio
                        // is decoded but not flattened, so it can keep its line breaks.
                        reqs[posc] = nm + "@" + unm;
                        posc++;
                        reqs[posc] = unm;
                        posc++;
                        string bio = kstr.Xml_getElement_wConv("description", "");
                        bio = KjTcpIp.HttpAccess.convHtmlmetaToString(bio);
                        bio = webPageFormParams.convFromHtmlMetaToChar(bio);
                        reqs[posc] = bio;
                        posc++;
                    }
                }

                //2本目の画面表示
                _f1.execDlg_p3(new twGirlsForm.DLG_p3(dlg_refollowDialog), scrname, reqs, mode);
                log(dbp + KjString.str_End);
                return;
            }
            catch (Exception e)
            {
                eLog(dbp + e.ToString());
                if (twGirlsForm.DebugNow) MessageBox.Show(_f1, dbp + e.ToString());
            }
        }

    }
}
