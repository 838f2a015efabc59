/*
 * Runs a background thread that scrolls queued title messages across the main form, and provides
 * calls to queue those messages, pop up the last shown contents file, list HTTP access tasks as a
 * DataSet and write update-notice mails. setTitleLoopMessage checks each message, then adds it to
 * _loopMessage or replaces the entry with the same header file, and also records it in _rssInfo.
 * Thread_titleLoop takes the entries, shows each one and scrolls it one character at a time. It
 * stores the entry's file in _popUpFile for popUpContentsFile, then pauses about six seconds and
 * requests file update info no more often than every 30 seconds. send_updateNoticeMail copies a
 * contents file into a mail spool, writes a mail.txt command script, signals the SMTP sender and
 * appends a record to the mail creation list.
 */
using System;
using System.Text;
using System.Net;
using System.Data;
using System.Threading;
using System.Windows.Forms;
using TorveNix;
using KjTcpIp;

namespace RenvoTix
{
	/// <summary>
	/// タイトルループ表示スレッド
	/// </summary>
	public class ElvaTo_titleLoop
	{
		private Thread	_trd1 = null;
		/// <summary>
		/// Cleared from outside to stop the thread; the loop checks it between its 170 ms and 500
		/// ms sleeps, so the thread stops within about half a second, plus the time of any form
		/// call in progress.
		/// </summary>
		public	bool	trd1_active = true;		// スレッドアクティブフラグ
		private	Form1	_form1 = null;
		private	DbgLog	_log = null;
		/// <summary>
		/// Set when the thread ends on an exception; once it is non-null, setTitleLoopMessage
		/// refuses every new message because nothing is left to display it.
		/// </summary>
		private	string	_threadError = null;

		/// <summary>
		/// Entries hold header file, display string and contents file in that order; registering
		/// the same header file again deletes the previous contents file.
		/// </summary>
		public	SSSutil	_rssInfo = new SSSutil();		// RSS情報管理インスタンス1
		private	StringUtil	_cfg = null;				// 設定ファイル
		private string _baseDir = null;

		/// <summary>
		/// Entries hold display string, contents file, mode and header file in that order;
		/// setTitleLoopMessage appends or replaces under mLock while the thread takes entries from
		/// the top.
		/// </summary>
		private SSSutil	_loopMessage = new SSSutil();	// ループ表示メッセージ
		/// <summary>
		/// Starting at -1 lets the first check pass once the clock reading is 29 or more, since 29
		/// - (-1) = 30.
		/// </summary>
		private long	Thread_titleLoop_prevSendTime = -1;
						// Thread_titleLoop()の最新_fileUpdateInfo_Req時間

		private MonitoredString _popUpFile = new MonitoredString("");	// 併走表示ファイル
		/// <summary>
		/// isTrue must hold before scrolling starts; isFalse stops a scroll already running at its
		/// next 170 ms step.
		/// </summary>
		public	MonitoredInt	loopEnale = new MonitoredInt(true);		// タイトルループのステータス
		/// <summary>
		/// -999 means the updateNotice.mail flag has not been read yet, -1 means notices are off
		/// and send_updateNoticeMail returns at once, and a positive value is the last SMTP server
		/// ID found.
		/// </summary>
		public	int				updateNoticeSMTP_ID = -999;				// 更新通知ID

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public ElvaTo_titleLoop(Form1 f1)
		{
			// メンバ初期化
			_form1 = f1;
			_baseDir = f1.BaseDir;
			_log = _form1.Log;
			_cfg = f1.get_cfg();

			// タイトルループ
			_trd1 = new Thread( new ThreadStart( this.Thread_titleLoop ) );
			 // A background thread does not keep the process running; it starts here, before the
			 // constructor returns to its caller.
			 if( _trd1 != null )
			 {
				_trd1.IsBackground = true;
				_trd1.Start();
			}
		}
		/// <summary>
		/// ログを設定
		/// </summary>
		/// <param name="s"></param>
		public void set_log(DbgLog s)
		{
			// log and eLog read _log on every call, so messages from both threads switch to the
			// new logger at once.
			_log = s;
			log( "[LOGGING START]" );
		}
		/// <summary>
		/// ログを記録
		/// </summary>
		private void log(string str)
		{
			if(_log == null) {
				return;
			}
			_log.wLog("[TtlLoop]" + str);
		}
		/// <summary>
		/// A null exception writes only the marked message line.
		/// </summary>
		private void eLog(string str, Exception ex)
		{
			if(_log == null) {
				return;
			}
			_log.wLog("[!][TtlLoop]" + str);

			if(ex != null) {
				_log.wLog(" Exception Inf:" + ex.ToString());
			}
		}

