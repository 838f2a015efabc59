/*
 * Names, creates, writes and reads one text or binary file per instance, with cross-process
 * named-mutex locking and path keyword expansion. A path is resolved into _fullName, either from a
 * fixed name run through convert_Keywords or from folder, base name, optional sequence number and
 * extension, and most methods resolve it first if it is still null. Writing goes through
 * _writeText, which writeText_open prepares with an encoding in _enc, a line ending and optionally
 * the encoding name as the first line; the readers take that first line back as the encoding and
 * can drop it. Binary reading keeps _binR_fs open across readBin_read calls until a read returns
 * nothing or fails. Static helpers guess encodings from content or file names, expand [date] and
 * {{key}} tokens, and log mutex activity to the file set by use_mutexLog.
 */
using System;
using System.IO;
using System.Text;

namespace TorveNix
{
  /// <summary>
  /// KjLog handles text files, and it can read and write text files.
  /// It sometimes safe for multi-process access by using System.Threading.Mutex (by static method).
  ///
  /// If you want to handle Binary files, please use KjFile instead this.
  /// </summary>
public class KjLog{
#region local_variables_and_methods
  /// <summary>
  /// Folder text as given to the folder-based constructors; set_convPath expands its keywords into
  /// _convPath, which caches the result until reCreateYes clears it.
  /// </summary>
  private string _origPath;
  private string _convPath;
  private string _nameM;
  /// <summary>
  /// A value of 0 or more turns on sequence numbering in createFileName; -1, set by the fixed-name
  /// and the numberless constructors, builds the name without a number.
  /// </summary>
  private int _num;
  /// <summary>
  /// The sequence number createFileName settled on, -1 until a numbered name has been chosen.
  /// </summary>
  private int _numberPart;
  private string _extentor;
  /// <summary>
  /// Stream used by readBinData, readBin_open and readBin_read; it stays open between reads so each
  /// call continues where the previous one stopped.
  /// </summary>
  private FileStream _binR_fs;
  /// <summary>The logger (also set by set_log).</summary>
  public DbgLog log;
  /// <summary>
  /// Private alias of the public log field, so set_log, the constructors, wLog and eLog all work on
  /// the same logger.
  /// </summary>
  private DbgLog _log{ get{ return log; } set{ log=value; } }
  /// <summary>
  /// Resolved path used by the file operations; the constructors fill it through fileName, and
  /// methods that find it null call createFileName first.
  /// </summary>
  private string _fullName;
  private string _fileMidName;
  /// <summary>
  /// Non-null only for the fixed-name constructor, and that is what switches createFileName to its
  /// single-path branch.
  /// </summary>
  private string _originalName;
  /// <summary>
  /// Value of KjTime.Now when a folder-based name was built; the fixed-name branch never sets it,
  /// so it stays 0 there.
  /// </summary>
  private long _fullNameTick;
  private StreamReader _readText;
  /// <summary>
  /// Encoding chosen by writeText_open and used by the text and XML writers to turn strings into
  /// bytes.
  /// </summary>
  private Encoding _enc;
  /// <summary>
  /// Output stream opened by writeText_open and shared by the text, XML and binary writers; Close
  /// releases it.
  /// </summary>
  private FileStream _writeText;
  /// <summary>
  /// Line ending appended by writeText_one and the XML writers; writeText_open stores "" in place
  /// of null.
  /// </summary>
  private string _writeText_crlf;
  /// <summary>
  /// Current XML nesting depth; writeXml_sTag raises it, writeXml_eTag lowers it, and each level
  /// indents by two spaces.
  /// </summary>
  private int _writeText_TABnum;
  private bool _createDIRyes;

#region _MUTEX_BASIS
  /// <summary>
  /// Named mutex held from SetMutex until UnsetMutex, remove or the finalizer releases it.
  /// </summary>
  private System.Threading.Mutex _MUTEX;
  private string _MUTEX_NAME;
  /// <summary>
  /// Sequence counter shared by every instance in the process, so numbered names from different
  /// instances draw from one series.
  /// </summary>
  private static MonitoredInt SEQ=null;
  /// <summary>
  /// Lower-cased key to replacement text pairs filled by set_convKeys and used for {{key}} tokens
  /// in convert_Keywords.
  /// </summary>
  private static System.Collections.Hashtable _convKeys=new System.Collections.Hashtable();
/// common static method for KjLog users who do not have KjLog instance.
/// <remarks> Writing is not multi-threaded (Lock by 'lock' statement) </remarks>
  static public void use_mutexLog(string fname){
    // Setting a path turns on the mutex activity log that w_mutexLog appends to; a null path, the
    // initial value, turns it off.
    _mutexLog=fname;
  }
  static string _mutexLog=null;
  /// <summary>
  /// Appends one dated line "label key" to the mutex activity log, opening and closing a new KjLog
  /// each time; it returns at once when use_mutexLog has not set a path.
  /// </summary>
  public static void w_mutexLog(int code, string key){
    if(_mutexLog==null){ return; }
    string txt;
    // The lock is taken on the path string object itself, which serializes writers inside this
    // process only; it does nothing between processes.
    lock(_mutexLog){
    KjLog log=new KjLog(_mutexLog, true);
    // Appends with CRLF and asks for the encoding name as the first line, which writeText_open
    // writes only when the log file does not exist yet.
    log.writeText_open("shift_jis", false
      , "\r\n", true);
    // Code 0 selects the release label, 1 the acquire label, 100 "Info", and any other code (the
    // callers here use -1) keeps the failure label.
    txt="失敗";
    if(code==0){ txt="解放"; }
    if(code==1){ txt="獲得"; }
    if(code==100){ txt="Info"; }
    log.writeText_one_withDate(txt+" "+key, "  ");
    log.Close();
    }//end of lock
  }
#endregion//_MUTEX_BASIS
#endregion//local_variables

#region error_handle
#region MUTEX_utility
  /// <summary>
  /// Releases a mutex obtained from UseMutex; a null mutex is ignored, and a release that throws,
  /// for example from a thread that does not own it, is swallowed.
  /// </summary>
  public static void FreeMutex(System.Threading.Mutex mtx){
    w_mutexLog(100, "[FreeMutex] Enter");
    if(mtx==null){ return; }
    try{
      mtx.ReleaseMutex();
      w_mutexLog(0, mtx.ToString() );
    }
    catch{}
  }
  /// <summary>
  /// Opens or creates a named mutex for fname and polls for ownership, returning the owned mutex on
  /// success and null for a null fname or on timeout.
  /// </summary>
  static public System.Threading.Mutex UseMutex(string fname, int waitMsec){
    w_mutexLog(100, "[UseMutex] Enter, fname="+fname);
    if(fname==null){  return null;  }
    // The name is derived the same way as the key in SetMutex, so UseMutex(path) and SetMutex on a
    // KjLog resolving to the same path contend for one mutex; C:\Logs\a.txt becomes
    // c:__logs__a.txt.
    fname=convert_Keywords(fname);
    fname=fname.ToLower();
    fname=fname.Replace("\\", "__");

    System.Threading.Mutex mtx=null;
    try{
      // initiallyOwned is false, so ownership comes only from the WaitOne loop below; a throwing
      // constructor leaves mtx null and the method returns null.
      mtx=new System.Threading.Mutex(false, fname);
    }
    catch{}
    if(mtx==null){ return null; }

    bool rslt=false;
    // Polls without blocking every 20 ms until waitMsec is used up: 50 gives tries at 50, 30 and
    // 10, and 0 or less gives no try at all.
    for(;waitMsec>0; waitMsec -= 20){
      if(mtx.WaitOne(0, false) ){
        rslt=true;
        break;
      }
      System.Threading.Thread.Sleep(20);
    }
    // On timeout the mutex object is dropped and null is returned, so callers test for null before
    // FreeMutex.
    if(! rslt){
      w_mutexLog(-1, fname);
      mtx=null;
    }
    w_mutexLog(1, fname);
    return mtx;
  }
  /// <summary>
  /// Acquires the instance mutex named after the file, polling as UseMutex does, and records it in
  /// _MUTEX and _MUTEX_NAME for UnsetMutex; false when the mutex cannot be created or owned in
  /// time.
  /// </summary>
  public bool SetMutex(int waitMsec){
    string key=null;
    // Before the path exists the name is built without creating folders.
    if(_fullName==null){ key=createFileName(false); }
    else{ key=_fullName; }
    if(key!=null){
      key=key.ToLower();
      key=key.Replace("\\", "__");
    }
    w_mutexLog(100, "[SetMutex] Enter, key="+key);

    try{  _MUTEX=new System.Threading.Mutex(false, key);  }
    catch(Exception ex){  w_mutexLog(-1, "[SetMutex] Excep! "+ex.ToString() );  }
    if(_MUTEX==null){
      w_mutexLog(100, "[SetMutex] _MUTEX NULL, 戻る.");
      return false;
    }

    // Same 20 ms polling as UseMutex; an exception from WaitOne ends the wait as a failure.
    bool rslt=false;
    for(;waitMsec>0; waitMsec -= 20){
      try{  rslt=_MUTEX.WaitOne(0, false);  }
      catch(Exception ex){
        w_mutexLog(-1, "[SetMutex] WaitOne() Excep! "+ex.ToString() );
        rslt=false;
        break;
      }
      if(rslt){ break; }
      System.Threading.Thread.Sleep(20);
    }
    if(! rslt){
      w_mutexLog(-1, key+" LOCKED");
      _MUTEX=null;
      return false;
    }
    // remain is the wait budget left when ownership came, for example 20000 minus 20 per failed
    // try.
    w_mutexLog(1, key+" OK, remain="+waitMsec);
    _MUTEX_NAME=key;
    return rslt;
  }
  /// <summary>
  /// Releases and forgets the mutex taken by SetMutex; with none held it does nothing, and a
  /// failing release is logged while the fields are still cleared, so the next SetMutex starts
  /// fresh.
  /// </summary>
  public void UnsetMutex(){
    string s="[UnsetMutex]";
    // The instance lock keeps two threads of this process from both seeing _MUTEX set and
    // releasing it twice.
    lock(this){
    if(_MUTEX==null){  return;  }
    try{
      w_mutexLog(100, s+" Enter, key="+_MUTEX_NAME);
      _MUTEX.ReleaseMutex();
      w_mutexLog(0, _MUTEX_NAME);
    }
    catch(Exception ex){
      w_mutexLog(-1, s+ex.ToString() );
    }
    _MUTEX=null;
    _MUTEX_NAME=null;
    }//end of lock
  }
#endregion
#endregion//
//
#region construct_destruct
  public KjLog(string fullPath, bool pathCreateYes = false){
    // Fixed-name constructor: fullPath goes through convert_Keywords when the name is resolved,
    // and pathCreateYes makes its folder both here and during resolution.
    _const_innner(fullPath, pathCreateYes);
  }
  /// <summary>
  /// _originalName must be set before fileName runs, because it selects the fixed-name branch of
  /// createFileName.
  /// </summary>
  private void _const_innner(string fullPath, bool pathCreateYes){
    _createDIRyes=pathCreateYes;
    // KjFile.createDirectoryOfFile gets fullPath before keyword expansion; createFileName calls it
    // again with the expanded name.
    if(pathCreateYes){  KjFile.createDirectoryOfFile(fullPath);  }
    // Lazy creation of the shared counter; each constructor repeats it because any of them may run
    // first.
    if(SEQ==null){
      SEQ=new MonitoredInt(0);
    }
    _origPath=null;
    _convPath=null;
    _nameM=null;
    _num=-1;
    _numberPart=-1;
    _extentor=null;
    _originalName=fullPath;
    // Resolves the path now, so _fullName is normally set from construction on.
    _fullName=fileName(pathCreateYes);
    _binR_fs=null;
    _readText=null;
    // The logger is cleared, so messages from createFileName during construction go nowhere;
    // set_log attaches one afterwards.
    _log=null;
    _enc=null;
  }
  /// <summary>
  /// Folder-based constructor with numbering: a fnameN of 0 or more makes createFileName append a
  /// free sequence number, a negative one leaves it out, and folders are created.
  /// </summary>
  public KjLog(string path, string fname, int fnameN, string extentN){
    ///--Initializ auto-number at first time.
    if(SEQ==null){
      SEQ=new MonitoredInt(0);
    }
    _origPath=path;
    // The folder has to be expanded before fileName builds the path from it.
    set_convPath(true);
    _nameM=fname;
    _num=fnameN;
    _numberPart=-1;
    _extentor=extentN;
    _originalName=null;
    _createDIRyes=true;
    _fullName=fileName(true);
    _binR_fs=null;
    _readText=null;
    _log=null;
    _enc=null;
  }
  /// <summary>
  /// Folder-based constructor without numbering; createDirYes decides whether the folder is created
  /// while the name is resolved.
  /// </summary>
  public KjLog(bool createDirYes, string path, string fname, string extentN){
    ///--Initializ auto-number at first time.
    if(SEQ==null){
      SEQ=new MonitoredInt(0);
    }
    _origPath=path;
    set_convPath(true);
    _nameM=fname;
    _num=-1;
    _numberPart=-1;
    _extentor=extentN;
    _originalName=null;
    _createDIRyes=createDirYes;
    _fullName=fileName(createDirYes);
    _binR_fs=null;
    _readText=null;
    _log=null;
    _enc=null;
  }
  /// <summary>
  /// Closes any open streams and then releases a mutex still recorded in _MUTEX.
  /// </summary>
  ~KjLog(){
    Close();
    UnsetMutex();
  }
#endregion

#region give_inf
  /// Convert path's value in instance.
  /// it needs when environment chages.
  public string pathPart{ get{ return set_convPath(false); } }
  /// <summary>
  /// Returns the keyword-expanded folder, computing it only when reCreateYes is true or nothing is
  /// cached; a null or empty folder gives null.
  /// </summary>
  public string set_convPath(bool reCreateYes){
    if(reCreateYes){ _convPath=null; }
    if(_convPath!=null){ return _convPath; }
    if(_origPath==null || _origPath.Length<1){
      _convPath=null;
      return _convPath;
    }
    _convPath=convert_Keywords(_origPath);
    return _convPath;
  }
  /// <summary>
  /// Resolves and stores _fullName: the fixed-name branch expands _originalName, and the
  /// folder-based branch joins folder, base name, optional free sequence number and extension, each
  /// keyword-expanded.
  /// </summary>
  public string createFileName(bool createDirYes){
#region FILE--MODE
    if(_originalName!=null){
      _fullName=convert_Keywords(_originalName);
      // A failed folder creation is only logged; the name is still returned.
      if(createDirYes && ! KjFile.createDirectoryOfFile(_fullName)){
	eLog( "[createFileName] createDirectoryOfFile() returned false, \""+_fullName+"\" " , null);
      }
      wLog("[createFileName] determined. _fullName=\""+_fullName+"\"");
      return _fullName;
    }
#endregion
#region LOG--MODE
    // The folder is expanded again on every call, so date keywords in it take the current date.
    string path= set_convPath(true);
    // The backslash separator is added only when there is a folder, so an empty folder gives just
    // the file name.
    string buff=(path==null || path.Length<1) ? "" : "\\" ;
    // KjDir.Exists is called with createDirYes and its result is not used.
    KjDir.Exists(path, createDirYes);
    string bf_nM;
    if(_nameM!=null){	bf_nM=convert_Keywords(_nameM);    }
    else{		bf_nM="";    }
    string bf_E;
    // A null extension leaves off both the dot and the extension.
    if(_extentor!=null){ bf_E=convert_Keywords(_extentor); }
    else{		bf_E=null; }
    wLog("[createFileName] path=\""+path+"\" _nameM=\""+bf_nM+"\"");
    int i;
    string buffer;
    buffer="";
    // Each try takes the next value from SEQ and keeps the first name that does not exist: with
    // folder C:\logs, name run, extension txt and SEQ yielding 3, run.3.txt is tried, and if it
    // exists run.4.txt.
    if(_num>=0){
      int pre_SEQ=SEQ.readAndAdd(1);
      for(i=pre_SEQ;i<int.MaxValue;i++){
	buffer=path+buff+bf_nM+"."+pre_SEQ;
	if(bf_E!=null){
	  buffer = buffer + "." + bf_E;
	}
	if(! File.Exists(buffer)){
	  // The chosen number and the name without folder and extension are kept for get_numberPart
	  // and FileMidName.
	  _numberPart=pre_SEQ;
	  _fileMidName=bf_nM+"."+pre_SEQ;
	  break;
	}
	pre_SEQ=SEQ.readAndAdd(1);
      }
    }
    else{
      // Without numbering, folder, name and optional extension are joined as they are, so an
      // existing file is reused.
      buffer=path+buff+bf_nM;
      _fileMidName=bf_nM;
      if(bf_E!=null){
	buffer = buffer + "." + bf_E;
      }
    }
#endregion
    _fullName=buffer;
    // Starts the clock read by fileNameCreatedTime_diff.
    _fullNameTick=KjTime.Now;
    wLog("[createFileName] determined. _fullName=\""+_fullName+"\"");
    return _fullName;
  }
  /// <summary>
  /// Closes the binary reader, text reader and writer and nulls them, ignoring any error.
  /// </summary>
  public void Close(){
    try{
      if(_binR_fs!=null){  _binR_fs.Close();  _binR_fs=null;  }
      if(_readText!=null){ _readText.Close(); _readText=null; }
      if(_writeText!=null){  _writeText.Close();  _writeText=null;  }
    }
    catch{
    }
  }
  /// <summary>
  /// Empties the file by opening it with FileMode.Create; without force an existing file is left as
  /// it is and false is returned. Any error also gives false.
  /// </summary>
  public bool setTrunc(bool force){
    try{
      if(_fullName==null){  createFileName(true);  }
      if(! force && KjFile.Exists(_fullName, false)){  return false;  }
      FileStream f=new FileStream(_fullName, FileMode.Create, FileAccess.Write);
      f.Close();
      return true;
    }
    catch{
    }
    return false;
  }
  //--getter
  public int get_numberPart(){  return _numberPart;  }
  public string get_nameM(){    return _nameM;  }
  public string get_origPath(){  return _origPath;  }
  /// <summary>
  /// Whole seconds between now and when the name was built; 25,000,000 ticks (2.5 s) truncates to
  /// 2.
  /// </summary>
  public int fileNameCreatedTime_diff(){
    DateTime dt=DateTime.Now;
    long timeLoc=dt.Ticks- _fullNameTick;
    timeLoc=timeLoc/TimeSpan.TicksPerSecond;//unit is specified as seconds.
    return (int)timeLoc;
  }
  /// <summary>
  /// Copies the file to a new name in its own folder, closing open streams first, and returns the
  /// new path or null on failure; an existing target is overwritten.
  /// </summary>
  public string copy_inThisDir(string nameParts, bool appendMode){
    this.Close();
    if(_fullName==null){
      createFileName(true);
    }
    KjString ks=new KjString(_fullName);
    string bufF="";
    string bufL="";
    // Splits at the last backslash into folder and name. A name with no folder is copied into the
    // current directory.
    if(ks.LastDivide("\\", null)){
      bufF=ks.DivFormer;
      bufL=ks.DivLatter;
      if(bufL==null){ return null; }
      if(bufF==null){ bufF=""; }
    }
    else{
      bufF=".";
      bufL=ks.String;
    }
    string iBuff="";
    try{
      FileInfo fif=new FileInfo(_fullName);
      // For C:\logs\run.txt, nameParts ".bak" with appendMode gives C:\logs\run.txt.bak, and
      // "old.txt" without it gives C:\logs\old.txt.
      if(appendMode){
        iBuff=bufF+"\\"+bufL+nameParts;
      }
      else{
        iBuff=bufF+"\\"+nameParts;
      }
      fif.CopyTo(iBuff, true);//overwrite mode.
    }
    catch(Exception ex){
      eLog("[rename_inThisDir]",ex);
      return null;
    }
    return iBuff;
  }
  /// <summary>
  /// Repeats copy_inThisDir up to loopN times until KjFile.Exists sees the copy, checking once
  /// right away and once after waitMsec; a loopN of 0 or less makes no attempt and returns null.
  /// </summary>
  public string copy_inThisDir_FORCE(string nameParts, bool appendMode
	,int loopN, int waitMsec)
  {
    int i;
    string copiedFile=null;
    bool rslt;
    wLog("[copy_inThisDir_FORCE] nameParts=\""+nameParts+"\""
      +" loopN="+loopN.ToString()
      +" waitMsec="+waitMsec.ToString()
    );
    rslt=false;
    for(i=0;i<loopN;i++){
      copiedFile=copy_inThisDir(nameParts, appendMode);
      System.Threading.Thread.Sleep(0);
      if(KjFile.Exists(copiedFile, true)){
	rslt=true;
	break;
      }
      System.Threading.Thread.Sleep(waitMsec);
      if(KjFile.Exists(copiedFile, true)){
	rslt=true;
	break;
      }
      wLog("[copy_inThisDir_FORCE]  Retry!");
    }
    if(rslt){
      wLog("[copy_inThisDir_FORCE] OK. Copied to \""+copiedFile+"\" ");
      return copiedFile;
    }
    else{
      eLog("[copy_inThisDir_FORCE] NG! CANNOT Copied to \""+copiedFile+"\" !!"
	, null);
    }
    return null;
  }

