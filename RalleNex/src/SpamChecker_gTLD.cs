/*
 * Resolves an IP address to its whois network range, NetName, admin key, server, port and saved
 * reply text, and keeps the answers in a process-wide cache that is saved to and read from files.
 * The static half holds three structures that share one index space and one lock: ipRangeCache
 * holds the range as whois reported it, ipRangeCache2 holds the range used for lookups, and
 * ipRangeCacheInfo holds adminKey, server, port and the name of the saved reply file. Each
 * instance takes one IP and country code. gTLD_access answers at once from the cache, or starts a
 * background thread that queries a whois server, adds the answer to the cache and publishes it.
 * Callers read the results through the public Monitored fields. SpamChecker_gTLD_init must run
 * first so that the file paths and base directory are set before anything is loaded or saved.
 */
using System;
using System.Text;
using System.Threading;
using TorveNix;
using KjTcpIp;
namespace RalleNex
{
    ////////////////////////////////////////////////////////////////////////
    //  IPアドレスのネットレンジ情報(NetName, adminKey)を取得する ///////
    // 
    //  まず ipRangeCache を検索し，無ければ whois サーバへ問い合わせます．
    //  gTLD_access() を呼んでください．内部でnetNameやadminKeyを設定します.
    // .(whois への問い合わせは，別のthreadを起動して accessします).
    //
    public class SpamChecker_gTLD
    {
        /// <summary> ini_file の設定に利用 </summary>
        public static bool SpamChecker_gTLD_init(string casheFile, string casheFile2, string baseDir,
                                                 string workDir, 
                                                 string g, string kr, string jp, string ap, string v6) 
        {
            // The paths are stored before the directory check below, so they stay set even when
            // the method returns false.
            _casheFile = casheFile;   // "C:\hoge\BeldaVan.dat"  // 
            _casheFile2 = casheFile2;

            _baseDir = baseDir;       // "C:\hoge\"  // 最後は'¥'で終わる
            _workDir = workDir;       // 最後は'¥'で終わる

            // False means the base directory is missing. Nothing else here can fail, and the URL
            // templates keep their defaults.
            if ( ! KjDir.Exists(baseDir, true ) ) { return false; }

            if (KjString.StartsWith_ssC(g , 0 , "http://" ) ) { _gTLD_url = g; }
            if (KjString.StartsWith_ssC(kr, 0 , "http://" ) ) { _krnic_url = kr; }
            if (KjString.StartsWith_ssC(jp, 0 , "http://" ) ) { _jpnic_url = jp; }
            if (KjString.StartsWith_ssC(ap, 0 , "http://" ) ) { _apnic_url = ap; }
            if (KjString.StartsWith_ssC(v6, 0 , "http://" ) ) { _ipv6n_url = v6; }
            
            return true;
        }

        /// <summary> ipRangeCache 排他用のキー </summary>
        private static string ipRangeCacheLocker = "*";
        /// <summary> whois の結果(ネットレンジ, NetName)をcacheしておく. 
        ///  プロセス生存中保持し，ファイルへの保存・読込を行う.
        /// </summary>
        private static IpRangeDB ipRangeCache    = null;
        /// <summary> 検索用の ipレンジ. ipRangeCache と同じ index で同期を取る </summary>
        private static IpRangeDB ipRangeCache2    = null;

        /// <summary>
        /// The third parallel store for the cache. Slot tIdx holds adminKey, server, port text and
        /// the saved reply file name, in that order. It must be added to and deleted from at the
        /// same index as ipRangeCache and ipRangeCache2, under ipRangeCacheLocker.
        /// </summary>
        private static SSSutil ipRangeCacheInfo = null;

        /// <summary>
        /// Counts the entries read from _casheFile2 when the cache was first loaded. Those entries
        /// sit at the top of ipRangeCache, so save_ipRangeCache removes exactly this many from the
        /// top before writing. It stays -1 or 0 when that file could not be opened or was empty,
        /// and save then skips the removal.
        /// </summary>
        private static int _loadCountCache2 = 0;
        
        //------------------------------------------------------------
        //-------------------- static Methods ------------------------
        //
        //------------------------------------------------------------

        /// <summary> WhoisResultEventArgs の結果から NetName, NetRange, adminKey を取り出し，
        ///  ipRangeCache に登録する. 
        /// </summary>
        public static int ipRangeCache_add_Wrapper( WhoisResultEventArgs e, StringBuilder log)
        {
            // e.getNetName() yields [0]=NetName, [1]=range text, [2]=adminKey. When the name is
            // empty and e.changeResult() reports a switch to another result, the array is read
            // again from the changed result.
            string tHeader = "[ipRangeCache_add_Wrapper][" + e.Target + "]";
            string[] ary = e.getNetName();
            if (KjString.isNOZLS(ary[0]) && e.changeResult())
            {
                ary = e.getNetName();
            }

            if (log != null) {
                log.Append(tHeader);     log.Append("\r\n");
                log.Append(" inf[0]="); log.Append( ary[0] );     log.Append("\r\n");
                log.Append(" inf[1]="); log.Append( ary[1] );     log.Append("\r\n");
                log.Append(" inf[2]="); log.Append( ary[2] );     log.Append("\r\n");
                log.Append(" ResultIsChanged="+e.ResultIsChanged );     log.Append("\r\n");
            }

            
            // A NetName that IpRangeDB.isNICname accepts gets -10 and is not cached. The caller
            // still publishes it.
            if (IpRangeDB.isNICname(ary[0])) {
                if (log != null) {
                    log.Append(tHeader);
                    log.Append(" NetName is NIC. ipRangeCacheに追加しない");
                    log.Append("\r\n");
                }
                return -10;
            }
            // NetInfo takes the range text first and the name second. Any negative code from
            // ipRangeCache_add is passed back to the caller unchanged.
            NetInfo net = new NetInfo(ary[1], ary[0], 0);
            int stat = ipRangeCache_add(e.Target, net, ary[2], e.Server, e.Port, e.InfoString, log);
            if (stat >= 0) {
                if (log != null) {
                    log.Append(tHeader);
                    log.Append("[OK] ipRangeCacheに追加 (cacheIdx=" + stat + ")" );
                    log.Append("\r\n");
                }
                return stat;
            }

            if (log != null) {
                log.Append(tHeader);
                log.Append("[NG] ipRangeCacheには追加できませんでした (code=" + stat + ")" );
                log.Append("\r\n");
                // For code -5 the log also records where '-' sits in the range text.
                if (stat == -5) {
                    int rr = ary[1].IndexOf('-');
                    log.Append(" inf[1]=\"" + ary[1] + "\"  '-'の位置=" + rr);
                    log.Append("\r\n");
                }
            }
            return stat;
        }

