/*
 * Runs a small acknowledged text protocol over a UdpClient bound to the loopback address.
 * Datagrams come in through the blocking recvAndDecode or through the self re-arming
 * beginReceiveWrapper/receiveDataCallback chain. Both paths cut the bytes at the first zero,
 * decode UTF-8 and queue the text in _recvs, where getMessage parses it and checks for duplicates
 * and replies. Outgoing commands go from putMessage into _sends and a retry table keyed by message
 * ID. sendMan must be called periodically to send them, resend timed-out ones and expire
 * remembered IDs. close sends CLOSE_THIS to the own port so a pending receive returns before the
 * socket is closed.
 */
using System;
using System.Text;

using System.Net;
using System.Net.Sockets;

using TorveNix;

namespace KjUdp
{
	///<summary>
	/// UDPユーティリティ。
	///</summary>
	///
	public class UdpRecv
	{
		/// <summary>
		/// Static, so it switches verbose tracing for every instance at once; error lines written
		/// through eLog are not affected by it.
		/// </summary>
		public static bool Debug  = false;

		/// <summary>
		/// Marker text that close sends to this instance's own port; a received datagram starting
		/// with it sets closethis_received and stops the receive path instead of being queued.
		/// </summary>
		private static readonly string CLOSE_THIS = "CLOSE_THIS:";
		private static readonly string classKey = "[UdpRecv]";

		//
		//	受信・送信コマンドポート関連
		//
		private string _localPortName;
		private Encoding		_enc			= Encoding.UTF8;
		private UdpClient		_udpClie		= null;
		private int				_lPort			= -1;
		private IPEndPoint		_udpClie_endPoint;
		/// <summary>
		/// Shared by Receive and EndReceive, which overwrite it with the sender of the latest
		/// datagram; put reads its address and port right after, so the queued sender is that of
		/// the datagram just decoded.
		/// </summary>
		private IPEndPoint		_rEndPoint		= null;

		private DbgLog				_log			= null;
		/// <summary>
		/// Serialises BeginReceive, EndReceive and Send on _udpClie between the receive callback
		/// and callers of send.
		/// </summary>
		private object				_udpClie_locker = new object();

		/// <summary>
		/// Message-ID counter shared by putMessage and sendStartUp; each call takes the next number
		/// from it with readAndAdd(1).
		/// </summary>
		private MonitoredInt	_CMDSEQ			= new MonitoredInt(0);

		private StringUtil	_recvs				= null;
		private StringUtil	_sends				= null;

		/// <summary>
		/// _repWait, _repWaitTk and _retryRemain are keyed by the same message ID and hold the
		/// command line, its last send time and the resends left. _repWaitOut stays null unless
		/// set_sndRtyCountAndSec asks to stock commands whose retries ran out.
		/// </summary>
		private int					_repWaitSec		= 20;
		private StringUtil	_repWaitOut		= null;
		private StringUtil	_repWait		= null;
		private LongUtil	_repWaitTk		= null;
		private LongUtil	_retryRemain	= null;

		/// <summary>
		/// Four tables indexed by the slot that _rcvMesId.put_wM returns: ID, sender address,
		/// sender port and arrival time. A resent message with the same ID from the same sender is
		/// rejected until deleteRecvRemembrance expires it after _rcvRemaSec seconds.
		/// </summary>
		private LongUtil	_rcvMesId		= null;
		private StringUtil	_rcvMesAddr		= null;
		private LongUtil	_rcvMesPort		= null;
		private LongUtil	_rcvMesTime		= null;
		private int				_rcvRemaSec		= 0;

		/// <summary>
		/// close_is_called makes beginReceive and send refuse work; closethis_received is set by
		/// whichever receive path sees CLOSE_THIS and is polled by close.
		/// </summary>
		private bool		close_is_called		= false;
		private bool		closethis_received	= false;


		/// <summary>
		/// Holds the exception text of the latest failed bind, or null after a success; the
		/// constructor and portInfoFile_Create decide from it whether the port is usable.
		/// </summary>
		public string		create_udpClie_error = null;

		/// <summary>
		/// Set on the callback path when re-arming the receive fails or the callback throws, so
		/// callers can see that asynchronous reception has stopped.
		/// </summary>
		public string		receiveError	= null;

		/// <summary>
		/// Counted in put and reset to 0 once it exceeds 100, so it stays within 0 to 100.
		/// </summary>
		private int			putCounter		= 0;

		/// <summary>
		/// Directory remembered by portInfoFile_Create so portInfoFile_Delete can remove the same
		/// files during close.
		/// </summary>
		private string		portInfoFile_dir = null;


		//==============
		//	プロパティ
		public int LocalPort
		{
			get { return _lPort; }
		}

		public IPEndPoint LocalEndPoint
		{
			get { return _udpClie_endPoint; }
		}


		//======================
		//	コンストラクタなど
		//
		private bool init_this()
		{
			_recvs			= new StringUtil(null, 0);
			_sends			= new StringUtil(null, 0);

			_repWaitSec		= 20;
			_repWaitOut		= null;
			_repWait		= new StringUtil(null, 0);
			_repWaitTk		= new LongUtil(null, 0, -1);
			_retryRemain	= new LongUtil(null, 0, -1);

			_rEndPoint		= new IPEndPoint(IPAddress.Any, 0);

			_rcvMesId		= new LongUtil(null, 0, -1);
			_rcvMesAddr		= new StringUtil(null, 0);
			_rcvMesPort		= new LongUtil(null, 0, -1);
			_rcvMesTime		= new LongUtil(null, 0, -1);
			_rcvRemaSec		= _repWaitSec << 2;

			return true;
		}

		/// <summary>
		/// Overrides the 80-second default for how long received IDs are remembered.
		/// </summary>
		public void set_rcvRemaSec(int sec)
		{
			_rcvRemaSec		= sec;
		}

