/*
 * Shows a tab's profile picture from one background thread. Callers post a request with
 * set_iconInfo, the thread takes it with get_nextIconInfo, and showIcon_byOnlineAndCache finds the
 * picture file and draws it into that tab's PictureBox. Only the newest posted request survives,
 * because each post overwrites the pending slot and each take empties it. Element 8 of a request
 * holds one of three things: the clear-only marker, a "ref:" screen-name reference, or a plain
 * image URL. A screen-name reference is resolved through a static name-to-file table or through
 * the profile page fetched by httpGet.
 */
using System;
using System.Drawing;           //[2010/08/05] Bitmap, ImageAttributes
using System.Windows.Forms;
using System.Threading;
using System.Collections.Generic;
using KjFormClassNs;
using TorveNix;
using KjTcpIp;
using oAuthTwit;


//[2010/07/06]
namespace twitteryGirls
{
    public class userIcon
    {
        /// <summary>
        /// The whole icon value must equal this string: it is compared with Equals, not as a
        /// prefix.
        /// </summary>
        static public readonly string IconMode_ClearOnly = "dummy";
        /// <summary>
        /// Marks the rest of the value as a screen name to look up, rather than as an image URL.
        /// </summary>
        static public readonly string IconMode_Refer     = "ref:";

        private twGirlsForm _f1;

        /// <summary>
        /// Directory scanned for old icons when the thread starts. The constructor sets it to
        /// KjDir.myPictures when the icons folder check fails.
        /// </summary>
        string _iconDir;


        /// <summary>
        /// Both log helpers return quietly when the form supplied no DbgLog.
        /// </summary>
        private void log(string mess)
        {
            if (_log == null) return;
            _log.wLog("[userIcon]" + mess);
        }

        private void eLog(string str)
        {
            if (_log == null) return;
            _log.wLog("[!][userIcon]" + str);
        }

        private DbgLog _log;


        #region icon à½Ω¤

        /// <summary>
        /// Pending request slot. set_iconInfo writes it and get_nextIconInfo empties it, both under
        /// iconInfo_locker. A page id of -1 and a null array mean nothing is pending.
        /// </summary>
        int _pageId_nex = (-1);

        string[]    iconInfo_nex;
        /// <summary>
        /// Holds the info of a request whose icon value matched the one already held. It is read
        /// and replaced only under iconInfo_locker inside icon_th.
        /// </summary>
        string[]    iconInfo_now;
        object      iconInfo_locker = new object();


        /// <summary>
        /// Overwrites any request the thread has not taken yet. For example, posting page 2 and
        /// then page 5 before the next poll shows only page 5.
        /// </summary>
        public void set_iconInfo(int pageId, string[] inf)
        {
            try
            {
            lock (iconInfo_locker)
	        {
                _pageId_nex = pageId;
                iconInfo_nex = inf;
            }
            }catch{}
        }



        /// <summary>
        /// Reads and resets the slot in one locked step, so each posted request reaches the thread
        /// at most once. It returns null with pageId -1 when nothing is pending.
        /// </summary>
        private string[] get_nextIconInfo(out int pageId)
        {
            pageId = -1;

            try
            {
            lock (iconInfo_locker)
	        {
                pageId = this._pageId_nex;
                string[] ret = this.iconInfo_nex;

                _pageId_nex = (-1);
                iconInfo_nex = null;

                return ret;
            }
            }catch{}

            return null;
        }
        #endregion icon à½Ê¬

