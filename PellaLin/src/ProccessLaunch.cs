/*
 * Maps host names to an application key and an optional argument, loaded from a text file of
 * "host☯appkey☯optArg" lines into a Hashtable, with every table access made under its SyncRoot
 * lock. get_webAppKey takes a URL, keeps only the host part, and tries an exact key before
 * dot-prefixed suffix keys. registRelation edits the table and save_hostInfo writes it back,
 * keeping a ".bak" copy. ProccessLaunchManager builds this table alongside the extension and
 * app-key tables from their files.
 */
using System;
using System.Collections;
using System.Diagnostics; //Proccess
using TorveNix;

using System.Security.Permissions;
namespace PellaLin
{ //################################################################################
	public class HostAppRelations
	{
		/// <summary>
		/// Path used both for the first load and for save_hostInfo.
		/// </summary>
		private string _hostAppRelationFile=null;
		/// <summary>
		/// Dirty flag: true once the table may differ from the file; save_hostInfo skips writing
		/// while it is false.
		/// </summary>
		private bool _save = false;
		private TorveNix.DbgLog _log;
		private void log(string str)  { if(_log == null)return; _log.wLog("[HostAppRelations]" + str); }
		private void eLog(string str) { if(_log == null)return; _log.wLog("[!][HostAppRelations]"+ str); }
		/// <summary>
		/// Values are stored already packed as {appKey, optArg}, so lookups and saves must unpack
		/// them.
		/// </summary>
		private System.Collections.Hashtable _hostInfo=new System.Collections.Hashtable();
		// [0]HOST名 ⇒ [1]value "[0]AppKey☯[1]optArg"
		// ･www.example.com はそのままキーになる
		// ･"." に続けて記述された文字列はsuffixとして採用
		// 　∴「example.co.jp」を「.example.co.jp」キーで検索してヒット判定できる

