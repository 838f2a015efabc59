/*
 * Keeps the list of sender addresses allowed for autosend, loading it when constructed and saving
 * it encrypted on Close or finalization. inquireAutosend vets a mail's sender and asks the user,
 * and deleteAddressFromList offers the list for pruning. Both end in event handlers that edit
 * _list and set _listChanged, and that flag alone decides whether saveAutosendList writes
 * anything. A null _list counts as empty.
 */
using System;
using System.Windows.Forms;

using TorveNix;
using KjTcpIp;
using KjFormClassNs;
using KjFormMultiSelectNs;

namespace RenvoTix {
	/*
	 * 自動返信の管理クラス
	 */
	public class ElvaTo_autoSend {

		private Form1 _f1;
		private StringUtil _list;
		/// <summary>
		/// Cleared once a save begins, and set again by any edit or by a failed save.
		/// </summary>
		private bool _listChanged;

		public ElvaTo_autoSend(Form1 f1) {
			_f1 = f1;
			this.loadAutosendList();
		}

		~ElvaTo_autoSend() {
			this.saveAutosendList();
		}

		/// <summary>
		/// True only if tBox7str starts with the reply prefix and the first "accept" in subject
		/// begins "accept autosend request". A subject "accepted, accept autosend request" gives
		/// false, since only the first match is tested. Any exception also gives false.
		/// </summary>
		public static bool isAutosendAccept(string tBox7str, string subject) {
			try {
				if (!tBox7str.StartsWith(@"返信  (Re:"))
					return false;
				KjString wrk = new KjString(subject);
				int idx = wrk.indexOf_igC(0, "accept");
				if (idx < 0)
					return false;
				if (wrk.StartsWith_igC(idx, "accept autosend request"))
					return true;
			} catch {
			}
			return false;
		}

		public void inquireAutosend_byThread(MailAnalyze ma) {
			Threader thr = new Threader(
				new Threader.X(this.inquireAutosend_th), new object[] { ma });
			thr.go();
		}
		/// <summary>
		/// Waits 50 ms, has the form run dlg_inquireAutosend through execDlg_p1, then ends this
		/// worker thread with Abort.
		/// </summary>
		private void inquireAutosend_th(object[] prm) {
			try {
				System.Threading.Thread.Sleep(50);
				_f1.execDlg_p1(new Form1.DLG_p1(this.dlg_inquireAutosend), prm[0]);
			} catch {
			}
			System.Threading.Thread.CurrentThread.Abort();
		}
		private void dlg_inquireAutosend(object o_ma) {
			MailAnalyze ma = o_ma as MailAnalyze;
			this.inquireAutosend(ma);
		}

		/// <summary>
		/// Shows a popup and returns false if the From address is missing, absent from the address
		/// book or already listed. Otherwise it returns true whatever the user answers, leaving the
		/// addition to inquireAutosend_Ev.
		/// </summary>
		public bool inquireAutosend(MailAnalyze ma) {
			string[] froms = ma.get_from_inner(false, null, null);
			if (froms == null || KjString.isNOZLS(froms[0])) {
				PopupMessage pm = new PopupMessage(
					_f1.Left + 10, _f1.Top + 10, "No \"From:\" in the mail: 発信者情報がありません", 45, _f1.Colors
				);
				pm.TopLevel = true; pm.Show();
				return false;
			}
			KjDataSet adrs = new KjDataSet(_f1.AddressBook);
			if (adrs.getRowIndexIfEquals(0, "addr", froms[0], true) < 0) {
				PopupMessage pm = new PopupMessage(
					_f1.Left + 10, _f1.Top + 10, "NotFound in AddressBook: 発信者アドレス \"" + froms[0] + "\" はアドレス帳に登録されていません", 45, _f1.Colors
				);
				pm.TopLevel = true; pm.Show();
				return false;
			}
			if (_list != null && _list.Contains_wM(froms[0])) {
				PopupMessage pm = new PopupMessage(
					_f1.Left + 10, _f1.Top + 10, "Already exists: アドレス \"" + froms[0] + "\" は既に登録済みです", 45, _f1.Colors
				);
				pm.TopLevel = true; pm.Show();
				return false;
			}
			KjMessageBox mb = new KjMessageBox(
				_f1.Left + 10, _f1.Top + 10, _f1.Colors, "yesno",
				"Add \"" + froms[0] + "\" to the list of autosend destionation?" ,
				"?アドレス \"" + froms[0] + "\" (" + froms[1] + ") を、Autosend許容リストに追加しますか？" ,
				null, null, "Add it?"
			);
			KjMessageBox.MessageConfEventHandler ev =
				new KjMessageBox.MessageConfEventHandler(this.inquireAutosend_Ev);
			mb.addEv_OnMessageConf(ev);
			// inquireAutosend_Ev reads the address back from UserObject.
			mb.UserObject = froms[0];
			mb.TopLevel = true;
			mb.TopMost = true;
			mb.ShowDialog();
			return true;
		}
		private void inquireAutosend_Ev(object sender, MessageConfEventArgs e) {
			try {
				if (!e.isYes)
					return;
				string adr = e.UserObject as string;
				// Addresses under six characters are dropped silently.
				if (adr.Length < 6)
					return;
				if (_list == null) {
					_list = new StringUtil();
					_f1.enableMenu143(true);
				}
				// A negative add_wM result leaves _listChanged unset.
				if (_list.add_wM(adr) < 0)
					return;
				_listChanged = true;
			} catch {
			}
		}

