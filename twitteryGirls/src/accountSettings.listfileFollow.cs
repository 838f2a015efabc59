/*
 * Handles three account actions that start from input dialogs: unfollowing a screen name from one
 * or every registered account, switching an account's timeline between its own tweets only and all
 * tweets with an optional retweet filter, and following the names listed in a text file. Each
 * action starts in a *_th method that receives the finished InputEndEventArgs in prms[0]. The
 * timeline and list-file actions then open a second KjInputForm, and its end-input event calls a
 * handler. Data passes between these steps through the form's UserStr0 and UserObj rather than
 * through class fields. Each method looks accounts up again in _f1.MyAccounts and catches its own
 * exceptions, most of them logging through eLog.
 */
namespace twitteryGirls {
	using System;
	using System.Collections;
	using System.Media;
	using System.Windows.Forms;
	using TorveNix;
	using KjFormClassNs;
	using KjTcpIp;
	using oAuthTwit;

	//+++++++++++++++++++
	// accountSettings..
	//+++++++++++++++++++

	public partial class accountSettings {



		////////////////////////////////////////////////////////////////////////
		//  unfollow
		//     あるアカウントを、指定アカウントからunfollowする。
		//    ( 外部スレッドから呼び出し可 )
		////////////////////////////////////////////////////////////////////////
		private void removeFollow2_th(object[] prms) {
			string		e = "[removeFollow2_th]";

			try {
			log(e+KjString.str_Enter);

			string	result;

			// 画面入力値の取得
			InputEndEventArgs		ev2 = prms[0] as InputEndEventArgs;
			// Select3 holds the screen name to unfollow; Select1 holds the single account to use
			// when check1 is not 1.
			string					unFollow_sName = ev2.Select3;

			// 解除に参照するアカウントリストの取得
			StringUtil	targetName = null;
			// When check1 equals 1, every registered account is tried; if that list is null, or
			// check1 has any other value, a one-item list with the Select1 account is built
			// instead, so the loop always has at least one name.
			if (ev2.check1 == 1) targetName = _f1.MyAccounts.get_MyLongnameList();
			if( targetName == null ) {
				targetName = new StringUtil(null);
				targetName.add( ev2.Select1 );
			}

			int			count = 0;
			string		sOk  = null;
			string		resultBuff = null;
			string		statusBuff = null;
			// getTop(true) takes the first name off the list on each pass, so the loop ends once
			// the list is empty; a missing account or oAuthTwitter only shows a message and moves
			// on to the next name.
			while(true) {
				string	longName = targetName.getTop(true);
				if( longName == null ) break;

				// 解除を行うアカウントコンテナを取得
				AccountContainer	ac = _f1.MyAccounts.get_AccountContainer_alt(longName, false);
				if (ac == null) {
					_f1.showUserMessage_cft("!アカウント「"+longName+"」がありません"
								,"Account NotFound: "+longName ,false); continue;
				}

				// 取得した oAuthTwitter
				oAuthTwitter	oat = ac.get_oAuthTwitter();
				if (oat == null) {
					_f1.showUserMessage_cft("!アカウント「"+longName+"」のoAuthTwitterがありません"
						,"oAuthTwitter NotFound: "+longName ,false); continue;
				}
				if( twGirlsForm.DebugNow ) log(e+" Got oAuthTwitter by "+longName);
	
				//-------------------------
				// unfollow 処理を行う
				//-------------------------
				result = unfollow( ac, unFollow_sName, true, true, ref statusBuff);

				// エラーならこのアカウントは飛ばす
				if (result.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
					// An NG result skips this account entirely: it is not counted, sOk keeps the
					// previous success, and its stored follow status is not deleted.
					log(e+" unfollow() returned "+result); continue;
				}

				// 処理結果
				sOk = result;

				// 既に解除済みでなければ解除件数に加える
				if( !result.StartsWith(KjString.OK_PREFIX+"AR:" ,StringComparison.Ordinal) ) {
					// Results starting with OK_PREFIX plus "AR:" are successes but are neither
					// counted nor listed; every other OK result adds the account to the
					// comma-separated resultBuff. Example: accounts A and B where B returns "AR:"
					// give count 1 and resultBuff "A".
					count++;
					if( resultBuff == null ) {
						resultBuff = ac.LongName;
					}
					else {
						resultBuff += ", " + ac.LongName;
					}
				}

				// F/ブロック状態情報の消去
				getFollowStatus		fS = new getFollowStatus(_f1);
				// Stored follow/block information for this account and the unfollowed name is
				// deleted for every account whose unfollow did not return NG, including the "AR:"
				// case.
				result = fS.del_UserInfoFollowing( ac.ScreenName, unFollow_sName );
				if (twGirlsForm.DebugNow) log(e+" del_UserInfoFollowing() returned "+result);

			} // while(true)

			//----------------
			// 処理終了報告
			//----------------
			if( count > 0 ) {
				// sOk is the result text of the last account that succeeded; it is converted from
				// HTML entities before it is shown below the account list.
				sOk = HttpAccess.convHtmlmetaToString(sOk);

				KjMessageBox.execBy_DLG(_f1 ,_f1.Env ,"ok" ,unFollow_sName+" is removed(unfollowed)"
						,unFollow_sName+" のフォローを外しました。("+count+"件)"
						,"Remove Info",
						"解除したアカウント:"+resultBuff+KjString.CrLf+KjString.CrLf+sOk
						,null ,PopupMessage.DispMode.Default ,null);
			}
			else {	// 0件の場合

				// エラーメッセージ表示
				PopupMessage.execBy_DLG(	// 呼出し時の引数
								 _f1
								,unFollow_sName + " を解除できるアカウントはありません。"
								,20	// 表示秒
								,PopupMessage.DispMode.Default
								,_f1.Env
				);
			}

			log(e+KjString.str_End);

			} catch(Exception ex) {
				// Any exception ends the whole run after logging, so accounts not yet reached are
				// never tried and no report appears.
				eLog(e + ex.ToString());
				return;
			}
		}





