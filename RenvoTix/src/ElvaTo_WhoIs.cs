/*
 * Looks up WhoIs admin information for a list of IP addresses by running one ElvaTo_WhoIsX worker
 * per address on its own thread. go() removes unusable entries from the address list and starts a
 * background thread. That thread builds the whoX workers and registers each one with tBind.
 * Callers then poll isAllThreadExecuted until every worker's adminInfo holds a value, and read
 * single results with get_AdminInfo. The address list, the whoX array and the theEnd flag are
 * shared between the calling thread and the registration thread, and Dispose tears all three down.
 */
using System;
using System.Threading;

using TorveNix;
using KjTcpIp;

using RenvoTix;

namespace RenvoTix {
    public class ElvaTo_WhoIs {
        /// <summary>
        /// Every worker thread started in _go is registered through this binder, and Dispose
        /// releases it.
        /// </summary>
        public ThreadBinder tBind = new ThreadBinder(64);
        private StringUtil _ip;
        private Thread _th;
        private DbgLog _log;
        public MonitoredString cctldUrl = new MonitoredString("http://whois.nic.ad.jp/cgi-bin/whois_gw?key={{IP_ADDRESS}}&lang=");
        private StringUtil _cfg;
        private Form1 _form1;
        /// <summary>
        /// Set to true when go() finds nothing to query, when the registration thread cannot start,
        /// or when isAllThreadExecuted sees every result.
        /// </summary>
        public bool theEnd;
        /// <summary>
        /// Holds one worker per _ip entry, in the same order as _ip; it stays null until _go runs,
        /// so earlier reads fall into the try blocks of the polling and lookup methods.
        /// </summary>
        private ElvaTo_WhoIsX[] whoX;
        public ProxySet _PROXY;

        public ElvaTo_WhoIs(Form1 f1, StringUtil su) {
            _form1 = f1;
            // ClntProc/Form1で保持する、PROXY設定はすべて採用する。
            _PROXY = f1.PROXY;
            // ClntProc/Form1で保持するConfigはそのまま使う
            _cfg = f1.get_cfg();
            _ip = su.duplicate_wL();
            _log = f1.Log;
        }
        public string WorkDir {
            get { return _form1.WorkDir; }
        }
        ~ElvaTo_WhoIs() {
            Dispose();
        }
        public DbgLog Log {
            get { return _log; }
            set { _log = value; }
        }
        /// <summary>
        /// Both log helpers do nothing when no DbgLog is attached.
        /// </summary>
        public void log(string str) {
            if (_log == null) return;
            _log.wLog("[GtWhoIs]" + str);
        }
        public void eLog(string str, Exception ex) {
            if (_log == null) return;
            _log.wLog("[!][GtWhoIs]" + str);
            if (ex != null) _log.wLog(" Exception Inf:" + ex.ToString());
        }

        public bool go() {
            string rName = "[go]";
            log(rName + KjString.str_Enter);
            // An empty list sets theEnd right away, so pollers waiting on it can stop.
            if (_ip == null || _ip.Length < 1) {
                eLog(rName + " _ip is NULL or void", null);
                theEnd = true;
                return false;
            }
            // 半角ブランクやIPV4書式チェック済みの　IPリストをもとに　そのIPに対する　xWhoIs情報をとる。
            int j = _ip.Length;
            for (int i = 0; i < j; i++) {
                string ip = _ip.get_Item(i);
                // Entries that KjString.isNOZLS flags or that KjDnsResolve.isGlobalAddress rejects
                // are deleted, and the survivors are counted afterwards with count(0).
                if (KjString.isNOZLS(ip)) {
                    _ip.delete(i);
                }
                if (!KjDnsResolve.isGlobalAddress(ip)) {
                    _ip.delete(i);
                }

                // The ccTLD is only written to the log; a null result is logged as an empty
                // string.
                string ctld = RalleNex.WhoIs.ccTLD.get_ccTLD(ip);
                if (ctld == null) ctld = "";
                log(rName + " ip=" + ip + " ccTld=" + ctld);
            }
            j = _ip.count(0);
            if (j < 1) {
                log(rName + " No valid IPs in _ip, return.");
                theEnd = true;
                return false;
            }
            log(rName + " Valid " + j + " IPs in _ip.");
            try {
                // チームを編成して非同期呼出し
                _th = new Thread(_go);
                _th.IsBackground = true;    // 本スレッドは前面スレッドなので、親が終了すれば道づれの背面スレッドにする。
                _th.Start();
            } catch {
                theEnd = true;
                return false;
            }
            return true;
        }

