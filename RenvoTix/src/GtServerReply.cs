//日本語UTF-8

using System;
using System.Collections;
using TorveNix;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using KjCrypt;
using SecBase;

namespace RenvoTix
{
    /// <summary>
    /// Serves one accepted connection as a small HTTP-style file responder. Asynchronous receives
    /// collect bytes until a blank line ends the header block. The request method and the Host and
    /// From headers are then recorded, and send_request_th runs on a Threader thread. That thread
    /// maps the request target to a path under the form's gtServerDir and picks a body: a folder's
    /// index.html, a file listed in the folder's index.info, or a 403/404 HTML stub. It writes the
    /// status line, headers and body back on the same socket. It then polls the socket until it
    /// closes or a short deadline passes, while the static credMode table is loaded and saved
    /// separately under its own lock.
    /// </summary>
    public class GtServerReply : IDisposable
    {
        ///<summary>true: 閉じられた、または監視ループを抜けた</summary>
        public bool ExitLoop = false;
        private TorveNix.DbgLog _log = null;
        private Form1 _f1;
        private string _fromHeader = "";
        private string _hostHeader = "www.*.com";
        private string logMarker;
        /// <summary>
        /// When _log is null, both log and eLog return at once. Any exception thrown by the writer
        /// is swallowed, so logging never breaks socket handling.
        /// </summary>
        void log( string str )
        {
            if ( null == _log ) return;
            try {
                _log.wLog( logMarker + str );
            }
            catch {}
        }
        void eLog( string str )
        {
            if ( null == _log ) return;
            try {
                _log.wLog( "[!]" + logMarker + str );
            }
            catch {}
        }

        public void Dispose()
        {
            Close();
        }
        public event EventHandler Disconnected;
        /// <summary>
        /// Runs under lock(this) and clears the event after invoking it. Handlers attached before
        /// the first call therefore run once; later calls find no subscribers.
        /// </summary>
        protected virtual void OnDisconnected( EventArgs e )
        {
            lock ( this ) {
                if ( null != Disconnected ) {
                    Disconnected( this, e );
                    Disconnected = null;
                }
            }
        }

        private int _id;
        public int Id {
            get { return _id; }
        }

        private readonly object syncSocket = new object();
        private System.Net.Sockets.Socket _socket;
        protected System.Net.Sockets.Socket SocLocal {
            get { return _socket; }
        }
        private System.Net.IPEndPoint _inside_localEndPoint;
        public System.Net.IPEndPoint Inside_LocalEndPoint {
            get {
                return _inside_localEndPoint;
            }
        }
        private System.Net.IPEndPoint _inside_remoteEndPoint;
        public System.Net.IPEndPoint Inside_RemoteEndPoint {
            get {
                return _inside_remoteEndPoint;
            }
        }
        /// <summary>
        /// Reads _socket without syncSocket. If closeLocal has already set _socket to null, the
        /// resulting exception is caught and the property reports false.
        /// </summary>
        public bool isLocalConnected {
            get {
                try {
                    if ( _socket.Connected ) return true;
                }
                catch {}
                return false;
            }
        }
        /// <summary>
        /// Maps Socket.Blocking to 1 (blocking) or 0 (non-blocking), and to -1 when reading it
        /// throws, such as after _socket became null. The setter acts only on 1 or 0, so writing
        /// back a -1 changes nothing, and errors are ignored.
        /// </summary>
        private int BlockingState {
            get {
                try {
                    if ( _socket.Blocking ) return 1;
                    return 0;
                }
                catch {}
                return -1;
            }
            set {
                try {
                    if ( 1 == value ) _socket.Blocking = true;
                    if ( 0 == value ) _socket.Blocking = false;
                }
                catch {}
            }
        }
        /// <summary>
        /// Sends zero bytes (count 0 from a 1-byte array) in non-blocking mode, then restores the
        /// previous blocking mode. The poll loop in send_request_th calls it about every 250 ms so
        /// that Socket.Connected reflects a recent operation. It returns early when the blocking
        /// state can't be read.
        /// </summary>
        private void send_0byteData_toInside()
        {
            string marker = "[send_0byteData_toInside]";
            try { log( marker + KjString.str_Enter );
                int blockingState1 = this.BlockingState;
                if ( blockingState1 < 0 ) return;
                try {
                    // The array length is irrelevant because Send is given a count of 0.
                    byte[] data = new byte[1];
                    this.BlockingState = 0;
                    this._socket.Send(data, 0, SocketFlags.None);
                }
                catch {}
                this.BlockingState = blockingState1;
                log( marker + KjString.str_End );
            }
            catch (Exception e) { eLog( marker + " End, " + e.ToString() ); }
        }
        /// <summary>
        /// The socket counts as closed only once closeLocal has nulled the field. A peer disconnect
        /// alone does not make this true; isLocalConnected covers that case.
        /// </summary>
        public bool isLocalClosed {
            get {
                if ( null == _socket ) return true;
                return false;
            }
        }
        /// <summary>
        /// Int32.MaxValue effectively disables the size check in ReceiveDataCallback unless a
        /// derived class lowers it through MaxReceiveLenght.
        /// </summary>
        private int _maxReceiveLength = Int32.MaxValue;
        protected int MaxReceiveLenght {
            get { return _maxReceiveLength; }
            set { _maxReceiveLength = value; }
        }

