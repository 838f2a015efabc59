/*
 * Serves the mail client's main form with helpers for mail lists, server configuration, sent-mail
 * history, mail deletion and moves, and small stored values. Each instance is bound to one Form1
 * and copies its log, configuration, registry wrapper and directories at construction, then calls
 * back into the form for IMAP4 connections, dialogs and deletion bookkeeping. Received mails flow
 * from .dat files through get_mailNodeInfo into DataRows, which create_mailListXmlFile writes into
 * dir_mailList.xml. The sent-mail grid comes from ctrl\mailCreateList.txt through getSentFiles,
 * which holds the form's MCL_ACCESS guard while it may rewrite that file. Delete and move requests
 * first gather the selected rows through getSourceInfo, then split into IMAP4 sources (text
 * starting with ",::;") and local file paths.
 */
using System;
using System.Windows.Forms;     // MessageBox
using System.Text;              // StringBuilder
using System.Data;              // DataSet
using System.Net;               // IWebProxy

using TorveNix;
using KjTcpIp;
using RenleLor;
using PellaLin;

namespace RenvoTix
{
	/// <summary>
	/// 汎用ユーティリティ集
	/// 
	/// </summary>
	public class ViewUtil
	{
		/// <summary>
		/// Owning form, and the source of the log, configuration, directories, IMAP4 connection and
		/// deletion registration used throughout.
		/// </summary>
		private Form1  _form1;
		private StringUtil _cfg;

		private registryFile _Reg;
		private DbgLog       _log;

		/// <summary>
		/// Work and base directories are copied once in the constructor, so later changes to the
		/// form's properties are not seen here.
		/// </summary>
		private string _workDir;
		private string _baseDir;
		/// <summary>
		/// Cached offset string for LocalTime; null means it has not been read yet, and the setter
		/// overwrites it.
		/// </summary>
		private string  _localTime = null;

		// valkyrja データディレクトリのアクセス排他用
		private object _valkyrja = new object();

		/// <summary>
		/// Reads everything it needs from form1 in one step, so the form's Log, configuration and
		/// registry must already be set up when this runs; a null Log only silences logging.
		/// </summary>
		public ViewUtil( Form1 form1 )
		{
			_form1 = form1;
			_log   = form1.Log;
			_cfg   = _form1.get_cfg();

			_Reg   = _form1.get_Reg();
			_baseDir = _form1.BaseDir;
			_workDir = _form1.WorkDir;
		}

		/// <summary>
		/// Writes a tagged line, and does nothing when the form had no log.
		/// </summary>
		private void log( string str )
		{
			if( _log == null )
				return;
			_log.wLog( "[Util]" + str );
		}

