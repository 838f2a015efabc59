/*
 * Collects timestamped lines in a shared in-memory buffer and appends them to a sequence-numbered
 * file, moving to the next free number once the file passes a size cap. wLog adds each line to the
 * buffer under a lock and queues writeLogfile_th on the thread pool at most once per 2.5 seconds.
 * The writer takes the _logWriteWait gate, swaps the buffer out and passes its text to
 * writeLogfile, which checks the size every tenth call before _writeLog appends the bytes. Close
 * sends pending text through the same gate before dropping the stream, and Open always calls Close
 * before it looks for a new file name.
 */
using System;
using System.IO;
using System.Threading;
using System.Text;

namespace TorveNix
{
	/// <summary>
	/// <para>ログをファイル出力する。ログ専用でないが、ログ向けに機能調整している（専用でないのは、TorveNixへの不備な依存を排除できること）。</para>
	/// </summary>

	public class DbgLog
	{
		/// <summary>
		/// Encoding that _writeLog uses to turn text into bytes. Both constructors set it to UTF-8,
		/// and the encoding setter replaces it under _fs_locker.
		/// </summary>
		private Encoding _mxEnc;
		private FileStream	_fs;
		private string		_path;
		private string		_nameMid;
		private string		_ext;
		/// <summary>
		/// First number Open tries. Open sets it to one past the number it picks, so a roll-over
		/// keeps counting upward.
		/// </summary>
		private int			_seqNum;

		/// <summary>
		/// <para>Openで作ったログファイル名（[出]チェック済でない）。Openで作ったファイル名を制御したければ、OpenのOverLoadを作れば済む。</para>
		/// </summary>

		public string FileName
		{
			get { return _openedLogfile; }
		}

		private readonly object _fs_locker = new object();


		/// <summary>
		/// Time the last background write was queued. Only wLog reads and updates it.
		/// </summary>
		private MonitoredLong _lastWriteTicks = new MonitoredLong(0);

		private StringBuilder _logBuffer = new StringBuilder();
		private readonly object _logBuffer_locker = new object();


		/// <summary>
		/// Writer gate, taken with Set(1, false, timeout) and released with Free. Both writer paths
		/// release it on every path after taking it.
		/// </summary>
		private SignalWaitInt _logWriteWait = new SignalWaitInt(0);

		/// <summary>
		/// Size cap in bytes: 2 * 1024 * 1024 = 2097152.
		/// </summary>
		public long MaxSize = (2 * 1024 * 1024);

		/// <summary>
		/// Counts writeLogfile calls so the file size is read only every tenth call.
		/// </summary>
		private MonitoredInt checkFilesizeCount = new MonitoredInt(0);

		/// <summary>
		/// 存在しない連番付きファイルを作成して開く。
		/// </summary>
		/// <param name="fullpath">%でパス名を展開する（KjLog.convertKeywordと同じ）</param>
		/// <param name="createDir">trueにすると新規時ディレクトリ作成する</param>

		public DbgLog( string fullpath, bool createDir )
		{
			string[] infA = KjFile.get_fInfStrings( fullpath );
			if ( createDir )
			{
				KjDir.createDir( infA[0], true );
			}
			_mxEnc = TextEnc.getEncoding( "UTF-8" );
			_path = infA[0];
			_nameMid = infA[1];
			_ext = infA[2];
			_seqNum = 0;
			// With the default start of 0, the first file is name.000.ext if that name is free.
			Open();
		}

		/// <summary>
		/// 存在しない連番付きファイルを作成して開く。
		/// </summary>
		/// <param name="path">末尾に\は付けない</param>
		/// <param name="nameMid">ファイル名の主部</param>
		/// <param name="ext">れいの拡張子</param>
		/// <param name="seqNum">連番の開始値</param>

		public DbgLog( string path, string nameMid, string ext, int seqNum )
		{
			_mxEnc = TextEnc.getEncoding( "UTF-8" );
			_path = path;
			_nameMid = nameMid;
			_ext = ext;
			_seqNum = seqNum;
			Open();
		}

		/// <summary>
		/// 書き込みに使う文字コードを設定する
		/// </summary>
		/// <param name="encType">文字コード名</param>

		public string encoding
		{ set {
			lock (_fs_locker)
			{
				_mxEnc = TextEnc.getEncoding( value );
			}
		}}