		/// <summary>
		/// Changes only the reply timeout used by sendMan; the retry count is given per message to
		/// putMessage, and _rcvRemaSec keeps its value. With mesStockYes a fresh stock is created
		/// so retry-exhausted commands can be fetched with get_sndRtyCommand; with false an
		/// existing stock is left as it is.
		/// </summary>
		public void set_sndRtyCountAndSec(int sec, bool mesStockYes)
		{
			_repWaitSec = sec;

			if (mesStockYes)
			{
				_repWaitOut = new StringUtil(null, 0);
			}
		}

		/// <summary>
		/// Takes the oldest retry-exhausted command line out of the stock; returns null when
		/// stocking is off or the stock is empty.
		/// </summary>
		public string get_sndRtyCommand()
		{
			if (_repWaitOut == null)	{ return null; }

			string	rstr = null;
			int		tIdx = _repWaitOut.getTop_wM(out rstr, true);
			if (tIdx == _repWaitOut.NullIndex)	{ return null; }
			return rstr;
		}


		//======
		//	構築
		public UdpRecv(string localportName, int lPort, int portRange, DbgLog log)
		{
			string		method_name		= "[UdpRecv][" + localportName + "]";

			try
			{
				_log			= log;
				_localPortName	= localportName;

				//
				//	とりあえずメンバを初期化
				//
				init_this();


				if (lPort > 0)
				{
					for (int i = 0; i < portRange; i++)
					{
						if (create_udpClie(lPort + i, true))
						{
							break;
						}
					}

					// After the loop the error reflects only the last attempt, which is null when
					// an attempt succeeded, because create_udpClie clears it then.
					if (create_udpClie_error != null )
					{
						eLog(method_name + " UDPクライアント使用不可");
					}
					else
					{
						this.log(method_name + " UDPクライアント生成OK, _lPort=" + _lPort);
					}
				}
				else
				{
					_lPort			= -1;
					_udpClie		= null;
				}
			}
			catch (Exception e)
			{
				eLog(method_name + e.ToString());
			}
		}

		/// <summary>
		/// Sends the CLOSE_THIS marker from a throwaway client to localhost on _lPort, so a Receive
		/// or BeginReceive waiting on this socket completes; it relies on _lPort being the bound
		/// port.
		/// </summary>
		public void send_closeThis()
		{
			string		method_name = "[send_closeThis]";

			try
			{
				log(method_name + KjString.str_Enter);

				UdpClient	w_client	= new UdpClient();
				try
				{
					byte[]		w_msg		=
						System.Text.Encoding.UTF8.GetBytes(CLOSE_THIS);

					int			send_size	= w_client.Send(w_msg, w_msg.Length, "localhost", _lPort);

					log(method_name
						+ " sent " + send_size
						+ " bytes"
					);

					System.Threading.Thread.Sleep(0);
				}
				finally
				{
					w_client.Close();
				}

				log(method_name + KjString.str_End);
			}
			catch (Exception e)
			{
				eLog(method_name + e.ToString());
			}
		}

		/// <summary>
		/// The first call deletes the port info files and sends CLOSE_THIS. It then polls
		/// closethis_received every 25 ms for up to 1500 ms (60 polls) before closing the socket,
		/// so the receive path can stop first. Later calls only resend the marker while it has not
		/// been seen.
		/// </summary>
		public void close(string caller)
		{
			string		method_name = "[close]";

			try
			{
				if (_log != null)
				{
					log(method_name + KjString.str_Enter +
						", caller=" + caller);
				}

				if (close_is_called)
				{
					if (! closethis_received)
					{
						send_closeThis();
					}

					if (_log != null)
					{
						log(method_name + " End (already called)");
					}
					return;
				}

				close_is_called = true;

				//
				//	ポート情報FileをDelete。
				//	(receive()ループなどの処理の前に行う。)
				//
				portInfoFile_Delete();


				if (! closethis_received)
				{
					send_closeThis();

					if (_udpClie != null)
					{
						if (_log != null)
						{
							log(method_name + " waiting " + CLOSE_THIS + " ...");
						}
						int		close_wait	= 0;
						while (close_wait < 1500)
						{
							System.Threading.Thread.Sleep(25);
							close_wait	+= 25;

							if (closethis_received)
							{
								if (_log != null)
								{
									log(method_name + " received " + CLOSE_THIS);
								}
								break;
							}
						}

						if (! closethis_received)
						{
							log(method_name + " timeout for " + CLOSE_THIS);
						}
					}

				}


				// The socket is closed even after a timeout, and _udpClie is cleared so send and
				// beginReceive refuse further work.
				if (_udpClie != null)
				{
					log(method_name + " closing ...");

					try
					{
						_udpClie.Close();
					}
					catch (Exception e)
					{
						eLog(method_name + e.ToString());
					}
					_udpClie			= null;
				}

				if (_log != null)
				{
					log(method_name + KjString.str_End);
				}
			}
			catch (Exception e)
			{
				eLog(method_name + e.ToString());
			}
		}

		/// <summary>
		/// Prefixes each line with the class key and the current port; logger failures are
		/// swallowed so logging cannot break the caller.
		/// </summary>
		private void log(string str)
		{
			try
			{
				if (_log == null)	{ return; }

				_log.wLog(classKey
					+ "[" + _lPort + "]"
					+ str
				);
			}
			catch
			{
			}
		}
		/// <summary>
		/// Same as log with a leading [!] so errors stand out; written whatever Debug says.
		/// </summary>
		private void eLog(string str)
		{
			try
			{
				if (_log == null)	{ return; }

				_log.wLog("[!]" + classKey
					+ "[" + _lPort + "]"
					+ str
				);
			}
			catch
			{
			}
		}


