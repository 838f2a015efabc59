/*
 * Handles JPEG files that may carry an attached payload, plus two helpers: a delayed file deleter
 * and the exit-option menu toggles. Form1_jpegCapsule inspects the file on a worker thread and
 * hands any form it shows to Form1.execDlg_p1 or posts it with BeginInvoke; event handlers that
 * must continue start a new worker thread. A payload labelled as a macro is saved to the work
 * directory and its file hash is checked against an allow list held in static fields shared by all
 * instances. An allowed macro runs through Downloader; any other macro first passes a confirmation
 * dialog and a Form3 preview, while an XMF payload is analysed and sent to Form5 and anything else
 * may be shown as an image. FileTrasher queues file names and deletes them after a delay or on
 * Dispose, and Form1_exitOption keeps two exclusive menu checks and Form1.ExitOption_prepareZip in
 * step.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using TorveNix;
using KjFormClassNs;

namespace RenvoTix
{
	/// <summary>
	/// フォーム3の[OK][CANCEL]時のイベント引数
	/// </summary>
	public class Form3CloseEventArgs : EventArgs
	{
		/// <summary>
		/// userObjメンバにセットされる、任意のオブジェクトがセットされたものを引数とするコンストラクタ
		/// </summary>
		/// <param name="str"></param>
		/// <param name="userObj"></param>
		public Form3CloseEventArgs (string str, object userObj) {_str = str; _userObject = userObj;}

		/// <summary>
		/// タイトル部分ではない、一般表示部分の文字列
		/// </summary>
		public string contents {get{return _str;}}

		/// <summary>
		/// コンストラクタで指定した、オブジェクト
		/// </summary>
		public object UserObj {get{return _userObject;}}

		/// <summary>
		/// true を設定しておくことで、Form3クラスがイベント発生の処理を中止する。
		/// STOPボタンが押された場合は、本プロパティがtrueになっている状態でイベントが発生する。
		/// </summary>
		public bool isCanceled {get{return _isCanceled;} set{_isCanceled = value;}}


		/// <summary>
		/// 表示文字列
		/// </summary>
		protected string _str;

		/// <summary>
		/// イベントハンドラで処理を中断したい場合にtrueをセットする
		/// </summary>
		protected bool _isCanceled;

		/// <summary>
		/// 任意のオブジェクト
		/// </summary>
		protected object _userObject;
	}//class EventArgs

	/// <summary>
	/// Trash is 捨てられた物。再利用可能な可能性あり。
	/// </summary>
	public class FileTrasher
	{
		/// <summary>
		/// Constracter
		/// </summary>
		public FileTrasher()
		{
		}

		/// <summary>
		/// 自前でFinalizeを行う
		/// </summary>
		public void Dispose()
		{
			// Holds each name taken from the trash; the loop below stops only when getTop returns
			// null.
			string fName;
			// The flag is set under lock(this), so only the first caller drains the trash and
			// later calls return at once.
			lock(this)
				{
				if (_disposed) return;	//すでにDisposeが呼ばれている？
				_disposed = true;
				}

			// Draining holds the trash's SyncRoot for the whole loop, and each name getTop yields
			// is passed to KjFile.Delete.
			lock (_trash.SyncRoot)
				{
				for (;;)
					{
					fName = _trash.getTop(true);
					if (fName == null) break;
					KjFile.Delete(fName);
					}//for loop
				}//lock
		}//Dispose method




		/// <summary>
		/// 指定時間後にファイルを削除する
		/// </summary>
		/// <param name="fname"></param>
		/// <param name="waitMsec"></param>
		public void trashIt(string fname, int waitMsec)
		{
			// Any failure while queuing the name or starting the thread is swallowed, so the
			// caller gets no signal.
			try
				{
				// sNo is the serial returned by add_wM; the delayed thread passes it to delete_wM
				// to remove this exact entry.
				int sNo = _trash.add_wM(fname);	//必ずwMつき関数を使うこと

				// A wait of zero or less leaves the name queued, so the file is removed only when
				// Dispose drains the trash.
				if (waitMsec < 1) return;	//ゴミ箱に入れっぱなしで

				// The array order (name, wait, serial) matches the indexes trashIt_th reads.
				object[] prm = new object[3];
				prm[0] = fname;
				prm[1] = waitMsec;
				prm[2] = sNo;

				Threader.X xx = new Threader.X(trashIt_th);
				Threader t = new Threader(xx, prm);
				t.priority = -2;	//通信の邪魔をしないように
				t.go();
				}
			catch{}
		}//method

		/// <summary>
		/// 一定時間後にファイルを削除する
		/// </summary>
		/// <param name="prm"></param>
		private void trashIt_th(object[] prm)
		{
			try
				{
				// Example: trashIt("a.tmp", 3000) sleeps this worker for 3000 ms, then removes
				// serial sNo from the trash and deletes a.tmp.
				int waitMsec = (int)prm[1];
				System.Threading.Thread.Sleep(waitMsec);

				// The flag is checked only after the sleep, so a Dispose during the wait makes
				// this thread skip both the trash removal and the delete.
				if (_disposed) return;	//自分にとってお役ごめんだった場合がありうる

				_trash.delete_wM((int)prm[2]);
				KjFile.Delete(prm[0] as string);
				}
			catch{}
			
			System.Threading.Thread.CurrentThread.Abort();
		}//method

		/// <summary>
		/// Set once by Dispose and never reset; after that, trashIt still queues names but its
		/// timer threads no longer delete them.
		/// </summary>
		private bool _disposed;

		/// <summary>
		/// ゴミ箱の内容
		/// </summary>
		StringUtil _trash = new StringUtil((StringUtil)null, 0);
	}//class


	/// <summary>
	/// FormClass関係はスレッドに渡しては使えないので、新スレッドで行う処理の纏め役。
	/// ここにパーツを作るのは、スレッドで呼び出されたメソッドからでも他のフォームを呼び出せる
	/// というメリットがある。
	/// </summary>
	class Form1_jpegCapsule
	{
		/// <summary>避けたいエラー時にnullにするため constをやめてstaticに変更</summary>
		static Hashtable _allowList = null;
		/// <summary>
		/// Guards reads and replacements of the static _allowList. isAllowed and addTo_allowList
		/// call load_allowList while holding it, which works because Monitor locks are re-entrant
		/// on the owning thread.
		/// </summary>
		static object _allowListLocker = new object();

		/// <summary>
		/// Two-argument callback posted through execDlg_p2; every caller here passes an empty
		/// string as the second argument.
		/// </summary>
		private delegate void DLG_p2(object p1, object p2);


		//log
		private void log(string mess)
			{
			// Logging is skipped silently when Form1 supplied no log.
			if (_log==null) return;
			_log.wLog("[Form1_jpegCapsule]" + mess);
			}	//
		private void eLog(string mess)
			{
			if (_log==null) return;
			_log.wLog("[!][Form1_jpegCapsule]" + mess);
			}	//



		/// <summary>
		/// _form is the parent window used for BeginInvoke and for placing and owning the dialogs;
		/// _f1 supplies directories, colours, proxy and the log.
		/// </summary>
		private System.Windows.Forms.Form _form;
		private Form1 _f1;
		private DbgLog _log;

		/// <summary>
		/// Constracter
		/// </summary>
		/// <param name="f1"></param>
		/// <param name="show_form">親フォーム</param>
		public Form1_jpegCapsule(Form1 f1, System.Windows.Forms.Form show_form)
		{try{
			// An exception while reading f1.Log is swallowed, leaving _log null so log and eLog
			// become no-ops.
			_f1 = f1;
			_form = show_form;
			_log = f1.Log;
			}catch{}}//constractor


		/// <summary>
		/// DLG_p2 の戻り値は、そのスレッドを抜けてしまった場合「NG: Skipped」に固定されるので、
		/// この中で呼び出しを行って、呼び出したい先の戻り値が取得できるようにした
		/// </summary>
		/// <param name="mDLG"></param>
		/// <param name="prmxx"></param>
		/// <returns></returns>
		private string execDlg_p2(DLG_p2 mDLG, params object[] prmxx)
			{try{
			// BeginInvoke only queues the call on _form's UI thread and returns, so "OK:" means it
			// was posted, not that it succeeded. Example: execDlg_p2(dd, okParm, "") posts
			// dd(okParm, "").
			_form.BeginInvoke(mDLG, prmxx);	//processExecCmdとshowConfirmDlgは別メソッドにするのがマナー
			}catch(Exception eX){return "NG: " + eX.ToString();}
			return "OK:";
			}//method



		/// <summary>
		/// スレッドでcapsuleCheck_thを呼び出す
		/// </summary>
		public void exec_fromMain(string jpg_file, bool showIfNotMacro)
			{try{
			// Returns immediately; the JPEG is inspected on a Threader worker, and a failure to
			// start it is swallowed.
			Threader.X xx = new Threader.X(capsuleCheck_th);
			// The layout (file name, then flag) is what capsuleCheck_th unpacks by index.
			object[] prms = new object[2];
			prms[0] = jpg_file;
			prms[1] = showIfNotMacro;
			Threader th = new Threader(xx, prms);
			th.go();
			}catch{}}//method


		/// <summary>
		/// メイン(Form1)上で呼び出せる機能で、スレッドから直接処理のメソッド。(jpgAnalyzer直接っぽいものは除く)
		/// </summary>
		/// <param name="jpg_file">対象ファイル名</param>
		/// <returns></returns>
		public string exec_fromThread(string jpg_file)
			{
			// Synchronous twin of capsuleCheck_th that reports outcomes as "OK:"/"NG:" strings and
			// never opens the image viewer. A payload whose label is neither macro nor XMF falls
			// through to a bare "OK:". "OK:Macro:" means the confirmation dialog was queued, not
			// that the macro ran.
			string ofname = "[exec_fromThread]";
			string rtn;
			string[] divname = null;
			try{
			log(ofname + "Enter, jpg_file=" + jpg_file);

			jpgAnalyzer jan = new jpgAnalyzer(jpg_file);
			if (!jan.analyze())
				{
				return "NG: jpgAnalyzer Error";
				}

			//カプセルされたデータが在るかどうか
			byte[] pl = jan.getConnectedPayload();
			if (pl == null)
				{//画像のみの場合
				return "NG: No Payload";
				}
			else
				{//カプセルされたデータがある場合
				// The label read from the payload decides whether it is treated as a macro, as
				// XMF, or left alone.
				KjString label = new KjString(jan.getCapsuleLavel(pl, pl.Length));
				log(ofname + " label=" + label.String);

				if (isCapsulatedMacro(label))
					{//JPEGにカプセルされたプロセルピナで実行可能なマクロ
					// The two name parts become the KjLog name arguments; only the resulting
					// FileName under WorkDir is used afterwards, with setTrunc(true) set before
					// saving.
					divname = jpgAnalyzer.getNamePart(label.String);
					if (divname == null) return "NG: No NamePart";
					KjLog mcrLog = new KjLog(_f1.WorkDir, divname[0],
							0, divname[1]);
					mcrLog.setTrunc(true);

					// The payload is written to disk before the check because isAllowed hashes the
					// saved file, not the bytes in memory.
					rtn = jan.saveCapsule(pl, pl.Length, mcrLog.FileName);
					if (rtn.StartsWith("NG:")) return rtn;

					//既に登録済みのマクロかどうか確認して、未登録なら ElvaTo_formから実行する確認メッセージを出す
					rtn = isAllowed(mcrLog.FileName);
					// An allowed macro runs straight through Downloader with no prompt;
					// dlg_jcapMacro_execEnd reports its end code.
					if (rtn.StartsWith("OK:"))
						{
						Downloader d = new Downloader((StringUtil)null, mcrLog.FileName,
							_f1.Colors, _f1.PROXY, _log);
						d.Notice = _f1.DownloadNotice;
						d.mDLG_endNotice =
							new Downloader.DLG_endNotice(dlg_jcapMacro_execEnd);
						d.exec(_f1.BaseDir + @"\downLoad", _f1, _form);

						return "OK: Allowed Macro";
						}
					else
						{
						// Slot 0 starts as the label but is overwritten with the dialog result in
						// dlg_jCapMacro_showConfirmForm3. Slots 1 and 2 carry the JPEG path and
						// the saved macro path through the later dialogs and threads.
						object[] okParm = new object[3];
						okParm[0] = label;
						okParm[1] = jpg_file;
						okParm[2] = mcrLog.FileName;
						//showドロップダウンはスレッドから呼び出し禁止
						DLG_p2 dd = new DLG_p2(dlg_jCapMacro_showConfirmDialog);
						// okParm becomes the first argument and "" the second, matching DLG_p2(p1,
						// p2).
						rtn = execDlg_p2(dd, okParm, "");
						if (rtn.StartsWith("NG:"))
							return rtn;
						else
							return "OK:Macro:";
						}
					}
				else if (KjImageView.isXmf(label))
					{
					divname = jpgAnalyzer.getNamePart(label.String);
					if (divname == null) return "NG: No NamePart";
					KjLog xmfLog = new KjLog(_f1.WorkDir, divname[0],
							0, divname[1]);
					xmfLog.setTrunc(true);
					rtn = jan.saveCapsule(pl, pl.Length, xmfLog.FileName);
					if (rtn.StartsWith("NG:")) return rtn;

					//ElvaTo_XMFクラスを使って解析
					ElvaTo_XMF gx = new ElvaTo_XMF(_f1, xmfLog.FileName);
					gx.set_log(_log);
					rtn = gx.analyze();
					if (rtn.StartsWith("NG:"))
						return "NG: XMF analyze() error, " + rtn;

					//XMF/DataSet結果を出力するform5起動
					_f1.execDlg_p1(new Form1.DLG_p1(_f1.dlg_goForm5_byXmf), gx);
					return "OK:XMF:";
					}
				}

			//カプセルされたデータは無い場合
			return "OK:";
			}catch(Exception eX){eLog(ofname + eX.ToString()); return "NG:" + ofname + eX.ToString();}
			}//method


		/// <summary>
		/// マクロが含まれたJPEGであるかを確認し、該当する場合はメイン別スレッドでシェルを起動する。
		/// showIfNotMacroがtrueかつ一般JPEG画像だった場合は表示する。
		/// </summary>
		/// <param name="prm"></param>
		private void capsuleCheck_th(object[] prm)
			{
			string ofname = "[capsuleCheck_th]";

			// All exceptions are swallowed, and the early returns on analyzer, name, save or XMF
			// failures write no log line, so a failed check is silent.
			try{
			log(ofname + KjString.str_Enter);
			string rtn;
			string[] divname = null;

			string jpg_file = prm[0] as string;
			// Unboxing throws if prm[1] is not a bool; the outer catch then ends the thread
			// quietly.
			bool showIfNotMacro = (bool)prm[1];
			jpgAnalyzer jan = new jpgAnalyzer(jpg_file);
			if (!jan.analyze()) return;

			//カプセルされたデータが在るかどうか
			byte[] pl = jan.getConnectedPayload();
			if (pl == null)
				{//画像のみの場合
				// With the flag false a plain image is ignored; with it true the viewer is opened
				// through Form1.execDlg_p1.
				if (showIfNotMacro == false)
					{
					log(ofname + KjString.str_End);
					return;
					}
				_f1.execDlg_p1(new Form1.DLG_p1(dlg_showJpeg_KjImageView),
					jpg_file);				//dlg1
				log(ofname + KjString.str_End + " (plain jpeg)");
				}
			else
				{//カプセルされたデータがある場合
				KjString label = new KjString(jan.getCapsuleLavel(pl, pl.Length));

				if (isCapsulatedMacro(label))
					{//JPEGにカプセルされたプロセルピナで実行可能なマクロ
					divname = jpgAnalyzer.getNamePart(label.String);
					if (divname == null) return;
					KjLog mcrLog = new KjLog(_f1.WorkDir, divname[0],
							0, divname[1]);
					mcrLog.setTrunc(true);

					rtn = jan.saveCapsule(pl, pl.Length, mcrLog.FileName);
					if (rtn.StartsWith("NG:")) return;

					//既に登録済みのマクロかどうか確認して、未登録なら ElvaTo_formから実行する確認メッセージを出す
					rtn = isAllowed(mcrLog.FileName);
					if (rtn.StartsWith("OK:"))
						{
						Downloader d = new Downloader((StringUtil)null, mcrLog.FileName,
							_f1.Colors, _f1.PROXY, _log);
						d.Notice = _f1.DownloadNotice;
						d.mDLG_endNotice =
							new Downloader.DLG_endNotice(dlg_jcapMacro_execEnd);
						d.exec(_f1.BaseDir + @"\downLoad", _f1, _form);
						return;
						}
					else
						{
						// Records why the prompt appears, e.g. "NG: Not Listed in 3 items, "
						// followed by the key.
						log(ofname + " isAllowed() returned " + rtn + ", file=" + mcrLog.FileName);
						object[] okParm = new object[3];
						okParm[0] = label;
						okParm[1] = jpg_file;
						okParm[2] = mcrLog.FileName;
						//showドロップダウンはスレッドから呼び出し禁止
						DLG_p2 dd = new DLG_p2(dlg_jCapMacro_showConfirmDialog);
						rtn = execDlg_p2(dd, okParm, "");
						if (rtn.StartsWith("NG:")) return;
						}
					log(ofname + KjString.str_End);
					return;
					}
				else if (KjImageView.isXmf(label))
					{
					divname = jpgAnalyzer.getNamePart(label.String);
					if (divname == null) return;
					KjLog xmfLog = new KjLog(_f1.WorkDir, divname[0],
							0, divname[1]);
					xmfLog.setTrunc(true);
					rtn = jan.saveCapsule(pl, pl.Length, xmfLog.FileName);
					if (rtn.StartsWith("NG:")) return;

					//ElvaTo_XMFクラスを使って解析
					ElvaTo_XMF gx = new ElvaTo_XMF(_f1, xmfLog.FileName);
					gx.set_log(_log);
					rtn = gx.analyze();
					if (rtn.StartsWith("NG:")) return;

					//XMF/DataSet結果を出力するform5起動
					_f1.execDlg_p1(new Form1.DLG_p1(_f1.dlg_goForm5_byXmf), gx);	//dlg2
					log(ofname + KjString.str_End);
					return;
					}

				//マクロでもXMFでもない場合は画像として扱う
				if (showIfNotMacro == false)
					{
					log(ofname + KjString.str_End + " (plain jpeg)");
					return;
					}
				// A payload with an unknown label is shown exactly like a plain JPEG when the flag
				// allows it.
				_f1.execDlg_p1(new Form1.DLG_p1(dlg_showJpeg_KjImageView),
					jpg_file);
				log(ofname + KjString.str_End + " (plain jpeg)");
				}
			}catch{}}//method


		/// <summary>
		/// 通常のJPEG画像を表示する
		/// </summary>
		/// <param name="_fname"></param>
		private void dlg_showJpeg_KjImageView(object _fname)
			{try{
			string fName = _fname as string;
			// The viewer opens 10 pixels up and left of the parent and is shown modelessly as a
			// top-level window, so this UI-thread call returns at once.
			KjImageView kiv = new KjImageView(_form.Left - 10, _form.Top - 10, fName,
					_f1.Colors, KjImageView.OpMode.viewJpeg, (string)null, (string)null);
			kiv.log = _f1.Log;
			kiv.TopLevel = true;
			kiv.Show();
			}catch{}}//method



		private void dlg_jCapMacro_showConfirmDialog(object oInf, object dummy)
			{try{

			// oInf is the okParm array built by the worker; slots 1 and 2 are the JPEG and macro
			// paths.
			object[] obj = (oInf as object[]);
			string jpgFile = obj[1] as string;
			string mcFile = obj[2] as string;

			// Parts 1 and 2 of the JPEG path are joined with a dot for display; an empty part 1
			// ends the method with no prompt shown.
			string[] divName = KjFile.get_fInfStrings(jpgFile);
			if (divName[1].Length < 1) return;

			int bx = _form.Left + 10;
			int by = _form.Top + 10;

			ColorPack blkCkr = _f1.Colors;
			int w = 50;
			int h = 100;
			string str = "yesnocancel#Allow,Once,STOP";
			string bMess = "マクロが含まれています。 Jpeg File=" + divName[1] + "." + divName[2];
			KjMessageBox msgBX = new KjMessageBox(bx, by, blkCkr,
				w, h, str, bMess,
				"画像 " + divName[1] + "." + divName[2] +
				" には『プロセルピナ』で実行可能なマクロが含まれています。",
				"詳細説明",
				"Jpeg画像\r\n  " + jpgFile +
				"\r\nには、『プロセルピナ』で実行可能なマクロが含まれています。" +
				"\r\nマクロを実行しない場合は [STOP] を選択してください。" +
				"\r\n\r\nマクロを実行し、今後はこのマクロに関しては警告を表示しない場合は [Allow] を、" +
				"\r\nマクロを実行し、今後もこのマクロの実行で警告を表示する場合は [Once] を 選択してください。" +
				"\r\n\r\n[Allow] を選択した場合でも、他のマクロに関しては、この警告が表示されます。",
				false, "このマクロを許可しますか?",
				-2, 0, 8, (System.Drawing.Font)null);
			// The handler and UserObject are attached before ShowDialog, which blocks this UI call
			// until the dialog closes.
			KjMessageBox.MessageConfEventHandler eHand =
				new KjMessageBox.MessageConfEventHandler(jCapMacro_showConfirmDialogEv);
			msgBX.addEv_OnMessageConf(eHand);
			msgBX.UserObject = oInf;
			msgBX.ShowDialog(_form);
			}catch{}}//method


		private void jCapMacro_showConfirmDialogEv(object sender, MessageConfEventArgs e)
			{try{
			// A cancelled dialog ends the flow here; the macro file stays saved but is neither
			// previewed nor run.
			if (e.isCancel) return;

			//1回目のshowDialog_dlg() return我で MessageConfEventArgs::sender が null になるため、
			//  showDlg_th()をスレッドで再度開始させる
			Threader.X xx = new Threader.X(jCapMacro_formwait01_th);
			// Only the event args are forwarded; they carry both the result string and the
			// UserObject array.
			object[] prms = new object[1];
			prms[0] = e;
			Threader th = new Threader(xx, prms);
			th.go();
			}catch{}}//method

		/// <summary>
		/// 追加出力を適切なsleep後に行う
		/// </summary>
		/// <param name="prm"></param>
		private void jCapMacro_formwait01_th(object[] prm)
			{try{
			// The 50 ms wait runs on this worker, not the UI thread; Form3 is then posted with the
			// event args as first argument.
			System.Threading.Thread.Sleep(50);
			DLG_p2 dd = new DLG_p2(dlg_jCapMacro_showConfirmForm3);
			if (execDlg_p2(dd, prm[0], "").StartsWith("NG:")) return;
			}catch{}}//method


		/// <summary>
		/// ForBeginInvoke: ユーザへマクロを見せる処理
		/// </summary>
		/// <param name="_dialogEv"></param>
		/// <param name="dummy"></param>
		private void dlg_jCapMacro_showConfirmForm3(object _dialogEv, object dummy)
			{try{
			// This is the same array that was given to the message box as UserObject.
			MessageConfEventArgs ev = _dialogEv as MessageConfEventArgs;
			object[] obj = (ev.UserObject as object[]);
			string jpgFile = obj[1] as string;
			string mcFile = obj[2] as string;

			string[] divName = KjFile.get_fInfStrings(jpgFile);
			if (divName[1].Length < 1) return;
			// Writing the dialog result into slot 0 is what later tells jCapMacro_execMacro_th
			// whether to add the macro to the allow list.
			obj[0] = ev.ResultString;

			// Form3 shows the saved macro file; the close handler and UserObj are set before the
			// modeless Show so the close event can reach the array.
			Form3 f3 = new Form3(_form.Left + 10, _form.Top + 10,
				_f1, true, false);
			f3.set_textEditFile(false, mcFile, null);
			f3.set_displayText(null,
				"含まれていてたマクロを表示しています。 (画像 " + divName[1] + "." +
				divName[2] + ")", true);
			f3.setDispMode_browserButton(false, false);
			f3.set_guidanceMessage("【再確認】 『プロセルピナ』で実行可能なマクロが含まれています。",
				"このフォームでは、Jpeg画像ファイル\r\n  " + jpgFile +
				"\r\nに含まれていた、『プロセルピナ』で実行可能なマクロを表示しています。" +
				"\r\n\r\nマクロを実行する場合は [OK] を選択してください。",
				"[詳細情報]", "Detail Info: 詳細はここをクリック");
			f3.useCancelButton(false, "OK", "マクロを実行します");

			Form3.Form3CloseEventHandler eHand =
				new Form3.Form3CloseEventHandler(jCapMacro_execConfirmForm3Ev);
			f3.addEv_OnForm3Close(eHand);
			f3.UserObj = obj;
			f3.Show(_form);
			}catch{}}//method


		private void jCapMacro_execConfirmForm3Ev(object s, Form3CloseEventArgs ev)
			{try{
			// Only a close that is not cancelled moves on to execution.
			if (ev.isCanceled) return;

			//1回目のshowDialog_dlg() return我で MessageConfEventArgs::sender が null になるため、
			//  showDlg_th()をスレッドで再度開始させる
			Threader.X xx = new Threader.X(jCapMacro_execMacro_th);
			object[] prms = new object[1];
			// The Form3 event args are forwarded so the worker can read the array from UserObj.
			prms[0] = ev;
			Threader th = new Threader(xx, prms);
			th.go();
			}catch{}}//method


		private void jCapMacro_execMacro_th(object[] prm)
			{
			string fName = "[jCapMacro_execMacro_th]";
			try{
			log(fName + KjString.str_Enter);
			string rtn;

			Form3CloseEventArgs ev = prm[0] as Form3CloseEventArgs;
			object[] f3Inf = ev.UserObj as object[];
			// confCode is the result string written into slot 0 by dlg_jCapMacro_showConfirmForm3.
			string confCode = f3Inf[0] as string;
			string mcFile = f3Inf[2] as string;
			log(fName + " confCode=" + confCode + ", mcr_file=" + mcFile);

			// Only an exact "yes" adds the macro's hash to the allow list; any other uncancelled
			// result still runs the macro this once, and a failed list update is only logged.
			if (confCode.Equals("yes"))
				{
				rtn = addTo_allowList(mcFile);
				log(fName + " addTo_allowList() returned " + rtn);
				}
			// The run matches the already-allowed path, with dlg_jcapMacro_execEnd reporting the
			// end code.
			Downloader d = new Downloader((StringUtil)null, mcFile,
				_f1.Colors, _f1.PROXY, _log);
			d.Notice = _f1.DownloadNotice;
			d.mDLG_endNotice =
				new Downloader.DLG_endNotice(dlg_jcapMacro_execEnd);
			d.exec(_f1.BaseDir + @"\downLoad", _f1, _form);

			log(fName + KjString.str_End);
			}catch{}}//method


		private void dlg_jcapMacro_execEnd(string macroFile, StringUtil output,
						int endCode)
			{
			// Code 2 shows an error popup passing 30 and code 3 a cancel popup passing 8; any
			// other code shows the output lines joined with CRLF, passing 10.
			if (endCode == 2)
				{
				PopupMessage.execBy_DLG(_form, "!Exec Error: " + macroFile,
					30, PopupMessage.DispMode.noAutoClose,
					_f1.Colors);
				}
			else if (endCode == 3)
				{
				PopupMessage.execBy_DLG(_form, "Exec Canceled: " + macroFile,
					8, PopupMessage.DispMode.noAutoClose,
					_f1.Colors);
				}
			else
				{
				PopupMessage.execBy_DLG(_form, output.get_connectedValue("\r\n"),
					10, PopupMessage.DispMode.noAutoClose,
					_f1.Colors);
				}
			}//method


		/// <summary>
		/// ラベルを基にプロセルピナで実行可能なマクロかどうか判別
		/// </summary>
		/// <param name="label"></param>
		/// <returns></returns>
		private bool isCapsulatedMacro(KjString label)
			{try{
			// A label counts as a macro when it equals the type with no parameters or starts with
			// it followed by a semicolon; "text/proserpine-macro2" matches neither test.
			if (label.StartsWith_igC("text/proserpine-macro;"))
					return true;
			else if (label.Equals_igC("text/proserpine-macro"))
					return true;

			return false;

			}catch{}//try

			// Reached only when a comparison throws, for example on a null label.
			return false;
			}//method


		/// <summary>
		/// 確認済みマクロのmap情報。基底パスやファイル名は含まない
		/// </summary>
		/// <param name="dumpfile">フルパスから再設定される</param>
		/// <returns></returns>
		private static string load_allowList(string dumpfile)
			{
			string rtn;
			try{
			// An absent dump file gives an empty list and "OK:New:", so first use never fails
			// here. dumpfile is passed by ref, and the reader opens whatever path Exists leaves in
			// it.
			if (!KjFile.Exists(ref dumpfile, true))
				{
				lock(_allowListLocker) _allowList = new Hashtable();
				rtn = "OK:New:";
				goto END;
				}

			//1行に1つのキーを記録したテキストとして読み込む
			System.IO.StreamReader sr = null;
			try	{
				sr = new System.IO.StreamReader(dumpfile);
				// Entries go into a temporary table that replaces _allowList in one assignment
				// under the lock, so a partly read file never becomes the live list.
				Hashtable tmpList = new Hashtable();
				string line;
				while ((line = sr.ReadLine()) != null)
					{
					// Empty lines and repeats are skipped, since Hashtable.Add throws on a
					// duplicate key; only keys matter and values stay null.
					if (line.Length > 0 && !tmpList.Contains(line)) tmpList.Add(line, null);
					}

				lock(_allowListLocker)
					_allowList = tmpList;
				}
			catch {
				_allowList = null;
				}
			try{sr.Close();}catch{}


			// A read failure leaves _allowList null and is turned into a fresh empty list, so the
			// result is "OK:New:" rather than "NG:".
			if (_allowList == null)
				{
				lock(_allowListLocker) _allowList = new Hashtable();
				rtn = "OK:New:";
				goto END;
				}

			// "OK:File:" means the list came from disk; it is empty if the file held only blank
			// lines.
			rtn = "OK:File:";

			}catch(Exception eX){rtn = "NG:" + eX.ToString();}
		END:
			return rtn;
			}//method


		private static string save_allowList(string dumpfile)
			{
			string rtn;
			try{
			// The {{ELVATO_HOME}} keyword in the path is expanded before any file operation.
			dumpfile = KjLog.convert_Keywords(dumpfile);

			// The previous file is renamed to .bak before the new one is written, so the last
			// saved list survives in the backup if writing fails.
			KjFile.Rename(dumpfile, dumpfile + ".bak", true);
			KjFile.Delete(dumpfile);

			//1行に1つのキーを記録したテキストとして書き出す
			string exMess = null;
			System.IO.StreamWriter sw = null;
			try	{
				sw = new System.IO.StreamWriter(dumpfile, false);

				lock (_allowListLocker)
					{
					// One key per line in Hashtable enumeration order, which is arbitrary;
					// load_allowList does not depend on order.
					foreach (object key in _allowList.Keys) sw.WriteLine(key as string);
					}
				}
			catch (Exception eXX)
				{
				exMess = eXX.ToString();
				}
			// The writer is closed even after a write error, and that error text then becomes the
			// "NG:" result.
			try{sw.Close();}catch{}
			if (exMess != null)
				{
				rtn = "NG:" + exMess;
				goto END;
				}
			rtn = "OK:";

			}catch(Exception eX){rtn = "NG:" + eX.ToString();}
		END:
			return rtn;
			}//method


		/// <summary>
		/// 確認済みマクロ情報から指定ファイルが確認済みのマクロかを調べる。
		/// 確認済みマクロ情報が未ロードなら、ここでロードする。
		/// </summary>
		/// <param name="fname"></param>
		/// <returns></returns>
		private static string isAllowed(string fname)
			{
			string rtn;
			try{
			// label goes in as the scheme name and, being passed by ref, whatever the call leaves
			// in it is the key looked up; the byte array is only checked for null.
			string label = "x2";
			byte[] bMD5 = EncDec.get_MD5hash_ofFile(fname, ref label);
			if (bMD5 == null)
				{
				rtn = "NG:Error: hash null";
				goto END;
				}
			lock(_allowListLocker)
				{
				// The list is loaded lazily on first use; load_allowList takes the same lock
				// again, which is allowed because this thread already owns it.
				if (_allowList == null)
					{
					rtn = load_allowList(@"{{ELVATO_HOME}}\ctrl\jCap_allowedMacros.bin");
					if (rtn.StartsWith("NG:")) goto END;
					}

				// Example: a macro whose key addTo_allowList stored earlier gives the same MD5 on
				// later runs and returns "OK:", skipping the prompt; a file with different content
				// gives a different key.
				if (_allowList.Contains(label))
					{
					rtn = "OK:";
					goto END;
					}

				rtn = "NG: Not Listed in " + _allowList.Count +
					" items, " + label;
				goto END;
				}
			}catch(Exception eX){rtn = "NG:" + eX.ToString();}
		END:
			return rtn;
			}//method


		/// <summary>
		/// ハッシュに該当ファイルから作成したキーを登録して、dumpファイルとして退避
		/// </summary>
		/// <param name="fname"></param>
		/// <returns></returns>
		private static string addTo_allowList(string fname)
			{
			string rtn;
			// Uses the same keyword path as isAllowed, so both work on one list file.
			string dumpFile = @"{{ELVATO_HOME}}\ctrl\jCap_allowedMacros.bin";

			try{
			string label = "x2";		//ハッシュ化スキーム
			byte[] bMD5 = EncDec.get_MD5hash_ofFile(fname, ref label);
			if (bMD5 == null)
				{
				rtn = "NG:Error: hash null";
				goto END;
				}
			lock(_allowListLocker)
				{
				if (_allowList == null)
					{
					rtn = load_allowList(dumpFile);
					if (rtn.StartsWith("NG:")) goto END;
					}

				// A key already present is neither added again nor saved, so the file is left
				// untouched.
				if (_allowList.Contains(label))
					{
					rtn = "OK: Exists";	//すでに在る場合
					goto END;
					}

				rtn = "";
				try
					{
					// The key enters memory before saving; if save_allowList fails, its "NG:" text
					// is embedded after "OK: Add" while the in-memory entry stays.
					_allowList.Add(label, null);
					rtn = save_allowList(dumpFile);
					}
				catch (Exception eX)
					{
					rtn = "NG:" + eX.ToString();
					goto END;
					}

				rtn = "OK: Add " + label + ", " + rtn;
				goto END;
				}
			}catch(Exception eX){rtn = "NG:" + eX.ToString();}
		END:
			return rtn;
			}//method


	}//class [Form1_jpegCapsule]




	/// <summary>
	/// 終了時オプションメニューの機能一式
	/// </summary>
	class Form1_exitOption
	{
		/// <summary>
		/// _f1 owns the two exit-option menu items and ExitOption_prepareZip that this class keeps
		/// in step.
		/// </summary>
		private Form1 _f1;

		/// <summary>メッセージ出力用の親フォームへの影</summary>
		private System.Windows.Forms.Form _baseForm;

		/// <summary>
		/// ログを出力する場合は使用
		/// </summary>
		/// <param name="mess"></param>
		private void log(string mess)
			{if (_f1.Log==null) return;
			_f1.Log.wLog("[Form1_exitOption]" + mess);
			}//method

		/// <summary><例外発生メッセージ</summary>
		private void eLog(string str, Exception ex)
			{if (_f1.Log==null) return;
			_f1.Log.wLog("[!][Form1_exitOption]" + str);

			// The exception text goes on its own log line when one is given.
			if (ex != null)
				{
				_f1.Log.wLog(" Exception Inf:" + ex.ToString());
				}
			}//method




		/// <summary>
		/// Constracter
		/// </summary>
		/// <param name="f1"></param>
		public Form1_exitOption(Form1 f1, System.Windows.Forms.Form baseForm)
			{
			_f1 = f1;
			_baseForm = baseForm;
			}//Constractor


		/// <summary>
		/// BaseDirフォルダ再編成機能の切替
		/// </summary>
		public void change_BaseDir()
			{try{
			// Clearing the flag first means it stays off if anything below throws; in this method
			// only exitOption_changeDirEv can set it again.
			_f1.ExitOption_prepareZip = false;	//安全のため最初に明示的にofにしておく

			// The item acts as a toggle: a checked item clears both options; otherwise change mode
			// is checked and create mode cleared, so at most one of the two stays checked.
			if (_f1.menu_exitOption_changeDir.Checked)
				{
				_f1.menu_exitOption_changeDir.Checked = false;
				_f1.menu_exitOption_createDir.Checked = false;
				PopupMessage pp = new PopupMessage(
						_baseForm.Left + 10, _baseForm.Top + 10, 
						"解除されました。(次回の起動は普通に行われます)", 20,
						_f1.Colors);
				pp.Show(_baseForm);
				return;
				}

			_f1.menu_exitOption_changeDir.Checked = true;
			_f1.menu_exitOption_createDir.Checked = false;

			// The popup text comes from a help file under HelpDir, and its checkbox decides
			// through exitOption_changeDirEv whether ExitOption_prepareZip is set.
			PopupMessage popMess = PopupMessage
					.CreatePopupMessage(_baseForm.Left + 10, _baseForm.Top + 10,
					_f1.Colors, _f1.HelpDir + @"\elvato_home_changeBase.txt");
			popMess.useCheckBox("次回起動時に設定ファイルのアップデートを行う");

			PopupMessage.DispEndEventHandler eHand = new
					PopupMessage.DispEndEventHandler(exitOption_changeDirEv);
			popMess.addEv_OnDispEnd(eHand);

			popMess.ShowDialog(_baseForm);

			}catch{}}//method


		private void exitOption_changeDirEv(object o, DispEndEventArgs e)
			{
			// An unchecked box leaves the flag false, as set at the start of change_BaseDir.
			if (e.Checked)
				{
				_f1.ExitOption_prepareZip = true;
				}
			}//method



		/// <summary>
		///  新規作成機能の切替
		/// </summary>
		public void create_BaseDir()
			{try{
			// Turning create mode off also clears ExitOption_prepareZip, which change_BaseDir does
			// at its start instead.
			if (_f1.menu_exitOption_createDir.Checked)
				{
				_f1.menu_exitOption_changeDir.Checked = false;
				_f1.menu_exitOption_createDir.Checked = false;
				_f1.ExitOption_prepareZip = false;
				PopupMessage pp = new PopupMessage(
						_baseForm.Left + 10, _baseForm.Top + 10, 
						"解除されました。(次回の起動は普通に行われます)", 20,
						_f1.Colors);
				pp.Show(_baseForm);
				return;
				}

			_f1.menu_exitOption_changeDir.Checked = false;
			_f1.menu_exitOption_createDir.Checked = true;
			// Unlike change mode, create mode sets ExitOption_prepareZip without asking, before
			// the help popup is shown.
			_f1.ExitOption_prepareZip = true;

			PopupMessage popMess = PopupMessage
					.CreatePopupMessage(_baseForm.Left + 10, _baseForm.Top + 10,
					_f1.Colors, _f1.HelpDir + @"\elvato_home_createBase.txt");
			popMess.ShowDialog(_baseForm);
			}catch{}}//method
	}//class Form1_exitOption
}//namespace RenvoTix