        private KjByte _recvBytes_in = null;
        protected KjByte RecvBytes_in {
            get {
                return _recvBytes_in;
            }
        }
        /// <summary>
        /// The endpoints are read first, and _socket is assigned near the end. If soc is null, an
        /// endpoint is not an IPEndPoint, or f1 is null, the exception is swallowed and _socket
        /// stays null. The object then reports closed, and StartReceive returns "NG: Closed".
        /// </summary>
        public GtServerReply( Socket soc, int id, Form1 f1 )
        {
            try {
                _inside_localEndPoint = (IPEndPoint)soc.LocalEndPoint;
                _inside_remoteEndPoint = (IPEndPoint)soc.RemoteEndPoint;
                Initialize();
                _id = id;
                logMarker = "[HashClient][" + id + "]";
                _f1 = f1;
                _log = f1.Log;
                _socket = soc;
                log( logMarker + " Browser's port=" + _inside_remoteEndPoint.Port );
            }
            catch {}
        }
        private void Initialize() {
            this.MaxReceiveLenght = Int32.MaxValue;
        }
        /// <summary>
        /// Shutdown and Close each ignore errors. Nulling _socket under syncSocket is what makes
        /// isLocalClosed true, and that ends the poll loop in send_request_th. Receive and Send
        /// calls take the same lock, so they don't run on a socket halfway through this teardown.
        /// </summary>
        private void closeLocal()
        {
            const string marker = "[closeLocal]";
            if ( null != _log ) log( marker + KjString.str_Enter );
            lock ( syncSocket ) {
                if ( null != _socket ) {
                    if ( null != _log ) log( marker + " _socket.Shutdown()..." );
                    try {
                        _socket.Shutdown( SocketShutdown.Both );
                    }
                    catch {}
                    if ( null != _log ) log( marker + " _socket.Close()..." );
                    try {
                        _socket.Close();
                    }
                    catch {}
                    _socket = null;
                }
            }
            if ( null != _log ) log( marker + KjString.str_End );
        }
        /// <summary>
        /// Close goes ahead only when setAifB(1, 0) succeeds, and stores 2 once teardown and the
        /// Disconnected event are done. send_request_th waits for the value 2 before its thread
        /// ends.
        /// </summary>
        private TorveNix.MonitoredInt _closeIsCalled = new TorveNix.MonitoredInt(false);
        /// <summary>ReceiveAbortedはこれにより起こる</summary>
        public void Close() {
            const string marker = "[Close]";
            // A concurrent or repeated Close returns here, so shutdown and the Disconnected event
            // happen at most once per object.
            if ( !_closeIsCalled.setAifB(1, 0) ) return;
            log( marker + KjString.str_Enter );
            ExitLoop = true;
            if ( null != _log ) log( marker + " ブラウザ側接続 Closing..." );
            closeLocal();
            if ( null != _log ) log( marker + " ブラウザ側接続 CLOSED" );
            OnDisconnected( new EventArgs() );
            _closeIsCalled.Value = 2;
            log( marker + KjString.str_End );
        }
        /// <summary>ブラウザ側からの非同期受信を開始する</summary>
        public string StartReceive()
        {
            // Result strings start with "OK:" or "NG:". Only one receive chain may be started,
            // because inside_receivingNow blocks a second call.
            string result;
            try {
                if ( isLocalClosed ) {
                    result = "NG: Closed";
                }
                else if ( inside_receivingNow ) {
                    result = "NG: Receiving now";
                }
                else {
                    inside_receivingNow = true;
                    // The buffer is passed as the async state so that ReceiveDataCallback can read
                    // the bytes from ar.AsyncState.
                    byte[] buf = new byte[2048];
                    lock ( syncSocket ) {
                        _socket.BeginReceive( buf, 0, buf.Length, SocketFlags.None, new AsyncCallback( ReceiveDataCallback ), buf );
                    }
                    result = "OK:";
                }
            }
            catch ( Exception e ) {
                result = "NG: " + e.ToString();
            }
            return result;
        }
        bool inside_receivingNow = false;
        private string _method;
        /// <summary>
        /// Runs on a thread-pool thread for each completed receive. Each chunk is appended to
        /// _recvBytes_in. The callback either re-arms BeginReceive, hands the whole request to a
        /// worker thread once "\r\n\r\n" is present, or closes on error.
        /// </summary>
        void ReceiveDataCallback( IAsyncResult ar )
        {
            const string marker = "[ReceiveDataCallback]";
            // Stays -1 when EndReceive throws, for example after closeLocal nulled _socket. That
            // case and a 0-byte read (peer shutdown) both lead to Close below.
            int bytesRead = -1;
            log( marker + KjString.str_Enter );
            try {
                lock ( syncSocket ) {
                    bytesRead = _socket.EndReceive( ar );
                }
            }
            catch ( Exception e ) {
                eLog( marker + e.ToString() );
            }

            if ( bytesRead <= 0 ) {
                log( marker + " Closed by Browser" );
                Close();
                return;
            }

            byte[] buf = (byte[])ar.AsyncState;
            // The first chunk creates the buffer from bytesRead bytes, and later chunks are
            // appended. The accumulated request is kept for the life of the object.
            if ( null == _recvBytes_in ) {
                _recvBytes_in = new KjByte( buf, bytesRead );
            }
            else {
                _recvBytes_in.append( buf, 0, bytesRead );
            }
            if ( MaxReceiveLenght < _recvBytes_in.Length ) {
                eLog( marker + " Too much recv" );
                Close();
                return;
            }
            int headerEndIdx = -1;
            // The header terminator is searched for only once at least 7 bytes have arrived. A
            // shorter buffer takes the re-receive branch.
            if ( 7 <= _recvBytes_in.Length ) headerEndIdx = _recvBytes_in.indexOf_igC( "\r\n\r\n" );
            if ( 0 <= headerEndIdx ) {
                // The method is checked against the start of the whole buffer. Any other method
                // logs the header block and closes the connection without sending a reply.
                if ( _recvBytes_in.isStartsWith_igC( "GET" ) ) {
                    _method = "GET";
                }
                else if ( _recvBytes_in.isStartsWith_igC( "LIST" ) ) {
                    _method = "LIST";
                }
                else if ( _recvBytes_in.isStartsWith_igC( "CHECK" ) ) {
                    _method = "CHECK";
                }
                else if ( _recvBytes_in.isStartsWith_igC( "HEAD" ) ) {
                    _method = "HEAD";
                }
                else {
                    eLog( marker + " mode error" );
                    string s = _recvBytes_in.getAsAscii( 0, headerEndIdx );
                    eLog( marker + "Recv\r\n" + s );
                    Close();
                    return;
                }
                int topLen;
                _recvBytes_in.getTopLineAsAscii( false, out topLen );
                int hostIdx = _recvBytes_in.indexOf_igC( "\r\nHost:" );
                if ( hostIdx < 0 ) log( marker + " No Host: Mode" );
                else {
                    // Adds 7 to skip the 7 characters of "\r\nHost:". The rest of that line,
                    // trimmed of spaces and tabs, replaces the default _hostHeader.
                    hostIdx += 7;
                    int lvn;
                    KjString hostHeaderTrimming = new KjString(_recvBytes_in.getOneLineAsUtf8(hostIdx, out lvn ));
                    hostHeaderTrimming.Trim( null, new char[] { ' ', '\t' } );
                    if ( hostHeaderTrimming.isNull ) log( marker + " ? Host:" );
                    else _hostHeader = hostHeaderTrimming.String;
                }
                int fromIdx = _recvBytes_in.indexOf_igC( "\r\nFrom:" );
                if ( fromIdx < 0 ) log( marker + " No From: Mode" );
                else {
                    // Adds 7, the length of "\r\nFrom:". The trimmed value is stored in
                    // _fromHeader, which allowedUser compares against hashed user entries.
                    fromIdx += 7;
                    int lvn;
                    KjString fromHeaderTrimming = new KjString(_recvBytes_in.getOneLineAsUtf8(fromIdx, out lvn ));
                    fromHeaderTrimming.Trim( null, new char[] { ' ', '\t' } );
                    if ( fromHeaderTrimming.isNull ) log( marker + " ? From:" );
                    else _fromHeader = fromHeaderTrimming.String;
                }
                if ( null != _log ) {
                    string s = _recvBytes_in.getAsAscii( 0, headerEndIdx );
                    log( marker + "Recv\r\n" + s );
                }
                // After the header is complete, no further BeginReceive is issued, so later bytes
                // from the peer are not read by this object.
                Threader thd = new Threader( new Threader.X( send_request_th ), new object[]{ _recvBytes_in } );
                thd.go();
            }
            else {
                // loop receive
                try {
                    // A new buffer is allocated for each re-arm, because ar.AsyncState of the next
                    // completion must point at the array that was filled.
                    byte[] buf2 = new byte[2048];
                    lock ( syncSocket ) {
                        _socket.BeginReceive( buf2, 0, buf2.Length, SocketFlags.None, new AsyncCallback( ReceiveDataCallback ), buf2 );
                    }
                }
                catch ( Exception e ) {
                    eLog( marker + e.ToString() );
                }
            }
            log( marker + KjString.str_End );
        }
        /// <summary>
        /// Runs on its own thread with the accumulated request in prm[0]. It extracts the target
        /// from the request line, sends the reply, and then keeps watching the socket until it is
        /// closed.
        /// </summary>
        private void send_request_th( object[] prm )
        {
            const string marker = "[send_request_th]";
            // mode only sets where the search for the target starts. Its length (4 for "GET ", 5
            // for "LIST " or "HEAD ", 6 for "CHECK ") is the offset passed to indexOutofAny.
            string mode = "GET ";
            KjString options = null;

            long nowTick;
            long limitTicks;

            long wMsec = -1;

            KjByte recvB = null;
            try {
                log( marker + KjString.str_Enter );
                // Clearing the deadline means the poll loop below has no time limit until a reply
                // sets one.
                _limitTicks.Value = 0;
                recvB = prm[0] as KjByte;
                int topLen;
                KjString rBLine = new KjString( recvB.getTopLineAsAscii( true, out topLen ) );
                if ( rBLine.StartsWith_Lw( "list" ) ) mode = "LIST ";
                else if ( rBLine.StartsWith_Lw( "check" ) ) mode = "CHECK ";
                else if ( rBLine.StartsWith_Lw( "head" ) ) mode = "HEAD ";

                int startIdx;
                startIdx = rBLine.indexOutofAny( " \t", mode.Length );
                while ( 0 < startIdx ) {
                    if ( rBLine.StartsWith_Lw( startIdx, "http://" ) ) {
                        startIdx += 4;
                        break;
                    }
                    else if ( rBLine.StartsWith_Lw( startIdx, "https://" ) ) {
                        startIdx += 5;
                        break;
                    }
                    startIdx = -1;
                    break;
                }
                bool hasUrl = true;
                // With no scheme, the target starts at the first non-blank character after the
                // first blank, for example 4 in "GET /a/b HTTP/1.1". If the line has no such part,
                // the line is prepended to recvB and used whole as options.
                if ( startIdx < 0 ) {
                    startIdx = rBLine.indexOfAny( " \t", 0 );
                    if ( 0 < startIdx ) startIdx = rBLine.indexOutofAny( " \t", startIdx );
                    if ( startIdx <= 0 ) {
                        recvB.prepend_asUTF8( rBLine.String + "\r\n" );
                        options = new KjString( rBLine.String );
                        hasUrl = false;
                    }
                }
                else {
                    startIdx += 3;
                }

                if ( hasUrl ) {
                    // The last blank marks the protocol token. options becomes the text from
                    // startIdx up to the next blank, for example "/a/b".
                    int fn = rBLine.lastIndexOfAny( 0, " \t", -1 );
                    if ( fn < 0 ) {
                        options = new KjString( rBLine.String );
                    }
                    else {
                        rBLine.substring( fn, false );
                        options = new KjString( rBLine.substringUntil( startIdx, " \t", null, true ) );
                        // A target starting with '/' gets the host prefixed, and everything up to
                        // its first '/' is then cut off. "/a/b" becomes "host/a/b" and then "a/b";
                        // "/" becomes "host/", gets "public/" appended, and ends as "public/".
                        if ( options[0] == '/' )
                            options.prepend( _hostHeader );
                        int i = options.cIndexOf( '/', 0 );
                        if ( i < 0 ) {
                            options.append( "/public/" );
                            i = options.cIndexOf( '/', 0 );
                            i++;
                        }
                        else {
                            i++;
                            if ( i >= options.Length )
                                options.append( "public/" );
                        }
                        options.substring( i, true );
                    }
                }
                // The returned value sets the deadline. 250 closes the connection 250 ms after the
                // reply. 0, returned when gtServerDir is null, closes it on the first poll without
                // any reply.
                wMsec = replyTo_remoteClient( options );
            }
            catch ( Exception e ) {
                Close();
                eLog( marker + e.ToString() );
            }
            try {
                if ( 0 <= wMsec ) {
                    _limitTicks.Value = KjTime.Now + KjTime.convMsecToTicks( wMsec );
                    log( marker + " wMsec=" + wMsec );
                }
                nowTick = KjTime.Now;
                log( marker + " Enter loop..." );
                // Polls every 15 ms. The loop ends when _socket is nulled, when the 0-byte probe
                // leaves Connected false, or when the deadline passes, in which case this thread
                // calls Close itself.
                while ( !false ) {
                    Thread.Sleep( 15 );
                    if ( isLocalClosed ) {
                        log( marker + " isLocalClosed (_socket null)" );
                        break;
                    }
                    long nowDummy = KjTime.Now;
                    // nowTick is reset after each probe, so probes are spaced a little over 250 ms
                    // apart.
                    if ( 250 < KjTime.getDiff_tik2msec( nowTick ) ) {
                        send_0byteData_toInside();
                        nowTick = KjTime.Now;
                    }
                    if ( !isLocalConnected ) {
                        log( marker + " Local DISCONNECTED" );
                        break;
                    }
                    limitTicks = _limitTicks.Value;
                    if ( 0 < limitTicks ) {
                        if ( limitTicks <= KjTime.Now ) {
                            log( marker + " TimeOver" );
                            Close();
                            Thread.Sleep( 0 );
                            break;
                        }
                        log( marker + " LimitMode: " + limitTicks );
                    }
                }
                ExitLoop = true;
                log( marker + " Exit loop" );
                limitTicks = 0;
                // Waits for Close to finish (state 2), calling it if the socket has dropped. The
                // wait adds 25 per 25 ms sleep and gives up once the total exceeds 6000, about 6
                // seconds.
                while ( 2 != _closeIsCalled.Value ) {
                    if ( !isLocalConnected ) Close();
                    if ( null != _log ) log( marker + " Waiting close-completion... status=" + _closeIsCalled.Value );
                    Thread.Sleep( 25 );
                    limitTicks += 25;
                    if ( 6000 < limitTicks ) break;
                }
            }
            catch ( Exception e ) {
                Close();
                eLog( marker + e.ToString() );
            }
            log( marker + KjString.str_End );
            // The worker thread ends by aborting itself after the final log entry.
            System.Threading.Thread.CurrentThread.Abort();
        }

