/*
 * Runs one account's searches and its favourite and retweet fetches, filters each item and gathers
 * the survivors in a twRecvInfo that is then bound to a tab's grid. The fetchers share one
 * pattern: get the AccountContainer and its OAuth client, request XML, check it with
 * resultChecker, scan each status block by plain string search, read the id, screen name and text
 * through getFromXml_scrname and getFromXml_text, run filtering, and add the item tagged with the
 * target tab's page id. Where a source keeps a mark, the highest id seen is saved with
 * LatestId_set under a per-source key, and the next request starts from it. Grid binding and
 * unbinding move a per-page BindOrder counter from 0 to 1 and then back from 2 to 0. The
 * message-box path polls that counter until it reads 0 before it touches the grid.
 */
using System;
using System.Collections;
using System.Threading;
using System.Windows.Forms;

using oAuthTwit;

using TorveNix;
using KjTcpIp;
using KjUrlShortening;

namespace twitteryGirls
{
    public partial class twGirlsForm : Form
    {
        //============================================================================
        private void read_th_search2(string event_key)
        {
            string dbgName = "[read_th_search2]";
            try
            {
                // The event key is added to dbgName only when debugging, so the prefix on error
                // logs in the catch block differs with DebugNow.
                if (DebugNow)
                {
                    dbgName = dbgName + "[ev=" + event_key + "]";
                    log(dbgName + TorveNix.KjString.str_Enter);
                }

                // Without an account container the method returns at once: no request, no user
                // message and no bind.
                AccountContainer ac = MyAccounts.get_AccountContainer_NoAuth();
                if (ac == null)
                {
                    return;
                }

                // str_evkey starts as the whole event key and is cut at ':' by useLatter; its
                // String is then used as the search term, as the key for the saved mark and in
                // every user message.
                TorveNix.KjString str_evkey = new TorveNix.KjString(event_key);
                str_evkey.useLatter(':');
                bool fast = false;
                // A leading "f," turns on fast mode, which is passed unchanged to every page
                // request; the substring call removes those two characters so the term itself is
                // left.
                if (str_evkey.StartsWith("f,"))
                {
                    fast = true;
                    str_evkey.substring(2, true); //先頭の','まで取り除く
                }

                // The mark key is derived from the search term, so each term keeps its own
                // last-seen id; markId is handed to every page request so it can report when the
                // already-seen item is reached.
                string latestIdKey = AccountContainer.LatestIdKey_Search2(str_evkey.String);
                long markId = ac.LatestId(latestIdKey);

                twRecvInfo tweets = new twRecvInfo(this);

                // maxId and minId start at 0 and are passed by ref with the same tweets collection
                // to every page, so they accumulate over all pages fetched in this run.
                long maxId = 0;
                long minId = 0;
                // loopNum is both the loop counter and the page number requested, so at most 30
                // pages are read per run; after page 30 the loop simply ends with the last
                // page-progress message still shown.
                for (int loopNum = 1; loopNum <= 30; loopNum++)
                {
                    bool markIdfound;
                    int ret = getXml_search_pcod(event_key, ac, str_evkey.String, loopNum, fast, markId, out markIdfound, ref tweets, ref maxId, ref minId);
                    if (DebugNow)
                    {
                        log(dbgName + "[i=" + loopNum + "]" + " fast=" + fast + " markId=" + markId + " markIdfound=" + markIdfound + " tableCount=" + tweets.tableCount + " maxId=" + maxId + " minId=" + minId);
                        log(dbgName + "[i=" + loopNum + "] " + "getXml_search_pcod() returned " + ret);
                    }


                    // A return below 1 always ends paging; the two inner branches differ only in
                    // whether the NotFound text quotes markId, which it does when the mark was
                    // met.
                    if (ret < 1)
                    {
                        if (markIdfound)
                        {
                            // tableCount counts only the items that survived filtering across all
                            // pages, so a run can read items and still report NotFound if every
                            // one was filtered out.
                            if (tweets.tableCount < 1)
                            {
                                showUserMessage_cft(null, "Search2: NotFound \"" + str_evkey.String + "\" (" + markId + " 以降)  " + KjTime.convTicksToString(-1, ""), true);
                            }
                            else
                            {
                                showUserMessage_cft(null, "Search2: " + str_evkey.String + "  " + KjTime.convTicksToString(-1, ""), false);
                            }

                            break;
                        }
                        else
                        {
                            if (tweets.tableCount < 1)
                            {
                                showUserMessage_cft(null, "Search2: NotFound \"" + str_evkey.String + "\"  " + KjTime.convTicksToString(-1, ""), true);
                            }
                            else
                            {
                                showUserMessage_cft(null, "Search2: " + str_evkey.String + "  " + KjTime.convTicksToString(-1, ""), false);
                            }
                            break;
                        }
                    }
                    else
                    {
                        // With a positive return, paging stops when the mark was met, because
                        // older pages were already seen, or when read_ths_active has been cleared.
                        // Otherwise a progress message with the page number is shown and the next
                        // page is requested.
                        if (markIdfound)
                        {
                            if (tweets.tableCount < 1)
                            {
                                showUserMessage_cft(null, "Search2: NotFound \"" + str_evkey.String + "\" (" + markId + " 以降)  " + KjTime.convTicksToString(-1, ""), true);
                            }
                            else
                            {
                                showUserMessage_cft(null, "Search2: " + str_evkey.String + "  " + KjTime.convTicksToString(-1, ""), false);
                            }
                            break;
                        }
                        else if (this.read_ths_active == false)
                        {
                            break;
                        }
                        else
                        {
                            showUserMessage_cft(null, "Search2: page=" + loopNum + " " + str_evkey.String + "  " + KjTime.convTicksToString(-1, ""), true);
                        }
                    }
                }

                // maxId is filled only by getXml_search_pcod. While it is still 0 the saved mark
                // is left as it was, so the next run starts from the same markId.
                if (maxId > 0)
                {
                    ac.LatestId_set(latestIdKey, maxId, true);
                    if (DebugNow)
                    {
                        log(dbgName + " ac.LatestId_set(" + latestIdKey + ", " + maxId + ");");
                    }
                }


                // Binding needs both a still-active reader and at least one kept item. The label
                // passed to Bind carries the search term. The saved mark above is written before
                // this check, whatever read_ths_active is.
                if(read_ths_active && tweets.tableCount > 0)
                {
                    tweets.Bind("Search2: " + str_evkey.String);
                }

                if (DebugNow)
                {
                    log(dbgName + TorveNix.KjString.str_End);
                }
            }
            catch (Exception ex)
            {
                // Every exception is logged and swallowed, so the caller gets no signal and the
                // saved mark keeps whatever state it reached before the throw.
                eLog(dbgName + ex.ToString());
            }
        }


