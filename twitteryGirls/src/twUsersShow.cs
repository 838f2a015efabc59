/*
 * Fetches one user's profile XML once, with retries, and serves each field through a lazily cached
 * property. When the online lookup is switched off or fails, the count and creation-date getters
 * fall back to sending a direct message from the matching own account and reading the sender block
 * of the reply. Derived figures (follower-to-friend ratio, account age in days, posts per day, an
 * addiction index and a rank label) are built on those properties, so reading any of them may
 * trigger the network fetch. Icon helpers rewrite the image URL's size suffix and download the
 * image into a local icon cache, trying larger sizes first. Two report methods scan
 * binary-serialized follower and following tables in the cache directory for this user's name.
 */
using System;
using System.Text;
using System.Runtime;
using System.Collections;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
//
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
//
using TorveNix;
using KjTcpIp;

namespace twitteryGirls
{
    /// <summary>
    /// Twitterユーザーの情報照会を行うため要求発行されるもの
    /// </summary>
    public class twUsersShow
    {
        /// <summary>
        /// Owning form; it supplies the log, the work and icon directories, proxy settings, the
        /// account list, the cache directory for follower tables and the time zone used for
        /// creation dates.
        /// </summary>
        private twGirlsForm _f1;
        /// <summary>
        /// Target screen name after trimming in the constructor; it is inserted into the lookup
        /// URL, used as the DM recipient and used as the key searched in the cached tables.
        /// </summary>
        private string _scr_name;
        /// <summary>
        /// Raw profile XML; null or empty means not fetched. Only get_onlineXml assigns it, so
        /// after a DM-based lookup it stays empty and every getter that needs it returns its empty
        /// default.
        /// </summary>
        private string _xml;
        /// <summary>
        /// Value of the X-RateLimit-Remaining header from the most recent request, cleared before
        /// each one; set_xml stops retrying when it reads "0".
        /// </summary>
        private string _api_rateLimitRemaining = null;
        private DbgLog _log;
        /// <summary>
        /// Once a 403 reply is seen this stays true for the life of the instance, and get_onlineXml
        /// then returns false without touching the network.
        /// </summary>
        private bool is403Forbidden = false;
        /// <summary>
        /// When true, set_xml refuses to go online, so the counts and creation date come from
        /// getInfoByDM. Description and name are then available only if one of those getters has
        /// already run the DM lookup, and the other text getters return empty strings.
        /// </summary>
        public bool GetInfoByDMSend = false;

        /// <summary>
        /// APIの自重情報
        /// </summary>
        public string Api_RateLimitRemaining { get { return _api_rateLimitRemaining; } }

        public DbgLog Log { get { return _log; } }

        /// <summary>
        /// Both log helpers do nothing when the form supplied no log; the prefix tags each line
        /// with this class, and eLog adds the [!] marker for failures.
        /// </summary>
        private void log(string mess)
        {
            //
            if (_log == null) return;
            _log.wLog("[twUsersShow]" + mess);
        }
        private void eLog(string str)
        {
            //
            if (_log == null) return;
            _log.wLog("[!][twUsersShow]" + str);
        }


        /// <summary>
        /// CurrentMessageと区別して誰でも読出し可
        /// </summary>
        public twUsersShow(twGirlsForm f1, string scr_name)
        {
            _f1 = f1;
            _log = f1.Log;

            //
            if (scr_name == null) scr_name = "";
            // Strips spaces, tabs, ideographic spaces (U+3000), '@', ':' and '#' from both ends
            // only, so "@name:" becomes "name" while the same characters inside the name are kept.
            this._scr_name = scr_name.Trim(new char[] { ' ', '\t', '\u3000', '@', ':', '#' });
        }

        //

        private string httpGet(out HttpAccess acc)
        {
            // Follows the profile request through redirects and returns only a status string:
            // OK_PREFIX on completion or NG_PREFIX plus a reason. The reply body and headers stay
            // in acc, which the caller reads; acc may be null when the URL check fails before any
            // request object exists.
            string eLogHeader = "[httpGet][" + _scr_name + "]";
            //
            acc = null;

            try
            {

                // 戻り値はXML（直かテキスト）

                //
                if (twGirlsForm.DebugNow) log(eLogHeader + KjString.str_Enter + " Getting " +
                    _scr_name + " Now...");

                // The user lookup needs no OAuth signing; the name goes straight into the path, so
                // "name" gives .../users/show/name.xml.
                string httpUrl = "http://api.twitter.com/1/users/show/" + _scr_name + ".xml";

                // user_infoのAuth不要

                // 本来のリモート webサーバと接続
                TripleStr cookies = new TripleStr(0);

                //
                int isRelocated = 3;

                //
                int tryLoop;
                // Up to 16 passes, one per redirect hop; each pass builds a fresh HttpAccess but
                // carries cookies forward through the shared TripleStr.
                for (tryLoop = 0; tryLoop < 16; tryLoop++)
                {

                String pageContent;

                // uriの妥当性をチェック
                if (KjString.isNOZLS(httpUrl))
                {
                    return KjString.NG_PREFIX + " httpUrl is NOZLS";
                }


                /* アップロードも取り敢えず共通で */
                acc = null;
                // A new connection object per pass, aimed at the current httpUrl, which a redirect
                // may have replaced; no referer is sent for this request.
                acc = new HttpAccess(
                      oAuthTwit.oAuthTwitter.web_UserAgent,
                     // 20091003 Changed:normal tweet can be done without refer.
                      httpUrl,
                      null,     // api.twitter
                      false, // with proxy    // pUseSSLkYesNo
                      _f1.Env.WorkDir
                      );

                if (twGirlsForm.DebugNow) acc.log = _log;
                acc.Header_AcceptLang = oAuthTwit.oAuthTwitter.web_AcceLang;
                acc.Header_AcceptChar = "Shift_JIS,utf-8;q=0.7,*;q=0.7";
                acc.Header_NoCache = false;
                acc.minimumWaitMsec = 30000;

                //
string proxyAddr;
int proxyPort;
bool useSslk;
// Proxy host, port and the SSL flag are resolved for this exact URL on every pass, so a redirect
// to another host or scheme gets its own proxy decision; useSslk is passed on to getWebPage.
_f1.PROXY.getServer(httpUrl, out proxyAddr, out proxyPort, out useSslk);


                // 具体的に通信開始 （リモートサーバにTCP/IP接続を行う）
                //
                // 接続を試みなかったり、接続がタイムアウトした場合falseを返す
                if (!acc.init_getHeader(proxyAddr, proxyPort,
                    _f1.PROXY.AbsoluteURI,  // pUseProxyYesNo,
                    true // ※ true: isResponseChk
                    )) {
                    // A connection that was not attempted or timed out ends the whole lookup; the
                    // hop is not retried on this path.
                    return KjString.NG_PREFIX + " init_getHeader() returned false";
                }

                // Cookieを設定
                acc.setCookie(cookies, httpUrl);

                // 与えられた行内容に従って、HTTPのヘッダ、ボディを送り、ステータスコード、ボディを受信する。
                //      追跡応答行は無視される。
                if (acc.getWebPage(
                      60,
                      256,
                      useSslk   //pUseSSLkYesNo
                      ) == false)
                {
                    //
                    pageContent = " ? getWebPage(), httpUrl=" + httpUrl;
                    eLog(eLogHeader + pageContent);
                    // The NG text includes the URL that failed, which get_onlineXml then logs.
                    return KjString.NG_PREFIX + pageContent;
                }


                //
                acc.receivedCookies(ref cookies);

                    // Check 302 Move (HttpOnly対応しない代わりに本GETだけ出来る)
                    pageContent = acc.isRelocated(isRelocated);
                    // isRelocated with the flag value 3 yields null when there is nothing to
                    // follow, which ends the loop with acc holding the final reply.
                    if (pageContent == null)
                    {
                        break;
                    }

                    //
                    if (pageContent.Length > 0)
                    {
                        // A non-empty result is the next URL; an empty string leaves httpUrl
                        // unchanged, so the next pass requests the same address again.
                        httpUrl = pageContent;
                    }

                    //
                    if (twGirlsForm.DebugNow)
                        log(eLogHeader + "[" + tryLoop + "] TryLoop. httpUrl=" + httpUrl);
                }


                //
                if (twGirlsForm.DebugNow) log(eLogHeader + KjString.str_End);
                // Also reached when all 16 passes redirected; acc then holds the last reply, which
                // get_onlineXml puts through the same status and body checks as any other.
                return KjString.OK_PREFIX;

            }
            catch (Exception ex)
            {
                // Exceptions are turned into NG text; acc may still point at a partly used
                // request, so callers must test the prefix before using acc.
                eLog(eLogHeader + ex.ToString());
                return KjString.NG_PREFIX + ex.ToString();
            }
        }

