/*
 * Copies a picture into the account's local upload folder, optionally lets an OnUpload macro
 * cancel the upload, shrinks the copy to a limit read from a file, and sends it by FTP to the
 * account's web space. upload is the entry point: it checks the account's FTP settings and creates
 * the shared ftpUpload object, then either runs upload_th_inside on the calling thread or starts a
 * background thread whose result reaches dlg_ftpUploadEnd on the form thread. upload_th_inside
 * fills the page template, uploads the picture's page, patches the next-link marker in the
 * previous page, appends to the local _fileInfo.txt and _index.html records and rebuilds
 * index.html. All templates, the size limit, the macro and these records live in the per-account
 * folder from get_ftpUploadDir, so each upload reads what earlier uploads wrote there.
 */
using System;
using System.Text;
using TorveNix;

namespace twitteryGirls
{
    /// <summary>
    /// One instance handles one picture. The constructor only stores the inputs, and nothing
    /// happens until upload is called; _imgfile_copy and _imgfile_comment are changed during the
    /// run, and the changed values are what later steps and the result handler see.
    /// </summary>
    public class ftpUpload_geo
    {
        private twGirlsForm _f1;
        private AccountContainer _ac;
        /// <summary>
        /// Created in upload before either path runs upload_th_inside, which uses this one object
        /// for every transfer and disconnects it at the end.
        /// </summary>
        private ftpUpload _ftp;
        private string _imgfile_orig;
        /// <summary>
        /// Path of the working copy in the upload folder. It stays null until upload_th_inside
        /// makes the copy, and it is repointed if the shrunk image has to take a name with an rs
        /// suffix.
        /// </summary>
        private string _imgfile_copy;
        /// <summary>
        /// upload_th_inside overwrites this with its HTML-escaped form, so the index entry built
        /// later also uses the escaped text.
        /// </summary>
        private string _imgfile_comment;
        /// <summary>
        /// Set only when debug mode is on at construction; log and eLog write nothing while it is
        /// null.
        /// </summary>
        private TorveNix.DbgLog _log;
        /// <summary>
        /// The default page template puts this placeholder in the next-link cell. The following
        /// upload replaces it with a link to the newer page, after which the page no longer holds
        /// the marker.
        /// </summary>
        private static readonly string Marker_NextLink = "<!-- NEXT_LINK -->";
        /// <summary>
        /// Static, so all instances share it. Each upload advances it by one and puts its
        /// three-digit form into the file name, which keeps names apart when two uploads get the
        /// same time string.
        /// </summary>
        private static TorveNix.MonitoredInt UploadSeqNum = new TorveNix.MonitoredInt(0);

        private delegate void DLG_p3(object p1, object p2, object p3);

        /// <summary>
        /// Both helpers prefix entries with the class tag, and eLog adds [!] so that errors stand
        /// out in the log.
        /// </summary>
        private void log(string mess) { if (_log != null) _log.wLog("[ftpUpload_geo]" + mess); }
        private void eLog(string str) { if (_log != null) _log.wLog("[!][ftpUpload_geo]" + str); }

        /// <summary>
        /// Queues the delegate on the form's thread with BeginInvoke and returns without waiting.
        /// Any exception from BeginInvoke is swallowed, so in that case the result is dropped
        /// without a log entry.
        /// </summary>
        private void execDlg_p3(DLG_p3 mDLG, object p1, object p2, object p3)
        {
            try
            {
                _f1.BeginInvoke(mDLG, new object[] { p1, p2, p3 });
            }
            catch { }
        }

        /// <summary>
        /// Only stores its arguments. Debug logging is bound here, so switching debug mode on later
        /// does not give this instance a log.
        /// </summary>
        public ftpUpload_geo(twGirlsForm f1, AccountContainer ac, string imgfile, string comment)
        {
            try
            {
                _f1 = f1;
                if (twGirlsForm.DebugNow) { _log = f1.Log; }
                _ac = ac;
                _imgfile_orig = imgfile;
                _imgfile_copy = null;
                _imgfile_comment = comment;
            }
            catch { }
        }

        /// <summary>
        /// Prepares the account folder ahead of uploads by writing the default page, index and
        /// page-link templates wherever they are absent, and by making sure an OnUpload macro file
        /// exists. An existing macro is left alone. Otherwise the shared macro from the program's
        /// ctrl\macro folder is copied, and a minimal macro is written only when that source is
        /// missing or the copy call returns null.
        /// </summary>
        public void createTemplate(ftpUpload.WebServerId webId)
        {
            html_getPageTemplate(webId);
            html_getIndexTemplate(webId);
            html_getPageTemplate_pageLink();
            if (KjFile.Exists(macro_OnUpload, false)) { return; }

            string srcMacro = _f1.BaseDir + "\\ctrl\\macro\\_macro_OnUpload.txt";
            if (KjFile.Exists(srcMacro, true) && KjFile.copyFileAtoB(srcMacro, macro_OnUpload, true) != null)
            { return; }

            // The fallback macro contains just an empty OnUpload block, so upload_th_inside finds
            // a macro file to run.
            KjLog w = new KjLog(macro_OnUpload, true);
            w.writeText_openAfresh((string)null, true);
            w.writeText_one(":OnUpload{");
            w.writeText_one("end:" + KjString.CrLf + "}");
            w.Close();
        }

        /// <summary>
        /// Returns an NG_PREFIX message naming the first missing FTP setting. An empty web path is
        /// looked up from server and user and stored back on the account, so later uploads reuse
        /// it. With cft true, the whole upload runs on this thread and the page URL or an NG string
        /// is returned. Otherwise a background thread does the work, this method returns OK_PREFIX
        /// before anything is sent, and the result arrives through dlg_ftpUploadEnd.
        /// </summary>
        public string upload(bool cft)
        {
            try
            {
                if (string.IsNullOrEmpty(_ac.ftpServer)) { return KjString.NG_PREFIX + " No Server"; }
                if (string.IsNullOrEmpty(_ac.ftpUser)) { return KjString.NG_PREFIX + " No User"; }
                if (string.IsNullOrEmpty(_ac.ftpPassw)) { return KjString.NG_PREFIX + " No Passw"; }
                if (string.IsNullOrEmpty(_ac.ftpWebPath))
                {
                    bool hostFound;
                    _ac.ftpWebPath = ftpUpload.getWebHost(_ac.ftpServer, _ac.ftpUser, out hostFound);
                    if (string.IsNullOrEmpty(_ac.ftpWebPath)) { return KjString.NG_PREFIX + " No WebHost"; }
                }
                // Must be created before upload_th_inside runs on either path.
                _ftp = new ftpUpload(_f1, _ac.ftpServer, _ac.ftpUser, _ac.ftpPassw);
                if (cft) { return upload_th_inside(); }

                System.Threading.Thread th = new System.Threading.Thread(new System.Threading.ThreadStart(upload_th));
                // A background thread, so an upload still running does not keep the process alive
                // when the program exits.
                th.IsBackground = true;
                th.Start();
                return KjString.OK_PREFIX;
            }
            catch (Exception e)
            {
                return KjString.NGEX_PREFIX + e.ToString();
            }
        }