		////////////////////////////////////////////////////////////////////////
		//  timeline_myTweetOnly_th
		//     画面入力(ショートカット実行で入力)
		////////////////////////////////////////////////////////////////////////
		private void timeline_myTweetOnly_th(object[] prms) {
			try {

			// 画面入力値の取得
			InputEndEventArgs ev2 = prms[0] as InputEndEventArgs;
			// Only the account chosen in Select1 is passed to execDlg_p2 together with the dialog
			// method; exceptions here are swallowed and nothing is logged.
			string			longName = ev2.Select1;

			// 対話画面表示実行
			_f1.execDlg_p2(new twGirlsForm.DLG_p2(this.timelineMytweetOnlyDialog),
										longName, null);
			} catch {}
		}




		////////////////////////////////////////////////////////////////////////
		//  timelineMytweetOnlyDialog   (対話画面処理スレッド)
		////////////////////////////////////////////////////////////////////////
		private void timelineMytweetOnlyDialog(object o_longName ,object _dummy)
		{
			string	e = "[timelineMytweetOnlyDialog]";

			try {

			log(e+KjString.str_Enter);

			string	longName = o_longName as string;

			AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(longName, false);
			// An unknown account name ends the method with no dialog and no message.
			if( ac == null ) {
				return;
			}


			//------------------
			// 問合画面の作成
			//------------------
			string	message = "【"+ac.LongName+"】 TL表示の設定"
					+KjString.CrLf
					+" ※参照(Mentions)はこの設定に関係なく表示されます";

			KjInputForm	f2
					= new KjInputForm(_f1.Left +10,_f1.Top +10,
										message ," Get Timeline: "+longName,
										_f1.Env);

			StringUtil	select1;
			select1 = new StringUtil(null);
			// Both lists put the account's current setting first and mark it as current; the
			// handler reads only the "My:"/"ALL:" and "Yes:"/"No:" prefixes, so the text after
			// each prefix can change freely.
			if (ac.MyTweetOnly) {
			select1.add("My: 自ツイートのみ (現在の設定)");
			select1.add("ALL: 全て");
			} else {
			select1.add("ALL: 全て (現在の設定)");
			select1.add("My: 自ツイートのみ");
			}
			f2.set_selectList(1, ref select1, "Show TL: TLの表示設定 (Mentionはこの設定に関係なく表示)" ,true);

			// 「My」選択時はRT表示の項目を隠す
			f2.add_onChageAction(1, "^s:","My:", 2, "vis:off/");
			// Choosing an entry starting with "My:" hides item 2 and "ALL:" shows it again; with
			// own tweets only, the handler's message reports that retweets to the account are not
			// shown either.
			f2.add_onChageAction(1, "^s:","ALL:", 2, "vis:on/");

			// セレクトボックス
			StringUtil	select2;
			select2 = new StringUtil(null);
			if (ac.RTM_Enable) {
			select2.add("Yes: 表示する (現在の設定)");
			select2.add("No: 表示しない");
			} else {
			select2.add("No: 表示しない (現在の設定)");
			select2.add("Yes: 表示する");
			}
			f2.set_selectList(2, ref select2, "Show RT: "+ac.LongName+"宛のRT" ,true);

			// 終了時の処理
			KjInputForm.InputEndEventHandler	inputEnd = new KjInputForm.InputEndEventHandler(this.stopTimelineDialogEv);
			// stopTimelineDialogEv receives the entries when input ends; without this handler the
			// choices would not be applied.
			f2.addEv_OnInputEnd(inputEnd);

			// 入力必須
			f2.Obligatory = 1;	// 必須
			f2.TopLevel = true;

			// ユーザー変数退避
			f2.UserStr0 = longName;
			// UserStr0 carries the long name to the handler, which looks the account up again;
			// UserInt0 records whether own-tweets-only was on (1) or off (0) when the form opened.
			if (ac.MyTweetOnly) {
			f2.UserInt0 = 1;
			} else {
			f2.UserInt0 = 0;
			}

			// 表示
			f2.Show(_f1 as System.Windows.Forms.IWin32Window);

			log(e+KjString.str_End);

			} catch(Exception ex) {
			eLog(e+ex.ToString());
			}
		}


