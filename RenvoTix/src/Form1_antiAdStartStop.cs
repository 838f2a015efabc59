/*
 * Runs the AntiAd menu commands against a local service over the form's UDP link. The constructor
 * starts a worker thread that checks that the service reports "running", then registers a reply
 * handler on _f1.Udp and sends the command matching the sub-command number. Replies come back as
 * CommandReplyEventArgs, where Resp[1] carries a state such as Enable/Disable/OK/Nop, Resp[2]
 * echoes the command and Resp[3] an argument. Reply handlers either show a popup or pass the reply
 * to Form1.execDlg_p1/execDlg_p2 to open a dialog, whose close event may send a follow-up command
 * with yet another handler. Some replies also update _f1.ConfigEditor or the host history in
 * _f1.Reg, which later prefills the exceptional-host dialog.
 */
using System;
using TorveNix;
using KjFormClassNs;

namespace RenvoTix
{
	/// <summary>
	/// Form1 の メニュー[AntiAd][開始/停止] など
	/// </summary>
	internal class Form1_antiAdStartStop
	{
		/// <summary>
		/// Owning form; supplies the UDP link, directories, colours, config editor and registry
		/// used by every handler here.
		/// </summary>
		private Form1 _f1;
		/// <summary>
		/// Taken from Form1.Log; when it is null, log and eLog write nothing.
		/// </summary>
		private DbgLog _log;
		/// <summary>
		/// Writes a normal trace line, prefixed with the class tag so entries can be told apart in
		/// the shared log.
		/// </summary>
		private void log(string str)
		{
			if (_log==null)
				return;

			_log.wLog("[AntiAd_startStop]"+str);
		}
		/// <summary>
		/// Writes an error line marked "[!]" and, when an exception is given, its full ToString
		/// text on the next line.
		/// </summary>
		private void eLog(string str,System.Exception ex)
		{
			if (_log==null)
				return;

			_log.wLog("[!][AntiAd_startStop]"+str);
			if (ex!=null)
				_log.wLog(ex.ToString());
		}

