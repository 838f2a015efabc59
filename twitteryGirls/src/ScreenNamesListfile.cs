/*
 * Saves the rows of one tab as text files: one list of unique screen names, or the tab's messages
 * with their local times, plus a way to open the save folder. Each public save call resolves the
 * tab and builds the target path. It then shows a confirmation dialog and passes the page id and
 * path through the dialog's UserObject. The dialog handler hands a parameter array to Threader,
 * which runs a collector. The collector re-reads the tab's data set under that tab's lock and
 * renames any existing file to .bak before writing.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;	// for List
using System.Diagnostics;

using System.Windows.Forms;
using System.Drawing;

using TorveNix;		// log
using KjFormClassNs;
using KjTcpIp;

namespace twitteryGirls
{
    public class ScreenNamesListfile {
        // Fields
        // =========================================== //
        private	twGirlsForm				_f1;
        private TorveNix.DbgLog			_log;

        // ======================= Accessor ========================== //
        public TorveNix.DbgLog Log {
            get { return _log; } 
        }
        // ============= s-------------------------- //
        private void log(string mess) {
            if (_log == null) return;
            _log.wLog("[ScreenNamesListfile]" + mess);
        }

        // ============= e-------------------------- //
        private void eLog(string str) {
            if (_log == null) return;
            _log.wLog("[!][ScreenNamesListfile]" + str);
        }

        // へんすう
        // ================================================= //

        public ScreenNamesListfile(twGirlsForm f1) {
            _f1  = f1;
            _log = f1.Log;
        }

        // Filename
        // ================================================= //
        private string SaveDir
        {
            get {
                // Every save file and the folder opened by openTabFolder live under this subfolder
                // of the form's TwitDir.
                return	_f1.TwitDir + @"\Tab\Save";
            }
        }
        // ================================================= //
        public void saveScreenNames_of_Tab(int pageId) {
            try {
                // pageId is passed by ref and may be rewritten by the tab manager, so the check
                // below tests the returned id; a value below 1 ends the call with no dialog.
                string tabName = _f1.TwTabManager.get_pageId_str(ref pageId);
                if (pageId < 1)
                    return;

                // The tab name is put inside 「」 in the file name, so each tab has its own fixed
                // list file that later saves find again.
                string saveFile = SaveDir + @"\「" + tabName + @"」タブ - UserNames.txt";
                // dataSet
                object[] objs = new object[2];
                objs[0] = pageId;
                objs[1] = saveFile;

                // A non-empty earlier list gets a three-way dialog (Yes merges, No overwrites,
                // Cancel stops); a missing or empty file only gets a yes/no question.
                if (TorveNix.KjFile.Size(saveFile) > 0) {
                    // 既にファイルが存在していれば聞く
                    KjFormClassNs.KjMessageBox mb = new KjFormClassNs.KjMessageBox(
                                    _f1.Left+10, _f1.Top+10, _f1.Env, "YesNoCancel",
                                    "【"+tabName+"】Merge the previous file? : "+saveFile,
                                    "【"+tabName+"】 既存の一覧に追加しますか？",
                                    "The file previously saved exists. Merge?",
                                    "タブ「"+tabName+"」のネーム一覧には、以前に保存したものがあります。"
                                        + TorveNix.KjString.CrLf + saveFile + TorveNix.KjString.CrLf
                                        + TorveNix.KjString.CrLf
                                        + "追加で保存する場合は Yes、既存ファイルを上書きする場合は No を選択してください。"
                                    , "追加しますか？"
                                );
                    KjFormClassNs.KjMessageBox.MessageConfEventHandler mbEv
                            = new KjFormClassNs.KjMessageBox.MessageConfEventHandler( this.saveTabScrnamesDialogEv );
                    mb.addEv_OnMessageConf(mbEv);
                    mb.FormWidth  = 650;
                    mb.FormHeight = 360;
                    // The handler has no other way to learn which tab and file this dialog was
                    // for, so the data rides along on the dialog itself.
                    mb.UserObject = objs;
                    mb.Show(_f1);
                }
                else {
                    KjFormClassNs.KjMessageBox mb = new KjFormClassNs.KjMessageBox(
                                    _f1.Left+10, _f1.Top+10, _f1.Env, "YesNo",
                                    "【"+tabName+"】Save ScreenNames? : "+saveFile,
                                    "【"+tabName+"】 このタブのScreenNameをファイルに保存しますか？",
                                    null, null, null
                                );
                    KjFormClassNs.KjMessageBox.MessageConfEventHandler mbEv
                            = new KjFormClassNs.KjMessageBox.MessageConfEventHandler( this.saveTabScrnamesDialogEv2 );
                    mb.addEv_OnMessageConf(mbEv);
                    mb.UserObject = objs;
                    mb.Show(_f1);
                }
            }
            catch {	}

        }
        // ================= s-------------------------- //
        private void saveTabScrnamesDialogEv(Object sender, KjFormClassNs.MessageConfEventArgs e) {
            try {
                // Cancel stops here, before any work is started.
                if (e.isCancel)
                    return;
                bool merge = false;
                // Yes means merge with the old list; No falls through with merge false, so the old
                // file is later replaced.
                if (e.isYes)
                    merge = true;

                object[] objs = e.UserObject as object[];
                Threader.X th = new Threader.X(this.collectScreenNames_th);
                // The order merge, page id, path must match the casts at the top of
                // collectScreenNames_th.
                Threader thObj = new Threader(th, new object[] {
                        merge, objs[0], objs[1]
                });
                thObj.go();
            }
            catch	{	}
        }
        // ================= s-------------------------- //
        private void saveTabScrnamesDialogEv2(Object sender, KjFormClassNs.MessageConfEventArgs e) {
            try {
                // Only used when no earlier list exists, so there is nothing to merge and merge is
                // always false.
                if (!e.isYes)
                    return;

                bool merge = false;
                object[] objs = e.UserObject as object[];
                Threader.X th = new Threader.X(this.collectScreenNames_th);
                Threader thObj = new Threader(th, new object[] {
                        merge, objs[0], objs[1]
                });
                thObj.go();
            }
            catch	{	}
        }

        // ================= s-------------------------- //
        private void collectScreenNames_th(object[] prms) {
            string myName = "[collectScreenNames_th]";
            try {
                log(myName + KjString.str_Enter);
                // 引数パラメータ
                bool merge = (bool)prms[0];
                int pageId = (int) prms[1];
                string saveFile = prms[2] as string;
                // The tab is looked up again because it may have been closed between the dialog
                // and this run; a closed tab ends the job with no file written.
                string tabName = _f1.TwTabManager.get_pageId_str(ref pageId);
                if (pageId < 1)
                    return;
                TorveNix.KjDataSet	 tw_ds = _f1.TwTabManager.get_KjDataSet(pageId);
                if (tw_ds == null)
                    return;

                // --------------------------------------------------
                // Hashへの格納と重複排除
                // --------------------------------------------------
                System.Collections.Hashtable snames = new System.Collections.Hashtable(16);

                object locker;
                // Rows are read while holding the tab's own lock object, so the data set is not
                // walked while other code holding that lock changes it.
                lock( locker = _f1.TwTabManager.getLocker(pageId) ) {
                    for (int i=0 ; i < tw_ds.RowCount ; i++) {
                        string scname = tw_ds.get_contentsStr(0, i, "scr_name", null);
                        if (scname == null)	{
                            eLog( myName + " scr_name NotFound at i=" + i );
                            continue;
                        }
                        string name1  = tw_ds.get_contentsStr(0, i, "name",     "");
                        string tweet  = tw_ds.get_contentsStr(0, i, "text",     "");
                        // The display name, the marker "tweet" and the row's text are packed into
                        // one string, which becomes the rest of the output line after the screen
                        // name.
                        string pk     = TorveNix.KjString.yinyangPack(new string[] { name1, "tweet", tweet });
                        // 格納
                        try {
                            // The first row seen for a name wins; later rows for the same user are
                            // skipped.
                            if ( snames.Contains(scname) == false )
                                snames[scname] = pk;
                        }
                        catch {
                            // hashが重複していたため失敗、対処しない
                        }
                    }	// 格納ここまで
                }
                // An empty tab is only logged here; the run goes on and still writes a file
                // holding just the header.
                if (snames.Count < 1) {
                    eLog( myName + " ? snames.Count");
                    if (twGirlsForm.DebugNow)
                        MessageBox.Show( myName + "[DEBUG] ? snames.Count" );
                }

                // ============================
                // mergeか
                // ============================
                int mergeCount = -1;
                // Used as a one-pass block: the breaks leave early when the old file cannot be
                // read or is empty, and the last break ends the pass.
                while (merge) {
                    int orgCounter = snames.Count;
                    // merge処理
                    TorveNix.KjLog		  infile  = new KjLog(saveFile, false);
                    // The old list is read back as UTF-8.
                    TorveNix.StringUtil    lines   = infile.readFile(null, false, "UTF-8");
                    if (lines == null)	break;
                    lines.getTop(true);	// 最初の行に進める
                    if (lines.Length < 1)	break;	// 空

                    log(myName + " merge対象件数 " + lines.Length + "件");
                    // ファイル読込ループ
                    while ( lines != null ) {
                        KjString oneLina = lines.getTop_asKjString(true, false);
                        if (oneLina == null)	break;
                        if (oneLina.not_NOZLS == false)	continue;	// 空行

                        // コメント行か
                        if (oneLina[0] == '#' || oneLina[0] == '/')
                                continue;
                        // 行の先頭と後ろのスペースはカット
                        oneLina.Trim(null, ScreenNameFilter.TrimCharsForScrname);

                        string scname   = null;		// 登録するもの
                        string restoLine = null;		// その他の部分
                        // A line splits at its first space into the screen name and the rest. For
                        // "alice packed-data" the key is "alice" and the value is "packed-data".
                        if (oneLina.Divide( " ", "")) {
                            scname    = oneLina.DivFormer;
                            restoLine = oneLina.DivLatter;
                        }
                        else {
                            scname    = oneLina.DivFormer;
                            // A line with no space is only a name, so "@name" is stored as its
                            // rest.
                            restoLine = "@" + oneLina.DivFormer;
                        }
                        scname    = scname.Trim( KjString.SpCrLfChars );
                        restoLine = restoLine.Trim( KjString.SpCrLfChars );

                        // Names shorter than three characters are not added.
                        if (scname.Length < 3)	continue;

                        try {
                            // Names taken from the tab were stored first, so for a name in both
                            // places the tab's current data wins over the file's line.
                            if ( snames.Contains(scname) == false )
                                snames[scname] = restoLine;
                        }
                        catch {
                            // hashが重複していたため失敗、対処しない
                        }
                    }	// while

                    // This counts only names new to the list. For example, 40 names from the tab
                    // plus a file whose 50 names include 30 of them gives 60 − 40 = 20.
                    mergeCount = snames.Count - orgCounter;
                    log(myName + " merge増加 " + mergeCount + "件");

                    break;	// mergeは一度しかやらない
                } // while

                // ======================= //
                // ファイル書き込み
                // ======================= //
                if (KjFile.Exists(saveFile, true)) {
                    // 既存のリストをbakにリネーム
                    KjFile.Rename(saveFile, (saveFile + ".bak"), true);
                }
                TorveNix.KjLog outfile = new KjLog(saveFile, true);
                outfile.writeText_openAfresh(null, true);
                outfile.writeText_one( "// タブ「"+tabName+ "」の ユーザー名(Screen Name) 一覧  (Created: " + TorveNix.KjTime.convTicksToString(-1, "") + ")" );
                if (mergeCount >= 0)
                    outfile.writeText_one( "// Mergeによる追加 " + mergeCount + "件"  );
                outfile.writeText_one( "// " );
                // 値
                foreach (Object key in snames.Keys) {
                    string sname   = key as string;
                    string rest    = snames[key] as string;
                    outfile.writeText_one(sname + " " + rest);
                }
                outfile.Close();

                // Success is judged by whether the file exists after closing; it does not check
                // what was written.
                if (KjFile.Exists(outfile.FileName, false)) {
                    // The saved path is added to the "follow.add_by_listfile" setting, and the
                    // path is then passed to Env.execWebApp.
                    _f1.Env.Reg.setAppend("follow.add_by_listfile", outfile.FileName, true, 64);
                    string uMsg   = "タブ「"+tabName+ "」のユーザー名をファイル「" + outfile.FileName + "」に保存しました。";
                    string logMsg = tabName + ": Saved to localfile \"" + outfile.FileName + "\"";
                    _f1.showUserMessage_cft(uMsg, logMsg, true);
                    _f1.Env.execWebApp(outfile.FileName);
                }
                else {
                    string uMsg   = "!File Write Error:「"+tabName+ "」のユーザー名をファイル「" + outfile.FileName + "」に保存できません。";
                    string logMsg = uMsg;
                    _f1.showUserMessage_cft(uMsg, logMsg, true);
                }

                log(myName + KjString.str_End);

            }
            catch (Exception e) {
                eLog(myName + e.ToString());
                if (twGirlsForm.DebugNow)
                    MessageBox.Show(_f1, myName + e.ToString());
            }
        }


        // Folder
        // ================================================= //
        public void openTabFolder() {
            try {
                // Opens the save folder in Explorer with the /n switch; if the start fails,
                // nothing is shown.
                Process.Start("EXPLORER.EXE", "/n, \"" + SaveDir + "\"");
            }
            catch {
            }
        }




    // ================================================= //
    // ================================================= //
    // ================================================= //


        public void saveTweets_of_Tab(int pageId) {
            try {
                string tabName = _f1.TwTabManager.get_pageId_str(ref pageId);
                if (pageId < 1)
                    return;

                // The message file uses a separate name from the user-name list, so the two saves
                // never replace each other.
                string saveFile = SaveDir + @"\「" + tabName + @"」タブ - Tweets.txt";
                // dataSet
                object[] objs = new object[2];
                objs[0] = pageId;
                objs[1] = saveFile;

                // Message files are never merged, so there is only a yes/no question, whether or
                // not a file already exists.
                KjFormClassNs.KjMessageBox mb = new KjFormClassNs.KjMessageBox(
                                _f1.Left+10, _f1.Top+10, _f1.Env, "YesNo",
                                "【"+tabName+"】 Save Tweets to the localfile?", "【"+tabName+"】 このタブのツイートをテキストファイルに保存しますか？",
                                "Save To:", saveFile, null
                                );
                KjFormClassNs.KjMessageBox.MessageConfEventHandler mbEv
                        = new KjFormClassNs.KjMessageBox.MessageConfEventHandler( this.saveTabTweetsDialogEv );
                mb.addEv_OnMessageConf(mbEv);
                mb.UserObject = objs;
                mb.Show(_f1);

            }
            catch {	}

        }
        // ================= s-------------------------- //
        private void saveTabTweetsDialogEv(object sender, KjFormClassNs.MessageConfEventArgs ev) {
            try {
                // Anything but Yes, including closing the dialog, stops here.
                if (!ev.isYes)
                    return;

                object[] objs = ev.UserObject as object[];
                Threader.X th = new Threader.X(this.collectTweets_th);
                // Slot 0 is null because collectTweets_th reads only the page id and the path.
                Threader thObj = new Threader(th, new object[] {
                        null, objs[0], objs[1]
                });
                thObj.go();
            }
            catch	{	}
        }


        /// <summary>
        /// Writes one line per tab row, in the data set's row order, as "display name@screen name:
        /// text  (date)". It keeps no duplicate check, so a user may appear many times.
        /// </summary>
        private void collectTweets_th(object[] prms) {
            string myName = "[collectTweets_th]";
            try {
                log(myName + KjString.str_Enter);
                int    pageId   = (int) prms[1];
                string saveFile =       prms[2] as string;
                string tabName = _f1.TwTabManager.get_pageId_str(ref pageId);
                if (pageId < 1)
                    return;
                TorveNix.KjDataSet	 tw_ds = _f1.TwTabManager.get_KjDataSet(pageId);
                if (tw_ds == null)
                    return;
                // ======================= //
                // ファイル書き込み
                // ======================= //
                KjFile.Rename(saveFile, (saveFile + ".bak"), true);
                TorveNix.KjLog outfile = new KjLog(saveFile, true);
                outfile.writeText_openAfresh(null, true);
                outfile.writeText_one( "// タブ「"+tabName+ "」のTweet一覧  (Created: " + TorveNix.KjTime.convTicksToString(-1, "") + ")" );
                outfile.writeText_one( "// " );
                // 値
                object locker;
                // The output file is already open, so every row is written while the tab's lock is
                // held.
                lock( locker = _f1.TwTabManager.getLocker(pageId) ) {
                    for (int i=0 ; i < tw_ds.RowCount ; i++) {
                        string scname = tw_ds.get_contentsStr(0, i, "scr_name", null);
                        // Rows with no screen name are left out of the file.
                        if (scname == null)	continue;
                        string name1  = tw_ds.get_contentsStr(0, i, "name",     "");
                        string tweet  = tw_ds.get_contentsStr(0, i, "text",     "");
                        long    dtLont= tw_ds.get_contentsLong(0, i, "time_tk", 0);
                        // The stored tick value is moved by the data set's zone offset, so the
                        // printed time is in the same zone named by tZone in the date string.
                        dtLont += _f1.twDataSet.TzOffsetTicks;
                        // "\r\n" is replaced first so a Windows line break turns into one space
                        // and not two. For example, "a\r\nb" becomes "a b", and each message stays
                        // on one line.
                        tweet  = tweet.Replace("\r\n", " ");
                        tweet  = tweet.Replace('\r', ' ');
                        tweet  = tweet.Replace('\n', ' ');
                        int[]   dt    = KjTime.convTicksToYMDHMS( dtLont );
                        string timeRFC = KjTime.createRfc822string( dt, _f1.twDataSet.tZone );
                        outfile.writeText_one(name1 + "@" + scname + ": " + tweet + "  (" + timeRFC + ")");
                    }
                }
                outfile.Close();

                if (KjFile.Exists(outfile.FileName, false)) {
                    string uMsg   = "タブ「"+tabName+ "」のツイートをファイル「" + outfile.FileName + "」に保存しました。";
                    string logMsg = tabName + ": Saved to localfile \"" + outfile.FileName + "\"";
                    _f1.showUserMessage_cft(uMsg, logMsg, true);
                    _f1.Env.execWebApp(outfile.FileName);
                }
                else {
                    string uMsg   = "!File Write Error:「"+tabName+ "」のTweetをファイル「" + outfile.FileName + "」に保存できません。";
                    string logMsg = uMsg;
                    _f1.showUserMessage_cft(uMsg, logMsg, true);
                }

                log(myName + KjString.str_End);
            }
            catch (Exception e) {
                eLog(myName + e.ToString());
                if (twGirlsForm.DebugNow)
                    MessageBox.Show(_f1, myName + e.ToString());
            }
        }






    } // class
} // namespace