        /// <summary>
        /// XMLファイルを半自動で作る
        /// </summary>
        private MonitoredInt get_onlineXml_Locker = new MonitoredInt(0);
        /// <summary>
        /// Fetches the profile once into _xml and returns whether _xml is usable.
        /// get_onlineXml_Locker is taken with setAifB_waiting(1, 0, 30000, 50, true), and the
        /// failure and cached returns below set its Value back to 0; a new failure exit needs the
        /// same reset. A reply is accepted only if it is not a 400 or 403, is non-empty and
        /// contains "&lt;user&gt;".
        /// </summary>
        private bool get_onlineXml(bool clear)
        {
            string eLogHeader = "[get_onlineXml][" + _scr_name + "]";
            try
            {
                //
                if (twGirlsForm.DebugNow) log(eLogHeader + KjString.str_Enter);

                //
                if (is403Forbidden)
                {
                    // The sticky 403 check runs before the locker, so a forbidden user costs no
                    // wait and no request.
                    eLog(eLogHeader + KjString.str_End + " (false, 403 Forbidden)");
                    return false;
                }

                //
                get_onlineXml_Locker.setAifB_waiting(1, 0, 30000, 50, true);

                //
                if (clear)
                {
                    // Every caller shown passes false, so a cached _xml is normally reused rather
                    // than refetched.
                    _xml = null;
                }

                if (_xml != null)
                {
                    //
                    get_onlineXml_Locker.Value = 0;

                    //
                    if (twGirlsForm.DebugNow) log(eLogHeader + KjString.str_End + " (true, Found)");
                    return true;
                }



                //

                _api_rateLimitRemaining = null;

                // _api_rateLimitRemaining was cleared just above, so a request that fails before
                // headers arrive leaves it null and set_xml keeps retrying instead of acting on a
                // stale "0".
                HttpAccess acc;

                // 帰ってきたデータをそのまま保存
                String pageContent = httpGet(out acc);

                //
                if (twGirlsForm.DebugNow) log(eLogHeader + " httpGet() returned " + pageContent);

                // ヒットなし
                if (pageContent.StartsWith(KjString.NG_PREFIX))
                {
                    // httpGet's NG text means no usable reply at all; it is logged and the attempt
                    // counts as a miss for set_xml's retry loop.
                    get_onlineXml_Locker.Value = 0;
                    eLog(eLogHeader + KjString.str_End + " (false, " + pageContent + ")");
                    return false;
                }

                //
                if (acc == null)
                {
                    get_onlineXml_Locker.Value = 0;
                    eLog(eLogHeader + KjString.str_End + " (false, acc null)");
                    return false;
                }


                // 解析

                _api_rateLimitRemaining
                    = acc.getHeaderLine("X-RateLimit-Remaining", "");
                // Whatever the header lookup returns is shown to the user after every completed
                // request, including an empty value when the header is absent.
                _f1.showUserMessage_cft(null, "Requesting IP's API Status: RateLimit Remaining="
                    + _api_rateLimitRemaining, true);


                // 拒否された

                while (acc.ResultCode.Value == 400 /* 不正な要求 */)
                {
                    //
                    get_onlineXml_Locker.Value = 0;

                    //
                    eLog(eLogHeader + KjString.str_End + " (API制限超過, etc)");

                    //
                    string st64 = acc.getHeaderLine("X-RateLimit-Reset", null);
                    // The while blocks here run at most once, because every path in them returns
                    // or breaks. X-RateLimit-Reset is compared with KjTime.UTC() and the
                    // difference is treated as seconds: a reset 600 ahead gives 600 / 60 = 10
                    // minutes in the message, and a reset already passed shows 0.
                    while (st64 != null)
                    {
                        //
                        long lo64 = 0L;
                        // A missing header skips this block entirely and a non-numeric one breaks
                        // out of it, so no wait message is shown; the method still returns false
                        // below.
                        if (KjString.convertToInt64(st64, ref lo64) == false) { break; }

                        //
                        long v64 = lo64 - KjTime.UTC();
                        if (v64 < 0L)
                        {
                            v64 = 0L;
                        }
                        if (v64 > 0L)
                        {
                            v64 /= 60L;
                        }

                        //
                        _f1.showUserMessage_cft(null, "IP's API RateLimit: 制限解除まで あと"
                            + v64 + "分",
                            false);
                        break;
                    }

                    // A 400 always fails this attempt; set_xml then retries unless the remaining
                    // count read above was "0".
                    return false;
                }

                // 
                
                while (acc.ResultCode.Value == 403 /* Forbidden */)
                {
                    // The flag is recorded before returning so that it short-circuits every later
                    // call on this instance, including the remaining retries in set_xml's loop.
                    is403Forbidden = true;

                    //
                    get_onlineXml_Locker.Value = 0;

                    //
                    eLog(eLogHeader + KjString.str_End + " (false, 403 Forbidden)");
                    return false;
                }


                // An empty body with a non-error status is also a miss and is retried by set_xml.
                if (acc.PageTextBody == null || acc.PageTextBody.Length < 1)
                {
                    get_onlineXml_Locker.Value = 0;

                    eLog(eLogHeader + KjString.str_End + " (false, Empty reply)");
                    return false;
                }



                // 念のためのチェック
                if (acc.PageTextBody.IndexOf("<user>") < 0)
                {
                    // The "<user>" substring test is the only content check; any body containing
                    // it is cached as-is, with no XML parsing here.
                    get_onlineXml_Locker.Value = 0;
                    eLog(eLogHeader + KjString.str_End + " (false, Bad reply)");
                    return false;
                }

                //
                _xml = acc.PageTextBody;

                //
                if (twGirlsForm.DebugNow) log(eLogHeader + KjString.str_End + " (true, Got)");
                // Success leaves _xml set, so the field getters parse from it and later set_xml
                // calls return at once.
                return true;
            }

            catch (Exception ex)
            {
                eLog(eLogHeader + ex.ToString());
                return false;
            }
        }


        /// <summary>
        /// xmlの取得先がOnlineかCacheかDMかを自動判断する
        /// </summary>
        private bool set_xml()
        {
            // Chooses where the profile comes from. Cached _xml wins; DM mode returns false so
            // callers can fall back; otherwise up to six online attempts are made 250 ms apart. A
            // false result tells the count and creation-date getters to try getInfoByDM and tells
            // the text getters to return their empty defaults.
            string eLogHeader = "[set_xml]";
            try
            {
                //
                if (twGirlsForm.DebugNow) log(eLogHeader + KjString.str_Enter);

                //
                if (KjString.isNOZLS(_xml) == false)
                {
                    if (twGirlsForm.DebugNow) log(eLogHeader + KjString.str_End + " (Already got)");
                    return true;
                }

                //
                if (GetInfoByDMSend)
                {
                    if (twGirlsForm.DebugNow) log(eLogHeader + KjString.str_End + " (DM MODE)");
                    return false;
                }

                //
                int loop;
                // Six attempts at most; for example, three failed attempts followed by a success
                // stop the loop on the fourth pass.
                for (loop = 0; loop < 6; loop++)
                {

                    //
                    if (get_onlineXml(false) == true)
                    {
                        break;
                    }

                    //
                    if (_api_rateLimitRemaining != null
                        && _api_rateLimitRemaining.Equals("0"))
                    {
                        // With a remaining count of "0", the loop gives up at once instead of
                        // spending its other attempts and sleeps.
                        eLog(eLogHeader + " API RateLimitOver");
                        return false;
                    }

                    //
                    System.Threading.Thread.Sleep(250);
                }

                //
                if (KjString.isNOZLS(_xml))
                {
                    // Reached when all six attempts failed, including when a 403 made every
                    // attempt return early.
                    eLog(eLogHeader + " _xml is NOZLS");
                    return false;
                }

                //
                if (twGirlsForm.DebugNow) log(eLogHeader + KjString.str_End + " (Newly got)");
                return true;
            }

            catch (Exception ex)
            {

                //
                eLog(eLogHeader + ex.ToString());
                return false;
            }
        }

        //

        private int _xml_friendsCount = -1;
        /// <summary>
        /// Friend count, cached once non-negative. If the profile cannot be fetched it asks
        /// getInfoByDM, which fills this field from the DM reply; -1 means neither route produced a
        /// count. -3 means the XML lacked a usable friends_count, and in that case the next read
        /// parses again.
        /// </summary>
        public int xml_FriendsCount
        {
            get
            {
                if (_xml_friendsCount >= 0) return _xml_friendsCount;

                //
                if (set_xml() == false)
                {
                    //
                    getInfoByDM(_scr_name);
                    if (_xml_friendsCount >= 0) return _xml_friendsCount;

                    //
                    return -1;
                }

                //
                KjString k1 = new KjString(_xml);
                _xml_friendsCount = k1.Xml_getInt32("friends_count", -3);

                return _xml_friendsCount;
            }
        }
        //

