/*
 * Tracks client-side connections and decides when each one should be disposed and dropped.
 * addAsClient stores each client with its InsideInfo in a shared TripleObj keyed by the client Id.
 * A periodic caller runs check_asClient, which walks every stored entry under the table's lock and
 * hands it to checkConnections. That method disposes and removes a client once its socket,
 * transaction count, close flags or idle times show it has finished, and keeps it otherwise.
 */
using System;
using System.ServiceProcess;
using System.Configuration.Install;

namespace BelvaVel
{
	/// <summary>
	/// クライアント側のTCP切断の見届け
	/// </summary>
	public class AsClientClsMngr
	{
		TorveNix.DbgLog _log;
		string logMarker;
		/// <summary>
		/// Logging must never throw into the caller: a null logger is skipped and any exception is
		/// swallowed, and each line is tagged with the current managed thread id.
		/// </summary>
		void log(string str){try{if(_log == null){return;}_log.wLog(logMarker+"[TID="+System.Threading.Thread.CurrentThread.ManagedThreadId+"]"+str);}catch{}return;}
		void eLog(string str){try{if(_log == null){return;}_log.wLog("[!]"+logMarker+"[TID="+System.Threading.Thread.CurrentThread.ManagedThreadId+"]"+str);}catch{}return;}
		/// <summary>
		/// Each record is an object[2] holding the AsClient at index 0 and its InsideInfo at index
		/// 1.
		/// </summary>
		TorveNix.TripleObj _asClientList = new TorveNix.TripleObj(0,2,null);


		public AsClientClsMngr(TorveNix.DbgLog log)
		{
			_log = log;
			return;
		}

