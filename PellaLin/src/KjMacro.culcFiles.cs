/*
 * Resolves dotted macro keywords into values and runs the macro's arithmetic and file and folder
 * commands. The command_set_* helpers match a keyword such as a directory name, "Bin.0x…" hex
 * text, a time part, or an Env./Const./Login. entry, and return a varKind tag with the value in
 * out or ref parameters. command_culc splits a line at its operator, resolves the left side with
 * get_varHashkey, evaluates the right side through command_set_var, and applies the operation to a
 * stored long. The file and folder commands parse their attributes into a TripleStr and write
 * results back into macro variables. The readAsBool family turns words like On/Off or yes/no, or a
 * variable that evaluates to 0 or 1, into a bool.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Security;
using System.Security.Principal;
using System.Runtime.InteropServices;   // for DllImport
using System.Reflection;                // for MethodInfo

using TorveNix;
using EncDec = TorveNix.EncDec;

namespace PellaLin 
{
    public partial class KjMacro
    {
        /// <summary>
        /// Maps a directory keyword to a path in strv and returns STR, or returns error when
        /// useLatter('.') fails, no keyword matches, or the current directory cannot be read.
        /// </summary>
        private varKind command_set_Dir(string src, out string strv)         // 61110
        {
            strv = null;    // initialize returned value

            TorveNix.KjString kjs = new TorveNix.KjString(src);
                // The prefix tests below run on kjs as useLatter('.') leaves it; if that call
                // returns false, the method stops with error and strv stays null.
                if ((kjs.useLatter('.')) == false) return varKind.error;

            // The order of the tests matters because each one is a case-insensitive prefix test:
            // "ThisMacro" must come before "This", or a ThisMacro keyword would get the assembly
            // directory instead of _macro_dirName.
            if (kjs.StartsWith_igC("MyDoc")   == true) strv = TorveNix.KjDir.myDocDir;       else
            if (kjs.StartsWith_igC("MyPic")   == true) strv = TorveNix.KjDir.myPictures;     else
            if (kjs.StartsWith_igC("Desk")    == true) strv = TorveNix.KjDir.DesktopDirectory;   else
            if (kjs.StartsWith_igC("Work")    == true) strv = _workDir;               else
            if (kjs.StartsWith_igC("ThisMacro")== true) strv = _macro_dirName;   else
            if (kjs.StartsWith_igC("This")    == true) strv = TorveNix.KjDir.AssemblyDir;    else
            if (kjs.StartsWith_igC("App")     == true) strv = TorveNix.KjDir.AppDataDir;      else
            if (kjs.StartsWith_igC("Fav")     == true) strv = TorveNix.KjDir.Favorites;      else
            if (kjs.StartsWith_igC("LocalApp")== true) strv = TorveNix.KjDir.LocalAppDataDir;      else
            if (kjs.StartsWith_igC("Cur")     == true)
            {
                try
                {
                    // GetCurrentDirectory can throw, for example when access is denied; the catch
                    // turns that into error instead of passing the exception to the caller.
                    strv = System.IO.Directory.GetCurrentDirectory();
                }
                catch { return varKind.error; }
            }

            else
            if (kjs.StartsWith_igC("Win")     == true) strv = TorveNix.KjDir.WinDir;             else
            if (kjs.StartsWith_igC("Prog")    == true) strv = TorveNix.KjDir.ProgramFilesDir;    else
            {
                // NOT found the specified variable
                return varKind.error;
            }
            // This is reached only through a branch that assigned strv.
            return varKind.STR;
        }

        /// <summary>
        /// Turns hex text after ".0x" into bytes in binv and returns BIN; any missing marker, null
        /// conversion result or exception gives error, with binv left null or as the converter
        /// returned it.
        /// </summary>
        private varKind command_set_Bin(string src, out byte[] binv)         // 80528
        {
            // ex.) "Bin.0xFF80B0C0"

            binv = null;    // initialize returned value

            try
            {
                TorveNix.KjString kjs = new TorveNix.KjString(src);
                    // Divide_igC finds the ".0x" marker regardless of case; text without it is
                    // rejected before any conversion is tried.
                    if (kjs.Divide_igC(".0x", null)==false) return varKind.error;
                    kjs.useLatter();

                // For the example above, the converter receives what useLatter() keeps after the
                // split, that is, the hex digits that follow the marker.
                binv = TorveNix.KjByte.getBytes_fromHexDumpedString(kjs.String);

                if (binv != null)
                {
                    return varKind.BIN;
                }
            }
            catch { }

            // Reached when the converter returned null or threw, since the catch is empty.
            return varKind.error;
        }

        /// <summary>
        /// Returns the current time, or one part of it, as text in strv and as a number in longv;
        /// longv stays -1 and the result is error when the keyword is unknown or something throws.
        /// </summary>
        private varKind command_set_Time(KjString kjs, out string strv, out long longv) 
        {
            strv = null;    // initialize returned value
            longv = -1;
            try
            {
                if ((kjs.useLatter('.')) == false) return varKind.error;
                // Ticks and Now both read KjTime.Now; Ticks returns the raw number as decimal
                // text, while Now formats the same value through convTicksToString.
                if (kjs.StartsWith_igC("Ticks") == true)
                {
                    longv = KjTime.Now;
                    strv = longv.ToString();
                }
                else
                if (kjs.StartsWith_igC("JavaScriptTime") == true)
                {
                    longv = KjTime.getJavaScriptTime();
                    strv = longv.ToString();
                } 
                else
                if (kjs.StartsWith_igC("UTC") == true)
                {
                    longv = KjTime.UTC();
                    strv = longv.ToString();
                } 
                else
                if (kjs.StartsWith_igC("Now") == true)
                {
                    longv = KjTime.Now;
                    strv = TorveNix.KjTime.convTicksToString(longv, "");
                }
                else
                {   // get decimal(?d), hexa(?h; x), octa(?O) chars
                    // ex.) Time.Now.Min&2d

                    string Letters = null;
                    // An optional "&fmt" suffix is split off first, so the part name is matched
                    // without it; after useFormer, kjs holds the text before '&'.
                    if (kjs.Divide("&", null) == true)
                    {
                        Letters = kjs.DivLatter;
                            kjs.useFormer();
                    }

                    // A null result means the date parts could not be produced, so there is
                    // nothing to index.
                    int[] tms = TorveNix.KjTime.convTicksToYMDHMS(-1);
                    if (tms == null) { return varKind.error; }

                    int tm = -1;
                    // These are separate if statements, not an else chain, so a later match would
                    // override an earlier one; Year and Day need an exact (case-insensitive)
                    // match, while Mon, Hou, Min and Sec are prefixes, so "Month" and "Minute"
                    // also work.
                    if (kjs.Equals_igC("Year")    ==true) { tm = 0; }
                    if (kjs.StartsWith_igC("Mon")   ==true) { tm = 1; } 
                    if (kjs.Equals_igC("Day")     ==true) { tm = 2; }
                    if (kjs.StartsWith_igC("Hou")   ==true) { tm = 3; } 
                    if (kjs.StartsWith_igC("Min")   ==true) { tm = 4; }  
                    if (kjs.StartsWith_igC("Sec")   ==true) { tm = 5; }
                    if (tm >= 0)
                    {
                        // tm indexes the array as year, month, day, hour, minute, second (0 to 5);
                        // an array shorter than six entries throws, and the catch turns that into
                        // error.
                        longv = tms[tm];
                        if (Letters != null)
                        {
                            // Letters is the format string for Int32.ToString: "Hour&D2" at 7
                            // o'clock gives "07", while longv stays 7; an invalid format throws
                            // FormatException and the call returns error.
                            strv = tms[tm].ToString(Letters);
                        }
                        else
                        {
                            strv = tms[tm].ToString();
                        }
                    }
                    else
                    {
                        return varKind.error;
                    }
                }
                return varKind.STR;
            }
            catch { }

            return varKind.error;
        }

        /// <summary>
        /// Resolves Env., Const. and Login. keywords; longv and strv are ref, so a branch sets only
        /// the one it returns and the caller's other value stays as it was.
        /// </summary>
        private varKind command_set_Const(TorveNix.KjString kjs, 
                                            ref long longv, ref string strv) 
        {
            try
            {
                if (kjs.StartsWith_igC("Env.") == true)
                {   const string noEnvName = "";
                    // After the prefix test passes, useLatter('.') has to succeed before the
                    // variable name is read; the returned value is whatever get_ENV yields, using
                    // noEnvName as its fallback argument.
                    if (kjs.useLatter('.') == false) return varKind.error;

                    // "ENV.???BLABLABLA"
                    strv = TorveNix.KjString.get_ENV(kjs.String, noEnvName);
                    return varKind.STR;
                } 
                else
                if (kjs.StartsWith_igC("Const.") == true)
                {
                    if (kjs.useLatter('.') == false) return varKind.error;
                    // "Ver" is a prefix test, so "Ver", "Version" and "VERsion.LONG" all return
                    // MACRO_VERSION as LONG.
                    if (kjs.StartsWith_igC("Ver") == true)
                    {
                        // "CONST.VERsion.LONG"
                        longv = KjMacro.MACRO_VERSION;
                        return varKind.LONG;
                    }
                    else
                    if (kjs.Equals_igC("MacroFilename") == true)
                    {
                        // "CONST.MacroFilename"
                        strv = _macro;
                        return varKind.STR;
                    }
                    else
                    if (kjs.Equals_igC("MacroFilenameDir") == true)
                    {
                        // "CONST.MacroFilenameDir"
                        strv = _macro_dirName;
                        return varKind.STR;
                    }
                    else
                    if (kjs.Equals_igC("MacroFilenameShort") == true)
                    {
                        // "CONST.MacroFilenameShort"
                        strv = _macro_shortName;
                        return varKind.STR;
                    }
                    else
                    if (kjs.StartsWith_igC("OsVersionMajor") == true)
                    {
                        // "CONST.OsVersionMajor"
                        longv = win32ntOsVersionMajor;
                        // Like the Major test above, this is a prefix test, so text after the name
                        // is ignored.
                        return varKind.LONG;
                    }
                    else
                    if (kjs.StartsWith_igC("OsVersionMinor") == true)
                    {
                        // "CONST.OsVersionMinor"
                        longv = win32ntOsVersionMinor;
                        return varKind.LONG;
                    }
                    else
                    if (kjs.Equals_igC("SpCrLf") == true)
                    {
                        // "CONST.SpCrLf"
                        strv = TorveNix.KjString.SpCrLfString;
                        return varKind.STR;
                    }
                    else
                    if (kjs.Equals_igC("FilenameBad") == true)
                    {
                        // "CONST.FilenameBad"
                        strv = TorveNix.KjString.FilenameCharsBad;
                        return varKind.STR;
                    }
                    else
                    if (kjs.Equals_igC("FilenameAlt") == true)
                    {
                        // "CONST.FilenameAlt"
                        strv = TorveNix.KjString.FilenameCharsJpn;
                        return varKind.STR;
                    } 
                    else
                    {
                        return varKind.error;
                    }
                }
                else
                if (kjs.StartsWith_igC("Login.") == true)
                {
                    WindowsPrincipal prin;

                    if (kjs.useLatter('.') == false) return varKind.error;
                    // The principal for the current Windows identity is built before the keyword
                    // is checked, so even an unknown Login keyword does this work before returning
                    // error.
                    prin = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                    if (kjs.Equals_igC("inAdmin") == true)
                    {
                        // The answer is strTrue or strFalse rather than a bool, which
                        // readBoolConvertibleString recognizes, so the result can feed a later
                        // readAsBool.
                        if (prin.IsInRole(WindowsBuiltInRole.Administrator) == true)
                             strv = strTrue;
                        else strv = strFalse;
                        return varKind.STR;
                    }
                    else
                    if (kjs.Equals_igC("inPwUser") == true)
                    {
                        if (prin.IsInRole(WindowsBuiltInRole.PowerUser) == true)
                             strv = strTrue;
                        else strv = strFalse;
                        return varKind.STR;
                    }
                    else
                    if (kjs.Equals_igC("inUser") == true)
                    {
                        if (prin.IsInRole(WindowsBuiltInRole.User) == true)
                             strv = strTrue;
                        else strv = strFalse;
                        return varKind.STR;
                    }
                    else
                    if (kjs.Equals_igC("inGuest") == true)
                    {
                        if (prin.IsInRole(WindowsBuiltInRole.Guest) == true)
                             strv = strTrue;
                        else strv = strFalse;
                        return varKind.STR;
                    }
                    else
                    if (kjs.Equals_igC("UserName") == true)
                    {
                        strv = prin.Identity.Name;
                        return varKind.STR;
                    }
                    else
                    {
                        return varKind.error;
                    }
                }
            }
            catch { }

            // Reached for an unknown top-level prefix or after any exception, which the empty
            // catch swallows.
            return varKind.error;
        }

        /// <summary>
        /// Runs a "culc" line such as "Name+=5" or "Name++": it finds the operator, resolves the
        /// left side to a numeric variable, evaluates the right side to a long, and stores the
        /// result.
        /// </summary>
        private bool command_culc(KjString lin)
        {
            string funcNstep = "[command_culc]";
            // Operator codes: 1 +, 2 -, 3 *, 4 /, 10 %, 7 &, 8 |, 13 ^, 11 <<, 12 >>, 9 plain =; 5
            // (++) and 6 (--) are rewritten to 1 and 2 further down.
            int val = 0;   // X:culc: ++Name/--Name; Name++/Name--

            lin.Divide(":", null);
                lin.useLatter();
            lin.Trim(null, TorveNix.KjString.SpChars);
            funcNstep = funcNstep + "[" + lin.String + "]";
            uLog(funcNstep + TorveNix.KjString.str_Enter);

            SSSutil lrInf = null;
            // Quoted text is swapped for a |QUOT| placeholder so that an operator character inside
            // a string literal is not taken as the operator; lrInf keeps what was swapped, for
            // embracingReplacer_reverse on each side.
            lin.embracingReplacer('"', '"', true, ref lrInf, "|QUOT|");

            // Order is required: every compound operator contains "=", so plain "=" must come
            // last, and "+=" is tried before "++", so "Name+=1" is not read as an increment.
            if (lin.Divide("<<=", null) == true) { val = 11; }  // X:calc:Name=10<<2
            else
            if (lin.Divide(">>=", null) == true) { val = 12; }  // X:calc:Name=16>>2
            else
            if (lin.Divide("+=", null) == true) { val =  1; }
            else
            if (lin.Divide("-=", null) == true) { val =  2; }
            else
            if (lin.Divide("*=", null) == true) { val =  3; }
            else
            if (lin.Divide("/=", null) == true) { val =  4; }
            else
            if (lin.Divide("%=", null) == true) { val = 10; }   // X:calc:Name=17%3
            else
            if (lin.Divide("++", null) == true) { val =  5; }   // X:calc:Name++, ++Name
            else
            if (lin.Divide("--", null) == true) { val =  6; }   // X:calc:Name--, --Name
            else
            if (lin.Divide("&=", null) == true) { val =  7; }   // X:calc:Name=10&5
            else
            if (lin.Divide("|=", null) == true) { val =  8; }   // X:calc:Name=10|5
            else
            if (lin.Divide("^=", null) == true) { val = 13; }   // X:calc:Name=10^5
            else
            if (lin.Divide("=",  null) == true) { val =  9; }
            else
            {   // without "="
                // ERROR
                uLogError(funcNstep + " Operand is NOT found");
                return false;
            }

            // "X:culc:?"
            KjString DEST = new KjString(lin.DivFormer);
            KjString RVAL = new KjString(lin.DivLatter);

            // For "Count++", the right side becomes "1" and the code becomes 1, so the step below
            // computes Count + 1.
            if (val == 5)
            {
                // RVAL is automatically added 
                RVAL.String = "1";
                val = 1;            // X += Rval
            }
            else
            if (val == 6)
            {
                // RVAL is automatically added
                RVAL.String = "1";
                val = 2;            // X -= Rval
            }

            DEST.Trim("", TorveNix.KjString.SpChars);
            DEST.embracingReplacer_reverse(lrInf);
            varType bit_mode;
            object dst =  get_varHashkey(DEST.String, out bit_mode);
            // The target must resolve to a key and must not be a string variable, since only long
            // values are written below.
            if (dst == null || (bit_mode & varType.bit_isString) == varType.bit_isString)
            {
                uLogError(funcNstep + 
                    " Bad index. \"" + DEST.String + "\"");
                return false;
            }

            RVAL.Trim("", TorveNix.KjString.SpChars);
            RVAL.embracingReplacer_reverse(lrInf);
            // A right side that starts with a quote may carry a ".Length" tail, which
            // command_culc_escape_Rvalue rewraps before evaluation.
            if (RVAL.get_Item(0) == '"') 
			{	// R-Value  is Char (2015/ 4/20)
                command_culc_escape_Rvalue(RVAL);
            }

            long longv;
            string strv;
            byte[] binv;
            // The right side can be a literal, a variable or any keyword that command_set_var
            // understands.
            varKind kindv = command_set_var(RVAL.String, 
                                        out longv, out strv, out binv);

            if (kindv == varKind.STR)
            {   // Not convertable
                // 150219
                if (KjString.convToInteger64(strv, ref longv) == false)
                {
                    uLogError(funcNstep + 
                        " R-value(" + RVAL.String + " → " + strv + 
                        ") cannot convert to 'int'");
                    return false;
                }
            }
            else
            if (kindv == varKind.LONG)
            {
                // already a long value
            }
            else
            {   // NG!
                // BIN, error and any other kind cannot take part in arithmetic, so the command
                // fails.
                uLogError(funcNstep + 
                        " culc: R-value(" + RVAL.String + ") is '" +
                                                    kindv + "'");
                return false;
            }

            try
            {

                // Local and non-local variables are kept in different stores, so each has its own
                // getter and setter pair; both branches apply the same operations.
                if ((bit_mode & varType.bit_isLocal) == varType.bit_isLocal)
                {
                    long org = getLong_intl(dst);
                    if (val == 1) {
                        setLong_intl(dst, org + longv);
                    } else
                    if (val == 2) {
                        setLong_intl(dst, org - longv);
                    } else
                    if (val == 3) {
                        setLong_intl(dst, org * longv);
                    } else
                    if (val == 4) {
                        // A divisor of zero for / or % throws DivideByZeroException, which the
                        // catch below logs.
                        setLong_intl(dst, org / longv);
                    } else
                    if (val == 10) {
                        setLong_intl(dst, org % longv);
                    } else 
                    if (val == 7) {
                        setLong_intl(dst, org & longv);	// AND
                    } else 
                    if (val == 8) {
                        setLong_intl(dst, org | longv);	// OR
                    } else 
                    if (val == 9) {
                        setLong_intl(dst, org = longv);
                    } else
                    if (val == 11) {
                        // The count is cast to int, and C# uses only its low six bits for a long
                        // shift, so a count of 65 shifts by 1.
                        setLong_intl(dst, org << (int)longv);             // Left-shift
                    } else 
                    if (val == 12) {
                        setLong_intl(dst, org >> (int)longv);             // Right-shift
                    } else
                    if (val == 13) {
                        setLong_intl(dst, org ^ longv);                  // XOR
                    }
                }
                else
                {
                    // Same operations as the local branch, applied through getLong_int and
                    // setLong_int.
                    long org = getLong_int(dst);
                    if (val == 1 ) {
                        setLong_int(dst, org + longv);
                    } 
                    else 
                    if (val == 2 ) {
                        setLong_int(dst, org - longv);
                    } 
                    else 
                    if (val == 3 ) {
                        setLong_int(dst, org * longv);
                    } 
                    else 
                    if (val == 4 ) { 
                        setLong_int(dst, org / longv);
                    } 
                    else 
                    if (val == 10) { 
                        setLong_int(dst, org % longv);
                    } 
                    else 
                    if (val == 7 ) { 
                        setLong_int(dst, org & longv);	// AND
                    } 
                    else 
                    if (val == 8 ) { 
                        setLong_int(dst, org | longv);	// OR
                    } 
                    else 
                    if (val == 9 ) {
                        setLong_int(dst, org = longv);
                    } 
                    else 
                    if (val == 11) {
                        setLong_int(dst, org << (int)longv);             // Left-shift
                    } 
                    else 
                    if (val == 12) {
                        setLong_int(dst, org >> (int)longv);             // Right-shift
                    }
                    else
                    if (val == 13) {
                        setLong_int(dst, org ^ longv);                  // XOR
                    }
                }
            }
            catch (Exception e)
            {
                uLogError(funcNstep + e.Message);
                // Any exception from the store or the arithmetic is logged, and the method still
                // returns true.
                return true;
            }

            return true;
        }
        /// <summary>
        /// Only acts when the right side ends with ".Length" (any case): it rebuilds the quoted
        /// string with its escapes redone, then puts the quotes and the ".Length" tail back.
        /// </summary>
        private void command_culc_escape_Rvalue(KjString RvalKj) //= (Rval =RvalKj.String)
		{
            if (RvalKj.EndsWith_igC(".Length") == true)
            {   // Cut tail '.Length', if not, Length=0
                // The tail is removed first so that Trim_byPairOnce can find the closing quote at
                // the end of the text.
                RvalKj.trimTail(".Length".Length, "", true);
                // One pair of surrounding quotes is removed, so the escape steps work on the bare
                // string, which is then wrapped again.
                RvalKj.Trim_byPairOnce('"', '"', "");
                RvalKj.escapeOff();
                RvalKj.escapeQuote();
                RvalKj.prepend("\"");
                RvalKj.append("\".Length");
                    // Two slashes at escapeQote()... then, debackslashing() could
                    // pull out one... and JavaScript interpretter will recognize it as "\" 
            }
        }

        /// <summary>
        /// Returns true when getIndex_igC reports key at index 0, or when the key's value reads as
        /// true through readAsBool; a missing key, a value that is not boolean, or an exception all
        /// give false.
        /// </summary>
        public bool isFlagged(TripleStr tStr, string key)
        {
            try
            {
                if (tStr.getIndex_igC(key) == 0) return true;       // k:flag="On"

                if (readAsBool(tStr, key, false) == true)   // k:flag="On"/k:flag="1"
                {
                    return true; 
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Lists the files under dir that match key (default "*.*"), optionally including every
        /// subfolder, filters them by regex, and sends each path to an index, a hash table, an MD5
        /// table and, if asked, deletes it; the number handled goes to O:count.
        /// </summary>
        private bool command_file_list(KjString lin)                        // 90113 60724 140506
        {
            string funcNstep = "[command_file_list]";

            // 取り込み
		    // X:file:list:dir="Work\\aaa", index="0x3F000100", key = "*.html";
            // Default:subDir = "True"

            TripleStr tStr = null;
			if (lin != null && lin.useLatter(':') == true) {
				tStr = lin.get_elementValue_bsEsc(true);
			}
            // Both a null line and a failed useLatter(':') leave tStr null, and the command fails.
            if (tStr == null)
            {
                eLog(funcNstep + " lin empty", null);
                return false;
            }
            string dir = getStrValue(tStr, "dir");
            // A missing folder still returns true, with O:count set to 0, so a macro can test the
            // count instead of failing.
            if (TorveNix.KjDir.Exists(dir, false) == false)
            {
                uLogError(funcNstep + " ? dir=" + dir + " (NotFound Error)");
                setValue_fromLong(tStr, "O:count", 0);
                return true;
            }
            bool subDir = isFlagged(tStr, "subDir");

            string key = getStrValue(tStr, "key");
            if (key == null || key == "") key = "*.*";

            if (_userDebug == true)
            {
                uLog(funcNstep + " dir=\"" + dir + "\", " +
		                            "key=" + key + ", "+
                                    "subDir=" + subDir);
            }

            // StringUtilインスタンス生成
            StringUtil fileList = TorveNix.KjDir.get_fileList(dir, key, -1);

            // This while runs once at most because of the break at its end; it acts as an if that
            // can be left early when the top folder has no subfolder list.
            while (subDir == true)
            { 
                StringUtil dirList = TorveNix.KjDir.get_dirList(dir);
                if (dirList == null) { break; }
                // dirList is a work list: each folder taken off it adds its matching files and
                // puts its own subfolders back on the list, so every nesting level is searched
                // until the list is empty.
                while (dirList.Length > 0)
                {
                    string dirPath = dirList.getTop(true);
                    StringUtil li2 = TorveNix.KjDir.get_fileList(dirPath, key, -1);
                    fileList.moveFrom(li2);

                    StringUtil dl2 = TorveNix.KjDir.get_dirList(dirPath);
                    if (dl2 != null)
                    {
                        dirList.moveFrom(dl2);
                    }
                }
                break;
            }
            varType bit_mode;
            varKind index_mode;
            varKind hash_mode;
            // indexV is null when no "index" attribute resolves; then no index is written.
            object indexV = get_varPrefix_and_targetType(tStr, "index", 
                                    out bit_mode, out index_mode, true);

            object hashTableV = getObjectValue(tStr, "hashTable.Id", out hash_mode);
            // Bit 0x1 applies short names to hash-table keys, 0x2 to index values and 0x4 to
            // MD5-table values; "shortName" sets all three, so "index.shortName=On" alone gives
            // 0x2 and leaves full paths elsewhere.
            int shortNameFlag = 0;
                     if (isFlagged(tStr, "hashTable.shortName"))  { shortNameFlag |= 0x1; }
                     if (isFlagged(tStr, "index.shortName"))      { shortNameFlag |= 0x2; }
                     if (isFlagged(tStr, "md5Hash.shortName"))    { shortNameFlag |= 0x4; }
                     if (isFlagged(tStr, "shortName"))            { shortNameFlag |= 0x7; }

            // hash_mode is reused here, so it holds only the kind reported for md5Hash.Id.
            object md5Hash = getObjectValue(tStr, "md5Hash.Id", out hash_mode);

            // toUpper wins when both flags are set, because toLower is checked only in the else
            // branch.
            int toUpper_Id = 0;
            if (isFlagged(tStr, "toUpper")) {
                toUpper_Id = 1;
            }
            else if (isFlagged(tStr, "toLower")) {
                toUpper_Id = -1;
            }

            bool del = false;
            if (isFlagged(tStr, "delete")) del = true;

            bool rgx_not = false;
            string regexStr = getStrValue(tStr, "regex.match");
            // A regex.match value starting with "rem" (any case) inverts the filter, so matching
            // files are skipped rather than kept.
            if (regexStr != null && regexStr.StartsWith("rem",
                System.StringComparison.OrdinalIgnoreCase)) rgx_not = true;

            // 130324
            System.Text.RegularExpressions.Regex rgx = null;
            System.Text.RegularExpressions.Match mtc = null;
            regexStr = getStrValue(tStr, "regex");
            if (KjString.notNOZLS(regexStr))
            {
                try {
                    // An invalid pattern is logged and leaves rgx null, so the listing then runs
                    // without a filter instead of failing.
                    rgx = new System.Text.RegularExpressions.Regex(regexStr);
                }
                catch (Exception err) { uLogError(funcNstep + err.ToString()); }

                if (rgx != null) 
                    uLog(funcNstep + " Regex=" + regexStr + " rgx_negative=" + rgx_not);
            }

            // Running position for set_prefixedValue, passed by ref so it can change from one file
            // to the next.
            long index = 0;

            int counted = 0;

            // dir is reused to hold each file path; getTop(true) hands over the entries one at a
            // time until it returns null.
            while ((dir = fileList.getTop(true)) != null)
            {
                if (rgx != null)
                {
                    try {
                        // The match runs on the path before the case change below, so the pattern
                        // sees the original case.
                        mtc = rgx.Match(dir);     // 130324 Add
                        if (rgx_not == true)
                        {   // regex.match="rem": exclude the matching files
                            if (mtc.Success == true) continue;
                        }
                        else
                        {
                            if ((mtc.Success == false) == true) continue;
                        }
                    }
                    catch (Exception err) { uLogError(funcNstep + err.ToString()); }
                }

                         if (toUpper_Id == 1 ) dir = dir.ToUpper(System.Globalization.CultureInfo.InvariantCulture);
                    else if (toUpper_Id ==-1 ) dir = dir.ToLower(System.Globalization.CultureInfo.InvariantCulture);

                string pFileNameExt = dir;
                if (shortNameFlag != 0)
                {   //  labal+.+extent
                    // The second and third elements joined with a dot give name.ext; for
                    // "C:\w\a\b.txt" that is "b.txt".
                    string[] trio = TorveNix.KjFile.get_fInfStrings(dir);
                    pFileNameExt = trio[1] + "." + trio[2];
                }
                if (md5Hash != null)
                {
                    string md5String = "X2";
                    // md5String is passed by ref, and the entry is added only if it is not null
                    // after the call, so a file that cannot be hashed is left out of the table.
                    EncDec.get_MD5hash_ofFile(dir, ref md5String);
                    if (md5String != null)
                    {
                        if ((shortNameFlag & 0x4) == 0x4) {
                            hashTable_addValue(md5Hash, md5String, pFileNameExt);
                        } else {
                            hashTable_addValue(md5Hash, md5String, dir);
                        }
                    }
                }
                if (indexV != null)
                {
                    if ((shortNameFlag & 0x2) == 0x2) {
                        // Each file goes to the next position of the index target; the
                        // index.shortName bit chooses between name.ext and the full path.
                        set_prefixedValue(index_mode, indexV, ref index, null, null, bit_mode, pFileNameExt);
                    } else {
                        set_prefixedValue(index_mode, indexV, ref index, null, null, bit_mode, dir);
                    }
                }
                if (hashTableV != null) 
                {
                    if ((shortNameFlag & 0x1) == 0x1) {
                        // Each hash-table entry maps the path, or name.ext, to the file size;
                        // entries that come out the same under short names have the same key.
                        hashTable_addValue(hashTableV, pFileNameExt, TorveNix.KjFile.Size(dir));
                    } else {
                        hashTable_addValue(hashTableV, dir, TorveNix.KjFile.Size(dir));
                    }
                }

                // Deletion comes after all recording, so the tables still list deleted files, and
                // they are counted below.
                if (del == true) TorveNix.KjFile.Delete(dir);

                // Counts only files that passed the regex filter.
                counted++;
            }

            setValue_fromLong(tStr, "O:count", counted);

            return true;
        }

        /// <summary>
        /// Reads src as a boolean: first as a literal word, and if that fails, as a macro value
        /// through command_set_var; rslt changes only on success, and error means the value is not
        /// boolean.
        /// </summary>
        public varKind readAsBool(string src, ref bool rslt)
        {
            string funcNstep = "[readAsBool]\"" + src + "\"";

            try
            {
                // On a match the return kind is STR, even though no variable was read.
                int intv = readBoolConvertibleString( src );
                if ( intv == 0 )
                {
                    rslt = false;
                    return varKind.STR;
                }
                else
                if ( intv == 1 )
                {
                    rslt = true;
                    return varKind.STR;
                }
                else
                {
                    long longv;
                    string strv;
                    byte[] binv;
                    // Only STR and LONG results can become a bool; any other kind drops out of
                    // this chain to the final error.
                    varKind kindv = command_set_var( src, 
                                                out longv, out strv, out binv);
                    if ( kindv == varKind.STR )
                    {
                        uLog(funcNstep + " strv=" + strv);
                        intv = readBoolConvertibleString( strv );
                        if ( intv == 0 )
                        {
                            rslt = false;
                            return varKind.STR;
                        }
                        else
                        if ( intv == 1 )
                        {
                            rslt = true;
                            return varKind.STR;
                        }
                        else
                        {   // not boolean str
                            // A string value that is not one of the recognized words gives error
                            // and leaves rslt unchanged.
                            return varKind.error;

                        }
                    }
                    else
                    if ( kindv == varKind.LONG )
                    {
                        uLog(funcNstep + " longv=" + longv);
                        // Only 0 and 1 count; for example 2 or -1 gives error rather than true.
                        if ( longv == 0 )
                        {
                            rslt = false;
                            return kindv;
                        }
                        else
                        if ( longv == 1 )
                        {
                            rslt = true;
                            return kindv;
                        }
                        else
                        {
                            return varKind.error;
                        }
                    }
                }
            }
            catch { }

            return varKind.error;
        }

        /// <summary>
        /// Looks up the attribute value and reads it with readAsBool; a missing attribute, an
        /// unreadable value or an exception returns def.
        /// </summary>
        public bool readAsBool(TripleStr tStr, string attrib, bool def = false)    // 150818
        {
            try
            {
                string src  = tStr.get2ndString_igC(attrib);
                bool   rslt = def; 
                varKind kind = readAsBool(src, ref rslt);
                if (kind == varKind.error) { return def; }
                else return rslt;
            }
            catch { }

            return def;
        }

        /// <summary>
        /// Returns 1 for strTrue, yes, on and ok, 0 for strFalse, no, off and ng (ordinal, case
        /// ignored, so "ON" gives 1), and -1 for anything else; a null src throws inside the try
        /// and also gives -1.
        /// </summary>
        public static int readBoolConvertibleString(string src)
        {
            try
            {
                if ( src.Equals( strTrue, StringComparison.OrdinalIgnoreCase) == true)
                {
                    return 1;
                }
                else
                if ( src.Equals( strFalse, StringComparison.OrdinalIgnoreCase) == true)
                {
                    return 0;
                }
                else
                if ( src.Equals( "yes", StringComparison.OrdinalIgnoreCase) == true)
                {
                    return 1;
                }
                else
                if ( src.Equals( "no", StringComparison.OrdinalIgnoreCase) == true)
                {
                    return 0;
                }
                else
                if ( src.Equals( "on", StringComparison.OrdinalIgnoreCase) == true)
                {
                    return 1;
                }
                else
                if ( src.Equals( "off", StringComparison.OrdinalIgnoreCase) == true)
                {
                    return 0;
                }
                else
                if ( src.Equals( "ok", StringComparison.OrdinalIgnoreCase) == true)
                {
                    return 1;
                }
                else
                if ( src.Equals( "ng", StringComparison.OrdinalIgnoreCase) == true)
                {
                    return 0;
                }
            }
            catch { }

            return -1;
        }

        /// <summary>
        /// Copies a file (or renames it when renameMode is true) from src to "to", which can be a
        /// file path or an existing folder; without ov the target name is given a " (n)" number
        /// until it is unused, and the final path goes to the O:dest variable.
        /// </summary>
        private bool command_file_copy(KjString lin, bool renameMode)       //10816 13  2011 2012 2041 60802
        {
			string funcNstep = "[command_file_copy]";
            uLog(funcNstep + TorveNix.KjString.str_Enter + ", renameMode=" + renameMode);

                // 取り込み
		        // X:file:copy| src="dir/file.ext", 
                //            to="dir/dame.ext", // file destination or folder destination
                //            ov="on"            // Overwrite by force
                // X:file:rename

            TripleStr tStr = null;
            if (lin != null && lin.useLatter(':') == true)
            {
                tStr = lin.get_elementValue_bsEsc(true);
            }
            if (tStr == null) 
            {
                uLogError(funcNstep + " lin empty");
                return false;
            }

            string src = tStr.get2ndString_igC("src");
            // src is converted through conv_typedString before the existence check, so it can name
            // a variable or keyword rather than a literal path.
            src = conv_typedString(src);

            if (TorveNix.KjFile.Exists(src, true) == false)
            {
                uLogError(funcNstep + " \"src\" NotFound: \"" + src + "\"");
                return false;
            }

            string dest = null;
            string to_valp = tStr.get2ndString_igC("to");
            // The "to" value is resolved through getStringValue; if that fails, the command stops.
            if (getStringValue(to_valp, ref dest) == false)
            {
                uLogError(funcNstep + " \"to\" NotFound");
                return false;
            }

            // "\r\n" is removed before lone "\r" and "\n", so line breaks from a multi-line value
            // cannot end up inside the path.
            dest = dest.Replace("\r\n", "");
                dest = dest.Replace("\r", "");
                dest = dest.Replace("\n", "");

            // Determine the target dir 
            if (TorveNix.KjDir.Exists(dest, false) == true)
            {
                // When "to" is an existing folder, the source's name and extension are added, so
                // "Work\out" with src "a\b.txt" becomes "Work\out\b.txt".
                string[] srcInf = TorveNix.KjFile.get_fInfStrings(src);
                dest = dest + @"\" + srcInf[1] + "." + srcInf[2];
            }

            uLog(funcNstep + " to=" + dest);

            string ddNameV = tStr.get2ndString_igC("O:dest");
            varType bit_mode;
            // ddName is the variable that gets the final path; both branches store the result
            // through it, and a failed rename stores null.
            object ddName = get_varHashkey(ddNameV, out bit_mode);

            string ovWriteV = tStr.get2ndString_igC("ov");
            bool ovWrite = false;
            // A missing or non-boolean ov leaves ovWrite false, so the default is never to
            // overwrite.
            readAsBool(ovWriteV, ref ovWrite);
            if (ovWrite == true)
            {   // This Writable
                string  file = null;
                if (renameMode == true)
                {
                    file = TorveNix.KjFile.Rename(src, dest, true);
                    // Rename reports failure with an "NG:" text rather than an exception; the
                    // method still returns true and stores null.
                    if (file.StartsWith("NG:") == true)
                    {
                        uLogError(funcNstep + " ? Rename() " + file);
                        file = null;
                    }
                }
                else
                {
                    // A null FileInfo means the copy did not happen, and only this copy branch
                    // returns false.
                    System.IO.FileInfo fi = TorveNix.KjFile.copyFileAtoB(src, dest, true);

                    if (fi == null) 
					{   // Couldnot copy // 151120
                        uLogError(funcNstep + " Couldnot copy \"" + src + "\" to \"" + dest + "\"");
                        return false;
                    }
                    try { file = fi.FullName; } catch { }
                }

                setValue_fromString(file, ddName, bit_mode);

                return true;
            }

            // This mode, the version in the same name is not overwritten
            dest = TorveNix.KjLog.convert_Keywords(dest);    // break down a tag converts，"to= LocalAppData ~ \…"
            // Keywords in dest are expanded only in this non-overwrite branch; the parts give the
            // folder, name and extension used to build numbered names.
            string[] dpath = TorveNix.KjFile.get_fInfStrings(dest); 

            // An empty name part means the path cannot be numbered, so the command fails.
            if (TorveNix.KjString.isNOZLS(dpath[1]))
            {
                uLogError(funcNstep + " At to=～, Bad Filename, \"" + dest + "\"");
                return false;       
            }
            // The first pass tries the plain name, and later passes try "name (j).ext"; if
            // report.txt and report (2).txt exist, the result is report (3).txt.
            for (int j = 1; j < Int32.MaxValue; j++) {           
                if (j == 1) { 
                    dest = dpath[0] + @"\" + dpath[1] + "." + dpath[2]; 
                } else {
                    dest = dpath[0] + @"\" + dpath[1] + " (" + j + ")." + dpath[2];
                }
                if (TorveNix.KjFile.Exists(dest, false) == false)
                { // Judge by true or false when is File or not.
                    break;
                }
            }

            string file2 = null;
            // Same rename and copy handling as the overwrite branch, but aimed at the free name
            // found above.
            if (renameMode == true)
            {
                file2 = TorveNix.KjFile.Rename(src, dest, true);
                if (file2.StartsWith("NG:") == true)
                {
                    uLogError(funcNstep + " ? Rename() " + file2);
                    file2 = null;
                }
            }
            else
            {
                System.IO.FileInfo fi = TorveNix.KjFile.copyFileAtoB(src, dest, true);

                if (fi == null) 
				{   // Couldnot copy // 151120
                    uLogError(funcNstep + " Couldnot copy \"" + src + "\" to \"" + dest + "\"");
                    return false;
                }
                try { file2 = fi.FullName; } catch { }
            }
            setValue_fromString(file2, ddName, bit_mode);
            
            return true;
        }

		/// <summary>
		/// Deletes the file named by the line's attributes; true means the delete call returned
		/// without throwing, and a parse failure or any exception gives false.
		/// </summary>
		private bool command_file_delete(KjString lin)        // 20810 110503 2031 60724
		{
			string funcNstep = "[command_file_delete]";
			try
			{
				if (_userDebug == true) uLog(funcNstep + TorveNix.KjString.str_Enter);

                TripleStr tStr = null;
                if (lin != null && lin.useLatter(':') == true)
                {
                    tStr = lin.get_elementValue_bsEsc(true);
                }
                if (tStr == null) 
                {
                    uLogError(funcNstep + " lin empty");
                    return false;
                }
                // get_filenameFullpath turns the attributes into a full path; that path goes
                // straight to KjFile.Delete, with no existence check here.
                string file = get_filenameFullpath(tStr, false);

                if (_userDebug == true) uLog(funcNstep + 
                                " Delete \"" + file + "\"");
				TorveNix.KjFile.Delete(file);
                if (_userDebug == true) uLog(funcNstep + TorveNix.KjString.str_End);

				return true;
			}
			catch (Exception e)
			{
				uLogError(funcNstep + e.ToString());
			}

			return false;
		}

		/// <summary>
		/// Copies the folder src into "to" (or moves it when renameMode is true); "to" defaults to
		/// the desktop and key to "*.*", and any exception from the file system makes the command
		/// return false.
		/// </summary>
		private bool command_folder_copy(KjString lin, bool renameMode)       //10816 13  2011 2012 2041 60802
		{
			string funcNstep = "[command_folder_copy]";

            try 
			{
				uLog(funcNstep + TorveNix.KjString.str_Enter + ", renameMode=" + renameMode);
                // 取り込み
		        // X:folder:copy| src="A", to="B", ov="1"
                // X:folder:rename| src="A", to="B", ov="1"

                TripleStr tStr = null;
                if (lin != null && lin.useLatter(':') == true)
                {
                    tStr = lin.get_elementValue_bsEsc(true);
                }
                if (tStr == null) 
                {
                    uLogError(funcNstep + " lin empty");
                    return false;
                }

                string src = getStrValue(tStr, "src");
                if (TorveNix.KjDir.Exists(src, false) == false)
                {
                    uLogError(funcNstep + " folder \"src\" NotFound: \"" + src + "\"");
                    return false;
                }

                string dest = getStrValue(tStr, "to");
                // An empty or missing "to" falls back to the desktop folder.
                if (TorveNix.KjString.isNOZLS(dest) == true)
                {
                    dest = TorveNix.KjDir.DesktopDirectory;
                }
                uLog(funcNstep + " to=" + dest);

                string key = getStrValue(tStr, "key");
                if (TorveNix.KjString.isNOZLS(key) == true)
                {
                    key = "*.*";
                }
                uLog(funcNstep + " key=" + key);

                if (renameMode == false)
                {
                    string ovWriteV = tStr.get2ndString_igC("ov");
                    // In copy mode ov defaults to true, so an existing target is merged into and
                    // its files overwritten unless ov reads as false.
                    bool ovWrite = true;    // default is TRUE  180227
                    readAsBool(ovWriteV, ref ovWrite);

                    // With ov false, an existing target is moved aside to "<to>.backup" so the
                    // copy lands in a fresh folder; an earlier backup is deleted first, because
                    // Directory.Move cannot replace an existing folder.
                    if (ovWrite == false && TorveNix.KjDir.Exists(dest, false) == true)
                    {
                        if (TorveNix.KjDir.Exists(dest + ".backup", false) == true)
                        {
                            try { Directory.Delete(dest + ".backup", true); } catch { }
                        }
                        Directory.Move(dest, dest + ".backup"); // UNC Exception or WideRang Exc
                    }
                }

                if (renameMode == true)
                {
                    // Move errors reach the outer handler, so rename mode reports false when
                    // nothing moved.
                    Directory.Move(src, dest);
                } 
                else
                {
                    // key filters only the files copied; rename mode moves the whole folder and
                    // ignores it.
                    copyDirectory(src, dest, key);
                }

                uLog(funcNstep + TorveNix.KjString.str_End);
				return true;
			}
			catch (Exception e) { uLogError(funcNstep + e.ToString()); }

			return false;
		}

        /// <summary>
        /// Recursively copies the files that match searchPattern from sourceDirName into
        /// destDirName, overwriting files already there; every exception is swallowed, so a partial
        /// copy gives no sign to the caller.
        /// </summary>
        private static void copyDirectory(string sourceDirName, 
                                        string destDirName, string searchPattern)
        {
            try {
                // Attributes are copied from the source only when this call creates the folder; an
                // existing folder keeps its own attributes.
                if (Directory.Exists(destDirName) == false) {
                    Directory.CreateDirectory(destDirName);
                    File.SetAttributes(destDirName, File.GetAttributes(sourceDirName));
                }

                // A trailing separator is added so that file and subfolder names can simply be
                // appended below.
                if (destDirName[destDirName.Length - 1] != Path.DirectorySeparatorChar) {
                    destDirName = destDirName + Path.DirectorySeparatorChar;
                }

                String[] files =
                Directory.GetFiles(sourceDirName, searchPattern, SearchOption.TopDirectoryOnly);
                // Each file is copied in its own try, so one locked or unreadable file does not
                // stop the others.
                foreach (string file in files) {
                    try {
                        File.Copy(file, destDirName + Path.GetFileName(file), true);
                    } catch { }
                }

                // copy sub directories and their contents to new location.
                string[] directories = Directory.GetDirectories(sourceDirName);
                // All subfolders are searched, not only ones matching the pattern, so the folder
                // tree is recreated even where no file matches.
                foreach (string directory in directories) {
                    copyDirectory(directory, destDirName + Path.GetFileName(directory), searchPattern);
                }
            } catch { }
        }
    }
}
