/*
 * Provides the dialogs behind the timeline-watch menu: stop watches, drop startup watch entries,
 * fetch a watch now, show watch counts per own account, and move a watch to another tab or output
 * file or change its interval. Each flow opens a select form from a packed watch list, and the
 * form's OK handler starts a Threader worker with the SelectOkEventArgs. The worker unpacks each
 * chosen entry with yinyangUnpack. Index 0 is the authenticated account, 1 the watched screen name
 * and 5 the timer event name. The worker then acts on the shared twGirlsForm.timeEv3 scheduler and
 * on the owning AccountContainer's watch list.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.IO;

using TorveNix;
using KjFormClassNs;

namespace twitteryGirls
{
public partial class twWatch
{
	/// <summary>
	/// Main form that every dialog is positioned against and owns; it also supplies Env, Log,
	/// MyAccounts and the tab and file-mode helpers.
	/// </summary>
	private twGirlsForm _f1;
	/// <summary>
	/// Borrowed from the main form at construction; may be null, in which case log and eLog write
	/// nothing.
	/// </summary>
	private   DbgLog _log;
	//--------------------------------
	public DbgLog Log
	{
		get{ return this._log; }
	}
	//--------------------------------
	private void log(string mess)
	{
		if( this._log == null ) return;
		this._log.wLog( "[twWatch]" + mess );
	}
	private void eLog(string str)
	{
		if( this._log == null ) return;
		// The "[!]" marker sets error lines apart from the normal trace written by log.
		this._log.wLog( "[!][twWatch]" + str );
	}
	//--------------------------------
	public twWatch(twGirlsForm f1)
	{
		// initialize
		this._f1  = f1;
	    // The log is read once here, so a log the form creates later is not picked up by this
	    // instance.
	    this._log = f1.Log;
	}
	//------------------------------
	//------------------------------
	//------------------------------
	public void stopWatchDialog()
	{
		string Tag = "[stopWatchDialog]";
		try{
			this.log( Tag + KjString.str_Enter );
			//------
			int itemIndex;
			// An empty priority key leaves the list in its default order. A null array means no
			// watch is registered, and the user gets a popup instead of an empty selector.
			string[] sa = stopWatchDialog_netaGet("", out itemIndex);
			if( sa == null ) {
				PopupMessage p1 = new PopupMessage(this._f1.Left + 10, this._f1.Top + 10,
							"登録されているWatchはありません。"
							+ KjString.CrLf + "(No TL-Watching is Registed)", 15, this._f1.Env);
				p1.Show(this._f1);
				return;
			}
					
			KjSelectForm f = new KjSelectForm(this._f1.Left + 10, this._f1.Top + 10,
						this._f1.Env, sa, itemIndex, "解除する Watch の選択: Remove TL-Watching");
			KjSelectForm.SelectOkEventHandler ev2 = new KjSelectForm.SelectOkEventHandler(this.stopWatchDialog_Ev);
			f.addEv_OnSelectOk( ev2 );
			f.TopLevel = true;
			// Several watches can be removed in one pass; each selected entry is handled
			// separately by the worker.
			f.MultiSelect = true;
			// The packed value of each item stays hidden. The worker still receives it through
			// selectedValue, because the unpacked fields are what identify the timer event and the
			// account.
			f.hideDisplay_value();
			f.FormWidth = 750;
			f.FormHeight = 350;
			f.ShowDialog(this._f1);
			this.log( Tag + KjString.str_End );
		}
		catch( Exception fe ){
			this.eLog( Tag + fe.ToString() );
			if( twGirlsForm.DebugNow ){
				MessageBox.Show( Tag + fe.ToString() );
			}
		}
	}
	//------------------------------
	private void stopWatchDialog_Ev(object s, SelectOkEventArgs ev){
		try{
			// The removal runs on a Threader worker rather than inside the select form's OK
			// callback.
			Threader.X a = new Threader.X(this.stopWatchDialog_goPage2_th);
			Threader newTh = new Threader(a, new object[]{ev});
			newTh.go();
		}
		catch{
		}
	}
	//--
	private void stopStartupWatchDialog(object o_neta)
	{
		string Tag = "[stopStartupWatchDialog]";
		try{
			this.log( Tag + KjString.str_Enter );
			//------
			string[] sa = o_neta as string[];
			KjSelectForm f = new KjSelectForm(this._f1.Left + 15, this._f1.Top + 15,
						this._f1.Env, sa, 0, "起動時のWatch登録から削除するユーザーの選択: Remove TL-Watching Registration at StartUp");
			KjSelectForm.SelectOkEventHandler ev2 = new KjSelectForm.SelectOkEventHandler(this.stopStartupWatchDialog_Ev);
			f.addEv_OnSelectOk( ev2 );
			f.TopLevel = true;
			f.MultiSelect = true;
			f.hideDisplay_value();
			f.FormWidth = 750;
			f.FormHeight = 350;
			f.ShowDialog(this._f1);
			this.log( Tag + KjString.str_End );
		}
		catch( Exception fe ){
			this.eLog( Tag + fe.ToString() );
			if( twGirlsForm.DebugNow ){
				MessageBox.Show(_f1,Tag + fe.ToString() );
			}
		}
	}
	//------------------------------
	private void stopStartupWatchDialog_Ev(object s, SelectOkEventArgs ev){
		try{
			Threader.X a = new Threader.X(this.stopStartupWatchDialog_th);
			Threader newTh = new Threader(a, new object[]{ev});
			newTh.go();
		}
		catch{
		}
	}
	private void stopStartupWatchDialog_th(object[] prms){
		string Tag = "[stopStartupWatchDialog_th]";
		try{
		this.log( Tag + KjString.str_Enter );
		Thread.Sleep(0);//<<--値はテキトー
		//------
		//--Eventの取得: group1,start
		SelectOkEventArgs ev_prm = prms[0] as SelectOkEventArgs;
		KjString Brks = new KjString(ev_prm.selectedValue);
		// Multi-select returns one string with the chosen items joined by the form's Separator;
		// splitting gives one packed record per chosen watch.
		StringUtil longNames = Brks.split_byStr(ev_prm.Separator);
		//--Eventの取得: group1,end
		if( longNames == null || longNames.Length < 1 ) return;
		
		if( twGirlsForm.DebugNow ) longNames.dump(this._log, Tag + "selectedValue: ");
		
		StringUtil oldUList = new StringUtil(null);
		//
		for(;;){
			// getTop(true) takes entries from the front of the list until it yields null, so the
			// loop ends when the list is exhausted.
			string longname = longNames.getTop(true);
			if( longname == null  ) break;
			//--
			string[] r = KjString.yinyangUnpack( longname );
			//--
			string evNm = r[5];
			// The scheduled event is deleted first, so the timeline stops being polled even when
			// the owning account is not found below.
			twGirlsForm.timeEv3.del_event_sync( evNm );
			
			AccountContainer acont = this._f1.MyAccounts.get_AccountContainer_alt(r[0],false);
			// The watch mode is derived from the event name, so a tweet watch and a home-timeline
			// watch of the same user are removed independently.
			if( acont != null ) acont.WatchList_del( r[1], TwWatchInfo.getWatchMode_byEvent(r[5]) );
		
		}//for(;;)
		this.log( Tag + KjString.str_End );
		} catch(Exception ex) {
			this.eLog( Tag + ex.ToString() );
			if( twGirlsForm.DebugNow ){
				MessageBox.Show(_f1,Tag + ex.ToString() );
			}
		}
	}
	//------------------------------
	//--	//------------------------------
	//--	//------------------------------
	//--	//------------------------------
	//------------------------------
	private static string getNowWatchDialog_prev;
	public void getNowWatchDialog()
	{
		string Tag = "[getNowWatchDialog]";
		try{
			this.log( Tag + KjString.str_Enter );
			//------
			//前回指定したユーザーが上に来るように調整する
			string lastIndex = "";
			if( !string.IsNullOrEmpty(twWatch.getNowWatchDialog_prev) ){
				// The "!" prefix plus the remembered screen name is the key that lists the
				// previously fetched user first.
				lastIndex = "!" + getNowWatchDialog_prev;
			}
				
			int itemIndex;
			string[] sa = stopWatchDialog_netaGet(lastIndex, out itemIndex);
			if( sa == null ) {
				PopupMessage p1 = new PopupMessage(this._f1.Left + 10, this._f1.Top + 10,
							"登録されているWatchはありません。"
							+ KjString.CrLf + "(No TL-Watching is Registed)", 15, this._f1.Env);
				p1.Show(this._f1);
				return;
			}
					
			KjSelectForm f = new KjSelectForm(this._f1.Left + 10, this._f1.Top + 10,
						this._f1.Env, sa, itemIndex, "取得する Watch の選択: Get Watching TL Now");
			KjSelectForm.SelectOkEventHandler ev2 = new KjSelectForm.SelectOkEventHandler(this.getNowWatchDialog_Ev);
			f.addEv_OnSelectOk( ev2 );
			f.TopLevel = true;
			f.MultiSelect = true;
			f.hideDisplay_value();
			f.FormWidth = 750;
			f.FormHeight = 350;
			// As the cursor moves in the list, the watched user's description is shown beside it
			// through dlg_selectformOpt_showUserInfo.
			f.noticeCurrentItem = this.dlg_selectformOpt_showUserInfo;
			f.ShowDialog(this._f1);
			this.log( Tag + KjString.str_End );
		}
		catch( Exception fe ){
			this.eLog( Tag + fe.ToString() );
			if( twGirlsForm.DebugNow ){
				MessageBox.Show( Tag + fe.ToString() );
			}
		}
	}
	//-
	private bool dlg_selectformOpt_showUserInfo(string info){
		try{
			string[] r = KjString.yinyangUnpack(info);
			this._f1.Udesc.showDescription( r[1], false );
			return true;
		}
		catch{
			return false;
		}
	}
	//-
	private void getNowWatchDialog_Ev(object s, SelectOkEventArgs ev){
		try{
			Threader.X a = new Threader.X(this.getNowWatchDialog_th);
			Threader newTh = new Threader(a, new object[]{ev});
			newTh.go();
		}
		catch{
		}
	}
	private void getNowWatchDialog_th(object[] prms){
		string Tag = "[getNowWatchDialog_th]";
		try{
		this.log( Tag + KjString.str_Enter );
		Thread.Sleep(0);//<<--値はテキトー
		//------
		//--Eventの取得: group1,start
		SelectOkEventArgs ev_prm = prms[0] as SelectOkEventArgs;
		KjString Brks = new KjString(ev_prm.selectedValue);
		StringUtil longNames = Brks.split_byStr(ev_prm.Separator);
		//--Eventの取得: group1,end
		if( longNames == null || longNames.Length < 1 ) return;
		
		if( twGirlsForm.DebugNow ) longNames.dump( this._log, Tag + "selectedValue: ");
		
		//--処理: reload
		StringUtil oldUList = new StringUtil(null);
		//
		for(;;){
			string longname = longNames.getTop(true);
			if( longname == null  ) break;
			//--
			string[] r = KjString.yinyangUnpack( longname );
			// With several selections, the screen name of the last one processed is remembered for
			// the next dialog.
			twWatch.getNowWatchDialog_prev = r[1];
			//--
			string evNm = r[5];
			// Setting the next tick to now makes the scheduler fire the watch at once, rather than
			// after its interval. A false result means timeEv3 has no event by that name, and the
			// user is told.
			if( !twGirlsForm.timeEv3.set_nextTick_sync(evNm, KjTime.Now) ){
				this._f1.showUserMessage_cft(null, "NotFound: " + evNm, true);
			}
		}//for(;;)
		this.log( Tag + KjString.str_End );
		} catch(Exception ex) {
			this.eLog( Tag + ex.ToString() );
			if( twGirlsForm.DebugNow ){
				MessageBox.Show(_f1, Tag + ex.ToString() );
			}
		}
	}
	//------------------------------
	//------------------------------
	//------------------------------
	//------------------------------
	private int countWatchingEvents(string my_scrname, ref StringUtil events){
		int retVal = 0;
		try{
			if( events == null ) {
				LongUtil elderTime = null;// dummy
				// Fetched once and returned through the ref parameter, so add_watchingCount does
				// not rebuild the list for each account.
				events = twGirlsForm.timeEv3.getInfo_Events_sync(ref elderTime);
				if( events == null ) return 0;
			}
			//
			string s1 = twGirlsForm.Cmd_Watch + my_scrname + KjString.str_encStr_yin;
			string s2 = twGirlsForm.Cmd_Watch2 + my_scrname + KjString.str_encStr_yin;//<HTL
			//
			StringUtil sp = events;
			StringUtil post = null;
			
			int index = -1;
			for(; sp != null; sp = post){
				string e = null;
				// fetchNext walks the chained StringUtil segments and sets post to the segment
				// holding the item; the loop advances through post and ends at NullIndex.
				if( sp.fetchNext( ref index, ref e, ref post ) == sp.NullIndex ) break;

				if( !string.IsNullOrEmpty(e) )
				if( e.StartsWith(s1, StringComparison.OrdinalIgnoreCase) ){
					++retVal;
				}
				else if( e.StartsWith(s2, StringComparison.OrdinalIgnoreCase) ){
					++retVal;
				}
			}//
			return retVal;
		}
		catch{
			return retVal;
		}
	}
	//------------------------------
	public void add_watchingCount(ref StringUtil longNames){
		string Tag = "[add_watchingCount]";
		try{
			
			if( longNames == null ){
				//初回(ならここ)
				longNames = new StringUtil(null);
				// The list is only built when the caller passed null, so an existing list of
				// caller-supplied names is annotated as is.
				this._f1.MyAccounts.get_MyLongnameList_ex( ref longNames, false );
			}
			
			if( twGirlsForm.DebugNow )longNames.dump( this._log, Tag + KjString.str_Enter );
			//
			StringUtil events = null;
			//
			StringUtil sp = longNames;
			StringUtil post = null;
			//
			int index = -1;
			for(; sp != null; sp = post){
				//-取得
				string longname = null;
				if( sp.fetchNext( ref index, ref longname, ref post ) == sp.NullIndex ) break;
				//-処理
				if( !string.IsNullOrEmpty(longname) ){
					//
					string my_scrname = ScreenNameFilter.convToScrname(longname);
					// events starts null and is filled on the first call, so all accounts are
					// counted against the same event snapshot.
					int cnt2 = this.countWatchingEvents( my_scrname, ref events );
					//
					string t1 = longname.PadRight(30,' ') + "  [Watching " + cnt2 + " users]";
					
					// The replacement is made in post with the index fetchNext returned, the
					// segment and position the name came from.
					post.replaceOneByLocalIndex( index, t1 );
					
				}//line!=null
			}//while(for)(index, line)
			
			if( twGirlsForm.DebugNow )longNames.dump( this._log, Tag + KjString.str_End );
			//
		}
		catch{
		}
	}
	//------------------------------
	public void changeWatchTabDialog()
	{
		string Tag = "[changeWatchTabDialog]";
		try{
			if( twGirlsForm.DebugNow ) this.log( Tag + KjString.str_Enter );
			//------
			int itemIndex;
			string[] sa = stopWatchDialog_netaGet("", out itemIndex);
			if( sa == null ) {
				PopupMessage p1 = new PopupMessage(this._f1.Left + 10, this._f1.Top + 10,
							"登録されているWatchはありません。"
							+ KjString.CrLf + "(No TL-Watching is Registed)", 15, this._f1.Env);
				p1.Show(this._f1);
				return;
			}
					
			KjSelectForm f = new KjSelectForm(this._f1.Left + 10, this._f1.Top + 10,
					this._f1.Env, sa, itemIndex,
					"表示タブまたは表示間隔を変更する Watch の選択: Change Watch Tab and/or Watch Interval");
			KjSelectForm.SelectOkEventHandler ev2 = new KjSelectForm.SelectOkEventHandler(this.changeWatchTabDialog_Ev);
			f.addEv_OnSelectOk( ev2 );
			f.TopLevel = true;
			// Only one watch can be chosen, because the next step builds an input form for a
			// single packed record.
			f.MultiSelect = false;
			f.hideDisplay_value();
			f.FormWidth = 750;
			f.FormHeight = 350;
			f.noticeCurrentItem = dlg_selectformOpt_showUserInfo;
			f.ShowDialog(this._f1);
			if( twGirlsForm.DebugNow ) this.log( Tag + KjString.str_End );
		}
		catch( Exception fe ){
			this.eLog( Tag + fe.ToString() );
			if( twGirlsForm.DebugNow ){
				MessageBox.Show( Tag + fe.ToString() );
			}
		}
	}
	//------------------------------
	private void changeWatchTabDialog_Ev(object s, SelectOkEventArgs ev){
		try{
			Threader.X a = new Threader.X(this.changeWatchTabDialog_th);
			Threader newTh = new Threader(a, new object[]{ev});
			newTh.go();
		}
		catch{
		}
	}
	//------------------------------
	private void changeWatchTabDialog_th(object[] prms){
		try{
			Thread.Sleep(0);//<<--値はテキトー
			// The event is handed to the main form's execDlg_p1, which calls
			// dlg_changeWatchTab_chooseTabDialog to open the input form.
			this._f1.execDlg_p1( this.dlg_changeWatchTab_chooseTabDialog, prms[0] );
		}
		catch{
		}
	}
	//------------------------------
	private void dlg_changeWatchTab_chooseTabDialog(object o_ev)
	{
		string Tag = "[dlg_changeWatchTab_chooseTabDialog]";
		try{
			if( twGirlsForm.DebugNow ) this.log(Tag + KjString.str_Enter);
			//------
			//--Eventの取得: group1,start
			SelectOkEventArgs ev = o_ev as SelectOkEventArgs;
			string[] ynpk = KjString.yinyangUnpack(ev.selectedValue);
			                    //                                           ynpk[0] = longname2 = 認証アカウント
			                    //                                           ynpk[1] = my_scrname(=soname accountname atname)
			                    //					 ynpk[2] = soname            = ターゲットタブ名(表示アカウント名+' TL'でタブが使われていない場合)
			                    //					 ynpk[3] = acntname          = 表示されるのアカウント名、表示名
			                    //					 ynpk[4] = validTime         = 取得間隔(秒数)
			                    //					 ynpk[5] = event             = 更新イベント名
			//
			TwWatchInfo.Mode watchMode = TwWatchInfo.getWatchMode_byEvent( ynpk[5] );
			// Only the home-timeline mode (OTH_TL) is labelled as home timeline; every other mode
			// is labelled as tweets.
			string modeStr = watchMode==TwWatchInfo.Mode.OTH_TL ? "ホームタイムライン" : "ツイート";
			//
			modeStr += "("+TwWatchInfo.WatchModeStr(watchMode)+")";
			
			//--ターゲットタブ、ターゲットファイルの検索
			string targetTab = this._f1.targetTab_get_pageIdStr( ynpk[5] );
			string msgStr = "現在、「" + ynpk[3] + "」の" + modeStr + "を 「";
			// A positive file id means the watch writes to a file, so the message reports the file
			// name; otherwise the target is reported as a tab.
			int fileId = twGirlsForm.fileMode_getId( targetTab );
			if( 0 < fileId ){
				int a;
				string fileNm;
				this._f1.fileMode_getParams(targetTab, out a, out fileNm);
				msgStr += fileNm;
				msgStr += "」のファイルに " + ynpk[4] + "秒間隔 で出力しています。";
			}
			else{
				msgStr += targetTab;
				msgStr += "」のタブに " + ynpk[4] + "秒間隔 で表示しています。";
			}
			//---------
			KjInputForm f1 = new KjInputForm(this._f1.Left - 15, this._f1.Top - 15, 
					msgStr + KjString.CrLf + "変更しますか？"
					, "Watch: Change Tab and Interval.  ("+modeStr+", "+ynpk[3]+")" ,this._f1.Env);
			//--入力相手の選択肢を作る
			StringUtil acntList = new StringUtil(null);
			// For file id 2 the choice offered is the middle name from fileMode_getMidname, not
			// the raw target string. File id 2 is also the case in which the file-mode checkbox
			// starts checked.
			if( fileId != 2 ){
				acntList.add( targetTab );
			}
			else{//>fileAs
				acntList.add( this._f1.fileMode_getMidname(targetTab) );
			}
			if( watchMode == TwWatchInfo.Mode.OTH_TL ){
				acntList.add( ynpk[3] + " TL" );
			}
			else{
				acntList.add( ynpk[3] + " Tweets");
			}
			// The empty choice lets the user submit no tab. The result handler reads an empty
			// Select1 as keeping the current tab, or as the default tweets file when the checkbox
			// is on.
			acntList.add("");
			//--
			StringUtil noUseTabs = this._f1.targetTab_info( twGirlsForm.CTN_flags.allMask_reject_all_timeViewMode
			                                              | twGirlsForm.CTN_flags.v_origVal_unappendable
			                                              | twGirlsForm.CTN_flags.v_file1
			                                              | twGirlsForm.CTN_flags.v_file2 );
			if( noUseTabs != null ){
				// 使われているリストの展開・削減
				noUseTabs.deleteALL_if( targetTab );
				noUseTabs.deleteALL_if( TwTabMngr.str_Search );
				noUseTabs.deleteALL_if( TwTabMngr.str_Favorites );
				
				acntList.moveFrom( noUseTabs );
			}
			// "tmp" is always offered, matched case-insensitively, so at least one spare target
			// exists even when no unused tab is found.
			if( !acntList.Contains_igC("tmp") ) acntList.add("tmp");
			//--
			f1.set_selectList(1, ref acntList, "Tab: 表示先", false);
			//--
			f1.P_FilenameCharConv[1] = 2;
			f1.P_TrimChars       [1] = KjString.SpCrLfString;
			// The tab field is trimmed of spaces and line breaks and limited to 32 characters.
			f1.P_MaxLength       [1] = 32;
			//--
			long d = -1;
			// d stays -1 when the stored interval is not a number, and that -1 is passed as the
			// selector's current value.
			KjString.convToInteger64( ynpk[4], ref d );
			twAccessInterval.get_inputSelector(f1,2,
							"Interval: " + modeStr + "取得間隔",
							20, d);
			//---
			bool ch1 = false;
			if( fileId == 2 ){
				ch1 = true;
			}
			f1.set_checkBox1("FileMode: ファイル出力モード(タブには表示しない)", ch1, 0, null);
			//--
			KjInputForm.InputEndEventHandler InputEnd = new KjInputForm.InputEndEventHandler(this.changeWatchTab_chooseTabDialogEv);
			f1.addEv_OnInputEnd( InputEnd );
			f1.TopLevel = true;
			// The packed record travels with the form in UserStr0, because the end handler has no
			// other link to the chosen watch.
			f1.UserStr0 = ev.selectedValue;
			//
			f1.FormWidth = 750;
			//
			f1.Show(this._f1);
			if( twGirlsForm.DebugNow ) this.log(Tag + KjString.str_End);
		}
		catch(Exception ex){
			this.eLog( Tag + ex.ToString() );
			if( twGirlsForm.DebugNow )MessageBox.Show( this._f1, Tag + ex.ToString() );
		}
	}
	//-
	//------------------------------
	//------------------------------
	private void changeWatchTab_chooseTabDialogEv(object s, InputEndEventArgs ev)
	{
		string Tag = "[changeWatchTab_chooseTabDialogEv]";
		try{
			this.log(Tag + KjString.str_Enter);
			//--
			if( !ev.result ) return;
			//
			string[] ynpk = KjString.yinyangUnpack(ev.UserStr0);
			           //= ynpk[0] = longname2 = 認証アカウント
			           //= ynpk[1] = my_scrname
			           //= ynpk[2] = soname            = ターゲットタブ名(表示アカウント名+' TL'でタブが使われていない場合)
			           //= ynpk[3] = acntname          = 表示されるのアカウント名、表示名
			           //= ynpk[4] = validTime         = 取得間隔(秒数)
			string event_name = ynpk[5];
			string my_scrname = ScreenNameFilter.convToScrname(ynpk[0]);

			TwWatchInfo.Mode watchMode = TwWatchInfo.getWatchMode_byEvent( event_name );
			//---------
			string targetTabAlt = ynpk[2];
			//--targetTabAlt決定
			if( string.IsNullOrEmpty(ev.Select1) ){
				// With no tab chosen and file mode checked, the target becomes the file prefix
				// plus "@" + screen name + " Tweets"; with file mode unchecked the current target
				// ynpk[2] is kept.
				if( ev.check1 == 1 ){
					targetTabAlt = twGirlsForm.fileMode_IdPrefix2 + "@" + ynpk[1] + " Tweets";
				}
			}
			else{
				if( ev.check1 == 1 ){
					targetTabAlt = twGirlsForm.fileMode_IdPrefix2 + ev.Select1;
				}
				else{
					targetTabAlt = ev.Select1;
				}
			}
			// The target is passed through targetTab_checkReg before the comparison, so it is
			// checked in the same form as the stored one.
			this._f1.targetTab_checkReg(ref targetTabAlt, true);
			// A target equal to the current one, ignoring case, becomes null and no
			// re-registration happens; for example a current "alice TL" and a choice of "Alice TL"
			// count as unchanged.
			if( targetTabAlt.Equals(ynpk[2], StringComparison.OrdinalIgnoreCase) ){
				//変更なし
				targetTabAlt = null;
			}
			
			//-ターゲットタブ変更
			if( !string.IsNullOrEmpty(targetTabAlt) ){
				this._f1.targetTab_reg(event_name, targetTabAlt);
			}
			
			//-間隔変更
			int intarval = -1;
			KjString.convToInteger32( ev.Select2, ref intarval );
			// Intervals under 10 seconds, and input that cannot be parsed, become -1 and are not
			// sent to the scheduler. When timeEv3 rejects the change the value also drops back to
			// -1 before it reaches the watch list.
			if( 10 <= intarval ){
				if( !twGirlsForm.timeEv3.changeInterval_sync(event_name, intarval) ){
					MessageBox.Show("timeEv3に「" + event_name + "」の登録はありません。");
					intarval = -1;
				}
			}
			else intarval = -1;
			
			//-値調整
			AccountContainer acont = this._f1.MyAccounts.get_AccountContainer_alt( ynpk[0] ,false);
			if( acont == null ){
				string e1 = Tag + " AccountContainer is NotFound for " + ynpk[0];
				this.eLog( e1 );
				MessageBox.Show( this._f1, e1 );
				return;
			}
			//
			string ret = acont.WatchList_changeInfo( ynpk[1], watchMode, intarval, targetTabAlt);
			// Runs at most once: a "NotFound:" result counts as success and goes on to the result
			// popup, and any other NG-prefixed result is logged, shown and ends the handler.
			while( ret.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) ){
				if( ret.StartsWith( KjString.NG_PREFIX + "NotFound:", StringComparison.Ordinal) ){
					// okぽ
					break;
				}
				// 変更失敗
				ret = Tag + " WatchList_changeInfo() returned " + ret;
				this.eLog( ret );
				MessageBox.Show( this._f1, ret );
				return;
			}
			// 変更完了
			Threader newTh = new Threader(this.changeWatchSettingsEv_showResult_th, new object[]{ynpk,intarval,targetTabAlt});
			// The result popup runs on a separate lower-priority Threader, so the handler returns
			// without waiting for it.
			newTh.priority = -1;
			newTh.go();
			//-印字
			this.log(Tag + KjString.str_End);
		}
		catch(Exception ex){
			this.eLog( Tag + ex.ToString() );
			if( twGirlsForm.DebugNow )MessageBox.Show( this._f1, Tag + ex.ToString() );
		}
	}
	private void changeWatchSettingsEv_showResult_th(object[] prms)
	{
		try{
		string[] ynpk = prms[0] as string[];
		// This is the value that was actually applied, so -1 appears in the message when the
		// interval was left unchanged.
		int intarval      = (int) prms[1];
		string targetTab  = prms[2] as string;
		//
		string event_name = ynpk[5];
		//--
		TwWatchInfo.Mode watchMode = TwWatchInfo.getWatchMode_byEvent( event_name );
		string modeStr = watchMode==TwWatchInfo.Mode.OTH_TL ? "ホーム・タイムライン" : "ツイート";
		//--
		string msg1 = "【Watch:"+modeStr+"】" +KjString.CrLf +  "ユーザー 「" + ynpk[3] + "」 の";
		// A null target, which means the tab was unchanged, goes to the tab branch; there it is
		// reported as no change to the display tab.
		int fileId = twGirlsForm.fileMode_getId( targetTab );
		if( 0 < fileId ){
			int a;
			string fileNm;
			this._f1.fileMode_getParams(targetTab, out a, out fileNm);
			msg1 += modeStr + "は「" + fileNm  + "」のファイルに出力されます。アクセス間隔は "+ intarval +"秒 です。";
		}
		else{
			//--
			if( string.IsNullOrEmpty(targetTab) )
					msg1 += modeStr + "の表示タブに変更はありません。";
			else	msg1 += modeStr +"は「" + targetTab + "」のタブに表示されます。";
			//--
			msg1 += "アクセス間隔は "+ intarval +"秒 です。";
		}
		// The popup shows for 20 seconds at most and slides in and out slowly.
		PopupMessage.execBy_DLG( this._f1, msg1,
					20, PopupMessage.DispMode.showMax20sec_and_slowUpDw, this._f1.Env);
			
		}
		catch{
		}
	}
	//------------------------------
}//class twWatch

}//namespace twitteryGirls
