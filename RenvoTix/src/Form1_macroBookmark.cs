using System;
using System.Windows.Forms;

using KjFormClassNs;
using TorveNix;

namespace RenvoTix
{
	/// <summary>マクロのブックマーク</summary>
	internal class Form1_macroBookmark
	{
		private const string menuText_addBookmark  = "追加 (&Add the Bookmark) ...";
		private const string menuText_editBookmark = "編集 (&Edit Bookmarks) ...";

		private const string FilenameMid = "macroBookmarks";	// 拡張子付ファイル名 = "macroBookmarks.txt"
		private System.Windows.Forms.Form _form;
		private Form1 _f1;
		private TorveNix.DbgLog _log = null;
		private void log( string str)	{ if( _log != null)	_log.wLog( "[Form1_macroBookmark]" + str); }
		private void eLog( string str)	{ if( _log != null)	_log.wLog( "[!][Form1_macroBookmark]" + str); }


		private delegate void DLG_p2( object p1, object p2);
		private string execDlg_p2( DLG_p2 mDLG, object p1, object p2)
		{
			try {
				object[] oa = { p1, p2};
				_form.BeginInvoke( mDLG, oa);

			}
			catch( Exception ex) {
				return "NG: " + ex.ToString();
			}
			return "OK:";
		}


		public Form1_macroBookmark( Form1 f1, System.Windows.Forms.Form show_form)
		{
			_f1 = f1;
			_form = show_form;
			_log = f1.Log;
		}

		/// <summary>ブックマークメニュー「追加」の起動ダイアログ表示</summary>
		public bool show_macroDialog( MenuItem m)
		{
		const string procName = "[show_macroDialog]";

			try
			{
				log( procName + " Enter, " + m.Text);
				
				int i;

				KjString mstr = new KjString( m.Text);// 機能メニュー

				// Add and Edit share one click handler with the bookmark items, so they are told
				// apart by their exact menu text. Changing either constant changes both the label
				// and this match.
				if ( mstr.Equals( menuText_addBookmark)) {
					macroBookmark_add( m);
					return true;
				}

				if ( mstr.Equals( menuText_editBookmark)) {
					macroBookmark_edit( m);
					return true;
				}

				//===============================
				// 以下ブックマーク項目の選択
				string[] oa = m.Tag as string[];
				// Add and Edit carry no string[] Tag, and a bookmark needs a title and a file, so
				// anything with fewer than two elements is not launched.
				if ( oa == null || oa.Length < 2)
					return false;

				if ( ! KjFile.Exists( oa[1], true)) {
					MessageBox.Show( _form, "マクロ「" + oa[1] + "」がありません。",
							"Macro NotFound: " + oa[1],
							MessageBoxButtons.OK, MessageBoxIcon.Error);
					return false;
				}

				// 起動するマクロの引数
				StringUtil paramSu = new StringUtil( null, 0);
				for ( i = 2; i < oa.Length; i++)
					paramSu.add( oa[i]);

				// マクロ起動と結果表示
				Downloader dll = new Downloader( paramSu, oa[1], _f1.Colors, _f1.PROXY, _log);
				dll.Notice = _f1.DownloadNotice;
				dll.mDLG_endNotice = new Downloader.DLG_endNotice( dlg_execMacro_fromBookmark);
				dll.exec( _f1.BaseDir + @"\downLoad", _f1, _form);

				// exec only starts the macro. The result arrives later through
				// dlg_execMacro_fromBookmark, so true means "launched", not "finished".
				return true;// 呼出状態で抜ける
			}
			catch( Exception ex) {
				eLog( procName + ex.ToString());
			}
			return false;
		}

		private void dlg_execMacro_fromBookmark( string macroFile, StringUtil output, int endCode)
		{
			// An endCode of 2 shows an error popup for 30 seconds and an endCode of 3 shows a
			// cancel popup for 8. Any other code is treated as success and its output is
			// displayed.
			if ( endCode == 2) {
				KjFormClassNs.PopupMessage.execBy_DLG( _form, "!Exec Error: " + macroFile, 30, KjFormClassNs.PopupMessage.DispMode.f_noTimeString, _f1.Colors);
				return;
			}
			if ( endCode == 3) {
				KjFormClassNs.PopupMessage.execBy_DLG( _form, "Exec Canceled: " + macroFile, 8, KjFormClassNs.PopupMessage.DispMode.f_noTimeString, _f1.Colors);
				return;
			}

			// マクロの標準出力
			string str = output.get_connectedValue( "\r\n");

			// BeginInvoke sends the display to the thread that owns _form, because the end notice
			// may come from another thread. Only a failure to queue the call is caught here.
			execDlg_p2(
				new DLG_p2( dlg_showMacroResult),
				macroFile,
				str);
		}

		private void dlg_showMacroResult( object o_macroFile, object o_output_str)
		{
		const string _title    = "実行結果";

			try {
				string str = o_output_str as string;
				// Empty or null output opens no window.
				if( TorveNix.KjString.isNOZLS( str))
					return;

				string title = "マクロ「" + o_macroFile + "」の" + _title;

				Form3 f3 = new Form3( _form.Left + 10, _form.Top + 10, _f1, true, false);
				f3.set_textEditFile( true, null, null);//編集エリアの表示
				f3.set_displayText( str, title, Form3.OpenOptions.None);//テキストエリアの表示
				f3.Show( _form);
			}
			catch {
			}
		}


