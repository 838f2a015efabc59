/*
 * Handles macro commands that open a text form or a font dialog, run another download macro, and
 * build, fill, save and load DataSets kept in _objTable by name. The dialog commands parse their
 * arguments, register a wait with inpWaitSetStart and queue a dlg_ method on _form with
 * BeginInvoke. That method, or the Form3 close handler, later posts an "OK:", "CCL:" or NG_PREFIX
 * result under the same waitId. The comm_ methods return 2 for unparsable arguments, 3 when ExecId
 * is missing from the id table, and otherwise mostly 0, reporting failures through a result
 * variable or a wait result.
 */
using System;
using System.IO;
using System.Data;
using System.Drawing;
using System.Collections;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;

using KjFormClassNs;
using KjTcpIp;
using PellaLin;

using TorveNix;

namespace RenvoTix
{
	///////////////////////////////////////////////
	/// <summary>ダウンローダ</summary>
	internal partial class Downloader
	{
//		------------------------------------------

		/// <summary>[GT__textForm hkey: waitId: outfile: message: title:
		/// readOnly helpPage: helpTitle: noWrap
		/// waitSec: option=]</summary>
		private int comm_textForm(KjMacro mother, KjString comm)
		{
			string eMark="[comm_textForm][Id="+mother.ExecId+"]";
			// waitId joins ExecId and the current time, so each call gets its own wait key. It is
			// declared before the try block because the catch block also reports under it.
			string k,waitId=mother.ExecId+"_"+KjTime.Now.ToString();
			bool readOnly=false;

			try
			{
				log(eMark+KjString.str_Enter);
				TripleStr parenth=null;
				// Arguments are parsed from comm only when useLatter(':') succeeds; otherwise
				// parenth stays null and the command returns 2.
				if( comm!=null && comm.useLatter(':') ) parenth=comm.get_elementValue_bsEsc(true);
				if( parenth==null )
				{
					eLog(eMark+" ? "+comm.String);
					return 2;
				}
				// A missing id-table entry for ExecId counts as cancellation, and the method
				// returns 3 before any dialog is queued.
				if( read_IdTable(mother.ExecId) == null )
				{
					eLog(eMark+" Canceled. ExecId="+mother.ExecId);
					return 3;
				}
				// With O:waitId, the generated waitId is written into the named macro variable, so
				// the macro learns the key its form result will arrive under.
				if( (k=parenth.get2ndString_igC("O:waitId")) != null )
				{
					KjMacro.varType varT=unchecked((KjMacro.varType)int.MinValue);
					object hkey=mother.get_varHashkey( k, out varT );
					mother.setValue_fromString( waitId,hkey,varT );
				}

				// [保存先ファイル名, メッセージ, 表示するファイル名]
				string message=null;
				// The outfile value is kept in message and reaches dlg_textForm at index 2, where
				// it becomes saveFile.
				k=parenth.get2ndString_igC("outfile");
				if( !mother.getStringValue(k,ref message) ) message=null;
				string textFile=null;
				string staticText="";
				k=parenth.get2ndString_igC("message");
				if( !mother.getStringValue(k,ref staticText) ) staticText="";
				// A file to display is resolved only when the message text is empty or missing; a
				// non-empty message is shown instead of any file.
				if( staticText.Length<1 ) textFile=mother.get_filenameFullpath(parenth,true);
				// Readersモード [readOnly]
				if( mother.isFlagged(parenth,"readOnly") ) readOnly=true;
				string title=null;
				k=parenth.get2ndString_igC("title");
				if( !mother.getStringValue( k, ref title ) ) title=null;
				string caption=null;
				k=parenth.get2ndString_igC("caption");
				if( !mother.getStringValue( k, ref caption ) ) caption=null;
				string helpPage=null;
				string helpTitle=null;
				k=parenth.get2ndString_igC("helpPage");
				mother.getStringValue( k, ref helpPage );
				// helpTitle is read only if the helpPage file exists; otherwise it stays null.
				if( KjFile.Exists(helpPage,true) )
				{
					k=parenth.get2ndString_igC("helpTitle");
					mother.getStringValue( k, ref helpTitle );
				}
				string confirm=null;
				k=parenth.get2ndString_igC("confirm");
				if( !mother.getStringValue( k, ref confirm ) ) confirm=null;

				bool show_charsetSelector=false;
				if( mother.isFlagged(parenth,"show_charsetSelector") ) show_charsetSelector=true;

				// メール編集テキスト保存用ボタン [envButton]
				bool hide_envButton=false;
				if( mother.isFlagged(parenth,"hide_envButton") ) hide_envButton=true;

				// HTMLボタン [htmlButton]
				bool show_htmlButton=false;
				if( mother.isFlagged(parenth,"show_htmlButton") ) show_htmlButton=true;

				// 改行折り返し表示しない [noWrap]
				bool noWrap=false;
				if( mother.isFlagged(parenth,"noWrap") ) noWrap=true;

				// 制限する時間 [waitSec]
				long sec=0;
				k=parenth.get2ndString_igC("waitSec");
				mother.getLongValue( k, ref sec );
				// waitSec is narrowed to int here; dlg_textForm applies it only when it is 5 or
				// more.
				int secInt=(int)sec;

				// This order is the contract with dlg_textForm, which unpacks by fixed index:
				// mother at 0, waitId at 1, then message at 2 through secInt at 15. Adding or
				// moving an entry means changing both methods.
				object[] dlg_params=new object[]{
					mother,waitId,
					message,staticText,textFile,readOnly,	// 0〜5
					title,helpPage,helpTitle,confirm,caption,	// 6〜10
					show_charsetSelector,	// 11
					hide_envButton,	// 12
					show_htmlButton,	// 13
					noWrap,	// 14
					secInt,	// 15
				};

				DLG_p1 dlg=new DLG_p1(dlg_textForm);
				object[] args=new object[]{ dlg_params };
				// The wait is registered before BeginInvoke queues dlg_textForm on the form's
				// thread, so it already exists when the dialog or its close handler posts a
				// result.
				int ivkIdx=inpWaitSetStart(waitId);
				_form.BeginInvoke( dlg, args );
				log(eMark+" ivkIdx="+ivkIdx+", waitId="+waitId);
				log(eMark+KjString.str_End);
			}
			catch( Exception ex )
			{
				k=eMark+ex.ToString();
				eLog(k);
				// After an exception the wait gets an NG_PREFIX result, and the method still falls
				// through to return 0.
				inpWaitSetResult( waitId, KjString.NG_PREFIX+k );
			}
			return 0;	// GUI待ち
		}