        /// <summary>
        /// The result starts with OK_PREFIX or NG_PREFIX, and icon_th reads that prefix. The exact
        /// NG_PREFIX + "BadFile:" form triggers its retry, so the two places must stay in step.
        /// Files are looked for in this order: the static name table, then the profile page, then a
        /// download by screen name. Plain URLs are downloaded directly.
        /// </summary>
        private string showIcon_byOnlineAndCache(int pageId, string icon_url)
        {
            string HEAD = "[showIcon_byOnlineAndCache]";
            PictureBox picBox = null;
            string str;
            string fname = null;
            try
            {
                if ( twGirlsForm.DebugNow )
                    log(HEAD + KjString.str_Enter + ", icon_url="+icon_url);

                picBox = this._f1.TwTabManager.get_iconPicbox(pageId);
                if (picBox == null)
                    return (KjString.NG_PREFIX + " No pBox for pageId=" + pageId);

                // Waits about 10 s for the main form's window handle. The thread starts in the
                // constructor, so it can run before the form exists on screen.
                if (!waitMainformHandleCreated(10000))
                    return (KjString.NG_PREFIX + " No form handle");


                KjGraphics gra = new KjGraphics();

                // Clear-only mode draws a null bitmap into the box and stops without touching
                // files or the network.
                if (icon_url.Equals(IconMode_ClearOnly))
                {
                    gra.drawPicBox_byDLG(this._f1, (Bitmap)null, picBox, null, KjGraphics.drawMode.ASFULLAS);
                    return (KjString.OK_PREFIX);
                }
                else if (icon_url.StartsWith(IconMode_Refer))
                {
                    KjString kstr = new KjString(icon_url);
                    kstr.useLatter(':');
                    // The result of useLatter(':') is used as the screen name. A name already in
                    // the table skips the network, as long as its file still exists.
                    fname = ScrnameToFname_Get(kstr.String);
                    if (!KjFile.Exists(fname, false))
                    {
                        fname = null;
                        HttpAccess acc;
                        string last_url;
                        str = httpGet("http://twitter.com/" + kstr.String, out acc, out last_url);
                        if (str.StartsWith(KjString.OK_PREFIX))
                        {
                            SSSutil attrs;
                            // Finds the first div whose class contains profile-user, ignoring
                            // case, then the first img with a src after it. If either search
                            // fails, pos stays negative and fname stays null.
                            int pos = KjTcpIp.webPageFormParams.findTagByAttribute(acc.PageTextBody, 0, "<div", "class", "profile-user", StringUtil.cmpMode.IgnoreCase | StringUtil.cmpMode.Contains, out attrs);
                            if (pos >= 0)
                                pos = KjTcpIp.webPageFormParams.findTagByAttribute(acc.PageTextBody, pos, "<img", "src", null, 0, out attrs);
                            if (pos >= 0)
                            {
                                string img_url = attrs.getV1_nMssC("src");
                                if (twGirlsForm.DebugNow)
                                    log(HEAD + "[" + kstr.String + "] img_url=" + img_url);

                                if (!string.IsNullOrEmpty(img_url))
                                {
                                    twUsersShow usShow = new twUsersShow(this._f1, "@dummy");
                                    fname = usShow.get_biggerIcon_byOnlineAndCache(img_url);
                                    if (twGirlsForm.DebugNow)
                                        log(HEAD + "[" + kstr.String + "] fname=" + fname);
                                }
                            }
                        }

                        // Only names resolved through the page are stored in the table. The
                        // fallback asks twUsersShow for the icon by screen name and fails when
                        // that file is missing.
                        if (!string.IsNullOrEmpty(fname))
                        {
                            ScrnameToFname_Add(kstr.String, fname);
                        }
                        else
                        {
                            twUsersShow userShow = new twUsersShow(this._f1, kstr.String);
                            fname = userShow.get_biggerIcon_byOnlineAndCache(null);
                            if (!KjFile.Exists(fname, true))
                                return (KjString.NG_PREFIX + icon_url + ": CannotGet");
                        }
                    }
                }

                // Only plain image URLs can reach this point with no file: the ref: branch has
                // either set fname or returned.
                if (string.IsNullOrEmpty(fname))
                {
                    twUsersShow urlShow = new twUsersShow(this._f1, "@dummy");
                    fname = urlShow.get_biggerIcon_byOnlineAndCache(icon_url);
                }
                if (!KjFile.Exists(fname, true))
                    return (KjString.NG_PREFIX + "URL: CannotGet," + icon_url);

                // A file that cannot be loaded as a Bitmap is deleted, so a later request
                // downloads it again. The BadFile result lets icon_th retry with another size.
                Bitmap bitm = null;
                try
                {
                    bitm = new Bitmap(new System.IO.MemoryStream(System.IO.File.ReadAllBytes(fname)));
                }
                catch { }
                if (bitm == null)
                {
                    eLog(HEAD + " Bitmap error, fname=" + fname);
                    KjFile.Delete(fname);
                    return (KjString.NG_PREFIX + "BadFile:" + fname);
                }

                // The drawing result is only logged; OK is returned whether or not it succeeded.
                bool retv = gra.drawPicBox_byDLG(this._f1, bitm, picBox, null, KjGraphics.drawMode.ASFULLAS);
                if (twGirlsForm.DebugNow)
                    log(HEAD + KjString.str_End + " (retv=" + retv + ")");

                return KjString.OK_PREFIX;
            }
            catch (Exception e)
            {
                str = HEAD + e.ToString();
                eLog(str);
                return (KjString.NG_PREFIX + str);
            }
        }


