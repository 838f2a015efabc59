/*
 * Thread-shared holder for a main string, a second string and an int tag. Every read, write and
 * read-then-write runs under one private lock, so callers see each change whole. readAndSet and
 * readAndConnect swap or extend the value and return the old one in a single locked step.
 * waitForNull and waitWhileNull check the value under the lock between sleeps, so one thread can
 * wait until another clears or fills it.
 */
using System;



namespace TorveNix
{
    public class MonitoredString
    {
        string _str;
        string _str2;
        /// <summary>
        /// -1 until set. Only read, the readAndSet overload with an info, and setValue with an info
        /// touch it; setNull leaves it as is.
        /// </summary>
        int _info = -1;
        private readonly object _locker = new object();

        public MonitoredString(string iniv) {
            _str = iniv;
            _str2 = null;
            _info = -1;
        }

        public void Replace(string old_str, string new_str) {
            if (old_str == null) { return; }
            if (new_str == null) {
                new_str = "";
            }
            // The check is repeated inside the lock because another thread may set the string to
            // null in between.
            if (_str == null) { return; }

            lock (_locker) {
                if (_str == null) { return; }
                _str = _str.Replace(old_str, new_str);
            }
        } //Replace()

        /// <summary>
        /// Ordinal comparison. Two nulls count as equal; null against non-null counts as different.
        /// </summary>
        public bool isEquals(string str) {
            lock (_locker) {
                if (_str != null) {
                    if (str != null) {
                        return _str.Equals(str, StringComparison.Ordinal);
                    } else {
                        return false;
                    }
                } else {
                    if (str == null) {
                        return true;
                    }
                }
            }
            return false;
        } //isEquals()

        /// <summary>
        /// 読み取り用。 null であれば null を返す
        /// </summary>
        /// <returns>文字列</returns>
        public string read(out int info) {
            info = -1;
            string retv;
            lock (_locker) {
                retv = _str;
                info = _info;
            }
            return retv;
        }

        public string Value {
            get {
                string ans;
                lock (_locker) {
                    ans = _str;
                }
                return ans;
            }
            set {
                lock (_locker) {
                    _str = value;
                }
            }
        } //Value

        public string[] readALL() {
            string[] ret = new string[2];
            lock (_locker) {
                ret[0] = _str;
                ret[1] = _str2;
            }
            return ret;
        } //readALL()

        /// <summary>
        /// Swaps the main string and the tag together: returns the old string and gives the old tag
        /// through info.
        /// </summary>
        public string readAndSet(string new_str, int new_info, out int info) {
            string ans;
            lock (_locker) {
                ans = _str;
                _str = new_str;
                info = _info;
                _info = new_info;
            }
            return ans;
        }

        public string readAndSet(string new_str) {
            string ans;
            lock (_locker) {
                ans = _str;
                this._str = new_str;
            }
            return ans;
        } //readAndSet()

        /// <summary>
        /// 現在値を読んだ上で新しい値に設定する
        /// </summary>
        /// <param name="new_str"></param>
        /// <param name="new_str2"></param>
        public string[] readAndSet(string new_str, string new_str2) {
            string[] ans = new string[2];
            lock (_locker) {
                ans[0] = _str;
                _str = new_str;
                ans[1] = _str2;
                _str2 = new_str2;
            }
            // Returns null instead of an array when both previous strings were null.
            if (ans[0] == null && ans[1] == null) {
                return null;
            }
            return ans;
        } //readAndSet()

        public bool StartsWith(string comp, out KjString kjs) {
            kjs = null;
            // This check runs without the lock and only allows a quick exit. The result rests on
            // the check repeated under the lock, and kjs wraps the string as it was at that
            // moment.
            if (_str == null || comp == null) {
                return false;
            }
            lock (_locker) {
                if (this._str != null && this._str.StartsWith(comp, StringComparison.Ordinal)) {
                    kjs = new KjString(this._str);
                }
            }
            if (kjs != null) { return true; }
            return false;
        }
        public bool StartsWith(string comp) {
            bool ans = false;
            if (this._str == null || comp == null) {
                return false;
            }
            lock (_locker) {
                if (this._str != null && this._str.StartsWith(comp, StringComparison.Ordinal)) {
                    ans = true;
                }
            }
            return ans;
        }

