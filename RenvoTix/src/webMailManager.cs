/*
 * Runs timed new-mail checks for web mail accounts listed in a config file, and provides the
 * dialogs that add, edit, delete, reorder and show those accounts. The constructor and
 * createDataset parse the file into a one-table DataSet held in _dSet. Each row is keyed by type
 * and user and carries a next-access time in seconds. checkAccess is polled, picks the rows that
 * are due, moves their times forward and hands them to a background thread, webMailAccess_th,
 * which runs the checker for each type and pulls the time in when a check fails. Row changes are
 * made under _dSet.mLock/mUnlock and written back by saveDataSet, while checkers report through
 * newMailNotice and LatestMessUnchanged, which keep per-account html and hash files under
 * BaseDir\webMail.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Collections;
using System.Text;
using System.Threading;		// Thread..
using System.Data;

using TorveNix;
using KjFormClassNs;
using KjTcpIp;

namespace RenvoTix
{
	internal partial class webMailManager
	{
		/// <summary>
		/// Owning form; gives access to config, directories, colours, debug output and the
		/// UI-thread dialog helper that the add and edit flows use.
		/// </summary>
		Form1 _f1;
		DbgLog _log;
		/// <summary>
		/// Writes a tagged line to the form's log; does nothing when the form had no log at
		/// construction.
		/// </summary>
		void log(string str){
			if(_log==null) return;
			_log.wLog("[webMailManager]" + str);
		}
		/// <summary>
		/// Same as log, but the line carries "[!]" so errors stand out in the shared log.
		/// </summary>
		void eLog(string str){
			if(_log==null) return;
			_log.wLog("[!][webMailManager]" + str);
		}

		/// <summary>
		/// Shared account table. Its DataSet is null when the config file is missing or yields no
		/// rows; code that reads or changes rows across threads wraps the access in mLock/mUnlock.
		/// </summary>
		KjDataSet _dSet = new KjDataSet(null);
		/// <summary>
		/// Display label per account type, indexed directly by a row's numeric type; for example,
		/// type 6 shows "GG-Type" in the edit dialog captions.
		/// </summary>
		string[] WebType = new string[]{"", "L-Type", "G-Type", "Y-Type", "M-Type", "H-Type", "GG-Type", "N-Type", "LD-Type"};

		/// <summary>
		/// Tick count of the last checkAccess pass that got past the 8-second throttle.
		/// </summary>
		long _checkAccess_ticks=0;
		
		/// <summary>
		/// While false, no row is scheduled or accessed and the stored next times stay as they are.
		/// </summary>
		public bool CheckEnabled = true;		// Trueなら、Webチェックします。

		/// <summary>
		/// Set by checkAccess just before it starts the access thread and cleared by that thread as
		/// it ends; while it is true, checkAccess starts no second thread.
		/// </summary>
		bool _th_execNow=false;
		
		//コンストラクタ
		public webMailManager(Form1 f1)
		{
			_f1 = f1;
			_log = f1.Log;

			//[Ver4.6.6A]
			//　Webメール設定ファイルの名前は、Configから取得(#mail.webmail.config)
			string conff = _f1.get_cfg().getValue_wM("mail.webmail.config", _f1.CtrlDir+"\\webmail.txt");
			// Built with no previous table to inherit from, so each row's next time comes from its
			// info file's write time plus interval, or from now when that file does not exist.
			DataSet mDs = createDataset(conff, null);	// DataSet 作成

			// A null result is stored as is; checkAccess then returns early and the list dialogs
			// find nothing.
			_dSet.DataSet = mDs;

			return;
		}

		public Form1 F1 { get { return _f1; } }

		
		//=============================
		//	情報ファイルの名前を返す。
		//=============================
		public string InfFile(int type, string user)
		{
			// Example: type 6 and user "user1" give "wM006_user1"; characters not allowed in file
			// names are replaced by "_" before ".html" is added under BaseDir\webMail.
			KjString xuser = new KjString( "wM" + type.ToString("000") + "_" + user);
			xuser.swap_chars( KjString.FilenameCharsBad, "_", true);
			string inf = _f1.BaseDir + "\\webMail\\" + xuser.String +".html";

			return inf;
		}
		
		//=============================
		//	情報を設定ファイルから取得して、DataSetを作る
		//	referがあれば、同じアカウントの next はそこから引き継ぐ。
		//	ないときは、詳細ファイルの書込時刻＋interval(ファイルがなければ現在時刻)を設定する
		//=============================
		DataSet createDataset(string fname, DataSet refer)
		{
			string tag = "[createDataset]";

			// The whole file is read as UTF-8; a null result means it could not be read, and no
			// table is built.
			KjLog klog = new KjLog(fname, false);
			
			//#v		文字コードは、UTF-8のみ選択。
			StringUtil cont = klog.readFile_flags(KjLog.rMode.UTF8N, 0);
			if(cont==null)
			{
				log(tag + " NotFound " + fname);
				return null;
			}
			
			//==== データセット作成「ここから」====
			DataSet ds = new DataSet("webMail");
			// One table named "account" with "Num" as primary key. Num counts accepted rows, so it
			// follows file order at load time, and setItems later finds a row again by this key.
			DataTable dt = ds.Tables.Add("account");
			DataColumn[] prmKey = new DataColumn[1];
			//主キー列
			prmKey[0] = dt.Columns.Add( "Num", Type.GetType("System.Int32") );

			dt.Columns.Add( "active", Type.GetType("System.Boolean") );
			dt.Columns.Add( "name", Type.GetType("System.String") );
			dt.Columns.Add( "type", Type.GetType("System.Int32") );
			dt.Columns.Add( "mode", Type.GetType("System.Int32") );
			dt.Columns.Add( "user", Type.GetType("System.String") );
			dt.Columns.Add( "passw", Type.GetType("System.String") );
			dt.Columns.Add( "interval", Type.GetType("System.Int32") );
			dt.Columns.Add( "next", Type.GetType("System.Int64") );

			dt.PrimaryKey = prmKey;
			
			//データセットの値を入れてゆく
			string onePara;
			DataRow row;
			int num=0;
			// Each paragraph returned by getTop is one account entry. The inner while runs at most
			// once per paragraph, because every path leaves it by break.
			while( (onePara = cont.getTop(true) ) != null)
			{
				KjString mKs = new KjString(onePara);

				while(mKs.not_NOZLS){

					//ひとつの"要素"の行頭が <#> なら skip
					if(mKs[0]=='#' || mKs[0]=='/') break;
					log(tag + "[DEBUG] " + mKs.String);
					// Parses the key=value elements of the entry; if nothing can be parsed, the
					// entry is skipped.
					SSSutil sss = mKs.get_elementValue(true, false);
					if(sss==null) break;
			
					row = dt.NewRow();
					row["Num"] = num;

					// A missing "active" key counts as enabled.
					row["active"] = sss.getV1bool_nM("active", true);		// true / フィールドがない場合は true
					// name, user and passw are required. If any is missing, the half-built row is
					// dropped and num is not advanced, so Num values stay consecutive.
					if( (onePara = sss.getV1_nMssC("name", null))==null)
						break;
					row["name"] = onePara;

					// type defaults to 0, which matches none of the checker branches in
					// webMailAccess_th.
					int mtype = sss.getV1int_nM("type", 0);
					row["type"] = mtype;

					row["mode"] = sss.getV1int_nM("mode", 0);
					
					//メールアドレス
					if( (onePara = sss.getV1_nMssC("user", null) )==null)	break;
					//ユーザは暗号化されているので decode
					string user = Rossa.decode(onePara);
					// The user is held decoded in the table and saveDataSet encodes it again on
					// write. passw stays in its file form in the table and is only decoded by
					// webMailAccess_th and the edit dialog.
					row["user"] = user;

					//パスワード
					if( (onePara = sss.getV1_nMssC("passw", null))==null)	break;
					row["passw"] = onePara;

					//間隔
					int mInterval = sss.getV1int_nM("interval", 0);
					//	最小値は 60sec
					if(mInterval < 60) mInterval = 60;
					// The interval is in seconds and is raised to at least 60; for example, a file
					// value of 30 is stored as 60.
					row["interval"] = mInterval;

					//次回アクセス時刻
					long nextSec = -1;

					//同じアカウントがあれば、referから取得する
					if(refer!=null)
						nextSec = getNextAccessTime(refer, mtype, user);
						
					//前回データがない(上記で未設定,あるいは、referなし)ならファイル書込時刻+interval
					if(nextSec < 0)
					{
						// Example: an info file last written at second 10000 with interval 600
						// gives next = 10600. With no info file, next is now, so the account is
						// due on the next pass.
						long wTime = KjTime.getTicks_fileLastWrite(InfFile(mtype, user));
						if(wTime < 0)
						{
							nextSec = KjTime.NowInSec;
						}
						else
						{
							nextSec = KjTime.convTicksToSec(wTime) + mInterval;
						}
					}
					// When refer holds the same type and user, its next time is kept, so reloading
					// after an add does not reset the existing schedules.
					row["next"] = nextSec;
		
					dt.Rows.Add(row);
					num++;
					break;
				}
			}

			// A file with no usable entries gives null rather than an empty table, and callers
			// treat that as having no accounts.
			if(ds.Tables[0].Rows.Count<1)
			{
				log(tag + " Empty, " + fname);
				return null;
			}
			
			log(tag + " Rows=" + ds.Tables[0].Rows.Count);
			
			return ds;
		}
		
		//=============================
		//	アクセス時刻かチェック
		//=============================
		public void checkAccess()
		{
			string tag = "[checkAccess]";

			//Webチェック「無効」なら、即時 return
			if(!CheckEnabled) return;
			
			//チェック間隔は、8秒
			if(KjTime.getDiff_tik2sec(_checkAccess_ticks) < 8) return;
			// Throttle: a call that comes less than 8 seconds after the last accepted one returns
			// at once. The stamp is taken before the table is locked.
			_checkAccess_ticks = KjTime.Now;

			int i;
			// Collects <type with mode, name, user, passw> for every due row, to be handed to the
			// thread after the lock is released.
			TripleStr tr1 = new TripleStr(0);
			_dSet.mLock();
			// The unlock is needed here because this early return skips the unlock after the loop.
			if(_dSet.DataSet==null){
				_dSet.mUnlock();
				return;
			}
			for(i=0; i<_dSet.RowCount; i++)
			{
				try{
					// A row whose active or next value cannot be cast throws; the catch skips only
					// that row and the loop goes on.
					bool actv = (bool)_dSet.DataSet.Tables[0].Rows[i]["active"];
					if(actv){
						long next = (long)(_dSet.DataSet.Tables[0].Rows[i]["next"]);

						// A row is due once its stored time, in seconds, lies in the past.
						if(next < KjTime.NowInSec)
						{
							string name = _dSet.get_contentsStr(0, i, "name", "");
							int type = _dSet.get_contentsInt(0, i, "type", 0);
							string user = _dSet.get_contentsStr(0, i, "user", "");
							string passw = _dSet.get_contentsStr(0, i, "passw", "");

							//mode
							int mode = _dSet.get_contentsInt(0, i, "mode", 0);
							// Packs mode into the upper 16 bits. Example: type 6 with mode 0x4000
							// becomes 0x40000006; webMailAccess_th tests bit 0x40000000 for auto
							// display and masks with 0xffff to get 6 back.
							mode <<= 16;
							//typeをここでmodeとくっつける
							type = (type | mode);
							//スレッドに渡す <type, name, user, passw>
							tr1.addAtLast(type, new string[]{name, user, passw});
							log( tag + " type=0x" + type.ToString("X") + " name=" + name + " user=" + user);

							//次回時刻を更新
							int mInterval = _dSet.get_contentsInt(0, i, "interval", 1200);
							// next moves forward from its old scheduled value, not from now. After
							// a long pause, when that value is still in the past, next restarts
							// from now.
							next += mInterval;
							// Example: next 1000, interval 600 and now 1100 give 1600. If now is
							// 2000, 1600 is still in the past, so next becomes 2600.
							if(next < KjTime.NowInSec) next = KjTime.NowInSec + mInterval;
							// The new time is written before the access runs, so the following
							// passes do not pick the row again while the thread is still working
							// on it.
							_dSet.set_contents(0, i, "next", next);
						}
					}
				}catch{
					//exceptionは構わず continue to next loop
				}
			}
			_dSet.mUnlock();

			// No due rows were found, so no thread is needed.
			if(tr1.Length < 1) return;		//現時刻のアカウントなし

			//スレッドが走っていたら、リターンする(_th_execNowで判定)
			if(_th_execNow)
			{
				//次回のチェックで再度アクセスされるように設定しておく。
				checkAccess_execLater(tr1);

				// The busy flag is left untouched here. The rows collected in this pass were set
				// back to now by checkAccess_execLater, so a pass after the running thread ends
				// picks them up again.
				log(tag + " Exec Later");
				return;
			}

			//スレッド起動
			_th_execNow=true;	log(tag + " Exec thread...");
			// The collected list is the thread's only parameter. If go fails, the flag is cleared
			// so a later pass can start a thread, but the rows' next times have already moved
			// forward.
			Threader.X af = new Threader.X(webMailAccess_th);
			Threader th = new Threader(af, tr1);
			th.priority=-2;
			if(!th.go())	_th_execNow = false;

			return;
		}
		
		//===================================
		//	スレッドが実行中なら、次回のチェックで再度アクセスされるよう、
		//	該当アカウントの next を現在時刻に設定する
		//===================================
		void checkAccess_execLater(TripleStr vals)
		{
			// The lock is taken here, so callers must not already hold it.
			_dSet.mLock();
			try{
				// One timestamp is used for all entries, so they all become due together.
				long accessNowInSec = KjTime.NowInSec;
				while(true)
				{
					object[] ans = null;
					// Takes the next packed entry; the loop ends when ans comes back null.
					int type = vals.getTop_nM(ref ans, true);
					if(ans==null)	break;

					string user = ans[1] as string;
					// Example: 0x40000006 becomes 6, which matches the table's type column for the
					// lookup below.
					type &= 0xffff;		//modeを除く
				
					//次回アクセス時刻を現在時刻に設定する
					setNextAccessTime(_dSet.DataSet, type, user, accessNowInSec);
				}
			}catch{}
			_dSet.mUnlock();
			return ;
		}
		
		//=================================
		//	各アカウントへアクセスするスレッド
		//	失敗したら、next時刻を5分後に設定する
		//=================================
		private void webMailAccess_th(object[] prms)
		{
			#region DbgAccess
			string tag = "[webMailAccess_th]";
			try{

			log(tag + KjString.str_Enter);
			
			// The parameter array holds the list built by checkAccess; each entry is <packed type,
			// name, user, passw as stored>.
			TripleStr tr1 = prms[0] as TripleStr;
			if(tr1==null)	return;

			//アクセス
			//object[] <type, name, user, passw>
			while(true)
			{
				object[] ans = null;
				int type = tr1.getTop_nM(ref ans, true);
				if(ans==null)	break;

				// A missing name only affects the name shown by the checker and the log.
				string name = ans[0] as string;		if(name==null)	name = "(Unknown)";
				string user = ans[1] as string;
				//decode
				string passw = Rossa.decode( ans[2] as string );

				//modes: DisplayMe=0x40000000
				bool isDispMe = false;
				// This bit is mode 0x4000 shifted up by checkAccess; it is passed to each
				// checker's exec as the display flag.
				if( (type & 0x40000000)==0x40000000)	isDispMe = true;
				
				type &= 0xffff;		//modeを除く
				
				log( tag + " type=" + type + "  name=" + name + "  user=" + user );
			
				// Each type is tested on its own branch. A type that matches no branch counts as a
				// success and is not rescheduled.
				bool execSuccess = true;
				
				//Yahoo
				if(type==3)
				{
					webMailCk_yah ck1 = new webMailCk_yah(this, name, user, passw);
					//	true..Disp me
					int ret = ck1.exec(isDispMe);
					// For types 3, 4 and 5, only a negative return counts as a failure.
					if(ret<0)	execSuccess = false;
				}

				//Mixi
				if(type==4)
				{
					webMailCk_mixi ck1 = new webMailCk_mixi(this, name, user, passw);
					//	true..Disp me
					int ret = ck1.exec(isDispMe);
					if(ret<0)	execSuccess = false;
				}

				//Hotmail
				if(type==5)
				{
					webMailCk_hotm ck1 = new webMailCk_hotm(this, name, user, passw);
					int ret = ck1.exec(isDispMe);
					if(ret<0)	execSuccess = false;
				}

				//Gmail
				if(type==6)
				{
					webMailCk_gmail ck1 = new webMailCk_gmail(this, name, user, passw);
					int ret = ck1.exec(isDispMe);
					// For types 6 and 8, the check counts as a success only when exec returns
					// exactly 1.
					if(ret!=1)	execSuccess = false;
				}
				
				//LiveDoor
				if(type==8)
				{
					log(tag + "[DEBUG!] Gmail-LiveDoor name=" + name + " user=" + user);
					webMailCk_gmailLiveDoor ck1 = new webMailCk_gmailLiveDoor(this, name, user, passw);
					int ret = ck1.exec(isDispMe);
					if(ret!=1)	execSuccess = false;
				}

				//	失敗なら、next時刻を 5[min] 後にする
				if(!execSuccess)
				{
					string tmp = KjTime.convTicksToString(-1 , "") + " Failed, type=" + type + " user=" + user;
					// The failure goes to the error log and, in debug mode, also to the form's web
					// mail output.
					eLog( tag + tmp);
					if(_f1.DebugNow){	_f1.Henrietta.add_wM(tmp + "\r\n");	}

					// getInterval needs the lock, so the lock is taken just for that call and
					// released before the steps below.
					_dSet.mLock();
					long mInterval = getInterval(_dSet, type, user);
					_dSet.mUnlock();

					// A retry only brings the time forward. With interval 1200, next becomes
					// now+300 instead of the later time checkAccess set. An interval of 300 or
					// less, or -1/-2 for a missing row, leaves the schedule as is. mInterval is
					// reused here to hold the absolute retry time.
					if(mInterval > 300)
					{
						mInterval = KjTime.NowInSec + 300;
						_dSet.mLock();
						setNextAccessTime(_dSet.DataSet, type, user, mInterval);
						_dSet.mUnlock();
						if(_f1.DebugNow){
							_f1.Henrietta.add_wM("WebMail Checker: 再Try設定 Time=" + KjTime.convSecToString(mInterval, "") + "\r\n");
						}
					}
				}
				
			}	//while() of 次のアカウントチェック

			}catch(Exception ex){
				// An exception stops the remaining entries in the list, and control still reaches
				// the flag reset below.
				eLog(tag + ex.ToString());
			}

			// Clearing the flag lets checkAccess start a new thread on a later pass.
			_th_execNow=false;	log(tag + KjString.str_End);
			#endregion

			Thread.CurrentThread.Abort();
		}
		
		//====================================
		// 詳細ファイルのタイムスタンプを現在時刻で更新する
		//====================================
		public void updateFiledate(string infFile)
		{
			try{
				// createDataset takes an account's first next time from this file's last write
				// time, so touching it moves that base to now.
				FileInfo fo = new FileInfo(infFile);
				if(fo==null) return;
				// Errors such as a missing file are swallowed by the catch, and the times are left
				// as they were.
				fo.CreationTime = DateTime.Now;
				fo.LastWriteTime = DateTime.Now;
			}catch{}
		}
		
		//=========================================
		//	新着が来た時の決まり手続き
		//	popUp: Jan.2016
		//=========================================
		public void newMailNotice(string newFile, string infFile, bool popUp, string id, string user)
		{
			string tag = "[newMailNotice][" + id + "][" + user + "]";
			// With no new file there is nothing to copy or report.
			if(newFile==null)	return;
			
			// Copies the freshly built page over the account's info file; a null result means the
			// copy failed.
			if(KjFile.copyFileAtoB(newFile, infFile, true)==null)
			{
				string msg = " Couldnot ovwerwite! Try1\r\nnewFile=" + newFile + "\r\ninfFile=" + infFile;
				eLog(tag + msg);
				if(_f1.DebugNow){	_f1.Henrietta.add_wM(msg);	}
				
				//削除してから再試行
				KjFile.Delete(infFile);
				// After a failed copy, the target is deleted and the copy is tried once more after
				// half a second. A second failure ends the call without any notice.
				Thread.Sleep(500);

				if(KjFile.copyFileAtoB(newFile, infFile, true)==null)
				{
					msg = " Couldnot ovwerwite! Try2\r\nnewFile=" + newFile + "\r\ninfFile=" + infFile;
					eLog(tag + msg);
					if(_f1.DebugNow){	_f1.Henrietta.add_wM(msg);	}
					return;	
				}
			}

			string cap = "New Arrival in WebMail: \"" + id +"\" user=\"" + user + "\"  ";
			log(tag + cap);

			// The form's title loop gets the info file, the caption and the new file.
			_f1._TtlLoop.setTitleLoopMessage(infFile, cap, newFile, "titleLoop");
			
			// With popUp set, the info file is also opened through Colors.execWebApp.
			if(popUp)
			{
				//	デフォルトブラウザで表示要求
				_f1.Colors.execWebApp(infFile);
			}
		}
		
		//============================
		//	STANDARD ヘッダ
		//============================
		public string getCommonHeader(string id, string user)
		{
			// Example: id "Mail" and user "user1" give a head titled "Mail  -  user1" that
			// declares UTF-8 and includes the CSS from CtrlDir. The text ends right after <body>,
			// and callers append the rest.
			StringBuilder sb = new StringBuilder(128);
			sb.Append("<html><head>");
			sb.Append("<meta HTTP-EQUIV=\"content-type\" CONTENT=\"text/html; charset=UTF-8\">");
			sb.Append("<title>");
			sb.Append(id);
			sb.Append("  -  ");
			sb.Append(user);
			sb.Append("</title>");
			sb.Append(PushToBrowser.cssDefinitions(_f1.CtrlDir) );
			sb.Append("</head><body>");
			return sb.ToString();
		}


		//===============================================
		//	サーバー＞追加
		//===============================================
		public void addEntry()
		{
			KjInputForm cInputForm ;
			//form1の近くに表示する
			int x = _f1.Left -10;
			int y = _f1.Top -10;
			
			cInputForm = new KjInputForm(
				 x, y
				, "Webメールの新着チェックの項目を追加します"
				, "Add a entry - WebMail Checker"
				, _f1.Colors
				);

			StringUtil items = null;
			// Field 1 is free text; a null list means no preset choices.
			cInputForm.set_selectList(1, ref items, "Name: Webメール名(識別用)", false);
			
			// Field 2 offers only types 3, 4, 6 and 8, each keyed by its type number, which
			// addEntry_Ev1 reads back with get_select2index.
			items = new StringUtil(null, 0);
				items.add(3, WebType[3] + ": Yahoo!メール");
				items.add(4, WebType[4] + ": Mixiメッセージ");
				items.add(6, WebType[6] + ": Gmail(google) など");
				items.add(8, WebType[8] + ": LiveDoorメール");
			cInputForm.set_selectList(2, ref items, "Type: Webメールタイプ", true);
			
			StringUtil mUser = null;
			// IME is switched off for the login name field.
			cInputForm.set_ImeMode(3, ImeMode.Off );
			cInputForm.set_selectList( 3, ref mUser, "User: Loginユーザ名", false);
			
			cInputForm.Obligatory = 7;
			
			//イベントデリゲート
			KjInputForm.InputEndEventHandler ev = new KjInputForm.InputEndEventHandler(addEntry_Ev1);
			// addEntry_Ev1 runs when the dialog ends.
			cInputForm.addEv_OnInputEnd( ev );
			
			cInputForm.TopLevel = true;
			cInputForm.Show( _f1 );
		}
		void addEntry_Ev1(object s, InputEndEventArgs ev)
		{
			// A cancelled dialog does nothing.
			if( ! ev.result ) return;
			
			//ev.Select1 ssname
			int type = ev.get_select2index(0);
			//重複判定
			bool alreadyRegist = false;
			_dSet.mLock();
			// isEntryExists reads _dSet rows and relies on the caller to hold the lock.
			alreadyRegist = isEntryExists(type, ev.Select3);
			_dSet.mUnlock();

			//スレッドで「重複なら通知して終わる」　＋　パスワード入力ダイアログ表示へ
			Threader.X af = new Threader.X(addEntry_th);
			// Parameters go in the order <already, name, type, user>. addEntry_th and
			// dlg_addEntry2ndInput read them by these positions.
			Threader th = new Threader(af, alreadyRegist, ev.Select1, type, ev.Select3);
			th.go();
		}
		
		//======================================
		//typeNew : 新登録タイプ, userNew: 新規ユーザID
		//======================================
		public bool isEntryExists(int typeNew, string userNew)
		{
			try
			{
				for(int r=0; r<_dSet.RowCount; r++)
				{
					try
					{
						string user = _dSet.DataSet.Tables[0].Rows[r]["user"] as string;
						
						if(user==null || !user.Equals(userNew) ) continue;	//continue

						//ユーザが等しければ、タイプも調査する
						int type = (int)_dSet.DataSet.Tables[0].Rows[r]["type"];
						if(type==typeNew)	return true;
						//ユーザが等しくても、タイプが異なるならこれはNewUserだ
						
					}catch{}
				}
				
			}catch{}
			
			// Returns false when no row matches, and also when the table cannot be read.
			return false;
		}
		
		//=------------------------------
		//	指定タイプ×ユーザの AccessInterval を返す。
		//	*you call this func. with mLock of dSet.
		//=------------------------------
		public long getInterval(KjDataSet ds, int typeNew, string userNew)
		{
			string tag = "[getInterval]";

			try
			{
				// Scans the KjDataSet it is given, and the caller holds that set's lock.
				for(int r=0; r<ds.RowCount; r++)
				{
					int mInt=-1;
					try
					{
						string user = ds.get_contentsStr(0, r, "user", null);
						if(_f1.DebugNow)
						{
							log(tag + " checking " + user);
						}
						
						if(user==null || !user.Equals(userNew) ) continue;	//continue

						//ユーザ等しければ、タイプも調査する
						int type = ds.get_contentsInt(0, r, "type", -1);

						if(_f1.DebugNow)
						{
							log(tag + " Found, usr=" + user + " typ=" + type);
						}
						
						if(type==typeNew)
						{
							//find!
							mInt = ds.get_contentsInt(0, r, "interval", -1);
							// Returns -2 when the row is found but its interval is missing or
							// negative; -1 below means no row matched. A row with interval 600
							// gives 600.
							if(mInt < 0) return -2;
							return mInt;
						}
						//ユーザが等しくても、タイプが異なるならこれはNewUserだ
						
					}catch{}
				}
			}catch(Exception ex)
			{
				eLog(tag + ex.ToString());
			}
			
			// Reaching this line means no row matched, and that is logged as an error.
			eLog(tag + " NotFound, type=" + typeNew + " user=" + userNew);
			return -1;
		}
		
		//=------------------------------
		//	指定タイプ×ユーザの nextAccess Time を返す。
		//	指定された DataSet を検索
		//=------------------------------
		long getNextAccessTime(DataSet ds, int typeNew, string userNew)
		{
			try
			{
				// Searches the given DataSet without locking. In createDataset that is the
				// previous table, passed in while the caller holds the lock.
				for(int r=0; r<ds.Tables[0].Rows.Count; r++)
				{
					try
					{
						string user = ds.Tables[0].Rows[r]["user"] as string;
					
						if(user==null || !user.Equals(userNew) ) continue;	//continue
						//ユーザ等しければ、タイプを判定
						int type = (int)ds.Tables[0].Rows[r]["type"];
						if(type==typeNew)
						{
							//find!
							return (long)ds.Tables[0].Rows[r]["next"];
						}
						//ユーザが等しくても、種別が異なるならこれはNewUserだ
					}catch{}
				}
			}catch{}
			
			// -1 makes createDataset fall back to the info file's write time.
			return -1;	//notFound
		}
		
		//=------------------------------
		//	指定タイプ×ユーザの nextAccess Time をセット。
		//
		//	*you call this func. with mLock of dSet.
		//=------------------------------
		int setNextAccessTime(DataSet ds, int type, string user, long nextTimeSec)
		{
			try{
				// Only the first row matching both user and type is changed. The return is its
				// index, or -1 when none matches, and no caller here uses it.
				for(int r=0; r<ds.Tables[0].Rows.Count; r++)
				{
					try{
						string userTable = ds.Tables[0].Rows[r]["user"] as string;
					
						if(userTable==null || !userTable.Equals(user) ) continue;	//continue
						//ユーザ等しければ、タイプ判定
						int typeTable = (int)ds.Tables[0].Rows[r]["type"];
						if(typeTable==type)
						{
							ds.Tables[0].Rows[r]["next"] = nextTimeSec;		//set up
						
							return r;
						}
						//ユーザが等しくても、タイプが異なるならこれはNewUserだ
						
					}catch{}
				}
			}catch{}
			
			return -1;
		}

		void addEntry_th(object[] prm)
		{
			bool already = (bool)prm[0];
			// For a duplicate, a message naming the user (prm[3]) and type (prm[2]) is shown, and
			// the flow stops.
			if(already)
			{
				//重複なら通知して終わる
				PopupMessage.execBy_DLG(_f1, "Already registed: 既に " + prm[3] + " で登録があります.\r\n(WebMail Type=" + (int)prm[2] + ")"
					, 30, PopupMessage.DispMode.FadeOut_Wait | PopupMessage.DispMode.TopMost, _f1.Colors);
				return;
			}
			
			//UIスレッドでダイアログを開く
			_f1.execDlg_p1( new Form1.DLG_p1(dlg_addEntry2ndInput), prm);
			
			// The second dialog is opened through the form on its UI thread with the whole
			// parameter array, and then this worker ends itself.
			Thread.CurrentThread.Abort();
		}

		//========================================
		//	パスワード入力ダイアログ表示へ
		//========================================
		private void dlg_addEntry2ndInput(object param)
		{
		try{	//	callback func!

			// Index 0 of the array is the duplicate flag, so name, type and user sit at 1, 2 and
			// 3.
			object[] ans = param as object[];
			string ssName = ans[1] as string;
			int type = (int)ans[2];
			string user = ans[3] as string;

			KjInputForm cInputForm ;
			//form1の近くに表示する
			int x = _f1.Left -10;
			int y = _f1.Top -10;
			
			cInputForm = new KjInputForm(
				 x, y
				, "Webメール「"+ ssName + "」の新着チェック (" + user + ")"
				, "Add a entry - WebMail Checker " + ssName + " (" + user + ")"
				, _f1.Colors
				);


			StringUtil items = null;
			// Field 1 takes the password in masked input mode.
			cInputForm.passwMode = 1;		//passw
			cInputForm.set_ImeMode(1, ImeMode.Disable);

			cInputForm.set_selectList(1, ref items, "Password: " + user +"のパスワード", false);
			
			items = new StringUtil(null, 0);
			// Interval choices in minutes; addEntry_Ev2 reads the chosen text back as a number.
			items.add( "10 [min]");
			items.add( "" );
			items.add( "5 [min]");
			items.add( "20 [min]");
			items.add( "30 [min]");
			items.add( "40 [min]");
			items.add( "50 [min]");
			items.add( "60 (1 hour)");
			items.add( "120 (2 hour)");
			items.add( "180 (3 hour)");
			items.add( "360 (6 hour)");

			cInputForm.set_ImeMode(2, ImeMode.Disable);
			cInputForm.set_selectList(2, ref items, "Interval: チェック間隔[分] (範囲: 5～)", false);
			
			items = new StringUtil(null, 0);
				items.add( "Auto ON: 詳細を自動で表示");
				items.add( "OFF: 自動で表示しない");

			cInputForm.set_selectList(3, ref items, "Auto Info: 新着時の自動詳細表示", true);

			// The next stage needs name, type and user, so they are passed on through UserObj in
			// that order.
			object[] vals = new object[3]{ ssName, type, user};
							
			cInputForm.UserObj = vals;
			
			cInputForm.Obligatory = 7;
			
			
			//イベントデリゲート
			KjInputForm.InputEndEventHandler ev = new KjInputForm.InputEndEventHandler(addEntry_Ev2);
			cInputForm.addEv_OnInputEnd( ev );
			
			cInputForm.TopLevel = true;
			cInputForm.Show( _f1 );

			}catch(Exception ex){	eLog("[dlg_addEntry2ndInput]" + ex.ToString());	}
		}
		void addEntry_Ev2(object s, InputEndEventArgs ev)
		{string tag = "[addEntry_Ev2]";
		try{
				if( ! ev.result ) return;
			
			//Select1	pw
			//	先に暗号化する
			//

			object[] vals = ev.UserObj as object[];

			//stringのEscape ver3.8.9z
			KjString nameJPE = new KjString(vals[0] as string);	//ss-name, escaped, JapaneseEncode
			// Replaces '"' in the name with a full-width quote, so the name="..." value written
			// below stays enclosed by its own quotes when createDataset reads the file again.
			nameJPE.swap_chars("\"", "”", true);

			// User and password go into the file through Rossa.encode. createDataset applies
			// Rossa.decode to user and keeps passw as written.
			string user = Rossa.encode( vals[2] as string);
			string pw = Rossa.encode( ev.Select1 );
			//check interval
			int mInterval = 5;
			KjString.convToInteger32(ev.Select2, ref mInterval);
			// Example: a value of 20 becomes 1200 seconds. Anything below 5 becomes 5, which is
			// 300 seconds.
			if(mInterval < 5) mInterval = 5;
			mInterval *= 60;	//seconds

			//選択によって変わるモード
			string nichi = "0";
			// Choosing "Auto ON" writes mode 0x4000, the bit that checkAccess shifts up into the
			// display flag.
			if(ev.Select3.StartsWith("Auto") )	nichi = "0x4000";
			
			//ファイルに出力する
			// name type user passw mode
			StringBuilder sbld = new StringBuilder(128);
			// The line uses the same key=value form that createDataset reads. It is appended to
			// the config file, so the new account becomes the last row after the reload.
			sbld.Append( "active=true ");
			sbld.Append( "name=\"" + nameJPE.String + "\" ");
			sbld.Append( "type=" + (int)vals[1] + " ");
			sbld.Append( "user=\"" + user + "\" ");
			sbld.Append( "passw=\"" + pw + "\" ");
			sbld.Append( "interval=" + mInterval + " ");
			sbld.Append( "mode=" + nichi +" " );
			
			//Ver4.6.6A	ファイル名を外出し
			string conff = _f1.get_cfg().getValue_wM("mail.webmail.config", _f1.CtrlDir+"\\webmail.txt");
			KjLog kLog = new KjLog(conff, true);
			
			kLog.writeText_openAppend("UTF-8", true);
			kLog.writeText_one( sbld.ToString() );
			
			kLog.Close();

			//データセット
			DataSet mDs = null;

			_dSet.mLock();
			// Rebuilds the table from the whole file while holding the lock. The current table is
			// passed as refer, so existing accounts keep their next times.
			mDs = createDataset(conff, _dSet.DataSet);	// DataSet 作成
			//added[ver4.7.6A]	exclusive
			if(mDs!=null)	_dSet.DataSet = mDs;
			_dSet.mUnlock();
			
			if(mDs==null)
			{
				eLog(tag + " createDataset() returned null");
				return;
			}
			
			//スレッドにて通知
			Threader.X af = new Threader.X(addEntryLast_th);
			// The confirmation runs on its own thread; it gets the plain user and the interval in
			// seconds.
			Threader th = new Threader(af, nameJPE.String, vals[2], mInterval);
			th.go();

		}catch(Exception ex){	eLog(tag + ex.ToString());	}
			
			return;
		}
		
		void addEntryLast_th(object[] prm)
		{
			// Parameter order is <name, user, interval seconds>, as built in addEntry_Ev2.
			string name = prm[0] as string;
			string user = prm[1] as string;

			KjMessageBox.execBy_DLG(_f1, _f1.Colors, "Add Entry: \"" + name + "\"  user=" + user, 
				"「" + name + "」を追加しました.\r\nUser: " + user + "\r\nチェック間隔: " + (int)prm[2] + "[秒]",
				PopupMessage.DispMode.FadeOut_Wait | PopupMessage.DispMode.DialogFrame
				);
			
			Thread.CurrentThread.Abort();
		}

		//=====================================
		//	アカウントの削除
		//=====================================
		public void deleteEntry()
		{
			//対象リストを作る
			string[] neta = getEntrySelecter(true);
			if( neta==null )	return;

			// The list opens 10 pixels down and right of the form; the value of the chosen item is
			// "type:user".
			KjSelectForm cs = new KjSelectForm(_f1.Left+10, _f1.Top+10, _f1.Colors, neta, 0, "削除する登録を選択してください" );
			cs.hideDisplay_value();						//hideThis. ver3.8.10
			KjSelectForm.SelectOkEventHandler ev = new KjSelectForm.SelectOkEventHandler(deleteEntry_Ev);
			cs.addEv_OnSelectOk( ev );
			cs.TopLevel = true;
			cs.ShowDialog(_f1 );
		}

		void deleteEntry_Ev(object s, SelectOkEventArgs ev)
		{
			//type:user を分割
			KjString ks1 = new KjString(ev.selectedValue);
			// Example: "6:user1" splits into type 6 and user "user1".
			ks1.Divide(":", null);
			int type = ks1.get_divFormer_asInt(0);
			ks1.useLatter();		//user name

			//file名
			string inf = InfFile(type, ks1.String);
			// The info file is deleted first, even when no row matches below.
			KjFile.Delete(inf);
			//DSETからも消しとかないとね. Ver4.7.8A
			if(!deleteRow(type, ks1.String))	return;

			// The file is rewritten only when a row was removed. saveDataSet(true) takes the lock
			// itself, and deleteRow has already released it.
			saveDataSet(true);

			Threader.X af = new Threader.X(deleteEntry_th);
			// The popup shows the list text of the chosen entry.
			Threader th = new Threader(af, ev.listValue);
			th.go();
		}

		void deleteEntry_th(object[] prm)
		{
			string show = prm[0] as string;
			PopupMessage.execBy_DLG(_f1, "登録を削除しました。\r\n\r\n" + show, 30, PopupMessage.DispMode.FadeOut_Wait | PopupMessage.DispMode.TopMost, _f1.Colors);
			Thread.CurrentThread.Abort();
		}

		//=======================================
		//	指定タイプ×ユーザの 行を削除
		//=======================================
		public bool deleteRow(int type, string user)
		{
			// The finally block releases the lock on every path, including the return inside the
			// loop.
			_dSet.mLock();
			try
			{
				// Callers reach this without holding the lock, so it is taken here.
				for(int r=0; r<_dSet.RowCount; r++)
				{
					string user2 = _dSet.get_contentsStr(0, r, "user", null);
					if(user2==null || !user2.Equals(user) ) continue;	//continue
					//ユーザ等しければ、タイプを判定
					int type2 = _dSet.get_contentsInt(0, r, "type", 0);
					if(type2==type)
					{
						//find!
						return _dSet.removeRow(0, r);
					}
					//ユーザが等しくても、種別が異なるならこれはNewUserだ
				}	//for(r<RowCount)
			}catch{}
			finally{ _dSet.mUnlock(); }

			//notFound
			return false;
		}
		
		//=-------------------------------
		//	DataSetを設定ファイルに保存する。
		//	wLockしたか指定で実行する
		//=-------------------------------
		bool saveDataSet(bool wLock)
		{
			StringBuilder sb = new StringBuilder(256);
			
			//_dSet.DataSetがnullなら、
			if(_dSet.DataSet==null)		return false;
			
			// wLock is false only when the caller already holds the lock, as changeOrder_Ev does.
			// The null check above runs before any locking.
			if(wLock)_dSet.mLock();
			try{
				int i=0;
				for(i=0; i<_dSet.RowCount; i++)
				{
					//Active		//true / if false
					bool actv = true;
					// An unreadable active value is written as true.
					try{actv = (bool)_dSet.DataSet.Tables[0].Rows[i]["active"];}catch{}
					sb.Append("active=" + actv.ToString() + " ");

					//name
					string name = _dSet.get_contentsStr(0, i, "name", "");
					sb.Append("name=\"" + name + "\" ");
					
					//type
					int type = _dSet.get_contentsInt(0, i, "type", 0);
					sb.Append("type=" + type + " ");
					
					//user
					string user = _dSet.get_contentsStr(0, i, "user", "");
					//	encodeする
					user = Rossa.encode(user);
					// The user, held decoded in the table, is encoded again, while passw is
					// written as stored, so both read back through createDataset in their original
					// form.
					sb.Append("user=\"" + user + "\" ");

					//pw
					string pw = _dSet.get_contentsStr(0, i, "passw", "");
					sb.Append("passw=\"" + pw + "\" ");

					//interval
					int intv = _dSet.get_contentsInt(0, i, "interval", 0);
					sb.Append("interval=" + intv + " ");

					//mode
					int mode = _dSet.get_contentsInt(0, i, "mode", 0);
					// Mode is written in hex; for example, 0x4000 becomes "mode=0x4000".
					sb.Append("mode=0x" + mode.ToString("X") + " ");
					
					//改行
					sb.Append("\r\n");
				}
			}catch{}
			if(wLock)_dSet.mUnlock();

			//backup Org.file
			string conff = _f1.get_cfg().getValue_wM("mail.webmail.config", _f1.CtrlDir+"\\webmail.txt");
			// The old file is kept as ".bak" before the file is written fresh. Both steps happen
			// after the lock is released.
			KjFile.Rename(conff, conff + ".bak", true);
			KjLog kLog = new KjLog(conff, true);
			
			kLog.writeText_openAfresh("UTF-8", true);
			// Each row already ends with CRLF, so no extra line break is added.
			kLog.writeText_noCRLF( sb.ToString() );
			
			kLog.Close();

			return true;
		}

		//=====================================
		//	メールを 表示
		//	webmail ver4.7.5A
		//=====================================
		public void showEntry()
		{
			//対象リストを作る
			string[] neta = getEntrySelecter(true);
			if( neta==null )	return;

			KjSelectForm cs = new KjSelectForm(_f1.Left+10, _f1.Top+10, _f1.Colors, neta, 0, "表示する項目を選択してください" );
			cs.hideDisplay_value();						//hideThis. ver3.8.10
			KjSelectForm.SelectOkEventHandler ev = new KjSelectForm.SelectOkEventHandler(showEntry_Ev);
			cs.addEv_OnSelectOk( ev );
			cs.TopLevel = true;
			// The list is wider and allows several choices; showEntry_Ev splits a multi-choice
			// value by ev.Separator.
			cs.FormWidth = 700;	cs.FormHeight = 400;
			//複数選択したいので。ver4.7.5A
			cs.MultiSelect = true;
			cs.ShowDialog(_f1 );
		}

		void showEntry_Ev(object s, SelectOkEventArgs ev)
		{
			//for many select.	ver4.7.5A
			StringUtil su = null;
			KjString ks = new KjString(ev.selectedValue);
			// With a separator, the value holds several "type:user" keys; otherwise it is a single
			// key.
			if(ev.Separator!=null)
			{
				su = ks.split_byStr(ev.Separator);
			}else
			{
				su = new StringUtil(null, 0);
				su.add(ev.selectedValue);
			}
			
			try{
			while(su!=null)
			{
					// Each key opens that account's info file; the loop ends when no key is left.
					KjString kname = su.getTop_asKjString(true, false);

					if(kname==null) break;

					//type:user を分割
					kname.Divide(":", null);
					int type = kname.get_divFormer_asInt(0);
					kname.useLatter();
					string user = kname.String;		//user

					//file名
					string inf = InfFile(type, user);

				_f1.Colors.execWebApp(inf);
			}
			}catch{}
			
			return;
		}

		//=====================================
		//	最新の一覧を取得します。
		//=====================================
		public void getLatest()
		{
			//対象リストを作る
			string[] neta = getEntrySelecter(true);
			if( neta==null )	return;

			KjSelectForm cs = new KjSelectForm(_f1.Left+10, _f1.Top+10, _f1.Colors, neta, 0, "Get the latest list: 最新の一覧を取得します。項目を選択してください" );
			cs.hideDisplay_value();						//hideThis. ver3.8.10
			KjSelectForm.SelectOkEventHandler ev = new KjSelectForm.SelectOkEventHandler(getLatest_Ev);
			cs.addEv_OnSelectOk( ev );
			cs.TopLevel = true;
			cs.FormWidth = 700;	cs.FormHeight = 400;
			//複数選択したいので。ver4.7.5A
			cs.MultiSelect = true;
			cs.ShowDialog(_f1 );
		}

		void getLatest_Ev(object s, SelectOkEventArgs ev)
		{
			string tag = "[getLatest_Ev]";
			//Ver4.7.8c		「すべて」に対処する
			StringUtil sU = null;
			
			log(tag + KjString.str_Enter + ", v=" + ev.selectedValue);
			
			KjString ksS = new KjString(ev.selectedValue);
			
			//Ver4.7.8c		「すべて」に対処する
			if(ev.Separator!=null)
			{
				sU = ksS.split_byStr(ev.Separator);
			}else
			{
				sU = new StringUtil(null, 0);
				sU.add(ev.selectedValue);
			}

			// The lock is held across the whole loop, because setNextAccessTime needs it.
			_dSet.mLock();
			
			try{
			while(sU!=null)
			{
					KjString keys = sU.getTop_asKjString(true, false);
					if(keys==null) break;

					//type:user を分割
					keys.Divide(":", null);
					int type = keys.get_divFormer_asInt(0);
					keys.useLatter();

					// For each chosen key, the stored message hash is deleted and next is set to
					// now. The next checkAccess pass then runs the account, and
					// LatestMessUnchanged finds no stored hash to match.
					log("[getLatest_Ev]" + " type=" + type + " id=" + keys.String);
					
					//保存済みのハッシュを削除する
					get_latestMessHash(type, keys.String, "");
					
					//nextアクセス時刻を現在にする
					setNextAccessTime(_dSet.DataSet, type, keys.String, KjTime.NowInSec);
			}
			}catch{}

			_dSet.mUnlock();

		}
		

		//===================================================
		//	指定タイプ×ユーザ の項目を収集する(編集のため)
		//	*you call this func. with mLock of dSet.
		//===================================================
		System.Collections.Hashtable collectItems(DataSet ds, int type, string user)
		{
			System.Collections.Hashtable result = new System.Collections.Hashtable();
			
			try{
				// All nine columns are copied, including Num and next, so setItems can find the
				// row again by Num.
				string[] items = new string[]{
					"Num", "active", "name", "type", "mode", "user", "passw", "interval", "next"};
				
				for(int i=0; i<ds.Tables[0].Rows.Count; i++)
				{
					try{
						string user2 = ds.Tables[0].Rows[i]["user"] as string;
						if(user2==null || !user2.Equals(user) ) continue;	//continue
						//ユーザ等しければ、タイプを判定
						int type2 = (int)ds.Tables[0].Rows[i]["type"];
						// Both user and type must match. If several rows match, later ones
						// overwrite the values of earlier ones.
						if(type2==type)
						{
							//find!
							for(int j=0; j<items.Length; j++)
							{
								string key = items[j];
								result[key] = 	ds.Tables[0].Rows[i][key];
							}
						}
						//ユーザが等しくても、種別が異なるならこれはNewUserだ
						
					}catch{}
				}
			}catch{}

			// The table is empty when no row matches or on an error, and editEntry_Ev treats that
			// as not found.
			return result;
		}

		//===================================================
		//	指定の項目を Num の行にセットする(保存のため)
		//	*you call this func. without mLock of dSet.
		//===================================================
		bool setItems(bool withLock, System.Collections.Hashtable ht)
		{
			string tag = "[setItems]";

			bool hyoka = true;
			if(withLock)_dSet.mLock();

			try{
				//Num は除く
				string[] items = new string[]{
					"active", "name", "type", "mode", "user", "passw", "interval"};
				
				// Looks the row up by its Num primary key. Num and next in the Hashtable are not
				// copied back.
				int mNum = (int)ht["Num"];
				DataRow dRow = _dSet.getRow_byKey(0, mNum);
				if(dRow!=null)	//
				{

					// Copies the seven edited columns. next is then set to now, so the changed
					// account is run on the next checkAccess pass.
					for(int j=0; j<items.Length; j++)
					{
						string key = items[j];
						dRow[key] = ht[key];
					}
				}
				
				//次回時刻を現在時刻に設定する
				dRow["next"] = KjTime.NowInSec;
			}catch(Exception ex){
				eLog(tag + ex.ToString());
				// Any failure, including a row not found by Num, is logged and reported as false.
				hyoka = false;
			}

			if(withLock)_dSet.mUnlock();

			return hyoka;
		}
		
		//===============================================
		//	エントリの編集
		//===============================================
		public void editEntry()
		{
			string[] neta = getEntrySelecter(true);
			if( neta==null )	return;

			KjSelectForm cs = new KjSelectForm(_f1.Left+10, _f1.Top+10, _f1.Colors, neta, 0, "変更する項目を選択してください" );
			cs.hideDisplay_value();						//hideThis. ver3.8.10
			KjSelectForm.SelectOkEventHandler ev = new KjSelectForm.SelectOkEventHandler(editEntry_Ev);
			cs.addEv_OnSelectOk( ev );
			cs.TopLevel = true;
			cs.FormWidth = 700;	cs.FormHeight = 400;
			cs.ShowDialog(_f1 );
		}
		
		void editEntry_Ev(object s, SelectOkEventArgs ev)
		{
			//type, user
			KjString ks1 = new KjString(ev.selectedValue);
			ks1.Divide(":", null);
			int type = ks1.get_divFormer_asInt(0);
			ks1.useLatter();		//user name

			//ロックは一回で項目をまとめて取得する
			_dSet.mLock();
			// One lock covers gathering every value for the edit.
			System.Collections.Hashtable ht = collectItems(_dSet.DataSet, type, ks1.String);
			_dSet.mUnlock();

			//有無で判定
			if(ht.Count < 1)	return;

			// The rest of the edit is a chain: worker, second dialog on the UI thread,
			// editEntry_Ev2, worker, third dialog, editEntry_Ev3, editEntry_th3. The same
			// Hashtable is passed along through UserObj and the thread parameters.
			Threader.X af = new Threader.X(editEntry_th);
			Threader th = new Threader(af, ht);
			th.go();
		}
		void editEntry_th(object[] prm)
		{
			// Waits 100 ms, then asks the form to open the dialog on its UI thread with the
			// Hashtable.
			Thread.Sleep(100);
			//UIスレッドでダイアログを開く
			_f1.execDlg_p1( new Form1.DLG_p1(dlg_editEntry2ndInput), prm[0]);
			Thread.CurrentThread.Abort();
		}

		//=======================================
		//	名前・有効・パスワードの変更ダイアログ
		//=======================================
		void dlg_editEntry2ndInput(object param)
		{
			try{
			System.Collections.Hashtable ht = param as System.Collections.Hashtable;

			string name = ht["name"] as string;
			string user = ht["user"] as string;
			// type indexes WebType for the captions below.
			int type = (int)ht["type"];

			KjInputForm cInputForm ;
			//form1の近くに表示する
			int x = _f1.Left -10;
			int y = _f1.Top -10;
			
			cInputForm = new KjInputForm(
				 x, y
					, "Webメール「" + name + "」(" + WebType[type]+ " User:" + user + ")の項目を変更します"
					, "Edit \"" + name +"\"(" + WebType[type] + ", " + user + ") - WebMail Checker"
				, _f1.Colors
				);

			StringUtil items;
			
			//Title文字列
			items = new StringUtil(null, 0);
			items.add( name);
			cInputForm.set_selectList( 1, ref items, "Name: Webメール名(識別用)", false);
			
			//Activity true/false
			items = new StringUtil(null, 0);
			// The items are keyed 1 for On and 0 for Off; editEntry_Ev2 sets active from the
			// chosen key.
			items.add(1, "On: 実行");
			items.add(0, "Off: 停止");
			cInputForm.set_selectList( 2, ref items, "Activity: チェック有無", true);

			//Password	-- 復号して表示する
			string pass = Rossa.decode( ht["passw"] as string );
			items = new StringUtil(null, 0);
			items.add(pass);
			cInputForm.set_ImeMode(3, ImeMode.Off);
			cInputForm.set_selectList(3, ref items, "Password: パスワード", false);
			
			cInputForm.Obligatory = 7;
			
			//イベントデリゲート
			KjInputForm.InputEndEventHandler ev = new KjInputForm.InputEndEventHandler(editEntry_Ev2);
			cInputForm.addEv_OnInputEnd( ev );
			cInputForm.UserObj = ht;
			
			cInputForm.TopLevel = true;
			cInputForm.Show( _f1 );
			}catch{}
		}

		//==================
		//	1,2,3 set
		//==================
		private void editEntry_Ev2(object s, InputEndEventArgs ev)
		{
			try{
				if( ! ev.result ) return;
				
				// Only the Hashtable changes here; the table is untouched until editEntry_th3
				// calls setItems.
				System.Collections.Hashtable ht = ev.UserObj as System.Collections.Hashtable;
				//1
				ht["name"] = ev.Select1;
				//2
				if(ev.get_select2index(1) == 1) ht["active"] = true;
				else ht["active"] = false;
				//3
				ht["passw"] = Rossa.encode(ev.Select3);

				//THREAD			
				Threader.X af = new Threader.X(editEntry_th2);
				// The next dialog is opened from a worker, the same way as the previous step.
				Threader th = new Threader(af, ht);
				th.go();
			}catch{}
		}
		
		//============================
		//	次のダイアログへ
		//============================
		private void editEntry_th2(object[] prm)
		{
			Thread.Sleep(100);

			_f1.execDlg_p1( new Form1.DLG_p1(dlg_editEntry3rdInput), prm[0]);

			Thread.CurrentThread.Abort();
		}
		
		//Ev2
		void dlg_editEntry3rdInput(object param)
		{
			try{

			System.Collections.Hashtable ht = param as System.Collections.Hashtable;

			int mInt = (int)ht["interval"];
			// Example: an interval of 1200 seconds is listed first as "20 [min]".
			mInt /= 60;					//[min]
			int type = (int)ht["type"];
			string name = ht["name"] as string;
			string user = ht["user"] as string;

			KjInputForm cInputForm ;
			//form1の近くに表示する
			int x = _f1.Left -10;
			int y = _f1.Top -10;
			
			cInputForm = new KjInputForm(
				 x, y
				, "「" + name + "」(" + WebType[type] + " User:" + user + ")"
				, "Edit \"" + name +"\"(" + WebType[type] + ", " + user + ") - WebMail Checker"
				, _f1.Colors
				);

			StringUtil items;

			//Interval
			items = new StringUtil(null, 0);
			items.add( mInt + " [min]");
			items.add( "");
			items.add( "5 [min]");
			items.add( "10 [min]");
			items.add( "20 [min]");
			items.add( "30 [min]");
			items.add( "40 [min]");
			items.add( "50 [min]");
			items.add( "60 (1 hour)");
			items.add( "120 (2 hour)");
			items.add( "180 (3 hour)");

			cInputForm.set_ImeMode(1, ImeMode.Disable);
			cInputForm.set_selectList( 1, ref items, "Interval: チェック間隔[分] (範囲: 5～)", false);

			//Mode
			items = new StringUtil(null, 0);
			int mod = (int)ht["mode"];
			// The current auto-display setting is listed first; with bit 0x4000 set, "Auto ON"
			// leads.
			if( (mod & 0x4000)==0x4000)
				{
					items.add(1, "Auto ON: 詳細を自動で表示");
					items.add(0, "OFF: 自動で表示しない");
				}
				else
				{
					items.add(0, "OFF: 自動で表示しない");
					items.add(1, "Auto ON: 詳細を自動で表示");
				}
			
			cInputForm.set_selectList(2, ref items, "Auto Info: 新着時の自動詳細表示", true);
			cInputForm.Obligatory = 3;
			
			
			//イベントデリゲート
			KjInputForm.InputEndEventHandler ev = new KjInputForm.InputEndEventHandler(editEntry_Ev3);
			cInputForm.addEv_OnInputEnd( ev );

			cInputForm.UserObj = ht;
			
			cInputForm.TopLevel = true;
			cInputForm.Show( _f1 );
			}catch{}
		}
		
		//=============================
		//	終了処理
		//=============================
		void editEntry_Ev3(object s, InputEndEventArgs ev)
		{
			try{
				if( ! ev.result ) return;

				System.Collections.Hashtable ht = ev.UserObj as System.Collections.Hashtable;

				int mInt = 5;
				KjString.convToInteger32(ev.Select1, ref mInt);
				// Example: 30 is stored as 1800 seconds; anything below 5 becomes 300.
				if(mInt < 5) mInt = 5;
				ht["interval"] = mInt * 60;

				int mod = (int)ht["mode"];
				// Choosing key 1 sets bit 0x4000. Otherwise, masking with 0xBFFF clears it; for
				// example, 0x4001 becomes 0x0001.
				if(ev.get_select2index(1)==1)
						mod = mod | 0x4000;
					else
						mod = mod & 0xBFFF;
				ht["mode"] = mod;

				Threader.X af = new Threader.X(editEntry_th3);
				Threader th = new Threader(af, ht);
				th.go();
			}catch{}
		}
		
		//=============================
		//	終了処理
		//=============================
		void editEntry_th3(object[] prm)
		{
try{
			System.Collections.Hashtable ht = prm[0] as System.Collections.Hashtable;
			
			string name = ht["name"] as string;
			
			Thread.Sleep(100);

			// setItems takes the lock itself. On failure, a message is shown and nothing is saved.
			if(!setItems(true, ht))
			{
				//error
				PopupMessage.execBy_DLG(_f1, "!「" + name + "」を更新できません", 30, PopupMessage.DispMode.FadeOut_Wait | PopupMessage.DispMode.TopMost, _f1.Colors);
				return;
			}
			
			//保存
			saveDataSet(true);

			// Reached only after the saveDataSet(true) call above has written all rows back to the
			// config file.
			PopupMessage.execBy_DLG(_f1, "「" + name + "」を更新しました。", 10, PopupMessage.DispMode.FadeOut_Wait | PopupMessage.DispMode.TopMost, _f1.Colors);
}catch{}
			Thread.CurrentThread.Abort();
		}
		
		//========================
		//	順序の入れ替え
		//========================
		public void changeOrder()
		{
			//対象リストを作る
			string[] selectlist = changeOrder_getEntrySelecter(true);
			if( selectlist==null )	return;

			KjSelectForm cs = new KjSelectForm(_f1.Left+10, _f1.Top+10, _f1.Colors, selectlist, 0, "入れ替えた表示順序で保存されます" );
			cs.hideDisplay_value();						//hideThis. ver3.8.10
			KjSelectForm.SelectOkEventHandler ev = new KjSelectForm.SelectOkEventHandler(changeOrder_Ev);
			cs.addEv_OnSelectOk( ev );
			cs.TopLevel = true;
			cs.FormWidth = 700;	cs.FormHeight = 400;
			cs.ShowDialog(_f1 );
		}

		void changeOrder_Ev(object s, SelectOkEventArgs ev)
		{
			string tag = "[changeOrder_Ev]";
			if(_dSet.DataSet==null)	return;

			int i;

			//flagリスト for Ver4.7.8c
			IntRosary fRos = new IntRosary(_dSet.RowCount, 0);
			_dSet.mLock();
			try{
			for(i=0; i<_dSet.RowCount; i++)
			{
				int ii = i;
				int y;
				
				log(tag + "[" + i + "] loop start");
				// Walks a chain starting at row i. The triple at position ii in ev.neta carries an
				// index string y; rows ii and y are swapped, and the walk goes on from y. It stops
				// when the text is not an integer, when y equals ii, or when y is already flagged.
				for(; fRos[ii]==0; ii = y)
				{
					//flag
					fRos[ii] = 1;
					log(tag + " checking cmpIdx=" + ii);
					
					// Each entry takes three strings: z is the label, z+1 the row index as text,
					// and z+2 the description.
					int z = ii * 3;

					//neta格納済み値[cmpIdx]	has idx-to change.
					y = -1;
					if( !KjString.convertToInt32_strict(ev.neta[z+1], ref y) )	break;
					
					//同じ位置なら入れ替えない
					if(ii==y)
					{
						log(tag + " NotSwap, cmpIdx=" + ii + " idx=" + y);
						break;
					}
					
					//入れ替え済みなら終わる
					if(fRos[y]==1)
					{
						log(tag + " NotSwap, idx=" + y + " is already swapped.");
						break;
					}
					//Swap, cmpNum->idx
					_dSet.swapRow(0, ii, y);
					log(tag + " Swap, cmpIdx=" + ii + " idx=" + y);
				}
			}
			}catch{}
			//Save
			saveDataSet(false);		//ロック中なので wLock=false

			// The lock is released only after the reordered rows are written, so no other thread
			// sees or saves a half-done order.
			_dSet.mUnlock();
			
			return;
		}

		//=================================
		//	順序入れ替え用のエントリ一覧を取得する
		//--説明--
		//	ネーム(ユーザ)・インデックス・説明 の3つ組を返す。
		//---------
		string[] changeOrder_getEntrySelecter(bool wLock)
		{
			int i;
			string[] nm = null;
			if(_dSet.DataSet==null)	return null;
			if(wLock)	_dSet.mLock();

			try{
					// Example: two rows give six strings: label, "0" and description for row 0,
					// then label, "1" and description for row 1.
					nm = new string[_dSet.RowCount * 3];
					int ii = 0;
					for(i=0; i<_dSet.RowCount; i++)
					{
						//name: ここはすでに Japanese escapeされた文字列になる
						string user = _dSet.get_contentsStr(0, i, "user", "???");
						
						nm[ii] = _dSet.get_contentsStr(0, i, "name", "???") + "  (user=" + user + ")";
						nm[ii + 1] = i.ToString();
						
						int itv = _dSet.get_contentsInt(0, i, "interval", 0);
						long mNext = _dSet.get_contentsLong(0, i, "next", 0);
						nm[ii + 2] = "アクセス間隔:" + itv + "[sec]" + "  次回:" + KjTime.convSecToString( mNext, "?");

						//イネブルか評価する。ver4.7.3D
						bool mActv = true;
						try{
						mActv = (bool)_dSet.DataSet.Tables[0].Rows[i]["active"];
						}catch{}
						// Inactive rows get a stopped marker appended to their description.
						if(!mActv)
						nm[ii + 2] += " [停止中]";
						
						ii += 3;
					}
			}catch{}
			// Returns null only when there is no table. After an error the array may be only
			// partly filled.
			if(wLock)	_dSet.mUnlock();

			return nm;
		}

		//=================================
		//	最新メッセージのハッシュを前回と比較する
		//	true: unchanged/false:新着。
		//=================================
		public bool LatestMessUnchanged(int webMailId, string user, string latestMessage)
		{string tag = "[LatestMessUnchanged][" + webMailId + "][" + user + "]";
			bool ret = false;
			
			string newHash = "X2";

			// Computes the MD5 of the message as UTF-8 into newHash. A null return means hashing
			// failed; the message then counts as changed, and the stored hash is left untouched.
			if(EncDec.get_MD5hash(latestMessage, "UTF-8", ref newHash)==null)
				return ret;
			
			string oldHash = get_latestMessHash(webMailId, user, null);

			// An equal hash means no new mail, and the stored file is not rewritten.
			if(oldHash!=null && oldHash.Equals(newHash) )
			{
				log(tag + " NotChanged");
				return true;
			}
			
			//changed.
			log(tag + " Changed");
			//次回より「一致」するように、ファイルに記録
			get_latestMessHash(webMailId, user, newHash);
			
			// The new hash is stored above, so the same message compares equal next time, and each
			// new message is reported once.
			return false;
		}

		//======================
		//	LatestMessageのハッシュ値を読み書きする。
		//	saveImageがnullなら読込んで返す。
		//	空文字列を与えられた時は、ハッシュ値を削除する。
		//	それ以外は書き込む。
		//======================
		private string get_latestMessHash(int webMailId, string user, string saveImage)
		{
			string tag = "[get_latestMessHash][" + user +"]";
			//INFファイル名
			string minT = webMailId.ToString("000");
			// Example: id 6 and user "user1" give "wM006_LMH_user1.dat" in BaseDir\webMail, beside
			// that account's .html info file.
			KjString user2 = new KjString( "wM" + minT + "_LMH_" + user);
			user2.swap_chars( KjString.FilenameCharsBad, "_", true);
			string infFile = _f1.BaseDir + "\\webMail\\" + user2.String +".dat";

			//読込
			if(saveImage==null)
			{
				KjLog klog = new KjLog(infFile, false);
				string cont = null;
				string enc = "UTF-8";
				int encNum = 65001;
				// Reads the whole file, starting from UTF-8 as the assumed encoding.
				klog.readFileContents(ref cont, ref enc, ref encNum);
				return cont;
			}
			
			//ファイル削除
			if(saveImage.Length<1)
			{
				// An empty saveImage deletes the file; a failed delete is only logged.
				if(!KjFile.Delete(infFile, 0))	//direct
					eLog(tag + " Couldnot delete: " + infFile);
				return null;
			}

			//書き込みモード
			KjLog kLog = new KjLog(infFile, true);
			if(!kLog.writeText_openAfresh("UTF-8", true))
				eLog(tag + " Couldnot open: " + infFile);
			
			kLog.writeText_noCRLF(saveImage);
			
			kLog.Close();

			// Writing and deleting return null; only reading returns content.
			return null;
		}
		
		//============================
		//	Mailコンテントの削減
		//	タグを除き、改行を <br /> にする
		//============================
		public KjString compactContents(ref KjString mail)
		{
			// Example: "a\t\tb<br>\r\n<p>c</p>" becomes "a b\n\r\nc" once tabs, doubled spaces,
			// breaks and tags are handled. It then becomes "a b\n\nc", then "a b\nc", and finally
			// "a b<br />c".
			try
			{
				//tabはスペースへ
				mail.Replace("\t", " ", true);
				//連続スペースを1つにする
				while(mail.indexOf("  ") >= 0)
				{
					// Repeated until no double space remains, because one pass can leave new
					// pairs; for example, four spaces become two, then one.
					mail.Replace("  ", " ", true);
				}
				
				//<br>は改行へ
				mail.Replace("<br>", "\n", true);
				mail.Replace("<BR>", "\n", true);
				mail.Replace("<br />", "\n", true);
				
				// Splits the text into tags and plain text; elements starting with '<' are
				// dropped, and the rest is joined again.
				StringUtil elements = mail.splitBy_embracingChar_noEsc('<', '>');
				if(elements!=null)
				{
					//タグを削除する
					elements.deleteALL_if("<", StringUtil.cmpMode.MatchFormer);
					mail.String = elements.get_connectedValue(null);
				}

				mail.Replace("\r\n", "\n", true);
				//行末のスペースを削除
				while(mail.indexOf(" \n") >= 0)
				{
					// Spaces before line ends are removed, repeating until none are left.
					mail.Replace(" \n", "\n", true);
				}

				//	\n\n...
				while(mail.indexOf("\n\n") >= 0)
				{
					mail.Replace("\n\n", "\n", true);
				}
				
				//	\n \n...
				while(mail.indexOf("\n \n") >= 0)
				{
					mail.Replace("\n \n", "\n", true);
				}

				//先頭のセパレータ、後端のセパレータが頭に来てはダメなので
				KjString tk = mail;
				// Trims newlines and spaces from both ends, so they do not turn into leading or
				// trailing <br /> tags.
				tk.Trim("", '\n', ' ');

				//\nは、Html <br />タグのケースへ
				mail.Replace("\n", "<br />", true);
			}catch{}
			
			// Returns the KjString it was given by ref; the caller's variable refers to the same
			// changed text.
			return mail;
		}
		
	}	//class

}	//namespace RenvoTix
