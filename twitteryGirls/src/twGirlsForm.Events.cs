/*
 * Handles the main window's menu, button and load events. Adding a watch is a two-page dialog
 * whose result becomes a "#watch:" command. An online search dialog's result is turned on a worker
 * thread into a "#search:" command and can be kept in a startup file. Other handlers close tabs
 * after saving their posts, restore window geometry once the handle exists, and delete a selected
 * post or selected text. Dialogs are non-modal: each show method registers an InputEnd handler and
 * returns, so the real work happens in that handler. The last search keyword is shared through
 * show_stopSearchDialog_keyw and the last closed tab name through tabName_recentlyClosed.
 */
namespace twitteryGirls {
    using System;
    using System.Threading;
    using System.Windows.Forms;
    using TorveNix;
    using KjFormClassNs;
    using AntiAdAmz;
    using KjJson;

    public partial class twGirlsForm : Form {

        //---  [Tw系]Watchの追加  ------------
        private void dlg_addWatchDialogPage2(object _prms, object _p2) {
            const string p = "[dlg_addWatchDialogPage2]";

            try {
                if (DebugNow)
                    log(p + KjString.str_Enter);

                // _prms must be an object array whose first item is the first page's
                // InputEndEventArgs; any other type makes 'as' give null and the index throw,
                // which the catch logs.
                object[] prms = _prms as object[];
                InputEndEventArgs ev = (InputEndEventArgs)prms[0];

                // Watching one of the user's own screen names is refused before any dialog is
                // shown.
                if (MyAccounts.isMyScrname(ev.Select1)) {
                    MessageBox.Show(this, "@" + ev.Select1 + " は自分です");
                    return;
                }

                bool f_recvAllTweets = false;
                if (ev.check1 == 1)
                    f_recvAllTweets = true;

                int f_fileMode;
                // The tab name is normalized and may be rewritten by targetTab_checkReg. It is
                // written back into ev.Select2 because addWatchDialogPage2Ev reads this same ev
                // object again through UserObj.
                string tabname = normalize_pageIdstr(ev.Select2, f_recvAllTweets, out f_fileMode);
                targetTab_checkReg(ref tabname, true);
                ev.Select2 = tabname;

                string infotext = "(「" + tabname + "」タブに表示)";
                if (f_fileMode > 0) {
                    // In file mode the info text names the output file instead of the tab.
                    fileMode_getParams(tabname, out f_fileMode, out string filename);
                    infotext = "(ファイル「" + filename + "」に出力)";
                }

                KjInputForm dlg = new KjInputForm(
                    this.Left - 10, this.Top - 10,
                    "@" + ev.Select1 + " をWatchに追加します " + infotext,
                    "Add Watch - Read @" + ev.Select1 + "'s tweets (without follow) or timeline",
                    this.Env
                );

                // accountList starts null and is filled by reference. Its entries may carry a "
                // [Watching " suffix, which the handler strips from the chosen account.
                StringUtil accountList = null;
                twWatch wClss = new twWatch(this);
                wClss.add_watchingCount(ref accountList);
                dlg.set_selectList(1, ref accountList, "Account: Watchに使用するアカウント", true);

                StringUtil modeList = new StringUtil();
                // Each mode entry starts with a TwWatchInfo mode string, so the handler can parse
                // the chosen entry back with getWatchMode_byStr.
                modeList.add(TwWatchInfo.str_TwAll + ": @" + ev.Select1 + " の全ツイート (Tweet/All)");
                modeList.add(TwWatchInfo.str_TwPub + ": @" + ev.Select1 + " のツイート (Tweet/Public、replyは除く)");
                modeList.add(TwWatchInfo.str_HOMETL + ": @" + ev.Select1 + " のホーム・タイムライン");
                dlg.set_selectList(2, ref modeList, "Kind: Watch種別", true);
                dlg.set_checkBox1("StartUp: 起動時に @" + ev.Select1 + " のWatchを開始", false);

                KjInputForm.InputEndEventHandler x = new KjInputForm.InputEndEventHandler(addWatchDialogPage2Ev);
                dlg.addEv_OnInputEnd(x);
                dlg.Obligatory = 1;
                dlg.TopLevel = true;
                // UserObj carries the first page's arguments so the InputEnd handler can reach the
                // user name, tab and interval chosen there.
                dlg.UserObj = _prms;
                dlg.FormWidth = 800;
                dlg.Show(this);
                if (DebugNow)
                    log(p + KjString.str_End);
            } catch (Exception x) {
                eLog(p + x.ToString());
                if (DebugNow)
                    MessageBox.Show(p + x.ToString());
            }
        }
        private void addWatchDialogPage2Ev(object s, InputEndEventArgs ev2) {
            const string p = "[addWatchDialogPage2Ev]";

            try {
                if (DebugNow)
                    log(p + KjString.str_Enter);

                // A cancelled second page adds nothing.
                if (!ev2.result)
                    return;
                object[] prms = (object[])ev2.UserObj;
                InputEndEventArgs ev = (InputEndEventArgs)prms[0];

                // An entry that cannot be parsed does not abort; the mode falls back to f_NoError.
                var mode = TwWatchInfo.getWatchMode_byStr(ev2.Select2);
                if (mode == TwWatchInfo.Mode.f_Error)
                    mode = TwWatchInfo.Mode.f_NoError;

                KjString usName = new KjString(ev2.Select1);
                string compareStr = " [Watching ";
                // When the account entry contains " [Watching ", only the text before it is kept,
                // so an entry like "name [Watching …" yields "name".
                if (usName.DivideRev_igC(ref compareStr, null))
                    usName.useFormer();

                usName.Trim(null, KjString.SpCrLfChars);
                // If trimming leaves nothing, the raw selection is used as the account.
                if (usName.NOZLS)
                    usName.String = ev2.Select1;

                // The interval comes from the first page. It is trimmed and only the text before
                // the first space, bracket, quote or other listed character is kept. An empty
                // result becomes 300.
                KjString intervalSecStr = new KjString(ev.Select3);
                intervalSecStr.Trim(null, KjString.SpCrLfChars);
                compareStr = intervalSecStr.substringUntil(
                    0, KjString.SpCrLfString + "()\"\\@$%&[]{}", null, true
                );
                intervalSecStr.String = compareStr;
                if (DebugNow) log(p + " intv=" + intervalSecStr.String);
                if (intervalSecStr.NOZLS)
                    intervalSecStr.String = "300";

                string pageid = ev.Select2;
                // When the first page's box was checked, pageid is rewritten into the
                // fileMode_IdPrefix2 form. It is kept as is when fileMode_getId gives 1, rebuilt
                // from its midname when it gives 2, and otherwise converted to file-name
                // characters first.
                if (ev.check1 == 1) {
                    int f_id = fileMode_getId(pageid);
                    if (f_id == 1)
                        ; // 既に「/o/」フォーマットになっていた場合
                    else if (f_id == 2)
                        pageid = fileMode_IdPrefix2 + fileMode_getMidname(pageid);
                    else { //  ファイル名に変換して、それをmidnameにする
                        pageid = KjString.FilenameCharsConvert(pageid, 2);
                        pageid = fileMode_IdPrefix2 + pageid;
                    }
                }
                if (DebugNow) log(p + " pageId_str=" + pageid);

                // The command has the form #watch: scr_name="…" tab="…" interval=N mode="…", and
                // add_watch receives it together with the filtered screen name of the account.
                string cmdLine = "#watch: scr_name=\"" + ev.Select1
                                + "\" tab=\"" + pageid
                                + "\" interval=" + intervalSecStr.String;
                cmdLine += " mode=\"" + TwWatchInfo.WatchModeStr(mode) + "\"";
                if (DebugNow)
                    log(p + " account=" + usName.String + ", cmd=" + cmdLine);

                string retVal = add_watch(cmdLine, ScreenNameFilter.convToScrname(usName.String));
                if (DebugNow) log(p + " add_watch() returned " + retVal);

                // The endless for is a breakable block that always runs once. Only when the
                // StartUp box is checked is the watch also stored in the account's watch list,
                // using the normalized tab name in ev.Select2 rather than the file-mode pageid.
                for (; ; ) {
                    if (ev2.check1 != 1)
                        break;
                    AccountContainer ac = MyAccounts.get_AccountContainer_alt(usName.String);
                    if (ac == null) {
                        MessageBox.Show(this, usName.String + " に該当するAccountContainerがありません");
                        break;
                    }
                    if (DebugNow) log(p + " LongName=" + ac.LongName + " AccountFile=" + ac.AccountFile);
                    bool stat = ac.WatchList_add(ev.Select1, mode, intervalSecStr.String, ev.Select2);
                    if (!stat) {
                        MessageBox.Show(this, "ac.WatchList_add() returned false");
                        break;
                    }
                    break;
                }//for
                if (DebugNow)
                    log(p + KjString.str_End);
            } catch (Exception x) {
                eLog(p + x.ToString());
            }
        }

