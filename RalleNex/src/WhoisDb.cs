/*
 * Builds a whois lookup database from a settings file and two cache files. DOMAIN lines become
 * rows of domain, server, port, charset and a flag character, and JUMP lines fill JumpTbl. The
 * admin cache is read from the static file first and the updatable file second, and the first
 * entry for each key is kept. getWhoisServer tries the target's suffixes through getServer, and
 * setAdminInfo changes the cache and marks it as changed. Dispose, or the finalizer, then writes
 * the whole cache to the updatable file once, and Info returns the diagnostics collected while
 * loading.
 */
using System;
using System.Collections; // to use hashtable
using System.Text; // to use StringBuilder 
#pragma warning disable 162
using TorveNix;
using KjObj = System.Object;
using KjString = TorveNix.KjString;
using KjInt32 = System.Int32;
namespace RalleNex
{
    /// <summary>
    /// Whois検索：ホワイトメール対応に使用する、AdminCCCache等と、JumpTblを管理するクラス。
    /// </summary>
    public class WhoisDb
    {
        /// <summary>
        /// Collects load diagnostics (NG lines, JumpTbl echoes, per-file cache messages), returned
        /// by Info.
        /// </summary>
        StringBuilder _info = new StringBuilder(256);
        /// <summary>
        /// Each row holds five members: domain, server, port text, charset and flag text, which
        /// getServer reads as smallOut[0] to smallOut[4].
        /// </summary>
        TripleStr _domainInfo = new TripleStr(0, 5);
        /// <summary>テーブルを持つ。server=3,::; charset=4</summary>
        public SSSutil JumpTbl = new SSSutil();
        SSSutil _adminCache = new SSSutil();
        /// <summary>
        /// Path of the updatable cache file, which is the only file saveAdminCache writes; it stays
        /// null if the settings file fails to load, so nothing is ever saved.
        /// </summary>
        string _adminCacheFile;
        /// <summary>
        /// Set by setAdminInfo and cleared after loading; saveAdminCache skips writing while it is
        /// false.
        /// </summary>
        bool _adminCacheChanged;
        TorveNix.DbgLog _log;
        bool _disposed;
        /// <summary>
        /// 静的な情報源として、ドメイン情報テーブル(TripleStr)と、ジャンプテーブル(SSSutil)から構成される。
        /// </summary>
        /// <param name="filename">tcpClient.infの、▼分割文字列 // WhoisDb=DOMAIN: ...</param>
        /// <param name="adminCache">^更新対応▼差分情報ファイル。AdminCacheのキャッシュを保存している。可変。</param>
        /// <param name="adminCache2">^静的▼差分情報ファイル。AdminCacheのキャッシュを保存している。</param>
        public WhoisDb(string filename, string adminCache, string adminCache2, TorveNix.DbgLog log)
        {
            _log = log;
            KjLog fk;
            StringUtil su;
            string ssa;
            fk = new KjLog(filename);
            su = fk.readFile_flags(KjLog.rMode.IntoUTF8OrEXT | KjLog.rMode.throwExceptionIfBrokenEncoding, 0);
            // On a null result the constructor returns early, so both tables stay empty and the
            // admin cache is never loaded.
            if (su == null)
            {
                _info.Append("NG: file not found, \"" + filename + "\"\r\n");
                return;
            }
            while (true)
            {
                // Called repeatedly until it returns null, and each result is handled as one
                // DOMAIN entry.
                ssa = su.getValueWhole_wC("DOMAIN", null, true, StringUtil.trimMode.trim);
                if (ssa == null) break;
                KjString key3 = new KjString(ssa);
                // Fields are separated by space, tab, comma, semicolon or ideographic space. For
                // example, "com srv.example:4343,utf-8;w" gives domain "com", server
                // "srv.example:4343", charset "utf-8" and flag "w".
                StringUtil two0 = key3.split(" \t,;　");
                if (two0 != null)
                {
                    KjString two2 = new KjString(two0[1]);
                    // A "host:port" field is divided so the port text is stored separately;
                    // without a colon the port text defaults to "43".
                    if (two2.Divide(":"))
                    {
                        _domainInfo.add_nM(two0[0], two2.DivFormer, two2.DivLatter, two0[2], two0[3]);
                    }
                    else
                    {
                        _domainInfo.add_nM(two0[0], two2.String, "43", two0[2], two0[3]);
                    }
                }
            }
            // An empty domain table is only reported, and loading continues with the jump table
            // and cache.
            if (_domainInfo.Length < 1)
            {
                _info.Append("NG: _domainInfo void, \"DOMAIN:\" ? \r\n");
            }
            // Uses the same StringUtil, so JUMP values are read from the text already searched for
            // DOMAIN entries.
            loadJumpTable(su);
            loadAdminCache(adminCache, adminCache2);
        }
        //====================================================================================
        ~WhoisDb()
        {
            if (_disposed == false) Dispose();
        }
        //------------------------------------------------------------------------------------
        /// <summary>
        /// 保存が必要なら保存を行ない、その後解放する。（サーバ終了時以外、呼び出すことは想定しない）
        /// </summary>
        public void Dispose()
        {
            lock (this)
            {
                if (_disposed) return;
                _disposed = true;
                saveAdminCache(2048);
            }
        } // dispo
        //------------------------------------------------------------------------------------
        void log(string str)
        {
            if (_log == null) return;
            _log.wLog("[WhoisDb]" + str);
        }
        void eLog(string str)
        {
            if (_log == null) return;
            _log.wLog("[!][WhoisDb]" + str);
        }
        //------------------------------------------------------------------------------------
        /// <summary>Jump=DOMAIN Wthois Info を、Tableに描き込む。 戻り値は、登録した件数を示す。</summary>
        int loadJumpTable(StringUtil su)
        {
            string str;
            int count = 0;
            while (true)
            {
                str = su.getValueWhole_wC("JUMP", null, true, StringUtil.trimMode.trim);
                if (str == null) break;
                StringUtil two0 = new StringUtil();
                // Splits on spaces, with '"' passed as the quote character so a quoted field can
                // contain spaces; the first three fields are stored.
                two0.split_byChar_useEsc(str, ' ', false, '"');
                JumpTbl.put_nM(two0[0], two0[1], two0[2]);
                _info.Append("[JumpTbl] \"" + str + "\"  [0]\"" + two0[0] + "\" [1]\"" + two0[1] + "\" [2]\"" + two0[2] + "\"\r\n");
                count++;
            }
            return count;
        }
        //------------------------------------------------------------------------------------
        void loadAdminCache(string adminCache, string staticInfo)
        {
            const string prefix = "[loadAdminCache]";
            log(prefix + KjString.str_Enter + ", adminCache=" + adminCache);
            // Serves only as a set of keys already loaded, with null values, across both files.
            Hashtable qs = new Hashtable(250, 1f);
            // The static file is read first, so its entries win over the updatable file for the
            // same key, because later duplicates are skipped.
            loadAdminCache_readFile(staticInfo, qs);
            loadAdminCache_readFile(adminCache, qs);
            _adminCacheFile = adminCache;
            _adminCacheChanged = false;
            log(prefix + KjString.str_End);
        }
        void loadAdminCache_readFile(string fname, Hashtable keys)
        {
            string prefix = "[loadAdminCache_readFile][" + fname + "]";
            _info.Append(prefix);
            _info.Append(" Enter"); _info.Append("\r\n");

            string str;
            KjLog fk = new KjLog(fname);
            StringUtil su = fk.readFile_flags(KjLog.rMode.IntoUTF8OrEXT | KjLog.rMode.throwExceptionIfBrokenEncoding, 0);
            if (su == null || su.Length < 1)
            {
                _info.Append("[!]");
                _info.Append(prefix);
                _info.Append(" empty file");
                _info.Append("\r\n");
                return;
            }
            while (true)
            {
                str = su.getTop(true);
                if (str == null)
                {
                    return;
                }
                StringUtil su2 = new StringUtil();
                // Each line holds key, query, info and server separated by ",::;"; lines with
                // fewer than four fields are reported and skipped.
                su2.split_byString(str, ",::;", true);
                if (su2.Length >= 4)
                {
                    bool suc = false;
                    try
                    {
                        // Hashtable.Add throws on a duplicate or null key; the empty catch turns
                        // that into skipping the line.
                        keys.Add(su2[0], null);
                        suc = true;
                    }
                    catch { }

                    if (suc)
                    {
                        KjString key2 = new KjString(su2[2]);
                        // Info text is stored on one line with "[/CRLF]" for line breaks, and
                        // saveAdminCache reverses this on writing.
                        key2.Replace("[/CRLF]", "\r\n");
                        _adminCache.put_nM(su2[0], su2[1], key2.String, su2[3]);
                    }
                }
                else
                {
                    _info.Append("[!]");
                    _info.Append(prefix);
                    _info.Append("su2.Length Error, ");
                    _info.Append(str);
                    _info.Append("\r\n");
                }
            }
        }
        //------------------------------------------------------------------------------------
        /// <summary>変更があった場合、AdminCache2.infを更新する。。</summary>
        void saveAdminCache(int maxCount)
        {
            const string prefix = "[saveAdminCache]";
            log(prefix + KjString.str_Enter);

            // Returns without writing when there is no cache, no target file or no change since
            // loading.
            if (_adminCache == null) return;
            if (_adminCacheFile == null) return;
            if (!_adminCacheChanged)
            {
                log(prefix + " NotChanged");
                return;
            }
            log(prefix + " writing... " + _adminCacheFile);
            // The file is opened afresh and rewritten from the whole cache, including entries that
            // came from the static file.
            KjLog fk = new KjLog(_adminCacheFile, true);
            fk.writeText_openAfresh("UTF-8", true);
            while (true)
            {
                int nextIndex = -1;
                // Entries are taken with getTop_nM until it returns null, and each is written in
                // the same ",::;" format that loadAdminCache_readFile parses.
                string[] ret = _adminCache.getTop_nM(true, ref nextIndex);
                if (ret == null) break; // これ以外のリターンはありえない。
                KjString su2 = new KjString(ret[2]);
                // Line breaks are encoded as "[/CRLF]" so each entry stays one line and reloads as
                // four fields.
                su2.Replace("\r\n", "[/CRLF]");
                fk.writeText_one(ret[0] + ",::;" + ret[1] + ",::;" + su2.String + ",::;" + ret[3]);
            }
            fk.Close();
            log(prefix + " saved, " + fk.FileName);
        }