  /// <summary>
  /// Renames the file through KjFile.Rename after closing streams and returns its message; text
  /// starting with "NG:" means failure, including any exception. _fullName keeps the old path
  /// afterwards.
  /// </summary>
  public string Rename(string strTo, bool force){
    try{
    Close();
    if(_fullName==null){
      createFileName(true);
      if(_fullName==null){  return "NG: _fullName NULL"; }
    }
    string ret=KjFile.Rename(_fullName, strTo, force);
    if(ret.StartsWith("NG:")){
      return ret;
    }
    return ret;
    }
    catch(Exception ex){
      return "NG: "+ex.ToString();
    }
  }

  /// <summary>
  /// Replaces _fullName with the value of the environment variable envKey as it stands, without
  /// keyword expansion; an unset or empty variable returns false and changes nothing.
  /// </summary>
  public bool useEnvVariable(string envKey){
    string buf=System.Environment.GetEnvironmentVariable(envKey);
    if(buf!=null && buf.Length>0){
      _fullName=buf;
    }
    else{
      return false;
    }
    return true;
  }
  /// <summary>
  /// Attaches the logger used by wLog and eLog and logs the current path as a start marker.
  /// </summary>
  public void set_log( DbgLog s){
    _log=s;
    wLog("[LOGGING START] _fullName=\""+_fullName+"\" ");
  }
  /// <summary>
  /// Writes a tagged message to the attached logger, or returns false when none is attached.
  /// </summary>
  private bool wLog(string str){
    if(_log==null){  return false;  }
    _log.wLog("[KjLog]"+str);
    return true;
  }
  private bool eLog(string str, Exception ex){
    if(_log==null){  return false;  }
    _log.wLog("[!][KjLog]"+str);
    if(ex!=null){ _log.wLog("[!][KjLog] Exception Inf:"+ex.ToString()); }
    return true;
  }

