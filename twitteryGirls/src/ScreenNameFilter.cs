/*
 * Keeps per-tab and all-tab filter tables that map a screen name or keyword either to an empty
 * value, which hides the post, or to a tab name, which shows new posts in that tab. Dialog methods
 * gather candidates from selected text, the clipboard, the selected post, recent rows and registry
 * lists, then show a multi-select form or a two-field input form. Their end handlers rebuild or
 * edit a table, hand it to _f1.TwTabManager and write it to disk with BinaryFormatter. Move-to-tab
 * edits run on a Threader thread and hold the table's SyncRoot while they change and save it. At
 * startup load_tabFilter reads each tab's .bin and .tx.bin files back through a binder that
 * accepts only a few core types. Page id 0 stands for the all-tab tables, which are saved under a
 * null tab name.
 */
using System;
using System.Reflection;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using System.Collections;
using TorveNix;
using KjFormClassNs;
using KjFormMultiSelectNs;

namespace twitteryGirls
{
	//スクリーンネームフィルタ
	public class ScreenNameFilter
	{
	//スクリーンネーム拡張はv6.23で追加
		private twGirlsForm _f1;
		/// <summary>
		/// Folder that holds the per-tab filter files. The constructor sets it to the
		/// screenNameFilter subfolder, or to TwitDir itself when that folder check fails.
		/// </summary>
		private string _filterDir;
		private DbgLog  _log;//v7.27
		public string FilterDir{get{return _filterDir;}}
		public DbgLog Log{get{return _log;}}//v7.27

		/// <summary>
		/// Writes only when the constructor found a log on _f1, so nothing is written if that log
		/// was null. Each entry gets the class tag.
		/// </summary>
		private void log(string mess)
		{
			if(_log==null) return;//v7.27
			_log.wLog("[ScreenNameFilter]" + mess);
		}

		/// <summary>
		/// Same as log but with the [!] marker. Every catch block calls it, so failures are
		/// recorded while callers just receive null or false.
		/// </summary>
		private void eLog(string str)
		{//エラーメッセージ登録
			if(_log==null) return;//v7.27
			_log.wLog("[!][ScreenNameFilter]" + str);
		}

		/// <summary>
		/// Characters stripped from both ends of keyword entries in timelineFilterKeywEv. Trim
		/// touches only the ends, so '#tag.' becomes 'tag' while 'a.b' keeps its inner dot.
		/// </summary>
		public static char[] TrimCharsForScrname = {
	            ' ', '\t', '　', (char)0xA0/*Nbsp*/, '\r', '\n', '\u200E',
	            '@',':','#','/','.',',','$','%','&','?','*','\\',';',
	            '(',')','<','>','{','}','[',']','`','\'','"'
	        };

		//キーワード候補表示の区切り
		public string moveTweetByKeyw_separator="   (※";

		//候補抽出の対象
		public enum SnAddMode : int
		{
			/// <summary>
			/// Bit flags tested with &amp; in getScreenName_fromSelectedTweet, each enabling one
			/// field of the selected post. ALL is 1|2|4|8 = 15, so it reads every source.
			/// </summary>
			None=0,
			User=1,
			MyAccount=2,
			Reply=4,
			Retweet=8,
			ALL=15,
		}

		//フィルタファイル復元時に許可する型
		private sealed class FilterFileBinder : SerializationBinder
		{
			/// <summary>
			/// BinaryFormatter calls this for every type named in the stream. Only the four
			/// mscorlib types a saved table can hold (Hashtable, string, object, object[]) map to a
			/// Type. Any other type throws, and load_filterFile catches that and returns null.
			/// </summary>
			public override Type BindToType(string assemblyName,string typeName)
			{
				// StartsWith is used because a full assembly name carries version, culture and key
				// details after 'mscorlib'.
				if(assemblyName!=null && assemblyName.StartsWith("mscorlib", StringComparison.Ordinal)){
					if(typeName=="System.Collections.Hashtable") return typeof(Hashtable);
					if(typeName=="System.String") return typeof(string);
					if(typeName=="System.Object") return typeof(object);
					if(typeName=="System.Object[]") return typeof(object[]);
				}
				throw new SerializationException("Type not allowed: " + typeName);
			}
		}

		//スクリーンネームフィルタ初期化
		public ScreenNameFilter(twGirlsForm f1)
		{
			// _log is copied once here, so log and eLog stay silent for the life of this object if
			// _f1 had no log at construction.
			_f1=f1;
			_log=f1.Log;//v7.27
			log("[Constructor]");

			//スクリーンネームフィルタディレクトリ設定
			_filterDir=f1.TwitDir + @"\screenNameFilter";
			// If this check fails, per-tab files are stored directly in TwitDir, next to the
			// all-tab snFilter.bin and txFilter.bin that the save methods always write there.
			if(!KjDir.Exists(_filterDir,true)){
				_filterDir=f1.TwitDir;
			}
			log("[Constructor] _filterDir="+_filterDir);
		}

//■ファイルから復元

		//バイナリデータのファイル→変換データ
		private Hashtable load_filterFile(string fname)
		{
			string errTtl="[load_filterFile]";
			FileStream fs=null;//catch内で使うので外で定義
			try{
				if(twGirlsForm.DebugNow){
					log(errTtl + KjString.str_Enter + ", fname=" + fname);
				}
				// An empty name returns null without touching the disk, and every caller treats
				// null as no filter.
				if(string.IsNullOrEmpty(fname)){
					eLog(errTtl + " fname NOZLS");
					return null;
				}

				//以下で復元
				BinaryFormatter bf=new BinaryFormatter();
				// With the binder set before Deserialize, every type in the stream must be
				// resolved through FilterFileBinder.
				bf.Binder=new FilterFileBinder();
				// FileMode.Open throws when the file is missing. The callers check that the file
				// exists first, and any throw here is caught below and gives null.
				fs=new FileStream(fname,FileMode.Open);
				// The cast throws if the root object is not a Hashtable, which also lands in the
				// catch and returns null.
				Hashtable cv=(Hashtable)(bf.Deserialize(fs));
				try{fs.Close();}catch{}
				if(twGirlsForm.DebugNow){
					log(errTtl + KjString.str_End);
				}
				return cv;
			}catch(Exception e){
				// fs is still null if the FileStream constructor threw. The empty catch absorbs
				// the resulting exception from Close.
				try{fs.Close();}catch{}
				eLog(errTtl + e.ToString());
				return null;
			}
		}

		//スクリーンネームフィルタ読み込み
		public Hashtable load_tabFilterSnam(string pageId_str)
		{
			string errTtl="[load_tabFilterSnam]";
			try{
				if(twGirlsForm.DebugNow){
					log(errTtl + KjString.str_Enter + ", pageId_str=" + pageId_str);
				}

				// The tab name goes through FilenameCharsConvert with mode 2, the same call the
				// save methods make, so loading and saving resolve to the same file name.
				string fileName=KjString.FilenameCharsConvert(pageId_str,2);//タブ名変換
				// Screen-name tables use '<tab>.bin'. load_tabFilterText uses '<tab>.tx.bin' in
				// the same folder.
				string fname=_filterDir + @"\" + fileName + ".bin";
				// A missing file returns null, which load_tabFilter reports as no filter for the
				// tab.
				if(!KjFile.Exists(fname,true)){
					return null;
				}
				return load_filterFile(fname);

			}catch(Exception e){
				eLog(errTtl + e.ToString());
				return null;
			}
		}//end of load_tabFilterSnam

		//テキストフィルタ読み込み
		public Hashtable load_tabFilterText(string pageId_str)
		{
			string errTtl="[load_tabFilterText]";
			try{
				if(twGirlsForm.DebugNow){
					log(errTtl + KjString.str_Enter + ", pageId_str=" + pageId_str);
				}

				string fileName=KjString.FilenameCharsConvert(pageId_str,2);//タブ名変換
				// This is the only difference from load_tabFilterSnam: the text table reads the
				// .tx.bin suffix.
				string fname=_filterDir + @"\" + fileName + ".tx.bin";
				if(!KjFile.Exists(fname,true)){
					return null;
				}
				return load_filterFile(fname);

			}catch(Exception e){
				eLog(errTtl + e.ToString());
				return null;
			}
		}//end of load_tabFilterText

//■ファイルへ保存

		//変換データをバイナリデータのファイルに保存
		private bool save_filterFile(string fname,bool bkup,Hashtable info)
		{
			string errTtl="[save_filterFile]";
			try{
				if(twGirlsForm.DebugNow){
					log(errTtl + KjString.str_Enter + ", fname=" + fname);
				}

				//保存ファイル削除
				if(KjFile.Exists(fname)){
					// With bkup set, the old file is renamed to '<name>.bak' before the new one is
					// written, so one previous copy is kept. Every call in this class passes true.
					if(bkup){	//v5.57
						KjFile.Rename(fname,fname + ".bak",true);
					}else{
						KjFile.Delete(fname);
					}
				}

				//出力先ディレクトリ確認
				string[] fStr=KjFile.get_fInfStrings(fname);
				// Returns false when the folder named by the first element of get_fInfStrings does
				// not exist, and nothing is written in that case.
				if(!KjDir.Exists(fStr[0])){
					return false;
				}

				FileStream fs=null;
				BinaryFormatter bf=null;
				bool ret=false;
				try{
					bf=new BinaryFormatter();
					// FileMode.Create truncates any file with this name. Serialize then writes the
					// whole Hashtable, including the null values that mark hide entries.
					fs=new FileStream(fname,FileMode.Create);
					bf.Serialize(fs, info);
					ret=true;
				}catch(Exception e){
					eLog(errTtl + e.ToString());
					ret=false;
				}
				// Close runs after both success and failure. If the stream was never opened, fs is
				// null, Close throws and ret becomes false.
				try{
					fs.Close();
				}catch{
					ret=false;
				}
				if(twGirlsForm.DebugNow){
					log(errTtl + KjString.str_End + " (" + ret + ")");
				}
				return ret;
			}catch(Exception e){
				eLog(errTtl + e.ToString());
				return false;
			}
		}//end of save_filterFile

		//スクリーンネームフィルタ保存
		private bool save_tabFilterSnam(string pageId_str,Hashtable info)
		{
			string errTtl="[save_tabFilterSnam]";
			try{
				// A null or empty tab name selects the all-tab file in TwitDir instead of the
				// per-tab folder. moveTweetCommonByScrname_th passes null here.
				if(string.IsNullOrEmpty(pageId_str)){//共通フィルタ
					string fname1=_f1.TwitDir + @"\snFilter.bin";
					return save_filterFile(fname1,true,info);//v7.13 bool bkup,
				}
				//個別フィルタ
				string fileName=KjString.FilenameCharsConvert(pageId_str,2);//タブ名変換
				string fname=_filterDir + @"\" + fileName + ".bin";
				return save_filterFile(fname,true,info);//v7.13 bool bkup,

			}catch(Exception e){
				eLog(errTtl + e.ToString());
				return false;
			}
		}//end of save_tabFilterSnam

