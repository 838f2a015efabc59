/*
 * Decides whether a request should trigger a notification, using per-host rules held as a
 * TripleObj per host in _host. Each rule holds a path prefix, a target, an interval in
 * milliseconds and the ticks of its last notification. set and remove maintain the rules.
 * getCallbackInfo picks the longest prefix matching the request and returns its target only when
 * the interval since the last notification has passed. It then stamps the current time into that
 * entry, so repeats within the interval return null.
 */
using System;
using System.Collections;
using KjTcpIp;
using TorveNix;

namespace AntiAdNs {

	public class UrlNotify
	{
		private DbgLog _log;
		private Hashtable _host = new Hashtable(16, 1.0F);
		//TripleObjの0番目のフィールド：path


		public UrlNotify(DbgLog log)
		{
			_log = log;
		}


		private void log(string mess)
		{
			if(_log == null) return;
			_log.wLog("[UrlNotify]" + mess);
		}

		private void eLog(string str)
		{
			if(_log == null) return;
			_log.wLog("[!][UrlNotify]" + str);
		}



		//----[ メソッド群 ]-------------

		private static readonly string LogId_getCallbackInfo = "[getCallbackInfo]";
		public string getCallbackInfo(string host, string urlParts)
		{
			object info;

			try
			{
				info = null;
				lock(_host.SyncRoot) {	
					try {
						info = _host[host];
					} catch {}
				}
				if (info == null){
					// Without an exact entry, parent domains are tried from longest to shortest
					// with a leading dot. For example, 'a.b.example.com' checks '.b.example.com'
					// and then '.example.com'. A host with fewer than three labels returns null.
					string[] strs = host.Split('.');
					if (strs.Length < 3) //最小strs.Length==3
						return null;
					for (int i = strs.Length - 2; i >= 1; i--) {
						//strsの(strs.Length-1-i)番目以降をひとつのsへ繋げます
						string s = null;
						for (int j = strs.Length - 1 - i; j < strs.Length; j++) {
							s += '.' + strs[j];
						}
						if (AntiAd.DebugNow) {
							log(LogId_getCallbackInfo + " checking " + s);
						}
						lock(_host.SyncRoot) {
							try {
								info = _host[s];
							} catch {}
						}
						if (info != null) {
							break;
						}
					}
					if (info == null) {
						return null;
					}
				}

				TripleObj to = info as TripleObj;
				// A host found exactly but with an empty table returns null without trying parent
				// domains.
				if (to.Length<1) {
					return null;
				}

				if (AntiAd.DebugNow) {
					log(LogId_getCallbackInfo + " table found for " + host);
				}

				// Matching uses the text from the first '/', so 'host/ads/x' gives '/ads/x'. Text
				// with no '/' returns null.
				int urlPartsOffset = urlParts.IndexOf('/');
				if (urlPartsOffset<0) {
					return null;
				}
				urlParts = urlParts.Substring(urlPartsOffset);
				if (AntiAd.DebugNow) {
					log(LogId_getCallbackInfo + " urlParts=" + urlParts);
				}

				//for selected entry
				string selectedPath = null;
				string selectedTarget = null;
				int selectedWait = -1;
				long selectedNotifiedTicks = -1;

				//Find longest matched path
				int selectedIndex = to.NullIndex;
				int selectedLen = -1;
				// lock(to) spans the scan, the interval check and replace_wM, so two callers of
				// this method on one table cannot both pass the check with the same old timestamp.
				lock(to) {
				to.mLock();
				try {
					TripleObj node = to,prev=null;
					int sindx = -1;
					object[] objs;
					while(node!=null){
						objs = null;
						int ndx = node.fetchNext(ref sindx, ref objs, ref prev);
						if (ndx == node.NullIndex)
							break;
						string path = objs[0] as string;
						while(KjString.notNOZLS(path)) {
							if (!urlParts.StartsWith(path, StringComparison.OrdinalIgnoreCase)) {
								break;
							}
							// Only a strictly longer prefix replaces the pick. ndx is kept so
							// replace_wM can rewrite that same entry.
							if (path.Length <= selectedLen) {
								break;
							}
							//--(path,target)が選択された
							selectedPath = path;
							selectedTarget = objs[1] as string;
							if (selectedTarget == null) {
								selectedTarget = "";
							}
							selectedWait = (int)objs[2];
							selectedNotifiedTicks = (long)objs[3];
							selectedIndex = ndx;
							selectedLen = path.Length;
							break;
						}
						node = prev;
					}
				} catch {}
				to.mUnlock();

				if (selectedLen == -1) {
					if (AntiAd.DebugNow) {
						log(LogId_getCallbackInfo + " End (一致するprefix無し)");
					}
					return null;
				}

				//--メモリ判定(通知可能な時間でなければ、通知する必要が無い)
				if (selectedNotifiedTicks + KjTime.convMsecToTicks(selectedWait) > KjTime.Now) {
					if (AntiAd.DebugNow) {
						log(LogId_getCallbackInfo + " End (通知済)");
					}
					return null;
				}

				//--メモリ判定済みになるようにセット
				object[] datas = new object[4];
				datas[0] = selectedPath;
				datas[1] = selectedTarget;
				datas[2] = selectedWait;
				datas[3] = KjTime.Now;
				to.replace_wM(selectedIndex, datas);
				}

				if (AntiAd.DebugNow) {
					log(LogId_getCallbackInfo + " End (要通知、targetInfo=" + selectedTarget);
				}
				return selectedTarget;
			}
			catch (Exception exc)
			{
				eLog(LogId_getCallbackInfo + exc.ToString());
			}
			return null;
		}


