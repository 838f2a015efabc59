using System;
using System.Threading;
namespace TorveNix {
	/*.===============================.*
	 * [class] MonitoredLong          -
	 * [module book] lib/1:1:lib.util
	 *. =============================.*/
	public class MonitoredLong
		/* Simple locking of a long value, the long twin of MonitoredInt.
		* Mostly used for ticks: setTimeNow() stores KjTime.Now. */
		{
		private long _longv;
		public MonitoredLong( long iniv ) {
			_longv = iniv;
		}
		public long Value {
			get { lock( this ) { return _longv; } }
			set { lock( this ) { _longv = value; } }
		}
		/// <summary>
		/// Stores KjTime.Now and returns it.
		/// </summary>
		public long setTimeNow() {
			long t = KjTime.Now;
			lock( this ) { _longv = t; }
			return t;
		}
		/// <summary>
		/// Seconds since the stored ticks.
		/// </summary>
		public long readPastSec() {
			return KjTime.getDiff_tik2sec( Value );
		}
	}
}