		/// <summary>
		/// Returns at once: the actual work runs on a Threader thread at priority -2, with
		/// subCommand passed through as param[0].
		/// </summary>
		public Form1_antiAdStartStop(Form1 f1,int subCommand)
		{
			_f1=f1;
			_log=f1.Log;

			Threader thr=new Threader(new Threader.X(menu_antiAd_startStop_th),subCommand);
			thr.priority=-2;
			thr.go();
		}
		private void menu_antiAd_startStop_th(object[] param)
		{
			try
			{
				string s;
				// A number outside 0..6 passes the service check but matches no branch, so nothing
				// is sent.
				int subCommand=(int)param[0];//0=開始/停止,1=リセット,2=共通フィルタ編集,3=応答キャプチャ開始/停止,4=ログ表示応答キャプチャ,5=応答キャプチャクリア,6=AntiAd対象外ホスト
				bool isOk=true;
	
				// Any status other than exactly "running", including null, stops here with an
				// error popup that links to the service help page.
				ElvaToSetup.get_serviceList("PROSERPINE Service",out s);
				if (s==null || !s.Equals("running"))
					isOk=false;

				if (!isOk)
				{	
					PopupMessage.execBy_DLG(_f1,"!Service部が起動していません",15,PopupMessage.DispMode.Error,_f1.Colors,"Service部 Help",_f1.HelpDir+"\\serv.html");
					return;
				}

				if (subCommand==0)
				{
					// Only a "status" query is sent here; the start/stop choice is made in the
					// dialog opened from the reply.
					RenvoTix_udp.AntiAdRespEventHandler h=new RenvoTix_udp.AntiAdRespEventHandler(menu_antiAd_startStopEv);
					_f1.Udp.addEv_OnAntiAdResp(h); 
					_f1.Udp.sendComm_antiAd("status");
				}
				else if (subCommand==1)
				{
					RenvoTix_udp.AntiAdRespEventHandler h=new RenvoTix_udp.AntiAdRespEventHandler(menu_antiAd_resetEv);
					_f1.Udp.addEv_OnAntiAdResp(h);//Serv.AntiAdの再起動前に居残っているとありうる
					// The local AntiAd list is emptied before the reset is sent, so the form does
					// not keep filters the service is about to drop.
					_f1.AntiAd.clear_AntiAdList(true);	
					_f1.Udp.sendComm_antiAd("reset");
				}
				else if (subCommand==2)
				{
					// Needs no service round trip: the filter editor opens directly through
					// Form1.execDlg_p1.
					_f1.execDlg_p1(new Form1.DLG_p1(dlg_antiAd_editCommonFilter),subCommand);
				}
				else if (subCommand==3)
				{
					RenvoTix_udp.AntiAdRespEventHandler h=new RenvoTix_udp.AntiAdRespEventHandler(menu_replyCapture_startStopEv);
					_f1.Udp.addEv_OnAntiAdResp(h); 
					_f1.Udp.sendComm_antiAd("proxyDump-status");
				}
				else if (subCommand==4)
				{
					RenvoTix_udp.AntiAdRespEventHandler h=new RenvoTix_udp.AntiAdRespEventHandler(menu_replyCapture_showLogEv);
					_f1.Udp.addEv_OnAntiAdResp(h); 
					_f1.Udp.sendComm_antiAd("proxyDump-log");
				}
				else if (subCommand==5)
				{
					RenvoTix_udp.AntiAdRespEventHandler h=new RenvoTix_udp.AntiAdRespEventHandler(menu_replyCapture_clearEv);
					_f1.Udp.addEv_OnAntiAdResp(h); 
					_f1.Udp.sendComm_antiAd("proxyDump-clear");
				}
				else if (subCommand==6)
				{
					RenvoTix_udp.AntiAdRespEventHandler h=new RenvoTix_udp.AntiAdRespEventHandler(menu_antiAd_exceptionalHostEv);
					_f1.Udp.addEv_OnAntiAdResp(h); 
					// Sends the same "status" query as sub-command 0, but the reply goes to the
					// exceptional-host dialog instead of the start/stop dialog.
					_f1.Udp.sendComm_antiAd("status");
				}
			}
			catch{}
		}
		#region メニュー[AntiAd]▼編集▼は、共通AntiAdフィルタ編集を編集して保存しますか？
		/// <summary>
		/// Opens the common filter file from the control directory in a modeless Form3 editor,
		/// placed 10 pixels right of and below the main form.
		/// </summary>
		private void dlg_antiAd_editCommonFilter(object s0)
		{
			string m="[dlg_antiAd_editCommonFilter]";
			try
			{
				log(m+KjString.str_Enter);
				string antiAdReplace_filename=_f1.CtrlDir+"\\antiAd.txt";
				Form3 t=new Form3(_f1.Left+10,_f1.Top+10,_f1,false,false); 
				t.set_textEditFile(false,antiAdReplace_filename,null);
				t.set_displayText(null,"AntiAd Common Filter - PROSERPINE AntiAd",true);
				t.setDispMode_browserButton(false,false);
				// Shows a Save button; the close event's isCanceled flag decides in
				// antiAd_editCommonFilter_Ev whether the text is written.
				t.useCancelButton(false,"Save","保存します");
				t.set_guidanceMessage("AntiAd共通フィルタを編集します。",_f1.HelpDir+"\\antiAd_editComFilter.html","共通フィルタの編集",null);
				t.addEv_OnForm3Close(new Form3.Form3CloseEventHandler(antiAd_editCommonFilter_Ev));
				// The filename travels on the form and returns as ev.UserObj, so the close handler
				// does not rebuild the path.
				t.UserObj=antiAdReplace_filename;
				t.TopLevel=true;
				t.Show(_f1);	//ノー・モーダルで表示する
				log(m+KjString.str_End);
			}
			catch(System.Exception ex)
			{
				eLog(m,ex);
			}
		}		
		/// <summary>
		/// メニュー[AntiAd]▼編集▼のForm3が消されたとき
		/// </summary>
		/// <param name="s"></param>
		/// <param name="ev"></param>
		private void antiAd_editCommonFilter_Ev(object s,Form3CloseEventArgs ev)
		{
			try
			{
				// On cancel the filter file and its backup are left untouched.
				if (ev.isCanceled)
					return;	//キャンセル

				// The edited text is split into lines and each line is trimmed of spaces, CR/LF
				// and LRM characters before being written.
				StringUtil du=new StringUtil(null,0);
				du.split_byLine(ev.contents);
				du.Trim(KjString.SpCrLfLrmChars);
				du.deleteAllIfEmpty(3);//タグ行は無視する

				string antiAdReplace_filename=ev.UserObj as string;
				// The current file is renamed to ".bak" before the new one is opened, so a failed
				// write still leaves the previous filter in the backup.
				KjFile.Rename(antiAdReplace_filename,antiAdReplace_filename+".bak",true);
				KjLog w=new KjLog(antiAdReplace_filename,false);
				// KjLog reports a failed open only by its return value.
				if (!w.writeText_openAfresh(null,true))
					throw new System.IO.IOException("\""+antiAdReplace_filename+"\"");
				// Written only after the open succeeded; an IOException from the open check lands
				// in the catch below and is shown as a popup.
				w.writeStringUtil(du,null);				
				w.Close();

				_f1.DownloadNotice.Value="共通AntiAdフィルタを保存しました。(Saved to: \""+antiAdReplace_filename+"\")";

				try { System.GC.Collect(); }catch{}
				System.Threading.Thread.Sleep(0);

				// After saving, the local list is cleared and "reset" is sent so the service
				// reloads the new filter.
				_f1.AntiAd.clear_AntiAdList(true);
				_f1.Udp.sendComm_antiAd("reset");
			}
			catch(System.Exception ex)
			{
				eLog("[antiAd_editCommonFilter_Ev]",ex);
				try { PopupMessage.execBy_DLG(_f1,"!共通AntiAdフィルタを保存できませんでした。\r\n"+ex.Message,15,PopupMessage.DispMode.Error,_f1.Colors); }catch{}
			}
		}		
		#endregion

