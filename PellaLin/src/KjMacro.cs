/*
 * Loads a line-based macro script, indexes its brace blocks, and then runs it line by line over
 * tables of string, integer and binary variables. read_filterFile splits the source into one
 * statement per entry in _filt. It breaks at ';', '{' and '}' but keeps quoted and parenthesized
 * text whole. prepare walks those entries and records, for each line, its block keyword, its nest
 * level and the position of its matching '}'. exec starts at entry 0 and dispatches each line on
 * its leading keyword, letting command helpers move _pos, until end:, a failure, the end of the
 * entries or the step limit. Gosub frames on _gosub save the local tables, and popLocalVars
 * restores them and writes a return value into the caller's variable.
 */
using System;
using System.Collections;
using System.Threading;
using System.Net;    // Dns
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Runtime.InteropServices;

using TorveNix;

namespace PellaLin
{
    public partial class KjMacro
    {
        /// <summary>
        /// Parsed script with one statement per entry, filled by read_filterFile and indexed by
        /// _pos; prepare and exec both read it by position.
        /// </summary>
        private StringUtil _filt = null;
        /// <summary>
        /// Path given to read_filterFile; the short name and directory below are derived from it
        /// there.
        /// </summary>
        private string _macro = null;
        private string _macro_shortName = null;
        private string _macro_dirName = null;

        /// <summary>
        /// Diagnostic log; log and eLog do nothing while it is null.
        /// </summary>
        private DbgLog _log = null;
        /// <summary>
        /// Closed by exec when a run ends and by Dispose, and set to null each time so a later
        /// close is skipped.
        /// </summary>
        private DbgLog _userLog = null;
        private string _workDir = null;

        /// <summary>
        /// Identifier of the current run, copied from exec's argument and exposed through ExecId.
        /// </summary>
        private int  _execId = 0;
        /// <summary>
        /// Index into _filt of the line being processed. exec and prepare both reset it to 0 and
        /// walk it, and the command helpers read it to find their own line. A negative value
        /// returned by a helper ends exec with code 2.
        /// </summary>
        private int  _pos = 0;
        /// <summary>
        /// Open file handles; Dispose closes each non-null entry and then drops the array.
        /// </summary>
        private KjLog[] _fpwX = null;
        /// <summary>
        /// When true, exec dumps the input parameters to the diagnostic log at the start of a run.
        /// </summary>
        private bool _userDebug = false;
        public bool UserDebug { get { return _userDebug; } }

        /// <summary>
        /// Maximum number of lines exec processes in one run. A stepLimit: line can change it
        /// mid-run, and the loop compares against the current value on every iteration.
        /// </summary>
        int  _stepLimit = (int.MaxValue - 500);

        /// <summary>
        /// Positional parameters for the run. exec substitutes an empty list for null, and
        /// popLocalVars can write a return value into one slot.
        /// </summary>
        StringUtil _input = null;
        /// <summary>
        /// Created fresh by each exec call and handed to the caller through the out parameter, so
        /// values added during the run are visible to the caller.
        /// </summary>
        StringUtil _output = null;

        /// <summary>
        /// Global string variables. The constructor may supply an existing table, so values can be
        /// shared with the caller. _strl, _longl and _binl are the local counterparts, swapped out
        /// by gosub frames and restored by popLocalVars.
        /// </summary>
        Hashtable _str = null;
        Hashtable _strl = new Hashtable(16);
        /// <summary>
        /// Global binary variables, either supplied by the caller or created new.
        /// </summary>
        Hashtable _bin = null;
        Hashtable _binl = new Hashtable(16);
        /// <summary>
        /// Global integer variables, stored as long values.
        /// </summary>
        Hashtable _long = null;
        Hashtable _longl = new Hashtable(16);
        Hashtable _hashs = null;

        /// <summary>
        /// Gosub frames. popLocalVars expects each one as an object[] holding the resume position,
        /// the three local tables to restore and an optional return-variable name.
        /// </summary>
        private Stack _gosub = new Stack();

        // Nest Labeling
        //
        // vvvv In prepare stage vvvv
        private int _nest = 0;
        /// <summary>
        /// Keyed by line index. '{' rows also carry the block keyword (label, if, while or else)
        /// and a value: the label name for labels, or the first parenthesized condition for if and
        /// while. '}' rows carry only the marker.
        /// </summary>
        private SSSutil _nestName = null;    // +0:{ +1:key +2:label
        /// <summary>
        /// Keyed by line index. For a '{' row, the jump column holds the position of its matching
        /// '}' once prepare has seen it. For a '}' row, it holds the opener's position when the
        /// block is a while, and -1 otherwise.
        /// </summary>
        private TripleInt _nestInfo = null;  // +0:NestLevel +1:lineType(BLKST=0, BLKED=1) +2:jumpID

        // vvvv In executing state vvvv
        //  戻りaddress は_gosub stackに入る。

        // delegate 
        public delegate int DLG_plugInComm(KjMacro kjM, string lin);
        /// <summary>
        /// Optional extension handler. exec passes it any line that begins with the case-sensitive
        /// prefix Ex:, and its return value becomes the run's end code, so a nonzero result stops
        /// the run.
        /// </summary>
        public KjMacro.DLG_plugInComm mDLG_pIn = null;