		// ［テキストフォームを開く］
		private void dlg_textForm( object objx )
		{
			string eMark="[dlg_textForm]";
			string waitId="*";	// エラー時にも利用

			try
			{
				// objx is the array built by comm_textForm. If it has the wrong shape, the failure
				// is reported under waitId, which stays "*" until index 1 is read.
				object[] dlg_params=objx as object[];
				// 0:	KjMacro mother,
				// 1:	string waitId,
				//
				// 2:	string message
				// 3:	string staticText
				// 4:	string textFile
				// 5:	bool readOnly

				// 6:	string title
				// 7:	string helpPage
				// 8: string helpTitle
				// 9: string confirm
				// 10: string caption

				// 11: bool show_charsetSelector
				// 12: bool hide_envButton
				// 13: bool show_htmlButton
				// 14: bool noWrap
				// 15: int waitSec

				waitId=dlg_params[1] as string;
				string saveFile=dlg_params[2] as string;
				string staticText=dlg_params[3] as string;
				string textFile=dlg_params[4] as string;
				bool readOnly=(bool)dlg_params[5];
				string title=dlg_params[6] as string;
				string helpPage=dlg_params[7] as string;
				string helpTitle=dlg_params[8] as string;
				string confirm=dlg_params[9] as string;
				string caption=dlg_params[10] as string;
				bool show_charsetSelector=(bool)dlg_params[11];
				bool hide_envButton=(bool)dlg_params[12];
				bool show_htmlButton=(bool)dlg_params[13];
				bool noWrap=(bool)dlg_params[14];
				int secInt=(int)dlg_params[15];

				// Use_cTypeChangebox is added only in the file branch below, so
				// show_charsetSelector has no effect when static text is shown.
				Form3.OpenOptions opOption=Form3.OpenOptions.None;
				if( hide_envButton ) opOption |= Form3.OpenOptions.Hide_EnvButton;
				if( noWrap ) opOption |= Form3.OpenOptions.MainTextbox_Nowrap;

				Form3 frm=new Form3( -1,-1, _f1, readOnly, false );
				// A readable textFile takes precedence: the form edits that file and
				// set_displayText gets null text. Otherwise no file is attached and staticText is
				// shown.
				if( KjFile.Exists(textFile,true) )
				{
					frm.set_textEditFile( false, textFile, null );
					if( show_charsetSelector ) opOption |= Form3.OpenOptions.Use_cTypeChangebox;
					frm.set_displayText(null,title,opOption);
				}
				else
				{
					frm.set_textEditFile( false, null, null );
					frm.set_displayText(staticText,title,opOption);
				}
				frm.set_guidanceMessage(caption,confirm,helpPage,null);
				frm.TopLevel=true;

				// With a save file, the cancel button is set up with true, and without one with
				// false. In both cases this happens only when confirm is non-empty, and confirm
				// supplies both of the button's texts.
				if( KjString.notNOZLS(saveFile) )
				{
					frm.SaveFileName=saveFile;
					if( KjString.notNOZLS(confirm) ) frm.useCancelButton(true, confirm, confirm );
				}
				else
				{
					if( KjString.notNOZLS(confirm) ) frm.useCancelButton(false, confirm, confirm );
				}

				//■画面から直接戻る
				Form3.Form3CloseEventHandler edh1=new Form3.Form3CloseEventHandler(textFormCloseEv);
				// The close handler sends the form's outcome to the wait. It finds the waitId
				// through UserObj, so UserObj must hold this same params array.
				frm.addEv_OnForm3Close(edh1);
				frm.UserObj=objx;

				if( show_htmlButton )
				{
					frm.setDispMode_browserButton(true,true);
				}
				else
				{
					frm.setDispMode_browserButton(false,false);
				}


				// 時間制限
				if( secInt >= 5 )
				{
					frm.TimeoutMsec=secInt*1000L;
				}

				// Show is non-modal, so this method returns at once. The wait is completed later
				// by textFormCloseEv, or here only if setup throws.
				frm.Show( _form );
			}
			catch( Exception ex )
			{
				eLog(eMark+ex.ToString());
				inpWaitSetResult( waitId, KjString.NG_PREFIX+ex.ToString() );
			}
			// [async dlg_textForm() endof]
		}
		/// <summary>[Form3_FormClosingイベントから、呼ばれる]</summary>
		private void textFormCloseEv( object s, Form3CloseEventArgs ev )
		{
			string waitId="*";	// エラー時にも利用
			try
			{
				// 0:	KjMacro mother,
				// 1:	string waitId
				object[] op=ev.UserObj as object[];
				// Index 1 of the params array that dlg_textForm put into UserObj is the waitId.
				waitId=op[1] as string;

				// A canceled close yields "CCL:" with no text. Otherwise "OK:" is followed by the
				// form's contents, so the status is told apart by its prefix.
				if( ev.isCanceled )
				{
					inpWaitSetResult( waitId, "CCL:" );
					return;
				}
				inpWaitSetResult( waitId, "OK:"+ev.contents  );
			}
			catch( Exception ex )
			{
				string eMark="[textFormCloseEv]";
				string eMsg=eMark+ex.ToString();
				eLog(eMsg);
				inpWaitSetResult( waitId, KjString.NG_PREFIX+eMsg );
			}
		}


//		------------------------------------------

