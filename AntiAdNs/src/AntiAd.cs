using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using KjTcpIp;
using TorveNix;

namespace AntiAdNs
{
public class AntiAd
{
	// public
	public static string	cfgKey_CucEnable = "AntiAd.CUC.Enable";
	public const string	ConfigKey_AIS_Enable = "AIS.Enable";

	public delegate bool DLG_onLoadNotice( object info );

	// Enable : [public] pass it over if false.
	public  bool Enable = true;
	public  bool CUC_Enable = false;

	public  static string ExceptionalHostsFile = "antiAd_exceptionalHosts.bin";
	public static bool DebugNow = false;


	//
	// local vars
	//
	private TorveNix.StringUtil _cfg;
	private string _ctrlDir;
	private string _workDir;
	private ProxySet _proxy;
	private object _antiAdLocker = new object();	// 【Lock-ORDER】_acsHostList_locker の前に lockすること(deadlock 防止).
	private object _exceptionalHostsLocker = new object();
	private Hashtable _acsHostList = new Hashtable( 256 );
	private object _acsHostList_locker = new object();

	public RefererSwap RefSwap;
	public UrlNotify	UrlNotif;
	private byte[] _image;
	private int _imageSz;
	private TripleStr _AntiAd = null;
	private Hashtable _exceptionalHosts = null;
	private DbgLog _log;

	// --- にせURL系device ---
	private MonitoredString _AisId_rakuten = new MonitoredString( null );

	private DLG_onLoadNotice mDlg_onLoadNotice;

	private static readonly string LKEY_isListed = "[isListed]";


	private void log( string str )
	{
		if( _log == null )
		{
			return;
		}
		_log.wLog( "[antiAd]" + str );
	}
	private void eLog( string str, Exception ex )
	{
		if( _log == null )
		{
			return;
		}
		_log.wLog( "[!][antiAd]" + str );
		if( ex != null )
		{
			_log.wLog( ex.ToString() );
		}
	}


	//
	// PUBLIC
	//
	public AntiAd( TorveNix.StringUtil cfg, string ctrlDir, string workDir, ProxySet proxy, DbgLog log, DLG_onLoadNotice onload_dlg )
	{
		this._cfg = cfg;
		this._ctrlDir = ctrlDir;
		this._workDir = workDir;
		this._proxy = proxy;
		this._log = log;
		this.mDlg_onLoadNotice = onload_dlg;

		this.RefSwap = new RefererSwap(log);
		this.UrlNotif = new UrlNotify(log);

		this.CUC_Enable = this._cfg.getValue_asBool_wM(AntiAd.cfgKey_CucEnable, true);
		this.AIS_Enable = this._cfg.getValue_asBool_wM(AntiAd.ConfigKey_AIS_Enable, true);
		if( this.AIS_Enable )
		{
			AntiAdAmz.AntiAdAmazon.AIS_ID.Value = this._cfg.getValue_wM("AIS.Id.amazon", AntiAdAmz.AntiAdAmazon.AIS_ID_Default);
		}

		exceptionalHosts_load(null);
	}

	////////////////////////////////////////////////////////////////////////////
	// 例外ホスト
	////////////////////////////////////////////////////////////////////////////
	private sealed class ExceptionalHostsBinder : SerializationBinder
	{
		public override Type BindToType( string assemblyName, string typeName )
		{
			if( typeName == typeof(Hashtable).FullName )
			{
				return typeof(Hashtable);
			}
			if( typeName == typeof(string).FullName )
			{
				return typeof(string);
			}
			if( typeName == typeof(long).FullName )
			{
				return typeof(long);
			}
			throw new SerializationException( "Unexpected type: " + typeName );
		}
	}
	private int exceptionalHosts_load( string binfile )
	{
		try
		{
		if( binfile == null )
		{
			binfile = _ctrlDir + "\\" + ExceptionalHostsFile;
		}
		if( !KjFile.Exists(binfile, true) )
		{
			return 0;
		}

		FileStream fs = null;
		BinaryFormatter bf = null;
		object tmp;
		fs = new FileStream( binfile, FileMode.Open, FileAccess.Read );
		bf = new BinaryFormatter();
		bf.Binder = new ExceptionalHostsBinder();
		tmp = bf.Deserialize(fs);
		fs.Close();

		lock( _exceptionalHostsLocker )
		{
			_exceptionalHosts = tmp as Hashtable;
			if( _exceptionalHosts == null || _exceptionalHosts.Count<1 )
			{
				KjFile.Rename( binfile, binfile + ".error", true );
				return 0;
			}
		}

		return _exceptionalHosts.Count;
		}
		catch
		{
		}
		return 0;
	}
	private string exceptionalHosts_save()
	{
		try
		{
		string fname = _ctrlDir + "\\" + ExceptionalHostsFile;
		KjFile.Rename( fname, fname + ".bak", true );
		if( this._exceptionalHosts == null )
		{
			return "OK:";
		}
		FileStream fs = null;
		BinaryFormatter bf = null;
		fs = new FileStream( fname, FileMode.Create, FileAccess.Write );
		bf = new BinaryFormatter();

		lock( _exceptionalHostsLocker )
		{
			bf.Serialize( fs, _exceptionalHosts );
		}

		fs.Close();
		return "OK:";
		}
		catch( Exception ex )
		{
			return "NG:" + ex.ToString();
		}
	}
	public string exceptionalHosts_toString()
	{
		try
		{
		StringBuilder sb = new StringBuilder();
		string key;
		long value;
		lock( _exceptionalHostsLocker )
		{
			IEnumerator ie = this._exceptionalHosts.Keys.GetEnumerator();
			while( ie.MoveNext() )
			{
				key = ie.Current as string;
				value = 0;
				try
				{
					value = (long)this._exceptionalHosts[key];
				}
				catch
				{
				}
				if( KjString.isNOZLS(key) )
				{
					continue;
				}
				sb.Append( key );
				sb.Append( " : " );
				if( value == 0 )
				{
					sb.Append("Strict");
				}
				else
				{
					sb.Append("Referer");
				}
				sb.Append( "\r\n" );
			}
		}

		return sb.ToString();
		}
		catch
		{
		}
		return "";
	}
	public bool exceptionalHosts_addOne( string hostname, string mode )
	{
		try
		{
		lock( _exceptionalHostsLocker )
		{
			if( this._exceptionalHosts == null )
			{
				this._exceptionalHosts = new Hashtable();
			}
			long val = 0;
			if( mode.Equals("referer") )
			{
				val = 1;
			}
			if( this._exceptionalHosts.Contains(hostname) )
			{
				this._exceptionalHosts[hostname] = val;
			}
			else
			{
				this._exceptionalHosts.Add( hostname, val );
			}
		}
		exceptionalHosts_save();
		return true;
		}
		catch
		{
		}
		return false;
	}
	public bool exceptionalHosts_removeOne( string hostname )
	{
		try
		{
		lock( _exceptionalHostsLocker )
		{
			if( this._exceptionalHosts == null )
			{
				return true;
			}
			this._exceptionalHosts.Remove(hostname);
		}
		this.exceptionalHosts_save();
		return true;
		}
		catch
		{
		}
		return false;
	}
	public int isTargetHost( string hostname )
	{
		try
		{
		if( !Enable )
		{
			return 0;
		}
		lock( _exceptionalHostsLocker )
		{
			if( this._exceptionalHosts == null )
			{
				return 1;
			}
			if( this._exceptionalHosts.Contains(hostname) )
			{
				long val = (long)this._exceptionalHosts[hostname];
				if( val != 0 )
				{			// [refhost mode]
					this._exceptionalHosts[hostname] = KjTime.Now;
					return -2;
				}
				return -1;
			}
			return 1;
		}
		}
		catch
		{
		}
		return 0;
	}
	public KjByte substitutiveImage_httpData( out int contentLength )
	{
		try
		{
		contentLength = this._imageSz;
		string hheader = 
			"HTTP/1.1 200 OK\r\n"
			+ "Server: AntiAd/1.0.00 (LORROFEN PROSERPINE)\r\n"
			+ "Accept-Ranges: bytes\r\n"
			+ "Content-Length: " + contentLength + "\r\n"
			+ "Content-Type: image/gif\r\n"
			+ "\r\n";
		KjByte kb = new KjByte( hheader );
		kb.append( this._image, 0, this._imageSz );
		return kb;
		}
		catch
		{
		}
		contentLength = 0;
		return null;
	}

