/*
 * Runs a background thread that polls a NetworkStream every 10 ms and passes each chunk it reads
 * to a shared BindataUtil buffer. Callers on other threads peek at that buffer as ASCII and wait,
 * by sleeping and re-checking, for a prefix, a substring, a line ending, or a quiet period with no
 * reads. The receive thread and the waiters share _bu, _readTime, _initialRecv, _theEnd and _th. A
 * null _th or a true _theEnd tells waitForRecvAll that receiving has stopped. Dispose stops the
 * thread and drops the stream and buffer, so no method that reads _bu or _ns should run after it.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Threading;

using TorveNix;

namespace KjTcpIp
{
	public class NsReceiver
	{
		NetworkStream _ns;
		DbgLog _log;
		/// <summary>
		/// Set only by Dispose. It ends the _recv loop and makes waitForRecvAll return true.
		/// </summary>
		bool _theEnd;
		Thread _th;
		bool _initialRecv;

		BindataUtil _bu = new BindataUtil( null, 0 );

		/// <summary>
		/// Stays -1 until the first read, and waitForRecvAll uses its own start time in that case.
		/// </summary>
		MonitoredLong _readTime = new MonitoredLong( -1 );
		public MonitoredLong InitialRecvTime = new MonitoredLong(0);

		bool _disposed = false;

		public NsReceiver( DbgLog log, NetworkStream ns )
		{
			_log = log;
			_ns = ns;

			_th = new Thread( new ThreadStart( _recv ) );
			if ( _th != null ) {
				_th.IsBackground = true;
				_th.Start();
			}
		}

		~NsReceiver()
		{
			Dispose();
		}

		public DbgLog Log {
			set {
				_log = value;
			}

			get {
				return _log;
			}
		}

		void log( string str )
		{
			if ( _log == null )
				return;

			_log.wLog( "[NsReceiver]" + str );
		}

		void eLog( string str, Exception ex )
		{
			if ( _log == null )
				return;
			_log.wLog( "[!][NsReceiver]" + str );
			if ( ex != null )
				_log.wLog( " Exception Inf:" + ex.ToString() );
		}

		void _recv()
		{
			string kLabel = "[_recv]";
			int n;

			log( kLabel + KjString.str_Enter );
			while ( !_theEnd ) {
				n = 0;
				try {
					if ( _ns.DataAvailable ) {
						log( kLabel + " Let's Read()..." );
						// The time is stamped before Read. The quiet period in waitForRecvAll is
						// therefore measured from the start of the latest read.
						_readTime.setTimeNow();		// 受信時刻記録
						byte[] bu = new byte[ 1024 ];
						n = _ns.Read( bu, 0, bu.Length );
						log( kLabel + " Got " + n + " bytes" );
						// A Read result of 0 means the peer closed the connection. The loop ends,
						// and _th becomes null, which waiters treat as finished.
						if ( n < 1 ) {
							break;
						}
						_bu.putDirect_wM( bu, n );
						if ( !_initialRecv ) {
							InitialRecvTime.setTimeNow();
							_initialRecv = true;	// 初受信記録
						}
					} else {
						Thread.Sleep( 10 );
					}
				}
				catch ( Exception ex ) {
					// Once Dispose has run, exceptions from the aborted thread or from the dropped
					// stream are expected and are not logged.
					if ( !_disposed ) {
						eLog( kLabel, ex );
					}
					break;
				}
			}
			log( kLabel + " Exit" );
			_th = null;
		}

		public string peekAsAscii( int len )
		{
			string s = _bu.peekDataAs_wM( len, "us-ascii" );
			if ( s != null ) {
				return s;
			}
			else {
				return "";
			}
		}

		public void Dispose()
		{
			// Set before the lock so the receive loop stops even on a repeated call. The lock
			// makes only the first call do the teardown.
			_theEnd = true;
			lock ( this ) {
				if ( _disposed ) {
					return;
				}
				_disposed = true;
			}

			try {
				if ( _th != null ) {
					_th.Abort();	// 中断
					_th = null;
				}
			}
			catch {
			}
			_ns = null;
			_bu = null;
			
			log( "[Dispose] disposed" );
		}

		public string waitFor_igC( string ascii_str, int waitMsec )
		{
			if ( KjString.isNOZLS( ascii_str ) )
				return null;

			ascii_str = ascii_str.ToLower();

			for ( ; ; ) {
				string ps = peekAsAscii( ascii_str.Length );
				string ps_lc = ps.ToLower();
				// Example with target "ok": a buffer of "o" keeps waiting, "x" returns null at
				// once, and "OK..." returns "OK", because only the target's length is peeked.
				if ( ps_lc.Length >= ascii_str.Length ) {
					if ( ps_lc.StartsWith( ascii_str ) ) {
						return ps;
					}
					else {
						/* other string came */
						return null;
					}
				}
				else {
					/* まだ所定データだけは入っていないから継続して待ち受けられるため */
					/*  入ってはいるが、ユーザの求める文字列と違う場合は即Retする動作とする */
					if ( ps_lc.Length > 0 ) {
						string xs = ascii_str.Substring( 0, ps_lc.Length );
						if ( !ps_lc.StartsWith( xs ) ) {
							return null;
						}
					}
				}

				// The budget drops by 100 per sleep. With waitMsec 250 the buffer is peeked four
				// times, about 300 ms in all, before null is returned.
				if ( waitMsec < 1 )
					break;
				Thread.Sleep( 100 );
				waitMsec -= 100;
			}

			return null;
		}

		public string waitForRecv_igC( string ascii_str, int leng, int waitMsec )
		{
			if ( KjString.isNOZLS( ascii_str ) )
				return null;

			ascii_str = ascii_str.ToLower();

			for ( ; ; ) {
				string ps = peekAsAscii( leng );
				string ps_lc = ps.ToLower();
				// Unlike waitFor_igC, this matches the text anywhere within the first leng
				// characters, and other data before it does not end the wait.
				if ( ps_lc.IndexOf( ascii_str ) >= 0 ) {
					return ps;
				}

				if ( waitMsec < 1 )
					break;
				Thread.Sleep( 100 );
				waitMsec -= 100;
			}

			return null;
		}

		public string waitFor_CRLF( int waitMsec, bool checkLfOnly )
		{
			// With waitMsec 0 the buffer is still peeked once, followed by a 100 ms sleep before
			// null.
			while ( waitMsec >= 0 ) {
				string ps = peekAsAscii( 4096 );
				if ( checkLfOnly ) {
					if ( ps.IndexOf( "\n" ) >= 0 ) {
						return ps;
					}
				}
				else {
					if ( ps.IndexOf( "\r\n" ) >= 0 ) {
						return ps;
					}
				}
				Thread.Sleep( 100 );
				waitMsec -= 100;
			}
			return null;
		}


		public bool waitForRecvAll( int initialWaitMsec, int waitMsec, int totalWaitSec )
		{
			int totalMsec = 0;
			// totalMsec counts only the sleep time, so the real elapsed time can exceed this cap.
			totalWaitSec *= 1000;

			long t1 = KjTime.Now;
			// Phase one waits for the first byte, up to initialWaitMsec. If the receiver has
			// already stopped, it returns true.
			while ( !_initialRecv ) {
				if ( _th == null || _theEnd ) {
					return true;
				}

				long dt = KjTime.getDiff_tik2msec( t1 );
				if ( dt > initialWaitMsec ) {
					return false;
				}

				Thread.Sleep( 20 );
				totalMsec += 20;
				if ( totalMsec > totalWaitSec ) {
					// 総待ち時間 超過
					// 受信なしで時間切れ
					return false;
				}
			}

			// {_initialRecv == true}

			for ( ; ; ) {
				if ( _th == null || _theEnd ) {
					return true;
				}
				long t2 = _readTime.Value;
				if ( t2 == -1 ) {
					t2 = t1;
				}
				long msec = KjTime.getDiff_tik2msec( t2 );
				// Phase two counts the data as complete once no read has started for waitMsec ms.
				if ( msec >= waitMsec ) {
					// All got 
					return true;
				}
				Thread.Sleep( 20 );
				totalMsec += 20;
				if ( totalMsec > totalWaitSec ) {
					// All got but Time over
					return false;
				}
			}
		}

		
		public string recvAll( int waitMsec1, int waitMsec2, int totalWaitSec,
			string encType )
		{
			string kLabel = "[recvAll]";
			log( kLabel + " Enter.  encType=" + encType );

			try {
				// The result is ignored, so whatever is buffered is decoded even after a timeout.
				waitForRecvAll( waitMsec1, waitMsec2, totalWaitSec );
				byte[] bu = _bu.connectedData;
				Encoding e = TextEnc.getEncoding( encType );
				string str = e.GetString( bu );
				if ( str == null )
					str = "";
				return str;
			}
			catch ( Exception ex ) {
				eLog( kLabel, ex );
				return "";
			}
		}


		public byte[] recvAll( int waitMsec1, int waitMsec2, int totalWaitSec )
		{
			string kLabel = "[recvAll]";
			log( kLabel + KjString.str_Enter );
			try {
				waitForRecvAll( waitMsec1, waitMsec2, totalWaitSec );

				byte[] bu = _bu.connectedData;
				// An empty buffer is reported as null rather than as an empty array.
				if ( bu.Length < 1 )
					return null;

				return bu;
			}
			catch ( Exception ex ) {
				eLog( kLabel, ex );
				return null;
			}
		}


		public bool sendAscii_withCRLF( string ascii )
		{
			string kLabel = "[sendAscii_withCRLF]";

			try {
				// Encoding.ASCII turns non-ASCII characters into '?'. The write goes straight to
				// the stream, on the caller's thread.
				byte[] bu = Encoding.ASCII.GetBytes( ascii + "\r\n" );
				log( kLabel + " Let's send: \"" + ascii + "\"" );
				_ns.Write( bu, 0, bu.Length );
			}
			catch ( Exception ex ) {
				eLog( kLabel + " ? _ns.Write()", ex );
				return false;
			}

			return true;
		}

		/// <summary>
		/// Returns false as soon as data is available. It returns true if DataAvailable throws or
		/// if no data arrives within waitMsec, checking in 100 ms steps.
		/// </summary>
		static bool isEndOfConnection( NetworkStream ns, int waitMsec )
		{
			int remainMsec = 0;
			bool ret = false;
			bool dataAvailable = false;
			for ( ; ; ) {
				try {
					dataAvailable = ns.DataAvailable;
				}
				catch {
					ret = true;
					break;
				}
				if ( dataAvailable ) {
					break;
				}
				if ( remainMsec >= waitMsec ) {
					ret = true;
					break;
				}
				Thread.Sleep( 100 );
				remainMsec += 100;
			}

			return ret;

		}
	}
}
