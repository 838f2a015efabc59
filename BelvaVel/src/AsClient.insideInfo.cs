/*
 * Holds the per-connection bookkeeping types nested in AsClient. They are enums for the thread
 * that handled received data, and for the completion state and transfer mode of the net side.
 * InsideInfo holds the browser-side request state. An InsideInfo is built from a NetsideInfo and
 * an optional parent InsideInfo. Its constructor links the parent, sizes the receive buffer and
 * stamps the creation time. isMotherDisposed lets callers stop work once the parent has been
 * disposed.
 */
using System;
using System.Net.Sockets;
using System.Collections;  // ArrayList


//---------------------------
//   Program Start
//---------------------------

namespace BelvaVel
{
	public partial class AsClient : IDisposable
	{
		//-----------------
		// データ受信処理に使用したスレッド
		public enum CallerId
		{
			None = 0,
			NetsideConnectionMotherThread  = 1,
			NetsideRecvCallback            = 2,
		}

		public delegate void NetsideConnectEventHandler(object sender, NetsideConnectEventArgs e);



		//-----------------
		// 受信データをクライアントに関係づけして
		// 扱いやすくする目的のためのクラス
		//  Net と Browser の TCP Connection にあたる

		//----

		public partial class NetsideInfo
		{
			/// <summary>
			/// True only when transferEncoding matches "chunked" exactly, ignoring case. A null
			/// value or any other text, such as a list like "gzip, chunked", gives false.
			/// </summary>
			public bool isChunked
			{
				get
				{
					if (transferEncoding == null) return false;
					if (transferEncoding.Equals("chunked", System.StringComparison.OrdinalIgnoreCase)) return true;
					return false;
				}
			}

			//----  ----  ----  ----  ----
			private static TorveNix.MonitoredInt _Id = new TorveNix.MonitoredInt(0);

			public enum NetsideCompletionStatus
			{
				DoNotChangeStatus = -1,

				NotCompleted = 0,

				Completed = 1,

				ErrorEnd_Timeout = 2,

				ErrorEnd_suddenDeath = 3,

				/// <summary>
				/// Receiving shares the value 0 with NotCompleted, so the two cannot be told apart
				/// at run time.
				/// </summary>
				Receiving = NotCompleted,
			}

			public enum TransferMode
			{
				Unknown = 0,
				/// <summary>
				/// NotDecided and Undecided are aliases of Unknown, so all three are 0.
				/// </summary>
				NotDecided = Unknown,
				Undecided = Unknown,
				Stack = 1,
				Concurrent = 2,
				NSNC = 3,
				IllegalData = 4,
				NSNC_UnknownSize = 5,
			}
		}

		//-----------------
		// 受信データをクライアントに関係づけして
		// 扱いやすくする目的のためのクラス


		//-----------------
		public class InsideInfo
		{
			//-------------
			public string userAgentOriginal;

			// 開始時刻＝作成時刻
			public long createdTime;

			/// <summary>
			/// -1 means no length has been recorded yet, so a real length of 0 stays
			/// distinguishable.
			/// </summary>
			public int ContentLength = -1;

			public NetsideInfo netInfo;

			//-------------
			// 親のInside
			public InsideInfo mother;      // 連鎖の親

			//-------------
			// POSTメソッドの場合「CR LF CR LF」以降が実際の要求で重要なのでその位置を保持しておく
			public int posCrlfCrlf = -1;

			//-------------
			// インサイドから受信したデータを一時格納するバッファ
			public TorveNix.KjByte recvBytes_in;

			//-------------
			// Outside(ネット側)へ要求情報を送る前の Header情報を保持する
			public string SendHeader;

			// 通信が終わったら使うのをやめる
			public bool NotKeepAlive;

			//---- Dump related -----
			public AsClientDumpInfo dumpInfo = null;
			public string dumpFile = null;  // Sent data Dump log
			public string dumpFile_postData = null;  // Client->Server data(POST) dump

			// 受信バッファ
			public byte[] insideRecvBuffer = null;

			public bool insideRecvStarted = false;
			// TCP Connection 受信開始したときに true

			//-------------
			public enum ReqMethod
			{
				Unknown = 0,
				Get,
				Post,
				Connect,
				Head,
				Options,
			}

			public ReqMethod method = ReqMethod.Unknown;

			//-------------
			public bool started = false;

			/// <summary> どこかしらのネット側に要求を初めて流した時刻 </summary>
			public long started_ticks = 0;

			//---
			/// <summary>データ送信 直後の時刻</summary>
			public TorveNix.MonitoredLong ticks_sendToNet = new TorveNix.MonitoredLong(0);

			//---
			/// <summary>直前の受信成功が 0バイトのとき の KjTime ticks</summary>
			public long zeroRecv_ticks = 0;

			//-----------
			// 自身が dispose したか
			public bool isDisposed = false;

			//-----------
			// 親が dispose したか
			public bool isMotherDisposed
			{
				get
				{
					try
					{
						// A null parent counts as disposed. A root InsideInfo has mother pointing
						// at itself, so it reports its own isDisposed.
						if (mother == null) return true;
						return mother.isDisposed;
					}
					catch { }

					// Reached only when reading the parent throws; callers treat that the same as
					// a disposed parent.
					return true;  // 処理の継続を諦める
				}
			}






			//----  ----  ----  ----  ----
			// 受信バッファを大きくする（POST用）
			public void allocate_insideRecvBuffer()
			{
				try
				{
					// POST gets a 9000-byte buffer to take the body after the header. Other
					// methods get RecvBufSz_INSIDE. If allocation throws, the buffer keeps its
					// previous value, which is null on the first call.
					if (method == ReqMethod.Post)
					{
						insideRecvBuffer = new byte[9000];
					}
					else
					{
						// ヘッダーサイズ近辺に
						insideRecvBuffer = new byte[RecvBufSz_INSIDE];
					}
				}
				catch { }
			}



			//----  ----  ----  ----  ----
			//コンストラクタ
			public InsideInfo(NetsideInfo nInf, InsideInfo mother_insInf)
			{
				netInfo = nInf;

				if (mother_insInf == null)
				{
					// After construction mother is never null, which isMotherDisposed relies on.
					mother = this;  // 親が無い場合は自身を指すようにする
				}
				else
				{
					mother = mother_insInf;
				}

				// At this point method still has its initializer value Unknown, so the constructor
				// always allocates RecvBufSz_INSIDE. A POST needs this method called again after
				// method is set.
				allocate_insideRecvBuffer();

				createdTime = TorveNix.KjTime.Now;
			}
		}


	}
}