        //============================================================================
        private void read_th_search3(string event_key)
        {
            string dbgName = "[read_th_search3]";
            try
            {
                if (DebugNow)
                {
                    dbgName = dbgName + "[ev=" + event_key + "]";
                    log(dbgName + TorveNix.KjString.str_Enter);
                }

                // This uses the same account lookup as Search2, but the mark key comes from
                // LatestIdKey_Search3, so Search2 and Search3 keep separate marks for the same
                // term.
                AccountContainer ac = MyAccounts.get_AccountContainer_NoAuth();
                if (ac == null)
                {
                    return;
                }

                TorveNix.KjString str_evkey = new TorveNix.KjString(event_key);
                str_evkey.useLatter(':');

                string latestIdKey = AccountContainer.LatestIdKey_Search3(str_evkey.String);
                long markId = ac.LatestId(latestIdKey);

                twRecvInfo tweets = new twRecvInfo(this);

                long maxId = 0;
                long minId = 0;
                bool markIdfound;
                // Search3 makes a single gTwSearch.getXml_search call instead of paging. That call
                // receives markId and fills tweets, maxId and minId by ref in one pass.
                gTwSearch es = new gTwSearch(this);
                int ret = es.getXml_search(event_key, ac, str_evkey.String, markId, out markIdfound, ref tweets, ref maxId, ref minId);

                if (DebugNow)
                {
                    log(dbgName + " markId=" + markId + " markIdfound=" + markIdfound + " tableCount=" + tweets.tableCount + " maxId=" + maxId + " minId=" + minId);
                    log(dbgName + " getXml_search() returned " + ret);
                }

                // Any return of at least 1 is reported as that many new tweets. A return of 0 or
                // less gives the NotFound message, even when tweets holds items.
                if (ret < 1)
                {
                    showUserMessage_cft(null, "Search3: NotFound \"" + str_evkey.String + "\" " + KjTime.convTicksToString(-1, ""), true);
                }
                else
                {
                    showUserMessage_cft(null, "Search3: " + str_evkey.String + " (found " + ret + " new tweets) " + KjTime.convTicksToString(-1, ""), false);
                }

                // As in Search2, the mark moves only when the search produced a positive maxId,
                // with the same true flag passed to LatestId_set.
                if (maxId > 0)
                {
                    ac.LatestId_set(latestIdKey, maxId, true);
                    if(DebugNow)
                    {
                        log(dbgName + " ac.LatestId_set(" + latestIdKey + ", " + maxId + ");");
                    }
                }

                // The bind happens only while readers are active and something survived filtering.
                // The label prefix "Search3: " tells it apart from Search2 results on the same
                // term.
                if (read_ths_active && tweets.tableCount > 0)
                {
                    tweets.Bind("Search3: " + str_evkey.String);
                }

                if (DebugNow)
                {
                    log(dbgName + TorveNix.KjString.str_End);
                }
            }
            catch (Exception ex)
            {
                eLog(dbgName + ex.ToString());
            }
        }

