/*
 * Handles the main window's buttons, menus and picture box. Short work runs on the UI thread, and
 * slower work is started on a background thread through Threader with the page id taken from the
 * control's Tag. Deleting a tweet and clearing a tab both look up the selected row by page id.
 * Clearing also resets the shared previous-cell tracking under its lock, and on an OK result
 * deletes the tab's cache file. All copy and move menus open an editDataSetRows dialog, with a
 * bool that picks move over copy. The post bot reads a per-name .latest.txt status file, asks
 * postBot_getNext for the source line after the last one posted, posts it for the chosen account
 * and rewrites the status file, repeating for continued or duplicate posts.
 */
using System;
using System.Windows.Forms;
using TorveNix;
using KjFormClassNs;
using oAuthTwit;

namespace twitteryGirls
{
	public partial class twGirlsForm : Form
	{
		/// <summary>
		/// The sender's Tag must be an int page id; any other sender or tag throws and the catch
		/// only logs it. A null selection returns without doing anything, and otherwise entries 1,
		/// 5 and 3 of the selected tweet info go to deleteTweet.
		/// </summary>
		public void grBox1_DEL_clicked(object sender, EventArgs e)
		{
			string f_cap = "[grBox1_DEL_clicked]";
			string retBuf;
			try
			{
				if (DebugNow) log(f_cap + KjString.str_Enter);
				Button btn = sender as Button;
				int pageId = (int)btn.Tag;
				if (DebugNow) log(f_cap + " pageId=" + pageId);

				string[] twInfo = TwTabManager.get_TwInfoSelected(pageId);
				if (twInfo == null) return;
				retBuf = deleteTweet(pageId, twInfo[1], twInfo[5], twInfo[3]);
				if (DebugNow) {
					log(f_cap + " deleteTweet() returned " + retBuf);
					// The NG result is shown in a message box only in debug mode, so outside it a
					// failed delete gives no sign here.
					if (retBuf.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
						MessageBox.Show(f_cap + " deleteTweet() returned " + retBuf);
					}
				}
				if (DebugNow) log(f_cap + KjString.str_End);
			}
			catch (Exception ex) {
				retBuf = f_cap + ex.ToString();
				eLog(retBuf);
				if (DebugNow) MessageBox.Show(this, retBuf);
			}
		}

		/// <summary>
		/// Clears on a background thread with the close flag false, so the tab stays open after
		/// clearing. A Tag that is not an int is silently ignored by the empty catch.
		/// </summary>
		public void tabPage_CLR_clicked(object sender, EventArgs e)
		{
			try
			{
				Button btn = sender as Button;
				int pageId = (int)btn.Tag;
				Threader.X threadAdr = new Threader.X(tabPage_CLR_clicked_th);
				Threader thr = new Threader(threadAdr, new Object[] { pageId, false });
				thr.priority = -1;
				thr.go();
			}
			catch { }
		}

		/// <summary>
		/// prms must be { int pageId, bool closeAfterClear }; anything else fails the casts and is
		/// logged.
		/// </summary>
		public void tabPage_CLR_clicked_th(object[] prms)
		{
			string f_cap = "[tabPage_CLR_clicked_th]";
			string retBuf;
			try
			{
				int pageId = (int)prms[0];
				bool close_tab_after_clear = (bool)prms[1];
				if (DebugNow) {
					f_cap = f_cap + "[pageId=" + pageId + "]";
					log(f_cap + KjString.str_Enter + ", cls_tab=" + close_tab_after_clear);
				}

				// -1 marks "no previous cell", and it is set before the rows are cleared so the
				// remembered cell never points at a row of the data being removed.
				lock (cellEnterPrev_Locker) {
					cellEnterPrev_Num = -1;
					cellEnterPrev_pageId = -1;
				}

				twDeleteTweet tw_delete = new twDeleteTweet(this) ;
				retBuf = tw_delete.clear_dataSet_cft(pageId) ;
				if (DebugNow) log(f_cap + " clear_dataSet_cft() returned " + retBuf);

				// The cache file is deleted only after an OK result, so a failed clear leaves the
				// cached tweets on disk.
				if (retBuf.StartsWith(KjString.OK_PREFIX, StringComparison.Ordinal)) {
					TwTabManager.delete_tweetsCacheFile(TwTabManager.get_pageId_str(ref pageId));
				}
				// Closing is handed to execDlg_p1 with dlg_closeTabpage rather than touching the
				// tab directly from this worker thread.
				if (close_tab_after_clear) {
					execDlg_p1(new DLG_p1(dlg_closeTabpage), pageId);
				}
				if (DebugNow) log(f_cap + KjString.str_End);
			}
			catch (Exception e) {
				retBuf = f_cap + e.ToString();
				eLog(retBuf);
				if (DebugNow) MessageBox.Show(this, retBuf);
			}
		}

