/*
 * Resolves one host name or IP string on a worker thread started by KjDnsResolve. It looks first
 * in the shared static cache, then does a DNS lookup and writes that result back to the cache. The
 * caller sets resolveThis and skipLocalAddress before starting the thread, polls isDone, and then
 * reads hostName and ipAddress.
 */
using System;
using System.Net;
using TorveNix;

namespace KjTcpIp
{
	/// <summary>
	/// DnsResolve から呼び出されて、１つのﾎｽﾄ名を解決する事་
	/// KjDnsResolve.cs と同期をとる事་
	/// </summary>
	public class multiResolve
	{
		protected   DbgLog _log;
		protected   string _src_str;		// 解決したいﾎｽﾄ名 or IPｱﾄﾞﾚｽ(文字列)
		protected   string _hostName = "";	// 解決のﾎｽﾄ名
		protected   StringUtil _ipAddress;	// 解決したIPｱﾄﾞﾚｽ
		protected   bool   _skipLocalAddress;

		protected   bool _done;

		public           void set_log(DbgLog s){
			_log = s;
			log("[LOGGING START] ");
		}
		private       void log(string str){
			if (_log == null){return;}
			_log.wLog("[multiResolve]" + str);
		}
		private       void eLog(string str, Exception ex){
			if (_log == null){return;}
			_log.wLog("[!][multiResolve]" + str);
			if (ex != null){
				_log.wLog(" Exception Inf:" + ex.ToString());
			}
		}

		public          void resolve()
		{
			string sLoc = "[resolve][" + _src_str + "]";
			string wk;
			int i;

			log(sLoc + KjString.str_Enter);

			IPHostEntry iHE = null;
			IPAddress[]  iAdr = null;

			_ipAddress = new StringUtil(null, 0);
		
			// ﾛｰｶﾙｱﾄﾞﾚｽに対して、名前解決DNS要求をかけないﾊﾟﾀｰﾝのとき
			if (_skipLocalAddress && (!  KjDnsResolve.isGlobalAddress(_src_str))){
				_hostName = "(LocalAddress)";
				_ipAddress.put(_src_str);
				_done = true;
				return;
			}

			//---------------
			// ｽﾄﾚｰｼﾞ検索
			//---------------
			try{
				string[] res = null;
				// Cache rows hold the source, the host name and the addresses joined with ",,,",
				// as written below; a hit rebuilds the address list from them.
				int idx = KjDnsResolve.DnsResoCashe.get_byV0_wM(_src_str, ref res);
				if (idx >= 0  &&  res != null){
					log(sLoc + " Resolved by Cashe. tIdx=" + idx);
					_hostName = res[1];
					StringUtil us = new StringUtil(null, 0);
					us.split_byString(res[2], ",,,", false, null);
					while(true){
						wk = us.getTop(true);
						if (wk == null){break;}
						_ipAddress.put(wk);
					}
					_done = true;
					log(sLoc + TorveNix.KjString.str_End);
					return;
				}
			}catch{ }

			// =============
			// DNSを検索
			// =============
			try{
				iHE = Dns.GetHostEntry(_src_str);
				_hostName = iHE.HostName;
				// A host name with no dot, or with a dot as its first character, gets a warning
				// suffix.
				if (KjString.notNOZLS(_hostName) &&  _hostName.IndexOf('.') < 1){
					_hostName += " ...May Be Forged! (偽装?)";
				}
				log(sLoc + " Got _hostName=" + _hostName);

				iAdr = iHE.AddressList;
				if (iAdr != null){
					for (i=0; i<iAdr.Length; i++){
						_ipAddress.put(iAdr[i].ToString());
					}
				}
				// Only reached when the lookup succeeds; on a failure nothing is cached and the
				// address list stays empty.
				KjDnsResolve.DnsResoCashe.put_wM(_src_str, _hostName, _ipAddress.get_connectedValue(",,,"));
			}catch{}

			_done = true;
			log(sLoc + TorveNix.KjString.str_End);
		}

		public          string resolveThis
		{
			get { return _src_str; }
			set { _src_str = value; }
		}
		public          bool skipLocalAddress
		{
			get { return _skipLocalAddress; }
			set { _skipLocalAddress = value; }
		}
		public          bool isDone
		{
			get { return _done; }
		}
		public          StringUtil ipAddress
		{
			get { return _ipAddress; }
		}
		public          string hostName
		{
			get { return _hostName; }
		}
	}
}