        private string _xml_description = null;
        /// <summary>
        /// Description decoded in two passes, first HttpAccess.convHtmlmetaToString and then
        /// webPageFormParams.convFromHtmlMetaToChar. The same pair is applied to every text field
        /// here and in getInfoByDM, so a change to one should be made to all.
        /// </summary>
        public string xml_Description
        {
            get
            {
                if (_xml_description != null) return _xml_description;

                //
                if (set_xml() == false)
                {
                    // Unlike the count getters, this one never falls back to a DM lookup; it only
                    // sees a DM-derived value when a count getter already ran getInfoByDM and
                    // cached it.
                    return "";
                }

                //
                KjString k1 = new KjString(_xml);
                _xml_description = k1.Xml_getElement_wConv("description", "");

                //
                _xml_description = HttpAccess.convHtmlmetaToString(_xml_description);
                _xml_description = webPageFormParams.convFromHtmlMetaToChar(_xml_description);

                return _xml_description;
            }
        }
        //
        private string _xml_location = null;
        /// <summary>
        /// Location has no DM fallback and no DM-side value, so it is empty whenever _xml is
        /// unavailable.
        /// </summary>
        public string xml_Location
        {
            get
            {
                if (_xml_location != null) return _xml_location;

                //
                if (set_xml() == false)
                {
                    return "";
                }

                //
                KjString k1 = new KjString(_xml);
                _xml_location = k1.Xml_getElement_wConv("location", "");

                //
                _xml_location = HttpAccess.convHtmlmetaToString(_xml_location);
                _xml_location = webPageFormParams.convFromHtmlMetaToChar(_xml_location);

                return _xml_location;
            }
        }
        //
        private string _xml_name = null;
        /// <summary>
        /// Display name, cached after the first non-null result; getInfoByDM may have filled it
        /// before this getter runs.
        /// </summary>
        public string xml_Name
        {
            get
            {
                if (_xml_name != null) return _xml_name;

                //
                if (set_xml() == false)
                {
                    return "";
                }

                //
                KjString k1 = new KjString(_xml);
                _xml_name = k1.Xml_getElement_wConv("name", "");

                //
                _xml_name = HttpAccess.convHtmlmetaToString(_xml_name);
                _xml_name = webPageFormParams.convFromHtmlMetaToChar(_xml_name);

                return _xml_name;
            }
        }
        //
        private string _xml_screenName = null;
        /// <summary>
        /// Screen name as reported by the profile, extracted through the form's getFromXml_scrname
        /// rather than a direct element read, then decoded like the other text fields.
        /// </summary>
        public string xml_ScreenName
        {
            get
            {
                if (_xml_screenName != null) return _xml_screenName;

                //
                if (set_xml() == false)
                {
                    return "";
                }

                //
                KjString k1 = new KjString(_xml);
                _xml_screenName = _f1.getFromXml_scrname(k1, null);

                //
                _xml_screenName = HttpAccess.convHtmlmetaToString(_xml_screenName);
                _xml_screenName = webPageFormParams.convFromHtmlMetaToChar(_xml_screenName);

                return _xml_screenName;
            }
        }
        //
        public string AtmarkedName { get { return xml_Name + "@" + _scr_name; } }
        //
        private string _xml_userId = null;
        /// <summary>
        /// The numeric id is kept as a string, so large ids are never narrowed to an int; it is
        /// empty when unavailable.
        /// </summary>
        public string xml_UserId
        {
            get
            {
                if (_xml_userId != null) return _xml_userId;

                //
                if (set_xml() == false)
                {
                    return "";
                }

                //
                KjString k1 = new KjString(_xml);
                _xml_userId = k1.Xml_getElement_wConv("id", "");

                //
                _xml_userId = HttpAccess.convHtmlmetaToString(_xml_userId);
                _xml_userId = webPageFormParams.convFromHtmlMetaToChar(_xml_userId);

                return _xml_userId;
            }
        }
        //
        private string _xml_tz = null;
        /// <summary>
        /// Time zone name from the profile; there is no DM fallback.
        /// </summary>
        public string xml_TimeZone
        {
            get
            {
                if (_xml_tz != null) return _xml_tz;

                //
                if (set_xml() == false)
                {
                    return "";
                }

                //
                KjString k1 = new KjString(_xml);
                _xml_tz = k1.Xml_getElement_wConv("time_zone", "");

                //
                _xml_tz = HttpAccess.convHtmlmetaToString(_xml_tz);
                _xml_tz = webPageFormParams.convFromHtmlMetaToChar(_xml_tz);

                return _xml_tz;
            }
        }


        /// <summary>
        /// -1 marks an unknown follower count; getInfoByDM also writes this field directly.
        /// </summary>
        private int _xml_followersCcount = -1;
        public int xml_FollowersCount
        {
            get
            {
                if (_xml_followersCcount >= 0) return _xml_followersCcount;

                //
                if (set_xml() == false)
                {
                    //
                    string ret = getInfoByDM(_scr_name);
                    // The DM result text is only logged; success is judged solely by whether the
                    // field became non-negative.
                    if (twGirlsForm.DebugNow)
                        log("[xml_FollowersCount] getInfoByDM() returned " + ret);
                    //
                    if (_xml_followersCcount >= 0) return _xml_followersCcount;

                    //
                    return -1;
                }

                //
                KjString k1 = new KjString(_xml);
                string v1 = k1.Xml_getElement("followers_count", "");
                // convToInteger32 writes into the field by reference; if the conversion leaves it
                // at -1, the next read parses _xml again.
                KjString.convToInteger32(v1, ref _xml_followersCcount);

                //
                return _xml_followersCcount;
            }
        }

        //
        private int _xml_statusesCount = -1;
        /// <summary>
        /// Status count with the same DM fallback as the friend and follower counts; tweetSpeed
        /// treats a negative result as zero posts.
        /// </summary>
        public int xml_StatusesCcount
        {
            get
            {
                if (_xml_statusesCount >= 0) return _xml_statusesCount;

                //
                if (set_xml() == false)
                {
                    //
                    getInfoByDM(_scr_name);
                    if (_xml_statusesCount >= 0) return _xml_statusesCount;

                    //
                    return -1;
                }

                //
                KjString k1 = new KjString(_xml);
                string v1 = k1.Xml_getElement("statuses_count", "");
                KjString.convToInteger32(v1, ref _xml_statusesCount);

                //
                return _xml_statusesCount;
            }
        }

        //
        private string _xml_userUrl = null;
        /// <summary>
        /// The URL passes through the same two decoders, with debug logging after each step so that
        /// a mis-decoded link can be traced. A null from the decoders becomes an empty string
        /// before caching.
        /// </summary>
        public string xml_UserUrl
        {
            get
            {
                //
                string eLogHeader = "[xml_UserUrl]";

                if (_xml_userUrl != null) return _xml_userUrl;

                //
                if (set_xml() == false)
                {
                    return string.Empty;
                }

                //
                KjString k1 = new KjString(_xml);
                string userUrl = k1.Xml_getElement_wConv("url", string.Empty);
                if (twGirlsForm.DebugNow)
                    log(eLogHeader + "[step.1] url=" + userUrl);

                //
                userUrl = HttpAccess.convHtmlmetaToString(userUrl);
                if (twGirlsForm.DebugNow)
                    log(eLogHeader + "[step.2] url=" + userUrl);
                userUrl = webPageFormParams.convFromHtmlMetaToChar(userUrl);
                if (twGirlsForm.DebugNow)
                    log(eLogHeader + "[step.3] url=" + userUrl);

                //
                if (userUrl == null) userUrl = string.Empty;

                //
                _xml_userUrl = userUrl;
                return _xml_userUrl;
            }
        }

        //

        private int _xml_protected = -1;

        /// <summary>
        /// Tri-state: -1 is unknown because there is no XML, 0 is not protected, 1 is protected. A
        /// missing or unreadable element falls to convToBool's default of false and is cached as 0.
        /// </summary>
        public int xml_isProtected
        {
            get
            {
                if (_xml_protected >= 0) return _xml_protected;
              
                //
                if (set_xml() == false)
                {
                    return -1;
                }

                //
                KjString k1 = new KjString(_xml);
                string v1 = k1.Xml_getElement("protected", "");

                if (KjString.convToBool(v1, false) == true)
                {
                    _xml_protected = 1;
                }
                else
                {
                    _xml_protected = 0;
                }

                //
                return _xml_protected;
            }
        }

        private int _xml_geo_enabled = -1;

        /// <summary>
        /// Uses the same tri-state encoding as xml_isProtected, read from the geo_enabled element.
        /// </summary>
        public int xml_GeoEnabled
        {
            get
            {
                if (_xml_geo_enabled >= 0) return _xml_geo_enabled;
              
                //
                if (set_xml() == false)
                {
                    return -1;
                }

                //
                KjString k1 = new KjString(_xml);
                string v1 = k1.Xml_getElement("geo_enabled", "");

                if (KjString.convToBool(v1, false) == true)
                {
                    _xml_geo_enabled = 1;
                }
                else
                {
                    _xml_geo_enabled = 0;
                }

                //
                return _xml_geo_enabled;
            }
        }


        //

        private float _ffRatio = -1;
        /// <summary>
        /// Followers divided by friends; for example, 300 followers and 100 friends give 3.0. Zero
        /// or unknown friends return 0 without caching. An unknown follower count with known
        /// friends gives a small negative result that the guard does not accept as cached, so the
        /// next read tries the counts again.
        /// </summary>
        public float ffRatio
        {
            get
            {
                try
                {
                    if (_ffRatio >= 0f) return _ffRatio;

                    //
                    float friend = (float)Convert.ToSingle(xml_FollowersCount);
                    float follow = (float)Convert.ToSingle(xml_FriendsCount);

                    //
                    if (follow <= 0f) return 0f;
                    // The local names run opposite to their sources: friend holds the follower
                    // count and follow holds the friend count.
                    _ffRatio = (float)(friend / follow);
                    return _ffRatio;
                }
                catch { return 0f; }
            }
        }

        //

        private int _elapsedDays = -1;

