/*
 * Removes posts from a tab's local cache and, for posts the signed-in user wrote, from the server
 * too. Every operation follows the same pattern: resolve the tab's page id, unbind its
 * DataGridView with dGridView_unBind, change the twDataSet rows, then rebind with a status
 * caption. Deleting a single post goes through delete, which hands its arguments to a background
 * thread that runs delete_cft. delete_cft picks the account, drops the
 * favourite mark when the tab is the favourites tab, and calls statuses_destroy_cft for posts
 * written by that account. The bulk operations open a KjInputForm whose end event passes the
 * chosen values and the page id kept in UserInt0 to a Threader worker, and sortTweets reuses the
 * screen-name worker with no dialog arguments so it only sorts. Results travel as strings that
 * start with OK_PREFIX or NG_PREFIX, and each worker catches and logs its own exceptions.
 */
namespace twitteryGirls;

using System;
using System.Windows.Forms;
using TorveNix;
using KjFormClassNs;
using System.Collections;

/// <summary>
/// ツイートのDeleteに関するメソッドと属性を定義します
/// </summary>
public class twDeleteTweet {
    //==============================
    #region  インスタンス変数
    private twGirlsForm _f1;
    /// <summary>
    /// _log is copied from the parent form in the constructor and may be null, which log and eLog
    /// check before writing anything.
    /// </summary>
    private DbgLog _log;
    /// <summary>
    /// _del_writeId, _del_myAccount, _del_tgScrname, _del_local and _del_pageId hold the arguments
    /// of delete, which delete_th reads back; they always hold the values of the most recent call.
    /// </summary>
    private string _del_writeId;
    private string _del_myAccount;
    private string _del_tgScrname;
    private bool _del_local;
    #endregion
    //==============================
    #region プロパティ
    /// <summary>
    /// 親フォームのロガー
    /// </summary>
    public DbgLog Log {
        get { return _log; }
    }
    #endregion
    //==============================
    #region Logging
    private void log(string mess) {
        // Both logging helpers do nothing when there is no logger, and eLog marks its line with
        // [!] so errors stand out from trace lines.
        if (_log == null)
            return;
        _log.wLog("[twDeleteMyTweet]" + mess);
    }
    private void eLog(string str) {
        if (_log == null)
            return;
        _log.wLog("[!][twDeleteMyTweet]" + str);
    }
    #endregion
    //==============================
    private int _del_pageId = -1;
    //----------------------------------------
    /// <summary>
    /// コンストラクタ
    /// </summary>
    public twDeleteTweet(twGirlsForm f1) {
        // The form is kept for its data set, tab manager, accounts and message area, which every
        // operation below goes through.
        _f1 = f1;
        _log = f1.Log;
    }
    //----------------------------------------
    /// <summary>
    /// ツイートを別スレッドでDeleteする
    /// </summary>
    public string delete(int pageId, string writeId,
                string my_account, string tg_scrname, bool del_local) {
        string lcm = "[delete][" + my_account + "]";
        try {
            log(lcm + KjString.str_Enter + ", writeId=" + writeId);
            // The arguments are stored in these fields, and the thread gets its own copy of
            // them so a later call cannot change what it deletes.
            _del_pageId = pageId;
            _del_writeId = writeId;
            _del_myAccount = my_account;
            _del_tgScrname = tg_scrname;
            _del_local = del_local;
            System.Threading.Thread th0 = new System.Threading.Thread(
                                new System.Threading.ThreadStart(
                                    () => delete_cft(pageId, writeId, my_account, tg_scrname, del_local)));
            // A background thread does not keep the process alive once the form closes.
            th0.IsBackground = true;
            th0.Start();
            log(lcm + KjString.str_End);
            // OK_PREFIX here only means the thread was started; the outcome of the deletion
            // reaches the user through the messages delete_cft shows.
            return KjString.OK_PREFIX;
        } catch (Exception e99) {
            // Only a failure to set up or start the thread lands here, returned as NGEX_PREFIX
            // with the exception text.
            return KjString.NGEX_PREFIX + e99.ToString();
        }
    }
    private void delete_th() {
        // Runs delete_cft on the worker thread with the stored values; its return string is
        // dropped, so the user messages are the only report.
        delete_cft(_del_pageId, _del_writeId, _del_myAccount, _del_tgScrname, _del_local);
    }
    //----------------------------------------
    /// <summary>
    /// ツイートをDeleteする(スレッドセーフ)
    /// </summary>
    public string delete_cft(int pageId, string writeId,
                    string my_account, string tg_scrname, bool del_local) {
        string lcm = "[delete_cft]";
        // サーバーのFavoritesに登録済なら、fav登録も削除する
        bool is_unfav = false;

        try {
            if (twGirlsForm.DebugNow) {
                lcm = lcm + "[pageId=" + pageId + "][" + my_account + "]";
                log(lcm + KjString.str_Enter + ", delete @" + tg_scrname + ":" + writeId +
                                                ", del_local=" + del_local);
            }

            // my_account is turned into a screen name and looked up among the configured accounts;
            // a null result means the post is not tied to one of them, so nothing is sent to the
            // server and only the cache copy can go.
            string scrname = ScreenNameFilter.convToScrname(my_account);
            AccountContainer ai = _f1.MyAccounts.get_AccountContainer_alt(scrname, false);
            if (ai == null) {
                // 自分のアカウントでない場合は、ローカルキャッシュから削除する
                string tmp_msg = "Local Delete";
                if (is_unfav)
                    tmp_msg = tmp_msg + " & Server Unfav";
                // del_local decides whether the row is removed from the tab; the message is shown
                // either way.
                if (del_local) {
                    // The grid is unbound while rows are removed and bound again afterwards with a
                    // caption, the same order every deletion in this class uses.
                    _f1.dGridView_unBind(pageId);
                    _f1.twDataSet.deleteTweets_byWriteId(pageId, writeId, null);
                    _f1.dGridView_Bind(pageId, "(" + tmp_msg + ")");
                }
                string msg99 = tmp_msg + ": @" + tg_scrname + ":" + writeId +
                                                " のツイートをローカルキャッシュから削除し";
                if (is_unfav)
                    msg99 = msg99 + "、サーバーのFav登録も削除し";
                msg99 = msg99 + "ました。";
                _f1.showUserMessage_cft(null, msg99);
                // The LocalCacheOnly marker in the result tells the caller that no server call was
                // made.
                return KjString.OK_PREFIX + "LocalCacheOnly:" + writeId;
            }

            oAuthTwit.oAuthTwitter oa1 = ai.get_oAuthTwitter();
            // Without an oAuthTwitter object no request can be signed, so the user is told and an
            // NG result is returned before anything is removed.
            if (oa1 == null) {
                _f1.showUserMessage_cft("!アカウント「" + ai.LongName + "」のoAuthTwitterがありません",
                        "oAuthTwitter NotFound: " + ai.LongName);
                return KjString.NG_PREFIX + "oAuthTwitter-Error:" + ai.LongName;
            }

            // サーバーのFavoritesに登録済なら、fav登録も削除する
            string tmp_pageID = _f1.TwTabManager.get_pageId_str(ref pageId);
            if (!string.IsNullOrEmpty(tmp_pageID)) {
                if (tmp_pageID.Equals(TwTabMngr.str_Favorites, StringComparison.Ordinal)) {
                    string str88 = _f1.favorites_Delete(ai, writeId);
                    if (!str88.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
                        is_unfav = true;
                    }
                }
            }

            // Only a post whose author matches the account's screen name, ignoring case, is
            // destroyed on the server; for example author Alice with account alice counts as the
            // user's own post, while any other author falls to the local-only branch.
            if (tg_scrname.Equals(ai.ScreenName, StringComparison.OrdinalIgnoreCase)) {
                //--------------------
                // 自身のツイートの場合。サーバー上から削除する
                //--------------------
                string s3 = statuses_destroy_cft(oa1, ai, writeId);
                log(lcm + " statuses_destroy_cft() returned " + s3);
                // statuses_destroy_cft returns the raw response on success, which never starts
                // with NG_PREFIX, so this branch means the server accepted the deletion and the
                // cache row is removed as well.
                if (!s3.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
                    if (del_local) {
                        string tmp_msg = ai.LongName + ": Server Delete";
                        if (is_unfav)
                            tmp_msg = tmp_msg + " & Server Unfav";
                        tmp_msg = tmp_msg + ", tweet id=" + writeId;
                        _f1.dGridView_unBind(pageId);
                        _f1.twDataSet.deleteTweets_byWriteId(pageId, writeId, null);
                        _f1.dGridView_Bind(pageId, tmp_msg);
                    }

                    string msg98 = ai.LongName + ": @" + tg_scrname + ":" + writeId +
                                                    " のツイートをサーバーから削除し";
                    if (is_unfav)
                        msg98 = msg98 + "、サーバーのFav登録も削除し";
                    msg98 = msg98 + "ました。";
                    _f1.showUserMessage_cft(null, msg98);

                    //----------
                    // 404-Errorで戻ってきた場合
                    //----------
                } else if (s3.StartsWith(KjString.NG_PREFIX + "404:", StringComparison.Ordinal)) {
                    if (del_local) {
                        string tmp_msg = ai.LongName + ": Server Delete";
                        if (is_unfav)
                            tmp_msg = tmp_msg + " & Server Unfav";
                        tmp_msg = tmp_msg + ", tweet id=" + writeId;
                        _f1.dGridView_unBind(pageId);
                        _f1.twDataSet.deleteTweets_byWriteId(pageId, writeId, null);
                        _f1.dGridView_Bind(pageId, tmp_msg);
                    }

                    string msg98 = ai.LongName + ": @" + tg_scrname + ":" + writeId +
                                    " のツイートをローカルキャッシュから削除し(サーバーは削除済)";
                    if (is_unfav)
                        msg98 = msg98 + "、サーバーのFav登録も削除し";
                    msg98 = msg98 + "ました。";
                    _f1.showUserMessage_cft(null, msg98);

                } else if (is_unfav) {
                    // サーバーからはDeleteできなかったが、fav登録の削除だけは行えた場合
                    string msg98 = ai.LongName + ": @" + tg_scrname + ":" + writeId +
                                " のツイートの、サーバーのFav登録を削除しました。";
                    // Any other failure leaves the row in the cache; the user only hears about a
                    // removed favourite mark here, since statuses_destroy_cft has already shown
                    // its own failure message.
                    _f1.showUserMessage_cft(null, msg98);
                }
            } else {
                //--------------------
                // 自身のアカウントでは無い場合は、Twitterの削除ではなく、ローカルキャッシュから削除する
                //--------------------
                if (del_local) {
                    // A post by another author is never sent to statuses/destroy, even when the
                    // account is known; only the cache row goes, and only if del_local is set.
                    string tmp_msg = "Local Delete";
                    if (is_unfav)
                        tmp_msg = tmp_msg + " & Server Unfav";
                    _f1.dGridView_unBind(pageId);
                    _f1.twDataSet.deleteTweets_byWriteId(pageId, writeId, null);
                    _f1.dGridView_Bind(pageId, "(" + tmp_msg + ")");
                }
                string msg90 = ai.LongName + ": @" + tg_scrname + ":" + writeId +
                                                " のツイートをローカルキャッシュから削除し";
                if (is_unfav)
                    msg90 = msg90 + "、サーバーのFav登録も削除し";
                msg90 = msg90 + "ました。";
                _f1.showUserMessage_cft(null, msg90);
            }
            if (twGirlsForm.DebugNow) {
                log(lcm + KjString.str_End);
            }
            // OK_PREFIX is returned on every path that gets here, including one where the server
            // refused the deletion; the user messages carry the actual outcome.
            return KjString.OK_PREFIX;
        } catch (Exception e1) {
            // Any exception is logged and returned as an NG result, so callers on other threads
            // never see it thrown.
            eLog(lcm + e1.ToString());
            return KjString.NG_PREFIX + e1.ToString();
        }
    }
    //----------------------------------------
    /// <summary>
    /// twitterの/statuses/destroy/apiを呼ぶ。(Deleteの本体)(スレッドセーフ)
    /// </summary>
    private string statuses_destroy_cft(oAuthTwit.oAuthTwitter tw, AccountContainer ac, string writeId) {
        int resp_code;
        string lcm = "[statuses_destroy_cft][" + writeId + "]";
        try {
            log(lcm + KjString.str_Enter);
            // The post id goes into the path of the statuses/destroy endpoint, and the request is
            // a POST with an empty body signed by the account's oAuthTwitter.
            string api_Url = "http://api.twitter.com/1/statuses/destroy/" + writeId + ".xml";
            string s2 = "";

            string ret_s = tw.oAuthWebRequest(oAuthTwit.oAuthTwitter.Method.POST, api_Url, s2, out resp_code);
            log(lcm + " resp:" + KjString.CrLf + ret_s);
            // An NG response from oAuthWebRequest is passed back unchanged so the caller can
            // inspect its detail, such as the 404: case handled in delete_cft.
            if (ret_s.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
                string msg88 = KjString.NG_PREFIX + ac.LongName + " 削除できません。(statuses/destroy Error)";
                if (twGirlsForm.DebugNow)
                    msg88 = msg88 + " [DEBUG] " + ret_s;
                _f1.showUserMessage_cft(null, msg88);
                return ret_s;
            }

            //----------
            // 簡易応答チェック
            //----------
            if (ret_s.IndexOf("<h2>Twitter is over capacity", StringComparison.OrdinalIgnoreCase) > 0) {
                string msg77 = KjString.NG_PREFIX + ac.LongName + " 削除できません。(サーバが混雑しています)";
                if (twGirlsForm.DebugNow)
                    msg77 = msg77 + " [DEBUG] " + ret_s + KjString.CrLf;
                _f1.showUserMessage_cft(null, msg77);
                return KjString.NG_PREFIX + "OV_CAPA:";
            }

            // A reply without a <status> element is not taken as a deleted post; NOT_XML: is
            // returned so delete_cft treats it as a plain failure.
            if (ret_s.IndexOf("<status>", StringComparison.OrdinalIgnoreCase) < 0) {
                string msg77 = KjString.NG_PREFIX + ac.LongName + " 削除できません。(XML応答異常)";
                if (twGirlsForm.DebugNow)
                    msg77 = msg77 + " [DEBUG] " + ret_s + KjString.CrLf;
                _f1.showUserMessage_cft(null, msg77);
                return KjString.NG_PREFIX + "NOT_XML:";
            }

            // On success the user gets a short timestamped note, and the full response goes back
            // to delete_cft, where it counts as success because it has no NG prefix.
            string msg99 = ac.LongName + ": Delete(" + writeId + ") " +
                                KjTime.convTicksToString(-1, "");
            _f1.showUserMessage_cft(null, msg99, true);
            log(lcm + KjString.str_End);
            return ret_s;
        } catch (Exception e1) {
            eLog(lcm + e1.ToString());
            // Exceptions return NG_PREFIX followed by the log prefix, so they never match the 404:
            // test in delete_cft.
            return KjString.NG_PREFIX + lcm + e1.ToString();
        }
    }
    //----------------------------------------
    //----------------------------------------
    /// <summary>
    /// 指定したページIDのタブのツイート表示情報を全部削除する(スレッドセーフ)
    /// </summary>
    public string clear_dataSet_cft(int pageId) {
        string lcm = "[clear_dataSet_cft]";
        try {
            if (twGirlsForm.DebugNow) {
                lcm = lcm + "[pageId=" + pageId + "]";
                log(lcm + KjString.str_Enter);
            }

            // get_pageId_str takes pageId by reference and returns the tab name, or null when no
            // tab is found, in which case nothing is cleared.
            string pageId_str = _f1.TwTabManager.get_pageId_str(ref pageId);
            if (pageId_str == null) {
                return KjString.NG_PREFIX + " ? pageId=" + pageId;
            }

            _f1.dGridView_unBind(pageId);
            // read_xml_dSet is called with a null argument while the grid is unbound, and this is
            // the step that empties the tab's rows; the rebind caption names the cleared tab.
            _f1.twDataSet.read_xml_dSet(pageId, null);
            _f1.dGridView_Bind(pageId, "(CLEAR:" + pageId_str + ")");
            _f1.showUserMessage_cft(null, "CACHE: タブ「" + pageId_str + "」のツイートを" +
                                        "ローカルキャッシュから削除しました。", true);
            string ret_str = KjString.OK_PREFIX + "LocalCacheOnly:" + pageId_str;
            if (twGirlsForm.DebugNow) {
                log(lcm + ret_str);
            }
            return ret_str;

        } catch (Exception e1) {
            // Unlike delete_cft, failures here are returned without being logged.
            return KjString.NG_PREFIX + e1.ToString();
        }
    }
    //----------------------------------------
    /// <summary>
    /// [ctrl]+[F9]ボタン押下で呼ばれるイベント処理(別スレッド)
    /// </summary>
    public void deleteByScreenName_ctrlF9_launch() {
        // The deletion runs on a background thread, and any exception while starting it is
        // swallowed, so the key press simply does nothing on error.
        try {
            System.Threading.Thread th0 = new System.Threading.Thread(
                    new System.Threading.ThreadStart(deleteByScreenName_ctrlF9));
            if (th0 == null)
                return;
            th0.IsBackground = true;
            th0.Priority = System.Threading.ThreadPriority.Normal;
            th0.Start();
        } catch {
        }
    }
    //----------------------------------------
    /// <summary>
    /// [ctrl]+[F9]ボタン押下で呼ばれるイベント処理。(選択した人のツイートを削除する)
    /// </summary>
    private void deleteByScreenName_ctrlF9() {
        try {
            //----------
            // v1.9.8 現在のタブの、マウスで選択した人のツイートを削除する
            //----------
            int pageId = -1;
            // Passing -1 by reference makes get_pageId_str fill in the id of the current tab; an
            // id below 1 means there is no usable tab, and the method returns.
            _f1.TwTabManager.get_pageId_str(ref pageId);
            if (pageId < 1) {
                return;
            }
            // get_TwInfoSelected returns the fields of the post marked in the grid, or null when
            // no post is marked.
            string[] s1 = _f1.TwTabManager.get_TwInfoSelected(pageId);
            // twInfoは、Id, writeId, user-name, scrName, desc, location, image-url
            if (s1 == null) {
                return;
            }
            // Index 3 of that array is the screen name, so every post in this tab by the marked
            // author is removed, with no sort column given.
            string scr_name = s1[3];
            _f1.dGridView_unBind(pageId);
            _f1.twDataSet.deleteTweets_byScreenName(pageId, scr_name, null);
            _f1.dGridView_Bind(pageId, "(delete @" + scr_name + ")");
        } catch (Exception e99) {
            // Errors are shown in a message box only in debug mode and are ignored otherwise.
            if (twGirlsForm.DebugNow) {
                MessageBox.Show(e99.ToString());
            }
        }
    }
    //----------------------------------------
    /// <summary>
    /// 指定したScreenNameの発言内容を、削除する
    /// </summary>
    public void deleteByScreenNameDialog() {
        try {
            int pageId = -1;
            string pageId_str = _f1.TwTabManager.get_pageId_str(ref pageId);
            if (pageId < 1) {
                return;
            }
            //----------
            // 以降、入力Window
            //----------
            KjInputForm inf2 = new KjInputForm(_f1.Left + 10, _f1.Top + 10,
                                        "タブ「" + pageId_str + "」の、指定したScreenNameのツイートを" +
                                        " ローカルキャッシュから削除します",
                                        "[DEL:NAME] Delete Tweets of Current Tab \"" + pageId_str +
                                                "\" (Delete by the ScreenName)", _f1.Env);
            // The dialog's list is built in this order: text selected in the message box read as a
            // screen name, a blank entry, the screen names shown in the tab's grid with a blank
            // after them if any were found, and sample users last.
            StringUtil ss1 = new StringUtil(null, 0);

            // マウスで選択している文字列があれば、ScreenNameとして張り付ける
            string tmp_sln = _f1.ScnFilter.getScreenName_grBox1MsgboxSelectedText(pageId);
            if (tmp_sln != null) {
                ss1.add(tmp_sln);
            }
            ss1.add("");

            // 与えられたpageIDのDataGridView上に表示されているScreenNameをリスト化する
            if (_f1.ScnFilter.collectScreenNames(pageId, 64, true, ref ss1) > 0) {
                ss1.add("");
            }

            accountSettings.addSampleUsers(ref ss1);

            // 入力欄を作る
            inf2.set_selectList(1, ref ss1, "ScreenName: 発言者名 (@abcd など)", false);

            // 発言者絞込条件コンボボックスを作る
            _f1.ScnFilter.setScrnameParamSettings(ref inf2, 1);

            // When input ends, deleteByScreenNameDialogEv receives the chosen values and starts
            // the worker.
            KjInputForm.InputEndEventHandler hook1 =
                            new KjInputForm.InputEndEventHandler(deleteByScreenNameDialogEv);
            inf2.addEv_OnInputEnd(hook1);

            // Obligatory gets one bit for each select list the dialog fills. UserInt0 and UserStr0
            // carry the tab, so the handler acts on the tab that was current when the dialog
            // opened, even if another tab is selected by the time it closes.
            inf2.Obligatory = 1;
            inf2.TopLevel = true;
            inf2.UserInt0 = pageId;
            inf2.UserStr0 = pageId_str;
            // Show with the form as owner returns at once; the deletion happens later, in the end
            // event.
            inf2.Show(_f1);
        } catch {
        }
    }
    //----------------------------------------
    //----------------------------------------
    /// <summary>
    /// ScreenName指定の削除ダイアログの入力が終了した時のイベント処理メソッド
    /// </summary>
    private void deleteByScreenNameDialogEv(object s, KjFormClassNs.InputEndEventArgs ev) {
        string lcm = "[deleteByScreenNameDialogEv]";
        try {
            log(lcm + KjString.str_Enter);
            // A false result means the dialog was not confirmed, and nothing is deleted.
            if (!ev.result) {
                return;
            }

            //----------
            // 別スレッドで行う
            //----------
            Threader.X x1 = new Threader.X(deleteItems_byScreenName_th);
            // The arguments follow the layout documented on deleteItems_byScreenName_th: the event
            // args, the sort column time_tk, and the page id stored in UserInt0.
            Threader th0 = new Threader(x1, new object[] { ev, "time_tk", ev.UserInt0 });
            th0.go();
            log(lcm + KjString.str_End);
        } catch {
        }
    }
    //----------------------------------------
    /// <summary>
    /// 別スレッドで処理する本体。
    /// prm[0]=KjInputForm.InputEndEventArgs型。nullの場合は削除せず、ソートだけを行う。
    /// prm[1]=ソートするカラム名(“time_tk”など)
    /// prm[2]=pageId
    /// </summary>
    private void deleteItems_byScreenName_th(object[] prm) {
        string lcm = "[deleteItems_byScreenName_th]";
        try {
            log(lcm + KjString.str_Enter);
            // prm[2]=pageId
            int pageId = 0;
            try {
                // A missing, null or non-int prm[2] throws inside this try and leaves pageId at 0,
                // which the check below rejects.
                pageId = (int)prm[2];
            } catch {
            }
            if (pageId < 1) {
                eLog(lcm + " dgridIdx=" + pageId);
                return;
            }

            if (twGirlsForm.DebugNow) {
                lcm = lcm + "[dgridIdx=" + pageId + "]";
            }

            // prm[0]=InputForm
            KjFormClassNs.InputEndEventArgs ev = null;
            // ev decides the mode. With event args, the rows of the screen name in Select1 are
            // deleted and the rest sorted by the given column. Without them the rows are only
            // sorted, or merely rebound when the column is null too.
            if (prm != null && prm.Length > 0) {
                ev = prm[0] as KjFormClassNs.InputEndEventArgs;
            }

            // prm[1]=ソートするカラム名
            string my_columnName = null;
            if (prm != null && prm.Length > 1) {
                my_columnName = prm[1] as string;
            }

            // bindMsg
            string bindMsg = "(Delete)";
            // For example prm = {null, "time_tk", 3} gives the caption (Sort:time_tk), and {null,
            // null, 3} gives (Show).
            if (ev == null) {
                // ev = null の場合、処理はわかれる
                if (my_columnName == null) {
                    // (1) ev = null and (2) my_columnName = null の場合
                    bindMsg = "(Show)";
                } else {
                    // (1) ev = null and (2) my_columnName != null の場合
                    bindMsg = "(Sort:" + my_columnName + ")";
                }
            }

            if (twGirlsForm.DebugNow) {
                log(lcm + " bindMsg=" + bindMsg);
            }

            _f1.dGridView_unBind(pageId);

            if (ev != null) {
                _f1.twDataSet.deleteTweets_byScreenName(pageId, ev.Select1, my_columnName);
            } else {
                // An empty column name is skipped like null, so the tab is unbound and bound again
                // without changes.
                if (!string.IsNullOrEmpty(my_columnName)) _f1.twDataSet.Sort(pageId, my_columnName);
            }

            // The grid is bound again after whichever branch ran, with the caption chosen above.
            _f1.dGridView_Bind(pageId, bindMsg);

            log(lcm + KjString.str_End);

        } catch (Exception e1) {
            eLog(lcm + e1.ToString());
        }
    }
    //----------------------------------------
    /// <summary>
    /// 自分のアカウント以外のツイートをすべて削除する
    /// </summary>
    public void deleteNotMyTweets() {
        string lcm = "[deleteNotMyTweets]";
        try {
            log(lcm + KjString.str_Enter);

            // The current tab is resolved as in the other entry points, and the filtering runs on
            // a Threader worker with time_tk as the sort column.
            int pageId = -1;
            _f1.TwTabManager.get_pageId_str(ref pageId);
            if (pageId < 1) {
                return;
            }

            //----------
            // 別スレッドで行う
            //----------
            Threader.X x1 = new Threader.X(deleteItems_NotMyTweets_th);
            Threader th0 = new Threader(x1, new object[] { pageId, "time_tk" });
            th0.go();

            log(lcm + KjString.str_End);
        } catch {
        }
    }
    //----------------------------------------
    /// <summary>
    /// 別スレッドで処理する本体。
    /// prms[0] = int : pageId
    /// prms[1] = string || null : columnName
    /// </summary>
    private void deleteItems_NotMyTweets_th(object[] prm) {
        string lcm = "[deleteItems_NotMyTweets_th]";
        try {
            log(lcm + KjString.str_Enter);

            // pageId
            int pageId = -1;
            try {
                // A prm that is null, too short or holds a non-int leaves pageId at -1, which is
                // logged as an error.
                pageId = (int)prm[0];
            } catch {
            }
            if (pageId < 1) {
                eLog(lcm + " pageId=" + pageId);
                return;
            }

            if (twGirlsForm.DebugNow) {
                lcm = lcm + "[pageId=" + pageId + "]";
            }

            // sortColumn
            string sortColumn = prm[1] as string;

            // bindMsg
            string bindMsg = "(Show)";

            if (twGirlsForm.DebugNow) {
                log(lcm + " sortColumn=" + sortColumn);
            }

            //----------
            // 自分のアカウント一覧を取得する----
            StringUtil ss1 = null;
            // The names of the configured accounts start the list, which is created empty when
            // none come back, and powerRetweet.collectAccountInfo also receives it by reference.
            _f1.MyAccounts.get_MyScrnameList(String.Empty, false, ref ss1);
            if (ss1 == null) {
                ss1 = new StringUtil();
            }
            powerRetweet.collectAccountInfo(_f1, ref ss1);

            // With no names at all the method stops, so the tab is never filtered against an empty
            // set of own accounts.
            if (ss1 == null || (ss1.Length < 1))
                return;
            if (twGirlsForm.DebugNow)
                ss1.dump(_log, lcm);

            // 高速に照合するためのハッシュテーブルを作っておく
            Hashtable ht1 = new Hashtable();
            // The list is read with getTop(true) until it returns null, and each name becomes a
            // hashtable key with a null value; a name that appears twice just sets the same key
            // again.
            while (true) {
                string str0 = ss1.getTop(true);
                if (str0 == null)
                    break;
                try {
                    ht1[str0] = null;
                } catch {
                }
            }
            if (twGirlsForm.DebugNow) {
                log(lcm + " Count=" + ht1.Count);
            }
            //----------

            _f1.dGridView_unBind(pageId);

            // The hashtable of own names is matched against the scr_name column, and sortColumn is
            // passed on for sorting; the caption stays (Show).
            _f1.twDataSet.deleteTweets_ifNotEquals(pageId, "scr_name", ht1, sortColumn);

            _f1.dGridView_Bind(pageId, bindMsg);

            log(lcm + KjString.str_End);

        } catch (Exception e1) {
            eLog(lcm + e1.ToString());
        }
    }
    //----------------------------------------
    /// <summary>
    /// 指定したキーワードが含まれたツイートはすべて削除する
    /// </summary>
    public void deleteByKeywordDialog() {
        try {
            int pageId = -1;
            string pageId_str = _f1.TwTabManager.get_pageId_str(ref pageId);
            if (pageId < 1) {
                return;
            }

            string s1;
            //----------
            // 以降、入力Window
            //----------
            KjInputForm inf2 = new KjInputForm(_f1.Left + 10, _f1.Top + 10,
                                        "タブ「" + pageId_str + "」の、指定したキーワードを含むツイートを" +
                                        " ローカルキャッシュから削除します",
                                        "[DEL:KEYW] Delete Tweets of Current Tab \"" + pageId_str +
                                                "\" (Delete by the Keyword)", _f1.Env);
            // Candidates are collected in this order: text selected in the tab's message box, the
            // clipboard text, an RT @ entry, a blank, the screen names shown in the grid with a
            // blank after them if any, and one fixed sample keyword.
            StringUtil ss1 = new StringUtil(null, 0);

            // マウスで選択している文字列があれば、キーワードとして張り付ける
            try {
                // Errors while reading the selection or the clipboard are swallowed, so the dialog
                // still opens with the remaining entries.
                TextBox grb88 = _f1.TwTabManager.get_grBox1_messageTbox(pageId);
                s1 = null;
                if (grb88 != null)
                    s1 = grb88.SelectedText;
                // マウスで何か選択していた場合
                if (!string.IsNullOrEmpty(s1))
                    ss1.add(s1);

                // クリップボードにあるテキストもコピー
                var kjstr88 = KjFormCls.getClipboard();
                // Trim and substring are called on kjstr88 itself and their return values are not
                // used; the text is offered only when not_NOZLS holds.
                kjstr88.Trim(null, KjString.CrLfChars);
                if (kjstr88.Length > 64)
                    kjstr88.substring(0, 64);
                if (kjstr88.not_NOZLS)
                    ss1.add(kjstr88.String);

            } catch {
            }
            ss1.add("RT @");
            ss1.add("");

            // 与えられたpageIDのDataGridView上に表示されているScreenNameをリスト化する
            if (_f1.ScnFilter.collectScreenNames(pageId, 64, true, ref ss1) > 0) {
                ss1.add("");
            }

            ss1.add("脱税総理");

            // 入力欄を作る
            inf2.set_selectList(1, ref ss1, "Keywords: キーワード", false);
            inf2.P_TrimChars[1] = KjString.SpCrLfString;

            // The text before the colon in each option (igC:, ssC:, Contains:, StartsWith: and
            // Equals:) is what deleteItems_ifContainsInText_th matches on, so the wording after it
            // may change but those prefixes must stay.
            StringUtil ss2 = new StringUtil();
            ss2.add("igC: 大文字・小文字を無視 (IGnore Case)");
            ss2.add("ssC: 大文字・小文字を区別する (Case SenSitive)");
            inf2.set_selectList(2, ref ss2, "SearchMode: 検索モード(1)", true);

            StringUtil ss3 = new StringUtil();
            ss3.add("Contains: どこかに含まれる場合に削除");
            ss3.add("StartsWith: 指定文字列で開始される場合に削除");
            ss3.add("Equals: 完全一致する場合に削除");
            inf2.set_selectList(3, ref ss3, "SearchMode: 検索モード(2)", true);

            KjInputForm.InputEndEventHandler hook1 =
                        new KjInputForm.InputEndEventHandler(deleteByKeywordDialogEv);
            inf2.addEv_OnInputEnd(hook1);

            // All three lists are marked in Obligatory, one bit each, and the page id and tab name
            // travel in UserInt0 and UserStr0.
            inf2.Obligatory = 1 | 2 | 4;
            inf2.TopLevel = true;
            inf2.UserInt0 = pageId;
            inf2.UserStr0 = pageId_str;
            inf2.Show(_f1);
        } catch {
        }
    }
    //----------------------------------------
    //----------------------------------------
    /// <summary>
    /// 指定したキーワードが含まれたツイートを削除する処理のイベントハンドラ
    /// </summary>
    private void deleteByKeywordDialogEv(object s, KjFormClassNs.InputEndEventArgs ev) {
        string lcm = "[deleteByKeywordDialogEv]";
        try {
            log(lcm + KjString.str_Enter);
            if (!ev.result) {
                return;
            }
            //----------
            // 別スレッドで行う
            //----------
            Threader.X x1 = new Threader.X(deleteItems_ifContainsInText_th);
            // Only the event args and the page id are passed; this worker takes no sort column.
            Threader th0 = new Threader(x1, new object[] { ev, ev.UserInt0 });
            th0.go();
            //----------

            log(lcm + KjString.str_End);
        } catch {
        }
    }
    //----------------------------------------
    /// <summary>
    /// 別スレッドで処理する本体
    /// prms[0]=KjInputFormEndEventArgs型(null厳禁)
    ///       [1]=pageId
    /// </summary>
    private void deleteItems_ifContainsInText_th(object[] prm) {
        string lcm = "[deleteItems_ifContainsInText_th]";
        try {
            log(lcm + KjString.str_Enter);

            // prm[1]=pageId
            int pageId = 0;
            try {
                // A missing or non-int prm[1] leaves pageId at 0, and the worker stops after
                // logging it.
                pageId = (int)prm[1];
            } catch {
            }
            if (pageId < 1) {
                eLog(lcm + " pageId=" + pageId);
                return;
            }

            if (twGirlsForm.DebugNow) {
                lcm = lcm + "[pageId=" + pageId + "]";
            }

            // prm[0]=InputForm
            KjFormClassNs.InputEndEventArgs ev = prm[0] as KjFormClassNs.InputEndEventArgs;

            // bindMsg
            string bindMsg = "(Delete)";

            // key
            string key = ev.Select1;

            // The search mode is built from flags. IgnoreCase is added only for an igC: option,
            // and exactly one of StartsWith, Equals or Contains is added, with Contains for any
            // other text. For example igC: with Equals: gives IgnoreCase | Equals, and ssC: with
            // Contains: gives Contains alone.
            StatusDataSet.collectRowsMode cmode = StatusDataSet.collectRowsMode.None;

            if (ev.Select2.StartsWith("igC:", StringComparison.Ordinal))
                cmode |= StatusDataSet.collectRowsMode.IgnoreCase;

            if (ev.Select3.StartsWith("StartsWith:", StringComparison.Ordinal))
                cmode |= StatusDataSet.collectRowsMode.StartsWith;
            else if (ev.Select3.StartsWith("Equals:", StringComparison.Ordinal))
                cmode |= StatusDataSet.collectRowsMode.Equals;
            else
                cmode |= StatusDataSet.collectRowsMode.Contains;

            if (twGirlsForm.DebugNow) {
                log(lcm + " key=" + key + " mode=" + cmode);
            }

            _f1.dGridView_unBind(pageId);

            // deleteTweets_ifContainsInText gets the keyword from Select1 and the mode flags,
            // while the grid is unbound.
            _f1.twDataSet.deleteTweets_ifContainsInText(pageId, key, cmode);

            _f1.dGridView_Bind(pageId, bindMsg);

            log(lcm + KjString.str_End);
        } catch (Exception e1) {
            eLog(lcm + e1.ToString());
        }
    }
    //----------------------------------------
    /// <summary>
    /// 指定したカラム名でソートする
    /// </summary>
    public void sortTweets(int pageId, string columnName) {
        try {
            //----------
            // pageIdが指定されていない場合は、タブのページから検索する
            //----------
            if (pageId < 1) {
                // Any id below 1 is turned into -1 so get_pageId_str looks up the current tab
                // instead; for example sortTweets(0, "time_tk") with tab 3 current queues {null,
                // "time_tk", 3}.
                pageId = -1;
            }
            string pageId_str = _f1.TwTabManager.get_pageId_str(ref pageId);
            // A null tab name means no tab was found, and the second check drops an id that is
            // still below 1.
            if (pageId_str == null) {
                return;
            }
            if (pageId < 1) {
                return;
            }

            //----------
            // 別スレッドで行う
            //----------
            Threader.X x1 = new Threader.X(deleteItems_byScreenName_th);
            // The screen-name worker is reused with null event args, which makes it sort by
            // columnName without deleting; a null columnName only rebinds the grid.
            Threader th0 = new Threader(x1, new object[] { null, columnName, pageId });
            th0.go();
        } catch {
        }
    }
    //----------------------------------------
    /// <summary>
    /// 指定したアカウントで受信したツイートを、削除する
    /// </summary>
    public void deleteByAccountDialog() {
        try {
            int pageId = -1;
            string pageId_str = _f1.TwTabManager.get_pageId_str(ref pageId);
            if (pageId < 1) {
                return;
            }
            //----------
            // 以降、入力Window
            //----------
            KjInputForm inf2 = new KjInputForm(_f1.Left + 10, _f1.Top + 10,
                                        "タブ「" + pageId_str + "」の、指定したアカウントで受信したツイートを" +
                                        " ローカルキャッシュから削除します",
                                        "[DEL:ACNT] Delete Tweets of Current Tab \"" + pageId_str +
                                                "\" (Delete by the relating account)", _f1.Env);
            // Accounts are offered by long name; with none configured the user is told and the
            // dialog is never shown.
            StringUtil ss1 = _f1.MyAccounts.get_MyLongnameList();
            if (ss1 == null || ss1.Length < 1) {
                MessageBox.Show(_f1, "登録されているアカウントはありません");
                return;
            }

            inf2.set_selectList(1, ref ss1, "Account: アカウント", true);

            // The Including: and Strict: prefixes are what deleteItems_byAccount_th checks, so
            // only the text after them may change.
            StringUtil ss3 = new StringUtil(null, 0);
            ss3.add("Including: 削除　(他アカウントでも受信している場合でも、ツイートを削除)");
            ss3.add("Strict: 対象外　(他アカウントでも受信している場合は、削除しない)");
            inf2.set_selectList(2, ref ss3, "DeleteMode: 他のアカウントでも受信している場合の処理", true);

            KjInputForm.InputEndEventHandler hook1 =
                new KjInputForm.InputEndEventHandler(deleteByAccountDialogEv);
            inf2.addEv_OnInputEnd(hook1);

            // Both lists are obligatory, and the tab travels in UserInt0 and UserStr0 as in the
            // other dialogs.
            inf2.Obligatory = 1 | 2;
            inf2.TopLevel = true;
            inf2.UserInt0 = pageId;
            inf2.UserStr0 = pageId_str;
            inf2.Show(_f1);
        } catch {
        }
    }
    //----------------------------------------
    //----------------------------------------
    /// <summary>
    /// アカウント指定の削除ダイアログの入力が終了した時のイベント処理メソッド
    /// </summary>
    private void deleteByAccountDialogEv(object s, KjFormClassNs.InputEndEventArgs ev) {
        string lcm = "[deleteByAccountDialogEv]";
        try {
            log(lcm + KjString.str_Enter);
            if (!ev.result) {
                return;
            }

            //----------
            // 別スレッドで行う
            //----------
            Threader.X x1 = new Threader.X(deleteItems_byAccount_th);
            // The worker receives the event args and the page id taken from UserInt0.
            Threader th0 = new Threader(x1, new object[] { ev, ev.UserInt0 });
            th0.go();
            log(lcm + KjString.str_End);
        } catch {
        }
    }
    //----------------------------------------
    /// <summary>
    /// 別スレッドで処理する本体
    /// prm[0]=InputEndEventArgs型(必ずnullでないこと)
    ///      [1]=int pageId 
    /// </summary>
    private void deleteItems_byAccount_th(object[] prm) {
        string lcm = "[deleteItems_byAccount_th]";
        try {
            log(lcm + KjString.str_Enter);

            // prm[1]=int pageId(dgrididx)
            int pageId = 0;
            try {
                pageId = (int)prm[1];
            } catch {
            }
            if (pageId < 1) {
                eLog(lcm + " pageId=" + pageId);
                return;
            }

            if (twGirlsForm.DebugNow) {
                lcm = lcm + "[pageId=" + pageId + "]";
            }

            // prm[0]=InputForm
            KjFormClassNs.InputEndEventArgs ev = prm[0] as KjFormClassNs.InputEndEventArgs;

            // bindMsg
            string bindMsg = "(Delete)";

            // my_account
            string scrname = ScreenNameFilter.convToScrname(ev.Select1);

            // includeMode
            bool includeMode = false;
            // The chosen long name has been turned into a screen name above; includeMode is true
            // only for Including:, so Strict: or any other text passes false.
            if (ev.Select2.StartsWith("Including:", StringComparison.Ordinal)) {
                includeMode = true;
            }

            if (twGirlsForm.DebugNow) {
                log(lcm + " my_scrname=" + scrname + " includeMode=" + includeMode);
            }

            _f1.dGridView_unBind(pageId);

            _f1.twDataSet.deleteTweets_byAccount(pageId, scrname, includeMode);

            _f1.dGridView_Bind(pageId, bindMsg);

            log(lcm + KjString.str_End);
        } catch (Exception e1) {
            eLog(lcm + e1.ToString());
        }
    }
    //----------------------------------------
    /// <summary>
    /// 今開いているタブの、DataGridView上に表示されているWriteID以下を
    /// すべて削除するメソッド
    /// </summary>
    public void deleteUntilCurrentTweet() {
        try {
            // The worker is queued without arguments and finds the tab and the marked post on its
            // own.
            Threader th1 = new Threader(new Threader.X(deleteUntilCurrentTweet_th), null);
            th1.priority = -1;
            th1.go();
        } catch {
        }
    }
    //----------------------------------------
    /// <summary>
    /// 今開いているタブの、DataGridView上に表示されているWriteID以下を
    /// すべて削除するメソッド(別スレッド)
    /// </summary>
    private void deleteUntilCurrentTweet_th(object[] prms) {
        string lcm = "[deleteUntilCurrentTweet_th]";
        try {
            log(lcm + KjString.str_Enter);
            //----------
            // 今開いているタブと、DataGridView上でマークされているアイテムの
            // WriteIDを拾ってくる
            //----------
            int pageId = _f1.TwTabManager.get_pageId_selectedTab();
            // Index 1 of the returned array is the write id that bounds the deletion; it is passed
            // as the third argument of deleteTweets_by_writeId, with null in the second.
            string[] curr_info = _f1.TwTabManager.get_TwInfoSelected(pageId);
            // With no marked post there is no boundary, and nothing is deleted.
            if (curr_info == null) {
                return;
            }

            string bindMsg = "(Delete)";

            //----------
            // Dataは必ずロック時間を短くしておくこと
            //----------
            _f1.dGridView_unBind(pageId);

            // curr_info[1] = WriteID
            _f1.twDataSet.deleteTweets_by_writeId(pageId, null, curr_info[1]);

            _f1.dGridView_Bind(pageId, bindMsg);

            log(lcm + KjString.str_End);
        } catch (Exception e1) {
            eLog(lcm + e1.ToString());
        }
    }
    //----------------------------------------

