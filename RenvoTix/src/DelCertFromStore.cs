/*
 * Lets the user pick a certificate store and location in an input form, then choose one
 * certificate from that store and remove it. doDelete fills the form with two selection lists and
 * a checkbox, and registers doDeleteEv as its input-end handler before showing it modally over
 * Form1. doDeleteEv maps the chosen list entries back to a StoreName and StoreLocation by their
 * text prefixes, opens the store read-write, lets the user pick a certificate, optionally displays
 * it, and removes it. The elevation flag given to the constructor decides whether LocalMachine is
 * offered as a usable entry. Exceptions are caught and written to Form1's log through eLog.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace RenvoTix
{
    /***
     * Form: Perform deletion operation on X.509 certificate
     ***/
    public class DelCertFromStore
    {
        Form1 _f1;
        TorveNix.DbgLog _log;
        /// <summary>
        /// When false, the LocalMachine entry is added with a ☒ prefix so that doDeleteEv can
        /// recognise and refuse it.
        /// </summary>
        bool _isElevatedPrivileges;

        /// <summary>
        /// Both log helpers return without doing anything when Form1 supplied no log, so logging is
        /// optional.
        /// </summary>
        private void log(string s)
        {
            if (_log == null)
                return;

            _log.wLog("[VerifyCertUI]" + s);
        }

        private void eLog(string s)
        {
            if (_log == null)
                return;

            _log.wLog("[!][VerifyCertUI]" + s);
            return;
        }

        public DelCertFromStore(Form1 f1, bool isElevatedPrivileges)
        {
            _f1 = f1;
            // The log is taken from Form1 once, so a later change to Form1.Log is not seen here.
            _log = f1.Log;
            _isElevatedPrivileges = isElevatedPrivileges;
            return;
        }

        //By this method, the Form is displayed
        public void doDelete()
        {
            try
            {
                // The form is placed 10 pixels right of and below Form1's top-left corner and uses
                // Form1's colors.
                KjFormClassNs.KjInputForm ifm = new KjFormClassNs.KjInputForm(_f1.Left + 10, _f1.Top + 10,
                    "削除するX.509証明書を格納しているストアを選択してください", "Verify X.509 certificate", _f1.Colors);

                TorveNix.StringUtil lis = new TorveNix.StringUtil(null, 0);
                // Each entry starts with a store name and a colon, and doDeleteEv matches on these
                // prefixes, so any change to this text must be mirrored there.
                lis.add("My : (個人)");
                lis.add("TrustedPublisher: (直接信頼された発行者)");
                lis.add("TrustedPeople: (直接信頼されたユーザ)");
                lis.add("AuthRoot: (サードパーティCA)");
                lis.add("CertificateAuthority: (中間CA)");
                lis.add("Root: (ルートCA)");
                lis.add("Disallowed: (失効)");
                ifm.set_selectList(1, ref lis, "CertStore: 証明書ストアの選択", true);

                TorveNix.StringUtil lis2 = new TorveNix.StringUtil(null, 0);
                lis2.add("CurrentUser: 現在のユーザ");
                if (_isElevatedPrivileges)
                    lis2.add("LocalMachine: PC共通");
                else
                    lis2.add("☒LocalMachine: PC共通 ☜ 特権レベルで起動してないので使用不可!");
                ifm.set_selectList(3, ref lis2, "X.509 StoreLocation", true);

                ifm.set_checkBox1("選択後に内容を表示する", false, 0, null);

                ifm.Obligatory = 5;
                // The handler is registered before ShowDialog, so it is in place when the form is
                // shown.
                ifm.addEv_OnInputEnd(this.doDeleteEv);
                ifm.ShowDialog(_f1);
            }
            catch (Exception ex)
            {
                eLog("[doDelete]" + ex.ToString());
            }

            return;
        }

        private void doDeleteEv(object s, KjFormClassNs.InputEndEventArgs ev)
        {
            string FUNC = "[doDeleteEv]";
            X509Certificate2 cert = null;
            X509Store store = null;

            log(FUNC + TorveNix.KjString.str_Enter);
            // A false result ends the handler before any store is opened.
            if (ev.result == false)
                return;

            try
            {
                // The disabled entry has to be caught here. Its ☒ prefix keeps it from matching
                // "LocalMachine:" below, so it would otherwise fall back to CurrentUser.
                if (ev.Select3.StartsWith("☒LocalMachine:"))
                {
                    _f1.showUACmessage();
                    return;
                }


                //Store storage designation: Mandatory required
                StoreName storeName = StoreName.My;
                // If nothing matches, StoreName.My is kept. The first entry relies on this: "My :
                // (個人)" has a space before its colon and matches none of these prefixes.
                if (ev.Select1.StartsWith("TrustedPublisher:"))
                    storeName = StoreName.TrustedPublisher;
                else if (ev.Select1.StartsWith("TrustedPeople:"))
                    storeName = StoreName.TrustedPeople;
                else if (ev.Select1.StartsWith("AuthRoot:"))
                    storeName = StoreName.AuthRoot;
                else if (ev.Select1.StartsWith("CertificateAuthority:"))
                    storeName = StoreName.CertificateAuthority;
                else if (ev.Select1.StartsWith("Root:"))
                    storeName = StoreName.Root;
                else if (ev.Select1.StartsWith("Disallowed:"))
                    storeName = StoreName.Disallowed;

                //Storage location designation: Required
                StoreLocation loca = StoreLocation.CurrentUser;
                if (ev.Select3.StartsWith("LocalMachine:"))
                    loca = StoreLocation.LocalMachine;

                //Set store storage etc and open
                store = new X509Store(storeName, loca);
                try
                {
                    // OpenExistingOnly makes a missing store fail instead of being created, and
                    // ReadWrite is needed for the later Remove. On failure, a message box shows
                    // the selected store text and location, and the handler returns.
                    store.Open(OpenFlags.ReadWrite | OpenFlags.OpenExistingOnly);
                }
                catch
                {
                    KjFormClassNs.KjMessageBox mb = new KjFormClassNs.KjMessageBox(_f1.Left + 10, _f1.Top + 10, _f1.Colors,
                        "ok", "", "指定された証明書ストア \"" + ev.Select1 + "\" (" + loca + ") は無効です", null, null, null);
                    mb.ShowDialog(_f1);
                    return;
                }

                log(FUNC + "Store Information");
                log(FUNC + " Number of certificates in the store: " + store.Certificates.Count);
                log(FUNC + " Store location: " + store.Location);
                log(FUNC + " Store name: " + store.Name);

                X509Certificate2Collection collection, selected;
                collection = store.Certificates;
                selected = X509Certificate2UI.SelectFromCollection(collection,
                    "Select an X509 Certificate",
                    "Choose a certificate to examine.", X509SelectionFlag.SingleSelection);

                // With SingleSelection, at most one certificate comes back. If the user chooses
                // none, indexing throws, and the catch below closes the store and logs the error.
                cert = selected[0];
            }
            catch (Exception ex)
            {
                if (store != null)
                {
                    try { store.Close(); }
                    catch{}
                }
                eLog(FUNC + ex.ToString());
                return;
            }

            // The certificate is removed below whether or not it is displayed. A failure while
            // displaying it closes the store and returns before anything is removed.
            if (ev.check1 == 1)
            {
                //Display content
                try
                {
                    X509Certificate2UI.DisplayCertificate(cert);
                }
                catch (Exception ex)
                {
                    try { store.Close(); }
                    catch { }
                    eLog(FUNC + ex.ToString());
                    return;
                }
            }

            //Delete specified certificate
            try
            {
                // Remove acts on the store that was opened read-write above.
                store.Remove(cert);
            }
            catch (Exception ex)
            {
                if (store != null)
                {
                    try { store.Close(); }
                    catch { }
                }
                eLog(FUNC + ex.ToString());
            }

            // This close runs on every path that reaches here, including after a logged removal
            // failure.
            if (store != null)
            {
                try { store.Close(); }
                catch { }
            }
            return;
        }
    }
}