        // Constructer,  Destructor
        public KjMacro(string workDir, DbgLog log)
        : this(workDir, log, null, null, null, null)
        {}
        public KjMacro(string workDir, DbgLog log, KjMacro.DLG_plugInComm pIn)
        : this(workDir, log, pIn, null, null, null)
        {}
        /// <summary>
        /// Each null table argument is replaced by a new empty table. A supplied table is used
        /// directly, so the caller sees every variable the macro sets in it.
        /// </summary>
        public KjMacro(string workDir, DbgLog log, KjMacro.DLG_plugInComm pIn,
                       Hashtable strTable, Hashtable intTable, Hashtable binTable)
        {
            _workDir = workDir;
            _log = log;

            mDLG_pIn = pIn;

            if(strTable != null) { _str = strTable; } else { _str = new Hashtable(16); }
            if(intTable != null) { _long = intTable; } else { _long = new Hashtable(16); }
            if(binTable != null) { _bin = binTable; } else { _bin = new Hashtable(16); }
        }
        /// <summary>
        /// The finalizer closes any logs still open through Dispose.
        /// </summary>
        ~KjMacro()
        {
            Dispose();
        }

        // public Function - I.

        public string MacroFilename { get { return _macro; } }
        public string MacroFilenameShort { get { return _macro_shortName; } }
        public string MacroFilenameDir { get { return _macro_dirName; } }
        /// <summary>
        /// Loads the script into a new _filt, one statement per entry. When skipTo is set, lines
        /// are discarded up to the first one whose trimmed text equals it, and false is returned if
        /// none does. Kept lines lose their CR/LF characters and leading blanks, and lines that
        /// start with '#' or '/' are dropped.
        /// </summary>
        public bool read_filterFile(string filt_fname, string skipTo)
        // skipTo = jump to the line where skipTo string is.
        {
            string _nm = "[read_filterFile]";

            _macro = filt_fname;
            // Slot 0 becomes the directory name, and slots 1 and 2 are joined with a dot into the
            // short name.
            string[] sa = KjFile.get_fInfStrings(_macro);
            _macro_shortName = sa[1] + "." + sa[2];
            _macro_dirName = sa[0];

            // _filt is replaced, so loading again discards the previously loaded script.
            _filt = new StringUtil();

            String lin;
            KjLog f;
            KjString lin_ks;

            f = new KjLog(filt_fname, false);
            uLog(_nm + " Read this: "+"\"" +f.FileName +"\" skipTo=\""+ skipTo +"\"");
            f.readText_open(null);
            if(f != null){
                if(skipTo != null){
                    while(true){
                        lin =f.ReadLine();
                        if(lin == null){
                            uLogError(_nm + " \"" + skipTo + "\" is NOT found");
                            f.Close();
                            return false;
                        }
                        // Matching ignores leading and trailing spaces, tabs and ideographic
                        // spaces. The matching line itself is consumed, so parsing starts on the
                        // next line.
                        lin = lin.Trim(new char[] {' ','\t','\u3000'});
                        if(lin.Equals(skipTo)){
                            break;
                        }
                    }
                }
                while(true){
                    lin =f.ReadLine();
                    if(lin == null){break;}
                    lin_ks = new KjString(lin);
                    lin_ks.swap_chars("\r\n", null, true);
                    {
                        // Comment lines are recognised by '#' or '/' as the first character left
                        // after the leading blanks are trimmed.
                        if(lin_ks.TrimStart(new char[] {' ','\t','\u3000'}) && ! lin_ks.isCharOfAny(0, "#/")){
                            // Quoted text is swapped for keys first, then parenthesized text, so
                            // separators inside either survive the splitting below. For example,
                            // if (a;b) { x; y } yields the entries if (a;b) {, x, y and }, apart
                            // from surrounding blanks.
                            SSSutil org_sv = null;
                            lin_ks.embracingReplacer('"', '"', true, 
                                ref org_sv, "KEY1");
                            SSSutil org_sv2 = null;
                            lin_ks.embracingReplacer('(', ')', true,
                                ref org_sv2, "KEY2");
                            // A // that is still visible after this protection starts a trailing
                            // comment, and only the text before it is kept; a // inside quotes or
                            // parentheses is hidden at this point and stays.
                            if(lin_ks.Divide("//", "")){    // 途中から のチェック
                                lin_ks.useFormer();
                            }
                            // '}' gets a break on both sides and '{' only after it. This keeps
                            // each '{' on the same entry as its if, while, else or label header,
                            // as prepare needs, while each '}' becomes an entry of its own.
                            lin_ks.insString_both('}', "\r\n", "\r\n");
                            lin_ks.insString_both('{',  null,  "\r\n");
                            lin_ks.swap_str(';', "\r\n", true);
                            // Restoring runs in reverse order: parentheses first, because their
                            // saved contents can still hold quote keys, and quotes last.
                            KjString.embracingReplacer_reverseEscaping(
                                ref org_sv2,
                                '(', ')');
                            lin_ks.embracingReplacer_reverse(org_sv2);
                            KjString.embracingReplacer_reverseEscaping(
                                ref org_sv,
                                '"', '"');
                            lin_ks.embracingReplacer_reverse(org_sv);

                            StringUtil su2 = new StringUtil();
                            su2.split_byString(lin_ks.String, "\r\n",
                                false, null);

                            // Empty pieces left by adjacent breaks are removed before the entries
                            // are appended to _filt.
                            su2.deleteAllIfEmpty(7);
                            _filt.moveFrom(su2);
                        }
                    }
                }
            }
            f.Close();
            uLog(_nm + " File \"" + filt_fname + "\" is LOADED");

            // A final pass removes empty entries from the whole list before its length is logged
            // and dumped.
            _filt.deleteAllIfEmpty(7);
            _filt.count();

            if(_filt != null){
                log(_nm + " _filt Length=" + _filt.Length);
                _filt.dump(_log, "set_log");
            }
            else                  { eLog(_nm + " _filt is null!", null); }

            return true;
        }

