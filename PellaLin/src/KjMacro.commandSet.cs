/*
 * Runs a set of macro commands for KjMacro: launching a file with a shell verb, opening and
 * writing a user log, switching debug output, queuing output lines, writing to the console,
 * searching a line list, and assigning typed variables. Each command gets its raw line as a
 * KjString or a parsed TripleStr, drops the "name:" prefix, and resolves operands through
 * command_set_var, get_varHashkey and other helpers of the class. A variable reference has the
 * form kind[index], with kind being int, str, intl, strl, input, bin or binl; get_varHashkey turns
 * it into a storage key plus a varType, and command_set and command_match write through setters
 * chosen by that type. command_logOpen has to run before command_log, because writing needs
 * _userLog to be set. Most failures are logged and reported by returning false.
 */
using System;
using System.Text;
using TorveNix;

namespace PellaLin
{
    public partial class KjMacro
    {
        /// <summary>
        /// Reads the 'verb' and 'file' members of the parsed command and requires each to resolve
        /// to a string through command_set_var, so a quoted literal or a string variable can be
        /// given. It then passes both to KjGoProcess.goWithVerb. It returns false, with a log
        /// entry, when a member is missing, resolves to a non-string, or the launch reports
        /// failure.
        /// </summary>
        private bool command_exec_verb(string orig, TripleStr tri)
        {
            string thisMn = "[command_exec_verb]";
            if (tri == null)
            {
                uLogError(thisMn + " tri is null!");
                return false;
            }
            // The lookup fills v, and only element 1 is read below, as the value text handed to
            // command_set_var.
            object[] v = null;
            if (tri.getIndexAndMembers_byTypeA("verb", ref v) == tri.NullIndex)
            {
                uLogError(thisMn + " 'verb=' Not found, \"" + orig + "\"");
                return false;
            }
            string verb;
            byte[] bVerb;
            long volume;
            // volume and bVerb receive the numeric and binary forms but are not used. A value that
            // resolves to a number or bytes is rejected here rather than converted to text.
            varKind vKind = command_set_var(v[1] as string, out volume, out verb, out bVerb);
            if (vKind != varKind.STR)
            {
                uLogError(thisMn + " Bad 'verb' in \"" + v[1] + "\"");
                return false;
            }

            // v is cleared before it is reused, so the second lookup starts from null just as the
            // first did.
            v = null;
            if (tri.getIndexAndMembers_byTypeA("file", ref v) == tri.NullIndex)
            {
                uLogError(thisMn + " 'file=' Not found, \"" + orig + "\"");
                return false;
            }
            string fName;
            byte[] bName;
            vKind = command_set_var(v[1] as string, out volume, out fName, out bName);
            if (vKind != varKind.STR)
            {
                uLogError(thisMn + " Bad 'file' in \"" + v[1] + "\"");
                return false;
            }
            // A new KjGoProcess is created for each call, so no launcher state carries over
            // between commands.
            KjGoProcess goP;
            goP = new KjGoProcess();

            bool isSucceed;
            isSucceed = goP.goWithVerb(fName, verb);

            if (isSucceed == false)
            {
                uLogError(thisMn + " NG, file=\"" + fName + "\" verb=\"" + verb + "\"");
                return false;
            }
            uLog(thisMn + " Done. file=\"" + fName + "\" verb=\"" + verb + "\"");
            return true;
        }

        /// <summary>
        /// Opens the user log named after the first ':' of the line. The text is parsed into a
        /// TripleStr, made into a full path by get_filenameFullpath, expanded by
        /// KjLog.convert_Keywords, and opened as a DbgLog. The encoding defaults to UTF-8, and an
        /// "encode" member overrides it only when that member resolves to a string. If parsing
        /// fails or DbgLog throws, _userLog stays null, because any previous log was closed and
        /// cleared at the start.
        /// </summary>
        private bool command_logOpen(KjString lin)
        {
            string thisMn = "[command_logOpen]";
            // Any log already open is closed first, so calling this twice switches the log instead
            // of keeping two open.
            if (_userLog != null)
            {
                _userLog.Close();
                _userLog = null;
                // Waits 100 ms after the close before the new log is opened, and the new log may
                // name the same file.
                System.Threading.Thread.Sleep(100);
            }
            TripleStr c = null;
            if (lin != null && lin.useLatter(':') == true)
            {
                c = lin.get_elementValue_bsEsc(true);
            }
            // c stays null when the line has no ':' part or the element parse yields nothing.
            if (c == null)
            {
                uLogError(thisMn + " ? " + lin.String);
                return false;
            }
            string lgN;
            lgN = get_filenameFullpath(c, false);
            string enc;
            enc = "UTF-8";
            string strEnc;
            strEnc = c.get2ndString_igC("encode");
            varKind kdEnc;
            byte[] bEnc;
            long lEnc;
            if (strEnc != null)
            {
                // enc is an out parameter, so command_set_var overwrites it even when it fails.
                // The reset to UTF-8 below restores the default for any non-string result.
                kdEnc = command_set_var(strEnc, out lEnc, out enc, out bEnc);
                if (kdEnc != varKind.STR)
                {
                    enc = "UTF-8";
                }
            }
            // Keyword expansion runs on the full path that get_filenameFullpath built, so keywords
            // anywhere in that result are expanded.
            lgN = KjLog.convert_Keywords(lgN);
            log(thisMn + " logfile=\"" + lgN + "\"");
            try
            {
                _userLog = new DbgLog(lgN, true);
            }
            catch (Exception ex)
            {
                eLog(thisMn, ex);
                return false;
            }
            // The encoding is assigned after the DbgLog is constructed, before any user line is
            // written through it.
            _userLog.encoding = enc;
            log(thisMn + " UserLog SET. \"" + _userLog.FileName + "\"");
            return true;
        }
        
