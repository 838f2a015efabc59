/*
 * Resolves several host names or IPv4 strings in parallel, with one background thread running a
 * multiResolve per string, and waits a bounded time for them to finish. A static SSSutil cache is
 * created once by the constructor and shared by all instances; the workers read it and fill it.
 * The static helpers sort a dotted IPv4 string into address ranges, and multiResolve uses them to
 * decide whether to skip a lookup.
 */
using System;
using TorveNix;

namespace KjTcpIp
{
	/// <summary>
	/// DNSの問い合わせ
	/// multiResolve.cs と同期をとる事་
	/// </summary>
	public class     KjDnsResolve
	{
		private     static   string Locker = "for DnsResoCashe";
		public      static   SSSutil DnsResoCashe = null;
		private     StringUtil _src;			// 解決する文字列。複数
		private     bool _skipLocalAddress;
		private DbgLog _log;
		public              void set_log(DbgLog s){
			_log = s;
			log("[LOGGING START] ");
		}
		private     void log(string str){
			if (_log == null){return;}
			_log.wLog("[KjDnsResove]" + str);
		}
		private     void eLog(string str, Exception ex){
			if (_log == null){return;}
			_log.wLog("[!][KjDnsResove]" + str);
			if (ex != null){
				_log.wLog(" Exception Inf:" + ex.ToString());
			}
		}

		public      KjDnsResolve(StringUtil su, bool skipLocalAddress){
			_src = su;
			_skipLocalAddress = skipLocalAddress;

			// The lock stops instances built on different threads from each creating the shared
			// cache.
			lock(Locker){
				if (DnsResoCashe == null){
					DnsResoCashe = new SSSutil();
				}
			}
		}

		public      bool resolve(int waitMsec, out SSSutil rslt){
			rslt = new SSSutil();
			if (_src == null){return false;}
			int i;

			int cSrc = _src.Length;
			if (cSrc < 1){
				return false;
			}

			// 解決対象の文字列数を調べる(複数可)
			multiResolve[] mr = new multiResolve[cSrc];
			System.Threading.Thread[] th = new System.Threading.Thread[cSrc];
			
			// 解決開始 -----------------------
			for (i=0; i<cSrc; i++){
				try{
					mr[i] = new multiResolve();
					mr[i].set_log(_log);
					mr[i].skipLocalAddress = _skipLocalAddress;
					mr[i].resolveThis = _src.getString(i);

					log("[resolve] Resolve \"" + mr[i].resolveThis + "\"");
					th[i] = new System.Threading.Thread(new System.Threading.ThreadStart(mr[i].resolve));
					if (th[i] != null){
						th[i].IsBackground = true;
						th[i].Start();
					}
				}catch{ }
			}

			// 解決結果が、規定時間以内に決まる事を待つ
			log("[resolve] Wait... waitMsec=" + waitMsec);
			int wt = 0;
			bool isAllDone = true;
			// Polls every 100 ms until all workers finish or waitMsec runs out. For 250 it checks
			// at 0, 100 and 200, so it waits about 300 ms. With 0 or less nothing is checked and
			// the run counts as done.
			for (wt = 0; wt < waitMsec; wt+=100){
				isAllDone = true;
				for (i=0; i<cSrc; i++){
					if (! mr[i].isDone){
						isAllDone = false;
						break;
					}
				}
				if (isAllDone){break;}
				System.Threading.Thread.Sleep(100);
			}

			if (! isAllDone){
				eLog("[resolve] DNS reslve TIMEOUT !", null);
			}else{
				log("[resolve] Wait DONE. (Normal End)");
			}

			// 解決作業ｽﾚｯﾄﾞを強制終了する
			for (i=0; i<cSrc; i++){
				try{
					if (! mr[i].isDone){
						// Threads still running after the wait are aborted before the results are
						// read.
						th[i].Abort();
					}
				}catch{ }
			}

			//-------------
			// 結果を返す
			//-------------
			for (i=0; i<cSrc; i++){
				string aD = "";
				if (mr[i].ipAddress != null){
					aD = mr[i].ipAddress.get_connectedValue(",", false);
				}
				// When no address was found, the source string itself stands as the address, so
				// every input gets an entry.
				if (KjString.isNOZLS(aD)){
					aD = mr[i].resolveThis;
				}
				rslt.put_nM(mr[i].resolveThis, aD, mr[i].hostName);
			}

			// Returns true even after a timeout; only a null or empty source list gives false.
			return true;
		}

		/// <summary>
		/// IPｱﾄﾞﾚｽが、ｸﾞﾛｰﾊﾞﾙ 又は ﾛｰｶﾙ、どちらのﾀｲﾌﾟか調べる
		/// </summary>
		/// <param name="ipAddr"></param>
		/// <returns></returns>
		public      static   bool isGlobalAddress(string ipAddr){
			return (getAddressType(ipAddr) == 0);
		}

		/// <summary>
		/// IPｱﾄﾞﾚｽが、ﾛｰｶﾙ、又は、ﾘｻﾞｰﾌﾞの場合は、true、それ以外は false
		/// </summary>
		/// <param name="ipAddr"></param>
		/// <returns></returns>
		public      static   bool isLocalUseAddress(string ipAddr){
			int aT = getAddressType(ipAddr);
			if (aT >= 1 && aT <= 5){
				return true;
			}
			if (aT == 127){return true;}
			return false;
		}

		//----------------------------------------------------
		// -1, Error  0:global  1,Local10 2,Local20 3,Local30
		//    4,ClassD(224.0.0.0-239.255.255.255)
		//    5,ClassE,Res(240.0.0.0-247.255.255.255)
		//    127,Loopback(127.0.0.1) 
		//----------------------------------------------------
		public      static   int getAddressType(string ipAddr){
			try{
				string [] sp1;
				// A string without exactly four parts, such as a host name, or with a non-numeric
				// part gives -1.
				sp1 = ipAddr.Split('.');
				if (sp1.Length != 4){return -1;}

				int i;
				int [] ip = new int[4];
				for (i=0; i<4; i++){
					ip[i] = Convert.ToInt32(sp1[i]);
					if (ip[i] < 0  ||  ip[i] > 255){return -1;}
				}

				if (ip[0] == 127){return 127;}
				if (ip[0] == 10){return 1;}
				if (ip[0] == 192 && ip[1] == 168){return 3;}
				if (ip[0] == 172  &&  (ip[1] >= 16 && ip[1] <= 31)){return 2;}

				if (ip[0] >= 224  &&  ip[0] <= 239){return 4;}		//ClassD
				if (ip[0] >= 240  &&  ip[0] <= 247){return 5;}		//ClassE,Res

				return 0;
			}catch{}
			return -1;
		}
	}
}