	////////////////////////////////////////////////////////////////////////////
	// 拒否URL
	////////////////////////////////////////////////////////////////////////////
	private static readonly string LKEY_load_antiAd_addItem = "[load_antiAd_addItem]";
	private bool load_antiAd()
	{
		string lkey = "[load_antiAd]";
		try
		{
		if( DebugNow )
		{
			log(lkey + KjString.str_Enter);
		}

		if( _AntiAd != null )
		{
			if( DebugNow )
			{
				log(lkey + KjString.str_End + " (_AntiAd既存)");
			}
			return true;
		}

		if( DebugNow )
		{
			log(lkey + " reading " + _ctrlDir + "\\antiAd.txt ...");
		}
		TorveNix.KjLog kjlog = new TorveNix.KjLog(false, _ctrlDir, "antiAd", "txt");
		TorveNix.StringUtil su = kjlog.readFile_flags( KjLog.rMode.NO_COMMENTS |KjLog.rMode.TRIM_TRAIL, 0 );

		_AntiAd = new TripleStr(0,4);
		load_antiAd_inside( su, "def" );

		kjlog = new TorveNix.KjLog(false, _ctrlDir, "antiAd", "gif");
		this._image = null;	// readBinData appends to the data it is given
		kjlog.readBinData( -1, ref this._image, out this._imageSz );
		kjlog.Close();

		if( DebugNow )
		{
			log(lkey + KjString.str_End + " (_AntiAd新規)");
		}
		return true;
		}
		catch( Exception ex ) { eLog(lkey, ex);
		}
		return false;
	}
	private void load_antiAd_addItem( string header, string str, string fileId )
	{
		KjString m = new KjString( str.Substring(header.Length) );
		m.Trim( null, new char[]{ ' ', '\t', '\u3000' } );
		while( m.Divide(" ", null) )
		{
			string key = m.DivFormer;
			m.useLatter();
			m.Trim( null, new char[]{ ' ', '\t', '\u3000' } );

			// エスケープされた改行文字の展開
			m.Replace( @"\r", "\r", true );
			m.Replace( @"\n", "\n", true );
			while( header.Equals("*") )
			{
				int i = this._AntiAd.getIndex_strAstrB_nM( header, key );
				if( i == this._AntiAd.NullIndex )
				{
					// 新規
					if( m.String[0] == '+' )
					{
						m.substring(1, true);
					}
					i = this._AntiAd.addAtLast( new String[]{ header, key, m.String, fileId } );
					if( DebugNow )
					{
						log(LKEY_load_antiAd_addItem + "[" + header + "] 登録 idx=" + i + " key=" + key + " subInfo=" + m.String);
					}
					return;
				}

				// 上位継承の定義があるか
				if( m.String[0] == '+' )
				{
					// 継承する
					string info = m.String.Substring(1);
					Object[] old_o = this._AntiAd.getObj_nM( i );
					if( old_o!=null && old_o.Length>=4 )
					{
						string oldInfo = old_o[2] as string;
						if( KjString.notNOZLS(oldInfo) )
						{
							info = oldInfo + "☯" + info;
						}

						if( this._AntiAd.Replace_nM( i, new String[]{ header, key, info, fileId } ) )
						{
							if( DebugNow )
							{
								log(LKEY_load_antiAd_addItem + "[" + header + "] 追加 idx=" + i + " key=" + key
									 + " subInfo=" + info );
							}
							return;
						}
					}
				}

				// 修正
				if( this._AntiAd.Replace_nM( i, new String[]{ header, key, m.String, fileId } ) )
				{
					if( DebugNow )
					{
						log(LKEY_load_antiAd_addItem + "[" + header + "] 置換 idx=" + i + " key=" + key + " subInfo=" + m.String);
					}
					return;
				}
				eLog( LKEY_load_antiAd_addItem, null );
				return;
			}

			if( !header.Equals("*") )
			{
				int i = this._AntiAd.addAtLast( new String[]{ header, key, m.String, fileId } );
				if( DebugNow )
				{
					log(LKEY_load_antiAd_addItem + "[" + header + "] 登録 idx=" + i + " key=" + key + " subInfo=" + m.String);
				}
			}
			return;
		}

		if( m.NOZLS )
		{
			return;
		}

		// 除外ワードのみ有効の行
		int ix = this._AntiAd.getIndex_strAstrB_nM( header, m.String );
		if( ix != this._AntiAd.NullIndex )
		{
			Object[] o = (Object[])this._AntiAd.getObj_nM( ix );
			if( o != null )
			{
				if( this._log != null )
				{
					var omode = o[0] as string;
					var okey = o[1] as string;
					var osubInfo = o[2] as string;
					var ofileID = o[3] as string;
					log( LKEY_load_antiAd_addItem + "[" + header + "] 重複 idx=" + ix + " mode=" + omode + " key=" + okey + " subInfo=" + osubInfo + " fileID=" + ofileID );
				}
				return;
			}
		}

		int n = this._AntiAd.addAtLast( new String[]{ header, m.String, null, fileId } );
		log(LKEY_load_antiAd_addItem + "[" + header + "] 登録 idx=" + n + " key=" + m.String + " fileID=" + fileId);
	}
	private void load_antiAd_inside( TorveNix.StringUtil su, string fileId )
	{
		if( su == null || su.Length < 1 )
		{
			eLog( "[load_antiAd_inside][" + fileId + "] empty", null );
			return;
		}

		string str = null;
		while( (str = su.getTop(true)) != null )
		{
			if( str.StartsWith("#", StringComparison.Ordinal) )
			{
				continue;
			}
			if( str.StartsWith("! ", StringComparison.Ordinal) )
			{
				load_antiAd_addItem( "!", str, fileId );
				continue;
			}
			if( str.StartsWith("<!> ", StringComparison.Ordinal) )
			{
				load_antiAd_addItem( "<!>", str, fileId );
				continue;
			}
			if( str.StartsWith("<<!>> ", StringComparison.Ordinal) )
			{
				load_antiAd_addItem( "<<!>>", str, fileId );
				continue;
			}
			if( str.StartsWith("[!] ", StringComparison.Ordinal) )
			{
				load_antiAd_addItem( "[!]", str, fileId );
				continue;
			}
			if( str.StartsWith("* ", StringComparison.Ordinal) )
			{
				load_antiAd_addItem( "*", str, fileId );
				continue;
			}
			if( str.StartsWith("$ ", StringComparison.Ordinal) )
			{
				load_antiAd_addItem( "$", str, fileId );
				continue;
			}
			if( str.StartsWith("!IFR ", StringComparison.Ordinal) )
			{
				load_antiAd_addItem( "!IFR", str, fileId );
				continue;
			}
			if( str.StartsWith("!IMG ", StringComparison.Ordinal) )
			{
				load_antiAd_addItem( "!IMG", str, fileId );
				continue;
			}
			if( str.StartsWith("!A ", StringComparison.Ordinal) )
			{
				load_antiAd_addItem( "!A", str, fileId );
				continue;
			}
			if( str.StartsWith("Swap", StringComparison.Ordinal) )
			{
				if( str.StartsWith("SwapOnce ", StringComparison.OrdinalIgnoreCase) )
				{
					load_antiAd_addItem( "SwapOnce", str, fileId );
					continue;
				}
				if( str.StartsWith("SwapAll ", StringComparison.OrdinalIgnoreCase) )
				{
					load_antiAd_addItem( "SwapAll", str, fileId );
					continue;
				}
				if( str.StartsWith("SwapAll_igC ", StringComparison.OrdinalIgnoreCase) )
				{
					load_antiAd_addItem( "SwapAll_igC", str, fileId );
					continue;
				}
				if( str.StartsWith("SwapAll_ssC ", StringComparison.OrdinalIgnoreCase) )
				{
					load_antiAd_addItem( "SwapAll_ssC", str, fileId );
					continue;
				}
				if( str.StartsWith("SwapOnce_igC ", StringComparison.OrdinalIgnoreCase) )
				{
					load_antiAd_addItem( "SwapOnce_igC", str, fileId );
					continue;
				}
				if( str.StartsWith("SwapOnce_ssC ", StringComparison.OrdinalIgnoreCase) )
				{
					load_antiAd_addItem( "SwapOnce_ssC", str, fileId );
					continue;
				}
			}
			if( str.StartsWith("!SCR ", StringComparison.Ordinal) )
			{
				load_antiAd_addItem( "!SCR", str, fileId );
				continue;
			}
			if( str.StartsWith("!SCRTAG ", StringComparison.Ordinal) )
			{
				load_antiAd_addItem( "!SCRTAG", str, fileId );
				continue;
			}
			if( str.StartsWith("!TR ", StringComparison.Ordinal) )
			{
				load_antiAd_addItem( "!TR", str, fileId );
				continue;
			}
			if( str.StartsWith("!TABLE ", StringComparison.Ordinal) )
			{
				load_antiAd_addItem( "!TABLE", str, fileId );
				continue;
			}
			if( str.StartsWith("!DIV ", StringComparison.Ordinal) )
			{
				load_antiAd_addItem( "!DIV", str, fileId );
				continue;
			}
			if( str.StartsWith("!SPAN ", StringComparison.Ordinal) )
			{
				load_antiAd_addItem( "!SPAN", str, fileId );
				continue;
			}
			if( str.StartsWith("!OL ", StringComparison.Ordinal) )
			{
				load_antiAd_addItem( "!OL", str, fileId );
				continue;
			}
			if( str.StartsWith("!H1 ", StringComparison.Ordinal) )
			{
				load_antiAd_addItem( "!H1", str, fileId );
				continue;
			}
			if( str.StartsWith("!H2 ", StringComparison.Ordinal) )
			{
				load_antiAd_addItem( "!H2", str, fileId );
				continue;
			}
			if( str.StartsWith("!H3 ", StringComparison.Ordinal) )
			{
				load_antiAd_addItem( "!H3", str, fileId );
				continue;
			}
			if( str.StartsWith("!DL ", StringComparison.Ordinal) )
			{
				load_antiAd_addItem( "!DL", str, fileId );
				continue;
			}
			if( str.StartsWith("!DD ", StringComparison.Ordinal) )
			{
				load_antiAd_addItem( "!DD", str, fileId );
				continue;
			}
			if( str.StartsWith("!UL ", StringComparison.Ordinal) )
			{
				load_antiAd_addItem( "!UL", str, fileId );
				continue;
			}
			if( str.StartsWith("!P ", StringComparison.Ordinal) )
			{
				load_antiAd_addItem( "!P", str, fileId );
				continue;
			}
			if( str.StartsWith("!TD ", StringComparison.Ordinal) )
			{
				load_antiAd_addItem( "!TD", str, fileId );
				continue;
			}
			if( str.StartsWith("!TAG ", StringComparison.Ordinal) )
			{
				load_antiAd_addItem( "!TAG", str, fileId );
				continue;
			}
			if( str.StartsWith("!OBJECT ", StringComparison.Ordinal) )
			{
				load_antiAd_addItem( "!OBJECT", str, fileId );
				continue;
			}
			if( str.StartsWith("^$ ", StringComparison.Ordinal) )
			{
				load_antiAd_addItem( "^$", str, fileId );
				continue;
			}
			if( str.StartsWith("^ ", StringComparison.Ordinal) )
			{
				load_antiAd_addItem( "^", str, fileId );
				continue;
			}
			if( str.StartsWith("RefSw ", StringComparison.Ordinal) )
			{
				set_refererSwapper( str, fileId );
				continue;
			}
			if( str.StartsWith("UrlNotice ", StringComparison.Ordinal) )
			{
				set_urlNotice( str, fileId );
				continue;
			}
			if( str.StartsWith("!JS-DOCW ", StringComparison.Ordinal) )
			{
				load_antiAd_addItem( "!JS-DOCW", str, fileId );
				continue;
			}
			if( str.StartsWith("OnLoad.", StringComparison.Ordinal) )
			{
				Threader th = new Threader( this.loadAntiAdOnLoad_th, new object[]{ str, fileId } );
				th.priority = 0;
				th.go();
				continue;
			}

			str = str.Trim(KjString.SpChars);
			if( str.Length <= 0 )
			{
				continue;
			}
			this._AntiAd.addAtLast( new String[]{ "^", str, null, fileId } );
		}
	}
	private void loadAntiAdOnLoad_th( object[] param )
	{
		string lkey = "[loadAntiAdOnLoad_th]";
		try
		{
		KjString kstr = new KjString( param[0] as string );
		if( this._log!=null )
		{
			log( lkey + KjString.str_Enter + ", comm=" + kstr.String );
		}

		kstr.useLatter('.');
		if( kstr.StartsWith_igC("Http-Get:") != false )
		{
			string mode = "get";
			kstr.useLatter(':');
			kstr.Trim( null, KjString.SpChars );
			if( !kstr.Divide(" ", null) )
			{
				return;
			}
			string  url = kstr.DivFormer;
			string fname = kstr.DivLatter;
			if( KjString.isNOZLS(url) )
			{
				return;
			}
			if( KjString.isNOZLS(fname) )
			{
				return;
			}
			fname = fname.Trim( ' ', '\t', '\u3000', '\u00A0', '"' );
			HttpAccess req = this.getPage( url );
			if( req == null )
			{
				return;
			}
			// バックアップが無ければ作成、最新データの取得結果が空ならば復旧
			KjFile.Rename( fname, fname+".bak", true );
			if( req.get_recvBinary( fname ) < 1 )
			{
				KjFile.copyFileAtoB( fname+".bak", fname, true );
			}

			string notice = "File " + fname + " is SAVED (" + url + ")";
			log( lkey + notice );
			if( this.mDlg_onLoadNotice != null )
			{
				if( this.mDlg_onLoadNotice( new Object[]{ mode, true, notice } ) == false )
				{
					this.mDlg_onLoadNotice = null;
				}
			}
			return;
		}

		if( kstr.StartsWith_igC("Update:") != false )
		{
			string mode = "update";
			kstr.useLatter(':');
			kstr.Trim( null, KjString.SpChars );
			if( !kstr.Divide(" ", null) )
			{
				return;
			}
			string  url = kstr.DivFormer;
			string fname = kstr.DivLatter;
			if( KjString.isNOZLS(url) )
			{
				return;
			}
			if( KjString.isNOZLS(fname) )
			{
				return;
			}
			fname = fname.Trim( ' ', '\t', '\u3000', '\u00A0', '"' );
			HttpAccess req = this.getPage( url );
			if( req == null )
			{
				return;
			}
			KjLog newFile = new KjLog( this._workDir, "onLoadUpdate", 0, "txt" );
			newFile.setTrunc( true );
			if( req.get_recvBinary( newFile.FileName ) < 1 )
			{
				return;
			}
			string oldFile = this._ctrlDir + @"\antiAdList\" + fname;

			if( KjFile.isSameContents( oldFile, newFile.FileName ) )
			{
				log( lkey + " Samefile, filter=" + oldFile );
				return;
			}

			string mkeyword = "#OnLoad.Update." + url + ":allow";
			if( req.PageTextBody.IndexOf( KjString.CRLF + mkeyword, StringComparison.OrdinalIgnoreCase ) < 0 )
			{
				string notice = "Keyword " + mkeyword + " NotFound in " + url;
				log( lkey + notice );
				if( this.mDlg_onLoadNotice != null )
				{
					if( this.mDlg_onLoadNotice( new Object[]{ mode, false, notice } ) == false )
					{
						this.mDlg_onLoadNotice = null;
					}
				}
				return;
			}
			string tmp = null;
			string fcode = "UTF-8";
			int fCodePage = 65001;
			KjLog oldF = new KjLog( oldFile, false );
			oldF.readFileContents( ref tmp, ref fcode, ref fCodePage );
			if( tmp.IndexOf( KjString.CRLF + mkeyword, StringComparison.OrdinalIgnoreCase ) < 0 )
			{
				string notice = "Keyword " + mkeyword + " NotFound in " + oldFile;
				log( lkey + notice );
				if( this.mDlg_onLoadNotice != null )
				{
					if( this.mDlg_onLoadNotice( new Object[]{ mode, false, notice } ) == false )
					{
						this.mDlg_onLoadNotice = null;
					}
				}
				return;
			}
			KjFile.Rename( oldFile, oldFile + ".bak", true );
			KjFile.Rename( newFile.FileName, oldFile, true );

			string notice2 = "Filter " + oldFile + " is UPDATED (" + url + ")";
			log( lkey + notice2 );
			if( this.mDlg_onLoadNotice != null )
			{
				if( this.mDlg_onLoadNotice( new Object[]{ mode, true, notice2 } ) == false )
				{
					this.mDlg_onLoadNotice = null;
				}
			}
			return;
		}
		}
		catch( Exception ex )
		{
			eLog( lkey, ex );
		}
	}
	private HttpAccess getPage( string url )
	{
		string lkey = "[getPage]";
		HttpAccess req = null;
		try
		{
		if( this._log!=null )
		{
			log( lkey + " Getting " + url + " ..." );
		}

		for( int i=0;i<16;i++ )
		{
			if( KjString.isNOZLS(url) )
			{
				return null;
			}
			req = new HttpAccess( null, url, url, false, _workDir );
			req.log = _log;
			req.minimumWaitMsec = 6000;
			string proxyHost;
			int proxyPort;
			bool proxyEncrypt;
			this._proxy.getServer( url, out proxyHost, out proxyPort, out proxyEncrypt );
			if( !req.init_getHeader( proxyHost, proxyPort, this._proxy.AbsoluteURI, true ) )
			{
				return null;
			}

			if( !req.getWebPage( 40, 4567, proxyEncrypt ) )
			{
				// error
				eLog( lkey + " ? getWebPage(), httpUrl=" + url, null );
				return null;
			}
			string rfurl;
			if( (rfurl=req.isRelocated( -1 ))== null)
			{
				break;
			}
			if( rfurl.Length > 0 )
			{
				url = rfurl;
			}
			log( lkey + "[" + i.ToString() + "] TryLoop. url=" + url );
		}
		}
		catch
		{
		}
		return req;
	}
	private void set_refererSwapper( string refsw, string fileId )
	{
		string lkey = "[set_refererSwapper]";
		KjString ksrefsw = new KjString( refsw );
		TorveNix.StringUtil tract = ksrefsw.split( " \t\u3000", 32, true, false );
		if( tract == null )
		{
			return;
		}
		if( tract.isEquals( 3, "*" ) )
		{
			if( this.RefSwap.remove( tract[1], tract[2] ) )
			{
				if(  _log != null )
				{
					log( lkey + " remove() Ok" );
				}
			}
			else
			{
				eLog( lkey + " remove() failed, refsw=" + refsw, null );
			}
			return;
		}
		if( this.RefSwap.set( tract[1], tract[2], tract[3] ) )
		{
			if(  _log != null )
			{
				log( lkey + " set() Ok" );
			}
		}
		else
		{
			eLog( lkey + " set() failed, refsw=" + refsw, null );
		}
	}
	private void set_urlNotice( string urlNotif, string fileId )
	{
		string lkey = "[set_urlNotice]";
		try
		{
		string noret = null;
		KjString ksurlNotif = new KjString( urlNotif );
		if( ksurlNotif.Divide("inf=", null) )
		{
			noret = ksurlNotif.DivLatter;
			if( noret!=null )
			{
				noret = noret.Trim( TorveNix.KjString.SpCrLfChars );
			}
			ksurlNotif.useFormer();
		}
		ksurlNotif.Trim( null, TorveNix.KjString.SpCrLfChars );
		TorveNix.StringUtil tract = ksurlNotif.split( " \t\u3000", 32, true, false );
		if( tract == null )
		{
			return;
		}
		int seconb = tract.getAsInteger( 3, -1 );
		if( seconb < 0 )
		{
			if( this.UrlNotif.remove( tract[1], tract[2] ) )
			{
				if( DebugNow )
				{
					log( lkey + " remove() Ok" );
				}
			}
			else
			{
				eLog( lkey + " remove() failed, urlNotif=" + urlNotif, null );
			}
			return;
		}
		if( this.UrlNotif.set( tract[1], tract[2], noret, seconb ) )
		{
			if( DebugNow )
			{
				log( lkey + " set() Ok" );
			}
		}
		else
		{
			eLog( lkey + " set() failed, urlNotif=" + urlNotif, null );
		}
		}
		catch
		{
		}
	}
	public string isListed( string url, string referer, out TorveNix.StringUtil loadedFilters )
	{
		string allowHost = null;
		try
		{
		if( DebugNow )
		{
			log(LKEY_isListed + KjString.str_Enter + ", URL=" + url + ", Ref=" + referer);
		}
		while( referer != null )
		{
			long val = 0;
			lock( _exceptionalHostsLocker )
			{
				if( this._exceptionalHosts == null )
				{
					break;
				}
				if( !this._exceptionalHosts.Contains(referer) )
				{
					break;
				}
				val = (long)this._exceptionalHosts[referer];
			}
			if( val < 1 )
			{
				break;
			}
			long diff = KjTime.getDiff_tik2msec( val );
			if( diff >= 5000 )
			{
				break;
			}
			if( this._log!=null )
			{
				log(LKEY_isListed + " allow by referer=" + referer + ", msec=" + diff + ". url=" + url);
			}
			loadedFilters = null;
			return "allow:";
		}
		}
		catch
		{
		}

		try
		{
		// load TRUSTED local filter list (caseInsensitive)
		this.load_localAntiAdList( url, out loadedFilters );

		if( !KjString.StartsWith_igC( url, 0, "http://" ) )
		{
			url = "http://" + url;
		}
		object[] o = null;
		if( DebugNow )
		{
			log(LKEY_isListed + " _antiAdLocker Locking...");
		}
		lock( this._antiAdLocker )
		{
			this.load_antiAd();
			TripleObj antiad = this._AntiAd;
		TripleObj antiad2 = null;
		for( int idx=-1; antiad!=null; antiad=antiad2 )
		{
			int ix = antiad.fetchNext( ref idx, ref o, ref antiad2 );
			if( ix == antiad.NullIndex )
			{
				break;
			}
			// mode == o[0]
			// user key == o[1]
			// subInfo == o[2]
			// fileID == o[3]
			string mode = o[0] as string;
			string key = o[1] as string;
			string subInfo = o[2] as string;
			if( subInfo == null )
			{
				subInfo = "";
			}
			string cmt_ref_key = null;
			char cmt_ref_mode = ' ';
			while( key != null )
			{
				// comment&referer 記述を判別
				if( key.IndexOf( ";ref=", StringComparison.Ordinal ) <= 0 )
				{
					break;
				}
				KjString kstr = new KjString( key );
				if( !kstr.Divide( ";ref=", null ) )
				{
					break;
				}
				key = kstr.DivFormer;
				kstr.useLatter();

				// ref key の種類判別処理
				if( kstr[0] == '^' )
				{
					// 前方一致
					if( kstr.Length < 2 )
					{
						break;
					}
					cmt_ref_key = kstr.substring(1);
					break;
				}
				if( kstr[0] == '$' )
				{
					// 後方一致
					if( kstr.Length < 2 )
					{
						break;
					}
					cmt_ref_key = kstr.substring(1);
					cmt_ref_mode = '$';
					break;
				}
				if( kstr[0] == '.' )
				{
					// 後方一致
					if( kstr.Length < 3 )
					{
						break;
					}
					cmt_ref_key = kstr.String;
					cmt_ref_mode = '$';
					break;
				}
				if( kstr[0] == '*' )
				{
					// 部分一致
					if( kstr.Length < 2 )
					{
						break;
					}
					cmt_ref_key = kstr.substring(1);
					cmt_ref_mode = '*';
					break;
				}
				if( kstr.Length < 4 )
				{
					// 完全一致
					break;
				}
				cmt_ref_key = kstr.String;
				cmt_ref_mode = ' ';
				break;
			}

			if( mode == null )
			{
				continue;
			}

			while( key != null )
			{
				if( mode.Equals( "^", StringComparison.Ordinal ) )
				{
					// 前方一致
					if( cmt_ref_key != null )
					{
						int refeval = isListed_refhostChk( cmt_ref_key, cmt_ref_mode, referer );
						if( DebugNow )
						{
							log( LKEY_isListed + "[" + mode + "] isListed_refhostChk() returned " + refeval
								 + " , ref_host=" + cmt_ref_key + " mode=" + cmt_ref_mode + " referer=" + referer );
						}
						if( refeval == 0 )
						{
							break;
						}
					}
					if( !url.StartsWith( key, StringComparison.Ordinal ) )
					{
						break;
					}
					return subInfo;
				}
				if( mode.Equals( "$", StringComparison.Ordinal ) )
				{
					// 後方一致
					if( cmt_ref_key != null )
					{
						int refeval = isListed_refhostChk( cmt_ref_key, cmt_ref_mode, referer );
						if( DebugNow )
						{
							log( LKEY_isListed + "[" + mode + "] isListed_refhostChk() returned " + refeval
								 + " , ref_host=" + cmt_ref_key + " mode=" + cmt_ref_mode + " referer=" + referer );
						}
						if( refeval == 0 )
						{
							break;
						}
					}
					if( !url.EndsWith( key, StringComparison.Ordinal ) )
					{
						break;
					}
					return subInfo;
				}
				if( mode.Equals( "*", StringComparison.Ordinal ) )
				{
					// 部分一致
					if( cmt_ref_key != null )
					{
						int refeval = isListed_refhostChk( cmt_ref_key, cmt_ref_mode, referer );
						if( DebugNow )
						{
							log( LKEY_isListed + "[" + mode + "] isListed_refhostChk() returned " + refeval
								 + " , ref_host=" + cmt_ref_key + " mode=" + cmt_ref_mode + " referer=" + referer );
						}
						if( refeval == 0 )
						{
							break;
						}
					}
					if( url.IndexOf( key, 0, StringComparison.Ordinal ) < 0 )
					{
						break;
					}
					if( subInfo.Length < 1 )
					{
						if( DebugNow )
						{
							log(LKEY_isListed + KjString.str_End + " (Listed, No SubInfo, url=" + url + ")");
						}
						return subInfo;
					}

					bool invertMode = false;
					KjString ksurl = new KjString( url );
					if( ksurl.Divide("://",null) )
					{
						ksurl.useLatter();
					}
					ksurl.useFormer( '/' );
					string[] ss = KjString.yinyangUnpack(subInfo);
					if( ss == null || ss.Length < 1 )
					{
						return subInfo;
					}
					for( int i=0 ; i<ss.Length ; i++ )
					{
						if( DebugNow )
						{
							log(LKEY_isListed + " checking " + ss[i] );
						}
						string tmp = ss[i].Substring(2);
						if( ss[i].Length>=3 && ss[i][0]=='H' )
						{
							if( ss[i][1] == '^' )
							{
								// 前方一致
								if( ksurl.StartsWith(tmp) )
								{
									allowHost = "sub:" + ss[i];
									break;
								}
							}
							else if( ss[i][1] == '$' )
							{
								// 後方一致
								if( ksurl.EndsWith_ssC(tmp) )
								{
									allowHost = "sub:" + ss[i];
									break;
								}
							}
							else if( ss[i][1] == '.' )
							{
								// 後方一致
								if( ksurl.EndsWith_ssC(ss[i].Substring(1)) )
								{
									allowHost = "sub:" + ss[i];
									break;
								}
							}
							else if( ss[i][1] == '*' )
							{
								// 部分一致
								if( ksurl.indexOf( tmp ) >= 0 )
								{
									allowHost = "sub:" + ss[i];
									break;
								}
							}
							else if( ksurl.Equals(tmp) )
							{
								// 完全一致
								allowHost = "sub:" + ss[i];
								break;
							}
						}
						if( ss[i].Length>=3 && ss[i][0]=='@' )
						{
							invertMode = true;
							if( ss[i][1] == '^' )
							{
								// 前方一致
								if( ksurl.StartsWith(tmp) )
								{
									return subInfo;
								}
							}
							else if( ss[i][1] == '.' )
							{
								// 後方一致
								if( ksurl.EndsWith_ssC(ss[i].Substring(1)) )
								{
									return subInfo;
								}
							}
							else if( ss[i][1] == '$' )
							{
								// 後方一致
								if( ksurl.EndsWith_ssC(tmp) )
								{
									return subInfo;
								}
							}
							else if( ss[i][1] == '*' )
							{
								// 部分一致
								if( ksurl.indexOf( tmp ) >= 0 )
								{
									return subInfo;
								}
							}
							else if( ksurl.Equals(tmp) )
							{
								// 完全一致
								return subInfo;
							}
						}
						if( allowHost != null )
						{
							break;
						}
					}
					if( allowHost != null )
					{
						if( DebugNow )
						{
							log( LKEY_isListed + " 対象例外 " + allowHost + " url=" + url );
						}
						break;
					}
					if( invertMode )
					{
						if( DebugNow )
						{
							log( LKEY_isListed + " InvertMode sub=" + subInfo + " url=" + url );
						}
						break;
					}

					if( DebugNow )
					{
						log(LKEY_isListed + KjString.str_End + " (Listed, SubInfo=" + subInfo + " url=" + url + ")");
					}
					return subInfo;
				}
				break;
			}

			while( key != null )
			{
				if( mode.Equals( "^$", StringComparison.Ordinal ) )
				{
					// 前＆後方一致(key に前方、subInfo に後方を記述)
					if( cmt_ref_key != null )
					{
						int refeval = isListed_refhostChk( cmt_ref_key, cmt_ref_mode, referer );
						if( DebugNow )
						{
							log( LKEY_isListed + "[" + mode + "] isListed_refhostChk() returned " + refeval
								 + " , ref_host=" + cmt_ref_key + " mode=" + cmt_ref_mode + " referer=" + referer );
						}
						if( refeval == 0 )
						{
							break;
						}
					}
					string endstr = o[2] as string;
					if( endstr == null )
					{
						break;
					}
					if(	!url.StartsWith( key, StringComparison.Ordinal )
						|| !url.EndsWith( endstr, StringComparison.Ordinal ))
					{
						break;
					}
					return "";
				}
				break;
			}
		}
		}
		if( DebugNow )
		{
			log(LKEY_isListed + " _antiAdLocker UnLock");
		}

		if( allowHost != null )
		{
			if( DebugNow )
			{
				log(LKEY_isListed + " End (許容、" + allowHost + ")");
			}
			return allowHost;
		}
		if( DebugNow )
		{
			log(LKEY_isListed + " End (Not Listed)");
		}
		return null;
		}
		catch( Exception ex ) { eLog(LKEY_isListed, ex);
		}
		loadedFilters = null;
		return null;
	}
	private int isListed_refhostChk( string key_host, char key_host_mode, string tg_refhost )
	{
		try
		{
		if( string.IsNullOrEmpty(key_host) )
		{
			// signal Bad condition
			return -1;
		}
		else if( string.IsNullOrEmpty(tg_refhost) )
		{
			return 0;
		}
		else if( key_host_mode == '*' )
		{
			// partial match
			if( tg_refhost.IndexOf( key_host, StringComparison.Ordinal ) >= 0 )
			{
				return 1;
			}
		}
		else if( key_host_mode == '$' )
		{
			// back-strings match
			if( tg_refhost.EndsWith( key_host, StringComparison.Ordinal ) )
			{
				return 1;
			}
		}
		else if( key_host_mode == '^' )
		{
			// front-strings match
			if( tg_refhost.StartsWith( key_host, StringComparison.Ordinal ) )
			{
				return 1;
			}
		}
		else if( tg_refhost.Equals( key_host, StringComparison.Ordinal ) )
		{
			// strict match
			return 1;
		}
		return 0;
		}
		catch
		{
		}
		return -1;
	}
	public bool isListed_TrCutHost( string hostname, ref TorveNix.StringUtil trList, ref TorveNix.StringUtil divList, ref TorveNix.TripleStr cutList, out TorveNix.StringUtil loadedFilters )
	{
		string lkey = "[isListed_TrCutHost]";
		if( DebugNow )
		{
			lkey = lkey + "[" + hostname + "]";
			log(lkey + KjString.str_Enter);
		}

		trList = null;
		divList = null;
		cutList = null;
		loadedFilters = null;
		if( CmdCache.getCache( hostname, ref trList, ref divList, ref cutList ) )
		{
			if( DebugNow )
			{
				log(lkey + " End (use cache)");
			}
			return true;
		}

		if( KjString.isNOZLS(hostname) )
		{
			return false;
		}

		// load TRUSTED local filter list (caseInsensitive)
		this.load_localAntiAdList( hostname, out loadedFilters );

		if( KjString.StartsWith_igC( hostname, 0, "http://" ) )
		{
			hostname = hostname.Substring(7);
		}

		lock( this._antiAdLocker )
		{
			this.load_antiAd();
			int[] idx = null;
			Object[] o;
			while( (o = (Object[])this._AntiAd.getNextObj_nM(ref idx)) != null )
			{
				// mode == o[0]
				// host == o[1]
				// info == o[2]
				string mode = o[0] as string;
				if( mode == null )
				{
					continue;
				}

				if( mode.Equals("!TR") || mode.Equals("!TABLE") )
				{
					int kind = 0;
					if( mode.Equals("!TR") )
					{
						kind = 1;
					}
					else if( mode.Equals("!TABLE") )
					{
						kind = 2;
					}

					string table_host = o[1] as string;
					if( isTarget(table_host,hostname) )		// ♠28」Hの「~」記述に対応
					{
						if( this._log!=null )
						{
							log(lkey + " TABLE cutter kind=" + kind + ", host=" + table_host);
						}
						string tr_str = o[2] as string;
						if( tr_str==null )
						{
							continue;
						}

						if( trList==null )
						{
							trList = new TorveNix.StringUtil();
						}
						trList.putNS(kind,tr_str);
						if( DebugNow)
						{
							log(lkey + " Add, kind=" + kind + " key=" + tr_str);
						}
					}
					continue;
				}

				if( mode.Equals( "!DIV"  ) || mode.Equals("!P" ) || mode.Equals("!TD") 
					|| mode.Equals("!DL" ) || mode.Equals("!UL" ) || mode.Equals("!SPAN")
					|| mode.Equals("!H1" ) || mode.Equals("!H2" ) || mode.Equals("!OBJECT")
					|| mode.Equals("!H3" ) || mode.Equals("!DD" ) || mode.Equals("!OL")
					)
				{
					int kind = 0;
					if( mode.Equals("!DIV"    ) )
					{
						kind = 1;
					}
					else if( mode.Equals("!P") )
					{
						kind = 2;
					}
					else if( mode.Equals("!TD") )
					{
						kind = 3;
					}
					else if( mode.Equals("!DL") )
					{
						kind = 4;
					}
					else if( mode.Equals("!UL") )
					{
						kind = 5;
					}
					else if( mode.Equals("!SPAN") )
					{
						kind = 6;
					}
					else if( mode.Equals("!H1") )
					{
						kind = 7;
					}
					else if( mode.Equals("!H2") )
					{
						kind = 8;
					}
					else if( mode.Equals("!H3") )
					{
						kind = 10;
					}
					else if( mode.Equals("!DD") )
					{
						kind = 11;
					}
					else if( mode.Equals("!OL") )
					{
						kind = 12;
					}
					else if( mode.Equals("!OBJECT") )
					{
						kind = 9;
					}
					if( kind == 0 )
					{
						continue;
					}

					string div_host = o[1] as string;
					if( !isTarget(div_host,hostname) )		// ♠28」Hの「~」記述に対応
					{
						continue;
					}
					string div_str = o[2] as string;
					if( div_str==null )
					{
						continue;
					}
					if( divList==null )
					{
						divList = new TorveNix.StringUtil();
					}
					divList.add( kind, div_str );

					if( DebugNow )
					{
						log(lkey + " " + mode + " key=" + div_str);
					}
					continue;
				}

				// ! only
				if( mode.Equals( "!" ) )
				{
					string tr_host = o[1] as string;
					if( !isTarget(tr_host,hostname) )		// ♠28」Hの「~」記述に対応
					{
						continue;
					}
					KjString tr_kstr = new KjString( o[2]	as string	 );
					if( !tr_kstr.Divide( "<===DEL===>", null )
						||tr_kstr.DivFormer==null || tr_kstr.DivLatter==null)
					{
						continue;
					}
					if( cutList==null )
					{
						cutList = new TorveNix.TripleStr(0);
					}
					cutList.add_nM( new String[]{ mode, tr_kstr.DivFormer, tr_kstr.DivLatter } );
					if( this._log!=null )
					{
						log(lkey + " RangeCutKey1: " + tr_kstr.DivFormer + "～" + tr_kstr.DivLatter);
					}
					continue;
				}

				// <!> only
				if(  mode.Equals( "<!>" ) )
				{
					string sscr_host = o[1] as string;
					if( !isTarget(sscr_host,hostname) )		// ♠28」Hの「~」記述に対応
					{
						continue;
					}
					KjString sscr_kstr = new KjString( o[2] as string );
					if( !sscr_kstr.Divide( ",,,", null )
						||sscr_kstr.DivFormer==null || sscr_kstr.DivLatter==null)
					{
						continue;
					}
					if( cutList==null )
					{
						cutList = new TorveNix.TripleStr(0);
					}
					cutList.add_nM( new String[]{ mode, sscr_kstr.DivFormer, sscr_kstr.DivLatter } );
					if( this._log!=null )
					{
						log(lkey + " RangeCutKey2: " + sscr_kstr.DivFormer + " " + sscr_kstr.DivLatter);
					}
					continue;
				}

				// [!]
				if(  mode.Equals( "[!]" ) )
				{
					string tr_host = o[1] as string;
					if( !isTarget(tr_host,hostname) )		// ♠28」Hの「~」記述に対応
					{
						continue;
					}
					KjString tr_kstr = new KjString( o[2] as string );
					if( !tr_kstr.Divide( ",,,", null )
						||tr_kstr.DivFormer==null || tr_kstr.DivLatter==null)
					{
						continue;
					}
					if( cutList==null )
					{
						cutList = new TorveNix.TripleStr(0);
					}
					cutList.add_nM( new String[]{ mode, tr_kstr.DivFormer, tr_kstr.DivLatter } );
					if( this._log!=null )
					{
						log(lkey + " RangeCutKey2: " + tr_kstr.DivFormer + " " + tr_kstr.DivLatter);
					}
					continue;
				}

				// <<!>> only
				if( mode.Equals( "<<!>>" ) )
				{
					string sscr_host = o[1] as string;
					if( !isTarget(sscr_host,hostname) )		// ♠28」Hの「~」記述に対応
					{
						continue;
					}
					KjString sscr_kstr = new KjString( o[2] as string );
					if( !sscr_kstr.Divide( ",,,", null )
						||sscr_kstr.DivFormer==null || sscr_kstr.DivLatter==null)
					{
						continue;
					}
					if( cutList==null )
					{
						cutList = new TorveNix.TripleStr(0);
					}
					cutList.add_nM( new String[]{ mode, sscr_kstr.DivFormer, sscr_kstr.DivLatter } );
					if( this._log!=null )
					{
						log(lkey + " RangeCutKey2: " + sscr_kstr.DivFormer + " " + sscr_kstr.DivLatter);
					}
					continue;
				}

				// !IFR only
				if( mode.Equals( "!IFR" ) )
				{
					string sscr_host = o[1] as string;
					if( !isTarget(sscr_host,hostname) )		// ♠28」Hの「~」記述に対応
					{
						continue;
					}
					if( cutList==null )
					{
						cutList = new TorveNix.TripleStr(0);
					}
					cutList.add_nM( new String[]{ mode, o[2] as string, null } );
					if( this._log!=null )
					{
						log(lkey + " " + mode + ": " + o[2]);
					}
					continue;
				}

				// !SCR only
				if( mode.Equals( "!SCR" ) )
				{
					string sscr_host = o[1] as string;
					if( !isTarget(sscr_host,hostname) )		// ♠28」Hの「~」記述に対応
					{
						continue;
					}
					if( cutList==null )
					{
						cutList = new TorveNix.TripleStr(0);
					}
					cutList.add_nM( new String[]{ mode, o[2] as string, null } );
					if( this._log!=null )
					{
						log(lkey + " " + mode + ": " + o[2]);
					}
					continue;
				}

				// IMG / TAG only
				bool is_scr_tag_type = false;
				if( mode.Equals( "!IMG"  ) )
				{
					is_scr_tag_type = true;
				}
				else if( mode.Equals( "!TAG"  ) )
				{
					is_scr_tag_type = true;
				}
				if( is_scr_tag_type )
				{
					string img_host = o[1] as string;
					if( !isTarget(img_host,hostname) )		// ♠28」Hの「~」記述に対応
					{
						continue;
					}
					if( cutList==null )
					{
						cutList = new TorveNix.TripleStr(0);
					}

					TorveNix.KjString cutKey = new TorveNix.KjString( o[2] as string );
					if( cutKey.Divide( "♐»»", null ) )
					{
						cutList.add_nM( new String[]{ mode, cutKey.DivFormer, cutKey.DivLatter } );
						if( this._log!=null )
						{
							log(lkey + " " + mode + ": " + cutKey.DivFormer + " → " + cutKey.DivLatter);
						}
					}
					else
					{
						cutList.add_nM( new String[]{ mode, cutKey.String, null } );
						if( this._log!=null )
						{
							log(lkey + " " + mode + ": " + cutKey.String);
						}
					}
					continue;
				}

				// !SCRTAG only
				if( mode.Equals( "!SCRTAG" ) )
				{
					string img_host = o[1] as string;
					if( !isTarget(img_host,hostname) )		// ♠28」Hの「~」記述に対応
					{
						continue;
					}
					if( cutList==null )
					{
						cutList = new TorveNix.TripleStr(0);
					}
					cutList.add_nM( new String[]{ mode, o[2] as string, null } );
					if( this._log!=null )
					{
						log(lkey + " " + mode + ": " + o[2]);
					}
					continue;
				}

				// Replace Link Object
				if( mode.Equals( "!A" ) )
				{
					string hoStr = o[1] as string;
					if( !isTarget(hoStr,hostname) )		// ♠28」Hの「~」記述に対応
					{
						continue;
					}
					if( cutList==null )
					{
						cutList = new TorveNix.TripleStr(0);
					}
					TorveNix.KjString replaceKey = new TorveNix.KjString( o[2] as string );
					if( replaceKey.Divide( "♐»»", null ) )
					{
						cutList.add_nM( new String[]{ mode, replaceKey.DivFormer, replaceKey.DivLatter } );
						if( this._log!=null )
						{
							log(lkey + " " + mode + ": " + replaceKey.DivFormer + "→" + replaceKey.DivLatter);
						}
					}
					else
					{
						cutList.add_nM( new String[]{ mode, replaceKey.String, null } );
						if( this._log!=null )
						{
							log(lkey + " " + mode + ": " + replaceKey.String);
						}
					}
					continue;
				}

				// SWAP obj
				if( mode.StartsWith( "Swap", StringComparison.Ordinal ) )
				{
					string swapHost = o[1] as string;
					if( !isTarget(swapHost,hostname) )		// ♠28」Hの「~」記述に対応
					{
						continue;
					}
					if( cutList==null )
					{
						cutList = new TorveNix.TripleStr(0);
					}
					TorveNix.KjString swapKey = new TorveNix.KjString( o[2] as string );
					if( !swapKey.Divide( ",,,", null ) )
					{
						continue;
					}
					string followStr = swapKey.DivFormer;
					if( followStr==null )
					{
						continue;
					}
					swapKey.useLatter();
					if( swapKey.Divide( ",,,", " " ) )
					{
						swapKey.useFormer();
					}
					if( swapKey.NOZLS )
					{
						swapKey.String = " ";
					}
					cutList.add_nM( new String[]{ mode, followStr, swapKey.String } );
					if( DebugNow )
					{
						log(lkey + " " + mode + ": \"" + followStr + "\" → \"" + swapKey.String + "\"" );
					}
					continue;
				}

				// !JS-DOCW
				if( mode.StartsWith( "!JS-", StringComparison.Ordinal ) )
				{
					string host_str = o[1] as string;
					if( !isTarget(host_str,hostname) )		// ♠28」Hの「~」記述に対応
					{
						continue;
					}
					if( cutList==null )
					{
						cutList = new TorveNix.TripleStr(0);
					}
					TorveNix.KjString cutKey = new TorveNix.KjString( o[2] as string );
					if( !cutKey.Divide( ",,,", null ) )
					{
						continue;
					}
					string followStr = cutKey.DivFormer;
					if( followStr==null )
					{
						continue;
					}
					cutKey.useLatter();
					if( cutKey.NOZLS )
					{
						continue;
					}
					cutList.add_nM( new String[]{ mode, followStr, cutKey.String } );
					if( DebugNow )
					{
						log(lkey + " " + mode + ": url=\"" + followStr + "\", \"" + cutKey.String + "\"" );
					}
					continue;
				}
			}
		}

		CmdCache.setCache( hostname, trList, divList, cutList );
		return true;
	}
	private bool isTarget( string host, string hostname )
	{
		try
		{
		if( host == null )
		{
			return false;
		}
		if( host.Length == 1 )
		{
			// ♠26」Hの「*~」記述検知時は allow
			return true;
		}
		if( host[0] == '.' )
		{
			// ♠28」「*~.ドメイン」対応
			if( hostname.EndsWith( host, StringComparison.Ordinal ) )
			{
				return true;
			}
			return false;
		}
		if( host[0] == '!' )
		{
			// ♠28」Hの「!ホスト」記述による exception 対応
			// 複数 Exception の対応は 「*~!ホストA;!ホストB」
			host = host.Substring(1);
			string[] excs = null;
			if(  host.IndexOf(';') >= 0 )
			{
				excs = host.Split( new char[]{ ';' }, 256, StringSplitOptions.RemoveEmptyEntries );
				if(  excs.Length < 1 )
				{
					return false;
				}
			}
			else
			{
				excs = new string[]{ host };
			}
			for( int i=0; i<excs.Length ; i++ )
			{
				if( excs[i][0] == '.' )
				{
					// ♠28」「*~.ドメイン」対応
					if( hostname.EndsWith( excs[i], StringComparison.Ordinal ) )
					{
						return false;
					}
					continue;
				}
				if( hostname.Equals( excs[i], StringComparison.Ordinal ) )
				{
					return false;
				}
			}
			return true;
		}
		if( hostname.Equals(host, StringComparison.Ordinal) )
		{
			return true;
		}
		return false;
		}
		catch
		{
		}
		return false;
	}
	public void clear_AntiAdList( bool use_locker )
	{
		try
		{
		if( use_locker )
		{
			lock( this._antiAdLocker )
			{
				this._AntiAd = null;
				CmdCache.clear();
				lock( this._acsHostList_locker )
				{
					this._acsHostList.Clear();
				}
			}
		}
		else
		{
			this._AntiAd = null;
			CmdCache.clear();
			this._acsHostList.Clear();
		}
		}
		catch
		{
		}
	}

