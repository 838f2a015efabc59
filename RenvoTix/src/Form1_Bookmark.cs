/*
 * Builds the bookmark submenu from bookmark.txt in the control directory, and handles clicks on
 * it, including adding entries and editing the file. createMenuItem_fromFile turns each line that
 * has a recognized scheme into a MenuItem whose Tag keeps the full line, and menu142childs_Click
 * parses that Tag again to push an http/https URL to the browser, open the FTP dialog, or start
 * the Add/Edit flows. Adding goes through an input form whose end event starts a
 * below-normal-priority Threader. FTP entries get a second dialog for login data, while http
 * entries run a macro through Downloader whose callback appends the line. After appending to or
 * rewriting bookmark.txt, the handlers call _f1.menu346_createFromFile to rebuild the menu.
 */
using System;

using System.Windows.Forms;

using System.Threading;

using TorveNix;
using KjFormClassNs;
using KjTcpIp;

namespace RenvoTix
{
		/// <summary>
		/// Keeps no state of its own beyond the owning form and its log, so all UI, file and
		/// registry work goes through _f1.
		/// </summary>
		public class Form1_Bookmark
		{
				private Form1 _f1;
				private DbgLog _log;
				/// <summary>
				/// Drops the message silently when the form has no log; eLog below adds a "[!]"
				/// marker for errors.
				/// </summary>
				private void log(string mess)
				{
						if(_log!=null)
							_log.wLog("[Form1_Bookmark]"+mess);
				}
				private void eLog(string mess)
				{
						if(_log!=null)
							_log.wLog("[!][Form1_Bookmark]"+mess);
				}

				// [Constructor]
				public Form1_Bookmark(Form1 f1)
				{
						_f1=f1;
						// The log is taken once here, so a later change to f1.Log is not seen by
						// this object.
						_log=f1.Log;
				}