		/// <summary>[GT__imgFontSelect: waitId: fontfile: def=080808,202020]</summary>
		private int comm_imgFontSelect(KjMacro mother, KjString comm)
		{
			string eMark="[comm_imgFontSelect][Id="+mother.ExecId+"]";
			// Here waitId is the value of the waitId argument itself, not a generated key, and it
			// stays "*" when that value is empty.
			string k,waitId="*";
			try
			{
				log(eMark+KjString.str_Enter);
				TripleStr parenth=null;
				if( comm!=null && comm.useLatter(':') ) parenth=comm.get_elementValue_bsEsc(true);
				if( parenth==null )
				{
					eLog(eMark+" ? "+comm.String);
					return 2;
				}

				k=null;
				mother.getStringValue( parenth.get2ndString_igC("waitId"), ref k );
				if( KjString.notNOZLS(k) ) waitId=k;

				// Unlike comm_textForm, cancellation here also posts "CCL:" under waitId before
				// returning 3.
				if( read_IdTable(mother.ExecId) == null )
				{
					k=" Canceled. ExecId="+mother.ExecId;
					eLog(eMark+k);
					inpWaitSetResult( waitId, "CCL:"+k );
					return 3;
				}

				string fontfile=null;
				k=parenth.get2ndString_igC("fontfile");
				// A missing fontfile is only logged; the dialog is still queued.
				if( !mother.getStringValue(k,ref fontfile) ) eLog(eMark+" outfile ? "+comm.String);

				string def=null;
				k=parenth.get2ndString_igC("def");
				mother.getStringValue(k,ref def);


				// The order waitId, fontfile, def is what dlg_fontSelectForm unpacks by index.
				string[] dlg_args=new string[]{ waitId, fontfile, def };

				DLG_p1 dlg=new DLG_p1(dlg_fontSelectForm);
				object[] args=new object[]{ dlg_args };
				int ivkIdx=inpWaitSetStart(waitId);
				_form.BeginInvoke( dlg, args );
				log(eMark+" ivkIdx="+ivkIdx+" waitId="+waitId);
				log(eMark+KjString.str_End);
			}
			catch( Exception ex )
			{
				k=eMark+ex.ToString();
				eLog(k);
				inpWaitSetResult( waitId, KjString.NG_PREFIX+k );
			}
			return 0;	// GUI待ち
		}