		#region メニュー[AntiAd]▼リセット▼
		/// <summary>		
		/// メニュー[AntiAd]▼リセット▼リセットされました		
		/// </summary>
		/// <param name="s">RenvoTix_udp</param>
		/// <param name="e">CommandReplyEventArgs</param>
		private void menu_antiAd_resetEv(object s , CommandReplyEventArgs e)
		{
			try
			{
				// Replies whose Resp[2] is not "reset" are ignored; for a reset, Resp[1] "Disable"
				// reports 無効 and any other value 有効.
				if (e.Resp.isEquals(2,"reset"))
				{
					string curStat="有効";
					if (e.Resp.isEquals(1,"Disable"))
						curStat="無効";

					string s2="ロードされていたAntiAdフィルタはクリアされました。\r\n現在、AntiAdは "+curStat+" です。";

					PopupMessage.execBy_DLG(_f1,s2,15,PopupMessage.DispMode.Help,_f1.Colors,"AntiAd Help",_f1.HelpDir+"\\antiAd_opt.html");
					return;
				}
			}
			catch{}
		}
		#endregion

		#region メニュー[AntiAd]▼開始/停止▼
		/// <summary>		
		/// メニュー[AntiAd]▼開始/停止▼開始/停止状態を問い合わせた返答がきた		
		/// </summary>
		/// <param name="s">RenvoTix_udp</param>
		/// <param name="e">CommandReplyEventArgs</param>
		private void menu_antiAd_startStopEv(object s , CommandReplyEventArgs e)
		{
			// Passes the reply to Form1.execDlg_p2, which runs dlg_menu_antiAd_startStopEv with s
			// and e as its two arguments.
			_f1.execDlg_p2(new Form1.DLG_p2(dlg_menu_antiAd_startStopEv),s,e);
		}
		private void dlg_menu_antiAd_startStopEv(object s0 , object e0)
		{
			try
			{
				CommandReplyEventArgs e=e0 as CommandReplyEventArgs;
				string str1="AntiAdは、";
				// Resp[1] holds the AntiAd state and Resp[3] the CUC setting; CUC counts as on
				// only when Resp[3] is exactly "cuc=enable".
				if (e.Resp[1].Equals("Disable"))
					str1+="停止";
				else 
					str1+="機能";
				str1+="しています。\r\n";
				str1+="CUC(ブラウザからのAntiAd操作)は、";
				if (e.Resp[3].Equals("cuc=enable"))
					str1+="有効";
				else
					str1+="無効";
				str1+="に設定されています。\r\n\r\n";
				str1+="設定を変更しますか？";

				KjInputForm f=new KjInputForm(_f1.Left+10,_f1.Top+10,str1,"Change AntiAd Settings",_f1.Colors);
				StringUtil du=new StringUtil(null,0);
				// Each list puts the option that keeps the current state first, so the dialog
				// lists the unchanged setting at the top.
				if (e.Resp[1].Equals("Disable"))
				{
					du.add("Disable: AntiAdを一時停止のままにします (Pause)");
					du.add("Enable: AntiAdを有効(開始)にします (Start)");
				}
				else
				{
					du.add("Enable: AntiAdをそのまま有効(開始)にします (Start)");
					du.add("Disable: AntiAdを停止します (Pause)");
				}
				// List 1 feeds ev.Select1 and list 2 feeds ev.Select2 in antiAdStartStop_Ev.
				f.set_selectList(1,ref du,"AntiAd: AntiAdの一時停止/開始",true);
				f.set_toolTip_label(1,"Pause -or- Start AntiAd");

				du=new StringUtil(null,0);
				if (e.Resp[3].Equals("cuc=enable"))
				{	
					du.add("Enable: CUCをそのまま有効にします");
					du.add("Disable: CUCを無効にします");
				}
				else
				{
					du.add("Disable: CUCを無効のままにします");
					du.add("Enable: CUCを有効にします");
				}
				f.set_selectList(2,ref du,"CUC: WebブラウザからのAntiAd制御",true);
				f.set_toolTip_label(2,"Enable -or- Disable CUC (Command URL Control)");

				f.addEv_OnInputEnd(new KjFormClassNs.KjInputForm.InputEndEventHandler(antiAdStartStop_Ev)); 
				f.Obligatory=3;
				f.HelpPage=_f1.HelpDir+"\\antiAd_opt_startStop.html";
				f.ShowDialog(_f1);
			}
			catch{}
		}
		/// <summary>
		/// メニュー[AntiAd]▼開始/停止▼の[開始/停止]ダイアログが閉じられた
		/// </summary>
		private void antiAdStartStop_Ev(object s,KjFormClassNs.InputEndEventArgs ev)
		{
			try
			{
				if (ev.result)
				{
					// Registered before sending so the reply to this command reaches
					// antiAdResp_Ev.
					RenvoTix_udp.AntiAdRespEventHandler h=new RenvoTix_udp.AntiAdRespEventHandler(this.antiAdResp_Ev);
					_f1.Udp.addEv_OnAntiAdResp(h); 
					string curComm=(ev.Select1.StartsWith("Enable:"))?"start":"stop";
					string curCuc="cuc=";
					if (ev.Select2.StartsWith("Enable:"))
						curCuc+="enable";
					else
						curCuc+="disable";

					_f1.Udp.sendComm_antiAd(new string[]{curComm,curCuc});
				}
			}
			catch{}
		}
		/// <summary>		
		/// 開始/停止操作のAntiAd応答がきた		
		/// </summary>
		/// <param name="s">RenvoTix_udp</param>
		/// <param name="e">CommandReplyEventArgs</param>
		private void antiAdResp_Ev(object s , CommandReplyEventArgs e)
		{
			try
			{
				// Acts only on replies echoing "start" or "stop". The CUC flag is saved in the
				// config as "True" or "False" (bool.ToString) from Resp[3].
				if (e.Resp.isEquals(2,"start") || e.Resp.isEquals(2,"stop"))
				{
					string curCuc;
					if (e.Resp.isEquals(3,"cuc=enable"))
					{
						curCuc="有効";
						_f1.ConfigEditor.replaceOneLine(AntiAdNs.AntiAd.cfgKey_CucEnable,true.ToString(),false);
					}
					else
					{
						curCuc="無効";
						_f1.ConfigEditor.replaceOneLine(AntiAdNs.AntiAd.cfgKey_CucEnable,false.ToString(),false);
					}

					// A Resp[1] that is neither Enable nor Disable is shown raw through
					// connectedValue().
					if (e.Resp.isEquals(1,"Enable"))
						PopupMessage.execBy_DLG(_f1,"AntiAdは有効です。CUCは"+curCuc+"です。",15,PopupMessage.DispMode.Help,_f1.Colors);
					else if (e.Resp.isEquals(1,"Disable"))
						PopupMessage.execBy_DLG(_f1,"AntiAdを一時的に無効です。CUCは"+curCuc+"です。",15,PopupMessage.DispMode.Help,_f1.Colors);
					else
						PopupMessage.execBy_DLG(_f1,e.Resp.connectedValue(),15,PopupMessage.DispMode.Help,_f1.Colors);
				}
			}
			catch{}
		}
		#endregion

