/*
 * Implements macro-interpreter commands that read and write the interpreter's typed variables: a
 * nested macro call, sleep, process lookup with optional kill or close, and Windows registry set
 * and read. Each command removes the text before the first ':' with useLatter, splits the
 * remainder into attribute/value pairs with get_elementValue_bsEsc, and reads those pairs
 * case-insensitively through get2ndString_igC. Output attributes such as O:result are turned into
 * a store key and a varType by get_varHashkey. Input values are evaluated by command_set_var,
 * which reports their kind as LONG, STR, BIN or error. The setValue_from* and get*Value helpers
 * convert between those kinds and the string, long, binary, local and input-parameter stores.
 * Outcomes are written as text beginning with "OK" or "NG" into the O:result variable when one is
 * given.
 */
using System;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Threading;


using TorveNix;

namespace PellaLin
{
    public partial class KjMacro
    {
        /// <summary>
        /// Set execution result in O:result or O:rslt
        /// </summary>
        private bool setResult(TripleStr tStr, String rslt)
        {
            // Looks for the target variable under O:result and falls back to O:rslt. It returns
            // false when neither attribute names one, or when an exception is logged. Otherwise
            // rslt is converted to the variable's type by setValue_fromString, so a non-numeric
            // rslt sent to a long variable also gives false.
            try {
                if (tStr == null) return false;
                String u;
                object hkey = null;
                u = tStr.get2ndString_igC("O:result");
                if (KjString.isNOZLS(u)) {
                    u = tStr.get2ndString_igC("O:rslt");
                    if (KjString.isNOZLS(u)) return false;
                }
                // get_varHashkey fills typ through its out parameter. The initial error value
                // matters only if that call throws.
                varType typ = varType.error;
                hkey = get_varHashkey(u, out typ);
                return this.setValue_fromString(rslt, hkey, typ);
            }
            catch (Exception ex) {
                this.uLogError("[setResult]" + ex.ToString());
            }
            return false;
        }
        //
        public String getStoredValue_asString(varType vType, object hkey)
        {
            // Dispatches on vType to the matching getter. Long stores are formatted as decimal
            // text, and binary stores are decoded as UTF-8. A null byte holder, a null decode
            // result, any other varType and any exception all give "", so a caller cannot tell a
            // missing value from an empty one.
            try {
                if (vType == varType.bit_isString) {
                    return this.getString_str(hkey);
                }
                if (vType == varType.strLocal) {
                    return this.getString_strl(hkey);
                }
                //
                if (vType == varType.bit_isLong) {
                    long lnum = this.getLong_int(hkey);
                    return lnum.ToString();
                }
                if (vType == varType.intLocal) {
                    long lnum = this.getLong_intl(hkey);
                    return lnum.ToString();
                }
                //
                if (vType == varType.bit_isBinary) {
                    KjByte kjb = this.getKjByte_bin(hkey);
                    if (kjb == null) return "";
                    String s = kjb.getAs("UTF-8");
                    if (s == null) return "";
                    return s;
                }
                if (vType == varType.binLocal) {
                    KjByte kjb = this.getKjByte_binl(hkey);
                    if (kjb == null) return "";
                    String s = kjb.getAs("UTF-8");
                    if (s == null) return "";
                    return s;
                }
            }
            catch { }
            return "";
        }
        /// <summary>
        /// Builds an element key from a prefix and an index before reading it. With STR kind the
        /// key is prefix + "." + suffix, so prefix "p" with suffix 2 reads "p.2". With LONG kind
        /// the suffix is added to the numeric prefix, so prefix 10 with suffix 2 reads the boxed
        /// long 12. Any other kind returns "".
        /// </summary>
        public String getStoredValue_asString(
              varType vType
            , varKind pxKind, object prefix_str_or_long, int suffix)
        {
            try {
                if (pxKind == varKind.STR) {
                    // A prefix that is not a string becomes null here. The resulting keys are then
                    // ".0", ".1" and so on.
                    String px = prefix_str_or_long as String;
                    String key = px + "." + suffix;
                    return this.getStoredValue_asString(vType, key);
                }
                if (pxKind == varKind.LONG) {
                    long px = 0;
                    try {
                        // Unboxing succeeds only for a boxed long; a boxed int or any other object
                        // throws. In that case px stays 0 and the key is just the suffix.
                        px = (long)prefix_str_or_long;
                    }catch { }
                    px += suffix;
                    return this.getStoredValue_asString(vType, px);
                }
            }
            catch { }
            return "";
        }
        //
        // Do a macro file in macro, add @path if not there.
        /// <summary>
        ///  "call: O:result=&lt;str&gt;, macro=&lt;file&gt;, output.file=&lt;file&gt;, output.enc=&lt;enc&gt;, writeEnc=true, paramIndex=&lt;index&gt;, paramLength=&lt;num&gt;, outIndex=&lt;index&gt;, skipTo=&lt;str&gt;
        /// </summary>
        private int command_call(KjString lin)
        {
            // Returns 2 when the line has no ':' or when the called macro fails to prepare. Exec
            // codes 2 and 3 are passed back unchanged. Every other path returns 0, including paths
            // that write an NG text to O:result, so callers must inspect O:result to detect a bad
            // attribute.
            int rc;
            String fn = "[command_call]";
            String u;
            TripleStr tStr = null;
            if (lin != null) {
                // When useLatter finds no ':', the line is not treated as a call command.
                if (!lin.useLatter(':')) {
                    return 2; // Not call command ?
                }
                tStr = lin.get_elementValue_bsEsc(true);
            }
            if (tStr == null) {
                this.uLogError(fn + " lin empty");
                return 2;
            }
            object hkey = null;
            varType t = varType.error;
            u = tStr.get2ndString_igC("O:result");
            // If O:result is absent, hkey stays null and every later setValue_fromString(…, hkey,
            // t) returns false without storing anything.
            if (u != null) hkey = this.get_varHashkey(u, out t); // ignoreCase

            String macro = null;
            u = tStr.get2ndString_igC("macro");
            if(!this.getStringValue(u, ref macro)){
                macro = null;
            }
            // The macro attribute is tried first, evaluated through getStringValue so that it may
            // name a variable. If that file does not exist, the path from
            // get_filenameFullpath(tStr) is tried. Only when both are missing is NG reported.
            if (!KjFile.Exists(macro)) {
                macro = this.get_filenameFullpath(tStr); //ignoreCase
                if (!KjFile.Exists(macro)) {
                    // lin cannot be null here, because tStr is non-null only when lin was parsed.
                    u = "NG:? 'macro', " + lin.String;
                    this.uLogError(fn + u);
                    this.setValue_fromString(u, hkey, t);
                    return 0;
                }
            }

            String outFi = null;
            u = tStr.get2ndString_igC("output.file");
            if (!this.getStringValue(u, ref outFi)) {
                outFi = null; // no t_file
            }
            String outEnc = null;
            u = tStr.get2ndString_igC("output.enc");
            if (!this.getStringValue(u, ref outEnc)) {
                outEnc = null;
            }
            // The writeEnc flag becomes the append argument of writeText_openAfresh when the
            // output file is written.
            bool append = false;
            if (this.isFlagged(tStr, "writeEnc")) {
                append = true;
            }
           
            String skipTo = tStr.get2ndString_igC("skipTo");
            skipTo = this.conv_typedString(skipTo);
            // An empty skipTo is passed to read_filterFile as null rather than "".
            if (skipTo.Length < 1) skipTo = null;

            varType vType;
            varKind pxKind;
            // The input prefix comes from paramIndex or, failing that, index. vType and pxKind
            // describe how each element is stored and how its key is formed. When neither
            // attribute is given, the prefix is 0L with STR kind.
            object px = this.get_varPrefix_and_targetType(
                  tStr, "paramIndex",out vType, out pxKind);
            
            if (px == null)
            {
                px = this.get_varPrefix_and_targetType(
                      tStr, "index", out vType, out pxKind);
                if (px == null)
                {
                    px = 0L;
                    vType = varType.bit_isString;
                    pxKind = varKind.STR;
                }
            }

            long pxLength = 0;
            u = tStr.get2ndString_igC("paramLength");
            // A missing paramLength leaves pxLength at 0, so the called macro gets an empty input
            // list. A value that is not numeric stops the command with NG and return 0.
            if (u != null && !this.conv_typedInteger(u, out pxLength)) {
                // not number
                u = "NG:? 'paramLength', " + lin.String;
                this.uLogError(fn + u);
                this.setValue_fromString(u, hkey, t);
                return 0;
            }

            varType vType2;
            varKind pxKind2;
            // px2 is null when outIndex is absent. Output lines are then only counted and,
            // optionally, written to a file.
            object px2 = this.get_varPrefix_and_targetType(
                  tStr, "outIndex", out vType2, out pxKind2); //ignoreCase

            StringUtil input = new StringUtil();
            // Collects pxLength values as strings. For example, paramIndex with prefix "p" of STR
            // kind and paramLength=3 reads "p.0", "p.1" and "p.2". Missing elements are added as
            // "".
            for (int i = 0; i < pxLength; i++)
            {
                u = this.getStoredValue_asString(vType, pxKind, px, i);
                input.add(u);
            }
            // A fresh interpreter runs each call and shares this instance's work directory, log
            // and mDLG_pIn. read_filterFile must run before prepare, and prepare must succeed
            // before exec.
            KjMacro interpreter = new KjMacro(this._workDir, this._log, this.mDLG_pIn);
            interpreter.read_filterFile(macro, skipTo);
            if (!interpreter.prepare()) {
                this.uLogError(fn + " Macro call error: " + macro);
                return 2;
            }
            StringUtil output;
            // _execId is passed to the nested run. Codes 2 and 3 abort without setting O:result;
            // any other code continues to output handling.
            rc = interpreter.exec(_execId, input, out output);
            if (rc == 2 || rc == 3) {
                this.uLogError(fn + " Macro exec error (code=" + rc + ") : " + macro);
                return rc;
            }
            if (output != null && output.Length > 0)
            {
                // O:outLength is stored only when the line names a variable for it; otherwise the
                // setter returns false.
                this.setValue_fromLong(tStr, "O:outLength", output.Length);
                if (px2 != null)
                {
                    long pxLength2 = 0L; //ignored?
                    for (int i = 0; i < output.Length; i++)
                    {
                        // pxLength2 starts at 0 and is passed by reference on each call to
                        // set_prefixedValue, which receives each output line in order.
                        this.set_prefixedValue(pxKind2, px2, ref pxLength2
                            , null, null //ignored
                            , vType2, output[i]);
                    }
                }
                if (KjString.notNOZLS(outFi))
                {
                    // The file is written only when the called macro produced at least one line.
                    // Each line goes through writeText_one, with a null line written as "". An
                    // open failure is logged but does not change the OK result set below.
                    KjLog log = new KjLog(outFi,true);
                    if (!log.writeText_openAfresh(outEnc, append))
                    {
                        this.uLogError(fn + " open error, " + outFi);
                    }
                    else
                    {
                        for (int i = 0; i < output.Length; i++)
                        {
                            u = output[i];
                            if (u == null) u = "";
                            log.writeText_one(u);
                        }
                        log.Close();
                    }
                }
            }
            else
            {
                // With no output, O:outLength is set to 0 and neither outIndex variables nor the
                // output file are touched.
                setValue_fromLong(tStr, "O:outLength", 0L);
            }

            // Reached whether or not output existed, and even after an output-file open error.
            setValue_fromString(KjString.OK_PREFIX, hkey, t);
            return 0;
        }
        //
        /// <summary>
        ///  "sleep: &lt;milliSec&gt; "
        /// </summary>
        private bool command_sleep(KjString lin)
        {
            // Returns false when the line has no ':' or its value is not an integer. A zero or
            // negative value returns true without sleeping.
            if (lin == null) return false;
            if (!lin.useLatter(':')) return false; // Not call command ?

            // The remainder after ':' is trimmed with KjString.SpChars so that conv_typedInteger
            // sees only the value.
            lin.Trim(null, KjString.SpChars);
            long c = 0;
            if (!conv_typedInteger(lin.String, out c)) {
                return false;
            }
            if (c > 0)
            {
                Thread.Sleep((int)c);
            }
            return true;
        }
        // Get and kill or close The process
        /// <summary>
        ///  "checkProcess: &lt;keyValue&gt;,...&lt;items&gt;...
        /// </summary>
        private bool command_checkProcess(KjString lin, bool kill_or_close)
        {
            // kill_or_close=false only reports matching processes. When true, each match is
            // killed, or asked to close its main window when closeMode is set. A pid lookup and a
            // name lookup may both run, and their matches are counted together in c. Each match
            // adds a line "OK: Id=<id>" or "NG: Id=<id>, <exception>". The method returns false
            // only when the line cannot be parsed.
            String fn = "[command_checkProcess]";
            this.uLog(fn + " Enter,  kill_or_close=" + kill_or_close);
            String u;
            int c = 0;
            StringBuilder sb = new StringBuilder();
            TripleStr tStr = null;
            if (lin != null) {
                if (!lin.useLatter(':')) {
                    return false; // Not call command ?
                }
                tStr = lin.get_elementValue_bsEsc(true);
            }
            if (tStr == null) {
                this.uLogError(fn + " lin empty");
                return false;
            }
            object hkey = null;
            varType t = varType.error;
            u = tStr.get2ndString_igC("O:result");
            if(u != null) hkey = this.get_varHashkey(u, out t); //ignoreCase
            object hkeyCount = null;
            varType tCount = varType.error;
            u = tStr.get2ndString_igC("O:count");
            if (u != null) hkeyCount = this.get_varHashkey(u, out tCount); //ignoreCase

            // closeMode defaults to false, so matching processes are killed unless the line
            // enables it.
            bool closeMode = this.readAsBool(tStr, "closeMode", false); //ignoreCase

            // -1 is the "no pid given" sentinel and skips the pid lookup.
            long pid = this.getLongValue(tStr, "pid", -1L);
            //
            for ( ; pid != -1L; )
            {
                System.Diagnostics.Process process = null;
                try {
                    process = System.Diagnostics.Process.GetProcessById((int)pid);
                }catch { }
                if (process == null) break;
                try {
                    if (kill_or_close)
                    {
                        if (closeMode) process.CloseMainWindow();
                        else process.Kill();
                    }
                    // Lines after the first are separated by CrLf, so the joined list has no
                    // leading break.
                    if(c>0){ sb.Append(KjString.CrLf); }
                    sb.Append("OK: Id=" + pid);
                }catch(Exception ex) {
                    eLog(fn,ex);
                    // The exception text is flattened to one line, so a multi-line stack trace
                    // stays inside a single NG entry. "\r\n" is replaced first so that it becomes
                    // one [CrLf] marker rather than [Cr][Lf].
                    u = ex.ToString().Replace("\r\n","[CrLf]");
                    u = u.Replace("\n", "[Lf]");
                    u = u.Replace("\r", "[Cr]");
                    if (c > 0) { sb.Append("\r\n"); }
                    sb.Append("NG: Id=" + pid + ", "+u);
                }
                // Failed kills are counted too, so c is the number of processes found, not the
                // number stopped.
                c++;
                try { process.Dispose(); } catch { }
                break;
            }
            //
            //
            String name = this.getStrValue(tStr, "name");
            // The name lookup is also a single pass. A null or empty name skips it, and no matches
            // or a lookup exception ends it with no entries.
            for ( ; KjString.notNOZLS(name); )
            {
                System.Diagnostics.Process[] processes = null;
                try {
                    processes = System.Diagnostics.Process.GetProcessesByName(name);
                }catch { }
                if (processes == null || processes.Length < 1) break;
                foreach (System.Diagnostics.Process p in processes) {
                    // If reading p.Id throws, the NG entry reports Id=-1.
                    int id = -1;
                    try {
                        id = p.Id;
                        if (kill_or_close)
                        {
                            if (closeMode) p.CloseMainWindow();
                            else p.Kill();
                        }
                        if (c > 0) { sb.Append("\r\n"); }
                        sb.Append("OK: Id=" + id);
                    }
                    catch (Exception ex) {
                        eLog(fn, ex);
                        u = ex.ToString().Replace("\r\n", "[CrLf]");
                        u = u.Replace("\n", "[Lf]");
                        u = u.Replace("\r", "[Cr]");
                        if (c > 0) { sb.Append("\r\n"); }
                        sb.Append("NG: Id=" + id + ", " + u);
                    }
                    c++;
                    try { p.Dispose(); } catch { }
                }
                break;
            }
            //
            this.setValue_fromLong(c, hkeyCount, tCount);
            u = "OK: Found " + c + " processes.\r\n" + sb.ToString();
            this.setValue_fromString(u, hkey, t);
            this.uLog(fn + " End. " + u);
            return true;
        }
        //
        /// <summary>
        /// Set a typed value by str (ignoreCase for name)
        /// str can be int, bin, str.
        /// </summary>
        public bool setValue_fromString(String str, object key, varType typ)
        {
            // A null key means there is no target, so the method returns false. A null str is
            // stored as "".
            if (key == null) return false;
            if (str == null) str = "";
            if (typ == varType.bit_isString)
            {
                this.setString_str(key, str);
                return true;
            }
            else if (typ == varType.strLocal)
            {
                this.setString_strl(key, str);
                return true;
            }
            else if (typ == varType.inputParam)
            {
                // For input parameters the key must be a boxed long that indexes _input. A
                // different box type or an index the list rejects gives false.
                try {
                    long lnum = (long)key;
                    int idx = (int)lnum;
                    this._input[idx] = str;
                    return true;
                }catch { }
                return false;
            }

            else if (typ == varType.bit_isLong || typ == varType.intLocal)
            {
                long lnum = 0L;
                // Both long stores require str to parse through convToInteger64. If it does not,
                // the method returns false and the old value is kept.
                if (!KjString.convToInteger64(str, ref lnum))
                {
                    return false;
                }
                if (typ == varType.bit_isLong)
                {
                    this.setLong_int(key, lnum);
                    return true;
                }
                else if (typ == varType.intLocal)
                {
                    this.setLong_intl(key, lnum);
                    return true;
                }
            }
            else if (typ == varType.bit_isBinary || typ == varType.binLocal)
            {
                // Binary stores receive the string encoded as UTF-8 bytes; enc is passed by
                // reference to Uni2Other.
                String enc = "UTF-8";
                Byte[] bary = ByteConv.Uni2Other(str, ref enc);
                if (bary == null) return false;
                return this.setValue_fromBinary(typ, key, bary);
            }
            // Any other varType, including error, stores nothing.
            return false;
        }
        /// <summary>
        /// Resolves the variable named by attribute O_attrib, then stores strv in it. A missing
        /// attribute, an unresolved key and any exception all give false.
        /// </summary>
        public bool setValue_fromString(TripleStr tStr, String O_attrib, String strv)
        {
            try {
                varType vType;
                String strO = tStr.get2ndString_igC(O_attrib);
                object key = this.get_varHashkey(strO, out vType);
                if (key == null) return false;
                return this.setValue_fromString(strv, key, vType);
            }catch { }
            return false;
        }