		// 26)
		/// ------------------------------------------------------------
		// Summary     : タイトルループ表示スレッド
		/// ------------------------------------------------------------
		// Parameter-1 : なし
		// Parameter-2 : なし
		/// ------------------------------------------------------------
		// Returns     : なし
		/// ------------------------------------------------------------
		private void Thread_titleLoop()
		{
			string	funcName = "[Thread_titleLoop]";

			try {
				_log = _form1.Log;	// 初期化順序の都合上、ここでログを再取得する

				// スレッド用見せかけのウェイト
				System.Threading.Thread.Sleep(3000);	// 寝る

				log( funcName + " Enter Loop..." );

				// Each pass handles at most one queued entry and then pauses about six seconds, so
				// a backlog drains one entry per pass.
				while(trd1_active) {

					int		tIdx = -1;
					// tIdx stays -1 when nothing is queued, which skips straight to the pause.
					string[] loopMessage = _loopMessage.getTop_wM(true, ref tIdx);
					// Serves as a one-pass block so break can abandon the entry; the break after
					// the scroll stops it from repeating.
					while(tIdx != -1 && loopMessage != null) {
						log( funcName + " Got \"" + loopMessage[0] + "\" file=\"" + loopMessage[1] + "\" mode=" + loopMessage[2] );
						// An empty display string or a missing contents file drops the entry with
						// an error log, and _popUpFile keeps its previous value.
						if( KjString.isNOZLS( loopMessage[0] ) ) {
							eLog(funcName + " No display string!", null);
							break;
						}
						// Passing loopMessage[1] by ref lets the existence check rewrite the path,
						// and that rewritten path is the one stored in _popUpFile.
						if( ! KjFile.Exists( ref loopMessage[1], true ) ) {
							eLog(funcName + " No contents file! \"" + loopMessage[1] + "\"", null);
							break;
						}
						// Dots and spaces are trimmed from both ends only for the text box; the
						// scroll below uses the untrimmed string.
						_form1.set_textBox8( loopMessage[0].Trim(new char[]{'.', ' '}) );
						_popUpFile.Value = loopMessage[1];

						log(funcName + " _popUpFile=" + loopMessage[1]);

						// A viewOnly entry or a disabled loop shows the text and records the file
						// without scrolling.
						if( loopMessage[2].Equals("viewOnly")
						||  ! loopEnale.isTrue)
						{
							break;	// 2002/02/22
									// 再表示、stopの場合
									// タイトルループ処理せず終了
						}

						string	loopDispTitle = loopMessage[0];		// 表示文字列
						while(! KjString.isNOZLS(loopDispTitle) ) {
							string	dispStr = loopDispTitle;
							// At most 90 characters are passed per step. For a 200-character title
							// the window starts at positions 0 through 199 in turn, and it shows
							// fewer than 90 characters once fewer remain.
							if(dispStr.Length > 90) {
								dispStr = dispStr.Substring(0, 90);
							}
							if(! trd1_active) {
								goto out_loop;
							}
							// The head character is dropped only when set_onIdle returns true;
							// while it returns false, the same window is tried again after the
							// next sleep. Example: "ABC" becomes "BC", then "C", then empty, which
							// ends the loop.
							if(_form1.set_onIdle( 3, dispStr ) ) {
								// 待ち条件OKならばタイトルループ先頭を削る
								try {
									loopDispTitle = loopDispTitle.Substring(1);	// 先頭１文字削減
								} catch {
									loopDispTitle = null;	// 末尾に達したら強制終了
								}
							}
							// 170 ms per character sets the scroll speed, so a 100-character title
							// takes at least 17 seconds.
							System.Threading.Thread.Sleep(170);
							if(!trd1_active || loopEnale.isFalse ) {
								goto out_loop;
							}
						}
						break;
					}
					// Both goto jumps land here, so a stop request or a disabled loop still goes
					// through the pause and the stop check below.
					out_loop:;

					// 約6秒スリープ(12 * 500ms)
					for(int i=0; i < 12; i++) {
						if(! trd1_active) {
							break;
						}
						System.Threading.Thread.Sleep(500);									// 0.5秒
					}
					// Checked again after the pause, so a stop request made during the sleep skips
					// the update-info request.
					if(! trd1_active) {
						break;
					}

					// アプリケーション同期情報受信要求(30秒おき)
					Thread_titleLoop_send_fileUpdateInfo( );
				}

				log( funcName + " Exit Loop..." );

			} catch ( Exception e ) {

				// Any exception ends the thread for good; its text is kept in _threadError so
				// setTitleLoopMessage can report it instead of queuing.
				eLog( funcName, e );

				// スレッドエラーを記録
				_threadError = e.ToString();
			}
		}
		/// ------------------------------------------------------------
		// Summary     : Thread_titleLoop()用の_fileUpdateInfo_Req()発行
		/// ------------------------------------------------------------
		// Parameter-1 : なし
		// Parameter-2 : なし
		/// ------------------------------------------------------------
		// Returns     : 発行したかどうか(true=した false=していない)
		/// ------------------------------------------------------------
		private bool Thread_titleLoop_send_fileUpdateInfo()
		{
			long tNow = KjTime.NowInSec;

			// Example: with prev 100, a reading of 125 gives 25 and no request; a reading of 131
			// gives 31, so the request goes out and prev becomes 131.
			if((tNow - Thread_titleLoop_prevSendTime) < 30 ) {	// 30秒経過していなければ不発行
				return false;
			}

			// 送信時間を更新
			Thread_titleLoop_prevSendTime = tNow;

			// The time is stored before the call, so a request that throws is swallowed and not
			// retried for another 30 seconds; the method returns true either way.
			try { // 要求を発行
				_form1.Udp.fileUpdateInfo_Req("Thread_titleLoop_send_fileUpdateInfo");
			} catch {
				;
			}
			return true;
		}
		/// ------------------------------------------------------------
		// Summary     : タイトルループ表示メッセージを登録
		/// ------------------------------------------------------------
		// Parameter-1 : ヘッダファイル
		// Parameter-2 : 表示文字列
		// Parameter-3 : 内容ファイル
		// Parameter-4 : 表示モード
		/// ------------------------------------------------------------
		// Returns     : true=ok
		/// ------------------------------------------------------------
		public bool setTitleLoopMessage(string headerFile, string str, string contentsFile, string mode)
		{
			string funcName = "[setTitleLoopMessage]";

			log( funcName + KjString.str_Enter + " (" + headerFile + ")" );

			if (_log == null) {
				_log = _form1.Log;	// nullになる条件は限定的だが・・・
			}

			if (_threadError != null) {
				eLog( funcName + " thread ABORTED. " + _threadError, null );
				return false;
			}
			// An empty string is rejected without any error log.
			if (  KjString.isNOZLS( str )  ) {
				return false;
			}
			// contentsFile is passed by ref, so both lists below store the path as left by this
			// check.
			if(! KjFile.Exists( ref contentsFile, true ) ) {
				eLog( funcName + " No contentsFile!! \"" + contentsFile + "\"", null );
				return false;
				
			}

			// タイトルループ
			_loopMessage.mLock();							// 既に同じヘッダファイルが処理中の可能性があるのでロック開始
			// Looks for an entry still queued for the same header file; replacing it keeps its
			// queue position, so the thread shows only the newest text for that header.
			int tIdx = _loopMessage.Su3.getIndex( headerFile );	// 同一のファイル名で出力中の処理モレがあるか
			if(  tIdx != _loopMessage.Su3.NullIndex ) {		// 未処理があれば差し替え
				_loopMessage.replace_nM( tIdx, str, contentsFile, mode, headerFile);
				log( funcName + " replaced tIdx=" + tIdx );
			} else { 										// 未処理がなければ最後尾に登録
				tIdx = _loopMessage.putAtLast_nM ( str, contentsFile, mode, headerFile );
				log( funcName + " registed tIdx=" + tIdx );
			}

			// _loopMessage is unlocked before _rssInfo is locked, so this method never holds both
			// locks at once.
			_loopMessage.mUnlock();

			// RSS用
			if (KjFile.Exists(ref contentsFile, true)) {
				_rssInfo.mLock();
				int tmpIdx = _rssInfo.getIndex_nM(headerFile);
				if(tmpIdx < 0) {
					_rssInfo.put_nM( headerFile, str, contentsFile );
				} else {
					log( funcName + " 同一headerFile名(" + headerFile + ")で既に登録済み、idx=" + tmpIdx );
					// oldItem[2] is the previous contents file; it and the file of the same name
					// with a js extension are deleted before the new values take that slot. A null
					// oldItem leaves the entry unchanged.
					string[] oldItem = _rssInfo.get_nM(tmpIdx);
					if (oldItem != null) {
						KjFile.Delete( oldItem[2] );
						KjFile.Delete(KjFile.createFilename_swapExtension(oldItem[2], "js"));
						_rssInfo.replace_nM(tmpIdx, headerFile, str, contentsFile);
						log( funcName + " idx=" + tmpIdx + "の登録変更、旧=\"" + oldItem[2] + "\"(削除済) 新=\"" + contentsFile + "\"" );
					}
				}
				_rssInfo.mUnlock();
			}


			log( funcName + KjString.str_End );

			return true;
		}
		/// ------------------------------------------------------------
		// Summary     : ポップアップ指定
		/// ------------------------------------------------------------
		// Parameter-1 : 表示位置マーク
		// Parameter-2 : なし
		/// ------------------------------------------------------------
		// Returns     : true=ok
		/// ------------------------------------------------------------
		public bool popUpContentsFile(string mark)
		{
			// パラメータを取得してポップアップ表示する
			string	fileName = _popUpFile.Value;
			log("[popUpContentsFile] _popUpFile=" + fileName);


			// Each call opens a new viewer at position -1,-1, owned by the main form, on whatever
			// file _popUpFile holds at that moment; Show returns without waiting for the window to
			// close.
			Form3	f3 = new Form3(
								-1, -1,								// int initX, int initY
								_form1,								// Form1 f1
								true,								// bool dispOnOwner,
								false								// bool dispOnSearchThis
								);
			f3.setDispMode_browserButton(true, true);	// 併走表示なので
			// writeBack false means edits in the viewer are not written back to the file, which is
			// read as UTF-8.
			f3.set_textEditFile(
								false,			// bool	writeBack,		// 上書きしない
								fileName,		// string fileName,
								"UTF-8"			// string
								);
			f3.set_displayText(
								null,			// string	titleLine,
								"RSS",			// string	content,
								true			// bool	changeDesktop
								);
			f3.tBox1Goto( mark );				// 最初の表示位置指定
			f3.Show();
			return true;
		}
		/// ------------------------------------------------------------
		// Summary     : HTTPアクセス設定一覧のDataSetを作成
		/// ------------------------------------------------------------
		// Parameter-1 : なし
		// Parameter-2 : なし
		/// ------------------------------------------------------------
		// Returns     : 一覧のDataSet(設定ファイルがなければnull)
		/// ------------------------------------------------------------
		public DataSet create_httpAccessList()
		{

			DataSet			dSet = null;
			DataTable		dTable = null;

			// HTTPアクセス設定リストを作る
			string		hFile = "";
			// The path is read under the config's SyncRoot lock; the default path contains a
			// home-directory placeholder.
			lock(_cfg.SyncRoot) {
				hFile = _cfg.getValue_ssC(
							"http.access.file",
							"{{ELVATO_HOME}}\\ctrl\\httpGet.txt"
						);
			}
			// A missing access file gives null rather than an empty DataSet, so callers must
			// handle null.
			if( ! KjFile.Exists( ref hFile, true ) ) {
				return null;	// ない(続けるとExceptionがわんさかわくのだ)
			}

			// 設定ファイルからリストを作る
			TimeEvent		te = new TimeEvent( false );
			// The file is read twice: once as a schedule list that gives name, schedule and
			// interval for each task, and once as raw lines with comments ignored, from which the
			// info lines are taken.
			SSSutil			dt = te.readConfigFile(hFile);
			// This local named log hides the log method for the rest of this method.
			KjLog			log		= new KjLog(hFile, false);
			StringUtil		contents = log.readFile_flags( KjLog.rMode.ConfigOrDataFile | KjLog.rMode.IgnoreComment, 0 );

			string tmp;
			// Lines are taken from the top up to and including the first one that starts with
			// //---, so lines before that marker are never searched for info lines; without a
			// marker the loop runs until getTop returns null.
			while( contents != null ) {
				tmp = contents.getTop( true );
				if( tmp == null ) {
					break;
				}
				if(tmp.StartsWith( "//---"))	// 記録の切れ目を発見
					break;
			}

			// Num is an Int32 primary key and every other column is a string; whenHide and
			// intavHide keep the real schedule and interval for sorting even when the shown
			// columns are replaced.
			dSet = new DataSet("httAccList");
			DataColumn[]	dTablePK = new DataColumn[1];
			dTable = dSet.Tables.Add("httAcc");
			dTablePK[0] = dTable.Columns.Add("Num", Type.GetType("System.Int32"));

			dTable.Columns.Add("cate", Type.GetType("System.String"));		// カテゴリ
			dTable.Columns.Add("name", Type.GetType("System.String"));		// タスク名=元ファイル名
			dTable.Columns.Add("type", Type.GetType("System.String"));		// 通知タイプ
			dTable.Columns.Add("notice", Type.GetType("System.String"));	// 通知名
			dTable.Columns.Add("when", Type.GetType("System.String"));		// 定期スケジュール
			dTable.Columns.Add("intav", Type.GetType("System.String"));		// 更新間隔
			dTable.Columns.Add("url", Type.GetType("System.String"));		// 対象URL
			dTable.Columns.Add("body", Type.GetType("System.String"));		// 保管先ボディ
			dTable.Columns.Add("header", Type.GetType("System.String"));	// 保管先ヘッダ
			dTable.Columns.Add("stop", Type.GetType("System.String"));		// 更新停止ファイル名
			dTable.Columns.Add("proxy", Type.GetType("System.String"));		// プロクシサーバ
			dTable.Columns.Add("status", Type.GetType("System.String"));	// 運転状態
			dTable.Columns.Add("whenHide", Type.GetType("System.String"));	// 定期スケジュール★ソート用の本体★
			dTable.Columns.Add("intavHide", Type.GetType("System.String"));	// 更新間隔★ソート用の本体★
			dTable.Columns.Add("keyw", Type.GetType("System.String"));		// 第4行：追加
			dTable.Columns.Add("ftp-svr", Type.GetType("System.String"));	// 第4行：追加
			dTable.Columns.Add("ftp-usr", Type.GetType("System.String"));	// 第4行：追加
			dTable.Columns.Add("ftp-psw", Type.GetType("System.String"));	// 第4行：追加
			dTable.Columns.Add("ftp-fil", Type.GetType("System.String"));	// 第4行：追加

			dTable.PrimaryKey = dTablePK;

			// count is never changed, so the loop ends only when getTop_nM reports no more
			// entries.
			int 		count = dt.Length;
			int			sNum  = 1;
			while(count != 0) {
				int 	tIdx = -1;
				string[] tData = dt.getTop_nM(true, ref tIdx);
				if(tIdx == -1 || tData == null) {
					break;
				}
				SSSutil		inf;
				string		hashKey = tData[0] + ".info:";
				// The info line is found by its prefix, the task name followed by .info:, for
				// example task1.info:. With no such line, no row is added and no number is used
				// up.
				tmp = (contents != null) ? contents.get_startsWith(hashKey, false) : null;

				// Runs at most once; each break skips a task whose info line does not split at a
				// colon or does not parse into key-value pairs.
				while(tmp != null) {
					KjString		kTmp = new KjString(tmp);
					if(! kTmp.Divide(":", null)) {
						break;
					}
					inf	 = kTmp.get_elementValue(true, false);
					if(inf == null) {
						break;
					}
					DataRow r = dTable.NewRow();
					// Numbers start at 1 and advance only for rows that are added, so they stay
					// unique for the primary key.
					r["Num"] = sNum;
					sNum++;	//連番

					r["name"] = tData[0];							// タスク名=元ファイル名

					r["cate"] = inf.getV1_nMssC("cate", "");		// カテゴリ

					// A missing or unknown notice type is shown as ?.
					string tType = inf.getV1_nMssC("noticeinfo", "?");
					if(tType.Equals("RSStitleLoop")) {		// 通知タイプ
						r["type"] = "ループ表示";
					} else if(tType.Equals("RSStitleView")) {	// 通知タイプ
						r["type"] = "下端表示";
					} else if(tType.Equals("StoreOnly")) {	// 通知タイプ
						r["type"] = "格納のみ";
					} else if(tType.Equals("CheckUpdate")) {	// 通知タイプ
						r["type"] = "更新時通知";

					} else {
						r["type"] = "?";
					}

					r["notice"]= inf.getV1_nMssC("notice", "?");	// 通知名

					// auto未定義=true
					bool	itIsAuto = inf.getV1bool_nM( "auto", true );
					if( itIsAuto ) {
						r["when"] = tData[1];				// 定期スケジュール
						r["intav"] = tData[2];				// 更新間隔
						r["whenHide"] = tData[1];			// 定期スケジュール
						r["intavHide"] = tData[2];			// 更新間隔
					} else {
						r["when"] = "*";					// 定期スケジュール
						r["intav"] = "手動";				// 更新間隔
						r["whenHide"] = tData[1];			// 定期スケジュール
						r["intavHide"] = tData[2];			// 更新間隔
					}

					r["url"] = inf.getV1_nMssC("url", "?");			// 対象URL
					r["body"] = inf.getV1_nMssC("savebodyas", "?");	// 保管先ボディ
					r["header"] = inf.getV1_nMssC("saveheaderas", "?");	// 保管先ヘッダ
					r["stop"] = inf.getV1_nMssC("stopfile", "?");	// 更新停止ファイル名
					r["proxy"] = inf.getV1_nMssC("proxy", "");		// プロクシサーバ

					tmp = inf.getV1_nMssC("keyword", "");			// WEリンク取得キーワード
					{
						// エンコードされている引用符をデコードして渡す
						KjString	k = new KjString(tmp);
						// The keyword is stored with &quot; in the config line, so that quotes
						// survive the key:value parsing.
						k.Replace( "&quot;", "\"", true );
						r["keyw"] = k.ToString();
					}

					// With no stopfile key, the default ? is tested as a path.
					tmp = inf.getV1_nMssC("stopfile", "?");			// 更新停止ファイルがあるか
					if(KjFile.Exists(ref tmp, true)) {
						r["status"] = "停止中";
					} else {
						r["status"] = "アクセス可能";
					}

					r["ftp-svr"] = inf.getV1_nMssC("ftpserver", "");	// FTPサーバ
					r["ftp-usr"] = Rossa.decode(inf.getV1_nMssC("ftpuser", ""));	// FTPユーザ
					r["ftp-psw"] = Rossa.decode(inf.getV1_nMssC("ftppassw", ""));	// FTPパスワード
					r["ftp-fil"] = inf.getV1_nMssC("ftpfile", "");	// FTPファイル

					dTable.Rows.Add( r );

					break;
				}
			}

			return dSet;
		}
		/// <summary>
		/// Builds the same columns as create_httpAccessList except the five ftp ones, with one row
		/// that has Num 1 and an empty url. On an exception it logs and returns whatever was built
		/// so far, possibly with no row.
		/// </summary>
		public DataSet create_httpAccessList_dummy()
		{
			DataSet			dSet = null;
			try {
				dSet = new DataSet("httAccList");
				DataColumn[]	dTablePK = new DataColumn[1];
				DataTable	dTable = dSet.Tables.Add("httAcc");
				dTablePK[0] = dTable.Columns.Add("Num", Type.GetType("System.Int32"));
				dTable.Columns.Add("cate", Type.GetType("System.String"));
				dTable.Columns.Add("name", Type.GetType("System.String"));
				dTable.Columns.Add("type", Type.GetType("System.String"));
				dTable.Columns.Add("notice", Type.GetType("System.String"));
				dTable.Columns.Add("when", Type.GetType("System.String"));
				dTable.Columns.Add("intav", Type.GetType("System.String"));
				dTable.Columns.Add("url", Type.GetType("System.String"));
				dTable.Columns.Add("body", Type.GetType("System.String"));
				dTable.Columns.Add("header", Type.GetType("System.String"));
				dTable.Columns.Add("stop", Type.GetType("System.String"));
				dTable.Columns.Add("proxy", Type.GetType("System.String"));
				dTable.Columns.Add("status", Type.GetType("System.String"));
				dTable.Columns.Add("whenHide", Type.GetType("System.String"));
				dTable.Columns.Add("intavHide", Type.GetType("System.String"));
				dTable.Columns.Add("keyw", Type.GetType("System.String"));
				dTable.PrimaryKey = dTablePK;

				DataRow r = dTable.NewRow();
				r["Num"] = 1;
				r["url"] = "";

				dTable.Rows.Add( r );
			} catch ( Exception e ) {
				eLog("[create_httpAccessList_dummy] dSet error!", e);
			}

			return dSet;
		}
		/// ------------------------------------------------------------
		// Summary     : 更新通知メールを出力する
		/// ------------------------------------------------------------
		// Parameter-1 : 添付する内容ファイル
		// Parameter-2 : イベント名
		// Parameter-3 : タイトル行
		/// ------------------------------------------------------------
		// Returns     : true=送信要求した
		/// ------------------------------------------------------------
		public bool send_updateNoticeMail(string contentsFile, string eventName, string titleLine)
		{
			string funcName = "[send_updateNoticeMail][" + eventName + "]";
			log( funcName + " Enter, file=" + contentsFile );

			string	httpConfFile = _cfg.getValue_wM( "http.access.file", "{{ELVATO_HOME}}\\ctrl\\httpGet.txt" );
			// Once -1 is set by a missing flag, file, From or To, every later call returns false
			// without reading anything, until updateNoticeSMTP_ID is reset from outside.
			if(updateNoticeSMTP_ID == -1) {
				return false;	// 定義記録が無い
			}
			// The flag is read only while the ID is -999; a positive ID skips this check.
			if(updateNoticeSMTP_ID == -999) {	// 未確認の場合
				if(! KjLog.getValue_asBool(
						httpConfFile,
						"updateNotice.mail",
						false	// def
				)) {
					updateNoticeSMTP_ID = -1;	// 更新通知の定義はない
					return false;	// 定義記録が無い
										//--- 定義がなければ静かに抜ける
				}
			}

			// 時刻を取得
			string			tStr = _form1.Util.LocalTime;
			// If the conversion gives null, literal placeholders keep tm usable for the body text
			// and the file names.
			string[]		tm = KjTime.convTicksToString(-1, null, null);
			if (tm == null) {
				tm = new string[2];
				tm[0] = "YYYYMMDD";
				tm[1] = "HHMMSS";
			}

			// 設定ファイルからSMTPを取得
			KjLog			confLog = new KjLog(httpConfFile, false);
			StringUtil		text = confLog.readFile_flags(KjLog.rMode.ConfigOrDataFile, 0);
			confLog = null;

			if(text == null) {
				eLog( funcName + " No httpConf! \"" + httpConfFile + "\" NOT found!", null);
				updateNoticeSMTP_ID = -1;	// 更新通知の定義はない
				return false;	// 定義なし
			}

			string[]	smtpInfo = null;
			// Only a positive ID is used, so 0 or the -1 default leaves smtpInfo null. Unlike the
			// From and To checks, a missing server returns without setting -1, so the next call
			// tries again.
			int			svrId = text.getValue_asInt("updateNotice.mail.SMTP-ID", -1);	// IDはエラー時に-1を返す仕様
			if(svrId > 0) {
				smtpInfo = _form1.get_smtpServerInfoA( svrId, false );
				updateNoticeSMTP_ID = svrId;
			}
			if( smtpInfo == null ) {
				eLog( funcName + " No SMTP info for svId=" + svrId, null);
				return false;	// SMTPなし
			}
			
            // From
			string	smFrom = text.getValue_ssC("updateNotice.mail.From", null);
			if(KjString.isNOZLS(smFrom)) {
				eLog( funcName + " Definition error at updateNotice.mail.From:", null);
				updateNoticeSMTP_ID = -1;	// 更新通知の定義はない
				return false;	// 定義なし
			}

            // To
			string	smTo = text.getValue_ssC("updateNotice.mail.To", null);
			if(KjString.isNOZLS(smTo)) {
				eLog( funcName + " Definition error at updateNotice.mail.To:", null);
				updateNoticeSMTP_ID = -1;	// 更新通知の定義はない
				return false;	// 定義なし
			}
			// A long To list is folded: it is split at commas outside parentheses and joined again
			// with a comma, a line break and a space. Example: A,B, if longer than 70 characters,
			// becomes A, then a comma, a line break and a space, then B.
			if(smTo.Length > 70) {
				StringUtil		sTmp = new StringUtil(null, 0);
				int				sTmpCount = sTmp.split_byChar_useEsc(smTo, ',', false, '(', ')');
				for(int i = 0; i < sTmpCount; i++) {
					if(i == 0) {
						smTo = sTmp.getString(i);
					} else {
						smTo = smTo + ",\r\n " + sTmp.getString(i);
					}
				}
			}

            // 本文
			StringBuilder	sb = new StringBuilder(256);
			// The .ElvaTo.encodeThis / encodeEnd markers bracket the part of the body that the
			// mail service is to encode as ISO-2022-JP in 7bit.
			sb.Append(".ElvaTo.encodeThis: send-charset=ISO-2022-JP send-ctEnc=7bit");
			sb.Append("\r\n");
			sb.Append("「" + eventName + "」が更新されています。");
			sb.Append("\r\n");
			sb.Append("\r\n");
			// The date and time here match the ones in the tField file names below.
			sb.Append("[通知元情報] (" + tm[0] + " " + tm[1] + ")");
			sb.Append("\r\n");
			sb.Append("  HOST NAME   : " + System.Net.Dns.GetHostName() );
			sb.Append("\r\n");
			sb.Append("  NetBIOS NAME: " + System.Environment.MachineName );
			sb.Append("\r\n");
			sb.Append("  OS version  : " + System.Environment.OSVersion );
			sb.Append("\r\n");
			sb.Append("  User Domain : " + System.Environment.UserDomainName );
			sb.Append("\r\n");
			sb.Append("  User Name   : " + System.Environment.UserName );
			sb.Append("\r\n");
			sb.Append("\r\n");
			sb.Append("---");
			sb.Append("\r\n");
			sb.Append("PROSERPINE");
			sb.Append("\r\n");
			sb.Append("\r\n");
			sb.Append(".ElvaTo.encodeEnd:");
			sb.Append("\r\n");

			//-----------------------------------
			// 保存したファイルをメールに添付
			//-----------------------------------
			string	tField	= "updateNotice_" + tm[0] + "_" + tm[1];

			// 拡張子を取得
			string	mAttachFileCT			= MailAnalyze.get_cType(contentsFile, null);
			// The extension comes from the content type worked out for the file, not from the
			// file's own name.
			string	mAttachFileExt			= MailAnalyze.get_fileExtension(mAttachFileCT);
			string	mAttachFileName			= null;
			string	mAttachFileNameCharset	= null;
			string	mAttachFileEncType 		= null;

			// For text, the charset is guessed with the configured encType (UTF-8 by default) as a
			// hint, an unrecognised charset falls back to UTF-8 (code page 65001), and the
			// transfer encoding is then chosen to suit that charset.
			if(HttpAccess.isTextContents(mAttachFileCT)) {
				// テキストの場合

				// 214)
				mAttachFileEncType = text.getValue_ssC("updateNotice.mail.encType", "UTF-8");

				// 205)
				mAttachFileNameCharset = KjLog.get_encTypeGuess_F(	// 文字エンコーディングを推定
					contentsFile,
					mAttachFileEncType
				);
				int dummy1;
				TextEnc.getEncodeInt( ref mAttachFileNameCharset, out dummy1, false );
				if(dummy1 < 0) {
					mAttachFileNameCharset = "UTF-8";
					dummy1 = 65001;										// 65001はUTF-8
				}

				// 116)
				mAttachFileEncType = TextEnc.getRecommendableCtEncStr(mAttachFileNameCharset);

				// Writes a MIME part file under smtpInfo[1], named from tField: header lines, a
				// blank line, the raw bytes of the contents file, then another blank line.
				KjLog directLog	= new KjLog(smtpInfo[1], tField, 0, mAttachFileExt);
				directLog.writeText_open("UTF-8", true, KjString.CrLf, false);
				directLog.writeText_one("Content-Type: " + mAttachFileCT + "; charset=\"" + mAttachFileNameCharset + "\"");
				directLog.writeText_one("Content-Transfer-Encoding: " + mAttachFileEncType);
				directLog.writeText_one("");
				directLog.writeBin_fromFile(contentsFile);
				directLog.writeText_one("");
				directLog.Close();
				mAttachFileName = directLog.FileName;
			} else {
				// Non-text contents are copied as they are to the spool file name.
				KjLog directLog	= new KjLog(smtpInfo[1], tField, 0, mAttachFileExt);
				directLog.setTrunc(true);
				KjFile.copyFileAtoB(contentsFile, directLog.FileName, true);
				mAttachFileName = directLog.FileName;
			}

			//----------------------
			// WEリンクファイルを削除
			//----------------------
			KjFile.Delete( contentsFile );
			// The source file and its js sibling are deleted only after the copy above, so only
			// the spool copy remains; the log line at the end still names the deleted path.
			KjFile.Delete(
					KjFile.createFilename_swapExtension(
						contentsFile,
						"js"
					)
				);

 



			//------------
			// mail.txtへ
			//------------
			KjLog	txt	= new KjLog(smtpInfo[1], tField, 0, "mail.txt");
			// mail.txt is a command script: ##ElvaTo.CMD## lines set the date, ID, multipart
			// layout and boundaries, and the other lines are headers and body in order.
			txt.writeText_open("UTF-8", true, "\r\n", true);

			// 日付
			txt.writeText_one("##ElvaTo.CMD##DATE " + tStr);

			// ID
			txt.writeText_one("##ElvaTo.CMD##ID");

			// MULTIPART-MIXED
			txt.writeText_one("##ElvaTo.CMD##MULTIPART-MIXED");

			// ヘッダ部
			txt.writeText_one("MIME-Version: 1.0");	// MIMEバージョンヘッダ必須
			string	subject = "[UpdateNotice] 「" + eventName + "」更新通知";
			txt.writeText_one("Subject: " + subject);
			txt.writeText_one("X-Subject-encoding: iso-2022-jp");
			txt.writeText_one("From: " + smFrom);
			txt.writeText_one("To: " + smTo);
			txt.writeText_one("");

			// ヘッダ部終わり
			txt.writeText_one("##ElvaTo.CMD##BOUNDARY");

			// 本文
			txt.writeText_noCRLF( sb.ToString() );

			// 本文とファイルの境界線
			txt.writeText_one("##ElvaTo.CMD##BOUNDARY");

			// A text attachment is included with its charset and transfer encoding; any other file
			// is included with its content type and an ASCII file name built from tField and the
			// extension.
			if(HttpAccess.isTextContents(mAttachFileCT)) {
				txt.writeText_one(
					".ElvaTo.include: " +
					"src-charset=" + mAttachFileNameCharset +
					" " +
					"send-charset=" + mAttachFileNameCharset +
					" " +
					"send-ctEnc=" + mAttachFileEncType +
					" " +
					"file=\"" + mAttachFileName + "\"");
			} else {
				txt.writeText_one(
					"##ElvaTo.CMD##INC" +
						" as=\"" + mAttachFileCT + "\"" +
						" file=\"" + mAttachFileName + "\"" +
						" cType-rfc2231=false cDisposition-rfc2231=true" +
						" filename=\"" + tField + "." + mAttachFileExt + "\"" +
						" filename-encType=US-ASCII" +
					"");
			}

			// 境界線終了は、最終境界線後に"--"を付加
			txt.writeText_one("##ElvaTo.CMD##BOUNDARY" + "--");


			// 閉じて送信要求
			txt.Close();
			// The sender is signalled only after txt is closed, so the whole script is on disk
			// first; the memo record follows.
			_form1._SMTP.SMTP_SEND.add(1);

			// 送信明細を記録
			create_noticeMail_memo( txt.FileName, subject, smTo, smFrom );


			string[] tmp =  new string[]{
				funcName,
				" Wrote notice mail. \"",
				txt.FileName,
				"\" (attached \"",
				contentsFile,
				"\")"
			};
			log(string.Concat( tmp ) );

			return true;
		}
		/// ------------------------------------------------------------
		// Summary     : mail.txtファイルから明細への仕訳を作成する
		/// ------------------------------------------------------------
		// Parameter-1 : mail.txtファイルのフルパス
		// Parameter-2 : メールの件名
		// Parameter-3 : メールのTo
		// Parameter-4 : メールのFrom
		/// ------------------------------------------------------------
		// Returns     : なし
		/// ------------------------------------------------------------
		private void create_noticeMail_memo(string mailtxt_fname, string subject, string toAddr, string fromAddr)
		{
			// Open 送信明細
			string	funcName = "[create_noticeMail_memo]";
			// 末尾の".mail.txt"を".pending"に置き換える
			KjString	baseName = new KjString(mailtxt_fname);
			string		tmp = ".mail.txt";
			// Example: a name ending in .mail.txt, such as n.mail.txt, becomes n.pending; any
			// other name is used unchanged.
			if(baseName.EndsWith_ssC(tmp)) {
				// 末尾を削除
				baseName.trimTail( tmp.Length, null, true );
				baseName.append(".pending");
			}

			// MCL_ACCESS is claimed, with 5000 as its wait value, before the list file is opened,
			// and it is set back to 0 after the file is closed, so the append happens inside that
			// window.
			_form1.MCL_ACCESS.setAnotB_waiting(-999, -999, 5000, true);

			// log出力
			KjLog		log = new KjLog(false, _baseDir + "\\ctrl", "mailCreateList", "txt");

			log.writeText_open("UTF-8", false, "\r\n", true);


			StringBuilder	sb = new StringBuilder(512);
			// Each record is a fixed lead-in followed by file, subject, To and From, with every
			// field ended by ,::;.
			sb.Append(",::;(new file),::;NEW:,::;");	// 仕様固定
			//-- FILE
			sb.Append(  baseName.String);
			sb.Append(",::;");

			//-- subject
			KjString	sTmp = new KjString(subject);
			// If a field contains the separator, its colon is changed to a full-width one, so each
			// record keeps a fixed field count.
			sTmp.Replace(",::;", ",:：;", true);			// 誤動作を防ぐ(区切り文字列のコロンを全角に変換する)
			sb.Append(  sTmp.String);
			sb.Append(",::;");

			//-- toAddr
			sTmp = new KjString(toAddr);
			sTmp.Replace(",::;", ",:：;", true);			// 誤動作を防ぐ(区切り文字列のコロンを全角に変換する)
			sb.Append(  sTmp.String);
			sb.Append(",::;");

			//-- fromAddr
			sTmp = new KjString(fromAddr);
			sTmp.Replace(",::;", ",:：;", true);			// 誤動作を防ぐ(区切り文字列のコロンを全角に変換する)
			sb.Append(  sTmp.String);
			sb.Append(",::;");
			tmp = sb.ToString();

			// 記録
			if (log.writeText_one_withDate(tmp, null) < 1) {
				eLog(funcName + " writeText_one_withDate() Error!!", null);
			}

			log.Close();
			_form1.MCL_ACCESS.Value = 0;

		}
	}
}
