/*
 * Runs account-level maintenance for the accountSettings form. Each action is split into a
 * worker-thread method that does the slow work and a dialog method that is handed to
 * _f1.execDlg_p1 or execDlg_p2 when a form must be shown. The screen-name list cleanup copies
 * every line that is not on the account's follow-NG table into a ".new" file, then swaps that file
 * in and keeps a ".bak". Timestamp checking deals the accounts round-robin to several Threader
 * workers. The shared end counter re-enables the menu items when the last worker finishes, and a
 * static flag lets Stop halt every worker between accounts.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using KjFormClassNs;
using TorveNix;
using oAuthTwit;

namespace twitteryGirls {
	public partial class accountSettings {

		/// <summary>
		/// Worker for the screen-name list cleanup. prms[0] is an InputEndEventArgs: UserStr0 names
		/// the account and Select1 the list file. The method returns without a message when either
		/// one is missing.
		/// </summary>
		private void updateScreenNameList_th(object[] prms) {
			string myName="[updateScreenNameList_th]";
			KjLog lgIn=null;
			try {
				log(myName+KjString.str_Enter);
				string tmp;
				InputEndEventArgs ev=prms[0] as InputEndEventArgs;
				string shortName=ev.UserStr0;
				AccountContainer ac=this._f1.MyAccounts.get_AccountContainer_alt(shortName,false);
				if(ac==null) { return; }
				string snlFile=ev.Select1;
				if(!KjFile.Exists(snlFile,false)) { return; }
				// The path is kept in this field and, after a successful update, saved in the
				// registry under "SNL.Update" so the dialog can offer it again.
				this.dlg_updateScreenNameList_SNL=snlFile;
				if(twGirlsForm.DebugNow) { log(myName+" ScreenName List: "+this.dlg_updateScreenNameList_SNL); }
				Hashtable ngTableLwr=null;//ローカルから取ってくる
				Hashtable ngTable=ac.followNgUser_Duplicate();
				if(ngTable==null) {
					this._f1.showUserMessage_cft("ユーザー「"+ac.LongName+"」は「フォローNGリスト」を持っていません。",ac.LongName+": This account has not \"follow NG list\"",false);
					return;
				}
				// Copies each non-empty string key of the NG table as it stands. The inner while
				// runs at most once per key, and an exception on the assignment only skips that
				// key. The name read from each line is lowercased before lookup, so a key matches
				// only when it is stored in that form.
				ngTableLwr=new Hashtable();
				foreach(object tmpKey in ngTable.Keys) {
					string tmpSn=tmpKey as string;
					while(!string.IsNullOrEmpty(tmpSn)) {
						object tmp2=ngTable[tmpKey];
						try {
							ngTableLwr[tmpSn]=tmp2;//2013-09-01  exception
						} catch {
							break;
						}
						break;
					}
				}
				if(twGirlsForm.DebugNow) { log(myName+" ngTableLwr has "+ngTableLwr.Count+" users."); }
				lgIn=new KjLog(snlFile,false);
				KjLog lgOut=new KjLog(snlFile+".new",false);
				if(!lgIn.readText_open(null)) {
					MessageBox.Show("Bad File: "+snlFile);
					return;
				}
				if(!lgOut.writeText_openAfresh(null,true)) {// null, autodel
					MessageBox.Show("Cannot Open: "+lgOut.FileName);
					return;
				}
				int lvmCount=0;
				StringBuilder deletedLines=new StringBuilder();//2012-07-16
				int delCount=0;
				// Each line is trimmed and then copied unchanged if it is shorter than 3
				// characters or starts with '#' or "//". Blank lines and comments always survive
				// and are counted neither as kept nor as deleted.
				while((tmp=lgIn.ReadLine())!=null) {
					tmp=tmp.Trim(KjString.SpCrLfLrmChars);
					if(tmp.Length<3) {
						lgOut.writeText_one(tmp);
						continue;
					}
					if(tmp[0]=='#' || tmp.StartsWith("//",System.StringComparison.Ordinal)) {
						lgOut.writeText_one(tmp);
						continue;
					}
					KjString tmpKj=new KjString(tmp);
					// The candidate name is cut out of the line with substringUntil, using spaces,
					// CR/LF, '@', ':', ';', '#' and quotes as the stop set. A name shorter than 3
					// characters is kept without a lookup.
					string bufferedName=tmpKj.substringUntil(0,KjString.SpCrLfString+"@:;#\"'",null,true);
					tmpKj.String=bufferedName;
					if(tmpKj.Length<3) { lgOut.writeText_one(tmp); continue; }
					tmpKj.ToLower();
					// A matching line goes only to deletedLines. For example, 10 name lines with 2
					// matches give lvmCount 8 and delCount 2.
					if(ngTableLwr.Contains(tmpKj.String)) {
						deletedLines.Append(tmp); deletedLines.Append(KjString.CrLf);
						delCount++;
					} else {
						lgOut.writeText_one(tmp);
						lvmCount++;
					}
				}
				// Both files must be closed before the renames. The original becomes ".bak" first,
				// so the ".new" file can then take the original name.
				lgIn.Close();
				lgOut.Close();
				KjFile.Rename(snlFile,snlFile+".bak",true);
				KjFile.Rename(snlFile+".new",snlFile,true);
				// deleted_lines.txt in the work directory is opened afresh each run, so it holds
				// only the lines removed this time.
				lgOut=new KjLog(_f1.Env.WorkDir+"\\deleted_lines.txt",false);//2012-07-16
				lgOut.writeText_openAfresh(null,true);
				lgOut.writeText_one(deletedLines.ToString());
				lgOut.Close();
				string mes="ScreenNameリスト「"+snlFile+"」をアップデートしました。"
								+KjString.CrLf+KjString.CrLf
								+lvmCount+"[件] のユーザーが残っています。"+KjString.CrLf
								+delCount+"[件] のユーザーが削除されました。"
								;
				_f1.showUserMessage_cft(mes
								,ac.LongName+": Updated "+snlFile+" , deleted "+delCount+" users.",false);
				_f1.Env.Reg.setString("SNL.Update",dlg_updateScreenNameList_SNL);
				log(myName+KjString.str_End);
			} catch(Exception ex) {
				eLog(myName+ex.ToString());
			} finally {
				if(lgIn!=null) { lgIn.Close(); }
			}
		}

		/// <summary>
		/// Fetches the account named in Select1's blocked users through BlockingInfo. Results
		/// starting with NG_PREFIX, an empty table or a null name list each end with a user
		/// message. Otherwise the names go to dlg_unblockDialog through execDlg_p2.
		/// </summary>
		private void unblock_th(object[] prms) {
			string rr;
			string myName="[Unblock_th]";
			try {
				log(myName+KjString.str_Enter);
				InputEndEventArgs ev=prms[0] as InputEndEventArgs;
				AccountContainer ac=this._f1.MyAccounts.get_AccountContainer_alt(ev.Select1,false);
				if(ac==null) { return; }
				BlockingInfo blck=new BlockingInfo(this._f1);
				Hashtable blockingTable=null;
				rr=blck.get_blockingUsers(ac,ref blockingTable);
				if(rr.StartsWith(KjString.NG_PREFIX,System.StringComparison.Ordinal)) {
					_f1.showUserMessage_cft("【"+ac.LongName+"】 サーバーからエラー応答です。"+KjString.CrLf+rr,ac.LongName+": blocking info error, "+rr,false);
					return;
				}
				if(blockingTable==null || blockingTable.Count<1) {
					_f1.showUserMessage_cft("【"+ac.LongName+"】 ブロック中のユーザーはありません。",ac.LongName+": No blocking users.",false);
					return;
				}
				string[] blockingScrnames=blck.getNeta_blockingUsers(blockingTable);
				if(blockingScrnames==null) { _f1.showUserMessage_cft("【"+ac.LongName+"】 No Contents.",ac.LongName+": getNeta_blockingUsers() returned null.",false); return; }
				_f1.execDlg_p2(this.dlg_unblockDialog,ev,blockingScrnames);
				log(myName+KjString.str_End);
			} catch(Exception ex) {
				eLog(myName+ex.ToString());
				if(twGirlsForm.DebugNow) { MessageBox.Show(_f1,myName+ex.ToString()); }
			}
		}

		/// <summary>
		/// Shows the blocked names in a multi-select KjSelectForm owned by _f1. The account string
		/// is stored with set_userParam, and confirming calls unblockDialogEv.
		/// </summary>
		private void dlg_unblockDialog(object _ev,object _neta) {
			string myName="[dlg_unblockDialog]";
			try {
				log(myName+KjString.str_Enter);
				InputEndEventArgs ev=_ev as InputEndEventArgs;
				string[] contents=_neta as string[];
				string user_str=ev.Select1;
				// The title count is contents.Length/3; for example, 30 entries show 10.
				int very_many=contents.Length/3;
				KjSelectForm frmU=new KjSelectForm(
					 _f1.Left+10
					,_f1.Top+10
					,_f1.Env
					,contents
					,0
					,"ブロックを解除する: Unblock User(s)   【"+user_str+"】   全"+very_many+"件"
					);
				frmU.addEv_OnSelectOk(this.unblockDialogEv);
				frmU.TopLevel=true;
				frmU.MultiSelect=true;
				frmU.hideDisplay_value();// MultiSelect==true なので、画面の右側に回答結果を表示する領域を空けているが、それは邪魔なので、開けないようにしている。
				frmU.FormWidth=750;
				frmU.FormHeight=350;
				frmU.set_userParam(-1,user_str);
				frmU.noticeCurrentItem=this.dlg_selectformOpt_showUserInfo;
				frmU.Show(_f1);
				log(myName+KjString.str_End);
			} catch(Exception ex) {
				eLog(myName+ex.ToString());
			}
		}

		/// <summary>
		/// Called when the selection is confirmed. The unblocking is passed to unblockDialog_th on
		/// a Threader at priority -2, so the per-user server calls do not run inside the event
		/// handler.
		/// </summary>
		private void unblockDialogEv(object s,SelectOkEventArgs ev) {
			string myName="[unblockDialogEv]";
			try {
				log(myName+KjString.str_Enter);
				Threader th=new Threader(unblockDialog_th,new object[] { ev });
				th.priority=-2;
				th.go();
				log(myName+KjString.str_End);
			} catch(Exception ex) {
				eLog(myName+ex.ToString());
				if(twGirlsForm.DebugNow) MessageBox.Show(_f1,myName+ex.ToString());
			}
		}

		private void unblockDialog_th(object[] prms) {
			string rr=null;
			string myName="[unblockDialog_th]";
			try {
				if(twGirlsForm.DebugNow) log(myName+KjString.str_Enter);
				SelectOkEventArgs ev=prms[0] as SelectOkEventArgs;
				string userStr=ev.user_str;
				AccountContainer ac=this._f1.MyAccounts.get_AccountContainer_alt(userStr,false);
				if(ac==null) {
					MessageBox.Show(_f1,"アカウント「"+userStr+"」がありません");
					return;
				}
				BlockingInfo unblk=new BlockingInfo(this._f1);
				// selectedValue holds the chosen names joined by ev.Separator, and they are taken
				// off one at a time with getTop. Each unblockUser result is only logged in debug
				// mode, so a failure on one name does not stop the rest.
				KjString sys=new KjString( ev.selectedValue );//2012-07-18
				StringUtil sep=sys.split_byStr(ev.Separator);
				
				while( sep!=null && (rr=sep.getTop(true))!=null ) {
					if(twGirlsForm.DebugNow) log(myName+" tmp="+rr);
					rr=unblk.unblockUser(ac,rr);
					if(twGirlsForm.DebugNow) log(myName+" unblockUser() returned "+rr);
				}
				if(twGirlsForm.DebugNow) log(myName+KjString.str_End);
			} catch(Exception ex) {
				eLog(myName+ex.ToString());
			}
		}

		/// <summary>
		/// Writes every registered long name to "Dump My Accounts.txt" on the desktop, one per
		/// line. When check1 is 1, each name is first converted with
		/// ScreenNameFilter.convToScrname. The file is then opened with execWebApp and its path
		/// reported. Any exception is swallowed without a message.
		/// </summary>
		private void dumpMyAccount_th(object[] prms) {
			try {
				Thread.Sleep(100);
				InputEndEventArgs ev=prms[0] as InputEndEventArgs;
				bool useScreenName=false;//Longname;
				if(ev.check1==1) { useScreenName=true; }
				StringUtil ts=new StringUtil(null,0);
				this._f1.MyAccounts.get_MyLongnameList_ex(ref ts,false,null);
				if(ts.Length<1) {
					MessageBox.Show(_f1,"アカウントの登録がありません");
					return;
				}
				KjLog lg=new KjLog(KjDir.DesktopDirectory+"\\Dump My Accounts.txt",false);
				if(!lg.writeText_openAfresh(null,true)) { return; }// null, autodel
				string tmp;
				while(true) {
					tmp=ts.getTop(true);
					if(tmp==null) break;
					if(useScreenName) tmp=ScreenNameFilter.convToScrname(tmp);
					lg.writeText_one(tmp);
				}
				lg.Close();
				this._f1.Env.execWebApp(lg.FileName);
				this._f1.showUserMessage_cft("登録されているアカウントの一覧を「"+ lg.FileName +"」に出力しました。",
										"Dump My Accounts, "+ lg.FileName,true);
			} catch { }
		}

		/// <summary>
		/// Looks up the account named in Select1 and hands it, together with the event, to
		/// dlg_changeAppKeysDialog through execDlg_p2. An unknown account ends silently.
		/// </summary>
		private void changeAppKeys_th(object[] prms) {
			try {
				Thread.Sleep(50);
				InputEndEventArgs ev=prms[0] as InputEndEventArgs;
				AccountContainer ac=this._f1.MyAccounts.get_AccountContainer_alt(ev.Select1,false);
				if(ac==null) { return; }
				_f1.execDlg_p2(this.dlg_changeAppKeysDialog,prms[0],ac);
			} catch { }
		}

		private void dlg_changeAppKeysDialog(object _ev,object _ac) {
			string myName="[dlg_changeAppKeysDialog]";
			try {
				log(myName+KjString.str_Enter);
				AccountContainer ac=_ac as AccountContainer;
				KjInputForm ipfrm=new KjInputForm(
					 this._f1.Left-10
					,this._f1.Top-10
					,"アカウント「" +ac.LongName+ "」で使用する アプリケーションキー(ConsumerKey, ConsumerSecret) を変更します。"
					,ac.LongName+": Change ConsumerKey and ConsumerSecret"
					,_f1.Env);

				// The current consumer key is offered as a preset only when it is non-null and
				// differs from both TW_consumerkey and TW_consumerkey_Const. The while runs at
				// most once, and a break skips the add. Field 1 accepts 16 to 30 characters with
				// the IME off.
				StringUtil rec1=new StringUtil(null,0);
				while(ac.Consumerkey!=null) {
					if(twGirlsForm.TW_consumerkey.Equals(ac.Consumerkey,System.StringComparison.Ordinal)) { break; }
					if(twGirlsForm.TW_consumerkey_Const.Equals(ac.Consumerkey,System.StringComparison.Ordinal)) { break; }
					rec1.add(ac.Consumerkey);
					break;
				}
				ipfrm.set_selectList(1,ref rec1,"cKey: oAuth Consumer Key",KjInputForm.SelectorType.SET_AND_EDIT );
				ipfrm.set_ImeMode(1,ImeMode.Off);
				ipfrm.P_pasteAtOnce[1]="/";
				ipfrm.P_MaxLength[1]=30;
				ipfrm.P_MinLength[1]=16;
				
				// Same preset rule for the consumer secret against TW_consumersecret and
				// TW_consumersecret_Const. Field 2 accepts 30 to 60 characters.
				StringUtil rec2=new StringUtil(null,0);
				while(ac.ConsumerSecret!=null) {
					if(twGirlsForm.TW_consumersecret.Equals(ac.ConsumerSecret,System.StringComparison.Ordinal)) { break; }
					if(twGirlsForm.TW_consumersecret_Const.Equals(ac.ConsumerSecret,System.StringComparison.Ordinal)) { break; }
					rec2.add(ac.ConsumerSecret);
					break;
				}
				ipfrm.set_selectList(2,ref rec2,"cSec: oAuth Consumer Secret",KjInputForm.SelectorType.SET_AND_EDIT );
				ipfrm.set_ImeMode(2,ImeMode.Off);
				ipfrm.P_MaxLength[2]=60;
				ipfrm.P_MinLength[2]=30;


				ipfrm.addEv_OnInputEnd(changeAppKeysDialogEv);
				ipfrm.Obligatory=3;
				ipfrm.TopLevel=true;
				// changeAppKeysDialogEv_th reads the account back from ev.UserObj, so it must be
				// set here.
				ipfrm.UserObj=ac;
				ipfrm.Show(_f1);
				log(myName+KjString.str_End);
			} catch { }
		}

		private void changeAppKeysDialogEv(Object s, InputEndEventArgs ev2) {
			string myName="[changeAppKeysDialogEv]";
			try {
				log(myName+KjString.str_Enter);
				// Only a confirmed input (result true) starts the worker; a cancel does nothing.
				if(!ev2.result) { return; }
				Threader.X proc=new Threader.X(changeAppKeysDialogEv_th);
				Threader th=new Threader(proc,new object[] { ev2 });
				th.go();
			} catch { }
		}

		private void changeAppKeysDialogEv_th(object[] prms) {
			string rr;
			string myName="[changeAppKeysDialogEv_th]";
			try {
				log(myName+KjString.str_Enter);
				Thread.Sleep(0);
				InputEndEventArgs ev=prms[0] as InputEndEventArgs;
				AccountContainer ac=ev.UserObj as AccountContainer;
				if(ac==null) { return; }
				string cKey=ev.Select1;
				string cSec=ev.Select2;
				oAuthTwit.oAuthTwitter xoauth;
				NameValueCollection aa;
				// Tests the new keys with an application login for the account. The keys and then
				// the token are stored only when the result lacks NG_PREFIX and both oauth_token
				// and oauth_token_secret are non-empty. Otherwise the account keeps its old keys.
				// (The token drops the cached client: one that another thread built in between
				// would otherwise keep the old keys with the new token, refused until a restart.)
				rr=_f1.getToken_appLogin_cft(ac.UserId,ac.Wssap,cKey,cSec,out xoauth,out aa);
				log(myName+" getToken_appLogin_cft() returned "+rr);
				if(rr.StartsWith(KjString.NG_PREFIX,System.StringComparison.Ordinal)) {
					return;
				}
				string oauth_token=aa["oauth_token"];
				string oauth_token_secret=aa["oauth_token_secret"];
				log(myName+" oauth_token received="+!string.IsNullOrEmpty(oauth_token)+" oauth_token_secret received="+!string.IsNullOrEmpty(oauth_token_secret));
				if(string.IsNullOrEmpty(oauth_token) || string.IsNullOrEmpty(oauth_token_secret)) {
					_f1.showUserMessage_cft("!oAuth token の取得でエラーです",ac.LongName+": oAuth token error",false);
					return;
				}
				ac.set_cKeys(cKey,cSec,false);
				ac.oAuthToken_set(oauth_token,oauth_token_secret);
				_f1.showUserMessage_cft("アカウント「"+ac.LongName+"」のアプリケーションキーを変更しました。",ac.LongName+": Application keys are changed. (cKey="+cKey+", cSec="+cSec+")",false);
				log(myName+KjString.str_End);
			} catch { }
		}

		//=============================================================
		// ドロップダウン（非同期処理で）
		//----------------------------------------

		//2013-02-19 WorkerThreadを複数化
		public void timestampChecker_launch(bool setIf_noInfo) {
			try {
				// Disables both start items and enables Stop before any work begins.
				// dlg_TimeStampCheckerEnd reverses this when the last worker reports. setIf_noInfo
				// true means missing timestamps are filled in; false means they are only reported.
				this._f1.Menu_MyAccount_tStamp_CheckOnly_tsmi.Enabled=false;
				this._f1.Menu_MyAccount_tStamp_Complement_tsmi.Enabled=false;
				this._f1.Menu_MyAccount_tStamp_Stop_tsmi.Enabled=true;
				Threader.X proc=new Threader.X(this.timestampCheckerWork_th);
				Threader th=new Threader(proc,new object[] { setIf_noInfo });
				th.priority=-2;
				th.go();
			} catch { }
		}

		private void timestampCheckerWork_th(object[] prms) {
			string myName="[timestampCheckerWork_th]";
			try {
				log(myName+KjString.str_Enter);
				string rr;
				bool setIf_noInfo=(bool)prms[0];
				// The registered accounts are merged with those from
				// powerRetweet.collectAccountInfo. If none remain, a message is shown and no
				// worker starts.
				StringUtil willSc=this._f1.MyAccounts.get_MyLongnameList();
				if(willSc==null) { willSc=new StringUtil(null,0); }
				powerRetweet.collectAccountInfo(this._f1,ref willSc);
				if(willSc==null ||  willSc.Length<1) {
					this._f1.showUserMessage_cft("!「Witches Tweet」にアカウントが登録されていません。","Account NotFound",true);
					return;
				}
				
				if(willSc.Length>=3) {
					this._f1.showUserMessage_cft(willSc.Length+"件のアカウントについて、follow時刻のチェックを行っています…","Checking Timestamps Now...",false);
				}

				int i;
				{// ワーカースレッド複数
					int n=WORKER_THREAD_DEFAULT;
					StringUtil[] sux=new StringUtil[n];
					for(int ii=0; ii<sux.Length; ii++) { sux[ii]=new StringUtil(null,0); }
					int atk=0;
					// Deals names round-robin by atk modulo n. For example, if n were 3, seven
					// accounts would give lists of 3, 2 and 2.
					while((rr=willSc.getTop(true))!=null) {
						int atk_i=((atk++)%sux.Length);
						sux[atk_i].add(rr);
						log(myName+" sux["+atk_i+"].add("+rr+");");
					}
					// Counts only non-empty lists, because only those get a thread. The end
					// counter therefore reaches this total exactly when every started worker has
					// reported. The counter and the interrupt flag are reset before the first
					// thread starts.
					timestampCheckerThreadCount_all=0;
					for(i=0; i<sux.Length; i++) {
						if(sux[i].Length>0) { timestampCheckerThreadCount_all++; }
					}
					timestampCheckerThreadCount_end.Value=0;
					timestampChecker_interrupt=false;
					for(i=0; i<sux.Length; i++) {
						if(sux[i].Length>0) {//2013-05-06
							log(myName+" Starting thread for sux["+i+"] ...");
							Threader.X proc=new Threader.X(timestampCheckerWork2_th);
							Threader th=new Threader(proc,new object[] { sux[i],i,setIf_noInfo });
							th.priority=-2;
							th.go();
						}
					}
				}
				log(myName+KjString.str_End);
			} catch(Exception ex) {
				eLog(myName+ex.ToString());
			}
		}

		/// <summary>
		/// Runs one worker's share. prms holds its StringUtil list, its index and setIf_noInfo.
		/// After timestampChecker_cft returns, it shows the per-account report from xlog and then
		/// counts itself finished through dlg_TimeStampCheckerEnd.
		/// </summary>
		private void timestampCheckerWork2_th(object[] prms) {
			string myName="[autoMaintenanceWork2_th]";
			try {
				string rr;
				int i=(int)prms[1];
				bool setIf_noInfo=(bool)prms[2];
				myName+="[suIdx="+i+"]";
				log(myName+KjString.str_Enter+", setIf_noInfo="+setIf_noInfo);
				StringUtil sc=prms[0] as StringUtil;
				sc.dump(_log,myName);
				string str_andProvide="";
				if(setIf_noInfo) { str_andProvide="及び補完"; }

				StringBuilder xlog=null;//チェック結果表示ダイアログ
				rr=timestampChecker_cft(sc,ref xlog,setIf_noInfo);

				log(myName+" timestampChecker_cft() returned "+rr);
				KjMessageBox.execBy_DLG(
					_f1,_f1.Env,
					"ok",
					"TimeStamp Checker Completed",
					"["+i+"/"+timestampCheckerThreadCount_all+"] タイムスタンプのチェック"+str_andProvide+"が完了しました。",
					"Detail Info",xlog.ToString(),
					null
					,PopupMessage.DispMode.AUTO_DEL_DELAY_RETURN | PopupMessage.DispMode.ASK_ABORT | PopupMessage.DispMode.BLACK_BACK
					);
				this._f1.execDlg_p1(this.dlg_TimeStampCheckerEnd,setIf_noInfo);
				log(myName+KjString.str_End);

			} catch(Exception ex) {
				eLog(myName+ex.ToString());
				if(twGirlsForm.DebugNow) { MessageBox.Show(_f1,myName+ex.ToString()); }
			}
		}

		/// <summary>
		/// Each finishing worker adds 1 with addAndRead, and only the call that reaches
		/// timestampCheckerThreadCount_all does the reset. For example, with 3 workers the calls
		/// return 1, 2 and 3, and only the third restores the menu items, sets both counters to -1
		/// and clears the interrupt flag.
		/// </summary>
		private void dlg_TimeStampCheckerEnd(object _setIf_noInfo) {
			try {
				bool setIf_noInfo=(bool)_setIf_noInfo;
				int timestampCheckerThreadCount_i=timestampCheckerThreadCount_end.addAndRead(1);
				if(timestampCheckerThreadCount_i>=timestampCheckerThreadCount_all) {//2013-02-19
					this._f1.Menu_MyAccount_tStamp_CheckOnly_tsmi.Enabled=true;
					this._f1.Menu_MyAccount_tStamp_Complement_tsmi.Enabled=true;
					this._f1.Menu_MyAccount_tStamp_Stop_tsmi.Enabled=false;
					timestampCheckerThreadCount_end.Value=-1;
					timestampCheckerThreadCount_all=-1;
					timestampChecker_interrupt=false;
					if(setIf_noInfo) {
						this._f1.showUserMessage_direct("タイムスタンプチェックと補完が終了しました。","TimeStamp Check and Complement: Completed",false);
					} else {
						this._f1.showUserMessage_direct("タイムスタンプチェックが終了しました。","TimeStamp Check: Completed",false);
					}
				}
			} catch(Exception ex) {
				MessageBox.Show(ex.ToString());
			}
		}

		/// <summary>
		/// Sets the shared static flag. Each worker checks it after finishing an account, so the
		/// account in progress always completes before the loop stops.
		/// </summary>
		public static void timestampChecker_Stop() {
			timestampChecker_interrupt=true;
		}

		
		//--------------------------
		// su==null || 0== 時には、そのまま処理終了
		// xlog==null  { xlog=new StringBuilder(); }
		public string timestampChecker_cft(StringUtil su,ref StringBuilder xlog,bool setIf_noInfo) {
			try {
				// Consumes su from the top, so the caller's list is empty afterwards. A null or
				// empty su returns NG_PREFIX+"NoAccounts"; otherwise every account gets its own
				// block in xlog.
				if(xlog==null) { xlog=new StringBuilder(); }
				if(su==null ||  su.Length<1) { return KjString.NG_PREFIX+"NoAccounts"; }
				string rr;
				for(;;) {
					string sn=su.getTop(true);
					if(sn==null) { break; }
					xlog.Append(sn+":"+KjString.CrLf);
					twUsersShow frlA=null;
					AccountContainer ac=this._f1.MyAccounts.get_AccountContainer_alt(sn,false);
					if(ac==null) {
						xlog.Append(" result: Error, No Account"+KjString.CrLf);
					} else {
						Hashtable users=null;
						bool done=true;
						bool printed=false;
						// Up to three tries. An NG result or no followings ends the tries with
						// that line in the report. isAllowableDifference returning true accepts
						// the users and clears done. If all three tries fail that check, "Server
						// Busy" is reported.
						for(int i=0; i<3; i++) {
							rr=get_followInfo(sn,ac.ScreenName,true,ref frlA,0,out users,true);
							if(rr.StartsWith(KjString.NG_PREFIX,System.StringComparison.Ordinal)) {
								xlog.Append(" result: "+rr+KjString.CrLf);
								printed=true;
								break;
							}
							if(users==null || users.Count<1) {
								xlog.Append(" result: OK (No followings)"+KjString.CrLf);
								printed=true;
								break;
							}
							if(isAllowableDifference(true,frlA,users)) { done=false; break; }
						}
						if(done) {
							if(!printed) {
								xlog.Append(" result: NG (Server Busy)"+KjString.CrLf);
							}
						} else {
							// The users left after filt_byTimestampInfo are listed by screen name.
							// The report marks them as lacking timestamps, or as filled with the
							// current time when setIf_noInfo is set.
							rr=ac.filt_byTimestampInfo(ref users,true,setIf_noInfo);
							if(rr.StartsWith(KjString.NG_PREFIX,System.StringComparison.Ordinal)) {
								xlog.Append(" result: "+rr+KjString.CrLf);
							} else if(users==null || users.Count<1)  {
								xlog.Append(" result: OK (タイムスタンプ情報に不足はありません)"+KjString.CrLf);
							} else {
								if(setIf_noInfo) {
									xlog.Append(" result: Complemented ("+users.Count+"件の不足していたタイムスタンプ情報は、現在時刻で設定しました)"+KjString.CrLf);
								} else {
									xlog.Append(" result: Detected (タイムスタンプ情報のないフォローが "+users.Count+"件 あります)"+KjString.CrLf);
								}
								foreach(object tmpObj in users.Keys) {
									string tmpSn=tmpObj as string;
									xlog.Append(" @"+tmpSn+KjString.CrLf);
								}
							}
						}
					}
					xlog.Append(KjString.CrLf);
					// The interrupt is checked only between accounts. An interrupted run still
					// returns OK_PREFIX, while an exception returns NGEX_PREFIX with its text.
					if(timestampChecker_interrupt) {
						xlog.Append("タイムスタンプチェックを中断しました。"+KjString.CrLf);
						xlog.Append(KjString.CrLf);
						break;
					}
				}
				return KjString.OK_PREFIX;
			} catch(Exception ex) { return KjString.NGEX_PREFIX+ex.ToString(); }
		}

		//=============================================================
		// ドロップダウン（非同期処理で）

		public void updateFollowInfoCache_launch(int dummy) {
			// Disables the go item and enables stop, then runs updateFollowInfoCache_th on a
			// priority -2 thread. dummy is only passed through to it.
			try {
				this._f1.Menu_UpdateFollowInfoCache_go_tsmi.Enabled=false;
				this._f1.Menu_UpdateFollowInfoCache_stop_tsmi.Enabled=true;
				Threader.X proc=new Threader.X(this.updateFollowInfoCache_th);
				Threader th=new Threader(proc,new object[] { dummy });
				th.priority=-2;
				th.go();
			} catch { }
		}
	}
}
