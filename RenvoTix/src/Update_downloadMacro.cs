/*
 * Polls a configured list of update servers on a background thread and keeps a local folder of
 * downloaded macro zips in step with each server's info text. execute allows one run per 30
 * minutes and starts accessServer_th, which walks the server list. For each server it skips any
 * server stamped in _f1.Reg within the last 120 minutes, fetches the info page with retries and
 * redirect following, and compares its MD5 with the stored one. When the text has changed, each
 * "File:" line either downloads and unpacks a zip or deletes a local copy. Downloaded files are
 * named by the MD5 of their URL.
 */
using System;
using System.Text;
using TorveNix;
using KjTcpIp;

namespace RenvoTix
{
    public class Update_downloadMacro
    {
        private Form1 _f1;
        private TorveNix.DbgLog _log;
        private StringUtil _cfg;
        private ProxySet _prxSet;
        private string _dlMacroDir;
        /// <summary>
        /// Minimum gap between runs started by execute, in seconds; 30 * 60 gives 1800.
        /// </summary>
        private long _intavalSec = 30 * 60;
        /// <summary>
        /// Earliest time, in seconds, at which execute may start another run; it starts at 0, so
        /// the first call always runs.
        /// </summary>
        private long _execTimeSec;

        private void log(string str)
        {
            if (_log == null)
                return;

            _log.wLog("[Update_downloadMacro]" + str);

            return;
        }

        private void eLog(string str)
        {
            log("[!]" + str);
            return;
        }

        public Update_downloadMacro(Form1 f1)
        {
            string fname;

            _f1 = f1;
            _cfg = f1.get_cfg();
            _log = f1.Log;
            _prxSet = f1.PROXY;

            //Application base folder
            _dlMacroDir = f1.BaseDir + "\\downloadMacro";

            //To prevent size increase, initial file deletion
            StringUtil files = KjDir.get_fileList(_dlMacroDir, "*.zip", -1);
            // The zips are cleared on every construction, so the Exists check in get_settingFile
            // only prevents a repeat download within one run of the application.
            while ((fname = files.getTop(true)) != null)
                KjFile.Delete(fname);

            return;
        }

        public bool execute()
        {
            bool rt;

            // Throttle: a call arriving before _execTimeSec returns false without starting a
            // thread.
            if (_execTimeSec > KjTime.NowInSec)
                return false;

            // The next slot is reserved before the thread starts, so a failed go() still waits the
            // full interval.
            _execTimeSec = KjTime.NowInSec + _intavalSec;

            Threader th = new Threader(new Threader.X(accessServer_th), new object[] { "dummy" });
            th.priority = -2;
            rt = th.go();

            return rt;
        }

        /// <summary>
        /// Returns the semicolon-separated value of DownloadMacro.updateServer.list as a list, or
        /// null when the setting is absent or yields no entries.
        /// </summary>
        private StringUtil get_servList()
        {
            string str;

            str = _cfg.getValue_wM("DownloadMacro.updateServer.list", null);
            if (str == null)
                return null;

            StringUtil list = new StringUtil(null, 0);
            list.split_byString(str, ";", false, null);
            list.deleteAllIfEmpty(7);
            if (list.Length < 1)
                return null;

            return list;
        }

        private void accessServer_th(object[] prm)
        {
            string str2, url, regKey;
            int i;
            HttpAccess http;

            string FUNC = "[accessServer_th]";
            log(FUNC + KjString.str_Enter);

            StringUtil list = get_servList();
            if (list == null)
            {
                log(FUNC + " End, empty");
                return;
            }

            // Both loops re-check _f1.AYUMI, so clearing it stops work between servers and between
            // file lines.
            while (_f1.AYUMI)
            {
                url = list.getTop(true);
                if (url == null)        //No more data
                    break;

                // This inner loop runs at most once; each break leaves the current server and
                // moves on to the next URL.
                while (_f1.AYUMI)
                {
                    regKey = get_regKey(url);
                    if (regKey == null)
                        break;

                    if (isCheckedRecently(regKey) == true)
                    {
                        log(FUNC + " Recently checked: " + url);
                        break;
                    }

                    http = null;
                    // Up to three attempts; http stays null only if every attempt returned null.
                    for (i = 0; i < 3; i++)
                    {
                        log(FUNC + "[" + i + "] Accessing " + url + " ...");
                        http = get_httpInfo(url);
                        if (http != null)
                            break;
                    }

                    if (http == null)
                    {
                        eLog(FUNC + " get_httpInfo() retry out, url=" + url);
                        break;
                    }

                    str2 = http.PageTextBody;
                    // infoDataIsChanged stores the new hash before any file is processed.
                    if (infoDataIsChanged(url, str2) == false)
                    {
                        log(FUNC + " NotChanged");
                        break;
                    }

                    log(FUNC + " Changed");
                    bool allOk = true;
                    StringUtil strArray = new StringUtil(null, 0);
                    strArray.split_byLine(str2);
                    while (_f1.AYUMI)
                    {
                        if ((str2 = strArray.getTop(true)) == null)
                            break;

                        if (str2.StartsWith("File:"))
                            if (get_settingFile(str2) == false)
                                allOk = false;
                    }

                    // Clearing the stored hash when a file line failed or the run was stopped
                    // makes the next run see the info text as changed and retry every line.
                    if (allOk == false || _f1.AYUMI == false)
                        _f1.Reg.setString("downloadMacroList.Info." + url.Replace(':', '：'), "");

                    break;
                }

                if (_f1.AYUMI == false)
                    break;
            }

            log(FUNC + KjString.str_End);
            System.Threading.Thread.CurrentThread.Abort();
        }