        //============================================================================
        public void showGrBox1MsgBox_lth(int pageId)
        {
            try
            {
                // The page id is boxed into the parameter array and handed to Threader at priority
                // -1, so the caller returns at once. Any failure to create or start the thread is
                // silently ignored.
                Threader th = new Threader(new Threader.X(showGrBox1MsgBox_inside), new object[] { pageId });
                th.priority = -1;
                th.go();
            }
            catch { }
        }

        private void showGrBox1MsgBox_inside(object[] prms)
        {
            string dbgName = "[showGrBox1MsgBox_inside]";
            try
            {
                // prms[0] must be a boxed int. Any other type makes the cast throw, and that is
                // caught and logged below.
                int pageId = (int)prms[0];
                if (DebugNow)
                {
                    dbgName = dbgName + "[pageId=" + pageId + "]";
                    log(dbgName + TorveNix.KjString.str_Enter);
                }

                //-------------------------------------------
                // BindOrderが０でない場合は、０になるまで待ちウェイトしておく
                bool waitEndFlag = false;
                TorveNix.MonitoredInt moi_BindOrder = BindOrderManager.get(pageId);
                // The wait polls BindOrder every 50 ms for up to 30000 ms, so at most 600 polls,
                // logging each one even when not debugging. It ends early as soon as the counter
                // reads 0, the state that dGridView_Bind and dGridView_unBind leave it in when
                // they finish.
                if (moi_BindOrder.Value != 0)
                {
                    int now = 0;
                    int TIMEOUT = 30000;
                    while (now < TIMEOUT)
                    {
                        log(dbgName + " BindOrderが０になるまで待つ…");
                        Thread.Sleep(50);
                        now += 50;
                        if (moi_BindOrder.Value == 0)
                        {
                            waitEndFlag = true;
                            break;
                        }
                    }
                }
                else
                {
                    waitEndFlag = true;
                }

                // A timeout is only logged. The message box is still shown afterwards, on whatever
                // state the grid is in.
                if (waitEndFlag == false)
                {
                    eLog(dbgName + " TIMEOUT! (BindOrderが０になりませんでした)");
                }

                DataGridView dGrid = null;
                // Page ids below 1 leave dGrid null, and that null is still passed on to
                // showGrBox1MsgBox.
                if (pageId >= 1)
                {
                    dGrid = TwTabManager.get_dGridview(pageId);
                }
                // showGrBox1MsgBox and the grid are handed to execDlg_p1 instead of being called
                // directly from this worker thread.
                this.execDlg_p1(new twGirlsForm.DLG_p1(showGrBox1MsgBox), dGrid);

                if (DebugNow)
                {
                    log(dbgName + TorveNix.KjString.str_End);
                }
            }
            catch (Exception ex)
            {
                eLog(dbgName + ex.ToString());
            }
        }



        private void showGrBox1MsgBox(object _dGrid)
        {
            try
            {
                // The as-cast gives null for anything that is not a DataGridView, and
                // dGridView_CellEnter_inside then receives that null. Any exception from it is
                // ignored.
                dGridView_CellEnter_inside(_dGrid as DataGridView);
            }
            catch { }
        }



        //============================================================================
        public void dGridView_unBind(int pageId)
        {
            string dbgName = "[dGridView_unBind][pageId=" + pageId + "]";
            try
            {
                // Unbinding uses the same BindOrder steps as dGridView_Bind, but without the
                // per-page bind lock and with 60000 ms limits on both waits.
                TorveNix.MonitoredInt moi_BindOrder = BindOrderManager.get(pageId);
                if (DebugNow) log(dbgName + " Try BindOrder to 1... now=" + moi_BindOrder.Value);
                // The counter is moved to 1 only from 0; this call blocks, polling every 50 ms,
                // until that happens or the limit passes.
                moi_BindOrder.setAifB_waiting(1, 0, 60000, 50, true);
                if (DebugNow) log(dbgName + " BindOrder==1 Now");

                // dlg_bind_dataSet gets null instead of a long name, which is the only difference
                // from the bind path in what the grid delegate receives.
                execDgridDlg(pageId, new twGirlsForm.DLG_p2(dlg_bind_dataSet), null);

                // The short sleep comes between issuing the grid delegate and the second wait.
                // That wait needs the counter to read 2 before it is set back to 0, the idle value
                // that showGrBox1MsgBox_inside polls for.
                Thread.Sleep(50);
                moi_BindOrder.setAifB_waiting(0, 2, 60000, 50, true);
                if (DebugNow) log(dbgName + " BindOrder==0 Now");
            }
            catch { }
        }

