/*
 * Uploads a list of local files to an FTP account, and matches the FTP host against known provider
 * suffixes to work out its public web host and upload folder. Upload runs the session: it can
 * connect through Ftp, then sets binary mode, reads the login directory from XPWD, creates a
 * remote folder chain, stores each file and adds one line per step to upInfo. The _ftp field keeps
 * the session between calls. A call with connect false therefore needs an earlier call that
 * connected and was not told to disconnect. getUploadDir can return the "(XPWD)" marker, which
 * Upload replaces with the login directory.
 */
using System;
using System.Text;
using TorveNix;
using System.Threading;
using KjTcpIp;

namespace twitteryGirls
{
    /// <summary>
    /// One instance holds the server credentials given to the constructor and, once Upload has
    /// connected, the live Ftp session.
    /// </summary>
    public class ftpUpload
    {
        #region Private変数定義

        /// <summary>
        /// 親Formインスタンスの参照
        /// </summary>
        private twGirlsForm _f1;

        /// <summary>
        /// ftp server host name
        /// </summary>
        private string _server;

        /// <summary>
        /// ftp login user
        /// </summary>
        private string _user;

        /// <summary>
        /// ftp login password
        /// </summary>
        private string _passw;

        /// <summary>
        /// FTPクライアントのインスタンスの参照
        /// </summary>
        private Ftp _ftp;

        /// <summary>
        /// DbgLog へのインスタンスの参照(親の Form が参照を持っているだけ。コンストラクタで初期化)
        /// </summary>
        private DbgLog _log;

        #endregion //Private変数定義

        #region Private メソッド

        /// <summary>
        /// Writes to the debug log with the class tag, and does nothing when _log is null, which is
        /// the case whenever twGirlsForm.DebugNow was false at construction.
        /// </summary>
        private void log(string mess)
        {
            if (_log == null) return;
            _log.wLog("[ftpUpload]" + mess);
        }

        /// <summary>
        /// Same as log, but adds the "[!]" error marker in front of the tag.
        /// </summary>
        private void eLog(string str)
        {
            if (_log == null) return;
            _log.wLog("[!][ftpUpload]" + str);
        }

        #endregion //private メソッド

        #region コンストラクタ(ftpUpload)

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ftpUpload(twGirlsForm f1, string server, string user, string passw)
        {
            // Only stores the values; no connection is made here. _log stays null unless DebugNow
            // is set, which silences log and eLog for this instance.
            try
            {
                _f1 = f1;
                if (twGirlsForm.DebugNow) _log = f1.Log;

                _server = server;
                _user = user;
                _passw = passw;
            }
            catch
            {
            }
        }

        #endregion //コンストラクタ(ftpUpload)

        #region 公開メソッド

