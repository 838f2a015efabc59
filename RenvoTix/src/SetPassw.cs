/*
 * Lets the user register an ID and a password for each key that a chosen macro file declares with
 * #UsePassw: lines, storing both Rijndael-encrypted in Form1's registry. setPassw picks the file
 * on the calling thread. The flow then alternates between Threader workers and dialogs posted to
 * _form with BeginInvoke: read the macro and list its keys, choose a key, enter the ID and
 * password, then store or delete. Each step hands its data to the next as an object[] argument.
 */
using System;
using System.Windows.Forms;
using TorveNix;
using KjFormClassNs;

namespace RenvoTix
{
	/// <summary>
	/// パスワードと対応するキーを記録する仕組み。(aka Rijndael)
	/// </summary>
	public class SetPassw : KjMacroExNs.SetPassw
	{
		private System.Windows.Forms.Form _form;
		private Form1 _f1;
		private DbgLog _log;
		private StringUtil _cfg;

		private void log( string str ) { if( _log == null ) return; _log.wLog( "[SetPassw]" + str ); }
		private void eLog( string str ) { log("[!]"+ str ); }


		//********************************************************************

		/// <summary>
		/// ctor
		/// </summary>
		public SetPassw( System.Windows.Forms.Form form, Form1 f1 )
		{
			_form = form;
			_f1 = f1;
			_cfg = f1.get_cfg();
			_log = f1.Log;

		}//

		//////////////////////////

		/// <summary>
		/// PasswordとIDを暗号キーを作って記録する。
		/// </summary>
		public bool setPassw()
		{
			//--前回選んだファイルを初期にセットする。

			string dir = _f1.CtrlDir + "\\macro";
			string ext = null;
			// If the last chosen macro still exists, parts 0, 1 and 2 of get_fInfStrings set the
			// dialog's start folder and default name.
			string filename = _f1.Reg.getString( "SerPassw.chosenMacro", null );
			if( KjFile.Exists( filename, true ) )
			{
				string[] sa = KjFile.get_fInfStrings( filename );
				if( KjDir.Exists( sa[0], false ) )
				{
					dir = sa[0];
					ext = sa[1] +"."+ sa[2];
				}
			}
			//--パスワードを設定が必要なマクロファイルを選択.
			KjFormCls fc = new KjFormCls();
			fc.setFileFilter( "Macro", "txt,macro" );
			fc.setFileFilter( "All files", "*" );
			string chosen = fc.openFileDialog( "パスワードを設定が必要なマクロファイルを選択してください", dir, ext );
			// A cancel or a file that does not exist ends here with false.
			if( !KjFile.Exists( chosen, false ) ) return false;


			//スレッドの生成&起動.
			Threader th = new Threader( new  Threader.X( setPassw_th ), new object[] { chosen } );

			// Returns true as soon as the worker is started; the remaining steps run later.
			th.go();
			return true;
		}//

		/// <summary>
		/// パスワードを設定するための機能を起動する
		/// </summary>
		private void setPassw_th( object[] prm )
		{
			string proc_id = "[setPassw_th]";
			try
			{
				System.Threading.Thread.Sleep(100);

				string macro = prm[0] as string;
				log( proc_id + KjString.str_Enter +", macro=" + macro );

				KjLog file = new KjLog( macro, false /*上書きモード*/ );
				// Read with the listed line flags; a null result ends the step without a message.
				StringUtil text = file.readFile_flags( KjLog.rMode.toLF | KjLog.rMode.trimLS_dlm | KjLog.rMode.uniqueLine | KjLog.rMode.rmLFtail, 0 );

				if( text == null )
				{
					return;
				}
				//--
				StringUtil usePassws = null;
				// Collects lines starting with #UsePassw:; a file with none gets an error popup
				// and is not remembered.
				text.collect_startsWith_igC( ref usePassws, "#UsePassw:", false );
				if( usePassws.Length < 1 )
				{
					PopupMessage.execBy_DLG( _form, "パスワード設定を必要とするマクロファイルではありません.", 20, PopupMessage.DispMode.TopParent | PopupMessage.DispMode.Error, _f1.Colors );
					return;
				}
				// Remembered only once the file proves to declare password keys.
				_f1.Reg.setString( "SerPassw.chosenMacro", macro );

				DLG_p1 dlgp1 = new DLG_p1( dlg_setPassw );
				object[] oa = new object[1];
				oa[0] = usePassws;
				// BeginInvoke runs dlg_setPassw on _form's thread with the key list as its one
				// argument.
				_form.BeginInvoke( dlgp1, oa );

			}
			catch( Exception e )
			{
				eLog( proc_id + e.ToString() );
			}
			System.Threading.Thread.CurrentThread.Abort();

		}//

		//------------------------

