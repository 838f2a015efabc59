/*
 * Saves and loads quote-reply settings as text files, with one file per tab and per function key.
 * It also posts a quote reply built from the selected grid row, sends messages to the status boxes
 * and pop-ups, and handles mouse and cell events on the message grid. Saving starts from an edit
 * dialog's end event and continues on a worker thread, which keeps the replacement lines and
 * writes the file. An F6–F8 menu click reads the file back, checks each listed account and starts
 * one posting thread per account. Workers report through showUserMessage_cft, which hands off to
 * dlg_showUserMessage via execDlg_p1. Grid controls carry their page id in Tag, and the handlers
 * read it back to find their tab.
 */
using TorveNix;
using KjFormClassNs;
using KjFormTextBoxNs;
using KjFormMultiSelectNs;

using System;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Net.Sockets;
using System.Timers;


namespace twitteryGirls
{
    public partial class twGirlsForm : Form
    {
        /// <summary>
        /// Runs when the second edit page closes. A false result means the dialog was cancelled, so
        /// nothing is saved. Otherwise the work moves to a Threader worker, with the event args as
        /// its only parameter.
        /// </summary>
        private void autoQuoteEditDialog_page2Ev(object s, TboxEndEventArgs ev2)
        {
            try {
                if (!ev2.result)
                    return;

                Threader.X jb_th = new Threader.X(autoQuoteEditDialog_page2Ev_th);
                Threader th = new Threader(jb_th, new object[] { ev2 });
                th.go();
            } catch { }
        }

        /// <summary>
        /// The worker gets the first page's args from the second page under the key "ev1". That
        /// page's UserObj must be an object array holding the tab id string and a boxed int setting
        /// id. Any other shape throws, and the exception is only logged.
        /// </summary>
        private void autoQuoteEditDialog_page2Ev_th(object[] prms)
        {
            string mn = "[autoQuoteEditDialog_page2Ev_th]";
            try {
                if (DebugNow) log(mn + KjString.str_Enter);
                Thread.Sleep(0);

                TboxEndEventArgs ev2 = prms[0] as TboxEndEventArgs;
                InputEndEventArgs ev1 = ev2.UserObject("ev1") as InputEndEventArgs;
                object[] ar = ev1.UserObj as object[];
                string pageId_str = ar[0] as string;
                int settingId = (int)ar[1];
                if (DebugNow) log(mn + " pageId_str=" + pageId_str + " settingId=" + settingId);

                // Stays empty when the text has no usable lines, so an empty replacement list is
                // written instead of the placeholder set, which the write step uses only for null.
                string src_replace = "";
                StringUtil subs_dst = new StringUtil((StringUtil)null, 0);
                KjString swpsrc_s = new KjString(ev2.Text);
                StringUtil swps_dsts = null;
                // splitBy_CRLFcode fills swps_dsts by reference and may leave it null, which skips
                // the whole loop.
                swpsrc_s.splitBy_CRLFcode(ref swps_dsts);

                if (swps_dsts != null && swps_dsts.Length >= 1) {
                    // getTop(true) yields lines until it returns null. Blank lines and lines
                    // starting with // are skipped. A line is kept only when the marker ♐»»
                    // appears after at least one character, so a line such as "♐»»x", with nothing
                    // before the marker, is dropped.
                    for (; ; ) {
                        string tmp = swps_dsts.getTop(true);
                        if (tmp == null)
                            break;
                        if (DebugNow) log(mn + " tmp=" + tmp);

                        if (tmp.Length < 1)
                            continue;
                        if (tmp.StartsWith("//", StringComparison.Ordinal))
                            continue;
                        if (tmp.IndexOf("♐»»", StringComparison.Ordinal) < 1)
                            continue;

                        subs_dst.add(tmp);
                        if (DebugNow) log(mn + " swaps_dst.add(" + tmp + ");");
                    }
                    // The kept lines are packed into the single string that is stored under
                    // src.replace.
                    src_replace = KjString.yinyangPack(subs_dst);
                    if (DebugNow) log(mn + " src_replace=" + src_replace);
                }
                
                // Select1, Select2 and Select3 of the first page supply the account name, the
                // comment and the geo value, in the order the write step takes them.
                string scrname = ev1.Select1;
                string comment = ev1.Select2;
                string geo = ev1.Select3;
                    
                string fname = autoQuote_writeSettings(
                                    pageId_str,
                                    settingId,
                                    scrname,
                                    comment,
                                    src_replace,
                                    geo);

                // A null or empty name means the tab id was empty, the file could not be opened,
                // or the write threw.
                if (string.IsNullOrEmpty(fname)) {
                    this.Invoke((MethodInvoker)delegate { MessageBox.Show(this, mn + " File Write Error"); });
                } else {
                    string popup_msg = "タブ「" + pageId_str + "」の F" + settingId + " AutoQuote設定を「" + fname + "」に保存しました。";
                    string bottom_msg = pageId_str + ": Saved [F" + settingId + "] AutoQuote settings.";
                    showUserMessage_cft(popup_msg, bottom_msg, false);
                }

                if (DebugNow) log(mn + KjString.str_End);
            } catch (System.Exception e99) {
                if (DebugNow) MessageBox.Show(mn + e99.ToString());
                eLog(mn + e99.ToString());
            }
        }