        /// <summary>
        /// Writes one line to the user log opened by command_logOpen. Without an open log it logs
        /// an error and returns false. Otherwise it returns true even when wLog reports a failed
        /// write, so a caller sees only the missing-log case as failure.
        /// </summary>
        private bool command_log(KjString lin)
        {
            string thisMn = "[command_log]";
            string log1;
            string orgStr;
            orgStr = lin.String;
            if (_userLog == null)
            {
                eLog(thisMn + " UserLog is NOT opened. for write, \"" + orgStr + "\"", null);
                return false;
            }
            // Only the text after the first ':' is kept. A line without ':' is written whole.
            if (lin.Divide(":", null))
            {
                lin.useLatter();
            }
            // Strips spaces, tabs, semicolons and the ideographic space U+3000, so a trailing ';'
            // command terminator does not reach the log.
            lin.Trim("", new char[] { ' ', '\t', ';', '\u3000' });
            // convToPlaneStr turns the macro text into the plain string that is written, and the
            // same conversion is used by command_put and comm_console.
            log1 = convToPlaneStr(lin.String, false);
            if (_userLog.wLog(log1) == true)
            {
                log(thisMn + " wrote in _userLog.  \"" + log1 + "\"");
            }
            else
            {
                eLog(thisMn + " wrote failure.  \"" + log1 + "\"", null);
            }
            return true;
        }

        /// <summary>
        /// Sets _userDebug from the text after the first ':', using false as the fallback of
        /// convToBool, so text it does not take as true turns debug off. The flag gates the extra
        /// trace lines in get_varHashkey and command_set. This method always returns true.
        /// </summary>
        private bool command_debug(KjString lin)
        {
            lin.useLatter(':');
            lin.Trim(null, KjString.SpChars);
            _userDebug = KjString.convToBool(lin.String, false);
            log("[command_debug] set flag. \"" + lin.String + "\" " + _userDebug.ToString());
            return true;
        }

        /// <summary>
        /// Adds one line to _output. An optional leading "number=..." token gives the position, and
        /// an optional "value=" prefix is dropped from the text. Without a number token, number
        /// stays -1 and the line is appended. Otherwise it is added at that index.
        /// </summary>
        private bool command_put(KjString lin)
        {
            string thisMn = "[command_put]";
            if (lin.Divide(":", null))
            {
                lin.useLatter();
            }
            lin.Trim(null, KjString.SpChars);
            string outStr;
            // -1 marks that no position was given, and the final branch depends on it.
            long number = -1;
            if (lin.StartsWith_igC("number="))
            {
                string num0;
                // The whole first token, "number=" part included, is passed to command_set_var,
                // which must yield a LONG or the command fails.
                num0 = lin.substringUntil(0, " \t\u3000", null, false);
                if (num0 == null)
                {
                    uLogError(thisMn + " ? " + lin.String);
                    return false;
                }
                string n_str;
                byte[] nb;
                varKind kdNum;
                kdNum = command_set_var(num0, out number, out n_str, out nb);
                if (kdNum != varKind.LONG)
                {
                    uLogError(thisMn + " ? num_str=" + num0 + ", " + lin.String);
                    return false;
                }
                uLog(thisMn + " Got num=" + number);

                int idx;
                // The token is cut off and the rest trimmed only when a space, tab or U+3000
                // follows it.
                idx = lin.indexOfAny(" \t\u3000", 0);
                if (0 < idx)
                {
                    lin.substring(idx, true);
                    lin.Trim(null, KjString.SpChars);
                }
            }
            if (lin.StartsWith_igC("value="))
            {
                // "value=" is six characters long. The prefix test ignores case, and substring(6,
                // true) removes exactly that prefix in any casing.
                lin.substring(6, true);
            }
            outStr = convToPlaneStr(lin.String, false);
            uLog(thisMn + " value=" + outStr + " number=" + number);
            if (number < 0)
            {
                _output.add(outStr);
            }
            else
            {
                _output.add((int)number, outStr);
            }
            return true;
        }

        /// <summary>
        /// Writes the text after a case-insensitive "Console:" prefix to standard output, after
        /// convToPlaneStr. Any exception from Console.WriteLine is swallowed, and the result is
        /// always 0.
        /// </summary>
        private int comm_console(KjString comm)
        {
            if (comm.Divide_igC("Console:", "") == true)
            {
                comm.useLatter();
            }
            string outStr;
            outStr = convToPlaneStr(comm.String, false);
            try
            {
                Console.WriteLine(outStr);
            }
            catch
            {
            }
            return 0;
        }

