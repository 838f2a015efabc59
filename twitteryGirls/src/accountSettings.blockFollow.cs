/*
 * Account-level actions run from menu dialogs: editing a profile description, changing polling
 * intervals, choosing the tab for an account's timeline, blocking or reporting a user, and
 * following a user. Most actions take three steps. A `_th` routine receives an object array whose
 * first element is the menu dialog's InputEndEventArgs and passes a dialog builder to
 * `_f1.execDlg_p1` or `execDlg_p2`. The builder shows a form whose end event checks `result` and
 * starts a Threader for the network work. All state lives on `_f1`: its account list, registry,
 * tab map and message helpers. Results reach the user through `showUserMessage` calls or message
 * boxes.
 */
using System;
using System.Windows.Forms;
 
using System.Collections;
 
using System.Drawing;
using System.Threading;

using KjFormClassNs;
using TorveNix;

using KjTcpIp;
using PellaLin;

using KjFormTextBoxNs;


using System.Net.NetworkInformation;


namespace twitteryGirls {
	public partial class accountSettings {

		//  Profile操作 (ScreenName指定)
		private void changeDescriptionDialog( object _ev, object _pre_desc )
		{
			string dbstr = "[changeDescriptionDialog]";
			try
			{
				log( dbstr + KjString.str_Enter );
				InputEndEventArgs ev = _ev as InputEndEventArgs;
				// A missing value or one that is not a string both become "", so the editor always
				// opens with a non-null starting text.
				string pre_desc = _pre_desc as string;
				if ( pre_desc == null ) {
					pre_desc = "";
				}

				// The font is read under the "KjFormTextBox.Font." registry prefix.
				// `changeDescriptionEv_th` writes it back under the same prefix, so the two
				// strings must stay identical.
				Font my_font = KjProcess.getFont_byRegis( _f1.Env.Reg, "KjFormTextBox.Font.", true );	//LoadするのだからIgnoreReadOnly
				if ( my_font == null ) {
					// 共通のFontを使う。
					try {
						// Any failure here is ignored and leaves `my_font` null, which the
						// constructor then receives.
						my_font = _f1.TwTabManager.get_grBox1_messageTbox( 1 ).Font;
					} catch { }
 
				}
				// The editor opens 10 pixels up and left of the main form, at 500 by 250.
				KjFormTextBox form = new KjFormTextBox( _f1.Left - 10, _f1.Top - 10, 500, 250,
					my_font
					, pre_desc, true/*Close時に[x]アイコンあり*/
					, _f1.Env );

				// EventHandler登録 (関数はformのownerが処理)
				KjFormTextBox.TboxEndEventHandler eve2 = new KjFormTextBox.TboxEndEventHandler( changeDescriptionDialogEv );
				// When the editor closes, `changeDescriptionDialogEv` receives its result and
				// text.
				form.addEv_OnTboxEnd( eve2 );
				form.TopLevel = true;

				// The account's long name rides on the form under the key "longname".
				// `changeDescriptionEv_th` reads it back with the same key to find which account
				// to update.
				form.UserObject( "longname", ev.Select1 );
				form.P_trimChars		= KjString.SpCrLfString;
				// Text is trimmed of spaces, CR and LF and must then be 1 to 160 characters long,
				// so an empty description cannot be submitted.
				form.P_minTextLength	= 1;
				form.P_maxTextLength	= 160;
				form.Text = "【" + ev.Select1 + "】 Edit profile description (max 160 chars)";
 
				form.Show( _f1 );
				log( dbstr + KjString.str_End );
			} catch ( Exception e5 ) {
				eLog( dbstr + e5.ToString() );
				// Errors are always logged, but shown in a message box only in debug mode.
				if ( twGirlsForm.DebugNow ) {
					MessageBox.Show( dbstr + e5.ToString() );
				}
			}
		}

		private void changeDescriptionDialogEv( object s, TboxEndEventArgs ev2 )
		{
			string dbstr = "[changeDescriptionDialogEv]";
			try {

				log( dbstr + KjString.str_Enter );

				// A cancelled editor ends here and nothing is sent.
				if ( ! ev2.result )
					return;
				// The update runs on a separate Threader, so this event handler returns without
				// waiting on the network.
				Threader th0 = new Threader( new Threader.X( changeDescriptionEv_th ),
					new object[] { ev2 } );
				th0.go();
			} catch { }
		}

