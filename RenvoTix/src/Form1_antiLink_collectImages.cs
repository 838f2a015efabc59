/*
 * Walks the user through saving the images linked from a loaded page, and then, if they agree,
 * through fetching the linked HTML pages to find and save the images those pages contain. Control
 * passes along a chain. A worker thread gathers URLs and hands a Yes/No dialog to _f1.execDlg_p1.
 * The dialog's callback starts the next worker thread, which goes through execDlg_p1 again.
 * Between steps, state lives in _getEndEventArgsEv, _collectedImageUrls, _collectImageDialogYesNo
 * and _collectedHtmlUrls, so each step reads what an earlier one wrote. collectImages_fromSorce
 * enters the chain at the save step with the answer preset to Yes.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using TorveNix;
using KjTcpIp;
using KjFormClassNs;

namespace RenvoTix
{
	//「Form1_antiLink」（リンク先への警告や画像収集）のコードを分離。

	internal class Form1_antiLink_collectImages
	{
		/// <summary>
		/// Owner window for the dialogs and message boxes; its Left and Top also position the
		/// KjMessageBox and folder dialogs relative to it.
		/// </summary>
		private System.Windows.Forms.Form _form;
		private Form1 _f1;
		private DbgLog _log;
		/// <summary>
		/// Both log helpers drop the message when Form1 supplied no log.
		/// </summary>
		private void log( string str ) { if( _log == null ) return; _log.wLog( "[Form1_antiLink_collectImages]" + str ); }
		private void eLog( string str ) { if( _log == null ) return; _log.wLog( "[!][Form1_antiLink_collectImages]" + str ); }

		//********************************************************************

		/// <summary>
		/// ctor
		/// </summary>
		public Form1_antiLink_collectImages( Form1 f1, System.Windows.Forms.Form show_form )
		{
			_f1 = f1;
			_form = show_form;
			_log = f1.Log;

		}//ctor

		/// <summary>
		/// Fetch result the chain works from; written by start_thread or collectImages_fromSorce
		/// and read by the later thread and dialog steps.
		/// </summary>
		GetEndEventArgs _getEndEventArgsEv;


		/// <summary>
		/// アンカー先にリンクされたイメージを集める。
		/// 別スレッドから呼ばれる。
		/// </summary>
		public void start_thread( GetEndEventArgs ev )
		{
			string proc_id = "[start_thread]";
			try
			{
				log( proc_id + KjString.str_Enter );
				// A failed fetch ends the chain before any thread starts, so the user is never
				// asked anything.
				if( ev.result == false )
				{
					log( proc_id + " End, ev.result=" + ev.result );
					return;
				}
				// Stored before the thread starts because collectImgtagImage_th takes no parameter
				// and reads the event from this field.
				_getEndEventArgsEv = ev;

				//スレッドの生成.
				System.Threading.Thread th = new System.Threading.Thread( new System.Threading.ThreadStart( collectImgtagImage_th ) );;
				if( th != null )
				{
					th.IsBackground = true;
					// Background, so the thread does not keep the process open at exit.
					th.Priority = System.Threading.ThreadPriority.Lowest;
					th.Start();
				}
			}
			catch {}
		}//

		/// <summary>
		/// Image URLs from the page; filled by collectImgtagImage_th or collectImages_fromSorce and
		/// saved by dlg_collectImageDialogEnd.
		/// </summary>
		SSSutil _collectedImageUrls = null;

		private void collectImgtagImage_th()
		{
			try
			{
				GetEndEventArgs ev = _getEndEventArgsEv;
				System.Threading.Thread.Sleep(0);
				// Returns the URL list as display text for the dialog and the URLs themselves
				// through the out parameter.
				string str = ev.get_imageUrlList( out _collectedImageUrls );
				if( str == null ) str = "";

				// Replaced by an empty list so the Length check in dlg_collectImgtagImage does not
				// meet null.
				if( _collectedImageUrls == null ) _collectedImageUrls = new TorveNix.SSSutil();

				// The dialog step runs through Form1.execDlg_p1 with the list text as its single
				// argument.
				_f1.execDlg_p1( new Form1.DLG_p1( dlg_collectImgtagImage ), str );
			}
			catch {}
		}//

		//--------------------------------

		private MessageConfEventArgs.ConfirmCode _collectImageDialogYesNo = MessageConfEventArgs.ConfirmCode.Non;

		private void dlg_collectImgtagImage( object o_list )
		{//ダイアログモードで起動される。
			try
			{
				string str = o_list as string;

				// With no image links the question is skipped and the answer set to No, so the
				// chain still moves on to the HTML-link stage.
				if( _collectedImageUrls.Length > 0 )
				{
					// Placed 15 pixels up and left of the owner form; shows the link count and the
					// URL list text.
					KjMessageBox dlg = new KjMessageBox( _form.Left - 15, _form.Top - 15, _f1.Colors, "YesNo", "[Q] Save image files?",
						"ページには、イメージファイルへのリンクが含まれていました (計 " + _collectedImageUrls.Length + "件)。\r\n?イメージファイルを全て保存しますか？", "イメージファイルの一覧", str, "[Q] 保存しますか？" );
					KjMessageBox.MessageConfEventHandler ev = new KjMessageBox.MessageConfEventHandler( collectImageDialog_Ev );
					dlg.addEv_OnMessageConf( ev );
					dlg.TopLevel = true;
					// The answer arrives through collectImageDialog_Ev, not from this call.
					dlg.ShowDialog( _form );
				}
				else
				{
					_collectImageDialogYesNo = MessageConfEventArgs.ConfirmCode.No;
					//スレッドの生成.
					System.Threading.Thread th = new System.Threading.Thread( new System.Threading.ThreadStart( collectImageDialogEnd_th ) );;
					if( th != null )
					{
						th.IsBackground = true;
						th.Priority = System.Threading.ThreadPriority.Lowest;
						th.Start();
					}
				}
			}
			catch {}
		}//

		private void collectImageDialog_Ev( object sender, MessageConfEventArgs ev )
		{
			try
			{
				// Answer kept in a field for dlg_collectImageDialogEnd, which runs after another
				// thread hop.
				_collectImageDialogYesNo = ev.Result;

				//スレッドの生成.
				System.Threading.Thread th = new System.Threading.Thread( new System.Threading.ThreadStart( collectImageDialogEnd_th ) );;
				if( th != null )
				{
					th.IsBackground = true;
					th.Priority = System.Threading.ThreadPriority.Lowest;
					th.Start();
				}
			}
			catch {}
		}//

		private void collectImageDialogEnd_th()
		{
			try
			{
				System.Threading.Thread.Sleep(0);
				_f1.execDlg_p1( new Form1.DLG_p1( dlg_collectImageDialogEnd ), "dummy" );
			}
			catch {}
		}//

		private void dlg_collectImageDialogEnd( object dummy )
		{//ダイアログモードで起動される。
		
			string proc_id = "[dlg_collectImageDialogEnd]";
			try
			{
				log( proc_id + KjString.str_Enter );

				// Fields are copied to locals once, so the save step works from one snapshot.
				SSSutil collectedImageUrls = _collectedImageUrls;
				MessageConfEventArgs.ConfirmCode yesNo = _collectImageDialogYesNo;
				GetEndEventArgs ev = _getEndEventArgsEv;
				// The loop body runs at most once, because every path through it ends in break; it
				// works as an if with an early exit.
				while( yesNo == MessageConfEventArgs.ConfirmCode.Yes )
				{//イメージファイルを全て保存。

					// When the stored save folder fails the check, the user picks one in a folder
					// browser that starts at the folder remembered under
					// dir.save.images.hrefLinked, or at KjDir.myPictures.
					if( !KjDir.Exists( ev.SaveDir, false ) )
					{
						string s = _f1.Reg.getString( "dir.save.images.hrefLinked", KjDir.myPictures );
						KjFormCls fc = new KjFormCls();
						ev.SaveDir = fc.folderBrowserDialog( "イメージファイルを保存するフォルダを指定してください。", s, true, _form );
					}
					// If the folder still fails the check, the save is called off with a notice;
					// the HTML-link stage below starts anyway.
					if( !KjDir.Exists( ev.SaveDir, true ) )
					{
						MessageBox.Show( _form, "[CANCELD] 保存は中止されました。", "Info: Save files is CANCELED." );
						break;
					}

					// Remembered only after the folder passed the check, so a cancelled choice
					// never overwrites the stored one.
					_f1.Reg.setString( "dir.save.images.hrefLinked", ev.SaveDir );
					exec_browser_Ev_saveImages( collectedImageUrls, ev.SaveDir );

					break;
				}//

				//スレッドの生成.
				System.Threading.Thread th = new System.Threading.Thread( new System.Threading.ThreadStart( startCollectingHtmlfiles_th ) );;
				if( th != null )
				{
					th.IsBackground = true;
					th.Priority = System.Threading.ThreadPriority.Lowest;
					th.Start();
				}
			}
			catch {}
		}//


		//####################################################################


		/// <summary>
		/// URLをたどってHTMLファイルを収集
		/// </summary>

		private void startCollectingHtmlfiles_th()
		{
			//Threadで起動される。
			string proc_id = "[startCollectingHtmlfiles_th]";
			try
			{
				System.Threading.Thread.Sleep(0);

				log( proc_id + KjString.str_Enter );

				// Bit 0x1 selects HTML links; OR-ing 0x6 adds bits 0x2 and 0x4 for CGI and similar
				// links, giving 0x7 when f3.antiLink.ImageCollect.CGI is true.
				int collectFlags = 1;//HTMLのみ対象
				if( _f1.Reg.get_asBool( "f3.antiLink.ImageCollect.CGI", false ) )
				{
					collectFlags |= 0x6;//CGI等も対象にする。
				}

				// The href dump is written only when a log exists, since dump writes into _log.
				if( _log != null )
				{
					log( proc_id + " Dump _getEndEventArgsEv.Hrefs" );
					_getEndEventArgsEv.Hrefs.dump( _log );
				}

				// Fills _collectedHtmlUrls for the later dialog and download steps and returns the
				// list as text.
				string str = _getEndEventArgsEv.get_htmlUrlList( collectFlags, out _collectedHtmlUrls );
				// When isNOZLS holds for the text, or the URL count below is zero, the chain ends
				// here without a dialog.
				if( KjString.isNOZLS( str ) ) return;
				int cnt = _collectedHtmlUrls.Length;
				if( cnt < 1 )
				{
					log( proc_id + " No links. collectFlags=0x"+ collectFlags.ToString("X") );
					return;
				}

				_f1.execDlg_p1( new Form1.DLG_p1( dlg_startCollectingHtmlfiles ), str );

				log( proc_id + KjString.str_End );
			}
			catch {}
		}//

		//--------------------------------

		SSSutil _collectedHtmlUrls = null;

		private void dlg_startCollectingHtmlfiles( object o_list )
		{//ダイアログモードで起動される。
			string proc_id = "[dlg_startCollectingHtmlfiles]";
			try
			{
				log( proc_id + KjString.str_Enter );

				string str = o_list as string;
				int cnt = _collectedHtmlUrls.Length;
				// Placed 10 pixels down and right of the owner; the answer goes to
				// collectLinkedHtmlpageDialog_Ev.
				KjMessageBox dlg = new KjMessageBox( _form.Left + 10, _form.Top + 10, _f1.Colors, "YesNo",
					"Collect pages for checking including image files?",
					"ページには、HTMLファイルへのリンク(A-href)が含まれています (計 " + cnt + "件)。\r\nリンクされているHTMLファイルを全て収集して、含まれているイメージファイルをチェックしますか？",
					"リンクの一覧 (A-href)", str, "[Q] HTMLファイルを収集しますか？" );
				KjMessageBox.MessageConfEventHandler ev = new KjMessageBox.MessageConfEventHandler( collectLinkedHtmlpageDialog_Ev );
				dlg.addEv_OnMessageConf( ev );
				dlg.TopLevel = true;
				dlg.ShowDialog( _form );

				log( proc_id + KjString.str_End );
			}
			catch {}
		}//

		private void collectLinkedHtmlpageDialog_Ev( object sender, MessageConfEventArgs ev )
		{
			try
			{
				// Only a Yes answer starts the download; any other answer ends the chain.
				if( !ev.isYes ) return;

				//スレッドの生成.
				System.Threading.Thread th = new System.Threading.Thread( new System.Threading.ThreadStart( collectLinkedHtml_th ) );;
				if( th != null )
				{
					th.IsBackground = true;
					th.Priority = System.Threading.ThreadPriority.Lowest;
					th.Start();
				}
			}
			catch {}
		}//

		/// <summary>
		/// リンクされたHTMLファイル収集
		/// </summary>
		private void collectLinkedHtml_th()
		{
			try
			{
				System.Threading.Thread.Sleep(0);
				_f1.execDlg_p1( new Form1.DLG_p1( dlg_collectLinkedHtml ), "dummy" );
			}
			catch {}
		}//

		private void dlg_collectLinkedHtml( object dummy )
		{//ダイアログモードで起動される。
			string proc_id = "[dlg_collectLinkedHtml]";
			try
			{
				log( proc_id + " Enter, (StringUtilで指定されたHTML等を収集するDLG)" );

				// The shared field is checked again here before use.
				SSSutil sscl = _collectedHtmlUrls;
				if( sscl == null ) return;
				int cnt = sscl.Length;
				if( cnt < 1 ) return;

				int msec = HttpMultiCollector.waitMsecHint( sscl, 15, 90 );
				// HTML pages go to _f1.WorkDir with false as the second argument, whereas the
				// image savers pass true and the user's folder.
				HttpMultiCollector coll = new HttpMultiCollector( sscl, false, msec, _f1.WorkDir, _f1.PROXY );
				coll.log = _log;
				HttpMultiCollector.CollectEndEventHandler ev = null;
				// collectHtmlEndEv_th receives the collected files when collection ends.
				ev = new HttpMultiCollector.CollectEndEventHandler( collectHtmlEndEv_th );
				coll.addEv_OnCollectEnd( ev );

				// goCollect(6, 2000) starts the collection; the files come back through
				// collectHtmlEndEv_th, and meanwhile the download notice shows a waiting message.
				bool res = coll.goCollect(6, 2000);
				if( !res )
				{
					string es = "[?] HTMLファイル収集ができません. (goCollect() failed!)";
					eLog( proc_id + es );
					MessageBox.Show( _form, es, "Error: goCollect() failed..." );
					return;
				}
				
				if( cnt > 0 )
				{
					string m1 = "[Wait...] " + cnt + "件のファイルを収集中...";
					log( proc_id + m1 );
					_f1.DownloadNotice.Value = m1;
				}

				log( proc_id + KjString.str_End );

			}
			catch {}
		}//

		private void collectHtmlEndEv_th( object s, CollectEndEventArgs ev )
		{//Threadで起動される。
			string proc_id = "[collectHtmlEndEv_th]";
			try
			{
				log( proc_id + " Enter, ev.result=" + ev.result );

				// A totalNum below 1 ends quietly; the message box appears only when DebugNow is
				// set.
				if( ev.totalNum < 1 )
				{
					if( _f1.DebugNow ) MessageBox.Show( _form, "[?] HTMLファイルの収集ができません。", "Error: HTML files are NOT collected..." );

					return;
				}

				int ii;
				TorveNix.SSSutil images = new TorveNix.SSSutil();
				TorveNix.SSSutil idflnms = new TorveNix.SSSutil();

				int len = ev.Files.Length;
				for( ii = 0; ii < len; ii ++ )
				{
					// Rows from get_nM are used only when element 1 is "text"; element 0 then goes
					// to HttpUrlCollector together with the page URL.
					string[] a = ev.Files.get_nM(ii);
					if( a == null ) continue;
					if( !a[1].Equals("text") ) continue;
					// The page URL comes from the same index ii in ev.URLs, so the Files and URLs
					// rows must line up.
					string linkname = ev.URLs.Su0.getString( ii );
					if( KjString.isNOZLS(linkname) ) continue;

					HttpUrlCollector htcl = new HttpUrlCollector( linkname, a[0] );
					htcl.set_log(_log);
					// Every collector adds to the same images and idflnms lists through ref, so
					// image URLs from all pages gather in one list.
					htcl.collect( ref images, ref idflnms );
				}//

				int images_num = images.Length;

				if( images_num < 1 )
				{

					// len counts every file, including those skipped as non-text.
					log( proc_id + " No deep linked images"+" in "+ len +" text files." );
					MessageBox.Show( _form, "[Info] リンクされていたHTMLファイルには、イメージファイルが含まれていませんでした。", "Info: No \"SRC IMG\" is detected in collected HTML files." );
					return;
				}

				log( proc_id + " Deep image links found, imagesCount=" + images_num );

				System.Text.StringBuilder sb = new System.Text.StringBuilder(1024);
				sb.Append("収集されたHTMLファイル(");
				sb.Append(len);
				sb.Append("件)に、");
				sb.Append(images_num);
				sb.Append("件のイメージファイル が含まれています。収集しますか？");

				// URLs are listed only for 32 or fewer images, each with its index padded to width
				// 2, e.g. "[ 3]  " plus the URL; above 32 only the counts are shown.
				if( images_num <= 32 )
				{
					sb.Append("\r\n\r\n");
					for( ii = 0; ii < images_num; ii ++ )
					{
						sb.Append("[");
						sb.Append( ii.ToString().PadLeft(2, ' ') );
						sb.Append("]  ");
						sb.Append( images.Su0.getString( ii ) );
						sb.Append("\r\n");
					}
				}

				// This question is a plain MessageBox shown from this callback, unlike the
				// KjMessageBox steps earlier.
				DialogResult result = MessageBox.Show( _form, sb.ToString(), "[Q] Collect images included in deeply?", MessageBoxButtons.YesNo, MessageBoxIcon.Question );
				if( result != DialogResult.Yes ) return;

				// The images list itself is the argument, so the save step does not depend on a
				// field.
				_f1.execDlg_p1( new Form1.DLG_p1( dlg_collectHtmlSaveImages ), images );

			}
			catch( System.Exception e )
			{
				eLog( proc_id + e.ToString() );
				if( _f1.DebugNow ) MessageBox.Show( _form, proc_id + e.ToString() );
			}
		}//

		private void dlg_collectHtmlSaveImages( object _images )
		{//ダイアログモードで起動される。
			string proc_id = "[dlg_collectHtmlSaveImages]";
			try
			{
				log( proc_id + KjString.str_Enter );

				TorveNix.SSSutil images = _images as TorveNix.SSSutil;
				if( images == null ) return;

				string save_dir = _f1.Reg.getString( "dir.save.images.hrefLinked", KjDir.myPictures );

				KjFormCls fc = new KjFormCls();
				// Unlike the first save step, no stored SaveDir is tried: the user always picks a
				// folder, starting from the remembered one.
				string dir = fc.folderBrowserDialog("イメージファイルを保存するフォルダを指定してください。", save_dir, true );
				// An empty result from the folder browser is handled as a cancel.
				if( KjString.isNOZLS( dir ) )
				{
					MessageBox.Show( _form, "[CANCELD] 保存は中止されました。", "Info: Save files is CANCELED." );
					return;
				}
				_f1.Reg.setString( "dir.save.images.hrefLinked", dir );


				int msec = HttpMultiCollector.waitMsecHint( images, 15, 90 );
				// Images go straight into the chosen folder with true as the second argument, the
				// same setup as exec_browser_Ev_saveImages.
				HttpMultiCollector coll = new HttpMultiCollector( images, true, msec, dir, _f1.PROXY );
				coll.log = _log;
				HttpMultiCollector.CollectEndEventHandler ev = null;
				// Both the collect-end and the download-end events are handled by Form1.
				ev = new HttpMultiCollector.CollectEndEventHandler( _f1.saveImagesCollectEndEv );
				coll.addEv_OnCollectEnd( ev );

				HttpMultiCollector.DownloadEndEventHandler ev2 = null;
				ev2 = new HttpMultiCollector.DownloadEndEventHandler( _f1.saveImagesCollectEndEvXXX );
				coll.addEv_OnDownloadEnd( ev2 );

				bool result = coll.goCollect( 6, 2000 );
				if( !result )
				{
					MessageBox.Show( _form, "[?] ファイル収集ができません. (goCollect() failed!)", "Error: goCollect() failed..." );
					return;
				}

				log( proc_id + KjString.str_End );
			}
			catch( System.Exception e )
			{
				eLog( proc_id + e.ToString() );
				if( _f1.DebugNow ) MessageBox.Show( _form, proc_id + e.ToString() );
			}
		}//

		//####################################################################


		/// <summary>
		/// 専用ディレクトリーにSAVEするマクロを実行
		/// </summary>
		/// <param name="images">保存したいイメージファイルのURL配列</param>
		/// <param name="saveDir">保存するフォルダ</param>
		/// <returns></returns>
		private bool exec_browser_Ev_saveImages( SSSutil images, string saveDir )
		{
			string proc_id = "[exec_browser_Ev_saveImages]";
			try
			{
				log( proc_id + " Enter, saveDir=" + saveDir );

				// Returns true once goCollect has started, and false when it fails or anything
				// throws; the images are saved by the collector.
				int msec = HttpMultiCollector.waitMsecHint( images, 15, 90 );
				HttpMultiCollector coll = new HttpMultiCollector( images, true, msec, saveDir, _f1.PROXY );
				coll.log = _log;
				HttpMultiCollector.CollectEndEventHandler ev = null;
				ev = new HttpMultiCollector.CollectEndEventHandler( _f1.saveImagesCollectEndEv );
				coll.addEv_OnCollectEnd( ev );

				HttpMultiCollector.DownloadEndEventHandler ev2 = null;
				ev2 = new HttpMultiCollector.DownloadEndEventHandler( _f1.saveImagesCollectEndEvXXX );
				coll.addEv_OnDownloadEnd( ev2 );

				bool result = coll.goCollect( 6, 2000 );
				if( !result )
				{
					MessageBox.Show( _form, "[?] ファイル収集ができません. (goCollect() failed!)", "Error: goCollect() failed..." );
					return false;
				}

				log( proc_id + KjString.str_End );
				return true;

			}
			catch( Exception e )
			{
				eLog( proc_id + e.ToString() );
				// Here the exception is always shown, not only in debug mode.
				MessageBox.Show( _form, proc_id + e.ToString() );
			}
			return false;
		}//


		///*******************************************************


		/// <summary>
		/// 直リンクしているイメージファイル等をSAVEする。(cgiリンクしたイメージファイルはできない)直リンク拡張子のみ。
		/// </summary>
		/// <param name="src">表示したHTML文字列</param>
		/// <param name="dedault_ref">ベースURL</param>
		/// <param name="saveDir">保存するフォルダ</param>
		/// <returns>成功真,失敗偽</returns>
		public bool collectImages_fromSorce( string src, string dedault_ref, string saveDir )
		{
			try
			{
				// No file is given, so the collector parses the passed HTML text against the base
				// URL.
				HttpUrlCollector htcl = new HttpUrlCollector( dedault_ref, null );
				htcl.set_log(_log);

				System.Collections.Hashtable extsTbl2 = null;
				System.Collections.Hashtable extsTbl1 = null;

				// Fills two extension tables; the list from extsTbl2 is the one saved here, and
				// the list from extsTbl1 only goes into the stored event.
				bool result = htcl.collectImageUrls_fromSorce( src, ref extsTbl2, ref extsTbl1 );
				if( !result ) return false;

				SSSutil sscl = new TorveNix.SSSutil();

				SSSutil collectedImageUrls = htcl.get_collectedImageUrls( extsTbl2 );
				SSSutil collectedImageUrl_1 = htcl.get_collectedImageUrls( extsTbl1 );

				// Built with result true so that later steps reading _getEndEventArgsEv, including
				// the HTML-link stage, find the base URL and SaveDir.
				_getEndEventArgsEv = new GetEndEventArgs( true, dedault_ref, sscl, collectedImageUrls, collectedImageUrl_1 );
				_getEndEventArgsEv.SaveDir = saveDir;

				// Presetting Yes skips the question: the chain goes straight to saving into
				// saveDir and asks for a folder only if saveDir fails the check.
				_collectImageDialogYesNo = MessageConfEventArgs.ConfirmCode.Yes;
				_collectedImageUrls = collectedImageUrls;
				//スレッドの生成.
				System.Threading.Thread th = new System.Threading.Thread( new System.Threading.ThreadStart( collectImageDialogEnd_th ) );;
				if( th != null )
				{
					th.IsBackground = true;
					th.Priority = System.Threading.ThreadPriority.Lowest;
					th.Start();
				}

				// true means the thread was started, not that any image was saved.
				return true;
			}
			catch
			{
			}
			return false;
		}//

		//********************************************************************


	}//the end of Form1_antiLink_collectImages

}//the end of namaespace
