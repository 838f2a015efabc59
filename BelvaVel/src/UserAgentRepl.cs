/*
 * Keeps a table from lower-cased host names to User-Agent strings and persists it with
 * BinaryFormatter in Hosts_userAgentRepl.bin under the control folder. The constructor loads the
 * file, and Add and Remove edit the table under one lock and mark it for saving. getValue looks up
 * a host by exact name, then by dot-prefixed parent-domain entries. Close calls saveTable, which
 * writes only when the file is missing or the table changed, moving the old file to a .bak name
 * first, and then drops the table. DumpAsText writes the same pairs to a text file.
 */
using System;
using System.Globalization;
using System.Collections;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using TorveNix;

namespace BelvaVel
{
	/// <summary>
	/// UserAgentReplで利用する
	/// 	ドメインに対し与えるべきUser-Agentをハラッシュテーブルで管理する
	/// </summary>
	public class UserAgentRepl
	{
		/// <summary>
		///	変換リストファイル名
		/// </summary>
		private const string hostList_userAgentRepl="Hosts_userAgentRepl.bin";
		/// <summary>
		/// 変換リストファイルのある場所
		/// </summary>
		private readonly string _ctrlDir;
		/// <summary>
		/// Log lines are dropped silently while the owning ElvaTo has no Log object.
		/// </summary>
		private void log(string mess)
		{
			if(_main.Log==null)return;
			_main.Log.wLog("[UserAgentRepl]"+mess);
		}
		private void eLog(string str)
		{
			if(_main.Log==null)return;
			_main.Log.wLog("[!][UserAgentRepl]"+str);
		}
		private readonly ElvaTo _main;

