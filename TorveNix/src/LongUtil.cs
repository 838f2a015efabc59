using System;
using System.Threading;
using TorveNix;

namespace TorveNix
{
    /// <summary>
    /// The long twin of Uint32Util: pages of 32 values, each slot carrying its total index.
    /// _wL/_wM methods take the lock of the first page, _nL/_nM methods do not.
    /// </summary>
    public class LongUtil
    {
        //member variables
        int[] _numb;
        long[] _members;   // Bit 0 ... Bit 31 of _regFlag tell the used slots.
        long _def_value;

        LongUtil _next;
        LongUtil _prev;

        uint _regFlag;
        static int _membNum = 32;
        int _page;
        int _regSeqNumber;
        int _null_index;

        DbgLog _log;
        readonly object _mut;

        //--//--//--//
        public int get_page() { return _page; }
        public DbgLog get_log() { return _log; }
        public void set_log(DbgLog log) { _log = log; }
        public LongUtil get_next() { return _next; }
        //--//--//--//

        public LongUtil() : this(null, 0, -1)
        {
        }

        /// <summary>
        /// A constructor of LongUtil. Indexes start at startIndex; the null index is
        /// startIndex - 1, and def is returned for missing values.
        /// </summary>
        public LongUtil(LongUtil prev, int startIndex, long def)
        {
            _members = new long[_membNum];
            _numb = new int[_membNum];

            _next = null;
            _prev = prev;
            _regFlag = 0;

            if (prev == null)
            {
                _page = 1;
                _log = null;
                _regSeqNumber = startIndex;
                _null_index = startIndex - 1;
                _def_value = def;
                _mut = new object();
            }
            else
            {
                _page = prev._page + 1;
                _log = prev._log;
                _regSeqNumber = prev._null_index;
                _null_index = prev._null_index;
                _def_value = prev._def_value;
                _mut = null;
            }

            for (int i = 0; i < _membNum; i++)
            {
                _members[i] = _def_value;
                _numb[i] = _null_index;
            }
        }

        public long DefValue { get { return _def_value; } }
        public int NullIndex { get { return _null_index; } }
        public int Length { get { return count(); } }
        public long this[int idx] { get { return getLong(idx); } }

        #region -- External MUTEX_LOCK methods -- //
        public void mLock()
        {
            // Only the first page holds the lock object.
            Monitor.Enter(_mut);
        }
        public void mUnlock()
        {
            Monitor.Exit(_mut);
        }
        #endregion

        private void log(string str)
        {
            if (_log == null) return;
            _log.wLog("[LongUtil page=" + _page + "]" + str);
        }

        public static long convToLong(string str, long def)
        {
            return KjString.convToLong(str, def);
        }

        //--//--//--//--//--//--//--////--//--//--//--//--//--//--//--//
        // put / add

        /// <summary>
        /// Adds the value with the next index, in the first free slot. Returns the index.
        /// </summary>
        public int put(long val)
        {
            if (_prev != null)
            {
                log("[!][put]  InstanceLink Error!!");
                return _null_index;
            }
            int ret = _put(val, _regSeqNumber);
            _regSeqNumber++;
            return ret;
        }
        public int put_wM(long val)
        {
            mLock();
            try { return put(val); }
            finally { mUnlock(); }
        }
        /// <summary>
        /// Adds the value with the given index, in the first free slot.
        /// </summary>
        public bool putNS_nM(int id, long val)
        {
            if (_prev != null) return false;
            _put(val, id);
            if (id >= _regSeqNumber) _regSeqNumber = id + 1;
            return true;
        }
        public bool putNS_wM(int id, long val)
        {
            mLock();
            try { return putNS_nM(id, val); }
            finally { mUnlock(); }
        }
        /// <summary>
        /// Adds the value with the given index after the last used slot, so the order of adding
        /// is kept.
        /// </summary>
        public bool addNS_nL(int id, long val)
        {
            if (_prev != null) return false;
            unlink_pages();
            _add(val, id);
            if (id >= _regSeqNumber) _regSeqNumber = id + 1;
            return true;
        }
        public bool addNS_wL(int id, long val)
        {
            mLock();
            try { return addNS_nL(id, val); }
            finally { mUnlock(); }
        }
        /// <summary>
        /// Stores KjTime.Now at the index, replacing a value already there.
        /// </summary>
        public bool putTimeNow_nM(int id)
        {
            long now = KjTime.Now;
            if (_replace(id, now)) return true;
            return putNS_nM(id, now);
        }
        public bool putTimeNow_wM(int id)
        {
            mLock();
            try { return putTimeNow_nM(id); }
            finally { mUnlock(); }
        }

