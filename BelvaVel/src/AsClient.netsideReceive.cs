using System;
using System.Net.Sockets;
using System.Threading;


using KjCrypt;
using TorveNix;
using KjTcpIp;
using SecBase;
using SecOptions;

namespace BelvaVel
{
	/// <summary>
	/// 接続要求を受けた各クライアント接続を管理する、
	/// このプロトコルのキモです
	/// </summary>
	public partial class AsClient : IDisposable
	{
#if true

		/// <summary>
		/// ネット側からの受信データを処理する
		/// </summary>
		/// <param name="_insInf">インサイド側の情報</param>
		private void ReceiveDataCallback_NetsideNext2(object _insInf)
		{
			string WH = "[ReceiveDataCallback_NetsideNext2]";

			string err = null;
			bool netsideCloseOnNext = false;

			try
			{
				// インサイド側の情報を確定してスタート
				AsClient.InsideInfo insInf = _insInf as AsClient.InsideInfo;

				if (ElvaTo.DebugNow) { WH += "[th=" + insInf.netInfo.Id + "]"; log(WH + " Enter, asyncRecvSize=" + insInf.netInfo.asyncRecvSize ); }

				if (this.isLocalClosed)
				{
					eLog(WH + " Local側切断");
					this.Dispose();
					return;
				}

				// ネット側から切断
				if (insInf.netInfo.asyncRecvSize <= 0)
				{
					long diffmsec = KjTime.getDiff_tik2msec(insInf.netInfo.connectedTicksInitial.Value);

					if (ElvaTo.DebugNow) { log(WH + " Callbacked by ZERO length"); log(WH + " Connectからの経過時間=" + diffmsec + "[msec]"); }

					// まだ送ってくる可能性があるので、すぐにCloseせず待つ
					do
					{
						if (diffmsec >= 100L) break;

						if (insInf.netInfo.isCalled_sendToInside) break;

						insInf.netInfo.closeRemote(NetsideInfo.NetsideCompletionStatus.DoNotChangeStatus);

						insInf.netInfo.retryableError++;

						if (ElvaTo.DebugNow) { log(WH + " End, netInfo.retryableError=" + insInf.netInfo.retryableError); }

						return;
					} while (false);
					insInf.netInfo.closeRemote(NetsideInfo.NetsideCompletionStatus.Completed);

					// 受け取りかけのデータがインサイドに送信されるよう、一呼吸おく。
					insInf.netInfo.limitTicks.Value = KjTime.Now + KjTime.convMsecToTicks(ExitLoopWaiter_msecMn);

					sendToInside(insInf, CallerId.NetsideRecvCallback, true);

					log(WH + " End (ネット側0byte受信(Disc.)による終了)");

					return;
				}

				if (insInf.netInfo.asyncRecvBuffer == null)
				{
					log(WH + " Recv null, Let's close");

					insInf.netInfo.limitTicks.Value = KjTime.Now + KjTime.convMsecToTicks(400);

					insInf.netInfo.closeRemote(NetsideInfo.NetsideCompletionStatus.ErrorEnd_suddenDeath);

					// 途中のデータを捨てないでクローズ
					sendToInside_sendStack(insInf);

					eLog(WH + " End, netsideRecvBuffer null"); return;
				}

				// 最初の受信ではrecvBytesを作り、続きの受信では追加する
				if (insInf.netInfo.recvBytes == null)
				{
					byte[] src = insInf.netInfo.asyncRecvBuffer;
					insInf.netInfo.recvBytes = new KjByte(src, insInf.netInfo.asyncRecvSize);

					if (insInf.netInfo.asyncRecvBuffer.Length == insInf.netInfo.asyncRecvSize)
					{
						insInf.netInfo.asyncRecvBuffer = new byte[30000];
					}
					else
					{
						insInf.netInfo.asyncRecvBuffer = new byte[RecvBufSz_NET];
					}
				}
				else
				{
					// 「続き部分受信」だった。
					if (ElvaTo.DebugNow) { log(WH + " Let's recvBytes.append()..."); }

					insInf.netInfo.recvBytes.append(insInf.netInfo.asyncRecvBuffer, 0, insInf.netInfo.asyncRecvSize);
				}

				// 受信量の上限を超えたら切断する
				if (insInf.netInfo.recvBytes.Length > MaxReceiveLenght)
				{
					eLog(WH + " too much, close this");

					insInf.netInfo.closeRemote(NetsideInfo.NetsideCompletionStatus.ErrorEnd_suddenDeath);

					Dispose();

					return;
				}

				bool cut = false;

				while (insInf.netInfo.httpReplyCode == 0)
				{
					int bodyPosFromHtp0 = insInf.netInfo.recvBytes.indexOf(KjByte.CrLfCrLf, 0);

					if (bodyPosFromHtp0 < 0)
					{
						// 「\n\n」にも対応
						if ((bodyPosFromHtp0 = insInf.netInfo.recvBytes.indexOf(KjByte.LfLf, 0)) < 0)
						{
							if (ElvaTo.DebugNow) { log(WH + " ヘッダ受信未完了、受信Callback再起動..."); }

							err = LetsBeginReceiveNetside(insInf, true, 0);

							if (err.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
							{
								eLog(WH + " End, " + err); return;
							}

							if (ElvaTo.DebugNow) { log(WH + KjString.str_End); }

							return;
						}
						else
						{
							insInf.netInfo.netsideRecv_bodyPos = bodyPosFromHtp0 + 2;
						}
					} else
					{
						insInf.netInfo.netsideRecv_bodyPos = bodyPosFromHtp0 + 4;
					}

					cut = true;

					string header1strLine = null; // "HTTP/1.1 200 \r\n" 的な文字列
					if (insInf.netInfo.recvBytes.isStartsWith_igC("HTTP/"))
					{
						header1strLine = "HTTP/";
					}

					if (header1strLine == null)
					{
						eLog(WH + " protocol error (netInfo.recvBytes 先頭データ異常)");

						insInf.netInfo.closeRemote(NetsideInfo.NetsideCompletionStatus.ErrorEnd_suddenDeath);

						Dispose(); log(WH + KjString.str_End);

						return;
					}

					// Chrome26対応
					if (insInf.netInfo._socke2_s != null)
					{
						insInf.netInfo._socke2_s.StopAutoClose_onSent = true;
					}

					// ここからデータダンプログ
					add_dataLog(this._id, insInf.netInfo.recvBytes.Buffer, insInf.netInfo.recvBytes.StartPos, bodyPosFromHtp0);

					// Ex:
					// HTTP/1.1 200 OK
					// Age: 52034
					// Cache-Control: max-age=149914188
					// Content-Type: text/html
					// Date: Thu, 08 Nov 2012 13:59:19 GMT
					// Expires: Wed, 12 Dec 2012 13:59:19 GMT
					// Last-Modified: Fri, 21 Jun 2013 04:17:53 GMT
					// Connection: close
					string headerString = insInf.netInfo.recvBytes.getAsAscii(0, bodyPosFromHtp0);

					if (ElvaTo.DebugNow) { log(WH + " Header Dump:\r\n" + headerString); }

					KjString htp = new KjString(headerString);
					int contentLength_PosFrom0;

					if ((contentLength_PosFrom0 = htp.indexOf_igC(0, "\nContent-Length:", false)) >= 0)
					{
						// コンテンツ長の数値部を読み取り
						contentLength_PosFrom0 += 16;

						string tString = htp.substringUntil(contentLength_PosFrom0, "\r\n");

						KjString htTmp1 = new KjString(tString); htTmp1.Trim(null, new char[] { ' ', '\t' });

						if (htTmp1.convertToInt32_hyper(ref insInf.netInfo.contentLength) == false)
						{
							eLog(WH + " Content-Lengthヘッダ読み取りエラー");
						}
						else if (insInf.netInfo.contentLength >= 0)
						{
							if (ElvaTo.DebugNow) { log(WH + " Content-Length=" + insInf.netInfo.contentLength); }
						}
						else
						{
							if (ElvaTo.DebugNow) { eLog(WH + " Content-Length: Found, but cannot read!"); }
						}
					}

					string head1Line = htp.substringUntil(0, "\r\n"); // "HTTP/1.1 200 \r\n" 的な文字列

					if (head1Line.IndexOf(" 200", StringComparison.Ordinal) <= 0 &&
						head1Line.IndexOf(" 206", StringComparison.Ordinal) <= 0) // 200, 206以外か
					{
						#region エラー時の対策
						if (head1Line.IndexOf(" 403", StringComparison.Ordinal) > 0)
						{
							insInf.netInfo.httpReplyCode = -403; break;
						}
						else if (head1Line.IndexOf(" 404", StringComparison.Ordinal) > 0)
						{
							insInf.netInfo.httpReplyCode = -404; break;
						}
						else if (head1Line.IndexOf(" 304", StringComparison.Ordinal) > 0)
						{
							insInf.netInfo.httpReplyCode = -304; break;
						}
						else if (head1Line.IndexOf(" 204", StringComparison.Ordinal) > 0)
						{
							insInf.netInfo.httpReplyCode = -204; break;
						}
						#endregion
						#region 2013.08.22その他、やるか…
						else if (head1Line.IndexOf(" 302", StringComparison.Ordinal) > 0)
						{
							insInf.netInfo.httpReplyCode = -302; break;
						}
						else if (head1Line.IndexOf(" 100", StringComparison.Ordinal) > 0)
						{
							insInf.netInfo.httpReplyCode = -100; break;
						}
						else
						{
							KjString htLine1_2nd = new KjString(head1Line);

							// head1Lineの右側最後のスペース以降の文字列を求める
							htLine1_2nd.useLatter(' ');

							int replyCodeMinus = 1; // ヘッダ解析できなかった場合用

							// スペース以降の文字列から数値を読み取る
							if (htLine1_2nd.convertToInt32_hyper(ref replyCodeMinus))
							{
								// 読み取れた応答コードを負値にする
								replyCodeMinus = -replyCodeMinus;
							}

							insInf.netInfo.httpReplyCode = replyCodeMinus;

							// 解析できなかった場合(1)以外は終了する。
							if (replyCodeMinus != 1)
							{
								break;
							}
						}
						#endregion
					}

					insInf.netInfo.httpReplyCode = 1;

					int contentEncoding_PosFrom0;

					if ((contentEncoding_PosFrom0 = htp.indexOf_igC(0, "\nContent-Encoding:", false)) >= 0)
					{
						// コンテンツエンコーディングの文字列部を読み取り
						contentEncoding_PosFrom0 += 18;

						string tString = htp.substringUntil(contentEncoding_PosFrom0, "\r\n");

						KjString htTmp1 = new KjString(tString); htTmp1.Trim(null, new char[] { ' ', '\t' });	// 左右トリム

						htTmp1.ToLower();	// 小文字化

						insInf.netInfo.contentEncoding = htTmp1.String;
					}

					int ransferEncoding_PosFrom0;

					if ((ransferEncoding_PosFrom0 = htp.indexOf_igC(0, "\nTransfer-Encoding:", false)) >= 0)
					{
						// トランスファーエンコーディングの文字列部を読み取り
						ransferEncoding_PosFrom0 += 19;

						string tString = htp.substringUntil(ransferEncoding_PosFrom0, "\r\n");

						KjString htTmp1 = new KjString(tString); htTmp1.Trim(null, new char[] { ' ', '\t' });	// 左右トリム

						htTmp1.ToLower();	// 小文字化

						insInf.netInfo.transferEncoding = htTmp1.String;
					}

					try{
					int cntType_PosFrom0;

					if ((cntType_PosFrom0 = htp.indexOf_igC(0, "\nContent-Type:", false)) >= 0)
					{
						// HttpヘッダのContent-Type読み取り開始
						cntType_PosFrom0 += 14;

						string tString = htp.substringUntil(cntType_PosFrom0, "\r\n");

						//Content-Type: text/html; charset="ks_c_5601-1987"

						int fromPos = -1;

						// charset=以降の文字列部読み取り
						if ((fromPos = tString.IndexOf("charset=", 0, StringComparison.OrdinalIgnoreCase)) >= 0)
						{
							fromPos += 8;

							KjString htTmp1 = new KjString(tString.Substring(fromPos));
							htTmp1.Trim("", new char[] { ' ', '\t', '"', '\'' });	// 左右トリム

							htTmp1.ToLower();	// 小文字化

							insInf.netInfo.charset = htTmp1.String;
						}

						KjString htTmp2 = new KjString(tString);
						htTmp2.useFormer(';');	// セミコロンより前の部分を使用
						htTmp2.Trim("", new char[] { ' ', '\t' }); // 左右トリム
						htTmp2.ToLower();	// 小文字化
						insInf.netInfo.contentType = htTmp2.String;

						// ビデオ再生させたい
						set_isVideoClient(htTmp2.String);

						insInf.dumpInfo = AsClientDumpMngr.isTarget(insInf.netInfo.remoteHostname, insInf.netInfo.contentType);

						if (ElvaTo.DebugNow)
						{
							log(WH + " contentType=" + insInf.netInfo.contentType + ", charset=" + insInf.netInfo.charset);

							if (insInf.dumpInfo != null)
							{
								log(WH + " dumpInfo.DestDir=" + insInf.dumpInfo.DestDir);

								_main.notifyCaptureStart(insInf);
							}
						}

						if (insInf.netInfo.isAntiAdTargetHost && KjTcpIp.HttpAccess.isTextContents(insInf.netInfo.contentType))
						{
							StringUtil bux;

							_main.AntiAd.isListed_TrCutHost(
								insInf.netInfo.remoteHostname,
								ref insInf.netInfo.antiad_trCut, ref insInf.netInfo.antiad_divCut, ref insInf.netInfo.antiad_dataCut,
								out bux );

							while (ElvaTo.BannedUrlLogUse && bux != null)
							{
								string bannedWord = null;

								int lvl = bux.getTop(ref bannedWord, true);

								if (lvl == bux.NullIndex) break;

								bannedWord = "\"" + bannedWord + "\" (" + insInf.netInfo.remoteHostname + ")";
								switch (lvl)
								{
									case 0:
										ElvaTo.bannedLog_write(ElvaTo.LogType.LoadInitialFilter, bannedWord);
										break;
									case 1:
										ElvaTo.bannedLog_write(ElvaTo.LogType.LoadSubstitutiveFilter, bannedWord);
										break;
									case 2:
										ElvaTo.bannedLog_write(ElvaTo.LogType.LoadIncludedFilter, bannedWord);
										break;
								}
							}
						}
					}

					break;	// これで、Content-Type文字列解釈を終了。最後に置いています。
					}catch(Exception exc){
						eLog(WH + exc.ToString()); Dispose();
						return;
					}
				}

				#region 100 Continue応答
				if (insInf.netInfo.httpReplyCode == -100)
				{
					err = sendToInside(insInf, CallerId.NetsideRecvCallback, false);

					if (err.StartsWith("NG:"))
					{
						eLog(WH + " ? sendToInside() " + err);

						if (insInf.netInfo.InitialTh)
						{
							Dispose();
						}
						else
						{
							this.preClose = true;
						}

						return;
					}

					if (ElvaTo.DebugNow) { log(WH + "[100応答] 再び受信開始"); }

					err = LetsBeginReceiveNetside(insInf, true, 0);

					if (err.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
					{
						eLog(WH + " LetsBeginReceiveNetside() returned " + err);

						if (ElvaTo.DebugNow) { log(WH + " End (ネット側受信再開NG)"); }

						return;
					}

					insInf.netInfo.httpReplyCode = 0;

					return;
				}
				#endregion

				if (insInf.netInfo.contentLength > 0 || insInf.netInfo.httpReplyCode == 1)
				{
					if (ElvaTo.DebugNow)
					{
						log(WH + " bodyPos=" + insInf.netInfo.netsideRecv_bodyPos + " contentLength=" + insInf.netInfo.contentLength + " recvBytes.Length=" + insInf.netInfo.recvBytes.Length);
					}

					if (cut && insInf.netInfo.contentLength > 0)
					{
						if (insInf.netInfo.netsideRecv_bodyPos == insInf.netInfo.recvBytes.Length)
						{
							err = LetsBeginReceiveNetside(insInf, true, 0);

							if (err.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
							{
								eLog(WH + " LetsBeginReceiveNetside() returned " + err);

								if (ElvaTo.DebugNow) { log(WH + " End (body待ちNet側受信再開 NG)"); }

								return;
							}

							if (ElvaTo.DebugNow) { log(WH + " End (body待ちNet側受信再開)"); }

							return;
						}

						// ContentLength で指定された分（ヘッダを除く）
						int bodyEndPos = insInf.netInfo.netsideRecv_bodyPos + insInf.netInfo.contentLength;

						int remains = bodyEndPos - insInf.netInfo.recvBytes.Length;

						if (remains < 1)
						{
							if (ElvaTo.DebugNow) { log(WH + " remains=" + remains + ", Got all data completely"); }

							netsideCloseOnNext = true;
						}
						else if (remains < 10000)
						{
							err = LetsBeginReceiveNetside(insInf, true, 0);

							if (err.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
							{
								eLog(WH + " LetsBeginReceiveNetside() returned " + err);

								if (ElvaTo.DebugNow) { log(WH + " End (残存待ちNet側受信再開 NG)"); }

								return;
							}

							if (ElvaTo.DebugNow) { log(WH + " End (残存待ちNet側受信再開)"); }

							return;
						}
					}

					err = sendToInside(insInf, CallerId.NetsideRecvCallback, netsideCloseOnNext);

					if (err.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
					{
						eLog(WH + " ? sendToInside() " + err);
						Dispose();
						return;
					}

					if (ElvaTo.DebugNow) { log(WH + " lastData=" + netsideCloseOnNext + ", sendToInside() returned " + err); }
				}

				#region content-lengthヘッダが含まれない場合は、即送信
				if (insInf.netInfo.httpReplyCode < 0 && insInf.netInfo.contentLength < 1)
				{
					if (ElvaTo.DebugNow) { log(WH + " _direct=" + insInf.netInfo.httpReplyCode + ", contentLength=" + insInf.netInfo.contentLength + " → Close netside and send to inside Now"); }

					insInf.netInfo.contentLength = 0;

					err = sendToInside(insInf, CallerId.NetsideRecvCallback, true);

					if (ElvaTo.DebugNow) { log(WH + " sendToInside() returned " + err); }

					if (ElvaTo.DebugNow) { log(WH + KjString.str_End); }

					return;
				}
				#endregion

				#region 2012.05.01 HEADのとき(末尾まで読めた => contentLength==0)即、終了へ
				if (insInf.netInfo.contentLength == 0 || insInf.method == InsideInfo.ReqMethod.Head)
				{
					if (ElvaTo.DebugNow) { eLog(WH + "[" + insInf.method + "] Content-Length=" + insInf.netInfo.contentLength + " (ネット側を閉じ、ブラウザ側に送信開始)"); }

					err = sendToInside(insInf, CallerId.NetsideRecvCallback, true);

					if (ElvaTo.DebugNow) { log(WH + KjString.str_End); }

					return;
				}
				#endregion

				#region 2012.05.01, 50 -> 51
				if (netsideCloseOnNext == true)
				{
					if (ElvaTo.DebugNow) { log(WH + " End (最終データ、ネット側受信終了)"); }
					return;
				}
				#endregion

				#region 受信中でなければ、ブラウザ側に送信して終了
				if (insInf.netInfo.NetsideStatus != NetsideInfo.NetsideCompletionStatus.Receiving)
				{
					if (ElvaTo.DebugNow) { log(WH + " NetsideStatus=" + insInf.netInfo.NetsideStatus + " (ブラウザ側に送信して終了させる)"); }

					err = sendToInside(insInf, CallerId.NetsideRecvCallback, true);

					if (ElvaTo.DebugNow) { log(WH + " End (ネット側受信終了)"); }

					return;
				}
				#endregion

				err = LetsBeginReceiveNetside(insInf, true, 0);

				if (err.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
				{
					eLog(WH + " LetsBeginReceiveNetside() returned " + err);
					if (ElvaTo.DebugNow) { log(WH + " End (ネット側受信再開NG)"); }
					return;
				}
			}
			catch (Exception ex)
			{
				try
				{
					eLog(WH + ex.ToString());

					if (ElvaTo.DebugNow)
					{
						KjLog sLog = new KjLog(ElvaTo.BaseDir + @"\Ex_" + KjTime.Now.ToString() + ".txt");

						sLog.writeText_openAfresh(null, true);

						sLog.writeText_one_withDate(WH + ex.ToString(), " ");

						sLog.Close();
					}
				}
				catch { }
			}
		}// ReceiveDataCallback_NetsideNext2

		/// <summary>
		/// ネット側からの受信開始を命じる
		/// </summary>
		/// <param name="closeOnError">エラー時にネット側を閉じるかどうか</param>
		/// <param name="clear_limitTicks">0ならlimitTicksをクリア、正値ならそのミリ秒後に設定、負値なら変更しない</param>
		/// <returns>"OK:..." or "NG:...":</returns>
		private string LetsBeginReceiveNetside(InsideInfo insInf, bool closeOnError, int clear_limitTicks)
		{
			string WH = "[LetsBeginReceiveNetside]";
			string err = null;

			try
			{
				if (ElvaTo.DebugNow) { WH += "[th=" + insInf.netInfo.Id + "]"; log(WH + " Enter (ネット側受信を再開中…)"); }

				if (this._secure &&
					 insInf.netInfo._socke2_s.Connected == false)
				{
					err = " _socke2_s is NOT connected";
					if (ElvaTo.DebugNow) { log(WH + " End, " + err); }
					return KjString.NG_PREFIX + err;
				}

				if (clear_limitTicks >= 0)
				{
					if (clear_limitTicks == 0)
					{
						insInf.netInfo.limitTicks.Value = 0;
						if (ElvaTo.DebugNow) { log(WH + " netInfo.limitTicks Cleared"); }
					}
					else
					{
						insInf.netInfo.limitTicks.Value = KjTime.Now + KjTime.convMsecToTicks(clear_limitTicks);
						if (ElvaTo.DebugNow) { log(WH + " Set netInfo.limitTicks " + clear_limitTicks + "[msec] later"); }
					}
				}

				if (insInf.netInfo.asyncRecvBuffer == null)
				{
					insInf.netInfo.asyncRecvBuffer = new byte[RecvBufSz_NET];
				}

				if (this._secure)
				{
					ThreadPool.QueueUserWorkItem(new WaitCallback(LetsBeginReceiveNetside_th), insInf);
				}
				else
				{
					lock (insInf.netInfo.syncSocket_netside)
					{
						insInf.netInfo._socke2.BeginReceive(insInf.netInfo.asyncRecvBuffer, 0, insInf.netInfo.asyncRecvBuffer.Length, SocketFlags.None, new AsyncCallback(ReceiveDataCallback_Netside), insInf);
					}
				}

				if (ElvaTo.DebugNow) { log(WH + " End (ネット側受信、再開)"); }

				return KjString.OK_PREFIX;
			}
			catch (Exception ex)
			{
				err = ex.ToString(); eLog(WH + err);
			}

			// 例外発生時のみここに来る
			try
			{
				if (closeOnError)
				{
					insInf.netInfo.closeRemote(NetsideInfo.NetsideCompletionStatus.ErrorEnd_suddenDeath);

					sendToInside(insInf, CallerId.NetsideRecvCallback, true);
				}
			}
			catch (Exception ex)
			{
				eLog(WH + ex.ToString());
			}

			return KjString.NG_PREFIX + err;
		}// LetsBeginReceiveNetside()

		/// <summary>
		/// LetsBeginReceiveNetside 非同期受信開始スレッド
		/// </summary>
		/// <param name="_insInf"></param>
		private void LetsBeginReceiveNetside_th(object _insInf)
		{
			string WH = "[LetsBeginReceiveNetside_th]";
			AsClient.InsideInfo insInf = _insInf as AsClient.InsideInfo;

			try
			{
				lock (insInf.netInfo.syncSocket_netside)
				{
					insInf.netInfo._socke2_s.BeginReceive(insInf.netInfo.asyncRecvBuffer, 0, insInf.netInfo.asyncRecvBuffer.Length, SocketFlags.None, new AsyncCallback(ReceiveDataCallback_Netside), insInf);
				}
			}
			catch (Exception ex)
			{
				eLog(WH + ex.ToString());

				// 呼び出し元は既にOKを返しているので、ここでネット側を閉じて完了させる
				try
				{
					if (insInf != null)
					{
						insInf.netInfo.closeRemote(NetsideInfo.NetsideCompletionStatus.ErrorEnd_suddenDeath);

						sendToInside(insInf, CallerId.NetsideRecvCallback, true);
					}
				}
				catch (Exception ex2)
				{
					eLog(WH + ex2.ToString());
				}
			}
		}

#endif

	}
}