		private void	changeDescriptionEv_th( /*this*/ object[] prms ) {
			// Form経由でThreadに渡ってきた場合に必要となる setFont()用の遅延処理
			//   ダイアログボックスが前面に現れ、表示が完了するまで待ってから、操作開始
			try {
				Thread.Sleep( 100 );	//ダイアログ表示が完了するまで。
				TboxEndEventArgs ev2 = prms[0] as TboxEndEventArgs;

				string text = ev2.Text;
				string longname = ev2.UserObject( "longname" ) as string;
 
				// The font choice is saved before the account lookup, so it persists even if the
				// account is gone or the update fails.
				if ( null != ev2.FontChanged ) {	// ここで情報をもらわないと、KjFormTextBoxはOwnerThread ? で、もらえない。
					KjProcess.setFont_toRegis( _f1.Env.Reg, "KjFormTextBox.Font.", ev2.FontChanged );
				}

				AccountContainer acc = _f1.MyAccounts.get_AccountContainer_alt( longname, /*checkSuspect=*/false );
				// If no account matches the long name, the method returns silently with no
				// message.
				if ( null == acc )				return;

				// Only the description argument is set; the email, url and location arguments stay
				// null.
				string response = acc.updateProfile_changeName(
					 null	//_email
					,null	// _url
					,null	// _location
					,text );		// _description

				// A response starting with `NG_PREFIX` is shown to the user together with the raw
				// response text, and the method stops. A null response throws here, and the catch
				// logs it.
				if ( response.StartsWith( KjString.NG_PREFIX, StringComparison.Ordinal ) ) {
					_f1.showUserMessage_cft( "【" + longname + "】 現在、変更できません。" + KjString.CrLf + KjString.CrLf + response,
						 longname + ": update_profile error", /*warnMode*/ false );
					return;
				}

				// message表示 
				_f1.showUserMessage_cft( null, longname + ": description is changed (" + KjTime.convTicksToString( -1, "" ) + ")",
					false /*warnMode*/ );
			} catch ( Exception e5 ) {
				eLog( "[changeDescriptionEv_th]" + e5.ToString() );
			}
		}

		//  Interval操作
		/// <summary>
		/// アクセス間隔設定のダイアログを表示する
		/// </summary>
		private void setIntervalDialog_th( object[] prms ) {
			try {
				InputEndEventArgs ev = prms[0] as InputEndEventArgs;

				// The second argument is null because `dlg_setIntervalDialog` ignores its second
				// parameter.
				_f1.execDlg_p2( new twGirlsForm.DLG_p2( dlg_setIntervalDialog ), ev, null );
			} catch {
				// nop
			}
		}

		private void dlg_setIntervalDialog( object _ev, object _dummy )
		{
			string dbstr = "[dlg_setIntervalDialog]";
			try {
				log( dbstr + KjString.str_Enter );

				// `twAccessInterval` owns the whole interval dialog; this method only creates it
				// and opens it. Exceptions are swallowed without logging.
				twAccessInterval aint = new twAccessInterval( _f1 );

				aint.changeIntervalDialog();

				log( dbstr + KjString.str_End );
			} catch {
			}
		}

		/// <summary>
		/// アカウントで表示するTLを決定。
		/// </summary>
		private void setAccountTabDialog_th( object[] prms ) {
			try {
				InputEndEventArgs ev = prms[0] as InputEndEventArgs;

				string scrn_name = ScreenNameFilter.convToScrname( ev.Select1 );
				// The key is `Cmd_Timeline` plus the screen name. `setAccountTabDialogEv`
				// registers under the same key, so both must be built the same way.
				string event_key = twGirlsForm.Cmd_Timeline + scrn_name;
				string pageId_str;
				bool containsClosed;
				int result = _f1.targetTab_get( event_key, out pageId_str, out containsClosed );

				// When `targetTab_get` returns 2, the preset tab comes from the account's
				// `DefaultTab`, or from the Timeline tab name if no account matches. Any other
				// result keeps the `pageId_str` from `targetTab_get`.
				if ( result == 2 ) {
					AccountContainer acc = _f1.MyAccounts.get_AccountContainer_alt( scrn_name, false );
					if ( null == acc ) {
						result = 1;
						pageId_str = TwTabMngr.str_Timeline;
					} else {
						pageId_str = acc.DefaultTab;
					}
				}
				// The whole `prms` array goes to the dialog, together with the preset tab name.
				_f1.execDlg_p2( new twGirlsForm.DLG_p2( dlg_setAccountTabDialog ),
					prms, pageId_str );

			} catch {
				// nop
			}
		}