        /// <summary>
        /// Whole days since the account was created, taken from user_createdAt_YMDHMS's out
        /// parameter. An unparseable creation date yields 0, which is cached and makes the account
        /// count as brand new in userRank and FollowableCount.
        /// </summary>
        public int elapsedDays
        {
            get
            {
                try
                {
                    if (_elapsedDays >= 0) return _elapsedDays;

                    //
                    long tickLocal;
                    // The out argument writes straight into the cache field, so a successful parse
                    // caches the day count in the same call.
                    int[] ints = this.user_createdAt_YMDHMS(out tickLocal, out _elapsedDays);

                    //
                    if (ints == null)
                    {
                        _elapsedDays = 0;
                    }

                    //
                    return _elapsedDays;
                }
                catch { return 0; }
            }
        }

        //

        private float _tweetSpeed = -1;
        /// <summary>
        /// Average posts per day: statuses divided by account age, with age floored at one day. For
        /// example, 3000 posts over 100 days give 30, and any count on a same-day account is
        /// divided by 1.
        /// </summary>
        public float tweetSpeed
        {
            get
            {
                try
                {
                    if (_tweetSpeed >= 0f) return _tweetSpeed;

                    //
                    int days = elapsedDays;
                    if (days < 1) days = 1;

                    //
                    float status = (float)Convert.ToSingle(xml_StatusesCcount);
                    // An unknown status count (-1) gives 0 and is not cached, so the lookup is
                    // tried again next time.
                    if (status < 0f) return 0f;

                    //
                    float day = (float)Convert.ToSingle(days);
                    _tweetSpeed = (float)(status / day);
                    return _tweetSpeed;
                }
                catch { return 0f; }
            }
        }

        //

        public string tweetAddictionString
        {
            // Labels the index in three bands: at or below 0, above 0 and below 30, and 30 or
            // more. The "#.000" format drops a leading zero, so 0.5 prints as .500 and -5 prints
            // as -5.000.
            get
            {
                float f1 = this.tweetAddictionIndex;
                if (f1 <= 0f)
                {
                    return "正常(" + f1.ToString("#.000") + ")";
                }
                if (f1 >= 30f)
                {
                    return "呟き依存症・重症(" + f1.ToString("#.000") + ")";
                }
                return "呟き依存症(" + f1.ToString("#.000") + ")";
            }
        }

        //

        public float tweetAddictionIndex
        {
            // Posts per day minus 30, less a follower-ratio allowance once the user follows at
            // least 10 accounts. For example, tweetSpeed 50 and ffRatio 1.1 give 50 - 1.1 * 8.251
            // / 1.1 - 30 = 11.749, which tweetAddictionString labels in its middle band.
            get
            {
                try
                {
                    if (xml_FriendsCount < 10) return this.tweetSpeed - 30f;
                    return this.tweetSpeed - this.ffRatio * 8.251f / 1.1f - 30;
                }
                catch { return 0f; }
            }
        }

        //

        public string userRank()
        {
            // Picks a label by a fixed cascade, so order matters: zero followers first, then the
            // low-friend, high-post test, then descending ffRatio bands with follower or friend
            // thresholds inside each. Every property read can trigger the profile fetch or DM
            // lookup on first use, and any exception gives the plain default label. Example: 6000
            // followers and 50 friends give ffRatio 120, which lands in the above-80 band and its
            // above-5000 branch.
            string eLogHeader = "[userRank]";

            try
            {
                //
                if (twGirlsForm.DebugNow) log(eLogHeader + KjString.str_Enter);

                //
                if (xml_FollowersCount < 1)
                {
                    // With no followers, or an unknown count, only posting speed decides, stepping
                    // from above 80 per day down to 1 or less.
                    if (this.tweetSpeed > 80) return "壁打ちマシーン";
                    if (this.tweetSpeed > 40) return "壁打ち特訓中・危険";
                    if (this.tweetSpeed > 20) return "壁打ち特訓中";
                    if (this.tweetSpeed > 10) return "壁打ち";
                    if (this.tweetSpeed > 5) return "試行中";
                    if (this.tweetSpeed > 1) return "初心者";
                    return "挫折";
                }

                // Accounts following two or fewer but with more than 2000 posts are graded by
                // speed. Below 12 per day, or with a negative friend count, evaluation falls
                // through to the ratio bands.
                if (xml_FriendsCount <= 2 && xml_StatusesCcount > 2000)
                {
                    if (xml_FriendsCount < 0)
                    {
                        eLog(eLogHeader + " ? xml_FriendsCount=" + this.xml_FriendsCount);
                    }
                    else
                    {
                        if (this.tweetSpeed >= 192) return "SPAM・広告・悪質";
                        if (this.tweetSpeed >= (96)) return "SPAM・広告";
                        if (this.tweetSpeed >= (48)) return "呟きbot(高出力)";
                        if (this.tweetSpeed >= (24)) return "呟きbot";
                        if (this.tweetSpeed >= (12)) return "呟きbot(SLOW)";
                    }
                }

                //
                if (this.ffRatio > 160)
                {
                    // The bands above 4 share one ladder of follower thresholds and differ only in
                    // the number of star marks; fewer than 5 followers falls to the default label.
                    if (xml_FollowersCount > 10000) return "超有名人☆☆☆☆☆";
                    if (xml_FollowersCount > 5000) return "有名人☆☆☆☆☆";
                    if (xml_FollowersCount > 500) return "業界内有名人☆☆☆☆☆";
                    if (xml_FollowersCount > 50) return "人気☆☆☆☆☆";
                    if (xml_FollowersCount >= 5) return "可能性の卵☆☆☆☆☆";
                    return "一般人";
                }

                // 
                if (this.ffRatio > 80)
                {
                    if (xml_FollowersCount > 10000) return "超有名人☆☆☆☆";
                    if (xml_FollowersCount > 5000) return "有名人☆☆☆☆";
                    if (xml_FollowersCount > 500) return "業界内有名人☆☆☆☆";
                    if (xml_FollowersCount > 50) return "人気☆☆☆☆";
                    if (xml_FollowersCount >= 5) return "可能性の卵☆☆☆☆";
                    return "一般人";
                }
                // 
                if (this.ffRatio > 40)
                {
                    if (xml_FollowersCount > 10000) return "超有名人☆☆☆";
                    if (xml_FollowersCount > 5000) return "有名人☆☆☆";
                    if (xml_FollowersCount > 500) return "業界内有名人☆☆☆";
                    if (xml_FollowersCount > 50) return "人気☆☆☆";
                    if (xml_FollowersCount >= 5) return "可能性の卵☆☆☆";
                    return "一般人";
                }
                // 
                if (this.ffRatio > 20)
                {
                    if (xml_FollowersCount > 10000) return "超有名人☆☆";
                    if (xml_FollowersCount > 5000) return "有名人☆☆";
                    if (xml_FollowersCount > 500) return "業界内有名人☆☆";
                    if (xml_FollowersCount > 50) return "人気☆☆";
                    if (xml_FollowersCount >= 5) return "可能性の卵☆☆";
                    return "一般人";
                }
                // 
                if (this.ffRatio > 10)
                {
                    if (xml_FollowersCount > 10000) return "超有名人☆";
                    if (xml_FollowersCount > 5000) return "有名人☆";
                    if (xml_FollowersCount > 500) return "業界内有名人☆";
                    if (xml_FollowersCount > 50) return "人気☆";
                    if (xml_FollowersCount >= 5) return "可能性の卵☆";
                    return "一般人";
                }
                // 
                if (this.ffRatio > 4)
                {
                    if (xml_FollowersCount > 10000) return "超有名人";
                    if (xml_FollowersCount > 5000) return "有名人";
                    if (xml_FollowersCount > 500) return "業界内有名人";
                    if (xml_FollowersCount > 50) return "人気";
                    if (xml_FollowersCount >= 5) return "可能性の卵";
                    return "一般人";
                }

                // 2012/01/16 Changed:
                if (this.ffRatio > 2f)
                {
                    // From here on the thresholds test friend counts instead of follower counts;
                    // in this band every branch returns a variant of the default label.
                    if (xml_FriendsCount > 500) return "一般人(人気)";
                    if (xml_FriendsCount > 100) return "一般人(人気)";
                    if (xml_FriendsCount > 50) return "一般人(人気)";
                    if (xml_FriendsCount >= 5) return "一般人";
                    return "一般人";
                }

                // 
                if (this.ffRatio > 1.3f)
                {
                    if (xml_FriendsCount > 1000) return "一般人(人気)";
                    if (xml_FriendsCount > 500) return "一般人(人気)";
                    if (xml_FriendsCount > 50) return "一般人";
                    if (xml_FriendsCount >= 5) return "一般人";
                    return "一般人";
                }

                // 
                if (this.ffRatio > 0.9f)
                {
                    // Ratios above 0.9 with very large friend counts are split by whether
                    // followers at least equal friends (ffRatio >= 1).
                    if (xml_FriendsCount > 10000)
                    {
                        if (this.ffRatio >= 1f)
                            return "業者(安定営業)";
                        else
                            return "業者(積極営業)";
                    }
                    if (xml_FriendsCount > 5000)
                    {
                        if (this.ffRatio >= 1f)
                            return "業者見習い(安定営業)";
                        else
                            return "業者見習い(積極営業)";
                    }
                    if (xml_FriendsCount > 500)
                    {
                        // A speed above 200 per day changes the label only in the 501 to 5000
                        // friend range. The 101 to 500 and 5 to 50 ranges instead require both
                        // more than 240 per day and more than 24000 posts.
                        if (this.tweetSpeed > 200f) return "フォロワコレクター・SPAM臭";
                        return "フォロワコレクター";
                    }
                    if (xml_FriendsCount > 100)
                    {
                        if (this.tweetSpeed > 240f && xml_StatusesCcount > 24000)
                            return "SPAM・広告";
                        return "フォロワコレクター見習い";
                    }
                    if (xml_FriendsCount > 50) return "一般人風味";
                    if (xml_FriendsCount >= 5)
                    {
                        if (this.tweetSpeed > 240f && xml_StatusesCcount > 24000)
                            return "SPAM・広告";
                        return "一般人";
                    }
                    // With fewer than 5 friends, the label depends on speed alone.
                    if (this.tweetSpeed > 20f) return "仲間内ではよく喋る";
                    if (this.tweetSpeed > 1f) return "一般人";
                    return "初心者";
                }

                // 0.9f～0.5f

                if (this.ffRatio > 0.5f)
                {
                    // まだ歓迎会の最中？
                    if (elapsedDays < 4)
                    {
                        // Accounts under four days old in the 0.5 to 0.9 band are graded only by
                        // speed, before any friend-count test.
                        if (tweetSpeed > 360f) return "SPAM・広告・悪質";
                        if (tweetSpeed > 180f) return "SPAM・広告";
                        if (tweetSpeed > 50f) return "初心者・高出力";
                        if (tweetSpeed > 25f) return "初心者・熱心";
                        return "初心者";
                    }

                    //
                    if (xml_FriendsCount > 2001) return "没落";

                    // More than 2001 friends has already returned above; the three tiers below
                    // share the same 200 and 400 per-day speed cut-offs.
                    if (xml_FriendsCount > 1500)
                    {
                        if (this.tweetSpeed > 400f) return "SPAM・広告・悪質";
                        if (this.tweetSpeed > 200f) return "SPAM・広告";
                        return "フォロワコレクター見習い(上級)";
                    }

                    if (xml_FriendsCount > 1000)
                    {
                        if (this.tweetSpeed > 400f) return "SPAM・広告・悪質";
                        if (this.tweetSpeed > 200f) return "SPAM・広告";
                        return "フォロワコレクター見習い(中級)";
                    }
                    if (xml_FriendsCount > 500)
                    {
                        if (this.tweetSpeed > 400f) return "SPAM・広告・悪質";
                        if (this.tweetSpeed > 200f) return "SPAM・広告";
                        return "フォロワコレクター見習い(初級)";
                    }
                    if (xml_FriendsCount > 100) return "一般人(フォローマニア)";
                    if (xml_FriendsCount >= 5) return "一般人";
                    // With fewer than 5 friends, active posters get the default label, idle
                    // accounts older than 30 days get their own label, and the rest get the
                    // beginner label.
                    if (this.tweetSpeed > 1f) return "一般人";
                    if (elapsedDays > 30) return "もう厭きた";
                    return "初心者";
                }

                //
                if (this.ffRatio > 0.3f)
                {
                    // At 0.5 and below the label depends only on friend count. The 0.3 band, the
                    // 0.1 band and the final fallback use different tier edges, so keep them
                    // separate when editing.
                    if (xml_FriendsCount > 2001) return "没落";
                    if (xml_FriendsCount > 1500) return "フォロワコレクター見習い下級(底辺層)";
                    if (xml_FriendsCount > 1000) return "フォロワコレクター見習い下級";
                    if (xml_FriendsCount > 100) return "フォロワコレクター見習い";
                    if (xml_FriendsCount > 50) return "一般人風味";
                    return "一般人";
                }

                //
                if (this.ffRatio > 0.1f)
                {
                    if (xml_FriendsCount > 2001) return "没落";
                    if (xml_FriendsCount > 1000) return "フォロワコレクター見習い下級(底辺層)";
                    if (xml_FriendsCount > 500) return "フォロワコレクター見習い下級";
                    if (xml_FriendsCount > 100) return "フォロワコレクター見習い";

                    //
                    return "一般人";
                }

                // 
                if (xml_FriendsCount > 2001) return "没落";
                if (xml_FriendsCount > 1000) return "フォロワコレクター見習い下級(底辺層)";
                if (xml_FriendsCount > 500) return "フォロワコレクター見習い下級";
                if (xml_FriendsCount > 100) return "フォロワコレクター見習い";
                return "一般人";
            }
            catch { return "一般人"; }
        }