		//==============
		//	クライアント
		//
		public bool create_udpClie(int lPort, bool forceYes)
		{
			string		method_name		= "[create_udpClie]";

			try
			{
				if (_log != null)
				{
				method_name	+= "[lPort=" + lPort + "]";
					log(method_name + KjString.str_Enter);
				}


				if (forceYes && _udpClie != null)
				{
					log(method_name + " FORCE MODE, close current _udpClie ...");
					try
					{
					_udpClie.Close();
					}
					catch
					{
					}
					_udpClie				= null;
					_lPort				= -1;
				}


				//
				//	すでに生成されていれば終了。
				//
				if (_udpClie != null)
				{
					create_udpClie_error	= null;

					if (_log != null)
					{
						log(method_name + " End (Already created)");
					}
					return true;
				}


				//
				//	UDPクライアント生成。
				//
				if (lPort > 0)
				{
					_lPort	= lPort;
				}

				log(method_name + " creating _udpClie ...");

				try
				{
					// Binding to IPAddress.Loopback means only datagrams sent to the loopback
					// address reach this socket.
					_udpClie_endPoint	= new IPEndPoint(IPAddress.Loopback, _lPort);
					_udpClie			= new UdpClient(_udpClie_endPoint);
				}
				catch (Exception e)
				{
					create_udpClie_error	= e.ToString();
					eLog(method_name + e.ToString());
					_udpClie				= null;
					return false;
				}

				if (_udpClie == null)
				{
					create_udpClie_error	= " _udpClie null";
					eLog(method_name + create_udpClie_error);
					return false;
				}

				create_udpClie_error	= null;

				if (_log != null)
				{
					log(method_name + KjString.str_End);
				}
				return true;
			}
			catch (Exception e)
			{
				create_udpClie_error	= e.ToString();
				eLog(method_name + e.ToString());
				return false;
			}
		}

		/// <summary>
		/// Blocking receive of one datagram. Returns 1 when a text was queued in _recvs, and 0 when
		/// Receive threw or nothing decodable arrived (an NG entry is queued in that case). Returns
		/// -1 when there is no socket or the CLOSE_THIS marker arrived, which tells a receive loop
		/// to stop.
		/// </summary>
		public int recvAndDecode()
		{
			string	method_name = "[recvAndDecode]";

			byte[]	w_rcvbyt	= null;
			string	w_rcvstr	= null;

			try
			{
				if (Debug)
				{
					log(method_name + KjString.str_Enter);
				}

				if (_udpClie == null)
				{
					eLog(method_name + " udpClie null");
					return -1;
				}

				int		rcvlen	= 0;

				w_rcvbyt		= null;
				w_rcvstr		= null;

				int		end_pos = -1;
				try
				{
					if (Debug)
					{
						log(method_name + " _udpClie.Receive()...");
					}
					w_rcvbyt = _udpClie.Receive(ref _rEndPoint);
					if (Debug)
					{
						log(method_name + " _udpClie.Receive() done");
					}

					if (w_rcvbyt != null)
					{
						if (Debug)
						{
							log(method_name + " got by Receive(), Length="
								+ w_rcvbyt.Length
							);
						}

						// The text ends at the first zero byte: bytes 'A','B',0,'C' decode to
						// "AB". Without a zero byte the whole datagram is used.
						for (int i = 0; i < w_rcvbyt.Length; i++)
						{
							if (w_rcvbyt[i] == 0)
							{
								end_pos = i;
								break;
							}
						}
					}
				}
				catch (Exception e)
				{
					w_rcvbyt		= null;
					eLog(method_name + e.ToString());
					rcvlen			= 0;
					if (Debug)
					{
						log(method_name + KjString.str_End);
					}
					return rcvlen;
				}

				if (w_rcvbyt != null  &&  w_rcvbyt.Length > 0)
				{
					if (end_pos == -1)
					{
						end_pos = w_rcvbyt.Length;
					}

					w_rcvstr = _enc.GetString(w_rcvbyt, 0, end_pos);
				}

				// An empty datagram leaves w_rcvstr null and is recorded as an NG entry.
				if (w_rcvstr == null)
				{
					eLog(method_name + " null or 0bytes received");

					putNG();
					rcvlen			= 0;
				}
				else
				{
					if (w_rcvstr.StartsWith(CLOSE_THIS, StringComparison.Ordinal))
					{
						closethis_received	= true;

						log(method_name
							+ KjString.str_End
							+ " (" + CLOSE_THIS + ")"
						);
						return -1;
					}


					//
					//	受信したものをキューイングしておく。
					//
					put("1", w_rcvstr, _rEndPoint.Address, _rEndPoint.Port);


					if (Debug)
					{
						log(method_name + "[OK] \"" + w_rcvstr + "\"");
					}
					rcvlen			= 1;
				}


				if (Debug)
				{
					log(method_name + KjString.str_End);
				}

				return rcvlen;
			}
			catch (Exception e)
			{
				eLog(method_name + e.ToString());
				return 0;
			}
		}


		/**
		 * beginReceiveをwrapperしたもの。
		 * beginReceiveを呼ぶのはこのメソッドだけ。受信ループに関わる処理も含む。
		 * 戻り値は KjString.NG_PREFIX で始まれば異常回復不能。
		 * KjString.OK_PREFIX で始まるとループ終了でEnd。
		 */
		public string beginReceiveWrapper(UdpRecvInfo rInfo, int tryCount, int waitMsec)
		{
			string	method_name	= "[beginReceiveWrapper]";
			try
			{
				// Only NG results tagged EXBR:, meaning BeginReceive itself threw, are retried
				// after sleeping waitMsec. Any other NG result, such as close_is_called, is
				// returned at once. With the callback's 256 tries and 50 ms, this can block up to
				// 255 × 50 ms = 12.75 s before returning NG ROUT.
				if (Debug)
				{
					log(method_name
						+ " Enter, tryCount=" + tryCount
						+ " waitMsec=" + waitMsec
					);
				}

				string ret	= null;
				for (int i = 0; i < tryCount; i++)
				{
					if (i != 0)
					{
						System.Threading.Thread.Sleep(waitMsec);
					}

					if (Debug)
					{
						log(method_name + "[" + i + "] calling beginReceive() ...");
					}
					ret		= beginReceive(rInfo);
					if (Debug)
					{
						log(method_name + "[" + i + "] beginReceive() returned " + ret);
					}

					if (ret.StartsWith(KjString.OK_PREFIX, StringComparison.Ordinal))
					{
						if (Debug)
						{
							log(method_name + KjString.str_End);
						}
						return ret;
					}

					if (! ret.StartsWith((KjString.NG_PREFIX + "EXBR:"), StringComparison.Ordinal))
					{
						eLog(method_name + " End, " + ret);
						return ret;
					}
				}

				eLog(method_name + " retry out");
				return KjString.NG_PREFIX + "ROUT " + tryCount + ": " + ret;
			}
			catch (Exception e)
			{
				eLog(method_name + e.ToString());
				return KjString.NG_PREFIX + "EX:" + e.ToString();
			}
		}


