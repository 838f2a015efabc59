/*
 * Keeps a registry of timeline tabs in two hashtables: one maps a tab name to its TwTab, the other
 * maps a numeric page id back to that name. Every per-tab request is routed through these tables.
 * Page 1, the Timeline, is handled apart: its controls, filters, data set and counters live on the
 * form or in fields of this class, so almost every accessor branches on pageId == 1 and otherwise
 * resolves a TwTab through get_TwTab. A negative page id often means the currently selected tab,
 * found from the TabControl's selected index and caption. Tabs are created on the UI thread:
 * addTab_cft posts dlg_addTab with BeginInvoke and polls the result set, and addTab registers the
 * new tab in both tables.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using System.Data;
using System.Windows.Forms;
using System.Security.Cryptography;

using System.Threading;
using System.Xml.XPath;

using KjTemporaryTableNs;
using oAuthTwit;
using TorveNix;
using KjFormTextBoxNs;





namespace twitteryGirls
{
	public class TwTabMngr
	{
		private twGirlsForm _f1;
		private TabControl _tabCtrl;
		/// <summary>
		/// Template controls handed to TwTab.create for every new tab; they are stored as given and
		/// not changed in this class.
		/// </summary>
		private TabPage _refTab;
		private DataGridView _refDgv;
		private GroupBox _refGbox1;
		private GroupBox _refGbox2;
		//
		private DbgLog _log;

		/// <summary>
		/// Tab names used as keys. str_Timeline names page 1, and str_Write picks the write tab's
		/// lock object in getLocker.
		/// </summary>
		public static readonly string str_Timeline = "Timeline";
		public static readonly string str_Write = "Write";
		public static readonly string str_Search = "Search";
		public static readonly string str_Watch = "Watch";
		public static readonly string str_DM     = "DM";
		public static readonly string str_Favorites = "☆お気に入り";

		/// <summary>
		/// Page id reserved for the write tab. get_grBox1_messageTbox, get_grBox2_RtMsgTbox and
		/// getLocker check it before any table lookup.
		/// </summary>
		public static readonly int WriteTabId = 99999;

		/// <summary>
		/// Both log helpers do nothing when the form gave no log object; eLog marks its line with
		/// [!] to set errors apart.
		/// </summary>
		private void log(string mess)
		{
			if (_log == null) return;
			_log.wLog("[TwTabMngr]" + mess);
		}
		private void eLog(string str)
		{
			if (_log == null) return;
			_log.wLog("[!][TwTabMngr]" + str);			
		}

		//
		// メインスレッドへのdelegateによる処理の引渡し
		//
		public delegate void DLG_p1(object p1);

		/// <summary>
		/// Queues the delegate on the form's UI thread and returns at once without waiting. Any
		/// exception from BeginInvoke, such as the one thrown when the form has no window handle
		/// yet, is swallowed, so the delegate never runs. addTab_cft then sees its result set stay
		/// incomplete and times out.
		/// </summary>
		public void execDlg_p1(DLG_p1 mDLG, object p1)
		{
			try{
				_f1.BeginInvoke(mDLG, new object[] { p1 });
			}catch{
			}
		}

		public delegate void DLG_p2(object p1, object p2);

		/// <summary>
		/// Two-argument form of execDlg_p1, with the same fire-and-forget behaviour.
		/// </summary>
		public void execDlg_p2(DLG_p2 mDLG, object p1, object p2)
		{
			try{
				_f1.BeginInvoke(mDLG, new object[] { p1, p2 });
			}catch{
			}
		}

		public TwTabMngr(twGirlsForm f1, TabControl tabCtrl, TabPage refTab, DataGridView refDgv,
		                 GroupBox refGbox1, GroupBox refGbox2)
		{
			_f1 = f1;
			// The form's log may be null; log and eLog check for that.
			_log = f1.Log;
			_tabCtrl = tabCtrl;
			_refTab = refTab;
			_refDgv = refDgv;
			_refGbox1 = refGbox1;
			_refGbox2 = refGbox2;
		}
		
		/// <summary>
		/// Maps tab name (pageId_str) to its TwTab. The key must equal the tab's caption, because
		/// get_pageId_selectedTab looks tabs up by their caption text.
		/// </summary>
		private Hashtable _twTabs = new Hashtable(16);
		/// <summary>
		/// Reverse map from int page id to tab name. addTab and remove_TwTab change both tables
		/// together, each under its own SyncRoot. Timeline is answered without them in
		/// get_pageId_str and in most accessors.
		/// </summary>
		private Hashtable _twTabPageIds = new Hashtable(16);
		
		/// <summary>
		/// Collects every id of 1 or more that maps to a non-empty name. A key that is not an int
		/// is skipped, because the failed cast leaves pageId at -1. Any other exception gives null
		/// rather than a partial result.
		/// </summary>
		public StringUtil getInfo_twTabPageIds()
		{
			StringUtil si_sv = new StringUtil(null,0);
			try{
				lock(_twTabPageIds.SyncRoot){
					foreach(Object pid0 in _twTabPageIds.Keys){
						int pageId = -1;
						try{
							pageId = (int)pid0;
						}catch{
						}
						string text = null;
						if(pageId >= 1){
							text = _twTabPageIds[pageId] as string;
							if(!string.IsNullOrEmpty(text)){
								si_sv.add(pageId, text);
							}
						}
					}
				}
				return si_sv;
			}catch{
				return null;
			}
		}
		
		
		/// <summary>
		/// Removes a tab from both tables and returns it; the TabPage itself is not touched here. A
		/// negative pageId is replaced by the selected tab's id. On success pageId_str returns the
		/// tab's name; on failure it carries an NG_PREFIX message and the result is null.
		/// </summary>
		public TwTab remove_TwTab(int pageId, out string pageId_str)
		{
			string mida = "[remove_TwTab]";
			
			pageId_str = null;
			
			try{
				if(twGirlsForm.DebugNow)
				{
					mida += "[pageId=" + pageId + "]";
					log(mida + KjString.str_Enter);
				}
				
				// Resolves the id to its name first, because _twTabs is keyed by name. The ref
				// parameter updates pageId when it was negative, so the later _twTabPageIds
				// removal uses the resolved id.
				pageId_str = get_pageId_str(ref pageId);
				TwTab ttab = get_TwTab(pageId_str);
				if(ttab == null){
					pageId_str = KjString.NG_PREFIX + " No tab for pageId_str=" + pageId_str;
					return null;
				}
				
				// The two tables are locked one after the other rather than nested.
				lock(_twTabs.SyncRoot){
					try{
						if(_twTabs.Contains(pageId_str)){
							_twTabs.Remove(pageId_str);
						}
					}catch(Exception exx){
						eLog(mida + exx.ToString());
					}
					
					if(twGirlsForm.DebugNow){
						foreach(var o0 in _twTabs.Keys){
							string pid_str = o0 as string;
							log(mida + "[DUMP] key_pid_str=" + pid_str);
						}
						log(mida + "[DUMP] _twTabs.Count=" + _twTabs.Count);
					}
				}
				
				lock(_twTabPageIds.SyncRoot){
					try{
						if(_twTabPageIds.Contains(pageId)){
							_twTabPageIds.Remove(pageId);
						}
					}catch(Exception exx){
						eLog(mida + exx.ToString());
					}
				}
				
				if(twGirlsForm.DebugNow){
					log(mida + KjString.str_End);
				}
				return ttab;
			}catch(Exception e1){
				eLog(mida + e1.ToString());
				pageId_str = KjString.NG_PREFIX + e1.ToString();
				return null;
			}
		}
		
		/// <summary>
		/// Creates and registers a tab named rs.PageId_str, and reports the outcome in rs through
		/// set_twTab. An empty name returns NG NOZLS. An existing live entry returns NG "AE" and
		/// leaves rs pointing at that existing tab. The _twTabs lock is held across TwTab.create,
		/// so two callers with the same name cannot both create a tab.
		/// </summary>
		public string addTab(AddTabResultSet rs)
		{
			string mida = "[addTab]";
			
			try{
				if(twGirlsForm.DebugNow) {
					mida += "[" + rs.PageId_str + "]";
					log(mida + KjString.str_Enter);
				}

				if(string.IsNullOrEmpty(rs.PageId_str)){
					rs.set_twTab(null);
					return KjString.NG_PREFIX + "NOZLS";
				}
				
				TwTab ttab = null;
				if(twGirlsForm.DebugNow) log(mida + " _twTabs.SyncRoot Locking...");
				lock(_twTabs.SyncRoot)
				{
					if(_twTabs.Contains(rs.PageId_str))
					{
						ttab = _twTabs[rs.PageId_str] as TwTab;
						if(ttab != null){
							rs.set_twTab(ttab);
							return KjString.NG_PREFIX + "AE: Already exists";
						}else{
							try{
								_twTabs.Remove(rs.PageId_str);
							}catch{}
						}
					}
					ttab = new TwTab(_f1, _log,  _tabCtrl);
					string s_ret = ttab.create(rs.PageId_str, _refTab, _refDgv, _refGbox1, _refGbox2);
					// When creation fails, both tables stay untouched and create's NG text goes
					// back to the caller.
					if(s_ret.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)){
						eLog(mida + " ttab.create() returned " + s_ret);
						rs.set_twTab(null);
						return s_ret;
					}
					if(twGirlsForm.DebugNow) log(mida + " ttab.create() returned " + s_ret);
					try{
						_twTabs.Add(rs.PageId_str, ttab);
					}catch(Exception e){
						s_ret = mida + " _twTabs.Add() error, " + e.ToString();
						eLog(s_ret);
					}
				}
				if(twGirlsForm.DebugNow) log(mida + " _twTabs.SyncRoot UnLocked.");
				
				// The id comes from the new TwTab. Any earlier name under the same id is replaced,
				// so the reverse map points at the most recently added tab with that id.
				lock(_twTabPageIds.SyncRoot){
					try{
						if(_twTabPageIds.Contains(ttab.PageId)){
							_twTabPageIds.Remove(ttab.PageId);
						}
					}catch{}
					
					try{
						_twTabPageIds.Add(ttab.PageId, rs.PageId_str);
					}catch{}
				}
				
				// Only tabs with an id above 2 get a visible close button.
				if(ttab.PageId > 2) ttab.CloseTabButton.Visible = true;
				
				rs.set_twTab(ttab);
				
				if(twGirlsForm.DebugNow){
					log(mida + KjString.str_End);
				}
				return KjString.OK_PREFIX;
			}catch(Exception e1){
				rs.set_twTab(null);
				return KjString.NG_PREFIX + e1.ToString();
			}
		}
		
		
		/// <summary>
		/// Blocking wrapper: posts addTab to the UI thread, then polls rs.Completed every 25 ms.
		/// The loop counts sleep time, so waitMsec = 1000 allows at most 40 checks, and waitMsec
		/// &lt;= 0 checks nothing before reading rs. Do not call it on the UI thread: the posted
		/// dlg_addTab cannot run until this method returns, so it would always time out. Returns
		/// the new tab's id, -1 when rs.isOK is false after the wait, and -2 on an exception.
		/// </summary>
		public int addTab_cft(string text, int waitMsec)
		{
			string mida = "[addTab_cft]";
			
			try{
				if(twGirlsForm.DebugNow)
				{
					mida += "[" + text + "]";
					log(mida + KjString.str_Enter + ", waitMsec=" + waitMsec);
				}
				
				AddTabResultSet rs = new AddTabResultSet(text);
				execDlg_p2(new DLG_p2(dlg_addTab), rs, null);
				if(twGirlsForm.DebugNow)
					log(mida + " waiting Page...");
				int loop_counter;
				for(loop_counter = 0; loop_counter < waitMsec; loop_counter += 25)
				{
					Thread.Sleep(25);
					if(rs.Completed) break;
				}
				
				if(!rs.isOK){
					eLog(mida + " dlg_addTab() 完了待ちtimeout");
					return -1;
				}
				
				int pageId = rs.get_TwTab_clone().PageId;
				if(twGirlsForm.DebugNow)
				{
					log(mida + KjString.str_End + " (pageId=" + pageId + ")");
				}
				
				return pageId;
			}catch(Exception e1){
				eLog(mida + e1.ToString());
				return -2;
			}
		}
		
		/// <summary>
		/// Runs on the UI thread. Its only output is what addTab stores in the result set; the
		/// returned string is just logged.
		/// </summary>
		private void dlg_addTab(object o_AddTabResultSet, object p2)
		{
			string mida = "[dlg_addTab]";
			
			try{
				if(twGirlsForm.DebugNow){
					log(mida + KjString.str_Enter);
				}
				
				AddTabResultSet rs = o_AddTabResultSet as AddTabResultSet;
				string s_ret = addTab(rs);
				log(mida + " addTab() returned " + s_ret);
				
				if(twGirlsForm.DebugNow){
					log(mida + KjString.str_End);
				}
			}catch(Exception e1){
				eLog(mida + e1.ToString());
			}
		}
		
		/// <summary>
		/// Maps a page id to its tab name. A negative id is first replaced by the selected tab's id
		/// and written back through ref. 1 is always str_Timeline, and an unknown id gives null. 0
		/// is not treated as negative and is looked up as is.
		/// </summary>
		public string get_pageId_str(ref int pageId)
		{
			try{
				if(pageId < 0){
					pageId = get_pageId_selectedTab();
					if(pageId < 0) return null;
				}
				if(pageId == 1) return TwTabMngr.str_Timeline;
				
				string pageId_str = null;
				lock(_twTabPageIds.SyncRoot){
					try{
						pageId_str = _twTabPageIds[pageId] as string;
					}catch{}
				}
				return pageId_str;
			}catch{
				return null;
			}
		}
		
		/// <summary>
		/// Finds the TwTab for an id through the name table, then the tab table. A negative id
		/// means the selected tab, and then any result below 2 returns null. So a selected Timeline
		/// (1) or a fixed tab (-4, -5) never reaches the tables. A non-negative id is looked up
		/// directly, and an id with no entry gives null with an error log.
		/// </summary>
		public TwTab get_TwTab(int pageId)
		{
			string mida = "[get_TwTab]";
			
			try{
				if(pageId < 0){
					pageId = get_pageId_selectedTab();
					if(pageId < 2){ log(mida + " pageId=" + pageId + ", return null");  return null; }
				}
				
				string pageId_str = null;
				lock(_twTabPageIds.SyncRoot){
					try{
						pageId_str = _twTabPageIds[pageId] as string;
					}catch{}
				}
				if(pageId_str == null){
					eLog(mida + " _twTabIdxs[" + pageId + "] null");
					return null;
				}
				
				if(twGirlsForm.DebugNow) log(mida + " _twTabIdxs[" + pageId + "]=" + pageId_str);
				
				TwTab ttab = null;
				lock(_twTabs.SyncRoot){
					try{
						ttab = _twTabs[pageId_str] as TwTab;
					}catch{}
				}
				if(ttab == null){
					eLog(mida + " _twTabs[" + pageId_str + "] null");
					return null;
				}
				return ttab;
			}catch(Exception e1){
				eLog(mida + e1.ToString());
				return null;
			}
		}
		
		/// <summary>
		/// Applies the font to the message box of every tab in _twTabs. Page 1's box, held by the
		/// form, is outside this loop. A null entry is logged and shown to the user in debug mode.
		/// </summary>
		public void update_TweetMsgFont(System.Drawing.Font font)
		{
			string mida = "[update_TweetMsgFont]";
			
			try
			{
				if(twGirlsForm.DebugNow){
					log(mida + KjString.str_Enter);
				}
				
				TwTab ttab = null;
				TextBox tBox;
				lock(_twTabs.SyncRoot){
					foreach(Object o in _twTabs.Keys){
						ttab = null;
						try{
							ttab = _twTabs[o] as TwTab;
						}catch{}
						
						if(ttab != null){
							tBox = ttab.GrBox1_messageTbox;
							tBox.Font = font;
						}else{
							string s1 = "!" + mida + " TwTab null";
							eLog(mida + s1);
							if(twGirlsForm.DebugNow){
								_f1.showUserMessage_direct(s1, s1, true);
							}
						}
					}
				}
				
				if(twGirlsForm.DebugNow) log(mida + KjString.str_End);
				
			}catch(Exception e1){
				eLog(mida + e1.ToString());
				string s1 = "!" + mida + e1.ToString();
				if(twGirlsForm.DebugNow){
					_f1.showUserMessage_direct(s1, s1, true);
				}
			}
		}
		
		/// <summary>
		/// Name-based lookup under the _twTabs lock. A missing name returns null without a log,
		/// while a key bound to a non-TwTab value is logged. A null name makes Hashtable.Contains
		/// throw, which also returns null.
		/// </summary>
		public TwTab get_TwTab(string pageId_str)
		{
			string mida = "[get_TwTab]";
			try{
				TwTab ttab = null;
				lock(_twTabs.SyncRoot){
					if(twGirlsForm.DebugNow) log(mida + " pageId_str=" + pageId_str + " _twTabs.Count="+_twTabs.Count);
					try{
						if(!_twTabs.Contains(pageId_str)){
							return null;
						}
					}catch{ return null; }
					try{
						ttab = _twTabs[pageId_str] as TwTab;
					}catch{}
					
				}
				
				if(ttab == null){
					eLog(mida + " _twTabs[" + pageId_str + "] null");
					return null;
				}
				return ttab;
			}catch(Exception e1){
				eLog(mida + e1.ToString());
				return null;
			}
		}
		
		
		//
		// 全てのタブのツイートをXML保存する
		//
		public string saveTweetsToXml_allTabs()
		{
			// Saves Timeline under its own locker, then every registered tab while _twTabs is
			// locked. saveTweetsToXml re-enters these locks through getLocker and get_TwTab on the
			// same thread, which Monitor allows. Single failures are only logged; the method
			// returns OK_PREFIX unless an exception escapes.
			string mida = "[saveTweetsToXml_allTabs]";
			string s_ret = null;
			try{
				log(mida + KjString.str_Enter);
				lock(getLocker(TwTabMngr.str_Timeline)){
					s_ret = saveTweetsToXml(TwTabMngr.str_Timeline, TwDataSet_pageId1);
					log(mida + " saveTweetsToXml(" + TwTabMngr.str_Timeline + ") returned " + s_ret);
				}
				
				TwTab ttab;
				lock(_twTabs.SyncRoot){
					foreach(Object o in _twTabs.Keys){
						ttab = null;
						try{
							ttab = _twTabs[o] as TwTab;
						}catch{
						}
						if(ttab != null){
							string s_key = o as string;
							s_ret = saveTweetsToXml(s_key, ttab.TwDataSet);
							log(mida + " saveTweetsToXml(" + s_key + ") returned " + s_ret);
						}
					}
				}
				log(mida + KjString.str_End);
				return KjString.OK_PREFIX;
			}catch(Exception e1){
				eLog(mida + e1.ToString());
				return KjString.NG_PREFIX;
			}
		}
		
		//
		// ツイート情報をXML保存する
		//
		public string saveTweetsToXml(string pageId_str, DataSet dset)
		{
			// Writes one tab's data set to the cache file named by fname_tabCache. Order matters:
			// an existing file is renamed to .bak before anything else. So if the data set is
			// missing or empty, or the write fails, the old contents survive only as the .bak
			// file. A null dset is fetched by name.
			string mida = "[saveTweetsToXml][" + pageId_str + "]";
			
			try{
				log(mida + KjString.str_Enter);
				if(string.IsNullOrEmpty(pageId_str)){
					return KjString.NG_PREFIX + "NOZLS:";
				}
				
				string f_name = _f1.twDataSet.fname_tabCache(pageId_str);
				if(string.IsNullOrEmpty(f_name)) return KjString.NG_PREFIX + "FNAME:";
				
				//-- バックアップ作成
				if(KjFile.Exists(f_name, true)){
					KjFile.Rename(f_name, f_name + ".bak", true);
				}
				
				if(dset == null){
					dset = get_TwDataSet(pageId_str);
					if(dset == null){
						return KjString.NG_PREFIX + "DataSet_NULL:";
					}
				}
				
				KjDataSet kDataSet = new KjDataSet(dset);
				
				// An empty data set is not written, so after the rename above no cache file exists
				// under the normal name.
				if(kDataSet.RowCount < 1){
					log(mida + " emply DataSet: " + pageId_str);
					return KjString.NG_PREFIX + "EMPTY:";
				}
				
				// The write holds the tab's lock object, the same one other code gets from
				// getLocker, so it does not interleave with work done under that lock.
				lock(getLocker(pageId_str)){
					if(!kDataSet.writeXmlFile(0, f_name, "UTF-8"))
					{
						eLog(mida + " writeXmlFile() returned false");
						return KjString.NG_PREFIX + "FileWriteError:";
					}
				}
				
				log(mida + KjString.str_End + " (" + f_name + ")");
				return KjString.OK_PREFIX;
			}catch(Exception e1){
				eLog(mida + e1.ToString());
				return KjString.NG_PREFIX + "EX:" + e1.ToString();
			}
		}
		
		/// <summary>
		/// Retires a tab's cache by renaming it to .bak rather than deleting it, so it is no longer
		/// found under its normal name. The Search tab is refused with an NG result and its file is
		/// left alone.
		/// </summary>
		public string delete_tweetsCacheFile(string pageId_str)
		{
			string mida = "[delete_savedTweetsFile][" + pageId_str + "]";
			try{
				log(mida + KjString.str_Enter);
				if(string.IsNullOrEmpty(pageId_str)){
					return KjString.NG_PREFIX + "NOZLS:";
				}
				
				if(pageId_str.Equals(TwTabMngr.str_Search, StringComparison.Ordinal)){
					return KjString.NG_PREFIX + TwTabMngr.str_Search + ":";
				}
				
				string f_name = _f1.twDataSet.fname_tabCache(pageId_str);
				if(string.IsNullOrEmpty(f_name)) return KjString.NG_PREFIX + "FNAME:";
				
				//-- バックアップ作成
				if(KjFile.Exists(f_name, true)){
					KjFile.Rename(f_name, f_name + ".bak", true);
				}
				
				log(mida + KjString.str_End);
				return KjString.OK_PREFIX;
			}catch(Exception e1){
				eLog(mida + e1.ToString());
				return KjString.NG_PREFIX + e1.ToString();
			}
		}
		
		/// <summary>
		/// Pattern shared by most accessors below: page 1 is served by the form's own control, any
		/// other id goes through get_TwTab(int), and a missing tab or any exception gives null.
		/// </summary>
		public ComboBox get_grBox2_accountCombox(int pageId)
		{
			try{
				if(pageId == 1){
					return _f1.GrBox2_accountCombox_p1;
				}else{
					TwTab ttab = get_TwTab(pageId);
					
					if(ttab == null) return null;
					else return ttab.grBox2_accountCombox;
				}
			}catch{
				return null;
			}
		}
		
		
		public DataGridView get_dGridview(int pageId)
		{
			try{
				// Unlike most accessors, a negative id here means the selected tab. If that is not
				// a real tab (below 1), the result is null.
				if(pageId < 0){
					pageId = get_pageId_selectedTab();
					if(pageId < 1) return null;
				}
				if(pageId == 1){
					return _f1.dGridview_p1;
				}else{
					TwTab ttab = get_TwTab(pageId);
					
					if(ttab == null) return null;
					return ttab.DataGridview;
				}
			}catch{
				return null;
			}
		}
		
		public TabPage get_tabPage(int pageId)
		{
			try{
				if(pageId == 1){
					return _f1.Tabpage_p1;
				}else{
					TwTab ttab = get_TwTab(pageId);
					
					if(ttab == null) return null;
					else return ttab.Tabpage;
				}
			}catch{
				return null;
			}
		}
		
		/// <summary>
		/// The getter returns a copy, element by element, made under the lock, so a caller can
		/// change the result without touching the stored array. The setter keeps the caller's own
		/// array, so that caller's later changes are seen here.
		/// </summary>
		public string[] TwInfoRetweet_p1{
			get{
				lock(_twInfoRetweet_p1_Locker){
					if(_twInfoRetweet_p1 == null){
						return null;
					}else{
						string[] copy = new string[_twInfoRetweet_p1.Length];
						for(int i = 0; i < copy.Length; i++){
							copy[i] = _twInfoRetweet_p1[i];
						}
						return copy;
					}
				}
			}
			set{
				lock(_twInfoRetweet_p1_Locker){
					_twInfoRetweet_p1 = value;
				}
			}
		}
		/// <summary>
		/// Replaces one element in place under the same lock. Returns false when no array is
		/// stored, or when idx is out of range and the IndexOutOfRangeException is caught.
		/// </summary>
		public bool TwInfoRetweet_p1_replace(int idx, string str){
			try{
				lock(_twInfoRetweet_p1_Locker){
					if(_twInfoRetweet_p1 == null) return false;
					_twInfoRetweet_p1[idx] = str;
				}
				return true;
			}catch{
				return false;
			}
		}
		
		/// <summary>
		/// Selection data for page 1; other tabs keep theirs in TwTab.TwInfoSelected.
		/// </summary>
		private string[] TwInfoSelected_pageId1;
		private string[] _twInfoRetweet_p1;
		private Object _twInfoRetweet_p1_Locker = new Object();
		
		
		/// <summary>
		/// Stores the array reference as given. Returns false only when a tab other than Timeline
		/// is missing, or on an exception.
		/// </summary>
		public bool set_TwInfoSelected(int pageId, string[] vals)
		{
			try{
				if(pageId == 1){
					TwInfoSelected_pageId1 = vals;
				}else{
					TwTab ttab = get_TwTab(pageId);
					if(ttab == null) return false;
					ttab.TwInfoSelected = vals;
				}
				return true;
			}catch{
				return false;
			}
		}
		
		public string[] get_TwInfoSelected(int pageId)
		{
			try{
				if(pageId < 0){
					pageId = get_pageId_selectedTab();
					if(pageId < 1) return null;
				}
				if(pageId == 1){
					return TwInfoSelected_pageId1;
				}else{
					TwTab ttab = get_TwTab(pageId);
					if(ttab == null) return null;
					
					return ttab.TwInfoSelected;
				}
			}catch{
				return null;
			}
		}
		
		/// <summary>
		/// grBox1 and grBox2 act as switches: 0 hides the group box, 1 shows it, and any other
		/// value leaves its visibility as it is. Showing grBox2 also sets its retweet or favorite
		/// mode from fav_only; hiding it leaves the mode unchanged.
		/// </summary>
		public void set_TwInfoRetweet(int pageId, bool fav_only, string[] vals, int grBox1, int grBox2)
		{
			try{
				if(pageId == 1){
					TwInfoRetweet_p1 = vals;
					if(grBox1 == 0){
						_f1.GrBox1_p1.Visible = false;
					}else if(grBox1 == 1){
						_f1.GrBox1_p1.Visible = true;
					}
					
					if(grBox2 == 0){
						_f1.GrBox2_p1.Visible = false;
					}else if(grBox2 == 1){
						_f1.GrBox2_p1.Visible = true;
						grBox2_setRtfvMode(1, fav_only);
					}
				}else{
					TwTab ttab = get_TwTab(pageId);
					if(ttab == null) return;
					
					ttab.TwInfoRetweet = vals;
					
					if(grBox1 == 0){
						ttab.GrBox1.Visible = false;
					}else if(grBox1 == 1){
						ttab.GrBox1.Visible = true;
					}
					
					if(grBox2 == 0){
						ttab.GrBox2_Visible = false;
					}else if(grBox2 == 1){
						ttab.GrBox2_Visible = true;
						grBox2_setRtfvMode(pageId, fav_only);
					}
				}
			}catch{
			}
		}
		
		/// <summary>
		/// fav_only hides the rtwf checkbox and relabels the box and its accept button for
		/// Favorite. Otherwise the checkbox is shown and the labels say Retweet. grBox2_getRtfvMode
		/// reads the mode back from these same controls.
		/// </summary>
		public void grBox2_setRtfvMode(int pageId, bool fav_only)
		{
			try{
				if(pageId == 1){
					if(fav_only){
						_f1.grBox2_rtwfCheckbox.Visible = false;
						_f1.grBox2_AcceptButtonText   = "Favorite";
						_f1.GrBox2_p1.Text = "Favorite (☆お気に入り)";
					}else{
						_f1.grBox2_rtwfCheckbox.Visible = true;
						_f1.grBox2_AcceptButtonText   = "Retweet";
						_f1.GrBox2_p1.Text = "Retweet (♓リツイート)";
					}
				}else{
					TwTab ttab = get_TwTab(pageId);
					if(ttab == null) return;
					if(fav_only){
						ttab.grBox2_rtwfCheckbox_Visible = false;
						ttab.grBox2_AcceptButtonText   = "Favorite";
						ttab.GrBox2_Text = "Favorite (☆お気に入り)";
					}else{
						ttab.grBox2_rtwfCheckbox_Visible = true;
						ttab.grBox2_AcceptButtonText   = "Retweet";
						ttab.GrBox2_Text = "Retweet (♓リツイート)";
					}
				}
			}catch{
			}
		}
		
		/// <summary>
		/// Reads the mode from the checkbox, not from stored state: 2 when the checkbox is hidden,
		/// 3 when it is shown and checked, 1 when shown and unchecked, and 0 when the tab is
		/// missing or an exception occurs. For example, after grBox2_setRtfvMode(id, true) this
		/// returns 2.
		/// </summary>
		public int grBox2_getRtfvMode(int pageId)
		{
			try{
				if(pageId == 1){
					if(_f1.grBox2_rtwfCheckbox.Visible == false){
						return 2;
					}else{
						if(_f1.grBox2_rtwfCheckbox.Checked) return 3;
						return 1;
					}
				}else{
					TwTab ttab = get_TwTab(pageId);
					if(ttab == null) return 0;
					if(ttab.grBox2_rtwfCheckbox_Visible == false){
						return 2;
					}else{
						if(ttab.grBox2_rtwfCheckbox_Checked) return 3;
						return 1;
					}
				}
			}catch{
				return 0;
			}
		}
		
		public string[] get_TwInfoRetweet(int pageId)
		{
			try{
				if(pageId == 1){
					return TwInfoRetweet_p1;
				}else{
					TwTab ttab = get_TwTab(pageId);
					if(ttab == null) return null;
					
					return ttab.TwInfoRetweet;
				}
			}catch{
				return null;
			}
		}
		
		public void set_grBox2Label1Text(int pageId, string text)
		{
			try{
				if(pageId == 1){
					_f1.GrBox2_Label1Text_p1 = text;
				}else{
					TwTab ttab = get_TwTab(pageId);
					if(ttab == null) return;
					ttab.GrBox2Label1Text = text;
				}
			}catch{
			}
		}
		
		/// <summary>
		/// WriteTabId and 1 are matched first. Then an id below 1, 0 included, is replaced by the
		/// selected tab's id; a selected Timeline gives page 1's box, other ids go through get_TwTab.
		/// </summary>
		public TextBox get_grBox1_messageTbox(int pageId = -1)
		{
			string mida = "[get_grBox1_messageTbox]";
			try{
				if(twGirlsForm.DebugNow) {
					mida += "[pageId=" + pageId + "]";
					log(mida + KjString.str_Enter);
				}
				
				if(pageId == WriteTabId){
					return _f1.writeTab_srcTbox;
				}
				
				if(pageId == 1){
					return _f1.GrBox1_messageTbox_p1;
				}
				
				if(pageId < 1){
					pageId = get_pageId_selectedTab();
					if(pageId == 1) return _f1.GrBox1_messageTbox_p1;
				}
				
				TwTab ttab = get_TwTab(pageId);
				if(ttab == null){
					if(twGirlsForm.DebugNow) eLog(mida + " get_TwTab() returned null");
					return null;
				}
				
				if(twGirlsForm.DebugNow) log(mida + KjString.str_End + " (GotIt)");
				
				return ttab.GrBox1_messageTbox;
			}catch(Exception e1){
				eLog(mida + e1.ToString());
				return null;
			}
		}
		
		public TextBox get_grBox2_RtMsgTbox(int pageId)
		{
			try{
				if(pageId == 1){
					return _f1.GrBox2_RtMsgTbox_p1;
				}else{
					// The write tab id returns null here before any table lookup.
					if(pageId == WriteTabId) return null;
					TwTab ttab = get_TwTab(pageId);
					if(ttab == null) return null;
					
					return ttab.GrBox2_RtMsgTbox;
				}
			}catch{
				return null;
			}
		}
		
		public void set_grBox1_messageText(int pageId, string text)
		{
			try{
				TextBox tBox =  get_grBox1_messageTbox(pageId);
				if(tBox == null) return;
				tBox.Text = text;
			}catch{
			}
		}
		
		/// <summary>
		/// When trimChars is given, those characters are trimmed from both ends of the current text
		/// before appending. Because trimChars is a params array, a call with no extra arguments
		/// passes an empty array, not null, and String.Trim with an empty array trims white space.
		/// Only an explicit null appends unchanged through AppendText. Example: text "abc  " plus
		/// "x" with no trimChars gives "abcx".
		/// </summary>
		public void set_grBox1_messageTextAppend(int pageId, string text, params char[] trimChars)
		{
			try{
				TextBox tBox =  get_grBox1_messageTbox(pageId);
				if(tBox == null) return;
				if(trimChars != null){
					string s1 = tBox.Text.Trim(trimChars);
					tBox.Text = s1 + text;
				}else{
					tBox.AppendText(text);
				}
			}catch{
			}
		}
		
		/// <summary>
		/// Replaces every occurrence of str1 in the message text. A null or empty str1 makes
		/// String.Replace throw; the exception is swallowed and the text stays unchanged.
		/// </summary>
		public void set_grBox1_messageTextReplace(int pageId, string str1, string str2)
		{
			try{
				TextBox tBox =  get_grBox1_messageTbox(pageId);
				if(tBox == null) return;
				tBox.Text = tBox.Text.Replace(str1, str2);
			}catch{
			}
		}
		
		public void set_grBox2_RtMessageTextReplace(int pageId, string str1, string str2)
		{
			try{
				TextBox tBox =  get_grBox2_RtMsgTbox(pageId);
				if(tBox == null) return;
				tBox.Text = tBox.Text.Replace(str1, str2);
			}catch{
			}
		}

		/// <summary>
		/// Setting a new name also hides the URL link and clears its href, so a URL shown earlier
		/// is not carried over.
		/// </summary>
		public void set_NameLinkText(int pageId, string text)
		{
			try{
				if(pageId == 1){
					_f1.UrlLinkLabel_p1.Visible = false;
					_f1.UrlLinkLabel_href_p1 = null;
					_f1.NameLinkText_p1 = text;
				}else{
					TwTab ttab = get_TwTab(pageId);
					if(ttab == null) return;
					ttab.UrlLinkLabel.Visible = false;
					ttab.UrlLinkLabel_href = null;
					ttab.NameLinkText = text;
				}
			}catch{
			}
		}
		
		/// <summary>
		/// Only the label's visibility depends on descr_str; the text itself is not stored here.
		/// </summary>
		public void set_userDescription(int pageId, string descr_str)
		{
			try{
				if(pageId == 1){
					if(string.IsNullOrEmpty(descr_str)){
						_f1.UserDescrioptionLinkLabel_p1.Visible = false;
					}else{
						_f1.UserDescrioptionLinkLabel_p1.Visible = true;
					}
				}else{
					TwTab ttab = get_TwTab(pageId);
					if(ttab == null) return;
					if(string.IsNullOrEmpty(descr_str)){
						ttab.UserDescriptionLinkLabel.Visible = false;
					}else{
						ttab.UserDescriptionLinkLabel.Visible = true;
					}
				}
			}catch{
			}
		}

		/// <summary>
		/// An empty URL hides the label and clears its href. Otherwise the same URL becomes both
		/// the tooltip and the href.
		/// </summary>
		public void set_userSiteUrl(int pageId, string usersite_url)
		{
			try{
				if(pageId == 1){
					if(string.IsNullOrEmpty(usersite_url)){
						_f1.UsersiteLinkLabel_p1.Visible = false;
						_f1.UsersiteLinkLabel_href_p1 = null;
					}else{
						_f1.UsersiteLinkLabel_p1.Visible = true;
						_f1.UsersiteLinkLabel_toolTip_p1 = usersite_url;
						_f1.UsersiteLinkLabel_href_p1 = usersite_url;
					}
				}else{
					TwTab ttab = get_TwTab(pageId);
					if(ttab == null) return;
					if(string.IsNullOrEmpty(usersite_url)){
						ttab.UsersiteLinkLabel.Visible = false;
						ttab.UsersiteLinkLabel_href = null;
					}else{
						ttab.UsersiteLinkLabel.Visible = true;
						ttab.UsersiteLinkLabel_toolTip = usersite_url;
						ttab.UsersiteLinkLabel_href = usersite_url;
					}
				}
			}catch{
			}
		}

		/// <summary>
		/// The label shows title, or url when title is empty, and becomes visible. The tooltip
		/// always joins both, so an empty title gives " - url".
		/// </summary>
		public void set_UrlLink(int pageId, string url, string title)
		{
			try{
				if(pageId == 1){
					if(string.IsNullOrEmpty(title)){
						_f1.UrlLinkLabel_p1.Text = url;
					}else{
						_f1.UrlLinkLabel_p1.Text = title;
					}
					_f1.UrlLinkLabel_toolTip_p1 = title + " - " + url;
					_f1.UrlLinkLabel_href_p1 = url;
					_f1.UrlLinkLabel_p1.Visible = true;
				}else{
					TwTab ttab = get_TwTab(pageId);
					if(ttab == null) return;
					if(string.IsNullOrEmpty(title)){
						ttab.UrlLinkLabel.Text = url;
					}else{
						ttab.UrlLinkLabel.Text = title;
					}
					ttab.UrlLinkLabel_toolTip = title + " - " + url;
					ttab.UrlLinkLabel_href = url;
					ttab.UrlLinkLabel.Visible = true;
				}
			}catch{
			}
		}

		/// <summary>
		/// Returns the href stored by set_UrlLink, or null after set_NameLinkText has cleared it.
		/// </summary>
		public string get_UrlLink(int pageId)
		{
			try{
				if(pageId == 1){
					return _f1.UrlLinkLabel_href_p1;
				}else{
					TwTab ttab = get_TwTab(pageId);
					if(ttab == null) return null;
					return ttab.UrlLinkLabel_href;
				}
			}catch{
				return null;
			}
		}

		public string get_UsersiteLink(int pageId)
		{
			try{
				if(pageId == 1){
					return _f1.UsersiteLinkLabel_href_p1;
				}else{
					TwTab ttab = get_TwTab(pageId);
					if(ttab == null) return null;
					
					return ttab.UsersiteLinkLabel_href;
				}
			}catch{
				return null;
			}
		}
		
		public Button get_selectToprowButton(int pageId)
		{
			try{
				if(pageId == 1){
					return _f1.select_dGridTopRowButton;
				}else{
					TwTab ttab = get_TwTab(pageId);
					if(ttab == null) return null;
					
					return ttab.SelectToprowButton;
				}
			}catch{
				return null;
			}
		}
		
		public Button get_closeTabButton(int pageId)
		{
			try{
				if(pageId == 1){
					return _f1.closeTabButton;
				}else{
					TwTab ttab = get_TwTab(pageId);
					if(ttab == null) return null;
					
					return ttab.CloseTabButton;
				}
			}catch{
				return null;
			}
		}

		private string _geomapLinkLabel_p1_geoInfo;		// lat&lon:xxxxxxxx, 経度&緯度
		
		/// <summary>
		/// For page 1 the string is kept in this class and only toggles the form's geo map label;
		/// other tabs keep it through TwTab.set_geoInfo. Returns OK_PREFIX or an NG_PREFIX message
		/// instead of throwing.
		/// </summary>
		public string set_geoInfo(int pageId, string geo_info)
		{
			try{
				if(pageId == 1){
					_geomapLinkLabel_p1_geoInfo = geo_info;
					if(string.IsNullOrEmpty(geo_info)){
						_f1._geomapLinkLabel_p1.Visible = false;
					}else{
						_f1._geomapLinkLabel_p1.Visible = true;
					}
					return KjString.OK_PREFIX;
				}else{
					TwTab ttab = get_TwTab(pageId);
					if(ttab == null) return KjString.NG_PREFIX + " No Tab for pageId=" + pageId;
					return ttab.set_geoInfo(geo_info);
				}
			}catch(Exception ex){
				return KjString.NG_PREFIX + ex.ToString();
			}
		}
		public string get_geoInfo(int pageId)
		{
			try{
				if(pageId == 1){
					return _geomapLinkLabel_p1_geoInfo;
				}else{
					TwTab ttab = get_TwTab(pageId);
					if(ttab == null) return null;
					return ttab.GeoInfo;
				}
			}catch{
				return null;
			}
		}

		public PictureBox get_iconPicbox(int pageId)
		{
			try{
				if(pageId == 1){
					return _f1.pictureBox1;
				}else{
					TwTab ttab = get_TwTab(pageId);
					if(ttab == null) return null;
					
					return ttab.IconPicbox;
				}
			}catch{
				return null;
			}
		}

		public GroupBox get_grBox1(int pageId)
		{
			string mida = "[get_grBox1]";
			try{
				if(pageId == 1){
					return _f1.GrBox1_p1;
				}else{
					TwTab ttab = get_TwTab(pageId);
					if(ttab == null){
						eLog(mida + " TwTab null for pageId=" + pageId);
						return null;
					}
					return ttab.GrBox1;
				}
			}catch(Exception e1){
				eLog(mida + e1.ToString());
				return null;
			}
		}
		
		public GroupBox get_grBox2(int pageId)
		{
			try{
				if(pageId == 1){
					return _f1.GrBox2_p1;
				}else{
					TwTab ttab = get_TwTab(pageId);
					if(ttab == null) return null;
					return ttab.GrBox2;
				}
			}catch{
				return null;
			}
		}
		
		/// <summary>
		/// Group box captions are kept to one line: KjString.CrLf is removed first, then any single
		/// \r or \n left becomes a space. Example: "a\nb" becomes "a b". A null text throws inside,
		/// and the caption stays as it was.
		/// </summary>
		public void set_grBox1Text(int pageId, string text)
		{
			try{
				GroupBox gBox = get_grBox1(pageId);
				if(gBox == null) return;
				text = text.Replace(KjString.CrLf, "");
				text = text.Replace("\r", " ");
				text = text.Replace("\n", " ");
				gBox.Text = text;
			}catch{
			}
		}
		

		/// <summary>
		/// Last grid cell hit on page 1, -1 when none is recorded; other tabs keep theirs in TwTab.
		/// </summary>
		private int p0_hitPos_Row = -1;
		private int p0_hitPos_Clm = -1;
		
		public void set_mouseHitPos(int pageId, int row, int clm)
		{
			try{
				if(pageId == 1){
					p0_hitPos_Row = row;
					p0_hitPos_Clm = clm;
				}else{
					TwTab ttab = get_TwTab(pageId);
					if(ttab == null){
						return;
					}
					ttab.hitPos_Row = row;
					ttab.hitPos_Clm = clm;
				}
			}catch{
			}
		}
		
		/// <summary>
		/// True when the hit test lands on the row and column recorded by set_mouseHitPos. A
		/// missing tab or an exception gives false.
		/// </summary>
		public bool isSame(int pageId, DataGridView.HitTestInfo hti)
		{
			try{
				if(pageId == 1){
					if(p0_hitPos_Row == hti.RowIndex && p0_hitPos_Clm == hti.ColumnIndex) return true;
					else return false;
				}else{
					TwTab ttab = get_TwTab(pageId);
					if(ttab == null){
						return false;
					}
					if(ttab.hitPos_Row == hti.RowIndex && ttab.hitPos_Clm == hti.ColumnIndex){
						return true;
					}else{
						return false;
					}
				}
			}catch{
				return false;
			}
		}
		
		/// <summary>
		/// Returns 1 for Timeline, -2 for an unknown name, and -3 when pageId_str is null, because
		/// Equals on a null string throws.
		/// </summary>
		public int get_pageId(string pageId_str)
		{
			try{
				if(pageId_str.Equals(TwTabMngr.str_Timeline, StringComparison.Ordinal)) return 1;
				
				TwTab ttab = _twTabs[pageId_str] as TwTab;
				if(ttab == null) return -2;
				return ttab.PageId;
			}catch{
				return -3;
			}
		}
		/// <summary>
		/// Tab index 0 is Timeline (1). Indexes 1 and 2 are fixed tabs, reported as -4 and -5. An
		/// index of -1, meaning no tab is selected, also gives -5, since it passes the &lt;= 2
		/// check. Higher indexes are looked up by the tab's caption in _twTabs: -2 when no tab
		/// matches, -3 on an exception.
		/// </summary>
		public int get_pageId_selectedTab()
		{
			try{
				if(_tabCtrl.SelectedIndex <= 2){
					if(_tabCtrl.SelectedIndex == 0) return 1;
					if(_tabCtrl.SelectedIndex == 1) return -4;
					return -5;
				}
				string s1 = _tabCtrl.SelectedTab.Text;
				TwTab ttab = _twTabs[s1] as TwTab;
				if(ttab == null) return -2;
				return ttab.PageId;
			}catch{
				return -3;
			}
		}
		
		//
		// Dummyバインド中
		//
		private bool bindingDummyNow_id1 = false;
		/// <summary>
		/// An id below 1 is replaced by the selected tab's id. If that gives no TwTab, the null
		/// dereference is caught and false is returned.
		/// </summary>
		public bool bindingDummyNow(int pageId)
		{
			try{
				if(pageId < 1){
					pageId = get_pageId_selectedTab();
				}
				if(pageId == 1){
					return bindingDummyNow_id1;
				}else{
					TwTab ttab = get_TwTab(pageId);
					return ttab.BindingDummyNow;
				}
			}catch{
				return false;
			}
		}
		
		public void set_bindingDummyStatus(int pageId, bool state)
		{
			try{
				// Same id resolution as bindingDummyNow; a missing tab leaves every flag
				// unchanged.
				if(pageId < 1){
					pageId = get_pageId_selectedTab();
				}
				if(pageId == 1){
					bindingDummyNow_id1 = state;
				}else{
					TwTab ttab = get_TwTab(pageId);
					if(ttab == null) return;
					ttab.BindingDummyNow = state;
				}
			}catch{
			}
		}

		public void set_previousSelectedNum(int pageId, int prev_Num)
		{
			try{
				if(pageId == 1){
					previousSelectedNum_pageId1 = prev_Num;
				}else{
					TwTab ttab = get_TwTab(pageId);
					if(ttab == null) return;
					ttab.PreviousSelectedNum = prev_Num;
				}
			}catch{
			}
		}

		/// <summary>
		/// Returns -2 for a missing tab and -3 on an exception, both distinct from page 1's
		/// starting value of -1.
		/// </summary>
		public int get_previousSelectedNum(int pageId)
		{
			try{
				if(pageId == 1){
					return previousSelectedNum_pageId1;
				}else{
					TwTab ttab = get_TwTab(pageId);
					if(ttab == null) return -2;
					return ttab.PreviousSelectedNum;
				}
			}catch{
				return -3;
			}
		}
		
		
		private int previousSelectedNum_pageId1 = -1;
		private readonly object Locker_pageId1 = new Object();
		private readonly object Locker_pageId99999 = new Object();
		
		/// <summary>
		/// Timeline and Write map to fixed lock objects held by this class; other names map to the
		/// tab's own Locker. An unknown or null name yields a new object on every call, so locking
		/// it excludes no other caller.
		/// </summary>
		public object getLocker(string pageId_str)
		{
			try{
				if(pageId_str.Equals(TwTabMngr.str_Timeline, StringComparison.Ordinal)) return Locker_pageId1;
				if(pageId_str.Equals(TwTabMngr.str_Write, StringComparison.Ordinal)) return Locker_pageId99999;
				
				TwTab ttab = get_TwTab(pageId_str);
				if(ttab == null) return new Object();
				return ttab.Locker;
			}catch{
				return new Object();
			}
		}
		
		/// <summary>
		/// Numeric twin of the name-based getLocker: 1 and WriteTabId give the same fixed objects,
		/// other ids the tab's Locker.
		/// </summary>
		public object getLocker(int pageId)
		{
			try{
				if(pageId == 1) return Locker_pageId1;
				if(pageId == WriteTabId) return Locker_pageId99999;
				
				TwTab ttab = get_TwTab(pageId);
				if(ttab == null) return new Object();
				return ttab.Locker;
			}catch{
				return new Object();
			}
		}


		private readonly object Locker_bindFunc_pageId1 = new Object();
		/// <summary>
		/// Page 1 has its own bind lock. Any other id uses the tab's BindFuncLocker, or a new
		/// object on each call when there is no tab.
		/// </summary>
		public object getBindFuncLocker(int pageId)
		{
			try{
				if(pageId == 1) return Locker_bindFunc_pageId1;
				TwTab ttab = get_TwTab(pageId);
				if(ttab == null) return new Object();
				return ttab.BindFuncLocker;
			}catch{
				return new Object();
			}
		}
		
		/// <summary>
		/// Page 1's data set; saveTweetsToXml_allTabs saves it under the Timeline name.
		/// </summary>
		public DataSet TwDataSet_pageId1;
		public bool set_TwDataSet(int pageId, DataSet dset)
		{
			try{
				if(pageId == 1){
					TwDataSet_pageId1 = dset;
					return true;
				}else{
					TwTab ttab = get_TwTab(pageId);
					if(ttab == null){
						return false;
					}
					ttab.TwDataSet = dset;
					return true;
				}
			}catch{
				return false;
			}
		}
		
		public DataSet get_TwDataSet(int pageId)
		{
			try{
				if(pageId == 1){
					return TwDataSet_pageId1;
				}else{
					TwTab ttab = get_TwTab(pageId);
					if(ttab == null){
						return null;
					}
					return ttab.TwDataSet;
				}
			}catch{
				return null;
			}
		}
		
		public DataSet get_TwDataSet(string pageId_str)
		{
			try{
				// The Timeline name is matched ignoring case here, unlike the ordinal checks
				// elsewhere, so "timeline" also returns page 1's data set.
				if(pageId_str.Equals(TwTabMngr.str_Timeline, StringComparison.OrdinalIgnoreCase)){
					return TwDataSet_pageId1;
				}else{
					TwTab ttab = get_TwTab(pageId_str);
					if(ttab == null){
						return null;
					}
					return ttab.TwDataSet;
				}
			}catch{
				return null;
			}
		}
		
		/// <summary>
		/// Wraps the data set in a new KjDataSet on each call; null when the page has no data set.
		/// </summary>
		public KjDataSet get_KjDataSet(int pageId)
		{
			try{
				DataSet dset = get_TwDataSet(pageId);
				if(dset == null) return null;
				return new KjDataSet(dset);
			}catch{
				return null;
			}
		}
		
		public KjDataSet get_KjDataSet(string pageId_str)
		{
			try{
				DataSet dset = get_TwDataSet(pageId_str);
				if(dset == null) return null;
				return new KjDataSet(dset);
			}catch{
				return null;
			}
		}
		
		/// <summary>
		/// Id 0 addresses the form's common screen-name filter, which is replaced as a whole. 1 is
		/// Timeline's own filter, and other ids set the tab's filter. Returns false only when a tab
		/// is missing or an exception occurs.
		/// </summary>
		public bool set_tabFilterSnam(int pageId, Hashtable sn_filter)
		{
			try{
				if(pageId == 0){
					_f1.CommonSnamFilter_replace(sn_filter);
					return true;
				}else{
					if(pageId == 1){
						TwsnFilter_pageId1 = sn_filter;
						return true;
					}else{
						TwTab ttab = get_TwTab(pageId);
						if(ttab == null){
							return false;
						}
						ttab.TwsnFilter = sn_filter;
						return true;
					}
				}
			}catch{
				return false;
			}
		}
		
		/// <summary>
		/// Same id scheme as set_tabFilterSnam, applied to the text filter.
		/// </summary>
		public bool set_tabFilterText(int pageId, Hashtable tx_filter)
		{
			try{
				if(pageId == 0){
					_f1.CommonTextFilter_replace(tx_filter);
					return true;
				}else{
					if(pageId == 1){
						TwtxFilter_pageId1 = tx_filter;
						return true;
					}else{
						TwTab ttab = get_TwTab(pageId);
						if(ttab == null){
							return false;
						}
						ttab.TwtxFilter = tx_filter;
						return true;
					}
				}
			}catch{
				return false;
			}
		}
		
		/// <summary>
		/// Reads with the same id scheme: 0 is the common filter, 1 Timeline's, others the tab's,
		/// and null when the tab is missing.
		/// </summary>
		public Hashtable get_tabFilterSnam(int pageId)
		{
			try{
				if(pageId == 0){
					return _f1.CommonSnamFilter;
				}else{
					if(pageId == 1){
						return TwsnFilter_pageId1;
					}else{
						TwTab ttab = get_TwTab(pageId);
						if(ttab == null){
							return null;
						}
						return ttab.TwsnFilter;
					}
				}
			}catch{
				return null;
			}
		}
		
		public Hashtable get_tabFilterText(int pageId)
		{
			try{
				if(pageId == 0){
					return _f1.CommonTextFilter;
				}else{
					if(pageId == 1){
						return TwtxFilter_pageId1;
					}else{
						TwTab ttab = get_TwTab(pageId);
						if(ttab == null){
							return null;
						}
						return ttab.TwtxFilter;
					}
				}
			}catch{
				return null;
			}
		}
		
		/// <summary>
		/// Name-based twin of the numeric getter, with no common-filter case: only Timeline and
		/// registered tab names resolve, and anything else gives null.
		/// </summary>
		public Hashtable get_tabFilterSnam(string pageId_str)
		{
			string mida = "[get_tabFilterSnam]";
			try{
				if(twGirlsForm.DebugNow){
					log(mida + KjString.str_Enter + ", pageId_str=" + pageId_str );
				}
				
				if(pageId_str.Equals(TwTabMngr.str_Timeline, StringComparison.Ordinal)){
					return TwsnFilter_pageId1;
				}
				
				TwTab ttab = get_TwTab(pageId_str);
				
				if(ttab == null){
					if(twGirlsForm.DebugNow)
						log(mida + " TwTab is NOT found for pageId_str=" + pageId_str);
					return null;
				}
				
				return ttab.TwsnFilter;
				
			}catch(Exception e1){
				eLog(mida + e1.ToString());
				return null;
			}
		}
		
		public Hashtable get_tabFilterText(string pageId_str)
		{
			string mida = "[get_tabFilterText]";
			try{
				if(twGirlsForm.DebugNow){
					log(mida + KjString.str_Enter + ", pageId_str=" + pageId_str );
				}
				
				if(pageId_str.Equals(TwTabMngr.str_Timeline, StringComparison.Ordinal)){
					return TwtxFilter_pageId1;
				}
				
				TwTab ttab = get_TwTab(pageId_str);
				
				if(ttab == null){
					if(twGirlsForm.DebugNow)
						log(mida + " TwTab is NOT found for pageId_str=" + pageId_str);
					return null;
				}
				
				return ttab.TwtxFilter;
			}catch{
				return null;
			}
		}
		
		/// <summary>
		/// Returns 0 both when a tab is missing and when its counter is zero, so the result alone
		/// cannot tell the two apart.
		/// </summary>
		public int get_NextNum(int pageId)
		{
			try{
				if(pageId == 1){
					return NextNum_pageId1;
				}else{
					TwTab ttab = get_TwTab(pageId);
					if(ttab == null) return 0;
					return ttab.NextNum;
				}
			}catch{
				return 0;
			}
		}
		
		public int get_NextNum(string pageId_str)
		{
			try{
				if(pageId_str.Equals(TwTabMngr.str_Timeline, StringComparison.Ordinal)){
					return NextNum_pageId1;
				}
				TwTab ttab = get_TwTab(pageId_str);
				if(ttab == null) return 0;
				return ttab.NextNum;
			}catch{
				return 0;
			}
		}
		
		/// <summary>
		/// Returns false when the tab is missing, and no counter is changed.
		/// </summary>
		public bool set_NextNum(int pageId, int next_num)
		{
			try{
				if(pageId == 1){
					NextNum_pageId1 = next_num;
					return true;
				}else{
					TwTab ttab = get_TwTab(pageId);
					if(ttab == null) return false;
					ttab.NextNum = next_num;
					return true;
				}
			}catch{
				return false;
			}
		}
		
		public bool set_NextNum(string pageId_str, int next_num)
		{
			try{
				if(pageId_str.Equals(TwTabMngr.str_Timeline, StringComparison.Ordinal)){
					NextNum_pageId1 = next_num;
					return true;
				}else{
					TwTab ttab = get_TwTab(pageId_str);
					if(ttab == null) return false;
					ttab.NextNum = next_num;
					return true;
				}
			}catch{
				return false;
			}
		}
		
		public string SourceXmlfile_pageId1;
		/// <summary>
		/// Timeline's counter, starting at 0, read and written through get_NextNum and set_NextNum.
		/// </summary>
		public int NextNum_pageId1 = 0;
		
		/// <summary>
		/// Timeline's filters stay null until set_tabFilterSnam or set_tabFilterText assigns them.
		/// </summary>
		private Hashtable TwsnFilter_pageId1;
		private Hashtable TwtxFilter_pageId1;
		
	}
}