        /// <summary>
        /// Each menu item maps to a fixed setting id from 6 to 8. Exceptions are swallowed, so a
        /// failing click simply does nothing.
        /// </summary>
        private void Menu_autoQuoteF6_Tweet_clicked(object sender, EventArgs e)
        {
            try {
                autoQuote_clicked(6);
            } catch { }
        }
        private void Menu_autoQuoteF7_Tweet_clicked(object sender, EventArgs e)
        {
            try {
                autoQuote_clicked(7);
            } catch { }
        }
        private void Menu_autoQuoteF8_Tweet_clicked(object sender, EventArgs e)
        {
            try {
                autoQuote_clicked(8);
            } catch { }
        }
        /// <summary>
        /// Builds the path under TwitDir\Tab. FilenameCharsConvert with mode 2 converts the tab id
        /// before it goes into the file name. For example, tab X and key 7 give ...\Tab\「X」タブ -
        /// AutoQuote (F7).txt.
        /// </summary>
        private string autoQuote_getFilename(string pageId_str, int settingId)
        {
            string pageId_s = KjString.FilenameCharsConvert(pageId_str, 2);
            return TwitDir + @"\Tab\「" + pageId_s + "」タブ - AutoQuote (F" + settingId + ").txt";
        }
        /// <summary>
        /// Returns the written file name, or null for an empty tab id, a failed open or any
        /// exception. Null inputs become placeholder text, so every key still appears in the file.
        /// Comment and src_replace pass through escapeQuote because they are written inside double
        /// quotes.
        /// </summary>
        private string autoQuote_writeSettings(string pageId_str, int settingId, string scrname, string comment, string src_replace, string geo)
        {
            try {
                if (string.IsNullOrEmpty(pageId_str))
                    return null;
                if (string.IsNullOrEmpty(scrname))
                    scrname = "(screen name)";
                else
                    scrname = ScreenNameFilter.convToScrname(scrname);
                if (comment == null)
                    comment = "(引用に対するコメント)";
                else
                    comment = KjString.escapeQuote(comment);
                if (src_replace == null)
                    src_replace = "＠♐»»@.☯@♐»»@.☯http://♐»»☯*Tw*♐»»☯#♐»»☯＃♐»»";
                else
                    src_replace = KjString.escapeQuote(src_replace);
                string fname = autoQuote_getFilename(pageId_str, settingId);
                // Renames the previous file to .bak before the new one is written, passing true
                // through to KjFile.Rename.
                KjFile.Rename(fname, fname + ".bak", true);
                KjLog log = new KjLog(fname, true);
                if (log.writeText_openAfresh(null, true) == false)
                    return null;
                // The header lines start with //, carry the time given by convTicksToString(-1,
                // "") and name the file itself.
                log.writeText_one("// AutoQuote [F" + settingId + "]Key (ワンタッチ引用応答の設定 " + KjTime.convTicksToString(-1, "") + ")");
                log.writeText_one("// (文字列 // で開始される行はコメント行です。)");
                log.writeText_one("// This file: " + log.FileName);
                log.writeText_one("// ");
                log.writeText_one("my_scrname: " + scrname);
                log.writeText_one("comment: \"" + comment + "\"");
                log.writeText_one("src.replace: \"" + src_replace + "\"");
                // With no geo, the key is written only as a commented example line. Otherwise the
                // given value is written in quotes.
                if (string.IsNullOrEmpty(geo))
                    log.writeText_one("//geo: \"35.68091150,139.76600000 (東京駅・東京ステーションホテル)\"");
                else
                    log.writeText_one("geo: \"" + geo + "\"");
                log.Close();
                return log.FileName;
            } catch { }
            return null;
        }
        /// <summary>
        /// Reads the whole file into a StringUtil. fname is set before the read, so callers can
        /// name the file even when loading fails. Returns null for an empty tab id, an empty file
        /// or any exception.
        /// </summary>
        private StringUtil autoQuote_readSettings(string pageId_str, int settingId, out string fname)
        {
            fname = null;
            try {
                if (string.IsNullOrEmpty(pageId_str))
                    return null;
                fname = autoQuote_getFilename(pageId_str, settingId);

                KjLog log = new KjLog(fname, false);
                StringUtil sbuf = log.readFile_flags(KjLog.rMode.TO_EOF, 0);
                if (sbuf == null || sbuf.Length < 1)
                    return null;
                return sbuf;
            } catch { }
            return null;
        }
        /// <summary>
        /// Finds the current tab, loads its setting for this key, and starts one posting thread for
        /// each account listed under my_scrname.
        /// </summary>
        private void autoQuote_clicked(int settingId)
        {
            string mn = "[autoQuote_clicked]";
            try {
                log(mn + KjString.str_Enter);
                int pageId_grid = -1;
                // get_pageId_str also fills pageId_grid by reference. That grid id is used later
                // to fetch the selected row.
                string pageId_str = TwTabManager.get_pageId_str(ref pageId_grid);

                string fname;
                StringUtil sbuf = autoQuote_readSettings(pageId_str, settingId, out fname);
                if (sbuf == null) {
                    MessageBox.Show(this, "タブ「" + pageId_str + "」の F" + settingId + " AutoQuote設定ファイルがありません。");
                    return;
                }
                string scrname = sbuf.getValue_igC("my_scrname", null, false, false);
                if (string.IsNullOrEmpty(scrname))
                    return;
                // my_scrname may hold several packed names. Each one is trimmed, and names shorter
                // than 3 characters are skipped.
                string[] sa = KjString.yinyangUnpack(scrname);
                for (int i = 0; i < sa.Length; i++) {
                    if (sa[i] == null) continue;
                    string scrname2 = sa[i].Trim(KjString.SpCrLfChars);
                    if (scrname2.Length < 3) continue;

                    // An unknown account ends the loop and opens the edit dialog for this key.
                    // Accounts listed after it get no post, even though threads for earlier
                    // accounts may already be running.
                    AccountContainer ac = MyAccounts.get_AccountContainer_alt(scrname2, false);
                    if (ac == null) {
                        autoQuoteEditDialog(settingId);
                        return;
                    }
                    oAuthTwit.oAuthTwitter ot = ac.get_oAuthTwitter();
                    // An account with no OAuth client also ends the loop, showing a message that
                    // names the settings file.
                    if (ot == null) {
                        MessageBox.Show(this, "ログインしていません「" + scrname2 + "」" + KjString.CrLf + "(File: " + fname + ")");
                        return;
                    }
                    Threader.X jb_th = new Threader.X(autoQuote_th);
                    // Every thread gets the same sbuf instance and reads its settings from it
                    // independently.
                    Threader th = new Threader(jb_th, new object[] { ot, ac, pageId_grid, pageId_str, sbuf });
                    th.go();
                }

                log(mn + KjString.str_End);
            } catch { }
        }

