/*
 * Runs a web search for a keyword against the search entries stored under MovieSearchKey in the
 * config, and lets the user add entries or move them between an in-use list and a not-in-use list.
 * In each stored entry, a name and a URL or macro file path are joined by "☤", and the entries are
 * joined by "☣☣". exec records the keyword in a history and hands it to launchWebSeach_th on a
 * Threader worker. The worker fills the placeholders in each entry and then either runs the entry
 * as a macro file or opens it as a URL. Any dialog the worker needs is posted to _baseForm's UI
 * thread through execDlg_p1.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Runtime.InteropServices;
using Microsoft.Win32;

using TorveNix;
using KjFormClassNs;
using KjFormMultiSelectNs;

namespace RenvoTix
{
	/// <summary>
	/// custom search extension .. function class
	/// </summary>
	class Form1_customSearch
	{
#region CONST
        /// <summary>
        /// search エントリを保存する renvotix.ini のキー名
        /// </summary>
        private const string MovieSearchKey = "RenvoTix.MovieSearch.URL";
        /// <summary>
        /// 「未使用」エントリを保存する renvotix.ini のキー名
        /// </summary>
        private const string MovieSearchKey_notUse = "RenvoTix.MovieSearch.URL.unselected";
#endregion
#region definitions
		//---
		#region delegates
		//---
		//======================================
        //! 引数が１つのデリゲート  delegate(object p1);
        private delegate void DLG_p1(object p1);
		#endregion
#endregion
		#region variables
		//---
        /// <summary>
        /// Form1 オブジェクト
        /// </summary>
        Form1 _f1;
        /// <summary>
        /// invoke 呼び出しに使用するフォーム
        /// </summary>
        Form _baseForm;

		#endregion
		#region private common method
		//---
		/// <summary>
		/// log appender
		/// </summary>
		private void log(string mess) {
			// Logging is skipped silently when Form1 has no log, so these helpers can be called
			// before the log exists.
			if (_f1.Log==null) return;
			_f1.Log.wLog("[Form1_customSearch]"+mess);
		}
		/// <summary>
		/// Writes the "[!]" marker line first, then the full exception text on a second line when
		/// an exception is given.
		/// </summary>
		private void eLog(string str, Exception ex) {
			if (_f1.Log==null) return;
			_f1.Log.wLog("[!][Form1_customSearch]"+str);
			if (ex!=null) _f1.Log.wLog(" Exception Inf:"+ex.ToString());
		}
        #endregion
        #region constractor
		//---
		/// <summary>
		/// constractor
		/// </summary>
        /// <param name="f1">Form1呼出し元</param>
        /// <param name="baseForm">invoke を掛けるフォーム</param>
        public Form1_customSearch(Form1 f1, Form baseForm)
		{
			// _baseForm is both the target of BeginInvoke and the anchor for placing dialogs, so
			// it needs a created window handle before the worker thread posts to it.
			_f1 = f1;
            _baseForm = baseForm;
		}
        #endregion
        #region dlg
        /// <summary>
        /// Invoke を使い form の正しいスレッドを通して処理を実行する
        /// </summary>
        /// <param name="mDLG">実行する Invoke 先メソッド</param>
        /// <param name="p1">引数</param>
        /// <returns>OK:, NG:Exception ...</returns>
        private string execDlg_p1(DLG_p1 mDLG, object p1)
        {
            // BeginInvoke only queues the delegate on _baseForm's UI thread and returns at once,
            // so "OK:" means queued, not finished. Only exceptions raised while posting come back
            // as "NG: " plus the exception text.
            try
            {
                object[] prm = new object[1] { p1 };
                _baseForm.BeginInvoke(mDLG, prm);
            }
            catch (Exception e)
            {
                return "NG: " + e.ToString();
            }
            return "OK:";
        }
        #endregion
#region dlg public method

        /// <summary>
        /// launch_web_search 対象となる文字列を求める
        /// </summary>
        /// <param name="candi">candidateの文字列</param>
        /// <returns>String配列</returns>
        private StringUtil get_searchPictKeyword(string candi)
        {
            // Candidate order is the given text, then an empty item, then clipboard text, then the
            // saved history moved to the tail, then the two fixed names.
            StringUtil result = new StringUtil(null, 0);
            if (candi != null)
            {
                result.add(candi);
            }
            //
            result.put("");
            // Clipboard text is offered only when it is non-empty and shorter than 40 characters.
            // A 39-character copy is offered and a 40-character one is not.
            string str = KjFormCls.getClipboard("").String;
            if (KjString.notNOZLS(str) && str.Length < 40)
            {
                result.put(str);
            }
            //
            StringUtil regArr = _f1.Reg.getValues("search.pict.keyword");
            if (regArr != null)
            {
                regArr.deleteAllIfEmpty(7);
                result.moveFrom(regArr, ":TAIL:");
            }
            //
            result.put("Alphonse Mucha");
            result.put("Gustav Klimt");
            return result;
        }

        /// <summary>
        /// Web Search を行う
        /// </summary>
        /// <param name="str">文字列</param>
        public void exec(string str)
        {
            try
            {
                // Spaces, CR and LF are trimmed first. Text that is empty after trimming returns
                // before anything is recorded or launched.
                KjString orig = new KjString(str);
                orig.Trim(true, null, KjString.SpCrLfChars);
                if (orig.NOZLS) return;
                // The keyword joins the history before the search thread starts, so a failed
                // search still leaves it in the history. Exceptions here are swallowed.
                _f1.Reg.setAppend("search.pict.keyword", orig.String, false, 30);
                Threader.X tx = new Threader.X(launchWebSeach_th);
                object[] prm = new object[1] { orig.String };
                Threader th = new Threader(tx, prm);
                th.go();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Web search thread main
        /// </summary>
        /// <param name="prm">引数</param>
        private void launchWebSeach_th(object[] prm)
        {
        try {
            string str = prm[0] as string;
            string ME = "[launchWebSeach_th]["+str+"]";
            string encStr = null;
            // The config value is split on "☣☣" and empty pieces are dropped, so a missing key and
            // an empty value both leave defs empty.
            KjString strs = new KjString(_f1.Config.getValue_wM(MovieSearchKey, null));
            StringUtil defs = strs.split_byStr("☣☣");
            defs.deleteAllIfEmpty(7);
            // With no entries, the worker cannot open a dialog itself, so it posts
            // addNewEntryDialog to the UI thread and ends without searching.
            if (defs.Length < 1)
            {
                execDlg_p1(new DLG_p1(addNewEntryDialog), null);
                return;
            }
            for (; defs.Length>0; )
            {
                // Entries are taken from the front of defs. An empty one ends the loop early.
                KjString dmy = new KjString(defs.getTop(true));
                if (dmy.NOZLS) break;
                dmy.lastIndexOf(-1, 0, "☤", true);

                int pos;
                // Handles the "__SEARCH_KEY(enc)__" form, where enc names the text encoding. For
                // "q=__SEARCH_KEY(EUC-JP)__", pos=2, encTypePos=2+13=15, ")__" is found at 21,
                // matchEnd=24, and srcKey is the 22 characters "__SEARCH_KEY(EUC-JP)__".
                while ((pos=dmy.indexOf("__SEARCH_KEY(")) >= 0)
                {
                    int encTypePos = pos + "__SEARCH_KEY(".Length;
                    string encodeType = dmy.substringUntil(encTypePos, ")", null, false);
                    // When isNOZLS is true for the name between the parentheses, the default
                    // UrlEncode is used and the log reports UTF-8. Otherwise UrlEncodeX is called
                    // with that name.
                    if (KjString.isNOZLS(encodeType))
                    {
                        log(ME+" by UTF-8");
                        KjString tmp = new KjString(str);
                        encStr = tmp.UrlEncode(false, null);
                    }
                    else
                    {
                        KjString tmp = new KjString(str);
                        encStr = tmp.UrlEncodeX(encodeType, false, null, false, null);
                        log(ME+" encoded="+tmp.String+" encType="+encodeType);
                    }
                    int matchEnd = dmy.String.IndexOf(")__", encTypePos, StringComparison.Ordinal);
                    // With no closing ")__", only "__SEARCH_KEY(" itself is replaced. That
                    // occurrence still disappears, so the while loop moves on.
                    if (matchEnd < 0) matchEnd = encTypePos;
                    else matchEnd += ")__".Length;
                    string srcKey = dmy.substring(pos, matchEnd - pos, false);
                    log(ME+" srcKey="+srcKey+" encoded_str="+encStr);
                    dmy.Replace(srcKey, encStr, true);
                }
                // The bare "__SEARCH_KEY__" placeholder always gets the default UrlEncode.
                if (dmy.indexOf("__SEARCH_KEY__") >= 0)
                {
                    KjString tmp = new KjString(str);
                    encStr = tmp.UrlEncode(false, null);
                    dmy.Replace("__SEARCH_KEY__", encStr, true);
                }

                // If the filled-in string names an existing file, it runs as a macro and receives
                // the raw, unencoded keyword, not encStr.
                if (KjFile.Exists(dmy.String, true))
                {
                // Macro 動作
                    StringUtil inp = new StringUtil(null, 0);
                    inp.add(str);
                    launchWebSeach_macro(dmy.String, inp);
                }
                else
                {
                    _f1.Colors.execWebApp(dmy.String);
                    // Each URL launch is followed by a 5-second pause on this worker thread, so
                    // three URL entries add 15 seconds before the thread ends.
                    Thread.Sleep(5000);
                }
            }
        }
        catch (Exception e) {
            // An exception skips every remaining entry, because the catch wraps the whole loop.
            eLog("[launchWebSeach_th]", e);
        }
        }

        /// <summary>
        /// サーチマクロ
        /// </summary>
        /// <param name="macro_file">マクロファイル</param>
        /// <param name="inp">マクロに渡すパラメータ</param>
        private void launchWebSeach_macro(string macro_file, StringUtil inp)
        {
            // Downloader runs the macro with output under BaseDir\downLoad. Failures are only
            // logged, so the caller's loop continues with the next entry.
            string ME = "[launchWebSeach_macro]";
        try {
            log(ME + KjString.str_Enter + ", macro=" + macro_file);
            Downloader dw = new Downloader(inp, macro_file, _f1.Colors, _f1.PROXY, _f1.Log);
            dw.exec(_f1.BaseDir + @"\downLoad", _f1, _baseForm);
			log(ME+KjString.str_End);
         }
        catch (Exception e) {
            eLog(ME, e);
        }
		}

        /// <summary>
        /// add new search engine entry
        /// </summary>
        /// <param name="dummy">引数</param>
        public void addNewEntryDialog(object dummy)
        {
            KjInputForm d = new KjInputForm(_baseForm.Left + 10, _baseForm.Top + 10,
                "Web検索に使用する URL, またはマクロファイル を設定してください。",
                "Add New Entry: Web検索に使用するエントリの新規追加",
                _f1.Colors
            );
            StringUtil nameList = null;
            d.set_selectList(1, ref nameList, "Name: 検索エントリ名 (任意)", false);
            StringUtil entryList = new StringUtil(null, 0);
            entryList.add("http://");
            d.set_selectList(2, ref entryList, "URL: 検索に使用するURL (またはマクロファイル)", false);
            d.Obligatory = 3;
            d.set_browseMode(2, 'f', _f1.CtrlDir + @"\macro");
            //
            d.addEv_OnInputEnd(new KjInputForm.InputEndEventHandler(addNewEntryDialogEv));
            //
            d.HelpPage = _f1.HelpDir + @"\fileDownloadSearchMovieAddEntry.html";
            d.ShowDialog(_baseForm);
        }
		
		private void addNewEntryDialogEv(object s, InputEndEventArgs ev)
		{
			// The separator characters are replaced in user text so a name or URL cannot split the
			// stored list. For example, "A☣B" is stored as "A☆B" and "A☤B" as "A†B".
			if (!ev.result) return;
            // SearchEntry ini value
            string escapedName = ev.Select1.Replace("☣", "☆");
            escapedName = escapedName.Replace("☤", "†");
            string firstEntr = ev.Select2.Replace("☣", "☆");
            firstEntr = firstEntr.Replace("☤", "†");
            // Paths under BaseDir are stored relative to it with a {{ELVATO_HOME}} prefix. For
            // example, BaseDir\macro\a.txt becomes {{ELVATO_HOME}}\macro\a.txt.
            if (firstEntr.StartsWith(_f1.BaseDir + @"\", StringComparison.OrdinalIgnoreCase))
            {
                // Strips BaseDir and the following backslash before the prefix is added, so a path
                // such as BaseDir\macro\x.txt keeps only "macro\x.txt" after the prefix.
                firstEntr = firstEntr.Substring(_f1.BaseDir.Length + 1);
                firstEntr = @"{{ELVATO_HOME}}\" + firstEntr;
            }
            escapedName += "☤" + firstEntr;
            // The new entry goes at the end. For example, previous "X☤u1" plus new "Y☤u2" gives
            // "X☤u1☣☣Y☤u2", and the first entry ever is stored without a separator.
            string prev = _f1.Config.getValue_wM(MovieSearchKey, "");
            if (prev.Length > 0)
            {
                escapedName = prev + "☣☣" + escapedName;
            }
			_f1.ConfigEditor.replaceOneLine(MovieSearchKey, escapedName, true);
		}

		/// <summary>
		/// Removes the selected values from the not-in-use list. A multi-select result is split on
		/// ev.Separator first, and each value removes every exact match.
		/// </summary>
		private void deleteEntryDialogEv(object s, KjFormClassNs.SelectOkEventArgs ev)
		{
			string selected;
			StringUtil delList = new StringUtil(null, 0);
			if (ev.Separator != null) {
				delList.split_byString(ev.selectedValue, ev.Separator);
			} else {
				delList.add(ev.selectedValue);
			}
			if (delList.Length < 1) return;
			KjString strs = new KjString(_f1.Config.getValue_wM(MovieSearchKey_notUse, null));
			StringUtil lst = strs.split_byStr("☣☣");
			lst.deleteAllIfEmpty(7);
			while (delList.Length > 0) {
				// A null value ends the deletions. Whatever remains is joined with "☣☣" and
				// written back, even when that leaves the key empty.
				if ((selected = delList.getTop(true)) == null) break;
				lst.deleteALL_if(selected, StringUtil.cmpMode.exactMatch);
			}
			selected = lst.get_connectedValue("☣☣");
			_f1.ConfigEditor.replaceOneLine(MovieSearchKey_notUse, selected, true);
		}

		/// <summary>
		/// 検索用テキストを選択するエントリウィンドウを開く
		/// </summary>
		public void chooseEntryDialog()
		{
			// pol maps each entry's key to its raw stored text. In-use entries get their index
			// ORed with 0x40000000 so they never collide with not-in-use indices: in-use index 2
			// becomes key 0x40000002, while not-in-use index 2 stays 2.
			StringUtil pol = new StringUtil(null,0);
			string selected = null;
			int orgIndex;
			KjString strs;
			strs = new KjString(_f1.Config.getValue_wM(MovieSearchKey, null));
			StringUtil lst = strs.split_byStr("☣☣");
			lst.deleteAllIfEmpty(7);
			if (lst.Length > 0) {
				StringUtil next = null;
				int localIndex = -1;
				for (StringUtil s=lst; s!=null; s=next) {
					orgIndex = s.fetchNext(ref localIndex, ref selected, ref next);
					if (selected==null) break;
					pol.add(orgIndex|0x40000000, selected);
					// Only the displayed copy is decorated, for example "Name☤url" shows as "Name
					// (url)". The raw text stays in pol, so the decoration is never saved.
					selected = selected.Replace("☤","   (")+")";
					s.replaceOneByLocalIndex(localIndex, orgIndex|0x40000000, selected);
				}
			}
			strs = new KjString(_f1.Config.getValue_wM(MovieSearchKey_notUse, null));
			StringUtil lst2 = strs.split_byStr("☣☣");
			lst2.deleteAllIfEmpty(7);
			if (lst2.Length > 0) {
				StringUtil next = null;
				int localIndex = -1;
				for (StringUtil s=lst2; s!=null; s=next) {
					orgIndex = s.fetchNext(ref localIndex, ref selected, ref next);
					if (selected==null) break;
					pol.add(orgIndex, selected);
					selected = selected.Replace("☤","   (")+")";
					s.replaceOneByLocalIndex(localIndex, selected);
				}
			}
			// When neither list holds an entry, the add dialog opens directly instead of the
			// chooser.
			if (pol.Length < 1) {
				addNewEntryDialog(null);
				return;
			}

			//----
            KjMultiSelectForm d = new KjMultiSelectForm(_baseForm.Left + 10, _baseForm.Top + 10,
				"検索に使用するエントリを下に、使用しないエントリを上に移動させてください。",
				"Choose Web Search Entries: エントリ(Web検索先)の選択",
				_f1.Colors
			);
			// In-use entries start in the selected area and not-in-use entries in the source area.
			// pol travels to chooseEntryDialogEv through UserObject.
			d.WithIndexMode = true;
			d.DefaultIndex = -1;
			d.setSelectedAlready(lst);
			d.setSelectSource(lst2);
			d.addEv_OnMselectEnd(new KjMultiSelectForm.MselectEndEventHandler(chooseEntryDialogEv));
			d.UserObject = pol;
			d.Help = _f1.HelpDir+@"\textForm_search_selectSite.html";
			d.disableAdd_ifExists = true;
			d.selectOnly = true;
			//
			d.setButtonText(KjMultiSelectForm.ButtonId.Button1, "使用", "In Use: 使用するエントリを下のエリアに移動");
			d.setButtonText(KjMultiSelectForm.ButtonId.Button2, "未使用", "Not Use: 使用しないエントリを上のエリアに移動");
            d.Width = 640;
			d.ShowDialog(_baseForm);
		}
		/// <summary>
		/// The items left in ev.list become the in-use value, and those in ev.okiz become the
		/// not-in-use value. Each key is looked up in pol to recover the raw entry text. An item
		/// with no text, or with a key missing from pol, stops that list. Both config keys are
		/// rewritten, so an emptied area stores an empty string.
		/// </summary>
		private void chooseEntryDialogEv(object s, MselectEndEventArgs ev)
		{
			string selected = null;
			try {
				if (!ev.result) return;
				StringUtil pol = ev.UserObject as StringUtil;
				StringBuilder sb = new StringBuilder(128);
				StringBuilder sb2 = new StringBuilder(128);
				while (ev.isListExists) {
					int orgPos = ev.list.getTop(ref selected, true);
					if (selected==null || (selected=pol.get_Item(orgPos))==null) break;
					if (sb.Length > 0) sb.Append("☣☣");
					sb.Append(selected);
				}
				while (ev.isOkizExists) {
					int orgPos = ev.okiz.getTop(ref selected, true);
					if (selected==null || (selected=pol.get_Item(orgPos))==null) break;
					if (sb2.Length > 0) sb2.Append("☣☣");
					sb2.Append(selected);
				}
			//------
				_f1.ConfigEditor.replaceOneLine(MovieSearchKey, sb.ToString(), true);
				_f1.ConfigEditor.replaceOneLine(MovieSearchKey_notUse, sb2.ToString(), true);
			}
			catch (Exception e) {
				eLog("[chooseEntryDialogEv]", e);
			}
		}
#endregion
    }
}
