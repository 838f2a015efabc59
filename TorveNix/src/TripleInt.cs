/*
 * Specializes TripleObj for rows whose first two columns hold boxed int values, treated as the
 * inclusive range [column 0, column 1]. The constructor wires its matching, range and search
 * delegates to int comparisons. Each delegate reads row lIdx of the object[,] table passed in and
 * unboxes with int casts, so a non-int cell raises InvalidCastException. dlg_isIncludes walks the
 * rows after a given index and uses a bit mask to skip absent rows. addNS_nM packs three ints into
 * a row through getObjectArray and putNS_nM.
 */
using System;
namespace TorveNix
{
    public class TripleInt : TripleObj
    {
        ///<summary>
        ///constructor
        ///</summary>
        public TripleInt(int startIndex, int def) : 
            base(startIndex, 3, def)
        {
            //TripleObjから継承
            _mDLGupr = new isUpperRange_DLG(dlg_isUpperRange);
            _mDLGlwr = new isLowerRange_DLG(dlg_isLowerRange);
            _mDLGrel = new isRelatingRange_DLG(dlg_isRelatingRange);
            _mDLGinc = new isIncludes_DLG(dlg_isIncludes);//members
            _mDLGequ = null;
            _mDLGmch = new isMatchByTwoObjs(dlg_isMatchByTwoObjs);
            _mDLG2 = new writeToFile_DLG(dlg_writeToFile);
            _mDLGisA = new isMatchTypeA(dlg_isMatchTypeA);
            _mDLGisB = new isMatchTypeB(dlg_isMatchTypeB);
        }
        /// <summary>
        /// True only when A equals column 0 and B equals column 1 of row lIdx.
        /// </summary>
        protected bool dlg_isMatchByTwoObjs(
                                                   object A , object B
            , object[,] objx, int lIdx
            )
        {
            if ((int)A != (int)objx[lIdx,0]) { return false; }
            if ((int)B != (int)objx[lIdx, 1]) { return false; }
            return true;
        }
        protected bool dlg_isMatchTypeA(
                                             object A
            , object[,] objx, int lIdx
            )
        {
            if (A == null) { return false; }
            if ((int)A == (int)objx[lIdx, 0]) { return true; }
            return false;
        }
        /// <summary>
        /// option selects the column compared, so 0 checks the first value and 1 the second. A null
        /// B returns false before any unboxing.
        /// </summary>
        protected bool dlg_isMatchTypeB(
                                               object B
            , int option
            , object[,] objx, int lIdx
            )
        {
            if (B == null) { return false; }
            if ((int)B == (int)objx[lIdx, option]) { return true; }
            return false;
        }
        /// <summary>
        /// True when [u0,u1] lies within the stored range. For a stored [10,20], u0=12 with u1=18
        /// passes, while u0=8 fails the first check.
        /// </summary>
        protected bool dlg_isUpperRange(
                                               object u0, object u1
            , object[,] objx, int lIdx
            )
        {
            if ((int)u0 < (int)objx[lIdx, 0]) { return false; }
            if ((int)u1 > (int)objx[lIdx, 1]) { return false; }
            return true;
        }
        /// <summary>
        /// The reverse of dlg_isUpperRange: true when [u0,u1] covers the stored range, so a stored
        /// [10,20] matches u0=5, u1=25.
        /// </summary>
        protected bool dlg_isLowerRange(
                                             object u0, object u1
            , object[,] objx, int lIdx
            )
        {
            if ((int)u0 > (int)objx[lIdx, 0]) { return false; }
            if ((int)u1 < (int)objx[lIdx, 1]) { return false; }
            return true;
        }
        /// <summary>
        /// True when either stored endpoint falls in [u0,u1], or the stored range covers [u0,u1].
        /// </summary>
        protected bool dlg_isRelatingRange(
                                                   object u0, object u1
            , object[,] objx, int lIdx
            )
        {
            // A stored [5,8] checked against [6,7] fails both endpoint tests but passes the cover
            // test. Against [9,12], all three tests fail.
            int A = (int)objx[lIdx, 0];
            int B = (int)objx[lIdx, 1];
            if (A >= (int)u0 && A <= (int)u1) { return true; }
            if (B >= (int)u0 && B <= (int)u1) { return true; }
            if (A <= (int)u0 && B >= (int)u1) { return true; }
            return false;
        }
        /// <summary>
        /// Searches from row lIdx+1, so a caller starts at row 0 by passing -1 and continues a scan
        /// by passing back the last hit. Bit i of regFlag marks row i as present. On a hit, lIdx
        /// becomes that row; on a miss or an exception, lIdx is left one past its input and false
        /// is returned.
        /// </summary>
        protected bool dlg_isIncludes(
            uint regFlag
            , object[,] objx, ref int lIdx
            , params object[] keys
            )
        {
            try
            {
                lIdx = lIdx + 1;
                int i;
                uint romFlag = 0x00000001;
                // romFlag is kept equal to the bit for row i. It starts at 1 shifted by the first
                // row and moves one bit each iteration, including for absent rows.
                romFlag <<= lIdx;
                int k0 = (int)keys[0];
                for (i = lIdx; i < _membNum; i++)
                {
                    //存在しているか
                    if ((regFlag & romFlag) == romFlag)
                    {
                        // keys[0] must fall inside the row's inclusive range. For example, with
                        // regFlag 0b101, row 0 holding [1,5], row 2 holding [10,20] and key 12:
                        // row 0 misses, row 1 is skipped as absent, and row 2 matches, setting
                        // lIdx to 2.
                        if (k0 >= (int)objx[i,0] && k0 <= (int)objx[i,1])
                        {
                            lIdx = i;
                            return true;
                        }
                    }
                    romFlag <<= 1;
                }
            }
            catch (Exception e)
            {
                // Any failure, such as an empty keys array or a non-int cell, is logged and
                // reported as no match.
                eLog("[dlg_isIncludes]", e);
            }
            return false;
        }
        protected bool dlg_writeToFile(
            KjLog kjw
            , string apd
            , object[,] objx
            ,  int[] tIdxs
            , int lIdx
            )
        {
            return true;
        }
        private void log(string str)
        {
            if (_log == null){ return; }
            _log.wLog("[TripleUint page=" + _page + "]" + str);
        }
        /// <summary>
        /// Writes nothing when no log is attached. Otherwise it writes a marked line with the page
        /// number, plus the exception text on a second line when ex is given.
        /// </summary>
        private void eLog(string str, Exception ex)
        {
            if (_log == null) { return; }
            _log.wLog("[!][TripleUint page=" + _page + "]" + str);
            if (ex != null)
            {
                _log.wLog(" Exception Inf:" + ex.ToString());
            }
        }
        public void split_byCode(byte[] src, int srcLen, byte[] lit, int litLen)
        {
        }
        /// <summary>
        /// Boxes the three ints into an object array, converts it with getObjectArray and stores
        /// the result at idx through putNS_nM, returning that call's result.
        /// </summary>
        public bool addNS_nM(int idx, int i0, int i1, int i2)
        {
            object[] val;
            val = getObjectArray(
                new object[] {i0,i1,i2}
            );
            return putNS_nM(idx, val);
        }
    }
}
