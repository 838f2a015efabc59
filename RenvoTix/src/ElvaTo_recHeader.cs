/*
 * Parses each "Received:" header of a mail held by a MailAnalyze, pulling out the word after
 * "from", the sender host name and IP, the "by" server and the date text after the semicolon, then
 * resolves the collected dotted names through DNS. analyze fills three tables (_info0, _info1,
 * _timeInfo) with one row per header at the same index, and report walks those rows to build a
 * text report with DNS names, ccTLD names, cached blacklist state, NetName and hop delays. analyze
 * must run before report, because report only reads what analyze stored. Logging is optional and
 * is skipped while no DbgLog has been set through Log.
 */
using System;
using System.Text;

using KjTcpIp;
using TorveNix;

using RalleNex;

namespace RenvoTix
{
	public class ElvaTo_recHeader
	{
		/// <summary>
		/// Only used in report, where its _DSBL blacklist cache is queried for each sender IP.
		/// </summary>
		private Form1 _form1 ;
		private DbgLog _log = null ;
		private MailAnalyze _MAIL ;
		private string _tZone ;

		public ElvaTo_recHeader(Form1 f1, MailAnalyze ma, string tZone){
			_form1 = f1 ;
			_MAIL = ma ;
			_tZone = tZone ;
		} // constructor(

		public DbgLog Log {
			set{ _log = value ; }
		}
		private void log(string str){
			if( _log == null ) return ;
			_log.wLog("[recHeader]" + str);
		}
		private void eLog(string str){
			if( _log == null ) return ;
			_log.wLog("[!][recHeader]" + str);
		}

		// resolving関連
		private TripleStr   _info0 = new TripleStr(0) ;
		/// <summary>
		/// Per header: the "by" value, the date text after ";", and the original header string;
		/// _info0 holds the word after "from", the sender IP and the sender name at the same index.
		/// </summary>
		private TripleStr   _info1 = new TripleStr(0) ;
		/// <summary>
		/// Holds the two time values that convTime_fromStr_toYMDHMS produced; report formats slot 0
		/// as the time in _tZone and slot 1 as GMT.
		/// </summary>
		private TripleLong  _timeInfo = new TripleLong(0,0) ;

		/// <summary>
		/// Stays null until analyze has queued at least one name for DNS, so every read in report
		/// checks it first.
		/// </summary>
		private SSSutil    _dnsResoRslt ;


