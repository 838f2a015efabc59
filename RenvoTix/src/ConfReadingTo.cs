/*
 * Offers to send a read receipt for a received mail and, if the user agrees, writes that receipt
 * as a queued outgoing mail file. The constructor starts a worker thread at sendReplyMail, which
 * checks the sender against the address book and reads the notification header. Each dialog is
 * handed to Form1.execDlg_p1, and each dialog's end handler starts the next Threader step, so
 * control alternates between worker threads and dialogs. _confTo and _subject are set once per
 * pass and read by the later steps. Having no usable server address, or cancelling the address
 * list, restarts the flow from sendReplyMail.
 */
using System;
using System.Text;
using System.Windows.Forms;
using TorveNix;
using KjTcpIp;
using KjFormClassNs;

namespace RenvoTix {
	public class ConfReadingTo {
		private MailAnalyze _ma;
		private string _smvu;
		private Form1 _f1;
		private TorveNix.StringUtil _cfg;
		private TorveNix.DbgLog _log;
		/// <summary>
		/// log and eLog do nothing when Form1 supplies no log; eLog marks its lines with "[!]".
		/// </summary>
		private void log(string str) { if( _log==null ) return; _log.wLog("[ConfReadingTo]"+str); }
		private void eLog(string str) { if( _log==null ) return; _log.wLog("[!][ConfReadingTo]"+str); }
		public ConfReadingTo(Form1 f1, MailAnalyze ma, string smvuFname) {
			_f1 = f1;
			_cfg = f1.get_cfg();
			_ma = ma;
			_smvu = smvuFname;
			_log = f1.Log;
			// The whole flow begins on a worker thread as soon as the object is built; the caller
			// makes no further call.
			Threader th = new Threader(new Threader.X(sendReplyMail), "");
			th.go();
		}
		//  Save list on Threader ************************************
		private string _confTo, _subject;
		private void sendReplyMail(object[] prm) {
			string here = "[sendReplyMail]";
			log(here + KjString.str_Enter);

			if( _ma==null ) { eLog(here+" _ma null"); return; }
			string[] from = _ma.get_from_inner(false, null, null);
			// A mail with no From address ends the flow without asking the user.
			if( from==null || from[0]==null ) { log(here+" No From:"); return; }
			KjDataSet ab;
			ab = new KjDataSet(_f1.AddressBook);	// [0]==addr,[1]==name,[2]==opt
			// check whether sender's address is registered in AddressBook
			int rowI = ab.getRowIndexIfEquals(0, "addr", from[0], true);
			if( rowI < 0 ) { log(here+" \""+from[0]+"\" NotFound in AddressBook"); return; }

			// X-Confirm-reading-to takes precedence; Disposition-Notification-To is read only when
			// it is absent.
			_confTo = _ma.get_headerStr("X-Confirm-reading-to");
			if( _confTo==null ) {
				_confTo = _ma.get_headerStr("Disposition-Notification-To");
				if( _confTo==null ) { log(here+" No MDNs header"); return; }
			}
			// KjString cuts the header value around ':' and ',' and trims spaces and tabs; if
			// nothing is left, no receipt is offered.
			KjString zz = new KjString(_confTo);
			zz.useLatter(':');
			zz.useFormer(',');
			zz.Trim(null, new char[] { ' ', '\t' });
			if( zz.NOZLS ) { log(here+" Trimed to NOZLS"); return; }
			_confTo = zz.String;
			_subject = _ma.get_subject("(No subject)");
			// The confirmation dialog is requested through Form1.execDlg_p1 rather than being
			// built on this worker thread.
			_f1.execDlg_p1(new Form1.DLG_p1(dlg_retReceipt), "");
			log(here+KjString.str_End);
			// Aborting the current thread ends the worker once the dialog request has been handed
			// off.
			System.Threading.Thread.CurrentThread.Abort();
		}
		private void dlg_retReceipt(object str) {
			// The dialog opens 10 pixels right of and below the main form's corner and shows the
			// prompt in both Japanese and English, with the subject and destination.
			int x = _f1.Left+10;
			int y = _f1.Top+10;
			ColorPack cPack = _f1.Colors;
			string name = "yesno";
			string title = "?Do you wish to notify the sender?";
			KjMessageBox dlg;
			dlg = new KjMessageBox(x, y, cPack, name, title,
				"このメール \"" + _subject + "\" には開封確認のリクエストが設定されています。\r\n" +
				"\"" + _confTo + "\"宛に応答しますか？",
				"Return receipt info",
				"The sender of this message has asked to be notified when you read this message.\r\n" +
				"Do you wish to notify the sender?\r\n"+
				"\r\n"+
				"Subject: "+_subject+"\r\n"+
				"\r\n"+
				"Destination mail address of this return receipt is: "+_confTo ,
				"Notify?"
				);
			KjMessageBox.MessageConfEventHandler ev = new KjMessageBox.MessageConfEventHandler(sendReplyMail_Ev);
			dlg.addEv_OnMessageConf(ev);
			dlg.TopLevel = true;
			dlg.TopMost = true;
			dlg.ShowDialog();
		}
		private void sendReplyMail_Ev(object sender, MessageConfEventArgs e) {
			// Any answer other than YES drops the receipt without a retry.
			if( e.Result!=MessageConfEventArgs.ConfirmCode.YES ) return;
			// The rest of the work runs on a new thread so this handler returns and the dialog can
			// close.
			Threader th = new Threader(new Threader.X(sendReplyMail_Ev_th), e);
			th.go();
		}
		private void sendReplyMail_Ev_th(object[] prm) {
			System.Threading.Thread.Sleep(50);
			TripleStr trip = _f1._SMTP.get_smtpServerListInfo(false, true);
			// If no SMTP server is configured, a popup is shown and the flow ends.
			if( trip.Length<1 ) {
				PopupMessage.execBy_DLG(_f1,
					"!No SMTP. 発信アドレスの設定がありません", 30, PopupMessage.DispMode.POPUP_EV,
					_f1.Colors);
				return;
			}
			_f1.execDlg_p1(new Form1.DLG_p1(dlg_dispForm6), trip);
			System.Threading.Thread.CurrentThread.Abort();
		}
		private void dlg_dispForm6(object o_svInf) {
			// The server list passed by sendReplyMail_Ev_th arrives as object; `as` leaves svInf
			// null if another type is passed.
			TripleStr svInf = o_svInf as TripleStr;
			Form6 dlg;
			dlg = new Form6(_f1.Left+10, _f1.Top+10, _f1, svInf,
				"返信で使用するSMTPサーバを選択します。"
				);
			Form6.Form6EndEventHandler evH = new Form6.Form6EndEventHandler(sendReplyMail_Ev2);
			dlg.addEv_OnForm6End(evH);
			dlg.TopLevel = true;
			dlg.ShowDialog(_f1);			// !Modal
		}
		private void sendReplyMail_Ev2(object s, Form6EndEventArgs ev) {
			// Cancelling the server dialog ends the flow.
			if( ev.result==false ) return;
			if( ev.relatingAddress==null || ev.relatingAddress.Length<1 ) {
				KjFormClassNs.KjMessageBox.execBy_DLG(_f1, _f1.Colors,
					"!This SMTP server setting has no relating address",
					"このサーバの設定には関連するメールアドレスがありません。\r\n違うサーバを選択してください",
					PopupMessage.DispMode.POPUP_EV);
				// When the chosen server has no related address, the flow restarts from
				// sendReplyMail, which asks again whether to notify.
				Threader th = new Threader(new Threader.X(sendReplyMail), "");
				th.go();
				return;
			}
			if( ev.relatingAddress.Length==1 ) {
				object[] top = null;
				// With exactly one address, no list is shown, and the index from getTop_nM goes
				// straight to sendReplyMail_th2.
				int topI = ev.relatingAddress.getTop_nM(ref top, false);
				Threader th = new Threader(new Threader.X(sendReplyMail_th2), ev, topI);
				th.go();
				return;
			}
			StringUtil sL = new StringUtil((StringUtil)null, 0);
			int[] pos = null;
			int tabI;
			object[] cs;
			// Each address is listed as "address  (name)" under its table index tabI.
			while( (cs = ev.relatingAddress.getNext_nM(ref pos, out tabI))!=null ) {
				sL.putNS(tabI, (cs[0] as string)+"  ("+cs[1]+")");
			}
			KjInputForm sdlg = new KjInputForm(_f1.Left+12, _f1.Top+12, 
				"開封確認の送信に使用するメールアドレスを選択してください", "Select mail address",
				_f1.Colors);
			sdlg.set_selectList(1, ref sL, "メールアドレス", true);
			KjInputForm.InputEndEventHandler ev2 = new KjInputForm.InputEndEventHandler(sendReplyMail_Ev3);
			// The Form6EndEventArgs is carried as UserObj so that sendReplyMail_Ev3 can pass it on
			// to sendReplyMail_th2.
			sdlg.UserObj = ev;
			sdlg.addEv_OnInputEnd(ev2);
			sdlg.ShowDialog(_f1);			// !Modal
		}
		private void sendReplyMail_Ev3(object s, KjFormClassNs.InputEndEventArgs ev) {
			int idx = -1;
			Threader th;
			// Cancelling, or having no selected entry (-1), restarts the whole flow instead of
			// ending it.
			if( ev.result==false || (idx = ev.get_select1index(-1))==-1 ) {
				th = new Threader(new Threader.X(sendReplyMail), "");
				th.go();
				return;
			}
			// idx, the selected list index, is used by sendReplyMail_th2 to index relatingAddress.
			th = new Threader(new Threader.X(sendReplyMail_th2), ev.UserObj, idx);
			th.go();
		}
		//  SendMail thread ************************************
		/// <summary>
		/// Send a return receipt mail.
		/// </summary>
		/// <param name="prm">
		///		prm[0] :Form6EndEventArgs (servDir: directory to write a new mail.txt)
		///		prm[1] :index of the selected address in relatingAddress
		/// </param>
		private void sendReplyMail_th2(object[] prm) {
			string here = "[sendReplyMail_th2]";
			Form6EndEventArgs ev = null;
			int i = -1;
			string[] fd = null;
			log(here+KjString.str_Enter);
			// Any failure in reading prm or the address entry is swallowed; fd stays null and the
			// thread returns with nothing written.
			try {
				ev = prm[0] as Form6EndEventArgs;
				i = (int)prm[1];
				fd = ev.relatingAddress[i];
			}
			catch {}
			if( fd==null ) return;
			string ld = _f1.Util.LocalTime;
			string subj = "Return Receipt (displayed) - "+
								_ma.get_subject("(No subject)");
			StringBuilder bld = new StringBuilder(1024);
			// Lines starting with "##ElvaTo.CMD##" or ".ElvaTo." are written into mail.txt
			// alongside the plain header lines. BOUNDARY lines separate the three parts, and
			// "BOUNDARY--" closes them.
			bld.Append("##ElvaTo.CMD##DATE ");
			bld.Append(ld);
			bld.Append("\r\n");
			bld.Append("##ElvaTo.CMD##ID\r\n");
			bld.Append("##ElvaTo.CMD##MULTIPART-MIXED\r\n");

			bld.Append("MIME-Version: 1.0\r\n");
			bld.Append(_f1.const_X_Mailer);
			bld.Append("\r\n");
			bld.Append(_f1.const_User_Agent);
			bld.Append("\r\n");
			bld.Append("Subject: ");
			bld.Append(subj);
			bld.Append("\r\n");
			bld.Append("X-Subject-encoding: UTF-8");
			bld.Append("\r\n");
			bld.Append("From: ");
			bld.Append(fd[0]);
			bld.Append(" (");
			// The display name fd[1] is Base64-encoded using fd[5] from the same address entry;
			// fd[0] is the address itself.
			bld.Append(EncDec.encodeToB64encoding(fd[1], fd[5]));
			bld.Append(")\r\n");
			bld.Append("To: ");
			// The receipt goes to the address taken from the notification header, not to the
			// original From address.
			bld.Append(_confTo);
			bld.Append("\r\n");
			bld.Append("\r\n");
			bld.Append("##ElvaTo.CMD##BOUNDARY\r\n");
			bld.Append("Content-Type: text/plain; charset=ISO-8859-1\r\n");
			bld.Append("Content-Transfer-Encoding: 7bit\r\n");
			bld.Append("\r\n");
			bld.Append("This is a Return Receipt for the mail that you sent to ");
			bld.Append(fd[0]);
			bld.Append(".\r\n");
			bld.Append("\r\n");
			bld.Append("Note: This Return Receipt only acknowledges that the message was displayed on the recipient's computer. There is no guarantee that the recipient has read or understood the message contents.\r\n");
			bld.Append("\r\n");

			bld.Append("##ElvaTo.CMD##BOUNDARY\r\n");
			// The second part is the disposition notification: this agent's name, the recipient
			// fd[0], the original Message-ID, and a manually sent "displayed" disposition.
			bld.Append(".ElvaTo.encodeThis: as=message/disposition-notification send-charset=us-ascii name=\"MDNPart2.txt\" cDisposition=inline\r\n");
			bld.Append("Reporting-UA: ");
			bld.Append(_f1.const_UserAgentName);
			bld.Append("\r\n");
			bld.Append("Final-Recipient: rfc822;");
			bld.Append(fd[0]);
			bld.Append("\r\n");
			bld.Append("Original-Message-ID: ");
			bld.Append(_ma.MessageId);
			bld.Append("\r\n");
			bld.Append("Disposition: manual-action/MDN-sent-manually; displayed\r\n");
			bld.Append("\r\n");
			bld.Append(".ElvaTo.encodeEnd:\r\n");

			bld.Append("##ElvaTo.CMD##BOUNDARY\r\n");
			bld.Append(".ElvaTo.encodeThis: as=text/rfc822-headers send-charset=us-ascii name=\"MDNPart3.txt\" cDisposition=inline\r\n");
			StringUtil hdr;
			// The third part copies the original header, first dropping a leading line that starts
			// with "+OK ".
			hdr = _ma.duplicate_header();
			if( hdr!=null ) {
				if( hdr.isStartsWith_igC(0, "+OK ") ) hdr.delete(0);
				bld.Append(hdr.get_connectedValue("\r\n", true));
			}
			bld.Append(".ElvaTo.encodeEnd:\r\n");

			bld.Append("##ElvaTo.CMD##BOUNDARY--\r\n");

			KjLog writer;
			// The file is written into the chosen server's servDir, under a date- and time-stamped
			// name ending in mail.txt.
			writer = new KjLog(ev.servDir, "RetRec_[YYYYMMDD]_[HHMMSS]", 0, "mail.txt");
			writer.writeText_openAfresh("UTF-8", true);
			writer.writeText_noCRLF(bld.ToString());
			writer.Close();
			_f1._SMTP.SMTP_SEND.add(1);

			// writer.FileName is passed so that the list record points to the file just written.
			create_retRecMail_memo(_smvu, writer.FileName, subj, _confTo, fd[0]);

			//  Thread end *****************************************
			log(here+KjString.str_End);
			System.Threading.Thread.CurrentThread.Abort();
		}
		private void create_retRecMail_memo(string smvuFname, string mailtxt_fname,
											string subject, string toAddr, string fromAddr) {
			string here = "[create_retRecMail_memo]";
			// 必要な変更 mailtxt_fname.mail.txt ⇒ mailtxt_fname.pending
			KjString fname = new KjString(mailtxt_fname);
			string ext = ".mail.txt";
			// Example: "RetRec_x.mail.txt" becomes "RetRec_x.pending"; a name without that ending
			// is kept unchanged.
			if( fname.EndsWith_ssC(ext) ) {
				fname.trimTail(ext.Length, null, true);
				fname.append(".pending");
			}

			// MCL_ACCESS is set before mailCreateList is opened and reset to 0 after it is closed,
			// bracketing the append.
			_f1.MCL_ACCESS.setAnotB_waiting(-999, -999, 5000, true);
			KjLog logger;
			logger = new KjLog(false, _f1.CtrlDir, "mailCreateList", "txt");
			logger.writeText_open("UTF-8", false, "\r\n", true);
			StringBuilder bld = new StringBuilder(512);
			// The record is a set of ",::;"-separated fields: the smvu file name, the "Rr:" tag,
			// the pending file name, the subject, the To address and the From address.
			bld.Append(",::;");
			bld.Append(smvuFname);
			bld.Append(",::;Rr:,::;");
			bld.Append(fname.String);
			bld.Append(",::;");
			KjString kt = new KjString(subject);
			// Any ",::;" inside a field becomes ",:：;" with a full-width colon, so a field's
			// content cannot split the record.
			kt.Replace(",::;", ",:：;", true);
			bld.Append(kt.String);
			bld.Append(",::;");
			kt = new KjString(toAddr);
			kt.Replace(",::;", ",:：;", true);
			bld.Append(kt.String);
			bld.Append(",::;");
			kt = new KjString(fromAddr);
			kt.Replace(",::;", ",:：;", true);
			bld.Append(kt.String);
			bld.Append(",::;");
			string all = bld.ToString();
			if( logger.writeText_one_withDate(all, null)<1 )
				eLog(here+" ? writeText_one_withDate()");
			logger.Close();
			_f1.MCL_ACCESS.Value = 0;

			mailFlags flagInf;
			flagInf = new mailFlags();
			// The source mail's info file is then marked with the Rr flag.
			flagInf.Rr = true;
			_f1.set_infoFile(null, smvuFname, flagInf);
		}
	}
}