		/**
		 * ※これを直接呼ぶのは、beginReceiveWrapper()だけ
		 */
		private string beginReceive(UdpRecvInfo rInfo)
		{
			string	method_name	= "[beginReceive]";
			try
			{
				if (Debug)
				{
					log(method_name
						+ " Enter, LocalPort=" + rInfo.LocaEndPoint.Port
					);
				}


				// Once close has started no new receive is armed, so the asynchronous loop ends
				// with the pending callback.
				if (close_is_called)
				{
					return KjString.NG_PREFIX + "CLS: close_is_called";
				}
				if (_udpClie == null)
				{
					return KjString.NG_PREFIX + "NULL: _udpClie null";
				}


				try
				{
					if (Debug)
					{
						log(method_name + " _udpClie.BeginReceive()...");
					}
					lock (_udpClie_locker)
					{
						_udpClie.BeginReceive(
							new AsyncCallback(receiveDataCallback),
							rInfo
						);
					}

				}
				catch (Exception e)
				{
					eLog(method_name + e.ToString());
					return KjString.NG_PREFIX + "EXBR: _udpClie.BeginReceive(), "
						+ e.ToString();
				}


				if (Debug)
				{
					log(method_name + KjString.str_End);
				}
				return KjString.OK_PREFIX;
			}
			catch (Exception e)
			{
				eLog(method_name + e.ToString());
				return KjString.NG_PREFIX + "EX:" + e.ToString();
			}
		}

