/*
 * Holds proxy settings for outgoing HTTP and HTTPS connections and decides, per destination URL,
 * whether to connect through the proxy or directly. Settings come from a key/value file
 * (create_proxySet), from explicit arguments, or from the property setters, and save_proxySet
 * writes them back in the same key format. getServer is the main entry: it normalises the URL,
 * parses host and port with get_ServerAndPort, and consults the exclusion list through
 * useProxyFor. The exclusion list is shared state, and every pass over it locks its SyncRoot.
 */
using System;
using TorveNix;

namespace KjTcpIp {
public class ProxySet {
	/// <summary>
	/// HTTP proxy host and port; getServer returns these for non-secure destinations.
	/// </summary>
	private string     _server;
	private int        _port;
	/// <summary>
	/// HTTPS proxy host and port. An empty host means secure destinations are reached directly even
	/// while the proxy is enabled.
	/// </summary>
	private string     _serverS;
	private int        _portS;
	private StringUtil _outOfList; // リストに列挙されたサーバにはプロキシを使わない。
	private StringUtil _okizariList; ///<summary> プロキシと通信するときでも、直接サーバにせつぞくするアクセス先</summary>
	
	private DbgLog     _log;
	
	private bool       _proxyEnable;
	public bool AbsoluteURI = true;


	/// <summary>
	///  プロキシファイルを読み込んで、その内容を _proxySetに設定する。
	///  <para/>  プロキシファイルが存在しない場合にも例外を出さず、
	///   プロキシ利用設定を OFF にする。
	/// </summary>
	public ProxySet( string proxyFile ){
		// AbsoluteURI is filled from the file as well, so the field initialiser's true is only
		// kept when create_proxySet is not called.
		_proxyEnable = create_proxySet( proxyFile,out _server,out _port,out _serverS,out _portS,out _outOfList
			,out AbsoluteURI );
		_okizariList = null;
		_log         = null;
	}


	/// <summary>
	///  プロキシを使わない設定。
	/// </summary>
	public ProxySet() : this( false,true,null,0,null,0,null ){
	}


	public ProxySet( bool enable,bool absUri
		,string sv,int port
		,string svS,int portS,StringUtil outOfList )
	{
		_outOfList = outOfList;
		// A null list is replaced by an empty one so that later code can lock _outOfList.SyncRoot
		// without a null check.
		if( _outOfList == null ){
			_outOfList = new StringUtil( null,0 );
		}
		_okizariList = null;
		_proxyEnable = enable;
		AbsoluteURI  = absUri;
		_server      = sv;
		_port        = port;
		_serverS     = svS;
		_portS       = portS;
		_log         = null;
	}
	public bool Enable {
		get { return _proxyEnable; }
		set { _proxyEnable = value; }
	}

	public string httpsServer {
		get {
			if( _serverS==null ){
				return "";
			}
			return _serverS; 
		}
		set {
			// A null assignment becomes "", which getServer and save_proxySet treat as "no HTTPS
			// proxy".
			if( value==null ){ _serverS = ""; }
			else{              _serverS = value; }
		}
	}
	public int httpsPort {
		get{ return _portS; }
		set{ _portS = value; }
	}
	public string httpServer {
		get {
			if( _server==null ){
				return "";
			}
			return _server; 
		}
		set {
			_server = value;
		}
	}
	public int httpPort {
		get{ return _port; }
		set{ _port = value; }
	}
	public DbgLog get_log()
	{
		return _log;
	}
	public void set_log( DbgLog log )
	{
		_log = log;
	}
	/// <summary>
	/// Logging is optional; both helpers do nothing until set_log supplies a DbgLog.
	/// </summary>
	private void log( string str )
	{
		if( _log==null ){ return; }
		_log.wLog( "[ProxySet]" + str );
	}
	private void eLog( string str,Exception ex )
	{
		if( _log==null ){ return; }
		_log.wLog( "[!][ProxySet]" + str );
		if( ex!=null ){
			_log.wLog( " Exception Inf:" + ex.ToString() );
		}
	}
	/// <summary>
	///  destiURL から プロトコル部分を除き、接続先サーバと、その番号を返す。
	/// </summary>
	private bool get_ServerAndPort( string destiURL,
			out string server,out int port,out bool secure )
	{
		log( "[get_ServerAndPort] Enter. destiURL=\""+destiURL+"\"" );
		server     = null;
		port       = 80;
		secure     = false;
		string str = null;
		KjString to = new KjString( destiURL );
	
		str = "https://";
		if( to.StartsWith_igC( ref str ) ){
			to.substring( 8,true );
			secure = true;
		}else{
			str = "http://";
			if( to.StartsWith_igC( ref str ) ){
				to.substring( 7,true );
			}else{
				str = "ftp://";
				if( to.StartsWith_igC( ref str ) ){
					to.substring( 6,true );
				}
			}
		}
		// とりあえずスラッシュ以降をカットする。
		if( to.Divide( "/","" ) ){
			to.useFormer();
		}
		if( to.Divide( ":","" ) ){
			// With an explicit port the fallback is 80 even for https, because 443 is only applied
			// when no ":" is present.
			port   = to.get_divLatter_asInt( 80 );
			server = to.DivFormer;
		}else{
			if( secure ){
				port = 443;
			}else{
				port = 80;
			}
			server = to.ToString();
		}
		// A false return still leaves server and port set, and callers such as getServer pass this
		// result on.
		if( KjString.isNOZLS(server) || port<1 ){
			return false;
		}
		return true;
	}
	public bool useProxyFor( string server )
	{
		string oldN = null;
		try {
			if( !_proxyEnable ){
				return false;
			}
			// An empty exclusion list means every host goes through the enabled proxy.
			if( _outOfList.Length<1 ){
				return true;
			}
			string reqS = server.ToLower();
			bool rv = true;
			lock( _outOfList.SyncRoot ){
				StringUtil q = _outOfList;
				StringUtil nxtS   = null;
				int        lithe  = -1;
				rv = true;
				while( q!=null ){
					int ii = q.fetchNext( ref lithe,ref oldN,ref nxtS );
					if( ii==q.NullIndex ){ break; }
					
					// for every servers
					if( oldN[ 0 ]=='.' ){
						// termination is ".xxxx.jp" then dest="ttt.xxxx.jp" is matched, but
						// dest="xxxx.jp" miss-matches
						if( reqS.EndsWith( oldN ) ){
							rv = false;
							break;
						}
					}else{
						if( reqS.Equals(oldN) ){
							rv = false;
							break;
						}
					}
					q = nxtS;
				}
			}
			return rv;
		}catch{}
		return false;
	}



