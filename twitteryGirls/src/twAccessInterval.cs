/*
 * Lets the user choose intervals, per account, for fetching the timeline and direct messages. A
 * list of registered accounts feeds a multi-select dialog. Its OK event starts a worker thread
 * that takes the selected accounts one at a time. For each account the worker opens a non-modal
 * input form and polls the shared editDialogNow flag until the form's end handler, or an error,
 * clears it. Only then does it push the account's intervals into the timers and show a
 * confirmation popup, so accounts are always edited strictly in sequence.
 */
using System;


using Microsoft.Win32;
using System.Threading;
using System.Xml.Serialization;
using System.Windows.Forms;//MessageBoxを表示するために必要

using TorveNix;
using KjFormClassNs;

namespace twitteryGirls
{
    public class twAccessInterval
    {
        /// <summary>
        /// Owner form: supplies the account list, screen position, Env and the log, and is the
        /// parent of every dialog opened here.
        /// </summary>
        twGirlsForm _f1;
        /// <summary>
        /// May be null, in which case log and eLog discard their messages.
        /// </summary>
        private DbgLog _log = null;
        public DbgLog Log
        {
            get { return _log; }
        }

        private void log(string mess)
        {
            if ((_log == null))
                return;
            _log.wLog("[ChangeAccessInterval]" + mess);
        }

        private void eLog(string str)
        {
            if ((_log == null))
                return;
            _log.wLog("[!][ChangeAccessInterval]" + str);
        }

        /// <summary>
        /// Handshake between the worker thread and the edit form. The worker sets it before opening
        /// each form. dlg_editIntervalEv clears it on OK, cancel or exception, and dlg_editInterval
        /// clears it if the form cannot be built.
        /// </summary>
        TorveNix.MonitoredInt editDialogNow = new TorveNix.MonitoredInt(false);
        private readonly object editWorkerLock = new object();

        public twAccessInterval(twGirlsForm f1)
        {
            _f1 = f1;
            _log = f1.Log;
        }

        /// <summary>
        /// Returns three strings per account, in fixed order: a display line, a packed value and a
        /// description line. Two accounts give six entries. When there are no accounts, or on an
        /// exception, it returns null and fills error.
        /// </summary>
        private string[] changeIntervalDialog_netaGet(out string error)
        {
            string methodName = "[changeIntervalDialog_netaGet]"; error = null;
            try
            {
                log(methodName + KjString.str_Enter);
                StringUtil sul = _f1.MyAccounts.get_MyLongnameList();
                if (sul == null || sul.Length < 1)
                {
                    error = "アカウントの登録がありません";
                    return null;
                }
                string[] selectors = new string[sul.Length * 3]; int ptr = 0;
                string w;
                while ((w = sul.getTop(true)) != null)
                {
                    AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(w, false);
                    selectors[ptr] = w.PadRight(40) + "　(TL=" + ac.Interval_TL + "[秒] DM=" + ac.Interval_DM + "[秒])"; ptr++; // 1 line
                    // This packed string (name, TL seconds, DM seconds) is what comes back through
                    // selectedValue; the worker unpacks it and looks the account up by element 0.
                    selectors[ptr] = KjString.yinyangPack(w/*0*/, ac.Interval_TL.ToString()/*1*/, ac.Interval_DM.ToString()/*2*/); ptr++;//-- isValue
                    selectors[ptr] = w + "　　　" + ac.Interval_TL + "[秒]間隔でTL(Timeline)を取得しています。"; ptr++; // 1 line
                }
                log(methodName + KjString.str_End);
                return selectors;
            }
            catch (Exception ex)
            {
                error = methodName + ex.ToString();
                return null;
            }
        }

