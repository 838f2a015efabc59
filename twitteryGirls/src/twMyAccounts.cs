/*
 * Keeps the client's own accounts in three tables guarded by one lock: account containers keyed by
 * screen name, a map from screen name to long name, and a list of long names in the form
 * name(screenname) used to fill pickers. loadAccountFiles reads the account files into containers
 * and registers each one through add_AccountContainerList. It also schedules user-list, timeline
 * and direct-message polling for each account on the form's timer. Methods that take
 * already_locked let a caller that already holds MyAccountsLocker reuse these routines.
 * FollowNgUsers keeps one account's refused screen names, lower-cased with a timestamp, in a
 * Hashtable. That table is written to a binary file only when it has changed, and it can take in
 * the entries of another such file.
 */
using System;
using System.IO;
using System.Collections;
using System.Reflection;
using System.Windows.Forms;

using TorveNix;
using KjFormClassNs;

namespace twitteryGirls
{
	/// <summary>
	/// [My Account]の管理
	/// </summary>
	public class twMyAccounts
	{
		/// <summary>
		/// The owning form; it supplies the log, the account directory, tab registration, the
		/// registry and the watch list used below.
		/// </summary>
		private twGirlsForm _f1;

		#region ログ関係
		private DbgLog _log = null;
		public DbgLog Log { get { return _log; } }
		private void log(string mess) { if(_log == null) return; _log.wLog("[twMyAccounts]" + mess); }
		private void eLog(string str) { if(_log == null) return; _log.wLog("[!][twMyAccounts]" + str); }
		#endregion

		/// <summary>
		/// The single lock for _myLongNames, _ScnLgnRelation and AccountContainerList. Methods with
		/// already_locked skip taking it, so pass true only when the caller already holds it.
		/// </summary>
		private readonly object MyAccountsLocker = new object();

		/// <summary>
		/// Entries have the form name(screenname), e.g. "Main(abc)". The "(screenname)" suffix is
		/// how add_AccountContainerList and changeName find and delete an account's old entry.
		/// </summary>
		private StringUtil _myLongNames = new StringUtil(null);
		
		/// <summary>
		/// ScreenName→LongName の紐付けテーブル
		/// </summary>
		private Hashtable _ScnLgnRelation = new Hashtable(16); 


		/// <summary>
		/// key=string[[ScreenName]]
		/// value=AccountContainer
		/// </summary>
		private Hashtable AccountContainerList = new Hashtable(16);

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public twMyAccounts(twGirlsForm f1)
		{
			_f1 = f1;
			_log = f1.Log;
		}
		/// <summary>
		/// Maps ac.ScreenName as given, without convToScrname, to ac.LongName. A null ac is
		/// ignored.
		/// </summary>
		private void ScnLgnRelation_reg(AccountContainer ac, bool already_locked)
		{
			if(ac == null) return;
			ScnLgnRelation_regUnreg(ac.ScreenName, ac.LongName, already_locked);
		}
		/// <summary>
		/// Converts the name with convToScrname first and removes its mapping. An empty result or
		/// any exception does nothing.
		/// </summary>
		private void ScnLgnRelation_del(string account_str, bool already_locked)
		{
			try
			{
				string scr_name = ScreenNameFilter.convToScrname(account_str);
				if(string.IsNullOrEmpty(scr_name) == true) return;
				ScnLgnRelation_regUnreg(scr_name, null, already_locked);
			}
			catch {}
		}

		/// <summary>
		/// Removes any existing mapping for scr_name and, when longName is non-null, stores the new
		/// one, so a null longName means unregister. already_locked decides whether
		/// MyAccountsLocker is taken here. A null scr_name throws inside and the exception is
		/// swallowed.
		/// </summary>
		private void ScnLgnRelation_regUnreg(
			string scr_name, string longName,
			bool already_locked)
		{
			try
			{
				if(already_locked == true)
				{
					if(_ScnLgnRelation.Contains(scr_name) == true)
						_ScnLgnRelation.Remove(scr_name);
					if(longName != null)
						_ScnLgnRelation[scr_name] = longName;					
				}
				else
				{
					lock(MyAccountsLocker)
					{
						if(_ScnLgnRelation.Contains(scr_name) == true)
							_ScnLgnRelation.Remove(scr_name);
						if(longName != null)
							_ScnLgnRelation[scr_name] = longName;
					}
				}
			}
			catch {}		
		}

		/// <summary>
		/// [My Account]に指定の投稿者が含まれているか。
		/// </summary>
		public bool isMyScrname(string scr_name)
		{
			try
			{
				lock(MyAccountsLocker)
				{
					// The Hashtable's default comparer is case-sensitive, so the screen name must
					// match the stored spelling. A null name throws and yields false.
					return _ScnLgnRelation.Contains(scr_name);
				}
			}
			catch { return false; }
		}

		/// <summary>
		/// スクリーンネームから、[My Account]の[種類名]を返す。
		/// </summary>
		public string LongName(string scr_name)
		{
			try
			{
				lock(MyAccountsLocker)
				{
					// The indexer returns null for an unknown name, so null means the name is not
					// one of these accounts.
					return _ScnLgnRelation[scr_name] as string;
				}
			}
			catch { return null; }
		}