        /// <summary>
        /// Opens the first dialog page with no preset arguments; any exception is discarded.
        /// </summary>
        private void Menu_addWatch_clicked(object sender, EventArgs e) {
            try {
                dlg_addWatchDialog(null, null);
            } catch {
            }
        }
        //------------------------------------------
        //---  [Tw系]オンライン検索  ------------
        private void Menu_searchOnline_clicked(object sender, EventArgs e) {
            searchOnlineDialog(null);
        }
        /// <summary>
        /// Keyword candidates are gathered in this order: a hashtag made from keyw, the selected
        /// text of the message box, the clipboard, saved history, then a blank entry and two fixed
        /// tags. keyw is null when opened from the menu.
        /// </summary>
        public void searchOnlineDialog(string keyw) {
            const string p = "[searchOnlineDialog]";

            try {
                log(p + KjString.str_Enter);
                StringUtil kwords = new StringUtil();
                if (twSearch.isHashtagEx(keyw))
                    kwords.add(twSearch.convToHashtag(keyw));

                TextBox g_msgx = TwTabManager.get_grBox1_messageTbox();
                if (g_msgx != null) {
                    KjString selectedWords = new KjString(g_msgx.SelectedText);
                    selectedWords.Trim(null, KjString.SpCrLfChars);
                    // Selected text keeps only its first whitespace-free word, cut to 32
                    // characters; for example, a 40-character word keeps its first 32.
                    string compareStr = selectedWords.substringUntil(
                        0, KjString.SpCrLfString, null, true
                    );
                    selectedWords.String = compareStr;
                    if (selectedWords.Length > 32)
                        selectedWords.substring(0, 32, true);
                    if (selectedWords.not_NOZLS)
                        kwords.add(selectedWords.String);
                }

                // The clipboard text is reduced the same way as the selection, and added only if
                // something remains.
                KjString cbstr = KjFormCls.getClipboard();
                cbstr.Trim(null, KjString.SpCrLfChars);
                string compareStr2 = cbstr.substringUntil(
                    0, KjString.SpCrLfString, null, true
                );
                cbstr.String = compareStr2;
                if (cbstr.Length > 32)
                    cbstr.substring(0, 32, true);
                if (cbstr.not_NOZLS)
                    kwords.add(cbstr.String);

                StringUtil p1list_his = Env.Reg.getValues("search.history.keyw");
                if (p1list_his != null && p1list_his.Length >= 1)
                    kwords.moveFrom(p1list_his);
                // The blank entry lets the user start from an empty keyword.
                kwords.add("");
                kwords.add("#oyajigag");
                kwords.add("#pixiv");

                KjInputForm dlg = new KjInputForm(
                    this.Left + 10, this.Top + 10,
                    "オンライン検索 (サーバでツイートを検索します)",
                    "Search Tweets Online",
                    this.Env
                );

                dlg.set_selectList(1, ref kwords, "Keyword: 検索するワード", false);
                // Keyword input is trimmed of spaces and line breaks and limited to 512
                // characters.
                dlg.P_TrimChars[1] = KjString.SpCrLfString;
                dlg.P_MaxLength[1] = 512;

                StringUtil tGroup2list = new StringUtil();
                if (twSearch.isHashtagEx(keyw))
                    tGroup2list.add(twSearch.convToHashtag(keyw));
                tGroup2list.add("");
                // Tab choices come from current and closed tabs; the Timeline, Favorites and DM
                // tabs are left out of the choices.
                StringUtil tabAll = targetTab_info(CTN_flags.CurrentAndClosed);
                if (tabAll != null) {
                    tabAll.deleteALL_if(TwTabMngr.str_Timeline, StringUtil.cmpMode.Equals);
                    tabAll.deleteALL_if(TwTabMngr.str_Favorites, StringUtil.cmpMode.Equals);
                    tabAll.deleteALL_if(TwTabMngr.str_DM, StringUtil.cmpMode.Equals);
                    tGroup2list.moveFrom(tabAll);
                }
                StringUtil tab_his = Env.Reg.getValues("search.history.tab");
                if (tab_his != null && tab_his.Length >= 1)
                    tGroup2list.moveFrom(tab_his);
                dlg.set_selectList(2, ref tGroup2list, "Tab: 表示先 (省略時は「Search」タブで表示)", false);
                // Tab input goes through file-name character conversion mode 2, the same mode
                // applied to watch page ids.
                dlg.P_FilenameCharConv[2] = 2;
                dlg.P_TrimChars[2] = KjString.SpCrLfString;
                dlg.P_MaxLength[2] = 64;

                twAccessInterval.get_inputSelector(dlg, 3
                    , "Interval: 自動更新間隔", 20, 300
                );

                dlg.set_checkBox1("StartUp: 次から、起動時にこのワードで検索", false);
                KjInputForm.InputEndEventHandler x = new KjInputForm.InputEndEventHandler(searchOnlineDialogEv);
                dlg.addEv_OnInputEnd(x);
                dlg.Obligatory = 5;
                dlg.TopLevel = true;
                dlg.Show(this);
                log(p + KjString.str_End);
            } catch (Exception x) {
                eLog(p + x.ToString());
            }
        }
        private void searchOnlineDialogEv(object s, InputEndEventArgs ev) {
            const string p = "[searchOnlineDialogEv]";

            try {
                log(p + KjString.str_Enter);
                // A cancelled dialog starts no search.
                if (!ev.result)
                    return;

                // The command building and file rewrite run on a Threader thread. Meanwhile the
                // keyword is stored in history and in show_stopSearchDialog_keyw right away, so
                // both are recorded even if the search later fails.
                Threader.X thX = new Threader.X(searchOnlineDialogEv_th);
                Threader thdr = new Threader(thX, new object[] { ev }) {
                    priority = -2
                };
                thdr.go();

                Env.Reg.setAppend("search.history.keyw", ev.Select1, true, 128);
                // This keyword becomes the default for the stop-search and change-tab dialogs.
                show_stopSearchDialog_keyw = ev.Select1;
                log(p + KjString.str_End);
            } catch { }
        }
        private void searchOnlineDialogEv_th(object[] prms) {
            const string p = "[searchOnlineDialogEv_th]";
            try {
                if (DebugNow)
                    log(p + KjString.str_Enter);

                InputEndEventArgs ev = (InputEndEventArgs)prms[0];
                // Double quotes are escaped with a backslash because the keyword is placed inside
                // the quoted key= field.
                string tkwords = ev.Select1.Replace("\"", "\\\"");
                string x_mode = null;
                // A leading "2;" or "3;" selects mode=2 or mode=3 and is stripped, so "2;#tag"
                // gives key="#tag" mode=2. A prefix with nothing after it ends the search.
                if (tkwords.StartsWith("2;", StringComparison.Ordinal)) {
                    x_mode = "mode=2";
                    tkwords = tkwords.Substring(2); //ex) remove "2;"
                    if (string.IsNullOrEmpty(tkwords))
                        return;
                } else if (tkwords.StartsWith("3;", StringComparison.Ordinal)) {
                    x_mode = "mode=3";
                    tkwords = tkwords.Substring(2); //ex) remove "3;"
                    if (string.IsNullOrEmpty(tkwords))
                        return;
                }

                // Only the part of the interval text before the first space is used; an empty
                // value becomes 300.
                KjString x_interval = new KjString(ev.Select3);
                x_interval.useFormer(' ');
                if (x_interval.NOZLS)
                    x_interval.String = "300";

                // "#search" msg-def start
                string cmdLine = "#search: key=\"" + tkwords + "\" interval=" + x_interval.String;
                if (!string.IsNullOrEmpty(x_mode))
                    cmdLine += " " + x_mode;
                // With a tab name, a tab= field is added and the tab is created if it does not
                // exist; without one, the command carries no tab field.
                if (!string.IsNullOrEmpty(ev.Select2)) {
                    cmdLine += " tab=\"" + ev.Select2 + "\"";
                    TwTab tabss = twDataSet.getOrCreate_TwTab_cft(ev.Select2, true, out bool newTab);
                    if (DebugNow) {
                        if (tabss == null)
                            log(p + " getOrCreate_TwTab_cft() returned null, ev.Select2=" + ev.Select2 + " newTab=" + newTab);
                        else
                            log(p + " getOrCreate_TwTab_cft() returned TwTab, ev.Select2=" + ev.Select2 + " newTab=" + newTab);
                    }
                }
                if (DebugNow)
                    log(p + " cmd=" + cmdLine);

                add_search(cmdLine);

                // The startup file holds one search command per line.
                string atStartupFile = TwitDir + @"\search_atStartup.txt";
                // When checked, the file is either created with this command, or its lines with
                // the same key= are dropped and this command is appended, so each keyword has one
                // entry. The old file is renamed to .bak before the rewrite.
                if (ev.check1 == 1) {
                    if (!KjFile.Exists(atStartupFile, true)) {
                        KjLog log = new KjLog(atStartupFile, true);
                        log.writeText_openAfresh("UTF-8");
                        log.writeText_one(cmdLine);
                        log.Close();
                    } else {
                        KjLog log = new KjLog(atStartupFile, true);
                        StringUtil lines = log.readFile_flags(KjLog.rMode.UsePerLine);
                        // Matching uses the escaped keyword, so "2;x" and "x" share key="x" and
                        // the newer command replaces the older one.
                        lines.deleteALL_if(" key=\"" + tkwords + "\"", StringUtil.cmpMode.Contains);
                        lines.add(cmdLine);
                        KjFile.Rename(atStartupFile, atStartupFile + ".bak", true);
                        KjLog log2 = new KjLog(atStartupFile, true);
                        log2.writeText_openAfresh("UTF-8");
                        log2.writeStringUtil(lines, null);
                        log2.Close();
                    }
                } else if (ev.check1 == 0) {
                    if (KjFile.Exists(atStartupFile, true)) {
                        KjLog log = new KjLog(atStartupFile, true);
                        StringUtil lines = log.readFile_flags(KjLog.rMode.UsePerLine);
                        lines.deleteALL_if(" key=\"" + tkwords + "\"", StringUtil.cmpMode.Contains);
                        KjFile.Rename(atStartupFile, atStartupFile + ".bak", true);
                        KjLog log2 = new KjLog(atStartupFile, true);
                        log2.writeText_openAfresh("UTF-8");
                        log2.writeStringUtil(lines, null);
                        log2.Close();
                    }
                }
            } catch (Exception x) {
                // Errors on this thread are shown only in debug mode and otherwise dropped.
                if (DebugNow)
                    PopupMessage.execBy_DLG(this, x.ToString(), 30, PopupMessage.DispMode.NowrapCopy, Env);
            }
        }
        //------------------------------------------
        //---  [Tw系]アカウント設定  ------------
        private void settingsToolStripMenuItem_Click(object sender, EventArgs e) {
            try {
                // Each tool command builds a fresh accountSettings bound to this form.
                accountSettings sett = new accountSettings(this);
                sett.accountSettingDialog();
            } catch { }
        }
        private void settings_AutoMaintenance_launch_clicked(object sender, EventArgs e) {
            try {
                accountSettings robot = new accountSettings(this);
                robot.AutoMaintenance_launch();
            } catch { }
        }
        private void settings_AutoMaintenance_stop_clicked(object sender, EventArgs e) {
            try {
                accountSettings.AutoMaintenance_Stop();
            } catch { }
        }
        private void settings_Tools_SuspendChecker_clicked(object sender, EventArgs e) {
            try {
                accountSettings check = new accountSettings(this);
                check.suspendChecker_launch();
            } catch { }
        }