        /// <summary>
        /// Entry point. It shows the error in a popup when no list can be built; otherwise it opens
        /// the select form modally, with changeIntervalDialogEv as its OK handler.
        /// </summary>
        public void changeIntervalDialog()
        {
            string methodName = "[changeIntervalDialog]";
            try
            {
                log(methodName + KjString.str_Enter);
                if (twGirlsForm.DebugNow)
                    MessageBox.Show(methodName + KjString.str_Enter);
                string err;
                string[] sel = changeIntervalDialog_netaGet(out err);
                if (sel == null)
                {
                    PopupMessage f = new PopupMessage(_f1.Left + 10, _f1.Top + 10, err, 15, _f1.Env);
                    f.Show(_f1);
                    return;
                }

                //-- (1)
                if (twGirlsForm.DebugNow)
                    log(methodName + " new KjSelectForm(...");
                KjSelectForm f2 = new KjSelectForm(_f1.Left + 10, _f1.Top + 10, _f1.Env, sel, 0, "アクセスタイミングを変更するアカウントを選択してください: Select Accounts (Change Interval)");
                KjSelectForm.SelectOkEventHandler ev = new KjSelectForm.SelectOkEventHandler(changeIntervalDialogEv);
                f2.addEv_OnSelectOk(ev);
                f2.TopLevel = true;
                f2.MultiSelect = true;
                f2.FormWidth = 800;
                f2.hideDisplay_value();

                //-- (2)
                if (twGirlsForm.DebugNow)
                    log(methodName + " KjSelectForm ShowDialog直前");
                // ShowDialog blocks until the select form closes, so the lock on _f1 is held for
                // the whole time the form is open.
                lock (_f1)
                {
                    f2.ShowDialog(_f1);
                }
                if (twGirlsForm.DebugNow)
                    log(methodName + " KjSelectForm ShowDialog直後");

                log(methodName + KjString.str_End);
            }
            catch (Exception ex)
            {
                eLog(methodName + ex.ToString());
                if (twGirlsForm.DebugNow)
                    MessageBox.Show(methodName + ex.ToString());
            }
        }

        /// <summary>
        /// アカウントタイムライン取得間隔変更の「選択結果」イベント受領メソッド
        /// </summary>
        /// <param name="s"></param>
        /// <param name="ev"></param>
        private void changeIntervalDialogEv(object s, SelectOkEventArgs ev)
        {
            string methodName = "[changeIntervalDialogEv]";
            try
            {
                if (twGirlsForm.DebugNow)
                    MessageBox.Show(_f1, methodName + "[DEBUG] ev.selectedValue=" + ev.selectedValue);
                //-- (1)
                Threader th = new Threader(new Threader.X(changeIntervalDialogEv_th), new object[] { ev });
                th.go();
                //配列で引き渡したいものをセットして go()で起動します
            }
            catch { }
        }

        /// <summary>
        /// Worker body: prms[0] is the SelectOkEventArgs passed in by changeIntervalDialogEv.
        /// </summary>
        private void changeIntervalDialogEv_th(object[] prms)
        {
            string methodName = "[changeIntervalDialogEv_th]";
            try
            {
                log(methodName + KjString.str_Enter);
                Thread.Sleep(0);
                SelectOkEventArgs ev = prms[0] as SelectOkEventArgs;
                KjString ks = new KjString(ev.selectedValue);
                // One element per selected row, each being a packed value built by
                // changeIntervalDialog_netaGet.
                StringUtil sul = ks.split_byStr(ev.Separator);
                if (sul == null || sul.Length < 1)
                    return;
                if (twGirlsForm.DebugNow)
                    sul.dump(_log, methodName + "selectedValue: ");

                //-- (2)
                int dlgCount = 0;
                string w;
                lock (editWorkerLock)
                while ((w = sul.getTop(true)) != null)
                {
                    string[] sabun = KjString.yinyangUnpack(w);
                    AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(sabun[0], false);
                    if (ac != null)
                    {
                        // Set before the form is requested, so the wait loop below cannot see a
                        // stale false from the previous account.
                        editDialogNow.setTrue();
                        // dlgCount shifts each successive edit form by 5 pixels so they don't
                        // stack exactly.
                        _f1.execDlg_p2(dlg_editInterval, ac, dlgCount++);
                        log(methodName + " Waiting editDialogNow==false... (最大15分待ち)");
                        // 900000 ms in 500 ms steps is at most 1800 polls, i.e. 15 minutes.
                        for (int i = 0; i < 900000; i += 500) // 15分待つ
                        {
                            if (editDialogNow.isFalse)
                                break;
                            Thread.Sleep(500);
                        }
                        log(methodName + " editDialogNow=" + editDialogNow.asBool());
                        // Still true means the wait timed out; the timers for this account are
                        // left alone and the remaining selected accounts are skipped.
                        if (editDialogNow.isTrue)
                            break;
                        // The TL timer key includes the screen name, so it is per account, but the
                        // DM key is Cmd_DM alone, so the last account processed sets the DM
                        // interval. After a cancel the unchanged intervals are still applied and
                        // the popup still shown.
                        twGirlsForm.timeEv.setInterval_sync(twGirlsForm.Cmd_Timeline + ac.ScreenName, ac.Interval_TL);
                        twGirlsForm.timeEv.setInterval_sync(twGirlsForm.Cmd_DM, ac.Interval_DM);
                        PopupMessage.execBy_DLG(_f1,
                            "【アクセスタイミング設定】 " + ac.LongName + KjString.CrLf + KjString.CrLf +
                            "　TL: " + ac.Interval_TL + " [秒]" + KjString.CrLf +
                            "　DM: " + ac.Interval_DM + " [秒]", 20, PopupMessage.DispMode.Ok, _f1.Env);
                    }
                }
                log(methodName + KjString.str_End);

            }
            catch (Exception ec)
            {
                eLog(methodName + ec.ToString());
            }
        }