		//テキストフィルタ保存
		private bool save_tabFilterText(string pageId_str,Hashtable info)
		{
			string errTtl="[save_tabFilterText]";
			try{
				// Same split as save_tabFilterSnam. It writes txFilter.bin for all tabs and
				// '<tab>.tx.bin' for a single tab.
				if(string.IsNullOrEmpty(pageId_str)){//共通フィルタ
					string fname1=_f1.TwitDir + @"\txFilter.bin";
					return save_filterFile(fname1,true,info);//v7.13 bool bkup,
				}
				//個別フィルタ
				string fileName=KjString.FilenameCharsConvert(pageId_str,2);//タブ名変換
				string fname=_filterDir + @"\" + fileName + ".tx.bin";
				return save_filterFile(fname,true,info);//v7.13 bool bkup,

			}catch(Exception e){
				eLog(errTtl + e.ToString());
				return false;
			}
		}//end of save_tabFilterText

//■フィルタ文字列を抽出

		//screenNameを抽出する
		private StringUtil filterOutScreenNames(int pageId)
		{
			string errTtl="[filterOutScreenNames]";
			try{
				if(twGirlsForm.DebugNow){
					log(errTtl + KjString.str_Enter);
				}
				// Page 0 reads the all-tab table. filterOutCommonByScrnameDialog calls this method
				// with 0.
				Hashtable filter=_f1.TwTabManager.get_tabFilterSnam(pageId);
				if(filter==null){
					log(errTtl + " Filter NotFound for pageId=" + pageId);
					return null;
				}

				StringUtil su=new StringUtil(null);
				// Background move threads take this same SyncRoot while they edit the table, so
				// enumeration happens under the lock.
				lock(filter.SyncRoot){
					foreach(Object key in filter.Keys){
						// Only keys whose value is null or empty are hide entries. Keys holding a
						// tab name are move rules and are left out. Example: {abc: null, xyz:
						// "Sub"} yields just abc.
						string val=filter[key] as string;
						if(string.IsNullOrEmpty(val)){//削除指定ならば
							string keyscrname=key as string;
							if(!string.IsNullOrEmpty(keyscrname)){
								su.add(keyscrname);
							}
						}
					}
				}//lock

				// An empty result is returned as null rather than as an empty list, so the dialog
				// gets no preselected items.
				if(su.Length<1){//スクリーンネームが取得できない時はnull
					if(twGirlsForm.DebugNow){
						log(errTtl + KjString.str_End + " (Delete-Target is NotFound)");
					}
					return null;
				}
				if(twGirlsForm.DebugNow){
					log(errTtl + KjString.str_End + " (Found Delete-Target)");
				}
				return su;

			}catch(Exception e){
				eLog(errTtl + e.ToString());
				return null;
			}
		}//end of filterOutScreenNames

//■ダイアログ表示：フィルタ抽出

		//ScreenName指定ダイアログ
		public void filterOutByScrnameDialog(int pageId)
		{
			string errTtl="[filterOutByScrnameDialog]";
			try{

				//基本情報取得
				string pageId_str=_f1.TwTabManager.get_pageId_str(ref pageId);
				if(string.IsNullOrEmpty(pageId_str)){
					return;
				}
				log(errTtl + " pageId=" + pageId + " pageId_str=" + pageId_str);

				//すでにフィルタされているもの取得
				StringUtil filtered=filterOutScreenNames(pageId);

				//登録済み候補
				StringUtil candidate=_f1.Env.Reg.getValues("timeline.scrname_filter." + pageId_str + ".candidates");

				//ダイアログ用意
				KjMultiSelectForm f=new KjMultiSelectForm(
					_f1.Left + 20,_f1.Top + 20,
					"「" + pageId_str + "」タブで非表示にするスクリーンネーム(例 @abcd など)を指定してください。(詳細は[Help]参照)",
					"Select Filtering ScreenNames for " + pageId_str + " Tab",
					_f1.Env);

				//セレクタ初期化
				f.setSelectedAlready(filtered);	//表示済み。デフォルトのチェック有り
				f.setSelectSource(candidate);		//候補として保存済みのもの

				//END EVENT 設定
				KjMultiSelectForm.MselectEndEventHandler ev
					=new KjMultiSelectForm.MselectEndEventHandler(timelineFilterScrnameEv);
				// The handler receives the checked items in ev.list, the items re-saved as
				// candidates in ev.okiz, and this page id back through UserObject.
				f.addEv_OnMselectEnd(ev);

				//userObjにpageIdを設定
				f.UserObject=pageId;

				//onLoadデフォルト文字列
				string scrname=_f1.ScnFilter.getScreenName_grBox1MsgboxSelectedText(pageId);
				// When the selected message text holds an @name of at least three characters, that
				// name pre-fills the dialog's input.
				if(scrname!=null){
					f.onLoad_defaultString=scrname;
				}

				//表示
				f.ShowDialog();

			}catch(Exception e){
				eLog(errTtl + e.ToString());
				if(twGirlsForm.DebugNow){
					MessageBox.Show(_f1, errTtl + e.ToString());
				}
			}
		}

		//フィルタ抽出終了時
		private void timelineFilterScrnameEv(Object s,MselectEndEventArgs ev)
		{
			string errTtl="[timelineFilterScrnameEv]";
			string str;
			char[] trimChars={
	            ' ', '\t', '　', (char)0xA0/*Nbsp*/, '\r', '\n',
	            '@',':','/'
	        };
			try{
				log(errTtl + KjString.str_Enter);

				// A cancelled dialog leaves both the filter table and the stored candidates
				// untouched.
				if(!ev.result){
					return;//修正無し
				}
				int pageId=(int)ev.UserObject;

				string pageId_str=_f1.TwTabManager.get_pageId_str(ref pageId);
				log(errTtl + " pageId=" + pageId + " pageId_str=" + pageId_str);

				//pageIdが取得できないときは(タブ以外表示時のResultなど)、保存しない
				if(pageId<1)return;
				if(string.IsNullOrEmpty(pageId_str)) return;

				//タブフィルタ取得
				Hashtable info=_f1.TwTabManager.get_tabFilterSnam(pageId);
				if(info==null){
					info=new Hashtable();
				}
				//スクリーンネームのみ抽出
				lock(info.SyncRoot){
					// Hide entries are rebuilt from ev.list alone, so any hidden name not checked
					// in the dialog is absent afterwards. Move rules are kept.
					ArrayList hideKeys=new ArrayList();
					foreach(Object key in info.Keys){
						if(string.IsNullOrEmpty(info[key] as string)) hideKeys.Add(key);
					}
					foreach(Object key in hideKeys) info.Remove(key);//init
					while(ev.list!=null){

						//抽出文字列取得
						str=ev.list.getTop(true);
						if(str==null){
							break;//リストおわり
						}
						// Trimming removes surrounding whitespace, '@', ':' and '/', so
						// '@abc_def:' is stored as the key 'abc_def'.
						str=str.Trim(trimChars);
						// This while runs at most once because every path breaks. It acts as an if
						// that rejects names shorter than three characters or containing anything
						// but ASCII letters, digits and '_'.
						while(str.Length>=3){//3文字未満はスルー
							if(EncDec.isAZaz09ASCII(str,new char[]{'_'})==false){
								break;//asciiOrのみ以外は除去
							}
							if(twGirlsForm.DebugNow){
								log(errTtl + " list scr_name=" + str);
							}

							//HashtableからScreenName除去
							try{
							if(info.Contains(str)) info.Remove(str);
							}catch{}
							//登録
							try{
								// A null value marks the name as hidden in this tab. The Remove
								// just before it keeps one key per name.
								info[str]=null;
								break;
							}catch{
								break;
							}
						}//end of while
					}//end of while ev.list!=null

					//タブフィルタ保存
					{
						// The table is written to disk first and then installed in TwTabManager,
						// both while the SyncRoot lock is held.
						bool ret=save_tabFilterSnam(pageId_str,info);
						_f1.TwTabManager.set_tabFilterSnam(pageId,info);
					}
				}//lock
				// The tab's candidate list in Env.Reg is emptied and then refilled from ev.okiz,
				// so any candidate not returned by the dialog is dropped.
				string rk="timeline.scrname_filter." + pageId_str + ".candidates";
				_f1.Env.Reg.setString(rk,"");

				//新候補保存
				while(true){

					//抽出文字列取得
					str=ev.okiz.getTop(true);
					if(str==null){
						break;//リストおわり
					}
					str=str.Trim(trimChars);
					// Candidates must pass the same three-character and ASCII check before they
					// are appended.
					while(str.Length>=3){//3文字未満はスルー
						if(EncDec.isAZaz09ASCII(str,new char[]{'_'})==false){
							break;//asciiOrのみ以外は除去
						}
						if(twGirlsForm.DebugNow){
							log(errTtl + " okiz scr_name=" + str);
						}

						//候補として登録
						_f1.Env.Reg.setAppend(rk,str,true,64);
						break;

					}//end of while ev.okiz
				}
				log(errTtl + KjString.str_End);
			}catch(Exception e){
				eLog(errTtl + e.ToString());
			}
		}

//■アプリケーション起動時、タブフィルタを読み込む

		//スクリーンネームフィルタ読み込み
		//AppStart時に実行
		public void load_tabFilter(int pageId)
		{
			// The page id is part of errTtl so that every startup log line shows which tab it
			// belongs to.
			string errTtl="[load_tabFilter][pageId="+pageId+"]";
			try{
				log(errTtl + KjString.str_Enter);

				string pageId_str=_f1.TwTabManager.get_pageId_str(ref pageId);
				if(string.IsNullOrEmpty(pageId_str)){
					return;
				}

				//スクリーンネームフィルター
				Hashtable info=load_tabFilterSnam(pageId_str);
				// Only a non-empty table replaces the tab's filter. A missing, unreadable or empty
				// file leaves whatever TwTabManager already holds.
				if(info!=null && info.Count>0){
					_f1.TwTabManager.set_tabFilterSnam(pageId,info);
					log(errTtl + "[OK] Loaded ScreenName Filter for " + pageId_str);
				}else{
					log(errTtl + "[OK] No ScreenName Filter for " + pageId_str);
				}

				//テキストフィルター
				Hashtable info2=load_tabFilterText(pageId_str);
				if(info2!=null && info2.Count>0){
					_f1.TwTabManager.set_tabFilterText(pageId,info2);
					log(errTtl + "[OK] Loaded Text Filter for " + pageId_str);
				}else{
					log(errTtl + "[OK] No Text Filter for " + pageId_str);
				}

				log(errTtl + KjString.str_End);
			}catch(Exception e){
				eLog(errTtl + e.ToString());
			}
		}//end of load_tabFilter

//■スクリーン名候補作成

