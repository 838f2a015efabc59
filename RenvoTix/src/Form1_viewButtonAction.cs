/*
 * Decides how a mail's text/html body is shown when the View button is clicked: in a Form3 text
 * window, as an unmodified temporary HTML file opened through the external file association, or as
 * a copy with active content renamed away. A per-sender table of action modes is keyed by full
 * address or by "@"-prefixed key. It is static and shared by all instances, loaded lazily from a
 * tab-separated UTF-8 file and rewritten on each addition. When no mode applies and the
 * confirmation is not skipped, a selection dialog is shown. Its end event stores the choice and,
 * via a background thread and BeginInvoke, calls showContents back on the form's thread.
 */
using System;
using System.IO;
using System.Threading;
using System.Text.RegularExpressions;
using System.Windows.Forms;


namespace RenvoTix
{
	using TorveNix;
	using KjFormClassNs;

	/// <summary>
	/// viewButtonAction の動作部分。
	/// </summary>
	internal class Form1_viewButtonAction
	{
		/// <summary>
		/// Maps a sender key (full address or "@"-prefixed key) to an action-mode code such as
		/// "TextForm" or "WB/Safe+". It stays null until the first lookup or addition loads it.
		/// </summary>
		private static System.Collections.Hashtable _allowList=null;
		/// <summary>
		/// Guards every read and replacement of _allowList. Monitor locks are reentrant, so load
		/// and save may run inside an outer lock on the same object.
		/// </summary>
		private static object _allowListLocker=new Object();
		/// <summary>
		/// The {{ELVATO_HOME}} keyword is expanded by KjLog.convert_Keywords before saving.
		/// </summary>
		private static String _DumpFilename="{{ELVATO_HOME}}\\ctrl\\htmlMail_allowedAddress.bin";

		// working variables... okigaesibale (Copy)
		private Form             _form=null;
		/// <summary>
		/// Main form; owns _subForm3, the registry, the work and help directories and the skip flag
		/// for the confirmation dialog.
		/// </summary>
		private Form1            _f1=null;
		private TorveNix.DbgLog   _log=null;
		private int              _form3_x=0;
		private int              _form3_y=0;
		private System.Windows.Forms.TextBox _tBox1=null;
		/// <summary>
		/// Set on each click so that later dialog callbacks can rebuild the view without the
		/// original arguments.
		/// </summary>
		private String           _tBox4text=null;
		private String           _from_addr=null;
		/// <summary>
		/// Set only by the "Temporary" choice and passed to showContents as a forced mode. Nothing
		/// shown here clears it.
		/// </summary>
		private String           _temporaryActionMode=null;


		// log
		private void log(String str)
		{	if(_log==null) return;
			_log.wLog("[Form1_viewButtonAction]"+str);
		}
		/// <summary>
		/// The "[!]" prefix marks error lines in the same log as log().
		/// </summary>
		private void eLog(String str)
		{	if(_log==null) return;
			_log.wLog("[!][Form1_viewButtonAction]"+str);
		}

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="f1">メインフォーム</param>
		/// <param name="show_form">親フォーム（ダイアログ親）</param>
		/// <param name="form3_x">フォーム3位置 X</param>
		/// <param name="form3_y">フォーム3位置 Y</param>
		public Form1_viewButtonAction(Form1 f1, Form show_form, int form3_x, int form3_y)
		{	_f1=f1;
			_form=show_form;
			// A null log from the main form turns both log helpers into no-ops.
			_log=f1.Log;
			_form3_x=form3_x;
			_form3_y=form3_y;
		}


