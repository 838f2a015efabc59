/*
 * Takes a zip archive through an extraction the user confirms step by step, switching between
 * worker threads and the GUI thread. unzip_byThread fixes the entry-name encoding in _entryEnctype
 * and asks Yes/No. A worker thread then creates an ElvaToUnzip and lists the archive's contents.
 * The listing event is moved onto _form's thread with BeginInvoke, where a message box shows the
 * entries. Confirming it leads to an input form for the target folder and, when entries are
 * encrypted, a password and charset. Submitting the form extracts with the same ElvaToUnzip,
 * reports the result, saves folder and password history and can delete the zip.
 */
using System;
using System.Windows.Forms;
using System.IO.Compression;

namespace RenvoTix
{
    internal class Form1_unzipDialog
    {
        #region 宣言部

        /// <summary>
        /// Owner of the dialogs and the base of their screen position (Left/Top + 10). Its
        /// BeginInvoke moves event handling onto the GUI thread.
        /// </summary>
        private Form _form;
        /// <summary>
        /// Supplies the colors, the Reg store and execDlg_p1 used along the flow.
        /// </summary>
        private Form1 _f1;
        private TorveNix.DbgLog _log;

        /// <summary>
        /// Written by unzip_byThread and read later by goUnzip_th on the worker thread. A second
        /// unzip_byThread call on this object before that read replaces the encoding the first
        /// worker uses.
        /// </summary>
        private string _entryEnctype;

        void log(string str) { if (_log == null) return;   _log.wLog("[Form1_unzipDialog]" + str); }
        void eLog(string str) { if (_log == null) return;   _log.wLog("[!][Form1_unzipDialog]" + str); }


        /// <summary>
        /// The log is captured once here, so later changes to f1.Log are not seen; with no log, log
        /// and eLog do nothing.
        /// </summary>
        public Form1_unzipDialog(Form1 f1, Form show_form)
        {
            _f1 = f1;
            _form = show_form;
            _log = f1.Log;
        }

        #endregion


        #region ZIPファイル展開確認ダイアログ

        /// <summary>
        /// Registry keys where used target folders and passwords are appended after extraction.
        /// They are read back as choices in the input form.
        /// </summary>
        private const string regKey_unzipDialogHistoryDir = "unzipDialog.history.dir";
        private const string regKey_unzipDialogHistoryPssw = "unzipDialog.history.passw";


        /// <summary>
        /// zipファイルを展開する
        /// </summary>
        /// <param name="zipPath">ソース ファイルのパス。</param>
        /// <param name="entryEnctype">エントリの文字コード。Nullや空文字の場合はファイル名を解析する。</param>
        /// <param name="showDialog"></param>
        /// <returns></returns>
        public bool unzip_byThread(string zipPath, string entryEnctype, bool showDialog)
        {
            try
            {
                // An explicit encoding wins; otherwise the encoding is taken from the archive
                // name.
                if (TorveNix.KjString.notNOZLS(entryEnctype))
                {
                    _entryEnctype = entryEnctype;
                }
                else
                {
                    // ファイル名中に "enc=euc-jp" という文字列がないか？
                    string[] finfo = TorveNix.KjFile.get_fInfStrings(zipPath);
                    TorveNix.KjString fname = new TorveNix.KjString(finfo[1]);
                    bool parsed = false;

                    // The tag is the text after the last '.' of index 1 of get_fInfStrings, the
                    // part later used as the base name. For example, base name "photos.enc=euc-jp"
                    // gives "enc=euc-jp". The "enc=" prefix is matched ignoring case and stripped,
                    // leaving "euc-jp".
                    if (fname.LastDivide(".", null))
                    {
                        fname.useLatter();
                        if (fname.StartsWith_igC("enc="))
                        {
                            fname.substring(4, true);
                            // An empty value, as in "x.enc=", counts as not parsed.
                            if (fname.not_NOZLS)
                            {
                                _entryEnctype = fname.String;
                                parsed = true;
                            }
                        }
                    }

                    // Fallback when there is no dot, no enc= tag or an empty value.
                    if (!parsed)
                        _entryEnctype = "Shift_JIS";
                }

                // The title shows the chosen encoding before the user agrees. Any answer but Yes
                // ends here with false.
                DialogResult ret = MessageBox.Show("zipを展開しますか？",
                    string.Concat("Unzip? (Entry=", _entryEnctype, ")"),
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);

                if (ret != DialogResult.Yes)
                    return false;

                // Listing runs on a worker thread at priority -2. This method returns go()'s
                // result right after starting it, not the outcome of the unzip.
                TorveNix.Threader.X dlg = new TorveNix.Threader.X(goUnzip_th);
                object[] prm = new object[] { zipPath };
                TorveNix.Threader threader = new TorveNix.Threader(dlg, prm);
                threader.priority = -2;
                return threader.go();
            }
            catch { }
            // Reached after any exception, for example from parsing the file name.
            return false;
        }