				//////////////////////////////////////////////
				//	Menu:ブラウザ(B) 用の機能   -- Start --
				//
				//  [Entry Point] menu346_createFromFile()
				//	  bookmark.txt を元に MenuItem[]を返す
				public MenuItem[] createMenuItem_fromFile()
				{
						const string cp="[createMenuItem_fromFile]";
						try {
								log(cp+KjString.str_Enter);

								// When su comes back null, the parsing loop is skipped and the
								// menu holds only the three fixed items.
								KjLog wKjLog=new KjLog(false,_f1.CtrlDir,"bookmark","txt");
								StringUtil su=wKjLog.readFile_flags(KjLog.rMode.AutoRMode|KjLog.rMode.flag_ignoreThisTime,0);
								// Each remaining line adds one slot, e.g. 5 bookmark lines give an
								// array of 8, so the loop must use exactly one slot per line.
								int hasCount=3;		// 区切り - + 項目の追加 + 項目の編集
								if(su!=null)
								{
									// Lines starting with "//" are removed before counting, so
									// they never take a slot.
									su.deleteALL_if("//",StringUtil.cmpMode.sw);
									su.Trim(KjString.SpChars);
									su.deleteAllIfEmpty(3);				// 空白項目を削除
									hasCount+=su.Length;
								}

								MenuItem[] rmis=new MenuItem[hasCount];
								int index=0;
								while(su!=null)
								{
										// Takes the next line; the loop ends on null or an empty
										// string, so it relies on this call advancing through su.
										KjString kas=su.getTop_asKjString(true, false);
										if(kas==null || kas.NOZLS)
											break;
										// The full line goes into the Tag, because kas is cut down
										// to the menu label below.
										string fullUrl=kas.String;		// バックアップしとく


										// (AntiLink)または(Direct) の処理 -- Start --
										//  http://～            (Direct)ダイレクト
										//  http://～ (AntiLink) A-Hrefリンクを使わないファイルを作成
										// --------------------------------------------
										int u=0;
										// u records the first scheme found anywhere in the line: 1
										// http, 2 https, 3 ftp; 0 makes the line a separator.
										if(kas.indexOf_igC(0,"http://")>=0){
											u=1;
										}	else if(kas.indexOf_igC(0,"https://")>=0){
											u=2;
										}	else if(kas.indexOf_igC(0,"ftp://")>=0){
											u=3;
										}

										bool isSetined=false;
										// Used as a breakable block that runs at most once; the
										// inner loop likewise, and it is skipped for FTP so FTP
										// lines never get the AntiLink label.
										while(u!=0)		// not continue.
										{
											bool isAntiLink=false;
											while(u!=3)	// for the FTP.
											{
												KjString ftpfkas=new KjString(kas.String);
												if(!ftpfkas.LastDivide("(",null))
													break;
												ftpfkas.useLatter();
												if(!ftpfkas.LastDivide(")",null))
													break;
												ftpfkas.useFormer();
												ftpfkas.Trim(null,KjString.SpChars);
												if(!ftpfkas.Equals_igC("AntiLink"))
													break;
												isAntiLink=true;
												break;
											}
											// Keeps the text before the first "://", e.g. "News
											// http", and the cut at the last space/CR/LF below
											// leaves "News"; with no space before the scheme the
											// label stays as the scheme word.
											if(kas.Divide("://",null))
												kas.useFormer();

											int pos=kas.lastIndexOfAny(0,KjString.SpCrLfString,-1);
											if(pos>0)
												kas.substring(0,pos,true);
											kas.Trim(null,KjString.SpChars);

											// An empty label leaves isSetined false, so the line
											// becomes a separator.
											if(kas.NOZLS)
												break;

											if(isAntiLink)
												kas.String="[AntiLink] "+kas.String;
											else if(u==3)
												kas.String="[Ftp] "+kas.String;

											rmis[index]=new MenuItem(kas.String);
											rmis[index].Index=index;
											rmis[index].Tag=fullUrl;		// バックアップから復活
											rmis[index].Click+=new System.EventHandler(menu142childs_Click);

											isSetined=true;
											break;
										}

										// Unrecognized lines still take their slot as "-", which
										// keeps index equal to the counted lines.
										if(!isSetined)
										{
											rmis[index]=new MenuItem("-");
											rmis[index].Index=index;
										}

										index++;
								}


								// Bookmark lines always contain "://", so their Tags cannot equal
								// the "Add" and "Edit" commands set here.
								rmis[index]=new MenuItem("-");
								rmis[index].Index=index;
								index++;
								rmis[index]=new MenuItem("■ Add the Bookmark (ブックマーク追加) ...");
								rmis[index].Index=index;
								rmis[index].Tag="Add";
								rmis[index].Click+=new System.EventHandler(menu142childs_Click);
								index++;
								rmis[index]=new MenuItem("■ Edit Bookmarks (ブックマーク編集) ...");
								rmis[index].Index=index;
								rmis[index].Tag="Edit";
								rmis[index].Click+=new System.EventHandler(menu142childs_Click);
								index++;

								log(cp+KjString.str_End);
								return rmis;
						}	catch(Exception ex) {
								// On any exception the method returns null, so the caller must
								// handle a missing menu.
								eLog(cp+ex.ToString());
						}

						return null;
				}
				// サブ・メニュー選択で開く
				//
				private void menu142childs_Click(object sender, System.EventArgs e)
				{
						try {
								MenuItem mis=sender as MenuItem;
								// The Tag is "Add", "Edit", or a full bookmark line saved by
								// createMenuItem_fromFile.
								KjString fullUrl=new KjString(mis.Tag as string);		// full url.

								if(fullUrl.Equals("Add")){ // system命令
										menu142childs_add(mis);
										return;
								}
								if(fullUrl.Equals("Edit")){
										menu142childs_edit(mis);
										return;
								}
								// 末尾が(AntiLink)または(Direct)に依る処理
								// --------------------------------------------
								//  http://～            (Direct)ダイレクト
								//  http://～ (AntiLink) A-Hrefリンクを使わないファイルを作成
								string repProto="http";
								// The first "://" marks the bookmarked URL: the word just before
								// it is the scheme, and the part after is the host and path plus
								// any "(option)" suffix.
								bool hasKey=fullUrl.Divide("://",null);
								// head is the text before the first "://", so EndsWith matches
								// "News http" as http; https sets repProto, ftp opens the FTP
								// dialog, and anything else only shows a message.
								KjString head=new KjString(hasKey?fullUrl.DivFormer:null);
								if(!(hasKey && head.EndsWith_igC("http"))){
										if(hasKey && head.EndsWith_igC("https"))
												repProto="https";
										else
										{
												if(hasKey && head.EndsWith_igC("ftp")){
														Form1_ftpMenu f21=new Form1_ftpMenu(_f1,_f1);
														f21.show_ftpDialog(mis);
														return;
												}
												MessageBox.Show(_f1,"bookmark? "+fullUrl.String);
												return;
										}
								}
								// Keeps the part after "://", e.g. "h/p (Direct)".
								fullUrl.useLatter();
								fullUrl.TrimEnd(KjString.SpChars);


								// Both an "(AntiLink)" suffix and no suffix give AntiLink mode;
								// only "(Direct)" makes isDirect true, e.g. "h/p (Direct)" becomes
								// "h/p" with isDirect set.
								bool isDirect=false;	// 省略時は AntiLink.
								string tail="(AntiLink)";
								if(fullUrl.EndsWith_igC(tail))
								{
										fullUrl.trimTail(tail.Length,null,true);
								}else
								{
										tail="(Direct)";
										if(fullUrl.EndsWith_igC(tail))
										{
											fullUrl.trimTail(tail.Length,null,true);
											isDirect=true;
										}
								}
								fullUrl.TrimEnd(KjString.SpChars);


								// The scheme is rebuilt from repProto, e.g. "https" + "://" +
								// "h/p".
								_f1.shortCut.hdt_urlBrowserPush(isDirect,repProto+"://"+fullUrl.String);

						}	catch(Exception ex)	{
								MessageBox.Show(ex.ToString());
						}
				}