        /// <summary>
        /// Set long value fo stored typ.
        /// </summary>
        public bool setValue_fromLong(long longv, object key, varType typ)
        {
            // Long stores take the number directly. String, local string and input-parameter
            // stores take its decimal text. Every other type falls through to setValue_fromBinary
            // with the 8 bytes of the number.
            if (key == null) return false;
            if (typ == varType.bit_isLong)
            {
                this.setLong_int(key, longv);
                return true;
            }
            else if (typ == varType.intLocal)
            {
                this.setLong_intl(key, longv);
                return true;
            }
            String numstr = longv.ToString();
            if (typ == varType.bit_isString)
            {
                this.setString_str(key, numstr);
                return true;
            }
            else if (typ == varType.strLocal)
            {
                this.setString_strl(key, numstr);
                return true;
            }
            else if (typ == varType.inputParam)
            {
                try {
                    long lnum = (long)key;
                    int idx = (int)lnum;
                    this._input[idx] = numstr;
                    return true;
                }
                catch { }
                return false;
            }
            // BitConverter uses the machine's byte order, so on a little-endian host the value 1
            // is stored as 01 00 00 00 00 00 00 00.
            Byte[] bary = null;
            try {
                bary = BitConverter.GetBytes(longv);
            }catch { }
            if (bary == null) {
                return false;
            }
            return this.setValue_fromBinary(typ, key, bary);
        }
        public bool setValue_fromLong(TripleStr tStr, String O_attrib, long longv)
        {
            try {
                varType vType;
                String strO = tStr.get2ndString_igC(O_attrib);
                object key = this.get_varHashkey(strO, out vType);
                if (key == null) return false;
                return this.setValue_fromLong(longv, key, vType);
            }catch { }
            return false;
        }