		/// <summary>
		/// スクリーンネームから、作成済の情報、または保存済のファイルを探し、
		/// [My Account]の[種類名]を返す。
		/// </summary>
		public string LongName_alt(string scr_name)
		{
			try
			{
				// Looks in the loaded map first and consults powerRetweet.LongName only when no
				// loaded account matches.
				string longName = LongName(scr_name);
				if(longName == null)
					longName = powerRetweet.LongName(_f1, scr_name);
				return longName;
			}
			catch { return null; }
		}

		/// <summary>
		/// ComboBoxに、[My Account]の[種類名]を追加する
		/// </summary>
		public bool addToCombox(ref ComboBox cBox, bool clear)
		{
			string line_s = null;
			try
			{
				// The box stays disabled while items are added and is enabled again after the
				// fill.
				cBox.Enabled = false;

				if(clear == true)
					cBox.Items.Clear();

				lock(MyAccountsLocker)
				{
					StringUtil su = _myLongNames;
					StringUtil next = null;
					int idx = -1;
					// Walks _myLongNames with fetchNext, following the returned next until it
					// reports NullIndex or yields an empty entry. Items already in the box are not
					// added twice, and with clear false the earlier items stay.
					while(su != null)
					{
						if(su.fetchNext(ref idx, ref line_s, 
							out next) == su.NullIndex)
						{
							break;
						}
						if(string.IsNullOrEmpty(line_s) == true) break;
						if(cBox.Items.Contains(line_s) == false)
							cBox.Items.Add(line_s);
						su = next;
					}
				}

				cBox.Enabled = true;

				return true;
			}
			catch 
			{ 
				return false;
			}
		}

		/// <summary>
		/// [My Account]を登録する。
		/// </summary>
		public bool add_AccountContainerList(string myAccountName, AccountContainer ac, 
			bool already_locked)
		{
			string currMethod = "[add_AccountContainerList]";

			try
			{
				#region デバッグルーチン
				if(twGirlsForm.DebugNow == true)
				{
					currMethod += "[" + myAccountName + "]";
					log(currMethod + KjString.str_Enter+", already_locked=" +already_locked);
				}
				#endregion

				// The key for every table is convToScrname(myAccountName), and scr_name_mark
				// "(key)" matches this account's entries in _myLongNames.
				string scr_name = ScreenNameFilter.convToScrname(myAccountName);
				string scr_name_mark = "(" + scr_name + ")";

				// Both branches do the same steps and differ only in whether MyAccountsLocker is
				// taken here. First any previous registration under this screen name is removed
				// from all three tables, then ac is added. A null ac therefore acts as an
				// unregister and returns true.
				if(already_locked == true)
				{
					#region すでにロック中のとき。
					if(ac != null)
					{
						// For an account with NoAuth set, _myLongNames is neither cleared nor
						// extended here. With a null ac the matching entries are removed
						// regardless.
						if(ac.NoAuth == false)
							_myLongNames.deleteALL_if(scr_name_mark, 
								StringUtil.cmpMode.Contains);
						ScnLgnRelation_del(ac.ScreenName, true);
					}
					else
					{
						_myLongNames.deleteALL_if(scr_name_mark, 
							StringUtil.cmpMode.Contains);
						ScnLgnRelation_del(myAccountName, true);
					}

					try
					{
						if(AccountContainerList.Contains(scr_name) == true)
							AccountContainerList.Remove(scr_name);
					}
					catch {}
					if(ac == null)
					{
						return true;
					}
					// Hashtable.Add throws on a duplicate key, which the removal just above
					// prevents. Any throw ends in the catch, which returns false.
					AccountContainerList.Add(scr_name, ac);
					if(ac != null)
					{
						// ac.LongName is handed to _myLongNames with BackCollect, which is how the
						// account reaches addToCombox and the list methods.
						if(ac.NoAuth == false)
							_myLongNames.Contains_nM(ac.LongName, StringUtil.opMode.BackCollect);
					}
					// The relation is registered under ac.ScreenName as given, while the removal
					// above used the converted name.
					ScnLgnRelation_reg(ac, true);

					if(twGirlsForm.DebugNow == true)
						log(currMethod+" Add "+scr_name);
					#endregion
				}
				else
				{
					#region まだロック前のとき
					lock(MyAccountsLocker)
					{
						if(ac != null)
						{
							if(ac.NoAuth == false)
							{
								_myLongNames.deleteALL_if(scr_name_mark, 
									StringUtil.cmpMode.Contains);
							}
							ScnLgnRelation_del(ac.ScreenName, true);
						}
						else
						{
							_myLongNames.deleteALL_if(scr_name_mark, 
								StringUtil.cmpMode.Contains);
							ScnLgnRelation_del(myAccountName, true);
						}

						try
						{
							if(AccountContainerList.Contains(scr_name) == true)
								AccountContainerList.Remove(scr_name);
						}
						catch {}
						if(ac == null)
						{
							return true;
						}
						AccountContainerList.Add(scr_name, ac);
						if(ac != null)
						{
							if(ac.NoAuth == false)
								_myLongNames.Contains_nM(ac.LongName, StringUtil.opMode.BackCollect);
						}
						ScnLgnRelation_reg(ac, true);

						if(twGirlsForm.DebugNow == true)
							log(currMethod+" Add "+scr_name);
					}
					#endregion
				}

				return true;
			}
			catch(Exception ex)
			{
				eLog(currMethod+ex.ToString());
				return false;
			}
		}

