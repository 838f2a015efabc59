/*
 * Runs the content filter menu commands of Form1 by talking to a background service over _f1.Udp:
 * start/stop, learning a page as good or bad, saving the dictionary, and reducing it. Each menu
 * entry passes an action string to conFilter_serviceCheck_th through a Threader. That method
 * checks that the service reports "running", registers the reply handler for the action, and sends
 * a "status" query. The status handler reads reply item 3 ("null", "ena…", "dis…") and opens the
 * dialog for that state through Form1's execDlg helpers. The dialog callbacks send the real
 * command and report its result, while turning the filter fully on or off only rewrites a config
 * line and asks for a service restart.
 */
using TorveNix;
using KjFormClassNs;
using System;
using System.IO;
using System.Windows.Forms;


namespace RenvoTix
{
    public class ContentsFilter
    {
        /// <summary>
        /// Owner form. It supplies Udp, ConfigEditor, Colors, Left/Top for dialog placement, and
        /// the HelpDir, CtrlDir and WorkDir paths used throughout.
        /// </summary>
        private Form1 _f1;
        /// <summary>
        /// Taken from f1.Log in the constructor and may be null; log and eLog check for that before
        /// writing.
        /// </summary>
        private TorveNix.DbgLog _log;

        //---------------------------------------------------
        //ログ関連
        private void log(string str)
        {
            // A null logger turns logging into a no-op, and any exception from wLog is swallowed
            // so logging can never interrupt a command flow.
            if (_log == null) return;
            try
            {
                _log.wLog("[ContentsFilter]" + str);
            }
            catch { }
        }
        /// <summary>
        /// Same as log, but adds a "[!]" marker before the class tag so error lines stand out;
        /// conFilter_saveResultEv uses it for exceptions.
        /// </summary>
        private void eLog(string str)
        {
            if (_log == null) return;
            try
            {
                _log.wLog("[!][ContentsFilter]" + str);
            }
            catch { }
        }
        //---------------------------------------------------

        public ContentsFilter(Form1 f1)
        {
            _f1 = f1;
            // The logger is read once here, so a Log that Form1 replaces later is not picked up by
            // this instance.
            _log = f1.Log;
        }



//------------------------------------------
//-共通  
    
        /// <summary>
        /// Contents Filter 操作系関数を実行する前のサービスチェックを行う
        /// </summary>
        /// <param name="param"></param>
        private void conFilter_serviceCheck_th(object [] param)
        {
            // Shared first step of all five menu commands; param[0] is the action string that
            // chooses which status handler will receive the reply.
            try
            {
                string stat;
                bool isRunning = true;
                // The service counts as up only when the returned state is exactly "running"; a
                // null state or any other text takes the not-running path.
                ElvaToSetup.get_serviceList("PROSERPINE Service", out stat);
                if (stat == null || !stat.Equals("running")) isRunning = false;

                //------------
                if (!isRunning)
                {
                    //起動していない
                    PopupMessage.execBy_DLG(_f1, "!Service部が起動していません",
                                15, PopupMessage.DispMode.prompt, _f1.Colors,
                                "Service部 Help", _f1.HelpDir+"\\serv.html");
                    // Returning here means no handler is registered and no status query is sent,
                    // so nothing more happens for this menu click.
                    return;
                }
                //------------
                //実行する命令
                string act = param[0] as string;
                //---
                //コールバック関数の指定
                RenvoTix_udp.ContentsFilterRespEventHandler dlg = null;
                // Maps the action to its status handler, e.g. "diet" selects
                // conFilter_diet_statusRespEv. An action not in this list leaves dlg null, but the
                // status query below is still sent.
                if (act.Equals("start")) dlg = new RenvoTix_udp.ContentsFilterRespEventHandler(this.menu_conFilter_statusRespEv);
                else if (act.Equals("L:ok")) dlg = new RenvoTix_udp.ContentsFilterRespEventHandler(this.conFilter_learnAsOk_statusRespEv);
                else if (act.Equals("L:ng")) dlg = new RenvoTix_udp.ContentsFilterRespEventHandler(this.conFilter_learnAsNg_statusRespEv);
                else if (act.Equals("save")) dlg = new RenvoTix_udp.ContentsFilterRespEventHandler(this.conFilter_save_statusRespEv);
                else if (act.Equals("diet")) dlg = new RenvoTix_udp.ContentsFilterRespEventHandler(this.conFilter_diet_statusRespEv);
                //---
                //イベントハンドラへ登録
                if (dlg != null)
                {
                    // The handler is registered before the query is sent so it is already in place
                    // when the status reply comes back.
                    _f1.Udp.addEv_OnContentsFilterResp(dlg);
                }
                //---
                //Status照会
                _f1.Udp.sendComm_contentsFilter(new string[] { "status" });
            }
            catch { ;}
        }

//------------------------------------------
//-メニュー Start/Stop

