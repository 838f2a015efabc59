/*
 * Runs a macro file through one reused KjMacro and adds plug-in commands to it, such as Http-Get,
 * FormAnalyser, Popup, Reg and Img, which are dispatched by name prefix. exec runs the macro
 * either on the calling thread or on a Threader thread. exec_th_inside reads and prepares the
 * macro, registers the run under a process-wide id in the static Ids table, executes it, and
 * removes the id afterwards. While the macro runs, KjMacro calls back into macroPlugin for its
 * plug-in commands, and most handlers first check that their run's id is still in Ids, returning 3
 * (cancel) once cancelDownload has removed it. Handlers return 0 for success, 2 for failure and 3
 * for cancellation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Collections;
using TorveNix;
using KjTcpIp;
using PellaLin;
using KjFormClassNs;
using KjTemporaryTableNs;
using IWshRuntimeLibrary;

namespace KjMacroExNs {
	public partial class KjMacroEx {
		private const string Prefix_OK = "OK:";
		private StringUtil _input;//comm#M2=params
		private string _macro;
		private TripleStr _cookie;
		private KjMacro _mac;//毎回newしてた。1枠のみにして再利用してみる2007/11/20
		private StringUtil Config;
		private ColorPack Env;
		private KjTemporaryTable KTT;
		private ProxySet _PROXY;
		private DbgLog _log;//if(_log!=null)_log.close()はPserMain#closeに委ねる。
		/// <summary>
		/// Writes to the debug log only when one was supplied; a null log silently drops the
		/// message.
		/// </summary>
		private void log(string mess) {
			if(_log==null) return;
			_log.wLog("[KjMacroEx]"+mess);
		}
		private void eLog(string str) {
			if(_log==null) return;
			_log.wLog("[!][KjMacroEx]"+str);
		}
		private Hashtable _objTable=new Hashtable();
		private string _ferrari="☯☸☫☬♋☬";//コマンドの中にアプリに必用な値を隠す2007/5/27
		private object _inpWaitLocker=new object();
		private StringUtil _inpWaitId=new StringUtil((StringUtil)null,0);
		private LongUtil _inpWaitTicks=new LongUtil((LongUtil)null,0,-1L);
		private StringUtil _inpWaitRslt=new StringUtil((StringUtil)null,0);
		private bool DebugNow;
		private string _downloadDir;
		private Form _form;
		private webPageFormParams _fp;
		public DLG_endNotice mDLG_endNotice;
		public DLG_plugInCommEx mDLG_pInEx;
		private StringUtil _output;
		private KjMacro _mother;
		public MonitoredString Notice;
		/// <summary>
		/// Static counter shared by every instance; each run takes a new value from it in
		/// exec_th_inside, so ids stay distinct across concurrent macros.
		/// </summary>
		public static MonitoredInt Id=new MonitoredInt(0);
		/// <summary>
		/// Static map from run id to a two-element string array {text, status}. An id being present
		/// marks its run as live, so removing it is how a run is canceled. Every access below locks
		/// SyncRoot.
		/// </summary>
		public static Hashtable Ids=new Hashtable();
		private SSSutil _tagFindInfo;
		private MailAnalyze _mail;
		private FileSystemWatcher _fileWatcher;
		private object _fileWatcher_tableId;
		/// <summary>
		/// Stores the shared context and builds the single KjMacro for this instance. It registers
		/// macroPlugin as that macro's plug-in delegate, so plug-in commands issued by the macro
		/// reach the dispatcher below.
		/// </summary>
		public KjMacroEx(StringUtil input,string macro,StringUtil config,ColorPack env,
				KjTemporaryTable ktt,
				ProxySet pxy,DbgLog log) {
			_input=input;
			_macro=macro;
			Config=config;
			Env=env;
			KTT=ktt;
			_PROXY=pxy;
			_log=log;
			_mac=new KjMacro(Env.WorkDir,_log);
			_mac.mDLG_pIn=new KjMacro.DLG_plugInComm(macroPlugin);
		}
		/// <summary>
		/// When cft is true the macro runs synchronously and the real result string is returned.
		/// Otherwise it runs on a Threader thread, and the caller learns the outcome only through
		/// mDLG_endNotice and MacroOutput.
		/// </summary>
		public string exec(string downloadDir,Form form,bool cft) {
			string rslt;
			try {
				// These must be set before either path starts, because popups and downloads read
				// _form and _downloadDir during the run.
				_form=form;
				_downloadDir=downloadDir;
				if(cft) {
					rslt=exec_th_inside();
				} else {
					new Threader(new Threader.X(exec_th),new object[]{""}).go();
					rslt=KjString.OK_PREFIX;//Threader#goではこれの示す真値は値の妥当性であり終了状態では無い。
				}
			} catch(Exception ex) {
				rslt=KjString.NGEX_PREFIX+ex.ToString();
			}
			return rslt;
		}
		/// <summary>
		/// Thread entry for the asynchronous path; the result string is only logged, since nobody
		/// waits for it.
		/// </summary>
		private void exec_th(object[] prm_dummy) {
			string ss="[exec_th]";
			try {
				log(ss+KjString.str_Enter);
				string rslt=exec_th_inside();
				log(ss+KjString.str_End+", "+rslt);
			} catch(Exception ex) {
				eLog(ss+ex.ToString());
			}
		}
		public StringUtil MacroOutput {
			get {
				return _output;
			}
		}
		/// <summary>
		/// The steps must run in order: read the file, then prepare it, then register the id, then
		/// execute. A failure at either of the first two steps fills _output with a single message
		/// line, notifies with code 2 and returns before any id is taken.
		/// </summary>
		private string exec_th_inside() {
			string ss="[exec_th_inside]";
			try {
				log(ss+KjString.str_Enter);
				//filter
				if(!_mac.read_filterFile(_macro,null)) {
					_output=new StringUtil(null,0);
					_output.add("No file: "+_macro);
					if(mDLG_endNotice!=null) mDLG_endNotice(_macro,_output,2/*ERR*/);
					return KjString.NG_PREFIX+"NOFILE:"+_macro;
				}
				if(!_mac.prepare()) {
					_output=new StringUtil(null,0);
					_output.add("Bad Macro: "+_macro);
					if(mDLG_endNotice!=null) mDLG_endNotice(_macro,_output,2/*ERR*/);
					return KjString.NG_PREFIX+"BAD_MACRO:"+_macro;
				}
				int id=Id.readAndAdd(1);//init
				// The id must be in Ids before exec starts, because handlers treat a missing id as
				// cancellation and would otherwise abort immediately.
				set_IdTable(id,_mac.MacroFilenameShort+": Started","Run");
				int rslt;
				try {
					rslt=_mac.exec(id,_input,out _output);
				} finally {
					set_IdTable(id,null,null);//removeするだけ
				}
				// The raw result code is passed on, so the listener sees 2 for error, 3 for cancel
				// and any other value as completion.
				if(mDLG_endNotice!=null) mDLG_endNotice(_macro,_output,rslt);
				if(rslt==2/*NG*/) return KjString.NG_PREFIX+"EXEC_ERROR:";
				if(rslt==3/*Cancel*/) return KjString.NG_PREFIX+"CANCEL:";
				log(ss+KjString.str_End);
				return KjString.OK_PREFIX;
			} catch(Exception ex) {
				eLog(ss+ex.ToString());
				return KjString.NGEX_PREFIX+ex.ToString();
			}
		}
		/// <summary>
		/// Matches the command text against a case-insensitive prefix chain and returns the
		/// handler's code. Prefixes that end in ':' cannot shadow longer names, so "Popup:" never
		/// catches "Popup.Wide:".
		/// </summary>
		private int macroPlugin(KjMacro mother,string command) {
			string ss="[macroPlugin]";
			_mother=mother;
			KjString ks=new KjString(command);
			// Reduces the command to the part after its first colon before matching; the Ex: check
			// further down uses the untouched command instead.
			ks.useLatter(':');
			if(ks.StartsWith_igC("Http-Get:")) {
				return comm_httpGet(mother,ks);
			} else
			if(ks.StartsWith_igC("Http-Post:")){
				return comm_httpPost(mother,ks);
			} else
			if(ks.StartsWith_igC("HttpHeader.Default:")){
				return comm_httpHeaderDefault(mother,ks);
			} else
			if(ks.StartsWith_igC("CreateFormData:")){
				return comm_createFormData(mother,ks);
			} else
			if(ks.StartsWith_igC("Message:")){
				return comm_message(mother,ks);
			} else
			if(ks.StartsWith_igC("Popup:")){
				return comm_popup(mother,ks,PopupMessage.DispMode.None);
			} else
			if(ks.StartsWith_igC("Popup.Wide:")){
				return comm_popup(mother,ks,PopupMessage.DispMode.ExpandWColumn);
			} else
			if(ks.StartsWith_igC("Popup.WideWidth:")){
				return comm_popup(mother,ks,PopupMessage.DispMode.ExpandWidth);
			} else
			if(ks.StartsWith_igC("Popup2:")){
				return comm_popup2(mother,ks);
			} else
			if(ks.StartsWith_igC("SaveCookie:")){
				return comm_saveCookie(mother,ks);
			} else
			if(ks.StartsWith_igC("LoadCookie:")){
				return comm_loadCookie(mother,ks);
			} else
			if(ks.StartsWith_igC("FormAnalyser:")){
				return comm_formAnalyser(mother,ks);
			} else
			if(ks.StartsWith_igC("FormAnalyser.Delete:")){
				return comm_formAnalyserDelete(mother,ks);
			} else
			if(ks.StartsWith_igC("FormAnalyser.Set:")){
				return comm_formAnalyserSet(mother,ks,0);
			} else
			if(ks.StartsWith_igC("FormAnalyser.SetSelect:")){
				return comm_formAnalyserSet(mother,ks,1);
			} else
			if(ks.StartsWith_igC("FormAnalyser.AddTextInput:")){
				return comm_formAnalyserSet(mother,ks,2);
			} else
			if(ks.StartsWith_igC("FormAnalyser.AddFileInput:")){
				return comm_formAnalyserSet(mother,ks,3);
			} else
			if(ks.StartsWith_igC("FormAnalyser.Get:")){
				return comm_formAnalyserGet(mother,ks);
			} else
			if(ks.StartsWith_igC("FormAnalyser.SelectRadio:")){
				return comm_formAnalyserSelectRadio(mother,ks);
			} else
			if(ks.StartsWith_igC("FormAnalyser.GetUrlencoded:")){
				return comm_formAnalyserGetUrlencoded(mother,ks);
			} else
			if(ks.StartsWith_igC("FormAnalyser.GetMultipartFormData:")){
				return comm_formAnalyserGetMultipartFormData(mother,ks);
			} else
			if(ks.StartsWith_igC("FormAnalyser.GetGetMethodUrl:")){
				return comm_formAnalyserGetGetMethodUrl(mother,ks);
			} else
			if(ks.StartsWith_igC("FormAnalyser.FindFormByAttribute:")){
				return comm_formAnalyserFindFormByAttribute(mother,ks);
			} else
			if(ks.StartsWith_igC("TagFinder:")){
				return comm_tagFindGetIndex(mother,ks);
			} else
			if(ks.StartsWith_igC("TagFinder.GetValue:")){
				return comm_tagFindGetValue(mother,ks);
			} else
			if(ks.StartsWith_igC("UrlCombine:")){
				return comm_urlCombine(mother,ks);
			} else
			if(ks.StartsWith_igC("ReadPassw:")){
				return comm_readPassw(mother,ks);
			} else
			if(ks.StartsWith_igC("SetPassw:")){
				return comm_setPassw(mother,ks);
			} else
			if(ks.StartsWith_igC("SetPasswDialog:")){
				return comm_setPasswDialog(mother,ks);
			} else
			if(ks.StartsWith_igC("ResolveRelativeLink:")){
				return comm_resolveRelativeLink(mother,ks);
			} else
			if(ks.StartsWith_igC("ClearHtmlTags:")){
				return comm_clearHtmlTags(mother,ks);
			} else 
			if(ks.StartsWith_igC("SetClip:")){
				return comm_setClip(mother,ks);
			} else
			if(ks.StartsWith_igC("GetClip:")){
				return comm_getClip(mother,ks);
			} else 
			if(ks.StartsWith_igC("Reg.")) {
				if(ks.StartsWith_igC("Reg.GetBool:"))
					return comm_regGet(mother,ks,0);//bool形式で読み出し
				if(ks.StartsWith_igC("Reg.GetInt:") || ks.StartsWith_igC("Reg.GetLong:"))
					return comm_regGet(mother,ks,1);//long形式で読み出し
				if(ks.StartsWith_igC("Reg.GetStr:"))
					return comm_regGet(mother,ks,2);//文字列形式で読み出し
				if(ks.StartsWith_igC("Reg.GetStrings:"))
					return comm_regGet(mother,ks,3);//文字列の配列形式で読み出し
				if(ks.StartsWith_igC("Reg.SetBool:"))
					return comm_regSet(mother,ks,0);//bool形式で書き込み
				if(ks.StartsWith_igC("Reg.SetInt:") || ks.StartsWith_igC("Reg.SetLong:"))
					return comm_regSet(mother,ks,1);//long形式で書き込み
				if(ks.StartsWith_igC("Reg.SetStr:"))
					return comm_regSet(mother,ks,2);//文字列で書き込み
				if(ks.StartsWith_igC("Reg.AppendStr:"))
					return comm_regSet(mother,ks,3);//文字列を末尾に追記する形式で書き込み
				if(ks.StartsWith_igC("Reg.RemoveKey:"))
					return comm_regSet(mother,ks,100);//Key削除
				if(ks.StartsWith_igC("Reg.RemoveKey.StartsWith:"))
					return comm_regSet(mother,ks,101);//指定文字列で始まるKeyを削除
			} else
			if(ks.StartsWith_igC("Temporary.Set:")){
				return comm_temporaryHashtable(mother,ks,true);
			} else 
			if(ks.StartsWith_igC("Temporary.Get:")){
				return comm_temporaryHashtable(mother,ks,false);
			} else 
			if(ks.StartsWith_igC("Ftp.Upload:") || ks.StartsWith_igC("Ftp.Delete:") || ks.StartsWith_igC("Ftp.NLST:")) {
				return comm_ftpUpload(mother,ks);
			} else
			if(ks.StartsWith_igC("Ftp.List:")) {
				return comm_ftpList(mother,ks);
			} else
			if(ks.StartsWith_igC("ShowRss:")){
				return comm_showRss(mother,ks);
			} else
			if(ks.StartsWith_igC("Rijn.Decrypt:")) {
				return comm_rijnDecrypt(mother,ks,"JST");//JSTで固定
			} else
			if(ks.StartsWith_igC("Zip:")) {
				return comm_zip(mother,ks);
			} else
			if(ks.StartsWith_igC("Mail.Analyze:")) {
				return comm_mailAnalyze(mother,ks);
			} else
			if(ks.StartsWith_igC("launch:")) {
				return comm_launch(mother,ks);
			} else
			if(ks.StartsWith_igC("WshShell.Run.NoWait:")) {
				return command_wshShellRun_noWait(mother,ks);
			} else
			if(ks.StartsWith_igC("FindExecutable:")) {
				return comm_FindExecutable(mother,ks);
			} else
			if(ks.StartsWith_igC("InputForm:")) {
				return comm_inputForm(mother,ks);
			} else
			if(ks.StartsWith_igC("SelectForm:")) {
				return comm_selectForm(mother,ks);
			} else
			if(ks.StartsWith_igC("MessageBox:")) {
				return comm_kjMessageBox(mother,ks);
			} else
			if(ks.StartsWith_igC("InputForm.Wait:")) {
				return comm_inputFormWait(mother,ks);
			} else
			if(ks.StartsWith_igC("Html.convMetaToString:")) {
				return comm_html_convMetaToString(mother,ks);
			} else 
			if(ks.StartsWith_igC("Html.GetEncTypeString:")) {
				return comm_html_getEncTypeString(mother,ks);
			} else
			if(ks.StartsWith_igC("DeleteElement.NonNested:")) {
				return comm_deleteElement(mother,ks,false);
			} else
			if(ks.StartsWith_igC("DeleteElement.Single:")) {
				return comm_deleteElement(mother,ks,true);
			} else
			if(ks.StartsWith_igC("Img.")) {
				if(ks.StartsWith_igC("Img.savePartial:")) {
					return comm_img_savePartial(mother,ks);
				} else
				if(ks.StartsWith_igC("Img.FontSelect:")) {
					return comm_imgFontSelect(mother,ks);
				} else
				if(ks.StartsWith_igC("Img.Write:")) {
					return comm_imgWrite(mother,ks);
				} else
				if(ks.StartsWith_igC("Img.GetObject:")) {
					return comm_imgGetObject(mother,ks);
				} else
				if(ks.StartsWith_igC("Img.GetTransparentGif:")) {
					return comm_imgGetTransparentGif(mother,ks);
				} else
				if(ks.StartsWith_igC("Img.Draw:")) {
					return comm_imgDraw(mother,ks);
				} else
				if(ks.StartsWith_igC("Img.Connect.H:")) {
					return comm_imgConnect(mother,ks,true);
				} else
				if(ks.StartsWith_igC("Img.Connect.V:")) {
					return comm_imgConnect(mother,ks,false);
				} else
				if(ks.StartsWith_igC("Img.Info:")) {
					return comm_imgInfo(mother,ks);
				}
			} else
			if(ks.StartsWith_igC("DataSet.")) {
				if(ks.StartsWith_igC("DataSet.LoadTable")) {
					return comm_dataSet_tableLoad(mother,ks);
				} else
				if(ks.StartsWith_igC("DataSet.SaveTable")) {
					return comm_dataSet_tableSave(mother,ks);
				} else
				if(ks.StartsWith_igC("DataSet.Load")) {
					return comm_dataSet_saveLoad(mother,ks,false);
				} else
				if(ks.StartsWith_igC("DataSet.Save")) {
					return comm_dataSet_saveLoad(mother,ks,true);
				} else
				if(ks.StartsWith_igC("DataSet.Set")) {
					return comm_dataSet_setData(mother,ks);
				} else
				if(ks.StartsWith_igC("DataSet.Create")) {
					return comm_dataSet_create(mother,ks);
				}
			} else
			if(ks.StartsWith_igC("FileSystemWatcher:")) {
				return comm_fileSystemWatcher(mother,ks);
			} else
			if(ks.StartsWith_igC("IsIpv4AddressNumeric:")) {
				return comm_isIpv4Address(mother,ks);
			}
			// Commands starting with "Ex:" are handed to an external handler when one is attached;
			// without one, they are reported as unknown.
			if(mDLG_pInEx!=null && command.StartsWith("Ex:",StringComparison.OrdinalIgnoreCase))
				return mDLG_pInEx(_mac,command);
			mother.uLogError(ss+" Unknown command; "+ks.String);
			return 2;//NG
		}
		/// <summary>
		/// Flattens Ids into consecutive triples of text, id and status for a selector. For
		/// example, two runs 5 and 6 give six slots: text5, "5", "Run", text6, "6", "Run". It
		/// returns null when the table is empty.
		/// </summary>
		public static string[] get_idTableSelector() {
			string[] ss=null;
			try {
				int ii=0;
				lock(Ids.SyncRoot) {
					int twice=Ids.Count*3;
					if(twice<1) return null;
					ss=new string[twice];
					foreach(object obj in Ids.Keys) {
						int id=(int)obj;
						string[] its=null;
						try {
						its=(string[])Ids[id];
						} catch {
						}
						// Entries that are not string arrays are skipped, leaving null slots at
						// the end of the array.
						if(its!=null) {
							ss[ii]=its[0];
							ss[ii+1]=id.ToString();
							ss[ii+2]=its[1];
							ii=ii+3;
						}
					}
				}
				return ss;
			} catch {
			}
			return null;
		}
		/// <summary>
		/// Cancels a run by removing its id; that run's handlers see the missing id at their next
		/// check and return 3. Hashtable.Remove does not throw for an absent key, so an unknown id
		/// still yields the OK result.
		/// </summary>
		public static string cancelDownload(int id) {
			string rslt="OK:ID="+id+":";
			try {
				lock(Ids.SyncRoot) {
					try {
						Ids.Remove(id);//try
					} catch(Exception ex) {
						rslt=KjString.NG_PREFIX+"ID="+id+":"+ex.ToString();
					}
				}
			} catch(Exception ex) {
				rslt=KjString.NG_PREFIX+"ID="+id+":"+ex.ToString();
			}
			return rslt;
		}
		/// <summary>
		/// With url null, this only removes the entry; otherwise it replaces any existing entry
		/// with a fresh array.
		/// </summary>
		private bool set_IdTable(int id,string url,string status) {
			try {
				string[] ss=new string[]{url,status};//作り替え可能にするため、毎回作る
				lock(Ids.SyncRoot) {
					if(Ids.ContainsKey(id)) Ids.Remove(id);
					if(url==null) return true;
					Ids[id]=ss;//put
				}
				return true;
			} catch(Exception ex) {
				eLog("[set_IdTable]"+ex.ToString());
			}
			return false;
		}
		/// <summary>
		/// Unlike set_IdTable, this does nothing and returns false when the id is absent, so a run
		/// that has already been canceled is not put back into the table.
		/// </summary>
		private bool replace_IdTable(int id,string url,string status) {
			try {
				string[] ss=new string[]{url,status};
				lock(Ids.SyncRoot) {
					if(!Ids.ContainsKey(id)) return false;
					Ids.Remove(id);
					if(url==null) return true;
					Ids[id]=ss;//put
				}
				return true;
			} catch(Exception ex) {
				eLog("[replace_IdTable]"+ex.ToString());
			}
			return false;
		}
		/// <summary>
		/// A null result means the id is absent or not a string array; callers treat that as
		/// cancellation.
		/// </summary>
		private string[] read_IdTable(int id) {
			try {
			string[] ss=null;
			lock(Ids.SyncRoot) {
				try {
				ss=(string[])Ids[id];
				} catch {
				}
			}
			return ss;
			} catch(Exception ex) {
				eLog("[read_IdTable]"+ex.ToString());
			}
			return null;
		}
		/// <summary>
		/// Shared preamble for handlers. It checks for cancellation, parses the element values
		/// after the colon into tStr, and resolves the output variable named by O:result, falling
		/// back to O:rslt. It returns 0 even when neither key names a variable, so callers must
		/// test hkey_rslt for null themselves.
		/// </summary>
		public int get_hkey_rslt(KjMacro mother,KjString comm,string logKey,
				out TripleStr tStr,out object hkey_rslt,out KjMacro.varType rslt_vType) {
			tStr=null;
			hkey_rslt=null;
			// The out parameter must be assigned; int.MinValue serves as a marker for "no variable
			// type resolved".
			rslt_vType=unchecked((KjMacro.varType)int.MinValue);
			try {
				if(read_IdTable(mother.ExecId)==null) {
					mother.uLogError(logKey+" Canceled. ExecId="+mother.ExecId);
					return 3;//cancel
				}
				if(comm!=null && comm.useLatter(':')) {
					tStr=comm.get_elementValue_bsEsc(true);
				}
				if(tStr==null) {
					mother.uLogError(logKey+" ? "+comm.String);
					return 2;
				}
				string keyStr;
				if((keyStr=tStr.get2ndString_igC("O:result"))!=null) {
					hkey_rslt=mother.get_varHashkey(keyStr,out rslt_vType);
				}	
				if(hkey_rslt==null) {
					if((keyStr=tStr.get2ndString_igC("O:rslt"))!=null) {
						hkey_rslt=mother.get_varHashkey(keyStr,out rslt_vType);
					}	
				}
				return 0;
			} catch(Exception ex) {
				if(mother!=null) mother.uLogError(logKey+ex.ToString());
			}
			return 2;//NG
		}
		/// <summary>
		/// Logs the converted text and publishes it to Notice, so anything monitoring that string
		/// sees each message as it arrives.
		/// </summary>
		private int comm_message(KjMacro mother,KjString comm) {
			string ss="[comm_message][Id="+mother.ExecId+"]";
			if(read_IdTable(mother.ExecId)==null) {
				mother.uLogError(ss+" Canceled. ExecId="+mother.ExecId);
				return 3;//cancel
			}
			comm.useLatter(':');
			string val=mother.convToPlaneStr(comm.String,false);
			mother.uLog(ss+val);
			if(Notice!=null) Notice.Value=val;
			return 0;
		}
		/// <summary>
		/// The keyword-expanded path is used only when it names an existing file; otherwise the
		/// unexpanded text is launched. LappLoc.launch is tried first and KjGoProcess second. Every
		/// path except cancellation returns 0, whether or not either launch succeeded.
		/// </summary>
		private int comm_launch(KjMacro mother,KjString comm) {
			string ss="[comm_launch][Id="+mother.ExecId+"]";
			try {
				log(ss+KjString.str_Enter);
				if(read_IdTable(mother.ExecId)==null) {
					mother.uLogError(ss+" Canceled. ExecId="+mother.ExecId);
					return 3;//cancel
				}
				comm.useLatter(':');
				string val=mother.convToPlaneStr(comm.String,false);
				string app=KjLog.convert_Keywords(val);
				if(KjFile.Exists(app,false)) val=app;//名前に%があったときの不正動作への対処
				if(LappLoc.launch(Env,val)) return 0;
				KjGoProcess gop=new KjGoProcess();
				if(gop.goWithVerb(val,null)) return 0;
			} catch {
			}
			return 0;
		}
		/// <summary>
		/// This handler has no cancellation check. Run is called with waitOnReturn false, so it
		/// returns once the process has started, with a normal focused window. Exceptions are
		/// logged, and the handler still returns 0.
		/// </summary>
		private int command_wshShellRun_noWait(KjMacro mother,KjString comm) {
			string ss="[command_wshShellRun_noWait][Id="+mother.ExecId+"]";
			try {
				mother.uLog(ss+KjString.str_Enter);
				comm.useLatter(':');
				string com=mother.convToPlaneStr(comm.String,false);
				mother.uLog(ss+" command="+com);
				WshShell shell=new WshShellClass();
				object w=(int)WshWindowStyle.WshNormalFocus;
				object nowait=false;
				shell.Run(com,ref w,ref nowait);
				mother.uLog(ss+KjString.str_End);
				return 0;
			} catch(Exception ex) {
				mother.uLogError(ss+ex.ToString());
			}
			return 0;
		}
		/// <summary>
		/// Writes an executable path into the variable named by O:exe, which is required. With the
		/// Local flag it uses the application associated through ExtRel with the file and key,
		/// storing the argument string in O:arg. Without the flag it uses findExecutable.
		/// </summary>
		private int comm_FindExecutable(KjMacro mother,KjString comm) {
			string ss="[comm_FindExecutable][Id="+mother.ExecId+"]";
			try {
				log(ss+KjString.str_Enter);
				if(read_IdTable(mother.ExecId)==null) {
					mother.uLogError(ss+" Canceled. ExecId="+mother.ExecId);
					return 3;//cancel
				}
				TripleStr valStr=null;
				if(comm!=null && comm.useLatter(':')) {
					valStr=comm.get_elementValue_bsEsc(true);
				}
				if(valStr==null) {
					mother.uLogError(ss+" ? "+comm.String);
					return 2;
				}
				string keyStr=valStr.get2ndString_igC("O:exe");
				KjMacro.varType vType;
				object hkey=mother.get_varHashkey(keyStr,out vType);
				if(hkey==null) {
					mother.uLogError(ss+" ? O:exe= , "+comm.String);
					return 2;
				}
				string file=mother.get_filenameFullpath(valStr,true);
				mother.uLog(ss+" file="+file+", comm="+comm.String);
				if(mother.isFlagged(valStr,"Local")) {
					string key=mother.getStrValue(valStr,"key");
					string argStr;
					string local=Env.plMngr.ExtRel.getApplicationPath(file,key,out argStr);
					if(!KjFile.Exists(local,true)) {
						// When no associated application exists locally, the bundled ElvaToFlv.exe
						// is used for the file types it supports. Otherwise an empty path is
						// stored, so the macro can test for it.
						if(LappLoc.isSupported_byElvaToFlv(file)) {
							local=Application.StartupPath+"\\ElvaToFlv.exe";
							argStr="\""+file+"\"";
						} else {//万策尽きた
							local="";
						}
					}
					mother.setValue_fromString(local,hkey,vType);
					if(argStr==null) argStr="";
					mother.setValue_fromString(valStr,"O:arg",argStr);
				} else {
					KjString ks=new KjString(PellaLin.ExtRelations.findExecutable(file));
					// A found .lnk shortcut is replaced by its target path, but only when that
					// target exists; otherwise the .lnk path itself is stored.
					if(ks.EndsWith_igC(".lnk")) {
						WshShell shell=new WshShellClass();
						IWshShortcut shcut=(IWshShortcut)shell.CreateShortcut(ks.String);
						string linkingTo=shcut.TargetPath;
						if(KjFile.Exists(linkingTo,false)) ks.String=linkingTo;
					}
					if(!mother.setValue_fromString(ks.String,hkey,vType)) {
						mother.uLogError(ss+" ? setStringValue(), O:exe="+keyStr);
						return 2;
					}
				}
				log(ss+KjString.str_End);
				return 0;
			} catch(Exception ex) {
				mother.uLogError(ss+ex.ToString());
			}
			return 2;//NG
		}
		/// <summary>
		/// Shows a popup for 30 by default, or for the value given by a leading "#N;" prefix. For
		/// example, "#500;Done" shows "Done" with 500. Cancellation returns 3 and is logged only to
		/// the local log, and every other path returns 0.
		/// </summary>
		private int comm_popup(KjMacro mother,KjString comm,
				PopupMessage.DispMode optionalFlags) {
			string ss="[comm_popup][Id="+mother.ExecId+"]";
			try {
				log(ss+KjString.str_Enter);
				if(read_IdTable(mother.ExecId)==null) {
					eLog(ss+" Canceled. ExecId="+mother.ExecId);
					return 3;//cancel
				}
				int mSec=30;
				comm.useLatter(':');
				string val=mother.convToPlaneStr(comm.String,false);
				// The loop body always ends in break, so it runs at most once. The length check
				// requires at least something like "#5;x" before the prefix is parsed.
				while(val.Length>=4 && val[0]=='#') {
					KjString ks=new KjString(val.Substring(1));
					if(!ks.Divide(";","")) break;
					val=ks.DivLatter;
					ks.useFormer();
					ks.convertToInt32_hyper(ref mSec);
					break;
				}
				// ShrinkTime is always set; the caller's flags only add Wide or WideWidth
				// behaviour on top of it.
				PopupMessage.DispMode dm=PopupMessage.DispMode.ShrinkTime;
				dm|=optionalFlags;
				PopupMessage.execBy_DLG(_form,val,mSec,dm,Env);
				log(ss+KjString.str_End);
			} catch(Exception ex) {
				eLog(ss+ex.ToString());
			}
			return 0;
		}
	}
}
