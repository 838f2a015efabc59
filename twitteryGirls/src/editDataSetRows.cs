/*
 * Copies or moves rows of one tab's message table into another tab, picking them by author name,
 * receiving account, message ID or text keyword. All four modes follow the same three steps. A
 * public dialog method opens an input form and stores the source tab and the move flag in the
 * form's user fields. The form's end event starts a background thread, which, holding that mode's
 * lock, saves the arguments in a field for the mode, checks them and calls a worker, which collects
 * matching rows, merges them into the destination table and, when moving, deletes them from the
 * source. The saved-arguments field is the only link between event and thread, and every exit path
 * of the thread sets it back to null.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using System.Security.Cryptography;
using System.Web;
using System.Data;

using KjColor = System.Drawing.Color;

using TorveNix;

using KjFormClassNs;

namespace twitteryGirls
{
	//td--rows------------------------------
	public class editDataSetRows
	{
        /// <summary>
        /// Exposes the log taken from the form at construction. It may be null, and then log and
        /// eLog write nothing.
        /// </summary>
        public TorveNix.DbgLog Log
        {
            get{return _log;}
        }
	    /// <summary>
	    /// Tags each message with the class name. It returns at once when no log was supplied, so
	    /// callers never need their own null check.
	    /// </summary>
	    private void log(string mess)
	    {
	        if(_log ==null ) return;
	        _log.wLog("[editDataSetRows]" + mess);
	    }
	    /// <summary>
	    /// Same as log but adds the [!] marker. Every catch block that receives an exception writes
	    /// through here, so error lines stand apart from trace lines.
	    /// </summary>
	    private void eLog(string str)
	    {
	        if(_log ==null ) return;
	        _log.wLog("[!][editDataSetRows]" + str);
	    }



		/// <summary>
		/// Owning main form. Every tab lookup, data set change, grid bind and popup in all four
		/// modes goes through it, so they all share its state.
		/// </summary>
		private twGirlsForm _f1;
		/// <summary>
		/// The log is copied from the form here, once. A form whose Log is null therefore leaves
		/// this instance silent for its whole life.
		/// </summary>
		public editDataSetRows(twGirlsForm f1)
		{
			_f1 = f1;
            _log = f1.Log;
		}


		private TorveNix.DbgLog _log=null;


	//=== copyTweetsByScrname ======================
#region copyTweetsByScrname

		private KjFormClassNs.InputEndEventArgs _ev_copyTweetsByScrnameDialog = null;
		private readonly object _lock_copyTweetsByScrnameDialog = new object();

		//--------------------
		public void copyTweetsByScrnameDialog(bool moveMode)
		{
			// Opens the author-name dialog for the tab now shown and returns before the user
			// answers. The answer arrives later through copyTweetsByScrnameDialogEv. moveMode
			// changes only the captions here and travels on as UserInt1, 1 for move and 0 for
			// copy.
			string fun_name ="[copyTweetsByScrnameDialog]";
			try
			{
				log( fun_name + KjString.str_Enter + ", moveMode=" + moveMode);

				// get_pageId_str fills pageId_src by reference. Any value below 1, including the
				// untouched -1, means there is no usable source tab, so no dialog is shown.
				int pageId_src=-1;
				string pageId_str_src = _f1.TwTabManager.get_pageId_str(ref pageId_src);
				if(pageId_src < 1) return;

				string capt_xx = "コピー";
				string capt_xx_eng = "Copy";
				if(moveMode)
				{
					capt_xx = "移動";
					capt_xx_eng = "Move";
				}

				KjInputForm input3 = new KjInputForm(
					_f1.Left + 10, _f1.Top + 10,
					"「"+ pageId_str_src + "」タブの、指定した ScreenName(@abcd など) のツイートを、他のタブに" + capt_xx + "します",
					capt_xx_eng + " Tweets form this Tab to Other Tab", 
					_f1.Env);

				//-----------------
				StringUtil sels1 = new StringUtil();

				//-----------------
				if(_f1.ScnFilter.setScrnameCandidate(pageId_src, ref sels1) > 0) sels1.add("");
				// Each candidate source appends a blank entry only when it added at least one
				// name. Blanks therefore act as group separators, and an empty group leaves no
				// stray gap.
				if(_f1.ScnFilter.collectScreenNames(
					pageId_src, 64, true, ref sels1) > 0) sels1.add("");

				// Sample users are appended last, after the tab's own candidates and the collected
				// names.
				accountSettings.addSampleUsers(ref sels1);

				input3.set_selectList(1, ref sels1, "ScreenName: " + capt_xx_eng + "するScreenName (例: @XXXX )", false);
				_f1.ScnFilter.setScrnameParamSettings(ref input3, 1);

				//-------------
				StringUtil list2 = new StringUtil();
				// Slot 0 stays blank, so the destination field starts empty. If the trimmed choice
				// is still empty, the worker thread returns without doing anything.
				list2.add("");	//list2=[0] newtab
				// Known tabs, current and closed, are offered as destinations. Entries matching
				// Search under LastMatchOn are dropped, the rest are moved into list2, and a blank
				// separator follows only if at least one remained.
				StringUtil aditionals = _f1.targetTab_info(twGirlsForm.CTN_flags.CurrentAndClosed);
				if(aditionals!=null)
				{
					//既存の検索語は除去.
					aditionals.deleteALL_if("Search", StringUtil.cmpMode.LastMatchOn);
					if(list2.moveFrom(aditionals)>0) list2.add("");	//list2[2..](aditionals)
				}
				// The fixed tmp entry always closes the list, even when no known tabs were found.
				list2.add("tmp");		//list[末尾] tmp

				input3.set_selectList(2, ref list2, 
					"Tab: " + capt_xx_eng + "先", false);

				// These per-field settings apply to field 2 only. The worker thread still trims
				// SpCrLfChars from Select2 itself before using it.
				input3.P_FilenameCharConv[2] = 2;
				input3.P_TrimChars[2] = KjString.SpCrLfString;
				input3.P_MaxLength[2] = 32;

				//----------------
				input3.addEv_OnInputEnd(this.copyTweetsByScrnameDialogEv);

				input3.Obligatory = 3;

				input3.TopLevel = true;

				//-----------
				input3.UserStr0 = pageId_str_src;
				// UserStr0, UserInt0 and UserInt1 ride along with the form and come back on the
				// event args. That is how the thread learns the source tab name, its id and the
				// mode.
				input3.UserInt0 = pageId_src;
				if(moveMode)	input3.UserInt1 = 1;
				else			input3.UserInt1 = 0;

				// Show returns while the form is still open, so nothing after this line waits for
				// the user's choice.
				input3.Show( _f1);

				log( fun_name + KjString.str_End);	//★対話前.
			}
			catch( Exception err){eLog( fun_name + err.ToString());}
		}
		// Dialogを閉じた直後に呼ばれるイベント.
		private void copyTweetsByScrnameDialogEv(object s, InputEndEventArgs ev)
		{
			// Runs when the form ends. A false result returns here and nothing is stored.
			// Otherwise the thread parks the args in _ev_copyTweetsByScrnameDialog under its lock,
			// because copyTweetsByScrnameDialog_th takes no arguments.
			string fun_name = "[copyTweetsByScrnameDialogEv]";
			try
			{
				log( fun_name + KjString.str_Enter);

				//-------------
				if(!ev.result) return;

				System.Threading.Thread thr =
				new System.Threading.Thread(new System.Threading.ThreadStart(delegate()
				{
					lock(_lock_copyTweetsByScrnameDialog)
					{
						_ev_copyTweetsByScrnameDialog = ev;
						copyTweetsByScrnameDialog_th();
					}
				}));
				// A background thread does not keep the process alive, so closing the application
				// ends a copy still in progress.
				thr.IsBackground = true;
				thr.Start();

				log( fun_name + KjString.str_End);	// 抜ける前
			}
			catch{}
		}
		private void copyTweetsByScrnameDialog_th()
		{
			// Reads everything from the saved event args and rejects an empty destination name, an
			// empty source name, or a destination whose name equals the source. It then hands off
			// to copyTweets_byScrNames_cft.
			string fun_name = "[copyTweetsByScrnameDialog_th]";
			try
			{
				log( fun_name + KjString.str_Enter);	// 入ったとき

				//--------------
				string pageId_str_dst = _ev_copyTweetsByScrnameDialog.Select2.Trim(KjString.SpCrLfChars);
				// Select2 is trimmed of spaces and line breaks first. A destination made only of
				// whitespace therefore counts as empty and ends the thread without a message.
				if(string.IsNullOrEmpty(pageId_str_dst))
				{
					_ev_copyTweetsByScrnameDialog = null;
					return;
				}
				string pageId_str_src = _ev_copyTweetsByScrnameDialog.UserStr0;
				if(string.IsNullOrEmpty(pageId_str_src))
				{
					_ev_copyTweetsByScrnameDialog = null;
					return;
				}

				// Select1 stays packed here. The worker unpacks it into names, and the success
				// popup shows it exactly as chosen.
				string scrnameList = _ev_copyTweetsByScrnameDialog.Select1;
				int pageId_src = _ev_copyTweetsByScrnameDialog.UserInt0;

				bool moveMode=false;
				if(_ev_copyTweetsByScrnameDialog.UserInt1 == 1)
					moveMode=true;

				string capt_xx = "コピー";
				string capt_xx_eng = "Copy";
				if(moveMode)
				{
					capt_xx = "移動";
					capt_xx_eng = "Move";
				}

				// This is an ordinal name comparison. A source and destination with different
				// names that resolve to the same tab id are caught later, by id, in the worker.
				if(pageId_str_src.Equals( pageId_str_dst, StringComparison.Ordinal))
				{
					KjFormClassNs.PopupMessage.execBy_DLG( _f1,
						capt_xx+ "先のタブ「" + pageId_str_dst + "」と、"+capt_xx+"元のタブが同じです"
						, 10, PopupMessage.DispMode.Default, _f1.Env);  // 10/DLG
	
					_ev_copyTweetsByScrnameDialog = null;
					return;
				}

				// The worker returns the destination page id on success and -1 on every failure.
				// It has already shown its own popup for each failure, so this method shows only
				// the success message.
				int nd = copyTweets_byScrNames_cft(
					pageId_src, pageId_str_dst, scrnameList, capt_xx_eng, moveMode);
				if(nd > 0)
				{
					KjFormClassNs.PopupMessage.execBy_DLG( _f1,
						"タブ「" + pageId_str_src+"」の \"" + scrnameList+"\""
						+ " のツイートを、タブ「"
						+pageId_str_dst+"」に" + capt_xx + "しました"

						, 10, PopupMessage.DispMode.Default, _f1.Env);  // 10/DLG
				}

				_ev_copyTweetsByScrnameDialog = null;

				log( fun_name + KjString.str_End);	//★完了.
			}
			catch( Exception err){eLog( fun_name + err.ToString());
				_ev_copyTweetsByScrnameDialog = null;
			}
		}


		// -------------- copyTweets_byScrNames_cft -------------
		private int copyTweets_byScrNames_cft(int pageId_src, string pageId_str_dst,
				string scrnames_packed, string bindMsg, bool moveMode)
		{
			// Copies the source tab's rows whose scr_name equals one of the given names. The order
			// is fixed: unpack names, resolve the destination id, refuse the same tab, collect
			// rows, register the pickup key, merge with the grid unbound, rebind, then delete from
			// the source when moving.
			string fun_name = "[copyTweets_byScrNames_cft]";
			try
			{
				// In debug mode the function tag gains the destination and bind message, so every
				// later log line from this call carries them, e.g.
				// [copyTweets_byScrNames_cft][tmp][Copy].
				if(twGirlsForm.DebugNow)
				{
					fun_name = fun_name + "[" + pageId_str_dst + "][" + bindMsg + "]";
					log( fun_name + KjString.str_Enter 
					+", scrnames_packed=" + scrnames_packed );
				}

				//----------------
				string[] scrnames = TorveNix.KjString.yinyangUnpack(scrnames_packed);
				// A null result from the unpack rejects the whole input. An array holding empty
				// strings passes this check, and the delete loop below skips those entries.
				if(scrnames == null)
				{
					KjFormClassNs.PopupMessage.execBy_DLG( _f1
						, "「"+scrnames_packed+"」は正しくないScreenNameです",
						10, PopupMessage.DispMode.Default, _f1.Env);  // 10/DLG

				    return -1;
				}

				//-----------------
				int pageId_dst = -1;

				// The Timeline name maps straight to id 1 with no lookup. Any other name goes
				// through getOrCreate_TwTab_cft, and a null tab redirects both name and id to the
				// Search tab. For example, an unresolvable name yields pageId_str_dst = str_Search
				// and pageId_dst = 2.
				if(pageId_str_dst.Equals(TwTabMngr.str_Timeline, StringComparison.Ordinal))
				{
					pageId_dst = 1;
				}
				else
				{
					bool newtab=false;
					TwTab toTab = _f1.twDataSet.getOrCreate_TwTab_cft(
						pageId_str_dst,false, out newtab);
					if(toTab==null)
					{
						pageId_str_dst = TwTabMngr.str_Search;
						pageId_dst = 2;
					}
					else
						pageId_dst = toTab.PageId;
				}
				// This rejects a found tab whose PageId is below 1. The Timeline and Search
				// branches always give 1 or 2 and pass.
				if(pageId_dst<1)
				{
					KjFormClassNs.PopupMessage.execBy_DLG( _f1
						, "「"+pageId_str_dst+"」は正しくないタブ名です",
						10, PopupMessage.DispMode.Default, _f1.Env);  // 10/DLG
				    return -1;
				}

				log( fun_name 
					+ " pageId_src=" + pageId_src 
					+ " pageId_dst=" + pageId_dst
					+ " pageId_str_dst=" + pageId_str_dst );

				// The id check catches cases the thread's name check cannot. For example, a source
				// on the Search tab (id 2) with a destination name that falls back to Search is
				// refused here.
				if (pageId_src == pageId_dst)
				{
					KjFormClassNs.PopupMessage.execBy_DLG( _f1
						, "同じタブ(" + pageId_str_dst +")には コピーできません",
						10, PopupMessage.DispMode.Default, _f1.Env);  // 10/DLG
				    return -1;
				}

				//------------------- ver2 -----------------

				DataSet extracted = null;
				int nextNum = -1;
				// Source rows whose scr_name equals any entry are gathered into a new DataSet in
				// extracted. This mode passes true where the ID mode passes false, and nextNum is
				// only written to the log.
				string sts = _f1.twDataSet.collectRows_ifEquals(
					pageId_src, "scr_name", scrnames, true,
					ref extracted, ref nextNum);

				if(twGirlsForm.DebugNow)
					log( fun_name + " collectRows_ifEquals() returned " + sts + ", nextNum=" + nextNum );

				// A status starting with NG_PREFIX means no matching rows. The popup shows the
				// packed input with each ☯ replaced by a comma and space, so a☯b is shown as a, b.
				if (sts.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) )
				{
					sts = scrnames_packed.Replace("☯", ", ");
					KjFormClassNs.PopupMessage.execBy_DLG( _f1
						, "「"+sts+"」に該当するtweetはありません",
						10, PopupMessage.DispMode.Default, _f1.Env);  // 10/DLG
				    return -1;
				}

				//-----------------

				//Dest タブの pageId と pageId_str を確保しておき
				//pageId_str で参照できるように(名前空間をずらさないように)する.

				string str_key = "#pickup:" + pageId_str_dst;
				// Registers the destination under the key #pickup:<name> and reads the name back
				// into pageId_str_dst. pageId_x and newtab_x feed only the debug log, and this
				// lookup does not change pageId_dst.
				_f1.targetTab_reg(str_key, pageId_str_dst);
				bool newtab_x=false;
				int pageId_x = _f1.targetTab_get(
					str_key, out pageId_str_dst, out newtab_x);

				if(twGirlsForm.DebugNow)
				log( fun_name + " pageId_x=" + pageId_x 
					+ " pageId_str=" + pageId_str_dst + ", newtab=" + newtab_x );


				// The destination grid is unbound before merge_dataSet changes its table. It is
				// bound again after the merge, whatever its status, labelled with the bind
				// message such as (Copy).
				_f1.dGridView_unBind(pageId_dst);

				sts = _f1.twDataSet.merge_dataSet(pageId_dst, extracted);

				if(twGirlsForm.DebugNow)
					log( fun_name + " merge_dataSet() returned " + sts
						+ " for pageId_dst=" + pageId_dst );

				// A merge failure returns -1 before the move block. A failed move therefore
				// deletes nothing from the source.
				if (sts.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) )
				{
					_f1.dGridView_Bind(pageId_dst, "(" + bindMsg + ")");
					KjFormClassNs.PopupMessage.execBy_DLG( _f1
						, " Data Merge Error\r\n" + sts,
						10, PopupMessage.DispMode.Default, _f1.Env);  // 10/DLG
				    return -1;
				}

				_f1.dGridView_Bind(pageId_dst, "(" + bindMsg + ")");

				//-------- Move 指定時の処理 ------
				if(moveMode)
				{
					// Move元の表示を止める.
					
					_f1.dGridView_unBind(pageId_src);


					// Move元を削除する.
					for(int idx=0; idx < scrnames.Length; idx++)
					{
						// Names are deleted from the source one at a time, skipping empty entries.
						// This runs only after a successful merge and rebind of the destination.
						if(! string.IsNullOrEmpty(scrnames[idx]))
						{
							_f1.twDataSet.deleteTweets_byScreenName(
								pageId_src, scrnames[idx], null);
						}
					}

					// Move元の表示を行う
					_f1.dGridView_Bind(pageId_src, "(" + bindMsg + ")");
				}


				//-------- 終わり処理 -------
				try{ extracted.Dispose(); }catch{}


				log( fun_name + KjString.str_End);
				// The destination id returned here is at least 1, so the caller tests for a value
				// above 0 to detect success.
				return pageId_dst;
			}
			catch(Exception err)
			{
				eLog( fun_name + err.ToString());
				return -1;
			}
		}
#endregion

	//=== copyTweetsByAccount ======================
#region copyTweetsByAccount

		/**
		copyTweetsByAccountDialog()	: 指定アカウントで受信したtweetをpageidにコピー.	on 2013.04.29.
		Codes hase been copied and modified from copyTweetsByScrnameDialog.
		*/

		// 前回選択時のアカウント.
		private static string _selected_account = null;

		/// <summary>
		/// Holds the ended form's args between copyTweetsByAccountDialogEv and its thread. The
		/// static _selected_account above it is shared by every instance and keeps the last
		/// confirmed account across dialogs.
		/// </summary>
		private KjFormClassNs.InputEndEventArgs _ev_copyTweetsByAccountDialog = null;
		private readonly object _lock_copyTweetsByAccountDialog = new object();

		//--------------------
		public void copyTweetsByAccountDialog(bool moveMode)
		{
			// Opens the receiving-account dialog for the current tab. It offers only registered
			// accounts and adds a third list that decides how to treat messages also received by
			// other accounts. It stops with a message box when no account is registered.
			string fun_name ="[copyTweetsByAccountDialog]";
			try
			{
				log( fun_name + KjString.str_Enter + ", moveMode=" + moveMode);

				int pageId_src=-1;
				string pageId_str_src = _f1.TwTabManager.get_pageId_str(ref pageId_src);
				if(pageId_src < 1) return;

				string capt_xx = "コピー";
				string capt_xx_eng = "Copy";
				if(moveMode)
				{
					capt_xx = "移動";
					capt_xx_eng = "Move";
				}

				KjInputForm input3 = new KjInputForm(
					_f1.Left + 10, _f1.Top + 10,
					"「"+ pageId_str_src + "」タブの、指定したアカウントで受信したツイートを、他のタブに" + capt_xx + "します",
					capt_xx_eng + " Tweets form this Tab to Other Tab", 
					_f1.Env);

				//-----------------
				StringUtil sels = null;
				// The previous choice in _selected_account goes to the list builder. It is null
				// until a first account dialog has been confirmed.
				_f1.MyAccounts.get_MyLongnameList_ex( ref sels,
					true, _selected_account);

				// 自分のアカウントのみ. 既存のAcc.も含む？.
				if(sels.Length < 1)
				{
			    	// With no accounts the form is never shown, so the event handler and the
			    	// worker thread never run.
			    	MessageBox.Show(_f1, "アカウントの登録がありません");
					return;
				}

				input3.set_selectList(1, ref sels, 
					"Account: このアカウントで受信したTweetを" + capt_xx, true);


				//-------------
				StringUtil list2 = new StringUtil();
				// The destination list is built exactly as in the author-name dialog: a blank
				// first, known tabs without Search entries, a separator when any remain, then tmp.
				list2.add("");	//list2=[0] newtab
				StringUtil aditionals = _f1.targetTab_info(twGirlsForm.CTN_flags.CurrentAndClosed);
				if(aditionals!=null)
				{
					//既存の検索語は除去.
					aditionals.deleteALL_if("Search", StringUtil.cmpMode.LastMatchOn);
					if(list2.moveFrom(aditionals)>0) list2.add("");	//list2[2..](aditionals)
				}
				list2.add("tmp");		//list[末尾] tmp

				input3.set_selectList(2, ref list2, 
					"Tab: " + capt_xx_eng + "先", false);

				input3.P_FilenameCharConv[2] = 2;
				input3.P_TrimChars[2] = KjString.SpCrLfString;
				input3.P_MaxLength[2] = 32;

				//------------ include mode select.
				StringUtil list3 = new StringUtil();
				/* 0 */ list3.add(
					"Including: 削除　(他アカウントでも受信している場合でも、ツイートを" + capt_xx +")");
				/* 1 */ list3.add(
					"Strict: 対象外　(他アカウントでも受信している場合は、" + capt_xx + "しない)");
				// Only the caption prefix matters to the thread, which sets includeMode when
				// Select3 starts with "Including:". Renaming these captions therefore changes
				// behaviour. Entry 0 takes messages even when another account also received them;
				// entry 1 leaves those out.
				input3.set_selectList(3, ref list3, 
					capt_xx_eng+"Mode: 他のアカウントでも受信している場合の処理", true);


				//----------------
				input3.addEv_OnInputEnd(this.copyTweetsByAccountDialogEv);

				input3.Obligatory = 3 + 4;

				input3.TopLevel = true;

				//-----------
				input3.UserStr0 = pageId_str_src;
				input3.UserInt0 = pageId_src;
				if(moveMode)	input3.UserInt1 = 1;
				else			input3.UserInt1 = 0;

				input3.Show( _f1);

				log( fun_name + KjString.str_End);	//★対話前.
			}
			catch( Exception err){eLog( fun_name + err.ToString());}
		}
		// Dialogを閉じた直後に呼ばれるイベント.
		private void copyTweetsByAccountDialogEv(object s, InputEndEventArgs ev)
		{
			// Works like the author-name handler, but also stores Select1 in the static
			// _selected_account before the thread starts. The next account dialog therefore sees
			// this choice even if the copy later fails.
			string fun_name = "[copyTweetsByAccountDialogEv]";
			try
			{
				log( fun_name + KjString.str_Enter);

				//-------------
				if(!ev.result) return;

				_selected_account = ev.Select1;

				//-----------------
				System.Threading.Thread thr =
				new System.Threading.Thread(new System.Threading.ThreadStart(delegate()
				{
					lock(_lock_copyTweetsByAccountDialog)
					{
						_ev_copyTweetsByAccountDialog = ev;
						copyTweetsByAccountDialog_th();
					}
				}));
				thr.IsBackground = true;
				thr.Start();

				log( fun_name + KjString.str_End);	// 抜ける前
			}
			catch{}
		}
		private void copyTweetsByAccountDialog_th()
		{
			// Mirrors the author-name thread, but reads the account from Select1 and the include
			// choice from Select3, then calls copyTweets_byAccount_cft.
			string fun_name = "[copyTweetsByAccountDialog_th]";
			try
			{
				log( fun_name + KjString.str_Enter);	// 入ったとき

				//--------------
				string pageId_str_dst = _ev_copyTweetsByAccountDialog.Select2.Trim(KjString.SpCrLfChars);
				if(string.IsNullOrEmpty(pageId_str_dst))
				{
					_ev_copyTweetsByAccountDialog = null;
					return;
				}
				string pageId_str_src = _ev_copyTweetsByAccountDialog.UserStr0;
				if(string.IsNullOrEmpty(pageId_str_src))
				{
					_ev_copyTweetsByAccountDialog = null;
					return;
				}

				string my_account = _ev_copyTweetsByAccountDialog.Select1;
				int pageId_src = _ev_copyTweetsByAccountDialog.UserInt0;


				bool includeMode = false;
				// Any Select3 that does not begin with the exact, case-sensitive "Including:"
				// prefix leaves includeMode false. This includes the Strict entry.
				if(_ev_copyTweetsByAccountDialog.Select3.StartsWith("Including:",StringComparison.Ordinal))
					includeMode = true;

				bool moveMode=false;
				if(_ev_copyTweetsByAccountDialog.UserInt1 == 1)
					moveMode=true;

				string capt_xx = "コピー";
				string capt_xx_eng = "Copy";
				if(moveMode)
				{
					capt_xx = "移動";
					capt_xx_eng = "Move";
				}

				if(twGirlsForm.DebugNow)
				log( fun_name + "[" + capt_xx + "] my_account=" + my_account
					 + " includeMode="+includeMode);

				if(pageId_str_src.Equals( pageId_str_dst, StringComparison.Ordinal))
				{
					KjFormClassNs.PopupMessage.execBy_DLG( _f1,
						capt_xx+ "先のタブ「" + pageId_str_dst + "」と、"+capt_xx+"元のタブが同じです"
						, 10, PopupMessage.DispMode.Default, _f1.Env);  // 10/DLG
	
					_ev_copyTweetsByAccountDialog = null;
					return;
				}

				int nd = copyTweets_byAccount_cft(
					pageId_src, pageId_str_dst, my_account, includeMode, capt_xx_eng, moveMode);
				if(nd > 0)
				{
					KjFormClassNs.PopupMessage.execBy_DLG( _f1,
						"タブ「" + pageId_str_src+"」の \"" + my_account+"\""
						+ "アカウント のツイートを、タブ「"
						+pageId_str_dst+"」に" + capt_xx + "しました"

						, 10, PopupMessage.DispMode.Default, _f1.Env);  // 10/DLG
				}

				_ev_copyTweetsByAccountDialog = null;

				log( fun_name + KjString.str_End);	//★完了.
			}
			catch( Exception err){eLog( fun_name + err.ToString());
				_ev_copyTweetsByAccountDialog = null;
			}
		}


		// -------------- copyTweets_byAccount_cft -------------
		private int copyTweets_byAccount_cft(int pageId_src, string pageId_str_dst,
				string my_account, bool includeMode, string bindMsg, bool moveMode)
		{
			// Copies rows received by one account. convToScrname turns the chosen text into ssn,
			// which must match a registered account or the method returns -1. The same ssn and
			// includeMode are then passed both to collectRows_byAccount and, when moving, to
			// deleteTweets_byAccount.
			string fun_name = "[copyTweets_byAccount_cft]";
			try
			{
				if(twGirlsForm.DebugNow)
				{
					fun_name = fun_name + "[" + pageId_str_dst + "][" + bindMsg + "]";
					log( fun_name + KjString.str_Enter 
					+", my_account=" + my_account );
				}

				//------ my_account の存在チェック ----
				string ssn = ScreenNameFilter.convToScrname(my_account);
				AccountContainer account_exists = _f1.MyAccounts.get_AccountContainer_alt(ssn, false);
				if(account_exists==null)
				{
					KjFormClassNs.PopupMessage.execBy_DLG( _f1
						, "「"+my_account+"」は正しくないアカウントです",
						10, PopupMessage.DispMode.Default, _f1.Env);  // 10/DLG
				    return -1;
				}


				//---------------
				int pageId_dst = -1;
				// The destination is resolved as in the author-name worker: Timeline gives 1, and
				// a name with no tab falls back to Search with 2.
				if(pageId_str_dst.Equals(TwTabMngr.str_Timeline, StringComparison.Ordinal))
				{
					pageId_dst = 1;
				}
				else
				{
					bool newtab=false;
					TwTab toTab = _f1.twDataSet.getOrCreate_TwTab_cft(
						pageId_str_dst,false, out newtab);
					if(toTab==null)
					{
						pageId_str_dst = TwTabMngr.str_Search;
						pageId_dst = 2;
					}
					else
						pageId_dst = toTab.PageId;
				}
				if(pageId_dst<1)
				{
					KjFormClassNs.PopupMessage.execBy_DLG( _f1
						, "「"+pageId_str_dst+"」は正しくないタブ名です",
						10, PopupMessage.DispMode.Default, _f1.Env);  // 10/DLG
				    return -1;
				}

				log( fun_name 
					+ " pageId_src=" + pageId_src 
					+ " pageId_dst=" + pageId_dst
					+ " pageId_str_dst=" + pageId_str_dst );

				if (pageId_src == pageId_dst)
				{
					KjFormClassNs.PopupMessage.execBy_DLG( _f1
						, "同じタブ(" + pageId_str_dst +")には コピーできません",
						10, PopupMessage.DispMode.Default, _f1.Env);  // 10/DLG
				    return -1;
				}

				//------------------- ver 2 -----------------

				DataSet extracted = null;
				int nextNum = -1;
				// includeMode is forwarded so the data set can decide about rows also received by
				// other accounts. The no-rows popup names ssn, the converted screen name, not the
				// text the user picked.
				string sts = _f1.twDataSet.collectRows_byAccount(
					pageId_src, ssn, includeMode,
					ref extracted, ref nextNum);

				if(twGirlsForm.DebugNow)
					log( fun_name + " collectRows_byAccount() returned " + sts + ", nextNum=" + nextNum );

				if (sts.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) )
				{
					KjFormClassNs.PopupMessage.execBy_DLG( _f1
						, "「"+ssn+"」のアカウントで受信したtweetはありません",
						10, PopupMessage.DispMode.Default, _f1.Env);  // 10/DLG
				    return -1;
				}

				//-----------------

				//Dest タブの pageId と pageId_str を確保しておき
				//pageId_str で参照できるように(名前空間をずらさないように)する.

				string str_key = "#pickup:" + pageId_str_dst;
				_f1.targetTab_reg(str_key, pageId_str_dst);
				bool newtab_x=false;
				int pageId_x = _f1.targetTab_get(
					str_key, out pageId_str_dst, out newtab_x);

				if(twGirlsForm.DebugNow)
				log( fun_name + " pageId_x=" + pageId_x 
					+ " pageId_str=" + pageId_str_dst + ", newtab=" + newtab_x );


				_f1.dGridView_unBind(pageId_dst);

				sts = _f1.twDataSet.merge_dataSet(pageId_dst, extracted);

				if(twGirlsForm.DebugNow)
					log( fun_name + " merge_dataSet() returned " + sts
						+ " for pageId_dst=" + pageId_dst );

				if (sts.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) )
				{
					_f1.dGridView_Bind(pageId_dst, "(" + bindMsg + ")");
					KjFormClassNs.PopupMessage.execBy_DLG( _f1
						, " Data Merge Error\r\n" + sts,
						10, PopupMessage.DispMode.Default, _f1.Env);  // 10/DLG
				    return -1;
				}

				_f1.dGridView_Bind(pageId_dst, "(" + bindMsg + ")");

				//-------- Move 指定時の処理 ------
				if(moveMode)
				{
					// Move元の表示を止める.
					
					_f1.dGridView_unBind(pageId_src);

					// Move元を削除する.
					_f1.twDataSet.deleteTweets_byAccount(pageId_src, ssn, includeMode);

					// Move元の表示を行う
					_f1.dGridView_Bind(pageId_src, "(" + bindMsg + ")");
				}


				//-------- 終わり処理 -------
				try{ extracted.Dispose(); }catch{}


				log( fun_name + KjString.str_End);
				// Success returns the destination id. Every earlier exit and the catch return -1.
				return pageId_dst;
			}
			catch(Exception err)
			{
				eLog( fun_name + err.ToString());
				return -1;
			}
		}