		// ［フォント選択フォームを開く］
		private void dlg_fontSelectForm( object objx )
		{
			string eMark="[dlg_fontSelectForm]";
			string waitId="*";	// エラー時も利用
			try
			{
				string[] dlg_args;
				string fontfile,def;

				dlg_args=objx as string[];
				// 0: waitId
				// 1: filename
				// 2: def
				waitId=dlg_args[0];
				fontfile=dlg_args[1];
				def=dlg_args[2];


				// def supplies the dialog's starting font through getFontObject.
				Font fnt=getFontObject(def,true);

				FontDialog dlg=new FontDialog();
				dlg.Font=fnt;
				dlg.FontMustExist=true;
				dlg.ShowColor=true;
				// ShowDialog is modal, so the files below are written only after the user closes
				// the dialog. Any result other than OK posts "CCL:" and writes nothing.
				DialogResult f2Res = dlg.ShowDialog();

				if( f2Res != System.Windows.Forms.DialogResult.OK )
				{
					inpWaitSetResult( waitId, "CCL:" );
					return;
				}

				fontfile=KjLog.convert_Keywords(fontfile);
				log( eMark+" Save "+fontfile+" ..."  );

				// The name is made to end in .font, and the color file swaps that suffix for
				// .color: "out/title" becomes "out/title.font" and "out/title.color".
				if( !fontfile.EndsWith(".font") ) fontfile+=".font";
				string colorfile=fontfile.Substring(0,fontfile.Length-".font".Length)+".color";

				// 終わった後事なので、強制的に上書きする。
				KjFile.Delete(fontfile);
				KjFile.Delete(colorfile);

				FileStream fs=null;
				BinaryFormatter bf=null;
				


				// FONTの書き出し

				try
				{
					// Font and Color go to separate files, each written with its own
					// BinaryFormatter. A failure while writing the font returns before the color
					// file is written, and that file has already been deleted.
					bf = new BinaryFormatter();
					fs=new FileStream(fontfile,FileMode.Create);
					bf.Serialize( fs, dlg.Font );
				}
				catch(Exception ex)
				{
					// fs is still null if the FileStream constructor threw; Close then throws, and
					// the empty catch absorbs it.
					try{ fs.Close(); }catch{}

					string eMsg=KjString.NG_PREFIX+eMark+ex.ToString();
					eLog(eMsg);
					inpWaitSetResult( waitId, KjString.NG_PREFIX+eMsg );
					return;
				}
				try{ fs.Close(); }catch{}


				// COLORの書き出し

				try
				{
					bf = new BinaryFormatter();
					fs=new FileStream(colorfile,FileMode.Create);
					bf.Serialize( fs, dlg.Color );
				}
				catch(Exception ex)
				{
					try{ fs.Close(); }catch{}

					string eMsg=KjString.NG_PREFIX+eMark+ex.ToString();
					eLog(eMsg);
					inpWaitSetResult( waitId, KjString.NG_PREFIX+eMsg );
					return;
				}
				try{ fs.Close(); }catch{}


				// The result carries the .font path; the .color path follows from it by the same
				// suffix swap.
				inpWaitSetResult( waitId, "OK:"+fontfile );
				return;
			}
			catch( Exception ex )
			{
				string eMsg=eMark+ex.ToString();
				eLog(eMsg);
				inpWaitSetResult( waitId, KjString.NG_PREFIX+eMsg );
			}
		}




//		------------------------------------------

		private int comm_execDownloadMacroDialog(KjMacro mother, KjString comm)
		{
			string eMark="[comm_execDownloadMacroDialog][Id="+mother.ExecId+"]";
			try
			{
				log(eMark+KjString.str_Enter);
				if( read_IdTable(mother.ExecId) == null )
				{
					mother.uLogError(eMark+" Canceled. ExecId="+mother.ExecId);
					return 3;
				}
				comm.useLatter(':');
				// Whatever comm.String holds after useLatter(':') is converted by convToPlaneStr
				// and taken as the macro location.
				string macroFile=mother.convToPlaneStr( comm.String, false );
				// Only http and https locations, matched without regard to case, are handed to
				// DownloaderGui. Any other value returns 0 and does nothing.
				if( macroFile.StartsWith("http://",StringComparison.OrdinalIgnoreCase) ||
					macroFile.StartsWith("https://",StringComparison.OrdinalIgnoreCase) )
				{
					DownloaderGui dguiR=new DownloaderGui(_f1,_form);
					dguiR.executeDownloadMacro(macroFile);
				}

				return 0;
			}
			catch( Exception ex )
			{
				eLog(eMark+ex.ToString());
			}
			// This return of 2 is reached only through the catch.
			return 2;
		}


