/*
 * Walks the user through checking an X.509 certificate. A first dialog picks a certificate from a
 * .cer file or a Windows certificate store, three more dialogs collect chain-policy options, and a
 * worker thread builds an X509Chain and shows an OK/NG report with detail for each chain element.
 * Each dialog's end handler reads the chosen list entries by their leading prefix. It forwards the
 * certificate and the options gathered so far in the next dialog's UserObj, as an object array
 * whose slots are certificate, revocation mode, verification flags and finally revocation flag.
 * Between some steps the flow passes through a Threader worker that calls Form1's execDlg methods
 * to open the next dialog. Cancelling any dialog ends the sequence without a message.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using TorveNix;
using KjFormClassNs;

namespace RenvoTix
{
    /// <summary>
    /// Holds only the owning form and its log; every step of the check passes its data forward
    /// through dialog UserObj values or thread parameter arrays, so the instance keeps no per-check
    /// state.
    /// </summary>
    public class VerifyCertUI
    {
        /// <summary>
        /// Owning form: source of dialog position, colours, registry, control directory and the
        /// execDlg helpers called from the worker threads.
        /// </summary>
        private Form1   _f1;
        /// <summary>
        /// Taken from Form1.Log in the constructor; may be null, in which case log and eLog write
        /// nothing.
        /// </summary>
        private DbgLog  _log;

        /// <summary>
        /// Writes a trace line tagged with the class name; eLog below adds a leading [!] so error
        /// lines can be told apart in the same log.
        /// </summary>
        private void log(string str)
        {
            if (_log == null) return;
            _log.wLog("[VerifyCertUI]" + str);
        }

        private void eLog(string str)
        {
            if (_log == null) return;
            _log.wLog("[!][VerifyCertUI]" + str);
        }

        /// <summary>
        /// Copies the form's Log reference once, so the log used is whatever Form1.Log held at
        /// construction.
        /// </summary>
        public VerifyCertUI(Form1 f1)
        {
            _f1 = f1;
            _log = f1.Log;
        }

        /// <summary>
        /// Entry point: opens the first dialog, and the rest of the check runs from doCheckEv when
        /// the user finishes that dialog.
        /// </summary>
        public void doCheck()
        {
            try
            {
                // Dialogs are placed 10 pixels right of and below the main form's top-left corner;
                // every dialog in the sequence uses the same offset.
                KjInputForm dlg = new KjInputForm(_f1.Left + 10, _f1.Top + 10,
                     "検証するX.509証明書を格納しているストアを選択してください", "Verify X.509 certificate", _f1.Colors);
                StringUtil sl;
                // doCheckEv matches these entries only by the text before the colon, so the
                // prefixes here and the StartsWith tests there must stay in step.
                sl = new StringUtil(null, 0);
                // This entry and the My entry both end up at StoreName.My when no file is given,
                // because doCheckEv uses My as its default.
                sl.add("ストア未使用: (.cerファイルを使用する)");
                sl.add("My : (個人)");
                sl.add("TrustedPublisher: (直接信頼された発行者)");
                sl.add("TrustedPeople: (直接信頼されたユーザ)");
                sl.add("AuthRoot: (サードパーティCA)");
                sl.add("CertificateAuthority: (中間CA)");
                sl.add("Root: (ルートCA)");
                sl.add("Disallowed: (失効)");
                dlg.set_selectList(1, ref sl, "CertStore: 証明書ストアの選択", true);
                StringUtil sl2;
                sl2 = new StringUtil(null, 0);
                // The file browser starts in the folder stored under registry key x509cert.dir,
                // falling back to the form's control directory.
                string ccDir = _f1.Reg.getString("x509cert.dir", _f1.CtrlDir);
                dlg.set_browseMode(2, 'f', ccDir);
                dlg.set_fileFilter(2, "X.509証明書", "cer,crt,der");
                dlg.set_fileFilter(2, "All Files", "*");
                // List 2 starts empty and is filled by browsing; a path naming an existing file
                // makes doCheckEv load the certificate from it and ignore lists 1 and 3.
                dlg.set_selectList(2, ref sl2, ".cer file: .cerファイルを使用する場合はここに指定", false);
                dlg.set_toolTip_label(2, ".cer file: 証明書ストアを使用する場合は空白");
                StringUtil sl3;
                sl3 = new StringUtil(null, 0);
                sl3.add("CurrentUser: 現在のユーザ");
                sl3.add("LocalMachine: PC共通");
                dlg.set_selectList(3, ref sl3, "X.509 StoreLocation (証明書ストア使用時のみ有効)", true);
                // When ticked (check1 == 1), the chosen certificate is shown in the system
                // certificate viewer before any verification options are asked for.
                dlg.set_checkBox1("選択後に内容を表示する", false, 0, null);
                dlg.Obligatory = 5;
                KjInputForm.InputEndEventHandler ev;
                ev = new KjInputForm.InputEndEventHandler(doCheckEv);
                dlg.addEv_OnInputEnd(ev);
                dlg.ShowDialog(_f1);
                return;
            }
            catch (Exception ex)
            {
                // A failure while building the dialog is only logged; the user gets no message.
                eLog("[doCheck]" + ex.ToString());
            }
        }

        /// <summary>
        /// Resolves the certificate chosen in the first dialog, either from the file in Select2 or
        /// by letting the user pick from an opened store, optionally displays it, and hands it to
        /// doCheck_th on a Threader worker.
        /// </summary>
        private void doCheckEv(object s, InputEndEventArgs ev)
        {
            string   clMN = "[doCheckEv]";
            X509Certificate2     c2 = null;
            X509Store            x5store = null;
            StoreName            x5storeName;
            StoreLocation        x5storeLocation;
            KjMessageBox         dlg;

            log(clMN + KjString.str_Enter);
            // A false result means the dialog was cancelled, which ends the whole check.
            if (ev.result == false)
            {
                return;
            }
            try
            {
                // The file takes priority: if Select2 names an existing file, the store and
                // location selections are not read at all.
                if (KjFile.Exists(ev.Select2, true))
                {
                    c2 = new X509Certificate2(ev.Select2);
                }
                else
                {
                    // The default covers both the no-store entry and My; another store is chosen
                    // only when Select1 starts with one of the prefixes tested below.
                    x5storeName = StoreName.My;
                    if (ev.Select1.StartsWith("TrustedPublisher:"))
                    {
                        x5storeName = StoreName.TrustedPublisher;
                    }
                    else if (ev.Select1.StartsWith("TrustedPeople:"))
                    {
                        x5storeName = StoreName.TrustedPeople;
                    }
                    else if (ev.Select1.StartsWith("AuthRoot:"))
                    {
                        x5storeName = StoreName.AuthRoot;
                    }
                    else if (ev.Select1.StartsWith("CertificateAuthority:"))
                    {
                        x5storeName = StoreName.CertificateAuthority;
                    }
                    else if (ev.Select1.StartsWith("Root:"))
                    {
                        x5storeName = StoreName.Root;
                    }
                    else if (ev.Select1.StartsWith("Disallowed:"))
                    {
                        x5storeName = StoreName.Disallowed;
                    }
                    // Anything other than the LocalMachine entry, including an empty selection,
                    // opens the current user's store.
                    x5storeLocation = StoreLocation.CurrentUser;
                    if (ev.Select3.StartsWith("LocalMachine:"))
                    {
                        x5storeLocation = StoreLocation.LocalMachine;
                    }
                    x5store = new X509Store(x5storeName, x5storeLocation);
                    try
                    {
                        // OpenExistingOnly makes Open throw instead of creating a missing store;
                        // that failure, or any other Open failure, shows a message naming the
                        // store and location and ends the check.
                        x5store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                    }
                    catch
                    {
                        dlg = new KjMessageBox(_f1.Left + 10, _f1.Top + 10, _f1.Colors,
                            "ok", "", "指定された証明書ストア \"" + ev.Select1 + "\" (" + x5storeLocation + ") は無効です", null, null, null);
                        dlg.ShowDialog(_f1);
                        return;
                    }
                    log(clMN + "Store Information");
                    log(clMN + " Number of certificates in the store: " + x5store.Certificates.Count);
                    log(clMN + " Store location: " + x5store.Location);
                    log(clMN + " Store name: " + x5store.Name);

                    X509Certificate2Collection ccs = x5store.Certificates;
                    // SingleSelection lets the user pick at most one certificate; if the picker
                    // closes without a choice, the collection is empty, sccs[0] throws, and the
                    // catch below closes the store and logs, so the check stops without a message.
                    X509Certificate2Collection sccs = X509Certificate2UI.SelectFromCollection(ccs,
                        "Select an X509 Certificate", "Choose a certificate to examine.", X509SelectionFlag.SingleSelection);
                    c2 = sccs[0];
                }
            }
            catch (Exception ex)
            {
                // Close is attempted on the error path too, with its own failures ignored, so the
                // store opened above is released before returning.
                if (x5store != null)
                {
                    try
                    {
                        x5store.Close();
                    }
                    catch
                    {
                    }
                }
                eLog(clMN + ex.ToString());
                return;
            }
            // On the normal path the store is closed once c2 is held, before the certificate is
            // displayed or handed on.
            if (x5store != null)
            {
                try
                {
                    x5store.Close();
                }
                catch
                {
                }
            }
            // A viewer failure is logged and stops the sequence before any options dialog appears.
            if (ev.check1 == 1)
            {
                try
                {
                    X509Certificate2UI.DisplayCertificate(c2);
                }
                catch (Exception ex)
                {
                    eLog(clMN + ex.ToString());
                    return;
                }
            }
            Threader.X        task;
            Threader          thdr;

            // The certificate travels to the worker as element 0 of the parameter array.
            task = new Threader.X(doCheck_th);
            object[] o = new object[1];
            o[0] = c2;
            thdr = new Threader(task, o);
            thdr.go();
        }

        /// <summary>
        /// Worker body: after a short pause, passes dlg_doCheck and the certificate to
        /// Form1.execDlg_p1 so the second dialog is opened through the form.
        /// </summary>
        private void doCheck_th(object[] prm)
        {
            try
            {
                // A 100 ms pause before opening the next dialog; doCheck_th3 pauses for the same
                // time.
                System.Threading.Thread.Sleep(100);
                X509Certificate2 c2 = prm[0] as X509Certificate2;
                // A missing certificate ends the worker by returning, which skips the Abort call
                // below.
                if (c2 == null)
                {
                    return;
                }
                _f1.execDlg_p1(new Form1.DLG_p1(dlg_doCheck), c2);
            }
            catch
            {
            }
            // Ends the worker by aborting its own thread, reached after the dialog call returns or
            // after any exception, which the empty catch swallows.
            System.Threading.Thread.CurrentThread.Abort();
            return;
        }

        /// <summary>
        /// Second dialog: revocation mode, time validity and usage checks; the certificate object
        /// is carried unchanged in UserObj to doCheckEv2.
        /// </summary>
        private void dlg_doCheck(object o_c2)
        {
            try
            {
                KjInputForm dlg = new KjInputForm(_f1.Left + 10, _f1.Top + 10,
                     "証明書の検証オプションの設定", "Choose X.509 certificate verification options", _f1.Colors);
                StringUtil sl;
                sl = new StringUtil(null, 0);
                // Online is listed first, and doCheckEv2 also treats any selection that is neither
                // Offline nor NoCheck as Online.
                sl.add("Online: (オンラインのCRLを使用)");
                sl.add("Offline: (キャッシュのCRLを使用)");
                sl.add("NoCheck: (CRLで検証しない)");
                dlg.set_selectList(1, ref sl, "Mode: CRLによる失効状態の検証", true);
                StringUtil sl2;
                sl2 = new StringUtil(null, 0);
                sl2.add("Check: チェックする(TimeNest状態もチェック)");
                sl2.add("Ignore NotTimeNested: TimeNest状態はチェックをしない");
                sl2.add("NoCheck: 期限切れ・期限前、TimeNest状態のチェックをしない");
                dlg.set_selectList(2, ref sl2, "Time: チェインに存在する証明書の有効期限の検証", true);
                StringUtil sl3;
                sl3 = new StringUtil(null, 0);
                sl3.add("Check: チェックする");
                sl3.add("NoCheck: 使用目的の不一致を許容");
                dlg.set_selectList(3, ref sl3, "Usage: 証明書の使用目的の検証", true);
                dlg.Obligatory = 7;
                KjInputForm.InputEndEventHandler ev;
                ev = new KjInputForm.InputEndEventHandler(doCheckEv2);
                dlg.UserObj = o_c2;
                dlg.addEv_OnInputEnd(ev);
                dlg.ShowDialog(_f1);
                return;
            }
            catch (Exception ex)
            {
                eLog("[dlg_doCheck]" + ex.ToString());
            }
        }

        /// <summary>
        /// Turns the second dialog's choices into a revocation mode and the first verification
        /// flags, then opens the third dialog directly from this handler with [certificate,
        /// revMode, flags] as its UserObj.
        /// </summary>
        private void doCheckEv2(object s, InputEndEventArgs ev)
        {
            string clMN = "[doCheckEv2]";

            log(clMN + KjString.str_Enter);
            if (ev.result == false)
            {
                return;
            }
            try
            {
                // Example: choosing Offline gives X509RevocationMode.Offline; Online or any
                // unmatched text leaves Online.
                X509RevocationMode revMode = X509RevocationMode.Online;
                if (ev.Select1.StartsWith("Offline:"))
                {
                    revMode = X509RevocationMode.Offline;
                }
                else if (ev.Select1.StartsWith("NoCheck:"))
                {
                    revMode = X509RevocationMode.NoCheck;
                }
                // Flags start empty and are only ORed in from here through doCheckEv4, so a later
                // dialog can add ignores but never remove one chosen earlier. Time list: NoCheck
                // adds IgnoreNotTimeValid and IgnoreNotTimeNested, Ignore NotTimeNested adds only
                // the latter, and Check adds nothing.
                X509VerificationFlags uFlags = X509VerificationFlags.NoFlag;
                if (ev.Select2.StartsWith("NoCheck:"))
                {
                    uFlags |= X509VerificationFlags.IgnoreNotTimeValid;
                    uFlags |= X509VerificationFlags.IgnoreNotTimeNested;
                }
                else if (ev.Select2.StartsWith("Ignore NotTimeNested:"))
                {
                    uFlags |= X509VerificationFlags.IgnoreNotTimeNested;
                }
                // The usage NoCheck entry adds IgnoreWrongUsage; Check leaves it unset.
                if (ev.Select3.StartsWith("NoCheck:"))
                {
                    uFlags |= X509VerificationFlags.IgnoreWrongUsage;
                }
                KjInputForm dlg = new KjInputForm(_f1.Left + 10, _f1.Top + 10,
                     "証明書の検証オプションの設定 (2)", "Choose X.509 certificate verification options", _f1.Colors);
                StringUtil sl;
                sl = new StringUtil(null, 0);
                // All three lists of this dialog follow one pattern: Check adds nothing, each
                // single Ignore entry adds one flag, and Ignore Both adds both; doCheckEv3 holds
                // the mapping.
                sl.add("Check: チェックする");
                sl.add("Ignore Time: CTL期限切れ状態を許容");
                sl.add("Ignore SignerRevocationUnknown: 署名主の失効状態が不明の場合を許容");
                sl.add("Ignore Both: 期限切れ状態、署名主の失効状態が不明の場合を許容");
                dlg.set_selectList(1, ref sl, "CTL Mode: CTL(証明書信頼リスト)の検証", true);
                StringUtil sl2;
                sl2 = new StringUtil(null, 0);
                sl2.add("Check: チェックする");
                sl2.add("Ignore InvalidPolicy: 無効なポリシーの存在を許容");
                sl2.add("Ignore InvalidBasicConstraints: 無効な基本制約を許容");
                sl2.add("Ignore Both: ポリシーと基本制約の無効状態を許容");
                dlg.set_selectList(2, ref sl2, "BasicConstraints and Policy: 基本制約と証明書ポリシーの検証", true);
                StringUtil sl3;
                sl3 = new StringUtil(null, 0);
                sl3.add("Check: チェックする");
                sl3.add("Ignore CA RevocationUnknown: 証明機関の失効状態が不明でも許容");
                sl3.add("Ignore Root RevocationUnknown: ルートの失効状態が不明でも許容");
                sl3.add("Ignore Both: 証明機関、ルートの失効状態が不明でも許容");
                dlg.set_selectList(3, ref sl3, "証明機関の失効状態の検証", true);
                dlg.Obligatory = 7;
                KjInputForm.InputEndEventHandler ev0;
                ev0 = new KjInputForm.InputEndEventHandler(doCheckEv3);
                // The slot order [certificate, revocation mode, flags] is what doCheckEv3 and the
                // later steps index by position.
                object[] o = new object[3];
                // ev.UserObj here is the certificate that dlg_doCheck set on the previous dialog.
                o[0] = ev.UserObj;
                o[1] = revMode;
                o[2] = uFlags;
                dlg.UserObj = o;
                dlg.addEv_OnInputEnd(ev0);
                dlg.ShowDialog(_f1);
                return;
            }
            catch (Exception ex)
            {
                eLog(clMN + ex.ToString());
            }
        }

        /// <summary>
        /// Adds the CTL, policy/basic-constraint and CA/root revocation-unknown ignore flags to
        /// those from doCheckEv2, then starts doCheck_th2 with a fresh array in the same three-slot
        /// layout.
        /// </summary>
        private void doCheckEv3(object s, InputEndEventArgs ev)
        {
            string clMN = "[doCheckEv3]";
            log(clMN + KjString.str_Enter);
            if (ev.result == false)
            {
                return;
            }
            try
            {
                // ob is the array built in doCheckEv2; slots 0 and 1 pass through untouched, and
                // only slot 2 is extended.
                object[] ob = ev.UserObj as object[];
                X509VerificationFlags uFlags = (X509VerificationFlags)ob[2];
                // Example: with usage NoCheck earlier and Ignore Both here, the flags become
                // IgnoreWrongUsage | IgnoreCtlNotTimeValid | IgnoreCtlSignerRevocationUnknown.
                if (ev.Select1.StartsWith("Ignore Time:"))
                {
                    uFlags |= X509VerificationFlags.IgnoreCtlNotTimeValid;
                }
                else if (ev.Select1.StartsWith("Ignore SignerRevocationUnknown:"))
                {
                    uFlags |= X509VerificationFlags.IgnoreCtlSignerRevocationUnknown;
                }
                else if (ev.Select1.StartsWith("Ignore Both:"))
                {
                    uFlags |= X509VerificationFlags.IgnoreCtlNotTimeValid;
                    uFlags |= X509VerificationFlags.IgnoreCtlSignerRevocationUnknown;
                }
                if (ev.Select2.StartsWith("Ignore InvalidPolicy:"))
                {
                    uFlags |= X509VerificationFlags.IgnoreInvalidPolicy;
                }
                else if (ev.Select2.StartsWith("Ignore InvalidBasicConstraints:"))
                {
                    uFlags |= X509VerificationFlags.IgnoreInvalidBasicConstraints;
                }
                else if (ev.Select2.StartsWith("Ignore Both:"))
                {
                    uFlags |= X509VerificationFlags.IgnoreInvalidPolicy;
                    uFlags |= X509VerificationFlags.IgnoreInvalidBasicConstraints;
                }
                if (ev.Select3.StartsWith("Ignore CA RevocationUnknown:"))
                {
                    uFlags |= X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown;
                }
                else if (ev.Select3.StartsWith("Ignore Root RevocationUnknown:"))
                {
                    uFlags |= X509VerificationFlags.IgnoreRootRevocationUnknown;
                }
                else if (ev.Select3.StartsWith("Ignore Both:"))
                {
                    uFlags |= X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown;
                    uFlags |= X509VerificationFlags.IgnoreRootRevocationUnknown;
                }
                // Any exception in this handler, such as a missing or wrongly typed UserObj array,
                // is caught without logging, and the sequence stops.
                Threader.X        task;
                Threader          thdr;
                object[] o = new object[3];
                o[0] = ob[0];
                o[1] = ob[1];
                o[2] = uFlags;

                task = new Threader.X(doCheck_th2);
                thdr = new Threader(task, o);
                thdr.go();
            }
            catch
            {
            }
            return;
        }

        /// <summary>
        /// Worker step to the fourth dialog, with no pause here unlike the other two workers; the
        /// array goes to Form1.execDlg_p3 together with dlg_doCheck2, which takes certificate,
        /// revocation mode and flags as three separate objects.
        /// </summary>
        private void doCheck_th2(object[] prm)
        {
            try
            {
                _f1.execDlg_p3(new Form1.DLG_p3(dlg_doCheck2), prm);
            }
            catch
            {
            }
            // As in doCheck_th, the worker ends by aborting itself whether or not the call
            // succeeded.
            System.Threading.Thread.CurrentThread.Abort();
            return;
        }

        /// <summary>
        /// Fourth dialog: end-certificate revocation-unknown, invalid name and revocation scope;
        /// the three incoming objects are repacked into the same array layout for doCheckEv4.
        /// </summary>
        private void dlg_doCheck2(object o_c2, object o_revMode, object o_flags)
        {
            try
            {
                KjInputForm dlg = new KjInputForm(_f1.Left + 10, _f1.Top + 10,
                     "証明書の検証オプションの設定 (3)", "Choose X.509 certificate verification options", _f1.Colors);
                StringUtil sl;
                sl = new StringUtil(null, 0);
                sl.add("Check: チェックする");
                sl.add("Ignore EndRevocationUnknown: 失効状態が不明の場合を許容");
                dlg.set_selectList(1, ref sl, "終了証明書(ユーザー証明書)の失効状態", true);
                StringUtil sl2;
                sl2 = new StringUtil(null, 0);
                sl2.add("Check: チェックする");
                sl2.add("Ignore InvalidName: 無効な名称を許容");
                dlg.set_selectList(2, ref sl2, "Cert Name: 証明書名称の検証", true);
                StringUtil sl3;
                sl3 = new StringUtil(null, 0);
                // ExcludeRoot comes first, and doCheckEv4 also falls back to it when neither
                // EntireChain nor EndCertificateOnly is chosen.
                sl3.add("ExcludeRoot: ルート証明書を除く、証明書チェイン全体を対象");
                sl3.add("EntireChain: 証明書チェイン全体を対象");
                sl3.add("EndCertificateOnly: 終了証明書の失効状態のみ");
                dlg.set_selectList(3, ref sl3, "Revocation: 証明書の失効状態の検証", true);
                dlg.Obligatory = 7;
                KjInputForm.InputEndEventHandler ev;
                ev = new KjInputForm.InputEndEventHandler(doCheckEv4);
                object[] o = new object[3];
                o[0] = o_c2;
                o[1] = o_revMode;
                o[2] = o_flags;
                dlg.UserObj = o;
                dlg.addEv_OnInputEnd(ev);
                dlg.ShowDialog(_f1);
                return;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Completes the option set by adding IgnoreEndRevocationUnknown and IgnoreInvalidName as
        /// chosen and picking the X509RevocationFlag, then starts doCheck_th3 with a four-slot
        /// array [certificate, revocation mode, flags, revocation flag].
        /// </summary>
        private void doCheckEv4(object s, InputEndEventArgs ev)
        {
            string clMN = "[doCheckEv4]";
            log(clMN + KjString.str_Enter);
            if (ev.result == false)
            {
                return;
            }
            try
            {
                object[] ob = ev.UserObj as object[];
                // The as cast yields null if slot 0 is not a certificate, in which case
                // doCheck_th3 returns without building a chain or showing a result.
                X509Certificate2 c2 = ob[0] as X509Certificate2;
                X509RevocationMode revMode = (X509RevocationMode)ob[1];
                X509VerificationFlags uFlags = (X509VerificationFlags)ob[2];

                if (ev.Select1.StartsWith("Ignore EndRevocationUnknown:"))
                {
                    uFlags |= X509VerificationFlags.IgnoreEndRevocationUnknown;
                }
                if (ev.Select2.StartsWith("Ignore InvalidName:"))
                {
                    uFlags |= X509VerificationFlags.IgnoreInvalidName;
                }
                X509RevocationFlag revFlg = X509RevocationFlag.ExcludeRoot;
                if (ev.Select3.StartsWith("EntireChain:"))
                {
                    revFlg = X509RevocationFlag.EntireChain;
                }
                else if (ev.Select3.StartsWith("EndCertificateOnly:"))
                {
                    revFlg = X509RevocationFlag.EndCertificateOnly;
                }
                Threader.X        task;
                Threader          thdr;
                object[] o = new object[4];
                o[0] = c2;
                o[1] = revMode;
                o[2] = uFlags;
                o[3] = revFlg;

                task = new Threader.X(doCheck_th3);
                thdr = new Threader(task, o);
                thdr.go();
            }
            catch
            {
            }
            return;
        }

        /// <summary>
        /// Builds the chain with the collected policy, writes a text report of the policy and of
        /// every chain element, and shows it in a message box headed [OK] or [NG] according to
        /// Build's return value.
        /// </summary>
        private void doCheck_th3(object[] prm)
        {
            X509Chain c2cian = null;
            StringBuilder resDesc = new StringBuilder(512);
            // Holds the result of X509Chain.Build; it stays false if anything before or during
            // Build throws, so such failures are reported as NG.
            bool   b5 = false;

            try
            {
                System.Threading.Thread.Sleep(100);
                X509Certificate2 c2 = prm[0] as X509Certificate2;
                if (c2 == null)
                {
                    return;
                }
                X509RevocationMode revMode = (X509RevocationMode)prm[1];
                X509VerificationFlags uFlags = (X509VerificationFlags)prm[2];
                X509RevocationFlag revFlg = (X509RevocationFlag)prm[3];
                c2cian = new X509Chain();
                c2cian.ChainPolicy.RevocationMode = revMode;
                // TimeSpan(long) counts 100-nanosecond ticks, so 3000 sets 0.3 milliseconds as the
                // URL retrieval timeout.
                c2cian.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(3000);
                // Validity is judged at the current local time.
                c2cian.ChainPolicy.VerificationTime = DateTime.Now;
                c2cian.ChainPolicy.VerificationFlags = uFlags;
                c2cian.ChainPolicy.RevocationFlag = revFlg;
                // Build returns true only when the chain meets the policy; problems covered by the
                // chosen ignore flags do not make it false.
                b5 = c2cian.Build(c2);

                resDesc.Append("Chain Information\r\n");
                resDesc.Append("Chain revocation flag: " + c2cian.ChainPolicy.RevocationFlag);
                resDesc.Append("\r\n");
                resDesc.Append("Chain revocation mode: " + c2cian.ChainPolicy.RevocationMode);
                resDesc.Append("\r\n");
                resDesc.Append("Chain verification flag: " + c2cian.ChainPolicy.VerificationFlags);
                resDesc.Append("\r\n");
                resDesc.Append("Chain verification time: " + c2cian.ChainPolicy.VerificationTime);
                resDesc.Append("\r\n");
                resDesc.Append("Chain status length: " + c2cian.ChainStatus.Length);
                resDesc.Append("\r\n");
                // No application or certificate policy OIDs are added above, so these counts show
                // what the new chain object holds by default.
                resDesc.Append("Chain application policy count: " + c2cian.ChainPolicy.ApplicationPolicy.Count);
                resDesc.Append("\r\n");
                resDesc.Append("Chain certificate policy count: " + c2cian.ChainPolicy.CertificatePolicy.Count);
                resDesc.Append("\r\n");
            }
            catch
            {
            }
            int      i5;
            X509ChainElement a5;
            int      i6, i7;
            string   s5;
            int a6, b6;
            // The element section runs in its own try, so it is still attempted after a failure in
            // the first section; if c2cian is null, the first access throws and the report keeps
            // only the text appended before.
            try
            {
                resDesc.Append("\r\n");
                resDesc.Append("Chain Element Information: ");
                resDesc.Append(c2cian.ChainElements.Count);
                resDesc.Append(" items  (");
                resDesc.Append("Chain elements synchronized=" + c2cian.ChainElements.IsSynchronized);
                resDesc.Append(")\r\n");
                // Elements are numbered from 1 in the report; in X509Chain the first element is
                // the certificate being checked and the last is the one nearest the root.
                i5 = 1;
                X509ChainElementEnumerator elemEnum = c2cian.ChainElements.GetEnumerator();
                while (elemEnum.MoveNext())
                {
                    a5 = elemEnum.Current;
                    resDesc.Append("\r\n[");
                    resDesc.Append(i5);
                    resDesc.Append("]");
                    resDesc.Append(" X.509v3証明書発行機関: ");
                    // Each field is read in its own try and shown as * when the read throws, so
                    // one bad field does not cut the rest of the element's report.
                    try
                    {
                        resDesc.Append(a5.Certificate.Issuer);
                    }
                    catch
                    {
                        resDesc.Append("*");
                    }
                    resDesc.Append("\r\n");
                    resDesc.Append(" 証明書有効期限(現地時間): ");
                    try
                    {
                        resDesc.Append(a5.Certificate.NotAfter);
                    }
                    catch
                    {
                        resDesc.Append("*");
                    }
                    resDesc.Append("\r\n");
                    resDesc.Append(" X.509 チェーン検証: ");
                    try
                    {
                        // Verify runs a separate validation of this one certificate under the
                        // default system policy, so its true/false can differ from the chain built
                        // with the options chosen above.
                        resDesc.Append(a5.Certificate.Verify());
                    }
                    catch
                    {
                        resDesc.Append("*");
                    }
                    resDesc.Append("\r\n");
                    // Stays 0 if the status array cannot be read, which skips the per-status
                    // lines.
                    i6 = 0;
                    try
                    {
                        i6 = a5.ChainElementStatus.Length; // エラー件数
                    }
                    catch
                    {
                    }
                    resDesc.Append(" エラー件数: " + i6);
                    resDesc.Append("\r\n");
                    if (i6 > 0)
                    {
                        for (i7 = 0; i7 < i6; i7++)
                        {
                            resDesc.Append("  [" + i7 + "] ");
                            s5 = null;
                            try
                            {
                                resDesc.Append(a5.ChainElementStatus[i7].Status);
                                s5 = a5.ChainElementStatus[i7].StatusInformation;
                            }
                            catch
                            {
                            }
                            // Status text may already end with a line break; one is added only
                            // when it does not, so each status ends on its own line without a
                            // blank line after it.
                            if (s5 == null) s5 = "";
                            resDesc.Append(" " + s5);
                            if (s5.EndsWith("\r\n") == false)
                            {
                                resDesc.Append("\r\n");
                            }
                        }
                    }
                    if (KjString.notNOZLS(a5.Information))
                    {
                        resDesc.Append(" 補足情報: " + a5.Information);
                        resDesc.Append("\r\n");
                    }
                    // Stays 0 if the extension list cannot be read, which skips the extension
                    // lines.
                    a6 = 0;
                    try
                    {
                        a6 = a5.Certificate.Extensions.Count;
                    }
                    catch
                    {
                    }
                    resDesc.Append("\r\n Number of element extensions: " + a6);
                    resDesc.Append("\r\n");
                    if (a6 > 0)
                    {
                        for (b6 = 0; b6 < a6; b6++)
                        {
                            // Format(false) renders each extension's value on a single line;
                            // extensions are numbered from 0, unlike elements.
                            resDesc.Append("  [Extension #" + b6 + "] " + a5.Certificate.Extensions[b6].Format(false));
                            resDesc.Append("\r\n");
                        }
                    }
                    i5++;
                }
            }
            catch
            {
            }
            // Reset clears the chain's elements and status after the report is built; everything
            // needed for display is already in resDesc.
            if (c2cian != null)
            {
                c2cian.Reset();
            }
            try
            {
                string outMsg1 = "[OK]";
                string outMsg2 = "証明書は正しく検証されました";
                // The headline depends only on Build's result; element statuses listed in the
                // detail do not change it.
                if (b5 == false)
                {
                    outMsg1 = "[NG]";
                    outMsg2 = "問題のある証明書です";
                }
                // resDesc is passed as the detail text, shown in the EdiTbox display mode under
                // the Detail Info heading.
                KjMessageBox.execBy_DLG(_f1, _f1.Colors, "ok", outMsg1 + " X.509 Certificate", outMsg2, "Detail Info", resDesc.ToString(),
                    null, PopupMessage.DispMode.EdiTbox, null);
            }
            catch
            {
            }
            // Like the other workers, this thread ends by aborting itself, after the message box
            // call returns or fails.
            System.Threading.Thread.CurrentThread.Abort();
            return;
        }
    }
}