        private void goUnzip_th(object[] prm)
        {
            string mn = "[goUnzip_th]";
            try
            {
                log(mn + TorveNix.KjString.str_Enter);
                string zipPath = prm[0] as string;
                ElvaToUnzip zip = new ElvaToUnzip(zipPath, _entryEnctype, null, null);
                zip.set_log(_log);
                // unzipEv is registered before do_getContents starts the listing. From here on,
                // the ElvaToUnzip object is reached only through UnzipEventArgs.instance.
                ElvaToUnzip.UnzipEventHandler unzipA = new ElvaToUnzip.UnzipEventHandler(unzipEv);
                zip.addEv_OnUnzip(unzipA);
                zip.do_getContents();
                log(mn + TorveNix.KjString.str_End);
            }
            catch (Exception ex)
            {
                eLog(mn + ex.ToString());
            }
        }



        /// <summary>
        /// Delegate shape for passing the event args through BeginInvoke as one object.
        /// </summary>
        private delegate void DLG_unzipEv(object obj);

        /// <summary>
        /// ElvaToUnzipの一覧取得終了後に呼ばれるイベント
        /// </summary>
        private void unzipEv(object sender, UnzipEventArgs e)
        {
            try
            {
                // Clearing handlers here also removes unzipEv before unzipConfirm_Ev adds
                // unzipEv_2 to this same instance. The extraction's completion therefore reaches
                // only unzipEv_2.
                e.instance.remEv_OnUnzip_ALL(); // 二重起動防止
                object[] prm = new object[] { e };
                DLG_unzipEv dlg = null;
                dlg = new DLG_unzipEv(dlg_unzipEv);
                // BeginInvoke queues dlg_unzipEv and returns at once, so this worker-side handler
                // ends while the dialog opens.
                _form.BeginInvoke(dlg, prm);  // GUIスレッドで以下の処理を行う
            }
            catch (Exception ex)
            {
                eLog("[unzipEv] " + ex.ToString());
            }
        }


        /// <summary>
        /// 一覧を確認して展開先へ進む確認画面を出す
        /// </summary>
        private void dlg_unzipEv(object obj)
        {
            try
            {
                // The cast throws for anything but UnzipEventArgs; the empty catch then ends the
                // method without a dialog.
                UnzipEventArgs e = (UnzipEventArgs)obj;

                // 確認画面を出す

                string msg = "?Zip file \"" + e.zipPath + "\" には "
                    + e.instance.entryCount + "件 のファイルが含まれています。";

                // Encrypted entries add a line here. Their count also decides later whether the
                // input form asks for a password.
                if (e.instance.entryCount_encrypted > 0)
                {
                    msg += "\r\n" + e.instance.entryCount_encrypted + "件の暗号化ファイルが含まれています。";
                }

                string mailFName;
                string[] fileinfo = TorveNix.KjFile.get_fInfStrings(e.zipPath);
                // Without file info no dialog is shown and the whole flow stops here.
                if (fileinfo == null)
                    return;

                // The display name is base name, '.', extension, then the full path in
                // parentheses. The later dialogs build it the same way.
                mailFName = fileinfo[1] + "." + fileinfo[2] + " (" + e.zipPath + ")";

                KjFormClassNs.KjMessageBox dlg = new KjFormClassNs.KjMessageBox(
                    _form.Left + 10,
                    _form.Top + 10,
                    _f1.Colors,
                    "yesno",
                    mailFName,
                    msg,
                    "含まれているファイルの一覧",
                    e.message,
                    "解凍しますか？");

                // This delegate type selects the MessageConfEventArgs overload of unzipConfirm_Ev.
                KjFormClassNs.KjMessageBox.MessageConfEventHandler evConf
                    = new KjFormClassNs.KjMessageBox.MessageConfEventHandler(unzipConfirm_Ev);
                dlg.addEv_OnMessageConf(evConf);

                dlg.TopLevel = true;
                dlg.TopMost = true;
                // UserObject carries the UnzipEventArgs forward; dlg_unzipConfirm reads it back
                // from the confirmation args.
                dlg.UserObject = e;
                dlg.Width = 700;
                dlg.Height = 450;

                // ShowDialog is modal, so this GUI-thread call waits here until the box closes.
                dlg.ShowDialog();

                return;
            }
            catch
            {
            }
        }