        //

        private string _xml_profile_image_url = null;
        /// <summary>
        /// Profile image URL as given, decoded twice like the other text fields;
        /// get_biggerIcon_byOnlineAndCache falls back to it when no URL is passed in.
        /// </summary>
        public string xml_ProfileImageUrl
        {
            get
            {
                if (_xml_profile_image_url != null) return _xml_profile_image_url;

                //
                if (set_xml() == false)
                {
                    return "";
                }

                //
                KjString k1 = new KjString(_xml);
                _xml_profile_image_url = k1.Xml_getElement_wConv("profile_image_url", "");

                //
                _xml_profile_image_url = HttpAccess.convHtmlmetaToString(_xml_profile_image_url);
                _xml_profile_image_url = webPageFormParams.convFromHtmlMetaToChar(_xml_profile_image_url);

                return _xml_profile_image_url;
            }
        }

        //
        public enum IconKind
        {
            /// <summary>
            /// Size variants understood by convIconUrl_toBigger; Original maps to no suffix at all.
            /// </summary>
            Normal,
            Bigger,
            ReasonablySmall,
            Original,
        }

        /// <summary>
        /// Rewrites the size suffix before the file extension. The URL is split around a '.' into
        /// DivFormer and DivLatter. If DivFormer ends in "_normal" or "_bigger", that 7-character
        /// suffix is removed and the requested one appended; for example, former ".../pic_normal"
        /// with latter "png" and ReasonablySmall give ".../pic_reasonably_small.png". Any other
        /// shape, a failed split or an exception returns the input unchanged.
        /// </summary>
        public static string convIconUrl_toBigger(string url_str, IconKind icon_kind)
        {

            try
            {
             //

             KjString s2 = new KjString(url_str);
             if (s2.DivideRev(".", null) == false) { return url_str; }
             if (s2.isNOZLS_divFormer) { return url_str; }
             if (s2.isNOZLS_divLatter) { return url_str; }

             string bef = s2.DivFormer;
             
             if (bef.EndsWith("_normal"))
             {
               // Both suffixes are 7 characters long, so the same cut serves either branch.
               bef = bef.Substring(0, bef.Length - 7);
             }
             else if (bef.EndsWith("_bigger"))
             {
               bef = bef.Substring(0, bef.Length - 7);
             }
             else
             {
               return url_str;
             }

             //
             if (icon_kind == IconKind.Bigger)
             {
               bef += "_bigger";
             }
             else if (icon_kind == IconKind.ReasonablySmall)
             {
               bef += "_reasonably_small";
             }
             else if (icon_kind == IconKind.Original)
             {
                // Original keeps the stem bare, giving ".../pic.png".
                ;
             }
             else if (icon_kind == IconKind.Normal)
             {
               bef += "_normal";
             }

             //
             return bef + "." + s2.DivLatter;
            }
            catch { return url_str; }
        }

        //

        public string get_biggerIcon_byOnlineAndCache(string normalicon_url)
        {
            // Returns a local icon file path when it can, trying the reasonably_small, bigger and
            // original variants and then the given URL, in that order. Otherwise it returns the
            // URL string itself, so callers receive either a path or a URL. Only the first
            // candidate must also be at least 20 bytes.
            string eLogHeader = "[get_biggerIcon_byOnlineAndCache]";
           try
           {

            //
            if (twGirlsForm.DebugNow) log(eLogHeader + KjString.str_Enter);

            //
            if (string.IsNullOrEmpty(normalicon_url))
            {
                // With no URL supplied, the profile's own image URL is used, which may fetch the
                // profile.
                normalicon_url = this.xml_ProfileImageUrl;
            }

//20120122 Tempo Check.
if (!string.IsNullOrEmpty(normalicon_url)) while (normalicon_url.IndexOf("&%23") >= 0)
{
// Turns each "&%23NNN;" sequence (an HTML numeric character reference whose '#' arrived
// percent-encoded as %23) into the character whose code the digits parse to. Example: "a&%2333;b"
// splits into "a" and "33;b", then into "33" and "b", giving "a!b". The loop repeats until none
// remain and stops at a sequence without ';' or without a strictly parsed positive number. A code
// above 65535 makes Convert.ToChar throw, which ends the method through the catch.
KjString kjs3 = new KjString(normalicon_url);
if (kjs3.Divide("&%23", null) == false)
{
break;
}
string kjs3d_f = kjs3.DivFormer;
kjs3.useLatter();
if (kjs3.Divide(";", null) == false)
{
break;
}

string kjs3d_1 = kjs3.DivFormer;
string kjs3d_2 = kjs3.DivLatter;
int u32 = 0;
if (KjString.convertToInt32_strict(kjs3d_1, ref u32) == false) break;
if (u32 < 1) break;
char uCh = Convert.ToChar(u32);

StringBuilder kjs4 = new StringBuilder();
kjs4.Append(kjs3d_f);
kjs4.Append(uCh);
kjs4.Append(kjs3d_2);
normalicon_url = ""+kjs4;
}
//20120122 End.

            if (twGirlsForm.DebugNow) log(eLogHeader + " normalicon_url=" + normalicon_url);


            // big_er
            string biggericon_url
                = twUsersShow.convIconUrl_toBigger(normalicon_url, IconKind.ReasonablySmall);

            // get_IconLocalfile downloads on a cache miss, so this line may hit the network; a
            // file under 20 bytes is treated as unusable and the next candidate is tried.
            string localfile = get_IconLocalfile(biggericon_url);
            if (!localfile.StartsWith(KjString.NG_PREFIX)
                && KjFile.Size(localfile) >= 20L)
            {
                return localfile;
            }

            //
            biggericon_url = twUsersShow.convIconUrl_toBigger(normalicon_url, IconKind.Bigger);
            // Later candidates are accepted on any non-NG result, without the size test.
            localfile = get_IconLocalfile(biggericon_url);
            if (!localfile.StartsWith(KjString.NG_PREFIX))
            {
                return localfile;
            }
            //

            biggericon_url = twUsersShow.convIconUrl_toBigger(normalicon_url, IconKind.Original);
            localfile = get_IconLocalfile(biggericon_url);
            if (!localfile.StartsWith(KjString.NG_PREFIX))
            {
                return localfile;
            }
            //
            localfile = get_IconLocalfile(normalicon_url);
            if (!localfile.StartsWith(KjString.NG_PREFIX))
            {
                return localfile;
            }

            //
if (twGirlsForm.DebugNow) log(eLogHeader + KjString.str_End);
            // Every candidate failed, so the decoded URL goes back to the caller as-is.
            return normalicon_url;
           }
           //
           catch (Exception ex)
           {
           if (twGirlsForm.DebugNow) eLog(eLogHeader + ex.ToString());
            return normalicon_url;
           }
        }

