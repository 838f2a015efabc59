/*
 * Holds one account's settings in memory as a StringUtil of "key: value" lines loaded from the
 * account file, and rewrites the file through save_onlineConfig after almost every setter change,
 * re-encrypting it to <base>.enc. Most properties read their value from config on first use into a
 * private cache field, under config_Locker. Separate locks guard the per-target latest-id tables
 * (kept as binary Hashtable files under TwitDir\LatestId), the on-demand FollowedTicks and
 * FollowNgUsers stores, and the cached oAuthTwitter built from the stored tokens. The constructor
 * reads config before LatestId_load because that method names its files after ScreenName, which
 * can itself come from config.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using TorveNix;
using oAuthTwit;

namespace twitteryGirls
{
    /// <summary>
    /// アカウント情報の入ったクラスです
    /// </summary>
    public class AccountContainer
    {
        /// <summary>
        /// アカウントファイル暗号化の鍵の元になる文字列
        /// </summary>
        private static readonly string snowman_str = "\u2603\u01fd\u2603\u0277\u2603\u02a1\u2603\u20a1\u2603\u20a6\u2603";

        /// <summary>
        /// Wssapの符号化に使う文字列
        /// </summary>
        public static readonly string Pleroma = "πλήρωμα";

        /// <summary>
        /// TLが途切れた場合の最新Id保存ハッシュのキー
        /// </summary>
        public static readonly string LatestIdKey_RBM = "◇RBM";

        /// <summary>
        /// 公式リツイートの最新Id保存ハッシュのキー
        /// </summary>
        public static readonly string LatestIdKey_RTM = "◇RTM";

        /// <summary>
        /// メンションの最新Id保存ハッシュのキー
        /// </summary>
        public static readonly string LatestIdKey_MENTIONS = "◇MENT";

        /// <summary>
        /// メンション＆公式リツイート一体のの最新Id保存ハッシュのキー
        /// </summary>
        public static readonly string LatestIdKey_MENTIONSALL = "◇MENT_ALL";

        /// <summary>
        /// DMの最新Id保存ハッシュのキー
        /// </summary>
        public static readonly string LatestIdKey_DM = "◇DM";

        /// <summary>
        /// DM送受信ひと続きの最新Id保存ハッシュのキー
        /// </summary>
        public static readonly string LatestIdKey_DMALL = "◇DM_ALL";

        /// <summary>
        /// 他人のタイムラインの最新Id保存ハッシュのキーの冒頭
        /// </summary>
        public static readonly string LatestIdKey_OTHTL = "◇OTH_TL:";

        /// <summary>
        /// 他人のファボ＆フォローをウォッチする場合の最新Id保存ハッシュのキーの冒頭
        /// </summary>
        public static readonly string LatestIdKey_WATCH2 = "◇WATCH2:";

        /// <summary>
        /// デフォルトの、1アカウント・1日あたりの追加上限数（元々のクライアント・キー時）
        /// </summary>
        public static readonly int AutoMaintenance_addLimitPerDayDef_cKeyOrig = 40;

        /// <summary>
        /// デフォルトの、1アカウント・1日あたりの追加上限数（今風のクライアント・キー時）
        /// </summary>
        public static readonly int AutoMaintenance_addLimitPerDayDef_cKeyDef = 20;

        /// <summary>
        /// Owning form; supplies the log, BaseDir, PROXY, TwitDir, the Env registry and user
        /// messages, and is handed on to FollowedTicks and FollowNgUsers.
        /// </summary>
        private twGirlsForm _f1;


        /// <summary>
        /// Guards every read, creation, save and drop of _followedTicks.
        /// </summary>
        private object _followedTicks_Locker = new object();

        /// <summary>
        /// Guards every read, creation, save and drop of _followNgUsers.
        /// </summary>
        private object _followNgUsers_Locker = new object();

        /// <summary>
        /// Cache of the "user_id" config value; TwitterId fills it on the first non-empty read.
        /// </summary>
        private string _twitter_id;

        /// <summary>
        /// Cache behind ScreenName; preset to "#NO-AUTH" in no-auth mode, so config is then never
        /// asked for it.
        /// </summary>
        private string _screenName;

        /// <summary>
        /// Cache behind Name; preset to "NO-AUTH" in no-auth mode and updated by the Name setter.
        /// </summary>
        private string _name;

        /// <summary>
        /// Decoded Wssap value; config only ever holds the Rossa-encoded form.
        /// </summary>
        private string _wssap;

        /// <summary>
        /// Created on demand by the followedTicks_* and filt_* methods and set back to null after
        /// most saves, so the next use reloads it from disk.
        /// </summary>
        private FollowedTicks _followedTicks;

        /// <summary>
        /// Created on demand by the followNg* methods; dropped only when a caller asks with drop or
        /// when followNgUser_Duplicate created it itself.
        /// </summary>
        private FollowNgUsers _followNgUsers;

        /// <summary>
        /// Current path of the account file; it moves from .txt to .enc, and during a save briefly
        /// to .tmp, so read it only after those steps.
        /// </summary>
        public string AccountFile;

        /// <summary>
        /// Cached API client; null forces get_oAuthTwitter to build a new one, which oAuthToken_set
        /// relies on after changing tokens.
        /// </summary>
        private oAuthTwitter oaTwit;

        private object oaTwit_Locker = new object();

        /// <summary>
        /// Consumer key cache; filled by get_oAuthTwitter, Consumerkey or set_cKeys.
        /// </summary>
        private string _consumerkey;

        private string _consumersecret;

        /// <summary>
        /// -1 means "not yet read from config"; any value 0 or above is returned directly by
        /// revengeIfBlocked.
        /// </summary>
        private int _ifBlocked = -1;

        private readonly object _latestId_Locker = new object();

        /// <summary>
        /// Maps a target key ("" for this account itself, a screen name, or a prefixed key such as
        /// LatestIdKey_OTHTL + name) to a boxed long id; every access holds _latestId_Locker.
        /// </summary>
        private Hashtable _latestId;

        /// <summary>
        /// Same keys as _latestId, each mapped to the KjTime.Now value of its last read or write.
        /// </summary>
        private Hashtable _latestIdTicks;

        /// <summary>
        /// All lines of the account file; replaced by an empty StringUtil when reading fails, so
        /// getters fall back to their defaults instead of failing on null.
        /// </summary>
        private StringUtil config;

        private object config_Locker = new object();

        /// <summary>
        /// Set only by the constructor, from the account file name.
        /// </summary>
        private bool noAuth;

        /// <summary>
        /// 長い方のスクリーンネーム
        /// </summary>
        public string LongName
        {
            // Example: Name "Foo" and ScreenName "bar" give "Foo(bar)"; DefaultTab also uses this
            // text as an older registry key.
            get { return Name + "(" + ScreenName + ")"; }
        }

        /// <summary>
        /// May be null; log and eLog then do nothing.
        /// </summary>
        private DbgLog _log;

        /// <summary>
        /// Web認証
        /// </summary>
        private TripleStr _weblogin_cookie;

        /// <summary>
        /// Cache behind DefaultTab; empty means "look it up again".
        /// </summary>
        private string _default_tab;

        /// <summary>
        /// Upload-service and FTP caches; null means "not yet read", and because an absent config
        /// key also yields null, such properties read config again on each call.
        /// </summary>
        private string _appKey_twitpic;

        private string _appKey_yfrog;

        private string _ftpServer;

        private string _ftpWebPath;

        private string _ftpUser;

        private string _ftpPassw;

        private string _ftpRmtDir;

        private string _ftpId;

        /// <summary>
        /// Time the watch feature hit a rate limit, or -1 when no limit is pending.
        /// </summary>
        private MonitoredLong _rateLimitOver_watch = new MonitoredLong(-1L);

        /// <summary>
        /// Same as _rateLimitOver_watch, but for the user-list feature.
        /// </summary>
        private MonitoredLong _rateLimitOver_uList = new MonitoredLong(-1L);

        /// <summary>
        /// Public monitor object; this class itself never locks it.
        /// </summary>
        public object webloginSync = new object();

        /// <summary>
        /// KjTime.Now of the last webloginCookie assignment, or -1 before the first one.
        /// </summary>
        private long _weblogin_ticks = -1L;

        /// <summary>
        /// Prefixes the class tag so log lines can be told apart; does nothing when no log was
        /// given.
        /// </summary>
        private void log(string mess)
        {
            if (_log == null) { return; }
            _log.wLog("[AccountContainer]" + mess);
        }

        private void eLog(string str)
        {
            if (_log == null) { return; }
            _log.wLog("[!][AccountContainer]" + str);
        }

        /// <summary>
        /// Takes the form's log, detects no-auth mode from the file name, loads config and then the
        /// latest-id tables, all before the first log line with the screen name.
        /// </summary>
        public AccountContainer(twGirlsForm f1, string accountfile)
        {
            _f1 = f1;

            _log = f1.Log;

            AccountFile = accountfile;
            // No-auth mode is chosen only by an exact, case-sensitive file name of tw_noAuth.txt
            // or tw_noAuth.enc after a backslash.
            if (AccountFile.EndsWith("\\tw_noAuth.txt", StringComparison.Ordinal))
            {
                noAuth = true;
            }
            else if (AccountFile.EndsWith("\\tw_noAuth.enc", StringComparison.Ordinal))
            {
                noAuth = true;
            }

            // The names are set before readConfig, so the ScreenName and Name getters return these
            // cached values and never read them from config.
            if (noAuth)
            {
                _name = "NO-AUTH";
                _screenName = "#NO-AUTH";
                log(" NO-AUTH MODE: _name=" + _name + ", _screenName=" + _screenName);
            }

            // The config lock is held across both loads, so no other thread sees a half-read
            // config or id table.
            lock (config_Locker)
            {
                // A missing, unreadable or empty file still gives a working object with an empty
                // config.
                if (!readConfig())
                {
                    eLog(" readConfig() returned false, accountfile=" + accountfile);
                    config = new StringUtil(null, 0);
                }

                // Must follow readConfig: LatestId_load builds its file names from ScreenName,
                // which may be read from config.
                LatestId_load();
            }

            log("[" + _screenName + "] Created");
        }

        /// <summary>
        /// 認証無しモードならtrue
        /// </summary>
        public bool NoAuth
        {
            get { return noAuth; }
        }

        /// <summary>
        /// 公式ツイートのタイムライン更新などで使う、サーバに負担をかけないようにするリロード間隔（秒）
        /// </summary>
        public long Interval_TL
        {
            // Reads "read_interval" with a default of 180 and a floor of 20. Example: a stored 5
            // reads as 20, a stored 300 as 300.
            get
            {
                long retv = 180L;

                lock (config_Locker)
                {
                    retv = config.getValue_asLong("read_interval", 180L);
                }

                if (retv < 20L) { retv = 20L; }
                return retv;
            }
            set
            {
                lock (config_Locker)
                {
                    // Each setter removes all lines for the key before adding one, so the key
                    // appears only once; save_onlineConfig then writes the file. A value below 20
                    // is stored as given but reads back as 20.
                    config.deleteALL_if("read_interval:", StringUtil.cmpMode.Equals);
                    config.add("read_interval: " + value.ToString());

                    save_onlineConfig();
                }
            }
        }

        /// <summary>
        /// 受信ダイレクトメッセージの自動更新などで使う、サーバに負担をかけないようにするリロード間隔（秒）
        /// </summary>
        public long Interval_DM
        {
            // Same rules as Interval_TL, for the "read_interval.DM" key with a default of 150 and
            // a floor of 20.
            get
            {
                long retv = 150L;

                lock (config_Locker)
                {
                    retv = config.getValue_asLong("read_interval.DM", 150L);
                }

                if (retv < 20L) { retv = 20L; }
                return retv;
            }
            set
            {
                lock (config_Locker)
                {
                    config.deleteALL_if("read_interval.DM:", StringUtil.cmpMode.Equals);
                    config.add("read_interval.DM: " + value.ToString());

                    save_onlineConfig();
                }
            }
        }

        /// <summary>
        /// configファイルの読み取り
        /// </summary>
        private bool readConfig()
        {
            // Loads config from AccountFile: an .enc file is decrypted, any other file is read as
            // plain text and then turned into an .enc file. Returns false on any failure,
            // including an empty result.
            string mName = "[readConfig]";

            try
            {
                log(mName + KjString.str_Enter);

                // A missing file means false, and the constructor then uses an empty config.
                if (!KjFile.Exists(AccountFile, true)) { return false; }

                if (AccountFile.EndsWith(".enc", StringComparison.OrdinalIgnoreCase))
                {
                    // The decryption key string comes from EncDec.get_MD5hash8char on snowman_str;
                    // null means no key could be made, so nothing is read.
                    string md5hash8 = EncDec.get_MD5hash8char(snowman_str);
                    if (md5hash8 == null) { return false; }

                    config = EncDec.DecryptTextFile(AccountFile, md5hash8);
                }
                else
                {
                    // Plain-text files are read with comment lines skipped and trimmed; a
                    // successful read then encrypts the file and removes the plain copy.
                    KjLog kLog = new KjLog(AccountFile);
                    config = kLog.readFile_flags(
                        KjLog.rMode.IgnoreComment | KjLog.rMode.TrimIgnoreComment,
                        0);

                    if (!AccountFile_encry()) { eLog(mName + " AccountFile_encry() returned false"); }
                }

                // A null or zero-line result counts as failure, the same as a missing file.
                if (config == null || config.Length < 1) { return false; }

                log(mName + KjString.str_End + " (" + AccountFile + ")");
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Encrypts AccountFile to &lt;dir&gt;\&lt;base&gt;.enc. Any existing .enc becomes .enc.bak
        /// first. The plain source is then deleted, or moved to the desktop in debug mode, and
        /// AccountFile is pointed at the new .enc file. Any exception returns false.
        /// </summary>
        private bool AccountFile_encry()
        {
            try
            {
                if (!KjFile.Exists(AccountFile, true)) { return false; }

                string md5hash8 = EncDec.get_MD5hash8char(snowman_str);
                if (md5hash8 == null) { return false; }

                string[] infStr = KjFile.get_fInfStrings(AccountFile);

                // Example: "C:\d\tw_sample.txt" splits into dir "C:\d", base "tw_sample" and
                // extension "txt", which gives "C:\d\tw_sample.enc".
                string encFName = infStr[0] + "\\" + infStr[1] + ".enc";
                if (KjFile.Exists(encFName, true))
                {
                    KjFile.Rename(encFName, encFName + ".bak", true);
                }

                EncDec.EncryptFile(AccountFile, encFName, md5hash8);
                // Success is judged only by the target file existing after EncryptFile returns.
                if (!KjFile.Exists(encFName, true)) { return false; }

                // In debug mode the plain file is kept, moved to the desktop under its own name
                // and extension.
                if (twGirlsForm.DebugNow)
                {
                    KjFile.Rename(AccountFile, KjDir.DesktopDirectory + @"\" + infStr[1] + "." + infStr[2], true);
                }
                else
                {
                    KjFile.Delete(AccountFile);
                }

                // Later saves and encryptions work from this path.
                AccountFile = encFName;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// ウォッチするリスト。
        /// 設定から取り出して分解して返す
        /// </summary>
        public string[] WatchList
        {
            // Reads the single "watchList:" line and splits it into entries. Each entry is itself
            // a yinyang-packed group: a screen name or prefixed key, then optional interval and
            // page id fields. Returns null when the line is absent.
            get
            {
                KjString javalist = null;

                lock (config_Locker)
                {
                    javalist = new KjString(config.get_startsWith_igC("watchList:"));
                }

                // A missing line gives a null or empty string here, which means "no watch list".
                if (javalist.NOZLS) { return null; }

                // Keeps only the value after the colon of "watchList:", then strips spaces, line
                // breaks and the quotes some setters write.
                javalist.useLatter(':');

                javalist.Trim(null, KjString.SpCrLfChars);
                javalist.Trim(null, "\"");

                return KjString.yinyangUnpack(javalist.String);
            }
        }

        /// <summary>
        /// ここで使うスクリーンネームは先頭の@を削って末尾が!の状態までで入力してください
        /// </summary>
        public string WatchList_getInfo(string scr_name, TwWatchInfo.Mode watch_mode, out string intv, out string pageId_str)
        {
            // Finds the first entry for scr_name in the given mode. Returns OK "L1:", "L2:" or
            // "L3:" by how many packed fields the entry has, filling intv from field 1 and
            // pageId_str from field 2. Example: an entry packed from ("bob","60","p1") returns
            // "L3:" with intv "60" and pageId_str "p1".
            intv = null;
            pageId_str = null;
            try
            {
                // Trims the characters ScreenNameFilter.TrimCharsForScrname lists from both ends,
                // so the same name matches however the caller wrote it.
                scr_name = scr_name.Trim(ScreenNameFilter.TrimCharsForScrname);

                string[] wList = WatchList;
                // No list at all gives the same NotFound answer as a name that is not listed.
                if (wList == null) { return KjString.NG_PREFIX + "NotFound:"; }

                for(int i=0; i<wList.Length; i++)
                {
                    bool scrn_found = false;
                    // This loop runs once per entry: every path ends in break or return, so it
                    // works as a guarded block that can be left early.
                    while(!string.IsNullOrEmpty(wList[i]))
                    {
                        // OTH_TL entries are stored with the LatestIdKey_OTHTL prefix and f_Public
                        // entries with the LatestIdKey_WATCH2 prefix. Other modes accept the bare
                        // name or "@name", either alone or followed by ☯ and more fields.
                        if (watch_mode == TwWatchInfo.Mode.OTH_TL)
                        {
                            scrn_found = (wList[i].StartsWith(LatestIdKey_OTHTL + scr_name + "☯", StringComparison.OrdinalIgnoreCase));
                        }
                        else if (watch_mode == TwWatchInfo.Mode.f_Public)
                        {
                            scrn_found = (wList[i].StartsWith(LatestIdKey_WATCH2 + scr_name + "☯", StringComparison.OrdinalIgnoreCase));
                        }
                        else
                        {
                            scrn_found = (wList[i].StartsWith(scr_name + "☯", StringComparison.OrdinalIgnoreCase));
                            if (!scrn_found)
                            {
                                scrn_found = (wList[i].StartsWith("@" + scr_name + "☯", StringComparison.OrdinalIgnoreCase));
                            }
                            if (!scrn_found)
                            {
                                scrn_found = wList[i].Equals(scr_name, StringComparison.OrdinalIgnoreCase);
                            }
                            if (!scrn_found)
                            {
                                scrn_found = wList[i].Equals("@" + scr_name, StringComparison.OrdinalIgnoreCase);
                            }
                        }
                        // Not this entry; break moves on to the next one in the outer loop.
                        if (!scrn_found) { break; }

                        string[] s_params = KjString.yinyangUnpack(wList[i]);
                        // An entry that cannot be unpacked is skipped like a non-match.
                        if (s_params == null) { break; }

                        if (s_params.Length == 1)
                        {
                            return KjString.OK_PREFIX + "L1:";
                        }
                        else if (s_params.Length == 2)
                        {
                            intv = s_params[1];
                            return KjString.OK_PREFIX + "L2:";
                        }
                        else if (s_params.Length >= 3)
                        {
                            intv = s_params[1];
                            pageId_str = s_params[2];
                            return KjString.OK_PREFIX + "L3:";
                        }
                        else
                        {
                            // Reached only when unpacking gives a zero-length array.
                            return KjString.NG_PREFIX + "L?:";
                        }
                    }
                }

                return KjString.NG_PREFIX + "NotFound:";
            }
            catch (Exception e)
            {
                // Exceptions, such as a null scr_name, come back as NGEX text instead of being
                // thrown.
                return KjString.NGEX_PREFIX + e.ToString();
            }
        }

        /// <summary>
        /// オンライン設定に登録する。
        /// save_onlineConfig()はしない
        /// ここで使うスクリーンネームは先頭の@を削って末尾が!の状態までで入力してください
        /// </summary>
        private bool WatchList_add_onlineConfig(string scr_name, TwWatchInfo.Mode watch_mode, string intv, string pageId_str)
        {
            // Builds the packed entry for scr_name, drops any existing entry with the same key and
            // appends the new one at the end. Changes config in memory only. The caller must save,
            // as WatchList_add and WatchList_changeInfo do.
            try
            {
                scr_name = scr_name.Trim(ScreenNameFilter.TrimCharsForScrname);

                if (watch_mode == TwWatchInfo.Mode.OTH_TL)
                {
                    // The stored key carries the mode prefix, so later lookups in this mode match
                    // it.
                    scr_name = LatestIdKey_OTHTL + scr_name;
                }
                else if (watch_mode == TwWatchInfo.Mode.f_Public)
                {
                    scr_name = LatestIdKey_WATCH2 + scr_name;
                }

                // intv and pageId_str may be null; yinyangPack decides how such fields appear in
                // the entry.
                string add_a_ms = KjString.yinyangPack(scr_name, intv, pageId_str);

                string[] wList = WatchList;
                // With no current list, the new list holds just this entry.
                if (wList == null || wList.Length < 1)
                {
                    string a_javalist = KjString.yinyangPack(add_a_ms);

                    lock (config_Locker)
                    {
                        config.deleteALL_if("watchList:", StringUtil.cmpMode.Equals);
                        config.add("watchList: " + a_javalist);
                    }

                    return true;
                }

                // Copies every other entry. Only entries that start with the exact key followed by
                // ☯ are left out; an old entry holding the bare key alone is kept.
                StringUtil sutil = new StringUtil(null, 0);
                for (int i = 0; i < wList.Length; i++)
                {
                    if (string.IsNullOrEmpty(wList[i])) { continue; }
                    if (wList[i].StartsWith(scr_name + "☯", StringComparison.OrdinalIgnoreCase)) { continue; }
                    sutil.add(wList[i]);
                }

                // Every old entry was the one being replaced, so the list becomes just the new
                // entry.
                if (sutil.Length < 1)
                {
                    string a_javalist = KjString.yinyangPack(add_a_ms);

                    lock (config_Locker)
                    {
                        config.deleteALL_if("watchList:", StringUtil.cmpMode.Equals);
                        config.add("watchList: " + a_javalist);
                    }

                    return true;
                }

                // Example: list [A, B], adding B with a new interval, gives [A] packed and then B'
                // appended, so the result is [A, B'].
                string minus_a_ms = KjString.yinyangPack(sutil);
                string plus_a_ms = KjString.yinyangPackAppend(minus_a_ms, add_a_ms);
                lock (config_Locker)
                {
                    config.deleteALL_if("watchList:", StringUtil.cmpMode.Equals);
                    config.add("watchList: " + plus_a_ms);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// オンライン設定に登録する。
        /// save_onlineConfig()もする
        /// ここで使うスクリーンネームは先頭の@を削って末尾が!の状態までで入力してください
        /// </summary>
        public bool WatchList_add(string scr_name, TwWatchInfo.Mode watch_mode, string intv, string pageId_str)
        {
            // Adds or replaces the entry and saves the file under the config lock; false if either
            // step fails.
            try
            {
                if (!WatchList_add_onlineConfig(scr_name, watch_mode, intv, pageId_str)) { return false; }

                lock (config_Locker)
                {
                    return save_onlineConfig();
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// ここで使うスクリーンネームは先頭の@を削って末尾が!の状態までで入力してください
        /// </summary>
        public bool WatchList_Contains(string scr_name, TwWatchInfo.Mode watch_mode)
        {
            // True when any entry matches scr_name in the given mode. In the default mode only the
            // bare name, alone or followed by ☯, is tested here; the "@name" forms are not.
            try
            {
                scr_name = scr_name.Trim(ScreenNameFilter.TrimCharsForScrname);

                string[] wList = WatchList;
                if (wList == null || wList.Length < 1) { return false; }

                for (int i = 0; i < wList.Length; i++)
                {
                    if (string.IsNullOrEmpty(wList[i])) { continue; }

                    if (watch_mode == TwWatchInfo.Mode.OTH_TL)
                    {
                        if (wList[i].StartsWith(LatestIdKey_OTHTL + scr_name + "☯", StringComparison.OrdinalIgnoreCase)) { return true; }
                        continue;
                    }

                    if (watch_mode == TwWatchInfo.Mode.f_Public)
                    {
                        if (wList[i].StartsWith(LatestIdKey_WATCH2 + scr_name + "☯", StringComparison.OrdinalIgnoreCase)) { return true; }
                        continue;
                    }

                    if (wList[i].StartsWith(scr_name + "☯", StringComparison.OrdinalIgnoreCase)) { return true; }
                    if (wList[i].Equals(scr_name, StringComparison.OrdinalIgnoreCase)) { return true; }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// オンライン設定に登録する。
        /// save_onlineConfig()はしない
        /// ここで使うスクリーンネームは先頭の@を削って末尾が!の状態までで入力してください
        /// </summary>
        private bool WatchList_del_onlineConfig(string scr_name, TwWatchInfo.Mode watch_mode)
        {
            // Removes every entry for scr_name in the given mode from config in memory. Returns
            // true only if at least one entry was removed; the caller saves.
            string head = "[WatchList_del_onlineConfig]";

            try
            {
                if (twGirlsForm.DebugNow)
                {
                    head = head + "[" + scr_name + "]";
                    log(head + KjString.str_Enter);
                }

                scr_name = scr_name.Trim(ScreenNameFilter.TrimCharsForScrname);

                string[] wList = WatchList;
                // With no usable list, any leftover "watchList:" line is cleared, and false still
                // reports that nothing was deleted.
                if (wList == null || wList.Length < 1)
                {
                    lock (config_Locker)
                    {
                        config.deleteALL_if("watchList:", StringUtil.cmpMode.Equals);
                    }
                    return false;
                }

                // Counts removed entries; zero returns false, which WatchList_changeInfo turns
                // into its "DEL:" error.
                int deleted = 0;

                StringUtil sutil = new StringUtil(null, 0);
                for (int i = 0; i < wList.Length; i++)
                {
                    if (string.IsNullOrEmpty(wList[i])) { continue; }

                    if (watch_mode == TwWatchInfo.Mode.OTH_TL)
                    {
                        if (wList[i].StartsWith(LatestIdKey_OTHTL + scr_name + "☯", StringComparison.OrdinalIgnoreCase)) { deleted++; continue; }
                        sutil.add(wList[i]);
                    }
                    else if (watch_mode == TwWatchInfo.Mode.f_Public)
                    {
                        if (wList[i].StartsWith(LatestIdKey_WATCH2 + scr_name + "☯", StringComparison.OrdinalIgnoreCase)) { deleted++; continue; }
                        sutil.add(wList[i]);
                    }
                    else
                    {
                        if (wList[i].StartsWith(scr_name + "☯", StringComparison.OrdinalIgnoreCase)) { deleted++; continue; }
                        if (wList[i].Equals(scr_name, StringComparison.OrdinalIgnoreCase)) { deleted++; continue; }

                        if (wList[i].StartsWith("@" + scr_name + "☯", StringComparison.OrdinalIgnoreCase)) { deleted++; continue; }
                        if (wList[i].Equals("@" + scr_name, StringComparison.OrdinalIgnoreCase)) { deleted++; continue; }

                        sutil.add(wList[i]);
                    }
                }

                log(head + " deleted=" + deleted);

                if (deleted < 1) { return false; }

                // Removing the last entry removes the config line entirely, and WatchList then
                // returns null.
                if (sutil.Length < 1)
                {
                    lock (config_Locker)
                    {
                        config.deleteALL_if("watchList:", StringUtil.cmpMode.Equals);
                    }

                    return true;
                }

                // The kept entries are packed again in their original order.
                string minus_a_ms = KjString.yinyangPack(sutil);
                lock (config_Locker)
                {
                    config.deleteALL_if("watchList:", StringUtil.cmpMode.Equals);
                    config.add("watchList: " + minus_a_ms);
                }

                if (twGirlsForm.DebugNow)
                {
                    log(head + KjString.str_End);
                }
                return true;
            }
            catch (Exception e)
            {
                eLog(head + e.ToString());
                return false;
            }
        }

        /// <summary>
        /// オンライン設定に登録する。
        /// save_onlineConfig()もする
        /// ここで使うスクリーンネームは先頭の@を削って末尾が!の状態までで入力してください
        /// </summary>
        public bool WatchList_del(string scr_name, TwWatchInfo.Mode watch_mode)
        {
            // Removes the entry and, only when something was removed, saves the file.
            try
            {
                if (!WatchList_del_onlineConfig(scr_name, watch_mode)) { return false; }

                return save_onlineConfig();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 登録済みのウォッチ情報を変更して保存する。
        /// 成功時は OK_PREFIX、
        /// 見つからない等は WatchList_getInfo() の NG の戻り値、
        /// 削除・再登録・保存の失敗は NG_PREFIX に DEL: / REG: / SAVE: を付けて返す。
        /// 例外時は NGEX_PREFIX に例外の内容を含める。
        /// ここで使うスクリーンネームは先頭の@を削って末尾が!の状態までで入力してください
        /// </summary>
        public string WatchList_changeInfo(string scr_name, TwWatchInfo.Mode watch_mode, int intv_new, string pageIdstr_new)
        {
            // Changes interval and/or page id of an existing entry by reading its old fields,
            // deleting it and adding it again, then saving. The entry therefore moves to the end
            // of the list.
            string mName = "[WatchList_changeInfo][" + scr_name + "]";

            try
            {
                if (twGirlsForm.DebugNow)
                {
                    log(mName + KjString.str_Enter + ", intv=" + intv_new + " pageId_str=" + pageIdstr_new);
                }

                string intv, pages;
                // Also checks that the entry exists; an NG result from the lookup is returned
                // unchanged.
                string ret = WatchList_getInfo(scr_name, watch_mode, out intv, out pages);
                if (ret.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) { return ret; }

                // Values below 10 mean "keep the old interval". Example: intv_new 5 with a stored
                // "60" keeps "60"; intv_new 120 stores "120"; no stored interval and intv_new 0
                // gives "".
                if (intv_new >= 10)
                {
                    intv = intv_new.ToString();
                }
                else if (intv == null)
                {
                    intv = "";
                }

                // A page id that twGirlsForm.fileMode_getId recognizes (result above 0) is kept as
                // given; any other text goes through FilenameCharsConvert mode 2 first.
                if (!string.IsNullOrEmpty(pageIdstr_new))
                {
                    if (twGirlsForm.fileMode_getId(pageIdstr_new) > 0)
                    {
                        pages = pageIdstr_new;
                    }
                    else
                    {
                        pages = KjString.FilenameCharsConvert(pageIdstr_new, 2);
                    }
                }

                // Delete and re-add both work on config in memory; the file changes only at the
                // save below.
                if (!WatchList_del_onlineConfig(scr_name, watch_mode)) { return KjString.NG_PREFIX + "DEL:"; }

                if (!WatchList_add_onlineConfig(scr_name, watch_mode, intv, pages)) { return KjString.NG_PREFIX + "REG:"; }

                lock (config_Locker)
                {
                    if (!save_onlineConfig()) { return KjString.NG_PREFIX + "SAVE:"; }
                }

                if (twGirlsForm.DebugNow)
                {
                    log(mName + KjString.str_End
                        + " (intv=" + intv_new + " pageId_str=" + pages + ")");
                }

                return KjString.OK_PREFIX;
            }
            catch (Exception e)
            {
                return KjString.NGEX_PREFIX + e.ToString();
            }
        }

        /// <summary>
        /// configファイルの保存
        /// </summary>
        private bool save_onlineConfig()
        {
            // Writes config as plain text to <dir>\<base>.tmp, renames the current account file to
            // .bak and points AccountFile at the .tmp file. AccountFile_encry then encrypts it
            // back to <base>.enc and removes the .tmp file. Example: tw_sample.enc becomes
            // tw_sample.enc.bak, then tw_sample.tmp is written, then a new tw_sample.enc.
            string mName = "[save_onlineConfig]";

            try
            {
                if (twGirlsForm.DebugNow)
                {
                    log(mName + KjString.str_Enter);
                }

                string[] infStr = KjFile.get_fInfStrings(AccountFile);

                // The .tmp file sits beside the account file and shares its base name, so the
                // encrypted result lands on the same .enc name.
                KjLog newAcFile = new KjLog(infStr[0] + "\\" + infStr[1] + ".tmp", true);

                // Opens a new empty file; if that fails, nothing has been renamed yet and the old
                // file stays in place.
                if (!newAcFile.writeText_openAfresh(null, true)) { return false; }

                newAcFile.writeStringUtil(config);

                newAcFile.Close();

                if (twGirlsForm.DebugNow)
                {
                    log(mName + " saved " + newAcFile.FileName);
                }

                // The old file becomes .bak before encryption, so AccountFile_encry finds no .enc
                // to move aside; .enc.bak is this backup.
                KjFile.Rename(AccountFile, AccountFile + ".bak", true);

                AccountFile = newAcFile.FileName;

                // Its return value is not checked; true here means the plain .tmp file was written
                // and renamed into place.
                AccountFile_encry();

                if (twGirlsForm.DebugNow)
                {
                    log(mName + KjString.str_End);
                }

                return true;
            }
            catch (Exception e)
            {
                eLog(mName + e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Marks the current time; RatelimitOverWatch_isCleared measures from here.
        /// </summary>
        public void RatelimitOverWatch_set()
        {
            _rateLimitOver_watch.setTimeNow();
        }

        /// <summary>
        /// True when no mark is set or at least sec seconds have passed, and then the mark is reset
        /// to -1. Example: sec 900, marked 600 s ago gives false; marked 1000 s ago gives true and
        /// clears the mark.
        /// </summary>
        public bool RatelimitOverWatch_isCleared(int sec)
        {
            try
            {
                long li = _rateLimitOver_watch.Value;
                if (li < 0L) { return true; }

                long diff = KjTime.getDiff_tik2sec(li);
                if (diff < sec) { return false; }

                _rateLimitOver_watch.Value = -1L;
                return true;
            }
            catch
            {
                // A failure while reading the mark counts as cleared, so work is not blocked.
                return true;
            }
        }

        /// <summary>
        /// Same pair as RatelimitOverWatch_set and _isCleared, kept on a separate mark for
        /// user-list calls.
        /// </summary>
        public void RatelimitOverUlist_set()
        {
            _rateLimitOver_uList.setTimeNow();
        }

        public bool RatelimitOverUlist_isCleared(int sec)
        {
            try
            {
                long li = _rateLimitOver_uList.Value;
                if (li < 0L) { return true; }

                long diff = KjTime.getDiff_tik2sec(li);
                if (diff < sec) { return false; }

                _rateLimitOver_uList.Value = -1L;
                return true;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Cached once it is non-empty; while config has no "user_id", every call reads config
        /// again and returns "".
        /// </summary>
        public string TwitterId
        {
            get
            {
                try
                {
                    if (!string.IsNullOrEmpty(_twitter_id))
                    {
                        return _twitter_id;
                    }

                    lock (config_Locker)
                    {
                        _twitter_id = config.getValue_igC("user_id", "");
                    }

                    return _twitter_id;
                }
                catch
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Get returns the decoded "Wssap" value (null if absent or if decoding fails). Set caches
        /// the plain value, stores only the Rossa-encoded form, keyed with Pleroma, in quotes, and
        /// saves. Setter errors are swallowed.
        /// </summary>
        public string Wssap
        {
            get
            {
                try
                {
                    if (!string.IsNullOrEmpty(_wssap))
                    {
                        return _wssap;
                    }

                    string enc = null;
                    lock (config_Locker)
                    {
                        enc = config.getValue_igC("Wssap", null);
                    }

                    if (enc == null) { return null; }

                    _wssap = KjTcpIp.Rossa.decode(enc, Pleroma);
                    return _wssap;
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                try
                {
                    _wssap = value;
                    string enc = KjTcpIp.Rossa.encode(_wssap, Pleroma);
                    lock (config_Locker)
                    {
                        config.deleteALL_if("Wssap:", StringUtil.cmpMode.Equals);
                        config.add("Wssap: \"" + enc + "\"");

                        save_onlineConfig();
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Reads "name" with the default "? name". The file-name fallback runs only when the lookup
        /// gives an empty string. Example: base name "tw_sample" gives "sample"; a base name
        /// without "tw_" is used whole; an empty result becomes "NONAME".
        /// </summary>
        public string Name
        {
            get
            {
                try
                {
                    if (!string.IsNullOrEmpty(_name))
                    {
                        return _name;
                    }

                    lock (config_Locker)
                    {
                        _name = config.getValue_igC("name", "? name");
                    }

                    if (string.IsNullOrEmpty(_name))
                    {
                        string[] infStr = KjFile.get_fInfStrings(AccountFile);
                        KjString fname_str = new KjString(infStr[1]);
                        // Divide("tw_") succeeds only when the marker is present; useLatter then
                        // keeps the text after it.
                        if (fname_str.Divide("tw_")) { fname_str.useLatter(); }
                        if (fname_str.NOZLS) { fname_str.String = "NONAME"; }
                        _name = fname_str.String;
                    }
                    return _name;
                }
                catch
                {
                    return "? name";
                }
            }
            // Writes the quoted, escaped name, saves, and only then updates the cache; on an
            // exception the cache keeps the old value.
            set
            {
                try
                {
                    lock (config_Locker)
                    {
                        config.deleteALL_if("name:", StringUtil.cmpMode.Equals);
                        config.add("name: \"" + KjString.escapeQuote(value) + "\"");

                        save_onlineConfig();
                    }

                    _name = value;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Not cached: each call reads "user" from config, with "" when absent or on error.
        /// </summary>
        public string UserId
        {
            get
            {
                try
                {
                    lock (config_Locker)
                    {
                        return config.getValue_igC("user", "");
                    }
                }
                catch
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// Cached after the first non-empty read; the fallback "? screen_name" is cached too, and
        /// LatestId_load then uses it for file names.
        /// </summary>
        public string ScreenName
        {
            get
            {
                try
                {
                    if (!string.IsNullOrEmpty(_screenName))
                    {
                        return _screenName;
                    }

                    lock (config_Locker)
                    {
                        _screenName = config.getValue_igC("screen_name", "? screen_name");
                    }

                    return _screenName;
                }
                catch
                {
                    return "? screen_name";
                }
            }
        }

        /// <summary>
        /// Reads both tokens in one locked step. Returns OK only when both are non-empty; otherwise
        /// it returns an NG reason, and the out values keep whatever was read.
        /// </summary>
        public string oAuthToken_get(out string token, out string secret)
        {
            token = null;
            secret = null;

            try
            {
                lock (config_Locker)
                {
                    token = config.getValue_igC("oauth_token");
                    secret = config.getValue_igC("oauth_token_secret");

                    if (string.IsNullOrEmpty(token))
                    {
                        return KjString.NG_PREFIX + " token null";
                    }

                    if (string.IsNullOrEmpty(secret))
                    {
                        return KjString.NG_PREFIX + " secret null";
                    }
                }

                return KjString.OK_PREFIX;
            }
            catch (Exception e)
            {
                return KjString.NG_PREFIX + e.ToString();
            }
        }

        /// <summary>
        /// Replaces both tokens and drops the cached client, so the next get_oAuthTwitter call
        /// builds one with the new tokens; then saves. Locks are taken config_Locker first, then
        /// oaTwit_Locker.
        /// </summary>
        public void oAuthToken_set(string oauth_token, string oauth_token_secret)
        {
            try
            {
                lock (config_Locker)
                {
                    config.deleteALL_if("oauth_token:", StringUtil.cmpMode.Equals);
                    config.add("oauth_token: " + oauth_token);

                    config.deleteALL_if("oauth_token_secret:", StringUtil.cmpMode.Equals);
                    config.add("oauth_token_secret: " + oauth_token_secret);

                    lock (oaTwit_Locker)
                    {
                        oaTwit = null;
                    }

                    save_onlineConfig();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the cached client or builds a new one from the consumer key and secret (config,
        /// else the form's built-in pair), the stored tokens, the work directory and the proxy.
        /// Returns null when tokens are missing or construction fails.
        /// </summary>
        public oAuthTwitter get_oAuthTwitter()
        {
            string mName = "[get_oAuthTwitter]";

            string oauth_token, oauth_token_secret;

            try
            {
                lock (oaTwit_Locker)
                {
                    if (oaTwit != null) { return oaTwit; }
                }

                // Replaces whatever set_cKeys put into _consumerkey and _consumersecret with the
                // config value or the form default.
                _consumerkey = config.getValue_igC("ConsumerKey", twGirlsForm.TW_consumerkey);
                _consumersecret = config.getValue_igC("ConsumerSecret", twGirlsForm.TW_consumersecret);

                if (twGirlsForm.DebugNow)
                {
                    log(mName + " ConsumerKey=" + _consumerkey);
                }

                string ret = oAuthToken_get(out oauth_token, out oauth_token_secret);
                if (ret.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                {
                    eLog(mName + " oAuthToken_get() returned " + ret);
                    return null;
                }

                // The client gets the log only in debug mode, which keeps request traffic out of
                // normal logs.
                DbgLog logRef = null;
                if (twGirlsForm.DebugNow)
                {
                    logRef = this._log;
                }

                oAuthTwitter newoAuthTwit = new oAuthTwitter(
                    @_f1.BaseDir + "\\work",
                    _f1.PROXY,
                    _consumerkey,
                    _consumersecret,
                    oauth_token,
                    oauth_token_secret,
                    logRef);

                // If two callers both find no cached client, each builds one and the later
                // assignment stays cached.
                lock (oaTwit_Locker)
                {
                    oaTwit = newoAuthTwit;
                }

                return newoAuthTwit;
            }
            catch (Exception e)
            {
                eLog(mName + e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Sets the cached consumer key and secret; unless cache_only is set, it also writes them
        /// to config and saves. The cached oAuthTwitter is not dropped either way.
        /// </summary>
        public void set_cKeys(string cKey, string cSec, bool cache_only)
        {
            try
            {
                _consumerkey = cKey;
                _consumersecret = cSec;

                if (cache_only) { return; }

                lock (config_Locker)
                {
                    config.deleteALL_if("ConsumerKey:", StringUtil.cmpMode.Equals);
                    config.add("ConsumerKey: " + cKey);

                    config.deleteALL_if("ConsumerSecret:", StringUtil.cmpMode.Equals);
                    config.add("ConsumerSecret: " + cSec);

                    save_onlineConfig();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// True only when config itself holds both a non-empty ConsumerKey and a non-empty
        /// ConsumerSecret; cache-only keys do not count. This decides which AutoMaintenance limits
        /// apply.
        /// </summary>
        public bool hasOriginalClientKeys()
        {
            try
            {
                string cskey = config.getValue_igC("ConsumerKey", null);
                if (string.IsNullOrEmpty(cskey)) { return false; }

                string cssec = config.getValue_igC("ConsumerSecret", null);
                if (string.IsNullOrEmpty(cssec)) { return false; }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// consumer key
        /// </summary>
        public string Consumerkey
        {
            // Once cached, a non-null value is returned as is; the first read takes config's
            // ConsumerKey or else the form's built-in key.
            get
            {
                if (_consumerkey != null)
                {
                    return _consumerkey;
                }

                _consumerkey = config.getValue_igC("ConsumerKey", twGirlsForm.TW_consumerkey);
                return _consumerkey;
            }
        }

        /// <summary>
        /// consumer secret
        /// </summary>
        public string ConsumerSecret
        {
            get
            {
                if (_consumersecret != null)
                {
                    return _consumersecret;
                }

                _consumersecret = config.getValue_igC("ConsumerSecret", twGirlsForm.TW_consumersecret);
                return _consumersecret;
            }
        }

        /// <summary>
        /// ブロックされちゃった場合に、切られた通信を再起動したり、無限カウンタを再始動する頻度設定
        /// </summary>
        public int revengeIfBlocked
        {
            // Reads "ifBlocked" with a default of 0 once and caches it; the -1 start value marks
            // "not read". The setter saves before it updates the cache.
            get
            {
                try
                {
                    if (_ifBlocked >= 0) { return _ifBlocked; }

                    lock (config_Locker)
                    {
                        _ifBlocked = config.getValue_asInt("ifBlocked", 0);
                    }

                    return _ifBlocked;
                }
                catch
                {
                    return 0;
                }
            }
            set
            {
                try
                {
                    lock (config_Locker)
                    {
                        config.deleteALL_if("ifBlocked:", StringUtil.cmpMode.Equals);

                        config.add("ifBlocked: " + value.ToString());
                        save_onlineConfig();
                    }

                    _ifBlocked = value;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// ウォッチイベントから最終アクセス記録のキーを作る。
        /// 対象にならない場合は空文字列を返す
        /// </summary>
        public static string LatestIdKey_Watch(string event_key)
        {
            // Turns a watch event key into the _latestId key for that watch, or "" when no record
            // applies: not a watch event, a once-mode event, no target, or an unhandled mode.
            try
            {
                if (!TwWatchInfo.isWatchEvent(event_key)) { return string.Empty; }

                if (TwWatchInfo.OnceMode(event_key)) { return string.Empty; }

                string tgtScrn = TwWatchInfo.getTargetScrname(event_key);
                if (string.IsNullOrEmpty(tgtScrn)) { return string.Empty; }

                TwWatchInfo.Mode wMode = TwWatchInfo.getWatchMode_byEvent(event_key);

                // OTH_TL uses LatestIdKey_OTHTL + target. f_Public and RTW_Fav both use the bare
                // target name, unlike the LatestIdKey_WATCH2 prefix the watch list uses for
                // f_Public.
                if (wMode == TwWatchInfo.Mode.OTH_TL)
                {
                    return LatestIdKey_OTHTL + tgtScrn;
                }
                else if (wMode == TwWatchInfo.Mode.f_Public)
                {
                    return tgtScrn;
                }
                else if (wMode == TwWatchInfo.Mode.RTW_Fav)
                {
                    return tgtScrn;
                }

                return string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// 検索タブ専用のキーを作る
        /// </summary>
        public static string LatestIdKey_Search(string word)
        {
            // The ◇, ◆ and ③ prefixes keep the three kinds of search tab apart, so the same word
            // gets separate latest-id records.
            return "\u25c7SERCH:" + word;
        }

        /// <summary>
        /// 検索・補足的タブ専用のキーを作る
        /// </summary>
        public static string LatestIdKey_Search2(string word)
        {
            // Same word, different prefix from LatestIdKey_Search, so this tab keeps its own
            // position.
            return "\u25c6SERCH:" + word;
        }

        /// <summary>
        /// 検索・補足的タブ専用のキーを作る
        /// </summary>
        public static string LatestIdKey_Search3(string word)
        {
            // Third separate prefix for the same search word.
            return "③SERCH:" + word;
        }

        /// <summary>
        /// 最終アクセス記録（最新Id）を引く。
        /// 記録が無ければ0を返す
        /// </summary>
        public long LatestId(string target_screen_name)
        {
            // Returns the stored id for a target, or 0 when none is stored or on error. Reading a
            // record also renews its entry in _latestIdTicks, so reads count as use.
            string mName = null;

            try
            {
                if (twGirlsForm.DebugNow)
                {
                    mName = "[LatestId][" + target_screen_name + "]";
                    log(mName + KjString.str_Enter);
                }

                // This account's own name is stored under the empty key. The check is ordinal and
                // case-sensitive, so a differently cased spelling gets its own record.
                if (target_screen_name.Equals(ScreenName, StringComparison.Ordinal))
                {
                    log(mName + " target is me, change to ZLS");
                    target_screen_name = "";
                }

                long li = 0L;

                lock (_latestId_Locker)
                {
                    if (!_latestId.Contains(target_screen_name))
                    {
                        if (twGirlsForm.DebugNow)
                        {
                            log(mName + " _latestId.Contains(" + target_screen_name + ") returned false, return 0L");
                        }

                        return 0L;
                    }

                    try
                    {
                        // Removing before setting replaces the old timestamp with KjTime.Now.
                        if (_latestIdTicks.Contains(target_screen_name)) { _latestIdTicks.Remove(target_screen_name); }
                        _latestIdTicks[target_screen_name] = KjTime.Now;
                    }
                    catch
                    {
                    }

                    // Values are always stored as long by LatestId_set and LatestId_reset, so the
                    // unboxing cast matches.
                    li = (long) _latestId[target_screen_name];
                }

                if (twGirlsForm.DebugNow)
                {
                    log(mName + KjString.str_End + " retv=" + li);
                }

                return li;
            }
            catch (Exception e)
            {
                eLog(mName + e.ToString());
                return 0L;
            }
        }

        /// <summary>
        /// Removes the record and its timestamp, and stores id with a fresh timestamp only when id
        /// is 0 or more. Example: LatestId_reset(x, -1) leaves no record, so LatestId(x) returns 0.
        /// </summary>
        public void LatestId_reset(string target_screen_name, long id)
        {
            string mName = null;
            try
            {
                if (twGirlsForm.DebugNow)
                {
                    mName = "[LatestId_reset][" + target_screen_name + "]";
                    log(mName + KjString.str_Enter + ", id=" + id);
                }

                if (target_screen_name.Equals(ScreenName, StringComparison.Ordinal))
                {
                    log(mName + " target is me, change to ZLS");
                    target_screen_name = "";
                }

                lock (_latestId_Locker)
                {
                    if (_latestId.Contains(target_screen_name))
                    {
                        _latestId.Remove(target_screen_name);
                    }

                    if (_latestIdTicks.Contains(target_screen_name))
                    {
                        _latestIdTicks.Remove(target_screen_name);
                    }

                    if (id >= 0L)
                    {
                        _latestId[target_screen_name] = id;
                        _latestIdTicks[target_screen_name] = KjTime.Now;
                    }
                }

                if (twGirlsForm.DebugNow)
                {
                    log(mName + KjString.str_End);
                }
            }
            catch (Exception e)
            {
                eLog(mName + e.ToString());
            }
        }

        /// <summary>
        /// Stores id for the target. Unless force is set, a smaller id than the stored one is
        /// ignored, so positions only move forward. Example: stored 500, id 400 without force keeps
        /// 500; with force stores 400.
        /// </summary>
        public void LatestId_set(string target_screen_name, long id, bool force = false)
        {
            string mName = null;

            try
            {
                if (twGirlsForm.DebugNow)
                {
                    mName = "[LatestId_set][" + target_screen_name + "]";
                    log(mName + KjString.str_Enter);
                }

                if (target_screen_name.Equals(ScreenName, StringComparison.Ordinal))
                {
                    log(mName + " target is me, change to ZLS");
                    target_screen_name = "";
                }

                lock (_latestId_Locker)
                {
                    if (_latestId.Contains(target_screen_name))
                    {
                        long pre = (long) _latestId[target_screen_name];
                        if (id < pre && !force) { return; }

                        try
                        {
                            _latestId.Remove(target_screen_name);
                        }
                        catch
                        {
                        }
                    }

                    _latestId[target_screen_name] = id;

                    try
                    {
                        if (_latestIdTicks.Contains(target_screen_name)) { _latestIdTicks.Remove(target_screen_name); }
                        _latestIdTicks[target_screen_name] = KjTime.Now;
                    }
                    catch
                    {
                    }
                }

                if (twGirlsForm.DebugNow)
                {
                    log(mName + KjString.str_End);
                }
            }
            catch (Exception e)
            {
                eLog(mName + e.ToString());
            }
        }

        /// <summary>
        /// Lists every record in three slots: the key, the key and id packed together, and a
        /// display line. Example: key "◇DM" with id 123 fills "◇DM", pack("◇DM","123"), "ポインタ:123
        /// ◇DM".
        /// </summary>
        public string[] LatestId_netGet()
        {
            string[] retv = null;

            try
            {
                lock (_latestId_Locker)
                {
                    retv = new string[_latestId.Count * 3];

                    // An empty table gives a zero-length array, which is returned as null.
                    if (retv == null || retv.Length < 1) { return null; }

                    int i = 0;
                    foreach (object key in _latestId.Keys)
                    {
                        string relativeUrl = key as string;

                        // Runs at most once; the empty key (this account's own record) is skipped,
                        // leaving its three slots null at the end of the array.
                        while (!string.IsNullOrEmpty(relativeUrl))
                        {
                            long li = (long)_latestId[key];

                            retv[i] = relativeUrl;
                            i++;
                            retv[i] = KjString.yinyangPack(relativeUrl, li.ToString());
                            i++;

                            retv[i] = "ポインタ:" + li.ToString() + "  " + relativeUrl;
                            i++;

                            break;
                        }
                    }
                }

                return retv;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Three states: -1 when the key line is absent or on error, 1 when its value converts to
        /// true, 0 otherwise.
        /// </summary>
        public int configBoolValue_get(string key)
        {
            try
            {
                string valstr = null;

                lock (config_Locker)
                {
                    valstr = config.get_startsWith_igC(key + ":");
                }

                if (valstr == null) { return -1; }

                KjString valKs = new KjString(valstr);
                valKs.useLatter(':');

                if (KjString.convToBool(valKs.String))
                {
                    return 1;
                }

                return 0;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Only an explicit true value gives true; an absent key or an error gives false.
        /// </summary>
        public bool MyTweetOnly
        {
            get
            {
                try
                {
                    if (configBoolValue_get("user_timeline.myTweetOnly") == 1)
                    {
                        return true;
                    }

                    return false;
                }
                catch
                {
                    return false;
                }
            }
            set
            {
                configBoolValue_set("user_timeline.myTweetOnly", value);
            }
        }

        /// <summary>
        /// Stores the bool's ToString text ("True"/"False") as the only line for the key and saves.
        /// </summary>
        public void configBoolValue_set(string key, bool bool_value)
        {
            try
            {
                lock (config_Locker)
                {
                    config.deleteALL_if(key + ":", StringUtil.cmpMode.Equals);
                    config.add(key + ": " + bool_value.ToString());

                    save_onlineConfig();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes info with BinaryFormatter to fname. An existing file is first renamed to .bak
        /// (bkup) or deleted. When info is empty and dummyIfEmpty is false, it returns true and
        /// writes no new file, so only the backup, if any, remains.
        /// </summary>
        private bool save_hashTable(string fname, bool bkup, Hashtable info, bool dummyIfEmpty)
        {
            string mName = "[save_hashTable]";

            try
            {
                if (KjFile.Exists(fname, true))
                {
                    if (bkup)
                    {
                        KjFile.Rename(fname, fname + ".bak", true);
                    }
                    else
                    {
                        KjFile.Delete(fname);
                    }
                }

                if (info == null || info.Count < 1)
                {
                    if (!dummyIfEmpty) { return true; }

                    // With dummyIfEmpty, a null table becomes an empty Hashtable so that an empty
                    // file is still written.
                    if (info == null) { info = new Hashtable(); }
                }

                log(mName + " fname=" + fname);

                string[] fInfs = KjFile.get_fInfStrings(fname);
                // The target directory must already exist; it is not created here.
                if (!KjDir.Exists(fInfs[0], true)) { return false; }

                FileStream fs = null;
                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = null;
                bool retv = false;
                try
                {
                    bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                    fs = new FileStream(fname, FileMode.Create);

                    bf.Serialize(fs, info);

                    retv = true;
                }
                catch (Exception e)
                {
                    eLog(mName + e.ToString());
                    retv = false;
                }

                // A failed close also reports false. If opening failed, fs is still null, Close
                // throws and is caught, and the result stays false.
                try
                {
                    fs.Close();
                }
                catch
                {
                    retv = false;
                }

                return retv;
            }
            catch (Exception e)
            {
                eLog(mName + e.ToString());
                return false;
            }
        }

        /// <summary>
        /// アカウントごとに、最終アクセス記録を保存する
        /// </summary>
        public bool LatestId_save()
        {
            // Saves both tables as "<converted screen name>／LatestId.bin" and
            // "／LatestIdTicks.bin", joined with a fullwidth slash, under TwitDir\LatestId. It
            // keeps .bak copies and returns true even when a write failed, which is only logged.
            string mName = "[LatestId_save]";
            try
            {
                log(mName + KjString.str_Enter);

                if (!KjDir.Exists(_f1.TwitDir + @"\LatestId", true)) { return false; }

                // The file names depend on ScreenName, so saving is refused without one.
                if (string.IsNullOrEmpty(ScreenName)) { return false; }

                string encFname = KjString.FilenameCharsConvert(ScreenName, 2);

                lock (_latestId_Locker)
                {
                    if (!save_hashTable(_f1.TwitDir + @"\LatestId\" + encFname + "／LatestId.bin", true, _latestId, false))
                    {
                        eLog(mName + " save_hashTable() returned false");
                    }

                    if (!save_hashTable(_f1.TwitDir + @"\LatestId\" + encFname + "／LatestIdTicks.bin", true, _latestIdTicks, false))
                    {
                        eLog(mName + " save_hashTable() returned false");
                    }
                }

                log(mName + KjString.str_End + " (" + encFname + ")");
                return true;
            }
            catch (Exception e)
            {
                eLog(mName + e.ToString());
                return false;
            }
        }

        /// <summary>
        /// アカウントごとに、最終アクセス記録を読み込む
        /// </summary>
        public bool LatestId_load()
        {
            // Loads both tables from the files LatestId_save writes; a file that is missing or
            // cannot be read gives an empty table. If the LatestId directory is absent, it returns
            // false before any table is assigned.
            string mName = "[LatestId_load][" + this.ScreenName + "]";
            try
            {
                log(mName + KjString.str_Enter);

                if (!KjDir.Exists(_f1.TwitDir + @"\LatestId", true)) { return false; }

                if (string.IsNullOrEmpty(ScreenName)) { return false; }

                string encFname = KjString.FilenameCharsConvert(ScreenName, 2);

                lock (_latestId_Locker)
                {
                    _latestId = load_hashTable(_f1.TwitDir + @"\LatestId\" + encFname + "／LatestId.bin");
                    if (_latestId == null)
                    {
                        _latestId = new Hashtable();
                    }

                    _latestIdTicks = load_hashTable(_f1.TwitDir + @"\LatestId\" + encFname + "／LatestIdTicks.bin");
                    if (_latestIdTicks == null)
                    {
                        _latestIdTicks = new Hashtable();
                    }
                }

                log(mName + KjString.str_End + " (" + encFname + ")");
                return true;
            }
            catch (Exception e)
            {
                eLog(mName + e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Reads one BinaryFormatter-serialized Hashtable. Any failure, such as a missing file or
        /// other content, is logged and returns null after trying to close the stream.
        /// </summary>
        private Hashtable load_hashTable(string fname)
        {
            string mName = "[load_hashTable]";

            FileStream fs = null;

            try
            {
                log(mName + KjString.str_Enter + ", fname=" + fname);

                if(string.IsNullOrEmpty(fname)) { return null; }

                System.Runtime.Serialization.Formatters.Binary.BinaryFormatter bf = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

                fs = new FileStream(fname, FileMode.Open);

                Hashtable retv = (Hashtable)bf.Deserialize(fs);

                try
                {
                    fs.Close();
                }
                catch
                {
                }

                log(mName + KjString.str_End);
                return retv;
            }
            catch (Exception e)
            {
                try
                {
                    fs.Close();
                }
                catch
                {
                }

                eLog(mName + e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Web認証
        /// </summary>
        public TripleStr webloginCookie
        {
            // The cookie expires 30 × 60 = 1800 seconds after it was last set. Example: set 31
            // minutes ago, the getter clears it and returns null.
            get
            {
                long elapsed = KjTime.getDiff_tik2sec(_weblogin_ticks);
                if (elapsed > 30L * 60L)
                {
                    _weblogin_cookie = null;
                }

                return _weblogin_cookie;
            }
            // Assigning restarts the 30-minute window, even when null is assigned.
            set
            {
                _weblogin_cookie = value;
                _weblogin_ticks = KjTime.Now;
            }
        }

        /// <summary>
        /// Builds a form-encoded POST body from the non-null arguments and sends it signed to the
        /// account/update_profile endpoint. Returns NG text on missing client, empty body, an HTTP
        /// status of 400 or more, or an NG response; otherwise the raw response.
        /// </summary>
        public string updateProfile_changeName(string new_name, string location, string my_url, string description)
        {
            int retCode = 0;
            string mName = "[updateProfile_changeName]";

            try
            {
                log(mName + KjString.str_Enter);

                // Gives up the rest of this thread's time slice before the network work starts.
                Thread.Sleep(0);

                oAuthTwitter oaTwit = get_oAuthTwitter();
                if (oaTwit == null)
                {
                    return KjString.NG_PREFIX + " ? oAuthTwitter";
                }

                string url = "http://api.twitter.com/1/account/update_profile.xml";
                string postData = "";

                KjString conv;

                // Loop used as a guarded block; a name that is blank after trimming is left out of
                // the body.
                while (!string.IsNullOrEmpty(new_name))
                {
                    new_name = new_name.Trim(KjString.SpCrLfChars);
                    if (string.IsNullOrEmpty(new_name)) { break; }

                    conv = new KjString(new_name);

                    if (!string.IsNullOrEmpty(postData)) { postData += "&"; }
                    postData += "name=" + conv.UrlEncodeX(null, true);

                    break;
                }

                // Only null leaves a field out; an empty string after trimming is still sent as an
                // empty value, for location, url and description alike.
                while(location != null)
                {
                    location = location.Trim(KjString.SpCrLfChars);

                    conv = new KjString(location);

                    if (!string.IsNullOrEmpty(postData)) { postData += "&"; }
                    postData += "location=" + conv.UrlEncodeX(null, true);

                    break;
                }

                while (my_url != null)
                {
                    my_url = my_url.Trim(KjString.SpCrLfChars);

                    conv = new KjString(my_url);

                    // 100 characters for url and 160 for description are the lengths checked here
                    // before encoding.
                    if (conv.Length > 100)
                    {
                        conv.substring(0, 100);
                    }

                    if (!string.IsNullOrEmpty(postData)) { postData += "&"; }
                    postData += "url=" + conv.UrlEncodeX(null, true);

                    break;
                }

                while (description != null)
                {
                    description = description.Trim(KjString.SpCrLfChars);

                    conv = new KjString(description);

                    if (conv.Length > 160)
                    {
                        conv.substring(0, 160);
                    }

                    if (!string.IsNullOrEmpty(postData)) { postData += "&"; }
                    postData += "description=" + conv.UrlEncodeX(null, true);

                    break;
                }

                if (string.IsNullOrEmpty(postData))
                {
                    return KjString.NG_PREFIX + " postdata NOZLS";
                }

                log(mName + "postdata=" + postData);

                string retv = oaTwit.oAuthWebRequest(
                    oAuthTwitter.Method.POST,
                    url,
                    postData,
                    ref retCode);

                log(mName + " resp:" + KjString.CrLf + retv);

                // The HTTP status is checked first, so an error body is not returned to the
                // caller; only the status number is.
                if (retCode >= 400)
                {
                    return KjString.NG_PREFIX + retCode.ToString() + ":";
                }
                else if (retv.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                {
                    return retv;
                }

                log(mName + KjString.str_End);
                return retv;
            }
            catch (Exception e)
            {
                eLog(mName + e.ToString());
                return KjString.NG_PREFIX + mName + e.ToString();
            }
        }

        /// <summary>
        /// Loads the account's FollowedTicks store if needed and returns its value for the target;
        /// -2 means an exception occurred here.
        /// </summary>
        public long followedTicks_Get(string tg_scrname)
        {
            try
            {
                lock (_followedTicks_Locker)
                {
                    if (_followedTicks == null)
                    {
                        _followedTicks = new FollowedTicks(_f1, ScreenName);
                    }

                    return _followedTicks.Get(tg_scrname);
                }
            }
            catch
            {
                return -2L;
            }
        }

        /// <summary>
        /// Loads the store if needed and returns FollowedTicks.Add's result text; an exception
        /// gives NGEX text.
        /// </summary>
        public string followedTicks_Add(string tg_scrname)
        {
            try
            {
                lock (_followedTicks_Locker)
                {
                    if (_followedTicks == null)
                    {
                        _followedTicks = new FollowedTicks(_f1, ScreenName);
                    }

                    return _followedTicks.Add(tg_scrname);
                }
            }
            catch (Exception e)
            {
                return KjString.NGEX_PREFIX + e.ToString();
            }
        }


        /// <summary>
        /// With no store loaded, nothing is written and OK " NotNecessary" is returned; drop frees
        /// the store after saving.
        /// </summary>
        public string followedTicks_Save(bool drop)
        {
            try
            {
                lock (_followedTicks_Locker)
                {
                    if (_followedTicks == null)
                    {
                        return KjString.OK_PREFIX + " NotNecessary";
                    }

                    _followedTicks.Save();

                    if (drop)
                    {
                        _followedTicks = null;
                    }
                }

                return KjString.OK_PREFIX + " Saved";
            }
            catch (Exception e)
            {
                return KjString.NGEX_PREFIX + e.ToString();
            }
        }

        /// <summary>
        /// Merges entries from fname into the store, then always saves and drops it, so later calls
        /// reload the merged data from disk.
        /// </summary>
        public string followedTicks_Merge(string fname, out int add, out int updated, out int skipped)
        {
            add = 0;
            updated = 0;
            skipped = 0;

            try
            {
                string retstr = KjString.NG_PREFIX;

                lock (_followedTicks_Locker)
                {
                    if (_followedTicks == null)
                    {
                        _followedTicks = new FollowedTicks(_f1, ScreenName);
                    }

                    retstr = _followedTicks.Merge(fname, out add, out updated, out skipped);

                    _followedTicks.Save();
                    _followedTicks = null;
                }

                return retstr;
            }
            catch (Exception e)
            {
                return KjString.NGEX_PREFIX + e.ToString();

            }
        }

        /// <summary>
        /// Hands this container and src to FollowedTicks.Dump, then saves and drops the store like
        /// followedTicks_Merge.
        /// </summary>
        public string followedTicks_Dump(Hashtable src)
        {
            try
            {
                string retstr = KjString.NG_PREFIX;

                lock (_followedTicks_Locker)
                {
                    if (_followedTicks == null)
                    {
                        _followedTicks = new FollowedTicks(_f1, ScreenName);
                    }

                    retstr = _followedTicks.Dump(this, src);

                    _followedTicks.Save();
                    _followedTicks = null;
                }

                return retstr;
            }
            catch (Exception e)
            {
                return KjString.NGEX_PREFIX + e.ToString();
            }
        }

        /// <summary>
        /// Filters src by FollowedTicks elapsed-time rules. With chk_fnl, users on the follow-NG
        /// list are taken out first, reported to the user, and added back into the result, so they
        /// always remain. Example: src {a,b,c} with b on the list; the filter over {a,c} keeps {a};
        /// src becomes {a,b}.
        /// </summary>
        public string filt_byElapsedTime(ref Hashtable src, int hours
            , bool noreg_then_add, bool chk_fnl, System.Text.StringBuilder exec_log)
        {
            string mName = "[filt_byElapsedTime][" + this.LongName + "]";

            try
            {
                if (twGirlsForm.DebugNow)
                {
                    log(mName + KjString.str_Enter);
                }

                Hashtable excludedByFnl = null;

                if (chk_fnl)
                {
                    excludedByFnl = new Hashtable();

                    // Collected in a separate table because src cannot change while it is being
                    // enumerated.
                    foreach (object key in src.Keys)
                    {
                        string ukey = key as string;

                        if (isFollowNgUser(ukey, false))
                        {
                            _f1.showUserMessage_cft(null,
                                LongName + ": Oneway following user @" + ukey + " is on your \"Follow NG List\"", true);

                            excludedByFnl[key] = src[key];
                        }
                    }

                    // An empty collection becomes null, so the later steps are skipped.
                    if (excludedByFnl.Count < 1) { excludedByFnl = null; }
                }

                if (excludedByFnl != null)
                {
                    foreach(object key in excludedByFnl.Keys)
                    {
                        try
                        {
                            // This removes keys from the caller's own table object before src is
                            // replaced below.
                            src.Remove(key);
                        }
                        catch
                        {
                        }
                    }

                    if (twGirlsForm.DebugNow)
                    {
                        log(mName + " listNg=" + excludedByFnl.Count + "件、残src=" + src.Count + "件");
                    }
                }

                Hashtable srcChanged = null;
                lock (_followedTicks_Locker)
                {
                    if (_followedTicks == null)
                    {
                        _followedTicks = new FollowedTicks(_f1, ScreenName);
                    }

                    // The store stays loaded after this call; it is neither saved nor dropped
                    // here.
                    srcChanged = _followedTicks.filt_byElapsedTime(src, hours, noreg_then_add, exec_log);
                }

                src = srcChanged;

                if (excludedByFnl != null)
                {
                    // If filtering left nothing, the NG users alone become the result.
                    if (src == null || src.Count < 1)
                    {
                        src = excludedByFnl;
                    }
                    else
                    {
                        foreach(object key in excludedByFnl.Keys)
                        {
                            src[key] = excludedByFnl[key];
                        }
                    }
                }

                if (twGirlsForm.DebugNow)
                {
                    log(mName + KjString.str_End);
                }

                return KjString.OK_PREFIX;
            }
            catch (Exception e)
            {
                eLog(mName + e.ToString());
                return KjString.NGEX_PREFIX + e.ToString();
            }
        }


        /// <summary>
        /// Filters src by stored follow timestamps through FollowedTicks. With getIf_NoInfo and
        /// setIf_NoInfo, every user in the result is then registered with Add. Always saves and
        /// drops the store at the end. An empty src returns NG "Empty:".
        /// </summary>
        public string filt_byTimestampInfo(ref Hashtable src, bool getIf_NoInfo, bool setIf_NoInfo)
        {
            string mName = "[filt_byElapsedTime][" + this.LongName + "]";

            try
            {
                if (twGirlsForm.DebugNow)
                {
                    log(mName + KjString.str_Enter);
                }

                if (src == null || src.Count < 1) { return KjString.NG_PREFIX + "Empty:"; }

                Hashtable srcChanged = null;
                lock (_followedTicks_Locker)
                {
                    if (_followedTicks == null)
                    {
                        _followedTicks = new FollowedTicks(_f1, ScreenName);
                    }

                    srcChanged = _followedTicks.filt_byTimestampInfo(src, getIf_NoInfo);
                    src = srcChanged;
                }

                // Registration happens only when the filter returned a table and both flags are
                // set; the store is created again here if needed.
                if (src != null && getIf_NoInfo && setIf_NoInfo)
                {
                    lock (_followedTicks_Locker)
                    {
                        if (_followedTicks == null)
                        {
                            _followedTicks = new FollowedTicks(_f1, ScreenName);
                        }

                        foreach (object userToBeReg in src.Keys)
                        {
                            string ukey = userToBeReg as string;

                            _followedTicks.Add(ukey);
                        }
                    }
                }

                // Saving and dropping afterwards means the next caller reloads from disk and sees
                // the registrations.
                lock (_followedTicks_Locker)
                {
                    if (_followedTicks != null)
                    {
                        _followedTicks.Save();
                    }
                    _followedTicks = null;
                }

                if (twGirlsForm.DebugNow)
                {
                    log(mName + KjString.str_End);
                }

                return KjString.OK_PREFIX;
            }
            catch (Exception e)
            {
                eLog(mName + e.ToString());
                return KjString.NGEX_PREFIX + e.ToString();
            }
        }

        /// <summary>
        /// src のうち、フォローNGリストに載っているユーザーを集める。
        /// 該当が無ければnullを返す
        /// </summary>
        public Hashtable collect_followNgUsers(Hashtable src)
        {
            // Returns a new table holding the src entries whose keys are on the follow-NG list, or
            // null when none are, src is null, or an error occurs.
            string mName = "[collect_followNgUsers][" + this.LongName + "]";

            try
            {
                if (twGirlsForm.DebugNow) { log(mName + KjString.str_Enter); }

                Hashtable retHt = new Hashtable();

                foreach (object key in src.Keys)
                {
                    string ukey = key as string;

                    if(isFollowNgUser(ukey, false))
                    {
                        retHt[key] = src[key];
                    }
                }

                if (retHt.Count < 1) { retHt = null; }

                return retHt;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// フォローNGリストに載っているユーザーか判定する。
        /// drop が true なら判定後にリストを破棄する
        /// </summary>
        public bool isFollowNgUser(string tg_scrname, bool drop)
        {
            // Loads the list on first use and tests the name; drop releases the list afterwards.
            // Any exception is treated as "not listed".
            try
            {
                bool ret;

                lock (_followNgUsers_Locker)
                {
                    if (_followNgUsers == null)
                    {
                        _followNgUsers = new FollowNgUsers(_f1, ScreenName);
                    }

                    ret = _followNgUsers.Contains(tg_scrname);

                    if (drop)
                    {
                        _followNgUsers = null;
                    }
                }

                return ret;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns FollowNgUsers.Duplicate's copy of the list. If this call had to load the list,
        /// it releases it again, so no cache is left behind by a read-only request.
        /// </summary>
        public Hashtable followNgUser_Duplicate()
        {
            try
            {
                Hashtable retv = null;
                bool autocreateUserInfo;

                lock (_followNgUsers_Locker)
                {
                    autocreateUserInfo = false;

                    if (_followNgUsers == null)
                    {
                        _followNgUsers = new FollowNgUsers(_f1, ScreenName);
                        autocreateUserInfo = true;
                    }

                    retv = _followNgUsers.Duplicate();

                    if (autocreateUserInfo)
                    {
                        _followNgUsers = null;
                    }
                }

                return retv;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Loads the list if needed and returns FollowNgUsers.Remove's result; nothing is saved
        /// here.
        /// </summary>
        public bool followNgUser_Remove(string tg_scrname)
        {
            try
            {
                lock (_followNgUsers_Locker)
                {
                    if (_followNgUsers == null)
                    {
                        _followNgUsers = new FollowNgUsers(_f1, ScreenName);
                    }

                    return _followNgUsers.Remove(tg_scrname);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Loads the list if needed and returns FollowNgUsers.Add's text; the change stays in
        /// memory until followNgUser_Save.
        /// </summary>
        public string followNgUser_Add(string tg_scrname)
        {
            try
            {
                lock (_followNgUsers_Locker)
                {
                    if (_followNgUsers == null)
                    {
                        _followNgUsers = new FollowNgUsers(_f1, ScreenName);
                    }

                    return _followNgUsers.Add(tg_scrname);
                }
            }
            catch (Exception e)
            {
                return KjString.NGEX_PREFIX + e.ToString();
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="drop">_followNgUsersをnullにするならtrue</param>
        public string followNgUser_Save(bool drop)
        {
            // With no list loaded, it returns OK " NotNecessary". On an NG save result the list
            // stays cached, even when drop is set, so unsaved changes are not lost.
            try
            {
                string retstr = KjString.NG_PREFIX;

                lock (_followNgUsers_Locker)
                {
                    if (_followNgUsers == null)
                    {
                        return KjString.OK_PREFIX + " NotNecessary";
                    }

                    retstr = _followNgUsers.Save();

                    if (retstr.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                    {
                        return retstr;
                    }

                    if (drop)
                    {
                        _followNgUsers = null;
                    }
                }

                return retstr;
            }
            catch (Exception e)
            {
                return KjString.NGEX_PREFIX + e.ToString();
            }
        }

        /// <summary>
        /// Merges entries from fname into the loaded list. Unlike followedTicks_Merge it neither
        /// saves nor drops, so followNgUser_Save must follow.
        /// </summary>
        public string followNgUser_Merge(string fname, out int add, out int skipped)
        {
            add = 0;
            skipped = 0;
            try
            {
                lock (_followNgUsers_Locker)
                {
                    if (_followNgUsers == null)
                    {
                        _followNgUsers = new FollowNgUsers(_f1, ScreenName);
                    }

                    return _followNgUsers.Merge(fname, out add, out skipped);
                }
            }
            catch (Exception e)
            {
                return KjString.NGEX_PREFIX + e.ToString();
            }
        }

        /// <summary>
        /// Reads "AutoMaintenance.ElaspedHours" as an int, -2 when absent; the setter stores the
        /// number in quotes and saves.
        /// </summary>
        public int AutoMaintenance
        {
            get
            {
                int decHours = -2;
                lock (config_Locker)
                {
                    decHours = config.getValue_asInt("AutoMaintenance.ElaspedHours", -2);
                }
                return decHours;
            }
            set
            {
                lock (config_Locker)
                {
                    config.deleteALL_if("AutoMaintenance.ElaspedHours:", StringUtil.cmpMode.Equals);
                    config.add("AutoMaintenance.ElaspedHours: \"" + value.ToString() + "\"");

                    save_onlineConfig();
                }
            }
        }

        /// <summary>
        /// Null when unset; setting null or "" removes the key instead of storing an empty value.
        /// </summary>
        public string AutoMaintenance_TargetList
        {
            get
            {
                string tg_lst;

                lock (config_Locker)
                {
                    tg_lst = config.getValue_igC("AutoMaintenance.TargetList", null);
                }

                return tg_lst;
            }
            set
            {
                lock (config_Locker)
                {
                    config.deleteALL_if("AutoMaintenance.TargetList:", StringUtil.cmpMode.Equals);

                    if(!string.IsNullOrEmpty(value))
                    {
                        config.add("AutoMaintenance.TargetList: \"" + value.ToString() + "\"");
                    }

                    save_onlineConfig();
                }
            }
        }

        /// <summary>
        /// クライアント・キーの種類から自動で決まる、デフォルトの、1ユーザ・1日あたりの追加上限
        /// </summary>
        public int AutoMaintenance_addLimitPerUserDefault
        {
            // 8000 with the account's own client keys in config, otherwise 4000; used as the
            // default of AutoMaintenance_addLimitPerUser.
            get
            {
                if (hasOriginalClientKeys())
                {
                    return 8000;
                }
                else
                {
                    return 4000;
                }
            }
        }

        /// <summary>
        /// クライアント・キーの種類から自動で決まる、デフォルトの、1アカウント・1日あたりの追加上限
        /// </summary>
        public int AutoMaintenance_addLimitPerDay
        {
            // With own client keys: a stored value above 80 (40 + 40) reads as 80, 1 to 80 is used
            // as stored, and otherwise 40. Without them: 1 to 19 is used as stored, and anything
            // else reads as 20. Example: stored 25 without own keys gives 20.
            get
            {
                int retv = -1;

                lock (config_Locker)
                {
                    retv = config.getValue_asInt("AutoMaintenance.addLimit.PerDay", -1);
                }

                if (hasOriginalClientKeys())
                {
                    if (retv > AutoMaintenance_addLimitPerDayDef_cKeyOrig + AutoMaintenance_addLimitPerDayDef_cKeyOrig)
                    {
                        return AutoMaintenance_addLimitPerDayDef_cKeyOrig + AutoMaintenance_addLimitPerDayDef_cKeyOrig;
                    }
                    else if (retv > 0)
                    {
                        return retv;
                    }
                    else
                    {
                        return AutoMaintenance_addLimitPerDayDef_cKeyOrig;
                    }
                }
                else
                {
                    if (retv > 0 && retv < AutoMaintenance_addLimitPerDayDef_cKeyDef)
                    {
                        return retv;
                    }

                    return AutoMaintenance_addLimitPerDayDef_cKeyDef;
                }
            }
            // Caps the same way before storing: 80 with own keys, 20 without. A result below 1
            // removes the key, so the getter falls back to 40 or 20. Example: setting 100 with own
            // keys stores "80".
            set
            {
                int val_src = value;
                int val_new;


                if (hasOriginalClientKeys())
                {
                    if (val_src > AutoMaintenance_addLimitPerDayDef_cKeyOrig + AutoMaintenance_addLimitPerDayDef_cKeyOrig)
                    {
                        val_new = AutoMaintenance_addLimitPerDayDef_cKeyOrig + AutoMaintenance_addLimitPerDayDef_cKeyOrig;
                    }
                    else
                    {
                        val_new = val_src;
                    }
                }
                else
                {
                    if (val_src > AutoMaintenance_addLimitPerDayDef_cKeyDef)
                    {
                        val_new = AutoMaintenance_addLimitPerDayDef_cKeyDef;
                    }
                    else
                    {
                        val_new = val_src;
                    }
                }

                lock (config_Locker)
                {
                    config.deleteALL_if("AutoMaintenance.addLimit.PerDay:", StringUtil.cmpMode.Equals);
                    if (val_new >= 1)
                    {
                        config.add("AutoMaintenance.addLimit.PerDay: \"" + val_new.ToString() + "\"");
                    }

                    save_onlineConfig();
                }
            }
        }

        /// <summary>
        /// 同じフォロワーにアクセスしようとする頻度上限（回/日）
        /// </summary>
        public int AutoMaintenance_addLimitPerUser
        {
            // No cap applies; an absent key yields AutoMaintenance_addLimitPerUserDefault. Setting
            // a value below 1 removes the key and returns to that default.
            get
            {
                int retv;

                lock (config_Locker)
                {
                    retv = config.getValue_asInt("AutoMaintenance.addLimit.byFollowers", AutoMaintenance_addLimitPerUserDefault);
                }

                return retv;
            }
            set
            {
                int val_src = value;
                int val_new;

                val_new = val_src;

                lock (config_Locker)
                {
                    config.deleteALL_if("AutoMaintenance.addLimit.byFollowers:", StringUtil.cmpMode.Equals);
                    if (val_new >= 1)
                    {
                        config.add("AutoMaintenance.addLimit.byFollowers: \"" + val_new.ToString() + "\"");
                    }

                    save_onlineConfig();
                }
            }
        }

        /// <summary>
        /// 公式リツイートを読む場合の例外とするスクリーンネームのリスト。
        /// </summary>
        public string[] RTM_Enable_ExceptionalScrnames
        {
            // Get unpacks the stored yinyang-packed list, or null when absent. Set packs the
            // names; a null or empty array removes the key. Both then save.
            get
            {
                string settingStr;
                string[] ScreenNames;

                lock (config_Locker)
                {
                    settingStr = config.getValue_igC("RetweetToMe.Enable.Exceptionals");

                    if (string.IsNullOrEmpty(settingStr)) { return null; }

                    ScreenNames = KjString.yinyangUnpack(settingStr);
                }

                return ScreenNames;
            }

            set
            {
                string setVStr = null;

                if (value != null && value.Length > 0)
                {
                    setVStr = KjString.yinyangPack(value);
                }

                lock (config_Locker)
                {
                    config.deleteALL_if("RetweetToMe.Enable.Exceptionals:", StringUtil.cmpMode.Equals);
                    if (!string.IsNullOrEmpty(setVStr))
                    {
                        config.add("RetweetToMe.Enable.Exceptionals: \"" + setVStr + "\"");
                    }

                    save_onlineConfig();
                }
            }
        }

        /// <summary>
        /// 公式リツイートを読まない場合の例外とするスクリーンネームのリスト。
        /// </summary>
        public string[] RTM_Disable_ExceptionalScrnames
        {
            // Same storage rules as RTM_Enable_ExceptionalScrnames, under the
            // "RetweetToMe.Disable.Exceptionals" key.
            get
            {
                string settingStr;
                string[] ScreenNames;

                lock (config_Locker)
                {
                    settingStr = config.getValue_igC("RetweetToMe.Disable.Exceptionals");

                    if (string.IsNullOrEmpty(settingStr)) { return null; }

                    ScreenNames = KjString.yinyangUnpack(settingStr);
                }

                return ScreenNames;
            }

            set
            {
                string setVStr = null;

                if (value != null && value.Length > 0)
                {
                    setVStr = KjString.yinyangPack(value);
                }

                lock (config_Locker)
                {
                    config.deleteALL_if("RetweetToMe.Disable.Exceptionals:", StringUtil.cmpMode.Equals);
                    if (!string.IsNullOrEmpty(setVStr))
                    {
                        config.add("RetweetToMe.Disable.Exceptionals: \"" + setVStr + "\"");
                    }

                    save_onlineConfig();
                }
            }
        }

        /// <summary>
        /// 自分宛の公式リツイートを読むかどうか
        /// </summary>
        public bool RTM_Enable
        {
            // Defaults to true when the key is absent; the setter stores "True"/"False" and saves.
            get
            {
                bool settingBool = true;

                lock (config_Locker)
                {
                    settingBool = config.getValue_asBool_igC("RetweetToMe.Enable", true);
                }

                return settingBool;
            }
            set
            {
                lock (config_Locker)
                {
                    config.deleteALL_if("RetweetToMe.Enable:", StringUtil.cmpMode.Equals);
                    config.add("RetweetToMe.Enable: " + value.ToString());

                    save_onlineConfig();
                }
            }
        }

        /// <summary>
        /// RemoveLimitAtOnce の記録時刻（ティック）。未設定なら -1
        /// </summary>
        public long RemoveLimitAtOnceTicks
        {
            // Stored as a quoted tick count; -1 means never recorded.
            get
            {
                long retLong = -1L;

                lock (config_Locker)
                {
                    retLong = config.getValue_asLong("RemoveLimitAtOnce.Ticks", -1L);
                }

                return retLong;
            }
            set
            {
                lock (config_Locker)
                {
                    config.deleteALL_if("RemoveLimitAtOnce.Ticks:", StringUtil.cmpMode.Equals);
                    config.add("RemoveLimitAtOnce.Ticks: \"" + value.ToString() + "\"");

                    save_onlineConfig();
                }
            }
        }

        /// <summary>
        /// Tick count read by AddLimitAtOnce_getWaitMin; -1 when unset.
        /// </summary>
        public long AddLimitAtOnceTicks
        {
            get
            {
                long retLong = -1L;

                lock (config_Locker)
                {
                    retLong = config.getValue_asLong("AddLimitAtOnce.Ticks", -1L);
                }

                return retLong;
            }
            set
            {
                lock (config_Locker)
                {
                    config.deleteALL_if("AddLimitAtOnce.Ticks:", StringUtil.cmpMode.Equals);
                    config.add("AddLimitAtOnce.Ticks: \"" + value.ToString() + "\"");

                    save_onlineConfig();
                }
            }
        }

        /// <summary>
        /// Minutes left in a 360-minute wait that starts at AddLimitAtOnceTicks, with the elapsed
        /// value treated as seconds. -1 means unset, -2 less than one second elapsed, -3 wait over,
        /// -999 error. Example: 90 minutes elapsed gives 360 - 90 = 270.
        /// </summary>
        public int AddLimitAtOnce_getWaitMin()
        {
            try
            {
                long li = this.AddLimitAtOnceTicks;

                if (li < 0L) { return -1; }

                long dtick = KjTime.getDiff_tik2sec(li);
                if (dtick < 1L) { return -2; }

                dtick = dtick / 60L;

                if (dtick >= 360L) { return -3; }

                int wait = 360 - (int)dtick;

                return wait;
            }
            catch
            {
                return -999;
            }
        }

        /// <summary>
        /// Looks in config first, then the registry key "Account.tab.&lt;ScreenName&gt;", then
        /// "Account.tab.&lt;LongName&gt;", and finally defaults to the timeline tab. A registry
        /// result is written into config, so later calls find it there.
        /// </summary>
        public string DefaultTab
        {
            get
            {
                try
                {
                    if (!string.IsNullOrEmpty(_default_tab))
                    {
                        return _default_tab;
                    }

                    lock (config_Locker)
                    {
                        _default_tab = config.getValue_igC("Tab.Default", null, false, true);
                    }

                    if (!string.IsNullOrEmpty(_default_tab))
                    {
                        return _default_tab;
                    }

                    //あとから追加した仕様、もろもろ。
                    string tgtab = _f1.Env.Reg.getString("Account.tab." + this.ScreenName, null);
                    if (string.IsNullOrEmpty(tgtab))
                    {
                        //昔の仕様に合わせて想像
                        tgtab = _f1.Env.Reg.getString("Account.tab." + this.LongName, TwTabMngr.str_Timeline);
                    }

                    // Goes through the setter, which stores and saves the value and fills
                    // _default_tab for the return below.
                    this.DefaultTab = tgtab;
                    return _default_tab;
                }
                catch
                {
                    // Any failure returns the timeline tab without caching it.
                    return TwTabMngr.str_Timeline;
                }
            }
            // An empty value stores the timeline tab; the cache is updated only after a successful
            // save call.
            set
            {
                try
                {
                    string deftab = value;
                    if (string.IsNullOrEmpty(deftab))
                    {
                        deftab = TwTabMngr.str_Timeline;
                    }

                    lock (config_Locker)
                    {
                        config.deleteALL_if("Tab.Default:", StringUtil.cmpMode.Equals);
                        config.add("Tab.Default: \"" + KjString.escapeQuote(deftab) + "\"");

                        save_onlineConfig();
                    }

                    _default_tab = deftab;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Not cached; each get reads config. Setting null or "" removes the macro.
        /// </summary>
        public string MentionMacro
        {
            get
            {
                try
                {
                    string macro_string = null;

                    lock (config_Locker)
                    {
                        macro_string = config.getValue_igC("Mention.Macro", null, false, true);
                    }

                    return macro_string;
                }
                catch
                {
                    return null;
                }
            }
            set
            {
                try
                {
                    string macro_str = value;
                    lock (config_Locker)
                    {
                        config.deleteALL_if("Mention.Macro:", StringUtil.cmpMode.Equals);
                        if (!string.IsNullOrEmpty(value))
                        {
                            config.add("Mention.Macro: \"" + KjString.escapeQuote(macro_str) + "\"");
                        }

                        save_onlineConfig();
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// エラー -1, 無し 0, yfrog 1, ftp 2, twitpic 3
        /// </summary>
        public enum defaultUploader
        {
            /// <summary>
            /// Error doubles as the "not yet read" mark for the _defaultUploader cache.
            /// </summary>
            Error = -1,
            None = 0,
            yfrog = 1,
            ftp = 2,
            twitpic = 3
        }

        /// <summary>
        /// A null cache means "read from config"; the setter caches first, then stores the escaped,
        /// quoted value or removes the key when empty, and saves.
        /// </summary>
        public string AppKey_twitpic
        {
            get
            {
                if(_appKey_twitpic != null) { return _appKey_twitpic; }

                lock(config_Locker)
                {
                    _appKey_twitpic = config.getValue_igC("AppKey.twitpic", null);
                }
                return _appKey_twitpic;
            }

            set
            {
                _appKey_twitpic = value;

                lock (config_Locker)
                {
                    config.deleteALL_if("AppKey.twitpic:", StringUtil.cmpMode.Equals);
                    if (!string.IsNullOrEmpty(value))
                    {
                        config.add("AppKey.twitpic: \"" + KjString.escapeQuote(value) + "\"");
                    }

                    save_onlineConfig();
                }
            }
        }

        /// <summary>
        /// Same cache-then-store pattern as AppKey_twitpic, under "AppKey.yfrog".
        /// </summary>
        public string AppKey_yfrog
        {
            get
            {
                if (_appKey_yfrog != null) { return _appKey_yfrog; }

                lock (config_Locker)
                {
                    _appKey_yfrog = config.getValue_igC("AppKey.yfrog", null);
                }
                return _appKey_yfrog;
            }

            set
            {
                _appKey_yfrog = value;

                lock (config_Locker)
                {
                    config.deleteALL_if("AppKey.yfrog:", StringUtil.cmpMode.Equals);
                    if (!string.IsNullOrEmpty(value))
                    {
                        config.add("AppKey.yfrog: \"" + KjString.escapeQuote(value) + "\"");
                    }

                    save_onlineConfig();
                }
            }
        }


        /// <summary>
        /// FTP settings share one pattern: the getter caches the config value, and the setter
        /// caches, stores the escaped, quoted value (empty removes the key) and saves.
        /// </summary>
        public string ftpServer
        {
            get
            {
                if (_ftpServer != null) { return _ftpServer; }

                lock (config_Locker)
                {
                    _ftpServer = config.getValue_igC("Ftp.Server", null);
                }

                return _ftpServer;
            }

            set
            {
                _ftpServer = value;

                lock (config_Locker)
                {
                    config.deleteALL_if("Ftp.Server:", StringUtil.cmpMode.Equals);
                    if (!string.IsNullOrEmpty(value))
                    {
                        config.add("Ftp.Server: \"" + KjString.escapeQuote(value) + "\"");
                    }

                    save_onlineConfig();
                }
            }
        }

        public string ftpWebPath
        {
            get
            {
                if (_ftpWebPath != null) { return _ftpWebPath; }

                lock (config_Locker)
                {
                    _ftpWebPath = config.getValue_igC("Ftp.WebHost", null);
                }

                return _ftpWebPath;
            }

            // The cache gets a trimmed value, without spaces, line breaks, LRM marks or slashes at
            // either end, and becomes null if nothing remains. Config stores the value as given,
            // so the next load after a restart reads the untrimmed text.
            set
            {
                _ftpWebPath = value;

                if(_ftpWebPath != null)
                {
                    _ftpWebPath = _ftpWebPath.Trim(KjString.SpCrLfLrmChars);
                    _ftpWebPath = _ftpWebPath.Trim('/');
                    if(_ftpWebPath.Length < 1) { _ftpWebPath = null; }
                }

                lock (config_Locker)
                {
                    config.deleteALL_if("Ftp.WebHost:", StringUtil.cmpMode.Equals);
                    if (!string.IsNullOrEmpty(value))
                    {
                        config.add("Ftp.WebHost: \"" + KjString.escapeQuote(value) + "\"");
                    }

                    save_onlineConfig();
                }
            }
        }

        /// <summary>
        /// Returns the host part of ftpWebPath: the whole value when it holds no '/', otherwise the
        /// part before the split at '/'. Example: "host/img" gives "host"; an empty path gives
        /// null.
        /// </summary>
        public string ftpWebHost
        {
            get
            {
                KjString webpath = new KjString(this.ftpWebPath);
                if(webpath.NOZLS) { return null; }

                if (webpath.cIndexOf('/') < 0) { return webpath.String; }
                if(!webpath.Divide("/")) { return null; }

                webpath.useFormer();
                if(webpath.NOZLS) { return null; }

                return webpath.String;
            }
        }

        /// <summary>
        /// Same cache-then-store pattern, under "Ftp.User".
        /// </summary>
        public string ftpUser
        {
            get
            {
                if (_ftpUser != null) { return _ftpUser; }

                lock (config_Locker)
                {
                    _ftpUser = config.getValue_igC("Ftp.User", null);
                }

                return _ftpUser;
            }

            set
            {
                _ftpUser = value;

                lock (config_Locker)
                {
                    config.deleteALL_if("Ftp.User:", StringUtil.cmpMode.Equals);
                    if (!string.IsNullOrEmpty(value))
                    {
                        config.add("Ftp.User: \"" + KjString.escapeQuote(value) + "\"");
                    }

                    save_onlineConfig();
                }
            }
        }


        /// <summary>
        /// Same cache-then-store pattern, under "Ftp.Passw".
        /// </summary>
        public string ftpPassw
        {
            get
            {
                if (_ftpPassw != null) { return _ftpPassw; }

                lock (config_Locker)
                {
                    _ftpPassw = config.getValue_igC("Ftp.Passw", null);
                }

                return _ftpPassw;
            }

            set
            {
                _ftpPassw = value;

                lock (config_Locker)
                {
                    config.deleteALL_if("Ftp.Passw:", StringUtil.cmpMode.Equals);
                    if (!string.IsNullOrEmpty(value))
                    {
                        config.add("Ftp.Passw: \"" + KjString.escapeQuote(value) + "\"");
                    }

                    save_onlineConfig();
                }
            }
        }

        /// <summary>
        /// Same cache-then-store pattern, under "Ftp.RmtDir".
        /// </summary>
        public string ftpRmtDir
        {
            get
            {
                if (_ftpRmtDir != null) { return _ftpRmtDir; }

                lock (config_Locker)
                {
                    _ftpRmtDir = config.getValue_igC("Ftp.RmtDir", null);
                }

                return _ftpRmtDir;
            }

            set
            {
                _ftpRmtDir = value;

                lock (config_Locker)
                {
                    config.deleteALL_if("Ftp.RmtDir:", StringUtil.cmpMode.Equals);
                    if (!string.IsNullOrEmpty(value))
                    {
                        config.add("Ftp.RmtDir: \"" + KjString.escapeQuote(value) + "\"");
                    }

                    save_onlineConfig();
                }
            }
        }

        /// <summary>
        /// Same cache-then-store pattern, under "Ftp.Id".
        /// </summary>
        public string ftpId
        {
            get
            {
                if (_ftpId != null) { return _ftpId; }

                lock (config_Locker)
                {
                    _ftpId = config.getValue_igC("Ftp.Id", null);
                }
                return _ftpId;
            }

            set
            {
                _ftpId = value;

                lock (config_Locker)
                {
                    config.deleteALL_if("Ftp.Id:", StringUtil.cmpMode.Equals);
                    if (!string.IsNullOrEmpty(value))
                    {
                        config.add("Ftp.Id: \"" + KjString.escapeQuote(value) + "\"");
                    }

                    save_onlineConfig();
                }
            }
        }

        /// <summary>
        /// Starts at Error so the first defUploader read loads it from config.
        /// </summary>
        private defaultUploader _defaultUploader = defaultUploader.Error;

        /// <summary>
        /// エラー -1, 無し 0, yfrog 1, ftp 2, twitpic 3
        /// </summary>
        public defaultUploader defUploader
        {
            // Once a non-Error value is cached, config is not read again.
            get
            {
                if(_defaultUploader != defaultUploader.Error) { return _defaultUploader; }

                lock(config_Locker)
                {
                    try
                    {
                        // Any stored integer is cast, even one outside the enum; an absent key
                        // gives 0 (None). On an exception the cache stays Error, so the next call
                        // tries again.
                        _defaultUploader = (defaultUploader)config.getValue_asInt("Uploader.default", 0);
                    }
                    catch
                    {
                    }
                }

                return _defaultUploader;
            }
            // Error (-1) is cached but not written: the key is removed, so after a reload the
            // getter yields None.
            set
            {
                _defaultUploader = value;

                int val_src = (int)value;

                lock (config_Locker)
                {
                    config.deleteALL_if("Uploader.default:", StringUtil.cmpMode.Equals);
                    if (val_src >= 0)
                    {
                        config.add("Uploader.default: " + val_src);
                    }

                    save_onlineConfig();
                }
            }
        }
    }
}
