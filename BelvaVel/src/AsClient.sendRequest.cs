using System;
using System.Net.Sockets;
using System.Threading;
using TorveNix;
using KjTcpIp;

namespace BelvaVel
{
	public partial class AsClient : IDisposable
	{
		/// <summary>
		/// リクエストヘッダ検索用キーワード(大文字/小文字)を用意する
		/// </summary>
		public static void Initialize()
		{
			Keyw_GET_Upr  = ByteConv.ToAscii("GET ");
			Keyw_GET_Lwr  = ByteConv.ToAscii("get ");
			Keyw_POST_Upr = ByteConv.ToAscii("POST ");
			Keyw_POST_Lwr = ByteConv.ToAscii("post ");

			// ヘッダ名は行頭の LF から
			set_keyword("\nHost:",             out Keyw_Host_Upr, out Keyw_Host_Lwr, out Keyw_Host_Len);
			set_keyword("\nContent-Length:",   out Keyw_cLen_Upr, out Keyw_cLen_Lwr, out Keyw_cLen_Len);
			set_keyword("\nReferer:",          out Keyw_Refr_Upr, out Keyw_Refr_Lwr, out Keyw_Refr_Len);
			int len;
			set_keyword("\nKeep-Alive:",       out Keyw_KpAv_Upr, out Keyw_KpAv_Lwr, out len);
			set_keyword("\nConnection:",       out Keyw_Conn_Upr, out Keyw_Conn_Lwr, out len);
			set_keyword("\nProxy-Connection:", out Keyw_pCon_Upr, out Keyw_pCon_Lwr, out len);
			set_keyword("\nUser-Agent:",       out Keyw_uAgt_Upr, out Keyw_uAgt_Lwr, out len);
		}

		private static void set_keyword(string key, out byte[] upr, out byte[] lwr, out int len)
		{
			upr = ByteConv.ToAscii(key.ToUpperInvariant());
			lwr = ByteConv.ToAscii(key.ToLowerInvariant());
			len = upr.Length;
		}

		/// <summary>
		/// ブラウザ側からの受信を(同じ InsideInfo で)再開する
		/// </summary>
		/// <returns>"OK:..." or "NG:..."</returns>
		private string LetsBeginReceiveInside(InsideInfo insInf)
		{
			string n = "[LetsBeginReceiveInside]";
			try
			{
				if(ElvaTo.DebugNow){ n = n + "[th=" + insInf.netInfo.Id + "]"; log(n + KjString.str_Enter); }

				if(this.isDisposed)
					return KjString.NG_PREFIX + " isDisposed";
				if(insInf.insideRecvBuffer == null)
					insInf.allocate_insideRecvBuffer();

				string retStr = null;
				this.syncSocket_inside.Set(1, true, 20 * 1000); // [msec]
				try
				{
					insInf.insideRecvStarted = true;
					if(_secure)
						_socket_s.BeginReceive(insInf.insideRecvBuffer, 0, insInf.insideRecvBuffer.Length, 0, new AsyncCallback(ReceiveDataCallback_Inside), insInf);
					else
						_socket.BeginReceive(insInf.insideRecvBuffer, 0, insInf.insideRecvBuffer.Length, 0, new AsyncCallback(ReceiveDataCallback_Inside), insInf);
				}
				catch(Exception ex)
				{
					retStr = ex.ToString();
				}
				this.syncSocket_inside.Free();

				if(retStr != null)
					return KjString.NG_PREFIX + retStr;

				if(ElvaTo.DebugNow) log(n + KjString.str_End);
				return KjString.OK_PREFIX;
			}
			catch(Exception e)
			{
				return KjString.NG_PREFIX + e.ToString();
			}
		}