		#region メニュー[AntiAd]▼▼許容する、一時的に許容する、▼応答キャプチャ▼開始/停止
		/// <summary>		
		/// メニュー[AntiAd]▼▼許容する、一時的に許容する、▼応答キャプチャ▼開始/停止の応答がきた		
		/// </summary>
		/// <param name="s">RenvoTix_udp</param>
		/// <param name="e">CommandReplyEventArgs</param>
		private void menu_replyCapture_startStopEv(object s , CommandReplyEventArgs e)
		{
			_f1.execDlg_p2(new Form1.DLG_p2(dlg_menu_replyCapture_startStopEv),s,e);
		}
		private void dlg_menu_replyCapture_startStopEv(object s0 , object e0)
		{
			try
			{
				CommandReplyEventArgs e=e0 as CommandReplyEventArgs;
				// The offered action is the opposite of the reported state: Disable offers
				// "proxyDump-start", Enable offers "proxyDump-stop"; any other state shows no
				// dialog.
				if (e.Resp[1].Equals("Disable"))
				{
					KjMessageBox f=new KjMessageBox(_f1.Left+10,_f1.Top+10,_f1.Colors,"YesNo","Start Reply Capture -- PROSERPINE Private Proxy"
						,"応答キャプチャは停止しています。開始しますか?",null,null,"Start?");
					f.addEv_OnMessageConf(new KjFormClassNs.KjMessageBox.MessageConfEventHandler(replyCaptureStartStop_Ev));
					f.TopLevel=true;
					f.TopMost=true;
					// The command to send is carried on the message box and read back as
					// e.UserObject in replyCaptureStartStop_Ev.
					f.UserObject="proxyDump-start";
					f.ShowDialog();
				}
				else if (e.Resp[1].Equals("Enable"))
				{
					KjMessageBox f=new KjMessageBox(_f1.Left+10,_f1.Top+10,_f1.Colors,"YesNo","Stop Reply Capture -- PROSERPINE Private Proxy"
						,"応答キャプチャは機能中です。停止しますか?",null,null,"Stop?");
					f.addEv_OnMessageConf(new KjFormClassNs.KjMessageBox.MessageConfEventHandler(replyCaptureStartStop_Ev));
					f.TopLevel=true;
					f.TopMost=true;
					f.UserObject="proxyDump-stop";
					f.ShowDialog();
				}
			}
			catch{}
		}
		/// <summary>
		/// メニュー[AntiAd]▼▼許容する、一時的に許容する、▼応答キャプチャ▼開始/停止のダイアログが閉じられた
		/// </summary>
		private void replyCaptureStartStop_Ev(object sender, KjFormClassNs.MessageConfEventArgs e)
		{
			try
			{
				// Answering No sends nothing.
				if (!e.isYes)
					return;
				string subCommand=e.UserObject as string;

				RenvoTix_udp.AntiAdRespEventHandler h=new RenvoTix_udp.AntiAdRespEventHandler(this.replyCaptureResp_Ev);
				_f1.Udp.addEv_OnAntiAdResp(h);
				_f1.Udp.sendComm_antiAd(subCommand);
			}
			catch{}
		}
		/// <summary>		
		/// 応答キャプチャ開始/停止操作のAntiAd応答がきた		
		/// </summary>
		/// <param name="s">RenvoTix_udp</param>
		/// <param name="e">CommandReplyEventArgs</param>
		private void replyCaptureResp_Ev(object s , CommandReplyEventArgs e)
		{
			try
			{
				// Config key that mirrors the capture state; it is written "True" or "False" from
				// Resp[1] of a start or stop reply.
				string regKey="ProxyDump.Enable";
				if (e.Resp.isEquals(2,"proxyDump-start") || e.Resp.isEquals(2,"proxyDump-stop"))
				{
					if (e.Resp.isEquals(1,"Enable"))
					{
						_f1.ConfigEditor.replaceOneLine(regKey,true.ToString(),false);
						PopupMessage.execBy_DLG(_f1,"応答キャプチャを開始しました。",15,PopupMessage.DispMode.Help,_f1.Colors);
					}
					else if (e.Resp.isEquals(1,"Disable"))
					{
						_f1.ConfigEditor.replaceOneLine(regKey,false.ToString(),false);
						PopupMessage.execBy_DLG(_f1,"応答キャプチャを終了しました。",15,PopupMessage.DispMode.Help,_f1.Colors);
					}
					else
						PopupMessage.execBy_DLG(_f1,e.Resp.connectedValue(),15,PopupMessage.DispMode.Help,_f1.Colors);
				}
			}
			catch{}
		}
		#endregion
	