        /// <summary>
        /// The posting worker builds the quote from the row selected in grid pageId_grid and sends
        /// it as a form-encoded POST through the account's OAuth client. On success it adds the
        /// returned status to a tab.
        /// </summary>
        private void autoQuote_th(object[] prm)
        {
            string mn = "[autoQuote_th]";
            try {
                log(mn + KjString.str_Enter);
                Thread.Sleep(0);

                oAuthTwit.oAuthTwitter ot = prm[0] as oAuthTwit.oAuthTwitter;
                AccountContainer ac = prm[1] as AccountContainer;
                int pageId_grid = (int)prm[2];
                string pageId_str = prm[3] as string;
                StringUtil sbuf = prm[4] as StringUtil;

                // comment defaults to empty and geo to null. A null geo means no lat and long are
                // added.
                string comment = autoQuote_getConfigString(sbuf, "comment", "");
                string[] subs = autoQuote_getSwaps(sbuf);
                string geo = autoQuote_getConfigString(sbuf, "geo", null);
                string[] geo_s = null;
                if (geo != null) {
                    geo_s = get_userGeoInfo(geo);
                }
                string url = "http://api.twitter.com/1/statuses/update.xml";

                // Reads the selected row's fields. Index 4 becomes the quoted text, index 3 the
                // author name and index 1 the reply-to id. A null result ends the post with a
                // status-bar message only.
                string[] info1_sa = TwTabManager.get_TwInfoSelected(pageId_grid);
                if (info1_sa == null) {
                    showUserMessage_cft(null, ac.LongName + ": 引用元「" + pageId_str + "」が不明です。", true);
                    log(mn + KjString.str_End);
                    return;
                }
                KjString qt_src = new KjString(info1_sa[4]);
                qt_src.Trim("", KjString.SpCrLfChars);

                // Each pattern is split at the marker into search and replacement text, and
                // patterns with an empty search part are skipped. Replacements run in file order,
                // so a later pattern sees the text left by earlier ones.
                if (subs != null) {
                    for (int i = 0; i < subs.Length; i++) {
                        if (string.IsNullOrEmpty(subs[i]))
                            continue;
                        KjString pattern = new KjString(subs[i]);
                        if (pattern.Divide("♐»»", "") && pattern.DivFormer.Length >= 1) {
                            qt_src.Replace(pattern.DivFormer, pattern.DivLatter, true);
                        }
                    }
                }

                if (DebugNow) log(mn + " qt_src=" + qt_src.String);

                // The post reads: comment, QT, @author, a colon, then the edited text. For
                // example, comment "nice", author "abc" and text "hi" give "nice QT @abc: hi".
                comment = comment + " QT";

                string postStr;
                postStr = comment + " @" + info1_sa[3] + ": " + qt_src.String;
                // The text is cut to 140 characters before URL encoding, so the limit counts
                // characters, not encoded bytes.
                if (postStr.Length > 140)
                    postStr = postStr.Substring(0, 140);
                KjString tmp_s = new KjString(postStr);
                // Percent-encodes as UTF-8, leaving -_.~ unescaped and writing spaces as %20.
                tmp_s.UrlEncodeX("UTF-8", true, "-_.~", true, "%20");

                postStr = "status=" + tmp_s.String;

                KjString info1_0s = new KjString(info1_sa[1]);
                info1_0s.Trim(null, KjString.SpCrLfChars);
                // in_reply_to_status_id is appended only when not_NOZLS is true for the trimmed
                // id.
                if (info1_0s.not_NOZLS)
                    postStr += "&in_reply_to_status_id=" + info1_0s.String;

                if (geo_s != null) {
                    postStr += "&lat=" + geo_s[0] + "&long=" + geo_s[1];
                }

                int err_detail = 0;
                string result = ot.oAuthWebRequest(oAuthTwit.oAuthTwitter.Method.POST, url, postStr, ref err_detail);
                log(mn + " resp:" + KjString.CrLf + result);

                // A result starting with NG_PREFIX marks a failed request. Otherwise the result
                // holds the response XML.
                if (result.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
                    KjString resultK = new KjString(result);
                    string xtags;
                    xtags = resultK.Xml_getElement_wConv("error", null);
                    xtags = KjTcpIp.HttpAccess.convHtmlmetaToString(xtags);
                    xtags = KjTcpIp.webPageFormParams.convFromHtmlMetaToChar(xtags);

                    // The error code is cut out of the result by useLatter and then useFormer on
                    // ':', and errorResultCodeStr maps it to text. The error element's text is
                    // decoded from HTML entities before it is shown.
                    KjString eCode_s = new KjString(result);
                    eCode_s.useLatter(':');
                    eCode_s.useFormer(':');
                    string emsg;
                    string errorCodeStr = errorResultCodeStr(eCode_s.String);
                    emsg = "!【" + ac.LongName + "】 AutoQuoteで書き込みエラー" + KjString.CrLf + eCode_s.String + " " + errorCodeStr;
                    if (!string.IsNullOrEmpty(xtags))
                        emsg += KjString.CrLf + xtags;
                    if (DebugNow)
                        emsg += KjString.CrLf + "[DEBUG]" + result;
                    showUserMessage_cft(emsg, ac.LongName + ": AutoQuote Send Error, " + eCode_s.String + " " + errorCodeStr + " " + xtags, false);
                    log(mn + KjString.str_End);
                    return;
                }

                bool result_ok = false;
                KjString resultsK = new KjString(result);
                // Success needs a status element in the response and an OK_PREFIX result from
                // Bind. Bind adds the status to the tab that targetTab_get_pageIdStr returns,
                // starting from the account's timeline page id.
                result = resultsK.Xml_getElement("status", null);
                if (!string.IsNullOrEmpty(result)) {
                    resultsK.String = result;

                    string def_pageIdStr = Cmd_Timeline + ScreenNameFilter.convToScrname(ac.LongName);
                    string resp_pageIdStr = targetTab_get_pageIdStr(def_pageIdStr);
                    if (DebugNow) log(mn + " targetTab_get_pageIdStr(" + def_pageIdStr + ") returned " + resp_pageIdStr);
                    twRecvInfo tp_resp = new twRecvInfo(this);
                    tp_resp.add(resp_pageIdStr, resultMsg.Timeline, ac.ScreenName, resultsK.String, ac.LongName);
                    result = tp_resp.Bind(ac.LongName + ": Tweeted");
                    if (result.StartsWith(KjString.OK_PREFIX, StringComparison.Ordinal)) {
                        result_ok = true;
                    }
                }

                // On failure, the pop-up appears only in debug mode, while the status line always
                // shows the error. The account's timeline is also set to run its next tick now.
                if (!result_ok) {
                    string result2 = KjString.NG_PREFIX + ac.LongName + " TweetError " + KjTime.convTicksToString(-1, "");
                    string popMsg = null;
                    if (DebugNow)
                        popMsg = result2;
                    showUserMessage_cft(popMsg, result2, false);
                    timeEv.set_nextTick_sync(Cmd_Timeline + ac.ScreenName, KjTime.Now);
                }

                log(mn + KjString.str_End);
            } catch (System.Exception eN) {
                eLog(mn + eN.ToString());
            }
        }