        /// <summary> Whois の取得結果を ipRangeCache に登録する.
        /// 同じレンジが登録済の場合は最新のデータで置き換える.  </summary>
        /// <param name="ip">検索で使った IPv4Address : e.Target  は上でチェック済: e.haveNetRange()は上でチェック済</param>
        /// <param name="netInfo">ip_Whois の取得結果  </param>
        /// <param name="adminKey"> e.adminKey()の戻りが null でないのをチェック済.  </param>
        /// <param name="server">検索時connectしたServerのHostName: e.Server  </param>
        /// <param name="port">検索時connectしたServerのPort   : e.Port</param>
        /// <param name="info">appendInfo :e.InfoStringは上でチェック済   </param>
        public static int ipRangeCache_add(string ip, NetInfo netInfo, 
                string adminKey, string server, int port, string info, StringBuilder log)
        {
            // Returns the new shared cache index, -3 when adminKey is empty, or -4 when netInfo
            // failed to parse.
            string tHeader = "[ipRangeCache_add][" + ip + "]";
            if (KjString.isNOZLS(adminKey)) { return -3; }
            if (netInfo.isError) { return -4; }
            
            // convertNetRange derives, from the queried ip, the range used for lookups. When that
            // conversion fails, the whois range itself is used as the lookup range.
            NetInfo ipInfo = netInfo.convertNetRange(ip);
            if (ipInfo.isError) { 
                ipInfo = netInfo.duplicate();
            }
            
            // The raw whois text is written under _baseDir to a file named after the range, with
            // dots, backslashes, slashes and colons swapped for other characters. After that only
            // the relative name plus ".txt" is kept in the cache as info. This runs outside the
            // lock, so a second writer of the same range may overwrite the same file.
            if (KjString.notNOZLS(info)) {
                KjString fname = new KjString( netInfo.netRangeString(" - ") );
                fname.swap_chars("\\.", "_", true);
                fname.swap_str('/', "／", true);
                fname.Replace(":", "：", true);
                
                KjLog log2 = new KjLog(true, _baseDir, fname.String, "txt");
                log2.writeText_openAfresh("UTF-8", true);
                log2.writeText_noCRLF(info);
                log2.Close();
                info = fname.String + ".txt";
            }
            // Ensures the three stores exist before the lock is taken. load_ipRangeCache takes the
            // same lock itself.
            load_ipRangeCache(log);

            int newIdx = -8;

            lock ( ipRangeCacheLocker)
            {
                // An entry with the same lookup range is removed from all three stores at its
                // index before the new one is added. That keeps only the newest answer and keeps
                // the indexes aligned.
                int tIdx = ipRangeCache2.getIndexByNetRange_nM(ipInfo);
                if (tIdx != ipRangeCache2.NullIndex) {
                    // 最新のデータで常に更新...
                    ipRangeCache2.delete(tIdx);
                    ipRangeCache.delete(tIdx);
                    ipRangeCacheInfo.delete_nM(tIdx);
                }
                // The index from ipRangeCache is reused for the other two stores. That shared
                // index is how a lookup hit in ipRangeCache2 finds its whois range and info.
                tIdx = ipRangeCache.addNetRangeDirect_nM(netInfo);      // ->Whois結果の記録
                ipRangeCache2.addNetRangeDirectNs_nM(tIdx, ipInfo); // ipレンジ検索用. ipRangeCache と同期取るためにAdddirectNs()で登録
                ipRangeCacheInfo.putNS_nM(tIdx, adminKey, server, port.ToString(), info);

                newIdx = tIdx;
            }
            if (log != null) {
                log.Append(tHeader);
                log.Append(" Cache登録, tIdx="+ newIdx + " NetRange="+ netInfo.netRangeString("-") + " NetName=" + netInfo.NetName);
                log.Append("\r\n");
            }
            
            return newIdx;
        }

