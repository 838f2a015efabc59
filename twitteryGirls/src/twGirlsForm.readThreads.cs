/*
 * Runs the form's long-lived background readers. read_th waits for the window, picks which client
 * keys to use by comparing the stored pair with a fresh online update, and re-authorises every
 * account when the keys change. It then loads the cached timeline and saved tabs and searches,
 * starts three more worker threads, and loops, dispatching matured timer events by command prefix.
 * read2_th drains a second event queue for search commands only. Both loops run while
 * read_ths_active is true, pause while their own online flag is false, and set their end flag on a
 * normal exit. appLogin_byCurrentClientKeys re-authorises a single account with its own stored
 * keys.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using TorveNix;
using KjTemporaryTableNs;
using KjTcpIp;
using KjFormClassNs;

namespace twitteryGirls
{
	public partial class twGirlsForm : Form
	{
		#region read_th - 監視スレッド

		/// <summary>
		/// タイマ終了を検出して、各処理を実行する長期間スレッド
		/// </summary>
		void read_th()
		{
			// funcName prefixes every log line so entries from this thread can be told apart from
			// the other reader threads.
			string funcName = "[read_th]";
			try
			{
				log(funcName + KjString.str_Enter);

				// Polls every 50 ms until the form's window handle exists, so the form is created
				// before the first status message below is shown on it.
				while (IsHandleCreated == false)
					Thread.Sleep(50);
				Thread.Sleep(25);

				showUserMessage_cft(null, "Tweet Client: 準備中…");

				// ここから、クレデンシャル操作

				string				ret;

				string				appKey_orig;
				string				appSecret_orig;
				UpdateKeys	uk = new UpdateKeys(this);

				if (DebugNow)
				{
					// SourceはEncode済
					if (uk.encodeOnlineKey())
						showUserMessage_cft(funcName + " .src is Encoded", funcName, true);
				}

				string			pre_key = null;	
				string			pre_msec = null;
				// The stored key pair is read before Update() so the two can be compared later;
				// preRet starting with the OK prefix is what marks pre_key and pre_msec as usable.
				string			preRet = uk.get_currentKey(ref pre_key, ref pre_msec);
				log(funcName + " uk.get_currentKey() returned " + preRet);

				// ret reports whether fresh keys were obtained; on success appKey_orig and
				// appSecret_orig hold them and are used both for the client and for re-authorising
				// accounts.
				ret = uk.Update(out appKey_orig, out appSecret_orig);
				log(funcName + " uk.Update() returned " + ret);

				// Decision table: Update NG with the "AC:" sub-prefix uses the previous keys if
				// they were read OK, else keeps the current TW_consumerkey; any other NG keeps the
				// current keys if preRet is NG, else the previous ones; OK with keys equal to the
				// previous pair reuses them without re-login; otherwise the new keys are adopted
				// and every account is re-authorised.
				if (ret.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) == true)
				{
					if (ret.StartsWith(KjString.NG_PREFIX + "AC:", StringComparison.Ordinal) == true)
					{
						// 自アカウント関連の問題
						if (preRet.StartsWith(KjString.OK_PREFIX, StringComparison.Ordinal))
						{
							TW_consumerkey = pre_key;
							TW_consumersecret = pre_msec;
							showUserMessage_cft(null, "Tweet Client: Already Checked. (use previous keys.)");
						}
						else
						{
							// TW_consumerkey and TW_consumersecret are not assigned on this path,
							// so whatever they already held stays in use.
							showUserMessage_cft(null, "Tweet Client: Already Checked. (use default keys.)");
						}
					}
					else if (preRet.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) == true)
					{
						// デフォルトキーに設定する
						showUserMessage_cft(null, "Tweet Client: Use default keys. (cannot get latest keys.)");
					}
					else
					{
						// Reached for any preRet not starting with the NG prefix, so a stored pair
						// is taken whenever one was read.
						TW_consumerkey = pre_key;
						TW_consumersecret = pre_msec;
						showUserMessage_cft(null, "Tweet Client: Use previous keys. (cannot get latest keys.)");
					}
				}
				else
				{
					// Because of the && order, the Equals calls are reached only after preRet
					// reported OK.
					if (preRet.StartsWith(KjString.OK_PREFIX, StringComparison.Ordinal)
						&& pre_key.Equals(appKey_orig)
						&& pre_msec.Equals(appSecret_orig))
					{
						TW_consumerkey = pre_key;
						TW_consumersecret = pre_msec;
						showUserMessage_cft(null, "Tweet Client: Use previous keys. (has been got latest keys already.)");
					}
					else
					{
						// 取得したOnline key ⇒ new key
						TW_consumerkey = appKey_orig;
						TW_consumersecret = appSecret_orig;
						showUserMessage_cft(null, "Tweet Client: Got latest client keys.");

						showUserMessage_cft(null, "Tweet Client: Updating client keys of each client...");
						// A null name list is replaced by an empty one so collectAccountInfo
						// always receives an instance; it takes the list by ref and may add to it.
						StringUtil	userList_name = MyAccounts.get_MyLongnameList();
						if (userList_name == null)
						{
							userList_name = new StringUtil(null, 0);
						}
						powerRetweet.collectAccountInfo(this, ref userList_name);

						if (userList_name != null && userList_name.Length >= 1)
						{
							// getTop(true) is called until it yields null or empty, so the loop
							// ends only when the list is exhausted.
							while(true)
							{
								string		acLongname;
								acLongname = userList_name.getTop(true);
								if (string.IsNullOrEmpty(acLongname) == true)
								{
									break;
								}
								AccountContainer	tAc = MyAccounts.get_AccountContainer_alt(acLongname, false);
								// This while is a breakable block: every path ends in break, so
								// each account is handled at most once, and accounts with imported
								// client keys keep them.
								while (tAc != null)
								{
									if (tAc.hasOriginalClientKeys() == true)
									{
										showUserMessage_cft(null, tAc.LongName + ": has imported client keys");
										break;
									}

									oAuthTwit.oAuthTwitter			_oaTwitter;
									System.Collections.Specialized.NameValueCollection		_nvC;
									// Logs in with the account's user id and stored credential
									// against the new app keys; an NG reply leaves the account
									// untouched and moves on to the next name.
									string	ret3 = getToken_appLogin_cft(tAc.UserId, tAc.Wssap,
										appKey_orig, appSecret_orig, out _oaTwitter, out _nvC);
									log(funcName + " getToken_appLogin_cft() returned " + ret3);
									if (ret3.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) == true)
									{
										log(funcName + " New App Keys: " + appKey_orig + " / " + 
											"***" + " ⇒ ERROR, " + ret3 + KjString.CrLf);

										showUserMessage_cft("!最新Client Keyでの登録でエラーです", tAc.LongName + ": oAuth token error");
										break;	// while
									}
									// Token and secret come from the name-value reply; if either
									// is missing or empty the account is left unchanged.
									string	oToken =_nvC["oauth_token"];
									string	oSec = _nvC["oauth_token_secret"];
									log(funcName + " oauth_token=" + oToken
										+ " oauth_token_secret=***");
									if (string.IsNullOrEmpty(oToken) == true
										|| string.IsNullOrEmpty(oSec) == true)
									{
										log(funcName + " New App Keys: " + appKey_orig + " / " + 
											"***" + " ⇒ SERVER REPLY ERROR" + KjString.CrLf);

										showUserMessage_cft("!oAuth token の取得でエラーです", tAc.LongName + ": oAuth token error");
										break;	// while
									}

									// The account gets both the new token and the new client keys,
									// so later requests for it use the adopted pair.
									tAc.oAuthToken_set(oToken, oSec);
									tAc.set_cKeys(appKey_orig, appSecret_orig, true);

									log(funcName + " New App Keys: " + appKey_orig + " / " + 
										"***" + " (oauth_token=" + oToken + ")" + KjString.CrLf);

									showUserMessage_cft(null, tAc.LongName + ": Updated client keys");
									break;	// while
								}
							}	// while
						}	// if
					}
				}

				// By here TW_consumerkey holds the new, previous or unchanged key according to the
				// table above.
				log(funcName + " Latest cKey/cSec: " + TW_consumerkey +
					" / ***");	
				showUserMessage_cft(null, "Tweet Client: 準備完了");
				// With no registered account the help page opens instead, and enableTopMenu(true)
				// is not called.
				if (AccountIsEmpty() == true)
				{
					showUserMessage_cft(
						  "Welcome to The World of Witches!"
						+ KjString.CrLf + KjString.CrLf 
						+ "『ウイッチズ・ツイート』へのアカウント登録はメニューから 「My Account」→「新規ログイン(Login New)」 を選択します。"
						+ KjString.CrLf + KjString.CrLf
						+ "Welcome to The World of Witches,"
						+ KjString.CrLf + "Hear now the Words of the Witches,"
						+ KjString.CrLf + "The secrets we hid in the tweet!",
						"Welcome to the World of Witches!: メニューの \"My Account\" → \"Login New\" で新規ログインしてください。");
					Env.execWebApp(Env.HelpDir + "\\wt_howtouse.html");
				}
				else
				{
					enableTopMenu(true);
				}
				// --

				// 各アカウントのForm作成、ツイート読み込み雛形用意
				twDataSet = new StatusDataSet(this, _log);
				ScnFilter.load_tabFilter(1);
				
				// キャッシュ読み込み
				//		タブ名からキャッシュファイル名を生成
				string	cashfname = twDataSet.fname_tabCache(TwTabMngr.str_Timeline);
				twDataSet.read_xml_dSet(1, cashfname);
				dGridView_Bind(1, "(" + cashfname + ")");

				bool	isCreated;
				// A search tab is ensured to exist; a null result is only logged and startup
				// continues.
				if (twDataSet.getOrCreate_TwTab_cft(TwTabMngr.str_Search, false, out isCreated) == null)
					eLog(funcName + " twDataSet.getOrCreate_TwTab_cft(" + TwTabMngr.str_Search 
						+ ", ...) returned null");

				// (すでにTLバインド終了している)
				// 保存してた*タブ文字列名*をタブ欄に追加
				twDataSet.load_savedTabs();

				// 保存してた*検索ワード*でクエリー実行
				add_search_atStartup();



				// 新規ワードをいちいち探してられないので、ここでスレッド新規起動
				Thread			read_th_2;
				// The three helper threads are background threads, so they do not keep the process
				// alive once the foreground threads end.
				read_th_2 = new Thread(new ThreadStart(read2_th));		// @read2
				read_th_2.IsBackground = true;	// 親スレッドが死ぬとき的にしたいため、親スレッドに紐付ける
				read_th_2.Start();

				Thread			read_th_3;
				read_th_3 = new Thread(new ThreadStart(read3_th));		// @read3
				read_th_3.IsBackground = true;	// 親スレッドが死ぬとき的にしたいため、親スレッドに紐付ける
				read_th_3.Start();

				Thread			read_th_4;
				read_th_4 = new Thread(new ThreadStart(read4_th));		// @read4
				read_th_4.IsBackground = true;	// 親スレッドが死ぬとき的にしたいため、親スレッドに紐付ける
				read_th_4.Start();

				// --

				int			rc_init = postBot_Init();
				// postBot_Init's return code is only logged, and only in debug mode.
				if (DebugNow)
					log(funcName + " postBot_Init() returned " + rc_init);


				// --

				while (read_ths_active == true)
				{
					if (DebugNow == true)
						log(funcName + " Looping...");

					// Each pass takes the matured events from timeEv as one list and drains it;
					// before each event the thread waits in 500 ms steps while read1_th_online is
					// false, leaving at once when read_ths_active drops.
					StringUtil	evlog = timeEv.getMaturedEvent_sync(true);
					while (evlog != null)
					{
						while (read1_th_online == false)
						{
							if (DebugNow == true)
								log(funcName + " OFFLINE");

							Thread.Sleep(500);
							if (read_ths_active == false)
							{
								break;
							}
						}
						if (read_ths_active == false)
						{
							break;
						}

						// For timeline, DM, DM-all and mentions-all events, when useLatter(':')
						// succeeds its String becomes the account long name; otherwise the whole
						// event text is used as the name.
						string		evten = evlog.getTop(true);
						if (evten == null)
							break;

						if (read_ths_active == false)
						{
							break;
						}

						if (DebugNow == true)
							log(funcName + " Matured: " + evten);

						// bDone marks events fully handled by a helper call, so none of the fetch
						// blocks below run for them.
						bool			bDone = false;
						string			acLongname = evten;

						// Prefixes are tested in this order with ordinal StartsWith, and the first
						// match decides which branch runs.
						if (evten.StartsWith(Cmd_Timeline, StringComparison.Ordinal) == true)
						{
							KjString				evString = new KjString(evten);
							if (evString.useLatter(':') == true)
							{
								acLongname = evString.String;
							}

						}
						else if (evten.StartsWith(Cmd_DM, StringComparison.Ordinal) == true)
						{
							KjString			evString = new KjString(evten);
							if (evString.useLatter(':') == true)
							{
								acLongname = evString.String;
							}
						}
						else if (evten.StartsWith(Cmd_DMALL, StringComparison.Ordinal) == true)
						{
							KjString		evString = new KjString(evten);
							if (evString.useLatter(':') == true)
							{
								acLongname = evString.String;
							}
						}
						else if (evten.StartsWith(Cmd_Search, StringComparison.Ordinal) == true)
						{
							read_th_search(evten);
							bDone = true;
						}
						else if (evten.StartsWith(Cmd_Search2, StringComparison.Ordinal) == true)
						{
							read_th_search2(evten);
							bDone = true;
						}
						else if (evten.StartsWith(Cmd_uList, StringComparison.Ordinal) == true)
						{
							read_th_uList(evten);
							bDone = true;
						}
						else if (evten.StartsWith(Cmd_uListInit, StringComparison.Ordinal) == true)
						{
							read_th_uListInit(evten);
							bDone = true;
						}
						else if (evten.StartsWith(Cmd_PostBot, StringComparison.Ordinal) == true)
						{
							read_th_postBot(evten);
							bDone = true;
						}
						else if (evten.StartsWith(Cmd_MentionsALL, StringComparison.Ordinal) == true)
						{
							KjString		evString = new KjString(evten);
							if (evString.useLatter(':') == true)
							{
								acLongname = evString.String;
							}
						}


						//
						// 対象アカウントのTLを取得
						//
						while (bDone == false && evten.StartsWith(Cmd_DM, StringComparison.Ordinal) == true)
						{
							// Like the blocks after it, this while is a breakable block; bDone is
							// set first so no later block also handles the event.
							bDone = true;

							if (read_th_DM_Disable == true)
							{
								showUserMessage_cft(null, acLongname + ": Skip DM (DM取得は停止中です)", true);
								break;
							}

							AccountContainer		ac = MyAccounts.get_AccountContainer_alt(acLongname, false);
							if (ac == null)
							{
								eLog(funcName + " ac is null for " + acLongname);
								break;
							}

							twRecvInfo	recvInfo = new twRecvInfo(this);

							// DMs are fetched incrementally from the latest DM id stored for the
							// account, for at most 9 pages (i runs 1 to 9).
							long		sinceId = ac.LatestId(AccountContainer.LatestIdKey_DM);
							long		maxId = 0;
							long		minId;

							for (int i=1; i<10; ++i)
							{
								int		rc = getXml_userTimeline(
									i, evten, ac, TwitType.DM,
									sinceId, maxId, out minId,
									ref recvInfo, null);

								if (DebugNow == true)
									log(funcName + "[DM i=" + i + "] sinceId=" + sinceId + " maxId=" + maxId 
										+ " minId=" + minId + " statusCount=" + rc);

								// Pages arrive newest first: if a page's smallest id is 1000, the
								// next request uses maxId 999, so pages never overlap; a page with
								// no statuses ends the loop.
								if (rc < 1)
									break;
								// 降順出力なので、今回取得分で一番小さいtweet-idより1小さくしてmaxidに入れるとペイジできる
								if (minId > 0)
								{ 
									maxId = minId -1; 
								}
							}

							if (DebugNow == true)
								log(funcName + " tableCount=" + recvInfo.tableCount);
							// Nothing collected means nothing is bound, and the event simply ends.
							if (recvInfo.tableCount < 1)
								break;	
						
							recvInfo.Bind("DM:" + ac.LongName + " New Arrivals");
							break;	// あるので終了
						}


						while (bDone == false && evten.StartsWith(Cmd_DMALL, StringComparison.Ordinal) == true)
						{
							bDone = true;

							AccountContainer		ac = MyAccounts.get_AccountContainer_alt(acLongname, false);
							if (ac == null)
							{
								eLog(funcName + " ac is null for " + acLongname);
								break;
							}

							twRecvInfo	recvInfo = new twRecvInfo(this);

							// sinceId 0 requests the whole history, paged for at most 127
							// requests, with no rate-limit check.
							long		sinceId = 0;
							long		maxId = 0;
							long		minId;

							// DM全取得はAPI規制チェックしない

							for (int i=1; i<128; ++i)
							{
								int		rc = getXml_userTimeline(i, evten, ac, TwitType.DM_All,
									sinceId, maxId, out minId, ref recvInfo, null);

								if (DebugNow == true)
									log(funcName + "[DM_ALL i=" + i + "] sinceId=" + sinceId + " maxId=" + maxId 
										+ " minId=" + minId + " statusCount=" + rc);

								if (rc < 1)
									break;

								// 降順出力なので、今回取得分で一番小さいtweet-idより1小さくしてmaxidに入れるとペイジできる
								if (minId > 0)
									maxId = minId -1;
							}
							if (DebugNow == true)
								log(funcName + " tableCount=" + recvInfo.tableCount);

							if (recvInfo.tableCount < 1)
								break;	

							recvInfo.Bind(ac.LongName + ": Get All DM");
							break;	// あるので終了
						}


						while (bDone == false && evten.StartsWith(Cmd_MentionsALL, StringComparison.Ordinal) == true)
						{
							bDone = true;

							AccountContainer		ac = MyAccounts.get_AccountContainer_alt(acLongname, false);
							if (ac == null)
							{
								eLog(funcName + " ac is null for " + acLongname);
								break;
							}

							twRecvInfo	recvInfo = new twRecvInfo(this);

							// Same full-history paging as DM-all, but for mentions, with at most
							// 127 requests.
							long		sinceId = 0;
							long		maxId = 0;
							long		minId;

							// Mentions全取得API規制チェック無し

							for (int i=1; i<128; ++i)
							{
								int		rc = getXml_userTimeline(i, evten, ac, TwitType.Mentions_All,
									sinceId, maxId, out minId, ref recvInfo, null);

								if (DebugNow == true)
									log(funcName + "[Mentions_ALL i=" + i + "] sinceId=" + sinceId + " maxId=" + maxId 
										+ " minId=" + minId + " statusCount=" + rc);

								if (rc < 1)
									break;

								// 降順出力なので、今回取得分で一番小さいtweet-idより1小さくしてmaxidに入れるとペイジできる
								if (minId > 0)
									maxId = minId -1;
							}
							if (DebugNow == true)
								log(funcName + " tableCount=" + recvInfo.tableCount);

							if (recvInfo.tableCount < 1)
								break;	

							recvInfo.Bind(ac.LongName + ": Get All Mentions");
							break;	// あるので終了
						}


						// 他対象
						if (bDone == false)
						{
							// Only timeline events remain to be handled; anything else is logged,
							// and continue moves straight on to the next event in evlog.
							bool		bHit = false;
							if (evten.StartsWith(Cmd_Timeline, StringComparison.Ordinal) == true)
							{
								bHit = true;
							}

							if (bHit == false)
							{
								string		errMsg = funcName + " Unknown event_key, " + evten;
								eLog(errMsg);
								if (DebugNow == true)
									MessageBox.Show(errMsg);
								continue;
							}


							// 対象ペイジ
							AccountContainer		ac = MyAccounts.get_AccountContainer_alt(acLongname, false);
							if (ac == null)
							{
								string		errMsg = funcName + " No AccountContainer for " + acLongname;
								eLog(errMsg);
								showUserMessage_cft("!" + errMsg, errMsg);
								continue;	
							}

							twRecvInfo	recvInfo = new twRecvInfo(this);


							// TLを、MyTweet限定の対応
							TwitType		mode = TwitType.HomeTL_My;
							bool			bSkipTL = false;
							if (ac.MyTweetOnly == true)
							{
								if (DebugNow == true)
									log(funcName + "[" + evten + "] user_timeline.myTweetOnly==1");
								if (read_th_myTweetOnlyMode2 == true)
								{
									mode = TwitType.HomeTL_My_Mode2;
								}
								else
								{
									showUserMessage_cft(null, ac.LongName + ": Skip TL (MyTweetsOnly)", true);
									bSkipTL = true;	
								}
							}

							if (bSkipTL == false)
							{
								// watch API RateLimitOver
								if (ac.RatelimitOverWatch_isCleared(240) == false)
								{
									log(funcName + " watch API RateLimitOver (規制中) ac.Name=" + ac.Name);
									showUserMessage_cft(null, ac.LongName + ": API RateLimitOver (規制中)", true);
								}
								else
								{
									if (DebugNow == true)
										log(funcName + "[" + evten + "] TL取得 getXml_userTimeline() 開始...");

									// The latest-id key is the empty string in the normal mode and
									// the screen name in Mode2, so the two modes keep separate
									// since-ids.
									string	scName = string.Empty;
									if (mode == TwitType.HomeTL_My_Mode2)
									{
										scName = ac.ScreenName;
									}

									long		sinceId = ac.LatestId(scName);
									long		maxId = 0;
									long		minId;

									// Timeline paging allows at most 29 requests, each moving
									// maxId just below the smallest id seen.
									for (int i=1; i<30; ++i)
									{
										int		rc = getXml_userTimeline(i, evten, ac, mode, sinceId, maxId, out minId, ref recvInfo, null);

										if (DebugNow == true)
											log(funcName + "[TL i=" + i + "] sinceId=" + sinceId + " maxId=" + maxId
												+ " minId=" + minId + ",  statusCount=" + rc);

										if (rc < 1)
											break;
									
										maxId = minId -1;
									}
									if (DebugNow)
										log(funcName + " TL取得 tableCount=" + recvInfo.tableCount);
								}
							}

							// Mentions are always fetched for the account from its own stored
							// mentions id, for at most 9 pages.
							long		sinceId2 = ac.LatestId(AccountContainer.LatestIdKey_MENTIONS);
							long		maxId2 = 0;
							long		minId2;

							// Mention Macro
							StringUtil		mLog = null;
							// mLog exists only when the account's macro file exists;
							// getXml_userTimeline receives it and collects mention entries into
							// it, and with null nothing is collected.
							if (KjFile.Exists(ac.MentionMacro, true) == true)
							{
								mLog = new StringUtil(null, 0);
							}

							for (int i=1; i<10; ++i)
							{
								int		rc = getXml_userTimeline(i, evten, ac, TwitType.Mentions,
									sinceId2, maxId2, out minId2, ref recvInfo, mLog);

								if (DebugNow == true)
									log(funcName + "[MT i=" + i + "] sinceId=" + sinceId2 + " maxId=" + maxId2
										+ " minId=" + minId2 + " statusCount=" + rc);

								if (rc < 1)
									break;

								// 降順出力なので、今回取得分で一番小さいtweet-idより1小さくしてmaxidに入れるとペイジできる
								maxId2 = minId2 -1;
							}
							if (DebugNow)
								log(funcName + " MT取得 tableCount=" + recvInfo.tableCount);

							// The macro runs only when its file exists and at least one entry was
							// collected; dlg_mentionMacroEnd is called when it finishes.
							if (mLog != null && mLog.Length > 0)
							{
								TwMacro		testMacro = new TwMacro(this, mLog, ac.MentionMacro,
									Config, Env, KTT, PROXY, _log);
								testMacro.mDLG_TwMacroEndNotice = new TwMacro.DLG_TwMacroEndNotice(dlg_mentionMacroEnd);
								testMacro.exec(Env.WorkDir, this, false);
							}

							// Retweets by the account are always fetched; retweets to it are
							// skipped for MyTweetOnly accounts.
							getXml_retweetedByMe(evten, ac, ref recvInfo);
							if (ac.MyTweetOnly == false)
							{
								getXml_retweetedToMe(evten, ac, ref recvInfo);
							}
							else
							{
								showUserMessage_cft(null, ac.LongName + ": Skip RT(to Me) (MyTweetsOnly)", true);
							}
							if (DebugNow)
								log(funcName + " TL,MENT,RBM tableCount=" + recvInfo.tableCount);

							// Timeline, mentions and retweets all accumulate in one recvInfo,
							// which is bound once for the account.
							if (recvInfo.tableCount > 0) 
							{
								recvInfo.Bind("Update:" + ac.LongName);
							}
						}
					}

					// A 500 ms pause between polls of timeEv keeps the outer loop from spinning.
					Thread.Sleep(500);
				}

				log(funcName + " Exit Loop");
				// read1_th_end is set only when the loop ends normally; an exception goes to the
				// catch and leaves it unset.
				read1_th_end = true;

				log(funcName + KjString.str_End);
			}
			catch(Exception ex)
			{
				eLog(funcName + ex.ToString());
			}
		}


		/// <summary>
		/// MentionsマクロExec終了後に呼ばれるdelegateメソッド
		/// </summary>
		/// <param name="macrofile">終了したマクロファイル名，full-path</param>
		/// <param name="output">マクロのOutput.write()したもの（あれば）</param>
		/// <param name="endCode">0: OK，2:ErrorByCommand</param>
		private void dlg_mentionMacroEnd(string macrofile, StringUtil output, int endCode)
		{
			try
			{
				// An endCode of 2 is reported as a macro error; every other value is reported as
				// executed.
				if(endCode == 2)
				{
					showUserMessage_cft("!Macro Error, " + macrofile, "TweetMacro Error: " + macrofile);
				}
				else
				{
					showUserMessage_cft(null, "TweetMacro: Executed, " + macrofile);
				}

				// Appends a record to "<macrofile>.log": a timestamp with the result code, the
				// macro output, then two blank lines as a separator; the empty catch keeps any
				// exception inside this callback.
				KjLog	tLog = new KjLog(macrofile + ".log", true);
				tLog.writeText_openAppend(null, true);
				tLog.writeText_one(KjTime.convTicksToString(-1, string.Empty) + " result=" + endCode);
				tLog.writeStringUtil(output, null);
				tLog.writeText_one(string.Empty);
				tLog.writeText_one(string.Empty);
				tLog.Close();
			}
			catch
			{
			}
		}


		/// <summary>
		/// アカウントコンテナにワークされているClient Keyでアプリケーション認証する
		/// </summary>
		/// <param name="ac">oauth_token を操作する AccountContainer</param>
		/// <returns>成功したら KjString.OK_PREFIX で始まる。  エラー時は KjString.NG_PREFIX、エクセプション時は KjString.NGEX_PREFIX で始まる。</returns>
		string appLogin_byCurrentClientKeys(AccountContainer ac)
		{
			string funcName = "[appLogin_byCurrentClientKeys]";

			string ret = null;
			try
			{
				// Accounts holding imported client keys are not re-authorised; the caller gets an
				// NG result with the "IMP:" sub-prefix.
				if (ac.hasOriginalClientKeys() == true)
				{
					showUserMessage_cft(null, ac.LongName + ": Check imported client keys!");
					return KjString.NG_PREFIX + "IMP:";
				}

				// オンライン取得失敗したら現在のクライアントキーで取得する

				oAuthTwit.oAuthTwitter			_oaTwitter = null;
				System.Collections.Specialized.NameValueCollection		_nvC = null;
				// Up to 5 attempts, 250 ms apart; the loop stops early on a non-NG reply or on an
				// NG reply with the "oauth_pin:" sub-prefix, which is not retried.
				for (int retry = 0; retry < 5; retry++)
				{
					showUserMessage_cft(null, ac.LongName + ": Updating client keys...");
					ret = getToken_appLogin_cft(ac.UserId, ac.Wssap,
						ac.Consumerkey, ac.ConsumerSecret, out _oaTwitter, out _nvC);

					log(funcName + " getToken_appLogin_cft() returned " + ret);
					if (ret.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) == false || ret.StartsWith(KjString.NG_PREFIX + "oauth_pin:", StringComparison.Ordinal) == true)
					{
						break;
					}
					Thread.Sleep(250);
				}
				// Results are OK, NG with "IMP:", "BadKeys:" or "Token:", or the NGEX prefix plus
				// the exception text.
				if (ret.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) == true)
				{
					log(funcName + " App Keys: " + ac.Consumerkey + " / " + "***" +
						" ⇒ ERROR, " + ret + KjString.CrLf);

					string		eMsg = "![" + ac.LongName + "] AccountContainerに設定されているClient Keyでの登録でエラーです。"
						+ KjString.CrLf + "(クライアントに設定されているパスワードが、サーバと違う可能性があります)"
						+ KjString.CrLf + "User: " + ac.UserId + KjString.CrLf;
					if (DebugNow == true)
					{
						eMsg += "Passw: " + ac.Wssap + KjString.CrLf;
						eMsg += "cKey: " + ac.Consumerkey + KjString.CrLf;
						eMsg += "cSec: " + ac.ConsumerSecret + KjString.CrLf;
					}
					eMsg = eMsg + KjString.CrLf + ret;
					showUserMessage_cft(eMsg, ac.LongName + ": oAuth token error");
					return KjString.NG_PREFIX + "BadKeys:";
				}
				string			oToken = null;
				string			oSec = null;
				// The reply is read only after a non-NG result, so _nvC has been filled by the
				// last attempt.
				oToken = _nvC["oauth_token"];
				oSec = _nvC["oauth_token_secret"];

				log(funcName + " oauth_token=" + oToken
					+ " oauth_token_secret=***");

				if (string.IsNullOrEmpty(oToken) == true
					|| string.IsNullOrEmpty(oSec) == true)
				{
					log(funcName + " New App Keys: " + ac.Consumerkey + " / " + 
						"***" + " ⇒ SERVER REPLY ERROR" + KjString.CrLf);

					showUserMessage_cft("!oAuth token の取得でエラーです", ac.LongName + ": oAuth token error");
					return KjString.NG_PREFIX + "Token:";
				}

				// Only the token is stored here; the account's client keys stay as they were.
				ac.oAuthToken_set(oToken, oSec);
				log(funcName + " New App Keys: " + ac.Consumerkey + " / " + 
					"***" + " (oauth_token=" + oToken + ")" + KjString.CrLf);

				showUserMessage_cft(null, ac.LongName + ": Client keys are updated");
				return KjString.OK_PREFIX;
			}
			catch(Exception ex)
			{
				return (KjString.NGEX_PREFIX + ex.ToString());
			}
		}
		#endregion


		#region read2_th - TimeEvent-触発型通知受信スレッド

		/// <summary>
		/// タイマ終了を検出して、検索処理を実行する長期間スレッド
		/// </summary>
		void read2_th()
		{
			string funcName = "[read2_th]";
			try
			{
				log(funcName + KjString.str_Enter);

				while (read_ths_active == true)
				{
					if (DebugNow == true)
						log(funcName + " Looping...");
		
					// Same draining pattern as read_th, but on timeEv2 and gated by
					// read2_th_online; only search commands are handled.
					StringUtil	evlog = timeEv2.getMaturedEvent_sync(true);
					while (evlog != null)
					{
						while (read2_th_online == false)
						{
							if (DebugNow == true)
								log(funcName + " OFFLINE");

							Thread.Sleep(500);
							if (read_ths_active == false)
							{
								break;
							}
						}
						if (read_ths_active == false)
						{
							break;
						}

						string		evten = evlog.getTop(true);
						if (evten == null)
							break;

						if (read_ths_active == false)
						{
							break;
						}

						if (DebugNow == true)
							log(funcName + " Matured: " + evten);

						// Each matched prefix continues to the next event, and events matching
						// none of the three prefixes are dropped without a log entry.
						if (evten.StartsWith(Cmd_Search, StringComparison.Ordinal) == true)
						{
							read_th_search(evten);
							continue;
						}
						if (evten.StartsWith(Cmd_Search2, StringComparison.Ordinal) == true)
						{
							read_th_search2(evten);
							continue;
						}
						if (evten.StartsWith(Cmd_Search3, StringComparison.Ordinal) == true)
						{
							read_th_search3(evten);
							continue;
						}
					}

					Thread.Sleep(500);
				}
				log(funcName + " Exit Loop");
				// read2_th_end is set only on a normal loop exit, not when an exception reaches
				// the catch.
				read2_th_end = true;

				log(funcName + KjString.str_End);
			}
			catch(Exception ex)
			{
				eLog(funcName + ex.ToString());
			}
		}	// read2_th

		#endregion


	}	// class twGirlsForm
}	// namespace twitteryGirls
