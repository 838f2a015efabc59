/*
 * Accepts TCP clients on a local port and keeps each one as a GtServerReply in a shared
 * synchronized list. The constructor creates the socket and calls Listen, which binds, listens and
 * starts the first BeginAccept. Each completed accept is handed by AcceptCallback to a Threader
 * worker. The worker ends the accept, wraps the socket, registers the client and raises
 * AcceptedClient, then starts receiving, re-arms BeginAccept and waits until the client's ExitLoop
 * turns true. A client's Disconnected event removes it from the list and raises
 * DisconnectedClient. syncSocket guards every BeginAccept, EndAccept and Close on the listening
 * socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;
using System.Runtime.CompilerServices;

using TorveNix;
using KjCrypt;
using KjTcpIp;
using SecCert;
using System.Windows.Forms;

namespace RenvoTix
{
	/// <summary>
	/// サーバクラス ソケット制御
	/// </summary>
    public class GtServer : IDisposable
    {
        /// <summary>
        /// Limit checked in acceptCallback_inside: when the list already holds this many clients, a
        /// new connection is closed instead of being added. There is no setter, so it stays 2048.
        /// </summary>
        private int _maxClients = 2048;

        #region Log output
        private TorveNix.DbgLog _log;
        /// <summary>
        /// Writes a prefixed line to the form's log and does nothing when no log was supplied.
        /// Logging exceptions are swallowed so they never interrupt socket handling.
        /// </summary>
        private void log(String str)
        {
            if (_log == null)
            {
                return;
            }
            try
            {
                _log.wLog("[GtServer]" + str);
            }
            catch
            {}
        }
        /// <summary>
        /// Same as log, but with an extra marker prefix so errors stand out in the log.
        /// </summary>
        private void eLog(String str)
        {
            if (_log == null)
            {
                return;
            }
            try
            {
                _log.wLog("[!][GtServer]" + str);
            }
            catch
            {}
        }
        #endregion


        #region IDisposable メンバ
        /// <summary>
        /// Disposing stops listening and closes every accepted client through Close.
        /// </summary>
        public virtual void Dispose()
        {
            Close();
        }
        #endregion

        #region Delegate
        public delegate void ServerEventHandler(object sender, ServerEventArgs e);
        #endregion

        /// <summary>
        /// None until Listen succeeds, Listening after Bind and Listen, Stopped after StopListen.
        /// Listen accepts only None, so a stopped server cannot listen again.
        /// </summary>
        public enum serverState : int
        {
            None = 0,
            Listening = 1,
            Stopped = 2,
        }

        #region Events
        /// <summary>
        /// Backing delegate for AcceptedClient; the add and remove accessors are Synchronized so
        /// concurrent subscriptions do not lose handlers.
        /// </summary>
        private event ServerEventHandler ac;
        /// <summary>
        /// クライアント（端末）が新たにアクセス（接続）した時発生する
        /// AcceptedClients[0]で、最新接続クライアントにアクセスできる
        /// </summary>
        public event ServerEventHandler AcceptedClient
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                ac += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                ac -= value;
            }
        }
        /// <summary>
        /// Invoked on the worker thread running acceptCallback_inside, after the client has been
        /// added to the list and before its receiving starts.
        /// </summary>
        protected virtual void OnAcceptedClient(ServerEventArgs e)
        {
            if (ac != null)
            {
                ac(this, e);
            }
        }
        private event ServerEventHandler ad;
        public event ServerEventHandler DisconnectedClient
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                ad += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                ad -= value;
            }
        }
        /// <summary>
        /// Invoked from client_Disconnected after the client has been removed from the list, on
        /// whichever thread raised the client's Disconnected event.
        /// </summary>
        protected virtual void OnDisconnectedClient(ServerEventArgs e)
        {
            if (ad != null)
            {
                ad(this, e);
            }
        }
        #endregion

        /// <summary>
        /// Serialises BeginAccept, EndAccept and Close on _server, so StopListen cannot close and
        /// null the socket in the middle of another thread's accept call.
        /// </summary>
        private readonly object syncSocket = new Object();


        protected Socket Server
        {
            get
            {
                return _server;
            }
        }
        public serverState ServerState
        {
            get
            {
                return _serverState;
            }
        }
        public IPEndPoint LocalEndPoint
        {
            get
            {
                return _socketEP;
            }
        }
        /// <summary>
        /// Returns a copy, so callers can iterate without holding the lock, and later connects or
        /// disconnects do not change the returned array.
        /// </summary>
        public virtual GtServerReply[] AcceptedClients
        {
            get
            {
                return (GtServerReply[])_acceptedClients.ToArray(typeof(GtServerReply));
            }
        }
        public int MaxClients
        {
            get
            {
                return _maxClients;
            }
        }
        public int Port
        {
            get
            {
                return _port;
            }
        }

        int _port = -1;

        private Socket _server;
        protected serverState _serverState;
        private IPEndPoint _socketEP;

        /// <summary>
        /// 受容クライアント一覧
        /// </summary>
        protected ArrayList _acceptedClients;

        /// <summary>
        /// Counter whose readAndAdd(1) result is passed to each new GtServerReply created in
        /// createHashClient.
        /// </summary>
        private TorveNix.MonitoredInt _seqNum = new TorveNix.MonitoredInt(0);

        private Form1 _f1;

        public bool StopAntiAd;

        /// <summary>
        /// Threshold for dumping client Ids in client_Disconnected. It is raised by 50 after each
        /// dump, so the first dump happens at 51 remaining clients and the next at 101.
        /// </summary>
        int _debugDump = 50;


		///=========================================================
		/// 初期化
		///---------------------------------------------------------
		public GtServer(int port, Form1 f1)
		{

            // Errors here are only logged. Listen reports failure as an NG string rather than
            // throwing, so a constructed server may not be listening; check ServerState.
            try
            {
                _port = port;
                _f1 = f1;
                _log = f1.Log;

                _server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // The synchronized wrapper makes single Add and Remove calls thread-safe.
                // Multi-step sequences still lock SyncRoot.
                _acceptedClients = ArrayList.Synchronized(new ArrayList());

                // The host is fixed to localhost and the backlog to 150; only the port comes from
                // the caller.
                String resList = Listen("localhost", port, 150);
                log("Listen() returned " + resList);
            }
            catch (Exception er)
            {
                eLog(er.ToString());
            }

        }


		///-------------------------------------------------------
		/// bind&then Listen すなわち受付開始
        /// 
        /// host
        /// localhost
        /// portNum
        /// 8000
        /// backlog
        /// 150
        /// 
		///-------------------------------------------------------
		public String Listen(String host, int portNum, int backlog)
		{
            // Returns a string starting with KjString.OK_PREFIX on success, or NG_PREFIX plus a
            // reason; exceptions are caught and turned into that NG text.
            String err=null;
            String res;
			try
			{
				if(_server==null)
				{
					res=KjString.NG_PREFIX+" Disposed"; return res;
				}
				// Only a fresh server may listen. After StopListen, _server is null, so the
				// earlier check already rejects it.
				if(ServerState!=serverState.None)
				{
					res=KjString.NG_PREFIX+" Listening now"; return res;
				}
				// The helper fills err when the endpoint cannot be built, and err is appended to
				// the NG message.
				_socketEP=KjTcpIp.TcpUdpStat.get_ipEndpointIpv4(host, portNum, ref err);
				if(_socketEP==null)
				{
					res=KjString.NG_PREFIX+" Listen() error, "+err; return res;
				}
				_server.Bind(_socketEP);
				_server.Listen(backlog);
				_serverState=serverState.Listening;
				// 非同期的な接続施行を開始
				lock(syncSocket)
				{
                    // Starts the accept chain. Each completed accept is normally re-armed from
                    // acceptCallback_inside or beginNextAccept, keeping one accept pending.
                    _server.BeginAccept(AcceptCallback, null);
				}

				res=KjString.OK_PREFIX;
			}
			catch (Exception er)
			{
                res=KjString.NG_PREFIX+er.ToString();
			}
            return res;
		}


		/// <summary>
		/// Closing under the lock means a pending accept's callback later meets a null _server; its
		/// retry then falls through to Close, which returns early here.
		/// </summary>
		public void StopListen()
		{
			lock(syncSocket)
			{
				if(_server==null){return;}	// 既に終了している
				try
				{
					_server.Close();
				}
				catch
				{}
				_server=null;
				_serverState = serverState.Stopped;
			}
		}

		public void Close()
		{
			StopListen();
			// Listening stops first so no new client is added while the list is being emptied.
			CloseAllClients();
		}

		public void CloseClient(GtServerReply client)
		{
			if(client==null){return;}
			// Removing before Close makes any later removal of the same client in
			// client_Disconnected a no-op.
			_acceptedClients.Remove(client);
			client.Close();
		}
		public void CloseAllClients()
		{
			lock(_acceptedClients.SyncRoot)
			{
				// Each CloseClient removes index 0, so the loop ends when the list is empty. The
				// lock is re-entrant, so removals made on this thread do not block.
				while(_acceptedClients.Count>0)
				{
					CloseClient(_acceptedClients[0] as GtServerReply);
				}
			}
		}

        /// <summary>
        /// Re-arms the accept after a failed or rejected connection; nam only labels the log line.
        /// If BeginAccept itself fails, the server shuts down entirely via Close.
        /// </summary>
        private void beginNextAccept(string nam)
        {
            try
            {
                lock (syncSocket)
                {
                    _server.BeginAccept(AcceptCallback, null);	// 非同期での接続施行
                }
            }
            catch (Exception er)
            {
                eLog(nam + " ? BeginAccept() " + er.ToString());
                Close();
            }
        }

        /// <summary>
        /// Virtual factory so subclasses can supply their own client type; each client receives the
        /// next sequence number.
        /// </summary>
        protected virtual GtServerReply createHashClient(Socket soc)
        {
            return new GtServerReply(soc, _seqNum.readAndAdd(1), _f1);
        }



		///
		/// --- 新たな通信が開始できる状態を生成する ---
		///
		private void AcceptCallback(IAsyncResult ar)
		{
			// Runs the accept work on a Threader worker because acceptCallback_inside blocks until
			// the client finishes.
			Threader th = new Threader(AcceptCallback_th, new object[] { ar });
			th.go();
		}
		int _thCount = 0;
		private void AcceptCallback_th(object[] prm)
		{
			string nam = "[AcceptCallback_th]";
			IAsyncResult ar = null;
			Socket soc = null;

			// This counter only numbers the log labels.
			_thCount++;
			int thCount = _thCount;

			if (_log != null)
			{
				nam = "[AcceptCallback_th]"+"["+thCount+"]";
				log(nam + KjString.str_Enter);
			}
			try
			{
				ar = prm[0] as IAsyncResult;
				if(_log!=null)
				{
					log(nam+" syncSocket Locking...");
				}
				lock(syncSocket)
				{
                    // EndAccept runs inside syncSocket so it cannot overlap StopListen. A
                    // KeepAlive failure is logged but does not reject the connection.
                    soc = _server.EndAccept(ar);	// 接続データソケット確立
                    try
                    {
                        soc.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, 1);
                    }
                    catch (Exception er)
                    {
                        log(nam + " KeepAlive設定NG " + er.ToString());
                    }
                }
				if(_log!=null)
				{
					log(nam+" syncSocket Lock Free");
				}

			}
			catch (Exception er)
			{
				eLog(nam+" At EndAccept() "+er.ToString());

                // A failed accept still re-arms, so the server keeps listening.
                beginNextAccept(nam);

				return;
			}

			try
			{
				acceptCallback_inside(soc, thCount);
			}
			catch (Exception er)
			{
				eLog(nam + " ? acceptCallback_inside() " + er.ToString());
				// On an unexpected error the raw socket is closed and accepting is re-armed.
				try { soc.Close(); }
				catch { }
				beginNextAccept(nam);
			}


			if (_log != null)
			{
				log(nam + KjString.str_End);
			}

			System.Threading.Thread.CurrentThread.Abort();

		}

		///
		/// --- 新たな通信が開始できる状態を生成する ---
		///
		private void acceptCallback_inside(Socket soc, int thCount)
		{
			string nam = "[acceptCallback_inside]" + "[" + thCount + "]";

			if (_log != null)
			{
				log(nam + KjString.str_Enter);
			}


			// The wrapper is created before the limit check, so a rejected connection still uses
			// up a sequence number.
			GtServerReply cl = createHashClient(soc);
			if(_log!=null)
			{
				log(nam+" AsClient created");
			}

			// With 2048 clients registered, the 2049th is closed and accepting resumes without
			// adding it.
			if (_acceptedClients.Count >= MaxClients)
			{
				eLog(nam + " OverConnect");
				cl.Close();
                beginNextAccept(nam);
                return;
            }

			
			if(_log!=null)
			{
				log(nam+" Current Clients=" + _acceptedClients.Count);
			}
			// A wrapper that has already closed itself locally is closed again and dropped without
			// being registered or announced.
			if(cl.isLocalClosed)
			{
				cl.Close();
				beginNextAccept(nam);
				return;
			}

			if(_log!=null)
			{
				log(nam+" _acceptedClients Locking...");
			}
			lock(_acceptedClients.SyncRoot)
			{
				try
				{
					_acceptedClients.Add(cl);
				}
				catch(Exception ee)
				{
					eLog(nam + ee.ToString());
				}
			}
			if(_log!=null)
			{
				log(nam+" _acceptedClients Lock free");
			}

			// Subscribed after the Add, so client_Disconnected has an entry to remove.
			cl.Disconnected += new EventHandler(client_Disconnected);

			// 接続受理イベント呼出し
			OnAcceptedClient(new ServerEventArgs(cl));

			if(_log!=null)
			{
				log(nam+" データ受信開始");
			}
			string resStr=null;
			try
			{
				resStr = cl.StartReceive();	// データ受信開始
			}
			catch
			{
			}
			// An exception from StartReceive leaves resStr null and is treated like an "NG:"
			// reply. By then AcceptedClient has already been raised; cl is set to null so the wait
			// below is skipped.
			if(resStr==null || resStr.StartsWith("NG:"))
			{
				if(resStr==null){resStr="(null)";}
				eLog(nam+" ? StartReceive() "+resStr);
				try
				{
					cl.Close();
				}
				catch
				{}
				cl=null;
			}

			try
			{
				if (_log != null)
				{
					log(nam + " 接続要求施行を再開中...");
				}
				// Accepting resumes only after receiving has started, so connections are taken one
				// at a time up to this point. If the re-arm fails, the whole server is closed.
				lock (syncSocket)
				{
					_server.BeginAccept(AcceptCallback, null);	// 非同期での接続施行
				}
				if (_log != null)
				{
					log(nam + " 接続要求施行を再開完了");
				}
			}
			catch (Exception er)
			{
                eLog(nam + " ? BeginAccept() " + er.ToString());
                Close();
			}

			try
			{
				if(_log!=null)
				{
					log(nam+" Waiting client.ExitLoop...");
				}
				// Keeps this worker thread until the client's loop reports ExitLoop, polling every
				// 25 ms after a 50 ms pause with no timeout. Each live client therefore holds one
				// thread.
				if(cl!=null)
				{
					System.Threading.Thread.Sleep(50);
					while(cl.ExitLoop==false)
					{
						System.Threading.Thread.Sleep(25);
					}
				}
			}
			catch(Exception er)
			{
				if(_log!=null)
				{
                    eLog(nam + er.ToString());
                }
			}
			if(_log!=null)
			{
                log(nam + KjString.str_End);
            }
        }

        /// <summary>
        /// Handles each client's Disconnected event: removes the client, raises DisconnectedClient
        /// and, when logging is on, reports how many clients remain.
        /// </summary>
        private void client_Disconnected(object sender, EventArgs e)
        {
            String nm = "[client_Disconnected]";
            try
            {
                GtServerReply cl = sender as GtServerReply;
                if (cl == null)
                {
                    eLog(nm + " null client!");
                    return;
                }

                nm = nm + "[" + cl.Id + "]";

                log(nm + KjString.str_Enter);


                // 切断されたクライアントをコレクションから削除する。
                lock (_acceptedClients.SyncRoot)
                {
                    _acceptedClients.Remove(cl);
                }

                // 切断イベント発生
                OnDisconnectedClient(new ServerEventArgs(cl));

                if (_log != null)
                {
                    lock (_acceptedClients.SyncRoot)
                    {
                        log(nm + " " + _acceptedClients.Count + " instances remain");
                        if (_acceptedClients.Count > _debugDump)
                        {
                            eLog(nm + " Over " + (_debugDump) + " instances");
                            for (int i = 0; i < _acceptedClients.Count; i++)
                            {
                                try
                                {
                                    GtServerReply cl2 = (GtServerReply)_acceptedClients[i];

                                    log(nm + " Id: " + cl2.Id);
                                }
                                catch
                                { }
                            }
                            _debugDump += 50;
                        }
                    }
                }

            }
            catch (Exception er)
            {
                eLog(nm + er.ToString());
            }

            log(nm + KjString.str_End);

        }
    }

} // namespace