				//	subMenu新規登録
				private void menu142childs_add(MenuItem mis)
				{
						// Formを開く
						try {
								// Form fields: 1 title, 2 URL, 3 AntiLink choice.
								KjInputForm caller=new KjInputForm(_f1.Left+10,_f1.Top+10,
										"http://～, https://～ または ftp://～ をブックマークします",
										"Bookmark (URLブックマーク)",_f1.Colors);
								StringUtil su=new StringUtil(null,0);
								su.add("(ブックマークの名称)");
								// The clipboard is offered as a title if it has 1 to 255
								// characters; "://" is replaced with full-width characters because
								// the click handler splits the saved line at its first "://".
								KjString titleString=KjFormCls.getClipboard(null);
								if(titleString.Length>0 && titleString.Length<256)
								{
										titleString.Replace("://","：／／",true);
										su.add(titleString.String);
								}
								caller.set_selectList(1,ref su,"Title",false);

								StringUtil su2=new StringUtil(null,0);
								titleString=KjFormCls.getClipboard(null);
								titleString.Trim(null,KjString.SpCrLfChars);
								// The clipboard is offered as the URL only when it starts with a
								// supported scheme (case-sensitive here).
								if(titleString.StartsWith("https://"))
										su2.add(titleString.String);
								else if(titleString.StartsWith("http://"))
										su2.add(titleString.String);
								else if(titleString.StartsWith("ftp://"))
										su2.add(titleString.String);

								caller.set_selectList(2,ref su2,"URL (http://～ または https://～ または ftp://～)",false);
								caller.set_ImeMode(2,ImeMode.Off);
								caller.add_onChageAction(2,"^i:","ftp://",3,"vis:off/");
								caller.add_onChageAction(2,"^i:","http://",3,"vis:on/");
								caller.add_onChageAction(2,"^i:","https://",3,"vis:on/");
								caller.P_TrimChars[2]=KjString.SpCrLfString;

								StringUtil su3=new StringUtil(null,0);
								su3.put("Direct: 使用しない (そのままWebブラウザにURLをプッシュします)");
								su3.put("AntiLink: 使用する (A-hrefリンクを無効にしたローカルファイルを作成)");
								caller.set_selectList(3,ref su3,"AntiLinkの使用",true);

								KjInputForm.InputEndEventHandler db=new KjInputForm.InputEndEventHandler(menu142childs_Ev);
								caller.addEv_OnInputEnd(db);

								caller.Obligatory=7;
								caller.Show(_f1);


						}	catch {
						}
				}