	/// <summary>
	/// プロキシを使う場合に 接続すべきサーバアドレスとポート番号を返す。
	/// プロキシを使わない場合は、destiURL をパースし、そのサーバとポート番号を返す。
	/// </summary>
	public bool getServer( string destiURL,out string server,out int port,out bool secure )
	{
		string sT = "[getServer]";
		server = null;
		port     = 80;
		secure   = false;
		
		try{
			if( _log!=null ){
				log( sT+KjString.str_Enter+", url="+destiURL );
			}
		
			// UrlRegularize may rewrite destiURL through ref. An error result is only logged, and
			// parsing continues with whatever URL remains.
			string oldU = HttpAccess.UrlRegularize( ref destiURL );
			if( oldU.StartsWith( KjString.NG_PREFIX,StringComparison.Ordinal ) ){
				eLog( sT+" HttpAccess.UrlRegularize() returned "+oldU,null );
			}
			
			if( _log!=null ){
				log( sT+" url="+destiURL );
			}
			
			bool ok1 = get_ServerAndPort( destiURL,out server,out port,out secure );
			
			if( !_proxyEnable ){
				if( _log!=null ){
					log(sT+KjString.str_End+" (_proxyEnable="+_proxyEnable+")" );
				}
				return ok1;
			}
			if( server==null ){ return false; }
			// Exclusion entries are stored in lower case, so the host is lower-cased before
			// comparing.
			var dstS = server.ToLower();
			bool isContains = false;
			// As in useProxyFor, exact entries and leading-dot suffix entries in the list both
			// exclude a host here.
			lock( _outOfList.SyncRoot ){
				// isContains is true when the host is excluded. useProxyFor takes the same lock
				// again, and Monitor locks are re-entrant, so this does not deadlock.
				isContains = _outOfList.Contains( dstS ) || !useProxyFor( dstS );
			}
			if( !isContains ){
				// A proxied request returns true even if the URL itself failed to parse, because
				// only the proxy address is returned.
				if( secure ){
					if( httpsServer.Length<1 ){
						//プロキシ用の設定を持たない。アクセス先HTTPSサーバの設定を使う
						return ok1;
					}else{
						server = _serverS;
						port   = _portS;
					}
				}else{
					server = _server;
					port   = _port;
				}
				return true;
			}
			
			log( sT+" NOT use the proxy for this URL: \""+destiURL+"\""  );

			return ok1;
		}catch( Exception ex ){
			eLog( sT,ex );
		}
		return false;
	}
	
	/// <summary>
	/// 指定サーバへの接続の場合、プロキシを介すかどうかを決める「除外リスト」を複製して返す。
	/// <para/> 加工可能である。
	/// <para/> set_noProxyForList() にそのまま与えたら、そのように動作するはず。
	/// </summary>
	public StringUtil duplicate_outOfList()
	{
		return _outOfList.duplicate_wL();
	}
	
	/// <summary>
	/// 指定サーバへの接続の場合、プロキシを介すかどうかを決める「除外リスト」を削除する。
	/// </summary>
	public void clear_noProxyForList()
	{
		_outOfList.deleteALL_wM();
	}
	public StringUtil okizariList {
		get {
				// The list is created on first read, so the getter never returns null unless null
				// was assigned through the setter.
				if( _okizariList==null ){ _okizariList = new StringUtil(null,0); }
				return _okizariList;
		}
		set { _okizariList = value; }
	}

