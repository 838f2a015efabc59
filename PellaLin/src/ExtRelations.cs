/*
 * Keeps a table that maps a file extension, content type or URL protocol to an application path
 * and an optional argument template. The table is read from a definition file of quoted fields and
 * written back, after a backup, only when it has changed. exec turns a file name or URL into its
 * key, looks up the application, builds the argument string and hands it to execApp. execApp waits
 * for a per-executable number of milliseconds read from a second file, unless that process is
 * already running. _appList is touched only between mLock and mUnlock, and _PREL only under its
 * SyncRoot.
 */
using System;

using System.Runtime.InteropServices;	//DllImportAttribute

using TorveNix;

namespace PellaLin
{
/// <summary>
	/// アプリケーション操作 ver 2.0.6 2014.09.21
	/// </summary>
public class ExtRelations
{
	private DbgLog _log;
	private TripleStr _appList;
	/// <summary>
	/// Number of entries whose key is one of _webExtentions; changeApplicationInfo registers all
	/// web keys at once while this is below 1.
	/// </summary>
	private int _webRelationCount;
	/// <summary>
	/// Set by _changeApplicationInfo; save_appList writes nothing unless it is true.
	/// </summary>
	private bool _changed;
	private string _definitionFile;
	  /// <summary>
	  /// Win32 shell call; a return value above 32 means success and lpResult holds the executable
	  /// path.
	  /// </summary>
	  [DllImport("shell32.dll")]
	  public static extern int FindExecutable (string lpFile,
                                               string lpDirectory,
                                               System.Text.StringBuilder lpResult);
	private void log (string str)
	{
		if(_log == null) return;
		_log.wLog("[ExtRelations]" + str);
	}
	private void eLog (string str)
	{
		if(_log == null) return;
		_log.wLog("[!][ExtRelations]" + str);
	}
	/// <summary>
	/// _definitionFile must be set before load_appList runs, because the loader reads that path.
	/// </summary>
	public ExtRelations(DbgLog log, string definiFile, string prel_fname)
	{
		_log = log;
		_definitionFile = definiFile;
		int c = load_appList();
		this.log("Load " + c + " extension relations");
		load_preRunExes(prel_fname);
	}

	//
	// 定義ファイルの読み込み
	//
	private static string[] _webExtentions = {"htm", "html", "shtml", "text/html", "http://", "https://"};
	  // <summary>
	  // 外部アプリ情報を読み込む
	  // </summary>
	public int load_appList()
	{
		_appList = new TripleStr(0);
		KjLog dlog = new KjLog(_definitionFile, false);
		StringUtil sutil = dlog.readFile_flags(KjLog.rMode.Auto_all, 0);
		if(sutil == null) return 0;
		while(true)
		{
			KjString lineStr = sutil.getTop_asKjString(true, false);
			if(lineStr == null) break;
			// Splits one line into quoted fields, e.g. "pdf",  "C:\app.exe",  "-p {{TARGET_OBJ}}"
			// gives three fields.
			StringUtil subsutil = lineStr.splitBy_embracingChar('"', '"', true);
			// The break at the end makes this loop run at most once, so it acts as a block that
			// can be left early.
			while(subsutil != null)
			{
				subsutil.deleteALL_if("\"", StringUtil.cmpMode.Complete);
				// The count is taken before getTop removes fields: 2 fields store key and app, 3
				// or more also store arguments, and any fields past the third are ignored.
				int sz = subsutil.Length;
				KjString extsStr = subsutil.getTop_asKjString(true, false);
				KjString appStr  = subsutil.getTop_asKjString(true, false);
				if(extsStr == null || appStr == null) break;
				extsStr.Trim_byPairOnce('"', '"', null);
				appStr.Trim_byPairOnce('"', '"', null);
				if(sz == 2)
				{
					_appList.addAtLast(extsStr.String, appStr.String);
					if(isWebRelationkey(extsStr.String))
					{
						_webRelationCount++;
					}
				}
				else if(sz >= 3)
				{
					KjString argsStr = subsutil.getTop_asKjString(true, false);
					argsStr.Trim_byPairOnce('"', '"', null);
					_appList.addAtLast(extsStr.String, appStr.String, argsStr.String);
					if(isWebRelationkey(extsStr.String))
					{
						_webRelationCount++;
					}
				}
				break;
			}
		}
		return _appList.Length;
	}

