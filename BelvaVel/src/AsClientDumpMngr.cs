/*
 * Holds a registry of hosts whose traffic should be dumped to files, together with the ctype
 * values to dump for each host. AsClientDumpInfo carries one instruction: a list of ctypes plus a
 * destination directory and two free-form fields. AsClientDumpMngr keeps these instructions in two
 * static Hashtables that share one lock. One table holds exact and dot-prefixed keys, and the
 * other holds prefix keys registered with a leading '^'. isTarget resolves a host to its
 * instruction and then filters it by ctype, while remove deletes single ctypes or whole entries.
 */
using System;

namespace BelvaVel
{
	/// <summary>
	/// デバグ目されているTCPのダンプ指示書き
	/// </summary>
	public class AsClientDumpInfo
	{
		/// <summary>
		/// The array is kept as given, so delete_cType nulls its slots in place.
		/// </summary>
		string [] _tgCtypes;
		string _hostKey;
		string _destDir;

		public string DestDir{get{return _destDir;}}

		public string CallbackMacro;
		public string SubInfo;

		public AsClientDumpInfo(string hostkey,string [] ctypes,string destDir)
		{
			_hostKey = hostkey;
			_tgCtypes = ctypes;
			_destDir = destDir;
			return;
		}
		/// <summary>
		/// The match ignores case and skips null slots, and a null list matches nothing.
		/// </summary>
		public bool isTargetCtype(string ctype)
		{
			try{
				if(_tgCtypes == null){return false;}
				int i;
				for(i=0;i<_tgCtypes.Length;i++){
					if(_tgCtypes[i] != null){
						if(_tgCtypes[i].Equals(ctype, StringComparison.OrdinalIgnoreCase)){return true;}
					}
				}
			}catch{}
			return false;
		}
		/// <summary>
		/// Nulls every case-insensitive match and returns how many non-null entries remain. For
		/// example, {"a","B"} with "b" becomes {"a",null} and returns 1, and a return of 0 tells
		/// remove the entry is empty.
		/// </summary>
		public int delete_cType(string ctype)
		{
			try{
				if(_tgCtypes == null){return 0;}
				int i;
				int cnt = 0;
				for(i=0;i<_tgCtypes.Length;i++){
					if(_tgCtypes[i] != null){
						if(_tgCtypes[i].Equals(ctype, StringComparison.OrdinalIgnoreCase)){
							_tgCtypes[i] = null;
						}
						else{
							++cnt;
						}
					}
				}
				return cnt;
			}catch{}
			return 0;
		}

	}


	/// <summary>データ監視目的のストリーミングファイル出力機能</summary>
	public class AsClientDumpMngr
	{
		/// <summary>
		/// The one lock guarding both static tables, which can also be set back to null.
		/// </summary>
		static readonly object _target_Locker = new object();
		static System.Collections.Hashtable _target = null;
		static System.Collections.Hashtable _targetSw = null;
		/// <summary>
		/// 監視対象情報を保存する。
		/// </summary>
		/// <param name="tgHostKey">対象ホスト名。先頭に。が付加してある場合は監視対象の全ての子ホストを網羅する。先頭に^が付している場合は前方一致ハッシュに当該テキストを使う。</param>
		/// <param name="tgInf">監視対象指示書き</param>
		/// <returns></returns>
		public static string addTarget(string tgHostKey,AsClientDumpInfo tgInf)
		{
			string retStr;
			try{
				if(tgHostKey[0] == '^'){
					tgHostKey = tgHostKey.Substring(1);
					// A lone "^" is rejected rather than registered as an empty prefix, which
					// would match every host.
					if(tgHostKey.Length < 1){retStr = TorveNix.KjString.NG_PREFIX+" empty";return retStr;}
					System.Threading.Monitor.Enter(_target_Locker);
					try{
						if(_targetSw == null){_targetSw = new System.Collections.Hashtable();}
						if(_targetSw.Contains(tgHostKey)){_targetSw.Remove(tgHostKey);}
						_targetSw.Add(tgHostKey,tgInf);
					}finally{System.Threading.Monitor.Exit(_target_Locker);}
					retStr = TorveNix.KjString.OK_PREFIX;
					return retStr;
				}
				System.Threading.Monitor.Enter(_target_Locker);
				try{
					if(_target == null){_target = new System.Collections.Hashtable();}
					if(_target.Contains(tgHostKey)){_target.Remove(tgHostKey);}
					_target.Add(tgHostKey,tgInf);
				}finally{System.Threading.Monitor.Exit(_target_Locker);}
				retStr = TorveNix.KjString.OK_PREFIX;
			}catch(Exception ee){retStr = TorveNix.KjString.NG_PREFIX+ee.ToString();}
			return retStr;
		}

