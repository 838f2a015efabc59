using System;
using System.Threading;
using System.Runtime.InteropServices;
using TorveNix;

namespace TorveNix
{
    public class Uint32Util
    {
        //member variables
        int[] _numb;
        uint[] _members;   // Bit 0 ... Bit 31 , Each bit is used by _regFlag.
        uint _def_value;

        Uint32Util _next;
        Uint32Util _prev;


        uint _regFlag;
        static int _membNum = 32;
        int _page;
        int _regSeqNumber;

        DbgLog _log;

        //--//--//--//
        public int get_page() { return _page; }
        public DbgLog get_log() { return _log; }
        public void set_log(DbgLog log) { _log = log; }
        public Uint32Util get_next() { return _next; }
        private void set_prev(Uint32Util prev) { _prev = prev; }
        private void set_null_index(int nullIdx) { _null_index = nullIdx; }
        private int get_null_index() { return _null_index; }
        private void set_def_value(uint v) { _def_value = v; }
        private uint get_def_value() { return _def_value; }
        //--//--//--//

        Mutex _mut;


        int _null_index;

        /// <summary>
        /// A constructor of Uint32Util. 
        /// </summary>
        /// <param name="startIndex"> In this project, this parameter "startIndex" 
        /// is negative value intentionary.
        /// If you create Instance from OUTSIDE, set -1 value this parameter. </param>
        public Uint32Util(Uint32Util prev, int startIndex, uint def)
        {
            _members = new uint[_membNum];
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

                _mut = new Mutex();
            }
            else
            {
                _page = prev.get_page() + 1;
                _log = prev.get_log();
                // A following page never issues indexes itself, so its counter is only a
                // placeholder taken from the null index.
                _regSeqNumber = prev.get_null_index();
                _null_index = prev.get_null_index();
                _def_value = _prev.get_def_value();

                _mut = null;
            }

            for (int i = 0; i < _membNum; i++)
            {
                _members[i] = _def_value;
                _numb[i] = _null_index;
            }
        }

        //--//--//--//--//--//--//--//
        //--//--//--//--//--//--//--////--//--//--//--//--//--//--//--//
        //  Externals
        //--//--//--//--//--//--//--////--//--//--//--//--//--//--//--//

        #region -- External MUTEX_LOCK methods -- //

        public void mLock()
        {
            // _mut is null on every page except the first, so the locking methods may only be
            // called on the head page. Wait and release must come from the same thread, as
            // required by Mutex.
            _mut.WaitOne();
        }

        public void mUnlock()
        {
            _mut.ReleaseMutex();
        }

        #endregion

        //
        private void log(string str, int intv)
        {
            if (_log == null) return;
            _log.wLog("[Uint32Util page=" + _page + "]" + str + " " + intv);
        }
        private void log(string str)
        {
            if (_log == null) return;
            _log.wLog("[Uint32Util page=" + _page + "]" + str);
        }
        private void eLog(string str, Exception ex)
        {
            if (_log == null) return;
            _log.wLog("[!][Uint32Util page=" + _page + "]" + str);
            if (ex != null) _log.wLog(" Exception Inf:" + ex.ToString());
        }
        //--//--//--//--//--//--//--//

        //-----------------
        // Compare values.

        /// <summary>
        /// when same uint value doesnot exist 
        /// it returns true.
        /// </summary>
        public bool notExists(uint val)
        {
            int idx = getIndex(val, _null_index, false, _def_value);
            if (idx == _null_index)
                return true;
            else
                return false;
        }


        /// <summary>
        /// when same uint value exists 
        /// it returns true.
        /// </summary>
        public bool isExists(uint val)
        {
            int idx = getIndex(val, _null_index, false, _def_value);
            if (idx == _null_index)
                return false;
            else
                return true;
        }