        /// <summary>
        /// Maps an icon URL to a file under TwitDir\icons named by FilenameCharsConvert(url). It
        /// returns the cached file if present and otherwise downloads it, following up to 16
        /// redirects. The result is the local path or NG_PREFIX plus a reason, and exceptions are
        /// caught here and reported the same way.
        /// </summary>
        public string get_IconLocalfile(string url)
        {
            string eLogHeader = "[get_IconLocalfile][" + url + "]";
            // 例外はこちらで処理

try
{
            if (twGirlsForm.DebugNow) log(eLogHeader + KjString.str_Enter);

            //
            string localfilename = KjString.FilenameCharsConvert(url); // [2012/01/26 Changed]

            //
            string iconCacheFile = _f1.TwitDir + @"\icons\" + localfilename;

            // An existing file is returned regardless of size; only the first candidate in
            // get_biggerIcon_byOnlineAndCache checks size.
            if (KjFile.Exists(iconCacheFile))
            {
                //
                if (twGirlsForm.DebugNow) log(eLogHeader + KjString.str_End + " (cachefile)");
                return iconCacheFile;
            }
            // もし "_reasonably_small.gif"だったら "_bigger.gif"も試す
            if (iconCacheFile.EndsWith("_reasonably_small.gif", StringComparison.OrdinalIgnoreCase) == true)
            {
                //
                string iconCacheFile2
                    = iconCacheFile.Replace("_reasonably_small.gif", "_bigger.gif");
                // A missing reasonably_small .gif is satisfied by a cached _bigger.gif of the same
                // icon, so an earlier bigger download is reused without a request.
                if (KjFile.Exists(iconCacheFile2))
                {
                    //
                    if (twGirlsForm.DebugNow) log(eLogHeader + KjString.str_End + " (cachefile)");
                    return iconCacheFile2;
                }
            }

            //
            HttpAccess acc = null;

            //
            string httpUrl = url;

            // 本来のリモート webサーバと接続
            TripleStr cookies = new TripleStr(0);

            /* 302 is o.k. for icon. */
            int isRelocated = HttpAccess.isRelocated_BitNum_Standard;

            //
            int tryLoop;
            // Icons follow redirects using HttpAccess.isRelocated_BitNum_Standard instead of the
            // fixed value 3 in httpGet; otherwise the loop mirrors httpGet, carrying cookies
            // across hops.
            for (tryLoop = 0; tryLoop < 16; tryLoop++)
            {

            // uriの妥当性をチェック
            if (KjString.isNOZLS(httpUrl))
            {
                return KjString.NG_PREFIX + " httpUrl is NOZLS";
            }

            // Icon requests carry a referer, whereas the profile request sends none.
            const string pReferer = "http://twitter.com/";

            //
            acc = new HttpAccess(
                  oAuthTwit.oAuthTwitter.web_UserAgent,
                  httpUrl,
                  pReferer,
                  false, // with proxy    // pUseSSLkYesNo
                  _f1.Env.WorkDir
                  );
            if (twGirlsForm.DebugNow) acc.log = _log;
            acc.Header_AcceptLang = oAuthTwit.oAuthTwitter.web_AcceLang;
            acc.Header_AcceptChar = "Shift_JIS,utf-8;q=0.7,*;q=0.7";
            acc.Header_NoCache = false;
            acc.minimumWaitMsec = 30000;

            //
string proxyAddr;
int proxyPort;
bool useSslk;
_f1.PROXY.getServer(httpUrl, out proxyAddr, out proxyPort, out useSslk);


            // 接続を試みなかったり、接続がタイムアウトした場合falseを返す
            if (!acc.init_getHeader(proxyAddr, proxyPort,
                _f1.PROXY.AbsoluteURI,  // pUseProxyYesNo,
                true // ※ true: isResponseChk
                )) {
                return KjString.NG_PREFIX + " init_getHeader() returned false";
            }

            // Cookieを設定
            acc.setCookie(cookies, httpUrl);

            // Uses the library's standard timeout rather than httpGet's 60 seconds; the 163
            // argument applies to this icon call only.
            if (acc.getWebPage(
                  HttpAccess.standardTimeoutSec,
                  163, // Icon Size ※この処理はtwUsersShowしか使われてない（2012/1/6現在）ので小さくて除外。
                  useSslk //pUseSSLkYesNo
                  ) == false)
            {
                //
                url = " ? getWebPage(), httpUrl=" + httpUrl;
                eLog(eLogHeader + url);

                //
                return KjString.NG_PREFIX + url;
            }


            //
            acc.receivedCookies(ref cookies);

            // Check 302 Move (HttpOnly対応しない代わりに本GETだけ出来る)
            string relocatedUrl = acc.isRelocated(isRelocated);
            // null means no further redirect; acc then holds the final reply used by the checks
            // below.
            if (relocatedUrl == null)
            {
                break;
            }

            //
            if (relocatedUrl.Length > 0)
            {
                httpUrl = relocatedUrl;
            }


            //
            if (twGirlsForm.DebugNow) log(eLogHeader + "[" + tryLoop + "] TryLoop. httpUrl=" + httpUrl);
            }

            //
            if (acc.ResultCode.Value < 0)
            {
                // A negative result code is reported as a network-level failure, together with the
                // code.
                return KjString.NG_PREFIX + "NET:" + acc.ResultCode;
            }

            //

            string ccc = acc.get_replyContentType(null);
            if (ccc == null)
            {
                return KjString.NG_PREFIX + "REPLY: No Content-Type";
            }
            if (twGirlsForm.DebugNow) log(eLogHeader + " ContentType=" + ccc);
            // A reply whose content type ends in "/xml" is rejected as not being an icon, so
            // nothing is written to the cache.
            if (ccc.EndsWith("/xml"))
            {
                return KjString.NG_PREFIX + "REPLY: XML";
            }


            //
            int recvLen = acc.get_recvBinary(iconCacheFile);
            // get_recvBinary writes the body to the cache path and returns its length. A body
            // under 10 bytes is deleted so that a later call does not find it and return it as a
            // cached icon.
            if (recvLen < 10)
            {
                //
                KjFile.Delete(iconCacheFile);
                return KjString.NG_PREFIX + "REPLY: too short size";
            }

            //
if (twGirlsForm.DebugNow) log(eLogHeader + KjString.str_End);
            return iconCacheFile;
}

catch (Exception ex)
{
eLog(eLogHeader + ex.ToString());
return KjString.NG_PREFIX + "EX:" + ex.ToString();
}
        }

        //

        private string _xml_createdAt = null;
        /// <summary>
        /// Creation timestamp text as the API sends it. Like the counts, it falls back to
        /// getInfoByDM when the profile is unavailable and returns an empty string if that also
        /// fails.
        /// </summary>
        public string xml_CreatedAt
        {
            get
            {
                if (_xml_createdAt != null) return _xml_createdAt;

                //
                if (set_xml() == false)
                {
                    getInfoByDM(_scr_name);
                    if (_xml_createdAt != null) return _xml_createdAt;

                    //
                    return "";
                }

                //
                KjString k1 = new KjString(_xml);
                _xml_createdAt = k1.Xml_getElement_wConv("created_at", "");

                //
                _xml_createdAt = HttpAccess.convHtmlmetaToString(_xml_createdAt);
                _xml_createdAt = webPageFormParams.convFromHtmlMetaToChar(_xml_createdAt);

                return _xml_createdAt;
            }
        }