        /// <summary>
        /// ダイアログに「展開先」を入力させる
        /// </summary>
        private void unzipConfirm_Ev(object sender, KjFormClassNs.MessageConfEventArgs e)
        {
            try
            {
                // Only Yes continues. The next dialog is started from a new worker thread at
                // priority -2, not inside this handler.
                if (!e.isYes)
                    return;

                TorveNix.Threader.X dlg = new TorveNix.Threader.X(unzipConfirm_th);
                object[] prm = new object[] { e };
                TorveNix.Threader threader = new TorveNix.Threader(dlg, prm);
                threader.priority = -2;
                threader.go();
            }
            catch { }
        }


        private void unzipConfirm_th(object[] prm)
        {
            string mn = "[unzipConfirm_th]";
            try
            {
                log(mn + TorveNix.KjString.str_Enter);
                System.Threading.Thread.Sleep(0);
                // The one-element array holding the confirmation args is passed on unchanged
                // together with dlg_unzipConfirm.
                _f1.execDlg_p1(dlg_unzipConfirm, prm);
                log(mn + TorveNix.KjString.str_End);
            }
            catch (Exception ex)
            {
                eLog(mn + ex.ToString());
            }
        }

        /// <summary>
        /// ユーザに展開先などを指定させるための InputForm
        /// </summary>
        /// <param name="prmx"></param>
        private void dlg_unzipConfirm(object prmx)
        {
            try
            {
                // prmx is the array built in unzipConfirm_Ev. Its element's UserObject is the
                // UnzipEventArgs stored by dlg_unzipEv.
                object[] prm = prmx as object[];
                KjFormClassNs.MessageConfEventArgs e = prm[0] as KjFormClassNs.MessageConfEventArgs;
                UnzipEventArgs ue = e.UserObject as UnzipEventArgs;

                string mailFName;
                string[] fileinfo = TorveNix.KjFile.get_fInfStrings(ue.zipPath);
                mailFName = fileinfo[1] + "." + fileinfo[2] + " (" + ue.zipPath + ")";
                
                // Bit mask for Obligatory: 1 marks field 1 (folder), and 2 is added when the
                // password field exists. The value is therefore 1 or 3.
                int fact = 1;

                // 展開先を聞く画面の出現
                KjFormClassNs.KjInputForm inForm = new KjFormClassNs.KjInputForm(
                    _form.Left + 10,
                    _form.Top + 10,
                    "解凍先のフォルダを指定してください",
                    mailFName,
                    _f1.Colors);

                // Folder choices are four standard folders, an empty entry, and then the saved
                // history moved in after them.
                TorveNix.StringUtil list = new TorveNix.StringUtil(null, 0);
                list.add(TorveNix.KjDir.DesktopDirectory);
                list.add(TorveNix.KjDir.myDocDir);
                list.add(TorveNix.KjDir.myPictures);
                list.add(TorveNix.KjDir.myMusic);
                list.add("");
                TorveNix.StringUtil savedHist = _f1.Reg.getValues(regKey_unzipDialogHistoryDir);
                if (savedHist != null)
                {
                    list.moveFrom(savedHist);
                }

                inForm.set_selectList(1, ref list, "Folder: 展開先のフォルダ", false);
                inForm.set_browseMode(1, 'd', null);
                inForm.P_CheckMode[1] = KjFormClassNs.KjInputForm.CheckFlags.empty_MkdirIfNothing;

                // Password and charset fields (indices 2 and 3) are created only when at least one
                // entry is encrypted.
                if (ue.instance.entryCount_encrypted > 0)
                {
                    TorveNix.StringUtil pssw = new TorveNix.StringUtil(null, 0);
                    pssw.add("");

                    TorveNix.KjString atClip = KjFormClassNs.KjFormCls.getClipboard(null);
                    atClip.Trim(null, TorveNix.KjString.SpCrLfString);
                    // Clipboard text is offered as a password choice only if present and shorter
                    // than 64 characters after trimming spaces and line breaks.
                    if (atClip.isNull == false && atClip.Length < 64)
                    {
                        pssw.add(atClip.String);
                    }

                    TorveNix.StringUtil savedHistP = _f1.Reg.getValues(regKey_unzipDialogHistoryPssw);
                    if (savedHistP != null)
                    {
                        pssw.moveFrom(savedHistP);
                    }

                    inForm.set_selectList(2, ref pssw, "Password: パスワード", false);
                    fact |= 2;

                    // The empty first choice lets the charset be left out, as the field label
                    // says.
                    TorveNix.StringUtil charsets = new TorveNix.StringUtil(null, 0);
                    charsets.add("");
                    charsets.add("Shift_JIS");
                    charsets.add("UTF-8");
                    charsets.add("UTF-16");
                    charsets.add("UTF-16BE");
                    charsets.add("EUC-JP");
                    inForm.set_selectList(3, ref charsets, "Charset: パスワードのエンコード (不要なら省略)", false);
                }

                inForm.Obligatory = fact;

                // This delegate type selects the InputEndEventArgs overload of unzipConfirm_Ev.
                // Select1 to Select3 of its args map to fields 1 to 3 set here.
                KjFormClassNs.KjInputForm.InputEndEventHandler inputEnd
                    = new KjFormClassNs.KjInputForm.InputEndEventHandler(unzipConfirm_Ev);
                inForm.addEv_OnInputEnd(inputEnd);
                inForm.UserObj = ue;
                // Show is modeless, so this returns at once and the rest happens in the input-end
                // handler.
                inForm.Show(_form);
                return;
            }
            catch (Exception ex)
            {
                eLog("[dlg_unzipConfirm] " + ex.ToString());
            }

            return;
        }