	/////////////////////////////////////////////////////////////
	// にせURL系device
	/////////////////////////////////////////////////////////////

	// public properties
	public static string AISID_Def_rakuten = "10000808";

	public bool affIdSwap_amz( ref string fullUrl )
	{
		string LKEY_affIdSwap_amz = "[affIdSwap_amz]";
		try
		{
		if( string.IsNullOrEmpty( fullUrl ) )
		{
			return false;
		}
		if( AIS_Enable == false )
		{
			return false;
		}
		if( AntiAdAmz.AntiAdAmazon.AIS_ID.isNull )
		{
			AntiAdAmz.AntiAdAmazon.AIS_ID.Value = this._cfg.getValue_wM("AIS.Id.amazon", AntiAdAmz.AntiAdAmazon.AIS_ID_Default);
		}
		string ret = AntiAdAmz.AntiAdAmazon.affIdSwap_amz( ref fullUrl );
		if( DebugNow )
		{
			log( LKEY_affIdSwap_amz + " AntiAdAmazon.affIdSwap_amz() returned " + ret );
		}
		return ret.StartsWith( KjString.OK_PREFIX, StringComparison.Ordinal );
		}
		catch( Exception ex )
		{
			eLog( LKEY_affIdSwap_amz, ex );
		}
		return false;
	}
	public bool affIdSwap_rak( ref string fullUrl )
	{
		if( KjString.isNOZLS( fullUrl ) )
		{
			return false;
		}
		if( AIS_Enable == false )
		{
			return false;
		}
		if( fullUrl.IndexOf(".afl.rakuten.co.jp/") < 0 )
		{
			return false;
		}
		KjString pKJS = new KjString( fullUrl );
		while( pKJS.LastDivide("?pc=", null) )
		{
			pKJS.useLatter();
			if( pKJS.Divide("&m=", null) )
			{
				pKJS.useFormer();
			}
			pKJS.UrlDecode( "shift_jis", '%', 16, true );
			fullUrl = pKJS.String;
			return true;
		}
		while( pKJS.LastDivide("?url=", null) )
		{
			pKJS.useLatter();
			pKJS.UrlDecode( "shift_jis", '%', 16, true );
			fullUrl = pKJS.String;
			return true;
		}
		fullUrl = "http://www.rakuten.co.jp/";
		return true;
	}
	public bool affIdSwap_bid( ref string fullUrl )
	{
		if( KjString.isNOZLS( fullUrl ) )
		{
			return false;
		}
		if( AIS_Enable == false )
		{
			return false;
		}
		if( fullUrl.IndexOf(".bidders.co.jp") < 0 )
		{
			return false;
		}
		if( fullUrl.IndexOf("%2Faff1%3F", 0, StringComparison.OrdinalIgnoreCase) > 0 )
		{
			return affIdSwap_bidd_aff1( ref fullUrl );
		}
		KjString pKJS = new KjString( fullUrl );
		if( !pKJS.Divide("/aff/", null) )
		{
			return false;
		}
		pKJS.useFormer();
		if( !pKJS.Divide("/pitem/", null) )
		{
			return false;
		}
		pKJS.useLatter();
		if( pKJS.NOZLS )
		{
			return false;
		}
		fullUrl = "http://www.bidders.co.jp/item/" + pKJS.String;
		return true;
	}
	public bool affIdSwap_bidd_aff1( ref string fullUrl )
	{
		KjString pKJS = new KjString( fullUrl );
		if( !pKJS.Divide_igC( ".bidders.co.jp", null ) )
		{
			return false;
		}
		pKJS.useLatter();
		pKJS.useFormer( '&' );
		pKJS.UrlDecode("UTF-8",'%',16,true);
		if( !pKJS.Divide_igC( "&dir=", null ) )
		{
			return false;
		}
		pKJS.useLatter();
		pKJS.useFormer( '&' );
		if( pKJS.NOZLS )
		{
			return false;
		}
		fullUrl = "http://www.bidders.co.jp" + pKJS.String;
		return true;
	}