        /// <summary>
        /// Parses xml_CreatedAt into the int array from KjTime.convTime_fromStr_toYMDHMS. Through
        /// out parameters it reports the local tick value and the whole days since creation; both
        /// are -1 and the result is null on any failure.
        /// </summary>
        public int[] user_createdAt_YMDHMS(out long tickLocal, out int days)
        {
            string eLogHeader = "[user_createdAt_YMDHMS]";
            tickLocal = -1;
            days = -1;

            try
            {
                //
                if (twGirlsForm.DebugNow) log(eLogHeader + KjString.str_Enter);

                //
                string s1 = this.xml_CreatedAt;
                //
                string[] s1s = s1.Split(" ".ToCharArray());
                // Expects exactly six space-separated tokens, in the order day-name, month, day,
                // time, offset, year; an empty string or any other count is rejected.
                if (s1s == null || s1s.Length != 6)
                {
                    eLog(eLogHeader + " ? xml_CreatedAt=" + s1);
                    return null;
                }

                //
                string s2 = s1s[0] + ", " + s1s[2] + " " + s1s[1] + " " + s1s[5]
                    + " " + s1s[3] + " " + s1s[4];

                //
                if (twGirlsForm.DebugNow) log(eLogHeader + " rfc822_str=" + s2);

                //
                long tickUTC;
                // The tokens were reordered above as "[0], [2] [1] [5] [3] [4]", which is the RFC
                // 822 form day-name, day month year time offset. That string is converted using
                // the form's time zone.
                int[] i = KjTime.convTime_fromStr_toYMDHMS(s2, this._f1.twDataSet.tZone,
                    out tickLocal, out tickUTC);

                if (i == null)
                {
                    eLog(eLogHeader + " convTime_fromStr_toYMDHMS() returned null");
                    return null;
                }

                // APIは自分の設定したTime_Zoneで人間用に変換して流してくる

                //
                long curTick = KjTime.getDiff_tik2sec(tickLocal);
                // Seconds from getDiff_tik2sec become whole days through three truncating
                // divisions; for example, 200000 / 60 / 60 / 24 = 2.
                curTick /= 60;
                curTick /= 60;
                curTick /= 24;
                days = (int)curTick;

                //
                if (twGirlsForm.DebugNow) log(eLogHeader + KjString.str_End);
                return i;
            }

            catch (Exception ex)
            {
                eLog(eLogHeader + ex.ToString());
                return null;
            }

        }

        /// <summary>
        /// 自分が追加して良い数を算出して返す（自分がロックオンしているなど微調整は未実装）
        /// </summary>
        public int FollowableCount
        {
            // Number of further accounts this user may follow:
            // accountSettings.followAddLimit(followers) minus current friends, never below 0.
            // Returns -1 or -2 when the follower or friend count is unknown, and -3 on an
            // exception.
            get
            {
                try
                {
                    //
                    int followers = this.xml_FollowersCount;
                    if (followers < 0) return -1;

                    //
                    int friends = this.xml_FriendsCount;
                    if (friends < 0) return -2;

                    //
                    int limit = accountSettings.followAddLimit(followers);

                    // 特例処理
                    if (this.elapsedDays < 1)
                    {
                        // Accounts under one day old are capped at 960 and those under two days at
                        // 1845; an unparseable creation date counts as 0 days and so takes the 960
                        // cap. Example: limit 2000, one day old and 1800 friends give min(2000,
                        // 1845) - 1800 = 45.
                        if (limit > 960)
                            limit = 960;
                    }
                    else if (this.elapsedDays < 2)
                    {
                        if (limit > 1845)
                            limit = 1845;
                    }

                    //
                    if (friends >= limit) return 0;

                    //
                    return limit - friends;

                }
                catch { return -3; }
            }
        }

        /// <summary>
        /// Same calculation as FollowableCount, after adding the two offsets to the fetched counts;
        /// for example, 100 followers with add_followersCount 5 are evaluated as 105. An offset
        /// that drives either sum below 0 returns -1 or -2.
        /// </summary>
        public int get_followableCount(int add_followersCount, int add_friendsCount)
        {
            // ※「+/-」符合反転しているので、そのまま使ってはならぬ。注意！後付なのでそうした
            //
            // またfollowRequestした数はカウントされないので、これは「大体の値（約値）」である。

            try
            {
                //
                int followers = this.xml_FollowersCount;
                if (followers < 0) return -1;
                followers += add_followersCount;
                if (followers < 0) return -1;

                //
                int friends = this.xml_FriendsCount;
                if (friends < 0) return -2;
                friends += add_friendsCount;
                if (friends < 0) return -2;

                //
                int limit = accountSettings.followAddLimit(followers);

                // 特例処理
                if (this.elapsedDays < 1)
                {
                    if (limit > 960)
                        limit = 960;
                }
                else if (this.elapsedDays < 2)
                {
                    if (limit > 1845)
                        limit = 1845;
                }

                //
                if (friends >= limit) return 0;

                //
                return limit - friends;

            }
            catch { return -3; }
        }

        //
        // 
        /// <summary>
        /// 指定ユーザーに対してメッセージ送信を試み、帰ってきた応答から情報を得る
        /// </summary>
        private string getInfoByDM_sendMsg(string scrname)
        {
        // Sends a direct message addressed to scrname from the own account registered under that
        // same name, and returns the raw reply text or NG/NGEX text on failure. responseCode is
        // filled by oAuthWebRequest and appears only in the NG message.
        int responseCode = 0; // isOK

            string eLogHeader = "[getInfoByDM_sendMsg]";
            try
            {
                //
                if (twGirlsForm.DebugNow) log(eLogHeader + KjString.str_Enter);


                // URI
                string requestUri = "http://api.twitter.com/1/direct_messages/new.xml";

                // プロトコル・エンコード
                string reqScrname = ScreenNameFilter.convToScrname(scrname);
                // ScreenNameFilter.convToScrname normalises the name first; an empty result stops
                // before any request.
                if (string.IsNullOrEmpty(reqScrname)) return KjString.NG_PREFIX + " ? scrname";

                //
                KjString ks1 = new KjString(
                    "@" + reqScrname + " Checking... (状態チェック用自己送信メッセージです) "
                    + KjTime.Now);

                //
                AccountContainer acnt = _f1.MyAccounts.get_AccountContainer_alt(reqScrname, false);
                // Only screen names found in MyAccounts can be checked this way; for anyone else
                // the method returns NG without sending.
                if (acnt == null) return KjString.NG_PREFIX + " ? AccountContainer";

                //
                oAuthTwit.oAuthTwitter oAuth1 = acnt.get_oAuthTwitter();
                if (oAuth1 == null) return KjString.NG_PREFIX + " ? AccountContainer";
                // Percent-encodes the text as UTF-8, leaving '-', '_', '.' and '~' unescaped and
                // writing spaces as %20, the encoding OAuth 1.0 signing uses; the screen name
                // itself is not encoded.
                ks1.UrlEncodeX("UTF-8", true, "-_.~", true, "%20");

                // X=X&X=OAUTH...
                string reqDataAfter = "screen_name=" + reqScrname + "&text=" + ks1.String;

                //
                string resp = oAuth1.oAuthWebRequest(oAuthTwit.oAuthTwitter.Method.POST, requestUri, reqDataAfter, ref responseCode);
                // The full reply is logged every time, not only in debug mode.
                log(eLogHeader + " resp:" + KjString.CrLf + resp);

                //
                if (resp.StartsWith(KjString.NG_PREFIX))
                {
                    // An NG reply is wrapped with the HTTP response code for the caller's log.
                    return KjString.NG_PREFIX + "BadReply:Code=" + responseCode + ":" + resp;
                }

                //
                if (twGirlsForm.DebugNow) log(eLogHeader + KjString.str_End);
                return resp;

            }

            catch (Exception ex)
            {
                eLog(eLogHeader + ex.ToString());
                return KjString.NGEX_PREFIX + ex.ToString();
            }
        }

        /// <summary>
        /// 
        /// </summary>
        private string getInfoByDM(string scrname)
        {
            // Runs the DM send, then copies the follower, friend and status counts plus
            // created_at, description and name from the reply's sender element into the getters'
            // cache fields, returning OK_PREFIX or NG text. It never fills _xml, so other getters
            // stay empty. Counts missing from the reply stay -1, which makes the next count read
            // repeat the lookup and send another message.
            string eLogHeader = "[getInfoByDM][" + scrname + "]";
            try
            {
                //
                if (twGirlsForm.DebugNow) log(eLogHeader + KjString.str_Enter);

                //
                string sendResult = getInfoByDM_sendMsg(scrname);
                if (sendResult.StartsWith(KjString.NG_PREFIX))
                {
                    return sendResult;
                }

                //
                KjString k1 = new KjString(sendResult);

                //
                sendResult = k1.Xml_getElement("sender", null);
                // Without a sender element nothing is cached, and the calling getter returns its
                // unknown value.
                if (sendResult == null)
                {
                    return KjString.NG_PREFIX + "BadReply: sender NotFound";
                }

                //
                k1.String = sendResult;
                // Parsing is narrowed to the sender block. Since sender and recipient are the same
                // account here, the counts describe the checked user.
                _xml_followersCcount = k1.Xml_getInt32("followers_count", -1);
                _xml_friendsCount = k1.Xml_getInt32("friends_count", -1);
                _xml_statusesCount = k1.Xml_getInt32("statuses_count", -1);

                //
                _xml_createdAt = k1.Xml_getElement_wConv("created_at", "");
                _xml_createdAt = HttpAccess.convHtmlmetaToString(_xml_createdAt);
                _xml_createdAt = webPageFormParams.convFromHtmlMetaToChar(_xml_createdAt);

                //
                _xml_description = k1.Xml_getElement_wConv("description", "");
                _xml_description = HttpAccess.convHtmlmetaToString(_xml_description);
                _xml_description = webPageFormParams.convFromHtmlMetaToChar(_xml_description);

                //
                _xml_name = k1.Xml_getElement_wConv("name", "");
                _xml_name = HttpAccess.convHtmlmetaToString(_xml_name);
                _xml_name = webPageFormParams.convFromHtmlMetaToChar(_xml_name);

                //
                if (twGirlsForm.DebugNow) log(eLogHeader + KjString.str_End);
                return KjString.OK_PREFIX;

            }

            catch (Exception ex)
            {
                eLog(eLogHeader + ex.ToString());
                return KjString.NGEX_PREFIX + ex.ToString();
            }
        }