		//-----------------------------
		// [GT__execDownloadMacro: macroFullpath:456 paramLength: paramChain: result:]
		//
		private int comm_execDownloadMacro(KjMacro mother, KjString comm)
		{
			string eMark="[comm_execDownloadMacro][Id="+mother.ExecId+"]";
			mother.uLog(eMark+KjString.str_Enter);
			// Cancellation is checked before the arguments are parsed, so a canceled run returns 3
			// even when its arguments are bad.
			if( read_IdTable(mother.ExecId) == null )
			{
				mother.uLogError(eMark+" Canceled. ExecId="+mother.ExecId);
				return 3;
			}
			//-------------------
			TripleStr parenth=null;
			if( comm!=null && comm.useLatter(':') ) parenth=comm.get_elementValue_bsEsc(true);
			if( parenth==null )
			{
				mother.uLogError(eMark+" ? "+comm.String);
				return 2;
			}
			//-------------------
			// 吐き出した値の格納先*
			object hkeyResult=null;
			KjMacro.varType varResult=unchecked((KjMacro.varType)int.MinValue);
			string key;
			// O:result names the macro variable that receives "OK:" or an NG message. Without it,
			// hkeyResult stays null and the placeholder varResult is passed along.
			key=parenth.get2ndString_igC("O:result");
			if(key!=null) hkeyResult=mother.get_varHashkey(key,out varResult);
			//-------------------
			string macroFile=mother.get_filenameFullpath(parenth,true);
			if( macroFile==null )
			{
				// A missing macro file is reported through the result variable and still returns
				// 0, so the calling macro goes on.
				mother.setValue_fromString(KjString.NG_PREFIX+" ? NoFile",hkeyResult,varResult);
				return 0;
			}
			//-------------------
			long paramLength=0;
			key=parenth.get2ndString_igC("paramLength");
			if( !mother.getLongValue(key,ref paramLength) ) paramLength=0;
			StringUtil parameters=null;
			// With paramLength n > 0, the values at indices 0 to n-1 are read from the variable
			// located by get_varPrefix_and_targetType with "index". For example, paramLength=3
			// collects indices 0, 1 and 2 in that order. Otherwise parameters stays null.
			if( paramLength>0 )
			{
				KjMacro.varType tTyp;
				KjMacro.varKind kind;
				object hkeyParam=mother.get_varPrefix_and_targetType(
					parenth,"index",out tTyp,out kind,true);
				parameters=new StringUtil();
				for( int i=0; i<paramLength; ++i )
				{
					key=mother.getStoredValue_asString( tTyp, kind, hkeyParam, i );
					parameters.add( key );
				}
			}
			//-------------------
			Downloader dler=new Downloader(parameters, macroFile, _env, _pxy, _log);
			dler.Notice = Notice;
			dler.mDLG_endNotice = dlg_execDownloadMacroEndNotice;
			dler.exec(_downloadDir, _f1, _form);
			// "OK:" is written once exec returns and does not carry the nested macro's end code;
			// that goes to the end notice.
			mother.setValue_fromString( "OK:",hkeyResult,varResult );
			return 0;
		}
		private void dlg_execDownloadMacroEndNotice(string macroFile,StringUtil output,int endCode)
		{
			try
			{
				// endCode 2 shows an error popup and 3 a cancel popup. Any other code shows the
				// output lines joined with CRLF, or nothing when that text is empty. Exceptions
				// are swallowed, so a failed popup never reaches the caller.
				if( endCode == 2 )
				{
					PopupMessage.execBy_DLG(_form,"!Exec Error: "+macroFile,30,PopupMessage.DispMode.ErrorColor,_env);
				}
				else if( endCode == 3 )
				{
					PopupMessage.execBy_DLG(_form,"Exec Canceled: "+macroFile,8,PopupMessage.DispMode.ErrorColor,_env);
				}
				else
				{
					string popupMsg=output.get_connectedValue("\r\n");
					if( KjString.notNOZLS(popupMsg) ) PopupMessage.execBy_DLG(_form,popupMsg,20,PopupMessage.DispMode.Normal,_env);
				}
			}
			catch{}
		}
		//-----------------------------

//		*---------------------------
		// [GT__dataSet_create: result: columns.data= dataSetName=DataSet tableName=Table]
		