        //============================================================================
        public void dGridView_Bind(int pageId, string longName)
        {
            string dbgName = "[dGridView_Bind]";
            try
            {
                if (DebugNow)
                {
                    dbgName = dbgName + "[pageId=" + pageId + "][" + longName + "]";
                    log(dbgName + TorveNix.KjString.str_Enter);
                }

                if (DebugNow) log(dbgName + " " + "pageId="+pageId+" をBindロックします...");
                // The per-page locker makes binds of the same page run one at a time. Both
                // BindOrder waits happen inside it, so a second bind for that page blocks until
                // the first has seen the counter return to 0 or timed out.
                lock (this.TwTabManager.getBindFuncLocker(pageId))
                {
                    if (DebugNow) log(dbgName + " " + "pageId=" + pageId + " をBindロックしました");

                    //--------------------------------------------
                    TorveNix.MonitoredInt moi_BindOrder = BindOrderManager.get(pageId);
                    if (DebugNow) log(dbgName + " Try BindOrder to 1... now=" + moi_BindOrder.Value);
                    // The bind waits up to 40000 ms for the counter to be 0 before setting it to
                    // 1. An unbind in progress on the same page holds it at 1 or 2 and so delays
                    // this step.
                    moi_BindOrder.setAifB_waiting(1, 0, 40000, 50, true);
                    if (DebugNow) log(dbgName + " BindOrder==1 Now");
                    // longName is passed through to dlg_bind_dataSet, which is run for this page
                    // by execDgridDlg.
                    execDgridDlg(pageId, new twGirlsForm.DLG_p2(dlg_bind_dataSet), longName);


                    Thread.Sleep(50);
                    if (DebugNow) log(dbgName + " " + "pageId="+pageId+" をBindロック中、BindOrder値が２になるのを待ちます(最大15秒)...");
                    // The return to 0 waits for the value 2 for at most 15000 ms, which is shorter
                    // than the unbind limit. The lock is released only after this call returns.
                    moi_BindOrder.setAifB_waiting(0, 2, 15000, 50, true);
                }

                if (DebugNow) log(dbgName + " BindOrder==0 Now (pageId=" + pageId + " のBindロック解除)");

                if (DebugNow)
                {
                    log(dbgName + TorveNix.KjString.str_End);
                }
            }
            catch (Exception ex)
            {
                eLog(dbgName + ex.ToString());
            }
        }