    //----------------------------------------
    /// <summary>
    /// DataGridView上で選択されている行のツイートを別スレッドで削除する
    /// </summary>
    public void deleteSelectedRows() {
        string lcm = "[deleteSelectedRows]";
        try {
            log(lcm + KjString.str_Enter);
            //----------
            // DataGridを取得する
            //----------
            int pageId = _f1.TwTabManager.get_pageId_selectedTab();

            //----------
            // Dataは必ずロック時間を短くしておくこと
            //----------
            IntRosary intr = new IntRosary(10, -1);
            // The selected rows are read here, before any thread is started, and only the
            // collected numbers go to the worker, so the worker never touches the control.
            DataGridView dgv1 = _f1.TwTabManager.get_dGridview(pageId);
            if (dgv1 == null) {
                eLog(lcm + " DataGridView is null for pageId=" + pageId);
                return;
            }

            if (twGirlsForm.DebugNow) {
                log(lcm + " Locker[" + pageId + "] locking...");
            }

            // The tab's locker is held only while the selection is copied and is released before
            // the worker starts.
            lock (_f1.TwTabManager.getLocker(pageId)) {
                DataGridViewSelectedRowCollection d1 = dgv1.SelectedRows;
                if (d1 == null || d1.Count < 1) {
                    log(lcm + KjString.str_End + " (No Rows are selected)");
                    return;
                }

                log(lcm + " " + d1.Count + " rows are selected");

                for (int r1 = 0; r1 < d1.Count; r1++) {
                    //----------
                    // DataGridの各カラムの値を参照する
                    //----------
                    // clm_num.Value
                    DataGridViewCell dgvc1 = d1[r1].Cells["clm_Num"];
                    // A row without a clm_Num cell aborts the whole operation, so either every
                    // selected row is queued or none is.
                    if (dgvc1 == null) {
                        //----------
                        // カラムが見付からない
                        //----------
                        eLog(lcm + " rows[" + r1 + "].Cells[\"clm_Num\"] is null");
                        return;
                    }
                    // The cell value is unboxed straight to int; any other type throws and ends in
                    // the outer catch with nothing deleted.
                    int num = (int)dgvc1.Value;
                    if (twGirlsForm.DebugNow) {
                        log(lcm + " Num=" + num);
                    }
                    // For example three selected rows with Num 12, 15 and 40 give an IntRosary
                    // holding those three numbers.
                    intr.append(num);
                }
            }
            if (twGirlsForm.DebugNow) {
                log(lcm + " Locker[" + pageId + "] UnLocked");
            }

            // An empty collection starts no worker.
            if (intr.Length < 1) {
                // 行が一つも選ばれていない
                log(lcm + KjString.str_End + " (No Rows are selected)");
                return;
            }

            //----------
            // スレッド開始
            //----------
            Threader.X x1 = new Threader.X(deleteSelectedRows_th);
            // pageId and the IntRosary travel as prms[0] and prms[1] in this order, which
            // deleteSelectedRows_th reads back by position.
            Threader th1 = new Threader(x1, new object[] { pageId, intr });
            th1.priority = -1;
            th1.go();

            log(lcm + KjString.str_End);
        } catch (Exception e1) {
            eLog(lcm + e1.ToString());
        }
    }
    //----------------------------------------
    private void deleteSelectedRows_th(object[] prms) {
        string lcm = "[deleteSelectedRows_th]";
        try {
            log(lcm + KjString.str_Enter);

            // A missing argument or a failed unboxing throws and is logged; a null IntRosary from
            // the as cast is passed on as it is.
            int pageId = (int)prms[0];
            IntRosary irr = prms[1] as IntRosary;

            // bindMsg
            string bindMsg = "(Delete)";

            //----------
            // Dataは必ずロック時間を短くしておくこと
            //----------
            _f1.dGridView_unBind(pageId);

            // The numbers gathered from the clm_Num cells name the rows to remove, while the grid
            // is unbound.
            _f1.twDataSet.deleteTweets_bySelectedRows(pageId, irr);

            _f1.dGridView_Bind(pageId, bindMsg);

            log(lcm + KjString.str_End);
        } catch (Exception e1) {
            eLog(lcm + e1.ToString());
        }
    }
    //----------------------------------------
}
//========================================