#endregion

	//=== copyTweetsByWriteid ======================
#region copyTweetsByWriteid

		private KjFormClassNs.InputEndEventArgs _ev_copyTweetsByWriteidDialog = null;
		private readonly object _lock_copyTweetsByWriteidDialog = new object();

		//--------------------
		public void copyTweetsByWriteidDialog(bool moveMode)
		{
			// Opens the message-ID dialog. A row must be selected in the current tab: when
			// get_TwInfoSelected returns null, the method ends without a message. The ID field is
			// prefilled from that row.
			string fun_name ="[copyTweetsByWriteidDialog]";
			try
			{
				log( fun_name + KjString.str_Enter + ", moveMode=" + moveMode);

				int pageId_src=-1;
				string pageId_str_src = _f1.TwTabManager.get_pageId_str(ref pageId_src);
				if(pageId_src < 1) return;

				// selinfo is read at indexes 0, 1 and 3 below, so the returned array must have at
				// least four entries.
				string[] selinfo = _f1.TwTabManager.get_TwInfoSelected(pageId_src);
				if(selinfo == null) return;

				string capt_xx = "コピー";
				string capt_xx_eng = "Copy";
				if(moveMode)
				{
					capt_xx = "移動";
					capt_xx_eng = "Move";
				}

				KjInputForm input3 = new KjInputForm(
					_f1.Left + 10, _f1.Top + 10,
					"「"+ pageId_str_src + "」タブの、指定したIDのツイートを、他のタブに" + capt_xx + "します",
					capt_xx_eng + " Tweets form this Tab to Other Tab", 
					_f1.Env);

				//-----------------
				StringUtil sels1 = new StringUtil();

				//-----------------

				sels1.add(selinfo[1]
					+ "  (" + selinfo[0]
						+ "@" + selinfo[3] + ")");
				// The single candidate is selinfo[1] followed by "  (", selinfo[0], "@",
				// selinfo[3] and ")", then a blank entry. The worker matches rows whose id equals
				// an unpacked entry.
				sels1.add("");


				input3.set_selectList(1, ref sels1, "Tweet-Id: " + capt_xx_eng + "するツイートのID (数値)", false);

				// Field 1 gets trim and tail settings, an empty AsciiMode and length limits of 10
				// and 32. Field 2 below gets the same conversion, trim and 32 limit as in the
				// other dialogs.
				input3.P_TrimChars[1] = KjString.SpCrLfString;
				input3.P_TailChars[1] = KjString.SpCrLfString;
				input3.P_AsciiMode[1] = "";	//AsciiMode=空指定があるときは、取り込み Sjis の対応 も不要な場合が多い.
				input3.P_MinLength[1] = 10;
				input3.P_MaxLength[1] = 32;

				//-------------
				StringUtil list2 = new StringUtil();
				list2.add("");	//list2=[0] newtab
				StringUtil aditionals = _f1.targetTab_info(twGirlsForm.CTN_flags.CurrentAndClosed);
				if(aditionals!=null)
				{
					//既存の検索語は除去.
					aditionals.deleteALL_if(TwTabMngr.str_Search, StringUtil.cmpMode.LTrim_or_Ignore);
					// Unlike the other dialogs, this list uses LTrim_or_Ignore and drops both
					// TwTabMngr.str_Search and the source tab's own name. It also offers the
					// Favorites tab just before tmp.
					aditionals.deleteALL_if(pageId_str_src, StringUtil.cmpMode.LTrim_or_Ignore);
					if(list2.moveFrom(aditionals)>0) list2.add("");	//list2[2..](aditionals)
				}
				list2.add(TwTabMngr.str_Favorites);
				list2.add("tmp");		//list[末尾] tmp

				input3.set_selectList(2, ref list2, 
					"Tab: " + capt_xx_eng + "先", false);

				input3.P_FilenameCharConv[2] = 2;
				input3.P_TrimChars[2] = KjString.SpCrLfString;
				input3.P_MaxLength[2] = 32;

				//----------------
				input3.addEv_OnInputEnd(this.copyTweetsByWriteidDialogEv);

				input3.Obligatory = 3;

				input3.TopLevel = true;

				//-----------
				input3.UserStr0 = pageId_str_src;
				input3.UserInt0 = pageId_src;
				if(moveMode)	input3.UserInt1 = 1;
				else			input3.UserInt1 = 0;

				// Only this dialog sets SelectFocus, here to 2, after the ID field has been
				// prefilled.
				input3.SelectFocus = 2;

				input3.Show( _f1);

				log( fun_name + KjString.str_End);	//★対話前.
			}
			catch( Exception err){eLog( fun_name + err.ToString());}
		}
		// Dialogを閉じた直後に呼ばれるイベント.
		private void copyTweetsByWriteidDialogEv(object s, InputEndEventArgs ev)
		{
			// Parks the args and starts the ID thread, the same pattern as the other three
			// handlers.
			string fun_name = "[copyTweetsByWriteidDialogEv]";
			try
			{
				log( fun_name + KjString.str_Enter);

				//-------------
				if(!ev.result) return;

				System.Threading.Thread thr =
				new System.Threading.Thread(new System.Threading.ThreadStart(delegate()
				{
					lock(_lock_copyTweetsByWriteidDialog)
					{
						_ev_copyTweetsByWriteidDialog = ev;
						copyTweetsByWriteidDialog_th();
					}
				}));
				thr.IsBackground = true;
				thr.Start();

				log( fun_name + KjString.str_End);	// 抜ける前
			}
			catch{}
		}
		private void copyTweetsByWriteidDialog_th()
		{
			// Reads the IDs from Select1 and calls copyTweets_byWriteid_cft. Unlike the other
			// threads, its catch clears the saved args before logging.
			string fun_name = "[copyTweetsByWriteidDialog_th]";
			try
			{
				log( fun_name + KjString.str_Enter);	// 入ったとき

				//--------------
				string pageId_str_dst = _ev_copyTweetsByWriteidDialog.Select2.Trim(KjString.SpCrLfChars);
				if(string.IsNullOrEmpty(pageId_str_dst))
				{
					_ev_copyTweetsByWriteidDialog = null;
					return;
				}
				string pageId_str_src = _ev_copyTweetsByWriteidDialog.UserStr0;
				if(string.IsNullOrEmpty(pageId_str_src))
				{
					_ev_copyTweetsByWriteidDialog = null;
					return;
				}

				string writeids = _ev_copyTweetsByWriteidDialog.Select1;
				int pageId_src = _ev_copyTweetsByWriteidDialog.UserInt0;

				bool moveMode=false;
				if(_ev_copyTweetsByWriteidDialog.UserInt1 == 1)
					moveMode=true;

				string capt_xx = "コピー";
				string capt_xx_eng = "Copy";
				if(moveMode)
				{
					capt_xx = "移動";
					capt_xx_eng = "Move";
				}

				if(pageId_str_src.Equals( pageId_str_dst, StringComparison.Ordinal))
				{
					KjFormClassNs.PopupMessage.execBy_DLG( _f1,
						capt_xx+ "先のタブ「" + pageId_str_dst + "」と、"+capt_xx+"元のタブが同じです"
						, 10, PopupMessage.DispMode.Default, _f1.Env);  // 10/DLG
	
					_ev_copyTweetsByWriteidDialog = null;
					return;
				}

				int nd = copyTweets_byWriteid_cft(
					pageId_src, pageId_str_dst, writeids,
					capt_xx_eng, moveMode);
				if(nd > 0)
				{
					KjFormClassNs.PopupMessage.execBy_DLG( _f1,
						"タブ「" + pageId_str_src + "」の \"" + writeids + "\"" 
						+ " のツイートを、タブ「"
						+ pageId_str_dst + "」に" + capt_xx + "しました"

						, 10, PopupMessage.DispMode.Default, _f1.Env);  // 10/DLG
				}

				_ev_copyTweetsByWriteidDialog = null;

				log( fun_name + KjString.str_End);	//★完了.
			}
			catch( Exception err){_ev_copyTweetsByWriteidDialog = null;
				eLog( fun_name + err.ToString());}
		}

		// -------------- copyTweets_byWriteid_cft -------------
		private int copyTweets_byWriteid_cft(int pageId_src, string pageId_str_dst,
				string writeid_packed, string bindMsg, bool moveMode)
		{
			// Copies rows whose id column equals one of the unpacked IDs. It passes false to
			// collectRows_ifEquals where the author-name worker passes true. When moving, it
			// deletes each non-empty ID from the source with deleteTweets_byWriteId.
			string fun_name = "[copyTweets_byWriteid_cft]";
			string sts;
			try
			{
				if(twGirlsForm.DebugNow)
				{
					fun_name = fun_name + "[" + pageId_str_dst + "][" + bindMsg + "]";
					log( fun_name + KjString.str_Enter 
					+", writeid_packed=" + writeid_packed );
				}

				//----------------
				string[] writeids = TorveNix.KjString.yinyangUnpack(writeid_packed);
				if(writeids == null)
				{
					KjFormClassNs.PopupMessage.execBy_DLG( _f1
						, "「"+writeid_packed+"」は正しくないTweet-Idです",
						10, PopupMessage.DispMode.Default, _f1.Env);  // 10/DLG
				    return -1;
				}

				//-----------------
				int pageId_dst = -1;

				// Timeline gives 1; any other name is looked up, and a missing tab falls back to
				// Search with 2.
				if(pageId_str_dst.Equals(TwTabMngr.str_Timeline, StringComparison.Ordinal))
				{
					pageId_dst = 1;
				}
				else
				{
					bool newtab=false;
					TwTab toTab = _f1.twDataSet.getOrCreate_TwTab_cft(
						pageId_str_dst,false, out newtab);
					if(toTab==null)
					{
						pageId_str_dst = TwTabMngr.str_Search;
						pageId_dst = 2;
					}
					else
						pageId_dst = toTab.PageId;
				}
				if(pageId_dst<1)
				{
					KjFormClassNs.PopupMessage.execBy_DLG( _f1
						, "「"+pageId_str_dst+"」は正しくないタブ名です",
						10, PopupMessage.DispMode.Default, _f1.Env);  // 10/DLG
				    return -1;
				}

				log( fun_name 
					+ " pageId_src=" + pageId_src 
					+ " pageId_dst=" + pageId_dst
					+ " pageId_str_dst=" + pageId_str_dst );

				if (pageId_src == pageId_dst)
				{
					KjFormClassNs.PopupMessage.execBy_DLG( _f1
						, "同じタブ(" + pageId_str_dst +")には コピーできません",
						10, PopupMessage.DispMode.Default, _f1.Env);  // 10/DLG
				    return -1;
				}

				//------------------- ver2 -----------------

				DataSet extracted = null;
				int nextNum = -1;
				sts = _f1.twDataSet.collectRows_ifEquals(
					pageId_src, "id", writeids, false,
					ref extracted, ref nextNum);

				if(twGirlsForm.DebugNow)
					log( fun_name + " collectRows_ifEquals() returned " + sts + ", nextNum=" + nextNum );

				if (sts.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) )
				{
					// The no-match popup lists the packed IDs with each ☯ shown as a comma, so 1☯2
					// appears as 1, 2.
					sts = writeid_packed.Replace("☯", ", ");
					KjFormClassNs.PopupMessage.execBy_DLG( _f1
						, "「"+sts+"」に該当するtweetはありません",
						10, PopupMessage.DispMode.Default, _f1.Env);  // 10/DLG
				    return -1;
				}

				//-----------------

				//Dest タブの pageId と pageId_str を確保しておき
				//pageId_str で参照できるように(名前空間をずらさないように)する.

				string str_key = "#pickup:" + pageId_str_dst;
				_f1.targetTab_reg(str_key, pageId_str_dst);
				bool newtab_x=false;
				int pageId_x = _f1.targetTab_get(
					str_key, out pageId_str_dst, out newtab_x);

				if(twGirlsForm.DebugNow)
				log( fun_name + " pageId_x=" + pageId_x 
					+ " pageId_str=" + pageId_str_dst + ", newtab=" + newtab_x );


				_f1.dGridView_unBind(pageId_dst);

				sts = _f1.twDataSet.merge_dataSet(pageId_dst, extracted);

				if(twGirlsForm.DebugNow)
					log( fun_name + " merge_dataSet() returned " + sts
						+ " for pageId_dst=" + pageId_dst );

				if (sts.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) )
				{
					_f1.dGridView_Bind(pageId_dst, "(" + bindMsg + ")");
					KjFormClassNs.PopupMessage.execBy_DLG( _f1
						, " Data Merge Error\r\n" + sts,
						10, PopupMessage.DispMode.Default, _f1.Env);  // 10/DLG
				    return -1;
				}

				_f1.dGridView_Bind(pageId_dst, "(" + bindMsg + ")");

				//-------- Move 指定時の処理 ------
				if(moveMode)
				{
					// Move元の表示を止める.
					
					_f1.dGridView_unBind(pageId_src);


					// Move元を削除する.
					for(int idx=0; idx < writeids.Length; idx++)
					{
						if(! string.IsNullOrEmpty(writeids[idx]))
						{
							_f1.twDataSet.deleteTweets_byWriteId(
								pageId_src, writeids[idx], null);
						}
					}

					// Move元の表示を行う
					_f1.dGridView_Bind(pageId_src, "(" + bindMsg + ")");
				}


				//-------- 終わり処理 -------
				try{ extracted.Dispose(); }catch{}


				log( fun_name + KjString.str_End);
				return pageId_dst;
			}
			catch(Exception err)
			{
				eLog( fun_name + err.ToString());
				return -1;
			}
		}