		/// <summary>
		/// Returns 1 for an exact key, 2 for a dot-prefixed key built from the host by
		/// KjString.useLatter('.'), 3 for a prefix key and 0 for no match, and puts the matched key
		/// in hostkey. Exact and dot lookups use the Hashtable's default comparer, while prefix
		/// matching ignores case.
		/// </summary>
		static int isTargetHost(string tgHost,ref string hostkey)
		{

			try{
				System.Threading.Monitor.Enter(_target_Locker);
				try{
					int i;
					if(_target != null){ // 完全一致
						if(_target.Contains(tgHost)){
							hostkey = tgHost;
							return 1;
						}
						TorveNix.KjString kjstr = new TorveNix.KjString(tgHost);
						// At most 256 shorter forms are tried, and the loop stops as soon as
						// useLatter returns false.
						for(i=0;i<256;i++){
							if(!kjstr.useLatter('.')){break;}
							string htkey = "."+kjstr.String;
							if(_target.Contains(htkey)){
								hostkey = htkey;
								return 2;
							}
						}
					}
					if(_targetSw != null){ // 前方一致
						// Hashtable keys have no defined order, so when several prefixes match,
						// which one wins is not fixed.
						foreach(object o in _targetSw.Keys){
							string str = o as string;
							if(str != null){
								if(tgHost.StartsWith(str,StringComparison.OrdinalIgnoreCase)){
									hostkey = str;
									return 3;
								}
							}
						}
					}
				}finally{System.Threading.Monitor.Exit(_target_Locker);}
			}catch{}
			return 0;

		}

		public static AsClientDumpInfo isTarget(string tgHost,string cType)
		{

			try{

				string hostKey = null;
				// The lock is released between matching and fetching. If the entry or its table is
				// removed in between, the lookup yields null or throws, and both cases end in
				// null.
				int retV = isTargetHost(tgHost,ref hostKey);
				if(retV == 0){return null;}
				AsClientDumpInfo dinfo;
				System.Threading.Monitor.Enter(_target_Locker);
				try{
					// The result code selects the table, because 3 means the key came from the
					// prefix table.
					if(retV == 3){
						dinfo = _targetSw[hostKey] as AsClientDumpInfo;
					}
					else{
						dinfo = _target[hostKey] as AsClientDumpInfo;
					}
				}finally{System.Threading.Monitor.Exit(_target_Locker);}
				if(dinfo == null){return null;}
				if(!dinfo.isTargetCtype(cType)){return null;}
				return dinfo;
			}catch{}
			return null;
		}
		/// <summary>
		/// Uses the same '^' convention as addTarget. A ctype of exactly "ALL", matched
		/// case-sensitively, drops the whole entry. Any other ctype is deleted from the list, and
		/// the entry goes once no ctypes remain.
		/// </summary>
		public static void remove(string tgHostKey,string ctype)
		{
			try{
				AsClientDumpInfo dinfo;
				if(tgHostKey[0] == '^'){
					tgHostKey = tgHostKey.Substring(1);
					if(tgHostKey.Length < 1){return;}
					System.Threading.Monitor.Enter(_target_Locker);
					try{
						if(_targetSw == null){return;}
						if(!_targetSw.Contains(tgHostKey)){return;}
						if(ctype.Equals("ALL",StringComparison.Ordinal)){
							_targetSw.Remove(tgHostKey);
							// An emptied table is reset to null, and addTarget creates it again on
							// the next registration.
							if(_targetSw.Count < 1){_targetSw = null;}
							return;
						}
						dinfo = _targetSw[tgHostKey] as AsClientDumpInfo;
						int n = dinfo.delete_cType(ctype);
						if(n < 1){
							_targetSw.Remove(tgHostKey);
							if(_targetSw.Count < 1){_targetSw = null;}
						}
					}finally{System.Threading.Monitor.Exit(_target_Locker);}
					return;
				}
				// Returns inside the try still pass through finally, so the lock is always
				// released.
				System.Threading.Monitor.Enter(_target_Locker);
				try{
					if(_target == null){return;}
					if(!_target.Contains(tgHostKey)){return;}
					if(ctype.Equals("ALL",StringComparison.Ordinal)){
						_target.Remove(tgHostKey);
						if(_target.Count < 1){_target = null;}
						return;
					}
					dinfo = _target[tgHostKey] as AsClientDumpInfo;
					int n = dinfo.delete_cType(ctype);
					if(n < 1){
						_target.Remove(tgHostKey);
						if(_target.Count < 1){_target = null;}
					}
					return;
				}finally{System.Threading.Monitor.Exit(_target_Locker);}
			}catch{}

		}
	}
}