        //============================================================================
        private int getXml_favorites(AccountContainer ac, string tg_scrname, string event_key, int page, ref twRecvInfo tweets)
        {
            // dbgName reads ac.LongName before the try block, so a null ac throws to the caller
            // instead of being logged.
            string dbgName = "[getXml_favorites][" + ac.LongName + "][" + tg_scrname + "]";
            int total_count = 0;
            try
            {
                if (DebugNow)
                {
                    log(dbgName + KjString.str_Enter);
                }

                // tweets is passed by ref, so a null collection is replaced here and the caller
                // sees the new one.
                if (tweets == null)
                {
                    tweets = new twRecvInfo(this);
                }

                resultMsg kind = resultMsg.Favorites;
                oAuthTwit.oAuthTwitter oAuth = ac.get_oAuthTwitter();
                if (oAuth == null)
                {
                    return 0;
                }

                //---------------------

                string url;
                // With no target screen name the account's own favourites are requested, otherwise
                // the named user's. The page number is the only request parameter, and no saved
                // mark is read or written for favourites.
                if (String.IsNullOrEmpty(tg_scrname))
                {
                    url = "http://api.twitter.com/1/favorites.xml";
                }
                else
                {
                    url = "http://api.twitter.com/1/favorites/" + tg_scrname + ".xml";
                }
                string prms = "page=" + page;		//取得するページNo

                int httpStatus;
                string f = oAuth.oAuthWebRequest(oAuthTwit.oAuthTwitter.Method.GET, url, prms, out httpStatus);
                // The full response is logged even when DebugNow is off.
                log(dbgName + " " + url + ":" + TorveNix.KjString.CrLf + f);


                if (resultChecker(ac, f, 0, kind, ac.LongName, tg_scrname) == false)
                {
                    return 0;
                }

                // The tab name chosen here, plain Favorites or Favorites plus "(@name)", selects
                // which name and text filter tables are loaded.
                string tabName = TwTabMngr.str_Favorites;
                if (String.IsNullOrEmpty(tg_scrname) == false)
                {
                    tabName += "(@" + tg_scrname + ")";
                }
                System.Collections.Hashtable h_filterSnam = get_tabFilterSnam(event_key, tabName);
                System.Collections.Hashtable h_filterText = get_tabFilterText(event_key, tabName);


                string tag_Start = "<status>";
                string tag_End = "</status>";
                // p1 is the search position. Each pass finds the next opening status tag, moves
                // past it, and finds the first closing tag after it. A missing tag of either kind
                // ends the scan.
                int p1 = 0;
                while (true)
                {
                    p1 = f.IndexOf(tag_Start, p1, StringComparison.Ordinal);
                    if (p1 < 0)
                    {
                        break;
                    }
                    p1 += tag_Start.Length;

                    int p2 = f.IndexOf(tag_End, p1, StringComparison.Ordinal);
                    if (p2 < 0)
                    {
                        break;
                    }

                    // The inner while works as a block that runs at most once. Each break leaves
                    // it early to skip one item, and an empty status element (len 0) is skipped
                    // entirely.
                    int len = p2 - p1;
                    while (len > 0)
                    {
                        TorveNix.KjString blk = new TorveNix.KjString(f.Substring(p1, len));
                        // blkRt keeps the retweeted_status element when there is one and is set to
                        // null otherwise, so the name and text helpers know to prefer the
                        // retweeted content.
                        TorveNix.KjString blkRt = new TorveNix.KjString(blk.Xml_getElement("retweeted_status", null));
                        if (blkRt.NOZLS)
                        {
                            blkRt = null;
                        }

                        string str_id = blk.Xml_getElement("id", null);

                        long id = 0;
                        // An id that does not parse as Int64 skips the item without counting it,
                        // and so does a missing screen name below.
                        if(TorveNix.KjString.convertToInt64(str_id, out id) == false)
                        {
                            break;
                        }

                        string scrname = getFromXml_scrname(blk, blkRt); 
                        if (scrname == null)
                        {
                            break;
                        }

                        string tweetText = getFromXml_text(blk, blkRt, "");


                        if (DebugNow)
                        {
                            log(dbgName + " writeId=" + str_id + " " + tweetText);
                        }

                        // filtering returns false for items to keep. Kept items are added with the
                        // page id of the tab that the event key targets.
                        if (filtering(tweets, kind, ac.ScreenName, blk.String, ac.LongName, h_filterSnam, scrname, h_filterText, tweetText) == false)
                        {
                            string pageIdStr = targetTab_get_pageIdStr(event_key);
                            tweets.add(pageIdStr, kind, ac.ScreenName, blk.String, ac.LongName);
                        }

                        // total_count counts every parsed item, kept or filtered. For example, 20
                        // statuses with 3 filtered give a return of 20 while tableCount grows by
                        // 17.
                        total_count++;
                        break; //ここは必ず１回しかループしない
                    }


                    // The next search starts just after this closing tag, so each status element
                    // is read once and in document order.
                    p1 = p2 + tag_End.Length;
                }


                log(dbgName + " totoalCount=" + total_count + ", tableCount=" + tweets.tableCount);
                log(dbgName + TorveNix.KjString.str_End);
                return total_count;
            }
            catch (Exception ex)
            {
                // On an exception the count reached so far is returned, and the items already
                // added stay in tweets.
                eLog(dbgName + ex.ToString());
                return total_count;
            }
        }



