/*
 * Writes data received from the remote side back to the browser socket, one connection id at a
 * time, in the order held in _sendOrder. sendToInside polls until its id reaches the top of
 * _sendOrder, then hands off to _sendToInside. _sendToInside appends any direct data to
 * netInfo.recvBytes, may stack it instead of sending, sends in slices of at most 10000 bytes, and
 * updates the send totals. It then decides from Content-Length, chunk state or transfer mode
 * whether the exchange is complete, and sets netInfo.limitTicks accordingly. A send error, an
 * incomplete send or a browser-side close ends in Dispose().
 */
using System;
using System.Threading;

namespace BelvaVel{
  public partial class AsClient:IDisposable{
    public string sendToInside(AsClient.InsideInfo insInf, AsClient.CallerId callerId, bool lastData, TorveNix.KjByte directSendData = null){
      // (1) directSendData is not null -> ignore insInf.netInfo.recvBytes
      // (2) directSendData is null     -> send insInf.netInfo.recvBytes
      string mn = "[sendToInside]";
      try{
        if(ElvaTo.DebugNow){
          mn = mn+"[th="+insInf.netInfo.Id+"]";
          log(mn+" Enter, callerId="+callerId+", lastData="+lastData);
        }
        if(lastData){
          // The lastDataStatus transition made here is matched by the setAifB(2,1) calls on the
          // exit paths that release waiters.
          lastDataStatus.setAifB(1,0);
        }
        while(true){
          object[] tmp_o = null;
          // The id at the top of _sendOrder decides whose turn it is. The loop exits only when
          // that id is this connection's.
          int resId = _sendOrder.getTop_wM(ref tmp_o, false); // depend on TCO
          if(ElvaTo.DebugNow)log(mn+" Got _sendOrder object, id="+resId);
          if(resId == insInf.netInfo.Id){ // 　自分の注文なので受け取る
            break;
          }
          // An empty order queue, a disposed client, or this id already gone from the queue each
          // end the call without sending. The empty and already-cleared cases still close the
          // remote side and flush the stack when this is the last data.
          if(resId == _sendOrder.NullIndex){ // 注文なし
            if(lastData){
              insInf.netInfo.closeRemote(NetsideInfo.NetsideCompletionStatus.Completed); // maybe not need
              sendToInside_sendStack(insInf);
            }
            return TorveNix.KjString.NG_PREFIX+" _sendOrder empty";
          }
          if(isDisposed){ // deny to get the order because of the disposing state
            if(lastData){
              lastDataStatus.setAifB(2,1); // release wait
            }
            return TorveNix.KjString.NG_PREFIX+" isDisposed";
          }
          if(!_sendOrder.isExists_wM(insInf.netInfo.Id)){ // 既に誰かが自分の注文を受取った -> それを知らなかった場合
            if(ElvaTo.DebugNow) log(mn+" Order is already cleared for "+insInf.netInfo.Id);
            if(lastData){
              insInf.netInfo.closeRemote(NetsideInfo.NetsideCompletionStatus.Completed);
              sendToInside_sendStack(insInf);
            }
            return TorveNix.KjString.OK_PREFIX+" already cleared";
          }
          if(ElvaTo.DebugNow)log(mn+" waiting _sendOrder...");
          // limitTicks is held at 0 while waiting, which the later code treats as no time limit.
          // The loop then polls every 20 ms.
          insInf.netInfo.limitTicks.Value = 0;
          Thread.Sleep(20); // yield
        }
        // Only the last call for an id removes its order. Earlier calls leave the id at the top,
        // so follow-up data from the same connection passes straight through.
        if(lastData){
          _sendOrder.delete_wM(insInf.netInfo.Id);
        }
        insInf.netInfo.workingState_sendToInside.setAifB_waiting((int)callerId,0,4000,5,true);
        if(lastData){
          insInf.netInfo.closeRemote(NetsideInfo.NetsideCompletionStatus.Completed);
        }
        string retv = TorveNix.KjString.NG_PREFIX;
        try{
          // The retry count of 3 covers Winsock error 10035 (WSAEWOULDBLOCK) in _sendToInside. An
          // exception thrown through here leaves retv as the bare NG prefix.
          retv = _sendToInside(insInf, 3, lastData, directSendData);
        }catch{}
        if(ElvaTo.DebugNow) log(mn+" _sendToInside() returned "+retv);
        insInf.netInfo.workingState_sendToInside.Value = 0;
        if(ElvaTo.DebugNow)log(mn+" End, callerId="+callerId);
        return retv;
      } catch(Exception e){
        eLog(mn+e.ToString()+TorveNix.KjString.CrLf+e.StackTrace);
        return TorveNix.KjString.NG_PREFIX+e.ToString();
      }
    }
    