		/// <summary>
		/// Renames ac and replaces its picker entry. With ScreenName "abc" and new_name "Main",
		/// every entry containing "(abc)" is deleted and "Main(abc)" is put. The relation is
		/// refreshed from ac.LongName after the rename. Returns OK_PREFIX, or NG_PREFIX plus the
		/// exception text; a null ac throws before the lock is taken.
		/// </summary>
		public string changeName(AccountContainer ac, string new_name)
		{
			try
			{
				string scr_name_mark = "(" + ac.ScreenName + ")";

				ac.Name = new_name;
				lock(MyAccountsLocker)
				{
					ScnLgnRelation_reg(ac, true);
					_myLongNames.deleteALL_if(scr_name_mark, StringUtil.cmpMode.Contains);
					_myLongNames.put(new_name + scr_name_mark);
				}
				return KjString.OK_PREFIX;
			}
			catch(Exception ex) { return KjString.NG_PREFIX + ex.ToString(); }
		}

		/// <summary>
		/// 存在していない場合でも、Logファイルからコンテナの作成を試みる
		/// </summary>
		public AccountContainer get_AccountContainer_alt(string longName, bool already_locked = false)
		{
			try
			{
				// Loaded containers take precedence; powerRetweet.getAccount is tried only when
				// none is registered, and its result is not added to AccountContainerList.
				AccountContainer ac = get_AccountContainer(longName, already_locked);
				if(ac != null) return ac;

				ac = powerRetweet.getAccount(_f1, longName);
				return ac;
			}
			catch { return null; }
		}

		/// <summary>
		/// [My Account]の[種類名]から、アカウント情報を返す。
		/// </summary>
		public AccountContainer get_AccountContainer(string longName, bool already_locked)
		{
			string currMethod = "[get_AccountContainer]";

			AccountContainer retv = null;
			try
			{
				// The lookup key comes from the same convToScrname conversion used at
				// registration, so a lookup matches whenever both strings convert to the same
				// screen name.
				string my_scrname = ScreenNameFilter.convToScrname(longName);

				#region デバッグルーチン
				if(twGirlsForm.DebugNow == true)
					log(currMethod+" my_scrname=" + my_scrname + " for " + longName);
				#endregion

				if(already_locked == true)
				{
					retv = AccountContainerList[my_scrname] as AccountContainer;
				}
				else
				{
					lock(MyAccountsLocker)
					{
						retv = AccountContainerList[my_scrname] as AccountContainer;
					}
				}
				#region デバッグルーチン
				if(retv == null)
				{
					if(twGirlsForm.DebugNow == true)
						log(currMethod+" AccountContainerList[" + my_scrname + "] is null, " + 
							"AccountContainerList has " + AccountContainerList.Count + " items.");
				}
				#endregion

				return retv;
			}
			catch(Exception ex)
			{
				eLog(currMethod+ex.ToString());
				return null;
			}
		}

		/// <summary>
		/// 認証なしモード用のコンテナ
		/// </summary>
		public AccountContainer get_AccountContainer_NoAuth()
		{
			string currMethod = "[get_AccountContainer_NoAuth]";

			AccountContainer retv = null;
			try
			{
				#region デバッグルーチン
				if(twGirlsForm.DebugNow == true)
					log(currMethod+KjString.str_Enter);
				#endregion

				lock(MyAccountsLocker)
				{
					// Lookup and creation happen under one lock, so concurrent callers cannot both
					// create the no-auth container. The nested calls pass true because the lock is
					// already held.
					retv = get_AccountContainer("NO-AUTH(#NO-AUTH)", true);
					if(retv == null)
					{
						// tw_noAuth.enc is preferred, and tw_noAuth.txt is used only when the .enc
						// file is absent. The new container is registered under
						// "NO-AUTH(#NO-AUTH)", the same string used for the lookup above.
						string fname = _f1.AccountDir + "\\" + "tw_noAuth.enc";
						if(KjFile.Exists(fname) == false)
							fname = _f1.AccountDir + "\\" + "tw_noAuth.txt";
						retv = new AccountContainer(_f1, fname);
						add_AccountContainerList("NO-AUTH(#NO-AUTH)", retv, true);
					}
				}

				#region デバッグルーチン
				if(twGirlsForm.DebugNow == true)
					log(currMethod+KjString.str_End);
				#endregion

				return retv;
			}
			catch(Exception ex)
			{
				eLog(currMethod+ex.ToString());
				return null;
			}
		}

