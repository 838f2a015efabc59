/*
 * Runs a rule script over every row of a mail-list DataSet, and moves, copies, deletes, forwards
 * or flags the mails that the rules match. furiwake expands include lines and splits off the
 * initially and finally blocks. It then calls doFiltering once before the rows, once for each row
 * and once after them. doFiltering parses each line with getOptions and tests it with isMatch or
 * with a command check. Row state such as _nodeSSS, _srcF, the header and body caches, Judge and
 * State is replaced for each row, while Str[], Int[], input results and macro output carry over.
 * Local moves are queued in _yoyaku and written out after the loop, and IMAP4 operations are
 * batched in _i4u.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using System.Windows.Forms;
using System.Globalization;

// 名前空間が宣言されている
using TorveNix;
using KjFormClassNs;
using AyumipizKwsk;
using PellaLin;
using KjTcpIp;
using RalleNex;
using AntiAdNs;

namespace RenvoTix
{
	/// <summary>
	/// ElvaToFuriwake の概要の説明です。
	/// </summary>
	public class ElvaToFuriwake
	{
        /// <summary>
        /// Host form that supplies the configuration, directories, IMAP4 access, address book, SMTP
        /// lists and dialog marshalling. Nearly every side effect outside this class goes through
        /// it.
        /// </summary>
        private Form1 _form1;
        private TorveNix.DbgLog _log;
        /// <summary>
        /// Shared configuration store. The constructor reads it under its SyncRoot lock, and
        /// convString reads Config(...) values from it without locking.
        /// </summary>
        private TorveNix.StringUtil _cfg;
        private string _baseDir;
        private string _workDir;
        /// <summary>
        /// Set once in the constructor from the "dir.trash" setting, falling back to BaseDir\trash.
        /// </summary>
        private string _trashDir;

        // delegate pass
		private TorveNix.StringUtil userStr = new TorveNix.StringUtil();
        /// <summary>
        /// Script integers Int[n]. setInt writes them and convInt and convString read them. Like
        /// userStr, they are never reset by this class, so a counter such as Int[0]+=1 keeps
        /// growing across rows.
        /// </summary>
        private TorveNix.IntRosary userInt = new TorveNix.IntRosary(16, 0);

        // working
        private StringBuilder _memo = new StringBuilder(256);
        /// <summary>
        /// Non-null only when _form1.FuriwakeTestMode was true at construction. In that case
        /// isTestmode writes a description of each move or copy here and suppresses the action, and
        /// furiwake shows the text in a window at the end.
        /// </summary>
        private StringBuilder _testMode;
        /// <summary>
        /// Column values of the row being filtered, keyed by the column names listed in furiwake.
        /// Text columns are later read through convString, which decodes entities and base64.
        /// </summary>
        private Hashtable _nodeSSS;
        /// <summary>
        /// The row's "size" column, defaulting to 0. "Size" in conditions and convInt reads it.
        /// </summary>
        private long _mailSize;

        /// <summary>
        /// Pending list-file writes. Each entry uses the target folder's dir_mailList.xml path as
        /// channel, the row's XML with the new source as value, and "copy" or "move" as key.
        /// update_listXmlFile drains it after all rows.
        /// </summary>
        private TorveNix.SSSutil _yoyaku;
        private TorveNix.KjDataSet _dtSet;  
        // _dtSet must be a reference. Since the conf must be dynamiclly updated.

        private Imap4util _i4u;

        // counter
        private int _numMove;
        private int _numCopy;
        private int _numDele;
        private int _numForw;
        private int _numFlag;
        private int _numUnfl;
        /// <summary>
        /// Incremented for every include line that is found, and passed to readFilteringFile so
        /// that $INCLUDE_COUNTER$ becomes INC_1, INC_2 and so on. It is never reset, so the numbers
        /// keep rising across runs of the same instance.
        /// </summary>
        private int _includeCounter;
        private int _numBaye;

        // 
        private string _srcF;
        /// <summary>
        /// Size passed along with _srcF when fetching; furiwake always sets it to 1.
        /// </summary>
        private long _srcFsz;
        /// <summary>
        /// Cached result of getLocalFile, which may be an "NG:" string. set_srcF clears it.
        /// </summary>
        private string _srcF_local; //local file path

        /// <summary>
        /// The _srcF for which _mHeader was built. furiwake_setMailheader compares against it to
        /// avoid reading the same header twice.
        /// </summary>
        private string _mHeaderSource;
        private StringUtil _mHeader;
        /// <summary>
        /// IP to country-code pairs from WHOIS lookups. Cleared at the start of each furiwake run;
        /// a failed lookup is stored as "?" so that it is not repeated.
        /// </summary>
        private TripleStr _ccTLD_cache; // cache for whoIs lookup

        // $state
        enum judge
        {
            SPAM = -1,
            Unknown = 0,
            Safe = 1,
        };
        judge Judge;
        /// <summary>
        /// Script integer for State conditions and actions. doFiltering sets it to 0 at the start
        /// of every pass, so it only lives for one row or one initially/finally block.
        /// </summary>
        int State;

        // mailBody
        private string _mailBodySrc;
        /// <summary>
        /// Concatenated text/plain and text/html content of the cached mail, filled by
        /// get_mailInstance.
        /// </summary>
        private KjString _mailBody;
        private MailAnalyze _ma;

        // for multiple SPAM test
        private StringUtil _svrUse;
        /// <summary>
        /// True at the start of each run and cleared after the first isSPAM_setServers call, so the
        /// whitelist reset request is made at most once per run.
        /// </summary>
        private bool _resetWhiteList;

        /// <summary>
        /// Signature that F13_beginInvoke uses to call dlg_inputString with the split options and
        /// the quoted-text map.
        /// </summary>
        delegate void DLG_inputString(object o_su, object o_keys); //parameter for F13_beginInvoke
        /// <summary>
        /// The currently open input dialog, created on the form's thread by dlg_inputString and
        /// closed by dlg_close_f or by a new dialog.
        /// </summary>
        private KjFormClassNs.KjInputForm _f;

        /// <summary>
        /// Results of the last input dialog. uInpOk is false when it was cancelled, and convString
        /// returns uInp1 to uInp3 for $1 to $3.
        /// </summary>
        private bool uInpOk;
        private string uInp1;
        private string uInp2;
        private string uInp3;

        // output from Macro
        private TorveNix.StringUtil macroStr;

        /// <summary>
        /// True while an input dialog is open. inputSentence sets it, inputStringEv or a timeout
        /// clears it, and inputWait polls it from the filtering thread.
        /// </summary>
        private TorveNix.MonitoredInt _f_inUse = new TorveNix.MonitoredInt(false);
        /// <summary>
        /// Characters that end a server name in getServers. They are built once on first use and
        /// shared across instances.
        /// </summary>
        private static string getServers_stopChars = null;

        /// <summary>
        /// Static key set of untrusted server names (the values are empty strings), shared by all
        /// instances. furiwake sets it to null when a newer zip was copied or when the dump file is
        /// gone, so that the next check reloads it.
        /// </summary>
        private static Hashtable untrustedSite = null;
        private static Hashtable untrustedKeyw = null;  // keyw may not contain ',::;'. To aviod the conflict with SSS.
        /// <summary>
        /// Extra site list loaded by LoadUslAdditonal lines and checked only with the "+a" option.
        /// furiwake resets it on every run.
        /// </summary>
        private static Hashtable untrustedSite2 = null; // second USL that can be loaded by Macro
        /// <summary>
        /// Zip paths already merged into untrustedSite2, compared case-insensitively so that each
        /// zip is loaded only once per run.
        /// </summary>
        private static StringUtil untrustedSite2zip = null;

        //
        public static TorveNix.MonitoredLong ZipUpdateTicks = new TorveNix.MonitoredLong(-1L);

        //
        public ElvaToFuriwake(Form1 f1)
		{
            // Takes the configuration, log and directories from the form once. Test mode is also
            // decided here, so changing it on the form later has no effect on this instance.
            _form1 = f1;
            if (f1.FuriwakeTestMode)
            {
                _testMode = new System.Text.StringBuilder(256);
                _testMode.Append("[TESTMODE]" + KjString.CrLf);
            }
            _cfg = _form1.get_cfg();
            _log = _form1.Log;
            _baseDir = _form1.BaseDir;
            _workDir = _form1.WorkDir;
            // Reads dir.trash while holding the config's SyncRoot, the same lock other users of
            // the store can take while changing it.
            lock (_cfg.SyncRoot)
            {
                _trashDir = _cfg.getValue_ssC("dir.trash", _baseDir + @"\trash");
            }
        }
        public void set_log(DbgLog log)
        {
            _log = log;
        }
        private void log(string str)
        {
            // Logging is skipped entirely while no log is set; set_log can attach one later.
            if (_log == null) return;
            _log.wLog("[Furiwake]" + str);
        }
        // e=null for information only
        private void eLog(string str, Exception ex)
        {
            if (_log == null) return;
            // Error text goes both to the log and to _memo. With an exception, its full ToString
            // follows the message after two spaces.
            string str2 = "[Error]";
            if (ex != null)
            {
                str2 = str2 + str + "  " + ex.ToString();
            }
            else
            {
                str2 += str;
            }
            _log.wLog("[!][Furiwake]" + str2); //ログに記録する
            _memo.Append(str2);
            _memo.Append("\r\n");
        }
        //
        private void countUp(string actionCode)
        {
            // A null code resets the move, copy, forward, flag and unflag counters; furiwake does
            // this before the row loop. Codes that match no branch, such as "", "setStr" or a jump
            // text, change nothing.
            if (actionCode == null)
            {
                _numMove = 0;
                _numCopy = 0;
                _numForw = 0;
                _numFlag = 0;
                _numUnfl = 0;
                return;
            }
            if (actionCode.Equals("move"))
            {
                _numMove++;
            }
            else if (actionCode.Equals("copy"))
            {
                _numCopy++;
            }
            else if (actionCode.Equals("delete"))
            {
                _numDele++;
            }
            else if (actionCode.Equals("forward"))
            {
                _numForw++;
            }
            else if (actionCode.Equals("flag"))
            {
                _numFlag++;
            }
            else if (actionCode.Equals("unflag"))
            {
                _numUnfl++;
            }
            else if (actionCode.Equals("Bayesian"))
            {
                _numBaye++;
            }
        }
        // 
        private void set_srcF(string str, long sz)
        {
            // A new source also drops the cached local path, so getLocalFile fetches again for the
            // new mail.
            _srcF = str;
            _srcFsz = sz;
            _srcF_local = null;
        }
        // 
        private string getLocalFile()
        {
            // Returns the local file for the current mail: IMAP4 references are downloaded once
            // through the form and local paths are returned as they are. The result, including an
            // "NG:" error string, is cached in _srcF_local, so a failed fetch is not retried for
            // the same row.
            string str2 = "[getLocalFile]";
            if (_srcF == null) return "NG: _srcF null";
            if (_srcF_local != null) return _srcF_local;
            if (_srcF.StartsWith(",::;"))
            {
                _srcF_local = _form1.getMailFile_imap4(_srcF, _srcFsz);
            }
            else
            {
                _srcF_local = _srcF;
            }
            if (_srcF_local.StartsWith("NG:"))
            {
                eLog(str2 + " file? _srcF=" + _srcF, null);
                return _srcF_local;
            }
            return _srcF_local;
        }
        
        // main
        public int furiwake(System.Data.DataSet dSet, StringUtil su)
        {
            // Entry point: filters all rows of dSet with the script lines in su and returns how
            // many rows were removed from the dataset. Every early exit, including a null dataset,
            // an empty script, zero rows or a failed IMAP4 login, returns 0 with no rows removed.
            string methodName = "[furiwake]";
            if (dSet == null) return 0;
            log(methodName + KjString.str_Enter);
            if (_testMode != null)
            {
                _testMode.Append(" 前処理開始 " + KjTime.convTicksToString(-1L, null) + " ...");
                _testMode.Append(KjString.CrLf);
            }

            // The WHOIS cache and the whitelist request are reset for each run.
            _ccTLD_cache = null;
            _resetWhiteList = true;

            // The dataset wrapper is rebuilt on each call, because the caller may pass a different
            // DataSet each time.
            _dtSet = new KjDataSet(dSet);
            _dtSet.log = _log;
            _yoyaku = new SSSutil();
            
            // if updated
            if (update_untrustedSiteZip(false))
            {
                untrustedSite = null;
                untrustedKeyw = null;
                KjFile.Delete(UntrSitesBinfile);
                KjFile.Delete(UntrKeywsBinfile);
            }
            else if (!KjFile.Exists(UntrSitesBinfile, false))
            {
                untrustedSite = null;
                untrustedKeyw = null;
            }
            // The additional list is cleared on every run; script lines must load it again.
            untrustedSite2 = null;
            untrustedSite2zip = null;

            //
            string tmps;
            int j;
            int cnt;
            // Each pass of includeFilter expands include lines. Passing is repeated while a pass
            // still expanded something and the script holds at most 20000 lines; a null result
            // (empty script) ends the run with 0.
            do
            {
                su = includeFilter(su, out cnt);
                if (su == null) return 0;
            }
            while (cnt != 0 && su.Length <= 20000);

            int slen = su.Length;
            if (slen < 1) return 0;
            
            // Dumps the fully expanded script to the log.
            su.dump(_log, "furiwake;DEBUG");
            _svrUse = null;

            //
            int r_len = _dtSet.get_rowCount(0);
            // Returns 0 when the dataset has no rows in table 0, before any filtering or IMAP4
            // work.
            if (r_len < 1) return 0;
            countUp(null);
            log(methodName + " Row count=" + r_len);

            // For IMAP4 accounts the connection is set up first; if it fails, the whole run stops
            // before any block runs.
            if (_form1.isImap4Server())
            {
                //Imap(delete/move/copy)に必要
                tmps = _form1.getImap4Instance(false);
                if (tmps.StartsWith("NG:"))
                {
                    eLog(methodName + tmps, null);
                    return 0;
                }
                _i4u = new Imap4util(_workDir);
                _i4u.Log = _log;
            }

            StringUtil su2;
            StringUtil su3;
            // setFilterSu splits off the initially and finally blocks, and su keeps only the
            // per-row lines.
            su = setFilterSu(su, out su2, out su3);
            // The initially block runs once with row index -1. A false result (an exception, or a
            // failed or timed-out input) aborts the run with 0 and nothing committed.
            if (!doFiltering(su2)) return 0;

            //
            int[] delNodesArr = new int[r_len];
            int delNodesIdx = 0;
            _form1.F13_Label1Message("Filtering Now...");
            if (_testMode != null)
            {
                _testMode.Append(" 振り分け開始 " + KjTime.convTicksToString(-1L, null) + " ...");
                _testMode.Append(KjString.CrLf);
                _testMode.Append(KjString.CrLf);
            }

            for (int i = 0; i < r_len; i++)
            {
                log(methodName + " Strat, _dtSet Row=" + i + "  Row_total=" + r_len);

                // Fetches the row's column values by the names in the '<'-separated list into
                // _nodeSSS; the script and the checks below read the current mail only from here.
                _nodeSSS = _dtSet.get_columnValues(0, i, "subject<source<from-addr<from-name<to-addr<content-type<recvIpList<reFwd<flag", " \t　");
                _mailSize = _dtSet.get_contentsLong(0, i, "size", 0);
                // The source is registered with size 1, which also clears the cached local path
                // from the previous row.
                set_srcF(_nodeSSS["source"] as string, 1);
                // _dtSertにsource情報がないものは、振分けしない。
                // POP3なら、まだダウンロードしていない(c:\local\その設定)か、
                // 管轄外であって他振分フィルを実行している。いずれも振分けしない。
                if (!KjString.isNOZLS(_srcF))
                {
                    // With fewer than 2000 rows, each local source file is checked. A missing file
                    // is registered for deletion and its row Num recorded, so the row is removed
                    // without being filtered; IMAP4 references skip this check.
                    if (r_len < 2000 && !_srcF.StartsWith(",::;") && !KjFile.Exists(_srcF, false))
                    {
                        eLog(methodName + "[" + i + "] source NOT exist! node XML=" + _dtSet.getAsXmlString(0, i), null);
                        // あるはずないのに……これはなんだ？　どうしよう。
                        _form1.PopImapMailDelete_regIt(_srcF);
                        delNodesArr[delNodesIdx] = _dtSet.get_contentsInt(0, i, "Num", -1);
                        delNodesIdx++;
                        continue;
                    }

                    j = i + 1;
                    tmps = _nodeSSS["subject"] as string;
                    // Only the first 15 characters of the subject appear in the progress label.
                    if (tmps != null && tmps.Length > 15) tmps = tmps.Substring(0, 15);
                    _form1.F13_Label1Message("処理中 [" + j + "/" + r_len + "] \"" + tmps + "...\"");

                    // Runs all per-row lines for this mail. A false result aborts the run with 0,
                    // and the queued list writes, IMAP4 batches and row removals are then skipped.
                    if (!doFiltering(su, i, ref delNodesArr, ref delNodesIdx)) return 0;
                }

                // Cancel only breaks the loop. The finally block, the list writes and the IMAP4
                // batch still run for the rows already done.
                if (Form13.ButtonClicked.isEquals("Cancel")) break;
                // Sleep(0) yields the thread between rows.
                System.Threading.Thread.Sleep(0);
            }
            // The finally block runs once after all rows, again with row index -1.
            if (!doFiltering(su3)) return 0;
            // Passing null releases the cached MailAnalyze of the last mail.
            get_mailInstance(null);
            // Queued moves and copies are written to each target folder's list file only now, once
            // per folder.
            update_listXmlFile();

            // IMAP4 operations collected during filtering run in the order delete, move, copy.
            if (_i4u != null)
            {
                _i4u.delMails_exec(_form1.Imap4Object);
                _i4u.moveMails_exec(_form1.Imap4Object);
                _i4u.copyMails_exec(_form1.Imap4Object);
            }

            log(methodName + " 最終的なdelNodesIdx値(_dtSetから削除されるnode数)=" + delNodesIdx);
            // Rows are removed by their Num key, using only the first delNodesIdx entries of the
            // array.
            _dtSet.removeRow_byKey(0, delNodesArr, delNodesIdx);

            // A low-priority background thread closes any open input dialog and shows the summary
            // popup, so furiwake returns without waiting for them.
            try
            {
                System.Threading.Thread th = new System.Threading.Thread(
                    new System.Threading.ThreadStart(this._furiwakeEnd_th)
                    );
                if (th != null)
                {
                    th.IsBackground = true;
                    th.Priority = System.Threading.ThreadPriority.Lowest;
                    th.Start();
                }
            }
            catch { }

            // In test mode the collected report is shown from another background thread, which
            // hands the work to the form's dialog marshalling.
            if (_testMode != null)
            {
                _testMode.Append(" 振り分け終了 " + KjTime.convTicksToString(-1L, null));
                _testMode.Append(KjString.CrLf);
                try
                {
                    System.Threading.Thread th2 = new System.Threading.Thread(
                        new System.Threading.ThreadStart(this.show_testModeResult_th)
                        );
                    th2.IsBackground = true;
                    th2.Start();
                }
                catch { }
            }

            //
            return delNodesIdx;
        }

        //
        private void show_testModeResult_th()
        {
            try
            {
                // execDlg_p1 runs dlg_show_testModeResult through the form; any exception is
                // swallowed, so a failed display does not disturb the caller.
                _form1.execDlg_p1(new Form1.DLG_p1(dlg_show_testModeResult), null);
            }
            catch { }
        }

        //
        private void dlg_show_testModeResult(object dummy)
        {
            try
            {
                // The report window opens 10 pixels right of and below the main form and is owned
                // by it.
                Form3 form3 = new Form3(_form1.Left + 10, _form1.Top + 10, _form1, true, false);
                form3.set_displayText(_testMode.ToString(), "TESTMODE", false);
                form3.Show(_form1);
            }
            catch { }
        }

        //
        private void _furiwakeEnd_th()
        {
            try
            {
                // Waits 200 ms, then asks dlg_close_f with "popup" to close any input dialog and
                // show the summary.
                System.Threading.Thread.Sleep(200);
                _form1.execDlg_p1(new Form1.DLG_p1(dlg_close_f), "popup");
            }
            catch { }
        }

        // the 1st block { initially }
        private StringUtil setFilterSu(StringUtil su, out StringUtil suInitially, out StringUtil suFinally)
        {
            // Splits the script into three parts. Lines inside an "initially" block go to
            // suInitially, lines inside a "finally" block go to suFinally, and all others are
            // returned. Each line is trimmed of spaces, tabs, ideographic spaces and ';', and its
            // tabs become spaces. A block ends at the first line starting with '}', so nested
            // braces are not tracked. Example: "initially {", "print \"go\"", "}", "if * dir=x"
            // gives suInitially = print "go" and returns if * dir=x.
            string tmps = null;
            bool block = false;
            bool block2 = false;
            suInitially = new StringUtil();
            suFinally = new StringUtil();

            StringUtil retv = new StringUtil();
            StringUtil tmpSu = su;
            StringUtil alt = null;
            int j = -1;
            // fetchNext walks the lines and may hand back another StringUtil in alt to continue
            // from; the loop ends at NullIndex or a null line.
            for (; tmpSu != null; tmpSu = alt)
            {
                if (tmpSu.fetchNext(ref j, ref tmps, ref alt) == su.NullIndex || tmps == null)
                {
                    break;
                }
                string sp = tmps;
                KjString kjs = new KjString(sp.Trim(' ', '\t', '\u3000', ';'));
                kjs.Replace("\t", " ", true);
                if (block)
                {
                    if (kjs[0] == '}')
                    {
                        block = false;
                        continue;
                    }
                    suInitially.add(kjs.String);
                    continue;
                }
                else if (block2)
                {
                    if (kjs[0] == '}')
                    {
                        block2 = false;
                        continue;
                    }
                    suFinally.add(kjs.String);
                    continue;
                }
                else if (kjs.StartsWith_igC("initially"))
                {
                    // The whole opening line is dropped, so text after "initially" on that line is
                    // not kept.
                    block = true;
                    continue;
                }
                else if (kjs.StartsWith_igC("finally"))
                {
                    block2 = true;
                    continue;
                }
                retv.add(kjs.String);
            }
            return retv;
        }

        // 
        private bool doFiltering(StringUtil su)
        {
            // Runs an initially or finally block: row index -1 and no delete array.
            int[] delNodesArr = null;
            int delNodesIdx = 0;
            return doFiltering(su, -1, ref delNodesArr, ref delNodesIdx);
        }
        // 
        private bool doFiltering(StringUtil su, int rowIdx, ref int[] delRows, ref int delRowsIdx)
		{
            // Interprets the script lines in order for one row, or for none when rowIdx is -1.
            // Lines starting with "if " or '*' are conditions with actions; input, print, macro,
            // deletefile, copyfile and loadusladditonal are statements; any other line is skipped.
            // It returns true when it reaches the end, hits a move or delete, or misses a jump
            // label. It returns false only when inputSentence fails or an exception is thrown.
            string methodName = "[doFiltering]";
            try
            {
                string tmps = null;
                
                // Judge and State restart for each pass, so one row's verdict never leaks into the
                // next.
                Judge = judge.Unknown;
                State = 0;

                StringUtil su2 = su;
                StringUtil alt = null;
                int i2 = -1;
                while (su2 != null)
                {
                    if (su2.fetchNext(ref i2, ref tmps, ref alt) == su.NullIndex || tmps == null)
                    {
                        break;
                    }
                    KjString kjs2 = new KjString(tmps);
                    string tmp = "";
                    // A leading '*' is shorthand for an always-true condition: "* dir=c:\box" is
                    // handled as "if * dir=c:\box".
                    if (kjs2[0] == '*')
                    {
                        kjs2.substring(1, true);
                        kjs2.prepend("if *");
                    }
                    if (kjs2.StartsWith("if "))
                    {
                        // Drops "if" and surrounding spaces, leaving the condition token followed
                        // by its options for getOptions.
                        kjs2.substring(2, true);
                        kjs2.Trim(null, new char[] { ' ', '\u3000' });
                        OperSet operSet;
                        StringUtil su3 = getOptions(kjs2, out operSet);
                        // fPartIsComm selects command conditions (such as SPAM, Bayesian or File);
                        // all others compare a field value in string mode.
                        if (!operSet.fPartIsComm)
                        {
                            tmp = filtering_StringMode(rowIdx, operSet, su3);
                        }
                        else
                        {
                            tmp = filtering_CommandMode(rowIdx, operSet, su3);
                        }
                        countUp(tmp);
                        // A move or delete records the row's Num and stops reading further lines
                        // for this row, so later rules never see a mail that has already gone.
                        if (tmp.Equals("move") || tmp.Equals("delete"))
                        {
                            delRows[delRowsIdx] = _dtSet.get_contentsInt(0, rowIdx, "Num", -1);
                            delRowsIdx++;
                            break; 
						}
                    }
                    else if (tmps.StartsWith("input ", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!inputSentence(new KjString(tmps))) return false;
                    }
                    else if (tmps.StartsWith("print ", StringComparison.OrdinalIgnoreCase))
                    {
                        printSentence(new KjString(tmps));
                    }
                    else if (tmps.StartsWith("macro ", StringComparison.OrdinalIgnoreCase))
                    {
                        execMacro(new KjString(tmps));
                    }
                    else if (tmps.StartsWith("deletefile ", StringComparison.OrdinalIgnoreCase))
                    {
                        execDeleteFile(new KjString(tmps));
                    }
                    else if (tmps.StartsWith("copyfile ", StringComparison.OrdinalIgnoreCase))
                    {
                        execCopyFile(new KjString(tmps));
                    }
                    else if (tmps.StartsWith("loadusladditonal ", StringComparison.OrdinalIgnoreCase))
                    {
                        loadUslAdditonal(new KjString(tmps));
                    }
                    // A Jump: option comes back as its own text, for example "Jump:done". The
                    // search for the line ":done" (exact case) starts from the current segment
                    // su2, and processing resumes there; a missing label ends the row without
                    // failing the run.
                    if (tmp.ToLower().StartsWith("jump:"))
                    {
                        KjString kjs3 = new KjString(tmp);
                        kjs3.useLatter(':');
                        tmps = ":" + kjs3.String;
                        StringUtil alt2 = null;
                        int i3 = -1;
                        if (su2.find(tmps, StringComparison.Ordinal, ref alt2, ref i3))
                        {
                            su2 = alt2;
                            i2 = i3;
                            continue;
                        }
                        else
                        {
                            // 存在しない程度で致命的エラーにはしない。
                            eLog(methodName + " NO Label, \"" + tmps + "\"", null);
                            _memo.Append("[?] Label ");
                            _memo.Append(tmps);
                            _memo.Append(" is NOT found");
                            break;
                        }
                    }
                    else
                    {
                        // Advances to whatever segment fetchNext reported for the next line.
                        su2 = alt;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception ends this pass with false, which makes furiwake abort with 0.
                eLog(methodName, ex);
            }

            return false;
		}

        // furiwake.conf or su
        private bool furiwake_setMailheader()
        {
            // Builds the header collection for _srcF once and reuses it for later calls on the
            // same source. A previous failure for the same source keeps returning false without a
            // new attempt.
            if (_srcF == null) return false;
            if (_mHeaderSource != null && _srcF != null && _mHeaderSource.Equals(_srcF))
            {
                if (_mHeader != null) return true;
                return false;
            }
            _mHeaderSource = _srcF;
            _mHeader = getMailheaderCollection(_mHeaderSource);
            if (_mHeader == null) return false;
            return true;
        }
        //
        private StringUtil getMailheaderCollection(string src)
        {
            // For IMAP4 references, first asks the form for the server-side header. If the form
            // instead returns an alternative path in str, that file is parsed locally; otherwise
            // the result is null. Local files are parsed header-only and a copy of the header
            // lines is returned.
            string methodName = "[furiwake_getMailheaders][" + src + "]";
            log(methodName + KjString.str_Enter);
            string str;
            StringUtil retv;
            // The loop runs at most once and is used like an if with early exits.
            while (src.StartsWith(",::;"))
            {
                retv = _form1.getMailHeader_imap4(src, out str);
                if (retv != null)
                {
                    log(methodName + " Got rfc822.header");
                    return retv;
                }
                if (str != null)
                {
                    src = str;
                    break;
                }
                return null;
            }
            MailAnalyze ma = get_mailInstance(src);
            if (ma == null)
            {
                eLog(methodName + " Bad mail \"" + src + "\"", null);
                return null;
            }
            ma.set_log(_log);
            byte[] contents;
            int haS;
            if (!ma.analyze_headerOnly(out contents, out haS))
            {
                eLog(methodName + " analyze_headerOnly() false", null);
                return null;
            }
            return ma.duplicate_header();
        }

        // SPMCでいう/discussion.txt
        // $trimでいう　Subject: *** someother ***<<<
		private bool insideStr(string str, int offs, out string s_inner, out string s_outer)
		{
			// Splits str from offs into the text inside the first outermost [...] pair (s_inner)
			// and everything else (s_outer, which keeps the outer brackets). Nested brackets stay
			// inside s_inner, and a double quote inside the brackets makes [ and ] literal until
			// the next quote. It returns true only when a '[' was seen and the depth is back at
			// zero. Example: "Int[Int[1]]+=2" gives s_inner "Int[1]", s_outer "Int[]+=2", true.
			StringBuilder stringBuilder = new StringBuilder(64);
			StringBuilder stringBuilder2 = new StringBuilder(64);
			int i;
			int num = 0;
			bool flag = false;
			bool flag2 = false;
			// Null input or an offset past the end gives two empty strings and false.
			if (str == null || str.Length <= offs)
			{
				s_inner = "";
				s_outer = "";
				return false;
			}
			bool result = false;
			for (i = offs; i < str.Length; i++)
			{
				if (flag2)
				{
					stringBuilder2.Append(str[i]);
				}
				else if (flag)
				{
					stringBuilder.Append(str[i]);
					if (str[i] == '"')
					{
						flag = false;
					}
				}
				else if (str[i] == '[')
				{
					num++;
					result = true;
					if (num == 1)
					{
						stringBuilder2.Append(str[i]);
					}
					else
					{
						stringBuilder.Append(str[i]);
					}
				}
				else if (str[i] == ']')
				{
					num--;
					if (num > 0)
					{
						stringBuilder.Append(str[i]);
					}
					else
					{
						stringBuilder2.Append(str[i]);
						flag2 = true;
					}
				}
				else if (num > 0)
				{
					stringBuilder.Append(str[i]);
					if (str[i] == '"')
					{
						flag = true;
					}
				}
				else
				{
					stringBuilder2.Append(str[i]);
				}
			}
			s_inner = stringBuilder.ToString();
			s_outer = stringBuilder2.ToString();
			if (result && num == 0)
			{
				return true;
			}
			return false;
		}
        //
        private bool setState(string str)
		{
			// Applies "State<op><value>" with op one of =, +=, -=, *=, /=, |= or &=. The value
			// goes through convInt, so it may be a number, State, Size, Int[n], Str(...).Index or
			// an expression ending in .Length. Example: with State 3 and Int[0] = 4,
			// "State*=Int[0]" sets State to 12. Returns false on another prefix, an unknown
			// operator or a bad value.
			string methodName = "[setState][" + str + "]";
			log(methodName + KjString.str_Enter);
            KjString kjs = new KjString(str);
			if (!kjs.StartsWith_Lw("state")) return false;
			// Removes the five characters of "state" in any case.
			kjs.substring("State".Length, true);
			string sa = null;
			if (kjs.StartsWith("="))
            {
                kjs.substring(1, true);
                sa = "=";
            }
            else if (kjs.StartsWith("+="))
            {
                kjs.substring(2, true);
                sa = "+=";
            }
            else if (kjs.StartsWith("-="))
            {
                kjs.substring(2, true);
                sa = "-=";
            }
            else if (kjs.StartsWith("*="))
            {
                kjs.substring(2, true);
                sa = "*=";
            }
            else if (kjs.StartsWith("/="))
            {
                kjs.substring(2, true);
                sa = "/=";
            }
            else if (kjs.StartsWith("|="))
            {
                kjs.substring(2, true);
                sa = "|=";
            }
            else if (kjs.StartsWith("&="))
            {
                kjs.substring(2, true);
                sa = "&=";
            }
            else
            {
                return false;
            }
            log(methodName + " kjs=\"" + kjs.String + "\" op=" + sa);
            int r_int = 0;
            if (!convInt(kjs, ref r_int))
            {
                eLog(methodName + " Bad R-value. \"" + kjs.String + "\"", null);
                return false;
            }
            if (sa.Equals("=")) { State = r_int; return true; }
            else if (sa.Equals("+=")) { State += r_int; return true; }
            else if (sa.Equals("-=")) { State -= r_int; return true; }
            else if (sa.Equals("*=")) { State *= r_int; return true; }
            else if (sa.Equals("/="))
            {
                // Division by zero sets State to 0 instead of throwing.
                if (r_int == 0) State = 0;
                else State = State / r_int;
                return true;
            }
            else if (sa.Equals("|=")) { State |= r_int; return true; }
            else if (sa.Equals("&=")) { State &= r_int; return true; }
			// ここでエラーを出すのはバカ。エラー表示されると、削除しろとかいうから。
            return false;
        }
        //
        private bool setInt(string str)
        {
            // Applies "Int[k]<op><value>" with the same operators as setState. The index k is
            // resolved through convInt, so it may itself be an expression such as Int[Int[0]];
            // negative or unparsable indexes are rejected. Example: with Int[2] = 5, "Int[2]-=2"
            // leaves 3.
            string methodName = "[setInt][" + str + "]";
            log(methodName + KjString.str_Enter);
            KjString kjs = new KjString(str);
            if (!kjs.StartsWith_igC("Int[")) return false;
            string tmps;
            string xx;
            insideStr(kjs.String, 0, out tmps, out xx);
            // [0] を得る
            KjString key = new KjString(tmps);
            int key_int = -1;
            if (!convInt(key, ref key_int) || key_int < 0)
            {
                eLog(methodName + " Int[] index?", null);
                return false;
            }

            // 文字列から、Int[0]を削る
            kjs.String = xx;
            string sa = null;
            if (!kjs.useLatter(']')) return false;
           
            // =以下の文字列を処理する
            if (kjs.StartsWith("="))
            {
                kjs.substring(1, true);
                sa = "=";
            }
            else if (kjs.StartsWith("+="))
            {
                kjs.substring(2, true);
                sa = "+=";
            }
            else if (kjs.StartsWith("-="))
            {
                kjs.substring(2, true);
                sa = "-=";
            }
            else if (kjs.StartsWith("*="))
            {
                kjs.substring(2, true);
                sa = "*=";
            }
            else if (kjs.StartsWith("/="))
            {
                kjs.substring(2, true);
                sa = "/=";
            }
            else if (kjs.StartsWith("|="))
            {
                kjs.substring(2, true);
                sa = "|=";
            }
            else if (kjs.StartsWith("&="))
            {
                kjs.substring(2, true);
                sa = "&=";
            }
            else
            {
                return false;
            }
            log(methodName + " kjs=\"" + kjs.String + "\" op=" + sa);
            int r_int = 0;
            if (!convInt(kjs, ref r_int))
            {
                eLog(methodName + " Bad R-value. \"" + kjs.String + "\"", null);
                return false;
            }
            if (sa.Equals("=")) { userInt[key_int] = r_int; return true; }
            else if (sa.Equals("+=")) { userInt[key_int] += r_int; return true; }
            else if (sa.Equals("-=")) { userInt[key_int] -= r_int; return true; }
            else if (sa.Equals("*=")) { userInt[key_int] *= r_int; return true; }
            else if (sa.Equals("/="))
            {
                // As in setState, dividing by zero stores 0.
                if (r_int == 0) userInt[key_int] = 0;
                else userInt[key_int] = userInt[key_int] / r_int;
                return true;
            }
            else if (sa.Equals("|=")) { userInt[key_int] |= r_int; return true; }
            else if (sa.Equals("&=")) { userInt[key_int] &= r_int; return true; }
            return false;
        }
        //
        private bool setStr(string str)
        {
            // Applies "Str[k]=value" or "Str[k]+=value". The value is normally resolved by
            // convString, so it can be a quoted literal, a field such as Subject, Str[n],
            // Header(...) and so on. += appends to the slot, or stores the value when appendTo
            // reports no existing slot.
            string methodName = "[setStr][" + str + "]";
            log(methodName + KjString.str_Enter);
            KjString kjs = new KjString(str);
            if (!kjs.StartsWith_igC("Str[")) return false;
            string tmps;
            string xx;
            insideStr(kjs.String, 0, out tmps, out xx);       
            // [0]部分を得る
            KjString key = new KjString(tmps);
            int key_int = -1;
            if (!convInt(key, ref key_int) || key_int < 0)
            {
                eLog(methodName + " Str[] index?", null);
                return false;
            }

            // 文字列から、Str[0]を削る
            kjs.String = xx;
            string sa = null;
            if (!kjs.useLatter(']')) return false;

            // =以下の文字列を処理する
            if (kjs.StartsWith("="))
            {
                kjs.substring(1, true);
                sa = "=";
            }
            else if (kjs.StartsWith("+="))
            {
                kjs.substring(2, true);
                sa = "+=";
            }
            else
            {
                return false;
            }
            log(methodName + " kjs=\"" + kjs.String + "\" op=" + sa);

            #region サービス:(コマンドでStr[]入力 …)
            int r_int = 0;
            // Service forms such as X.Trim(chars) and X.Replace⇒("old⇒new") are recognised only
            // when a "(" follows the first character. r_int is reused here as a mode: 1 for Trim,
            // 2 for Replace⇒, 0 for a plain value.
            if (kjs.indexOf("(") > 0)
            {
                SSSutil ce = null;
                KjString kjs2 = new KjString(kjs.String);
                // Quoted sections are swapped for a placeholder first, so a ".Trim(" or "⇒" inside
                // quotes cannot trigger the split; each half gets its quotes back before
                // convString.
                kjs2.embracingReplacer('"', '"', true, ref ce, @"₦☂₦");
                KjString.embracingReplacer_reverseEscaping(ref ce, '"', '"');

                if (kjs2.Divide_igC(".Trim(", null))
                {
                    r_int = 1;
                }
                else if (kjs2.Divide_igC(".Replace⇒(", null))
                {
                    r_int = 2;
                }

                KjString kjs3 = null;
                KjString kjs4 = null;

                while (r_int != 0)
                {
                    // If the split left no former or latter part, the mode falls back to 0 and the
                    // whole text is converted as a plain value.
                    if (kjs2.DivFormer == null || kjs2.DivLatter == null)
                    {
                        r_int = 0;
                        break;
                    }
                    kjs3 = new KjString(kjs2.DivFormer);
                    kjs3.embracingReplacer_reverse(ce);
                    kjs3.String = convString(kjs3.String);
                    kjs4 = new KjString(kjs2.DivLatter);
                    kjs4.Trim("", new char[] { ')', ' ' });
                    kjs4.embracingReplacer_reverse(ce);
                    kjs4.String = convString(kjs4.String);
                    break;
                }

                if (r_int == 1)
                {
                    kjs3.Trim("", kjs4.String);
                    kjs.String = kjs3.String;
                }
                else if (r_int == 2)
                {
                    // The argument is split at "⇒" into the old and new text. For example,
                    // Str[0]=From.Replace⇒("@⇒ at ") replaces "@" in the sender address with " at
                    // ".
                    kjs4.Divide("⇒", "");
                    kjs3.Replace(kjs4.DivFormer, kjs4.DivLatter, true);
                    kjs.String = kjs3.String;
                }
            }
            #endregion

            if (r_int == 0)
            {
                kjs.String = convString(kjs.String);
            }

            //
            if (sa.Equals("="))
            {
                userStr[key_int] = kjs.String;
                log(methodName + " Set Str[" + key_int + "], " + kjs.String);
                return true;
            }
            else if (sa.Equals("+="))
            {
                if (!userStr.appendTo(key_int, kjs.String))
                {
                    userStr.putNS(key_int, kjs.String);
                }
                log(methodName + " Append \"" + kjs.String + "\" to Str[" + key_int + "]");
                return true;
            }
            return false;
        }
        //
        private string getStr(KjString kjs)
        {
            // Returns Output[n] from the last macro when one has run, otherwise Str[n]. Any other
            // prefix or an unparsable index gives null.
            int i = -1;
            // Output[0] is NOT defined in furiwake.conf
            if (macroStr != null && kjs.StartsWith_igC("Output["))
            {
                if (!kjs.convertToInt32_hyper(ref i, "Output[".Length))
                {
                    return null;
                }
                return macroStr[i];
            }
            if (!kjs.StartsWith_igC("Str[")) return null;
            if (!kjs.convertToInt32_hyper(ref i, 4))
            {
                return null;
            }
            return userStr[i];
        }
       
		// mainAction over 1 line
        private string filtering_StringMode(int rowIdx, OperSet opSet, StringUtil options)
        {
            // Handles a string-mode condition. isMatch compares the field value with the key. On a
            // match with no dir= option, the first applicable action runs: a state or variable
            // action from filtering_setState, then flag, unflag, forward or delete. With dir=, the
            // mail is moved or copied. The result is the action code used by countUp and
            // doFiltering, or "" when nothing happened.
            string methodName = "[filtering_StringMode]";
            if (_form1.DebugNow)
                methodName = string.Concat(new object[6] { methodName, "[rowIdx=", rowIdx, "][", opSet.fPart, "]" });
            if (_form1.DebugNow)
            {
                if (opSet.key != null)
                    methodName += "[key=" + opSet.key + "]";
                log(methodName + KjString.str_Enter);
            }
            string str = isMatch(opSet);
            if (str == null)
            {
                if (_form1.DebugNow)
                    log(methodName + " End, 条件不一致 fPart=\"" + opSet.fPart + "\" oper=\"" + opSet.oper + "\" key=\"" + opSet.key + "\"");
                return "";
            }
            if (_form1.DebugNow)
            {
                log(methodName + " isMatch() returned " + str);
            }

            // see also insideStr();
            if (opSet.Dir == null)
            {
                // State, variable, Judge and Jump actions take precedence; when one is present,
                // flag, forward and delete on the same line are ignored.
                string r1str = filtering_setState(options);
                if (r1str != null) return r1str;

                // 内部フラグ操作系
                if (options.Contains_igC("flag"))
                {
                    return filtering_flag(true, rowIdx);
                }
                else if (options.Contains_igC("unflag"))
                {
                    return filtering_flag(false, rowIdx);
                }

                // 内部からの送信系
                else if (options.Contains_igC("forward"))
                {
                    return filtering_fwd(rowIdx, options);
                }

                // 内部からの直接操作系
                else if (options.Contains_igC("delete"))
                {
                    return filtering_del(rowIdx);
                }

                eLog(methodName + " ? fPart=\"" + opSet.fPart +
                    "\" oper=\"" + opSet.oper + "\" key=\"" + opSet.key + "\"", null);
                options.dump(_log, methodName);
                return "";
            }

            //
            bool copyMode = false;
            // The "copy" option keeps the source and records a copy instead of a move.
            if (options.Contains_igC("copy"))
            {
                copyMode = true;
            }

            // Testmode returns here.
            if (isTestmode(opSet, copyMode))
            {
                return "";
            }

            // _srcFファイルをコピーか移動をする。
            string newfile = moveOneMail(_srcF, opSet.Dir, copyMode);

            // パフォーマンスを上げるには、
            // O(n^2)のアクセスを減らせればよいので、
            // まず、振分け予約を行い、DataSetには記録しない。
            // あとで、DataSet_to_XMLファイルする時に記録する。
            if (put_yoyaku(newfile, rowIdx, opSet.Dir, copyMode))
            {
                if (copyMode) return "copy";
                else return "move";
            }

            // error
            log(methodName + " ? put_yoyaku() fPart=\"" + opSet.fPart +
                "\" oper=\"" + opSet.oper + "\" key=\"" + opSet.key + "\"");
            return "";
        }

        //moveOneMail()とは別モデル
        private string filtering_CommandMode(int rowIdx, OperSet opSet, StringUtil options)
        {
            // Handles a command condition named by fPart: "*" always matches, Bayesian scores the
            // body, SPAM checks the DNSBL, ReplyRecent looks for a reply to a recent outgoing
            // mail, UntrustedSite scans links, DNSBL queries one list, and File.Exists or
            // File.NotExists tests the path in the key. On a match, actions are applied exactly as
            // in filtering_StringMode, except that an unmatched action here does not dump the
            // options.
            string methodName = "[filtering_CommandMode][rowIdx=" + rowIdx + "][" + opSet.fPart + "]";
            log(methodName + KjString.str_Enter);
            if (opSet.key != null)
                methodName += "[key=" + opSet.key + "]";

            bool b_is_match = false;
            if (opSet.fPart.Equals("*"))
            {
                b_is_match = true;
            }
            else if (opSet.fPart.ToLower().Equals("bayesian"))
            {
                b_is_match = furiwake_Bayesian(rowIdx);
                if (b_is_match) countUp("Bayesian");
            }
            else if (opSet.fPart.Equals("SPAM", StringComparison.OrdinalIgnoreCase))
            {
                // The SPAM command respects Judge: after Judge.safe it never matches, after
                // Judge.spam it matches without a lookup, and only while the verdict is Unknown
                // does it run furiwake_spam.
                if (Judge != judge.Safe)
                {
                    if (Judge == judge.SPAM)
                    {
                        b_is_match = true;
                    }
                    else
                    {
                        b_is_match = furiwake_spam(rowIdx, options);
                    }
                }
            }
            else if (opSet.fPart.ToLower().Equals("replyrecent"))
            {
                b_is_match = furiwake_replyRecent(rowIdx, options);
            }
            else if (opSet.fPart.ToLower().Equals("untrustedsite"))
            {
                b_is_match = isUntrustedSite(rowIdx, options);
            }
            else if (opSet.fPart.ToLower().Equals("dnsbl"))
            {
                b_is_match = furiwake_dnsbl(rowIdx, opSet, options);
            }
            else if (opSet.fPart.Equals("File", StringComparison.OrdinalIgnoreCase))
            {
                // A File command without an operator or with an unknown one is noted in _memo and
                // treated as not matching.
                if (string.IsNullOrEmpty(opSet.oper))
                {
                    string msg = " Fileコマンドのoper無し fPart=\"" + opSet.fPart + "\" oper=\"" + opSet.oper + "\" key=\"" + opSet.key + "\"";
                    log(methodName + msg);
                    _memo.Append(msg + KjString.CrLf);
                }
                else if (opSet.oper.Equals("Exists", StringComparison.OrdinalIgnoreCase))
                {
                    // The key is the file path to test; KjFile.Exists is called with true as its
                    // second argument.
                    if (KjFile.Exists(opSet.key, true))
                    {
                        b_is_match = true;
                    }
                }
                else if (opSet.oper.Equals("NotExists", StringComparison.OrdinalIgnoreCase))
                {
                    if (!KjFile.Exists(opSet.key, true))
                    {
                        b_is_match = true;
                    }
                }
                else
                {
                    string msg = " Fileコマンドのoper不明 fPart=\"" + opSet.fPart + "\" oper=\"" + opSet.oper + "\" key=\"" + opSet.key + "\"";
                    log(methodName + msg);
                    _memo.Append(msg + KjString.CrLf);
                }
            }
            else
            {
                eLog(methodName + " 不明なコマンド fPart=\"" + opSet.fPart + "\" oper=\"" + opSet.oper + "\" key=\"" + opSet.key + "\"", null);
                return "";
            }
            // A failed command match returns "" so that doFiltering carries on with the next line.
            if (!b_is_match)
            {
                log(methodName + " 条件不一致 fPart=\"" + opSet.fPart + "\" oper=\"" + opSet.oper + "\" key=\"" + opSet.key + "\"");
                return "";
            }

            //---------

            // see also insideStr();
            if (opSet.Dir == null)
            {
                string r1str = filtering_setState(options);
                if (r1str != null) return r1str;

                // 内部フラグ操作系
                if (options.Contains_igC("flag"))
                {
                    return filtering_flag(true, rowIdx);
                }
                else if (options.Contains_igC("unflag"))
                {
                    return filtering_flag(false, rowIdx);
                }

                // 内部からの送信系
                else if (options.Contains_igC("forward"))
                {
                    return filtering_fwd(rowIdx, options);
                }

                // 内部からの直接操作系
                else if (options.Contains_igC("delete"))
                {
                    return filtering_del(rowIdx);
                }


                eLog(methodName + " ? fPart=\"" + opSet.fPart +
                    "\" oper=\"" + opSet.oper + "\" key=\"" + opSet.key + "\"", null);
                return "";
            }

            //
            bool copyMode = false;
            if (options.Contains_igC("copy"))
            {
                copyMode = true;
            }

            // Testmode returns here.
            if (isTestmode(opSet, copyMode))
            {
                return "";
            }

            // _srcFファイルをコピーか移動をする。
            string newfile = moveOneMail(_srcF, opSet.Dir, copyMode);

            // パフォーマンスを上げるには、
            // O(n^2)のアクセスを減らせればよいので、
            // まず、振分け予約を行い、DataSetには記録しない。
            // あとで、DataSet_to_XMLファイルする時に記録する。
            if (put_yoyaku(newfile, rowIdx, opSet.Dir, copyMode))
            {
                if (copyMode) return "copy";
                else return "move";
            }

            // error
            log(methodName + " ? put_yoyaku() fPart=\"" + opSet.fPart +
                "\" oper=\"" + opSet.oper + "\" key=\"" + opSet.key + "\"");
            return "";
        }

        //
        private bool isTestmode(OperSet opSet, bool copyMode)
        {
            // Returns false outside test mode. In test mode it appends the mail's subject, sender,
            // matched condition and target to the report and returns true, which suppresses the
            // move or copy. If writing the report throws, false is returned and the real action
            // runs.
            try
            {
                if (_testMode == null)
                {
                    return false;
                }

                string subject = _nodeSSS["subject"] as string;
                string addr = _nodeSSS["from-addr"] as string;

                _testMode.Append(" メール「");
                _testMode.Append(subject);
                _testMode.Append("」(" + addr + ") は、");
                if (copyMode)
                {
                    _testMode.Append("コピー");
                }
                else
                {
                    _testMode.Append("移動");
                }
                _testMode.Append("対象のメールです。");
                _testMode.Append(KjString.CrLf);

                _testMode.Append(
                    " 詳細情報: fPart="+opSet.fPart+", oper="+opSet.oper+", key="+opSet.key
                    );
                _testMode.Append(KjString.CrLf);

                _testMode.Append(" " + _srcF + " →→ " + opSet.Dir);                
                _testMode.Append(KjString.CrLf);
                _testMode.Append(KjString.CrLf);
            }
            catch { return false; }
            return true;
        }

        //
        private string filtering_setState(StringUtil options)
        {
            // Looks for one action option in a fixed priority order: Jump:, Str[, Int[, State,
            // Judge. The order of the options on the line does not matter, so "State+=1 Jump:end"
            // only jumps and leaves State unchanged. It returns null when no such option exists,
            // "" when the action failed, the original Jump text for jumps, and otherwise a code
            // such as "setInt".
            string methodName = "[filtering_setState][" + State + "]";
            string r1;
            string op_str = null;
            log(methodName + KjString.str_Enter);
            if (options.getIndex_cmp("Jump:", StringUtil.cmpMode.b3_1,
                ref op_str) != options.NullIndex)
            {
                r1 = "jump"; // end of fetching
            }
            else if (options.getIndex_cmp("Str[", StringUtil.cmpMode.b3_1,
                ref op_str) != options.NullIndex)
            {
                r1 = "Str[";
            }
            else if (options.getIndex_cmp("Int[", StringUtil.cmpMode.b3_1,
                ref op_str) != options.NullIndex)
            {
                r1 = "Int[";
            }
            else if (options.getIndex_cmp("State", StringUtil.cmpMode.b3_1,
                ref op_str) != options.NullIndex)
            {
                r1 = "State";
            }
            else if (options.getIndex_cmp("Judge.", StringUtil.cmpMode.b3_1,
                ref op_str) != options.NullIndex)
            {
                r1 = "Judge";
            }
            else
            {
                return null; // non sense
            }
            if (r1.Equals("jump"))
            {
                log(methodName + " Jump, op_str=" + op_str);
                return op_str; // 表現の順番は無視して、優先的に処理
            }
            else if (r1.Equals("Str["))
            {
                if (!setStr(op_str))
                {
                    return "";
                }
                return "setStr";
            }
            else if (r1.Equals("Int["))
            {
                if (!setInt(op_str))
                {
                    return "";
                }
                return "setInt";
            }
            else if (r1.Equals("State"))
            {
                if (!setState(op_str))
                {
                    return "";
                }
                return "setState";
            }
            else if (r1.Equals("Judge"))
            {
                // Only Judge.safe and Judge.spam (any case) are accepted; any other word returns
                // "" and leaves Judge unchanged.
                KjString kjs1 = new KjString(op_str.Substring("Judge.".Length));
                if (kjs1.Equals_igC("safe"))
                {
                    Judge = judge.Safe;
                    return "Judge";
                }
                else if (kjs1.Equals_igC("spam"))
                {
                    Judge = judge.SPAM;
                    return "Judge";
                }
                return "";
            }
            return null;
        }

        // 
        private string isMatch(OperSet opSet)
        {
            // Tests opSet.fPart (already the field's value) against opSet.key with the operator in
            // opSet.oper. It returns the operator name on a match and null otherwise. Text
            // operators compare strings, lowered first when the ignoreCase option set igC. The
            // numeric operators parse fPart strictly and compare it with intKey; for example fPart
            // "7200" with ">=" and intKey 5000 returns ">=".
            int eI = 0;

            if (opSet.oper == null) return null;
            string methodName = "[isMatch][" + opSet.oper + "]";
            // "*" matches everything; a null operator never matches.
            if (opSet.oper.Equals("*")) return "*";
            KjString kjs1 = new KjString(opSet.key);
            KjString kjs2 = new KjString(opSet.fPart);

            if (opSet.igC)
            {
                kjs2.ToLower();
                kjs1.ToLower();
            }

            KjString opS = new KjString(opSet.oper);

            // isVoid matches when the field reports NOZLS and isExists when it does not.
            if (opS.Equals_igC("isVoid"))
            {
                if (kjs2.not_NOZLS) return null;
                return "isVoid";
            }
            if (opS.Equals_igC("isExists"))
            {
                if (kjs2.NOZLS) return null;
                return "isExists";
            }

            if (opS.Equals_igC("Contains"))
            {
                if (kjs2.indexOf(kjs1.String) < 0) return null;
                return "Contains";
            }
            if (opS.Equals_igC("NotContains"))
            {
                if (kjs2.indexOf(kjs1.String) >= 0) return null;
                return "NotContains";
            }

            if (opS.Equals_igC("Equals"))
            {
                if (!kjs2.Equals(kjs1.String)) return null;
                return "Equals";
            }
            if (opS.Equals_igC("NotEquals"))
            {
                if (kjs2.Equals(kjs1.String)) return null;
                return "NotEquals";
            }

            if (opS.Equals_igC("StartsWith"))
            {
                if (!kjs2.StartsWith(kjs1.String)) return null;
                return "StartsWith";
            }
            if (opS.Equals_igC("EndsWith"))
            {
                if (!kjs2.EndsWith_ssC(kjs1.String)) return null;
                return "EndsWith";
            }

            if (opS.Equals_igC("NotStartsWith"))
            {
                if (kjs2.StartsWith(kjs1.String)) return null;
                return "StartsWith";
            }
            if (opS.Equals_igC("NotEndsWith"))
            {
                if (kjs2.EndsWith_ssC(kjs1.String)) return null;
                return "EndsWith";
            }

            if (opS.Equals_igC("RegexIsMatch"))
            {
                if (!kjs2.regexIsMatch(kjs1.String)) return null;
                return "RegexIsMatch";
            }

            if (opS.Equals("=="))
            {
                // A field that is not a strict integer fails every numeric operator, including !=.
                if (!kjs2.convertToInt32_strict(ref eI)) return null;
                if (eI == opSet.intKey) return "==";
                return null;
            }
            if (opS.Equals("!="))
            {
                if (!kjs2.convertToInt32_strict(ref eI)) return null;
                if (eI != opSet.intKey) return "!=";
                return null;
            }
            if (opS.Equals(">="))
            {
                if (!kjs2.convertToInt32_strict(ref eI)) return null;
                if (eI >= opSet.intKey) return ">=";
                return null;
            }
            if (opS.Equals("<="))
            {
                if (!kjs2.convertToInt32_strict(ref eI)) return null;
                if (eI <= opSet.intKey) return "<=";
                return null;
            }
            if (opS.Equals(">"))
            {
                if (!kjs2.convertToInt32_strict(ref eI)) return null;
                if (eI > opSet.intKey) return ">";
                return null;
            }
            if (opS.Equals("<"))
            {
                if (!kjs2.convertToInt32_strict(ref eI)) return null;
                if (eI < opSet.intKey) return "<";
                return null;
            }

            if (opS.Equals_igC("via"))
            {
                if (kjs2.NOZLS)
                {
                    log(methodName + " \"recvIpList\" NOZLS");
                    return null;
                }
                StringUtil to = new StringUtil();
                to.split_byChar_noEsc(kjs2.String, ',', false);
                if (_form1.DebugNow) log(methodName + " ips.Length=" + to.Length);
                for (; ; )
                {
                    string ip_str = to.getTop(true);
                    if (ip_str == null)
                    {
                        // The list ran out without a matching country, so there is no match.
                        return null;
                    }
                    if (!KjDnsResolve.isGlobalAddress(ip_str))
                    {
                        if (_form1.DebugNow) log(methodName + " ip_str=\"" + ip_str + "\" is Local");
                        continue;
                    }
                    if (_form1.DebugNow) log(methodName + " ip_str=\"" + ip_str + "\" is Global");
                    string ccTLD = whoIs_get_ccTLD(ip_str);
                    if (kjs1.Equals_igC(ccTLD)) break;
                }
                return "via";
            }

            // viaOnly: every global IP must map to the key's country code; a single other code
            // fails. A list holding only local addresses therefore matches.
            if (opS.Equals_igC("viaOnly"))
            {
                if (kjs2.NOZLS)
                {
                    log(methodName + " \"recvIpList\" NOZLS");
                    return null;
                }
                StringUtil to2 = new StringUtil();
                to2.split_byChar_noEsc(kjs2.String, ',', false);
                if (_form1.DebugNow) log(methodName + " ips.Length=" + to2.Length);
                for (; ; )
                {
                    string ip_str = to2.getTop(true);
                    if (ip_str == null)
                    {
                        break;
                    }
                    if (!KjDnsResolve.isGlobalAddress(ip_str))
                    {
                        if (_form1.DebugNow) log(methodName + " ip_str=\"" + ip_str + "\" is Local");
                        continue;
                    }
                    if (_form1.DebugNow) log(methodName + " ip_str=\"" + ip_str + "\" is Global");
                    string ccTLD = whoIs_get_ccTLD(ip_str);
                    if (!kjs1.Equals_igC(ccTLD)) return null;
                }
                return "viaOnly";
            }

            // The key names an address-book column and the field is the value searched in it; both
            // must be non-empty.
            if (opS.Equals_igC("isAddressBooked"))
            {
                if (kjs2.NOZLS || kjs1.NOZLS) return null;
                // SecBase.secMgr::set/IsLocal_AddressAndAddressBook()が
                // pulicに解放されていないので、Formへの依存処理で迂回する。
                KjDataSet dSet = new KjDataSet(_form1.AddressBook);
                int ret = dSet.getRowIndexIfEquals(0, kjs1.String, kjs2.String, true);
                if (ret >= 0)
                {
                    log(methodName + " matched, opStr=\"" + kjs2.String + "\" opKey=\"" + kjs1.String + "\"");
                    return "isAddressBooked";
                }
                return null;
            }

            // The key selects what to test: empty or starting with "addr" checks addresses, "Name"
            // checks names, and "Org" checks organisations; an index of 0 or more means found.
            // notMyAddress below is the inverse test.
            if (opS.Equals_igC("isMyAddress"))
            {
                var m = _form1.MyAddressInf;
                if (kjs1.NOZLS || kjs1.StartsWith_igC("addr"))
                {
                    if (m.isMyAddress(kjs2.String) >= 0) return "isMyAddress";
                    return null;
                }
                else if (kjs1.Equals_igC("Name"))
                {
                    if (m.isMyName(kjs2.String) >= 0) return "isMyAddress";
                    return null;
                }
                else if (kjs1.Equals_igC("Org"))
                {
                    if (m.isMyOrganization(kjs2.String) >= 0) return "isMyAddress";
                    return null;
                }
            }

            if (opS.Equals_igC("notMyAddress"))
            {
                var m = _form1.MyAddressInf;
                if (kjs1.NOZLS || kjs1.StartsWith_igC("addr"))
                {
                    if (m.isMyAddress(kjs2.String) < 0) return "notMyAddress";
                    return null;
                }
                else if (kjs1.Equals_igC("Name"))
                {
                    if (m.isMyName(kjs2.String) < 0) return "notMyAddress";
                    return null;
                }
                else if (kjs1.Equals_igC("Org"))
                {
                    if (m.isMyOrganization(kjs2.String) < 0) return "notMyAddress";
                    return null;
                }
            }

            return null;
        }

        //
        private string whoIs_get_ccTLD(string ip_str)
        {
            // Returns the country code for an IP, consulting the per-run cache first. The cache is
            // created on first use, so the very first IP is always looked up. Failed lookups are
            // cached as "?", which matches no real key.
            string ret;
            if (_ccTLD_cache == null)
            {
                _ccTLD_cache = new TripleStr(0);
            }
            else
            {
                ret = _ccTLD_cache.get2ndString_ssC(ip_str);
                if (ret != null) return ret;
            }

            ret = WhoIs.ccTLD.get_ccTLD(ip_str);
            if (ret == null) ret = "?";
            _ccTLD_cache.addAtLast(ip_str, ret);
            return ret;
        }

        // for furiwake.conf
        private bool get_fwdAddress(StringUtil options,
            out string toAddr, out string fromAddr, out int id)
        {
            // Reads the required To=, From= and id= options. To and From go through convString, so
            // they may be quoted literals or fields; id goes through convInt. If any one is
            // missing or id does not convert, it returns false and filtering_fwd does nothing.
            string methodName = "[get_fwdAddress]";
            string str2 = null;
            toAddr = null;
            fromAddr = null;
            id = -1;
            if (options.getIndex_cmp("To=", StringUtil.cmpMode.b3_1,
                ref str2) == options.NullIndex)
            {
                eLog(methodName + " to= NOT found in options", null);
                return false;
            }
            toAddr = convString(str2.Substring("To=".Length));

            if (options.getIndex_cmp("From=", StringUtil.cmpMode.b3_1,
                ref str2) == options.NullIndex)
            {
                eLog(methodName + " from= NOT found in options", null);
                return false;
            }
            fromAddr = convString(str2.Substring("From=".Length));

            if (options.getIndex_cmp("id=", StringUtil.cmpMode.b3_1,
                ref str2) == options.NullIndex)
            {
                eLog(methodName + " id= NOT found in options", null);
                return false;
            }
            KjString kjs2 = new KjString(str2.Substring("id=".Length));
            if (!convInt(kjs2, ref id))
            {
            	return false; 
            }
            return true;
        }

		// see sendmailGtml::ElvaToForwarding.cs
        private string filtering_fwd(int rowIdx, StringUtil options)
        {
            // Forwards the current mail through the SMTP server chosen by id=. It returns
            // "forward" when the mail file was written and "" on a parameter or build error.
            string methodName = "[filtering_fwd][rowIdx=" + rowIdx + "]";
            log(methodName + KjString.str_Enter);

            int serverId = -1;
            string mailfile;
            string toAddr = null;
            string fromAddr = null;
            if (!get_fwdAddress(options, out toAddr, out fromAddr, out serverId))
            {
                eLog(methodName + " Fwd: param error", null);
                return "";
            }
            log(methodName + " toAddr=\"" + toAddr + "\" fromAddr=\"" + fromAddr + "\" id="
                + serverId);

            mailfile = create_fwdMail(serverId, _srcF, toAddr, fromAddr);
            if (mailfile.StartsWith("NG:"))
            {
                eLog(methodName + mailfile, null);
                return "";
            }
            log(methodName + " Forwarded, " + mailfile);
            return "forward";
        }

        // Pop3Del / Imap4Del
        private string filtering_del(int rowIdx)
        {
            // Deletes the current mail. Both results of deleteOneMail start with "OK:", so this
            // returns "delete" unless an exception escapes.
            string methodName = "[filtering_del][rowIdx=" + rowIdx + "]";
            string r1 = deleteOneMail(_srcF);
            if (r1.StartsWith("OK:"))
            {
                return "delete";
            }
            return "";
        }

        //
        private string filtering_flag(bool setFlag, int rowIdx)
        {
            string methodName = "[filtering_flag][" + setFlag + "]";
            string retv = set_flag(setFlag, rowIdx, _srcF);
            log(methodName + " set_flag() returned " + retv);
            return retv;
        }

        // for DataSet flag item, and ctrl\flaggingmails.txt
        private string set_flag(bool setFlag, int rowIdx, string smvu_s)
        {
            // Sets or clears the row's flag column, using a non-empty value as "flagged". Setting
            // an already flagged row, or clearing an unflagged one, returns "" and changes
            // nothing. A real change also registers the source with Pop3Flags_regIt and returns
            // "flag" or "unflag".
            string flag_str = _dtSet.get_contentsStr(0, rowIdx, "flag", null);
            if (KjString.notNOZLS(flag_str))
            {
                //すでにフラグONですね。
                if (setFlag)
                {
                    return "";
                }
                //フラグOFFで
                _dtSet.set_contents(0, rowIdx, "flag", null);
                _form1.Pop3Flags_regIt(smvu_s, false);
                return "unflag";
            }

            // フラグONですが、この時点ではフラグアイコンの画像を示しているとは限りません(yoyaku.put())
            if (!setFlag)
            {
                return "";
            }
            // The flag column holds the path of CtrlDir\flag.jpg.
            _dtSet.set_contents(0, rowIdx, "flag", _form1.CtrlDir + @"\flag.jpg");
            _form1.Pop3Flags_regIt(smvu_s, true);
            return "flag";
        }

        //
        private bool put_yoyaku(string newfile, int rowIndex, string dir, bool copyMode)
        {
            // Queues the row for the target folder's list file. An "NG:" path fails. An IMAP4
            // server-side result returns true with nothing queued, since the server batch handles
            // it. Otherwise the row XML, with "source" replaced by the new path, is queued under
            // dir\dir_mailList.xml with the key "copy" or "move". Example: dir c:\mail\work gives
            // the channel c:\mail\work\dir_mailList.xml.
            string methodName = "[put_yoyaku][row=" + rowIndex + "]";
            if (newfile.StartsWith("NG:"))
            {
                eLog(methodName + " NG file, " + newfile, null);
                return false;
            }
            if (newfile.StartsWith("OK:IMAP4:"))
            {
                log(methodName + " Server file. \"" + newfile + "\" dir=" + dir);
                return true;
            }
            SSSutil sss = new SSSutil();
            sss.put_nM("source", newfile, null);

            string retv = _dtSet.getAsXmlString(0, rowIndex, sss);
            string chanl = dir + @"\dir_mailList.xml";

            //重複を避けるために以下を用いる ▼
            //なお、copyとmoveではコピー元が選別されているため、
            //異なる振分けコマンドによる2回以上の予約にも対応しています。
            string key = null;
            if (copyMode)
            {
                key = "copy";
            }
            else
            {
                key = "move";
            }

            _yoyaku.put_nM(chanl, retv, key);
            log(methodName + " 振分け予約(" + key + ") ==> \"" + newfile + "\"");
            return true;
        }

        // 意図はこういうのではなかったが、名前の条件は同じので同じメソッドにした。
        private string deleteOneMail(string smvu_s)
        {
            // In IMAP4 mode it removes any downloaded local copy, queues the server delete and
            // registers the source. Otherwise it deletes the local file. Either way the form is
            // told through PopImapMailDelete_regIt.
            string mh = "[deleteOneMail][" + smvu_s + "]";
            if (_i4u != null)
            {
                //AsLocalFile
                string tmpf;
                if (_form1.getMailFile_imap4Local(smvu_s, out tmpf))
                {
                    KjFile.Delete(tmpf);
                }

                //AsServerData
                _i4u.delMails_add(smvu_s);
                _form1.PopImapMailDelete_regIt(smvu_s);
                return "OK:IMAP4:";
            }
            KjFile.Delete(smvu_s);
            _form1.PopImapMailDelete_regIt(smvu_s);
            return "OK:";
        }

        // chan->new filePath
        //  Rename   [] Copy (*)
        //  filePath [] new->local
        private string moveOneMail(string src, string destDir, bool copyMode)
        {
            // Moves or copies one mail and returns the new path, "OK:IMAP4:" or an "NG:" string. A
            // "Server:" target queues an IMAP4 folder operation. A local target in IMAP4 mode
            // downloads the mail and stores it under a new timestamped name. In POP3 mode the file
            // is copied, or moved without overwriting.
            string methodName = "[moveOneMail][" + src + "→" + destDir + "]";
            // A null target or one shorter than 2 characters is rejected as "NG: ".
            if (destDir == null || destDir.Length < 2)
            {
                return "NG: " + destDir;
            }
            if (destDir.StartsWith("Server:"))
            {
                // destDir: Server:INBOX.filter_test
                KjString kjs4 = new KjString(destDir);
                if (kjs4.Divide(":", null))
                {
                    kjs4.useLatter();
                }
                // A server-side move also registers the source as deleted on the local side, while
                // a copy leaves it alone.
                if (copyMode)
                {
                    _i4u.copyMails_add(kjs4.String, src);
                    return "OK:IMAP4:";
                }
                _i4u.movMails_add(kjs4.String, src);
                _form1.PopImapMailDelete_regIt(src);
                return "OK:IMAP4:";
            }
            // In IMAP4 mode the local name is built as "i" + the two time parts from
            // convTicksToString + "_" + parts 1 and 2 of get_fInfStrings joined with '.', inside
            // destDir.
            if (_i4u != null)
            {   // ios does not support to rename files in server.
                // Imap4 mode only.
                string fPath = _form1.getMailFile_imap4(src, 1L);
                if (fPath.StartsWith("NG:"))
                {
                    eLog(methodName + " Get mail NG," + fPath, null);
                    return fPath;
                }
                string[] infs = KjFile.get_fInfStrings(fPath);
                string[] localTime = KjTime.convTicksToString(-1L, null, null);

                //ここで、作る時間情報:infs[0]は必要ありません。
                KjString fPath2 = new KjString(
                    destDir + @"\i" + localTime[0] + localTime[1]+"_" + infs[1] + "." + infs[2]
                    );

                // fix for wrong strings
                // wanting U+005C, but U+00A5. It differs depending on language.
                fPath2.Replace(@"\\", @"\", true);

                if (copyMode)    
				{
                    if (KjFile.copyFileAtoB(fPath, fPath2.String, true) == null)
                    {
                        eLog(methodName + " copyFileAtoB() NG," + fPath2.String, null);
                        return "NG: copyFileAtoB() " + fPath2.String;
                    }
                    return fPath2.String;
                }
                // A rename removes the downloaded file from the cache location, so the server copy
                // is queued for deletion only after the rename succeeded.
                string fPath3 = KjFile.Rename(fPath, fPath2.String, true);
                if (fPath3.StartsWith("NG:"))
                {
                    eLog(methodName + " Rename() " + fPath3, null);
                    return fPath3; //err
                }
                //ここまで送ったらサーバ側の削除を通知
                _i4u.delMails_add(src);
                _form1.PopImapMailDelete_regIt(src);
				
                return fPath3;
			}
			// ここから下はPOP3受信の下　

			// POP3も先を考えればデータ上書きは非推奨ですが、POP3はメールアドレスの単位で別アカウント管理された
			// 情報交換の場なので、私信交換したいだけの人の意識下では問題ないでしょう。特定の宛先以外には転送しない
			// のであれば、マージ処理をせずに、メールデータ上書き方式を導入して、FifoLogListのハードコアではなく
			// Logにして運用することによって、迅速なアクセスで運用するのも問題ないでしょう。
				
			// POP3
            if (copyMode)
            {
                // In POP3 mode copyFileAtoB_Ar is called with "(", 2u and ")" as its naming
                // arguments; its result is returned unchanged.
                return KjFile.copyFileAtoB_Ar(src, destDir, null, "(", 2u, ")", null);
            }
            // DO_NOT asks changeDir not to overwrite; its error string is passed up, and the
            // source is registered as gone only on success.
            string e_result = KjFile.changeDir(src, destDir, KjFile.OverWritingMode.DO_NOT, false);
            if (e_result.StartsWith("NG:"))
            {
                eLog(methodName + " changeDir() NG," + e_result, null);
                return e_result; // e_result = "NG: ..."
            }
            _form1.PopImapMailDelete_regIt(src);
            return e_result;
        }

        // The 3rd arg 'dir' must be eliminated anyway. because of the ctrl\yoyaku.xml.
        // using XML makes us simple redundancy.
        private bool furiwake_Bayesian(int rowIdx)
        {
            // Scores the mail body with the word database and matches at a score of 0.90 or more;
            // for example 0.93 matches and 0.42 is logged as a normal mail. A mail whose
            // In-reply-to value is found in the form's _SendId store never matches. A failed fetch
            // or parse also returns false.
            string methodName = "[furiwake_Bayesian][row=" + rowIdx + "]";
            string tmp1;
            log(methodName + KjString.str_Enter + ", src=\"" + _srcF + "\"");

            string localFile = getLocalFile();
            if (localFile.StartsWith("NG:"))
            {
                eLog(methodName + " No file!? " + localFile, null);
                return false;
            }
            MailAnalyze ma = get_mailInstance(localFile);
            if (ma == null)
            {
                eLog(methodName + " get_mailInstance() returned null", null);
                return false;
            }
            // The loop runs at most once: any missing piece breaks out to the scoring, and a known
            // reply ID returns false.
            while ((tmp1 = ma.get_headerStr("In-reply-to")) != null)
            {
                KjString kjs1 = new KjString(tmp1);
                if (!kjs1.Divide(":", null)) break;
                kjs1.useLatter();
                kjs1.Trim(null, new char[] { ' ', '\t', '\u3000' });
                if (kjs1.NOZLS) break;
                string cacheS = _form1._SendId.isExists(kjs1.String);
                if (cacheS == null) break;
                log(methodName + " reply of \"" + cacheS + "\"");
                return false;
            }
            _form1.load_wordDB();
            // _mailBody was filled by the get_mailInstance call above, so it belongs to this mail.
            ElvaTo_wordSplit gws = new ElvaTo_wordSplit(_form1, _mailBody.String, ElvaTo_wordSplit.culcMode.None);
            StringUtil reports = null;
            double tmp2 = gws.culculate(_form1, out reports);
            if (tmp2 >= 0.90)
            {
                return true;
            }
            log(methodName + " 通常メール (f=" + tmp2.ToString("#.000") + ") _srcF=" + _srcF);
            return false;
        }
        
        //call rarely
        private MailAnalyze get_mailInstance(string localFile)
        {
            // Returns the parsed mail for localFile and keeps it cached, so repeated calls on the
            // same path (any case) parse only once. Null releases the cache. A new path disposes
            // the old instance first. A failed analyze gives null.
            string methodName = "[get_mailInstance]";
            if (localFile == null)
            {
                if (_ma != null) { _ma.Dispose(); _ma = null; }
                _mailBody = null;
                return null; // releasing
            }

            if (KjString.isEquals_igC(_mailBodySrc, localFile))
            {
                return _ma;
            }

            _mailBodySrc = localFile;
            if (_ma != null)
            {
                _ma.Dispose();
                _ma = null;
                _mailBody = null;
            }

            _ma = new MailAnalyze(false, _workDir, _mailBodySrc);
            _ma.set_log(_log);
            if (!_ma.analyze())
            {
                eLog(methodName + " ? ma.analyze()", null);
                _mailBody = null;
                _ma.Dispose();
                _ma = null;
                return null;
            }

            // The body text joins the text/plain and text/html blocks, each first read with a
            // limit of 2500000; an empty result falls back to get_blocksContentsAny.
            string tmps1 = _ma.get_blocksContents("text/plain", "", 2500000);
			if (KjString.isNOZLS(tmps1))
            {
            	tmps1 = _ma.get_blocksContentsAny("text/plain", true);
            }
            string tmps2 = _ma.get_blocksContents("text/html", "", 2500000);
			if (KjString.isNOZLS(tmps2))
            {
            	tmps2 = _ma.get_blocksContentsAny("text/html", true);
            }

            _mailBody = new KjString(tmps1 + tmps2);

            // For an empty body whose first part has no content type, the raw bytes are decoded
            // directly: as ISO-2022-JP when detected, otherwise as ASCII.
            if (_mailBody.NOZLS)
            {
                log(methodName + " _mailBody is NOZLS");
                if (_ma.get_cType(0, null) == null)
                {
                    log(methodName + " null cType");
                    byte[] bb = _ma.get_mBody(0);
                    if (TextEnc.isIso2022jp(bb))
                    {
                        _mailBody.String = ByteConv.other2Uni("ISO-2022-JP", bb);
                    }
                    else if (bb != null)
                    {   //ASCIIが文字化けするのは下の行が原因
                        _mailBody.String = ByteConv.Ascii2Uni(bb);
                    }
                }
                return _ma;
            }
            return _ma;
        } // MailHeader

        // if "...(\"key\")"
        private string furiwake_getKey(KjString src)
        {
            // Returns the quoted key from a form such as Subject.Contains("abc"), giving "abc", or
            // null when there is no dot or no ("...") pair.
            KjString kjs = new KjString(src.ToString());
            if (!kjs.Divide(".", null)) return null;
            kjs.useLatter();
            string k = kjs.get_firstEmbracingString("(\"", "\")");
            if (KjString.isNOZLS(k)) return null;
            return k;
        }
        
        // FMV=Subject("MainStrings")(RegexIsMatch(".*sessu.*" )) {18} #***great***
        // (Subject)("MainStrings")(RegexIsMatch(".*sessu.*" )) {18}
        //
        // for furiwake.conf
        private StringUtil getOptions(KjString src, out OperSet operSet)
        {
            // Parses one condition line (without "if") into operSet and the returned options.
            // Quoted text is first masked as "****" so that its spaces cannot split tokens. The
            // first token is the condition and the rest are options. Example:
            // Subject.Contains("sale") dir=c:\Spam copy gives oper Contains, key sale, Dir c:\spam
            // and the option copy. A malformed line still returns a non-null, possibly empty,
            // options list.
            string methodName = "[getOptions]";
            StringUtil optionSsu = null;
            operSet = new OperSet();

            src.Trim(null, new char[] { ' ', '\t', '\u3000', ';' });
            KjString kjs3 = new KjString(src.String);
            SSSutil escapedWords = null;
            kjs3.embracingReplacer('"', '"', true, ref escapedWords, "****");
            log(methodName + "[DEBUG] kjs=" + kjs3.String);   // furiwake.conf
            int i = kjs3.indexOfAny(" \t\u3000", 0);
            // A line that is empty or starts with whitespace has no condition token.
            if (i < 1)
            {
                eLog(methodName + " 1st part NOT found", null);
                optionSsu = new StringUtil();
                return optionSsu;
            }
            KjString kjs = new KjString(kjs3.substring(0, i));
            // Field.Oper(key) form: a command name is kept as it is, while any other field name is
            // resolved right away through convString, so fPart holds the current value rather than
            // the name.
            if (kjs.Divide(".", null))
            {
                KjString kjs4 = new KjString(kjs.DivFormer);
                kjs4.embracingReplacer_reverse(escapedWords);
                if (operSet.isCommand(kjs4.String))
                {
                    operSet.set_fPart(kjs4.String, true);
                }
                else
                {
                    operSet.set_fPart(convString(kjs4.String), false);
                }
                kjs.useLatter();

                // Without "(", oper and key stay null, and isMatch then never matches.
                if (kjs.Divide("(", null))
                {
                    operSet.oper = kjs.DivFormer;
                    kjs.useLatter();
                    kjs.Trim(null, ')');
                    kjs.embracingReplacer_reverse(escapedWords);
                    operSet.key = convString(kjs.String);
                }
            }
            else if (!getOptions2(kjs, out operSet))
            {
                eLog(methodName + " ? getOptions2()", null);
                optionSsu = new StringUtil();
                return optionSsu;
            }

            // A condition with no options after it is reported as a bad line, so every if line
            // needs at least one option.
            i = kjs3.indexOutofAny(" \t\u3000", i);
            if (i < 0)
            {
                eLog(methodName + " Bad string, \"" + src.String + "\"", null);
                optionSsu = new StringUtil();
                return optionSsu;
            }
            kjs3.substring(i, true);
            optionSsu = kjs3.splitBy_chars(true, true, new char[] { ' ', '\t', '\u3000' });

            // SPACE以下は、前に連結して認識させる
            KjString kjs6 = new KjString(optionSsu.get_startsWith_igC("dir=", true));
            if (kjs6.not_NOZLS)
            {
                kjs6.Divide("dir=", null);
                kjs6.useLatter();
                kjs6.embracingReplacer_reverse(escapedWords);
                kjs6.String = convString(kjs6.String);
                // Target folders are lowercased, except server folders whose names start with
                // Server:.
                if (!kjs6.StartsWith_igC("Server:")) kjs6.ToLower();
                operSet.Dir = kjs6.String;
                log(methodName + " operSet.Dir=\"" + operSet.Dir + "\"");
            }

            // ignore "//.*"(nested //.*) convertion
            int[] idx2 = null;
            // Restores the masked quotes in every option, and the ignoreCase option switches on
            // case-insensitive matching for isMatch.
            for (; ; )
            {
                kjs3 = new KjString(optionSsu.fetchNextLine(ref idx2));
                if (idx2 == null) break;
                kjs3.embracingReplacer_reverse(escapedWords);	// cannot combine both
                if (kjs3.Equals_igC("ignoreCase")) operSet.igC = true;
                optionSsu.replaceOne(idx2, kjs3.String);
            }

            return optionSsu; // not null
        }

        //
        private bool getOptions2(KjString in_kjs, out OperSet operSet)
        {
            // A bare command name such as SPAM becomes command mode with operator "*". Otherwise
            // the leftmost comparison operator is chosen, and at equal offsets the first in the
            // order ==, !=, >=, <=, >, < wins. Example: for "Size>=5000", ">=" and ">" both start
            // at 4, and ">=" is kept. Both sides go through convInt, and the left value becomes
            // fPart as text.
            operSet = new OperSet();
            if (operSet.isCommand(in_kjs.String))
            {
                operSet.set_fPart(in_kjs.String, true);
                operSet.oper = "*";
                return true;
            }

            int tmpOff;
            int leftIndex = int.MaxValue;
            if ((tmpOff = in_kjs.indexOf("==")) < leftIndex && tmpOff >= 0)
            {
                operSet.oper = "==";
                leftIndex = tmpOff;
            }
            if ((tmpOff = in_kjs.indexOf("!=")) < leftIndex && tmpOff >= 0)
            {
                operSet.oper = "!=";
                leftIndex = tmpOff;
            }
            if ((tmpOff = in_kjs.indexOf(">=")) < leftIndex && tmpOff >= 0)
            {
                operSet.oper = ">=";
                leftIndex = tmpOff;
            }
            if ((tmpOff = in_kjs.indexOf("<=")) < leftIndex && tmpOff >= 0)
            {
                operSet.oper = "<=";
                leftIndex = tmpOff;
            }
            if ((tmpOff = in_kjs.indexOf(">")) < leftIndex && tmpOff >= 0)
            {
                operSet.oper = ">";
                leftIndex = tmpOff;
            }
            if ((tmpOff = in_kjs.indexOf("<")) < leftIndex && tmpOff >= 0)
            {
                operSet.oper = "<";
                leftIndex = tmpOff;
            }
            if (KjString.isNOZLS(operSet.oper))
            {
                return false;
            }

            string tmpL = in_kjs.substring(0, leftIndex);
            string tmpR = in_kjs.substring(leftIndex + operSet.oper.Length);

            log("[getOptions2] L=\"" + tmpL + "\" oper=\"" + operSet.oper + "\" R=\"" + tmpR + "\"");
            int i1 = 0;

            // State and Size are read when the line is parsed, which is after earlier lines of the
            // same pass may have changed State.
            if (KjString.isEquals_igC(tmpL, "State"))
            {
                operSet.set_fPart(State.ToString(), false);
                KjString kjs11 = new KjString(tmpR);
                i1 = 0;
                if (!convInt(kjs11, ref i1))
                {
                    return false;
                }
                operSet.intKey = i1;
                return true;
            }
            if (KjString.isEquals_igC(tmpL, "Size"))
            {
                operSet.set_fPart(_mailSize.ToString(), false);
                KjString kjs12 = new KjString(tmpR);
                i1 = 0;
                if (!convInt(kjs12, ref i1))
                {
                    return false;
                }
                operSet.intKey = i1;
                return true;
            }
            if (KjString.StartsWith_igC(tmpL, 0, "Int["))
            {
                // it must return a number
                i1 = 0;
                KjString kjs11 = new KjString(tmpL);
                if (!convInt(kjs11, ref i1))
                {
                    return false;
                }
                operSet.set_fPart(i1.ToString(), false);
                kjs11 = new KjString(tmpR);
                if (!convInt(kjs11, ref i1))
                {
                    return false;
                }
                operSet.intKey = i1;
                return true;
            }

            KjString kjs3 = new KjString(tmpL);
            i1 = 0;
            if (!convInt(kjs3, ref i1))
            {
                return false;
            }
            operSet.set_fPart(i1.ToString(), false);
            kjs3 = new KjString(tmpR);
            if (!convInt(kjs3, ref i1))
            {
                return false;
            }
            operSet.intKey = i1;

            return true;
        }

        //
        private bool convInt(KjString kjs, ref int retv)
        {
            // Resolves an integer expression in this order: X.Length gives the length of
            // convString(X) (0 when null); Int[expr] gives userInt; State; Size (cast to int);
            // Str(X).Index gives userStr.getIndex of convString(X); a literal number; and finally
            // convString followed by parsing. Example: "abc".Length gives 3, and with Int[1] = 4,
            // Int[Int[1]] reads Int[4].
            string methodName = "[convInt][" + kjs.String + "]";
            log(methodName + KjString.str_Enter);

            if (kjs.EndsWith_igC(".Length"))
            {
                // Removes the 7 characters of ".Length".
                string tmp1 = kjs.trimTail(7, "", false);
                string tmp2 = convString(tmp1);
                if (tmp2 == null)
                {
                    tmp2 = "";
                }
                retv = tmp2.Length;
                return true;
            }

            if (kjs.StartsWith_igC("int["))
            {
                string tmp1;
                string tmp2;
                insideStr(kjs.String, 0, out tmp1, out tmp2);
                KjString kjs2 = new KjString(tmp1);
                int i = 0;
                if (!convInt(kjs2, ref i))
                {
                    return false;
                }
                retv = userInt[i];
                return true;
            }

            if (kjs.StartsWith_igC("State"))
            {
                retv = State;
                return true;
            }

            if (kjs.StartsWith_igC("Size"))
            {
                retv = (int)_mailSize;
                return true;
            }

            if (kjs.EndsWith_igC(").Index") && kjs.StartsWith_igC("Str("))
            {
                methodName = methodName + "[Str().Index]";
                // Removes ").Index" and "Str(", so Str("abc").Index looks up the text abc.
                KjString kjs6 = new KjString(kjs.trimTail(7, "", false));
                kjs6.substring(4, true);
                log(methodName + " kjsKey=\"" + kjs6.String + "\"");
                if (kjs6.NOZLS)
                {
                    return false;
                }
                string tmps1 = convString(kjs6.String);
                retv = userStr.getIndex(tmps1);
                log(methodName + " tmp=\"" + tmps1 + "\" retv=" + retv);
                return true;
            }

            if (!kjs.convertToInt32_hyper(ref retv))
            {
                KjString kjs9 = new KjString(convString(kjs.String));
                if (!kjs9.convertToInt32_hyper(ref retv))
                {
                    return false;
                }
                return true;
            }
            return true;
        }

        // Domain-based Blackhole List
        private bool furiwake_dnsbl(int rowIdx, OperSet opSet, StringUtil options)
        {
            // Queries the list server named by the key, which must contain a dot, with the row's
            // receiving IPs. The operator NotListed inverts the result; any other operator matches
            // when the IPs are listed. The chkIpCache option passes true to isBlack. Rows without
            // recvIpList never match.
            string methodName = "[furiwake_dnsbl][rowIdx=" + rowIdx + "]";
            bool opFlag = true;

            if (KjString.isNOZLS(opSet.oper))
            {
                eLog(methodName + " oper?", null);
                return false;
            }
            if (opSet.oper.ToLower().Equals("notlisted"))
            {
                opFlag = false;
            }

            if (KjString.isNOZLS(opSet.key) || opSet.key.IndexOf('.') < 0)
            {
                eLog(methodName + " server? \"" + opSet.key + "\"", null);
                return false;
            }

            bool chkIpCache = false;
            if (options.Contains_igC("chkIpCache"))
            {
                chkIpCache = true;
            }
            string ip_ipStrs = _nodeSSS["recvIpList"] as string;
            if (ip_ipStrs == null)
            {
                log(methodName + " no \"recvIpList\" in this node.");
                return false;
            }

            SSSutil serverInf = null;

            if ((_form1._DSBL.isBlack(ip_ipStrs, out serverInf, opSet.key, chkIpCache)))
            {
                log(methodName + " BLACKLISTED. server=\"" + opSet.key + "\" chkIpCache=" + chkIpCache);
                serverInf.dump(_log);
                if (!opFlag) return false;
            }
            else
            {
                log(methodName + " Not listed. server=\"" + opSet.key + "\" chkIpCache=" + chkIpCache + " ip=" + ip_ipStrs);
                if (opFlag) return false;
            }

            log(methodName + KjString.str_End);
            return true;
        }

        //
        private bool isReplyOfRecent()
        {
            // Returns true when the mail's In-reply-to ID is in the form's store of recently sent
            // IDs. It uses the cached header when it can and otherwise parses the whole mail. The
            // value after the first colon is trimmed before lookup, and any missing header or
            // empty value gives false.
            string methodName = "[isReplyOfRecent][_srcF=" + _srcF + "]";
            log(methodName + KjString.str_Enter);
            string tmp1;

            if (!furiwake_setMailheader())
            {
                eLog(methodName + "? Header", null);

                string localFile = getLocalFile();
                if (localFile.StartsWith("NG:"))
                {
                    eLog(methodName + "? Couldnot  get the mail", null);
                    return false;
                }
                MailAnalyze ma2 = get_mailInstance(localFile);
                if (ma2 == null)
                {
                    return false;
                }
                if ((tmp1 = ma2.get_headerStr("In-reply-to")) == null)
                {
                    return false;
                }
            }
            else if ((tmp1 = _mHeader.get_startsWith_igC("In-reply-to:",false)) == null)
            {
                return false;
            }

            log(methodName + " In-reply-to=\"" + tmp1 + "\"");
            KjString kjs1 = new KjString(tmp1);
            if (!kjs1.Divide(":", null))
            {
                return false;
            }
            kjs1.useLatter();
            kjs1.Trim(null, new char[] { ' ', '\t', '\u3000' });
            if (kjs1.NOZLS)
            {
                return false;
            }
            string cacheS = _form1._SendId.isExists(kjs1.String);
            if (cacheS == null)
            {
                return false;
            }
            log(methodName + " This is the reply of \"" + cacheS + "\"");
            return true; // match
        }

        //
        private bool furiwake_replyRecent(int rowIdx, StringUtil options)
        {
            // Thin wrapper so that the ReplyRecent command fits the command-mode signature; the
            // row and the options are not used.
            string methodName = "[furiwake_replyRecent][rowIdx=" + rowIdx + "]";
            log(methodName + KjString.str_Enter);
            return isReplyOfRecent();
        }

        // from-addrがあなたのアドレス帳にないスパムです。
        // true on match
        private bool furiwake_spam(int rowIdx, StringUtil options)
        {
            // Matches when the row's receiving IPs are found on the DNSBL servers. Replies to
            // recent outgoing mail and senders found in the address book's addr column are never
            // treated as spam. The server list is fetched once per run unless the "local" option
            // is given, which passes a null list instead.
            string methodName = "[furiwake_spam][rowIdx=" + rowIdx + "]";
            log(methodName + KjString.str_Enter);

            if (isReplyOfRecent())
            {
                return false;  // is recent reply
            }

            string addr = _nodeSSS["from-addr"] as string;
            if (addr == null)
            {
                addr = "";
            }

            // あなたのアドレスだったら、スパムとして認知しない
            // SecBase.secMgr::set/IsLocal_AddressAndAddressBook()が
            // pulicに解放されていないので、Formへの依存処理で迂回する。
            KjDataSet dSet = new KjDataSet(_form1.AddressBook);
            int ret = dSet.getRowIndexIfEquals(0, "addr", addr, true);
            if (ret >= 0)
            {
                log(methodName + " mail from \"" + addr + "\", AddressBook, Not SPAM");
                return false;
            }

            bool localMode = false;
            if (options.Contains_igC("local"))
            {
                localMode = true; // IPリストでないYAHOO.を認識するため
            }

            // チェック
            string recvIpList = _nodeSSS["recvIpList"] as string;
            if (recvIpList == null)
            {
                eLog(methodName + " no \"recvIpList\" in _nodeSSS", null);
                return false;
            }

            if (localMode)
            {
                _svrUse = null;
            }
            else if (_svrUse == null)
            {
                _form1._DSBL.isSPAM_setServers(out _svrUse, false, _resetWhiteList);
                _resetWhiteList = false;
            }

            string[] iInfoS = null;

            if (_form1._DSBL.isSPAM(ref _svrUse, recvIpList, out iInfoS))
            {

                // iInfoS items 1 to 3 describe the hit; a shorter array leaves msg null instead of
                // throwing. A hit without any info is treated as not spam.
                if (iInfoS != null)
                {
                    string msg = null;
                    try
                    {
                        msg = " BLACKLISTED. ip=\"" + iInfoS[1] + "\" server=\"" + iInfoS[2]
                         + "\" inf=" + iInfoS[3];
                    }
                    catch { }

                    if (_testMode != null)
                    {
                        _testMode.Append(msg);
                        _testMode.Append(KjString.CrLf);
                    }

                    log(methodName + msg);
                }
                else
                {
                    eLog(methodName + " []ipInfo null", null);
                    return false;
                }

                // In test mode a hit is only reported and false is returned, so no action follows.
                if (_testMode != null)
                {
                    string subject = _nodeSSS["subject"] as string;
                    string addr2 = _nodeSSS["from-addr"] as string;

                    _testMode.Append(" メール「");
                    _testMode.Append(subject);
                    _testMode.Append("」(" + addr2 + ") は、");
                    _testMode.Append("SPAMコマンドでSPAM判定されています。");
                    _testMode.Append(KjString.CrLf);
                    _testMode.Append(KjString.CrLf);
                    return false;
                }
                return true; //match
            }
            log(methodName + " End Not SPAM \"" + recvIpList + "\"");
            return false; //not-match
        }

        ////// for SPAM commands of furiwake.conf
        // seealso::_form1.furiwakeSpam_new_kakushi()
        // もし、$from_addrがあなたのアドレス帳にのっているスパムの場合、
        // 送信者に転送するでしょ。
        private string furiwake_spamYes_fwd(KjString kjs, int rowIdx, StringUtil options)
        {
            // Same forwarding steps as filtering_fwd for SPAM actions, except that an "NG:" result
            // is dropped silently without a log entry.
            string methodName = "[furiwake_spamYes_fwd][rowIdx=" + rowIdx + "]";

            int serverId = -1;
            string mailfile;
            string toAddr = null;
            string fromAddr = null;
            if (!get_fwdAddress(options, out toAddr, out fromAddr, out serverId))
            {
                eLog(methodName + " Fwd: param error", null);
                return "";
            }
            mailfile = create_fwdMail(serverId, _srcF, toAddr, fromAddr);
            if (mailfile.StartsWith("NG:"))
            {
                return "";
            }
            log(methodName + " Forwarded, " + mailfile);
            return "forward";
        }

        //
        private string furiwake_spamYes_flag(bool setFlag, int rowIdx, StringUtil options)
        {
            // Same as filtering_flag, with the options unused.
            string methodName = "[furiwake_spamYes_flag][" + setFlag + "][rowIdx=" + rowIdx + "]";
            string retv = set_flag(setFlag, rowIdx, _srcF);
            log(methodName + " set_flag() returned " + retv);
            return retv;
        }

        // does not care existance of the dir.
        private void update_listXmlFile()
        {
            // Drains _yoyaku. For each target list file it collects every queued row XML with the
            // same channel, removing those entries, joins them with CRLF, and appends them in one
            // write under a "mailList" node. Example: three moves into one folder cause one append
            // holding three rows. If checkUpperFolder reports NG, the rest of the queue is left
            // unwritten.
            string methodName = "[update_listXmlFile]";
            if (_yoyaku == null || _yoyaku.Length < 1)
            {
                return;
            }
            log(methodName + " Enter. _yoyaku.Length=" + _yoyaku.Length);

            for (; ; ) //while
            {
                int idx = -1;
                string[] tmp = _yoyaku.getTop_nM(true, ref idx);
                if (idx < 0)
                {
                    break;
                }
                // A null entry with a valid index also stops the whole drain.
                if (tmp == null)
                {
                    return;
                }

                // First makes sure the folder is listed in its parent's folder.txt.
                string str2 = checkUpperFolder(tmp[0]);
                if (str2.StartsWith("NG:"))
                {
                    _form1.Henrietta.add_wM(str2.Substring(3));
                    return;
                }
                SSSutil vss3 = _yoyaku.collectMembersNS_noM(0, tmp[0]);
                while (vss3 != null)
                {
                    log(methodName + " tmp[0](\"" + tmp[0] + "\")と同一データがあと" + vss3.Length + "件ある");
                    int idx2 = -1;
                    string[] tmp2 = vss3.getTop_nM(true, ref idx2);
                    if (idx2 < 0 || tmp2 == null)
                    {
                        break;
                    }
                    _yoyaku.delete_nM(idx2);
                    log(methodName + " 同一データの削除完了. idx2=" + idx2);
                    tmp[1] = tmp[1] + "\r\n";
                    tmp[1] = tmp[1] + tmp2[1];
                } // while
                tmp[1] = tmp[1] + "\r\n";
                log(methodName + " tmp[0]=\"" + tmp[0] + "\" tmp[1]=\"" + tmp[1] + "\"");

                NodeCreator.appendNode_toFile(tmp[0], "mailList", tmp[1], true);
            } // while
        }

        // does not know nonexistant dir names
        private string checkUpperFolder(string xml_fname)
        {
            // Takes the last path segment of finf[0] as the folder name and its parent as the
            // place for folder.txt. The name is added to folder.txt if no line already contains it
            // (any case), and the file is created when missing. Example: finf[0] c:\mail\work adds
            // "work" to c:\mail\folder.txt.
            string methodName = "[checkUpperFolder]";
            string[] finf = KjFile.get_fInfStrings(xml_fname);
            KjString kjs = new KjString(finf[0]);
            if (kjs.LastDivide(@"\", null))
            {
                kjs.useLatter();
            }
            string upDir = KjDir.dirUp(finf[0]);
            if (upDir == null)
            {
                log(methodName + " dirUp() returned null, finf[0]=" + finf[0]);
                return "OK:";
            }

            string folderTxtFname = upDir + @"\folder.txt";
            if (KjFile.Exists(folderTxtFname, true))
            {
                KjLog sm = new KjLog(folderTxtFname, false);
                StringUtil su = sm.readFile("UTF-8", true, null);
                if (su.Contains_igC(kjs.String))
                {
                    log(methodName + " " + kjs.String + " Exists in " + folderTxtFname);
                    return "OK:";
                }
                log(methodName + " Append, " + folderTxtFname);
                KjLog kjLog = new KjLog(folderTxtFname, true);
                kjLog.writeText_openAppend("UTF-8", false);
                kjLog.writeText_one(kjs.String);
                kjLog.Close();
            }
            else
            {
                log(methodName + " Create new, " + folderTxtFname);
                KjLog kjLog = new KjLog(folderTxtFname, true);
                kjLog.writeText_openAfresh("UTF-8", false);
                kjLog.writeText_one(kjs.String);
                kjLog.Close();
            }
            return "OK:";
        }

        /// <summary>
        /// Runs one include-expansion pass. Each "include &lt;path&gt;" line, where a space, tab or
        /// ideographic space follows the word, is replaced in place by the lines of that file.
        /// After a replacement the scan restarts from the top, so includes brought in by the file
        /// are expanded in the same pass. incNum reports how many include lines were found. Empty
        /// or null input returns null.
        /// </summary>
        private StringUtil includeFilter(StringUtil su, out int incNum)
        {
            string methodName = "[includeFilter]";
            incNum = 0;
            if (su == null || su.Length < 1) return null;
            string tmps = null;
            int[] idx0 = null;

            for (; ; )
            {
                tmps = su.fetchNextLine(ref idx0);
                if (idx0 == null) break;
                if (tmps == null) continue;
                // Once the script holds more than 10000 lines, include lines are no longer
                // expanded and stay as they are.
                if (su.Length > 10000) continue;
                if (!(tmps.ToLower()).StartsWith("include")) continue;
                KjString kjs = new KjString(tmps);
                if (!kjs.isCharOfAny(7, " \t\u3000")) continue;
                int tmpi = kjs.indexOutofAny(" \t\u3000", 7);
                if (tmpi < 0) continue;
                incNum++;
                kjs.substring(tmpi, true);
                kjs.Trim(null, new char[] { ' ', '\t', '\u3000', ';' });
                // The path may be a quoted literal or anything else convString resolves, such as
                // Str[n].
                kjs.String = convString(kjs.String);
                if (kjs.NOZLS) continue;
                log(methodName + " include \"" + kjs.String + "\"");
                _includeCounter++;
                StringUtil ssu = null;
                tmps = readFilteringFile(kjs.String, _includeCounter, out ssu);
                // An unreadable file yields ssu = null, so the include line is simply removed.
                if (tmps.StartsWith("NG:"))
                {
                    eLog(methodName + " NoFile? \"" + kjs.String + "\" " + tmps, null);
                    ssu = null; // deleting include declaration
                }
                StringUtil su2 = new StringUtil();
                int[] idx2 = null;
                for (; ; )
                {
                    tmps = su.fetchNextLine(ref idx2);
                    if (idx2 == null)
                    {
                        break;
                    }
                    else if (idx2[0] == idx0[0] && idx2[1] == idx0[1])
                    {
                        if (ssu != null) { su2.moveFrom(ssu); }
                    }
                    else
                    {
                        su2.add(tmps);
                    }
                }
                su = su2; // 参照が変わってよ
                // The old positions no longer apply to the rebuilt list, so scanning restarts from
                // the beginning.
                idx0 = null;
            }
            return su;
        }

        // from_addrをそのままにして、Fwd先にだけ作る。
        // Copy/MoveのFrom_addrとの違いに注意
        private string create_fwdMail(int serverId, string smvuFname, string toAddr, string fromAddr)
        {
            // Builds a forward mail for the outgoing queue and returns its file path or an "NG:"
            // string. It checks that the source header parses, normalises the to and from
            // addresses, looks up the SMTP server by id, copies the original into that server's
            // channel folder, and writes a multipart mail.txt that embeds the copy as
            // message/rfc822. Every failure disposes the analyser before returning.
            string methodName = "[create_fwdMail][Id=" + serverId + "]";
            string tmps;

            // [IMAP4] get mail
            string src_org = smvuFname; // _srcF
            if (_i4u != null)
            {
                // In IMAP4 mode the local copy is used; the form writes an "NG:" value into
                // src_org when it has none.
                _form1.getMailFile_imap4Local(smvuFname, out src_org);
                if (src_org.StartsWith("NG:"))
                {
                    eLog(methodName + "[IMAP4] Cannot get mail by " + smvuFname, null);
                    return src_org; // error
                }
            }

            // check
            MailAnalyze ma = new MailAnalyze(true, _workDir, src_org);
            byte[] contents;
            int hInT;
            if (!ma.analyze_headerOnly(out contents, out hInT))
            {
                tmps = " Mail analyze error \"" + src_org + "\"";
                ma.Dispose();
                eLog(methodName + tmps, null);
                return "NG:" + tmps;
            }

            // cut off 'to='
            if (KjString.StartsWith_igC(toAddr, 0, "to=")) toAddr = toAddr.Substring(3);            
            string[] nameA = MailAnalyze.isMailAddress(toAddr);
            if (nameA == null)
            {
                tmps = " Bad toAddr \"" + toAddr + "\"";
                ma.Dispose();
                eLog(methodName + tmps, null);
                return "NG:" + tmps;
            }
            toAddr = nameA[0] + "@" + nameA[1];

            // cut off 'from='
            if (KjString.StartsWith_igC(fromAddr, 0, "from=")) fromAddr = fromAddr.Substring(5);
            nameA = MailAnalyze.isMailAddress(fromAddr);
            if (nameA == null)
            {
                tmps = " Bad fromAddr \"" + fromAddr + "\"";
                ma.Dispose();
                eLog(methodName + tmps, null);
                return "NG:" + tmps;
            }
            fromAddr = nameA[0] + "@" + nameA[1];

            // 送信サーバInf
            SSSutil sssu = _form1._SMTP.get_smtpServerListInfA(false);
            // data[1] is the channel folder where both the copy and the new mail file are written;
            // an unknown id aborts.
            string[] data = sssu.get_nM(serverId);
            if (data == null)
            {
                tmps = " serverId=" + serverId + " is NOT found in InfA";
                ma.Dispose();
                eLog(methodName + tmps, null);
                return "NG:" + tmps;
            }
            //【Server】your.name@yourdomain.tld  // data[0]
            //【Chan】j:\mail\shared\smtp\id         // data[1]

            // copy source
            string fbFileWithPath = KjFile.copyFileAtoB_Ar(src_org, data[1], null, "(", 2u, ")", null);
            if (fbFileWithPath == null || fbFileWithPath.StartsWith("NG:"))
            {
                tmps = " Cannot copy \"" + src_org + "\" to \"" + data[1] + "\"";
                ma.Dispose();
                eLog(methodName + tmps, null);
                return "NG:" + tmps;
            }

            //メール作り
            string nowTime = _form1.Util.LocalTime; //rfc822
            KjLog klogm = new KjLog(data[1],
                "Fwd_[YYYYMMDD]_[HHMMSS]", 0, "mail.txt");
            klogm.writeText_openAfresh("UTF-8", true);
            klogm.writeText_one("##ElvaTo.CMD##DATE " + nowTime);
            klogm.writeText_one("##ElvaTo.CMD##ID");
            klogm.writeText_one("##ElvaTo.CMD##MULTIPART-MIXED");
            klogm.writeText_one("MIME-Version: 1.0");
            klogm.writeText_one(_form1.const_X_Mailer);
            klogm.writeText_one(_form1.const_User_Agent);
            string subject = ma.get_subject("");
            ma.Dispose();
            subject = subject.Trim(' ', '\t', '\u3000');
            // "Fwd: " is added only when the trimmed subject doesn't already start with "Fwd:".
            if(!subject.StartsWith("Fwd:")) subject = "Fwd: " + subject;
            klogm.writeText_one("Subject: " + subject);
            klogm.writeText_one("X-Subject-encoding: utf-8");
            klogm.writeText_one("To: " + toAddr);
            klogm.writeText_one("From: " + fromAddr);
            klogm.writeText_one("");

            klogm.writeText_one("##ElvaTo.CMD##BOUNDARY");
            klogm.writeText_one("Content-Type: text/plain; charset=\"US-ASCII\"");
            klogm.writeText_one("Content-Transfer-Encoding: 7bit");
            klogm.writeText_one("");
            klogm.writeText_one("This is the forwarded message.\r\n");

            // The last part points at the copied original by path instead of inlining its bytes.
            klogm.writeText_one("##ElvaTo.CMD##BOUNDARY");
            // ノードリンク
            klogm.writeText_one(".ElvaTo.includeDirect: file=\"" + fbFileWithPath +
                "\" cType=\"message/rfc822\"");

            klogm.writeText_one("##ElvaTo.CMD##BOUNDARY--");
            klogm.Close();

            // After the file is closed, the send counter is raised and the outbox record is
            // written.
            _form1._SMTP.SMTP_SEND.add(1);
            create_fwdMail_memo(smvuFname, klogm.FileName, subject, toAddr, fromAddr);
            return klogm.FileName;
        }

        // outbox担当のThreadに処理を手渡しするメモを残す
        private void create_fwdMail_memo(string smvuFname, string mailtxt_fname, string subject, 
            string toAddr, string fromAddr)
        {
            // Appends a record for the outbox thread to ctrl\mailCreateList.txt with
            // ",::;"-separated fields: the source, "Fwd:", the mail file path, the subject, to and
            // from. Any ",::;" inside those values is changed to ",:：;" so that the field count
            // stays fixed. It then marks the source row as forwarded.
            string methodName = "[create_fwdMail_memo]";
            string tmps;

            // .mail.txt -> .pending  size=0
            //  メール本文にドットあると、ファイルが見つかりませんの病気が出ることがある
            KjString kjs = new KjString(mailtxt_fname);
            tmps = ".mail.txt";
            // Only the recorded name changes: "...\Fwd_x.mail.txt" is written as
            // "...\Fwd_x.pending".
            if (kjs.EndsWith_ssC(tmps))
            {
                kjs.trimTail(tmps.Length, null, true);
                kjs.append(".pending");
            }

            // Access to the list file is coordinated through MCL_ACCESS, which is set to 0 again
            // after the write.
            _form1.MCL_ACCESS.setAnotB_waiting(-999, -999, 5000, true);
            KjLog klogMCL = new KjLog(false,
                _baseDir + @"\ctrl", "mailCreateList", "txt");
            klogMCL.writeText_open("UTF-8", false, "\r\n", true);

            //
            StringBuilder sb = new StringBuilder(512);
            sb.Append(",::;");
            sb.Append(smvuFname);         // smvu path
            sb.Append(",::;Fwd:,::;");   // xstrings.LocalCuts.cPre
            sb.Append(kjs.String);       // fpath: mail.txt file
            sb.Append(",::;");

            // xstrings.LocalCuts.cMid
            KjString kjs2 = new KjString(subject);
            kjs2.Replace(",::;", ",:：;", true);
            sb.Append(kjs2.String);
            sb.Append(",::;");

            kjs2 = new KjString(toAddr);
            kjs2.Replace(",::;", ",:：;", true);
            sb.Append(kjs2.String);
            sb.Append(",::;");

            kjs2 = new KjString(fromAddr);
            kjs2.Replace(",::;", ",:：;", true);
            sb.Append(kjs2.String);
            sb.Append(",::;");

            tmps = sb.ToString();
            if (klogMCL.writeText_one_withDate(tmps, null) < 1)
            {
                eLog(methodName + " writeText_one_withDate() Error!!", null);
            }
            klogMCL.Close();
            _form1.MCL_ACCESS.Value = 0;

            //
            mailFlags mflags = new mailFlags();
            mflags.Fwd = true;
            _form1.set_infoFile(_dtSet, smvuFname, mflags);
        }

        // thread proc
        private bool inputSentence(KjString kjs)
        {
            // Handles "input UserString(...) options" and "input Wait(n)". UserString marks a
            // dialog as pending, starts it on the form thread and returns at once; Wait then
            // blocks until that dialog ends. A script therefore needs UserString before Wait to
            // read $1 to $3. Other forms return false, which aborts the run.
            string methodName = "[inputString]";
            try
            {
                // Removes the word "input"; quoted sections are then masked as "****", and r1 is
                // kept so that the dialog can restore them.
                kjs.substring(5, true);
                kjs.Trim(null, new char[] { ' ', '\t', '\u3000' });
                SSSutil r1 = null;
                kjs.embracingReplacer('"', '"', true, ref r1, "****");
                StringUtil su = kjs.splitBy_chars(true, false, new char[] { ' ', '\t', '\u3000' });
                if (su == null) return false;

                if (kjs.StartsWith_igC("UserString."))
                {
                    _f_inUse.setTrue();
                    object[] argv1 = new object[2] {su, r1};
                    DLG_inputString d_inputString = new DLG_inputString(dlg_inputString);
                    _form1.F13_beginInvoke(d_inputString, argv1);
                    return true;
                }
                else if (kjs.StartsWith_igC("Wait."))
                {
                    return inputWait(su, r1);
                }
                return false;
            }
            catch (Exception ex)
            {
                // An exception clears the pending flag so that a later Wait cannot hang on a
                // dialog that never opened.
                _f_inUse.setFalse();
                eLog(methodName, ex);
            }

            return false;
        }

        //
        private void dlg_inputString(object o_su, object o_keys)
        {
            // Runs on the form's thread and builds the input dialog from the options. The first
            // token's parenthesised text is passed to the form after message=. separator= (default
            // ",") splits the $n:values= lists, $n:selectOnly restricts choices, and $n= gives the
            // initial value. Example: input UserString("Pick") $1:values="a,b" $1="a". Any dialog
            // still open is closed first.
            string methodName = "[dlg_inputString]";

            StringUtil su3 = o_su as StringUtil;
            SSSutil r1 = o_keys as SSSutil;
            string str2 = null;

            try
            {
                if (_f != null)
                {
                    _f.Close();
                }
            }
            catch { }

            _f = null;
            KjString kjs5 = new KjString(su3[0]);
            int i = kjs5.cIndexOf('(');
            // Without '(' in the first token no dialog opens, and the pending flag stays set until
            // a Wait times out.
            if (i < 0) return;

            str2 = kjs5.substringUntil(i + 1, ")", null, true);
            kjs5.String = str2;
            if (r1 != null)
            {
                kjs5.embracingReplacer_reverse(r1);
            }
            str2 = convString(kjs5.String);
            kjs5.String = str2;

            // message
            string message1 = "";
            int i1 = su3.getIndex_cmp("message=", StringUtil.cmpMode.b3_1, ref str2);
            if (i1 != su3.NullIndex)
            {
                KjString kjs11 = new KjString(str2.Substring("message=".Length));
                if (r1 != null)
                {
                    kjs11.embracingReplacer_reverse(r1);
                }
                message1 = convString(kjs11.String);
            }

            // separator
            string separator1 = ",";
            i1 = su3.getIndex_cmp("separator=", StringUtil.cmpMode.b3_1, ref str2);
            if (i1 != su3.NullIndex)
            {
                KjString kjs11 = new KjString(str2.Substring("separator=".Length));
                if (r1 != null)
                {
                    kjs11.embracingReplacer_reverse(r1);
                }
                separator1 = convString(kjs11.String);
            }
            log(methodName + " separator=\"" + separator1 + "\"");

            // values
            StringUtil values1 = null;
            StringUtil values2 = null;
            StringUtil values3 = null;
            i1 = su3.getIndex_cmp("$1:values=", StringUtil.cmpMode.b3_1, ref str2);
            if (i1 != su3.NullIndex)
            {
                KjString kjs6 = new KjString(su3[i1].Substring("$1:values=".Length));
                if (r1 != null)
                {
                    kjs6.embracingReplacer_reverse(r1);
                }
                str2 = convString(kjs6.String);
                kjs6.String = str2;
                values1 = kjs6.split(separator1, 4096, true, true);
            }

            i1 = su3.getIndex_cmp("$2:values=", StringUtil.cmpMode.b3_1, ref str2);
            if (i1 != su3.NullIndex)
            {
                KjString kjs7 = new KjString(su3[i1].Substring("$2:values=".Length));
                if (r1 != null)
                {
                    kjs7.embracingReplacer_reverse(r1);
                }
                str2 = convString(kjs7.String);
                kjs7.String = str2;
                values2 = kjs7.split(separator1, 4096, true, true);
            }

            i1 = su3.getIndex_cmp("$3:values=", StringUtil.cmpMode.b3_1, ref str2);
            if (i1 != su3.NullIndex)
            {
                KjString kjs8 = new KjString(su3[i1].Substring("$3:values=".Length));
                if (r1 != null)
                {
                    kjs8.embracingReplacer_reverse(r1);
                }
                str2 = convString(kjs8.String);
                kjs8.String = str2;
                values3 = kjs8.split(separator1, 4096, true, true);
            }

            // SelectOnly
            bool b_selectOnly1 = false;
            bool b_selectOnly2 = false;
            bool b_selectOnly3 = false;
            if (su3.Contains_igC("$1:selectOnly")) b_selectOnly1 = true;
            if (su3.Contains_igC("$2:selectOnly")) b_selectOnly2 = true;
            if (su3.Contains_igC("$3:selectOnly")) b_selectOnly3 = true;

            _f = new KjInputForm(_form1.Left, _form1.Top, message1, kjs5.String, _form1.Colors);
            KjInputForm.InputEndEventHandler ieeh = new KjInputForm.InputEndEventHandler(inputStringEv);
            _f.addEv_OnInputEnd(ieeh);

            i1 = su3.getIndex_cmp("$1=", StringUtil.cmpMode.b1_1, ref str2);
            if (i1 != su3.NullIndex)
            {
                KjString kjs9 = new KjString(su3[i1].Substring("$1=".Length));
                if (r1 != null)
                {
                    kjs9.embracingReplacer_reverse(r1);
                }
                str2 = convString(kjs9.String);
                _f.set_selectList(1, ref values1, str2, b_selectOnly1);
            }
            i1 = su3.getIndex_cmp("$2=", StringUtil.cmpMode.b1_1, ref str2);
            if (i1 != su3.NullIndex)
            {
                KjString kjs10 = new KjString(su3[i1].Substring("$2=".Length));
                if (r1 != null)
                {
                    kjs10.embracingReplacer_reverse(r1);
                }
                str2 = convString(kjs10.String);
                _f.set_selectList(2, ref values2, str2, b_selectOnly2);
            }
            i1 = su3.getIndex_cmp("$3=", StringUtil.cmpMode.b1_1, ref str2);
            if (i1 != su3.NullIndex)
            {
                KjString kjs11 = new KjString(su3[i1].Substring("$3=".Length));
                if (r1 != null)
                {
                    kjs11.embracingReplacer_reverse(r1);
                }
                str2 = convString(kjs11.String);
                _f.set_selectList(3, ref values3, str2, b_selectOnly3);
            }

            _f.TopLevel = true;
            _f.Show();
        }

        //
        private void inputStringEv(object s, InputEndEventArgs ev)
        {
            // Stores the dialog result, clearing all three values on cancel. The pending flag is
            // cleared last, so inputWait only sees it drop after the values are in place.
            _f = null;
            if (!ev.result)
            {
                uInpOk = false;
                uInp1 = null;
                uInp2 = null;
                uInp3 = null;
                _f_inUse.setFalse();
                return;
            }
            uInpOk = true;
            uInp1 = ev.Select1;
            uInp2 = ev.Select2;
            uInp3 = ev.Select3;
            _f_inUse.setFalse();
        }

        //
        private bool inputWait(StringUtil su, SSSutil keys)
        {
            // Blocks the filtering thread until the dialog ends or n seconds pass, polling every
            // 500 ms. It returns uInpOk when the dialog finished. On timeout it closes the dialog
            // on the form thread and returns false, which aborts the furiwake run. Example:
            // Wait(30) polls about 60 times at most.
            string methodName = "[inputWait]";
            KjString kjs5 = new KjString(su[0]);
            if (!kjs5.useLatter('(')) return false;
            if (!kjs5.useFormer(')')) return false;
            int waitLimit = 60; // [sec]
            if (!convInt(kjs5, ref waitLimit)) return false;

            log(methodName + " waitLimit[sec]=" + waitLimit);
            long tik1 = KjTime.Now;

            // 結果が返ってくるまで待つ
            for (; ; )
            {
                // With no dialog pending, the previous result is returned immediately.
                if (_f_inUse.isFalse) // もう結果がでているよ!
                {
                    return uInpOk;
                }
                long tik2 = KjTime.getDiff_tik2sec(tik1);
                if (tik2 >= waitLimit)
                {
                    break; // 結果が返ってくる前にタイムアウトしてしまった
                }
                log(methodName + " Waiting...");
                System.Threading.Thread.Sleep(500);
            }
            log(methodName + " timeout");

            _form1.execDlg_p1(new Form1.DLG_p1(dlg_close_f), "");
            _f_inUse.setFalse();

            return false;
        }

        //
        private void dlg_close_f(object option)
        {
            // Closes the input dialog if one is open. The "popup" option, sent by _furiwakeEnd_th,
            // also shows the end-of-run summary on this thread.
            log("[dlg_close_f]" + KjString.str_Enter);
            string s = option as string;
            if (_f != null)
            {
                try { _f.Close(); }
                catch { }
                _f = null;
            }
            if (s != null && s.Equals("popup"))
            {
                // ほんとは引数はゴミ。
                // ダイアログスレッドにまかせることだけが目的
                dlg_lastPopupMessage("");
            }
        }

        private void dlg_lastPopupMessage(object dummy)
        {
            // Lists each counter above zero and always shows the modal popup, even when the list
            // is empty.
            log("[dlg_lastPopupMessage]" + KjString.str_Enter);
            StringBuilder sb = new StringBuilder(512);
            if (_numMove > 0)
            {
                sb.Append(_numMove + "件のメールを移動しました。(Moved)\r\n");
            }
            if (_numDele > 0)
            {
                sb.Append(_numDele + "件のメールを完全削除しました。(Deleted)\r\n");
            }
            if (_numCopy > 0)
            {
                sb.Append(_numCopy + "件のメールをコピーしました。(Copied)\r\n");
            }
            if (_numForw > 0)
            {
                sb.Append(_numForw + "件のメールを転送しました。(Forwarded)\r\n");
            }
            if (_numFlag > 0)
            {
                sb.Append(_numFlag + "件のメールフラグをONにしました。(Flagged)\r\n");
            }
            if (_numUnfl > 0)
            {
                sb.Append(_numUnfl + "件のメールフラグを外しました。(Unflagged)\r\n");
            }
            if (_numBaye > 0)
            {
                sb.Append(_numBaye + "件のメールがBayesianフィルタでSPAM判定されました。(Bayesian checked)\r\n");
            }

            ////
            KjMessageBox kjMessageBox = new KjMessageBox(_form1.Left - 15, _form1.Top - 15,
                _form1.Colors,
                "ok",
                "Filtering done",
                "メールのフィルタリングを終了しました",
                "Filtering info:",
                sb.ToString(),
                null
                );
            kjMessageBox.TopLevel = true;
            kjMessageBox.ShowDialog(_form1);
        }

        // 
        private void execMacro(KjString kjs)
        {
            // Runs a macro file with userStr as input and keeps its output for Output[n]. The
            // output is cleared first, so a missing file leaves Output[] empty and convString
            // returns "(null)" for it. Exec results 2 and 3 are noted in _memo.
            string methodName = "[execMacro]";
            log(methodName + " Enter, " + kjs.String);
            macroStr = null;
            kjs.substring("macro".Length, true);
            kjs.Trim(null, new char[] { ' ', '\t', '\u3000' });
            kjs.Trim_byPairOnce('"', '"', null);
            if (!KjFile.Exists(kjs.String, true))
            {
                eLog(methodName + " NotFound " + kjs.String, null);
                _memo.Append("Macro NotFound, " + kjs.String + "\r\n");
                return;
            }
            KjMacro km = new KjMacro(_form1.WorkDir, _log);
            km.read_filterFile(kjs.String, null);
            km.prepare();
            int i_tmp = km.exec(0, userStr, out macroStr);
            if (i_tmp == 2 ||
                i_tmp == 3)
            {
                _memo.Append("MacroError, " + kjs.String + "\r\n");
            }
        }

        //
        private void execDeleteFile(KjString kjs)
        {
            // Deletes the named file after removing "DeleteFile" and, for a quoted path, the
            // quotes and escapes. The memo records the path whatever the result of the delete.
            string methodName = "[execDeleteFile]";
            log(methodName + KjString.str_Enter + ", " + kjs.String);

            kjs.substring("DeleteFile".Length, true);
            kjs.Trim(null, KjString.SpCrLfChars);

            if (kjs[0] == '"' && kjs[-1] == '"')
            {
                kjs.Trim_byPairOnce('"', '"', null);
                kjs.escapeOff();
            }

            KjFile.Delete(kjs.String);
            _memo.Append("File deleted: " + kjs.String + KjString.CrLf);
        }

        //
        private void execCopyFile(KjString kjs)
        {
            // Handles "CopyFile <src> ♐»» <dst>", where each side may be quoted. The source must
            // exist and the target must be non-empty. The copy is called with its overwrite
            // argument set to true, and the outcome is noted in _memo.
            string methodName = "[execCopyFile]";
            log(methodName + KjString.str_Enter + ", " + kjs.String);

            kjs.substring("CopyFile".Length, true);
            kjs.Trim(null, KjString.SpCrLfChars);

            if (!kjs.Divide("♐»»", null))
            {
                _memo.Append("CopyFile: format error, " + kjs.String + KjString.CrLf);
                return;
            }

            KjString kjs2 = new KjString(kjs.DivFormer);
            kjs2.Trim(null, KjString.SpCrLfChars);
            if (kjs2[0] == '"' && kjs2[-1] == '"')
            {
                kjs2.Trim_byPairOnce('"', '"', null);
                kjs2.escapeOff();
            }
            if (!KjFile.Exists(kjs2.String, true))
            {
                _memo.Append("CopyFile: FileNotFound, src=\"" + kjs2 + "\", " + kjs.String + KjString.CrLf);
                return;
            }

            KjString kjs3 = new KjString(kjs.DivLatter);
            kjs3.Trim(null, KjString.SpCrLfChars);
            if (kjs3[0] == '"' && kjs3[-1] == '"')
            {
                kjs3.Trim_byPairOnce('"', '"', null);
                kjs3.escapeOff();
            }
            if (kjs3.String == null || kjs3.String.Length < 1)
            {
                _memo.Append("CopyFile: format error, " + kjs.String + KjString.CrLf);
                return;
            }
            if (KjFile.copyFileAtoB(kjs2.String, kjs3.String, true) != null)
            {
                _memo.Append("CopyFile command: " + kjs.String + KjString.CrLf);
                return;
            }
            _memo.Append("CopyFile Error: " + kjs.String + KjString.CrLf);
        }

        //
        private void printSentence(KjString kjs)
        {
            // Appends "print" arguments to _memo as one line. Parts are separated by spaces, tabs,
            // ideographic spaces or '+', and each one goes through convString. Quoted sections are
            // masked first so that their spaces survive. Example: print "From: " + From writes
            // From: followed by the sender address. A bare "print" writes an empty line, and parts
            // that resolve to null are skipped.
            string methodName = "[printSentence]";
            log(methodName + " Enter, " + kjs.String);
            try
            {
                kjs.substring(5, true);
                kjs.Trim(null, new char[] { ' ', '\t', '\u3000' });
                if (kjs.NOZLS)
                {
                    _memo.Append("\r\n");
                    return;
                }

                SSSutil r1 = null;
                kjs.embracingReplacer('"', '"', true, ref r1, "****");
                StringUtil su = kjs.split(" \t\u3000+", 4096, true, false);
                if (su == null)
                {
                    return;
                }

                string tmp;
                for (; ; )
                {
                    tmp = su.getTop(true);
                    if (tmp == null) break;
                    kjs.String = tmp;
                    kjs.embracingReplacer_reverse(r1);
                    tmp = convString(kjs.String);
                    if (tmp != null) _memo.Append(tmp);
                }
                _memo.Append("\r\n");
            }
            catch { }
        }

        // for kjs3.nTokenConv();
        private string convString(string str)
        {
            // Resolves a script value. The order is: quoted literal (unquoted and unescaped), $1
            // to $3 from the last dialog, Str[n], Output[n], Int[n] and State as text, the row
            // fields Subject, FromName, From, To, Content-type, ReFwd, Source, IpList and Flag,
            // IncomingId from the form, Header(name), Config(key) and Body. Anything else returns
            // null, so an unknown word is not treated as text.
            string methodName = "[convString][" + str + "]";
            string retv;
            KjString kjs = new KjString(str);
            kjs.Trim(null, KjString.SpChars);
            if (kjs.isEmbracedBy('"', '"'))
            {
                kjs.Trim_byPairOnce('"', '"', "");
                kjs.escapeOff();
                return kjs.String;
            }
            if (kjs[0] == '$')
            {
                if (kjs.Equals("$1"))
                {
                    if (uInp1 != null) return uInp1;
                    return "";
                }
                else if (kjs.Equals("$2"))
                {
                    if (uInp2 != null) return uInp2;
                    return "";
                }
                else if (kjs.Equals("$3"))
                {
                    if (uInp3 != null) return uInp3;
                    return "";
                }
            }
            if (kjs.StartsWith_igC("Str["))
            {
                string tmps;
                string xx;
                insideStr(kjs.String, 0, out tmps, out xx);
                KjString key = new KjString(tmps);
                int i = -1;
                // The index goes through convInt, so Str[Int[0]] works; a failed conversion leaves
                // -1.
                convInt(key, ref i);
                return userStr[i];
            }

            if (kjs.StartsWith_igC("Output["))
            {
                if (macroStr == null) return "(null)";
                string tmps;
                string xx;
                insideStr(kjs.String, 0, out tmps, out xx);
                KjString key = new KjString(tmps);
                int i = -1;
                convInt(key, ref i);
                return macroStr[i];
            }

            if (kjs.StartsWith_igC("Int["))
            {
                //例示Int[0]
                string tmps;
                string xx;
                insideStr(kjs.String, 0, out tmps, out xx);
                KjString key = new KjString(tmps);
                int i = -1;
                convInt(key, ref i);
                int a = userInt[i];
                return a.ToString();
            }

            if (kjs.Equals_igC("State"))
            {
                return State.ToString();
            }

            bool isTagStr = true;
            retv = null;
            // This part mimics Ether::Subject_decode()
            // retvを不正な値にしてはならない。
            if (kjs.Equals_igC("Subject"))
            {
                retv = _nodeSSS["subject"] as string;
            }
            else if (kjs.Equals_igC("FromName"))
            {
                retv = _nodeSSS["from-name"] as string;
            }
            else if (kjs.Equals_igC("From"))
            {
                retv = _nodeSSS["from-addr"] as string;
            }
            else if (kjs.Equals_igC("To"))
            {
                retv = _nodeSSS["to-addr"] as string;
            }
            else if (kjs.Equals_igC("Content-type"))
            {
                retv = _nodeSSS["content-type"] as string;
            }
            else if (kjs.Equals_igC("ReFwd"))
            {
                retv = _nodeSSS["reFwd"] as string;
            }
            else if (kjs.Equals_igC("Source"))
            {
                retv = _nodeSSS["source"] as string;
            }
            else if (kjs.Equals_igC("IpList"))
            {
                retv = _nodeSSS["recvIpList"] as string;
            }
            else if (kjs.Equals_igC("Flag"))
            {
                retv = _nodeSSS["flag"] as string;
            }
            else if (kjs.Equals_igC("IncomingId"))
            {
                retv = _form1.LoadingKey.Value;
            }
            else
            {
                isTagStr = false;
            }
            // Row fields are stored entity-encoded and base64-wrapped: a missing field gives "",
            // and otherwise the four entities are decoded before decodeBase64Z.
            if (isTagStr)
            {
                if (retv == null)
                {
                    return "";
                }

                // &amp; is decoded last, so "&amp;lt;" becomes "&lt;" and not "<".
                retv = retv.Replace("&quot;", "\"");
                retv = retv.Replace("&lt;", "<");
                retv = retv.Replace("&gt;", ">");
                retv = retv.Replace("&amp;", "&");
                retv = EncDec.decodeBase64Z(retv);
                return retv;
            }

            if (kjs.StartsWith_igC("Header("))
            {
                // The name inside Header(...) is itself resolved by convString, so it can be
                // quoted or taken from Str[n]. Example: Header("X-Priority") returns that header's
                // value, trimmed, unquoted and decoded, or null when absent.
                string[] tmpChunk = kjs.chunk("(", ")", "in");
                if (tmpChunk == null) return null;
                if (kjs.NOZLS)
                {
                    eLog(methodName + " empty", null);
                    return null;
                }
                kjs.String = convString(kjs.String); // recursive call
                log(methodName + " hdr=\"" + kjs.String + "\"");
                if (!furiwake_setMailheader())
                {
                    eLog(methodName + " CANNOT set _mHeader", null);
                    return null; // header name may NG
                }
                string tmps3 = _mHeader.getMultiLine_igC(kjs.String, false, null, true);
                KjString kjs6 = new KjString(tmps3);
                if (kjs6.isNull)
                {
                    log(methodName + " No \"" + kjs.String + "\" header");
                    return null; // header missing
                }
                log(methodName + " Got, ASCII-source=\"" + tmps3 + "\"");
                kjs6.Trim("", new char[] { ' ', '\t', '\u3000' });
                kjs6.Trim_byPairOnce('"', '"', "");
                kjs6.String = EncDec.decodeBase64Z(kjs6.String);
                log(methodName + " Got \"" + kjs6.String + "\"");
                return kjs6.String;
            }

            if (kjs.StartsWith_igC("Config("))
            {
                string[] tmpChunk = kjs.chunk("(", ")", "in");
                if (tmpChunk == null) return null;
                if (kjs.NOZLS)
                {
                    eLog(methodName + " empty", null);
                    return null;
                }
                kjs.String = convString(kjs.String); // recursive call
                // A trailing colon is dropped, so Config("dir.trash:") reads the key dir.trash.
                if (kjs[-1] == ':') kjs.trimTail(1, null, true);
                log(methodName + " hdr=\"" + kjs.String + "\"");
                return _cfg.getValue_wM(kjs.String, null);
            }

            // Any word starting with Body returns the whole decoded body text of the current mail,
            // or "" when it is empty.
            if (kjs.StartsWith_igC("Body"))
            {
                string tmps9 = getLocalFile();
                if (tmps9.StartsWith("NG:"))
                {
                    log(methodName + " getLocalFile() returned " + tmps9);
                    return null;
                }
                get_mailInstance(tmps9);
                if (_ma == null)
                {
                    eLog(methodName + " _ma null", null);
                    return null;
                }
                if (_mailBody.NOZLS)
                {
                    log(methodName + " _mailBody NOZLS");
                    return "";
                }
                return _mailBody.String;
            }

            return null;
        }

        //
        public string Memo
        {
            get { return _memo.ToString(); }
        }

		//vb=: br_utils::KjMail_readFilteringFile
        public static string readFilteringFile(string fname, int inc_counter, out StringUtil su)
        {
            // Reads a filter file into su, without empty lines, lines starting with "//" or "#",
            // and surrounding spaces. It returns "OK:" or an "NG:" reason, and an all-comment file
            // is "NG: empty filter". $INCLUDE_COUNTER$ becomes INC_ plus the counter, so two
            // includes of the same file yield different text such as INC_2 and INC_3.
            su = null;
            if (!KjFile.Exists(fname, true))
            {
                return "NG: No file";
            }
            KjLog klog = new KjLog(fname, false);
            su = klog.readFile_flags(KjLog.rMode.SplitEnable | KjLog.rMode.RemoveEmptyEntries, 0);
            if (su == null)
            {
                return "NG: CANNOT read";
            }
            su.deleteALL_if("//", StringUtil.cmpMode.b1_1);  //注釈はスキップ
            su.deleteALL_if("#", StringUtil.cmpMode.b1_1);   // シェル文法サポート
            su.Trim(' ', '\t', '　');                        //余白は要らん
            su.deleteAllIfEmpty(3);                          //バカ行は要らん
            if (su.Length < 1) return "NG: empty filter";

            // _INC_COUNTERSing
            string tmpCounter = "INC_" + inc_counter;
            su.swap_str("$INCLUDE_COUNTER$", tmpCounter);

            return "OK:";
        }

        //
        private int getServers(ref StringUtil retv, string proto, string prefix)
        {
            string methodName = "[getServers][" + proto + "]";
            string tmps;
            int incNum = 0;

            log(methodName + KjString.str_Enter);
            if (retv == null) retv = new StringUtil();
            if (getServers_stopChars == null)
            {
                getServers_stopChars = KjString.SpCrLfString + "/:\"'?&<>[]{}|\\#$%*";
            }

            string localFile = getLocalFile();
            if (localFile.StartsWith("NG:"))
            {
                log(methodName + " getLocalFile() returned " + localFile);
                return -1; // error
            }

            get_mailInstance(localFile);
            if (_ma == null)
            {
                eLog(methodName + " _ma null", null);
                return -1;
            }
            if (_mailBody.NOZLS)
            {
                log(methodName + " _mailBody NOZLS");
                return 0;
            }

            int tmp1 = 0;
            int tmp2 = 0;
            for (; ; )
            {
                if ((tmp2 = _mailBody.indexOf_igC(tmp1, proto)) < 0)
                {
                    break;
                }
                if ((tmps = _mailBody.substringUntil(tmp2 + proto.Length,
                    getServers_stopChars, null, true)) != null)
                {
                    // NOT dup
                    while (!retv.Contains_igC(tmps))
                    {
                        if (!EncDec.isASCII(tmps, new char[0])) break; // deny non ascii domain ...

                        KjString kjs2 = null;
                        tmps = tmps.ToLower(CultureInfo.InvariantCulture);
                        if (prefix != null)
                        {
                            // domain.com -> www.domain.com
                            kjs2 = new KjString(prefix + tmps);
                        }
                        else
                        {
                            kjs2 = new KjString(tmps);
                        }

                        retv.add(kjs2.String);
                        if (_form1.DebugNow) log(methodName + "[DEBUG] Add " + kjs2.String);
                        incNum++;
                        break;
                    }
                }
                // The search continues after each marker, whether or not a name was added.
                tmp1 = tmp2 + proto.Length;
            }//while

            return incNum;
        }

        //
        private bool isContainsBadKeyw()
        {
            // Returns true when any keyword from the untrusted list occurs in the body, matched
            // case-sensitively. A missing body, a missing list or an exception gives false.
            string methodName = "[isContainsBadKeyw]";
            try
            {
                if (_form1.DebugNow) log(methodName + KjString.str_Enter);

                string localFile = getLocalFile();
                if (localFile.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                {
                    log(methodName + " getLocalFile() returned " + localFile);
                    return false; // error
                }

                get_mailInstance(localFile);
                if (_ma == null)
                {
                    eLog(methodName + " _ma null", null);
                    return false;
                }
                if (_mailBody.NOZLS)
                {
                    log(methodName + " _mailBody NOZLS");
                    return false;
                }

                if (untrustedKeyw == null) return false;
                string keyw;
                foreach (object obj in untrustedKeyw.Keys)
                {
                    keyw = obj as string;
                    if (KjString.notNOZLS(keyw))
                    {
                        if (_mailBody.indexOf(keyw) >= 0) // case sensitive
                        {
                            if (_form1.DebugNow) log(methodName + " Found: " + keyw);
                            return true;
                        }
                        else
                        {
                            if (_form1.DebugNow) log(methodName + " NotFound: " + keyw);
                        }
                    }
                }
                if (_form1.DebugNow) log(methodName + " End, NotFound in:\r\n" + _mailBody.String);
                return false;
            }
            catch (Exception ex)
            {
                eLog(methodName, ex);
            }

            return false;
        }

        //
        private bool isUntrustedSite(int rowIdx, StringUtil options)
        {
            string methodName = "[isUntrustedSite][row=" + rowIdx + "]";
            log(methodName + KjString.str_Enter);

            if (!load_untrustedSiteAndKeyw()) return false;

            if (isContainsBadKeyw()) return true;

            // previous
            string str;
            StringUtil ssu = null;
            if (getServers(ref ssu, "ttp://", null) == 0)
            {
                getServers(ref ssu, "ttp:/", null);
            }
            getServers(ref ssu, "https://", null);
            getServers(ref ssu, "http%3a//", null);
            getServers(ref ssu, " www.", "www.");
            getServers(ref ssu, "\twww.", "www.");
            getServers(ref ssu, "\u3000www.", "www.");
            getServers(ref ssu, "mailto:", "mailto:");

            // next

            StringUtil ssu2 = AntiAd.getAbbreviatedServerNames(ref ssu);
            if (ssu2 == null)
            {
                return false;
            }
            if (_form1.DebugNow)
            {
                ssu2.dump(_log, methodName);
            }

            while ((str = ssu2.getTop(true)) != null)
            {
                if (str.Equals("spam.spam"))
                {
                    log(methodName + " Found, " + str);
                    return true;
                }

                try
                {
                    string r1 = untrustedSite[str] as string;
                    if (r1 != null)
                    {
                        log(methodName + " Found, " + str);
                        return true;
                    }
                }
                catch { }

                try
                {
                    if (untrustedSite2 != null && options.Contains("+a"))
                    {
                        string r1 = untrustedSite2[str] as string;
                        if (r1 != null)
                        {
                            log(methodName + " Found in additonal, " + str);
                            return true;
                        }
                    }
                }
                catch { }
            }
            log(methodName + " NotFound");
            return false;
        }

        //
        public bool isUntrustedSite(string url)
        {
            // Checks one URL against the main site list only, without keywords or the additional
            // list.
            string methodName = "[isUntrustedSite][" + url + "]";
            log(methodName + KjString.str_Enter);

            if (!load_untrustedSiteAndKeyw()) return false;

            StringUtil ssu2 = AntiAd.getAbbreviatedServerNames(url);
            if (ssu2 == null)
            {
                return false;
            }

            string str;
            while ((str = ssu2.getTop(true)) != null)
            {
                try
                {
                    string r1 = untrustedSite[str] as string;
                    if (r1 != null)
                    {
                        log(methodName + " Found, " + str);
                        return true;
                    }
                }
                catch { }
            }
            log(methodName + " NotFound");
            return false;
        }

        //
        private string UntrSitesBinfile
        {
            get { return _form1.CtrlDir + @"\_untrustedSites.bin"; }
        }

        //
        private string UntrKeywsBinfile
        {
            get { return _form1.CtrlDir + @"\_untrustedKeyws.bin"; }
        }

        //
        private bool load_untrustedSiteAndKeyw()
        {
            // The lists are static, so the first caller loads them for every instance. The order
            // is: memory, then the dump files, then the zip. A zip load always reports success,
            // even when it yields empty tables.
            string methodName = "[load_untrustedSiteAndKeyw]";
            if (untrustedSite != null) return true;
            if (loadDump_untrustedSiteAndKeyw()) return true;
            if (loadFile_untrustedSiteAndKeyw())
            {
                log(methodName + " Loaded " + untrustedSite.Count + " Untrusted Sites");
                log(methodName + " Loaded " + untrustedKeyw.Count + " Untrusted Keywords");
                return true;
            }
            return false;
        }

        // one Base64-encoded key per line
        private static void writeKeysFile(string path, Hashtable table)
        {
            // Writes one UTF-8 Base64 key per line, so keys holding line breaks stay on one line.
            // The file is created or truncated before the null check, so a null table leaves an
            // empty file.
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(path, false, Encoding.UTF8))
            {
                if (table == null) return;
                foreach (object key in table.Keys)
                {
                    string s = key as string;
                    if (s == null) continue;
                    sw.WriteLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(s)));
                }
            }
        }

        //
        private static Hashtable readKeysFile(string path)
        {
            // Empty lines are skipped; a line that is not valid Base64 throws, and loadDump then
            // deletes both files.
            Hashtable table = new Hashtable(100);
            foreach (string line in System.IO.File.ReadAllLines(path, Encoding.UTF8))
            {
                if (line.Length < 1) continue;
                table[Encoding.UTF8.GetString(Convert.FromBase64String(line))] = "";
            }
            return table;
        }

        //
        public bool saveDump_untrustedSiteAndKeyw()
        {
            // Saves both key sets so that later runs can skip extracting the zip; any exception
            // gives false.
            string methodName = "[saveDump_untrustedSiteAndKeyw]";
            try
            {
                #region untrustedSite

                log(methodName + " Saving " + UntrSitesBinfile);
                writeKeysFile(UntrSitesBinfile, untrustedSite);

                #endregion

                #region untrustedKeyw

                log(methodName + " Saving " + UntrKeywsBinfile);
                writeKeysFile(UntrKeywsBinfile, untrustedKeyw);

                #endregion

                return true;
            }
            catch (Exception ex)
            {
                eLog(methodName, ex);
            }
            return false;
        }

        //
        private bool loadDump_untrustedSiteAndKeyw()
        {
            // Loads both lists from the dump files. A missing sites file clears both lists and
            // also deletes the keyword file, so the two are always rebuilt together. A missing
            // keyword file gives an empty keyword table. Any exception deletes both files and
            // clears both lists.
            string methodName = "[loadDump_untrustedSiteAndKeyw]";
            try
            {
                #region untrustedSite

                if (!KjFile.Exists(UntrSitesBinfile, false))
                {
                    KjFile.Delete(UntrKeywsBinfile);
                    untrustedSite = null;
                    untrustedKeyw = null;
                    return false;
                }
                untrustedSite = readKeysFile(UntrSitesBinfile);
                if (untrustedSite == null)
                {
                    KjFile.Delete(UntrSitesBinfile);
                    KjFile.Delete(UntrKeywsBinfile);
                    untrustedSite = null;
                    untrustedKeyw = null;
                    return false;
                }
                log(methodName + " untrustedSite.Count=" + untrustedSite.Count);

                #endregion

                #region untrustedKeyw

                if (KjFile.Exists(UntrKeywsBinfile, false))
                {
                    log(methodName + " Loading " + UntrKeywsBinfile + " ...");
                    untrustedKeyw = readKeysFile(UntrKeywsBinfile);
                }
                if (untrustedKeyw == null)
                {
                    untrustedKeyw = new Hashtable(100);
                }
                log(methodName + " untrustedKeyw.Count=" + untrustedKeyw.Count);

                #endregion

                return true;
            }
            catch (Exception ex)
            {
                eLog(methodName, ex);
                KjFile.Delete(UntrSitesBinfile);
                KjFile.Delete(UntrKeywsBinfile);
                untrustedSite = null;
                untrustedKeyw = null;
                return false;
            }
        }

        // true on updated (copyed)
        private bool update_untrustedSiteZip(bool force)
        {
            // Copies untrSites.zip from BaseDir\shopDirect\proserpine to CtrlDir and returns true
            // only when a copy happened. With force it always copies. When RegularUser is false it
            // copies only if no copy exists yet, and shows a popup. Otherwise an existing copy is
            // checked at most every 1200 seconds and replaced only when the contents differ, for
            // example skipped at 600 s and compared at 1500 s.
            string methodName = "[update_untrustedSiteZip]";
            string dest = _form1.CtrlDir + @"\untrSites.zip";
            string src = _form1.BaseDir + @"\shopDirect\proserpine\untrSites.zip";

            // 一つ上の階層にある src は、serberのファイルを別PCにキャッシュしたもの

            // 固定モードなら必ずコピーして帰る
            if (force)
            {
                if (KjFile.copyFileAtoB(src, dest, true) != null)
                {
                    ZipUpdateTicks.setTimeNow();
                    return true;
                }
                return false;
            }

            // 無料ユーザはバージョンアップされません
            // 無料ユーザなら、1回コピーしたら2度とチェックしない
            if (!_form1.Util.RegularUser)
            {
                log(methodName + " 試用中");
                if (KjFile.Exists(dest, false))
                {   // 古いバージョンですがいい気分を損ねないように
                    return false;
                }
                else
                {
                    if (KjFile.copyFileAtoB(src, dest, true) != null)
                    {
                        ZipUpdateTicks.setTimeNow();
                        string msg = "「不審サイトリスト」をコピーしました: " + src + " → " + dest;
                        PopupMessage.execBy_DLG(_form1, msg, 15,
                            PopupMessage.DispMode.nibbling1, _form1.Colors);
                        log(methodName + msg);
                        return true;
                    }
                    else
                    {
                        eLog(methodName + " ? copyFileAtoB()", null);
                    }
                    return false;
                }
            }

            if (KjFile.Exists(dest, false))
            {
                // チェックインターバル 1200秒
                long tik = KjTime.getDiff_tik2sec(ZipUpdateTicks.Value);
                if (tik < 1200)
                {
                    if (_form1.DebugNow) log(methodName + " skip updating, diff=" + tik);
                    return false;
                }

                // 更新をする
                log(methodName + " updating ...");
                if (KjFile.Exists(src, false))
                {
                    // Identical contents return false without updating ZipUpdateTicks, so the
                    // comparison repeats on the next call after the interval.
                    if (KjFile.isSameContents(dest, src)) return false;
                    if (KjFile.copyFileAtoB(src, dest, true) != null)
                    {
                        ZipUpdateTicks.setTimeNow();
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                return false;
            }
            else
            {
                if (KjFile.Exists(src, false))
                {
                    if (KjFile.copyFileAtoB(src, dest, true) != null)
                    {
                        ZipUpdateTicks.setTimeNow();
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                return false;
            }
        }

        //
        public StringUtil unzipWrite(string srcPath)
        {
            // Extracts every file entry of the zip into WorkDir, reading names as Shift_JIS, and
            // returns the paths extracted. An entry is skipped when either way of resolving its
            // name lands outside WorkDir, or when its target directory is missing. An existing
            // target file is deleted before extraction. Per-entry errors are logged and skipped,
            // and an error opening the zip returns what was gathered so far.
            string methodName = "[unzipWrite][" + srcPath + "]";
            StringUtil ssu = new StringUtil(); //"fPath[;|::|:;]fInf"
            AyumipizzFile af = null;
            try
            {
                Encoding enc = TextEnc.getEncoding("Shift_JIS");
                af = AyumipizzFile.ReadOpen(srcPath, null, enc, true, null, _log);
                foreach (AyumipizzEntry ae in af)
                {
                    // The inner loop runs at most once; each break skips just this entry.
                    while (!ae.IsDirectory)
                    {
                        try
                        {
                            string fPath = KjFile.pathCombine(_form1.WorkDir, ae.FileName.Replace('/', '\\'), true);
                            log(methodName + " Workfile: " + fPath);
                            if (!isInsideDir(_form1.WorkDir, fPath) ||
                                !isInsideDir(_form1.WorkDir, System.IO.Path.Combine(_form1.WorkDir ?? "", ae.FileName)))
                            {
                                eLog(methodName + " Bad entry name \"" + ae.FileName + "\"", null);
                                break;
                            }

                            KjFile.Delete(fPath);
                            string local = KjDir.getDirPart(fPath);
                            if (!KjDir.Exists(local, true))
                            {
                                eLog(methodName + " Bad local dir \"" + local + "\"", null);
                                break;
                            }
                            ae.Extract(_form1.WorkDir, true, enc, true);
                            ssu.add(fPath);
                            break;
                        }
                        catch (Exception ex)
                        {
                            eLog(methodName, ex);
                            break;
                        }
                    }
                }
                af.Dispose();
            }
            catch (Exception ex2)
            {
                eLog(methodName, ex2);
                if (af != null)
                {
                    try { af.Dispose(); }
                    catch { }
                }
            }
            return ssu;
        }

        //
        private static bool isInsideDir(string baseDir, string path)
        {
            // Compares full resolved paths case-insensitively against the base with a trailing
            // backslash. Example: base C:\w and path C:\w\..\x resolve to C:\x, which is outside.
            // C:\wx\a is outside too, because the prefix checked is C:\w\ and not C:\w. Empty
            // arguments are resolved as ".".
            string root = System.IO.Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            if (!root.EndsWith("\\")) root += "\\";
            string full = System.IO.Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        //
        private bool loadFile_untrustedSiteAndKeyw()
        {
            // Rebuilds both static lists from the zip. Entries in each extracted file end with
            // ";;" and are decoded as UTF-8. An entry starting with "keyw:" goes to the keyword
            // table without that prefix, and any other entry goes to the site table. Example:
            // "a.example;;keyw:free;;" gives the site a.example and the keyword free; text after
            // the last ";;" is ignored. The result is then saved as dump files.
            string methodName = "[loadFile_untrustedSiteAndKeyw]";
            untrustedSite = new Hashtable(100);
            untrustedKeyw = new Hashtable(100);
            string tmps = null;

            string srcPath = _form1.CtrlDir + @"\untrSites.zip";
            log(methodName + " Loading " + srcPath + " ...");
            // A missing local zip triggers a forced copy first. If that also fails, unzipWrite
            // finds nothing and both tables stay empty.
            if(!KjFile.Exists(srcPath, true)) update_untrustedSiteZip(true);
            StringUtil su = (unzipWrite(srcPath));

            while ((tmps = su.getTop(true)) != null)
            {
                log(methodName + " loading " + tmps);
                KjLog klog = new KjLog(tmps, false);
                byte[] data = null;
                int dataIndex;

                if (klog.readBinData(-1, ref data, out dataIndex))
                {
                    KjByte kjb = new KjByte(data, dataIndex);
                    for (; ; )
                    {
                        int gti = kjb.indexOf(";;");
                        if (gti < 0)
                        {
                            break;
                        }
                        string str2 = kjb.getAs("UTF-8", 0, gti);
                        if (KjString.notNOZLS(str2))
                        {
                            if (_form1.DebugNow) log(methodName + " Add " + str2);
                            if (str2.StartsWith("keyw:"))
                            {
                                try
                                {
                                    untrustedKeyw[str2.Substring("keyw:".Length)] = "";
                                }
                                catch { }
                            }
                            else
                            {
                                try
                                {
                                    untrustedSite[str2] = "";
                                }
                                catch { }
                            }
                        }
                        kjb.moveStartPos(gti + 2);
                    } // for;;
                }
                klog.Close();
            } // while
            
            log(methodName + " untrustedSite.Count=" + untrustedSite.Count);
            log(methodName + " untrustedKeyw.Count=" + untrustedKeyw.Count);
            saveDump_untrustedSiteAndKeyw();

            return true;
        }

        //
        private bool loadFile_untrustedSiteAdditonal(string zipFile)
        {
            // Merges one more zip into the additional site list. Each path is loaded once per run,
            // compared case-insensitively, and entries are decoded as ASCII with no keyword split.
            // If the table is still empty afterwards it is reset to null and false is returned,
            // while the path stays recorded as loaded.
            string methodName = "[loadFile_untrustedSiteAdditonal]";

            if (untrustedSite2 == null)
            {
                untrustedSite2 = new Hashtable(25);
            }
            if (untrustedSite2zip == null)
            {
                untrustedSite2zip = new StringUtil();
            }
            else if (untrustedSite2zip.Contains_igC(zipFile))
            {
                return true;
            }
            untrustedSite2zip.add(zipFile);

            string tmps = null;

            StringUtil su = unzipWrite(zipFile);

            while ((tmps = su.getTop(true)) != null)
            {
                log(methodName + " loading " + tmps);
                KjLog klog = new KjLog(tmps, false);
                byte[] data = null;
                int dataIndex;

                if (klog.readBinData(-1, ref data, out dataIndex))
                {
                    KjByte kjb = new KjByte(data, dataIndex);
                    for (; ; )
                    {
                        int gti = kjb.indexOf(";;");
                        if (gti < 0)
                        {
                            break;
                        }
                        string str2 = kjb.getAsAscii(0, gti);
                        if (KjString.notNOZLS(str2))
                        {
                            log(methodName + "[DEBUG!] Add " + str2);

                            // keyw* == SPAM only
                            try
                            {
                                untrustedSite2[str2] = "";
                            }
                            catch { }
                        }
                        kjb.moveStartPos(gti + 2);
                    } // for;;
                }
                klog.Close();
            } // while

            if (untrustedSite2.Count < 1)
            {
                untrustedSite2 = null;
                return false;
            }
            return true;
        }

        // Add zip file to the USL
        private void loadUslAdditonal(KjString kjs)
        {
            // Handles "LoadUslAdditonal <zip>" by removing the keyword, spaces and one pair of
            // quotes. A missing file is noted in _memo without a line break; a load that adds
            // nothing is only logged.
            string methodName = "[loadUslAdditonal]";
            log(methodName + " Enter, " + kjs.String);
            kjs.substring("LoadUslAdditonal".Length, true);
            kjs.Trim(null, new char[] { ' ', '\t', '\u3000' });
            kjs.Trim_byPairOnce('"', '"', null);
            if (!KjFile.Exists(kjs.String, true))
            {
                eLog(methodName + " NotFound " + kjs.String, null);
                _memo.Append("Additonal USL NotFound " + kjs.String);
                return;
            }
            if (!loadFile_untrustedSiteAdditonal(kjs.String))
            {
                log(methodName + " Failed to load, \"" + kjs.String + "\"");
            }
        }
    }
}