        /// <summary>
        /// Calls dlg_showUserMessage directly on the calling thread, with no image, handler or
        /// check box. Because it touches controls, callers must already be on the form's thread.
        /// </summary>
        public void showUserMessage_direct(string popup_msg, string bottom_msg, bool logOnly)
        {
            showUserMessage_direct(false, popup_msg, bottom_msg, logOnly, null);
        }
        public void showUserMessage_direct(bool clear_writeTab, string popup_msg, string bottom_msg, bool logOnly, string img_fname)
        {
            try {
                dlg_showUserMessage(new object[] { clear_writeTab, popup_msg, bottom_msg, logOnly, img_fname });
            } catch { }
        }
        /// <summary>
        /// Passes the same work through execDlg_p1 with a DLG_p1 delegate. This is the path the
        /// worker threads here use.
        /// </summary>
        public void showUserMessage_cft(string popup_msg, string bottom_msg, bool logOnly = false)
        {
            showUserMessage_cft(false, popup_msg, bottom_msg, logOnly, null, null, null);
        }
        public void showUserMessage_cft(bool clear_writeTab,string popup_msg, string bottom_msg, bool logOnly, string img_fname, PopupMessage.DispEndEventHandler hdr, string cbox_msg)
        {
            try {
                execDlg_p1(new DLG_p1(dlg_showUserMessage), new object[] { clear_writeTab, popup_msg, bottom_msg, logOnly, img_fname, hdr, cbox_msg });
            } catch { }
        }
        /// <summary>
        /// Items after the fourth are read only when present, so callers may pass from 4 to 7
        /// items. Items 0 and 3 must be boxed bools, or the cast throws and the exception is
        /// logged.
        /// </summary>
        private void dlg_showUserMessage(object _prms)
        {
            string mn = "[dlg_showUserMessage]";
            try {
                if (DebugNow) log(mn + KjString.str_Enter);

                object[] prms = _prms as object[];
                bool clear = (bool)prms[0];
                if (clear)
                    clear_TwInfoReply();
                string popup_msg = prms[1] as string;
                string bottom_msg = prms[2] as string;
                bool logOnly = (bool)prms[3];
                string img_fname = null;
                if (prms.Length >= 5)
                    img_fname = prms[4] as string;
                PopupMessage.DispEndEventHandler hdr = null;
                if (prms.Length >= 6)
                    hdr = prms[5] as PopupMessage.DispEndEventHandler;
                string cbox_msg = null;
                if (prms.Length >= 7)
                    cbox_msg = prms[6] as string;

                // bottom_msg always goes to the textBox4 log. It also goes to textBox1 unless
                // logOnly is set or textBox1 is 200 pixels wide or less.
                if (bottom_msg != null) {
                    if (DebugNow) log(mn + " bottom_msg=" + bottom_msg);
                    if (logOnly == false && textBox1.Width > 200) {
                        textBox1.Text = bottom_msg;
                    }
                    textBox4.AppendText(bottom_msg + KjString.CrLf);
                }
                // The pop-up opens 20 pixels up and left of the form, at 600 by 300 with 85%
                // opacity. The image, the end handler and the check box are attached only when
                // given.
                if (popup_msg != null) {
                    PopupMessage pmg = new PopupMessage(this.Left - 20, this.Top - 20, popup_msg, 30, Env);
                    pmg.TopLevel = true;
                    pmg.Opacity = 0.85;
                    pmg.Width = 600;
                    pmg.Height = 300;
                    if (string.IsNullOrEmpty(img_fname) == false) {
                        pmg.RightbottomImage = img_fname;
                    }
                    if (hdr != null)
                        pmg.addEv_OnDispEnd(hdr);
                    if (cbox_msg != null) {
                        pmg.useCheckBox(cbox_msg);
                    }
                    pmg.Show(this);
                }

                if (DebugNow) log(mn + KjString.str_End);
            } catch (System.Exception e909) {
                eLog(mn + e909.ToString());
            }
        }
       