  /// Get "true"-file-name.
  /// <returns>Full name with path.</returns>
  public string FileName{
    // Resolves the path on first use with the folder-creation choice given at construction.
    get{
      if(_fullName==null){
	createFileName(_createDIRyes);
      }
      return _fullName;
    }
  }
  /// FileMidName getter
  public string FileMidName{  get{  return _fileMidName;  }  }
  ///fileName_IN getter
  private string fileName(bool createDirYes){
    // Unlike FileName, the caller picks whether folders are created.
    if(_fullName==null){
      createFileName(createDirYes);
    }
    return _fullName;
  }
  /// Judge whether file existed or not.
  public bool isExists(){
    return KjFile.Exists(FileName, true);
  }
#endregion
#region text_IO_BYTEmode
/// 汚い.Writeが使えるFileStreamに対して、
/// Writeでは文字コード変換ができないので、
/// どうしても.GetBytesが必要.
  public void writeln(string mess){
    // Appends one LF-terminated line in code page 932, opening, writing and closing the file on
    // each call; it does not use _writeText, _enc or _writeText_crlf.
    byte[] data=null;
    if(_fullName==null){
      createFileName(true);
    }
    Encoding enc= Encoding.GetEncoding(932);
    FileStream fos=new FileStream(_fullName,
	FileMode.OpenOrCreate,
	FileAccess.ReadWrite);
    // Seeking to the end after OpenOrCreate turns the write into an append.
    fos.Seek(0, SeekOrigin.End);
    mess=mess+"\n";
    data = enc.GetBytes(mess);
    fos.Write(data, 0, data.Length);
    fos.Flush();
    fos.Close();
  }
#endregion

#region text.Write
#region roundaboutWays
  /// <summary>
  /// Opens for raw byte writes with no encoding line; when creating there is no line ending, and
  /// when appending the ending found in the file is taken.
  /// </summary>
  public bool writeBin_open(bool newlyCreateYes){
    return writeText_open(null, newlyCreateYes, null, false);
  }
  /// <summary>
  /// Truncating open with CRLF endings.
  /// </summary>
  public bool writeText_openAfresh(string enc = null, bool writeEncYes = false){
    return writeText_open(enc, true, "\r\n", writeEncYes);
  }
  /// <summary>
  /// Appending open with CRLF endings.
  /// </summary>
  public bool writeText_openAppend(string enc = null, bool writeEncYes = false){
    return writeText_open(enc, false, "\r\n", writeEncYes);
  }
  public bool writeText_open(string enc, bool newlyCreateYes,
    string crlf_str, bool writeEncYes
  ){
    return writeText_open(enc, newlyCreateYes, crlf_str, writeEncYes, 0);
  }
  /// <summary>
  /// Prepares _writeText for all writers: closes earlier streams, fixes line ending and encoding,
  /// optionally takes the instance mutex, opens the file at its end and optionally writes the
  /// encoding name as the first line. It returns false only when opening or that first write fails.
  /// </summary>
  public bool writeText_open(string enc, bool newlyCreateYes,
    string crlf_str, bool writeEncYes, int useMutexMsec
  ){
    string s="[writeText_open]";
    if(_fullName==null){ createFileName(true); }
    Close();
    int aaa;
FileMode fm;
    // Existence is checked before opening, because FileMode.OpenOrCreate below would create the
    // file and hide that it was new.
    bool exist_yes=isExists();
    _writeText_TABnum=0;
    // When appending with no line ending given, the ending already used in the file is kept.
    if(! newlyCreateYes && crlf_str==null){
      crlf_str=KjFile.detectCRLFstring(_fullName);
    }
    _writeText_crlf=crlf_str;
    if(_writeText_crlf==null){  _writeText_crlf="";  }
    if(newlyCreateYes){	fm=FileMode.Create;    }
    else{	fm=FileMode.OpenOrCreate;   }
    // An explicit encoding name wins; when appending without one, the file's first line is read as
    // the name, matching the line written with writeEncYes; a new file without a name passes null
    // to TextEnc.getEncoding.
    if(enc!=null){  _enc=TextEnc.getEncoding(ref enc);  }
    else{
      if(! newlyCreateYes){ enc=readTopLine(_fullName, true); }
      _enc=TextEnc.getEncoding(ref enc);
    }
    try{
      if(useMutexMsec>0){
	// A mutex that cannot be taken is only logged; the file is opened anyway.
	if(! SetMutex(useMutexMsec)){
	  eLog(s+" SetMutex() ERROR", null);
	}
	else{
	  wLog(s+" SetMutex() OK");
	}
      }
      _writeText=new FileStream(_fullName,
	fm, FileAccess.ReadWrite);
      // Writers continue from the end whatever the mode; after FileMode.Create the end is position
      // 0.
      _writeText.Seek(0, System.IO.SeekOrigin.End);
    }
    catch(Exception ex){
      eLog(s+" System.IO error", ex );
      _writeText=null;
      return false;
    }
    // The encoding line goes in when writeEncYes is set and the file is being truncated or did not
    // exist; appending to an existing file adds nothing, so the name stays only on the first line.
    bool writeEnc_yes=false;
    if(writeEncYes){
      if(newlyCreateYes){
	writeEnc_yes=true;
      }
    }
    if(writeEncYes && ! exist_yes){ writeEnc_yes=true; }
    if(writeEnc_yes){
      // The encoding name, as left by TextEnc.getEncoding, is written through writeText_one as an
      // ordinary line with the line ending chosen above.
      aaa=writeText_one(enc);
      if(aaa<0){ return false; }
      return true;
    }
    return true;
  }
#endregion//roundAbout_ways
/// Write bytes with encoding convertion.
  public void writeText(BindataUtil bu_src, string encType, string nullMember){
    string z;
    byte[] inBuf;
    int inBuf_ind;
    // The loop works on the copy returned by Clone_nM, not on bu_src itself.
    BindataUtil bdu=bu_src.Clone_nM();
    while(true){
      inBuf=null;
      inBuf_ind=-1;
      // Each pass takes the next entry until getTop returns NullIndex; a null entry writes
      // nullMember as a line when one is given and is skipped otherwise.
      int rslt=bdu.getTop(ref inBuf, ref inBuf_ind, true, bdu.NullIndex);
      if(rslt==bdu.NullIndex){ break; }
      if(inBuf==null){
	if(nullMember!=null){
	  writeText_one(nullMember);
	}
	continue;
      }
      // Bytes are decoded from encType by ByteConv.other2Uni and re-encoded with _enc by
      // writeText_one, one line per entry.
      z=ByteConv.other2Uni(encType, inBuf, inBuf_ind);
      writeText_one(z);
    }
  }
  /// returned int-value means num of valid operations.
  public int writeText_withIndex(StringUtil su){
    // numW is filled by StringUtil.writeToFile_withIndex, which is given this instance to write
    // into; a null su writes nothing and returns 0.
    int numW=0;
    if(su==null){ return 0; }
    su.writeToFile_withIndex(this, null, null, ref numW );
    return numW;
  }
  /// write long-text-string with splitting to fix length.
  public void writeText_splitBy(string src, int len){
    // Returns without writing when KjString.isNOZLS is true for src.
    if(KjString.isNOZLS(src))
    {
      return;
    }
    int nowW=-1;
    int gone=0;
    int wholeLen=src.Length;
    // Cuts src into pieces of len characters plus a shorter last piece, each written as its own
    // line: length 10 with len 4 gives 4, 4 and 2. gone grows by nowW each pass, so len has to be
    // at least 1 for the loop to end.
    while(gone<wholeLen){
      //--get a substring
      if(wholeLen<gone+len){ nowW=wholeLen-gone;  }
      else{                  nowW=len;          }
      string wrt=src.Substring(gone, nowW);
      writeText_one(wrt);
      gone=gone+nowW;
    }
  }
  /// <summary>
  /// Hands writing to StringUtil.writeToFile_rev with the optional appender; -1 for a null su,
  /// otherwise the count it reports.
  /// </summary>
  public int writeText_rev(StringUtil su, string appender = null){
    int numW=0;
    if(su==null){ return -1; }
    su.writeToFile_rev(this, appender, out numW);
    return numW;
  }
  /// <summary>
  /// Returns 0 for an empty list or when writeToFile throws, including for a null su; otherwise the
  /// count comes from writeToFile.
  /// </summary>
  public int writeStringUtil(StringUtil su, string appender = null){
    try{
      int ret=0;
      if(su.Length<1){  return 0;  }
      su.writeToFile(this, appender, ref ret);
      return ret;
    }catch{}
    return 0;
  }
  /// <summary>
  /// Same hand-off for Uint32Util; a null argument writes nothing and returns 0.
  /// </summary>
  public int writeText(Uint32Util i32u, string appender){
    int numW=0;
    if(i32u==null){ return 0; }
    i32u.writeToFile(this, appender, ref numW);
    return numW;
  }
  /// <summary>
  /// ar_nxt and rtvSep are passed by ref on every getSequencial call, so they carry state from one
  /// call to the next; each entry is written as a line, and the total bytes written are returned.
  /// </summary>
  public int writeText_sequencial(StringUtil su){
    int[] ar_nxt=null;
    string cont;
    int numW=0;
    int rtvSep=-1;
    while(su!=null){
      if(! su.getSequencial(
	ref ar_nxt, ref rtvSep, out cont)){  break;  }
      // The loop stops when getSequencial reports false, ar_nxt is null or a write returns a
      // negative code.
      if(ar_nxt==null){  break;  }
      // A null entry is written as an empty line.
      if(cont==null){   cont="";  }
      int w=writeText_one(cont);
      if(w<0){   break;   }
      numW+=w;
    }//loop end
    return numW;
  }
#region direct_binary_output
#region write_file
  /// Write the whole contents of another file as binary.
  public int writeBin_fromFile(string fname_bin){
    // Copies another file into the open _writeText in 10000-byte chunks and returns the bytes
    // copied, or 0 when the source cannot be opened; writeText_open must have run first.
    int numWrote=0;
    KjLog log1=new KjLog(fname_bin, false);
    if(! log1.readBin_open()){  return 0;  }
    byte[] buff=new byte[10000];
    while(true){
      int numRead=log1.readBin_read(buff.Length, ref buff);
      // readBin_read returns -1 at the end of the source and also on error, after closing its
      // stream.
      if(numRead<0){  break;  }
      try{
	_writeText.Write(buff, 0, numRead);
	numWrote+=numRead;
      }catch{}
    }
    log1.Close();
    return numWrote;
  }

/// Write file with UTF-8: data-bytes are converted via UTF-8.
/// If you want Unicode, please use writeText_open() instead of it.
  public int writeBin_asUtf8(string unicode_str){
    try{
      // Converts to UTF-8 bytes and writes them raw without a line ending; empty output or any
      // error returns 0.
      byte[] bdata=ByteConv.ToUtf8(unicode_str);
      if(bdata.Length<1){  return 0;  }
      return writeBin_one(bdata, bdata.Length);
    }catch{}
    return 0;
  }
  public int writeBin_asASCII(string unicode_str){
    try{
      // ASCII counterpart: bytes from ByteConv.ToAscii, no line ending, 0 for empty output or
      // error.
      byte[] bdata=ByteConv.ToAscii(unicode_str);
      if(bdata.Length<1){  return 0;  }
      return writeBin_one(bdata, bdata.Length);
    }catch{}
    return 0;
  }
  public int writeBin_one(byte[] data){
    // -1 for null; otherwise the whole array is written.
    if(data==null){  return -1;  }
    return writeBin_one(data, data.Length);
  }
  public int writeBin_one(byte[] data, int sz){
    int rslt=0;
    // Writes the first sz bytes and returns sz, or 0 when the arguments are not usable or the
    // write throws, for example with no open stream.
    if(data!=null && sz>0){
      try{
	_writeText.Write(data, 0, sz);
	rslt=sz;
      }catch{}
    }
    return rslt;
  }
  public int writeBin_one(byte[] data, int writeSize, int startIndex){
    int rslt=0;
    // Writes writeSize bytes from startIndex; the same 0-on-failure rule applies.
    if(data!=null && writeSize>0 && startIndex>=0){
      try{
        _writeText.Write(data, startIndex, writeSize);
	rslt=writeSize;
      }catch{}
    }
    return rslt;
  }
  public int writeBin_one(KjByte kjb){
    // Writes the KjByte's window, Length bytes from StartPos.
    if(kjb==null || kjb.Length<1){ return 0; }
    return writeBin_one(kjb.Buffer, kjb.Length, kjb.StartPos);
  }