        /// <summary>
        /// It call when "123.123.123.123". //
        /// It returns false when defaultIndex.
        /// </summary>
        public bool isExists(string dotString, out int tIdx)
        {
            string str = dotString;
            string[] strs = str.Split(new Char[] { '.' }); //.StartIndex
            if (strs == null || strs.Length != 4)
            {
                tIdx = _null_index;
                return false;   // not exist
            }
            uint b1 = Convert.ToUInt32(strs[0], 10);
            b1 <<= 24;

            uint b2 = Convert.ToUInt32(strs[1], 10);
            b2 <<= 16;

            uint b3 = Convert.ToUInt32(strs[2], 10);
            b3 <<= 8;

            uint b4 = Convert.ToUInt32(strs[3], 10);

            uint v = b1 | b2 | b3 | b4;
            tIdx = getIndex(v, _null_index, false, _def_value);
            if (tIdx == _null_index)
                return false;
            else
                return true;
        }

        /// <summary>
        /// It call when "123.123.123.123".
        /// It returns false when defaultIndex.
        /// </summary>
        public bool put(string dotString, out int tIdx)
        {
            string str = dotString;
            string[] strs = str.Split(new Char[] { '.' }); //.StartIndex
            if (strs == null || strs.Length != 4)
            {
                tIdx = _null_index;
                return false;
            }
            uint b1 = Convert.ToUInt32(strs[0], 10);
            b1 <<= 24;

            uint b2 = Convert.ToUInt32(strs[1], 10);
            b2 <<= 16;

            uint b3 = Convert.ToUInt32(strs[2], 10);
            b3 <<= 8;

            uint b4 = Convert.ToUInt32(strs[3], 10);

            uint v = b1 | b2 | b3 | b4;
            tIdx = put(v);
            return true;
        }


        //--//--//--//--//--//--//--////--//--//--//--//--//--//--//--//
        //-------------------------
        /// <summary>
        /// It adds the default value To This object. Index Number is specified.
        /// if you call this, you should care following;
        ///     -- the specified index number is not exist.
        /// </summary>
        public bool putDefault(int idx, bool mutexYes)
        {
            return putNS(idx, _def_value, mutexYes);
        }
        public bool putNS_wM(int id, uint val)
        {
            mLock();
            _put(val, id);
            mUnlock();
            return true;
        }
        //
        public bool putNS(int id, uint val, bool mutexYes)
        {
            if (_prev != null)  // if this is not First instance. 
            {
                log("[!][putNS]  InstanceLink Error!!");
                return false;
            }
            if (mutexYes == true)
            {
                mLock();
                _put(val, id);
                mUnlock();
            }
            else
            {
                _put(val, id);
            }
            return true;
        }

        //--//--//--//--//--//--//--////--//--//--//--//--//--//--//--//
        public int put_wM(uint val)
        {
            mLock();
            int ret = put(val);
            mUnlock();
            return ret;
        }


        /// <summary>
        /// It adds An Word To This object without Mutex.
        /// </summary>
        public int put(uint val)
        {
            if (_prev != null)  // if this is not First instance. 
            {
                eLog("[put]  InstanceLink Error!!", null);
                return _null_index;
            }

            // _regSeqNumber only ever grows here, so freed indexes are not handed out again until
            // count(int) renumbers the entries.
            int ret = _put(val, _regSeqNumber);
            _regSeqNumber++;        // its the reason why below private._put doesnt have _next++;

            return ret;
        }

        /// <summary>
        /// Fills the lowest clear bit on the first page that has one, so slots freed by delete are
        /// reused before any new page is created. New indexes therefore do not always sit in
        /// ascending slot order.
        /// </summary>
        private int _put(uint val, int index)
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
            // 
            if (_next == null)  // We should create new instance.
            {
                // A new page takes _null_index and the default value from this page, and it gets
                // no mutex of its own. Only the first page can be locked.
                _next = new Uint32Util(this, -1, _def_value);
            }