		// エラーログ
		private void eLog( string str, Exception ex )
		{
			// Same guard as log(); the exception text goes on a second line only when ex is given.
			if( _log == null )
				return;
			_log.wLog( "[!][Util]" + str );
			if( ex != null )
				_log.wLog( " Exception Inf:" + ex.ToString() );
		}
		//
		// 一つのサーバのpop3.cfg/imap4.cfgを取得する
		//
		public StringUtil get_serverConfig( string key_str )
		{
			// Finds the directory mapped to key_str in the pop3 access list and loads pop3.cfg
			// there, or imap4.cfg if that is absent. It then appends extra lines for the file
			// path, server kind, directory, id, time-zone offset and MD5 hash. Returns null for a
			// null key, for a missing mapping (after opening two help pages and a message box), or
			// when neither file exists.
			bool   is_imap4 = false;	// imap4.cfg 使用時に真になる

			if( key_str == null )
				return null;

			// pop3_dir.txt から、'key_str' のディレクトリの取得
			string dir_file = _baseDir + "\\ctrl\\pop3_dir.txt";
			// The list file's path comes from the pop3.access.file setting, falling back to
			// ctrl\pop3_dir.txt under the base directory.
			string dir = _cfg.getValue_wM( "pop3.access.file", dir_file );

			// Read before any early return, so the offset is cached and ready to be stamped into
			// the tZone line.
			string thisTime = this.LocalTime;
			dir = KjLog.convert_Keywords( dir );

			// Looks up the value of key_str + ".dir": key "acct1" asks for "acct1.dir". Keywords
			// in the result are then expanded.
			string pop3dir = KjLog.getValue_oneWord( dir, key_str+".dir" );
			pop3dir = KjLog.convert_Keywords( pop3dir );
			if( pop3dir == null ){
				_form1.Colors.execWebApp( _form1.HelpDir + "\\createGmailAccount.html" );
				_form1.Colors.execWebApp( _form1.HelpDir + "\\mail_popImap.html" );

				MessageBox.Show( _form1,
								 "[?] No definition for \"" + key_str + ".dir\" in \"" +
								 dir +
								 "\" ",
								 "Error" );
				return null;
			}

			// pop3.cfg を取得
			string pop3_file = pop3dir + "\\pop3.cfg";
			// pop3.cfg wins when both files exist. The path is passed by ref, and whatever path
			// Exists leaves is the one later reported as THIS_FILE.
			if( KjFile.Exists( ref pop3_file, true ) == false ){
				pop3_file = pop3dir + "\\imap4.cfg";
				if( KjFile.Exists( ref pop3_file, true ) == false ){
					MessageBox.Show( _form1,
									 "[?] pop3.cfg -or- imap4.cfg is NOT found in " + pop3dir,
									 "Error" );
					return null;
				}
				is_imap4 = true;
			}

			KjLog  pop3_log   = new KjLog( pop3_file, false );
			// Text handed to md5Hash by ref; after the call it holds what gets stamped into the
			// MD5-Hash line.
			string pop3_md5   = "X2";
			pop3_log.md5Hash( ref pop3_md5 );

			// pop3.cfg を読み込む
			StringUtil pop3_su = pop3_log.readFile_flags( KjLog.rMode.ADDNLCHARTOEMPTYLINE |
														  KjLog.rMode.CUTMETHOD_A );
			// The extra lines use the same "key: value" shape as the file's own lines. Nothing is
			// added when the read failed, and null is returned.
			if( pop3_su != null ){
				pop3_su.put( "THIS_FILE: \"" + pop3_file + "\" " );
				if( is_imap4 )
					pop3_su.put( "SERVER-KIND: imap4" );
				else
					pop3_su.put( "SERVER-KIND: pop3" );
				pop3_su.put( "LOCAL-DIR: \"" + pop3dir + "\" " );
				pop3_su.put( "SERVER-ID: \"" + key_str + "\" " );
				pop3_su.put( "tZone: \"" + thisTime + "\" " );
				pop3_su.put( "MD5-Hash: \"" + pop3_md5 + "\" " );
			}
			return pop3_su;

		}
		//
		// 新着Mail分のリンク情報をDataRow形式で作成する
		//
		public DataRow get_mailNodeInfo( DataSet dSet, string newBornFile )
		{
			// Parses only the header of newBornFile and builds a row for table 0 of dSet without
			// adding it, so the caller decides where the row goes. Returns null if dSet is null,
			// if the analyzer reports an error, or if any column assignment throws. The analyzer
			// is disposed on every path.
			string log_str = "[get_mailNodeInfo][" + newBornFile + "]";
			DataRow retDR = null;

			if( dSet == null ){
				return null;
			}

			MailAnalyze ma = new MailAnalyze( true,
											  _workDir,
											  newBornFile, 
											  MailAnalyze.DotMode.PUT_HIRUNE );
			if( ma.isError ){
				eLog( log_str + " new MailAnalyze Instance error. (errorCode="
							  + ma.getErrorNo() + ")" + " mailFile=\"" + newBornFile + "\"", null );
				ma.Dispose();
				return null;
			}

			ma.set_log(_log);
			byte[] body;
			int    bodyLen;
			// Only headers are parsed; body and bodyLen are not used afterwards.
			ma.analyze_headerOnly( out body, out bodyLen );

			int mId = -1;
			try{
				retDR = dSet.Tables[0].NewRow();
			
				KjDataSet  kSet = new KjDataSet( dSet );
				kSet.log = _log;

				// Picks a Num not yet present by starting at the row count and stepping up until
				// the value is free. With rows numbered 0, 1 and 3, the count 3 is taken, so 4 is
				// used.
				mId = kSet.get_rowCount(0);
				while( kSet.getRowIndexIfEqualsInt(0,"Num", mId) >= 0 ){
					mId ++;
				}
				retDR[ "Num" ]       = mId;
				retDR[ "subject" ]   = ma.get_subject( "" );
				string[] fromName = ma.get_From(false,"","");
				retDR[ "from-addr" ] = fromName[0];
				retDR[ "from-name" ] = fromName[1];

				// These defaults reach the row when get_date leaves them untouched. LocalTime is
				// passed along with them.
				string date = "0000/00/00";
				string time = "00:00:00";
				long   dtk  = ma.get_date( LocalTime, ref date, ref time );
				retDR[ "date-ymd" ]     = date;
				retDR[ "date-hms" ]     = time;
				retDR[ "date-ticks" ]   = dtk;
				retDR[ "source" ]       = ma.get_orig_fname();
				retDR[ "content-type" ] = ma.get_headerStr("content-type",null,true);
			}catch( Exception ex ){
				eLog( log_str, ex );
				ma.Dispose();
				return null;
			}

			// 受信情報
			try{
				// The receive time is the moment the row is built, not a header value; "?"
				// placeholders cover a failed conversion.
				long ticks = KjTime.Now;
				string[] YMD_HMS = KjTime.convTicksToString(ticks,"//","::");
				if( YMD_HMS == null ){
					YMD_HMS = new string[2];
					YMD_HMS[0] = "?";
					YMD_HMS[1] = "?";
				}
				
				retDR[ "recv-ymd" ]     = YMD_HMS[0];
				retDR[ "recv-hms" ]     = YMD_HMS[1];
				retDR[ "recv-ticks" ]   = ticks;
				retDR[ "to-addr" ]      = ma.get_toAddress( "" );
				// Size is read from the original file name the analyzer reports, not from
				// newBornFile.
				retDR[ "size" ]         = KjFile.Size( ma.get_orig_fname() );
			
				retDR[ "mark1" ]        = "";
				retDR[ "flag" ]         = null;
				retDR[ "reFwd" ]        = "";
				retDR[ "recvIpList"]   = ma.get_ReceivedList();

				// The analyzer is disposed here on the success path. The catch below disposes it
				// when an exception returns before this line.
				ma.Dispose();
			}catch( Exception ex ){
				eLog( log_str, ex );
				ma.Dispose();
				return null;
			}
			return retDR;
		}
		//
		// GridView 列への 一行追加
		//
		public bool appendFileInfo( KjDataSet dtSet, int rowIdx )
		{
			// Serializes row rowIdx of table 0 and appends it in UTF-8 to the form's ".apd"
			// mail-list file. Returns false without writing while the form shows a folder view,
			// whose loading key starts with "*dir::".
			string bStr = "[appendFileInfo]";
			if( dtSet == null ){
				eLog( bStr + " NodeCreater is null.", null );
				return false;
			}
			if( _form1.LoadingKey.StartsWith( "*dir::" ) ){
				log( bStr + " Not inbox" );
				return false;
			}

			string append_str = dtSet.getAsXmlString( 0, rowIdx );
			string xmlList = _form1.getConfig_mailList( ".apd" );
			if( xmlList == null ){
				eLog( bStr + " getConfig_mailList() returned null", null );
				return false;
			}

			log( bStr + " Open \"" + xmlList + "\" for writing \"" + append_str + "\"" );
			// The file is opened for appending and closed straight away, so each call adds exactly
			// one fragment.
			KjLog    xmlKjLog = new KjLog( xmlList, true );
			xmlKjLog.writeText_openAppend( "UTF-8", true );
			xmlKjLog.writeText_one( append_str );
			xmlKjLog.Close();

			return true;
		}
		//
		// ディレクトリ以下の.datファイルのファイル名リストの取得
		//
		public int get_mailFilesOfDir( string path, bool recurYes, out StringUtil su )
		{
			// Lists the files under path, recursively if asked, then drops every entry not ending
			// in ".dat". Returns how many remain, and su holds the filtered list.
			string bStr = "[get_mailFilesOfDir][" +path + "]";

			log( bStr + KjString.str_Enter );
			if( recurYes )
				su = KjDir.get_fileList_recur( path, null );
			else
				su = KjDir.get_fileList(       path, null, -1 );

			if( su.Length < 1 ){
				log( bStr + " End, NoFile" );
				return 0;
			}

			log( bStr + " 総ファイル数=" + su.Length );

			StringUtil cur0 = su;
			StringUtil cur  = null;

			int ret   = -1;
			int delC  = 0;
			string str;
			while( cur0 != null ){
				str = null;
				// Walks the paged list: fetchNext puts the local index in ret, the text in str and
				// the page it came from in cur, so a deletion uses that page's local index.
				if( cur0.fetchNext( ref ret, ref str, ref cur ) == cur0.NullIndex )
					break;

				if( str != null && str.EndsWith(".dat") == false ){
					if( cur.deleteByLocalIndex(ret, true) ){
						delC ++;
					}
				}
				cur0 = cur;
			}
			// With nothing deleted the raw Length is still correct; after deletions count() is
			// used instead.
			if( delC < 1 ){
				log( bStr + KjString.str_End );
				return su.Length;
			}

			int ct = su.count();
			log( bStr + " End, Count=" + ct );
			return ct;
		}
		//
		// ディレクトリ内のファイル名一覧を返す
		//
		public string createList_maildat( string path, Form1 form1, bool recurYes )
		{
			// Builds or reuses dir_mailList.xml for the .dat files in path, defaulting to the
			// trash directory when path is null. Returns the list path, or null when there are no
			// files. A freshly built list is copied to a .reserve file beside it.
			string bStr    = "[createList_maildat][" + path + "]";
			string ret     = null;
			int    i;

			log( bStr + KjString.str_Enter + ", recur=" + recurYes );

			if( path == null )
				path = _form1.TrashDir;

			StringUtil datSu  = null;

			int fileCount = get_mailFilesOfDir( path, recurYes, out datSu );
			if( fileCount < 1 )
				return null;

			log( bStr + " ファイル数=" + fileCount );

			// ファイルがたくさんありそうだったら、使うかどうか聞く
			while( fileCount >= 500 ){
				// 該当ディレクトリで、既にファイルがある場合は尋ねる
				ret = path + "\\dir_mailList.xml";
				// The surrounding while is a breakable block that runs at most once. The user is
				// asked only with 500 or more files and an existing .reserve copy; otherwise the
				// list is rebuilt.
				string reserved = ret + ".reserve";
				if( KjFile.Exists( reserved, false ) == false )
					break;
				bool tmpbool = false;

				// If any .dat file was written after the current list file, the question gains a
				// notice that the old list misses newer mails.
				long xmldat = KjTime.getTicks_fileLastWrite( ret );
				for( i=0; i<fileCount; i++ ){
					long dat = KjTime.getTicks_fileLastWrite( datSu.getString(i) );
					if( dat > xmldat ){
						log( "[createList_maildat] Later file is detected in this dir." );
						tmpbool = true;
						break;
					}
				}
				string mssg =
							"該当するファイルが "
							+ fileCount.ToString()
							+ "件 あります。\r\n"
							+ "一覧を再生成する場合は[Yes],"
							+ "バックアップされていた「以前の一覧ファイル」を表示する場合は[No]を押してください. "
							+ "\r\n\r\n"
							;

				if( tmpbool )
					mssg = mssg + "[Notice] ディレクトリ内には、「以前の一覧ファイル」には含まれない新しいファイルがあります.";

				DialogResult result =
					MessageBox.Show(
									_form1,
									mssg,
									"表示するメール一覧を作成をしますか?",
									MessageBoxButtons.YesNo,
									MessageBoxIcon.Question
					);
				// Answering No restores the backed-up list over dir_mailList.xml and returns it
				// without parsing any mail.
				if( result == DialogResult.No ){
					KjFile.copyFileAtoB( reserved, ret, true );
					return ret;
				}

				// Answering Yes adds a null entry and a progress message to form1.Henrietta before
				// the rebuild below.
				form1.Henrietta.add( (string)null );
				form1.Henrietta.add(
							"メール一覧を作成 \""
							+ path
							+ "\" ...\r\n"
				);
				break;
			}
			ret = create_mailListXmlFile( datSu, path, "dir_mailList", false );
			if( ret ==null )
				return null;

			log( bStr + " List is crated. file=\"" + ret + "\"" );
			// Refreshes the .reserve copy that a later No answer restores.
			KjFile.copy_inThisDir( ret, ".reserve", true );
			return ret;
		}
		//
		// .dat ファイルのリストを xmlファイルにして返す
		//
		public string create_mailListXmlFile( StringUtil su,
											  string     path, 
											  string     fnameM, 
											  bool       dummyListYes)
		{
			// Writes a <mailList> XML file, path\fnameM.xml, with one serialized row per parsed
			// mail, and returns its name. When su is null the .dat files are collected from path.
			// With no files it returns null, unless dummyListYes asks for an empty list.
			string bStr    = "[create_mailListXmlFile][" + path +"]";

			log( bStr + KjString.str_Enter );

			// su が無ければ、ディレクトリから .dat ファイルを集める
			while( su == null ){
				// Runs once; the loop only lets the block stop early on an empty directory.
				KjLog mkLog = new KjLog( false, path, "dummy", "dummy" );
				su = KjDir.get_fileList( path, null, -1 );
				int n = su.Length;
				if( n < 1 )
					break;
				for( int i=0; i < n; i++ ){
					if( su.isEndsWith(i, ".dat") == false )
						su.delete(i);
				}
				break;
			}

			// ファイルがなくlengthが 0なら、createList しない
			int length = su.count();
			if( length < 1 ){
				if( dummyListYes == false ){
					log( bStr+" End, dummyListYes="+dummyListYes+", return null" );
					return null;
				}
				length = 0;
				log( bStr+" Let's Create void list." );
			}else{
				log( bStr+" files:"+length+" dir=\"" + path + "\"" );
			}

			KjLog      xmlKjLog = new KjLog( false, path, fnameM, "xml" );
			xmlKjLog.log = _log;
			// A failed open returns null before any tag is written.
			if( xmlKjLog.writeText_open( "UTF-8", true, "\r\n", false ) == false ){
				eLog( bStr + " ? writeText_open()", null );
				return null;
			}
			xmlKjLog.writeText_XmlHeader();
			xmlKjLog.writeXml_sTag( "mailList" );

			log( bStr + " List Length=" + length );

			int  cnt       = 0;

			DataSet dtSet2 = null;
			// Reads a DataSet through the form with no file name and index 2. Its table 0 supplies
			// the columns for get_mailNodeInfo and collects the rows.
			_form1.read_xml_dSet( null,  2, ref dtSet2 );
			KjDataSet kSet = new KjDataSet( dtSet2 );

			// ファイルを一つずつ解析しひとつのListにする
			for( int i=0; i < length; i++ ){
				string mailFile = su.getString(i);
				if( mailFile == null )
					break;

				log( bStr + "[" + i + "] Creating NodeCreator... \"" + mailFile + "\" " );
				// A mail that cannot be parsed is logged and skipped, but it still counts toward
				// the progress dots.
				DataRow dtRow  = get_mailNodeInfo( dtSet2, mailFile );

				if( dtRow == null ){
					log( bStr + "[" + i + "] NULL DataRow instance!" );
				}else{
					// The row goes into kSet first so it can be serialized by its position.
					int pos = kSet.addRow( dtRow, 0, false );
					log( bStr + "[" + i + "] Got DataRow instance. dum's index=" + pos );

					mailFile = kSet.getAsXmlString( 0, pos );

					xmlKjLog.writeText_noCRLF( mailFile );
				}
				cnt ++;
				// Every 100 mails a dot is shown and the thread sleeps 20 ms, so 250 files give 2
				// dots.
				if( cnt >= 100 ){
					_form1.Henrietta.add_wM( "." );
					cnt  = 0;

					System.Threading.Thread.Sleep( 20 );
				}
			}

			xmlKjLog.writeXml_eTag( "mailList" );

			// The name is captured before the writer is closed and dropped.
			string retStr = xmlKjLog.FileName;
			xmlKjLog.Close();
			xmlKjLog = null;

			return retStr;
		}
		//
		//
		//
		public string[] get_btnClickMessageAndType( int id )
		{
			// Returns a message and a kind for a button id. Id 1 gives a multi-line text asking
			// the user to press cancel and, if there is still no answer, to stop and restart the
			// service from the settings menu, with kind "Append". Any other id gives a placeholder
			// text and "None".
			string[] ret = new string[2];
			if( id == 1 ){
				ret[0]    = "\r\n\r\n" +
							"[!] 応答が無い場合は、[中止]を押してやりなおしてください。"+
							"\r\n";

				ret[0] = ret[0] +
						 "それでも応答が得られない場合は、Serviceを再起動します。\r\n\r\n";
						 
				ret[0] = ret[0] +
						"Serviceの再起動は、メニューの「環境設定」から、\r\n";
				ret[0] = ret[0]+
						"「プロセルピナサービス 停止」を選択して、サービスを停止させた後、\r\n";
				ret[0] = ret[0]+
						"再度、メニューの「環境設定」から、\r\n";
				ret[0] = ret[0]+
						"「プロセルピナサービス 起動」を選択し、起動させます。\r\n";
				ret[1]   = "Append";
				return( ret );
			}
			ret[0] = "No Message for Id=" + id;
			ret[1] = "None";
			return( ret );
		}
		/// <summary>
		/// Returns {0, -1} for every id; the id 1 branch matches the default.
		/// </summary>
		public int[] getNext_btnClickIdAndWait( int id )
		{
			int[] ret = new int[2];
			if( id == 1 ){
				ret[0]  = 0;
				ret[1]  = -1;
				return( ret );
			}
			
			ret[0]  = 0;
			ret[1]  = -1;
			return( ret );
		}
		/// <summary>
		/// Reads the pop3 access list and returns name-to-directory pairs for lines of the form
		/// "name.dir: path". Lines starting with '#' or '/' are skipped, as are lines with an empty
		/// name or path and lines naming a missing directory. Returns null when the file is missing
		/// or no line qualifies.
		/// </summary>
		public SSSutil get_pop3Directory()
		{
			string default_str = _baseDir + "\\ctrl\\pop3_dir.txt";
			string dirFile     = _cfg.getValue_ssC( "pop3.access.file",
													default_str );

			KjLog   fLog = new KjLog( dirFile, false );
			StringUtil fSu = fLog.readFile_flags( KjLog.rMode.ADDNLCHARTOEMPTYLINE |
													KjLog.rMode.CUTMETHOD_A );
			if( fSu == null ){
				eLog( "[get_pop3Directory] pop3.access.file NOT found!", null );
				return null;
			}

			SSSutil sss = new SSSutil();

			KjString one;
			// getTop_asKjString(true) hands over lines from the top until none is left.
			while( (one = fSu.getTop_asKjString( true ) ) != null ){
				if( one.isIncluding( ".dir:" ) == false )
					continue;
				if( one.isCharOfAny( 0, "#/" ) )
					continue;

				// Splits at the first ".dir:", so "acct1.dir: D:\mail" gives the former part
				// "acct1" and the latter part " D:\mail".
				one.Divide( ".dir:", null );
				
				if( one.isNOZLS_divFormer )
					continue;
				if( one.isNOZLS_divLatter )
					continue;
				
				string key = one.DivFormer;
				KjString keyKjStr = new KjString( key );
				// Leading blanks and tabs are removed before the test for an empty name.
				keyKjStr.skip_theseChars( " \t", true, null );
				if( keyKjStr.NOZLS )
					continue;

				string str = one.DivLatter;
				KjString dirKjStr = new KjString( str );
				// The latter part is reduced by skipGet_oneWord, with blanks and tabs as
				// separators, before the directory existence check.
				dirKjStr.skipGet_oneWord( " \t", false, null, true );
				if( KjDir.Exists( dirKjStr.String, false ) == false ){
					eLog( "[get_pop3Directory] No directory \"" + dirKjStr.String +
							"\", key is " + keyKjStr.String, null );
					continue;
				}

				sss.put_nM( keyKjStr.String, dirKjStr.String, null );
			}
			if( sss.Length < 1 )
				return null;

			return sss;
		}
		//
		// 各サーバの状態一覧を xmlファイルにして、そのファイル名を返す
		//
		public string get_pop3conditions()
		{
			// Writes p3conditionList.xml in the work directory with one <pop3> node per configured
			// server, and returns the file name. Each node holds the name, directory, connection
			// state, stop state, server, port, user, pass, apop, kind and secure setting. An empty
			// or missing server list still yields a file with an empty <pop3_list>.
			int      i;
			string[] nM;
			string   str;
			string   bStr = "[get_pop3conditions]";

			KjLog xmlLog = new KjLog( _workDir, "p3conditionList", 0, "xml" );
			xmlLog.writeText_open( "UTF-8", true, "\r\n", false );
			xmlLog.writeText_XmlHeader();
			xmlLog.writeXml_sTag( "pop3_list" );

			SSSutil sss = get_pop3Directory();
			if( sss == null )
				sss = new SSSutil();

			int len = sss.Length;
			for( i=0; i < len; i++ ){
				nM = sss.get_nM( i );
				// The while runs once per server so that break can abandon it; a server with
				// neither pop3.cfg nor imap4.cfg gets no node.
				while( nM != null ){
					bool   is_imap4 = false;
					string cfgFile  = nM[1] + "\\pop3.cfg";
					if( KjFile.Exists( ref cfgFile, true ) == false ){
						cfgFile = nM[1] + "\\imap4.cfg";
						if( KjFile.Exists( ref cfgFile, true ) == false ){
							eLog( bStr + " No pop3.cfg/imap4.cfg in " + nM[1], null );
							break;
						}
						is_imap4 = true;
					}

					NodeCreator nc = new NodeCreator( "dummy", "pop3" );
					nc.append_EC( "pop3_name", nM[0] );
					nc.append_EC( "dir", KjLog.convert_Keywords( nM[1] ) );

					KjLog      cfgLog = new KjLog( cfgFile, false );
					StringUtil cfgSu  = cfgLog.readFile_flags( KjLog.rMode.ADDNLCHARTOEMPTYLINE |
															   KjLog.rMode.CUTMETHOD_A );
					if( cfgSu == null ){
						nc.append_EC( "condition", "設定ファイル無し" );
						nc.append_EC( "access", "---" );
						break;
					}

					// 接続状況
					string condition = "不明";
					string condFile;
					if( is_imap4 == false )
						condFile = cfgSu.getValue_ssC( "pop3.conditionFile", null );
					else
						condFile = cfgSu.getValue_ssC( "imap4.conditionFile", null );

					KjLog      condLog = new KjLog( condFile, false );
					StringUtil condSu  = condLog.readFile_flags( KjLog.rMode.ADDNLCHARTOEMPTYLINE |
																 KjLog.rMode.CUTMETHOD_A );
					// The condition file named in the cfg is read: a first line of "True" or
					// "False" picks the label, and the second line is shown in parentheses.
					// Anything else keeps the unknown label.
					if( condSu != null ){
						if( condSu.isEquals( 0, true.ToString() ) )
							condition = "正常 (" + condSu.get_Item(1) + ")";
						else if( condSu.isEquals( 0, false.ToString() ) )
							condition = "障害 (" + condSu.get_Item(1) + ")";
					}
					nc.append_EC( "condition", condition );

					string kind = "pop3";
					if( is_imap4 )
						kind = "imap4";

					// A stop file named by the kind-specific key marks the server as stopped while
					// that file exists.
					string access   = "接続対象";
					string stopFile = cfgSu.getValue_ssC( kind + ".stopFile", null );
					if( KjFile.Exists( stopFile, true ) )
						access = "停止中";
					nc.append_EC( "access", access );

					str = cfgSu.getValue_ssC( kind + ".server", "未設定" );
					nc.append_EC( "server_address", str );

					// Port defaults follow the protocol, 143 for IMAP4 and 110 for POP3, unless
					// the cfg sets kind.port.
					if( is_imap4 )
						str = "143";
					else
						str = "110";
					str = cfgSu.getValue_ssC( kind + ".port", str );
					nc.append_EC( "server_port", str );

					str = cfgSu.getValue_ssC( kind + ".user", "未設定" );
					nc.append_EC( "user", str );

					str = cfgSu.getValue_ssC( kind + ".pass", "未設定" );
					nc.append_EC( "pass", str );

					// APOP is read from the pop3.apop key even for IMAP4 servers.
					if( cfgSu.getValue_asBool( "pop3.apop", false ) )
						str = "Yes";
					else
						str = "";
					nc.append_EC( "apop", str );

					if( is_imap4 )
						nc.append_EC( "kind", "IMAP4" );
					else
						nc.append_EC( "kind", "POP3" );

					str = cfgSu.getValue_ssC( kind + ".secure", "" );
					nc.append_EC( "secure", str );

					// The node is written only on this path; the earlier breaks leave the loop
					// without writing it.
					xmlLog.writeText_one( nc.get_contents( true ) );
					break;
				}
			}

			xmlLog.writeXml_eTag( "pop3_list" );
			xmlLog.Close();
			return xmlLog.FileName;
		}
		//
		// Service(プロセルピナ実行簡易番頭)の状態確認
		//
		public string check_service( string searchFor )
		{
			// Asks for the service list filtered by searchFor. A null retStr means the service is
			// not installed: two dialogs follow, and on request a grouped listing of installed
			// services is returned as text. If the service is installed but not "running", the
			// form is asked to start it and the thread waits 3 seconds. Both installed cases
			// return null.
			string retStr;
			SSSutil retSSS = ElvaToSetup.get_serviceList( searchFor, out retStr );

			if( retStr == null ){
				MessageBox.Show(
								_form1,
								"「プロセルピナ」のサービス(Windows Service)がインストールされていません.",
								"「プロセルピナ」のサービスをインストールし、起動してください",
								MessageBoxButtons.OK,
								MessageBoxIcon.Warning
					);

				DialogResult result1 = MessageBox.Show(
								_form1,
								"現在、インストールされているサービス(Windows Service)の一覧を表示しますか？",
								"Serviceの起動確認",
								MessageBoxButtons.YesNo,
								MessageBoxIcon.Question );
				if( result1 == DialogResult.Yes )
					return( check_service_sub( retSSS, searchFor, "インストール" ) );

				return( "「プロセルピナ」のServiceをインストールしてください.\r\n" );
			}

			if( retStr.Equals("running") == false ){
				_form1.activateService( true );
				System.Threading.Thread.Sleep( 3 * 1000 );
				return( null );
			}
			return( null );
		}

