/*
 * Builds and shows the per-account settings dialog over the main twGirlsForm, and sends log output
 * through that form's DbgLog. accountSettingDialog fills a KjInputForm with three selectors: the
 * registered accounts, a fixed list of setting and action entries, and optional target screen
 * names. The targets are gathered from the current selection, stored screen-name files, collected
 * names, the user's own accounts and fixed samples. Change actions keyed by each settings entry's
 * text prefix link the selectors together. The form is shown without waiting, so the user's final
 * choice arrives only through the input-end event registered just before showing it.
 */
namespace twitteryGirls
{
    using KjFormClassNs;
    using TorveNix;
    using System;
    using System.Windows.Forms;

    public partial class accountSettings
    {
        /// <summary>
        /// Main form passed to the constructor. Accounts, screen-name filters, environment paths
        /// and description display are all reached through it. The constructor dereferences it, so
        /// a null form throws there.
        /// </summary>
        private twGirlsForm _f1;
        /// <summary>
        /// Copied from the main form once at construction, so a later change to the main form's Log
        /// is not seen here. It may be null, which both logging helpers check before writing.
        /// </summary>
        private DbgLog _log;
        private string dlg_updateScreenNameList_SNL;

        public DbgLog Log
        {
            get
            {
                return this._log;
            }
        }

        /// <summary>
        /// Writes a normal entry tagged with the class name. It does nothing when no logger was
        /// supplied.
        /// </summary>
        private void log(string mess)
        {
            DbgLog log = this._log;
            if (log != null)
            {
                log.wLog("[accountSettings]" + mess);
            }
        }

        /// <summary>
        /// Error variant with the same null check. The tag starts with [!] so failures can be told
        /// apart from normal entries in the log.
        /// </summary>
        private void eLog(string str)
        {
            if (this._log != null)
            {
                this._log.wLog("[!][accountSettings]" + str);
            }
        }

        public accountSettings(twGirlsForm f1)
        {
            this._f1 = f1;
            this._log = f1.Log;
        }