		public string analyze(){
			string caption = "[analyze]" ;
			int[]  pageIndex = null ;

			// Failures return text starting with "NG:" and success returns "OK:", so callers must
			// check the prefix rather than expect an exception.
			if( _MAIL == null )return "NG: No _MAIL instance" ;
			StringUtil headRec = _MAIL.get_headerStrs("Received") ;
			if( headRec == null ) return "NG: \"Received:\" header is NOT found in _MAIL" ;
			headRec.deleteALL_if( ";" , StringUtil.cmpMode.EqualCI) ;

			// Collects each distinct dotted host or address seen in the headers; only these are
			// passed to DNS at the end.
			StringUtil   ipV4Reso = new StringUtil((StringUtil)null,0) ;

			// アドレス解決リスト作成
			while( true ){
				KjString s = new KjString( headRec.getTop(true) ) ;
				// The loop ends once getTop yields nothing more, so every remaining header is
				// processed in one call.
				if( s.NOZLS ) break ;

				string origin = s.String ;
				log(caption + " kjs=\"" + s.String + "\"" ) ;

				string par_words = null ;
				string par_fromIp = null ;
				string par_fromName = null ;
				string par_by_ip = null ;
				string par_contents = null ;
				long par_epocTimeSec = 0 ;
				long par_epocTimeMSec = 0 ;

				// Padding both sides of the parentheses makes each bracketed comment its own word.
				// embracingReplacer records what it takes out in skipS, and each later
				// embracingReplacer_reverse(skipS) puts that text back into one part.
				s.insString_both('(' , " " , null ) ;
				s.insString_both(')' , null , " " ) ;
				SSSutil skipS = null ;
				s.embracingReplacer('(',')',false, ref skipS , "|HEAD|" ) ;
				log(caption + " replaced =\"" + s.String + "\"" ) ;

				// 各項目の抽出
				if( s.Divide(";", "" ) ){
					KjString kjsA = new KjString(s.DivFormer) ;
					log(caption + " kjsA=\"" + kjsA.String + "\"" ) ;

					// fromの前
					StringUtil spaceUtilA = kjsA.splitBy_chars( true , false , new char[]{' ','\t','\r','\n'} ) ;
					if( spaceUtilA != null ){
						pageIndex = spaceUtilA.getPageIndex_igC("from") ;
						// With no "from" word, the restored text is stored with an "NG:" prefix,
						// which report prints as an unknown sender.
						if( pageIndex == null ){
							kjsA.embracingReplacer_reverse( skipS ) ;
							par_fromIp = "NG:" + kjsA.String ;
						}

						// Used as a breakable block: the last statement is break, so the body runs
						// at most once.
						while( pageIndex != null ){
							// fromの次(これはuserID@host.domain)
							par_words = spaceUtilA.fetchNextLine( ref pageIndex) ;
							if( pageIndex == null ) break ;
							// host_nameの一部と見做す
							if( KjString.notNOZLS(par_words) && ! ipV4Reso.Contains(par_words) )
								ipV4Reso.put( par_words ) ;
							log(caption + " sv_from=\"" + par_words + "\"" );

							// fromの次の次(これはhost名かIPあるいは"user" "host.domain [ipaddr]")
							KjString kjs2 = new KjString ( spaceUtilA.fetchNextLine( ref pageIndex)) ;
							log(caption + " fromの次の次の単語 kjs2=\"" + kjs2.String +"\"" );
							kjs2.embracingReplacer_reverse( skipS ) ;
							log(caption + " After kjs2=\"" + kjs2.String + "\"" );
							// 最小の"(....)"を削除
							kjs2.Trim_byPairOnce('(',')', "" ) ;
							kjs2.Trim("", new char[]{' ','\t'} ) ;

							// "host [ip]" form: element 0 becomes the name and element 1 the
							// address.
							string[] s_par_fromIpName = kjs2.chunk("[", "]", "*") ;
							// Neの場合は"user" "host"($テンポラリIP等)
							while( s_par_fromIpName == null ){
								if( ! kjs2.isIncluding(' ') ){
									// ホスト名無し表記は"userID@[ipaddr]"
									int vv ;
									// A single word for which the conversion sets vv to 1 is taken
									// as a bare address with an empty name.
									TripleUint.dotStringToUint(kjs2.String , out vv ) ;
									if( vv == 1 ){
										s_par_fromIpName = new string[2] ;
										s_par_fromIpName[0] = "" ;
										s_par_fromIpName[1] = kjs2.String ;
										break ;
									} // if(
								} // if(

								// [ ]内が無い場合は、最後がドットで区切られているはず
								if( kjs2.LastDivide(" ", null ) ){
									kjs2.useLatter() ;
								}

								// 最初は"userID@"("userID"はfromと一致)
								KjString kjs3 = new KjString( spaceUtilA.fetchNextLine( ref pageIndex) ) ;
								kjs3.embracingReplacer_reverse( skipS) ;
								log(caption + " After kjs3=\"" + kjs3.String + "\"" );

								// The following "(...)" word supplies the address; otherwise the
								// array stays null, the block exits at the check below, and the
								// address stays null.
								if( kjs3.isEmbracedBy('(',')') ){
									// 最初の"(xxxxx"
									kjs3.Trim_byPairOnce('(' , ')' , "") ;
									kjs3.Trim("", new char[]{' ', '\t' } ) ;

									s_par_fromIpName = new string[2] ;
									s_par_fromIpName[0] = kjs2.String ;
									s_par_fromIpName[1] = kjs3.String ;
								} // if( isEmbracedBy( "(" ,", ")"))

								break ;
							} // while(

							if( s_par_fromIpName == null ) break ;
							par_fromName = s_par_fromIpName[0] ;
							par_fromIp   = s_par_fromIpName[1] ;

							if( par_fromIp != null ){
								par_fromIp = par_fromIp.Trim() ;

								// リストに登録
								if( par_fromIp.IndexOf('.') > 0 && ! ipV4Reso.Contains( par_fromIp ) )
									ipV4Reso.put( par_fromIp ) ;
							}
							if( par_fromName != null )par_fromName = par_fromName.Trim() ;
							log(caption + " sv_fromIpName=\"" + par_fromName + "\" sv_fromIp=\"" + par_fromIp + "\"" );
							// タイプによる抽出 終り
							break ;
						} // while(

						// byの後
						pageIndex = spaceUtilA.getPageIndex_igC("by") ;
						while( pageIndex != null ){
							// byにユーザなし
							par_by_ip = spaceUtilA.fetchNextLine(ref pageIndex) ;
							// Only a nonempty value containing a dot is queued, and duplicates are
							// not queued again.
							if( KjString.isNOZLS(par_by_ip) || par_by_ip.IndexOf('.') <0 ) break ;
							if( ipV4Reso.Contains( par_by_ip ) ) break ;
							// ドットを含んでいる
							ipV4Reso.put(par_by_ip) ;
							break ;
						}
					} else {
						log( caption + " FreeFormat, kjsA=" + kjsA.String  );
						kjsA.embracingReplacer_reverse( skipS ) ;
						par_fromIp = "NG:" + kjsA.String ;
					}

					// 時刻抽出
					KjString kjsB = new KjString(s.DivLatter) ;
					log(caption + " kjsB=\"" + kjsB.String + "\"" );
					// Tabs and line breaks become spaces so the date text is on one line before
					// the comment text is restored and the date is parsed.
					kjsB.swap_chars("\t\r\n" , " " , true );
					// textにコメント( );があると困るので除去
					kjsB.embracingReplacer_reverse(skipS) ;
					kjsB.Trim("" , new char[] { ' ' , '\t' }) ;

					// 最後の識別字としてシンタックス部品格納
					par_contents = kjsB.String ;
					// 日時抽出
					KjTime.convTime_fromStr_toYMDHMS(kjsB.String , _tZone , out par_epocTimeSec , out par_epocTimeMSec ) ;
				} // if(区切り文字ありのパターン)

				// All three tables get a row at the same index for every header, so report can
				// pair them by index.
				int idx = _info0.add_nM( new string[]{ par_words , par_fromIp , par_fromName } ) ;
				_info1.addNS_nM( idx , new string[]{ par_by_ip , par_contents, origin } ) ;
				_timeInfo.putLongNs_nM( idx , par_epocTimeSec, par_epocTimeMSec, 0 ) ;

			} // while(

			// DNSから名前解決
			if( ipV4Reso.Length > 0 ){
				KjDnsResolve kdrs = new KjDnsResolve( ipV4Reso , true );
				kdrs.resolve(15000 , out _dnsResoRslt ) ;
			}
			return "OK:" ;
		} // string analyze()