        /// <summary>
        /// Evaluate a 8Bytes Integer which is an O:XX value.
        /// </summary>
        public bool getLongValue(String src_str, ref long val)
        {
            // The value is evaluated through command_set_var and then converted by kind. LONG is
            // used as is, STR must parse as a 64-bit integer, and BIN takes its first 8 bytes. An
            // empty source, error kind and failed conversions give false.
            if (KjString.isNOZLS(src_str)) return false;
            long lnumV;
            String str;
            Byte[] bary;
            varKind vKind = this.command_set_var(src_str, out lnumV
                , out str, out bary);
            if (vKind == varKind.LONG) {
                val = lnumV;
                return true;
            }
            else if (vKind == varKind.STR)
            {
                if (KjString.convToInteger64(str, ref val)) return true;
                return false;
            }
            else if (vKind == varKind.BIN)
            {
                try
                {
                    // ToInt64 throws when fewer than 8 bytes are present; that is reported as
                    // false.
                    val = BitConverter.ToInt64(bary, 0);
                    return true;
                }catch { }
                return false;
            }
            return false;
        }
        /// <summary>
        /// Returns def when the attribute is absent, cannot be evaluated or cannot be converted to
        /// a long.
        /// </summary>
        public long getLongValue(TripleStr tStr, String attrib, long def)
        {
            try {
                String src_str = tStr.get2ndString_igC(attrib);
                long val = def;
                if (!this.getLongValue(src_str, ref val)) {
                    return def;
                }
                return val;
            }catch { }
            return def;
        }
        /// <summary>
        /// Returns null when the attribute is absent or not evaluable, so callers null-check
        /// instead of testing for "".
        /// </summary>
        public String getStrValue(TripleStr tStr, String attrib)
        {
            try {
                String src_str = tStr.get2ndString_igC(attrib);
                String val = null;
                if (!this.getStringValue(src_str, ref val)) {
                    return null;
                }
                return val;
            }catch { }
            return null;
        }
        /// <summary>
        /// Converts any evaluated kind to bytes. BIN is returned as evaluated, LONG becomes 8 bytes
        /// in machine byte order, and STR becomes its UTF-8 bytes. Only an empty source, error kind
        /// or an exception gives false.
        /// </summary>
        public bool getBytearrayValue(String src_str, ref Byte[] val)
        {
            try {
                if (KjString.isNOZLS(src_str)) return false;
                long lnumV;
                String str;
                Byte[] bary;
                varKind vKind = this.command_set_var(src_str, out lnumV
                    , out str, out bary);
                if (vKind == varKind.BIN) {
                    val = bary;
                    return true;
                }
                else if (vKind == varKind.LONG)
                {
                    val = BitConverter.GetBytes(lnumV);
                    return true;
                }
                else if (vKind == varKind.STR)
                {
                    val = Encoding.UTF8.GetBytes(str);
                    return true;
                }
            }catch { }
            return false;
        }
        public Byte[] getBytearrayValue(TripleStr tStr, String attrib)
        {
            try {
                String src_str = tStr.get2ndString_igC(attrib);
                Byte[] val = null;
                if (!this.getBytearrayValue(src_str, ref val)) {
                    return null;
                }
                return val;
            }catch { }
            return null;
        }