        /// <summary>
        /// Fills selection field idx of f. When default_sec &gt;= 0 the list starts with the
        /// current value and a blank entry. Then come the presets from 120 s up to 7200 s that are
        /// not below min_sec, and finally 4 h and 6 h, which are always added. With min_sec = 200
        /// the presets start at 300. Whatever has been built is returned even if an exception
        /// occurs.
        /// </summary>
        public static TorveNix.StringUtil get_inputSelector(KjFormClassNs.KjInputForm f, int idx, string msg, int min_sec, long default_sec)
        {
            string methodName = "[selector_netaGet_interval]";
            TorveNix.StringUtil opt1 = new TorveNix.StringUtil(null, 0);
            try
            {

                if (default_sec >= 0)
                {
                    opt1.add(default_sec + "  (" + default_sec + "秒、現在の設定)"); opt1.add("");
                }
                if (min_sec <= 120)
                    opt1.add("120   (2分)");
                if (min_sec <= 180)
                    opt1.add("180   (3分)");
                if (min_sec <= 300)
                    opt1.add("300   (5分)");
                if (min_sec <= 600)
                    opt1.add("600   (10分)");
                if (min_sec <= 900)
                    opt1.add("900   (15分)");
                if (min_sec <= 1200)
                    opt1.add("1200  (20分)");
                if (min_sec <= 1800)
                    opt1.add("1800  (30分)");
                if (min_sec <= 2400)
                    opt1.add("2400  (40分)");
                if (min_sec <= 3000)
                    opt1.add("3000  (50分)");
                //-- 以下、1時間以上の場合
                if (min_sec <= 3600)
                    opt1.add("3600  (1時間)");
                if (min_sec <= 5400)
                    opt1.add("5400  (1時間30分)");
                if (min_sec <= 7200)
                    opt1.add("7200  (2時間)");
                opt1.add("14400 (4時間)");
                opt1.add("21600 (6時間)");

                f.P_TrimChars[idx] = KjString.SpCrLfString + "@:#(){}[]<>!\"$%&'=~|;*/?";
                f.P_TailChars[idx] = KjString.SpCrLfString + "@:#(){}[]<>!\"$%&'=~|;*/?";
                f.P_AsciiMode[idx] = "";
                // A negative min_sec applies no range and leaves the prompt as it is; otherwise
                // input is limited to min_sec..Int32.MaxValue.
                if (min_sec >= 0)
                {
                    f.set_intRange(idx, min_sec, Int32.MaxValue);
                    msg = msg + " (" + min_sec + "秒～)";
                }
                f.set_ImeMode(idx, ImeMode.Off);
                f.set_selectList(idx, ref opt1, msg);

                return opt1;
            }
            catch
            {
                return opt1;
            }
        }

