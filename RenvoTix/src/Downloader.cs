/*
 * Runs one macro file on a background thread and serves the plug-in commands that macro sends
 * back. The constructor builds a KjMacro and hooks macroPlugin into it. exec stores the forms and
 * download directory and starts exec_th, which loads and prepares the macro, registers a job id in
 * the shared Ids table, runs the macro, removes the entry and reports the end code through
 * mDLG_endNotice. The Ids table is also the cancel signal: cancelDownload removes an entry, and a
 * handler that finds no entry for mother.ExecId stops with 3. The return codes in use are 0, 2 and
 * 3, and 3 marks a cancelled job.
 */
using System;
using System.IO;
using System.Collections;
using System.Windows.Forms;
using TorveNix;
using KjTcpIp;
using KjFormClassNs;
using PellaLin;


namespace RenvoTix
{
	internal partial class Downloader
	{
        /// <summary>
        /// Flattens the job table into triples of entry text, id and status. For example, id 5
        /// holding {"a.mac: Started", "Run"} yields "a.mac: Started", "5", "Run". The whole
        /// snapshot is taken under Ids.SyncRoot, and every writer in this class locks the same
        /// object, so no entry can be added or removed while the array is filled. An empty table
        /// returns null, and so does any exception.
        /// </summary>
        public static string[] get_idTableSelector()
		{
            string[] ret = null;
            try
            {
                int ind = 0;
                lock (Ids.SyncRoot)
                {
                    // The size is fixed from Count before iterating. This is safe only because the
                    // lock keeps Count and Keys in step.
                    int sz = Ids.Count * 3;
                    if (sz <= 0)
                    {
                        return null;
                    }
                    ret = new string[sz];
                    foreach (object kobj in Ids.Keys)
                    {
                        // Keys are cast to int. A key of another type throws, and the outer catch
                        // then makes the whole call return null.
                        int k = (int)kobj;
                        string[] sts = null;
                        try
                        {
                            // An entry whose value is not a string[] is skipped, so its three
                            // slots stay null at the end of the array.
                            sts = Ids[k] as string[];
                        }
                        catch { }
                        if (sts != null)
                        {
                            // Slot order per job is text, id, status. A reader of this array must
                            // step through it by 3.
                            ret[ind] = sts[0];
                            ret[ind + 1] = k.ToString();
                            ret[ind + 2] = sts[1];
                            ind += 3;
                        }
                    }
                }
            }
            catch
            {
                return null;
            }

            return ret;
        }