        /// <summary> ipRangeCache から ip の Whois 結果を返す. 見つからない場合null  </summary>
        public static WhoisResultEventArgs getIpRangeInfoFromCache(string ip_str, out string errorInfo, StringBuilder log)
        {
            errorInfo = null;
            // Only the address is parsed here. A malformed string gets errorInfo "NG: Bad ip_str"
            // and null.
            NetInfo ip = new NetInfo(ip_str, null, 0); // if isError=true;
            if (ip.isError) { errorInfo = "NG: Bad ip_str"; return null; }

            NetInfo  netInfo  = null;
            string[] aryInfo = null;
            load_ipRangeCache(log);
            lock ( ipRangeCacheLocker)
            {
                NetInfo tMatch = null;
                // getNarrowerRange picks, among the cached lookup ranges that contain ip, the
                // narrower one. The other two stores are then read at that same index while still
                // under the lock.
                int tIdx = ipRangeCache2.getNarrowerRange(ip, out tMatch);
                if (tIdx == ipRangeCache2.NullIndex) { errorInfo = "NG: Not found"; return null; }
                netInfo = ipRangeCache.getInfo_nM(tIdx);
                aryInfo = ipRangeCacheInfo.get_nM(tIdx);
            }
            if (aryInfo == null || netInfo == null) { errorInfo = "NG: Not found"; return null; }
            // aryInfo[3] is the saved reply file name. Without it there is no text to rebuild the
            // whois result from.
            if ( KjString.isNOZLS(aryInfo[3]) ) { errorInfo = "NG: Text is NOZLS"; return null;}

            KjLog log2 = new KjLog(_baseDir + "\\" + aryInfo[3], false);
            // The saved reply is read back line by line and becomes the body of a fresh
            // WhoisResultEventArgs. A missing or empty file yields null with the file name in
            // errorInfo.
            StringUtil lines = log2.readFile_flags(KjLog.rMode.Lines, 0);
            if (lines == null || lines.Length < 1) { errorInfo = "NG: No cache file. \"" + log2.FileName + "\" Ip=" + ip_str ; return null; }

            WhoisResultEventArgs e = new WhoisResultEventArgs(true, lines, null, ip_str, null, -1, null);
            // Port 43 is the standard whois port. It is used whenever the stored port text is not
            // a strict integer.
            int portX = 43;
            if (! KjString.convertToInt32_strict(aryInfo[2], ref portX)) { portX = 43; }
            e.setNetName(netInfo.NetName, netInfo.Ip0, netInfo.Ip1, aryInfo[0], aryInfo[1], portX);
            return e;
        }

        /// <summary> ipRangeCache をファイルに保存する. </summary>
        /// <param name="log">log ok(null) </param>
        public static int save_ipRangeCache(int saveLimit, StringBuilder log) 
        {
            string tHeader = "[save_ipRangeCache]";
            int rv =0;
            // Returns 0 when the cache was never loaded in this process. In that case the file is
            // left untouched.
            if (ipRangeCache == null) { return 0; }
            // The previous file is kept as .bak before the new one is written from scratch.
            KjFile.Rename(_casheFile, _casheFile+".bak", true);
            
            KjLog log2 = new KjLog(_casheFile, true);
            log2.writeText_open("UTF-8", true, "\r\n", false);
            
            if (log != null) { log.Append(tHeader + " Saving ipRange cashe...\r\n"); }
            
            lock ( ipRangeCacheLocker)
            {
                int i; 
                /// static なCache をunload 
                if (_loadCountCache2 > 0 ) {
                    // Entries from _casheFile2 were loaded first, so they are the top entries.
                    // They are removed here so that they are never written into _casheFile.
                    for (i=0; i< _loadCountCache2; i++)   { ipRangeCache.deleteTop(); }
                    if (log != null) { log.Append(tHeader + " Unload StaticCache "+_loadCountCache2+" items.\r\n"); }
                    _loadCountCache2 = 0;
                }
                /// Limit チェック
                if (saveLimit < ipRangeCache.Length ) {
                    if (log != null) { log.Append(tHeader + " SaveLimit Over (Limit="+saveLimit+")\r\n"); }
                    int del = ipRangeCache.Length - saveLimit;
                    if (del > 0) {
                        for (i=0; i< del; i++)  {  ipRangeCache.deleteTop(); }
                        if (log != null) { log.Append(tHeader + " " + del + "件削除\r\n"); }
                    }
                } else {
                    if (log != null) { log.Append(tHeader + " 削除なし (Length="+ipRangeCache.Length+", Limit="+saveLimit+")\r\n"); }
                }
                
                // The loop stops only when getTopInfo_nM reports no entry, so each pass takes the
                // top entry off. Saving therefore empties the in-memory ipRangeCache. Info slots
                // are also removed through getAndDelete_nM.
                for (; ; ) 
                {
                    int tIdx = -1;
                    NetInfo tNet = ipRangeCache.getTopInfo_nM(true, out tIdx);
                    if (tIdx == ipRangeCache.NullIndex || tNet == null) { break; }
                    NetInfo tNet2  = ipRangeCache2.getInfo_nM(tIdx);
                    string[] aryInfo = ipRangeCacheInfo.getAndDelete_nM(tIdx);
                    // A missing info slot is written as four empty fields, so each line still has
                    // the same column layout.
                    if (aryInfo == null) { aryInfo = new string[4] {"","","","" }; }

                    StringBuilder sb = new StringBuilder(256);
                    // Each record is: whois range, NetName, adminKey, server, port, info file,
                    // lookup range. Every field is followed by ",:;", and
                    // load_ipRangeCache_readFile reads back exactly this layout.
                    sb.Append(tNet.netRangeString(" - "));                    sb.Append(",:;");
                    sb.Append(tNet.NetName);                    sb.Append(",:;");
                    sb.Append(aryInfo[0]);                      sb.Append(",:;");    //adminKey
                    sb.Append(aryInfo[1]);                      sb.Append(",:;");    //server
                    sb.Append(aryInfo[2]);                      sb.Append(",:;");    //port
                    sb.Append(aryInfo[3]);                      sb.Append(",:;");    //info
                    if (tNet2 != null && ! tNet2.isError) { sb.Append(tNet2.netRangeString(" - ")); }     //ipRange
                    sb.Append(",:;");

                    log2.writeText_one( sb.ToString() );
                    rv ++;
                }
            }
            
            log2.Close();
            if (log != null) { log.Append(tHeader + " Saved "+ rv +" items. \r\n"); }
            return rv;
        }