        /// <summary>
        /// 読み取ってから末尾に接続する
        /// </summary>
        /// <param name="adder"></param>
        public string readAndConnect(string adder) {
            string ans;
            lock (_locker) {
                ans = _str;
                // Appending to a null string gives just the adder: null plus "ab" becomes "ab",
                // while the returned old value stays null.
                this._str += adder;
            }
            return ans;
        } //readAndConnect()

        /// <summary>
        /// 現在値の末尾に接続する
        /// </summary>
        /// <param name="adder"></param>
        public void connect(string adder) {
            lock (_locker) {
                this._str += adder;
            }
        } //connect()

        /// <summary>
        /// 現在値の末尾に接続した後その文字列を読み出す
        /// </summary>
        /// <param name="adder"></param>
        public string addAndRead(string adder) {
            string ans;
            lock (_locker) {
                this._str += adder;
                ans = this._str;
            }
            return ans;
        } //addAndRead()


        ///////////////////////////////////////
        #region 図書情報参照

        /// <summary>
        /// 値を設定する
        /// </summary>
        /// <param name="newVal">新しい値</param>
        public void setValue(string newVal, int info) {
            // Sets the main string and the tag; the second string keeps its value.
            lock (_locker) {
                _str = newVal;
                _info = info;
            }
        }

        /// <summary>
        /// 値を設定する
        /// </summary>
        /// <param name="newVal">新しい値</param>
        /// <param name="newVal2">新しい値</param>
        public void setValue(string newVal, string newVal2) {
            // Sets both strings; the tag keeps its value.
            lock (_locker) {
                _str = newVal;
                _str2 = newVal2;
            }
        } //setValue()
        /// <summary>
        /// Clears both strings but leaves the tag.
        /// </summary>
        public void setNull() {
            lock (_locker) {
                _str = null;
                _str2 = null;
            }
        } //setNull()

        /// <summary>
        /// もしNULLだったら指定値を上書きする
        /// </summary>
        /// <param name="newVal"></param>
        /// <returns>上書きしたか否か</returns>
        public bool setIfNull(string newVal) {
            // The check and the write happen under one lock, so among threads racing on a null
            // value only one gets true.
            bool ans = false;
            lock (_locker) {
                if (_str == null) {
                    _str = newVal;
                    ans = true;
                }
            }
            return ans;
        } //setIfNull()

        /// <summary>
        /// mutexを得る
        /// </summary>
        public object SyncRoot {
            // The same object every method locks on. Outside code can lock it to make several
            // calls act as one step.
            get { return _locker; }
        } //SyncRoot

        /// <summary>
        /// _str自体がNULLになるまで待ち、設定して抜けます。
        /// </summary>
        /// <param name="nonNullStr"></param>
        public void waitForNull(string nonNullStr) {
            // Checks every 50 ms with no time limit until the main string is null, then sets it
            // under the same lock, so two waiters never both take it. The wait only ends after
            // another thread clears the value, for example with setNull or Value = null.
            while (true) {
                lock (_locker) {
                    if (null == _str) {
                        _str = nonNullStr;
                        break;
                    }
                }
                System.Threading.Thread.Sleep(50);
            } //while
        } //waitForNull()

        /// <summary>
        /// Returns the first non-null value seen, or null after maxMsec; a negative maxMsec waits
        /// without limit. Only sleep time is counted: an interval of 100 with a limit of 250 checks
        /// at about 0, 100, 200 and 300 ms, then returns null.
        /// </summary>
        public string waitWhileNull(int intaval, int maxMsec) {
            int waitedMsec = 0;
            while (true) {
                lock (_locker) {
                    if (_str != null) {
                        return _str;
                    }
                }
                if (maxMsec >= 0) {
                    if (waitedMsec >= maxMsec) {
                        break;
                    }
                }
                System.Threading.Thread.Sleep(intaval);
                waitedMsec += intaval;
            }
            return null;
        } //waitWhileNull()


        public bool isNull {
            get {
                lock (_locker) {
                    if (null == _str) {
                        return true;
                    }
                }
                return false;
            }
        }

        #endregion
    } //public class MonitoredString
} //namespace TorveNix