		private int comm_dataSet_create(KjMacro mother, KjString comm)
		{
			string eMark = "[comm_dataSet_create]";

			try
			{
				if (read_IdTable(mother.ExecId) == null)
				{
					eLog(eMark + " Canceled. ExecId=" + mother.ExecId);
					return 3;
				}

				TripleStr parenth = null;
				if (comm != null && comm.useLatter(':')) parenth = comm.get_elementValue_bsEsc(true);
				if (parenth == null)
				{
					eLog(eMark + " ? " + comm.String);
					return 2;
				}

				//-------------------
				object hkeyResult = null;
				KjMacro.varType varResult = unchecked((KjMacro.varType)int.MinValue);
				string key;
				key = parenth.get2ndString_igC("O:result");
				if (key != null) hkeyResult = mother.get_varHashkey(key, out varResult);

				StringUtil colmanOrder;
				// get_columnsData returns the table of column names to type names, and fills
				// colmanOrder with the names in file order.
				Hashtable colmanTable = get_columnsData(mother, parenth, out colmanOrder);
				if (colmanTable == null)
				{
					string eMsg = "NG: ? columns.data= , " + comm.String;
					mother.uLogError(eMark + eMsg);
					mother.setValue_fromString(eMsg, hkeyResult, varResult);
					return 0;
				}

				// カラム順の先頭を、プライマリキーにする。
				string pkey = colmanOrder.getTop(false);


				// データセット・・・テーブル群
				// 特にデータベースという概念は無さそうなので、省略する
				string dataSetName = null;
				key = parenth.get2ndString_igC("dataSetName");
				mother.getStringValue( key, ref dataSetName );
				// Empty or missing names fall back to "DataSet" and "Table", the same defaults
				// used by setData and saveLoad, so commands that omit them all act on the same
				// table.
				if (KjString.isNOZLS(dataSetName)) dataSetName = "DataSet";

				string tableName = null;
				key = parenth.get2ndString_igC("tableName");
				mother.getStringValue( key, ref tableName );
				if ( KjString.isNOZLS(tableName) ) tableName = "Table";

				DataSet ds = new DataSet(dataSetName);
				DataColumn[] dtClmPK = new DataColumn[1];
				DataTable dtTable = ds.Tables.Add(tableName);

				string keyx;
				// Each name is handled in a while(true) block that exists only for its break.
				// Empty names, names already added and type names that Type.GetType cannot resolve
				// are skipped. A line "System.Int32 id" adds an Int32 column id, and the
				// primary-key name is matched ignoring case.
				while ((keyx = colmanOrder.getTop(true)) != null)
				{
					while (true)
					{
						string clmName = keyx;
						if (KjString.isNOZLS(clmName)) break;
						if (dtTable.Columns.Contains(clmName)) break;
						Type dataType = null;
						try
						{
							dataType = Type.GetType(colmanTable[clmName] as string);
						}
						catch { }
						if (dataType == null) break;
						if (clmName.Equals(pkey,StringComparison.OrdinalIgnoreCase))
						{
							dtClmPK[0] = dtTable.Columns.Add(clmName, dataType);
						}
						else
						{
							dtTable.Columns.Add(clmName, dataType);
						}
						break;
					}
				}
				
				dtTable.PrimaryKey = dtClmPK;

				if( _objTable.Contains(dataSetName) ) _objTable.Remove(dataSetName);	// 前のを削除する
				_objTable.Add( dataSetName, ds );	// c506__dataSetSaveLoad.cs 参照

				mother.setValue_fromString("OK:", hkeyResult, varResult);
				return 0;
			}
			catch (Exception ex)
			{
				eLog(eMark + ex.ToString());
			}
			return 2; 
		}
		/// <summary>[テキスト→カラム名の順序リスト＋文字→型名のハッシュ]
		/// columns.data=カラム定義ファイル</summary>
		private Hashtable get_columnsData(KjMacro mother, TripleStr tStr, out StringUtil clmName)
		{
			// clmName is assigned before the try block, so callers get a list even when null is
			// returned.
			clmName=new StringUtil();
			try
			{
				string s;
				StringUtil s1=null;
				string memoFile=null;
				s=tStr.get2ndString_igC("columns.data");
				mother.getStringValue(s,ref memoFile);
				// The method returns null when the file is missing, has no lines, or reading it
				// throws.
				if( !KjFile.Exists(memoFile,true) ) return null;
				KjLog l1=new KjLog(memoFile, false);
				s1=l1.readFile_flags(KjLog.rMode.Strip_SynchroStr,0);
				if( s1==null || s1.Length < 1 ) return null;
				Hashtable cData=new Hashtable();
				while( true )
				{
					s=s1.getTop(true);
					if( s==null ) break;
					// Each line splits on KjString.SpChars into at most three non-empty tokens:
					// type name, column name, and the rest of the line, which is ignored. For
					// example, "System.String name label text" maps name to System.String. Lines
					// with fewer than two tokens are skipped.
					string[] parts=s.Split(KjString.SpChars,3,StringSplitOptions.RemoveEmptyEntries);

					if( parts != null )
					{
						if( parts.Length >= 2 )
						{
							// A repeated column name keeps the later type in the table but appears
							// twice in the order list, so dataSet_create adds it once, with the
							// later type.
							cData[parts[1]] = parts[0];
							clmName.add( parts[1] );
						}
					}
				}
				return cData;
			}
			catch{}
			return null;
		}