        /// <summary>
        /// あるユーザーが現アカウントをfollowしているかどうか
        /// ※Hashtable に入っていることでOKとする
        /// </summary>
        public string isFollowingMeOrNot_cache(out int count)
        {
            // Lists cache files matching "followers *.bin2" and keeps those whose owner name is
            // one of the user's accounts or is known to powerRetweet.getAccount. It counts the
            // tables that contain this screen name as a key. Returns OK_PREFIX plus a readable
            // report, NG text when no cache files exist, or NGEX text on an exception; count holds
            // the matches.
            count = 0;

            string eLogHeader = "[isFollowingMeOrNot_cache]";
            try
            {
                //
                StringUtil sU1 = KjDir.get_fileList(_f1.sfCacheDir,
                    "followers *.bin2", -1);
                // An empty cache listing is reported as an NG result, which is distinct from an OK
                // report with zero matches.
                if (sU1 == null || sU1.Length < 1)
                {
                    return KjString.NG_PREFIX + "ローカルキャッシュにフォロワ情報が取得されていません";
                }

                //
                StringBuilder sb1 = new StringBuilder();
                sb1.Append("ユーザー @" + _scr_name + " をローカルキャッシュのフォロワ一覧でチェック" + KjString.CrLf);

                //
                string cacheFileX;
                string[] strs;
                //
                while (true)
                {
                    // getTop(true) is called until it returns null, which ends the scan.
                    cacheFileX = sU1.getTop(true);
                    if (cacheFileX == null) break;

                    // (ディレクトリを含まない)ファイル名に　「followers（＝相手のscrname）」　と「精査元のscrname（＝あなたのscrname）」　が含まれるファイルを得る
                    strs = KjFile.get_fInfStrings(cacheFileX);

                    // followers xxxxxとは限らない
                    string myScrname = strs[1].Substring("followers ".Length);

                    //
                    if (_f1.MyAccounts.isMyScrname(myScrname) == false)
                    {
                        //
                        if (powerRetweet.getAccount(_f1, myScrname) == null)
                        {
                            // The owner name is the part of strs[1] after the 10-character
                            // "followers " prefix; files owned by neither list are skipped without
                            // being read.
                            continue;
                        }
                    }

                    // それを解読し、
                    Hashtable ha1 = load_sfCache(cacheFileX);

                    // その解読データに精査対象のscrnameがあるかを調べる
                    if (ha1 != null)
                    {
                        //
                        if (ha1.Contains(_scr_name) == true)
                        {
                            //
                            long ticksUTC = KjTime.getTicks_fileLastWrite(cacheFileX);
                            // The file's last-write time serves as the last-confirmed stamp shown
                            // next to each match.
                            string stamp = KjTime.convTicksToString(ticksUTC, "?");

                            // The explanatory header about stamps is added once, before the first
                            // match only.
                            if (count == 0)
                            {
                                sb1.Append("※( )内は最終確認時刻" + KjString.CrLf);
                                sb1.Append(KjString.CrLf);
                            }

                            sb1.Append(" @" + myScrname + " をfollowしています。(" + stamp + ")" + KjString.CrLf);

                            ++count;
                        }
                    }
                }

                //
                sb1.Append(KjString.CrLf);
                if (count < 1)
                {
                    sb1.Append("ユーザー @" + _scr_name + " がフォローしているあなたのアカウントはありません (または、ごく最近フォローした可能性があります)");
                }
                else
                {
                    sb1.Append(count + "件 のあなたのアカウントをフォローしています。");
                }

                //
                return KjString.OK_PREFIX + sb1.ToString();
            }
            catch (Exception ex)
            {
                eLog(eLogHeader + ex.ToString());
                return KjString.NGEX_PREFIX + ex.ToString();
            }
        }

        //

        public Hashtable load_sfCache(string fname)
        {
            // Deserialises a Hashtable written with BinaryFormatter from fname. Any failure,
            // including a missing file or content that is not a Hashtable, returns null, which the
            // callers treat as a table without matches.
            string eLogHeader = "[load_sfCache]";
            FileStream fs1 = null;
            //
            try
            {
                //
                if (twGirlsForm.DebugNow) log(eLogHeader + KjString.str_Enter + ", fname=" + fname);

                //
                if (string.IsNullOrEmpty(fname))
                {
                    eLog(eLogHeader + " fname NOZLS");
                    return null;
                }

                //
                BinaryFormatter fB1 = new BinaryFormatter();

                //
                fs1 = new FileStream(fname, FileMode.Open);

                //
                Hashtable razi = (Hashtable)fB1.Deserialize(fs1);

                //
                try { fs1.Close(); }
                catch { }

                //
                if (twGirlsForm.DebugNow) log(eLogHeader + KjString.str_End );
                return razi;
            }

            catch (Exception ex)
            {
                // The close is wrapped because fs1 is still null when opening the file threw; the
                // resulting exception is swallowed.
                try { fs1.Close(); }
                catch { }
                eLog(eLogHeader + ex.ToString());
                return null;
            }
        }

        //

        /// <summary>
        /// 現アカウントが　あるユーザーをfollowしているかどうか
        /// ※Hashtable に入っていることでOKとする
        /// </summary>
        public string isFollowedByMeOrNot_cache(out int count)
        {
            // Mirror of isFollowingMeOrNot_cache over "followings *.bin2" files, where a match
            // means the owning account follows this user. The owner name follows the 11-character
            // "followings " prefix; results, NG cases and count behave the same way.
            count = 0;

            string eLogHeader = "[isFollowedByMeOrNot_cache]";
            try
            {
                //
                StringUtil sU1 = KjDir.get_fileList(_f1.sfCacheDir, 
                    "followings *.bin2", -1);
                if (sU1 == null || sU1.Length < 1)
                {
                    return KjString.NG_PREFIX + "ローカルキャッシュにフォロー中情報が取得されていません";
                }

                //
                StringBuilder sb1 = new StringBuilder();
                sb1.Append("ユーザー @" + _scr_name + " をローカルキャッシュのフォロー中一覧でチェック" + KjString.CrLf);

                //
                string cacheFileX;
                string[] strs;
                //
                while (true)
                {
                    cacheFileX = sU1.getTop(true);
                    if (cacheFileX == null) break;

                    // (ディレクトリを含まない)ファイル名に　「followings（＝相手のscrname）」　と「精査元のscrname（＝あなたのscrname）」　が含まれるファイルを得る
                    strs = KjFile.get_fInfStrings(cacheFileX);

                    // followings xxxxxとは限らない
                    string myScrname = strs[1].Substring("followings ".Length);

                    //
                    if (_f1.MyAccounts.isMyScrname(myScrname) == false)
                    {
                        //
                        if (powerRetweet.getAccount(_f1, myScrname) == null)
                        {
                            continue;
                        }
                    }

                    // それを解読し、
                    Hashtable ha1 = load_sfCache(cacheFileX);

                    // その解読データに精査対象のscrnameがあるかを調べる
                    if (ha1 != null)
                    {
                        //
                        if (ha1.Contains(_scr_name) == true)
                        {
                            //
                            long ticksUTC = KjTime.getTicks_fileLastWrite(cacheFileX);
                            string stamp = KjTime.convTicksToString(ticksUTC, "?");

                            if (count == 0)
                            {
                                sb1.Append("※( )内は最終確認時刻" + KjString.CrLf);
                                sb1.Append(KjString.CrLf);
                            }

                            sb1.Append(" @" + myScrname + " のアカウントでfollowしています。(" + stamp + ")" + KjString.CrLf);

                            ++count;
                        }
                    }
                }

                //
                sb1.Append(KjString.CrLf);
                if (count < 1)
                {
                    sb1.Append("あなたはこのユーザーをフォローしていません (または、ごく最近フォローした可能性があります)");
                }
                else
                {
                    sb1.Append(count + "件 のあなたのアカウントで @" + _scr_name + " をフォローしています。");
                }

                //
                return KjString.OK_PREFIX + sb1.ToString();
            }
            catch (Exception ex)
            {
                eLog(eLogHeader + ex.ToString());
                return KjString.NGEX_PREFIX + ex.ToString();
            }
        }
    }

}