#endregion

	//=== copyTweetsByKeyword ======================
#region copyTweetsByKeyword

		private KjFormClassNs.InputEndEventArgs _ev_copyTweetsByKeywordDialog = null;
		private readonly object _lock_copyTweetsByKeywordDialog = new object();

		//--------------------
		public void copyTweetsByKeywordDialog(bool moveMode)
		{
			// Opens the keyword dialog. Candidates come in order from four sources: the tab's
			// keyword candidates, its filter keywords joined with moveTweetByKeyw_separator, extra
			// values stored in the registry for this tab, and collected screen names. Two fixed
			// samples end the list.
			string fun_name ="[copyTweetsByKeywordDialog]";
			try
			{
				log( fun_name + KjString.str_Enter + ", moveMode=" + moveMode);

				int pageId_src=-1;
				string pageId_str_src = _f1.TwTabManager.get_pageId_str(ref pageId_src);
				if(pageId_src < 1) return;

				string capt_xx = "コピー";
				string capt_xx_eng = "Copy";
				if(moveMode)
				{
					capt_xx = "移動";
					capt_xx_eng = "Move";
				}

				KjInputForm input3 = new KjInputForm(
					_f1.Left + 10, _f1.Top + 10,
					"「"+ pageId_str_src + "」タブの、指定したキーワードを含むツイートを、他のタブに" + capt_xx + "します",
					capt_xx_eng + " Tweets form this Tab to Other Tab", 
					_f1.Env);

				//-----------------
				StringUtil sels1 = new StringUtil();

				_f1.ScnFilter.set_selectKeywordCandidate(pageId_src, ref sels1);
				// This blank is always added, even when the first source supplied nothing. The
				// later sources add their separator only on a positive count.
				sels1.add("");

				if(_f1.ScnFilter.set_filterInfo_keyw(
					pageId_src, ref sels1, _f1.ScnFilter.moveTweetByKeyw_separator) > 0) sels1.add("");

				//------- Env. Reg より直接拡張呼出し (Selected-Filter-Info).
				StringUtil dlgCandidates = _f1.Env.Reg.getValues("timeline.keyw_filter."+pageId_str_src+".candidates");
				// Registry values live under timeline.keyw_filter.<source tab name>.candidates, so
				// each tab keeps its own list. A null or empty result adds nothing and no
				// separator.
				if(dlgCandidates!=null && dlgCandidates.Length>0)
				{
					sels1.moveFrom( dlgCandidates);
					sels1.add("");
				}
				//-------

				if(_f1.ScnFilter.collectScreenNames(
					pageId_src, 64, true, ref sels1) > 0) sels1.add("");

				//-----------
				// sample を追加.
				sels1.add("非実在青少年");
				sels1.add("脱税総理");

				input3.set_selectList(1, ref sels1,
					"Keyword: 次のキーワードを含むツイートを" + capt_xx + " (" + capt_xx_eng + ")", false);

				input3.P_TrimChars[1] = KjString.SpCrLfString;

				//-------------
				StringUtil list2 = new StringUtil();
				list2.add("");	//list2=[0] newtab
				StringUtil aditionals = _f1.targetTab_info(twGirlsForm.CTN_flags.CurrentAndClosed);
				if(aditionals!=null)
				{
					//既存の検索語は除去.
					aditionals.deleteALL_if("Search", StringUtil.cmpMode.LastMatchOn);
					if(list2.moveFrom(aditionals)>0) list2.add("");	//list2[2..](aditionals)
				}
				list2.add("tmp");		//list[末尾] tmp

				input3.set_selectList(2, ref list2, 
					"Tab: " + capt_xx_eng + "先", false);

				input3.P_FilenameCharConv[2] = 2;
				input3.P_TrimChars[2] = KjString.SpCrLfString;
				input3.P_MaxLength[2] = 32;

				//------------------
				StringUtil list3 = new StringUtil();
				list3.add("igC: 区別しない (IGnore Case)");
				list3.add("ssC: 区別する (SenSitive Case)");
				// The thread adds IgnoreCase only when Select3 begins with "igC:", so the prefixes
				// of these two captions carry the meaning.
				input3.set_selectList(3, ref list3, 
					"Case: 大文字・小文字の区別", true);


				//----------------
				input3.addEv_OnInputEnd(this.copyTweetsByKeywordDialogEv);

				input3.Obligatory = 3;

				input3.TopLevel = true;

				//-----------
				input3.UserStr0 = pageId_str_src;
				input3.UserInt0 = pageId_src;
				if(moveMode)	input3.UserInt1 = 1;
				else			input3.UserInt1 = 0;

				input3.Show( _f1);

				log( fun_name + KjString.str_End);	//★対話前.
			}
			catch( Exception err){eLog( fun_name + err.ToString());}
		}
		// Dialogを閉じた直後に呼ばれるイベント.
		private void copyTweetsByKeywordDialogEv(object s, InputEndEventArgs ev)
		{
			string fun_name = "[copyTweetsByKeywordDialogEv]";
			try
			{
				log( fun_name + KjString.str_Enter);

				//-------------
				if(!ev.result) return;

				System.Threading.Thread thr =
				new System.Threading.Thread(new System.Threading.ThreadStart(delegate()
				{
					lock(_lock_copyTweetsByKeywordDialog)
					{
						_ev_copyTweetsByKeywordDialog = ev;
						copyTweetsByKeywordDialog_th();
					}
				}));
				thr.IsBackground = true;
				thr.Start();

				log( fun_name + KjString.str_End);	// 抜ける前
			}
			catch{}
		}
		private void copyTweetsByKeywordDialog_th()
		{
			// Reads the packed keywords and the case choice from the saved args. It builds a
			// collectRowsMode from them and calls copyTweets_byKeywords_cft.
			string fun_name = "[copyTweetsByKeywordDialog_th]";
			try
			{
				log( fun_name + KjString.str_Enter);	// 入ったとき

				//--------------
				string pageId_str_dst = _ev_copyTweetsByKeywordDialog.Select2.Trim(KjString.SpCrLfChars);
				if(string.IsNullOrEmpty(pageId_str_dst))
				{
					_ev_copyTweetsByKeywordDialog = null;
					return;
				}
				string pageId_str_src = _ev_copyTweetsByKeywordDialog.UserStr0;
				if(string.IsNullOrEmpty(pageId_str_src))
				{
					_ev_copyTweetsByKeywordDialog = null;
					return;
				}

				string keywords_packed = _ev_copyTweetsByKeywordDialog.Select1;
				int pageId_src = _ev_copyTweetsByKeywordDialog.UserInt0;

				bool moveMode=false;
				if(_ev_copyTweetsByKeywordDialog.UserInt1 == 1)
					moveMode=true;

				string capt_xx = "コピー";
				string capt_xx_eng = "Copy";
				if(moveMode)
				{
					capt_xx = "移動";
					capt_xx_eng = "Move";
				}


			///======= 対象キーワードフィルタ mode.
			StatusDataSet.collectRowsMode col_mode = StatusDataSet.collectRowsMode.Contains;

			// col_mode starts as Contains and gains IgnoreCase through a bitwise OR. The
			// ignore-case choice therefore gives Contains | IgnoreCase, and the sensitive choice
			// leaves plain Contains.
			if(_ev_copyTweetsByKeywordDialog.Select3.StartsWith("igC:", StringComparison.Ordinal))
			{
				col_mode |= StatusDataSet.collectRowsMode.IgnoreCase;
			}

			//-------------------

				if(pageId_str_src.Equals( pageId_str_dst, StringComparison.Ordinal))
				{
					KjFormClassNs.PopupMessage.execBy_DLG( _f1,
						capt_xx+ "先のタブ「" + pageId_str_dst + "」と、"+capt_xx+"元のタブが同じです"
						, 10, PopupMessage.DispMode.Default, _f1.Env);  // 10/DLG
	
					_ev_copyTweetsByKeywordDialog = null;
					return;
				}

				int nd = copyTweets_byKeywords_cft(
					pageId_src, pageId_str_dst, keywords_packed, col_mode,
					capt_xx_eng, moveMode);
				if(nd > 0)
				{
					KjFormClassNs.PopupMessage.execBy_DLG( _f1,
						"タブ「" + pageId_str_src+"」の \"" + keywords_packed+"\""
						+ " のツイートを、タブ「"
						+pageId_str_dst+"」に" + capt_xx + "しました"

						, 10, PopupMessage.DispMode.Default, _f1.Env);  // 10/DLG
				}

				_ev_copyTweetsByKeywordDialog = null;

				log( fun_name + KjString.str_End);	//★完了.
			}
			catch( Exception err){eLog( fun_name + err.ToString());
				_ev_copyTweetsByKeywordDialog = null;
			}
		}


		// -------------- copyTweets_byKeywords_cft -------------
		private int copyTweets_byKeywords_cft(int pageId_src, string pageId_str_dst,
				string keywords_packed, StatusDataSet.collectRowsMode col_mode, string bindMsg, bool moveMode)
		{
			// Copies rows whose text column contains any unpacked keyword under col_mode. When
			// moving, it calls deleteTweets_ifContainsInText once per non-empty keyword with that
			// same col_mode. Selection and deletion therefore get the same case rule.
			string fun_name = "[copyTweets_byKeywords_cft]";
			try
			{
				if(twGirlsForm.DebugNow)
				{
					fun_name = fun_name + "[" + pageId_str_dst + "][" + bindMsg + "]";
					log( fun_name + KjString.str_Enter 
					+", keywords_packed=" + keywords_packed );
				}

				//----------------
				string[] keywords = TorveNix.KjString.yinyangUnpack(keywords_packed);
				if(keywords == null)
				{
					KjFormClassNs.PopupMessage.execBy_DLG( _f1
						, "「"+keywords_packed+"」は正しくないキーワードです",
						10, PopupMessage.DispMode.Default, _f1.Env);  // 10/DLG
				    return -1;
				}

				//-----------------
				int pageId_dst = -1;

				if(pageId_str_dst.Equals(TwTabMngr.str_Timeline, StringComparison.Ordinal))
				{
					pageId_dst = 1;
				}
				else
				{
					bool newtab=false;
					TwTab toTab = _f1.twDataSet.getOrCreate_TwTab_cft(
						pageId_str_dst,false, out newtab);
					if(toTab==null)
					{
						pageId_str_dst = TwTabMngr.str_Search;
						pageId_dst = 2;
					}
					else
						pageId_dst = toTab.PageId;
				}
				if(pageId_dst<1)
				{
					KjFormClassNs.PopupMessage.execBy_DLG( _f1
						, "「"+pageId_str_dst+"」は正しくないタブ名です",
						10, PopupMessage.DispMode.Default, _f1.Env);  // 10/DLG
				    return -1;
				}

				log( fun_name 
					+ " pageId_src=" + pageId_src 
					+ " pageId_dst=" + pageId_dst
					+ " pageId_str_dst=" + pageId_str_dst );

				if (pageId_src == pageId_dst)
				{
					KjFormClassNs.PopupMessage.execBy_DLG( _f1
						, "同じタブ(" + pageId_str_dst +")には コピーできません",
						10, PopupMessage.DispMode.Default, _f1.Env);  // 10/DLG
				    return -1;
				}

				//------------------- ver2 -----------------

				DataSet extracted = null;
				int nextNum = -1;
				// Each keyword is tested against the text column of the source tab under col_mode.
				// Any status starting with NG_PREFIX is treated as no match.
				string sts = _f1.twDataSet.collectRows_ifContains(
					pageId_src, "text", keywords, col_mode,
					ref extracted, ref nextNum);

				if(twGirlsForm.DebugNow)
					log( fun_name + " collectRows_ifEquals() returned " + sts + ", nextNum=" + nextNum );

				if (sts.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) )
				{
					sts = keywords_packed.Replace("☯", ", ");
					KjFormClassNs.PopupMessage.execBy_DLG( _f1
						, "「"+sts+"」に該当するtweetはありません",
						10, PopupMessage.DispMode.Default, _f1.Env);  // 10/DLG
				    return -1;
				}

				//-----------------

				//Dest タブの pageId と pageId_str を確保しておき
				//pageId_str で参照できるように(名前空間をずらさないように)する.

				string str_key = "#pickup:" + pageId_str_dst;
				_f1.targetTab_reg(str_key, pageId_str_dst);
				bool newtab_x=false;
				int pageId_x = _f1.targetTab_get(
					str_key, out pageId_str_dst, out newtab_x);

				if(twGirlsForm.DebugNow)
				log( fun_name + " pageId_x=" + pageId_x 
					+ " pageId_str=" + pageId_str_dst + ", newtab=" + newtab_x );


				_f1.dGridView_unBind(pageId_dst);

				sts = _f1.twDataSet.merge_dataSet(pageId_dst, extracted);

				if(twGirlsForm.DebugNow)
					log( fun_name + " merge_dataSet() returned " + sts
						+ " for pageId_dst=" + pageId_dst );

				if (sts.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) )
				{
					_f1.dGridView_Bind(pageId_dst, "(" + bindMsg + ")");
					KjFormClassNs.PopupMessage.execBy_DLG( _f1
						, " Data Merge Error\r\n" + sts,
						10, PopupMessage.DispMode.Default, _f1.Env);  // 10/DLG
				    return -1;
				}

				_f1.dGridView_Bind(pageId_dst, "(" + bindMsg + ")");

				//-------- Move 指定時の処理 ------
				if(moveMode)
				{
					// Move元の表示を止める.
					
					_f1.dGridView_unBind(pageId_src);


					// Move元を削除する.
					for(int idx=0; idx < keywords.Length; idx++)
					{
						// Source deletion happens only here, after the destination grid was
						// rebound, and only for non-empty keywords.
						if(! string.IsNullOrEmpty(keywords[idx]))
						{
							_f1.twDataSet.deleteTweets_ifContainsInText(
								pageId_src, keywords[idx], col_mode);
						}
					}

					// Move元の表示を行う
					_f1.dGridView_Bind(pageId_src, "(" + bindMsg + ")");
				}


				//-------- 終わり処理 -------
				try{ extracted.Dispose(); }catch{}


				log( fun_name + KjString.str_End);
				// As in the other workers, the thread shows its success popup only when this
				// returned id is above 0.
				return pageId_dst;
			}
			catch(Exception err)
			{
				eLog( fun_name + err.ToString());
				return -1;
			}
		}
#endregion
	}
}
