/*
 * Keeps pairs of a number and a string in a LongUtil and a StringUtil that share one index, and
 * loads and saves them as text lines of number, separator, string. Adding stores the number first
 * and uses the index it returns for the string. Lookups go from one list to the other through that
 * index. Methods ending in _wM hold the SyncRoot lock for their whole body; those ending in _nM
 * take no lock and leave that to the caller. With auto-save, Close or the finalizer writes every
 * pair back to the file it was loaded from.
 */
using System;

namespace TorveNix {
    public class LSutil {
        ///////////////////////////////////
        public const string DefaultSeparator = ",::;";
        ///////////////////////////////////
        LongUtil _lu0;
        StringUtil _su0;
        /// <summary>
        /// File name that Close writes back to. null means no write-back, which is also the state
        /// after Close has run once.
        /// </summary>
        string _autoSave;
        string _autoSaveDivkey;
        /// <summary>
        /// Cleared by the file constructor when the file could not be read; read through get_rslt.
        /// </summary>
        bool _rslt = true;
        object _syncRoot;

        public LongUtil L { get { return _lu0; } }
        public StringUtil S { get { return _su0; } }

        public LSutil() {
            _lu0 = new LongUtil(null, 0, -1);
            _su0 = new StringUtil(null, 0);
            _autoSave = null;
            _autoSaveDivkey = null;
        }
        public LSutil(LongUtil lu, StringUtil su) {
            _lu0 = lu;
            _su0 = su;
            _autoSave = null;
            _autoSaveDivkey = null;
        }

        /// <summary>
        /// The finalizer saves without taking the lock and writes null strings as empty text.
        /// </summary>
        ~LSutil() {
            this.Close(false, false);
        }

        /// <summary>
        /// withLOCK wraps the save in SyncRoot. notWriIfNull leaves out pairs whose string is null
        /// instead of writing empty text. Clearing _autoSave afterwards makes later calls,
        /// including the finalizer's, return at once.
        /// </summary>
        public void Close(bool withLOCK, bool notWriIfNull) {
            if (_autoSave == null) {
                return;
            }
            if (withLOCK) {
                lock (SyncRoot) {
                    this.saveToFile_nM(_autoSave, _autoSaveDivkey, notWriIfNull);
                }
            } else {
                this.saveToFile_nM(_autoSave, _autoSaveDivkey, notWriIfNull);
            }
            _autoSave = null;
            _autoSaveDivkey = null;
        }

        public LSutil(string fname, bool autoSaveYes, string separator, bool delSourceYes) {
            _lu0 = new LongUtil(null, 0, -1);
            _su0 = new StringUtil(null, 0);

            // Loading and auto-save both use the name after KjLog.convert_Keywords has changed it.
            fname = KjLog.convert_Keywords(fname);

            if (separator == null) {
                _autoSaveDivkey = LSutil.DefaultSeparator;
            } else {
                _autoSaveDivkey = separator;
            }

            if (autoSaveYes) {
                _autoSave = fname;
            } else {
                _autoSave = null;
            }

            // A failed read only clears _rslt and leaves the lists empty. With auto-save set,
            // Close still writes to that name.
            if (this.loadAppendValues_wM(fname, _autoSaveDivkey) < 0) {
                _rslt = false;
            }

            if (delSourceYes) {
                //BackUp ファイルが存在する
                string bakFname = KjFile.copy_inThisDir(fname, ".bak", true);
                if (KjFile.Exists(bakFname, false)) {
                    KjFile.Delete(fname);
                }
            }
        }


        public bool get_rslt() {
            return _rslt;
        }


        public int NullIndex {
            get {
                // Any exception from the StringUtil becomes -1.
                try {
                    return _su0.NullIndex;
                } catch {
                }
                return -1;
            }
        } //NullIndex