        // private Function - I.
        private void log(string mess)
        {
            // Messages get the [Macro] prefix, and nothing is written when no diagnostic log was
            // given.
            if(_log == null) { return; }
            _log.wLog("[Macro]" + mess);
        }
        private void eLog(string str, Exception ex = null)
        {
            // Error entries get the [!][Macro] prefix, and the exception text, when given, follows
            // as a separate entry.
            if(_log == null) { return; }
            _log.wLog("[!][Macro]" + str);
            if(ex != null){ _log.wLog(" Exception Inf:" + ex.ToString()); }
        }
        
        // public Function - II.
        public void Dispose()
        {
            // Each handle is closed once and then nulled, so repeated calls, including the one
            // from the finalizer, find nothing left to close.
            if(_userLog != null){ _userLog.Close(); _userLog = null; }
            if(_fpwX != null){
                for(int i=0; i<_fpwX.Length; i++){
                    if(_fpwX[i] != null){ _fpwX[i].Close(); _fpwX[i] = null; }
                }
                _fpwX = null;
            }
        }

        // public Function - III.
        public int ExecId { get { return _execId; } }
        /// <summary>
        /// Runs the prepared script from its first entry and returns an end code. It is 0 when the
        /// entries run out or the step limit is hit, 1 after end:, and 2 when a command reports
        /// failure or a handler returns a negative position. Otherwise it is whatever call: or the
        /// extension handler returned.
        /// </summary>
        public int exec(int execId, StringUtil input_params, out StringUtil output)
        {
            string _nm = "[exec][id=" + execId +"]";
            int endf = 0;

            // Needs a loaded script, since _filt is dereferenced here before anything runs.
            uLog(_nm + KjString.str_Enter + ",  _filt " + _filt.Length + " lines.");

            _execId = execId;
            // outputs
            _output = new StringUtil();  output = _output;

            // inputs
            _input = input_params;
            // A null parameter list becomes an empty one, so later accesses see a list rather than
            // null.
            if(_input == null){ _input = new StringUtil(); }
            if(_userDebug){ _input.dump(_log, _nm); }

            // Execution starts at entry 0 on every call; lines beginning with ':' are skipped when
            // reached in sequence.
            _pos = 0;
            int _x;
            for(_x=0; _x<_stepLimit; _x++)
            { 
                if(endf != 0){ break; }

                KjString lin =	_filt.getAsKjString(_pos, true);
                // A null entry means _pos ran past the last line, which ends the run with code 0.
                if(lin == null){ break; }    // maybe End of File (EOF)

                lin.TrimStart(new char[] {' ','\t','\u3000'});

                uLog("\r\n\r\n" 
                    + _nm + "[" + _x + "] \""+ lin.String + "\"");

                // Prefixes are tested case-insensitively in this order and the first match wins.
                // So any line beginning with if, while, break or else goes to its block handler
                // even when more letters follow.
                if(lin.StartsWith_igC("stepLimit:"))
                {
                    if(lin.Divide(":", null)){ lin.useLatter(); }
                    lin.Trim(null, new char[] {' ','\t','\u3000'});
                    // The default is restored before parsing, so a value taken from the text
                    // replaces any earlier limit.
                    _stepLimit = int.MaxValue - 500;
                    lin.convertToInt32_hyper(ref _stepLimit);
                }
                else if(lin.StartsWith_igC("jump:"))
                {
                    // The jump helper takes a mode (0 for jump, 1 for gosub, 2 for return) and
                    // returns the next position to run.
                    _pos = command_jump(lin, 0);
                }
                else if(lin.StartsWith_igC("gosub:"))
                // 副手続き呼び出し。 戻ります。 現在の状態を保存します。
                {
                    _pos = command_jump(lin, 1);
                }
                else if(lin.StartsWith_igC("return:"))
                {
                    _pos = command_jump(lin, 2);
                }
                else if(lin.StartsWith_igC("if"))
                {
                    // Block lines set _pos from the handler's result instead of advancing by one.
                    // A negative result ends the run with code 2 at the bottom of the loop.
                    _pos = command_if(lin);
                }
                else if(lin.StartsWith_igC("while"))
                {
                    _pos = command_while(lin);
                }
                else if(lin.StartsWith_igC("break"))
                {
                    _pos = command_break(lin);
                }
                else if(lin.StartsWith_igC("}"))
                {
                    _pos = command_endBlanket(lin);
                }
                else if(lin.StartsWith_igC("else"))
                {
                    // command_else returns the entry after the else block's closing brace,
                    // skipping its body.
                    _pos = command_else(lin);
                }
                //
                // ** File management  * Begin * ---------
                //
                else if(lin.StartsWith_igC("file "))
                {
                    // list: is matched case-sensitively at offset 5, unlike its siblings, and only
                    // its failure stops the run. An unknown file subcommand falls through to
                    // command_set.
                    if(lin.StartsWith("list:", 5))
                    {
                        if(! command_file_list(lin)){ endf = 2; }
                        _pos++;
                    }
                    else if(lin.StartsWith_igC(5, "rename:"))
                    {
                        command_file_copy(lin, true);
                        _pos++;
                    }
                    else if(lin.StartsWith_igC(5, "delete:"))
                    {
                        command_file_delete(lin);
                        _pos++;
                    }
                    else if(lin.StartsWith_igC(5, "copy:"))
                    {
                        command_file_copy(lin, false);
                        _pos++;
                    }
                    else if(lin.StartsWith_igC(5, "pathInfo:"))
                    {
                        command_file_pathInfo(lin);
                        _pos++;
                    }
                    else if(lin.StartsWith_igC(5, "mkdir:"))
                    {
                        command_file_dir(lin, 0);
                        _pos++;
                    }
                    else if(lin.StartsWith_igC(5, "rmdir:"))
                    {
                        command_file_dir(lin, 1);
                        _pos++;
                    }
                    else if(lin.StartsWith_igC(5, "copyDir:"))
                    {
                        command_folder_copy(lin, false);
                        _pos++;
                    }
                    else if(lin.StartsWith_igC(5, "renameDir:"))
                    {
                        command_folder_copy(lin, true);
                        _pos++;
                    }
                    else if(lin.StartsWith_igC(5, "encrypt:"))
                    {
                        command_file_encDec(lin, false);
                        _pos++;
                    }
                    else if(lin.StartsWith_igC(5, "decrypt:"))
                    {
                        command_file_encDec(lin, true);
                        _pos++;
                    }
                    else if(lin.StartsWith_igC(5, "status:"))
                    {
                        command_fileStatus(lin);
                        _pos++;
                    }
                    else if(lin.StartsWith_igC(5, "regexFilter:"))
                    {
                        command_file_regexFilter(lin);
                        _pos++;
                    }
                    else
                    {
                        if(! command_set(lin, _input)){ endf = 2; }
                        _pos++;
                    }
                }
                //
                // ** File management  * End * ---------
                //
                else if(lin.StartsWith_igC("Regex:"))
                {
                    command_regex(lin);
                    _pos++;
                }
                else if(lin.StartsWith_igC("split:"))
                {
                    command_split(lin);
                    _pos++;
                }
                else if(lin.StartsWith_igC("strcat:"))
                {
                    command_strcat(lin);
                    _pos++;
                }
                else if(lin.StartsWith_igC("random:"))
                {
                    command_random(lin);
                    _pos++;
                }
                else if(lin.StartsWith_igC("YinyangPack:"))
                {
                    command_yinyangPack(lin);
                    _pos++;
                }
                else if(lin.StartsWith_igC("YinyangPack.Append:"))
                {
                    // YinyangPack: does not match these lines, because its colon must follow the
                    // name directly; the flag selects removal over appending.
                    command_yinyangPackAppend(lin, false);
                    _pos++;
                }
                else if(lin.StartsWith_igC("YinyangPack.Remove:"))
                {
                    command_yinyangPackAppend(lin, true);
                    _pos++;
                }
                else if(lin.StartsWith_igC("log open:"))
                {
                    command_logOpen(lin);
                    _pos++;
                }
                else if(lin.StartsWith_igC("log:"))
                {
                    command_log(lin);
                    _pos++;
                }
                else if(lin.StartsWith_igC("write"))
                {
                    // Each write form ends with its own colon, so write: never captures writeln:
                    // or write0:. A write line matching none of them is treated as an assignment.
                    if(lin.StartsWith_igC("write open:"))
                    {
                        // A failed open ends the run with code 2; the result of the close call is
                        // not checked.
                        if(! command_write_openClose(lin, true)){ endf = 2; }
                        _pos++;
                    }
                    else if(lin.StartsWith_igC("write close:"))
                    {
                        command_write_openClose(lin, false);
                        _pos++;
                    }
                    else if(lin.StartsWith_igC("write:"))
                    {
                        command_write(lin, false);
                        _pos++;
                    }
                    else if(lin.StartsWith_igC("writeln:"))
                    {
                        command_write(lin, true);
                        _pos++;
                    }
                    else if(lin.StartsWith_igC("write0:"))
                    {
                        command_write0(lin, false);
                        _pos++;
                    }
                    else if(lin.StartsWith_igC("writeln0:"))
                    {
                        command_write0(lin, true);
                        _pos++;
                    }
                    else
                    {
                        if(! command_set(lin, _input)){ endf = 2; }
                        _pos++;
                    }
                }
                else if(lin.StartsWith_igC("read open:"))
                {
                    if(! command_readOpen(lin, true)){ endf = 2; }
                    _pos++;
                }
                else if(lin.StartsWith_igC("read close:"))
                {
                    command_readOpen(lin, false);
                    _pos++;
                }
                else if(lin.StartsWith_igC("read text:") 
                     || lin.StartsWith_igC("read bin:"))
                {
                    // Text and binary reads share command_readText.
                    command_readText(lin);
                    _pos++;
                }
                else if(lin.StartsWith_igC("readBinfile:"))
                {
                    command_readBinfile(lin);
                    _pos++;
                }
                else if(lin.StartsWith_igC("readTextfile:"))
                {
                    command_readTextfile(lin);
                    _pos++;
                }
                else if(lin.StartsWith_igC("exec:"))
                {
                    if(! command_exec(lin)){ endf = 2; }
                    _pos++;
                }
                else if(lin.StartsWith_igC("call:"))
                {
                    // The result of call: goes straight to endf, so any nonzero value stops the
                    // run with that code.
                    endf = command_call(lin);
                    _pos++;
                }
                else if(lin.StartsWith_igC("sleep:"))
                {
                    if(! command_sleep(lin)){ endf = 2; }
                    _pos++;
                }
                else if(lin.StartsWith_igC("Kill:"))
                {
                    // Kill: and CheckProcess: share a handler, and the flag selects killing.
                    if(! command_checkProcess(lin, true)){ endf = 2; }
                    _pos++;
                }
                else if(lin.StartsWith_igC("CheckProcess:"))
                {
                    if(! command_checkProcess(lin, false)){ endf = 2; }
                    _pos++;
                }
                else if(lin.StartsWith_igC("set:"))
                {
                    if(! command_set(lin, _input)){ endf = 2; }
                    _pos++;
                }
                else if(lin.StartsWith_igC("match:"))
                {
                    command_match(lin, _input);
                    _pos++;
                }
                else if(lin.StartsWith_igC("culc:"))
                {
                    if(! command_culc(lin)){ endf = 2; }
                    _pos++;
                }
                else if(lin.StartsWith_igC("pkcs.envelopedCms.decrypt:"))
                {
                    if(! command_pkcsEnvelopedCmsDecrypt(lin)){ endf = 2; }
                    _pos++;
                }
                else if(lin.StartsWith_igC("put:"))
                {
                    command_put(lin);
                    _pos++;
                }
                else if(lin.StartsWith_igC("console:"))
                {
                    comm_console(lin);
                    _pos++;
                }
                else if(lin.StartsWith_igC("debug:"))
                {
                    command_debug(lin);
                    _pos++;
                }
                else if(lin.StartsWith_igC("hashTable."))
                {
                    // Each hashTable subcommand passes its own operation code to a shared handler.
                    // An unrecognized hashTable line is treated as an assignment by command_set.
                    if(lin.StartsWith_igC("hashTable.Set:"))
                    {
                        command_hashTable(lin, 0);
                        _pos++;
                    }
                    else if(lin.StartsWith_igC("hashTable.Contains:"))
                    {
                        command_hashTable(lin, 1);
                        _pos++;
                    }
                    else if(lin.StartsWith_igC("hashTable.Read:"))
                    {
                        command_hashTable(lin, 2);
                        _pos++;
                    }
                    else if(lin.StartsWith_igC("hashTable.Remove:"))
                    {
                        command_hashTable(lin, 3);
                        _pos++;
                    }
                    else if(lin.StartsWith_igC("hashTable.DumpKeys:"))
                    {
                        command_hashTable(lin, 4);
                        _pos++;
                    }
                    else if(lin.StartsWith_igC("hashTable.DumpValues:"))
                    {
                        command_hashTable(lin, 5);
                        _pos++;
                    }
                    else if(lin.StartsWith_igC("hashTable.RemoveOne:"))
                    {
                        command_hashTable(lin, 6);
                        _pos++;
                    }
                    else if(lin.StartsWith_igC("hashTable.Save:"))
                    {
                        command_hashTable(lin, 10);
                        _pos++;
                    }
                    else if(lin.StartsWith_igC("hashTable.Load:"))
                    {
                        command_hashTable(lin, 11);
                        _pos++;
                    }
                    else if(lin.StartsWith_igC("hashTable.DumpBoth:"))
                    {
                        command_hashTable(lin, 12);
                        _pos++;
                    }
                    else if(lin.StartsWith_igC("hashTable.Dispose:"))
                    {
                        command_hashTable(lin, 13);
                        _pos++;
                    }
                    else if(lin.StartsWith_igC("hashTable.RemoveSame:"))
                    {
                        // RemoveSame and RemoveSameKey share a handler and are told apart by modes
                        // 1 and 2.
                        command_hashTableRemoveSame(lin, 1);
                        _pos++;
                    }
                    else if(lin.StartsWith_igC("hashTable.RemoveSameKey:"))
                    {
                        command_hashTableRemoveSame(lin, 2);
                        _pos++;
                    }
                    else if(lin.StartsWith_igC("hashTable.Copy:"))
                    {
                        command_hashTableCopy(lin, 0);
                        _pos++;
                    }
                    else
                    {
                        if(! command_set(lin, _input)){ endf = 2; }
                        _pos++;
                    }
                }
                else if(lin.StartsWith_igC("WindowsRegistry.Set:"))
                {
                    command_winRegistrySet(lin);
                    _pos++;
                }
                else if(lin.StartsWith_igC("WindowsRegistry.Read:"))
                {
                    command_winRegistryRead(lin);
                    _pos++;
                }
                else if(lin.StartsWith_igC("WindowsRegistry.Delete:"))
                {
                    command_winRegistryDelete(lin);
                    _pos++;
                }
                else if(lin[0] == ':' || lin[0] == '/'  ||  lin[0] == '#')
                {
                    _pos++;
                }
                else if(lin.StartsWith_igC("end:"))
                {
                    // end: does not advance _pos, and the loop stops right after it.
                    endf = 1;
                }
                else if(mDLG_pIn != null  &&  lin.StartsWith("Ex:"))   // rem CAPITAL CHARACTORS!!!!!!!!
                {
                    // The prefix check is case-sensitive. Without a handler, an Ex: line falls
                    // through to command_set.
                    endf = mDLG_pIn(this, lin.String);
                    _pos++;
                }
                else
                {
                    // Any line that no keyword claimed is handed to command_set with the input
                    // parameters, and its failure ends the run with code 2.
                    if(! command_set(lin, _input)){ endf = 2; }
                    _pos++;
                }
                if(endf != 0){ break; }
                // A handler returning a negative position, for example command_else when the block
                // ends the file, ends the run as a failure.
                if(_pos < 0){ endf = 2; break; }
            }
            // This condition holds when the loop stopped because of the limit rather than by
            // breaking, so it logs a step-limit overrun.
            if(_x >= _stepLimit)
            {
                uLogError(_nm + " STEP LIMIT OVER! (実行STEP数制限Over) _stepLimit=" + _stepLimit);
            }

            // A user log still open at the end of the run is closed here, followed by a 50 ms
            // pause.
            if(_userLog != null)
            {
                log(_nm + " Closing _userLog...  file=\""+ _userLog.FileName+"\"");
                _userLog.Close(); _userLog = null; 
                Thread.Sleep(50);
            }

            log(_nm + " End, endf=" + endf);
            return endf;
        } // exec

        
        // Tag '[prepare]