        /// <summary>
        /// Cancels a job only by removing its id from Ids. The running macro is not stopped here.
        /// Instead, each handler that calls read_IdTable for its ExecId gets null and returns 3,
        /// and the next plug-in command then ends the run.
        /// </summary>
        public static string cancelDownload(int id)
        {
            // The OK reply is preset, so id 7 yields "OK:ID=7:". It is replaced by
            // KjString.NG_PREFIX plus the id and exception text only if something throws.
            string ret = "OK:" + "ID=" + id + ":";
            try
            {
                lock (Ids.SyncRoot)
                {
                    try
                    {
                        Ids.Remove(id);
                    }
                    catch (Exception ex)
                    {
                        ret = KjString.NG_PREFIX + "ID=" + id + ":" + ex.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                ret = KjString.NG_PREFIX + "ID=" + id + ":" + ex.ToString();
            }

            return ret;
        }


        /// <summary>
        /// Writes {url, status} for id, replacing any entry already there. A null url only removes
        /// the entry, which is how exec_th clears a finished job. Returns false only after an
        /// exception has been logged.
        /// </summary>
        private bool set_IdTable(int id, string url, string status)
        {
            try
            {
                string[] sts = new string[2];
                sts[0] = url;
                sts[1] = status;
                lock (Ids.SyncRoot)
                {
                    if (Ids.ContainsKey(id))
                    {
                        // Removing before writing means a null url always leaves the id absent,
                        // even if it was present before.
                        Ids.Remove(id);
                    }
                    if (url == null)
                    {
                        return true;
                    }
                    Ids[id] = sts;
                }
                return true;
            }
            catch (Exception ex)
            {
                eLog("[set_IdTable]" + ex.ToString());
            }
            return false;
        }


        /// <summary>
        /// Like set_IdTable, but acts only on an id that is already present. An absent id returns
        /// false without adding anything, so a late status update cannot bring back a job that
        /// cancelDownload removed.
        /// </summary>
        private bool replace_IdTable(int id, string url, string status)
        {
            try
            {
                string[] sts = new string[2];
                sts[0] = url;
                sts[1] = status;
                lock (Ids.SyncRoot)
                {
                    // The presence test and the write happen under one lock. A cancel cannot slip
                    // in between them.
                    if (!Ids.ContainsKey(id))
                    {
                        return false;
                    }
                    Ids.Remove(id);
                    if (url == null)
                    {
                        return true;
                    }
                    Ids[id] = sts;
                }
                return true;
            }
            catch (Exception ex)
            {
                eLog("[replace_IdTable]" + ex.ToString());
            }
            return false;
        }


        /// <summary>
        /// Returns the {url, status} pair for id. It returns null when the id is absent, when its
        /// value is not a string[], or when the lookup throws. Handlers treat null as "cancelled".
        /// </summary>
        private string[] read_IdTable(int id)
        {
            string[] ret = null;
            try
            {
                lock (Ids.SyncRoot)
                {
                    try
                    {
                        ret = Ids[id] as string[];
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                eLog("[read_IdTable]" + ex.ToString());
                return null;
            }
            return ret;
        }


        /// <summary>
        /// Writes to the debug log with a [Downloader] prefix. It does nothing when no log was
        /// passed to the constructor.
        /// </summary>
        void log(string mess)
		{
            if (_log == null)
            {
                return;
            }

            _log.wLog("[Downloader]" + mess);
		}


        /// <summary>
        /// Same as log, but with the [!] marker that flags error lines.
        /// </summary>
        void eLog(string str)
        {
            if (_log == null)
            {
                return;
            }

            _log.wLog("[!][Downloader]" + str);
        }

        /// <summary>
        /// Set by exec before the worker thread starts. comm_launch and comm_popup pass it on to
        /// LappLoc and PopupMessage.
        /// </summary>
        Form _form;
        StringUtil _input;
        string _macro;

        /// <summary>
        /// Used by the cookie and HTTP handlers that macroPlugin dispatches to.
        /// </summary>
        TripleStr _cookie;

        private KjMacro _mac;

        private ColorPack _env;

        private ProxySet _pxy;

        /// <summary>
        /// May be null; log and eLog then write nothing.
        /// </summary>
        private DbgLog _log;

        private string _downloadDir;



        private KjTcpIp.webPageFormParams _fp;

        /// <summary>
        /// Called by exec_th with the macro path, the collected log lines and the end code. The
        /// code is 2 when the file is missing or the macro fails prepare(), and otherwise the value
        /// returned by exec.
        /// </summary>
        public DLG_endNotice mDLG_endNotice;
        public delegate void DLG_endNotice(string lapFormFullname, StringUtil logString, int returnValue);

        /// <summary>
        /// Receives the text of Message: commands when it is set. Otherwise those messages only go
        /// to the macro log.
        /// </summary>
        public MonitoredString Notice;

        private SSSutil _tagFindInfo;

        private MailAnalyze _mail;

        /// <summary>
        /// Set by exec. Message.Main:, FindExecutable and the antiAd cleanup in exec_th all reach
        /// through it.
        /// </summary>
        private Form1 _f1;

        private FileSystemWatcher _fileWatcher;

        private object _fileWatcher_tableId;

        private object _inpWaitLocker = new object();
        private StringUtil _inpWaitId = new StringUtil(null, 0);
        private LongUtil _inpWaitTicks = new LongUtil(null, 0, -1L);
        private StringUtil _inpWaitRslt = new StringUtil(null, 0);


        /// <summary>
        /// Stores the settings and creates the macro engine in env.WorkDir, so env must not be
        /// null. Setting mDLG_pIn routes every plug-in command of the macro back into macroPlugin
        /// on this instance.
        /// </summary>
        public Downloader(StringUtil input, string macro, ColorPack env, ProxySet pxy, DbgLog log)
        {
            _env = env;
            _pxy = pxy;
            _log = log;
            _input = input;
            _macro = macro;

            _mac = new KjMacro(_env.WorkDir, _log);


            _mac.mDLG_pIn = new KjMacro.DLG_plugInComm(this.macroPlugin);

        }

        Hashtable _objTable = new Hashtable();




        /// <summary>
        /// The KjMacro that most recently called macroPlugin. It is overwritten on every command.
        /// </summary>
        KjMacro _mother;




        /// <summary>
        /// Returns at once. The UI references and download directory are stored before the thread
        /// starts because exec_th and its handlers read them. The "" argument is not used by
        /// exec_th.
        /// </summary>
        public void exec(string downloadDir, Form1 f1, Form form)
        {
            _f1 = f1;
            _form = form;
            _downloadDir = downloadDir;

            Threader thr = new Threader(new Threader.X(exec_th), new object[] { "" });
            thr.go();

        }


        /// <summary>
        /// Reply handler subscribed on _f1.Udp. exec_th unsubscribes it and sets it to null once
        /// the run has ended.
        /// </summary>
        RenvoTix_udp.AntiAdRespEventHandler _commAntiAdHdr;
        /// <summary>
        /// Worker body for one run. A missing file or a failed prepare ends with code 2 before any
        /// id is registered, so such runs never appear in the job table or in get_idTableSelector.
        /// </summary>
        private void exec_th(object[] prm)
        {
            string NM = "[exec_th]";

            try
            {
                log(NM + KjString.str_Enter);

                StringUtil stt;

                if (_mac.read_filterFile(_macro, null) == false)
                {
                    stt = new StringUtil(null, 0);
                    stt.add("No file: " + _macro);
                    if (mDLG_endNotice != null)
                    {
                        mDLG_endNotice(_macro, stt, 2);
                    }
                    return;
                }


                if (_mac.prepare() == false)
                {
                    stt = new StringUtil(null, 0);
                    stt.add("Bad Macro: " + _macro);
                    if (mDLG_endNotice != null)
                    {
                        mDLG_endNotice(_macro, stt, 2);
                    }
                    return;
                }


                int id = Id.readAndAdd(1);
                // The entry is created before exec, so the cancel checks in the handlers find it
                // from the first command on. Its text is the macro's short file name plus ":
                // Started".
                set_IdTable(id, _mac.MacroFilenameShort + ": Started", "Run");

               

                // Preset to 2, so a throwing exec is reported with that code.
                int endRet = 2;
                try
                {
                    endRet = _mac.exec(id, _input, out stt);
                }
                catch (Exception exExec)
                {
                    eLog(NM + exExec.ToString());
                    stt = new StringUtil(null, 0);
                    stt.add("Error: " + _macro);
                }

                // The entry is removed once the run ends, whatever the result. If exec throws,
                // the job ends with code 2.
                set_IdTable(id, null, null);

                // The end notice is sent after the entry is removed. By then get_idTableSelector
                // no longer lists the job.
                if (mDLG_endNotice != null)
                {
                    mDLG_endNotice(_macro, stt, endRet);
                }

                // The antiAd reply handler that the job's commands subscribed ends with the job.
                if (_commAntiAdHdr != null)
                {
                    _f1.Udp.remEv_OnAntiAdResp(_commAntiAdHdr);
                    _commAntiAdHdr = null;
                }

                log(NM + KjString.str_End);

            }
            catch (Exception ex)
            {
                // Failures outside the guarded exec call are only logged. If one happens before
                // the end notice, no notice is sent for this run.
                eLog(NM + ex.ToString());
            }
		}





        /// <summary>
        /// Dispatches one plug-in command by case-insensitive prefix and returns the handler's
        /// code. A name that matches nothing is logged and returns 2. Every call first records
        /// mother in _mother.
        /// </summary>
        int macroPlugin(KjMacro mother, string command)
        {
            string NM = "[macroPlugin]";

            _mother = mother;

            KjString comms = new KjString(command);
            // Matching below runs on comms after useLatter(':'). The commands handed to exPlugIn
            // receive the untouched command string instead.
            comms.useLatter(':');

            //URL取得
            if (comms.StartsWith_igC("Http-Get:"))
            {
                return comm_httpGet(mother, comms);
            }
            if (comms.StartsWith_igC("Http-Post:"))
            {
                return comm_httpPost(mother, comms);
            }


            if (comms.StartsWith_igC("HttpHeader.Default:"))
            {
                // Several commands are not handled in this class and go to exPlugIn with the
                // original text.
                return exPlugIn(mother, command);
            }
            if (comms.StartsWith_igC("CreateFormData:"))
            {
                return comm_createFormData(mother, comms);
            }



            //画面にMainメッセージを表示する。
            if (comms.StartsWith_igC("Message.Main:"))
            {
                return comm_message(mother, comms, 1);
            }
            if (comms.StartsWith_igC("Message:"))
            {
                return comm_message(mother, comms, 0);
            }

            //吹き出し表示
            if (comms.StartsWith_igC("Popup:"))
            {
                return comm_popup(mother, comms, 0);
            }
            if (comms.StartsWith_igC("Popup.Wide:"))
            {
                // Popup.Wide passes WidthSpecified|Wide and Popup.WideWidth passes only
                // WidthSpecified. comm_popup ORs either onto Normal.
                return comm_popup(mother, comms, PopupMessage.DispMode.WidthSpecified | PopupMessage.DispMode.Wide);
            }
            if (comms.StartsWith_igC("Popup.WideWidth:"))
            {
                return comm_popup(mother, comms, PopupMessage.DispMode.WidthSpecified);
            }


            //吹き出し表示2
            if (comms.StartsWith_igC("Popup2:"))
            {
                return comm_popup2(mother, comms);
            }


            if (comms.StartsWith_igC("SaveCookie:"))
            {
                return comm_saveCookie(mother, comms);
            }
            if (comms.StartsWith_igC("LoadCookie:"))
            {
                return comm_loadCookie(mother, comms);
            }

            if (comms.StartsWith_igC("FormAnalyser:"))
            {
                return comm_formAnalyser(mother, comms);
            }
            if (comms.StartsWith_igC("FormAnalyser.Delete:"))
            {
                return comm_formAnalyserDelete(mother, comms);
            }
            if (comms.StartsWith_igC("FormAnalyser.Set:"))
            {
                // The four FormAnalyser write commands share one handler, told apart by mode: 0
                // Set, 1 SetSelect, 2 AddTextInput, 3 AddFileInput.
                return comm_formAnalyserSet(mother, comms, 0);
            }
            if (comms.StartsWith_igC("FormAnalyser.SetSelect:"))
            {
                return comm_formAnalyserSet(mother, comms, 1);
            }
            if (comms.StartsWith_igC("FormAnalyser.AddTextInput:"))
            {
                return comm_formAnalyserSet(mother, comms, 2);
            }
            if (comms.StartsWith_igC("FormAnalyser.AddFileInput:"))
            {
                return comm_formAnalyserSet(mother, comms, 3);
            }
            if (comms.StartsWith_igC("FormAnalyser.Get:"))
            {
                return comm_formAnalyserGet(mother, comms);
            }
            if (comms.StartsWith_igC("FormAnalyser.SelectRadio:"))
            {
                return comm_formAnalyserSelectRadio(mother, comms);
            }
            if (comms.StartsWith_igC("FormAnalyser.GetUrlencoded:"))
            {
                return comm_formAnalyserGetUrlencoded(mother, comms);
            }
            if (comms.StartsWith_igC("FormAnalyser.GetMultipartFormData:"))
            {
                return comm_formAnalyserGetMultipartFormData(mother, comms);
            }
            if (comms.StartsWith_igC("FormAnalyser.GetGetMethodUrl:"))
            {
                return comm_formAnalyserGetGetMethodUrl(mother, comms);
            }
            if (comms.StartsWith_igC("FormAnalyser.FindFormByAttribute:"))
            {
                return comm_formAnalyserFindFormByAttribute(mother, comms);
            }


            if (comms.StartsWith_igC("TagFinder:"))
            {
                return comm_tagFindGetIndex(mother, comms);
            }
            if (comms.StartsWith_igC("TagFinder.GetValue:"))
            {
                return comm_tagFindGetValue(mother, comms);
            }


            if (comms.StartsWith_igC("UrlCombine:"))
            {
                return comm_urlCombine(mother, comms);
            }


            if (comms.StartsWith_igC("ReadPassw:"))
            {
                return comm_readPassw(mother, comms);
            }
            if (comms.StartsWith_igC("SetPassw:"))
            {
                return comm_setPassw(mother, comms);
            }
            if (comms.StartsWith_igC("SetPasswDialog:"))
            {
                return comm_setPasswDialog(mother, comms);
            }

            if (comms.StartsWith_igC("ResolveRelativeLink:"))
            {
                return comm_resolveRelativeLink(mother, comms);
            }

            if (comms.StartsWith_igC("ClearHtmlTags:"))
            {
                return comm_clearHtmlTags(mother, comms);
            }


            //クリップボードにテキストを送る
            if (comms.StartsWith_igC("SetClip:"))
            {
                return comm_setClip(mother, comms);
            }

            //クリップボードからテキストを取得する
            if (comms.StartsWith_igC("GetClip:"))
            {
                return comm_getClip(mother, comms);
            }


            if (comms.StartsWith_igC("Reg."))
            {
                // The Reg. group picks a handler mode from the name. Get and Set use 0 for Bool, 1
                // for Int and Long alike, and 2 for Str. Mode 3 is Strings for Get and AppendStr
                // for Set. RemoveKey uses 100 and RemoveKey.StartsWith uses 101. A Reg. name not
                // listed falls through to the unknown-command log.
                if (comms.StartsWith_igC("Reg.GetBool:"))
                {
                    return comm_regGet(mother, comms, 0);
                }
                if (comms.StartsWith_igC("Reg.GetInt:") || comms.StartsWith_igC("Reg.GetLong:"))
                {
                    return comm_regGet(mother, comms, 1);
                }
                if (comms.StartsWith_igC("Reg.GetStr:"))
                {
                    return comm_regGet(mother, comms, 2);
                }
                if (comms.StartsWith_igC("Reg.GetStrings:"))
                {
                    return comm_regGet(mother, comms, 3);
                }

                if (comms.StartsWith_igC("Reg.SetBool:"))
                {
                    return comm_regSet(mother, comms, 0);
                }
                if (comms.StartsWith_igC("Reg.SetInt:") || comms.StartsWith_igC("Reg.SetLong:"))
                {
                    return comm_regSet(mother, comms, 1);
                }
                if (comms.StartsWith_igC("Reg.SetStr:"))
                {
                    return comm_regSet(mother, comms, 2);
                }
                if (comms.StartsWith_igC("Reg.AppendStr:"))
                {
                    return comm_regSet(mother, comms, 3);
                }
                if (comms.StartsWith_igC("Reg.RemoveKey:"))
                {
                    return comm_regSet(mother, comms, 100);
                }

                if (comms.StartsWith_igC("Reg.RemoveKey.StartsWith:"))
                {
                    return comm_regSet(mother, comms, 101);
                }
            }


            //中間データ処理
            if (comms.StartsWith_igC("Temporary.Set:"))
            {
                // Set and Get share one handler, and the bool picks the direction: true stores,
                // false reads.
                return comm_temporaryHashtable(mother, comms, true);
            }
            if (comms.StartsWith_igC("Temporary.Get:"))
            {
                return comm_temporaryHashtable(mother, comms, false);
            }


            //ftpクライアント機能
            if (comms.StartsWith_igC("Ftp.Upload:") || comms.StartsWith_igC("Ftp.Delete:") || comms.StartsWith_igC("Ftp.NLST:"))
            {
                return exPlugIn(mother, command);
            }

            //ftpサーバからのファイル一覧取得処理
            if (comms.StartsWith_igC("Ftp.List:"))
            {
                return comm_ftpList(mother, comms);
            }

            if (comms.StartsWith_igC("ShowRss:"))
            {
                return exPlugIn(mother, command);
            }


            if (comms.StartsWith_igC("HttpDataConvert:"))
            {
                // HttpDataConvert and Decompress share one handler, with true for Decompress.
                return comm_httpDataConvert(mother, comms, false);
            }
            if (comms.StartsWith_igC("Decompress:"))
            {
                return comm_httpDataConvert(mother, comms, true);
            }


            if (comms.StartsWith_igC("Rijn.Decrypt:"))
            {
                return comm_rijnDecrypt(mother, comms);
            }


            //自分のメールアドレスの取得
            if (comms.StartsWith_igC("MyAddress.getInfo:"))
            {
                return comm_myAddressGetInfo(mother, comms);
            }



            //アドレス帳Select
            if (comms.StartsWith_igC("AdBook.getInfo:"))
            {
                return comm_adBookGetInfo(mother, comms);
            }



            if (comms.StartsWith_igC("Zip:"))
            {
                return exPlugIn(mother, command);
            }


            if (comms.StartsWith_igC("UsbCam.Capture:"))
            {
                return comm_usbCamCapture(mother, comms);
            }


            if (comms.StartsWith_igC("Mail.CreateTemplate:"))
            {
                return comm_mailCreateTemplate(mother, comms);
            }

            //メール送信処理
            if (comms.StartsWith_igC("Mail.Send:"))
            {
                return comm_mailSend(mother, comms);
            }

            //受信メール解析
            if (comms.StartsWith_igC("Mail.Analyze:"))
            {
                return exPlugIn(mother, command);
            }


            //SMTPサーバ選択
            if (comms.StartsWith_igC("Mail.SelectSmtpServer:"))
            {
                return comm_selectSmtpServer(mother, comms);
            }


            if (comms.StartsWith_igC("Mail.LoadList:"))
            {
                return comm_mailLoadList(mother, comms);
            }


            if (comms.StartsWith_igC("GetDir:"))
            {
                return comm_getViewDir(mother, comms);
            }



            if (comms.StartsWith_igC("launch:"))
            {
                return comm_launch(mother, comms);
            }

            if (comms.StartsWith_igC("WshShell.Run.NoWait:"))
            {
                return command_wshShellRun_noWait(mother, comms);
            }

            if (comms.StartsWith_igC("GoogleImage:"))
            {
                return comm_googleImage(mother, comms);
            }

            //カスタムサーチ
            if (comms.StartsWith_igC("CustomSearch.Exec:"))
            {
                return comm_customSearchExec(mother, comms);
            }


            if (comms.StartsWith_igC("CollectImageDialog:"))
            {
                return comm_collectImageDialog(mother, comms);
            }


            if (comms.StartsWith_igC("ExecDownloadMacro:"))
            {
                return comm_execDownloadMacro(mother, comms);
            }



            if (comms.StartsWith_igC("ExecDownloadMacroDialog:"))
            {
                return comm_execDownloadMacroDialog(mother, comms);
            }



            if (comms.StartsWith_igC("JpegCapsule:"))
            {
                return comm_jpegCapsule(mother, comms);
            }


            if (comms.StartsWith_igC("MailaddressJpeg:"))
            {
                return comm_mailaddressJpeg(mother, comms);
            }


            if (comms.StartsWith_igC("MailaddressJpeg.getDestInf:"))
            {
                return comm_mailaddressJpeg_getDestInf(mother, comms);
            }


            if (comms.StartsWith_igC("JScriptEvaluate:"))
            {
                return comm_JScriptEvaluate(mother, comms);
            }

            if (comms.StartsWith_igC("FindExecutable:"))
            {
                return comm_FindExecutable(mother, comms);
            }


            if (comms.StartsWith_igC("TextForm:"))
            {
                return comm_textForm(mother, comms);
            }

            //入力ダイアログ
            if (comms.StartsWith_igC("InputForm:"))
            {
                return comm_inputForm(mother, comms);
            }

            //SelectForm,Dialog
            if (comms.StartsWith_igC("SelectForm:"))
            {
                return exPlugIn(mother, command);
            }


            if (comms.StartsWith_igC("MessageBox:"))
            {
                return comm_kjMessageBox(mother, comms);
            }


            if (comms.StartsWith_igC("InputForm.Wait:"))
            {
                return comm_inputFormWait(mother, comms);
            }


            if (comms.StartsWith_igC("Html.convMetaToString:"))
            {
                return comm_html_convMetaToString(mother, comms);
            }

            if (comms.StartsWith_igC("Html.GetEncTypeString:"))
            {
                return comm_html_getEncTypeString(mother, comms);
            }

            if (comms.StartsWith_igC("DeleteElement.NonNested:"))
            {
                // The flag is false for DeleteElement.NonNested and true for DeleteElement.Single.
                return comm_deleteElement(mother, comms, false);
            }

            if (comms.StartsWith_igC("DeleteElement.Single:"))
            {
                return comm_deleteElement(mother, comms, true);
            }




            
            if (comms.StartsWith_igC("Img.savePartial:"))
            {
                return comm_img_savePartial(mother, comms);
            }
            

            if (comms.StartsWith_igC("Img.FontSelect:"))
            {
                return comm_imgFontSelect(mother, comms);
            }
            if (comms.StartsWith_igC("Img.Write:"))
            {
                return comm_imgWrite(mother, comms);
            }
            if (comms.StartsWith_igC("Img.GetObject:"))
            {
                return comm_imgGetObject(mother, comms);
            }

            if (comms.StartsWith_igC("Img.GetTransparentGif:"))
            {
                return comm_imgGetTransparentGif(mother, comms);
            }
            
            if (comms.StartsWith_igC("Img.Draw:"))
            {
                return comm_imgDraw(mother, comms);
            }
            if (comms.StartsWith_igC("Img.Connect.H:"))
            {
                // true joins images horizontally (Connect.H) and false joins them vertically
                // (Connect.V).
                return comm_imgConnect(mother, comms, true);
            }
            if (comms.StartsWith_igC("Img.Connect.V:"))
            {
                return comm_imgConnect(mother, comms, false);
            }

            if (comms.StartsWith_igC("Img.Info:"))
            {
                return comm_imgInfo(mother, comms);
            }




            if (comms.StartsWith_igC("AntiAd:"))
            {
                return comm_antiAd(mother, comms);
            }




            //データセット

            if (comms.StartsWith_igC("DataSet.LoadTable"))
            {
                // The DataSet prefixes have no colon, so "DataSet.LoadTable" also starts with
                // "DataSet.Load". The Table checks must stay above Load and Save, or table
                // commands would reach comm_dataSet_saveLoad.
                return comm_dataSet_tableLoad(mother, comms);
            }

            if (comms.StartsWith_igC("DataSet.SaveTable"))
            {
                return comm_dataSet_tableSave(mother, comms);
            }

            if (comms.StartsWith_igC("DataSet.Load"))
            {
                return comm_dataSet_saveLoad(mother, comms, false);
            }
            if (comms.StartsWith_igC("DataSet.Save"))
            {
                // The bool passed to comm_dataSet_saveLoad is true for Save and false for Load.
                return comm_dataSet_saveLoad(mother, comms, true);
            }

            if (comms.StartsWith_igC("DataSet.Set"))
            {
                return comm_dataSet_setData(mother, comms);
            }


            if (comms.StartsWith_igC("DataSet.Show"))
            {
                return comm_dataSet_show(mother, comms);
            }


            if (comms.StartsWith_igC("DataSet.Create"))
            {
                return comm_dataSet_create(mother, comms);
            }




            if (comms.StartsWith_igC("FileSystemWatcher:"))
            {
                return exPlugIn(mother, command);
            }



            if (comms.StartsWith_igC("IsIpv4AddressNumeric:"))
            {
                return exPlugIn(mother, command);
            }



            // Only names that matched none of the prefixes above reach this line.
            mother.uLogError(NM + " Unknown command; " + comms.String);
            return 2;
        }




        string _ferrari = "☯☸☫☬♋☬";



        /// <summary>
        /// Shared argument parser. It returns 3 when the job was cancelled, and 2 when the text
        /// after ':' cannot be parsed into tStr. Otherwise it looks up the output variable named by
        /// O:result, falling back to O:rslt when the first key is absent or does not resolve. It
        /// returns 0 even when neither names a variable, leaving hkey_rslt null, so callers must
        /// test it.
        /// </summary>
        private int get_hkey_rslt(KjMacro mother, KjString comm, string logKey, out TripleStr tStr, out object hkey_rslt, out KjMacro.varType rslt_vType)
        {
            tStr = null;
            hkey_rslt = null;
            rslt_vType = KjMacro.varType.Unspecified;

            try
            {

                if (read_IdTable(mother.ExecId) == null)
                {
                    mother.uLogError(logKey + " Canceled. ExecId=" + mother.ExecId);
                    return 3;
                }


                if (comm != null)
                {
                    // tStr stays null when useLatter fails, and that leads to the return of 2
                    // below.
                    if (comm.useLatter(':'))
                    {
                        tStr = comm.get_elementValue_bsEsc(true);
                    }
                }


                if (tStr == null)
                {
                    mother.uLogError(logKey + " ? " + comm.String);
                    return 2;
                }

                string rslt_key;

                if ((rslt_key = tStr.get2ndString_igC("O:result")) != null)
                {
                    hkey_rslt = mother.get_varHashkey(rslt_key, out rslt_vType);
                }

                // O:rslt is consulted only when O:result gave no hashkey. If both are present and
                // O:result resolves, O:rslt is ignored.
                if (hkey_rslt == null)
                {
                    if ((rslt_key = tStr.get2ndString_igC("O:rslt")) != null)
                    {
                        hkey_rslt = mother.get_varHashkey(rslt_key, out rslt_vType);
                    }
                }

                // rslt_vType holds whatever type the successful lookup reported, and stays
                // Unspecified when there was none.
                return 0;

            }
            catch (Exception ex)
            {
                if (mother != null)
                {
                    mother.uLogError(logKey + ex.ToString());
                }
            }
            return 2;
        }



        /// <summary>
        /// Mode 0 sets Notice when it is attached, and mode 1 adds the text to _f1.Henrietta
        /// through add_wM. Any other mode only writes the text to the macro log. There is no try
        /// block, so exceptions leave this method; otherwise it returns 0 after the cancel check.
        /// </summary>
        private int comm_message(KjMacro mother, KjString comm, int mode)
        {
            string NM = "[comm_message][Id=" + mother.ExecId + "]";

            if (read_IdTable(mother.ExecId) == null)
            {
                mother.uLogError(NM + " Canceled. ExecId=" + mother.ExecId);
                return 3;
            }

            comm.useLatter(':');
            string message = mother.convToPlaneStr(comm.String, false);
            mother.uLog(NM + message);

            if (mode == 0)
            {
                if (Notice != null)
                {
                    Notice.Value = message;
                }
            }
            else if (mode == 1)
            {
                _f1.Henrietta.add_wM(message);
            }

            return 0;
        }



        /// <summary>
        /// Opens a file or program. It returns 3 when the job is cancelled and 0 in every other
        /// case, caught exceptions included.
        /// </summary>
        private int comm_launch(KjMacro mother, KjString comm)
        {
            string NM = "[comm_launch][Id=" + mother.ExecId + "]";

            try
            {
                log(NM + KjString.str_Enter);

                if (read_IdTable(mother.ExecId) == null)
                {
                    mother.uLogError(NM + " Canceled. ExecId=" + mother.ExecId);
                    return 3;
                }

                comm.useLatter(':');
                string path = mother.convToPlaneStr(comm.String, false);
                // The keyword-expanded form is used only when it names an existing file. Otherwise
                // the text is launched as written.
                string converted = KjLog.convert_Keywords(path);
                if (KjFile.Exists(converted, false))
                {
                    path = converted;
                }

                // LappLoc.launch is tried first. Only when it returns false is the path started
                // through KjGoProcess.goWithVerb.
                if (LappLoc.launch(_env, path, false, _f1, _form))
                {
                    return 0;
                }

                KjGoProcess proc = new KjGoProcess();
                proc.goWithVerb(path, null);
                return 0;
            }
            catch
            {
            }
            return 0;
        }



        /// <summary>
        /// Starts a command line through the WSH Run method without waiting for it to finish. It
        /// does not consult the job table, so it also runs for a cancelled ExecId. It returns 0
        /// even when Run throws, after logging the exception.
        /// </summary>
        private int command_wshShellRun_noWait(KjMacro mother, KjString comm)
        {
            string NM = "[command_wshShellRun_noWait][Id=" + mother.ExecId + "]";

            try
            {
                mother.uLog(NM + KjString.str_Enter);

                comm.useLatter(':');
                string command = mother.convToPlaneStr(comm.String, false);
                mother.uLog(NM + " command=" + command);

                IWshRuntimeLibrary.WshShell shell = new IWshRuntimeLibrary.WshShellClass();
                // In WSH Run, style 1 activates and shows the window at normal size, and
                // waitOnReturn false makes Run return as soon as the process starts.
                object windowStyle = 1;
                object waitOnReturn = false;
                shell.Run(command, ref windowStyle, ref waitOnReturn);

                mother.uLog(NM + KjString.str_End);
                return 0;
            }
            catch (Exception ex)
            {
                mother.uLogError(NM + ex.ToString());
            }
            return 0;
        }



        /// <summary>
        /// Finds the program for a file and stores its path in the variable named by O:exe, which
        /// must resolve or the command returns 2. With the Local flag, the path and arguments come
        /// from _f1.Colors.plMngr.ExtRel using the key value, and the arguments go to O:arg.
        /// Without the flag, the file's system association is used.
        /// </summary>
        private int comm_FindExecutable(KjMacro mother, KjString comm)
        {
            string NM = "[comm_FindExecutable][Id=" + mother.ExecId + "]";

            try
            {
                log(NM + KjString.str_Enter);

                if (read_IdTable(mother.ExecId) == null)
                {
                    mother.uLogError(NM + " Canceled. ExecId=" + mother.ExecId);
                    return 3;
                }

                TripleStr tStr = null;
                if (comm != null && comm.useLatter(':'))
                {
                    tStr = comm.get_elementValue_bsEsc(true);
                }

                if (tStr == null)
                {
                    mother.uLogError(NM + " ? " + comm.String);
                    return 2;
                }

                // O:exe is required. A missing key or an unknown variable both end at the return
                // of 2 below.
                string exeKey = tStr.get2ndString_igC("O:exe");
                KjMacro.varType exeType;
                object exeHashkey = mother.get_varHashkey(exeKey, out exeType);
                if (exeHashkey == null)
                {
                    mother.uLogError(NM + " ? O:exe= , " + comm.String);
                    return 2;
                }

                string filePath = mother.get_filenameFullpath(tStr, true);
                mother.uLog(NM + " file=" + filePath + ", comm=" + comm.String);

                if (mother.isFlagged(tStr, "Local"))
                {
                    string key = mother.getStrValue(tStr, "key");
                    string arg;
                    string exePath = _f1.Colors.plMngr.ExtRel.getApplicationPath(filePath, key, out arg);
                    // When no associated program exists, the bundled ElvaToFlv.exe is used for
                    // file types it supports, with the path quoted as its argument. For any other
                    // type, an empty string is stored rather than an error.
                    if (!KjFile.Exists(exePath, true))
                    {
                        if (LappLoc.isSupported_byElvaToFlv(filePath))
                        {
                            exePath = Application.StartupPath + "\\ElvaToFlv.exe";
                            arg = "\"" + filePath + "\"";
                        }
                        else
                        {
                            exePath = "";
                        }
                    }

                    mother.setValue_fromString(exePath, exeHashkey, exeType);
                    // A null arg is stored as an empty string, so O:arg is always written in the
                    // Local case.
                    if (arg == null)
                    {
                        arg = "";
                    }
                    mother.setValue_fromString(tStr, "O:arg", arg);
                }
                else
                {
                    // findExecutable's result may itself be a shortcut, which is resolved below.
                    KjString exe = new KjString(ExtRelations.findExecutable(filePath));
                    if (exe.EndsWith_igC(".lnk"))
                    {
                        IWshRuntimeLibrary.WshShell shell = new IWshRuntimeLibrary.WshShellClass();
                        // CreateShortcut on an existing .lnk path loads that link. TargetPath then
                        // gives its target, which replaces the .lnk path only if that file exists.
                        IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(exe.String);
                        string target = shortcut.TargetPath;
                        if (KjFile.Exists(target, false))
                        {
                            exe.String = target;
                        }
                    }

                    // This is the only branch where a failed store returns 2. The Local branch
                    // ignores the setValue result.
                    if (!mother.setValue_fromString(exe.String, exeHashkey, exeType))
                    {
                        mother.uLogError(NM + " ? setStringValue(), O:exe=" + exeKey);
                        return 2;
                    }
                }

                return 0;
            }
            catch (Exception ex)
            {
                mother.uLogError(NM + ex.ToString());
            }
            return 2;
        }



        /// <summary>
        /// Shows a popup for 30 seconds unless the text begins with an option block. A cancelled
        /// job is logged with eLog and returns 3. Every other path returns 0, exceptions included.
        /// </summary>
        private int comm_popup(KjMacro mother, KjString comm, PopupMessage.DispMode optionalFlags)
        {
            string NM = "[comm_popup][Id=" + mother.ExecId + "]";

            try
            {
                log(NM + KjString.str_Enter);

                if (read_IdTable(mother.ExecId) == null)
                {
                    eLog(NM + " Canceled. ExecId=" + mother.ExecId);
                    return 3;
                }

                int seconds = 30;
                comm.useLatter(':');
                string message = mother.convToPlaneStr(comm.String, false);

                // The option block is read only from text of 4 or more characters that starts with
                // '#'. For example, "#5;Hi" becomes "5;Hi", which splits into "5" for seconds and
                // "Hi" for the message. Without a ';' the text is shown unchanged, '#' included.
                if (message.Length >= 4 && message[0] == '#')
                {
                    KjString opt = new KjString(message.Substring(1));
                    if (opt.Divide(";", ""))
                    {
                        message = opt.DivLatter;
                        opt.useFormer();
                        opt.convertToInt32_hyper(ref seconds);
                    }
                }

                // optionalFlags is 0 for Popup:, WidthSpecified|Wide for Popup.Wide:, and
                // WidthSpecified for Popup.WideWidth:. Each is ORed onto Normal here.
                PopupMessage.DispMode dispMode = PopupMessage.DispMode.Normal | optionalFlags;
                PopupMessage.execBy_DLG(_form, message, seconds, dispMode, _env);

                log(NM + KjString.str_End);
            }
            catch (Exception ex)
            {
                eLog(NM + ex.ToString());
            }
            return 0;
        }

    }
}