        private int _put(long val, int index)
        {
            uint tflg = 1;
            for (int i = 0; i < _membNum; i++)
            {
                if ((_regFlag & tflg) == 0)
                {
                    return _put_inThisPage(i, index, val);
                }
                tflg <<= 1;
            }
            if (_next == null)
            {
                _next = new LongUtil(this, -1, _def_value);
            }
            return _next._put(val, index);
        }
        private int _put_inThisPage(int localIndex, int totalIndex, long val)
        {
            uint tflg = 1;
            tflg <<= localIndex;
            _regFlag |= tflg;
            _members[localIndex] = val;
            _numb[localIndex] = totalIndex;
            return totalIndex;
        }
        private int _add(long val, int index)
        {
            if (_next != null)
            {
                return _next._add(val, index);
            }
            uint tflg = 1;
            tflg <<= 31;
            if ((_regFlag & tflg) != 0)   // last slot is used: next page.
            {
                _next = new LongUtil(this, -1, _def_value);
                return _next._put_inThisPage(0, index, val);
            }
            int i = _membNum - 2;
            tflg = 1;
            tflg <<= i;
            for (; i >= 0; i--)
            {
                if ((_regFlag & tflg) != 0) break;
                tflg >>= 1;
            }
            i++;
            return _put_inThisPage(i, index, val);
        }

        /// <summary>
        /// Adds val to the value at the index. False when the index is not found.
        /// </summary>
        public bool addTo_nL(int numb, long val)
        {
            for (LongUtil p = this; p != null; p = p._next)
            {
                int i = p.localIndexOf(numb);
                if (i >= 0)
                {
                    p._members[i] += val;
                    return true;
                }
            }
            return false;
        }
        public bool addTo_wL(int numb, long val)
        {
            mLock();
            try { return addTo_nL(numb, val); }
            finally { mUnlock(); }
        }

        //--//--//--//--//--//--//--////--//--//--//--//--//--//--//--//
        // read

        private int localIndexOf(int numb)
        {
            uint tflg = 1;
            for (int i = 0; i < _membNum; i++)
            {
                if ((_regFlag & tflg) != 0 && _numb[i] == numb) return i;
                tflg <<= 1;
            }
            return -1;
        }

        public int count()
        {
            int ret = 0;
            for (LongUtil p = this; p != null; p = p._next)
            {
                uint tflg = 1;
                for (int i = 0; i < _membNum; i++)
                {
                    if ((p._regFlag & tflg) != 0) ret++;
                    tflg <<= 1;
                }
            }
            return ret;
        }