		private void dlg_setAccountTabDialog( object _prms, object _pageid_str )
		{
			string dbstr = "[dlg_setAccountTabDialog]";
			try {
				log( dbstr + KjString.str_Enter );

				object[] prms		= _prms as object[];
				InputEndEventArgs ev	= prms[0] as InputEndEventArgs;
				string pageId_str	= _pageid_str as string;

				KjInputForm form = new KjInputForm( _f1.Left - 10, _f1.Top - 10,
					"アカウント「" + ev.Select1 + "」のTLを表示するタブの指定",
					"Account Tab Settings: " + ev.Select1, _f1.Env );

				// The choices are built in order: the preset tab first, then an empty entry, then
				// the account's own names, then existing tabs, and finally "tmp".
				StringUtil tmp = new StringUtil( null, 0 );
				tmp.add( pageId_str );
				tmp.add( "" );
				tmp.Contains_nM( TwTabMngr.str_Timeline, StringUtil.opMode.AllElements );

				KjString kstr = new KjString( ev.Select1 );
				string daemon_scrn, nickName;
				// `Select1` is split at "(". The latter part, with ')' trimmed, is offered as
				// "@name", and the former part, trimmed, as a nickname. For "Alice (alice_w)" this
				// adds "@alice_w" and "Alice". The nickname is only added when the screen-name
				// part is non-empty.
				if ( kstr.DivideRev( "(", null ) ) {
					daemon_scrn	= kstr.DivLatter;
					if  ( ! string.IsNullOrEmpty( daemon_scrn ) ) {
						tmp.add( "@" + daemon_scrn.Trim( ')' ) );
						nickName		= kstr.DivFormer;
						if ( ! string.IsNullOrEmpty( nickName ) )
							tmp.add( nickName.Trim( KjString.SpChars ) );
					}
				}

				StringUtil option = _f1.targetTab_info( twGirlsForm.CTN_flags.CurrentAndClosed );
				if ( null != option ) {

					// Existing tabs, closed ones included, are offered, but any name starting with
					// `str_Search` is removed first, so search tabs never appear as choices.
					option.deleteALL_if( TwTabMngr.str_Search, StringUtil.cmpMode.Prefix );

					tmp.moveFrom( option );
				}
				tmp.add( "tmp" );

				form.set_selectList( 1 /*selectList_cnt*/, ref tmp, "Tab: 表示先のタブ名", false );
				form.P_FilenameCharConv[1] = 2;	// 日本語OK。抑制文字{ / : * ? " < > | }
				form.P_TrimChars[1]		= KjString.SpCrLfString;
				// A tab name may be at most 32 characters after trimming spaces, CR and LF.
				form.P_MaxLength[1]		= 32;
				KjInputForm.InputEndEventHandler eve2 = new KjInputForm.InputEndEventHandler( setAccountTabDialogEv );
				form.addEv_OnInputEnd( eve2 );
				form.Obligatory		= 1;
				form.TopLevel		= true;
			 
				// `UserStr0` carries the long name to `setAccountTabDialogEv`, which derives the
				// screen name from it again.
				form.UserStr0		= ev.Select1;
				form.HelpPage		= _f1.Env.HelpDir + @"\wt_accountTab.html";
				form.Show( _f1 );

				log( dbstr + KjString.str_End );
			} catch ( Exception e5 ) {
				eLog( dbstr + e5.ToString() );
			}
		}

