/*
 * Downloads one file named by an FTP URL on a background thread and reports the outcome through an
 * end event. The constructor only stores settings; go() splits the URL into server and path once,
 * then starts a worker that connects, switches to binary mode, retrieves the file into the local
 * directory and disconnects. The worker and cancel() share the _CANCELED and _endRaised flags
 * under _endLock, so at most one end event is raised per run. FtpEndEventArgs carries the result,
 * the received file name or error text, and the wrapper's user values. Rossa tags strings with a
 * prefix when encrypting and chooses the decryption routine by that prefix.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using TorveNix;
using System.Net.Mime;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SecOptions;
using SecCert;
using SecShare;
using SecBase;
using KjCrypt;

namespace KjTcpIp {
    public class KjFtpWrap {
        public delegate void FtpEndEventHandler( Object sender , FtpEndEventArgs e );
        private    Thread  _thread;
        private    Ftp    _Ftp;
        private    DbgLog _log;
        private    bool   _pasv;
        private    string _URL;
        private    string _server;
        private    string _filepath;
        private    string _userId;
        private    string _passWd;
        private    int    _waitSec;
        private    string _localDir;
        private    string _encType;
        private    string _receiveFile;
        private    bool   _CANCELED;
        private    readonly object _endLock = new object();
        private    bool   _endRaised;
        private int _user_int0  = -1;
        private string _user_str0;
        private object _user_obj;
        /// <summary>
        /// The worker reads this when it builds the Ftp object, so set it before calling go() for
        /// it to take effect on that run.
        /// </summary>
        private   Ftp.FtpReceivingDataHandler _hdr2; //外部イベント・リスナーへガイドするとき
        public void setEv_OnReceivingData( Ftp.FtpReceivingDataHandler hdr2 ){ _hdr2=hdr2;}
        public event FtpEndEventHandler OnFtpEndHandler;
        //リスナーの一覧にhdr(の参照)を追加する
        public void addEv_OnFtpEnd( FtpEndEventHandler hdr ) { OnFtpEndHandler += hdr; }
        //リスナーの一覧からhdr(の参照)を削除する
        public void remEv_OnFtpEnd( FtpEndEventHandler hdr ) { OnFtpEndHandler -= hdr; }
        //イベント発生メソッド(デリゲート**を起動するメソッド)
        protected void OnFtpEnd( FtpEndEventArgs e ) {
            // Every event gets the wrapper's user values before any handler sees it, including the
            // cancel event, which has no server or path.
            e.set_user_values(_user_int0, _user_str0);
            e.set_user_values(_user_obj);
            // With no subscribers the delegate is null, so the event is skipped.
            if ( OnFtpEndHandler != null ) { 
                OnFtpEndHandler( this, e ); 
            }
        }

        /// <summary>
        /// The URL is not parsed here; leaving _server null makes go() parse it on the first call.
        /// The wait starts at 600 seconds.
        /// </summary>
        public KjFtpWrap( bool pasv , string fileURL , string user, string passw , string localDir ,  string encType  ){
            _log     = null;
            _pasv    = pasv;
            _URL     = fileURL;
            _server  = null;
            _filepath= null;
            _userId  = user;
            _passWd  = passw;
            _localDir = localDir; //受信されたローカルファイルはこのディレクトリへ保存される
            _encType = encType; //Shift-JIS,UTF-8
            _waitSec = 600;
            _receiveFile = null;
            _CANCELED    = false;
            _thread = null;
            _Ftp    = null;
        }
        public void set_log( DbgLog log ) { _log = log; }
        private void log( string str ) {
            if ( _log == null ) return;
            _log.wLog( "[KjFtpWrap]" + str );
        }
        private void eLog( string str , Exception ex ) {
            if (_log==null) return;
            _log.wLog( "[!][KjFtpWrap]" + str );
            if ( ex!=null) {
            _log.wLog(" Exception Inf:" + ex.ToString() );
            }
        }
        private string set_serverAndFilepath() {
            KjString url = new KjString(_URL);
            url.Trim( null , new char[] { ' ' , '\t' , '\u3000' } );
            String ftp = "ftp://";
            if( url.StartsWith_igC( ref ftp ) ) url.substring( ftp.Length , true );
            if( url.Divide( "/" ) == false ) return "NG: URL? "+_URL;
            _server   = url.DivFormer ;
            _filepath = "./" + url.DivLatter ;
            if( _server   == null || _server.Length   < 4 ) return "NG: URL? "+_URL;
            if( _filepath == null || _filepath.Length < 3 ) return "NG: URL? "+_URL;
            return "OK:";
        }
        /// <summary>
        /// Returns as soon as the thread starts; the download result arrives only through the end
        /// event. A maxWaitSec of 5 or less keeps the previous wait, 600 by default. _CANCELED is
        /// not reset, so after cancel() a later run raises no end event from the worker.
        /// </summary>
        public bool go( int maxWaitSec , out string rslt ) {
            rslt = "NG:";
            if ( _server == null ) {
                rslt = set_serverAndFilepath();
                if( rslt.StartsWith("NG:") ) return false;
            }
            if ( maxWaitSec > 5 ) {
                    _waitSec = maxWaitSec;
            }
            _endRaised = false;
            log("[go] Let's start thread...");
            try {
                // A background thread does not keep the process alive when the application exits.
                _thread = new Thread( new ThreadStart( ftpWrap_th ) );
                _thread.IsBackground = true;
                _thread.Start();
            } catch( Exception e ) {
                rslt = "NG: Thread ftpWrap_th() starting error! " + e.ToString();
                return false;
            }
            rslt = "OK: thread started.";
            return true;
        }

        private void ftpWrap_th() {
            // Trims only local copies; _userId and _passWd keep their original text.
            KjString space = new KjString( _userId );  space.Trim( null , KjString.SpCrLfChars );
            KjString passw = new KjString( _passWd );  passw.Trim( null , KjString.SpCrLfChars );
            log( "[ftpWrap_th] Ftpを開始します。 server=\"" + _server + "\"  user=\"" + space.ToString() + "\" " );
            try {
                _Ftp = new Ftp( 0 , _server , space.ToString() , passw.ToString() , _encType );
                _Ftp.set_log(_log);
                _Ftp.addEv_OnFtpReveivingData(_hdr2);
                _Ftp.Connect();
                _Ftp.setBinMode();
                _Ftp.retrieveFile( _filepath , _localDir , true , _waitSec );   //受信したらデータで完了通知される
                _Ftp.Disconnect();
                // The received name is read after Disconnect but before _Ftp is dropped, so the
                // object is still reachable.
                _receiveFile = _Ftp.get_recvFileName();     
                _Ftp = null;
                log( "[ftpWrap_th] Done. _receiveFile=\"" + _receiveFile + "\"" );
                // If cancel() has already run, takeEnd() refuses and this success result is
                // dropped silently.
                if( takeEnd() ) {
                    FtpEndEventArgs e = new FtpEndEventArgs( true , _receiveFile );
                    e.setServerAndPath(this._server, this._filepath);
                    OnFtpEnd( e );
                }
            } catch ( Exception ex ) {
                eLog( "[ftpWrap_th] Error while ftp!" , ex );
                // Best-effort disconnect; its own errors are swallowed so the failure event is
                // still raised.
                try { if( _Ftp != null ) _Ftp.Disconnect(); } catch {}
                if( takeEnd() ) {
                    // On failure receiveFile holds "NG: " plus the exception text instead of a
                    // file name.
                    FtpEndEventArgs e = new FtpEndEventArgs( false , "NG: " + ex.ToString() );
                    e.setServerAndPath(this._server, this._filepath);
                    OnFtpEnd( e );
                }
            }
        }
        // Only one end event is raised per run: the worker's result or cancel()'s.
        private bool takeEnd() {
            // The check and the set happen under one lock, so the worker and cancel() cannot both
            // claim the event.
            lock( _endLock ) {
                if( _CANCELED || _endRaised ) return false;
                _endRaised = true;
                return true;
            }
        }
        /// <summary>
        /// _CANCELED is set first so that a worker finishing later gets false from takeEnd(). When
        /// _Ftp is already null, the resulting exception is caught and ignored. The cancel event is
        /// raised only if doEndEvent is true and the worker had not already raised one.
        /// </summary>
        public void cancel( bool doEndEvent ) {
            bool endAlreadyRaised;
            lock( _endLock ) { _CANCELED = true; endAlreadyRaised = _endRaised; }
            try {
                _Ftp.Disconnect();
                _Ftp = null;
            } catch {}
            try {
                if ( _thread!=null ) _thread.Abort();
            } catch {}
            _thread = null;
            if ( doEndEvent == false || endAlreadyRaised ) return;
            try {
                FtpEndEventArgs e = new FtpEndEventArgs( false , "NG: CANCELED." );
                OnFtpEnd( e );
            } catch ( Exception ex ) {
                eLog( "[cancel] Error? " , ex );
            }
        }
        /// <summary>
        /// Same as cancel without an end event.
        /// </summary>
        public void Dispose() {
            cancel(false);
        }
    } //class KjFtpWrap

    /// <summary>
    /// Set up by the wrapper; result is true only for a completed retrieve.
    /// </summary>
    public class FtpEndEventArgs : EventArgs {
        protected bool _okng;
        protected string _receiveFile;
        protected int    _user_int0 = -1;
        protected string _user_str0;
        protected object _user_obj0;
        protected string _server;
        protected string _rPath;
        public FtpEndEventArgs( bool OkNg , string receiveFile ) {
            _okng        = OkNg;
            _receiveFile = receiveFile;
        }
        public void set_user_values( int i , string str ) { _user_int0 = i ; _user_str0 = str ; }
        public void set_user_values( object obj ) { _user_obj0 = obj ; }
        public void setServerAndPath(string serv, string rPath) { _server = serv; _rPath = rPath; }
        public bool result { get { return _okng; } }
        public string receiveFile { get { return _receiveFile; } }
        public int user_int { get { return _user_int0; } }
        public string user_str { get { return _user_str0; } }
        public object user_obj { get { return _user_obj0; } }
        public string server { get { return _server; } }
        public string rPath { get { return _rPath; } }
    } // class FtpEndEventArgs : EventArgs

    public class Rossa {
        private const string CommonPassw = "COMMON_PASSPHRASE_PLACEHOLDER";
        /// <summary>
        /// Uses the class's built-in passphrase.
        /// </summary>
        public static string decode( string enc_str ) { return decode(enc_str, CommonPassw); }
        /// <summary>
        /// A string starting with "!ENCR:" goes to EncDec.simpleDecrypt, which ignores passw; one
        /// starting with the other prefix goes to RijndaelUtil.simpleDecrypt with passw, after
        /// useLatter(':') strips the prefix. Without a known prefix, or when decryption throws, the
        /// input comes back unchanged, so a failed decrypt looks like plain text. A null input
        /// throws inside the try and returns null.
        /// </summary>
        public static string decode( string enc_str , string passw ) { 
            try{
                if( enc_str.StartsWith("!ENCR:") ) {
                    KjString kss = new KjString(enc_str); kss.useLatter(':');
                    return EncDec.simpleDecrypt(kss.String);
                }
                if( enc_str.StartsWith("☯☤:") ) {
                    KjString kss = new KjString(enc_str); kss.useLatter(':');
                    return RijndaelUtil.simpleDecrypt(passw, kss.String);
                }
            } catch {
            }
            return enc_str;
        }
        /// <summary>
        /// True only for plain text: length at least minLen and neither encrypted prefix. For
        /// minLen 4, "abc" is false. A null input throws inside the try and yields false.
        /// </summary>
        public static bool isGoodSource( string src_str , int minLen ) {
            try{                
                if( src_str.Length < minLen ) return false;
                if( src_str.StartsWith("!ENCR:") ) return false;
                if( src_str.StartsWith("☯☤:") ) return false;
                return true;
            } catch {
            }
            return false;
        }
        /// <summary>
        /// The prefix added here is the one decode() sends to RijndaelUtil.simpleDecrypt; the
        /// source text is passed with the "UTF-8" encoding name.
        /// </summary>
        public static string encode( string src_str ) { return "☯☤:" + RijndaelUtil.simpleEncrypt(CommonPassw, src_str, "UTF-8"); }
        public static string encode( string src_str , string passw ) { return "☯☤:" + RijndaelUtil.simpleEncrypt(passw, src_str, "UTF-8"); }
    }
} //namespace KjTcpIp