        /// <summary>
        /// 「展開先」を入力するイベント
        /// 入力されたら
        /// </summary>
        private void unzipConfirm_Ev(object s, KjFormClassNs.InputEndEventArgs ev)
        {
            try
            {
                // Cancelled input ends the flow with nothing extracted.
                if (ev.result == false)
                    return;

                UnzipEventArgs ue = ev.UserObj as UnzipEventArgs;
                ElvaToUnzip unzip = ue.instance;
                string dir = ev.Select1;

                // Extracting straight into Desktop, Documents, Music or Pictures is redirected to
                // a subfolder named after the archive base name. For example, photos.zip chosen
                // for Desktop goes to Desktop\photos.
                bool isProtected = false;
                if (TorveNix.KjDir.isSameDirDir(dir, TorveNix.KjDir.DesktopDirectory))
                {
                    isProtected = true;
                }
                else if (TorveNix.KjDir.isSameDirDir(dir, TorveNix.KjDir.myDocDir))
                {
                    isProtected = true;
                }
                else if (TorveNix.KjDir.isSameDirDir(dir, TorveNix.KjDir.myMusic))
                {
                    isProtected = true;
                }
                else if (TorveNix.KjDir.isSameDirDir(dir, TorveNix.KjDir.myPictures))
                {
                    isProtected = true;
                }

                if (isProtected)
                {
                    string[] fileinfo = TorveNix.KjFile.get_fInfStrings(ue.zipPath);
                    dir += "\\" + fileinfo[1];

                    // If the subfolder check fails, the user sees an error and nothing is
                    // extracted.
                    if (!TorveNix.KjDir.Exists(dir, true))
                    {
                        MessageBox.Show(_form, "フォルダ「" + dir + "」の指定は正しくありません。");
                        return;
                    }
                }

                // unzipEv_2 is added to the instance whose handlers unzipEv cleared, so this same
                // ElvaToUnzip reports the end of extraction there.
                ElvaToUnzip.UnzipEventHandler unzipB = new ElvaToUnzip.UnzipEventHandler(unzipEv_2);
                unzip.addEv_OnUnzip(unzipB);
                // Select2 and Select3 are the password and charset fields, which exist only for
                // archives with encrypted entries.
                unzip.do_extractALL(dir, ev.Select2, ev.Select3);
                return;
            }
            catch (Exception ex)
            {
                eLog("[unzipConfirm_Ev] " + ex.ToString());
            }
        }

        /// <summary>
        /// 展開終了後に呼ばれる
        /// </summary>
        private void unzipEv_2(object sender, UnzipEventArgs e)
        {
            try
            {
                // Handlers are cleared again before moving to the GUI thread, as in unzipEv.
                e.instance.remEv_OnUnzip_ALL(); // 二重起動防止
                object[] prm = new object[] { e };
                DLG_unzipEv_2 dlg = new DLG_unzipEv_2(dlg_unzipEv_2);
                _form.BeginInvoke(dlg, prm);  // GUIスレッドで以下の処理を行う
            }
            catch (Exception ex)
            {
                eLog("[unzipEv_2]" + ex.ToString());
            }
        }