		/// <summary>
		/// LatestIdをセーブする
		/// </summary>
		public void saveLatestIds_of_AccountContainer()
		{
			string currMethod = "[saveLatestIds_of_AccountContainer]";

			try
			{
				#region デバッグルーチン
				if(twGirlsForm.DebugNow == true)
					log(currMethod+KjString.str_Enter);
				#endregion

				string retv;
				lock(MyAccountsLocker)
				{
					// For each registered account, saves its latest id, followed ticks and refused
					// users. Holding the lock keeps the other methods here from changing the table
					// mid-foreach, which would make the enumerator throw. A failed LatestId_save
					// is only logged, and the other saves still run.
					foreach(string my_scrname in AccountContainerList.Keys)
					{
						AccountContainer ac = AccountContainerList[my_scrname] as AccountContainer;
						if(ac == null) break;
	
						if(ac.LatestId_save() == false)
							eLog(currMethod+" LatestId_save() returned false, my_scrname="+my_scrname);
	
						retv = ac.followedTicks_Save(true);
						#region デバッグルーチン
						if(twGirlsForm.DebugNow == true)
							log(currMethod+" followedTicks_save() returned " + retv);
						#endregion
						
						retv = ac.followNgUser_Save(true);
						#region デバッグルーチン
						if(twGirlsForm.DebugNow == true)
							log(currMethod+" followNgUser_Save() returned " + retv);
						#endregion
					}
				}

				#region デバッグルーチン
				if(twGirlsForm.DebugNow == true)
					log(currMethod+KjString.str_End);
				#endregion
			}
			catch(Exception ex)
			{
				eLog(currMethod+ex.ToString());
			}
		}
		
		/// <summary>
		/// AccountContainerを更新する
		/// </summary>
		public void loadAccountFiles(bool clear_MyAccounts, StringUtil files, bool already_locked)
		{
			string currMethod = "[loadAccountFiles]";

			try
			{
				#region デバッグルーチン
				if(twGirlsForm.DebugNow == true)
					log(currMethod+KjString.str_Enter);
				#endregion

				// With no list given, the tw_*.txt and tw_*.enc files in AccountDir are combined
				// into one list and all of them are loaded.
				if(files == null)
				{
					files = KjDir.get_fileList(_f1.AccountDir, "tw_*.txt");
					StringUtil sp_files = KjDir.get_fileList(_f1.AccountDir, "tw_*.enc");
					files.moveFrom(sp_files);
				}

				if(already_locked == true)
				{
					loadAccountFiles_inside(clear_MyAccounts, files);
				}
				else
				{
					lock(MyAccountsLocker)
					{
						loadAccountFiles_inside(clear_MyAccounts, files);
					}
				}
				
				#region デバッグルーチン
				if(twGirlsForm.DebugNow == true)
					log(currMethod+KjString.str_End);
				#endregion
			}
			catch(Exception ex)
			{
				eLog(currMethod+ex.ToString());
			}			
		}

