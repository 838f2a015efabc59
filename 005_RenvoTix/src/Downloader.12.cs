using System;
using System.Windows.Forms;
using TorveNix;
using KjFormClassNs;
using PellaLin;
using KjTcpIp;


namespace RenvoTix
{
    partial class Downloader
    {
        //==============================================================
        // 起動
        //==============================================================
        #region comm_collectImage
        private int comm_collectImageDialog(KjMacro mother, KjString comm)
        {
            // The wait id joins the execution id and the current time, so each dialog started by
            // this command gets its own slot in the input-wait table.
            string LogPrefix = "[comm_collectImageDialog][Id=" + mother.ExecId + "]";
            string kStr;
            string waitId = mother.ExecId + "_" + KjTime.Now.ToString();
            int ivkIdx = -1;
            TripleStr ts = null;
            object objRslt = null;
            KjMacro.varType varTypeRslt = KjMacro.varType.unknown;

            try
            {
                mother.uLog(LogPrefix + KjString.str_Enter);

                // A nonzero return means the arguments or the result variable could not be
                // resolved. That code goes back to the macro engine unchanged, and no result is
                // written.
                int ret = get_hkey_rslt(mother, comm, LogPrefix, out ts, out objRslt, out varTypeRslt);
                if (ret != 0)
                {
                    return ret;
                }

                // When "O:waitId" is given, the wait id is copied into that variable. The macro
                // can then wait on the dialog's result, which arrives after this command has
                // returned.
                if ((kStr = ts.get2ndString_igC("O:waitId")) != null)
                {
                    KjMacro.varType vt = KjMacro.varType.unknown;
                    object objVal = mother.get_varHashkey(kStr, out vt);
                    mother.setValue_fromString(waitId, objVal, vt);
                }


                string  src = null;
                bool    src_isArea = false;
                kStr = ts.get2ndString_igC("src");
                mother.getStringValue(kStr, ref src);
                // A missing or empty src ends the command with return 0. The error text is put in
                // the result variable so the macro can see it, instead of aborting the engine.
                if (KjString.isNOZLS(src))
                {
                    // not defined,
                    kStr = LogPrefix + " ? src=";
                    mother.setValue_fromString(kStr, objRslt, varTypeRslt);
                    mother.uLogError(kStr);
                    return 0;
                }

                // The "src.isFile" flag turns src_isArea on. The existence check below then treats
                // src as a file path.
                if (mother.isFlagged(ts, "src.isFile"))
                {
                    src_isArea = true;
                }

                // The path is checked here, on the macro thread, so a missing file is reported at
                // once and no dialog is queued.
                if (src_isArea && !KjFile.Exists(src, true))
                {
                    kStr = LogPrefix + " File NotFound, src=" + src;
                    mother.setValue_fromString(kStr, objRslt, varTypeRslt);
                    mother.uLogError(kStr);
                    return 0;
                }


                // The dialog receives its arguments as one object array in this fixed order.
                // dlg_collectImageDialog reads them back by the same indexes, so both sides must
                // change together.
                object[] parms;

                parms = new object[4];
                parms[0] = mother;
                parms[1] = waitId;
                parms[2] = src;
                parms[3] = src_isArea;

                // The wait slot is registered before BeginInvoke. Otherwise the dialog could post
                // its result to a waitId that does not exist yet.
                ivkIdx = inpWaitSetStart(waitId);
                DLG_p1 dlg = new DLG_p1(dlg_collectImageDialog);
                Object[] dlgParms = new Object[1];
                dlgParms[0] = parms;
                // BeginInvoke queues the dialog on the form's UI thread and returns at once. This
                // command therefore reports "OK:" before the dialog has done anything.
                _form.BeginInvoke(dlg, dlgParms);

                mother.uLog(LogPrefix + " ivkIdx=" + ivkIdx + ", waitId=" + waitId);

                mother.setValue_fromString("OK:", objRslt, varTypeRslt);
                mother.uLog(LogPrefix + KjString.str_End);
                return 0;
            }
            catch (System.Exception e)
            {
                kStr = LogPrefix + e.ToString();
                // A result is posted to the wait slot only if the slot was created. An exception
                // raised before inpWaitSetStart has no slot to complete.
                if (ivkIdx >= 0)
                {
                    inpWaitSetResult(waitId, KjString.NG_PREFIX + kStr);
                }
                mother.setValue_fromString(KjString.NG_PREFIX + kStr, objRslt, varTypeRslt);
                mother.uLogError(kStr);
            }
            return 0;
        }
        /// <summary>
        /// This runs on the UI thread through BeginInvoke. Its outcome reaches the macro only
        /// through inpWaitSetResult on the waitId it was handed.
        /// </summary>
        private void dlg_collectImageDialog(Object objx)
        {
            const string LogPrefix = "[dlg_collectImageDialog]";
            // waitId starts as "*" so the catch block still has a key to report under if unpacking
            // the arguments fails.
            string waitId = "*";
            try
            {
                log(LogPrefix + KjString.str_Enter);

                Object[] parms = objx as Object[];
                KjMacro mother = parms[0] as KjMacro;
                waitId = parms[1] as string;
                string src = parms[2] as string;
                bool src_isArea = (bool)parms[3];

                Form3_collectImageUrl form = new Form3_collectImageUrl(_f1, _form);
                form.collectImageUrl(src, src_isArea);

                // OK is posted only after collectImageUrl returns, so a waiting macro resumes only
                // once the form call has finished.
                inpWaitSetResult(waitId, KjString.OK_PREFIX);
                log(LogPrefix + KjString.str_End);
            }
            catch (System.Exception e)
            {
                // An exception is logged and also posted as an NG result, so a macro waiting on
                // this id is not left hanging.
                eLog(LogPrefix + e.ToString());
                inpWaitSetResult(waitId, KjString.NG_PREFIX + e.ToString());
            }

        }
        #endregion
        //==============================================================
        // 起動
        //==============================================================
        #region comm_httpDataConvert
        private int comm_httpDataConvert(KjMacro mother, TorveNix.KjString comm, bool decompOnly)
        {
            string LogPrefix = "[comm_httpDataConvert][Id=" + mother.ExecId + "]";
            string kStr;
            TorveNix.TripleStr ts = null;
            object objRslt = null;
            KjMacro.varType varTypeRslt = KjMacro.varType.unknown;

            try
            {
                mother.uLog(LogPrefix + KjString.str_Enter);

                int ret = get_hkey_rslt(mother, comm, LogPrefix, out ts, out objRslt, out varTypeRslt);
                if (ret != 0)
                {
                    return ret;
                }

                byte[]  srcbuf = null;
                string  filename = null;
                // skip is read as a long and cast to int, so values outside the int range wrap
                // around.
                int     skip = (int)((mother.getLongValue(ts, "skip", 0L)));

                // In decompress-only mode, in-memory bytes from src take priority. A file is
                // looked up only when src gives no byte array.
                if (decompOnly)
                {
                    srcbuf = mother.getBytearrayValue(ts, "src");
                    if (srcbuf == null)
                    {
                        filename = mother.get_filenameFullpath(ts, true);
                        if (filename == null)
                        {
                            kStr = KjString.NG_PREFIX + " file \"" + filename + "\" NotFound";
                            mother.uLogError(LogPrefix + kStr);
                            mother.setValue_fromString(kStr, objRslt, varTypeRslt);
                            return 0;
                        }
                    }
                }
                else
                {
                    filename = mother.get_filenameFullpath(ts, true);
                    if (filename == null)
                    {
                        kStr = KjString.NG_PREFIX + " file \"" + filename + "\" NotFound";
                        mother.uLogError(LogPrefix + kStr);
                        mother.setValue_fromString(kStr, objRslt, varTypeRslt);
                        return 0;
                    }
                }

                string  destdir = mother.getStrValue(ts, "dest.Dir");
                // An invalid or missing destination directory falls back to the application's work
                // directory instead of failing.
                if (!KjDir.Exists(destdir, true))
                {
                    destdir = _f1.WorkDir;
                }

                string  destname = mother.getStrValue(ts, "dest.MidName");
                // With no middle name given, the current time is used, so repeated calls still
                // produce distinct output names.
                if (KjString.isNOZLS(destname))
                {
                    destname = KjTime.Now.ToString();
                }

                HttpDataConvert.CompressType cmpType = HttpDataConvert.CompressType.unknown;  
                kStr = mother.getStrValue(ts, "type");
                // Only the first three letters are compared, ignoring case. "deflate", "DEF" and
                // "Deflated" all select Deflate. Any other text leaves the type unknown.
                if (KjString.notNOZLS(kStr))
                {
                    if (kStr.StartsWith("Def", StringComparison.OrdinalIgnoreCase)) 
                    {
                        cmpType = HttpDataConvert.CompressType.Deflate;
                    }
                    else if (kStr.StartsWith("Zli", StringComparison.OrdinalIgnoreCase)) 
                    {
                        cmpType = HttpDataConvert.CompressType.Zlib;
                    }
                    else if (kStr.StartsWith("Gzi", StringComparison.OrdinalIgnoreCase)) 
                    {
                        cmpType = HttpDataConvert.CompressType.Gzip;
                    }
                }


                string destName;
                if (decompOnly)
                {
                    kStr = HttpDataConvert.unGzip(cmpType, srcbuf, filename, skip, destdir, destname, out destName, _log);
                }
                else
                {
                    HttpDataConvert converter = new HttpDataConvert(filename, _f1.WorkDir, _log);
                    // A captured file with no body is rejected before any dechunking or unzipping
                    // is tried.
                    if (converter.getBodyLength() < 1)
                    {
                        kStr = KjString.NG_PREFIX + " Body data empty, " + filename;
                        mother.uLogError(LogPrefix + kStr);
                        mother.setValue_fromString(kStr, objRslt, varTypeRslt);
                        return 0;
                    }
                    kStr = converter.dechunk_and_unzip(destdir, destname, out destName);
                }

                // The output file name is written even when the conversion text reports NG, so the
                // macro may receive a partial or empty name.
                mother.setCommandOutputParam(ts, "O:destfile", destName);

                // The converters report failure in the returned text, not by exception, so the NG
                // prefix is checked here only to log it. The text still goes to the result
                // variable.
                if (kStr.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                {
                    mother.uLogError(LogPrefix + kStr);
                }

                mother.setValue_fromString(kStr, objRslt, varTypeRslt);
                return 0;
            }
            catch (System.Exception e)
            {
                kStr = KjString.NG_PREFIX + e.ToString();
                mother.uLogError(LogPrefix + kStr);
                mother.setValue_fromString(kStr, objRslt, varTypeRslt);
            }

            return 0;
        }
        #endregion

        //==============================================================
        // select Form
        //==============================================================
        #region  comm_selectForm
        private int comm_selectForm(KjMacro mother, TorveNix.KjString comm)
        {
            string LogPrefix = "[comm_selectForm][Id=" + mother.ExecId + "]";
            string kStr;

            string      waitId = mother.ExecId + "_" + KjTime.Now.ToString();
            TorveNix.TripleStr ts = null;
            object      objRslt = null;
            KjMacro.varType varTypeRslt = KjMacro.varType.unknown;

            try
            {
                // (_Id),SelectForm,source,selected,InputDirect.Value,form.width, form.height, message, title

                mother.uLog(LogPrefix + KjString.str_Enter);

                int ret = get_hkey_rslt(mother, comm, LogPrefix, out ts, out objRslt, out varTypeRslt);
                if (ret != 0)
                {
                    return ret;
                }

                if ((kStr = ts.get2ndString_igC("O:waitId")) != null)
                {
                    KjMacro.varType vt = KjMacro.varType.unknown;
                    object objVal = mother.get_varHashkey(kStr, out vt);
                    mother.setValue_fromString(waitId, objVal, vt);
                }

                // get source

                string[]  sarr = null;
                kStr = mother.getStrValue(ts, "source");

                // The source is chosen by a case-insensitive prefix: "ext", "HostAppR" and
                // "WebAppKey" select built-in lists. Any other value reads a table from macro
                // variables.
                if (KjString.StartsWith_igC(kStr, 0, "ext"))
                {
                    sarr = _f1.Colors.plMngr.ExtRel.extensions;
                }
                else if (KjString.StartsWith_igC(kStr, 0, "HostAppR"))
                {
                    sarr = _f1.Colors.plMngr.HstRel.create_selectFormData();
                }
                else if (KjString.StartsWith_igC(kStr, 0, "WebAppKey"))
                {
                    sarr = _f1.Colors.plMngr.AppInf.create_selectFormData();
                }
                else
                {
                    // table.origin

                    kStr = mother.getStrValue(ts, "columns");
                    // The column list must split into exactly three names. Any other count falls
                    // back to "name,key,value".
                    if (KjString.isNOZLS(kStr))
                    {
                        kStr = "name,key,value";
                    }
                    char[] seps = { ',' };
                    string[]    ssa = kStr.Split(seps, 10, StringSplitOptions.None);
                    if (ssa == null || ssa.Length != 3)
                    {
                        ssa = new string[3];
                        ssa[0] = "name";
                        ssa[1] = "key"; 
                        ssa[2] = "value";
                    }
                    
                    sarr = mother.get_stringMatrix(ts, "prefix", "count",
                                                   ssa);
                }

                // A null list, for example when prefix or count is missing, ends the command with
                // an NG result and no dialog.
                if (sarr == null)
                {
                    mother.setValue_fromString(KjString.NG_PREFIX + " ? prefix= -or- count=",
                                               objRslt, varTypeRslt);
                    return 0;
                }
                // ----

                string  msg = mother.getStrValue(ts, "message");
                if (msg == null)
                {
                    msg = "";
                }

                string  title = mother.getStrValue(ts, "title");
                if (title == null)
                {
                    title = "";
                }

                string helpPage = mother.getStrValue(ts, "help");

                // "help" takes priority. "helpPage" is read only when "help" is absent.
                if (helpPage == null)
                    helpPage = mother.getStrValue (ts, "helpPage");

                mother.uLog(LogPrefix + " msg=\"" + msg + "\", title=\"" + title + "\", helpPage=\"" + helpPage + "\"");

                // ----

                string inp = mother.getStrValue(ts, "InputDirect.Value");
                if (inp == null)
                {
                    inp = "";
                }

                // ----
                long lngVal;

                lngVal = mother.getLongValue(ts, "selected", 0L);
                int selInit = (int)lngVal;

                KjMacro.varType varTypeSelected;
                KjMacro.varKind varKindSelected;

                object objSelected = mother.get_varPrefix_and_targetType(ts,
                                        "selected.prefix",
                                        out varTypeSelected,
                                        out varKindSelected,
                                        true);


                // waitSec packs the timeout and the option flags into one int for the dialog. The
                // low 20 bits hold the seconds, up to 1048575, and bits 20 to 24 hold the flags.
                lngVal = mother.getLongValue(ts, "waitSec", 0L);
                int waitSec = (int)lngVal;

                waitSec &= 0x000fffff;
                // The option flags are packed only when the timeout is at least 3 seconds. With a
                // shorter or zero wait, InputDirect, dialog, topmost, toplevel and alone are all
                // ignored.
                if (waitSec >= 3)
                {
                    if (mother.isFlagged(ts, "InputDirect.Enable") == true)
                    {
                        waitSec |= 0x01000000;
                    }

                    if (mother.isFlagged(ts, "dialog") == true)
                    {
                        waitSec |= 0x00800000;
                    }

                    if (mother.isFlagged(ts, "topmost") == true)
                    {
                        waitSec |= 0x00400000;
                    }

                    if (mother.isFlagged(ts, "toplevel") == true)
                    {
                        waitSec |= 0x00200000;
                    }

                    if (mother.isFlagged(ts, "alone") == true)
                    {
                        waitSec |= 0x00100000;
                    }
                }

                // get form size
                UInt32  n = 0;
                lngVal = mother.getLongValue(ts, "form.width", 0L);
                n = (UInt32)(lngVal & 0xffff);
                n <<= 16;
                lngVal = mother.getLongValue(ts, "form.height", 0L);
                n |= (UInt32)(lngVal & 0xffff);

                // The twelve slots are read back by index in dlg_selectForm, so their order must
                // match there.
                object[] dlgParms;
                dlgParms = new object[12];
                dlgParms[0] = waitId;
                dlgParms[1] = sarr;
                dlgParms[2] = msg;
                dlgParms[3] = title;
                dlgParms[4] = waitSec;
                dlgParms[5] = n;
                dlgParms[6] = helpPage;
                dlgParms[7] = selInit;
                dlgParms[8] = objSelected;
                dlgParms[9] = varTypeSelected;
                dlgParms[10] = varKindSelected;
                dlgParms[11] = inp;

                DLG_p1 dlg = new DLG_p1(dlg_selectForm);
                Object[] objs = new Object[1];
                objs[0] = dlgParms;
                // Here the wait slot is created after the arguments are built but still before
                // BeginInvoke, so the dialog's result always has a slot.
                int ivkIdx = inpWaitSetStart(waitId);
                _form.BeginInvoke(dlg, objs);

                log(LogPrefix + " ivkIdx=" + ivkIdx + ", waitId=" + waitId + ", title=" + title);

                mother.setValue_fromString(KjString.OK_PREFIX, objRslt, varTypeRslt);
                log(LogPrefix + KjString.str_End);
            }
            catch (System.Exception e)
            {
                kStr = LogPrefix + e.ToString();
                eLog(kStr);
                // Unlike the image dialog, the NG result is always posted to waitId, even when the
                // exception came before the slot was created.
                inpWaitSetResult(waitId, KjString.NG_PREFIX + kStr);
                mother.setValue_fromString(KjString.NG_PREFIX + kStr, objRslt, varTypeRslt);
            }
            return 0;
        }

        private void dlg_selectForm(Object objx)
        {
            string waitId = "*";
            try
            {
                Object[] objs = objx as Object[];

                waitId = objs[0] as string;

                string[]  sarr = objs[1] as string[];

                string  msg = objs[2] as string;

                string  title = objs[3] as string;

                bool inpEn = false, dialog = false, topmost = false, toplevel = false;
                bool alone = false;
                // The flag bits are taken off first. The mask then leaves only the seconds,
                // mirroring the packing in comm_selectForm.
                int waitSec = (int)objs[4];
                if ((waitSec & 0x01000000) == 0x01000000)
                {
                    inpEn = true;
                }
                if ((waitSec & 0x00800000) == 0x00800000)
                {
                    dialog = true;
                }
                if ((waitSec & 0x00400000) == 0x00400000)
                {
                    topmost = true;
                }
                if ((waitSec & 0x00200000) == 0x00200000)
                {
                    toplevel = true;
                }
                if ((waitSec & 0x00100000) == 0x00100000)
                {
                    alone = true;
                }
                waitSec &= 0x000fffff;


                // The packed size is split back into the high 16 bits for width and the low 16
                // bits for height.
                UInt32  wh = (UInt32)objs[5];
                UInt32  formWidth = wh;
                formWidth >>= 16;
                wh &= 0xffff;
                UInt32  formHeight = wh;

                string helpPage = objs[6] as string;

                int selectedInit = (int)objs[7];

                object  selectedAddrTo = objs[8] as string;
                KjMacro.varType mT = (KjMacro.varType)objs[9];
                KjMacro.varKind kT = (KjMacro.varKind)objs[10];

                StringUtil  ss = new StringUtil((StringUtil)null, 0);
                // The InputDirect value holds several entries separated by ";;".
                ss.split_byString(objs[11] as string, ";;", true, "");

                string[]  inpForms = ss.asStringArray;

                KjSelectForm    f = new KjSelectForm(
                                                this._form.Left + 10,
                                                this._form.Top + 10,
                                                _f1.Colors,
                                                sarr,
                                                selectedInit,
                                                title);
                if (inpEn)
                {
                    f.enableInputDirect(inpForms);
                }

                KjSelectForm.SelectOkEventHandler onOkEvent
                    = new KjSelectForm.SelectOkEventHandler(selectForm_OkEv);
                f.addEv_OnSelectOk(onOkEvent);

                KjSelectForm.SelectNgEventHandler onNgEvent
                        = new KjSelectForm.SelectNgEventHandler(selectForm_NgEv);
                f.addEv_OnSelectNg(onNgEvent);

                if (KjString.notNOZLS(helpPage))
                {
                    f.HelpPage = helpPage;
                }

                if (KjString.notNOZLS(msg))
                {
                    f.OnLoadPopupMessage = msg;
                }

                // This array reaches the OK and NG handlers through UserObject. Index 0 is the
                // wait id, followed by the target, type and kind used to store the choice.
                object[] userObject = new object[4];
                userObject[0] = waitId;
                userObject[1] = selectedAddrTo;
                userObject[2] = mT;
                userObject[3] = kT;

                f.UserObject = userObject;

                // Auto-close takes milliseconds, so 5 seconds becomes 5000. Waits under 3 seconds
                // leave the form without auto-close.
                if (waitSec >= 3)
                {
                    f.autoClose = waitSec * 1000;
                }

                f.FormWidth = (int)formWidth;
                f.FormHeight = (int)formHeight;

                if (toplevel == true)
                {
                    f.TopLevel = true;
                }
                if (topmost == true)
                {
                    f.TopMost = true;
                }
                // ShowDialog blocks this UI callback until the form closes, while Show returns at
                // once. "alone" drops the owner form in both cases.
                if (dialog == true)
                {
                    if (alone)
                    {
                        f.ShowDialog();
                    }
                    else
                    {
                        f.ShowDialog(this._form);
                    }
                }
                else
                {
                    if (alone)
                    {
                        f.Show();
                    }
                    else
                    {
                        f.Show(this._form);
                    }
                }
            }
            catch (System.Exception e)
            {
                inpWaitSetResult(waitId, KjString.NG_PREFIX + e.ToString());
            }
        }

        /// <summary>
        /// A cancel posts "CCL:". selectForm_OkEv checks for that prefix later.
        /// </summary>
        private void selectForm_NgEv(object s, SelectNgEventArgs ev)
        {
            string waitId = "*";
            try
            {
                Object[] objs = ev.UserObject as Object[];

                waitId = objs[0] as string;
                // Any exception here is swallowed, so a failed cancel leaves the wait slot unset.
                inpWaitSetResult(waitId, "CCL:");
            }
            catch
            {
            }
        }

        private void selectForm_OkEv(object s, SelectOkEventArgs ev)
        {
            const string LogPrefix = "[selectForm_OkEv]";
            string waitId = "*";
            try
            {
                Object[] objs = ev.UserObject as Object[];

                waitId = objs[0] as string;

                object objVal = objs[1];
                KjMacro.varType vt = (KjMacro.varType)objs[2];
                KjMacro.varKind vk = (KjMacro.varKind)objs[3];


                int ivk = inpWaitIndex(waitId);
                string  res = inpWaitResult(ivk);
                // If the slot already holds NG or a cancel, no selection is stored. The result is
                // cleared to null and a popup says the macro was stopped.
                if (res.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) ||
                    res.StartsWith("CCL:", StringComparison.Ordinal))
                {
                    // no result
                    inpWaitSetResult(waitId, null);

                    PopupMessage    pu = new PopupMessage(this._form.Left + 10, this._form.Top + 10,
                                                "CANCELED: マクロ「" + _mother.MacroFilenameShort + "」の処理は中断されました。\r\n" + res,
                                                20, _f1.Colors);
                    pu.TopLevel = true;
                    pu.Show(this._form);

                    return;
                }

                // -------------------------
                string[]  tarray = new string[3];
                tarray[0] = "name";
                tarray[1] = "value";
                tarray[2] = "comment";
                long lngVal = 0L;

                // The && chain stops at the first failed store. Any failure posts a bare NG
                // result, even if earlier values were already written.
                if (_mother.set_prefixedValue(vk, objVal, ref lngVal, tarray,
                                              null, vt, ev.listValue) &&

                    _mother.set_prefixedValue(vk, objVal, ref lngVal, tarray,
                                              null, vt, ev.selectedValue) &&

                    _mother.set_prefixedValue(vk, objVal, ref lngVal, tarray,
                                              null, vt, ev.commentValue))
                {
                    // no error
                    inpWaitSetResult(waitId, KjString.OK_PREFIX);
                }
                else
                {
                    // ERROR
                    inpWaitSetResult(waitId, KjString.NG_PREFIX);
                }

            }
            catch (System.Exception e)
            {
                _mother.uLogError(LogPrefix + KjString.NG_PREFIX + e.ToString());
                inpWaitSetResult(waitId, KjString.NG_PREFIX + e.ToString());
            }

        }
        #endregion


        //==============================================================
        // 起動
        //==============================================================
        #region comm_mailLoadList
        private int comm_mailLoadList(KjMacro mother, TorveNix.KjString comm)
        {
            string LogPrefix = "[comm_mailLoadList][Id=" + mother.ExecId + "]";
            string  kStr;
            TorveNix.TripleStr ts = null;
            object objRslt = null;
            KjMacro.varType varTypeRslt = KjMacro.varType.unknown;

            try
            {
                mother.uLog(LogPrefix + KjString.str_Enter);

                int ret = get_hkey_rslt(mother, comm, LogPrefix, out ts, out objRslt, out varTypeRslt);
                if (ret != 0)
                {
                    return ret;
                }

                string  src = mother.getStrValue(ts, "src");
                bool    deletable = mother.isFlagged(ts, "deletable");

                // The string returned from opening the folder goes to the result variable
                // unchanged, whether it reports success or failure.
                kStr = _f1.openMailFolderWrapper(src, deletable);

                mother.setValue_fromString(kStr, objRslt, varTypeRslt);
                return 0;
            }
            catch (System.Exception e)
            {
                mother.uLogError(LogPrefix + e.ToString());
                return 2;
            }
        }
        #endregion
    }
}
