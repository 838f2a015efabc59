/*
 * Reads an archive's file entries through AyumipizzFile into a one-table DataSet, one row per
 * non-directory entry, then extracts them into a destination folder and records each entry's local
 * path and OK/NG result. get_contentsList turns the table into a Japanese text report and recounts
 * encrypted, succeeded and failed entries. do_getContents and do_extractALL do their work on
 * background threads, store the report in _message and raise OnUnzip with mode "list" or
 * "extract". extractALL_nonTh does the same work synchronously and returns text prefixed "OK:" or
 * "NG:". Extraction finds each entry's row by name, so rows from readContents must exist first;
 * the do_extractALL thread does not call readContents, so it relies on an earlier listing.
 */
using System;
using System.Threading;
using System.Text;
using System.Windows.Forms;
using System.Data;

using AyumipizKwsk;
using TorveNix;

namespace RenvoTix
{
	/// <summary>
	/// zip展開処理クラス
	/// </summary>
	public class ElvaToUnzip
	{
		/// <summary>
		/// Public because UnzipEventArgs reads it directly.
		/// </summary>
		public string		_zipPath;
		/// <summary>
		/// Empty until do_extractALL or extractALL_nonTh sets the destination; the report shows it
		/// only if the folder exists.
		/// </summary>
		private string		_localDir	= "";
		private System.Text.Encoding	_entryEnctype;
		private string		_passw_str	= null;
		/// <summary>
		/// Replaced only when do_extractALL receives a non-empty password; otherwise the
		/// constructor's values stay.
		/// </summary>
		private System.Text.Encoding	_passw_enc	= null;

		private System.Data.DataSet		_dSet;
		/// <summary>
		/// Count of rows added so far; set_dtRow derives the next Num from it, and readContents
		/// resets it to 0.
		/// </summary>
		private int			_Num;

		private TorveNix.KjDataSet	_dS;
		/// <summary>
		/// Report text written by the worker threads just before OnUnzip fires, read back through
		/// UnzipEventArgs.message.
		/// </summary>
		public string		_message	= "";

		/// <summary>
		/// 展開した場所を返す。
		/// </summary>
		public string UnzipDir{
			get{	return _localDir;	}
		}

		/// <summary>
		/// パスワード文字列
		/// </summary>
		public string Password{
			get{	return _passw_str;	}
		}

		/// <summary>
		/// All three stay -1 until get_contentsList runs, which resets them to 0 and recounts on
		/// every call.
		/// </summary>
		private int	_chkContents_encrypted	= -1;
		private int	_chkContents_ok			= -1;
		private int	_chkContents_ng			= -1;

		//--------------------------------------------------------------------------

		private TorveNix.DbgLog	_log;

		#region パブリック コンストラクタ、プロパティ

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="zipPath">zipファイルのパス</param>
		/// <param name="entryEnctype">zip内ファイル名の変換用エンコード。</param>
		/// <param name="passw">zipのパスワード</param>
		/// <param name="passw_encType">zipのパスワードのエンコードタイプ</param>
		public ElvaToUnzip(string zipPath, string entryEnctype, string passw,
									string passw_encType)
		{
			_zipPath		= zipPath;
			_entryEnctype	= TorveNix.TextEnc.getEncoding(entryEnctype);
			_passw_str		= passw;
			_passw_enc		= TorveNix.TextEnc.getEncoding(passw_encType);

			_dSet	= create_dataSet();
			// Every row access goes through _dS, which wraps the same DataSet.
			if(_dSet != null)	_dS	= new TorveNix.KjDataSet(_dSet);
		}

		/// <summary>
		/// デバッグログアイテムを登録する。
		/// </summary>
		/// <param name="log"></param>
		public void set_log(TorveNix.DbgLog log)
		{
			_log	= log;
		}
		/// <summary>情報書込み短縮化</summary>
		/// <param name="str"></param>
		private void log(string str)
		{
			// Logging is a no-op until set_log supplies a DbgLog.
			if(_log == null)	return;
			_log.wLog("[Unzip]" + str);
		}
		/// <summary>情報書込み短縮化</summary>
		/// <param name="str">書き込み文字列</param>
		/// <param name="ex">System.Exceptionに登録されているデータ</param>
		private void eLog(string str, Exception ex)
		{
			if(_log == null)	return;
			_log.wLog("[!][Unzip]" + str);
			if(ex != null)	_log.wLog(" Exception Inf:" + ex.ToString());
		}