		public void viewVuttonClicked(String tBox4text, System.Windows.Forms.TextBox tBox1, String from_addr)
		{	String func="[viewVuttonClicked]";
			try
			{	log(func+KjString.str_Enter);
				// Auto-reload of any previous Form3 is disabled, and the form is dropped before a
				// new one is made. A failure in disable_autoReload is ignored.
				if(_f1._subForm3!=null) { try { _f1._subForm3.disable_autoReload(); } catch{} }
				_f1._subForm3=null;
				_tBox4text=tBox4text;
				_tBox1=tBox1;
				_from_addr=from_addr;
				// If tBox4text names an existing file, that file opens in Form3 with editing
				// enabled, and the html-mode checks are skipped.
				if(KjFile.Exists(ref tBox4text, true))
				{	_f1._subForm3=new Form3(_form3_x,_form3_y,_f1, true, true);
					_f1._subForm3.TopLevel=true;
					_f1._subForm3.set_textEditFile(true, tBox4text, null);
					_f1._subForm3.set_displayText(null, tBox4text, true);
					_f1._subForm3.tBox1Goto(tBox1.SelectedText);
					_f1._subForm3.createPipe(Form3.PipeMode.Open);
					_f1._subForm3.Show();
					return;
				}
				// With the text/html option off, the plain text form is used without consulting
				// the sender table.
				if(_f1.textHtmlRadioButtonChecked==false)
				{	actionMode_textForm();
					return;
				}
				// Unless the user chose to skip confirmation, the dialog decides. Its end event
				// later calls showContents, so this method returns here.
				if(_f1.TexthtmlConfirmDialog_skipMode==false)
				{	selectActionDialog(true, from_addr);
					return;
				}
				// Skip mode: the mode comes from the sender table or the registry default.
				showContents(null);
				log(func+KjString.str_End);
			}
			catch(Exception ex) { eLog(func+ex.ToString()); }
		}
		/// <summary>
		/// プロセルピナで開く（標準）
		/// </summary>
		private void actionMode_textForm()
		{	String func="[actionMode_textForm]";
			try
			{	log(func+KjString.str_Enter);
				// Shows the raw contents of _tBox1 and moves to its current selection, without any
				// HTML processing.
				_f1._subForm3=new Form3(_form3_x,_form3_y,_f1, true, true);
				_f1._subForm3.TopLevel=true;
				_f1._subForm3.set_displayText(_tBox1.Text, _tBox4text, false);
				_f1._subForm3.tBox1Goto(_tBox1.SelectedText);
				_f1._subForm3.createPipe(Form3.PipeMode.Open);
				_f1._subForm3.Show();
				log(func+KjString.str_End);
			}
			catch(Exception ex) { eLog(func+ex.ToString()); }
		}
		/// <summary>
		/// ブラウザで開く
		/// </summary>
		/// <param name="html_src">表示するHTMLデータ</param>
		private void actionMode_webBrowser(String html_src)
		{	try
			{	// encTypeGuess は使う or NG -- Change HTML ENCODING if META TAG Exists.
				// UTF-8 and code page 65001 are the defaults; get_encTypeGuess may replace both
				// with what the HTML declares.
				String m_charset="UTF-8";
				int m_encCode=65001;
				KjLog.get_encTypeGuess(html_src, ref m_charset, ref m_encCode);
				// The guessed charset becomes part of the temporary file name, and the file is
				// written in that same charset.
				KjLog tfile=new KjLog(_f1.WorkDir, "tmp.charset_"+m_charset, 0, "htm");
				tfile.writeText_open(m_charset, false, "\r\n", false);
				tfile.writeText_noCRLF(html_src);
				tfile.Close();
				// When no external association opens the file, the association editor for "htm" is
				// shown instead.
				if(_f1.Colors.plMngr.ExtRel.exec(tfile.FileName)==false)
				{	new ElvaTo_editExtRel(_form, _f1, "htm", tfile.FileName);
				}
				// The temporary file is handed to the trasher with 10000 as its delay argument.
				_f1._trasher.trashIt(tfile.FileName, 10000);
			}
			catch(Exception ex) { eLog("[actionMode_webBrowser]"+ex.ToString()); }
		}
		/// <summary>
		/// コンテンツを表示する
		/// </summary>
		/// <param name="precede">アクションモードを強制。null なら登録内容から決定</param>
		private void showContents(String precede)
		{	try
			{	// ViewボタンのアクションモードをWhitelistから取り出す
				String whole_mode;
				String address;
				String action_mode=precede;
				// Runs at most once. A forced mode skips it. Otherwise a listed sender's mode is
				// used, and on any "NG:" result the registry default applies, falling back to
				// "TextForm".
				while(action_mode==null)
				{	whole_mode=getActionMode(_from_addr, out address, out action_mode);
					if(whole_mode.StartsWith("OK:")) break;
					action_mode=_f1.Reg.getString("viewButtonAction.dialog.action", "TextForm");
					break;
				}
				// プロセルピナで開く場合
				if(action_mode.Equals("TextForm"))
				{	actionMode_textForm();
					return;
				}
				// ベースになる text/html を選択する
				TorveNix.KjString htmlText=new TorveNix.KjString(_tBox1.Text);
				// When the header separator line is present, only the text after it is treated as
				// the HTML source.
				if(htmlText.Divide("======= [Headers] =======\r\n", ""))
				{	htmlText.useLatter();
				}
				// WebBrowser で開く場合
				if(action_mode.Equals("WB/Unsafe")) // 要注意!!
				{	actionMode_webBrowser(htmlText.String);
					return;
				}
				// Order matters here. "script" and "embed" are first renamed wherever they occur
				// inside a tag; the regex pass then prefixes any remaining active tag names and
				// event attributes; the iframe loops rename whatever iframe spellings are still
				// left.
				String srcStr=htmlText.String;
				replaceTagInside_igC(ref srcStr, "script", "tpircs");
				replaceTagInside_igC(ref srcStr, "embed", "debme");
				srcStr=neutralizeActiveContent(srcStr);
				htmlText.String=srcStr;
				// iframe にはスペースや改行を含む記法がある
				for(int i=0;i<KjString.SpCrLfChars.Length;i++)
				{	htmlText.ReplaceAll_igC(
						"<iframe"+KjString.SpCrLfChars[i].ToString(),
						"<emarfi"+KjString.SpCrLfChars[i].ToString());
				}
				// Closing tags get the same treatment, once for each whitespace or line-break
				// character in SpCrLfChars.
				for(int i=0;i<KjString.SpCrLfChars.Length;i++)
				{	htmlText.ReplaceAll_igC(
						"</iframe"+KjString.SpCrLfChars[i].ToString(),
						"</emarfi"+KjString.SpCrLfChars[i].ToString());
				}
				// 高機能 WebBrowser で開く場合（スクリプトと img タグを削除する）
				if(action_mode.Equals("WB/Safe+"))
				{	for(int i=0;i<KjString.SpCrLfChars.Length;i++)
					{	htmlText.ReplaceAll_igC(
							"<img"+KjString.SpCrLfChars[i].ToString(),
							"<gmi"+KjString.SpCrLfChars[i].ToString());
					}
					// WB/Safe+ also renames img and link tags. WB/Safe skips this block and keeps
					// images.
					for(int i=0;i<KjString.SpCrLfChars.Length;i++)
					{	htmlText.ReplaceAll_igC(
							"<link"+KjString.SpCrLfChars[i].ToString(),
							"<knil"+KjString.SpCrLfChars[i].ToString());
					}
					// Renaming background and color attributes inside tags removes the sender's
					// styling colors and background images.
					srcStr=htmlText.String;
					replaceTagInside_igC(ref srcStr, "background", "dnuorgkcab");
					replaceTagInside_igC(ref srcStr, "color", "roloc");
					htmlText.String=srcStr;
				}
				// 高機能 WebBrowser で開く
				actionMode_webBrowser(htmlText.String);
			}
			catch {}
		}
		// 動的タグ名とイベント属性を無効化する
		private static string neutralizeActiveContent(string src)
		{	src=Regex.Replace(src, @"<(/?)(script|iframe|frame|object|embed|applet)\b", "<$1x-$2", RegexOptions.IgnoreCase);
			// The lookbehind requires "on" to follow whitespace, "/" or a quote within an open
			// tag, with "=" after the letters. For example, <a onclick="x"> becomes <a
			// x-onclick="x">, while text such as "online" outside a tag is untouched.
			src=Regex.Replace(src, @"(?<=<[^>]*[\s/""'])on(?=[a-z]+\s*=)", "x-on", RegexOptions.IgnoreCase);
			return src;
		}
		/// <returns>置換した数, -1 ERR</returns>
		public int replaceTagInside_igC(ref string src, string oldStr, string newStr)
		{	int nc=0;
			try
			{	if(KjString.isNOZLS(oldStr)) return -1;
				var result=new System.Text.StringBuilder();
				int last=0;
				while(true)
				{	int idx=src.IndexOf(oldStr, last, StringComparison.OrdinalIgnoreCase);
					if(idx<0)
					{	// 末尾断片の final
						result.Append(src.Substring(last));
						break;
					}
					// tag内判定（直近の < と > が示している。） src[last...idx] が余剰分
					int lt=src.LastIndexOf('<', idx);
					int gt=src.LastIndexOf('>', idx);
					if(lt>=0 && lt>gt)
					{	// tag 内で検出された NG
						int diff=idx-last;
						result.Append(src.Substring(last, diff));
						if(newStr!=null) result.Append(newStr);
						nc++;
						last=idx+oldStr.Length;
						continue;
					}
					// tag 外はそのまま残す
					int diff2=idx-last+oldStr.Length;
					result.Append(src.Substring(last, diff2));
					last=idx+oldStr.Length;
				}
				// src is only reassigned after a complete pass. On an exception src keeps its old
				// value and -1 is returned.
				src=result.ToString();
				return nc;
			} catch {}
			return -1;
		}
		// 表示方法の選択ダイアログ表示
		public String selectActionDialog(bool andShow, string from_addr)
		{	String func="[selectActionDialog]";
			try
			{	log(func+KjString.str_Enter);
				String m_mode;
				String actionMode=null;
				String registed_address=null;
				m_mode=getActionMode(from_addr, out registed_address, out actionMode);
				// For an unlisted sender, the dialog preselects the registry default, which may be
				// null.
				if(m_mode.StartsWith("NG:"))
				{	actionMode=_f1.Reg.getString("viewButtonAction.dialog.action", null);
				}
				KjInputForm selectAction_dialog=new KjInputForm(_form.Left + 10, _form.Top + 10,
					"text/htmlをViewボタンで表示する方法を設定します。",
					"Show text/html Contents",
					_f1.Colors, "viewButtonAction.dialog.location");
				StringUtil lst1=new StringUtil(null, 0);
				lst1.add("TextForm: 『プロセルピナ』テキストフォームで表示");
				lst1.add("WB/Safe+: "+"Webブラウザで表示 (スクリプトと画像は削除)");
				lst1.add("WB/Safe: "+"Webブラウザで表示 (スクリプトは削除、画像は表示)");
				lst1.add("WB/Unsafe: "+"Webブラウザで表示 (スクリプト・画像の削除なし)");
				// The text before the first ':' in each entry is the mode code that
				// selectActionDialog_Ev stores.
				selectAction_dialog.set_selectList(1, ref lst1, "Action: Viewボタンでのアクション", true);
				selectAction_dialog.set_toolTip_label(1, "Select Action");
				// 対象メールアドレス
				StringUtil lst2=new StringUtil(null, 0);
				// The address that actually matched (full or "@" form) is offered first, so
				// confirming it updates that entry.
				if(registed_address!=null) { lst2.add(registed_address); }
				lst2.add("ALL: 全ての発信者 (個別に指定されている場合を除く)");
				lst2.add("Temporary: 今回だけ一時的に上記の方法で表示");
				lst2.add("");
				if(from_addr!=null)
				{	lst2.Contains_nM(from_addr, StringUtil.opMode.AFTER_NC);
					KjString m_tmp=new KjString(from_addr);
					if(m_tmp.useLatter('@')) { lst2.Contains_nM("@"+m_tmp.String, StringUtil.opMode.AFTER_NC); }
				}
				lst2.add("");
				lst2.add("music-store@amazon.com");
				lst2.add("@amazon.com");
				selectAction_dialog.set_selectList(2, ref lst2, "Target: 上記動作の対象となる発信者", false);
				// Preselects the entry that begins with the current mode followed by ':'.
				if(actionMode!=null)
				{	selectAction_dialog.set_selectDefault(1, actionMode+":", StringUtil.cmpMode.BEFORE);
				}
				selectAction_dialog.set_checkBox1("次回から、この確認を省略", false, 0, null);
				// イベント
				if(andShow) selectAction_dialog.UserInt0=1; else selectAction_dialog.UserInt0=0;
				selectAction_dialog.UserStr0=from_addr;
				selectAction_dialog.addEv_OnInputEnd(selectActionDialog_Ev);
				selectAction_dialog.Obligatory=3;
				// ヘルプが存在すれば設定する。
				String m_hp=_f1.HelpDir+"\\viewTexthtmlContents.html";
				if(KjFile.Exists(ref m_hp, true)) selectAction_dialog.HelpPage=m_hp;
				// show
				selectAction_dialog.Show(_form);
				log(func+KjString.str_End);
				return "OK:";
			} catch(Exception ex) { eLog(func+ex.ToString()); return "NG:"+ex.ToString(); }
		}
		/// <summary>
		/// Does nothing when the dialog is cancelled. Otherwise it saves the skip flag and stores
		/// the chosen mode. ALL sets the registry default, Temporary sets the instance field, and
		/// any other target text becomes a sender-table key.
		/// </summary>
		private void selectActionDialog_Ev(object s, InputEndEventArgs ev)
		{	try
			{	if(ev.result==false) return;
				if(ev.check1==1) _f1.TexthtmlConfirmDialog_skipMode=true;
				else _f1.TexthtmlConfirmDialog_skipMode=false;
				// "WB/Safe: Webブラウザで…" is reduced to the code "WB/Safe" here.
				KjString x1=new KjString(ev.Select1);
				x1.useFormer(':');
				if(ev.Select2.StartsWith("ALL:"))
				{	_f1.Reg.setString("viewButtonAction.dialog.action", x1.String);
				}
				else if(ev.Select2.StartsWith("Temporary:"))
				{	_temporaryActionMode=x1.String;
				}
				else
				{	addTo_allowList(ev.Select2, x1.String);
				}
				// Display runs on a background thread so that this event handler can return before
				// showContents runs.
				if(ev.UserInt0==1)
				{	Thread m_thread;
					m_thread=new Thread(nextAction_showContents_th);
					if(m_thread==null) return;
					m_thread.IsBackground=true;
					m_thread.Start();
				}
			} catch {}
		}
		/// <summary>
		/// Queues the delegate on the form's UI thread without waiting. Only failures to queue are
		/// reported as "NG:".
		/// </summary>
		private String execDlg(DLG_p0 mDLG)
		{	try { _form.BeginInvoke(mDLG); } catch(Exception ex) { return "NG: "+ex.ToString(); }
			return "OK:";
		}
		private delegate void DLG_p0();