		//入力文字から、@以降でscreenNameであると予想される部分文字列を抽出する
		public string getScreenName_fromString(KjString kjs)
		{
			string errTtl="[getScreenName_fromString]";
			try{

				// A null argument falls back to the clipboard. An empty clipboard returns null.
				if(kjs==null){
					kjs=KjFormCls.getClipboard(null);
					if(kjs.isNull){
						return null;//失敗
					}
				}

				// CR/LF pairs are removed first, then lone CR and LF, so no line break is left in
				// the text.
				kjs.Replace(KjString.CrLf,"",true);
				kjs.Replace("\r","",true);
				kjs.Replace("\n","",true);
				//@の検索
				int idx=kjs.cIndexOf('@');
				// If there is no '@' there is no candidate. Only the first '@' is used.
				if(idx<0){
					return null;//失敗
				}
				kjs.substring(idx+1,true);
				if(twGirlsForm.DebugNow){
					log(errTtl + " kjs=" + kjs.String);
				}

				//@以降の英数字出力
				string tmp;
				// The text after the '@' is cut at the first space, line break or listed
				// punctuation mark. Worked example: 'RT @abc_def: hello' gives 'abc_def: hello'
				// after the '@', the ':' stops it at 'abc_def', and the method returns '@abc_def'.
				tmp=kjs.substringUntil(
					0,
					KjString.SpCrLfString + ".:;|/*+&@\"#?$!=<>{}()[]",//v5.41 抽出最長部分文字列
					null,true);
				if(twGirlsForm.DebugNow){
					log(errTtl + " tmp=" + tmp);
				}

				//ScreenName抽出
				kjs.String="@" + tmp;
				if(kjs.isNull){
					return null;
				}
				// Four characters means '@' plus at least three, the shortest name this class
				// accepts anywhere.
				if(kjs.Length<4){//@+3文字未満はScreenNameになり得ない
					return null;
				}
				// '@' is allowed here only for the prefix just added. Any character other than
				// ASCII letters, digits, '_' and '@' rejects the result.
				if(EncDec.isAZaz09ASCII(kjs.String,new char[]{'_','@'})==false){
					return null;//asciiOrのみ以外は除去
				}
				return kjs.String;
			}catch(Exception e){
				eLog(errTtl + e.ToString());
				return null;
			}
		}//end of getScreenName_fromString

		//入力文字から、screenNameであると予想される部分文字列を抽出する
		public string getScreenName_fromClipboard(string clipboard_str = null)
		{
			//入力文字
			KjString kjs=null;

			//検索
			try{
				// Null reads the clipboard. Otherwise the given text is parsed in the same way.
				if(clipboard_str==null){
					kjs=KjFormCls.getClipboard(null);
				}else{
					kjs=new KjString(clipboard_str);
				}

				if(kjs.NOZLS){
					return null;
				}

				kjs.Trim(null,KjString.SpCrLfChars);
				kjs.log=_log;

				string ans1;
				// Only the first whitespace-delimited token is considered. Example: 'abc_def is
				// here' gives 'abc_def', which is returned as '@abc_def'.
				ans1=kjs.substringUntil(0,KjString.SpCrLfChars,null,true);
				if(string.IsNullOrEmpty(ans1)){
					return null;
				}
				// A token that already begins with '@' returns null here. The candidate builders
				// also call getScreenName_fromString, which handles that form.
				if(ans1.StartsWith("@", StringComparison.Ordinal)){
					return null;
				}
				int i1=ans1.Length;
				if(i1  < 3){//3文字未満はだめ
					return null;
				}
				// The token length must be between 3 and 18, so a 19-character token is rejected.
				if(i1 > 18){//18文字超はだめ
					return null;
				}
				if(EncDec.isAZaz09ASCII(ans1,new char[]{'_'})==false){
					return null;//asciiOrのみ以外は除去
				}
				return "@" + ans1;
			}catch{
				return null;
			}
		}//end of getScreenName_fromClipboard

		//「Text」エディットボックスの選択文字列
		public string getScreenName_grBox1MsgboxSelectedText(int pageId = -1)
		{
			try{
				//オブジェクト取得
				TextBox ctrl=_f1.TwTabManager.get_grBox1_messageTbox(pageId);
				if(ctrl==null){
					return null;
				}

				//選択状態に文字が無い場合は無効
				if(ctrl.SelectedText.Length < 4){
					return null;
				}
				KjString kjs=new KjString(ctrl.SelectedText);

				//抽出作業
				return getScreenName_fromString(kjs);

			}catch{
				return null;
			}
		}

		//現在選択中ツイートから、ScreenNameを抽出
		public int getScreenName_fromSelectedTweet(
				int pageId,
				SnAddMode mode,
				ref StringUtil su)
		{
			// ret counts every append across all enabled modes, so a name found in two fields is
			// counted twice.
			int ret=0;//取得数
			try{
				//ユーザインスタンス取得
				if(su==null) su=new StringUtil(null);
				// Fields used are [3] author, [5] packed details, [6] reply target and [7] retweet
				// source. Each is read only when the array is long enough to hold it.
				string[] info=_f1.TwTabManager.get_TwInfoSelected(pageId);
				if(info==null){
					return 0;
				}

				//スクリーンネーム		[3]
				if((mode&SnAddMode.User)==SnAddMode.User){
					if(info.Length>=4 && info[3]!=null && info[3].Length>0){
						string scrname="@"+info[3];
						su.add(scrname);
						ret++;
					}
				}	//SnAddMode.User

				//詳細		[5]
				if((mode&SnAddMode.MyAccount)==SnAddMode.MyAccount){
					if(info.Length>=6 && info[5]!=null && info[5].Length>0){
						// yinyangUnpack splits field [5] into entries. Entries shorter than five
						// characters or starting with '#' are skipped. The rest go through
						// convToScrname, so 'Display (abc_def)' becomes '@abc_def'.
						string[] data=KjString.yinyangUnpack(info[5]);
						if(data!=null){
							for(int i=0;i<data.Length;i++){
								if(data[i]==null || data[i].Length<5 || data[i][0]=='#'){
									continue;//対象外
								}
								string scrname="@" + convToScrname(data[i]);
								su.add(scrname);
								ret++;
							}
						}
					}	//info.Length>=6
				}	//SnAddMode.MyAccount

				//返信先		[6]
				if((mode&SnAddMode.Reply)==SnAddMode.Reply){
					if(info.Length>=7 && info[6]!=null && info[6].Length>0){
						KjString kjs=new KjString(info[6]);
						// useFormer(':') keeps the text before the ':', so 'abc_def:...' becomes
						// 'abc_def'. An '@' is added in front when it is missing.
						kjs.useFormer(':');
						// If fewer than three characters remain after the cut, no name is added
						// for this field.
						if(kjs.Length>=3){
							string scrname=kjs.String;
							if(scrname[0]!='@'){
								scrname="@" + scrname;
							}
							su.add(scrname);
							ret++;
						}
					}	//info.Length>=7
				}	//SnAddMode.Reply

				//リツイート元	[7]
				if((mode&SnAddMode.Retweet)==SnAddMode.Retweet){
					if(info.Length>=8 && info[7]!=null && info[7].Length>0){
						KjString kjs=new KjString(info[7]);
						kjs.useFormer(':');
						if(kjs.Length>=3){
							string scrname=kjs.String;
							if(scrname[0]!='@'){
								scrname="@" + scrname;
							}
							su.add(scrname);
							ret++;
						}
					}	//info.Length>=8
				}	//SnAddMode.Retweet

				return ret;

			}catch{
				// On an exception the count so far is returned, which matches what was already
				// appended to su.
				return ret;
			}
		}//end of getScreenName_fromSelectedTweet

		//スクリーンネームフィルタのダイアログ用オブジェクトの候補を作る
		public StringUtil getScreenName_dialogSelectorCandidate()
		{
			// Candidate order is: selected message text, the first '@' name on the clipboard,
			// names from the selected post, the leading clipboard token, recent names, follow
			// lists, own accounts and sample users. Blank lines separate the groups that produced
			// items.
			StringUtil su=new StringUtil(null);
			try{

				//Msgboxから抽出
				string tmp;
				// Page -1 is passed to every lookup in this method instead of a specific tab id.
				tmp=_f1.ScnFilter.getScreenName_grBox1MsgboxSelectedText(-1);
				if(tmp!=null){
					su.add(tmp);
				}

				//クリップボードから、最初のスクリーンネームを抽出、適合すれば表示
				tmp=_f1.ScnFilter.getScreenName_fromString(KjFormCls.getClipboard(null));
				if(tmp!=null){
					su.add(tmp);
				}

				//選択ツイートから抽出
				_f1.ScnFilter.getScreenName_fromSelectedTweet(-1,SnAddMode.ALL,ref su);

				//クリップボードの先頭から、スクリーンネームを抽出、適合すれば表示
				tmp=_f1.ScnFilter.getScreenName_fromClipboard(null);
				if(tmp!=null){
					su.add(tmp);
				}

				//空白行挿入
				su.add("");

				//最近見た
				if(_f1.ScnFilter.collectScreenNames(-1,32,true,ref su)>0){
					su.add("");
				}

				//ユーザリスト
				{
					int cnt=0;
					// Each registry list contributes at most 8 new names, so this group holds at
					// most 16 entries.
					cnt+=_f1.ScnFilter.addScreenNames_fromRegfile("follow.scrnames.add",8,ref su);
					cnt+=_f1.ScnFilter.addScreenNames_fromRegfile("follow.scrnames.del",8,ref su);
					if(cnt>0){
						su.add("");
					}
				}

				//マイアカウント
				if(_f1.MyAccounts.get_MyScrnameList("@",true,ref su)>0){
					su.add("");
				}

				//サンプルユーザ
				accountSettings.addSampleUsers(ref su);

				return su;
			}catch{
				// Whatever was gathered before an exception is still returned.
				return su;
			}
		}	//getScreenName_dialogSelectorCandidate()

		//選択ツイートから、長い表示名を抽出
		public StringUtil getMyLongname_fromSelectedTweet(int pageId)
		{
			// Returns the raw entries of field [5], using the same skip rule as the MyAccount mode
			// of getScreenName_fromSelectedTweet but without convToScrname. Returns null when no
			// entry passes.
			StringUtil su=new StringUtil(null);
			try{
				//ユーザインスタンス取得
				string[] info=_f1.TwTabManager.get_TwInfoSelected(pageId);
				if(info==null){
					return null;
				}

				//詳細		[5]
				if(info.Length<6){
					return null;
				}
				if(string.IsNullOrEmpty(info[5])){
					return null;
				}
					string[] data=KjString.yinyangUnpack(info[5]);
					if(data==null){
						return null;
					}
					for(int i=0;i<data.Length;i++){
						if(data[i]==null || data[i].Length<5 || data[i][0]=='#'){
							continue;//対象外
						}
						su.add(data[i]);
					}
					if(su.Length<1){
						return null;
					}//end of if

				return su;
			}catch{
				return null;
			}
		}//end of getMyLongname_fromSelectedTweet

//■候補作成

