/*
 * Looks up whois and rwhois records for a target by connecting to a server over TCP, sometimes
 * negotiating an rwhois session first, sending the query and decoding the reply into lines. Static
 * state set up by init_whoIsDb is shared by every instance and must exist before any search runs:
 * the server database, the ccTLD mapper and the list of failing servers. The public entry points
 * copy their arguments into instance fields. search_nonThread then returns the result directly,
 * while Search_byThread runs search_thread on a background thread that raises the end event. Both
 * send "rwhois-target:" targets to Search_byRwhois and use SearchSimple when ttl is below 2;
 * otherwise they use Search, which recursively follows NET handles, referrals, jump rules and a
 * default fallback while the shared ttl lasts. Each result carries the final server and the
 * response from the hop before it.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using KjTcpIp;
using PellaLin;
using TorveNix;

namespace RalleNex
{
  /// <summary>
  /// Summary description for whoIs.
  /// </summary>
  public class WhoIs
  {
    /// <summary>
    /// When this is null, log and eLog return at once, so an instance built with a null log runs
    /// silently.
    /// </summary>
    private DbgLog _log;
    /// <summary>
    /// Directory handed to KjMacro in ptnMatch2 and to the debug dump written when a reply decodes
    /// badly.
    /// </summary>
    private string _workDir;
    /// <summary>
    /// Shared by all instances and set by init_whoIsDb. It supplies server lookups by "*.name" key,
    /// charsets, rw flags and the jump table.
    /// </summary>
    static public WhoisDb Db;
    /// <summary>
    /// Maps a target to a name such as "jp" or "default", which Search and Search_byRwhois turn
    /// into the "*.name" key for Db.
    /// </summary>
    static public CcTld ccTLD;
    /// <summary>
    /// Maps a server name to the KjTime tick of its last connection failure in SearchSimple. It is
    /// static and shared across threads, so every access locks SyncRoot.
    /// </summary>
    static private LSutil _faultServer;
    //--------------------------
    private object _userInfo;
    /// <summary>
    /// Filter file path stored by init_whoIsDb; ptnMatch2 reads the named macro from it.
    /// </summary>
    private static string _cfgFile;
    /// <summary>
    /// Reset to null when each search method starts. search_nonThread and search_thread treat any
    /// non-null value as failure, even when lines were returned.
    /// </summary>
    public string SearchError;
    /// <summary>
    /// The response, server and port of the hop just before a recursive Search call. It is returned
    /// in place of a new query when the next server is in _badServer, and it is passed into the
    /// result as the second server.
    /// </summary>
    private StringUtil _prevSearchResult;
    private string _prevSearchedServer;
    private int _prevSearchedPort = -1;
    private string _prevSearchedCharset;
    private bool _prevRwhois;
    /// <summary>
    /// Set true by a successful rwhois handshake and false when Search or SearchSimple takes the
    /// plain whois path; copied into successful results.
    /// </summary>
    private bool _rwhois;

    /// <summary>
    /// Upper limit in milliseconds for isEndOfConnection's polling; the three-argument constructor
    /// replaces it.
    /// </summary>
    private int _minimumWait = 5000;

    /// <summary>
    /// Endpoint that produced the returned lines. On failure SearchSimple also sets it, to say
    /// which server was refused or unreachable.
    /// </summary>
    public string searchedServer;
    public int searchedPort = -1;
    public string searchedCharset;
    /// <summary>
    /// Inputs of the current search, copied by the entry points before search_nonThread or
    /// search_thread reads them. _ttl is passed by ref, so hops use it up.
    /// </summary>
    private string _target;
    private string _server;
    private string _charset;
    private char _rw;
    private int _port;
    private int _ttl;
    //----
    private string _iniServer;
    private int _iniPort = -1;
    private string _iniCharset;
    /// <summary>
    /// Servers that failed to connect in Search or returned nothing from recvAll. Search refuses
    /// them at entry and before following a referral.
    /// </summary>
    private StringUtil _badServer = new StringUtil();

    //------------------------------------
    private void log(string str)
    {
      // Normal entries are tagged "[WhoIs]", and errors "[!][WhoIs]" with the exception text on a
      // second entry.
      if( _log == null )  return;
      _log.wLog("[WhoIs]" + str);
    }
    private void eLog(string str, Exception ex)
    {
      if( _log == null )  return;
      _log.wLog("[!][WhoIs]" + str);
      if( ex != null )  
        _log.wLog(" Exception Inf:"+ex.ToString());
    }
    //------------------------------------------
    public static string init_whoIsDb(DbgLog log,
      string cfg, string adminCachefile, string adminCachefile2
      , string ipCcTldCache, string ccTldFile)
    {
      // Replaces all static state, so calling it again drops the failure times already recorded in
      // _faultServer. It returns Db.Info as a summary string.
      _cfgFile = cfg;
      Db = new WhoisDb(cfg, adminCachefile, adminCachefile2, log);
      ccTLD = new CcTld(log, ipCcTldCache, ccTldFile);
      _faultServer = new LSutil();
      return Db.Info;
    }
    /// <summary>
    /// Chains to the two-argument constructor, then overrides the default 5000 ms wait.
    /// </summary>
    public WhoIs(DbgLog log, int minimumWaitMsec, string workDir) : this(log, workDir)
    {
      _minimumWait = minimumWaitMsec;
    }
    //----------------------------
    public WhoIs(DbgLog log, string workDir)
    {
      _log = log;
      _workDir = workDir;
    }

    public static void dispose_whoIsDb()
    {
      // An exception, including one raised because Db is already null, is swallowed. If Dispose
      // throws, Db keeps its old value because the next assignment is skipped.
      try {
        Db.Dispose();
        Db = null;
      }catch{}
    }
    //-----------------------------------------------
    //  ..send時、改行は\r\n、改行の後のくだりは、それが無くても即replyする
    //こんな!!感じです↓
    //%rwhois V-1.0:2:0
    //-rwhois://shp3.apnic.net:4321/auth-area=jp,forward=yes
    //%ok

    //-V-1.0:2:0
    //%rwhois V-1.0 (RPS, 2:0)
    //%ok
    //----------------------------
    private bool isEndOfConnection(NetworkStream ns)
    {
      // Polls DataAvailable in 100 ms steps and returns true (treated as ended) once _minimumWait
      // ms pass without data, or if the stream throws.
      int waitTotal = 0;
      // With _minimumWait at 5000, the 51st check happens once waitTotal reaches 5000 and returns
      // true, so the limit is rounded up to whole 100 ms steps.
      const int waitUnit = 100;
      //-------------------
      bool terminated = false;
      while( true ){
        try{
          terminated = ns.DataAvailable;
        }catch{
          return true;  //Discon.
        }
        // terminated holds DataAvailable, so breaking here means data arrived and the method
        // returns false.
        if( terminated )  break;
        if( waitTotal >= _minimumWait )  return true;
        Thread.Sleep(waitUnit);
        waitTotal += waitUnit;
      }
      return false;

    }
    //--------------------------------------
    private string Search_rwhoisPerson(NetworkStream ns,
      KjString kjs, string personKey)
    {
      string strFuncName = "[Search_rwhoisPerson]";
      string ret = null;
      // Position of the first space at or after index 10 of the banner line.
      int idx = kjs.indexOf(" ", 10);
      string rwhoisServer = kjs.substring(1, idx-1, true);
      //-------------------
      if( !kjs.Divide(" V-", "") )  kjs.Divide(" v-", "");  //ver番がなければ無視
      //--------------------------------
      string targetServer = kjs.DivFormer;
      kjs.useLatter();
      if( kjs.Divide(":", null) )    kjs.useFormer();  //:
      if( kjs.Divide(",", null) )     kjs.useFormer();  //,
      // The version is what follows " V-", cut at the first ':' and ','. A value without a dot
      // becomes "1.0"; for example, "V-1.0:2:0" gives "1.0". Versions other than 1.0 or 1.5 return
      // null.
      if( !kjs.isIncluding('.') )  kjs.String = "1.0";  
      //---------------------------------
      try{
        //---------------------
        if( kjs.Equals("1.0") ) {
          // This receiver wraps the caller's stream only for the handshake and is disposed on
          // every exit, while the caller keeps using ns to send the query.
          var recver = new NsReceiver(_log, ns);
          recver.sendAscii_withCRLF("-" + targetServer + " V-" + kjs.String);
          // A null result means "%ok" did not arrive; up to 4096 buffered bytes are then peeked
          // and logged, and null tells the caller the handshake failed.
          ret = recver.waitForRecv_igC("%ok", 1024, 3000);
          log(strFuncName + " 受信物(2行ある筈) \""+ret+"\"");
          if( ret == null ) {
            var sss = recver.peekAsAscii(4096);
            eLog(strFuncName + " Waiting %ok NG. \"" + sss + "\"", null);
            recver.Dispose();
            return null;
          }
          recver.Dispose();
          //ok received.
          //--------------------
          _rwhois = true;
          // A 1.0 server is asked with a "dump person" query; a 1.5 server is sent the bare key.
          ret = "dump person "+personKey;
          // The returned string is the exact query line the caller sends next.
          return ret;
        }
        //------------------------------
        if( kjs.Equals("1.5") ) {
          //-V-1.0:2:0 XXX Client
          //-rwhois://shp3.apnic.net:4321/auth-area=jp,forward=yes
          //%ok
          var recver = new NsReceiver(_log, ns);
          recver.sendAscii_withCRLF("-"+targetServer+" V-"+kjs.String + " XXX Client");
          ret = recver.waitForRecv_igC("%ok", 1024, 3000);
          log(strFuncName + " 受信物(2行ある筈) \""+ret+"\"");
          if( ret == null ) {
            var sss = recver.peekAsAscii(4096);
            eLog(strFuncName + " Waiting %ok NG. \"" + sss + "\"", null);
            recver.Dispose();
            return null;
          }
          recver.Dispose();
          _rwhois = true;
          ret = personKey;
          return ret;
        }
      }catch{
      }
      return null;
    }
    //-------------------------------------
    private string Search_rwhoisDomain(NetworkStream ns,
      KjString kjs, string ip)
    {
      // Same handshake as Search_rwhoisPerson, but the query is "dump domain <ip>" for version 1.0
      // and the bare ip for 1.5. Search and SearchSimple always use this method; Search_byRwhois
      // uses it when restrKey is "domain".
      string strFuncName = "[Search_rwhoisDomain]";
      string ret = null;
      int idx = kjs.indexOf(" ", 10);
      string rwhoisServer = kjs.substring(1, idx-1, true);
      //-------------------
      if( !kjs.Divide(" V-", "") )  kjs.Divide(" v-", "");  //ver番がなければ無視
      //--------------------------------
      string targetServer = kjs.DivFormer;
      kjs.useLatter();
      if( kjs.Divide(":", null) )    kjs.useFormer();  //:
      if( kjs.Divide(",", null) )     kjs.useFormer();  //,
      // A version without a dot counts as "1.0"; any version other than 1.0 or 1.5 falls through
      // and returns null.
      if( !kjs.isIncluding('.') )  kjs.String = "1.0";  
      //---------------------------------
      try{
        //---------------------
        if( kjs.Equals("1.0") ) {
          var recver = new NsReceiver(_log, ns);
          recver.sendAscii_withCRLF("-" + targetServer + " V-" + kjs.String);
          ret = recver.waitForRecv_igC("%ok", 1024, 3000);
          log(strFuncName + " 受信物(2行ある筈) \""+ret+"\"");
          if( ret == null ) {
            var sss = recver.peekAsAscii(4096);
            eLog(strFuncName + " Waiting %ok NG. \"" + sss + "\"", null);
            recver.Dispose();
            return null;
          }
          recver.Dispose();
          //ok received.
          //--------------------
          _rwhois = true;
          ret = "dump domain " + ip;
          return ret;
        }
        //------------------------------
        if( kjs.Equals("1.5") ) {
          //-V-1.0:2:0 XXX Client
          //-rwhois://shp3.apnic.net:4321/auth-area=jp,forward=yes
          //%ok
          var recver = new NsReceiver(_log, ns);
          // A 1.5 server is sent the version followed by " XXX Client"; a 1.0 server is sent the
          // version alone.
          recver.sendAscii_withCRLF("-"+targetServer+" V-"+kjs.String + " XXX Client");
          ret = recver.waitForRecv_igC("%ok", 1024, 3000);
          log(strFuncName + " 受信物(2行ある筈) \""+ret+"\"");
          if( ret == null ) {
            var sss = recver.peekAsAscii(4096);
            eLog(strFuncName + " Waiting %ok NG. \"" + sss + "\"", null);
            recver.Dispose();
            return null;
          }
          recver.Dispose();
          _rwhois = true;
          ret = ip;
          return ret;
        }
      }catch{
      }
      return null;
    }
    //--------------------
    private StringUtil SearchSimple(
      string target, string server, int port, string charset, char rw
      )
    {
      // Makes a single connection with no NET-handle follow-up, referral, jump rule, default retry
      // or lookup of a server from Db.
      string strFuncName = "[SearchSimple]";
      SearchError = null;
      // The target is trimmed of spaces, tabs and U+3000; a null or blank target fails before any
      // network activity.
      if( (target = trimOrNull(target)) == null )
      {
        SearchError = "NG: target NOZLS";
        eLog(strFuncName + SearchError, null);
        return null;
      }
      strFuncName += "[" + target + "]";
      log(strFuncName + KjString.str_Enter + 
        ", 指定server=\"" + server + ":" + port + "\"");
      long serr;
      // The lookup returns 0 when the server has no recorded failure, which skips the loop below.
      lock( _faultServer.SyncRoot ) {
        serr = _faultServer.getLong_byString_nM(server, 0);
      }
      while( serr != 0 ) {  //Search_simple()
        // A server that failed within the last 300 seconds is refused without connecting; after
        // that its entry is ignored but not removed, and it is refreshed only when the server
        // fails again.
        if( KjTime.getDiff_tik2sec(serr) > 300 ) {
          log(strFuncName +" Listed in _faultServer, but older than 5min");
          break;
        }
        // Even a refused server is recorded as searched, so the result names the server that was
        // skipped.
        searchedServer = server; searchedPort = port; searchedCharset = charset;
        SearchError = "NG: " + server + " listed in _faultServer";
        eLog(strFuncName + SearchError, null);
        return null;
      }
      //-------
      string recvStr = null;
      TcpClient tcp = new TcpClient();
      // Each connection asks for a 12800-byte receive buffer.
      tcp.ReceiveBufferSize = 12800;
      try{
        // An empty charset falls back to iso-2022-jp.
        if( KjString.isNOZLS(charset) )  charset = "iso-2022-jp";
        BindataUtil bUtil = new BindataUtil();
        tcp.Connect( server, port );
        NetworkStream ns = tcp.GetStream();
        NsReceiver nsr = new NsReceiver(_log, ns);
        log(strFuncName + " \"" + server+"\" " + port +
          " CONNECTED. charset=" + charset);
        //-------
        string str0 = null;
        // Only servers whose flag is not 'w' are checked for an rwhois banner; if no banner
        // arrives within 2.5 s the plain target is sent as in whois.
        if( rw != 'w' ) {
          str0 = nsr.waitFor_igC("%rwhois v-", 2500);
        }
        if( str0 == null ) {
          nsr.Dispose();
          if( rw != 'w' )  log(strFuncName + " Not rwhois, Maybe whois");
          _rwhois = false;
          recvStr = target;
        }else{
          // Reads the rest of the banner line up to CRLF so Search_rwhoisDomain can parse the
          // server and version from it.
          var kjs = new KjString(nsr.waitFor_CRLF(3000, true));
          log(strFuncName + " kjs2=" + kjs.String);
          nsr.Dispose();
          recvStr = Search_rwhoisDomain(ns, kjs, target);
        }
        var rs = new Regex(@"\((NET-[0-9]{1,3}-[0-9]{1,3}-[0-9]{1,3}-[0-9]{1,3}-[0-9]{1,3})\)");
        //-------
        log(strFuncName + " さぁ本体データ受信しようぜ!");
        //-------
        try{
          nsr = new NsReceiver(_log, ns);
          // A failed rwhois handshake leaves recvStr null; the plain target is then sent on the
          // same connection.
          if( recvStr == null )  recvStr = target;
          // The query is sent as ASCII and ended with CRLF.
          nsr.sendAscii_withCRLF(recvStr);
          //----------
          byte[] bary = nsr.recvAll( 5000, 500, 300);
          if( bary != null )  bUtil.putDirect(bary);
          else  _badServer.put(server);
          nsr.Dispose();
        }catch( Exception ex ) {
          eLog(strFuncName, ex);
          closeConnection(tcp, ns);
          SearchError = "NG: " + ex.ToString();
          return null;
        }
        log(strFuncName + " Read() Ok, Let's DISC.");
        // The connection is closed before decoding, so it is released even if a later step throws.
        closeConnection(tcp, ns);
        //-------------
        var recvBin = bUtil.connectedData;
        if( recvBin == null )  {
          SearchError = "NG: No Recv";
          return null;
        }
        //-------
        TextEnc.getEncoding(ref charset);
        recvStr = ByteConv.other2Uni(charset, recvBin);
        if( recvStr == null )  recvStr = "";
        log(strFuncName + " received, charset="+charset+
          ", decoded as:\r\n" + recvStr);
        // Besides ordinary whitespace, U+3000 and no-break space are trimmed from both ends.
        recvStr = recvStr.Trim( new char[]{' ','\t','\u3000','\u00A0', '\r', '\n'} );
        // An empty body is only logged here; the failure itself comes from the isNOZLS check after
        // the split.
        if( recvStr.Length < 1 )  {
          log(strFuncName + " EBR: (empty body responce), NOZLS");
        }
        //-------
        string rnrn = KjString.detectCRLFstring(recvStr, "\r\n");
        var lines = new StringUtil();
        lines.split_byString(recvStr, rnrn);
        if( KjString.isNOZLS(recvStr) ){
          SearchError = "NG: 0 byte Recv";
          return null;
        }else{
          // Percent, "#" and "comment" lines are removed before the lines are returned.
          simplifyResponse(ref lines, server);
          //-----//下記3行、この戻り直前に移動。正常終了をもってしか確定しない。
          searchedServer = server;
          searchedPort = port;
          searchedCharset = charset;
          log(strFuncName + " Got. server=" + server + ":" + port +
          " (charset=" + charset + ")");
        }
        //---------
        return lines;
      }catch( Exception ex ){
        // Reached when the connect, the banner wait or the decoding throws. The stream is not
        // passed because it belongs to this try block.
        closeConnection(tcp, null);
        searchedServer = server;
        searchedPort = port;
        searchedCharset = charset;
        SearchError = "NG: 接続できません. server=" + server + 
          ":" + port + " (Ip=" + target + "検索NG)";
        eLog(strFuncName + SearchError, ex);
        //-----//以下は試験的なもの。
        lock( _faultServer.SyncRoot ) {
          // replaceLongByStr_nM returns NullIndex when the server is not yet listed, and only then
          // is a new entry added, so each server appears once with its latest failure time.
          if( _faultServer.replaceLongByStr_nM(server, KjTime.Now) == _faultServer.NullIndex )
            _faultServer.put_nM(KjTime.Now, server);
        }
        //---------
      }
      //----------
      return null;
    }
    private string trimOrNull(string str)
    {
      try{
        str = str.Trim( new char[]{' ','\t','\u3000'} );
        if( str.Length < 1 )  return null;
        return str;
      }catch{}
      return null;
    }

    //EPSv8から拝借。-------------------
    private StringUtil Search(string target, string server, int port,
      string charset, char rw, ref int ttl)
    {
      // Each recursive call builds its own tag, so the log shows ttl and target per hop.
      string strFuncName = "[Search]["+ttl+"]["+target+"]";
      // Set only by the outer catch; it triggers one retry against the default server.
      bool needDefault = false;  //２重ループ

      log(strFuncName + KjString.str_Enter);
      SearchError = null;
      if( (target = trimOrNull(target)) == null )
      {
        SearchError = "NG: target NOZLS";
        eLog(strFuncName + SearchError, null);
        return null;
      }
      //------
      if( _badServer.Contains(server) ) {
        if( _prevSearchResult == null ) {
          SearchError = "NG: server \"" + server + "\" is BAD server.";
          eLog(strFuncName + SearchError, null);
          return null;
        }
        log(strFuncName + " Bad server, but previous reply exists.");
        searchedServer = _prevSearchedServer;
        searchedPort = _prevSearchedPort;
        searchedCharset = _prevSearchedCharset;
        log(strFuncName + " Reply by previous result. server=" + searchedServer + 
          ":" + searchedPort + " (charset=" + searchedCharset + ")");
        return _prevSearchResult;
      }
      //------
      log(strFuncName + " Start, 指定server=\"" + server + ":" + port + "\"");
      //---------
      ttl = ttl - 1;
      // The TTL is decremented before every hop, including recursive calls, and passed by ref, so
      // the total number of hops across a whole Search chain is bounded by the initial value; with
      // ttl=3 at most three connections are attempted.
      if( ttl < 0 ) {  //無限ループ除け
        SearchError = "NG: TTL limit";
        eLog(strFuncName + SearchError, null);
        return null;
      }
      //---------
      if( server == null ) {
        // With no server given, the ccTLD name picks the key. For example, "jp" is looked up as
        // "*.jp" and, if that is missing, as "*.default"; port, charset and rw come back through
        // out.
        string name = ccTLD.get_ccTLD(target);  //jp, com, default
        if( name == null )  name = "default";
        server = Db.getWhoisServer("*."+name, out port, out charset, out rw);
        if( server == null && !name.Equals("default") ) {
          //".jp"は使用する、が.whois-servers.netに存在しない。。
          server = Db.getWhoisServer("*.default", out port, out charset, out rw);
        }
        if( server == null ) {
          SearchError = "NG: No Whois server (Registed "+Db.countDomain+" servers)";
          return null;
        }
        log(strFuncName + " Got WhoIsServer=" + server 
          + " port=" + port);
      }
      //-------
      string recvStr = null;
      TcpClient tcp = new TcpClient();
      tcp.ReceiveBufferSize = 12800;
      try{
        if( KjString.isNOZLS(charset) )  charset = "iso-2022-jp";
        BindataUtil bUtil = new BindataUtil();
        tcp.Connect( server, port );
        NetworkStream ns = tcp.GetStream();
        NsReceiver nsr = new NsReceiver(_log, ns);
        log(strFuncName + " \"" + server+":"+port+
          "\" CONNECTED. charset=" + charset);
        //-------
        string str0 = null;
        if( rw != 'w' ) {
          // This banner wait uses 1500 ms, while SearchSimple and Search_byRwhois use 2500 ms.
          str0 = nsr.waitFor_igC("%rwhois v-", 1500);
        }
        if( str0 == null ) {
          nsr.Dispose();
          if( rw != 'w' )  log(strFuncName + " Not rwhois, Maybe whois");
          _rwhois = false;
          recvStr = target;
        }else{
          var kjs = new KjString(nsr.waitFor_CRLF(3000, true));
          log(strFuncName + " kjs2=" + kjs.String);
          nsr.Dispose();
          recvStr = Search_rwhoisDomain(ns, kjs, target);
        }
        // Captures a parenthesised handle of "NET-" followed by five 1 to 3 digit groups; for
        // example, "(NET-10-0-0-0-1)" captures "NET-10-0-0-0-1".
        var rs = new Regex(@"\((NET-[0-9]{1,3}-[0-9]{1,3}-[0-9]{1,3}-[0-9]{1,3}-[0-9]{1,3})\)");
        //-------
        log(strFuncName + " さぁ本体データ受信しようぜ!");
        //-------
        try{
          nsr = new NsReceiver(_log, ns);
          if( recvStr == null )  recvStr = target;
          nsr.sendAscii_withCRLF(recvStr);
          //----------
          byte[] bary = nsr.recvAll( 5000, 500, 300);
          if( bary != null )  bUtil.putDirect(bary);
          else  _badServer.put(server);
          nsr.Dispose();
        }catch( Exception ex ) {
          eLog(strFuncName, ex);
          closeConnection(tcp, ns);
          SearchError = "NG: " + ex.ToString();
          return null;
        }
        log(strFuncName + " Read() Ok, Let's DISC.");
        closeConnection(tcp, ns);
        //-------------
        var recvBin = bUtil.connectedData;
        if( recvBin == null )  {
          SearchError = "NG: No Recv";
          return null;
        }
        //-------
        TextEnc.getEncoding(ref charset);
        recvStr = ByteConv.other2Uni(charset, recvBin);
        if( recvStr == null )  recvStr = "";
        log(strFuncName + " received, charset="+charset+
          ", decoded as:\r\n" + recvStr);
        recvStr = recvStr.Trim( new char[]{' ','\t','\u3000','\u00A0', '\r', '\n'} );
        if( recvStr.Length < 1 )  {
          log(strFuncName + " EBR: (empty body responce), NOZLS");
        }
        //-------受信バイナリがEUC-JPだったらlockupする(javaと同様)
        if( recvStr.StartsWith("??????") ) {
          // A body that starts with six '?' characters is treated as a failed decode. The raw
          // bytes are dumped to a per-server debug file in _workDir and decoded again: as EUC-KR
          // when the charset was ISO-2022-KR, otherwise as UTF-8.
          var lllog = new TorveNix.KjLog(_workDir, "WhoIsDebug-"+server, 0, "txt");
          lllog.writeBinData(recvBin, true);
          if( charset.Equals("ISO-2022-KR") ) {
            charset = "EUC-KR";
          }else{
            charset = "UTF-8";
          }
          recvStr = ByteConv.other2Uni(charset, recvBin);
          log(strFuncName + " Try " + charset + ", recvStr=" + recvStr);
        }
        //-------
        string rnrn = KjString.detectCRLFstring(recvStr, "\r\n");
        var lines = new StringUtil();
        lines.split_byString(recvStr, rnrn);
        // An empty body is retried once against the default server, unless the default is the same
        // server or none is configured.
        if( KjString.isNOZLS(recvStr) ){
          //-----
          int retryPort;
          // The out arguments overwrite charset and rw with the default server's values; charset
          // is then replaced again by Db.getCharset for that server.
          string retryServer = Db.getWhoisServer("*.default", 
            out retryPort, out charset, out rw);
          
          log(strFuncName + " " + server + ":" + port + 
            " replied 0 data, Try default, " + retryServer + ":" + retryPort);
          if( retryServer != null  &&  !retryServer.Equals(server) )  {
            charset = Db.getCharset(retryServer);
            // The empty response becomes the previous result, so the next hop can fall back to it.
            _prevSearchResult = lines;
            _prevSearchedServer = server;
            _prevSearchedPort = port;
            _prevRwhois = _rwhois;
            // The same ttl is passed by ref, so this retry uses up a hop like any other jump.
            return Search(target, retryServer, retryPort, charset, rw, ref ttl);
          }else{
            SearchError = "NG: 0 byte Recv";
            return null;
          }
        }else{
          //-----
          int lineCount = lines.Length;
          // A line containing exactly one "(NET-a-b-c-d-e)" handle restarts the search on the same
          // server with that handle as the target, so the final answer is the more specific
          // network record.
          for( int ii=0; ii<lineCount; ii++ )  {
            // Lines are scanned from the top, and the first one with exactly one handle wins. A
            // line such as "(NET-1-2-3-4-5) (NET-6-7-8-9-10)" has two matches and is skipped.
            recvStr = lines[ii];
            if( KjString.notNOZLS(recvStr) ) {
              var mcs = rs.Matches(recvStr);
              if( mcs.Count == 1 ) {
                target = mcs[0].Groups[1].Value;
                _prevSearchResult = lines;
                _prevSearchedServer = server;
                _prevSearchedPort = port;
                _prevSearchedCharset = charset;
                _prevRwhois = _rwhois;
                return Search(target, server, port, charset, rw, ref ttl);
              }
            }
          }
          //-----
          string referralLine = recvStr;
          // referralLine is passed by ref and receives the matching line; the return value is that
          // line's index, or another value when no line matches.
          int ptrAold = lines.getIndex_cmp(
            "%referral rwhois://", StringUtil.cmpMode.IC_AS, ref referralLine );
          // A referral is followed only when it is on the first or second line; a referral further
          // down the response is ignored.
          if( ptrAold == 0   ||  ptrAold == 1 )  //流石に2行目以降は無いだろう
          {  //%referral rwhois://whois.jprs.jp/ OrgName=検索 OrgID=XXXXX XXXX
            var kjs = new KjString(referralLine);
            if( kjs.Divide("//", null) )  kjs.useLatter();
            if( kjs.Divide("/", null) )   kjs.useFormer();
            string rServer = kjs.String;
            // The port defaults to 43 both when the referral has no ":port" part and when the text
            // after the colon is not a strict integer.
            string rPort = "43";
            if( kjs.Divide(":", null) ) {
              rServer = kjs.DivFormer;
              rPort = kjs.DivLatter;
            }
            int rPortI = 43;
            if( !KjString.convertToInt32_strict(rPort, ref rPortI) )  rPortI = 43;
            string jump_server = rServer;
            //--------
            if( _badServer.Contains(jump_server) && _prevSearchResult != null ) {
              log(strFuncName + " Next server is BadServer, return here.");
              searchedServer = _prevSearchedServer;
              searchedPort = _prevSearchedPort;
              searchedCharset = _prevSearchedCharset;
              log(strFuncName + " Reply by _prevSearchResult. server=" + _prevSearchedServer + 
                ":" + _prevSearchedPort + " (charset=" + _prevSearchedCharset + ")");
              return _prevSearchResult;
            }
            charset = Db.getCharset(jump_server);
            _prevSearchResult = lines;
            _prevSearchedServer = server;
            _prevSearchedPort = port;
            _prevSearchedCharset = charset;
            _prevRwhois = _rwhois;
            // rw is forced to 'r', so the referred server is always checked for an rwhois banner.
            return Search(target, jump_server, rPortI, charset, 'r', ref ttl);
          }
          //------
          string[] hitLine = null;  int hitCount = -1;
          // Jump rules are matched on the current server name. Each rule's key decides whether its
          // target is followed: "!^\"" means jump when no line equals the key, "!\"" means jump
          // when no line starts with it, "^\"" means jump when a line equals it, "\"$" means jump
          // when a line ends with it, and "\"" means jump when a line starts with it. A key of the
          // form "^\"...\"*" or "\"...\"*" takes the target from the matching line itself.
          var mtch = Db.JumpTbl.collectMembers_nM(0, server );
          while( mtch != null ) {
            hitCount = -1;
            hitLine = mtch.getTop_nM(true, ref hitCount);
            // A negative hitCount means there are no more rows, which ends the rule scan.
            if( hitCount < 0 )  break;
            var jump_key = new KjString(hitLine[1]);
            var jump_server = new KjString(hitLine[2]);
            // This loop runs at most once per rule: each branch either returns or breaks, and the
            // final break leaves it when no key form matches.
            while( jump_key.not_NOZLS ) {
              if( jump_server.NOZLS )  break;
              string js = jump_server.String;
              int jp = 43;
              // A "host:port" target is split, and 43 is used when the port part does not convert
              // to an int.
              if( jump_server.Divide(":", "") ) {
                js = jump_server.DivFormer;
                jp = jump_server.get_divLatter_asInt(43);
              }
              //--------
              if( jump_key.StartsWith("!^\"") ) {
                // The marker characters are trimmed off, so only the quoted text is compared
                // against the lines.
                jump_key.Trim(null, new char[]{'!','^','\"'});
                if( lines.getIndex_cmp(jump_key.String, StringUtil.cmpMode.IC_PURE)
                  != lines.NullIndex )
                {
                   break;
                }
                //-------
                if( js.StartsWith("$$") ) {
                  // A target that starts with "$$" is resolved by running the macro named by it
                  // over the response; an empty result means no jump is needed.
                  js = ptnMatch2(js, lines, out jp);
                  if( js.Length < 1 ) break;
                }
                // getCharset2 also sets rw for the new server through out, so the next hop uses
                // that server's own rwhois flag.
                charset = Db.getCharset2(js, out rw);
                _prevSearchResult = lines;
                _prevSearchedServer = server;
                _prevSearchedPort = port;
                _prevSearchedCharset = charset;
                _prevRwhois = _rwhois;
                return Search(target, js, jp, charset, rw, ref ttl);
              }
              if( jump_key.StartsWith("!\"") ) {
                jump_key.Trim(null, new char[]{'!','\"'});
                if( lines.getIndex_cmp(jump_key.String, StringUtil.cmpMode.IC_STARTS_WITH)
                  != lines.NullIndex )
                {
                  break;
                }
                //-------
                if( js.StartsWith("$$") ) {
                  js = ptnMatch2(js, lines, out jp);
                  if( js.Length < 1 ) break;
                }
                charset = Db.getCharset2(js, out rw);
                _prevSearchResult = lines;
                _prevSearchedServer = server;
                _prevSearchedPort = port;
                _prevSearchedCharset = charset;
                _prevRwhois = _rwhois;
                return Search(target, js, jp, charset, rw, ref ttl);
              }
              //---------------
              if( jump_key.EndsWith_ssC("\"*") && jump_key.StartsWith("^\"") ) {
                jump_key.Trim(null, new char[]{'^','*','\"'});
                int ptr = lines.getIndex_cmp(jump_key.String,
                  StringUtil.cmpMode.IC_PURE);
                if( ptr != lines.NullIndex ) {
                  // For a line "Whois Server: host.example" and key "Whois Server:", the text
                  // after the key is trimmed to "host.example" and then reshaped with the rule's
                  // target through ptnMatch.
                  var whole = new KjString(lines.getString(ptr));
                  if( whole.Divide(jump_key.String, "") )
                    whole.useLatter();
                  whole.Trim("", new char[]{' ','\t','\u3000'});
                  //----- abc $$ $*$*$  -> abc xx yy zz
                  whole = new KjString(ptnMatch(whole.String, hitLine[2]));

                  js = whole.String;
                  jp = 43;
                  if( whole.Divide(":", null) ) {
                    js = whole.DivFormer;
                    jp = whole.get_divLatter_asInt(43);
                  }
                
                  charset = Db.getCharset2(js, out rw);
                  _prevSearchResult = lines;
                  _prevSearchedServer = server;
                  _prevSearchedPort = port;
                  _prevSearchedCharset = charset;
                  _prevRwhois = _rwhois;
                  return Search(target, js, jp, charset, rw, ref ttl);
                }
              }
              if( jump_key.EndsWith_ssC("\"*") && jump_key.StartsWith("\"") ) {
                jump_key.Trim(null, new char[]{'*','\"'});
                //----- "*abc  chars  *$*$\n
                //Considering 2ch Rule, jump_key is unique.
                string hst = null; int ptr = lines.getIndex_cmp(jump_key.String,
                  StringUtil.cmpMode.IC_STARTS_WITH, ref hst);//重複検査なし
                if( ptr != lines.NullIndex ) {
                  var whole = new KjString(hst);
                  if( whole.Divide(jump_key.String, "") )
                    whole.useLatter();
                  whole.Trim("", new char[]{' ','\t','\u3000'});
                  //----- abc $$ $*$*$  -> abc xx yy zz
                  whole = new KjString(ptnMatch(whole.String, hitLine[2]));
                  js = whole.String;
                  jp = 43;
                  if( whole.Divide(":", null) ) {
                    js = whole.DivFormer;
                    jp = whole.get_divLatter_asInt(43);
                  }
                
                  charset = Db.getCharset2(js, out rw);
                  _prevSearchResult = lines;
                  _prevSearchedServer = server;
                  _prevSearchedPort = port;
                  _prevSearchedCharset = charset;
                  _prevRwhois = _rwhois;
                  return Search(target, js, jp, charset, rw, ref ttl);
                }
              }
              //---------
              if( jump_key.StartsWith("^\"") ) {
                jump_key.Trim(null, new char[]{'^','\"'});
                if( lines.getIndex_cmp(jump_key.String, StringUtil.cmpMode.IC_PURE) 
                  == lines.NullIndex ) 
                {
                  break;
                }
                //-------
                if( js.StartsWith("$$") ) {
                  js = ptnMatch2(js, lines, out jp);
                  if( js.Length < 1 ) break;
                }
                charset = Db.getCharset2(js, out rw);
                _prevSearchResult = lines;
                _prevSearchedServer = server;
                _prevSearchedPort = port;
                _prevSearchedCharset = charset;
                _prevRwhois = _rwhois;
                return Search(target, js, jp, charset, rw, ref ttl);
              }
              if( jump_key.EndsWith_ssC("\"$")) {
                // The form ending in "\"$" jumps only when some line ends with the key.
                jump_key.Trim(null, new char[]{'$','\"'});
                if( lines.getIndex_cmp(jump_key.String, StringUtil.cmpMode.IC_ENDS_WITH) 
                  == lines.NullIndex ) 
                {
                  break;
                }
                //------- REVISED 20050515
                if( js.StartsWith("$$") ) {
                  js = ptnMatch2(js, lines, out jp);
                  if( js.Length < 1 ) break;
                }
                charset = Db.getCharset2(js, out rw);
                _prevSearchResult = lines;
                _prevSearchedServer = server;
                _prevSearchedPort = port;
                _prevSearchedCharset = charset;
                _prevRwhois = _rwhois;
                return Search(target, js, jp, charset, rw, ref ttl);
              }
              //---------
              if( jump_key.StartsWith("\"") ) {
                jump_key.Trim(null, new char[]{'\"'});
                if( lines.getIndex_cmp(jump_key.String,
                  StringUtil.cmpMode.IC_STARTS_WITH) == lines.NullIndex )
                {
                  break;
                }
                //-------
                if( js.StartsWith("$$") ) {
                  js = ptnMatch2(js, lines, out jp);
                  if( js.Length < 1 ) break;
                }
                charset = Db.getCharset2(js, out rw);
                //----------
                _prevSearchResult = lines;
                _prevSearchedServer = server;
                _prevSearchedPort = port;
                _prevSearchedCharset = charset;
                _prevRwhois = _rwhois;
                return Search(target, js, jp, charset, rw, ref ttl);
              }
              // No key form matched, so this rule is abandoned and the next row is read.
              break;
            }
          }//while.
          //-----------
          searchedServer = server;
          searchedPort = port;
          searchedCharset = charset;
          log(strFuncName + " Got. server=" + server + ":" + port +
            " (charset=" + charset + ")");
          //-----
          simplifyResponse(ref lines, server);
          return lines;
        }
      }catch( Exception ex ){
        closeConnection(tcp, null);
        SearchError = "NG: 接続できません. server=" + server + 
          ":" + port + " (Ip=" + target + "検索NG)";
        eLog(strFuncName + SearchError, ex);
        _badServer.put(server);
        needDefault = true;
        //port等は、外見からの情報として刷新しない
      }
      //------------
      if( needDefault ) {
        // Port, charset and rw are overwritten here; the retry happens only when a default exists
        // and differs from the server that failed.
        string retryServer = Db.getWhoisServer("*.default", out port, out charset, out rw);
        log(strFuncName + " " + server + " failed, Try default, " + retryServer + ":" + port);
        if( retryServer != null  &&  !retryServer.Equals(server) )  {
          charset = Db.getCharset(retryServer);
          return Search(target, retryServer, port, charset, rw, ref ttl);
        }
      }
      //----------
      return null;
    }
    //----------
    private void simplifyResponse(ref StringUtil recvSu, string server)
    {
      if( recvSu == null )  return;
      //-----
      int[] idx_bro = null;
      // idx_bro is the cursor that fetchNextLine advances, and delete(idx_bro, true) removes the
      // line it points at.
      while( recvSu.fetchNextLine(ref idx_bro, out string str) != recvSu.NullIndex ) {
        //-----
        for(; str.StartsWith("%") ;) {  //Upto Next RR Data
          if( str.StartsWith("%error")  ||  str.StartsWith("% No match ") )  break;
          recvSu.delete(idx_bro, true);
          break;
        }
        //-----
        if( str.StartsWith("#") )  recvSu.delete(idx_bro, true);
        else if( str.StartsWith("comment") )  recvSu.delete(idx_bro, true);
      }
      //-----
      if( !server.Equals("whois.krnic.net") ){
        // Bracketed "[ ... ]" text is kept only for whois.krnic.net; for every other server it is
        // removed.
        recvSu.deleteALL_embracedBy("[ ", " ]" );  //Spammerには重要か否か、要検討。
      }
    }
    //-------------
    private string ptnMatch(string src, string ptn)
    {
      var kjs = new KjString(ptn);
      // strArray[1], taken from the quote-delimited chunking, is the delimiter used to cut src.
      string[] strArray = kjs.chunk("\"", "\"", null);  //null->whole chunk.
      if( strArray == null  ||
        KjString.isNOZLS(strArray[1]) )  return src;
      kjs = new KjString(src);
      // src is split at the delimiter. A pattern starting with *" keeps the part before it and one
      // ending with "* the part after; when the delimiter is missing or empty, or the pattern has
      // neither form, src comes back unchanged.
      if( !kjs.Divide(strArray[1], null) )  return src;
      //レスから見たDivFormer,Latterの順序でOKだと思う
      //werd.bizも、wdd.comも。
      if( ptn.StartsWith("*\"") )  return kjs.DivFormer;
      if( ptn.EndsWith("\"*" ) )  return kjs.DivLatter;
      return src;
    }
    //-------------
    private string ptnMatch2(string str, StringUtil whoisResp, out int port)
    {
      string strFuncName = "[ptnMatch2]["+str+"]";
      log(strFuncName + KjString.str_Enter);
      port = 43;
      // A new macro runner is built for each call, loading the filter named by str from _cfgFile
      // and running it over the whole response.
      var kjmUtil = new KjMacro(_workDir, _log);
      kjmUtil.read_filterFile(_cfgFile, str);
      kjmUtil.prepare();
      int ie_code = kjmUtil.exec(0, whoisResp, out StringUtil effectiveChanged);
      // Exec codes 2 and 3 are only logged; the output is still read afterwards.
      if( ie_code == 2 || ie_code == 3 )
      {
        eLog(strFuncName + " ? exec() code=" + ie_code, null);
      }
      // The first output line is the jump target in "host[:port]" form; port stays 43 unless a
      // convertible number follows the colon.
      string server = effectiveChanged.getTop(true);
      if( KjString.isNOZLS(server) ) {
        log(strFuncName + " KjMacro()により、Jump不要と判定.");
        return "";
      }
      var kjString = new KjString(server);
      if( kjString.Divide(":", "") ) {
        server = kjString.DivFormer;
        port = kjString.get_divLatter_asInt(43);
      }
      return server;
    }
    //-------------------------------
    private StringUtil Search_byRwhois(string target, string restrKey, 
      string server, int port, string charset, ref int ttl)
    {
      string strFuncName = "[Search_byRwhois]["+restrKey+"]";
      NetworkStream ns = null;
      // rw starts as 'r', so the banner is checked unless Db supplies a different flag when no
      // server was given.
      char rw = 'r';
      SearchError = null;
      if( (target = trimOrNull(target)) == null )
      {
        SearchError = "NG: target NOZLS";
        eLog(strFuncName + SearchError, null);
        return null;
      }
      //-------
      strFuncName += "[" + target + "][ttl=" + ttl + "]";
      log(strFuncName + KjString.str_Enter + 
        ", 指定server=\"" + server + ":" + port + "\" ttl=" + ttl);
      //---------
      ttl = ttl - 1;
      if( ttl < 0 ) {  //無限ループ除け
        SearchError = "NG: TTL limit";
        eLog(strFuncName + SearchError, null);
        return null;
      }
      //---------
      if( server == null ) {
        string name = ccTLD.get_ccTLD(target);  //jp, com, default
        if( name == null )  name = "default";
        server = Db.getWhoisServer("*."+name, out port, out charset, out rw);
        if( server == null && !name.Equals("default") ) {
          //".jp"は使用する、が.whois-servers.netに存在しない。。
          server = Db.getWhoisServer("*.default", out port, out charset, out rw);
        }
        if( server == null ) {
          SearchError = "NG: No Whois server (Registed "+Db.countDomain+" servers)";
          return null;
        }
        log(strFuncName + " Got WhoIsServer=" + server 
          + " port=" + port);
      }
      //-------
      TcpClient tcp = new TcpClient();
      tcp.ReceiveBufferSize = 12800;
      string str0 = null;
      string recvTarget = null;
      // recvTarget is sent on the same connection whether or not the handshake succeeded.
      try{
        if( KjString.isNOZLS(charset) )  charset = "iso-2022-jp";
        BindataUtil bUtil = new BindataUtil();
        tcp.Connect( server, port );
        ns = tcp.GetStream();
        NsReceiver nsr = new NsReceiver(_log, ns);
        log(strFuncName + " \"" + server + "\" " + port +
          " CONNECTED. charset=" + charset);
        //-------//こんな!!感じです↓
        //%rwhois V-1.0:2:0
        //-rwhois://shp3.apnic.net:4321/auth-area=jp,forward=yes
        //%ok
        if( rw != 'w' ) {
          str0 = nsr.waitFor_igC("%rwhois v-", 2500);  //rwhoisなら
        }
        if( str0 == null ) {
          nsr.Dispose();
          if( rw != 'w' )  log(strFuncName + " Not rwhois, Maybe whois");
          recvTarget = target;  //for(;;) 1回目はIP番を送るために
        }else{
          var kjs = new KjString(nsr.waitFor_CRLF(3000, true));
          log(strFuncName + " kjs2=" + kjs.String);
          nsr.Dispose();
          // restrKey comes from the "rwhois-target:" prefix; any value other than "domain" uses
          // the person handshake.
          if( restrKey.Equals("domain") ) {
            recvTarget = Search_rwhoisDomain(ns, kjs, target);
          }else{
            recvTarget = Search_rwhoisPerson(ns, kjs, target);
          }
          // A failed handshake falls back to sending the bare target.
          if( recvTarget == null )  recvTarget = target;
        }
        //---------
        nsr = new NsReceiver(_log, ns);
        nsr.sendAscii_withCRLF(recvTarget);
        // Unlike Search, the reply is decoded by recvAll with the given charset and has no retry,
        // referral or simplification step.
        str0 = nsr.recvAll(5000, 500, 60, charset);
        nsr.Dispose();
        log(strFuncName + " recvStr="+str0);
        //-----
        string rnrn = KjString.detectCRLFstring(str0, "\r\n");
        var lines = new StringUtil();
        // An empty reply gives an empty line list rather than a failure, because no emptiness
        // check follows.
        lines.split_byString(str0, rnrn);
        log(strFuncName + " Read() Ok, Let's DISC.");
        closeConnection(tcp, ns);
        //-----
        searchedServer = server;
        searchedPort = port;
        searchedCharset = charset;
        log(strFuncName + " Got. server=" + server + ":" + port +
          " (charset=" + charset + ")");
        return lines;
      }catch( Exception ex ){
        eLog(strFuncName + " Read() Excep! DISC this.", ex);
        closeConnection(tcp, ns);
        SearchError = "NG: " + ex.ToString();
        return null;
      }
    }

    private void closeConnection(TcpClient tcp, NetworkStream ns)
    {
      // Each Close sits in its own try, so a failing stream close still lets the client close;
      // either argument may be null.
      if( ns != null ) {
        try{ ns.Close(); }catch{}  //.DISC.シナ。
      }
      if( tcp != null ) {
        try{ tcp.Close(); }catch{}
      }
    }
    //---EPSv8実装ここまで---------//WhoIs class.
    //-------------------------
    public object UserInfo
    {
      // Set-only; the value is copied into every result, whether it succeeds or fails.
      set{  _userInfo = value;  }
    }
    //------------------------
    public WhoisResultEventArgs Search_exec(string target, int ttl)
    {
      // A null server makes Search pick one from Db by the target's ccTLD. Port -1 and rw '?' are
      // placeholders that the lookup overwrites.
      return Search_exec(target, null, -1, null, '?', ttl);
    }
    //--------------
    public WhoisResultEventArgs SearchSimple_exec(string target, string server, int port, 
      char rw, string charset)
    {
      log("[SearchSimple_exec] Enter, target=" +   target +
        " server=" +  server + ":" + port );
      // _ttl is fixed at 1, so search_nonThread always takes the SearchSimple path for this entry
      // point.
      _iniServer = server; _iniPort = port; _iniCharset = charset;
      _target = target; _server = server; _port = port; _charset = charset;
      _rw = rw; _ttl = 1;
      return search_nonThread();
    }
    //-------------
    public WhoisResultEventArgs Search_exec(string target, 
      string server, int port, string charset, char rw, int ttl)
    {
      _iniServer = server; _iniPort = port; _iniCharset = charset;
      _target = target; _server = server; _port = port; _charset = charset;
      _rw = rw; _ttl = ttl;
      return search_nonThread();
    }

    //-------------
    public bool Search_byThread(string target,
      string server, int port, string charset, char rw, int ttl)
    {
      // These fields are shared with the worker thread, so starting a second search on the same
      // instance before the first finishes overwrites its inputs.
      _iniServer = server; _iniPort = port; _iniCharset = charset;
      _target = target; _server = server; _port = port; _charset = charset;
      _rw = rw; _ttl = ttl;
      try{
        // The thread is a background thread, so it does not keep the process alive once foreground
        // threads end.
        Thread thr = new Thread(new ThreadStart(search_thread));
        if( thr != null ){
          thr.IsBackground = true;
          thr.Start();
        }
      }catch( Exception ex ) {
        eLog("[Search_byThread]", ex);
        // A false return means no thread was started and no event will be raised.
        return false;  //Search as NON-thread.
      }
      return true;
    }
    //---
    private WhoisResultEventArgs search_nonThread( )
    {
      WhoisResultEventArgs ret;
      string strFuncName = "[search_nonThread]["+_target+"]";
      log(strFuncName + KjString.str_Enter);
      //-----
      try{
        bool success = true;
        StringUtil su = null;
        //-----DBM pre-compatible == doesn't have _charset.
        if( _charset == null ) {
          // When no charset is given, Db supplies it and also replaces the caller's rw flag.
          // search_thread has no such step, so there a null charset reaches the search and becomes
          // iso-2022-jp.
          _charset = Db.getCharset2(_server, out  _rw);
        }
        //------
        var kjs = new KjString(_target);
        if( kjs.StartsWith("rwhois-target:") ) {
          if( kjs.Divide("(", "") ) kjs.useFormer();
          kjs.Trim("", new char[]{' ','\t','\u3000'} );
          if( kjs.Divide(":", "") ) kjs.useLatter();
          kjs.Divide(":", "");
          _target = kjs.DivLatter;
          su = Search_byRwhois(_target, kjs.DivFormer,
            _server, _port, _charset, ref _ttl);
          // A null result or a set SearchError counts as failure, because inner steps can set an
          // error and still return lines.
          if( su == null  ||  SearchError != null )  success = false;
        }else{
          // A ttl below 2 uses SearchSimple, which makes a single hop with no referrals, jump
          // rules or default fallback.
          if( _ttl < 2 ) {
            su = SearchSimple(_target, _server, _port, _charset, _rw);
          }else{
            su = Search(_target, _server, _port, _charset, _rw, ref _ttl);
          }
          if( su == null  ||  SearchError != null  )  success = false;
        }
        // Every result carries the previous-hop response and the original arguments. Success adds
        // the server that answered and the hop before it; failure adds the error text.
        ret = new WhoisResultEventArgs(success, su,
          _prevSearchResult, _target, _iniServer, _iniPort, _iniCharset);
        ret.Log = _log;
        ret.UserInfo = _userInfo;
        if( success ) {
          ret.Server = searchedServer;
          ret.Port = searchedPort;
          ret.Rwhois = _rwhois;
          ret.set_Server2Port2(_prevSearchedServer, _prevSearchedPort, _prevRwhois);
          ret.getNetName();
        }else{
          ret.ErrorInfo = SearchError;
        }
      }catch( Exception ex ) {
        eLog(strFuncName, ex);
        SearchError = "NG: " + strFuncName + ex.ToString();
        ret = new WhoisResultEventArgs(false, null, null, _target,
          _iniServer, _iniPort, _iniCharset);
        ret.Log = _log;
        ret.UserInfo = _userInfo;
        ret.ErrorInfo = SearchError;
      }
      return ret;
    }
    //---
    private void search_thread()
    {
      // Chooses the search method the same way as search_nonThread but delivers the result through
      // OnWhoisEnd instead of returning it.
      string strFuncName = "[search_thread]["+_target+"]";
      log(strFuncName + KjString.str_Enter);
      //-----
      try{
        bool success = true;
        StringUtil su = null;
        //------
        var kjs = new KjString(_target);
        if( kjs.StartsWith("rwhois-target:") ) {
          if( kjs.Divide("(", "") ) kjs.useFormer();
          kjs.Trim( "", new char[]{' ','\t','\u3000'} );
          if( kjs.Divide(":", "") ) kjs.useLatter();
          kjs.Divide(":", "");
          _target = kjs.DivLatter;
          su = Search_byRwhois(_target, kjs.DivFormer,
            _server, _port, _charset,  ref _ttl);
          if( su == null  ||  SearchError != null )  success = false;
        }else{
          if( _ttl < 2 ) {
            su = SearchSimple(_target, _server, _port, _charset, _rw);
          }else{
            su = Search(_target, _server, _port, _charset, _rw, ref _ttl);
          }
          if( su == null  ||  SearchError != null  )  success = false;
        }
        // The previous hop fields belong to this instance and were written during this search, so
        // they describe the last jump it made.
        var e = new WhoisResultEventArgs(success, su,
          _prevSearchResult, _target, _iniServer, _iniPort, _iniCharset);
        e.Log = _log;
        e.UserInfo = _userInfo;
        if( success ) {
          e.Server = searchedServer;
          e.Port = searchedPort;
          e.Rwhois = _rwhois;
          e.set_Server2Port2(_prevSearchedServer, _prevSearchedPort, _prevRwhois);
          e.getNetName();
        }else{
          e.ErrorInfo = SearchError;
        }
        // The event is raised on the background thread, so handlers must marshal to another thread
        // themselves if they need to.
        OnWhoisEnd(e);
      }catch( Exception ex ) {
        eLog(strFuncName, ex);
        SearchError = "NG: " + strFuncName + ex.ToString();
        var e = new WhoisResultEventArgs(false, null, null,  _target,
          _iniServer, _iniPort, _iniCharset);
        e.Log = _log;
        e.UserInfo = _userInfo;
        e.ErrorInfo = SearchError;
        // If a handler throws during the success call above, this catch raises the event a second
        // time, now carrying a failure result.
        OnWhoisEnd(e);
      }
      return;
    }
    //-------
    public delegate void WhoisEndEventHandler(object sender, WhoisResultEventArgs e);
    /// <summary>
    /// Raised once per threaded search with either the result or the error.
    /// </summary>
    public event WhoisEndEventHandler OnWhoisEndHandler;
    //------
    public void addEv_WhoisEnd(WhoisEndEventHandler hdr)
    {
      // Equivalent to subscribing to OnWhoisEndHandler directly.
      OnWhoisEndHandler += hdr;
    }
    //------------
    public void remEv_WhoisEnd(WhoisEndEventHandler hdr)
    {
      OnWhoisEndHandler -= hdr;
    }
    //------------- Next, calling. Calling a Event.
    protected void OnWhoisEnd(WhoisResultEventArgs e)
    {
      // With no subscriber the result is simply dropped; handlers run synchronously on the calling
      // thread.
      if( OnWhoisEndHandler != null )  OnWhoisEndHandler(this, e);
      return;  
    }
  }//class

}//namespace