		// Thread to nextAction_ShowContents
		private void nextAction_showContents_th()
		{	try
			{	System.Threading.Thread.Sleep(100);
				execDlg(dlg_nextAction_showContents);
			} catch {}
		}
		/// <summary>
		/// Passing _temporaryActionMode forces that mode; when it is null, showContents looks up
		/// the sender again.
		/// </summary>
		private void dlg_nextAction_showContents()
		{	try
			{	showContents(_temporaryActionMode);
			} catch {}
		}

		// 発信者毎の表示モードキャッシュのファイル入出力
		// (load: ファイルが存在しない場合は新規作成)
		private static string load_allowList(string dumpfile)
		{	try
			{	if(KjFile.Exists(ref dumpfile, true)==false)
				{	lock(_allowListLocker) { _allowList=new System.Collections.Hashtable(); }
					// A missing file yields an empty table, so lookups then report "not listed"
					// rather than failing.
					return "OK:New:";
				}
				StreamReader s=null;
				try
				{	s=new StreamReader(dumpfile, System.Text.Encoding.UTF8);
					System.Collections.Hashtable table=new System.Collections.Hashtable();
					String line;
					// Each line holds a key, a tab, then the mode. Lines without a tab are
					// skipped.
					while((line=s.ReadLine())!=null)
					{	int tab=line.IndexOf('\t');
						if(tab<0) continue;
						// If a key appears twice, the later line wins.
						table[line.Substring(0, tab)]=line.Substring(tab+1);
					}
					lock(_allowListLocker) { _allowList=table; }
				}
				catch { _allowList=null; }
				try { s.Close(); } catch {}
				// A read failure is reported as "OK:New:" with an empty table, not as an error.
				if(_allowList!=null) return "OK:File:";			// OpenSuccess
				lock(_allowListLocker) { _allowList=new System.Collections.Hashtable(); }
				return "OK:New:"; 									// Read failed
			}
			catch(Exception ex) { return "NG:"+ex.ToString(); }
		}
		private static string save_allowList(string dumpfile)
		{	try
			{	dumpfile=KjLog.convert_Keywords(dumpfile);
				// backup
				KjFile.Rename(dumpfile, dumpfile+".bak", true);
				// The previous file is kept as .bak before the table is written fresh.
				KjFile.Delete(dumpfile);
				// create file
				String err=null;
				StreamWriter s=null;
				try
				{	s=new StreamWriter(dumpfile, false, System.Text.Encoding.UTF8);
					// The table is written under the lock so that it cannot change during
					// enumeration.
					lock(_allowListLocker)
					{	foreach(System.Collections.DictionaryEntry entry in _allowList)
						{	s.WriteLine(entry.Key+"\t"+entry.Value);
						}
					}
				}
				catch(Exception ex) { err=ex.ToString(); }
				try { s.Close(); } catch {}
				if(err!=null) return "NG:"+err;
				return "OK:";
			}
			catch(Exception ex) { return "NG:"+ex.ToString(); }
		}
		/// <summary>
		/// Looks up the exact address first, then the "@" key built from the text that
		/// useLatter('@') leaves. registed_address reports which key matched. A null or empty
		/// address ends in "NG:".
		/// </summary>
		private static string getActionMode(string from_address, out string registed_address, out string actionMode)
		{	actionMode=null;
			registed_address=null;
			try
			{	string s=_getActionMode(from_address, out actionMode);
				if(s.StartsWith("OK:"))
				{	registed_address=from_address;
					return s;
				}
				// An address that is already an "@" key has no broader key to try.
				if(from_address[0]=='@') return "NG:";
				KjString vAdd=new KjString(from_address);
				if(vAdd.useLatter('@')==false) return "NG:";
				s=_getActionMode("@"+vAdd.String, out actionMode);
				if(s.StartsWith("OK:"))
				{	registed_address="@"+vAdd.String;
					return s;
				}
				return s;
			}
			catch {}
			return "NG:";
		}
		/// <summary>
		/// Loads the table on first use. A listed key holding a non-string or null value counts as
		/// "NG: null".
		/// </summary>
		private static string _getActionMode(string from_address, out string actionMode)
		{	actionMode=null;
			try
			{	lock(_allowListLocker)
				{	if(_allowList==null)
					{	string s=load_allowList(_DumpFilename);
						if(s.StartsWith("NG:")) return s;
					}
					if(_allowList.Contains(from_address))
					{	actionMode=_allowList[from_address] as string;
						if(actionMode==null) return "NG: null";
						return "OK:";
					}
					return "NG: Not Listed in "+_allowList.Count+" items, "+from_address;
				}
			} catch(Exception ex) { return "NG:"+ex.ToString(); }
		}
		/// <summary>
		/// 表示モードキャッシュにエントリを追加
		/// </summary>
		private static string addTo_allowList(string from_address, string actionMode)
		{	try
			{	string err;
				// Loading, replacing and saving happen under one lock, so concurrent additions
				// cannot interleave.
				lock(_allowListLocker)
				{	if(_allowList==null)
					{	string s=load_allowList(_DumpFilename);
						if(s.StartsWith("NG:")) return s;
					}
					// 追加処理
					if(_allowList.Contains(from_address)) _allowList.Remove(from_address);
					err="";
					try
					{	_allowList.Add(from_address, actionMode);
						// The save result is appended to the "OK:" message, so a failed save still
						// returns a string starting with "OK: Add".
						err=save_allowList(_DumpFilename);
					}
					catch(Exception ex) { return "NG:"+ex.ToString(); }
					return "OK: Add "+from_address+", "+err;
				}
			} catch(Exception ex) { return "NG:"+ex.ToString(); }
		}