  /// <summary>
  /// Writes every record of bu in order, each followed by the ASCII bytes of apd_asciiImage when
  /// given, and returns the total bytes written.
  /// </summary>
  public int writeBin(BindataUtil bu, string apd_asciiImage)
  {
    int r=0;
    if(bu==null){ return 0; }

    int r_num=bu.Length;
    if(r_num<1){ return 0; }
    byte[] apd_ascBytes=null;
    if(KjString.notNOZLS(apd_asciiImage)){
      apd_ascBytes=ByteConv.ToAscii(apd_asciiImage);
    }
    int rNo=-1, vSz=0;
    byte[] rBuf=null;
    for(
       BindataUtil abdu=bu, abdu_nxt=null; abdu!=null; abdu=abdu_nxt
    ){
      // fetchNext is given abdu and fills abdu_nxt, so the loop moves on to the BindataUtil it
      // names, ending on NullIndex or a null next.
      int rst=abdu.fetchNext(ref rNo, ref rBuf, ref vSz, ref abdu_nxt);
      if(rst==abdu.NullIndex){ break; }
      r+=writeBin_one(rBuf, vSz);
      if(apd_ascBytes!=null){
	r+=writeBin_one(apd_ascBytes);
      }
    }
    return r;
  }
#endregion
#endregion
#region convert_handle
/// 汚い.Writeが使えるFileStreamに対して、
/// Writeでは文字コード変換ができないので、
/// どうしても.GetBytesが必要.
  public bool writeXml_eTag(string elem_str){
    // Closes the innermost open element; it has to pair with an earlier writeXml_sTag for the
    // indentation to come back.
    return writeXml__tag(true, elem_str, null);
  }
  public bool writeXml_sTag(string elem_str, string options = null){
    return writeXml__tag(false, elem_str, options);
  }
  /// <summary>
  /// Builds one indented tag line and writes it through _enc with the line ending; false for a null
  /// element name or when _writeText is not open.
  /// </summary>
  private bool writeXml__tag(bool eTagYes, string elem_str, string options){
    //--Prepare
    byte[] out_src=null;
    if(elem_str==null){  return false;  }
    int i;
    KjString ks=new KjString(elem_str);
    // '<' and '>' in element names become "_lt_" and "_gt_"; writeXml_getOrigTag turns them back.
    ks.swap_str('<', "_lt_", true);
    ks.swap_str('>', "_gt_", true);
    elem_str=ks.ToString();
    if(_writeText==null){
      eLog("[writeText_one]  _writeText is null.", null);
      return false;
    }
    string s="";
    // End tags lower the depth before indenting and start tags raise it after, so sTag a, sTag b,
    // eTag b, eTag a writes "<a>", "  <b>", "  </b>", "</a>".
    if(eTagYes){ _writeText_TABnum--;
      for(i=0;i<_writeText_TABnum;i++){
	s=s+"  ";
      }
      s=s+"</"+elem_str+">";
    }else{
      for(i=0;i<_writeText_TABnum;i++){
	s=s+"  ";
      }
      if(options!=null){
	s=s+"<"+elem_str+" "+options+">";
      }else{
	s=s+"<"+elem_str+">";
      }
      _writeText_TABnum++;
    }
    // An unmatched end tag cannot push the depth below 0; indentation restarts at column 0.
    if(_writeText_TABnum<0){ _writeText_TABnum=0; }
    //--decide CR-LF
    _writeText.Seek(0, System.IO.SeekOrigin.End);
    if(_writeText_crlf!=null){
      out_src=_enc.GetBytes(s+_writeText_crlf);
    }else{
      out_src=_enc.GetBytes(s);
    }
    if(out_src!=null){
      _writeText.Write(out_src, 0, out_src.Length);
    }
    return true;
  }
  public bool writeXml_tag(string elem_str, string conte_str){
    return writeXml_tag(elem_str, conte_str, false);
  }
  /// <summary>
  /// Writes one indented element with escaped text on a single line at the current depth, without
  /// changing the depth; false for null arguments or a closed writer.
  /// </summary>
  public bool writeXml_tag(string elem_str, string conte_str, bool useCdata){
    //--Prepare
    byte[] out_src=null;
    if(elem_str==null || conte_str==null){  return false;  }
    int i;
    KjString ks=new KjString(elem_str);
    ks.swap_str('<', "_lt_", true);	//--escape
    ks.swap_str('>', "_gt_", true);	//--escape
    elem_str=ks.String;
    ks=new KjString(conte_str);
    // '&' is escaped first so the entities made next are not escaped again: a<b&c becomes
    // a&lt;b&amp;c.
    ks.swap_str('&', "&amp;", true);
    ks.swap_str('<', "&lt;", true);
    ks.swap_str('>', "&gt;", true);
    ks.swap_str('\'', "&apos;", true);
    ks.swap_str('"', "&quot;", true);
    // With useCdata the text is still entity-escaped, and "]]" becomes "&eoc;" so the content
    // cannot contain the CDATA end marker.
    if(useCdata){
      ks.Replace("]]", "&eoc;", true);
    }
    conte_str=ks.String;
    if(_writeText==null){
      eLog("[writeXml_tag]  _writeText is null.", null);
      return false;
    }
    string s="";
    for(i=0;i<_writeText_TABnum;i++){
      s=s+"  ";
    }
    if(! useCdata){
      s=s+"<"+elem_str+">"+conte_str+"</"+elem_str+">";
    }else{
      s=s+"<"+elem_str+"><![CDATA["+conte_str+"]]></"+elem_str+">";
    }
    //--decide CR-LF
    _writeText.Seek(0, System.IO.SeekOrigin.End);
    if(_writeText_crlf!=null){
      out_src=_enc.GetBytes(s+_writeText_crlf);
    }else{
      out_src=_enc.GetBytes(s);
    }
    if(out_src!=null){
      _writeText.Write(out_src, 0, out_src.Length);
    }
    return true;
  }
  /// <summary>
  /// Reverses the element-name escaping done by the tag writers.
  /// </summary>
  public static string writeXml_getOrigTag(string conte){
    KjString ks=new KjString(conte);
    ks.Replace("_lt_", "<", true);
    ks.Replace("_gt_", ">", true);
    return ks.ToString();
  }
  /// <summary>
  /// Reverses &amp;lt;, &amp;gt; and &amp;amp; only, &amp;amp; last so "&amp;amp;lt;" comes back as
  /// "&amp;lt;" and not "&lt;"; &amp;apos;, &amp;quot; and &amp;eoc; stay as written.
  /// </summary>
  public static string writeXml_getOrigContents(string conte){
    KjString ks=new KjString(conte);
    ks.Replace("&lt;", "<", true);
    ks.Replace("&gt;", ">", true);
    ks.Replace("&amp;", "&", true);
    return ks.ToString();
  }

  /// <summary>
  /// Maps an encoding name to the spelling written into the XML declaration by finding a substring
  /// in its lower-cased form: a name containing "shift-jis" or "shift_jis" gives Shift_JIS, and an
  /// unmatched name is upper-cased.
  /// </summary>
  private string get_IANAstring(string localName){
    string IANA=null;
    localName=localName.ToLower();
    if(localName!=null){
      // "utf-8" is tested before "utf-16", and the first match wins.
      if(localName.IndexOf("utf-8")>=0){ IANA="UTF-8";    }
      else if(localName.IndexOf("iso-2022-jp")>=0){ IANA="ISO-2022-JP"; }
      else if(localName.IndexOf("shift_jis")>=0){ IANA="Shift_JIS";   }
      else if(localName.IndexOf("euc-jp")>=0){ IANA="EUC-JP";    }
      else if(localName.IndexOf("utf-16")>=0){ IANA="UTF-16";    }
      else if(localName.IndexOf("shift-jis")>=0){ IANA="Shift_JIS";   }
      else{ IANA=localName.ToUpper();  }
    }
    return IANA;
  }
  public int writeText_XmlHeader(){
    // Needs writeText_open first, since the name comes from _enc; the declaration is written as an
    // ordinary line.
    string webName=get_IANAstring(_enc.WebName);
    int ret=writeText_one("<?xml version=\"1.0\" encoding=\""
      +webName+"\" ?>");
    return ret;
  }
  /// Write message string without adding line delimitor.
  public int writeText_noCRLF(string mess){
    // Writes mess encoded with _enc and no line ending; returns the bytes written, 0 for empty
    // text, -1 with no open writer, -2 for null and -3 when encoding fails.
    string s="[writeText_noCRLF]";
    byte[] buff=null;
    if(_writeText==null){
      eLog(s+" _writeText is null", null);
      return -1;
    }
    if(mess==null){
      eLog(s+" mess is null", null);
      return -2;
    }
    if(mess.Length<1){  return 0;  }
    
    try{
      buff=_enc.GetBytes(mess);
    }catch{}
    if(buff!=null){
      _writeText.Seek(0, System.IO.SeekOrigin.End);
      _writeText.Write(buff, 0, buff.Length);
      return buff.Length;
    }
    else{
      eLog(s+" _enc unmatch", null);
      return -3;
    }
  }
  /// <summary>
  /// Writes mess plus the stored line ending and returns the bytes written; -2 for null, and -4
  /// when encoding or writing fails, for example before writeText_open. It does not seek, so it
  /// writes at the position left by writeText_open and earlier writes.
  /// </summary>
  public int writeText_one(string mess){
    if(mess==null){  return -2;  }
    byte[] buff=null;
    //--decide CR-LF
    if(_writeText_crlf!=null){
      try{	buff=_enc.GetBytes(mess+_writeText_crlf); }
      catch{}
    }
    else{
      // Only without a line ending does empty text write nothing and return 0; with one, an empty
      // mess still writes the ending.
      if(mess.Length<1){  return 0;  }
      try{	buff=_enc.GetBytes(mess);  }
      catch{}
    }
    try{
      _writeText.Write(buff, 0, buff.Length);
      return buff.Length;
    }catch{}
    return -4;
  }
  /// <summary>
  /// Prefixes mess with date and time strings from KjTime.convTicksToString(-1, "//", "::") and the
  /// spacer, then writes it as one line; "00/00/00 00:00:00" is used when no strings come back.
  /// </summary>
  public int writeText_one_withDate(string mess, string spacer){
    StringBuilder sb=new StringBuilder(256);
    string[] arS=KjTime.convTicksToString(-1, "//", "::");
    if(arS==null){
      sb.Append("00/00/00 00:00:00");
    }
    else{
      sb.Append(arS[0]);
      sb.Append(' ');
      sb.Append(arS[1]);
    }
    sb.Append(spacer);
    sb.Append(mess);
    return writeText_one(sb.ToString());
  }
#region convert_to_Base64
  /// <summary>
  /// Hands the resolved path to KjFile.get_fInfStrings.
  /// </summary>
  public string[] get_fInfStrings(){
    return KjFile.get_fInfStrings(FileName);
  }
  /// FileOut, written data is converted from Base64-String-image.
/// write-mode is overwrite or newly-create.
  public int writeBinData_base64(string unicode_string, bool newlyCreateYes)
  {
    // Decodes Base64 and writes the bytes through writeBinData; empty or undecodable text still
    // opens or truncates the file with zero bytes, returning 0 or -3.
    string s="[writeBinData_base64]";
    byte[] bindata=null;
    if(KjString.isNOZLS(unicode_string)){
      bindata=new byte[0];
      writeBinData(bindata, 0, 0, newlyCreateYes);
      return 0;
    }
    // Tries the whole text, then with 1 to 5 trailing characters cut off, keeping the first that
    // decodes: "QUJDx" fails as it is and decodes as "QUJD" with one character cut.
    for(int i=0;i<6;i++){
      bindata=null;
      try{
	if(i==0){
	  bindata=System.Convert.FromBase64String(unicode_string);
	}
	else{
	  bindata=System.Convert.FromBase64String(unicode_string.Substring(0, unicode_string.Length-i));
	}
      }catch(Exception ex){
	eLog(s+"["+i+"] try NG,", ex);
      }
      if(bindata!=null){ break; }
    }
    if(bindata==null){
      bindata=new byte[0];
      writeBinData(bindata, 0, 0, newlyCreateYes);
      return -3;
    }
    return writeBinData(bindata, 0, bindata.Length, newlyCreateYes);
  }
#endregion
  /// <summary>
  /// An empty or null KjByte writes nothing but still truncates the file, since newlyCreateYes is
  /// true; otherwise the window replaces any existing content.
  /// </summary>
  public int writeBinData(KjByte kjb){
    if(kjb==null || kjb.Length<1){
      byte[] d=new byte[1];
      return writeBinData(d, 0, 0, true);
    }
    return writeBinData(kjb.Buffer, kjb.StartPos, kjb.Length, true);
  }
  public int writeBinData(byte[] data, bool newlyCreateYes)
  {
    // A null array still opens or truncates the file and writes nothing.
    if(data==null){
      return writeBinData(data, 0, 0, newlyCreateYes);
    }
    return writeBinData(data, 0, data.Length, newlyCreateYes);
  }
  /// <summary>
  /// Opens the file itself, apart from _writeText, writes sz bytes from offs and closes it again;
  /// newlyCreateYes truncates, otherwise the bytes are appended. Returns sz, -1 when the file
  /// cannot be opened and -2 when the write fails.
  /// </summary>
  public int writeBinData(byte[] data, int offs, int sz, bool newlyCreateYes)
  {
    string s="[writeBinData]";
    bool create_yes=false;
    FileStream fosL=null;
    if(_log!=null){ s=s+"["+_fullName+"]"; }
    if(_fullName==null){
      createFileName(true);
    }
    create_yes=false;
    if(! newlyCreateYes){
      //--this FileMode.OpenOrCreate means "Open", but for double-layered.
      //--if not used this double-layer setting, it not opened, for making a new-file.
      try{
	fosL=new FileStream(_fullName,
	  FileMode.OpenOrCreate, FileAccess.ReadWrite);
	fosL.Seek(0, System.IO.SeekOrigin.End);
	create_yes=true;
      }catch(Exception ex){
	eLog(s,ex);
      }
    }
    else{
      try{
	fosL=new FileStream(_fullName,
	  FileMode.Create, FileAccess.Write);
	create_yes=true;
      }catch(Exception ex){
	eLog(s,ex);
      }
    }
    if(! create_yes){
      eLog(s+" ? new System.IO.FileStream()", null);
      return -1;
    }
    else{
      create_yes=true;
    }
    if(fosL!=null){
      // A null array skips the write but the result is still sz.
      if(data!=null){
	try{
	  fosL.Write(data, offs, sz);
	}
	catch{
	  create_yes=false;
	}
      }
      try{  fosL.Flush();  }     catch{}
      try{  fosL.Close();  }     catch{}
      fosL=null;
    }
    if(! create_yes){
      return -2;
    }
    return sz;
  }
#endregion
#endregion//end of writeText

#region count_and_get_string_with_CRLF
  /// 指定ファイルの文字コードを取得
  public static TextEnc.EncodingDefinication get_encType_ofFile(
    string fname, bool firstLineOnly
    , out string encType, out int codePage
  )
  {
    // Finds a file's encoding in three steps: an encoding name in its first 4096 bytes read as
    // ASCII, then an "enc=" part of the file name, then byte-pattern detection by TextEncDetect.
    // Only the first step returns a style other than None; when all fail, encType is null and
    // codePage -1.
    encType=null;
    codePage=-1;
    try{
      KjLog log=new KjLog(fname, false);
      log.readBin_open();
      byte[] buff=new byte[4096];
      int rSz=log.readBin_read(buff.Length, ref buff);
log.Close();
      string str=ByteConv.Ascii2Uni(buff, rSz);
      if(KjString.isNOZLS(str) && str==null){ str=""; }
      if(firstLineOnly){
	// With firstLineOnly only the first non-empty line is searched; when splitting finds none, the
	// whole text is kept.
	string[] arS=str.Split(KjString.CrLfChars, 3, System.StringSplitOptions.RemoveEmptyEntries );
	if(arS!=null && arS.Length>0 && arS[0]!=null && arS[0].Length>0){
	  str=arS[0];
	}
      }
      // str is passed by ref, and str as left by TextEnc.getEncodeInt is what comes back in
      // encType.
      TextEnc.EncodingDefinication i=TextEnc.getEncodeInt(ref str, out codePage,
	false);
      if(codePage>=0){
	encType=str;
	return i;
      }
      //--Can't detect by contents 
      encType=getEnctype_byFilename_strict(fname, out codePage);
      if(encType!=null){	return TextEnc.EncodingDefinication.None;  }
      //--Descition has failed.
      codePage=TextEncDetect.get_codePage(buff, rSz, out encType);
      if(codePage>=0){
	return TextEnc.EncodingDefinication.None;
      }
      encType=null;
      codePage=-1;
      return TextEnc.EncodingDefinication.None;
    }catch{}
    encType=null;
    codePage=-1;
    return TextEnc.EncodingDefinication.None;
  }
  /// 対象ファイルを開いて, enc文字コードを自動判定する.
  public static string get_encTypeGuess_F(
      string fname, string def
  ){
    // Reads the first 1024 bytes as ASCII and looks for an encoding name with get_encTypeGuess;
    // def comes back when nothing is recognized.
    KjLog log=new KjLog(fname, false);
    log.readBin_open();
    byte[] buff=new byte[1024];
    int rSz=log.readBin_read(buff.Length, ref buff);
log.Close();
    string str=ByteConv.Ascii2Uni(buff, rSz);
    string retEnc=def;
    int retINT=-1;
    if(get_encTypeGuess(str, ref retEnc, ref retINT)){
      return retEnc;
    }
    return def;
  }
  public static bool get_encTypeGuess(string str, ref string encType, ref int codePage){
    // Overload without a trace buffer.
    StringBuilder sb=null;
    return get_encTypeGuess(str, ref encType, ref codePage, ref sb);
  }
  /// 指定文字列から文字コードを推測.
  /// 最初に一致したものを返却.
  public static bool get_encTypeGuess(string str,
	ref string encType, ref int codePage,
  	ref StringBuilder sb)
  {
    // Splits the lower-cased text into words and returns the first whose TextEnc.getEncodeInt
    // check gives a code page of 0 or more; sb, when given, collects a trace.
    string s="[get_encTypeGuess]";
    if(sb!=null){
      sb.Append(s); sb.Append(KjString.str_Enter); sb.Append(KjString.CrLf);
    }
    if(KjString.isNOZLS(str)){
      if(sb!=null){
	sb.Append(s); sb.Append(" 'str' is NOZLS\r\n");
      }
      return false;
    }
    str=str.ToLower(System.Globalization.CultureInfo.InvariantCulture);
    KjString ks=new KjString(str);
    // '=' and '"' are separators but '-' and '.' are not, so encoding="UTF-8" yields the words
    // encoding and utf-8 unbroken; at most 4000 words are taken.
    StringUtil su=ks.split(" \t\"=;<>:,'\\()/\r\n@?!#$%&[]{}", 4000, false, false);
    int len=su.Length;
    if(sb!=null){
      sb.Append(s); sb.Append(" Length="+len+"\r\n");
    }
    int rNo=-1; string cont=null;
    for(StringUtil r=su, r_nxt=null; r!=null; r=r_nxt){
      int rst=r.fetchNext(ref rNo, ref cont, ref r_nxt);
      if(rst==su.NullIndex){ break; }
      int insideINT;
      TextEnc.getEncodeInt(ref cont, out insideINT, true);
      if(insideINT>=0){
	if(sb!=null){
	  sb.Append(s+" detected \"");
	  sb.Append(cont);	
	  sb.Append("\"");
	  sb.Append(KjString.CrLf);
	}
	encType=cont;
	codePage=insideINT;
	return true;
      }
    }
    if(sb!=null){  sb.Append(s+KjString.str_End
      +" (NotFound)"+KjString.CrLf);
    }
    return false;
  }
#endregion

#region text.Read
/// 指定文字コードがnullなら, ファイルの先頭行から文字コードを取得.
/// 先頭行は消費される.
  public bool readText_open(string encType = null){
    // Opens _readText for ReadLine; with no encType given, the first line is read as the encoding
    // name and then skipped, so ReadLine starts at the data.
    bool skipTopLineReading_yes=false;
    Close();
    if(_fullName==null){
      createFileName(true);
    }
    if(encType==null){
      encType=readTopLine(_fullName, true);
      skipTopLineReading_yes=true;
    }
    Encoding enc=TextEnc.getEncoding(ref encType);
    try{
      _readText=new StreamReader(_fullName, enc);
    }catch{
      _readText=null;
    }
    if(_readText==null){  return false;  }
    if(skipTopLineReading_yes){
      ReadLine();
    }
    return true;
  }
  /// <summary>
  /// Returns the next line without its line ending, or null at the end or when no reader is open.
  /// </summary>
  public string ReadLine(){
    try{
      if(_readText.Peek()!=-1){  return _readText.ReadLine();  }
    }catch{}
    return null;
  }