        /// <summary> static. ipRangeCache を作り，
        /// 事前キャッシングしたファイルを読み込む. 作成済の場合は何もしない </summary>
        private static void load_ipRangeCache(StringBuilder log)
        {
            // Double-checked creation. The first test avoids the lock once the cache exists, and
            // the second test inside the lock stops two threads from both building it.
            if (ipRangeCache != null) { return; }
            lock ( ipRangeCacheLocker)
            {
                if (ipRangeCache != null) { return; }
                ipRangeCache    = new IpRangeDB(false);
                ipRangeCache2    = new IpRangeDB(false);
                ipRangeCacheInfo = new SSSutil();

                // _casheFile2 is read before _casheFile. Its entries therefore take the top slots,
                // which save_ipRangeCache relies on. Duplicate lookup ranges in the later file are
                // skipped, so the earlier file wins.
                int i = load_ipRangeCache_readFile(_casheFile2, log);
                _loadCountCache2 = i;
                      i = load_ipRangeCache_readFile(_casheFile, log);
            }
        }
        /// <summary> load_ipRangeCache() 内 で使う  </summary>
        private static int load_ipRangeCache_readFile(string fname, StringBuilder sb)
        {
            string tHeader = "[load_ipRangeCache_readFile][" + fname + "]";
            int rv = 0;
            if (sb != null) { sb.Append(tHeader + KjString.str_Enter + "\r\n"); }
            
            KjLog log = new KjLog(fname, false);
            // Returns -1 when the file cannot be opened. Otherwise it returns the number of
            // entries added.
            if (! log.readText_open("UTF-8")) { return -1; }
            
            while (true) {
                string line = log.ReadLine();
                if (line == null) { break; }
                StringUtil tokens = new StringUtil(null, 0);
                tokens.split_byString(line, ",:;" , true, "");
                // This while loop runs at most once per line. Each break skips the rest of that
                // line, and the final break ends the pass after a successful add. A line needs at
                // least a range and a name.
                while ( tokens.Length >= 2) {
                    // Spaces, tabs and the ideographic space U+3000 are trimmed from every token.
                    tokens.Trim(' ', '\t', '\u3000');
                    NetInfo tNet = new NetInfo( tokens[0], tokens[1], 0);
                    if ( tNet.isError) { break; }

                    NetInfo tNetIP = null;
                    // For a wide range the seventh column, the lookup range, must parse, or the
                    // line is dropped. For other ranges a bad or missing lookup range falls back
                    // to a copy of the whois range.
                    if (tNet.isWideRange) {
                        tNetIP = new NetInfo( tokens[6], null, 0);
                        if (tNetIP.isError) { 
                            if (sb != null) { sb.Append(tHeader + " NOT regist this, " + tokens[1] + " " + tokens[6] +"\r\n"); }
                            break; 
                        }
                    }else {
                        tNetIP = new NetInfo( tokens[6], null, 0);
                    } 
                    if (tNetIP == null || tNetIP.isError) { tNetIP = tNet.duplicate(); }

                    // A lookup range that is already cached is not added again, whether it came
                    // from this file or from the earlier one.
                    if (ipRangeCache2.isExistsSameRange_nM(tNetIP) ) { break; } // 同じレンジは加えない
                    
                    int tIdx =  ipRangeCache.addNetRangeDirect_nM(tNet);
                    // The index returned by ipRangeCache is reused for the info and lookup stores,
                    // so the three stay aligned.
                    if (tIdx == ipRangeCache.NullIndex) { break; }

                    rv ++;
                    ipRangeCacheInfo.putNS_nM(tIdx, tokens[2], tokens[3], tokens[4], tokens[5]);
                    ipRangeCache2.addNetRangeDirectNs_nM(tIdx, tNetIP);

                    break;
                }
            }
            log.Close();
            return rv;

        }
        
        /// <summary> ログ出力先  </summary>
        public TorveNix.DbgLog Log { get { return _log; } set { _log = value; } }

        /// <summary>
        /// Both helpers do nothing while no DbgLog is attached through the Log property.
        /// </summary>
        private void log (string str) { if (_log == null) { return; } _log.wLog("[gTLD]" + str); }
        private void eLog (string str, Exception ex) 
        { if (_log == null) { return; } 
          _log.wLog("[!][gTLD]" + str); 
          if (ex != null) { _log.wLog(" Exception Inf:" + ex.ToString() ); }
        }
        //============================================================

        private static string _casheFile  = null;
        /// <summary>
        /// Static pre-cache file. It is read first on load and never written by save_ipRangeCache.
        /// </summary>
        private static string _casheFile2 = null;
        /// <summary>
        /// Directory for the saved whois reply files. Cached info names are relative to it.
        /// </summary>
        private static string _baseDir    = null;
        /// <summary>
        /// Passed to WhoIs as its working directory.
        /// </summary>
        private static string _workDir    = null;

