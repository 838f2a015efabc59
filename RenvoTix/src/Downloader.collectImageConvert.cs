/*
 * Implements three script commands, each of which reads its parameters from the TripleStr filled
 * in by get_hkey_rslt and writes its outcome as a string into the result variable from that same
 * call. The image-collection command does not show its dialog directly: it opens a wait entry
 * keyed by waitId, posts the dialog to the form's thread with BeginInvoke and returns "OK:" at
 * once. The dialog handler later closes that wait with an OK or NG result. The HTTP conversion
 * command either decompresses raw data or dechunks and unzips a captured HTTP file. The mail
 * command forwards a source and a deletable flag to the main form and reports the string it gets
 * back.
 */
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
            string LogPrefix = "[comm_collectImageDialog][Id=" + mother.ExecId + "]";
            string kStr;
            // The wait key joins this execution's id with the current time, and the dialog handler
            // uses the same key to post its result.
            string waitId = mother.ExecId + "_" + KjTime.Now.ToString();
            // The value stays -1 until inpWaitSetStart returns, so the catch block can tell
            // whether a wait entry was opened.
            int ivkIdx = -1;
            TripleStr ts = null;
            object objRslt = null;
            KjMacro.varType varTypeRslt = KjMacro.varType.unknown;

            try
            {
                mother.uLog(LogPrefix + KjString.str_Enter);

                // A nonzero value from get_hkey_rslt is passed straight back to the caller, and no
                // result variable is written.
                int ret = get_hkey_rslt(mother, comm, LogPrefix, out ts, out objRslt, out varTypeRslt);
                if (ret != 0)
                {
                    return ret;
                }

                // When O:waitId names a variable, that variable receives the wait key, so the
                // script can later wait on this dialog.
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
                // An empty src is reported through the result variable and the error log, but the
                // method still returns 0.
                if (KjString.isNOZLS(src))
                {
                    // not defined,
                    kStr = LogPrefix + " ? src=";
                    mother.setValue_fromString(kStr, objRslt, varTypeRslt);
                    mother.uLogError(kStr);
                    return 0;
                }

                if (mother.isFlagged(ts, "src.isFile"))
                {
                    src_isArea = true;
                }

                // The file check applies only when the src.isFile flag is set. Otherwise src is
                // passed on to the dialog without being checked.
                if (src_isArea && !KjFile.Exists(src, true))
                {
                    kStr = LogPrefix + " File NotFound, src=" + src;
                    mother.setValue_fromString(kStr, objRslt, varTypeRslt);
                    mother.uLogError(kStr);
                    return 0;
                }


                object[] parms;

                parms = new object[4];
                parms[0] = mother;
                parms[1] = waitId;
                parms[2] = src;
                parms[3] = src_isArea;

                // The wait entry is opened before BeginInvoke, so a result posted by the dialog
                // always finds its key already registered.
                ivkIdx = inpWaitSetStart(waitId);
                DLG_p1 dlg = new DLG_p1(dlg_collectImageDialog);
                Object[] dlgParms = new Object[1];
                dlgParms[0] = parms;
                // BeginInvoke only queues the dialog on the form's thread, so the "OK:" below
                // means the dialog was started, not that it has finished.
                _form.BeginInvoke(dlg, dlgParms);

                mother.uLog(LogPrefix + " ivkIdx=" + ivkIdx + ", waitId=" + waitId);

                mother.setValue_fromString("OK:", objRslt, varTypeRslt);
                mother.uLog(LogPrefix + KjString.str_End);
                return 0;
            }
            catch (System.Exception e)
            {
                kStr = LogPrefix + e.ToString();
                // A failure result is posted only when inpWaitSetStart returned a non-negative
                // index, so a wait that was opened also gets closed on error.
                if (ivkIdx >= 0)
                {
                    inpWaitSetResult(waitId, KjString.NG_PREFIX + kStr);
                }
                mother.setValue_fromString(KjString.NG_PREFIX + kStr, objRslt, varTypeRslt);
                mother.uLogError(kStr);
            }
            return 0;
        }
        private void dlg_collectImageDialog(Object objx)
        {
            const string LogPrefix = "[dlg_collectImageDialog]";
            // This placeholder gives the catch block a key to report against if unpacking fails
            // before parms[1] is read.
            string waitId = "*";
            try
            {
                log(LogPrefix + KjString.str_Enter);

                // The array order must match the one built in comm_collectImageDialog: macro, wait
                // key, source string, then the src.isFile flag.
                Object[] parms = objx as Object[];
                KjMacro mother = parms[0] as KjMacro;
                waitId = parms[1] as string;
                string src = parms[2] as string;
                bool src_isArea = (bool)parms[3];

                Form3_collectImageUrl form = new Form3_collectImageUrl(_f1, _form);
                form.collectImageUrl(src, src_isArea);

                // Reaching this line means collectImageUrl returned without throwing, and only
                // that case posts OK_PREFIX to the wait entry.
                inpWaitSetResult(waitId, KjString.OK_PREFIX);
                log(LogPrefix + KjString.str_End);
            }
            catch (System.Exception e)
            {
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
                // The skip value is read as a long with a default of 0 and then cast to int.
                int     skip = (int)((mother.getLongValue(ts, "skip", 0L)));

                // In decompress-only mode, bytes from src take priority, and a file is looked up
                // only when there are none. In the other mode, a file is always required.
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
                // If dest.Dir is missing or does not exist, the output goes to the main form's
                // WorkDir.
                if (!KjDir.Exists(destdir, true))
                {
                    destdir = _f1.WorkDir;
                }

                string  destname = mother.getStrValue(ts, "dest.MidName");
                // If no middle name is given, the current time is used as the output name part.
                if (KjString.isNOZLS(destname))
                {
                    destname = KjTime.Now.ToString();
                }

                HttpDataConvert.CompressType cmpType = HttpDataConvert.CompressType.unknown;  
                kStr = mother.getStrValue(ts, "type");
                // Only the first three letters matter, and case is ignored, so "GZIP", "gzip-data"
                // and "Gzi" all select Gzip. Any other value, or none, leaves the type as unknown.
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
                    // Only one of srcbuf and filename is set here, because the filename lookup is
                    // skipped whenever srcbuf holds data.
                    kStr = HttpDataConvert.unGzip(cmpType, srcbuf, filename, skip, destdir, destname, out destName, _log);
                }
                else
                {
                    HttpDataConvert converter = new HttpDataConvert(filename, _f1.WorkDir, _log);
                    // A capture with a body length below 1 is reported as an error before any
                    // conversion is tried.
                    if (converter.getBodyLength() < 1)
                    {
                        kStr = KjString.NG_PREFIX + " Body data empty, " + filename;
                        mother.uLogError(LogPrefix + kStr);
                        mother.setValue_fromString(kStr, objRslt, varTypeRslt);
                        return 0;
                    }
                    kStr = converter.dechunk_and_unzip(destdir, destname, out destName);
                }

                // O:destfile is written before the result is checked, so it is set even when the
                // conversion returns an NG string.
                mother.setCommandOutputParam(ts, "O:destfile", destName);

                // Failure is detected only by the NG_PREFIX at the start of the returned string,
                // and that string is stored in the result either way.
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

                // openMailFolderWrapper produces the whole result string, and this command stores
                // it unchanged.
                kStr = _f1.openMailFolderWrapper(src, deletable);

                mother.setValue_fromString(kStr, objRslt, varTypeRslt);
                return 0;
            }
            catch (System.Exception e)
            {
                mother.uLogError(LogPrefix + e.ToString());
                // Unlike the other two commands, an exception here returns 2 and leaves the result
                // variable unwritten.
                return 2;
            }
        }
        #endregion
    }
}
