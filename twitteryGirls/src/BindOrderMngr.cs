/*
 * Hands out one shared MonitoredInt counter per grid index, creating it at zero on first request;
 * indexes 1 and 2 exist from construction.
 */
using System;
using System.Collections;
using TorveNix;

namespace twitteryGirls
{
    public class BindOrderMngr
    {
        /// <summary>
        /// Keys are boxed int grid indexes; values are the MonitoredInt counters returned by get.
        /// </summary>
        private Hashtable _bindOrders = new Hashtable(16);

        public BindOrderMngr()
        {
            MonitoredInt obj1 = new MonitoredInt(0);
            _bindOrders.Add(1, obj1);
            MonitoredInt obj2 = new MonitoredInt(0);
            _bindOrders.Add(2, obj2);
        }

        /// <summary>
        /// イベント毎に bindOrder値を順番に引き出す
        /// </summary>
        public MonitoredInt get(int dgridIndex)
        {
            try
            {
                MonitoredInt moInt;
                // Lookup and insertion share one lock on SyncRoot, so two callers asking for a new
                // index at once get the same object. An existing entry that is not a MonitoredInt
                // makes Add throw, and the catch returns null.
                lock (_bindOrders.SyncRoot)
                {
                    if (_bindOrders.Contains(dgridIndex))
                    {
                        moInt = _bindOrders[dgridIndex] as MonitoredInt;
                        if (moInt != null) return moInt;
                    }

                    moInt = new MonitoredInt(0);
                    _bindOrders.Add(dgridIndex, moInt);
                    return moInt;
                }
            }
            catch
            {
                return null;
            }
        }

    }
}