		#endregion

		#region DataSet作成

		/// <summary>
		/// エントリの情報を記録するDataSetを作成。
		/// </summary>
		private DataSet create_dataSet()
		{
			DataSet	ret	= new DataSet("result");

			DataColumn[]	dCol	= new DataColumn[1];

			// "Num" is the primary key, so each row needs a unique Num; set_dtRow provides one by
			// counting up from _Num.
			DataTable		dt		= ret.Tables.Add("gzip");
			dCol[0]	= dt.Columns.Add("Num"    , Type.GetType("System.Int32"));
					  dt.Columns.Add("name"   , Type.GetType("System.String"));
					  // 1 when the entry is encrypted, 0 otherwise; get_contentsList counts rows
					  // where this is 1.
					  dt.Columns.Add("passw"  , Type.GetType("System.Int32"));
					  dt.Columns.Add("date"   , Type.GetType("System.String"));
					  dt.Columns.Add("size"   , Type.GetType("System.Int64"));
					  dt.Columns.Add("z-size" , Type.GetType("System.Int64"));
					  dt.Columns.Add("crc32"  , Type.GetType("System.Int32"));
					  dt.Columns.Add("result" , Type.GetType("System.String"));
					  dt.Columns.Add("local"  , Type.GetType("System.String"));
					  // Extracted size; -1 marks an entry that has not been extracted yet.
					  dt.Columns.Add("l-size" , Type.GetType("System.Int64"));
			dt.PrimaryKey	= dCol;

			return ret;
		}

		/// <summary>
		/// エントリ数を返す。
		/// </summary>
		public int entryCount{
			// Row count of table 0, which holds only non-directory entries.
			get{	return _dS.get_rowCount(0);	}
		}

		#endregion

		//====================================================================

		#region ziplib作動処理

		/// <summary>
		/// 圧縮ファイルの詳細を取得。
		/// </summary>
		/// <param name="ze"></param>
		/// <returns></returns>
		private int set_dtRow(AyumipizzEntry ze)
		{
			DataRow		dRow	= null;
			// Numbering starts at 1: with _Num 0 the first row gets Num 1. _Num is raised only
			// after Rows.Add succeeds, so a failed add leaves no gap.
			int			num		= _Num+1;

			try{
				dRow	= _dSet.Tables[0].NewRow();
				dRow["Num"]	= num;
			}catch{
				return -1;
			}

			// A failure while copying metadata still adds the row, but with result "NG".
			bool	abnormal	= false;
			DateTime dt;
			try{
				dRow["name"]		= ze.FileName;
				dRow["local"]		= "";
				if(ze.UsesEncryption)	dRow["passw"] = 1;
				else					dRow["passw"] = 0;
				dt	= ze.LastModified;
				dRow["date"]	= dt.ToString();
				dRow["size"]		= ze.UncompressedSize;
				dRow["z-size"]		= ze.CompressedSize;
				dRow["l-size"]		= -1;
				dRow["crc32"]		= ze.Crc32;
				
			}catch(Exception e){
				eLog("[set_dtRow] 情報設定異常", e);
				abnormal	= true;
			}

			try{
				dRow["result"]		= "";
				if(abnormal)		dRow["result"]	= "NG";

				_dSet.Tables[0].Rows.Add(dRow);
			}catch{
				return -1;
			}

			_Num++;
			return num;
		}