		#region メニュー[AntiAd]▼応答キャプチャ▼ログ表示
		private void menu_replyCapture_showLogEv(object s , CommandReplyEventArgs e)
		{
			try
			{
				// The log page is built only for a "proxyDump-log" reply whose state is Enable;
				// any other reply does nothing.
				if (e.Resp.isEquals(2,"proxyDump-log"))
				{
					if (e.Resp.isEquals(1,"Enable"))
					{
						// Writes an HTML file in the work directory made of a top template, the
						// capture log named in Resp[3], and a bottom template.
						KjLog kj=new KjLog(_f1.WorkDir,"replyCaptureLog",0,"html");
						kj.writeText_openAfresh("UTF-8",false);
						kj.writeText_noCRLF("<html>");

						string at=KjLog.readFile2(_f1.CtrlDir+"\\replyCaptureLog_pageTop._html","utf-8",Environment.NewLine,false);
						// The top template's {{CTRL_DIR}} placeholder is replaced with the control
						// directory path.
						at=at.Replace("{{CTRL_DIR}}",_f1.CtrlDir);
						kj.writeText_one(at);

						string[] as1=KjFile.get_fInfStrings(e.Resp[3]);	//ディレクトリ絶対パス
						// The log is copied into the page, and Explorer opened on its folder, only
						// when that folder exists; otherwise the page has just the two templates.
						if (KjDir.Exists(as1[0],false))
						{
							string curLog=KjLog.readFile2(e.Resp[3],null,Environment.NewLine,true);
							kj.writeText_noCRLF(curLog);
							try { System.Diagnostics.Process.Start("EXPLORER.EXE","/n, \""+as1[0]+"\""); }catch{}
						}

						string as2=KjLog.readFile2(_f1.CtrlDir+"\\replyCaptureLog_pageBottom._html","utf-8",Environment.NewLine,false);
						kj.writeText_noCRLF(as2);

						kj.Close();
						// The finished file is opened and then handed to the trasher for removal
						// after a delay.
						_f1.Colors.execWebApp(kj.FileName);
						_f1._trasher.trashIt(kj.FileName,10000);	//10秒
					}
				}
			}
			catch{}
		}		
		#endregion	