		/// <summary>
		/// True means the line was buffered, not that it reached the file. Returns false after
		/// Dispose or on an exception.
		/// </summary>
		public bool wLog( string log_str )
		{
			try
			{
				if ( isDisposed )
				{
					return false;
				}
				// A null line adds nothing and queues a write of whatever is already buffered.
				if ( log_str == null )
				{
					ThreadPool.QueueUserWorkItem( new WaitCallback( writeLogfile_th ), null );
					return true;
				}

				// Prefix format is hh:mm:ss.fff, for example 09:05:03.007, then a space, the text
				// and CrLf.
				DateTime dt = DateTime.Now;

				StringBuilder mess_sb = new StringBuilder(256);
				mess_sb.Append( dt.Hour.ToString("00") );
				mess_sb.Append(':');
				mess_sb.Append( dt.Minute.ToString("00") );
				mess_sb.Append(':');
				mess_sb.Append( dt.Second.ToString("00") );
				mess_sb.Append('.');
				mess_sb.Append( dt.Millisecond.ToString("000") );
				mess_sb.Append(" ");
				mess_sb.Append( log_str );
				mess_sb.Append(KjString.CrLf);


				lock ( _logBuffer_locker )
				{
					_logBuffer.Append( mess_sb.ToString() );
				}

				// 2 * 1000 + 500 = 2500 ms. A line logged 1 s after the last queued write stays
				// buffered until a later call passes the window, a null call, or Close.
				if ( KjTime.getDiff_tik2msec( _lastWriteTicks.Value ) > (2 * 1000 + 500) )
				{
					_lastWriteTicks.setTimeNow();

					ThreadPool.QueueUserWorkItem( new WaitCallback( writeLogfile_th ), null );
				}
				return true;
			}
			catch
			{
			}
			return false;
		}

		private void writeLogfile_th( object state )
		{
			StringBuilder logBuffer_sb = null;

			// Waits up to 4 s for the gate. If it stays busy, the buffer goes to a separate dump
			// file when DumpDir is set; otherwise the lines stay buffered.
			if (
			    ! _logWriteWait.Set( 1, false, 4000 )
			)
			{
			    // 書き込みに入れなかったとき

			if (DumpDir == null)
			{
				return;
			}

			KjLog dump_log = new KjLog( DumpDir, "吐き", 0, "Log" );
			dump_log.writeText_openAfresh( "UTF-8", false );

			lock ( _logBuffer_locker )
			{
			    dump_log.writeText_one( _logBuffer.ToString() );
			    _logBuffer = new StringBuilder();
			}

			dump_log.Close();

			    return;
			}

			try
			{
			    if ( isDisposed )
			    {
				_logWriteWait.Free();
			    	return;
			    }

			    // The swap lets wLog keep appending to a fresh builder while the old text is
			    // written outside the lock.
			    lock ( _logBuffer_locker )
			    {
				    logBuffer_sb = _logBuffer;
				    _logBuffer = new StringBuilder();
			    }

			    writeLogfile( logBuffer_sb.ToString() );
			}
			catch
			{}

			_logWriteWait.Free();
		}

		private bool writeLogfile_forDirectCall()
		{
			StringBuilder logBuffer_sb = null;

			// Synchronous path used by Close. It waits up to 10 s and returns false if the gate
			// stays busy.
			if (
			    ! _logWriteWait.Set( 1, false, 10000 )
			)
			{
			    // 書き込みに入れなかったとき

			    return false;
			}

			bool rev = false;

			try
			{
				lock ( _logBuffer_locker )
				{
					logBuffer_sb = _logBuffer;
					_logBuffer = new StringBuilder();
				}
				rev = writeLogfile( logBuffer_sb.ToString() );
			}
			catch
			{}

			_logWriteWait.Free();

			return rev;
		}

		/// <summary>
		/// ファイルに書き込む。一定回数ごとにサイズを確認し、上限を超えていれば次の連番ファイルに切り替える
		/// </summary>
		/// <param name="message_str">書き込む文字列</param>
		/// <returns>書き込めたときtrue</returns>

		private bool writeLogfile( string message_str )
		{
			try
			{
				if ( isDisposed )
				{
					return false;
				}

				// The size check runs when the counter reads back 10; it is then reset to 0.
				int checkCount = this.checkFilesizeCount.addAndRead( 1, 0, 10 );
				if ( checkCount == 10 )
				{
					this.checkFilesizeCount.Value = 0;

					if ( KjFile.Size( this._openedLogfile ) >= this.MaxSize )
					{
						// The write wait is held here, so the stream is dropped without Close's flush.
						lock ( _fs_locker ) { try { _fs.Close(); } catch { } _fs = null; }
						Thread.Sleep( 0 );
						// Open starts from _seqNum, so the next file gets the following free
						// number.
						this.Open();
					}
				}

				return _writeLog( message_str );
			}
			catch
			{}
			return false;
		}