        /// <summary>
        /// Called through execDlg_p2 with the account and index boxed as object. It builds the
        /// input form with field 1 for TL and field 2 for DM, both with a 20 s minimum.
        /// </summary>
        private void dlg_editInterval(object _ac, object _dlgCount)
        {
            string methodName = "[dlg_editInterval]";
            try
            {
                log(methodName + KjString.str_Enter);
                AccountContainer ac = _ac as AccountContainer;
                int dlgCount = (int)_dlgCount;
                KjFormClassNs.KjInputForm f = new KjFormClassNs.KjInputForm(_f1.Left + 10 + dlgCount * 5, _f1.Top + 10 + dlgCount * 5,
                    "アカウント「" + ac.LongName + "」のアクセス間隔の設定 (TL/DMの取得間隔)",
                    "Change TL/DM Access Interval of \"" + ac.LongName + "\"", _f1.Env);
                get_inputSelector(f, 1, "TL: タイムライン取得間隔", 20, ac.Interval_TL);
                get_inputSelector(f, 2, "DM: ダイレクトメッセージ取得間隔", 20, ac.Interval_DM);

                KjInputForm.InputEndEventHandler ev = new KjInputForm.InputEndEventHandler(dlg_editIntervalEv);
                f.addEv_OnInputEnd(ev);
                f.Obligatory = 3;
                f.TopLevel = true;
                // The account travels with the form and is read back from ev.UserObj in
                // dlg_editIntervalEv.
                f.UserObj = ac;
                // Show is non-modal and returns at once; completion reaches the worker only
                // through editDialogNow.
                f.Show(_f1);
                log(methodName + KjString.str_End);
            }
            catch (Exception ex)
            {
                // Without this the worker would wait the full 15 minutes for a form that never
                // opened.
                editDialogNow.setFalse();
                eLog(methodName + ex.ToString());
            }
        }

        /// <summary>
        /// On cancel it only clears the flag. Otherwise it reads Select1 and Select2 as seconds
        /// into the account and then releases the worker.
        /// </summary>
        private void dlg_editIntervalEv(object s, InputEndEventArgs ev)
        {
            string methodName = "[dlg_editIntervalEv]";
            try
            {
                log(methodName + KjString.str_Enter);
                if (ev.result == false)
                {
                    editDialogNow.setFalse();
                    return;
                }

                AccountContainer ac = ev.UserObj as AccountContainer;
                methodName = methodName + "[" + ac.LongName + "]";
                // 180 and 150 are the starting values passed by ref to convToInteger32 for TL and
                // DM.
                int min_sec = 180;
                TorveNix.KjString.convToInteger32(ev.Select1, ref min_sec);
                int min_dm_sec = 150;
                TorveNix.KjString.convToInteger32(ev.Select2, ref min_dm_sec);

                log(methodName + " itv_TL=" + min_sec + "[sec] itv_DM=" + min_dm_sec + "[sec]");
                // The property is assigned only when the value differs.
                if (ac.Interval_TL != min_sec)
                {
                    ac.Interval_TL = min_sec;
                    log(methodName + " ac.Interval_TL(=" + ac.Interval_TL + ") is Changed/Saved");
                }

                if (ac.Interval_DM != min_dm_sec)
                {
                    ac.Interval_DM = min_dm_sec;
                    log(methodName + " ac.Interval_DM(=" + ac.Interval_DM + ") is Changed/Saved");
                }

                // Must come after the assignments: once the flag is false the worker reads
                // ac.Interval_TL and ac.Interval_DM.
                editDialogNow.setFalse();


                log(methodName + KjString.str_End);
            }
            catch (Exception ex)
            {
                if (twGirlsForm.DebugNow)
                    MessageBox.Show(_f1, methodName + ex.ToString());
                // Cleared on failure as well, so the worker moves on instead of waiting out the
                // timeout.
                editDialogNow.setFalse();
                eLog(methodName + ex.ToString());
            }
        }


    }

}