		/// <summary>ブックマーク・ファイルからメニューを作成して「機能 Fav」に組み込む</summary>
		public int createBookmarkMenu_fromFile()
		{
		const string procName = "[createBookmarkMenu_fromFile]";
			
			try
			{
				log( procName + KjString.str_Enter);

				string str;

				// ブックマークファイル「macroBookmarks.txt」を開く
				KjLog ilog = new KjLog( false, _f1.CtrlDir, FilenameMid, "txt");
				
				StringUtil ilog_su = ilog.readFile_flags( KjLog.rMode.f_extPostscript_AddLine, 0);
				// Three slots beyond the file's lines hold the fixed tail: a separator, "Add" and
				// "Edit". The while loop can stop early, so mia may end with unused null slots.
				int l_su = 3;
				if( ilog_su != null) {
					ilog_su.Trim( KjString.SpChars);
					ilog_su.deleteAllIfEmpty( 3);
					l_su += ilog_su.Length;
				}
				System.Windows.Forms.MenuItem[] mia = new MenuItem[ l_su];

				int mia_i = 0;
				while( ilog_su != null)
				{
						// 先頭から
					str = ilog_su.getTop( true);
					if( KjString.isNOZLS( str))
						break;

					// An entry needs at least two parts, a title and a macro file. The first line
					// that yields fewer stops the whole scan, so later lines are never shown.
					string[] ya = KjString.yinyangUnpack( str);// 陰陽(二項)分離モード
					if ( ya == null || ya.Length < 2)
						break;

					if( ya[0] == null)	ya[0] = "-";	// ブックマークタイトル
					else {
						ya[0] = ya[0].Trim( TorveNix.KjString.SpCrLfChars);
						if( ya[0].Length < 1)
							ya[0] = "-";
					}

					// Tag keeps the whole unpacked array. show_macroDialog reads [1] as the macro
					// file and [2..] as its parameters.
					mia[ mia_i] = new MenuItem( ya[0]);	// メニュー表示
					mia[ mia_i].Index = mia_i;	// メニューに現れる場所
					mia[ mia_i].Tag = ya;
					// A title that starts with '-' gets no click handler, so "-" and any title
					// defaulted to "-" show as inert entries, like separators.
					if ( ya[0][0] != '-') {
									// メニューのイベントハンドラ
						mia[ mia_i].Click +=
							new System.EventHandler( _f1.menu_macroBookmark_Click);
					}

					mia_i++;
				}	// end of while
				{
				// 末尾の固定メニュー
				mia[mia_i] = new MenuItem("-");	// 分離線
				mia[mia_i].Index = mia_i;
				mia_i++;

				// [追加]メニューを入れる位置
				mia[mia_i] = new MenuItem( menuText_addBookmark);
				mia[mia_i].Index = mia_i;
				mia[mia_i].Click += new System.EventHandler( _f1.menu_macroBookmark_Click);
				mia_i++;

				// [編集]メニューを入れる位置
				mia[mia_i] = new MenuItem( menuText_editBookmark);
				mia[mia_i].Index = mia_i;
				mia[mia_i].Click += new System.EventHandler( _f1.menu_macroBookmark_Click);
				mia_i++;
				}
				
				// 「機能(Fav)」メニューにブックマークを挿入
				_f1.menu_macroBookmark_addMenuItems( mia);
				return mia_i;
			}
			catch( Exception ex)	{
				eLog( procName + ex.ToString());
			}
			return -1;
		}

		/// <summary>起動マクロをメニューから登録</summary>
		private void macroBookmark_add( MenuItem m)
		{
		const string procName = "[macroBookmark_add]";
			
			try
			{
				log( procName + KjString.str_Enter);

				KjInputForm kif = new KjInputForm( _form.Left + 10, _form.Top + 10,
						"メニューから起動するマクロを設定します。", "Add Macro", _f1.Colors);

				StringUtil su1 = new StringUtil( null, 0);
				su1.add( "");
				su1.add( "frequently used macro 01");
				kif.set_selectList( 1, ref su1, "Title: メニューに表示する名前", false);
				
				StringUtil su2 = new StringUtil( null, 0);
				su2.add( "");
				su2.add( @"{{ELVATO_HOME}}\ctrl\macro\updateInfo.txt");
				su2.add( @"{{ELVATO_HOME}}\ctrl\macro\show_pixivRanking.txt");
				kif.set_selectList( 2, ref su2, "Macro: マクロファイル", false);
				kif.set_browseMode( 2, 'f',	_f1.CtrlDir + @"\macro");
				kif.P_CheckMode[2] = KjFormClassNs.KjInputForm.CheckFlags.f_FileExists_local;

				StringUtil su3 = new StringUtil( null, 0);
				su3.put( ""); su3.put( "anonymous");
				kif.set_selectList( 3, ref su3, "Parameters: パラメータ (;;区切り、不要なら空白)", true);

				KjInputForm.InputEndEventHandler ev_IEE = new KjInputForm.InputEndEventHandler( macroBookmarkAdd_Ev);
				kif.addEv_OnInputEnd( ev_IEE);
				
				kif.Obligatory = 3;

				kif.HelpPage   = _f1.HelpDir + @"\proserpineMacro_bookmark.html";

				kif.ShowDialog( _form);
			}
			catch( Exception ex)	{
				eLog( procName + ex.ToString());
			}
		}