        /// <summary>
        /// Searches the lines of src for a key and stores the found index, and optionally the found
        /// line, into macro variables. Operands are split on spaces, with double-quoted parts kept
        /// whole. They are "start=N", a 1-based first line; "X=string", a destination for the
        /// matched line; "X=position", a destination for the index; the flag "igC" for
        /// case-insensitive matching; and the key, taken by getTop. A key written as ^"..." must
        /// match at the start of a line, and one written as "..."$ must match at the end.
        /// </summary>
        private bool command_match(KjString lin, StringUtil src)
        {
            string thisMn = "[command_match]";
            if (lin.Divide(":", null))
            {
                lin.useLatter();
            }
            lin.TrimStart(new Char[] { ' ', '\t', '\u3000' });
            // Tabs and ideographic spaces become plain spaces, so the split below needs only the
            // single ' ' separator.
            lin.swap_chars("\t\u3000", " ", true);
            StringUtil spl = new StringUtil(null);
            spl.split_byChar_useEsc(lin.String, ' ', false, '"', '"');
            // start 取得
            long start = src.NullIndex;
            KjString kjS;
            kjS = new KjString(spl.get_startsWith("start=", true));
            if (kjS.Divide("start=", null) == true)
            {
                kjS.useLatter();
                // A negative start is clamped to 0, and the later decrement then makes it -1, so
                // it behaves like a missing start.
                conv_typedInteger(kjS.String, out start);
                if (start < 0)
                {
                    start = 0;
                }
            }
            uLog(thisMn + " start=" + start);
            // string 取得
            object key1 = null;
            varType lvType1 = varType.error;
            string et;
            // For a token such as str[2]=string, the part before "=string" names the destination,
            // and get_varHashkey resolves it to a key and type.
            et = spl.get_endsWith("=string", true);
            if (et != null)
            {
                kjS = new KjString(et);
                if (kjS.Divide("=string", null) == true)
                {
                    kjS.useFormer();
                }
                key1 = get_varHashkey(kjS.String, out lvType1);
                if (key1 == null)
                {
                    uLogError(thisMn + " \"=string\" error, " + kjS.String);
                    return false;
                }
            }
            // position 取得
            object key2 = null;
            varType lvType2 = varType.error;
            // et is reused here for the position token. It is overwritten again by the page lookup
            // and by the match, so its last value is the source text logged after matching.
            et = spl.get_endsWith("=position", true);
            if (et != null)
            {
                kjS = new KjString(et);
                if (kjS.Divide("=position", null) == true)
                {
                    kjS.useFormer();
                }
                key2 = get_varHashkey(kjS.String, out lvType2);
                if (key2 == null)
                {
                    uLogError(thisMn + " \"=position\" error, " + kjS.String);
                    return false;
                }
            }
            // mode 取得
            StringUtil.cmpMode mode = StringUtil.cmpMode.AnyPlace;
            // igC anywhere among the tokens adds IgnoreCase to whichever anchoring mode is chosen
            // below.
            if (spl.getIndex("igC") != spl.NullIndex)
            {
                mode |= StringUtil.cmpMode.IgnoreCase;
            }
            kjS = new KjString(spl.getTop(true));
            if (kjS.StartsWith("^\""))
            {
                // Only the caret is dropped, and the opening quote stays for conv_typedString to
                // handle.
                kjS.substring(1, true);
                mode |= StringUtil.cmpMode.UseTopOfString;
            }
            else if (kjS.EndsWith_ssC("\"$"))
            {
                // Only the '$' is trimmed, and the closing quote stays for conv_typedString.
                kjS.trimTail(1, null, true);
                mode |= StringUtil.cmpMode.UseEndOfString;
            }
            else
            {
                mode |= StringUtil.cmpMode.Default;
            }
            // マッチング
            int[] pIdx;
            pIdx = null;
            // Converts the 1-based start to 0-based. For example, start=5 becomes 4 and
            // getPageIndex(4) sets where the search begins. With no page index, pIdx stays null.
            start--;
            if (0 <= start)
            {
                pIdx = src.getPageIndex((int)start, out et);
            }
            string key;
            key = conv_typedString(kjS.String);
            int idx;
            // pIdx and et are passed by reference. et comes back holding the text of the matched
            // source line, which is logged below.
            idx = src.getIndex_cmp(key, mode, ref pIdx, ref et);
            if (idx == src.NullIndex)
            {
                // src.NullIndex is normalized to -1, so the stored position is -1 when nothing
                // matched.
                idx = -1;
            }
            uLog(thisMn + " key=\"" + key + "\", Got position=" + idx + " src=\"" + et + "\"");
            // The position is written through setValue_fromLong with key2 and lvType2. When no
            // "=position" token was given, key2 is null and lvType2 is still error.
            setValue_fromLong((long)idx, key2, lvType2);
            if (key1 != null)
            {
                string tgStr;
                // After a miss the index is -1. A null result from getString becomes "", so the
                // string destination is set to empty rather than left unchanged.
                tgStr = src.getString(idx);
                if (tgStr == null)
                {
                    tgStr = "";
                }
                // Only str, strl and input destinations receive the matched line. An int or bin
                // reference given with "=string" has nothing written.
                if (lvType1 == varType.bit_isString)
                {
                    setString_str(key1, tgStr);
                }
                else if (lvType1 == varType.strLocal)
                {
                    setString_strl(key1, tgStr);
                }
                else if (lvType1 == varType.inputParam)
                {
                    int n;
                    n = 0;
                    try
                    {
                        long hk;
                        // The key of an input[...] target is a boxed long. If the cast fails,
                        // nothing is written and the command returns false.
                        hk = (long)key1;
                        n = (int)hk;
                    }
                    catch
                    {
                        uLogError(thisMn + " Bad input index, key=" + key1);
                        return false;
                    }
                    this._input[n] = tgStr;
                }
            }
            return true;
        }

        /// <summary>
        /// Tests by mask, so any varType that contains every bit of bit_isLong counts as long, not
        /// only bit_isLong itself. A value with all error bits set is rejected first. isString and
        /// isBinary follow the same pattern for their own bit.
        /// </summary>
        public bool isLong(varType v)
        {
            if ((v & varType.error) == varType.error)
            {
                return false;
            }
            if ((v & varType.bit_isLong) == varType.bit_isLong)
            {
                return true;
            }
            return false;
        }

        public bool isString(varType v)
        {
            if ((v & varType.error) == varType.error)
            {
                return false;
            }
            if ((v & varType.bit_isString) == varType.bit_isString)
            {
                return true;
            }
            return false;
        }