        ///<returns>回線経路遅延からして、0以上なら投機的に接続を強制クローズする</returns>
        private long replyTo_remoteClient(KjString options)
        {
            const string marker = "[replyTo_remoteClient]";
            log( marker + KjString.str_Enter + ", options=" + options.String );
            // A target with a leading '/' maps under the public folder, so "/x" becomes
            // "public/x".
            if ( '/' == options[0] ) options.prepend( "public" );
            string s;
            string urlParams = null;
            // Text after the first '?' is kept as urlParams and passed to allowedUser. The part
            // before it becomes the path.
            if ( options.Divide( "?", null ) ) {
                urlParams = options.DivLatter;
                options.useFormer();
            }
            if ( options.NOZLS ) options.String = "public/";
            KjString path2 = this._f1.gtServerDir;
            if ( path2 == null ) return 0;
            // Slashes become backslashes, and each "\..\" is collapsed to "\". Any remaining ".."
            // segment, including a leading "..\", makes the path fall back to "public\". For
            // example, "a/../b" becomes "a\b", and "../x" becomes "public\".
            s = options.swap_chars( "/", @"\", false );
            s = s.Replace( @"\..\", @"\" );
            if ( ( @"\" + s + @"\" ).Contains( @"\..\" ) ) s = @"public\";
            KjString path = new KjString( path2.String + s );
            log( marker + " tg=" + path.String );
            KjByte obj = null;
            string cType = "text/plain";
            string status = "200 OK";
            // This loop runs at most once. For a directory, folders outside "public/" need
            // allowedUser to pass. The reply is then that directory's index.html, or a 404 if it
            // is missing.
            while ( KjDir.Exists( path.String, false ) ) {
                if ( '/' != options[-1] ) options.append( "/" );
                if (   !options.StartsWith_igC( "public/" )
                    && !allowedUser( path, urlParams ) ) {
                    status = "403 Forbidden";
                    obj = new KjByte( "<html><head><title>Not Allowed: " + options.String + "</title></head></html>" );
                    cType = "text/html";
                    break;
                }
                if ( '\\' != path[-1] ) path.append( "\\" );
                path.append( "index.html" );
                if ( !KjFile.Exists( path.String, true ) ) {
                    status = "404 Not Found";
                    obj = new KjByte( "<html><head><title>Not Found: " + options.String + "</title></head></html>" );
                    cType = "text/html";
                    break;
                }
                obj = new KjByte( KjLog.readBinFile( path.String ) );
                cType = "text/html";
                break;
            }
            // Runs at most once for a path that is not a directory. fInfStrings[0] is used as the
            // folder and fInfStrings[1] as the name. Unlike the directory case, the folder check
            // here applies even under "public/".
            while ( null == obj ) {
                string[] fInfStrings = KjFile.get_fInfStrings( path.String );
                if ( !KjFile.Exists( fInfStrings[0] + @"\index.info", true ) ) {
                    status = "404 Not Found";
                    log( marker + " NotFound; " + fInfStrings[0] + @"\index.info" );
                    obj = new KjByte( "<html><head><title>index.info Not Found: " + options.String + "</title></head></html>" );
                    cType = "text/html";
                    break;
                }

                KjString folder = new KjString( fInfStrings[0] );
                if ( !allowedUser( folder, urlParams ) ) {
                    status = "403 Forbidden";
                    obj = new KjByte( "<html><head><title>Not Allowed: " + options.String + "</title></head></html>" );
                    cType = "text/html";
                    break;
                }

                KjLog infoFile = new KjLog( fInfStrings[0] + @"\index.info", false );
                StringUtil fName = infoFile.readFile_flags( KjLog.rMode.CUT_COMMENT_LINE, 0 );
                if ( null == fName ) break;
                string target = fInfStrings[1] + " o ";
                s = fName.get_startsWith_igC( target, false );
                if ( null == s ) {
                    log( marker + " NotListed; " + target );
                    break;
                }
                s = s.Substring( target.Length ).Trim( new char[] { ' ', '\t', '　', '\u00A0' } );
                if ( !KjFile.Exists( s, true ) ) {
                    eLog( marker + " NoFile; " + s );
                    break;
                }
                cType = KjTcpIp.MailAnalyze.get_cType( s, null );
                obj = new KjByte( KjLog.readBinFile( s ) );
                break;
            }
            // Any break above that left obj null, such as an unlisted name or a missing listed
            // file, ends in this generic 404.
            if ( obj == null ) {
                status = "404 Not Found";
                obj = new KjByte( "<html><head><title>Not Found: " + options.String + "</title></head></html>" );
                cType = "text/html";
                log( marker + " NotFound: " + path.String );
            }
            // Content-Length is the body's byte count. The header block and the body are sent in
            // two calls, each allowed 3 retries on WSAEWOULDBLOCK.
            KjByte sendB = new KjByte( "HTTP/1.1 " + status + "\r\nAccept-Ranges: bytes\r\nContent-Length: " );
            sendB.append( obj.Length.ToString() );
            sendB.append( "\r\nConnection: close\r\nContent-Type: " );
            sendB.append( cType );
            sendB.append( "\r\n\r\n" );
            this.sendToInside( sendB.Byte, 3 );
            this.sendToInside( obj.Byte, 3 );

            log( marker + KjString.str_End );
            return 250;
        }
        private bool _sendInside = false;
        ///<summary>投機的に再起ありで送信する</summary>
        ///<returns>Not null</returns>
        public string sendToInside( byte[] data, int retry )
        {
            const string marker = "[sendToInside]";
            int sent = 0;
            string result;
            if ( null != _log ) log( marker + KjString.str_Enter + ", retry=" + retry );
            if ( null == data ) return "NG: null";
            _sendInside = true;
            try {
                if ( !isLocalConnected ) {
                    eLog( marker + " ブラウザ側 閉" );
                    Close();
                    result = "NG: Closed";
                }
                else {
                    lock ( syncSocket ) {
                        sent = _socket.Send( data );
                    }
                    if ( sent != data.Length )
                        result = "NG: sent " + (sent) + " bytes of " + (data.Length);
                    else {
                        log( marker + KjString.str_End );
                        result = "OK: " + sent;
                    }
                }
            }
            catch ( SocketException e ) {
                if ( e.NativeErrorCode == 10035 ) {//WSAEWOULDBLOCK
                    // Each retry sleeps 50 ms and recurses with one fewer retry. With retry 3 that
                    // allows up to 4 attempts. Other socket errors return "NG: ?".
                    if ( retry < 1 )
                        result = "NG:" + e.ToString();
                    else {
                        Thread.Sleep( 50 );
                        retry--;
                        result = sendToInside( data, retry );
                    }
                }
                else result = "NG: ?";
            }
            catch ( Exception e ) {
                result = "NG:" + e.ToString();
            }
            return result;
        }

        //##== CredVerify ==##
        private TorveNix.MonitoredLong _limitTicks = new TorveNix.MonitoredLong(0);
        /// <summary>
        /// Maps "host:port" strings to boxed ints. Every access except the null check in
        /// getVerifyMode goes through credMode_locker.
        /// </summary>
        private static Hashtable credMode = null;
        private static bool credMode_changed = false;
        private static object credMode_locker = new object();

        /// <summary>
        /// Each UTF-8 line, with empty lines skipped, supplies an int and a key through getTop, and
        /// reading stops when no key is returned. A successful read replaces the whole table; an
        /// unreadable file leaves the previous table in place.
        /// </summary>
        static public void load_credMode( string fname )
        {
            KjLog log = new KjLog( fname, false );
            StringUtil list = log.readFile_variations( "UTF-8", KjLog.rMode.CUT_EMPTY_LINE );
            if ( null == list ) return;
            lock ( credMode_locker ) {
                credMode = new Hashtable();
                while ( true ) {
                    string key = null;
                    int v = list.getTop(ref key, true );
                    if ( null == key ) break;
                    try {
                        credMode[ key ] = v;
                    }
                    catch {}
                }
            }
        }
        /// <summary>
        /// Writes one "value,key" line per entry, overwriting the file. It returns false without
        /// writing unless credMode_changed is set.
        /// </summary>
        static public bool save_credMode( string fname )
        {
            if ( !credMode_changed ) return false;
            KjLog log = new KjLog( fname, false );
            log.writeText_openAfresh( "UTF-8", true );
            int v;
            lock ( credMode_locker ) {
                foreach( string key in credMode.Keys ) {
                    try {
                        v = (int)credMode[ key ];
                        log.writeText_one( v + "," + key );
                    }
                    catch {}
                }
            }
            log.Close();
            return true;
        }
        /// <summary>
        /// Looks up "host:port", for example "example:443". A missing key unboxes null, which
        /// throws and falls through to noNeed, as does a null table. Otherwise 0 gives IG_server
        /// and any other value gives mayBe.
        /// </summary>
        private static CredVerifyMode getVerifyMode( string host, int port )
        {
            try {
                string key = host + ":" + port;
                if ( null == credMode ) return CredVerifyMode.noNeed;
                lock ( credMode_locker ) {
                    int v = (int)credMode[ key ];
                    if ( 0 == v ) return CredVerifyMode.IG_server;
                    else return CredVerifyMode.mayBe;
                }
            }
            catch {}
            return CredVerifyMode.noNeed;
        }
        //[AllowedList]
        private bool allowedUser( KjString tg, string urlParams )
        {
            const string marker = "[allowedUser]";
            try { log( marker + KjString.str_Enter );
                string fname = tg.String;
                if ( '\\' != tg[-1] ) fname += @"\";
                fname += "allow.info";
                if ( !KjFile.Exists( fname, true ) ) return false;
                KjLog allowFile = new KjLog( fname, false );
                StringUtil list = allowFile.readFile_flags( KjLog.rMode.CUT_COMMENT_LINE, 0 );
                if ( null == list ) return false;
                string key = list.getValue_ssC( "key", "" );
                if ( KjString.isNOZLS( key ) ) {
                    if ( KjString.notNOZLS( _fromHeader ) ) return true;
                    return false;
                }
                byte[] bytesJIS = System.Text.Encoding.UTF8.GetBytes( key );
                if ( null == bytesJIS ) return false;

                int i = -1;
                // Walks the entries with fetchNext, following list2 to the next list. The walk
                // stops at the end marker or a null line, and skips lines without the "user:"
                // prefix or with an empty value.
                for ( StringUtil pickOut = list, list2 = null; null != pickOut; pickOut = list2 ) {
                    string s = null;
                    if ( pickOut.NullIndex == pickOut.fetchNext( ref i, ref s, ref list2 ) ) break;
                    if ( null == s ) break;
                    if ( !s.StartsWith( "user:" ) ) continue;
                    s = s.Substring( 5 ).Trim( new char[] { ' ', '\t', '　', '\u00A0' } );
                    if ( KjString.isNOZLS( s ) ) continue;
                    byte[] bytesHEX = System.Text.Encoding.UTF8.GetBytes( s );
                    KeyedMD5 keyedMD5 = new KeyedMD5( bytesJIS );
                    byte[] md5 = keyedMD5.ComputeHash( bytesHEX );
                    string user = ByteConv.toStr_X2( md5 );
                    if ( !user.Equals( this._fromHeader ) ) continue;
                    return true;
                }
                log( marker + " NotAllowed: " + this._fromHeader );
                return false;
            }
            catch {}
            return false;
        }
    }
}