        //--------------------------------------------------------------------------------
        /// <summary>情報を返す</summary>
        public string Info { get { return (_info.ToString()); } }

        //--------------------------------------------------------------------------------
        public string getServer(string domain, out int port, out string charset, out char rw)
        {
            string ret;
            // These defaults are what the caller gets when the domain is not found: port -1, null
            // charset and flag '?'.
            port = -1; charset = null; rw = '?';
            object[] smallOut = null;
            int i = _domainInfo.getIndexAndMembers_byTypeB(domain, TripleStr.searchMode.IsEqualAI, ref smallOut);
            if (i == _domainInfo.NullIndex) return null;
            port = 43;
            // A missing or non-numeric port text falls back to 43.
            if (KjString.convertToInt32_strict(smallOut[2] as string, ref port) == false) port = 43; // intへの変換に失敗したら43にする(protected code)
            charset = smallOut[3] as string;
            ret = smallOut[4] as string;
            // The flag is the first character of the fifth member, and stays '?' when that member
            // is null or empty.
            if(ret != null && ret.Length >= 1) rw = ret[0];
            return smallOut[1] as string;
        }
        //------------------------------------------------------------------------------------
        public string getWhoisServer(string target, out int port, out string charset, out char rw)
        {
            string ret;
            port = -1; charset = null; rw = '?';
            KjString wk2 = new KjString(target);
            // Each pass divides at a dot, keeps the latter part and looks that suffix up,
            // returning the first match. The full target is never looked up itself, and a target
            // without a dot returns null with port -1.
            while (wk2.Divide(".", null))
            {
                wk2.useLatter();
                ret = getServer(wk2.String, out port, out charset, out rw);
                if (ret != null) return ret;
            } //while
            return null;
        }
        //--------------------------------------------------------------------------------
        /// <summary>管理するドメイン情報の数を返す</summary>
        public int countDomain
        {
            get { return _domainInfo.Length; }
        }
        //--------------------------------------------------------------------------------
        public string getCharset(string servName) // to python
        {
            object[] smallOut = null;
            // Searches with the members12 mode, matching servName, and returns the charset member,
            // or null when nothing matches.
            int i = _domainInfo.getIndexAndMembers_byTypeB(servName, TripleStr.searchMode.IsEqualAI | TripleStr.searchMode.members12, ref smallOut);
            if (i == _domainInfo.NullIndex) return null;
            return smallOut[3] as string;
        }
        //--------------------------------------------------------------------------------
        public string getCharset2(string servName, out char rw) // to CSharp
        {
            object[] smallOut = null;
            rw = '?';
            // Same search as getCharset, but it also returns the flag character, or '?' if the
            // flag is empty.
            int i = _domainInfo.getIndexAndMembers_byTypeB(servName, TripleStr.searchMode.IsEqualAI | TripleStr.searchMode.members12, ref smallOut);
            if (i == _domainInfo.NullIndex) return null;
            string ret = smallOut[4] as string;
            if (ret != null && ret.Length > 0) rw = ret[0];
            return smallOut[3] as string;
        }
        //--------------------------------------------------------------------------------
        //--------------------------------------------------------------------------------
        public string getAdminInfo(string key)
        {
            // Keys rejected by isNOZLS return null without touching the cache.
            if (KjString.isNOZLS(key)) return null;
            if (_adminCache == null) return null;
            return _adminCache.getV2_nM(key);
        }
        //--------------------------------------------------------------------------------
        /// <summary>AdminCacheに情報を登録、または既存の情報を更新する。</summary>
        public int setAdminInfo(string key, string query, string info, string server)
        {
            int index = -1;
            if (KjString.isNOZLS(key)) return -1;
            if (_adminCache == null) return -2;
            // Trims spaces, tabs, ideographic and non-breaking spaces, and CR and LF before the
            // emptiness check.
            if (info != null) info = info.Trim(' ', '\t', '\u3000', '\u00A0', '\r', '\n');
            if (KjString.isNOZLS(info)) return -3;
            if (KjString.StartsWith_igC(info, 1, "error 230")) return -4; // error 230(queryが見つからならエラーになる)を登録しない。
            // A new key is appended; an existing key has its whole entry replaced at the same
            // index.
            if ((index = _adminCache.getIndex_wM(key)) < 0)
                index = _adminCache.putAtLast_wM(key, query, info, server);
            else
                _adminCache.replace_wM(index, key, query, info, server);
            // Marks the cache so Dispose rewrites the updatable file.
            _adminCacheChanged = true;
            return index;
        } // setAdminInfo
    } //class
} //ns