        private void writeTab_msgTbox_TextChanged(object sender, EventArgs e)
        {
            try {
                // label1 shows the current character count of the message box after every change.
                label1.Text = writeTab_msgTbox.TextLength.ToString();
            }
            catch { }
        }
        /// <summary>
        /// All eight copy and move handlers use a fresh editDataSetRows bound to this form and
        /// differ only in the dialog and the flag: false copies the tweets, true moves them.
        /// </summary>
        private void Menu_copyTweets_byAccount_clicked(object sender, EventArgs e)
        {
            try {
                editDataSetRows ed = new editDataSetRows(this);
                ed.copyTweetsByAccountDialog(false);
            }
            catch { }
        }

        private void Menu_copyTweets_byScrname_clicked(object sender, EventArgs e)
        {
            try {
                editDataSetRows ed = new editDataSetRows(this);
                ed.copyTweetsByScrnameDialog(false);
            }
            catch { }
        }

        private void Menu_copyTweets_byWriteid_clicked(object sender, EventArgs e)
        {
            try {
                editDataSetRows ed = new editDataSetRows(this);
                ed.copyTweetsByWriteidDialog(false);
            }
            catch { }
        }

        private void Menu_copyTweets_byKeyword_clicked(object sender, EventArgs e)
        {
            try {
                editDataSetRows ed = new editDataSetRows(this);
                ed.copyTweetsByKeywordDialog(false);
            }
            catch { }
        }

        private void Menu_moveTweets_byAccount_clicked(object sender, EventArgs e)
        {
            try {
                editDataSetRows ed = new editDataSetRows(this);
                ed.copyTweetsByAccountDialog(true);
            }
            catch { }
        }

        private void Menu_moveTweets_byScrname_clicked(object sender, EventArgs e)
        {
            try {
                editDataSetRows ed = new editDataSetRows(this);
                ed.copyTweetsByScrnameDialog(true);
            }
            catch { }
        }

        private void Menu_moveTweets_byWriteid_clicked(object sender, EventArgs e)
        {
            try {
                editDataSetRows ed = new editDataSetRows(this);
                ed.copyTweetsByWriteidDialog(true);
            }
            catch { }
        }

        private void Menu_moveTweets_byKeyword_clicked(object sender, EventArgs e)
        {
            try {
                editDataSetRows ed = new editDataSetRows(this);
                ed.copyTweetsByKeywordDialog(true);
            }
            catch { }
        }

        /// <summary>
        /// The check mark and read_th_DM_Disable always flip together, so the menu shows the flag's
        /// current state.
        /// </summary>
        private void dMDisableToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try {
                ToolStripMenuItem tsItem = (ToolStripMenuItem)sender;
                if (tsItem.Checked == true) {
                    tsItem.Checked = false;
                    read_th_DM_Disable = false;
                }
                else {
                    tsItem.Checked = true;
                    read_th_DM_Disable = true;
                }
            }
            catch (Exception except) {
                MessageBox.Show(except.ToString());
            }
        }