        //-----------  http:.../..  の KEY部分="IP_Address" を置換える。SpamChecker_gTLD_init() で 固有の Urlも反映される.  -

        public static string _gTLD_url   = "http://www.dnsstuff.com/tools/whois.ch?ip={{IP_ADDRESS}}&email=on";
        
        /// <summary>
        /// Each template has its {{IP_ADDRESS}} key replaced with the queried address.
        /// get_accessUrl chooses among them by country code.
        /// </summary>
        public static string _krnic_url  = "http://whois.nic.or.kr/whois/webapisvc?VALUE={{IP_ADDRESS}}"; 
        
        public static string _jpnic_url  = "http://whois.nic.ad.jp/cgi-bin/whois_gw?key={{IP_ADDRESS}}&lang=";
        public static string _apnic_url  = "http://www.apnic.net/apnic-bin/whois.pl?searchtext={{IP_ADDRESS}}";
        //----------------- Control Variables or Properties -----------------------------
        private string _ip    = null;
        /// <summary>
        /// Trimmed to its first whitespace-delimited token by the constructor. It is null when
        /// empty, and it selects the whois server in _gTLD_access_Go.
        /// </summary>
        private string _ccTld = null;
        private ProxySet _PROXY    = null;
        private DbgLog _log = null;
        /// <summary>
        /// Set by get_accessUrl in gTLD_access and by analysePage when following a further link.
        /// </summary>
        private string _url = null;
        
        /// <summary>
        /// The background whois thread. It is cleared when the thread ends or is aborted.
        /// </summary>
        private Thread _th  = null;
        
        //============================================================
        //============================================================
        //============================================================
        //------------ public ---- public ---- public -----------------

        /// <summary> have ResultIP </summary>
        public TorveNix.MonitoredString ipRange    = new TorveNix.MonitoredString(null); 
        /// <summary>
        /// Holds the worker's range, or its "NG:" text, until _gTLD_access_thread copies it into
        /// ipRange as its last step.
        /// </summary>
        private TorveNix.MonitoredString ipRangeResult    = new TorveNix.MonitoredString(null); 
        /// <summary> have netName </summary>
        public TorveNix.MonitoredString netName    = new TorveNix.MonitoredString("(void)");
        /// <summary> whoisからネットワーク管理者情報取得(Interpret結果取得) </summary>
        public TorveNix.MonitoredString adminKey   = new TorveNix.MonitoredString(null);

        /// <summary>
        /// These three are filled from the cache hit or from the whois answer. On a cache hit, info
        /// holds the full path of the saved reply file rather than its text.
        /// </summary>
        public TorveNix.MonitoredString server = new TorveNix.MonitoredString(null);
        public TorveNix.MonitoredInt    port   = new TorveNix.MonitoredInt(0);
        public TorveNix.MonitoredString    info   = new TorveNix.MonitoredString(null);

        
        /// <summary> ipRangeCache から取得できた場合 true </summary>
        public bool onCache;
        
        //------------------------------- Constructors ---------------------------------

        public SpamChecker_gTLD(string ip_string, string ccTld, KjTcpIp.ProxySet proxy)
        {
            _ip     = ip_string;
            KjString cctld = new KjString(ccTld);
            // Leading and trailing spaces, tabs and ideographic spaces are dropped. Text that is
            // blank after that becomes null.
            string tt = cctld.get_One(" \t\u3000", " \t\u3000");
            cctld.String = tt;
            if (cctld.NOZLS) { _ccTld = null; } else { _ccTld = cctld.String; }
            _PROXY  = proxy;
        }

        /// <summary> Finalizer </summary>
        ~SpamChecker_gTLD() { Dispose();}
        
        public void Dispose() { killThread();  }

        /// <summary>
        /// Any exception from aborting the thread is swallowed, and _th is cleared either way.
        /// </summary>
        public void killThread() { try { if (_th != null) { _th.Abort(); }} catch {} _th = null; }

        //============================================================
        //============================================================
        //============================================================