        private void dataGridView1_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e)
        {
            dGridView_DataBindingComplete(1);
        }
        /// <summary>
        /// An empty body, so a finished binding needs no action on any page.
        /// </summary>
        public void dGridView_DataBindingComplete(int pageId)
        {
        }
        /// <summary>
        /// Tag value 1 ties these controls to page id 1. The handlers read the page id back from
        /// Tag with an int cast, so a control whose Tag is not a boxed int would throw there.
        /// </summary>
        private void init_dGridParams()
        {
            this.dataGridView1.AllowUserToOrderColumns = true;
            this.dataGridView1.Tag = 1;
            this.grBox1_msgTbox.Tag = 1;
            this.grBox1_QT_button.Tag = 1;
            this.grBox1_RT_button.Tag = 1;
            this.grBox1_Re_button.Tag = 1;
            this.grBox1_Fv_button.Tag = 1;
            this.grBox1_DEL_button.Tag = 1;
            this.grBox1_msgTbox.Tag = 1;
            this.grBox2_pasteUrl_button.Tag = 1;
            this.grBox2_goRT_button.Tag = 1;
            this.grBox2_cancelRT_button.Tag = 1;
            this.grBox2_RtMsgTbox.Tag = 1;
            this._userDescriptionLinkLabel_p1.Tag = 1;
            this._usersiteLinkLabel_p1.Tag = 1;
            this._nameLinkLabel_p1.Tag = 1;
            this._urlLinkLabel_p1.Tag = 1;
            this._geomapLinkLabel_p1.Tag = 1;
            this.select_dGridTopRowButton.Tag = 1;
            this.tabPage_CLR_button.Tag = 1;
            this.closeTabButton.Tag = 1;
            this.pictureBox1.Tag = 1;
        }
        private void dataGridView1_MouseDown(object sender, MouseEventArgs e)
        {
            dGridView_MouseDown(sender, e);
        }
        /// <summary>
        /// Reads the page id from grid.Tag, then acts on the kind of area the hit test finds under
        /// the pointer.
        /// </summary>
        public void dGridView_MouseDown(object sender, MouseEventArgs e)
        {
            string mn = "[dGridView_MouseDown]";
            string wk;
            try {
                if (DebugNow) log(mn + KjString.str_Enter);

                DataGridView grid = sender as DataGridView;
                int pageId_grid = (int)grid.Tag;
                mn += "[pageId=" + pageId_grid + "]";

                if (DebugNow) log(mn + " got pageId");

                DataGridView.HitTestInfo hti = grid.HitTest(e.X, e.Y);

                switch (hti.Type) {
                    case DataGridViewHitTestType.None:
                        if (DebugNow) log(mn + " バックグランド");
                        break;
                    case DataGridViewHitTestType.Cell:
                        if (DebugNow) log(mn + " Row(行)=" + hti.RowIndex + " Col(列)=" + hti.ColumnIndex + "のセル");

                        // Only a cell position that differs from the stored one is recorded and
                        // acted on, so repeated clicks on the same cell do nothing more. A click
                        // in the column headed flag marks that row in data set 1, keyed by the
                        // row's clm_Num value.
                        if (!TwTabManager.isSame(pageId_grid, hti)) {
                            TwTabManager.set_mouseHitPos(pageId_grid, hti.RowIndex, hti.ColumnIndex);
                            for (int i = 0; i < grid.Columns.Count; i++) {
                                wk = grid.Columns[i].HeaderText;
                                if (wk != null && wk.Equals("flag") && i == hti.ColumnIndex)
                                {
                                    int colNum = (int)grid["clm_Num", hti.RowIndex].Value;
                                    twDataSet.setString_byKey(1, colNum, "flag", "☑");
                                }
                            }
                        }
                        break;
                    case DataGridViewHitTestType.VerticalScrollBar:
                        if (DebugNow) log(mn + " VerticalScrollBar");
                        // A press on the vertical scroll bar repaints dataGridView1 itself,
                        // whichever grid raised the event.
                        dataGridView1.Invalidate();
                        break;
                    case DataGridViewHitTestType.RowHeader:
                        if (DebugNow) log(mn + " RowHeader");
                        break;
                    case DataGridViewHitTestType.ColumnHeader:
                        if (DebugNow) log(mn + " ColumnHeader Row(行)=" + hti.RowIndex + " Col(列)=" + hti.ColumnIndex);

                        // A header click sorts by the data column its header text names: Account
                        // sorts by account, Name by scr_name and Text by time_tk. Other headers,
                        // or an index that fails to resolve, do nothing.
                        wk = null;
                        try {
                            wk = grid.Columns[hti.ColumnIndex].HeaderText;
                        } catch { }
                        if (!string.IsNullOrEmpty(wk)) {
                            if (DebugNow) log(mn + " HeaderText=" + wk);
                            if (wk.Equals("Account", StringComparison.Ordinal)) {
                                Sort_dGrid_launch("account");
                            } else if (wk.Equals("Name", StringComparison.Ordinal)) {
                                Sort_dGrid_launch("scr_name");
                            } else if (wk.Equals("Text", StringComparison.Ordinal)) {
                                Sort_dGrid_launch("time_tk");
                            }
                        }
                        break;
                    case DataGridViewHitTestType.TopLeftHeader:
                        if (DebugNow) log(mn + " TopLeftHeader Row(行)=" + hti.RowIndex + " Col(列)=" + hti.ColumnIndex);
                        break;
                    default:
                        if (DebugNow) log(mn + " " + hti.Type + " Row(行)=" + hti.RowIndex + " Col(列)=" + hti.ColumnIndex);
                        break;
                }

                log(mn + KjString.str_End);
            } catch (System.Exception e909) {
                eLog(mn + e909.ToString());
                // In debug mode the exception text is also shown in textBox1 and appended to
                // textBox4.
                if (DebugNow) {
                    wk = "[DEBUG] " + e909.ToString();
                    textBox1.Text = wk;
                    textBox4.AppendText(wk + KjString.CrLf);
                }
            }
        }
        /// <summary>
        /// These properties give other code access to first-page controls. Their setters write
        /// label text and tooltips.
        /// </summary>
        public DataGridView dGridview_p1
        {
            get { return this.dataGridView1; }
        }
        public TabPage Tabpage_p1
        {
            get { return this.tabPage1; }
        }
        public ComboBox GrBox2_accountCombox_p1
        {
            get { return this.grBox2_accountCombox; }
        }
        public string NameLinkText_p1
        {
            set {
                this._nameLinkLabel_p1.Text = value;
            }
        }
        public LinkLabel UrlLinkLabel_p1
        {
            get { return this._urlLinkLabel_p1; }
        }
        public string UrlLinkLabel_toolTip_p1
        {
            set {
            this.toolTip1.SetToolTip(this._urlLinkLabel_p1, value);
            }
        }
        public GroupBox GrBox1_p1
        {
            get { return this.groupBox1; }
        }
        public GroupBox GrBox2_p1
        {
            get { return this.groupBox2; }
        }
        public string GrBox2_Label1Text_p1
        {
            set { this.grBox2_Label1.Text = value; }
        }
        public TextBox GrBox1_messageTbox_p1
        {
            get { return this.grBox1_msgTbox; }
        }