        public bool prepare()
        {
            // Builds the block tables over the whole of _filt. Each line with '{' registers an
            // opener one level deeper, and each '}' closes the latest opener at the current level.
            // Returns false on the first malformed block, or if the levels don't balance at the
            // end. command_else and get_tailPos read these tables, so prepare has to run after
            // read_filterFile and before exec.
            _nest = 0;
            _nestName = new SSSutil();
            _nestInfo = new TripleInt(0, -1);
            bool endf = true;

            _pos = 0;
            while(true)
            {
                KjString lin =	_filt.getAsKjString(_pos, true);
                if(lin == null){ break; }    // maybe End of File (EOF)

                // An unreplaced copy is kept for the '}' handler, while the opener handler gets
                // the quote keys it needs to restore its condition.
                KjString lin_NoQuote = new KjString(lin.String);

                SSSutil org_sv = null;
                // Quoted text is hidden first, so a brace inside a string literal doesn't open or
                // close a block.
                lin.embracingReplacer('"', '"', true, ref org_sv, "prepareKey");

                // A line holding both braces is handled as an opener only.
                if(lin.isIncluding('{'))
                {
                    endf = set_sectionParams(lin, org_sv);
                }
                else if(lin.isIncluding('}'))
                {
                    endf = set_sectionEnds(lin_NoQuote);
                }
                if(! endf){ break; }
                _pos++;
            }
            if(! endf){ return false; }
            // A nonzero level after the last line means some '{' never met its '}'.
            if(_nest != 0)
            {
                eLog("[prepare][_pos=" + _pos + "] NestLevel Failure! _nest=" + _nest, null);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Registers the opener on line _pos. Parenthesized groups are restored to their quoted
        /// form, saved in order, and replaced by (DUMMY), so the keyword test sees no condition
        /// text. The line must then end with '{'. Keywords are tested case-sensitively: ':' makes a
        /// label, then if, while and else are checked.
        /// </summary>
        private bool set_sectionParams(KjString lin, SSSutil keys)
        {
            string _nm = "[set_sectionParams]";

            // *** cheking syntax ***
            // (1) '{' charactor next element, (2) '(' content ')' seq, (3) end by '{' charactor
            //     example1:  while (PING host #PingOk# ) {
            //     example2:  if (equal "aaa" "aaa") {
            //     eaxmple3:  :labelised_position_address_basis {
            //     keyWord:   if, while, :labelvalue

            int  i;

            string org = lin.String;
            if(_log != null){ log(_nm + " Enter, orig=" + org); }

            StringUtil svE = new StringUtil();

            // For example, if (equal "aaa" "aaa") { becomes if (DUMMY) {, and the stored group
            // holds the condition with its quotes back.
            if(lin.isIncludingAll(new char[] {'(',')'})){
                StringUtil parts = lin.splitBy_embracingChar('(', ')', true);
                int pn_max = parts.Length;
                for(i=0; i< pn_max; i++){
                    if(parts.isStartsWith(i, "(")){
                        KjString kss = new KjString(parts[i]);
                        kss.embracingReplacer_reverse(keys);
                        svE.put(kss.String);
                        parts.replaceOne(i, "(DUMMY)");
                    }
                }
                string lin_alt = parts.get_connectedValue(null);
                lin = new KjString(lin_alt);
                if(_log != null){ log(_nm + " () embracing is replaced. now=\"" + lin.String +"\" "); }
            }
            if(! lin.EndsWith_ssC("{")){
                uLogError(_nm + " '{' is NOT found last of \"" + org + "\"");
                return false;
            }
            // Only the text before the '{' remains for the keyword test.
            lin.Divide("{", null);
            lin.useFormer();
            if(lin.NOZLS){ eLog(_nm + " Format Error. \"" + org + "\" ", null);  return false; }

            string kwd = null;
            lin.skip_theseChars(" \t", true, null);

            if(lin[0] == ':')      { kwd = "label"; }
            else if(lin.StartsWith("if"))     { kwd =     "if";}
            else if(lin.StartsWith("while"))  { kwd = "while"; }
            else if(lin.StartsWith("else"))   { kwd = "else"; }
            else
            {
                uLogError(_nm + " No 'key' (ex. while, ':', if, else, etc) in \"" + org + "\"");
                return false;
            }

            string v1 = null;
            if(kwd.Equals("label"))
            {
                // Leading blanks and colons are skipped and any text after '=' is taken, so :loop
                // { gives loop, and :x = loop { also gives loop.
                lin.skip_theseChars(" \t:", true, null);
                if(lin.Divide("=", null)){ lin.useLatter(); }
                lin.Trim(null, new char[] {' ','\t','\u3000'});
                if(lin.NOZLS){ uLogError(_nm + "[label] Format Error. \"" + org + "\""); return false; }

                v1 = lin.String;
            }
            if(kwd.Equals("if"))
            {
                // if and while need a parenthesized condition, and the first group found becomes
                // the stored value.
                if(svE.Length < 1){ uLogError(_nm + "[if] Format Error. \"" + org + "\" "); return false; }

                v1 = svE.getTop(false);
            }
            if(kwd.Equals("while"))
            {
                if(svE.Length < 1){ uLogError(_nm + "[while] Format Error. \"" + org + "\" "); return false; }

                v1 = svE.getTop(false);
            }
            // Top-level blocks get level 1. The jump column stays -1 until set_sectionEnds finds
            // the matching '}'.
            _nest++;
            _nestName.putOrReplace(_pos, "{", kwd, v1, null);
            _nestInfo.addNS_nM(_pos, _nest, 0, -1);
            uLog(_nm + " CurrentNestLevel="+ _nest +" _nestName [0]=\"{\", [1]=\"" + kwd +"\", [2]=\"" + v1 +"\"  _nestInfo[0]=" + _nest + " [1]=0 [2]=-1");

            return true;
        }
        /// <summary>
        /// Pairs the '}' on line _pos with the latest row at the current level. Inner blocks sit at
        /// deeper levels, and after each earlier pair at this level a new opener must come before
        /// another '}' can arrive, so that latest row is the matching opener. For example, with
        /// while (c) { at 0, a at 1 and } at 2, position 0 gets jump 2 and position 2 gets parent
        /// 0.
        /// </summary>
        private bool set_sectionEnds(KjString lin)
        {
            string _nm = "[set_sectionEnds][_nest=" + _nest + "]";

            TripleInt dmyNI = new TripleInt(0, -1);
            TripleObj workO = dmyNI;
            // Collects the rows recorded at the current level. The highest key among them is the
            // opener, and finding none means a '}' with no open block.
            _nestInfo.collect_byTypeA(ref workO, _nest);
            int idx_found = workO.getIndex_MAX(dmyNI.NullIndex);
            if(idx_found <= dmyNI.NullIndex)
            {
                uLogError(_nm + " '{' location is NOT found!");
                return false;
            }
            string kind_found = _nestName.Su1[idx_found]; // Valid too if null.

            if(kind_found == null)
            {
                uLogError(_nm + " _nestName.Su1[" + idx_found + "] is null, lin=" + lin.String);
                dmyNI.Log = _log;
                dmyNI.dump_asHex("int");
                return false;
            }
            uLog(_nm + " lv" + _nest + " Pair detected. from:" + idx_found.ToString() + " to:" + _pos.ToString() + " kind:" + kind_found);
            // The opener's jump column now points at this '}', which is what get_tailPos returns
            // for it.
            _nestInfo.replaceOne_nM(idx_found, 2, _pos);

            _nestName.putOrReplace(_pos, "}", null, null, null);
            int parent;
            // Only a while closer keeps its opener's position as parent; any other kind, including
            // labels, stores -1.
            if(kind_found.Equals("while"))  { parent = idx_found; }
            else                            { parent = -1; }   // if or else.
            _nestInfo.addNS_nM(_pos, _nest, 1, parent);
            uLog(_nm + " nest="+ _nest +" val=\""+ lin.String+ "\"" );
            // The level drops after the pair is stored, so the next '}' pairs with the enclosing
            // block.
            _nest--;
            return true;
        }
        /// <summary>
        /// Returns the position of the '}' that closes the block opened at startPos. It returns -1
        /// when startPos has no row, is a '}' row, or its closer was never recorded. For example,
        /// with a while at 0 closed at 2, get_tailPos(0) gives 2.
        /// </summary>
        private int get_tailPos(int startPos)
        {
            object[] oa = _nestInfo.getObj_nM(startPos);
            if(oa == null)
            {
                eLog("[get_tailPos] No nestInfo for startPos.(=" + startPos + ") ", null);
                return -1;
            }
            log("[get_tailPos] pos=" + startPos +" level=" + ((int)oa[0])
                              +" jump=" + ((int)oa[2]));
            if((int)oa[1] == 0  &&  (int)oa[2] >= 0){ return (int)oa[2]; }
            return -1;
        }
        /// <summary>
        /// Skips the else body. Starting after the current line, it scans for the first registered
        /// '}' row at the else opener's own level; nested closers sit deeper, so this is the else
        /// block's closer. It returns the position after that closer. Reaching the end of _filt, or
        /// finding the closer on the last line, gives -1, which exec treats as a failure.
        /// </summary>
        private int command_else(KjString lin)
        {
            object[]  oa = null;
            string[]  sa = _nestName.get_nM(_pos);
            oa = _nestInfo.getObj_nM(_pos);
            if(oa == null){ eLog("[command_else] NO nestInfo, _pos=" + _pos, null); return -1; }
            if(sa == null || oa == null)
            {
                eLog("[command_else] 'else' is NOT registed. _pos=" + _pos, null);
                return -1; 
            }

            int ilv = (int)oa[0];
            int x = _pos + 1;
            while(true)
            {
                if(_filt.getString(x) == null)
                {
                    eLog("[command_else] 'else' nest Level ?", null);
                    return -1;
                }
                sa = _nestName.get_nM(x);
                // This loop body runs at most once; its breaks just move the scan on to the next
                // position.
                while(sa != null)
                {
                    if(sa[0].Equals("}"))
                    {
                        oa = _nestInfo.getObj_nM(x);
                        if(oa == null  ||  (int)oa[0] != ilv)
                        {
                            break;
                        }
                        int lastPos = x + 1;
                        if(_filt.getString(lastPos) == null)
                        {
                            log("[command_else] 'else' last of File.");
                            return -1;
                        }
                        return lastPos;
                    }
                    break;
                }
                x++;
            }
            // Not Reached Here!!
        }
        /// <summary>
        /// Ends a gosub: pops the top frame, reinstates the caller's local tables, then stores the
        /// return value in the variable the frame names, if any, and returns the saved resume
        /// position. The locals are restored before the store, so a local return variable lands in
        /// the caller's table. Any exception, such as popping an empty stack, is caught, and the
        /// run continues with the next line.
        /// </summary>
        private int popLocalVars(long longv, string strv, byte[] binv)
        {
            string _nm = "popLocalVars";
            try {
                object[] svs = _gosub.Pop() as object[];
                int backJump = (int)svs[0];
                _strl = svs[1] as Hashtable;
                _longl = svs[2] as Hashtable;
                _binl = svs[3] as Hashtable;
                string hk = svs[4] as string;

                // The while only provides a block to break out of, and each path leaves after one
                // pass.
                while(hk != null)
                {
                    varType atr;
                    object key = get_varHashkey(hk, out atr);
                    if(key == null)
                    {
                        uLogError("[" + _nm + "] 'retvar' suffix Error : " + hk);
                        break;
                    }
                    // The variable's type picks the value stored. Parameters and string variables
                    // get the string, integer variables get the long, and anything
                    // setValue_fromBinary accepts gets the byte array.
                    if(atr == KjMacro.varType.inputParam)
                    {
                        // For a parameter, the key holds its index as a long.
                        long  aa = (long)key;
                        _input[(int)aa] = strv;
                        break;
                    }
                    if(atr == KjMacro.varType.bit_isLong)
                    {
                        setLong_int(key, longv);
                        break;
                    }
                    if(atr == KjMacro.varType.intLocal)
                    {
                        setLong_intl(key, longv);
                        break;
                    }
                    if(atr == KjMacro.varType.bit_isString)
                    {
                        setString_str(key, strv);
                        break;
                    }
                    if(atr == KjMacro.varType.strLocal)
                    {
                        setString_strl(key, strv);
                        break;
                    }
                    if(setValue_fromBinary(atr, key, binv)){ break; }

                    uLogError("[" + _nm + "] ReturnVar Error-2 : " + hk);
                    break;
                }
                return backJump;
            }
            catch{}
            uLogError("[" + _nm + "] Pop Error (stack empty)");
            return _pos + 1;
        }

        // Hash table function
        // enforced save
        private void setString_str(object idx, string strv)
        {
            // Stores a string, turning null into an empty string. If the store throws, the key is
            // removed and the store retried once; a second failure is ignored and leaves the table
            // as it was.
            if(strv == null){ strv = ""; }
            try{ _str[idx] = strv; }          // normal case
            catch{
                try{ _str.Remove(idx);  _str[idx] = strv; }
                catch{}
            }
        }
        private void setString_strl(object idx, string strv)
        {
            // Same pattern as setString_str, applied to the local string table that gosub frames
            // swap.
            if(strv == null){ strv = ""; }
            try{ _strl[idx] = strv; }          // normal case
            catch{
                try{ _strl.Remove(idx);  _strl[idx] = strv; }
                catch{}
            }
        }
        private void setLong_int(object idx, long longv)
        {
            // Same retry pattern on the global integer table; a long needs no null handling.
            try{ _long[idx] = longv; }          // normal case
            catch{
                try{    _long.Remove(idx);
                            _long[idx] = longv;
                }
                catch{}
            }
        }
        private void setLong_intl(object idx, long longv)
        {
            // Local counterpart of setLong_int, on the table that gosub frames swap.
            try{ _longl[idx] = longv; }          // normal case
            catch{
                try{    _longl.Remove(idx);
                            _longl[idx] = longv;
                }
                catch{}
            }
        }
        private void addString_str(object idx, string strv)
        {
            // Appends by reading, concatenating and storing. A null read concatenates as empty in
            // C#, so adding "c" to "ab" stores "abc".
            setString_str(idx, getString_str(idx) + strv);
        }
        private void addString_strl(object idx, string strv)
        {
            setString_strl(idx, getString_strl(idx) + strv);
        }
        private void addLong_int(object key, long longv)
        {
            // Adds by reading the current value and storing the sum; for example, 5 plus -2 stores
            // 3.
            setLong_int(key, (getLong_int(key) + longv));
        }
        private void addLong_intl(object key, long longv)
        {
            // Local counterpart of addLong_int, reading and writing the swapped local integer
            // table.
            setLong_intl(key, (getLong_intl(key) + longv));
        }
    }
    // public class KjMacro
}