		/// <summary>
		/// Completion callback for BeginReceive. Every outcome except the CLOSE_THIS marker re-arms
		/// reception through beginReceiveWrapper, so one failed or empty datagram does not stop the
		/// loop. An NG result from re-arming is kept in receiveError; an unexpected exception
		/// records receiveError and calls close.
		/// </summary>
		private void receiveDataCallback(IAsyncResult ar)
		{
			string		method_name = "[receiveDataCallback]";

			try
			{
				UdpRecvInfo rInfo 	= ar.AsyncState as UdpRecvInfo;

				if (Debug)
				{
					log(method_name + KjString.str_Enter
						+ ", LocalPort=" + rInfo.LocaEndPoint.Port
					);
				}


				byte[]	w_rcvbyt	= null;
				try
				{
					lock (_udpClie_locker)
					{
						// EndReceive fills _rEndPoint with the sender, which put reads further
						// down.
						w_rcvbyt	= _udpClie.EndReceive(ar, ref _rEndPoint);
					}
				}
				catch (Exception e)
				{
					eLog(method_name + " at _udpClie.EndReceive()" + e.ToString());
					//
					// リトライ値と時間を変更したい場合はこのメソッドに。
					//
					string	ret	= beginReceiveWrapper(rInfo, 256, 50);
					if (Debug)
					{
						log(method_name + " End, beginReceiveWrapper() returned " + ret);
					}
					if (ret.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
					{
						receiveError = ret;
					}

					if (Debug)
					{
						log(method_name + KjString.str_End);
					}
					return;
				}

				if (w_rcvbyt == null)
				{
					eLog(method_name + " EndReceive() returned null");
					//
					// リトライ値と時間を変更したい場合はこのメソッドに。
					//
					string	ret	= beginReceiveWrapper(rInfo, 256, 50);
					if (Debug)
					{
						log(method_name + " End, beginReceiveWrapper() returned " + ret);
					}
					if (ret.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
					{
						receiveError = ret;
					}

					if (Debug)
					{
						log(method_name + KjString.str_End);
					}
					return;
				}

				if (Debug)
				{
					log(method_name + " EndReceive() returned "
						+ w_rcvbyt.Length + "[byte]"
					);
				}


				if (w_rcvbyt.Length < 1)
				{
					//
					// リトライ値と時間を変更したい場合はこのメソッドに。
					//
					string	ret	= beginReceiveWrapper(rInfo, 256, 50);
					if (Debug)
					{
						log(method_name + " End, beginReceiveWrapper() returned " + ret);
					}
					if (ret.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
					{
						receiveError = ret;
					}

					if (Debug)
					{
						log(method_name + KjString.str_End);
					}
					return;
				}


				int		end_pos = -1;
				for (int i = 0; i < w_rcvbyt.Length; i++)
				{
					if (w_rcvbyt[i] == 0)
					{
						end_pos = i;
						break;
					}
				}
				if (end_pos == -1)
				{
					end_pos = w_rcvbyt.Length;
				}


				string	w_rcvstr	= null;
				try
				{
					w_rcvstr = _enc.GetString(w_rcvbyt, 0, end_pos);
				}
				catch
				{
				}
				if (w_rcvstr == null)
				{
					eLog(method_name + " _enc.GetString() returned null");
					//
					// リトライ値と時間を変更したい場合はこのメソッドに。
					//
					string	ret	= beginReceiveWrapper(rInfo, 256, 50);
					if (Debug)
					{
						log(method_name + " End, beginReceiveWrapper() returned " + ret);
					}

					if (ret.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
					{
						receiveError = ret;
					}

					if (Debug)
					{
						log(method_name + KjString.str_End);
					}
					return;
				}

				// The marker is not queued and reception is not re-armed, which lets close see
				// closethis_received and close the socket.
				if (w_rcvstr.StartsWith(CLOSE_THIS, StringComparison.Ordinal))
				{
					closethis_received	= true;

					if (Debug)
					{
						log(method_name
							+ KjString.str_End
							+ " (" + CLOSE_THIS + ")"
						);
					}

					return;
				}


				//
				//	受信したものをキューイングしておく。
				//
				put("1", w_rcvstr, _rEndPoint.Address, _rEndPoint.Port);

				if (Debug)
				{
					log(method_name + "[OK] \"" + w_rcvstr + "\"");
				}


				//
				// リトライ値と時間を変更したい場合はこのメソッドに。
				//
				string	ret2	= beginReceiveWrapper(rInfo, 256, 50);
				if (Debug)
				{
					log(method_name + " End, beginReceiveWrapper() returned " + ret2);
				}
				if (ret2.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
				{
					receiveError = ret2;
				}

				if (Debug)
				{
					log(method_name + KjString.str_End);
				}
			}
			catch (Exception e)
			{
				eLog(method_name + e.ToString());
				receiveError = e.ToString();
				close(method_name);
			}
		}


		//===============
		//	キューイング
		//
		private void putNG()
		{
			put("0", "", null, 0);
		}
		private void put(string okng, string mess, IPAddress rAdr, int rPort)
		{
			string	rectim	= "";
			if (rAdr != null)
			{
				rectim		= rAdr.ToString();
			}

			lock (_recvs.SyncRoot)
			{
				_recvs.add(okng + ",:;" + mess + ",:;" + rectim + ",:;" + rPort);

				putCounter++;
				if (putCounter > 100)
				{
					putCounter = 0;
				}
			}
		}

		/// <summary>
		/// Returns the next entry that _getMessage accepts, or null when _recvs is empty. Rejected
		/// entries (bad format, duplicate ID, unknown reply) are skipped. When deleteYes is false
		/// they are still queued, so they are removed here to keep the loop from returning to them.
		/// </summary>
		public StringUtil getMessage(bool deleteYes, bool autoReplyYes)
		{
			string		method_name	= "[getMessage]";

			try
			{
				if (Debug)
				{
					log(method_name + KjString.str_Enter
						+ ", delete=" + deleteYes
						+ " autoReply=" + autoReplyYes
					);
				}


				StringUtil	su		= null;
				while (true)
				{
					int			tIdx	= -1;
					su		= _getMessage(deleteYes, out tIdx, autoReplyYes);
					if (tIdx == -1)
					{
						if (Debug)
						{
							log(method_name
								+ KjString.str_End
								+ " (_recvs empty)"
							);
						}

						return null;
					}

					if (su == null)
					{
						if (! deleteYes)
						{
							deleteMessage(tIdx);
						}
						continue;
					}

					break;
				}


				if (Debug)
				{
					log(method_name + KjString.str_End);
				}
				return su;
			}
			catch (Exception e)
			{
				eLog(method_name + e.ToString());
				return null;
			}
		}
		/// <summary>
		/// Takes the oldest line from _recvs, removing it when deleteYes is true, and splits it on
		/// ,:;. Exactly five fields are required: okng, command, text, sender address, sender port.
		/// tIdx is -1 only when the queue is empty; otherwise null means the entry was rejected. On
		/// success, two further puts add a null and the raw line to the split result.
		/// </summary>
		private StringUtil _getMessage(
			bool		deleteYes,
			out int		tIdx,
			bool		autoReplyYes
		)
		{
			string		method_name	= "[_getMessage]";

			string	w_recv		= null;
			tIdx				= _recvs.getTop_wM(out w_recv, deleteYes);
			if (tIdx == _recvs.NullIndex  ||  w_recv == null)
			{
				tIdx			= -1;
				return null;
			}

			StringUtil	messSU	= new StringUtil(null, 0);
			messSU.split_byString(w_recv, ",:;",	false, null);

			int		len			= messSU.Length;
			if (len != 5)
			{
				eLog(method_name
					+ " split_byString() Error! \"" + w_recv + "\""
				);

				return null;
			}

			int		messID		= getMessage_messID(messSU, autoReplyYes);
			if (messID < 0)
			{
				log(method_name
					+ " Illegal format. \"" + w_recv + "\""
				);

				return null;
			}

			messSU.put(null);
			messSU.put(w_recv);
			return messSU;
		}

		/// <summary>
		/// Runs the ID check with auto-reply on a message fetched with autoReplyYes false, so the
		/// reply can be sent after the caller handled it. Returns false for an invalid or already
		/// registered ID.
		/// </summary>
		public bool getMessage_reply(StringUtil messSU)
		{
			int			messID		= getMessage_messID(messSU, true);
			if (messID < 0)		{ return false; }

			return true;
		}

		/// <summary>
		/// Reads field 1 as a direction sign followed by a numeric ID. '&lt;' marks an incoming
		/// message: it needs a positive port and a sender address, and is rejected when the same ID
		/// from the same sender is remembered. With autoReplyYes it is also remembered and answered
		/// with "&gt;ID,:;REPLY". '&gt;' marks the reply to one of our messages and ends its
		/// retrying. Returns the ID, or -1 on rejection.
		/// </summary>
		private	int getMessage_messID(StringUtil messSU, bool autoReplyYes)
		{
			string		method_name	= "[getMessage_messID]";

			if (Debug)
			{
				log(method_name + KjString.str_Enter);
			}

			string		command		= messSU.getString(1);

			// A command shorter than two characters carries no ID; it also clears all remembered
			// IDs of that sender address and port.
			if (command == null  ||  command.Length < 2)
			{
				string		rAddr		= messSU.getString(3);
				int			rPort		= messSU.getAsInteger(4, -1);
				clearReceivedMessage(rAddr, rPort);
				return -1;
			}

			// For "<12", messageID is "12", which the conversion turns into 12.
			string		messageID	= command.Substring(1);
			KjString	kmessageID	= new KjString(messageID);
			int			messIDXN	= -1;
			kmessageID.convertToInt32_hyper(out messIDXN);
			if (messIDXN < 0)
			{
				eLog(method_name + " MessID NG.");
				return -1;
			}

			if (command[0] == '<')
			{
				//
				//	メッセージ受信時。
				//
				int			rPort		= messSU.getAsInteger(4, -1);
				if (rPort < 1)
				{
					eLog(method_name + " Illega Port No.");
					return -1;
				}

				string		rAddr		= messSU.getString(3);
				if (rAddr == null  ||  rAddr.Length < 1)
				{
					eLog(method_name + " server?");
					return -1;
				}


				if (isReceivedMessage(rAddr, rPort, messIDXN))
				{
					log(method_name
						+ " Received ALREADY. MessID=" + messIDXN
					);
					return -1;
				}

				// Only auto-replied messages are remembered, so without autoReplyYes a resent copy
				// is not recognised as a duplicate here.
				if (autoReplyYes)
				{
					registReceivedMessage(rAddr, rPort, messIDXN);
					send(">" + messageID	+ ",:;"	+ "REPLY",
						rAddr, rPort);
				}

				if (Debug)
				{
					log(method_name + KjString.str_End);
				}
				return messIDXN;
			}
			else if (command[0] == '>')
			{
				//
				//	メッセージ送信時
				//
				bool		atLeastOne	= false;


				// All three retry tables must hold the ID. If any delete fails, the reply is
				// reported as unknown and -1 is returned, while deletes already done stay done.
				if (! _repWait.delete_wM(messIDXN))
				{
					atLeastOne	= true;
				}

				if (! _repWaitTk.delete_wL(messIDXN))
				{
					atLeastOne	= true;
				}

				if (! _retryRemain.delete_wL(messIDXN))
				{
					atLeastOne	= true;
				}


				if (atLeastOne)
				{
					log(method_name
						+ " Deletable command is NOT found."
						+ " CommandID=" + messIDXN
					);
					return -1;
				}

				if (Debug)
				{
					log(method_name + "[OK] CMD Replyed. CMD-ID=" + messIDXN);
				}
				return messIDXN;
			}
			else
			{
				return -1;
			}
		}

		/// <summary>
		/// Collects every slot whose stored ID equals messIDXN. Returns true only when the address
		/// and port in the same slot also match, so equal IDs from different senders are kept
		/// apart.
		/// </summary>
		private bool isReceivedMessage(string serv, int port, int messIDXN)
		{
			LongUtil		indexL	= _rcvMesId.collect_byValue_wL(messIDXN);
			if (indexL.Length < 1)	{ return false; }

			bool			found	= false;
			lock (_rcvMesAddr.SyncRoot)
			{
				lock (_rcvMesPort)
				{
					while (true)
					{
						long		rIdx	= -1;
						int			tIdx	= indexL.NullIndex;
						if (! indexL.getTop(out rIdx, true, out tIdx))	{ break; }

						if (
							(! _rcvMesAddr.isEquals(tIdx, serv))
						||	(! _rcvMesPort.isEquals(tIdx, port))
						)
						{
							continue;
						}


						found		= true;
						break;
					}
				}
			}
			return found;
		}

		/// <summary>
		/// Stores ID, address, port and the current time under the one slot index taken from
		/// _rcvMesId, keeping the four tables aligned.
		/// </summary>
		private int registReceivedMessage(string serv, int port, int messIDXN)
		{
			int	tIdx	= _rcvMesId.put_wM(messIDXN);
			_rcvMesAddr.putNS_wM(tIdx, serv);
			_rcvMesPort.putNS_wM(tIdx, port);
			_rcvMesTime.putTimeNow_wM(tIdx);

			log("[registReceivedMessage] messID=" + messIDXN + " tIdx=" + tIdx);
			return tIdx;
		}

		/// <summary>
		/// Removes every remembered entry of this address and port from all four tables; entries of
		/// the same address with another port are kept.
		/// </summary>
		private void clearReceivedMessage(string serv, int port)
		{
			StringUtil	indexSU	= null;
			lock (_rcvMesAddr.SyncRoot)
			{
				indexSU		= _rcvMesAddr.collectMembers(serv);
			}
			if (indexSU == null || indexSU.Length < 1)			{ return; }

			log("[clearReceivedMessage] Delete registing info."
				+ " serv=\"" + serv + "\""
				+ " port=" + port
			);

			while (true)
			{
				int			tIdx	= indexSU.getTopIndex(true);
				if (tIdx == indexSU.NullIndex)			{ break; }

				bool		r_port	= _rcvMesPort.deleteIfEquals_wL(tIdx, port, true);
				if (r_port)
				{
					_rcvMesId.delete_wL(tIdx);
					_rcvMesAddr.delete_wM(tIdx);
					_rcvMesTime.delete_wL(tIdx);
				}
			}
		}



		public bool	deleteMessage(int tIdx)
		{
			return _recvs.delete_wM(tIdx);
		}


		//==============
		//	送出関連
		//
		public int sendStartUp(bool reply, string rHost, int rPort)
		{
			int		cmdno = _CMDSEQ.readAndAdd(1);

			string	command = null;
			if (reply)
			{
				command = "@STARTUP";
			}
			else
			{
				command = "STARTUP";
			}

			return send("<" + cmdno 
				+ ",:;"
				+ command
				+ "+++UDP_PORT_" + _localPortName + "=" + _lPort + "+++",
				rHost, rPort);
		}


		/// <summary>
		/// Publishes the bound port for other processes. Normally it writes _lPort to
		/// dir\UDP_COMMAND_PORT_&lt;name&gt;.txt and deletes the error file. When binding failed,
		/// it deletes the port file and writes the dated error text to the _ERROR_ file instead.
		/// Returns OK_PREFIX or NG_PREFIX followed by the file name, or NG_PREFIX and the exception
		/// text.
		/// </summary>
		public string portInfoFile_Create(string dir)
		{
			try
			{
				portInfoFile_dir		= dir;

				string	pift	= dir + "\\UDP_COMMAND_PORT_"			+ _localPortName + ".txt";
				string	pifte	= dir + "\\UDP_COMMAND_PORT_ERROR_"		+ _localPortName + ".txt";

				if (create_udpClie_error != null)
				{
					KjFile.Delete(pift);

					KjLog	log = new KjLog(pifte, false);
					try
					{
						log.writeText_openAfresh("UTF-8", true);
						log.writeText_one_withDate(create_udpClie_error, " ");
					}
					finally
					{
						log.Close();
					}
					return KjString.NG_PREFIX + log.FileName;
				}


				KjFile.Delete(pifte);

				KjLog	log2 = new KjLog(pift, false);
				try
				{
					log2.writeText_openAfresh("UTF-8", true);
					log2.writeText_one(_lPort.ToString());
				}
				finally
				{
					log2.Close();
				}

				return KjString.OK_PREFIX + log2.FileName;
			}
			catch (Exception e)
			{
				return KjString.NG_PREFIX + e.ToString();
			}
		}
		/// <summary>
		/// Reads the port another process published under proc_id; returns -1 when the content is
		/// empty, not an integer, or reading throws.
		/// </summary>
		public static	int portInfoFile_Read(string dir, string proc_id)
		{
			try
			{
				KjLog	log			= new KjLog(
					false,		// clientOnly
					dir,		// logDir
					"UDP_COMMAND_PORT_" + proc_id,		// FilePath
					"txt"		// extention
				);

				string	contents	= null;
				string	charSet		= "UTF-8";
				int		codePage	= 65001;
				log.readFileContents(out contents,  out charSet, out codePage);
				if (KjString.isNOZLS(contents))			{ return -1; }


				int		w_int		= -1;
				if (! KjString.convToInteger32(contents, out w_int))	{ return -1; }

				return w_int;
			}
			catch
			{
				return -1;
			}
		}
		/// <summary>
		/// Deletes the port file and keeps the error file as .bak, so readers stop finding this
		/// port before close waits for the receive path.
		/// </summary>
		private void		portInfoFile_Delete()
		{
			try
			{
				string	pift	= portInfoFile_dir + "\\UDP_COMMAND_PORT_"		 + _localPortName + ".txt";
				string	pifte	= portInfoFile_dir + "\\UDP_COMMAND_PORT_ERROR_" + _localPortName + ".txt";

				KjFile.Delete(pift);
				KjFile.Rename(pifte, pifte+".bak", true);
			}
			catch
			{
			}
		}



		//======================
		//	送出（キューイング）
		//
		public int send(string str, string rHost, int rPort)
		{
			string	method_name = "[send][→" + rHost + ":" + rPort + "]";

			try
			{
				log(method_name + KjString.str_Enter);

				if (close_is_called)
				{
					eLog(method_name + " close_is_called");
					return -1;
				}
				if (_udpClie == null)
				{
					eLog(method_name + " _udpClie is null."
						+ " cannot send this; \"" + str + "\""
					);
					return -1;
				}


				if (str == null || str.Length < 1)
				{
					log(method_name + " End, NONE (null or ZERO-length)");
					return 0;
				}

				byte[]	w_sndbyt	= null;
				try
				{
					w_sndbyt = _enc.GetBytes(str);
				}
				catch
				{
				}
				if (w_sndbyt == null || w_sndbyt.Length < 1)
				{
					eLog(method_name + " End, GetBytes(" + str + ") error");
					return -1;
				}


				int		sendlen = 0;
				for (int i = 0; i < 8; i++)
				{
					try
					{
						log(method_name + " _udpClie.Send() sending \""
							+ str + "\" ..."
						);
						lock (_udpClie_locker)
						{
							sendlen = _udpClie.Send(w_sndbyt, w_sndbyt.Length,
								rHost, rPort);
						}
					}
					catch (Exception e)
					{
						eLog(method_name + " _udpClie.Send()" + e.ToString());
						sendlen = -1;
					}

					if (sendlen == w_sndbyt.Length)
					{
						break;
					}

					eLog(method_name + " sent byte unmatch. sent="
						+ sendlen + "bytes, source=" + w_sndbyt.Length + "bytes."
					);

					System.Threading.Thread.Sleep(200);
				}

				log(method_name + KjString.str_End);
				return sendlen;
			}
			catch (Exception e)
			{
				eLog(method_name + e.ToString());
				return -1;
			}
		}

		/// <summary>
		/// Queues without a destination: host null and port -1.
		/// </summary>
		public void putMessage(string messg, int tryCount)
		{
			putMessage(messg, tryCount, null, -1);
		}
		public bool putMessage(string messg, int tryCount, string rHost, int rPort)
		{
			string	method_name = "[putMessage]";

			try
			{
				int			messageID	= _CMDSEQ.readAndAdd(1);
				string		str	= "@CMD["
					+ messageID
					+ "],:;" + rHost
					+ ",:;" + rPort
					+ ",:;" + messg
					;
				if (_log != null)
				{
					log(method_name + " msg=" + str);
				}
				_sends.add_wM(str);


				if (_repWait.add_wM(messageID, str) != _repWait.NullIndex)
				{
					if (_log != null)
					{
						log(method_name + " 送信管理 cmdNo=" + messageID);
					}
					_repWaitTk.putTimeNow_wM(messageID);
					_retryRemain.addNS_wL(messageID, tryCount - 1);
				}

				return true;
			}
			catch (Exception e)
			{
				eLog(method_name + e.ToString());
				return false;
			}
		}
		/// <summary>
		/// For each ID whose last send is older than sec seconds, the time is reset to now. With
		/// resends left, the count is lowered and the line requeued in _sends. Otherwise the ID is
		/// dropped from all three tables and, if stocking is on, its line goes to _repWaitOut. With
		/// tryCount 3, timeouts leave 1, then 0 resends, and the third timeout ends retrying.
		/// </summary>
		private bool collectAndRetry_tout(int sec)
		{
			string	method_name = "[collectAndRetry_tout]";

			int		tout_count	= 0;

			LongUtil	tIdxL = _repWaitTk.collectTimeOver_wL(sec);
			if (tIdxL == null)	{ return false; }

			tout_count	= tIdxL.Length;
			if (tout_count < 1) { return false; }


			eLog(method_name + " TIMEOUT(" + sec + "sec) is detected."
				+ " count=" + tout_count
			);
			tIdxL.dump(_log);

			do
			{
				long	cmTm	= -1;
				int		tIdx	= tIdxL.NullIndex;
				if (! tIdxL.getTop(out cmTm, true, out tIdx))
				{
					break;
				}

				string	cmd = _repWait.getString_wM(tIdx);
				// This inner loop runs at most once; every path ends with break.
				while (cmd != null)
				{
					_repWaitTk.replaceTimeNow_wM(tIdx);

					int		remain	= (int) _retryRemain.getLong_wL(tIdx);
					if (remain < 1)
					{
						eLog(method_name + "[tIdx=" + tIdx + "] RetryOver, Could not send \""
							+ cmd + "\""
						);
						if (_repWaitOut != null  &&  cmd != null)
						{
							_repWaitOut.add_wM(cmd);
						}

						_repWaitTk.delete_wL(tIdx);
						_repWait.delete_wM(tIdx);
						_retryRemain.delete_wL(tIdx);
						break;
					}

					if (! _retryRemain.addTo_wL(tIdx, -1))		{ break; }

					log(method_name
						+ "[tIdx=" + tIdx + "] \""
						+ cmd + "\""
						+ " Remain=" + (remain - 1)
					);
					_sends.add_wM(cmd);
					break;
				}
			} while (true);

			return true;
		}

		/// <summary>
		/// Forgets received IDs older than _rcvRemaSec; after that, a repeated ID from the same
		/// sender is accepted again.
		/// </summary>
		private bool deleteRecvRemembrance()
		{
			LongUtil	tIdxL = _rcvMesTime.collectTimeOver_wL(_rcvRemaSec);
			if (tIdxL == null)	{ return false; }

			int		remea_count	= tIdxL.Length;
			if (remea_count < 1) { return false; }

			while (true)
			{
				long	cmTm	= -1;
				int		tIdx	= tIdxL.NullIndex;
				if (! tIdxL.getTop(out cmTm, true, out tIdx))
				{
					break;
				}

				if (Debug)
				{
					log("[deleteRecvRemembrance] delete remembrance. tIdx=" + tIdx);
				}

				_rcvMesAddr.delete_wM(tIdx);
				_rcvMesId.delete_wL(tIdx);
				_rcvMesPort.delete_wL(tIdx);
				_rcvMesTime.delete_wL(tIdx);
			}

			return true;
		}

		/// <summary>
		/// Meant to be called periodically. It sends up to loopTimes queued lines, then resends
		/// timed-out commands and expires received IDs. Returns the total bytes sent.
		/// </summary>
		public int sendMan(int loopTimes)
		{
			string	method_name = "[sendMan]";

			int		sentlen	= 0;
			try
			{
				if (Debug)
				{
					log(method_name + KjString.str_Enter);
				}

				for (int i = 0; i < loopTimes; i++)
				{
					string	w_send	= null;
					lock (_sends.SyncRoot)
					{
						try
						{
							w_send = _sends.getTop(true);
						}
						catch
						{
						}

						if (w_send == null)
						{
							break;
						}
					}

					int		len	= 0;
					// The ID is cut from field 0: "@CMD[12]" becomes "12]" after "[" and "12"
					// before "]". The text of field 3 goes out as "<12,:;text" to the host and
					// port in fields 1 and 2, with port 0 when unparsable.
					if (w_send.StartsWith("@CMD[", StringComparison.Ordinal))
					{
						StringUtil		w_setu	= new StringUtil(null, 0);
						w_setu.split_byString(w_send, ",:;",	false,	null);
						KjString		w_kstr	= new KjString(w_setu.getString(0));
						w_kstr.Divide("[", "");
						w_kstr.useLatter();
						w_kstr.Divide("]", "");

						len = send("<" + w_kstr.DivFormer
							+ ",:;" + w_setu.getString(3)	// message
							,
							w_setu.getString(1),					// rHost
							w_setu.getAsInteger(2, 0)				// rPort
						);

						if (len < 0)
						{
							eLog(method_name + " send() error! str=\"" + w_send + "\"");
						}
					}
					else
					{
						eLog(method_name + " 送信対象外, str=" + w_send);
						// Lines not in @CMD form are dropped with -999, so they never count toward
						// the total.
						len = -999;
					}

					log(method_name + " sent=" + len);
					if (len > 0)
					{
						sentlen += len;
					}
				}


				collectAndRetry_tout(_repWaitSec);
				deleteRecvRemembrance();


				return sentlen;
			}
			catch (Exception e)
			{
				eLog(method_name + e.ToString());
				return sentlen;
			}
		}

		public bool sendResp(StringUtil dest, string command)
		{
			//
			//	destにnullを指定すると、自分自身にpingを送る。
			//
			if (dest == null)
			{
				if (command == null)	{ command = "pingMe"; }

				log("[sendResp] send to myself."
					+ " \"" + command + "\""
					+ " _lPort=" + _lPort
				);
				putMessage(command + "+++", 4, "localhost", _lPort);
				return true;
			}


			log("[sendResp][" + command + "]"
				+ " fromAddr=" + dest.getString(3)
				+ " fromPort=" + dest.getString(4)
			);


			if (command.Equals("REPLY"))				{ return true; }
			if (command.Equals("pingMe"))				{ return true; }

			if (command.Equals("ping"))
			{
				int iPort	= dest.getAsInteger(4, -1);
				if (iPort != -1)
				{
					putMessage("@ping+++", 4, dest.getString(3), iPort);
				}
				return true;
			}
			if (command.Equals("@ping"))				{ return true; }


			return false;
		}
	}
}