		// サービス一覧を状態別にまとめたメッセージを作る
		private string check_service_sub( SSSutil sss,
										  string servName,
										  string prm3 )
		{
			// Builds a text whose header asks the user to prm3 the service servName, followed by
			// three sections for stopped, running and other services, each with its list and
			// count. Each entry is ret[2] quoted and padded to 20 characters, then ret[0] quoted.
			// A name of 8 characters gets 12 spaces; one longer than 20 gets none.
			if( sss == null )
				return( "NG: null" );

			int i, k;
			StringBuilder sb = new StringBuilder( 1024 );
			sb.Append( "「プロセルピナ」のService \"" );
			sb.Append( servName );
			sb.Append( "\" を" );
			sb.Append( prm3 );
			sb.Append( "してください.\r\n\r\n" );

			StringBuilder sb_s = new StringBuilder( 256 ); // STOPPED
			StringBuilder sb_r = new StringBuilder( 256 ); // RUNNING
			StringBuilder sb_o = new StringBuilder( 256 ); // OTHERS
			int cnt_s = 0;
			int cnt_r = 0;
			int cnt_o = 0;

			string[] ret;
			StringBuilder sb_tmp;
			// Entries are taken from the top, and ret[1] picks the section by an exact lowercase
			// match.
			while( (ret = sss.getTop_nM(true)) != null ){
				sb_tmp = sb_o;
				if( ret[1].Equals( "stopped" ) ){
					sb_tmp = sb_s;
					cnt_s ++;
				}else if( ret[1].Equals( "running" ) ){
					sb_tmp = sb_r;
					cnt_r ++;
				}else{
					cnt_o ++;
				}

				sb_tmp.Append( " \"" );
				sb_tmp.Append( ret[2] );
				sb_tmp.Append( "\"" );
				for( i = 20 - ret[2].Length, k = 0; k < i; k ++ )
					sb_tmp.Append( ' ' );
				sb_tmp.Append( " \"" );
				sb_tmp.Append( ret[0] );
				sb_tmp.Append( "\"" );
				sb_tmp.Append( "\r\n" );
			}
			sb.Append( "[STOPPED] 停止しているServiceの一覧 \r\n" );
			sb.Append( sb_s.ToString() );
			sb.Append( "[STOPPED] 停止しているServiceは " );
			sb.Append( cnt_s );
			sb.Append( "件です。\r\n\r\n" );

			sb.Append( "[RUNNING] 起動しているServiceの一覧 \r\n" );
			sb.Append( sb_r.ToString() );
			sb.Append( "[RUNNING] 起動しているServiceは " );
			sb.Append( cnt_r );
			sb.Append( "件です。\r\n\r\n" );

			sb.Append( "[OTHERS] その他の状態のServiceの一覧 \r\n" );
			sb.Append( sb_o.ToString() );
			sb.Append( "[OTHERS] その他の状態のServiceは " );
			sb.Append( cnt_o );
			sb.Append( "件です。\r\n\r\n" );

			return( sb.ToString() );
		}
		//
		// メールリンク(各メールの標題等)の更新
		//
		public bool update_gridList( DataSet dset, int hint )
		{
			// If row hint of table 0 is marked "NEW!", its source file is registered with the form
			// as read and the mark is cleared. Returns whether that happened.
			KjDataSet kset = new KjDataSet( dset );
			if( kset.isEquals( 0, hint, "mark1", "NEW!" ) ){
				// POP3 で get したRecvファイルにマークを付ける
				_form1.Pop3Yonda_regIt( kset.get_contentsStr( 0, hint, "source", null ) );
				kset.set_contents( 0, hint, "mark1", "" );

				return( true );
			}
			return( false );
		}
		//
		// まだ読んでいないメールのの数をカウントする
		//
		public int count_midokuMails( DataSet dSet )
		{
			// Counts the rows of table 0 whose mark1 is exactly "NEW!", the mark that
			// update_gridList clears.
			KjDataSet kSet = new KjDataSet( dSet );
			return( kSet.countRowsIfEquals( 0, "mark1", "NEW!" ) );
		}
		//
		// タイトルを返す
		//
		public string get_gingaTitle()
		{
			// Chooses the window title: the RenvoTix.title.ALL setting if it is not empty, else
			// the setting for the current hour (such as RenvoTix.title.14), else a built-in Latin
			// quote for that hour. The quote is wrapped in double quotes and followed by a fixed
			// label and the machine name. If the current time cannot be read, the empty or null
			// ALL value is returned.
			string str = "";

			str = _cfg.getValue_ssC( "RenvoTix.title.ALL", null );
			if( KjString.isNOZLS( str ) == false )
				return( str );

			int[] HMS = KjTime.getTimeNow_HMS();
			if( HMS == null )
				return( str );

			str = _cfg.getValue_ssC( "RenvoTix.title." + HMS[0], null );
			if( KjString.isNOZLS( str ) == false )
				return( str );

			str = "\"";
			switch( HMS[0] ){
				// Hour 0 has two quotes: the first during minutes 0 and 1, the second from minute
				// 2 on.
				case 0:
					if( HMS[1] < 2 )
						str = str +
							  "When one person is cursed, two graves are dug.";
					else
						str = str + "In vino veritas.";
					break;
				case 1:
					str = str + "Levis est fortuna: id cito reposcit quod dedit.";
					break;
				case 2:
					str = str + "Imperare sibi maximum imperium est.";
					break;
				case 3:
					str = str + "Veritas liberabit vos.";
					break;
				case 4:
					str = str + "Alea jacta est.";
					break;
				case 5:
					str = str + "Petite et accipietis, pulsate et aperietur vobis.";
					break;
				case 6:
					str = str + "Si vales, bene est; ego valeo.";
					break;
				case 7:
					str = str + "O fortunati, quorum iam moenia surgunt!";
					break;
				case 8:
					str = str + "Dum aurora fulget, adulescentes, flores colligite.";
					break;
				case 9:
					str = str + "Dabit deus his quoque finem.";
					break;
				case 10:
					str = str + "Ede, bibe, lude, post mortem nulla voluptas.";
					break;
				case 11:
					str = str + "Tempora mutantur, et nos mutamur in illis.";
					break;
				case 12:
					str = str + "Dum spiro, spero.";
					break;
				case 13:
					str = str + "Misce stultitiam consiliis brevem, dulce est desipere in loco.";
					break;
				case 14:
					str = str + "Fortes fortuna juvat.";
					break;
				case 15:
					str = str + "Varietas delectat.";
					break;
				case 16:
					str = str + "Mors certa, hora incerta.";
					break;
				case 17:
					str = str + "Curatio vulneris gravior vulnere saepe fuit.";
					break;
				case 18:
					str = str + "Fortuna amicos conciliat, inopia amicos probat.";
					break;
				case 19:
					str = str + "Dii a nullo videntur, ipsi autem omnia vident.";
					break;
				case 20:
					str = str + "Nihil sine magno vita labore dedit mortalibus.";
					break;
				case 21:
					str = str + "Vixi et quem dederat cursum fortuna peregi.";
					break;
				case 22:
					str = str + "Cui placet obliviscitur, cui dolet meminit.";
					break;
				case 23:
					str = str + "Festina lente.";
					break;
			}
			str = str + "\"" + "  PROSERPINE  (" + System.Environment.MachineName + ")";
			return( str );
		}
		// getSentFiles()の前処理
		// ファイルが無くなった行を除き、各行の送信状況を集める.
		public string getSentFiles_preCheck( int   checkCount,
											 out StringUtil  readContents,
											 out int         delCount,
											 out TripleStr   statusInfo )
		{
			// Reads ctrl\mailCreateList.txt and walks it from the last line backwards, working out
			// each line's send status from its fourth field. Lines whose status lookup yields no
			// file name are deleted from the buffer and counted in delCount. The others are
			// recorded in statusInfo under their line index. Returns the file name, or null when
			// the file cannot be read, leaving the outs at null and 0.
			string bStr = "[getSentFiles_preCheck][" + checkCount + "]";
			string retStr = null;
			readContents  = null;

			statusInfo    = null;
			delCount      = 0;

			KjLog kLog = new KjLog( false, _form1.CtrlDir, "mailCreateList", "txt" );

			StringUtil su = kLog.readFile_flags( KjLog.rMode.ADDNLCHARTOEMPTYLINE |
													KjLog.rMode.CUTMETHOD_A );
			if( su == null ){
				log( bStr + " No file, \"" + kLog.FileName + "\"" );
				return( null );
			}
			log( bStr + " su=" + su.Length + " check=" + checkCount );

			// su の bottom から検索する
			statusInfo = new TripleStr( 0 );
			StringUtil page     = su.LastPage;
			StringUtil prevPage = null;

			// Starts from the last page. fetchPrev moves i backwards and reports in prevPage the
			// page holding the line, which is where a deletion is applied.
			int i = su.MembersPerPage;		
			while( page != null ){
				int tIdx = page.fetchPrev( ref i, ref retStr, ref prevPage );
				if( tIdx == page.NullIndex )
					break;
				log( bStr + "[tIdx=" + tIdx + "] lIdx=" + i + " tmp=" + retStr );
				
				StringUtil ftana = new StringUtil( null, 0 );
				// Fields are separated by ",::;"; field 3 is the path of the mail file whose state
				// decides the status.
				ftana.split_byString( retStr, ",::;", true, "" );
				string pend = ftana.get_Item(3);

				string fName;
				string cause;
				string status = getSentFiles_getStatus( pend, out fName, out cause );
				if( fName == null ){
					prevPage.deleteByLocalIndex( i, true );
					delCount ++;
				}else{
					string[] stt3 = {
								status,
								fName,
								cause
					};
					// Keyed by tIdx, so getDataSet_createMail can match each remaining line to its
					// status.
					int tIdx2 = statusInfo.addAtLast( tIdx, stt3 );
					log( bStr + "[tIdx=" + tIdx + "] 登録 tIdx2=" + tIdx2 + " (" + statusInfo.Length + ")"
							+ " pend2=\"" + fName + "\""
							+ " status=" + status
							);

					// With checkCount 50 the walk stops after the 50 newest lines that have a
					// file; older lines are neither checked nor pruned. A negative checkCount
					// walks the whole list.
					if( checkCount >= 0
					 && statusInfo.Length >= checkCount ){
						break;
					}
				}
				page = prevPage;
			}

			readContents = su;

			log( bStr + " su=" + su.Length + " info=" + statusInfo.Length );
			return( kLog.FileName );
		}
		// getSentFiles()の作成したListを元の ctrl\mailCreateList.txt に書き戻す
		private int getSentFiles_writeBackCreateList( StringUtil su )
		{
			// Rewrites mailCreateList.txt from su, and keeps the old content as mailCreateList.bak
			// until the write is known to succeed. The caller must hold MCL_ACCESS; if
			// setAifB(-999, 9) fails, nothing is written. Returns the write result, or 0 when
			// nothing was written.
			string bStr =  "[getSentFiles_writeBackCreateList]";

			string mclFile = _form1.CtrlDir + "\\mailCreateList.txt";
			if( _form1.MCL_ACCESS.setAifB( -999, 9 ) == false ){
				eLog( bStr + " MCL_ACCESS 優先権CANCEL済, writeBack無し", null );
				return( 0 );
			}
			// The current file is renamed to .bak first, so a failed open or write can rename it
			// back to .txt.
			KjFile.changeExtension( mclFile, "bak" );

			KjLog mclK = new KjLog( mclFile, false );
			if( mclK.writeText_openAfresh( "UTF-8", true ) == false ){
				eLog( bStr + " file counldnt open for write \"" + mclFile + "\"", null );
				// The guard value is reset to 0 on every path after the access check passes.
				_form1.MCL_ACCESS.Value = 0;
				eLog( bStr + " file write error \"" + mclFile + "\"", null );
				string bakFile = _form1.CtrlDir + "\\mailCreateList.bak";
				KjFile.changeExtension( bakFile, "txt" );

				return( 0 );
			}

			int ret = mclK.writeStringUtil( su );
			mclK.Close();
			_form1.MCL_ACCESS.Value = 0;

			mclK = null;
			if( ret < 0 ){
				eLog( bStr + " ? writeText() \"" + mclFile + "\"", null );
				string bakFile = _form1.CtrlDir + "\\mailCreateList.bak";
				KjFile.changeExtension( bakFile, "txt" );
			}

			return( ret );
		}
		//
		// 送ったメールリストの取得
		//
		public DataSet getSentFiles( int    maxCount )
		{
			// Builds the sent-mail grid DataSet. It waits for MCL_ACCESS through
			// setAifB_waiting(9, 0, 5000, 5, false), prunes and may rewrite mailCreateList.txt
			// while holding the guard, releases it, then trims to maxCount and builds the rows.
			// Returns null if the guard cannot be acquired or if building the DataSet throws.
			string      bStr   = "[getSentFiles]";

			log( bStr + KjString.str_Enter + ", maxCount=" + maxCount );

			if( _form1.MCL_ACCESS.setAifB_waiting( 9, 0,
												   5000, 5, false ) == false ){
				eLog( bStr + " 競合制御獲得失敗", null );
				return null;
			}

			int    delCount;
			StringUtil readBuffer;
			TripleStr  statusInfo;

			// maxCount is passed as the check limit, so only that many of the newest lines receive
			// status entries. A null result is only logged, and an empty buffer is used in its
			// place.
			if( getSentFiles_preCheck( maxCount,
									   out readBuffer,
									   out delCount,
									   out statusInfo ) == null ){
				eLog( bStr + " getSentFiles_preCheck() returned null.", null );
			}
			if( readBuffer == null )
				readBuffer = new StringUtil( null, 0 );
			
			if( readBuffer.Length < 1  ){
				log( bStr + " No mails in RecentSentMailList('su')" );
			}

			// 件数が多すぎる場合は、古いものを sentListStacks.txt へ移す.
			if( readBuffer != null && readBuffer.Length > 4000 ){
				// Above 4000 lines, the oldest lines move to sentListStacks.txt until 3900 remain,
				// so 4150 lines move 250. Moved lines count as deletions, so the shorter list is
				// written back.
				int goCount = readBuffer.Length - 3900; 
				try{
					delCount += getSentFiles_goStacks( readBuffer, goCount );
				}catch( Exception ex ){
					eLog( bStr, ex );
				}
			}

			log( bStr + " delCount=" + delCount );
			// Write-back happens before the maxCount trim below, so the file keeps everything
			// except the pruned and stacked lines.
			if( delCount > 0 ){
				// 必要最小限を mailCreateList.txt に WriteBackする
				log( bStr + " Do writeBack." );
				getSentFiles_writeBackCreateList( readBuffer );
			}

			// lock を切る
			_form1.MCL_ACCESS.setAifB( 0, 9 );

			// Keeps only the newest maxCount lines by dropping from the top, so 120 lines with
			// maxCount 50 lose 70. The guard is already released, and this changes only the
			// in-memory copy.
			if( maxCount > 0 ){
				int delNum = readBuffer.Length - maxCount;
				readBuffer.deleteMembers_fromTop( ref delNum );
			}

			log( bStr + " su.Length=" + readBuffer.Length );

			DataSet retSet;
			try{
				retSet =
					getDataSet_createMail( readBuffer, statusInfo, maxCount );
			}catch( Exception ex ){
				eLog( bStr, ex );
				return( null );
			}

			return( retSet );
		}
		// 古い送信記録を、状況付きで sentListStacks.txt へ移す
		private int getSentFiles_goStacks( StringUtil su, int count )
		{
			// Removes up to count lines from the top (the oldest) of su and appends each to
			// ctrl\sentListStacks.txt. Each stored line holds the seven original fields, then the
			// status, the file found and the error cause, with every field ending in ",::;".
			// Returns how many lines moved; fewer than count only when su runs out.
			string bStr = "[getSentFiles_goStacks][" + count + "]";
			string tmp  = null;

			log( bStr + " Enter." );

			int ret;
			int goneCount = 0;
			KjLog k = new KjLog( false,
								 _form1.CtrlDir,
								 "sentListStacks",
								 "txt" );
			k.writeText_openAppend( "UTF-8", true );

			for( ret = 0; ret < count; ret ++ ){
				if( su.getTop( ref tmp, true ) == su.NullIndex )
					break;

				goneCount ++;
				StringUtil ftana = new StringUtil( null, 0 );
				ftana.split_byString( tmp, ",::;", true, null );
				string pend = ftana.get_Item(3);
				string fName;
				string cause;
				// The status is fixed at the moment of stacking; getDataSet_createMail reads it
				// back exactly as stored.
				string status = getSentFiles_getStatus( pend, out fName, out cause );

				StringBuilder sb = new StringBuilder( 256 );
				sb.Append( ftana.get_Item(0) );
				sb.Append( ",::;" );
				sb.Append( ftana.get_Item(1) );
				sb.Append( ",::;" );
				sb.Append( ftana.get_Item(2) );
				sb.Append( ",::;" );
				sb.Append( pend );
				sb.Append( ",::;" );
				sb.Append( ftana.get_Item(4) );
				sb.Append( ",::;" );
				sb.Append( ftana.get_Item(5) );
				sb.Append( ",::;" );
				sb.Append( ftana.get_Item(6) );
				sb.Append( ",::;" );
				sb.Append( status );
				sb.Append( ",::;" );
				sb.Append( fName );
				sb.Append( ",::;" );
				sb.Append( cause );
				sb.Append( ",::;" );

				k.writeText_one( sb.ToString() );
			}
			k.Close();
			k = null;
			log( bStr + " " + goneCount + " items moved." );

			return( goneCount );
		}
		// 送信メール一覧の DataSet を作成する
		public DataSet getDataSet_createMail( StringUtil su, 
											  TripleStr infos,
											  int maxCount )
		{
			// Creates a DataSet "form9" with a table createMail keyed by Num. It is filled first
			// with stacked history lines when more are wanted, then with the lines of su that have
			// an entry in infos. Num counts up from 1 across both groups, and stacked rows carry
			// "*" in the stack column.
			string bStr = "[getDataSet_createMail][" + maxCount + "]";
			if( infos == null ){
				eLog( bStr + " infos null", null );
				infos = new TripleStr( 0 );
			}
			int gridNum = 1;

			log( bStr + KjString.str_Enter + ", infos.Length=" + infos.Length );

			DataSet      autoset    = new DataSet( "form9" );
			DataColumn[] trash      = new DataColumn[1];
			DataTable newDataTable  = autoset.Tables.Add( "createMail" );
			trash[0]                = newDataTable.Columns.Add( "Num",     Type.GetType("System.Int32")); 
			newDataTable.Columns.Add( "check",   Type.GetType("System.Boolean")); 
			newDataTable.Columns.Add( "date",    Type.GetType("System.String")); 
			newDataTable.Columns.Add("subject",  Type.GetType("System.String")); 
			newDataTable.Columns.Add("reFwd",    Type.GetType("System.String")); 
			newDataTable.Columns.Add("status",   Type.GetType("System.String")); 
			newDataTable.Columns.Add("cause",    Type.GetType("System.String")); 
			newDataTable.Columns.Add("reffer",   Type.GetType("System.String")); 
			newDataTable.Columns.Add("object",   Type.GetType("System.String")); 
			newDataTable.Columns.Add("toAddr",   Type.GetType("System.String")); 
			newDataTable.Columns.Add("from",     Type.GetType("System.String")); 
			newDataTable.Columns.Add("stack",    Type.GetType("System.String")); 
			newDataTable.PrimaryKey = trash; 

			string tmp;

			// 件数が足りない場合は、sentListStacks.txt からも読む
			if( maxCount < 0 || su.Length < maxCount ){
				// Stacked lines are read only when maxCount is negative (no limit) or su has fewer
				// lines than it.
				log( bStr + " Read sentListStacks.txt" );
				KjLog kLog0 = new KjLog( false,
										 _form1.CtrlDir,
										 "sentListStacks",
										 "txt" );
				StringUtil su0 = kLog0.readFile_flags( KjLog.rMode.ADDNLCHARTOEMPTYLINE |
													   KjLog.rMode.CUTMETHOD_A );
				if( su0 != null ){
					// Only the newest rest lines of the stack file are kept. maxCount 50 with 30
					// lines in su gives rest 20, so a 100-line stack loses its first 80.
					if( maxCount > 0 ){
						int rest = maxCount - su.Length;
						int einz = su0.Length - rest;
						su0.deleteMembers_fromTop( ref einz );
					}

					while( (tmp = su0.getTop( true )) != null ){
						StringUtil ftana = new StringUtil( null, 0 );
						ftana.split_byString( tmp, ",::;", true, "" );
						
						// Stacked lines carry their own status, file and cause in fields 7 to 9,
						// as written by getSentFiles_goStacks.
						DataRow dr = newDataTable.NewRow(); 
						dr[ "Num" ]     = gridNum;
						dr[ "check" ]   = false;
						dr[ "date" ]    = ftana.get_Item(0);     // 送信時間 YYYY/MM/DD HH:MM:SS
						dr[ "subject" ] = ftana.get_Item(4);
						dr[ "reFwd" ]   = ftana.get_Item(2);     // Re Fwd
						dr[ "status" ]  = ftana.get_Item(7);     // 送信状況
						dr[ "cause" ]   = ftana.get_Item(9);     // 送信エラーの場合の 理由
						dr[ "reffer" ]  = ftana.get_Item(1);
						dr[ "object" ]  = ftana.get_Item(8);     // sendObject(送りあずかり)内のファイル名
						dr[ "toAddr" ]  = ftana.get_Item(5);
						dr[ "from" ]    = ftana.get_Item(6);
						dr[ "stack" ]   = "*";

						newDataTable.Rows.Add( dr );
						gridNum ++;
					}
				}
			}

			int[] cur = null;
			while( true ){
				// fetchNextLine gives the line's index tIdx, the same key getSentFiles_preCheck
				// used in infos.
				int tIdx = su.fetchNextLine( ref cur, out tmp );
				if( tIdx == su.NullIndex || tmp == null )
					break;

				string[] stt3 = infos.getStrings( tIdx );
				// Lines without a status entry, such as those beyond the preCheck limit, are left
				// out of the grid.
				if( stt3 == null ){
					log( bStr + " No info for tIdx=" + tIdx + " " + tmp + " (su.Length=" + su.Length + ")" );
					continue;
				}

				StringUtil ftana = new StringUtil( null, 0 );
				ftana.split_byString( tmp, ",::;", true, "" );
			
				DataRow dr = newDataTable.NewRow(); 
				dr[ "Num" ]     = gridNum;
				dr[ "check" ]   = false;
				dr[ "date" ]    = ftana.get_Item(0);     // 送信時間 YYYY/MM/DD HH:MM:SS
				dr[ "subject" ] = ftana.get_Item(4);
				dr[ "reFwd" ]   = ftana.get_Item(2);     // Re Fwd
				dr[ "status" ]  = stt3[0];               // 送信状況
				dr[ "cause" ]   = stt3[2];               // 送信エラーであれば理由
				dr[ "reffer" ]  = ftana.get_Item(1);
				dr[ "object" ]  = stt3[1];               // sendObject(送りあずかり)内のファイル名
				dr[ "toAddr" ]  = ftana.get_Item(5);
				dr[ "from" ]    = ftana.get_Item(6);
				dr[ "stack" ]   = "";

				newDataTable.Rows.Add( dr );
				gridNum ++;
			}
			return( autoset );
		}
		
