using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
namespace TorveNix {
	/*.========================.*
	 * [class] KjIopLateBind   -
	 * [class book] extendsR/BaseCls:interf:ctor=none/SimpleComponent:Library/1:1:none
	 *  Information Processing Late Binding functions class.
	 *.==========================.*/
	public class KjIopLateBind
		/* Late binding of native modules and their functions. */
		{
		/*Information Processing by Windows system*/
		[DllImport("kernel32", EntryPoint="LoadLibrary")]      public static extern IntPtr LoadLibrary(string lpLibFileName);
		[DllImport("kernel32", EntryPoint="FreeLibrary")]      public static extern bool FreeLibrary(IntPtr hLibModule);
		[DllImport("kernel32", EntryPoint="GetProcAddress")]   public static extern IntPtr GetProcAddress(IntPtr hModule, String lpProcName);
	}
	/*.===============================.*
	 * [class] TinyBitOperator                      -
	 * [module book] lib/1:1:lib.IO
	 *. =============================.*/
	public class TinyBitOperator
		/* popup bit data from *left* low-order byte/bit side */
		/* push bit data from *left* low-order byte/bit side */
		{
		private byte[] _src;// a set of data
		private int _srcStartIdx, _srcEndIdx;// range of _src
		private uint _bitBuffer;// buffer of bit data
		private int bits_in_buffer;// number of bit data
		public TinyBitOperator( )
			{ }
		/// <summary>
		/// Returns the lowest n bits without consuming them, or -1 only when too few bits are
		/// buffered and the source is exhausted.
		/// </summary>
		public int peekBits( int n ) { // popup  *left* low-order byte/bit side
			if( bits_in_buffer < n ) // if buffer is lack
				if( _srcStartIdx == _srcEndIdx ){// no more _src data
					return -1;
				}else{// there is more  _src data, so push 16 bits
					// Two source bytes are pushed per refill, low byte first, above the bits
					// already buffered. With 3 bits buffered and bytes 0x34, 0x12, the buffer
					// gains 0x1234 << 3. There is only one refill, so n should not exceed the
					// buffered count plus 16.
					_bitBuffer |= (uint)((((uint)_src[ _srcStartIdx++ ]) & 0xFF) | 
														((((uint)_src[ _srcStartIdx++ ]) & 0xFFU) << 8)) << bits_in_buffer;
					bits_in_buffer += 16;
				}
			return (int)( _bitBuffer & ((1 << n) - 1) );
		}
		public void disposeBufferedBits( int n ) {
			_bitBuffer >>= n;
			bits_in_buffer -= n;
		}
		/// <summary>
		/// Bits are discarded only on success, so a -1 result leaves the buffer untouched for a
		/// retry after more data is set.
		/// </summary>
		public int getBits( int n ) {
			int re = peekBits( n );
			if( re >= 0 ) disposeBufferedBits( n );
			return re;
		}
		public int BufferedBitCount {// number of bits in buffer
			get { return bits_in_buffer; } }
		public int AvailableBytes {// number of bytes that _src holds and buffer holds
			// Counts only whole buffered bytes. With 4 source bytes left and 13 bits buffered,
			// this gives 4 + 1 = 5.
			get { return _srcEndIdx - _srcStartIdx + (bits_in_buffer >> 3); }
		}
		/// <summary>
		/// With 13 bits buffered, 5 are dropped and 8 remain, so later reads and copyBytes start on
		/// a whole byte.
		/// </summary>
		public void clearByByteBoundary(){
			/* drops the remainder bits in the buffer so that it is aligned to a byte boundary */
			_bitBuffer >>= bits_in_buffer & 7;
			bits_in_buffer &= ~7;
		}
		public bool IsStartable {// true when all source data has been consumed
			get { return _srcStartIdx == _srcEndIdx; }
		}
		public bool copyBytes( byte[] output, int offset, int length, out int copiedLength ) {
			/* copies whole bytes: buffered bits first, then source bytes.
			if the buffered bits are not byte aligned, this function does not work
			*/
			copiedLength = -1;
			if( length < 0 ) return false;// input length is error
			if( (bits_in_buffer & 7) != 0 ){// byte alignment is not completed
				copiedLength = -2; return false;
			}
			int t_nzeroed = 0;// number of bytes copied from the bit buffer
			// Buffered bytes come out before any source bytes, keeping the stream order.
			while( bits_in_buffer > 0 && length > 0 ){// buffered bytes remain and output space is left
				output[ offset++ ] = (byte)_bitBuffer;
				_bitBuffer >>= 8;
				bits_in_buffer -= 8;
				length--;
				t_nzeroed++;
			}
			if( length == 0 ){ copiedLength = t_nzeroed; return true; }// does not need supply from _src buffer
			int aa = _srcEndIdx - _srcStartIdx;
			if( length > aa ) // not fill the output area
				length = aa;
			Array.Copy( _src, _srcStartIdx, output, offset, length );
			_srcStartIdx += length;
			if( ((_srcStartIdx - _srcEndIdx) & 1) != 0 ) {
				_bitBuffer = ((uint)_src[ _srcStartIdx++ ] & 0xFFU);// odd residual byte goes to the bit buffer
				bits_in_buffer = 8;
			}
			copiedLength = t_nzeroed + length;
			return true;
		}
		public void Reset() {
			_bitBuffer = (uint)(_srcStartIdx = _srcEndIdx = bits_in_buffer = 0);
		}
		public bool setSourceData( byte[] buf, int off, int len )
			/* sets a byte array to _src */
			{
			// Replacing the source while bytes remain would lose them, so new data is accepted
			// only after the old range is drained.
			if( _srcStartIdx < _srcEndIdx ) return false;// previous source data is not consumed yet
			int idx_t = off + len;
			// The off > idx_t test also rejects a negative len.
			if( (off < 0) || ( off > idx_t ) || ( idx_t > buf.Length ) ){
				return false;// illegal offset or length
			}
			// An odd head byte moves into the bit buffer so the rest has even length. peekBits
			// reads two bytes per refill and must never step past _srcEndIdx.
			if( (len & 1)!= 0 ) {// odd length: the head byte goes to the bit buffer
				_bitBuffer |= ((uint)buf[ off++ ] & 0xFFU) << bits_in_buffer;
				bits_in_buffer += 8;
			}
			_src = buf;
			_srcStartIdx = off;
			_srcEndIdx = idx_t;
			return true;
		}
	}
	/*.===============================.*
	 * [class] MonitoredInt           -
	 * [classbook]
	 * [module book] lib/1:1:lib.util
	 *. =============================.*/
	public class MonitoredInt
		/* Simple locking of an int value.
		* no timeout system; simple set-if and read functions are offered.  */
		{
		private int _intv, _init;
		private bool _spinCheckingNow;
		public MonitoredInt( int iniv = 0 ) {
			_intv = iniv; _init = iniv;
		}
		public MonitoredInt( bool trueFalse ) {
			if( trueFalse ){
				_intv = 1; _init = 1;
			}else{
				_intv = 0; _init = 0;
			}
		}
		/// <summary>
		/// The lock is released during each 10 ms sleep so other threads can change the value.
		/// _spinCheckingNow tells readAndSetBlock_pLow that a waiter is polling.
		/// </summary>
		public int setAifB_spinWait( int blockNum, int maxWaitMsec, bool forceYes, int valA, int valB ) {
			/* waits while the value is "blockNum", up to maxWaitMsec.
			 * if the wait ended in time and the old value is "valB",
			 * it sets "valA" and returns "valA"; otherwise it returns the old value.
			 * if the wait timed out and forceYes=True, it sets and returns "valA",
			 * otherwise it just reads the value.
			 */
			int bNum = blockNum;
			Monitor.Enter( this );
			// If maxWaitMsec is zero or negative, no wait happens and the forceYes branch below
			// decides the result.
			if(0 < maxWaitMsec) {
				_spinCheckingNow = true;
				while(0 < maxWaitMsec) {
					if(_intv != bNum){ break; }
					Monitor.Exit( this );
					try{
						Thread.Sleep( 10 );
						maxWaitMsec -= 10;
					}catch{
					}
					Monitor.Enter( this );
				}
				_spinCheckingNow = false;
			}
			// A positive remainder means the value left blockNum before time ran out. A timeout
			// brings the remainder to zero or below.
			if( 0 < maxWaitMsec){
				int valOld_v = _intv;
				if(_intv == valB) {
					_intv = valA;// set
					Monitor.Exit( this );
					return valA;
				}else{
					Monitor.Exit( this );
					return valOld_v;
				}
			}
			// wait time is zero
			if(forceYes){
				_intv = valA;
				Monitor.Exit( this );
				return valA;
			}
			bNum = _intv;
			Monitor.Exit( this );
			return bNum;
		}
		public int readAndSetBlock( int blockNum ){
			Monitor.Enter( this );
			int re = _intv;
			if(_intv != blockNum) _intv = blockNum;
			Monitor.Exit( this );
			return re;
		}
		/* low priority variant: gives way once to a spin waiting caller before locking
		*/
		public int readAndSetBlock_pLow( int blockNum ){
			Monitor.Enter( this );
			// A spin waiter is given one 20 ms pause to take the lock first. No check is made that
			// it did.
			if(_spinCheckingNow){
				Monitor.Exit( this );
				Thread.Sleep( 20);
				Monitor.Enter( this );
			}
			int re = _intv;
			if(_intv != blockNum) _intv = blockNum;
			Monitor.Exit( this );
			return re;
		}
		public int readAndSet( int setValue ) {
			Monitor.Enter( this );
			int re = _intv;
			_intv = setValue;
			Monitor.Exit( this );
			return re;
		}
		/// <summary>
		/// Only exactly 1 counts as true here, while asBool treats any nonzero value as true. A
		/// value like 2 is neither isTrue nor isFalse.
		/// </summary>
		public bool isTrue {
			get{
				Monitor.Enter( this );
				int vv = _intv;
				Monitor.Exit( this );
				if(vv == 1) return true;
				return false;
			}
		}
		public bool isFalse {
			get{
				Monitor.Enter( this );
				int vv = _intv;
				Monitor.Exit( this );
				if(vv == 0) return true;
				return false;
			}
		}
		public int readAndAdd( int adder ) {
			Monitor.Enter( this );
			int re = _intv;
			_intv += adder;
			Monitor.Exit( this );
			return re;
		}
		/// <summary>
		/// The first letter of ifOver picks the overflow rule: 's' clamps to max, 'i' resets to the
		/// constructor value. Any other letter leaves the overflowed sum in place. The old value is
		/// always returned.
		/// </summary>
		public int readAndAdd( int adder, int max, string ifOver ) {
			Monitor.Enter( this );
			int re = _intv;
			_intv += adder;
			if(_intv > max) {
				if(ifOver[ 0 ] == 's') _intv = max;
				if(ifOver[ 0 ] == 'i') _intv = _init;
			}
			Monitor.Exit( this );
			return re;
		}
		/// <summary>
		/// The max rule is applied first, then the min rule, with the same letters. After an 'i'
		/// reset, the initial value is itself checked against min.
		/// </summary>
		public int readAndAdd( int adder, int min, int max, string ifOver  ) {
			Monitor.Enter( this );
			int re = _intv;
			_intv += adder;
			if(_intv > max) {
				if(ifOver[ 0 ] == 's') _intv = max;
				if(ifOver[ 0 ] == 'i') _intv = _init;
			}
			if(_intv < min){
				if(ifOver[ 0 ] == 's') _intv = min;
				if(ifOver[ 0 ] == 'i') _intv = _init;
			}
			Monitor.Exit( this );
			return re;
		}
		public int set_flags( int flags ){
			int re;
			Monitor.Enter( this );
			_intv |= flags;
			re = _intv;
			Monitor.Exit( this );
			return re;
		}
		public int toggle_flags( int flags ) {// XOR
			int re;
			int bits = 1;
			Monitor.Enter( this );
			// Flips each bit set in flags, so the result equals _intv ^ flags.
			for( int cc=0; cc<32; cc++) {
				if((flags & bits) == bits){
					if((_intv & bits) == bits){ _intv &= ~bits; }
					else _intv |= bits;
				}
				bits <<= 1;
			}
			re = _intv;
			Monitor.Exit( this );
			return re;
		}
		public int clear_flags( int flags ) {
			int re;
			flags = ~flags;
			Monitor.Enter( this );
			_intv &= flags;
			re = _intv;            Monitor.Exit( this );
			return re;
		}
		public void add( int adder ) {
			Monitor.Enter( this );
			_intv += adder;
			Monitor.Exit( this );
		}
		public int addAndRead(int adder) {
			int re;
			Monitor.Enter( this );
			_intv += adder;
			re = _intv;
			Monitor.Exit( this );
			return re;
		}
		public int addAndRead( int adder, int min, int max) {
			int re;
			Monitor.Enter( this );
			_intv += adder;
			if(_intv < min) _intv = min; 
			else if(_intv > max) _intv = max;
			re = _intv;
			Monitor.Exit( this );
			return re;
		}
		public int Value {
			get{
				Monitor.Enter( this );
				int re = _intv;
				Monitor.Exit( this );
				return re;
			}
			set{
				Monitor.Enter( this );
				_intv = value;
				Monitor.Exit( this );
			}
		}
		public void init() {
			Monitor.Enter( this );
			_intv = _init;
			Monitor .Exit( this );
		}
		public bool setIfZero( int newVal ) {
			bool re = false;
			Monitor.Enter( this );
			if(_intv == 0) {
				_intv = newVal;
				re = true;
			}
			Monitor.Exit( this );
			return re;
		}
		/// <summary>
		/// The elapsed time is the sum of the sleep intervals, not the wall clock. Lock waits make
		/// the real time longer. A totalWaitMsec of 0 checks once and then applies the forceYes
		/// rule.
		/// </summary>
		public bool setAifB_waiting( int a, int b, int totalWaitMsec, int intervalMsec, bool forceYes ) {
			int s = 0;
			Monitor.Enter( this );
			while( true ){
				if( _intv == b ){
					_intv = a;
					break;
				}
				if(s >= totalWaitMsec) {
					if(!forceYes){
						Monitor.Exit( this );
						return false;
					}
					_intv = a;
					Monitor.Exit( this );
					return true;
				}
				Monitor.Exit( this );
				Thread.Sleep( intervalMsec );
				s += intervalMsec;
				Monitor.Enter( this );
			}
			Monitor.Exit( this );
			return true;
		}
		/// <summary>
		/// Same pattern as setAifB_waiting, with a fixed 5 ms poll, waiting for the value to differ
		/// from b.
		/// </summary>
		public bool setAnotB_waiting( int a, int b, int msec, bool forceYes ) {
			const int interval = 5;// sleep interval in ms
			int s = 0;
			Monitor.Enter( this );
			while(true){
				if(_intv != b){
					_intv = a;
					break;
				}
				if(s >= msec) {
					if(!forceYes){
						Monitor.Exit( this );
						return false;
					}
					_intv = a;
					Monitor.Exit( this );
					return true;
				}
				Monitor.Exit( this );
				Thread.Sleep( interval );
				s += interval;
				Monitor.Enter( this );
			}
			Monitor.Exit( this );
			return true;
		}
		public void setBool_if( int if_intv_is_thisValue, ref bool target_bool, bool target_value ) {
			Monitor.Enter( this );
			try{
				if( _intv == if_intv_is_thisValue )
					target_bool = target_value;
			}catch{
			}
			Monitor.Exit( this );
		}
		public bool setAifB( int a, int b ) {
			bool re = false;
			Monitor.Enter( this );
			if(_intv == b) {
				_intv = a;
				re = true;
			}
			Monitor.Exit( this );
			return re;
		}
		public bool setAifNotB( int a, int b ) {
			bool re = false;
			Monitor.Enter( this );
			if(_intv != b) {
				_intv = a;
				re = true;
			}
			Monitor.Exit( this );
			return re;
		}
		public int setAifAbove( int a, int if_above ){
			int re = if_above;
			Monitor.Enter( this );
			if(_intv > if_above) {
				re = _intv; _intv = a;
			}
			Monitor.Exit( this );
			return re;
		}
		public bool asBool() {
			Monitor.Enter( this );
			int v0 = _intv;
			Monitor.Exit( this );
			if(v0 == 0) return false;
			return true;
		}
		public void setTrue() {
			Monitor.Enter( this );
			_intv = 1;
			Monitor.Exit( this );
		}
		public void setFalse() {
			Monitor.Enter( this );
			_intv = 0;
			Monitor.Exit( this );
		}
		public bool setTrueIfFalse() {
			bool re = false;
			Monitor.Enter( this );
			if( _intv == 0 ) {
				_intv = 1;
				re = true;
			}
			Monitor.Exit( this );
			return re;
		}
		public bool setFalseIfTrue() {
			bool re = false;
			Monitor.Enter( this );
			if( _intv == 1 ) {
				_intv = 0;
				re = true;
			}
			Monitor.Exit( this );
			return re;
		}
		/// <summary>
		/// These lock the same monitor the other members use, so a caller can group several calls
		/// atomically. Every mLock needs a matching mUnlock on the same thread.
		/// </summary>
		public void mLock() {
			Monitor.Enter( this );
		}
		public void mUnlock() {
			Monitor.Exit( this );
		}
		/// <summary>
		/// Acts as a simple acquire: it waits for 0 and sets 1 under the lock, so only one caller
		/// passes per release. It polls every 50 ms with no timeout.
		/// </summary>
		public void waitForFalse() {
			while(true) {
				Monitor.Enter( this );
				if( _intv == 0 ) {
					_intv = 1;
					Monitor.Exit( this );
					break;
				}
				Monitor.Exit( this );
				Thread.Sleep( 50 );
			}
		}
	}
	/*.===============================.*
	 * [class] IntRosary                            -
	 * [module book] lib/1:0:III.mt.thread
	 *. =============================.*/
	public class IntRosary
		/*  expandable int array
		 */
		{
		private int[] _array;
		private int _maxPos;// highest index that was set, -1 when empty
		private int _length;
		private int _def_value;
		private DbgLog _log;
		private bool _logF;
		private System.Threading.Mutex _mtx;
		public IntRosary( int baseLength, int def_value = 0 ) {
			_log = null; _logF = false;
			// A minimum capacity of 16 means growth only starts at index 16 or higher.
			if( baseLength < 16 ) baseLength = 16;
			_length = baseLength;
			_def_value = def_value;
			_array = new int[ baseLength ];
			for( int cc=0; cc < baseLength; cc++ ) {
				_array[ cc ] = def_value;
			}
			_maxPos = -1;
			_mtx = new System.Threading.Mutex();
		}
		public void set_log( DbgLog s ) {
			_log = s;
			_logF = true;
			log( "[LOGGING START] _length=\"" + _length.ToString() + "\" " );
		}
		private void log( string str ) {
			if(_log == null) return;
			_log.wLog( "[IntRosary]" + str );
		}
		private void eLog( string str, System.Exception ex ) {
			if( _log == null ) return;
			_log.wLog( "[!][IntRosary]" + str );
			if(ex != null) {
				_log.wLog( " Exception Inf:" + ex.ToString() );
			}
		}
		public void mLock() {
			// The Mutex is owned by the thread that waits on it, so mUnlock must run on the same
			// thread.
			_mtx.WaitOne();
		}
		public void mUnlock() {
			_mtx.ReleaseMutex();
		}
		public int this[ int index ] {
			/* operator index notation */
			get {
				// Reads past the highest set index return the default value, even where the array
				// has room.
				if( index >= Length ) return _def_value;
				return _array[ index ];
			}
			set { setV( index, value ); }
		}
		public int setV( int index, int int_value ) {
			/* returns old value. when the area is extended, returns _def_value. a negative index appends */
			int re, cc;
			int [] arr;
			int newLength;
			// A negative index appends just after the highest set index.
			if(index < 0) {
				index = _maxPos + 1;
			}
			if(index < _length) {
				re = _array[ index ];
				_array[ index ] = int_value;
				if(index > _maxPos) _maxPos = index;
				if(_logF) {
					log( "[setV] index=" + index.ToString() + " value=" + int_value.ToString() + " _maxPos=" + _maxPos.ToString() + " oldValue=" + re.ToString() );
				}
				return re;
			}
			// Capacity doubles from the requested index, not from the old length. Setting index 20
			// on a 16-slot array gives 40 slots.
			newLength = index;
			newLength <<= 1;
			if(_logF) {
				log( "[setV] index=" + index.ToString() + " _length=" + _length.ToString() + " ; Extends area.  new_length=" + newLength );
			}
			arr = new int[ newLength ];
			for( cc = 0; cc < _length; cc++ ) {
				arr [ cc ] = _array[ cc ];
			}
			for( cc = _length; cc < newLength; cc++ ) {
				arr[ cc ] = _def_value;
			}
			arr[ index ] = int_value;
			_array = arr;
			// Every grown index is beyond the old capacity, which is at least _maxPos + 1, so it
			// becomes the new highest index.
			_maxPos = index;
			_length = newLength;
			return _def_value;
		}
		public void append( int int_value ) {
			/* adds to end of available indexes */
			setV( -1, int_value );
		}
		public int Length {// highest index that was set + 1
			get { return _maxPos + 1; }
		}
		/// <summary>
		/// Returns the used length only when no slot up to it still holds the default value;
		/// otherwise it returns -1. Gaps left by sparse setV calls count as unset.
		/// </summary>
		public int check() {
			int cc;
			int len = Length;
			for( cc = 0; cc < len; cc++ ) {
				if(_array[ cc ] == _def_value)
					return -1;
			}
			return len;
		}
		public int find( int v ) {
			int len = Length;
			for( int cc=0; cc<len; cc++ ) {
				if(_array[ cc ] == v)
					return cc;
			}
			return -1;
		}
		public bool asBool( int index ){
			if(this[ index ] == 0) return false;
			return true;
		}
	}
	/*.========================.*
	 * [class] KjIopUniString    -
	 * [class book] extendsR/BaseCls:KjLog/Unicode String Enabled Character Stream Class
	 *  Unicode string controlling class.
	 *	It copies a managed string to unmanaged memory as a UNICODE_STRING structure, and frees them.
	 *------------------
	 *	The call sequence is as follows.
	 *	(1) ctor  + param receiving the character string. no unmanaged memory is made.
	 *	(2) freeALL   -->    StructBuf and StringBuf are released
	 *	(3) get_struct....... the string and the UnicodeString structure are copied to unmanaged memory, and the structure pointer is returned.
	 *.==========================.*/
	public class KjIopUniString
		{
		private IntPtr _structBuf = IntPtr.Zero;// unmanaged UnicodeString structure
		private string _str;
		private IntPtr _stringBuf = IntPtr.Zero;// unmanaged copy of _str
		public KjIopUniString( string str )
			{
			_str = str;
			}
		/// <summary>
		/// The finalizer frees both unmanaged blocks if the owner never called freeALL.
		/// </summary>
		~KjIopUniString()
			{
			freeALL();
			}
//[public method]//
		public void freeALL()
			{
			if( _stringBuf != IntPtr.Zero ){
				try{
					Marshal.FreeHGlobal( _stringBuf );
				}catch{
					;
				}
				_stringBuf = IntPtr.Zero;
				}
			if( _structBuf != IntPtr.Zero ){
				try{
					Marshal.FreeHGlobal( _structBuf );
				}catch{
					;
				}
				_structBuf = IntPtr.Zero;
				}
			}
		public IntPtr get_struct()
			// copy the string and the structure to unmanaged memory & return the structure pointer to be passed to native code.
			{
			UnicodeString uStr;
			uStr = new UnicodeString();
			// Earlier buffers are released first, so repeated calls do not leave older copies
			// allocated. A pointer from a previous call is invalid after this.
			freeALL();// conflict  clear
			// A null string yields a structure with zero lengths and a zero buffer, and still
			// returns a valid structure pointer.
			if( _str == null ){// in case of null
				uStr.length = 0;
				uStr.maxLength = uStr.length;
				uStr.buffer = IntPtr.Zero;
			}else{
				try{
					_stringBuf = Marshal.StringToHGlobalUni( _str );
				}catch{;
				}
				if( _stringBuf == IntPtr.Zero ) return IntPtr.Zero;// general error
				// UNICODE_STRING lengths are in bytes without the terminator. "abc" gives 6. The
				// ushort cast wraps for strings over 32767 chars.
				uStr.length = ( ushort )( _str.Length << 1 );
				uStr.maxLength = uStr.length;
				uStr.buffer = _stringBuf;
			}
			// substitute structure
			try{
				_structBuf = Marshal.AllocHGlobal( Marshal.SizeOf( uStr ) );
			}catch{
				;
			}
			if( _structBuf == IntPtr.Zero ){// general error
				freeALL();
				return IntPtr.Zero;
			}
			bool error = false;
			try{
				Marshal.StructureToPtr( uStr, _structBuf , false );
			}catch{
				error = true;
			}
			if( error ){
				freeALL();
				return IntPtr.Zero;
			}
			return _structBuf;
			}
// ---- [public struct] ---- *
		[StructLayout( LayoutKind.Sequential, CharSet=CharSet.Unicode)]
			public struct UnicodeString
			{
			public ushort length;
			public ushort maxLength;
			public IntPtr buffer;// freed at freeALL( )
			}
		}
	/*.========================.*
	 * [class] KjIopAlloc    -
	 * [module book] IoP/1:0:III.mem!
	 *  management of dynamic memory and unmanaged object .   dispose
	 *.==========================.*/
	public class KjIopAlloc: TripleObj
		/* keeps unmanaged memory, COM objects and handles
		*  and releases them at freeAll( ) or at finalization.
		*====================================*/
		{
		private StringUtil _handles;
		/// <summary>
		/// Each entry is a row of three objects: column 0 holds the pointer or object, column 1 the
		/// size or name, and column 2 the kind, where null marks HGlobal memory and "COM" marks a
		/// COM object.
		/// </summary>
		public KjIopAlloc( ) : base( 0, 3, null )
			{
			_mDLGupr = new isUpperRange_DLG( dlg_isUpperRange );
			_mDLGlwr = new isLowerRange_DLG( dlg_isLowerRange );
			_mDLGrel = new isRelatingRange_DLG( dlg_isRelatingRange );
			_mDLGinc = null;
			_mDLGequ = new isEquals( dlg_isEquals );
			_mDLGmch = new isMatchByTwoObjs( dlg_isMatchByTwoObjs );
			_mDLGfnd = null;
			_mDLG2 = new writeToFile_DLG( dlg_writeToFile );
			_mDLGisA = new isMatchTypeA( dlg_isMatchTypeA );
			_mDLGisB = new isMatchTypeB( dlg_isMatchTypeB );
			}
// ---- [protected method] ---- *
		protected bool dlg_isUpperRange( object u0, object u1, object[,] objx, int lIdx ){
			return true;
		}
		protected bool dlg_isLowerRange( object u0, object u1, object[,] objx, int lIdx ){
			return true;
		}
		protected bool dlg_isRelatingRange( object u0, object u1, object[,] objx, int lIdx ){
			return true;
		}
		protected bool dlg_isEquals( object[] objs, object[,] objx, int lIdx ){
			return true;
		}
		protected bool dlg_isMatchByTwoObjs( object A, object B, object[,] objx, int lIdx ){
			if(!dlg_isMatchTypeA( A, objx, lIdx ) ) return false;
			if(!dlg_isMatchTypeB( B, 1, objx, lIdx ) ) return false;
			return true;
		}
		protected bool dlg_writeToFile( KjLog kjw, string apd, object[,] objx, int[] tIdxs, int lIdx ){
			return true;
		}
		/// <summary>
		/// Matches when both are null or both hold the same IntPtr. A non-IntPtr value fails the
		/// cast and counts as a mismatch.
		/// </summary>
		protected bool dlg_isMatchTypeA( object A, object[,] objx, int lIdx ){
			if(A == null && objx[ lIdx,0 ] == null ) return true;
			if(A == null || objx[ lIdx,0 ] == null ) return false;
			try{
				IntPtr p0 = (IntPtr)A;
				IntPtr p1 = (IntPtr)objx[ lIdx,0 ];
				if(p0 == p1) return true;
			}catch{}
			return false;
		}
		/// <summary>
		/// Compares the stored int in column 1. A null on either side never matches.
		/// </summary>
		protected bool dlg_isMatchTypeB( object B, int option, object[,] objx, int lIdx ){
			if(B == null || objx[ lIdx,1 ] == null ) return false;
			try{
				int p0 = (int)B;
				int p1 = (int)objx[ lIdx,1 ];
				if(p0 == p1) return true;
			}catch{}
			return false;
		}
//[PUBLIC METHOD]//
		~KjIopAlloc()
			{
			freeAll();
			}
		/// <summary>
		/// No zero fill, so the contents start undefined. Use AllocHGlobal when the native side
		/// expects zeros.
		/// </summary>
		public IntPtr AllocHGlobal_notZeroClear( int sz)
			/*  dynamic memory allocation * returns IntPtr.Zero when size is less than 1 or allocation was an error */
			{
			IntPtr re = IntPtr.Zero;
			if( sz < 1 ) return re;// param sz is an error.
			try{
				re = Marshal.AllocHGlobal( sz );
			}catch{
				;
			}
			if(re != IntPtr.Zero) {
				object[] tMem = getObjectArray( re, sz, null );
				addAtLast( tMem );
			}
			return re;
			}
		public IntPtr AllocHGlobal( int sz)
			/*  dynamic memory allocation, zero cleared * returns IntPtr.Zero when size is less than 1 or allocation was an error */
			{
			IntPtr re = IntPtr.Zero;
			if( sz < 1 ) return re;// param sz is an error.
			try{
				re = Marshal.AllocHGlobal( sz );
			}catch{
				;
			}
			if(re != IntPtr.Zero) {
				try{
					KjIopK32.ZeroMemory( re, sz );// working memory is cleared 
				}catch{
					;
				}
				object[] tMem = getObjectArray( re, sz, null );
				addAtLast( tMem );
			}
			return re;
			}
		public void freeAll()
			// all allocated memory, COM objects and registered handles are released
			{
			while(true) {
				string oStr;
				object[] objs = null;
				int lIdx = getTop_nM( ref objs, true );
				if(lIdx == NullIndex) break;
				// Rows are taken from the list one by one until it is empty. The kind column
				// decides how each row is released, and rows of any other kind are only dropped.
				if(objs[ 2 ] == null) {// unmanaged memory of IntPtr type
					try {
						IntPtr p1 = (IntPtr)objs[ 0 ];
						Marshal.FreeHGlobal( p1 );
					}catch{
						;
					}
					continue;
				}
				oStr = objs[ 2 ] as string;
				if(oStr != null) {
					if(oStr.Equals( "COM" )) {// COM object
						try {
							Marshal.ReleaseComObject( objs[ 0 ] );
						}catch{;}
					}
				}
			}
			// Handles are closed after memory and COM objects. The index returned by getTop is
			// passed to CloseHandle as the handle value.
			if(_handles != null) {
				string rStr = null;
				while(true) {
					int lIdx = _handles.getTop( ref rStr, true, false );
					if(lIdx == _handles.NullIndex) return;
					try {
						KjIopK32.CloseHandle( lIdx );
					}catch{
						;
					}
				}
			}
		}
		/// <summary>
		/// Handles are kept in a separate list that is created on first use and closed at the end
		/// of freeAll.
		/// </summary>
		public void registHandle( int handle, string str ) {
			/* registers a handle to be closed at freeAll( ) */
			if(_handles == null)
				_handles = new StringUtil( null, 0 );
			_handles.putNS( handle, str );
		}
		public IntPtr StructureToPtr( object struc, out int sz )
			// safe dynamic memory copy of a structure
			{
			sz = 0;
			try{
				sz = Marshal.SizeOf( struc );
			}catch{
				;
			}
			if( sz < 1 ) return IntPtr.Zero;
			// The buffer comes from AllocHGlobal, so it is zeroed and tracked, and freeAll
			// releases it.
			IntPtr ip = AllocHGlobal( sz );
			if( ip == IntPtr.Zero ) return IntPtr.Zero;// allocation error
			bool error = false;
			try{
				Marshal.StructureToPtr( struc, ip, false );
				error = true;
			}catch{
			}
			if( error == false) {
				try{
					FreeHGlobal( ip );
				}catch{;}
				return IntPtr.Zero;
			}
			return ip;
			}
		public IntPtr toAnsiStr(string str) {
			try{
				/* unmanaged ANSI string is generated and kept by this manager.*/
				int l = str.Length + 1;
				if(l < 1) return IntPtr.Zero;
				IntPtr re = Marshal.StringToHGlobalAnsi( str );
				object[] objy = getObjectArray( re, l );
				addAtLast( objy );
				return re;
			}catch{
				;
			}
			return IntPtr.Zero;
		}
		public IntPtr toUnmanagedStr(string str)
			/* unmanaged unicode string is generated and kept by this manager. an empty string returns IntPtr.Zero */
			{
			try{
				// The size is taken in UTF-16 bytes plus one, so "ab" is recorded as 5. An empty
				// string returns IntPtr.Zero and allocates nothing.
				int l = System.Text.Encoding.Unicode.GetBytes( str ).Length;
				if(l < 1) return IntPtr.Zero;
				l++;
				IntPtr re = Marshal.StringToHGlobalUni( str );
				object[] objy = getObjectArray( re, l );
				addAtLast( objy );
				return re;
			}catch{
				;
			}
			return IntPtr.Zero;
			}
		public static int SizeOf( Type struc ) {
			try{
				return Marshal.SizeOf( struc );
			}catch{
				;
			}
			return 0;
		}
		public IntPtr StructureBuffer( Type struc, out int sz )
			// the area of Structdata is allocated, and its pointer is returned
			{
			sz = 0;
			try{
				sz = Marshal.SizeOf( struc  );
			}catch{;
			}
			if( sz < 1 ) return IntPtr.Zero;// it is error parameter because of struc
			IntPtr re = AllocHGlobal( sz );
			if( re == IntPtr.Zero ) return IntPtr.Zero;
			return re;
			}
		/// <summary>
		/// The block is zeroed, so the pointer it holds starts as null.
		/// </summary>
		public IntPtr getPointerOfPointer() 
			/** * allocates an area for one pointer
			 * please using FreeHGlobal( )  */
			{
			return AllocHGlobal( IntPtr.Size );
			}
		/// <summary>
		/// Only pointers registered with this manager are freed. Any other pointer returns false
		/// and is left alone, which avoids a double free of foreign memory.
		/// </summary>
		public bool FreeHGlobal( IntPtr ptr ) {
			/* frees managed memory */
			object[] objs = null;
			// The row is deleted before the memory is freed, so freeAll cannot release this
			// pointer a second time.
			int lIdx = getIndexAndMembers_byTypeA( ptr, ref objs );
			if(lIdx == NullIndex) return false;
			delete( lIdx );
			try{
				Marshal.FreeHGlobal( ptr );
			}catch{}
			return true;
		}
	//static----
		public static byte[] copyToByte( IntPtr ptr, int offs, int sz )
			// copy the data which the pointer indicates to a managed array
			{
			if( ptr == IntPtr.Zero ) return null;
			if( sz < 1 ) return null;
			byte[] re = new byte[ sz ];
			// The offset is added as 64-bit, so the address is not truncated in a 64-bit process.
			IntPtr ar1 = new IntPtr( ptr.ToInt64() + offs );
			bool error = false;
			try{
				Marshal.Copy( ar1, re, 0, sz );
				error = true;
			}catch{;
			}
			if( error == false ) {
				return null;// Marshal.Copy failed
			}
			return re;
			}
		/// <summary>
		/// Little-endian as stored in memory. uint.MaxValue is returned on a zero pointer or a copy
		/// failure.
		/// </summary>
		public static  uint readUint32( IntPtr ptr, int offset ) {
			try{
				byte[] buf = copyToByte( ptr, offset, 4 );
				if(buf == null) return uint.MaxValue;
				return BitConverter.ToUInt32( buf, 0 );
			}catch{
				;
			}
			return uint.MaxValue;
		}
		/// <summary>
		/// The bytes are reversed so the value reads as big-endian. Bytes 00 00 01 02 give 258.
		/// uint.MaxValue also marks failure, so a real 0xFFFFFFFF cannot be told apart.
		/// </summary>
		public static uint readUint32_nbo( IntPtr ptr, int offset ) {
			try{
				byte[] buf = new byte[ 4 ];// network byte order
				buf[ 3 ] = Marshal.ReadByte( ptr, offset );
				buf[ 2 ] = Marshal.ReadByte( ptr, offset + 1 );
				buf[ 1 ] = Marshal.ReadByte( ptr, offset + 2 );
				buf[ 0 ] = Marshal.ReadByte( ptr, offset + 3 );
				return BitConverter.ToUInt32( buf, 0 );
			}catch{;
			}
			return uint.MaxValue;
		}
		public static  ushort readUint16( IntPtr ptr, int offset ) {
			try{
			byte[] buf = copyToByte( ptr, offset, 2 );
			if(buf == null) return ushort.MaxValue;
			return BitConverter.ToUInt16( buf, 0 );
			}catch{;}
			return ushort.MaxValue;
		}
		/// <summary>
		/// Big-endian read: bytes 01 02 give 258. ushort.MaxValue signals a failure.
		/// </summary>
		public static ushort readUint16_nbo( IntPtr ptr, int offset ){
			try{
				byte[] buf = new byte[ 2 ];
				buf[ 1 ] = Marshal.ReadByte( ptr, offset );
				buf[ 0 ] = Marshal.ReadByte( ptr, offset + 1 );
				return BitConverter.ToUInt16( buf, 0 );
			}catch{
				;
			}
			return ushort.MaxValue;
		}
	// for COM objects
		public bool registComObject( object comObj , string name) {
			if(comObj == null) return false;
			object[] objx = getObjectArray( comObj, name, "COM" );
			put_nM( objx );
			return true;
		}
	}
	}
