/*
 * Stores rows of strings in a TripleObj table, three columns by default, and finds a row from the
 * text in one of its columns. Each constructor hands the base class delegates, and the base calls
 * them to test rows: dlg_findIndex for two-key lookups, dlg_isMatchTypeA for exact first-column
 * matches, and dlg_isMatchTypeB for option-driven matches. The option is one int. Its low four
 * bits pick the column, 16 turns on ignore-case, 32 asks for starts-with and 64 for ends-with. The
 * public string methods turn strings into object arrays or such option values and pass them to the
 * base members ending in _nM or _wM.
 */
using System;

namespace TorveNix
{
    /// <summary>
    /// 3個の文字列型の入れ物。
    /// 
    /// TripleObjはobject型の入れ物ですが、
    /// TripleStrは文字列型の入れ物です。
    /// 
    /// 3個の文字列型変数をペアで使ったときに使います。
    /// 
    /// 例えば、ファイル名と、保存ディレクトリ名など、
    /// 
    /// 他にはＷｅｂ上のＵＲＬと説明など、対にして使います。
    /// 
    /// 文字列ペアを記録するときなどに使います。
    /// 
    /// ひとつめのキーとなる文字列から、関連する文字列を探すインデックスの機能を持っています。
    /// </summary>
    public class TripleStr : TripleObj
    {
        /// <summary>
        /// Uses a caller-chosen column count instead of the fixed three, with the same delegate set
        /// as the default constructor.
        /// </summary>
        public TripleStr(int startIndex, int members )
            : base(startIndex, members, null)
        {
            _mDLGupr    = new isUpperRange_DLG(dlg_isUpperRange);
            _mDLGlwr    = new isLowerRange_DLG(dlg_isLowerRange);
            _mDLGrel    = new isRelatingRange_DLG(dlg_isRelatingRange);
            _mDLGinc    = null;
            _mDLGequ    = null;
            _mDLGmch    = new isMatchByTwoObjs(dlg_isMatchByTwoObjs);
            _mDLGfnd    = new findIndex(dlg_findIndex);
            _mDLG2      = new writeToFile_DLG(dlg_writeToFile);
            _mDLGisA    = new isMatchTypeA(dlg_isMatchTypeA);
            _mDLGisB    = new isMatchTypeB( dlg_isMatchTypeB );
        }
        /// <summary>
        /// Neither value is stored; the constructor taking a Mode ignores it and builds the default
        /// table.
        /// </summary>
        public enum Mode { Default, CookieMode }
        /// <summary>
        /// int options of the searches (dlg_isMatchTypeB): IsEqualAI compares column 0 ignoring
        /// case, members12 moves the compared column to 1.
        /// </summary>
        public static class searchMode
        {
            /// <summary>
            /// The value 16 is bit 4, the ignore-case flag tested in dlg_isMatchTypeB; its low four
            /// bits are zero, so the compared column stays 0.
            /// </summary>
            public const int IsEqualAI = 16;
            public const int members12 = 1;
        }
        /// <summary>
        /// The mode names what the table holds; the table is the same three-column one.
        /// </summary>
        public TripleStr(Mode mode)
            : this(0)
        {
        }
        /// <summary>
        /// Fixes the table at three columns, which collectString relies on when it accepts only
        /// columns 0 to 2.
        /// </summary>
        public TripleStr(int startIndex = 0)
            : base(startIndex , 3 , null) 
        {
            _mDLGupr    = new isUpperRange_DLG(dlg_isUpperRange);
            _mDLGlwr    = new isLowerRange_DLG(dlg_isLowerRange);
            _mDLGrel    = new isRelatingRange_DLG(dlg_isRelatingRange);
            _mDLGinc    = null;
            _mDLGequ    = null;
            _mDLGmch    = new isMatchByTwoObjs(dlg_isMatchByTwoObjs);
            _mDLGfnd    = new findIndex(dlg_findIndex);
            _mDLG2      = new writeToFile_DLG(dlg_writeToFile);
            _mDLGisA    = new isMatchTypeA(dlg_isMatchTypeA);
            _mDLGisB    = new isMatchTypeB(dlg_isMatchTypeB);
        }
 