		/// <summary>
		/// Derives a send status from the pending path pend by checking which file exists, in this
		/// order. pend itself means on hold. pend with its extension swapped to mail.sent means
		/// sent, mail.txt means waiting, mail.z_txt means sending and mail.sendError means send
		/// error. fname gets the file found, or null when pend is null ("(UNKNOWN)") or no file
		/// exists (deleted); getSentFiles_preCheck drops lines with a null fname.
		/// </summary>
		private string getSentFiles_getStatus( string pend, out string fname, out string cause )
		{
			cause = "";
			if( pend == null ){
				fname = null;
				return( "(UNKNOWN)" );
			}
			
			if( KjFile.Exists( pend, false ) ){
				fname = pend;
				return( "保留中" );
			}
		
		
			string fileBase = KjFile.createFilename_swapExtension( pend, "mail.sent" );
			if( KjFile.Exists( fileBase, false ) ){
				fname = fileBase;
				return( "送信済" );
			}
				
				fileBase = KjFile.createFilename_swapExtension( pend, "mail.txt" );
				if( KjFile.Exists( fileBase, false ) ){
					fname = fileBase;
					return( "送信待ち" );
				}
					
					fileBase = KjFile.createFilename_swapExtension( pend, "mail.z_txt" );
					if( KjFile.Exists( fileBase, false ) ){
						fname = fileBase;
						return( "送信中" );
					}
						
						fileBase = KjFile.createFilename_swapExtension( pend, "mail.sendError" );
						if( KjFile.Exists( fileBase, false ) ){
							fname = fileBase;
							KjLog kLog = new KjLog( fname, false );

							// For an error file, the cause is the text after the first ':' on the
							// first line starting with "// Error:", trimmed of blanks: "// Error:
							// host refused" gives "host refused".
							StringUtil su = kLog.readFile_flags( KjLog.rMode.RETURN_ORIGINAL
													   | KjLog.rMode.ADDNLCHARTOEMPTYLINE 
													   | KjLog.rMode.PERMIT_FLCR );
							fileBase = su.get_startsWith( "// Error:", false );
							KjString kStr = new KjString( fileBase );
							if( kStr.Divide( ":", null ) ){
								kStr.useLatter();
								kStr.Trim( "", ' ' );
								cause = kStr.ToString();
							}
							
							return( "送信エラー" );
						}
							
							// どの状態のファイルも見つからない.
							fname = null;
							return( "削除済" );
					

		}
		//
		// ポップアップメッセージの表示
		//
		public void popUpMessage( string mess, string key )
		{
			// Shows mess unless the registry flag popUpMessage.<key> is false; a missing flag
			// counts as true. Answering No stores false, so the message is not shown again for
			// that key.
			key = "popUpMessage." + key;

			DialogResult result;
			bool sw = true;

			_Reg.get_asBool( key, ref sw );
			if( sw == false )
				return;

			string message = mess + "\r\n\r\n";
			message = message + "次回もこのメッセージを表示しますか？\r\n";
			message = message + "表示する場合は「はい(Y)」を、\r\n";
			message = message + "表示しない場合は「いいえ(N)」を\r\n";
			message = message + "選択してください。";

			result = MessageBox.Show( message,
									  "Information",
									  MessageBoxButtons.YesNo,
									  MessageBoxIcon.Information );
			if( result == DialogResult.No ){
				_Reg.setBool( key, false );
			}
		}
		//
		// DefaultWebProxy の取得
		//
		public string get_defaultWebProxy( out int portNum )
		{
			portNum = 80;
			try{
				System.Net.IWebProxy webProxy = System.Net.WebRequest.DefaultWebProxy;

				Uri test = new Uri("http://www.google.com");
				Uri pxy = webProxy.GetProxy(test);

				KjString proxy = new KjString( pxy.AbsoluteUri );
				if( proxy.Divide( "://", null ) == false )
					return( null );
				proxy.useLatter();

				proxy.Trim( true, null, '/' );
				if( proxy.Divide( ":", null ) == false ){
					if( proxy.NOZLS )
						return( null );
					return( proxy.String );
				}

				// portNum keeps 80 if the port text fails strict conversion.
				KjString.convertToInt32_strict( proxy.DivLatter, ref portNum );
				proxy.useFormer();
				if( proxy.NOZLS )
					return( null );
				return( proxy.String );

			}catch{}
			return( null );
		}

