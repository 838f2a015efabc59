/*
 * Stores records of a long uid, a flags string and a long size as rows in the TripleObj base, and
 * reads them back by row index, from the tail or from the top, optionally deleting what was read.
 * The constructor gives the base its callbacks: two type-match callbacks compare a boxed long
 * against column 0 or 2 of a row, and the pair match accepts everything. The range and
 * file-writing callbacks always return false, and the include, equality and find callbacks are
 * left null.
 */
using TorveNix ;

namespace KjTcpIp
{
    public class FetchInfo : TripleObj
    {
        public FetchInfo() : base(0,3, null )
        {
            _mDLGupr = new TripleObj.isUpperRange_DLG(dlg_isUpperRange);
            _mDLGlwr = new TripleObj.isLowerRange_DLG(dlg_isLowerRange);
            _mDLGrel = new TripleObj.isRelatingRange_DLG(dlg_isRelatingRange);
            _mDLGinc = null ;
            _mDLGequ = null ;
            _mDLGmch = new TripleObj.isMatchByTwoObjs(dlg_isMatchByTwoObjs);
            _mDLGfnd = null ;
            _mDLG2 = new TripleObj.writeToFile_DLG(dlg_writeToFile);
            _mDLGisA = new TripleObj.isMatchTypeA(dlg_isMatchTypeA);
            _mDLGisB = new TripleObj.isMatchTypeB(dlg_isMatchTypeB);
        }

        /// <summary>
        /// Accepts every pair, so any two-object match the base requests succeeds whatever the
        /// arguments.
        /// </summary>
        protected bool dlg_isMatchByTwoObjs(object A, object B, object[,] objx, int lIdx)
        {
            return (true);
        }

        /// <summary>
        /// A must hold a boxed long and is compared with column 0 of row lIdx; a null A gives
        /// false, and a non-long A or cell throws InvalidCastException from the unboxing cast.
        /// </summary>
        protected bool dlg_isMatchTypeA(object A, object[,] objx, int lIdx)
        {
            if (A == null)
                return (false) ;
            if ((long) A == (long) objx[lIdx,0])
                return (true) ;
            return (false);
        }

        /// <summary>
        /// option picks the column compared with B: 0 for column 0, 2 for column 2. Any other
        /// option, like a null B, returns false without reading objx. Example: option 2 with B =
        /// 512L matches a row whose column 2 holds 512L.
        /// </summary>
        protected bool dlg_isMatchTypeB(object B, int option, object[,] objx, int lIdx)
        {
            if (B == null)
                return (false) ;
            if (option == 0)
            {
                if ((long) B == (long) objx[lIdx,0])
                    return (true) ;
                return (false);
            }
            if (option == 2)
            {
                if ((long) B == (long) objx[lIdx,2])
                    return (true) ;
                return (false);
            }
            return (false);
        }

        #region Nothing INVOKE MBR

        /// <summary>
        /// The range and file callbacks in this region always return false, so base range queries
        /// and file writes through them never report a hit.
        /// </summary>
        protected bool dlg_isUpperRange(object u0, object u1, object[,] objx, int lIdx)
        {
            return (false);
        }

        protected bool dlg_isLowerRange(object u0, object u1, object[,] objx, int lIdx)
        {
            return (false) ;
        }

        protected bool dlg_isRelatingRange(object u0, object u1 ,object[,] objx, int lIdx)
        {
            return (false);
        }

        protected bool dlg_writeToFile(KjLog kjw, string apd, object[,] objx, int[] tIdxs, int lIdx)
        {
            return (false);
        }
        #endregion

        #region DBG

        /// <summary>
        /// A no-op until _log is set; each line carries the base's current _page.
        /// </summary>
        private void log(string str)
        {
            if (_log == null)
            {
                return ;
            }
            _log.wLog("[FetchInfo page=" + _page + "]" + str);
        }

        private void eLog(string str)
        {
            if (_log == null)
            {
                return ;
            }
            _log.wLog("[!][FetchInfo page=" + _page + "]" + str);
        }

        #endregion

        #region BODY

        /// <summary>
        /// Values are packed in uid, flags, size order, which Get, GetTail and GetTop rely on when
        /// unpacking; the return value is whatever put_nM reports.
        /// </summary>
        public int Add(long uid, string flags, long size)
        {
            object[] objs = base.getObjectArray(uid, flags, size );
            return (base.put_nM(objs)) ;
        }

        public bool Get(int tIdx, out long uid, out string flags, out long size)
        {
            // Outputs are preset to -1, null and -1 so a missing row leaves known values when
            // false is returned.
            uid = -1 ;
            flags = null ;
            size = -1 ;
            object[] objs = getObj_nM(tIdx);
            if (objs == null)
            {
                return (false) ;
            }
            uid = (long) objs[0] ;
            // as string yields null instead of throwing when column 1 is not a string; columns 0
            // and 2 use hard casts and throw on any other type.
            flags = objs[1] as string ;
            size = (long) objs[2];
            return (true) ;
        }

        public int GetTail(out long uid, out string flags, out long size, bool deleteYes)
        {
            int lIdx ;
            int[] tIdxs ;

            // lIdx is returned even when no row is found, so callers should check the outputs
            // rather than the return value alone.
            object[] objs = base.getLastObj_nM(out lIdx, out tIdxs);
            if (objs == null)
            {
                uid = -1 ;
                flags = null;
                size = -1 ;
                return (lIdx) ;
            }
            uid = (long) objs[0] ;
            flags = objs[1] as string ;
            size = (long) objs[2];
            // Deletion uses the tIdxs from the lookup and happens only after the values are copied
            // out.
            if (deleteYes)
            {
                base.delete(tIdxs);
            }
            return (lIdx) ;
        }

        public int GetTop(out long uid, out string flags, out long size, bool deleteYes)
        {
            object[] objs = null ;
            // getTop_nM fills objs and receives deleteYes itself; NullIndex means no row, and objs
            // is then not read.
            int idx1 = base.getTop_nM(ref objs, deleteYes);
            if (idx1 == NullIndex)
            {
                uid = -1 ;
                flags = null;
                size = -1 ;
                return (idx1) ;
            }
            uid = (long) objs[0] ;
            flags = objs[1] as string ;
            size = (long) objs[2];
            return (idx1) ;
        }

        #endregion
    }
}