        public bool gTLD_access()
        {
            string tHeader = "[gTLD_access]["+_ccTld+"]["+_ip+"]";
            log (tHeader + KjString.str_Enter);
            // ipRange stays null from here until a result is known. A cache hit sets it before
            // returning, and a whois query sets it when the thread ends, so callers can watch it
            // to see completion.
            ipRange.setNull();
            
            StringBuilder sb =   null; 
            // The load log buffer is built only when a DbgLog is attached.
            if (_log != null) { sb = new StringBuilder(512); } // ログオンの時だけlog
            load_ipRangeCache(sb);
            if (sb != null) { log(sb.ToString()); }

            int tIdx = ipRangeCache.NullIndex;
            uint   ip_u = NetInfo.toUint(_ip);
            
            string[] aryInfo = null;
            NetInfo tNet  = null;
            NetInfo tNet2 = null;
            lock ( ipRangeCacheLocker)
            {
                // This looks up with the address as a uint. getIpRangeInfoFromCache does the same
                // lookup with a parsed NetInfo.
                tIdx = ipRangeCache2.getNarrowerRange(ip_u, out tNet );
                
                if (tIdx == ipRangeCache2.NullIndex) { 
                    log(tHeader + " ipRangeCache2にレンジ登録無し");
                }else {
                    tNet2 = ipRangeCache.getInfo_nM(tIdx);
                    aryInfo  = ipRangeCacheInfo.get_nM(tIdx);
                    if (aryInfo != null) { log(tHeader + " Got adminKey=\"" + aryInfo[0] + "\" server=\"" + aryInfo[1] +":"+ aryInfo[2] + "\"  tIdx=" + tIdx ); }
                }
                
            }
            log(tHeader + " ipRangeCacheLockerのロック解除");

            // This while runs at most once, as a conditional block. A range hit without an info
            // slot breaks out and falls through to a whois query.
            while ( tNet2 != null) {
                if ( aryInfo == null) { break; }

                log(tHeader + " Got NetRange,NetName from ipRangeCache. _ip=\"" + _ip + "\" adminKey=" + aryInfo[0]);
                NetInfo netInfo2 = tNet2;
                // ipRange gets the whois range, formatted as "first - last", from ipRangeCache
                // rather than the narrower lookup range.
                string ts = netInfo2.Ip0_string + " - "  + netInfo2.Ip1_string;

                ipRange.Value = ts;
                netName.Value = netInfo2.NetName;
                adminKey.Value = aryInfo[0];
                server.Value = aryInfo[1];
                int tPort = 0;
                // Port text that is not a strict integer becomes 0.
                if (! KjString.convertToInt32_strict(aryInfo[2], ref tPort)) { tPort = 0; }
                port.Value = tPort;
                info.Value = _baseDir + "\\" + aryInfo[3];
                onCache = true;
                ipRangeResult.Value = ts;
                log(tHeader + KjString.str_End);
                return true;
            }
            // On a cache miss the method returns true as soon as the thread starts, so results are
            // not yet available. False comes only from an exception while building the URL or
            // starting the thread.
            onCache = false;

            try {
                _url = get_accessUrl(_ccTld, _ip);
                log(tHeader + " Got _url=" + _url);
                _th = null;
                ipRangeResult.setNull();
                // The earlier adminKey and range result are cleared so that stale values are not
                // read while the thread runs.
                adminKey.setNull();
                log(tHeader + " Accesing server...  _gTLD_access_thread()起動");
                _th = new Thread( new ThreadStart(_gTLD_access_thread));
                _th.IsBackground = true;
                _th.Start();

            } catch (Exception ex) {
                eLog(tHeader, ex);

                return false;
            }
            log(tHeader + KjString.str_End);
            return true;
        }

        //============================================================
        //============================================================
        //============================================================
        //--------------- static below... ---------------------------static below... ---------------

        /// <summary> ccTld と ip からアクセス先の URL を作る </summary>
        private string get_accessUrl(string x_ccTld, string ip)
        {
            // Null inputs become empty strings, so an empty ccTld falls through to the generic
            // template.
            if (x_ccTld == null) { x_ccTld = ""; }
            if (ip      == null) { ip      = ""; }

            string url;
            KjString cc = new KjString(x_ccTld); cc.ToLower();

            // The "43." prefix is tested before any country code, so such an address always gets
            // _ipv6n_url.
            if (ip.StartsWith("43.")) {  //IPv6 network
                url = _ipv6n_url.Replace("{{IP_ADDRESS}}", ip);
                return url;
            }

            // "jp" and "kr" are tested before the APNIC list, so "jp" goes to _jpnic_url although
            // isAPNIC would accept it. For example "CN" is lowercased to "cn" and gets _apnic_url,
            // and "de" gets _gTLD_url.
            if (cc.Equals("jp")) {
                url = _jpnic_url.Replace("{{IP_ADDRESS}}", ip);
                return url;
            }
            if (cc.Equals("kr")) {
                url = _krnic_url.Replace("{{IP_ADDRESS}}", ip);
                return url;
            }
            
            if ( isAPNIC(cc.String) ) {
                url = _apnic_url.Replace("{{IP_ADDRESS}}", ip);
                return url;
            }

            url = _gTLD_url.Replace("{{IP_ADDRESS}}", ip );
            return url;
        }
        private void _gTLD_access_thread() 
        {
            string tHeader = "[_gTLD_access_thread]";
            log( tHeader + KjString.str_Enter );
            try {
                _gTLD_access_Go();
            }catch (Exception ex) {
                // An exception inside the query becomes an empty range and an "NG: " NetName with
                // the exception text.
                ipRangeResult.Value = "";
                netName.Value = "NG: " + ex.ToString();
            }
            // Publishing ipRange is the last step, so a non-null ipRange means the worker has
            // finished, whether it succeeded or failed.
            ipRange.Value = ipRangeResult.Value;
            log( tHeader + " End.  (ipRange=" + ipRange.Value + ")" );
            _th = null;
        }

        public static string get_whoIsURL(string ip)
        {
            string url = _gTLD_url.Replace("{{IP_ADDRESS}}", ip);
            return url;
        }