		private void openFdialog_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
		{

		}
		//
		// 選択されたメールの情報を集める
		//
		private int getSourceInfo( ref StringUtil su, DataSet dSet,
								   out SSSutil sources, out int minIdx )
		{
			// Takes row indexes from the top of su. For each, it collects Num, source, reFwd and
			// size of that row of table 0 into sources, passing Num as the key to putNS_nM. minIdx
			// ends as the smallest index seen, or -1. Returns the member count su had on entry, or
			// 0 when su is empty or dSet is null; non-integer members are only logged.
			string bStr = "[getSourceInfo]";
			int k;
			int cnt = 0;

			sources = new SSSutil();
			int count = su.Length;
			minIdx = -1;

			if( count < 1 || dSet == null )
				return( 0 );

			KjDataSet kdt = new KjDataSet( dSet );

			for( k=0; k<count; k++ ){
				int num = su.getTopAsInteger( true, -1 );
				if( num != -1 ){
					if( minIdx == -1 || minIdx > num )
						minIdx = num;

					int key  = kdt.get_contentsInt( 0, num, "Num", -1 );
					string s = kdt.get_contentsStr( 0, num, "source", "" );
					string f = kdt.get_contentsStr( 0, num, "reFwd", "" );
					long   size = kdt.get_contentsLong( 0,num, "size", 0 );

					sources.putNS_nM( key, s, f, size.ToString() );
					cnt ++;
				}else{
					eLog( bStr + " getTopAsInteger() error", null );
				}
			}
			return( count );
		}
		//
		// Mail Deletion 本体
		//
		public string[] deleteSelectedMails( StringUtil su, 
										DataSet dSet, out int minIdx )
		{
			// Deletes the mails of the selected row indexes in su, and returns {status, message,
			// extra} with "OK" or "NG" first; minIdx reports the smallest selected row index. When
			// getIndex_cmp finds the IMAP4 marker ",::;" among the sources, the whole selection
			// goes to deleteSelectedMails_imap4, which also handles local files. Otherwise it goes
			// to deleteSelectedMails_pop3.
			string bStr = "[deleteSelectedMails]";
			string[] rStrs = new string[3];
			log( bStr + KjString.str_Enter );
			
			rStrs[0] = "NG";
			rStrs[1] = "";
			rStrs[2] = "";
			minIdx = -1;

			DEBUG();

			SSSutil sss = null;
			int cNum    = getSourceInfo( ref su, dSet, out sss, out minIdx );
			if( cNum < 1 ){
				rStrs[1] = " ? getSourceInfo()";
				return( rStrs );
			}
			
			if( sss.Su0.getIndex_cmp(",::;", StringUtil.cmpMode.FORWARD) != sss.Su0.NullIndex ){
				string[] ret = deleteSelectedMails_imap4( dSet, sss );
				if( ret[0].Equals( "NG" ) ){
					eLog( bStr + " " + ret[1] + " " + ret[2], null );
				}
				return( ret );
			}

			return( deleteSelectedMails_pop3( dSet, sss ) );
		}
		//
		// Mail Move 本体
		//
		public string[] moveSelectedMails( StringUtil su,
									DataSet dSet, string destDir, out int minIdx )
		{
			// Moves the selected rows' mails to destDir and returns {status, message, extra}.
			// Local targets are handled here: files are moved, and rows move from dSet into the
			// destination's dir_mailList.xml. A destination starting with ",::;" is an IMAP4
			// folder and is handed to moveSelectedMails_imap4.
			string bStr    = "[moveSelectedMails][→" + destDir + "]";
			string local   = null;
			string[] rStrs = new string[3];

			log( bStr + KjString.str_Enter );

			rStrs[0] = "NG";
			rStrs[1] = "";
			rStrs[2] = "";
			minIdx   = -1;

			DEBUG();

			if( KjString.isNOZLS( destDir ) ){
				rStrs[1] = "destDir NOZLS";
				return( rStrs );
			}

			// ごみ箱への移動かどうか
			bool trashMode;
			string trashDir = _form1.TrashDir;

			// Trash mode is on when destDir is the same directory as the form's trash directory.
			if( KjDir.isSameDirDir( trashDir, destDir ) ){
				trashMode = true;
			}else{
				trashMode = false;
			}
			log( bStr + " trashDir=\"" + trashDir + "\" trashMode=" + trashMode );

			bool   imap4Yes = false;
			string imap4Stat;
			Imap4util i4u = new Imap4util( _workDir );

			// With an IMAP4 server configured, the connection must exist or be created now.
			// Failing that, the move stops with NG before any row is touched.
			if( _form1.isImap4Server() ){
				if( _form1.Imap4Object == null ){
					imap4Stat = _form1.getImap4Instance( false );
					if( imap4Stat.StartsWith( "OK:" ) )
						imap4Yes = true;
					else{
						eLog( bStr + " Imap4 cannot connect!", null );
					}
				}else{
					imap4Yes = true;
				}

				if( imap4Yes == false ){
					rStrs[1] = "IMAP4サーバに接続できません";
					return( rStrs );
				}
			}

			DEBUG();

			// 選択されたメールの解析
			SSSutil sources = null;
			int cNum = getSourceInfo( ref su, dSet, out sources, out minIdx );
			if( cNum < 1 ){
				rStrs[1] = " ? getSourceInfo()";
				return( rStrs );
			}
		
			// "ごみ箱"への移動で、IMAP4のメールか受信フォルダのメールが含まれていれば
			// IMAP4サーバのごみ箱を移動先にする
			if( trashMode && imap4Yes ){
				// In trash mode with IMAP4, the destination becomes the server's trash folder,
				// ",::;delim,::;folder", if any source is an IMAP4 entry or lies in the server's
				// local fileDir (pop3.fileDir, else imap4.fileDir). If all sources are in local
				// sorting folders, the local trash is kept.
				string fileDir = _form1.ServConfig.getValue_ssC( "pop3.fileDir", null );
				if( fileDir == null )
					fileDir = _form1.ServConfig.getValue_ssC( "imap4.fileDir", null );
				if( fileDir != null ){
					int[]  cur       = null;
					bool   localOnly = true;
					string line;
					while( (line = sources.Su0.fetchNextLine( ref cur )) != null ){
						if( line.StartsWith( ",::;" ) || KjDir.isSameDir( line, fileDir ) ){
							localOnly = false;
							break;
						}
					}
					if( localOnly ){
						log( bStr + " すべてLocal振分けフォルダ" );
					}else{
						string[] trLine = i4u.getTrashDir( _form1.Imap4Object, true );
						if( trLine == null ){
							rStrs[1] = " i4u.getTrashDir() returned null";
							return( rStrs );
						}
						destDir = ",::;" + trLine[0] + ",::;" + trLine[1];
					}
				}
			}

			// imap4→ をまとめる
			if( destDir.StartsWith(",::;") )
				return( moveSelectedMails_imap4( dSet, destDir, sources ) );
				
			// それ以外を(Local→Local) 処理する
			int   i;

			KjDataSet kSet = new KjDataSet( dSet );

			DEBUG();
			// The destination list is created empty when it is missing, so moved rows have a list
			// to join.
			string  dest_listFname = destDir + "\\dir_mailList.xml";
			dest_listFname = KjLog.convert_Keywords( dest_listFname );

			if( KjFile.Exists( dest_listFname, false ) == false ){
				dest_listFname =
					create_mailListXmlFile( null, destDir, "dir_mailList", true );
			}

			KjDataSet nSet   = null;
			DataSet    dtSet2 = null;

			// If the list cannot be read, nSet stays null; files are still moved but no rows are
			// added at the destination.
			_form1.read_xml_dSet( dest_listFname,  1, ref dtSet2 );
			if( dtSet2 != null ){
				nSet = new KjDataSet( dtSet2 );
				nSet.log = _log;
			}

			if( nSet != null )
				log( bStr + " dtSet2 に移動先の用意完了."
							+ " dest_listFname=" + dest_listFname );

			DEBUG();

			// 移動しよう
			KjDataSet ddd = new KjDataSet( dSet );
			// sources is consumed from the top, and cur_num receives each entry's key, the row's
			// Num.
			for( i=0; i < cNum; i++ ){
				int cur_num = -1;
				string[] sNF3 = sources.getTop_nM( true, ref cur_num );
				string src    = sNF3[0];

				if( src == null )
					src = "";
				log( bStr
					 + "[KeyNum=" + cur_num + "] src=" + src + " size=" + sNF3[2] );

				// An IMAP4 source is first fetched into a local file, and that file is what gets
				// moved; a fetch failure skips the mail.
				if( src.StartsWith( ",::;" ) ) {
					string mailFile = _form1.getMailFile_imap4( src, 1 );
					if( mailFile.StartsWith( "NG:" ) )
						continue;
					local = KjFile.changeDir( mailFile, destDir );
					log( bStr + " local=" + local + "\" src=" + src );
				}else{
					local = KjFile.changeDir( src, destDir );
				}
				if( local.StartsWith( "NG:" ) ){
					eLog( bStr + " changeDir() NG, " + local, null );
					continue;
				}

				// The server copy is only queued here; delMails_exec after the loop runs for all
				// queued entries.
				if( src.StartsWith( ",::;" ) )
					i4u.delMails_add( src );

				if( local != null ){
					string lower = local.ToLower();
					// Equal paths (ignoring case) mean the file is already in destDir. Only in
					// trash mode is the row dropped then, and the file is deleted when
					// PopImapMailDelete_regIt returns -3.
					if( lower.Equals( src.ToLower() ) ){
						if( trashMode ){
							int poppo = _form1.PopImapMailDelete_regIt( src );
							if( poppo == -3 )
								KjFile.Delete( src );
							kSet.removeRow_byKey( 0, cur_num );
						}
					}else{
						// For a real move, the source is registered as deleted, the row is
						// imported into the destination set with its new path, and then it is
						// removed here.
						_form1.PopImapMailDelete_regIt( src );
						DataRow kRow    = kSet.getRow_byKey( 0, cur_num );

						if( nSet != null ){
							int     lvID    = nSet.importRow( kRow, 0, true );
							nSet.set_contents( 0, lvID, "source", local );
						}
						string rets = kSet.removeRow_byKey( 0, cur_num );

						log( bStr 
							 + " key=" + cur_num + "のRow削除, " + rets );
					}
				}
			}
			if( imap4Yes )
                i4u.delMails_exec( _form1.Imap4Object );

			// 変更を適用する
			if( nSet != null && nSet.writeXmlFile( 0,
								   dest_listFname, 
								  "UTF-8") == false){
				// A list that failed to save is deleted, so the next move into this folder
				// rebuilds it from the .dat files instead of reading a stale one.
				KjFile.Delete( dest_listFname );
			}
			DEBUG();

			rStrs[0] = "OK";
			rStrs[1] = cNum + "件移動しました。";

			return( rStrs );
		}
		//
		// IMAP4 のごみ箱とマッチしているか？
		//
		public bool is_imap4TrashDir( Imap4 i4, string source,
									   out string trashDelim, out string trashDir )
		{
			// Tells whether an IMAP4 source (fields separated by ",::;") sits in the server's
			// trash folder, by comparing field 1 of source. With a live connection i4, the trash
			// delimiter and folder come from the server and are returned through the outs. Without
			// one, field 2 of the configured trash entry is compared and the outs stay null.
			// Non-IMAP4 sources return false.
			string[] specialDirs = null;
			trashDelim    = null;
			trashDir      = null;

			if( source.StartsWith( ",::;" ) ){
				StringUtil sUtil = new StringUtil( null, 0 );
				sUtil.split_byString( source, ",::;", false, null );

				if( sUtil.isNOZLS( 1 ) )
					return( false );
					
				Imap4util i4u = new Imap4util( _workDir );

				// The while runs at most once; it works as an if that can return early.
				while( i4 != null ){
					specialDirs = i4u.getTrashDir( i4, true );
					if( specialDirs == null )
						return( false );

					trashDelim = specialDirs[0];
					trashDir   = specialDirs[1];

					if( trashDir.Equals( sUtil.get_Item(1) ) )
						return( true );
					return( false );
				}

				// i4 == null 時は、configを参考に。
				specialDirs = i4u.get_imap4ConfigTrashDir( _form1.ServConfig );
				if( specialDirs == null ){
					eLog( "[is_imap4TrashDir] get_imap4TrashDir() returned null", null );
					return( false );
				}
				if( sUtil.get_Item(1).Equals( specialDirs[2] ) ){
					return( true );
				}
			}

			return( false );
		}
		//
		// POP3のサーバ側のMail削除本体
		//
		public string[] deleteSelectedMails_pop3( DataSet dSet, SSSutil sourcesSSS )
		{
			// Deletes local mail files for each source line, where one line may list several files
			// separated by ",::;". A line that deletes nothing counts as NG, and the result is NG
			// only when no file at all was deleted.
			string bStr     = "[deleteSelectedMails_pop3]";
			int    i;
			string[] rStrs  = new string[3];

			log( bStr + KjString.str_Enter );

			string[] sources = sourcesSSS.Su0.asStringArray;
			KjDataSet dtSet  = new KjDataSet( dSet );

			int   ret_ngCnt    = 0;
			int   ret_okCnt    = 0;

			for( i=0; i < sources.Length; i++ ){
				int ct = i + 1;
				log( bStr 
					+ "[" + ct + "/" + sources.Length 
					+ "] Let's delete it. \"" + sources[i] + "\"" );

				if( KjString.notNOZLS( sources[i] ) ){
					int delCt = deleteSelectedMails_imap4Pop3_sub2( dtSet,
																	 sources[i],
																	 sourcesSSS );
					if( delCt < 1 )
						ret_ngCnt ++;
					ret_okCnt += delCt;
				}
			}
			if( ret_okCnt < 1 ){
				rStrs[0] = "NG";
				rStrs[1] = "All/Some mails CANNOT be deleted";
				rStrs[2] = "";
				return( rStrs );
			}
	
			rStrs[0] = "OK";
			rStrs[1] = ret_okCnt + " files deleted, NG " + ret_ngCnt + " files";
			rStrs[2] = "";
			return( rStrs );

		}
		//
		// IMAP4サーバ側での メール削除本体
		//
		public string[] deleteSelectedMails_imap4( DataSet dSet, SSSutil sourcesSSS )
		{
			// Deletes the selection on the server and locally. pack_sources groups the sources.
			// IMAP4 groups are deleted with deleteMails and their rows removed. Local entries have
			// their rows removed, and files still on disk are handed to the shell delete in one
			// batch. A server timeout stops the loop and is reported in element 2 as
			// "NG:TIMEOUT:".
			string   ret;
			int      i;
			string[] rStrs = new string[3];

			string bStr    = "[deleteSelectedMails_imap4]";
			log( bStr + " Enter." );

			Imap4util i4u   = new Imap4util( _workDir );
			i4u.Log         = _log;

			string[] sources0 = sourcesSSS.Su0.asStringArray;
			string[] sources  = i4u.pack_sources( sources0 );

			if( sources == null || sources.Length < 1 ){
				ret = "sources[] is null or zeroLength";
				eLog( bStr + ret, null );
				rStrs[0] = "NG";
				rStrs[1] = ret;
				rStrs[2] = "";
				return( rStrs );
			}

			KjDataSet dtSet  = new KjDataSet( dSet );

			// Server情報の取得
			Imap4 i4         = _form1.Imap4Object;
			if( i4 == null ){
				ret = _form1.getImap4Instance( false );
				i4  = _form1.Imap4Object;

				if( i4 == null ){
					rStrs[0] = "NG";
					rStrs[1] = ret;
					if( ret.StartsWith( "NG:TIMEOUT:" ) )
						rStrs[2] = ret;
					else
						rStrs[2] = "";
					return( rStrs );
				}
			}

			// The selected mailbox is released before deleting; an NG here aborts with nothing
			// deleted.
			ret = i4.unSelect( 30000 );
			if( ret.StartsWith( "NG:" ) ){
				rStrs[0] = "NG";
				rStrs[1] = ret;
				if( ret.StartsWith( "NG:TIMEOUT:" ) )
					rStrs[2] = ret;
				else
					rStrs[2] = "";
				return( rStrs );
			}
			
			StringUtil sput  = new StringUtil( null, 0 );
			int ret_ngCnt    = 0;
			int ret_okCnt    = 0;

			bool timeoutYes  = false;

			for( i=0; i < sources.Length; i++ ){
				int ct = i + 1;

				log( bStr
					+ "[" + ct + "/" + sources.Length
					+ "] Let's delete it. \"" + sources[i] + "\"" );

				if( sources[i].StartsWith( ",::;" ) ){
					KjString kStr = new KjString( sources[i] );
					ret = i4u.deleteMails( i4, sources[i] );

					if( ret.StartsWith( "NG:" ) ){
						string[] msgs = { bStr, " \"", ret, "\" at deleteMails() ", sources[i] };
						eLog( String.Concat( msgs ), null );
						ret_ngCnt ++;
						if( ret.StartsWith( "NG:TIMEOUT:" ) ){
							timeoutYes = true; 
							break;
						}
						continue;
					}

					ret_okCnt ++;
					deleteSelectedMails_imap4Pop3_sub( dtSet,
													   sources[i],
													   sourcesSSS );
				}else if( KjString.notNOZLS( sources[i] ) ){
					deleteSelectedMails_imap4Pop3_sub2( dtSet, sources[i],
														sourcesSSS );
					// Files that sub2 left on disk are gathered for one shell delete call; the
					// rest count as done.
					if( KjFile.Exists( sources[i], false ) )
						sput.put( sources[i] );
					else
						ret_okCnt ++;
				}
			}
			if( sput.Length > 0 ){
				ShellFile sh  = new ShellFile( _form1.Handle );
				RenleLor.ShellFile.ShFileOper sf = sh.getParam_Delete( sput );
				// SHFileOperation returns 0 on success, so the whole batch counts as OK or as NG
				// together.
				if( RenleLor.ShellFile.SHFileOperation( ref sf ) == 0 ){
					ret_okCnt += sput.Length;
				}else{
					ret_ngCnt += sput.Length;
				}
			}


			if( ret_okCnt < 1 ){
				rStrs[0] = "NG";
				rStrs[1] = "All mails CANNOT be copied";
				if( timeoutYes )
					rStrs[2] = "NG:TIMEOUT:";
				else
					rStrs[2] = "";

				return( rStrs );
			}

			// The mailbox is released here only on the success path.
			i4.unSelect( 3000 );				// 選択をやめる
			
			rStrs[0] = "OK";
			rStrs[1] = "OK " + ret_okCnt + " files, " + "NG " + ret_ngCnt + " files";
			if( timeoutYes )
				rStrs[2] = "NG:TIMEOUT:";
			else
				rStrs[2] = "";
			return( rStrs );
		}
		// dtSet の該当する行が見つかれば
		//   削除される
		private int deleteSelectedMails_imap4Pop3_sub( KjDataSet dtSet, 
														  string mailId, 
														  SSSutil sourceInfo )
		{
			// Removes the rows of one IMAP4 source group. mailId has the shape
			// ",::;a,::;b,::;c,::;uids", with a comma-separated UID list in field 4. Each UID is
			// joined back onto the first three fields to rebuild a single-mail source text, which
			// is then looked up in sourceInfo. Returns the number of rows removed.
			string  bStr    = "[deleteSelectedMails_imap4Pop3_sub]";
			string  tmp;
			string  head    = "";
			int     ct      = 0;
			string  uidlStr = null;
			int     i;

			if( KjString.isNOZLS( mailId ) )
				return( 0 );

			// 処分対象が Imap4 かどうか
			if( mailId.StartsWith( ",::;" ) == false )
				return( 0 );

			StringUtil su   = new StringUtil( null, 0 );
			su.split_byString( mailId, ",::;", true, "" );
			uidlStr = su.get_Item(4);
			if( KjString.isNOZLS( uidlStr ) )
				return( 0 );

			// For ",::;x,::;INBOX,::;77,::;5,6" the head is ",::;x,::;INBOX,::;77,::;", and the
			// lookups are for that head plus "5" and plus "6".
			head      = ",::;" + su.get_Item(1)
					  + ",::;" + su.get_Item(2)
					  + ",::;" + su.get_Item(3)
					  + ",::;";

			StringUtil su2  = new StringUtil( null, 0 );
			int tCt = su2.split_byChar_noEsc( uidlStr, ',', false );

			for( i=0; i < tCt; i ++ ){
				if( su2.isNOZLS( i ) )
					continue;

				tmp        = head + su2.get_Item(i);
				// The position found in sourceInfo.Su0 is used directly as the row key for
				// removeRow_byKey.
				int  index = sourceInfo.Su0.getIndex( tmp );

				if( index == sourceInfo.Su0.NullIndex ){
					eLog( bStr + " UID is NOT found in sourceInfo! tmp="
									+ tmp, null );
					continue;
				}

				string fileN;
				// Any locally cached copy of the mail is deleted before its row goes.
				if( _form1.getMailFile_imap4Local( tmp, out fileN ) ){
					KjFile.Delete( fileN );
					log( bStr + " Deleted local cash of "
								+ tmp + " \"" + fileN + "\" " );
				}

				string rets = dtSet.removeRow_byKey( 0, index );
				if( rets.StartsWith( "OK:" ) ){
					log( bStr + " Deleted row key=" + index
								+ ", tmp=\"" + tmp + "\"" );
					ct ++;
					continue;
				}
				eLog( bStr + " ? removeRow_byKey() " + rets
					  + " tmp=" + tmp, null );
			}
			return( ct );
		}
		// dtSet の該当する行が見つかれば
		//   削除される
		private int deleteSelectedMails_imap4Pop3_sub2( KjDataSet dtSet,
														string fnames,
														SSSutil sourceInfo )
		{
			// Removes rows and files for the local paths in fnames, separated by ",::;". Each path
			// is found in sourceInfo ignoring case and the row at that key is removed. Only after
			// that is the file deleted and registered with the form. Returns the number of rows
			// removed.
			string  bStr    = "[deleteSelectedMails_imap4Pop3_sub2]";
			string  fname   = "";
			int     ct      = 0;
			int     i;

			log( bStr + " Enter. fnames=" + fnames );

			if( KjString.isNOZLS( fnames ) )
				return( 0 );

			StringUtil su   = new StringUtil( null, 0 );
			su.split_byString( fnames, ",::;" );
			int count = su.Length;

			for( i=0; i < count; i ++ ){
				if( su.isNOZLS( i ) )
					continue;

				fname      = su.get_Item(i);
				int  index = sourceInfo.Su0.getIndex_igC( fname );
				if( index == sourceInfo.Su0.NullIndex ){
					eLog( bStr + " file NOT found in sourceInfo! fname="
					  + fname, null );
					continue;
				}

				string rets = dtSet.removeRow_byKey( 0, index );
				if( rets.StartsWith( "OK:" ) ){
					ct ++;
					KjFile.Delete( fname );
					int     polledId = _form1.PopImapMailDelete_regIt( fname );
					log( bStr + " Deleted row key=" + index
								+ ", fname=\"" + fname + "\"  廃棄通番=" + polledId );
					continue;
				}
				eLog( bStr + " ? removeRow_byKey() " + rets
					  + " fname=" + fname, null );
			}

			return( ct );
		}
		// IMAP4サーバ側へのメール移動本体
		//  destDir は ",::;" で始まるサーバ側のディレクトリ名
		//  (",::;" が無ければ付け足す)
		public string[] moveSelectedMails_imap4( DataSet dSet, string destDir,
												 SSSutil sourcesSSS )
		{
			// Moves the selection into the IMAP4 folder destDir. Server-side sources are moved
			// with moveMails, or deleted when they are already in that folder and it is the trash.
			// Local files are uploaded with \seen, plus \answered when their reFwd contains "Re:".
			// Rows of moved mails are removed from dSet. The result is NG only when nothing
			// succeeded, with "NG:TIMEOUT:" in element 2 after a timeout.
			string       ret;
			int          i;
			string[]     rStrs  = new string[3];

			string bStr         = "[moveSelectedMails_imap4][→" + destDir + "]";
			log( bStr + " Enter." );

			Imap4util i4u       = new Imap4util( _workDir );
			i4u.Log             = _log;

			if( KjString.isNOZLS( destDir ) ){
				ret = "destDir is null or bad format: " + destDir;
				eLog( bStr + ret, null );
				rStrs[0] = "NG";
				rStrs[1] = ret;
				rStrs[2] = "";
				return( rStrs );
			}else{
				// A bare folder name gets the marker in front, so "Archive" becomes ",::;Archive".
				if( destDir.StartsWith(",::;") == false )
					destDir = ",::;" + destDir;
			}

			string[] sources0   = sourcesSSS.Su0.asStringArray;
			string[] sources    = i4u.pack_sources( sources0 );

			if( sources == null || sources.Length < 1 ){
				ret = "sources[] is null or zeroLength";
				eLog( bStr + ret, null );
				rStrs[0] = "NG";
				rStrs[1] = ret;
				rStrs[2] = "";
				return( rStrs );
			}

			KjDataSet dtSet  = new KjDataSet( dSet );

			// Server情報の取得
			Imap4 i4         = _form1.Imap4Object;
			if( i4 == null ){
				ret = _form1.getImap4Instance( false );
				i4  = _form1.Imap4Object;

				if( i4 == null ){
					rStrs[0] = "NG";
					rStrs[1] = ret;
					if( ret.StartsWith( "NG:TIMEOUT:" ) )
						rStrs[2] = ret;
					else
						rStrs[2] = "";
					return( rStrs );
				}
			}

			// destDir を分解する

			StringUtil dest = new StringUtil( null, 0 );
			dest.split_byString( destDir, ",::;", true, "" );
			// The destination needs the delimiter and folder in fields 1 and 2. A two-field form
			// such as ",::;Archive" is rebuilt with an empty field 1 and the folder in field 2;
			// fewer fields is an error. The while runs once.
			while( dest.Length < 3 ){
				if( dest.Length == 2 ){
					ret = dest.get_Item(1);
					dest = new StringUtil( null, 0 );
					dest.putNS( 1, "" );
					dest.putNS( 2, ret );
					break;
				}
				rStrs[0] = "NG";
				rStrs[1] = "ds.Length error, destDir? destDir=" + destDir;
				rStrs[2] = "";
				return( rStrs );
			}

			ret = i4.unSelect( 10000 );
			if( ret.StartsWith( "NG:" ) ){
				rStrs[0] = "NG";
				rStrs[1] = ret;
				if( ret.StartsWith( "NG:TIMEOUT:" ) )
					rStrs[2] = ret;
				else
					rStrs[2] = "";
				return( rStrs );
			}

			SSSutil          loadSSS    = new SSSutil();
			
			int ret_ngCnt    = 0;
			int ret_okCnt    = 0;
			string[] n_set   = null;

			bool timeoutYes  = false;

			for( i=0; i < sources.Length; i++ ){
				int ct = i + 1;

				log( bStr
					+ "[" + ct + "/" + sources.Length
					+ "] Let's move it. \"" + sources[i] + "\"" );

				if( sources[i].StartsWith( ",::;" ) ){
					StringUtil ss = new StringUtil( null, 0 );
					ss.split_byString( sources[i], ",::;", true, "" );

					// A mail already in the destination folder is deleted on the server when that
					// folder is the trash; elsewhere nothing needs doing and it counts as OK.
					if( ss.isEquals( 2, dest.get_Item(2) ) ){
						if( ss.isEquals( 2, i4.TrashBox ) ){
							log( bStr + " " + ss.get_Item(2) + " Trash directory" );
							ret = i4u.deleteMails( i4, sources[i] );
							if( ret.StartsWith( "NG:" ) ){
								ret_ngCnt ++;
								if( ret.StartsWith( "NG:TIMEOUT:" ) ){
									timeoutYes = true; 
									break;
								}
							}else{
								ret_okCnt ++;
								moveSelectedMails_imap4_sub( dtSet,
															 ss.get_Item(4),
															 sourcesSSS );
							}
							continue;
						}
						ret_okCnt ++;
						log( bStr + " " + ss.get_Item(2) 
									+ " is same directory" );
						continue;
					}
					// Field 3 is passed as a long (default -1), together with the source folder,
					// the UID list and the destination folder.
					ret = i4u.moveMails( i4,
										ss.get_Item(2),
										ss.getAsLong( 3, -1 ),
										ss.get_Item(4),
										dest.get_Item(2) );

					if( ret.StartsWith( "NG:" ) ){
						string[] msgs = { bStr, " \"", ret, "\", ",
											ss.get_Item(1), ",", ss.get_Item(3),
											" → ", dest.get_Item(2) };
						eLog( String.Concat( msgs ), null );
						ret_ngCnt ++;
						if( ret.StartsWith( "NG:TIMEOUT:" ) ){
							timeoutYes = true; 
							break;
						}
						continue;
					}
					ret_okCnt ++;

					moveSelectedMails_imap4_sub( dtSet,
												 ss.get_Item(4),
												 sourcesSSS );
				}else{
					n_set     = null;

					// A local source is looked up by its text to get the row's reFwd value, which
					// decides the flags; the while runs at most once.
					sourcesSSS.get_byV0_nM( sources[i], ref n_set );
					string   flags = "\\seen";
					while( n_set != null ){
						if( n_set[1].IndexOf( "Re:" ) >= 0 ){
							if( flags.Length > 0 ) flags = flags + " ";
							flags = flags + "\\answered";
						}
						loadSSS.put_nM( n_set[0], flags, null );
						break;
					}
				}
			}

			int loadCount = loadSSS.Length;
			if( loadCount > 0 ){
				log( bStr + " " + loadCount + " upload files." );

				StringUtil retSu = i4u.uploadMails( ref i4,
													_form1.ServConfig,
													ref loadSSS,
													destDir );

				// retSu carries an error text at index -1 and one entry per file with an end code;
				// code 1 counts as OK and 0 as NG.
				if( (ret = retSu.getString( -1 )) != null ){
					eLog( bStr + " uploadMails() error, " + ret, null );
				}
				ret_okCnt += retSu.countN( 1 );
				ret_ngCnt += retSu.countN( 0 );

				int     status;
				while( true ){
					ret = null;
					status = retSu.getTop( ref ret, true );
					if( status == retSu.NullIndex || ret == null )
						break;

					log( bStr + " \"" + ret + "\" endCode=" + status );
					// Only uploads with code 1 have their rows removed and their local files moved
					// to the trash.
					if( status == 1 ){
						moveSelectedMails_imap4_sub2( dtSet, ret, sourcesSSS );
					}
				}
			}

			if( ret_okCnt < 1 ){
				rStrs[0] = "NG";
				rStrs[1] = "All mails CANNOT be copied";
				if( timeoutYes )
					rStrs[2] = "NG:TIMEOUT:";
				else
					rStrs[2] = "";

				return( rStrs );
			}
		
			i4.unSelect( 5000 );				// 選択をやめる
			rStrs[0] = "OK";
			rStrs[1] = "OK " + ret_okCnt + " commands, "
							+ "NG " + ret_ngCnt + " commands";
			if( timeoutYes )
				rStrs[2] = "NG:TIMEOUT:";
			else
				rStrs[2] = "";

			return( rStrs );
		}
		// dtSet の該当する行が見つかれば
		//   削除される
		private int moveSelectedMails_imap4_sub( KjDataSet dtSet, string uids,
													SSSutil sourceInfo )
		{
			// Removes rows for the UIDs in uids, which may be a bare comma list or a full ",::;"
			// source whose field 4 holds that list. Each UID is matched to the source line ending
			// in ",::;<uid>", its local cache is deleted and its row removed. Returns the count.
			string  tmp;
			int     ct    = 0;
			int     i;
			string  bStr = "[moveSelectedMails_imap4_sub]";

			if( KjString.isNOZLS( uids ) )
				return( 0 );

			if( uids.StartsWith( ",::;" ) ){
				log( bStr + " SMVU-s/SMVU-m style. \"" + uids + "\"" );
				StringUtil su = new StringUtil( null, 0 );

				su.split_byString( uids, ",::;", true, "" );
				uids = su.get_Item(4);
				if( KjString.isNOZLS( uids ) )
					return( 0 ); 
			}

			StringUtil su2   = new StringUtil( null, 0 );
			int tCt = su2.split_byChar_noEsc( uids, ',', false );

			for( i=0; i < tCt; i ++ ){
				if( su2.isNOZLS( i ) )
					continue;

				tmp        = ",::;" + su2.get_Item(i);
				string findTmp = null;
				int  index = sourceInfo.Su0.get_endsWith( tmp, ref findTmp, false );

				if( index == sourceInfo.Su0.NullIndex || findTmp == null){
					eLog( bStr + " UID is NOT found in sourceInfo! tmp="
									+ tmp, null );
					continue;
				}
		
				string fileN;
				if( _form1.getMailFile_imap4Local( findTmp, out fileN ) ){
					KjFile.Delete( fileN );
					log( bStr + " Deleted local cash of "
								+ su2.get_Item(i) + " \"" + fileN + "\" " );
				}

				string rets = dtSet.removeRow_byKey( 0, index );
				if( rets.StartsWith( "OK:" ) ){
					log( bStr + " Deleted row key=" + index
								+ ", tmp2=\"" + findTmp + "\"" );
					ct ++;
					continue;
				}
				eLog( bStr + " ? removeRow_byKey() " + rets
					  + " tmp=" + tmp, null );
			}
			return( ct );
		}
		// dtSet の該当する行が見つかれば
		//   削除される
		private int moveSelectedMails_imap4_sub2( KjDataSet dtSet, string fnames,
												 SSSutil sourceInfo )
		{
			// Runs after a successful upload. For each file it removes the row, moves the local
			// file into the form's trash directory and registers it as deleted. If the file move
			// fails after the row is removed, the failure is logged and the file is not counted.
			string  bStr    = "[moveSelectedMails_imap4_sub2]";
			string  fname   = "";
			int     ct      = 0;
			int     i;

			log( bStr + " Enter. fnames=" + fnames );

			if( KjString.isNOZLS( fnames ) )
				return( 0 );

			StringUtil su   = new StringUtil( null, 0 );
			su.split_byString( fnames, ",::;" );
			int count = su.Length;
			string trashDir = _form1.TrashDir;
			
			for( i=0; i < count; i ++ ){
				if( su.isNOZLS( i ) )
					continue;

				fname      = su.get_Item(i);
				int  index = sourceInfo.Su0.getIndex_igC( fname );
				if( index == sourceInfo.Su0.NullIndex ){
					eLog( bStr + " file NOT found in sourceInfo! fname="
					  + fname, null );
					continue;
				}

				string rets = dtSet.removeRow_byKey( 0, index );
				if( rets.StartsWith( "OK:" ) ){
					string moved = KjFile.changeDir( fname, trashDir );
					if( moved.StartsWith( "NG:" ) ){
						eLog( bStr + " changeDir() NG. " + moved, null );
						continue;
					}
					int     polledId = _form1.PopImapMailDelete_regIt( fname );
					log( bStr + " Deleted row key=" + index
								+ ", fname=\"" + fname 
								+ "\" → \"" + moved
								+ "\" 廃棄通番=" + polledId );
					ct ++;
					continue;
				}
				eLog( bStr + " ? removeRow_byKey() " + rets
					  + " fname=" + fname, null );
			}

			return( ct );
		}
		// Move IMAP4 一つだけ
		public string[] moveSelectedMail_imap4( DataSet dSet, 
												 string destDir, 
												 string source,
												 int    num,
												 string reFwd )
		{
			// Wraps one mail into a source set keyed by num, with its reFwd and a size of "0",
			// then runs the same path as a multi-mail IMAP4 move.
			SSSutil sourcesSSS = new SSSutil();
			sourcesSSS.putNS_nM( num, source, reFwd, "0" );
			return( moveSelectedMails_imap4( dSet, destDir, sourcesSSS ) );
		}
		private void DEBUG()
		{
			_form1.DEBUG();
		}
		//
		// 設定ファイルから "dir.mailBox:" の一覧を集める
		//
		public SSSutil collect_mailBox( StringUtil cfg )
		{
			// Collects sorting folders from the lines that collect_xxxWith picks for
			// "dir.mailBox:" in cfg, or in ctrl\ElvaTo.cfg when cfg is null. The value "Work ;
			// C:\Mail\Work" gives the name "Work" and the path "c:\mail\work"; the name is
			// everything before the last ';'. Lines with no ';', an empty part or a missing
			// directory are logged with error codes 1 to 4 and skipped. Returns null when the file
			// is missing or has no such lines.
			string     dirName = "";
			string     dirPath = "";
			SSSutil    sss     = new SSSutil();
			StringUtil lines   = new StringUtil( null, 0 );

			if( cfg == null ){
				KjLog cLog = new KjLog( _form1.CtrlDir + "\\ElvaTo.cfg", false );
				cfg = cLog.readFile_flags( KjLog.rMode.RETURN_ORIGINAL
										   | KjLog.rMode.ADDNLCHARTOEMPTYLINE 
										   | KjLog.rMode.PERMIT_FLCR );
				cLog = null;
				if( cfg == null )
					return null;
			}

			cfg.collect_xxxWith( ref lines, "dir.mailBox:", 32769 );
			if( lines.Length < 1 ){
				log( "[collect_mailBox] No lines in cfg, \"dir.mailBox\" " );
				return null;
			}

			string line;
			while( (line = lines.getTop( true )) != null ){
				KjString kStr    = new KjString( line );
				int      errCode = 999;

				// The inner while is a breakable block: each check sets errCode and breaks, and
				// errCode 0 means the folder was added.
				while( kStr.Divide( ":", null ) ){
					kStr.useLatter();
					kStr.Trim( (string)null, new char[]{ ' ', '\t' } );
					kStr.Trim_byPairOnce( '"', '"', null );
					log( "[collect_mailBox] Got config collections \"" + kStr.ToString() + "\" " );

					if( kStr.LastDivide( ";", null ) == false ){
						errCode = 1;
						break;
					}
					if( kStr.isNOZLS_divFormer ){
						errCode = 2;
						break;
					}
					if( kStr.isNOZLS_divLatter ){
						errCode = 3;
						break;
					}

					dirName = kStr.DivFormer;
					dirName = dirName.Trim();
					dirPath = kStr.DivLatter;
					dirPath = dirPath.Trim();
					// The path is stored lower-cased in both the second and third slots.
					dirPath = dirPath.ToLower();
					dirPath = KjLog.convert_Keywords( dirPath );

					log( "[collect_mailBox] checking mBox \"" + dirPath + "\"..." );
					if( KjDir.Exists( dirPath, true ) == false ){
						eLog( "[collect_mailBox] 無効なdirectory \"" + dirPath + "\"", null );
						errCode = 4;
						break;
					}

					sss.put_nM( dirName, dirPath, dirPath.ToLower() );
					errCode = 0;
					break;
				}
				if( errCode != 0 ){
					eLog( "[collect_mailBox] Regi Error " + errCode
						  + ", dirName=\"" + dirName + "\" dirPath=\"" + dirPath + "\"", null );
				}
			}
			return sss;
		}
		//
		// html を開くアプリケーションが無ければ、Webブラウザを設定する
		//
		public void checkBrowser( string url )
		{
			// Makes sure some application opens HTML. If the application associated with url (or
			// "dummy.html") exists, nothing changes. Otherwise the executable found for the
			// browser-choice help page becomes the html association, resolved through a .lnk
			// shortcut when it is one. Any exception is swallowed.
			try{
				string fname;
				if( url == null )
					fname = "dummy.html";
				else
					fname = url;

				string app = _form1.Colors.plMngr.ExtRel.getApplicationPath( fname, null, out fname );
				if( KjFile.Exists( app, true ) )
					return;

				app = ExtRelations.findExecutable( _form1.HelpDir + "\\install_chooseWebBrowser.html" );
				// A shortcut is replaced by its target only when the target file exists.
				if( app.EndsWith( ".lnk", StringComparison.OrdinalIgnoreCase ) ){
					IWshRuntimeLibrary.WshShell shell = new IWshRuntimeLibrary.WshShellClass();
					IWshRuntimeLibrary.IWshShortcut shortcut =
						(IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut( app );
					string target = shortcut.TargetPath;
					if( KjFile.Exists( target, false ) )
						app = target;
				}

				_form1.Colors.plMngr.ExtRel.changeApplicationInfo( "html", app, "" );
			}catch{}
		}

		// 設定ファイルのローカル時刻オフセット
		public string LocalTime {
			// Returns the configured RenvoTix.mail.localTime as a string starting with '+' or '-',
			// defaulting to the machine's local offset; a zone name is converted to such an
			// offset. The result is cached after the first read.
			get{
				if( _localTime != null )
					return( _localTime );

				string lt = _cfg.getValue_wM( 
							"RenvoTix.mail.localTime", 
							KjTime.LocalTimeOffset
					);

				// The first character decides: anything other than a sign is taken as a zone name
				// to convert.
				if( lt[0] != '+' && lt[0] != '-' )
					lt = KjTime.convTime_tZoneToOffstr( lt, KjTime.LocalTimeOffset );
				_localTime = lt;
				return( lt );
			}
			set{
				// The setter writes the line to the configuration and updates the cache, so later
				// reads skip the conversion above.
				_form1.ConfigEditor.replaceOneLine(
						"RenvoTix.mail.localTime",
						value,
						true
				);
				_localTime = value;
			}
		}
		// タイムゾーンオフセット (分単位)
		public int TimezoneOffset {
			// Converts LocalTime "+hhmm" into minutes with the sign flipped. "+0900" gives 9*60 =
			// 540 and returns -540; "-0530" gives 330, made -330, and returns 330. Unparsable
			// hours fall back to 9 and unparsable minutes to 0.
			get{
				int ts = 9;
				KjString.convToInteger32( LocalTime.Substring( 1, 2 ) , ref ts );
				int tm = 0;
				KjString.convToInteger32( LocalTime.Substring( 3, 2 ) , ref tm );
				tm += ts * 60;
				if( LocalTime[0] == '-' )
					tm = -tm;
				return( -tm );
			}
		}

		/// <summary>
		/// Reads clientNumber. If none is stored, it creates a random value from 256 to 268435454
		/// and stores it under both clientNumber and ralugerNumber before returning it. Returns -1
		/// if either write fails.
		/// </summary>
		public int ClientNumber {
			get{
				int cNum = get_ClieInfo( "clientNumber", -1 );
				if( cNum < 0 ){
					Random r = new Random();
					int rr = r.Next( 1<<8, (1<<28) - 1 );
					if( set_ClieInfo( "clientNumber", rr ) == false )
						return( -1 );
					if( set_ClieInfo( "ralugerNumber", rr ) == false )
						return( -1 );
					return( rr );
				}
				return( cNum );
			}
		}

		/// <summary>
		/// Read and written through the same per-key files as ClientNumber; -1 when absent.
		/// </summary>
		public int RalugerNumber {
			get{ return( get_ClieInfo( "ralugerNumber", -1 ) ); }
			set{ set_ClieInfo( "ralugerNumber", value ); }
		}

		/// <summary>
		/// True only when a client number exists and the stored ralugerNumber equals culc_xNum of
		/// it.
		/// </summary>
		public bool RegularUser {
			get{
				int cNum = ClientNumber;
				if( cNum < 0 )
					return( false );
				if( RalugerNumber == culc_xNum( cNum ) )
					return( true );
				return( false );
			}
		}

		/// <summary>
		/// Complements Int32.MaxValue - cNum and rotates the result left by 7 bits. The arithmetic
		/// shift by 25 with mask 127 picks the top 7 bits, and the shift by 7 leaves room for them
		/// at the bottom. For cNum 256: 0x7FFFFEFF complemented is 0x80000100, whose top bits are
		/// 64; shifted it is 0x00008000, giving 0x8040 = 32832.
		/// </summary>
		public int culc_xNum( int cNum )
		{
			int k  = ( Int32.MaxValue - cNum );
			k = ~k;
			int x  = k;
			x >>= 25;
			x &= 127;
			k <<= 7;
			k |= x;	// 7bit 左回転
			return( k );	
		}

		/// <summary>
		/// Per-user application data folder, made of fixed subfolders under KjDir.AppDataDir.
		/// </summary>
		public static string UserAppDataDir {
			get{ return( KjDir.AppDataDir + @"\JTC\Proserpine" ); }
		}

		/// <summary>
		/// Folder holding the per-key value files used by get_ClieInfo and set_ClieInfo.
		/// </summary>
		public static string ValkyrjaDir {
			get{ return( UserAppDataDir + @"\valkyrja" ); }
		}

		// key で指定された情報を読む
		public int get_ClieInfo( string key, int def )
		{
			// Reads the value stored for key. The file name is simpleEncrypt(key) plus a fixed
			// extension under ValkyrjaDir, and the content is decoded with Rossa before strict
			// integer parsing; def is returned when the text does not parse. Locking _valkyrja
			// keeps reads from overlapping writes by set_ClieInfo in this instance.
			string bStr;
			lock( _valkyrja ){
				bStr = KjLog.readFile2( ValkyrjaDir + @"\" +
									EncDec.simpleEncrypt( key )
									+ ".yrtsiger", "UTF-8", null, false );
				bStr = Rossa.decode( bStr, "ajryklav" );

				int k = def;
				if( KjString.convertToInt32_strict( bStr, ref k ) == false ){
					return( def );
				}
				return( k );
			}
		}
		// key で指定された情報を書き
		// 次回 読み込むとき get_ClieInfo() で
		// 同じキーで呼びだせるようにしておく
		public bool set_ClieInfo( string key, int val )
		{
			// Stores val for key as encoded text with no line end, replacing the file, and uses
			// the same name and decode key as get_ClieInfo. Returns false when the file cannot be
			// opened.
			lock( _valkyrja ){
				KjLog kLog = new KjLog( true, ValkyrjaDir, 
										EncDec.simpleEncrypt( key ),
										"yrtsiger" );
				if( kLog.writeText_openAfresh( "UTF-8", false ) == false )
					return( false );

				kLog.writeText_noCRLF( Rossa.encode( val.ToString(), "ajryklav" ) );
				kLog.Close();
				return( true );
			}
		}

	}
}