				void menu142childs_Ev(object s,InputEndEventArgs ev)
				{
						try {
								// A false result means the form was cancelled, so nothing is
								// saved.
								if(ev.result==false)
										return;

								KjString kas1=new KjString(ev.Select1);
								kas1.Trim("",KjString.SpCrLfChars);
								KjString kas2=new KjString(ev.Select2);
								kas2.Trim("",KjString.SpCrLfChars);

								// The scheme is checked case-insensitively; anything else is
								// rejected with a message.
								int httpsCond=0;
								if(kas2.StartsWith_igC("http://")){

										httpsCond=1;

								}	else if(kas2.StartsWith_igC("https://")){

										httpsCond=2;

								}	else if(kas2.StartsWith_igC("ftp://")){

										httpsCond=3;

								}

								if(httpsCond==0)
								{
										MessageBox.Show(_f1,"正しくないURLです。\r\n"+kas2.String,"Error: Bad URL");
										return;
								}

								if(httpsCond==3){
										// The FTP path passes only title and URL, while the http
										// path also passes ev so the worker can read Select3, the
										// AntiLink choice.
										Threader t1=new Threader(new Threader.X(addBookmark_ftpPage2_th),new object[2]{kas1.String,kas2.String});
										t1.priority=-2;		// below normal
										t1.go();
								}	else {
										Threader t1=new Threader(new Threader.X(addBookmark_httpPage2_th),new object[3]{kas1.String,kas2.String,ev});
										t1.priority=-2;		// below normal
										t1.go();
								}

						}	catch {
						}
				}

				//
				//  FTP: ダイアログでログイン情報を入力し、bookmark.txt へ push する
				//
				private void addBookmark_ftpPage2_th(object[] prm)
				{
						try {
								Thread.Sleep(0);
								// The dialog builder and its two arguments are handed to the
								// form's execDlg_p2 instead of being built on this worker thread.
								_f1.execDlg_p2(new Form1.DLG_p2(dlg_addBookmark_ftpPage2),new object[2]{prm[0],prm[1]});
						}	catch {
						}
				}
				private void dlg_addBookmark_ftpPage2(object p_title,object p_url)
				{
						try {
								string title=p_title as string;
								string url=p_url as string;
								KjInputForm caller2=new KjInputForm(_f1.Left+15,_f1.Top+15,
									url+" をブックマークします。\r\n"
									+"必要な場合はFtpサーバへのログインユーザとパスワードを設定してください (省略可)。",
									title+" : "+url,_f1.Colors);

								// Username candidates are empty entries, anonymous, a sample
								// login, and clipboard text of 1 to 63 characters.
								StringUtil su2=new StringUtil(null,0);
								su2.put("");
								su2.put("anonymous");
								su2.put("anonymous@ftp.example.com");
								su2.put("");
								KjString titleString2=KjFormCls.getClipboard(null);
								if(titleString2.Length>0 && titleString2.Length<64)
								{
										su2.put(titleString2.String);
								}
								caller2.set_selectList(1,ref su2,"Username: FTPログインユーザーネーム (不要なら省略)",false);
								caller2.P_TrimChars[1]=KjString.SpCrLfString;

								StringUtil su3=null;
								caller2.set_selectList(2,ref su3,"Password: FTPログインパスワード (不要なら省略)",false);
								caller2.passwMode=2;

								KjInputForm.InputEndEventHandler db=new KjInputForm.InputEndEventHandler(addBookmark_ftpPage2_Ev);
								caller2.addEv_OnInputEnd(db);

								// Title and URL travel through UserStr0/UserStr1, so the end event
								// can write the line.
								caller2.UserStr0=title;
								caller2.UserStr1=url;

								caller2.FormHeight=300;
								caller2.Show(_f1);
						}	catch(Exception ex)	{
								try {
										_f1.Henrietta.add_wM(ex.ToString()+KjString.CrLf);
								}	catch {
								}
						}
				}