		private void setAccountTabDialogEv( object s, InputEndEventArgs ev2 )
		{
			string dbstr = "[setAccountTabDialogEv]";
			try {
				log( dbstr + KjString.str_Enter );
				if ( ! ev2.result )
					return;

				string tab_str		= ev2.Select1;
				// `targetTab_checkReg` may rewrite `tab_str` through the ref parameter before it
				// is stored.
				_f1.targetTab_checkReg( ref tab_str, true );

				string longname		= ev2.UserStr0;
				string scrn_name	= ScreenNameFilter.convToScrname( longname );
				AccountContainer acc = _f1.MyAccounts.get_AccountContainer_alt( scrn_name, false );
				// If the account is unknown, the user is told and no mapping is registered.
				if ( null == acc ) {
					_f1.showUserMessage_direct( "!「" + longname + "」に対応するアカウントは登録されていません。",
						longname + ": Account NotFound", false );
					return;
				}

				string event_key = twGirlsForm.Cmd_Timeline + scrn_name;
				// Two places record the chosen tab. The event_key mapping is what `targetTab_get`
				// reads on the next dialog. `acc.DefaultTab` is the fallback used there and also
				// the tab `addFollow2_th` uses for automatic watches.
				_f1.targetTab_reg( event_key, tab_str );

				log( dbstr + " event_key=" + event_key + " pageId_str=" + tab_str );
				acc.DefaultTab = tab_str;

				// The message says only tweets received from now on go to the new tab; tweets
				// already received stay where they are.
				_f1.showUserMessage_direct( "アカウント「" + longname + "」の表示タブを「" + tab_str + "」に設定しました。" + KjString.CrLf
					 + KjString.CrLf
					 + "次の受信ツイートから、「" + tab_str + "」のタブに表示されます。" + KjString.CrLf
					 + KjString.CrLf
					 + "既に受信したツイートを他のタブに移動するには、メニューの「Tweet Tab」→「Move/Copy」→「ツイートを移動(Move)」から操作します。",
					longname + ": Set output tab \"" + tab_str + "\"", false );

			} catch {
				// nop
			}
		}

		//======================================
		// ブロック系
		private void blockUser_th(object[] prms)
		{
			string dbstr = "[blockUser_th]";
			try {
				log( dbstr + KjString.str_Enter );
				InputEndEventArgs endArgs = prms[0] as InputEndEventArgs;

				string longname = endArgs.Select1;
				// When `check1` equals 1, `longname` becomes null, and that null is what
				// `reportSpamWrapper_cft` receives in place of one account name. `addFollow2_th`
				// treats the same flag as "all accounts".
				if ( endArgs.check1 == 1 ) {
					longname		= null;
				}
				string scr_name = null;

				KjString kstr = new KjString( endArgs.Select3 );
				// If `NOZLS` is true for the entered text, the user is told no screen name was
				// given.
				if ( kstr.NOZLS ) {
					_f1.showUserMessage_cft( "!ScreenNameの指定がありません", "ScreenName NotFound.", false );
					return;
				}
				// An '@' is added when absent, so `getScreenName_fromString` always sees "@name".
				// Its result keeps that '@', which `Substring(1)` removes: "spam_bot" becomes
				// "@spam_bot" and then "spam_bot".
				if ( kstr.cIndexOf( '@' ) < 0 ) {
					kstr.prepend( "@" );
				}
				scr_name				= _f1.ScnFilter.getScreenName_fromString( kstr );
				if ( string.IsNullOrEmpty( scr_name ) ) {
					_f1.showUserMessage_cft( "!ScreenNameの指定が違います", "ScreenName NotFound: " + endArgs.Select3, false );
					return;
				}

				scr_name				= scr_name.Substring( 1 ); // drop @
				log( dbstr + " scr_name=" + scr_name );

				twReportSpam rpts = new twReportSpam( _f1 );
				StringUtil responses;
				// The first argument, false, selects blocking; `reportSpam_th` passes true to
				// report instead.
				string response		= rpts.reportSpamWrapper_cft( false, longname, scr_name, out responses );
				if ( twGirlsForm.DebugNow ) {
					log( dbstr + " reportSpam_cft() returned " + response );
					responses.dump( _log, dbstr );
				}
				// Only lines starting with `OK_PREFIX` + "@" are counted. Each is cut after '@'
				// and split at ":" into account name and details, and only the first line's
				// details are kept. Lines for acct1 then acct2 give `ok_list` "@acct1, @acct2" and
				// `ok_cnt` 2.
				if ( response.StartsWith( KjString.OK_PREFIX, StringComparison.Ordinal ) ) {
					string ok_list = "";
					int ok_cnt = 0;
					string details = "";
					string s0;
					while ( null != responses ) {
						// `getTop(true)` consumes `responses` from the top; the null return ends
						// the loop.
						s0 = responses.getTop( true );
						if ( null == s0 ) break;
						if ( s0.StartsWith( KjString.OK_PREFIX + "@", StringComparison.Ordinal ) ) {
							KjString kstr2 = new KjString( s0 );
							if ( kstr2.useLatter( '@' ) ) {
								if ( kstr2.Divide( ":", null ) ) {
									if ( details.Length < 1 ) {
										details = kstr2.DivLatter;
									}
									if ( ok_list.Length < 1 ) {
										ok_list	= "@" + kstr2.DivFormer;
									} else {
										ok_list	= ok_list + ", @" + kstr2.DivFormer;
									}
									ok_cnt++;
								}
							}
						}
					}
					// HTML entities in the details are converted before display.
					details				= HttpAccess.convHtmlmetaToString( details );
 
					KjFormClassNs.KjMessageBox.execBy_DLG( _f1, _f1.Env, "ok",
						"You blocked @" + scr_name,
						 ok_cnt + "件のアカウントで @" + scr_name + " をブロックしました。",
						"Details",
						 "ブロック元：" + ok_list + KjString.CrLf
						 + KjString.CrLf
						 + "ブロックされたユーザーの詳細:" + KjString.CrLf + details,
						null, PopupMessage.DispMode.Center_Caption, null );
				} else if ( response.StartsWith( KjString.NG_PREFIX, StringComparison.Ordinal ) ) {
					// An `NG_PREFIX` response gives a 20-second popup. A response with neither
					// prefix shows nothing at all.
					PopupMessage.execBy_DLG( _f1, scr_name + " のブロックができません。", 20, // 20sec
						PopupMessage.DispMode.TopRight_Caption, _f1.Env );
				}

				log( dbstr + KjString.str_End );
			} catch ( Exception e5 ) {
				// Exceptions are always logged, but shown only in debug mode.
				eLog( dbstr + e5.ToString() );
				if ( twGirlsForm.DebugNow ) {
					MessageBox.Show( this._f1, e5.ToString() );
				}
			}
		}