        private delegate void DLG_unzipEv_2(object obj);

        /// <summary>
        /// 展開した旨を表示する
        /// </summary>
        private void dlg_unzipEv_2(object obj)
        {
            try
            {
                UnzipEventArgs e = (UnzipEventArgs)obj;

                string mailFName;
                string[] fileinfo = TorveNix.KjFile.get_fInfStrings(e.zipPath);

                // 確認画面を出す
                string over = null;

                // Three outcomes: all OK, all failed, or mixed. For example, 5 entries with 3 OK
                // and 2 NG take the mixed branch. With zero entries, 0 equals entryCount_OK, so
                // the success text reports 0 files.
                if (e.instance.entryCount == e.instance.entryCount_OK)
                {
                    over = e.instance.entryCount + "件のファイルを展開しました。(Zip file=\"" + e.zipPath + "\")";

                    // A non-empty password goes to history after full or partial success, never
                    // when every entry failed.
                    if (TorveNix.KjString.notNOZLS(e.instance.Password))
                    {
                        _f1.Reg.setAppend(regKey_unzipDialogHistoryPssw, e.instance.Password, true, 64);
                    }
                }
                else if (e.instance.entryCount == e.instance.entryCount_NG)
                {
                    // A leading '!' marks the failure text and the mixed text.
                    over = "!全て(" + e.instance.entryCount + "件)のファイルの展開に失敗しました。(Zip file=\""
                        + e.zipPath + "\")";
                }
                else
                {
                    over = "!" + e.instance.entryCount + "件のファイルを展開しましたが、"
                        + "うち " + e.instance.entryCount_NG + "件の失敗が含まれます。(Zip file=\""
                        + e.zipPath + "\")";

                    if (TorveNix.KjString.notNOZLS(e.instance.Password))
                    {
                        _f1.Reg.setAppend(regKey_unzipDialogHistoryPssw, e.instance.Password, true, 64);
                    }
                }

                // The target folder is saved to history in all three cases.
                _f1.Reg.setAppend(regKey_unzipDialogHistoryDir, e.instance.UnzipDir, true, 64);

                mailFName = fileinfo[1] + "." + fileinfo[2] + " (" + e.zipPath + ")";

                KjFormClassNs.KjMessageBox dlg = new KjFormClassNs.KjMessageBox(
                    _form.Left + 10,
                    _form.Top + 10,
                    _f1.Colors,
                    "ok",
                    mailFName,
                    over,
                    "展開したファイルの一覧",
                    e.message,
                    "展開しました");

                KjFormClassNs.KjMessageBox.MessageConfEventHandler evConf
                    = new KjFormClassNs.KjMessageBox.MessageConfEventHandler(unzipEnd_Ev);
                dlg.addEv_OnMessageConf(evConf);

                dlg.TopLevel = true;
                dlg.TopMost = true;
                dlg.UserObject = e;
                dlg.Width = 800;
                dlg.Height = 500;
                // The checkbox choice reaches unzipEnd_Ev as MessageConfEventArgs.checkBox1.
                dlg.use_checkBox1("ZIPファイルを削除する", false);
                // Modeless, so the image preview below opens while the result box is still shown.
                dlg.Show(_form);

                ShowImagesOfFolder siof = new ShowImagesOfFolder(_f1, _form, 16);
                siof.show(e.instance.UnzipDir, 10, false);
            }
            catch
            {
            }

            return;
        }


        /// <summary>
        /// 展開した旨の表示終了後に実行される
        /// </summary>
        private void unzipEnd_Ev(object sender, KjFormClassNs.MessageConfEventArgs e)
        {
            try
            {
                UnzipEventArgs ue = e.UserObject as UnzipEventArgs;

                // The folder is kept under "unzip.Dir" only if it exists.
                if (TorveNix.KjDir.Exists(ue.instance.UnzipDir, false))
                {
                    _f1.Reg.setString("unzip.Dir", ue.instance.UnzipDir);
                }

                // The zip is deleted only when OK was chosen and the checkbox value is 1.
                if (e.isOK && e.checkBox1 == 1)
                {
                    TorveNix.KjFile.Delete(ue.zipPath);
                }
            }
            catch { }
        }

        #endregion

    }  // class Form1_unzipDialog

} // namespace