		//最近登場したスクリーンネーム候補
		public Hashtable collectScreenNames(int pageId,int max)
		{
			string errTtl="[collectScreenNames]";
			try{
				log(errTtl + KjString.str_Enter);

				//DataSet取得
				_f1.TwTabManager.get_pageId_str(ref pageId);
				// Only the ref effect of get_pageId_str is used here. A page id below 1 after that
				// call means there is no tab, so the method returns null.
				if(pageId<1){
					return null;
				}
				KjDataSet ds=_f1.TwTabManager.get_KjDataSet(pageId);
				if(ds==null){
					return null;
				}

				//結果配列
				Hashtable ret=new Hashtable();
				// Rows are read under the tab's locker. The early return inside the block still
				// releases the lock.
				lock(_f1.TwTabManager.getLocker(pageId)){

					//行存在確認
					if(ds.RowCount<1){
						//処理はしない
						return null;
					}

					//ループ上限まで繰り返す
					string scrname;
					string scrname_long;
					// Rows are scanned from index 0, and the first row seen for a name wins.
					// Example with max 2: rows a, b, a, c give {a, b}, and the loop stops right
					// after b is added.
					for(int i=0;i<ds.RowCount;i++){
						try{
							scrname=ds.get_contentsStr(0,i,"scr_name",null);
							if(scrname!=null){
								// The value is the display name + '@' + the screen name, for
								// example 'Name@abc'. A missing name column gives '@abc'.
								scrname_long=ds.get_contentsStr(0,i,"name","")
										 + "@" + scrname;

								//未登録スクリーンネームのみ処理
								if(!ret.Contains(scrname)){

									//登録
									ret[scrname]=scrname_long;

									//ループ中断
									if(ret.Count>=max)break;//X回で
								}
							}//nonNull
						}catch{}
					}//for
				}//lock
				log(errTtl + KjString.str_End);
				return ret;
			}catch(Exception e){
				eLog(errTtl + e.ToString());
				return null;
			}
		}//end of collectScreenNames

		//最近登場したスクリーンネームを候補リストに追加
		public int collectScreenNames(int pageId,int max,bool long_selector,ref StringUtil su)
		{
			int ret=0;
			try{
				//データ取得
				Hashtable ht=collectScreenNames(pageId,max);
				if(ht==null){
					return ret;
				}

				//候補取得
				if(su==null) su=new StringUtil(null);
				string str;
				foreach(Object key in ht.Keys){
					str=key as string;
					// The long form pads '@name' so the parenthesised value lines up. For 'abc',
					// padR is 13, giving '@abc' + 13 spaces + '(Name@abc)'. Names of 16 or more
					// characters still get one space.
					if(long_selector){
						string nm=ht[key] as string;
						if(string.IsNullOrEmpty(nm)){
							// With an empty value, and in the short form below, the name is added
							// bare, without '@'.
							su.add(str);
						}else{
							string str_long="@" + str;
							int padR=16 - str.Length;
							if(padR<1)padR=1;
							for(int i=0;i<padR;i++){
								str_long+=" ";
							}
							su.add(str_long + "(" + nm + ")");
						}
						ret++;
					}else{
						su.add(str);
						ret++;
					}
				}
				return ret;
			}catch{
				return ret;
			}
		}//end of collectScreenNames

		//スクリーンネーム入力欄の設定
		public void setScrnameParamSettings(ref KjInputForm f,int idx = 1)
		{
			// Sets the trim and tail character sets for input idx, ASCII mode '_', bad character
			// '@' and a length range of 3 to 16. It then hooks setScrnameParamSettings_onPaste for
			// pasted text.
			try{
				f.P_TrimChars[idx]=
					KjString.SpCrLfString
					+ "@:#(){}[]<>\"?/|^!$%&'.,;=+-*~`\\";
					;
				f.P_TailChars[idx]=
					KjString.SpCrLfString
					+ "@:#(){}[]<>\"?/|^!$%&'.,;=+-*~`\\";
					;
				f.P_AsciiMode[idx]="_";
				f.P_BadChars[idx]="@";
				f.P_MaxLength[idx]=16;
				f.P_MinLength[idx]=3;

				f.set_actionOnPate(idx,setScrnameParamSettings_onPaste);
			}catch{
			}
		}	//setScrnameParamSettings()

		//ペースト時：http://twitter.com/abc_def/status/12...
		//　から　@abc_def　のように変換する
		private string setScrnameParamSettings_onPaste(string str)
		{
			try{
				KjString kjs;
				if(str.IndexOf("!/", StringComparison.Ordinal) >= 0){//2020/11/30
					kjs=new KjString(str);
					if(!kjs.Divide("!/",null)){
						return str;
					}
					kjs.useLatter();
					if(kjs.Divide("/",null)){
						kjs.useFormer();
					}
					// Only a result of 3 to 15 characters gets an '@'. Other lengths return the
					// extracted segment bare, and a failed split returns the pasted text
					// unchanged.
					if(kjs.Length>=3 && kjs.Length<=15){
						return "@" + kjs.String;
					}else{
						return kjs.String;
					}
				}else if(str.IndexOf(".com/", StringComparison.OrdinalIgnoreCase) >= 0){
		//ペースト：https://twitter.com/profile_updates	→	@profile_updates
					kjs=new KjString(str);
					if(!kjs.Divide(".com/",null)){
						return str;
					}
					kjs.useLatter();
					if(kjs.Divide("/",null)){
						kjs.useFormer();
					}
					if(kjs.Length>=3 && kjs.Length<=15){
						return "@" + kjs.String;
					}else{
						return kjs.String;
					}
				}
				return str;
			}catch{
				return str;
			}
		}	//setScrnameParamSettings_onPaste()

		//スクリーンネームの候補を取得
		public int setScrnameCandidate(
			int pageId,
			ref StringUtil su)//取得スクリーンネーム
		{
			string tmp;
			int ret=0;
			try{

				// Appends from four quick sources and returns how many names it added. The move
				// dialogs add a blank separator only when that count is positive.
				if(su==null) su=new StringUtil(null);

				//Msgboxから抽出
				tmp=getScreenName_grBox1MsgboxSelectedText(pageId);
				if(tmp!=null){
					su.add(tmp);
					ret++;
				}

				//クリップボードから、最初のスクリーンネームを抽出、適合すれば表示
				tmp=getScreenName_fromString(null);
				if(tmp!=null){
					su.add(tmp);
					ret++;
				}

				//選択ツイートから抽出
				ret+=getScreenName_fromSelectedTweet(pageId,ScreenNameFilter.SnAddMode.ALL,ref su);

				//クリップボードの先頭から、スクリーンネームを抽出、適合すれば表示
				tmp=getScreenName_fromClipboard(null);
				if(tmp!=null){
					su.add(tmp);
					ret++;
				}

				return ret;

			}catch{
				return ret;
			}
		}	//setScrnameCandidate()

//■ダイアログ表示

		//ターゲットのScreenNameを入力して、移動ツイートを抽出するダイアログ
		public void moveTweetByScrnameDialog(int pageId)
		{
			string errTtl="[moveTweetByScrnameDialog]";
			try{
				log(errTtl + KjString.str_Enter + ", pageId=" + pageId);

				//プレ処理

					//Tabname
					string pageId_str=_f1.TwTabManager.get_pageId_str(ref pageId);
					if(string.IsNullOrEmpty(pageId_str)){
						return;
					}
					log(errTtl + " pageId=" + pageId + " pageId_str=" + pageId_str);

				//ダイアログ作成
				KjInputForm f=new KjInputForm(_f1.Left+10,_f1.Top+10,
					"【移動】 タブ「" + pageId_str
					+ "」に表示されるツイートのうち、次で指定するScreenNameのものを 他のタブでの表示に変更します。",
					"Move New Tweets to Other Tab By ScreenName Filtering",
					_f1.Env);

				//登録者取得
				StringUtil page1=new StringUtil(null);
				// Field 1 lists the quick candidates, then this tab's current rules as formatted
				// by set_filterInfo, then 32 recent names, then sample users. The thread later
				// keeps only the first word of the chosen line.
				if(setScrnameCandidate(pageId,ref page1)>0){
					page1.add("");
				}
				if(set_filterInfo(pageId,ref page1)>0){
					page1.add("");
				}
				if(collectScreenNames(pageId,32,true,ref page1)>0){
					page1.add("");
				}
				accountSettings.addSampleUsers(ref page1);

				//input1に表示アイテム設定 : スクリーンネーム
				f.set_selectList(1,ref page1,
					"ScreenName: ターゲットのScreenName (@abcd など)",false);
				setScrnameParamSettings(ref f,1);

				//input2に表示アイテム設定 : 移動先Tabname
				StringUtil page2=new StringUtil(null);
				// The leading blank item lets the user pick an empty target, which the thread
				// treats as removing the rule. The main timeline comes next, followed by the known
				// tabs.
				page2.add("");
				page2.add(TwTabMngr.str_Timeline);
				StringUtil tabInfo=_f1.targetTab_info(twGirlsForm.CTN_flags.CurrentAndClosed);
				if(tabInfo!=null){
					tabInfo.deleteALL_if("Search",StringUtil.cmpMode.AscOrDesc_igC);//検索タブを除く
					page2.moveFrom(tabInfo);
				}
				f.set_selectList(2,ref page2,
					"Tab: 表示先 (移動の登録を解除するときは空白にします)",false);
				f.P_FilenameCharConv[2]=2;//スペース化
				f.P_TrimChars[2]=KjString.SpCrLfString;//改行のみトリム
				f.P_MaxLength[2]=32;

				//END EVENT 設定
				KjInputForm.InputEndEventHandler ev
					=new KjInputForm.InputEndEventHandler(moveTweetByScrnameDialogEv);
				f.addEv_OnInputEnd(ev);
				f.Obligatory=1;

				f.TopLevel=true;

				//UserStr0にTabName設定
				f.UserStr0=pageId_str;
				f.UserInt0=pageId;

				//表示
				f.Show(_f1);
				log(errTtl + KjString.str_End);
			}catch(Exception e){
				eLog(errTtl + e.ToString());
			}
		}	//moveTweetByScrnameDialog()

		//[移動]OK時
		private void moveTweetByScrnameDialogEv(Object s,InputEndEventArgs ev)
		{
			string errTtl="[moveTweetByScrnameDialogEv]";
			try{
				log(errTtl + KjString.str_Enter);

				if(ev.result==false)return;//キャンセルならばなにもしない
				// Picking the source tab itself, compared without regard to case, becomes a blank
				// target, so the thread deletes the rule.
				if(!string.IsNullOrEmpty(ev.Select2) && ev.UserStr0.Equals(ev.Select2,StringComparison.OrdinalIgnoreCase)){
					ev.Select2="";//同じタブ→削除
				}
				// The table edit and the file write run on a Threader thread, which receives the
				// event args as prms[0].
				Threader.X x1=new Threader.X(moveTweetByScrname_th);
				Threader thr=new Threader(x1,new object[]{ev});
				thr.priority=-1;
				thr.go();
				log(errTtl + KjString.str_End);
			}catch{}
		}	//moveTweetByScrnameDialogEv()