		private int comm_dataSet_setData(KjMacro mother, KjString comm)
		{
			string eMark = "[comm_dataSet_setData]";

			try
			{
				if (read_IdTable(mother.ExecId) == null)
				{
					eLog(eMark + " Canceled. ExecId=" + mother.ExecId);
					return 3;
				}

				TripleStr parenth = null;
				if (comm != null && comm.useLatter(':')) parenth = comm.get_elementValue_bsEsc(true);
				if (parenth == null)
				{
					eLog(eMark + " ? " + comm.String);
					return 2;
				}

				//-------------------
				object hkeyResult = null;
				KjMacro.varType varResult = unchecked((KjMacro.varType)int.MinValue);
				string key;
				key = parenth.get2ndString_igC("O:result");
				if (key != null) hkeyResult = mother.get_varHashkey(key, out varResult);

				StringUtil dummyVar;
				// Only the type table is used here, so columns are visited in Hashtable
				// enumeration order, which is not defined.
				Hashtable colmanTable = get_columnsData(mother, parenth, out dummyVar);
				if (colmanTable == null || colmanTable.Count < 1)
				{
					string eMsg="NG: ? columns.data= , " + comm.String;
					mother.uLogError(eMark+eMsg);
					mother.setValue_fromString(eMsg, hkeyResult, varResult);
					return 0;
				}

				// データセット・・・テーブル群
				// 特にデータベースという概念は無さそうなので、省略する
				string dataSetName=null;
				key = parenth.get2ndString_igC("dataSetName");
				mother.getStringValue( key, ref dataSetName );
				if (KjString.isNOZLS(dataSetName)) dataSetName = "DataSet";

				string tableName = null;
				key = parenth.get2ndString_igC("tableName");
				mother.getStringValue( key, ref tableName );
				if ( KjString.isNOZLS(tableName) ) tableName = "Table";

				// The DataSet must already be in _objTable, put there by dataSet_create or by a
				// load.
				DataSet ds = _objTable[dataSetName] as DataSet;
				if (ds == null)
				{
					string eMsg = "NG: ? dataSet \"" + dataSetName + "\" NotFound, " + comm.String;
					mother.uLogError(eMark + eMsg);
					mother.setValue_fromString(eMsg, hkeyResult, varResult);
					return 0;
				}
				DataTable dtTable = null;
				try
				{
					// DataTableCollection's string indexer returns null for an unknown name, and
					// the catch covers a throw.
					dtTable = ds.Tables[tableName];
				}
				catch { }
				if (dtTable == null)
				{
					string eMsg = "NG: ? DataTable \"" + tableName + "\" NotFound, " + comm.String;
					mother.uLogError(eMark + eMsg);
					mother.setValue_fromString(eMsg, hkeyResult, varResult);
					return 0;
				}

				DataRow dtRow = dtTable.NewRow();
				foreach (object keyx in colmanTable.Keys)
				{
					string clmName = keyx as string;
					if (KjString.isNOZLS(clmName)) continue;
					string dataType=null;
					try
					{
						dataType = colmanTable[clmName] as string;
					}
					catch { }
					if (dataType == null) continue;
					if (_f1.DebugNow) log(eMark + " Checking \"" + clmName + "\" ("+dataType+") ...");

					// Each column needs a command argument named after it. A column without one is
					// left out of this row and keeps its default value.
					key = parenth.get2ndString_igC( clmName );
					if( KjString.isNOZLS(key) ) continue;

					// Type names are compared with KjDataSet's constants ignoring case. Int32
					// values are read as long and narrowed with an (int) cast, so values outside
					// the int range do not come through unchanged.
					if (dataType.Equals(KjDataSet.TypeStr_Int32,StringComparison.OrdinalIgnoreCase))
					{
						long workLong=0;
						mother.getLongValue( key, ref workLong );
						dtRow[clmName] = (int)workLong;
						if (_f1.DebugNow) log(eMark + " dtRow[" + clmName + "]=" + workLong + ";");
						continue;
					}
					if (dataType.Equals(KjDataSet.TypeStr_Int64,StringComparison.OrdinalIgnoreCase))
					{
						long workLong=0;
						mother.getLongValue(key, ref workLong);
						dtRow[clmName] = workLong;
						if (_f1.DebugNow) log(eMark + " dtRow[" + clmName + "]=" + workLong + ";");
						continue;
					}
					if (dataType.Equals(KjDataSet.TypeStr_String,StringComparison.OrdinalIgnoreCase))
					{
						string workStr="";
						mother.getStringValue(key, ref workStr);
						dtRow[clmName] = workStr;
						if (_f1.DebugNow) log(eMark + " dtRow[" + clmName + "]=" + workStr + ";");
						continue;
					}

					// Any other type name is logged and its column left unset; the row is still
					// added.
					mother.uLogError(eMark + " Bad DataType \"" +dataType+ "\", for "+ clmName );

					continue;
				}

				try
				{
					// Rows.Add enforces the table's constraints, so, for example, a duplicate
					// primary-key value throws here and is reported as NG through the result
					// variable.
					dtTable.Rows.Add(dtRow);
				}
				catch(Exception ex)
				{
					string eMsg = "NG: Rows.Add() Error, " + ex.ToString();
					mother.uLogError(eMark + eMsg);
					mother.setValue_fromString(eMsg, hkeyResult, varResult);
					return 0;
				}

				// ds came from _objTable, so this puts the same object back under the same name.
				if( _objTable.Contains(dataSetName) ) _objTable.Remove(dataSetName);	// 前のを削除する
				_objTable.Add( dataSetName, ds );	// c506__dataSetSaveLoad.cs 参照


				mother.setValue_fromString("OK:", hkeyResult, varResult);
				return 0;
			}
			catch (Exception ex)
			{
				eLog(eMark + ex.ToString());
			}
			return 2;
		}



		/// <summary>
		/// Lets BinaryFormatter build only what comm_dataSet_saveLoad writes: a DataSet, whose stream
		/// also holds a System.Version. Any other type in the stream throws.
		/// </summary>
		private sealed class DataSetTypeBinder : System.Runtime.Serialization.SerializationBinder
		{
			public override Type BindToType(string assemblyName, string typeName)
			{
				// Assembly names are matched only by prefix, so any version or key of System.Data
				// and mscorlib is accepted.
				if (typeName == "System.Data.DataSet" && assemblyName.StartsWith("System.Data,", StringComparison.Ordinal)) return typeof(DataSet);
				if (typeName == "System.Version" && assemblyName.StartsWith("mscorlib,", StringComparison.Ordinal)) return typeof(Version);
				throw new System.Runtime.Serialization.SerializationException("type not allowed: " + typeName);
			}
		}

