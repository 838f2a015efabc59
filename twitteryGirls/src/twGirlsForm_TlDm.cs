/*
 * Maps watch events to tweet kinds and fetches one batch of the home timeline, mentions, direct
 * messages, another user's following timeline or a watched user's timeline through the account's
 * OAuth client. getXml_userTimeline picks the endpoint and latest-id key from tw_type, retries
 * server errors and checks the result, then cuts the XML into status or direct_message blocks.
 * Each block's id widens the batch's id range and its text can be copied into tw_text. The block
 * is then added to tweetInfo unless the my-tweets-only setting, reply skipping or the tab filters
 * drop it. Afterwards the largest id is stored in the account unless the event reads only once.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Timers;
using System.Threading;
using TorveNix;
using KjTcpIp;
using KjFormClassNs;
using oAuthTwit;

namespace twitteryGirls
{
    partial class twGirlsForm
    {

        /// <summary>
        /// Any other watch mode, or an exception while reading it, yields TwitType.None.
        /// </summary>
        public TwitType get_TwitType_byEvent(string event_key)
        {
            try
            {
                TwWatchInfo.Mode r = TwWatchInfo.getWatchMode_byEvent(event_key);
                if (r == TwWatchInfo.Mode.OTH_TL)
                {
                    return TwitType.HomeTL_Oth;
                }
                else if (r == TwWatchInfo.Mode.One)
                {
                    return TwitType.Tweets_All;
                }
                else if (r == TwWatchInfo.Mode.f_Public)
                {
                    return TwitType.Tweets_Public;
                }
                else
                {
                    return TwitType.None;
                }
            } catch {
                return TwitType.None;
            }
        }
        /// <summary>
        /// Returns how many blocks had a numeric id and a screen name, or 0 when no OAuth client
        /// exists or the result check fails. minId comes back as the smallest id parsed, or -1 when
        /// none parsed.
        /// </summary>
        private int getXml_userTimeline(int page, string event_key,
            AccountContainer ac,
            TwitType tw_type, long sinceId, long maxId,
            out long minId,
            ref twRecvInfo tweetInfo,
            StringUtil tw_text = null)
        {
            string fname = "[getXml_userTimeline]";
            int nRet = 0;
            minId = -1;
            try
            {
                if (DebugNow)
                {
                    fname = fname + "[ev=" + event_key + "][type=" + tw_type + "][page=" + page + "]";
                    log(fname + KjString.str_Enter
                        + ", sinceId=" + sinceId
                        + " maxId=" + maxId
                        + " longName=" + ac.LongName
                        );
                }

                oAuthTwitter oAuth0 = ac.get_oAuthTwitter();
                if (oAuth0 == null) return nRet;

                if (tweetInfo == null) tweetInfo = new twRecvInfo(this);

                resultMsg te = resultMsg.Timeline;
                long nowWriteId_max = 0;
                string latestId_key = null;
                string urlS = null;
                string watch_scName = null;
                // With sinceId=5 and maxId=0 the string becomes 'since_id=5&count=200' once the
                // leading '&' is trimmed; values of 0 or less are left out.
                string queryS = "";
                if (sinceId > 0) queryS += "&since_id=" + sinceId.ToString();
                if (maxId > 0) queryS += "&max_id=" + maxId.ToString();
                queryS += "&count=200";
                queryS = queryS.Trim(new char[] { '&' });

                if (tw_type == TwitType.HomeTL_My)
                {
                    // My Timeline
                    urlS = "http://api.twitter.com/1/statuses/friends_timeline.xml";
                    te = resultMsg.Timeline;
                    latestId_key = "";
                }
                else if (tw_type == TwitType.Mentions)
                {
                    // Mentions
                    urlS = "http://api.twitter.com/1/statuses/mentions.xml";
                    te = resultMsg.Mentions;
                    latestId_key = AccountContainer.LatestIdKey_MENTIONS;
                }
                else if (tw_type == TwitType.Mentions_All)
                {
                    urlS = "http://api.twitter.com/1/statuses/mentions.xml";
                    te = resultMsg.Mentions;
                    latestId_key = AccountContainer.LatestIdKey_MENTIONSALL;
                }
                else if (tw_type == TwitType.DM)
                {
                    // DM
                    urlS = "http://api.twitter.com/1/direct_messages.xml";
                    te = resultMsg.DM;
                    latestId_key = AccountContainer.LatestIdKey_DM;
                }
                else if (tw_type == TwitType.DM_All)
                {
                    urlS = "http://api.twitter.com/1/direct_messages.xml";
                    te = resultMsg.DM;
                    latestId_key = AccountContainer.LatestIdKey_DMALL;
                }
                else if (tw_type == TwitType.HomeTL_Oth)
                {
                    // Other's Timeline
                    urlS = "http://api.twitter.com/1/statuses/following_timeline.xml";
                    te = resultMsg.FollowingTL;
                    // Other users' timelines and watched timelines take the target screen name
                    // from the watch event and store their latest id under a key built from
                    // event_key, so each watch keeps its own position.
                    string watchTarget = TwWatchInfo.getTargetScrname(event_key);
                    latestId_key = AccountContainer.LatestIdKey_Watch(event_key);
                    if (queryS.Length > 0) queryS += "&";
                    queryS += "screen_name=" + watchTarget;
                    watch_scName = watchTarget;
                }
                else
                {
                    // 定点監視（フォロワー無関係で、アクセス可能なツイートをすべて表示する）
                    urlS = "http://twitter.com/statuses/user_timeline.xml";
                    // Every type not named above, including Tweets_All, Tweets_Public and None,
                    // falls through to the user timeline of the watched screen name.
                    te = resultMsg.Watch;
                    string watchTarget = TwWatchInfo.getTargetScrname(event_key);
                    latestId_key = AccountContainer.LatestIdKey_Watch(event_key);
                    if (queryS.Length > 0) queryS += "&";
                    queryS += "screen_name=" + watchTarget;
                    watch_scName = watchTarget;
                }
                string xmlReceived = "";
                int nHttpStatus = 0;
                // Up to six attempts are made while the result starts with NG_PREFIX followed by
                // 5, with 250 ms pauses between them; any other result, success or not, ends the
                // loop at once.
                for (int s = 0; s < 6; s++)
                {
                    xmlReceived = oAuth0.oAuthWebRequest(oAuthTwitter.Method.GET, urlS, queryS, ref nHttpStatus);
                    if (DebugNow)
                    {
                        log(fname + "[Try=" + s + "] " + urlS + ":" + KjString.CrLf
                         + xmlReceived);
                    }
                    if (xmlReceived.StartsWith(KjString.NG_PREFIX + "5", StringComparison.Ordinal) == false) break;
                    Thread.Sleep(250);
                }
                // On a failed check the method returns 0 without touching tweetInfo or the stored
                // latest id, after handling two special cases.
                if (resultChecker(ac, xmlReceived, page, te, ac.LongName, watch_scName) == false)
                {
                    // A 401 whose body mentions an incorrect signature triggers a new application
                    // login with the account's current client keys; the fetch itself is not
                    // repeated.
                    if ( xmlReceived.StartsWith(KjString.NG_PREFIX + "401:", StringComparison.Ordinal)
                    && xmlReceived.IndexOf(">Incorrect signature</", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Consumer Secret がまちがっていると、
                        // Incorrect Signature が返される
                        string res = this.appLogin_byCurrentClientKeys(ac);
                        log(fname + " appLogin_byCurrentClientKeys() returned " + res);
                    }
                    if (xmlReceived.StartsWith(KjString.NG_PREFIX + "403:", StringComparison.Ordinal))
                    {
                        // 権限なし
                        KjString xmlReceivedS = new KjString(xmlReceived);
                        // For a 403, only a message about direct message access raises the user
                        // notice. When the menu option to hide it is checked, checkMsg, its end
                        // handler and its label stay null while the short text is still passed.
                        string err_code = xmlReceivedS.Xml_getAttrValue("error", "code", 0);
                        string err_message = xmlReceivedS.Xml_getElement("error", String.Empty);
                        if (err_message.IndexOf("not allowed to access or delete your direct mess", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            string checkMsg = null;
                            PopupMessage.DispEndEventHandler endEv = null;
                            string checkMsg_lbl = null;
                            if ( File_Settings_pupMsg_off_badAppkeysForDM_tsmi.Checked == false )
                            {
                                checkMsg = "!【" + ac.LongName + "】 このユーザーで使用しているアプリケーションキーでは、DMを取得することはできません。" + KjString.CrLf
                                    + err_message + " code=" + err_code;
                                endEv = popupStop_e403c93_Ev;
                                checkMsg_lbl = "次からこのメッセージは表示しない";
                            }
                            showUserMessage_cft(false, checkMsg, ac.LongName + ": " + err_message + " code=" + err_code, false,
                                null, endEv, checkMsg_lbl);
                        }
                    }
                    return 0;
                }

                bool ownTL_myTweetOnly = false;
                // The my-tweets-only setting applies only to the home timeline.
                if (tw_type == TwitType.HomeTL_My && ac.MyTweetOnly == true) ownTL_myTweetOnly = true;
                if (DebugNow)
                {
                    log(fname + " user_timeline.myTweetOnly=" + ownTL_myTweetOnly);
                }
                // Filter tables fall back to the timeline tab defaults when the event has no tab.
                Hashtable filterSnam = get_tabFilterSnam(event_key, TwTabMngr.str_Timeline);
                Hashtable filterText = get_tabFilterText(event_key, TwTabMngr.str_Timeline);

                {
                    string startStr = "<status>";
                    string endStr = "</status>";
                    // Direct messages arrive as direct_message elements, and every other type as
                    // status elements.
                    if (tw_type == TwitType.DM || tw_type == TwitType.DM_All)
                    {
                        startStr = "<direct_message>";
                        endStr = "</direct_message>";
                    }
                    for (int s = 0; ; )
                    {
                        int start = xmlReceived.IndexOf(startStr, s, StringComparison.Ordinal);
                        if (start < 0) break;
                        start += startStr.Length;

                        int end = xmlReceived.IndexOf(endStr, start, StringComparison.Ordinal);
                        if (end < 0) break;

                        int length = end - start;
                        // The while runs at most once; break skips an empty block, a non-numeric
                        // id or a missing screen name, and such blocks are not counted.
                        while (length > 0)
                        {
                            KjString xml1 = new KjString(xmlReceived.Substring(start, length));
                            string writeId = xml1.Xml_getElement("id", null);
                            long writeId_int64 = 0;
                            if (!KjString.convertToInt64(writeId, ref writeId_int64)) break;

                            if (writeId_int64 > nowWriteId_max) nowWriteId_max = writeId_int64;
                            // minId starts at -1, so the first parsed id always sets it; for
                            // example, ids 90, 70 and 80 give minId 70 and nowWriteId_max 90.
                            if (minId < 0) minId = writeId_int64;
                            else if (minId > writeId_int64) minId = writeId_int64;

                            string scrname = getFromXml_scrname(xml1, null);
                            if (scrname == null)
                            {
                                break;
                            }
                            string konkyou = getFromXml_text(xml1, null, "");
                            // Every block with a screen name is copied into tw_text before any
                            // filtering, packed with the account, the sender and the text.
                            if (tw_text != null && xml1.Length > 0)
                            {
                                // テキストを保持する
                                string str_LtoL = xml1.String.Trim(KjString.SpCrLfLrmChars);
                                // Line breaks are normalized in three steps: CrLf pairs first, so
                                // each becomes one marker instead of two, then stray CR and LF,
                                // and finally every marker back to CrLf.
                                str_LtoL = str_LtoL.Replace(KjString.CrLf, "[?CRLF¿]");
                                str_LtoL = str_LtoL.Replace("\r", "[?CRLF¿]");
                                str_LtoL = str_LtoL.Replace("\n", "[?CRLF¿]");
                                str_LtoL = str_LtoL.Replace("[?CRLF¿]", KjString.CrLf);
                                tw_text.add(KjString.yinyangPack(ac.LongName, scrname, konkyou, str_LtoL));
                            }

                            if (DebugNow)
                            {
                                log(fname + "[DEBUG] writeId=" + writeId + " text_str=" + konkyou);
                            }

                            // With my-tweets-only on, only the account's own tweets are added, and
                            // the word, user-name and reply filters are all skipped.
                            if (ownTL_myTweetOnly)
                            {
                                // # つぶやきのみ
                                if (scrname.Equals(ac.ScreenName, StringComparison.Ordinal))
                                {
                                    // ON、かつ 自分のツイート
                                    string pageIdS = targetTab_get_pageIdStr(event_key);
                                    tweetInfo.add(pageIdS, te, ac.ScreenName, xml1.String, ac.LongName);
                                }
                            }
                            else
                            {
                                bool skipReply = false;
                                // # つぶやきしない人のリプライ非表示
                                if (event_key.StartsWith(Cmd_Watch2, StringComparison.Ordinal))
                                {
                                    // 定点リプ非表示モードの監視イベントなので
                                    string inReplyToScN = xml1.Xml_getElement("in_reply_to_screen_name", null);
                                    if (String.IsNullOrEmpty(inReplyToScN) == false)
                                    {
                                        // リプライツイート
                                        if (DebugNow)
                                        {
                                            log(fname + "[DEBUG] skip this, writeId=" + writeId + " in_reply_to_screen_name=" + inReplyToScN);
                                        }
                                        skipReply = true;
                                    }
                                }
                                // # フィルタ処理
                                if (skipReply == false && filtering(tweetInfo, te,
                                    ac.ScreenName, xml1.String, ac.LongName,
                                    filterSnam, scrname, filterText, konkyou) == false)
                                {
                                    string pageIdS = targetTab_get_pageIdStr(event_key);
                                    tweetInfo.add(pageIdS, te, ac.ScreenName, xml1.String, ac.LongName);
                                }
                            }
                            // Counted whether or not the block was added, as in the search
                            // fetchers.
                            nRet++;
                            break;
                        }
                        s = end + endStr.Length;
                    }
                }

                log(fname + " totalCount=" + nRet
                    + ", tableCount=" + tweetInfo.tableCount
                    + " writeId_max=" + nowWriteId_max
                    + " sinceId=" + sinceId
                    + " maxId=" + maxId
                    + " minId=" + minId
                    );
                // For once-mode events the latest id is not saved, so the next read under this key
                // starts from the id stored earlier.
                if (TwWatchInfo.OnceMode(event_key) == false)
                {
                    // １回読み込みモードの場合、最終書込み番号をライブラリに保存しない
                    if (nowWriteId_max > 0)
                    {
                        ac.LatestId_set(latestId_key, nowWriteId_max, false);
                    }
                }
                if (DebugNow)
                {
                    log(fname + KjString.str_End);
                }
            }
            catch (Exception e1)
            {
                eLog(fname + e1.ToString());
                // An exception returns the count reached so far; blocks already added stay in
                // tweetInfo, and minId keeps its current value.
                return nRet;
            }
            return nRet;
        }

    }
}
