/*
 * Drives the AutoPost editing flow and image upload across dialogs and Threader workers. A menu
 * click lists every *.settings.txt in the AutoPost folder as a bot name. The chosen bot's settings
 * are shown in a second dialog for account, interval and status, and confirming it rewrites the
 * settings file, renames the .src.txt message file to or from .src.txt.stop and updates the timer.
 * The flow ends in a text editor whose save writes the message file back. Each dialog's end
 * handler passes its event args to a worker, and the worker opens the next dialog through
 * execDlg_p1 or execDlg_p2.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using Microsoft.Win32;

using TorveNix;
using KjFormClassNs;
using KjFormMultiSelectNs;
using KjTemporaryTableNs;
using KjTcpIp;
using KjFormTextBoxNs;
using System.Threading;
using System.Diagnostics;
using System.Drawing;
using PellaLin;

namespace twitteryGirls
{
	public partial class twGirlsForm : Form
	{
		#region binaryTables - PostBot

		//////////////////////////////////////////////////////////////////////
		//////////////////////////////////////////////////////[AutoPost Post]

		private void postBot_editPostMsgDialog(object _msg, object _fname)
		{
			// Parameters are object-typed so the method can be passed to execDlg_p2. With no
			// message content given, the file is first prepared by postBot_createSrcfile and then
			// read back. Any failure on that path ends the method silently.
			try {
				StringUtil msg = _msg as StringUtil;
				string fname = _fname as string;
				if (string.IsNullOrEmpty(fname)) {
					return;
				}
				if(msg==null) {
					if(!postBot_createSrcfile(fname,true)) {
						return;
					}
					msg=postBot_readSrcfile(fname);
					if(msg==null) {
						return;
					}
				}

				// The font stored in the registry under KjFormTextBox.Font. is used first;
				// otherwise the main tab's message box font is borrowed, and if both fail the font
				// stays null.
				Font font = KjProcess.getFont_byRegis(Env.Reg, "KjFormTextBox.Font.", true);
				if (font == null) {
					try {
						font = TwTabManager.get_grBox1_messageTbox(1).Font;
					}
					catch {
					}
				}
				// Message lines are joined with CRLF into one editable text.
				string bodyStr = msg.get_connectedValue(KjString.CrLf);
				KjFormTextBox f1 = new KjFormTextBox(this.Left-10,this.Top-10,500,250, font, bodyStr, false, Env);
				// The end handler gets the file name back as the "fname" user object, so the
				// worker knows where to write.
				KjFormTextBox.TboxEndEventHandler f1evsub = new KjFormTextBox.TboxEndEventHandler(postBot_editPostMsgDialogEv);
				f1.addEv_OnTboxEnd(f1evsub);

				f1.TopLevel=true;
				f1.UserObject("fname",fname);
				f1.P_trimChars = KjString.SpCrLfString;
				string botid = postBot_writeSrcfile_getBotId(fname);
				f1.Text="【"+botid+"】 AutoPostのソースファイル編集 (file=\""+fname+"\")";
				// The editor's own save is wired to postBot_writeSrcfile_dlgUse for this file,
				// with backup turned on.
				f1.set_overWrite(fname,true, postBot_writeSrcfile_dlgUse);
				f1.P_maxEditBoxLength = 200000;
				f1.Show(this);
			}
			catch {
			}
		}
		/// <summary>
		/// Derives the bot name for the title from the file name. For Foo.src.txt.stop the name
		/// part is "Foo.src.txt" with extension "stop", and cutting ".src.txt" gives "Foo". For
		/// Foo.src.txt the name part is "Foo.src", and cutting ".src" gives "Foo". Any other
		/// extension keeps the name part as it is, and an exception yields an empty string.
		/// </summary>
		private string postBot_writeSrcfile_getBotId(string src_fname)
		{
			try {
				string[] sa = KjFile.get_fInfStrings(src_fname);
				// ! 0:path, 1:fname, 2:ext[txt|stop]
				KjString fn = new KjString(sa[1]);
				if (sa[2].Equals("stop", StringComparison.OrdinalIgnoreCase)) {
					if(fn.EndsWith_igC(".src.txt")) {
						fn.trimTail(".src.txt".Length);
					}
					return fn.String;
				}
				else if(sa[2].Equals("txt", StringComparison.OrdinalIgnoreCase)) {
					if(fn.EndsWith_igC(".src")) {
						fn.trimTail(".src".Length);
					}
					return fn.String;
				}
				return fn.String;
			}
			catch {
				return string.Empty;
			}
		}
		/// <summary>
		/// Adapts postBot_writeSrcfile to the object-typed save callback. It unboxes the file name,
		/// backup flag and text, returns the written count and passes the error message out. On an
		/// exception it shows it and returns -1; a b_bkup that is not a bool throws at the cast and
		/// ends there too.
		/// </summary>
		private int postBot_writeSrcfile_dlgUse(object s_fname, object b_bkup, object s_str, out object s_emsg)
		{
			string proc = "[postBot_writeSrcfile_dlgUse]";
			// Set before the try so the out parameter is assigned on the exception path as well.
			s_emsg = null;
			try {
				string fname = s_fname as string;
				bool bkup = (bool)b_bkup;
				string str = s_str as string;
				string emsg;
				int rt=postBot_writeSrcfile(fname, bkup, str, out emsg);
				s_emsg = emsg;
				return rt;
			}
			catch(Exception ex) {
				MessageBox.Show(proc + ex.ToString());
				return -1;
			}
		}
		private void postBot_editPostMsgDialogEv(object s, TboxEndEventArgs ev)
		{
			try {
				// A cancelled edit changes nothing. A font picked in the editor is stored to the
				// registry so the next editor opens with it.
				if (!ev.result) {
					return;
				}
				if (ev.FontChanged != null) {
					KjProcess.setFont_toRegis(Env.Reg, "KjFormTextBox.Font.", ev.FontChanged);
				}
				// Saving runs on a Threader worker, with the event args as its only parameter.
				new Threader(postBot_editPostMsgDialog_th, ev).go();
			}
			catch {
			}
		}
		/// <summary>
		/// KjFormTextBox: テキストボックスを編集した後のイベント。
		/// </summary>
		private void postBot_editPostMsgDialog_th(object[] prms)
		{
			string proc = "[postBot_editPostMsgDialog_th]";
			try {
				log(proc + KjString.str_Enter);
				TboxEndEventArgs ev = prms[0] as TboxEndEventArgs;
				string fname = ev.UserObject("fname") as string;
				string s = ev.Text;
				// Trimming comes first, so a text made only of spaces, line breaks or the chars in
				// SpCrLfLrmChars counts as empty.
				if (!string.IsNullOrEmpty(s)) {
					s = s.Trim(KjString.SpCrLfLrmChars);
				}
				// An empty text saves nothing. Instead postBot_createSrcfile is called with false,
				// the user is told a template was created, and Explorer opens the AutoPost folder.
				if (string.IsNullOrEmpty(s)) {
					postBot_createSrcfile(fname, false);
					showUserMessage_cft("テンプレートファイルを新規に作成しました。" + KjString.CrLf + fname
						, "AutoPost: Template file is created, " + fname
						, false
					);

					try {
						// エクスプローラー起動
						Process.Start("EXPLORER.EXE", "/n, \"" + this.PostbotDir + "\"");
					}
					catch {
					}
					return;
				}
				string emsg;
				// Writes with backup on, and rt is the item count shown to the user. A non-empty
				// emsg switches the brief notice to a dialog that shows emsg as details.
				int rt = postBot_writeSrcfile(fname, true, s, out emsg);
				if (string.IsNullOrEmpty(emsg)) {
					showUserMessage_cft(rt + "件を保存しました。" + KjString.CrLf + fname
						, "AutoPost: Saved " + rt + " items, " + fname
						, false
					);
				}
				else {
					KjMessageBox.execBy_DLG(this, Env, "ok",
						"AutoPost: Saved " + rt + " items, " + fname,
						(rt + "件を保存しました。" + "　" + fname),
						"Details", emsg, null,
						PopupMessage.DispMode.EXIT_BY_CLOSE_1ST);
				}
				log(proc + KjString.str_End);
			}
			catch(Exception ex) {
				if (DebugNow) {
					MessageBox.Show(proc + ex.ToString());
				}
				eLog(proc + ex.ToString());
			}
		}
		private void Menu_Botting_AutoPost_Edit_clicked(object sender, EventArgs e)
		{
			try {
				// The folder scan runs on a Threader worker with priority -1, as the other workers
				// in this flow do.
				Threader th = new Threader(Menu_Botting_AutoPost_Edit_clicked_th, e);
				th.priority = -1;
				th.go();
			}
			catch {
			}
		}
		private void Menu_Botting_AutoPost_Edit_clicked_th(object[] prms)
		{
			try {
				string fname;
				StringUtil fnames = KjDir.get_fileList(PostbotDir, "*.settings.txt", -1);
				if (fnames.Length < 1) {
					showUserMessage_cft("?AutoPostの設定はありません",
						"AutoPost: There is no AutoPost settings in \"" + PostbotDir + "\"",
						false);
					return;
				}
				StringUtil bot_names = new StringUtil(null);
				// The loop ends when getTop(true) returns null. Each path is cut down to a bot
				// name, e.g. C:\x\AutoPost\daily.settings.txt -> daily.settings.txt ->
				// daily.settings -> daily. A name with extra dots such as a.b.settings.txt loses
				// only its last two parts, giving a.b.
				while((fname = fnames.getTop(true))!=null) {
					KjString botname = new KjString(fname);
					// Path -> fname
					if(botname.DivideRev(@"\", null)) {
						botname.useLatter();
					}
					// [*].settings.txt
					if(botname.DivideRev(".", null)) {
						botname.useFormer();
					}
					// [*].settings
					if(botname.DivideRev(".", null)) {
						botname.useFormer();
					}
					bot_names.add(botname.String);
				}
				// The bot names go to the first dialog through execDlg_p1, the same way each
				// worker here opens its next dialog.
				execDlg_p1(postBot_ChangeSettingsDialog, bot_names);
			}
			catch {
			}
		}
		public void postBot_ChangeSettingsDialog(object _su)
		{
			string proc = "[postBot_ChangeSettingsDialog]";
			try {
				log(proc + KjString.str_Enter);
				KjInputForm f1 = new KjInputForm(this.Left+10,this.Top+10, "AutoPostの設定を変更します。",
						"Change AutoPost Settings", Env);
				if (DebugNow) {
					f1.Log = _log;
				}
				StringUtil su = _su as StringUtil;
				// The single bot selector is field 1, which Obligatory 0x01 makes required.
				f1.set_selectList(1, ref su, "Settings: AutoPost設定の選択", true);
				KjInputForm.InputEndEventHandler f1evsub = new KjInputForm.InputEndEventHandler(postBot_ChangeSettingsDialogEv);
				f1.addEv_OnInputEnd(f1evsub);
				f1.Obligatory = 0x01;
				f1.TopLevel=true;
				f1.Show(this);
			}
			catch(Exception ex) {
				if (DebugNow) {
					MessageBox.Show(this, proc + ex.ToString());
				}
				eLog(proc + ex.ToString());
			}
		}
		private void postBot_ChangeSettingsDialogEv(object s, InputEndEventArgs ev1)
		{
			try {
				if (!ev1.result) {
					return;
				}
				Threader th = new Threader(postBot_ChangeSettingsDialog_th, ev1);
				th.priority = -1;
				th.go();
			}
			catch(Exception ex) {
				if (DebugNow) {
					MessageBox.Show(this, ex.ToString());
				}
				eLog(ex.ToString());
			}
		}
		private void postBot_ChangeSettingsDialog_th(object[] _prms)
		{
			try {
				string emsg;
				InputEndEventArgs ev1 = _prms[0] as InputEndEventArgs;
				// The settings path is rebuilt from the chosen name, e.g. daily -> AutoPost
				// folder\daily.settings.txt. Its interval is kept in seconds, as the worker that
				// writes it shows.
				string settings_fname = PostbotDir + @"\" + ev1.Select1 + ".settings.txt";

				string screenName;
				long interval;
				emsg = postBot_readSettings(settings_fname, out screenName, out interval);
				// A result starting with NG_PREFIX is an error and ends the flow with a message.
				if(emsg.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
					showUserMessage_cft(
							"!AutoPost設定ファイル異常" + KjString.CrLf + emsg,
							"AutoPost: Setting error, " + emsg,
							false);
					return;
				}
				AccountContainer acc;
				acc = MyAccounts.get_AccountContainer_alt(screenName, false);
				// If the stored account no longer exists, the user is warned and the first entry
				// of the long-name list is used instead, so the dialog can still open. With no
				// accounts at all the flow stops here. emsg is reused to hold that name.
				if(acc == null) {
					// エラー処理
					showUserMessage_cft(
							"!「" + ev1.Select1 + "」に設定されているアカウント @" + screenName + " は無効です。",
							"AutoPost: Account @" + screenName + " is not found",
							false);
					StringUtil s2=MyAccounts.get_MyLongnameList();
					if(s2==null || s2.Length < 1) {
						return;
					}
					emsg = s2.getTop(true);
					acc = MyAccounts.get_AccountContainer_alt(emsg, false);
					if(acc == null) {
						return;
					}
				}
				// The array order is fixed: settings path, account, interval in seconds, bot name.
				// The second dialog and its worker read these back by index through UserObj.
				object[] emsg2 = new object[4];
				emsg2[0] = settings_fname;
				emsg2[1] = acc;
				emsg2[2] = interval;
				emsg2[3] = ev1.Select1;
				execDlg_p1(postBot_ChangeSettingsDialog2, emsg2);
			}
			catch {
			}
		}
		public void postBot_ChangeSettingsDialog2(object _prms)
		{
			string proc = "[postBot_ChangeSettingsDialog2]";
			try {
				log(proc + KjString.str_Enter);
				object[] prms = _prms as object[];
				AccountContainer acc = prms[1] as AccountContainer;
				long interval = (long)prms[2];
				string bot_name = prms[3] as string;

				string src_fname = this.PostbotDir + @"\" + bot_name + ".src.txt";
				bool bDisable_now;
				// A bot counts as enabled while its .src.txt exists, because disabling renames it
				// to .src.txt.stop. bDisable_now is true when the file exists, and the title gets
				// the stopped note only when it is missing.
				bDisable_now = KjFile.Exists(src_fname);
				string title = "AutoPost: 「" + bot_name + "」の設定変更";
				if(!bDisable_now) {
					title += " (Disable Now / 現在停止中です)";
				}
				KjInputForm f1 = new KjInputForm(this.Left+10,this.Top+10,
						title,
						"【" + bot_name + "】 Change AutoPost Settings", Env);
				if (DebugNow) {
					f1.Log = _log;
				}
				// The current account goes first so it is the preselected entry. A blank entry and
				// the remaining accounts follow, and get_MyLongnameList_ex is handed the current
				// long name.
				StringUtil su = new StringUtil(null);
				su.add(acc.LongName);
				su.add("");
				MyAccounts.get_MyLongnameList_ex(ref su, true, acc.LongName);
				su.add(string.Empty);
				powerRetweet.collectAccountInfo(this, ref su);
				if(su.Length<2) {
					MessageBox.Show(this, proc + "アカウントの登録がありません");
					return;
				}
				f1.set_selectList(1, ref su, "Account: アカウント",
							(KjInputForm.SelectorType.HisAct|KjInputForm.SelectorType.TwAct),
							0x1000);
				f1.set_userFunc(1, "Info", this.postBotSettingsDialog_showUserDescr);
				f1.P_MinLength[1] = 3;
				// The stored seconds are offered as minutes in the first entry, e.g. 7200 -> 120.
				// Integer division drops leftover seconds, so 150 shows as 2.
				long iv_min = interval / 60;
				StringUtil su2 = new StringUtil(null);
				su2.add(iv_min + "  (現在の設定)");
				su2.add("60   (1時間間隔)");
				su2.add("90   (90分)");
				su2.add("120  (2時間)");
				su2.add("180  (3時間)");
				su2.add("240  (4時間)");
				su2.add("300  (5時間)");
				su2.add("360  (6時間)");
				su2.add("480  (8時間)");
				su2.add("600  (10時間)");
				su2.add("720  (12時間)");
				su2.add("1440 (24時間)");
				f1.set_selectList(2, ref su2, "Interval: Post間隔 (分, 5～)", false);
				f1.P_TrimChars[2] = KjString.SpCrLfString;
				f1.P_TailChars[2] = KjString.SpCrLfString;
				// Typed intervals must be at least 5 minutes. IME is switched off so the field
				// takes plain digits.
				f1.set_intRange(2, 5, Int32.MaxValue);
				f1.set_ImeMode(2, ImeMode.Off);
				StringUtil su3 = new StringUtil(null);
				// The current state is always listed first and marked ☑. The worker only checks
				// whether the chosen text starts with "Enable:" or "Disable:", so those prefixes
				// must stay.
				if(bDisable_now) {
					su3.add("☑Enable: 有効 (現在の設定)");
					su3.add("Disable: 無効にする");
				}
				else {
					su3.add("☑Disable: 無効 (現在の設定)");
					su3.add("Enable: 有効にする");
				}
				f1.set_selectList(3, ref su3, "Status: 有効/無効の設定", true);

				KjInputForm.InputEndEventHandler f1evsub = new KjInputForm.InputEndEventHandler(postBot_ChangeSettingsDialog2Ev);
				f1.addEv_OnInputEnd(f1evsub);
				f1.Obligatory = 0x01|0x02;
				f1.TopLevel=true;
				// The original parameter array travels as UserObj, so the worker can compare the
				// new account and interval with the old ones.
				f1.UserObj = prms;
				f1.Show(this);
			}
			catch(Exception ex) {
				if (DebugNow) {
					MessageBox.Show(this, proc + ex.ToString());
				}
				eLog(proc + ex.ToString());
			}
		}
		private void postBot_ChangeSettingsDialog2Ev(object s, InputEndEventArgs ev2)
		{
			try {
				if (!ev2.result) {
					return;
				}
				Threader th = new Threader(postBot_ChangeSettingsDialog2_th, ev2);
				th.priority = -1;
				th.go();
			}
			catch(Exception ex) {
				if (DebugNow) {
					MessageBox.Show(this, ex.ToString());
				}
				eLog(ex.ToString());
			}
		}
		private void postBot_ChangeSettingsDialog2_th(object[] _prms)
		{
			try {
				string emsg;
				InputEndEventArgs ev = _prms[0] as InputEndEventArgs;
				object[] prms2 = ev.UserObj as object[];
				AccountContainer prev_acc = prms2[1] as AccountContainer;
				string bot_name = prms2[3] as string;

				// Select1 is the chosen long name. An unknown name stops the flow here, before any
				// file is touched.
				AccountContainer acc = MyAccounts.get_AccountContainer_alt(ev.Select1, false);
				if (acc == null) {
					showUserMessage_cft(
						"!「" + ev.Select1 + "」のアカウントはありません。",
						"AutoPost: Error, Account NotFound for " + ev.Select1,
						false);
					return;
				}

				string src_fname = this.PostbotDir + @"\" + bot_name + ".src.txt";
				int ab_ON=0;
				// Status changes by renaming. An existing .src.txt set to Disable becomes
				// .src.txt.stop and ab_ON is -1; a missing one set to Enable is renamed back from
				// .stop and ab_ON is 1. Choosing the current state, or a failed rename, leaves
				// ab_ON at 0.
				if(KjFile.Exists(src_fname)) {
					// 現在有効 -> 無効にする（選択が無効なら）
					if(ev.Select3.StartsWith("Disable:", StringComparison.Ordinal)) {
						emsg = KjFile.Rename(src_fname, src_fname + ".stop", true);
						if(!emsg.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
							ab_ON = -1;
						}
					}
				}
				else {
					// 現在無効 -> 有効にする（選択が有効なら）
					if(ev.Select3.StartsWith("Enable:", StringComparison.Ordinal)) {
						emsg = KjFile.Rename(src_fname +".stop", src_fname, true);
						if(!emsg.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
							ab_ON = 1;
						}
					}
				}
				long interval = 60;
				// 60 is the starting value handed by reference to convToInteger64. For example,
				// "90" becomes 90 * 60 = 5400 seconds.
				KjString.convToInteger64(ev.Select2, ref interval);
				interval *= 60; // -> [sec]

				// If the screen name (ignoring case) and the interval are unchanged, only a status
				// change is reported, and the editor is not opened. With no change at all, the
				// code falls through to opening the message file.
				if(prev_acc.ScreenName.Equals(acc.ScreenName, StringComparison.OrdinalIgnoreCase)
				&& interval == (long)prms2[2]) {
					// アカウント、Intervalに変更がない場合
					if(ab_ON < 0) {
						showUserMessage_cft(
							"AutoPost「" + bot_name + "」は無効に設定されました。",
							"AutoPost: Setting \"" + bot_name + "\" is DISABLE",
							false);
						return;
					}
					else if(ab_ON > 0) {
						showUserMessage_cft(
							"AutoPost「" + bot_name + "」は有効に設定されました。",
							"AutoPost: Setting \"" + bot_name + "\" is ENABLE",
							false);
						return;
					}
					// ↓の処理は行わず通常ルートへ
				}
				else {
					string settings_fname = PostbotDir + @"\" + bot_name + ".settings.txt";
					// Otherwise the old settings file is kept as .bak, and a fresh one holds the
					// packed screen name and interval. The timer entry keyed by Cmd_PostBot plus
					// the packed new screen name and bot name gets the new interval. Its bool
					// result is shown as ACTIVE or inactive.
					KjFile.Rename(settings_fname, settings_fname + ".bak", true);
					KjLog post_bot_setup = new KjLog(settings_fname, true);
					post_bot_setup.writeText_openAfresh(null, true);
					post_bot_setup.writeText_one(KjString.yinyangPack(new string[] {acc.ScreenName, interval.ToString()}));
					post_bot_setup.Close();

					emsg = KjString.yinyangPack(new string[] {acc.ScreenName, bot_name});
					bool b1 = timeEv.changeInterval_sync(Cmd_PostBot + emsg, interval);

					emsg = "AutoPost設定「" + bot_name + "」を保存しました。"
						+ KjString.CrLf
						+ KjString.CrLf
						+ " Post間隔:" + interval + "[sec]" + KjString.CrLf
						+ " Status: ";
					if(b1) {
						emsg += "ACTIVE(起動中)";
					}
					else {
						emsg += "inactive(非起動)";
					}
					emsg += " / ";
					if(KjFile.Exists(src_fname)) {
						emsg += "Enable(有効)";
					}
					else {
						emsg += "Disable(無効)";
					}
					emsg += KjString.CrLf
						+ " Setting File: " + post_bot_setup.FileName
					;
					showUserMessage_cft(emsg,
							"AutoPost: Setting \"" + bot_name + "\" is saved",
							false);
					// Keeps three seconds between the summary and the editor that follows.
					Thread.Sleep(3000);
				}
				// Ptr Fileを開く
				string ptr_fname = src_fname;
				if(!KjFile.Exists(ptr_fname)) {
					ptr_fname += ".stop";
					if(!KjFile.Exists(ptr_fname)) {
						return;
					}
				}
				StringUtil msg = postBot_readSrcfile(ptr_fname);
				execDlg_p2(postBot_editPostMsgDialog, msg, ptr_fname);
			}
			catch(Exception ex) {
				if (DebugNow) {
					MessageBox.Show(this, ex.ToString());
				}
				eLog(ex.ToString());
			}
		}

		private void uploadToolStripMenuItem_Click(object sender, EventArgs e)
		{
			string proc = "[uploadToolStripMenuItem_Click]";
			try {
				//			  0                   1              2
				// 添付ファイルのアップロード ： ［アカウント］、［画像ファイル］、［サービス］
				log(proc + KjString.str_Enter);
				// The dialog has three required fields: the account (preselected with the last one
				// used), an existing image file browsed from My Pictures, and the service.
				KjInputForm f1 = new KjInputForm(this.Left+10,this.Top+10,"画像をアップロードします。", "Upload the Image to twitpic", Env);
				if (DebugNow) {
					f1.Log = _log;
				}
				StringUtil s = new StringUtil(null);
				MyAccounts.get_MyLongnameList_ex(ref s,true,this.mediaUploadDialog_preselect1);
				if (s.Length < 1) {
					MessageBox.Show(this, "アカウントの登録がありません");
					return;
				}
				f1.set_selectList(1, ref s, "Account: アカウント", true);
				f1.P_MinLength[1] = 5;
				f1.set_browseMode(2, 'f', KjDir.myPictures);
				f1.P_CheckMode[2] = KjInputForm.CheckFlags.IS_EXISTS_FILE_UIC;
				StringUtil hd = new StringUtil(null);
				f1.set_selectList(2, ref hd, "Image File: 画像ファイル", false);
				StringUtil s2 = new StringUtil(null);
					// upload service
				s2.add("yfrog: yfrog.com");
				s2.add("ftp: Your Web (geocities)");
				s2.add("twipic: twitpic.com");
				f1.set_selectList(3, ref s2, "Service: アップロード先", true);
				// The last chosen service is stored as its prefix with the colon and becomes the
				// default.
				f1.set_selectDefault(3, this.mediaUploadDialog_preselect3);
				KjInputForm.InputEndEventHandler f1evsub = new KjInputForm.InputEndEventHandler(mediaUploadDialogEv);
				f1.addEv_OnInputEnd(f1evsub);
				f1.Obligatory = 0x01|0x02|0x04;
				f1.TopLevel=true;
				f1.Show(this);
				log(proc + KjString.str_End);
			}
			catch(Exception ex) {
				if (DebugNow) {
					MessageBox.Show(this, proc + ex.ToString());
				}
				eLog(proc + ex.ToString());
			}
		}
		private void mediaUploadDialogEv(object s, InputEndEventArgs ev1)
		{
			string proc = "[mediaUploadDialogEv]"
				+ "[" + ev1.Select1 + "]";
			try {
				log(proc + KjString.str_Enter + ", file=" + ev1.Select2);
				if (!ev1.result) {
					return;
				}
				// Remembers the choices for the next dialog. The account is kept as it is, and the
				// service is kept as the text before its colon plus the colon, e.g. "ftp: Your Web
				// (geocities)" -> "ftp:".
				mediaUploadDialog_preselect1 = ev1.Select1;
				KjString s2 = new KjString(ev1.Select3);
				s2.useFormer(':');
				if (s2.not_NOZLS) {
					mediaUploadDialog_preselect3 = s2.String + ":";
				}
				// Two of the services upload on a Threader worker, with the account and file as
				// parameters. The FTP path instead calls upload(false) directly in this handler
				// and only logs the result. An unknown account ends the FTP path silently.
				if (ev1.Select3.StartsWith("twipic:", StringComparison.Ordinal)) {
					// twipicへUPLOAD
					showUserMessage_direct(null,
						ev1.Select1 + ": "
						+ "Uploading to twitpic... " + ev1.Select2,
						false);

					Threader th2 = new Threader(mediaUpload_twitpic_th, ev1.Select1, ev1.Select2);
					th2.priority = -1;
					th2.go();
				}
				else if(ev1.Select3.StartsWith("ftp:", StringComparison.Ordinal)) {
					// ftpによるUPLOAD
					showUserMessage_direct(null,
						ev1.Select1 + ": "
						+ "Uploading by FTP... " + ev1.Select2,
						false);

					AccountContainer acc =
							MyAccounts.get_AccountContainer_alt(ev1.Select1, false);
					if(acc == null) {
						return;
					}
					ftpUpload_geo geo = new ftpUpload_geo(this,acc,ev1.Select2,string.Empty);
					string emsg = geo.upload(false);
					log(proc + " ftp.upload() returned " + emsg);
				}
				else {
					// yfrogへUPLOAD
					showUserMessage_direct(null,
						ev1.Select1 + ": "
						+ "Uploading to yfrog... " + ev1.Select2,
						false);

					Threader th2 = new Threader(mediaUpload_yfrog_th, ev1.Select1, ev1.Select2);
					th2.priority = -1;
					th2.go();
				}
				log(proc + KjString.str_End);
			}
			catch(Exception ex) {
				if (DebugNow) {
					MessageBox.Show(this, proc + ex.ToString());
				}
				eLog(proc + ex.ToString());
			}
		}
		/// <summary>
		/// twitpicへUPLOAD
		/// </summary>
		private string mediaUpload_twitpic_cft(string longname, string fname)
		{
			string proc = "[twitpicUpload_cft]";
			// Returns OK_PREFIX plus the image URL on success. Otherwise it returns an NG_PREFIX
			// code: PRME for bad input, NETE for no response or a status other than 200, UPLE when
			// the reply has no <url> element; an exception returns NGEX_PREFIX.
			try {
				if (DebugNow) {
					proc += "[" + longname + "]";
					log(proc + KjString.str_Enter);
				}
				if (string.IsNullOrEmpty(longname)) {
					return KjString.NG_PREFIX + "PRME: ? longname";
				}
				AccountContainer acc1;
				acc1 = MyAccounts.get_AccountContainer_alt(longname, false);
				if (acc1 == null) {
					// エラー処理
					return KjString.NG_PREFIX + "PRME: Account Not Found for " + longname;
				}
				if (!KjFile.Exists(fname, true)) {
					return KjString.NG_PREFIX + "PRME: NoFile, " + fname;
				}

				twitpic pic = new twitpic(this, acc1, fname, acc1.LongName);

				HttpAccess acc = null;
				string emsg;
				KjString s1;
				string id;
				// Makes up to five attempts, five seconds apart after the first. An NG result
				// from httpPost_v2 returns at once only for the RC=2 case or on the last attempt;
				// other NG results retry. An attempt ends the
				// loop only when the reply has a non-empty <id> element; otherwise the body is
				// logged and the next attempt runs. After five tries the last reply is still
				// checked below.
				for (int i = 0; i < 5; i++) {
					string proc2 = proc + "[Try:" + i + "]";
					if (i > 0) {
						Thread.Sleep(5000);
					}

					acc = null;
					emsg = pic.httpPost_v2(out acc);
					if (DebugNow) {
						log(proc2 + " pic.httpPost_v2() returned " + emsg);
					}
					if (emsg.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
						if (emsg.StartsWith(KjString.NG_PREFIX + "RC=2:", StringComparison.Ordinal)) {
							// ファイルが見つからない系__リトライすべからず
							return emsg;
						}
						if (i < 4) {
							continue;
						}
						return emsg;
					}
					if (acc != null) {
						log(proc2
							+ " ResultCode=" + acc.ResultCode.Value
							+ " reply is:" + KjString.CrLf
							+ acc.PageTextBody);
						s1 = new KjString(acc.PageTextBody);
						id = s1.Xml_getElement("id", null);
						if (!string.IsNullOrEmpty(id)) {
							break;
						}
						emsg = proc2
							+ "[DEBUG] ResultCode=" + acc.ResultCode.Value
							+ KjString.CrLf
							+ acc.PageTextBody;
						eLog(emsg);
					}
					else {
						emsg = proc2 + "[DEBUG] acc null";
						eLog(emsg);
					}
				}
				if (acc == null) {
					return KjString.NG_PREFIX + "NETE:NULL:";
				}
				if (acc.ResultCode.Value != 200) {
					return KjString.NG_PREFIX + "NETE:" + acc.ResultCode.Value;
				}
				// The URL is the text between <url> and the next "</", so <url>X</url> gives X.
				s1 = new KjString(acc.PageTextBody);
				if(!s1.Divide("<url>", null)) {
					emsg = KjString.NG_PREFIX + "UPLE:" + acc.ResultCode.Value + ": ["
					+ longname + "] Upload Error, " + fname;
					eLog(proc + emsg
						+ KjString.CrLf
						+ KjString.CrLf
						+ acc.PageTextBody);
					return emsg;
				}
				s1.useLatter();
				if(!s1.Divide("</", null)) {
					emsg = KjString.NG_PREFIX + "UPLE:" + acc.ResultCode.Value + ": ["
					+ longname + "] Upload Error, " + fname;
					eLog(proc + emsg
						+ KjString.CrLf
						+ KjString.CrLf
						+ acc.PageTextBody);
					return emsg;
				}
				s1.useFormer();
				if (DebugNow) {
					log(proc + KjString.str_End);
				}
				return KjString.OK_PREFIX + s1.String;
			}
			catch (Exception ex1) {
				eLog(proc + ex1.ToString());
				return KjString.NGEX_PREFIX + ex1.ToString();
			}
		}

		#endregion
	}
}