        /// <summary>
        /// Thread body for the asynchronous path. An NG result is only logged and nothing reaches
        /// the form. On success, the page URL, the account's long name and the final copy path go
        /// to dlg_ftpUploadEnd. _imgfile_copy is read only after upload_th_inside returns, so the
        /// handler sees the renamed copy when shrinking changed it.
        /// </summary>
        private void upload_th()
        {
            string ec = "[upload_th]";
            try
            {
                if (twGirlsForm.DebugNow)
                {
                    ec = ec + "[" + _ac.LongName + "]";
                    log(ec + KjString.str_Enter + ", " + _imgfile_orig);
                }
                string rslt = upload_th_inside();
                if (rslt.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                {
                    eLog(ec + rslt);
                    return;
                }
                execDlg_p3(new DLG_p3(dlg_ftpUploadEnd), rslt, _ac.LongName, _imgfile_copy);
                if (twGirlsForm.DebugNow) { log(ec + KjString.str_End); }
            }
            catch (Exception e)
            {
                eLog(ec + e.ToString());
            }
        }

        /// <summary>
        /// Per-account macro path. createTemplate puts a default macro here, and upload_th_inside
        /// runs it when the file exists.
        /// </summary>
        private string macro_OnUpload
        {
            get { return this.ftpUploadDir + "\\_macro_OnUpload.txt"; }
        }

        /// <summary>
        /// Runs one upload step by step and returns the picture page's URL, or an NG_PREFIX or
        /// NGEX_PREFIX string from the first required step that fails. The order matters: the copy
        /// must exist before the macro and the shrinking work on it, and the picture URL is needed
        /// to name and fill the page. The previous link must be read from _fileInfo.txt before this
        /// upload's record is appended, and index.html is rebuilt only after _index.html gains the
        /// new entry.
        /// </summary>
        private string upload_th_inside()
        {
            string ec = "[upload_th_inside]";
            try
            {
                if (twGirlsForm.DebugNow) { log(ec + KjString.str_Enter); }

                // A webId equal to the enum's default value stops the upload before any file is
                // copied.
                ftpUpload.WebServerId webId = ftpUpload.get_webServerId(_ac.ftpServer);
                if (webId == default(ftpUpload.WebServerId))
                { return KjString.NG_PREFIX + "BadServer:"; }

                // One tick value feeds both the displayed timestamp and the name parts, so the
                // page and the file name show the same time.
                long now = KjTime.Now;
                string timestamp = KjTime.convTicksToString(now, string.Empty);
                string[] origInf = KjFile.get_fInfStrings(_imgfile_orig);
                string[] timeStr = KjTime.convTicksToString(now, (string)null, (string)null);
                // Example: with time parts A and B, screen name abc, the counter giving 7 and an
                // original ending in .jpg, the copy is A_B_abc_007.jpg in the upload folder.
                // origInf[2] serves as the extension, as the rs rename below also shows.
                string baseName = timeStr[0] + "_" + timeStr[1] + "_" + _ac.ScreenName + "_"
                                    + UploadSeqNum.readAndAdd(1).ToString("000");
                string fname = baseName + "." + origInf[2];
                _imgfile_copy = this.ftpUploadDir + "\\" + fname;
                // All later work uses the copy, so the macro and the shrinking never change the
                // original. Success is judged by whether the copy exists, not by the copy call's
                // return value.
                KjFile.copyFileAtoB(_imgfile_orig, _imgfile_copy, true);
                if (!KjFile.Exists(_imgfile_copy, false))
                { return KjString.NG_PREFIX + "CopyError:" + _imgfile_orig; }

                string rslt = null;
                string macroFile = macro_OnUpload;
                // The macro gets, in order, the copy path, the account name, the screen name, the
                // comment and the original path. It runs before shrinking and transfer, so any
                // change it makes to the copy is what gets uploaded.
                if (KjFile.Exists(macroFile, false))
                {
                    StringUtil macroArgs = new StringUtil((StringUtil)null, 0);
                    macroArgs.add(_imgfile_copy);
                    macroArgs.add(_ac.Name);
                    macroArgs.add(_ac.ScreenName);
                    macroArgs.add(_imgfile_comment);
                    macroArgs.add(_imgfile_orig);
                    TwMacro twm = new TwMacro(_f1, macroArgs, macroFile, _f1.Config, _f1.Env, _f1.KTT, _f1.PROXY, _log);
                    rslt = twm.exec(_f1.Env.WorkDir, _f1, true);
                    log(ec + " twm.exec() returned " + rslt);
                    // If the macro's first output line starts with false, in any letter case, the
                    // upload is cancelled and the copy stays in the folder.
                    if (twm.MacroOutput != null)
                    {
                        string top = twm.MacroOutput.getTop(false);
                        if (top != null && top.StartsWith("false", StringComparison.OrdinalIgnoreCase))
                        {
                            _f1.showUserMessage_cft(null, _ac.LongName + ": OnUpload macro returned false, Upload is canceled.", false);
                            return KjString.NG_PREFIX + "MACRO_FALSE:";
                        }
                    }
                    // Any other outcome, including no output at all, lets the upload go on after
                    // the exec result is shown to the user.
                    _f1.showUserMessage_cft(null, _ac.LongName + ": OnUpload macro result is: " + rslt, true);
                }

                // The first line of this file holds a decimal limit, and html_getPageTemplate
                // writes a default when the file is missing. Text that fails to parse leaves the
                // limit at 0, and any value below 512 skips shrinking entirely.
                string sizeLimitFile = this.ftpUploadDir + "\\_sizelimit.txt";
                if (KjFile.Exists(sizeLimitFile, false))
                {
                    rslt = KjLog.readTopLine(sizeLimitFile, false);
                    if (!string.IsNullOrEmpty(rslt))
                    {
                        long szLimit = 0L;
                        try { szLimit = Convert.ToInt64(rslt, 10); }
                        catch { }
                        if (szLimit >= 512L)
                        {
                            log(ec + " sz_limit=" + szLimit);
                            KjFormClassNs.KjGraphics kjG = new KjFormClassNs.KjGraphics();
                            if (twGirlsForm.DebugNow) { kjG.log = _log; }
                            // An NG result, or a result that names the copy itself, means there is
                            // no separate reduced file to move into place.
                            rslt = kjG.get_reducedImage(_imgfile_copy, szLimit, 100L, _f1.Env.WorkDir);
                            log(ec + " get_reducedImage() returned " + rslt);
                            if (!rslt.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)
                                    && !KjFile.isSameFilename(_imgfile_copy, rslt))
                            {
                                // The reduced file has to take the copy's name so that the name
                                // built above is the one uploaded. After each failed rename the
                                // code waits 500 ms and forces a collection before trying again,
                                // up to 20 tries, which is about ten seconds in all.
                                bool renamed = false;
                                for (int tryCc = 0; tryCc < 20; tryCc++)
                                {
                                    if (twGirlsForm.DebugNow)
                                    { log(ec + "[Try:" + tryCc + "] renaming from " + rslt + " to " + _imgfile_copy); }
                                    string renamedFile = KjFile.Rename(rslt, _imgfile_copy, true);
                                    if (KjFile.Exists(renamedFile, false))
                                    {
                                        renamed = true;
                                        break;
                                    }
                                    System.Threading.Thread.Sleep(500);
                                    GC.Collect();
                                }
                                // If every rename failed, the reduced file moves to a sibling name
                                // with rs before the extension, so A_B_abc_007.jpg becomes
                                // A_B_abc_007rs.jpg. _imgfile_copy follows it, so that file is the
                                // one sent.
                                if (!renamed)
                                {
                                    string[] copyInf = KjFile.get_fInfStrings(_imgfile_copy);
                                    _imgfile_copy = copyInf[0] + "\\" + copyInf[1] + "rs." + copyInf[2];
                                    KjFile.Rename(rslt, _imgfile_copy, true);
                                }
                            }
                        }
                    }
                }

                StringUtil upFiles = new StringUtil((StringUtil)null, 0);
                upFiles.add(_imgfile_copy);
                string rsltMess;
                StringBuilder rsltInfo = null;
                // First transfer: the picture. Its URL is taken from the transfer report, so a
                // failed transfer returns before any page is built.
                rslt = _ftp.Upload(true, upFiles, _ac.ftpRmtDir, true, false, out rsltMess, ref rsltInfo, null, null);
                log(ec + " _ftp.upload() returned " + rslt);
                string imgUrl = get_webAccessUrl(rslt, rsltInfo, false, _imgfile_copy);
                if (imgUrl.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                {
                    try { _ftp.Disconnect(); } catch { }
                    return imgUrl;
                }

                string[] prevInfo = null;
                // If the template is empty because the folder is missing, page stays empty and the
                // replacements below have no effect.
                string page = html_getPageTemplate(webId);
                page = page.Replace("{{UPLOADFILE_URL}}", imgUrl);
                page = page.Replace("{{TIMESTAMP}}", timestamp);
                // html_prevLink also hands back the previous upload's record in prevInfo, which is
                // used below to patch that page.
                page = page.Replace("{{PREV_LINK}}", html_prevLink(out prevInfo));
                page = page.Replace("{{LONGNAME}}", _ac.LongName);
                page = page.Replace("{{NAME}}", _ac.Name);
                page = page.Replace("{{SCRNAME}}", _ac.ScreenName);
                // & is escaped first so that the entities added next are not escaped again: a<b &
                // "c" becomes a&lt;b &amp; &quot;c&quot;.
                if (_imgfile_comment == null) { _imgfile_comment = string.Empty; }
                _imgfile_comment = _imgfile_comment.Replace("&", "&amp;");
                _imgfile_comment = _imgfile_comment.Replace("<", "&lt;");
                _imgfile_comment = _imgfile_comment.Replace(">", "&gt;");
                _imgfile_comment = _imgfile_comment.Replace("\"", "&quot;");
                _imgfile_comment = _imgfile_comment.Replace("'", "&apos;");
                page = page.Replace("{{COMMENT}}", _imgfile_comment);

                KjString pageName = new KjString(imgUrl);
                if (pageName.DivideRev("/", (string)null)) { pageName.useLatter(); }
                if (pageName.DivideRev(".", (string)null)) { pageName.useFormer(); }
                KjLog pageLog = new KjLog(this.ftpUploadDir + "\\" + pageName.String + ".html", true);
                pageLog.writeText_openAfresh((string)null, false);
                pageLog.writeText_one(page);
                pageLog.Close();
                System.Threading.Thread.Sleep(0);

                upFiles = new StringUtil((StringUtil)null, 0);
                upFiles.add(pageLog.FileName);
                rsltMess = null;
                rsltInfo = null;
                // Second transfer: the page. Its URL is what this method finally returns, and it
                // is also what the previous page and the index link to.
                rslt = _ftp.Upload(true, upFiles, _ac.ftpRmtDir, false, false, out rsltMess, ref rsltInfo, null, null);
                log(ec + " _ftp.upload() returned " + rslt);
                string pageUrl = get_webAccessUrl(rslt, rsltInfo, true, pageLog.FileName);
                if (twGirlsForm.DebugNow) { log(ec + " url2=" + pageUrl); }
                if (pageUrl.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                {
                    try { _ftp.Disconnect(); } catch { }
                    return pageUrl;
                }

                // prevInfo[2] is the previous page's local file. Its marker is replaced with a
                // thumbnail link to this page, the old text is kept as a .bak file, and the
                // patched text is written under the original name and uploaded. The result of that
                // transfer is only logged.
                if (prevInfo != null)
                {
                    string prevPage = prevInfo[2];
                    KjLog prevLog = new KjLog(prevPage, false);
                    string contents = null;
                    string encoding = null;
                    int contentsLen = -1;
                    prevLog.readFileContents(ref contents, ref encoding, ref contentsLen);
                    // A page that already received its next link no longer contains the marker, so
                    // each page is patched at most once.
                    if (contents != null && contents.IndexOf(Marker_NextLink, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        rslt = html_getPageTemplate_pageLink();
                        rslt = rslt.Replace("{{URL_HTML}}", pageUrl);
                        rslt = rslt.Replace("{{URL_IMG}}", imgUrl);
                        rslt = rslt.Replace("{{TIMESTAMP}}", timestamp);
                        contents = contents.Replace(Marker_NextLink, rslt);
                        KjFile.Rename(prevPage, prevPage + ".bak", true);
                        KjLog newPrevLog = new KjLog(prevPage, true);
                        newPrevLog.writeText_openAfresh((string)null, false);
                        newPrevLog.writeText_one(contents);
                        newPrevLog.Close();

                        upFiles = new StringUtil((StringUtil)null, 0);
                        upFiles.add(newPrevLog.FileName);
                        string prevMess;
                        StringBuilder prevRsltInfo = null;
                        rslt = _ftp.Upload(true, upFiles, _ac.ftpRmtDir, false, false, out prevMess, ref prevRsltInfo, null, null);
                        log(ec + " 前回htmlのアップロード _ftp.upload() returned " + rslt);
                    }
                }

                // Appends one packed record per upload, with the fields timestamp, copy path, page
                // path, picture URL and page URL. html_prevLink and the patch step read these
                // fields by position, so their order must not change.
                KjLog infoLog = new KjLog(this.ftpUploadDir + "\\_fileInfo.txt", true);
                infoLog.writeText_openAppend("UTF-8", true);
                infoLog.writeText_one(KjString.yinyangPack(new string[] {
                    timestamp, _imgfile_copy, pageLog.FileName, imgUrl, pageUrl }));
                infoLog.Close();

                // Works on the escaped comment. Text longer than 16 characters is cut to 15
                // characters plus an ellipsis, so a 20-character comment shows as 16 characters.
                string shortComment = _imgfile_comment.Trim(KjString.SpCrLfLrmChars);
                if (shortComment.Length > 16)
                { shortComment = shortComment.Substring(0, 15) + "…"; }
                // _index.html grows by one line per upload and is never rewritten here. Each line
                // links the comment and timestamp to the page, and the long name to the account's
                // Twitter profile. html_create_indexHtml pastes the whole file into index.html, so
                // entries appear in upload order, oldest first.
                KjLog indexLog = new KjLog(this.ftpUploadDir + "\\_index.html", true);
                indexLog.writeText_openAppend("UTF-8", true);
                indexLog.writeText_one("<a href=\"" + pageUrl + "\"><b>" + shortComment + "</b> " + timestamp
                    + "</a> by <a href=\"http://twitter.com/" + _ac.ScreenName + "\">" + _ac.LongName + "</a><br />");
                indexLog.Close();

                // The rebuilt index.html is uploaded next to the pages, and its transfer result is
                // only logged.
                string indexHtml = html_create_indexHtml(webId);
                upFiles = new StringUtil((StringUtil)null, 0);
                upFiles.add(indexHtml);
                string indexMess;
                StringBuilder indexRsltInfo = null;
                rslt = _ftp.Upload(true, upFiles, _ac.ftpRmtDir, false, false, out indexMess, ref indexRsltInfo, null, null);
                log(ec + " index.htmlのアップロード _ftp.upload() returned " + rslt);

                // Any files placed in the upFiles subfolder are sent to the same remote folder on
                // every upload. When an upFiles.bak folder exists, each file the report lists as
                // uploaded is moved there under its own name and extension, so it is not sent
                // again. Without that folder, the files stay put and are resent each time.
                string upFilesDir = this.ftpUploadDir + "\\upFiles";
                if (KjDir.Exists(upFilesDir, true))
                {
                    StringUtil upFileList = KjDir.get_fileList(upFilesDir, (string)null, -1);
                    if (upFileList != null && upFileList.Length >= 1)
                    {
                        string upMess;
                        StringBuilder upRsltInfo = null;
                        _ftp.Upload(true, upFileList, _ac.ftpRmtDir, false, false, out upMess, ref upRsltInfo, null, null);
                        string bakDir = upFilesDir + ".bak";
                        if (KjDir.Exists(bakDir, true))
                        {
                            rslt = upRsltInfo.ToString();
                            upFileList.split_byLine(rslt);
                            // A report line holds the quoted local path, an arrow and the quoted
                            // remote path. Keeping the part before the last arrow and then the
                            // text after its last quote leaves the local path. A line that does
                            // not split this way ends the loop, as does the lack of any further
                            // matching line.
                            while ((rslt = upFileList.get_startsWith(KjString.OK_PREFIX + "UP:", true)) != null)
                            {
                                KjString upLine = new KjString(rslt);
                                if (!upLine.DivideRev("\" → \"", (string)null)) { break; }
                                upLine.useFormer();
                                if (!upLine.DivideRev("\"", (string)null)) { break; }
                                upLine.useLatter();
                                string[] upInf = KjFile.get_fInfStrings(upLine.String);
                                KjFile.Rename(upLine.String, bakDir + "\\" + upInf[1] + "." + upInf[2], true);
                            }
                        }
                    }
                }

                // Reached only after every transfer, since all of them use the one _ftp object.
                _ftp.Disconnect();
                if (twGirlsForm.DebugNow) { log(ec + " Disconnected"); }
                if (twGirlsForm.DebugNow) { log(ec + KjString.str_End); }
                return pageUrl;
            }
            catch (Exception e)
            {
                eLog(ec + e.ToString());
                try { if (_ftp != null) { _ftp.Disconnect(); } } catch { }
                return KjString.NGEX_PREFIX + e.ToString();
            }
        }

        private string get_webAccessUrl(string rslt, StringBuilder rslt_info, bool html, string local_fname)
        {
            string ec = "[get_webAccessUrl]";
            try
            {
                if (twGirlsForm.DebugNow) { log(ec + KjString.str_Enter + ", rslt=" + rslt); }
                // kind only labels which of the two transfers failed in the returned NG string.
                string kind = (html) ? "HTML" : "IMG";
                string info = (rslt_info != null) ? rslt_info.ToString() : null;
                if (info == null) { info = string.Empty; }

                if (rslt.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                {
                    _f1.showUserMessage_cft(
                        "!アカウント「" + _ac.LongName + "」で「" + local_fname + "」のFTPエラーです。" + KjString.CrLf + rslt,
                        _ac.LongName + ": FTP Error, " + rslt, false);
                    return rslt;
                }
                if (twGirlsForm.DebugNow) { log(ec + "'rslt_info' is:" + KjString.CrLf + info); }

                StringUtil lines = new StringUtil((StringUtil)null, 0);
                lines.split_byLine(info);
                string upLine = lines.get_startsWith(KjString.OK_PREFIX + "UP:", false);
                // With no success line, nothing was reported as uploaded, so the user is shown the
                // whole report.
                if (upLine == null)
                {
                    _f1.showUserMessage_cft(
                        "!アカウント「" + _ac.LongName + "」で「" + local_fname + "」のFTPアップロードエラーです。" + KjString.CrLf + info,
                        _ac.LongName + ": FTP Error", false);
                    return KjString.NG_PREFIX + "FTP_UPL:" + kind + ":";
                }

                KjString remote = new KjString(upLine);
                if (!remote.DivideRev("\" → \"", (string)null))
                { return KjString.NG_PREFIX + "FTP_UPL:" + kind + ":"; }
                remote.useLatter();
                remote.Trim((string)null, KjString.SpCrLfLrmChars);
                remote.Trim((string)null, new char[] { '"', '/' });
                if (remote.DivideRev("/", (string)null)) { remote.useLatter(); }
                // A remote name that fails the NOZLS check is also treated as a failed upload.
                if (remote.NOZLS)
                { return KjString.NG_PREFIX + "FTP_UPL:" + kind + ":"; }

                string url = "http://" + _ac.ftpWebPath + "/" + remote.String;
                if (twGirlsForm.DebugNow) { log(ec + KjString.str_End + ", " + url); }
                return url;
            }
            catch (Exception e)
            {
                return KjString.NGEX_PREFIX + e.ToString();
            }
        }

        /// <summary>
        /// Every file this class reads or writes is under this folder.
        /// </summary>
        private string ftpUploadDir
        {
            get { return get_ftpUploadDir(_f1, _ac); }
        }

        /// <summary>
        /// The folder is TwitDir\FtpUpload\ plus the account's ftpId, or plus its screen name when
        /// ftpId is empty. Accounts with the same ftpId therefore share one folder, and with it one
        /// set of records and one page chain. Any exception gives an empty string.
        /// </summary>
        public static string get_ftpUploadDir(twGirlsForm f1, AccountContainer ac)
        {
            try
            {
                if (string.IsNullOrEmpty(ac.ftpId))
                { return f1.TwitDir + "\\FtpUpload\\" + ac.ScreenName; }
                return f1.TwitDir + "\\FtpUpload\\" + ac.ftpId;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the page template text, preferring _ftpUploadTemplate.html in the account folder
        /// when it is non-empty after trimming. Otherwise it writes the default template and
        /// returns that file's trimmed text as read back from disk. A missing folder or any failure
        /// gives an empty string. As a side step, it writes _sizelimit.txt when that file is
        /// absent: 2000000 for one webId and 20000000 for all others.
        /// </summary>
        private string html_getPageTemplate(ftpUpload.WebServerId webId)
        {
            try
            {
                string text;
                string dir = this.ftpUploadDir;
                if (!KjDir.Exists(dir, true)) { return string.Empty; }

                string sizeLimitFile = dir + "\\_sizelimit.txt";
                if (!KjFile.Exists(sizeLimitFile, true))
                {
                    KjLog s = new KjLog(sizeLimitFile, true);
                    s.writeText_openAfresh((string)null, false);
                    if (webId == ftpUpload.WebServerId.leadhoster_com)
                    { s.writeText_one("2000000"); }
                    else
                    { s.writeText_one("20000000"); }
                    s.Close();
                }

                string templateFile = dir + "\\_ftpUploadTemplate.html";
                if (KjFile.Exists(templateFile, true))
                {
                    text = KjLog.readFile2(templateFile, (string)null, KjString.CrLf, true);
                    if (!string.IsNullOrEmpty(text))
                    {
                        text = text.Trim(KjString.SpCrLfLrmChars);
                        if (!string.IsNullOrEmpty(text)) { return text; }
                    }
                }

                // The default layout shows the image in a box, an uploader line with placeholders
                // and a comment box, then a row of cells holding the previous link, the index link
                // and the next-link marker that a later upload fills in.
                KjLog w = new KjLog(templateFile, true);
                w.writeText_openAfresh((string)null, true);
                html_writeHeaders(w, false, webId);
                w.writeText_one("<div align=\"center\">");
                w.writeText_one(" <span style=\"font-size:10px;\"><br /></span>");
                w.writeText_one(" <em style=\"font-size:30px; font-weight:bold; font-style:normal;\"><a href=\"http://www.uploader-maker.example/Help/wt_top.html\">Witches Tweet Uploader</a><br /></em>");
                w.writeText_one(" <span style=\"font-size:20px;\"><br /></span>");
                w.writeText_one(" <div style=\"border:1px #CeFeCe solid; padding:40px; background-color:#FeFeFe; width:80%;\">");
                w.writeText_one("  <img src=\"{{UPLOADFILE_URL}}\" id=\"twitter\"><br />");
                w.writeText_one("  <span style=\"font-size:20px;\"><br /></span>");
                w.writeText_one("  uploaded by <a href=\"http://twitter.com/{{SCRNAME}}\">{{LONGNAME}}</a> &nbsp; {{TIMESTAMP}}<br />");
                w.writeText_one("  <span style=\"font-size:10px;\"><br /></span>");
                w.writeText_one("  <div style=\"border:1px #DeDeDe solid; padding:10px; background-color:#EeEeEe; width:90%; text-align:left;\">");
                w.writeText_one("   {{COMMENT}}");
                w.writeText_one("  </div>");
                w.writeText_one(" </div>");
                w.writeText_one(" <span style=\"font-size:40px;\"><br /></span>");
                w.writeText_one(" <table style=\"border:1px #F0FeF0 solid; padding:0px; background-color:#F0FeF0; border-spacing:0px; text-align:center;\">");
                w.writeText_one("  <td style=\"width:10px;  background:#F5FeF5; padding:0px;\"></td>");
                w.writeText_one("  <td style=\"width:10px;  background:#EeFeEe; padding:0px;\"></td>");
                w.writeText_one("  <td style=\"width:10px;  background:#E6FeE6; padding:0px;\"></td>");
                w.writeText_one("  <td style=\"width:10px;  background:#DbFeDb; padding:0px;\"></td>");
                w.writeText_one("  <td style=\"width:170px; background:#DeFeDe; padding:6px;\">{{PREV_LINK}}</td>");
                w.writeText_one("  <td style=\"width:10px;  background:#D5FeD5; padding:0px;\"></td>");
                w.writeText_one("  <td style=\"width:130px; background:#CeFeCe; padding:0px; height:150px;\"><a href=\"./index.html\">▲<b>Index</b></a></td>");
                w.writeText_one("  <td style=\"width:10px;  background:#D5FeD5; padding:0px;\"></td>");
                w.writeText_one("  <td style=\"width:170px; background:#DeFeDe; padding:6px;\">" + Marker_NextLink + "</td>");
                w.writeText_one("  <td style=\"width:10px;  background:#DbFeDb; padding:0px;\"></td>");
                w.writeText_one("  <td style=\"width:10px;  background:#E6FeE6; padding:0px;\"></td>");
                w.writeText_one("  <td style=\"width:10px;  background:#EeFeEe; padding:0px;\"></td>");
                w.writeText_one("  <td style=\"width:10px;  background:#F5FeF5; padding:0px;\"></td>");
                w.writeText_one(" </table><br />");
                w.writeText_one(" <span style=\"font-size:20px;\"><br /></span>");
                w.writeText_one("</div>");
                html_writeFooters(w, webId);
                w.Close();
                System.Threading.Thread.Sleep(250);
                GC.Collect();

                if (KjFile.Exists(templateFile, true))
                {
                    text = KjLog.readFile2(templateFile, (string)null, KjString.CrLf, true);
                    if (!string.IsNullOrEmpty(text))
                    {
                        text = text.Trim(KjString.SpCrLfLrmChars);
                        if (!string.IsNullOrEmpty(text)) { return text; }
                    }
                }
                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The thumbnail link template, used both for this page's previous link and for the link
        /// patched into the previous page. It follows the same read, else write the default and
        /// read back, pattern as the page template.
        /// </summary>
        private string html_getPageTemplate_pageLink()
        {
            try
            {
                string text;
                string dir = this.ftpUploadDir;
                if (!KjDir.Exists(dir, true)) { return string.Empty; }

                string templateFile = dir + "\\_ftpUploadTemplate_pageLink.html";
                if (KjFile.Exists(templateFile, true))
                {
                    text = KjLog.readFile2(templateFile, (string)null, KjString.CrLf, true);
                    if (!string.IsNullOrEmpty(text))
                    {
                        text = text.Trim(KjString.SpCrLfLrmChars);
                        if (!string.IsNullOrEmpty(text)) { return text; }
                    }
                }

                KjLog w = new KjLog(templateFile, true);
                w.writeText_openAfresh((string)null, true);
                w.writeText_one("<a href=\"{{URL_HTML}}\"><img src=\"{{URL_IMG}}\" width=\"100\"><br />{{TIMESTAMP}}</a>");
                w.Close();
                System.Threading.Thread.Sleep(0);
                GC.Collect();

                if (KjFile.Exists(templateFile, true))
                {
                    text = KjLog.readFile2(templateFile, (string)null, KjString.CrLf, true);
                    if (!string.IsNullOrEmpty(text))
                    {
                        text = text.Trim(KjString.SpCrLfLrmChars);
                        if (!string.IsNullOrEmpty(text)) { return text; }
                    }
                }
                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the index template by the same read, else write and read back, pattern. It also
        /// writes a default _indexInclude.html when that file is missing; its text later replaces
        /// {{INCLUDE}}, and an existing file is never overwritten.
        /// </summary>
        private string html_getIndexTemplate(ftpUpload.WebServerId webId)
        {
            try
            {
                string text;
                string upFilesDir = this.ftpUploadDir + "\\upFiles";
                KjDir.Exists(upFilesDir, true);

                string includeFile = this.ftpUploadDir + "\\_indexInclude.html";
                if (!KjFile.Exists(includeFile, false))
                {
                    KjLog s = new KjLog(includeFile, true);
                    s.writeText_openAfresh((string)null, true);
                    s.writeText_one(" <br />");
                    s.writeText_one(" <div style=\"border:2px #88Fe88 solid; padding:20px; text-align:left; font-size:13px; background-color:#FaFaFa; width:80%;\">");
                    s.writeText_one("  (See _indexInclude.html in your local folder)");
                    s.writeText_one(string.Empty);
                    s.writeText_one(string.Empty);
                    s.writeText_one("<br />");
                    s.writeText_one("<br />");
                    s.writeText_one("<form METHOD=\"POST\" ENCTYPE=\"multipart/form-data\" ACTION=\"\" name=\"form\"><br />");
                    s.writeText_one(" <div style=\"border:0px #88Fe88 solid; background-color:#F0F0F0; padding:5px;\">");
                    s.writeText_one("  File: <INPUT TYPE=file  SIZE=\"40\" NAME=\"upfile\"> &nbsp; DEL Key: <INPUT TYPE=password SIZE=\"10\" NAME=\"pass\" maxlength=\"8\"><br />");
                    s.writeText_one("  Comment: <INPUT TYPE=text SIZE=\"45\" NAME=\"comment\">");
                    s.writeText_one("  <INPUT TYPE=hidden NAME=\"jcode\" VALUE=\"漢字\">");
                    s.writeText_one("  &nbsp;&nbsp; <INPUT TYPE=submit VALUE=\"Upload\"><INPUT TYPE=reset VALUE=\"Cancel\"><br />");
                    s.writeText_one(" </div>");
                    s.writeText_one("</form>");
                    s.writeText_one(" </div>");
                    s.Close();
                }

                string templateFile = this.ftpUploadDir + "\\_indexTemplate.html";
                if (KjFile.Exists(templateFile, true))
                {
                    text = KjLog.readFile2(templateFile, (string)null, KjString.CrLf, true);
                    if (!string.IsNullOrEmpty(text))
                    {
                        text = text.Trim(KjString.SpCrLfLrmChars);
                        if (!string.IsNullOrEmpty(text)) { return text; }
                    }
                }

                KjLog w = new KjLog(templateFile, true);
                w.writeText_openAfresh((string)null, false);
                html_writeHeaders(w, true, webId);
                w.writeText_one("<div align=\"center\">");
                w.writeText_one(" <span style=\"font-size:10px;\"><br /></span>");
                w.writeText_one(" <em style=\"font-size:30px; font-weight:bold; font-style:normal;\"><a href=\"http://www.uploader-maker.example/Help/wt_top.html\">Witches Tweet Uploader</a><br /></em>");
                w.writeText_one(" <span style=\"font-size:20px;\"><br /></span>");
                w.writeText_one(" <div style=\"border:2px #88Fe88 solid; padding:20px; text-align:left; font-size:13px; background-color:#FaFaFa; width:80%;\">");
                w.writeText_one("  {{INDEX}}");
                w.writeText_one(" </div>");
                w.writeText_one(" {{INCLUDE}}");
                w.writeText_one(" <span style=\"font-size:60px;\"><br /></span>");
                w.writeText_one("</div>");
                html_writeFooters(w, webId);
                w.Close();
                System.Threading.Thread.Sleep(0);
                GC.Collect();

                if (KjFile.Exists(templateFile, true))
                {
                    text = KjLog.readFile2(templateFile, (string)null, KjString.CrLf, true);
                    if (!string.IsNullOrEmpty(text))
                    {
                        text = text.Trim(KjString.SpCrLfLrmChars);
                        if (!string.IsNullOrEmpty(text)) { return text; }
                    }
                }
                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Builds index.html from the index template. {{INDEX}} takes the whole of _index.html, and
        /// {{INCLUDE}} takes the include file, or nothing when that file is absent or unreadable.
        /// Returns the local path to upload, or an NGEX_PREFIX string on failure.
        /// </summary>
        private string html_create_indexHtml(ftpUpload.WebServerId webId)
        {
            try
            {
                string html = html_getIndexTemplate(webId);
                KjLog indexLog = new KjLog(this.ftpUploadDir + "\\_index.html", false);
                string indexText = string.Empty;
                string encoding = null;
                int indexLen = -1;
                indexLog.readFileContents(ref indexText, ref encoding, ref indexLen);
                html = html.Replace("{{INDEX}}", indexText);

                string includeText = string.Empty;
                string includeFile = this.ftpUploadDir + "\\_indexInclude.html";
                if (KjFile.Exists(includeFile, false))
                {
                    includeText = KjLog.readFile2(includeFile, (string)null, KjString.CrLf, true);
                    if (includeText == null) { includeText = string.Empty; }
                }
                html = html.Replace("{{INCLUDE}}", includeText);

                KjLog w = new KjLog(this.ftpUploadDir + "\\index.html", true);
                w.writeText_openAfresh((string)null, false);
                w.writeText_one(html);
                w.Close();
                System.Threading.Thread.Sleep(0);
                GC.Collect();
                return w.FileName;
            }
            catch (Exception e)
            {
                return KjString.NGEX_PREFIX + e.ToString();
            }
        }

        /// <summary>
        /// Writes the shared document head and top banner. toppage selects the fixed index title.
        /// Page titles keep {{LONGNAME}} and {{TIMESTAMP}} so that upload_th_inside can replace
        /// them, and the body tag blocks copying and the context menu with script.
        /// </summary>
        private void html_writeHeaders(KjLog w, bool toppage, ftpUpload.WebServerId webId)
        {
            try
            {
                w.writeText_one("<!DOCTYPE HTML PUBLIC \"-//W3C//DTD HTML 4.01 Transitional//EN\" \"http://www.w3.org/TR/html4/loose.dtd\">");
                w.writeText_one("<HTML lang=\"ja\">");
                w.writeText_one("<head>");
                w.writeText_one("<META http-equiv=\"Content-Type\" CONTENT=\"text/html; charset=UTF-8\">");
                w.writeText_one("<META http-equiv=\"Content-Script-Type\" content=\"text/javascript\">");
                w.writeText_one("<META http-equiv=\"Content-Style-Type\"  content=\"text/css\">");
                w.writeText_one("<META http-equiv=\"imagetoolbar\" content=\"no\">");
                if (toppage)
                { w.writeText_one("<title>Witches Tweet Uploader - PROSERPINE - Sample Software Works</title>"); }
                else
                { w.writeText_one("<title>{{LONGNAME}} {{TIMESTAMP}} - Witches Tweet Uploader</title>"); }
                w.writeText_one("<link rel=\"shortcut icon\" href=\"http://www.uploader-maker.example/favicon.ico\">");
                w.writeText_one("<link rel=\"stylesheet\" type=\"text/css\" href=\"http://www.uploader-maker.example/Help/procerpine.css\">");
                w.writeText_one("<STYLE type=\"text/css\"><!--");
                w.writeText_one(" BODY {");
                w.writeText_one("  background-color: #FaFeFa;");
                w.writeText_one("  border-width: 0px;");
                w.writeText_one("  padding: 0px 0px 0px 0px;");
                w.writeText_one("  margin:  0px 0px 0px 0px;");
                w.writeText_one("  }");
                w.writeText_one("--></STYLE>");
                w.writeText_one("</head><body oncopy=\"alert('{{LONGNAME}}');return false;\" oncontextmenu=\"return false\">");
                // The banner depends on webId. Two ids get their own blocks, others and two more
                // ids get none, and every remaining id gets the default block.
                if (webId == ftpUpload.WebServerId.geocities_jp)
                {
                    w.writeText_one("<div align=\"center\" id=\"commerce\">");
                    w.writeText_one("<a href=\"http://www.uploader-maker.example/\"><img src=\"http://www.uploader-maker.example/parts_proserpine_pr.jpg\" border=\"0\" name=\"プロセルピナ\" alt=\"プロセルピナ\"></a>");
                    w.writeText_one("</div>");
                }
                else if (webId == ftpUpload.WebServerId.fc2_com)
                {
                    w.writeText_one("<div style=\"border:0px #AaAaAa solid; padding:0px; background-color:#DaFeDa; width:100%; text-align:right; font-size:10px;\" id=\"commerce\">");
                    w.writeText_one("【PR】&nbsp; <a href=\"http://www.uploader-maker.example/\">『<b>プロセルピナ</b>』で鬱陶しいネット広告を<b>完全削除</b>♪\u3000この広告も消える！ &nbsp;</a>");
                    w.writeText_one("</div>");
                }
                else if (webId != ftpUpload.WebServerId.others
                            && webId != ftpUpload.WebServerId.leadhoster_com
                            && webId != ftpUpload.WebServerId.daiwaHotCom_com)
                {
                    w.writeText_one("<div style=\"border:1px #AaAaAa solid; padding:1px; background-color:#EeEeEe; width:100%; text-align:right; font-size:12px;\" id=\"commerce\">");
                    w.writeText_one("【PR】&nbsp; <a href=\"http://www.uploader-maker.example/\">『<b>プロセルピナ</b>』で鬱陶しいネット広告を<b>完全削除</b>♪\u3000この広告も消える！ &nbsp;</a>");
                    w.writeText_one("</div>");
                }
                w.writeText_one("<div style=\"border:0px #CeFeCe solid; padding:0px; background-color:#DaFeDa; width:100%;\">");
                w.writeText_one(" <span style=\"font-size:10px;\"><br /></span>");
                w.writeText_one("</div>");
            }
            catch { }
        }

        /// <summary>
        /// Writes the credit line, an extra help link for two webId values and a tall spacer. It
        /// then adds a trailing block for two webId values and closes the document.
        /// </summary>
        private void html_writeFooters(KjLog w, ftpUpload.WebServerId webId)
        {
            try
            {
                w.writeText_one("<div style=\"border:0px #CeFeCe solid; padding:0px; background-color:#DaFeDa; width:100%;\">");
                w.writeText_one(" <div style=\"border:0px #CeFeCe solid; padding:0px; background-color:#DaFeDa; width:100%; text-align:right; font-size:10px; color:green;\">");
                w.writeText_one("  Powered by <a href=\"http://www.uploader-maker.example/Help/wt_ftpUpload.html\">Witches Tweet</a>");
                if (webId == ftpUpload.WebServerId.leadhoster_com)
                { w.writeText_one(" : <a href=\"http://www.uploader-maker.example/Help/wt_ftpUpload_freeWeb_leadhosterCom.html\">leadhoster</a>"); }
                else if (webId == ftpUpload.WebServerId.fc2_com)
                { w.writeText_one(" : <a href=\"http://www.uploader-maker.example/Help/wt_ftpUpload_freeWeb_fc2Com.html\">fc2</a>"); }
                w.writeText_one(" </div>");
                w.writeText_one(" <span style=\"font-size:600px;\"><br /></span>");
                w.writeText_one("</div>");
                if (webId == ftpUpload.WebServerId.fc2_com || webId == ftpUpload.WebServerId.daiwaHotCom_com)
                {
                    w.writeText_one("<div style=\"border:1px #AaAaAa solid; padding:1px; background-color:#EeEeEe; width:100%; text-align:right; font-size:12px;\" id=\"commerce\">");
                    w.writeText_one("【PR】&nbsp; <a href=\"http://www.uploader-maker.example/\">『<b>プロセルピナ</b>』で鬱陶しいネット広告を<b>完全削除</b>♪\u3000この広告も消える！ &nbsp;</a>");
                    w.writeText_one("</div>");
                }
                w.writeText_one("</body></html>");
            }
            catch { }
        }

        /// <summary>
        /// Builds the previous-page link from the last record in _fileInfo.txt and hands that
        /// record out through info. A missing file, no lines, an empty last line or fewer than five
        /// fields all give an empty link.
        /// </summary>
        private string html_prevLink(out string[] info)
        {
            info = null;
            try
            {
                string infoFile = this.ftpUploadDir + "\\_fileInfo.txt";
                if (!KjFile.Exists(infoFile, true)) { return string.Empty; }

                KjLog r = new KjLog(infoFile, false);
                StringUtil lines = r.readFile((string)null, false, (string)null);
                if (lines == null) { return string.Empty; }
                string lastLine = null;
                if (!lines.getTail(ref lastLine)) { return string.Empty; }
                if (string.IsNullOrEmpty(lastLine)) { return string.Empty; }

                info = KjString.yinyangUnpack(lastLine);
                if (info == null || info.Length < 5) { return string.Empty; }

                // Fields 4, 3 and 0 are the page URL, the picture URL and the timestamp, matching
                // the record that upload_th_inside appends.
                string link = html_getPageTemplate_pageLink();
                link = link.Replace("{{URL_HTML}}", info[4]);
                link = link.Replace("{{URL_IMG}}", info[3]);
                link = link.Replace("{{TIMESTAMP}}", info[0]);
                return link;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Runs on the form thread after an asynchronous upload. It appends the page URL to the
        /// trimmed message box text, adding one space first when text is already there, pastes the
        /// URL into the URL box and reports the upload. An image name longer than 16 characters is
        /// cut to 16 plus an ellipsis, so a 20-character name shows as 17.
        /// </summary>
        private void dlg_ftpUploadEnd(object o_url, object _longname, object _img_fname)
        {
            string ec = "[dlg_ftpUploadEnd]";
            try
            {
                if (twGirlsForm.DebugNow) { log(ec + KjString.str_Enter); }
                string url = o_url as string;
                if (string.IsNullOrEmpty(url))
                {
                    _f1.showUserMessage_direct("!twitpic Upload Error (URL is NOZLS)", (string)null, false);
                    return;
                }
                string longName = _longname as string;
                string[] imgInf = KjFile.get_fInfStrings(_img_fname as string);
                string shortName = imgInf[1];
                if (shortName.Length > 16)
                { shortName = shortName.Substring(0, 16) + "…"; }

                // Locks on the text box object, so other code that locks the same box cannot run
                // between this read and rewrite of its text.
                lock (_f1.writeTab_msgTbox)
                {
                    string msg = _f1.writeTab_msgTbox.Text.Trim(KjString.SpCrLfChars);
                    if (!string.IsNullOrEmpty(msg)) { msg += " "; }
                    msg += url;
                    _f1.writeTab_msgTbox.Text = msg;
                }
                _f1.grBoxUrls_origUrlTbox_paste(url, true);

                _f1.showUserMessage_direct(false,
                    "「" + longName + "」のアカウントで、" + imgInf[2] + "画像「" + shortName + "」を " + url + " にアップロードしました。",
                    longName + ": Uploaded the " + imgInf[2] + " image file, URL=" + url + "  (" + imgInf[1] + ")",
                    false, _img_fname as string);
                if (twGirlsForm.DebugNow) { log(ec + KjString.str_End + " (" + url + ")"); }
            }
            catch (Exception e)
            {
                eLog(ec + e.ToString());
            }
        }
    }
}
