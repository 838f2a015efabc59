/*
 * Runs caller-supplied ThreadStart delegates on background threads kept in a fixed table of slots,
 * each slot holding an ID, up to eight parameters, a start time, a last access time and a timeout.
 * GoThread claims the first free slot, fills it and publishes the new ID in _takeThis before
 * starting the thread. The started code is expected to claim that ID with takeOutThreadId, read
 * its arguments with getParam and report activity with updateLastAccTime. A background manager
 * thread checks every slot about every 50 ms, aborting timed slots that have been silent too long
 * and freeing untimed slots whose thread has died. Methods ending in _unLock expect the caller to
 * already hold lockThis.
 */
using System;

using System.Threading;

namespace TorveNix
{
    public class ThreadBinder
    {
        /// <summary>
        /// The constructor always overwrites this with its argument, so this default size is never
        /// used for the arrays.
        /// </summary>
        private int _MaxThNum = 100;

        private Thread[] _th;
        /// <summary>
        /// One row per slot and eight columns, one per parameter; GoThread drops any arguments past
        /// the eighth.
        /// </summary>
        private object[,] _prm;
        /// <summary>
        /// A value of -1 marks a free slot. Lookups by ID scan this array from index 0 and stop at
        /// the first match.
        /// </summary>
        private int[] _Id;
        private long[] _startTime;
        private long[] _lastAccTime;
        private int[] _waitMsec;

        private MonitoredInt _nextId = new MonitoredInt(0);
        /// <summary>
        /// Every read and write of the slot arrays is serialised on this object, except in
        /// getParam.
        /// </summary>
        private string lockThis = "lockThis";

        private Thread _manager;
        /// <summary>
        /// Holds the ID of a thread that has been started but whose ID has not yet been taken out.
        /// A value of -1 means nothing is pending, and GoThread refuses to start another thread
        /// until it is -1 again.
        /// </summary>
        private MonitoredInt _takeThis = new MonitoredInt(-1);

        private DbgLog _log;

