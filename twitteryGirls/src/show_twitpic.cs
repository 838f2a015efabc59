/*
 * Turns the links in the selected tweet into a picture preview. A background thread polls the
 * newest request stored by set_order, and twitpicCom_th splits the tweet into tokens. For each
 * link, get_pictureUrl finds a direct image address, httpGet follows redirects, and resolveMidPage
 * unwraps intermediate pages; the image is then downloaded into a cache file named from the MD5 of
 * its URL. Each token becomes an "img" record (cache file) or an "lnk" record (resolved URL and
 * page title), and the records are stored per tweet in an .imgInfo file that later requests reuse.
 * dlg_showPicBox checks with isSelected that the tweet is still selected, fits the first cached
 * image into the PictureBox and adds the first link's title to the tab's text. showImageViewer
 * reads the file and tweet id that dlg_showPicBox stored last.
 */
using System;

namespace twitteryGirls
{
    /// <summary>
    /// One instance serves one form and one PictureBox. The instance owns the polling thread that
    /// its constructor starts, the image cache directory, and the record of what the preview box
    /// shows now.
    /// </summary>
    public class show_twitpic
    {
        /// <summary>
        /// Guards the three *_order fields and the three *_getnow fields. set_order writes them on
        /// the caller's thread and get_pic reads them on the polling thread, so every access to
        /// them goes through this lock.
        /// </summary>
        private readonly object orderLocker = new object();
        /// <summary>
        /// The newest request from set_order: tweet write id, screen name and tweet text. Each call
        /// overwrites the last, so a poll sees only the latest request. get_pic leaves the request
        /// pending while any of the three is null or empty.
        /// </summary>
        private string wId_order = null;
        private string scn_order = null;
        private string msg_order = null;

        /// <summary>
        /// The request last handed to twitpicCom_th. Nothing clears it, so a new order with the
        /// same write id is skipped. An order with a different id starts another run even if the
        /// previous one has not finished.
        /// </summary>
        private string wId_getnow = null;
        private string scn_getnow = null;
        private string msg_getnow = null;

        /// <summary>
        /// The form supplies the log, the cache root, the tab manager, the proxy and the account
        /// lists that the rest of the class uses.
        /// </summary>
        private twGirlsForm _f1;
        private System.Windows.Forms.PictureBox _pBox;
        /// <summary>
        /// Cache file and tweet id of the image now drawn in _pBox. dlg_showPicBox sets both after
        /// a successful draw and clears both when the box is hidden or drawing fails.
        /// showImageViewer reads them to open the same picture at full size.
        /// </summary>
        private string _pBox_fname = null;
        private string _pBox_wId   = null;

        private string[] _mediumUrls = new string[]{
			"://url4.eu/"
			, ".tumblr.com/"
            , "://ow.ly/"
            , "://am6.jp/"
			, "://tumblr.com/"
		};

        /// <summary>
        /// Substrings that make isImageUrl report a link as an image page, compared
        /// case-insensitively anywhere in the URL. This list is separate from the branches of
        /// get_pictureUrl. A site handled there but not listed here, such as flickr.com/photos/, is
        /// reported by isImageUrl only through the file-extension check.
        /// </summary>
        public static readonly string[] ImagepageUrls = new string[]{
              "://twitpic.com/"
            , "://yfrog.com/"
			, "://panoramio.com/photo/"
			, "://movapic.com/"
			, "://tweetphoto.com/"
            , "://photozou.jp/photo/show/"
            , "://www.mobypicture.com/user/"
            , "://p.twipple.jp/"
            , "://p.twittie.jp/"
            , "://c.hatena.ne.jp/"
            , "://f.hatena.ne.jp/"
            , ".bcphotoshare.com/photos/"
            , "://twitgoo.com/"
            , "://img.ly/"
            , "://ow.ly/i/"
            , "://brightkite.com/objects/"
            , "://www.docodemo.jp/twil/view/"
            , "://plixi.com/p/"
            , "://lockerz.com/s/"
            , ".tumblr.com/post/"
            , "://instagr.am/p/"
            , ".cloudfiles.rackspacecloud.com/"
            , "://photomemo.jp/"
            , "://www.pixiv.net/member_illust.php?"
            , "://www.imagebam.com/image/"
            , "://photohito.com/photo/"
            , "://imepic.jp/"
            , "://pikubo.jp/photo/"
			};


        /// <summary>
        /// Site prefixes that getPageTitle removes from the start of a title. Each entry is tried
        /// once, in array order, against the title already shortened by earlier entries.
        /// </summary>
        private string[] pageTitleTrim = new string[]{
              "Amazon.co.jp："
            , "asahi.com（朝日新聞社）："
            , "asahi.com:"
            , "YouTube -"
            , "時事ドットコム："
        };

        /// <summary>
        /// Tick time until which the twitter branch of get_pictureUrl is skipped; 0 means no pause.
        /// The field is static, so one rate-limit pause covers every instance. It is set to now
        /// plus 300 seconds when the status API answers "Rate limit exceeded".
        /// </summary>
        private static TorveNix.MonitoredLong get_pictureUrl_rateLimit
            = new TorveNix.MonitoredLong(0L);

        public string pBoxFilename { get{return _pBox_fname;} }
        /// <summary>
        /// The cache root is TwitDir + "\image_cache", fixed in the constructor. All .imgInfo
        /// records and downloaded image files are named under it.
        /// </summary>
        public string CacheDir { get { return _cacheDir; } }
        private string _cacheDir;

        /// <summary>
        /// get_pic_thread keeps polling while this is true; it starts true.
        /// </summary>
        private bool get_pic_thread_active = true;

        private TorveNix.DbgLog _log;
        /// <summary>
        /// Writes only when the form supplied a log. The "[show_twitpic]" prefix tags lines from
        /// this class, and eLog adds "[!]" to mark errors.
        /// </summary>
        private void log(string mess)
        {
            if (_log == null) { return; }
            _log.wLog("[show_twitpic]" + mess);
        }
        private void eLog(string str) 
        {
            if (_log == null) {return;}
            _log.wLog("[!][show_twitpic]" + str);
        }

        /// <summary>
        /// The form must already expose Log and TwitDir, because both are read here. The polling
        /// thread starts before the constructor returns; get_pic simply returns while the order
        /// fields are still null, so the early start needs no care.
        /// </summary>
        public show_twitpic(twGirlsForm f1, System.Windows.Forms.PictureBox pBox)
        {
            _f1 = f1;
            _log = f1.Log;
            _pBox = pBox;
            // Cache paths are built with a backslash separator, matching the Windows file names
            // used throughout the class.
            _cacheDir = _f1.TwitDir + "\\image_cache";
            System.Threading.Thread a_th
                = new System.Threading.Thread(get_pic_thread);
            // A background thread does not keep the process alive, so closing the form does not
            // wait for the polling loop.
            a_th.IsBackground = true;
            a_th.Start();
        }

        #region set_order() and get_pic()
        /// <summary>
        /// Records the newest preview request and returns at once. The polling thread picks it up
        /// within about 50 ms. When the selection changes quickly, the tweets in between are never
        /// fetched, because only the last values survive.
        /// </summary>
        public void set_order(string writeId, string scrname, string msg)
        {
            try
            {
                // Lock with get_pic, so the poll never sees a write id from one request together
                // with the text of another.
                lock (orderLocker)
                {
                    if (twGirlsForm.DebugNow)
                    {
                        log("[set_order] wId_order now=" + wId_order + " next=" + writeId);
                    }
                    wId_order = writeId;
                    scn_order = scrname;
                    msg_order = msg;
                }
            }
            catch { }
        }
        /// <summary>
        /// Called every 50 ms by get_pic_thread. Under orderLocker it hands the order to
        /// twitpicCom_th through a Threader when the order is complete and its write id differs
        /// from the id last launched. While wId_getnow is still null, the first branch launches
        /// without comparing. Example: orders A, A launch one run; orders A, B, A launch three,
        /// because each order is compared only with the last launched id.
        /// </summary>
        private void get_pic()
        {
            string pgName = "[get_pic]";
            try
            {
                lock (orderLocker)
                {
                    // All three parts are required. A partial request is not cleared, so it is
                    // checked again on every poll.
                    if (string.IsNullOrEmpty(wId_order)) { return; }
                    if (string.IsNullOrEmpty(scn_order)) { return; }
                    if (string.IsNullOrEmpty(msg_order)) { return; }

                    // First request since start-up: there is no previous id to compare with, so
                    // the order is launched directly.
                    if (string.IsNullOrEmpty(wId_getnow))
                    {
                        wId_getnow = wId_order;
                        scn_getnow = scn_order;
                        msg_getnow = msg_order;
                        // The array order (text, write id, screen name) must match what
                        // twitpicCom_th reads from prm[0], prm[1] and prm[2].
                        TorveNix.Threader th
                            = new TorveNix.Threader(new TorveNix.Threader.X(twitpicCom_th)
                                    , new object[]{msg_getnow,wId_getnow,scn_getnow});
                        // Priority -1 is passed to the Threader so the fetch runs below the
                        // default priority given by that helper.
                        th.priority = -1;
                        th.go();
                        if (twGirlsForm.DebugNow) {
                            log(pgName + " launched twitpicCom_th() wId_getnow=NOZLS");
                        }
                        return;
                    }
                    else if (wId_getnow.Equals(wId_order, StringComparison.Ordinal))
                    {
                        return; // 既に取得済_wId_getnow
                    }

                    // A different id replaces the one in flight. Nothing here stops the earlier
                    // run; its result is dropped later, when isSelected finds that its tweet is no
                    // longer selected.
                    wId_getnow = wId_order;
                    scn_getnow = scn_order;
                    msg_getnow = msg_order;
                    TorveNix.Threader th2
                        = new TorveNix.Threader(new TorveNix.Threader.X(twitpicCom_th)
                                , new object[]{msg_getnow,wId_getnow,scn_getnow});
                    th2.priority = -1;
                    th2.go();
                    if (twGirlsForm.DebugNow) {
                        log(pgName + " launched twitpicCom_th() wId_getnow=" + wId_getnow);
                    }
                }
            }
            catch (Exception ex) {
                // Exceptions are logged, and in debug mode they are also shown to the user, so a
                // failing poll never stops the polling thread.
                eLog(pgName + ex.ToString());
                if (twGirlsForm.DebugNow) {
                    _f1.showUserMessage_cft(
                              "![DEBUG]" + pgName + ex.ToString()
                            , pgName + ex.ToString(), false);
                }
            }
        }
        #endregion

        #region isImageUrl()

        /// <summary>
        /// Static test that needs no instance. Returns true when the URL contains any ImagepageUrls
        /// entry, is a twitter status photo link, or has an extension that
        /// KjImageView.isSupportedExtension accepts. A null URL throws inside the loop and the
        /// catch returns false.
        /// </summary>
        public static bool isImageUrl(string url)
        {
            try
            {
                #region 画像リンクっぽいページリンク
                // The first matching entry decides, so the order of entries does not matter for
                // the result.
                for (int i = 0 ; i < ImagepageUrls.Length ; i ++)
                {
                    if (url.IndexOf(ImagepageUrls[i]
                            , StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
                #endregion

                // Twitter photo links have no image extension, so they need their own test before
                // the generic check.
                if (isImageUrl_tw(url)) { return true; }

                #region 一般的な画像リンク
                return KjFormClassNs.KjImageView.isSupportedExtension(url);
                #endregion
            }
            catch { return false; }
        }

        private static bool isImageUrl_tw(string msg_src)
        {
            try
            {
                TorveNix.KjString rest = new TorveNix.KjString(msg_src);

                // Each Divide that fails to find its marker ends the test with false, so the three
                // markers must appear in this order.
                if (! rest.Divide_igC("://twitter.", null)) { return false; }
                rest.useLatter();

                if (! rest.Divide_igC("/status/", null)) { return false; }
                rest.useLatter();

                if (! rest.Divide("/", null)) { return false; }
                rest.useLatter();

                if (rest.StartsWith("photo/")) { return true; }
                return false;
            }
            catch { return false; }
        }
        #endregion

        /// <summary>
        /// Cuts pic_url at the first katakana, hiragana or kanji character from index idxS through
        /// idxE inclusive. This handles tweets where Japanese text follows an id with no space.
        /// Example with idxS 6: "abc123ニュース" is cut at index 6 to "abc123". An index past the end
        /// stops the scan and returns the string unchanged. Characters before idxS are never
        /// examined, so a shorter id followed by Japanese text keeps that text.
        /// </summary>
        private string cut_tailingJap(string pic_url, int idxS, int idxE)
        {
            try
            {
                for (int idxP = idxS ; idxP <= idxE ; idxP ++)
                {
                    // Checked before Substring so that short ids end the scan instead of throwing.
                    if (pic_url.Length <= idxP) { return pic_url; }
                    TorveNix.KjString c1 = new TorveNix.KjString(pic_url.Substring(idxP,1));

                    if (c1.isKatakana()) { pic_url = pic_url.Substring(0,idxP); return pic_url; }
                    if (c1.isHiragana()) { pic_url = pic_url.Substring(0,idxP); return pic_url; }
                    if (c1.isKanji()) { pic_url = pic_url.Substring(0,idxP); return pic_url; }
                }
                return pic_url;
            }
            catch { return pic_url; }
        }

        /// <summary>
        /// Maps one link to a direct image URL by trying the site branches in a fixed order. The
        /// first branch whose marker appears in msg decides, because each branch returns or leaves.
        /// Most branches cut the id after the marker at the first delimiter, rebuild a canonical
        /// http page URL, fetch it with httpGet (sharing the caller's cookie) and scan the HTML
        /// with findTagByAttribute for the tag that holds the image. Returns null on failure or
        /// when no branch matches. my_scrname is used only by the twitter branch.
        /// </summary>
        private string get_pictureUrl(string msg, out string referer_url
                            , ref TorveNix.TripleStr cookie, string my_scrname)
        {
            // referer_url is set first so that every return leaves it defined. Failing branches
            // leave it null, and so do the brightkite, docodemo and generic branches.
            referer_url = null;
            string pgName = "[get_pictureUrl]";
            if (twGirlsForm.DebugNow) { log(pgName + TorveNix.KjString.str_Enter
                                            + ", msg=" + msg); }
            try
            {
                #region twitpic.com
                if (msg.IndexOf("://twitpic.com/"
                                , StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string pgName2 = pgName + "[twitpic.com]";
                    TorveNix.KjString rest = new TorveNix.KjString(msg);
                    // If the case-insensitive search fails, rest keeps the whole message and the
                    // id is read from its start.
                    if (rest.Divide_igC("://twitpic.com/", null))
                    {
                        rest.useLatter();
                    }
                    // Characters that end an id: whitespace, quotes, angle brackets and
                    // punctuation. The set differs between branches. This one includes '/' and
                    // '.', so only the first path segment is kept.
                    string delimitChars =
                          TorveNix.KjString.SpCrLfString
                        + "\"<>/.@,;:#!$%&'|(){}[]\\?";
                    // substringUntil returns the text from index 0 up to the first delimiter
                    // character; an empty result means nothing followed the host.
                    string pic_url = rest.substringUntil(0, delimitChars, null);
                    if (string.IsNullOrEmpty(pic_url))
                    {
                        eLog(pgName2 + " pic_url NOZLS");
                        return null;
                    }
                    if (twGirlsForm.DebugNow) { log(pgName2 + "[check1] pic_url=" + pic_url); }

                    // This loop runs at most once, because every path breaks. If the seventh
                    // character is Japanese, the first six characters are kept. Example:
                    // "abc123写真" becomes "abc123".
                    while (pic_url.Length > 6)
                    {
                        TorveNix.KjString c1 = new TorveNix.KjString(pic_url.Substring(6,1));
                        if (c1.isKatakana()) { pic_url = pic_url.Substring(0,6); break; }
                        if (c1.isHiragana()) { pic_url = pic_url.Substring(0,6); break; }
                        if (c1.isKanji()) { pic_url = pic_url.Substring(0,6); break; }
                        break;
                    }
                    // The page URL is rebuilt from the id, so any scheme or path in the tweet no
                    // longer matters.
                    pic_url = "http://twitpic.com/" + pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName2 + "[check2] pic_url=" + pic_url); }

                    string img_url = null;
                    // Outer loop of up to 5 attempts. Each attempt fetches the /full page again
                    // and searches it for the image. Only a "no longer exists" page or a server
                    // error (result code 500 or above) leads to another attempt; any other miss
                    // stops at once.
                    for (int ioTry = 0 ; ioTry < 5 ; ioTry ++)
                    {
                        img_url = null;
                        string pgID = pgName2 + "[Try:" + ioTry + "]";

                        KjTcpIp.HttpAccess acc4 = null;
                        string result = string.Empty;
                        // Up to 3 fetches, 200 ms apart, of pic_url + "/full" with the photo page
                        // as referer. A fetch counts as good when the result has no NG_PREFIX and
                        // the HttpAccess is not null.
                        for (int iTry = 0 ; iTry < 3 ; iTry ++)
                        {
                            result = httpGet(pic_url + "/full", pic_url
                                                , ref cookie, out acc4);
                            if (twGirlsForm.DebugNow) { log(
                                    pgID + "[Try:" + iTry + "] " +
                                    "httpGet(" + pic_url + "/full) returned " + result); }
                            // Break on the first good fetch; only failures sleep and try again.
                            if (! result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                                && acc4 != null) { break; }
                            eLog(pgID + "[Try:" + iTry + "] ?" +
                                " httpGet(" + pic_url + "/full" + ")");
                            System.Threading.Thread.Sleep(200);
                        }
                        // Three failed fetches end the whole branch with null; the outer attempts
                        // are not used for network failures.
                        if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                            || acc4 == null)
                        {
                            if (twGirlsForm.DebugNow) { log(pgID + TorveNix.KjString.str_End
                                                        + " (http-get error)"); }
                            return null;
                        }
                        if (twGirlsForm.DebugNow) { log(pgID
                                                        + " Analyzing "
                                                        + acc4.URL + " page..."); }

                        // Markers tried in order on the /full page. First an img with class
                        // photo-large, then img src values matched against /photos/full/,
                        // twitpic.com/img/, .amazonaws.com/twitpic/photos/ and .twitpicproxy.com/.
                        // The first hit supplies img_url and leaves the attempt loop.
                        int pos2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                            acc4.PageTextBody, 0
                                            , "<img", "class", "photo-large"
                                            , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                            , out acc4.SSSutil2);
                        if (pos2 >= 0)
                        {
                            img_url = acc4.SSSutil2.getV1_nMssC("src");
                            break;
                        }
                        
                        // The FormerMatchCaselessAsc mode compares this fragment with the src
                        // value, unlike the EqualCaselessAsc class test above.
                        pos2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                            acc4.PageTextBody, 0
                                            , "<img", "src", "/photos/full/"
                                            , TorveNix.StringUtil.cmpMode.FormerMatchCaselessAsc
                                            , out acc4.SSSutil2);
                        if (pos2 >= 0)
                        {
                            img_url = acc4.SSSutil2.getV1_nMssC("src");
                            break;
                        }

                        pos2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                            acc4.PageTextBody, 0
                                            , "<img", "src", "twitpic.com/img/"
                                            , TorveNix.StringUtil.cmpMode.FormerMatchCaselessAsc
                                            , out acc4.SSSutil2);
                        if (pos2 >= 0)
                        {
                            img_url = acc4.SSSutil2.getV1_nMssC("src");
                            break;
                        }

                        pos2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                            acc4.PageTextBody, 0
                                            , "<img", "src", ".amazonaws.com/twitpic/photos/"
                                            , TorveNix.StringUtil.cmpMode.FormerMatchCaselessAsc
                                            , out acc4.SSSutil2);
                        if (pos2 >= 0)
                        {
                            img_url = acc4.SSSutil2.getV1_nMssC("src");
                            break;
                        }

                        pos2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                            acc4.PageTextBody, 0
                                            , "<img", "src", ".twitpicproxy.com/"
                                            , TorveNix.StringUtil.cmpMode.FormerMatchCaselessAsc
                                            , out acc4.SSSutil2);
                        if (pos2 >= 0)
                        {
                            img_url = acc4.SSSutil2.getV1_nMssC("src");
                            break;
                        }

                        // No marker matched: the whole page goes to the error log so that a new
                        // page layout can be examined, and debug mode also shows the URL to the
                        // user.
                        eLog(pgName2 + " img-tag NotFound in "
                                    + acc4.URL + ":" + TorveNix.KjString.CrLf
                                    + acc4.PageTextBody);
                        if (twGirlsForm.DebugNow)
                        {
                            _f1.showUserMessage_cft("!" + pgID
                                                + "[DEBUG] Image NotFound." + TorveNix.KjString.CrLf
                                                + acc4.URL
                                                , pgName + " NotFound: " + acc4.URL, false);
                        }