        /// <summary>
        /// Same toggle as the DM menu, kept in step with read_th_myTweetOnlyMode2.
        /// </summary>
        private void myTweetOnlyMode2ToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try {
                ToolStripMenuItem tsItem = (ToolStripMenuItem)sender;
                if (tsItem.Checked == true) {
                    tsItem.Checked = false;
                    read_th_myTweetOnlyMode2 = false;
                }
                else {
                    tsItem.Checked = true;
                    read_th_myTweetOnlyMode2 = true;
                }
            }
            catch (Exception except) {
                MessageBox.Show(except.ToString());
            }
        }

        /// <summary>
        /// Field 1's select list is: the most recently closed tab with an empty separator, then the
        /// closed tabs from targetTab_info, then two empty entries and "tmp". For example, recent
        /// "news" and closed tabs "a" and "b" give news, "", a, b, "", "", tmp.
        /// </summary>
        private void Menu_openNewTab_clicked(object sender, EventArgs e)
        {
            try {
                KjInputForm form = new KjInputForm(this.Left + 10, this.Top + 10, "閉じたタブ、または新規にタブを開きます。", "Open New Tab / Reopen Closed Tab", this.Env);
                StringUtil strList = new StringUtil((StringUtil)null, 0) ;
                if (!string.IsNullOrEmpty(tabName_recentlyClosed)) {
                    strList.add(tabName_recentlyClosed);
                    strList.add(string.Empty);
                }
                {
                    StringUtil closedTab = targetTab_info(CTN_flags.Closed);
                    if (closedTab != null && closedTab.Length > 0) {
                        strList.moveFrom(closedTab);
                        strList.add(string.Empty);
                    }
                }
                strList.add(string.Empty);
                strList.add("tmp");
                form.set_selectList(1, ref strList, "Tab: タブ名", false);
                // Field 1 is required, trimmed of spaces, CR and LF, and must be 1 to 32
                // characters long. The form is shown modeless and reports its result through
                // openNewTab_clickedEv.
                form.P_FilenameCharConv[1] = 2;
                form.P_TrimChars[1] = KjString.SpCrLfString;
                form.P_MaxLength[1] = 32;
                form.P_MinLength[1] = 1;
                KjInputForm.InputEndEventHandler openTabmsgBoxOK_id = new KjInputForm.InputEndEventHandler(openNewTab_clickedEv);
                form.addEv_OnInputEnd(openTabmsgBoxOK_id);
                form.Obligatory = 1;
                form.TopLevel = true;
                form.HelpPage = Env.HelpDir + @"\wt_tab_open.html";
                form.Show(this);
            }
            catch { }
        }

        /// <summary>
        /// A cancelled input does nothing; otherwise the tab is created on a background thread, so
        /// this handler returns at once.
        /// </summary>
        private void openNewTab_clickedEv(object s, InputEndEventArgs ev)
        {
            const string f_cap = "[openNewTab_clickedEv]";
            try {
                log(f_cap + KjString.str_Enter);
				if (!ev.result) return;
                Threader.X threadAdr = new Threader.X(openNewTab_th);
                Object[] prms = new Object[] { ev };
                Threader thr = new Threader(threadAdr, prms);
                thr.go();
                log(f_cap + KjString.str_End);
            }
            catch { }
        }

        /// <summary>
        /// Finds or creates the tab named by the chosen or typed name in ev.Select1; createNew is
        /// not used, and a null result is only logged.
        /// </summary>
        private void openNewTab_th(object[] prm)
        {
	        const string f_cap = "[openNewTab_th]" ;
            try {
                log(f_cap + KjString.str_Enter);
				InputEndEventArgs ev = prm[0] as InputEndEventArgs ;

                bool createNew;
                TwTab tp = twDataSet.getOrCreate_TwTab_cft(ev.Select1 , true, out createNew);
                if (tp == null) {
                    eLog(f_cap + " getOrCreate_TwTab_cft() returned null");
                }
                log(f_cap + KjString.str_End);
            }
            catch (Exception e) {
                eLog(f_cap + e.ToString());
            }
        }

		/// <summary>
		/// Wraps around, so with 5 tabs, index 4 moves to index 0.
		/// </summary>
		private void Menu_tweetTab_selectNextTab_clicked(object sender, EventArgs e)
		{
            try {
                int next_idx = tabControl1.SelectedIndex + 1;
                if (next_idx >= tabControl1.TabCount) next_idx = 0;
                tabControl1.SelectedIndex = next_idx;
            }
            catch { }
		}
        /// <summary>
        /// Wraps around the other way, so index 0 moves to the last tab, TabCount - 1.
        /// </summary>
        private void Menu_tweetTab_selectPrevTab_clicked(object sender, EventArgs e)
        {
            try {
                int next_idx = tabControl1.SelectedIndex - 1;
                if (next_idx < 0) next_idx = tabControl1.TabCount - 1;
                tabControl1.SelectedIndex = next_idx;
            }
            catch { }
        }

        /// <summary>
        /// Readies a direct message: it fills the text (clearing the box for null or empty), shows
        /// tab 1, selects the sending account (which must exist), sets the mode to DM and leaves
        /// the caret at the end of the text.
        /// </summary>
        public void writeTab_setDmText(string longname, string msgTbox_text)
		{
			try{
                if (string.IsNullOrEmpty(msgTbox_text)) {
                    writeTab_msgTbox.Clear();
                }
                else {
                    writeTab_msgTbox.Text = msgTbox_text;
                }
                tabControl1.SelectedIndex = 1;	//	「ツイートする」を表示
                writeTab_accountCbox_Select(longname, /* twAccountMustExist= */ true);	//	送信するアカウントを強制操作
				writeTab_postmodeCbox_setOnChange.Value = msgTbox_text;
				writeTab_postmodeCbox.Text = "DM";	//	Mode=「DM」に強制設定
				writeTab_msgTbox.Focus();
                // The caret is moved only when there is text, and a failure doing so is ignored.
                // The selection length is always set to 0, so no text is highlighted.
                if (writeTab_msgTbox.Text.Length > 0) {
                    try {
                        writeTab_msgTbox.SelectionStart = writeTab_msgTbox.Text.Length;
                    }
                    catch {}
                }
                writeTab_msgTbox.SelectionLength = 0;
			}
			catch {}
		}

        /// <summary>
        /// Tag must be the int page id; the profile image is fetched on a background thread so the
        /// window stays responsive.
        /// </summary>
        public void pictureBox1_Click(object sender, EventArgs e)
        {
            const string f_cap = "[pictureBox1_Click]";
            try
            {
                PictureBox pictureBox = (PictureBox)sender;
                int pageId = (int)(pictureBox.Tag);
                if (DebugNow) log(f_cap + " pageId=" + pageId);

                Threader.X threadAdr = new Threader.X(show_profImage_th);
                Threader thr = new Threader(threadAdr, new Object[] { pageId });
                thr.priority = -1;
                thr.go();
            }
            catch 
            {
            }
        }
        /// <summary>
        /// Uses entry 3 of the selected tweet info as the target screen name, so the info needs at
        /// least 4 entries. It then picks an account, logs in with it and shows the image using the
        /// login cookies.
        /// </summary>
        private void show_profImage_th(object[] prm)
        {
            string f_cap = "[show_profImage_th]";
            try {
                string retBuf;
                int pageId = (int)prm[0];
                if (DebugNow) {
                    f_cap = f_cap + "[pageId=" + pageId + "]";
                    log(f_cap + " got pageId");
                }
                string[] twInfo = TwTabManager.get_TwInfoSelected(pageId);
                if (twInfo == null) return;
                if (twInfo.Length < 4) return;
                string tg_scrname = twInfo[3];
                if (DebugNow) log(f_cap + " tg_scrname=" + tg_scrname);

                //	try to detect my account.
                AccountContainer ac_def = null;
                // Names are taken one at a time with getTop(true) until the list is empty or a
                // name resolves to an account.
                for (StringUtil strEnum = ScnFilter.getMyLongname_fromSelectedTweet(-1); strEnum != null; ) {
                    if ((retBuf = strEnum.getTop(true)) == null) break;
                    ac_def = MyAccounts.get_AccountContainer_alt(retBuf, false);
                    if (ac_def != null) break;
                }
                if (ac_def == null) {
                    for (StringUtil strEnum = MyAccounts.get_MyLongnameList(); strEnum != null; ) {
                        if ((retBuf = strEnum.getTop(true)) == null) break;
                        ac_def = MyAccounts.get_AccountContainer_alt(retBuf, false);
                        if (ac_def != null) break;
                    }
                    if (ac_def == null) {
                        PopupMessage.execBy_DLG(this, "!Account Error: アカウントの登録がありません。", 30, PopupMessage.DispMode._DefaltForNG,
                            Env);
                        return;
                    }
                }

                webLogin wlogin = new webLogin(this);
                // Login replaces ac_def through its out parameter and returns the cookie triple
                // that the image request needs.
                retBuf = wlogin.Login(ac_def.LongName, out ac_def, out TripleStr retCookieTriple);
                if (DebugNow) log(f_cap + " Login() returned " + retBuf);
                if (retBuf.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
                    PopupMessage.execBy_DLG(this, "!Login Error: " + "「" + ac_def.LongName + "」" + "でログインできません。"
                        + KjString.CrLf + "登録されているパスワードがサーバと違う可能性があります)", 30, PopupMessage.DispMode._DefaltForNG,
                        Env);
                    return;
                }
                wlogin.show_profileImage(tg_scrname, retCookieTriple, true);
            }
            catch (Exception ee) {
                eLog(f_cap + ee.ToString());
            }
        }

        private void Menu_User_showDescription_clicked(object sender, EventArgs e)
        {
            try {
                Udesc.showDescriptionDialog();
            }
            catch {}
        }

        private void Menu_User_ScrnameMerge_clicked(object sender, EventArgs e)
        {
            try {
                Udesc.mergeScreenNameListDialog();
            }
            catch {}
        }

        private void Menu_User_showByScrnameList_clicked(object sender, EventArgs e)
        {
            try {
                Udesc.showUserReportByScrnameListDialog();
            }
            catch {}
        }

        /// <summary>
        /// The followers menu passes followingMode false and the followings menu passes true. Both
        /// reach the same catch-all inside Menu_User_showFollowInfo.
        /// </summary>
        private void Menu_User_showFollowers_clicked(object sender, EventArgs e)
        {
            try {
                Menu_User_showFollowInfo(false);
            }
            catch {}
        }

        private void Menu_User_showFollowings_clicked(object sender, EventArgs e)
        {
            Menu_User_showFollowInfo(true);
        }

        /// <summary>
        /// The screen name is looked for in this order: selected text in the message box, then the
        /// selected tweet, then getScreenName_fromString(null), then the clipboard. The clipboard
        /// is tried only when the previous step returned null, and the dialog can still receive
        /// null or empty.
        /// </summary>
        private void Menu_User_showFollowInfo(bool followingMode)
        {
            try {
                accountSettings aSetForm = new accountSettings(this);

                string scrname = ScnFilter.getScreenName_grBox1MsgboxSelectedText(-1);
                if (string.IsNullOrEmpty(scrname)) {
                    StringUtil snAdded = null;
                    ScnFilter.getScreenName_fromSelectedTweet(-1, ScreenNameFilter.SnAddMode.User, ref snAdded);
                    if (snAdded != null) {
                        scrname = snAdded.getTop(true);
                    }
                }
                if (string.IsNullOrEmpty(scrname)) {
                    scrname = ScnFilter.getScreenName_fromString(null);
                    if (scrname == null) {
                        scrname = ScnFilter.getScreenName_fromClipboard(null);
                    }
                }
                aSetForm.showFollowerDitailInfoDialog(-1, scrname, followingMode, 3);
            }
            catch {}
        }

        /// <summary>
        /// For each name, the post bot uses &lt;name&gt;.latest.txt for status,
        /// &lt;name&gt;.src.txt for the lines to post, and &lt;name&gt;.src.txt.stop to mark it
        /// stopped.
        /// </summary>
        private string PostbotDir
        {
            get {
                return this.AccountDir + @"\PostBot";
            }
        }

        /// <summary>
        /// The event key goes through useLatter(':') and is then unpacked: fnames[0] is the default
        /// account's long name and fnames[1] is the file-name stem. An unregistered account is
        /// reported and nothing is posted.
        /// </summary>
        private void read_th_postBot(string event_key)
        {
            string f_cap = "[read_th_postBot][" + event_key + "]";
            try
            {
                if (DebugNow) log(f_cap + KjString.str_Enter);
                string retBuf;
                KjString keyString = new KjString(event_key);
                keyString.useLatter(':');
                string[] fnames = KjString.yinyangUnpack(keyString.String);
                AccountContainer ac_def = this.MyAccounts.get_AccountContainer_alt(fnames[0], false);
                if (ac_def == null) {
                    eLog(f_cap + " ac_def is null for " + fnames[0]);
                    showUserMessage_cft(null, "PostBot: Error, アカウント @" + fnames[0] + " は登録されていません。(" + event_key + ")", false);
                    return;
                }
                //	get first line. It's my PostBot status file.
                string postBotFile = PostbotDir + @"\" + fnames[1] + ".latest.txt";
                if (!KjFile.Exists(postBotFile, true)) {
                    KjLog logTw = new KjLog(postBotFile, true);
                    if (!logTw.writeText_openAfresh(null, true)) {
                        retBuf = "!FileCannotCreate: " + postBotFile;
                        eLog(f_cap + retBuf);
                        PopupMessage.execBy_DLG(this, retBuf, 60, PopupMessage.DispMode.NG, Env);
                        return;
                    }
                    logTw.writeText_one("☯0");
                    logTw.Close();
                    showUserMessage_cft(null, ac_def.LongName + ": PostBot file created, \"" + postBotFile + "\"", true);
                }

                // Each call makes at most 32 attempts; sendCtForever counts the duplicate
                // rejections seen in this call.
                int sendCtForever = 0;
                for (int ct = 0; ct < 32; ct++) {
                    // Entry 0 of the status record is the last posted source line. If the record
                    // cannot be unpacked, an empty pair makes postBot_getNext start from the first
                    // source line.
                    retBuf = KjLog.readFile2(postBotFile, "UTF-8", KjString.CrLf, true);
                    string[] yyLT_pstBf = KjString.yinyangUnpack(retBuf);
                    if (yyLT_pstBf == null) yyLT_pstBf = new string[2];

                    string postBot_src = postBot_getNext(fnames[1], yyLT_pstBf[0]);
                    // Only the part after the ':' key of the source line is posted. An empty
                    // remainder ends the call without posting.
                    KjString kjString = new KjString(postBot_src);
                    kjString.useLatter(':');
                    kjString.Trim(null, KjString.SpCrLfChars);
                    if (kjString.NOZLS) {
                        eLog(f_cap + " post_str NOZLS, nextpost_src=" + postBot_src);
                        return;
                    }
                    bool continueNext = false;
                    // A trailing "☈" means "post the next line too": the mark is removed, and an
                    // empty text is replaced by a placeholder message.
                    if (kjString.EndsWith_ssC("☈")) {
                        kjString.trimTail(1, null, true);
                        kjString.Trim(null, KjString.SpCrLfLrmChars);
                        if (kjString.NOZLS) kjString.String = "(文字列の設定がありません)";
                        continueNext = true;
                    }
                    AccountContainer ac_this = null;
                    // A leading "♈" names the sending account, taken from the word before the
                    // first space. The loop runs at most once and uses break as an early exit. Any
                    // failure falls back to the default account, with the "♈" already removed. For
                    // example, "♈alice hello" posts "hello" from alice when alice is registered.
                    for (; kjString.StartsWith("♈") ;) {
                        kjString.substring(1, true);
                        kjString.Trim(null, KjString.SpCrLfChars);
                        if (!kjString.Divide(" ", null)) break;
						KjString kjs2 = new KjString(kjString.DivFormer);
						kjs2.Trim(null, ScreenNameFilter.TrimCharsForScrname);
						if (kjs2.NOZLS) break;
                        ac_this = this.MyAccounts.get_AccountContainer_alt(kjs2.String, false);
                        if (ac_this == null) break;

                        kjString.useLatter();
                        kjString.Trim(null, KjString.SpCrLfLrmChars);
                        if (kjString.NOZLS) kjString.String = "(文字列の設定がありません)" ;
                        break;
                    }
                    if (ac_this == null) {
                        ac_this = ac_def;
                    }
                    if (DebugNow) log(f_cap + " ac_this=" + ac_this.LongName + " post_str=\"" + kjString.String + "\" continue_mode="+ continueNext);
                    int apostExecFlag = 0;
                    // After more than 5 duplicate rejections, bit 1 is set in the flags passed to
                    // postBot_postTweet_cft.
                    if (sendCtForever > 5) apostExecFlag = apostExecFlag | 1;
                    retBuf = postBot_postTweet_cft(ac_this, kjString.String, true, apostExecFlag, null);
                    if (retBuf.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
                        // A 403 duplicate still advances the status file to this line, so the next
                        // attempt takes the following line. Tracing it: six duplicates raise the
                        // count from 0 to 6; the seventh attempt carries the flag, and another
                        // duplicate there ends the loop.
                        if (retBuf.StartsWith(KjString.NG_PREFIX + "403:DUP:", StringComparison.Ordinal)) {
                            string[] yyLT_pstBf2 = new string[] { postBot_src, KjTime.Now.ToString() };
                            string yystr2 = KjString.yinyangPack(yyLT_pstBf2);
                            // The old status file is kept as .bak and a fresh one is written,
                            // holding the source line packed with the current time.
                            KjFile.Rename(postBotFile, postBotFile + ".bak", true);
                            KjLog logTw2 = new KjLog(postBotFile, false);
                            logTw2.writeText_openAfresh(null, true);
                            logTw2.writeText_one(yystr2);
                            logTw2.Close();
                            if (sendCtForever > 5) break;
                            continueNext = true;
                            sendCtForever++;
                            System.Threading.Thread.Sleep(500);
                            continue;
                        }
                        // Any other NG result is reported and ends the loop without updating the
                        // status, so the same line is tried again next time.
                        eLog(f_cap + " postBot_postTweet_cft() returned " + retBuf);
                        showUserMessage_cft(null, ac_def.LongName + ": PostBot(" + fnames[1] + ") Error, " + ac_this.LongName + " , " + retBuf, false);
                        break;
                    }
                    yyLT_pstBf = new string[] { postBot_src, KjTime.Now.ToString() };
                    string yystr = KjString.yinyangPack(yyLT_pstBf);

                    KjFile.Rename(postBotFile, postBotFile + ".bak", true);
                    KjLog logTw = new KjLog(postBotFile, false);
                    logTw.writeText_openAfresh(null, true);
                    logTw.writeText_one(yystr);
                    logTw.Close();

                    // Without the continue mark, only one line is posted per call.
                    if (continueNext == false) break;
                    System.Threading.Thread.Sleep(500);
                }

                if (DebugNow) log(f_cap + KjString.str_End);
            }
            catch (Exception e) {
                eLog(f_cap + e.ToString());
            }
        }

        /// <summary>
        /// Returns the source line that follows the line whose "key:" prefix matches prev_str. The
        /// first line acts as both the starting point and the fallback. Returns null when the file
        /// is missing, stopped or starts empty, or on any exception.
        /// </summary>
        private string postBot_getNext(string fnameMid, string prev_str)
        {
            string f_cap = "[postBot_getNext][" + fnameMid + "]";
            try {
                log(f_cap + KjString.str_Enter + ", prev_str=" + prev_str);
                string retBuf;

                string filenm = PostbotDir + @"\" + fnameMid + ".src.txt";
                KjLog logFile = new KjLog(filenm, false);
                if (!logFile.readText_open(null)) {
                    // The .stop file is checked only when the source cannot be opened; beside a
                    // readable source it has no effect.
                    if (KjFile.Exists(filenm + ".stop", false)) {
                        showUserMessage_cft(null, "AutoPost: 「" + fnameMid + "」は停止に設定されています。", false);
                        return null;
                    }
                    retBuf = "!FileNotFound \"" + filenm + "\"";
                    showUserMessage_cft(retBuf, "AutoPost: " + retBuf, false);
                    return null;
                }
                string preLine = logFile.ReadLine();
                if (preLine != null) preLine = preLine.Trim(KjString.SpCrLfChars);
                if (string.IsNullOrEmpty(preLine)) {
                    logFile.Close();
                    retBuf = "!NoContents \"" + filenm + "\"";
                    showUserMessage_cft(retBuf, retBuf, false);
                    return null;
                }
                if (DebugNow) log(f_cap + " initial_str=" + preLine);
                // With no previous record, posting starts from the first line.
                if (string.IsNullOrEmpty(prev_str)) {
                    logFile.Close();
                    return preLine;
                }
                KjString kjString = new KjString(prev_str);
                // The prefix is the part of prev_str before ':' with ':' added back, so "12:good
                // morning" gives "12:". Without a ':', the first line is used.
                if (!kjString.useFormer(':')) {
                    logFile.Close();
                    showUserMessage_cft(null, "PostBot: Use Initial Line. (':' NotFound)", false);
                    return preLine;
                }
                kjString.append(":");
                if (DebugNow) log(f_cap + " prefix=" + kjString);

                // When the previous line was the first line, the untrimmed second line is
                // returned. With no second line, the first line repeats only if its text starts
                // with "Img.Random:"; otherwise null is returned.
                if (preLine.StartsWith(kjString.String, StringComparison.Ordinal)) {
                    retBuf = logFile.ReadLine();
                    if (DebugNow) log(f_cap + " Got 2nd line: " + retBuf);
                    logFile.Close();
                    if (string.IsNullOrEmpty(retBuf)) {
                        kjString = new KjString(preLine);
                        if (kjString.useLatter(':')) {
                            kjString.Trim(null, KjString.SpCrLfLrmChars);
                            if (!kjString.NOZLS) {
                                if (kjString.StartsWith("Img.Random:")) {
                                    if (DebugNow) log(f_cap + KjString.str_End + ", " + retBuf);
                                    return preLine;
                                }
                            }
                        }
                        retBuf = "NG: No Contents. " + KjTime.convTicksToString(-1, KjString.NG_PREFIX);
                        if (DebugNow) log(f_cap + KjString.str_End + ", " + retBuf);
                        return null;
                    }
                    if (DebugNow) log(f_cap + KjString.str_End + ", " + retBuf);
                    return retBuf;
                }

                for (; ;) {
                    retBuf = logFile.ReadLine();
                    if (!string.IsNullOrEmpty(retBuf)) {
                        if (!retBuf.StartsWith(kjString.String, StringComparison.Ordinal)) continue;

                        if (DebugNow) log(f_cap + " Matched with " + kjString.String);
                        retBuf = logFile.ReadLine();
                        if (DebugNow) log(f_cap + " get: " + retBuf);
                        logFile.Close();
                        if (retBuf == null) {
                            if (DebugNow) log(f_cap + KjString.str_End + ", file bottom, " + preLine);
                            return preLine;
                        }
                        retBuf = retBuf.Trim(KjString.SpCrLfChars);
                        if (retBuf.Length < 1) {
                            if (DebugNow) log(f_cap + KjString.str_End + ", empty line, " + preLine);
                            return preLine;
                        }
                        if (DebugNow) log(f_cap + KjString.str_End + ", " + retBuf);
                        return retBuf;
                    }
                    break;
                }
                logFile.Close();
                // Also reached when an empty line or a missing prefix stops the scan, so the bot
                // starts again from the top.
                showUserMessage_cft(null, "PostBot: Use Initial Line. (reached end of .src.txt, continued from top)", false);
                log(f_cap + KjString.str_End);
                return preLine;
            }
            catch {
                return null;
            }
        }
	}
}