    private string _sendToInside(AsClient.InsideInfo insInf, int retry, bool lastData, TorveNix.KjByte directSendData){
      // forClient
      string mn = "[_sendToInside]";
      int sendo = 0;
      try{
        if(ElvaTo.DebugNow){
          mn = mn+"[th="+insInf.netInfo.Id+"]";
          log(mn+" Enter, lastData="+lastData+", retry="+retry);
        }
        insInf.netInfo.isCalled_sendToInside = true;
        if(directSendData!=null){
          if(insInf.netInfo.recvBytes==null){
            // The direct data becomes or extends recvBytes. When no buffer exists, the same object
            // is shared rather than copied.
            insInf.netInfo.recvBytes = directSendData; // shallow copy (and no more need a copy)
          } else{
            insInf.netInfo.recvBytes.append(directSendData);
          }
        }
        if(insInf.netInfo.recvBytes==null || insInf.netInfo.recvBytes.Length<1){
          if(lastData){
            sendToInside_sendStack(insInf);
          }
          return TorveNix.KjString.OK_PREFIX+" netInfo.recvBytes is null or ZLD";
        }
        if(isLocalClosed){
          eLog(mn+" ブラウザ側 閉");
          insInf.netInfo.closeRemote(NetsideInfo.NetsideCompletionStatus.ErrorEnd_suddenDeath);
          sendToInside_sendStack(insInf);
          Dispose();
          return TorveNix.KjString.NG_PREFIX+" isLocalClosed";
        }
        // Only buffered data can be stacked. Unless the transfer mode is Concurrent, stacked data
        // returns here unsent, and the stack is flushed on the last data.
        if(directSendData==null && sendToInside_addStack(insInf)){
          if(ElvaTo.DebugNow) log(mn+" stacked, netInfo.transferMode="+insInf.netInfo.transferMode);
          if(insInf.netInfo.transferMode != AsClient.NetsideInfo.TransferMode.Concurrent){
            if(lastData){
              sendToInside_sendStack(insInf);
            }
            return TorveNix.KjString.OK_PREFIX+" stacked (no-concurrent)";
          }
        }
        int inlen = 0;
        int inofs = 0;
        if(insInf.netInfo.recvBytes != null){
          inlen = insInf.netInfo.recvBytes.Length;
          // The send starts at StartPos within the underlying Buffer, not at index 0.
          inofs = insInf.netInfo.recvBytes.StartPos;
        }
        int sendTotalSz = inlen;
        int sentSz = 0;
        // At most 512 slices are sent. For example, 25000 bytes go out as 10000, 10000 and 5000.
        // Repeated zero-byte sends exhaust the loop and end in the size check below.
        for(int cnt=0; cnt<512; cnt++){
          Thread.Sleep(0);
          if(isDisposed){
            if(lastData){
              lastDataStatus.setAifB(2,1);
            }
            return TorveNix.KjString.NG_PREFIX+" isDisposed";
          }
          int sl = inlen;
          if(sl<1)break;
          if(sl > 10000)sl = 10000; // slice, 10000[byte]
          string errmsg = null;
          sendo = 0;
          // The Send call is bracketed by syncSocket_inside.Set and Free so the socket is guarded
          // for the duration of the send.
          syncSocket_inside.Set(2,true,10000);
          try{
            if(_secure){
              sendo = _socket_s.Send(insInf.netInfo.recvBytes.Buffer,inofs,sl,System.Net.Sockets.SocketFlags.None);
            } else{
              sendo = _socket.Send(insInf.netInfo.recvBytes.Buffer,inofs,sl,System.Net.Sockets.SocketFlags.None);
            }
          }
          catch(Exception e){
            System.Net.Sockets.SocketException se = e as System.Net.Sockets.SocketException;
            // On error 10035 with retries left, the same slice is tried again after 50 ms, since
            // sendo stays 0 and the offsets don't move. Any other error is recorded, and the
            // client is disposed below.
            if(se != null && se.NativeErrorCode == 10035 && retry > 0){
              retry--;
              sendo = 0;
              Thread.Sleep(50);
            } else{
              errmsg = e.ToString();
              eLog(mn+" Send() Error, "+errmsg);
            }
          }
          syncSocket_inside.Free();
          if(insInf.dumpInfo != null){
            int writtenSz = dumpInsidesendData(insInf, inofs, sendo);
            if(ElvaTo.DebugNow) log(mn+" Wrote "+writtenSz+" bytes, insInf.dumpFile="+insInf.dumpFile);
          }
          if(errmsg != null){
            if(lastData){
              lastDataStatus.setAifB(2,1);
            }
            eLog(mn+errmsg);
            Dispose();
            return TorveNix.KjString.NG_PREFIX+errmsg;
          }
          sentSz += sendo;
          if(ElvaTo.DebugNow) log(mn+" Send() returned "+sendo+", ("+sentSz+"/"+sendTotalSz+")");
          if(sentSz >= sendTotalSz) {
            break;
          }
          inofs += sendo;
          inlen -= sendo;
        }
        if(lastData){
          lastDataStatus.setAifB(2,1);
        }
        // A short send closes the remote side as a sudden death and disposes the client.
        if(sentSz != sendTotalSz){
          eLog(mn+" using Send(), sentSz="+sentSz+", but buffer sendTotalSz="+sendTotalSz);
          insInf.netInfo.closeRemote(AsClient.NetsideInfo.NetsideCompletionStatus.ErrorEnd_suddenDeath);
          Dispose();
          return TorveNix.KjString.NG_PREFIX+" sent "+sentSz+"[byte] of "+sendTotalSz;
        }
        insInf.netInfo.nsnc_sendBytesTotal += sentSz;
        insInf.netInfo.nsnc_sendBytesLast = sentSz;
        if(insInf.netInfo.contentLength >= 0){ // Response-headerに、contentLengthの情報がある場合
          bool is_complete2 = false;
          // With a Content-Length, the exchange is complete once the bytes sent reach
          // TotalNetsideRecvSize, or at once for HEAD, which carries no body.
          if(insInf.netInfo.nsnc_sendBytesTotal>=insInf.netInfo.TotalNetsideRecvSize){
            is_complete2 = true;
          } else if(insInf.method == AsClient.InsideInfo.ReqMethod.Head){ // HEADメソッドの場合はボディが発生しない（Contents-Lengthを無視する）
            is_complete2 = true;
          }
          if(is_complete2){
            _sendOrder.delete_wM(insInf.netInfo.Id);
            insInf.netInfo.closeRemote(AsClient.NetsideInfo.NetsideCompletionStatus.Completed);
            insInf.netInfo.recvBytes = null;
            if(ElvaTo.DebugNow){
              log(mn+"["+insInf.method+"] End, NSNC Mode Complete, nsnc_sendBytesTotal="+insInf.netInfo.nsnc_sendBytesTotal+
                " netInfo.TotalNetsideRecvSize="+insInf.netInfo.TotalNetsideRecvSize);
            }
            // The release delay scales with the last slice size, with ExitLoopWaiter_msecMn as the
            // floor. For example, if ExitLoopWaiter_msec were 1000 and sendo 50000, the delay is
            // 1000*50000/100000 = 500 ms.
            int ctms = ExitLoopWaiter_msec * sendo / 100000;
            if(ctms < ExitLoopWaiter_msecMn) ctms = ExitLoopWaiter_msecMn;
            insInf.netInfo.limitTicks.Value = TorveNix.KjTime.Now + TorveNix.KjTime.convMsecToTicks(ctms); // Keep-Aliveを考慮するのでゆっくり開放する
            if(ElvaTo.DebugNow){
              log(mn+" Update limitTicks, "+ctms+"[msec] later");
            }
            return TorveNix.KjString.OK_PREFIX;
          }
          insInf.netInfo.limitTicks.Value = 0; // 時間制限解除
          if(ElvaTo.DebugNow) log(mn+" limitTicks Cleared");
        } else{ // Chunk 受信中
          // During chunked reception a positive chunkState drops the sent buffer and sets a
          // delayed release time. IllegalData ends the exchange as a sudden death, and an unknown
          // size clears the time limit.
          if(insInf.netInfo.chunkState.Value>0){
            insInf.netInfo.recvBytes = null;
            int ctms = ExitLoopWaiter_msec * sendo / 100000;
            if(ctms < ExitLoopWaiter_msecMn) ctms = ExitLoopWaiter_msecMn;
            insInf.netInfo.limitTicks.Value = TorveNix.KjTime.Now + TorveNix.KjTime.convMsecToTicks(ctms); // buffer has been arcived
            if(ElvaTo.DebugNow){
              log(mn+" Update limitTicks, "+ctms+"[msec] later");
            }
            return TorveNix.KjString.OK_PREFIX;
          }
          if(insInf.netInfo.transferMode == NetsideInfo.TransferMode.IllegalData){
            insInf.netInfo.recvBytes = null;
            eLog(mn+" transferMode="+NetsideInfo.TransferMode.IllegalData);
            _sendOrder.delete_wM(insInf.netInfo.Id);
            insInf.netInfo.closeRemote(AsClient.NetsideInfo.NetsideCompletionStatus.ErrorEnd_suddenDeath);
            insInf.netInfo.limitTicks.Value = TorveNix.KjTime.Now + TorveNix.KjTime.convMsecToTicks(ExitLoopWaiter_msecMn);
            if(ElvaTo.DebugNow){
              log(mn+" Update limitTicks, "+ExitLoopWaiter_msecMn+"[msec] later");
            }
            return TorveNix.KjString.OK_PREFIX;
          }
          if(insInf.netInfo.transferMode == NetsideInfo.TransferMode.NSNC_UnknownSize){
            insInf.netInfo.recvBytes = null;
            insInf.netInfo.limitTicks.Value = 0; // 時間制限解除
            if(ElvaTo.DebugNow) log(mn+" End (limitTicks Cleared, transferMode="+insInf.netInfo.transferMode+")");
            return TorveNix.KjString.OK_PREFIX;
          }
        }
        insInf.netInfo.recvBytes = null;
        if(ElvaTo.DebugNow){
          log(mn+" End, "+insInf.netInfo.nsnc_sendBytesTotal+"/"+insInf.netInfo.TotalNetsideRecvSize);
        }
        // The result carries only the byte count of the last slice, not the total.
        return "OK" + ": " + sendo;
      } catch (System.Net.Sockets.SocketException e){
        // A 10035 that escapes the inner handler reruns the whole method with the same arguments
        // after 50 ms, until retry reaches 0.
        if(e.NativeErrorCode == 10035){
          if(retry < 1){
            return TorveNix.KjString.NG_PREFIX+e.ToString();
          }
          Thread.Sleep(50);
          retry--;
          return _sendToInside(insInf, retry, lastData, directSendData);
        }
        insInf.netInfo.recvBytes = null;
        return TorveNix.KjString.NG_PREFIX+e.ToString();
      } catch(Exception e){
        insInf.netInfo.recvBytes = null;
        return TorveNix.KjString.NG_PREFIX+e.ToString();
      }
    }
  } // end of class
}