	  // <summary>
	  // 外部アプリ情報を保存する
	  // </summary>
	public bool save_appList()
	{
		// Returning here skips both the backup and the rewrite.
		if(!_changed) return false;

		  // 定義ファイルをバックアップ
		  KjFile.Rename
			(	_definitionFile, _definitionFile + ".bak", true	);

		  // 定義ファイルを書き出し用にセット
		  KjLog dlog = new KjLog(_definitionFile, true);
		  dlog.writeText_openAfresh("UTF-8", true);

		  // 保存
		  _appList.mLock();
		  // fetchNext starts with n = -1, fills members and sets q to the block holding the next
		  // item; the loop advances with p = q and stops at NullIndex.
		  TripleObj p = _appList;
		  TripleObj q = null;
		  int n = -1;
		  while(p != null)
		  {
			  object[] members = null;
			  int index = p.fetchNext(ref n, ref members, ref q);
			  if(index == p.NullIndex) break;
			  p = q;

			  bool hasArgs = false;
				// "未設定" も保存する
			  try
			  {
				// Two-field entries may have no third member, so reading it is guarded; an empty
				// argument string still counts and is saved.
				if(members[2] != null) hasArgs = true;
			  }
			  catch {;}
			  
			  if(hasArgs)
			  {
				  KjString strArgs = new KjString(members[2] as string);
				  // Double quotes inside the arguments are written as \" so that the saved field
				  // stays one quoted field.
				  strArgs.swap_str('"', "\\\"", true);
				  dlog.writeText_one
					(	"\"" + members[0] + "\",  \""
						+ members[1] + "\",  \""
						+ strArgs.String + "\""
				  );
			  }
			  else
			  {
				  dlog.writeText_one
					(	"\"" + members[0] + "\",  \"" + members[1] + "\""
				  );
			  }
		  }
		  _appList.mUnlock();
		  dlog.Close();
		  return true;
	}