        /// <summary>
        /// Maps a screen name to its cached icon path. It is shared by every instance and locked on
        /// SyncRoot.
        /// </summary>
        private static System.Collections.Hashtable ScrnameToFname = new System.Collections.Hashtable();


        private static string ScrnameToFname_Get(string scrname)
        {
            try
            {
                string fname = null;
                lock (ScrnameToFname.SyncRoot)
                {
                    if (ScrnameToFname.Contains(scrname))
                        fname = ScrnameToFname[scrname] as string;
                }
                return fname;
            }
            catch
            {
                return null;
            }
        }

        private static void ScrnameToFname_Add(string scrname, string fname_icon)
        {
            try
            {
                lock (ScrnameToFname.SyncRoot)
                {
                    // An add that finds 513 entries clears the table first, leaving only the new
                    // name in it.
                    if (ScrnameToFname.Count > 512)
                        ScrnameToFname.Clear();
                    if (ScrnameToFname.Contains(scrname))
                        ScrnameToFname.Remove(scrname);
                    ScrnameToFname[scrname] = fname_icon;
                }
            }
            catch { }
        }


        /// <summary>
        /// Checks IsHandleCreated every 250 ms, and the counter steps by the sleep length. With
        /// 10000 that makes 40 checks at counts 0 to 9750. Any exception counts as not ready.
        /// </summary>
        private bool waitMainformHandleCreated(int maxwaitMsec)
        {
            try
            {
                for (int cnt = 0; cnt < maxwaitMsec; cnt += 250)
                {
                    if (this._f1.IsHandleCreated)
                        return true;
                    Thread.Sleep(250);
                }
                return false;
            }
            catch
            {
            }
            return false;
        }


        /// <summary>
        /// icon_th keeps polling while this stays true.
        /// </summary>
        private bool icon_th_active = true;

        /// <summary>
        /// Starts the thread at once. IsBackground lets the process exit without waiting for it.
        /// </summary>
        public userIcon(twGirlsForm f1)
        {
            this._f1 = f1;
            this._iconDir = f1.TwitDir + @"\icons";
            if (!KjDir.Exists(this._iconDir, true))
                this._iconDir = KjDir.myPictures;
            this._log = f1.Log;

            Thread t1 = new Thread(new ThreadStart(icon_th));
            t1.IsBackground = true;
            t1.Start();
        }
        private void icon_th()
        {
            string HEAD = "[icon_th]";
            try
            {
                log(HEAD + KjString.str_Enter);

                string ss;
                // 86400 * 10 is 864,000 seconds. Each listed path is deleted once, before polling
                // begins.
                StringUtil sss = KjDir.get_fileList(_iconDir, null, 86400 * 10);
                if (sss != null && sss.Length >= 1)
                {
                    while ((ss = sss.getTop(true)) != null)
                    {
                        KjFile.Delete(ss);
                    }
                }

                int pageId;
                while (icon_th_active)
                {
                    bool proced = false;
                    string[] fileNames = this.get_nextIconInfo(out pageId);
                    // Runs at most once per poll, since every path through the body ends in break.
                    while (fileNames != null)
                    {
                        if (twGirlsForm.DebugNow)
                            log(HEAD + " name=" + fileNames[0] + "@" + fileNames[3] + " id=" + fileNames[1] + " img_url=" + fileNames[8]);

                        bool skip = false;
                        // Skips requests with an empty icon value. It also skips requests whose
                        // value equals the one in iconInfo_now, storing the new info in that
                        // field.
                        lock (iconInfo_locker)
                        {
                            if (string.IsNullOrEmpty(fileNames[8]))
                                skip = true;
                            else if (
                                (iconInfo_now != null) && (!string.IsNullOrEmpty(iconInfo_now[8])) &&
                                (fileNames[8].Equals(iconInfo_now[8]))
                                )
                            {
                                this.iconInfo_now = fileNames;
                                skip = true;
                            }
                        }

                        if (twGirlsForm.DebugNow)
                            log(HEAD + " skip=" + skip + " inf[8]=" + fileNames[8]);

                        if (skip) break;

                        // Element 8 is passed together with the page id that was taken alongside
                        // it.
                        string retmess = showIcon_byOnlineAndCache(pageId, fileNames[8]);
                        if (twGirlsForm.DebugNow)
                        {
                            log(HEAD + " showIcon_localfile() returned " + retmess);
                        }
                        // On BadFile, a small-size GIF address is retried once at the larger size:
                        // for example, x_reasonably_small.gif becomes x_bigger.gif. Other failures
                        // are only logged.
                        if (!retmess.StartsWith(KjString.OK_PREFIX))
                        {
                            if (retmess.StartsWith(KjString.NG_PREFIX + "BadFile:"))
                            {
                                if (fileNames[8].EndsWith("_reasonably_small.gif", StringComparison.OrdinalIgnoreCase))
                                {
                                    string bigger_url = fileNames[8].Substring(0, fileNames[8].Length - "_reasonably_small.gif".Length) + "_bigger.gif";
                                    retmess = showIcon_byOnlineAndCache(pageId, bigger_url);
                                    if (twGirlsForm.DebugNow)
                                    {
                                        log(HEAD + "[Try2] showIcon_localfile() returned " + retmess);
                                    }
                                }
                            }
                        }
                        proced = true;
                        break;
                    }

                    // Polls every 50 ms after a request was handled, and every 200 ms when idle or
                    // after a skip.
                    if (proced)
                    {
                        Thread.Sleep(50);
                    }
                    else
                    {
                        Thread.Sleep(200);
                    }
                }
                // Reached only when icon_th_active becomes false. An exception ends the thread
                // after logging, and nothing starts a new one.
                log(HEAD + KjString.str_End);
            }
            catch (Exception e)
            {
                eLog(HEAD + e.ToString());
            }
        }