        /// <summary>
        /// Returns the number of pairs added, or -1 when the file could not be read. Reading stops
        /// at the first line that is missing or that Divide rejects. Lines whose first part is not
        /// a number, or is negative, are skipped without stopping. Loaded pairs are added to those
        /// already held.
        /// </summary>
        public int loadAppendValues_wM(string fname, string divKey) {
            int ans = 0;

            KjLog kl = new KjLog(fname, false);
            StringUtil su = kl.readFile_flags(KjLog.rMode.removeTop, 0);
            if (su == null) {
                return -1;
            }

            lock (SyncRoot) {
                while (true) {
                    KjString divd_one = su.getTop_asKjString(true, false);
                    if (divd_one == null || divd_one.Divide(divKey, null) == false) {
                        break;
                    }

                    long lv = -1;
                    try {
                        lv = Convert.ToInt64(divd_one.DivFormer);
                    } catch {
                        lv = -1;
                    }

                    if (lv >= 0) {
                        int in_i = _lu0.put(lv);
                        _su0.putNS(in_i, divd_one.DivLatter);
                        ans++;
                    }
                }
            } //lock()

            return ans;
        } //loadAppendValues_wM()


        public int Length_wM() {
            int ans;
            lock (SyncRoot) {
                ans = _lu0.Length;
            }
            return ans;
        }
        /// <summary>
        /// Unlocked count of the number list. Length_wM reads the same count under SyncRoot.
        /// </summary>
        public int Length {
            get {
                return _lu0.Length;
            }
        }

        /// <summary>
        /// Works on copies of both lists, so draining them through getTop leaves this object
        /// intact. Pairs are written in the order getTop yields them, with UTF-8 and "\r\n" passed
        /// to the writer. The result counts written lines.
        /// </summary>
        public int saveToFile_nM(string fname, string divKey, bool notRegIfNull) {
            int ans = 0;
            KjLog kl = new KjLog(fname, true);
            kl.writeText_open("UTF-8", true, "\r\n", true);

            LongUtil lu = _lu0.duplicate_nL();
            StringUtil su = _su0.duplicate();
            while (true) {
                long lv = 0;
                int tin_i = -1;
                // An index of -1 also ends the loop, since no string can be looked up for it.
                if (lu.getTop(ref lv, true, ref tin_i) == false || tin_i == -1) {
                    break;
                }
                string tstr = su.getString(tin_i);
                su.delete(tin_i);
                if ((tstr == null) && !notRegIfNull) {
                    tstr = "";
                }
                if (tstr != null) {
                    kl.writeText_one(lv.ToString() + divKey + tstr);
                    ans++;
                }
            } //while
            kl.Close();
            kl = null;

            return ans;
        }


        public object SyncRoot {
            // The lock object is taken from the StringUtil on first use and then cached, so every
            // _wM method and every outside caller locking SyncRoot share one lock.
            get { return _syncRoot ?? (_syncRoot = _su0.SyncRoot); }
        }

        /// <summary>
        /// The string is stored at the index the number list returned, which links the pair; that
        /// index is returned for later lookups.
        /// </summary>
        public int put_wM(long lv, string str) {
            int retv;
            lock (SyncRoot) {
                int index_l = _lu0.put(lv);
                _su0.putNS(index_l, str);
                retv = index_l;
            }
            return retv;
        }
        public int put_nM(long lv, string str) {
            int index_l = _lu0.put(lv);
            _su0.putNS(index_l, str);
            return index_l;
        }

        /// <summary>
        /// Stores both values at an index the caller chooses. The number is written first, so a
        /// false result from the string store can still leave the new number in place.
        /// </summary>
        public bool putNS_nM(int index, long lv, string str) {
            if (_lu0.putNS_nM(index, lv) == false) {
                return false;
            }
            if (_su0.putNS(index, str) == false) {
                return false;
            }
            return true;
        }


