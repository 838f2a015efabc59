/*
 * Implements a macro command that maps a key to a folder under the application's base directory,
 * reports through a result variable whether that folder exists, and writes the folder path to an
 * output variable. It parses the arguments with get_hkey_rslt, reads the key, picks a folder, then
 * sets both outputs; any exception is logged and turned into code 2.
 */
using System;
using System.Collections;
using System.Security.Cryptography;
using KjCrypt;
using TorveNix;
using PellaLin;

namespace RenvoTix
{
    partial class Downloader
    {
        private static TorveNix.MonitoredInt	Id = KjMacroExNs.KjMacroEx.Id;
        private static Hashtable Ids = KjMacroExNs.KjMacroEx.Ids;

        public delegate void DLG_p1(object p1);
        private delegate void DLG_p2(object p1, object p2);

        #region dirName
        private int comm_getViewDir(KjMacro mother, KjString comm)
        {
            //$GetViewDir (key:ELVATO_HOME, O:dir, O:hkeyRslt)

            string	logPrefix = "[comm_getViewDir][Id=" + mother.ExecId + "]";
            string	dirName;
            TripleStr ptTripleStr = null;

            object	p_ans = null;
            KjMacro.varType obtainedType = KjMacro.varType.invalid;

            try
            {
                mother.uLog(logPrefix + KjString.str_Enter);

                // A nonzero code from argument parsing is returned unchanged, so neither output is
                // written.
                int errCode = get_hkey_rslt(mother, comm, logPrefix, out ptTripleStr, out p_ans, out obtainedType);
                if (errCode != 0) return errCode;

                string key = mother.getStrValue(ptTripleStr, "key");

                // An empty or unmatched key leaves dirName empty, and that empty path still goes
                // through the existence check and is written to O:dir.
                dirName = "";

                if (!KjString.isNOZLS(key))
                {
                    // The ELVATO_HOME test is a substring match, not a prefix match, and it runs
                    // first, so any key containing that text yields the base folder even if it
                    // also starts with another keyword.
                    if ( key.IndexOf ( "ELVATO_HOME", StringComparison.OrdinalIgnoreCase ) >= 0 ) {
                        dirName = _f1.BaseDir;
                    }
                    else if (key.StartsWith ( "macro", StringComparison.OrdinalIgnoreCase ) ) {
                        dirName = _f1.BaseDir + @"\ctrl\macro";
                    }
                    else if (key.StartsWith ( "downl", StringComparison.OrdinalIgnoreCase ) ) {
                        dirName = _f1.BaseDir + @"\downloadMacro";
                    }
                    else if (key.StartsWith ( "antia", StringComparison.OrdinalIgnoreCase ) ) {
                        dirName = _f1.BaseDir + @"\ctrl\antiAdList";
                    }
                    else if (key.StartsWith ( "mBox", StringComparison.OrdinalIgnoreCase ) ) {
                        dirName = _f1.BaseDir + @"\mbox";
                    }
                }

                // The result variable gets the OK prefix only when the chosen folder exists; O:dir
                // is set in both cases.
                if (KjDir.Exists(dirName, false)) {
                    mother.setValue_fromString ( KjString.OK_PREFIX, p_ans, obtainedType);
                }
                else {
                    mother.setValue_fromString ( KjString.NG_PREFIX, p_ans, obtainedType);
                }

                mother.setValue_fromString ( ptTripleStr, "O:dir", dirName);

                return 0;   // and terminate this command; Return NORMAL code
            }
            catch(Exception ex)
            {
                mother.uLogError(logPrefix + ex.ToString());

                // Code 2 marks a caught exception, as opposed to 0 for a normal end.
                return 2;
            };
        }
        #endregion dirName
    }
}