		//スレッドでフィルタ登録処理
		private void moveTweetByScrname_th(object[] prms)
		{
			string errTtl="[moveTweetByScrname_th]";
			try{
				log(errTtl + KjString.str_Enter);

				InputEndEventArgs e=prms[0] as InputEndEventArgs;

				//入力値取得
				int pageId=e.UserInt0;
				string tabStrOld=e.UserStr0;//変換済み
				KjString kjs=new KjString(e.Select1);
				// Only the text before the first space is kept, so a rule line from
				// set_filterInfo, with its padding and label, reduces to its first word.
				kjs.useFormer(' ');
				if(kjs.NOZLS) return;//空ならばなにもしない

				string tabStrNext=e.Select2;
				if(!string.IsNullOrEmpty(tabStrNext)){
					// The target gets the same filename conversion as stored tab names.
					// targetTab_checkReg may then adjust it through ref.
					tabStrNext=KjString.FilenameCharsConvert(tabStrNext,2);//タブ名変換
					_f1.targetTab_checkReg(ref tabStrNext,true);
				}
				if(twGirlsForm.DebugNow){
					log(errTtl + " pageIdstr_now=" + tabStrOld
						+ " pageIdstr_next=" + tabStrNext
						+ " move_scrname=" + kjs.String);
				}
				//フィルタ取得
				Hashtable SnamFilter=_f1.TwTabManager.get_tabFilterSnam(pageId);
				if(SnamFilter==null){
					SnamFilter=new Hashtable();
				}

				//フィルタ保存
				lock(SnamFilter.SyncRoot){
					//HashtableからScreenName除去
					try{
						// Any old rule for the name is removed first. A non-blank target then adds
						// it back with the new tab, so a blank target just deletes the rule.
						if(SnamFilter.Contains(kjs.String)){
							SnamFilter.Remove(kjs.String);
						}
					}catch{}
					//登録
					if(!string.IsNullOrEmpty(tabStrNext)){
						SnamFilter[kjs.String]=tabStrNext;
					}
					_f1.TwTabManager.set_tabFilterSnam(pageId,SnamFilter);

					// The save uses tabStrOld, the converted name carried from the dialog, so the
					// file matches the one load_tabFilterSnam reads for this tab.
					_f1.ScnFilter.save_tabFilterSnam(tabStrOld,SnamFilter);
				}	//lock

				string msgs=null;

				//変更通知
				if(string.IsNullOrEmpty(tabStrNext)){
					msgs="ユーザー @" + kjs.String + " のツイートは、タブ「" + tabStrOld +"」に表示されます。(他タブへの移動はありません)";
				}else{
					msgs="次の新着ツイートから、タブ「" + tabStrOld
						+ "」に表示されていた @" + kjs.String
						+ " のツイートは、タブ「" + tabStrNext + "」に表示されます。";
				}
				_f1.showUserMessage_cft(msgs,msgs,false);

				log(errTtl + KjString.str_End);
			}catch(Exception e){
				eLog(errTtl + e.ToString());
			}
		}	//moveTweetByScrname_th()

		//タブフィルタを文字列で作る
		private int set_filterInfo(int pageId,ref StringUtil info)
		{
			// Appends one line per rule: '@' + the name padded to 20 characters + a label for
			// hidden or for the target tab. Key 'abc' becomes '@abc' followed by 17 spaces and the
			// label. Returns the count.
			int ret=0;
			try{
				if(info==null) info=new StringUtil(null);
				Hashtable ht=_f1.TwTabManager.get_tabFilterSnam(pageId);
				if(ht==null){
					return ret;
				}
				string tmp;
				lock(ht.SyncRoot){
					foreach(Object key in ht.Keys){
						tmp=key as string;
						string val=ht[key] as string;
						if(!string.IsNullOrEmpty(tmp)){
							//非表示登録
							if(string.IsNullOrEmpty(val)){
								info.add("@" + tmp.PadRight(20) + " (非表示設定)");
							//タブ指定登録
							}else{
								info.add("@" + tmp.PadRight(20) + " (「" + val + "」タブで表示)");
							}
							ret++;
						}
					}
				}//lock
				return ret;
			}catch{
				return ret;
			}
		}	//set_filterInfo()

		//テキストフィルタを文字列で作る
		public int set_filterInfo_keyw(int pageId,ref StringUtil info,string separator)
		{
			// Works like set_filterInfo for text rules, but without '@' and with separator placed
			// before the label. The keyword move threads split on moveTweetByKeyw_separator to
			// recover the keyword, and every caller passes that same separator.
			int ret=0;
			try{
				if(info==null) info=new StringUtil(null);
				Hashtable ht=_f1.TwTabManager.get_tabFilterText(pageId);
				if(ht==null){
					return ret;
				}
				string tmp;
				lock(ht.SyncRoot){
					foreach(Object key in ht.Keys){
						tmp=key as string;
						string val=ht[key] as string;
						if(!string.IsNullOrEmpty(tmp)){
							//非表示登録
							if(string.IsNullOrEmpty(val)){
								info.add(tmp.PadRight(20) + separator + "非表示設定)");
							//タブ指定登録
							}else{
								info.add(tmp.PadRight(20) + separator + "タブ「" + val + "」で表示)");
							}
							ret++;
						}
					}
				}//lock
				return ret;
			}catch{
				return ret;
			}
		}	//set_filterInfo_keyw()

		//レジストリに登録されたユーザを追加
		public int addScreenNames_fromRegfile(string reg_key,int max,ref StringUtil su)
		{
			// Reads the list stored under reg_key, trims each item and adds '@'. It appends names
			// of at least three characters that su does not already hold (case ignored) and stops
			// after max additions.
			int ret=0;
			try{
				if(su==null) su=new StringUtil(null);
				StringUtil ufax=_f1.Env.Reg.getValues(reg_key);
				if(ufax==null){
					return 0;
				}

				char[] trimChars={
					' ', '\t', '　', (char)0xA0/*Nbsp*/, '\r', '\n', '@',
					':','#'
				};
				string str;
				for(;;){
					str=ufax.getTop(true);
					if(str==null) break;
					str=str.Trim(trimChars);
					// An item that trims to nothing becomes '@' with length 1, so the next check
					// skips it.
					str="@" + str;
					if(str.Length>=4){
						if(!su.Contains_igC(str)){
							su.add(str);
							ret++;
							if(ret>=max) break;
						}
					}
				}
				return ret;
			}catch{
				// After an exception, the number of names already appended is returned.
				if(su==null) return 0;
				if(ret<1) return 0;
				return ret;
			}
		}	//addScreenNames_fromRegfile()

		//長い表示名から括弧内の正式名(英数字)を取り出す
		public static string convToScrname(string longname)
		{
			try{
				KjString kjs=new KjString(longname);
				// Example: 'Display Name (abc_def)' leaves 'abc_def)' after DivideRev at '(', and
				// cutting before ')' gives 'abc_def'. Missing brackets or an empty result return
				// the input unchanged.
				if(!kjs.DivideRev("(",null)) return longname;
				kjs.useLatter();
				if(!kjs.Divide(")",null)) return longname;
				kjs.useFormer();
				if(kjs.NOZLS) return longname;
				return kjs.String;
			}catch{
				return longname;
			}
		}	//convToScrname()

		//長い表示名を、括弧前の部分＋@正式名に変換する
		public static string convToAtmarkedName(string longname)
		{
			try{
				if(string.IsNullOrEmpty(longname)) return longname;
				KjString kjs=new KjString(longname);
				// Example: for 'Display Name (abc_def)', DivFormer keeps 'Display Name ' and the
				// result is 'Display Name @abc_def'. Null, empty or unbracketed input is returned
				// as it is.
				if(!kjs.DivideRev("(","")) return longname;

				string deco=kjs.DivFormer;

				kjs.useLatter();
				if(!kjs.Divide(")",null)) return longname;
				kjs.useFormer();
				if(kjs.NOZLS) return longname;

				return deco + "@" + kjs.String;
			}catch{
				return longname;
			}
		}	//convToAtmarkedName()

//■フィルタ抽出文字列を取得

		//キーワードを抽出する
		private StringUtil filterOutKeywords(int pageId)
		{
			string errTtl="[filterOutKeywords]";
			try{
				if(twGirlsForm.DebugNow){
					log(errTtl + KjString.str_Enter + ", pageId=" + pageId);
				}
				// Mirrors filterOutScreenNames for the text table. Keys with null or empty values
				// are hidden keywords, and keys holding a tab name are move rules that are
				// skipped.
				Hashtable filter=_f1.TwTabManager.get_tabFilterText(pageId);
				if(filter==null){
					log(errTtl + " Filter NotFound for pageId=" + pageId);
					return null;
				}

				StringUtil su=new StringUtil(null);//キーワード
				lock(filter.SyncRoot){
					foreach(Object key in filter.Keys){
						string val=filter[key] as string;
						string keyw;
						if(string.IsNullOrEmpty(val)){//削除指定ならば
							keyw=key as string;
							if(!string.IsNullOrEmpty(keyw)){
								su.add(keyw);
							}
						}
					}
				}//lock

				if(su.Length<1){//キーワードが取得できない時はnull
					if(twGirlsForm.DebugNow){
						log(errTtl + KjString.str_End + " (Delete-Keyw is NotFound)");
					}
					return null;
				}
				if(twGirlsForm.DebugNow){
					log(errTtl + KjString.str_End + " (Found Delete-Keyw)");
				}
				return su;

			}catch(Exception e){
				eLog(errTtl + e.ToString());
				return null;
			}
		}//end of filterOutKeywords

//■ダイアログ表示

		//キーワード指定ダイアログ
		public void filterOutByKeywordDialog(int pageId)
		{
			string errTtl="[filterOutByKeywordDialog]";
			try{

				//基本情報取得
				string tabStr=_f1.TwTabManager.get_pageId_str(ref pageId);
				if(string.IsNullOrEmpty(tabStr)){
					return;
				}
				log(errTtl + " pageId=" + pageId + " pageId_str=" + tabStr);

				//すでにフィルタされているもの取得
				StringUtil filtered=filterOutKeywords(pageId);

				//登録済み候補
				StringUtil candidate=_f1.Env.Reg.getValues("timeline.keyw_filter." + tabStr + ".candidates");

				//ダイアログ用意
				KjMultiSelectForm f=new KjMultiSelectForm(
					_f1.Left + 20,_f1.Top + 20,
					"「" + tabStr + "」タブでツイートを非表示にするための キーワード(NGワード) を指定してください。(詳細は[Help]参照)",
					"Select Filtering Keywords (NG Word) for " + tabStr + " Tab",
					_f1.Env);

				//セレクタ初期化
				f.setSelectedAlready(filtered);	//表示済み。デフォルトのチェック有り
				f.setSelectSource(candidate);		//候補として保存済みのもの

				//END EVENT 設定
				KjMultiSelectForm.MselectEndEventHandler ev
					=new KjMultiSelectForm.MselectEndEventHandler(timelineFilterKeywEv);
				f.addEv_OnMselectEnd(ev);

				//userObjにpageIdを設定
				f.UserObject=pageId;

				//選択文字列をonLoad_defaultString登録
				try{
					TextBox tbox=_f1.TwTabManager.get_grBox1_messageTbox(pageId);
					string str=null;
					if(tbox!=null){
						str=tbox.SelectedText;
					}

					// Any selected text of 1 to 63 characters pre-fills the input. Unlike the
					// screen-name dialog, no '@' name is extracted.
					if(!string.IsNullOrEmpty(str) && str.Length < 64){
						f.onLoad_defaultString=str;
					}
				}catch{
				}

				//表示
				f.ShowDialog();

			}catch(Exception e){
				eLog(errTtl + e.ToString());
				if(twGirlsForm.DebugNow){
					MessageBox.Show(_f1, errTtl + e.ToString());
				}
			}
		}