        /// <summary>
        /// If the string is already held, its number is replaced with the current time and its
        /// index returned. Otherwise a new pair of KjTime.Now and the string is added. Returning
        /// inside the lock releases it.
        /// </summary>
        public int setTimeNow_wM(string str) {
            int ans;
            lock (SyncRoot) {
                int index = _su0.getIndex(str);
                if (index != _su0.NullIndex) {
                    _lu0.replaceTimeNow_nM(index);
                    ans = index;
                    return ans;
                }

                long ctime = KjTime.Now;
                index = _lu0.put(ctime);
                _su0.putNS(index, str);
                ans = index;
            } //lock()
            return ans;
        } //setTimeNow_wM()

        /// <summary>
        /// Returns -1 when the string is not held or its stored number is negative. Otherwise
        /// returns the seconds since that stored value, as KjTime.getDiff_tik2sec gives them, cut
        /// to int.
        /// </summary>
        public int getPastSec_wM(string gym_str) {
            int ans;
            lock (SyncRoot) {
                ////////////////////////////////////
                //position of ギャラリー番号 の取得
                int index_g = _su0.getIndex(gym_str);
                if (index_g == _su0.NullIndex) {
                    return -1;
                }
                ////////////////////////////////////
                //アクセスのあった時間 の取得
                long timeLap = _lu0.getLong(index_g);
                if (timeLap < 0) {
                    return -1;
                }
                long diff = KjTime.getDiff_tik2sec(timeLap);
                ans = (int)diff;
            }
            return ans;
        } //getPastSec_wM()

        /// <summary>
        /// The LongUtil's DefValue marks an empty slot and is reported as def. A stored number
        /// equal to DefValue therefore also reads as def.
        /// </summary>
        public long getLong_nM(int idx, long def = -1) {
            long lv = _lu0.getLong(idx);
            if (_lu0.DefValue == lv) {
                return def;
            }
            return lv;
        } //getLong_nM()
        public long getLong_wM(int idx, long def) {
            long ans;
            lock (SyncRoot) {
                long lv = _lu0.getLong(idx);
                if (_lu0.DefValue == lv) {
                    ans = def;
                    return ans;
                }
                ans = lv;
            }
            return ans;
        } //getLong_wM()
        public long getLong_byString_nM(string str, long def) {
            int idx = _su0.getIndex(str);
            if (idx == _su0.NullIndex) {
                return def;
            }
            long lv = _lu0.getLong(idx);
            if (_lu0.DefValue == lv) {
                return def;
            }
            return lv;
        } //getLong_byString_nM()

        public int getIndex_byLong_nM(long lv) {
            return _lu0.getIndex(lv);
        }