        public TextBox GrBox2_RtMsgTbox_p1
        {
            get { return this.grBox2_RtMsgTbox; }
        }
        public LinkLabel UsersiteLinkLabel_p1
        {
            get { return this._usersiteLinkLabel_p1; }
        }
        public string UsersiteLinkLabel_toolTip_p1
        {
            set {
                this.toolTip1.SetToolTip(this._usersiteLinkLabel_p1, value);
            }
        }
        public LinkLabel UserDescrioptionLinkLabel_p1
        {
            get { return this._userDescriptionLinkLabel_p1; }
        }
        private void dataGridView1_CellEnter(object sender, DataGridViewCellEventArgs e)
        {
            dGridView_CellEnter(sender, e);
        }
        /// <summary>
        /// When dGridView_CellEnter_inside returns false, a worker with priority -2 retries the
        /// update later instead of blocking the event.
        /// </summary>
        public void dGridView_CellEnter(object sender, DataGridViewCellEventArgs e)
        {
            string mn = "[dGridView_CellEnter]";
            try {
                if (DebugNow) log(mn + KjString.str_Enter);

                DataGridView grid = sender as DataGridView;
                if (!dGridView_CellEnter_inside(grid)) {
                    Threader.X jb_th = new Threader.X(dGridView_CellEnter_tryagain_th);
                    Threader th = new Threader(jb_th, new object[] { grid });
                    th.priority = -2;
                    th.go();
                }

                if (DebugNow) log(mn + KjString.str_End);
            } catch (System.Exception e909) {
                eLog(mn + e909.ToString());
            }
        }
        /// <summary>
        /// Waits 400 ms, then refreshes the message box under a lock, but only if the grid's tab is
        /// still selected. A quick tab switch therefore drops the retry, and the lock keeps
        /// concurrent retries from overlapping.
        /// </summary>
        private void dGridView_CellEnter_tryagain_th(object[] prms)
        {
            string mn = "[dGridView_CellEnter_tryagain_th]";
            try {
                if (DebugNow) log(mn + KjString.str_Enter);

                DataGridView grid = prms[0] as DataGridView;
                int pageId_grid = (int)grid.Tag;
                if (DebugNow) log(mn + " pageId_grid=" + pageId_grid);

                Thread.Sleep(400);
                lock (dGridView_CellEnter_tryagain_th_locker) {
                    int pageId_selectedTab = TwTabManager.get_pageId_selectedTab();
                    if (pageId_selectedTab != pageId_grid) {
                        if (DebugNow) log(mn + " pageId changed, now=" + pageId_selectedTab + ", grid=" + pageId_grid);
                        return;
                    }
                    showGrBox1MsgBox_lth(pageId_selectedTab);
                } // The End of lock(...)

                if (DebugNow) log(mn + KjString.str_End);
            } catch (System.Exception e909) {
                eLog(mn + e909.ToString());
            }
        }
    }
}