        private string get_regKey(string url)
        {
            KjString ks = new KjString(url);
            if (ks.Divide("://") == false)
                return null;

            ks.useLatter();
            if (ks.NOZLS)
                return null;

            ks.swap_str(':', "：");
            return "downloadMacroList.Update." + ks.String;
        }

        /***
         * If regDb not found, register and return false.
         * Check after regDb update interval.
         ***/
        private bool isCheckedRecently(string regKey)
        {
            int time;

            // A missing or non-positive stamp also records the current minute before reporting
            // "not checked".
            if ((time = _f1.Reg.get_asInt(regKey, 0)) < 1)
            {
                isCheckedRecently_regUpdate(regKey);
                return false;
            }

            long ltime = KjTime.NowInSec / 60;
            if ((time + 120) > (int)ltime)   //Still include 2 hours, return "checked"
                return true;

            isCheckedRecently_regUpdate(regKey);
            return false;
        }

        private void isCheckedRecently_regUpdate(string regKey)
        {
            long nowMin;
            int iMin;

            nowMin = KjTime.NowInSec / 60;
            // Minutes are narrowed to int to match the get_asInt read in isCheckedRecently.
            iMin = (int)nowMin;

            _f1.Reg.setString(regKey, iMin.ToString());

            return;
        }

        //Check infomation text is changed.
        private bool infoDataIsChanged(string url, string info)
        {
            if (KjString.isNOZLS(url))
                return false;

            string key = "downloadMacroList.Info." + url.Replace(':', '：');
            // An empty page drops every stored key under this URL's info key and counts as
            // unchanged.
            if (KjString.isNOZLS(info))
            {
                _f1.Reg.unregAllKeys(key);
                return false;
            }

            string md5Hash = "X2";
            // The ref string receives the hash; a null return means hashing failed, which is
            // treated as unchanged.
            if (EncDec.get_MD5hash(info, "UTF-8", ref md5Hash) == null)
                return false;

            string oldMD5 = _f1.Reg.getString(key, "");
            if (oldMD5.Equals(md5Hash))
                return false;

            _f1.Reg.setString(key, md5Hash);
            return true;
        }

        private HttpAccess get_httpInfo(string url)
        {
            string str2, FUNC = "[get_httpInfo]";
            int i;

            log(FUNC + KjString.str_Enter + ", " + url);
            HttpAccess http = null;

            string url0 = url;
            // Follows up to eight relocations, each time requesting the new URL. If the eighth
            // response is still relocated, that response is returned as it is.
            for (i = 0; i < 8; i++)
            {
                if (KjString.isNOZLS(url0))
                    return null;

                http = new HttpAccess(null, url0, null, false, _f1.Colors.WorkDir);
                http.log = _log;
                http.minimumWaitMsec = 4000;
                string server;
                int port;
                bool doPrx;

                _prxSet.getServer(url0, out server, out port, out doPrx);

                // Any header-setup or fetch failure returns null, which the caller's retry loop in
                // accessServer_th counts as one failed attempt.
                if (http.init_getHeader(server, port, _prxSet.AbsoluteURI, false) == false)
                    return null;

                if (http.getWebPage(30, i, doPrx) == false)
                    return null;

                if ((str2 = http.isRelocated(3)) == null)
                    break;

                url0 = str2;
            }

            return http;
        }