		// text/html 表示時のヘルプ確認ダイアログ
		public void textHtmlRadioButton_showHelpYesNoDialog()
		{	try
			{	KjMessageBox dlg2=new KjMessageBox(
					_form.Left + 10, _form.Top + 10, _f1.Colors,
					"yesno",
					"HTMLメール(text/html)を表示しています。",
					"このメールには text/html のパートが含まれています。"
					+ "関連するヘルプを表示する場合は Yes を選択してください。", null, null,
					"ヘルプを表示しますか？");
				// The handler runs when the user answers; ShowDialog blocks until then.
				dlg2.addEv_OnMessageConf(showHelpYesNoDialog_Ev);
				dlg2.TopLevel=true;
				dlg2.use_checkBox1("次からこのメッセージを表示しない", false);
				dlg2.ShowDialog(_form);
			}
			catch {}
		}
		/// <summary>
		/// A ticked check box sets the registry flag "textHtml.radioButton.checked.skipHelp" to
		/// true, whatever the answer. Yes opens the help page through the file association, or the
		/// association editor if that fails.
		/// </summary>
		private void showHelpYesNoDialog_Ev(object sender, MessageConfEventArgs e)
		{	try
			{	if(e.checkBox1==1)
				{	string x="textHtml.radioButton.checked.skipHelp";
					_f1.Reg.setBool(x, true);
				}
				if(e.isYes==false) return;
				string m_filename=_f1.HelpDir+"\\viewTexthtmlContents.html";
				if(_f1.Colors.plMngr.ExtRel.exec(m_filename)==false)
				{	new ElvaTo_editExtRel(_form, _f1, "htm", m_filename);
				}
			} catch {}
		}
	}
}