        /// <summary>
        /// It Returns false, when not found.
        /// </summary>
        public bool getValue(int numb, ref long lv)
        {
            for (LongUtil p = this; p != null; p = p._next)
            {
                int i = p.localIndexOf(numb);
                if (i >= 0)
                {
                    lv = p._members[i];
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// The value at the index, DefValue when not found.
        /// </summary>
        public long getLong(int numb)
        {
            long v = _def_value;
            getValue(numb, ref v);
            return v;
        }
        public long getLong_wL(int numb)
        {
            mLock();
            try { return getLong(numb); }
            finally { mUnlock(); }
        }
        /// <summary>
        /// Index of the first slot holding lv, NullIndex when none.
        /// </summary>
        public int getIndex(long lv)
        {
            for (LongUtil p = this; p != null; p = p._next)
            {
                uint tflg = 1;
                for (int i = 0; i < _membNum; i++)
                {
                    if ((p._regFlag & tflg) != 0 && p._members[i] == lv) return p._numb[i];
                    tflg <<= 1;
                }
            }
            return _null_index;
        }
        /// <summary>
        /// True when the index is registered with the default value.
        /// </summary>
        public bool isDefault(int index)
        {
            long v = _def_value;
            if (getValue(index, ref v) == false) return false;
            return v == _def_value;
        }
        /// <summary>
        /// True when the value at the index equals val.
        /// </summary>
        public bool isEquals(int numb, long val)
        {
            long v = _def_value;
            if (getValue(numb, ref v) == false) return false;
            return v == val;
        }

        /// <summary>
        /// Gives the first used slot's value and index (deleting it when deleteYes); false when
        /// empty.
        /// </summary>
        public bool getTop(ref long ref_val, bool deleteYes, ref int tIdx)
        {
            for (LongUtil p = this; p != null; p = p._next)
            {
                uint tflg = 1;
                for (int i = 0; i < _membNum; i++)
                {
                    if ((p._regFlag & tflg) != 0)
                    {
                        ref_val = p._members[i];
                        tIdx = p._numb[i];
                        if (deleteYes) p._regFlag &= ~tflg;
                        return true;
                    }
                    tflg <<= 1;
                }
            }
            return false;
        }

        //--//--//--//--//--//--//--////--//--//--//--//--//--//--//--//
        // delete / replace

        public bool delete(int numb, bool mutexYes)
        {
            if (mutexYes)
            {
                mLock();
                try { return delete_nL(numb); }
                finally { mUnlock(); }
            }
            return delete_nL(numb);
        }
        public bool delete_wL(int numb)
        {
            return delete(numb, true);
        }
        private bool delete_nL(int numb)
        {
            if (_prev == null) unlink_whitePages();
            for (LongUtil p = this; p != null; p = p._next)
            {
                int i = p.localIndexOf(numb);
                if (i >= 0)
                {
                    p._regFlag &= ~(1u << i);
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Deletes the index only when its value equals lv.
        /// </summary>
        public bool deleteIfEquals_wL(int numb, long lv, bool unlinkYes)
        {
            mLock();
            try
            {
                for (LongUtil p = this; p != null; p = p._next)
                {
                    int i = p.localIndexOf(numb);
                    if (i >= 0 && p._members[i] == lv)
                    {
                        p._regFlag &= ~(1u << i);
                        if (unlinkYes) unlink_whitePages();
                        return true;
                    }
                }
                return false;
            }
            finally { mUnlock(); }
        }
        /// <summary>
        /// Deletes the first slot holding lv and returns its index, NullIndex when none.
        /// </summary>
        public int deleteOneIfEquals(long lv, bool mutexYes)
        {
            if (mutexYes) mLock();
            try
            {
                int idx = getIndex(lv);
                if (idx != _null_index) delete_nL(idx);
                return idx;
            }
            finally { if (mutexYes) mUnlock(); }
        }

        private bool _replace(int numb, long val)
        {
            for (LongUtil p = this; p != null; p = p._next)
            {
                int i = p.localIndexOf(numb);
                if (i >= 0)
                {
                    p._members[i] = val;
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// True: replaced, false: index not found.
        /// </summary>
        public bool replace_nM(int numb, long val)
        {
            return _replace(numb, val);
        }
        public bool replace_wL(int numb, long val)
        {
            mLock();
            try { return _replace(numb, val); }
            finally { mUnlock(); }
        }
        public bool replaceTimeNow_nM(int numb)
        {
            return _replace(numb, KjTime.Now);
        }
        public bool replaceTimeNow_wM(int numb)
        {
            mLock();
            try { return _replace(numb, KjTime.Now); }
            finally { mUnlock(); }
        }

        /// <summary>
        /// Removes empty pages after each page.
        /// </summary>
        public void unlink_pages()
        {
            for (LongUtil p = this; p != null; p = p._next)
            {
                p.unlink_whitePages();
            }
        }
        private void unlink_whitePages()
        {
            while (_next != null && _next._regFlag == 0)
            {
                _next = _next._next;
                if (_next != null) _next._prev = this;
            }
        }

        //--//--//--//--//--//--//--////--//--//--//--//--//--//--//--//
        // collections (the result is a new first page keeping the indexes)

        private LongUtil collect(Predicate<long> match)
        {
            LongUtil ret = new LongUtil(null, _null_index + 1, _def_value);
            for (LongUtil p = this; p != null; p = p._next)
            {
                uint tflg = 1;
                for (int i = 0; i < _membNum; i++)
                {
                    if ((p._regFlag & tflg) != 0 && match(p._members[i]))
                    {
                        ret._add(p._members[i], p._numb[i]);
                    }
                    tflg <<= 1;
                }
            }
            return ret;
        }
        public LongUtil duplicate_nL()
        {
            return collect(v => true);
        }
        public LongUtil collect_byValue_wL(long val)
        {
            mLock();
            try { return collect(v => v == val); }
            finally { mUnlock(); }
        }
        /// <summary>
        /// The entries holding ticks at least sec seconds old (default values are skipped).
        /// </summary>
        public LongUtil collectTimeOver_wL(long sec)
        {
            long limit = KjTime.Now - KjTime.convSecToTicks(sec);
            mLock();
            try { return collect(v => v != _def_value && v <= limit); }
            finally { mUnlock(); }
        }

        //--//--//--//--//--//--//--////--
        public void dump(DbgLog log)
        {
            if (log == null)
                return;
            for (LongUtil p = this; p != null; p = p._next)
            {
                uint tflg = 1;
                for (int i = 0; i < _membNum; i++)
                {
                    if ((p._regFlag & tflg) != 0)
                        log.wLog("[LongUtil DUMP][idx=" + p._numb[i] + "] " + p._members[i]);
                    tflg <<= 1;
                }
            }
        }
    }

    /// <summary>
    /// The out form of LongUtil.getTop (callers use both ref and out).
    /// </summary>
    public static class LongUtilOut
    {
        public static bool getTop(this LongUtil lu, out long val, bool deleteYes, out int tIdx)
        {
            val = lu.DefValue;
            tIdx = lu.NullIndex;
            return lu.getTop(ref val, deleteYes, ref tIdx);
        }
    }
}
