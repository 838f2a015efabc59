/*
 * Caches passwords keyed by a PGP user name or a pfx file path, each with the time it was stored
 * and a lifetime in seconds, and hands them out through a one-shot queue. set_passw stores an
 * entry, getLifetime checks it and expires it, and activatePassw copies a still-valid password
 * into _useNext, where use_passw takes it and removes it. When no valid entry exists,
 * check_pgpPassw shows a modal dialog asking for the passphrase and a lifetime, while
 * regist_pkcsPassw asks only for a lifetime. Their handlers store the answer and activate it at
 * once, so callers then read it with use_passw.
 */
using System;
using TorveNix;

namespace RenvoTix
{
    public class RenvoTix_pgp
    {
        /// <summary>
        /// _userPass, _setTicks and _passLife are parallel stores: the index found for a user in
        /// _userPass addresses its set time and its lifetime in the other two, so delete removes
        /// all three together.
        /// </summary>
        private SSSutil _userPass;
        private LongUtil _setTicks;
        private Uint32Util _passLife;
        private DbgLog _log;
        private Form1 _form1;
        /// <summary>
        /// Holds activated passwords waiting to be taken by use_passw; get_pgpInfo exposes it.
        /// </summary>
        private SSSutil _useNext;

        /// <summary>
        /// Takes the log from form1; set_log can replace it, and a null log silences both log and
        /// eLog.
        /// </summary>
        public RenvoTix_pgp(Form1 form1)
        {
            _form1 = form1;
            _log = form1.Log;
            _userPass = new SSSutil();
            _setTicks = new LongUtil(null, 0, 0);
            _passLife = new Uint32Util(null, 0, 0);
            _useNext = new SSSutil();
        }

        public void set_log(DbgLog log)
        {
            _log = log;
        }
        private void log(string str)
        {
            if (_log == null) { return; }
            _log.wLog("[ElvaToPgp]" + str);
        }
        private void eLog(string str, Exception ex)
        {
            if (_log == null) { return; }

            _log.wLog("[!][ElvaToPgp]" + str);
            if (ex != null)
            {
                _log.wLog(" Exception Inf:" + ex.ToString());
            }
        }

        public string use_passw(string user)
        {
            string[] v0 = null;
            // Finds the first queued entry for user and deletes it, so each activation yields the
            // password once; v0[1] is the password as put_wM stored it.
            int idx = _useNext.get_byV0_wM(user, ref v0);
            if (idx < 0 || v0 == null)
            {
                return null;
            }
            _useNext.delete_wM(idx);
            return v0[1];
        }
        public SSSutil get_pgpInfo()
        {
            return _useNext;
        }
        private int getIndex(string user)
        {
            string[] v0 = null;
            return _userPass.get_byV0_nM(user, ref v0);
        }
        /// <summary>
        /// Returns -1 when no usable entry exists, 0 for a lifetime below 1 (kept without any
        /// expiry check), 1 for a once-only entry, and otherwise the seconds left. Entries with no
        /// set time or with fewer than 2 seconds left are deleted here, so calling this also purges
        /// expired entries.
        /// </summary>
        public int getLifetime(string user)
        {
            string[] v0 = null;
            int idx = _userPass.get_byV0_nM(user, ref v0);
            if (idx < 0 || v0 == null)
            {
                return -1;
            }
            long tMark = _setTicks.getLong(idx);
            if (tMark < 1)
            {
                delete(idx);
                return -1;
            }
            int life = (int)_passLife.getUint(idx);
            if (life < 1)
            {
                return 0;
            }
            else if (life == 1)
            {
                return 1;
            }
            // Treats the value from KjTime.getDiff_tik2sec for the stored mark as seconds passed.
            // For example, a life of 300 with 298 passed leaves 2, which is returned; with 299
            // passed it leaves 1 and the entry is dropped.
            int pastTic = (int)KjTime.getDiff_tik2sec(tMark);
            int restTic = life - pastTic;

            if (restTic < 2)
            {
                delete(idx);
                return -1;
            }
            return restTic;
        }
        /// <summary>
        /// Queues a valid password in _useNext and returns it, or returns null if it is absent or
        /// expired. A once-only entry (lifetime 1) is removed from the cache after being queued, so
        /// the next request prompts again. idx is the cache index found before any deletion.
        /// </summary>
        public string activatePassw(string user, out int idx)
        {

            string[] v0 = null;
            idx = _userPass.get_byV0_nM(user, ref v0);
            if (idx < 0 || v0 == null)
            {
                return null;
            }
            int lifeIn = getLifetime(user);
            if (lifeIn < 0)
            {
                return null;
            }

            _useNext.put_wM(user, v0[1], null);
            if (lifeIn == 1)
            {
                delete(idx);
            }

            return v0[1];
        }
        private void delete(int idx)
        {
            _userPass.delete_nM(idx);
            _setTicks.delete(idx, true);
            _passLife.delete(idx);
        }

