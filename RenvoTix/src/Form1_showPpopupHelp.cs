/*
 * Reads a help dialog's title and texts from a file in the main form's help directory, then shows
 * a Yes/No message box over the parent form. show_yesNoDialog loads the text on the calling thread
 * and starts a background thread that waits 200 ms and queues the dialog onto the parent form's UI
 * thread. The chosen help type and texts sit in fields that the confirmation handler reads later.
 * Exceptions are caught and ignored throughout.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace RenvoTix
{
	/// <summary>
	/// ポップアップヘルプの動作部分。
	/// </summary>
	internal class Form1_showPpopupHelp
	{	public enum HelpType { None, MailFiltering }
		// working variables... okigaesibale (Copy)
		private System.Windows.Forms.Form _form=null;
		private Form1 _f1=null;
		private TorveNix.DbgLog _log=null;
		private HelpType _hType;
		private string _title;
		private string _message;
		private string _long_message_title;
		private string _long_message;

		// log
		private void log(String str)
		{	if(_log==null) return;
			_log.wLog("[Form1_showPpopupHelp]"+str);
		}
		private void eLog(String str)
		{	if(_log==null) return;
			_log.wLog("[!][Form1_showPpopupHelp]"+str);
		}
		
		// 同期制御
		private String execDlg(DLG_p0 mDLG)
		{	try { _form.BeginInvoke(mDLG); } catch(Exception ex) { return "NG: "+ex.ToString(); }
			return "OK:";
		}
		private delegate void DLG_p0();

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="f1">メインフォーム</param>
		/// <param name="show_form">親フォーム（ダイアログ親）</param>
		public Form1_showPpopupHelp(Form1 f1, System.Windows.Forms.Form show_form)
		{	_f1=f1;
			_form=show_form;
			_log=f1.Log;
		}


		/// <summary>
		/// ヘルプ確認ダイアログを別スレッド経由で表示する。
		/// </summary>
		/// <param name="hType">ヘルプの種類</param>
		public void show_yesNoDialog(HelpType hType)
		{	try
			{	set_title_and_message(hType);
				Thread m_thread;
				m_thread=new Thread(_showDialog_th);
				if(m_thread==null) return;
				m_thread.IsBackground=true;
				m_thread.Start();
			}
			catch {}
		}
		private void set_title_and_message(HelpType hType)
		{	try
			{	_hType=hType;
				string filename=_f1.HelpDir+"\\";
				// Only MailFiltering appends a file name; for None the path is the bare directory.
				if(hType==HelpType.MailFiltering)
				{	filename+="helpDialog_mailFiltering.txt";
				}
				string whole_txt=TorveNix.KjLog.readFile2(filename, null, "\r\n", true);
				// Empty entries are dropped, so blank lines don't shift the four fields below.
				string[] tmp=whole_txt.Split(TorveNix.KjString.CrLfChars,
					10, StringSplitOptions.RemoveEmptyEntries);
				if(tmp!=null)
				{	if(tmp.Length>=1) _title=tmp[0];
					if(tmp.Length>=2) _message=tmp[1];
					if(tmp.Length>=3) _long_message_title=tmp[2];
					// "<br />" in the fourth line becomes a real line break in the detail text.
					if(tmp.Length>=4) _long_message=tmp[3].Replace("<br />", "\r\n");
				}
			}
			catch {}
		}
		private void _showDialog_th()
		{	try
			{	System.Threading.Thread.Sleep(200);
				execDlg(dlg_showDialog);
			} catch {}
		}
		private void dlg_showDialog()
		{	try
			{	KjFormClassNs.KjMessageBox dlg2=new KjFormClassNs.KjMessageBox
				(	_form.Left + 10, _form.Top + 10, _f1.Colors, "YesNo",
					_title, _message, _long_message_title, _long_message,
					"ヘルプを表示しますか?");
				dlg2.addEv_OnMessageConf(showHelpYesNoDialog_Ev);
				dlg2.TopLevel=true;
				dlg2.WordWrap=true;
				dlg2.use_checkBox1("次からはこのメッセージを表示しない", false);
				dlg2.Show(_form);
			} catch {}
		}
		private void showHelpYesNoDialog_Ev(object sender, KjFormClassNs.MessageConfEventArgs e)
		{	try
			{	if(e.checkBox1==1 && _hType==HelpType.MailFiltering)
				{	Form14.popupHelpSetStatus_atMailDatasetBind(_f1.Reg, false);
				}
				if(e.isYes==false) return;
				string filename=_f1.HelpDir+"\\";
				if(_hType==HelpType.MailFiltering)
				{	filename+="mail_filtKind.html";
				}
				// If opening the HTML help fails, an extension association editor for "htm" is
				// opened instead.
				if(_f1.Colors.plMngr.ExtRel.exec(filename)==false)
				{	new ElvaTo_editExtRel(_form, _f1, "htm", filename);
				}
			} catch {}
		}
	}
}