	/// <summary>
	/// リスト内容を渡す。既存の内容はクリアされる。
	/// </summary>
	public int set_noProxyForList( StringUtil newList )
	{
		// The old contents are cleared before the null check, so passing null empties the list and
		// returns 0.
		_outOfList.deleteALL_wM();	// 既存の内容をクリアする。
		if( newList==null ) return 0;
		string tk;
		int rv = 0;
		lock( _outOfList.SyncRoot ){
			int size = newList.Length;
			for( int ii=0; ii<size; ii++ ){
				tk = newList.getString( ii );
				// The copy stops at the first null string. Entries are trimmed of spaces, tabs,
				// full-width spaces and angle brackets, lower-cased, and counted in the return
				// value.
				if( tk==null ){ break; }
				tk = tk.Trim( ' ','\t','　','<','>' );
				if( tk.Length>=1 ){
					_outOfList.put( tk.ToLower() );
					rv++;
				}
			}
		}
		return rv;
	}


	public bool create_proxySet(
			 string        fname
			,out string    server
			,out int       port
			,out string    serverS
			,out int       portS
			,out StringUtil outOfList
			,out bool      absoluteUriMode
			)
	{
		string tk;

		KjLog      file1    = new KjLog( fname,false );
		StringUtil sl       = file1.readFile_flags( KjLog.rMode.VALUE|KjLog.rMode.BY_RECORD,0 );
		bool       proxy    = sl.getValue_asBool( "useProxy",false,false );
		
		server  = sl.getValue_ssC( "proxy.http.serv","" );
		server  = server.Trim( ' ','\t','　' );
		// A host shorter than 3 characters disables the proxy whatever useProxy says.
		if( server.Length<3 ){ proxy = false; }

		// The HTTPS host defaults to the HTTP host. Values shorter than 3 characters become "", so
		// the "*" that save_proxySet writes reads back as an empty HTTPS host.
		serverS = sl.getValue_ssC( "proxy.https.serv",server );
		serverS = serverS.Trim( ' ','\t','　' );
		if( serverS.Length<3 ){ serverS = ""; }

		port    = sl.getValue_asInt( "proxy.http.port",80 );
		portS   = sl.getValue_asInt( "proxy.https.port",443 );

		outOfList = new StringUtil( null,0 );
		while( true ){
			// This call is repeated until it returns null, and each non-blank "proxy.notUseFor"
			// value is trimmed, lower-cased and added to the list.
			tk = sl.getValue_ssC( "proxy.notUseFor",null,true,false );
			if( tk==null ){ break; }
			
			tk = tk.Trim( ' ','\t','　' );
			if( tk.Length<1 ) continue;
			
			tk = tk.ToLower();
			
			outOfList.Contains_nM( tk,StringUtil.opMode.ADD );
		}
		
		// この場合、generic HTTPアクセス クラスの、
		// プロトコルフィールドを付与するモードに設定しとく。
		if( proxy ){
			absoluteUriMode = true;
		}else{
			absoluteUriMode = false;
		}
		tk  = sl.getValue_igC( "header.requestLine.absoluteURI",null );
		if( tk!=null ){
			absoluteUriMode = KjString.convToBool( tk,absoluteUriMode );
		}
		return proxy;
	}
	
	/// <summary>
	/// プロキシの設定を再読み込みしたいことがあるかもしれないので、一応つくっておく。
	/// </summary>
	public bool save_proxySet( string fname )
	{
		// 既存ファイルをバックアップしておく
		KjFile.copy_inThisDir( fname,".bak",true );
		
		KjLog file1 = new KjLog( fname,true );
		// The file is written as UTF-8 with CRLF line endings, after the previous copy is kept
		// with ".bak".
		file1.writeText_open( "UTF-8",true,"\r\n",true );
		try{

		file1.writeText_one( "useProxy: " + _proxyEnable.ToString() );
		file1.writeText_one( "header.requestLine.absoluteURI: " + AbsoluteURI );

		file1.writeText_one( "proxy.http.serv: \"" + httpServer + "\"" );
		file1.writeText_one( "proxy.http.port: " + httpPort );
		if( httpsServer.Length<1 ){
			file1.writeText_one( "proxy.https.serv: *" );
		}else{
			file1.writeText_one( "proxy.https.serv: \"" + httpsServer + "\"" );
		}
		file1.writeText_one( "proxy.https.port: " + httpsPort );

		lock( _outOfList.SyncRoot ){
			_outOfList.count( 0 );
			int size = _outOfList.Length;
			string tk;
			for( int ii=0; ii<size; ii++ ){
				tk = _outOfList.getString( ii );
				if( !KjString.isNOZLS(tk) ){
					// Each exclusion is written as its own "proxy.notUseFor" line, matching the
					// repeated reads in create_proxySet.
					file1.writeText_one( "proxy.notUseFor: \""+tk+"\" " );
				}
			}
		}
		}finally{
			// The file is closed even when a write throws. The method returns true whenever it
			// completes without an exception.
			file1.Close();
		}
		return true;
	}

}}