        /// <summary>
        /// Sizes all slot arrays to max and marks every slot free before the manager starts
        /// scanning them. If starting the manager throws, the error is swallowed and no slot is
        /// ever timed out.
        /// </summary>
        public ThreadBinder(int max)
        {
            _log = null;
            _MaxThNum = max;

            _th = new Thread[_MaxThNum];
            _prm = new object[max, 8];
            _Id = new int[max];
            _startTime = new long[max];
            _lastAccTime = new long[max];
            _waitMsec = new int[max];
            for (int i = 0; i < max; i++)
            {
                _Id[i] = -1;
                _th[i] = null;
                _startTime[i] = 0;
                _lastAccTime[i] = 0;
                _waitMsec[i] = 0;
                for (int j = 0; j < 8; j++)
                {
                    _prm[i, j] = null;
                }
            }
            try
            {
                _manager = new Thread(new ThreadStart(managerThread));
                _manager.IsBackground = true;
                _manager.Start();
            }
            catch
            {
            }
        }
        ~ThreadBinder()
        {
            Dispose();
        }
        /// <summary>
        /// Aborts every slot's thread and then the manager, swallowing any exception each Abort
        /// call throws.
        /// </summary>
        public void Dispose()
        {
            lock (lockThis)
            {
                for (int i = 0; i < _MaxThNum; i++)
                {
                    if (_th[i] != null)
                    {
                        try
                        {
                            _th[i].Abort();
                            _th[i] = null;
                        }
                        catch
                        {
                        }
                    }
                }
                if (_manager != null)
                {
                    try
                    {
                        _manager.Abort();
                    }
                    catch
                    {
                    }
                }
            }
        }
        //------------------------------------------------
        //ログ関連
        //------------------------------------------------
        public void set_log(DbgLog log)
        {
            _log = log;
        }
        /// <summary>
        /// Does nothing until set_log has supplied a log. Each line gets a prefix naming this
        /// class.
        /// </summary>
        private void log(string str)
        {
            if (_log == null)
            {
                return;
            }
            _log.wLog("[ThreadBinder]" + str);
        }
        private void eLog(string str, Exception ex)
        {
            if (_log == null)
            {
                return;
            }
            _log.wLog("[!][ThreadBinder]" + str);
            if (ex != null)
            {
                _log.wLog(" Exception Inf:" + ex.ToString());
            }
        }
        //------------------------------------------------
        // スレッド管理処理
        //------------------------------------------------
        private void managerThread()
        {
            while (true)
            {
                try
                {
                    managerThread_inside();
                }
                catch (Exception ex)
                {
                    eLog("[managerThread] Oh!", ex);
                }
                Thread.Sleep(50);
            }
        }
        private void managerThread_inside()
        {
            int i;
            long ui;
            long msec;
            // The time is read once before the lock, so every slot in a pass is measured against
            // the same moment.
            long na = KjTime.Now;

            lock (lockThis)
            {
                for (i = 0; i < _MaxThNum; i++)
                {
                    if (_th[i] == null)
                    {
                        continue;
                    }
                    ui = na - _lastAccTime[i];
                    msec = KjTime.convTicksToMsec(ui);
                    // A positive timeout is measured from the last access, not from the start. For
                    // example, with _waitMsec 3000 and 3500 ms since the last updateLastAccTime,
                    // the thread is aborted. The continue keeps timed slots out of the liveness
                    // check below.
                    if (_waitMsec[i] > 0)
                    {
                        if (msec > _waitMsec[i])
                        {
                            log("[managerThread][" + i + "] Kill ID=" + _Id[i] + " Thread, Elapsed " + msec + "[msec]");
                            terminateThread_unLock(i);
                        }
                        continue;
                    }

                    // A slot whose timeout is zero or negative is never aborted for running long.
                    // It is freed only once its thread is no longer alive and more than 2000 ms
                    // have passed since start.
                    ui = na - _startTime[i];
                    msec = KjTime.convTicksToMsec(ui);
                    if (msec > 2000)
                    {
                        bool alive = false;
                        try
                        {
                            alive = _th[i].IsAlive;
                        }
                        catch
                        {
                        }
                        if (alive == false)
                        {
                            log("[managerThread][" + i + "] Kill ID=" + _Id[i] + " Thread, it is NOT ALIVE!");
                            terminateThread_unLock(i);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Aborts the thread if one is recorded, then always clears the slot. Any exception from
        /// Abort is ignored.
        /// </summary>
        private void terminateThread_unLock(int index)
        {
            if (_th[index] != null)
            {
                log("[terminateThread_unLock][idx=" + index + "] Abort() ID=" + _Id[index] + " Thread.");
                try
                {
                    _th[index].Abort();
                }
                catch
                {
                }
                _th[index] = null;
            }

            setThreadTerminated_unLock(index);
        }
        //	終了スレッドに関する後始末
        private void setThreadTerminated_unLock(int index)
        {
            if (_th[index] != null)
            {
                log("[setThreadTerminated_unLock][idx=" + index + "] Set NULL, Unmanage _th[] thread.");
            }
            _th[index] = null;
            _Id[index] = -1;
            _waitMsec[index] = 0;
            _startTime[index] = -1;
            _lastAccTime[index] = -1;
        }
        /// <summary>
        /// Returns the slot index, not the thread ID. It returns -1 when every slot is taken, -2
        /// while an earlier ID has not been taken out, and -3 if setup or Start throws.
        /// </summary>
        public int GoThread(ThreadStart thStart, int waitMsec, params object[] obj)
        {
            int i;
            int index = -1;
            lock (lockThis)
            {
                if (_takeThis.Value != -1)
                {
                    return (-2);
                }
                try
                {
                    for (i = 0; i < _MaxThNum; i++)
                    {
                        if (_th[i] == null)
                        {
                            break;
                        }
                    }
                    if (i >= _MaxThNum)
                    {
                        return (-1);
                    }
                    index = i;

                    //	スレッドＩＤ
                    _Id[index] = _nextId.readAndAdd(1);

                    //	パラメータ
                    int paramNum = 0;
                    if (obj != null)
                    {
                        paramNum = obj.Length;
                        // With more than eight arguments, only the first eight are kept.
                        if (paramNum > 8)
                        {
                            paramNum = 8;
                        }
                    }
                    // Also nulls every unused column, so values left by the slot's earlier thread
                    // are not seen by the new one.
                    for (i = 0; i < 8; i++)
                    {
                        _prm[index, i] = (i < paramNum) ? obj[i] : null;
                    }

                    //	管理用情報
                    _startTime[index] = KjTime.Now;
                    _lastAccTime[index] = _startTime[index];
                    _waitMsec[index] = waitMsec;

                    //	スレッド開始
                    _th[index] = new Thread(thStart);
                    _th[index].IsBackground = true;

                    // Published before Start so the new thread can already take out its own ID
                    // when it begins running.
                    _takeThis.Value = _Id[index];
                    _th[index].Start();
                }
                catch
                {
                    // On failure, clears the pending ID so later GoThread calls are not blocked
                    // with -2.
                    _takeThis.Value = -1;
                    try
                    {
                        _th[index].Abort();
                    }
                    catch
                    {
                    }
                    _th[index] = null;
                    return (-3);
                }
            }
            return index;
        }
        /// <summary>
        /// Returns the pending ID and resets it to -1 in one call, so only the first caller after a
        /// GoThread gets the ID and later callers get -1.
        /// </summary>
        public int takeOutThreadId()
        {
            return _takeThis.readAndSet(-1);
        }
        /// <summary>
        /// Returns null for a column outside 0 to 7 or for an ID not found in any slot. It reads
        /// the arrays without taking lockThis.
        /// </summary>
        public object getParam(int Id, int paramIdx)
        {
            if (paramIdx < 0 || paramIdx >= 8)
            {
                return null;
            }
            for (int i = 0; i < _MaxThNum; i++)
            {
                if (_Id[i] == Id)
                {
                    return _prm[i, paramIdx];
                }
            }
            return null;
        }
        /// <summary>
        /// Restarts the timeout clock for the slot holding this ID. It returns the slot index, or
        /// -1 if the ID is not found.
        /// </summary>
        public int updateLastAccTime(int id)
        {
            int i;
            lock (lockThis)
            {
                for (i = 0; i < _MaxThNum; i++)
                {
                    if (_Id[i] == id)
                    {
                        _lastAccTime[i] = KjTime.Now;
                        return (i);
                    }
                }
            }
            return -1;
        }
        /// <summary>
        /// Frees any slot whose thread is not alive, even one started less than 2000 ms ago. It
        /// counts only the slots whose thread is alive.
        /// </summary>
        public int countAliveThread()
        {
            int i;
            int count = 0;
            lock (lockThis)
            {
                for (i = 0; i < _MaxThNum; i++)
                {
                    if (_th[i] == null)
                    {
                        continue;
                    }
                    bool alive = false;
                    try
                    {
                        alive = _th[i].IsAlive;
                    }
                    catch
                    {
                    }
                    if (alive == false)
                    {
                        terminateThread_unLock(i);
                    }
                    else
                    {
                        count++;
                    }
                }
            }
            return count;
        }
        //	終了確認時に使用
        public int terminateThread(int id, bool forceMode)
        {
            int i;
            lock (lockThis)
            {
                for (i = 0; i < _MaxThNum; i++)
                {
                    if (_Id[i] == id)
                    {
                        if (forceMode)
                        {
                            //	スレッド強制終了
                            terminateThread_unLock(i);
                        }
                        else
                        {
                            //	切り離しだけ
                            setThreadTerminated_unLock(i);
                        }
                        return (i);
                    }
                }
            }
            return -1;
        }
    }
}