		//======================================
		// 通報系
		private void reportSpam_th(object[] prms)
		{
			string dbstr = "[reportSpam_th]";
			try {
				log( dbstr + KjString.str_Enter );
				InputEndEventArgs endArgs = prms[0] as InputEndEventArgs;

				string longname = endArgs.Select1;
				if ( endArgs.check1 == 1 ) {
					longname		= null;
				}
				string scr_name = null;

				KjString kstr = new KjString( endArgs.Select3 );
				if ( kstr.NOZLS ) {
					_f1.showUserMessage_cft( "!ScreenNameの指定がありません", "ScreenName NotFound.", false );
					return;
				}
				if ( kstr.cIndexOf( '@' ) < 0 ) {
					kstr.prepend( "@" );
				}
				scr_name				= _f1.ScnFilter.getScreenName_fromString( kstr );
				if ( string.IsNullOrEmpty( scr_name ) ) {
					_f1.showUserMessage_cft( "!ScreenNameの指定が違います", "ScreenName NotFound: " + endArgs.Select3, false );
					return;
				}

				scr_name				= scr_name.Substring( 1 ); // drop @
				log( dbstr + " scr_name=" + scr_name );

				twReportSpam rpts = new twReportSpam( _f1 );
				StringUtil responses;
				// True selects a spam report. The summary parsing below matches `blockUser_th`
				// line for line, so a change to the response format must be made in both methods.
				string response		= rpts.reportSpamWrapper_cft( true, longname, scr_name, out responses );
				if ( twGirlsForm.DebugNow ) {
					log( dbstr + " reportSpam_cft() returned " + response );
					responses.dump( _log, dbstr );
				}
				if ( response.StartsWith( KjString.OK_PREFIX, StringComparison.Ordinal ) ) {
					string ok_list = "";
					int ok_cnt = 0;
					string details = "";
					string s0;
					while ( null != responses ) {
						s0 = responses.getTop( true );
						if ( null == s0 ) break;
						if ( s0.StartsWith( KjString.OK_PREFIX + "@", StringComparison.Ordinal ) ) {
							KjString kstr2 = new KjString( s0 );
							if ( kstr2.useLatter( '@' ) ) {
								if ( kstr2.Divide( ":", null ) ) {
									if ( details.Length < 1 ) {
										details = kstr2.DivLatter;
									}
									if ( ok_list.Length < 1 ) {
										ok_list	= "@" + kstr2.DivFormer;
									} else {
										ok_list	= ok_list + ", @" + kstr2.DivFormer;
									}
									ok_cnt++;
								}
							}
						}
					}
					details				= HttpAccess.convHtmlmetaToString( details );
 
					KjFormClassNs.KjMessageBox.execBy_DLG( _f1, _f1.Env, "ok",
						"We reported " + scr_name + " as a spammer.",
						 ok_cnt + "件のアカウントで @" + scr_name + " をSpammerとして通報しました。",
						"Details",
						 "通報元：" + ok_list + KjString.CrLf
						 + KjString.CrLf
						 + "通報されたユーザーの詳細:" + KjString.CrLf + details,
						null, PopupMessage.DispMode.Center_Caption, null );
				} else if ( response.StartsWith( KjString.NG_PREFIX, StringComparison.Ordinal ) ) {
					// As with blocking, a response with neither prefix produces no message.
					PopupMessage.execBy_DLG( _f1, scr_name + " の通報ができません。", 20, // 20sec
						PopupMessage.DispMode.TopRight_Caption, _f1.Env );
				}

				log( dbstr + KjString.str_End );
			} catch ( Exception e5 ) {
				eLog( dbstr + e5.ToString() );
				if ( twGirlsForm.DebugNow ) {
					MessageBox.Show( this._f1, e5.ToString() );
				}
			}
		}