        public static string is_KRNIC(string ccTld, string ip)
        {
            
            KjString cctld = new KjString(ccTld);
            // Only the first token, split at spaces, tabs or ideographic spaces, is compared. When
            // get_One yields null the original text is compared as it is.
            string tt = cctld.get_One(null, 0, new char[] { ' ', '\t', '\u3000' });
            if (tt != null) { cctld.String = tt; }
            // Returns null unless the code matches KR through Equals_igC.
            if (! cctld.Equals_igC("KR")) { return null; }
            string url = _krnic_url.Replace("{{IP_ADDRESS}}", ip);
            return url;
        }
        public static string is_JPNIC(string ccTld, string ip)
        {
            KjString cctld = new KjString(ccTld);
            string tt = cctld.get_One(null, 0, new char[] { ' ', '\t', '\u3000' });
            if (tt != null) { cctld.String = tt; }
            if (! cctld.Equals_igC("JP")) { return null; }
            string url = _jpnic_url.Replace("{{IP_ADDRESS}}", ip);
            return url;
        }
        /// <summary> アジア系 </summary>
        public static string is_APNIC(string ccTld, string ip)
        {
            KjString cctld = new KjString(ccTld);
            string tt = cctld.get_One(null, 0, new char[] { ' ', '\t', '\u3000' });
            if (tt != null) { cctld.String = tt; }

            // Returns null unless isAPNIC accepts the first token.
            if (! isAPNIC(cctld.String)) { return null; }

            string url = _apnic_url.Replace("{{IP_ADDRESS}}", ip);
            return url;
        }
        public static bool isAPNIC(string ccTld) 
        {
            // Lowercases first, then accepts the listed country codes and the literal "apnic". Any
            // other value, including an empty one, gives false.
            KjString cctld = new KjString(ccTld);
            cctld.ToLower();
            if ( cctld.Equals("jp") ) { return true; }
            if ( cctld.Equals("cn") ) { return true; }
            if ( cctld.Equals("tw") ) { return true; }
            if ( cctld.Equals("in") ) { return true; }
            if ( cctld.Equals("hk") ) { return true; }
            if ( cctld.Equals("au") ) { return true; }
            if ( cctld.Equals("nz") ) { return true; }
            if ( cctld.Equals("th") ) { return true; }
            if ( cctld.Equals("id") ) { return true; }
            if ( cctld.Equals("in") ) { return true; }
            if ( cctld.Equals("sg") ) { return true; }

            if ( cctld.Equals("ph") ) { return true; }
            
            if ( cctld.Equals("apnic") ) { return true; }
            return false;
        }
        
        public static string is_ipV6Net(string ip)
        {
            // ip must not be null, since StartsWith is called on it directly. Only the "43."
            // prefix is tested.
            if (!ip.StartsWith("43.")) { return null; }
            
            string url = _ipv6n_url.Replace("{{IP_ADDRESS}}", ip);
            return url;

        }
        /// <summary>
        /// Used both by get_accessUrl and by is_ipV6Net, for addresses starting with "43.".
        /// </summary>
        public static string _ipv6n_url  = "http://www.v6nic.jp/whois/pub_0101.php?w_keyword={{IP_ADDRESS}}&w_exec=Search&w_option=jp";
        /// <summary> _ccTld に対応する whois サーバで _ip を検索し，
        /// 結果を ipRangeCache に登録して各メンバに設定する </summary>
        private void _gTLD_access_Go()
        {
            string tHeader = "[_gTLD_access_Go]["+_ccTld+"]";
            log(tHeader + " Enter, _ip=" + _ip);

            int    srvPort     = 0;
            string code        = null;
            char   memo        = '0';
            // The server lookup falls back from the country code to the "default" entry and then
            // to a fixed host name. srvPort, code and memo are whatever the last getServer call
            // left in them.
            string serverAddr = WhoIs.Db.getServer(_ccTld, out srvPort, out code, out memo);
            
            if (serverAddr == null) { 
                serverAddr = WhoIs.Db.getServer("default", out srvPort, out code, out memo);
                if (serverAddr == null) { 
                    serverAddr = "whois.arin.net";
                }
            }
            
            log(tHeader + " server=" + serverAddr + ":" + srvPort + "  (charset=" + code + ")");

            WhoIs whois = new WhoIs(_log, 3000, _workDir);

            // The charset code and memo returned by WhoIs.Db.getServer are passed on to the
            // search.
            WhoisResultEventArgs e = whois.Search_exec(_ip, serverAddr, srvPort, code, memo, 10);
			//✿ここで指定する文字コードは　定数ではなく変数

            if (! e.Result)
            {
                string dat = " Search_exec() NG " + e.ErrorInfo;
                eLog(tHeader + dat, null);
                ipRangeResult.Value ="NG:" +dat;
                netName.Value = "NG: " +dat;
                adminKey.setNull();
                return;
            }

            StringBuilder sb = new StringBuilder(128);
            // The cache result code is only logged. An answer whose NetName is a NIC name is not
            // cached, but it is still published below.
            ipRangeCache_add_Wrapper( e, sb);
            log(sb.ToString());

            
            string[] ary = e.getNetName();
            // These are the same array positions as in ipRangeCache_add_Wrapper: [1] is the range,
            // [0] the NetName and [2] the adminKey.
            ipRangeResult.Value = ary[1];    
            netName.Value = ary[0];      
            adminKey.Value = ary[2];  
            server.Value = e.Server;
            port.Value = e.Port;
            info.Value = e.InfoString;
            log(tHeader + KjString.str_End);
        }

