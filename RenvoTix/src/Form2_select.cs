/*
 * Defines the event data sent when a selection is confirmed or cancelled, and runs a macro file
 * against text taken from a Form3 window. showMacroSelectDialog must run first: it stores the
 * history key and fetches the parameters before showing a non-modal dialog. selectMacroEv reads
 * the chosen macro and parameter type, re-fetches the parameters if the type changed, and starts
 * macroThread. macroThread runs Downloader and adds the macro to the history. dlg_endNotice posts
 * any output to the UI thread through Form1.execDlg_p3, where dlg_menu20_macro shows it in a new
 * Form3. These steps share state only through the _params, _params_type, _macroFile and _reg_key
 * fields.
 */
using System;
using System.Threading;
using System.Windows.Forms;


using TorveNix;
using KjFormClassNs;


namespace RenvoTix
{
#region event classes
//---
/// <summary>
/// 選択を通知するイベント情報
/// </summary>
public class Form2_SelectOkEventArgs : EventArgs
{
	protected string _selectedNode;		//!< 選択されたテキスト
	protected string _treeFullPath;		//!< 選択されたものの treeview 上のフルパス
	protected string _selectedDir;		//!< 選択されたテキストの属するフォルダ／ノードのパス
	protected object _userInfo;			//!< ユーザー情報
	/// <summary>
	/// Public and not set by this class's constructor, so it keeps its default until someone
	/// assigns it.
	/// </summary>
	public bool isCallUse;				//!< コールバックされた時に値が入る
		//
	public Form2_SelectOkEventArgs(string node, string treeFullPath, string dir, object userInf) {
		_selectedNode = node;
		_treeFullPath = treeFullPath;
		_selectedDir  = dir;
		_userInfo = userInf;
	}
	public string selectedNode
		{ get { return _selectedNode; } }
	public string selectedDir
		{ get { return _selectedDir; } }
	public string treeFullPath
		{ get { return _treeFullPath; } }
	public object userInfo
		{ get { return _userInfo; } }
}

/// <summary>
/// キャンセルを通知するイベント情報
/// </summary>
public class Form2_SelectCancelEventArgs : EventArgs
{
	public Form2_SelectCancelEventArgs() {}
}

#endregion

//==============================================================

/// <summary>
/// Macro 実行処理
/// </summary>
public class Form3_execMacro
{
	private Form1 _f1;
	private Form3 _f3;
	private DbgLog _log;
		//
	private string _macroDir;
	private string _reg_key;
	private StringUtil _params;
	/// <summary>
	/// Index into _paramTypePrefix, from 0 for "NoParams:" to 4 for "Body:".
	/// </summary>
	private int _params_type;
	private string _macroFile;

	private void log(string str) {
		if (_log==null) return;
		_log.wLog("[Form3_execMacro]"+str);
	}
	private void eLog(string str) {
		if (_log==null) return;
		_log.wLog("[!][Form3_execMacro]"+str);
	}
	//
	private string[] _paramTypePrefix = {
		"NoParams:", "OneLine:", "TempFile:", "Selected:", "Body:"
	};

	//
	public Form3_execMacro(Form1 f1, Form3 f3)
	{
		_f1 = f1;
		_f3 = f3;
		_log = f1.Log;
	}

	/// <summary>
	/// マクロファイルの場所と regKey を指定させる選択画面を出す
	/// </summary>
	public void showMacroSelectDialog(string macroDir, string reg_key)
	{
	string ME = "[showMacroSelectDialog]";
	try {
		_macroDir = macroDir;
		_reg_key = reg_key;

			// 常にパラメータを取得しておく
		int type;
		_params  = _f3.get_form3MacroParameterAuto(out type);
		// TempFile (2) is turned into Body (4), and the dialog does not list TempFile, so the
		// default selection always matches an offered item.
		if (type==2) type = 4;	// TempFile : では、ファイルを使うべきではない ... ので、Body: にしておく
		_params_type = type;

		KjInputForm d = new KjInputForm(_f3.Left+10, _f3.Top+10,
			"実行するマクロを選択してください",
			"Choose the Macro",
			_f1.Colors,
			"Form3_execMacro"
		);
		d.addEv_OnInputEnd( new KjInputForm.InputEndEventHandler(selectMacroEv) );
		StringUtil macroFileList = _f1.Reg.getValues(reg_key);
		if (macroFileList==null) {
			macroFileList = new StringUtil(null,0);
		}
		// The history list is extended with an empty item and a sample macro path before being
		// offered, and the chosen file must exist.
		macroFileList.add("");
		macroFileList.add(_f1.CtrlDir+@"\macro\【Sample】 liveSearchでイメージURLを収集.txt");
		d.set_selectList(1, ref macroFileList, "Macrofile: 実行するマクロファイル", false);
		d.set_browseMode(1, 'f', macroDir);
		d.set_fileFilter(1, "マクロファイル", "txt,macro,mcr");
		d.set_fileFilter(1, "All Files", "*");
		d.P_CheckMode[1] = KjInputForm.CheckFlags.File_mustExist;
		//
		StringUtil paramSelect = new StringUtil(null,0);
		paramSelect.add(_paramTypePrefix[0]+" パラメータ無しで起動");
		paramSelect.add(_paramTypePrefix[1]+" 選択文字列エリア (1行エリア)");
		paramSelect.add(_paramTypePrefix[3]+" 本文の選択範囲 (反転表示の部分)");
		paramSelect.add(_paramTypePrefix[4]+" 本文すべて");
		d.set_selectList(2, ref paramSelect, "Parameters: マクロパラメータ", true);
		// The default is the list item whose text matches the prefix of the current type, compared
		// ignoring case.
		d.set_selectDefault(2, _paramTypePrefix[_params_type],StringUtil.cmpMode.normalCmp_noCaseSense);
		//
		d.HelpPage = _f1.HelpDir+@"\textForm_macro.html";
		d.Obligatory = 3;
		d.Show(_f3);
	}
	catch (Exception ee) {
		eLog(ME+ee.ToString());
	}}
	