            return _next._put(val, index);
        }
        private int _put_inThisPage(int localIndex, int totalIndex, uint val)
        {
            // save.
            uint tflg = 1;
            tflg <<= localIndex;

            _regFlag |= tflg;           // Bit ON.
            _members[localIndex] = val;

            _numb[localIndex] = totalIndex;

            log("[_put_inThisPage][pIndex=" + localIndex + "][tIndex=" + _numb[localIndex] + "]"
                + "  value=" + val);

            return _numb[localIndex];
        }
        private uint get_regFlag() { return _regFlag; }



        //--//--//--//--//--//--//--////--//--//--//--//--//--//--//--//
        /// <summary>
        /// It adds An Word To This object without Mutex. Always At Last position. 
        /// </summary>
        public int add(uint val)
        {
            if (_prev != null)  // If This instance is not 1st, Return.
            {
                log("[!][add]  InstanceLink Error!!");
                return _null_index;
            }

            // Empty pages are removed first, so that the last page found by _add holds real
            // entries and the value is not placed after a run of empty pages.
            unlink_pages();   // For Holes.

            // Add.
            int ret = _add(val, _regSeqNumber);
            _regSeqNumber++;        // its the reason why below private._put doesnt have _next++;

            return ret;
        }

        /// <summary>
        /// Always writes on the last page, in the slot after the highest used one, and leaves lower
        /// holes on that page empty. For example, with bits 0 to 4 set and bit 2 cleared, the value
        /// goes to slot 5.
        /// </summary>
        public int _add(uint val, int index)
        {
            int totalIndex = -1;
            if (_next != null)  // This is not Last Page.
            {
                totalIndex = _next._add(val, index);
                return totalIndex;
            }

            // This is Last Page.
            uint tflg = 1;
            // Bit 31 set means the last slot of the page is taken, so nothing can follow it and a
            // new page is started.
            tflg <<= 31;
            if ((_regFlag & tflg) != 0)  // there is no appendable position at this page. 
            {
                // create next page...
                _next = new Uint32Util(this, -1, _def_value);
                totalIndex = _next._put_inThisPage(0, index, val);
                return totalIndex;
            }
            if (_regFlag == 0)   // empty
            {
                totalIndex = _put_inThisPage(0, index, val);
                return totalIndex;
            }
            //--//--//--//--
            int i;
            // append just one after last registered item.
            i = _membNum - 2;
            tflg = 1;
            tflg <<= i;

            for (; i >= 0; i--)
            {
                if ((_regFlag & tflg) != 0) break;
                tflg >>= 1;
            }
            i++;
            totalIndex = _put_inThisPage(i, index, val);

            log("[add] appended. localIndex=", i);

            return totalIndex;
        }


        /// <summary>
        /// This method re-counts It's num-member.
        /// e.g., putted with num-member = 10,20,60,30. 
        /// when you call "count(0), all num-member value is changed as;
        ///  From:          To:
        ///  10             0
        ///  20             1
        ///  60             2
        ///  30             3
        /// </summary>
        public int count(int numb)
        {
            if (_prev == null)  // For First instance. 
                set_nullIndex_ALL(numb - 1);

            int i, ret, retrec;
            uint tflg = 1;
            ret = 0;
            retrec = 0;

            for (i = 0; i < _membNum; i++)
            {
                if ((_regFlag & tflg) != 0)
                {
                    ret++;
                    _numb[i] = numb;  //set number.
                    numb++;          // init
                }
                else
                {
                    _numb[i] = -1;  // set NULL value
                }
                tflg <<= 1;
            }
            log("[count] counted=", ret);
            if (_next != null)
            {
                retrec = _next.count(numb);
            }
            if (_prev == null)
            {
                // numb has already been advanced past this page's entries, so only the following
                // pages' entries are added to it.
                _regSeqNumber = retrec + numb;
            }
            return retrec + ret;
        }
        public int Length() { return count(); }    // nice name for displaing & c#
        /// <summary>
        /// This method re-counts It's num-member. 
        /// </summary>
        public int count()
        {
            int i, ret, ret_r;
            uint tflg = 1;
            ret = 0;
            ret_r = 0;

            for (i = 0; i < _membNum; i++)
            {
                if ((_regFlag & tflg) != 0)
                {
                    ret++;
                }
                tflg <<= 1;
            }
            log("[count] counted=", ret);
            if (_next != null)
            {
                ret_r = _next.count();
            }
            return ret_r + ret;
        }


        //--//--//--//--//--//--//--////--//--//--//--//--//--//--//--//
        public uint getUint_wM(int numb)
        {
            mLock();
            uint ret = getUint(numb);
            mUnlock();
            return ret;
        }

        /// <summary>
        /// It Returns true when the value at the index equals "val". 
        /// </summary>
        public bool isEquals(int numb, uint val)
        {
            uint v = _def_value;
            if (getValue(numb, ref v) == false)
            {
                return false;
            }
            if (v == val)
                return true;
            else
                return false;
        }

        /// <summary>
        /// It Returns true when the index is registered. 
        /// </summary>
        public bool isExist_index(int numb)
        {
            uint v = _def_value;
            if (getValue(numb, ref v) == true)
            {
                return true;
            }
            return false;
        }

        public bool isDefault_index(int index)
        {
            uint val = _def_value;
            if (getValue(index, ref val) == false)
            {
                return false;
            }
            if (val == _def_value)
                return true;
            else
                return false;
        }
        public bool isDefault_value(uint uintValue)
        {
            if (uintValue == _def_value)
                return true;
            else
                return false;
        }
        public bool isValid(int numb)
        {
            uint v = getUint(numb);
            if (v == _def_value)
                return false;
            return true;
        }

        public uint getUint(int numb)
        {
            int i;
            uint tflg = 1;
            uint retval = _def_value; //  use to keep
            // but return default val as error.

            for (i = 0; i < _membNum; i++)
            {
                // must be located in this instance
                if ((_regFlag & tflg) != 0 && _numb[i] == numb)
                {
                    log("[get] Got it. numb=", numb);
                    return _members[i];
                }
                tflg <<= 1;
            }
            log("[getUint] Not in THIS page. ");
            retval = _def_value;  // default value on not found.

            if (_next != null)
                retval = _next.getUint(numb);

            return retval;
        }


        //--//--//--//--//--//--//--////--//--//--//--//--//--//--//--//


        /// <summary>
        /// It Returns false, when not found. 
        /// </summary>
        public bool getValue(int numb, ref uint lv)
        {
            int i;
            uint tflg = 1;


            for (i = 0; i < _membNum; i++)
            {
                // must be located in this instance
                if ((_regFlag & tflg) != 0 && _numb[i] == numb)
                {
                    log("[getValue] Got it. tIdx=", numb);
                    lv = _members[i];
                    return true;
                }
                tflg <<= 1;
            }
            log("[getValue] Not in THIS page. ");

            if (_next != null)
                if (_next.getValue(numb, ref lv) == true) // visitor.
                    return true;
            return false;
        }


        //--//--//--//--//--//--//--////--//--//--//--//--//--//--//--//
        /// <summary>
        /// It search "uint" th1eval, and returns totalIndex.
        ///   /--@---------\
        ///  /    \         v
        /// (i1,0)(i2,1)(i1,2)(i1,3)(i1,4)
        /// 
        /// e.g.
        /// getIndex(i2) returns 1.
        /// getIndex(i1) returns 0.
        /// getIndex(x)  returns -1(Null).
        /// </summary>
        /// <param name="lv"> Value that should be returned. </param>
        /// <param name="defIdx">When Not Found:returns Default</param>
        /// <param name="replYes">when Found:Replaced</param>
        /// <param name="replValue">when Found:Value Replacing</param>
        public int getIndex(uint lv, int defIdx, bool replYes, uint replValue)
        {
            int i;
            uint tflg = 1;

            for (i = 0; i < _membNum; i++)
            {
                // must be located in this instance
                if ((_regFlag & tflg) != 0 && _members[i] == lv)
                {
                    log("[getIndex] Got it. tIdx=", _numb[i]);
                    if (replYes == true)
                    {
                        _members[i] = replValue;
                    }
                    return _numb[i];
                }
                tflg <<= 1;
            }
            log("[getIndex] Not in THIS page. ");

            if (_next != null)
            {
                return _next.getIndex(lv, defIdx, replYes, replValue);
            }
            return defIdx;
        }
        //--//--//--//--//--//--//--////--//--//--//--//--//--//--//--//


        /// <summary>
        /// It adds An Word To This object withMutex.
        /// </summary>
        public bool addTo_wM(int numb, uint val)
        {
            mLock();
            bool ret = addTo(numb, val);
            mUnlock();
            return ret;
        }

        /// <summary>
        /// Appends Value to;
        ///     void _add(uint)  /   void addTo(numb, val)
        /// and these two are a bit different:
        ///     _add(uint) is a method that;
        ///         a: append just after the registered item. (ascending order.)
        ///         b: search serial that is not registered.
        /// </summary>
        public bool addTo(int numb, uint val)
        {
            int i;
            uint tflg = 1;

            for (i = 0; i < _membNum; i++)
            {
                // must be located in this instance
                if ((_regFlag & tflg) != 0 && _numb[i] == numb)
                {
                    log("[addTo] added to _numb[], value=", numb);
                    // This is unchecked uint addition, so the sum wraps past uint.MaxValue.
                    _members[i] += val;
                    return true;
                }
                tflg <<= 1;
            }

            log("[addTo] Not in THIS page.");
            bool ret = false;
            if (_next != null)
            {
                ret = _next.addTo(numb, val);
                return ret;
            }
            log("[!][addTo] No appedable contents.");
            return false;
        }

        //--//--//--//--//--//--//--////--//--//--//--//--//--//--//--//
        /// <summary>
        /// It get Top value of this builtin array.
        /// This method can Delete a unit.
        /// 1. Get top value, assign to a argument.
        /// 2. Modify region-flag.
        /// </summary>
        /// <returns> value of "idx id" returned. </returns>
        public int getTop(ref uint ref_val, bool deleteYes, int def_tIdx)
        {

            int i;
            uint tflg = 1;

            for (i = 0; i < _membNum; i++)
            {
                // must be located in this instance
                if ((_regFlag & tflg) != 0)
                {
                    log("[getTop] Got it. totalIndex=", _numb[i]);
                    ref_val = _members[i];

                    if (deleteYes == true)  // yes:delete unit  no:not delete
                    {
                        uint unflg = ~tflg;
                        _regFlag &= unflg;
                    }
                    return _numb[i];
                }
                tflg <<= 1;
            }
            log("[getTop] Not in THIS page. ");

            if (_next != null)
                return _next.getTop(ref ref_val, deleteYes, def_tIdx);

            return def_tIdx;
        }


        //--//--//--//--//--//--//--////--//--//--//--//--//--//--//--//

        /// <summary>
        /// It unlinks 
        /// -- next   non_regFlag pages.
        /// </summary>
        public void unlink_pages()
        {
            while (unlink_nextpage() == true) ;

            if (_next != null)
                _next.unlink_pages();
        }

        /// <summary>
        /// It unlinks 
        /// -- next   non_regFlag pages.
        /// </summary>
        public void unlink_whitePages()
        {
            log("[unlink_whitePages] starts.");
            while (unlink_nextpage() == true) ;
        }


        /// <summary>
        /// Removes at most one empty page directly after this one per call and reports whether it
        /// did. The caller loops until it returns false.
        /// </summary>
        public bool unlink_nextpage()
        {
            while (_next != null)
            {
                Uint32Util next_next = _next.get_next();
                uint v = _next.get_regFlag();
                if (v != 0)
                {
                    break;
                }
                //
                // unlink.
                if (next_next == null)
                {
                    _next = null;
                }
                else
                {
                    _next = next_next;
                    _next.set_prev(this);
                }
                log("[unlink_nextpage] One page is deleted.");
                return true;
            }
            return false;
        }
        private int get_regCount()
        {
            int i;
            int retc = 0;
            uint tflg;

            if (_regFlag == 0)
                return 0;

            tflg = 1;
            for (i = 0; i < _membNum; i++)
            {
                if ((_regFlag & tflg) != 0)
                {
                    retc++;
                }
                tflg <<= 1;
            }
            log("[get_regCount] count=", retc);
            return retc;
        }

        //--//--//--//--//--//--//--////--//--//--//--//--//--//--//--//
        public bool delete_wM(int numb)
        {
            bool ret = false;
            mLock();
            ret = delete(numb);
            mUnlock();
            return ret;
        }

        /// <summary>
        /// True = exist    false = not exist.
        /// </summary>
        public bool delete(int numb)
        {
            uint tflg;
            uint unflg;
            int i;
            bool ret = false;

            // Empty pages are dropped before searching, so a chain emptied by earlier deletes does
            // not keep pages linked.
            if (_prev == null)  // For First Instance.
                unlink_whitePages();


            tflg = 1;
            for (i = 0; i < _membNum; i++)
            {
                // must be located in this instance
                if ((_regFlag & tflg) != 0 && _numb[i] == numb)
                {
                    log("[delete] Detected. numb=", numb);

                    unflg = ~tflg;
                    _regFlag &= unflg;

                    return true;
                }
                tflg <<= 1;
            }
            log("[delete] Not in THIS page. ");
            ret = false;

            if (_next != null)
                ret = _next.delete(numb);

            return ret;
        }


        //--//--//--//--//--//--//--////--//--//--//--//--//--//--//--//
        public void deleteAllIfEqual(uint val)
        {
            uint tflg = 1;
            uint unflg;

            for (int i = 0; i < _membNum; i++)
            {
                // must be located in this instance
                if ((_regFlag & tflg) != 0)
                {
                    if (_members[i] == val)
                    {
                        unflg = ~tflg;
                        _regFlag &= unflg;
                    }
                }
                tflg <<= 1;
            }

            if (_next != null)
                _next.deleteAllIfEqual(val);
        }


        //--//--//--//--//--//--//--////--//--//--//--//--//--//--//--//
        /// <summary>
        /// It append "val" value to the Last value.
        /// Therefore, getTop() method gets top value.
        /// </summary>
        public int add_atLast(uint val)
        {
            int idx = getIndex_LastPosition();
            if (isInvalidIndex(idx) == true)
            {
                return put(val); // append
            }
            bool succeeded = addTo(idx, val);  // counter up
            if (succeeded == false)
            {
                log("[?][add_atLast] cannot append!");
                return put(val); // append
            }
            //
            return idx;  // _next null
        }
        /// <summary>
        /// It returns totalIndex.
        /// </summary>
        public int getIndex_LastPosition()
        {
            int i, numb;
            if (_next != null)
            {
                numb = _next.getIndex_LastPosition();
                if (numb != _null_index)
                    return numb;
            }

            // THIS PAGE
            log("[_get_numb_Last] searching this page...");
            uint tflg = 1;

            int lastUsed = _null_index;

            for (i = 0; i < _membNum; i++)
            {
                if ((_regFlag & tflg) != 0)
                {
                    lastUsed = _numb[i];
                }
                tflg <<= 1;
            }
            return lastUsed;
        }

        /// <summary>
        /// if valud is _null_index, return true.
        /// </summary>
        public bool isInvalidIndex(int tIdx)
        {
            if (tIdx == _null_index)
                return true;

            return false;
        }


        public int totalSize()
        {
            int i;
            int retsize = 0;
            int retrec = 0;
            uint tflg = 1;

            for (i = 0; i < _membNum; i++)
            {
                if ((_regFlag & tflg) != 0)
                {
                    // Counts the size of one uint for each registered slot, so the result is 4
                    // bytes times the number of entries, not the memory the pages use.
                    retsize += Marshal.SizeOf(typeof(uint));
                }
                tflg <<= 1;
            }
            log("[totalSize] real size counted, in this Page total is:", retsize);

            if (_next != null)
            {
                retrec = _next.totalSize();
            }
            return retrec + retsize;
        }


        //--//--//--//--//--//--//--////--//--//--//--//--//--//--//--//

        /// <summary>
        /// It Returns true:replaced    false:not replaced
        /// </summary>
        public bool replaceToDefault(int idx, bool mutexYes)
        {
            return replace(idx, _def_value, mutexYes);
        }
        /// <summary>
        /// It Returns true:replaced	false:not replaced
        /// </summary>
        public bool replace(int numb, uint val, bool mutexYes)
        {
            if (_prev != null)  // if this is not First instance. 
            {
                log("[!][replace]  call error!");
                return false;
            } if (mutexYes == true)
            {
                mLock();
                bool mret = _replace(numb, val);
                mUnlock();
                return mret;
            }
            else
            {
                return _replace(numb, val);
            }
        }
        public bool _replace(int numb, uint val)
        {
            int i;
            uint tflg = 1;


            for (i = 0; i < _membNum; i++)
            {
                // must be located in this instance
                if ((_regFlag & tflg) != 0 && _numb[i] == numb)
                {
                    log("[replace] Detected. numb=", numb);
                    _members[i] = val;
                    return true;
                }
                tflg <<= 1;
            }
            log("[_replace] Not in THIS page. ");
            bool retv = false;

            if (_next != null)
                retv = _next._replace(numb, val);
            return retv;
        }
        /// <summary>
        /// Walks every page and copies only slots whose bit is set in _regFlag. Bit 0x01 of
        /// copy_mode keeps each entry's index through putNS, otherwise put gives it a fresh one.
        /// Bit 0x04 skips entries equal to the default value.
        /// </summary>
        public void _copyInto(ref Uint32Util su_dest, int copy_mode)
        {
            int i;
            uint tflg = 1;

            for (i = 0; i < _membNum; i++)
            {
                // must be located in this instance
                if ((_regFlag & tflg) != 0)
                {
                    if ((copy_mode & 0x01) == 1)  // with Numb.
                    {
                        if ((_members[i] == _def_value) &&     // not add default value
                            ((copy_mode & 0x04) == 0x04))     // with NON_DEF_VALUE
                        {
                            // do nothing
                        }
                        else
                        {
                            // putNS refuses any destination that is not a first page, so su_dest
                            // must be the head of its chain.
                            su_dest.putNS(_numb[i], _members[i], false);    // maintain order
                        }
                    }
                    else
                    {
                        if ((_members[i] == _def_value) &&     // not add default value
                            ((copy_mode & 0x04) == 0x04))     // With NON_DEF_VALUE
                        {
                            // do nothing
                        }
                        else
                        {
                            // put takes its index from the destination's _regSeqNumber, so copied
                            // values are numbered on from wherever the destination's counter
                            // stands.
                            su_dest.put(_members[i]);
                        }
                    }
                }
                tflg <<= 1;
            }
            if (_next != null)
                _next._copyInto(ref su_dest, copy_mode);
            else
            {
                log("[_copyInto] Reached to Last page. ");
            }
        }



        //--//--//--//--//--//--//--////--//--//--//--//--//--//--//--//




        /// <summary>
        /// It Returns "Uint32Util" object include values with "with Mutex".
        /// ...See "collect_members".
        /// </summary>
        public Uint32Util collect_byValue_withMutex(uint val)
        {
            // The result is a separate first page that starts its indexes at 0. putNS stores the
            // matching entries there with their source indexes.
            Uint32Util ret = new Uint32Util(null, 0, get_def_value());

            mLock();
            collect_members(ref ret, val, false);
            mUnlock();

            return ret;
        }

        public void collect_members(ref Uint32Util su_dest, uint val, bool collectByIndexYes)
        {
            int i;
            uint tflg = 1;

            for (i = 0; i < _membNum; i++)
            {
                // must be located in this instance
                if ((_regFlag & tflg) != 0)
                {
                    if (collectByIndexYes == true)
                    {
                        // In index mode, val is cast to int, so an index above int.MaxValue in
                        // uint form becomes a negative index.
                        if (_numb[i] == (int)val)   // in this case, 'val' is used for idx value.
                        {
                            su_dest.putNS(_numb[i], _members[i], false);
                        }
                    }
                    else
                    {
                        if (_members[i] == val)
                        {
                            su_dest.putNS(_numb[i], _members[i], false);
                        }
                    }
                }
                tflg <<= 1;
            }

            if (_next != null)
                _next.collect_members(ref su_dest, val, collectByIndexYes);
            else
                log("[collect_members] Reached to Last page.");
        }


        public Uint32Util duplicate_nM()
        {
            Uint32Util dupobj = new Uint32Util(null, 0, _def_value);

            copyInto(ref dupobj, false);
            dupobj._regSeqNumber = _regSeqNumber;
            return dupobj;
        }

        public Uint32Util duplicate_wM()
        {
            Uint32Util dupobj = new Uint32Util(null, 0, _def_value);

            copyInto(ref dupobj, true);
            dupobj._regSeqNumber = _regSeqNumber;
            return dupobj;
        }

        public void copyInto(ref Uint32Util su_dest, bool withMutexYes)
        {
            if (withMutexYes == true)
                mLock();

            _copyInto(ref su_dest, 1); //copy_mode 0:no num 1:with num.

            if (withMutexYes == true)
                mUnlock();
        }
        public void appendInto(ref Uint32Util su_dest, bool withMutexYes)
        {
            if (withMutexYes == true)
                mLock();

            _copyInto(ref su_dest, 0);  //copy_mode 0:no num 1:with num.

            if (withMutexYes == true)
                mUnlock();
        }

        public void append_NDM_Into(ref Uint32Util su_dest, bool withMutexYes)
        {
            if (withMutexYes == true)
                mLock();

            _copyInto(ref su_dest, 4);  //copy_mode 0:no num 1:with num. 4:Not Def_Val

            if (withMutexYes == true)
                mUnlock();
        }

        public void set_nullIndex_ALL(int nullIdx)
        {
            _null_index = nullIdx;

            if (_next != null)
                _next.set_nullIndex_ALL(nullIdx);
        }


        //--//--//--//--//--//--//--////--
        public void dump(DbgLog log)
        {
            if (log == null)
                return;

            // duplicate as nM.
            Uint32Util du = duplicate_nM();

            // It works on a copy, because getTop with delete empties that copy one entry at a
            // time. The end marker is this list's null index, which matches no real index.
            while (true)
            {
                uint v = get_def_value();
                int i = du.getTop(ref v, true, _null_index);
                if (i == _null_index)    // Finished, when it returns the null index.
                    return;
                log.wLog("[Uint32Util DUMP][idx=" + i + "] " + v);
            }
        }

        //--//--//--//--//--//.--//--//--//--//--//--//--//--////--//--//--//--//--//--//--//--//--//--////--//--//--//--//--//--//--//--//--//--////--
        /// <summary>
        /// It deletes the "_members" value if the "_numb" meets the same as "idx".
        /// </summary>
        /// <param name="idx"> It must be "_numb" value. </param>
        /// <param name="lv"> It must match "_member" value. </param>
        public bool deleteAllIfEqualsEquals_wM(int idx, uint lv)
        {
            mLock();
            bool ret = deleteAllIfEqualsEquals(idx, lv);
            mUnlock();
            return ret;
        }

        /// <summary>
        /// It deletes the "_members" value if the "_numb" meets the same as "idx".
        /// </summary>
        /// <param name="idx"> It must be "_numb" value. </param>
        /// <param name="lv"> It must match "_member" value. </param>

        public bool deleteAllIfEqualsEquals(int idx, uint lv)
        {
            uint tflg;
            uint unflg;
            int i;
            bool ret = false;

            if (_prev == null)  // For First Instance.
                unlink_whitePages();


            tflg = 1;
            for (i = 0; i < _membNum; i++)
            {
                // must be located in this instance
                if ((_regFlag & tflg) != 0 && _numb[i] == idx  // totalIndex
                    && _members[i] == lv    // uint value
                    )
                {
                    log("[deleteAllIfEqualsEquals] Detected. numb=", idx);

                    unflg = ~tflg;
                    _regFlag &= unflg;

                    return true;
                }
                tflg <<= 1;
            }
            log("[deleteAllIfEqualsEquals] Not in THIS page.");
            ret = false;

            if (_next != null)
                ret = _next.deleteAllIfEqualsEquals(idx, lv);

            return ret;
        }


        public void writeToFile(KjLog kjw, string apd, ref int ttlSize)
        {
            int i, s;
            uint tflg = 1;

            for (i = 0; i < _membNum; i++)
            {
                // must be located in this instance
                if ((_regFlag & tflg) != 0)
                {
                    string dots = toDotString(_members[i]);
                    s = kjw.writeText_one(dots + apd);

                    // Only positive write results are added to the running total, so failed writes
                    // do not lower ttlSize.
                    if (s > 0) ttlSize += s;
                }
                tflg <<= 1;
            }

            if (_next != null)
                _next.writeToFile(kjw, apd, ref ttlSize);
        }
        public static string toDotString(uint uiv)
        {
            uint c = uiv & 0xFF000000;   c >>= 24;
            uint b = uiv & 0x00FF0000;   b >>= 16;
            uint a = uiv & 0x0000FF00;   a >>= 8;
            uint d = uiv & 0x000000FF;

            string sa = Convert.ToString(a);
            string sb = Convert.ToString(b);
            string sc = Convert.ToString(c);
            string sd = Convert.ToString(d);

            return sc + "." + sb + "." + sa + "." + sd;
        }
    }
}
