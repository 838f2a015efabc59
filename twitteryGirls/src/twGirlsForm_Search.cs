/*
 * Fetches keyword search results from two sources, the public search Atom feed and an external
 * search service, and turns each entry into a filtered tweet record for a tab. Both fetchers build
 * a URL-encoded query and download it through twitterSearch_httpGet. That method follows redirects
 * and reports success as an OK- or NG-prefixed string, handing back the HttpAccess that holds the
 * body, which the fetchers then cut into <entry> blocks by plain string search. Each entry's id,
 * author and text go to filtering together with the tab's user-name and word tables from
 * get_tabFilterSnam and get_tabFilterText, and kept entries are added to the shared twRecvInfo.
 * The feed fetcher stores the largest id seen per search word in the account so later calls can
 * ask only for newer tweets, while the external fetcher reports an id range and a stop marker back
 * to its caller.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Timers;
using TorveNix;
using KjTcpIp;
using oAuthTwit;

namespace twitteryGirls
{
    partial class twGirlsForm
    {
        #region HttpGet
        /// <summary>
        /// Returns the number of entries whose id parsed, whether or not filtering dropped them, or
        /// 0 after a failed download or a rejected result. tweets is created when null, so the
        /// caller gets back a collection it can pass to later calls.
        /// </summary>
        private int getXml_search(string event_key,
            AccountContainer ac, string search_word, shRsltType resultType, int page, bool sinceMode,
            ref twRecvInfo tweets)
        {

            string fname = "[getXml_search][" + event_key + "]";
            string error = null;
            string returnXml = null;
            int nRet = 0;

            try
            {
                if (DebugNow)
                {
                    log(fname + KjString.str_Enter
                        + ", search_word=" + search_word);
                }

                // The raw word is kept because the latest-id key and the result check use it,
                // while search_word itself may be replaced by its encoded form below.
                string orgWord = search_word;
                string latestId_key = AccountContainer.LatestIdKey_Search(orgWord);

                if (tweets == null) tweets = new twRecvInfo(this);

                // Largest entry id in this response; it stays 0 when nothing parses, which leaves
                // the stored latest id unchanged.
                long nowWriteId_max = 0;

                /* UTF-8でUrlエンコードする */
                if (EncDec.isAZaz09ASCII(search_word) == false)
                {
                    KjString search_wordS = new KjString(search_word);
                    error = search_wordS.UrlEncodeX("UTF-8", true, null,
                        true, "%20");
                    // error is used here only to hold the encoded word, not an error message.
                    search_word = error;
                }

                string query_get = "http://search.twitter.com/search.atom?q="
                    + search_word;
                // rpp=100 asks for up to 100 entries per page.
                query_get += "&rpp=100";
                query_get += "&result_type=";
                // A resultType matching none of the three values leaves the URL ending in an empty
                // result_type=.
                if (resultType == shRsltType.mixed)
                {
                    /* 配信時間順（日本語が配信されないかも） */
                    query_get += "mixed";
                }
                else if (resultType == shRsltType.popular)
                {
                    /* 人気順（ファイナル・アンサー!＝全角記号が入った言葉はどこにいっちゃったんだろ。
                     * リアル・タイム検索においては全角記号は、半角に正規化されるようです） */
                    query_get += "popular";
                }
                else if (resultType == shRsltType.recent)
                {
                    /* 最近（日本語が配信されないかも） */
                    query_get += "recent";
                }

                // sinceMode narrows the query only once a latest id has been stored for this word.
                // With no stored id, or outside sinceMode, the request asks for a page instead,
                // and page values below 1 become 1, so page 0 asks for page=1.
                long lastWriteId = ac.LatestId(latestId_key);
                if (sinceMode && lastWriteId > 0)
                {
                    query_get = query_get + "&since_id=" + lastWriteId.ToString();
                }
                else
                {
                    if (page < 1) page = 1;
                    query_get += "&page=" + page;
                }

                log(fname + " sinceMode=" + sinceMode + " query=" + query_get);

                HttpAccess httpAcc;
                // Success is signalled by the returned string not starting with NG_PREFIX; the
                // response body is then read from httpAcc.
                error = twitterSearch_httpGet(query_get, null, out httpAcc);
                if (error.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                {
                    eLog(fname + error);
                    return 0;
                }
                returnXml = httpAcc.PageTextBody;

                if (DebugNow)
                {
                    log(fname + " search.xml:" + KjString.CrLf + returnXml);
                }

                // resultChecker sees the raw body before parsing; when it returns false nothing is
                // added and the stored latest id is left as it was.
                if (resultChecker(ac, returnXml, page, resultMsg.Search,
                    "Search:" + orgWord, null) == false)
                {
                    log(fname + " resultChecker() returned false"); return 0;
                }

                // Both tables come from the tab bound to event_key and fall back to the search tab
                // defaults when the key has no tab.
                Hashtable filterSnam = get_tabFilterSnam(event_key, TwTabMngr.str_Search);
                Hashtable filterText = get_tabFilterText(event_key, TwTabMngr.str_Search);

                string startStr = "<entry>";
                string endStr = "</entry>";
                // Entries are cut out by ordinal text search rather than an XML parser. Scanning
                // stops at the first <entry> without a closing tag, and s moves past each </entry>
                // so the next search starts after it.
                for (int s = 0; ;)
                {
                    int start = returnXml.IndexOf(startStr, s, StringComparison.Ordinal);
                    if (start < 0) break;
                    start += startStr.Length;

                    int end = returnXml.IndexOf(endStr, start, StringComparison.Ordinal);
                    if (end < 0) break;

                    int length = end - start;
                    // The while runs at most once and serves as a block that break can leave
                    // early: an empty entry, an id without a colon or a non-numeric id skips the
                    // entry without counting it.
                    while (length > 0)
                    {
                        KjString xml1 = new KjString(returnXml.Substring(start, length));

                        KjString writeIdS = new KjString(xml1.Xml_getElement("id", null));
                        // The Atom id is kept only after its last colon, so an id ending in
                        // ':12345' becomes 12345.
                        if (writeIdS.useLatter_lastIndexOf(':') == false) break;

                        long writeId = 0;
                        if (KjString.convertToInt64(writeIdS.String, ref writeId) == false) break;
                        if (writeId > nowWriteId_max) nowWriteId_max = writeId;

                        KjString authorS = new KjString(xml1.Xml_getElement("author", null));
                        KjString scrnameS = new KjString(authorS.Xml_getElement("name", null));
                        // Only the author name up to its first space is used as the screen name.
                        scrnameS.useFormer(' ');

                        // The title text passes through two entity converters in turn before the
                        // word filter sees it.
                        string text_str = xml1.Xml_getElement_wConv("title", "");
                        text_str = HttpAccess.convHtmlmetaToString(text_str);
                        text_str = webPageFormParams.convFromHtmlMetaToChar(text_str);

                        if (DebugNow)
                        {
                            log(fname + " writeId=" + writeIdS.String
                                + " scrname=" + scrnameS.String
                                + " text:" + KjString.CrLf + text_str);
                        }

                        // filtering returning false means the entry passed both filters; the whole
                        // entry XML, not just the text, is stored under the tab's page id.
                        if (filtering(tweets, resultMsg.Search,
                            ac.ScreenName, xml1.String, event_key,
                            filterSnam, scrnameS.String, filterText, text_str) == false)
                        {
                            string pageIdS = targetTab_get_pageIdStr(event_key);
                            tweets.add(pageIdS, resultMsg.Search,
                                ac.ScreenName, xml1.String, event_key);
                        }
                        // Counted even when filtered out, so the return value measures entries
                        // parsed, not entries shown.
                        nRet++;
                        break;
                    }
                    s = end + endStr.Length;
                }

                log(fname + " totoalCount=" + nRet
                    + ", tableCount=" + tweets.tableCount
                    + " writeId_max=" + nowWriteId_max
                    + " sinceMode=" + sinceMode);

                // Saving only a positive maximum means an empty or unparsable result never resets
                // the stored id for this word.
                if (nowWriteId_max > 0)
                {
                    ac.LatestId_set(latestId_key, nowWriteId_max);
                }

            }
            catch (Exception e1)
            {
                // An exception returns the entries counted so far; entries already added stay in
                // tweets and the latest id is not updated.
                eLog(fname + e1.ToString());
                return nRet;
            }

            if (DebugNow)
            {
                log(fname + KjString.str_End);
            }

            return nRet;
        }

        /// <summary>
        /// Runs the same search query as getXml_search but without since_id or page, and returns
        /// the raw Atom body, or null when the download fails or throws. Entries are not parsed,
        /// filtered or stored here.
        /// </summary>
        private string getXml_search_test(AccountContainer ac,
            string search_word, shRsltType resultType, out int entryCount)
        {
            string fname = "[getXml_search_test][" + search_word + "]";
            string ng;
            string returnXml = null;
            entryCount = 0;

            try
            {
                if (DebugNow)
                {
                    log(fname + KjString.str_Enter);
                }

                /* UTF-8でUrlエンコードする */
                if (EncDec.isAZaz09ASCII(search_word) == false)
                {
                    KjString search_wordS = new KjString(search_word);
                    ng = search_wordS.UrlEncodeX("UTF-8", true, null,
                        true, "%20");
                    search_word = ng;
                }

                string query_get = "http://search.twitter.com/search.atom?q="
                    + search_word;
                query_get += "&rpp=100";
                query_get += "&result_type=";
                if (resultType == shRsltType.mixed)
                {
                    /* 配信時間順（日本語が配信されないかも） */
                    query_get += "mixed";
                }
                else if (resultType == shRsltType.popular)
                {
                    /* 人気順（ファイナル・アンサー!＝全角記号が入った言葉はどこにいっちゃったんだろ。
                     * リアル・タイム検索においては全角記号は、半角に正規化されるようです） */
                    query_get += "popular";
                }
                else if (resultType == shRsltType.recent)
                {
                    /* 最近（日本語が配信されないかも） */
                    query_get += "recent";
                }

                log(fname + " query=" + query_get);

                HttpAccess httpAcc;
                ng = twitterSearch_httpGet(query_get, null, out httpAcc);
                if (ng.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                {
                    eLog(fname + ng); return null;
                }
                returnXml = httpAcc.PageTextBody;

                if (DebugNow)
                {
                    log(fname + " search.xml:" + KjString.CrLf + returnXml);
                }

                if (DebugNow)
                {
                    log(fname + KjString.str_End);
                }
            }
            catch (Exception e1)
            {
                eLog(fname + e1.ToString());
                return null;
            }

            return returnXml;
        }

        /// <summary>
        /// Downloads url and returns OK_PREFIX on success or an NG_PREFIX message on failure; the
        /// last HttpAccess used is handed back through acc so callers read the body from it.
        /// </summary>
        private string twitterSearch_httpGet(string url, string referer, out HttpAccess acc)
        {
            string fname = "[twitterSearch_httpGet]";
            acc = null;
            
            try
            {
                if (DebugNow)
                {
                    log(fname + KjString.str_Enter
                        + " Getting " + url + " Now...");
                }

                // At most 16 requests are made. Cookies received on each hop are kept in tcook and
                // sent with the next one, so a redirect chain that sets cookies can complete.
                const int RELOCATED_MAX = 16;
                string getUrl = url;
                TripleStr tcook = new TripleStr(TripleStr.Mode.CookieMode);
                int okCounter = 3;
                for ( int s = 0; s < RELOCATED_MAX; s++ )
                {
                    if (KjString.isNOZLS(getUrl))
                    {
                        return KjString.NG_PREFIX + " httpUrl is NOZLS";
                    }

                    // A fresh HttpAccess is made per hop, so the headers, the download notice
                    // delegate and the proxy route are set again for every redirect target.
                    acc = new HttpAccess(
                        oAuthTwit.oAuthTwitter.web_UserAgent,
                        getUrl,
                        referer, false, Env.WorkDir);
                    if (DebugNow) acc.log = _log;
                    acc.mDLG_notice = dlg_downloadNotice;
                    acc.dlg_NoticeUserInfo = "dummy";
                    acc.Header_AcceptLang = oAuthTwit.oAuthTwitter.web_AcceLang;
                    acc.Header_AcceptChar = "Shift_JIS,utf-8;q=0.7,*;q=0.7";
                    acc.Header_NoCache = false;

                    string accHost;
                    int accPort;
                    bool useConnPage;
                    // The proxy host and port are chosen per URL, so a redirect to another host
                    // may take a different route.
                    PROXY.getServer(getUrl, out accHost, out accPort, out useConnPage);
                    if (acc.init_getHeader(accHost, accPort, PROXY.AbsoluteURI, true) == false)
                    {
                        return KjString.NG_PREFIX + " init_getHeader() returned false";
                    }

                    acc.setCookie(tcook, getUrl);

		            if ( acc.getWebPage(60, 256, useConnPage) == false ) {
                        string errMsg = " ? getWebPage(), httpUrl=" + getUrl;
                        eLog(fname + errMsg); return KjString.NG_PREFIX + errMsg;
		            }
                    acc.receivedCookies(ref tcook);

                    /* 301/302 Relocated ? */
                    string nextUrl;
                    // isRelocated returning null means no redirect and ends the loop; an empty
                    // string repeats the request to the same URL; any other string becomes the
                    // next target.
                    nextUrl = acc.isRelocated(okCounter);
                    if ( nextUrl == null ) break;
                    if ( nextUrl.Length > 0 ) getUrl = nextUrl;

                    if ( DebugNow )
                    {
                        log( fname + "[" + s + "] TryLoop. httpUrl=" + getUrl );
                    }
                }
                if (DebugNow)
                {
                    log(fname + KjString.str_End);
                }
                // Both a normal break and the end of the 16 tries reach this success result, and
                // the caller then reads whatever page the last HttpAccess holds.
                return KjString.OK_PREFIX;
            }
            catch (Exception e1)
            {
                eLog(fname + e1.ToString());
                // Exceptions are reported as NG results, so callers handle them like any other
                // failed download.
                return KjString.NG_PREFIX + e1.ToString();
            }
        }
        #endregion

        #region 外部検索DB
        /// <summary>
        /// Fetches one page of results from the external search service and returns how many
        /// entries had a usable id and author name. maxId and minId are widened with each parsed
        /// id, and a value below 1 counts as unset, so a caller can pass 0 on the first page and
        /// keep the range across pages. When markId is positive and an entry carries that id,
        /// parsing stops there: that entry is neither counted nor added, and markId_found is set,
        /// letting the caller stop paging at tweets it already has.
        /// </summary>
        private int getXml_search_pcod(string event_key, AccountContainer ac,
            string searchword_jpn, int page, bool fast,
            long markId, out bool markId_found,
            ref twRecvInfo tweets,
            ref long maxId, ref long minId)
        {
            string fname = "[getXml_search_pcod]";
            string ng;
            int nRet = 0;
            markId_found = false;
            try
            {
                if (DebugNow)
                {
                    fname = fname + "[" + event_key + "][" + searchword_jpn + "]";

                    log(fname + KjString.str_Enter
                        + ", page=" + page
                        + ", fast=" + fast
                        + ", markId=" + markId);
                }

                if (tweets == null) tweets = new twRecvInfo(this);

                string returnXml = null;
                string keyw = searchword_jpn;
                if (EncDec.isAZaz09ASCII(searchword_jpn) == false)
                {
                    KjString searchwordS = new KjString(searchword_jpn);
                    keyw = searchwordS.UrlEncodeX("UTF-8", true, null,
                        true, "%20");
                }
                string query_get = "http://tweetsearch.example/search/search?query="
                    + keyw + "&rss";

                // Page 1 and below send no page parameter, which leaves the service on its first
                // page.
                if ( page > 1 )
                {
                    query_get = query_get + "&page=" + page;
                }

                if ( fast )
                {
                    query_get = query_get + "&fast";		// skip tag-filters
                }

                log(fname + " query=" + query_get);
                HttpAccess httpAcc;
                ng = twitterSearch_httpGet(query_get, "http://tweetsearch.example/search/", out httpAcc);
                if (ng.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                {
                    eLog(fname + ng); return 0;
                }
                returnXml = httpAcc.PageTextBody;

                if (DebugNow)
                {
                    log(fname + " RSS:" + KjString.CrLf + returnXml);
                }

                // An empty or null body is treated as no results rather than as an error.
                if (String.IsNullOrEmpty(returnXml))
                {
                    log(fname + " contents NOZLS"); return 0;
                }

                Hashtable filterSnam = get_tabFilterSnam(event_key, TwTabMngr.str_Search);
                Hashtable filterText = get_tabFilterText(event_key, TwTabMngr.str_Search);

                {
                    string startStr = "<entry>";
                    string endStr = "</entry>";
                    for (int s = 0; ; )
                    {
                        int start = returnXml.IndexOf(startStr, s, StringComparison.Ordinal);
                        if (start < 0) break;
                        start += startStr.Length;

                        int end = returnXml.IndexOf(endStr, start, StringComparison.Ordinal);
                        if (end < 0) break;
                        int length = end - start;
                        // s advances before the entry is parsed, so a break from the inner loop
                        // still moves on to the next entry.
                        s = end + endStr.Length;

                        KjString xml1 = new KjString(returnXml.Substring(start, length));
                        KjString writeId1 = new KjString(xml1.Xml_getElement("id", null));

                        // URL の最後の、数字を取り出す

                        while (true)
                        {

                            if (DebugNow)
                            {
                                log(fname + "[DEBUG] id=" + writeId1.String);
                            }

                            // The id is taken as the text after the last slash, so an entry URL
                            // ending in '/98765' gives 98765; a missing slash or an empty tail
                            // skips the entry.
                            if (writeId1.useLatter_lastIndexOf('/') == false) break;
                            if (writeId1.NOZLS) break;

                            long writeId = 0;
                            if (KjString.convToInteger64(writeId1.String, ref writeId) == false) break;

                            // The mark check comes before the range update, so the id the caller
                            // already has does not widen maxId or minId.
                            if (markId > 0)
                            {
                                if (markId == writeId)
                                {
                                    // mark found
                                    markId_found = true;
                                    break;
                                }
                            }

                            // Example: starting from maxId=0 and minId=0, ids 30, 50 and 40 leave
                            // maxId=50 and minId=30.
                            if (maxId < 1) maxId = writeId;
                            else if (maxId < writeId) maxId = writeId;

                            if (minId < 1) minId = writeId;
                            else if (minId > writeId) minId = writeId;

                            KjString authorS = new KjString(xml1.Xml_getElement("author", ""));

                            string scrname = authorS.Xml_getElement_wConv("name", "");
                            // An entry without an author name is skipped and not counted, although
                            // its id has already widened the range.
                            if (String.IsNullOrEmpty(scrname)) break;

                            string text_str = "";
                            KjString summaryS = new KjString(xml1.Xml_getElement_wConv("summary", ""));
                            // Only a summary beginning with '@' is cut after the colon and trimmed
                            // of spaces and line breaks, so '@name: hi' reaches the word filter as
                            // 'hi'.
                            if (summaryS.get_Item(0) == '@')
                            {
                                // "@name: some texts"
                                summaryS.useLatter(':');
                                summaryS.Trim("", KjString.SpCrLfChars);
                            }

                            text_str = HttpAccess.convHtmlmetaToString(summaryS.String);
                            text_str = webPageFormParams.convFromHtmlMetaToChar(text_str);

                            if (DebugNow)
                            {
                                log(fname + "[DEBUG] writeId=" + writeId1.String
                                    + " scrname=" + scrname
                                    + " text_str=" + text_str);
                            }

                            // Entries here are filtered and stored as resultMsg.Search2, where
                            // getXml_search uses resultMsg.Search.
                            if (filtering(tweets, resultMsg.Search2,
                                ac.ScreenName, xml1.String, event_key,
                                filterSnam, scrname, filterText, text_str) == false)
                            {
                                string pageIdS = targetTab_get_pageIdStr(event_key);
                                tweets.add(pageIdS, resultMsg.Search2,
                                    ac.ScreenName, xml1.String, event_key);
                            }
                            nRet++;
                            break;
                        }
                        // Once the mark is found, no further entries on this page are read.
                        if (markId_found) break;
                    }
                }

                log(fname + " entryCount=" + nRet
                    + " 最新writeId=" + maxId
                    + " 最古writeId=" + minId
                    + " markId_found=" + markId_found);

                if (DebugNow)
                {
                    log(fname + KjString.str_End);
                }
            }
            catch (Exception e1)
            {
                // An exception returns 0 even if entries were already added to tweets, and maxId
                // and minId keep whatever values they reached.
                eLog(fname + e1.ToString());
                return 0;
            }
            return nRet;
        }
        #endregion

        #region [冗長だけどオマジナイ]文字列の配列をHashTableに変換

        #region フィルタ取得Text
        /// <summary>
        /// 単語フィルタ取得(Text)
        /// </summary>
        /// <param name="event_key">イベントキー</param>
        /// <param name="def_pageIdstr">未登録タブならデフォルト使用する</param>
        /// <returns>Hashtable</returns>
        public Hashtable get_tabFilterText(string event_key,
            string def_pageIdstr)
        {
            // The lookup order is the table held by the tab manager, then one loaded by ScnFilter
            // for that page id, then an empty table, so a registered tab gets a non-null table
            // unless an exception occurs. A key with no tab uses def_pageIdstr instead: null or
            // empty gives null, and otherwise the result is whatever ScnFilter loads for it.
            string fname = "[get_tabFilterText]";

            try
            {
                if (DebugNow)
                {
                    fname = fname + "[" + event_key + "]";
                    log(fname + KjString.str_Enter);

                }
                string pageIdS = targetTab_get_pageIdStr(event_key);
                if (pageIdS != null)
                {
                    // タブ登録があった
                    Hashtable outTable = TwTabManager.get_tabFilterText(pageIdS);
                    if (outTable != null) return outTable;

                    outTable = ScnFilter.load_tabFilterText(pageIdS);
                    if (outTable != null) return outTable;

                    if (DebugNow)
                    {
                        log(fname + KjString.str_End
                        + " (returns dummy, タブ登録ありで、フィルタ無し, "
                        + pageIdS + ")");
                    }
                    // The empty table stands for a registered tab with no word filter. It differs
                    // from null, which only an unregistered tab without a default, or an
                    // exception, returns.
                    outTable = new Hashtable(); return outTable;
                }
                else
                {
                    if ( String.IsNullOrEmpty(def_pageIdstr) )
                    {
                        return null;
                    }
                    // タブ登録無し時は、指定したデフォルト使用
                    return ScnFilter.load_tabFilterText(def_pageIdstr);
                }
            }
            catch (Exception e1)
            {
                // Errors yield null, the same value as an unregistered tab with no default.
                eLog(fname + e1.ToString());
                return null;
            }
        }
        #endregion

        #region フィルタ取得SName
        /// <summary>
        /// ユーザ名フィルタ取得(SName)
        /// </summary>
        /// <param name="event_key">イベントキー</param>
        /// <param name="def_pageIdstr">未登録タブならデフォルト使用する</param>
        /// <returns>Hashtable</returns>
        public Hashtable get_tabFilterSnam(string event_key,
            string def_pageIdstr)
        {
            // Follows the same lookup order as get_tabFilterText, but for user-name tables,
            // reading TwTabManager.get_tabFilterSnam and then ScnFilter.load_tabFilterSnam.
            string fname = "[get_tabFilterSnam]";

            try
            {
                if (DebugNow)
                {
                    fname = fname + "[" + event_key + "]";
                    log(fname + KjString.str_Enter);

                }
                string pageIdS = targetTab_get_pageIdStr(event_key);
                if (pageIdS != null)
                {
                    // タブ登録があった
                    Hashtable outTable = TwTabManager.get_tabFilterSnam(pageIdS);
                    if (outTable != null) return outTable;

                    outTable = ScnFilter.load_tabFilterSnam(pageIdS);
                    if (outTable != null) return outTable;

                    if (DebugNow)
                    {
                        log(fname + KjString.str_End
                        + " (returns dummy, タブ登録ありで、フィルタ無し, "
                        + pageIdS + ")");
                    }
                    // An empty table marks a registered tab without a user-name filter.
                    outTable = new Hashtable(); return outTable;
                }
                else
                {
                    if (String.IsNullOrEmpty(def_pageIdstr))
                    {
                        return null;
                    }
                    // タブ登録無し時は、指定したデフォルト使用
                    return ScnFilter.load_tabFilterSnam(def_pageIdstr);
                }
            }
            catch (Exception e1)
            {
                eLog(fname + e1.ToString());
                return null;
            }
        }
        #endregion

        #endregion

    }
}