		////////////////////////////////////////////////////////////////////////
		//  stopTimelineDialog_Ev
		//    画面入力結果で処理を行う。
		////////////////////////////////////////////////////////////////////////
		private void stopTimelineDialogEv(object s, InputEndEventArgs ev2)
		{
			string	e = "[stopTimelineDialogEv]";

			try {

			log(e+KjString.str_Enter);

			// 戻り値にNGならキャンセルとして扱う。
			if(!ev2.result) return;
			// The account is looked up again from UserStr0; if none matches, the settings stay as
			// they were and no message appears.
			AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(ev2.UserStr0, false);
			if( ac == null ) {
				return;
			}

			// 表示を自ツイートのみ にするか
			bool	tweetOnly = false;
			// Any Select1 that does not start with "My:" means all tweets; each property is
			// written only when the new value differs from the current one.
			if (ev2.Select1.StartsWith("My:" ,StringComparison.Ordinal)) tweetOnly = true;
			if (ac.MyTweetOnly != tweetOnly) {
				ac.MyTweetOnly = tweetOnly;
			}

			// 宛のRTを表示するか
			bool	rtm = false;
			// If Select2 is null or empty, RTM_Enable keeps its value and rtm stays false for the
			// message below.
			if (!string.IsNullOrEmpty(ev2.Select2)) {
			if (ev2.Select2.StartsWith("Yes:" ,StringComparison.Ordinal)) rtm = true;
			if (ac.RTM_Enable != rtm) {
				ac.RTM_Enable = rtm;
			}
			}

			// メッセージ
			string	msg = "アカウント「"+ev2.UserStr0+"」のTL表示は ";
			if (tweetOnly) msg += "自ツイートのみ";
				else msg += "全ツイート";
			msg += " に設定されました。"+KjString.CrLf;
			// With own tweets only, the message says retweets to the account are hidden too,
			// whatever rtm is; otherwise it reports rtm.
			if (tweetOnly) {
				msg += "(※ "+ac.LongName+"宛のRTも表示されません)";
			} else {
				if (rtm) {
				msg += "("+ac.LongName+"宛のRTも表示されます)";
				} else {
				msg += ac.LongName+"宛のRTは表示されない設定です。";
				}
			}
			_f1.showUserMessage_direct(msg ,msg ,false);

			log(e+KjString.str_End);

			} catch(Exception ex) {
				eLog(e + ex.ToString());
				return;
			}

		}