        /// <summary>
        /// Callback registered as the Info function of the account selector. selInfo must be an
        /// InputEndEventArgs; its Select1 text is reduced to a screen name by
        /// ScreenNameFilter.convToScrname, and that name's description is shown. Any failure,
        /// including the cast failing on a wrong argument type, yields false instead of throwing
        /// back into the form.
        /// </summary>
        private bool accountSettingDialog_showUserDescr(object selInfo)
        {
            try
            {
                InputEndEventArgs args = (InputEndEventArgs) selInfo;
                string screenName = ScreenNameFilter.convToScrname(args.Select1);
                this._f1.Udesc.showDescription(screenName, false);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static void addSampleUsers(ref StringUtil scrs)
        {
            try
            {
                scrs.add("@nhk_news (NHKニュース)");
                scrs.add("@asahi (朝日新聞)");
                scrs.add("@mainichijpedit (毎日新聞)");
                scrs.add("@Yomiuri_Online (読売新聞)");
                scrs.add("@JGSDF_pr (陸上自衛隊・広報)");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the account settings form and shows it without waiting. It returns early with a
        /// message when no account is registered. Any exception during construction is logged as an
        /// error, and also shown in a message box only in debug mode; in that case the dialog
        /// simply does not appear.
        /// </summary>
        public void accountSettingDialog()
        {
            string str5 = "[accountSettingDialog]";
            KjInputForm form1 = null;
            try
            {
                this.log(str5 + KjString.str_Enter);
                // Placed 10 pixels right of and below the main form's top-left corner, so it opens
                // over the main form.
                form1 = new KjInputForm(this._f1.Left + 10, this._f1.Top + 10, "アカウント設定 (フォローの追加/削除 など)", "Manage Settings of Your Accounts (Add/Remove follows, etc)", this._f1.Env);
                // The default help page. Each candidate below is an entry prefix concatenated
                // directly in front of a page path, pairing that settings entry with its own page.
                form1.HelpPage = this._f1.Env.HelpDir + @"\wt_accountSettingsForm.html";
                form1.HelpPagesIdx = 2;
                form1.HelpPagesCandidate(SL_Tab + this._f1.Env.HelpDir + @"\wt_accountTab.html");
                form1.HelpPagesCandidate(SL_follow + this._f1.Env.HelpDir + @"\wt_follow_add.html");
                form1.HelpPagesCandidate(SL_remove + this._f1.Env.HelpDir + @"\wt_follow_remove.html");
                form1.HelpPagesCandidate(SL_remove2 + this._f1.Env.HelpDir + @"\wt_follow_remove.html");
                form1.HelpPagesCandidate(SL_FtpKey + this._f1.Env.HelpDir + @"\wt_ftpUpload.html");
                // The form receives the logger only in debug mode.
                if (twGirlsForm.DebugNow)
                {
                    form1.Log = this._log;
                }
                StringUtil util = new StringUtil((StringUtil) null, 0);
                this._f1.MyAccounts.get_MyLongnameList_ex(ref util, true, _selected_account);
                // With no registered accounts, util stays empty: a message is shown and the form
                // already created is never displayed.
                if (util.Length < 1)
                {
                    MessageBox.Show(this._f1, "アカウントの登録がありません");
                    form1.Dispose();
                    return;
                }
                // Selector 1 holds the accounts; Info on it shows the selected user's description
                // through accountSettingDialog_showUserDescr.
                form1.set_selectList(1, ref util, "Account: アカウント", (KjInputForm.SelectorType) 0x8002, 0x1000);
                form1.set_userFunc(1, "Info", new KjInputForm.DLG_selectorUserFunc(this.accountSettingDialog_showUserDescr));
                form1.P_MinLength[1] = 5;
                // When the account selector changes, a field-3 action is registered for the
                // show-followers entry. The same "btw1:()@$STR$" command is registered again under
                // that entry on the settings selector, so both selectors drive field 3 the same
                // way.
                form1.add_onChageAction(1, "^s:2", SL_showFollowers, 3, "btw1:()@$STR$");
                // Candidate target names for selector 3, in this order: selected message text, a
                // name from the filter's current string, names from the selected tweet, and then
                // the stored, collected and own-account groups.
                StringUtil items = new StringUtil((StringUtil) null, 0);
                string str = null;
                str = this._f1.ScnFilter.getScreenName_grBox1MsgboxSelectedText(-1);
                // Each single-name source may return null, and is then skipped.
                if (str != null)
                {
                    items.add(str);
                }
                str = this._f1.ScnFilter.getScreenName_fromString(null);
                if (str != null)
                {
                    items.add(str);
                }
                this._f1.ScnFilter.getScreenName_fromSelectedTweet(-1, ScreenNameFilter.SnAddMode.ALL, ref items);
                // An empty entry closes the context-derived group. It is added even when the
                // sources above gave nothing, so the list can start with an empty entry.
                items.add("");
                // num sums the return values of the two file reads, and the separator after them
                // is added only when the sum is above zero. Example: 3 from follow.scrnames.add
                // and 0 from follow.scrnames.del give num = 3 and one empty entry; 0 and 0 give no
                // separator.
                int num = 0;
                num += this._f1.ScnFilter.addScreenNames_fromRegfile("follow.scrnames.add", 0x10, ref items);
                num += this._f1.ScnFilter.addScreenNames_fromRegfile("follow.scrnames.del", 0x10, ref items);
                if (num > 0)
                {
                    items.add("");
                }
                // The same rule applies to collected names and to the user's own "@" screen names:
                // each group gets an empty entry after it only when its call returned more than
                // zero.
                if (this._f1.ScnFilter.collectScreenNames(-1, 0x20, true, ref items) > 0)
                {
                    items.add("");
                }
                if (this._f1.MyAccounts.get_MyScrnameList("@", true, ref items) > 0)
                {
                    items.add("");
                }
                // Sample users always come last, with no separator after them.
                addSampleUsers(ref items);
                // Settings selector entries. Each starts with a prefix ending in a colon, either
                // an SL_ constant or a literal such as "Interval:". The change actions below match
                // entries by that same prefix, so changing a prefix here without changing its
                // actions leaves the entry without its field setup. Empty strings split the list
                // into groups.
                StringUtil list = new StringUtil((StringUtil) null, 0);
                list.add(SL_Tab + " TL表示先設定");
                list.add("Interval: TL/DMアクセス間隔設定");
                list.add("");
                list.add(SL_follow + " フォローを追加する");
                list.add(SL_remove + " フォローを外す (一覧から選択)");
                list.add(SL_remove2 + " フォローを外す (ユーザー指定)");
                list.add("Friend Req: フレンドリクエスト(follow要求)の許可/拒否");
                list.add("Deny Friend Req: フレンドリクエスト(follow要求)の拒否");
                list.add(SL_sendDM + " フォロワにDMを送る (一覧)");
                list.add("ReFollow: リフォローする (フォロー返し)");
                list.add("Remove OneWay: 片方向フォローを解除");
                list.add("");
                list.add(SL_showFollowers + " フォロワを表示 (一覧)");
                list.add(SL_showFollowings + " フォローしているユーザーを表示 (一覧)");
                list.add(SL_followerList + " フォロワで「ユーザー名リスト」を作成");
                list.add("Add follows: 「ユーザー名リスト」でフォローを追加");
                list.add(SL_AutoM + " オートメンテナンスの設定 (Remove OneWay / ReFollow)");
                list.add(SL_AutoM2 + " オートメンテナンスの設定 2");
                list.add("");
                list.add("TL/MyTweetOnly: TL表示の切替 (自ツイートのみ/全ツイート)");
                list.add("Reset TL: TL読み込み開始位置のリセット");
                list.add("My Tweets: サーバーからツイートを再取得");
                list.add("");
                list.add(SL_block + " 指定したユーザーをブロック");
                list.add(SL_unblock + " ブロック中ユーザー一覧 及び ブロック解除");
                list.add(SL_reportSpam + " 指定したユーザーをSpammerとして通報");
                list.add("");
                list.add("Change Passw: Webからのログインパスワードを変更");
                list.add(SL_changeAppKeys + " アプリケーションキーの変更");
                list.add("Change Name: 名前、場所、URL の変更 (profile)");
                list.add(SL_editDescr + " プロフィール詳細(description)の変更");
                list.add(SL_profImage + " プロフ画像の変更");
                list.add(SL_followNgList + " 『フォローNGリスト』の管理");
                list.add(SL_fwdTime + " 『フォロー時刻情報』の表示");
                list.add("Merge Time Info: 『フォロー時刻情報』のマージ");
                list.add(SL_dumpAccountList + " アカウント一覧をテキストファイルに出力");
                list.add(SL_TwMacro + " ツイートマクロ設定");
                list.add(SL_svcKey + " サービス(yfrogなど)のAppキーの設定");
                list.add(SL_FtpKey + " FTPの設定");
                list.add(SL_Uploader + " アカウントのデフォルトアップローダーの設定");
                list.add("");
                list.add("Revoke: このアカウントを『WitchesTweet』で使わない");
                // Each settings entry gets a group of change actions for fields 0, 1 and 3,
                // matched with the "^s:" pattern and the entry's prefix. In every group the
                // field-3 action is registered last, and only its command ends with "/". Groups
                // with their own checkbox caption or field-3 prompt add "msg:" and
                // "sel:cBox=false" lines before it.
                form1.add_onChageAction(2, "^s:", "Interval:", 0, "vis:off");
                form1.add_onChageAction(2, "^s:", "Interval:", 1, "vis:off");
                form1.add_onChageAction(2, "^s:", "Interval:", 3, "vis:off/");
                form1.add_onChageAction(2, "^s:", SL_Tab, 0, "vis:off");
                form1.add_onChageAction(2, "^s:", SL_Tab, 1, "vis:on");
                form1.add_onChageAction(2, "^s:", SL_Tab, 3, "vis:off/");
                // Only follow, remove2, block, reportSpam, showFollowers, showFollowings and
                // followerList register "vis:on/" for field 3 together with a ScreenName prompt.
                // Every other entry registers "vis:off/".
                form1.add_onChageAction(2, "^s:", SL_follow, 0, "vis:on");
                form1.add_onChageAction(2, "^s:", SL_follow, 0, "msg:All Accounts: 全アカウントでfollow");
                form1.add_onChageAction(2, "^s:", SL_follow, 0, "sel:cBox=false");
                form1.add_onChageAction(2, "^s:", SL_follow, 1, "vis:on");
                form1.add_onChageAction(2, "^s:", SL_follow, 3, "msg:ScreenName: 追加するユーザー名 (@abcd など)");
                form1.add_onChageAction(2, "^s:", SL_follow, 3, "vis:on/");
                form1.add_onChageAction(2, "^s:", SL_remove, 0, "vis:off");
                form1.add_onChageAction(2, "^s:", SL_remove, 1, "vis:on");
                form1.add_onChageAction(2, "^s:", SL_remove, 3, "vis:off/");
                form1.add_onChageAction(2, "^s:", SL_remove2, 0, "vis:on");
                form1.add_onChageAction(2, "^s:", SL_remove2, 0, "msg:All Accounts: 全アカウントからremove");
                form1.add_onChageAction(2, "^s:", SL_remove2, 0, "sel:cBox=false");
                form1.add_onChageAction(2, "^s:", SL_remove2, 1, "vis:on");
                form1.add_onChageAction(2, "^s:", SL_remove2, 3, "msg:ScreenName: Removeするユーザー名 (@abcd など)");
                form1.add_onChageAction(2, "^s:", SL_remove2, 3, "vis:on/");
                form1.add_onChageAction(2, "^s:", "ReFollow:", 0, "vis:off");
                form1.add_onChageAction(2, "^s:", "ReFollow:", 1, "vis:on");
                form1.add_onChageAction(2, "^s:", "ReFollow:", 3, "vis:off/");
                form1.add_onChageAction(2, "^s:", SL_removeOneway, 0, "vis:on");
                form1.add_onChageAction(2, "^s:", SL_removeOneway, 0, "msg:Filtering: フォロー時刻で絞り込む");
                form1.add_onChageAction(2, "^s:", SL_removeOneway, 1, "vis:on");
                form1.add_onChageAction(2, "^s:", SL_removeOneway, 3, "vis:off/");
                form1.add_onChageAction(2, "^s:", SL_AutoM, 0, "vis:off");
                form1.add_onChageAction(2, "^s:", SL_AutoM, 1, "vis:on");
                form1.add_onChageAction(2, "^s:", SL_AutoM, 3, "vis:off/");
                form1.add_onChageAction(2, "^s:", SL_AutoM2, 0, "vis:off");
                form1.add_onChageAction(2, "^s:", SL_AutoM2, 1, "vis:on");
                form1.add_onChageAction(2, "^s:", SL_AutoM2, 3, "vis:off/");
                form1.add_onChageAction(2, "^s:", SL_fwdTime, 0, "vis:off");
                form1.add_onChageAction(2, "^s:", SL_fwdTime, 1, "vis:on");
                form1.add_onChageAction(2, "^s:", SL_fwdTime, 3, "vis:off/");
                form1.add_onChageAction(2, "^s:", "Merge Time Info:", 0, "vis:off");
                form1.add_onChageAction(2, "^s:", "Merge Time Info:", 1, "vis:on");
                form1.add_onChageAction(2, "^s:", "Merge Time Info:", 3, "vis:off/");
                form1.add_onChageAction(2, "^s:", SL_followNgList, 0, "vis:off");
                form1.add_onChageAction(2, "^s:", SL_followNgList, 1, "vis:on");
                form1.add_onChageAction(2, "^s:", SL_followNgList, 3, "vis:off/");
                form1.add_onChageAction(2, "^s:", "TL/MyTweetOnly:", 0, "vis:off");
                form1.add_onChageAction(2, "^s:", "TL/MyTweetOnly:", 1, "vis:on");
                form1.add_onChageAction(2, "^s:", "TL/MyTweetOnly:", 3, "vis:off/");
                form1.add_onChageAction(2, "^s:", "Add follows:", 0, "vis:off");
                form1.add_onChageAction(2, "^s:", "Add follows:", 1, "vis:on");
                form1.add_onChageAction(2, "^s:", "Add follows:", 3, "vis:off/");
                form1.add_onChageAction(2, "^s:", SL_block, 0, "vis:on");
                form1.add_onChageAction(2, "^s:", SL_block, 0, "msg:All Accounts: 全アカウントでブロック");
                form1.add_onChageAction(2, "^s:", SL_block, 0, "sel:cBox=false");
                form1.add_onChageAction(2, "^s:", SL_block, 1, "vis:on");
                form1.add_onChageAction(2, "^s:", SL_block, 3, "msg:ScreenName: ブロックするユーザー名 (@abcd など)");
                form1.add_onChageAction(2, "^s:", SL_block, 3, "vis:on/");
                form1.add_onChageAction(2, "^s:", SL_unblock, 0, "vis:off");
                form1.add_onChageAction(2, "^s:", SL_unblock, 1, "vis:on");
                form1.add_onChageAction(2, "^s:", SL_unblock, 3, "vis:off/");
                form1.add_onChageAction(2, "^s:", SL_TwMacro, 0, "vis:off");
                form1.add_onChageAction(2, "^s:", SL_TwMacro, 1, "vis:on");
                form1.add_onChageAction(2, "^s:", SL_TwMacro, 3, "vis:off/");
                form1.add_onChageAction(2, "^s:", SL_reportSpam, 0, "vis:on");
                form1.add_onChageAction(2, "^s:", SL_reportSpam, 0, "msg:All Accounts: 全アカウントで通報");
                form1.add_onChageAction(2, "^s:", SL_reportSpam, 0, "sel:cBox=false");
                form1.add_onChageAction(2, "^s:", SL_reportSpam, 1, "vis:on");
                form1.add_onChageAction(2, "^s:", SL_reportSpam, 3, "msg:ScreenName: Spammerのユーザー名 (@abcd など)");
                form1.add_onChageAction(2, "^s:", SL_reportSpam, 3, "vis:on/");
                form1.add_onChageAction(2, "^s:", "Reset TL:", 0, "vis:off");
                form1.add_onChageAction(2, "^s:", "Reset TL:", 1, "vis:on");
                form1.add_onChageAction(2, "^s:", "Reset TL:", 3, "vis:off/");
                form1.add_onChageAction(2, "^s:", "Revoke:", 0, "vis:on");
                form1.add_onChageAction(2, "^s:", "Revoke:", 0, "msg:SubAccount: Move to Sub-Account Class");
                form1.add_onChageAction(2, "^s:", "Revoke:", 1, "vis:on");
                form1.add_onChageAction(2, "^s:", "Revoke:", 3, "vis:off/");
                form1.add_onChageAction(2, "^s:", "My Tweets:", 0, "vis:off");
                form1.add_onChageAction(2, "^s:", "My Tweets:", 1, "vis:on");
                form1.add_onChageAction(2, "^s:", "My Tweets:", 3, "vis:off/");
                form1.add_onChageAction(2, "^s:", SL_showFollowers, 0, "vis:on");
                form1.add_onChageAction(2, "^s:", SL_showFollowers, 0, "msg:UserReport: リポート作成(テキストファイル)");
                form1.add_onChageAction(2, "^s:", SL_showFollowers, 1, "vis:on");
                // As on the account selector, show-followers (and show-followings below) also
                // register the "btw1:()@$STR$" command for field 3.
                form1.add_onChageAction(2, "^s:", SL_showFollowers, 3, "btw1:()@$STR$");
                form1.add_onChageAction(2, "^s:", SL_showFollowers, 3, "msg:ScreenName: 対象ユーザー名 (@abcd など)");
                form1.add_onChageAction(2, "^s:", SL_showFollowers, 3, "vis:on/");
                form1.add_onChageAction(2, "^s:", SL_sendDM, 0, "vis:off");
                form1.add_onChageAction(2, "^s:", SL_sendDM, 1, "vis:on");
                form1.add_onChageAction(2, "^s:", SL_sendDM, 3, "vis:off/");
                form1.add_onChageAction(2, "^s:", SL_showFollowings, 0, "vis:on");
                form1.add_onChageAction(2, "^s:", SL_showFollowings, 0, "msg:UserReport: リポート作成(テキストファイル)");
                form1.add_onChageAction(2, "^s:", SL_showFollowings, 1, "vis:on");
                form1.add_onChageAction(2, "^s:", SL_showFollowings, 3, "btw1:()@$STR$");
                form1.add_onChageAction(2, "^s:", SL_showFollowings, 3, "msg:ScreenName: 対象ユーザー名 (@abcd など)");
                form1.add_onChageAction(2, "^s:", SL_showFollowings, 3, "vis:on/");
                form1.add_onChageAction(2, "^s:", SL_followerList, 0, "vis:on");
                form1.add_onChageAction(2, "^s:", SL_followerList, 0, "msg:Cache Mode: キャッシュファイルのみを使用する");
                form1.add_onChageAction(2, "^s:", SL_followerList, 0, "sel:cBox=false");
                form1.add_onChageAction(2, "^s:", SL_followerList, 1, "vis:on");
                form1.add_onChageAction(2, "^s:", SL_followerList, 3, "msg:ScreenName: 対象ユーザー名 (@abcd など)");
                form1.add_onChageAction(2, "^s:", SL_followerList, 3, "vis:on/");
                form1.add_onChageAction(2, "^s:", "Change Passw:", 0, "vis:off");
                form1.add_onChageAction(2, "^s:", "Change Passw:", 1, "vis:on");
                form1.add_onChageAction(2, "^s:", "Change Passw:", 3, "vis:off/");
                form1.add_onChageAction(2, "^s:", "Change Name:", 0, "vis:off");
                form1.add_onChageAction(2, "^s:", "Change Name:", 1, "vis:on");
                form1.add_onChageAction(2, "^s:", "Change Name:", 3, "vis:off/");
                form1.add_onChageAction(2, "^s:", SL_editDescr, 0, "vis:off");
                form1.add_onChageAction(2, "^s:", SL_editDescr, 1, "vis:on");
                form1.add_onChageAction(2, "^s:", SL_editDescr, 3, "vis:off/");
                form1.add_onChageAction(2, "^s:", SL_profImage, 0, "vis:off");
                form1.add_onChageAction(2, "^s:", SL_profImage, 1, "vis:on");
                form1.add_onChageAction(2, "^s:", SL_profImage, 3, "vis:off/");
                form1.add_onChageAction(2, "^s:", SL_changeAppKeys, 0, "vis:off");
                form1.add_onChageAction(2, "^s:", SL_changeAppKeys, 1, "vis:on");
                form1.add_onChageAction(2, "^s:", SL_changeAppKeys, 3, "vis:off/");
                form1.add_onChageAction(2, "^s:", SL_svcKey, 0, "vis:off");
                form1.add_onChageAction(2, "^s:", SL_svcKey, 1, "vis:on");
                form1.add_onChageAction(2, "^s:", SL_svcKey, 3, "vis:off/");
                form1.add_onChageAction(2, "^s:", SL_FtpKey, 0, "vis:off");
                form1.add_onChageAction(2, "^s:", SL_FtpKey, 1, "vis:on");
                form1.add_onChageAction(2, "^s:", SL_FtpKey, 3, "vis:off/");
                form1.add_onChageAction(2, "^s:", SL_Uploader, 0, "vis:off");
                form1.add_onChageAction(2, "^s:", SL_Uploader, 1, "vis:on");
                form1.add_onChageAction(2, "^s:", SL_Uploader, 3, "vis:off/");
                form1.add_onChageAction(2, "^s:", "Friend Req:", 0, "vis:off");
                form1.add_onChageAction(2, "^s:", "Friend Req:", 1, "vis:on");
                form1.add_onChageAction(2, "^s:", "Friend Req:", 3, "vis:off/");
                form1.add_onChageAction(2, "^s:", "Deny Friend Req:", 0, "vis:off");
                form1.add_onChageAction(2, "^s:", "Deny Friend Req:", 1, "vis:on");
                form1.add_onChageAction(2, "^s:", "Deny Friend Req:", 3, "vis:off/");
                // Apart from Interval, this is the only group that registers "vis:off" for field
                // 1. Field 0 carries its ScreenName Only caption with the checkbox cleared.
                form1.add_onChageAction(2, "^s:", SL_dumpAccountList, 0, "vis:on");
                form1.add_onChageAction(2, "^s:", SL_dumpAccountList, 0, "msg:ScreenName Only: Screen Name部のみを出力");
                form1.add_onChageAction(2, "^s:", SL_dumpAccountList, 0, "sel:cBox=false");
                form1.add_onChageAction(2, "^s:", SL_dumpAccountList, 1, "vis:off");
                form1.add_onChageAction(2, "^s:", SL_dumpAccountList, 3, "vis:off/");
                // A stored prefix preselects a settings entry. Null or empty leaves the form's
                // default preselection untouched.
                if (!string.IsNullOrEmpty(_selected_option2))
                {
                    form1.P_PreselectPrefix[2] = _selected_option2;
                }
                // The settings list is attached only after all field-2 actions are registered.
                // Field 3 receives the candidate list gathered earlier.
                form1.set_selectList(2, ref list, "Settings: 設定項目", true);
                form1.set_selectList(3, ref items, "(optional)", false);
                // Screen-name handling for field 3 is applied after its list has been set.
                this._f1.ScnFilter.setScrnameParamSettings(ref form1, 3);
                // Field-0 actions come in mirrored sets. For " i:" values true and false, each set
                // names the Report Spam, follow and remove2 entries of field 2 with opposite vis
                // commands, and in both sets only the last command ends with "/". An entry added
                // to one set needs its counterpart in the other.
                form1.add_onChageAction(0, " i:", "true", 1, "vis:off@2:^Report Spam:");
                form1.add_onChageAction(0, " i:", "true", 1, "vis:off@2:^follow:");
                form1.add_onChageAction(0, " i:", "true", 1, "vis:off@2:^remove2:/");
                form1.add_onChageAction(0, " i:", "false", 1, "vis:on@2:^Report Spam:");
                form1.add_onChageAction(0, " i:", "false", 1, "vis:on@2:^follow:");
                form1.add_onChageAction(0, " i:", "false", 1, "vis:on@2:^remove2:/");
                form1.set_checkBox1("dummy", false, 0, null);
                // The handler is registered before Show. Because Show returns without waiting for
                // the user, the chosen account, setting and target are processed only in
                // accountSettingDialogEv, never in this method.
                KjInputForm.InputEndEventHandler d = new KjInputForm.InputEndEventHandler(this.accountSettingDialogEv);
                form1.addEv_OnInputEnd(d);
                form1.Obligatory = 7;
                form1.TopLevel = true;
                // Shown with the main form as its owner.
                form1.Show(this._f1);
            }
            catch (Exception exception)
            {
                // The full exception text reaches a message box only in debug mode; it is always
                // written to the error log.
                if (twGirlsForm.DebugNow)
                {
                    MessageBox.Show(this._f1, str5 + exception.ToString());
                }
                this.eLog(str5 + exception.ToString());
                if (form1 != null)
                {
                    form1.Dispose();
                }
            }
        }

        /// <summary>
        /// Thread counters: each pair keeps a plain int total and a MonitoredInt end count, and
        /// every one starts at -1.
        /// </summary>
        private int autoMaintenanceThreadCount_all = -1;
        /// <summary>
        /// Fixed at 60 for every instance; readonly, so it cannot change after construction.
        /// </summary>
        private readonly int count_DayLimitRmvPerAccount = 60;
        private MonitoredInt autoMaintenanceThreadCount_end = new MonitoredInt(-1);
        private int timestampCheckerThreadCount_all = -1;
        private MonitoredInt timestampCheckerThreadCount_end = new MonitoredInt(-1);
        private int updateFollowInfoCache_thCount_all = -1;
        private MonitoredInt updateFollowInfoCache_thCount_end = new MonitoredInt(-1);
    }
}