		//======================================
		// follow系
		private void addFollow_th(  object[] prms )
		{
			// Form経由でThreadに渡ってきた場合に必要となる setFont()用の遅延処理
			//   ダイアログボックスが前面に現れ、表示が完了するまで待ってから、操作開始
			try {
				Thread.Sleep( 100 );	//ダイアログ表示が完了するまで。
				InputEndEventArgs ev = prms[0] as InputEndEventArgs;

				// `execDlg_p1` passes only `ev` to `dlg_addFollowDialog`.
				_f1.execDlg_p1( new twGirlsForm.DLG_p1( dlg_addFollowDialog ), ev );
			} catch {
				// nop
			}
		}

		private void dlg_addFollowDialog( object _ev )
		{
			string dbstr = "[dlg_addFollowDialog]";
			try {
				log( dbstr + KjString.str_Enter );
				InputEndEventArgs ev = _ev as InputEndEventArgs;

				string heading	= "全アカウント";
				string heading2	= "All Accounts";
				// Unless `check1` is 1, the headings name the single chosen account instead of all
				// accounts.
				if ( 1 != ev.check1 ) {
					heading		= "アカウント「" + ev.Select1 + "」";
					heading2	= ev.Select1;
				}

				KjInputForm form = new KjInputForm( _f1.Left - 20, _f1.Top - 20,
					heading + "で、@" + ev.Select3 + " をフォローします。",
					"Follow @" + ev.Select3 + " by " + heading2, _f1.Env );
				form.HelpPage		= _f1.Env.HelpDir + @"\wt_follow_add.html";
				StringUtil tmp = new StringUtil( null, 0 );
				// `addFollow2_th` maps these labels by prefix: "Read/Write:" to 3, "Read:" to 1,
				// "Write:" to 2, and anything else, including "No:", to 0. Relabelling must keep
				// these prefixes.
				tmp.add( "Read/Write: 参照・更新" );
				tmp.add( "Read: 参照のみ" );
				tmp.add( "Write: 更新" );
				tmp.add( "No: 参照しない" );
				form.set_selectList( 1 /*selectList_cnt*/, ref tmp, /*title_parm*/
					"NG List: 「フォローNGリスト」の参照", true /*readOnly*/ );
				KjInputForm.InputEndEventHandler eve2 = new KjInputForm.InputEndEventHandler( dlg_addFollowDialogEv );
				form.addEv_OnInputEnd( eve2 );
				form.Obligatory		= 1;
				form.TopLevel		= true;

				// The original menu args travel as `UserObj`, so the worker still knows which
				// accounts and which target were chosen.
				form.UserObj		= ev;
				form.Show( _f1 );

				log( dbstr + KjString.str_End );
			} catch ( Exception e5 ) {
				eLog( dbstr + e5.ToString() );
			}
		}