		/**
		 *	設定メソッド
		 */
		private static readonly string LogId_set = "[set]";
		/// <summary>
		/// Deletes entries whose path equals prefix, and entries whose path satisfies
		/// KjString.isNOZLS. A new entry with timestamp 0 is added only when interval is zero or
		/// more, so a negative interval only deletes.
		/// </summary>
		public bool set(string host, string prefix, string targetInfo, int interval)
		{
			TripleObj info;

			try
			{
				if (AntiAd.DebugNow) {
					log(LogId_set + " Enter, host=" + host
					    + ", prefix=" + prefix
					    + ", targetInfo=" + targetInfo
					    + ", interval=" + interval);
				}

				// create tripleobj
				info = null;
				Object key = host;
				lock(_host.SyncRoot) {
					try {
						info = (TripleObj)_host[key];
					} catch {}
				}
				if (info != null){
					info = info as TripleObj;
				} else {
					info = new TripleObj(0, 4, null);
					lock(_host.SyncRoot) {
						try {
							_host[key] = info;
						} catch {}
					}
				}

				// modify info
				if (KjString.isNOZLS(prefix))
					prefix = "/";
				if (targetInfo == null)
					targetInfo = "";
				info.mLock();
				try {
					TripleObj node = info,prev=null;
					int selectedIndex = -1;
					object[] objs;
					while(node!=null){
						objs = null;
						if (node.fetchNext(ref selectedIndex, ref objs, ref prev)
						    == node.NullIndex)
							break;
						string path = objs[0] as string;
						if (KjString.isNOZLS(path))
							prev.deleteLocally(selectedIndex, false);
						else if (path.Equals(prefix, StringComparison.Ordinal))
							prev.deleteLocally(selectedIndex, false);
						node = prev;
					}
					if (interval >= 0) {
						object[] temp = new object[4];
						temp[0] = prefix;
						temp[1] = targetInfo;
						temp[2] = interval;
						temp[3] = 0L;
						info.put_nM(temp);
					}
				}catch{}
				info.mUnlock();
				return true;
			}
			catch (Exception exc)
			{
				eLog(LogId_set + exc.ToString());
			}
			return false;
		}
		/// <summary>
		/// The negative interval makes set delete the prefix without adding one. The host key stays
		/// in _host even when its table becomes empty.
		/// </summary>
		public bool remove(string host, string prefix)
		{
			return set(host, prefix, null, -1);
		}





	}
}