        /// <summary>
        /// The attribute value is evaluated first and may therefore come from a variable. It is
        /// then matched by case-insensitive prefix, so "integer" and "Int64" give LONG, "binary"
        /// gives BIN and "string" gives STR. Any other text gives def.
        /// </summary>
        public varKind get_varKind(
             TripleStr tStr, String attrib, varKind def)
        {
            try {
                String str = this.getStrValue(tStr, attrib);
                if (str == null) return def;
                if (str.StartsWith("int", StringComparison.OrdinalIgnoreCase)) //ignoreCase
                    return varKind.LONG;
                if (str.StartsWith("bin", StringComparison.OrdinalIgnoreCase))
                    return varKind.BIN;
                if (str.StartsWith("str", StringComparison.OrdinalIgnoreCase))
                    return varKind.STR;
            }catch { }
            return def;
        }
        /// <summary>
        /// Evaluate a string which is an O:XX value.
        /// </summary>
        public bool getStringValue(String src_str, ref String val)
        {
            // val is the out argument of command_set_var, so it is overwritten even when this
            // method returns false. That is why callers reset their variable to null on failure.
            // LONG becomes decimal text, and BIN is decoded as UTF-8 with a null result turned
            // into "".
            if (KjString.isNOZLS(src_str)) return false;
            long lnumV;
            Byte[] bary;
            varKind vKind = this.command_set_var(src_str, out lnumV
                , out val, out bary);
            if (vKind == varKind.LONG) {
                val = lnumV.ToString();
                return true;
            }
            else if (vKind == varKind.STR)
            {
                return true;
            }
            else if (vKind == varKind.BIN)
            {
                val = ByteConv.other2Uni("UTF-8", bary);
                if(val == null) val = "";
                return true;
            }
            return false;
        }
        //
        /// <summary>
        /// winRegistrySet: key=[LocalMachine|CurrentUser|CurrentConfig|ClassesRoot|DynData
        /// |PerformanceData], subkey=&lt;str&gt;, name=&lt;str&gt;, value=&lt;str:val|int:val|bin:val&gt;, kind=[QWord|DWord|String|Binary|ExpandString]
        /// O:result=(OK|NG)...
        /// </summary>
        private bool command_winRegistrySet(KjString lin)
        {
            // key and subkey are required; if either is missing the method returns false and
            // leaves O:result untouched. A missing name becomes "", which addresses the key's
            // default value. Once the subkey is opened or created, errors are reported through
            // O:result and the method still returns true.
            String fn = "[command_winRegistrySet]";
            String u;
            Microsoft.Win32.RegistryKey regkey = null;
            TripleStr tStr = null;
            if (lin != null) {
                if (lin.useLatter(':')) {
                    tStr = lin.get_elementValue_bsEsc(true);
                }
            }
            if (tStr == null) {
                this.uLogError(fn + " lin empty");
                return false; // no , or :
            }
            object hkey = null;
            varType t = varType.error;
            u = tStr.get2ndString_igC("O:result");
            if(u != null) hkey = this.get_varHashkey(u, out t); //ignoreCase
            
            String key = tStr.get2ndString_igC("key");
            key = this.conv_typedString(key);
            if (KjString.isNOZLS(key)) {
                u = fn + " \"key\" NotFound, " + lin.String;
                this.uLogError(u);
                return false;
            }
            String subKey = tStr.get2ndString_igC("subkey");
            subKey = this.conv_typedString(subKey);
            if (KjString.isNOZLS(subKey)) {
                this.uLogError(fn + " \"subkey\" NotFound");
                return false;
            }
            String name = this.getStrValue(tStr, "name");
            if (name == null) name = "";
            this.uLog(fn + " name=" + name);
            Microsoft.Win32.RegistryValueKind kind
                = Microsoft.Win32.RegistryValueKind.Unknown;
            u = this.getStrValue(tStr, "kind");
            // Unrecognised kind text leaves the kind as Unknown. The kind is then inferred below
            // from the evaluated value.
            if (KjString.notNOZLS(u)) {
                StringComparison sCmp = StringComparison.OrdinalIgnoreCase; //ignoreCase
                if (u.Equals("DWord", sCmp)){
                    kind = Microsoft.Win32.RegistryValueKind.DWord;
                }
                else if (u.Equals("Binary", sCmp))
                {
                    kind = Microsoft.Win32.RegistryValueKind.Binary;
                }
                else if (u.Equals("String", sCmp))
                {
                    kind = Microsoft.Win32.RegistryValueKind.String;
                }
                else if (u.Equals("QWord", sCmp))
                {
                    kind = Microsoft.Win32.RegistryValueKind.QWord;
                }
                else if (u.Equals("ExpandString", sCmp))
                {
                    kind = Microsoft.Win32.RegistryValueKind.ExpandString;
                }
            }
            String valxStr = tStr.get2ndString_igC("value");
            long lnumV;
            String str;
            Byte[] bary;
            // A missing value attribute, or one that cannot be evaluated, comes back as error kind
            // and stops the command.
            varKind vxKind = this.command_set_var(valxStr, out lnumV
                , out str, out bary);
            if (vxKind == varKind.error) {
                u = fn + " \"value\" NotFound, " + lin.String;
                this.uLogError(u);
                return false;
            }
            // Inference: an integer value is written as DWord, a string as String and bytes as
            // Binary. For example, value=int:5 with no kind gives a DWord of 5.
            if (kind == Microsoft.Win32.RegistryValueKind.Unknown) {
                if (vxKind == varKind.LONG) {
                    kind = Microsoft.Win32.RegistryValueKind.DWord;
                }
                if (vxKind == varKind.STR) {
                    kind = Microsoft.Win32.RegistryValueKind.String;
                }
                if (vxKind == varKind.BIN) {
                    kind = Microsoft.Win32.RegistryValueKind.Binary;
                }
            }
            //
            regkey = this.get_winRegkey(key, subKey
                , winRegSubkeyMode.Create, out u);
            if (regkey == null) {
                this.setValue_fromString(u, hkey, t);
                return true; // error info is in result.
            }
            try {
                if (this.UserDebug) {
                    this.uLog(fn + " valxType=" + vxKind + " name=" + name +
                        " kind=" + kind);
                }
                //
                if (vxKind == varKind.LONG) {
                    // Only QWord receives the full 64-bit value. For every other kind the number
                    // is cast to int, which in the default unchecked context keeps the low 32
                    // bits, so 4294967297 is written as 1.
                    if (kind == Microsoft.Win32.RegistryValueKind.QWord) {
                        regkey.SetValue(name, lnumV, kind);
                    }
                    else {
                        regkey.SetValue(name, (int)lnumV, kind);
                    }
                }
                else if (vxKind == varKind.STR)
                {
                    regkey.SetValue(name, str, kind);
                }
                else if (vxKind == varKind.BIN)
                {
                    regkey.SetValue(name, bary, kind);
                }
                else {
                    try { regkey.Close(); } catch { }
                    this.uLogError(fn + " ? value"); return false;
                }
            }catch(Exception ex) {
                // The key is closed on every exit path, including failure, and the NG text
                // includes the exception.
                try { regkey.Close(); } catch { }
                u = "NG:"+fn + " regkey.SetValue() error, " + lin.String + ", " + ex.ToString();
                this.uLogError(u);
                this.setValue_fromString(u, hkey, t);
                return true;
            }
            try { regkey.Close(); } catch { }
            this.setValue_fromString("OK:", hkey, t);
            return true;
        }
        private Microsoft.Win32.RegistryKey get_winRegkey(String key,
            String subkey, winRegSubkeyMode mode, out String errorInfo)
        {
            // Maps the root name by case-insensitive prefix ("LocalM", "CurrentU", "CurrentC",
            // "Clas", "DynD", "Perf") to the matching Registry root. Create mode calls
            // CreateSubKey. Read mode opens the subkey read-only, and Delete mode opens it
            // writable. The caller owns the returned key and must close it.
            String fn = null;
            Microsoft.Win32.RegistryKey regkey = null;
            errorInfo = null;
            try {
                // fn is built only in debug mode; otherwise the "NG:" texts below contain no
                // function name.
                if (this.UserDebug) {
                    fn = "[get_winRegkey][" + key + "][" + subkey + "]";
                    this.uLog(fn + KjString.str_Enter);
                }
                if (key.StartsWith("LocalM", StringComparison.OrdinalIgnoreCase)) //ignoreCase
                {
                    if (mode == winRegSubkeyMode.Create) {
                        regkey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(subkey);
                    }
                    else if (mode == winRegSubkeyMode.Read) {
                        regkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subkey, false);
                    }
                    else if (mode == winRegSubkeyMode.Delete) {
                        regkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(subkey, true);
                    }
                }
                else if (key.StartsWith("CurrentU", StringComparison.OrdinalIgnoreCase)) //ignoreCase
                {
                    if (mode == winRegSubkeyMode.Create) {
                        regkey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(subkey);
                    }
                    else if (mode == winRegSubkeyMode.Read) {
                        regkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subkey, false);
                    }
                    else if (mode == winRegSubkeyMode.Delete) {
                        regkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(subkey, true);
                    }
                }
                else if (key.StartsWith("CurrentC", StringComparison.OrdinalIgnoreCase)) //ignoreCase
                {
                    if (mode == winRegSubkeyMode.Create) {
                        regkey = Microsoft.Win32.Registry.CurrentConfig.CreateSubKey(subkey);
                    }
                    else if (mode == winRegSubkeyMode.Read) {
                        regkey = Microsoft.Win32.Registry.CurrentConfig.OpenSubKey(subkey, false);
                    }
                    else if (mode == winRegSubkeyMode.Delete) {
                        regkey = Microsoft.Win32.Registry.CurrentConfig.OpenSubKey(subkey, true);
                    }
                }
                else if (key.StartsWith("Clas", StringComparison.OrdinalIgnoreCase)) //ignoreCase
                {
                    if (mode == winRegSubkeyMode.Create) {
                        regkey = Microsoft.Win32.Registry.ClassesRoot.CreateSubKey(subkey);
                    }
                    else if (mode == winRegSubkeyMode.Read) {
                        regkey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(subkey, false);
                    }
                    else if (mode == winRegSubkeyMode.Delete) {
                        regkey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(subkey, true);
                    }
                }
                else if (key.StartsWith("DynD", StringComparison.OrdinalIgnoreCase)) //ignoreCase
                {
                    if (mode == winRegSubkeyMode.Create) {
                        regkey = Microsoft.Win32.Registry.DynData.CreateSubKey(subkey);
                    }
                    else if (mode == winRegSubkeyMode.Read) {
                        regkey = Microsoft.Win32.Registry.DynData.OpenSubKey(subkey, false);
                    }
                    else if (mode == winRegSubkeyMode.Delete) {
                        regkey = Microsoft.Win32.Registry.DynData.OpenSubKey(subkey, true);
                    }
                }
                else if (key.StartsWith("Perf", StringComparison.OrdinalIgnoreCase)) //ignoreCase
                {
                    if (mode == winRegSubkeyMode.Create) {
                        regkey = Microsoft.Win32.Registry.PerformanceData.CreateSubKey(subkey);
                    }
                    else if (mode == winRegSubkeyMode.Read) {
                        regkey = Microsoft.Win32.Registry.PerformanceData.OpenSubKey(subkey, false);
                    }
                    else if (mode == winRegSubkeyMode.Delete) {
                        regkey = Microsoft.Win32.Registry.PerformanceData.OpenSubKey(subkey, true);
                    }
                }
                // An unmatched root name, or a subkey that OpenSubKey cannot find, leaves regkey
                // null and is reported as "SubKey Error".
                if (regkey == null) {
                    errorInfo = "NG:" + fn + " SubKey Error";
                    this.uLogError(errorInfo);
                    return null;
                }
                if (this.UserDebug) {
                    this.uLog(fn + KjString.str_End);
                }
                return regkey;
            }
            catch(Exception ex) {
                // Exceptions such as access errors are returned as NG text instead of being
                // thrown.
                errorInfo = "NG:" + fn + ex.ToString();
                this.uLogError(errorInfo);
            }
            return null;
        }
        /// <summary>
        /// winRegistryRead: key=[LocalMachine|CurrentUser|CurrentConfig|ClassesRoot|DynData
        /// |PerformanceData], subkey=&lt;str&gt;, name=&lt;str&gt;, kind=[QWord|DWord|String|Binary|ExpandString],
        /// GetSubKeyNames, O:value=&lt;var&gt;, O:count=&lt;var&gt;, index=&lt;index&gt;, O:result=(OK|NG)...
        /// </summary>
        private bool command_winRegistryRead(KjString lin)
        {
            // Opens the subkey read-only and does one of two things. With the GetSubKeyNames flag
            // it lists child key names. Otherwise it reads the value called name into the O:value
            // variable, converting by that variable's type. Missing key or subkey returns false;
            // all later outcomes are reported through O:result and return true.
            String fn = "[command_winRegistryRead]";
            String u;
            Microsoft.Win32.RegistryKey regkey = null;
            TripleStr tStr = null;
            if (lin != null) {
                if (lin.useLatter(':')) {
                    tStr = lin.get_elementValue_bsEsc(true);
                }
            }
            if (tStr == null) {
                this.uLogError(fn + " lin empty");
                return false; // no , or :
            }
            object hkey = null;
            varType t = varType.error;
            u = tStr.get2ndString_igC("O:result");
            if (u != null) hkey = this.get_varHashkey(u, out t); //ignoreCase
            object hkey_v = null;
            varType t_v = varType.error;
            u = tStr.get2ndString_igC("O:value");
            if (u != null) hkey_v = this.get_varHashkey(u, out t_v); //ignoreCase
            
            String key = tStr.get2ndString_igC("key");
            key = this.conv_typedString(key);
            if (KjString.isNOZLS(key)) {
                u = fn + " \"key\" NotFound, " + lin.String;
                this.uLogError(u);
                return false;
            }
            String subKey = tStr.get2ndString_igC("subkey");
            subKey = this.conv_typedString(subKey);
            if (KjString.isNOZLS(subKey)) {
                this.uLogError(fn + " \"subkey\" NotFound");
                return false;
            }
            String name = this.getStrValue(tStr, "name");
            if (name == null) name = "";
            String kind = tStr.get2ndString_igC("kind");
            kind = this.conv_typedString(kind);
            regkey = this.get_winRegkey(key, subKey, winRegSubkeyMode.Read, out u);
            if (regkey == null) {
                this.setValue_fromString(u, hkey, t);
                return true; // error info is in result.
            }
            //
            if (this.isFlagged(tStr, "GetSubKeyNames")) {
                string[] strList = null;
                try {
                    strList = regkey.GetSubKeyNames();
                }catch { }
                //
                u = tStr.get2ndString_igC("O:count");
                // This loop runs at most once and works as an if that can stop early when O:count
                // does not resolve to a variable.
                while(KjString.notNOZLS(u))
                {
                    varType vTyp;
                    Object o_count = this.get_varHashkey(u, out vTyp);
                    if (o_count == null) break;
                    long c = 0L;
                    if (strList != null) c = strList.Length;
                    this.setValue_fromLong(c, o_count, vTyp);
                    break;
                }

                try { regkey.Close(); } catch { }
                this.set_strArray(tStr, "index", strList);
                this.setValue_fromString(KjString.OK_PREFIX, hkey, t);
                return true;
            }
            try {
                // A missing value comes back as null and is reported as NG instead of storing
                // anything.
                object o = regkey.GetValue(name, null);
                if (o == null) {
                    u = "NG:" + fn + " No Value for " + name +", " + lin.String;
                    this.uLogError(u);
                    this.setValue_fromString(u, hkey, t);
                    return true;
                }
                // The conversion follows the target variable's type, not the registry type. A long
                // target unboxes as long only when kind is QWord and as int otherwise. A mismatch,
                // such as a string value read into a long variable, throws and is reported as NG.
                if (t_v == varType.bit_isLong || t_v == varType.intLocal) {
                    if (kind.Equals("QWord", StringComparison.OrdinalIgnoreCase)) {
                        long id = (long)o;
                        this.setValue_fromLong(id, hkey_v, t_v);
                    }
                    else {
                        int id = (int)o;
                        this.setValue_fromLong(id, hkey_v, t_v);
                    }
                }
                else if (t_v == varType.bit_isString || t_v == varType.strLocal) {
                    // A non-string registry value read into a string variable is stored as "".
                    u = o as string;
                    if (u == null) u = "";
                    this.setValue_fromString(u, hkey_v, t_v);
                }
                else if (t_v == varType.bit_isBinary || t_v == varType.binLocal) {
                    // A non-byte-array value gives null to setValue_fromBinary. A target of any
                    // other type stores nothing, yet O:result is still OK.
                    Byte[] bary = o as Byte[];
                    this.setValue_fromBinary(t_v, hkey_v, bary);
                }
            }catch(Exception ex) {
                try { regkey.Close(); } catch { }
                u = "NG:" + fn + " regkey.SetValue() error, " + lin.String + ", "+ex.ToString();
                this.uLogError(u);
                this.setValue_fromString(u, hkey, t);
                return true;
            }
            try { regkey.Close(); } catch { }
            this.setValue_fromString(KjString.OK_PREFIX, hkey, t);
            return true;
        }
    }
}