		////////////////////////////////////////////////////////////////////////
		//  launch_addFollowsByListfileDialog_th
		//     リストファイルにある全てのスクリーン名にfollowする。
		//    (外部スレッドから呼出し)
		////////////////////////////////////////////////////////////////////////
		private void launch_addFollowsByListfileDialog_th(object[] prms) {
			string		e = "[launch_addFollowsByListfileDialog_th]";

			try {
				string result;

				// 画面入力値の取得
				InputEndEventArgs ev2 = prms[0] as InputEndEventArgs;
				// Select1 is the account whose user and follow information is fetched before the
				// dialog opens.
				string			longName = ev2.Select1;

				//---------------------------
				// ユーザー情報＆F/f情報取得
				//---------------------------
				Hashtable	info;
				twUsersShow	myInfo = null;
				result  = get_followInfo(
							longName	, null
							,true		, ref myInfo
							,0			, out info
							,true		,50);
																	log(
									e+" get_followInfo("+longName+") returned "+result
								);
				// An NG result from get_followInfo discards info, so the dialog and the follow run
				// receive a null table, while myInfo keeps whatever the call filled in.
				if (result.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) info = null;


				// 対話画面表示実行
				_f1.execDlg_p3(new twGirlsForm.DLG_p3(
										this.addFollowsByListfileDialog),
										longName, info, myInfo);

			} catch {}
		}


