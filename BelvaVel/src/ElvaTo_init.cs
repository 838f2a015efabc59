/*
 * Loads the service's startup settings from disk. The constructor reads a home file next to the
 * assembly to find the base directory and registers path keys with KjLog. It then calls
 * config_reader, which loads the main config under ctrl and uses its keys to set up the debug log,
 * the service log, the mutex log, the client certificate and the HTTP proxy. Callers must check
 * FatalError after construction: when it is set, config_reader never ran and the getters return
 * null. Messages written before any log exists are collected in evLog.
 */
using System;
using System.ServiceProcess;
using System.IO;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using KjCrypt;
using TorveNix;
using KjTcpIp;

namespace BelvaVel
{
  public class ElvaTo_init
  {
    private StringUtil         _cfg;
    private DbgLog             _log;
    private DbgLog            _klog;
    private string         _workDir;
    private string         _baseDir;
    private string[]          _args;
    public StringUtil        evLog = new StringUtil( null );
    public string       FatalError;
    public static string ExceptionStr;
    /// <summary>
    /// Returns null instead of throwing when idx is out of range or _args is null.
    /// </summary>
    private string arg( int idx ) {
      try { return _args[ idx ]; }
      catch { }
      return null;
    }

    public ElvaTo_init( string[] args )
    {
      const string cn = "[ElvaTo_init]";
      _args = args;

      string cfgF = KjDir.AssemblyDir + @"\ELVATO_HOME.cfg";
      // A missing home file is restored by renaming its .bak copy. If that still leaves no home
      // file but the .bak exists, the .bak is read instead. With neither file, construction stops
      // with FatalError.
      if ( ! KjFile.Exists( cfgF ) ) {
        string cfgFbak = cfgF + ".bak";
        KjFile.Rename( cfgFbak, cfgF );
        if ( ! KjFile.Exists( cfgF ) ) {
          if ( KjFile.Exists( cfgFbak ) ) cfgF = cfgFbak;
          else { FatalError = cn+" File NotFound: "+cfgF; return; }
        }
      }
      // The file's content, read as UTF-8, is used directly as the base directory path.
      _baseDir = KjLog.readFile2( cfgF, "UTF-8" );
      if ( ElvaTo.DebugNow ) add_evLog( " _baseDir="+_baseDir );
      if ( ! KjDir.Exists( _baseDir, false ) ) {
        FatalError = cn+" _baseDir NotFound: "+_baseDir;
        return;
      }
      KjLog.set_convKeys( "ELVATO_HOME", _baseDir );
      KjLog.set_convKeys( "SYSTEM_DIR", System.Environment.SystemDirectory );
      KjLog.set_convKeys( "FILTER_DIR",  _baseDir + @"\ctrl\filtering" );
      _workDir = _baseDir + @"\work";

      // _log is null here, so log() calls made in config_reader before the debug log is opened are
      // dropped.
      _cfg  = null;
      _log  = null;
      config_reader();  
    }
    private void add_evLog( string str ) {
      evLog.add_wM( str );
    }
    private void config_reader()
    {
      const string cn = "[config_reader]";
      _cfg = new StringUtil( null );
      // ELVATO_HOME is entered first, so the settings moved in from the config file follow it.
      _cfg.put( "ELVATO_HOME: \""+ _baseDir +"\"" );

      KjDir.createDir( _baseDir + @"\work" );

      KjLog cfgLog = new KjLog( false, _baseDir+@"\ctrl", "ElvaTo", "cfg" );
      StringUtil cfg3 =
        cfgLog.readFile_flags( KjLog.rMode.skipNumCmt | KjLog.rMode.skipComment, 0 );
      if ( cfg3 == null || cfg3.Length < 1 ) {
        add_evLog( "[config_reader] Empty config, " + cfgLog.FileName );
      }
      else _cfg.moveFrom( cfg3 );

      string lgF = _cfg.getValue_ssC( "ElvaTo.debug.log", null );
      if ( lgF != null ) {
        _log = new DbgLog( lgF, true );
        // Sizes are in kilobytes, with 1500 as the default. For example, 1500 gives a MaxSize of
        // 1,536,000 bytes.
        int lgSz = _cfg.getValue_asInt( "ElvaTo.debug.log.size", 1500 );
        _log.encoding = "UTF-8";
        _log.MaxSize  = lgSz * 1024L;
        _log.DumpDir  = WorkDir;
        log( cn+" Logging start.  Log size=", lgSz );
        // ExceptionStr is static, so text stored there before this point is copied into the new
        // debug log.
        if ( ExceptionStr != null ) log( "[!]"+ExceptionStr );
        log( "Base Dir=\"" + BaseDir + "\"" );
      }

      lgF = _cfg.getValue_ssC( "ElvaTo.log", null );
      if ( lgF != null ) {
        _klog = new DbgLog( lgF, true );
        int lgSz = _cfg.getValue_asInt( "ElvaTo.log.size", 1500 );
        _klog.encoding = "UTF-8";
        _klog.MaxSize  = lgSz * 1024L;
        klog( "[INFO] \"PROSERPINE Service\", size=" + lgSz.ToString() );
      }

      lgF = _cfg.getValue_ssC( "ElvaTo.mutexLog", null );
      // lgF has no default and may be null here; it is passed on and logged as it is.
      KjLog.use_mutexLog( lgF );
      log( cn+" ElvaTo.mutexLog=\"" +lgF+ "\"" );
      KjLog.w_mutexLog( 100, "Start, this=" + lgF );

      lgF = _cfg.getValue_ssC( "ElvaTo.pfx.file", null );
      // KjFile.Exists takes the path by ref, so it may rewrite lgF before it is stored; a file
      // that does not exist is never handed to AsClient.
      if ( KjFile.Exists( ref lgF ) ) {
        AsClient.pfxFile = lgF;
        log( " pfx file: \""+lgF+"\"" );
      }
      lgF = _cfg.getValue_ssC( "ElvaTo.pfx.passw", null );
      // The config holds the password encrypted, and it is decrypted with a fixed key. Only
      // "(set)" is logged, never the value.
      if ( KjString.notNOZLS( lgF ) ) {
        log( " ElvaTo.pfx.passw: (set)" );
        AsClient.pfxFilePassw =
          RijndaelUtil.simpleDecrypt( "PFX_PASSWORD_KEY_PLACEHOLDER", lgF );
      }

      // Falls back to ctrl\proxySettings_SVC.txt under the base directory when the key is absent.
      lgF = _cfg.getValue_ssC( "ElvaTo.proxySettings.config",
                               _baseDir+@"\ctrl\proxySettings_SVC.txt" );
      ElvaTo.HttpProxy = new ProxySet( lgF );
      log( cn+" HttpProxy.Enable=" + ElvaTo.HttpProxy.Enable );
      if ( ElvaTo.HttpProxy.Enable )
        log( cn+" Proxy "
          + ElvaTo.HttpProxy.httpServer + ":" + ElvaTo.HttpProxy.httpPort );
    }

    public DbgLog    get_log() { return _log; }
    public DbgLog   get_klog() { return _klog; }
    public StringUtil get_cfg() { return _cfg; }

    public string BaseDir { get { return _baseDir; } }
    public string WorkDir { get { return _workDir; } }

    private void klog( string mess )
    {
      // Both log helpers do nothing when their log was not configured.
      if ( _klog == null ) return;
      _klog.wLog( mess );
    }
    private void log( string mess )
    {
      if ( _log == null ) return;
      _log.wLog( "[ElvaTo]"+mess );
    }
    /// <summary>
    /// intv is appended directly to str, so str carries its own separator, as in "Log size=".
    /// </summary>
    private void log( string str, int intv ) {
      if ( _log == null ) return ;
      _log.wLog( "[ElvaTo]"+str+ intv.ToString() );
    }
  }
}