		/// <summary>
		/// 送信親側スレッド (ThreadPool)
		/// リクエストを解釈して、ローカル応答・広告ブロック・リダイレクトを判定し、
		/// それ以外はネット側へ接続して中継し、転送完了まで待つ
		/// </summary>
		private void send_request_th(object _insInf)
		{
			string logKey = "[send_request_th]";
			InsideInfo insInf = _insInf as InsideInfo;
			if(insInf == null)
			{
				eLog(logKey + " InsideInfo cast error");
				Dispose();
				return;
			}

			try
			{
				if(ElvaTo.DebugNow){ logKey = logKey + "[th=" + insInf.netInfo.Id + "]"; log(logKey + KjString.str_Enter + ", method=" + insInf.method); }

				// POSTデータの残りを受信 (この間ブラウザ側の受信は再開していない)
				if(insInf.method == InsideInfo.ReqMethod.Post && insInf.ContentLength > 0
					&& insInf.recvBytes_in.Length < insInf.ContentLength + insInf.posCrlfCrlf + 4)
				{
					string pr = receive_postData(insInf);
					if(pr.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
					{
						eLog(logKey + " receive_postData() returned " + pr);
						Dispose();
						return;
					}
					pr = StartReceive(insInf);
					if(pr.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
					{
						eLog(logKey + " StartReceive() returned " + pr);
						preClose = true;
					}
				}

				//----- リクエスト行  "GET http://host:port/path HTTP/1.1" or "GET /path HTTP/1.1"
				int v1;
				string topLine = insInf.recvBytes_in.getTopLineAsAscii(false, out v1);
				string[] reqLine = (topLine == null) ? new string[0] : topLine.Split(new char[]{' '}, 3);
				if(reqLine.Length < 2)
				{
					eLog(logKey + " request line error: " + topLine);
					end_request(insInf, replyErrorLocally(insInf, KjString.NG_PREFIX + " Bad request line"));
					return;
				}
				string target = reqLine[1];
				string httpVer = (reqLine.Length > 2) ? reqLine[2] : "HTTP/1.0";
				string path = target;
				int portInUrl = -1;
				bool absoluteUri = false;
				int v2 = target.IndexOf("://", StringComparison.Ordinal);
				if(v2 > 0 && v2 < 6)
				{
					absoluteUri = true;
					string hostPart = target.Substring(v2 + 3);
					path = "/";
					int v3 = hostPart.IndexOf('/');
					if(v3 >= 0)
					{
						path = hostPart.Substring(v3);
						hostPart = hostPart.Substring(0, v3);
					}
					int v4 = hostPart.LastIndexOf(':');
					if(v4 > 0 && KjString.convertToInt32_strict(hostPart.Substring(v4 + 1), ref portInUrl))
						hostPart = hostPart.Substring(0, v4);
					else
						portInUrl = -1;
					if(hostPart.Length > 0)
						insInf.netInfo.remoteHostname = hostPart;
				}
				if(portInUrl > 0)
					insInf.netInfo.remoteHostport = portInUrl;

				string hostPort = insInf.netInfo.remoteHostname;
				if(insInf.netInfo.remoteHostport != (_secure ? 443 : 80))
					hostPort = hostPort + ":" + insInf.netInfo.remoteHostport;
				insInf.netInfo.UrlParts = new KjString(hostPort + path);
				string url = insInf.netInfo.UrlParts.String;

				if(ElvaTo.DebugNow) log(logKey + " url=" + url + ", absoluteUri=" + absoluteUri);

				//----- このプロキシ自身へのリクエスト → 制御/ログの応答
				if(isSelfRequest(insInf))
				{
					string opts = path.TrimStart('/');
					long dur;
					if(opts.StartsWith("log", StringComparison.OrdinalIgnoreCase))
						dur = replyLogLocally(insInf, new KjString(opts));
					else
						dur = replyCtrlLocally(insInf, new KjString(opts));
					end_request(insInf, dur);
					return;
				}

				//----- コンテンツフィルタ (許可されないホスト)
				if(insInf.netInfo.remoteHostIsBad)
				{
					end_request(insInf, replyLocally_0611RH(insInf, new KjString(url)));
					return;
				}

				//----- 広告ブロック
				if(insInf.netInfo.isAntiAdTargetHost)
				{
					StringUtil filters;
					string listed = _main.AntiAd.isListed(url, insInf.netInfo.refererHostname, out filters);
					antiAd_filtersLog(filters, insInf.netInfo.remoteHostname);
					if(listed != null
						&& !listed.StartsWith("allow:", StringComparison.Ordinal)
						&& !listed.StartsWith("sub:", StringComparison.Ordinal))
					{
						log(logKey + " AntiAd: " + url);
						if(ElvaTo.BannedUrlLogUse)
							ElvaTo.bannedLog_write(ElvaTo.LogType.AntiAd, url);
						end_request(insInf, send_request_replyLocally(insInf, new KjString(url)));
						return;
					}
				}

				//----- ローカルリダイレクト
				if(RedirectHosts.isTarget(insInf.netInfo.remoteHostname) != null)
				{
					long dur = localRedirect(insInf, new KjString(url));
					if(dur >= 0L)
					{
						end_request(insInf, dur);
						return;
					}
				}

				//----- ネット側接続を通知
				NetsideConnectEventArgs ev = new NetsideConnectEventArgs(insInf.netInfo.remoteHostname, insInf.netInfo.remoteHostport);
				ev.SecureConn = _secure;
				ev.threadId = insInf.netInfo.Id;
				OnNetsideConnect(ev);

				// 上位プロキシを使わないときは、リクエスト行をパスだけにする
				if(absoluteUri && !(ElvaTo.HttpProxy != null && ElvaTo.HttpProxy.useProxyFor(insInf.netInfo.remoteHostname)))
				{
					insInf.recvBytes_in.nextLine(true);
					insInf.recvBytes_in.prepend_asUTF8(reqLine[0] + " " + path + " " + httpVer + "\r\n");
				}
				KjByte sendData = insInf.recvBytes_in;

				//----- 接続して送信
				int retried = 0;
				string ng_html = Connect(sendData, portInUrl, insInf);
				if(ng_html.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
				{
					eLog(logKey + " Connect() returned " + ng_html);
					insInf.netInfo.closeRemote(NetsideInfo.NetsideCompletionStatus.ErrorEnd_suddenDeath, false);
					end_request(insInf, replyErrorLocally(insInf, ng_html));
					return;
				}

				//----- 転送完了まで待つ
				int sleepMsec = _secure ? ElvaTo.SendWaitMsecHttps_mn : ElvaTo.SendWaitMsecHttp_mn;
				if(sleepMsec < 10) sleepMsec = 10;
				while(true)
				{
					Thread.Sleep(sleepMsec);
					if(isDisposed) break;

					long limit = insInf.netInfo.limitTicks.Value;
					if(limit > 0 && KjTime.Now >= limit)
						break;

					// 接続直後に切られた: 再接続して再送
					if(insInf.netInfo.retryableError > retried && retried < 2 && !insInf.netInfo.isCalled_sendToInside)
					{
						retried++;
						log(logKey + " Retry Connect(), retryableError=" + insInf.netInfo.retryableError);
						insInf.netInfo.outside_receivingNow = false;
						insInf.netInfo.toNet_asyncSendData = null;
						ng_html = Connect(sendData, portInUrl, insInf);
						if(ng_html.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
						{
							end_request(insInf, replyErrorLocally(insInf, ng_html));
							return;
						}
						continue;
					}

					NetsideInfo.NetsideCompletionStatus st = insInf.netInfo.NetsideStatus;
					if(st == NetsideInfo.NetsideCompletionStatus.ErrorEnd_suddenDeath
						|| st == NetsideInfo.NetsideCompletionStatus.ErrorEnd_Timeout)
					{
						if(insInf.netInfo.workingState_sendToInside.Value == 0) break;
						continue;
					}

					// ネット側から 2分間 何も来ない
					if(limit == 0 && st == NetsideInfo.NetsideCompletionStatus.NotCompleted
						&& KjTime.getDiff_tik2sec(insInf.netInfo.lastCallbackedTicks.Value) > 120)
					{
						eLog(logKey + " Netside Timeout");
						insInf.netInfo.closeRemote(NetsideInfo.NetsideCompletionStatus.ErrorEnd_Timeout, false);
						sendToInside(insInf, CallerId.NetsideConnectionMotherThread, true, null);
						break;
					}
				}

				if(!waitingfor_stacksendCompletion(insInf, logKey))
					send_request_end(insInf);

				if(ElvaTo.DebugNow) log(logKey + KjString.str_End);
			}
			catch(Exception e)
			{
				eLog(logKey + e.ToString());
				Dispose();
			}
		}

		/// <summary>
		/// ローカル応答の後始末
		/// </summary>
		private void end_request(InsideInfo insInf, long dur)
		{
			if(dur > 0L) Thread.Sleep((int)dur);
			if(!waitingfor_stacksendCompletion(insInf, "[end_request]"))
				send_request_end(insInf);
		}

		/// <summary>
		/// このプロキシ自身(待受ポート)宛のリクエストか
		/// </summary>
		private bool isSelfRequest(InsideInfo insInf)
		{
			try
			{
				if(_inside_localEndPoint == null || insInf.netInfo.remoteHostport != _inside_localEndPoint.Port)
					return false;
				string h = insInf.netInfo.remoteHostname;
				return h.Equals("localhost", StringComparison.OrdinalIgnoreCase)
					|| h.Equals(_inside_localEndPoint.Address.ToString(), StringComparison.Ordinal)
					|| h.StartsWith("127.", StringComparison.Ordinal);
			}
			catch{}
			return false;
		}

		/// <summary>
		/// 読み込んだフィルタの種類をアクセス禁止ログへ
		/// </summary>
		private void antiAd_filtersLog(StringUtil filters, string hostname)
		{
			while(ElvaTo.BannedUrlLogUse && filters != null)
			{
				string word = null;
				int lvl = filters.getTop(ref word, true);
				if(lvl == filters.NullIndex) break;
				word = "\"" + word + "\" (" + hostname + ")";
				if(lvl == 0) ElvaTo.bannedLog_write(ElvaTo.LogType.LoadInitialFilter, word);
				else if(lvl == 1) ElvaTo.bannedLog_write(ElvaTo.LogType.LoadSubstitutiveFilter, word);
				else if(lvl == 2) ElvaTo.bannedLog_write(ElvaTo.LogType.LoadIncludedFilter, word);
			}
		}

		/// <summary>
		/// POSTデータの未受信分をブラウザ側から受信して recvBytes_in に追加する
		/// </summary>
		private string receive_postData(InsideInfo insInf)
		{
			int total = insInf.ContentLength + insInf.posCrlfCrlf + 4;
			byte[] buf = new byte[9000];
			while(insInf.recvBytes_in.Length < total)
			{
				int len;
				this.syncSocket_inside.Set(1, true, 20 * 1000); // [msec]
				try
				{
					if(_secure)
						len = _socket_s.Receive(buf, 0, buf.Length, SocketFlags.None);
					else
						len = _socket.Receive(buf, 0, buf.Length, SocketFlags.None);
				}
				catch(Exception ex)
				{
					this.syncSocket_inside.Free();
					return KjString.NG_PREFIX + ex.ToString();
				}
				this.syncSocket_inside.Free();
				if(len <= 0)
					return KjString.NG_PREFIX + " closed, " + insInf.recvBytes_in.Length + "/" + total;
				insInf.recvBytes_in.append(buf, 0, len);
			}
			return KjString.OK_PREFIX;
		}
	}
}