		////////////////////////////////////////////////////////////////////////
		//  addFollowsByListfileDialog   (対話画面処理スレッド)
		//   (okCancel 用)
		////////////////////////////////////////////////////////////////////////
		private void addFollowsByListfileDialog(object o_longName ,object _info
														,object _myInfo)
		{
			string	e = "[addFollowsByListfileDialog]";

		try {

			log(e+KjString.str_Enter);

			string				longName = o_longName as string;
			Hashtable			hashTable = _info as Hashtable;
			twUsersShow			myInfo = _myInfo as twUsersShow;

			AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(longName, false);
			if( ac == null ) {
				return;
			}

			//-----------------------------
			// フォローが踏み台モードか
			//-----------------------------
			int		wait = ac.AddLimitAtOnce_getWaitMin();
			// A positive wait from AddLimitAtOnce_getWaitMin means the account is still inside the
			// interval since its last follow additions; the user is told how many minutes remain,
			// and no dialog opens.
			if( wait > 0 ) {
				_f1.showUserMessage_cft(	"!【"+ac.LongName+"】 前回のfollow追加から間隔をあける必要があります。"
										+wait+"分ほどお待ち下さい。"
									,				ac.LongName+": Add At Once Limit (6h), Wait "+wait+"[min]" ,true);
				return;
			}

			//------------------------
			// 本日のfollow件数確認
			//------------------------
			string		stopMsg = null;

			// Today's follow count for the screen name is compared with the account's daily limit;
			// at or above that limit, the dialog is not shown.
			if (_f1.FollowToday.ReadCount_followToday(ac.ScreenName ,ref stopMsg)
						>= ac.AutoMaintenance_addLimitPerDay) {
				if (twGirlsForm.DebugNow) log(e+" DayLimit for @"+ac.ScreenName+" count="+_f1.FollowToday.ReadCount_followToday(ac.ScreenName ,ref stopMsg));

				_f1.showUserMessage_cft(	"【"+ac.LongName+"】 １日でfollowできる件数の制限値 "
														+ac.AutoMaintenance_addLimitPerDay+"件 に達しています。"
									,	ac.LongName+": following DayLimit (" + ac.AutoMaintenance_addLimitPerDay
																+")" ,false);
				return;
			}

			//------------------------
			// 画面表示の準備 1/5
			//------------------------
			// 最大値
			int		countMax;
			// FollowableCount sets the upper bound of the Count item. A negative value is treated
			// as an error code, and an Api_RateLimitRemaining of "0" separates the API-limit case
			// from other server failures.
			countMax = myInfo.FollowableCount;
			if( countMax < 0 ) {
				if( myInfo.Api_RateLimitRemaining != null
									&& myInfo.Api_RateLimitRemaining.Equals("0", StringComparison.Ordinal) ) {
					MessageBox.Show(_f1,
						"API制限に達しています。この機能はしばらく使用できません。(Code="+countMax+")");
				}
				else {
					MessageBox.Show(_f1,
						"サーバアクセスが正しく終了しませんでした。しばらく後でご利用ください。(Code="+countMax+")");
				}
				return;
			}
			// A value of 0 is raised to 1 so that the range 1..countMax stays valid.
			if( countMax < 1 ) countMax = 1;

			// 最大値を日付フォローリミットに合わせる
			if( countMax > ac.AutoMaintenance_addLimitPerDay ) {
				// If the followable count exceeds the daily limit, the bound becomes the daily
				// limit. Example: FollowableCount 500 with a daily limit of 400 gives 400, while a
				// count of 300 under the same limit stays 300.
				countMax = ac.AutoMaintenance_addLimitPerDay;
			}

			// デバッグ時は最大値を固定
			if(twGirlsForm.DebugNow) countMax = 100;

			// 画面説明文文字列
			string		sMessage = "【Move-On Tool】 リストファイル(１行１ユーザー)のユーザーをfollowに追加します。"
							+"(最大"+countMax+"件)"
							+KjString.CrLf
							+"※現在"
							+myInfo.xml_FriendsCount+"人をフォロー中、"
							+myInfo.xml_FollowersCount+"人からフォローされています";

			// ファイルを開く時の初期ディレクトリを取得
			TorveNix.StringUtil	desktopDir = _f1.Env.Reg.getValues("follow.add_by_listfile");

			//------------------
			// 問合画面の作成
			//		 1リストファイル
			//		 2登録件数
			//		 3フォローNGリストの参照
			//------------------
			KjFormClassNs.KjInputForm	f2 = new KjFormClassNs.KjInputForm(
									_f1.Left+10 ,_f1.Top+10
									,sMessage ,"[Move-On Tool] Add follows: "+longName
									,_f1.Env);

			// ファイル名と初期ディレクトリ
			StringUtil	files;
			files = new StringUtil(null);
			// The first entry is an empty file name; the file names remembered under
			// "follow.add_by_listfile", which the follow run appends to, are moved in after it.
			files.add(""); // ファイル名
			// 初期ディレクトリ
			if( desktopDir != null ) files.moveFrom(desktopDir);

			//---------------
			// リストファイル
			//---------------
			f2.set_selectList(1, ref files, "ListFile: ユーザー名一覧ファイル" ,false);

			// "..." の挙動
			f2.set_browseMode(1, 'f', KjDir.DesktopDirectory);
			f2.set_fileFilter(1, "ユーザー名一覧ファイル", "txt,text");
			f2.set_fileFilter(1, "All files", "*");

			//-----------
			// 連続回数
			//-----------
			StringUtil	intSelect;
			intSelect = new StringUtil(null);
			// The Count choices are the preset steps that do not exceed countMax, followed by "1",
			// which is always present. Example: countMax 45 gives 10, 20, 30, 40 and 1.
			if( countMax >=  10 ) intSelect.add( "10");
			if( countMax >=  20 ) intSelect.add( "20");
			if( countMax >=  30 ) intSelect.add( "30");
			if( countMax >=  40 ) intSelect.add( "40");
			if( countMax >=  50 ) intSelect.add( "50");
			if( countMax >=  60 ) intSelect.add( "60");
			if( countMax >=  70 ) intSelect.add( "70");
			if( countMax >=  80 ) intSelect.add( "80");
			if( countMax >=  90 ) intSelect.add( "90");
			if( countMax >= 100 ) intSelect.add("100");
			if( countMax >= 150 ) intSelect.add("150");
			if( countMax >= 200 ) intSelect.add("200");
			intSelect.add("1");
			f2.set_selectList(2, ref intSelect, "Count: 登録件数 (1～"+countMax+")" ,false);
			f2.P_TrimChars[2] = KjString.SpCrLfString;
			f2.P_TailChars[2] = KjString.SpCrLfString;
			f2.set_ImeMode(2, System.Windows.Forms.ImeMode.Off);
			// The entry is trimmed of spaces and line breaks, the IME is turned off, and
			// set_intRange makes the form hold the value between 1 and countMax.
			f2.set_intRange(2, 1, countMax);

			//---------------------------
			// NG User 参照
			//---------------------------
			StringUtil	select3;
			select3 = new StringUtil(null);
			select3.add("Read/Write: 参照・更新");
			select3.add("Read: 参照のみ");
			select3.add("Write: 更新");
			select3.add("No: 参照しない");
			f2.set_selectList(3, ref select3 ,"NG List: 「フォローNGリスト」の参照" ,true);

			//---------------------------
			// 正常時の処理
			//---------------------------
			// 終了時の処理
			KjInputForm.InputEndEventHandler	inputEnd
							= new KjFormClassNs.KjInputForm.InputEndEventHandler(this.addFollowsByListfileDialogEv);
			f2.addEv_OnInputEnd(inputEnd);

			// Obligatory is a bit mask of required items: 1, 2 and 4 mark items 1 to 3.
			f2.Obligatory= 1+2+4;	// 1～3は必須
			f2.TopLevel = true;

			// ユーザー変数退避
			f2.UserStr0 = longName;

			// ユーザー変数退避
			object[]	objs = new object[2];
			// The follow-info table and myInfo travel to the run inside UserObj as a two-element
			// array in this order; addFollowsByListfile_th reads them back by the same indexes.
			objs[0] = hashTable;
			objs[1] = myInfo;
			f2.UserObj = objs;

			// 表示
			f2.Show(_f1 as System.Windows.Forms.IWin32Window);

			log(e+KjString.str_End);

			} catch(Exception ex) {
				eLog(e + ex.ToString());
				return;
			}
		}