                        // Delay before the next attempt: 200 ms for a "no longer exists" page, 500
                        // ms for a server error. Any other miss keeps -1 and stops. Example: a 503
                        // reply sleeps 500 ms and fetches again, up to the fifth attempt.
                        int tryMore = - 1;
                        if (acc4.PageTextBody.IndexOf(
                                    "no longer exists", StringComparison.OrdinalIgnoreCase) >= 0)
                        { tryMore = 200; }
                        else if (acc4.ResultCode.Value >= 500) { tryMore = 500; }
                        if (tryMore < 1) { break; }
                        System.Threading.Thread.Sleep(tryMore);
                    }
                    // img_url is still null after all attempts or after a stopping miss.
                    if (string.IsNullOrEmpty(img_url))
                    {
                        eLog(pgName + " ? img-tag");
                        return null;
                    }
                    // The referer is the /full page, because the src was read there.
                    referer_url = pic_url + "/full";
                    // A protocol-relative src such as "//host/p.jpg" gets "http:" in front, so
                    // httpGet receives an absolute URL.
                    if (img_url.StartsWith("//", StringComparison.Ordinal))
                    {
                        img_url = "http:" + img_url;
                    }
                    if (twGirlsForm.DebugNow) { log(pgName2 + " img_url=" + img_url
                                                    + " referer_url=" + referer_url); }
                    if (twGirlsForm.DebugNow) { log(pgName2 + TorveNix.KjString.str_End); }
                    return img_url;
                }
                #endregion

                #region yfrog.com
                // yfrog branch. Here, as in most branches below, while is used only as a block
                // that can be left early; every path inside returns.
                while (msg.IndexOf("://yfrog.com/", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string pgName2 = pgName + "[yfrog.com]";
                    TorveNix.KjString rest = new TorveNix.KjString(msg);
                    if (rest.Divide_igC("://yfrog.com/", null)) { rest.useLatter(); }
                    // '/' is not a delimiter here, so a path such as "abc/def" is kept whole.
                    string delimitChars =
                          TorveNix.KjString.SpCrLfString
                        + "\"<>.@,;:#!$%&'|(){}[]\\?";
                    string pic_url = rest.substringUntil(0, delimitChars, null);
                    if (string.IsNullOrEmpty(pic_url))
                    {
                        eLog(pgName2 + " pic_url NOZLS");
                        return null;
                    }
                    if (twGirlsForm.DebugNow) { log(pgName2 + "[check1] pic_url=" + pic_url); }
                    // Japanese text glued to the id is cut at indices 6 to 20.
                    pic_url = cut_tailingJap(pic_url, 6, 20);
                    pic_url = "http://yfrog.com/" + pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName2 + "[check2] pic_url=" + pic_url); }

                    KjTcpIp.HttpAccess acc4 = null;
                    string result = httpGet(pic_url, pic_url, ref cookie, out acc4);
                    // This log call is not gated by DebugNow, so every fetch result is written
                    // whenever a log exists.
                    log(pgName2 + " httpGet() returned " + result);

                    // httpGet reports failure with NG_PREFIX. A null HttpAccess also means there
                    // is no page to parse.
                    if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                        || acc4 == null)
                    {
                        eLog(pgName2 + " ? httpGet()");
                        return null;
                    }

                    string img_url = null;
                    // First choice is the og:image meta content. It is accepted only when it
                    // starts with "http", so a relative or empty value falls through to the next
                    // marker.
                    int idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                    acc4.PageTextBody, 0
                                    , "<meta", "property", "og:image"
                                    , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                    , out acc4.SSSutil2);
                    if (idx2 >= 0)
                    {
                        img_url = acc4.SSSutil2.getV1_nMssC("content");
                        // A null value from getV1_nMssC skips this test, and the fallback below
                        // runs anyway.
                        if (img_url != null
                                && ! img_url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                        {
                            img_url = null;
                        }
                    }

                    // Second choice is the href of link rel=image_src.
                    if (string.IsNullOrEmpty(img_url))
                    {
                        idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        acc4.PageTextBody, 0
                                        , "<link", "rel", "image_src"
                                        , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                        , out acc4.SSSutil2);
                        if (idx2 >= 0) { img_url = acc4.SSSutil2.getV1_nMssC("href"); }
                        if (string.IsNullOrEmpty(img_url))
                        {
                            if (pic_url.IndexOf("/z/", StringComparison.Ordinal) < 0)
                            {
                                // rest is reused for the page URL; DivideRev splits at the last
                                // '/', so DivLatter is the final segment.
                                rest.String = pic_url;
                                if (rest.DivideRev("/"))
                                {
                                    pic_url = "http://yfrog.com/z/" + rest.DivLatter;
                                    // The /z/ page replaces pic_url, so it also becomes the
                                    // referer returned below.
                                    result = httpGet(pic_url, pic_url, ref cookie, out acc4);
                                    log(pgName2 + " httpGet() returned " + result);
                                    if (! result.StartsWith(
                                            TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                                        && acc4 != null)
                                    {
                                        // The img is searched from the position of the image div,
                                        // so images earlier in the page are skipped.
                                        idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                                        acc4.PageTextBody, 0
                                                        , "<div", "id", "the-image"
                                                        , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                                        , out acc4.SSSutil2);
                                        if (idx2 >= 0)
                                        {
                                            idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                                            acc4.PageTextBody, idx2
                                                            , "<img", "src", null
                                                            , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                                            , out acc4.SSSutil2);
                                            img_url = acc4.SSSutil2.getV1_nMssC("src");
                                        }
                                    }
                                }
                            }
                        }
                        // Every fallback failed; the page URL is logged and the method returns
                        // null.
                        if (string.IsNullOrEmpty(img_url))
                        {
                            eLog(pgName2 + " Image URL NotFound in " + pic_url);
                            return null;
                        }
                    }
                    // pic_url is the page the image came from: the original page or the /z/ page.
                    referer_url = pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName2 + " img_url=" + img_url
                                                    + " referer_url=" + referer_url); }
                    if (twGirlsForm.DebugNow) { log(pgName2 + TorveNix.KjString.str_End); }
                    return img_url;
                }
                #endregion

                #region panoramio.com
                // panoramio branch. The photo id stops at the first delimiter, '/' included.
                while (msg.IndexOf("://panoramio.com/photo/", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string pgName2 = pgName + "[panoramio.com]";
                    TorveNix.KjString rest = new TorveNix.KjString(msg);
                    if (rest.Divide_igC("://panoramio.com/photo/", null)) { rest.useLatter(); }
                    string delimitChars2 =
                          TorveNix.KjString.SpCrLfString
                        + "\"<>/.@,;:#!$%&'|(){}[]\\?";
                    string pic_url = rest.substringUntil(0, delimitChars2, null);
                    if (string.IsNullOrEmpty(pic_url))
                    {
                        eLog(pgName2 + " pic_url NOZLS");
                        return null;
                    }
                    if (twGirlsForm.DebugNow) { log(pgName2 + "[check1] pic_url=" + pic_url); }

                    // Runs once: a Japanese ninth character cuts the id to eight characters.
                    while (pic_url.Length > 8)
                    {
                        TorveNix.KjString c1 = new TorveNix.KjString(pic_url.Substring(8,1));
                        if (c1.isKatakana()) { pic_url = pic_url.Substring(0,8); break; }
                        if (c1.isHiragana()) { pic_url = pic_url.Substring(0,8); break; }
                        if (c1.isKanji()) { pic_url = pic_url.Substring(0,8); break; }
                        break;
                    }
                    pic_url = "http://panoramio.com/photo/" + pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName2 + "[check2] pic_url=" + pic_url); }

                    KjTcpIp.HttpAccess acc2 = null;
                    string result = httpGet(pic_url, pic_url, ref cookie, out acc2);
                    log(pgName2 + " httpGet() returned " + result);

                    if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                        || acc2 == null)
                    {
                        eLog(pgName2 + " ? httpGet()");
                        return null;
                    }

                    // The image address is the target of the a tag with id main-photo, not an img
                    // src. A missing anchor or an empty href returns null.
                    int idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        acc2.PageTextBody, 0
                                        , "<a", "id", "main-photo"
                                        , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                        , out acc2.SSSutil2);
                    if (idx2 < 0)
                    {
                        eLog(pgName2 + " a-tag id=main-photo NotFound");
                        return null;
                    }
                    // The href is returned as found, without createURL.
                    string img_url = acc2.SSSutil2.getV1_nMssC("href");
                    if (string.IsNullOrEmpty(img_url))
                    {
                        eLog(pgName2 + " ? img-tag");
                        return null;
                    }
                    referer_url = pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName2 + " img_url=" + img_url
                                                    + " referer_url=" + referer_url); }
                    if (twGirlsForm.DebugNow) { log(pgName2 + TorveNix.KjString.str_End); }
                    return img_url;
                }
                #endregion

                #region movapic.com
                // movapic has two URL forms: "/pic/<id>", handled by the first inner loop, and
                // "/<user>/pic/<number>", handled by the second.
                while (msg.IndexOf("://movapic.com/", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    TorveNix.KjString rest = new TorveNix.KjString(msg);
                    // http://movapic.com/pic/36359571030839284161713261ce18e18
                    while (rest.Divide_igC("://movapic.com/pic/", null))
                    {
                        // The first form: the id after "/pic/" ends at a delimiter, '/' included.
                        rest.useLatter();
                        string delimitChars2 =
                                TorveNix.KjString.SpCrLfString
                            + "\"<>/.@,;:#!$%&'|(){}[]\\?";
                        string pic_url = rest.substringUntil(0, delimitChars2, null);
                        if (string.IsNullOrEmpty(pic_url))
                        {
                            eLog(pgName + " pic_url NOZLS");
                            return null;
                        }
                        if (twGirlsForm.DebugNow) { log(pgName + "[check1] pic_url=" + pic_url); }

                        // The id is cut to the length of this sample literal (27 characters) when
                        // the character at that position is Japanese. The literal is used only for
                        // its length.
                        int beforeLen = "201004131721594bc429a71379c".Length;
                        while (pic_url.Length > beforeLen)
                        {
                            TorveNix.KjString c1 = new TorveNix.KjString(pic_url.Substring(beforeLen,1));
                            if (c1.isKatakana()) { pic_url = pic_url.Substring(0,beforeLen); break; }
                            if (c1.isHiragana()) { pic_url = pic_url.Substring(0,beforeLen); break; }
                            if (c1.isKanji()) { pic_url = pic_url.Substring(0,beforeLen); break; }
                            break;
                        }
                        pic_url = "http://movapic.com/pic/" + pic_url;
                        if (twGirlsForm.DebugNow) { log(pgName + "[check2] pic_url=" + pic_url); }

                        KjTcpIp.HttpAccess acc2 = null;
                        string result = httpGet(pic_url, pic_url, ref cookie, out acc2);
                        log(pgName + " httpGet() returned " + result);

                        if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                            || acc2 == null)
                        {
                            eLog(pgName + " ? httpGet()");
                            return null;
                        }

                        // The image is the src of the first img whose class is exactly image.
                        int idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        acc2.PageTextBody, 0
                                        , "<img", "class", "image"
                                        , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                        , out acc2.SSSutil2);
                        if (idx2 < 0)
                        {
                            eLog(pgName + " img-tag class=image NotFound");
                            return null;
                        }
                        string img_url = acc2.SSSutil2.getV1_nMssC("src");
                        if (string.IsNullOrEmpty(img_url))
                        {
                            eLog(pgName + " ? img-tag");
                            return null;
                        }
                        referer_url = pic_url;
                        if (twGirlsForm.DebugNow) { log(pgName + " img_url=" + img_url
                                                        + " referer_url=" + referer_url); }
                        if (twGirlsForm.DebugNow) { log(pgName + TorveNix.KjString.str_End); }
                        return img_url;
                    }
                
                    // http://movapic.com/(screenName)/pic/(数値)
                    rest = new TorveNix.KjString(msg);
                    while (rest.Divide_igC("://movapic.com/", null))
                    {
                        if (twGirlsForm.DebugNow) { log(pgName
                                        + "[check1] http://movapic.com/(screenName)/pic/(数値) checking...");}

                        rest.useLatter();
                        // No "/pic/" after the host means this is not a picture link, and the
                        // inner loop is left.
                        if (! rest.Divide_igC("/pic/", null)) { break; }
                        string usrName = rest.DivFormer;
                        string picId = rest.DivLatter;
                        if (usrName == null || picId == null) { break; }

                        long iPicId = - 1;
                        // The id must parse as a 64-bit integer of at least 1. The page URL is
                        // then rebuilt from the parsed number, not the raw text.
                        if (! TorveNix.KjString.convToInteger64(picId, ref iPicId) || iPicId < 1L) {break;}
                        string pic_url = "http://movapic.com/" + usrName + "/pic/" + iPicId;
                        if (twGirlsForm.DebugNow) { log(pgName + "[check2] pic_url=" + pic_url); }

                        KjTcpIp.HttpAccess acc2 = null;
                        string result = httpGet(pic_url, pic_url, ref cookie, out acc2);
                        log(pgName + " httpGet() returned " + result);

                        if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                            || acc2 == null)
                        {
                            eLog(pgName + " ? httpGet()");
                            return null;
                        }

                        // The img class=image is searched only after div id=content, which skips
                        // any earlier img with that class.
                        int idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                            acc2.PageTextBody, 0
                                            , "<div", "id", "content"
                                            , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                            , out acc2.SSSutil2);
                        if (idx2 < 0)
                        {
                            eLog(pgName + " div-tag id=content NotFound");
                            return null;
                        }
                        // The search starts at the position of the content div.
                        idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                            acc2.PageTextBody, idx2
                                            , "<img", "class", "image"
                                            , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                            , out acc2.SSSutil2);
                        if (idx2 < 0)
                        {
                            eLog(pgName + " img-tag class=image NotFound");
                            return null;
                        }
                        string img_url = acc2.SSSutil2.getV1_nMssC("src");
                        if (string.IsNullOrEmpty(img_url))
                        {
                            eLog(pgName + " ? img-tag");
                            return null;
                        }
                        referer_url = pic_url;
                        if (twGirlsForm.DebugNow) { log(pgName + " img_url=" + img_url
                                                        + " referer_url=" + referer_url); }
                        if (twGirlsForm.DebugNow) { log(pgName + TorveNix.KjString.str_End); }
                        return img_url;
                    }
                }
                #endregion

                #region tweetphoto.com
                // tweetphoto branch. A numeric id, cut at a delimiter ('/' included) and at a
                // Japanese ninth character, as in the panoramio branch.
                while (msg.IndexOf("://tweetphoto.com/", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    TorveNix.KjString rest = new TorveNix.KjString(msg);
                    if (rest.Divide_igC("://tweetphoto.com/", null)) { rest.useLatter(); }
                    string delimitChars2 =
                          TorveNix.KjString.SpCrLfString
                        + "\"<>/.@,;:#!$%&'|(){}[]\\?";
                    string pic_url = rest.substringUntil(0, delimitChars2, null);
                    if (string.IsNullOrEmpty(pic_url))
                    {
                        eLog(pgName + " pic_url NOZLS");
                        return null;
                    }
                    if (twGirlsForm.DebugNow) { log(pgName + "[check1] pic_url=" + pic_url); }

                    // http://tweetphoto.com/17478887
                    while (pic_url.Length > 8)
                    {
                        // Same single-pass check as panoramio: the character at index 8 decides
                        // whether the id is cut to eight characters.
                        TorveNix.KjString c1 = new TorveNix.KjString(pic_url.Substring(8,1));
                        if (c1.isKatakana()) { pic_url = pic_url.Substring(0,8); break; }
                        if (c1.isHiragana()) { pic_url = pic_url.Substring(0,8); break; }
                        if (c1.isKanji()) { pic_url = pic_url.Substring(0,8); break; }
                        break;
                    }
                    pic_url = "http://tweetphoto.com/" + pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName + "[check2] pic_url=" + pic_url); }

                    KjTcpIp.HttpAccess acc2 = null;
                    string result = httpGet(pic_url, pic_url, ref cookie, out acc2);
                    log(pgName + " httpGet() returned " + result);

                    if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                        || acc2 == null)
                    {
                        eLog(pgName + " ? httpGet()");
                        return null;
                    }

                    // Prefers the img with id medium_photo. Otherwise the first img after div
                    // id=photo is used. If neither exists, the method returns null.
                    int idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        acc2.PageTextBody, 0
                                        , "<img", "id", "medium_photo"
                                        , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                        , out acc2.SSSutil2);
                    string img_url = null;
                    if (idx2 >= 0)
                    {
                        img_url = acc2.SSSutil2.getV1_nMssC("src");
                    }
                    else
                    {
                        // Fallback for pages whose photo is not marked medium_photo.
                        idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                    acc2.PageTextBody, 0
                                    , "<div", "id", "photo"
                                    , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                    , out acc2.SSSutil2);
                        if (idx2 >= 0)
                        {
                            idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        acc2.PageTextBody, idx2
                                        , "<img", null, null
                                        , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                        , out acc2.SSSutil2);
                        }
                        if (idx2 < 0)
                        {
                            eLog(pgName + " tag NotFound");
                            return null;
                        }
                        img_url = acc2.SSSutil2.getV1_nMssC("src");
                    }
                    if (string.IsNullOrEmpty(img_url))
                    {
                        eLog(pgName + " ? img-tag");
                        return null;
                    }
                    referer_url = pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName + " img_url=" + img_url
                                                    + " referer_url=" + referer_url); }
                    if (twGirlsForm.DebugNow) { log(pgName + TorveNix.KjString.str_End); }
                    return img_url;
                }
                #endregion

                #region photozou.jp
                // photozou branch. The parameter keeps its slashes, as in the sample path, and is
                // moved from /photo/show/ to /photo/photo_only/, which is the page fetched.
                while (msg.IndexOf("://photozou.jp/photo/show/"
                                        , StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string pgName2 = pgName + "[photozou.jp]";
                    TorveNix.KjString rest = new TorveNix.KjString(msg);
                    if (rest.Divide_igC("://photozou.jp/photo/show/", null)) { rest.useLatter(); }
                    string delimitChars2 =
                          TorveNix.KjString.SpCrLfString
                        + "\"<>.@,;:#!$%&'|(){}[]\\?";
                    // '/' is left out of this delimiter set so that both numbers of the path
                    // survive.
                    string pic_param = rest.substringUntil(0, delimitChars2
                                            , null);
                    if (string.IsNullOrEmpty(pic_param))
                    {
                        eLog(pgName + " pic_param NOZLS");
                        return null;
                    }
                    if (twGirlsForm.DebugNow) { log(pgName2
                                                    + "[check1] pic_param=" + pic_param); }

                    // /photo/show/1720169/167377368
                    // http://photozou.jp/photo/photo_only/(数値)/(数値)
                    string pic_url = "http://photozou.jp/photo/photo_only/"
                                        + pic_param;
                    if (twGirlsForm.DebugNow) { log(pgName2 + "[check2] pic_url=" + pic_url); }

                    KjTcpIp.HttpAccess acc2 = null;
                    string result = httpGet(pic_url, pic_url, ref cookie, out acc2);
                    if (twGirlsForm.DebugNow) { log(pgName2
                                                    + " httpGet(" + pic_url + ",) returned "
                                                    + result); }

                    if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                        || acc2 == null)
                    {
                        eLog(pgName + " ? httpGet()");
                        return null;
                    }

                    string img_url = null;
                    // On the photo_only page the image is the first img after the anchor whose
                    // href matches the original /photo/show/ path in LatterMatchCaseless mode. A
                    // miss logs the page and ends in null.
                    string tmp = "/photo/show/" + pic_param;
                    int idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        acc2.PageTextBody, 0
                                        , "<a", "href", tmp
                                        , TorveNix.StringUtil.cmpMode.LatterMatchCaseless
                                        , out acc2.SSSutil2);
                    if (idx2 < 0)
                    {
                        eLog(pgName2 + " a-href " + tmp + " NotFound:"
                                + TorveNix.KjString.CrLf
                                + acc2.PageTextBody);
                    }
                    else
                    {
                        // A null attribute name and value select the first img after the anchor,
                        // whatever its attributes.
                        idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                            acc2.PageTextBody, idx2
                                            , "<img", null, null
                                            , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                            , out acc2.SSSutil2);
                        if (idx2 < 0)
                        {
                            eLog(pgName2 + " img " + tmp + " NotFound (pos=" + idx2 + ") :"
                                        + TorveNix.KjString.CrLf
                                        + acc2.PageTextBody);
                        }
                        else
                        {
                            img_url = acc2.SSSutil2.getV1_nMssC("src");
                        }
                    }

                    if (string.IsNullOrEmpty(img_url))
                    {
                        eLog(pgName + " ? img-tag");
                        return null;
                    }
                    referer_url = pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName2 + " img_url=" + img_url
                                                    + " referer_url=" + referer_url); }
                    if (twGirlsForm.DebugNow) { log(pgName2 + TorveNix.KjString.str_End); }
                    return img_url;
                }
                #endregion

                #region mobypicture.com
                // mobypicture branch. The user path is trimmed of slashes and "/sizes" is appended
                // once. Example: "bob/view/123/" and "bob/view/123/sizes" both fetch
                // ".../user/bob/view/123/sizes".
                while (msg.IndexOf("://www.mobypicture.com/user/", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string pgName2 = pgName + "[mobypicture.com]";
                    TorveNix.KjString rest = new TorveNix.KjString(msg);
                    if (rest.Divide_igC("://www.mobypicture.com/user/", null))
                    {
                        rest.useLatter();
                    }
                    string delimitChars2 =
                          TorveNix.KjString.SpCrLfString
                        + "\"<>.@,;:#!$%&'|(){}[]\\?";
                    string pic_param = rest.substringUntil(0
                                                    , delimitChars2, null);
                    if (string.IsNullOrEmpty(pic_param))
                    {
                        eLog(pgName + " pic_param NOZLS");
                        return null;
                    }
                    // Trimming first means a trailing slash cannot give ".../123//sizes".
                    pic_param = pic_param.Trim('/');
                    if (! pic_param.EndsWith("/sizes", StringComparison.Ordinal))
                    {
                        pic_param = pic_param + "/sizes";
                    }
                    if (twGirlsForm.DebugNow) { log(pgName2
                                                    + "[check1] pic_param=" + pic_param); }

                    string pic_url = "http://www.mobypicture.com/user/"
                                        + pic_param;
                    if (twGirlsForm.DebugNow) { log(pgName2 + "[check2] pic_url=" + pic_url); }

                    KjTcpIp.HttpAccess acc2 = null;
                    string result = httpGet(pic_url, pic_url, ref cookie, out acc2);
                    log(pgName2 + " httpGet() returned " + result);

                    if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                        || acc2 == null)
                    {
                        eLog(pgName2 + " ? httpGet()");
                        return null;
                    }

                    string img_url = null;
                    // The full-size address is the href of the anchor with id sizes_choose_full,
                    // matched in Caseless mode.
                    int idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        acc2.PageTextBody, 0
                                        , "<a", "id", "sizes_choose_full"
                                        , TorveNix.StringUtil.cmpMode.Caseless
                                        , out acc2.SSSutil2);
                    if (idx2 < 0)
                    {
                        eLog(pgName2 + " a-href id=sizes_choose_full NotFound:"
                                + TorveNix.KjString.CrLf
                                + acc2.PageTextBody);
                    }
                    else
                    {
                        img_url = acc2.SSSutil2.getV1_nMssC("href");
                    }

                    if (string.IsNullOrEmpty(img_url))
                    {
                        eLog(pgName + " ? a-tag");
                        return null;
                    }
                    referer_url = pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName2 + " img_url=" + img_url
                                                    + " referer_url=" + referer_url); }
                    if (twGirlsForm.DebugNow) { log(pgName2 + TorveNix.KjString.str_End); }
                    return img_url;
                }
                #endregion

                #region p.twipple.jp  // http://p.twipple.jp/7874725
                // p.twipple.jp branch. The id is cut at the first delimiter, then split by
                // divideBy_ASCIIchars, and the first part is kept.
                while (msg.IndexOf("://p.twipple.jp/", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string pgName2 = pgName + "[p.twipple.jp]";
                    if (twGirlsForm.DebugNow) { log(pgName2
                                                    + TorveNix.KjString.str_Enter
                                                    + ", " + msg); }
                    TorveNix.KjString rest = new TorveNix.KjString(msg);
                    if (rest.Divide_igC("://p.twipple.jp/", null)) { rest.useLatter(); }
                    string delimitChars2 =
                          TorveNix.KjString.SpCrLfString
                        + "\"<>.@,;:#!$%&'|(){}[]\\?";
                    string pic_param = rest.substringUntil(0
                                                    , delimitChars2, null);
                    // rest is reused so that the split applies only to the cut id, not to the
                    // whole message.
                    rest.String = pic_param;
                    // When divideBy_ASCIIchars finds a split point, useFormer keeps the text
                    // before it, so text after the split point is dropped.
                    if (rest.divideBy_ASCIIchars()) { rest.useFormer(); pic_param = rest.String; }

                    if (string.IsNullOrEmpty(pic_param))
                    {
                        eLog(pgName + " pic_param NOZLS");
                        return null;
                    }
                    // Slashes are trimmed after the emptiness check, so an id made only of '/'
                    // passes that check and becomes empty here.
                    pic_param = pic_param.Trim('/');
                    if (twGirlsForm.DebugNow) { log(pgName2
                                                    + "[check1] pic_param=" + pic_param); }

                    string pic_url = "http://p.twipple.jp/" + pic_param;
                    if (twGirlsForm.DebugNow) { log(pgName2 + "[check2] pic_url=" + pic_url); }

                    string result = string.Empty;
                    KjTcpIp.HttpAccess acc2 = null;
                    // Up to 16 fetches, 250 ms apart. tryAgain becomes true when the fetch
                    // succeeded with a non-null HttpAccess and the final URL does not end in
                    // "/sorry_photo.html"; true ends the loop, otherwise the next attempt follows.
                    for (int ii = 0 ; ii < 16 ; ii ++)
                    {
                        string pgName3 = pgName2 + "[Try:" + ii + "]";
                        if (twGirlsForm.DebugNow) { log(pgName3
                                                        + " httpGet(" + pic_url + ",) ..."); }
                        result = string.Empty;
                        acc2 = null;

                        result = httpGet(pic_url, pic_url, ref cookie, out acc2);
                        if (twGirlsForm.DebugNow) { log(pgName3
                                                        + " httpGet() returned " + result); }
                        // The result checked is the final URL after redirects, which is why the
                        // sorry page is detected by its address.
                        bool tryAgain = false;
                        if (! result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                            && acc2 != null
                            && ! result.EndsWith("/sorry_photo.html", StringComparison.OrdinalIgnoreCase))
                        {
                            tryAgain = true;
                        }
                        if (tryAgain) { break; }
                        System.Threading.Thread.Sleep(250);
                    }

                    // After the loop only emptiness, NG_PREFIX and a null HttpAccess are checked,
                    // so the page from the last attempt is parsed.
                    if (string.IsNullOrEmpty(result)
                        || result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                        || acc2 == null)
                    {
                        if (twGirlsForm.DebugNow) { log(pgName2 + TorveNix.KjString.str_End + " (ERROR)"); }
                        return null;
                    }

                    string img_url = null;
                    // The image link is the first a href inside div id=img_box, matched in
                    // Caseless mode.
                    int idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        acc2.PageTextBody, 0
                                        , "<div", "id", "img_box"
                                        , TorveNix.StringUtil.cmpMode.Caseless
                                        , out acc2.SSSutil2);
                    if (idx2 < 0)
                    {
                        eLog(pgName + pgName2 + " div id=img_box NotFound:" + TorveNix.KjString.CrLf
                                + acc2.PageTextBody);
                    }
                    else
                    {
                        // A null attribute name selects the first anchor after the div.
                        idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                            acc2.PageTextBody, idx2
                                            , "<a", null, null
                                            , TorveNix.StringUtil.cmpMode.EqualCaseless
                                            , out acc2.SSSutil2);
                        if (idx2 < 0)
                        {
                            eLog(pgName + pgName2 + " a-href NotFound:" + TorveNix.KjString.CrLf
                                    + acc2.PageTextBody);
                        }
                        else
                        {
                            img_url = acc2.SSSutil2.getV1_nMssC("href");
                        }
                    }

                    if (string.IsNullOrEmpty(img_url))
                    {
                        eLog(pgName + pgName2 + " ? a-tag");
                        return null;
                    }
                    referer_url = pic_url;
                    // A root-relative href such as "/data/x.jpg" is joined to the page URL by
                    // createURL. img_url is known to be non-empty here, so reading index 0 is in
                    // range.
                    if (img_url[0] == '/') { img_url = KjTcpIp.HttpAccess.createURL(referer_url, img_url); }
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2
                                                    + " img_url=" + img_url
                                                    + " referer_url=" + referer_url); }
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2 + TorveNix.KjString.str_End); }
                    return img_url;
                }
                #endregion

                #region p.twittie.jp  // http://p.twittie.jp/7874725
                // p.twittie.jp branch, parsed like the twipple branch but fetched once, without
                // retries.
                while (msg.IndexOf("://p.twittie.jp/", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string pgName2 = "[p.twittie.jp]";
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2
                                                    + TorveNix.KjString.str_Enter
                                                    + ", " + msg); }
                    TorveNix.KjString rest = new TorveNix.KjString(msg);
                    if (rest.Divide_igC("://p.twittie.jp/", null)) { rest.useLatter(); }
                    string delimitChars2 =
                          TorveNix.KjString.SpCrLfString
                        + "\"<>.@,;:#!$%&'|(){}[]\\?";

                    string pic_param = rest.substringUntil(0
                                                    , delimitChars2, null);
                    rest.String = pic_param;
                    // divideBy_ASCIIchars with useFormer drops text after the split point, as in
                    // the twipple branch.
                    if (rest.divideBy_ASCIIchars()) { rest.useFormer(); pic_param = rest.String; }

                    if (string.IsNullOrEmpty(pic_param))
                    {
                        eLog(pgName + " pic_param NOZLS");
                        return null;
                    }
                    pic_param = pic_param.Trim('/');
                    if (twGirlsForm.DebugNow) { log(pgName  + pgName2
                                                    + "[check1] pic_param=" + pic_param); }

                    string pic_url = "http://p.twittie.jp/" + pic_param;
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2 + "[check2] pic_url=" + pic_url); }

                    KjTcpIp.HttpAccess acc2 = null;
                    string result = httpGet(pic_url, pic_url, ref cookie, out acc2);
                    log(pgName + pgName2 + " httpGet() returned " + result);

                    if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                        || acc2 == null)
                    {
                        eLog(pgName + pgName2 + " ? httpGet()");
                        return null;
                    }

                    string img_url = null;

                    // Marker is dl id=photo, then its first anchor.
                    int idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        acc2.PageTextBody, 0
                                        , "<dl", "id", "photo"
                                        , TorveNix.StringUtil.cmpMode.Caseless
                                        , out acc2.SSSutil2);
                    if (idx2 < 0)
                    {
                        eLog(pgName + pgName2 + " dl id=photo NotFound:" + TorveNix.KjString.CrLf
                                + acc2.PageTextBody);
                    }
                    else
                    {
                        idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                            acc2.PageTextBody, idx2
                                            , "<a", null, null
                                            , TorveNix.StringUtil.cmpMode.EqualCaseless
                                            , out acc2.SSSutil2);
                        if (idx2 < 0)
                        {
                            eLog(pgName + pgName2 + " a-href NotFound:" + TorveNix.KjString.CrLf
                                    + acc2.PageTextBody);
                        }
                        else
                        {
                            img_url = acc2.SSSutil2.getV1_nMssC("href");
                        }
                    }

                    if (string.IsNullOrEmpty(img_url))
                    {
                        eLog(pgName + pgName2 + " ? a-tag");
                        return null;
                    }
                    // The href always goes through createURL with the page URL as base.
                    img_url = KjTcpIp.HttpAccess.createURL(pic_url, img_url);
                    referer_url = pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2
                                                    + " img_url=" + img_url
                                                    + " referer_url=" + referer_url); }
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2 + TorveNix.KjString.str_End); }
                    return img_url;
                }
                #endregion

                #region plixi.com  // http://plixi.com/p/47283700
                // plixi branch. '/' is a delimiter here, so only the first segment after /p/ is
                // kept.
                while (msg.IndexOf("://plixi.com/p/", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string pgName2 = "[plixi.com/p]";
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2
                                                    + TorveNix.KjString.str_Enter
                                                    + ", " + msg); }
                    TorveNix.KjString rest = new TorveNix.KjString(msg);
                    if (rest.Divide_igC("://plixi.com/p/", null)) { rest.useLatter(); }
                    // This delimiter set includes both '.' and '/'.
                    string delimitChars2 =
                          TorveNix.KjString.SpCrLfString
                        + "\"<>./@,;:#!$%&'|(){}[]\\?";

                    string pic_param = rest.substringUntil(0
                                                    , delimitChars2, null);
                    rest.String = pic_param;
                    if (rest.divideBy_ASCIIchars()) { rest.useFormer(); pic_param = rest.String; }

                    if (string.IsNullOrEmpty(pic_param))
                    {
                        eLog(pgName + pgName2 + " pic_param NOZLS");
                        return null;
                    }
                    pic_param = pic_param.Trim('/');
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2
                                                    + "[check1] pic_param=" + pic_param); }
                    string pic_url = "http://plixi.com/p/" + pic_param;
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2 + "[check2] pic_url=" + pic_url); }

                    KjTcpIp.HttpAccess acc2 = null;
                    string result = httpGet(pic_url, pic_url, ref cookie, out acc2);
                    log(pgName + pgName2 + " httpGet() returned " + result);

                    if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                        || acc2 == null)
                    {
                        eLog(pgName + pgName2 + " ? httpGet()");
                        return null;
                    }

                    string img_url = null;

                    // First looks for a figure tag, then for the first img after it.
                    int idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                            acc2.PageTextBody, 0
                                            , "<figure", null, null
                                            , TorveNix.StringUtil.cmpMode.EqualCaseless
                                            , out acc2.SSSutil2);
                    // This loop runs once and acts as an if. Because it tests idx2 > 0, a figure
                    // at position 0 is treated as absent.
                    while (idx2 > 0)
                    {
                        idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                                acc2.PageTextBody, idx2
                                                , "<img", null, null
                                                , TorveNix.StringUtil.cmpMode.EqualCaseless
                                                , out acc2.SSSutil2);
                        if (idx2 < 0) { break; }
                        img_url = acc2.SSSutil2.getV1_nMssC("src");
                        break;
                    }

                    if (string.IsNullOrEmpty(img_url))
                    {
                        // Fallback: a form whose id matches "original_" in MatchCaselessAsc mode,
                        // then the value of its input named url.
                        idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                            acc2.PageTextBody, 0
                                            , "<form", "id", "original_"
                                            , TorveNix.StringUtil.cmpMode.MatchCaselessAsc
                                            , out acc2.SSSutil2);
                        if (idx2 < 0)
                        {
                            eLog(pgName + pgName2 + " form id=original_form NotFound in \"" + pic_url + "\" :"
                                    + TorveNix.KjString.CrLf
                                    + acc2.PageTextBody);
                            // In debug mode a missing form saves the raw page to the desktop as
                            // "DEBUG plixiCom.htm" for inspection.
                            if (twGirlsForm.DebugNow) {acc2.get_recvBinary(
                                TorveNix.KjDir.DesktopDirectory + "\\DEBUG plixiCom.htm");}
                        }
                        else
                        {
                            idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                                acc2.PageTextBody, idx2
                                                , "<input", "name", "url"
                                                , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                                , out acc2.SSSutil2);
                            if (idx2 < 0)
                            {
                                eLog(pgName + pgName2 + " input name=url NotFound:" + TorveNix.KjString.CrLf
                                        + acc2.PageTextBody);
                            }
                            else
                            {
                                img_url = acc2.SSSutil2.getV1_nMssC("value");
                            }
                        }
                    }

                    if (string.IsNullOrEmpty(img_url))
                    {
                        eLog(pgName + pgName2 + " ? input-tag");
                        return null;
                    }
                    img_url = KjTcpIp.HttpAccess.createURL(pic_url, img_url);
                    referer_url = pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2
                                                    + " img_url=" + img_url
                                                    + " referer_url=" + referer_url); }
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2 + TorveNix.KjString.str_End); }
                    return img_url;
                }
                #endregion

                #region lockerz.com/s  // http://lockerz.com/s/143911631
                // lockerz branch. It uses only the figure-then-img lookup of the plixi branch; a
                // miss returns null.
                while (msg.IndexOf("://lockerz.com/s/", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string pgName2 = "[lockerz.com/s]";
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2
                                                    + TorveNix.KjString.str_Enter
                                                    + ", " + msg); }
                    TorveNix.KjString rest = new TorveNix.KjString(msg);
                    if (rest.Divide_igC("://lockerz.com/s/", null)) { rest.useLatter(); }
                    string delimitChars2 =
                          TorveNix.KjString.SpCrLfString
                        + "\"<>./@,;:#!$%&'|(){}[]\\?";

                    string pic_param = rest.substringUntil(0
                                                    , delimitChars2, null);
                    rest.String = pic_param;
                    if (rest.divideBy_ASCIIchars()) { rest.useFormer(); pic_param = rest.String; }

                    if (string.IsNullOrEmpty(pic_param))
                    {
                        eLog(pgName + pgName2 + " pic_param NOZLS");
                        return null;
                    }
                    pic_param = pic_param.Trim('/');
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2
                                                    + "[check1] pic_param=" + pic_param); }
                    string pic_url = "http://lockerz.com/s/" + pic_param;
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2 + "[check2] pic_url=" + pic_url); }

                    KjTcpIp.HttpAccess acc2 = null;
                    string result = httpGet(pic_url, pic_url, ref cookie, out acc2);
                    log(pgName + pgName2 + " httpGet() returned " + result);

                    if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                        || acc2 == null)
                    {
                        eLog(pgName + pgName2 + " ? httpGet()");
                        return null;
                    }

                    string img_url = null;

                    // Same single-pass figure/img search as the plixi branch, with the same
                    // position-0 rule.
                    int idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                            acc2.PageTextBody, 0
                                            , "<figure", null, null
                                            , TorveNix.StringUtil.cmpMode.EqualCaseless
                                            , out acc2.SSSutil2);
                    while (idx2 > 0)
                    {
                        idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                                acc2.PageTextBody, idx2
                                                , "<img", null, null
                                                , TorveNix.StringUtil.cmpMode.EqualCaseless
                                                , out acc2.SSSutil2);
                        if (idx2 < 0) { break; }
                        img_url = acc2.SSSutil2.getV1_nMssC("src");
                        break;
                    }

                    if (string.IsNullOrEmpty(img_url))
                    {
                        eLog(pgName + pgName2 + " ? input-tag");
                        return null;
                    }
                    img_url = KjTcpIp.HttpAccess.createURL(pic_url, img_url);
                    referer_url = pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2
                                                    + " img_url=" + img_url
                                                    + " referer_url=" + referer_url); }
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2 + TorveNix.KjString.str_End); }
                    return img_url;
                }
                #endregion

                #region instagr.am

                // http://instagr.am/p/OE2lHnB88J
                while (msg.IndexOf("://instagr.am/p/", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // instagr.am branch. The shortcode after /p/ ends at the first delimiter, '/'
                    // included.
                    string pgName2 = "[instagr.am/p]";
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2
                                                    + TorveNix.KjString.str_Enter
                                                    + ", " + msg); }
                    TorveNix.KjString rest = new TorveNix.KjString(msg);
                    if (rest.Divide_igC("://instagr.am/p/", null)) { rest.useLatter(); }
                    string delimitChars2 =
                          TorveNix.KjString.SpCrLfString
                        + "\"<>./@,;:#!$%&'|(){}[]\\?";

                    string pic_param = rest.substringUntil(0
                                                    , delimitChars2, null);
                    rest.String = pic_param;
                    if (rest.divideBy_ASCIIchars()) { rest.useFormer(); pic_param = rest.String; }

                    if (string.IsNullOrEmpty(pic_param))
                    {
                        eLog(pgName + pgName2 + " pic_param NOZLS");
                        return null;
                    }
                    pic_param = pic_param.Trim('/');
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2
                                                    + "[check1] pic_param=" + pic_param); }
                    string pic_url = "http://instagr.am/p/" + pic_param;
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2 + "[check2] pic_url=" + pic_url); }

                    KjTcpIp.HttpAccess acc2 = null;
                    string result = httpGet(pic_url, pic_url, ref cookie, out acc2);
                    log(pgName + pgName2 + " httpGet() returned " + result);

                    if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                        || acc2 == null)
                    {
                        eLog(pgName + pgName2 + " ? httpGet()");
                        return null;
                    }

                    string img_url = null;

                    // div id=photo only narrows where the search starts.
                    int idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        acc2.PageTextBody, 0
                                        , "<div", "id", "photo"
                                        , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                        , out acc2.SSSutil2);
                    if (idx2 < 0)
                    {
                        eLog(pgName + pgName2 + " div id=photo NotFound in \"" + pic_url + "\" :"
                                + TorveNix.KjString.CrLf
                                + acc2.PageTextBody);
                        // Without the div, the img class=photo search starts at the beginning of
                        // the page.
                        idx2 = 0;
                    }
                    // The image is the src of the first img whose class is exactly photo.
                    idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        acc2.PageTextBody, idx2
                                        , "<img", "class", "photo"
                                        , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                        , out acc2.SSSutil2);
                    if (idx2 < 0)
                    {
                        eLog(pgName + pgName2 + " img class=photo NotFound:"
                                + TorveNix.KjString.CrLf
                                + acc2.PageTextBody);
                    }
                    else
                    {
                        img_url = acc2.SSSutil2.getV1_nMssC("src");
                    }

                    if (string.IsNullOrEmpty(img_url))
                    {
                        eLog(pgName + pgName2 + " ? img-tag");
                        return null;
                    }
                    // createURL makes a relative src absolute against the page URL.
                    img_url = KjTcpIp.HttpAccess.createURL(pic_url, img_url);
                    referer_url = pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2
                                                    + " img_url=" + img_url
                                                    + " referer_url=" + referer_url); }
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2 + TorveNix.KjString.str_End); }
                    return img_url;
                }
                #endregion

                #region c.hatena.ne.jp
                // c.hatena.ne.jp branch. The page's anchor points through a redirect link that
                // carries the real target in its url= query parameter.
                while (msg.IndexOf("://c.hatena.ne.jp/", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string pgName2 = "[hatena.ne.jp]";
                    TorveNix.KjString rest = new TorveNix.KjString(msg);
                    if (rest.Divide_igC("://c.hatena.ne.jp/", null)) { rest.useLatter(); }
                    string delimitChars2 =
                          TorveNix.KjString.SpCrLfString
                        + "\"<>.@,;:#!$%&'|(){}[]\\?";

                    string pic_param = rest.substringUntil(0
                                                    , delimitChars2, null);

                    if (string.IsNullOrEmpty(pic_param))
                    {
                        eLog(pgName + pgName2 + " pic_param NOZLS");
                        return null;
                    }
                    pic_param = pic_param.Trim('/');
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2
                                                    + "[check1] pic_param=" + pic_param); }
                    string pic_url = "http://c.hatena.ne.jp/" + pic_param;
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2 + "[check2] pic_url=" + pic_url); }

                    KjTcpIp.HttpAccess acc2 = null;
                    string result = httpGet(pic_url, pic_url, ref cookie, out acc2);
                    log(pgName + pgName2 + " httpGet() returned " + result);

                    if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                        || acc2 == null)
                    {
                        eLog(pgName + pgName2 + " ? httpGet()");
                        return null;
                    }

                    string img_url = null;

                    // The container div is matched in Caseless mode.
                    int idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        acc2.PageTextBody, 0
                                        , "<div", "id", "container"
                                        , TorveNix.StringUtil.cmpMode.Caseless
                                        , out acc2.SSSutil2);
                    if (idx2 < 0)
                    {
                        eLog(pgName + pgName2 + " div id=container NotFound:" + TorveNix.KjString.CrLf
                                + acc2.PageTextBody);
                    }
                    else
                    {
                        // Takes the first anchor after the container whose href matches
                        // ".hatena.ne.jp/" in FormerMatchCaselessAsc mode.
                        idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                            acc2.PageTextBody, idx2
                                            , "<a", "href", ".hatena.ne.jp/"
                                            , TorveNix.StringUtil.cmpMode.FormerMatchCaselessAsc
                                            , out acc2.SSSutil2);
                        if (idx2 < 0)
                        {
                            eLog(pgName + pgName2 + " a-href NotFound:" + TorveNix.KjString.CrLf
                                    + acc2.PageTextBody);
                        }
                        else
                        {
                            TorveNix.KjString kjS = new TorveNix.KjString(
                                                    acc2.SSSutil2.getV1_nMssC("href"));
                            // Without "?url=", the whole href goes on through the decoding steps.
                            if (kjS.Divide("?url=")) {kjS.useLatter();}
                            // HTML entities are decoded first, because the href was read from HTML
                            // source.
                            kjS.String = KjTcpIp.webPageFormParams.convFromHtmlMetaToChar(kjS.String);
                            kjS.String = TorveNix.KjString.escapeOff_perc(kjS.String);
                            // useFormer('&') keeps the text before the first '&', which drops the
                            // other query parameters.
                            kjS.useFormer('&');
                            img_url = kjS.String;
                        }
                    }

                    if (string.IsNullOrEmpty(img_url))
                    {
                        eLog(pgName + pgName2 + " ? a-tag");
                        return null;
                    }
                    referer_url = pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2
                                                    + " img_url=" + img_url
                                                    + " referer_url=" + referer_url); }
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2 + TorveNix.KjString.str_End); }
                    return img_url;
                }
                #endregion

                #region f.hatena.ne.jp
                // f.hatena.ne.jp branch. The image is the first img src inside div id=foto-body.
                while (msg.IndexOf("://f.hatena.ne.jp/", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string pgName2 = "[f.hatena.ne.jp]";
                    TorveNix.KjString rest = new TorveNix.KjString(msg);
                    if (rest.Divide_igC("://f.hatena.ne.jp/", null)) { rest.useLatter(); }
                    string delimitChars2 =
                          TorveNix.KjString.SpCrLfString
                        + "\"<>.@,;:#!$%&'|(){}[]\\?";

                    string pic_param = rest.substringUntil(0
                                                    , delimitChars2, null);

                    if (string.IsNullOrEmpty(pic_param))
                    {
                        eLog(pgName + pgName2 + " pic_param NOZLS");
                        return null;
                    }
                    pic_param = pic_param.Trim('/');
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2
                                                    + "[check1] pic_param=" + pic_param); }
                    string pic_url = "http://f.hatena.ne.jp/" + pic_param;
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2 + "[check2] pic_url=" + pic_url); }

                    KjTcpIp.HttpAccess acc2 = null;
                    string result = httpGet(pic_url, pic_url, ref cookie, out acc2);
                    log(pgName + pgName2 + " httpGet() returned " + result);

                    if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                        || acc2 == null)
                    {
                        eLog(pgName + pgName2 + " ? httpGet()");
                        return null;
                    }

                    string img_url = null;
                    img_url = null;

                    // A missing div is logged only in debug mode and is not treated as an error
                    // here.
                    int idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        acc2.PageTextBody, 0
                                        , "<div", "id", "foto-body"
                                        , TorveNix.StringUtil.cmpMode.Caseless
                                        , out acc2.SSSutil2);
                    if (idx2 < 0)
                    {
                        if (twGirlsForm.DebugNow) { log(pgName + pgName2 + " div id=foto-body NotFound"); }
                    }
                    else
                    {
                        idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                            acc2.PageTextBody, idx2
                                            , "<img", null, null
                                            , TorveNix.StringUtil.cmpMode.EqualCaseless
                                            , out acc2.SSSutil2);
                        if (idx2 < 0)
                        {
                            eLog(pgName + pgName2 + " img tag NotFound");
                        }
                        else
                        {
                            img_url = acc2.SSSutil2.getV1_nMssC("src");
                            if (string.IsNullOrEmpty(img_url))
                            {
                                eLog(pgName + pgName2 + " src NOZLS");
                            }
                        }
                    }
                    // On failure the page is dumped to the error log only in debug mode, and the
                    // method returns null.
                    if (string.IsNullOrEmpty(img_url))
                    {
                        if (twGirlsForm.DebugNow) { eLog(pgName
                            + pgName2 + " Unknown page:" + TorveNix.KjString.CrLf
                            + acc2.PageTextBody); }
                        return null;
                    }

                    referer_url = pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2
                                                    + " img_url=" + img_url
                                                    + " referer_url=" + referer_url); }
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2 + TorveNix.KjString.str_End); }
                    return img_url;
                }
                #endregion

                #region bcphotoshare.com  http://www.bcphotoshare.com/photos/275350/3642881
                while (msg.IndexOf(".bcphotoshare.com/photos/", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string pgName2 = "[bcphotoshare.com]";
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2 + TorveNix.KjString.str_Enter
                                                    + ", " + msg); }
                    TorveNix.KjString rest = new TorveNix.KjString(msg);
                    if (rest.Divide_igC(".bcphotoshare.com/photos/", null)) { rest.useLatter(); }
                    string delimitChars2 =
                          TorveNix.KjString.SpCrLfString
                        + "\"<>.@,;:#!$%&'|(){}[]\\?";

                    string pic_param = rest.substringUntil(0
                                                    , delimitChars2, null);

                    if (string.IsNullOrEmpty(pic_param))
                    {
                        eLog(pgName + pgName2 + " pic_param NOZLS");
                        return null;
                    }
                    pic_param = pic_param.Trim('/');
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2
                                                    + "[check1] pic_param=" + pic_param); }
                    // The parameter keeps both numeric parts of the path, as in the sample.
                    string pic_url = "http://www.bcphotoshare.com/photos/" + pic_param;
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2 + "[check2] pic_url=" + pic_url); }

                    KjTcpIp.HttpAccess acc2 = null;
                    string result = httpGet(pic_url, pic_url, ref cookie, out acc2);
                    log(pgName + pgName2 + " httpGet() returned " + result);

                    if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                        || acc2 == null)
                    {
                        eLog(pgName + pgName2 + " ? httpGet()");
                        return null;
                    }

                    string img_url = null;
                    img_url = null;

                    // The image is the first img src inside div id=photo-section.
                    int idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        acc2.PageTextBody, 0
                                        , "<div", "id", "photo-section"
                                        , TorveNix.StringUtil.cmpMode.Caseless
                                        , out acc2.SSSutil2);
                    if (idx2 < 0)
                    {
                        if (twGirlsForm.DebugNow) { log(pgName + pgName2 + " div id=photo-section NotFound"); }
                    }
                    else
                    {
                        idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                            acc2.PageTextBody, idx2
                                            , "<img", null, null
                                            , TorveNix.StringUtil.cmpMode.EqualCaseless
                                            , out acc2.SSSutil2);
                        if (idx2 < 0)
                        {
                            eLog(pgName + pgName2 + " img tag NotFound");
                        }
                        else
                        {
                            img_url = acc2.SSSutil2.getV1_nMssC("src");
                            if (string.IsNullOrEmpty(img_url))
                            {
                                eLog(pgName + pgName2 + " src NOZLS");
                            }
                        }
                    }
                    if (string.IsNullOrEmpty(img_url))
                    {
                        if (twGirlsForm.DebugNow) { eLog(pgName + pgName2
                                                            + " Unknown page:" + TorveNix.KjString.CrLf
                                                                    + acc2.PageTextBody); }
                        return null;
                    }

                    referer_url = pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2
                                                    + " img_url=" + img_url
                                                    + " referer_url=" + referer_url); }
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2 + TorveNix.KjString.str_End); }
                    return img_url;
                }
                #endregion

                #region tumblr.com
                while (msg.IndexOf(".tumblr.com/post/", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string pgName2 = pgName + "[tumblr.com]";

                    TorveNix.KjString re2 = new TorveNix.KjString(msg);
                    // re2 keeps the message split at the marker: DivFormer holds the scheme and
                    // blog name, and DivLatter the post path.
                    if (! re2.Divide_igC(".tumblr.com/post/", null)) { break; }
                    // re1 is a copy of the part before the marker, so that splitting it does not
                    // disturb re2.
                    TorveNix.KjString re1 = new TorveNix.KjString(re2.DivFormer);
                    re2.useLatter();
                    if (! re1.DivideRev("/")) { break; }
                    re1.useLatter();
                    // An empty blog name means the link had no subdomain, so the block is left.
                    if (re1.NOZLS) { break; }

                    string delimitChars2 =
                          TorveNix.KjString.SpCrLfString
                        + "\"<>.@,;:#!$%&'|(){}[]\\?";

                    string pic_param = re2.substringUntil(0
                                                    , delimitChars2, null);

                    if (string.IsNullOrEmpty(pic_param))
                    {
                        eLog(pgName + " pic_param NOZLS");
                        return null;
                    }
                    pic_param = pic_param.Trim('/');
                    if (twGirlsForm.DebugNow) { log(pgName2
                                                    + "[check1] pic_param=" + pic_param); }
                    // The post URL is rebuilt over http with the recovered blog name.
                    string pic_url = "http://" + re1.String
                                            + ".tumblr.com/post/" + pic_param;
                    if (twGirlsForm.DebugNow) { log(pgName2 + "[check2] pic_url=" + pic_url); }

                    KjTcpIp.HttpAccess acc2 = null;
                    string result = httpGet(pic_url, pic_url, ref cookie, out acc2);
                    log(pgName2 + " httpGet() returned " + result);

                    if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                        || acc2 == null)
                    {
                        eLog(pgName2 + " ? httpGet()");
                        return null;
                    }

                    string img_url = null;
                    img_url = null;
                    string pgName3 = pgName2 + "[1]";

                    // Strategy 1: the first img after div id=allposts.
                    int idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        acc2.PageTextBody, 0
                                        , "<div", "id", "allposts"
                                        , TorveNix.StringUtil.cmpMode.Caseless
                                        , out acc2.SSSutil2);
                    if (idx2 < 0)
                    {
                        if (twGirlsForm.DebugNow) { log(pgName3 + " div class=posts NotFound"); }
                    }
                    else
                    {
                        idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                            acc2.PageTextBody, idx2
                                            , "<img", null, null
                                            , TorveNix.StringUtil.cmpMode.EqualCaseless
                                            , out acc2.SSSutil2);
                        if (idx2 < 0)
                        {
                            eLog(pgName3 + " img tag NotFound");
                        }
                        else
                        {
                            img_url = acc2.SSSutil2.getV1_nMssC("src");
                            if (string.IsNullOrEmpty(img_url))
                            {
                                eLog(pgName3 + " src NOZLS");
                            }
                        }
                    }
                    // Strategy 2. It finds a post container, takes its inner HTML and searches
                    // only inside it. Containers are tried in this order, each an exact match: li
                    // class "post photo", div class "photo post", div class "photo", div class
                    // "post photo".
                    if (string.IsNullOrEmpty(img_url)) 
                    {
                        string pgName4 = pgName2 + "[2]";
                        img_url = null;

                        int idx3 = -1;
                        string tagName = null;

                        // tagName records which element matched, so getTagInner below closes the
                        // right tag.
                        idx3 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                            acc2.PageTextBody, 0
                                            , "<li", "class", "post photo"
                                            , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                            , out acc2.SSSutil2);
                        if (idx3 >= 0)
                        {
                            tagName = "li";
                        }
                        else
                        {
                            idx3 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                                acc2.PageTextBody, 0
                                                , "<div", "class", "photo post"
                                                , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                                , out acc2.SSSutil2);
                            if (idx3 >= 0)
                            {
                                tagName = "div";
                            }
                            else
                            {
                                idx3 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                                    acc2.PageTextBody, 0
                                                    , "<div", "class", "photo"
                                                    , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                                    , out acc2.SSSutil2);
                                if (idx3 >= 0)
                                {
                                    tagName = "div";
                                }
                                else
                                {
                                    idx3 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                                        acc2.PageTextBody, 0
                                                        , "<div", "class", "post photo"
                                                        , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                                        , out acc2.SSSutil2);
                                    if (idx3 >= 0)
                                    {
                                        tagName = "div";
                                    }
                                    else
                                    {
                                        if (twGirlsForm.DebugNow) { log(pgName4 + " post -and/or- photo class NotFound"); }
                                    }
                                }
                            }
                        }

                        // getTagInner returns the container's inner HTML and also overwrites idx3
                        // and idx2 with positions through its out parameters.
                        if (idx3 >= 0)
                        {
                            string tagInner = KjTcpIp.webPageFormParams.getTagInner(acc2.PageTextBody, idx3, tagName, out idx3, out idx2);
                            if (! string.IsNullOrEmpty(tagInner))
                            {
                                int idx5 = 0;
                                int idx4 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                                    tagInner, idx5
                                                    , "<div", "class", "icon"
                                                    , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                                    , out acc2.SSSutil2);
                                // If the inner HTML has a div with class icon, getTagInner on a
                                // div from position 0 gives an end position in idx2. That position
                                // becomes the start idx5, so the searches below begin after it.
                                if (idx4 >= 0)
                                {
                                    KjTcpIp.webPageFormParams.getTagInner(tagInner, idx5, "div", out idx3, out idx2);
                                    idx5 = idx2;
                                }
                                // An anchor whose href matches ".tumblr.com/photo/" is preferred,
                                // and its href is used. Otherwise the src of the first img is
                                // used.
                                idx3 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                                    tagInner, idx5
                                                    , "<a", "href", ".tumblr.com/photo/"
                                                    , TorveNix.StringUtil.cmpMode.FormerMatchCaselessAsc
                                                    , out acc2.SSSutil2);
                                if (idx3 >= 0)
                                {
                                    img_url = acc2.SSSutil2.getV1_nMssC("href");
                                }
                                else
                                {
                                    idx3 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                                        tagInner, idx5
                                                        , "<img", null, null
                                                        , TorveNix.StringUtil.cmpMode.EqualCaseless
                                                        , out acc2.SSSutil2);
                                    if (idx3 >= 0)
                                    {
                                        img_url = acc2.SSSutil2.getV1_nMssC("src");
                                    }
                                    else
                                    {
                                        eLog(pgName4 + " a -or- img tag NotFound");
                                    }
                                }
                                if (string.IsNullOrEmpty(img_url))
                                {
                                    eLog(pgName4 + " img_url NOZLS");
                                }
                                else
                                {
                                    log(pgName4 + " img_url Found");
                                }
                            }
                        }

                        // Strategy 3: a div whose class matches "post" in Caseless mode.
                        if (string.IsNullOrEmpty(img_url))
                        {
                            string pgName5 = pgName2 + "[3]";
                            img_url = null;

                            int idx5 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                                acc2.PageTextBody, 0
                                                , "<div", "class", "post"
                                                , TorveNix.StringUtil.cmpMode.Caseless
                                                , out acc2.SSSutil2);
                            if (idx5 < 0)
                            {
                                if (twGirlsForm.DebugNow) { log(pgName5 + " div class=posts NotFound"); }
                            }
                            else
                            {
                                int idx6 = -1;
                                // From that div, the first of four markers is used: div class
                                // media, photo bodypart, photo-wrapper or photo_post. The image is
                                // the first img after it.
                                idx6 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                                        acc2.PageTextBody, idx5
                                                        , "<div", "class", "media"
                                                        , TorveNix.StringUtil.cmpMode.Caseless
                                                        , out acc2.SSSutil2);
                                if (idx6 < 0)
                                {
                                    idx6 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                                            acc2.PageTextBody, idx5
                                                            , "<div", "class", "photo bodypart"
                                                            , TorveNix.StringUtil.cmpMode.Caseless
                                                            , out acc2.SSSutil2);
                                    if (idx6 < 0)
                                    {
                                        idx6 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                                                acc2.PageTextBody, idx5
                                                                , "<div", "class", "photo-wrapper"
                                                                , TorveNix.StringUtil.cmpMode.Caseless
                                                                , out acc2.SSSutil2);
                                        if (idx6 < 0)
                                        {
                                            idx6 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                                                    acc2.PageTextBody, idx5
                                                                    , "<div", "class", "photo_post"
                                                                    , TorveNix.StringUtil.cmpMode.Caseless
                                                                    , out acc2.SSSutil2);
                                        }
                                    }
                                }
                                if (idx6 < 0)
                                {
                                    if (twGirlsForm.DebugNow) { log(pgName5 + " 2nd marker NotFound"); }
                                }
                                else
                                {
                                    idx5 = idx6;
                                    {
                                        idx5 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                                        acc2.PageTextBody, idx5
                                                        , "<img", null, null
                                                        , TorveNix.StringUtil.cmpMode.Caseless
                                                        , out acc2.SSSutil2);
                                        if (idx5 < 0)
                                        {
                                            if (twGirlsForm.DebugNow) { log(pgName5 + " img NotFound"); }
                                        }
                                        else
                                        {
                                            img_url = acc2.SSSutil2.getV1_nMssC("src");
                                            if (string.IsNullOrEmpty(img_url))
                                            {
                                                eLog(pgName + " src NOZLS");
                                            }
                                        }
                                    }
                                }
                            }

                            // Strategy 4: a div class matching "post " in MatchCaselessAsc mode,
                            // then div class wrapper or post-content, then the first img after it.
                            if (string.IsNullOrEmpty(img_url))
                            {
                                string pgName7 = pgName2 + "[4]";
                                img_url = null;

                                int idx7 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                                    acc2.PageTextBody, 0
                                                    , "<div", "class", "post "
                                                    , TorveNix.StringUtil.cmpMode.MatchCaselessAsc
                                                    , out acc2.SSSutil2);
                                if (idx7 < 0)
                                {
                                    if (twGirlsForm.DebugNow) { log(pgName7 + " 1st marker NotFound"); }
                                }
                                else
                                {
                                    int idx8 = -1;
                                    idx8 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                                            acc2.PageTextBody, idx7
                                                            , "<div", "class", "wrapper"
                                                            , TorveNix.StringUtil.cmpMode.Caseless
                                                            , out acc2.SSSutil2);
                                    if (idx8 < 0)
                                    {
                                        idx8 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                                                acc2.PageTextBody, idx7
                                                                , "<div", "class", "post-content"
                                                                , TorveNix.StringUtil.cmpMode.Caseless
                                                                , out acc2.SSSutil2);
                                    }
                                    if (idx8 < 0)
                                    {
                                        if (twGirlsForm.DebugNow) { log(pgName7 + " 2nd marker NotFound"); }
                                    }
                                    else
                                    {
                                        idx7 = idx8;
                                        {
                                            idx7 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                                            acc2.PageTextBody, idx7
                                                            , "<img", null, null
                                                            , TorveNix.StringUtil.cmpMode.Caseless
                                                            , out acc2.SSSutil2);
                                            if (idx7 < 0)
                                            {
                                                if (twGirlsForm.DebugNow) { log(pgName7 + " img NotFound"); }
                                            }
                                            else
                                            {
                                                img_url = acc2.SSSutil2.getV1_nMssC("src");
                                                if (string.IsNullOrEmpty(img_url))
                                                {
                                                    eLog(pgName + " src NOZLS");
                                                }
                                            }
                                        }
                                    }
                                }

                                // Strategy 5 ignores page structure and takes the first img whose
                                // src matches, in order, "_500.png", "_500.jpg", "_400.png",
                                // "_400.jpg" (LatterMatchCaselessAsc) or ".tumblr.com/photo/". The
                                // "_500" suffixes are tried before "_400".
                                if (string.IsNullOrEmpty(img_url))
                                {
                                    string pgName9 = pgName2 + "[5]";
                                    img_url = null;

                                    int idx9 = -1
                                                            ;
                                    idx9 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                                            acc2.PageTextBody, 0
                                                            , "<img", "src", "_500.png"
                                                            , TorveNix.StringUtil.cmpMode.LatterMatchCaselessAsc
                                                            , out acc2.SSSutil2);
                                    if (idx9 < 0)
                                    {
                                        idx9 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                                                acc2.PageTextBody, 0
                                                                , "<img", "src", "_500.jpg"
                                                                , TorveNix.StringUtil.cmpMode.LatterMatchCaselessAsc
                                                                , out acc2.SSSutil2);
                                        if (idx9 < 0)
                                        {
                                            idx9 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                                                    acc2.PageTextBody, 0
                                                                    , "<img", "src", "_400.png"
                                                                    , TorveNix.StringUtil.cmpMode.LatterMatchCaselessAsc
                                                                    , out acc2.SSSutil2);
                                            if (idx9 < 0)
                                            {
                                                idx9 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                                                        acc2.PageTextBody, 0
                                                                        , "<img", "src", "_400.jpg"
                                                                        , TorveNix.StringUtil.cmpMode.LatterMatchCaselessAsc
                                                                        , out acc2.SSSutil2);
                                                if (idx9 < 0)
                                                {
                                                    idx9 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                                                            acc2.PageTextBody, 0
                                                                            , "<img", "src", ".tumblr.com/photo/"
                                                                            , TorveNix.StringUtil.cmpMode.FormerMatchCaselessAsc
                                                                            , out acc2.SSSutil2);
                                                }
                                            }
                                        }
                                    }
                                    if (idx9 < 0)
                                    {
                                        if (twGirlsForm.DebugNow) { log(pgName9 + " _500.png -nor- _500.jpg NotFound"); }
                                    }
                                    else
                                    {
                                        img_url = acc2.SSSutil2.getV1_nMssC("src");
                                        if (string.IsNullOrEmpty(img_url))
                                        {
                                            eLog(pgName9 + " src= NOZLS");
                                        }
                                    }
                                    // Only this last strategy returns null from inside the nest;
                                    // in debug mode it first dumps the page.
                                    if (string.IsNullOrEmpty(img_url))
                                    {
                                        if (twGirlsForm.DebugNow) { eLog(
                                                pgName + " Unknown page:" + TorveNix.KjString.CrLf
                                                + acc2.PageTextBody); }
                                        return null;
                                    }
                                }
                            }
                        }
                    }

                    // Also covers strategy 1 or 2 finding an empty src, which does not pass
                    // through the return above.
                    if (string.IsNullOrEmpty(img_url))
                    {
                        return null;
                    }
                    referer_url = pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName2
                                                    + " img_url=" + img_url
                                                    + " referer_url=" + referer_url); }
                    if (twGirlsForm.DebugNow) { log(pgName2 + TorveNix.KjString.str_End); }
                    return img_url;
                }
                #endregion

                #region twitgoo.com
                // http://twitgoo.com/403898354
                while (msg.IndexOf("://twitgoo.com/", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // twitgoo branch. The id stops before the first delimiter and is then narrowed
                    // by divideBy_ASCIIchars.
                    TorveNix.KjString rest = new TorveNix.KjString(msg);
                    if (rest.Divide_igC("://twitgoo.com/", null)) { rest.useLatter(); }
                    string delimitChars2 =
                          TorveNix.KjString.SpCrLfString
                        + "\"<>/.@,;:#!$%&'|(){}[]\\?";
                    string pic_url = rest.substringUntil(0, delimitChars2, null);
                    rest.String = pic_url;
                    // When no split point is found, rest.String is the cut id unchanged.
                    if (rest.divideBy_ASCIIchars()) { rest.useFormer(); }
                    pic_url = rest.String;
                    if (string.IsNullOrEmpty(pic_url))
                    {
                        eLog(pgName + " pic_url NOZLS");
                        return null;
                    }
                    if (twGirlsForm.DebugNow) { log(pgName + "[check1] pic_url=" + pic_url); }

                    pic_url = "http://twitgoo.com/" + pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName + "[check2] pic_url=" + pic_url); }

                    KjTcpIp.HttpAccess acc5 = null;
                    string result = httpGet(pic_url, pic_url, ref cookie, out acc5);
                    log(pgName + " httpGet() returned " + result);

                    if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                        || acc5 == null)
                    {
                        eLog(pgName + " ? httpGet()");
                        return null;
                    }

                    string img_url = null;

                    // The image is the href of the anchor with id twimage, found after div
                    // class=media. A missing div leaves idx2 negative, and the method returns
                    // null.
                    int idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        acc5.PageTextBody, 0
                                        , "<div", "class", "media"
                                        , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                        , out acc5.SSSutil2);
                    if (idx2 >= 0)
                    {
                        idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                            acc5.PageTextBody, idx2
                                            , "<a", "id", "twimage"
                                            , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                            , out acc5.SSSutil2);
                    }
                    if (idx2 < 0)
                    {
                        eLog(pgName + " tag NotFound");
                        return null;
                    }
                    img_url = acc5.SSSutil2.getV1_nMssC("href");

                    if (string.IsNullOrEmpty(img_url))
                    {
                        eLog(pgName + " ? a-tag");
                        return null;
                    }
                    referer_url = pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName + " img_url=" + img_url
                                                    + " referer_url=" + referer_url); }
                    if (twGirlsForm.DebugNow) { log(pgName + TorveNix.KjString.str_End); }
                    return img_url;
                }
                #endregion

                #region img.ly
                // tweet/u/pRmTx?vip=1 から
                // http://img.ly/pRmTx?vip=1
                // http://img.ly/images/pRmTx.jpg?vip=1 を取得する
                while (msg.IndexOf("://img.ly/", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // img.ly needs two pages. The photo page gives the full-view link, and the
                    // full-view page gives the image. The comments above show one example of each
                    // address.
                    TorveNix.KjString rest = new TorveNix.KjString(msg);
                    if (rest.Divide_igC("://img.ly/", null)) { rest.useLatter(); }
                    string delimitChars2 =
                          TorveNix.KjString.SpCrLfString
                        + "\"<>/.@,;:#!$%&'|(){}[]\\?";
                    string pic_url = rest.substringUntil(0, delimitChars2, null);
                    rest.String = pic_url;
                    if (rest.divideBy_ASCIIchars()) { rest.useFormer(); }
                    pic_url = rest.String;
                    if (string.IsNullOrEmpty(pic_url))
                    {
                        eLog(pgName + " pic_url NOZLS");
                        return null;
                    }
                    if (twGirlsForm.DebugNow) { log(pgName + "[check1] pic_url=" + pic_url); }

                    pic_url = "http://img.ly/" + pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName + "[check2] pic_url=" + pic_url); }

                    KjTcpIp.HttpAccess acc5 = null;
                    string result = httpGet(pic_url, pic_url, ref cookie, out acc5);
                    log(pgName + " httpGet() returned " + result);

                    if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                        || acc5 == null)
                    {
                        eLog(pgName + " ? httpGet()");
                        return null;
                    }

                    string img_url = null;

                    // The full-view link is the first anchor after li id=button-fullview.
                    int idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        acc5.PageTextBody, 0
                                        , "<li", "id", "button-fullview"
                                        , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                        , out acc5.SSSutil2);
                    if (idx2 >= 0)
                    {
                        idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                            acc5.PageTextBody, idx2
                                            , "<a", null, null
                                            , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                            , out acc5.SSSutil2);
                    }
                    if (idx2 < 0)
                    {
                        eLog(pgName + " li tag NotFound");
                        return null;
                    }
                    img_url = acc5.SSSutil2.getV1_nMssC("href");

                    log(pgName + " img_url=" + img_url);
                    string img_full = img_url;
                    img_full = KjTcpIp.HttpAccess.createURL("http://img.ly/", img_full);
                    log(pgName + " fullview=" + img_full);
                    if (string.IsNullOrEmpty(img_full)) { return null; }

                    // The full-view page is fetched with the photo page as referer.
                    result = httpGet(img_full, pic_url, ref cookie, out acc5);
                    log(pgName + " httpGet() returned " + result);

                    if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                        || acc5 == null)
                    {
                        eLog(pgName + " ? httpGet()");
                        return null;
                    }

                    img_url = null;
                    idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        acc5.PageTextBody, 0
                                        , "<div", "id", "image-full"
                                        , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                        , out acc5.SSSutil2);
                    if (idx2 >= 0)
                    {
                        idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                            acc5.PageTextBody, idx2
                                            , "<img", null, null
                                            , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                            , out acc5.SSSutil2);
                    }
                    if (idx2 < 0)
                    {
                        eLog(pgName + " img tag NotFound");
                        return null;
                    }
                    img_url = acc5.SSSutil2.getV1_nMssC("src");

                    if (string.IsNullOrEmpty(img_url))
                    {
                        eLog(pgName + " ? img-tag");
                        return null;
                    }
                    img_url = KjTcpIp.HttpAccess.createURL("http://img.ly/", img_url);
                    // The full-view page, not the photo page, is returned as the referer for the
                    // image download.
                    referer_url = img_full;
                    if (twGirlsForm.DebugNow) { log(pgName + " img_url=" + img_url
                                                    + " referer_url=" + referer_url); }
                    if (twGirlsForm.DebugNow) { log(pgName + TorveNix.KjString.str_End); }
                    return img_url;
                }
                #endregion

                #region ow.ly // http://ow.ly/i/3pVie

                while (msg.IndexOf("://ow.ly/i/", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // ow.ly/i/ branch. The id ends at a delimiter, '/' included.
                    TorveNix.KjString rest = new TorveNix.KjString(msg);
                    if (rest.Divide_igC("://ow.ly/i/", null)) { rest.useLatter(); }
                    string delimitChars2 =
                          TorveNix.KjString.SpCrLfString
                        + "\"<>/.@,;:#!$%&'|(){}[]\\?";
                    string pic_url = rest.substringUntil(0, delimitChars2, null);
                    rest.String = pic_url;
                    if (rest.divideBy_ASCIIchars()) { rest.useFormer(); }
                    pic_url = rest.String;
                    if (string.IsNullOrEmpty(pic_url))
                    {
                        eLog(pgName + " pic_url NOZLS");
                        return null;
                    }
                    if (twGirlsForm.DebugNow) { log(pgName + "[check1] pic_url=" + pic_url); }

                    pic_url = "http://ow.ly/i/" + pic_url + "/original";
                    if (twGirlsForm.DebugNow) { log(pgName + "[check2] pic_url=" + pic_url); }

                    KjTcpIp.HttpAccess acc5 = null;
                    string result = httpGet(pic_url, pic_url, ref cookie, out acc5);
                    log(pgName + " httpGet() returned " + result);

                    if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                        || acc5 == null)
                    {
                        eLog(pgName + " ? httpGet()");
                        return null;
                    }

                    string img_url = null;

                    // The first img after div class=imageWrapper is used. isMediumPage returns -3
                    // for ow.ly/i/ addresses, so they are not unwrapped as intermediate pages.
                    int idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        acc5.PageTextBody, 0
                                        , "<div", "class", "imageWrapper"
                                        , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                        , out acc5.SSSutil2);
                    if (idx2 >= 0)
                    {
                        idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                            acc5.PageTextBody, idx2
                                            , "<img", null, null
                                            , TorveNix.StringUtil.cmpMode.EqualCaseless
                                            , out acc5.SSSutil2);
                    }
                    if (idx2 < 0)
                    {
                        eLog(pgName + " NotFound");
                        return null;
                    }
                    img_url = acc5.SSSutil2.getV1_nMssC("src");

                    log(pgName + " img_url=" + img_url);
                    string img_full = img_url;
                    log(pgName + " fullview=" + img_full);
                    if (string.IsNullOrEmpty(img_full)) { return null; }

                    referer_url = pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName + " img_url=" + img_url
                                                    + " referer_url=" + referer_url); }
                    if (twGirlsForm.DebugNow) { log(pgName + TorveNix.KjString.str_End); }
                    // The src is returned as found, without createURL.
                    return img_full;
                }
                #endregion

                #region brightkite // http://brightkite.com/objects/924246a2a9322fe9e9881b4c8a1a7bb3
                while (msg.IndexOf("://brightkite.com/objects/"
                                    , StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // brightkite branch. The objects page may link to a photos page with the same
                    // id.
                    TorveNix.KjString rest = new TorveNix.KjString(msg);
                    if (rest.Divide_igC("://brightkite.com/objects/", null)) { rest.useLatter(); }
                    string delimitChars2 =
                          TorveNix.KjString.SpCrLfString
                        + "\"<>/.@,;:#!$%&'|(){}[]\\?";
                    string pic_url = rest.substringUntil(0, delimitChars2, null);
                    rest.String = pic_url;
                    if (rest.divideBy_ASCIIchars()) { rest.useFormer(); }
                    pic_url = rest.String;
                    if (string.IsNullOrEmpty(pic_url))
                    {
                        eLog(pgName + " pic_url NOZLS");
                        return null;
                    }
                    if (twGirlsForm.DebugNow) { log(pgName + "[check1] pic_url=" + pic_url); }

                    pic_url = "http://brightkite.com/objects/" + pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName + "[check2] pic_url=" + pic_url); }

                    KjTcpIp.HttpAccess acc5 = null;
                    string result = httpGet(pic_url, pic_url, ref cookie, out acc5);
                    log(pgName + " httpGet() returned " + result);

                    if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                        || acc5 == null)
                    {
                        eLog(pgName + " ? httpGet()");
                        return null;
                    }

                    TorveNix.KjString rocPhoto = new TorveNix.KjString(pic_url);
                    if (rocPhoto.Divide("/objects/", null))
                    { 
                        rocPhoto.useLatter();
                        if (! rocPhoto.NOZLS)
                        {
                            // prepend turns the id into the "/photos/<id>" path that is searched
                            // for and then fetched.
                            rocPhoto.prepend("/photos/");
                            if (acc5.PageTextBody.IndexOf(rocPhoto.String, StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                log(pgName + " \"" + rocPhoto.String + "\" is NotFound");
                            }
                            else
                            {
                                string url_org = pic_url;
                                string pic_url2 = "http://brightkite.com" + rocPhoto.String;
                                log(pgName + " pic_url2=" + pic_url2);
                                KjTcpIp.HttpAccess accTmp;
                                // accTmp replaces acc5, and pic_url2 replaces pic_url, only when
                                // the fetched body is non-empty; otherwise the objects page is
                                // parsed.
                                result = httpGet(pic_url2, url_org, ref cookie, out accTmp);
                                log(pgName + " httpGet() returned " + result);

                                if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                                    || acc5 == null)
                                {
                                    eLog(pgName + " ? httpGet()");
                                }
                                else if (! string.IsNullOrEmpty(accTmp.PageTextBody))
                                {
                                    acc5 = accTmp;
                                    pic_url = pic_url2;
                                }
                            }
                        }
                    }

                    string img_url = null;

                    // Type 1 layout: the size list in div class=sizes.
                    int idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        acc5.PageTextBody, 0
                                        , "<div", "class", "sizes"
                                        , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                        , out acc5.SSSutil2);
                    if (idx2 < 0)
                    {
                        log(pgName + "[Type1] div NotFound");
                    }
                    else
                    {
                        // Finds the text ">Original</a>" after the div.
                        idx2 = acc5.PageTextBody.IndexOf(">Original</a>", idx2, StringComparison.OrdinalIgnoreCase);
                        if (idx2 < 0)
                        {
                            log(pgName + "[Type1] Original NotFound");
                        }
                        else
                        {
                            // LastIndexOf steps back to the "<a" that opens that anchor, and
                            // findTagByAttribute then parses that anchor for its href.
                            idx2 = acc5.PageTextBody.LastIndexOf("<a", idx2, StringComparison.OrdinalIgnoreCase);
                            if (idx2 < 0)
                            {
                                log(pgName + "[Type1] <a NotFound 1");
                            }
                            else
                            {
                                idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                                    acc5.PageTextBody, idx2
                                                    , "<a", null, null
                                                    , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                                    , out acc5.SSSutil2);
                                if (idx2 < 0)
                                {
                                    log(pgName + "[Type1] <a NotFound 2");
                                }
                                else
                                {
                                    img_url = acc5.SSSutil2.getV1_nMssC("href");
                                }
                            }
                        }
                    }
                    // Type 2 fallback: the first img src inside div class=photo.
                    if (img_url == null)
                    {
                        idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                                acc5.PageTextBody, 0
                                                , "<div", "class", "photo"
                                                , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                                , out acc5.SSSutil2);
                        if (idx2 < 0)
                        {
                            log(pgName + "[Type2] div NotFound");
                        }
                        else
                        {
                            idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                                acc5.PageTextBody, idx2
                                                , "<img", null, null
                                                , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                                , out acc5.SSSutil2);
                            if (idx2 < 0)
                            {
                                log(pgName + "[Type2] <img NotFound");
                            }
                            else
                            {
                                img_url = acc5.SSSutil2.getV1_nMssC("src");
                            }
                        }
                    }

                    // The address is returned as found, and referer_url stays null. httpGet then
                    // uses url + ".html" as referer only when the URL has a supported image
                    // extension.
                    if (img_url == null)
                    {
                        eLog(pgName + " img_url null");
                        if (twGirlsForm.DebugNow) { log(pgName + " httpGet(" + pic_url + ") :"
                                                        + TorveNix.KjString.CrLf + acc5.PageTextBody); }
                        return null;
                    }
    
                    // This log call is not gated by DebugNow.
                    log(pgName + " img_url=" + img_url);
                    return img_url;
                }
                #endregion

                #region PH-IMG   www.docodemo.jp/twil/view/UYOV1363935180201675915
                while (msg.IndexOf("://www.docodemo.jp/twil/view/"
                                    , StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // docodemo branch. '.' and '/' are not delimiters, so the whole view id is
                    // kept.
                    string pgName2 = "[www.docodemo.jp/twil/view]";
                    TorveNix.KjString rest = new TorveNix.KjString(msg);
                    if (rest.Divide_igC("://www.docodemo.jp/twil/view/", null)) { rest.useLatter(); }
                    // This set leaves out both '.' and '/', unlike most other branches.
                    string delimitChars2 =
                          TorveNix.KjString.SpCrLfString
                        + "\"<>@,;:#!$%&'|(){}[]\\?";
                    string pic_url = rest.substringUntil(0, delimitChars2, null);
                    rest.String = pic_url;
                    if (rest.divideBy_ASCIIchars()) { rest.useFormer(); }
                    pic_url = rest.String;
                    if (string.IsNullOrEmpty(pic_url))
                    {
                        eLog(pgName + " pic_url NOZLS");
                        return null;
                    }
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2 + "[check1] pic_url=" + pic_url); }

                    pic_url = "http://www.docodemo.jp/twil/view/" + pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2 + "[check2] pic_url=" + pic_url); }

                    KjTcpIp.HttpAccess acc5 = null;
                    string result = httpGet(pic_url, pic_url, ref cookie, out acc5);
                    log(pgName + pgName2 + " httpGet() returned " + result);

                    if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                        || acc5 == null)
                    {
                        eLog(pgName + pgName2 + " ? httpGet()");
                        return null;
                    }

                    string img_url = null;
                    // The image is the href of the first anchor after p id=main_img.
                    int idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        acc5.PageTextBody, 0
                                        , "<p", "id", "main_img"
                                        , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                        , out acc5.SSSutil2);
                    if (idx2 < 0)
                    {
                        log(pgName + pgName2 + " p-id NotFound:"+ TorveNix.KjString.CrLf + acc5.PageTextBody);
                    }
                    else
                    {
                        idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                            acc5.PageTextBody, idx2
                                            , "<a", null, null
                                            , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                            , out acc5.SSSutil2);
                        if (idx2 < 0)
                        {
                            log(pgName + pgName2 + " <a NotFound");
                        }
                        else
                        {
                            img_url = acc5.SSSutil2.getV1_nMssC("href");
                        }
                    }
                    if (img_url == null)
                    {
                        eLog(pgName + pgName2 + " img_url null");
                        if (twGirlsForm.DebugNow) { log(pgName + pgName2 + " httpGet(" + pic_url + ") :"
                                                        + TorveNix.KjString.CrLf + acc5.PageTextBody); }
                        return null;
                    }
                    // createURL resolves the href against the page. referer_url stays null in this
                    // branch.
                    img_url = KjTcpIp.HttpAccess.createURL(pic_url, img_url);
                    log(pgName + pgName2 + " img_url=" + img_url);
                    return img_url;
                }
                #endregion

                #region PH-img2  xxx.cloudfiles.rackspacecloud.com
                while (msg.IndexOf(".cloudfiles.rackspacecloud.com/"
                                        , StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Builds the address without any request. The container subdomain is the text
                    // before ".cloudfiles.rackspacecloud.com/", after its last "://", and the
                    // object name is the text after the marker, up to the first delimiter.
                    string pgName2 = "[cloudfiles.rackspacecloud.com]";
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2
                                                    + TorveNix.KjString.str_Enter + ", " + msg); }

                    TorveNix.KjString rest = new TorveNix.KjString(msg);
                    // If the marker is not found, the method returns null at once instead of
                    // trying the later branches.
                    if (! rest.Divide_igC(".cloudfiles.rackspacecloud.com/", null)) { return null; }
                    string pre_str = rest.DivFormer;
                    rest.useLatter();
                    string delimitChars2 =
                          TorveNix.KjString.SpCrLfString
                        + "\"<>./@,;:#!$%&'|(){}[]\\?";
                    string pic_url = rest.substringUntil(0, delimitChars2, null);
                    rest.String = pic_url;
                    if (rest.divideBy_ASCIIchars()) { rest.useFormer(); }
                    // Slashes at the ends of the object name are trimmed before the emptiness
                    // check.
                    rest.Trim(null, '/');
                    if (rest.NOZLS) { eLog(pgName + " kjs NOZLS"); return null; }
                    pic_url = rest.String;
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2 + "[check1] after_str=" + pic_url); }

                    rest.String = pre_str;
                    if (! rest.DivideRev("://")) { return null; }
                    rest.useLatter();
                    if (rest.NOZLS) { eLog(pgName + " prev_str NOZLS"); return null; }

                    pre_str = rest.String;
                    // The address is assembled over http, whatever scheme the link had.
                    string img_url = "http://" + pre_str
                                        + ".cloudfiles.rackspacecloud.com/" + pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2 + "[check2] pic_url=" + img_url); }

                    // The image URL is also its own referer.
                    referer_url = img_url;
                    string img_full = img_url;
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2 + " img_url=" + img_full
                                                    + " referer_url=" + referer_url); }
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2 + TorveNix.KjString.str_End); }
                    return img_full;
                }
                #endregion

                #region photomemo.jp
                // http://photomemo.jp/photos/mjpjJpsqDkWaT0XZ1365779911
                while (msg.IndexOf("://photomemo.jp/"
                                    , StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // photomemo branch. The path keeps its slashes, for example "photos/<id>" as
                    // in the sample, and '.' ends it.
                    TorveNix.KjString rest = new TorveNix.KjString(msg);
                    if (rest.Divide_igC("://photomemo.jp/", null)) { rest.useLatter(); }
                    string delimitChars2 =
                          TorveNix.KjString.SpCrLfString
                        + "\"<>.@,;:#!$%&'|(){}[]\\?";
                    string pic_url = rest.substringUntil(0, delimitChars2, null);
                    rest.String = pic_url;
                    if (rest.divideBy_ASCIIchars()) { rest.useFormer(); }
                    pic_url = rest.String;
                    if (string.IsNullOrEmpty(pic_url))
                    {
                        eLog(pgName + " pic_url NOZLS");
                        return null;
                    }
                    if (twGirlsForm.DebugNow) { log(pgName + "[check1] pic_url=" + pic_url); }

                    pic_url = "http://photomemo.jp/" + pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName + "[check2] pic_url=" + pic_url); }

                    KjTcpIp.HttpAccess acc5 = null;
                    string result = httpGet(pic_url, pic_url, ref cookie, out acc5);
                    log(pgName + " httpGet() returned " + result);

                    if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                        || acc5 == null)
                    {
                        eLog(pgName + " ? httpGet()");
                        return null;
                    }

                    string img_url = null;

                    // The image is the first img with a src after div class=image, resolved
                    // against the page with createURL.
                    int idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        acc5.PageTextBody, 0
                                        , "<div", "class", "image"
                                        , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                        , out acc5.SSSutil2);
                    if (idx2 >= 0)
                    {
                        idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                            acc5.PageTextBody, idx2
                                            , "<img", "src", null
                                            , TorveNix.StringUtil.cmpMode.EqualCaseless
                                            , out acc5.SSSutil2);
                    }
                    if (idx2 < 0)
                    {
                        eLog(pgName + " tag NotFound");
                        return null;
                    }
                    img_url = acc5.SSSutil2.getV1_nMssC("src");

                    if (string.IsNullOrEmpty(img_url))
                    {
                        eLog(pgName + " ? img-tag");
                        return null;
                    }
                    img_url = KjTcpIp.HttpAccess.createURL(pic_url, img_url);
                    referer_url = pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName + " img_url=" + img_url
                                                    + " referer_url=" + referer_url); }
                    if (twGirlsForm.DebugNow) { log(pgName + TorveNix.KjString.str_End); }
                    return img_url;
                }
                #endregion

                #region Pixiv    http://www.pixiv.net/member_illust.php?mode=medium&illust_id=21045971
                while (msg.IndexOf("://www.pixiv.net/member_illust.php?"
                                    , StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // pixiv branch. The query after "member_illust.php?" is kept.
                    TorveNix.KjString rest = new TorveNix.KjString(msg);
                    if (rest.Divide_igC("://www.pixiv.net/member_illust.php?", null)) { rest.useLatter(); }
                    // '&' and '=' are not delimiters here, so "mode=medium&illust_id=21045971"
                    // survives whole; '/' and '?' end it.
                    string delimitChars2 =
                          TorveNix.KjString.SpCrLfString
                        + "\"<>.@,;:#!$%'|(){}[]\\?/";
                    string pic_url = rest.substringUntil(0, delimitChars2, null);
                    rest.String = pic_url;
                    if (rest.divideBy_ASCIIchars()) { rest.useFormer(); }
                    pic_url = rest.String;
                    if (string.IsNullOrEmpty(pic_url))
                    {
                        eLog(pgName + " pic_url NOZLS");
                        return null;
                    }
                    if (twGirlsForm.DebugNow) { log(pgName + "[check1] pic_url=" + pic_url); }

                    pic_url = "http://www.pixiv.net/member_illust.php?" + pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName + "[check2] pic_url=" + pic_url); }

                    KjTcpIp.HttpAccess acc5 = null;
                    string result = httpGet(pic_url, pic_url, ref cookie, out acc5);
                    log(pgName + " httpGet() returned " + result);

                    if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                        || acc5 == null)
                    {
                        eLog(pgName + " ? httpGet()");
                        return null;
                    }

                    string img_url = null;

                    // The image is the first img with a src after div class=front-centered.
                    int idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        acc5.PageTextBody, 0
                                        , "<div", "class", "front-centered"
                                        , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                        , out acc5.SSSutil2);
                    if (idx2 >= 0)
                    {
                        idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                            acc5.PageTextBody, idx2
                                            , "<img", "src", null
                                            , TorveNix.StringUtil.cmpMode.EqualCaseless
                                            , out acc5.SSSutil2);
                    }
                    if (idx2 < 0)
                    {
                        eLog(pgName + " tag NotFound");
                        return null;
                    }
                    img_url = acc5.SSSutil2.getV1_nMssC("src");

                    if (string.IsNullOrEmpty(img_url))
                    {
                        eLog(pgName + " ? img-tag");
                        return null;
                    }
                    img_url = KjTcpIp.HttpAccess.createURL(pic_url, img_url);
                    referer_url = pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName + " img_url=" + img_url
                                                    + " referer_url=" + referer_url); }
                    if (twGirlsForm.DebugNow) { log(pgName + TorveNix.KjString.str_End); }
                    return img_url;
                }
                #endregion

                #region Flickr
                while (msg.IndexOf("://www.flickr.com/photos/"
                                    , StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // flickr branch. There is no flickr entry in ImagepageUrls.
                    TorveNix.KjString rest = new TorveNix.KjString(msg);
                    if (rest.Divide_igC("://www.flickr.com/photos/", null)) { rest.useLatter(); }
                    // '&' ends the path but '/' does not, so a path like "user/12345" is kept.
                    string delimitChars2 =
                          TorveNix.KjString.SpCrLfString
                        + "\"<>.@,;:#!$%'|(){}[]\\?&";
                    string pic_url = rest.substringUntil(0, delimitChars2, null);
                    rest.String = pic_url;
                    if (rest.divideBy_ASCIIchars()) { rest.useFormer(); }
                    pic_url = rest.String;
                    if (string.IsNullOrEmpty(pic_url))
                    {
                        eLog(pgName + " pic_url NOZLS");
                        return null;
                    }
                    if (twGirlsForm.DebugNow) { log(pgName + "[check1] pic_url=" + pic_url); }

                    pic_url = "http://www.flickr.com/photos/" + pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName + "[check2] pic_url=" + pic_url); }

                    KjTcpIp.HttpAccess acc5 = null;
                    string result = httpGet(pic_url, pic_url, ref cookie, out acc5);
                    log(pgName + " httpGet() returned " + result);

                    if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                        || acc5 == null)
                    {
                        eLog(pgName + " ? httpGet()");
                        return null;
                    }

                    string img_url = null;

                    // The image is the first img with a src after div id=photo, resolved with
                    // createURL.
                    int idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        acc5.PageTextBody, 0
                                        , "<div", "id", "photo"
                                        , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                        , out acc5.SSSutil2);
                    if (idx2 >= 0)
                    {
                        idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                            acc5.PageTextBody, idx2
                                            , "<img", "src", null
                                            , TorveNix.StringUtil.cmpMode.EqualCaseless
                                            , out acc5.SSSutil2);
                    }
                    if (idx2 < 0)
                    {
                        eLog(pgName + " tag NotFound");
                        return null;
                    }
                    img_url = acc5.SSSutil2.getV1_nMssC("src");

                    if (string.IsNullOrEmpty(img_url))
                    {
                        eLog(pgName + " ? img-tag");
                        return null;
                    }
                    img_url = KjTcpIp.HttpAccess.createURL(pic_url, img_url);
                    referer_url = pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName + " img_url=" + img_url
                                                    + " referer_url=" + referer_url); }
                    if (twGirlsForm.DebugNow) { log(pgName + TorveNix.KjString.str_End); }
                    return img_url;
                }
                #endregion

                #region Imagebam    http://www.imagebam.com/image/d9c18d197237992
                while (msg.IndexOf("://www.imagebam.com/image/"
                                    , StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // imagebam branch. The id ends at '/', '&' or any other listed delimiter.
                    TorveNix.KjString rest = new TorveNix.KjString(msg);
                    if (rest.Divide_igC("://www.imagebam.com/image/", null)) { rest.useLatter(); }
                    string delimitChars2 =
                          TorveNix.KjString.SpCrLfString
                        + "\"<>.@,;:#!$%'|(){}[]\\?&/";
                    string pic_url = rest.substringUntil(0, delimitChars2, null);
                    rest.String = pic_url;
                    if (rest.divideBy_ASCIIchars()) { rest.useFormer(); }
                    pic_url = rest.String;
                    if (string.IsNullOrEmpty(pic_url))
                    {
                        eLog(pgName + " pic_url NOZLS");
                        return null;
                    }
                    if (twGirlsForm.DebugNow) { log(pgName + "[check1] pic_url=" + pic_url); }

                    pic_url = "http://www.imagebam.com/image/" + pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName + "[check2] pic_url=" + pic_url); }

                    KjTcpIp.HttpAccess acc5 = null;
                    string result = httpGet(pic_url, pic_url, ref cookie, out acc5);
                    log(pgName + " httpGet() returned " + result);

                    if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                        || acc5 == null)
                    {
                        eLog(pgName + " ? httpGet()");
                        return null;
                    }

                    string img_url = null;

                    // step records where the search stopped: 1 means no container, 2 means no img,
                    // 0 means found. It is part of the name of the desktop dump written in debug
                    // mode when no URL results.
                    int step = -1;
                    int idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        acc5.PageTextBody, 0
                                        , "<div", "id", "imageContainer"
                                        , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                        , out acc5.SSSutil2);
                    if (idx2 < 0)
                    {
                        step = 1;
                    }
                    else
                    {
                        idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                            acc5.PageTextBody, idx2
                                            , "<img", "alt", "loading"
                                            , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                            , out acc5.SSSutil2);
                        if (idx2 < 0)
                        {
                            step = 2;
                        }
                        else
                        {
                            img_url = acc5.SSSutil2.getV1_nMssC("src");
                            if (idx2 < 0)
                            {
                                step = 3;
                            }
                            else
                            {
                                // HTML entities in the src are decoded, for example "&amp;" back
                                // to "&", because the value was read from HTML source.
                                img_url = KjTcpIp.webPageFormParams.convFromHtmlMetaToChar(img_url);
                                step = 0;
                            }
                        }
                    }

                    // The dump writes the page with its own encoding type so that it can be opened
                    // in a browser.
                    if (string.IsNullOrEmpty(img_url))
                    {
                        eLog(pgName + " ? img-tag");
                        if (twGirlsForm.DebugNow) {
                            TorveNix.KjLog dbgLog = new TorveNix.KjLog(
                                    TorveNix.KjDir.DesktopDirectory + "\\DEBUG ImagebamCom " + step + ".html", false);
                            dbgLog.writeText_openAfresh(acc5.EncType_webPageBody, false);
                            dbgLog.writeText_one(acc5.PageTextBody);
                            dbgLog.Close();
                        }
                        return null;
                    }
                    img_url = KjTcpIp.HttpAccess.createURL(pic_url, img_url);
                    referer_url = pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName + " img_url=" + img_url
                                                    + " referer_url=" + referer_url); }
                    if (twGirlsForm.DebugNow) { log(pgName + TorveNix.KjString.str_End); }
                    return img_url;
                }
                #endregion

                #region PhotoHito http://photohito.com/photo/97c8afc314aa70442834a968363883
                while (msg.IndexOf("://photohito.com/photo/", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // photohito branch. The id ends at delimiters, '/' included, and is cut at a
                    // Japanese ninth character.
                    TorveNix.KjString rest = new TorveNix.KjString(msg);
                    if (rest.Divide_igC("://photohito.com/photo/", null)) { rest.useLatter(); }
                    string delimitChars2 =
                          TorveNix.KjString.SpCrLfString
                        + "\"<>/.@,;:#!$%&'|(){}[]\\?";
                    string pic_url = rest.substringUntil(0, delimitChars2, null);
                    if (string.IsNullOrEmpty(pic_url))
                    {
                        eLog(pgName + " pic_url NOZLS");
                        return null;
                    }
                    if (twGirlsForm.DebugNow) { log(pgName + "[check1] pic_url=" + pic_url); }

                    // Single pass: the character at index 8 decides whether the id is cut to eight
                    // characters.
                    while (pic_url.Length > 8)
                    {
                        TorveNix.KjString c1 = new TorveNix.KjString(pic_url.Substring(8,1));
                        if (c1.isKatakana()) { pic_url = pic_url.Substring(0,8); break; }
                        if (c1.isHiragana()) { pic_url = pic_url.Substring(0,8); break; }
                        if (c1.isKanji()) { pic_url = pic_url.Substring(0,8); break; }
                        break;
                    }
                     pic_url = "http://photohito.com/photo/" + pic_url;
                     if (twGirlsForm.DebugNow) { log(pgName + "[check2] pic_url=" + pic_url); }

                    KjTcpIp.HttpAccess acc2 = null;
                    string result = httpGet(pic_url, pic_url, ref cookie, out acc2);
                    log(pgName + " httpGet() returned " + result);

                    if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal) || acc2 == null)
                    {
                        eLog(pgName + " ? httpGet()");
                        return null;
                    }

                    // The photo paragraph is located first, p id=photo_view_photo.
                    int idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        acc2.PageTextBody, 0
                                        , "<p", "id", "photo_view_photo"
                                        , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                        , out acc2.SSSutil2);
                    if (idx2 < 0)
                    {
                        eLog(pgName + " p-tag id=photo_view_photo NotFound");
                        return null;
                    }
                    // The image is the href of the a rel=lightbox in that paragraph, so the
                    // enlarged target is used rather than the displayed img.
                    idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        acc2.PageTextBody, idx2
                                        , "<a", "rel", "lightbox"
                                        , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                        , out acc2.SSSutil2);
                    if (idx2 < 0)
                    {
                        eLog(pgName + " a-tag rel=lightbox NotFound");
                        return null;
                    }
                    string img_url = acc2.SSSutil2.getV1_nMssC("href");
                    if (string.IsNullOrEmpty(img_url))
                    {
                        eLog(pgName + " ? href");
                        return null;
                    }
                    referer_url = pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName + " img_url=" + img_url
                                                    + " referer_url=" + referer_url); }
                    if (twGirlsForm.DebugNow) { log(pgName + TorveNix.KjString.str_End); }
                    return img_url;
                }
                #endregion

                #region imepic   http://imepic.jp/1365_0750/27528368_JFvS8t.jpg
                // http://imepic.jp/view/27528431_BjJYyu.jpg
                while (msg.IndexOf("://imepic.jp/", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // imepic branch. Both sample forms are handled, because '/' is not a
                    // delimiter.
                    TorveNix.KjString rest = new TorveNix.KjString(msg);
                    if (rest.Divide_igC("://imepic.jp/", null)) { rest.useLatter(); }
                    string delimitChars2 =
                          TorveNix.KjString.SpCrLfString
                        + "\"<>.@,;:#!$%&'|(){}[]\\?";
                    // '.' ends the path. "1365_0750/27528368_JFvS8t.jpg" therefore gives
                    // "1365_0750/27528368_JFvS8t", and that page is fetched instead of the file.
                    string pic_url = rest.substringUntil(0, delimitChars2, null);
                    rest.String = pic_url;
                    if (rest.divideBy_ASCIIchars()) { rest.useFormer(); }
                    pic_url = rest.String;
                    if (string.IsNullOrEmpty(pic_url))
                    {
                        eLog(pgName + " pic_url NOZLS");
                        return null;
                    }
                if (twGirlsForm.DebugNow) { log(pgName + "[check1] pic_url=" + pic_url); }

                    pic_url = "http://imepic.jp/" + pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName + "[check2] pic_url=" + pic_url); }

                    KjTcpIp.HttpAccess acc5 = null;
                    string result = httpGet(pic_url, pic_url, ref cookie, out acc5);
                    log(pgName + " httpGet() returned " + result);

                    if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                        || acc5 == null)
                    {
                        eLog(pgName + " ? httpGet()");
                        return null;
                    }

                    string img_url = null;
                    // The image is the first img with a src after div id=wrapper, resolved with
                    // createURL.
                    int idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        acc5.PageTextBody, 0
                                        , "<div", "id", "wrapper"
                                        , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                        , out acc5.SSSutil2);
                    if (idx2 >= 0)
                    {
                        idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                            acc5.PageTextBody, idx2
                                            , "<img", "src", null
                                            , TorveNix.StringUtil.cmpMode.EqualCaseless
                                            , out acc5.SSSutil2);
                    }
                    if (idx2 < 0)
                    {
                        eLog(pgName + " tag NotFound");
                        return null;
                    }
                    img_url = acc5.SSSutil2.getV1_nMssC("src");

                    if (string.IsNullOrEmpty(img_url))
                    {
                        eLog(pgName + " ? img-tag");
                        return null;
                    }
                    img_url = KjTcpIp.HttpAccess.createURL(pic_url, img_url);
                    referer_url = pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName + " img_url=" + img_url
                                                    + " referer_url=" + referer_url); }
                    if (twGirlsForm.DebugNow) { log(pgName + TorveNix.KjString.str_End); }
                    return img_url;
                }
                #endregion

                #region pickubo  http://pikubo.jp/photo/887AB60DF5B978EEE
                while (msg.IndexOf("://pikubo.jp/photo/"
                                    , StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // pikubo branch. The id comes after /photo/.
                    TorveNix.KjString rest = new TorveNix.KjString(msg);
                    if (rest.Divide_igC("://pikubo.jp/photo/", null)) { rest.useLatter(); }
                    string delimitChars2 =
                          TorveNix.KjString.SpCrLfString
                        + "\"<>.@,;:#!$%&'|(){}[]\\?";
                    string pic_url = rest.substringUntil(0, delimitChars2, null);
                    rest.String = pic_url;
                    if (rest.divideBy_ASCIIchars()) { rest.useFormer(); }
                    pic_url = rest.String;
                    if (string.IsNullOrEmpty(pic_url))
                    {
                        eLog(pgName + " pic_url NOZLS");
                        return null;
                    }
                    if (twGirlsForm.DebugNow) { log(pgName + "[check1] pic_url=" + pic_url); }

                    pic_url = "http://pikubo.jp/photo/" + pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName + "[check2] pic_url=" + pic_url); }

                    KjTcpIp.HttpAccess acc5 = null;
                    string result = httpGet(pic_url, pic_url, ref cookie, out acc5);
                    log(pgName + " httpGet() returned " + result);

                    if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                        || acc5 == null)
                    {
                        eLog(pgName + " ? httpGet()");
                        return null;
                    }

                    string img_url = null;
                    // The image is the first img with a src after div class=photo_view.
                    int idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        acc5.PageTextBody, 0
                                        , "<div", "class", "photo_view"
                                        , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                        , out acc5.SSSutil2);
                    if (idx2 >= 0)
                    {
                        idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                            acc5.PageTextBody, idx2
                                            , "<img", "src", null
                                            , TorveNix.StringUtil.cmpMode.EqualCaseless
                                            , out acc5.SSSutil2);
                    }
                    if (idx2 < 0)
                    {
                        eLog(pgName + " tag NotFound");
                        return null;
                    }
                    img_url = acc5.SSSutil2.getV1_nMssC("src");

                    if (string.IsNullOrEmpty(img_url))
                    {
                        eLog(pgName + " ? img-tag");
                        return null;
                    }
                    img_url = KjTcpIp.HttpAccess.createURL(pic_url, img_url);
                    referer_url = pic_url;
                    if (twGirlsForm.DebugNow) { log(pgName + " img_url=" + img_url
                                                    + " referer_url=" + referer_url); }
                    if (twGirlsForm.DebugNow) { log(pgName + TorveNix.KjString.str_End); }
                    return img_url;
                }
                #endregion

                #region 分からないが URL は含まれているケース
                while (msg.IndexOf("ttp://" , StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (twGirlsForm.DebugNow) { log(pgName + " ttp:// is found in msg"); }
                    TorveNix.KjString rest = new TorveNix.KjString(msg);
                    int i0 = rest.indexOf(0, "ttp://", false);
                    if (i0 < 0) { break; }
                    // The URL runs up to the first bracket, quote, space, tab or line break.
                    string tmp = rest.substringUntil(i0, "<>{}[] \"\r\n\t", null);
                    if (twGirlsForm.DebugNow) { log(pgName + " sPos=" + i0 + " tmp=" + tmp
                                + " url=" + rest.String); }
                    // A link without a supported extension ends this case, and the twitter branch
                    // is tried next.
                    if (! KjFormClassNs.KjImageView.isSupportedExtension(tmp))
                    {
                        if (twGirlsForm.DebugNow) { log( pgName + " Not Supported ImageExtension: "+tmp); }
                        break;
                    }
                    string img_url = "h" + tmp;
                    if (twGirlsForm.DebugNow) { log(pgName + " img_url=" + img_url
                                                    + " referer_url=" + referer_url); }
                    if (twGirlsForm.DebugNow) { log(pgName + TorveNix.KjString.str_End); }
                    return img_url;
                }
                #endregion

                #region twitter.com
                // twitter status photo branch. The image is found through the status API, using
                // the login cookie of one of the user's accounts. Accounts are tried in turn until
                // one gives media_url, a rate limit starts, the status is reported missing, or the
                // accounts run out.
                while (isImageUrl_tw(msg))
                {
                    string pgName2 = "[twitter-photo]";
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2 + TorveNix.KjString.str_Enter
                                                    + ", " + msg); }

                    if (msg.IndexOf("/?photo_id=", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        TorveNix.KjString restP = new TorveNix.KjString(msg);
                        if (! restP.Divide_igC("/?photo_id=", null)) { return null;}
                        string fp = restP.DivFormer;
                        restP.useLatter();
                        if (! restP.Divide_igC("#!/", null)) { return null;}
                        restP.useLatter();
                        msg = fp + "/#!/" + restP.String;
                        log(pgName + pgName2 + " '?photo_id='部を削除、msg=" + msg);
                    }

                    // Pause check: while the stored tick time is ahead of now by at least one
                    // tick, this branch is left and the method ends with null.
                    bool rateLimit = false;
                    long diff = get_pictureUrl_rateLimit.Value - TorveNix.KjTime.Now;
                    if (diff >= 1)
                    {
                        long ss = TorveNix.KjTime.convTicksToSec(diff);
                        if (twGirlsForm.DebugNow) { log(pgName + pgName2 + " RateLimit ５分の自主規制中. (あと " + ss + " 秒)"); }
                        rateLimit = true;
                    }

                    // break leaves this branch without any network access, and the final return
                    // null follows.
                    if (rateLimit) { break; }

                    // Candidate accounts in order: the caller's screen name when given, then the
                    // form's own account list, then the accounts added by
                    // powerRetweet.collectAccountInfo.
                    TorveNix.StringUtil scrnames = new TorveNix.StringUtil((TorveNix.StringUtil)null, 0);
                    if (! string.IsNullOrEmpty(my_scrname)) { scrnames.add(my_scrname); }
                    _f1.MyAccounts.get_MyScrnameList(string.Empty, false, ref scrnames);
                    powerRetweet.collectAccountInfo(_f1, ref scrnames);

                    // The path after "://twitter." is kept; '#', '!' and '/' are not delimiters
                    // here, so "#!/" paths survive.
                    TorveNix.KjString rest = new TorveNix.KjString(msg);
                    if (rest.Divide_igC("://twitter.", null)) { rest.useLatter(); }
                    string delimitChars2 =
                          TorveNix.KjString.SpCrLfString
                        + "\"<>.@,;:$%&'|(){}[]\\?";
                    string pic_param = rest.substringUntil(0, delimitChars2, null);
                    rest.String = pic_param;
                    if (rest.divideBy_ASCIIchars()) { rest.useFormer(); pic_param = rest.String; }
                    if (string.IsNullOrEmpty(pic_param))
                    {
                        eLog(pgName + pgName2 + " pic_param NOZLS");
                        return null;
                    }

                    // The page URL is rebuilt over http.
                    string pic_url = "http://twitter." + pic_param;
                    // The "?_twitter_noscript=1" variant is the one fetched, and it becomes the
                    // image's referer.
                    string pic_url_nosc = pic_url + "?_twitter_noscript=1";
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2
                                                    + " pic_url_nosc=" + pic_url_nosc); }

                    string img_url = null;
                    string result = string.Empty;
                    string errorMsg = string.Empty;
                    // Up to 128 rounds, one account per round.
                    for (int ii = 0 ; ii < 128 ; ii ++)
                    {
                        img_url = null;

                        string my_scrname_tmp = null;
                        // An empty candidate list ends the search before any login.
                        if (scrnames.Length < 1) { break; }
                        // getTop(true) takes names from the top. Names that are neither the user's
                        // own accounts nor known to powerRetweet are skipped.
                        while (true)
                        {
                            my_scrname_tmp = scrnames.getTop(true);
                            if (my_scrname_tmp == null) { break; }
                            if (_f1.MyAccounts.isMyScrname(my_scrname_tmp)) { break; }
                            if (powerRetweet.getAccount(_f1, my_scrname_tmp) != null) { break; }
                        }

                        // All remaining names were skipped, so the search ends.
                        if (my_scrname_tmp == null) { break; }
                        if (twGirlsForm.DebugNow) { log(pgName + pgName2 + " my_scrname=" + my_scrname_tmp); }

                        AccountContainer acnt;
                        TorveNix.TripleStr cookie2;
                        KjTcpIp.HttpAccess accTw = null;
                        // Each round logs in anew and gets its own cookie2. The caller's cookie is
                        // not used for these requests.
                        webLogin login = new webLogin(_f1);
                        result = login.Login(my_scrname_tmp, out acnt, out cookie2);
                        // A failed login only shows a debug message. The round ends without an
                        // image, and the next account is tried.
                        if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal))
                        {
                            if (twGirlsForm.DebugNow) { _f1.showUserMessage_cft(
                                                    pgName + pgName2 + " Login Error, " + result,
                                                    result, true);}
                        }
                        else
                        {
                            // The noscript page is fetched with the account cookie; its content is
                            // not parsed and is saved only in debug mode.
                            result = httpGet(pic_url_nosc, pic_url
                                                    , ref cookie2, out accTw);
                            log(pgName + pgName2 + " httpGet("
                                        + pic_url_nosc + ") returned " + result);
                            if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                                || accTw == null)
                            {
                                eLog(pgName + pgName2 + " ? httpGet("+pic_url_nosc+")");
                            }
                            else
                            {
                                if (twGirlsForm.DebugNow && accTw != null)
                                {accTw.get_recvBinary(_f1.Env.WorkDir
                                                        + "\\[DEBUG]" + pgName + pgName2
                                                        + my_scrname_tmp
                                                        + "_nosc1.html");}

                                // Status id: the part of pic_url after "/status/", up to the next
                                // '/'. Example: ".../a/status/12345/photo/1" gives "12345".
                                TorveNix.KjString kjS = new TorveNix.KjString(pic_url);
                                if (kjS.Divide("/status/")) { kjS.useLatter(); }
                                if (kjS.Divide("/")) { kjS.useFormer(); }

                                errorMsg = string.Empty;
                                // Asks the status API with include_entities, so that the media
                                // entity with media_url is part of the reply.
                                string p_url_getStatusInfo = "http://api.twitter.com/1/statuses/show.json"
                                                            + "?include_entities=true"
                                                            + "&contributor_details=true"
                                                            + "&id=" + kjS.String;
                                result = httpGet(p_url_getStatusInfo, pic_url_nosc
                                                    , ref cookie2, out accTw);
                                log(pgName + pgName2 + " httpGet(" + p_url_getStatusInfo
                                            + ") returned " + result);
                                if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)
                                    || accTw == null)
                                {
                                    eLog(pgName + pgName2 + " ? httpGet("+p_url_getStatusInfo+")");
                                }
                                else
                                {
                                    if (twGirlsForm.DebugNow && accTw != null)
                                    {
                                        accTw.get_recvBinary(TorveNix.KjDir.DesktopDirectory
                                                        + "\\[DEBUG]" + pgName + pgName2
                                                        + my_scrname_tmp
                                                        + "_getInfo.txt");
                                    }
                                    // This while runs once and serves as a block that can be left
                                    // early. The raw reply is cut after "\"media_url\"", then
                                    // after the escaped scheme "http:\/\/", then before the next
                                    // quote, and "\/" is turned back into "/". If any marker is
                                    // missing, img_url stays null.
                                    while (accTw != null)
                                    {
                                        // getEncoding(null) supplies the default text encoding
                                        // used to turn the received bytes into text.
                                        System.Text.Encoding tenc = TorveNix.TextEnc.getEncoding(null);
                                        TorveNix.KjString str = new TorveNix.KjString(tenc.GetString(
                                                accTw.ReceivedBinary));
                                        if (! str.Divide("\"media_url\""))
                                        {
                                            break;
                                        }
                                        str.useLatter();
                                        // The JSON reply escapes slashes, so the scheme appears as
                                        // "http:\/\/" in the raw text.
                                        if (! str.Divide("http:\\/\\/"))
                                        {
                                            break;
                                        }
                                        str.useLatter();
                                        if (! str.Divide("\""))
                                        {
                                            break;
                                        }
                                        str.useFormer();
                                        // Turns the JSON-escaped "\/" back into "/".
                                        str.Replace("\\/", "/", true);
                                        img_url = str.String;
                                        break;
                                    }

                                    // No media was found, so the JSON "error" field is read.
                                    if (img_url == null && accTw != null)
                                    {
                                        KjJson.KjJsonParser json = new KjJson.KjJsonParser(accTw.PageTextBody);
                                        errorMsg = json.getString("error");
                                        log(pgName + pgName2 + " errorMsg=" + errorMsg);
                                        if (! string.IsNullOrEmpty(errorMsg)
                                            && errorMsg.StartsWith("Rate limit exceeded",
                                                            StringComparison.OrdinalIgnoreCase))
                                        {
                                            result = errorMsg;
                                            // An error starting with "Rate limit exceeded" sets
                                            // the shared pause to now plus 300 seconds. The check
                                            // below and later calls observe it.
                                            get_pictureUrl_rateLimit.Value
                                                            = TorveNix.KjTime.convSecToTicks(TorveNix.KjTime.NowInSec + 300L);
                                            log(pgName + pgName2 + " RateLimit規制開始 ５分 (" + result + ")");
                                        }
                                    }
                                }
                            }
                        }

                        // An image ends the search; otherwise the round's outcome decides whether
                        // another account is tried.
                        if (img_url != null) { break; }

                        // An active pause, which this round may have just set, ends the search.
                        if (TorveNix.KjTime.Now < get_pictureUrl_rateLimit.Value)
                        {
                            if (twGirlsForm.DebugNow) { log(pgName + pgName2
                                                + " RateLimit規制中. " + result); }
                            break;
                        }

                        // errorMsg keeps its value from the last round that reached the status
                        // API. A "No status found with that ID" answer ends the search.
                        if (errorMsg.StartsWith("No status found with that ID",
                                                        StringComparison.OrdinalIgnoreCase))
                        {
                            break;
                        }
                    }

                    if (twGirlsForm.DebugNow) { log(pgName + pgName2 + " img_url=" + img_url); }
                    if (string.IsNullOrEmpty(img_url))
                    {
                        eLog(pgName + pgName2 + " ? img_url");
                        return null;
                    }

                    // The image is downloaded with the noscript page as referer.
                    referer_url = pic_url_nosc;
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2 + " img_url=" + img_url
                                                    + " referer_url=" + referer_url); }
                    if (twGirlsForm.DebugNow) { log(pgName + pgName2 + TorveNix.KjString.str_End); }
                    return img_url;
                }
                #endregion
                // No branch matched the message.
                if (twGirlsForm.DebugNow) { log(pgName + TorveNix.KjString.str_End + " (null)"); }
                return null;
            }
            catch (Exception ex) {
                eLog(pgName + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Synchronous entry point. It runs the same work as a polled request on the caller's
        /// thread, without set_order and without the duplicate check in get_pic. The .imgInfo cache
        /// still answers repeats. Exceptions are swallowed.
        /// </summary>
        public void showImage_cft(string msg_or_url, string writeId
                                    , string scrname, string my_scrname)
        {
            try
            {
                object[] prm = new object[]{msg_or_url,writeId,scrname,my_scrname};
                twitpicCom_th(prm);
            }
            catch { }
        }

        #region twitpiCom_th()

        /// <summary>
        /// Does the work for one tweet. It returns early from the cache when an .imgInfo record
        /// exists. Otherwise it turns each URL token into an "img" or "lnk" record, writes the
        /// records to the cache and, if the tweet is still selected, passes them to dlg_showPicBox
        /// through execDlg_p2. prm holds [tweet text, write id, screen name].
        /// </summary>
        private void twitpicCom_th(object[] prm)
        {
            string pgName = "[twitpicCom_th]";
            try
            {
                string msg  = prm[0] as string;
                string writeId = prm[1] as string;
                string scrname = prm[2] as string;
                if (twGirlsForm.DebugNow) {
                    pgName = pgName + "[@" + scrname + " " + writeId + "]";
                    log(pgName + TorveNix.KjString.str_Enter);
                }

                // A cached record list with at least one entry is reused without network access.
                string[] infx = imgCache_getInfo(writeId);
                if (infx != null && infx.Length >= 1)
                {
                    // The tweet may have been deselected while this run waited; then nothing is
                    // drawn.
                    if (! isSelected(writeId))
                    {
                        if (twGirlsForm.DebugNow) { log(pgName + TorveNix.KjString.str_End
                                                        + " (cached, but, isSelected false)"); }
                        return;
                    }
                    // dlg_showPicBox runs through the form's execDlg_p2 with the write id and the
                    // cached records as its two arguments.
                    _f1.execDlg_p2(new twGirlsForm.DLG_p2(dlg_showPicBox)
                                    , writeId, infx);
                    if (twGirlsForm.DebugNow) { log(pgName + TorveNix.KjString.str_End
                                                    + " (use cache)"); }
                    return;
                }

                // A text without "://" has no links. Nothing is cached for it, so it is checked
                // again on each request.
                if (msg.IndexOf("://", StringComparison.Ordinal) < 0)
                {
                    if (twGirlsForm.DebugNow) { log(pgName + TorveNix.KjString.str_End
                                                    + " (URL NotFound)"); }
                    return;
                }

                // The text is split at the characters of SpCrLfLrmChars, with empty pieces
                // removed. Each token that holds "://" is treated as one link.
                string[] msgx = msg.Split(TorveNix.KjString.SpCrLfLrmChars
                                            , StringSplitOptions.RemoveEmptyEntries);
                if (msgx == null || msgx.Length < 1)
                {
                    if (twGirlsForm.DebugNow) { log(pgName + TorveNix.KjString.str_End
                                                    + " (Split() Error)"); }
                    return;
                }
                string resultStr = "";
                for (int i1 = 0 ; i1 < msgx.Length ; i1 ++)
                {
                    // Tokens without a scheme separator are skipped and produce no record.
                    if (msgx[i1].IndexOf("://", StringComparison.Ordinal) < 0) { continue; }

                    TorveNix.KjString re1 = new TorveNix.KjString(msgx[i1]);
                    if (re1.Divide_igC("ftp://", null))
                    {
                        re1.useLatter();
                        re1.prepend("ftp://");
                    }
                    else if (re1.Divide_igC("tp://", null))
                    {
                        re1.useLatter();
                        re1.prepend("http://");
                    }
                    else if (re1.Divide_igC("tps://", null))
                    {
                        re1.useLatter();
                        re1.prepend("https://");
                    }
                    else if (re1.Divide_igC("://", null))
                    {
                        re1.useLatter();
                        re1.prepend("http://");
                    }
                    msgx[i1] = re1.String;
                    if (twGirlsForm.DebugNow) { log(pgName + " msgx[" + i1 + "] is: " + msgx[i1]); }

                    // Each token starts with a fresh cookie, which is then shared by every request
                    // made for that token.
                    TorveNix.TripleStr cookie = null;
                    string referer_url;
                    // The site rules are tried on the token itself first; no screen name is
                    // passed.
                    string pic_url = get_pictureUrl(msgx[i1], out referer_url, ref cookie, null);
                    KjTcpIp.HttpAccess acc = null;
                    bool done = false;
                    // Fallback chain, run once because every path breaks. Fetch the token through
                    // its redirects, then look for an img with id twitter on the landing page,
                    // then apply get_pictureUrl to the landing URL, then unwrap an intermediate
                    // page with resolveMidPage. Every dead end adds an "lnk" record and sets done,
                    // so the image steps below are skipped.
                    while (string.IsNullOrEmpty(pic_url))
                    {
                        if (twGirlsForm.DebugNow) {
                            log(pgName + "msgx[" + i1 + "] get_pictureUrl() returned NOZLS");
                        }

                        // referer_url is whatever the failed get_pictureUrl left, normally null.
                        string result = httpGet(msgx[i1], referer_url, ref cookie, out acc);
                        if (twGirlsForm.DebugNow) {
                            log(pgName + "msgx[" + i1 + "] httpGet() returned "  + result);
                        }
                        // Unreachable link: the record repeats the token as source, URL and title.
                        if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal))
                        {
                            string p = TorveNix.KjString.yinyangPack(new string[]{
                                    "lnk", msgx[i1], msgx[i1], msgx[i1]});
                            resultStr = TorveNix.KjString.yinyangPackAppend(resultStr, p);
                            done = true; break;
                        }

                        // midUrl is the final URL after redirects, because httpGet returns
                        // OK_PREFIX followed by that URL.
                        string midUrl = result.Substring(TorveNix.KjString.OK_PREFIX.Length);
                        // An empty final URL adds a record but leaves done false, so the steps
                        // below run with pic_url still empty.
                        if (string.IsNullOrEmpty(midUrl))
                        {
                            string p = TorveNix.KjString.yinyangPack(new string[]{
                                    "lnk", msgx[i1], msgx[i1], msgx[i1]});
                            resultStr = TorveNix.KjString.yinyangPackAppend(resultStr, p);
                            break;
                        }

                        // An img with id twitter on the landing page is taken directly as the
                        // picture.
                        int idx = KjTcpIp.webPageFormParams.findTagByAttribute(
                                                    acc.PageTextBody, 0
                                                    , "<img", "id", "twitter"
                                                    , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                                    , out acc.SSSutil2);
                        if (idx >= 0)
                        {
                            pic_url = acc.SSSutil2.getV1_nMigC("src");
                            if (! string.IsNullOrEmpty(pic_url)) { break; }
                        }
                        if (twGirlsForm.DebugNow) {
                            log(pgName + " id=\"twitter\" img is NOT found in " + midUrl);
                        }

                        // Redirect targets such as short links often land on a site that
                        // get_pictureUrl knows.
                        pic_url = get_pictureUrl(midUrl, out referer_url, ref cookie, null);
                        if (! string.IsNullOrEmpty(pic_url)) { break; }

                        string pageData = acc.PageTextBody;
                        KjTcpIp.HttpAccess acc1;
                        // resolveMidPage returns the next URL behind an intermediate page, or null
                        // when there is none. acc1 is the page it fetched last and may be null.
                        string resolvedUrl = resolveMidPage(midUrl, pageData, out acc1, ref cookie);
                        if (twGirlsForm.DebugNow) { log(pgName + " resolveMidPage() returned " + resolvedUrl); }
                        // No further target: the record shows the landing URL with the title of
                        // that page.
                        if (resolvedUrl == null)
                        {
                            string p = TorveNix.KjString.yinyangPack(new string[]{
                                    "lnk", msgx[i1], midUrl, getPageTitle(acc)});
                            resultStr = TorveNix.KjString.yinyangPackAppend(resultStr, p);
                            done = true; break;
                        }

                        pic_url = get_pictureUrl(resolvedUrl, out referer_url, ref cookie, null);
                        if (! string.IsNullOrEmpty(pic_url)) { break; }

                        // When resolveMidPage fetched nothing, the landing page is searched again.
                        if (acc1 == null) { acc1 = acc; }
                        idx = KjTcpIp.webPageFormParams.findTagByAttribute(
                                                    acc1.PageTextBody, 0
                                                    , "<img", "id", "twitter"
                                                    , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                                    , out acc1.SSSutil2);
                        if (idx >= 0)
                        {
                            pic_url = acc1.SSSutil2.getV1_nMigC("src");
                            if (! string.IsNullOrEmpty(pic_url)) { break; }
                        }
                        if (twGirlsForm.DebugNow) {
                            log(pgName + " id=\"twitter\" img is NOT found in " + resolvedUrl);
                        }

                        // Nothing was found behind the intermediate page: the record shows the
                        // resolved URL with the title of the page fetched last.
                        string p2 = TorveNix.KjString.yinyangPack(new string[]{
                                "lnk", msgx[i1], resolvedUrl, getPageTitle(acc1)});
                        resultStr = TorveNix.KjString.yinyangPackAppend(resultStr, p2);
                        done = true; break;
                    }
                    // A link already recorded as "lnk" skips the download steps below.
                    if (done) { continue; }

                    if (twGirlsForm.DebugNow) { log(pgName + " pic_url=" + pic_url
                                                    + " ref_url=" + referer_url); }

                    // An existing cache file for this image URL makes the download unnecessary,
                    // and the record points at that file.
                    string ID_url = imgCache_Exists(pic_url);
                    if (ID_url != null)
                    {
                        string p = TorveNix.KjString.yinyangPack(new string[]{
                                "img", msgx[i1], pic_url, ID_url});
                        resultStr = TorveNix.KjString.yinyangPackAppend(resultStr, p);
                        continue;
                    }

                    // The image is downloaded with the page it came from as referer.
                    string result2 = httpGet(pic_url, referer_url, ref cookie, out acc);
                    if (twGirlsForm.DebugNow) {
                        log(pgName + " httpGet(" + pic_url + "," + referer_url + ",) returned "
                            + result2); }
                    // A null HttpAccess means the request could not be made; the token is skipped
                    // without a record.
                    if (acc == null)
                    {
                        continue;
                    }

                    // The cache name depends on the reply's content type. Null means the reply is
                    // not an image, and the link is recorded with its page title instead.
                    ID_url = imgCache_getImgFilename(acc);
                    if (string.IsNullOrEmpty(ID_url))
                    {
                        log(pgName + TorveNix.KjString.str_End + " (Not Image (cType="
                                + acc.get_replyContentType(null) + "))");
                        string p = TorveNix.KjString.yinyangPack(new string[]{
                                "lnk", msgx[i1], pic_url, getPageTitle(acc)});
                        resultStr = TorveNix.KjString.yinyangPackAppend(resultStr, p);
                        continue;
                    }

                    // get_recvBinary writes the received body to the cache file. A return below 1
                    // is treated as an empty file, and the link is recorded instead.
                    int iRet = acc.get_recvBinary(ID_url);
                    if (iRet < 1)
                    {
                        log(pgName + TorveNix.KjString.str_End + " (empty file, " + ID_url + ")");
                        string p = TorveNix.KjString.yinyangPack(new string[]{
                                "lnk", msgx[i1], pic_url, getPageTitle(acc)});
                        resultStr = TorveNix.KjString.yinyangPackAppend(resultStr, p);
                        continue;
                    }
                    
                    // Record layout: [kind, source token, resolved URL, cache file or title].
                    // imgCache_get1stImageFile, showImageViewer and showUrl_byInfx read it by
                    // index.
                    string p3 = TorveNix.KjString.yinyangPack(new string[]{
                            "img", msgx[i1], pic_url, ID_url});
                    resultStr = TorveNix.KjString.yinyangPackAppend(resultStr, p3);
                }
                // The records are cached even when the tweet is no longer selected, so a later
                // request for the same write id reads the file.
                imgCache_writeInfo(writeId, resultStr, msg);

                // The selection is checked again after the slow network work, so a result for a
                // tweet the user has left is not drawn.
                if (! isSelected(writeId))
                {
                    log(pgName + TorveNix.KjString.str_End + " (isSelected false)");
                    return;
                }

                // The packed string is unpacked into the same record array that the cached path
                // passes on.
                string[] infx2 = TorveNix.KjString.yinyangUnpack(resultStr);
                _f1.execDlg_p2(new twGirlsForm.DLG_p2(dlg_showPicBox)
                    , writeId, infx2);
                if (twGirlsForm.DebugNow) { log(pgName + TorveNix.KjString.str_End); }
            }
            catch (Exception ex) { eLog(pgName + ex.ToString()); }
        }
        #endregion

        

        #region resolveMidPage()
        /// <summary>
        /// Returns the index of the first _mediumUrls marker in url (case-insensitive), or -1 when
        /// none matches. Returns -3 for ow.ly/i/ image pages, checked first because "://ow.ly/"
        /// would otherwise match index 2, and -2 on exceptions such as a null url. Callers treat
        /// only results of 0 or more as intermediate pages.
        /// </summary>
        private int isMediumPage(string url)
        {
            try
            {
                // http://ow.ly/i/ のページは画像を直接表示しているので注意
                if (url.IndexOf("://ow.ly/i/" , StringComparison.OrdinalIgnoreCase) >= 0) { return -3; }

                for (int i1 = 0 ; i1 < _mediumUrls.Length ; i1 ++)
                {
                    if (url.IndexOf(_mediumUrls[i1]
                                , StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return i1;
                    }
                }
                return -1;
            }
            catch { return - 2; }
        }

        /// <summary>
        /// Finds the URL behind an intermediate page. t.co pages are handled here: the meta refresh
        /// target is read from pageText and is either taken as the new intermediate page or fetched
        /// and, if its final URL is not an intermediate page, returned. Everything else goes to
        /// resolveMidPage_inside. For a URL that is not t.co and comes with page text, medPageId
        /// stays -1, resolveMidPage_inside matches none of its cases, and null results.
        /// </summary>
        private string resolveMidPage(string url, string pageText
                                        , out KjTcpIp.HttpAccess acc, ref TorveNix.TripleStr cookie)
        {
            string pgName = "[resolveMidPage]";
            acc = null;
            try
            {
                if (twGirlsForm.DebugNow)
                {
                    log(pgName + TorveNix.KjString.str_Enter + ", url=" + url);
                }

                // Set whenever url is replaced. It lets the final check accept a result equal to
                // the new url.
                bool url_changed = false;

                // -1 until a fetched t.co target is classified; resolveMidPage_inside recomputes
                // it when it fetches.
                int medPageId = -1;

                // This while runs once, because it ends in break; it serves as an if with early
                // exits.
                while (url.IndexOf("://t.co/", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    TorveNix.SSSutil sss;
                    KjTcpIp.webPageFormParams.findTagByAttribute(pageText, 0
                                    , "meta", "http-equiv", "refresh"
                                    , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                    , out sss);
                    // The refresh content has the usual "seconds;URL=target" form, and the part
                    // after "URL=" (case-insensitive) is the target.
                    TorveNix.KjString rest = new TorveNix.KjString(sss.getV1_nMigC("content"));
                    if (rest.NOZLS) { break; }
                    // Content without "URL=" is used whole as the target.
                    if (rest.Divide_igC("URL=")) { rest.useLatter(); }
                    if (rest.NOZLS) { break; }
                    // An intermediate target is not fetched here. With pageText set to null,
                    // resolveMidPage_inside fetches the new url itself.
                    if (isMediumPage(rest.String) >= 0)
                    {
                        url = rest.String;
                        url_changed = true;

                        // pageText は指し示す URL が変更されたので破綻しているので捨てる
                        pageText = null;
                        if (twGirlsForm.DebugNow) { log(pgName + " t.co url is changed to: " + url); }
                    }
                    else
                    {
                        if (twGirlsForm.DebugNow) { log(pgName + " got url " + rest.String + " from "+url); }

                        string result = string.Empty;
                        // Up to 3 fetches; any OK result stops the loop.
                        for (int iTry = 0 ; iTry < 3 ; iTry ++)
                        {
                            result = httpGet(rest.String, rest.String, ref cookie, out acc);
                            if (twGirlsForm.DebugNow) { log(pgName + "[" + iTry + "] httpGet() returned "
                                                            + result); }
                            if (result.StartsWith(TorveNix.KjString.OK_PREFIX, StringComparison.Ordinal)) { break; }
                        }

                        // Still NG after three fetches: no target, so null is returned.
                        if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal))
                        {
                            return null;
                        }
                        result = result.Substring(TorveNix.KjString.OK_PREFIX.Length);
                        if (string.IsNullOrEmpty(result)) { return null; }
                        // A final URL equal to the t.co URL means no progress, so null is
                        // returned.
                        if (url.Equals(result, StringComparison.Ordinal)) { return null; }
                        medPageId = isMediumPage(result);
                        if (twGirlsForm.DebugNow) { log(pgName + " isMediumPage(" + result
                                                        + ") returned " + medPageId); }
                        // A landing URL that is not an intermediate page is the answer. An
                        // intermediate one replaces url and is unwrapped below with medPageId
                        // already known.
                        if (medPageId < 0)
                        {
                            return result;
                        }
                        url = result;
                        url_changed = true;

                        // pageText は指し示す URL が変更されたので破綻しているので捨てる
                        pageText = null;
                    }
                    break;
                }
                if (twGirlsForm.DebugNow) { log(pgName + " Let's call resolveMidPage_inside(), " +
                                    "url=" + url + " url_changed=" + url_changed); }
                // resolveMidPage_inside returns an httpGet-style string: OK_PREFIX plus a URL, or
                // an NG-prefixed string.
                string result2 = resolveMidPage_inside(url, medPageId, pageText, ref cookie, out acc);
                if (twGirlsForm.DebugNow) { log(pgName + " resolveMidPage_inside() returned " + result2); }

                // An NG result or an empty URL gives null.
                if (result2.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal)) { return null; }
                result2 = result2.Substring(TorveNix.KjString.OK_PREFIX.Length);
                if (string.IsNullOrEmpty(result2)) {return null;}
                // When url was not replaced, a result equal to it would send the caller round in a
                // loop, so null is returned instead.
                if (! url_changed && url.Equals(result2, StringComparison.Ordinal)) { return null; }
                if (twGirlsForm.DebugNow) { log(pgName + TorveNix.KjString.str_End + " (" + result2 + ")"); }
                return result2;
            }
            catch (Exception ex) { eLog(pgName + ex.ToString()); return null; }
        }
        /// <summary>
        /// Unwraps one intermediate page, chosen by its _mediumUrls index, and returns an
        /// httpGet-style string: OK_PREFIX plus the next URL, or NG_PREFIX. When no page text is
        /// given it fetches mediumUrl first. Each id case is a while that always returns, used as
        /// an if.
        /// </summary>
        private string resolveMidPage_inside(string mediumUrl, int mediumPageId
							, string mediumPageText
                            , ref TorveNix.TripleStr cookie, out KjTcpIp.HttpAccess acc)
        {
            string pgName = "[resolveMidPage_inside][id=" + mediumPageId + "]";
            acc = null;
            try
            {
                if (twGirlsForm.DebugNow)
                {
                    log(pgName + TorveNix.KjString.str_Enter + ", mediumUrl=" + mediumUrl
                            + " mediumPageId=" + mediumPageId);
                }

                // Empty text means the caller discarded a stale page, or never had one.
                if (string.IsNullOrEmpty(mediumPageText))
                {
                    if (twGirlsForm.DebugNow) { log(pgName
                                                    + " getting page " + mediumUrl + " ..."); }
                    string result = httpGet(mediumUrl, mediumUrl, ref cookie, out acc);

                        if (twGirlsForm.DebugNow) { log(pgName + " httpGet() returned " + result); }
                    if (result.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal))
                    {
                        // A failed fetch returns OK_PREFIX + mediumUrl, so the intermediate page
                        // itself is treated as the answer.
                        return TorveNix.KjString.OK_PREFIX + mediumUrl;
                    }
                    if (acc == null) { return TorveNix.KjString.OK_PREFIX + mediumUrl; }
                    if (string.IsNullOrEmpty(acc.PageTextBody))
                    {
                            return TorveNix.KjString.OK_PREFIX + mediumUrl;
                    }

                    if (twGirlsForm.DebugNow) { log(pgName + " getting " + mediumUrl
                                                    + ", page is:" + TorveNix.KjString.CrLf
                                                    + acc.PageTextBody); }

                    // The fetch may have been redirected, so the id is recomputed from the final
                    // URL. A landing URL that is not an intermediate page is returned as the
                    // httpGet result. Example: an id 4 "://tumblr.com/" address that lands on
                    // "x.tumblr.com/" continues as id 1.
                    string result2 = result.Substring(TorveNix.KjString.OK_PREFIX.Length);
                    if (isMediumPage(result2) < 0)
                    {
                        return result;
                    }

                    // From here on the fetched page stands in for the one the caller named.
                    mediumUrl = result2;
					mediumPageId = isMediumPage(result2);
					mediumPageText = acc.PageTextBody;

                    if (twGirlsForm.DebugNow) { log(pgName
                                    + " Overwrote parameters: mediumUrl=" + mediumUrl
                                    + " mediumPageId=" + mediumPageId); }
                }


                // Id 0: the first quoted value after the first "<iframe" is taken as the framed
                // URL, whichever attribute holds it.
                while (mediumPageId == 0)
                {
					// http://url4.eu
					TorveNix.KjString rest2 = new TorveNix.KjString(mediumPageText);
                    if (! rest2.Divide("<iframe", null))
                    {
                        return TorveNix.KjString.NG_PREFIX;
                    }
                    rest2.useLatter();
                    if (! rest2.Divide("\"", null))
                    {
                        return TorveNix.KjString.NG_PREFIX;
                    }
                    rest2.useLatter();

                    string delimitChars =
                          "\" \t" + TorveNix.KjString.JapaneseSpaceString
                        + TorveNix.KjString.CrLf + "<>";
                    // The URL ends at a quote, whitespace, a Japanese space, a line break or an
                    // angle bracket.
                    string url2 = rest2.substringUntil(0, delimitChars, null, false);

                    if (string.IsNullOrEmpty(url2)) { return TorveNix.KjString.NG_PREFIX; }
                    log(pgName + " url=" + url2);
						// The frame is fetched, and its httpGet result, including the final URL,
						// is returned unchanged.
						string result = httpGet(url2, url2, ref cookie, out acc);

                    return result;
                }

                // Ids 1 and 4: the href of the anchor with class link inside div class=link is
                // fetched, and its result is returned.
                while (mediumPageId == 1 || mediumPageId == 4)
                {
                    // For id 4 the URL is fetched again. If it lands on an id 1 address, that page
                    // and its HttpAccess replace the current ones.
                    if (mediumPageId == 4)
                    {
                        KjTcpIp.HttpAccess acc4;
                        string result4 = httpGet(mediumUrl, mediumUrl, ref cookie, out acc4);
                        if (! result4.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal))
                        {
                            result4 = result4.Substring(TorveNix.KjString.OK_PREFIX.Length);
                            if (isMediumPage(result4) == 1)
                            {
                                mediumUrl = result4;
                                mediumPageId = 1;
                                mediumPageText = acc4.PageTextBody;
                                acc = acc4;
                            }
                        }
                    }

                    TorveNix.SSSutil sss1;
                    // Searches the current page text for the link box.
                    int idx1 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        mediumPageText, 0
                                        , "<div", "class", "link"
                                        , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                        , out sss1);
                    if (idx1 < 0)
                    {
                        log(pgName + " NotFound, div-tag, class=link");
                        // Missing markers return the intermediate page itself as the answer.
                        return TorveNix.KjString.OK_PREFIX + mediumUrl;
                    }
                    idx1 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        mediumPageText, idx1
                                        , "<a", "class", "link"
                                        , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                        , out sss1);
                    if (idx1 < 0)
                    {
                        log(pgName + " NotFound, a-tag, class=link");
                        return TorveNix.KjString.OK_PREFIX + mediumUrl;
                    }
                    string url1 = sss1.getV1_nMssC("href");
                    // An empty href gives NG_PREFIX.
                    if (string.IsNullOrEmpty(url1)) { return TorveNix.KjString.NG_PREFIX; }

                    log(pgName + " url=" + url1);
                    string result = httpGet(url1, url1, ref cookie, out acc);
                    return result;
                }

                // Id 2: an iframe named hootFrame wins, and its src is fetched.
                while (mediumPageId == 2)
                {
                    if (twGirlsForm.DebugNow) { log(pgName
                                                    + " Dump mediumPageText:" + TorveNix.KjString.CrLf
                                                    + mediumPageText); }
                    TorveNix.SSSutil sss2;
                    // The iframe is checked before the meta refresh.
                    int idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                            mediumPageText, 0
                                            , "<iframe", "name", "hootFrame"
                                            , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                            , out sss2);
                    if (idx2 >= 0)
                    {
                        string url2 = sss2.getV1_nMssC("src");
                        if (string.IsNullOrEmpty(url2)) { return TorveNix.KjString.NG_PREFIX; }
                        if (twGirlsForm.DebugNow) { log(pgName + " iframe is detected, url=" + url2); }

                        string result = httpGet(url2, url2, ref cookie, out acc);
                        return result;
                    }
                    // Otherwise a meta refresh target is returned without fetching it.
                    idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        mediumPageText, 0
                                        , "<meta", "http-equiv", "refresh"
                                        , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                        , out sss2);
                    if (idx2 >= 0)
                    {
                        TorveNix.KjString urlFinal = new TorveNix.KjString(
                                        sss2.getV1_nMssC("content"));
                        if (urlFinal.NOZLS) { return TorveNix.KjString.OK_PREFIX + mediumUrl; }

                        if (urlFinal.Divide_igC("URL=")) { urlFinal.useLatter(); }
                        if (urlFinal.NOZLS) { return TorveNix.KjString.OK_PREFIX + mediumUrl; }

                        // "URL=" is removed case-insensitively, as in resolveMidPage.
                        return TorveNix.KjString.OK_PREFIX + urlFinal.String;
                    }
                    // With neither marker, the page URL itself is the answer.
                    return TorveNix.KjString.OK_PREFIX + mediumUrl;
                }

                // Id 3: the href of the first a rel=nofollow after div id=navBar is fetched. Any
                // missing marker gives NG_PREFIX.
                while (mediumPageId == 3)
                {
                    TorveNix.SSSutil sss3;
                    int idx2 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        mediumPageText, 0
                                        , "<div", "id", "navBar"
                                        , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                        , out sss3);
                    if (idx2 < 0)
                    {
                        log(pgName + " NotFound, div-tag, id=navBar");
                        return TorveNix.KjString.NG_PREFIX;
                    }

                    int idx3 = KjTcpIp.webPageFormParams.findTagByAttribute(
                                        mediumPageText, idx2
                                        , "<a", "rel", "nofollow"
                                        , TorveNix.StringUtil.cmpMode.EqualCaselessAsc
                                        , out sss3);
                    if (idx3 < 0)
                    {
                        log(pgName + " NotFound, a-tag, rel=nofollow");
                        return TorveNix.KjString.NG_PREFIX;
                    }
                    string url3 = sss3.getV1_nMssC("href");
                    if (string.IsNullOrEmpty(url3)) { return TorveNix.KjString.NG_PREFIX; }

                    log(pgName + " url=" + url3);
                    string result = httpGet(url3, url3, ref cookie, out acc);
                    return result;
                }

                // Negative ids, meaning the URL is not an intermediate page, end here with
                // NG_PREFIX.
                return TorveNix.KjString.NG_PREFIX;
            }
            catch (Exception ex) { return TorveNix.KjString.NGEX_PREFIX + ex.ToString(); }
        }
        #endregion

        #region imgCache_***()

        /// <summary>
        /// Writes cacheDir\&lt;write id&gt;.imgInfo: the first line is the packed record list and
        /// the second line is the tweet text. Returns the file name, or null when the file cannot
        /// be opened.
        /// </summary>
        private string imgCache_writeInfo(string wId, string urlInfo, string msg)
        {
            try
            {
                // CRLFs become spaces because imgCache_getInfo_byFname reads only up to the first
                // CRLF.
                urlInfo = urlInfo.Replace(TorveNix.KjString.CrLf, " ");
                string fname = _cacheDir + "\\" + wId + ".imgInfo";
                TorveNix.KjLog finfo = new TorveNix.KjLog(fname, true);
                // writeText_openAfresh opens the file for this write; a false return ends the
                // write with null.
                if (! finfo.writeText_openAfresh(null, true)) {return null;}
                finfo.writeText_one(urlInfo);
                finfo.writeText_one(msg);
                finfo.Close();
                return finfo.FileName;
            }
            catch { return null; }
        }

        /// <summary>
        /// Reads the record list cached for a write id. Returns null when the file is absent or
        /// cannot be read.
        /// </summary>
        private string[] imgCache_getInfo(string wId)
        {
            try
            {
                string fname = _cacheDir + "\\" + wId + ".imgInfo";
                return imgCache_getInfo_byFname(fname);
            }
            catch { return null; }
        }
        /// <summary>
        /// Reads one .imgInfo file and unpacks its first line into records.
        /// </summary>
        private string[] imgCache_getInfo_byFname(string fname)
        {
            try
            {
                if (! TorveNix.KjFile.Exists(fname, false)) { return null; }
                TorveNix.KjLog plog = new TorveNix.KjLog(fname, true);
                string encType = null;
                string nlSep = null;
                int sts = -1;
                // readFileContents fills its first ref argument with the file text, which is then
                // treated as the content.
                plog.readFileContents(ref encType, ref nlSep, ref sts);

                // The text up to the first CRLF is the packed record line written by
                // imgCache_writeInfo.
                TorveNix.KjString rest = new TorveNix.KjString(encType);
                if (rest.Divide(TorveNix.KjString.CrLf))
                {
                    rest.useFormer();
                }
                return TorveNix.KjString.yinyangUnpack(rest.String);
            }
            catch { return null; }
        }

        #region END imgCache_init()
        /// <summary>
        /// Runs once when the polling thread starts. It lists the .imgInfo files under the cache
        /// directory, passing get_fileList a three-day span in seconds (3 × 24 × 3600), and deletes
        /// each listed info file.
        /// </summary>
        private void imgCache_init()
        {
            string pgName = "[imgCache_init]";
            try
            {
                if (twGirlsForm.DebugNow) { log(pgName + TorveNix.KjString.str_Enter); }

                string fn;
                // No files, or no directory, ends the cleanup at once.
                TorveNix.StringUtil fList = TorveNix.KjDir.get_fileList(_cacheDir, "*.imgInfo"
                                                , 3 * 24 * 3600);
                if (fList == null || fList.Length < 1) { return; }

                // getTop(true) takes the names one by one from the list until it returns null.
                while (true)
                {
                    fn = fList.getTop(true);
                    if (fn == null) { break; }
                    if (twGirlsForm.DebugNow) { log(pgName + " deleting " + fn + " ..."); }
                    string[] infx = imgCache_getInfo_byFname(fn);
                    if (infx != null)
                    {
                        for (int i1 = 0 ; i1 < infx.Length ; i1 ++)
                        {
                            if (string.IsNullOrEmpty(infx[i1])) { continue; }
                            if (! infx[i1].StartsWith("img", StringComparison.Ordinal)) { continue; }
                            string[] rec = TorveNix.KjString.yinyangUnpack(infx[i1]);
                            TorveNix.KjFile.Delete(rec[3]);
                        }
                    }
                    TorveNix.KjFile.Delete(fn);
                }

                if (twGirlsForm.DebugNow) { log(pgName + TorveNix.KjString.str_End); }
            }
            catch (Exception ex) { eLog(pgName + ex.ToString()); }
        }
        #endregion

        /// <summary>
        /// Names the cache file from the final URL and the reply's content type. Any exception,
        /// such as a null acc, gives null.
        /// </summary>
        private string imgCache_getImgFilename(KjTcpIp.HttpAccess acc)
        {
            try { return imgCache_getImgFilename(acc.URL, acc.get_replyContentType(null)); }
            catch { return null; }
        }

        /// <summary>
        /// Looks for an image that was already downloaded. It tries the hash-based name with each
        /// entry of KjImageView.SupportList appended, because the extension is known only after
        /// download, and returns the first file that exists.
        /// </summary>
        private string imgCache_Exists(string img_url)
        {
            string pgName = "[imgCache_Exists]";
            try
            {
                if (twGirlsForm.DebugNow) { log(pgName + TorveNix.KjString.str_Enter
                                                + ", " + img_url); }

                string fname0 = _cacheDir + "\\" + imgCache_getImgFilenameMid(img_url);
                if (twGirlsForm.DebugNow) { log(pgName + " fname0=" + fname0); }

                // The search order follows SupportList, so if two extensions exist for one URL,
                // the earlier list entry wins.
                for (int i1 = 0 ; i1 < KjFormClassNs.KjImageView.SupportList.Length ; i1 ++)
                {
                    string fname_th = fname0 + KjFormClassNs.KjImageView.SupportList[i1];
                    if (TorveNix.KjFile.Exists(fname_th, false))
                    {
                        if (twGirlsForm.DebugNow) { log(pgName + " found, fname=" + fname_th); }
                        return fname_th;
                    }
                }
                if (twGirlsForm.DebugNow) { log(pgName + TorveNix.KjString.str_End + " (NotFound)"); }
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds the cache key. If the URL holds '?', a query directly after a supported extension
        /// is removed, so "…/a" + ext + "?v=1" and "…/a" + ext + "?v=2" share one key. get_MD5hash
        /// then turns the URL into the file-name stem.
        /// </summary>
        private string imgCache_getImgFilenameMid(string img_url)
        {
            string pgName = "[imgCache_getImgFilenameMid]";
            try
            {
                // The outer while runs once as an if. Each inner while also runs at most once, but
                // the for loop goes on to check the other extensions.
                while (img_url.IndexOf('?') >= 0)
                {
                    for (int iE = 0 ; iE < KjFormClassNs.KjImageView.SupportList.Length ; iE ++)
                    {
                        while (img_url.IndexOf(
                                KjFormClassNs.KjImageView.SupportList[iE] + "?"
                                    , StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            TorveNix.KjString rest = new TorveNix.KjString(img_url);
                            if (! rest.Divide_igC(KjFormClassNs.KjImageView.SupportList[iE] + "?", null))
                            {
                                break;
                            }
                            // Everything from the '?' on is removed, and the extension is put
                            // back.
                            img_url = rest.DivFormer + KjFormClassNs.KjImageView.SupportList[iE];
                            break;
                        }
                    }
                    break;
                }
                if (string.IsNullOrEmpty(img_url)) { return null; }

                // fname carries "X2" into get_MD5hash by reference and receives the hash string
                // back.
                string fname = "X2";
                TorveNix.EncDec.get_MD5hash(img_url, (string)null, ref fname);
                if (twGirlsForm.DebugNow) { log(pgName + " img_url=" + img_url + " md5=" + fname); }
                return fname;
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds the cache path from the hash stem and an extension derived from the content type.
        /// A supported extension is returned at once. Other types give null unless they are
        /// octet-stream, x-www-form-urlencoded or text/plain; in those cases the URL's own
        /// extension may be used.
        /// </summary>
        private string imgCache_getImgFilename(string img_url, string cType)
        {
            string pgName = "[imgCache_getImgFilename]";
            try
            {
                if (twGirlsForm.DebugNow) {
                    pgName = pgName + "[" + cType + "]";    
                    log(pgName + TorveNix.KjString.str_Enter + ", " + img_url);}
                // An empty content type is treated as application/octet-stream, so untyped replies
                // can still be stored.
                if (TorveNix.KjString.isNOZLS(cType)) {cType = "application/octet-stream";}

                // MailAnalyze.get_fileExtension maps the MIME type to the extension used for the
                // file name.
                string fname = _cacheDir + "\\"
                                + imgCache_getImgFilenameMid(img_url)
                                + "." + KjTcpIp.MailAnalyze.get_fileExtension(cType);
                if (twGirlsForm.DebugNow) {log(pgName + " fname_bin=" + fname);}

                // A supported extension from the content type makes the name final.
                if (KjFormClassNs.KjImageView.isSupportedExtension(fname))
                {
                    if (twGirlsForm.DebugNow) { log(pgName + TorveNix.KjString.str_End
                                                + " (" + fname + ")"); }
                    return fname;
                }

                // Any other declared type, such as text/html, marks the reply as not an image.
                if (! cType.EndsWith("/octet-stream", StringComparison.Ordinal)
                    && ! cType.EndsWith("/x-www-form-urlencoded", StringComparison.Ordinal)
                    && ! cType.Equals("text/plain", StringComparison.Ordinal))
                {
                    log(pgName + TorveNix.KjString.str_End + " (Bad cType, " + cType + ")");
                    return null;
                }
                while (img_url.IndexOf('?') >= 11)
                {
                    TorveNix.KjString rest = new TorveNix.KjString(img_url);
                    if (! rest.useFormer('?')) {break;}
                    if (! KjFormClassNs.KjImageView.isSupportedExtension(rest.String)) {break;}
                    if (! rest.DivideRev(".")) {break;}
                    rest.useLatter();
                    fname = _cacheDir + "\\"
                                + imgCache_getImgFilenameMid(img_url)
                                + "." + rest.String;
                    if (twGirlsForm.DebugNow) { log(pgName + TorveNix.KjString.str_End + " (" + fname + ")"); }
                    return fname;
                }
                if (twGirlsForm.DebugNow) { log(pgName + TorveNix.KjString.str_End + " (" + fname + ")"); }
                return fname;
            }
            catch (Exception ex) { eLog(pgName + ex.ToString()); return null; }
        }
        #endregion


        #region dlg_showPicBox() and isSelected()
        /// <summary>
        /// True only when a tab is selected, that tab has a selected tweet, and that tweet's write
        /// id (infx[1]) equals writeId exactly. Runs are checked before and after their work, so
        /// results for a tweet the user has left are dropped.
        /// </summary>
        private bool isSelected(string writeId)
        {
            string pgName = "[isSelected]";
            try
            {
                if (twGirlsForm.DebugNow) { pgName = pgName + "[" + writeId + "]"; }
                // A negative page id means no tab is selected.
                int pageId = _f1.TwTabManager.get_pageId_selectedTab();
                if (pageId < 0)
                {
                    if (twGirlsForm.DebugNow) { log(pgName + " false (pageId="
                                                    + pageId + ")"); }
                    return false;
                }
                // The tab's selected-tweet info; index 1 holds its write id.
                string[] infx = _f1.TwTabManager.get_TwInfoSelected(pageId);
                if (infx == null)
                {
                    if (twGirlsForm.DebugNow) { log(pgName + " false (TwInfo null for pageId="
                                                    + pageId + ")"); }
                    return false;
                }
                else if (! infx[1].Equals(writeId, StringComparison.Ordinal))
                {
                    if (twGirlsForm.DebugNow) { log(pgName + " false (Latest writeId="
                                                    + infx[1] + ")"); }
                    return false;
                }
                if (twGirlsForm.DebugNow) { log(pgName + " true"); }
                return true;
            }
            catch (Exception ex) { eLog(pgName + ex.ToString()); return false; }
        }

        /// <summary>
        /// Returns the cache file of the first "img" record if it still exists on disk, otherwise
        /// null. A deleted file therefore hides the preview instead of failing the draw.
        /// </summary>
        private string imgCache_get1stImageFile(string[] infx)
        {
            string pgName = "[imgCache_get1stImageFile]";
            try
            {
                string fimg_url = null;
                for (int i1 = 0 ; i1 < infx.Length ; i1 ++)
                {
                    // Records are packed strings whose first field is the kind, so the prefix test
                    // finds "img" records without unpacking every record.
                    if (infx[i1].StartsWith("img", StringComparison.Ordinal))
                    {
                        if (twGirlsForm.DebugNow) { log(pgName + " Got, " + infx[i1]); }
                        string[] str = TorveNix.KjString.yinyangUnpack(infx[i1]);
                        fimg_url = str[3];
                        break;
                    }
                }
                if (string.IsNullOrEmpty(fimg_url))
                {
                    if (twGirlsForm.DebugNow) { log(pgName + " NotFound"); }
                    return null;
                }
                // Index 3 of an "img" record is the cache file; it must still exist.
                if (! TorveNix.KjFile.Exists(fimg_url, true))
                {
                    if (twGirlsForm.DebugNow) { log(pgName + " NoFile, " + fimg_url); }
                    return null;
                }
                return fimg_url;
            }
            catch (Exception ex) { eLog(pgName + ex.ToString()); return null; }
        }

        /// <summary>
        /// Receives (write id, record list) through execDlg_p2. After checking the selection again,
        /// it draws the first cached image fitted to _pBox, or hides the box when there is none,
        /// and keeps _pBox_fname and _pBox_wId in step with what is shown. The first "lnk" record,
        /// if any, is then added to the tab's message text.
        /// </summary>
        private void dlg_showPicBox(object o_wId, object o_infx)
        {
            string pgName = "[dlg_showPicBox]";
            try
            {
                if (twGirlsForm.DebugNow) { log(pgName + TorveNix.KjString.str_Enter); }
                string wId = o_wId as string;
                // The selection is checked again, because the tweet may have changed since the
                // request was queued.
                if (! isSelected(wId)) {return;}
                string[] infx = o_infx as string[];
                // No records at all: the box is hidden and the remembered file and tweet are
                // cleared.
                if (infx == null)
                {
                    _pBox.Visible = false;
                    _pBox_fname = null;
                    _pBox_wId   = null;
                    return;
                }
                // Only the first image record is drawn; the others can be opened with
                // showImageViewer.
                string fimg_url = imgCache_get1stImageFile(infx);
                if (fimg_url == null)
                {
                    _pBox.Visible = false;
                    _pBox_fname = null;
                    _pBox_wId   = null;
                }
                else
                {
                    KjFormClassNs.KjGraphics aStruct = new KjFormClassNs.KjGraphics();
                    // drawPicBox_justFit draws the file scaled to fit the box and reports failure
                    // with NG_PREFIX.
                    string resultStr = aStruct.drawPicBox_justFit(fimg_url, _pBox, true, (System.Drawing.Imaging.ImageAttributes)null);
                    if (twGirlsForm.DebugNow) { log(pgName + " drawPicBox_justFit() returned "
                                                    + resultStr + ", fname=" + fimg_url); }
                    // A failed draw clears the remembered file, so showImageViewer does nothing.
                    if (resultStr.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal))
                    {
                        _pBox_fname = null;
                        _pBox_wId   = null;
                    }
                    else
                    {
                        _pBox_fname = fimg_url;
                        _pBox_wId   = wId;
                    }
                }

                // Runs whether or not an image was found, so link titles are shown for text-only
                // tweets as well.
                showUrl_byInfx(wId,infx);
                if (twGirlsForm.DebugNow) { log(pgName + TorveNix.KjString.str_End); }
            }
            catch (Exception ex) { eLog(pgName + ex.ToString()); }
        }

        /// <summary>
        /// Opens a viewer for the picture in the preview box, offset from the form's Left and Top
        /// by -10. Then it opens one viewer for every other existing "img" record of the same
        /// tweet, each shifted 6 px right and 3 px down per record index. Example: the record at
        /// index 2 opens at (Left - 10 + 12, Top - 10 + 6).
        /// </summary>
        public void showImageViewer()
        {
            string pgName = "[showImageViewer]";
            try
            {
                // No remembered file, or a file that has been removed, means nothing is opened.
                if (! TorveNix.KjFile.Exists(_pBox_fname, true)) {return;}
                KjFormClassNs.KjImageView win = new KjFormClassNs.KjImageView(_f1.Left-10,_f1.Top-10
                                    , _pBox_fname, _f1.Env
                                    , KjFormClassNs.KjImageView.OpMode.Normal, null, null);
                win.Show();

                // The tweet's records are read again from the cache, not kept in memory.
                string[] infx = imgCache_getInfo(_pBox_wId);
                if (infx == null) {return;}
                for (int i1 = 0 ; i1 < infx.Length ; i1 ++)
                {
                    if (string.IsNullOrEmpty(infx[i1])) {continue;}
                    if (! infx[i1].StartsWith("img",StringComparison.Ordinal))
                    {
                        continue;
                    }
                    string[] infxB = TorveNix.KjString.yinyangUnpack(infx[i1]);
                    string img_url = infxB[2];
                    string fname = infxB[3];
                    // The file already opened first is skipped; names are compared
                    // case-insensitively, as Windows paths are.
                    if (fname.Equals(_pBox_fname, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (! TorveNix.KjFile.Exists(fname, false)) {continue;}
                    // The other viewers receive the source URL as an extra argument, unlike the
                    // first viewer.
                    KjFormClassNs.KjImageView win2 = new KjFormClassNs.KjImageView(
                                            _f1.Left-10 + i1 * 6, _f1.Top-10 + i1 * 3
                                            , fname, _f1.Env
                                            , KjFormClassNs.KjImageView.OpMode.Normal, img_url, null);
                    win2.Show();
                }
            }
            catch (Exception ex) { eLog(pgName + ex.ToString());
                if (twGirlsForm.DebugNow) {_f1.showUserMessage_direct("!" + pgName + ex.ToString(), null, true);}
            }
        }
        #endregion

        /// <summary>
        /// Returns a cleaned page title, or the page URL when there is no title or it is empty.
        /// Returns "NO TITLE" if an exception is thrown.
        /// </summary>
        private string getPageTitle(KjTcpIp.HttpAccess acc)
        {
            try
            {
                TorveNix.KjString rest = new TorveNix.KjString(acc.PageTextBody);
                // Takes the text between the end of the "<title" tag and "</title>" (both
                // case-insensitive), so attributes on the title tag are skipped.
                if (rest.Divide_igC("<title", null))
                {
                    rest.useLatter();
                    // useLatter('>') skips the rest of the opening tag.
                    rest.useLatter('>');
                    if (rest.Divide_igC("</title>", null))
                    {
                        rest.useFormer();
                        // An empty or whitespace-only title falls back to the page URL.
                        rest.Trim(null, TorveNix.KjString.SpCrLfLrmChars);
                        if (rest.NOZLS) {return acc.URL;}
                        // Tabs and ideographic spaces become spaces.
                        rest.ReplaceEach("\t\u3000", "  ");
                        // Double spaces are collapsed until none are left.
                        while (rest.indexOf("  ") >= 0)
                        {
                            rest.Replace("  ", " ");
                        }
                        // Entities are decoded by two helpers in turn, then line breaks are
                        // removed so the title fits on one line.
                        string str = KjTcpIp.HttpAccess.convHtmlmetaToString(rest.String);
                        str = KjTcpIp.webPageFormParams.convFromHtmlMetaToChar(str);
                        str = str.Replace("\r", "");
                        str = str.Replace("\n", "");
                        if (twGirlsForm.DebugNow) { log("[get_pageTitle] "
                                                        + rest.String + " → " + str); }

                        // Known site prefixes are removed. Example: "YouTube - cat video" becomes
                        // " cat video" and, after the trim below, "cat video".
                        for (int i1 = 0 ; i1 < pageTitleTrim.Length ; i1 ++)
                        {
                            if (str.StartsWith(pageTitleTrim[i1],
                                                    StringComparison.OrdinalIgnoreCase))
                            {
                                str = str.Substring(pageTitleTrim[i1].Length);
                            }
                        }

                        // A title that becomes empty after stripping and trimming falls back to
                        // the URL.
                        str = str.Trim(TorveNix.KjString.SpCrLfChars);
                        if (! string.IsNullOrEmpty(str)) {return str;}
                    }
                }
                // No title tag: the URL is returned.
                return acc.URL;
            }
            catch { return "NO TITLE"; }
        }


        /// <summary>
        /// Fetches url through the proxy, sending and collecting cookies and following up to 16
        /// redirects. Returns OK_PREFIX plus the final URL, or an NG-prefixed message. acc holds
        /// the last HttpAccess, with the page text and received bytes that callers parse or save.
        /// </summary>
        private string httpGet(string url, string ref_url, ref TorveNix.TripleStr cookie
                                    , out KjTcpIp.HttpAccess acc)
        {
            acc = null;
            string pgName = "[httpGet]";
            try
            {
                if (twGirlsForm.DebugNow) { log(pgName + TorveNix.KjString.str_Enter
                                    + " Getting " + url + " Now..."); }
                string httpUrl = url;
                string result;

                if (httpUrl.IndexOf("://t.co/", StringComparison.OrdinalIgnoreCase) > 0)
                {
                    // getLength_convertableToASCII gives the length of the leading part that can
                    // be converted to ASCII.
                    int iPosA = TorveNix.EncDec.getLength_convertableToASCII(httpUrl);
                    if (iPosA != httpUrl.Length) {httpUrl = httpUrl.Substring(0,iPosA);}
                
                    TorveNix.KjString kjS = new TorveNix.KjString(httpUrl);
                    // substringUntil with an empty fallback returns the text up to the first
                    // listed character.
                    httpUrl = kjS.substringUntil(0, "()<>[]{}!?$%&@;,^*+#\\\"'\t ", string.Empty);
                }

                string ref_str = ref_url;
                if (string.IsNullOrEmpty(ref_str)
                    && KjFormClassNs.KjImageView.isSupportedExtension(httpUrl))
                {
                    ref_str = httpUrl + ".html";
                }

                // Each pass of the 16-pass loop fetches httpUrl once, with up to 5 tries, and
                // follows one redirect. isRelocated(3) returns null when there is no redirect,
                // which ends the loop, or the next URL. After 16 passes the last URL is returned
                // as final.
                int iRelo = 3;
                for (int i1 = 0 ; i1 < 16 ; i1 ++)
                {
                    // A redirect to an empty location ends the call as a failure.
                    if (TorveNix.KjString.isNOZLS(httpUrl))
                    {
                        result =  TorveNix.KjString.NG_PREFIX + " httpUrl is NOZLS";
                        return result;
                    }
                    // A new HttpAccess is built on every pass, with the client's web user agent,
                    // the referer and the work directory.
                    acc = new KjTcpIp.HttpAccess(oAuthTwit.oAuthTwitter.web_UserAgent
                                                , httpUrl, ref_str, false, _f1.Env.WorkDir);
                    if (twGirlsForm.DebugNow) { acc.log = _log; }
                    string httpServer;
                    int httpPort;
                    bool proxyAbsoluteUrl;
                    // The proxy server and port are chosen per URL; proxyAbsoluteUrl tells
                    // getWebPage whether to send the absolute URL.
                    _f1.PROXY.getServer(httpUrl, out httpServer, out httpPort, out proxyAbsoluteUrl);
                    if (! acc.init_getHeader(httpServer, httpPort, _f1.PROXY.AbsoluteURI, true))
                    {
                        result = TorveNix.KjString.NG_PREFIX + " init_getHeader() returned false";
                        return result;
                    }
                    // Cookies from earlier passes, and from earlier calls that used the same
                    // TripleStr, are sent. receivedCookies below adds the reply's cookies, so a
                    // redirect chain keeps its session.
                    acc.setCookie(cookie, httpUrl);

                    // Only ResultCode_getWebPage 5 is retried, 200 ms apart and up to 5 tries. Any
                    // other failure stops at once.
                    for (int iTry = 0 ; iTry < 5 ; iTry ++)
                    {
                        if (acc.getWebPage(
                                        60
                                        , 0
                                        , proxyAbsoluteUrl
                                        ))
                        {
                            break;
                        }

                        result = "[try:" + iTry + "] ? getWebPage() returned false, Code="
                                + acc.ResultCode_getWebPage + " httpUrl=" + httpUrl;
                        eLog(pgName + result);

                        if (twGirlsForm.DebugNow)
                        {
                            _f1.showUserMessage_cft("[DEBUG]" + pgName + result, pgName + result, true);
                        }

                        bool tryAgain = false;
                        // Result code 5 is the only code treated as worth another try.
                        if (acc.ResultCode_getWebPage == 5) { tryAgain = true; }
                        if (! tryAgain) {break;}
                        System.Threading.Thread.Sleep(200);
                    }

                    // Success is code 1, checked after the tries. Anything else returns an NG
                    // result naming the code and the URL.
                    if (acc.ResultCode_getWebPage != 1)
                    {
                        result = TorveNix.KjString.NG_PREFIX + " getWebPage() returned false, Code="
                                + acc.ResultCode_getWebPage + " httpUrl=" + httpUrl;
                        _f1.showUserMessage_cft(null, result, true);
                        eLog(pgName + result);

                        return result;
                    }

                    // Cookies from the reply are merged into the caller's TripleStr.
                    acc.receivedCookies(ref cookie);

                    // isRelocated is called with 3 and returns null, a next URL, or an empty
                    // string.
                    string result2 = acc.isRelocated(iRelo);
                    // No redirect: httpUrl is the final URL.
                    if (result2 == null) { break; }
                    // An empty string keeps httpUrl, which is then fetched again in the next pass.
                    if (result2.Length > 0)
                    {
                        httpUrl = result2;
                    }

                    // Applies only to redirects into a host containing ".amazon.".
                    if (httpUrl.IndexOf(".amazon.", StringComparison.OrdinalIgnoreCase) > 0)
                    {
                        // &tag=...-22 を &tag=xdummy-22 に置き換え
                        if (httpUrl.IndexOf("&tag=", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            // Both "&tag=" and "-22" must be present in this order; otherwise the
                            // URL is left unchanged. Example: "...&tag=abc-22&x=1" becomes
                            // "...&tag=xdummy-22&x=1".
                            TorveNix.KjString kjS = new TorveNix.KjString(httpUrl);
                            if (kjS.Divide_igC("&tag=",string.Empty))
                            {
                                string fp = kjS.DivFormer;
                                kjS.useLatter();
                                if (kjS.Divide_igC("-22", string.Empty))
                                {
                                    kjS.useLatter();
                                    httpUrl = fp + "&tag=xdummy-22" + kjS.String;
                                }
                            }
                        }
                    }

                    log(pgName + "[" + i1 + "] TryLoop. httpUrl=" + httpUrl);
                }

                log(pgName + TorveNix.KjString.str_End);
                // Callers strip OK_PREFIX to learn where the redirects ended.
                return TorveNix.KjString.OK_PREFIX + httpUrl;
            }
            catch (Exception ex) {
                eLog(pgName + ex.ToString());
                return TorveNix.KjString.NGEX_PREFIX + ex.ToString();
            }
        }

        #region get_pic_thread() showUrl_byInfx() showUrl()
        /// <summary>
        /// Body of the background thread: it cleans the cache once, then calls get_pic every 50 ms.
        /// get_pic catches its own exceptions, so one failing poll does not end the loop.
        /// </summary>
        private void get_pic_thread()
        {
            string pgName = "[get_pic_thread]";

            try
            {
                log(pgName + TorveNix.KjString.str_Enter);
                // The cleanup runs on this thread, so the constructor does not wait for file
                // deletion.
                imgCache_init();
                while (get_pic_thread_active)
                {
                    get_pic();
                    // The 50 ms pause limits how often the order fields are locked and sets the
                    // delay between set_order and a launch.
                    System.Threading.Thread.Sleep(50);
                }
                log(pgName + TorveNix.KjString.str_End);
            }
            catch (Exception ex) { eLog(pgName + ex.ToString()); }
        }

        /// <summary>
        /// Shows only the first "lnk" record, unpacked as [kind, token, resolved URL, title] and
        /// passed to showUrl as source URL, original URL and title for the selected tab.
        /// </summary>
        private void showUrl_byInfx(string wId, string[] infx)
        {
            try
            {
                for (int i1 = 0 ; i1 < infx.Length ; i1 ++)
                {
                    // Records of any other kind are skipped without unpacking.
                    if (! infx[i1].StartsWith("lnk", StringComparison.Ordinal)) {continue;}
                    string[] str = TorveNix.KjString.yinyangUnpack(infx[i1]);
                    // pageId -1 makes showUrl use the selected tab.
                    showUrl(-1, wId, str[1], str[2], str[3]);
                    break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Adds a text block to the selected tweet's message text and sets the tab's link. pageId
        /// below 1 means the selected tab. The text is added only if that tab still shows tweet wId
        /// when checked under the page's lock.
        /// </summary>
        private void showUrl(int pageId, string wId
                                , string src_url, string org_url, string title)
        {
            string pgName = "[showUrl]";
            try
            {
                log(pgName + " pageId=" + pageId + " wId=" + wId
                     + " src_url=" + src_url + " org_url=" + org_url + " title=" + title);
                // Both 0 and negative ids mean the selected tab, and no selected tab means nothing
                // is shown.
                if (pageId < 1)
                {
                    pageId = _f1.TwTabManager.get_pageId_selectedTab();
                    if (pageId < 0) {return;}
                }

                // Each page has its own lock object from the tab manager; without one nothing is
                // added.
                object locker = _f1.TwTabManager.getLocker(pageId);
                if (locker == null) { log(pgName + " page_locker null"); return; }

                // An empty title falls back to org_url, then to src_url.
                if (string.IsNullOrEmpty(title))
                {
                    if (string.IsNullOrEmpty(org_url)) { title = src_url; }
                    else {title = org_url;}
                }

                // The check and the update run under the same lock, so the tweet cannot change
                // between them.
                lock (locker) 
                {
                    string[] infx = _f1.TwTabManager.get_TwInfoSelected(pageId);
                    if (infx == null) { return; }
                    // Another tweet is selected, so the text is not added.
                    if (! infx[1].Equals(wId, StringComparison.Ordinal))
                    {
                        log(pgName + " writeId unmatch, vals[1]=" + infx[1]);
                        return;
                    }

                    // The block starts with a blank line and shows one URL when only one is given
                    // or both are equal (ignoring case); otherwise it shows source → original.
                    string appStr = null;
                    if (string.IsNullOrEmpty(src_url))
                    {
                        appStr = TorveNix.KjString.CrLf + TorveNix.KjString.CrLf
                                    + org_url + TorveNix.KjString.CrLf
                                    + "Title:" + title;
                    }
                    else if (string.IsNullOrEmpty(org_url))
                    {
                        appStr = TorveNix.KjString.CrLf + TorveNix.KjString.CrLf
                                    + src_url + TorveNix.KjString.CrLf
                                    + "Title:" + title;
                    }
                    else if (src_url.Equals(org_url, StringComparison.OrdinalIgnoreCase))
                    {
                        appStr = TorveNix.KjString.CrLf + TorveNix.KjString.CrLf
                                    + src_url + TorveNix.KjString.CrLf
                                    + "Title:" + title;
                    }
                    else
                    {
                        appStr = TorveNix.KjString.CrLf + TorveNix.KjString.CrLf
                                    + src_url + TorveNix.KjString.CrLf
                                    + "→ " + org_url + TorveNix.KjString.CrLf
                                    + "Title:" + title;
                    }
                    // SpCrLfChars is passed along with the text to set_grBox1_messageTextAppend.
                    _f1.TwTabManager.set_grBox1_messageTextAppend(pageId, appStr
                                            , TorveNix.KjString.SpCrLfChars);

                    // The tab's link is set to the original URL, with the title as its label.
                    _f1.TwTabManager.set_UrlLink(pageId, org_url, title);
                }
            }
            catch (Exception ex) { eLog(pgName + ex.ToString()); }
        }
        #endregion
    }
}