	  // <summary>
	  // ファイル名(かURI)から起動時引数情報識別用文字列(拡張子あるいはプロトコル名)を得る
	  // </summary>
	public string getExtensionInfo(string fname)
	{
		KjString uri = new KjString(fname);
		if(uri.Divide("://"))
		{
			uri.useFormer();
			uri.append("://");
			uri.ToLower();
			return uri.String;
		}
		else if(uri.LastDivide("."))
		{
			uri.useLatter();
			uri.ToLower();
			return uri.String;
		}
		else
		{
			uri.ToLower();
			return fname;
		}
	}
	  // <summary>
	  // プロトコル名あるいは拡張子からそれに関連付けて登録してある
	  // 起動アプリ名とオプション引数を得る
	  // 呼出し時 extensionInfo には拡張子かプロトコル名
	  // </summary>
  	public string getApplication(string extensionInfo, out string optionArgs)
	{
		// Returns the stored argument template itself, turning an empty one into null; an empty
		// key, a missing entry or an exception gives null.
		optionArgs = null;
		try
		{
			if(KjString.isNOZLS(extensionInfo)) return null;
			object[] members = null;
			_appList.mLock();
			int index = _appList.getIndexAndMembers_byTypeA(extensionInfo, ref members);
			_appList.mUnlock();
			if(index == _appList.NullIndex) return null;
			optionArgs = members[2] as string;
			if(	optionArgs != null
				&& optionArgs.Length < 1) optionArgs = null;
			return members[1] as string;
		}
		catch{;}
		return null;
	}
	  // <summary>
	  // ファイル名(かURI)情報とプロトコル名あるいは拡張子から
	  // それに関連付けて登録してある起動アプリ名とオプション引数を得る
	  // </summary>
  	public string getApplicationPath(string fname_or_url, string extensionInfo, out string optionArgs)
	{
		optionArgs = null;
		try
		{
			// When no key is given, it is derived from the target, so exec("a.pdf") looks up
			// "pdf".
			if(KjString.isNOZLS(extensionInfo))
				extensionInfo = getExtensionInfo(fname_or_url);
			object[] members = null;
			_appList.mLock();
			int index = _appList.getIndexAndMembers_byTypeA(extensionInfo, ref members);
			_appList.mUnlock();
			if(index == _appList.NullIndex) return null;
			// Unlike getApplication, the stored template is expanded against the target here.
			optionArgs = create_launchArg(members[2] as string, fname_or_url);
			return members[1] as string;
		}
		catch{;}
		return null;
	}
	// プロトコル名あるいは拡張子からそれに関連付けて登録してある
	// 起動アプリ名とオプション引数情報を、指定したものに変更する
	public void changeApplicationInfo(string ext, string app, string arg_str /* may null */)
	{
		// While no web key is registered, setting any one of them (e.g. "html") registers all six
		// with the same app and arguments.
		if((_webRelationCount < 1) && isWebRelationkey(ext))
		{
			set_webBrowserRelations(app, arg_str);
			return;
		}
		_changeApplicationInfo(ext, app, arg_str);
	}
	// appKey のリストから該当する項目を削除する
	// EmptyStr か null を登録すると、削除だけ行なう
	private int _changeApplicationInfo(string ext, string app, string arg_str /* may null */)
	{
		// Every entry for ext is deleted and at most one is added back; a null or empty app only
		// deletes. Returns the new index, or -1.
		int k = -1;
		_changed = true;
		_appList.mLock();
		_appList.deleteALL_ifEqualsA(ext);
		if(KjString.notNOZLS(app))
		{
			if(arg_str != null)
			{
				k = _appList.addAtLast(ext, app, arg_str);
			}
			else
			{
				k = _appList.addAtLast(ext, app);
			}
		}
		else if(isWebRelationkey(ext))
		{
			_webRelationCount--;
		}
		_appList.mUnlock();
		
		return k;
	}
	// プロトコル名あるいは拡張子からそれに関連付けて登録してある
	// 起動アプリ名情報を削除する (2012.06.17)
	public void deleteApplicationInfo(string ext)
	{
		_changeApplicationInfo(ext, null, null);
	}

	
	public bool exec(string objectName)
	{
		return exec(objectName, null, null);
	}
	public bool exec(string objectName, string appKey)
	{
		return exec(objectName, appKey, null);
	}
	  // <summary>
	  // appKey が null なら objectName から推定
	  // precedeArgs は、起動アプリの引数。動作対象のパラメーターの指示が指定されていれば
	  // 優先し、無ければ動作対象のパラメーター指定を付加する。
	  // null でも可
	  // </summary>
	public bool exec(string objectName, string appKey, string precedeArgs)
	{
		// Exceptions are logged and reported as false; a null objectName returns false before any
		// lookup.
		string ex = "[exec]";
		try{
		log(ex + KjString.str_Enter + ", object=" + objectName + " appKey=" + appKey);
		if(objectName == null) return false;
		objectName = objectName.Trim(KjString.SpChars);
		string optionArgs;
		string execs = getApplicationPath(objectName, appKey, out optionArgs);
		if(execs == null)
		{
			eLog
			(	ex + " NotFound for \"" + objectName
				+ "\" appKey=\"" + appKey + "\""
			);
			return false;
		}
		// Non-empty precedeArgs replace the registered template entirely rather than merging with
		// it.
		if(KjString.notNOZLS(precedeArgs))
		{
			optionArgs = create_launchArg(precedeArgs, objectName);
		}
		return execApp(execs, optionArgs);
		}
		catch(Exception exc)
		{
			eLog(ex + exc.ToString());
		}
		return false;
	}
	  // <summary>
	  // 起動アプリの引数を作る
	  // precedeArgs は、起動アプリの引数。動作対象のパラメーターの指示が指定されていれば
	  // 優先し、無ければ動作対象のパラメーター指定を付加する。
	  // null でも可
	  // </summary>
	public string create_launchArg(string precedeArgs, string targetObj)
	{
		// For an existing file the path goes through convert_Keywords and is quoted. Without
		// precedeArgs the result is just that quoted path; otherwise {{TARGET_OBJ}} is replaced,
		// or the path is appended after a space. For example, "/p" with C:\a b.txt gives /p "C:\a
		// b.txt".
		try{
		if(KjFile.Exists(targetObj, true))
		{
		  // "/" は、Pathの区切り文字に。
		  targetObj = "\"" + KjLog.convert_Keywords(targetObj) + "\"";
		  if(KjString.isNOZLS(precedeArgs)) return targetObj;
		  if(precedeArgs.IndexOf("{{TARGET_OBJ}}") >= 0) 
		  {
			precedeArgs = precedeArgs.Replace("{{TARGET_OBJ}}", targetObj);
			return precedeArgs;
		  }
		  return (precedeArgs + " " + targetObj);
		}
		// For a target that is not an existing file, such as a URL: with no precedeArgs the result
		// is the quoted target, or "" when the target is empty as well.
		if(KjString.isNOZLS(precedeArgs))
		{
			if(KjString.isNOZLS(targetObj)) return "";
			targetObj = "\"" + targetObj + "\"";
			return (targetObj);
		}
		if(KjString.isNOZLS(targetObj)) return precedeArgs;
		if(precedeArgs.IndexOf("{{TARGET_OBJ}}") >= 0) 
		{
			precedeArgs = precedeArgs.Replace("{{TARGET_OBJ}}", targetObj);
			return precedeArgs;
		}
		return (precedeArgs + " \"" + targetObj + "\"");
		}
		catch{;}
		// Reached only after an exception; the target is quoted without any conversion.
		return "\"" + targetObj + "\"";
	}
	// 拡張子の一覧を、表示名と拡張子と対応するExeの組のリストで得る
	public string[] extensions { get
	{
		_appList.mLock();
		try{
		// Three slots per entry: display label, key, app. Entries with a null key are skipped,
		// which leaves trailing null slots.
		string[] rstr = new string[_appList.Length * 3];
		int i = 0;
		TripleObj p = _appList;
		TripleObj q = null;
		int n = -1;
		object[] members = null;
		while(p != null)
		{
			int cur = p.fetchNext(ref n, ref members, ref q);
			if(cur == p.NullIndex) break;
			string k;
			k = members[0] as string;
			if(k != null)
			{
				rstr[i+1] = k;
				if(k.EndsWith("://"))
				{
					k += " (Protocol)";
				}
				else if(k.IndexOf('/') > 0)
				{
					k += " (Content-Type)";
				}
				else
				{
					k += " (File Extension)";
				}
				rstr[i+0] = k;
				k = members[1] as string;
				if(k != null)
				{
					rstr[i+2] = k;
				}
				else
				{
					rstr[i+2] = KjString.EmptyStr;
				}
				i += 3;
			}			
			p = q;
		}
		_appList.mUnlock();
		return rstr;
		}
		catch{;}
		// The lock is released on the error path too, and an empty array is returned.
		_appList.mUnlock();
		return new string[0];
	} }
	//
	// Windows提供の機能
	//
	  // <summary>外部アプリのパス名を得る</summary>
  	public static string findExecutable(string fname)
	{
		try
		{
			// 512 characters are reserved for the path written by FindExecutable; an empty result
			// is returned as null.
			System.Text.StringBuilder sb = new System.Text.StringBuilder(512);
			if(FindExecutable(fname, null, sb) > 32)
			{
				KjString s = new KjString(sb.ToString());
				if(s.NOZLS) return null;
				return s.String;
			}
		}
		catch{;}
		return null;
	}