		public string report(){
			int xx ;
			string caption ;
			// The header count shown is _info1.Length, which matches the number of rows analyze
			// added.
			System.Text.StringBuilder sb = new StringBuilder(2048) ;

			sb.Append( "Receivedヘッダ件数＝" + _info1.Length + "\r\n" ) ;

			for( xx=0 ; xx < _info1.Length ; xx ++ ){
				object [] v0 = _info0.getObj_nM(xx) ;
				object [] v1 = _info1.getObj_nM(xx) ;
				if( v0 == null || v1 == null )break ;

				sb.Append( "\r\n[" ) ; sb.Append( xx+1) ; sb.Append( "] " ) ;
				sb.Append( v1[2] as string ) ;
				sb.Append( "\r\n" ) ;

				KjString s_by = new KjString( v1[0] as string ) ;

				string [] rslt = null ;
				// rslt is filled only if DNS resolved the "by" value. Element 1 is printed as IP
				// and element 2 as Name.
				if( _dnsResoRslt != null ) _dnsResoRslt.get_byV0_nM( s_by.String , ref rslt ) ;

				sb.Append("受信サーバ: ") ;
				sb.Append( s_by.String ) ;
				sb.Append( "  " );

				// Breakable block: nothing follows the server for localhost or when DNS gave no
				// row.
				while( s_by.not_NOZLS ){
					if( TcpUdpStat.isLocalhost(s_by.String) ) break ;

					if( rslt == null ) break ;
					sb.Append("(Name=\"" ) ;
					sb.Append( rslt[2]) ;
					sb.Append( "\" IP=" );
					if( KjString.isNOZLS(rslt[1]) ){
						sb.Append( "?" ) ;
					} else {
						sb.Append( rslt[1]) ;
					}
					if( KjString.notNOZLS(rslt[1]) ){
						sb.Append( " ccTLD=" );
						sb.Append(WhoIs.ccTLD.get_ccTLDname(rslt[1]) );
					}
					sb.Append( ")");
					break ;
				}
				sb.Append( "\r\n" ) ;

				long[] timeInfo = _timeInfo[xx] ;
				if( timeInfo != null ){
					string lt = "" ;
					string gt = "" ;
					lt = KjTime.convTicksToString(timeInfo[0],"");
					gt = KjTime.convTicksToString(timeInfo[1],"");

					sb.Append( "サーバ受信時刻: ") ;
					// Shows the raw date text before the converted times.
					sb.Append( v1[1] as string ) ;
					sb.Append( "\r\n  ==> ");
					sb.Append( lt ) ;
					sb.Append( "(") ;
					sb.Append( _tZone ) ;
					sb.Append( "), " ) ;
					sb.Append( "GMT=") ;
					sb.Append( gt ) ;
				}
				sb.Append( "\r\n" ) ;

				string s_fromIp = v0[1] as string ;
				// Breakable block, so the NetName part can be skipped by break when the cache has
				// no range info.
				while( s_fromIp != null ){
					if( s_fromIp.StartsWith("NG:") ){
						sb.Append( "送信元: ? " ) ;
						break ;
					} else {
						sb.Append( "送信元: " ) ;
						sb.Append( s_fromIp ) ;
						sb.Append( " (" ) ;
						if( KjDnsResolve.isGlobalAddress(s_fromIp)){
							sb.Append( WhoIs.ccTLD.get_ccTLDname(s_fromIp) ) ;
						} else {
							sb.Append( "Local address" ) ;
						}

						string s_fromName = v0[2] as string ;
						if( s_fromName == null ) s_fromName = "" ;

						string dnsName = ( _dnsResoRslt != null ) ? _dnsResoRslt.getV2_nM(s_fromIp) : null ;
						if( dnsName == null ) dnsName = "" ;
						// An equal header and DNS name is printed once; if they differ, including
						// an empty DNS name, both are shown.
						if( s_fromName.Equals( dnsName) ){
							sb.Append(")  Name(header,DNS)=\"") ;
							sb.Append( s_fromName ) ;
							sb.Append("\"  ") ;
						} else {
							// ヘッダがDNSの正解と異なる
							sb.Append(")  Name(header)=\"") ;
							sb.Append( s_fromName ) ;
							sb.Append("\" Name(by DNS)=\"") ;
							sb.Append( dnsName ) ;
							sb.Append("\"  ") ;
						}
					} // if("NG:"...

					// 結果表示
						int ii = -1 ;
						SSSutil sssVal ;
						// The first value of the cached row selects the tag: "1" adds BLACKLISTED,
						// "3" adds Allowed, and any other value adds nothing.
						_form1._DSBL.isBlack_chkCache( s_fromIp , out sssVal ) ;
						string [] p = sssVal.getTop_nM(true ,ref ii) ;
						if( p != null ){
							if( p[0].Equals("1") ) sb.Append("BLACKLISTED  ") ;
							if( p[0].Equals("3") ) sb.Append("Allowed  ") ;
						}
						sb.Append( "\r\n" ) ;

						// NetNameの取得表示
						WhoisResultEventArgs wrea_si = SpamChecker_gTLD.getIpRangeInfoFromCache( s_fromIp,out caption, null) ;
						if( wrea_si == null )break ;
						string[] b = wrea_si.getNetName() ;
						if( b == null || KjString.isNOZLS(b[0]) ) break ;
						sb.Append( "  NetName: ") ;
						sb.Append( b[0] ) ;
						sb.Append( " (" ) ;
						sb.Append( b[1] ) ;
						sb.Append( ")\r\n" ) ;

						break ;
				}

				// Element 0 is the word that followed "from", which the sender chose itself.
				string s_fromIp_edotor = v0[0] as string ;
				while( KjString.notNOZLS(s_fromIp_edotor) ){
					sb.Append( "送信元(自称): " );
					sb.Append( s_fromIp_edotor ) ;
					while( _dnsResoRslt != null ){
						if( TcpUdpStat.isLocalhost(s_fromIp_edotor) )break;

						// The resolved value may hold several comma-separated entries. Each one is
						// printed with its ccTLD name, unless the value is empty or equals the
						// word itself.
						KjString s_r = new KjString( _dnsResoRslt.getV1_nMssC( s_fromIp_edotor ) ) ;
						if( s_r.NOZLS || s_r.Equals(s_fromIp_edotor) )break ;

						StringUtil su = s_r.splitBy_chars( true , true , new char[]{','} ) ;
						while( true ){
							s_fromIp_edotor = su.getTop(true) ;
							if( KjString.isNOZLS(s_fromIp_edotor))break;
							sb.Append( " (" );
							sb.Append( s_fromIp_edotor);
							sb.Append( "," ) ;
							sb.Append( WhoIs.ccTLD.get_ccTLDname(s_fromIp_edotor) ) ;
							sb.Append( ")" );
						}
						break ;
					}
					break ;
				}
				sb.Append( "\r\n" ) ;

				while( timeInfo != null ){
					// Received headers are added on top by each hop, so row xx+1 is the earlier
					// hop. The delay is the current row's slot 1 minus the next row's slot 1, and
					// it is only shown when both are at least 1.
					long[] timeInfo2 = _timeInfo[xx+1] ;
					if( timeInfo2 == null || timeInfo[1] <1 || timeInfo2[1] <1 ) break ;

					long delta = timeInfo[1] - timeInfo2[1] ;
					long secs = KjTime.convTicksToSec(delta) ;

					sb.Append( "Delay(遅延): " ) ;
					sb.Append( secs );
					sb.Append( "[sec] " );
					// Over an hour also prints hours, e.g. 5400 seconds gives "5400[sec]
					// (1.500hours)".
					if( secs > (60*60) ){
						double dhour = secs / (60*60.0) ;
						sb.Append( "(" );
						sb.Append( dhour.ToString("#.000") );
						sb.Append( "hours)" ) ;
					}
					sb.Append( "\r\n" ) ;

					break ;
				}
			} // for( xx=0

			return sb.ToString() ;
		}
	}
}
