using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Collections;  // ArrayList

namespace BelvaVel
{
	///<summary>水平サーバ（クライアント受け付けのみ） http 用、AsServer_s の非SSL版</summary>
	public class AsServer
		: IDisposable
	{
		private ElvaTo _main;
		private TorveNix.DbgLog _log;

		private void log(string str)
		{
			if (_log == null) return;
			try { _log.wLog("[AsServer]" + str); }
			catch { }
		}

		private void eLog(string str)
		{
			if (_log == null) return;
			try { _log.wLog("[!][AsServer]" + str); }
			catch { }
		}

		virtual public void Dispose()
		{
			Close();
		}

		public delegate void ServerEventHandler(object sender, ServerEventArgs e);

		public event ServerEventHandler AcceptedClient;
		public event ServerEventHandler DisconnectedClient;

		protected virtual void OnAcceptedClient(ServerEventArgs e)
		{
			if (AcceptedClient != null)
				AcceptedClient(this, e);
		}

		protected virtual void OnDisconnectedClient(ServerEventArgs e)
		{
			if (DisconnectedClient != null)
				DisconnectedClient(this, e);
		}

		private Socket _server = null;

		protected AsServer_s.serverState _serverState = AsServer_s.serverState.None;
		public AsServer_s.serverState ServerState { get { return _serverState; } }

		private System.Net.IPEndPoint _socketEP = null;
		public System.Net.IPEndPoint LocalEndPoint { get { return _socketEP; } }

		protected ArrayList _acceptedClients = null;

		public virtual AsClient[] AcceptedClients
		{
			get { return (AsClient[])_acceptedClients.ToArray(typeof(AsClient)); }
		}

		private int _maxClients = 2048;
		public int MaxClients { get { return _maxClients; } }

		private readonly object syncSocket = new object();

		// スレッドIdに使うカウンタ
		private int _thCount = 0;


		public AsServer(int port, ElvaTo main)
		{
			try
			{
				_main = main;
				_log = main.Log;

				_server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				_server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, 1);

				_acceptedClients = ArrayList.Synchronized( new ArrayList() );

				string a_err_listen = Listen( "localhost", port, 512 );

				log("Listen() returned " + a_err_listen);
			}
			catch( Exception ex )
			{
				eLog(ex.ToString());
			}
		}

		public string Listen(string host, int portNum, int backlog)
		{
			string r_st = null;

			try
			{
				if ( _server == null ) return TorveNix.KjString.NG_PREFIX + " Disposed";
				if (ServerState != AsServer_s.serverState.None) return TorveNix.KjString.NG_PREFIX + " Listening now";

				_socketEP = KjTcpIp.TcpUdpStat.get_ipEndpointIpv4( host, portNum, ref r_st );
				if (_socketEP == null) return TorveNix.KjString.NG_PREFIX + " Listen() error, " + r_st;

				_server.Bind(_socketEP);
				_server.Listen(backlog);

				_serverState = AsServer_s.serverState.Listening;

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

		public void StopListen()
		{
			lock ( syncSocket )
			{
				if ( _server == null ) return;

				try
				{
					_server.Close();
				}
				catch { }

				_server = null;

				_serverState = AsServer_s.serverState.Stopped;
			}
		}

		public void Close()
		{
			StopListen();
			CloseAllClients();
		}

		public void CloseClient( AsClient client )
		{
			if (client == null) return;

			_acceptedClients.Remove( client );

			client.Dispose();
		}

		public void CloseAllClients()
		{
			lock ( _acceptedClients.SyncRoot )
			{
				while ( _acceptedClients.Count > 0 )
				{
					CloseClient( _acceptedClients[0] as AsClient );
				}
			}
		}


		// Accept時のコールバック
		private void AcceptCallback(IAsyncResult ar)
		{
			string src = "[AcceptCallback]";
			Socket a_Sock = null;
			int thCount = Interlocked.Increment(ref this._thCount);

			try
			{
				lock ( syncSocket ) {
					if (_server == null) return;  // StopListen済
					a_Sock = _server.EndAccept( ar );
					a_Sock.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.KeepAlive, 1 );

					// 次の接続要求を受け付ける
					_server.BeginAccept(new AsyncCallback(AcceptCallback), null);
				}
			}
			catch( Exception ex )
			{
				eLog(src + ex.ToString());
			}

			if (a_Sock == null) return;

			try
			{
				acceptCallback_inside( a_Sock, thCount );
			}
			catch( Exception ex )
			{
				eLog(src + ex.ToString());
				try { a_Sock.Close(); }
				catch { }
			}
		}

		private void acceptCallback_inside( Socket soc, int thCount )
		{
			string src = "[acceptCallback_inside][" + thCount + "]";

			AsClient clie = new AsClient( soc, thCount, this._main );

			if (_acceptedClients.Count >= this.MaxClients || clie.isLocalClosed)
			{
				clie.Dispose();
				return;
			}

			_acceptedClients.Add(clie);

			clie.NetsideConnected += new AsClient.NetsideConnectEventHandler(client_NetsideConnect);
			clie.Disposed += new EventHandler(client_Disposed);

			OnAcceptedClient(new ServerEventArgs(clie));

			string a_rt = clie.StartReceive( null );
			if (a_rt == null || a_rt.StartsWith("NG:", StringComparison.Ordinal))
			{
				eLog(src + " ? StartReceive() " + a_rt);
				try { clie.Dispose(); }
				catch { }
			}
		}

		private void client_Disposed(object sender, EventArgs e)
		{
			try
			{
				AsClient clie = sender as AsClient;
				if (clie == null) return;

				_acceptedClients.Remove(clie);

				OnDisconnectedClient(new ServerEventArgs(clie));
			}
			catch (Exception ex)
			{
				eLog("[client_Disposed]" + ex.ToString());
			}
		}

		private void client_NetsideConnect(object sender, NetsideConnectEventArgs ev)
		{
			try
			{
				System.Threading.ThreadPool.QueueUserWorkItem(
					new WaitCallback(client_NetsideConnect_th), ev );
			}
			catch { }
		}

		private void client_NetsideConnect_th(object _ev)
		{
			try
			{
				_main.httpProxy_netsideConnect(_ev as NetsideConnectEventArgs);
			}
			catch { }
		}
	}
}
