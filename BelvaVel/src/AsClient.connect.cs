/*
 * Handles the network side of one proxied HTTP exchange inside the partial AsClient class. Connect
 * opens a plain or TLS socket to the remote host or to the configured HTTP proxy, starts
 * asynchronous receiving through StartReceive_netside, then forwards the request with
 * sendToOutside. Other helpers answer the inside client without any remote connection: with a
 * substitute image, a small HTML page linking to a URL, a redirect, or log, control and error
 * pages built by AsClient_localReply. ReceiveDataCallback_Netside and its Next step complete each
 * asynchronous receive under the socket lock and pass the result on, while send_request_end closes
 * out one exchange through the shared _sendOrder queue. A static credMode table, stored as
 * "mode,host:port" lines, chooses TLS certificate verification per host and port.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Collections;
using System.IO;
using System.Text.RegularExpressions ;
using System.Security.Cryptography.X509Certificates;
using KjTcpIp;
using TorveNix;
using SecOptions;
using SecCert;

namespace BelvaVel
{
	public partial class AsClient : IDisposable
	{
		/// <summary>
		/// Marks the exchange disposed and decrements the shared TransactingCount. It then polls
		/// _sendOrder and sleeps only while this exchange's own Id is at the head, leaving early if
		/// the head differs, the queue is empty, or the client is disposed or locally closed.
		/// </summary>
		private void send_request_end(InsideInfo insInf)
		{
			string logKey = "[send_request_end]";
			try
			{
				if(ElvaTo.DebugNow){logKey = logKey + "[th=" + insInf.netInfo.Id + "]"; log(logKey + " Enter, insideRecvStarted=" + insInf.insideRecvStarted);}
				
				insInf.isDisposed = true;
				
				if(TransactingCount.addAndRead(-1) == 0)
				{// 最後の子の取引が終了したら、そのタイムスタンプ(=動きが無くなった時刻)を記録する
					LastChildClearedTicks = KjTime.Now;
				}
				
				// saf counts simulated milliseconds from 0 to 3980 in steps of 20. That allows at
				// most 200 polls with 20 ms sleeps, about 4 seconds in total.
				for(int saf=0;saf<4000;saf+=20)
				{
					if(isDisposed) break;
					if(isLocalClosed)
					{
						Dispose();
						break;
					}

					object[] d = null;
					// aNow_index is the Id of the head entry of _sendOrder, or NullIndex when the
					// queue is empty.
					int aNow_index = _sendOrder.getTop_wM(ref d , false);
					if(ElvaTo.DebugNow){log(logKey + " Latest _sendOrder object is id=" + aNow_index);}

					if(aNow_index == _sendOrder.NullIndex  ||  aNow_index != insInf.netInfo.Id) break;

					Thread.Sleep(20);
				}

				// The entry is removed whether the wait ended early or ran out.
				_sendOrder.delete_wM(insInf.netInfo.Id);

				// A captured reply is handed to the main object once, then cleared so it is not
				// reported a second time.
				if(insInf.dumpInfo != null)
				{
					_main.notifyCapturedReply(insInf);
					insInf.dumpInfo = null;
				}

				// Child threads only record a non-keep-alive reply in nonKeepAliveDetected and
				// return; they never dispose or re-register the client.
				if(!insInf.netInfo.InitialTh)
				{
					if(insInf.NotKeepAlive)
						nonKeepAliveDetected = true;

					if(ElvaTo.DebugNow){log(logKey + " End (送信子スレッド完了, 経過時間=" + KjTime.getDiff_tik2msec(insInf.started_ticks) + "[msec])");}
					return;
				}
				else
				{
					if(ElvaTo.DebugNow){log(logKey + " 送信親スレッドの転送業務完了, 経過時間=" + KjTime.getDiff_tik2msec(insInf.started_ticks) + "[msec])");}

					// On the parent thread, a non-keep-alive reply disposes the client. Otherwise
					// the client and this InsideInfo are registered back with asClieClsMngr.
					if(insInf.NotKeepAlive)
					{
						Dispose();
						if(ElvaTo.DebugNow){log(logKey + " End (Not KeepAlive)");}
						return;
					}
					_main.asClieClsMngr.addAsClient(this , insInf);
				}
			}
			catch(Exception e)
			{
				eLog(logKey + e.ToString());
				Dispose();
			}
			// Reached only on the parent keep-alive path or after an exception; every other path
			// returns earlier.
			log(logKey + KjString.str_End);
		}
		
		/// <summary>
		/// Polls lastDataStatus every 50 ms while it equals 1. It gives up once sl_count exceeds
		/// 2000, which happens after the 41st sleep (2050 ms), then reports the
		/// endsBy_stacksendCompleted flag.
		/// </summary>
		private bool waitingfor_stacksendCompletion(InsideInfo insInf , string logKey)
		{
			try
			{
				int sl_count = 0;
				while(lastDataStatus.Value == 1)
				{
					if(ElvaTo.DebugNow) log(logKey + " lastDataStatus==1, waiting...");
					Thread.Sleep(50);
					sl_count += 50;
					if(sl_count > 2000) break;
				}
				
				// The flag is reset first because its value after setBool_if is returned as the
				// result. An exception disposes the client and yields false.
				insInf.netInfo.endsBy_stacksendCompleted = false;
				insInf.netInfo.isCalled_sendToInside_sendStack.setBool_if(1 , ref insInf.netInfo.endsBy_stacksendCompleted , true);
				if(insInf.netInfo.endsBy_stacksendCompleted)
				{
					return true;
				}
				return false;
			}
			catch(Exception e)
			{
				eLog(logKey + e.ToString());
				Dispose();
			}
			return false;
		}
		
		// 送信親側スレッド
		private long send_request_replyLocally(InsideInfo insInf , KjString urlParts)
		{
			try
			{
				return _replyLocally(insInf , urlParts);
			}
			catch(Exception e)
			{
				string LKEY_SRRL = "[send_request_replyLocally]";
				eLog(LKEY_SRRL + e.ToString());
			}
			return 1L;
		}
		
		/// <summary>
		/// Clearing the list makes _replyLocally_isImage reload antiAd_imgUrls.txt on its next
		/// call.
		/// </summary>
		public static void antiad_clearImageReplyUrlList()
		{
			try
			{
				lock(_replyLocally_imgs_locker) _replyLocally_imgs = null;
			}
			catch{}
		}
		/// <summary>
		/// The query string is cut off first. The remaining path is then matched case-insensitively
		/// against _replyLocally_ext, and failing that against the image URL list, where exti 999
		/// only marks a list match. Either kind of match sends a substitute image when AntiAd
		/// provides one; otherwise an HTML page is built.
		/// </summary>
		private long _replyLocally(InsideInfo insInf , KjString urlParts)
		{
			string url = urlParts.String;
			if(urlParts.Divide("?" , ""))	url = urlParts.DivFormer;
			
			int exti = -1;
			for(int ic=0;ic<_replyLocally_ext.Length;ic++)
			{
				if(url.EndsWith(_replyLocally_ext[ic] , StringComparison.OrdinalIgnoreCase))
				{
					exti = ic;
					break;
				}
			}

			if(exti == -1  &&  _replyLocally_isImage(url))
			{
				exti = 999;
			}

			KjByte reply;
			if(exti >= 0)
			{
				// substitutiveImage_httpData fills contentLength. A null reply falls through to
				// the HTML page below.
				reply = _main.AntiAd.substitutiveImage_httpData(out insInf.netInfo.contentLength);
				if(reply != null)
				{
					sendToInside(insInf , CallerId.NetsideConnectionMotherThread , true , reply);
					// Both sending paths of this method return 25.
					return 25L;
				}
			}
			
			//　要求されたurlは、本リリースが知る限り非画像なので代わりに典型メッセージを返す
			KjByte html = null;
			string ru;
			if(urlParts.StartsWith("http://"))	ru = urlParts.substring(7 , false);
			else							ru = urlParts.String;
			KjString requestedUrl = new KjString(ru);
			int hindex = requestedUrl.lastIndexOf(-1 , 0 , "http" , false);
			if(hindex < 0)
			{// このなかに入ることはindex.htmlなどのアクセスによって可能性は有る
				html = new KjByte("<html>AntiAd</html>");

			}
			else
			{
				requestedUrl.substring(hindex , true);
				// Text after the first '&' is dropped, so the link keeps only the first embedded
				// URL's own parameters.
				requestedUrl.useFormer('&');// ここでurlを切らないと他のhttpが混じる
				
				if(requestedUrl.StartsWith_igC("http%3A%2F%2F"))
				{
					requestedUrl.ReplaceAll_igC("%3A" , ":");
					requestedUrl.ReplaceAll_igC("%3F" , "?");
					requestedUrl.ReplaceAll_igC("%26" , "&");
					requestedUrl.ReplaceAll_igC("%2D" , "-");
					requestedUrl.ReplaceAll_igC("%2E" , ".");
					requestedUrl.ReplaceAll_igC("%2F" , "/");
					requestedUrl.ReplaceAll_igC("%3D" , "=");
					
					// SecurityElement.Escape turns <, >, &, quotes and apostrophes into entities
					// before the URL goes into the href attribute.
					html = new KjByte("<html>AntiAd <B><A href=\"" + System.Security.SecurityElement.Escape(requestedUrl.String) + "\">Jump</A></B></html>");
				}
				else if(requestedUrl.StartsWith("http://"))
				{ // Google.comのようなURLはここ
					html = new KjByte("<html>AntiAd <B><A href=\"" + System.Security.SecurityElement.Escape(requestedUrl.String) + "\">Jump</A></B></html>");
					
				}
				else
				{
					// Any other form gets a full percent-decode through UrlDecode before it is
					// placed in the link.
					requestedUrl.UrlDecode("us-ascii" , '%' , 16 , true);
					html = new KjByte("<html>AntiAd <B><A href=\"" + System.Security.SecurityElement.Escape(requestedUrl.String) + "\">Jump</A></B></html>");
				}
			}
			// The body's byte length is stored on netInfo and written into the Content-Length
			// header, so the two values match.
			insInf.netInfo.contentLength = html.Length;
			
			// The header and the HTML body go out together in a single sendToInside call.
			KjByte replyData = new KjByte("HTTP/1.1 200 OK\r\nServer: AntiAd/1.10.08 (LORROFEN PROSERPINE)\r\nAccept-Ranges: bytes\r\nContent-Length: " + insInf.netInfo.contentLength + "\r\nContent-Type: text/html\r\n\r\n");
			replyData.append(html);
			sendToInside(insInf , CallerId.NetsideConnectionMotherThread , true , replyData);

			return 25L;
		}

		// 送信親側スレッド
		private bool _replyLocally_isImage(string url)
		{
			try
			{
				
				lock(_replyLocally_imgs_locker)
				{
					if(_replyLocally_imgs == null)
					{
						KjLog kl = new KjLog(ElvaTo.CtrlDir + @"\antiAd_imgUrls.txt" , false);
						_replyLocally_imgs = kl.readFile_flags(KjLog.rMode.FixedWord |
																KjLog.rMode.DoNotUseTab,
																0);
					}
				}
				
				if(ElvaTo.DebugNow)	log("[_replyLocally_isImage] url=" + url);
				
				if(url.StartsWith("http://" , StringComparison.Ordinal)) url = url.Substring(7);
				else if(url.StartsWith("https://" , StringComparison.Ordinal)) url = url.Substring(8);
				
				int imagesId = _replyLocally_imgs.getIndex_partialOf(url , 's' ,
																			StringComparison.OrdinalIgnoreCase);
				if(imagesId != _replyLocally_imgs.NullIndex)
					return true;

				return false;
			}
			catch{}
			return false;
		}

		/// <summary>
		/// Delegates to RedirectHosts.localRedirect. A negative duration is passed through
		/// unchanged, a null reply becomes -1 and an exception -2, so callers can tell failure by
		/// sign.
		/// </summary>
		private long localRedirect(InsideInfo insInf , KjString options)
		{
			string LKEY_RHTTPL;
			LKEY_RHTTPL = "[localRedirect]";

			try
			{
				log(LKEY_RHTTPL + KjString.str_Enter);
				RedirectHosts rHosts = new RedirectHosts(_main);
				
				KjByte sendData;
				long dur = rHosts.localRedirect(this , insInf , options.String , out sendData);
				if(dur < 0L)
				{
					return dur;
				}
				if(sendData == null)
				{
					log(LKEY_RHTTPL + KjString.str_End + ", null");
					return -1L;
				}

				sendToInside(insInf , CallerId.NetsideConnectionMotherThread , true , sendData);
				
				log(LKEY_RHTTPL + KjString.str_End + ", msec=" + dur);
				
				return dur;
			}
			catch(Exception e)
			{
				eLog(LKEY_RHTTPL + e.ToString());
				return -2;
			}
		}

		/// <summary>
		/// Builds a header and a body with AsClient_localReply and sends them as two sendToInside
		/// calls, with only the body call passing true. Any exception is swallowed and 25 is
		/// returned.
		/// </summary>
		private long replyLogLocally(InsideInfo insInf , KjString options)
		{
			try
			{
				AsClient_localReply _rLocal = new AsClient_localReply(_main);
				KjByte rspHeader , rspBody;
				long dur = _rLocal.replyLogLocally(out rspHeader , out rspBody , options);
				sendToInside(insInf , CallerId.NetsideConnectionMotherThread , false , rspHeader);
				sendToInside(insInf , CallerId.NetsideConnectionMotherThread , true , rspBody);
				return dur;
			}catch{}
			return 25L;
		}
		
		/// <summary>
		/// Same pattern as above, with ng_string as the error text shown to the client.
		/// </summary>
		private long replyErrorLocally(InsideInfo insInf , string ng_string)
		{
			try
			{
				AsClient_localReply _rLocal = new AsClient_localReply(_main);
				KjByte rspHeader , rspBody;
				long dur = _rLocal.replyErrorLocally(out rspHeader , out rspBody , ng_string);
				sendToInside(insInf , CallerId.NetsideConnectionMotherThread , false , rspHeader);
				sendToInside(insInf , CallerId.NetsideConnectionMotherThread , true , rspBody);
				return dur;
			}catch{}
			return 25L;
		}
		
		/// <summary>
		/// Same pattern as above, with options passed through to replyCtrlLocally.
		/// </summary>
		private long replyCtrlLocally(InsideInfo insInf , KjString options)
		{
			try
			{
				AsClient_localReply _rLocal = new AsClient_localReply(_main);
				KjByte rspHeader , rspBody ;
				long dur = _rLocal.replyCtrlLocally(out rspHeader , out rspBody , options);
				sendToInside(insInf , CallerId.NetsideConnectionMotherThread , false , rspHeader);
				sendToInside(insInf , CallerId.NetsideConnectionMotherThread , true , rspBody);
				return dur;
			}catch{}
			return 25L;
		}
		
		/// <summary>
		/// Same pattern as above, additionally passing the remote host name.
		/// </summary>
		private long replyLocally_0611RH(InsideInfo insInf , KjString requested_url)
		{
			try
			{
				AsClient_localReply _0611 = new AsClient_localReply(_main);

				KjByte nginx_header , html;
				long dur = _0611.replyLocally_0611RH(out nginx_header , out html , requested_url , insInf.netInfo.remoteHostname);
				sendToInside(insInf , CallerId.NetsideConnectionMotherThread , false , nginx_header);
				sendToInside(insInf , CallerId.NetsideConnectionMotherThread , true , html);
				
				return dur;
			}
			catch{}
			
			return 25L;
		}

		/// <summary>
		/// Opens a fresh connection for one request and sends it, returning sendToOutside's text.
		/// Failures return a string starting with NG_PREFIX, or ng_html from the endpoint lookup.
		/// An exception returns NG_PREFIX followed by the exception text and the request bytes as
		/// ASCII.
		/// </summary>
		private string Connect(KjByte sendData , int portInUrl , InsideInfo insInf)
		{
			string ng_html = null;
			string logKey = null;
			
			try
			{
				// A port taken from the URL overrides remoteHostport; zero or a negative value
				// leaves it unchanged.
				if(portInUrl > 0) insInf.netInfo.remoteHostport = portInUrl;
				if(ElvaTo.DebugNow){logKey = "[Connect][th=" + insInf.netInfo.Id + "][" + insInf.netInfo.remoteHostname + ":" + insInf.netInfo.remoteHostport + "]"; log(logKey + KjString.str_Enter + ", secure=" + _secure);}
								
				if(isLocalClosed)
				{
					return KjString.NG_PREFIX + " isLocalClosed";
				}
				
				// Any previous remote socket of this InsideInfo is closed before being replaced,
				// keeping its completion status.
				if(!insInf.netInfo.isRemoteClosed)
				{
					insInf.netInfo.closeRemote(NetsideInfo.NetsideCompletionStatus.DoNotChangeStatus , false);
				}
				
				// TLS path: allowed ciphers are limited to the AllowedAlgorithms flags, and the
				// socket acts as client. VerifyMode comes from credMode for host:port, OnVerify
				// checks certificates, and CommonName is the target host name.
				if(_secure)
				{
					log(logKey + " create a new SecurityOptions instance");
					SecurityOptions _so = new SecurityOptions(SecBase.SecuProtoFlags.Default);
					_so.AllowedAlgorithms = (SecBase.CipherFlags.Ssa3_GroA_Rsa_aes128sha | SecBase.CipherFlags.Ssa3_GroA_DSS_aes256sha);
					_so.Entity = SecBase.ConnectionEnd.Client;
					_so.VerifyMode = getVerifyMode(insInf.netInfo.remoteHostname , insInf.netInfo.remoteHostport);
					log(logKey + " VerifyMode=" + _so.VerifyMode.ToString());
					
					_so.Verifier = new SecOptions.CertVerifyEventHandler(OnVerify);
					
					_so.Flags = 0x0;
					_so.CommonName = insInf.netInfo.remoteHostname;
					insInf.netInfo._socke2_s = new secSocket(	AddressFamily.InterNetwork ,
																SocketType.Stream ,
																ProtocolType.Tcp ,
																_so);
					if(ElvaTo.DebugSecureSoc)
					{
						insInf.netInfo._socke2_s.Log = _log;
						insInf.netInfo._socke2_s.LogId = "[Net]" + logMarker + "[th=" + insInf.netInfo.Id + "]";
					}
				}
				else
				{
					insInf.netInfo._socke2 = new Socket(	AddressFamily.InterNetwork ,
															SocketType.Stream ,
															ProtocolType.Tcp);
					// NoDelay disables Nagle's algorithm, so small request writes are sent at
					// once.
					insInf.netInfo._socke2.NoDelay = true;
				}
				
				if(ElvaTo.DebugNow) log(logKey + " IPEndPoint getting...");
				IPEndPoint ipEnd = null;
				// When the proxy applies to this host, the socket connects to the proxy's address,
				// while CommonName stays the target host.
				if(ElvaTo.HttpProxy.useProxyFor(insInf.netInfo.remoteHostname))
				{
					ipEnd = TcpUdpStat.get_ipEndpointIpv4(ElvaTo.HttpProxy.httpServer , ElvaTo.HttpProxy.httpPort , ref ng_html);
				}
				else
				{
					ipEnd = ipEndPointList.get_endPoint(insInf.netInfo.remoteHostname , insInf.netInfo.remoteHostport , ref ng_html);
				}
				// A null endpoint means the lookup failed, and ng_html then holds the reason it
				// wrote by ref.
				if(ipEnd == null)
				{
					eLog(logKey + ng_html);
					return ng_html;
				}
				if(ElvaTo.DebugNow) log(logKey + " IPEndPoint got");

				if(ElvaTo.DebugNow) log(logKey + " Connecting...");
				if(_secure)
				{
					insInf.netInfo._socke2_s.Connect(ipEnd);
					insInf.netInfo.localEndPoint = insInf.netInfo._socke2_s.LocalEndPoint as IPEndPoint;
					insInf.netInfo.remoteEndPoint = insInf.netInfo._socke2_s.RemoteEndPoint as IPEndPoint;
				}
				else
				{
					insInf.netInfo._socke2.Connect(ipEnd);
					insInf.netInfo.localEndPoint = insInf.netInfo._socke2.LocalEndPoint as IPEndPoint;
					insInf.netInfo.remoteEndPoint = insInf.netInfo._socke2.RemoteEndPoint as IPEndPoint;
				}
				
				// The connect time also seeds lastCallbackedTicks, so the last-callback time
				// starts from the moment of connection.
				long dur = insInf.netInfo.connectedTicksInitial.setTimeNow();
				insInf.netInfo.lastCallbackedTicks.Value = dur;
				if(ElvaTo.DebugNow) log(logKey + " Connected");
				
				// Receiving starts before sendToOutside; if it fails, the request is never sent.
				ng_html = StartReceive_netside(insInf);
				if(ng_html.StartsWith(KjString.NG_PREFIX , StringComparison.Ordinal))
				{
					return ng_html;
				}
				ng_html = sendToOutside(insInf , sendData);
				if(ElvaTo.DebugNow) log(logKey + " sendToOutside() returned " + ng_html + ", sendData is " + sendData.Length + " bytes, Dump:\r\n" + sendData.getAsUtf8(0 , sendData.Length) );

				if(ElvaTo.DebugNow) log(logKey + KjString.str_End);
				return ng_html;
			}
			catch(Exception e)
			{
				return KjString.NG_PREFIX + e.ToString() + "\r\n\r\n" + sendData.getAsAscii();
			}
		}

		/// <summary>
		/// Rebuilds credMode from "mode,host:port" lines, the format save_credMode writes. A null
		/// read keeps the existing table. Keys are taken until getTop yields none, and a duplicate
		/// key keeps its last mode.
		/// </summary>
		public static void load_credMode(string fname)
		{
			KjLog kl = new KjLog(fname , false);
			StringUtil modes = kl.readFile_variations("UTF-8" , KjLog.rMode.IntCommaString);
			if(modes == null) return;

			lock(credMode_locker)
			{
				credMode = new Hashtable();
				while(true)
				{
					string hostPort = null;
					int mode = modes.getTop(ref hostPort , true);
					if(hostPort == null) break;
					try
					{
						credMode[hostPort] = mode;
					}
					catch{}
				}
			}
		}

		/// <summary>
		/// Writes nothing and returns false unless credMode_changed is set. Otherwise it rewrites
		/// the file from scratch with one line per entry.
		/// </summary>
		public static bool save_credMode(string fname)
		{
			if(!credMode_changed) return false;

			KjLog kl = new KjLog(fname , false);
			kl.writeText_openAfresh("UTF-8" , true);
			lock(credMode_locker)
			{
				foreach(object hostPort in credMode.Keys)
				{
					try
					{
						int mode = (int)credMode[hostPort];
						kl.writeText_one(mode + "," + hostPort);
					}
					catch{}
				}
			}
			kl.Close();
			return true;
		}

		/// <summary>
		/// Mode 0, a missing entry, an unloaded table or any error mean Auto, and any other stored
		/// mode means Manual. For example, "example.com:443" stored as 1 gives Manual.
		/// </summary>
		private static SecBase.CredVerifyMode getVerifyMode(string host , int port)
		{
			try
			{
				string hostPort = host + ":" + port.ToString();
				if(credMode == null) return SecBase.CredVerifyMode.Auto;

				lock(credMode_locker)
				{
					object stored = credMode[hostPort];
					if(stored == null) return SecBase.CredVerifyMode.Auto;
					int mode = (int)stored;
					if(mode == 0) return SecBase.CredVerifyMode.Auto;
					return SecBase.CredVerifyMode.Manual;
				}
			}
			catch{}
			return SecBase.CredVerifyMode.Auto;
		}
		
		public bool isVideoClient
		{
			get{return this._isVideoClient;}
		}
		/// <summary>
		/// A null str throws inside the try and is ignored, leaving the flag unchanged.
		/// </summary>
		private void set_isVideoClient(string str)
		{
			
			try{
				if(this._isVideoClient) return; // 一度trueになったら変更されない
				if(str.StartsWith("video/",StringComparison.Ordinal)) this._isVideoClient = true; // video/ or video/webm などがセットされるのでTrueにする
			}catch{}
			
		}
		
		// 送信親側スレッド
		public String StartReceive_netside(InsideInfo insInf)
		{
			try
			{
				if(isRemoteClosed(insInf))
				{
					return KjString.NG_PREFIX + " isRemoteClosed";
				}
				if(isLocalClosed)
				{
					insInf.netInfo.closeRemote(NetsideInfo.NetsideCompletionStatus.ErrorEnd_suddenDeath , false);
					Dispose();
					return KjString.NG_PREFIX + " isLocalClosed";
				}
				
				if(insInf.netInfo.outside_receivingNow)
				{
					insInf.netInfo.closeRemote(NetsideInfo.NetsideCompletionStatus.ErrorEnd_suddenDeath , false);
					Dispose();
					return KjString.NG_PREFIX + " Already Receiving";
				}
				
				insInf.netInfo.outside_receivingNow = true;

				string retStr = LetsBeginReceiveNetside(insInf , false , -1);

				return retStr;
			}
			catch(Exception e)
			{
				return KjString.NG_PREFIX + e.ToString();
			}
		}

		// 送信親側スレッド
		// このメソッドは子スレッド化してもよさそうだが、callbackがあるので無理
		private void ReceiveDataCallback_Netside(IAsyncResult ar)
		{
			string LKEY = null;
			
			try
			{
				InsideInfo delegInf= ar.AsyncState as InsideInfo;
				
				delegInf.netInfo.lastCallbackedTicks.setTimeNow();
				LastTicks_ReceiveDataCallback_Netside.setTimeNow();
				delegInf.netInfo.callbackedTimes.add(1);
				if(ElvaTo.DebugNow){LKEY = LKEY_ReceiveDataCallback_Netside + "[th=" + delegInf.netInfo.Id + "]"; log(LKEY + KjString.str_Enter + " (Callbacked " + delegInf.netInfo.callbackedTimes.Value + " Times)");}
				
				if(ElvaTo.DebugNow){if(delegInf.dumpInfo != null) log(LKEY + " Capture Mode (insInf.dumpInfo="  + delegInf.dumpInfo + ")");}

				try
				{
					ReceiveDataCallback_NetsideNext(ar);
				}
				catch(Exception e2)
				{
					string LKEY_RDCN = LKEY_ReceiveDataCallback_Netside + "[th=" + delegInf.netInfo.Id + "]";
					eLog(LKEY_RDCN + " _receiveDataCallback_netside()で例外発生 (おそらくClose目的の切断)、" + e2.ToString());
					Dispose();
					return;
				}

				if(ElvaTo.DebugNow) log(LKEY + KjString.str_End);
			}
			catch(Exception e)
			{
				// Fallback for when AsyncState itself cannot be read; threadId then stays -1 in
				// the log key.
				InsideInfo insInf = ar.AsyncState as InsideInfo;
				int threadId = -1;
				try{threadId = insInf.netInfo.Id;}catch{}
				string LKEY_RDCN = LKEY_ReceiveDataCallback_Netside + "[th=" + threadId + "]";
				eLog(LKEY_RDCN + e.ToString());
				Dispose();
			}
		}
		/// <summary>
		/// Completes EndReceive under syncSocket_netside. On failure, a Completed status or a stack
		/// already holding the header end (CRLFCRLF) is treated as a finished reply and signalled
		/// with null data. Otherwise the remote is closed and the client receives an HTTP 200 page
		/// naming the host.
		/// </summary>
		private void ReceiveDataCallback_NetsideNext(IAsyncResult ar)
		{
			string LKEY_ReceiveDataCallback_NetsideNext = "[ReceiveDataCallback_NetsideNext]";

			InsideInfo insInf = ar.AsyncState as InsideInfo;
			try
			{
				lock(insInf.netInfo.syncSocket_netside)
				{
					if(_secure)
					{
						insInf.netInfo.asyncRecvSize = insInf.netInfo._socke2_s.EndReceive(ar);
					}
					else
					{
						insInf.netInfo.asyncRecvSize = insInf.netInfo._socke2.EndReceive(ar);
					}
				}
				
				if(ElvaTo.DebugNow) log(LKEY_ReceiveDataCallback_NetsideNext + " EndReceive() returned " + insInf.netInfo.asyncRecvSize + " (received size)");
			}
			catch(Exception e)
			{
				if(insInf.netInfo.NetsideStatus == NetsideInfo.NetsideCompletionStatus.Completed)
				{
					if(ElvaTo.DebugNow) log(LKEY_ReceiveDataCallback_NetsideNext + " End, Excep But Already Received. " + e.ToString());
					sendToInside(insInf , CallerId.NetsideRecvCallback , true , null);
					return;
				}

				if(insInf.netInfo.stack != null  &&  insInf.netInfo.stack.indexOf(KjByte.CrLfCrLf , 0) > 0)
				{
					log(LKEY_ReceiveDataCallback_NetsideNext + " End, (NetsideStatus=" + insInf.netInfo.NetsideStatus + ", but reveived something)");
					sendToInside(insInf , CallerId.NetsideRecvCallback , true , null);
					return;
				}
				
				KjByte errorData = new KjByte("HTTP/1.1 200 OK\r\nContent-Type: text/html\r\n\r\nError: <b>" + insInf.netInfo.remoteHostname + "</b><br />");
				string sse = e.ToString();
				// Appends a protocol-mismatch explanation when the exception text contains this
				// marker.
				if(sse.IndexOf("NG:Alert:2.40:") >= 0)
				{
					errorData.append("Protocol Unmatch, PrivateProxy does not support SSL2, Supports SSL3 and TLS1.");
				}

				eLog(LKEY_ReceiveDataCallback_NetsideNext + e.ToString());
				insInf.netInfo.closeRemote(NetsideInfo.NetsideCompletionStatus.ErrorEnd_suddenDeath , false);
				sendToInside(insInf , CallerId.NetsideRecvCallback , true , errorData);
				return;
			}
			
			// In TLS mode the next step runs on a thread-pool thread; in plain mode it runs
			// directly on this callback thread.
			if(_secure)
			{
				ThreadPool.QueueUserWorkItem(ReceiveDataCallback_NetsideNext2 , insInf);
			}
			else
			{
				ReceiveDataCallback_NetsideNext2(insInf);
			}
		}
	}
}