        private void _go() {
            string rName = "[_go]";
            int i;
            int ThreadCounter = 0;
            int time_Limit_Msec = 3000;
            // スレッドを登録できるまで200msec単位で
            // 最大time_Limit_Msecだけループする
            int Counter_MAX = _ip.Length;
            log(rName + " Enter, _ip.Length=" + Counter_MAX);
            // The array size is taken from _ip.Length when this thread runs, after go() has
            // finished its deletions.
            whoX = new ElvaTo_WhoIsX[Counter_MAX];
            for (i = 0; i < Counter_MAX; i++) {
                whoX[i] = new ElvaTo_WhoIsX(_form1,this ,_ip.get_Item(i), 20000);
                ThreadStart thx = new ThreadStart(whoX[i].get_Kanrinin);
                // ThreadCounter is reset for each address, so every address gets its own
                // 3000 ms retry budget of 15 retries of 200 ms.
                for (ThreadCounter = 0; ThreadCounter < time_Limit_Msec; ThreadCounter += 200) {
                    // A negative return means the binder did not accept the thread. If all 15
                    // attempts fail, the worker stays in whoX without being started, and its
                    // adminInfo is still polled later.
                    int ret = this.tBind.GoThread(thx, 25000, i);
                    if (ret >= 0)
                        break; // GoThreadで登録完了
                    Thread.Sleep(200);
                }
                // 以上でWhoisスレッド配置完了
            }
            log(rName + " Ok, " + this.tBind.countAliveThread() + " threads activated");
            // Clearing _th stops Dispose from aborting a thread that has already finished
            // registering.
            _th = null;
            return;
        }

        /// <summary>
        /// Polls every 200 ms. For example, waitMsec=1000 gives checks at Total 0, 200, 400, 600
        /// and 800, so at most five checks and about 1000 ms of sleep. Success needs OK to equal
        /// _ip.Length.
        /// </summary>
        public bool isAllThreadExecuted(int waitMsec) {
            // 全WhoIsスレッドの結果が揃えば成功
            for (int Total = 0; Total < waitMsec; Total += 200) {
                int NG = 0;
                int OK = 0;
                int MAX = _ip.Length;
                for (int i = 0; i < MAX; i++) {
                    // A worker that throws, including when whoX is still null, is counted as
                    // neither OK nor NG, so OK cannot reach MAX on that pass.
                    try {
                        if (whoX[i].adminInfo.Value == null) {
                            NG++;
                        } else {
                            OK++;
                        }
                    } catch {
                    }
                }
                if (OK == MAX) {
                    theEnd = true;
                    return true;
                }
                Thread.Sleep(200); // Apply処理にWhois結果を書き込めるまで時間をかける。
            }
            // 結果が取れなかったか、応答がなかった。
            return false;
        }

        /// <summary>
        /// Each field is set to null after release, so repeated calls, such as the one from the
        /// finalizer, skip the parts already done.
        /// </summary>
        public void Dispose() {
            if (this.tBind != null) {
                this.tBind.Dispose();
                this.tBind = null;
            }
            if (this._ip != null) {
                if (this.whoX != null) {
                    // Only the overlapping length is cleared, in case _ip and whoX differ in size.
                    int j = Math.Min(this._ip.Length, this.whoX.Length);
                    for (int i = 0; i < j; i++) {
                        this.whoX[i] = null;
                    }
                }
                this._ip = null;
            }
            if (this._th != null) {
                try {
                    // Aborts the registration thread only if _go has not yet reached its end.
                    this._th.Abort();
                } catch {
                }
                this._th = null;
            }
            return;
        }
        
        /// <summary>
        /// Searches the workers in order and returns the first one whose isIP matches. It returns
        /// that worker's answer, or a wait message while the answer is still null. An empty array
        /// gives its own NG text. A null whoX throws, the exception is logged, and the method falls
        /// through to the final "No info" text.
        /// </summary>
        public string get_AdminInfo(string ip) {
            try {
                int i;
                int Counter_MAX = whoX.Length;
                if (Counter_MAX < 1)
                    return "NG: whoX[] error";
                for (i = 0; i < Counter_MAX; i++) {
                    if (whoX[i].isIP(ip)) {
                        string st = whoX[i].adminInfo.Value; // 所管WhoIsサーバから回答を得たらNULLでない文字列が入る
                        if (st == null) {
                            return "NG: No Info, Yet. Wait please!";
                        } else {
                            return st;
                        }
                    } // if
                } // for
            } catch (Exception ex) {
                eLog("[get_AdminInfo] ip=" + ip, ex);
            } // try

            return "NG: No info for " + ip;
        }
    } // public class
} // namespace