		/// <summary>XML保存というよりは、DataSetオブジェクトそのものの保存CDS</summary>
		private int comm_dataSet_saveLoad(KjMacro mother, KjString comm, bool saveMode)
		{
			string eMark = "[comm_dataSet_saveLoad]";

			try
			{
				if (read_IdTable(mother.ExecId) == null)
				{
					eLog(eMark + " Canceled. ExecId=" + mother.ExecId);
					return 3;
				}

				TripleStr parenth = null;
				if (comm != null && comm.useLatter(':')) parenth = comm.get_elementValue_bsEsc(true);
				if (parenth == null)
				{
					eLog(eMark + " ? " + comm.String);
					return 2;
				}

				//-------------------
				object hkeyResult = null;
				KjMacro.varType varResult=unchecked((KjMacro.varType)int.MinValue);
				string key;
				key = parenth.get2ndString_igC("O:result");
				if (key != null) hkeyResult = mother.get_varHashkey(key, out varResult);

				DataSet ds = null;

				// データセット・・・テーブル群
				// 特にデータベースという概念は無さそうなので、省略する
				string dataSetName = null;
				key = parenth.get2ndString_igC("dataSetName");
				mother.getStringValue(key, ref dataSetName);
				if ( KjString.isNOZLS(dataSetName) ) dataSetName = "DataSet";

				// saveMode chooses between writing the named DataSet to a file and reading one
				// from a file. Both report through O:result and return 0 on handled failures.
				if( saveMode )
				{
					string outputFile = mother.get_filenameFullpath(parenth, false);
					ds = _objTable[dataSetName] as DataSet;
					if( ds == null )
					{
						string eMsg = "NG: ? dataSet \"" + dataSetName + "\" NotFound, " + comm.String;
						mother.uLogError(eMark + eMsg);
						mother.setValue_fromString(eMsg, hkeyResult, varResult);
						return 0;
					}

					mother.uLog(eMark + " Save " + dataSetName + " to " + outputFile);
					// The old file is deleted first; then FileMode.Create and BinaryFormatter
					// write the whole DataSet, schema and rows together.
					KjFile.Delete(outputFile);
					FileStream fs = null;
					BinaryFormatter bf = null;
					try
					{
						bf = new BinaryFormatter();
						fs = new FileStream(outputFile, FileMode.Create);
						bf.Serialize( fs, ds );
					}
					catch( Exception ex )
					{
						try{ fs.Close(); }catch{}
						string eMsg = KjString.NG_PREFIX + eMark + ex.ToString();
						mother.uLogError(eMark+eMsg);
						mother.setValue_fromString(eMsg, hkeyResult, varResult);
						return 0;
					}
					try{ fs.Close(); }catch{}

					object hkeyWork = null;
					KjMacro.varType varWork=unchecked((KjMacro.varType)int.MinValue);
					key = parenth.get2ndString_igC("O:dest");
					// When O:dest names a variable, that variable receives the resolved output
					// path.
					hkeyWork = mother.get_varHashkey(key, out varWork);
					if( hkeyWork != null )
					{
						mother.setValue_fromString(outputFile,hkeyWork,varWork);
					}

					mother.setValue_fromString("OK:", hkeyResult, varResult);
					return 0;
				}

				// On the load path, a null path from get_filenameFullpath is reported as NoFile.
				string inputFile=mother.get_filenameFullpath(parenth,true);
				if( inputFile==null )
				{
					string eMsg = "NG: NoFile. "+comm.String;
					mother.uLogError(eMark+eMsg);
					mother.setValue_fromString(eMsg, hkeyResult, varResult);
					return 0;
				}

				mother.uLog(eMark + " Load "+inputFile+" ...");


				BinaryFormatter bf2 = null;
				FileStream fs2 = null;
				try
				{
					bf2 = new BinaryFormatter();
					// The binder limits what is built to DataSet and Version. Any other type in
					// the stream throws and is reported as NG by the catch below.
					bf2.Binder = new DataSetTypeBinder();
					fs2 = new FileStream(inputFile, FileMode.Open);
					// A stream whose root object is not a DataSet yields null from the as cast and
					// is reported separately.
					ds = bf2.Deserialize(fs2) as DataSet;
					if (ds == null)
					{
						try{ fs2.Close(); }catch{}
						string eMsg = "NG: Not DataSet, fname=" + inputFile;
						mother.uLogError(eMark + eMsg);
						mother.setValue_fromString(eMsg, hkeyResult, varResult);
						return 0;
					}
				}
				catch (Exception ex)
				{
					try{ fs2.Close(); }catch{}
					string eMsg = KjString.NG_PREFIX + ex.ToString();
					mother.uLogError(eMark + eMsg);
					mother.setValue_fromString(eMsg, hkeyResult, varResult);
					return 0;
				}
				try{ fs2.Close(); }catch{}

				try
				{
					// The loaded DataSet is stored under the dataSetName argument, not under the
					// name saved inside the file, and it replaces any entry already there.
					if (_objTable.Contains(dataSetName)) _objTable.Remove(dataSetName);	// 前のを削除する
				}
				catch { }
				_objTable.Add(dataSetName, ds);	// c506__dataSetSaveLoad.cs 参照

				mother.setValue_fromString("OK:", hkeyResult, varResult);
				return 0;
			}
			catch (Exception ex)
			{
				eLog(eMark + ex.ToString());
			}
			return 2;
		}
//		*---------------------------

	}
}