		/// <summary>
		/// AccountContainerを更新する。ロック内容をくくりだした
		/// </summary>
		private void loadAccountFiles_inside(bool clear_MyAccounts, StringUtil files)
		{
			string currMethod = "[loadAccountFiles_inside]";

			try
			{
				#region デバッグルーチン
				log(currMethod+KjString.str_Enter);
				#endregion

				// Clearing resets only the long-name list and the relation map.
				// AccountContainerList keeps its entries, and containers re-read from files
				// replace those with the same screen name.
				if(clear_MyAccounts == true)
				{
					_myLongNames = new StringUtil(null);
					_ScnLgnRelation = new Hashtable(16);
				}
				while(files != null)
				{
					// Account読み込み
					string fname = files.getTop(true);
					// The loop ends at the first name for which KjFile.Exists is false, which also
					// ends it once getTop has used up the list; later names are not tried.
					if(KjFile.Exists(fname) == false)	
						break;
					AccountContainer ac = new AccountContainer(_f1, fname);
					// Passes already_locked true because this method runs under the lock, taken
					// either by loadAccountFiles or by its caller.
					add_AccountContainerList(ac.ScreenName, ac, true);

					// 自動タイムライン取得登録
					_f1.regist_watchList(ac);
					// Event keys combine a command with the screen name, so each account's
					// user-list, timeline and DM events are scheduled separately.
					twGirlsForm.timeEv.regEvent_sync(twGirlsForm.Cmd_uListInit + ac.ScreenName, 0L, 3600L);
					// Accounts with NoAuth set get no timeline or direct-message polling.
					if(ac.NoAuth == false)
					{
							// The default tab name is made filename-safe and trimmed, and the
							// standard timeline tab is used if nothing remains. targetTab_checkReg
							// may still change the name before it is bound to the event key.
							string pageId_str = ac.DefaultTab;
							pageId_str = KjString.FilenameCharsConvert(pageId_str);	
							pageId_str = pageId_str.Trim(KjString.SpCrLfChars);
							if(string.IsNullOrEmpty(pageId_str) == true)
								pageId_str = TwTabMngr.str_Timeline;

							string tm_evKey = twGirlsForm.Cmd_Timeline + ac.ScreenName;
							_f1.targetTab_checkReg(ref pageId_str, true);
							_f1.targetTab_reg(tm_evKey, pageId_str);


							string currMethod_a = 
								currMethod + "[Tab登録:TL] event_key=" + tm_evKey + " pageId_str=" + pageId_str;
							log(currMethod_a);
							
							log(
								" timeEv.reg_event_sync(" + tm_evKey + 
								", 0L, " + ac.Interval_TL + ");");

							// Timeline polling is registered with the account's Interval_TL under
							// key Cmd_Timeline plus screen name.
							twGirlsForm.timeEv.regEvent_sync(tm_evKey, 0L, ac.Interval_TL);
							
						
							// The DM tab setting is read by screen name. When only a long-name key
							// exists, its value is moved to the screen-name key and the old key is
							// removed, so later loads find it directly.
							string ms = _f1.Env.Reg.getString("Account.tab.DM." +
								ac.ScreenName, null);
							if(ms == null)
							{
								ms = _f1.Env.Reg.getString("Account.tab.DM." +
									ac.LongName, null);
								if(ms != null)
								{
									_f1.Env.Reg.unregAllKeys("Account.tab.DM." +ac.LongName);
									_f1.Env.Reg.setString("Account.tab.DM." + ac.ScreenName, ms);
								}
							}

							// Falls back to the standard DM tab both before and after sanitising,
							// since FilenameCharsConvert and Trim can leave an empty string.
							if(string.IsNullOrEmpty(ms) == true)
								ms = TwTabMngr.str_DM;

							ms = KjString.FilenameCharsConvert(ms);	 
							ms = ms.Trim(KjString.SpCrLfChars);
							if(string.IsNullOrEmpty(ms) == true)
								ms = TwTabMngr.str_DM;

							string ev_key = twGirlsForm.Cmd_DM + ac.ScreenName;
							_f1.targetTab_checkReg(ref ms, true);
							_f1.targetTab_reg(ev_key, ms);

							currMethod_a = 
								currMethod+"[Tab登録:DM]  event_key="+ev_key+" pageId_str="+ms;
							log(currMethod_a);

							long interval = ac.Interval_DM;
							log(currMethod+" timeEv.reg_event_sync("+
								ev_key + 
								", 0L, "+interval + 
								");");

							twGirlsForm.timeEv.regEvent_sync(ev_key, 0L, interval);
					}
				}

				#region デバッグルーチン
				log(currMethod+KjString.str_End);
				#endregion
			}
			catch(Exception ex)
			{
				eLog(currMethod+ex.ToString());
			}			
		}

		/// <summary>
		/// Fills su with long names for a picker, creating it when null. With preSelect, names tied
		/// to the selected tab and a registered name copied to the clipboard come first. The
		/// entries of _myLongNames follow in their stored order, without exact duplicates.
		/// </summary>
		public bool get_MyLongnameList_ex(ref StringUtil su, bool preSelect = true, string preSelect_default = null)
		{
			string currMethod = "[get_MyLongnameList_ex]";

			string myLongName = null;

			try
			{
				#region デバッグルーチン
				if(twGirlsForm.DebugNow == true)
					log(currMethod+KjString.str_Enter+", preSelect=" + preSelect + 
						" preSelect_default=" + preSelect_default);
				#endregion

				StringUtil sfr_list = new StringUtil(null);
				if(preSelect == true)
				{
					// The do/while(false) gives a block that break can leave early when the tab
					// info is missing or lists no accounts.
					do
					{
						string[] info = _f1.TwTabManager.get_TwInfoSelected(-1);
						if(info == null || info.Length < 6) break;

						// Field 5 of the selected tab's info holds its accounts. Each is kept if
						// its screen name is loaded or powerRetweet.getAccount can still build a
						// container for it.
						string[] target_accounts = KjString.yinyangUnpack(info[5]);

						if(target_accounts == null || target_accounts.Length < 1)
							break;

						for(int ii=0; ii<target_accounts.Length; ii++)
						{
							string scrName = ScreenNameFilter.
								convToScrname(target_accounts[ii]);
							if(_f1.MyAccounts.isMyScrname(scrName) == true)
								sfr_list.add(target_accounts[ii]);
							else
							{
								AccountContainer ac = powerRetweet.getAccount(
									_f1, target_accounts[ii]);
								if(ac != null)
									sfr_list.add(target_accounts[ii]);
							}
						}
						
					}while(false);

					// クリップボードから得られたスクリーンネームが登録されているか調べる
					KjString target_text = KjFormCls.getClipboard(null);
					// Clipboard text of 3 to 16 characters after trimming is looked up as a screen
					// name, and only a known account adds its long name.
					if(!target_text.NOZLS)
					{
						target_text.Trim(null, ScreenNameFilter.TrimCharsForScrname);
						if(3 <= target_text.Length && target_text.Length <= 16)
						{
							string clipLongName = _f1.MyAccounts.LongName_alt(target_text.String);
							if(clipLongName != null)
								sfr_list.add(clipLongName);
						}
					}
				}

				if(su == null)
					su = new StringUtil(null);

				string prefer_long = null;
				if(preSelect == true)
				{
					// Preselected names go first. Only when there are none does preSelect_default
					// mark an entry, matched by screen name.
					if(sfr_list.Length > 0)
					{
						while((myLongName = sfr_list.getTop(true)) != null)
							su.add(myLongName);
					}
					else
					{
						prefer_long = ScreenNameFilter.convToScrname(preSelect_default);
					}
				}

				lock(MyAccountsLocker)
				{
					StringUtil su2 = _myLongNames;
					StringUtil next2 = null;
					int idx = -1;
					while(su2 != null)
					{
						if(su2.fetchNext(ref idx, ref myLongName, 
							out next2) == su2.NullIndex)
						{
							break;
						}
						if(string.IsNullOrEmpty(myLongName) == true) break;

						if(prefer_long != null)
						{
							string scr = ScreenNameFilter.convToScrname(myLongName);
							// Example: with prefer_long "abc", an entry whose screen name converts
							// to "ABC" matches case-insensitively and is stored as "$$SELECTED:"
							// plus the entry, so the marker is part of the string.
							if(prefer_long.Equals(scr, StringComparison.OrdinalIgnoreCase))
							{
								myLongName = "$$SELECTED:" + myLongName;
							}
						}
						// The exact string comparison skips entries already added from the
						// preselected list; a marked entry differs from its plain form.
						if(su.Contains(myLongName) == false)
							su.add(myLongName);
						su2 = next2;
					}
				}

				#region デバッグルーチン
				if(twGirlsForm.DebugNow == true)
					su.dump(_log, currMethod);
				#endregion
				#region デバッグルーチン
				if(twGirlsForm.DebugNow == true)
					log(currMethod+KjString.str_End);
				#endregion

				return true;
			}
			catch
			{
				// On failure the caller still gets a non-null list, which may be partly filled.
				if(su == null)
					su = new StringUtil(null);
				return false;
			}
		}