		private void dlg_setPassw( object obj_su )
		{//ダイアログが起こす処理.
			StringUtil usePassws = obj_su as StringUtil;
			// A null list becomes an empty one, so the loop is skipped and an empty selection is
			// shown.
			if( usePassws == null ) usePassws = new StringUtil((StringUtil)null, 0);
			// Three slots per key: a label with a check mark, the key, and a status text; keys
			// that trim to nothing leave trailing slots null.
			string[] items = new string[usePassws.Length * 3];
			string str;
			int idx = 0;
			while( usePassws.Length > 0 )
			{
				// getTop(true) is read until the list is empty, using it up.
				str = usePassws.getTop(true);
				if( str == null ) break;
				KjString ks = new KjString( str );
				// Keeps the part after ':' and trims spaces, tabs and full-width spaces, so
				// "#UsePassw: site1 " gives "site1".
				ks.useLatter(':');
				ks.Trim( null, ' ', '\t', '　' );
				if( ks.not_NOZLS )
				{
					// Entry name built from the key through EncDec.simpleEncrypt; setPassw2_Ev
					// builds it the same way, so the check mark shows whether a pair is stored.
					string key = "pimento." + EncDec.simpleEncrypt( ks.String );

					str = _f1.Reg.getString( key, null );
					if( str == null )
					{
						items[idx] = "☐ " + ks.String;
					}
					else
					{
						items[idx] = "☑ " + ks.String;
					}
					items[idx+1] = ks.String;
					if( str == null )
					{
						items[idx+2] = "未登録";
					}
					else
					{
						items[idx+2] = "既存登録あり";
					}
					idx += 3;
				}
			}

			KjSelectForm dlg = new KjSelectForm( _form.Left + 10, _form.Top + 10, _f1.Colors, items,
				0,
				"Choose the key for ID-Password pair: パスワードとIDに関連するキーを選択" );
			KjSelectForm.SelectOkEventHandler ev = new KjSelectForm.SelectOkEventHandler( setPassw_Ev );
			dlg.addEv_OnSelectOk( ev );
			dlg.TopLevel = true;
			dlg.FormWidth = 640;
			dlg.HelpPage = _f1.HelpDir + "\\fileDownloadRegPassw.html";
			dlg.ShowDialog( _form );
		}//

		private void setPassw_Ev( object s, SelectOkEventArgs ev )
		{
			// The selected value is used as the key name in the following steps.
			Threader thrd = new Threader( new Threader.X( setPassw2_th ), new object[] { ev.selectedValue } );
			thrd.go();
		}//

		private void setPassw2_th( object[] prm )
		{//Threadで起動される。
			string proc_id = "[setPassw2_th]";
			try
			{
				System.Threading.Thread.Sleep(100);

				string key = prm[0] as string;
				log( proc_id + KjString.str_Enter +", key=" + key );

				DLG_p1 dlgp1 = new DLG_p1( dlg_setPassw2 );
				object[] oa = new object[1];
				oa[0] = key;
				_form.BeginInvoke( dlgp1, oa );
			}
			catch( Exception e )
			{
				eLog( proc_id + e.ToString() );
			}
			System.Threading.Thread.CurrentThread.Abort();

		}//

		//------------------------

		private void dlg_setPassw2( object obj_key )
		{//ダイアログが起こす処理.
			string key = obj_key as string;
			KjInputForm iform = new KjInputForm( _form.Left + 15, _form.Top + 15,
				"キー " + key + " に関連する IDとパスワードを設定してください", "Choose the ID and the password for the key \"" + key +"\"", _f1.Colors );

			StringUtil su1=null, su2=null;
			// Field 1 takes the ID and field 2 the password; Obligatory 0x3 sets bits 0x1 and 0x2,
			// matching those two field numbers.
			iform.set_selectList(1, ref su1, "ID: ユーザー名など", false);
			iform.set_selectList(2, ref su2, "Password: パスワード", false);

			iform.passwMode = 2;

			KjInputForm.InputEndEventHandler sev = new KjInputForm.InputEndEventHandler( setPassw2_Ev );
			// The key travels in UserStr0 so that setPassw2_Ev can rebuild the entry name.
			iform.UserStr0 = key;
			iform.addEv_OnInputEnd( sev );
			iform.Obligatory = 0x3;
			iform.HelpPage = _f1.HelpDir + "\\fileDownloadRegPassw.html";

			iform.set_checkBox1( "この登録を削除する", false, 48, null );

			iform.ShowDialog( _form );
		}//

		private void setPassw2_Ev( object s, InputEndEventArgs ev )
		{
			// Nothing is stored unless the input form ended with result true.
			if( !ev.result ) return;

			string key =  "pimento." + EncDec.simpleEncrypt( ev.UserStr0 );
			// With the delete box checked, unregAllKeys is called on the entry name and no ID or
			// password is written.
			if( ev.check1 == 1 )
			{//キーの削除.
				_f1.Reg.unregAllKeys( key );
				return;
			}


			// The ID and password are each encrypted with encSeed as UTF-8 and joined with ☣☣ into
			// one registry value.
			string id = KjCrypt.RijndaelUtil.simpleEncrypt( encSeed, ev.Select1, "UTF-8" );
			string passw = KjCrypt.RijndaelUtil.simpleEncrypt( encSeed, ev.Select2, "UTF-8" );

			_f1.Reg.setString( key, id +"☣☣"+ passw );
		}//

		private delegate void DLG_p1( object p1 );

		//********************************************************************


	}//the end of SetPassw


}//the end of namaespace