				void addBookmark_ftpPage2_Ev(object s,InputEndEventArgs ev)
				{
						try {
								if(ev.result==false)
										return;
								// Saved as "title url" or "title url (user)"; the menu parser
								// skips the parenthesis check for FTP, so "(user)" never changes
								// the label.
								KjString k_User=new KjString(ev.Select1);
								KjString k_Passw=new KjString(ev.Select2);
								k_User.Trim(null,KjString.SpCrLfChars);

								KjLog wKjLog=new KjLog(false,_f1.CtrlDir,"bookmark","txt");
								wKjLog.writeText_openAppend("UTF-8",true);
								if(k_User.NOZLS){
										wKjLog.writeText_one(ev.UserStr0+" "+ev.UserStr1);
								}	else {
										wKjLog.writeText_one(ev.UserStr0+" "+ev.UserStr1+" ("+k_User.String+")");
										// A password is stored only when both user and password
										// are non-empty, under "ftp.loginInfo." plus the Base64 of
										// the UTF-8 username, with the value passed through
										// Rossa.encode.
										if(k_Passw.Length>0){
												string base64str=EncDec.convToBase64str_fromStr(k_User.String,"UTF-8");
												_f1.Reg.setString("ftp.loginInfo."+base64str,Rossa.encode(k_Passw.String,"ENCRYPTION_KEY_PLACEHOLDER"));
										}
								}
								wKjLog.Close();

								_f1.menu346_createFromFile();
						}	catch(Exception ex)	{
								try {
										_f1.Henrietta.add_wM(ex.ToString()+KjString.CrLf);
								}	catch {
								}
						}
				}

