/*
 * Shows a non-modal input form for choosing a macro file and two optional parameters, each list
 * prefilled from history stored in the registry values of Form1. When input ends with a result,
 * the choices are appended to that history and the macro either runs at once through a Downloader
 * or is first shown in a Form3 whose OK button starts the same run. The Downloader reports back to
 * dlg_execMacroDialogEnd, and UI work from callbacks is queued onto the owning form's thread
 * through execDlg. Each later step reads the file and parameters from the stored _ev.
 */
using System;
using System.Windows.Forms;
using TorveNix;
using KjFormClassNs;
using RenvoTix; // Form3

namespace RenvoTix
{
	internal class Form1_execMacroDialog
	{
		/// <summary>
		/// Parameterless delegate that execDlg hands to BeginInvoke.
		/// </summary>
		private delegate void DLG_p0();
		
		private System.Windows.Forms.Form _form;
		private Form1 _f1;
		private DbgLog _log;
		
		/// <summary>
		/// Last input-end event, replaced on every dialog close; the preview, the run and the
		/// result display all read Select1 to Select3 from it.
		/// </summary>
		private InputEndEventArgs _ev;
		/// <summary>
		/// Set by dlg_execMacroDialogEnd just before dlg_showMacroResult is queued to read it.
		/// </summary>
		private StringUtil _macroResult=null;

	
		private void log(string str){
			if(_log==null) return;
			_log.wLog("[Form1_execMacroDialog]"+str);
		}
		private void eLog(string str){
			if(_log==null) return;
			_log.wLog("[!][Form1_execMacroDialog]"+str);
		}
	
		public Form1_execMacroDialog(Form1 f1, System.Windows.Forms.Form show_form){
			_f1=f1;
			_form=show_form;
			_log=f1.Log;
		}
		
		/// <summary>
		/// Returns "OK:" once the form is shown, not when input ends; the choice arrives later in
		/// execMacroDialog_Ev. An exception is logged and returned as "NG:" with its text.
		/// </summary>
		public string showDialog(){
			string m="[showDialog]";
			try{log(m+KjString.str_Enter);
				
				
				KjInputForm f=new KjInputForm(_form.Left+10,_form.Top+10,
					"マクロを指定して実行します。 (パラメータが２つ以上ある場合は、このフォームではなく、テキストフォームから実行してください)","Execute Macro",
					_f1.Colors,"execMacroDialog.location");
				StringUtil v;
				
				// Each history list starts with an empty entry, so a blank choice is offered
				// first.
				v=new StringUtil();
				v.add("");
				v.moveFrom(_f1.Reg.getValues("execMacroDialog.history.macrofile"));
				
				f.set_browseMode(1,'f',_f1.CtrlDir+"\\macro");
				f.set_fileFilter(1,"マクロファイル","txt,text,macro,mcr");
				f.P_CheckMode[1]=KjInputForm.CheckFlags.Exist;	// 入力チェック: ファイルが存在しなければならない

				
				f.set_selectList(1,ref v,"Macro file: 実行するマクロファイル",false);
				f.set_toolTip_label(1,"Choose PROSERPINE Macro -or- Download Macro");
				
				v=new StringUtil();
				v.add("");
				v.moveFrom(_f1.Reg.getValues("execMacroDialog.history.param1"));
				f.set_selectList(2,ref v,"input[0]: パラメータ１ (不要な場合は省略)",false);
				
				v=new StringUtil();
				v.add("");
				v.moveFrom(_f1.Reg.getValues("execMacroDialog.history.param2"));
				f.set_selectList(3,ref v,"input[1]: パラメータ２ (不要な場合は省略)",false);
				
				
				KjInputForm.InputEndEventHandler ie=new KjInputForm.InputEndEventHandler(execMacroDialog_Ev);
				f.addEv_OnInputEnd(ie);
				
				f.set_checkBox1("実行前に内容を確認する",false,0,null);
				
				// 背景画像・ヘルプ
				string s=_f1.HelpDir+"\\img\\bg_w466h350_green.jpg";
				// The background image and help page are set only when their files exist.
				if(KjFile.Exists(s,false)) f.backGroundImage=s;		// 背景画像
				
				s=_f1.HelpDir+"\\proserpineMacro_execMacroDialog.html";
				if(KjFile.Exists(ref s,true)) f.HelpPage=s;    			// ヘルプファイル
				
				f.Show(_form);
				
				log(m+KjString.str_End);
				return "OK:";
			}catch(Exception e){eLog(m+e.ToString());return "NG:"+e.ToString();}
		}
		