        public bool getIndex_byString_nM(string str, out int tIdx) {
            tIdx = _su0.getIndex(str);
            if (tIdx == _su0.NullIndex) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Unlike the two-out overload, this one also fails when the string is found but its number
        /// slot holds DefValue; lv is then that DefValue.
        /// </summary>
        public bool getIndex_byString_nM(string str, out int tIdx, out long lv) {
            lv = 0;
            tIdx = _su0.getIndex(str);
            if (tIdx == _su0.NullIndex) {
                return false;
            }
            lv = _lu0.getLong(tIdx);
            if (_lu0.DefValue == lv) {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Both deletes always run, even when the first fails; the result is true only if both
        /// succeed.
        /// </summary>
        public bool delete_nM(int index) {
            bool ret_l = _lu0.delete(index, true);
            bool ret_s = _su0.delete(index);
            if (ret_l && ret_s) {
                return true;
            }
            return false;
        }
        public int renumber_wM() {
            int ans;
            lock (SyncRoot) {
                ans = this.renumber_nM();
            }
            return ans;
        }
        /// <summary>
        /// Drains the number list through getTop and adds each pair to new lists, so indexes become
        /// those handed out by fresh puts, in getTop order. Any index kept from before may no
        /// longer point at the same pair. Returns the new count.
        /// </summary>
        public int renumber_nM() {
            // データのコピーを作成
            LongUtil lu = new LongUtil(null, 0, -1);
            StringUtil su = new StringUtil(null, 0);
            while (true) {
                long v_long = -1;
                int deli = -1;
                if (_lu0.getTop(ref v_long, true, ref deli) == false) {
                    break;
                }
                // The string is read at the old index before its number is added under a new one.
                string ts = _su0.getString(deli);
                deli = lu.put(v_long);
                su.putNS(deli, ts);
            } //while

            // The lists are swapped after the loop; SyncRoot keeps returning the lock object it
            // first handed out, so all callers stay serialised.
            _lu0 = lu;
            _su0 = su;

            return _lu0.Length;
        } //renumber_nM()

        /// <summary>
        /// The copy has no auto-save file, so closing or finalizing it writes nothing.
        /// </summary>
        public LSutil duplicate_wM() {
            lock (SyncRoot) {
                LongUtil lu = _lu0.duplicate_nL();
                StringUtil su = _su0.duplicate();
                return new LSutil(lu, su);
            }
        }
        public LSutil duplicate_nM() {
            LongUtil lu = _lu0.duplicate_nL();
            StringUtil su = _su0.duplicate();
            return new LSutil(lu, su);
        }

        public string getString_byLong(long lv, string def) {
            int tIdx;
            return this.getString_byLong(lv, def, out tIdx);
        }
        /// <summary>
        /// tIdx gets the number list's index even when that is the NullIndex. def is returned both
        /// for an unknown number and for a missing string at that index.
        /// </summary>
        public string getString_byLong(long lv, string def, out int tIdx) {
            tIdx = -1;

            //時間情報を含んだ配列の 位置番号 を求める
            tIdx = _lu0.getIndex(lv);
            if (tIdx == _lu0.NullIndex) {
                return def;
            }

            //ギャラリー番号の文字列 を求める
            string ts = def;
            if (_su0.getString(tIdx, out ts) == false) {
                return def;
            }

            return ts;
        }
        public bool getValues_wM(string str, out int idx, out long lv) {
            bool ans;
            lock (SyncRoot) {
                ans = this.getValues_nM(str, out idx, out lv);
            }
            return ans;
        }
        /// <summary>
        /// On failure, idx is set to the NullIndex and lv to DefValue. This also happens when the
        /// string exists but its number slot is empty.
        /// </summary>
        public bool getValues_nM(string str, out int idx, out long lv) {
            idx = _su0.getIndex(str);
            if (idx != _su0.NullIndex) {
                lv = _lu0.getLong(idx);
                if (_lu0.DefValue != lv) {
                    return true;
                }
            }
            idx = _su0.NullIndex;
            lv = _lu0.DefValue;
            return false;
        }
        /// <summary>
        /// When no string is at the index, lv still gets the stored number but the result is false.
        /// Otherwise lv comes from getValue and the result follows it.
        /// </summary>
        public bool getValues_nM(int index, out long lv, out string str) {
            if (_su0.getString(index, out str) == false) {
                lv = _lu0.getLong(index);
                return false;
            }
            lv = -1;
            if (_lu0.getValue(index, ref lv) == false) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The string removal reports the index it had, and the number at that index is removed
        /// next. deleteByLong_nM does the same starting from the number.
        /// </summary>
        public bool deleteByString_nM(string str) {
            int idx = _su0.deleteOne_ssC(str);
            if (idx == _su0.NullIndex) {
                return false;
            }
            return _lu0.delete(idx, true);
        }

        public bool deleteByLong_nM(long lv) {
            int idx = _lu0.deleteOneIfEquals(lv, true);
            if (idx == _lu0.NullIndex) {
                return false;
            }
            return _su0.delete(idx);
        }

        //////////////////////////////////////////////////

        public int get_startsWith_nM(string str, out string retv, out long longv, int def) {
            retv = null;
            longv = def;
            int idx = _su0.getIndex_cmp(str, StringUtil.cmpMode.shortPass1 | StringUtil.cmpMode.startsWith, ref retv);
            if (idx == _su0.NullIndex) {
                return def;
            }
            longv = _lu0.getLong(idx);
            return idx;
        }

        /// <summary>
        /// mode goes to getIndex_partialOf unchanged, with ordinal comparison; def replaces the
        /// NullIndex.
        /// </summary>
        public int getIndex_ofParts_nM(string full_str, char mode, int def) {
            int ans = _su0.getIndex_partialOf(full_str, mode, StringComparison.Ordinal);
            if (ans == _su0.NullIndex) {
                return def;
            }
            return ans;
        }
        public int getIndex_ofParts_wM(string full_str, char mode, int def) {
            int ans;
            lock (SyncRoot) {
                int ans1 = _su0.getIndex_partialOf(full_str, mode, StringComparison.Ordinal);
                if (ans1 == _su0.NullIndex) {
                    ans = def;
                    return ans;
                }
                ans = ans1;
            }
            return ans;
        }

        public StringUtil duplicateString_wM() {
            StringUtil ans;
            lock (SyncRoot) {
                ans = _su0.duplicate();
            }
            return ans;
        }

        /// <summary>
        /// With deleteYes, getTop removes the number and the string is removed afterwards, at the
        /// index getTop reported.
        /// </summary>
        public bool getTop_wM(out long lv, out string str, bool deleteYes) {
            lv = -1;
            str = null;
            int tIdx = -1;

            lock (SyncRoot) {
                if (_lu0.getTop(ref lv, deleteYes, ref tIdx) == false) {
                    return false;
                }
                if (_su0.getString(tIdx, out str) == false) {
                    return false;
                }
                if (deleteYes) {
                    _su0.delete(tIdx);
                }
            }
            return true;
        }


        public bool getTop_nM(out long lv, out string str, bool deleteYes) {
            lv = -1;
            str = null;
            int tIdx = -1;

            if (_lu0.getTop(ref lv, deleteYes, ref tIdx) == false) {
                return false;
            }
            if (_su0.getString(tIdx, out str) == false) {
                return false;
            }
            if (deleteYes) {
                _su0.delete(tIdx);
            }
            return true;
        }

        public bool getTop_nM(out int idx, out long lv, out string str, bool deleteYes) {
            lv = -1; str = null; idx = -1;

            if (_lu0.getTop(ref lv, deleteYes, ref idx) == false) {
                return false;
            }
            if (_su0.getString(idx, out str) == false) {
                return false;
            }
            if (deleteYes) {
                _su0.delete(idx);
            }
            return true;
        }

        /// <summary>
        /// Takes the last string first, then reads the number at the same index; with deleteYes
        /// both the string and the number are removed.
        /// </summary>
        public bool getTail_nM(out int idx, out long lv, out string str, bool deleteYes) {
            lv = -1;
            str = null;
            idx = -1;
            if ((_su0.getTail(deleteYes, ref str, ref idx) == true) && (_lu0.getValue(idx, ref lv) == true)) {
                if (deleteYes) {
                    _lu0.delete(idx, true);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces only the number; the string at tIdx is untouched.
        /// </summary>
        public bool replaceLongByIndex_nM(int tIdx, long vl) {
            return _lu0.replace_nM(tIdx, vl);
        }

        /// <summary>
        /// Returns the NullIndex both when the string is unknown and when the replace fails.
        /// Otherwise returns the index whose number changed.
        /// </summary>
        public int replaceLongByStr_nM(string str, long vl) {
            int tIdx = _su0.getIndex(str);
            if (tIdx == _su0.NullIndex) {
                return tIdx;
            }
            if (_lu0.replace_nM(tIdx, vl) == false) {
                return _su0.NullIndex;
            }
            return tIdx;
        } //replaceLongByStr_nM()



    } //public class LSutil
} //namespace TorveNix