        /// <summary>
        /// メニュー Contents Filter使用開始/停止 の処理
        /// </summary>
        public void menu_conFilter_startStop()
        {
            // Hands the service check and status query to a Threader with the action "start"; the
            // reply lands in menu_conFilter_statusRespEv.
            Threader th = new Threader(
                                    new Threader.X(this.conFilter_serviceCheck_th),
                                    new object[] { "start" });
            th.priority = -2;
            th.go();

        }
        /// <summary>
        /// Acts only on replies whose item 2 is "status". The prefix of item 3 chooses the dialog:
        /// "null" (not configured), "ena" (enabled) or "dis" (disabled); any other value is
        /// ignored.
        /// </summary>
        private void menu_conFilter_statusRespEv(object s,CommandReplyEventArgs e)
        {
            if (!e.Resp.isEquals(2,"status")) return;

            if (e.Resp.isStartsWith(3,"null"))
                _f1.execDlg_p2(new Form1.DLG_p2(this.dlg_conFilterStatusNull_Ev), new object[] { s, e });
            else if (e.Resp.isStartsWith(3, "ena"))
                _f1.execDlg_p2(new Form1.DLG_p2(dlg_conFilterStatusEnable_Ev), new object[] { s, e });
            else if (e.Resp.isStartsWith(3, "dis"))
                _f1.execDlg_p2(new Form1.DLG_p2(this.dlg_conFilterStatusDisable_Ev), new object[] { s, e });
        }
        /// <summary>
        /// Shown when the filter is not configured for use. A Yes in the confirm box reaches
        /// conFilterUse_Ev, which enables it in the config.
        /// </summary>
        private void dlg_conFilterStatusNull_Ev(object s0,object e0)
        {
            try
            {
                KjMessageBox mb = new KjMessageBox(_f1.Left + 10, _f1.Top + 10, _f1.Colors, "YesNo",
                                                    "Use Contents Filter -- PROSERPINE",
                                "Contents Filterは未使用の設定です。使用しますか?\r\n(サービス部の再起動が必要です)",
                                                    null, null, "Use Contents Filter?"
                                                    );
                // The confirm handler is attached before ShowDialog, which blocks until the box
                // closes.
                mb.addEv_OnMessageConf(new KjMessageBox.MessageConfEventHandler(this.conFilterUse_Ev));
                mb.TopLevel = true;
                mb.TopMost = true;
                mb.ShowDialog();
            }
            catch { }
        }
        private void conFilterUse_Ev(object sender, MessageConfEventArgs e)
        {
            try
            {
                // A No answer leaves the configuration untouched.
                if (!e.isYes) return;
                // Writes "true" into ElvaTo.ProxyServer.ContentsFilter; the running service is not
                // told, so the popup asks for a restart.
                _f1.ConfigEditor.replaceOneLine("ElvaTo.ProxyServer.ContentsFilter", "true", true);
                //---
                PopupMessage pMsg = new PopupMessage(_f1.Left, _f1.Top,
"設定を変更しました。コンテンツフィルタを使用するには、サービス部を再起動してください。\r\n(再起動するまで、使用できません)", 20,
_f1.Colors);
                pMsg.TopLevel = true;
                // The popup links to the restart help page because the setting has no effect until
                // the service is restarted.
                pMsg.HelpFile1("[サービス部の再起動]",_f1.HelpDir+"\\serv_restart.html");
                pMsg.Show(_f1);
            }
            catch { }
        }
        /// <summary>
        /// Offers the state changes available while the filter is enabled. The entry text before
        /// the colon is what conFilterStatusEnable_Ev2 matches on.
        /// </summary>
        private void dlg_conFilterStatusEnable_Ev(object s0, object e0)
        {
            try
            {
                //---
                StringUtil list = new StringUtil(null);
                list.add("");
                list.add("Disable: 一時停止");
                list.add("Drop: 一時停止 (辞書は開放します)");
                list.add("Reload: 再読込み (辞書は再構成されます)");
                list.add("OFF: 使用しない");



                KjInputForm inputForm1 
= new KjInputForm(_f1.Left + 10, _f1.Top + 10, "Contents Filterは、「有効」です。状態を変更する場合はセレクタから選択してください。", "Contents Filter: Enable Now", _f1.Colors);
                inputForm1.addEv_OnInputEnd(new KjInputForm.InputEndEventHandler(this.conFilterStatusEnable_Ev2));
                // Field 1 of the input form holds the choice list; the chosen text comes back as
                // ev.Select1.
                inputForm1.set_selectList(1,ref list, "Setting: 設定変更", true);
                inputForm1.ShowDialog(_f1);
            }
            catch { }
        }
        /// <summary>
        /// "Disable:", "Drop:" and "Reload:" become the commands "disable", "drop" and "reload",
        /// e.g. "Drop: 一時停止 …" sends "drop". Any selection without one of those prefixes, such as
        /// "OFF: 使用しない", leaves act null.
        /// </summary>
        private void conFilterStatusEnable_Ev2(object s, InputEndEventArgs ev)
        {
            try
            {
                if (!ev.result) return;
                string act = null;
                if (ev.Select1.StartsWith("Disable:")) act = "disable";
                else if (ev.Select1.StartsWith("Drop:")) act = "drop";
                else if (ev.Select1.StartsWith("Reload:")) act = "reload";

                // A null act turns the filter off in the config line, which only takes effect
                // after a service restart.
                if (act == null)
                {
                    _f1.ConfigEditor.replaceOneLine("ElvaTo.ProxyServer.ContentsFilter", "false", true);
                    //---
                    PopupMessage pMsg = new PopupMessage(_f1.Left, _f1.Top,
        "設定を変更しました。コンテンツフィルタを停止するには、サービス部を再起動してください。\r\n(再起動するまで停止されません)", 20,
        _f1.Colors);
                    pMsg.TopLevel = true;
                    pMsg.HelpFile1("[サービス部の再起動]", _f1.HelpDir + "\\serv_restart.html");
                    pMsg.Show(_f1);
                    return;
                }
                // Runtime changes go straight to the service; conFilter_statusChangeRespEv reports
                // the outcome.
                _f1.Udp.addEv_OnContentsFilterResp(new RenvoTix_udp.ContentsFilterRespEventHandler(this.conFilter_statusChangeRespEv));
                _f1.Udp.sendComm_contentsFilter(new string[] { act });
            }
            catch { }
        }
        /// <summary>
        /// Shared result handler for the enable, disable, drop and reload commands. An "ng" in item
        /// 1 shows item 2 (the command) and item 3 (the error text); otherwise item 2 selects the
        /// success message.
        /// </summary>
        private void conFilter_statusChangeRespEv(object s, CommandReplyEventArgs e)
        {
            if (e.Resp.isEquals(1, "ng"))
            {
                PopupMessage.execBy_DLG(_f1,
"!\"" + e.Resp.get_Item(2) + " Error\r\n" + e.Resp.get_Item(3),
10, PopupMessage.DispMode.prompt, _f1.Colors);
            }
            else if (e.Resp.isEquals(2, "enable"))
            {
                string info = "コンテンツフィルタを「有効」にしました。";
                
                PopupMessage.execBy_DLG(_f1, info, 5, PopupMessage.DispMode.hint, _f1.Colors);
            }
            else if (e.Resp.isEquals(2, "disable") || e.Resp.isEquals(2, "drop"))
            {
                string info ="コンテンツフィルタを「無効」にしました。";
                // Drop and disable share one message, and drop adds a note that the dictionary was
                // released.
                if (e.Resp.isEquals(2, "drop")) info += "(辞書は解放されました)";

                PopupMessage.execBy_DLG(_f1, info, 5, PopupMessage.DispMode.hint, _f1.Colors);
            }
            else if (e.Resp.isEquals(2, "reload"))
            {
                // After a reload the in-memory dictionary matches the file again, so the check on
                // the save menu item is cleared.
                KjFormCls.multiClicker(_f1, _f1.menuItem_contentsFilterSave, "MenuItem:Check.Off", null);

                PopupMessage.execBy_DLG(_f1,
                    "コンテンツフィルタの辞書をファイルから読み込みました。",
                    5,PopupMessage.DispMode.hint,_f1.Colors);
            }
        }
        /// <summary>
        /// Offers the choices available while the filter is temporarily disabled;
        /// conFilterStatusDisable_Ev2 handles the selection.
        /// </summary>
        private void dlg_conFilterStatusDisable_Ev(object s0, object e0)
        {
            try
            {
                //---
                StringUtil list = new StringUtil(null);
                list.add("");
                list.add("Enable: 有効にする(一時停止の解除)");
                list.add("OFF: 使用しない");

                KjInputForm inputForm1
= new KjInputForm(_f1.Left + 10, _f1.Top + 10, "Contents Filterは、「無効」です。状態を変更する場合はセレクタから選択してください。", "Contents Filter: Disable Now", _f1.Colors);
                inputForm1.addEv_OnInputEnd(new KjInputForm.InputEndEventHandler(this.conFilterStatusDisable_Ev2));
                inputForm1.set_selectList(1, ref list, "Setting: 設定変更", true);
                inputForm1.ShowDialog(_f1);
            }
            catch { }
        }
        /// <summary>
        /// "Enable:" sends the "enable" command with the shared result handler; "OFF:" rewrites the
        /// config line. Any other selection does nothing.
        /// </summary>
        private void conFilterStatusDisable_Ev2(object s, InputEndEventArgs ev)
        {
            if (!ev.result) return;
            if (ev.Select1.StartsWith("Enable:"))
            {
                _f1.Udp.addEv_OnContentsFilterResp(new RenvoTix_udp.ContentsFilterRespEventHandler(this.conFilter_statusChangeRespEv));
                _f1.Udp.sendComm_contentsFilter(new string[] { "enable" });
            }
            else if (ev.Select1.StartsWith("OFF:"))
            {
                // The message notes the filter stays paused until restart, since only the config
                // line is changed here.
                _f1.ConfigEditor.replaceOneLine("ElvaTo.ProxyServer.ContentsFilter", "false", true);
                //---
                PopupMessage pMsg = new PopupMessage(_f1.Left, _f1.Top,
    "設定を変更しました。コンテンツフィルタを停止するには、サービス部を再起動してください。\r\n(現在は「一時停止」の状態です)", 20,
    _f1.Colors);
                pMsg.TopLevel = true;
                pMsg.HelpFile1("[サービス部の再起動]", _f1.HelpDir + "\\serv_restart.html");
                pMsg.Show(_f1);
            }
        }

//------------------------------------------
//-メニュー Learn as Ok