		private void dlg_addFollowDialogEv( object s, InputEndEventArgs ev2 )
		{
			string dbstr = "[dlg_addFollowDialogEv]";
			try {
				log( dbstr + KjString.str_Enter );
				if ( ! ev2.result )
					return;
				Threader th0 = new Threader( new Threader.X( addFollow2_th ),
					new object[] { ev2 } );
				// The follow work runs on its own Threader with priority -1.
				th0.priority = -1;
				th0.go();

				log( dbstr + KjString.str_End );
			} catch ( Exception e5 ) {
				eLog( dbstr + e5.ToString() );
			}
		}

		private void addFollow2_th(  object[] prms )
		{
			string dbstr = "[addFollow2_th]";
			try {
				log( dbstr + KjString.str_Enter );

				string response;

				InputEndEventArgs ev2 = prms[0] as InputEndEventArgs;
				InputEndEventArgs _ev = ev2.UserObj as InputEndEventArgs;

				StringUtil ac_list = null;
				// With `check1` equal to 1, every long name is used. If that list is null, or in
				// single mode, the list holds only `Select1`.
				if ( 1 == _ev.check1 ) {
					ac_list			= _f1.MyAccounts.get_MyLongnameList();
				}
				if ( null == ac_list ) {
					ac_list			= new StringUtil( null, 0 );
					ac_list.add( _ev.Select1 );	// 選択されたひとつだけ。
				}


				// 相手のユーザー特定
				string target_scrn		= null;
				KjString kstr =  new KjString( _ev.Select3 );
				if ( kstr.NOZLS ) {
					_f1.showUserMessage_cft( "!ScreenNameの指定がありません", "ScreenName NotFound.", false );
					return;
				}
				if ( kstr.cIndexOf( '@' ) < 0 ) {
					kstr.prepend( "@" );
				}
				target_scrn				= _f1.ScnFilter.getScreenName_fromString( kstr );
				if ( string.IsNullOrEmpty( target_scrn ) ) {
					_f1.showUserMessage_cft( "!ScreenNameの指定が違います", "ScreenName NotFound: " + _ev.Select3, false );
					return;
				}
				target_scrn				= target_scrn.Substring( 1 ); // drop @
				log( dbstr + " scr_name=" + target_scrn );

				int follow_mode_specified = 0;
				if ( ev2.Select1.StartsWith( "Read/Write:", StringComparison.Ordinal ) ) {
					follow_mode_specified = 3;
				} else if ( ev2.Select1.StartsWith( "Read:", StringComparison.Ordinal ) ) {
					follow_mode_specified = 1;
				} else if ( ev2.Select1.StartsWith( "Write:", StringComparison.Ordinal ) ) {
					follow_mode_specified = 2;
				}

				// follow処理
				int ok_cnt				= 0;
				string ok_list			= "";
				string details			= "";
				string create_details	= null;
 
				string longname;
				Hashtable htbl			= new Hashtable();
				while ( null != ac_list ) {
					longname			= ac_list.getTop( true );
					if ( null == longname )
						break;
					// An unknown account gets a message and the loop moves on to the next one.
					AccountContainer acc = _f1.MyAccounts.get_AccountContainer_alt( longname, false );
					if ( null == acc ) {
						_f1.showUserMessage_cft( "!アカウント「" + longname + "」がありません", "Account NotFound: " + longname, false );
						continue;
					}

					int num_follow_alt = 0;
					// The account's current follower and friend counts are fetched and passed to
					// `friendships_create_wrapper`, which may update the friend count and
					// `num_follow_alt` through ref.
					twUsersShow aq_show = new twUsersShow( _f1, acc.ScreenName );
					int was_follower_cnt = aq_show.xml_FollowersCount;
					int was_friend_cnt = aq_show.xml_FriendsCount;
					Hashtable htbl8 = null;
					response = friendships_create_wrapper( acc,
						 target_scrn,
						 follow_mode_specified,
						 ref create_details,
						 null,
						 ref was_friend_cnt,
						 was_follower_cnt,
						 ref num_follow_alt,
						 MsgMode.Full
						,ref htbl8 );

					if ( twGirlsForm.DebugNow ) {
						log( dbstr + " friendships_create_wrapper() returned: " + response );
					}

					// Failures and `OK_PREFIX` + "AF:" responses are skipped: they are not
					// counted, saved or watched.
					if (  response.StartsWith( KjString.NG_PREFIX, StringComparison.Ordinal )	// ng
						|| response.StartsWith( KjString.OK_PREFIX + "AF:", StringComparison.Ordinal ) )		// already followed
						continue;

					// `details` is overwritten on each success, so the summary shows the last
					// account's details. Block and report keep the first one instead.
					details				= response;
					string tmpstr		= KjString.OK_PREFIX + "XML:";
					if ( details.StartsWith( tmpstr, StringComparison.Ordinal ) )
						details			= details.Substring( tmpstr.Length );
					ok_cnt++;
					if ( ok_list.Length < 1 ) {
						ok_list			= acc.ScreenName;
					} else {
						ok_list			= ok_list + ", " + acc.ScreenName;
					}

					// The account's next timeline fetch is scheduled for now.
					twGirlsForm.timeEv.set_nextTick_sync( twGirlsForm.Cmd_Timeline + acc.ScreenName, KjTime.Now );
					if ( 1 == ok_cnt ) {
						// The target is appended to "follow.scrnames.add" once per run, on the
						// first success only.
						_f1.Env.Reg.setAppend( "follow.scrnames.add", target_scrn, true, 64 );
					}

					getFollowStatus gfs = new getFollowStatus( _f1 );
					response = gfs.add_UserInfoFollowing( acc.ScreenName, target_scrn, details );
					if ( twGirlsForm.DebugNow ) {
						log( dbstr + " add_UserInfoFollowing(" + acc.ScreenName + ", " + target_scrn + ", resp) returned " + response );
					}

					// The account's follow data is saved after each account, not once at the end.
					response = acc.followNgUser_Save( true );
					if ( twGirlsForm.DebugNow ) {
						log( dbstr + " followNgUser_Save() returned " + response );
					}
					response = acc.followedTicks_Save( true );
					if ( twGirlsForm.DebugNow ) {
						log( dbstr + " followedTicks_Save() returned " + response );
					}

					// 自動watch
					if ( ! acc.MyTweetOnly ) {
						// `htbl` holds tabs already given a watch in this run, so accounts sharing
						// a `DefaultTab` add only one watch. Accounts with `MyTweetOnly` set get
						// none.
						if ( ! htbl.Contains( acc.DefaultTab ) ) {
							htbl[ acc.DefaultTab ] = null;
							string condstr = scrname_OnceForAll + target_scrn + ")";
							// For target "bob" the line is `#watch: scr_name="` followed by
							// `scrname_OnceForAll` and `bob)"`, then `tab="` plus the account's
							// `DefaultTab` and a closing quote, then `interval=999`.
							string e_line = "#watch: scr_name=\"" + condstr + "\" tab=\"" + acc.DefaultTab + "\" interval=999";
							response = _f1.add_watch( e_line, acc.ScreenName );
							if ( twGirlsForm.DebugNow ) {
								log( dbstr + " add_watch() returned " + response );
							}
						}
					}
				}

				// The summary is shown even when `ok_cnt` is 0, with an empty account list and
				// empty details.
				details				= HttpAccess.convHtmlmetaToString( details );
				KjFormClassNs.KjMessageBox.execBy_DLG( _f1, _f1.Env, "ok",
				"You followed " + target_scrn + " by " + ok_list,
				"@" + target_scrn + " を" + ok_cnt + "件のアカウントでフォローしました。",
				"Follow Info",
				target_scrn + " をfollowしたアカウント:" + ok_list + KjString.CrLf + KjString.CrLf + details,
				null, PopupMessage.DispMode.Center_Caption, null );

				log( dbstr + KjString.str_End );
			} catch ( Exception e5 ) {
				// Errors are always logged, but shown only in debug mode.
				eLog( dbstr + e5.ToString() );
				if ( twGirlsForm.DebugNow ) {
					MessageBox.Show( this._f1, e5.ToString() );
				}
			}
		}
	}
}