		/// <summary>
		/// 圧縮ファイルの全てのエントリを検査し、
		/// 必要事項をdataSetに登録。
		/// </summary>
		/// <param name="enc"></param>
		/// <returns>エントリ数</returns>
		private int readContents(
						System.Text.Encoding	enc
						)
		{
			AyumipizzFile	zf	= null;
			// Clearing rows and resetting _Num keeps a repeated listing from colliding on the
			// primary key Num.
			_dSet.Tables[0].Rows.Clear();
			_Num	= 0;
			try{
				zf	= AyumipizzFile.ReadOpen(_zipPath, null, enc, true, null,
										  _log);

				foreach(AyumipizzEntry ze in zf){
					// Directories get no row, so entryCount counts files only.
					if(ze.IsDirectory)	continue;

					set_dtRow(ze);
				}
				zf.Dispose();
			}
			catch(Exception e){
				eLog("[readContents]", e);
				try{
					zf.Dispose();
				}
				catch{
				}
			}

			// After an exception this still returns the rows added before the failure.
			return entryCount;
		}

		#endregion

		//====================================================================

		#region 展開内容処理

		/// <summary>
		/// readContents() 実行後に取得した、パスワード付きエントリ数。 未取得時は-1。
		/// </summary>
		public int entryCount_encrypted{
			get{	return _chkContents_encrypted;	}
		}
		/// <summary>
		/// 読み出し可能なエントリ数。
		/// </summary>
		public int entryCount_OK{
			get{	return _chkContents_ok;	}
		}
		/// <summary>
		/// 読み出しに失敗したエントリ数。
		/// </summary>
		public int entryCount_NG{
			get{	return _chkContents_ng;	}
		}

		/// <summary>
		/// 展開内容を文字列で返し、パスワード付き・展開成功・展開失敗の各件数を集計する。
		/// </summary>
		/// <returns></returns>
		public string get_contentsList()
		{
			// Counters are rebuilt from the table on each call rather than carried over.
			_chkContents_encrypted	= 0;
			_chkContents_ok			= 0;
			_chkContents_ng			= 0;

			int		entryNum	= entryCount;
			StringBuilder	sb		= new StringBuilder(2048);

			sb.Append("ファイル \"");
			sb.Append(_zipPath);
			sb.Append("\" には \r\n ");
			sb.Append(entryNum);
			sb.Append("件のファイルが含まれています。\r\n");
			if(KjDir.Exists(_localDir, false)){
				sb.Append("展開先フォルダ: \"");
				sb.Append(_localDir);
				sb.Append("\" \r\n");
			}
			sb.Append("\r\n");
			for(int i = 0; i < entryNum; i++){
				sb.Append("[");
				// Num is padded to two characters, e.g. 3 becomes " 3"; -999 marks a missing
				// value.
				sb.Append(_dS.get_contentsInt(0, i, "Num", -999).ToString().PadLeft(2, ' '));
				sb.Append("] \r\n");

				sb.Append("ファイル名 : ");
				sb.Append(_dS.get_contentsStr(0, i, "name", "????"));
				sb.Append(" \r\n");

				if(_dS.get_contentsInt(0, i, "passw", 0) == 1){
					sb.Append("パスワード : 有 \r\n");
					_chkContents_encrypted++;
				}

				sb.Append("Date : ");
				sb.Append(_dS.get_contentsStr(0, i, "date", "????"));
				sb.Append(" \r\n");

				sb.Append("元のサイズ : ");
				sb.Append(_dS.get_contentsLong(0, i, "size", -1));
				sb.Append(" \r\n");

				sb.Append("圧縮サイズ : ");
				sb.Append(_dS.get_contentsLong(0, i, "z-size", -1));
				sb.Append(" \r\n");

				sb.Append("CRC : ");
				int	temp	= _dS.get_contentsInt(0, i, "crc32", -1);
				// Printed as hex, e.g. the default -1 appears as FFFFFFFF.
				sb.Append(temp.ToString("X"));
				sb.Append(" \r\n");

				// "local" is filled only by unzipWrite, so before any extraction a row prints no
				// path or result and adds nothing to the OK/NG counts.
				string	str	= _dS.get_contentsStr(0, i, "local", null);
				if(KjString.notNOZLS(str)){
					sb.Append("展開後のファイル : \"");
					sb.Append(str);
					sb.Append("\" \r\n");

					sb.Append("展開結果 : ");
					str	= _dS.get_contentsStr(0, i, "result", "*");
					sb.Append(str);
					sb.Append(" \r\n");
					if(str.Equals("OK"))	_chkContents_ok++;
					// Any other result, such as the "*" default, is counted in neither.
					if(str.Equals("NG"))	_chkContents_ng++;
				}

				sb.Append(" \r\n");
			}
			sb.Append(" \r\n");
			// The summary appears only once at least one row has an OK or NG result.
			if(_chkContents_ok != 0 || _chkContents_ng != 0){
				sb.Append("展開に成功したファイル：");
				sb.Append(_chkContents_ok);
				sb.Append("件 \r\n");
				sb.Append("展開に失敗したファイル：");
				sb.Append(_chkContents_ng);
				sb.Append("件 \r\n");
			}
			return sb.ToString();
		}