  /// Parse byte-strings, extract a line.
  /// oneLine_ends is index, from ([0x0d : 0x0a, 0x0d, 0x0a])
  /// returned array includes these.
  /// if not detect line-end... nextRet_index is -1.
  public unsafe byte[] get_oneLine(byte[] data, int dataSz, int offset
  , out int nextIndex){
    // Returns the bytes from offset up to but not including the first CR or LF, and sets nextIndex
    // just past the line ending; CR LF and LF CR each count as one two-byte ending.
    int numValid=0;
    bool delimFound=false;
    nextIndex=-1;
    if(data==null){  return null;  }
    // A dataSz outside 0..data.Length means the whole array; an offset at or past it gives null.
    if(dataSz>data.Length || dataSz<0){
      dataSz=data.Length;
    }
    if(dataSz<=offset){ return null; }

    fixed(byte* startP=&data[offset],
	endP=&data[dataSz-1]
    ){
      // Scans until a CR or LF or the byte at dataSz-1; numValid counts the bytes before the
      // ending.
      for(byte* b1=startP;;b1++){
	if(*b1==0x0d || *b1==0x0a){  delimFound=true;  break; }
	numValid++;
	if((ulong)b1>=(ulong)endP){ break; }
      }
    }
    //--copy
    byte[] dRet=new byte[numValid];
    if(numValid>0){  System.Array.Copy(data, offset, dRet, 0, numValid);  }
    // "ab\r\nc" from offset 0 returns "ab" with nextIndex 4, and "ab\nc" gives 3; no ending, or a
    // CR as the very last byte, leaves nextIndex at -1.
    if(delimFound){
      int adr=-1;
      fixed(
	  byte* ePos1=&data[offset+numValid],
	  endP=&data[dataSz-1]
      ){
	if(*ePos1==0x0d){
	  if((ulong)(ePos1+1)<=(ulong)endP){
	    if(*(ePos1+1)==0x0a){
	      adr=2;
	    }
	    else
	      {  adr=1;  }
	  }
	}
	else if((ulong)(ePos1+1)<=(ulong)endP){
	  if(*(ePos1+1)==0x0d){
	    adr=2;
	  }
	  else
	    {  adr=1;  }
	}
	else{  adr=1;  }
      }
      if(adr>0){
        nextIndex=offset+numValid+adr;
      }
    }
    return dRet;
  }

/// <summary> read file content with getting file-encoding type automatically. If contents is short, or few,
/// UTF-8 is selected as default.</summary>
  public TextEnc.EncodingDefinication readFileContents(
    ref string contents,
    ref string encType,
    ref int codePage
  ){
    // Reads the whole file, picks an encoding and decodes it into contents, returning the style
    // found by get_encType_ofFile. The encoding comes from get_encType_ofFile, else from a name
    // found in the first 2048 bytes, then from the file name, and finally UTF-8 (65001); on empty
    // content a file-name step that finds nothing leaves encType and codePage as passed in.
    string s="[readFileContents]";
    try{
    if(_fullName==null){  createFileName(true);  }
    //--Read all
    if(_log!=null){
      wLog(s+" ReadFile() START");
    }
    FileStream fstr=null;
    byte[] data=null;
    int readBuffSz=-1;
    try{
      long fullFileSize=KjFile.Size(_fullName);
      // FileShare.ReadWrite lets the file be read while another handle has it open for writing;
      // the size is taken before opening and the buffer is sized to it.
      fstr=new FileStream( _fullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite );
      System.Runtime.InteropServices.HandleRef hr=
	new System.Runtime.InteropServices.HandleRef(fstr, fstr.Handle);
      data=new byte[fullFileSize];
      KjIopK32.overLapped op=new KjIopK32.overLapped();
      // The read goes through KjIopK32.ReadFile on the stream handle; readBuffSz receives the byte
      // count it reports.
      KjIopK32.ReadFile(hr, data, (int)fullFileSize, out readBuffSz, ref op);
    }catch{}
    try{  fstr.Close();  }catch{}
    if(_log!=null){
      wLog(s+" ReadFile() END, readBuffSz="+readBuffSz);
    }
    int codePage_;
    string encTypeHint;
    TextEnc.EncodingDefinication enc1 = get_encType_ofFile(_fullName
      , false, out encTypeHint, out codePage_);
    if(codePage_>=0){
      codePage=codePage_;
      encType=encTypeHint;
    }
    else{
// detect encoding-type parsing the contents.
      byte[] ar=new byte[2048];
      // At most 2048 read bytes are scanned for an encoding name.
      int arSz=readBuffSz;
      if(arSz>2048){ arSz=2048; }
      System.Array.Copy(data, 0, ar, 0, arSz);
      string conte=ByteConv.Ascii2Uni(ar, arSz);
      if(KjString.isNOZLS(conte)){
        encTypeHint=getEnctype_byFilename(_fullName, out codePage_);
	if(encTypeHint!=null){
	  codePage=codePage_;
	  encType=encTypeHint;
	}
      }
      else{
        encTypeHint=null;
        codePage_=-1;
        if(get_encTypeGuess(conte, ref encTypeHint, ref codePage_)){
	  codePage=codePage_;
	  encType=encTypeHint;
        }
        else{
          encTypeHint=getEnctype_byFilename(_fullName, out codePage_);
	  if(encTypeHint!=null){
	    codePage=codePage_;
	    encType=encTypeHint;
	  }
	  else{
	      // Default Setting
	      codePage=65001;
	      encType="UTF-8";
	  }
        }
      }
    }
    //--ConvertToString using encType
    int offs=0;
    // For the Style_KJS style the first line is left out: offs starts at the first LF, or CR when
    // there is none, and is moved on by KjByte.indexOutOf with the CR/LF set; a negative position
    // at either step gives empty contents.
    if(enc1==TextEnc.EncodingDefinication.Style_KJS){
      offs=KjByte.indexOf(data, "\n");
      wLog( s+" index of \\n is: "+offs);
      if(offs<0){
	offs=KjByte.indexOf(data, "\r");
	wLog( s+" index of \\r is: "+offs);
      }
      if(offs<0){
	contents="";
	wLog( s+KjString.str_End
	  +" (nxtPos="+offs+", empty)");
	return enc1;
      }
      offs=KjByte.indexOutOf(data, offs, readBuffSz, KjString.CrLf);
      if(offs<0){
	contents="";
	wLog( s+KjString.str_End
	  +" (empty, code="+offs+")");
	return enc1;
      }
    }
    // Decodes from offs up to readBuffSz with the chosen encType; null becomes "".
    contents=ByteConv.other2Uni(encType, data, offs, readBuffSz );
    if(contents==null){
      contents="";
      wLog( s+" other2Uni() returned null" );
    }
    wLog( s+KjString.str_End );
    return enc1;
    }
    catch(Exception ex){
      eLog(s, ex);
    }
    return TextEnc.EncodingDefinication.None;
  }
  /// <summary>
  /// Returns the file's MD5 hash from EncDec.get_MD5hash_ofFile, which also receives x2X2 by ref.
  /// </summary>
  public byte[] md5Hash(ref string x2X2){
    if(_fullName==null){  createFileName(false);  }
    return EncDec.get_MD5hash_ofFile(_fullName, ref x2X2);
  }
/// same as readFile, but encoding-type is detected automatically.
/// StreamReader-class is simply used. Not ReadFile-Win-API.
  public StringUtil readFile_flags(KjLog.rMode flags
    , int mutexWaitMsec = 0
  ){
    // Reads the file as lines using the encoding named on its first line, optionally under the
    // instance mutex, and applies the rMode flags through readFile_variations; the result is null
    // when nothing was read unless DummyIfEmpty asks for an empty list.
    string s="[readFile_flags]";
    string encType=null;
    if(_fullName==null){   createFileName(false);	}
    wLog(s+" _fullName=\""+_fullName+"\"");
    if((flags & KjLog.rMode.useMutex) == KjLog.rMode.useMutex){
      // A useMutex request with no wait given waits up to 20000 ms; a failed SetMutex does not
      // stop the read.
      if(mutexWaitMsec<1){  mutexWaitMsec=20000;  }//--about 20 sec
      SetMutex(mutexWaitMsec);
    }
    // The encoding always comes from the first line, but that line stays in the result unless
    // removeTop or NS is set.
    encType=readTopLine(_fullName, true);
    if(encType==null){ eLog(s+" readTopLine() returned null. "+_fullName, null); }
    wLog(s+" Got enc=\""+encType+"\"");
    StringUtil su=readFile_variations(encType, flags);
    // Only autoRelease frees the mutex here, so useMutex alone leaves it held until UnsetMutex,
    // remove or the finalizer; useAutoMutex sets both bits.
    if((flags & KjLog.rMode.autoRelease ) == KjLog.rMode.autoRelease){
      UnsetMutex();
    }
    if(su==null){
      if((flags & KjLog.rMode.DummyIfEmpty) == KjLog.rMode.DummyIfEmpty){
	su=new StringUtil(null, 0);      }
      return su;
    }
    if((flags & KjLog.rMode.reNumber) == KjLog.rMode.reNumber){
      // reNumber calls su.count(0) on the list read.
      su.count(0);
    }
    if((flags & KjLog.rMode.DummyIfEmpty) != KjLog.rMode.DummyIfEmpty){
      if(su.Length<1){	return null;   }
    }
    return su;
  }
/// Same as readFile_flags(), but specific-encoding might be used. It needs to decode,
///  old .NET is unstable.
  public StringUtil readFile(string encType
	, bool createDummyYES
	, string encTypeHint
	 , char[] delimiters)
  {
    // Reads all lines with a given encoding, or with one guessed from the first 1024 bytes when
    // encType is empty, the hint defaulting to UTF-8. Without createDummyYES a missing file or an
    // empty result gives null.
    string s="[readFile]";
    StringUtil su=null;
    if(_fullName==null){
      createFileName(false);
    }
    StreamReader sr;
    bool defined=false;
    try{
      if(File.Exists(_fullName)){ defined=true; }
    }catch{}
    if(! defined){
      wLog(s+" No File. \""+_fullName+"\" createDummy="+createDummyYES);
      if(createDummyYES){
	su=new StringUtil(null, 0);     }
      return su;
    }
    if(KjString.isNOZLS(encType)){
      if(KjString.isNOZLS(encTypeHint)){
        encTypeHint="UTF-8";
      }
      encType=get_encTypeGuess_F(_fullName, encTypeHint);
    }
    Encoding enc=TextEnc.getEncoding(ref encType);
    wLog(s+" Got Text.Encoding instance of \""+encType+"\"");
    try{
      sr=new StreamReader(_fullName, enc);
    }
    catch(Exception ex){
      eLog(s+" ? StreamReader()", ex);
      sr=null;
    }
    if(sr==null){
      if(createDummyYES){
	su=new StringUtil(null, 0);     }
      return su;
    }
    su=new StringUtil(null, 0);
    while(sr.Peek() != -1){
string z;
      try{
	z=sr.ReadLine();
      }catch{
	z=null;
      }
      if(z==null){  break;  }
      // Each line is cut at its first delimiter character: with delimiters {'#'}, "a=1 # note" is
      // stored as "a=1 ".
      if(delimiters!=null){
	int ind=z.IndexOfAny(delimiters);
	if(ind>=0){
	  z=z.Substring(0,ind);
	}
      }
      su.add(z);
    }//while-loop-end
    if(sr!=null){
      try{  sr.Close();  }catch{}  sr=null;
    }
    if(! createDummyYES){  if(su.Length<1){  return null;  }  }
    return su;
  }
  public StringUtil readFile(string encType
	, bool createDummyYES
	, string encTypeHint)
  {
    return readFile(encType, createDummyYES, encTypeHint, null);
  }
  public StringUtil readFile_variations(string encType, KjLog.rMode flags)
  {
    // Reads lines in encType and filters them by flags; a missing or unopenable file, or no lines
    // left, gives null unless DummyIfEmpty.
    string s="[readFile_variations]";
    StringUtil su=new StringUtil(null, 0);
    StreamReader sr;
    int key=-1;
    int k1=-1;
    if(_fullName==null){
      createFileName(false);
    }
    bool defined=false;
    try{
      if(File.Exists(_fullName)){ defined=true; }
    }catch{}
    if(! defined){
      wLog(s+" No File. \""+_fullName+"\"");
      if((flags & KjLog.rMode.DummyIfEmpty)==KjLog.rMode.DummyIfEmpty){
	return su; }
      return null;
    }
    Encoding enc=TextEnc.getEncoding(ref encType);
    wLog(s+" Got Encoding isntance of \""+encType+"\"" );
    try{
      sr=new StreamReader(_fullName, enc);
    }
    catch(Exception ex){
      eLog(s+" StreamReader error.",ex);
      sr=null;
    }
    if(sr==null){
      if((flags & KjLog.rMode.DummyIfEmpty)==KjLog.rMode.DummyIfEmpty){
	return su;
      }
      return null;
    }

    //--Assign values
    if(_log!=null){
      su.Log=_log;
    }
    // NS also implies removeTop, so the encoding line is not parsed as a numbered line.
    if( (flags & KjLog.rMode.NS) == KjLog.rMode.NS){
      flags|=KjLog.rMode.removeTop;
    }
    if((flags & KjLog.rMode.removeTop) == KjLog.rMode.removeTop){
      if( sr.Peek() != -1){
        try{	sr.ReadLine();	}catch{}
      }
    }
    // Per line, ToLower, ToUpper, TrimSpaces, SkipEmptyLines, SkipComment, Unique and NS apply in
    // that order.
    while(sr.Peek() != -1){
string z;
      z=null;
      try{
	z=sr.ReadLine();
      }catch{
	z=null;
      }
      if(z==null){  break;  }
      // With both ToLower and ToUpper set the upper-case result is kept, because ToUpper runs
      // second.
      if((flags & KjLog.rMode.ToLower) == KjLog.rMode.ToLower){
	z=z.ToLower();
      }
      if((flags & KjLog.rMode.ToUpper) == KjLog.rMode.ToUpper){
	z=z.ToUpper();
      }
      if((flags & KjLog.rMode.TrimSpaces) == KjLog.rMode.TrimSpaces){
	z=z.Trim();
      }
      // A line of only spaces counts as empty even without TrimSpaces.
      if((flags & KjLog.rMode.SkipEmptyLines) == KjLog.rMode.SkipEmptyLines && z.Trim().Length<1){
	continue;
      }
      if((flags & KjLog.rMode.SkipComment) == KjLog.rMode.SkipComment){
	string zt=z.TrimStart();
	// Leading white space is ignored when looking for "#" or "//".
	if(zt.StartsWith("#") || zt.StartsWith("//")){  continue;  }
      }
      if((flags & KjLog.rMode.Unique) == KjLog.rMode.Unique){
	// Unique drops a line already stored, comparing without case when IgnoreCase is set.
	if(su.getIndex(z, (flags & KjLog.rMode.IgnoreCase) == KjLog.rMode.IgnoreCase, false, null)!=su.NullIndex){
	  continue;
	}
      }
      // NS keeps only lines whose part before the first comma converts strictly to an integer,
      // storing the rest under that number: "12,abc" stores abc under 12, while ",abc" and "x,abc"
      // are dropped.
      if((flags & KjLog.rMode.NS) == KjLog.rMode.NS){
	int xx;
	xx=z.IndexOf(',');
	k1=xx;
	if(xx>0 && KjString.convertToInt32_strict(z.Substring(0, k1), ref key)){
	  su.add(key, z.Substring(k1+1));
	}
      }
      else{
	su.add(z);	//--added at tail.
      }
    }//while-loop-end
    try{
    sr.Close();
    sr=null;
    }catch{}
    if((flags & KjLog.rMode.DummyIfEmpty) != KjLog.rMode.DummyIfEmpty){
      if(su.Length<1){	return null;   }
    }
    return su;
  }
/// very simple reading file with FileStream without encoding.
/// maxLength is effect when its value is over zero.
///	<returns> return null when failed </returns>
  public static byte[] readBinFile(string file)
  {
    // Whole-file read; null on failure.
    try{  return readBinFile(file, int.MaxValue);  }
    catch{}
    return null;
  }
  /// <summary>
  /// Reads up to maxLength bytes, or the whole file when it is shorter, after convert_Keywords on
  /// the name; null when file is null or opening or reading fails, and the file may be open for
  /// writing elsewhere.
  /// </summary>
  public static byte[] readBinFile(string file, int maxLength)
  {
    FileStream fstr=null;
    byte[] rBytes=null;
    if(file==null){ return null; }
    file=convert_Keywords(file);
    try{
      fstr=System.IO.File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
      int sz=0;
      if(fstr.Length>maxLength){  sz=maxLength;  }
      else{			  sz=(int)fstr.Length;  }
      rBytes=new byte[sz];
      int rem=fstr.Read(rBytes, 0, rBytes.Length);
      int loopCntr=0;
      // FileStream.Read can return fewer bytes than asked, so reading repeats until the buffer is
      // full; the 65535-pass cap ends the loop if the file shrinks and Read keeps returning 0.
      while(rem<rBytes.Length){
	rem+=fstr.Read(rBytes, rem, rBytes.Length-rem);
	loopCntr++;
	if(loopCntr>65535){  break;  }//--dead-lock prevention
      }
      fstr.Close();
    }catch{
      try{
	if(fstr!=null){ fstr.Close(); }
      }catch{}
      return null;
    }
    return rBytes;
  }
#region utilities
  /// <summary>
  /// Reads the file as lines and joins them with newCRLFcode into one string; removeTop drops the
  /// first line, for example the encoding line; null when readFile finds no lines.
  /// </summary>
  public static string readFile2(string fname, string encType, string newCRLFcode = "\r\n", bool removeTop = false){
    //--open
    KjLog kl=new KjLog(fname, false);
    StringUtil strs=kl.readFile(encType, false, null);
    if(strs==null){  return null;  }
    //--edit
    if(removeTop){
      strs.getTop(true);
    }
    //--vect to str
    return strs.get_connectedValue( newCRLFcode );
  }
  /// Read the first line of the file.
  /// Empty lines are skipped when skipEmpty is true.
  public static string readTopLine(string fname, bool skipEmpty){
    // Returns the first line, or with skipEmpty the first non-empty one, read by a StreamReader
    // with its default encoding; null when the file cannot be opened or has no such line.
    // writeText_open, readText_open and readFile_flags use it to read the encoding line.
    fname=convert_Keywords(fname);
    StreamReader sr=null;
    try{
      sr=new StreamReader(fname);
    }catch{}
    if(sr==null){ return null; }
    string z=null;
    while(sr!=null){
      try{
	z=sr.ReadLine();
      }catch{
	z=null; break;
      }
      if(z==null || z.Length>0 || skipEmpty==false){
	break;
      }
    }//while-loop-end
    if(sr!=null){
      try{   sr.Close();   }catch{}
    }
    if(z==null){ return null; }
    return z;
  }
#endregion
  /// <summary>
  /// Wraps the string-result overload, turning "NG:" into false.
  /// </summary>
  public bool readBinData(int readSz, ref byte[] ref_data, out int ref_Sz){
    ref_Sz=-1;
    string rtv=readBinData(readSz, ref ref_data,out ref_Sz, 0);
    if(rtv.StartsWith("NG:")){
      return false;
    }
    return true;
  }
  public string readBinData(int readSz, ref byte[] ref_data, out int ref_Sz,
    int useMutexMsec)
  {
    // Appends up to readSz bytes from the binary stream to ref_data, opening the stream if needed;
    // readSz below 1 means the file's full length. Returns "OK:" or text starting with "NG:".
    string s="[readBinData]";
    string eMess;
    int prevSz;
    byte[] bwk=null;
    ref_Sz=-1;
    if(_fullName==null){  createFileName(false);  }
    // A mutex taken here is not released by this method.
    if(useMutexMsec>0){
      SetMutex(useMutexMsec);
    }
    FileInfo fif;
    if(readSz<1){
      fif=null;
      try{
	fif=new FileInfo(_fullName);
      }catch(Exception ex){ return "NG:"+ex.ToString(); }
      if(fif==null){ return "NG: fInf null"; }
      try{
	readSz=(int)fif.Length;
      }catch(Exception ex){ readSz=-1; return "NG:"+ex.ToString(); }
      if(readSz<1){  return "NG:readSz<1";  }
    }
    // The result array holds the old bytes followed by room for readSz new ones: with 100 old
    // bytes, readSz 50 and 30 bytes read, ref_data becomes 150 long and ref_Sz is 130.
    if(ref_data!=null){ 
      bwk=new byte[ref_data.Length+readSz];
      prevSz=ref_data.Length;
      System.Array.Copy(ref_data, 0, bwk, 0, ref_data.Length);
    }else{
      bwk=new byte[readSz];
      prevSz=0;
    }
    // The stream is reused across calls, so repeated reads continue through the file.
    if(_binR_fs==null){
      _binR_fs=new FileStream(_fullName, FileMode.Open, FileAccess.Read);
    }
    if(_binR_fs==null){
      eMess=" file \""+_fullName+"\" couldnot open";
      eLog(s+eMess,null);
      return "NG:"+eMess;
    }
    int readSize=-1;
    try{
      readSize=_binR_fs.Read(bwk, prevSz, readSz);
    }
    catch(Exception ex){
      eLog(s+" FileStream Read error.", ex);
      if(bwk!=null){
	wLog(s+"[check] buffer size="+bwk.Length);
      }else{
	eLog(s+" buffer null", null);
      }
      wLog(s+"[check] writing position (index)="+prevSz);
      wLog(s+"[check] write order length="+readSz);
      readSize=-1;
      try{
	_binR_fs.Close();
      }catch{}
      return "NG:"+ex.ToString();
    }
    // Reading nothing, as at the end of the file, closes the stream and reports NG.
    if(readSize<1){
      try{
	_binR_fs.Close();
      }catch{}
      return "NG: readSize<1";
    }
    //--write back
    ref_data=bwk;
    ref_Sz=readSize+prevSz;
    return "OK:";
  }
  /// <summary>
  /// Opens a fresh binary stream at the start of the file, closing any earlier one; false when it
  /// cannot be opened.
  /// </summary>
  public bool readBin_open(){
    if(_fullName==null){  createFileName(false);  }
    if(_binR_fs!=null){
      try{
	_binR_fs.Close();
      }catch{}
      _binR_fs=null;
    }
    try{
      _binR_fs=new FileStream(_fullName, FileMode.Open, FileAccess.Read);
    }
    catch{}
    if(_binR_fs==null){
      eLog("[readBin_open]  file \""+_fullName+"\" CANNOT opened.", null);
      return false;
    }
    return true;
  }
  /// Read data and return read-size filling buffer.
  /// 
  /// <remarks>  if buffer is null, new buffer is instanced. </remarks>
  public int readBin_read(int readCount, ref byte[] buffer){
    // Reads up to readCount bytes into buffer from index 0, making a buffer when it is null;
    // returns the count, or -1 at the end of the file or on error, closing the stream in both
    // cases.
    string s="[readBin_read]";
    if(buffer==null){  buffer=new byte[readCount];  }
    int rslt=-1;
    try{
      rslt=_binR_fs.Read(buffer, 0, readCount);
    }catch(Exception ex){
      eLog(s+" ? FileStream.Read()", ex);
      if(buffer!=null){
        eLog(s+" Used buffer size="+buffer.Length, null);
      }else{
	eLog(s+" buffer is null", null);
      }
      rslt=-2;
    }
    if(rslt<1){
      try{
	_binR_fs.Close();
      }catch{}
      return -1;
    }
    return rslt;
  }
  /// back the point by count-size
  ///
  public bool readBin_back(int backCount){
    // Moves the read position back by backCount bytes so they are read again; false if the stream
    // is closed or the new position is rejected.
    try{
      _binR_fs.Position -= backCount;
      return true;
    }catch{}
    return false;
  }
  /// Get file size.
///	<remarks> If -1 is returned, counting is failed. </remarks>
  public long fileSize(){
    // Length of the file in bytes, or -1 when FileInfo cannot be made for the path.
    FileInfo fif=null;
    if(_fullName==null){  createFileName(false);  }
    try{
      fif=new FileInfo(_fullName);
    }catch{
      return -1;
    }
    if(fif==null){  return -1;  }
    return fif.Length;
  }
#endregion

#region static_app_interface_functions
/// Open file and get values with keys-array. The type is string.
/// Data-file is sequencially scanned from top,
/// and when matched line is found scanning is closed. It is avaraged O(n) speed.
/// Comma-mark is dilimitor.
/// fname: to get values.
/// v_list: keys to get values, divide with comma-mark.
/// returned value is array-value with string.
/// def: default-string for every key.
public static string[] getValues(string fname, string encType, 
      string v_list, string def){
  // Splits v_list on commas into keys, reads the file with readFile and looks each key up with
  // getValue_ssC, giving def for missing ones; the result has one entry per key, or null when
  // there are no keys or no lines.
  int i;
  StringUtil vs=new StringUtil(null, 0);
  vs.split_byString(v_list, ",", false, null);
  int num=vs.Length;
  if(num<1){ return null; }
  KjLog kl=new KjLog(fname, false);
  StringUtil logf=kl.readFile(encType, false, null );
  if(logf==null){ return null;  }
  string[] values=new string[num];
  for(i=0;i<num;i++){
    values[i]=logf.getValue_ssC(vs.getString(i), def);
  }
  return values;
}
/// <summary>
///Convert keyword to target-one.

///Keywords are listed:  [YYYYMMDD] [YYYY] [MM] [DD] are converted to
///current time.  [YYYYMMDD+] {{ }} is convert to Windows-ENVIRONMENT-vars.
///[YYYYMMDD+] is second-page of YYYYMMDD. {{}} inner word is env-var.
///{{  * }} is extra converting-keyword. User can select.
///Every character is case-sesitive. Capital-char only. [YYYY] is OK, but [yyyymmdd] is NG.
///result string is simply substited.
///</summary>
///<param name="src">String being change with keyword-conversion.</param>
///<returns> result string. Not stored ref-src reference. </returns>
  static char[] convert_Keywords_anyOf=new char[]{'[', '{', '/'};
  /// <summary>
  /// Returns src unchanged when it has none of '[', '{' or '/', and null when src is null;
  /// otherwise '/' becomes '\' and passes repeat until one changes nothing.
  /// </summary>
  public static string convert_Keywords(string src){
    string cvSt=null;
    try{
      if(src.IndexOfAny(convert_Keywords_anyOf)<0){
	return src;
      }
    }catch{
      return null;
    }
    KjString ks=new KjString(src);
    ks.swap_str('/', "\\", true);
    bool loopExit=true;
// Each pass replaces each bracket keyword it finds once, and only a pass that replaced none of
// them handles one {{...}} token, from the registered keys first and otherwise from the
// environment; any replacement forces another pass.
do{
loopExit=true;
if(ks.isIncluding('[')){
    // Divide looks for the whole bracketed text, so "[YYYY+]" is never taken for "[YYYY]", and a
    // keyword appearing twice is replaced once per pass.
    if(ks.Divide("[YYYYMMDD]", "")){
      cvSt=KjString.get_YYYYMMDD(null);
      src=ks.DivFormer + cvSt + ks.DivLatter;
      ks=new KjString(src);
      loopExit=false;
    }
    if(ks.Divide("[YYYYMMDD+]", "")){
      // The plus forms pass 1 as the extra argument to the same helpers.
      cvSt=KjString.get_YYYYMMDD(null, 1);
      src=ks.DivFormer + cvSt + ks.DivLatter;
      ks=new KjString(src);
      loopExit=false;
    }
    if(ks.Divide("[HHMMSS]", "")){
      cvSt=KjTime.HHMMSS(null, null, 0);
      src=ks.DivFormer + cvSt + ks.DivLatter;
      ks=new KjString(src);
      loopExit=false;
    }
    if(ks.Divide("[YYYY]", "")){
      cvSt=KjString.getDate_YYYY(0,0,0);
      src=ks.DivFormer+cvSt+ks.DivLatter;
      ks=new KjString(src);
      loopExit=false;
    }
    if(ks.Divide("[YYYY+]", "")){
      cvSt=KjString.getDate_YYYY(0,0,1);
      src=ks.DivFormer+cvSt+ks.DivLatter;
      ks=new KjString(src);
      loopExit=false;
    }
    if(ks.Divide("[MM]", "")){
      cvSt=KjString.getDate_MM(0,0);
      src=ks.DivFormer+cvSt+ks.DivLatter;
      ks=new KjString(src);
      loopExit=false;
    }
    if(ks.Divide("[MM+]", "")){
      cvSt=KjString.getDate_MM(0, 1);
      src=ks.DivFormer+cvSt+ks.DivLatter;
      ks=new KjString(src);
      loopExit=false;
    }
    if(ks.Divide("[DD]", "")){
      cvSt=KjString.getDate_DD(0);
      src=ks.DivFormer+cvSt+ks.DivLatter;
      ks=new KjString(src);
      loopExit=false;
    }
    if(ks.Divide("[DD+]", "")){
      cvSt=KjString.getDate_DD(1);
      src=ks.DivFormer+cvSt+ks.DivLatter;
      ks=new KjString(src);
      loopExit=false;
    }
}//[*****] conversion
    //--Converting string
    while(loopExit && _convKeys.Count>0){
      string scopeStr=ks.get_firstEmbracingString("{{", "}}");
      if(KjString.isNOZLS(scopeStr) ){ break; }
      // The token text is lower-cased before lookup, matching set_convKeys, so {{Home}} finds the
      // key "home"; an unknown key falls through to the environment step in the same pass.
      string keyL=scopeStr.ToLower(System.Globalization.CultureInfo.InvariantCulture);
      if(! _convKeys.Contains(keyL) ){ break; } 
      cvSt=_convKeys[keyL] as string;
      if(cvSt!=null){
	ks.Replace("{{"+scopeStr+"}}", cvSt, true);
      }
      loopExit=false;
      break;
    }
    //--Converting windows-env
    while(loopExit){
      string scopeStr=ks.get_firstEmbracingString("{{", "}}");
      if(KjString.isNOZLS(scopeStr) ){ break; }
      // The token is replaced by KjString.get_ENV(scopeStr, scopeStr), which gets the token text
      // as its second argument too.
      cvSt=KjString.get_ENV(scopeStr, scopeStr);
      ks.Replace("{{"+scopeStr+"}}", cvSt, true);
      loopExit=false;
      break;
    }
}while(!loopExit);//end of Loop.
    return ks.String;
}
/// Register convert-key-sets. There keys are applied in static function-convert_keyWords.
///	<param name="key">{{key}} of convert-keys. Enter key lower-case.</param>
///	<param name="str">string to convert.</param> <returns> Return success/failed. </returns>
///	<remarks>If "key" is same as registed, overwrite-mode. </remarks>
  public static bool set_convKeys(string key, string str)
  {
    // Registers or overwrites a {{key}} replacement; the key is stored lower-cased and a null str
    // is stored as empty, so the token is replaced by nothing. False for a null or empty key.
    try{
      if(String.IsNullOrEmpty(key)){  return false;  }
      key=key.ToLower(System.Globalization.CultureInfo.InvariantCulture);
      if(str==null){  str=string.Empty;  }
      _convKeys[key]=str;
      return true;
    }catch{}
    return false;
  }
#endregion

#region properties_lastTape
/// Get timestamp-Ticks of the last changed-time.
  public long getTicks_fileLastWrite(){
    // Uses the resolved path without creating folders.
    string fpath=this.fileName(false);
    return KjTime.getTicks_fileLastWrite(fpath);
  }
/// Get timestamp-Ticks of the file creation time.
  public long getTicks_fileCreation(){
    string fpath=this.fileName(false);
    return KjTime.getTicks_fileCreation(fpath);
  }
#endregion

#region useful_methods
  public bool remove(){
    // Deletes the file after closing this instance's streams and releasing its mutex, so its own
    // handles do not block the delete; true unless File.Delete throws, and File.Delete does not
    // throw for a missing file.
    bool rslt=false;
    Close();
    UnsetMutex();
    System.Threading.Thread.Sleep(0);
    string path=this.fileName(false);
    try{
      System.IO.File.Delete(path);
      rslt=true;
    }catch{
      rslt=false;
    }
    return rslt;
  }
/// Copy this file into specific folder/directory.
/// Same to File.Copy(), overWrite-mode is accepted, but File.Copy() is throwing 
/// Exception when direcotory unauthrized.
  public string copyIntoDirectory(string fullpath_dir, bool overwrite){
    // The last backslash-separated part of the path, after Divide at ':' and useLatter, is the
    // file name used in the target folder.
    KjString ks=new KjString(this.fileName(this._createDIRyes));
    ks.Divide(":", "");
    ks.useLatter();
    StringUtil su=ks.split("\\", 256, true, false);
    int len=su.Length;
    string nameParts=su.getString(len-1);
    wLog("[CopyIntoDirectory] my nameParts=\""+nameParts+"\" ");
    FileInfo fifSource=new FileInfo(this.fileName(this._createDIRyes));
    // CopyTo exceptions reach the caller; afterwards the copy's full path is returned, or null
    // when it cannot be found.
    fifSource.CopyTo(fullpath_dir+"\\"+nameParts, overwrite);
    fifSource= new FileInfo(fullpath_dir+"\\"+nameParts);
    if(fifSource.Exists){
      return fifSource.FullName;
    }
    return null;
  }
#endregion

#region simple_value_access_functions
  /// Get value instantly from this file.
  /// this file is not seeked as sequncial and not "cached". It just
  /// sometimes reads file and search key. So gathering key=>value items from file is hard. good for access only one time.
/// need key:x.
/// <remarks> Never use this, need -key: value- as format- or optimization. </remarks>
  public static string getValue_wholeLine(string fname, string key){
    // Reads the file with its first line treated as the encoding line and returns the first line
    // starting with "key:", or null.
    KjLog log=new KjLog(fname, false);
    StringUtil su=log.readFile_flags(KjLog.rMode.removeTop, 0);
    if(su==null){  return null;  }
    string rtv=su.get_startsWith(key+":", false);
    if(rtv==null){  return null;  }
    return rtv;
  }
  public static string getValue_oneWord(string fname, string key){
    // Takes the first word after the colon and any spaces or tabs: "port: 8080 tcp" gives "8080".
    string wLine=getValue_wholeLine(fname, key);
    if(wLine==null){  return null;  }
    if(wLine.Length<1){  return null;  }
    KjString ks=new KjString(wLine);
    ks.Divide(":", null);
    ks.useLatter();
    ks.skip_theseChars(" \t", true, null);
    if(ks.NOZLS){  return null;  }
    return ks.skipGet_oneWord(" \t", false, null);
  }
  public static bool getValue_asBool(string fname, string key, bool def){
    // The text after the colon goes to KjString.convToBool with def; a missing file, key or empty
    // line gives def.
    string wLine=getValue_wholeLine(fname, key);
    if(wLine==null){  return def;  }
    if(wLine.Length<1){  return def;  }
    KjString ks=new KjString(wLine);
    ks.Divide(":", null);
    ks.useLatter();
    return KjString.convToBool(ks.ToString(), def);
  }
#endregion
#region static_functions_inquiring_enctype
/// ファイル名文字列にencthを仕込んでおけば、誤認はない
///  正例: hoge-enc=euc.txt, a.seg.b-enc=jis.bin
///   /ex/samba-mnt-enc=sjis/a.txt
///  reject-eg  : encmedia.abc,  hemenc.txt
/// 一貫性の無さの説明もつき面白みに欠けるが、高速.
/// だけど, 一貫性がないと, ファイル毎に違う書き方になったりして
/// 分かりにくいので, 原則、strict指定はなしで!!!
/// ここで乱れの元を受け止めて、一貫性を保持しよう、path="aaa-enc=b"に統一
  public static string getEnctype_byFilename_strict(string fname
    , out int codePage)
  {
// Splits the path on '.', '\', '/' and ':' and, from the last part back, tests parts starting with
// "enc=" in any case, returning the text after it when TextEnc.getEncodeInt gives a code page. For
// data.enc=sjis.txt the parts are data, enc=sjis and txt, so sjis is tested.
codePage=-1;
    try{ //--Parsing along to ".", \, /, :
    int i;
    char[] sep={'.', '\\', '/', ':'};
    string[] arStrs=fname.Split(sep, 100
      , StringSplitOptions.RemoveEmptyEntries);
    if(arStrs.Length<1){  return null;  }
    for(i=arStrs.Length-1; i>=0;i--){
      if(arStrs[i].StartsWith("enc=", StringComparison.OrdinalIgnoreCase)){
	string k4=arStrs[i].Substring(4);
	TextEnc.getEncodeInt(ref k4, out codePage, true);
	if(codePage>=0){
	  return k4;
	}
      }
    }//--End of Loop
    return null;
    }
    catch{}
    return null;
  }
/// <summary>enctype-string are selected from 1st file-name-parts that is divided by
///  "\\", "." or ":".
/// for example, /ex/samba-mnt-sjis/a.enc.jis becomes \nsjis, jis through this method.</summary>
  public static string getEnctype_byFilename(string fname
    , out int codePage){
codePage=-1;
    try{ //--Parsing along to ".", \, /, :
    int i;
    char[] sep={'.', '\\', '/', ':',
    //--Because of cooperating with EncodingDefinication-enum
      ' ', '　'
      , '='
      , '(', ')', '[', ']' //--added
    };
    string[] arStrs=fname.Split(sep, 100
      , StringSplitOptions.RemoveEmptyEntries);
    if(arStrs.Length<1){  return null;  }
    for(i=arStrs.Length-1; i>=0;i--){
      TextEnc.getEncodeInt(ref arStrs[i]
	, out codePage, true);
      if(codePage>=0){
	return arStrs[i];
      }
    }
    return null;
    }
    catch{}
    return null;
  }
#endregion
  /// <summary>
  /// Bit flags for the read methods, combined with | and tested with &amp;; the names after
  /// SortDescend are aliases of the same bits.
  /// </summary>
  public enum rMode : int {
    None=0,
    ToLower=1,
    ToUpper=2,
    NS=4,
    DummyIfEmpty=8,
    removeTop=16,
    dummy0x0100=256,
    reNumber=512,
    useMutex=1024,
    autoRelease=2048,
    /// <summary>
    /// 3072 is useMutex (1024) plus autoRelease (2048): take the mutex for the read and release it
    /// afterwards.
    /// </summary>
    useAutoMutex=3072,
    /// <summary>
    /// Lines are trimmed; empty lines, comment lines ('#' or "//" first) are dropped; a line
    /// already read is dropped (compared ignoring case with IgnoreCase).
    /// </summary>
    TrimSpaces=0x1000,
    SkipEmptyLines=0x2000,
    SkipComment=0x4000,
    Unique=0x8000,
    IgnoreCase=0x10000,
    Sort=0x20000,
    SortDescend=0x40000,
    //--other names of the same flags
    trim=TrimSpaces, TRIM_TRAIL=TrimSpaces, TRIM_WHEN_READ_ONE_LINE=TrimSpaces,
    toStringUtil_UsingTrim=TrimSpaces, trimLS_dlm=TrimSpaces, realTrimDQ=TrimSpaces,
    SKIP_EMPTY_LINES=SkipEmptyLines, RMEMPTY=SkipEmptyLines, CUT_EMPTY_LINE=SkipEmptyLines,
    IgnoreEmptyLine=SkipEmptyLines, ignoreEmptyStrings=SkipEmptyLines, RemoveEmptyEntries=SkipEmptyLines,
    SKIP_IS_EMPTY=SkipEmptyLines, noAddBlank=SkipEmptyLines,
    NO_COMMENTS=SkipComment, skipComment=SkipComment, IgnoreComment=SkipComment,
    ignoreComments=SkipComment, ignoreCommentLines=SkipComment, commentIgnore=SkipComment,
    CUT_COMMENT_LINE=SkipComment, C_CUT_COMMENT=SkipComment, GetEveryLines_dropCmtLine=SkipComment,
    CUTOFF_COMMENT_TEXT=SkipComment, delComment=SkipComment, SKIP_IS_COMMENT=SkipComment,
    skipNumCmt=SkipComment, HasComment=SkipComment,
    /// <summary>
    /// clean is 0x1000|0x2000|0x4000, that is 0x7000.
    /// </summary>
    TrimIgnoreComment=TrimSpaces|SkipComment, clean=TrimSpaces|SkipEmptyLines|SkipComment,
    unique=Unique, uniqueLine=Unique, ignCase=IgnoreCase,
    /// <summary>
    /// SORT_DESCEND_IGC is 0x20000|0x40000|0x10000, that is 0x70000.
    /// </summary>
    SORT_ON=Sort, SORT_DESCEND_IGC=Sort|SortDescend|IgnoreCase,
    /// Lines "number,text" (as StringUtil.writeToFile_withIndex writes them) keep their numbers.
    twoColumns=NS, BLOCK_U=NS, removeCR=NS, IntCommaString=NS, AsTrimmed=NS|TrimSpaces, KeepIndexNum=NS,
    wMutex=useAutoMutex, asList_wM=useAutoMutex, useGlobalAndRelease=useAutoMutex,
    AutoClose=autoRelease, AllowEmpty=DummyIfEmpty,
    /// The top line names the encoding (as writeText_open writes it), so it is not data.
    ANALYZE=removeTop,
    /// A file appended to line by line (writeText_openAppend writes the encoding line first).
    f_extPostscript_AddLine=removeTop,
    /// <summary>
    /// Names that ask for nothing beyond the plain read: ReadLine already drops CR and LF, the
    /// encoding is always taken from the top line, and the read never waits unless useMutex.
    /// </summary>
    Default=None, Void=None, doNothing=None, Text=None, FILE_TEXT=None, Lines=None, line=None,
    ConfigOrDataFile=None, AutoEncode=None, AutoRMode=None, Auto_all=None, SORT_OFF=None,
    NOWAIT=None, KeepCRLF=None, ONLY_USE_LF=None, toLF=None, rmLFtail=None,
    PERMIT_FLCR=None, RM_LINECOMMENT_OFF=None, CNVTEXT=None, SILENT_FAIL=None,
    BLOCK=None, AsTwoElem=None, CUTMETHOD_A=None, ADDNLCHARTOEMPTYLINE=None, RM_SS_RETAIN=None,
    RETURN_ORIGINAL=None, showMsg=None, WITEST=None, UTF8N=None, IntoUTF8OrEXT=None,
    throwExceptionIfBrokenEncoding=None, EnvVAR_OFF=None, IdPrior=None, PREFER_LEFT=None,
    READ_00=None, TO_EOF=None, BY_RECORD=None, VALUE=None, UsePerLine=None, finderDelBox=None,
    ignore_dat=None, line_filtered=None, DoNotUseTab=None, FixedWord=None,
    NoField=None, doubleQuot=None, forceClear=None, SplitEnable=None, Strip_SynchroStr=None,
    Keiro=None, flag_ignoreThisTime=None,
  }
}//end of class
}//end of namespace