	private void selectMacroEv(object s, InputEndEventArgs ev)
	{
	string ME = "[selectMacroEv]";
	try {
		if (!ev.result) return;

		//-----
			// パラメーターを見直すかどうかの判断
		int type;
		// Finds the prefix the chosen item starts with. For example, "Selected: ..." gives type 3.
		// If no prefix matches, type ends at 5 and the parameters are kept. _params_type itself is
		// not updated.
		for(type=0; type<_paramTypePrefix.Length; type++) {
			if (ev.Select2.StartsWith(_paramTypePrefix[type], StringComparison.Ordinal)) break;
		}
		if (type!=_params_type && type<_paramTypePrefix.Length) {
			_params = _f3.get_form3MacroParameter(type);
		}
		//-----
			// さあ、マクロを開始

		_macroFile = ev.Select1;

		// A background thread does not keep the process alive on exit, and the lowest priority
		// keeps the macro from competing with the UI.
		Thread th = new Thread(new ThreadStart(macroThread)); 
		th.IsBackground = true;
		th.Priority = ThreadPriority.Lowest;
		th.Start();
	}
	catch (Exception e) {
		eLog(ME+e.ToString());
	}}
	
	private void macroThread()
	{
	string ME = "[macroThread]";
	try {
		log(ME+" Enter, _macroFile="+_macroFile);

		Downloader dw = new Downloader(_params, _macroFile, _f1.Colors, _f1.PROXY, _log);
		dw.Notice = _f1.DownloadNotice;
		dw.mDLG_endNotice = new Downloader.DLG_endNotice(dlg_endNotice);

		dw.exec(_f1.BaseDir+@"\downLoad", _f1, _f3);

		//-----
			// macro 実行が終わったということだから、履歴に登録

		_f1.Reg.setAppend(_reg_key, _macroFile, true, 64);
		log(ME+KjString.str_End);
	}
	catch (Exception e) {
		eLog(ME+e.ToString());
	}}
	
	//
	//----------------------------	
	//
	private void dlg_endNotice(string macroFile, StringUtil output, int endCode)
	{
		// Nothing is shown when there is no output or the joined lines are empty. Otherwise the
		// end code, text and file path are posted to the UI thread.
		if (output==null) return;

		string outputMess = output.get_connectedValue("\r\n", true);
		if (KjString.isNOZLS(outputMess)) return;

		object[] prm = new object[3] { endCode, outputMess, macroFile };
		_f1.execDlg_p3(new Form1.DLG_p3(dlg_menu20_macro), prm);
	}
	
	private void dlg_menu20_macro(object code, object str, object o_macrofile)
	{
	try {
		// End code 2 gives "Error", 3 gives "Canceled", and any other gives "Macro Executed",
		// followed by ": " and the file path. For example, code 3 with C:\m\a.txt gives "Canceled:
		// C:\m\a.txt".
		int c = (int)code;
		string title = "Macro Executed";
		string message = o_macrofile as string;
			//
		if (c==2) {
			title = "Error";
		} else if (c==3) {
			title = "Canceled";
		}

			// Macro 実行結果エリア 
		title += ": ";
		title += message;
		Form3 f3 = new Form3(_f3.Left+10, _f3.Top+10, _f1, true, false);
		Form3.OpenOptions options = Form3.OpenOptions.Hide_EnvButton;
			// 編集許可, LOG残し許可, その他は設定のまま
		f3.set_displayText(str as string, title, options);
		f3.set_textEditFile(true, null, null);
		//
		string[] fInf = KjFile.get_fInfStrings(message);
		// Elements 1 and 2 of get_fInfStrings, joined by a dot, name the macro in the guidance
		// title.
		f3.set_guidanceMessage(
			"マクロ「"+fInf[1]+"."+fInf[2]+"」の実行結果",
			"マクロ\r\n  "+message+"\r\nの実行結果を表示しています。",
			"[詳細]",
			"メッセージ詳細"
		);
		//
		f3.TopLevel = true;
		// The result window is owned by the source Form3. Any failure while building it is
		// ignored, so no output is shown.
		f3.Show(_f3);
	}
	catch {
	}
	}
}

//==============================================================
}