	//#################################
	public HostAppRelations(TorveNix.DbgLog log, string fname)
	{ _hostAppRelationFile = fname; _log = log;
	  // The flag is cleared after the initial load because append_hostInfo sets it, so an
	  // unchanged table is not rewritten.
	  append_hostInfo(fname); _save = false; }
	//#################################
	public bool append_hostInfo(string fname)
	{
		string restr;
		string a = "[append_hostInfo][" + fname + "]";
	  try
	  {
		KjLog kfil = new KjLog(fname, false);
		StringUtil restrs = kfil.readFile_flags(KjLog.rMode.Text, 0);
		if(restrs == null)return false;
		// Each line yields one entry; lines with no host or no app key are skipped, and a later
		// line for the same host replaces the earlier one.
		while((restr = restrs.getTop(true)) != null)
		{ 
			//[.RemarkChr 行を無視]
			KjString srstr = new KjString(restr); srstr.Trim(null, KjString.SpChars);
			bool toBeProccessed = true;
			if(srstr.StartsWith("//") || srstr[0] == '#')toBeProccessed = false;
			if(toBeProccessed)
			{
				log(a + srstr.String);
				// [hostName]☯[AppKey]☯[optArg] [CrLf]
				string[] sar = KjString.yinyangUnpack(srstr.String);
				if(sar == null || sar.Length <  2)continue;
				KjString host = new KjString(sar[0]); host.Trim(null, KjString.SpChars);
				if(host.NOZLS)continue;
				KjString appkey = new KjString(sar[1]); appkey.Trim(null, KjString.SpChars);
				if(appkey.NOZLS)continue; //AppKeyの存在確認は簡易的に行う

				string optArg = null;
				if(sar.Length >=  3){KjString optA = new KjString(sar[2]); optA.Trim(null, KjString.SpChars); optArg = optA.String;}
				// A missing third field becomes "", so every stored value unpacks to at least two
				// parts.
				if(optArg == null)optArg = "";
				string optArg_srcKey = KjString.yinyangPack(new string[]{appkey.String, optArg});
				lock(_hostInfo.SyncRoot)
				{
					try{
						if(this._hostInfo.Contains( host.String ) ) this._hostInfo.Remove( host.String );
					}catch{}
					try{
						this._hostInfo.Add( host.String, optArg_srcKey );
					}catch{}
				}//lock
			}
		}//while
		// Reached only after the whole file is read; a loaded file may add entries to the table,
		// so it is marked for saving.
		_save = true;
		return true;
	  }
	  catch{}	return false;
	}
	//#################################
	public string get_webAppKey(string url_str, out string optArg)
	{
		string a = "[get_webAppKey]";
		optArg = null;
	  try
	  {//<try
		if(_log != null)log(a + " Enter, url_str=" + url_str);
		KjString hostN = new KjString(url_str);
		// Only the scheme and the path are removed, so a port such as "host:8080" stays in the key
		// that is looked up.
		if(hostN.Divide("://")) hostN.useLatter();
		if(hostN.Divide("/"))hostN.useFormer();
		hostN.Trim(null, KjString.SpCrLfChars);
		if(hostN.NOZLS) return null;
		// `www.example.com`の完全一致を優先して調べる
		string val=null;
		lock(_hostInfo.SyncRoot)
		{
			try{
				if(this._hostInfo.Contains( hostN.String ) ) val = _hostInfo[hostN.String] as string;
			}catch{}
		}//lock
		while(val != null)
		{
			string[] ar2 = KjString.yinyangUnpack(val);
			// A malformed stored value falls through to the suffix search instead of returning.
			if(ar2 == null || ar2.Length <  2)break; //  yinyangUnpack▼が　null,{};　を投げる
			optArg = ar2[1];
			if(this._log != null)log(a + " End, appKey=" + ar2[0]);
			return ar2[0];
		}

		// `.​`以降でマッチ処理
		while(hostN.useLatter('.'))
		{
			if(hostN.NOZLS)break;
			string lk = "." + hostN.String;
			if(this._log != null)log(a + " checking " + lk + " ...");
			val=null;
			lock(_hostInfo.SyncRoot)
			{
				try{
					if(this._hostInfo.Contains( lk ) ) val = _hostInfo[lk] as string;
				}catch{}
			}//lock
			while(val != null)
			{
				string[] ar2 = KjString.yinyangUnpack(val);
				if(ar2 == null || ar2.Length <  2)break;
				optArg = ar2[1];
				if(this._log != null)log(a + " End, appKey=" + ar2[0]);
				return ar2[0];
			}
		}
		
		if(this._log != null)log(a + " End, NotFound");
		return null;
	  }//try>
	  catch(Exception e){eLog(a + e.ToString());}
		return null;
	}
	//#################################
	public void getAllKeys(ref StringUtil dest)
	{ try{
		// Keys are appended to dest; the caller's object is used, not replaced.
		lock(_hostInfo.SyncRoot)
		{
			foreach(object hst in _hostInfo.Keys)
				{ dest.add( hst as string );}//foreach
		}//lock
	  }catch{} }
	//#################################
	public string[] create_selectFormData()
	{
		string[] buf = null;
	  try
	  {
		lock(_hostInfo.SyncRoot)
		{
			// Three slots per host, so two hosts give six elements: host, app key, display text.
			buf = new string[ _hostInfo.Count * 3 ]; // {Host,AppKey,"表示glue"}
			int ix=0;
			foreach(object host in _hostInfo.Keys)
			{
				buf[ix] = host as string;
				string[] vals = KjString.yinyangUnpack(_hostInfo[host] as string);
				buf[ix + 1] = vals[0];
				buf[ix + 2] = buf[ix] + " ⇒ " + buf[ix + 1];
				ix+=3;
			}//foreach
		}//lock
		return buf;
	  }catch{} return buf;
	}//#################################
	/// <summary>
	/// Strips the host the same way get_webAppKey does, so URLs and bare hosts land on the same
	/// key.
	/// </summary>
	public void registRelation(string host_or_url, string appkey, string optarg)
	{
	  try
	  {
		KjString hn = new KjString(host_or_url);
		if(hn.Divide("://")) hn.useLatter();
		if(hn.Divide("/"))hn.useFormer();
		lock(_hostInfo.SyncRoot)
		{
			try{
				if(this._hostInfo.Contains( hn.String ) )_hostInfo.Remove( hn.String );
			}catch{}
			// An empty or null app key leaves the host removed, which acts as unregistering it.
			if(KjString.isNOZLS(appkey) == false)
			{
				string val = KjString.yinyangPack(new string[]{appkey, optarg});
				this._hostInfo.Add( hn.String, val );
			}//nullなら↑未識別だし、切り捨てだよ
		}//lock
		// Set even when only a removal happened, so the deletion reaches the file.
		_save = true;
	  }
	  catch{}
	}
	//#################################
	public string save_hostInfo()
	{
	  try
	  {
		if(_save == false){return KjString.OK_PREFIX + "NotNecessary:";}
		// The old file is moved to ".bak" before the new one is opened, so a failed write still
		// leaves the backup.
		KjFile.Rename(_hostAppRelationFile, _hostAppRelationFile + ".bak", true);
		KjLog kfil = new KjLog(_hostAppRelationFile, true);
		if(kfil.writeText_openAfresh(null, true) == false)
			{return  KjString.NG_PREFIX + "CannotOpen:";}
		lock(_hostInfo.SyncRoot)
		{
			foreach(object o in _hostInfo.Keys)
			{
				string val = _hostInfo[o] as string;
				// Written as key☯packed value, the same line shape that append_hostInfo reads.
				kfil.writeText_one((o as string) + "☯" + val);
			}//foreach
		}//lock
		kfil.Close();
		return KjString.OK_PREFIX + "Saved:" + kfil.FileName;
	  }catch(Exception e){return  KjString.NG_PREFIX + e.ToString();}
	}

}//class HostAppRelations
//================================================================================
public class ProccessLaunchManager
{
	private TorveNix.DbgLog _log;
	public ExtRelations      ExtRel;
	public AppKeyPathRelations AppInf;
	public HostAppRelations    HstRel;
	private void log(string str)  { if(_log == null)return; _log.wLog("[ProccessLaunchManager]" +str); }
	private void eLog(string str) { if(_log == null)return; _log.wLog("[!][ProccessLaunchManager]"+str); }
	//#################################
	public ProccessLaunchManager(DbgLog log,
		 string  extRelationFname
		,string          prelFname
		,string        appkeyFname
		,string uaidAppkey_relationfile,string uaid_patternfile
		,string   hostAppkeyFname
		)
	{
		_log = log;
		// Each table loads its own files in its constructor, so a missing file shows up only in
		// the log.
		ExtRel = new ExtRelations(log, extRelationFname, prelFname);
		AppInf = new AppKeyPathRelations(log, appkeyFname, uaidAppkey_relationfile, uaid_patternfile);
		HstRel = new HostAppRelations(log, hostAppkeyFname);
	}

}//ProccessLaunchManager========================================================
}//namespace PellaLin
