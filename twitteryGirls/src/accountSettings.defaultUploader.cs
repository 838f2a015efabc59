/*
 * Lets the user choose, for one account, which image host receives drag-and-drop uploads, in two
 * steps. dlg_setDefaultUploaderDialog builds a selection list and shows an input form that does
 * not block. setDefaultUploaderDialogEv runs when that form ends, turns the chosen line back into
 * a defaultUploader value and reports the change. The only thing passed between the two steps is
 * the account's LongName in UserStr0, so the handler looks the account up again. The rest of the
 * class part is shared static state: option keywords, interrupt switches, a lock object, a
 * monitored run flag and the default thread count.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TorveNix;
using KjFormClassNs;

namespace twitteryGirls
{
    /// <summary> 設定(アカウント設定や「その他」の機能) </summary>
    public partial class accountSettings
    {
        /// <summary>デフォルトアップローダーの設定するダイアログを表示する</summary>
        private void dlg_setDefaultUploaderDialog(object _ac)
        {
            // The tag starts every log line from this method, so its enter, end and error entries
            // can be found together.
            const string tag = "[dlg_setDefaultUploaderDialog]";
            try
            {
                log(tag + KjString.str_Enter);

                string tx;

                // If _ac is not an AccountContainer, ac is null and the next statement throws; the
                // catch below logs that and no dialog appears.
                AccountContainer ac = _ac as AccountContainer;

                // The form opens 10 pixels left of and above the main form: a main form at (200,
                // 100) puts it at (190, 90).
                KjInputForm ifm = new KjInputForm(_f1.Left - 10,
                _f1.Top - 10,
                "アカウント「" + ac.LongName + "」のデフォルトのアップローダーを設定します。",
                ac.LongName + ": Set Default Uploader (for Drag＆Drop)",
                _f1.Env);

                // w collects the list lines in display order, and that order is the order the user
                // sees.
                StringUtil w = new StringUtil(null, 0);
                // The first line repeats the current setting with this marker, so an account set
                // to yfrog starts with "yfrog: yfrog.com (※現在の設定)".
                tx = " (※現在の設定)";
                if (ac.defUploader == AccountContainer.defaultUploader.twitpic)
                {
                    w.add("twitpic: twitpic.com" + tx);
                }
                else if (ac.defUploader == AccountContainer.defaultUploader.yfrog)
                {
                    w.add("yfrog: yfrog.com" + tx);
                }
                else if (ac.defUploader == AccountContainer.defaultUploader.ftp)
                {
                    w.add("ftp: Your Web (FTP Upload)" + tx);
                }
                else
                {
                    // Any value other than the three hosts, None included, is shown as the None
                    // line.
                    w.add("None: (設定しない)" + tx);
                }
                // A blank separator comes first, then all four choices. The marked line and its
                // plain twin start with the same prefix, so the handler maps them to the same
                // value.
                w.add(string.Empty);
                w.add("twitpic: twitpic.com");
                w.add("yfrog: yfrog.com");
                w.add("ftp: Your Web (FTP Upload)");
                w.add("None: (設定しない)");
                // List slot 1 is read back as ev2.Select1 in the handler.
                ifm.set_selectList(1, ref w, "Uploader: アップロード先", true);

                // The handler is attached before Show, because Show returns at once and the choice
                // arrives only through this event.
                KjInputForm.InputEndEventHandler ev = new KjInputForm.InputEndEventHandler(setDefaultUploaderDialogEv);
                ifm.addEv_OnInputEnd(ev);
                ifm.Obligatory = 1;

                ifm.TopLevel = true;
                // UserStr0 carries the account name to the handler. It is the only link between
                // the dialog and its account.
                ifm.UserStr0 = ac.LongName;
                ifm.HelpPage = _f1.Env.HelpDir + "\\wt_imageUpload.html";
                // The main form is passed as owner, and the method returns while the dialog is
                // still open.
                ifm.Show(_f1);

                log(tag + KjString.str_End);
            }
            catch (Exception ex)
            {
                // Exceptions are logged, not rethrown, so a failure here only means no dialog is
                // shown.
                eLog(tag + ex.ToString());
            }
        }
        /// <summary>デフォルトのアップローダーを設定する入力ダイアログ終了イベント</summary>
        private void setDefaultUploaderDialogEv(object s, InputEndEventArgs ev2)
        {
            const string tag = "[setDefaultUploaderDialogEv]";
            try
            {
                log(tag + KjString.str_Enter);

                // A form that ends with result false leaves the setting unchanged and shows no
                // message.
                if (!ev2.result) return;
                string userString = ev2.UserStr0;
                // The account is found again by name. If it was removed while the dialog was open,
                // ac is null and nothing changes.
                AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(userString, false);
                if (ac == null) return;

                string tx = ev2.Select1;

                // Prefixes are compared ordinally, so "Twitpic:" in another case would not match
                // and would fall through to None.
                if(tx.StartsWith("twitpic:", StringComparison.Ordinal))
                {
                    ac.defUploader = AccountContainer.defaultUploader.twitpic;
                }
                else if (tx.StartsWith("yfrog:", StringComparison.Ordinal))
                {
                    ac.defUploader = AccountContainer.defaultUploader.yfrog;
                }
                else if (tx.StartsWith("ftp:", StringComparison.Ordinal))
                {
                    ac.defUploader = AccountContainer.defaultUploader.ftp;
                }
                else
                {
                    // Every line without a known prefix lands here. That includes the blank
                    // separator and the None line, so choosing either one clears the uploader.
                    ac.defUploader = AccountContainer.defaultUploader.None;
                }

                // The message echoes the full selected line. If the user picked the first line, it
                // still carries the current-setting marker.
                _f1.showUserMessage_direct("アカウント「" + ac.LongName + "」のデフォルトのアップローダーを「" + tx + "」に設定しました。",
                    ac.LongName + ": Set default uploader \"" + tx + "\"", false);
            }
            catch { }
        }

        // フィールド変数
        /// <summary>選択したアカウント名をリストに記憶しておく変数</summary>
        private static string _selected_account = null;
        /// <summary>選択したオプションを記憶しておく変数</summary>
        private static string _selected_option2 = null;
        /// <summary>BlockFinderThreadにて使用する、BlockedMeに対する排他制御に使用するロッカー</summary>
        private static readonly object whoBlockedMe_Locker = new object();
        #region 定数
        /// <summary>個別のユーザーをすべてのアカウントに対してブロックする機能において、 
        /// 有効化フラグ(followerCountの値)として代入される文字列の前半</summary>
        public static readonly string scrname_OnceForAll = "#OnceForAll(";
        /// <summary>タブ設定</summary>
        private static readonly string SL_Tab = "Tab:";
        /// <summary>選択したユーザーをフォローする選択肢のキーワード</summary>
        private static readonly string SL_follow = "follow:";
        /// <summary>選択したユーザーをフォロー外しする選択肢のキーワード</summary>
        private static readonly string SL_remove = "remove:";
        /// <summary>全アカウントで実行(サブウィンドウから)</summary>
        private static readonly string SL_remove2 = "remove2:";
        /// <summary>リストから片思い解除する処理のキーワード(実際の選択肢では"Lists")。</summary>
        private static readonly string SL_removeOneway = "Remove OneWay:";
        /// <summary>選択したユーザーのフォロワー取得する選択肢のキーワード</summary>
        private static readonly string SL_showFollowers = "Show followers:";
		/// <summary>
		/// ダイレクトメッセージ送信選択肢のキーワード
		/// <para>"Send DM:"</para>
		/// </summary>
	    private static readonly string SL_sendDM = "Send DM:";
        /// <summary>選択したユーザーがフォローしているユーザーを取得する選択肢のキーワード</summary>
        private static readonly string SL_showFollowings = "Show followings:";
        /// <summary>選択したユーザーのフォロー期間取得する選択肢のキーワード</summary>
        private static readonly string SL_fwdTime = "Fwd-Time:";
        /// <summary>フォロー拒否リストに表示されるフォロー中ユーザーを対象とした「正しいミュート」と「正しいフォロー解除」と「おかしいミュート」のキーワード</summary>
        private static readonly string SL_followNgList = "Follow NG List:";
        /// <summary>相互フォローリストに表示されているフォロワーユーザーを対象とした「正しいフォロー解除」の選択肢のキーワード</summary>
        private static readonly string SL_followerList = "Follower List:";
        /// <summary>対象ユーザーのブロック動作を実行するキーワード</summary>
        private static readonly string SL_AutoM = "Auto-M:";
        /// <summary>対象ユーザーのブロック解除+再ブロック(再フォロー解除)動作を実行するキーワード</summary>
        private static readonly string SL_AutoM2 = "Auto-M2:";
        /// <summary>対象ユーザーの「報告」動作を実行するキーワード</summary>
        private static readonly string SL_reportSpam = "Report Spam:";
        /// <summary>対象ユーザーのブロック動作を実行するキーワード</summary>
        private static readonly string SL_block = "Block:";
        /// <summary>対象ユーザーのブロック解除動作を実行するキーワード</summary>
        private static readonly string SL_unblock = "Un-block:";
        /// <summary>登録されているアカウント情報をすべてリスト化する選択肢のキーワード。</summary>
        private static readonly string SL_dumpAccountList = "Account List:";
        /// <summary>登録されているアカウント情報をすべて書き換える選択肢のキーワード。</summary>
        private static readonly string SL_changeAppKeys = "Change App Keys:";
        /// <summary>『Prof Image:』選択肢のキーワード。</summary>
        private static readonly string SL_profImage = "Prof Image:";
        /// <summary>『Edit Desc:』選択肢のキーワード。</summary>
        private static readonly string SL_editDescr = "Edit Desc:";
        /// <summary>『WTマクロ:』選択肢のキーワード。</summary>
        private static readonly string SL_TwMacro = "TwMacro:";
        /// <summary>『Svc Key:』選択肢のキーワード。</summary>
        private static readonly string SL_svcKey = "Svc Key:";
        /// <summary>『FTP Key:』選択肢のキーワード。</summary>
        private static readonly string SL_FtpKey = "FTP Key:";
        /// <summary>『Uploader:』選択肢のキーワード。</summary>
        private static readonly string SL_Uploader = "Uploader:";
        #endregion
        #region ===== AutoM1Thread =====
        /// <summary>対象ユーザーのブロック動作を途中で切り上げるためのスイッチ</summary>
        private static bool autoMaintenance_interrupt = false;
        #endregion
        #region ===== OnewayFollowingNgMuteDel =====
        /// <summary>Onewayフォローユーザーチェックスレッドの起動状態を示す変数。0は停止中、1は起動中。
        /// 停止中なら起動し、起動中はなら起動しない。
        /// <para>　各スレッド内では、このメンバを-1にすると処理を終了。</para>
        /// <para>　0以外の値が代入されている場合はMonitoredに値の更新を通知し、イベントを発生させる。 </para>20140202
        /// </summary>
        private static TorveNix.MonitoredInt onewayFollowingNgUsers_checkingNow = new TorveNix.MonitoredInt(0);
        #endregion
        #region ===== WriteOffendersFile =====
        /// <summary>『正しいミュート』や『おかしいミュート』を実行した対象ファイル</summary>
        private static string _selected_followNgUserFile = null;
        #endregion
        
        /// <summary>スレッド数のデフォルト値。これ以上増やそうとすると7でもエラー吐くことがある</summary>
        public static readonly int WORKER_THREAD_DEFAULT = 6;
        #region ===== TimestampChecker =====
        /// <summary>鍵閉じユーザーチェックスレッドを途中で切り上げるためのスイッチ</summary>
        private static bool timestampChecker_interrupt = false;
        #endregion
        #region ===== UpdateFollowInfoCache =====
        /// <summary>フォロー鍵見落としチェックスレッドを途中で切り上げるためのスイッチ</summary>
        private static bool updateFollowInfoCache_interrupt = false;
        #endregion

        #region ===== 共通 =====
        /// <summary>確認ダイアログ表示モード。</summary>
        private enum MsgMode { 
            /// <summary>何も表示しない。</summary>
            None, 
            /// <summary>『OK?』とのみ表示する。</summary>
            Popup, 
            /// <summary>フォロー維持中のユーザーがいなくなった旨の警告を表示する。</summary>
            NgListMsg,
            /// <summary>全てのメッセージを表示する。</summary>
            Full };
        #endregion
    }
}
