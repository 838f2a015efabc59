using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TorveNix
{
  /// <summary>
  /// A key/value store kept in one text file (not the Windows registry). A key holds one value or
  /// a list of values (newest first, see setAppend). Keys compare ignoring case. Every change is
  /// written back at once, and the file is read again when another writer changed it. File:
  /// UTF-8, one "key TAB value" line per value, with '\', TAB, CR and LF written as \\, \t, \r, \n.
  /// </summary>
public class registryFile{
  private string _file;
  private DbgLog _log;
  private List<string[]> _rows=new List<string[]>();
  private DateTime _stamp=DateTime.MinValue;

  public registryFile(string file, DbgLog log){
    _file=file;
    _log=log;
    load();
  }
  private void log(string str){
    if(_log!=null){ _log.wLog("[registryFile]"+str); }
  }
  private DateTime stampOf(){
    try{ return File.GetLastWriteTimeUtc(_file); }catch{}
    return DateTime.MinValue;
  }
  /// Reads the file again when it changed since it was last read or written here.
  private void refresh(){
    if(stampOf()!=_stamp){ load(); }
  }
  private void load(){
    lock(_rows){
      _rows.Clear();
      try{
	_stamp=stampOf();
	if(! File.Exists(_file)){ return; }
	foreach(string line in File.ReadAllLines(_file, Encoding.UTF8)){
	  int t=line.IndexOf('\t');
	  if(t<1){ continue; }
	  _rows.Add(new string[]{ unescape(line.Substring(0, t)), unescape(line.Substring(t+1)) });
	}
      }catch(Exception ex){
	log("[load] "+_file+" "+ex.Message);
      }
    }
  }
  /// 0 when written, -1 on error.
  private int save(){
    try{
      int sep=_file.LastIndexOfAny(new char[]{'\\', '/'});
      if(sep>0 && ! Directory.Exists(_file.Substring(0, sep))){ Directory.CreateDirectory(_file.Substring(0, sep)); }
      StringBuilder sb=new StringBuilder();
      foreach(string[] r in _rows){
	sb.Append(escape(r[0])).Append('\t').Append(escape(r[1])).Append("\r\n");
      }
      File.WriteAllText(_file, sb.ToString(), new UTF8Encoding(false));
      _stamp=stampOf();
      return 0;
    }catch(Exception ex){
      log("[save] "+_file+" "+ex.Message);
    }
    return -1;
  }
  private static string escape(string s){
    if(s==null){ return ""; }
    return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
  }
  private static string unescape(string s){
    StringBuilder sb=new StringBuilder(s.Length);
    for(int i=0; i<s.Length; i++){
      char c=s[i];
      if(c=='\\' && i+1<s.Length){
	char n=s[++i];
	if(n=='t'){ c='\t'; } else if(n=='r'){ c='\r'; } else if(n=='n'){ c='\n'; } else { c=n; }
      }
      sb.Append(c);
    }
    return sb.ToString();
  }
  private static bool isKey(string[] r, string key){
    return string.Equals(r[0], key, StringComparison.OrdinalIgnoreCase);
  }

  /// The (first) value of key, def when there is none.
  public string getString(string key, string def = null){
    lock(_rows){
      refresh();
      foreach(string[] r in _rows){
	if(isKey(r, key)){ return r[1]; }
      }
    }
    return def;
  }
  /// All values of key, newest first; an empty list when there is none.
  public StringUtil getValues(string key){
    StringUtil su=new StringUtil(null, 0);
    lock(_rows){
      refresh();
      foreach(string[] r in _rows){
	if(isKey(r, key)){ su.add(r[1]); }
      }
    }
    return su;
  }
  /// Rows {key, value, v2} of every key starting with keyPrefix (ignoring case when ignoreCase).
  public SSSutil collects(string keyPrefix, bool ignoreCase, string v2){
    SSSutil sss=new SSSutil();
    if(keyPrefix==null){ return sss; }
    StringComparison sc=ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    lock(_rows){
      refresh();
      foreach(string[] r in _rows){
	if(r[0].StartsWith(keyPrefix, sc)){ sss.put_nM(r[0], r[1], v2); }
      }
    }
    return sss;
  }
  /// "true", "yes", "on" or a number other than 0 are true. False when the key is missing or its
  /// value is none of these nor "false", "no", "off"; val is then kept.
  public bool get_asBool(string key, ref bool val){
    string s=getString(key, null);
    if(s==null){ return false; }
    s=s.Trim().ToLowerInvariant();
    if(s=="true" || s=="yes" || s=="on"){ val=true; return true; }
    if(s=="false" || s=="no" || s=="off"){ val=false; return true; }
    long l;
    if(long.TryParse(s, out l)){ val=(l!=0); return true; }
    return false;
  }
  public bool get_asBool(string key, bool def){
    bool v=def;
    get_asBool(key, ref v);
    return v;
  }
  public bool get_flag(string key, ref bool val){
    return get_asBool(key, ref val);
  }
  public int get_asInt(string key, int def = -1){
    int v;
    if(int.TryParse((getString(key, null) ?? "").Trim(), out v)){ return v; }
    return def;
  }
  public long get_asLong(string key, long def){
    long v;
    if(long.TryParse((getString(key, null) ?? "").Trim(), out v)){ return v; }
    return def;
  }

  /// <summary>
  /// Puts value in front of the values of key. unique removes its older copies; max &gt; 0 keeps
  /// only the newest max values. Returns the count of values, -1 when the file cannot be written.
  /// </summary>
  public int setAppend(string key, string value, bool unique, int max){
    if(key==null){ return -1; }
    if(value==null){ value=""; }
    lock(_rows){
      refresh();
      int first=-1, n=0;
      for(int i=0; i<_rows.Count; i++){
	if(! isKey(_rows[i], key)){ continue; }
	if(unique && _rows[i][1]==value){ _rows.RemoveAt(i); i--; continue; }
	if(first<0){ first=i; }
      }
      _rows.Insert(first<0 ? _rows.Count : first, new string[]{ key, value });
      for(int i=0; i<_rows.Count; i++){
	if(! isKey(_rows[i], key)){ continue; }
	n++;
	if(max>0 && n>max){ _rows.RemoveAt(i); i--; n--; }
      }
      if(save()<0){ return -1; }
      return n;
    }
  }
  public int setAppend(string key, string value){
    return setAppend(key, value, false, 0);
  }
  /// Makes value the only value of key. 0, or -1 when the file cannot be written.
  public int setString(string key, string value){
    if(key==null){ return -1; }
    lock(_rows){
      refresh();
      int at=_rows.FindIndex(r => isKey(r, key));
      _rows.RemoveAll(r => isKey(r, key));
      _rows.Insert(at<0 ? _rows.Count : at, new string[]{ key, value==null ? "" : value });
      return save();
    }
  }
  public int setBool(string key, bool value){
    return setString(key, value ? "true" : "false");
  }
  /// Removes key; returns the count of values removed.
  public int unregAllKeys(string key){
    lock(_rows){
      refresh();
      int n=_rows.RemoveAll(r => isKey(r, key));
      if(n>0){ save(); }
      return n;
    }
  }
  public int unregAllKeys_startsWith(string keyPrefix){
    if(keyPrefix==null){ return 0; }
    lock(_rows){
      refresh();
      int n=_rows.RemoveAll(r => r[0].StartsWith(keyPrefix, StringComparison.OrdinalIgnoreCase));
      if(n>0){ save(); }
      return n;
    }
  }
}//end of class
}//end of namespace
