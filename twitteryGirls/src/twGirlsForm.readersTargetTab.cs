/*
 * Runs the form's background workers that turn matured scheduled events into tab updates, plus the
 * helpers that map event keys to tabs. read3_th and read4_th each loop while read_ths_active is
 * set. They block on their own event list (timeEv3 for watch, timeEv4 for favorites) and pause
 * while their online flag is off. For each event they resolve the account from the text after ':',
 * page through the service into one twRecvInfo, and Bind it to a tab. The single-event methods for
 * user lists and search follow the same fetch-then-Bind pattern. The targetTab map from event key
 * to tab id string is shared by all of them, and every read or write of it happens under
 * targetTab.SyncRoot.
 */
using System;
using System.Windows.Forms;
using System.Threading;

using TorveNix;
using KjFormClassNs;
using KjUrlShortening;
using oAuthTwit;

namespace twitteryGirls
{
    public partial class twGirlsForm : Form
    {
        #region Watch予約イベントリスト スレッド read3_th /////////
        /// <summary>
        /// Worker loop for watch events, meant to run on its own thread until read_ths_active is
        /// cleared; exceptions end the thread after being logged.
        /// </summary>
        void read3_th()
        {
            string h = "[read3_th]";
            try
            {
                log(h + KjString.str_Enter);
                while (this.read_ths_active)
                {
                    if (DebugNow) { log(h + " Looping..."); }
                    string s;
                    // Waits until at least one event matures and returns them as a list; the outer
                    // loop only continues after such a batch or a wake-up.
                    StringUtil mEvents = timeEv3.getMaturedEvent_sync(true); // Blocking

                    // mEvents is never reassigned, so this drain loop ends only through a break:
                    // an empty batch or shutdown.
                    while (mEvents != null)
                    {
                        // While the worker is offline, matured events are held rather than
                        // dropped, and read_ths_active is checked every 500 ms. The break here
                        // leaves only this wait loop, so the next check is needed to leave the
                        // drain loop as well.
                        while (this.read3_th_online != true)
                        {
                            if (DebugNow) { log(h + " OFFLINE"); }
                            Thread.Sleep(500);
                            if (this.read_ths_active != true) { break; }
                        }

                        if (this.read_ths_active != true) { break; }

                        // Takes the next event key from the batch; null means the batch is used
                        // up.
                        if ((s = mEvents.getTop(true)) == null) { break; }

                        if (DebugNow) { log(h + " Matured: " + s); }

                        // Keys have the form prefix:payload. useLatter keeps the part after ':'
                        // and returns false when there is none, so keys without ':' are skipped
                        // silently.
                        KjString kjs = new KjString(s);
                        if (kjs.useLatter(':'))
                        {
                            // Element 0 of the unpacked payload is the account key; a null result
                            // means the payload could not be unpacked, and the event is ignored.
                            string[] watchMode_userId_key = KjString.yinyangUnpack(kjs.String);
                            if (watchMode_userId_key != null)
                            {
                                string userId_key = watchMode_userId_key[0];
                                // The key that stores the newest fetched id is derived from the
                                // whole event key s, not from the payload, so each watch event
                                // keeps its own position.
                                string latestId_key = AccountContainer.LatestIdKey_Watch(s);
                                AccountContainer ac = MyAccounts.get_AccountContainer_alt(userId_key, false);
                                if (ac == null) {
                                    s = h + " ac is null for " + userId_key;
                                    eLog(s);
                                    if (DebugNow) { MessageBox.Show(this, s); }
                                }
                                else
                                {
                                    // Once-mode events are removed from timeEv3 before fetching so
                                    // they cannot mature again; repeating watch events stay
                                    // scheduled.
                                    bool onceMode = TwWatchInfo.OnceMode(s);
                                    if (onceMode) { timeEv3.del_event_sync(s); }

                                    if (DebugNow)
                                    {
                                        log(h + " OnceMode=" + onceMode + ", event_key=" + s + " latestId_key=" + latestId_key);
                                    }

                                    twRecvInfo r = new twRecvInfo(this);
                                    // When the account's watch rate limit is not cleared (checked
                                    // with 240), nothing is fetched for this event and the user is
                                    // shown a notice; for a once-mode event, which was already
                                    // deleted, the run is lost.
                                    if (ac.RatelimitOverWatch_isCleared(240) != true) {
                                        log(h + " watch API RateLimitOver (規制中) ac.Name=" + ac.Name);
                                        showUserMessage_cft(null, ac.LongName + ": API RateLimitOver (規制中)", true);
                                    }
                                    else
                                    {
                                        if (DebugNow) { log(h + "[" + s + "] TL取得 getXml_userTimeline() 開始..."); }
                                        // A sinceId of 0 puts no lower bound on the request; only
                                        // repeating events resume from the stored latest id.
                                        long sinceId = 0; // ここが0だと、前回Event処理:get_uListTimelineの結果だけ処理
                                        if (!onceMode) {
                                            sinceId = ac.LatestId(latestId_key);
                                        }
                                        long maxId = 0;

                                        twGirlsForm.TwitType ty = get_TwitType_byEvent(s);

                                        // Pages backwards through the timeline, at most 29
                                        // requests. Each page reports its lowest id, and the next
                                        // page asks for ids strictly below it. For example, if
                                        // page 1 returns ids down to 1000, page 2 is requested
                                        // with maxId 999. Rows for every page gather in r.
                                        for (int i = 1; i < 30; i++) {
                                            long lowestId;
                                            int statusCount = getXml_userTimeline(i, s, ac, ty, sinceId, maxId, out lowestId, ref r);
                                            if (DebugNow)
                                            {
                                                log(h + "[TL i=" + i + "] sinceId=" + sinceId + " maxId=" + maxId
                                                    + " minId=" + lowestId + ",  statusCount=" + statusCount);
                                            }
                                            // An empty page (or an error count below 1) means
                                            // there is nothing older, so paging stops.
                                            if (statusCount < 1) { break; }

                                            maxId = lowestId - 1;
                                        }
                                        if (DebugNow) { log(h + " TL取得 tableCount=" + r.tableCount); }

                                        if (DebugNow) { log(h + " TL tableCount=" + r.tableCount); }
                                        // Binding happens only when at least one row was gathered,
                                        // so an empty fetch leaves the tab untouched.
                                        if (r.tableCount > 0)
                                        {
                                            StringUtil fkeys = null;
                                            // Bind puts the gathered rows into the tab; fkeys is
                                            // filled by Bind, and the returned string is only
                                            // logged.
                                            string ss = r.Bind("Update:" + (ac.LongName), ref fkeys); // <- 32bit
                                            if (DebugNow) { log(h + " tweets.Bind() returned " + ss); }

                                            if (fkeys != null)
                                            {
                                                // Only once-mode watch events hand each returned key
                                                // to Env.execWebApp; for repeating events fkeys is
                                                // left unused.
                                                if (TwWatchInfo.isWatchEvent(s))
                                                {
                                                    if (onceMode)
                                                    {
                                                        while ((ss = fkeys.getTop(true)) != null)
                                                        {
                                                            Env.execWebApp(ss);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Short pause before blocking again, also reached after a shutdown break.
                    Thread.Sleep(250);
                }

                log(h + " Exit Loop");

                // Marks the end of the thread for code waiting on read3_th_end; it is set only
                // when the loop exits normally, not after an exception.
                read3_th_end = true;
                log(h + KjString.str_End);
                
            }
            catch (Exception e) { eLog(h + e.ToString()); }
        }
        #endregion /////////

        #region Favorites予約イベントリスト スレッド read4_th /////////
        /// <summary>
        /// Worker loop for favorites events, built like read3_th but with its own list timeEv4, its
        /// own online flag read4_th_online and a longer idle pause.
        /// </summary>
        void read4_th()
        {
            string h = "[read4_th]";
            try
            {
                log(h + KjString.str_Enter);
                while (this.read_ths_active)
                {
                    if (DebugNow) { log(h + " Looping..."); }
                    string s;
                    StringUtil mEvents = timeEv4.getMaturedEvent_sync(true); // Blocking

                    while (mEvents != null)
                    {
                        while (this.read4_th_online != true)
                        {
                            if (DebugNow) { log(h + " OFFLINE"); }
                            Thread.Sleep(500);
                            if (this.read_ths_active != true) { break; }
                        }

                        if (this.read_ths_active != true) { break; }

                        if ((s = mEvents.getTop(true)) == null) { break; }

                        if (DebugNow) { log(h + " Matured: " + s); }
                        string userId_key = null;
                        string tg_scrname = null;

                        KjString kjs = new KjString(s);
                        if (kjs.useLatter(':'))
                        {
                            // A '☯' after the first character means the payload carries both the
                            // account key and a target screen name. Otherwise the whole payload is
                            // the account key and tg_scrname stays null.
                            if (kjs.cIndexOf('☯') > 0)
                            {
                                string[] keyName_tgScrname = KjString.yinyangUnpack(kjs.String);
                                // continue moves on to the next event in the batch; this event has
                                // not been deleted from timeEv4 at this point.
                                if (keyName_tgScrname == null) { continue; }
                                userId_key  = keyName_tgScrname[0];
                                tg_scrname  = keyName_tgScrname[1];
                            }
                            else {
                                userId_key = kjs.String;
                            }

                            AccountContainer ac = MyAccounts.get_AccountContainer_alt(userId_key, false);
                            if (ac == null)
                            {
                                s = h + " ac is null for @" + userId_key;
                                eLog(s);
                                if (DebugNow) { MessageBox.Show(this, s); }
                            }
                            else
                            {
                                // Unlike watch events, every favorites event with a known account
                                // is deleted at once, so each one runs a single time.
                                timeEv4.del_event_sync(s);

                                if (DebugNow)
                                {
                                    log(h + " event_key=" + s + " tg_scrname=" + tg_scrname);
                                }

                                twRecvInfo r = new twRecvInfo(this);
                                if (ac.RatelimitOverWatch_isCleared(240) != true) {
                                    log(h + " watch API RateLimitOver (規制中) ac.Name=" + ac.Name);
                                    showUserMessage_cft(null, ac.LongName + ": API RateLimitOver (規制中)", true);
                                }
                                else
                                {
                                    if (DebugNow) { log(h + "[" + s + "] Favorites取得開始..."); }
                                    int favCount = 0;
                                    // Requests pages numbered from 1, at most 49, and stops at the
                                    // first empty page. favCount totals the statuses across pages,
                                    // for example 20 + 20 + 5 = 45.
                                    for (int page = 1; page < 50; page++) {
                                        int statusCount = getXml_favorites(ac, tg_scrname, s, page, ref r);
                                        if (DebugNow)
                                        {
                                            log(h + "[Fav page=" + page + "] count=" + statusCount);
                                        }
                                        if (statusCount < 1) { break; }

                                        favCount += statusCount;
                                    }
                                    if (DebugNow)
                                    {
                                        log(h + "[" + s + "] FavoritesTL取得完了(" + favCount + "件)");
                                    }


                                    // With no favorites at all, the user gets a message naming the
                                    // target screen name when there is one; nothing is bound.
                                    if (favCount < 1)
                                    {
                                        string ss = "【" + ac.LongName + "】 ";
                                        if (!string.IsNullOrEmpty(tg_scrname)) { ss += "ユーザー @" + tg_scrname + " の"; }
                                        ss += "favoritesはありません";
                                        showUserMessage_cft(ss, ac.LongName + ": User @" + tg_scrname + " has no favorites", false);
                                    }

                                    if (DebugNow) { log(h + " Fav tableCount=" + r.tableCount); }
                                    if (r.tableCount > 0)
                                    {
                                        // The label passed to Bind is built from the account's
                                        // long name.
                                        r.Bind(ac.LongName + ": Update favorites"); // <- 32bit
                                    }
                                }
                            } // End if ac is not null
                        }
                    }

                    // Idle pause between batches, twice that of read3_th.
                    Thread.Sleep(500);
                }

                log(h + " Exit Loop");

                // Sets the same read3_th_end flag as the watch worker.
                read3_th_end = true;
                log(h + KjString.str_End);
            }
            catch (Exception e) { eLog(h + e.ToString()); }
        }
        #endregion /////////

        #region UserListのIdリストを同期取得するスレッド read_th_uListInit /////////
        /// <summary>
        /// Fetches the user lists of the account named by the text after ':' in event_key. An
        /// unknown account only logs an error.
        /// </summary>
        void read_th_uListInit(string event_key)
        {
            string h = "[read_th_uListInit][" + event_key + "]";
            try
            {
                if (DebugNow) { log(h + KjString.str_Enter); }
                KjString kjs = new KjString(event_key);
                kjs.useLatter(':');
                AccountContainer ac = MyAccounts.get_AccountContainer_alt(kjs.String, false);
                if (ac == null)
                {
                    eLog(h + " ac is null for " + kjs.String);
                    return;
                }

                // All list fetching and storing is done inside uList.collect_myUserlists.
                uList.collect_myUserlists(ac);

               if (DebugNow) { log(h + KjString.str_End); }
            }
            catch (Exception e) { eLog(h + e.ToString()); }
        }
        #endregion ---------

        #region UserListの処理スレッド read_th_uList /////////
        /// <summary>
        /// Fetches the timeline of one user list once. The payload after ':' unpacks to element 0,
        /// used both as the list argument and as the latest-id key, and element 1, the account key.
        /// </summary>
        void read_th_uList(string event_key)
        {
            string h = "[read_th_uList][" + event_key + "]";
            try
            {
                if (DebugNow) { log(h + KjString.str_Enter); }
                KjString kjs = new KjString(event_key);
                kjs.useLatter(':');
                string[] sname_userId = KjString.yinyangUnpack(kjs.String);

                // When unpacking fails, this indexing throws, and the catch below logs it.
                AccountContainer ac = MyAccounts.get_AccountContainer_alt(sname_userId[1], false);
                if (ac == null)
                {
                    eLog(h + " ac is null for " + sname_userId[1]);
                    return;
                }

                twRecvInfo r = new twRecvInfo(this);
                // Fetching resumes from the newest id stored under element 0, and pages are walked
                // backwards as in read3_th.
                long sinceId = ac.LatestId(sname_userId[0]);
                long maxId = 0;

                // User lists have their own rate limiter, separate from the watch one. When it is
                // not cleared, nothing is fetched, and only a log line is written.
                if (ac.RatelimitOverUlist_isCleared(240))
                {
                    // At most 9 pages; each next page asks for ids below the previous page's
                    // lowest, for example minId 500 gives maxId 499.
                    for (int i = 1; i < 10; i++)
                    {
                        long minId;
                        int statusCount = uList.getXml_uListTimeline(i, event_key, ac, sname_userId[0], sinceId, maxId, out minId, ref r);

                        log(h + "[UL i=" + i + "] sinceId=" + sinceId + " maxId=" + maxId + " minId=" + minId + " statusCount=" + statusCount);

                        if (statusCount < 1) { break; }

                        maxId = minId - 1;
                    }
                }
                else {
                    log(h + " uList API RateLimitOver (規制中) ac.Name=" + ac.Name);
                }

                log(h + " sinceId=" + sinceId + " tableCount=" + r.tableCount);
                if (r.tableCount > 0)
                {
                    // The tab label combines both unpacked parts, separated by a space.
                    r.Bind("uList:" + (sname_userId[0]) +" "+ (sname_userId[1]) ); // <- 32bit
                }
                if (DebugNow) { log(h + KjString.str_End); }
            }
            catch (Exception e) { eLog(h + e.ToString()); }
        }
        #endregion ---------
        #region TLタブ情報参照用 targetTab_info() [2016/10/12] /////////
        /// <summary>
        /// Builds one StringUtil list of tab identifiers from the sources chosen by flags, in the
        /// order current tabs, cache files, registered tabs. Returns an empty list when no source
        /// is chosen, and null when an exception occurs.
        /// </summary>
        public StringUtil targetTab_info(CTN_flags flags)
        {
            string h = "[targetTab_info]";
            string ss;
            StringUtil rslt = new StringUtil(null, 0);
            try
            {
                #region リクエストされたタブの取得 /////////
                if (DebugNow) { log(h + KjString.str_Enter); }

                // The open tabs are always read, even without Current, because the Closed step
                // needs them to tell open cache files from closed ones.
                StringUtil crTabs = TwTabManager.getInfo_twTabPageIds();
                if (crTabs == null) { crTabs = new StringUtil(null, 0); }
                if (DebugNow) { crTabs.dump(_log, h + "[currentTabs]"); }

                // Current TwTab
                if ((flags & CTN_flags.Current) == CTN_flags.Current) {
                    crTabs.copyInto(ref rslt);
                }

                // Cache ファイル名
                if ((flags & CTN_flags.Closed) == CTN_flags.Closed)
                {
                    // Each cache file name is split by KjFile.get_fInfStrings; sa[1] is used as
                    // the tab name and sa[2] as the extension.
                    StringUtil ssu = twDataSet.get_tabCacheFiles(true);
                    if (ssu != null)
                    {
                        while ((ss = ssu.getTop(true)) != null)
                        {
                            log(h + " Tab Cachefile: " + ss);
                            string[] sa = KjFile.get_fInfStrings(ss);
                            if (string.IsNullOrEmpty(sa[1]) != true) {
                                // For a backup file such as news.xml.bak, sa[1] is news.xml and
                                // sa[2] is bak. Removing the last four characters gives news, the
                                // same name the live news.xml yields.
                                if (string.IsNullOrEmpty(sa[2]) != true
                                    && sa[2].Equals("bak", StringComparison.OrdinalIgnoreCase) 
                                    && sa[1].EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) 
                                { // xml.bak は特別扱い
                                    sa[1] = sa[1].Substring(0, sa[1].Length - 4); // ".xml" 4文字消し
                                }

                                // A cache file whose tab is already open is passed to
                                // rslt.Contains_nM only when Current was also requested; with
                                // Closed alone, open tabs are left out.
                                if (crTabs.Contains(sa[1]))
                                {
                                    if (DebugNow)
                                    {
                                        log(h + "[Closed] Open済=" + sa[1]);
                                    }
                                    if ((flags & CTN_flags.Current) == CTN_flags.Current)
                                    {
                                        rslt.Contains_nM(sa[1]);
                                    }
                                }
                                else
                                {
                                    if (DebugNow) { log(h + "[Closed] Open未=" + sa[1]); }
                                    rslt.Contains_nM(sa[1]);
                                }
                            }
                        }
                    }
                }

                // Registed TwTab
                if ((flags & CTN_flags.RegistedTab) == CTN_flags.RegistedTab)
                {
                    // Holds the same SyncRoot lock as every other targetTab access, so the
                    // enumeration cannot meet a concurrent add or remove.
                    lock (targetTab.SyncRoot) // Begin lock
                    {
                        foreach (var item in targetTab.Keys)
                        {
                            string reg = targetTab[item] as string;
                            // Keys registered with an empty or non-string value contribute
                            // nothing.
                            if (string.IsNullOrEmpty(reg) != true) {
                                rslt.Contains_nM(reg);
                            }
                        }
                    } // End lock
                }

                // Filename mode prefix
                if ((flags & CTN_flags.RemoveFilemodePrefix) == CTN_flags.RemoveFilemodePrefix)
                {
                    // Walks rslt through fetchNext, which advances index and hands back the node
                    // holding the item in nx. Items that fileMode_getId recognises (result > 0)
                    // are replaced in that node by fileMode_getMidname; all others stay unchanged.
                    StringUtil tp = rslt;
                    StringUtil nx = null;
                    int index = -1;
                    for (; tp != null; tp = nx)
                    {
                        string kStr = null;
                        int i = tp.fetchNext(ref index, ref kStr, ref nx);
                        // Stops at the end of the list or at a null item.
                        if (i == tp.NullIndex || kStr == null) { break; }

                        if (fileMode_getId(kStr) > 0)
                        {
                            string s = fileMode_getMidname(kStr);
                            nx.replaceOneByLocalIndex(index, s);
                        }
                    }
                }

                if (DebugNow) { log(h + KjString.str_End); }
                return rslt;
                #endregion ---------
            }
            catch (Exception e) { eLog(h + e.ToString());
                // Callers have to handle null here separately from an empty list.
                return null;
            }
        }

        // 外部からの呼び出し対策に、別メソッド化
        // （ここで処理するとカーネルオブジェクトのロック期間がちょっと伸びる）
        public void targetTab_reg(string event_key, string pageId_str)
        {
            // Sets or clears the tab id string registered for event_key. A non-empty value
            // replaces any earlier one, and an empty or null value only removes the key.
            string h = "[targetTab_reg]";
            try
            {
                // Without a key there is nothing to register or clear.
                if (string.IsNullOrEmpty(event_key)) { return; }
                // An empty page id is treated like null, so the call only unregisters.
                if (string.IsNullOrEmpty(pageId_str)) { pageId_str = null; }

                lock (targetTab.SyncRoot) // Begin lock
                {
                    // リロードの場合、既にキーが登録されているので先にRemoveする
                    try
                    {
                        // Removing first makes a reload with the same key end with only the new
                        // value, and makes an unregister call leave no stale value.
                        if (targetTab.Contains(event_key))
                        {
                            targetTab.Remove(event_key);
                        }
                    }
                    catch { }

                    if (pageId_str != null)
                    {
                        targetTab[event_key] = pageId_str;
                        if (DebugNow)
                        {
                            log(h + " Registed: targetTab" +
                                "[" + event_key + "]=" + pageId_str);
                        }
                    }
                }  // End lock
            }
            catch (Exception e) { eLog(h + e.ToString()); }
        }

        // 登録無しでもキャッシュファイルが見つかるかもしれないので色々判定してチェックする
        public bool targetTab_checkReg(ref string pageId_str, bool chk_cacheName)
        {
            // Checks whether pageId_str names a known tab and, on success, rewrites it in place to
            // the spelling the program uses. Built-in names come first, then registered values,
            // and then, if chk_cacheName is set, cache files on disk. Any exception returns false.
            string h = "[targetTab_checkReg]";
            try
            {
                // An empty id is never known, and pageId_str is left unchanged.
                if (string.IsNullOrEmpty(pageId_str))
                {
                    return false;
                }
                else
                {
                    // Ids not recognised by fileMode_getId go through FilenameCharsConvert, so the
                    // later comparisons and file lookups use the converted form.
                    if (fileMode_getId(pageId_str) == 0) // <- 数値のみの識別子を受け付けない
                    {
                        pageId_str = KjString.FilenameCharsConvert(pageId_str, KjString.ccMode.ERROR);
                    }
                }
                // Built-in tab names match without regard to case and are replaced by their
                // canonical constants, for example timeline becomes TwTabMngr.str_Timeline.
                if (pageId_str.Equals(TwTabMngr.str_Timeline, StringComparison.OrdinalIgnoreCase))
                {
                    pageId_str = TwTabMngr.str_Timeline;
                    return true;
                }
                else if (pageId_str.Equals(TwTabMngr.str_Search, StringComparison.OrdinalIgnoreCase))
                {
                    pageId_str = TwTabMngr.str_Search;
                    return true;
                }
                else if (pageId_str.Equals(TwTabMngr.str_DM, StringComparison.OrdinalIgnoreCase))
                {
                    pageId_str = TwTabMngr.str_DM;
                    return true;
                }

                string regedPgstr;
                lock (targetTab.SyncRoot) // Begin lock
                {
                    // The first registered value equal to pageId_str, ignoring case, wins, and its
                    // stored spelling replaces the caller's.
                    foreach (var item in targetTab.Keys)
                    {
                        regedPgstr = targetTab[item] as string;
                        if (DebugNow)
                        {
                            log(h + " targetTab[" + item + "]=" + regedPgstr);
                        }
                        if (regedPgstr != null)
                        {
                            if (regedPgstr.Equals(pageId_str, StringComparison.OrdinalIgnoreCase))
                            {
                                pageId_str = regedPgstr; // Overwrite
                                return true;
                            }
                        }
                    }
                }  // End lock

                // このGirlsインスタンス内で登録されてない場合に、
                // Cacheファイルを探してみる
                if (chk_cacheName)
                {
                    // Cache directories are tried in a fixed order: the search cache with .xml,
                    // then the filter directory with .bin and then .tx.bin; the first hit decides
                    // the spelling.
                    if (targetTab_checkReg_checkCache(SearchCacheDir, ref pageId_str, ".xml")) { return true; }
                    if (targetTab_checkReg_checkCache(ScnFilter.FilterDir, ref pageId_str, ".bin")) { return true; }
                    if (targetTab_checkReg_checkCache(ScnFilter.FilterDir, ref pageId_str, ".tx.bin")) { return true; }
                }
                return false;
            }
            catch { return false; }
        }
        /// <summary>
        /// Confirms that dir holds pageId_str plus fname_tail and replaces pageId_str with the
        /// spelling found on disk. For example, news with .xml and a file NEWS.xml gives NEWS.
        /// Returns false when the file is missing, not listed, or an error occurs.
        /// </summary>
        private bool targetTab_checkReg_checkCache(string dir, ref string pageId_str, string fname_tail)
        {
            try
            {
                if (string.IsNullOrEmpty(pageId_str)) { return false; }
                string cacheFile = dir + "\\" + pageId_str + fname_tail;
                if (KjFile.Exists(cacheFile, false) != true) { return false; }
                // The existence check alone does not give the stored spelling, so the directory
                // listing is searched for the entry ending in '\' + name + tail.
                StringUtil flist = KjDir.get_fileList(dir, pageId_str + fname_tail);
                if (flist.Length < 1) { return false; } // 予想外だが、一応。

                string rply = null;
                int index = flist.getIndex_cmp('\\' + pageId_str + fname_tail, StringUtil.cmpMode.OpsMask_IndexerTop, ref rply);
                if (index == flist.NullIndex) { return false; }

                KjString kjs = new KjString(rply);
                // Keeps only the file name after the last '\'. The substring then cuts it to the
                // length of pageId_str, which drops the tail, for example NEWS.xml becomes NEWS.
                if (kjs.useLatter_lastIndexOf('\\') != true) { return false; }
                kjs.substring(0, pageId_str.Length, true);
                if (DebugNow) { log("[targetTab_checkReg_checkCache] kjs=" + kjs.String); }
                pageId_str = kjs.String;
                return true;
            }
            catch { return false; }
        }

        // event_key からタブNo を探す
        public string targetTab_get_pageIdStr(string event_key)
        {
            // Returns the tab id string for an event. Registered keys return their value;
            // otherwise the result is chosen from the key's prefix, and the timeline tab name is
            // the final default. Errors also give the timeline tab.
            string h = "[targetTab_get_pageIdStr]";
            string pageId_str = null;
            try
            {
                if (DebugNow)
                {
                    h += "[ev=" + event_key + "]";
                    log(h + KjString.str_Enter);
                }
                // 内部からの指定や、番兵対策
                if (string.IsNullOrEmpty(event_key))
                {
                    // An empty key is logged as an error, and in debug mode also shown in a
                    // message box, but still gets the timeline tab.
                    string ss = h + " event_key is NOZLS";
                    eLog(ss);
                    if (DebugNow) { MessageBox.Show(ss); }
                    return TwTabMngr.str_Timeline;
                }

                // Only the read is locked; all fallback work below runs outside the lock.
                lock (targetTab.SyncRoot) // Begin lock
                {
                    try {
                        if (targetTab.Contains(event_key)) {
                            pageId_str = targetTab[event_key] as string;
                        }
                    }
                    catch { }
                }  // End lock
                
                if (string.IsNullOrEmpty(pageId_str))
                {
                    string ss2 = " targetTab[" + event_key + "] is NOZLS";
                    if (DebugNow) { log(h + KjString.str_End + " (" + ss2 +")"); }

                    // Prefixes are tested in this order and the first match decides: DM commands,
                    // search commands, watch events, favorites, then timeline.
                    if (event_key.StartsWith(Cmd_DM, StringComparison.Ordinal)) { return TwTabMngr.str_DM; }
                    if (event_key.StartsWith(Cmd_DMALL, StringComparison.Ordinal)) { return TwTabMngr.str_DM; }
                    if (event_key.StartsWith(Cmd_Search, StringComparison.Ordinal)) { return TwTabMngr.str_Search; }
                    if (event_key.StartsWith(Cmd_Search2, StringComparison.Ordinal)) { return TwTabMngr.str_Search; }
                    if (event_key.StartsWith(Cmd_Search3, StringComparison.Ordinal)) { return TwTabMngr.str_Search; }
                    if (TwWatchInfo.isWatchEvent(event_key))
                    {
                        // A watch event maps to a name built from its mode text, made
                        // filename-safe, then a space, '@' and the target screen name.
                        TwWatchInfo.Mode mode = TwWatchInfo.getWatchMode_byEvent(event_key);
                        ss2 = KjString.FilenameCharsConvert(TwWatchInfo.WatchModeStr(mode), KjString.ccMode.ERROR);
                        return ss2 + " @" + TwWatchInfo.getTargetScrname(event_key);
                    }
                    if (event_key.StartsWith(Cmd_Favorites, StringComparison.Ordinal)) { return TwTabMngr.str_Favorites; }
                    if (event_key.StartsWith(Cmd_Timeline, StringComparison.Ordinal))
                    {
                        if (DebugNow) { log(h + " get default tab from confing..."); }
                        // For timeline events the rest of the key after Cmd_Timeline is the
                        // account key; a known account with a non-empty DefaultTab uses that tab,
                        // otherwise the timeline tab is returned.
                        ss2 = event_key.Substring(Cmd_Timeline.Length);
                        AccountContainer ac = MyAccounts.get_AccountContainer_alt(ss2, false);
                        if (ac != null) {
                            ss2 = ac.DefaultTab;
                            if (string.IsNullOrEmpty(ss2) != true) { return ss2; }
                        }
                    }
                    
                    // 周辺部分文字列では分からないので Timeline タブ
                    return TwTabMngr.str_Timeline;
                }
                else
                {
                    if (DebugNow) { log(h + KjString.str_End + " (" + pageId_str + ")"); }
                    return pageId_str;
                }
            }
            catch (Exception e) { eLog(h + e.ToString());
                if (DebugNow) { MessageBox.Show(h + e.ToString()); }
                return TwTabMngr.str_Timeline;
            }
        }

        // event_key から Id を取得する 必要なら新規生成
        // 生成時、pageId_str は変更ありになる
        public int targetTab_get(string event_key, out string pageId_str, out bool newTab)
        {
            // Returns the numeric page id of the tab registered for event_key and sets pageId_str
            // to its name. newTab is true when getOrCreate_TwTab_cft created the tab. An empty
            // key, no registration, no tab or an exception all return 2 with pageId_str set to the
            // search tab name.
            string h = "[targetTab_get]";
            pageId_str = null;
            newTab = false;
            try
            {
                if (DebugNow)
                {
                    h += "[ev=" + event_key + "]";
                    log(h + KjString.str_Enter);
                }
                // 内部からの指定や、番兵対策
                if (string.IsNullOrEmpty(event_key))
                {
                    // An empty key is not logged here, unlike in targetTab_get_pageIdStr, and uses
                    // the same fallback as the other failure cases.
                    pageId_str = TwTabMngr.str_Search;
                    return 2;
                }

                lock (targetTab.SyncRoot) // Begin lock
                {
                    try {
                        if (targetTab.Contains(event_key)) {
                            pageId_str = targetTab[event_key] as string;
                        }
                    }
                    catch { }
                }  // End lock

                if (string.IsNullOrEmpty(pageId_str))
                {
                    if (DebugNow) { log(h + KjString.str_End + " (event_keyに対応するpageId_strの登録無し)"); }
                    pageId_str = TwTabMngr.str_Search;
                    return 2;
                }

                // Passes false to getOrCreate_TwTab_cft, and newTab reports whether the tab is
                // new; the returned tab's PageId is the method's result.
                TwTab tt = twDataSet.getOrCreate_TwTab_cft(pageId_str, false, out newTab);
                if (tt == null) // 正確には、現段階ではusersタブが見つからなかったというだけの状況
                {
                    pageId_str = TwTabMngr.str_Search;
                    return 2;
                }
                
                if (DebugNow) { log(h + KjString.str_End + " (pageId=" + tt.PageId + ", pageId_str="+pageId_str+")"); }
                return tt.PageId;
            }
            catch (Exception e) { eLog(h + e.ToString());
                pageId_str = TwTabMngr.str_Search;
                return 2;
            }
        }
        #endregion ---------

        #region 検索処理スレッド read_th_search [2016/10/12] /////////
        /// <summary>
        /// Runs one search event with the account returned by get_AccountContainer_NoAuth. The
        /// query is the text after ':', and the result rows are bound to a tab labelled with the
        /// full event_key.
        /// </summary>
        void read_th_search(string event_key)
        {
            string h = "[read_th_search]";
            try
            {
                if (DebugNow)
                {
                    h += "[ev=" + event_key + "]";
                    log(h + KjString.str_Enter);
                }

                // Without such an account the search is skipped without any log entry.
                AccountContainer ac = MyAccounts.get_AccountContainer_NoAuth();
                if (ac == null) { return; }

                KjString kjs = new KjString(event_key);
                kjs.useLatter(':');

                bool ssm = false;
                // A stored latest id above 0 turns on since mode (ssm), which getXml_search
                // receives so that only newer results are requested.
                long sinceId = ac.LatestId(AccountContainer.LatestIdKey_Search(kjs.String));
                if (sinceId > 0) { ssm = true; }

                twRecvInfo r = new twRecvInfo(this);
                // At most 9 pages, always with the mixed result type.
                for (int page = 1; page < 10; page++)
                {
                    int entries = getXml_search(event_key,
                        ac, kjs.String, twGirlsForm.shRsltType.mixed, page, ssm, ref r);
                    // An empty page gets one retry: getXml_search_test runs first, then the same
                    // page is requested again. Only a second empty result stops paging, and the
                    // test call's own count is overwritten by the retry.
                    if (entries < 1)
                    {
                        if (DebugNow)
                        {
                            log(h + " getXml_search() returned " + entries);
                        }
                        getXml_search_test(ac, kjs.String, twGirlsForm.shRsltType.mixed, out entries);
                        entries = getXml_search(event_key,
                            ac, kjs.String, twGirlsForm.shRsltType.mixed, page, ssm, ref r);
                        if (entries < 1)
                        {
                            if (DebugNow) { log(h + " getXml_search() returned 0 again"); }
                            break;
                        }
                    }

                    log(h + " sinceMode=" + ssm + " entries=" + entries);
                    if (entries < 1) { break; }
                }

                if (DebugNow) { log(h + " tableCount=" + r.tableCount); }
                // With no rows gathered, nothing is bound and the tab stays as it was.
                if (r.tableCount > 0)
                {
                    r.Bind(event_key); // <- 32bit
                }
                if (DebugNow) { log(h + KjString.str_End); }
            }
            catch (Exception e) { eLog(h + e.ToString()); }

        }
        #endregion ---------

    }
}
