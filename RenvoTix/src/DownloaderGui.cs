/*
 * Drives the download-macro feature: it builds an input dialog, checks what the user entered and
 * hands it to a Downloader. executeDownloadMacro starts a background thread that passes the URL
 * back through Form1.execDlg_p1, which leads to dlg_executeDownloadMacro; that opens the dialog
 * from getDialog. When the dialog closes, downloadGui_Ev validates the URL, picks a macro file and
 * runs it, and the Downloader reports the result through dlg_endNotice. URL, option and macro-file
 * histories are kept in _f1.Reg as lists joined by VoString. Separate entry points cancel a
 * running macro or open a status window that polls Downloader's id table.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace RenvoTix {
using TorveNix;
using KjFormClassNs;
using AntiAdNs;

internal class DownloaderGui {
	//##DbgLog
	private void log (string str){if(_log==null){return;}_log.wLog("[DownloaderGui]" +str);}
	private void eLog (string str){if(_log==null){return;}_log.wLog("[!][DownloaderGui]" +str);}

	/// <summary>
	/// Separator used to join and split the stored history lists; changing it makes histories saved
	/// earlier unreadable.
	/// </summary>
	string VoString="ƔƔ";

	//***************************************
	//フィールド
	//***************************************
	private Form1 _f1;
	private Form _form;
	private TorveNix.DbgLog _log;

	//***************************************
	//初期化
	//***************************************
	//[ctor]
	public DownloaderGui(Form1 f1,Form baseForm){
		_f1 = f1;
		_form = baseForm;
		_log = f1.Log;
	}

	//ガード付きでdownload macro を起動する
	public void executeDownloadMacro(string targetUrl){
	 try {
		// Starts a low-priority background thread, which only hands the URL back to Form1 to build
		// the dialog. Each thread carries the URL it was started with.
		Thread th = new Thread(new ParameterizedThreadStart(executeDownloadMacro_th));
		if(th != null){
			th.IsBackground = true;
			th.Priority = ThreadPriority.Lowest;
			th.Start(targetUrl);
		}
	 } catch {}
	}

	private void executeDownloadMacro_th(object targetUrl){
	 try {
		Thread.Sleep(0);
		_f1.execDlg_p1(new Form1.DLG_p1(dlg_executeDownloadMacro), targetUrl);
	 } catch {}
	}

	private void dlg_executeDownloadMacro(object o_targetUrl){
	 try {
		string targetUrl = o_targetUrl as string;
		// Stops early, with a popup, when the macro folder can't be reached, because both the
		// dialog's browse mode and the macro lookup depend on it.
		if(!KjDir.Exists(DownloadMacroDir,true)){
			PopupMessage pm = new PopupMessage(
				_form.Left+10, _form.Top+10,
				"!フォルダ「"+DownloadMacroDir+"」にアクセスできません",
				30,_f1.Colors);
			pm.ShowDialog(_form);
			return;
		}

   		KjInputForm fm = getDialog(targetUrl);
		//指定したFormの位置を設定する
		fm.Left = _form.Left - 10;
		fm.Top = _form.Top - 10;
		fm.set_autoClose(90000);
		fm.HelpPage = _f1.HelpDir + "\\fileDownload.html";

		fm.Show(_form);
	 } catch {}
	}

	/// <summary>
	/// download macro ダイヤログのための InputForm を生成する
	/// </summary>
	/// <param name="targetUrl">ダイヤログのデフォルトとしたいターゲットURL</param>
	/// <returns>生成したInputForm</returns>
	private KjInputForm getDialog(string targetUrl){
		KjInputForm fm = new KjInputForm(-1,-1,
				"指定したURLの オブジェクト(テキスト、"
				+"画像、動画などのファイル) をダウンロードします。\r\n"
				+"(詳しくは右の [Help] をクリック)",
				"Download the Object of URL",_f1.Colors,"downloaderGui");

		//[Url]
		StringUtil  sel1 = new StringUtil(); //Url
		if(targetUrl!=null){
			sel1.add( targetUrl);
		}else{
			sel1.add("http://");
		}
		StringUtil sel1_cand = getUrlCandidate();
		if(sel1_cand.Length>0){
			sel1.moveFrom( sel1_cand);
		}
		fm.set_selectList(1,ref sel1,"URL: ダウンロードURL",false);

		//[Options]
		StringUtil sel2 = new StringUtil(); //options
		sel2.add("");
		// When there is no option history, two sample entries are offered after the leading empty
		// entry.
		StringUtil sel2_cand = getOptionCandidate();
		if(sel2_cand.Length>0){
			sel2.moveFrom( sel2_cand);
		}else{
			sel2.add("password");
			sel2.add("option1;;option2;;option3");
		}
		fm.set_selectList(2,ref sel2,"Options: オプション(\";;\"区切り)",false);

		//[Macro File]
		StringUtil sel3 = new StringUtil(); //macro file
		// Order of the macro list: the macro matched to the URL if one exists, then an empty entry
		// (automatic selection), the AntiLink entry, then the history. downloadGui_Ev recognises
		// the AntiLink choice by its "AntiLink " prefix.
		string mac = getDownloadMacroFile(targetUrl);
		if(KjString.notNOZLS(mac)){
			sel3.add(mac);
		}
		sel3.add(""); //ALL
		sel3.add("AntiLink (画像収集)");
		StringUtil sel3_cand = getMacroCandidate();
		if(sel3_cand.Length>0){
			sel3.moveFrom( sel3_cand);
		}
		fm.set_browseMode(3,'f',DownloadMacroDir);
		fm.set_fileFilter(3,"Macro files","txt,macro,dat");
		fm.set_fileFilter(3,"All files","*");
		fm.set_toolTip_label(3,"未指定時は自動選択になります");
		fm.set_selectList(3,ref sel3,"Macro File: 使用するマクロファイル",false);
		fm.add_onChageAction(3,"^s:", "AntiLink (", 2, "vis:off/");
		fm.add_onChageAction(3,"ALL", "*", 2, "vis:on/");
		fm.Obligatory = 1;

		//register event-listener
		fm.addEv_OnInputEnd(new KjInputForm.InputEndEventHandler(downloadGui_Ev));
		fm.TopLevel = true;
		fm.TopMost = true;
		return fm;
	}
	
	//formにマクロフォルダを調べさせるため
	private string DownloadMacroDir{
		get{return _f1.BaseDir + "\\downloadMacro";}
	}
	
	//指定したURLに最も適したマクロを downloadMacro(ダウンロードマクロ格納)フォルダから探す
	public string getDownloadMacroFile(string url){
		string b="[getDownloadMacroFile]";
		string trg =null;
		//url を操作しやすいように変換する
		//① http(s)://を切る
		//②最後の : より右側を切る
		//③ /は右から切って左側のドメインを検索する
		KjString name = new KjString(url);
		name.Trim(null,KjString.SpCrLfChars);
		name.useFormer('?'); //検索があっても途中で切る(2013/02/05fix)
		int poi=name.indexOf("://");
		if(poi<0){return null;} //http(s)ではない
		//s が2個以上ついている場合もある
		poi = name.indexOf("://",poi+3);
		if(poi>0){name.substring(0,poi,true);}
		// After this conversion ':' and '/' show up as the full-width '：' and '／', which is why
		// the loop and LastDivide test for those characters.
		name.String =KjString.FilenameCharsConvert(name.String, 2);

		//ドメインを右から切りながら検索する
		while(! name.EndsWith_ssC("：／")){
			//試行
			trg =DownloadMacroDir + "\\" + name.String + ".txt";
			log(b+" Checking " + trg);
			if(KjFile.Exists(trg,true)){
				return trg;
			}
			trg = null;
			//地域切りを行う
			if(!name.LastDivide("／", null)){
				break;
			}
			name.useFormer();
		}
		//ドメイン公式名を試し、ダメならnullを返却
		string forMat = AntiAd.convUrl(url);
		trg=DownloadMacroDir + "\\$ " + forMat + ".txt";
		if(KjFile.Exists(trg,true)){
			return trg;
		}
		return null;
	}

	//inputform の EventListenerメソッド
	private void downloadGui_Ev(object s,InputEndEventArgs ev){
		string b="[downloadGui_Ev]";
	 try {
		log(b+KjString.str_Enter);
		// A false result means the dialog was closed without confirming, so nothing runs and
		// nothing is stored.
		if(ev.result==false){return;}

		//パラメタ検査
		string sel1;
		sel1 = ev.Select1;
		string inputUrl;
		// The trim also removes the ideographic space U+3000, which is common in Japanese input.
		inputUrl = sel1.Trim(new char[] {' ','\t','\u3000','\r','\n'});
		if(!inputUrl.StartsWith("http://",StringComparison.OrdinalIgnoreCase)
		  && !inputUrl.StartsWith("https://",StringComparison.OrdinalIgnoreCase)
		){
		  	//当方の親切設定(h が取れていても適切に補う)
		  	if(inputUrl.StartsWith("ttp://",StringComparison.OrdinalIgnoreCase)){
				inputUrl = "h"+inputUrl;
			}else{
				PopupMessage pm = new PopupMessage(_form.Left+10, _form.Top+10,
					"Bad URL: " +inputUrl,30,_f1.Colors);
				pm.ShowDialog(_form);
				return;
			}
		}
		// The URL is stored only after it has passed validation, so rejected input never enters
		// the history.
		addUrlCandidate(inputUrl);

		//AntiLink
		if(KjString.StartsWith_ssC(ev.Select3, 0, "AntiLink ")){
				Form1_antiLinkWrapper ALwp = new Form1_antiLinkWrapper(_f1,_form,true,false);
				ALwp.exec(inputUrl);
				log( b+KjString.str_End);
				return;
		}

		//一つの macro の決定
		string macroFile = null;

		//パスで存在確認
		if(KjFile.Exists(ev.Select3,true)){
			// A full path chosen in the dialog wins. Otherwise, including the empty "automatic"
			// entry, the macro is looked up from the URL.
			macroFile = ev.Select3;
		}else{
			//ファイル名で macro を指定された
			macroFile = getDownloadMacroFile(inputUrl);
		}
		if(!KjFile.Exists(macroFile,true)){
			// Fallback chain: the chosen or looked-up macro, then default.txt, then a newly
			// written default.txt. Only when all three fail is the user told and the run
			// abandoned.
			macroFile = DownloadMacroDir + "\\default.txt"; //デフォルトのものに切り替え
			if(!KjFile.Exists(macroFile,true)){ //デフォルトのものもない
				if(!creareDefault(macroFile)){ //居なければ作成を試みる
					PopupMessage pm = new PopupMessage(_form.Left+10, _form.Top+10,
					 "!Macro File is Not Found in " +DownloadMacroDir,30,_f1.Colors);
					pm.ShowDialog(_form);
					log( b+KjString.str_End);
					return;
				}
			}
		}else{
			// A macro is recorded in the history only when the chosen or looked-up file exists,
			// never when default.txt is used.
			addMacroCandidate(macroFile);
		}

		//パラメタを macro の引数の形式に変換する
		StringUtil parms = new StringUtil(); //parameters
		// Parameter 0 is always the URL, which the generated default macro reads as input[0].
		// Options follow in order; for example "password;;x" gives [url, "password", "x"].
		parms.add( inputUrl);
		KjString optionString = new KjString(ev.Select2);
		if(optionString.not_NOZLS){
			addOptionCandidate(ev.Select2);
			StringUtil opts = optionString.split_byStr(";;");
			while(opts.Length>0){
				string op;
				if((op=opts.getTop(true))==null){
					break;
				}
				parms.add(op);
			}
		}
		//macro を実行する
		Downloader dl = new Downloader(parms,macroFile,_f1.Colors,_f1.PROXY,_f1.Log);
		dl.Notice =	_f1.DownloadNotice;
		dl.mDLG_endNotice = new Downloader.DLG_endNotice(dlg_endNotice);
		dl.exec(_f1.BaseDir + "\\downLoad", _f1,_form);
		log( b+KjString.str_End);
	 } catch(Exception exc) {eLog(b+exc.ToString());}
	}

	/// <summary>
	/// endCode 2 shows an error popup and 3 a cancel popup. Any other code shows the macro output,
	/// joined with CRLF, in a fading popup, and only if that output is not empty.
	/// </summary>
	private void dlg_endNotice(string macroFile, StringUtil output,int endCode){
	 try {
		//返却値
			if(endCode==2){
				PopupMessage.execBy_DLG(_form,"!Exec Error: "+macroFile, 30,
					PopupMessage.DispMode.OKbutton_AlertColor,_f1.Colors);
				return;
			}else if(endCode==3){
				PopupMessage.execBy_DLG(_form,"Exec Canceled: "+macroFile, 8,
					PopupMessage.DispMode.OKbutton_AlertColor,_f1.Colors);
				return;
			}
			string text = output.get_connectedValue("\r\n");
			if(KjString.notNOZLS(text)){
				PopupMessage.execBy_DLG(_form,text, 20,
					PopupMessage.DispMode.alwaysUpdateAndFadeoutMode,_f1.Colors);
			}
	 } catch {}

	}

	/// <summary>
	/// Returns false when the file can't be opened for writing. The macro written fetches input[0]
	/// over HTTP and puts the binary result.
	/// </summary>
	private bool creareDefault(string macFile){
		KjLog kj = new KjLog(macFile,true);
		if(!kj.writeText_openAfresh("UTF-8",true)){
			return false;
		}
		kj.writeText_one(":Start {");
		kj.writeText_one(" set: str[1]=input[0];");
		kj.writeText_one(" Ex:Http-Get: url=str[1] o:bin=str[2];");
		kj.writeText_one(" put: value=str[2];");
		kj.writeText_one(" end:");
		kj.writeText_one(" }");
		kj.Close();
		return true;
	}

	//url の記憶
	private void addUrlCandidate(string opt_str){
		string key = "filedownload.Url";
		StringUtil st = getUrlCandidate();
		//同じものを消す(2013/04/01 _reg はkjfrom式に改良されたので この連結文字列の処理は冗長)
		st.deleteALL_if(opt_str,StringUtil.cmpMode.strictMatch);
		string val =st.get_connectedValue(VoString);
		val = opt_str + VoString + val;
		_f1.Reg.setString(key,val);
	}
	
	private StringUtil getUrlCandidate(){
		string key = "filedownload.Url";
		KjString ks= new KjString(_f1.Reg.getString(key, ""));
		StringUtil st =ks.split_byStr(VoString);
		//size を制限する
		string trash=null;
		int tcode=0;
		// Trims from the tail, which drops the oldest entries: 20 URLs are kept, 40 options and 20
		// macro files.
		while(st.Length>20){
			st.getTail(true,ref trash,ref tcode);
		}
		return st;
	}

	//オプションの記憶
	private void addOptionCandidate(string opt_str){
		string key = "filedownload.options";
		StringUtil st = getOptionCandidate();
		//同じものを消す(2013/04/01 _reg はkjfrom式に改良されたので この連結文字列の処理は冗長)
		st.deleteALL_if(opt_str,StringUtil.cmpMode.strictMatch);
		string val =st.get_connectedValue(VoString);
		val = opt_str + VoString + val;
		_f1.Reg.setString(key,val);
	}

	private StringUtil getOptionCandidate(){
		string key = "filedownload.options";
		KjString ks= new KjString(_f1.Reg.getString(key, ""));
		StringUtil st =ks.split_byStr(VoString);
		//size を制限する
		string trash=null;
		int tcode=0;
		while(st.Length>40){
			st.getTail(true,ref trash,ref tcode);
		}
		return st;
	}

	//マクロ選択肢の記憶
	private void addMacroCandidate(string opt_str){
		string key = "filedownload.macrofiles";
		StringUtil st = getMacroCandidate();
		//同じものを消す(2013/04/01 _reg はkjfrom式に改良されたので この連結文字列の処理は冗長)
		st.deleteALL_if(opt_str,StringUtil.cmpMode.strictMatch);
		string val =st.get_connectedValue(VoString);
		val = opt_str + VoString + val;
		_f1.Reg.setString(key,val);
	}

	private StringUtil getMacroCandidate(){
		string key = "filedownload.macrofiles";
		KjString ks= new KjString(_f1.Reg.getString(key, ""));
		StringUtil st =ks.split_byStr(VoString);
		//size を制限する
		string trash=null;
		int tcode=0;
		while(st.Length>20){
			st.getTail(true,ref trash,ref tcode);
		}
		return st;
	}
	
	//実行中のダウンロードマクロをキャンセルする
	public void cancelDownloadMacro(){
		// A null result means no macro is running. Otherwise the selector list comes from
		// Downloader's id table.
		string[] forSelect = Downloader.get_idTableSelector();
		if(forSelect==null){
			KjFormClassNs.PopupMessage.execBy_DLG(_form,
				"実行中のダウンロードマクロはありません",
				10,PopupMessage.DispMode.OKbutton_AlertColor, _f1.Colors);
			return;
		}
		KjSelectForm fm = new KjSelectForm(_form.Left+10, _form.Top+10, _f1.Colors,
				forSelect,0,
				"実行中のダウンロードマクロを中断します (選択して OKボタン で中断)",
				"DlCancel");
		fm.addEv_OnSelectOk(new KjSelectForm.SelectOkEventHandler(cancelMacro_Ev));
		fm.TopLevel = true;
		fm.ShowDialog(_form);
	}

	private void cancelMacro_Ev(object s, SelectOkEventArgs ev){
		string b = "[cancelMacro_Ev]";
		if(_f1.DebugNow){log(b+KjString.str_Enter);}
		int ticket = -1;
		// The selected value is read as the ticket id. If it can't be parsed, ticket stays -1 and
		// nothing is cancelled.
		KjString.convToInteger32(ev.selectedValue,ref ticket);
		if(ticket<0){return;}
		string res = Downloader.cancelDownload(ticket);
		// Downloader.cancelDownload reports failure with an "NG:" prefix; other results are only
		// logged in debug mode.
		if(res.StartsWith("NG:")){
			if(_f1.DebugNow){eLog(b+res);
			MessageBox.Show(_form,res,b);
			}
		}else{
			if(_f1.DebugNow){log(b+res);}
		}
	}
	
	//ダウンロードマクロの実行状況を開く
	public void showDownloadMacroStatus(){
		string b = "[showDownloadMacroStatus]";
	 try {
		log(b+KjString.str_Enter);
		Form3 fm = new Form3(-1,-1,_f1,true,false);
		fm.TopLevel = true;
		fm.set_displayText("","ダウンロードマクロ実行状況",Form3.OpenOptions.MainTextbox_Nowrap);
		fm.createPipe(Form3.PipeMode.Open);
		fm.DisplayWaitMsec = 1500;
		fm.setDispMode_browserButton(false,false);
		fm.mDLG_updateText = new Form3.DLG_updateText(dlg_updateDownloadmacroStatus);
		fm.Show();
		log(b+KjString.str_End);
	 } catch(Exception exc) {eLog(b+exc.ToString());}
	}
	
	/// <summary>
	/// Called by Form3 to refresh its text: it clears the pipe and writes a fresh snapshot.
	/// Returning false reports a failure.
	/// </summary>
	private bool dlg_updateDownloadmacroStatus(StringUtil pipe,object info){
		string b = "[dlg_updateDownloadmacroStatus]";
	 try {
		pipe.deleteALL_wM();
		string[] forSelect = Downloader.get_idTableSelector();
		if(forSelect==null){
			pipe.add(1,"実行中のダウンロードマクロはありません。 ("+ KjTime.convTicksToString(-1,"*") +")");
			return true;
		}
		int cnt;
		System.Text.StringBuilder sb = new System.Text.StringBuilder();
		// The selector array is read in triples: name, id and a third field. The id is padded to
		// three digits, so "7" becomes "[Id=007]".
		for(cnt=0; cnt<forSelect.Length; cnt += 3){
			sb.Append("[Id=");
			sb.Append( forSelect[cnt+1].PadLeft(3,'0'));
			sb.Append("]  ");
			sb.Append(forSelect[cnt]);
			sb.Append("  ");
			sb.Append(forSelect[cnt+2]);
			sb.Append("\r\n");
		}
		pipe.add(1,sb.ToString());
		return true;
	 } catch(Exception exc) {eLog(b+exc.ToString());}
	 return false;
	}
}
}