		/// <summary>
		/// 変換ドメインのリスト(ハラッシュテーブルで実装)
		/// </summary>
		Hashtable _hosts=null;
		/// <summary>
		/// Every read and write of _hosts goes through this lock; the save flag is set outside it.
		/// </summary>
		object _hosts_Locker=new object();
		/// <summary>
		/// 閉じるときに保存が必要かのフラグ
		/// </summary>
		bool _hosts_saveAtClose=false;
		/// <summary>
		/// 変換リストの読み込みで許可する型だけを解決する
		/// </summary>
		private sealed class HostsBinder:SerializationBinder
		{
			/// <summary>
			/// Only Hashtable and the comparer interfaces it refers to are resolved. Any other type
			/// name throws, which loadTable catches and turns into a null result.
			/// </summary>
			public override Type BindToType(string assemblyName,string typeName)
			{
				if(typeName=="System.Collections.Hashtable")return typeof(Hashtable);
				if(typeName=="System.Collections.IComparer")return typeof(IComparer);
				if(typeName=="System.Collections.IHashCodeProvider")return typeof(IHashCodeProvider);
				if(typeName=="System.Collections.IEqualityComparer")return typeof(IEqualityComparer);
				throw new SerializationException("Unexpected type: "+typeName);
			}
		}
		/// <summary>
		/// コンストラクタ初期化
		/// </summary>
		/// <param name="elvato">本幹forのオブジェクト</param>
		/// <param name="ctrlDir">変換リストの読み込み先フォルダ</param>
		public UserAgentRepl(ElvaTo elvato,string ctrlDir)
		{
			_main=elvato;
			_ctrlDir=ctrlDir;
			//テーブルの読み込み
			Hashtable conver=loadTable();
			// A missing or unreadable file leaves _hosts null. getValue then returns null, and the
			// first Add creates an empty table.
			lock(_hosts_Locker){_hosts=conver;_hosts_saveAtClose=false;}
		}
		/// <summary>
		/// 終了処理
		/// </summary>
		public void Close()
		{
			try
			{
				saveTable();
				// After Close, getValue returns null and Add starts a new table.
				lock(_hosts_Locker){_hosts=null;}
			}
			catch{}
		}
		/// <summary>
		/// 変換リスト(_hosts)をバイナリー形式で_ctrlDirに保存する
		/// </summary>
		public void saveTable()
		{
			string dbstg="[saveTable]";
			try
			{
				log(dbstg+KjString.str_Enter);
				lock(_hosts_Locker){if(_hosts==null){return;}}
				//ファイルのフルパス
				string fname=_ctrlDir+"\\"+hostList_userAgentRepl;
				//バックアップの必要チェック
				if(KjFile.Exists(fname,true)==true)
				{
					// An unchanged table is not rewritten when the file exists. When the file is
					// absent, the table is written even without changes.
					if(_hosts_saveAtClose==false)return;//バックアップファイルを作らない
					KjFile.Rename(fname,fname+".bak",true);
					KjFile.Delete(fname);
				}
				//保存
				FileStream fs=null;
				BinaryFormatter formatter=null;
				lock(_hosts_Locker)
				{
					log(dbstg+" Save "+_hosts.Count+" items to "+fname);
					try
					{
						formatter=new BinaryFormatter();
						fs=new FileStream(fname,System.IO.FileMode.Create);
						formatter.Serialize(fs,_hosts);
						// The flag is cleared only after Serialize succeeds, so a failed write
						// leaves it set for the next call.
						_hosts_saveAtClose=false;
					}
					catch(Exception ex)
					{
						try{fs.Close();}catch{}
						eLog(dbstg+ex.ToString());
						return;
					}
				}//lock
				try{fs.Close();}catch{}
					log(dbstg+KjString.str_End);
			}
			catch{}
		}
		/// <summary>
		/// ハラッシュテーブルのバイナリーファイルから、
		/// 変換リスト(_hosts)を読み込む
		/// </summary>
		/// <returns>read=成功,null=失敗</returns>
		public Hashtable loadTable()
		{
			string dbstg="[loadTable]";
			try
			{
				log(dbstg+KjString.str_Enter);
				//ファイルのフルパス
				string fname=_ctrlDir+"\\"+hostList_userAgentRepl;
				//ファイルがあるかチェック
				if(KjFile.Exists(fname,true)==false)return null;
				log(dbstg+" Load "+fname+" ...");
				//ファイルから読み込む
				BinaryFormatter formatter=null;
				FileStream fs=null;
				Hashtable ht=null;
				try
				{
					formatter=new BinaryFormatter();
					formatter.Binder=new HostsBinder();
					fs=new FileStream(fname,FileMode.Open);
					ht=(Hashtable)formatter.Deserialize(fs);
				}
				catch(Exception ex)
				{
					try{fs.Close();}catch{}
					eLog(dbstg+ex.ToString());
					return null;
				}
				try{fs.Close();}catch{}
				log(dbstg+KjString.str_End);
				return ht;
			}
			catch(Exception ex){eLog(dbstg+ex.ToString());}
			return null;
		}
		/// <summary>
		/// ハラッシュテーブル内から、指定したキーに一致する値を探し出す
		/// </summary>
		/// <param name="hostname">キー</param>
		/// <returns>User-Agent文字列</returns>
		public string getValue(string hostname)
		{
			try
			{
				lock(_hosts_Locker)
				{
					// With a null table this throws, and the catch returns null.
					if(_hosts.Count<1)return null;
				}
				if(string.IsNullOrEmpty(hostname))return null;
				//全て小文字で統一
				string key=hostname.ToLower(CultureInfo.InvariantCulture);
				//次は、back.jpなら"back.jp"で探す
				//それが見つからないなら".back.jp"で探す
				//それが見つからないなら".jp"で探す
				lock(_hosts_Locker){if(_hosts.Contains(key))return _hosts[key] as string;}
				lock(_hosts_Locker){if(_hosts.Contains("."+key))return _hosts["."+key] as string;}
				KjString ks=new KjString(key);
				// Parent-domain entries are stored with a leading dot. A key "back.jp" matches
				// only that exact host, while ".back.jp" matches that host and any host under it.
				while(ks.Divide(".")==true)
				{
					ks.useLatter();
					lock(_hosts_Locker){if(_hosts.Contains("."+ks.String))return _hosts["."+ks.String] as string;}
				}
				return null;
			}
			catch{}
			return null;
		}
		/// <summary>
		/// ハッシュテーブルに、変換ドメインとUser-Agentの組を追加する
		/// </summary>
		/// <param name="hostname">キー(変換ドメイン)</param>
		/// <param name="userAgent">値(User-Agent)</param>
		/// <returns>true=成功,false=失敗</returns>
		public bool Add(string hostname,string userAgent)
		{
			try
			{
				lock(_hosts_Locker)
				{
					// A replaced key keeps only the new User-Agent. A null hostname throws; the
					// error is logged and the method returns false.
					if(_hosts==null)_hosts=new Hashtable();
					//CookieドメインもHostヘッダも、アルファベット小文字で統一する
					string key=hostname.ToLower(CultureInfo.InvariantCulture);
					//もうすでに、同じキーのデータがあれば、それを削除してから登録する
					if(_hosts.Contains(key))_hosts.Remove(key);
					//登録する
					_hosts.Add(key,userAgent);
				}
				//終了時にファイル保存するように促すフラグを建てる
				_hosts_saveAtClose=true;
				return true;
			}
			catch(Exception ex){eLog("[Add]"+ex.ToString());}
			return false;
		}
		/// <summary>
		/// ハラッシュテーブルから、キーがマッチするデータ群を削除する
		/// </summary>
		/// <param name="hostname">キー(変換ドメイン)</param>
		public void Remove(string hostname)
		{
			try
			{
				lock(_hosts_Locker)
				{
					if(_hosts==null)return;
					string key=hostname.ToLower(CultureInfo.InvariantCulture);
					try{_hosts.Remove(key);}catch{}
				}
				// The save flag is set even when no entry matched the key.
				_hosts_saveAtClose=true;
			}
			catch{}
		}
		/// <summary>
		/// 変換リスト(_hosts)の内容を、binファイルではなくlogファイルに保存する
		/// </summary>
		/// <param name="destDir">保存先フォルダ</param>
		/// <returns>保存ファイル名</returns>
		public string DumpAsText(string destDir)
		{
			try
			{
				KjLog log=new KjLog(destDir,"hostList_userAgentRepl",0,"txt");
				log.writeText_openAfresh("UTF-8",true);
				lock(_hosts_Locker)
				{
					// A null or empty table still produces a file with no entries, and that file's
					// name is returned. Any failure returns "NG:" followed by the exception text.
					if(_hosts==null || _hosts.Count<1)
					{
						log.Close();
						return log.FileName;
					}
					foreach (Object key in _hosts.Keys)
					{
						try
						{
							// Non-string keys are skipped. Each line holds the host, the ♐
							// separator, then the User-Agent.
							string dom=key as string;
							if(dom==null)continue;
							string jstr=_hosts[key] as string;
							log.writeText_one(dom+"♐"+jstr);
						}
						catch{}
					}//foreach(cols)
				}
				log.Close();
				return log.FileName;
			}
			catch(Exception ex){return "NG:"+ex.ToString();}
		}
	}
}