		/// <summary>
		/// [My Account]の[種類名]の一覧を返す。
		/// </summary>
		public StringUtil get_MyLongnameList()
		{
			try
			{
				StringUtil su;
				lock(MyAccountsLocker)
				{
					// A copy is returned so callers can use it up with getTop without emptying the
					// shared list.
					su = _myLongNames.duplicate();
				}

				return su;
			}
			catch { return null; }
		}

		/// <summary>
		/// ScreenNameの一覧を返す。
		/// </summary>
		public int get_MyScrnameList(string prefix, bool with_comment, ref StringUtil retv)
		{
			int retc = 0;
			try
			{
				StringUtil su = get_MyLongnameList();
				if(su == null) return 0;
				if(su.Length < 1) return 0;
				
				if(retv == null)
					retv = new StringUtil(null);
			
				string line;
				while(true)
				{
					// getTop(true) takes entries off the copy one at a time, and null ends the
					// loop.
					line = su.getTop(true);
					if(line == null) break;

					string buf = prefix + ScreenNameFilter.convToScrname(line);
					if(with_comment == false)
					{
						retv.add(buf);
					}
					else
					{
						// With comments, prefix plus screen name is padded to 20 characters, then
						// the convToAtmarkedName form follows in parentheses. For "abc" with an
						// empty prefix that is "abc" and 17 spaces; longer names are not cut.
						retv.add(
							buf.PadRight(20, ' ')
							+ " (" + ScreenNameFilter.convToAtmarkedName(line) + ")"
						);
					}
					// On an exception, the number of lines already added is returned.
					retc++;
				}
				return retc;
			}
			catch { return retc; }
		}
	}

	/// <summary>
	/// 拒否ユーザーの登録
	/// </summary>
	public class FollowNgUsers
	{
		/// <summary>
		/// Hashtable 
		///  key   : string ；スクリーンネーム（小文字に変換して登録）
		///  value : string ；登録した日時
		/// </summary>
		private Hashtable _table;
		/// <summary>
		/// True after loading or a successful save and false after any change, so Save writes only
		/// when needed. Table keys are lower-cased screen names, and values are KjTime.Now at
		/// insertion.
		/// </summary>
		private bool _table_saved;
		private twGirlsForm _f1;
		private string my_scrname;

		#region ログ関係
		private DbgLog _log = null;
		private void log(string mess) { if(_log == null) return; _log.wLog("[FollowNgUsers]" + mess); }
		private void eLog(string str) { if(_log == null) return; _log.wLog("[!][FollowNgUsers]" + str); }
		#endregion

		/// <summary>
		/// 読み込みを許可する型だけを通すバインダー
		/// </summary>
		private sealed class HashtableBinder : System.Runtime.Serialization.SerializationBinder
		{
			/// <summary>
			/// Full type names that BinaryFormatter may resolve while reading the file.
			/// </summary>
			private static readonly string[] allowedTypes = new string[] {
				"System.Collections.Hashtable", "System.String", "System.DateTime",
				"System.Int32", "System.Int64", "System.Object[]", "System.String[]" };