		public bool isListed(string addr) {
			if (_list == null)
				return false;
			if (_list.Contains_wM(addr))
				return true;
			return false;
		}

		private void loadAutosendList() {
			string tempPath = _f1.CtrlDir + @"\TsilDnesotua.tmp";
			string encPath = _f1.CtrlDir + @"\TsilDnesotua.enc";
			// Prefers the encrypted file and falls back to the plain text one. If neither exists
			// or can be read, the list stays null. Either way the content lands in the temp file,
			// which is deleted after reading unless DebugNow is set.
			if (KjFile.Exists(encPath, true)
			&& EncDec.DecryptFile(encPath, tempPath, "<ENCRYPTION_PASSWORD>", null)) {
				// 暗号化されたファイルが有ったし、復号も上手く行った、のでOK。
			} else {
				encPath = _f1.CtrlDir + @"\TsilDnesotua.txt";
				if (KjFile.Exists(encPath, true)
				&& KjFile.copy_inThisDir(encPath, tempPath, false) != null) {
					// 普通のファイルが有って、コピーも上手く行った、のでOK。
				} else {
					return;
				}
			}
			KjLog log = new KjLog(tempPath, false);
			_list = log.readFile_flags(KjLog.rMode.asList_wM | KjLog.rMode.removeTop, 0);
			if (!_f1.DebugNow) {
				KjFile.Delete(tempPath);
			}
			_listChanged = false;
			if (_list == null) {
				_f1.enableMenu143(false);
				return;
			}
			_f1.enableMenu143(true);
		}
		private void saveAutosendList() {
			// Clearing the flag before writing makes a second call, such as Close followed by the
			// finalizer, do nothing. A failed write sets the flag again so a later call retries.
			lock (this) {
				if (!_listChanged) {
					return;
				}
				_listChanged = false;
			}
			try {
				string tempPath = _f1.CtrlDir + @"\TsilDnesotua.tmp";
				KjLog log = new KjLog(tempPath, true);
				try {
					log.writeText_openAfresh("UTF-8", true);
					log.writeStringUtil(_list, null);
				} finally {
					log.Close();
				}
				string encPath = _f1.CtrlDir + @"\TsilDnesotua.enc";
				EncDec.EncryptFile(log.FileName, encPath, "<ENCRYPTION_PASSWORD>", null);
				if (!_f1.DebugNow) {
					KjFile.Delete(log.FileName);
				}
			} catch {
				lock (this) {
					_listChanged = true;
				}
				return;
			}
		}

		public void Close() {
			this.saveAutosendList();
		}

		public void deleteAddressFromList() {
			if (_list == null) {
				_f1.enableMenu143(false);
				return;
			}
			// The form gets a duplicate, and _list itself changes only in deleteAddressFromList_Ev
			// after confirmation.
			StringUtil sl = _list.duplicate_wL();
			KjMultiSelectForm mbf = new KjMultiSelectForm(
				_f1.Left + 10, _f1.Top + 10,
				"Autosend宛先から除外するアドレスを上段に移動します",
				"Select/Unselect Autosend destination address", _f1.Colors
			);
			mbf.setSelectedAlready(sl);
			KjMultiSelectForm.MselectEndEventHandler dlg =
				new KjMultiSelectForm.MselectEndEventHandler(this.deleteAddressFromList_Ev);
			mbf.addEv_OnMselectEnd(dlg);
			mbf.selectOnly = true;
			mbf.TopLevel = true; mbf.Show();
		}
		private void deleteAddressFromList_Ev(object s, MselectEndEventArgs ev) {
			string targStr = null;
			if (!ev.result)
				return;
			// Keeping nothing clears the whole list, which is still saved because the flag is set.
			if (ev.list == null || ev.list.Length < 1) {
				lock (this) {
					_list = null;
					_listChanged = true;
				}
				_f1.enableMenu143(false);
				return;
			}
			// fetchNext yields each entry with bf and next, which deleteByLocalIndex uses to
			// remove every entry missing from the kept selection.
			lock (this) {
				StringUtil str = _list, bf = null;
				int next = -1, rs;
				while (str != null) {
					rs = str.fetchNext(ref next, ref targStr, ref bf);
					if (rs == str.NullIndex)
						break;
					if (!ev.list.Contains(targStr)) {
						bf.deleteByLocalIndex(next, true);
						_listChanged = true;
					}
					str = bf;
				}
			}
		}
	}

}