	public bool AIS_Enable = false;
	public string AISID_rakuten
	{
		get
		{
			return this._AisId_rakuten.Value;
		}
		set
		{
			this._AisId_rakuten.Value = value;
		}
	}


	/////////////////////////////////////////////////////////////
	// 設定ファイル
	/////////////////////////////////////////////////////////////
	private bool load_localAntiAdList(
		 string url
		,out StringUtil loadedFilters
	)
	{
		string lkey = "[load_localAntiAdList]";
		string k;
		int http_WaitRetryMsec = 5000;
		loadedFilters = null;

		string urlKey = convUrl(url);	// URLを精査して、init url 部分を抽出
		if( urlKey == null )
		{
			return false;
		}
		if( DebugNow )
		{
			lkey = lkey + "[" + urlKey + "]";
			log(lkey + KjString.str_Enter);
			http_WaitRetryMsec = 200;
		}

		uint utcMin = KjTime.UTC();
		utcMin /= 60u;
		int acsKey = (int)utcMin;

		if( DebugNow )
		{
			log(lkey + " _antiAdLocker Locking...");
		}
		lock( this._antiAdLocker )
		{
			if( DebugNow )
			{
				log(lkey + " _acsHostList_locker Locking...");
			}
			lock( this._acsHostList_locker )
			{
				try
				{
					if( this._acsHostList.Count > http_WaitRetryMsec )
					{
						// 大量の host 指示で hash が無駄に膨らんだ時はクリア
						clear_AntiAdList( false );
					}
					if( this._acsHostList.Contains( urlKey ) )
					{
						int reState = 0;
						try
						{
							reState = (int)this._acsHostList[urlKey];
						}
						catch
						{
						}
						// 繰返し処理防止 abort////////////////////////
						if( reState > acsKey )
						{
							if( DebugNow )
							{
								log(lkey + " _acsHostList UnLock by return.");
							}
							if( DebugNow )
							{
								log(lkey + " End (既にフィルタ登録済で、まだ満期になってない)");
							}
							return false;
						}
						this.removeFilters_AntiAd( urlKey,  true );
					}
				}
				catch( Exception ex ) { eLog(lkey, ex); }
			}
			if( DebugNow )
			{
				log(lkey + " _acsHostList_locker UnLocked");
			}
		}
		if( DebugNow )
		{
			log(lkey + " _antiAdLocker UnLocked");
		}

		string serverConfigFile = this._ctrlDir + @"\antiAdList\" + urlKey + ".txt";
		while( !isInsideFilterDir( serverConfigFile ) || !KjFile.Exists( serverConfigFile, false ) )
		{
			// check upper site
			string upperSite = getUppersiteFilterkey( urlKey );
			if( upperSite!=null )
			{
				log(lkey + " 上位Key=" + upperSite);
				serverConfigFile = this._ctrlDir + @"\antiAdList\" + upperSite + ".txt";
				if( isInsideFilterDir( serverConfigFile ) && KjFile.Exists( serverConfigFile, false ) )
				{
					break;
				}
			}
			// リスト上のサーバー名が抹消済みでない時は、
			// ファイル後出し対応する為に未応答を記録
			update_acsHostList( ((int)utcMin)+20, urlKey, false );
			if( DebugNow )
			{
				log(lkey + " End (HostLocalなフィルタが存在しない. urlKey=" + urlKey + ")");
			}
			return false;
		}

		if( DebugNow )
		{
			log(lkey + " Loading " + serverConfigFile);
		}
		TorveNix.KjLog hostConfigKLog = new TorveNix.KjLog( serverConfigFile, false );
		TorveNix.StringUtil hostConfig = hostConfigKLog.readFile_flags(KjLog.rMode.TRIM_TRAIL, 0);
		if( hostConfig == null || hostConfig.Length < 1 )
		{
			// コンフィグ無し
			update_acsHostList( ((int)utcMin)+20, urlKey, false );
			if( DebugNow )
			{
				log(lkey + " End (空ファイル)");
			}
			return false;
		}
		loadedFilters = new StringUtil();
		loadedFilters.add( 0, serverConfigFile );

		// 置換ホスト？
		try
		{
		k = hostConfig[0];
		if( k[0] == '→' )
		{
			k = k.Substring(1);
			serverConfigFile = this._ctrlDir + "\\antiAdList\\" + k + ".txt";
			log(lkey + " Loading " + serverConfigFile);
			hostConfigKLog = new TorveNix.KjLog( serverConfigFile, false );
			hostConfig = hostConfigKLog.readFile_flags(KjLog.rMode.TRIM_TRAIL, 0);
			if( hostConfig == null || hostConfig.Length < 1 )
			{
				// コンフィグ無し
				update_acsHostList( ((int)utcMin)+20, urlKey, false );
				if( DebugNow )
				{
					log(lkey + " End (空ファイル)");
				}
				return false;
			}
			loadedFilters.add( 1, serverConfigFile );
		}
		}
		catch
		{
			return false;
		}

		// INCLUDE ディレクティブの解決
		try
		{
		while( (k=hostConfig.get_startsWith("INC ",false)) != null )
		{
			TorveNix.StringUtil bsu = new TorveNix.StringUtil();
			// ディレクティブ行の手前まで先頭から取出して
			while( (k = hostConfig.getTop(true)) != null )
			{
				if( k.StartsWith("INC ") )
				{
					break;
				}
				bsu.add( k );
			}
			if( k == null )
			{
				break;
			}
			// ディレクティブ行の処理
			k = k.Substring(3);
			k = k.Trim( ' ' , '\t' , '\u3000' , '\u00A0' );
			if( DebugNow )
			{
				log(lkey + " Loading INC \"" + k + "\"");
			}
			TorveNix.KjLog aklog = new TorveNix.KjLog( k, false );
			TorveNix.StringUtil incsu = aklog.readFile_flags(KjLog.rMode.TRIM_TRAIL, 0);
			if( incsu != null )
			{
				bsu.moveFrom( incsu );
				loadedFilters.add( 2, k );
			}
			bsu.moveFrom( hostConfig );
			hostConfig = bsu;
		}
		}
		catch
		{
			return false;
		}

		// パース&反映
		if( DebugNow )
		{
			log(lkey + " _antiAdLocker Locking...");
		}
		lock( this._antiAdLocker )
		{
			this.load_antiAd();
			update_acsHostList( ((int)utcMin)+20, urlKey, true );
			load_antiAd_inside( hostConfig, urlKey );
		}
		if( DebugNow )
		{
			log(lkey + " _antiAdLocker UnLocked");
		}
		if( DebugNow )
		{
			log(lkey + " End (Load OK)");
		}
		return true;
	}
	private bool isInsideFilterDir( string path )
	{
		try
		{
			string baseDir = Path.GetFullPath( this._ctrlDir + @"\antiAdList\" );
			string full = Path.GetFullPath( path );
			return full.StartsWith( baseDir, StringComparison.OrdinalIgnoreCase );
		}
		catch
		{
		}
		return false;
	}
	private string getUppersiteFilterkey( string urlKey )
	{
		try
		{
		int i;
		int dotCount = 0;
		int dotTag = -1;
		for( i=0 ; i<urlKey.Length ; i++ )
		{
			if( urlKey[i] == '.' )
			{
				dotCount++;
				if( dotCount == 1 )
				{
					dotTag = i + 1;
				}
			}
		}
		if( dotCount < 2 )
		{
			return null;
		}
		return urlKey.Substring(dotTag);
		}
		catch
		{
		}
		return null;
	}
	private void update_acsHostList( int nextExpiryUtcMin
					 , string urlKey
					 , bool alreadyLocked_antiAdLocker
	)
	{
		string lkey = "[update_acsHostList]";
		try
		{
		if( alreadyLocked_antiAdLocker )
		{
			update_acsHostList_inside( nextExpiryUtcMin , urlKey );
		}
		else
		{
			if( DebugNow )
			{
				log( lkey + " Locking _antiAdLocker ..." );
			}
			lock( this._antiAdLocker )
			{
				update_acsHostList_inside( nextExpiryUtcMin , urlKey );
			}
			if( DebugNow )
			{
				log( lkey + " _antiAdLocker UnLocked" );
			}
		}
		}
		catch
		{
		}
	}
	private void update_acsHostList_inside( int nextExpiryUtcMin
					 , string urlKey
	)
	{
		string lkey = "[update_acsHostList_inside]";
		try
		{
		if( DebugNow )
		{
			log(lkey + " Locking _acsHostList_locker");
		}
		lock( this._acsHostList_locker )
		{
			// add で置換できるので本当は不要だけど
			try
			{
				this._acsHostList.Remove( urlKey );
			}
			catch
			{
			}
			try
			{
				this._acsHostList[ urlKey ] = nextExpiryUtcMin;
			}
			catch
			{
			}
		}
		if( DebugNow )
		{
			log(lkey + " _acsHostList_locker UnLocked");
		}
		}
		catch
		{
		}
	}
	private void removeFilters_AntiAd( string urlKey
						,  bool use_antiAdLocker
	)
	{
		string lkey = null;
		try
		{
		if( this._log!=null )
		{
			lkey = "[removeFilters_AntiAd][" + urlKey + "]";
			log(lkey + KjString.str_Enter + ", lock=" + use_antiAdLocker);
		}
		if( !use_antiAdLocker )
		{
			if( this._AntiAd!=null )
			{
				this._AntiAd.deleteALL_ifEqualsB( urlKey , 3 );
			}
		}
		else
		{
			lock( this._antiAdLocker )
			{
				if( this._AntiAd!=null )
				{
					this._AntiAd.deleteALL_ifEqualsB( urlKey , 3 );
				}
			}
		}
		if( this._log!=null )
		{
			log(lkey + KjString.str_End);
		}
		}
		catch( Exception ex )
		{
			eLog( lkey, ex );
		}
	}
	static public string convUrl(string url)
	{
		int i = 0;
		TorveNix.KjString p = new TorveNix.KjString( url );
		if( p.StartsWith_igC( "keyw:" ) )
		{
			// キーワード型
			return url;
		}

		// URL型
		// 先頭、末尾の空白文字を除去
		p.Trim( null, new char[]{ ' ', '\t', '\u3000', '\u00A0' } );
		if( p.NOZLS )
		{
			return null;
		}

		// convert to lowerCase
		if( p.StartsWith_igC( "mailto:" ) )
		{
			return p.String.ToLower();
		}

		// skip protocol prefix
		i = 0;
		if( p.StartsWith_igC( "http://" ) )
		{
			i = 7;
		}
		else if( p.StartsWith_igC( "https://" ) )
		{
			i = 8;
		}

		// get host-name
		string hostName;
		hostName = p.substringUntil( i, "/", null, true );
		if( hostName == null )
		{
			return null;
		}
		p.String = hostName;

		// port番号が付加されていた時の置換対応
		if( p.Divide( ":", null ) )
		{
			p.useFormer();
		}

		// check period
		p.Trim( null, '.' );

		// match IP address
		var rg = new System.Text.RegularExpressions.Regex( @"\d+\.\d+\.\d+\.\d+" );
		System.Text.RegularExpressions.Match mc = rg.Match( p.String );
		if( mc.Success )
		{
			return mc.Value;
		}

		// 第２ドメインチェック
		string[] tld = KjTcpIp.Tld.has2ndLevelDomain( p );
		if( tld!= null )
		{
			tld[1] = tld[1].Replace( '.', '_' );
			p.String = tld[0] + "." + tld[1];
		}

		// countChars('.') < 1 なら サーバ名の記載では無いので NG 返す
		if( (i=p.countChars('.') )< 1 )
		{
			return null;
		}
		if( i == 1 )
		{
			// 「●.jp」等の、ドメイン名のみの場合は、そのまま戻して終了
			return p.String;
		}

		// 上位1ドメイン名を削除する事で、サイトフィルタ登録を上位ドメインに包括
		if( p.Divide( ".", null ) )
		{
			// 次へ
			p.useLatter();
		}
		if( p.countChars('.') == 1 )
		{
			// 「●.jp」等の、ドメインの上の
			// サブドメインが何も無い場合は、そのまま戻して終了
			return p.String;
		}

		// 先頭の「www」だけは削除する
		// www
		if( p.StartsWith("www") )
		{
			if( p.StartsWith(".",3) )
			{
				// www.
				p.substring(4,true);
			}
			else if( p.StartsWith(".",4) )
			{
				// wwwA.
				p.substring(5,true);
			}
		}

		// 不都合な値の場合は失効する
		if( p.NOZLS )
		{
			return null;
		}
		// 処理完了
		return p.String;
	}
	public static TorveNix.StringUtil getAbbreviatedServerNames( ref TorveNix.StringUtil src )
	{
		TorveNix.StringUtil o = new TorveNix.StringUtil();
		if( src == null || src.Length < 1 )
		{
			return null;
		}

		string urlKey;
		while( (urlKey = src.getTop(true)) != null )
		{
			urlKey = convUrl( urlKey );
			while( urlKey != null )
			{
				if( !o.Contains_igC( urlKey ) )
				{
					o.add( urlKey );
				}
				// 上位ドメインが取り尽くされたかチェック
				TorveNix.KjString pKJS = new TorveNix.KjString( urlKey );
				if( pKJS.countChars( '.' ) < 2 )
				{
					break;
				}
				pKJS.useLatter('.');
				urlKey = pKJS.String;
			}
		}

		// もし何も取得できなかったら返却
		if( o.Length < 1 )
		{
			return null;
		}
		return o;
	}
	public static TorveNix.StringUtil getAbbreviatedServerNames( string src )
	{
		if( KjString.isNOZLS(src) )
		{
			return null;
		}
		TorveNix.StringUtil su = new TorveNix.StringUtil();
		su.add( src );
		return getAbbreviatedServerNames( ref su );
	}
}
}