			public override Type BindToType(string assemblyName, string typeName)
			{
				// A type not in the list, or one from an assembly whose name does not start with
				// "mscorlib", throws SerializationException. load_hashTable then logs the error
				// and returns null.
				if(Array.IndexOf(allowedTypes, typeName) < 0 || assemblyName == null
					|| !assemblyName.StartsWith("mscorlib", StringComparison.Ordinal))
					throw new System.Runtime.Serialization.SerializationException("Type not allowed: " + typeName);
				return Type.GetType(typeName + ", " + assemblyName);
			}
		}

		/// <summary>
		/// 初期化、ファイルの読み込みなど
		/// </summary>
		/// <param name="my_scrname">自分のスクリーンネーム(ファイル名に付ける)</param>
		public FollowNgUsers(twGirlsForm f1, string my_scrname)
		{
			_f1 = f1;
			this.my_scrname = my_scrname;
			// A missing or unreadable file leaves an empty table, and the table starts marked
			// saved, so Save does nothing until it changes. _table is assigned only here, so its
			// SyncRoot stays the same lock object for this object's life.
			string fname = filename;
			if(KjFile.Exists(fname) == true)
				_table = load_hashTable(fname);
			if(_table == null)
				_table = new Hashtable();
			_table_saved = true;
		}

		private string filename
		{
			get
			{
				// One file per account in sfCacheDir; my_scrname "abc" gives "followNgUsers
				// abc.bin", with a space.
				return _f1.sfCacheDir + "\\" + "followNgUsers " + my_scrname + ".bin";
			}
		}

		/// <summary>
		/// Hashtableをストリーム化したファイルから読み込む。
		/// </summary>
		private Hashtable load_hashTable(string fname)
		{
			string currMethod = "[load_hashTable]";

			System.IO.FileStream str = null;
			try
			{
				#region デバッグルーチン
				log(currMethod+KjString.str_Enter+", fname="+fname);
				#endregion

				// An empty name, a missing file, a disallowed type or a stream that is not a
				// Hashtable all return null.
				if(String.IsNullOrEmpty(fname) == true)
					return null;

				System.Runtime.Serialization.Formatters.Binary.BinaryFormatter f =
					new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
				f.Binder = new HashtableBinder();
				str = new System.IO.FileStream(fname, System.IO.FileMode.Open);
				Hashtable retv = (Hashtable)f.Deserialize(str);

				try { str.Close(); }catch {}

				#region デバッグルーチン
				log(currMethod+KjString.str_End);
				#endregion

				return retv;
			}
			catch(Exception ex)
			{
				// str is still null when opening failed; the exception Close then throws is
				// swallowed.
				try { str.Close(); }catch {}
				eLog(currMethod+ex.ToString());
				return null;
			}
		}

		/// <summary>
		/// Hashtableをストリーム化したファイルに書く。
		/// </summary>
		/// <param name="fname">書き込むファイル名</param>
		/// <param name="bkup">バックアップファイルを作るか？</param>
		/// <param name="info">書き込むHashtable</param>
		/// <param name="dummyIfEmpty">infoがnull or EmptyならばHashtableを空の状態で書き込むか</param>
		private bool save_hashTable(string fname, bool bkup, Hashtable info,
			bool dummyIfEmpty)
		{
			string currMethod = "[save_hashTable]";

			try
			{
				// The existing file is moved to fname.bak or deleted first. So with an empty info
				// and dummyIfEmpty false, the method returns true and leaves no file at fname.
				if(KjFile.Exists(fname) == true)
				{
					if(bkup == true)
						KjFile.Rename(fname, fname + ".bak", true);
					else
						KjFile.Delete(fname);
				}

				if(info == null || info.Count < 1)
				{
					if(dummyIfEmpty == false)
						return true;
					if(info == null)
						info = new Hashtable();
				}

				log(currMethod+" fname="+fname);

				// Returns false without writing when the directory part of fname does not exist.
				string[] fnInfo = KjFile.get_fInfStrings(fname);
				if(KjDir.Exists(fnInfo[0]) == false)
					return false;

				System.IO.FileStream str = null;
				System.Runtime.Serialization.Formatters.Binary.BinaryFormatter f = null;
				bool retv = false;

				try
				{
					f = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
					// FileMode.Create overwrites any file. A failure while closing the stream also
					// makes the result false.
					str = new System.IO.FileStream(fname, System.IO.FileMode.Create);
					f.Serialize(str, info);

					retv = true;
				}
				catch(Exception ex)
				{
					eLog(currMethod+ex.ToString());
					retv = false;
				}

				try { str.Close(); }catch { retv=false; }

				return retv;
			}
			catch(Exception ex)
			{
				eLog(currMethod+ex.ToString());
				return false;
			}
		}