		/// <summary>
		/// 展開内容処理を別スレッドで実行し、イベント発生
		/// </summary>
		public bool do_getContents()
		{
			try{
				Thread	p1;
				p1	= new Thread(new ThreadStart(_do_getContents_Th));
				// A background thread does not keep the process alive at exit.
				p1.IsBackground	= true;
				p1.Start();

				// True only means the thread started; the listing arrives later through OnUnzip.
				return true;
			}
			catch(Exception e){
				eLog("[do_getContents]", e);
				return false;
			}
		}

		private void _do_getContents_Th()
		{
			try{
				readContents(_entryEnctype);
				string		temp	=get_contentsList();
				this._message	= temp;

				UnzipEventArgs	ea	= new UnzipEventArgs("list", this);
				// The event is raised on this worker thread, so handlers run off the thread that
				// called do_getContents.
				OnUnzip(ea);

			}catch(Exception e){
				// On failure the error is only logged and no event is raised.
				eLog("[_do_getContents_Th]", e);
			}
		}

		#endregion

		//====================================================================

		#region 展開実行処理

		/// <summary>
		/// 全エントリの展開を別スレッドで実行し、イベント発生
		/// </summary>
		/// <param name="destDir">展開先</param>
		/// <param name="passw">zipのパスワード</param>
		/// <param name="passw_encType">zipのパスワードのエンコードタイプ</param>
		/// <returns>スレッドを開始できた場合は true</returns>
		public bool do_extractALL(string destDir, string passw, string passw_encType)
		{
			string	procName	= "[do_extractALL]";
			try{
				// Any non-empty password is logged as "****".
				log(procName + " Enter, destDir=" + destDir
						+ ", passw=" + (KjString.notNOZLS(passw) ? "****" : "")
						+ ", passw_encType=" + passw_encType);
				_localDir	= destDir;
				if(KjString.notNOZLS(passw)){
					_passw_str	= passw;
					_passw_enc	= TorveNix.TextEnc.getEncoding(passw_encType);
					log(procName + " _passw_enc=" + _passw_enc.EncodingName
								+ ", Codepage-ID=" + _passw_enc.CodePage);
				}

				Thread	p1;
				p1	= new Thread(new ThreadStart(_do_extractALL_Th));
				p1.IsBackground	= true;
				p1.Start();

				log(procName + KjString.str_End);

				return true;
			}
			catch(Exception e){
				eLog(procName, e);
				return false;
			}
		}

		private void _do_extractALL_Th()
		{
			try{
				// Uses the rows already in the table; readContents is not called here.
				unzipWrite();
				string		temp	=get_contentsList();
				this._message	= temp;

				var ea			= new UnzipEventArgs("extract", this);
				OnUnzip(ea);

			}catch(Exception e){
				eLog("[_do_extractALL_Th]", e);
			}
		}

		/// <summary>
		/// 全エントリを検査して展開する。
		/// </summary>
		/// <param name="destDir">展開先</param>
		/// <returns>
		///	"OK:"    + 展開内容。
		///	"NG:"    + エラー内容。
		/// </returns>
		public string extractALL_nonTh(string destDir)
		{
			string procName	= "[extractALL_nonTh]";
			try{
				log(procName + KjString.str_Enter + ", destDir=" + destDir);
				_localDir		= destDir;

				// Refreshes rows so the names unzipWrite looks up match this archive.
				readContents(_entryEnctype);
				string r		= unzipWrite();
				// On failure the "NG:" text goes back without a report.
				if(r.StartsWith("NG:"))	return r;

				return "OK:" + get_contentsList();
			}
			catch(Exception e){
				eLog(procName, e);
				return "NG:" + e.ToString();
			}
		}