        /// <summary>
        /// Deletes every existing entry for user first, looping because each getIndex finds only
        /// one, so a key never has two entries. It then stores the new password with the current
        /// time and its lifetime at the same index.
        /// </summary>
        public void set_passw(string user, string passw, int life)
        {
            int idx;
            while ((idx = getIndex(user)) >= 0)
            {
                delete(idx);
            }
            idx = _userPass.put_nM(user, passw, null);
            _setTicks.putTimeNow_nM(idx);
            _passLife.putNS(idx, (uint)life, false);

        }
        /// <summary>
        /// Returns true whether or not a cached password was found; when one is found, it is
        /// already queued for use_passw. Otherwise it shows a modal dialog: list 1 takes the
        /// passphrase in password mode with IME off, and list 2 picks a lifetime from
        /// getTimelimitList. pgpEv is registered before the caller's hdr.
        /// </summary>
        public bool check_pgpPassw(string user, System.Windows.Forms.IWin32Window window, KjFormClassNs.KjInputForm.InputEndEventHandler hdr)
        {
            int idx;
            string passw = activatePassw(user, out idx);
            if (passw != null)
            {
                return true;
            }
            KjFormClassNs.KjInputForm wforme = new KjFormClassNs.KjInputForm(_form1.Left + 10, _form1.Top + 10, "PGPユーザ \"" + user + "\" に対応するパスフレーズを指定してください",
                                                                                "Input the passphrase for user \"" + user + "\"",
                                                                                _form1.Colors);
            StringUtil selp = null;
            wforme.set_selectList(1, ref selp, "パスフレーズ (Input passphrase)", false);
            wforme.passwMode = 1;
            wforme.set_ImeMode(1, System.Windows.Forms.ImeMode.Disable);
            StringUtil timev = getTimelimitList();
            wforme.set_selectList(2, ref timev, "パスプレーズの有効期間を指定してください.", true);

            // The user name travels in UserStr0 so that pgpEv can store the passphrase under it.
            wforme.UserStr0 = user;
            KjFormClassNs.KjInputForm.InputEndEventHandler hdrz = new KjFormClassNs.KjInputForm.InputEndEventHandler(pgpEv);
            wforme.addEv_OnInputEnd(hdrz);
            if (hdr != null)
            {
                wforme.addEv_OnInputEnd(hdr);
            }

            wforme.ShowDialog(window);
            return true;
        }
        /// <summary>
        /// Ignores a cancelled dialog or a missing lifetime selection. Otherwise it stores the
        /// passphrase with the chosen lifetime and activates it at once, so it waits in _useNext
        /// for the next use_passw. The log line carries the user and the lifetime but not the
        /// passphrase.
        /// </summary>
        private void pgpEv(object s, KjFormClassNs.InputEndEventArgs ev)
        {
            if (!ev.result)
            {
                return;
            }
            int life10 = ev.get_select2index(-1);
            if (life10 < 0)
            {
                return;
            }
            string user = ev.UserStr0;
            string passw = ev.Select1;
            set_passw(user, passw, life10);

            log("[pgpEv] Done set_passw(), user=" + user + " life=" + life10);

            int idx;
            activatePassw(user, out idx);

        }

        /// <summary>
        /// Keys are lifetimes in seconds and are passed directly as life to set_passw. Key 1 means
        /// valid once, because getLifetime and activatePassw treat a lifetime of 1 as single-use.
        /// </summary>
        private StringUtil getTimelimitList()
        {

            StringUtil timev = new StringUtil(null, 0);
            timev.putNS(1, "次の一回のみ (Valid Once ONLY)");
            timev.putNS(120, "2分間  (Valid for  2 minutes)");
            timev.putNS(300, "5分間  (Valid for  5 minutes)");
            timev.putNS(600, "10分間 (Valid for 10 minutes)");
            timev.putNS(1800, "30分間 (Valid for 30 minutes)");
            timev.putNS(3600, "1時間 (Valid for 1 hour)");
            timev.putNS(7200, "2時間 (Valid for 2 hour)");
            timev.putNS(14400, "4時間 (Valid for 4 hour)");
            timev.putNS(21600, "6時間 (Valid for 6 hour)");
            timev.putNS(28800, "8時間 (Valid for 8 hour)");
            timev.putNS(36000, "10時間 (Valid for 10 hour)");
            timev.putNS(43200, "12時間 (Valid for 12 hour)");
            timev.putNS(86400, "24時間 (Valid for 1 day)");
            return timev;
        }
        /// <summary>
        /// Follows the same flow as check_pgpPassw for a pfx file whose password is already known:
        /// the dialog asks only for a lifetime, and the pfx path serves as the cache key.
        /// </summary>
        public void regist_pkcsPassw(System.Windows.Forms.Form form,string pfxFile,string passw,
                                        KjFormClassNs.KjInputForm.InputEndEventHandler hdr)
        {

            KjFormClassNs.KjInputForm wforme = new KjFormClassNs.KjInputForm(form.Left + 10, form.Top + 10, "pfx file \"" + pfxFile + "\" のパスワードの、有効期間を指定してください",
                                                                                "Select timelimit of the password",
                                                                                _form1.Colors);
            StringUtil timev = getTimelimitList();
            wforme.set_selectList(1, ref timev, "パスワードの有効期間", true);

            wforme.UserStr0 = pfxFile;
            wforme.UserStr1 = passw;

            KjFormClassNs.KjInputForm.InputEndEventHandler hdrz = new KjFormClassNs.KjInputForm.InputEndEventHandler(pkcsEv);
            wforme.addEv_OnInputEnd(hdrz);
            if (hdr != null)
            {
                wforme.addEv_OnInputEnd(hdr);
            }

            wforme.ShowDialog(form);
        }
        /// <summary>
        /// Mirrors pgpEv, but reads the lifetime from list 1 and the password carried in UserStr1;
        /// it logs only when the form is in debug mode.
        /// </summary>
        private void pkcsEv(object s, KjFormClassNs.InputEndEventArgs ev)
        {
            if (!ev.result)
            {
                return;
            }
            int life10 = ev.get_select1index(-1);
            if (life10 < 0)
            {
                return;
            }
            string pfx = ev.UserStr0;
            string passw = ev.UserStr1;
            set_passw(pfx, passw, life10);

            if (_form1.DebugNow)
            {
                log("[pkcsEv][DEBUG] Done set_passw(), pfx=" + pfx + " life=" +life10);
            }
            int idx;
            activatePassw(pfx, out idx);

        }

    }
}
