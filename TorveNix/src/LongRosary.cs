/*
 * Growable array of longs that fills unused slots with a default value and tracks the highest
 * written index. setV stores in place or reallocates. Length counts up to the highest written
 * index. check reports whether any slot in that range still holds the default. setV and check do
 * not take the Mutex behind mLock and mUnlock, so callers must hold it around them.
 */
using System;

namespace TorveNix {
    public class LongRosary {
        long[] _array;
        int _maxPos;
        int _length;
        /// <summary>
        /// Filler for new and grown slots, and the value setV returns after growing. check treats
        /// it as unset, so storing it makes the data look incomplete.
        /// </summary>
        int _def_value;
        TorveNix.DbgLog _log;
        bool _logF;

        //非同期スレッド間でのデータ保護
        System.Threading.Mutex _mtx;

        public LongRosary(int baseLength, int def_value) {
            this._log = null;
            this._logF = false;

            this._length = baseLength;
            this._def_value = def_value;
            this._array = new long[baseLength];
            for (int i = 0; i < baseLength; i++) {
                this._array[i] = def_value;
            }
            this._maxPos = -1;
            // A Mutex belongs to the thread that waited on it, so mUnlock must run on the same
            // thread that called mLock.
            this._mtx = new System.Threading.Mutex();
        } //constructor


        public void set_log(DbgLog s) {
            this._log = s;
            this._logF = true;

            this.log("[LongRosary][LOGGING START] _length=\"" + this._length + "\" ");
        }
        void log(string str) {
            if (_log == null) { return; }
            _log.wLog("[LongRosary]" + str);
        }
        void log(string str, int intv) {
            if (_log == null) { return; }
            _log.wLog("[LongRosary] " + str + " " + intv);
        }
        void eLog(string str, Exception ex) {
            if (_log == null) { return; }
            _log.wLog("[!][LongRosary] " + str);
            if (ex != null) {
                _log.wLog(" Exception Inf:" + ex.ToString());
            }
        }

        public void mLock() {
            this._mtx.WaitOne();
        }
        public void mUnlock() {
            this._mtx.ReleaseMutex();
        }

        /// <summary>
        /// longデータを格納する
        /// </summary>
        /// <param name="value">longデータ</param>
        /// <returns>以前の値</returns>
        public long setV(int index, long value) {
            if (index < _length) {
                long oldValue = _array[index];
                _array[index] = value;
                if (index > _maxPos) {
                    _maxPos = index;
                }
                if (this._logF) {
                    log("[setV] index=" + index + " value=" + value + " _maxPos=" + _maxPos + " oldValue=" + oldValue);
                }
                return oldValue;
            }
            //配列をのばす
            int new_length = index + 1;
            new_length <<= 1;
            if (this._logF) {
                log("[setV] index=" + index + " _length=" + this._length + " ; Extends area.  new_length=", new_length);
            }
            //新しい配列
            long[] new_array = new long[new_length];
            int i = 0;
            for (; i < _length; i++) {
                new_array[i] = _array[i];
            }
            for (i = _length; i < new_length; i++) {
                new_array[i] = _def_value;
            }
            new_array[index] = value;
            _array = new_array;
            _maxPos = index;
            _length = new_length;
            return _def_value;
        } //setV()

        public int Length {
            get {
                return _maxPos + 1;
            }
        } //Length

        /// <summary>
        /// Returns Length when no slot from 0 to Length-1 holds the default, or -1 at the first
        /// slot that does. After writing only index 3, the result is -1 because slot 0 still holds
        /// the default.
        /// </summary>
        public int check() {
            int i;
            int len = this.Length;
            log("[check] total data=", len);
            for (i = 0; i < len; i++) {
                if (_array[i] == this._def_value) {
                    log("[check] default value detected at index=", i);
                    return -1;
                }
            }
            return len;
        } //check()
    } //public class LongRosary
} //namespace TorveNix
