/*
 * Guards an int value with a single ownership flag. Set either takes ownership at once and stores
 * its value, or queues an event paired with its value and waits for Free to hand ownership over.
 * Free clears the flag when no one waits; otherwise it writes the queue's top value and signals
 * that waiter. All flag, value and queue changes happen under one lock.
 */
using System.Threading;

namespace TorveNix
{
    public class SignalWaitInt
    {
        private readonly object _locker = new object();
        
        private bool _lockedNow = false;
        private int _value;

        /// <summary>
        /// Queue of waiting Set calls; each entry is an object array holding the waiter's event and
        /// its value.
        /// </summary>
        private TripleObj _order = new TripleObj(0,2,null);
        
        /////////////////////////////////////////////////////////////////////////
        public SignalWaitInt(int v)
        {
            _value = v;
        }
        
        /////////////////////////////////////////////////////////////////////////
        public bool Set(int v, bool force, int millisecondsTimeout)
        {
            try
            {
                lock (_locker)
                {
                    // Fast path: with no current owner, the caller becomes owner without waiting.
                    if ( _lockedNow == false )
                    {
                        _lockedNow = true;
                        _value = v;
                        return true;
                    }
                }

                int o = _order.NullIndex;
                
                AutoResetEvent are = new AutoResetEvent(false);
                object[] obj = new object[2];
                obj[0] = are;
                obj[1] = v;
                lock (_locker)
                {
                    o = _order.addAtLast(obj);
                }
                
                bool b = are.WaitOne(millisecondsTimeout);
                
                lock (_locker)
                {
                    // Re-checks after reacquiring the lock, so a Free that signalled just after
                    // the timeout still counts as a handover.
                    if (!b) b = are.WaitOne(0);
                    _order.delete(o);
                    // With force, the value is written whether or not a handover came, and the
                    // call reports true.
                    if ( force ) _value = v;
                }

                are.Close();

                if (force) return true;
                
                return b;
            }
            catch {}

            return false;
        }
        
        /////////////////////////////////////////////////////////////////////////
        public bool Free()
        {
            AutoResetEvent h = null;
            object[] val;
            lock (_locker) // LOCK.
            {
                if ( _lockedNow == false ) return false;
                
                // With no waiter, ownership is released; otherwise the flag stays true and passes
                // to the signalled waiter.
                if ( _order.Length < 1 )
                {
                    _lockedNow = false;
                    return true;
                }
                
                val = null;
                _order.getTop_nM(ref val, true); 
                h =  val[0] as AutoResetEvent;
                _value = (int)val[1];
                h.Set();
            }

            return true;
        }
        
        /////////////////////////////////////////////////////////////////////////

    } // end class SignalWaitInt
} // namespace TorveNix