		// Input再配布
		private void execMacroDialog_Ev(object s, InputEndEventArgs ev){
			try{
				_ev=ev;
				// The event is kept even without a result, but then nothing is saved or run.
				if(!ev.result) return;
				_f1.Reg.setAppend("execMacroDialog.history.macrofile",ev.Select1,true,64);
				_f1.Reg.setAppend("execMacroDialog.history.param1",ev.Select2,true,64);
				_f1.Reg.setAppend("execMacroDialog.history.param2",ev.Select3,true,64);
				
				
				// With check1 at 1, a background thread queues a preview of the macro; any other
				// value runs it at once.
				if(ev.check1==1){
					System.Threading.Thread thSt=new System.Threading.Thread(new System.Threading.ThreadStart(execMacroShowContents_th));	// 表示スレッド
					if(thSt==null) return;
					thSt.IsBackground=true;
					thSt.Start();
				}else{
					// Select2 becomes input[0] and Select3 input[1], matching the labels of slots
					// 2 and 3; both are added even when empty.
					StringUtil param=new StringUtil();
					param.add(ev.Select2);
					param.add(ev.Select3);
					Downloader d=new Downloader(param,ev.Select1,
						_f1.Colors,_f1.PROXY,_log);
					d.Notice=_f1.DownloadNotice;
					d.mDLG_endNotice=new Downloader.DLG_endNotice(dlg_execMacroDialogEnd);
					d.exec(_f1.BaseDir+"\\downLoad",_f1,_form);
				}
				
			}catch(Exception e){
				eLog("[execMacroDialog_Ev]"+e.ToString());
			}
		}
		
		// execMacroDialog結果・受信
		private void dlg_execMacroDialogEnd(string macroFile, StringUtil output, int endCode){
			try{
				// End code 2 is reported as an error and 3 as a cancel, both without keeping
				// output; any other code stores the output and queues its display.
				if(endCode==2){
					PopupMessage.execBy_DLG(_form,"!Exec Error: "+macroFile,30,PopupMessage.DispMode.Error,
						_f1.Colors);
					return;
				}
				if(endCode==3){
					PopupMessage.execBy_DLG(_form,"Exec Canceled: "+macroFile,8,PopupMessage.DispMode.Error,
						_f1.Colors);
					return;
				}
				_macroResult=output;
				execDlg(new DLG_p0(dlg_showMacroResult));
			}catch{}
		}
		
		private void dlg_showMacroResult(){
			try{
				string[] arr=KjFile.get_fInfStrings(_ev.Select1);
				string rs=_macroResult.get_connectedValue(KjString.CrLf);
				// Output joined with CR LF that is empty only updates the download notice text;
				// otherwise it opens in a Form3.
				if(rs.Length<1){
					_f1.DownloadNotice.Value="マクロ実行完了: "+arr[1]+"."+arr[2]+" ("+arr[0]+")";
					return;
				}
				Form3 fmC=new Form3(_form.Left+10,_form.Top+10,_f1,true);
				fmC.set_textEditFile(true,null,null);
				fmC.set_displayText(rs,arr[1]+"."+arr[2]+" : Macro Results");
				fmC.set_guidanceMessage("マクロ「"+arr[1]+"."+arr[2]+"」の実行結果を表示しています。",
					"マクロファイル「"+_ev.Select1+"」の実行結果を表示しています。");	// 指導メッセージ
				fmC.setDispMode_browserButton(false,false);	// ブラウザボタンを消す			
				fmC.Show(_form);
			}catch{}
		}
		
		// 子スレッドからのコールバック用 (Delegate)
		private string execDlg(DLG_p0 mDLG){
			try{
				// BeginInvoke queues the delegate on the thread that owns _form and returns
				// without waiting for it.
				_form.BeginInvoke(mDLG);
			}catch(Exception e){return "NG: "+e.ToString();}
			return "OK:";
		}
		
		// 子スレッド用
		private void execMacroShowContents_th(){
			System.Threading.Thread.Sleep(100);	// 0.1秒後に表示する
			execDlg(new DLG_p0(dlg_execMacroShowContents));
		}
		
		// delegate用
		private void dlg_execMacroShowContents(){
			try{
				Form3 fmC=new Form3(_form.Left+10,_form.Top+10,_f1,true);
				fmC.set_textEditFile(false,_ev.Select1,null);
				string[] arr=KjFile.get_fInfStrings(_ev.Select1);
				fmC.set_displayText(null,"マクロファイル「"+arr[1]+"."+arr[2]+"」の内容を表示しています。",true);
				fmC.set_guidanceMessage("右上の[OK]ボタンで、このマクロを実行します。",
					"マクロファイル「"+_ev.Select1+"」を表示しています。");	// 指導メッセージ
				fmC.setDispMode_browserButton(false,false);	// ブラウザボタンを消す			
				// Pressing OK closes this Form3 without cancel, which starts the run in
				// execMacroShowContents_Ev.
				fmC.useCancelButton(false,"OK","このマクロを実行します");
				Form3.Form3CloseEventHandler Ev=new Form3.Form3CloseEventHandler(execMacroShowContents_Ev);
				fmC.addEv_OnForm3Close(Ev);
				
				fmC.Show(_form);
			}catch{}
		}
		
		// form3からのコールバック
		private void execMacroShowContents_Ev(object s, Form3CloseEventArgs f3ev){
			try{
				// A canceled close runs nothing; otherwise the run is set up as on the direct
				// path, with parameters read again from _ev.
				if(f3ev.isCanceled) return;
				StringUtil param=new StringUtil();
				param.add(_ev.Select2);
				param.add(_ev.Select3);
				Downloader d=new Downloader(param,_ev.Select1,
					_f1.Colors,_f1.PROXY,_log);
				d.Notice=_f1.DownloadNotice;
				d.mDLG_endNotice=new Downloader.DLG_endNotice(dlg_execMacroDialogEnd);
				d.exec(_f1.BaseDir+"\\downLoad",_f1,_form);
			}catch{}
			
		}
	}
}