        /// <summary>
        /// On success, acc holds the last response, whose PageTextBody the caller parses, and
        /// last_url holds the final address.
        /// </summary>
        private string httpGet(string url, out KjTcpIp.HttpAccess acc, out string last_url)
        {
            string HEAD = "[httpGet]";
            acc = null;
            last_url = url;
            int i;
            try
            {
                if (twGirlsForm.DebugNow)
                    log(HEAD + KjString.str_Enter + " Getting " + url + " Now...");

                // One cookie jar carries cookies across the redirects of a single fetch.
                TripleStr cookies = new TripleStr(0);

                int MAX_RELOCATION = 3;

                // Makes at most 16 requests. Each one builds a fresh HttpAccess with the proxy
                // chosen for the current address, sends the cookies gathered so far and stores new
                // ones. A null from isRelocated ends the loop, while an empty string requests the
                // same address again. After 16 rounds the last response is returned as OK.
                for (i = 0; i < 16; i++)
                {
                    if (KjString.isNOZLS(last_url)) return (KjString.NG_PREFIX + " last_url is NOZLS");

                    acc = new HttpAccess(oAuthTwitter.web_UserAgent, last_url, "http://twitter.com/", false, this._f1.Env.WorkDir);
                    if (twGirlsForm.DebugNow) acc.log = this._log;
                    acc.dlg_NoticeUserInfo = "dummy";

                    acc.Header_AcceptLang = oAuthTwitter.web_AcceLang;
                    acc.minimumWaitMsec = 30000;

                    string prox_name; int prox_port; bool isSSL;
                    _f1.PROXY.getServer(last_url, out prox_name, out prox_port, out isSSL);
                    if (!acc.init_getHeader(prox_name, prox_port, _f1.PROXY.AbsoluteURI, true))
                        return (KjString.NG_PREFIX + " init_getHeader() returned false");

                    acc.setCookie(cookies, last_url);

                    if (!acc.getWebPage(60, 256, isSSL))
                    {
                        string ERSTR = " ? getWebPage(), last_url=" + last_url;
                        eLog(HEAD + ERSTR);
                        return (KjString.NG_PREFIX + ERSTR);
                    }

                    acc.receivedCookies(ref cookies);

                    string ret_newurl = acc.isRelocated(MAX_RELOCATION);
                    if (ret_newurl == null) break;
                    else
                    {
                        if (ret_newurl.Length > 0) last_url = ret_newurl;
                    }

                    log(HEAD + "[" + i + "] TryLoop. last_url=" + last_url);
                }

                log(HEAD + KjString.str_End);

                return KjString.OK_PREFIX;
            }
            catch (Exception e)
            {
                eLog(HEAD + e.ToString());
                // Exceptions return NGEX_PREFIX plus the exception text instead of NG_PREFIX.
                return (KjString.NGEX_PREFIX + e.ToString());
            }
        }


    }
}