		/// <summary>
		/// 追加
		/// </summary>
		/// <returns>実体、ただし、"OK:" と複雑</returns>
		public string Add(string tg_scrname)
		{
			try
			{
				// Names are lower-cased with the invariant culture so Contains and Remove match
				// regardless of case. Re-adding replaces the entry and refreshes its timestamp. A
				// null name throws, and the method returns NGEX_PREFIX plus the exception text.
				tg_scrname = tg_scrname.ToLower(System.Globalization.CultureInfo.InvariantCulture);
				lock(_table.SyncRoot)
				{
					if(_table.Contains(tg_scrname) == true)
						_table.Remove(tg_scrname);
					_table.Add(tg_scrname, KjTime.Now);
					_table_saved = false;
				}
				return KjString.OK_PREFIX;
			}
			catch(Exception ex)
			{
				return KjString.NGEX_PREFIX + ex.ToString();
			}
		}

		/// <summary>
		/// 削除：登録したスクリーンネームを削除
		/// </summary>
		/// <returns>true=削除できた  false=登録してない</returns>
		public bool Remove(string tg_scrname)
		{
			try
			{
				tg_scrname = tg_scrname.ToLower(System.Globalization.CultureInfo.InvariantCulture);
				lock(_table.SyncRoot)
				{
					// Returns false for unknown or null names; only an actual removal marks the
					// table unsaved.
					if(_table.Contains(tg_scrname) == false) return false;
					_table.Remove(tg_scrname);
					_table_saved = false;
				}
				return true;
			}
			catch { return false; }
		}

		/// <summary>
		/// 複製
		/// </summary>
		public Hashtable Duplicate()
		{
			Hashtable newTable = null;

			try
			{
				lock(_table.SyncRoot)
				{
					// An empty table yields null rather than an empty copy. Keys and values go
					// into the new table by reference.
					if(_table.Count < 1) return null;

					newTable = new Hashtable();
					foreach(object ky in _table.Keys)
					{
						newTable[ky] = _table[ky];
					}
				}
				return newTable;
			}
			catch { return null; }
		}

		/// <summary>
		/// セーブ：拒否ユーザー情報をファイルに書き出す。
		/// </summary>
		/// <returns>実態。ただし、OK:、NG:と非常に複雑</returns>
		public string Save()
		{
			try
			{
				lock(_table.SyncRoot)
				{
					// Nothing is written when the table is unchanged. Otherwise the old file is
					// kept as .bak, and dummyIfEmpty true makes an emptied list save as an empty
					// table. The flag is set only after a successful write.
					if(_table_saved == true)
						return KjString.OK_PREFIX + "AS: (Already Saved)";
					bool wret = save_hashTable(filename, true, 
						_table, true);
					if(wret == false)
						return KjString.NG_PREFIX + "SE: (SAVE ERROR)";
					_table_saved = true;
				}
				return KjString.OK_PREFIX + " (" + filename + ")";
			}
			catch(Exception ex)
			{
				return KjString.NGEX_PREFIX + ex.ToString();
			}
		}

		/// <summary>
		/// 拒否ユーザーに該当するか
		/// </summary>
		public bool Contains(string tg_scrname)
		{
			try
			{
				tg_scrname = tg_scrname.ToLower(System.Globalization.CultureInfo.InvariantCulture);
				lock(_table.SyncRoot)
				{
					// Uses the same invariant lower-casing as Add.
					if(_table.Contains(tg_scrname) == true)
						return true;
				}
				return false;
			}
			catch { return false; }
		}

		/// <summary>
		/// 他の登録済みのファイルとマージします。
		/// 他のファイルに含まれていた拒否ユーザーで未登録のスクリーンネームが
		/// この呼び出しで拒否ユーザーとして登録されます。
		/// </summary>
		/// <param name="fname">他のファイル名。フルパスで</param>
		/// <param name="add">登録された拒否ユーザー数</param>
		/// <param name="skipped">未登録は拒否ユーザー数</param>
		/// <returns>OK: Message | NG: Message の形</returns>
		public string Merge(string fname, out int add, out int skipped)
		{
			add = 0;
			skipped = 0;
			
			try
			{
				//バイナリの読み込み
				Hashtable newTable = load_hashTable(fname);
				// A file that cannot be read or fails the type check gives "BadFile" with the
				// name.
				if(newTable == null)
					return KjString.NG_PREFIX + "BadFile: " + fname;

				lock(_table.SyncRoot)
				{
					// Names already present count as skipped and keep their own timestamps; new
					// names are added with the other file's values. Only additions mark the table
					// unsaved, and the result is OK_PREFIX even when nothing was added.
					foreach(object ky in newTable.Keys)
					{
						if(_table.Contains(ky) == true)
							skipped++;
						else
						{
							_table.Add(ky, newTable[ky]);
							add++;
						}
					}
					if(add > 0)
						_table_saved = false;
				}
				return KjString.OK_PREFIX;
			}
			catch(Exception ex)
			{
				return KjString.NGEX_PREFIX + ex.ToString();
			}
		}

	}
}