		public bool addAsClient(AsClient asClie,AsClient.InsideInfo insInf)
		{
			try{
				
				object [] data = new object[2];
				data[0] = asClie;
				data[1] = insInf;
				// The existence check and the insert share one lock, so two callers cannot both
				// add the same Id; a duplicate Id keeps the first entry and still returns true.
				_asClientList.mLock();
				try{
					if(!_asClientList.isExists_nM(asClie.Id)){
						_asClientList.putNS_nM(asClie.Id,data);
					}
				}catch{}
				_asClientList.mUnlock();
					return true;
			}catch{}
			return false;
		}
		/// <summary>
		/// Removal is by Id and is best effort, so a client already gone causes no error.
		/// </summary>
		void remove(AsClient asClie)
		{
			try{_asClientList.delete_wM(asClie.Id);}catch{}
			return;
		}
		public void check_asClient()
		{
			try{
				// An empty table returns before taking the lock.
				if(_asClientList.Length_wM < 1){return;}
				TorveNix.TripleObj ds=_asClientList,dsev = null;
				int fcInd=-1;
				object [] rec=null;
				_asClientList.mLock();
				try{
					// The walk follows dsev, which fetchNext fills in, and stops when fetchNext
					// reports NullIndex or yields no record.
					for(;ds!=null;ds = dsev){
						int retV = ds.fetchNext(ref fcInd, ref rec,ref dsev);
						if(retV == ds.NullIndex || rec == null){break;}
						AsClient asClie = rec[0] as AsClient;
						AsClient.InsideInfo insInf = rec[1] as AsClient.InsideInfo;

						checkConnections(asClie,insInf);
					}
				}catch{}
				_asClientList.mUnlock();
			}catch{return;}
			return;
		}
		/// <summary>
		/// Rules are checked in order and the first match decides. Any exception also disposes and
		/// removes the client.
		/// </summary>
		void checkConnections(AsClient asClie,AsClient.InsideInfo insInf)
		{
			string place = "[checkConnections]";
			try{
				if(ElvaTo.DebugNow){
					place += "["+asClie.Id+"]";
					log(place+TorveNix.KjString.str_Enter);
				}

				// An already disposed client only needs its entry removed.
				if(asClie.isDisposed){
					remove(asClie);
					log(place+TorveNix.KjString.str_End+" (already disposed)");
					return;
				}
				if(asClie.isNull_localSocket){
					asClie.Dispose();
					remove(asClie);
					log(place+TorveNix.KjString.str_End+" (socket null)");
					return;
				}

				long span;
				span = TorveNix.KjTime.getDiff_tik2sec(asClie.LastChildBornTicks);
				// After 240 seconds with no new child the client is dropped, unless data arrived
				// less than 300 seconds ago, or it is a video client still transacting and data
				// arrived less than 3600 seconds ago. For example, with the last receive 1000
				// seconds ago, a video client with one transaction is kept and any other client is
				// removed.
				if(span > 240){ // 半永久放置される子どもを生成させない
					if(ElvaTo.DebugNow){
						log(place+" 新生児が出なくなってから４分以上経過 (isVideoClient="+asClie.isVideoClient+", TransactingCount="+asClie.TransactingCount.Value+")");
					}
					// span is reused here and now measures time since the last network-side
					// receive.
					span = TorveNix.KjTime.getDiff_tik2sec(asClie.LastTicks_ReceiveDataCallback_Netside.Value);
					if(span < (long)300){ // 最終受信から５分以内なら受け入れる
						if(ElvaTo.DebugNow){
							log(place+TorveNix.KjString.str_End+" 最終受信から５分以内("+span+"[秒])なので許容");
						}
						return;
					}
					if(asClie.isVideoClient && asClie.TransactingCount.Value > 0){ // videoは１子持ち以上可能。但し、最大1時間。
						if(span < (long)3600){ // 最終受信から１時間以内なら受け入れる
							if(ElvaTo.DebugNow){
								log(place+TorveNix.KjString.str_End+" (子持ち、video、1時間以内("+span+"[sec])なので許容)");
							}
							return;
						}
						else{ // いつまでも子持ち放置は切断へ
							if(ElvaTo.DebugNow){
								log(place+" 子持ち、video、"+span+"[sec]経過");
							}
						}
					}
					asClie.Dispose();
					remove(asClie);
					log(place+TorveNix.KjString.str_End+" (removed)");
					return;
				}
				
				// While transactions are in progress, only a locally closed client is dropped.
				if(asClie.TransactingCount.Value > 0){
					if(asClie.isLocalClosed){
						asClie.Dispose();
						remove(asClie);
						log(place+TorveNix.KjString.str_End+" (isLocalClosed)");
						return;
					}
					else{
						if(ElvaTo.DebugNow){
							log(place+TorveNix.KjString.str_End+" (TransactingCount="+asClie.TransactingCount.Value+")");
						}
						return;
					}
				}// ...trans==0
				// From here on TransactingCount is zero.
				if(asClie.preClose){
					asClie.Dispose();
					remove(asClie);
					if(ElvaTo.DebugNow){
						log(place+TorveNix.KjString.str_End+" (preClose)");
					}
					return;
				}
				if(asClie.nonKeepAliveDetected){
					asClie.Dispose();
					remove(asClie);
					if(ElvaTo.DebugNow){
						log(place+TorveNix.KjString.str_End+" (nonKeepAliveDetected)");
					}
					return;
				}
				// This span is in milliseconds, so 4000 means more than 4 seconds since the last
				// child was cleared.
				span = TorveNix.KjTime.getDiff_tik2msec(asClie.LastChildClearedTicks);
				if(span > 4000){
					asClie.Dispose();
					remove(asClie);
					if(ElvaTo.DebugNow){
						log(place+TorveNix.KjString.str_End+" (No-NewBorn Confirmed)");
					}
					return; // 4秒以上child追加無し
				}
				else{
					if(ElvaTo.DebugNow){
						log(place+TorveNix.KjString.str_End+" (Alive)");
					}
				}

				return;
			}
			catch(Exception e){
				eLog(place+e.ToString());
				asClie.Dispose();
				remove(asClie);
			}
			log(place+TorveNix.KjString.str_End);
			return;
		}

	}
}