		private void macroBookmarkAdd_Ev( object s, KjFormClassNs.InputEndEventArgs ev)
		{
			
			try {
				if ( ! ev.result)	return;
				string str;

						// 書込内容を作って更新
				KjString section = new KjString( ev.Select1);
								// 前後空白を除去
				section.Trim( "", KjString.SpCrLfChars);// 空白文字を空白と見なす
				// A blank title cancels the add silently, with nothing written.
				if ( section.NOZLS)
					return;

				KjString fn = new KjString( ev.Select2);
				// The base directory is stored as {{ELVATO_HOME}}, ignoring case, which keeps the
				// saved path valid if the program folder moves.
				fn.ReplaceAll_igC( _f1.BaseDir, @"{{ELVATO_HOME}}");

				StringUtil wData = new StringUtil( null, 0);
				wData.add( section.String);
				wData.add( fn.String);

				str = ev.Select3;
				if ( str != null)
					str = str.Trim( TorveNix.KjString.SpCrLfChars);
				if ( KjString.notNOZLS( str)) {
					StringUtil wData3 = new StringUtil( null, 0);
					// Each ";;"-separated parameter is added after the file name, becoming Tag[2],
					// Tag[3] and so on when the menu is rebuilt.
					wData3.split_byString( str, ";;", true, "");// パラメータ分離
					wData.moveFrom( wData3);
				}

				str = KjString.yinyangPack( wData);
	
				KjLog ilog = new KjLog( false, _f1.CtrlDir, FilenameMid, "txt");
				// The new entry is appended, so it goes to the end of the menu. The menu is then
				// rebuilt from the file so it shows the addition.
				ilog.writeText_openAppend( "UTF-8", true);

				ilog.writeText_one( str);
				ilog.Close();

				createBookmarkMenu_fromFile();
			}
			catch {
			}
		}

		private void macroBookmark_edit( MenuItem m)
		{
			string fn = _f1.CtrlDir + @"\macroBookmarks.txt";
			
			string su = KjLog.readFile2( fn, null, "\r\n", true);
			if( su == null)		return;
			su = su.Trim( TorveNix.KjString.SpCrLfChars);
			// A file holding only whitespace is deleted instead of opened for editing.
			if( su.Length < 1) {
				TorveNix.KjFile.Delete( fn);
				return;
			}

			Form3 f3 = new Form3( _form.Left + 10, _form.Top + 10, _f1, false, false);

			f3.setDispMode_browserButton( false, false);
			f3.set_textEditFile( false, fn, null);//編集エリアの表示
			f3.set_displayText( null, "Edit Macro Bookmark (マクロのブックマークを編集)", false);//テキストエリアの表示

			Form3.Form3CloseEventHandler ev_f3CE =	// フォーム3からのイベントを受ける
				new Form3.Form3CloseEventHandler( macroBookmark_editEndEv);
			f3.addEv_OnForm3Close( ev_f3CE);

			f3.useCancelButton( false, "SAVE", @"編集した内容で保存します");
			
			f3.set_guidanceMessage(
"項目の移動と削除のフォームです。項目の追加は 「Macro」→「マクロのブックマーク」→「追加」 のメニューから行ってください。",
					_f1.HelpDir + "\\proserpineMacro_bookmark.html",
					"Help", "ブックマーク編集に関する詳しい説明"
			);
			f3.setMenu_File_Open	= false;
			f3.setMenu_File_jScript	= false;

			f3.ShowDialog( _form);
		}

		private void macroBookmark_editEndEv( object s, Form3CloseEventArgs ev)
		{
			try {
				if( ev.isCanceled)	return;

				StringUtil su = new StringUtil( null, 0);
				su.split_byLine( ev.contents);	// テキストエリアの内容を
				su.Trim( KjString.SpChars);		// 整理して柱に登録
				// Empty lines are removed before saving, as on load, so blank lines typed in the
				// editor are not saved.
				su.deleteAllIfEmpty( 3);

				string fn = _f1.CtrlDir + @"\macroBookmarks.txt";

				// The previous file is kept as .bak before the edited text overwrites it.
				TorveNix.KjFile.Rename( fn, fn + ".bak", true);

				KjLog ilog = new KjLog( false, _f1.CtrlDir, FilenameMid, "txt");

				ilog.writeText_openAfresh( "UTF-8", true);
				ilog.writeStringUtil( su, null);
				ilog.Close();

				createBookmarkMenu_fromFile();

			}
			catch {
			}

		}
		
		
	}
}
