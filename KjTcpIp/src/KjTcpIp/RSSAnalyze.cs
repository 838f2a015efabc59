/*
 * Loads an RSS or Atom feed file, parses it into an XmlDataDocument through DataSet.ReadXml with
 * schema inference, and renders its items in one of three forms: a one-line title ticker, a text
 * file plus a JavaScript snippet, or an HTML page. The constructor reads the raw bytes into
 * _lowData. readXmlFile must run next, because every title and content method reads _xeRoot,
 * _channels and _items, which it fills. If the input will not parse, it is repaired at the byte
 * level, written to work files in _workDir and parsed again. getContents collects items into two
 * SSSutil tables that share one key per item, and the keyword rules from get_Keys and isMatched
 * filter them.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;
using System.Data;
using System.Net;
using TorveNix;

namespace KjTcpIp
{
    /// <summary>
    /// Holds one feed per instance: the file path, its raw bytes and the parsed node lists are
    /// instance state that every later call reuses.
    /// </summary>
    public class RSSanalyze
    {
        /// <summary>
        /// Path of the file that is actually parsed. It starts as the constructor argument and is
        /// replaced by a work-file path whenever readXmlFile rewrites cleaned bytes.
        /// </summary>
        private string _rssFname;
        private XmlDataDocument _xdoc;
        /// <summary>
        /// Text of the last exception from opening or parsing. _readXmlFile resets it to null after
        /// a successful RSS ReadXml.
        /// </summary>
        public string errorCause;
        private XmlElement _xeRoot;
        /// <summary>
        /// The RSS path sets this to the channel elements and the Atom path to the link elements.
        /// In RSS mode get_channelTitle reads only its first node.
        /// </summary>
        private XmlNodeList _channels;
        /// <summary>
        /// Item or entry elements. It stays null until a parse succeeds, and while it is null
        /// getContents returns -1.
        /// </summary>
        private XmlNodeList _items;
        public static readonly string ITEM = "item";
        public static readonly string PUB_DATE = "pubDate";
        public static readonly string LINK = "link";
        /// <summary>
        /// Offset suffix stripped from the "date" field and from Atom "issued" values before they
        /// are displayed.
        /// </summary>
        const string OLD_TIMEOFFSET = "+09:00";
        private DbgLog _log;
        private string _workDir;
        /// <summary>
        /// _lowData holds the raw file bytes and _lowDataSz the count in use. -1 means nothing is
        /// loaded, and checkAtomFeed and convToSafeCode treat any size below 1 as empty.
        /// </summary>
        private byte[] _lowData;
        private int _lowDataSz = -1;
        /// <summary>
        /// Only checkAtomFeed sets this. When it is non-null, get_channelTitle and getContents
        /// switch to their Atom variants.
        /// </summary>
        private string _atomVersion;

        public RSSanalyze(string rss_fname, string workDir)
        {
            _rssFname = KjLog.convert_Keywords(rss_fname);
            _xdoc = null;
            _xeRoot = null;
            _channels = null;
            _items = null;
            errorCause = null;
            _log = null;
            _workDir = workDir;

            // The raw bytes are read right away, so checkAtomFeed and the cleaning steps work on
            // this snapshot until readXmlFile reloads them from a work file.
            load_lowData(_rssFname);
        }
        /// <summary>
        /// Reads the named file into _lowData and overwrites _lowDataSz. readXmlFile calls it again
        /// after writing the control-byte-cleaned copy, so the bytes match the new _rssFname.
        /// </summary>
        void load_lowData(string fname)
        {
            KjLog kl = new KjLog(fname, false);
            kl.readBinData(-1, ref _lowData, out _lowDataSz);
            kl.Close();
        }
        public void set_log(DbgLog s)
        {
            // Logging stays silent until this is called, because log and eLog return without
            // output while _log is null.
            _log = s; log("[LOGGING START]");
        }
        void log(string str)
        {
            if(_log==null)return;
            _log.wLog("[RSS]" + str);
        }
        /// <summary>
        /// Error lines carry an extra "[!]" marker, and the full exception text is logged on a
        /// second line when an exception is given.
        /// </summary>
        void eLog(string str, Exception ex)
        {
            if (_log == null) return;
            _log.wLog("[!][RSS]" + str);
            if (ex != null)
            {
                _log.wLog(" Exception Inf:" + ex.ToString());
            }
        }
        /// <summary>
        /// Decides whether the raw bytes look like an Atom feed with a version attribute. It
        /// returns that version and records it in _atomVersion, or returns null so the file is
        /// handled as RSS.
        /// </summary>
        private string checkAtomFeed()
        {
            // for .atom 
            int len = _lowDataSz;
            if (len < 1) return null;
            // Only the first 1024 bytes are inspected, so a <feed tag that starts later is not
            // detected.
            if (len > 1024) len = 1024;

            string str = ByteConv.Ascii2Uni(_lowData, len);
            KjString kstr = new KjString(str);

            if (kstr.NOZLS) return null;
            kstr.ToLower();
            // The lowercased text is split at the first "<feed". After spaces or tabs, the tag
            // must continue directly with "version". A <feed tag whose first attribute is anything
            // else, such as xmlns, returns null, and the file then goes down the RSS path.
            if (!kstr.Divide("<feed", null))
                return null;

            // for atom
            kstr.useLatter(); kstr.Trim(null, ' ', '\t');
            if (!kstr.StartsWith("version"))
                return null;
            if (!kstr.Divide("=", ""))
                return null;
            kstr.useLatter();

            // For input like <feed version="0.3" xmlns=...>, the text after "=" begins with the
            // value. skipGet_oneWord takes the first word delimited by space or tab from it, and
            // that word becomes the stored version.
            string ver = kstr.skipGet_oneWord(" \t", false, null);
            if (KjString.isNOZLS(ver))
                return null;

            log("[checkAtomFeed] atom version=" + ver);
            _atomVersion = ver;
            return ver;
        }

        /// <summary>
        /// Replaces in place every byte below 0x20 except CR, LF and tab with a space, because XML
        /// 1.0 does not allow those control characters and ReadXml rejects them. It returns true if
        /// any byte changed, which tells readXmlFile to write a cleaned work copy.
        /// </summary>
        private bool convToSafeCode()
        {
            bool changed = false;
            if (_lowDataSz < 1) return false;
            for (int ii = 0; ii < _lowDataSz; ii++)
            {
                if (_lowData[ii] < 0x20 &&
                    _lowData[ii] != '\r' &&
                    _lowData[ii] != '\n' &&
                    _lowData[ii] != '\t')
                {
                    _lowData[ii] = (byte)' ';
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>
        /// Parses the feed as Atom: _channels receives the link elements and _items the entry
        /// elements. It returns false, with errorCause set, if the file cannot be opened or parsed.
        /// </summary>
        public bool readXmlFile_atom()
        {
            string fname = _rssFname;
            byte[] b1 = null; int s1 = -1;
            // If divideByW finds "<link" in the raw bytes, a work file named from "atom" is
            // assembled from b1, the literal "<linkA" and the part of _lowData selected by s1.
            // That file is then parsed instead of _rssFname. Otherwise the original file is read.
            if (KjByte.divideByW(_lowData, 0, _lowDataSz, "<link", ref b1, ref s1))
            {
                KjLog kl = new KjLog(_workDir, "atom", 0, "xml");
                kl.writeBin_open(true);
                kl.writeBin_one(b1);
                kl.writeBin_asASCII("<linkA");
                kl.writeBin_one(_lowData, _lowDataSz - s1, s1);
                kl.Close();
                fname = kl.FileName;
            }

            StreamReader sr = null;
            bool retv = false;

            try
            {
                sr = new StreamReader(fname);
            }
            catch (Exception ex)
            {
                eLog("[readXmlFile_atom] System.IO.StreamReader() error! \"" +
                    fname + "\"", ex);
                _xdoc = null;
                errorCause = ex.ToString();
                return false;
            }

            try
            {
                _xdoc = new XmlDataDocument();
                // InferSchema builds DataSet tables from the element structure. The
                // XmlDataDocument stays synchronized with that DataSet, so DocumentElement below
                // exposes the loaded XML.
                _xdoc.DataSet.ReadXml(sr, XmlReadMode.InferSchema);
                retv = true;
                log("[readXmlFile_atom] ReadXml() Done. \"" + fname + "\"");
            }
            catch (Exception ex)
            {
                eLog("[readXmlFile_atom] XML read error. at \"" + fname + "\"", ex);
                _xdoc = null;
                errorCause = ex.ToString();
                retv = false;
            }

            // The reader is closed on both the success and the failure path before retv is
            // checked. Errors from Close are ignored.
            if (sr != null)
            {
                try { sr.Close(); }
                catch { }
                sr = null;
            }

            if (!retv)
            {
                eLog("[readXmlFile_atom] Error. Not go forword.", null);
                return false;
            }

            try
            {
                // get_channelTitle_atom reads the title under this root rather than anything in
                // _channels.
                _xeRoot = _xdoc.DocumentElement;
                _channels = _xeRoot.GetElementsByTagName("link");
                _items = _xeRoot.GetElementsByTagName("entry");
            }
            catch (Exception ex)
            {
                errorCause = ex.ToString();
                retv = false;
            }

            return retv;
        }

        /// <summary>
        /// Entry point after construction. It cleans control bytes, parses, and on a ReadXml
        /// failure strips link and image blocks and parses once more. tagName_item names the RSS
        /// item element; Atom feeds ignore it and always use entry.
        /// </summary>
        public bool readXmlFile(string tagName_item)
        {
            string errMark = "[readXmlFile]";

            // When convToSafeCode changed bytes, the cleaned copy is written to a work file named
            // from "rss" and _rssFname points there. The bytes are then reloaded from that file,
            // so _lowData and _lowDataSz match what the parser will read.
            if (convToSafeCode())
            {
                KjLog kl = new KjLog(_workDir, "rss", 0, "xml");
                kl.writeBin_open(true);
                kl.writeBin_one(_lowData, _lowDataSz, 0); kl.Close();
                _rssFname = kl.FileName;
                kl = null;            
                System.Threading.Thread.Sleep(10);
                load_lowData(_rssFname);
            }


            string rv = _readXmlFile(tagName_item);
            // _readXmlFile reports through a status string. Only a failure at the ReadXml stage,
            // marked by the "NG:ReadXml:" prefix, triggers the repair and retry below. Open
            // errors, Atom failures and node lookup failures return false at once.
            if (rv.StartsWith("OK:")) return true;

            log(errMark + " Bad, " + rv);
            if (rv.StartsWith("NG:ReadXml:"))
            {
                // _lowDataConverter edits _lowData and _lowDataSz in memory only. The result is
                // therefore written to another work file, and _rssFname is switched to it before
                // the second parse.
                _lowDataConverter();
                KjLog kl = new KjLog(_workDir, "rss[MM][DD]", 0, "xml");

                kl.writeBin_open(true);
                kl.writeBin_one(_lowData, _lowDataSz); kl.Close();
                _rssFname = kl.FileName;

                log(errMark + " Try again xml parse, \"" + _rssFname + "\"");
                rv = _readXmlFile(tagName_item);
                // There is no third attempt. A second failure returns false, and errorCause holds
                // the text from that attempt.
                if (rv.StartsWith(KjString.OK_PREFIX, StringComparison.Ordinal))
                    return true;
                return false;
            }
            return false;
        }

        /// <summary>
        /// 次の処理を行う
        ///  <link> .... </link>  の削除
        ///  <image ....> ....  の削除
        /// </summary>
        void _lowDataConverter()
        {
            string errMark = "[_lowDataConverter]";
            log(errMark + KjString.str_Enter);
            // <link> .... </link>  の削除
            int p1, p2;
            KjByte kb = new KjByte(_lowData, _lowDataSz);
            // Only the first <link> span is removed, because the loop body always ends in break.
            // p2 is searched from the start of the buffer, so it is the first "</link>" anywhere.
            // The -1 adjustment makes p2 the last byte of that closing tag. For example, "<link>"
            // at 10 and "</link>" at 30 give p2 = 30 + 7 - 1 = 36, and deleteBetween then removes
            // bytes 10 to 36.
            p1 = kb.indexOf("<link>");
            while (p1 >= 0)
            {
                if ((p2 = kb.indexOf("</link>")) < 0)
                {
                    // 異常; <link>はあるが </link>がない
                    break;
                }
                p2 += "</link>".Length; p2--;
                kb.deleteBetween(p1, p2);
                break;
            }
            // <image ....> ....  の削除
            log(errMark + " working...");
            int p3, p4, p5;
            int startP = 0;
            // Each pass finds the next "<image" at or after startP, then the nearest "/>" and
            // "</image>" after it. A missing terminator counts as int.MaxValue, so it never wins a
            // comparison.
            while ((p1 = kb.indexOf("<image", startP)) >= 0)
            {
                p2 = kb.indexOf("/>", p1); if (p2 < 0) p2 = int.MaxValue;
                p3 = kb.indexOf("</image>", p1); if (p3 < 0) p3 = int.MaxValue;
                // A CDATA section found from startP that opens before either terminator is skipped
                // whole: startP moves past its "]]>", so text inside CDATA is not deleted. An
                // unterminated CDATA ends the scan.
                p4 = kb.indexOf("<![CDATA[", startP); if (p4 < 0) p4 = int.MaxValue;
                if (p4 < p2 || p4 < p3)
                {
                    startP = p4+"<![CDATA[".Length;
                    if ((p5 = kb.indexOf("]]>", startP)) < startP)
                    {
                        break;
                    }
                    startP = p5 + "]]>".Length;
                    continue;
                }
                // If neither terminator exists, the scan stops and the remaining "<image" text
                // stays in place.
                if (p2 == int.MaxValue && p3 == int.MaxValue) break;
                // The deletion ends at whichever terminator comes first: the '>' of "/>" (p2 + 1)
                // or the '>' of "</image>" (p3 + 8 - 1). startP goes back to p1 because later
                // bytes have shifted into that position.
                if (p2 < p3) p5 = p2 + 1;
                else p5 = p3 + "</image>".Length - 1;
                kb.deleteBetween(p1, p5);
                startP = p1;
            }

            // The edited buffer replaces _lowData and _lowDataSz, so the caller writes the
            // shortened content.
            _lowData = kb.Byte; _lowDataSz = kb.Length;
            log(errMark + KjString.str_End);
        }


        /// <summary>
        /// Returns "OK:" or an "NG:&lt;stage&gt;:" string followed by the exception text. The stage
        /// names let readXmlFile decide whether a byte-level repair is worth trying. Atom detection
        /// comes first and hands the whole load to readXmlFile_atom.
        /// </summary>
        private string _readXmlFile(string tagName_item)
        {
            string errMark = "[_readXmlFile]";
            string rv;
            StreamReader sr = null;
            string retv = null;

            log(errMark + KjString.str_Enter);

            _xdoc = null;

            string fname;
            if ((rv = checkAtomFeed()) != null)
            {
                log(errMark+"[ATOM]["+rv+"] _rssFname=\"" + _rssFname + "\" ");
                if (readXmlFile_atom())
                    return "OK:";
                return "NG:ATOM:";
            }


            log(errMark + "[RSS] _rssFname=\"" + _rssFname + "\" ");            
            fname = _rssFname;

            try
            {
                sr = new StreamReader(fname);
            }
            catch (Exception ex)
            {
                eLog(errMark + " System.IO.StreamReader() error! \"" +
                    fname + "\"", ex);
                _xdoc = null;
                errorCause = ex.ToString();
                return "NG:StreamReader: " + errorCause;
            }


            try
            {
                _xdoc = new XmlDataDocument();
                _xdoc.DataSet.ReadXml(sr, XmlReadMode.InferSchema);
                errorCause = null;
                retv = "OK:";
                log(errMark + " ReadXml() Done. \"" + fname + "\"");
            }
            catch (Exception ex)
            {
                eLog(errMark + " XML read error.", ex);
                _xdoc = null;
                errorCause = ex.ToString();
                retv = "NG:ReadXml: " + errorCause;
            }

            if (sr != null)
            {
                try { sr.Close(); }
                catch { }
                sr = null;
            }

            // retv is never null here, because both branches of the ReadXml try assign it.
            if (retv.StartsWith("NG:"))
            {
                eLog(errMark + " Error. Not go forword.  _rssFname=\"" + _rssFname + "\"", null);
                return retv;
            }

            try
            {
                _xeRoot = _xdoc.DocumentElement;
                // In RSS mode _channels holds the channel elements, whose first node supplies the
                // feed title. _items holds every element named tagName_item, wherever it sits
                // below the root, since GetElementsByTagName searches all descendants.
                _channels = _xeRoot.GetElementsByTagName("channel");
                _items = _xeRoot.GetElementsByTagName(tagName_item);
            }
            catch (Exception ex)
            {
                errorCause = ex.ToString();
                retv = "NG:GetElementsByTagName: " + errorCause;
            }

            return retv;
        }

        /// <summary>
        /// Titleのみ取得
        /// </summary>
        /// <returns></returns>
        public string getTitles(string key_str,out int count)
        {
            // key_str is parsed with get_Keys. With no usable keys every readable item is listed;
            // otherwise only items accepted by isMatched are listed. Exceptions are logged and
            // leave s null.
            string s = null; count = 0;
            try
            {
                bool policy;
                StringUtil kw = get_Keys(key_str, out policy);
                if (kw == null)
                {
                    s = _getTitles(out count);
                }
                else
                {
                    s = _getTitles(kw, policy, out count);
                }
            }
            catch (Exception ex)
            { eLog("[getTitles]", ex); }
            return s;
        }
        public StringUtil get_Keys(string str, out bool policy)
        {
            // Splits a comma-separated keyword list, with double quotes passed as escape marks. It
            // then trims quotes, spaces, tabs and the ideographic space, drops empty entries, and
            // returns null if nothing remains. An "def::-" entry sets policy to false, and
            // deleteALL_if then removes the "def::" entries from the list. Example:
            // foo,!bar,def::- gives policy false with the remaining keys used for matching.
            policy = true;
            log("[get_Keys] Enter, \"" + str + "\"");

            StringUtil sa = new StringUtil(null, 0);
            sa.split_byChar_useEsc(str, ',', false, '"', '"');
            sa.Trim('"', ' ', '\t', '　');
            sa.deleteAllIfEmpty(3);
            if (sa.Length < 1) return null;
            if (sa.getIndex("def::-") != sa.NullIndex)
                policy = false;
            sa.deleteALL_if("def::", StringUtil.cmpMode.equalCase_exceptTop);
            return sa;
        }

        /// <summary>
        /// Titleのみ取得
        /// </summary>
        /// <returns></returns>
        public string getTitles(StringUtil keys, bool policy, out int count)
        {
            // Takes keys already parsed by get_Keys. Null keys list every readable item.
            string s = null; count = 0;
            try
            {
                if (keys == null)
                {
                    s = _getTitles(out count);
                }
                else
                {
                    s = _getTitles(keys, policy, out count);
                }
            }
            catch (Exception ex)
            { eLog("[getTitles] error!", ex); }
            return s;
        }

        string _getTitles(out int count)
        {
            // Builds one ticker line: the channel title in 【】 brackets, then "title (subject
            // date)" for each item, then the channel title again. Items for which get_nodeValues
            // returns null are skipped and not counted.
            SSSutil ssu = new SSSutil();
            count = 0;
            int ii;
            XmlNode x;
            int len = _items.Count;
            log("[_getTitles] (No Keyword-select mode)  _items.Count=" + len);

            StringBuilder sb = new StringBuilder(1024);

            sb.Append(" ... ... ...【"); sb.Append(get_channelTitle()); sb.Append("】");
            for (ii = 0; ii < len; ii++)
            {
                x = _items.Item(ii);
                // The values come back in the order of the '<'-separated names, so indexes 0 to 3
                // are title, subject, date and pubDate.
                string[] strs = NodeCreator.get_nodeValues(x,
                    "title" + "<" + "subject" + "<" + "date" + "<" + "pubDate");
                if (strs != null)
                {
                    KjString kstr = null;
                    // The date comes from the "date" field when it is present: OLD_TIMEOFFSET is
                    // removed and swap_str is asked to turn 'T' into a space, so an ISO-style
                    // value keeps only the date and time. Otherwise pubDate is used, with
                    // KjTime.LocalTimeOffset removed.
                    if (!KjString.isNOZLS(strs[2]))
                    {
                        kstr = new KjString(strs[2]);
                        kstr.Replace(OLD_TIMEOFFSET, null, false);
                        kstr.swap_str('T', " ", false);
                    }
                    else
                    {
                        kstr = new KjString(strs[3]);
                        kstr.Replace(KjTime.LocalTimeOffset, null, false);
                    }

                    sb.Append(strs[0]);
                    sb.Append(" (");
                    if (!KjString.isNOZLS(strs[1]))
                    {
                        sb.Append(strs[1]);
                        sb.Append(' ');
                    }
                    sb.Append(kstr.ToString());
                    sb.Append(")  ");

                    count++;
                }
            }
            sb.Append("【"); sb.Append(get_channelTitle()); sb.Append("】...     ");
            return sb.ToString();
        }

        string _getTitles(StringUtil keys, bool policy, out int count)
        {
            SSSutil ssu = new SSSutil();
            count = 0;

            // A null or empty key list yields null and a count of 0.
            if (keys == null || keys.Length < 1) return null;
            int ii, len = keys.Length;

            XmlNode x;
            int len2 = _items.Count;
            log("[_getTitles] _items Count=" + len2 + ", keyLen=" + len);

            StringBuilder sb = new StringBuilder(2048);

            string[] strs;
            KjString kstr;
            sb.Append(" ... ... ...【"); sb.Append(get_channelTitle()); sb.Append("】");

            for (ii = 0; ii < len2; ii++)
            {
                x = _items.Item(ii);
                // Indexes 4 to 6 are description, encoded and link. Title, subject and these three
                // are the fields the keys are matched against.
                strs = NodeCreator.get_nodeValues(x, 
                    "title" + "<" + "subject" + "<" + "date"+ "<" + "pubDate" +
                    "<" + "description" + "<" + "encoded" + "<" + "link");
                // The while runs at most once: break either skips an item rejected by isMatched or
                // finishes an item that was appended.
                while (strs != null)
                {
                    if (!isMatched(keys, policy, strs[0], strs[1], strs[4], strs[5], strs[6]))
                        break;

                    kstr = null;
                    if (!KjString.isNOZLS(strs[2]))
                    {
                        kstr = new KjString(strs[2]);
                        kstr.Replace(OLD_TIMEOFFSET, null, false);
                        kstr.swap_str('T', " ", false);
                    }
                    else
                    {
                        kstr = new KjString(strs[3]);
                        kstr.Replace(KjTime.LocalTimeOffset, null, false);
                    }

                    sb.Append(strs[0]);
                    sb.Append(" (");
                    if (!KjString.isNOZLS(strs[1]))
                    {
                        sb.Append(strs[1]);
                        sb.Append(' ');
                    }
                    sb.Append(kstr.ToString());
                    sb.Append(")  ");

                    count++;
                    break;
                }
            }
            sb.Append("【"); sb.Append(get_channelTitle()); sb.Append("】...     ");
            return sb.ToString();
        }

        /// <summary>
        /// ！で始まると不一致項目になる
        /// </summary>
        /// <param name="keys"></param>
        /// <param name="src"></param>
        /// <returns></returns>
        bool isMatched(StringUtil keys, bool policy, params string[] src)
        {
            // Combines the per-field results. Any field that hits a negated key rejects the item
            // at once. Otherwise the item passes if some field matched a positive key, and falls
            // back to policy if none did. Example: with keys foo and !bar and policy false, "foo
            // news" passes only if no field contains bar, and an item containing neither is
            // rejected. An exception is logged and counts as no match.
            int yes = 0; int no = 0;
            int rv = 0;
            try
            {
                if (keys == null || keys.Length < 1)
                    return true;
                if (src.Length < 1) return false;
                int ii;
                for (ii = 0; ii < src.Length; ii++)
                {
                    if ((rv=isMatched(keys, src[ii])) < 0)
                    {
                        no = -1;
                        break;
                    }
                    if (rv > 0) yes++;
                }
                if (no < 0) return false;
                if (yes == 0)
                    return policy;
                return true;                
            }
            catch (Exception ex)
            {
                eLog("[isMatched]", ex);
            }
            return false;
        }

        /// <summary>
        /// 条件をみたせば 1を返す,
        /// 条件に合致しないものがあれば -1を返す
        /// 何もない場合はゼロを返す
        /// </summary>
        /// <param name="keys"></param>
        /// <param name="src"></param>
        /// <returns></returns>
        int isMatched(StringUtil keys, string src)
        {
            // Walks the key list with fetchNext until it returns NullIndex, testing each key
            // against src. A negated key that matches returns -1 at once. A null or empty src
            // returns 0, so negated keys never fire on missing fields.
            string key = null;
            int foundCount = 0;

            if (keys == null || keys.Length < 1)
                return 1;

            if (KjString.isNOZLS(src))
                return 0;

            StringUtil oldPos = keys; StringUtil nextPos = null;
            int res = -1;
            while (oldPos != null)
            {
                if (oldPos.fetchNext(ref res, ref key, ref nextPos)
                    == oldPos.NullIndex)
                    break;

                bool isNegative = false;
                bool ic = false;
                bool top = false;
                bool regex = false;
                // Prefixes are read in a fixed order: '!' first, then either "Regex:" (in any
                // case) or "igC:" optionally followed by '^'. So "!igC:^abc" rejects text that
                // starts with abc in any case, while "^!abc" is a plain prefix search for "!abc".
                // The loop body runs at most once, and break just ends the current key.
                while (KjString.notNOZLS(key))
                {
                    if (key[0] == '!')
                    {
                        key = key.Substring(1);
                        if (KjString.isNOZLS(key))
                            break;
                        isNegative = true;
                    }
                    // After "Regex:" the rest of the key is used as the pattern as it stands, so
                    // '^' and "igC:" are not interpreted as prefixes there.
                    if (key.StartsWith("Regex:",StringComparison.OrdinalIgnoreCase))
                    {
                        key = key.Substring(6);
                        regex = true;
                    }
                    else
                    {
                        if (key.StartsWith("igC:"))
                        {
                            key = key.Substring(4);
                            if (KjString.isNOZLS(key))
                                break;
                            ic = true;
                        }
                        if (key[0] == '^')
                        {
                            key = key.Substring(1);
                            if (KjString.isNOZLS(key))
                                break;
                            top = true;
                        }
                    }
                    int p1 = -1;
                    if (regex)
                    {
                        KjString o = new KjString(src);
                        if (o.regexIsMatch(key))
                            p1 = 0;
                    }
                    else if (top)
                    {
                        // With '^', StartsWith with a null culture compares using the current
                        // culture, ignoring case only if "igC:" was given. Without '^', IndexOf
                        // compares ordinally.
                        if (src.StartsWith(key, ic, null))
                            p1 = 0;
                    }
                    else if (ic)
                    {
                        p1 = src.IndexOf(key, StringComparison.OrdinalIgnoreCase);
                    }
                    else
                    {
                        p1 = src.IndexOf(key, StringComparison.Ordinal);
                    }

                    if (p1 < 0)
                        break;
                    // A found positive key increments foundCount. A negated key that is not found
                    // adds nothing, so a list made only of negated keys yields 0 and the caller's
                    // policy decides.
                    if (isNegative) return -1;
                    foundCount++;
                    break;
                }
                oldPos = nextPos;
            }

            if (foundCount > 0)
                return 1;
            return 0;
        }

        /// <summary>
        /// Returns the inner text of the "title" element that NodeCreator finds under the Atom
        /// root. On an exception the literal "(No title)" is returned.
        /// </summary>
        private string get_channelTitle_atom()
        {
            try
            {
                string t = NodeCreator.get_nodeInnerText(_xeRoot, "title");
                return t;
            }
            catch (Exception ex)
            { eLog("[get_channelTitle_atom] _xeRoot NG.", ex); }
            return "(No title)";
		}

        /// <summary>
        /// In RSS mode returns the title of the first channel element, or null if there is none. An
        /// exception is logged and yields null, and Atom mode defers to get_channelTitle_atom.
        /// </summary>
        public string get_channelTitle()
        {
            string t = null;
            if (_atomVersion != null)
                return get_channelTitle_atom();

            try
            {
                XmlNode x = _channels.Item(0);
                if (x == null) return null;
                t = NodeCreator.get_nodeValue(x, "title");
            }
            catch (Exception ex)
            {
                eLog("[get_channelTitle]", ex);
            }
            log("[get_channelTitle] Got channelTitle, \"" + t + "\"");
            return t;
        }

        /// <summary>
        /// Fills two SSSutil tables for each readable item. retv1 gets title, subject, display date
        /// and link, and retv2 gets the body, preferring the "encoded" field over description. The
        /// return value is _items.Count, including items whose values could not be read, or -1
        /// before a successful parse.
        /// </summary>
        public int getContents(string tag_pubDate, string tag_link,
            out SSSutil retv1,out SSSutil retv2)
        {
            if (_atomVersion != null)
            {
                retv1 = null; retv2 = null;
                return getContents_atom(out retv1, out retv2);
            }

            SSSutil ssu = new SSSutil();
            retv1 = new SSSutil(); retv2 = new SSSutil();
            if (_items == null) return -1;
            int ii;
            XmlNode x;
            int len = _items.Count;
            log("[getContents] items Count=" + len);

            for (ii = 0; ii < len; ii++)
            {
                x = _items.Item(ii);
                string[] strs = NodeCreator.get_nodeValues(x,
                    "title" + "<" + "subject" + "<" + "date" + "<" + tag_pubDate + "<" +
                    tag_link + "<" + "description" + "<" + "encoded");
                if (strs != null)
                {
                    KjString kstr = null;
                    if (!KjString.isNOZLS(strs[2]))
                    {
                        kstr = new KjString(strs[2]);
                        kstr.Replace(OLD_TIMEOFFSET, null, false);
                        kstr.swap_str('T', " ", false);
                    }
                    else
                    {
                        kstr = new KjString(strs[3]);
                        kstr.Replace(KjTime.LocalTimeOffset, null, false);
                    }

                    // The key returned by put_nM ties the two tables together. The output methods
                    // later look up each body with this key.
                    int key = retv1.put_nM(strs[0], strs[1], kstr.ToString(), strs[4]);
                    if (KjString.isNOZLS(strs[6]))
                    {
                        retv2.putNS_nM(key, strs[5], null, null);
                    }
                    else
                    {
                        retv2.putNS_nM(key, strs[6], null, null);
                    }
                }
            }
            return len;
        }
        /// <summary>
        /// Atom counterpart of getContents. The fields are title, subject, issued, link, content
        /// and summary, and the link is taken from the href attribute of the entry's link element.
        /// A missing issued value is shown as zeros, and the body prefers content over summary.
        /// </summary>
        private int getContents_atom(out SSSutil retv1, out SSSutil retv2)
        {
            SSSutil ssu = new SSSutil();
            retv1 = new SSSutil(); retv2 = new SSSutil();
            if (_items == null) return -1;
            int ii;
            XmlNode x;
            int len = _items.Count;
            log("[getContents_atom] items Count=" + len);

            for (ii = 0; ii < len; ii++)
            {
                x = _items.Item(ii);
                // A null node is logged but still passed on. Whether get_nodeValues then returns
                // null decides whether the entry is skipped.
                if (x == null)
                {
                    eLog("[getContents_atom][" + ii + "/" + len + "] null node !!", 
                        null);
                }
                string[] strs = NodeCreator.get_nodeValues(x,
                    "title" + "<" + "subject" + "<" + "issued" + "<" + 
                    "link" + "<" + "content" + "<" + "summary");
                if (strs == null)
                {
                    eLog("[getContents_atom][" + ii + "/" + len + "] vals null?? "+
                        NodeCreator.errorMessage(), null);
                }
                if (strs != null)
                {
                    string href = NodeCreator.get_nodeAttribValue(x, "link", "href");
                    log("[getContents_atom][" + ii + "/" + len +
                        "] Got href. \"" + href + "\"");

                    KjString kstr = null;
                    if (!KjString.isNOZLS(strs[2]))
                    {
                        kstr = new KjString(strs[2]);
                        kstr.Replace(OLD_TIMEOFFSET, null, false);
                        kstr.swap_str('T', " ", false);
                    }
                    else
                    {
                        kstr = new KjString("0000-00-00 00:00:00");
                    }

                    string se = strs[4];
                    if (KjString.isNOZLS(se))
                    {
                        se = strs[5];
                    }

                    int key = retv1.put_nM(strs[0], strs[1], kstr.ToString(), href);
                    retv2.putNS_nM(key, se, null, null);
                }
            }
            return len;
        }

        /// <summary>
        /// テキストファイルと .js ファイルを書き出し、そのファイル名を返す
        /// </summary>
        public string[] getContents_byFile(string baseDir, string fnameM,
            string dateInfo,
            string keyword,
            string tag_pubDate,
            string tag_link)
        {
            // Writes a UTF-8 text listing in baseDir and a JavaScript file with the same name but
            // a .js extension, and returns their paths at [0] and [1]. Each item that passes the
            // keyword filter appears in the text file as key, title, date, link and a flattened
            // body excerpt. In the script it appears as a list item with an anchor.
            string errMark = "[getContents_byFile]";
            log(errMark + " Enter.  dateInfo=\"" + dateInfo +
                "\" fnameM=\"" + fnameM + "\"");
            KjLog kl;
            SSSutil ssuT = null;
            SSSutil ssuDesc = null;
            string[] rvsM = new string[2];

            string[] nows;
            // If the current time cannot be formatted, asterisk placeholders are used, and a null
            // dateInfo defaults to the same timestamp.
            nows = KjTime.convTicksToString(-1, "//", "::");
            if (nows == null)
            {
                nows = new string[2];
                nows[0] = "****/**/**"; nows[1] = "**:**:**";
            }
            if (dateInfo == null)
                dateInfo = nows[0] + " " + nows[1];

            bool policyFlg;
            StringUtil keywords = get_Keys(keyword, out policyFlg);

            kl = new KjLog(baseDir, fnameM, 0, "txt");
            kl.writeText_open("UTF-8", true, "\r\n", true);
            kl.writeText_one("RSS受信日時：" + dateInfo +
                "   (Now: " + nows[0] + " " + nows[1] + ") ");
            kl.writeText_one("「" + get_channelTitle() + "」\r\n\r\n");
            string fnJs = KjFile.createFilename_swapExtension(kl.FileName, "js");
            KjLog kl2 = new KjLog(fnJs, true);
            kl2.writeText_openAfresh("UTF-8", false);
            kl2.writeText_one("/*");
            kl2.writeText_one("How to use this .js file: (for example)");
            kl2.writeText_one("");
            kl2.writeText_one(" Write these lines into your web page.");
            kl2.writeText_one("");
            kl2.writeText_one(" <font size=\"2\">");
            kl2.writeText_one("  <script charset=\"UTF-8\" type=\"text/javascript\" ");
            kl2.writeText_one("   src=\"http://www.Example.com/YourDirectiry/UploadedFile.js\"> ");
            kl2.writeText_one("  </script>");
            kl2.writeText_one(" </font>");
            kl2.writeText_one("");
            kl2.writeText_one("*/");
            kl2.writeText_one("");

            int count = getContents(tag_pubDate, tag_link, out ssuT, out ssuDesc);
            int count2 = 0;
            log(errMark + " RSS total Items=" + count);

            // Entries are taken with getTop_nM until it yields a negative key. Items rejected by
            // isMatched are skipped with continue, so the loop ends only through one of its
            // breaks.
            while (count > 0)
            {
                int key = -1;
                string[] ds = ssuT.getTop_nM(true, ref key);
                if (key < 0) break;
                string[] body = ssuDesc.get_nM(key);
                if (ds == null || body == null)
                    break;
                // Filtering sees title, subject, the stored body and the link.
                if (!isMatched(keywords, policyFlg,
                    ds[0], ds[1], body[0], ds[3]))
                    continue;

                kl.writeText_one("[" + key + "]");
                string s2 = null;
                if (KjString.isNOZLS(ds[1]))
                    s2 = "Title: " + ds[0];
                else
                    s2 = "Title: " + ds[0] + " (" + ds[1] + ")";

                kl.writeText_one(s2);
                kl.writeText_one("  Date: " + ds[2]);
                kl.writeText_one("  Link: " + ds[3] + " ");

                kl2.writeText_one("document.write('<li>');");

                kl2.writeText_one("document.write('<a href=\"" + jsString(WebUtility.HtmlEncode(webLink(ds[3]))) + "\" target=\"_blank\">');");

                string ss = s2.Replace('\'', '’');
                kl2.writeText_one("document.write('" + jsString(WebUtility.HtmlEncode(ss)) + "');");
                // The closing tag is written with an escaped slash so the script text contains no
                // "</" sequence, which an HTML parser could treat as the end of an inline script
                // element.
                kl2.writeText_one("document.write('<\\/a>');");

                kl2.writeText_one("document.write('<\\/li>');");
                kl2.writeText_one("");

                log(errMark + " Title: " + ds[0]);

                if (!KjString.isNOZLS(body[0]))
                {
                    // The while runs once. The body is split into pieces enclosed by '<' and '>'
                    // and plain pieces, the enclosed ones are deleted, and the rest is joined,
                    // which strips markup tags from the excerpt.
                    while (body[0].IndexOf('<') >= 0)
                    {
                        KjString kstr = new KjString(body[0]);
                        StringUtil su = kstr.splitBy_embracingChar_noEsc('<', '>');
                        if (su == null) break;
                        su.deleteALL_embracedBy('<', '>');
                        body[0] = su.get_connectedValue(null);
                        break;
                    }

                    // chunker collapses whitespace runs, and line breaks become the two-space
                    // separator given here.
                    body[0] = chunker(body[0], "  ");
                    kl.writeText_one("  「" + body[0] + "...」");
                }

                kl.writeText_one("\r\n"); // 行空き
                count2++;
            }

            kl2.writeText_one("document.write('(" + dateInfo + ")<BR>'); ");

            kl.Close();
            rvsM[0] = kl.FileName;

            kl2.Close();
            rvsM[1] = kl2.FileName;

            log(errMark + " Wrote " + count2 + " items to \"" + kl.FileName + "\"");
            return rvsM;
        }

        public string getContents_html(string baseDir, string fnameM,
            string dateInfo,
            string keyword, string cssDefinitions,
            out int items,
            string tag_pubDate,
            string tag_link)
        {
            // Builds a complete HTML page as a string instead of files. The head includes
            // cssDefinitions verbatim. A table follows, whose first row shows the reception time
            // and channel title, then one row per item that passes the keyword filter; items
            // counts those rows.
            string errMark = "[getContents_html]";
            items = 0;

            log(errMark + " Enter.  dateInfo=\"" + dateInfo +
                "\" fnameM=\"" + fnameM + "\"");
            SSSutil ssuT = null;
            SSSutil ssuDesc = null;
            string[] nows = null;

            StringBuilder sb = new StringBuilder(1024);

            nows = KjTime.convTicksToString(-1, "//", "::");
            if (nows == null)
            {
                nows = new string[2];
                nows[0] = "****/**/**"; nows[1] = "**:**:**";
            }
            if (dateInfo == null)
                dateInfo = nows[0] + " " + nows[1];

            bool policyFlg;
            StringUtil keywords = get_Keys(keyword, out policyFlg);
            // The parsed keys and policy are dumped to the log so filtering decisions can be
            // traced.
            if (keywords != null)
            {
                log(errMark + " policy=" + policyFlg);
                keywords.dump(_log, errMark);
            }

            int key = -1;
            sb.Append("<html lang=\"ja\"><head>");
            sb.Append("<meta http-equiv=\"Content-Type\" content=\"text/html; charset=UTF-8\">");
            sb.Append("<meta http-equiv=\"Content-Style-Type\"  content=\"text/css\">");
            sb.Append(cssDefinitions);
            sb.Append("<title>"); sb.Append(WebUtility.HtmlEncode(get_channelTitle())); sb.Append("</title>");
            sb.Append("</head><body>");
            sb.Append("<div align=\"center\"><span class=\"Nor\">\r\n");
            sb.Append("<table class=\"type1\" width=\"80%\">");
            sb.Append("<tr><td colspan=\"2\">");
            sb.Append("RSS受信日時：" + dateInfo + " &nbsp; &nbsp; (Now: " + nows[0] + " " + nows[1] + ") ");
            sb.Append("<br />");
            sb.Append("<span class=\"lb\">" + WebUtility.HtmlEncode(get_channelTitle()) + "</span>");
            sb.Append("<br />");
            sb.Append("<br />");
            sb.Append("</td></tr>");

            int count = getContents(tag_pubDate, tag_link, out ssuT, out ssuDesc);
            log(errMark + " RSS total Items=" + count);

            while (count > 0)
            {
                key = -1;
                string[] ds = ssuT.getTop_nM(true, ref key);
                if (key < 0) break;
                string[] body = ssuDesc.get_nM(key);
                if (ds == null || body == null)
                    break;
                if (!isMatched(keywords, policyFlg,
                    ds[0], ds[1], body[0], ds[3]))
                    continue;
                sb.Append("<tr><td valign=\"top\">");
                sb.Append("[" + key + "]");
                sb.Append("</td><td>");
                // The href goes through webLink, so links that are not http or https render as
                // "#". Every item value is HTML-encoded, and the Link line shows the original link
                // text encoded.
                sb.Append("<span class=\"b\"><a href=\"" + WebUtility.HtmlEncode(webLink(ds[3])) + "\">" + 
                    WebUtility.HtmlEncode(ds[0]) + "</a></span>");
                if (KjString.notNOZLS(ds[1])) sb.Append(" (" + WebUtility.HtmlEncode(ds[1]) + ")");
                sb.Append("<br />");
                sb.Append("  Date: " + WebUtility.HtmlEncode(ds[2]));
                sb.Append("<br />");
                sb.Append("  Link: " + WebUtility.HtmlEncode(ds[3]));
                sb.Append("<br />");

                log(errMark + " Title: " + ds[0]);

                if (!KjString.isNOZLS(body[0]))
                {
                    while (body[0].IndexOf('<') >= 0)
                    {
                        KjString kstr = new KjString(body[0]);
                        StringUtil su = kstr.splitBy_embracingChar_noEsc('<', '>');
                        if (su == null) break;
                        su.deleteALL_embracedBy('<', '>');
                        body[0] = su.get_connectedValue(null);
                        // After tag removal, any remaining angle brackets become the fullwidth ＜
                        // and ＞ before HTML encoding, so they display as brackets rather than
                        // entities.
                        body[0] = body[0].Replace('<', '＜');
                        body[0] = body[0].Replace('>', '＞');
                        break;
                    }

                    body[0] = chunker(body[0], "  ");
                    sb.Append("<span class=\"s\">"+WebUtility.HtmlEncode(body[0]) + "...</span>");
                }
                sb.Append("<br />");
                sb.Append("<br />");
                sb.Append("</td></tr>");

                sb.Append("\r\n"); // 行空き
                items++;
            }
            sb.Append("</table>");
            sb.Append("<br />");
            sb.Append("<br />");
            sb.Append("</span></div></body></html>");

            log(errMark + " Wrote " + items + " items");

            return sb.ToString();
        }

        /// <summary>
        /// title, Content中の
        /// 改行をCRLFに変換,
        /// 連続する Space (改行含む)をSpace一つに統一する。　(エンターだけの行は削除できる）
        /// 連続するSpaceで構成される　行は、削除できる。
        /// </summary>
        /// <param name="str"></param>
        /// <param name="crlf"></param>
        /// <returns></returns>
        private static string jsString(string s)
        {
            if (s == null) return "";
            StringBuilder sb = new StringBuilder(s.Length + 16);
            foreach (char c in s)
            {
                if (c == '\\' || c == '\'' || c == '"' || c == '<' || c == '>' ||
                    c == '\r' || c == '\n' || c == '\u2028' || c == '\u2029')
                    sb.Append("\\u").Append(((int)c).ToString("x4"));
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the input unchanged only when its trimmed form parses as an absolute http or
        /// https URI. Everything else, including null, relative paths and any other scheme, becomes
        /// "#".
        /// </summary>
        private static string webLink(string s)
        {
            Uri u;
            if (s != null && Uri.TryCreate(s.Trim(), UriKind.Absolute, out u) &&
                (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
                return s;
            return "#";
        }

        /// <summary>
        /// Collapses each run of whitespace (space, tab, ideographic space, CR, LF) to one
        /// separator, then trims the result. A run that starts with a line break becomes crlf, and
        /// any other run becomes a single space. Example with crlf "  ": "a\r\n\r\n b" becomes "a
        /// b", while "a \r\nb" becomes "a b" because that run began with a space.
        /// </summary>
        string chunker(string str, string crlf)
        {
            if (KjString.isNOZLS(str))
                return str;
            int ii;
            char[] c = str.ToCharArray();
            StringBuilder sb = new StringBuilder(256);
            bool space = false;
            for (ii = 0; ii < c.Length; ii++)
            {
                if (space)
                {
                    if (c[ii] != ' ' &&
                        c[ii] != '\t' &&
                        c[ii] != '\r' &&
                        c[ii] != '\n' &&
                        c[ii] != '　'
                        )
                    {
                        sb.Append(c[ii]);
                        space = false;
                    }
                }
                else
                {
                    if (c[ii] == '\r' || c[ii] == '\n')
                    {
                        space = true;
                        sb.Append(crlf);
                    }
                    else
                    {
                        if (c[ii] == ' ' || c[ii] == '\t' ||
                            c[ii] == '　'
                            )
                        {
                            space = true;
                            sb.Append(' ');
                        }
                        else
                        {
                            space = false;
                            sb.Append(c[ii]);
                        }
                    }
                }
            }
            return sb.ToString().Trim(' ', '\t', '　', '\r', '\n');
        }

        /// <summary>
        /// Classifies a file by its first two tags without a full parse. The bytes are decoded as
        /// US-ASCII and split into pieces enclosed by '&lt;' and '&gt;'. The first tag must begin
        /// with "&lt;?xml", or an "NG:" string is returned. A next tag containing the RSS 1.0
        /// namespace URI gives "RSS1.0", and one starting with "&lt;rss" gives "RSS2.0" if "2.0"
        /// appears after its first character, or "RSS" otherwise.
        /// </summary>
        public static string isRSS(string fname)
        {
            byte[] ba = null;
            int len = -1;
            KjLog kl = new KjLog(fname, false);
            if (!kl.readBinData(-1, ref ba, out len))
                return "NG: cannot read";
            kl.Close();
            string s = ByteConv.other2Uni("us-ascii", ba, len);
            KjString kstr = new KjString(s);
            StringUtil sa = kstr.splitBy_embracingChar2('<', '>', false);
            int cnt = sa.Length;
            int index = -1;
            for (int ii = 0; ii < cnt; ii++)
            {
                if (sa.isEmbracedBy(ii, '<', '>'))
                {
                    index = ii; break;
                }
            }
            s = sa.getString(index);
            if (KjString.isNOZLS(s)) return "NG: no 1st tag";
            // Tag text is lowercased, so the declaration and root checks ignore case.
            s = s.ToLower();
            if (!s.StartsWith("<?xml"))
                return "NG: not XML";
            // The declaration piece is deleted so the second scan finds the root tag that follows
            // it.
            sa.delete(index);
            index = -1;
            for (int j = 0; j < cnt; j++)
            {
                if (sa.isEmbracedBy(j, '<', '>'))
                {
                    index = j; break;
                }
            }
            s = sa.getString(index);
            if (KjString.isNOZLS(s)) return "NG: no 2nd tag";
            s = s.ToLower();
            if (s.IndexOf("http://purl.org/rss/1.0/") >= 0)
                return "RSS1.0";
            else if (s.StartsWith("<rss"))
            {
                // RSS <rss verion="">
                if (s.IndexOf("2.0") > 0)
                    return "RSS2.0";
                else
                    return "RSS";
            }

            return "NG: other";
        }
    }
}