				// SubMenuの HTTP bookmark 編集
				private void menu142childs_edit(MenuItem mis)
				{
						try {
								// Opens bookmark.txt as editable text with a SAVE button; UserObj
								// "bookmark" comes back in the close event to pick the file to
								// rewrite.
								Form3 caller=new Form3(_f1.Left+10,_f1.Top+10,_f1,false,false);
								caller.setDispMode_browserButton(false,false);
								caller.set_textEditFile(false,_f1.CtrlDir+"\\bookmark.txt",null);
								Form3.OpenOptions opOpt=Form3.OpenOptions.flg_text|Form3.OpenOptions.flg_blackback;
								caller.set_displayText(null,"Edit Bookmarks: ブックマークの編集",opOpt);
								Form3.Form3CloseEventHandler ev=new Form3.Form3CloseEventHandler(menu142_httpBookmark_editEnd_Ev);
								caller.addEv_OnForm3Close(ev);
								caller.useCancelButton(false,"SAVE","ブックマークを保存して終了します");
								caller.UserObj="bookmark";
								caller.set_guidanceMessage("ブックマークの編集 (位置の入れ替え、削除)",_f1.HelpDir+"\\"+"edit_bookmark.txt","Help","Edit Bookmark");
								caller.ShowDialog(_f1);
						}	catch {
						}

				}
				//	ブックマーク編集の終了 ファイル更新
				private void menu142_httpBookmark_editEnd_Ev(object s,Form3CloseEventArgs ev)
				{
						try {
								if(ev.isCanceled)
										return;
								// Edited lines are trimmed and emptied lines dropped, then the
								// file is rewritten from scratch in UTF-8; "//" lines are kept and
								// only skipped at menu build.
								StringUtil su=new StringUtil(null,0);
								su.split_byLine(ev.contents);
								su.Trim(KjString.SpChars);
								su.deleteAllIfEmpty(3);
								string fName=ev.UserObj as string;
								KjLog wKjLog=new KjLog(false,_f1.CtrlDir,fName,"txt");
								wKjLog.writeText_openAfresh("UTF-8",true);
								wKjLog.writeStringUtil(su,null);
								wKjLog.Close();
								if(fName.Equals("bookmark")){
										_f1.menu346_createFromFile();
								}
						}	catch {
						}

				}
				//
				//	addBookmark_httpPage2_th ... 外部のmacroを起動して WebPageの情報を取得
				//
				private void addBookmark_httpPage2_th(object[] prm)
				{
						const string cp="[addBookmark_httpPage2_th]";
						try {
								log(cp+KjString.str_Enter);
								// prm holds title, URL and the input event; the macro receives
								// title, URL and the AntiLink choice text in that order.
								InputEndEventArgs ecg=prm[2] as InputEndEventArgs;
								StringUtil param=new StringUtil(null,0);
								param.add(prm[0] as string);
								param.add(prm[1] as string);
								param.add(ecg.Select3);

								string macroFile2=_f1.CtrlDir+"\\macro\\zzSystem-createReferer.txt";
								Downloader downloader=new Downloader(param,macroFile2,_f1.Colors,_f1.PROXY,_log);
								downloader.mDLG_endNotice=new Downloader.DLG_endNotice(addBookmark_httpPage2_macroCallback);
								downloader.exec(_f1.BaseDir+"\\downLoad",_f1,_f1);

								log(cp+KjString.str_End);
						}	catch {
						}
				}
				private void addBookmark_httpPage2_macroCallback(string macroFile,StringUtil output,int endCode)
				{
						try {
								// Only endCode 1 counts as success; other codes are reported with
								// the macro output joined by CrLf.
								if(endCode!=1){
										_f1.Henrietta.add_wM("[?] macro \""+macroFile+"\" endCode="+endCode+KjString.CrLf+output.get_connectedValue(KjString.CrLf,true));
										return;
								}
								// Output order: title, URL, choice text, then a full URL or an
								// "NG:" message; the proto is AntiLink only when the choice starts
								// with "AntiLink:", as in the form's list.
								string title=output[0];
								string url=output[1];
								string proto="Direct";
								KjString direct=new KjString(output[2]);
								if(direct.StartsWith_igC("AntiLink:")){
										proto="AntiLink";
								}
								KjString fullURL=new KjString(output[3]);
								if(fullURL.StartsWith("NG:")){
										// An "NG:" result is shown in a popup and nothing is
										// written.
										PopupMessage.execBy_DLG(_f1,fullURL.String,30,(PopupMessage.DispMode)(1<<15),_f1.Colors);
										return;
								}

								if(fullURL.Divide("://",null)){
										fullURL.useLatter();
								}	else {
										fullURL.String=null;
								}
								fullURL.Trim(null,KjString.SpCrLfChars);
								KjLog wKjLog=new KjLog(false,_f1.CtrlDir,"bookmark","txt");
								wKjLog.writeText_openAppend("UTF-8",true);
								if(fullURL.NOZLS){
										wKjLog.writeText_one(title+" "+url+" ("+proto+")");
								}	else {
										wKjLog.writeText_one(title+" "+url+"(base=//"+fullURL.String+") ("+proto+")");
								}
								wKjLog.Close();

								_f1.menu346_createFromFile();
						}	catch {
						}
				}

		}
}