		////////////////////////////////////////////////////////////////////////
		//  addFollowsByListfileDialogEv
		// 画面入力結果で処理を行う：入力結果をチェック
		////////////////////////////////////////////////////////////////////////
		private void addFollowsByListfileDialogEv(object s, InputEndEventArgs ev2)
		{
			string	e = "[addFollowsByListfileDialogEv]";

			try {

			log(e+KjString.str_Enter);

			// 戻り値にNGならキャンセルとして扱う。
			if(!ev2.result) return;

			// The follow run is handed to Threader with the event arguments, so the file is
			// processed outside this end-input handler.
			Threader	th = new Threader(new TorveNix.Threader.X(addFollowsByListfile_th), new object[] { ev2 });
			th.priority = -1;
			th.go();

			log(e+KjString.str_End);

			} catch(Exception ex) {
				eLog(e + ex.ToString());
				return;
			}

		}


		////////////////////////////////////////////////////////////////////////
		//  addFollowsByListfile_th    (addFollow処理)
		////////////////////////////////////////////////////////////////////////
		private void addFollowsByListfile_th(object[] prms) {
		string	e = "[addFollowsByListfile_th]";

		try {

			if( twGirlsForm.DebugNow ) log(e+KjString.str_Enter);

			string		result;
			string		msg;

			// 画面入力値の取得
			InputEndEventArgs ev2 = prms[0] as InputEndEventArgs;
			string		longName = ev2.UserStr0;

			// loginName
			AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(longName, false);
			if( ac == null ) {
				return;
			}
			string loginName = ScreenNameFilter.convToScrname(longName);

			string			fileName = ev2.Select1;

			object[]		objs = ev2.UserObj as object[];
			Hashtable		hashTable = objs[0] as Hashtable;
			twUsersShow		myInfo = objs[1] as twUsersShow;

			int		useMode = 0;
			// useMode maps Read/Write to 3, Read to 1, Write to 2 and No to 0, so 3 is the sum of
			// the Read and Write values; it goes to friendships_create_wrapper unchanged.
			if (ev2.Select3.StartsWith("Read/Write:" ,StringComparison.Ordinal) ) useMode = 3;
				else if (ev2.Select3.StartsWith("Read:" ,StringComparison.Ordinal) ) useMode = 1;
				else if (ev2.Select3.StartsWith("Write:" ,StringComparison.Ordinal) ) useMode = 2;

			// 取得件数
			int			limit = 20;
			// limit starts at 20 and takes the number chosen in Count; anything above 200 is cut
			// to 200.
			KjString.convToInteger32(ev2.Select2, ref limit);
			if( limit > 200 ) limit = 200;

			// 20件以上の場合はオリジナルのApp-Keyが揃っていないとならない
			if( limit >= 20 && !ac.hasOriginalClientKeys() ) {
				_f1.showUserMessage_cft(	 "!【"+ac.LongName+"】 このアカウントはオリジナルのアプリケーションキーを持っていません。"
										+KjString.CrLf
										+"20件以上のフォローを行う場合はオリジナルのアプリケーションキーが必要です。"
									,			ac.LongName+": Error, No Original App-Keys" ,false);
				_f1.Env.execWebApp(_f1.Env.HelpDir+"\\wt_loginNew_appNew.html");
				return;
			}

			//---------------------------
			// ファイルからユーザー登録
			//---------------------------
			KjLog			kjLog = new KjLog(fileName ,false);
			// The list file is read as UTF-8. A failed read returns; getTop(false) only looks at
			// the first entry without taking it off, so that entry is handled like the others.
			StringUtil		lines = kjLog.readFile(null, false, "UTF-8");
			if( lines == null ) return;
			lines.getTop(false);

			// ファイルが空ならなにもしない
			if( lines.Length < 1 ) return;

			// 取得済みユーザー情報が無ければ取得する
			if (myInfo == null) {
				// If the dialog step brought no user info, it is fetched now; its follower count
				// and current friend count are passed to the wrapper, which updates
				// countFriendsBefore through ref.
				myInfo = new twUsersShow(_f1, ac.ScreenName);
			}
			int	countFollowersMax = myInfo.xml_FollowersCount;
			int	countFriendsBefore = myInfo.xml_FriendsCount;

			// フォローNGを消去する為の記憶用
			Hashtable		hashRemove = new Hashtable(); // 記録用
			// limitedUser starts as null and is passed by ref to every wrapper call, so whatever
			// the wrapper sets carries over to the following names.
			Hashtable		limitedUser = null;

			// rate limit検知
			int		cntAll = 0;
			bool	rate_limit = false;
			bool	maxInfo = false;
			string			countMsg = null;
			int				countAll = 0;
			KjString		name;
			while( lines != null ) {

				// ユーザーリストから名前を取得する
				name = lines.getTop_asKjString(true, false);
				if( name == null ) break;
				// Lines failing not_NOZLS are skipped, as are lines that start with '#' or '/'.
				if( !name.not_NOZLS ) continue;
				if (name[0] == '#' || name[0] == '/') continue;
				// The line is trimmed, cut at the first character found in TrimCharsForScrname,
				// and trimmed again, so only the leading token is used; results shorter than 3
				// characters are dropped.
				name.Trim(null, ScreenNameFilter.TrimCharsForScrname);
				result = name.substringUntil(0, ScreenNameFilter.TrimCharsForScrname, null ,true);
				name.String = result;
				name.Trim(null, ScreenNameFilter.TrimCharsForScrname);
				if (name.Length < 3) continue;

				//-----------------------------
				// friendships_createで登録
				//-----------------------------
				result = friendships_create_wrapper(
										ac ,name.String ,useMode ,ref countMsg
										,hashTable ,ref countFriendsBefore ,countFollowersMax
										,ref countAll ,accountSettings.MsgMode.NgListMsg
																	,ref limitedUser );
				if( twGirlsForm.DebugNow ) log(e+" friendships_create_wrapper() returned "+result);

				// エラーなら、レート制限の確認を行う
				if( result.StartsWith(KjString.NG_PREFIX+"401:", StringComparison.Ordinal) ) {
					// A result starting with NG plus "401:" sets rate_limit, which ends the loop
					// after this name has been counted and recorded.
					rate_limit = true;
				}
				// F/上限に達している
				if( result.StartsWith(KjString.NG_PREFIX+"MAX:", StringComparison.Ordinal) ) {
					// NG plus "MAX:" ends the loop at once, before cntAll is raised and before the
					// name is recorded as NG.
					maxInfo = true;
				}

				// 追加上限に達していれば終了
				if( maxInfo ) break;
				// cntAll counts the names tried, while countAll is maintained by the wrapper
				// through ref; once countAll reaches limit, the run ends.
				cntAll ++;

				// エラーならNG情報チェック・エラー情報記録
				if( result.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) ) {
					// Every NG result adds the name as a key in hashRemove, so a repeated name
					// appears once; the keys are listed as NG Accounts in the report.
					hashRemove[name.String] = null;	// 処理不可能な名前の記録
				}

				// 指定件数に達したか、レート制限なら終了
				if( countAll >= limit || rate_limit ) break;

			} // while( lines != null )

			//--------------------
			// 結果報告
			//--------------------

			// 成功数の報告
			if( countAll > 0 ) {
				// 50件以上のfollow時はタイマー設定
				if( countAll >= 50 ) {
					// A batch of 50 or more records the current time in AddLimitAtOnceTicks on the
					// account.
					ac.AddLimitAtOnceTicks = KjTime.Now;
				}

				// リストファイルの記録
				_f1.Env.Reg.setAppend("follow.add_by_listfile", fileName, true
											, 64);

				// The file name has just been remembered under the key the dialog reads to fill
				// its list; the report gives the names tried, the follows added and the friend
				// count after the run.
				result = "アカウント「"+longName+"」にフォローを "+cntAll
								+"件中 "+countAll
								+"件 追加しました。(現在のfollow数合計："+countFriendsBefore+"件)";
				if( maxInfo ) result += KjString.CrLf+"(※追加上限に達して終了しました)";
				msg = result;
				if( hashRemove.Count > 0 ) {
					msg += KjString.CrLf+KjString.CrLf+"NG Accounts: ";
					int		i = 0;
					foreach( object key in hashRemove.Keys ) {
						string	ngName = key as string;
						if( i>0 ) msg += ", ";
						msg += ngName;
						i++;
					}
				}
				_f1.showUserMessage_cft( msg ,result ,false);
			}
			else {
				// With no follows added, the same NG list is appended, and maxInfo means the limit
				// had already been reached before anything was added.
				result = "アカウント「"+longName+"」に追加されたフォローはありません。"
								+"(現在のfollow数合計："+countFriendsBefore+"件)";
				if( maxInfo ) result += KjString.CrLf+"(※既に追加上限に達しています)";
				msg = result;
				if( hashRemove.Count > 0 ) {
					msg += KjString.CrLf+KjString.CrLf+"NG Accounts: ";
					int		i = 0;
					foreach( object key in hashRemove.Keys ) {
						string	ngName = key as string;
						if( i>0 ) msg += ", ";
						msg += ngName;
						i++;
					}
				}
				_f1.showUserMessage_cft( msg ,result ,false);
			}

			// f/NGList保存
			result = ac.followNgUser_Save(true);
			// The follow NG list and the followed-times list are saved after every run that
			// reached the loop, whether or not anything was added; their results are only logged.
			log(e+" followNgUser_Save() returned "+result);

			// 追加済みリスト保存
			result = ac.followedTicks_Save(true);
			log(e+" followedTicks_Save() returned "+result);


			if( twGirlsForm.DebugNow ) log(e+KjString.str_End);


		} catch( Exception ex ) {
			// An exception ends the run without saving the NG list or the followed times and
			// without any report.
			eLog(e + ex.ToString());
			return;
		}
		}

	} // クラスEnd
}