        /// <summary>
        /// Returns [0]=range text and [1]=NetName. Pages with "inetnum:" or "netrange:" are parsed
        /// directly, in that order.
        /// </summary>
        string[] analysePage(string web_body, string url) 
        {
            string[] rv = new string[2] { "", "NG: no body" }; // [0]=rangeString,  [1]=netName

            if (web_body == null) { return rv; }
            KjString body = new KjString(web_body);
            if (body.indexOf_igC(0, "inetnum:") > 0) { rv = analysePage_inetnum(body); return rv; }
            if (body.indexOf_igC(0, "netrange:") > 0) { rv = analysePage_netrange(body); return rv; }
            

            string nextUrl = null;

            // A page pointing to more information is followed. _url is set to the resolved link
            // and _gTLD_access_Go runs again on this thread, and its published values become the
            // result.
            if (body.indexOf_igC(0, "More information appears") > 0) {
                nextUrl = analysePage_getNextUrl(body, url);
                if (nextUrl != null) {
                    _url = nextUrl;
                    _gTLD_access_Go();
                    rv[0] = ipRangeResult.Value;
                    rv[1] = netName.Value;
                    return rv;
                }
                
            }

            eLog("[analysePage] CANNOT analyze this:\r\n" + body.ToString(), null);
            rv[0] = "";
            rv[1] = "NG: No key in page...";
            return rv;
        }
        string[] analysePage_inetnum(KjString body) 
        {
            string[] rv = new string[2]; // [0]=rangeString,  [1]=netName

            // The last "inetnum:" in the body is used. Its range is the rest of that line, and the
            // netname comes from the first "netname:" after it.
            int pos = body.lastIndexOf_igC(-1, 0, "inetnum:", false);
            int pos2 = pos + "inetnum:".Length;
            log("[analysePage_inetnum] \"inetnum:\" pos=" + pos);
            string line = body.substringUntil(pos2, "\r\n", null, true);
            if (line == null) { 
                rv[0] = "";
                rv[1] = "NG: No key inetnum: in it";
                return rv;
            }
            string rangeStr;
            string netName;
            rangeStr = line.Trim(' ', '\t');
            
            // The NetName stays "(Unknown)" when no "netname:" follows. substringUntil is given
            // "(?)" as the text to use when no line end is found.
            netName = "(Unknown)";

            int pos3 = body.indexOf_igC(pos2, "netname:");
            if (pos3 > 0) {
                int pos4 = pos3 + "netname:".Length;
                netName = body.substringUntil(pos4, "\r\n", "(?)", true);
                netName = netName.Trim(' ', '\t');
                
            }
            rv[0] = rangeStr;
            rv[1] = netName;
            return rv;
        }
        string[] analysePage_netrange(KjString body) 
        {
            string[] rv = new string[2]; // [0]=rangeString,  [1]=netName
            // Same parsing as analysePage_inetnum, keyed on the last "netrange:".
            int pos = body.lastIndexOf_igC(-1, 0, "netrange:", false);
            int pos2 = pos + "netrange:".Length;
            log("[analysePage_netrange] \"netrange:\" pos=" + pos);
            // When the key is missing the whole body is logged as an error, and parsing still
            // continues.
            if (pos < 0){
                eLog("[analysePage_netrange] ? \r\n" + body.String + "\r\n" , null);
            }
            string line = body.substringUntil(pos2, "\r\n", null, true);
            if (line == null) { 
                rv[0] = "";
                rv[1] = "NG: No key netrange: in it";
                return rv;
            }
            string rangeStr;
            string netName;
            rangeStr = line.Trim(' ', '\t');
            
            netName = "(Unknown)";

            int pos3 = body.indexOf_igC(pos2, "netname:");
            if (pos3 > 0) {
                int pos4 = pos3 + "netname:".Length;
                netName = body.substringUntil(pos4, "\r\n", "(?)", true);
                netName = netName.Trim(' ', '\t');
            }
            rv[0] = rangeStr;
            rv[1] = netName;
            return rv;
        }

        string analysePage_getNextUrl(KjString body, string body_url) 
        {
            // The link is searched for after "available at". For example, the text available at <a
            // href="/w?q=1" >here gives "=\"/w?q=1\" >here" after "href". Trimming the leading '='
            // and spaces, then skipping the opening quote, leaves /w?q=1.
            int hit = body.indexOf_igC(0, "available at");
            if (hit < 0) { 
                log("[analysePage_getNextUrl] \"available at\" is NOT found in 'body'.");
                return null; 
            }
            hit = body.indexOf_igC(hit, "href");
            if (hit < 0) { 
                log("[analysePage_getNextUrl] \"href\" is NOT found after \"available at\" .");
                return null; 
            }
            string line = body.substringUntil(hit + "href".Length, "\r\n", null, true);
            if (line == null) { 
                log("[analysePage_getNextUrl] Why!");
                return null; 
            }
            line = line.TrimStart(' ', '=', '\t');

            KjString body2 = new KjString(line);

            if (body2[0] == '"') {
                // An unquoted value is cut at the same quote-space-greater terminator, starting
                // from its first character.
                line = body2.substringUntil(1, "\" >", null, false);
                if (line == null) { 
                    log("[analysePage_getNextUrl] Why! (1)");
                    return null; 
                }
                body2 = new KjString(line);
            }else {
                line = body2.substringUntil(0, "\" >", null, false);
                if (line == null) { 
                    log("[analysePage_getNextUrl] Why! (2)");
                    return null; 
                }
                body2 = new KjString(line);            
            }

            // HttpAccess.createURL combines the page's own URL with the extracted link to give the
            // next address to query.
            string nextUrl = HttpAccess.createURL(body_url, body2.ToString());


            log ("[analysePage_getNextUrl] Got body's URL \"" + body2.ToString() + "\", create \"" + nextUrl + "\" " );

            return nextUrl;
        }
    }
} 