        //============================================================================
        private int getXml_retweetedByMe(string event_key, AccountContainer ac, ref twRecvInfo tweets)
        {
            string dbgName = "[getXml_retweetedByMe]";
            int retNum = 0;
            try
            {
                if (DebugNow)
                {
                    dbgName = dbgName + "[" + event_key + "][" + ac.LongName + "]";
                    log(dbgName + TorveNix.KjString.str_Enter);
                }

                if (tweets == null)
                {
                    tweets = new twRecvInfo(this);
                }


                //-------------------------------------------------------------
                resultMsg kind = resultMsg.RBM;
                long maxId = 0;
                oAuthTwit.oAuthTwitter oAuth = ac.get_oAuthTwitter();
                if (oAuth == null)
                {
                    return 0;
                }

                string url = "http://api.twitter.com/1/statuses/retweeted_by_me.xml";
                string prms = "";
                // A saved mark above 0 makes this an incremental request from that id; without one
                // a fixed count of 200 is asked for.
                long tweetId = ac.LatestId(AccountContainer.LatestIdKey_RBM);
                if (tweetId > 0)
                {
                    prms = "since_id=" + tweetId.ToString();		//最近に到着分以降
                }
                else
                {
                    prms = "count=200";		//個数指定
                }

                int httpStatus;
                string f = oAuth.oAuthWebRequest(oAuthTwit.oAuthTwitter.Method.GET, url, prms, out httpStatus);

                //-------------------
                if (DebugNow)
                {
                    log(dbgName + " retweeted_by_me.xml:" + TorveNix.KjString.CrLf + f);
                }

                // A failed result check returns 0 before any parsing, so the saved mark is not
                // changed.
                if (resultChecker(ac, f, 0, resultMsg.RBM, ac.LongName, null) == false)
                {
                    return 0;
                }

                // Retweets by the account are filtered with the Timeline tab's tables, not with a
                // tab of their own.
                System.Collections.Hashtable h_filterSnam = get_tabFilterSnam(event_key, TwTabMngr.str_Timeline);
                System.Collections.Hashtable h_filterText = get_tabFilterText(event_key, TwTabMngr.str_Timeline);


                string tag_Start = "<status>";
                string tag_End = "</status>";
                int p1 = 0;
                while (true)
                {
                    p1 = f.IndexOf(tag_Start, p1, StringComparison.Ordinal);
                    if (p1 < 0)
                    {
                        break;
                    }
                    p1 += tag_Start.Length;

                    int p2 = f.IndexOf(tag_End, p1, StringComparison.Ordinal);
                    if (p2 < 0)
                    {
                        break;
                    }

                    int len = p2 - p1;
                    while (len > 0)
                    {
                        TorveNix.KjString blk = new TorveNix.KjString(f.Substring(p1, len));
                        TorveNix.KjString blkRt = new TorveNix.KjString(blk.Xml_getElement("retweeted_status", null));
                        if (blkRt.NOZLS)
                        {
                            blkRt = null;
                        }
                        //---------------------

                        string str_id = blk.Xml_getElement("id", null);

                        long id = 0;
                        if(TorveNix.KjString.convertToInt64(str_id, out id) == false)
                        {
                            break;
                        }

                        // maxId is raised before the screen-name check and before filtering. For
                        // example, statuses 310, 305 and 300 with 310 filtered out still give
                        // maxId 310, so filtered items also advance the mark.
                        if (id > maxId)
                        {
                            maxId = id;
                        }

                        string scrname = getFromXml_scrname(blk, blkRt);
                        if (scrname == null)
                        {
                            break;
                        }

                        string tweetText = getFromXml_text(blk, blkRt, "");

                        if (DebugNow)
                        {
                            log(dbgName + " writeId=" + str_id + " " + tweetText);
                        }

                        // Kept items are tagged with the tab that the event key targets, even
                        // though the filters came from the Timeline tab.
                        if (filtering(tweets, kind, ac.ScreenName, blk.String, ac.LongName, h_filterSnam, scrname, h_filterText, tweetText) == false)
                        {
                            string pageIdStr = targetTab_get_pageIdStr(event_key);
                            tweets.add(pageIdStr, kind, ac.ScreenName, blk.String, ac.LongName);
                        }

                        // retNum counts parsed items with a screen name, filtered or not, in the
                        // same way as total_count in getXml_favorites.
                        retNum++;
                        break; //ここは必ず１回のループしかない
                    }


                    p1 = p2 + tag_End.Length;
                }


                //---------------
                if (DebugNow)
                {
                    log(dbgName + " totoalCount=" + retNum + ", tableCount=" + tweets.tableCount);
                }

                // The mark is saved with false as the third argument, unlike the true used by the
                // searches, and only when at least one id parsed.
                if (maxId > 0)
                {
                    ac.LatestId_set(AccountContainer.LatestIdKey_RBM, maxId, false);
                }

                if (DebugNow)
                {
                    log(dbgName + TorveNix.KjString.str_End);
                }
                return retNum;

            }
            catch (Exception ex)
            {
                eLog(dbgName + ex.ToString());
                return retNum;
            }
        }


        //============================================================================
        public string getFromXml_scrname(TorveNix.KjString blk, TorveNix.KjString blkRt)
        {
            try
            {
                // The retweeted status's screen_name wins when present, so a retweet is shown
                // under the original poster's name. Passing null as blk reads the retweet only.
                if (blkRt != null)
                {
                    string scrname_rt = blkRt.Xml_getElement_wConv("screen_name", null);
                    if (scrname_rt != null)
                    {
                        return scrname_rt;
                    }
                }


                if (blk == null)
                {
                    return null;
                }
                // Without a retweet name the outer block's screen_name is used. Any exception
                // gives null, which callers treat as "skip this item".
                return blk.Xml_getElement_wConv("screen_name", null);
            }
            catch
            {
                return null;
            }
        }