		private bool isDisposed = false;
		public string DumpDir = null;

		/// <summary>
		/// ディスポーザとなし
		/// </summary>

		public void Dispose()
		{
			if (isDisposed)
			{
				return ;
			}

			this.Close();
			// isDisposed is set after Close, so Close's flush still passes the isDisposed check in
			// writeLogfile.
			isDisposed = true;
		}

		/// <summary>
		/// デストラクタ
		/// </summary>

		~DbgLog()
		{
			// The finalizer only closes; with _fs already null, Close flushes nothing.
			this.Close();
		}

		/// <summary>
		/// 今開いてるログファイルを閉じる
		/// 直前の書き込みがあれば先にファイル書込みする
		/// </summary>

		public void Close()
		{
			try
			{
				// Flush pending lines before the stream is dropped, since _writeLog needs an open
				// stream; with none (a roll-over or a failed write dropped it) the lines stay buffered.
				if ( _fs != null ) writeLogfile_forDirectCall();
				// Clears FileName before the stream is dropped.
				_openedLogfile = null;

				if ( _fs == null )
				{
					return;
				}

				lock ( _fs_locker )
				{
					try
					{
						_fs.Close();
					}
					catch
					{
					}
					_fs = null;
				}
			}
			catch
			{
			}
		}

		private string _openedLogfile = null;

		/// <summary>
		/// まだ存在しない連番付きファイル名を探して書き込み用に開く。キーワードを展開する。失敗するとnull。
		/// </summary>
		/// <returns>開いたファイル名</returns>

		private string Open()
		{
			string write_fname = null;
			try
			{
			    Close();

			    // Example: with _seqNum 0 and files .000 and .001 present, .002 is chosen and
			    // _seqNum becomes 3. Keywords are expanded on every try.
			    for ( int i = _seqNum; i < Int32.MaxValue ; i++ )
			    {
				    string tryPath = _path
					    + "\\" + _nameMid + "." + i.ToString("000") + "." + _ext ;
				    write_fname = KjLog.convert_Keywords( tryPath );

				    if ( ! KjFile.Exists( write_fname, false ) )
				    {
					    _seqNum = i + 1;
					    break;
				    }
			    }

			    lock ( _fs_locker )
			    {
				    // Only reached with a name that was absent when checked, so OpenOrCreate
				    // normally creates a new file.
				    _fs = new FileStream( write_fname, FileMode.OpenOrCreate, FileAccess.Write );
			    }
			}
			catch
			{
			}
			if (_fs == null)
			{
			    return null;
			}

			_openedLogfile = write_fname;
			return write_fname;
		}

		/// <summary>
		/// 実際の書き込み。ファイルオープン中で無いとき無視する
		/// </summary>
		/// <param name="mess">書き込む文字列</param>
		/// <returns>書き込めたときtrue</returns>

		private bool _writeLog(string mess)
		{
			bool success;
			try
			{
			    if ( _fs == null )
			    {
				    return false;
			    }

			    success = true;
				lock ( _fs_locker )
				{
				    try
				    {
					    // Seeks to the end before each write so text is always appended.
					    _fs.Seek( 0, SeekOrigin.End );
				    }
				    catch
				    {
					    success = false;
				    }
				}
			    if ( ! success )
			    {
				    // Any seek or write failure closes the stream, so later writes are ignored
				    // until Open runs again. It is dropped before Close, whose flush would
				    // otherwise come back here (at exit the finalizer meets a stream already closed).
				    lock ( _fs_locker ) { try { _fs.Close(); } catch { } _fs = null; }
				    Close();
				    return false;
			    }

			    success = true ;
			    try
			    {
				    // Encoding happens outside the lock; only the write and flush hold _fs_locker.
				    byte[] data = _mxEnc.GetBytes( mess );
					lock ( _fs_locker )
					{
				    _fs.Write( data, 0, data.Length );
				    // Flushing after every write puts each batch on disk before the gate is
				    // released.
				    _fs.Flush();
					}
			    }
			    catch
			    {
				    success = false;
			    }

			    if ( ! success )
			    {
				    lock ( _fs_locker ) { try { _fs.Close(); } catch { } _fs = null; }
				    Close();
				    return false;
			    }

			    return true;
				
			}
			catch
			{
			}
			return false;
		}
	}
}