        /// <summary>
        /// The line is split at colons. "File:latest:&lt;url&gt;" downloads &lt;url&gt; unless its
        /// local file already exists. Any other middle word, such as "File:x:&lt;url&gt;", deletes
        /// the local copy of &lt;url&gt;. Returns false only on a malformed line or a failed
        /// download or unpack.
        /// </summary>
        private bool get_settingFile(string str)
        {
            string FUNC = "[get_settingFile]";
            log(FUNC + KjString.str_Enter + ", " + str);

            KjString ks = new KjString(str);
            if (ks.Divide(":") == false)
                return false;

            ks.useLatter();

            //Download_now
            if (ks.StartsWith_igC("latest:"))
            {
                if (ks.Divide(":") == false)
                    return false;

                ks.useLatter();

                string localFname;
                localFname = get_localFname(ks);
                if (localFname == null)
                    return false;

                if (KjFile.Exists(localFname))
                {
                    log(FUNC + " Exists \"" + localFname + "\", (" + ks.String + ")");
                    return true;
                }

                // For users who are not registered, a notice is shown and true is returned, so the
                // stored hash is kept and the line is not retried until the info text changes.
                if (_f1.Util.RegularUser == false)
                {
                    KjFormClassNs.PopupMessage.execBy_DLG(_f1, "サーバに最新のダウンロードマクロがありますが、\r\nまだ「正規ユーザ」登録されていない為、\r\n自動更新は実行されません。\r\nFile: " + ks.String, 30,
                        KjFormClassNs.PopupMessage.DispMode.Normal, _f1.Colors);
                    return true;
                }

                HttpAccess http = get_httpInfo(ks.String);
                if (http == null)
                    return false;

                // Fewer than one byte received counts as a failed download.
                if (http.get_recvBinary(localFname) < 1)
                    return false;

                //Ok, Download happened
                log(FUNC + " Downloaded as \"" + localFname + "\", (" + ks.String + ")");

                KjFormClassNs.PopupMessage.execBy_DLG(_f1, "DownloadMacro updated. Zip file is downloaded.\r\nFrom: " + ks.String + "\r\nSaved as: " + localFname, 5,
                    KjFormClassNs.PopupMessage.DispMode.Normal, _f1.Colors);

                unzipWrite(localFname);
                // unzipWrite deletes the zip when unpacking throws, so the file's existence
                // reports whether unpacking succeeded.
                return KjFile.Exists(localFname);
            }

            //Delete file
            if (ks.Divide(":") == false)
                return false;

            ks.useLatter();

            string localFname2;
            localFname2 = get_localFname(ks);
            log(FUNC + " Delete \"" + localFname2 + "\", (" + ks.String + ")");
            KjFile.Delete(localFname2);

            return true;
        }

        /// <summary>
        /// Maps a URL to a stable file name in _dlMacroDir, using the MD5 of the trimmed URL plus
        /// its extension. For example, ".../macro.zip" gives "&lt;_dlMacroDir&gt;\&lt;md5&gt;.zip".
        /// Returns null for an empty URL, one without a dot, or a hashing failure.
        /// </summary>
        private string get_localFname(KjString url)
        {
            // Spaces, tabs and ideographic spaces are trimmed first, so padded and unpadded forms
            // of the same URL hash to the same name.
            url.Trim(null, " \t\u3000".ToCharArray());

            if (url.NOZLS)
                return null;

            int idx = url.lastIndexOf(-1, 0, ".", false);
            if (idx < 0)
                return null;

            string ext = url.substring(idx, false);

            string name = "x2";
            if (EncDec.get_MD5hash(url.String, "UTF-8", ref name) == null)
                return null;

            return _dlMacroDir + "\\" + name + ext;
        }

        //Unzip the downloaded file and write its contents
        public void unzipWrite(string srcPath)
        {
            // Unpacks into _dlMacroDir with Shift_JIS text encoding. Any exception is logged and
            // the zip removed, which get_settingFile reads as failure.
            try
            {
                UpdateEngineCore upd = new UpdateEngineCore(_f1, _dlMacroDir, false);
                string henrietta;

                if (_f1.DebugNow)
                    henrietta = "";
                else
                    henrietta = null;

                StringUtil files = null;
                Encoding enc = TextEnc.getEncoding("Shift_JIS");
                upd.unzipAndWrite(srcPath, enc, true, ref files, ref henrietta);

                // A non-empty henrietta returned by unzipAndWrite is handed to _f1.Henrietta.
                if (KjString.notNOZLS(henrietta))
                    _f1.Henrietta.add_wM(henrietta);
            }
            catch (Exception ex)
            {
                eLog("[unzipWrite] " + ex.Message + ", " + srcPath);
                KjFile.Delete(srcPath);
            }

            return;
        }
    }
}