		//フィルタ抽出終了時
		private void timelineFilterKeywEv(Object s,MselectEndEventArgs ev)
		{
			string errTtl="[timelineFilterKeywEv]";
			char[] trimChars=TrimCharsForScrname;
			try{
				log(errTtl + KjString.str_Enter);

				if(!ev.result){
					return;//修正無し
				}
				string str;
				int pageId=(int)ev.UserObject;

				string pageId_str=_f1.TwTabManager.get_pageId_str(ref pageId);
				log(errTtl + " pageId=" + pageId + " pageId_str="+pageId_str);

				//pageIdが取得できないときは(タブ以外表示時のResultなど)、保存しない
				if(pageId<1)return;
				if(string.IsNullOrEmpty(pageId_str)) return;

				//タブフィルタ取得
				Hashtable info=new Hashtable();
				// A fresh table is built instead of clearing the live one. Move rules with
				// non-empty values are copied, hide rules are dropped, and only keywords still
				// checked are added back. Example: {spam: null, ad: "Sub"} with only 'promo'
				// checked becomes {ad: "Sub", promo: null}.
				Hashtable info_org=_f1.TwTabManager.get_tabFilterText(pageId);
				if(info_org!=null){
					lock(info_org.SyncRoot){
						foreach(Object key in info_org.Keys){
							string val=info_org[key] as string;
							if(!string.IsNullOrEmpty(val)) info[key]=val;
						}//foreach
					}//lock
				}

				//キーワードのみ抽出
				while(ev.list!=null){
					//抽出文字列取得
					str=ev.list.getTop(true);
					if(str==null){//リストおわり
						break;
					}
					// Trimming uses TrimCharsForScrname, so '#promo,' is stored as 'promo'. A
					// keyword made only of those characters trims to empty and is skipped.
					str=str.Trim(trimChars);
					// This while runs at most once. Any non-empty keyword is stored as a hide
					// entry and the loop exits.
					while(str.Length>0){
						if(twGirlsForm.DebugNow){
							log(errTtl + " list keyw=" + str);
						}

						//Hashtableからキーワード除去
						try{
							if(info.Contains(str)) info.Remove(str);
						}catch{}
						//登録
						try{
							info[str]=null;
							break;
						}catch{
							break;
						}
					}//end of while
				}//end of while ev.list!=null
				//タブフィルタ保存
				save_tabFilterText(pageId_str,info);
				// The new table is installed only after it has been saved. The old table object is
				// never modified here.
				_f1.TwTabManager.set_tabFilterText(pageId,info);

				//新候補保存
				{
					string rk="timeline.keyw_filter." + pageId_str + ".candidates";
					// Candidates are rewritten from ev.okiz. Unlike the screen-name handlers, any
					// non-empty trimmed text is kept, with no length or ASCII check.
					_f1.Env.Reg.setString(rk,"");
					for(;;){

						//抽出文字列取得
						str=ev.okiz.getTop(true);
						if(str==null){//リストおわり
							break;
						}
						str=str.Trim(trimChars);
						if(str.Length<1) continue;
						if(twGirlsForm.DebugNow){
							log(errTtl + " okiz keyw=" + str);
						}

						//候補として登録
						_f1.Env.Reg.setAppend(rk,str);
					}
					log(errTtl + KjString.str_End);
				}

			}catch(Exception e){
				eLog(errTtl + e.ToString());
			}
		}

		//キーワードの候補を取得
		public int set_selectKeywordCandidate(int pageId,ref StringUtil su)
		{
			// Appends at most two candidates, the selected message text and the clipboard text.
			// Each is trimmed of spaces and line breaks and cut to 64 characters, and the method
			// returns how many were added.
			string kjs;
			int ret=0;
			try{
				if(su==null) su=new StringUtil(null);

				//Msgboxから抽出
				TextBox tbox=_f1.TwTabManager.get_grBox1_messageTbox(pageId);
				if(tbox!=null){
					kjs=tbox.SelectedText;
					if(!string.IsNullOrEmpty(kjs)){
						kjs=kjs.Trim(KjString.SpCrLfChars);
						if(kjs.Length>=1){
							if(kjs.Length>64){
								kjs=kjs.Substring(0,64);
							}
							su.add(kjs);
							ret++;
						}
					}
				}

				//クリップボード抽出
				KjString kjclip=KjFormCls.getClipboard(null);
				// NOZLS is tested after the trim, so a clipboard holding only whitespace adds
				// nothing.
				kjclip.Trim(null,KjString.SpCrLfChars);
				if(!kjclip.NOZLS){
					if(kjclip.Length>64){
						kjclip.substring(0,64,true);
					}
					su.add(kjclip.String);
					ret++;
				}

				return ret;

			}catch{
				return ret;
			}
		}	//set_selectKeywordCandidate()

		//キーワード選択後、次に表示するタブを選択するダイアログ
		public void moveTweetByKeywordDialog(int pageId)
		{
			string errTtl="[moveTweetByKeywordDialog]";
			try{
				log(errTtl + KjString.str_Enter + ", pageId=" + pageId);

				//プレ処理

					//Tabname
					string pageId_str=_f1.TwTabManager.get_pageId_str(ref pageId);
					if(string.IsNullOrEmpty(pageId_str)){
						return;
					}
					log(errTtl + " pageId=" + pageId + " pageId_str=" + pageId_str);

				//ダイアログ作成
				KjInputForm f=new KjInputForm(_f1.Left+10,_f1.Top+10,
					"【移動】 タブ「" + pageId_str
					+ "」に表示されるツイートのうち、特定のキーワードを含むものを他のタブでの表示に変更します。",
					"Move New Tweets to Other Tab by Keyword Filtering",
					_f1.Env);

				//input1に表示アイテム設定 : キーワード
				StringUtil page1=new StringUtil(null);
				// Field 1 lists quick candidates, a blank, the current text rules from
				// set_filterInfo_keyw, stored candidates, fixed sample words and a placeholder
				// line.
				set_selectKeywordCandidate(pageId,ref page1);
				page1.add("");
				if(set_filterInfo_keyw(pageId,ref page1,moveTweetByKeyw_separator)>0){
					page1.add("");
				}

				//登録済み候補
				StringUtil candidate=_f1.Env.Reg.getValues("timeline.keyw_filter." + pageId_str + ".candidates");
				if(candidate!=null && candidate.Length>0){
					page1.moveFrom(candidate);
					page1.add("");
				}

				//テスト候補
				page1.add("非実在青少年");
				page1.add("脱税総理");
				page1.add("");
				page1.add("(ここにキーワードを設定します)");

				f.set_selectList(1,ref page1,
					"Keyword: キーワード",false);
				// Only CR/LF is trimmed from field 1, so surrounding spaces reach the thread,
				// which trims them itself.
				f.P_TrimChars[1]=KjString.CrLf;

				//input2に表示アイテム設定 : 移動先Tabname
				StringUtil page2=new StringUtil(null);
				page2.add("");
				page2.add(TwTabMngr.str_Timeline);
				StringUtil tabInfo=_f1.targetTab_info(twGirlsForm.CTN_flags.CurrentAndClosed);
				if(tabInfo!=null){
					tabInfo.deleteALL_if("Search",StringUtil.cmpMode.AscOrDesc_igC);//検索タブを除く
					page2.moveFrom(tabInfo);
				}
				f.set_selectList(2,ref page2,
					"Tab: 表示先 (移動の登録を解除するときは空白にします)",false);
				f.P_FilenameCharConv[2]=2;//スペース化
				f.P_TrimChars[2]=KjString.SpCrLfString;//改行のみトリム
				f.P_MaxLength[2]=32;

				//END EVENT 設定
				KjInputForm.InputEndEventHandler ev
					=new KjInputForm.InputEndEventHandler(moveTweetByKeywordDialogEv);
				f.addEv_OnInputEnd(ev);
				f.Obligatory=1;

				f.TopLevel=true;

				//UserStr0にTabName設定
				f.UserStr0=pageId_str;
				f.UserInt0=pageId;

				//表示
				f.Show(_f1);
				log(errTtl + KjString.str_End);
			}catch(Exception e){
				eLog(errTtl + e.ToString());
			}
		}	//moveTweetByKeywordDialog()

		//[移動]OK時
		private void moveTweetByKeywordDialogEv(Object s,InputEndEventArgs ev)
		{
			string errTtl="[moveTweetByKeywordDialogEv]";
			try{
				log(errTtl + KjString.str_Enter);

				if(ev.result==false)return;//キャンセルならばなにもしない
				if(!string.IsNullOrEmpty(ev.Select2) && ev.UserStr0.Equals(ev.Select2,StringComparison.OrdinalIgnoreCase)){
					ev.Select2="";//同じタブ→削除
				}
				Threader.X x1=new Threader.X(moveTweetByKeyword_th);
				Threader thr=new Threader(x1,new object[]{ev});
				thr.priority=-1;
				thr.go();
				log(errTtl + KjString.str_End);
			}catch{}
		}	//moveTweetByKeywordDialogEv()

		//スレッドでフィルタ登録処理
		private void moveTweetByKeyword_th(object[] prms)
		{
			string errTtl="[moveTweetByKeyword_th]";
			try{
				log(errTtl + KjString.str_Enter);

				InputEndEventArgs e=prms[0] as InputEndEventArgs;
				//入力値取得
				int pageId=e.UserInt0;
				string tabStrOld=e.UserStr0;//変換済み
				KjString kjs=new KjString(e.Select1);

				// A line picked from the rule list carries the separator and a label, and dividing
				// on the separator keeps the keyword. Example: 'spam' padded to 20 + the separator
				// + label gives 'spam' + 16 spaces, which the trim reduces to 'spam'. Typed
				// keywords without a separator pass whole.
				if(kjs.Divide(moveTweetByKeyw_separator,null)){//2020/11/30
					kjs.useFormer();
				}
				kjs.Trim("",KjString.SpCrLfChars);

				string tabStrNext=e.Select2;
				if(!string.IsNullOrEmpty(tabStrNext)){
					tabStrNext=KjString.FilenameCharsConvert(tabStrNext,2);//タブ名変換
					_f1.targetTab_checkReg(ref tabStrNext,true);
				}

				//フィルタ取得
				Hashtable info=_f1.TwTabManager.get_tabFilterText(pageId);
				if(info==null){
					info=new Hashtable();
				}

				//フィルタ保存
				lock(info.SyncRoot){
					//Hashtableからキーワード除去
					try{
						// Any old rule for the keyword is removed first. A non-blank target
						// re-adds it, so a blank target deletes it.
						if(info.Contains(kjs.String)){
							info.Remove(kjs.String);
						}
					}catch{}
					//登録
					if(!string.IsNullOrEmpty(tabStrNext)){
						info[kjs.String]=tabStrNext;
					}
					_f1.TwTabManager.set_tabFilterText(pageId,info);

					// Saved under tabStrOld, so the file is '<tab>.tx.bin' in the filter folder.
					_f1.ScnFilter.save_tabFilterText(tabStrOld,info);
				}	//lock

				log(errTtl 
					 + " pageIdstr_now=" + tabStrOld
					 + " move_scrname=" + kjs.String
					 + " pageIdstr_next=" + tabStrNext);
				string msgs=null;
				if(string.IsNullOrEmpty(tabStrNext)){
					msgs="キーワード「" + kjs.String + "」を含むツイートは、タブ「" + tabStrOld +"」に表示されます。(他タブへの移動はありません)";
				}else{
					msgs="次の新着ツイートから、タブ「" + tabStrOld
						+ "」に表示されていた キーワード「" + kjs.String
						+ "」を含むツイートは、タブ「" + tabStrNext + "」に表示されます。";
				}
				_f1.showUserMessage_cft(msgs,msgs,false);

				log(errTtl + KjString.str_End);
			}catch(Exception e){
				eLog(errTtl + e.ToString());
			}
		}	//moveTweetByKeyword_th()

//■共通フィルタ

