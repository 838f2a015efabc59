/* KjPing : PING コマンドを送る
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Security.Cryptography;

using TorveNix;

namespace KjTcpIp {
  /// <summary>
  /// PING を送る
  /// </summary>
  public class KjPing {
    //---------- start class member...
    private Socket            _socket;
    private Thread            _thread;
    private string            _host;
    public  string            _result;
    private DbgLog            _log = null;
    public  string            _errorMessage = null; //null:no error.
    const int                 SOCKET_ERROR = (-1);
    const int                 ICMP_ECHO = 8;

    void log(string str){
      if ( _log == null ){ return; }
      _log.wLog("[KjPing]"+str);
    }
    void eLog(string str){
      if ( _log == null ){ return; } //送る先が無い
      _log.wLog("[!][KjPing]"+str);
    }
    //---------- ..end class member.
    public int                _rTripTime = -1;        //msec
    /// <summary>
    /// Used as the socket send timeout, as the wait for each receive attempt and as the basis of
    /// the polling limit in ping(); each ping() call overwrites it.
    /// </summary>
    private int               _waitMsec = 2000;

    /// <summary>
    /// Handshake flag between ping() and the worker thread: ping() clears it before starting the
    /// thread, and the worker sets it true on each exit path it handles. It starts true so the
    /// first ping() does not try to stop a thread.
    /// </summary>
    public  bool              _isTerminated = true;   //true :no thread.
    /// <summary>
    /// Type and code bytes of the last reply; they stay -1 until a reply of at least 24 bytes
    /// arrives, and ping() does not reset them, so they can still hold an earlier run's values.
    /// </summary>
    private int               _resultType = -1;
    private int               _resultCode = -1;

    /// <summary>
    /// Only stores the arguments; no socket or thread exists until ping() runs.
    /// </summary>
    public KjPing( string host, DbgLog log ){
      _host = host;
      _log = log;
    }

    /// <summary>
    /// ? > connection.close()
    /// </summary>
    public void closeSocket(){
      // Locks on the instance so this does not interleave with kill_thread; errors from Close are
      // swallowed and the field is nulled either way, so repeated calls are harmless.
      lock(this){
        try{ if( _socket != null ){ _socket.Close(); } }catch{}
        _socket = null;
      }
    }
    /// <summary>
    /// kill thread.
    /// </summary>
    public void kill_thread(){
      lock(this){
        // Returns early once the worker has finished, because the worker sets the flag itself;
        // otherwise the thread is aborted and any exception from Abort is swallowed before the
        // flag is set.
        if( _isTerminated ){ return; }
        try{ if( _thread != null ){ _thread.Abort(); } }catch{}
        _thread = null;
        _isTerminated = true;
      }
    }
    /// <summary>
    /// call destructor before abandon instance.
    /// </summary>
    public void Dispose(){
      // Both calls tolerate being repeated, so Dispose can follow a finished or timed-out ping.
      closeSocket();
      kill_thread();
    }

    /// <summary>
    /// does it terminated already?
    /// </summary>
    public bool isTerminated { get { return _isTerminated; } }
    /// <summary>
    /// last result.
    /// </summary>
    public string result { get { return _result; } }
    /// <summary>
    /// last error info.
    /// </summary>
    public string errorMessage { get { return _errorMessage; } }
    /// <summary>
    /// hostname|IP
    /// </summary>
    public string destination { get { return _host; } }

    /// <summary>
    /// 名前の解決 host -> endpoint
    /// </summary>
    private EndPoint get_endPoint( string host, out string error ){
      // Starts as empty so callers see an empty string when resolution succeeds; on an exception
      // it holds the message and null is returned.
      error = "";
      try{
        //--- Connection ----------------------
        EndPoint endpoint = TcpUdpStat.get_ipEndpointIpv4( host, 0, ref error );
        return endpoint;
      }catch( Exception e ){ //名前解決 NG
        error = KjString.NG_PREFIX + " GetHostByName() NG. " + e.ToString();
      }
      return null;
    }

    /// <summary>
    /// 送る
    /// </summary> <param name="waitMsec">待ち時間</param>
    public bool ping( int waitMsec ){
      // Stops a still-running previous worker before the shared result fields are reset, so it
      // cannot write into the new run.
      if ( !_isTerminated ){ kill_thread(); }
      _errorMessage = null;
      _result = null;
      _rTripTime = -1;
      _waitMsec = waitMsec;

      try{
        _thread = new Thread( new ThreadStart( _pingHost ) );
        if ( _thread == null ){ //クラスがインスタンス化できない
          _errorMessage = "? Thread()";
          _isTerminated = true;
          return false;
        }
        _thread.IsBackground = true;
        // Cleared before Start so the polling loop below cannot see a stale true and return at
        // once.
        _isTerminated = false;
        _thread.Start();
      }catch( Exception e ){ //Thread 作成失敗
        _errorMessage = e.Message;
        kill_thread();
        return false;
      }
      //---------------------------------------タイムアウトを待つ
      for ( int i=0; i < (_waitMsec+500)/50; i++ ){
        Thread.Sleep(50);
        if( isTerminated ) break;
      }
      // The worker has not finished in time, so the run counts as a timeout and the thread is
      // aborted.
      if ( isTerminated == false ){
        _errorMessage = "Timeout ("+ _waitMsec + "[msec]" + ")";
        kill_thread();
        return false;
      }
      // True only means the worker finished; it may still have set _errorMessage, so callers check
      // that and result.
      return true;
    }

    //--- for Thread -----------------------------------------------
    /// <summary>
    /// ping… |ERR return.
    /// </summary>
    private void _pingHost(){
      string funcName = "[_pingHost]";
      try{
        string error;
        bool isWriteLog = false;
        if ( _log != null ){ isWriteLog = true; }

        if ( isWriteLog ){ log( funcName + KjString.str_Enter ); }
        // ping() already cleared _isTerminated before starting the thread, so it keeps waiting
        // even if it checks before the thread has run this far.
        _isTerminated = false;
        int nBytes = 0;

        int strt_tt = 0;
        int end_tt  = 0;
        // Raw ICMP sockets usually need administrator or root rights; a failure here ends in the
        // outer catch.
        _socket = new Socket( AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.Icmp );
        _socket.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.SendTimeout, _waitMsec );
        if ( isWriteLog ){ log( funcName + " SendTimeout=" + _waitMsec ); }

        EndPoint svrEp = get_endPoint( _host, out error ); //先
        // This endpoint is passed by ref to the receive calls, which overwrite it with the
        // sender's address.
        EndPoint from  = get_endPoint( null,  out error );

        // The resolver's error text is discarded here; only the fixed message is reported.
        if( svrEp == null || from == null){//名前解決 NG
          closeSocket();
          _errorMessage = "EndPoint NG";
          _isTerminated = true;
          eLog( funcName + KjString.str_End + " ("+ _errorMessage +")" );
          return;
        }
        IcmpPacket icmp = new IcmpPacket();
        icmp.Type       = ICMP_ECHO;
        icmp.SubCode    = 0;
        // The checksum field must be zero while the checksum is computed over the packet.
        icmp.CheckSum   = ushort.Parse("0");
        // Identifier and sequence number are fixed, and replies are not matched against them; only
        // the reply's type byte is checked.
        icmp.Identifier = ushort.Parse("45");
        icmp.SequenceNumber = ushort.Parse("0");

        int PingData   = 32;
        icmp.init_Data( PingData );
        if ( isWriteLog ){ log( funcName + " packet.init_Data(PingData), PingData="+PingData ); }

        // 8 header bytes plus the 32-byte payload; Serialize fails if its layout does not add up
        // to this.
        const int PacketSize = 32 + 8;
        byte[] Packet1 = null;
        int iPacketSize = Serialize( icmp, out Packet1, PacketSize, PingData );
        if( iPacketSize == SOCKET_ERROR ){
          closeSocket();
          _errorMessage = "Error Creating Packet";
          eLog(funcName + _errorMessage);
          _isTerminated = true;
          eLog( funcName + KjString.str_End + " ("+ _errorMessage +")" );
          return;
        }
        // Number of 16-bit words to sum: 40 bytes gives ceil(40/2) = 20.
        Double packetsize = iPacketSize;
        Double pMod = Math.Ceiling(packetsize / 2);
        int sz      = Convert.ToInt32(pMod);
        ushort[] chkSumBuffer = new ushort[sz]; 

        int pIndex = 0;
        for ( int i=0; i < sz; i++ ){ 
          // Words are read in machine byte order, and Serialize writes the checksum back in the
          // same order; a ones' complement sum gives the right wire bytes either way.
          chkSumBuffer[i] = BitConverter.ToUInt16(Packet1, pIndex);
          pIndex += 2;
        }
        ushort cSum = checksum( chkSumBuffer, sz );
        icmp.CheckSum = cSum;
        if ( isWriteLog ){ log( funcName + " packet.CheckSum="+ cSum ); }

        byte[] Packet2 = null;
        // Second serialization with the computed checksum; this packet is the one that is sent.
        iPacketSize = Serialize( icmp, out Packet2, PacketSize, PingData );
        if( iPacketSize == SOCKET_ERROR ){
          closeSocket();
          _errorMessage = "Error Creating Packet";
          eLog(funcName + _errorMessage);
          _isTerminated = true;
          eLog( funcName + KjString.str_End + " ("+ _errorMessage +")" );
          return;
        }

//--- 送信 -----
        strt_tt = Environment.TickCount;

        string errorMsg = null;
        try{
          log( funcName + " this._socket.SendTo()...");
          //---送る---
          if (( nBytes = _socket.SendTo( Packet2, PacketSize, SocketFlags.None, svrEp ))  == SOCKET_ERROR)
            errorMsg = "Socket Error: cannot send Packet!";
        }catch( Exception e ){
          errorMsg = "? SendTo() " + e.ToString();
        }
        if( errorMsg != null ){ 
          closeSocket();
          _errorMessage = errorMsg;
          _isTerminated = true;
          eLog( funcName + KjString.str_End + " ("+ _errorMessage +")" );
          return;
        }

//--- 受信 -----
        byte[] Buffer = new byte[256];
        nBytes = 0;

      // Jump target used when the outgoing echo request is read back; each pass starts a new
      // receive with the full _waitMsec wait.
      rcvAgain:
        IAsyncResult ar = null; 
        bool isRcvEnd = false;
        try {
          ar = _socket.BeginReceiveFrom( Buffer, 0, 256, SocketFlags.None, ref from, null, null );
          // False when nothing arrived within _waitMsec.
          isRcvEnd = ar.AsyncWaitHandle.WaitOne( _waitMsec, false );
        }catch( Exception e ){
          closeSocket();
          _errorMessage = "Receive error." + e.ToString();
          eLog( funcName + _errorMessage );
          _isTerminated = true;
          return;
        }
        // Stored even on timeout, where it is roughly the wait time.
        end_tt = Environment.TickCount - strt_tt;
        _rTripTime = end_tt;
        KjString svrStr = new KjString( svrEp.ToString() );
        if ( isWriteLog )log( funcName + " svIp="+ svrStr.String );
        svrStr.useFormer(':');

        if ( isRcvEnd == false ) { 
          closeSocket();
          _errorMessage = "Timeout. (server=" + svrStr.String + " wait=" + end_tt + "ms)";
          eLog( funcName + _errorMessage );
          _isTerminated = true;
          return;
        }

//--- 受信した 処理 -----
        nBytes = _socket.EndReceiveFrom( ar, ref from );
        if ( _log != null ){
          error = "Replied from " + svrStr.String + " in " + end_tt + "ms. (" + nBytes + " bytes)";
          log( funcName + error );
          error = ByteConv.toStr_x2( Buffer );
          log( funcName + "Dump:\r\n" + error );
        }

        // 24 bytes cover the 20-byte IP header plus ICMP type, code and checksum, enough to read
        // offsets 20 and 21.
        if ( nBytes < 24 ){ //short
          closeSocket();
          _errorMessage = "Received " + nBytes + "[bytes] shortage";
          eLog( funcName + _errorMessage );
          _isTerminated = true;
          return;
        }

        // These offsets assume an IP header without options.
        _resultType = Buffer[20];
        _resultCode = Buffer[21];
        // On Linux a raw socket also receives the echo request itself when the host is local.
        if ( _resultType == ICMP_ECHO ){ goto rcvAgain; }
        // Type 0 is an echo reply; any other type, such as 3 for destination unreachable, falls
        // through to the error report with its type and code.
        if ( _resultType == 0 ){ //normal
          closeSocket();
          _result = "Echo Replied from " + svrStr.String + " in " + end_tt +"[msec] ("+ nBytes + "[byte])";
          log( funcName +_result );
          _isTerminated = true;
          return;
        }

        //error可能性あり
        closeSocket();
        _errorMessage = "Error Reply: type=" + _resultType +" code="+ _resultCode;
        log( funcName + _errorMessage );
        _isTerminated = true;
        if ( isWriteLog ){ log( funcName + KjString.str_End ); }

      }catch( Exception e ){ //想定外のエラー
        // Covers unexpected failures such as socket creation, still setting the flag so ping()
        // stops waiting.
        closeSocket();
        _errorMessage = KjString.NGEX_PREFIX + e.ToString();
        eLog( funcName + _errorMessage );
        _isTerminated = true;
      }
    }

//--- for Thread -----------------------------------------------
    public int ResultType { get{ return _resultType; } }
    public int ResultCode { get{ return _resultCode; } }

    /// <summary>
    /// Lays out type, code, checksum, identifier, sequence number and the first PingData bytes of
    /// Data, and returns the bytes written or SOCKET_ERROR if that is not PacketSize. For example,
    /// 1+1+2+2+2+32 = 40 matches PacketSize 40. Multi-byte fields use BitConverter, so they come
    /// out in machine byte order.
    /// </summary>
    public static int Serialize( IcmpPacket packet, out byte[] Buffer, int PacketSize, int PingData ){
      // Converts an IcmpPacket struct into a byte array
      int cnt = 0;
      int I8index=0;

      Buffer = new byte[ PacketSize ];
      byte[] abType     = new Byte[1]; abType[0] = packet.Type;
      byte[] abSubCode  = new Byte[1]; abSubCode[0] = packet.SubCode;
      byte[] abChkSum   = BitConverter.GetBytes(packet.CheckSum);
      byte[] abIdentifier = BitConverter.GetBytes(packet.Identifier);
      byte[] abSeqNum     = BitConverter.GetBytes(packet.SequenceNumber);
      Array.Copy(abType, 0, Buffer, I8index, abType.Length);
      I8index += abType.Length;
      Array.Copy(abSubCode, 0, Buffer, I8index, abSubCode.Length);
      I8index += abSubCode.Length;
      Array.Copy(abChkSum, 0, Buffer, I8index, abChkSum.Length); 
      I8index += abChkSum.Length;
      Array.Copy(abIdentifier, 0, Buffer, I8index, abIdentifier.Length);
      I8index += abIdentifier.Length;
      Array.Copy(abSeqNum, 0, Buffer, I8index, abSeqNum.Length);
      I8index += abSeqNum.Length;
      Array.Copy(packet.Data, 0, Buffer, I8index, PingData);
      I8index += PingData;

      if ( I8index != PacketSize ){
        ++cnt;
        return SOCKET_ERROR;
      }
      cnt = I8index;
      return cnt;
    }

    /// <summary>
    /// Adds size words into an int, folds the carries into 16 bits and inverts the result. A sum of
    /// 0x1FFFE folds to 0x1 + 0xFFFE = 0xFFFF, which inverts to 0x0000.
    /// </summary>
    public static ushort checksum( ushort[] buffer, int size ){
      int cksum = 0;
      int j=0;

      while( size > 0 )
      {
        cksum += System.Convert.ToInt32(buffer[j]);
        j++;
        size--;
      }
   
      cksum = (cksum >> 16) + (cksum & 0xffff);
      // The first fold can itself carry, so it is added in once more.
      cksum += (cksum >> 16);
      // ~ on an int also sets the upper bits; the cast keeps only the low 16.
      return (UInt16)(~cksum);
    }
  }

  //The IcmpPacket struct used to send Ping requests 
  public class IcmpPacket{
    /// <summary>
    /// Fields follow the header order that Serialize writes.
    /// </summary>
    public Byte Type;
    public Byte SubCode;
    public UInt16 CheckSum;
    public UInt16 Identifier;
    public UInt16 SequenceNumber;
    public byte[] Data;

    public void init_Data( int dataLength ){
      // The length is raised to at least 1, and the payload is filled with '#' characters.
      if ( dataLength < 1 )dataLength = 1;
      this.Data = new byte[dataLength];
      for ( int i=0; i < dataLength; i ++ )
        this.Data[i] = (byte)'#';
    }

  }
}