		/// <summary>
		/// zip展開処理 + 展開情報取得 + 情報登録
		/// </summary>
		/// <returns></returns>
		private string unzipWrite()
		{
			string	procName	= "[unzipWrite]";

			System.Text.StringBuilder sb	= new System.Text.StringBuilder(256);
			// Per-entry messages build up in sb and go to the log as a single line.
			string	retVal	= unzipWrite(sb);

			log(procName + sb.ToString());

			return retVal;
		}

		/// <summary>
		/// エントリ名が展開先フォルダの中を指すか判定する。
		/// </summary>
		/// <param name="baseDir">展開先</param>
		/// <param name="entryName">エントリ名</param>
		/// <returns></returns>
		private static bool isInsideDir(string baseDir, string entryName)
		{
			// Empty names and rooted names such as "C:\x" or "\x" are rejected outright.
			if(entryName.Length == 0 || System.IO.Path.IsPathRooted(entryName))	return false;

			// The trailing "\" stops a sibling folder such as C:\dir2 from matching the root
			// C:\dir. An empty baseDir means the current directory.
			// Both are compared with '\' separators (the full paths have '/' on Linux).
			string	root	= System.IO.Path.GetFullPath(baseDir.Length == 0 ? "." : baseDir);
			// GetFullPath resolves ".." segments, e.g. base C:\out with entry "..\x.txt" becomes
			// C:\x.txt, which fails the prefix test against "C:\out\".
			string	full	= System.IO.Path.GetFullPath(System.IO.Path.Combine(root, entryName)).Replace('/', '\\');
			root			= root.Replace('/', '\\').TrimEnd('\\') + "\\";

			return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// zip展開処理 + 展開情報取得 + 情報登録
		/// </summary>
		/// <param name="logx"></param>
		/// <returns></returns>
		private string unzipWrite(StringBuilder logx)
		{
			AyumipizzFile	zf	= null;

			try{

				// 展開ルート保存
				string	baseDir	= _localDir.TrimEnd('\\');

				zf = AyumipizzFile.ReadOpen(_zipPath, null,
							_entryEnctype, true, null, _log);

				foreach(AyumipizzEntry ze in zf){
					if(ze.IsDirectory)	continue;

					bool	isOK	= true;
					int		rowIdx	= -1;
					try{
						// Lookup by name against rows built by readContents with the same entry
						// encoding.
						rowIdx		= _dS.getRowIndexIfEquals(0, "name", ze.FileName, false);
						if(rowIdx < 0){
							logx.Append("[!] NO ROW for \"" + ze.FileName + "\"\r\n");
							// Leaves this try before the OK/NG step, so the entry gets no result.
							continue;
						}

						if(!isInsideDir(baseDir, ze.FileName.Replace('/', '\\'))){
							logx.Append("[!] Bad entry name \"" + ze.FileName + "\"\r\n");
							// A rejected name still records its intended path and NG so the report
							// lists it, but it is not extracted.
							_dS.set_contents(0, rowIdx, "local", baseDir + "\\" + ze.FileName.Replace('/', '\\'));

							_dS.set_contents(0, rowIdx, "result", "NG");
							continue;
						}

						string	localPath	= baseDir + "\\" + ze.FileName.Replace('/', '\\');
						// フォルダーも作成する。
						string	localDir	= KjDir.getDirPart(localPath);
						// If the folder check fails, the entry is marked NG without extraction.
						if(KjDir.Exists(localDir, true) == false){
							logx.Append("[!] Bad local dir \"" + localDir + "\"\r\n");
							_dS.set_contents(0, rowIdx, "local", localPath);

							_dS.set_contents(0, rowIdx, "result", "NG");
							continue;
						}

						// "local" is set before extraction so a failed extraction still shows its
						// path in the report.
						_dS.set_contents(0, rowIdx, "local", localPath);

						if(ze.UsesEncryption){
							if(_log != null)
								ze.Log	= _log;
							ze.ExtractWithPassword(_localDir, true,
								_passw_str, _passw_enc, _entryEnctype, true);
							// "l-size" takes the entry's uncompressed size once extraction returns
							// without an exception.
							_dS.set_contents(0, rowIdx, "l-size",
													ze.UncompressedSize);
						}
						else{
							ze.Extract(_localDir, true, _entryEnctype, true);
							_dS.set_contents(0, rowIdx, "l-size",
													ze.UncompressedSize);
						}
					}
					catch{
						// Any exception from lookup to extraction makes this entry NG, and the
						// loop goes on to the next entry.
						isOK	= false;
					}

					if(isOK){
						logx.Append("rowIdx=" + rowIdx + " OK");
						_dS.set_contents(0, rowIdx, "result", "OK");
						continue;
					}

					logx.Append("[!] rowIdx=" + rowIdx + " NG");
					_dS.set_contents(0, rowIdx, "result", "NG");
				}
				zf.Dispose();
			}
			catch(Exception e){
				logx.Append("[!] " + e.ToString());
				try{
					zf.Dispose();
				}
				catch{
				}

				return "NG:" + e.ToString();
			}

			return "OK:";
		}

		#endregion
    //-----------------

    // 展開処理完了イベントのハンドラ型
    public delegate void UnzipEventHandler(object sender, UnzipEventArgs e);

    // 登録されたハンドラ
    private UnzipEventHandler _unzipHandler;

    // 展開処理完了イベント：スレッドセーフ
    public event UnzipEventHandler OnUnzipHandler
    {
        // Synchronized add and remove run under a lock on this instance.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        add
        {
            _unzipHandler += value;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        remove
        {
            _unzipHandler -= value;
        }
    }

    #region To Control delegate

    // デリゲート処理メソッド登録
    public void addEv_OnUnzip(UnzipEventHandler hdr)
    {
        // Changes the same delegate as the event, but without the Synchronized lock.
        _unzipHandler += hdr;
    }

    // デリゲート処理メソッド解除
    public void remEv_OnUnzip(UnzipEventHandler hdr)
    {
        _unzipHandler -= hdr;
    }

    // デリゲート処理登録全部切る
    public void remEv_OnUnzip_ALL()
    {
        // Drops every handler, including those added through OnUnzipHandler.
        _unzipHandler = null;
    }
    #endregion

		//====================================================================

		/// <summary>
		/// 完了イベントを発生させる。
		/// </summary>
		/// <param name="e"></param>
		protected void OnUnzip(UnzipEventArgs e)
		{
			// Handlers run on the calling thread, which is the worker thread for both background
			// operations.
			if(_unzipHandler != null){
				_unzipHandler(this, e);
			}
		}
	}

	/// <summary>
	/// 展開処理イベントの情報
	/// </summary>
	public class UnzipEventArgs : EventArgs
	{
		/// <summary>
		/// message and zipPath read the instance's fields at the moment they are called, not when
		/// the args were built.
		/// </summary>
		protected ElvaToUnzip	_unzip;
		/// <summary>
		/// Either "list" or "extract", as passed by the two worker threads.
		/// </summary>
		protected string		_mode;

		/// <summary>コンストラクタ</summary>
		public UnzipEventArgs(string mode, ElvaToUnzip unz)
		{
			_unzip	= unz;
			_mode	= mode;
		}

		//====================================================================

		/// <summary>ElvaToUnzipクラスインスタンスを返す。</summary>
		public ElvaToUnzip instance
		{
			get{
				return _unzip;
			}
		}
		/// <summary>Action文字列を返す。</summary>
		public string mode{
			get{
				return _mode;
			}
		}
		/// <summary>表示したい文字列を返す。</summary>
		public string message{
			get{
				return _unzip._message;
			}
		}
		/// <summary>zipファイルのパスを返す。</summary>
		public string zipPath{
			get{
				return _unzip._zipPath;
			}
		}
	}
}