        private void settings_Tools_DumpFollowToday_clicked(object sender, EventArgs e) {
            try {
                string filename = null;
                // The same filename variable is passed by reference to both dumps, so a value set
                // by the first call reaches the second. Each result is checked for NG_PREFIX on
                // its own.
                string stat = FollowToday.dump_followTargetTable(ref filename, null);
                if (stat.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                    MessageBox.Show(this, stat);
                stat = FollowToday.dump_followTodayTable(ref filename, null);
                if (stat.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                    MessageBox.Show(this, stat);
            } catch (Exception x) {
                MessageBox.Show(this, x.ToString());
            }
        }
        private void settings_Tools_DumpRemoveToday_clicked(object sender, EventArgs e) {
            try {
                string outfile = RemoveToday.dump(null);
                if (outfile.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                    MessageBox.Show(this, outfile);
            } catch { }
        }
        private void settings_Tools_DumpRemoveInfo_clicked(object sender, EventArgs e) {
            try {
                string outfile = RemoveToday.dump_removeInfofile(null);
                if (outfile.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                    MessageBox.Show(this, outfile);
            } catch { }
        }
        //------------------------------------------
        //---  [Tw系]オンライン検索 停止 再開  ---
        private void show_stopSearchDialog(object sender, EventArgs e) {
            try {
                // The stop and change-tab dialogs get the last searched keyword as their default.
                twSearch tsearch = new twSearch(this);
                tsearch.stopSearchDialog(show_stopSearchDialog_keyw);
            } catch { }
        }
        private void show_changeSearchTabDialog(object sender, EventArgs e) {
            try {
                twSearch tsearch = new twSearch(this);
                tsearch.changeSearchTabDialog(show_stopSearchDialog_keyw);
            } catch { }
        }
        private void show_getNowSearchDialog(object sender, EventArgs e) {
            try {
                twSearch tsearch = new twSearch(this);
                tsearch.getNowSearchDialog();
            } catch { }
        }
        private void reset_stopSearchDialog(object sender, EventArgs e) {
            try {
                twSearch tsearch = new twSearch(this);
                tsearch.resetReadpointerDialog(null);
            } catch { }
        }
        //------------------------------------------
        //---  [Tw系]定期ツイート 停止 再開  ------------
        private void show_stopWatchDialog(object sender, EventArgs e) {
            try {
                twWatch wClss = new twWatch(this);
                wClss.stopWatchDialog();
            } catch { }
        }
        private void Menu_Watch_getNowDialog_clicked(object sender, EventArgs e) {
            try {
                twWatch wClss = new twWatch(this);
                wClss.getNowWatchDialog();
            } catch { }
        }
        private void Menu_Watch_changeTabDialog_clicked(object sender, EventArgs e) {
            try {
                twWatch wClss = new twWatch(this);
                wClss.changeWatchTabDialog();
            } catch { }
        }
        //------------------------------------------
        //---  タブ選択&突撃ボタン  ------------
        public void select_dGridTopRowButton_Click(object sender, EventArgs e) {
            const string p = "[select_dGridTopRowButton_Click]";
            try {
                // The button sits over a grid's top row and is hidden once clicked; its Tag must
                // hold the int pageId.
                Button clickedBtn = sender as Button;
                if (clickedBtn == null)
                    return;
                clickedBtn.Visible = false;

                int pageId = (int)clickedBtn.Tag;
                DataGridView dgrd = TwTabManager.get_dGridview(pageId);
                if (dgrd == null)
                    return;

                // Under the tab's lock, the first row's text cell is selected and the previous
                // selection index is reset to -1.
                lock (TwTabManager.getLocker(pageId)) {
                    dgrd.CurrentCell = dgrd["clm_text", 0];
                    TwTabManager.set_previousSelectedNum(pageId, -1);
                }
                dgrd.Focus();
            } catch { }
        }
        //------------------------------------------
        private void button2_Click(object sender, EventArgs e) {
            textBox1.Clear();
        }
        //-------------------------------------------------
        //---  タブを閉じる  ------------
        //
        //3: タブを閉じる (tweetをクリアして)
        private void menuItem_closeTab_clearTweets_clicked(object sender, EventArgs e) {
            try {
                int pageId = TwTabManager.get_pageId_selectedTab();
                // Tabs with pageId below 3 are never closed here. This path runs
                // tabPage_CLR_clicked_th on a Threader thread with the pageId and true.
                if (pageId < 3)
                    return;
                Threader.X thx = new Threader.X(tabPage_CLR_clicked_th);
                Threader thdr = new Threader(thx, new object[] { pageId, true }) {
                    priority = -1
                };
                thdr.go();
            } catch { }
        }

        //4: タブ「ページ名」を閉じる
        private void menuItem_closeTab_saveTweets_clicked(object sender, EventArgs e) {
            try {
                int pageId = TwTabManager.get_pageId_selectedTab();
                if (pageId < 3)
                    return;
                // This path saves the posts and closes the tab synchronously on the UI thread.
                closeTabpage(pageId);
            } catch { }
        }
        //------------------------------------------
        //---  タブのバツボタンを押した時のイベント
        public void closeTabButton_Click(object sender, EventArgs e) {
            const string p = "[closeTabButton_Click]";
            try {
                log(p + KjString.str_Enter);
                Button clickedBtn = sender as Button;
                // The button is disabled first, so further clicks cannot start a second close of
                // the same tab.
                clickedBtn.Enabled = false;

                int pageId = (int)clickedBtn.Tag;
                if (pageId < 3)
                    return;

                closeTabpage(pageId);
                // A tab that is still open (close refused) gets its button back.
                if (TwTabManager.get_dGridview(pageId) != null)
                    clickedBtn.Enabled = true;
                log(p + KjString.str_End);
            } catch { }
        }

        private void dlg_closeTabpage(object _pageId) {
            try {
                int pageId = (int)_pageId;
                closeTabpage(pageId);
            } catch { }
        }
        public void closeTabpage(int pageId) {
            string p = "[closeTabpage][pageId=" + pageId + "]";

            try {
                if (DebugNow)
                    log(p + KjString.str_Enter);

                if (pageId < 3)
                    return;

                // A tab whose receive binding is still active is not closed; the user is told to
                // close it later.
                if (twRecvInfo.BindingNow(pageId)) {
                    string msg = " このタブ(pageId=" + pageId + ")は処理中です。後でクローズしてください。";
                    log(p + msg);
                    MessageBox.Show(this, msg);
                    if (DebugNow)
                        log(p + KjString.str_Enter);
                    return;
                }

                //-----------------------------
                string pageStr = "";
                // The tab is removed from the manager first. Its posts are then saved to XML under
                // the page name, it is taken off the tab control, and its data set is disposed
                // under the page lock so no other holder of that lock uses it mid-dispose.
                TwTab tClss = TwTabManager.remove_TwTab(pageId, out pageStr);
                if (tClss != null) {

                    TwTabManager.saveTweetsToXml(pageStr, tClss.TwDataSet);
                    string stat2 = tClss.removeTab_from_tabCtrl();
                    log(p + " removeTab_from_tabCtrl() returned " + stat2);
                    lock (TwTabManager.getLocker(pageId)) {
                        tClss.TwDataSet.Dispose();
                    }

                } else {
                    eLog(p + " removeTab(" + pageId + ", ...) returned null, pageId_str=" + pageStr);
                }
                // The grid and page are disposed in separate try blocks, since tClss may be null
                // here and each call may throw.
                try { tClss.DataGridview.Dispose(); } catch { };
                try { tClss.Tabpage.Dispose(); } catch { };
                // Only a non-empty page name is recorded as recently closed.
                if (!string.IsNullOrEmpty(pageStr))
                    tabName_recentlyClosed = pageStr;
                if (DebugNow)
                    log(p + KjString.str_End + " (" + pageStr + ")");
            } catch (Exception x) {
                eLog(p + x.ToString());
            }
        }
        //------------------------------------------
        //---  スクリーンネームをテキスト保存
        private void Menu_TweetTab_saveAsText_scrnames_clicked(object sender, EventArgs e) {
            try {
                ScreenNamesListfile nmLst = new ScreenNamesListfile(this);
                nmLst.saveScreenNames_of_Tab(-1);
            } catch { }
        }
        //---  tweetをテキスト保存
        private void Menu_TweetTab_saveAsText_tweets_clicked(object sender, EventArgs e) {
            try {
                ScreenNamesListfile nmLst = new ScreenNamesListfile(this);
                nmLst.saveTweets_of_Tab(-1);
            } catch { }
        }
        //---  名前リストのフォルダを開く
        private void Menu_NameList_openListFolder_clicked(object sender, EventArgs e) {
            ScreenNamesListfile nmLst = new ScreenNamesListfile(this);
            nmLst.openTabFolder();
        }
        //------------------------------------------
        //---  Form_Load System Event
        private void twGirlsForm_Load(object sender, EventArgs e) {
            try {
                // Loading continues on a background thread so the Load event returns at once.
                Thread st = new Thread(twGirlsForm_Load_work_th) {
                    IsBackground = true,
                    Priority = ThreadPriority.Normal
                };
                st.Start();
            } catch { }
        }
        private void twGirlsForm_Load_work_th() {
            try {
                // The thread polls every 200 ms until the window handle exists, then hands
                // dlg_twGirlsForm_Load to execDlg_p1.
                while (!IsHandleCreated) {
                    Thread.Sleep(200);
                }
                execDlg_p1(new DLG_p1(dlg_twGirlsForm_Load));
            } catch { }
        }
        private void dlg_twGirlsForm_Load(object _dummy) {
            const string p = "[dlg_twGirlsForm_Load]";
            try {
                log(p + KjString.str_Enter);

                bool f = false;
                // The stored flag only ever turns the menu item on; false leaves its current
                // state.
                Env.Reg.get_asBool(regkey_e403c93, ref f);
                if (f)
                    File_Settings_pupMsg_off_badAppkeysForDM_tsmi.Checked = true;
                log(p + regkey_e403c93 + ": " + f);

                //width
                int val1 = Env.Reg.get_asInt(regkey_width, -1);
                // The stored width is used only when larger than the current one and no wider than
                // the primary screen. With a 1000 px window on a 1920 px screen, a stored 1200
                // applies and a stored 900 is ignored, as is the default of -1.
                if (val1 > this.Width) {
                    if (val1 <= Screen.PrimaryScreen.Bounds.Width) {
                        this.Width = val1;
                    }

                }
                //height
                val1 = Env.Reg.get_asInt(regkey_height, -1);
                if (val1 > this.Height) {
                    if (val1 <= Screen.PrimaryScreen.Bounds.Height) {
                        this.Height = val1;
                    }
                }
                //top
                val1 = Env.Reg.get_asInt(regkey_top, -1);
                // Top is accepted from 0 up to the screen height minus 32, so the title bar stays
                // reachable.
                if (val1 >= 0) {
                    if (val1 <= Screen.PrimaryScreen.Bounds.Height - 32) {
                        this.Top = val1;
                    }
                }
                //left
                val1 = Env.Reg.get_asInt(regkey_left, -1);
                // Left is accepted from -200 up to the screen width minus 64, allowing the window
                // to sit partly past the left edge.
                if (val1 >= -200) {
                    if (val1 <= Screen.PrimaryScreen.Bounds.Width - 64) {
                        this.Left = val1;
                    }
                }

                log(p + KjString.str_End);
            } catch (Exception x) {
                if (DebugNow)
                    MessageBox.Show(p + x.ToString());
            }
        }
        //---  DeleteTweet
        private void Menu_DeleteThisTweet_clicked(object sender, EventArgs e) {
            const string p = "[Menu_DeleteThisTweet_clicked]";
            string stat;
            try {
                if (DebugNow)
                    log(p + KjString.str_Enter);
                int pageId = TwTabManager.get_pageId_selectedTab();
                if (DebugNow)
                    log(p + " pageId=" + pageId);
                //----
                if (pageId < 1) { //テキストボックス内的な
                    for (; pageId == -4; ) { //4:WriteTab
                        try {
                            // Editing happens only while the message box has focus.
                            if (!writeTab_msgTbox.Focused)
                                break;
                            int selectionLen = writeTab_msgTbox.SelectionLength;
                            // With no selection, one character after the caret is removed. For
                            // "abcd" with the caret at 1 this gives "acd"; at the end of the text
                            // Substring throws and the catch leaves the text unchanged.
                            if (selectionLen < 1)
                                selectionLen = 1;
                            int selectionStart = writeTab_msgTbox.SelectionStart;
                            if (selectionStart < 0)
                                break;
                            // [x(0),  x(1,S*1+1), x(S*1+L1+1,)]
                            string former = writeTab_msgTbox.Text.Substring(0, selectionStart);
                            string latter = writeTab_msgTbox.Text.Substring(selectionStart + selectionLen);
                            stat = former + latter;
                            // Line endings are normalized through a placeholder: whole CR/LF pairs
                            // survive and lone CR or LF are dropped, so deleting the CR of a pair
                            // removes the line break entirely.
                            stat = stat.Replace(KjString.CrLf, "[CR/LF]");
                            stat = stat.Replace("\r", "");
                            stat = stat.Replace("\n", "");
                            stat = stat.Replace("[CR/LF]", KjString.CrLf);
                            //
                            writeTab_msgTbox.Text = stat;
                            // The caret is put back at the old position; setting it is guarded in
                            // case the position is refused.
                            try { writeTab_msgTbox.SelectionStart = selectionStart; } catch { }
                            break;
                        } catch {
                            break;
                        }
                    }//for
                    return;
                }//if

                // While the account combo box has focus, the command does nothing, so no post is
                // deleted.
                ComboBox acTbox = TwTabManager.get_grBox2_accountCombox(pageId);
                if (acTbox != null) {
                    if (acTbox.Focused)
                        return;
                }
                // Fields 1, 5 and 3 of the selected row's info are passed as the post id, the
                // owning account(s) and the target screen name.
                string[] inf = TwTabManager.get_TwInfoSelected(pageId);
                if (inf == null)
                    return;

                stat = deleteTweet(pageId, inf[1], inf[5], inf[3]);
                if (DebugNow) {
                    log(p + " deleteTweet() returned " + stat);
                    if (stat.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                        MessageBox.Show(p + " deleteTweet() returned " + stat);
                }

                if (DebugNow)
                    log(p + KjString.str_End);
            } catch (Exception x) {
                stat = p + x.ToString();
                eLog(stat);
                if (DebugNow)
                    MessageBox.Show(this, stat);
            }
        }
        private string deleteTweet(int pageId, string writeId, string my_accounts, string tg_scrname) {
            try {
                // Without a '☯' character, my_accounts is one account and a single delete is made.
                // Otherwise yinyangUnpack splits it and a delete is issued through each account,
                // with firstTime true only for the first.
                if (-1 == my_accounts.IndexOf('☯')) {
                    twDeleteTweet tDelClss = new twDeleteTweet(this);
                    tDelClss.delete(pageId, writeId, my_accounts, tg_scrname, true);
                    return KjString.OK_PREFIX;
                }

                string[] myacn_list = KjString.yinyangUnpack(my_accounts);
                for (int c = 0; c < myacn_list.Length; c++) {
                    bool firstTime = false;
                    if (c == 0)
                        firstTime = true;
                    twDeleteTweet tDelClss = new twDeleteTweet(this);
                    tDelClss.delete(pageId, writeId, myacn_list[c], tg_scrname, firstTime);
                }
                // OK_PREFIX is returned whatever each delete did; only an exception gives
                // NGEX_PREFIX followed by its text.
                return KjString.OK_PREFIX;
            } catch (Exception x) {
                string s2 = "[deleteTweet]" + x.ToString();
                return KjString.NGEX_PREFIX + s2;
            }
        }
        //--------------------------------------------------
    }
}