		#region メニュー[AntiAd]▼応答キャプチャ▼履歴クリア
		private void menu_replyCapture_clearEv(object s , CommandReplyEventArgs e)
		{
			try
			{
				// Only a "proxyDump-clear" reply produces the confirmation popup.
				if (e.Resp.isEquals(2,"proxyDump-clear"))
				{
					string str2="応答キャプチャはクリアされました。";
					PopupMessage.execBy_DLG(_f1,str2,15,PopupMessage.DispMode.Help,_f1.Colors);
				}
			}
			catch{}
		}
		#endregion

		#region メニュー[AntiAd]▼AntiAd対象外ホスト
		/// <summary>		
		/// メニュー[AntiAd]▼AntiAd対象外ホストの応答がきた		
		/// </summary>
		/// <param name="s">RenvoTix_udp</param>
		/// <param name="e">CommandReplyEventArgs</param>
		private void menu_antiAd_exceptionalHostEv(object s , CommandReplyEventArgs e)
		{
			// Passes the status reply to Form1.execDlg_p2 to build the exceptional-host dialog;
			// only Resp[1] is read from it.
			_f1.execDlg_p2(new Form1.DLG_p2(dlg_menu_antiAd_exceptionalHostEv),s,e);
		}
		private void dlg_menu_antiAd_exceptionalHostEv(object s0 , object e0)
		{
			try
			{
				CommandReplyEventArgs e=e0 as CommandReplyEventArgs;
				string str1="AntiAd対象外とするホストを登録または削除します。\r\n\r\n";
				str1+="現在、AntiAdは、";
				if (e.Resp[1].Equals("Disable"))
					str1+="停止";
				else 
					str1+="機能";
				str1+="しています。";

				KjInputForm f=new KjInputForm(_f1.Left+10,_f1.Top+10,str1,"Add/Remove AntiAd Exceptional Host",_f1.Colors);

				StringUtil du=new StringUtil(null,0);
				du.add("Add: 対象外ホストを追加");
				du.add("Remove: 対象外ホストから削除");
				du.add("List: 対象外ホストを一覧で表示");
				f.set_selectList(1,ref du,"AntiAd Target Host: AntiAd対象外ホストの追加/削除",true);
				// On-change rules on list 1: "List:" hides the host and scope fields, "Add:" shows
				// both, "Remove:" shows the host field only, and Add/Remove each set their own
				// host label.
				f.add_onChageAction(1,"^s:","List:",2,"vis:off");
				f.add_onChageAction(1,"^s:","List:",3,"vis:off/");
				f.add_onChageAction(1,"^s:","Add:",2,"vis:on");
				f.add_onChageAction(1,"^s:","Add:",3,"vis:on");
				f.add_onChageAction(1,"^s:","Add:",2,"msg:Hostname: AntiAd対象外とするホスト/");
				f.add_onChageAction(1,"^s:","Remove:",2,"vis:on");
				f.add_onChageAction(1,"^s:","Remove:",3,"vis:off");
				f.add_onChageAction(1,"^s:","Remove:",2,"msg:Hostname: AntiAd対象とするホスト/");

				// The host list starts with an empty entry, then the saved history, then two fixed
				// sample hosts.
				StringUtil su=new StringUtil(null,0);
				su.add("");
				// Same key that antiAdExceptionalHostResp_Ev appends to, so hosts from earlier
				// replies reappear here.
				StringUtil recHost=_f1.Reg.getValues("AntiAd.exhost.history");
				if (recHost!=null)
					su.moveFrom(recHost);
				su.add("www.example.com");
				su.add("www.microsoft.com");
				f.set_selectList(2,ref su,"Hostname: AntiAd対象外とするホスト",false);

				StringUtil vu=new StringUtil(null,0);
				vu.add("Referer: Referer値にある場合も対象外");
				vu.add("Strict: URLが指定ホストの場合のみ対象外");
				f.set_selectList(3,ref vu,"Scope: AntiAd対象外とする範囲",true);

				f.HelpPage=_f1.HelpDir+"\\antiAd_exhost.html";
				f.addEv_OnInputEnd(new KjFormClassNs.KjInputForm.InputEndEventHandler(antiAdExceptionalHostInput_Ev));
				f.Obligatory=7;

				f.ShowDialog(_f1);
			}
			catch{}
		}
		/// <summary>
		/// メニュー[AntiAd]▼AntiAd対象外ホストのダイアログが閉じられた
		/// </summary>
		private void antiAdExceptionalHostInput_Ev(object s,KjFormClassNs.InputEndEventArgs ev)
		{
			try
			{
				if (ev.result)
				{
					// "List:" needs no host: it asks the service for the list file, which comes
					// back as an "exhost-file" reply.
					if (ev.Select1.StartsWith("List:"))
					{	//対象外ホスト一覧表示
						RenvoTix_udp.AntiAdRespEventHandler h=new RenvoTix_udp.AntiAdRespEventHandler(this.antiAdExceptionalHostResp_Ev);
						_f1.Udp.addEv_OnAntiAdResp(h);
						_f1.Udp.sendComm_antiAd("exhost-file");
					}
					else
					{	//追加or削除
						TorveNix.KjString https=new KjString(ev.Select2);
						if (https.Divide("://",null))	//URLの入力にHostのみの間違いに対処
							https.useLatter();
						if (https.Divide("/",null))	//URLに更新Pathの場合に対処
							https.useFormer();
						if (https.Divide(":",null))	//URLに:Portがある場合に対処
							https.useFormer();
						https.Trim(null,TorveNix.KjString.SpChars);
						https.Trim(null,new char[]{'.','"','\'','=','<','>'});	//`'="<>'.';`に対処

						// After trimming, the name must contain a dot that is not its first
						// character; otherwise an error box is shown and nothing is sent.
						if (https.cIndexOf('.')<=0)
						{
							System.Windows.Forms.MessageBox.Show(_f1,"Error: 「"+ev.Select2+"」は正しくないホスト名です","Bad HostName: "+ev.Select2);//ドメインとして正しくない
							return;
						}

						RenvoTix_udp.AntiAdRespEventHandler h=new RenvoTix_udp.AntiAdRespEventHandler(this.antiAdExceptionalHostResp_Ev);
						_f1.Udp.addEv_OnAntiAdResp(h);

						string subCom="exhost-";
						// Add sends host and scope ("referer" or "strict"); Remove sends only the
						// host; any other selection returns with the handler already registered.
						if (ev.Select1.StartsWith("Add:"))
						{
							subCom+="add";
							string scope; if (ev.Select3.StartsWith("Referer:")) scope="referer";	//普通ここにくる
													else								scope="strict";	//https のためには、Excepts に https も必要
							_f1.Udp.sendComm_antiAd(subCom,https.String,scope);
						}
						else if (ev.Select1.StartsWith("Remove:"))
						{
							subCom+="remove";
							_f1.Udp.sendComm_antiAd(subCom,https.String);
						}
						else return;
					}
				}
			}
			catch{}
		}
		/// <summary>
		/// メニュー[AntiAd]▼AntiAd対象外ホストの応答がきた
		/// </summary>
		private void antiAdExceptionalHostResp_Ev(object s , CommandReplyEventArgs e)
		{
			try
			{
				string regKey="AntiAd.exhost.history";
				if (e.Resp.isEquals(2,"exhost-add"))
				{
					// The host from Resp[3] is appended to the history before the result is
					// checked, so it is saved whether the reply is OK, Nop or an error.
					_f1.Reg.setAppend(regKey,e.Resp[3],true,64);
					// "Nop" means the service made no change; any state other than Nop or OK is
					// shown as an error with Resp[4] as the detail.
					if (e.Resp.isEquals(1,"Nop"))
						PopupMessage.execBy_DLG(_f1,"ホスト "+e.Resp[3]+" は既に追加されています。",15,PopupMessage.DispMode.Help,_f1.Colors);
					else if (e.Resp.isEquals(1,"OK"))
						PopupMessage.execBy_DLG(_f1,"ホスト "+e.Resp[3]+" は、AntiAd対象外として登録されました。",15,PopupMessage.DispMode.Help,_f1.Colors);
					else
						PopupMessage.execBy_DLG(_f1,"Error: ホスト "+e.Resp[3]+"\r\n"+e.Resp[4],15,PopupMessage.DispMode.Help,_f1.Colors);
				}
				else if (e.Resp.isEquals(2,"exhost-remove"))
				{
					_f1.Reg.setAppend(regKey,e.Resp[3],true,64);
					if (e.Resp.isEquals(1,"Nop"))
						PopupMessage.execBy_DLG(_f1,"ホスト "+e.Resp[3]+" は既にAntiAd対象ホストです。",15,PopupMessage.DispMode.Help,_f1.Colors);
					else if (e.Resp.isEquals(1,"OK"))
						PopupMessage.execBy_DLG(_f1,"ホスト "+e.Resp[3]+" は、AntiAdの対象になりました。",15,PopupMessage.DispMode.Help,_f1.Colors);
					else
						PopupMessage.execBy_DLG(_f1,"Error: ホスト "+e.Resp[3]+"\r\n"+e.Resp[4],15,PopupMessage.DispMode.Help,_f1.Colors);
				}
				else if (e.Resp.isEquals(2,"exhost-file"))
				{
					// Resp[3] is the path of the list file; it is passed as the argument to
					// dlg_show_antiAdExceptionalHost.
					_f1.execDlg_p1(new Form1.DLG_p1(this.dlg_show_antiAdExceptionalHost),e.Resp[3]);
				}
			}
			catch{}
		}
		/// <summary>
		/// メニュー[AntiAd]▼AntiAd対象外ホスト一覧ファイルを表示する
		/// </summary>
		private void dlg_show_antiAdExceptionalHost(object wkfile)
		{
			try 
			{
				// Shows the list file in a modeless Form3 placed 10 pixels left of and above the
				// main form.
				Form3 t=new Form3(_f1.Left-10,_f1.Top-10,_f1,true,false); 
				t.setDispMode_browserButton(false,false);
				t.set_textEditFile(true,wkfile as string,null);
				t.set_displayText(null,"AntiAd 対象外ホスト一覧 (AntiAd Exceptional Host List)",false);
				t.TopLevel=true;
				t.Show(_f1);	//ノー・モーダルで表示する
			}
			catch{}
		}		
		#endregion
	}
}
