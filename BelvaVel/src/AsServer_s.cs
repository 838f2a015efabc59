/*
 * Accepts TCP clients on a local IPv4 port and hands each one to an AsClient. The constructor
 * creates the listening socket and calls Listen, which binds and posts the first BeginAccept. Each
 * accept callback ends the accept and re-arms the next one. It then wraps the socket, adds the
 * client to a synchronized list and starts its receive. The callback thread then blocks on the
 * client socket's close waiter and afterwards shuts the client down. Disposal of a client removes
 * it from the list and raises DisconnectedClient. syncSocket guards the listening socket, and the
 * list's SyncRoot guards membership.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Collections;  // ArrayList

//---------------------------
//   Program Start
//---------------------------

namespace BelvaVel
{
	//============================
	//
	// サーバソケットの動作
	//
	//============================

	///<summary>水平サーバ（クライアント受け付けのみ）</summary>
	public class AsServer_s
		: IDisposable
	{
		private ElvaTo _main;
		private TorveNix.DbgLog _log;

		/// <summary>
		/// Logging swallows its own exceptions, so a failing log cannot break accept or disconnect
		/// handling.
		/// </summary>
		private void log(string str)
		{
			if (_log == null) return;
			try { _log.wLog("[AsServer_s]" + str); }
			catch { }
		}

		private void eLog(string str)
		{
			if (_log == null) return;
			try { _log.wLog("[!][AsServer_s]" + str); }
			catch { }
		}

		//----

		virtual public void Dispose()
		{
			// Dispose only calls Close, so it stops listening and closes every accepted client.
			Close();
		}

		//----

		// イベントをここで宣言
		public delegate void ServerEventHandler(object sender, ServerEventArgs e);

		public event ServerEventHandler AcceptedClient;
		public event ServerEventHandler DisconnectedClient;


		// イベント発生処理、独自の引数を指定できる
		protected virtual void OnAcceptedClient(ServerEventArgs e)
		{
			// イベントハンドラが登録されているか調べ
			// 登録されていれば、イベント・ハンドラ本体を呼び出し
			if (AcceptedClient != null)
				AcceptedClient(this, e);
		}

		protected virtual void OnDisconnectedClient(ServerEventArgs e)
		{
			// イベントハンドラが登録されているか調べ
			// 登録されていれば、イベント・ハンドラ本体を呼び出し
			if (DisconnectedClient != null)
				DisconnectedClient(this, e);
		}


		//---------------------
		// Socket自身
		protected SecOptions.secSocket Server { get { return _server; } }
		private SecOptions.secSocket _server = null;


		//---------------------
		// サーバ状態
		public enum serverState
		{
			None,
			Listening, Stopped
		}

		/// <summary>
		/// Moves from None to Listening in Listen and to Stopped in StopListen. Listen refuses any
		/// state but None, so a stopped server cannot listen again.
		/// </summary>
		protected serverState _serverState = serverState.None;

		public serverState ServerState { get { return _serverState; } }


		//---------------------
		// サーバのIPアドレス+port番号
		private System.Net.IPEndPoint _socketEP = null;

		public System.Net.IPEndPoint LocalEndPoint { get { return _socketEP; } }


		//---------------------
		// サーバの受付クライアント
		protected ArrayList _acceptedClients = null;

		public virtual AsClient[] AcceptedClients
		{
			get
			{
				// ToArray hands back a new array, so callers can walk it while clients join or
				// leave the list.
				return (AsClient[])_acceptedClients.ToArray(typeof(AsClient));
			}
		}

		/// <summary>
		/// Checked when a client is accepted. A client arriving while 2048 are already listed is
		/// disposed at once.
		/// </summary>
		private int _maxClients = 2048;
		public int MaxClients { get { return _maxClients; } }

		private readonly object syncSocket = new object();

		// スレッドIdに使うカウンタ
		private int _thCount = 10000;





		//---------------------
		//
		public AsServer_s(int port, ElvaTo main)
		{
			// Exceptions here are only logged. A caller sees failure through ServerState staying
			// None.
			try
			{
				_main = main;
				_log = main.Log;

				_server = new SecOptions.secSocket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);

				// KeepAlive
				_server.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.KeepAlive, 1);

				//
				_acceptedClients = ArrayList.Synchronized( new ArrayList() );

				//
				string a_err_listen = Listen( "localhost", port, 512 );

				// Listen reports failure in its returned string (NG prefix) rather than by
				// throwing, so this log line is the only trace of a bind error.
				log("Listen() returned " + a_err_listen);
			}
			catch( Exception ex )
			{
				eLog(ex.ToString());
			}
		}


		//=============
		// Listen
		public string Listen(string host, int portNum, int backlog)
		{
			//----
			string r_st = null;

			try
			{
				// A server whose socket was nulled by StopListen cannot listen again.
				if ( _server == null ) return TorveNix.KjString.NG_PREFIX + " Disposed";
				if (ServerState != serverState.None) return TorveNix.KjString.NG_PREFIX + " Listening now";

				_socketEP = KjTcpIp.TcpUdpStat.get_ipEndpointIpv4( host, portNum, ref r_st );
				if (_socketEP == null) return TorveNix.KjString.NG_PREFIX + " Listen() error, " + r_st;

				// Bind
				_server.Bind(_socketEP);

				// Start Listen
				_server.Listen(backlog);

				// State is set before BeginAccept, so a callback that runs at once already sees
				// Listening.
				_serverState = serverState.Listening;

				//Sync.
				lock ( syncSocket ) {
					_server.BeginAccept(new AsyncCallback(AcceptCallback), null);
				}


				return TorveNix.KjString.OK_PREFIX;
			}
			catch( Exception ex )
			{
				return TorveNix.KjString.NG_PREFIX + ex.ToString();
			}
		}

		//----
		// Listen中止
		public void StopListen()
		{
			// The lock keeps an accept callback from using _server while it is closed and nulled.
			// A second call returns at the null check.
			lock ( syncSocket )
			{
				//既に破棄していなければ、ソケットを閉じる
				if ( _server == null ) return;

				try
				{
					_server.Close("StopListen", 0);
				}
				catch { }

				_server = null;

				_serverState = serverState.Stopped;
			}
		}

		//----
		// サーバ破棄
		public void Close()
		{
			// Listening stops first so no new client is added while the existing ones are being
			// closed.
			StopListen();
			CloseAllClients();
		}

		//----
		// クライアント切断(個別)
		public void CloseClient( AsClient client )
		{
			if (client == null) return;

			// Removed before Dispose. If Dispose raises the client's Disposed event,
			// client_Disconnected removes it again, and ArrayList.Remove ignores an absent item.
			_acceptedClients.Remove( client );

			client.Dispose();
		}

		//----
		// クライアント切断(一括)
		public void CloseAllClients()
		{
			lock ( _acceptedClients.SyncRoot )
			{
				// Always takes element 0 and relies on CloseClient removing it. The same thread
				// may re-enter SyncRoot in client_Disconnected because Monitor locks are
				// reentrant.
				while ( _acceptedClients.Count > 0 )
				{
					CloseClient( _acceptedClients[0] as AsClient );
				}
			}
		}



		//=============
		// virtual method
		protected virtual AsClient createAsClient( SecOptions.secSocket soc_s, int threadId )
		{
			// Virtual so a subclass can return its own AsClient subtype for each accepted socket.
			return new AsClient( soc_s, threadId, this._main );
		}



		//=============
		// Accept時のコールバック
		private void AcceptCallback(IAsyncResult ar)
		{
			try
			{
				// カウンタのインクリメント(スレッドIdに使う)
				this._thCount++;
				// The counter starts at 10000, so the first accepted client gets id 10001. The
				// local copy is what gets passed on.
				int this_thCount = this._thCount;

				//Logにスレッド番号を載せる為、他のtry文で囲っておく
				AcceptCallback_Next( this_thCount, ar );
			}
			catch( Exception ex )
			{
				eLog("[AcceptCallback]" + ex.ToString());
			}
		}

		private void beginAccept()
		{
			string src = "[beginAccept]";

			try
			{
				if (ElvaTo.DebugNow)
				{
					log(src + " 接続要求受付 再開中...");
				}

				//Sync.
				lock ( syncSocket ) {
					// If StopListen has already nulled _server, this call throws and the catch
					// closes the whole server.
					_server.BeginAccept(new AsyncCallback(AcceptCallback), null);
				}

				if (ElvaTo.DebugNow)
				{
					log(src + " 接続要求受付 再開完了");
				}
			}
			catch( Exception ex  )
			{
				eLog(src + ex.ToString());

				Close();
			}
		}



		private void AcceptCallback_Next(int thCount, IAsyncResult ar)
		{
			string src = "[AcceptCallback_Next]";

			SecOptions.KjSocket a_Sock = null;

			//----
			if (ElvaTo.DebugNow)
			{
				src += "[" + thCount + "]";
				log(src + TorveNix.KjString.str_Enter);
			}

			//==================================
			//
			//受け付けたクライアント処理用に、ソケットを取得

			//   Sync. mode
			try
			{
				if (ElvaTo.DebugNow)
				{
					log(src + " syncSocket Locking...");
				}

				//Locked Zone in
				lock ( syncSocket ) {
					// EndAccept runs under syncSocket so it cannot overlap StopListen closing the
					// socket. If it throws, a_Sock stays null.
					a_Sock = _server.EndAccept( ar );

					try
					{
						a_Sock.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.KeepAlive, 1 );
					}
					catch(Exception ex)
					{
						log(src + " KeepAlive設定NG " + ex.ToString() );
					}
				}

				if (ElvaTo.DebugNow)
				{
					log(src + " syncSocket Lock Free");
				}
			}
			catch( Exception ex )
			{
				eLog(src + " At EndAccept() " + ex.ToString() );
			}

			//==================================
			//
			// ここで 次の接続要求を受け付けられるようにしておく
			//
			beginAccept();


			//==================================
			//
			//新たに受け付けたクライアントに関する処理を続ける
			//

			//AsClientの子クラスにしておくことが利用上必要なため virtual method

			try
			{
				// This call blocks until the client's socket signals its close waiter. Re-arming
				// the accept before it is what lets other clients connect meanwhile.
				acceptCallback_inside( a_Sock, thCount );
			}
			catch (Exception ex)
			{
				eLog(src + " At acceptCallback_inside() " + ex.ToString() );

				// The raw socket is closed here only when wrapping or handling the client threw.
				if (a_Sock != null)
				{
					try { a_Sock.Close(src, 0); }
					catch { }
				}
			}

			//---
			if (ElvaTo.DebugNow)
			{
				log(src + TorveNix.KjString.str_End);
			}

		}

		private void acceptCallback_inside( SecOptions.KjSocket soc, int thCount)
		{
			string src = "[acceptCallback_inside]";

			//---
			if (ElvaTo.DebugNow)
			{
				src += "[" + thCount + "]";
				log(src + TorveNix.KjString.str_Enter);
			}

			//---
			// propagate flags for create a new thread
			SecOptions.SecurityOptions secOpts = new SecOptions.SecurityOptions(_server.ProtocolFlags);
			// The accepted socket is wrapped with the listener's protocol flags so the client
			// socket carries the same settings.
			SecOptions.secSocket soc_s = new SecOptions.secSocket(soc, secOpts);
			soc_s.StopAutoClose_onReceiveError10054 = true;

			AsClient clie = createAsClient( soc_s, thCount );

			if (ElvaTo.DebugNow)
			{
				log(src + " AsClient created");
			}

			//----------
			// 最大数を超えていた時はすぐ切断
			if (_acceptedClients.Count >= this.MaxClients)
			{
				clie.Dispose();
				return;
			}
			if (clie.isLocalClosed)  // 通信不能になっていた場合
			{
				clie.Dispose();
				return;
			}

			//---------------------------
			// that the lock, operate as ATOMIC object
			if (ElvaTo.DebugNow)
			{
				log( src + " _acceptedClients Locking...");
			}

			// Added under SyncRoot so it cannot interleave with CloseAllClients or
			// client_Disconnected.
			lock (_acceptedClients.SyncRoot)
			{
				try
				{
					_acceptedClients.Add(clie);
				}
				catch (Exception ex)
				{
					eLog(src + ex.ToString());
				}
			}

			if (ElvaTo.DebugNow)
			{
				log(src + " _acceptedClients Lock free");
			}

			//
			clie.NetsideConnected += new AsClient.NetsideConnectEventHandler(client_NetsideConnect);
			// Handlers are attached after the client is listed, so the disposal-driven removal
			// always finds an entry to remove.
			clie.Disposed += new EventHandler(client_Disposed);

			OnAcceptedClient(new ServerEventArgs(clie));


			//---
			if (ElvaTo.DebugNow)
			{
				log(src + " データ受信開始");
			}

			//---
			string a_rt = null;

			try
			{
				a_rt = clie.StartReceive( null );
			}
			catch { }

			// A null result, including one left by an exception, or an "NG:" prefix counts as
			// failure and disposes the client. The code still goes on to wait and shut down below.
			if (a_rt == null || a_rt.StartsWith("NG:", StringComparison.Ordinal))
			{
				if (a_rt == null) a_rt = "(null)";

				eLog(src + " ? StartReceive() " + a_rt);

				try { clie.Dispose(); }
				catch { }
			}

			//---
			if (ElvaTo.DebugNow)
			{
				log(src + " soc_s.clsWaiter.WaitOne()...");
			}

			try
			{
				// This accept thread stays blocked for the client's whole lifetime, so each live
				// client holds one thread.
				soc_s.clsWaiter.WaitOne();
			}
			catch { }

			if (ElvaTo.DebugNow)
			{
				log(src + " soc_s.clsWaiter.WaitOne() got signal");
			}

			//---
			clie.shutdown_and_close();

			//---
			if (ElvaTo.DebugNow)
			{
				log(src + TorveNix.KjString.str_End);
			}

		}


		//==================================

		private void client_Disposed(object sender, EventArgs e)
		{
			string src = "[client_Disposed]";

			try
			{
				// A sender that is not an AsClient becomes null, which client_Disconnected logs
				// and ignores.
				AsClient clie = sender as AsClient;

				client_Disconnected(clie);
			}
			catch (Exception ex)
			{
				eLog(src + ex.ToString());
			}
		}

		private void client_Disconnected(AsClient clie)
		{
			string src = "[client_Disconnected]";

			try
			{
				if( clie == null )
				{
					eLog(src + " null client!" );
					return;
				}

				//---
				if (ElvaTo.DebugNow)
				{
					src += "[" + clie.Id + "]";
					log(src + TorveNix.KjString.str_Enter);
				}

				//--

				lock (_acceptedClients.SyncRoot)
				{
					_acceptedClients.Remove(clie);
				}

				OnDisconnectedClient(new ServerEventArgs(clie));
			}
			catch(Exception ex)
			{
				eLog(src + ex.ToString());
			}

			// The end marker is logged even outside debug mode, unlike the entry marker.
			log(src + TorveNix.KjString.str_End);
		}


		//----------
		//inside
		private void client_NetsideConnect(object sender, NetsideConnectEventArgs ev)
		{
			try
			{
				// Handed to the thread pool so the client thread that raised the event does not
				// wait on httpProxy_netsideConnect. A failure to queue drops the event silently.
				System.Threading.ThreadPool.QueueUserWorkItem(
					new WaitCallback(client_NetsideConnect_th), ev );
			}
			catch { }
		}


		private void client_NetsideConnect_th(object _ev)
		{
			try
			{
				NetsideConnectEventArgs ev = _ev as NetsideConnectEventArgs;

				_main.httpProxy_netsideConnect(ev);
			}
			catch { }
		}

	}
}