        //============================================================================
        public string getFromXml_text(TorveNix.KjString blk, TorveNix.KjString blkRt, string def)
        {
            try
            {
                string text = null;
                bool RTexist = false;
                // Text from retweeted_status takes priority, and RTexist records that it came from
                // there, so the prefix is added only to retweet text.
                if (blkRt != null)
                {
                    text = blkRt.Xml_getElement_wConv("text", null);
                    if (text != null)
                    {
                        RTexist = true;
                    }
                }


                if (text == null)
                {
                    if (blk != null)
                    {
                        text = blk.Xml_getElement_wConv("text", null);
                    }
                    // When neither block yields text, def is returned without the HTML
                    // conversions; callers here pass "".
                    if (text == null)
                    {
                        return def;
                    }
                }

                // Two separate conversions are applied in this order, first convHtmlmetaToString
                // and then convFromHtmlMetaToChar, to both plain and retweet text.
                text = KjTcpIp.HttpAccess.convHtmlmetaToString(text);
                text = KjTcpIp.webPageFormParams.convFromHtmlMetaToChar(text);

                // Retweet text is rebuilt with the original poster's name, "***" standing in when
                // none is found. For example, retweet text "hello" by abc becomes "RT @abc:
                // hello".
                if (RTexist)
                {
                    string scrname = getFromXml_scrname(null, blkRt);
                    if (scrname == null)
                    {
                        scrname = "***";
                    }

                    text = "RT @" + scrname + ": " + text;
                }

                return text;
            }
            catch
            {
                return def;
            }
        }