        public bool isBinary(varType v)
        {
            if ((v & varType.error) == varType.error)
            {
                return false;
            }
            if ((v & varType.bit_isBinary) == varType.bit_isBinary)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Finds the member named O_attrib in tStr, resolves its text to a variable key and type,
        /// and stores str_value there through setValue_fromString. A missing reference or any
        /// exception gives false.
        /// </summary>
        public bool setCommandOutputParam(TripleStr tStr, string O_attrib, string str_value)
        {
            try
            {
                varType type = varType.error;
                object key;
                key = get_varHashkey(tStr, O_attrib, out type);
                if (key == null)
                {
                    return false;
                }
                return setValue_fromString(str_value, key, type);
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Reads the second string of the member named O_attrib, matching the name
        /// case-insensitively, and parses it with the string overload. If anything throws, val_type
        /// is error and the result is null.
        /// </summary>
        public object get_varHashkey(TripleStr tStr, string O_attrib, out varType val_type)
        {
            try
            {
                string src;
                src = tStr.get2ndString_igC(O_attrib);
                return get_varHashkey(src, out val_type);
            }
            catch
            {
            }
            val_type = varType.error;
            return null;
        }

        /// <summary>
        /// Parses a variable reference "kind[index]". The text before the first '[' is lowercased,
        /// trimmed and mapped: int to bit_isLong, str to bit_isString, intl to intLocal, strl to
        /// strLocal, input to inputParam, bin to bit_isBinary, binl to binLocal. The index between
        /// the first '[' and the last ']' goes through command_set_var, so it may itself be a
        /// literal or a reference. The key returned is that string, a boxed long or a byte array,
        /// and null means failure.
        /// </summary>
        public object get_varHashkey(string src, out varType type)
        {
            string thisMn = "[get_varHashkey]";
            // type is set as soon as the kind is recognized, before the ']' and index checks. A
            // null result can therefore come with a non-error type, and callers must test the key
            // for null.
            type = varType.error;
            try
            {
                if (_userDebug == true)
                {
                    uLog(thisMn + " Enter, src=" + src);
                }
                if (src == null)
                {
                    return null;
                }
                KjString s = new KjString(src);
                s.Trim(null, KjString.SpChars);
                if (s.Divide("[", null) == false)
                {
                    return null;
                }
                string vKind;
                vKind = s.DivFormer.ToLower(System.Globalization.CultureInfo.InvariantCulture).Trim(KjString.SpChars);
                if (vKind.Equals("int", StringComparison.Ordinal) == true)
                {
                    type = varType.bit_isLong;
                }
                else if (vKind.Equals("str", StringComparison.Ordinal) == true)
                {
                    type = varType.bit_isString;
                }
                else if (vKind.Equals("intl", StringComparison.Ordinal) == true)
                {
                    type = varType.intLocal;
                }
                else if (vKind.Equals("strl", StringComparison.Ordinal) == true)
                {
                    type = varType.strLocal;
                }
                else if (vKind.Equals("input", StringComparison.Ordinal) == true)
                {
                    type = varType.inputParam;
                }
                else if (vKind.Equals("bin", StringComparison.Ordinal) == true)
                {
                    type = varType.bit_isBinary;
                }
                else if (vKind.Equals("binl", StringComparison.Ordinal) == true)
                {
                    type = varType.binLocal;
                }
                else
                {
                    return null;
                }
                s.useLatter();
                // LastDivide takes the last ']', so a nested reference such as str[int[1]] keeps
                // its inner bracket for command_set_var.
                if (s.LastDivide("]", null) == false)
                {
                    return null;
                }
                s.useFormer();
                s.Trim(null, KjString.SpChars);
                string verb;
                long volume;
                byte[] bVerb;
                varKind suffix;
                suffix = command_set_var(s.String, out volume, out verb, out bVerb);
                if (_userDebug == true)
                {
                    uLog(thisMn + " command_set_var(" + s.String + ", ...) returned " + suffix + ", longv=" + volume + ", strv=" + verb);
                }
                // The key's runtime type follows the index kind: str[name] gives a string key and
                // str[3] gives a boxed long. The input[...] writes in command_match and
                // command_set cast the key to long.
                if (suffix == varKind.STR)
                {
                    return verb;
                }
                if (suffix == varKind.LONG)
                {
                    return volume;
                }
                if (suffix == varKind.BIN)
                {
                    // A BIN result with null bytes falls through to the error log and returns
                    // null.
                    if (bVerb != null)
                    {
                        return bVerb;
                    }
                }
                uLogError(thisMn + " Bad suffix, src=" + src + " kjs=" + s.String);
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Carries out "LV = rv1 rv2 ..." or "LV += rv1 rv2 ...". The right side is split on spaces
        /// and the pieces are combined in order: the first assigns and each later one adds to the
        /// total, as numeric addition, string concatenation or byte append depending on LV's type.
        /// Each piece may start with '-' to negate a numeric value. The total is then stored, or
        /// appended for "+=", into the store chosen by LV's type. For example, "int[1] = 3 -int[2]"
        /// with int[2] holding 5 gives 3, then 3 + (-5), and -2 is stored.
        /// </summary>
        private bool command_set(KjString lin, StringUtil input)
        {
            int idx;
            string thisMn = "[command_set]";
            if (UserDebug)
            {
                uLog(thisMn + KjString.str_Enter + " \"" + lin.String + "\"");
            }
            // The "set:" prefix is optional and case-sensitive, and only a present but empty body
            // is rejected here.
            if (lin.StartsWith("set:"))
            {
                lin.useLatter(':');
                lin.Trim(null, KjString.SpChars);
                if (lin.isNull == true)
                {
                    uLogError(thisMn + " Empty");
                    return false;
                }
            }
            SSSutil dbA = null;
            // Quoted sections are swapped for placeholders recorded in dbA, so '=' or spaces
            // inside quotes cannot split the statement. They are restored in the L-value and in
            // each R-value piece.
            lin.embracingReplacer('"', '"', true, ref dbA, "|QUOT|");
            bool jSAN;
            // "+=" is tested before "=", because every "+=" also contains '=' and would otherwise
            // leave a trailing '+' in the L-value.
            if (lin.Divide("+=", null) == true)
            {
                jSAN = true;
            }
            else if (lin.Divide("=", null) == true)
            {
                jSAN = false;
            }
            else
            {
                uLogError(thisMn + " '=' -or- '+=' is NOT found. \"" + lin.String + "\"");
                return false;
            }
            KjString lV;
            lV = new KjString(lin.DivFormer);
            lV.Trim(null, KjString.SpChars);
            lV.embracingReplacer_reverse(dbA);
            string[] rVals = null;
            if (lin.DivLatter != null)
            {
                // RemoveEmptyEntries collapses runs of separators. At most 20000 pieces are made,
                // and the last one holds any remaining text.
                rVals = lin.DivLatter.Split(KjString.SpChars, 20000, StringSplitOptions.RemoveEmptyEntries);
            }
            if (rVals == null || rVals.Length < 1)
            {
                string msg;
                msg = (thisMn + " Bad R-Value");
                uLogError(msg);
                return false;
            }

            varType lvType;
            object lvKey;
            lvKey = get_varHashkey(lV.String, out lvType);
            if (lvKey == null)
            {
                string msg;
                msg = (thisMn + " Bad suffix, \"" + lV.String + "\"");
                uLogError(msg);
                return false;
            }
            if (lvType == varType.error)
            {
                string msg;
                msg = (thisMn + " Bad L-Value, \"" + lV.String + "\"");
                uLogError(msg);
                return false;
            }
            // All three accumulators are kept, but only the one matching lvType is read when
            // storing. lvBin starts as an empty buffer.
            long lvLong;
            string lvString;
            KjByte lvBin;
            lvLong = 0;
            lvString = "";
            lvBin = new KjByte();
            bool isRVAL_Plus;
            isRVAL_Plus = false;
            for (idx = 0; idx < rVals.Length; idx++)
            {
                // Only the first piece assigns and every later piece accumulates, which is why a
                // leading "-" on the first piece still yields a plain negative value.
                if (idx != 0)
                {
                    isRVAL_Plus = true;
                }
                if (_userDebug == true)
                {
                    uLog(thisMn + " step.1 rVals[" + idx + "]=" + rVals[idx]);
                }
                KjString rval;
                rval = new KjString(rVals[idx]);
                rval.embracingReplacer_reverse(dbA, KjString.ReverseOption.IgnoreCase);
                if (_userDebug == true)
                {
                    uLog(thisMn + " step.2 rVal=" + rval.String);
                }
                bool isMinus;
                isMinus = false;
                // Only one leading '-' is removed. Negation is applied only where the piece ends
                // up numeric, and a string piece going into a string or binary target keeps its
                // text unchanged.
                if (rval[0] == '-')
                {
                    isMinus = true;
                    rval.String = rval.substring(1);
                }
                // Quoted literals and variable references all resolve through command_set_var and
                // are then converted toward the target type. The reference prefixes match
                // regardless of case.
                if (rval.StartsWith("\"") || rval.StartsWith_igC("strl[") || rval.StartsWith_igC("str[") 
                    || rval.StartsWith_igC("int[") || rval.StartsWith_igC("intl[") || rval.StartsWith_igC("input[")
                    || rval.StartsWith_igC("bin[") || rval.StartsWith_igC("binl["))
                {
                    string verbOut;
                    long volumeOut;
                    byte[] bitsOut;
                    varKind r1;
                    r1 = command_set_var(rval.String, out volumeOut, out verbOut, out bitsOut);
                    if (_userDebug == true)
                    {
                        uLog(thisMn + " command_set_var(" + rval.String + ",) returned " + r1 + ", longv=" + volumeOut + ", strv=\"" + verbOut + "\"");
                    }
                    if (isLong(lvType))
                    {
                        if (r1 == varKind.STR)
                        {
                            // For a long target, a string value must parse as a 64-bit integer.
                            // Otherwise the whole command fails and nothing is stored.
                            if (KjString.convertToInt64(verbOut, ref volumeOut) == false)
                            {
                                uLogError(thisMn + " convertToInt64() error, lvalType=" + lvType + " strv=" + verbOut);
                                return false;
                            }
                            r1 = varKind.LONG;
                        }
                        if (r1 == varKind.BIN)
                        {
                            // Bytes become a number through convBinvToLongv and are then negated
                            // like any other LONG.
                            volumeOut = convBinvToLongv(bitsOut);
                            r1 = varKind.LONG;
                        }
                        if (r1 == varKind.LONG)
                        {
                            if (isMinus)
                            {
                                volumeOut = -volumeOut;
                                if (_userDebug == true)
                                {
                                    uLog(thisMn + " isMinus=" + isMinus + ", longv=" + volumeOut);
                                }
                            }
                            if (isRVAL_Plus)
                            {
                                lvLong = lvLong + volumeOut;
                            }
                            else
                            {
                                lvLong = volumeOut;
                            }
                        }
                        else
                        {
                            uLogError(thisMn + " command_set_var(" + rval.String + ",) returned " + r1 + ", lvalType=" + lvType);
                            return false;
                        }
                    }
                    if (isString(lvType))
                    {
                        if (r1 == varKind.LONG)
                        {
                            if (isMinus)
                            {
                                volumeOut = -volumeOut;
                            }

                            // A number going into a string target is negated first and then
                            // formatted, so "-int[1]" with 7 contributes "-7".
                            verbOut = volumeOut.ToString();
                            r1 = varKind.STR;
                        }
                        if (r1 == varKind.BIN)
                        {
                            try
                            {
                                // Bytes going into a string target are decoded as UTF-8, and a
                                // null decode result contributes nothing.
                                verbOut = ByteConv.other2Uni("UTF-8", bitsOut);
                                if (verbOut == null)
                                {
                                    verbOut = "";
                                }
                            }
                            catch (Exception ex1)
                            {
                                uLogError(thisMn + ex1.ToString());
                                return false;
                            }
                            r1 = varKind.STR;
                        }
                        if (r1 == varKind.STR)
                        {
                            if (isRVAL_Plus)
                            {
                                lvString = lvString + verbOut;
                            }
                            else
                            {
                                lvString = verbOut;
                            }
                        }
                        else
                        {
                            uLogError(thisMn + " command_set_var() returned " + r1 + ", lvalType=" + lvType);
                            return false;
                        }
                    }
                    if (isBinary(lvType))
                    {
                        if (r1 == varKind.STR)
                        {
                            string encX;
                            encX = "UTF-8";
                            try
                            {
                                // A string going into a binary target is encoded as UTF-8, and
                                // encX is passed by reference to the converter.
                                bitsOut = ByteConv.Uni2Other(verbOut, ref encX);
                            }
                            catch (Exception ex2)
                            {
                                uLogError(thisMn + ex2.ToString());
                                return false;
                            }
                            r1 = varKind.BIN;
                        }
                        if (r1 == varKind.LONG)
                        {
                            if (isMinus)
                            {
                                volumeOut = -volumeOut;
                            }
                            try
                            {
                                // BitConverter.GetBytes gives eight bytes in the machine's byte
                                // order.
                                bitsOut = BitConverter.GetBytes(volumeOut);
                            }
                            catch (Exception ex2)
                            {
                                uLogError(thisMn + ex2.ToString());
                                return false;
                            }
                           r1 = varKind.BIN;
                        }
                        if (r1 == varKind.BIN)
                        {
                            if (isRVAL_Plus)
                            {
                                lvBin.append(bitsOut);
                            }
                            else
                            {
                                lvBin = new KjByte(bitsOut);
                            }
                        }
                        else
                        {
                            uLogError(thisMn + " command_set_var() returned " + r1 + ", lvalType=" + lvType);
                            return false;
                        }
                    }
                }
                else if (rval.StartsWith_igC("input.Length"))
                {
                    long inpLen;
                    // The value comes from input.Length. The prefix test does not look past
                    // "input.Length", so any trailing text is ignored.
                    inpLen = input.Length;
                    if (isMinus)
                    {
                        inpLen = -inpLen;
                    }
                    if (isLong(lvType))
                    {
                        if (isRVAL_Plus)
                        {
                            lvLong = lvLong + inpLen;
                        }
                        else
                        {
                            lvLong = inpLen;
                        }
                    }
                    else if (isString(lvType))
                    {
                        if (isRVAL_Plus)
                        {
                            lvString = lvString + inpLen;
                        }
                        else
                        {
                            lvString = inpLen.ToString();
                        }
                    }
                    else if (isBinary(lvType))
                    {
                        if (isRVAL_Plus)
                        {
                            lvBin.append(inpLen);
                        }
                        else
                        {
                            lvBin = new KjByte(inpLen);
                        }
                    }
                }
                else if (rval.StartsWith_igC("Dir."))
                {
                    string buf1;
                    varKind r2;
                    // Dir. pieces produce only text, and a leading '-' has no effect on them.
                    r2 = command_set_Dir(rval.String, out buf1);
                    if (r2 == varKind.error)
                    {
                        return false;
                    }
                    if (isLong(lvType))
                    {
                        // 非対応！
                    }
                    else if (isString(lvType))
                    {
                        if (isRVAL_Plus)
                        {
                            lvString = lvString + buf1;
                        }
                        else
                        {
                            lvString = buf1;
                        }
                    }
                    else if (isBinary(lvType))
                    {
                        if (isRVAL_Plus)
                        {
                            lvBin.append(buf1);
                        }
                        else
                        {
                            lvBin = new KjByte(buf1);
                        }
                    }
                }
                else if (rval.StartsWith_igC("Bin."))
                {
                    byte[] bitsTemp;
                    varKind r2;
                    // Bin. pieces produce bytes. For a long target they are read through
                    // convBinvToLongv, and this branch does not consult the '-' flag.
                    r2 = command_set_Bin(rval.String, out bitsTemp);
                    if (r2 == varKind.error)
                    {
                        return false;
                    }
                    if (isLong(lvType))
                    {
                        if (isRVAL_Plus)
                        {
                            lvLong = lvLong + convBinvToLongv(bitsTemp);
                        }
                        else
                        {
                            lvLong = convBinvToLongv(bitsTemp);
                        }
                    }
                    else if (isString(lvType))
                    {
                        KjByte btn = new KjByte(bitsTemp);
                        if (isRVAL_Plus)
                        {
                            lvString = lvString + btn.getAs("UTF-8");
                        }
                        else
                        {
                            lvString = btn.getAs("UTF-8");
                        }
                    }
                    else if (isBinary(lvType))
                    {
                        if (isRVAL_Plus)
                        {
                            lvBin.append(bitsTemp);
                        }
                        else
                        {
                            lvBin = new KjByte(bitsTemp);
                        }
                    }
                }
                else if (rval.StartsWith_igC("Time."))
                {
                    string bufS;
                    long bufN;
                    varKind r2;
                    // Time. pieces yield both a text and a number: a long target takes the number,
                    // which can be negated, and string or binary targets take the text.
                    r2 = command_set_Time(rval, out bufS, out bufN);
                    if (r2 == varKind.error)
                    {
                        return false;
                    }
                    if (isLong(lvType))
                    {
                        if (isMinus)
                        {
                            bufN = -bufN;
                        }
                        if (isRVAL_Plus)
                        {
                            lvLong = lvLong + bufN;
                        }
                        else
                        {
                            lvLong = bufN;
                        }
                    }
                    else if (isString(lvType))
                    {
                        if (isRVAL_Plus)
                        {
                            lvString = lvString + bufS;
                        }
                        else
                        {
                            lvString = bufS; ;
                        }
                    }
                    else if (isBinary(lvType))
                    {
                        if (isRVAL_Plus)
                        {
                            lvBin.append(bufS);
                        }
                        else
                        {
                            lvBin = new KjByte(bufS);
                        }
                    }
                }
                else if (
                     rval.StartsWith_igC("Env.") // => 環境変数
                  || rval.StartsWith_igC("Const.") // => 定数
                  || rval.StartsWith_igC("Login.") // => ログイン名
                  )
                {
                    string bufS;
                    long bufN;
                    bufS = "";
                    bufN = 0;
                    varKind r1;
                    // command_set_Const reports whether an Env., Const. or Login. value is numeric
                    // (LONG in bufN) or text (STR in bufS). Each case is then converted toward the
                    // target type.
                    r1 = command_set_Const(rval, ref bufN, ref bufS);
                    if (r1 == varKind.error)
                    {
                        return false;
                    }
                    else if (r1 == varKind.LONG)
                    {
                        if (isLong(lvType))
                        {
                            if (isMinus)
                            {
                                bufN = -bufN;
                            }
                            if (isRVAL_Plus)
                            {
                                lvLong = lvLong + bufN;
                            }
                            else
                            {
                                lvLong = bufN;
                            }
                        }
                        else if (isString(lvType))
                        {
                            bufS = bufN.ToString();
                            if (isRVAL_Plus)
                            {
                                lvString = lvString + bufS;
                            }
                            else
                            {
                                lvString = bufS; ;
                            }
                        }
                        else if (isBinary(lvType))
                        {
                            bufS = bufN.ToString();
                            if (isRVAL_Plus)
                            {
                                lvBin.append(bufS);
                            }
                            else
                            {
                                lvBin = new KjByte(bufS);
                            }
                        }
                    }
                    else if (r1 == varKind.STR)
                    {
                        if (isLong(lvType))
                        {
                            // The parse result is not checked, so text that does not parse leaves
                            // bufN with whatever value it already had.
                            KjString.convToInteger64(bufS, ref bufN);
                            if (isMinus)
                            {
                                bufN = -bufN;
                            }
                            if (isRVAL_Plus)
                            {
                                lvLong = lvLong + bufN;
                            }
                            else
                            {
                                lvLong = bufN;
                            }
                        }
                        else if (isString(lvType))
                        {
                            if (isRVAL_Plus)
                            {
                                lvString = lvString + bufS;
                            }
                            else
                            {
                                lvString = bufS; ;
                            }
                        }
                        else if (isBinary(lvType))
                        {
                            if (isRVAL_Plus)
                            {
                                lvBin.append(bufS);
                            }
                            else
                            {
                                lvBin = new KjByte(bufS);
                            }
                        }
                    }
                }
                else if (rval.StartsWith("input.line"))
                {
                    string w;
                    int ni;
                    long ll;
                    // The line number is the text inside the first parentheses. For example,
                    // "input.line(3)" gives "3", and the line at index 3 of input is fetched. This
                    // prefix test is case-sensitive, unlike the others.
                    w = rval.get_nonNestedEmbracingString(0, '(', ')', false, "", out ni);
                    ll = 0;
                    if (conv_typedInteger(w, out ll) == false)
                    {
                        uLogError(thisMn + " ? rVal=" + rval.String);
                        return false;
                    }
                    string pLine;
                    pLine = input.get_Item((int)ll);
                    if (isLong(lvType))
                    {
                        long beVal;
                        beVal = 0;
                        // For a long target the line's text is parsed as a number without checking
                        // the result, so beVal stays 0 when the text does not parse.
                        KjString.convToInteger64(pLine, ref beVal);
                        if (isMinus)
                        {
                            beVal = -beVal;
                        }
                        if (isRVAL_Plus)
                        {
                            lvLong = lvLong + beVal;
                        }
                        else
                        {
                            lvLong = beVal;
                        }
                    }
                    else if (isString(lvType))
                    {
                        if (isRVAL_Plus)
                        {
                            lvString = lvString + pLine;
                        }
                        else
                        {
                            lvString = pLine;
                        }
                    }
                    else if (isBinary(lvType))
                    {
                        if (isRVAL_Plus)
                        {
                            lvBin.append(pLine);
                        }
                        else
                        {
                            lvBin = new KjByte(pLine);
                        }
                    }
                }
                else if (rval.Divide(".", null) == false)
                {
                    long beVal;
                    beVal = 0;
                    if (KjString.convertToInt64(rval.String, ref beVal) == false)
                    {
                        // 拡張された変数を数値とみなす。
                        beVal = readBoolConvertibleString(rval.String);
                        if (beVal < 0)
                        {
                            beVal = 0;
                        }
                    }
                    if (isMinus)
                    {
                        beVal = -beVal;
                    }
                    if (isLong(lvType))
                    {
                        if (isRVAL_Plus)
                        {
                            lvLong = lvLong + beVal;
                        }
                        else
                        {
                            lvLong = beVal;
                        }
                    }
                    else if (isString(lvType))
                    {
                        if (isRVAL_Plus)
                        {
                            lvString = lvString + beVal;
                        }
                        else
                        {
                            lvString = beVal.ToString();
                        }
                    }
                    else if (isBinary(lvType))
                    {
                        if (isRVAL_Plus)
                        {
                            lvBin.append(beVal);
                        }
                        else
                        {
                            lvBin = new KjByte(beVal);
                        }
                    }
                }
                else
                {
                    uLogError(thisMn + "[?] Unknown R-value, lvalType=" + lvType + ", rVal=" + rval.String);
                    return false;
                }
            } // Next
            // input targets take the accumulated string. With "+=" it is appended to the existing
            // element, and otherwise it replaces it.
            if (lvType == varType.inputParam)
            {
                long index;
                index = -1;
                try
                {
                    // The key must be a boxed long, as get_varHashkey returns for a numeric index.
                    // A string index makes the cast throw, and the command returns false without a
                    // log line.
                    index = (long)lvKey;
                }
                catch 
                {
                    return false;
                }
                if (jSAN == true)
                {
                    input[(int)index] = input[(int)index] + lvString;
                }
                else
                {
                    input[(int)index] = lvString;
                }
            }
            else if (lvType == varType.bit_isLong)
            {
                // int and intl are stored through their own add and set helpers. With "+=" the
                // total is added numerically to the current value.
                if (jSAN == true)
                {
                    addLong_int(lvKey, lvLong);
                }
                else
                {
                    setLong_int(lvKey, lvLong);
                }
            }
            else if (lvType == varType.intLocal)
            {
                if (jSAN == true)
                {
                    addLong_intl(lvKey, lvLong);
                }
                else
                {
                    setLong_intl(lvKey, lvLong);
                }
            }
            else if (lvType == varType.bit_isString)
            {
                // str and strl targets get the built string, concatenated onto the old value for
                // "+=".
                if (jSAN == true)
                {
                    addString_str(lvKey, lvString);
                }
                else
                {
                    setString_str(lvKey, lvString);
                }
            }
            else if (lvType == varType.strLocal)
            {
                if (jSAN == true)
                {
                    addString_strl(lvKey, lvString);
                }
                else
                {
                    setString_strl(lvKey, lvString);
                }
            }
            else if (isBinary(lvType))
            {
                if (jSAN == true)
                {
                    addBinData(lvType, lvKey, lvBin.Byte);
                }
                else
                {
                    setValue_fromBinary(lvType, lvKey, lvBin);
                }
            }
            uLog(thisMn + KjString.str_End);
            return true;
        }

        /// <summary>
        /// Reads a long from the first eight bytes. A shorter array is copied into the low indexes
        /// of a zeroed 8-byte buffer, so on a little-endian machine {0x01, 0x02} gives 0x0201 =
        /// 513. A null array or any exception yields 0.
        /// </summary>
        private long convBinvToLongv(byte[] src)
        {
            try
            {
                if (8 <= src.Length)
                {
                    return BitConverter.ToInt64(src, 0);
                }
                byte[] bx = new byte[8];
                for (int idx = 0; idx < src.Length; idx++)
                {
                    bx[idx] = src[idx];
                }
                return BitConverter.ToInt64(bx, 0);
            }
            catch
            {
            }
            return (long)0;
        }

        /// <summary>
        /// Appends bytes to the binary variable under key: _bin for bit_isBinary, and _binl
        /// otherwise. A null key returns false. Null or empty bytes return true with nothing
        /// changed. When no entry exists yet, a new empty KjByte is started. The combined buffer is
        /// then put back under the same key.
        /// </summary>
        private bool addBinData(varType type, object key, byte[] bin)
        {
            try
            {
                KjByte kj = null;
                if (key == null)
                {
                    return false;
                }
                if (bin == null)
                {
                    return true;
                }
                if (bin.Length < 1)
                {
                    return true;
                }
                // The lookups are wrapped because the indexer may throw for a missing key. A
                // missing entry leaves kj null.
                if (type == varType.bit_isBinary)
                {
                    try
                    {
                        kj = _bin[key] as KjByte;
                    }
                    catch
                    {
                    }
                }
                else if (type == varType.binLocal)
                {
                    try
                    {
                        kj = _binl[key] as KjByte;
                    }
                    catch
                    {
                    }
                }
                // KjByte(null, 0) is an empty buffer, so appending gives exactly the new bytes.
                if (kj == null)
                {
                    kj = new KjByte(null, 0);
                }
                kj.append(bin);

                // When storing, every type other than bit_isBinary goes to _binl, while only
                // binLocal is looked up there above.
                if (type == varType.bit_isBinary)
                {
                    try
                    {
                        // The existing key is removed and then set again with the same buffer
                        // object that was appended to in place.
                        if (_bin.ContainsKey(key) == true)
                        {
                            _bin.Remove(key);
                        }
                        _bin[key] = kj;
                    }
                    catch
                    {
                        return false;
                    }
                    return true;
                }
                try
                {
                    if (_binl.ContainsKey(key) == true)
                    {
                        _binl.Remove(key);
                    }
                    _binl[key] = kj;
                }
                catch
                {
                    return false;
                }
                return true;
            }
            catch
            {
            }
            return false;
        }

    }
}