        /// <summary>
        /// Finds the next row at or after lIdx + 1 whose columns 0 and 1 equal keys[0] and keys[1],
        /// ordinal and case-sensitive, and whose bit is set in regFlag.
        /// </summary>
        protected bool dlg_findIndex(uint regFlag, object[,] objx, ref int lIdx, params object[] keys)
        {
            try
            {
                if (keys.Length != 2)
                {
                    return false;
                }

                // Resumes after the last hit, so a caller starting from -1 scans from row 0.
                lIdx = lIdx + 1;

                int i1;
                uint targetbit = 1;
                // Bit n of regFlag stands for row n. With lIdx 2 the mask starts at 4 and doubles
                // with each row, so unused rows are skipped.
                targetbit <<= lIdx;
                string A = keys[0] as string;
                string B = keys[1] as string;
                string a0;
                string a1;

                for (i1 = lIdx; i1 < _membNum; i1++)
                {
                    if ((regFlag & targetbit) == targetbit)
                    {
                        a0 = objx[i1, 0] as string;
                        a1 = objx[i1, 1] as string;

                        if (A.Equals(a0, StringComparison.Ordinal) &&
                            B.Equals(a1, StringComparison.Ordinal))
                        {
                            lIdx = i1;
                            return true;
                        }
                    }
                    targetbit <<= 1;
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Starting from -1 makes dlg_findIndex begin at row 0. The method returns whatever
        /// findIndex_nM returns, or -1 if it throws.
        /// </summary>
        public int getIndex_strAstrB_nM(string A, string B)
        {
            try
            {
                int i1 = -1;
                TripleObj nullTPobj = null;

                object[] _frkeys = new object[2];
                _frkeys[0] = A;
                _frkeys[1] = B;

                return findIndex_nM(ref i1, out nullTPobj, _frkeys);
            }
            catch {  }
            return -1;
        }

        protected bool dlg_isMatchByTwoObjs(object A, object B, object[,] objx, int lIdx)
        {
            return false;
        }
        /// <summary>
        /// A null key matches only a row whose first column is null. Otherwise both values are
        /// compared ordinal and case-sensitive.
        /// </summary>
        protected bool dlg_isMatchTypeA(object A, object[,] objx, int lIdx)
        {
            if (A == null)
            {
                if (objx[lIdx, 0] == null) return true;
                return false;
            }
            if (objx[lIdx, 0] == null) return false;

            if (string.Compare((string)A, (string)objx[lIdx, 0], StringComparison.Ordinal) == 0)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Bit 32 is tested before bit 64, so an option with both set does a starts-with test only.
        /// </summary>
        protected bool dlg_isMatchTypeB(object B, int option, object[,] objx, int lIdx)
        {
            try
            {
                // For example, option 33 compares column 1 with starts-with, and 80 compares
                // column 0 with ends-with ignoring case. A column outside the row throws, which is
                // caught and gives false.
                int i1 = option & 15;
                string targ = objx[lIdx, i1] as string;
                string src = B as string;

                StringComparison sc1 = StringComparison.Ordinal;
                if ((option & 16) == 16)
                {   //Ignore flag.
                    sc1 = StringComparison.OrdinalIgnoreCase;
                }

                if ((option & 32) == 32)
                {   //StartWith...
                    if (targ == null || src == null)
                    {
                        return false;
                    }

                    // Only the first src.Length characters are compared. Target "abc.txt" starts
                    // with source "abc", but a target shorter than the source does not match.
                    if (string.Compare(targ, 0, src, 0, src.Length, sc1) == 0)
                    {
                        return true;
                    }
                    return false;
                }

                if ((option & 64) == 64)
                {   //EndWith...
                    if (targ == null || src == null)
                    {
                        return false;
                    }
                    return targ.EndsWith(src, sc1);
                } 

                // In the plain equality case two nulls compare equal, while the starts-with and
                // ends-with cases reject any null.
                if (string.Compare((string)B, targ, sc1) == 0)
                {
                    return true;
                }
            }
            catch { }
            return false;
        }

        
        /// <summary>
        /// Always accepts, as does the lower-range test, while the relating-range test always
        /// rejects. Any range query the base makes therefore depends on those answers.
        /// </summary>
        protected bool dlg_isUpperRange(
            object u0, object u1, object[,] objx, int lIdx)
        {
            return true;
        }
        protected bool dlg_isLowerRange(
            object u0, object u1, object[,] objx, int lIdx)
        {
            return true;
        }
        protected bool dlg_isRelatingRange(
            object u0, object u1, object[,] objx, int lIdx)
        {
            return false;
        }
        /// <summary>
        /// Reports success without writing anything.
        /// </summary>
        protected bool dlg_writeToFile(
            KjLog kjw, string apd, object[,] objx, int[] tIdxs, int lIdx)
        {
            return true;
        }



        /// <summary>
        /// Logging is silent until _log is set, so dump writes nothing without a logger.
        /// </summary>
        private void log(string str)
        {
            if (_log == null) return;
            _log.wLog("[TripleStr]" + str);
        }
        private void eLog(string str, Exception ex)
        {
            if (_log == null) return;
            _log.wLog("[!][TripleStr]" + str);
            if (ex != null)
            {
                _log.wLog(" Exception Inf:" + ex.ToString());
            }
        }

        /// <summary>
        /// Returns null for a missing or empty row. A member that is not a string becomes null in
        /// the copy.
        /// </summary>
        public string[] getStrings(int tIdx)
        {
            object[] objs = getObj_nM(tIdx);
            if (objs == null || objs.Length < 1)
            {
                return null;
            }

            string[] rts = new string[objs.Length];

            for (int i1 = 0; i1 < rts.Length; i1++)
            {
                rts[i1] = objs[i1] as string;
            }
            return rts;
        }
        public string[] this[int key]
        {
            get
            {
                return getStrings(key);
            }
            // Overwrites the row at key if replace_nM succeeds, and otherwise inserts the array at
            // that index with putNS_nM.
            set
            {
                if (!replace_nM(key, value))
                {
                    putNS_nM(key, value);
                }
            }
        }
        public int getIndex_igC(string first_str)
        {
            object[] outobjs = null;
            // The value 16 means column 0 with ignore-case, so "ABC" finds a row stored as "abc".
            return getIndexAndMembers_byTypeB(first_str, 16, ref outobjs);
        }
        public string get2ndString_ssC(string first_str)
        {
            object[] outobjs = null;
            // Uses the exact, case-sensitive first-column match, unlike the _igC variants.
            if (getIndexAndMembers_byTypeA(first_str, ref outobjs) == NullIndex)
            {
                return null;
            }
            return outobjs[1] as string;
        }
        public string get2ndString_igC(string first_str)
        {
            object[] outobjs = null;
            if (getIndexAndMembers_byTypeB(first_str, 16, ref outobjs) == NullIndex)
            {
                return null;
            }
            return outobjs[1] as string;
        }
        public string get3rdString_igC(string first_str)
        {
            object[] outobjs = null;
            if (getIndexAndMembers_byTypeB(first_str, 16, ref outobjs) == NullIndex)
            {
                return null;
            }
            return outobjs[2] as string;
        }


        public object[] getStartsWith(int pos, string str)
        {
            object[] outobjs = null;
            // Masking to four bits keeps the column number from setting the ignore, starts-with or
            // ends-with flags.
            pos &= 15;
            if (getIndexAndMembers_byTypeB(str, 32 | pos, ref outobjs) == NullIndex)
            {
                return null;
            }
            return outobjs;
        }
        public object[] getEndsWith(int pos, string str)
        {
            object[] outobjs = null;
            pos &= 15;
            if (getIndexAndMembers_byTypeB(str, 64 | pos, ref outobjs) == NullIndex)
            {
                return null;
            }
            return outobjs;
        }
        public object[] getEndsWith_igC(int pos, string str)
        {
            object[] outobjs = null;
            pos &= 15;
            // The value 80 is 64 plus 16, so this does an ends-with test that ignores case.
            if (getIndexAndMembers_byTypeB(str, 80 | pos, ref outobjs) == NullIndex)
            {
                return null;
            }
            return outobjs;
        }
        public void deleteStartsWith(int pos, string str)
        {
            pos &= 15;
            // Builds the same starts-with option as getStartsWith and passes it to
            // deleteALL_ifEqualsB.
            deleteALL_ifEqualsB(str, 32 | pos);
        }
        public void dump()
        {
            dump("[TripleStr.dump]");
        }
        public void dump(string pref)
        {
            string sz1;
            string pre1 = pref;
            int[] tIdxs = null;

            log(pre1 + KjString.str_Enter);
            for (; ; )
            {
                int tIdx1;
                // A null tIdxs starts the walk. Each call moves the cursor, and tIdx1 receives the
                // row's index.
                object[] objs = getNext_nM(ref tIdxs, out tIdx1);
                if (objs == null)
                {
                    break;
                }

                sz1 = pre1 + " [" + tIdxs[0] + "][" + tIdxs[1] + "] tIdx=" + tIdx1;

                for (int i1 = 0; i1 < objs.Length; i1++)
                {
                    sz1 = sz1 + " [" + i1 + "]=\"" + objs[i1] + "\"";
                }

                log(sz1);
            }
            log(pre1 + KjString.str_End);
        }
        /// <summary>
        /// An empty table, or a column outside 0 to 2, returns the array of Length nulls unchanged.
        /// </summary>
        public string[] collectString(int columnIdx)
        {
            string[] r_str = new string[Length];
            int idx1 = 0;

            if (r_str.Length < 1)
            {
                return r_str;
            }

            if (columnIdx < 0 || columnIdx > 2)
            {
                return r_str;
            }

            int[] tIdxs = null;
            object[] objs;

            // Stops when the walk ends or the buffer is full, whichever comes first.
            do
            {
                objs = getNextObj_nM(ref tIdxs);
                if (objs == null)
                {
                    break;
                }

                r_str[idx1] = objs[columnIdx] as string;
                idx1++;
            }
            while (idx1 != r_str.Length);


            int i2;
            // Trims to the rows actually read. If Length is 5 but only 3 rows come back, the
            // result has 3 entries.
            string[] es = new string[idx1];
            for (i2 = 0; i2 < es.Length; i2++)
            {
                es[i2] = r_str[i2];
            }
            return es;
        }



        /// <summary>
        /// A null or empty argument list returns NullIndex without touching the table. Otherwise
        /// the strings go to put_nM as an object array.
        /// </summary>
        public int add_nM(params string[] strs)
        {
            if (strs == null || strs.Length < 1)
            {
                return NullIndex;
            }

            object[] objs = getObjectArray(strs);

            return put_nM(objs);
        }
        /// <summary>
        /// Same as add_nM except that the row goes through put_wM.
        /// </summary>
        public int add_wM(params string[] strs)
        {
            if (strs == null || strs.Length < 1)
            {
                return NullIndex;
            }

            object[] objs = getObjectArray(strs);

            return put_wM(objs);
        }

        /// <summary>
        /// Returns false for a null or empty list, otherwise the result of putNS_nM at tIdx.
        /// </summary>
        public bool addNS_nM(int tIdx, params string[] strs)
        {
            if (strs == null || strs.Length < 1)
            {
                return false;
            }

            object[] objs = getObjectArray(strs);

            return putNS_nM(tIdx, objs);
        }
        /// <summary>
        /// Returns false for a null or empty list without replacing the row at tIdx.
        /// </summary>
        public bool Replace_nM(int tIdx, params string[] strs)
        {
            if (strs == null || strs.Length < 1)
            {
                return false;
            }

            object[] objs = getObjectArray(strs);

            return replace_nM(tIdx, objs);
        }

        public int addAtLast(params string[] strs)
        {
            if (strs == null || strs.Length < 1)
            {
                return NullIndex;
            }

            object[] objs = getObjectArray(strs);

            // The base prefix sends the object array straight to TripleObj's addAtLast.
            return base.addAtLast(objs);
        }
        /// <summary>
        /// Same empty-input rule as the other add methods, but the index tIdx is also passed to the
        /// base addAtLast.
        /// </summary>
        public int addAtLast(int tIdx, params string[] strs)
        {
            if (strs == null || strs.Length < 1)
            {
                return NullIndex;
            }

            object[] objs = getObjectArray(strs);

            return base.addAtLast(tIdx, objs);
        }
   }
}