        public void menu_conFilter_learnAsOk()
        {
            // The same service check and status query as start/stop, but the action "L:ok" routes
            // the reply to conFilter_learnAsOk_statusRespEv.
            Threader th = new Threader(
                                    new Threader.X(this.conFilter_serviceCheck_th),
                                    new object[] { "L:ok" });
            th.priority = -2;
            th.go();
        }

//------------------------------------------
//-メニュー Learn as Ng

        public void menu_conFilter_learnAsNg()
        {
            // The action "L:ng" routes the status reply to conFilter_learnAsNg_statusRespEv.
            Threader th = new Threader(
                                    new Threader.X(this.conFilter_serviceCheck_th),
                                    new object[] { "L:ng" });
            th.priority = -2;
            th.go();
        }
        /// <summary>
        /// An unconfigured or disabled filter gets the same dialogs as the start/stop menu. Only an
        /// enabled filter opens the learn dialog, with mode "L:ok".
        /// </summary>
        private void conFilter_learnAsOk_statusRespEv(object s, CommandReplyEventArgs e)
        {
            if (!e.Resp.isEquals(2, "status")) return;

            if (e.Resp.isStartsWith(3, "null"))
                _f1.execDlg_p2(new Form1.DLG_p2(this.dlg_conFilterStatusNull_Ev), new object[] { s, e });
            else if (e.Resp.isStartsWith(3, "dis"))
                _f1.execDlg_p2(new Form1.DLG_p2(this.dlg_conFilterStatusDisable_Ev), new object[] { s, e });
            else if (e.Resp.isStartsWith(3, "ena"))
                _f1.execDlg_p1(new Form1.DLG_p1(this.dlg_conFilterLearnUrlInput_Ev), "L:ok");
        }
        /// <summary>
        /// Contents Filterに学習させるURL値を受け取り、learnで呼んで処理させる
        /// </summary>
        /// <param name="modex">安全として学習させる場合は "L:ok" を、
        /// 有害として学習させる場合は"L:ng" をセットする</param>
        private void dlg_conFilterLearnUrlInput_Ev(object modex)
        {
            try
            {
                // Any mode other than "L:ok" keeps the defaults, so the dialog is labelled as
                // learning a bad page and later shows the badContents.jpg background.
                string mode = modex as string;
                string baOk = "Bad";
                string baOk0 = "有害";
                string baOk9 = "☠";
                //---
                if (mode.Equals("L:ok"))
                {
                    baOk = "Good";
                    baOk0 = "無害";
                    baOk9 = "♬";
                }
                //---
                KjInputForm inputForm1 =
        new KjInputForm(_f1.Left + 10, _f1.Top + 10, baOk9+" 指定されたURLのページの内容を「"+baOk0+"」として学習します "+baOk9, 
                                                        baOk9+" Learn Web Page As "+baOk+" "+baOk9, 
                        _f1.Colors);
                inputForm1.Log = _log;
                if (baOk.Equals("Bad"))
                {
                    inputForm1.backGroundImage = _f1.CtrlDir + @"\badContents.jpg";
                }
                //---
                inputForm1.addEv_OnInputEnd(new KjInputForm.InputEndEventHandler(this.conFilterLearnUrlInput_Ev));
                StringUtil allowU = new StringUtil(null);
                //---
                //クリップボードの値があれば、それを優先させる
                KjString clipboard = KjFormCls.getClipboard(null);
                if (clipboard.not_NOZLS)
                {
                    if (clipboard.Length > 1024)
                    {   //1KB
                        clipboard.substring(0,1024,true);
                    }
                    if (clipboard.StartsWith_igC("http://"))
                    {
                        allowU.add(clipboard.String);
                    }
                    else if(clipboard.StartsWith_igC("https://"))
                    {
                        allowU.add(clipboard.String);
                    }
                    else if (clipboard.StartsWith_igC("ttp://"))
                    {
                        allowU.add("h"+clipboard.String);
                    }
                }
                // An empty entry always follows, so the list is never empty even without a
                // clipboard URL.
                allowU.add("");
                inputForm1.set_selectList(1, ref allowU, baOk9+" "+baOk+" URL: "+baOk0+"なページ", false);
                //譲歩
                inputForm1.P_TrimChars[1] = " \t\u3000<>\"'=";
                // Registers an exception on the obligatory check that links field 1 to field 2 and
                // the "SOURCE MODE:" pattern.
                inputForm1.add_obligatoryException(1, 2, "^s:SOURCE MODE:");

                //---
                StringUtil mod = new StringUtil(null);
                mod.add("URL MODE: URLを指定する");
                mod.add("SOURCE MODE: HTMLソースを直接指定する");
                inputForm1.set_selectList(2, ref mod,"Input Mode: ページの指定モード", true);
                // These two actions pair "^i:" and "^i!" on the same "SOURCE MODE:" text with
                // "vis:off" and "vis:on" for field 1, tying the URL field's visibility to the mode
                // selector.
                inputForm1.add_onChageAction(2,"^i:","SOURCE MODE:",1,"vis:off");
                inputForm1.add_onChageAction(2,"^i!","SOURCE MODE:",1,"vis:on");

                // The learning mode travels with the form and comes back as ev.UserStr0 in
                // conFilterLearnUrlInput_Ev.
                inputForm1.UserStr0 = mode;

                inputForm1.Obligatory = 3;
                inputForm1.ShowDialog(_f1);
            }
            catch { }
        }
        /// <summary>
        /// Splits on the mode chosen in field 2. "SOURCE MODE:" opens a Form3 editor for pasted
        /// HTML; any other mode fetches the URL from field 1 through a download macro on a
        /// Threader.
        /// </summary>
        private void conFilterLearnUrlInput_Ev(object s, InputEndEventArgs ev)
        {
            try
            {
                if (!ev.result) return;

                if (ev.Select2.StartsWith("SOURCE MODE:"))
                {
                    string mode = ev.UserStr0;
                    // Stops early when UserStr0 is null or empty, since the learning mode is
                    // needed to build the command later.
                    if (KjString.isNOZLS(mode))
                    {
                        MessageBox.Show(_f1, "Bad 'mode'"); return;
                    }

                    Form3 f3 = new Form3(_f1.Left, _f1.Top, _f1,false, false);
                    f3.set_textEditFile(false, null, null);

                    string baOk0 = "有害";
                    string baOk9 = "☠";
                    //---
                    if (mode.Equals("L:ok"))
                    {
                        baOk0 = "安全";
                        baOk9 = "♬";
                    }
                    f3.set_displayText("", baOk9 + " Input Source: " + baOk0 + "として学習するページのソースコードを設定", false);
                    f3.set_guidanceMessage(baOk9 + " 「" + baOk0 + "」として学習するページの、HTMLソースコードを設定してください",
                                                                                                null, null, null);
                    f3.setDispMode_browserButton(false, false);
                    f3.useCancelButton(false, "O K", "設定完了");
                    //---
                    f3.addEv_OnForm3Close(new Form3.Form3CloseEventHandler(this.conFilterLearn_inputSourceCode_Ev));

                    // Form3 carries the mode to conFilterLearn_inputSourceCode_Ev through UserObj.
                    f3.UserObj =  mode;

                    f3.TopLevel = true;
                    f3.Show(_f1);
                }
                else
                {
                    Threader th = new Threader(new Threader.X(this.conFilterLearnUrlInput_th),
                                                                new object[] { ev });
                    th.priority = -2;
                    th.go();
                }
            }
            catch (Exception ex)
            {
                // Exceptions are shown only while _f1.DebugNow is set; otherwise they are dropped
                // silently.
                if (_f1.DebugNow)
                {
                    MessageBox.Show(_f1, ex.ToString());
                }
            }
        }
        /// <summary>
        /// Writes the edited HTML to a fresh file in WorkDir. It then builds the same three-item
        /// list the download macro returns, [mode, "@", file name], and passes it to the macro end
        /// handler directly.
        /// </summary>
        private void conFilterLearn_inputSourceCode_Ev(object s, Form3CloseEventArgs ev)
        {
            try
            {
                if (ev.isCanceled) return;

                KjLog klog = new KjLog(_f1.WorkDir, "conFilterLearn_inputSourceCode_Ev", 0, "txt");
                klog.writeText_openAfresh(null, true);
                klog.writeText_noCRLF(ev.contents);
                klog.Close();

                //一旦 learnに渡す形式に変え、learnへ
                StringUtil rep = new StringUtil(null);
                rep.add(ev.UserObj as string);
                // "@" fills the URL slot; conFilter_learnResultEv recognises it at reply item 3
                // and reports SOURCE MODE instead of a URL.
                rep.add("@");
                rep.add(klog.FileName);

                // The empty macro name and end code 0 are passed because
                // dlg_dlMacroEndNotice_conFilterLearnUrl reads only the output list.
                dlg_dlMacroEndNotice_conFilterLearnUrl("", rep, 0);
            }
            catch { }
        }
        /// <summary>
        /// ページ取得マクロを使用して、ページのURLを解析する
        /// </summary>
        /// <param name="param"></param>
        private void conFilterLearnUrlInput_th(object[] param)
        {
            try
            {
                
                // param[0] is the InputEndEventArgs from the URL dialog. Its UserStr0 holds the
                // mode and its Select1 holds the URL.
                InputEndEventArgs ev = param[0] as InputEndEventArgs;
                string mode = ev.UserStr0;
                //---
                StringUtil macro_param = new StringUtil(null);
                macro_param.add(mode);
                macro_param.add(ev.Select1);
                macro_param.add("");
                //---
                Downloader dl = new Downloader(macro_param,
                    _f1.CtrlDir + @"\macro\contentsFilterGetPage.txt",
                    _f1.Colors, _f1.PROXY, _log);
                dl.Notice = _f1.DownloadNotice;
                // The end handler is set before exec so the macro's result reaches the learn step.
                dl.mDLG_endNotice = new Downloader.DLG_endNotice(this.dlg_dlMacroEndNotice_conFilterLearnUrl);
                dl.exec(_f1.WorkDir,_f1,_f1);
            }
            catch { }
        }
        /// <summary>
        /// Expects output item 0 to be "L:ok" or "L:ng" (case ignored), item 1 the URL and item 2
        /// the local file. Any other item 0 is shown as a message and nothing is sent; a null list
        /// is ignored.
        /// </summary>
        private void dlg_dlMacroEndNotice_conFilterLearnUrl(string macroFile, StringUtil output, int endCode)
        {
            if (output == null) return;
            //---
            string resp;
            string firstArg="L:ok";
            //---
            if (output.isEquals_igC(0, ref firstArg))
            {
                // The sent mode is normalised to the exact spelling, e.g. "l:OK" from the macro
                // becomes "L:ok".
                resp = "L:ok";
            }
            else
            {
                firstArg = "L:ng";
                if (output.isEquals_igC(0, ref firstArg))
                {
                    resp = "L:ng";
                }
                else
                {
                    PopupMessage.execBy_DLG(_f1, output.get_Item(0),
                        10, PopupMessage.DispMode.hint, _f1.Colors);
                    return;
                }
            }
            //---
            if (!KjFile.Exists(output.get_Item(2),true))
            {
                string err = "File NotFound: "+output.get_Item(2);
                MessageBox.Show(_f1, err, err,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            _f1.Udp.addEv_OnContentsFilterResp(
                new RenvoTix_udp.ContentsFilterRespEventHandler(this.conFilter_learnResultEv));
            // The command is [mode, URL or "@", file]; conFilter_learnResultEv reads the URL back
            // from reply item 3.
            _f1.Udp.sendComm_contentsFilter(new string[] { resp, output.get_Item(1), output.get_Item(2) });
        }
        /// <summary>
        /// Acts only on replies whose item 2 starts with "L:". On "ng" it shows URL (item 3), local
        /// file (item 4) and cause (item 5); on success it checks the save menu item and shows a
        /// short hint.
        /// </summary>
        private void conFilter_learnResultEv(object s, CommandReplyEventArgs e)
        {
            if (!e.Resp.isStartsWith(2, "L:")) return;
            if (e.Resp.isEquals(1, "ng"))
            {
                MessageBox.Show(_f1, "Error\r\nURL: "+e.Resp.get_Item(3)+"\r\nLocal file: \""+e.Resp.get_Item(4)+"\"\r\nCause: "+e.Resp.get_Item(5),
"Learning Error: "+e.Resp.get_Item(3),
MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            //---
            else
            {
                KjFormCls.multiClicker(_f1, _f1.menuItem_contentsFilterSave, "MenuItem:Check.On",null);
                string ok = "OK:";
                if (e.Resp.isEquals(3, "@")) ok += " SOURCE MODE";
                else ok += " URL=" + e.Resp.get_Item(3);

                PopupMessage.execBy_DLG(_f1, ok,6, PopupMessage.DispMode.hint, _f1.Colors);
            }
        }
        /// <summary>
        /// Same routing as conFilter_learnAsOk_statusRespEv, but an enabled filter opens the learn
        /// dialog with mode "L:ng".
        /// </summary>
        private void conFilter_learnAsNg_statusRespEv(object s, CommandReplyEventArgs e)
        {
            if (!e.Resp.isEquals(2, "status")) return;

            if (e.Resp.isStartsWith(3, "null"))
                _f1.execDlg_p2(new Form1.DLG_p2(this.dlg_conFilterStatusNull_Ev), new object[] { s, e });
            else if (e.Resp.isStartsWith(3, "dis"))
                _f1.execDlg_p2(new Form1.DLG_p2(this.dlg_conFilterStatusDisable_Ev), new object[] { s, e });
            else if (e.Resp.isStartsWith(3, "ena"))
                _f1.execDlg_p1(new Form1.DLG_p1(this.dlg_conFilterLearnUrlInput_Ev), "L:ng");
        }

//------------------------------------------
//-メニュー Contetnts Filter 用辞書 の保存

        public void menu_conFilter_save()
        {
            Threader th = new Threader(
                                    new Threader.X(this.conFilter_serviceCheck_th),
                                    new object[] { "save" });
            th.priority = -2;
            th.go();
        }
        /// <summary>
        /// Saving needs a configured filter but works in both enabled and disabled states. The save
        /// command is sent from a second Threader rather than from this reply handler.
        /// </summary>
        private void conFilter_save_statusRespEv(object s, CommandReplyEventArgs e)
        {
            if (!e.Resp.isEquals(2, "status")) return;

            if (e.Resp.isStartsWith(3, "null"))
                _f1.execDlg_p2(new Form1.DLG_p2(this.dlg_conFilterStatusNull_Ev), new object[] { s, e });
            else if (e.Resp.isStartsWith(3, "ena") || e.Resp.isStartsWith(3, "dis"))
            {
                Threader th = new Threader(
                                        new Threader.X(this.conFilter_sendSaveCommnad_th),
                                        new object[] { "save" });
                th.priority = -2;
                th.go();
            }

        }
        /// <summary>
        /// The save result handler is registered before the "save" command is sent.
        /// </summary>
        private void conFilter_sendSaveCommnad_th(object[] param)
        {
            try
            {
                // 命令送信
                _f1.Udp.addEv_OnContentsFilterResp(
                    new RenvoTix_udp.ContentsFilterRespEventHandler(this.conFilter_saveResultEv));

                _f1.Udp.sendComm_contentsFilter(new string[] { "save" });
            }
            catch { }
        }

        /// <summary>
        /// Acts only on replies whose item 2 starts with "save". On "ng", item 3 "needless" means
        /// there was nothing new to save and clears the check; other values are shown as the
        /// failure cause. Success also clears the check and shows item 3.
        /// </summary>
        private void conFilter_saveResultEv(object s, CommandReplyEventArgs e)
        {
            string cNam = "[conFilter_saveResultEv]";
            try
            {
                log(cNam + KjString.str_Enter);
                if (!e.Resp.isStartsWith(2, "save"))
                {
                    log(cNam + " Not save command");
                    return;
                }
                if (e.Resp.isEquals(1, "ng"))
                {
                    // Item 3 is compared exactly, so any other text, including a different case,
                    // is treated as a real save error.
                    if (e.Resp.get_Item(3).Equals("needless"))
                    {
                        KjFormCls.multiClicker(_f1, _f1.menuItem_contentsFilterSave, "MenuItem:Check.Off", null);

                        PopupMessage.execBy_DLG(_f1, "既に保存済みです",
                            5, PopupMessage.DispMode.hint, _f1.Colors);
                    }
                    else
                    {
                        string resp = "Save Error\r\nwordDB_web.txt is not saved, " + e.Resp.get_Item(3);
                        MessageBox.Show(_f1, resp, "File Save Error",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                else
                {
                    KjFormCls.multiClicker(_f1, _f1.menuItem_contentsFilterSave, "MenuItem:Check.Off",null);

                    PopupMessage.execBy_DLG(_f1,
                        "Contents Filterの辞書を保存しました。"
                        + "\r\n" + e.Resp.get_Item(3), 5, PopupMessage.DispMode.hint, _f1.Colors);
                    log(cNam + KjString.str_End);
                }
            }
            catch (Exception ex) { eLog(cNam + ex.ToString()); }
        }

//------------------------------------------
//-メニュー Contetnts Filter 用辞書 の減量

        public void menu_conFilter_diet()
        {
            // The action "diet" routes the status reply to conFilter_diet_statusRespEv.
            Threader th = new Threader(
                                    new Threader.X(this.conFilter_serviceCheck_th),
                                    new object[] { "diet" });
            th.priority = -2;
            th.go();
        }
        /// <summary>
        /// Both enabled and disabled filters open the reduce dialog. The status reply e is passed
        /// in but dlg_conFilterDietInput_Ev does not read it.
        /// </summary>
        private void conFilter_diet_statusRespEv(object s, CommandReplyEventArgs e)
        {
            if (!e.Resp.isEquals(2, "status")) return;

            if (e.Resp.isStartsWith(3, "null"))
                _f1.execDlg_p2(new Form1.DLG_p2(this.dlg_conFilterStatusNull_Ev), new object[] { s, e });
            else if (e.Resp.isStartsWith(3, "ena") || e.Resp.isStartsWith(3, "dis"))
                _f1.execDlg_p1(new Form1.DLG_p1(this.dlg_conFilterDietInput_Ev), e);
        }
        /// <summary>
        /// Asks for the reduction mode, "Replace" or "Create New", and a level on a track bar whose
        /// ends are labelled Standard and MaxReduce(Poor).
        /// </summary>
        private void dlg_conFilterDietInput_Ev(object e0)
        {
            try
            {
                KjInputForm inputForm1
= new KjInputForm(_f1.Left + 10, _f1.Top + 10, "コンテンツフィルタのベイジアン辞書を減量します。", "Reduce the Contents Filter's Bayesian Dictionary", _f1.Colors);
                //---
                StringUtil mode = new StringUtil(null);
                mode.add("Replace: 現在使用中の辞書を減量して更新");
                mode.add("Create New: 現在使用中の辞書とは別に、減量した辞書を作成");
                inputForm1.set_selectList(1,ref mode, "Reducing mode: 減量辞書の作成方法", true);
                //---
                //レベル設定
                inputForm1.useTrackBar(1, 10, 1, "Reducing Level: 減量レベル (推奨値=1)", 1,null);
                inputForm1.MinLabel = "Standard";
                inputForm1.MaxLabel = "MaxReduce(Poor)";
                    
                inputForm1.Log = _log;

                inputForm1.addEv_OnInputEnd(new KjInputForm.InputEndEventHandler(this.conFilterDietInput_Ev));
                inputForm1.ShowDialog(_f1);
            }
            catch { }
        }
        /// <summary>
        /// Sends ["diet", mode, level]. The mode is the selection cut at ':' by useFormer, meant to
        /// be e.g. "Replace", the value conFilter_dietResultEv compares at item 3.
        /// </summary>
        private void conFilterDietInput_Ev(object s, InputEndEventArgs ev)
        {
            try
            {
                if (!ev.result) return;

                KjString mode = new KjString(ev.Select1);
                mode.useFormer(':');
                //---
                _f1.Udp.addEv_OnContentsFilterResp(
                    new RenvoTix_udp.ContentsFilterRespEventHandler(this.conFilter_dietResultEv));

                _f1.Udp.sendComm_contentsFilter(new string[] { "diet", mode.String, ev.trackBarValue.ToString() });
            }
            catch { }
        }
        /// <summary>
        /// Acts only on replies whose item 2 is "diet". Item 3 echoes the mode and item 5 carries
        /// the detail text for both failure and success.
        /// </summary>
        private void conFilter_dietResultEv(object s, CommandReplyEventArgs e)
        {
            if (!e.Resp.isEquals(2, "diet")) return;

            if (e.Resp.isEquals(1, "ng"))
            {
                PopupMessage.execBy_DLG(_f1,
                    "!\"" + e.Resp.get_Item(2) + " Error, "
                    + e.Resp.get_Item(5)
                    + "\r\n(mode=" + e.Resp.get_Item(3) + ")",
10, PopupMessage.DispMode.prompt, _f1.Colors);
            }
            else if (e.Resp.isEquals(3, "Replace"))
            {
                //Replace
                KjFormCls.multiClicker(_f1, _f1.menuItem_contentsFilterSave, "MenuItem:Check.On", null);

                // Replace changes the dictionary in use, which is why the save menu item is
                // checked just before this message.
                PopupMessage.execBy_DLG(_f1,
                    "\"" + e.Resp.get_Item(2) + " Ok, "
                    + e.Resp.get_Item(5)
                    + "\r\n(mode=" + e.Resp.get_Item(3) + ")",
5, PopupMessage.DispMode.hint, _f1.Colors);
            }
            else
            {
                // For any mode other than "Replace", a separate dictionary file is created, so the
                // save check is left as it was.
                PopupMessage.execBy_DLG(_f1,
                    "新しい 『Contents Filter 辞書ファイル』 を作成しました。\r\n"
                    + e.Resp.get_Item(5),
     15, PopupMessage.DispMode.prompt, _f1.Colors);
            }
        }
    }
}