		//全タブ共通で非表示にするScreenNameを指定するダイアログ
		public void filterOutCommonByScrnameDialog()
		{
			string errTtl="[filterOutCommonByScrnameDialog]";
			try{
				// Preselected names come from page 0's table, and candidates from
				// 'common.scrname_filter.candidates'. No UserObject is set, because the handler
				// edits _f1.CommonSnamFilter directly.
				log(errTtl + KjString.str_Enter);

				//すでにフィルタされているもの取得
				StringUtil filtered=filterOutScreenNames(0);//タブなし

				//登録済み候補
				StringUtil candidate=_f1.Env.Reg.getValues("common.scrname_filter.candidates");

				//ダイアログ用意
				KjMultiSelectForm f=new KjMultiSelectForm(
					_f1.Left + 20,_f1.Top + 20,
					"全タブ共通で非表示にするスクリーンネーム(例 @abcd など)を指定してください。(詳細は[Help]参照)",
					"Select Filtering ScreenNames (Applies this rule to all Tabs)",
					_f1.Env);

				//セレクタ初期化
				f.setSelectedAlready(filtered);	//表示済み。デフォルトのチェック有り
				f.setSelectSource(candidate);		//候補として保存済みのもの

				//END EVENT 設定
				KjMultiSelectForm.MselectEndEventHandler ev
					=new KjMultiSelectForm.MselectEndEventHandler(filterOutCommonByScrnameDialogEv);
				f.addEv_OnMselectEnd(ev);

				//onLoadデフォルト文字列
				string scrname=_f1.ScnFilter.getScreenName_grBox1MsgboxSelectedText(-1);
				// Page -1 is passed for the selected text, as in the candidate builders.
				if(scrname!=null){
					f.onLoad_defaultString=scrname;
				}

				//表示
				f.ShowDialog();

			}catch(Exception e){
				eLog(errTtl + e.ToString());
				if(twGirlsForm.DebugNow){
					MessageBox.Show(_f1, errTtl + e.ToString());
				}
			}
		}

		//フィルタ抽出終了時
		private void filterOutCommonByScrnameDialogEv(Object s,MselectEndEventArgs ev)
		{
			string errTtl="[filterOutCommonByScrnameDialogEv]";
			string str;
			char[] trimChars={
	            ' ', '\t', '　', (char)0xA0/*Nbsp*/, '\r', '\n',
	            '@',':','/'
	        };
			try{
				log(errTtl + KjString.str_Enter);

				if(!ev.result){
					return;//修正無し
				}

				//共通フィルタ取得
				Hashtable info=_f1.CommonSnamFilter;

				//スクリーンネームのみ抽出
				lock(info.SyncRoot){
					// Unlike the per-tab handler, the table is not cleared. Checked names are
					// added as hide entries on top of the existing ones, and removal happens
					// through ev.okiz below.
					while(ev.list!=null){

						//抽出文字列取得
						str=ev.list.getTop(true);
						if(str==null){
							break;//リストおわり
						}
						str=str.Trim(trimChars);
						while(str.Length>=3){//3文字未満はスルー
							if(EncDec.isAZaz09ASCII(str,new char[]{'_'})==false){
								break;//asciiOrのみ以外は除去
							}
							if(twGirlsForm.DebugNow){
								log(errTtl + " list scr_name=" + str);
							}

							//HashtableからScreenName除去
							try{
							if(info.Contains(str)) info.Remove(str);
							}catch{}
							//登録
							try{
								info[str]=null;
								break;
							}catch{
								break;
							}
						}//end of while
					}//end of while ev.list!=null

					string rk="common.scrname_filter.candidates";
					_f1.Env.Reg.setString(rk,"");

					//新候補保存
					while(true){

						//抽出文字列取得
						str=ev.okiz.getTop(true);
						if(str==null){
							break;//リストおわり
						}
						str=str.Trim(trimChars);

						//候補に残したものはフィルタから外す
						try{
							// A name left as a candidate is removed from the filter before it is
							// validated, so even entries that fail the length or ASCII test are
							// unhidden.
							if(info.Contains(str)) info.Remove(str);
						}catch{}

						// Only names of at least three ASCII letters, digits or '_' are stored
						// back as candidates.
						if(str.Length<3) continue;//3文字未満はスルー
						if(EncDec.isAZaz09ASCII(str,new char[]{'_'})==false){
							continue;//asciiOrのみ以外は除去
						}
						if(twGirlsForm.DebugNow){
							log(errTtl + " okiz scr_name=" + str);
						}

						//候補として登録
						_f1.Env.Reg.setAppend(rk,str);
					}
					// CommonSnamFilter_save runs inside the lock, after both the checked-list pass
					// and the candidate pass.
					_f1.CommonSnamFilter_save();
				}//lock
				log(errTtl + KjString.str_End);
			}catch(Exception e){
				eLog(errTtl + e.ToString());
			}
		}

		//ターゲットのScreenNameを入力して、全タブ共通で移動先タブを指定するダイアログ
		public void moveTweetCommonByScrnameDialog()
		{
			string errTtl="[moveTweetCommonByScrnameDialog]";
			try{
				log(errTtl + KjString.str_Enter);

				//ダイアログ作成
				KjInputForm f=new KjInputForm(_f1.Left+10,_f1.Top+10,
					"【移動】 表示する全ツイートのうち、次で指定するScreenNameのものは 特定のタブでの表示に変更します。",
					"Move New Tweets to the Tab Designated by This Dialog (ScreenName Filtering)",
					_f1.Env);

				//登録者取得
				StringUtil page1=new StringUtil(null);
				// Builds the same list as the per-tab move dialog, but current rules come from
				// page 0 and recent names from page -1. UserStr0 and UserInt0 are not set here.
				if(setScrnameCandidate(-1,ref page1)>0){
					page1.add("");
				}
				if(set_filterInfo(0,ref page1)>0){
					page1.add("");
				}
				if(collectScreenNames(-1,32,true,ref page1)>0){
					page1.add("");
				}
				accountSettings.addSampleUsers(ref page1);

				//input1に表示アイテム設定 : スクリーンネーム
				f.set_selectList(1,ref page1,
					"ScreenName: ターゲットのScreenName (@abcd など)",false);
				setScrnameParamSettings(ref f,1);

				//input2に表示アイテム設定 : 移動先Tabname
				StringUtil page2=new StringUtil(null);
				page2.add("");
				page2.add(TwTabMngr.str_Timeline);
				StringUtil tabInfo=_f1.targetTab_info(twGirlsForm.CTN_flags.CurrentAndClosed);
				if(tabInfo!=null){
					tabInfo.deleteALL_if("Search",StringUtil.cmpMode.AscOrDesc_igC);//検索タブを除く
					page2.moveFrom(tabInfo);
				}
				f.set_selectList(2,ref page2,
					"Tab: 表示先 (移動の登録を解除するときは空白にします)",false);
				f.P_FilenameCharConv[2]=2;//スペース化
				f.P_TrimChars[2]=KjString.SpCrLfString;//改行のみトリム
				f.P_MaxLength[2]=32;

				//END EVENT 設定
				KjInputForm.InputEndEventHandler ev
					=new KjInputForm.InputEndEventHandler(moveTweetCommonByScrnameDialogEv);
				f.addEv_OnInputEnd(ev);
				f.Obligatory=1;

				f.TopLevel=true;

				//表示
				f.Show(_f1);
				log(errTtl + KjString.str_End);
			}catch(Exception e){
				eLog(errTtl + e.ToString());
			}
		}	//moveTweetCommonByScrnameDialog()

		//[移動]OK時
		private void moveTweetCommonByScrnameDialogEv(Object s,InputEndEventArgs ev)
		{
			string errTtl="[moveTweetCommonByScrnameDialogEv]";
			try{
				log(errTtl + KjString.str_Enter);

				if(ev.result==false)return;//キャンセルならばなにもしない
				if(!string.IsNullOrEmpty(ev.Select2) && ev.UserStr0.Equals(ev.Select2,StringComparison.OrdinalIgnoreCase)){
					ev.Select2="";//同じタブ→削除
				}
				Threader.X x1=new Threader.X(moveTweetCommonByScrname_th);
				Threader thr=new Threader(x1,new object[]{ev});
				thr.priority=-1;
				thr.go();
				log(errTtl + KjString.str_End);
			}catch{}
		}	//moveTweetCommonByScrnameDialogEv()

		//スレッドで共通フィルタ登録処理
		private void moveTweetCommonByScrname_th(object[] prms)
		{
			string errTtl="[moveTweetCommonByScrname_th]";
			try{
				log(errTtl + KjString.str_Enter);

				InputEndEventArgs e=prms[0] as InputEndEventArgs;

				//入力値取得
				KjString kjs=new KjString(e.Select1);
				// Same first-word extraction as moveTweetByScrname_th. An empty result ends the
				// thread without any change.
				kjs.useFormer(' ');
				if(kjs.NOZLS) return;//空ならばなにもしない

				string tabStrNext=e.Select2;
				if(!string.IsNullOrEmpty(tabStrNext)){
					tabStrNext=KjString.FilenameCharsConvert(tabStrNext,2);//タブ名変換
					_f1.targetTab_checkReg(ref tabStrNext,true);
				}
				if(twGirlsForm.DebugNow){
					log(errTtl + " pageIdstr_next=" + tabStrNext
						+ " move_scrname=" + kjs.String);
				}
				//フィルタ取得
				Hashtable SnamFilter=_f1.TwTabManager.get_tabFilterSnam(0);
				if(SnamFilter==null){
					SnamFilter=new Hashtable();
				}

				//フィルタ保存
				lock(SnamFilter.SyncRoot){
					//HashtableからScreenName除去
					try{
						if(SnamFilter.Contains(kjs.String)){
							SnamFilter.Remove(kjs.String);
						}
					}catch{}
					//登録
					if(!string.IsNullOrEmpty(tabStrNext)){
						SnamFilter[kjs.String]=tabStrNext;
					}
					_f1.TwTabManager.set_tabFilterSnam(0,SnamFilter);

					_f1.ScnFilter.save_tabFilterSnam(null,SnamFilter);
				}	//lock

				//変更通知
				string msgs=null;
				if(string.IsNullOrEmpty(tabStrNext)){
					msgs="ユーザー @" + kjs.String + " のツイートの、共通フィルタによる他タブへの移動はありません。";
				}else{
					msgs="次の新着ツイートから、@" + kjs.String
						+ " のツイートは、タブ「" + tabStrNext + "」に表示されます。";
				}
				_f1.showUserMessage_cft(msgs,msgs,false);

				log(errTtl + KjString.str_End);
			}catch(Exception e){
				eLog(errTtl + e.ToString());
			}
		}	//moveTweetCommonByScrname_th()

//■ダイアログ表示