	public static bool isWebRelationkey(string key)
	{
		try
		{
			int i;
			// Matching is exact and ignores case; a null key throws inside the try and gives
			// false.
			string k = key.ToLower(System.Globalization.CultureInfo.InvariantCulture);
			for(i = 0; i < _webExtentions.Length; i++)
			{
				if(k.Equals(_webExtentions[i])) return true;
			}
		}
		catch{;}
		return false;
	}
	  private void set_webBrowserRelations(string appFullpath, string arg_str)
	  {
		for(int i = 0; i < _webExtentions.Length; i++)
		{
			_changeApplicationInfo(_webExtentions[i], appFullpath, arg_str);
		}
		// The count is set directly, since every web key has just been registered.
		_webRelationCount = _webExtentions.Length;
	  }


	// 以下保持データ

	  private System.Collections.Hashtable _PREL = new System.Collections.Hashtable();
	  /// <summary>
	  /// Reads lines of the form "name : msec", skipping those that start with // or #. The first
	  /// malformed line or empty name or value stops reading, and true is still returned.
	  /// </summary>
	  public bool load_preRunExes(string fname)
	  {
		string ex = "[load_preRunExes][" + fname + "]";
		try{
		lock(_PREL.SyncRoot)
		{
			_PREL.Clear();
/*
PREL.txt (utf-8) のイメージ

wwwsearch.exe : 7000
chrome.exe : 5000
*/
			KjLog dlog2;
			StringUtil strut;
			dlog2 = new KjLog(fname, false);
			strut = dlog2.readFile_flags
			(	KjLog.rMode.Auto_all, 0
			);
			if(strut == null) return false;
			while(true)
			{
				string buf = strut.getTop(true);
				if(buf == null) break;

				KjString kjs = new KjString(buf);
				kjs.Trim(null, KjString.SpChars);

				bool doit = true;
				if(kjs.StartsWith("//"))
				{
					doit = false;
				}
				else if(kjs.get_Item(0) == '#')
				{
					doit = false;
				}
				if(!doit) continue;
				log(ex + " " + kjs.String); 
				string[] fInf = KjString.yinyangUnpack(kjs.String);
				if(fInf == null || fInf.Length < 2) break;
				
				KjString fKey = new KjString(fInf[0]);
				fKey.Trim(null, KjString.SpChars);
				if(fKey.NOZLS) break;
				KjString wKey = new KjString(fInf[1]);
				wKey.Trim(null, KjString.SpChars);
				if(wKey.NOZLS) break;
				int msec = 0;
				KjString.convertToInt32_strict(wKey.String, ref msec);
				// A value that fails to parse stays 0, and it or any value outside 200 to 120000
				// becomes 5000.
				if(msec < 200 || msec > 120000) msec = 5000;
				lock(_PREL.SyncRoot)
				{
				  // Duplicate names throw on Add and are ignored, so the first line for a name
				  // wins.
				  try{_PREL.Add(fKey.String, msec);}
				  catch{;}
				}	 
			}
		}
		return true;
		}
		catch{;}
		return false;
	  }
	  public bool execApp(string exec, string arg)
	  {
		string ex = "[execApp]";
		try{
		log(ex + " Enter, exec=" + exec + ", arg=" + arg);
		KjGoProcess gp = new KjGoProcess();
		gp.Log = _log;
		string[] fInf = KjFile.get_fInfStrings(exec);
		if(KjString.isNOZLS(fInf[2])) return false;
		int msec = 0;
		lock(_PREL.SyncRoot)
		{
		  try{
		  	// fInf[2] is the key into _PREL; an unlisted executable yields null, the cast throws,
		  	// and msec stays 0.
		  	msec = (int)_PREL[fInf[2]];
		  }catch{;}
		}
		log(ex + " fInf[2]=" + fInf[2] + " wait_msec=" + msec); 
		if(msec > 0)
		{
	  		System.Diagnostics.Process[] pArray = null;
			try{
            // The name without its extension is used as a process name; if such a process is
            // already running, the wait drops to 0.
            pArray = System.Diagnostics.Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(fInf[2]));
			}catch{;}
			if(pArray != null && pArray.Length > 0)
			{
				msec = 0;
				log(ex + " " + fInf[2] + " is OnMemory, Set wait_msec=" + msec); 
			}
		}
		return gp.goWithParams(exec, msec, arg);
		}
		catch(Exception exc)
		{
			eLog(ex + exc.ToString());
		}
		return false;
	  }
}
}