        //============================================================================
        private int getXml_retweetedToMe(string event_key, AccountContainer ac, ref twRecvInfo tweets)
        {
            // dbgName reads ac.LongName before the try block, so a null ac throws to the caller.
            string dbgName = "[getXml_retweetedToMe][" + event_key + "][" + ac.LongName +"]";
            int retNum = 0;
            try
            {
                if (DebugNow)
                {
                    log(dbgName + TorveNix.KjString.str_Enter);
                }

                //-------------------------------------------------------------
                string[] chk_scrnames = null;
                bool rtm_enable = ac.RTM_Enable;
                // With RTM enabled the list names people to exclude, and a null list means no name
                // check at all. With it disabled the list names the only people to include, and a
                // null list ends the method before any request.
                if (rtm_enable)
                {
                    chk_scrnames = ac.RTM_Enable_ExceptionalScrnames;
                }
                else
                {
                    chk_scrnames = ac.RTM_Disable_ExceptionalScrnames;
                    if (chk_scrnames == null)
                    {
                        if (DebugNow)
                        {
                            log(dbgName + TorveNix.KjString.str_End);
                        }
                        return 0;
                    }
                }


                if (tweets == null)
                {
                    tweets = new twRecvInfo(this);
                }


                //-------------------------------------------------------------
                resultMsg kind = resultMsg.RTM;
                long maxId = 0;
                oAuthTwit.oAuthTwitter oAuth = ac.get_oAuthTwitter();
                if (oAuth == null)
                {
                    return 0;
                }

                string url = "http://api.twitter.com/1/statuses/retweeted_to_me.xml";
                string prms = "";
                // A saved mark above 0 gives an incremental request; otherwise a count of 100 is
                // asked for, half the first-fetch size used for retweets by the account.
                long tweetId = ac.LatestId(AccountContainer.LatestIdKey_RTM);
                if (tweetId > 0)
                {
                    prms = "since_id=" + tweetId.ToString();		//最近に到着分以降
                }
                else
                {
                    prms = "count=100";		//個数指定
                }

                int httpStatus;
                string f = oAuth.oAuthWebRequest(oAuthTwit.oAuthTwitter.Method.GET, url, prms, out httpStatus);

                //-------------------
                if (DebugNow)
                {
                    log(dbgName + " retweeted_to_me.xml:" + TorveNix.KjString.CrLf + f);
                }

                if (resultChecker(ac, f, 0, resultMsg.RTM, ac.LongName, null) == false)
                {
                    return 0;
                }

                System.Collections.Hashtable h_filterSnam = get_tabFilterSnam(event_key, TwTabMngr.str_Timeline);
                System.Collections.Hashtable h_filterText = get_tabFilterText(event_key, TwTabMngr.str_Timeline);


                string tag_Start = "<status>";
                string tag_End = "</status>";
                int p1 = 0;
                while (true)
                {
                    p1 = f.IndexOf(tag_Start, p1, StringComparison.Ordinal);
                    if (p1 < 0)
                    {
                        break;
                    }
                    p1 += tag_Start.Length;

                    int p2 = f.IndexOf(tag_End, p1, StringComparison.Ordinal);
                    if (p2 < 0)
                    {
                        break;
                    }

                    int len = p2 - p1;
                    while (len > 0)
                    {
                        TorveNix.KjString blk = new TorveNix.KjString(f.Substring(p1, len));
                        // The retweeted status is copied out first and then deleted from blk.
                        // After that, id and screen_name reads on blk come from what is left of
                        // the outer status.
                        TorveNix.KjString blkRt = new TorveNix.KjString(blk.Xml_getElement("retweeted_status", null));
                        blk.Xml_delElement("retweeted_status", 0);
                        // A status with no retweeted_status is dropped before its id is read, so
                        // it never moves maxId.
                        if (blkRt.NOZLS)
                        {
                            break; //このループは必ず１回しか回らない
                        }

                        //---------------------

                        string str_id = blk.Xml_getElement("id", null);

                        long id = 0;
                        if(TorveNix.KjString.convertToInt64(str_id, out id) == false)
                        {
                            break;
                        }


                        // maxId is updated before the name check and filtering, so items skipped
                        // by either still advance the saved mark.
                        if (id > maxId)
                        {
                            maxId = id;
                        }

                        //-------------------

                        if(chk_scrnames != null)
                        {
                            // The name compared is the screen_name left in blk after the retweet
                            // was removed. It defaults to an empty string when absent, and the
                            // comparison ignores case.
                            string scrname_rt = blk.Xml_getElement("screen_name", string.Empty);
                            bool exist = false;
                            for(int i=0; i<chk_scrnames.Length; i++)
                            {
                                if(chk_scrnames[i].Equals(scrname_rt, StringComparison.OrdinalIgnoreCase))
                                {
                                    exist = true;
                                    break;
                                }
                            }

                            // Example: with RTM enabled and a list of "bob", a status whose outer
                            // name is Bob is skipped. With RTM disabled and the same list, only
                            // Bob's statuses get past this check.
                            if (rtm_enable)
                            {
                                if (exist)
                                {
                                    if (DebugNow)
                                    {
                                        log(dbgName + " SKIP scrname_rt=" + scrname_rt + " rtm_enable=" + rtm_enable + " matched=" + exist);
                                    }
                                    break; //スキップ
                                }
                                else
                                {
                                    if (DebugNow)
                                    {
                                        log(dbgName + " ADD  scrname_rt=" + scrname_rt + " rtm_enable=" + rtm_enable + " matched=" + exist);
                                    }
                                }
                            }
                            else
                            {
                                if (exist)
                                {
                                    if (DebugNow)
                                    {
                                        log(dbgName + " ADD  scrname_rt=" + scrname_rt + " rtm_enable=" + rtm_enable + " matched=" + exist);
                                    }
                                }
                                else
                                {
                                    if (DebugNow)
                                    {
                                        log(dbgName + " SKIP scrname_rt=" + scrname_rt + " rtm_enable=" + rtm_enable + " matched=" + exist);
                                    }
                                    break; //スキップ
                                }
                            }
                        }

                        // After the list check the display name and text come from the retweeted
                        // status through blkRt, so they show the original poster, not the name
                        // just compared.
                        string scrname = getFromXml_scrname(blk, blkRt);
                        if (scrname == null)
                        {
                            break;
                        }

                        string tweetText = getFromXml_text(blk, blkRt, "");

                        if (DebugNow)
                        {
                            log(dbgName + " writeId=" + str_id + " " + tweetText);
                        }

                        if (filtering(tweets, kind, ac.ScreenName, blk.String, ac.LongName, h_filterSnam, scrname, h_filterText, tweetText) == false)
                        {
                            string pageIdStr = targetTab_get_pageIdStr(event_key);
                            tweets.add(pageIdStr, kind, ac.ScreenName, blk.String, ac.LongName);
                        }

                        // retNum counts items that passed the list check and have a screen name,
                        // whether filtering kept them or not.
                        retNum++;
                        break; //ここは必ず１回のループしかない
                    }


                    p1 = p2 + tag_End.Length;
                }


                //---------------

                log(dbgName + " totoalCount=" + retNum + ", tableCount=" + tweets.tableCount);

                // The RTM mark is saved only when an id parsed, with the same false flag as the
                // retweeted-by-me mark.
                if (maxId > 0)
                {
                    ac.LatestId_set(AccountContainer.LatestIdKey_RTM, maxId, false);
                }

                log(dbgName + TorveNix.KjString.str_End);
                return retNum;

            }
            catch (Exception ex)
            {
                // On an exception the count so far is returned, but the mark update above is
                // skipped, so the next call repeats from the old mark.
                eLog(dbgName + ex.ToString());
                return retNum;
            }
        }

  } //class twGirlsForm
} //namespace