		//全タブ共通で非表示にするキーワードを指定するダイアログ
		public void filterOutCommonByKeywordDialog()
		{
			string errTtl="[filterOutCommonByKeywordDialog]";
			try{
				log(errTtl + KjString.str_Enter);

				//すでにフィルタされているもの取得
				StringUtil filtered=filterOutKeywords(0);//共通

				//登録済み候補
				StringUtil candidate=_f1.Env.Reg.getValues("timeline.keyw_filter.common.candidates");

				//ダイアログ用意
				KjMultiSelectForm f=new KjMultiSelectForm(
					_f1.Left + 20,_f1.Top + 20,
					"全タブで、ツイートを非表示にするための キーワード(NGワード) を指定してください。(詳細は[Help]参照)",
					"Select Filtering Keywords (NG Word) for ALL Tabs",
					_f1.Env);

				//セレクタ初期化
				f.setSelectedAlready(filtered);	//表示済み。デフォルトのチェック有り
				f.setSelectSource(candidate);		//候補として保存済みのもの

				//END EVENT 設定
				KjMultiSelectForm.MselectEndEventHandler ev
					=new KjMultiSelectForm.MselectEndEventHandler(filterOutCommonByKeywordDialogEv);
				f.addEv_OnMselectEnd(ev);

				//選択文字列をonLoad_defaultString登録
				try{
					// Page -1 supplies the selected text for the pre-fill, which is limited to
					// fewer than 64 characters.
					TextBox tbox=_f1.TwTabManager.get_grBox1_messageTbox(-1);
					string str=null;
					if(tbox!=null){
						str=tbox.SelectedText;
					}

					if(!string.IsNullOrEmpty(str) && str.Length < 64){//長文は不可
						f.onLoad_defaultString=str;
					}
				}catch{
				}

				//表示
				f.Show(_f1);

				log(errTtl + KjString.str_End);
			}catch(Exception e){
				eLog(errTtl + e.ToString());
				if(twGirlsForm.DebugNow){
					MessageBox.Show(_f1, errTtl + e.ToString());
				}
			}
		}

		//フィルタ抽出終了時
		private void filterOutCommonByKeywordDialogEv(Object s,MselectEndEventArgs ev)
		{
			string errTtl="[filterOutCommonByKeywordDialogEv]";
			// This set adds '.' to the screen-name trim set but, unlike TrimCharsForScrname,
			// leaves '#' and most other punctuation on keywords.
			char[] trimChars={
	            ' ', '\t', '　', (char)0xA0/*Nbsp*/, '\r', '\n',
	            '@',':','/','.'
	        };
			try{
				log(errTtl + KjString.str_Enter);

				if(!ev.result){
					return;//修正無し
				}
				string str;

				//既登録の移動指定を連想配列に登録
				Hashtable info=new Hashtable();
				// Same rebuild as timelineFilterKeywEv, applied to page 0: move rules survive, and
				// hide rules are replaced by the checked keywords.
				Hashtable info_org=_f1.TwTabManager.get_tabFilterText(0);
				if(info_org!=null){
					lock(info_org.SyncRoot){
						foreach(Object key in info_org.Keys){
							string val=info_org[key] as string;
							if(!string.IsNullOrEmpty(val)) info[key]=val;
						}//foreach
					}//lock
				}

				//キーワードのみ抽出
				while(ev.list!=null){
					//抽出文字列取得
					str=ev.list.getTop(true);
					if(str==null){//リストおわり
						break;
					}
					str=str.Trim(trimChars);
					while(str.Length>0){
						if(twGirlsForm.DebugNow){
							log(errTtl + " list keyw=" + str);
						}

						//Hashtableからキーワード除去
						try{
							if(info.Contains(str)) info.Remove(str);
						}catch{}
						//登録
						try{
							info[str]=null;
							break;
						}catch{
							break;
						}
					}//end of while
				}//end of while ev.list!=null
				//共通フィルタ保存
				save_tabFilterText(null,info);
				// The table was saved just before with a null tab name, which writes txFilter.bin
				// in TwitDir. It is then installed as page 0's table.
				_f1.TwTabManager.set_tabFilterText(0,info);

				//新候補保存
				{
					string rk="timeline.keyw_filter.common.candidates";
					_f1.Env.Reg.setString(rk,"");
					for(;;){

						//抽出文字列取得
						str=ev.okiz.getTop(true);
						if(str==null){//リストおわり
							break;
						}
						str=str.Trim(trimChars);
						if(str.Length<1) continue;
						if(twGirlsForm.DebugNow){
							log(errTtl + " okiz keyw=" + str);
						}

						//候補として登録
						_f1.Env.Reg.setAppend(rk,str);
					}
					log(errTtl + KjString.str_End);
				}
			}catch(Exception e){
				eLog(errTtl + e.ToString());
			}
		}

		//全タブ共通、キーワード選択後、次に表示するタブを選択するダイアログ
		public void moveTweetCommonByKeywordDialog()
		{
			string errTtl="[moveTweetCommonByKeywordDialog]";
			try{
				log(errTtl + KjString.str_Enter);

				//ダイアログ作成
				KjInputForm f=new KjInputForm(_f1.Left+10,_f1.Top+10,
					"【移動】 全ツイートのうち、特定のキーワードを含むものを他のタブでの表示に変更します。",
					"Move New Tweets to Other Tab by Keyword Filtering",
					_f1.Env);

				//input1に表示アイテム設定 : キーワード
				StringUtil page1=new StringUtil(null);
				// Same list layout as moveTweetByKeywordDialog, with candidates taken from page -1
				// and current rules from page 0.
				set_selectKeywordCandidate(-1,ref page1);//キーワード候補
				page1.add("");
				if(set_filterInfo_keyw(0,ref page1,moveTweetByKeyw_separator)>0){
					page1.add("");
				}

				//登録済み候補
				StringUtil candidate=_f1.Env.Reg.getValues("timeline.keyw_filter.common.candidates");
				if(candidate!=null && candidate.Length>0){
					page1.moveFrom(candidate);
					page1.add("");
				}

				//テスト候補
				page1.add("非実在青少年");
				page1.add("脱税総理");
				page1.add("");
				page1.add("(ここにキーワードを設定します)");

				f.set_selectList(1,ref page1,
					"Keyword: キーワード",false);
				f.P_TrimChars[1]=KjString.CrLf;

				//input2に表示アイテム設定 : 移動先Tabname
				StringUtil page2=new StringUtil(null);
				page2.add("");
				page2.add(TwTabMngr.str_Timeline);
				StringUtil tabInfo=_f1.targetTab_info(twGirlsForm.CTN_flags.CurrentAndClosed);
				if(tabInfo!=null){
					tabInfo.deleteALL_if("Search",StringUtil.cmpMode.AscOrDesc_igC);//検索タブを除く
					page2.moveFrom(tabInfo);
				}
				f.set_selectList(2,ref page2,
					"Tab: 表示先 (移動の登録を解除するときは空白にします)",false);
				f.P_FilenameCharConv[2]=2;//スペース化
				f.P_TrimChars[2]=KjString.SpCrLfString;//改行のみトリム
				f.P_MaxLength[2]=32;

				//END EVENT 設定
				KjInputForm.InputEndEventHandler ev
					=new KjInputForm.InputEndEventHandler(moveTweetCommonByKeywordDialogEv);
				f.addEv_OnInputEnd(ev);
				f.Obligatory=1;

				f.TopLevel=true;

				//表示
				f.Show(_f1);
				log(errTtl + KjString.str_End);
			}catch(Exception e){
				eLog(errTtl + e.ToString());
			}
		}	//moveTweetCommonByKeywordDialog()

		//[移動]OK時
		private void moveTweetCommonByKeywordDialogEv(Object s,InputEndEventArgs ev)
		{
			string errTtl="[moveTweetCommonByKeywordDialogEv]";
			try{
				log(errTtl + KjString.str_Enter);

				// Cancel exits. Otherwise the args go straight to the thread, with Select2
				// unchanged.
				if(ev.result==false)return;//キャンセルならばなにもしない
				Threader.X x1=new Threader.X(moveTweetCommonByKeyword_th);
				Threader thr=new Threader(x1,new object[]{ev});
				thr.priority=-1;
				thr.go();
				log(errTtl + KjString.str_End);
			}catch{}
		}	//moveTweetCommonByKeywordDialogEv()

		//スレッドで共通フィルタ登録処理
		private void moveTweetCommonByKeyword_th(object[] prms)
		{
			string errTtl="[moveTweetCommonByKeyword_th]";
			try{
				log(errTtl + KjString.str_Enter);

				InputEndEventArgs e=prms[0] as InputEndEventArgs;
				//入力値取得
				KjString kjs=new KjString(e.Select1);

				// The separator split recovers the keyword from a picked rule line, exactly as in
				// moveTweetByKeyword_th.
				if(kjs.Divide(moveTweetByKeyw_separator,null)){//2020/11/30
					kjs.useFormer();
				}
				kjs.Trim("",KjString.SpCrLfChars);

				string tabStrNext=e.Select2;
				if(!string.IsNullOrEmpty(tabStrNext)){
					tabStrNext=KjString.FilenameCharsConvert(tabStrNext,2);//タブ名変換
					_f1.targetTab_checkReg(ref tabStrNext,true);
				}

				//フィルタ取得
				Hashtable info=_f1.TwTabManager.get_tabFilterText(0);
				if(info==null){
					info=new Hashtable();
				}

				//フィルタ保存
				lock(info.SyncRoot){
					//Hashtableからキーワード除去
					try{
						if(info.Contains(kjs.String)){
							info.Remove(kjs.String);
						}
					}catch{}
					//登録
					if(!string.IsNullOrEmpty(tabStrNext)){
						info[kjs.String]=tabStrNext;
					}
					_f1.TwTabManager.set_tabFilterText(0,info);

					_f1.ScnFilter.save_tabFilterText(null,info);
				}	//lock

				log(errTtl 
					 + " move_scrname=" + kjs.String
					 + " pageIdstr_next=" + tabStrNext);

				//変更通知
				string msgs=null;
				if(string.IsNullOrEmpty(tabStrNext)){
					msgs="キーワード「" + kjs.String + "」を含むツイートの、共通フィルタによる他タブへの移動はありません。";
				}else{
					msgs="次の新着ツイートから、キーワード「" + kjs.String
						+ "」を含むツイートは、タブ「" + tabStrNext + "」に表示されます。";
				}
				_f1.showUserMessage_cft(msgs,msgs,false);

				log(errTtl + KjString.str_End);
			}catch(Exception e){
				eLog(errTtl + e.ToString());
			}
		}	//moveTweetCommonByKeyword_th()

	}	//class ScreenNameFilter
	//スクリーンネームフィルタ
}