        /// <summary>
        /// Returns a string starting with KjString.OK_PREFIX once the session steps succeed, even
        /// when some files failed (those only raise the Error count). It returns NG_PREFIX when
        /// connecting, binary mode, XPWD or folder creation fails, and NGEX_PREFIX with the
        /// exception text on any exception. upInfo is created when passed null. xpwd_loginDir gets
        /// the parsed login directory, or stays null on an early failure.
        /// </summary>
        public string Upload(
            bool pasv,
            StringUtil upFiles,
            string rmtDir_upFiles,
            bool connect,
            bool disc,
            out string xpwd_loginDir,
            ref StringBuilder upInfo,
            string rmtDir_chkBase,
            string rmtDir_chkTarget)
        {
            string fn_ahead = "[Upload]";
            xpwd_loginDir = null;
            string res;

            try
            {
                log(fn_ahead + KjString.str_Enter);

                // Null directories become empty and trailing slashes are cut, so the later joins
                // of dir + "/" + name never double the slash; an empty rmtDir_upFiles puts files
                // directly under "/".
                if (upInfo == null) upInfo = new StringBuilder();
                if (rmtDir_chkBase == null) rmtDir_chkBase = string.Empty;
                rmtDir_chkBase = rmtDir_chkBase.TrimEnd('/');

                if (rmtDir_upFiles == null) rmtDir_upFiles = string.Empty;
                rmtDir_upFiles = rmtDir_upFiles.TrimEnd('/');

                if (rmtDir_chkBase == null) rmtDir_chkBase = string.Empty;
                rmtDir_chkBase = rmtDir_chkBase.TrimEnd('/');

                if (connect)
                {
                    // A new Ftp object replaces any earlier session held in _ftp.
                    _ftp = new Ftp(999, _server, _user, _passw, "UTF-8");
                    if (_log != null) _ftp.log = _log;
                    // Transfer progress goes to dlg_FtpTxNotice, which only logs it.
                    _ftp.NoticeDLG =
                        new Ftp.NoticeStateDelegate(dlg_FtpTxNotice);
                    int err_code = -1;
                    // Connect returns a negative code on failure; that code is shown in the
                    // message, and Disconnect is still called before returning.
                    if ((err_code=_ftp.Connect())<0)
                    {
                        _ftp.Disconnect();
                        res = KjString.NG_PREFIX +
                            " FTPサーバに接続できません (Code=" +
                            err_code + ")。Host=" +
                            _server + " User=" +
                            _user;
                        upInfo.Append("ERROR: "+res+KjString.CrLf);
                        return res;
                    }
                    upInfo.Append("Connected.Server: "+_server+KjString.CrLf);
                    upInfo.Append("Connected.User: "+_user+KjString.CrLf);
                }

                // Runs whether or not this call connected, so with connect false _ftp must already
                // hold a session; a null _ftp ends in the catch with NGEX_PREFIX.
                res = _ftp.setBinMode();
                if (res.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                {
                    _ftp.Disconnect();
                    res = KjString.NG_PREFIX +
                            "TypeI: FTPサーバ「" +
                            _server + "」に接続できましたが、FTPコマンドの送信ができません。" +
                            res;
                    upInfo.Append("ERROR: " + res + KjString.CrLf);
                    return res;
                }

                // The loop runs at most once and serves as a breakable block. On an OK reply, the
                // text between its first two double quotes becomes the login directory, as in a
                // reply like 257 "/home/u". A reply without two quotes leaves xpwd_loginDir null,
                // and the check below fails.
                res = _ftp.Xpwd();
                while(res.StartsWith(KjString.OK_PREFIX, StringComparison.Ordinal))
                {
                    KjString str = new KjString(res);
                    if(!str.Divide("\"",null)) break;
                    str.useLatter();
                    if(!str.Divide("\"",null)) break;
                    str.useFormer();
                    xpwd_loginDir = str.String;
                    break;
                }
                if(string.IsNullOrEmpty(xpwd_loginDir))
                {
                    _ftp.Disconnect();
                    res = KjString.NG_PREFIX +
                        "XPWD: サーバ「" +
                        _server + "」から、XPWDコマンドが正しく応答されません。" +
                        res;
                    upInfo.Append("ERROR: " + res + KjString.CrLf);
                    return res;
                }
                log(fn_ahead + " XPWD is: \"" + xpwd_loginDir + "\"");
                upInfo.Append("XPWD: "+xpwd_loginDir+KjString.CrLf);

                // The marker must be the whole base value (any letter case). It is replaced by the
                // login directory with trailing slashes cut, e.g. "/home/u/" becomes "/home/u".
                if (rmtDir_chkBase.Equals("(XPWD)", StringComparison.OrdinalIgnoreCase))
                {
                    rmtDir_chkBase = xpwd_loginDir;
                    rmtDir_chkBase = rmtDir_chkBase.TrimEnd('/');
                }

                // The target is split on "/" with empty parts dropped, so "a//b/" gives {"a","b"},
                // and createDir builds that chain under the base folder.
                if (!string.IsNullOrEmpty(rmtDir_chkTarget))
                {
                    char[] seps = { '/' };
                    string[] item = rmtDir_chkTarget.Split(seps, StringSplitOptions.RemoveEmptyEntries);

                    res = _ftp.createDir(rmtDir_chkBase, item);

                    if (res.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                    {
                        _ftp.Disconnect();
                        res = KjString.NG_PREFIX +
                            "MKD: FTPサーバ「" +
                            _server + "」に接続できましたが、\"" +
                            rmtDir_chkTarget + "\" を作成できません。" +
                            res;
                        return res;
                    }
                }

                int ok_count = 0;
                int ng_count = 0;

                // This loop always ends with break, so it runs at most once; when upFiles is null
                // the upload part is skipped and both counts stay zero.
                while (upFiles != null)
                {
                    if (twGirlsForm.DebugNow) upFiles.dump(_log, fn_ahead);

                    // A leading "(XPWD)" (six characters) is swapped for the login directory. With
                    // login "/home/u/" and "(XPWD)/img", the tail "/img" is trimmed to "img",
                    // giving "/home/u/img"; a bare "(XPWD)" gives "/home/u". The value is replaced
                    // here, so the marker is expanded only once.
                    if (rmtDir_upFiles.StartsWith("(XPWD)", StringComparison.OrdinalIgnoreCase))
                    {
                        string ahead_dir = xpwd_loginDir.TrimEnd('/');
                        string tail_dir = rmtDir_upFiles.Substring(6).Trim('/');
                        rmtDir_upFiles = ahead_dir + "/" + tail_dir;
                        rmtDir_upFiles = rmtDir_upFiles.TrimEnd('/');
                    }
                    log(fn_ahead + " rmtDir_upFiles=" + rmtDir_upFiles);
                    upInfo.Append("rmtDir_upFiles: " + rmtDir_upFiles+KjString.CrLf);

                    while (true)
                    {
                        // Entries are taken with getTop(true) until KjString.isNOZLS holds for the
                        // returned value.
                        string localFile = upFiles.getTop(true);
                        if(KjString.isNOZLS(localFile)) break;

                        long newBaseName = KjTime.Now;
                        string newFileName = newBaseName.ToString() + ".txt";
                        // The remote name joins elements 1 and 2 of get_fInfStrings with a dot,
                        // the same pair the progress callback logs. When isAZaz09ASCII rejects
                        // element 1 (with "_-~=" also allowed), it becomes the current KjTime.Now
                        // value. When it rejects element 2 (with "_" allowed), the extension
                        // becomes "txt".
                        string[] localInf = KjFile.get_fInfStrings(localFile);
                        if(!EncDec.isAZaz09ASCII(localInf[1],"_-~=".ToCharArray()))
                        {
                            localInf[1] = KjTime.Now.ToString();
                        }
                        if(!EncDec.isAZaz09ASCII(localInf[2],"_".ToCharArray()))
                        {
                            localInf[2] = "txt";
                        }

                        newFileName = localInf[1] + "." + localInf[2];
                        string newRemoteFile = rmtDir_upFiles + "/" + newFileName;
                        string s3 = "\"" + localFile + "\" → \"" + newRemoteFile + "\"";
                        log(fn_ahead + " " + s3);

                        res = _ftp.storeFile(pasv, 
                                            localFile, 
                                            newRemoteFile,
                                            40,
                                            false);
                        // A failed store only raises ng_count and goes on with the next entry; it
                        // ends neither the loop nor the session.
                        if(res.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                        {
                            ng_count++;
                            // The reply may span lines; CR/LF pairs, lone CR and lone LF become
                            // spaces and the ends are trimmed, so each result stays on one upInfo
                            // line.
                            res = res.Replace(KjString.CrLf, " ");
                            res = res.Replace('\r', ' ');
                            res = res.Replace('\n', ' ');
                            res = res.Trim(KjString.SpCrLfLrmChars);
                            res = KjString.NG_PREFIX + "UP: storeFile() returned " + res + ", " + s3;
                            log(fn_ahead + res);
                            upInfo.Append(res + KjString.CrLf);
                        } else {
                            ok_count++;
                            res = KjString.OK_PREFIX + "UP: " + s3;
                            log(fn_ahead + res);
                            upInfo.Append(res + KjString.CrLf);
                        }

                        // Sleep(0) gives up the rest of the thread's time slice between files.
                        Thread.Sleep(0);
                    } //while
                    break;
                } // while

                upInfo.Append("Upload OK Count: " + ok_count + KjString.CrLf);
                upInfo.Append("Upload NG Count: " + ng_count + KjString.CrLf);

                // Without disc the session stays in _ftp for a later Upload with connect false, or
                // for Disconnect.
                if (disc)
                {
                    _ftp.Disconnect();
                    upInfo.Append("Disconnected:" + KjString.CrLf);
                }

                // The result is OK even when some stores failed; only the Error count in it shows
                // those failures.
                res = KjString.OK_PREFIX + " server=\"" +
                        _server +
                        "\", user=\"" +
                        _user +
                        "\" (Upload " +
                        ok_count +
                        ", Error " +
                        ng_count +
                        " files)";
                log(fn_ahead + KjString.str_End + ", " + res);
            }
            catch (Exception e)
            {
                eLog(fn_ahead + e.ToString());
                res = KjString.NGEX_PREFIX + e.ToString();
            }

            return res;
        }

        /// <summary>
        /// Builds a one-line progress summary but writes it only when DebugNow is set. The
        /// percentage uses integer math on longs, e.g. 1536 of 4096 bytes gives 153600 / 4096 = 37.
        /// When totalSize is zero or less, the percentage is left out, which avoids dividing by
        /// zero.
        /// </summary>
        private void dlg_FtpTxNotice(int id, Ftp.NoticeType status, long txrxSize, long totalSize, long startTicks, string localFilename)
        {
            string fn_ahead = "[dlg_FtpTxNotice]";
            try
            {
                if(twGirlsForm.DebugNow) log(fn_ahead + KjString.str_Enter);

                string s;
                string[] inf = KjFile.get_fInfStrings(localFilename);

                if (totalSize > 0)
                {
                    long perCent = txrxSize * 100L / totalSize;
                    s = perCent + 
                        "[%] (Sent " +
                        txrxSize + "[byte], " +
                        "Total=" +
                        totalSize + "[byte], " +
                        "File=" +
                        inf[1] + "." +
                        inf[2];
                } else {
                    s =
                        "Sent " +
                        txrxSize + "[bytes], File=" +
                        inf[1] + "." +
                        inf[2];
                }
                if(twGirlsForm.DebugNow) log(fn_ahead + KjString.str_End + ", " + s);
            }
            catch (Exception ex)
            {
                eLog(fn_ahead + ex.ToString());
            }
        }

        /// <summary>
        /// Closes the session in _ftp. Any exception is swallowed, including the one a null _ftp
        /// throws when nothing was ever connected.
        /// </summary>
        public void Disconnect()
        {
            try{_ftp.Disconnect();}catch{}
        }

        /// <summary>
        /// Host suffixes tested by isDaiwaHotCom; each starts with a dot.
        /// </summary>
        private static string[] daiwaHotComHosts = new string[]
        {
            ".daiwa-hotcom.com",
            ".hotcom-web.com",
            ".hotcom-cafe.com",
            ".hotcom-land.com",
            ".zeirishi-site.com",
            ".accountant-site.com",
            ".mailorder-site.com",
            ".information-golf-site.com",
            ".information-travel-site.com",
            ".dispatch-site.com",
            ".r-estate-site.com",
            ".beauty-information-site.com",
            ".diet-information-site.com",
            ".moving-information-site.com",
            ".credit-information-site.com",
            ".marriage-site.com",
            ".used-car-site.com",
            ".health-care-site.com",
        };

        /// <summary>
        /// Matches the end of the host against each suffix, ignoring case. Because every suffix
        /// starts with a dot, only names below the domain match, not the bare domain. A null server
        /// throws inside, and the method returns false.
        /// </summary>
        public static bool isDaiwaHotCom(string ftp_server)
        {
            try
            {
                for (int i=0; i<daiwaHotComHosts.Length; i++)
                {
                    if(ftp_server.EndsWith(daiwaHotComHosts[i],StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Host suffixes tested by isLeadhosterCom, in the same way as the list above.
        /// </summary>
        private static string[] leadhosterComHosts = new string[]
        {
            ".onlinewebshop.net",
            ".myartsonline.com",
            ".mygamesonline.org",
            ".mypressonline.com",
            ".getenjoyment.net",
            ".medianewsonline.com",
            ".scienceontheweb.net",
            ".mywebcommunity.org",
            ".sportsontheweb.net",
            ".atwebpages.com",
        };

        /// <summary>
        /// Same case-insensitive suffix test as isDaiwaHotCom, against leadhosterComHosts; null
        /// input returns false.
        /// </summary>
        public static bool isLeadhosterCom(string ftp_server)
        {
            try
            {
                for(int i=0; i<leadhosterComHosts.Length; i++)
                {
                    if(ftp_server.EndsWith(
                            leadhosterComHosts[i], 
                            StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
            

        /// <summary>
        /// Works out the public web address from the FTP host, adding a path for providers that
        /// serve sites under the user name. The checks run in a fixed order and the first match
        /// wins; gotit is set only for a recognized provider. An unknown host just loses a leading
        /// "ftp." and gotit stays false. On an exception, such as a null server, the current
        /// ftp_server value is returned.
        /// </summary>
        public static string getWebHost(string ftp_server, string ftp_user, out bool gotit)
        {
            gotit = false;
            string res;
            try
            {
                ftp_server = ftp_server.Trim('/');
                if(ftp_server.EndsWith(".geocities.jp",StringComparison.OrdinalIgnoreCase))
                {
                    if(ftp_server.StartsWith("ftp.",StringComparison.OrdinalIgnoreCase))
                    {
                        ftp_server = ftp_server.Substring(4);
                    }
                    if(ftp_server.Equals("geocities.jp",StringComparison.OrdinalIgnoreCase))
                    {
                        gotit=true;
                        res = "www." + ftp_server + "/" + ftp_user;
                    } else {
                        gotit=true;
                        res = ftp_server + "/" + ftp_user;
                    }
                } else if(isLeadhosterCom(ftp_server)) {
                    gotit = true;                        
                    res = ftp_server;
                } else if(isDaiwaHotCom(ftp_server)) {
                    gotit = true;                        
                    res = ftp_server;
                } else if(ftp_server.EndsWith(".tok2.com",StringComparison.OrdinalIgnoreCase)) {
                    gotit = true;
                    res = ftp_server + "/home/" + ftp_user;
                }
                else if(ftp_server.EndsWith(".web.fc2.com", StringComparison.OrdinalIgnoreCase))
                {
                    gotit = true;
                    res = ftp_server;
                }
                else
                {
                    if (ftp_server.StartsWith("ftp.", StringComparison.OrdinalIgnoreCase))
                    {
                        ftp_server = ftp_server.Substring(4);
                    }
                    res = ftp_server;
                } //if
            }
            catch
            {
                res = ftp_server;
            }
            return res;
        }

        /// <summary>
        /// Gives the folder to pass to Upload as rmtDir_upFiles. It is the "(XPWD)" marker where
        /// files go into the login directory, "/" plus the host for isLeadhosterCom hosts, and
        /// "/public_html" for isDaiwaHotCom hosts. Unknown hosts, or an exception, give an empty
        /// string, which Upload treats as the root.
        /// </summary>
        public static string getUploadDir(string ftp_server)
        {
            string res;
            try
            {
                ftp_server = ftp_server.Trim('/');
                if(ftp_server.EndsWith(".geocities.jp",StringComparison.OrdinalIgnoreCase))
                {
                    res = "(XPWD)";
                } else if(isLeadhosterCom(ftp_server))
                {
                    res = "/" + ftp_server;
                } else if(isDaiwaHotCom(ftp_server))
                {
                    res = "/public_html";
                } else if(ftp_server.EndsWith(".tok2.com",StringComparison.OrdinalIgnoreCase)) {
                    res = "(XPWD)";
                } else if(ftp_server.EndsWith(".web.fc2.com",StringComparison.OrdinalIgnoreCase)) {
                    res = "(XPWD)";
                }
                else
                {
                    res = string.Empty;
                } //if
            }
            catch
            {
                res = string.Empty;
            }
            return res;
        }

        /// <summary>
        /// Categories returned by get_webServerId. None covers empty input or an exception, while
        /// others marks a non-empty host that matches no known suffix.
        /// </summary>
        public enum WebServerId
        {
            /// <summary>n/a</summary>
            None = 0,
            /// <summary>.geocities.jp</summary>
            geocities_jp = 1,
            /// <summary>.leadhoster.com</summary>
            leadhoster_com = 2,
            /// <summary>.dai...-hotcom.com</summary>
            daiwaHotCom_com=3,
            /// <summary>.tok2.com</summary>
            tok2_com=4,
            /// <summary>.web.fc2.com</summary>
            fc2_com=5,
            /// <summary>Other</summary>
            others = 0x00ffffff,
        }

        /// <summary>
        /// Uses the same check order as getWebHost and getUploadDir, but tests ftp_server as given,
        /// without trimming slashes.
        /// </summary>
        public static WebServerId get_webServerId(string ftp_server)
        {
            try
            {
                if (string.IsNullOrEmpty(ftp_server)) return WebServerId.None;
                if (ftp_server.EndsWith(
                        ".geocities.jp",
                        StringComparison.OrdinalIgnoreCase))
                {
                    return WebServerId.geocities_jp;
                } else if (isLeadhosterCom(ftp_server)) {
                    return WebServerId.leadhoster_com;
                } else if (isDaiwaHotCom(ftp_server)) {
                    return WebServerId.daiwaHotCom_com;
                } else if(ftp_server.EndsWith(
                                ".tok2.com",
                                StringComparison.OrdinalIgnoreCase))
                {
                    return WebServerId.tok2_com;
                } else if(ftp_server.EndsWith(
                                ".web.fc2.com",
                                StringComparison.OrdinalIgnoreCase)) {
                    return WebServerId.fc2_com;
                } else {
                    return WebServerId.others;
                }
            }
            catch {
                return WebServerId.None;
            }
        }

        #endregion
    }
}
