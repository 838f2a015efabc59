/*
 * Keeps two shared filter tables, one for screen names and one for text words, saved as
 * binary-serialized Hashtables under TwitDir. They are applied before each tab's own filters, and
 * a match either drops an incoming post or re-adds it to another tab through twInfo.add. setDir
 * must run first so that TwitDir is set before load_commonFilter reads or creates the tables; the
 * _replace and _save methods then swap and persist them. resultChecker turns a fetched response
 * into a status-line message and a yes/no on whether rows arrived, and dlg_bind_dataSet binds a
 * tab's grid and restores its buttons.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;

using System.Reflection;
using System.Runtime.CompilerServices;
using System.ComponentModel.Design;
using System.Drawing.Imaging;
using System.Windows.Forms;




using TorveNix;
using KjFormClassNs;
using KjTcpIp;
using KjJson;
using KjUrlShortening;



namespace twitteryGirls
{
	/*
	    trunk/twitteryGirls/twGirlsForm_methods.cs
	*/

	public partial class twGirlsForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Runs when a popup closes; only a ticked box has an effect, checking the menu item and
		/// setting the registry flag under regkey_e403c93 to true, while an unticked box leaves
		/// both as they were.
		/// </summary>
		private void popupStop_e403c93_Ev(object o, DispEndEventArgs e)
		{
			try {
				if ( e.Checked ) {
					File_Settings_pupMsg_off_badAppkeysForDM_tsmi.Checked = true;
					Env.Reg.setBool( regkey_e403c93, true );
				}
			} catch {;}
		}

		/// <summary>
		/// Flips the menu item and writes the new state to the same registry flag that the popup
		/// handler sets; exceptions are swallowed.
		/// </summary>
		private void File_Settings_pupMsg_off_badAppkeysForDM_tsmi_Click(object sender, System.EventArgs e)
		{
			try {
				if ( File_Settings_pupMsg_off_badAppkeysForDM_tsmi.Checked ) {
					File_Settings_pupMsg_off_badAppkeysForDM_tsmi.Checked = false;
					Env.Reg.setBool( regkey_e403c93, false );
				} else {
					File_Settings_pupMsg_off_badAppkeysForDM_tsmi.Checked = true;
					Env.Reg.setBool( regkey_e403c93, true );
				}
			} catch {;}
		}
		
		/*
		    プロパティ
		*/
		public Hashtable CommonSnamFilter {
			// Returns the current table reference without taking _commonSnamFilter_Locker, so
			// callers get whatever instance was last assigned.
			get {				
				return _commonSnamFilter;
			}
		}
		/// <summary>
		/// Replaces the whole table instead of editing it, and turns null into an empty table so
		/// the common name filter is never set to null from here.
		/// </summary>
		public void CommonSnamFilter_replace( Hashtable new_table )
		{
			try {
				if ( new_table == null ) {
					new_table = new Hashtable();
				}

				// Locks a separate locker object, because the field that is being reassigned
				// cannot serve as its own lock.
				lock( _commonSnamFilter_Locker ) {					
					_commonSnamFilter = new_table;
				}
			} catch {;}
		}
		


		public Hashtable CommonTextFilter {
			get {				
				return _commonTextFilter;
			}
		}
		/// <summary>
		/// Same contract as CommonSnamFilter_replace: null becomes an empty table, and only the
		/// reference swap is locked.
		/// </summary>
		public void CommonTextFilter_replace( Hashtable new_table )
		{
			try {
				if ( new_table == null ) {
					new_table = new Hashtable();
				}

				lock( _commonTextFilter_Locker ) {					
					_commonTextFilter = new_table;
				}
			} catch {;}
		}




		/*
		    Hashtable フィルタのロード 
		*/
		private Hashtable load_hashtableFile( string fname )
		{
			string e = "[load_hashtableFile]";
			FileStream f = null;

			try {
				if ( DebugNow ) {
					log( e + KjString.str_Enter + ", fname=" + fname );
				}

				// A null or empty name is logged and gives null, which load_commonFilter treats
				// the same as a missing file.
				if ( String.IsNullOrEmpty(fname) ) {
					eLog( e + " fname NOZLS" );
					return null;
				}
				

				// The binder allows only Hashtable and string during deserialization; any other
				// type in the stream throws SerializationException, the catch below handles it,
				// and the method returns null.
				BinaryFormatter formatter = new BinaryFormatter();
				formatter.Binder = new HashtableOnlyBinder();

				// FileMode.Open throws when the file does not exist, so a first run also ends in
				// the catch and returns null.
				f = new FileStream( fname, FileMode.Open );
				Hashtable info = (Hashtable)formatter.Deserialize( f );

				try {
					f.Close();
				} catch {;}

				
				if ( DebugNow ) {
					log( e + KjString.str_End );
				}

				return info;
			} catch ( System.Exception ex ) {
				// f is still null if the open failed; the exception that Close then raises is
				// swallowed here.
				try {
					f.Close();
				} catch {;}
				
				eLog( e + ex.ToString() );
				return null;
			}
		}



		/*
		    フィルタファイルに許可する型
		*/
		private sealed class HashtableOnlyBinder : SerializationBinder
		{
			/// <summary>
			/// Checks only the full type name and ignores assemblyName; any name other than
			/// Hashtable or string is refused.
			/// </summary>
			public override Type BindToType( string assemblyName, string typeName )
			{
				if ( typeName == typeof(Hashtable).FullName || typeName == typeof(string).FullName ) {
					return Type.GetType( typeName );
				}

				throw new SerializationException( "type not allowed: " + typeName );
			}
		}



		
		/*
		    Hashtable フィルタのセーブ 
		*/
		private bool save_hashtableFile( string fname, bool bkup, Hashtable info )
		{
			string e = "[save_hashtableFile]";
			
			try {
				if ( DebugNow ) {
					log( e + KjString.str_Enter + ", fname=" + fname );
				}
				
				
				// An existing file is renamed to fname + ".bak" or deleted, so the stream below
				// always creates a fresh file; for example, snFilter.bin becomes snFilter.bin.bak.
				// Every caller in this class passes bkup as true.
				if ( KjFile.Exists( fname, true ) ) {
					if ( bkup ) {
						KjFile.Rename( fname, fname + ".bak", true );
					} else {
						KjFile.Delete( fname );
					}
				}



				// f_inf[0] is used as the directory part of fname; when KjDir.Exists reports
				// false, nothing is written and false is returned.
				string[] f_inf = KjFile.get_fInfStrings( fname );
				if ( ! KjDir.Exists( f_inf[ 0 ], true ) ) {		// dir chk.
					return false;
				}

				FileStream fs = null;
				BinaryFormatter formatter = null;
				bool result = false;

				try {					
					formatter = new BinaryFormatter();
					fs = new FileStream( fname, FileMode.Create );
					
					// Writes the whole table in one call; the loader accepts it later only while
					// keys and values are strings or null.
					formatter.Serialize( fs, info );

					result = true;
				} catch ( System.Exception ex ) {
					eLog( e + ex.ToString() );
					result = false;
				}

				// Close runs after both success and failure; if Close throws, result becomes false
				// even after a good Serialize.
				try {
					fs.Close();
				} catch {
					result = false;
				}


				if ( DebugNow ) {
					log( e + KjString.str_End + " (" + result + ")" );
				}
				
				return result;
			} catch ( System.Exception ex ) {
				eLog( e + ex.ToString() );
				return false;
			}
		}



		/*
		    commonフィルタのload
		*/
		private void load_commonFilter()
		{
			string e = "[load_commonFilter]";
			
			try {
				// The file names are fixed under TwitDir, so TwitDir must already be set by
				// setDir.
				string fname = TwitDir + @"\snFilter.bin";
				_commonSnamFilter = load_hashtableFile( fname );
				// A null load result, from a missing, unreadable or rejected file, starts a
				// default table with two keys. Their null values mean "drop the post". The table
				// is then saved, and any old file is kept as .bak.
				if ( _commonSnamFilter == null ) {
					_commonSnamFilter = new Hashtable( 16 );
					_commonSnamFilter[ "avcaribbeancom" ]	= null;
					_commonSnamFilter[ "marketing_jp" ]		= null;
					save_hashtableFile( fname, true, _commonSnamFilter );
				} else {
					log( e + " load " + fname + " OK" );
				}


				string fname2 = TwitDir + @"\txFilter.bin";
				// Same load-or-create step for the text filter, with two default words that also
				// drop on match.
				_commonTextFilter = load_hashtableFile( fname2 );
				if ( _commonTextFilter == null ) {
					_commonTextFilter = new Hashtable( 16 );
					_commonTextFilter[ "#nowplaying" ]		= null;
					_commonTextFilter[ "#nowplayingjp" ]	= null;

					save_hashtableFile( fname2, true, _commonTextFilter );
				} else {
					log( e + " load " + fname2 + " OK" );
				}
			} catch {;}
		}



		/*
		    commonフィルタのセーブ
		*/
		public void CommonSnamFilter_save()
		{
			// Saves whichever table reference is current, with the same .bak handling as the first
			// save.
			save_hashtableFile( TwitDir + @"\snFilter.bin", true, _commonSnamFilter );
		}

		public void CommonTextFilter_save()
		{
			save_hashtableFile( TwitDir + @"\txFilter.bin", true, _commonTextFilter );
		}



		/*
		    フィルタ

			戻り値
				true	内部的に使用済み。
				false	コモン以外のフィルタをかけて。
		*/
		private bool filtering_common( twRecvInfo twInfo, resultMsg twType, string my_scrname
										 , string xml, string account_str
										 , string  scr_name
										 , string text
									     )
		{
			// Runs filtering_inside with the two common tables; true means the post was dropped or
			// moved and needs no more handling.
			return filtering_inside( twInfo, twType, my_scrname, xml, account_str
									 , _commonSnamFilter
									 , scr_name
									 , _commonTextFilter
									 , text
									 );
		}


		/*
		    フィルタ
		*/
		public bool filtering( twRecvInfo twInfo
					, resultMsg twType, string my_scrname
					, string xml, string account_str
					, Hashtable scrFilt, string  scr_name
					, Hashtable txtFilt, string text
					)
		{
			// Applies the filters in two stages: the common tables first, then the tab's own
			// scrFilt and txtFilt. The first match wins and skips the rest. Any exception reads as
			// false, so the caller processes the post as usual.
			string e = "[filtering]";
			
			try {
				if ( DebugNow ) {
					log( e + KjString.str_Enter + ", my=" + my_scrname + ", tg=" + scr_name );
				}

				// コモンフィルタ
				if ( filtering_common( twInfo, twType, my_scrname, xml, account_str, scr_name, text ) ) {
					if ( DebugNow ) {
						log( e + KjString.str_End + " (true, Common)" );
					}
					return true;
				}


				// タブ毎のフィルタ
				if ( filtering_inside( twInfo, twType, my_scrname, xml, account_str, scrFilt, scr_name, txtFilt, text ) ) {
					if ( DebugNow ) {
						log( e + KjString.str_End + " (true, TabLocal)" );
					}
					return true;
				}
				
				
				if ( DebugNow ) {
					log( e + KjString.str_End + " (false)" );
				}
				return false;
			} catch {
				return false;
			}
		}



		/*
		    フィルタ

			戻り値
				true	フィルタは内部的に使用済。running continue
				false	フィルタ該当せず。処理して。
		*/
		private bool filtering_inside( twRecvInfo twInfo
					, resultMsg twType, string my_scrname
					, string xml, string account_str
					, Hashtable scrFilt, string  scr_name
					, Hashtable txtFilt, string text
					)
		{
			string e = "[filtering_inside]";
			
			try {
				if ( DebugNow ) {
					e = e + "[" + account_str + "]";
					log( e + KjString.str_Enter );
				}

				/*
				    scrnameフィルタ
				*/
				if ( scrFilt != null ) {
					// The screen-name check is an exact key lookup in the Hashtable. A null or
					// empty value drops the post; any other string names the tab that receives it
					// through twInfo.add.
					string moveTabStr = null;
					bool found = false;
					// The lock covers only the lookup; the value read inside it is used after the
					// lock is released.
					lock( scrFilt.SyncRoot ) {
						if ( scrFilt.Contains( scr_name ) ) {
							found = true;
							moveTabStr = scrFilt[ scr_name ] as string;
						}
					}

					if ( found ) {
						if ( String.IsNullOrEmpty( moveTabStr ) ) {
							if ( DebugNow ) {
								log( e + " DELETED: " + scr_name );
							}
							return true;
						} else {
							twInfo.add(	moveTabStr, twType, my_scrname, xml, account_str );
							if ( DebugNow ) {
								log( e + " MOVED: " + scr_name + " → " + moveTabStr );
							}
							return true;
						}
					}
				}


				/*
				    本文フィルタ
				*/
				if ( txtFilt != null ) {
					string word = null;
					// Each key is a word. A key that starts with "igC:" (the prefix itself matched
					// without regard to case) is matched against the text ignoring case, after the
					// prefix is removed. For example, "igC:Foo" matches "foo bar", and a bare
					// "igC:" is skipped. Non-string keys become null and are skipped.
					foreach ( object orgword in txtFilt.Keys ) {
						word = orgword as string;

						// The while body runs at most once per key, since every path ends in break
						// or return; break works as "go to the next key".
						while ( ! String.IsNullOrEmpty( word ) ) {
							string moveTabStr = txtFilt[ orgword ] as string;
							StringComparison comOpt = StringComparison.Ordinal;

							if ( word.StartsWith( "igC:", StringComparison.OrdinalIgnoreCase ) ) {
								word = word.Substring( "igC:".Length );
								if ( word.Length < 1 ) {
									break;
								}

								comOpt = StringComparison.OrdinalIgnoreCase;
							}

							// A null text throws here, and the outer catch turns that into false.
							if ( text.IndexOf( word, comOpt ) < 0 ) {
								break;	// foundなしなら skip
							}

							// The same value rule as for screen names applies. Keys are visited in
							// Hashtable order, so when several words match, which one decides is
							// not fixed.
							if ( String.IsNullOrEmpty( moveTabStr ) ) {
								if ( DebugNow ) {
									log( e + " DELETED: [" + word + "] " + scr_name );
								}
								return true;
							} else {
								twInfo.add( moveTabStr, twType, my_scrname, xml, account_str );
								if ( DebugNow ) {
									log( e + " MOVED: [" + word + "] " + scr_name + " → " + moveTabStr );
								}
								return true;
							}
						}	// while
					}	//foreach
				}




				
				if ( DebugNow ) {
					log( e + KjString.str_End );
				}
				return false;
			} catch ( System.Exception ex ) {
				eLog( e + ex.ToString() );
				return false;
			}
		}




		/*
		    取得したXMLを チェック。
		*/
		public bool resultChecker( AccountContainer ac, string rslt_str
									, int    page
									, resultMsg msgType	, string longName
									, string subInfo	)
		{
			string e = "[resultChecker]";
			
			try {
				bool result = false;
				
				if ( DebugNow ) {
					e = e + "[" + longName + "][page=" + page + "]";
					log( e + KjString.str_Enter + ", msgType=" + msgType + " subInfo=" + subInfo );
				}

				// retStr is the short label used in status-line messages; Timeline and any type
				// not listed keep "TL".
				string retStr = "TL";

				if ( msgType == resultMsg.RBM ) {
					retStr = "RT(by Me)";
				} else if ( msgType == resultMsg.RTM ) {
					retStr = "RT(to Me)";
				} else if ( msgType == resultMsg.Search ) {
					retStr = "Search";
				} else if ( msgType == resultMsg.Mentions ) {
					retStr = "Mention";
				} else if ( msgType == resultMsg.DM ) {
					retStr = "DM";
				} else if ( msgType == resultMsg.Watch ) {
					retStr = "Watch(" + subInfo + ")";
				} else if ( msgType == resultMsg.uList ) {
					retStr = "uList(" + subInfo + ")";
				} else if ( msgType == resultMsg.Favorites ) {
					retStr = "Favorites(" + subInfo + ")";
				} else if ( msgType == resultMsg.FollowingTL ) {
					retStr = "TL(" + subInfo + ")";
				}
				/********************************************************************************/
				if ( rslt_str.StartsWith( KjString.NG_PREFIX, StringComparison.Ordinal ) ) {
					KjString buf = new KjString( rslt_str );
					buf.useLatter(':');
					buf.useFormer(':');	// HTTPコードのみ
					
					
					string msg = " の取得ができません。 " + longName + " (" + KjTime.convTicksToString( -1, "" ) + ")";
					if ( msgType == resultMsg.Timeline ) {		msg = "タイムライン" + msg;	}
					else if ( msgType == resultMsg.RBM ) {		msg = "retweeted_by_me.xml"	  + msg;	}
					else if ( msgType == resultMsg.RTM ) {		msg = "retweeted_to_me.xml"	  + msg;	}
					else if ( msgType == resultMsg.Search ) {	msg = "search.xml"			  + msg;	}
					else if ( msgType == resultMsg.Mentions ) {	msg = "Mentions"			  + msg;	}
					else if ( msgType == resultMsg.DM ) {		msg = "DM"					  + msg;	}
					else if ( msgType == resultMsg.Watch ) {	msg = "Watch(" + subInfo + ")" + msg;	}
					else if ( msgType == resultMsg.uList ) {	msg = "UserList(" + subInfo + ")" + msg;	}
					else if ( msgType == resultMsg.Favorites ) {msg = "Favorites(" + subInfo + ")" + msg;	}
					else if ( msgType == resultMsg.FollowingTL ) {msg = "FwIng's-TL(" + subInfo + ")" + msg;	}

					if ( DebugNow ) {
						msg = msg + "[DEBUG]" + rslt_str;
					}
					
					string code_str = errorResultCodeStr( buf.String );
					msg = buf.String + " " + code_str + msg;
					showUserMessage_cft( null, msg, true );
					return false;
					/********/
				}
				
				// Search responses count as having rows when "<entry>" appears. With no entries,
				// page 2 or later is reported as OK, while page 1 is reported as NotFound with the
				// other message flag.
				if ( msgType == resultMsg.Search ) {
					/* 検索結果行を探す
					        見つからない = 更新 なし。
					*/
					if ( rslt_str.IndexOf( "<entry>", StringComparison.Ordinal ) < 0) {
						if ( page > 1 ) {
							string aMsg = longName + ": " + retStr + " OK (" + KjTime.convTicksToString( -1, "" ) + ")";
							showUserMessage_cft( null, aMsg, false );
							return false;
						} else {
							string aMsg = longName + ": " + retStr + " NotFound (" + KjTime.convTicksToString( -1, "" ) + ")";
							showUserMessage_cft( null, aMsg, true );
							return false;
						}
					} else {
						string aMsg = longName + ": New " + retStr + " Arrivals (" + KjTime.convTicksToString( -1, "" ) + ")";
						showUserMessage_cft( null, aMsg, false );
						return true;
					}
					/********/
				}
				
				// 結果行を探す
				string faCriteriaStr = "<status>";	// 文字列 検索先行 チェック
				if ( msgType == resultMsg.DM ) {
					faCriteriaStr = "<direct_message>";
				}
				if ( rslt_str.IndexOf( faCriteriaStr, StringComparison.Ordinal ) < 0 ) {
					/*
					    改行文字を除去。
					*/
					rslt_str = rslt_str.Replace( "\r", "" );
					rslt_str = rslt_str.Replace( "\n", "" );

					/*
					    API Limit 超過か
					*/
					string apiErr = getErrorMessage( rslt_str );
					// A non-null getErrorMessage result is shown with the account name. For Watch
					// and uList fetches it also sets the account's rate-limit flag when ac is
					// given; other types only report it.
					if ( apiErr != null ) {
						string wMsg = "";
						if ( msgType == resultMsg.Watch ) {
							wMsg = "watch(" + subInfo + ") ";
							if ( ac != null ) {
								ac.RatelimitOverWatch_set();
							}
						} else if ( msgType == resultMsg.uList ) {
							wMsg = "uList(" + subInfo + ") ";
							if ( ac != null ) {
								ac.RatelimitOverUlist_set();
							}
						}
						

						string aMsg = longName + ": " + wMsg + apiErr + " (" + KjTime.convTicksToString( -1, "" ) + ")";
						showUserMessage_cft( null, aMsg, false );
						return false;
					}

					/*
					    更新なし。
					*/
					if ( rslt_str.IndexOf( "<statuses type=\"array\"></statuses>", StringComparison.Ordinal ) >= 0 ) {
						if ( page > 1 ) {
							string aMsg = longName + ": " + retStr + " Check OK (" + KjTime.convTicksToString( -1, "" ) + ")";
							showUserMessage_cft( null, aMsg, true );
							return false;
						} else {
							string aMsg = longName + ": No New " + retStr + " Arrivals (" + KjTime.convTicksToString( -1, "" ) + ")";
							showUserMessage_cft( null, aMsg, true );
							return false;
						}
					}
					
					/*
					    更新なし。
					*/
					if ( rslt_str.IndexOf( "<direct-messages type=\"array\"></direct-messages>", StringComparison.Ordinal ) >= 0 ) {
						if ( page > 1 ) {
							string aMsg = longName + ": " + retStr + " Check OK (" + KjTime.convTicksToString( -1, "" ) + ")";
							showUserMessage_cft( null, aMsg, true );
							return false;
						} else {
							string aMsg = longName + ": No New " + retStr + " Arrivals (" + KjTime.convTicksToString( -1, "" ) + ")";
							showUserMessage_cft( null, aMsg, true );
							return false;
						}
					}
					
					/*
					    サーバ混雑。
					*/
					if ( rslt_str.IndexOf( "<h2>Twitter is over capacity.</h2>", StringComparison.Ordinal ) >= 0 ) {
						string aMsg = "Twitter is over capacity: サーバが混雑しています (" + KjTime.convTicksToString( -1, "" ) + ")";
						showUserMessage_cft( null, aMsg, false );
						return false;
					}

					/*
					    [/nilclasses]最後のタグ だったら 更新なし
					*/
					if ( rslt_str.IndexOf( "</nilclasses>", StringComparison.Ordinal ) >= 0 ) {
						if ( page > 1 ) {
							string aMsg = longName + ": New " + retStr + " Check OK (" + KjTime.convTicksToString( -1, "" ) + ")";
							showUserMessage_cft( null, aMsg, true );
							return false;
						} else {
							string aMsg = longName + ": No New " + retStr + " Arrivals (" + KjTime.convTicksToString( -1, "" ) + ")";
							showUserMessage_cft( null, aMsg, true );
							return false;
						}
					}


					/*
					    先頭以外 2ページ⇒nilclasses以外
					*/
					if ( page >= 2 ) {
						string aMsg = longName + ": " + retStr + " Check OK (" + KjTime.convTicksToString( -1, "" ) + ")";
						showUserMessage_cft( null, aMsg, true );
						return false;
					}

					
					string faMsg = longName + ": NoContents at " + retStr + " (" + KjTime.convTicksToString( -1, "" ) + ")";
					showUserMessage_cft( null, faMsg, true );
					return false;
					/********/
				}

				// 一行でも見つかった。
				string fMsg = longName + ": New " + retStr + " Arrivals (" + KjTime.convTicksToString( -1, "" ) + ")";
				showUserMessage_cft( null, fMsg, true );

				return true;
			} catch ( System.Exception ex ) {
				eLog( e + ex.ToString() );
				return false;
			}
		}		




		private void dlg_bind_dataSet( object o_id, object o_pageId )
		{
			string e = "[dlg_bind_dataSet]";
			string emsg = null;
			
			try {
				if ( DebugNow ) {
					log( e + KjString.str_Enter );
				}

				// o_pageId must be a boxed int, or this cast throws into the outer catch. A null
				// o_id selects dummy binding below.
				int pageId = (int)o_pageId;
				if ( DebugNow ) {
					e = e + "[Idx=" + pageId + "]";
				}

				// Keeps keyboard focus in textBox1 when the tab being bound is the one on screen.
				if ( pageId == TwTabManager.get_pageId_selectedTab() ) {
					textBox1.Focus();
				}


				/*
				    保障ボタン Visible解除
				*/
				Button selTop = TwTabManager.get_selectToprowButton( pageId );
				// The select-top button is hidden while binding and shown again after a real bind,
				// and only when it applies.
				if ( selTop == null ) {
					emsg = e + " get_selectToprowButton(" + pageId + ") returned null";
					eLog( emsg );
					if ( DebugNow ) {
						MessageBox.Show( this, emsg );
					}
				} else {
					selTop.Visible = false;
				}


				/*
				    closeTabボタン Enabled解除
				*/
				Button clsBtn = null;
				// Only tabs with pageId above 2 have their close button disabled during the bind
				// and enabled again afterwards.
				if ( pageId > 2 ) {
					clsBtn = TwTabManager.get_closeTabButton( pageId );
					if ( clsBtn != null ) {
						clsBtn.Enabled = false;						
					}
				}




				
				// Dummy mode binds placeholder data and records the dummy status as true on
				// success or false on an NG result, then returns.
				if ( o_id == null ) {
					if ( DebugNow ) {
						log( e + " DummyBind Mode" );
					}
					
					emsg = twDataSet.Bind( pageId, StatusDataSet.BindAction.DUMMY_DSET );
					if ( emsg.StartsWith( KjString.NG_PREFIX, StringComparison.Ordinal ) ) {
						if ( DebugNow ) {
							string abMsg = "Bind Error [DEBUG] " + emsg;
							textBox1.Text = abMsg;
							textBox4.AppendText( abMsg + KjString.CrLf );
						}
						TwTabManager.set_bindingDummyStatus( pageId, false );
						return;
					}


					TwTabManager.set_bindingDummyStatus( pageId, true );

					if ( DebugNow ) {
						log( e + KjString.str_End + " (Bind Dummy)" );
					}
					return;
				}


				// id is used only in the messages below.
				string id = o_id as string;
				
				emsg = twDataSet.Bind( pageId, StatusDataSet.BindAction.REAL_DSET );
				if ( emsg.StartsWith( KjString.NG_PREFIX, StringComparison.Ordinal ) ) {
					string ymMsg = "Bind Error, " + id + " " + emsg;
					textBox1.Text = ymMsg;
					textBox4.AppendText( ymMsg + KjString.CrLf );
					MessageBox.Show( this, "DataGridView Bind Error, " + KjString.CrLf + id );
					if ( clsBtn != null ) {
						clsBtn.Enabled = true;
					}
					return;
				}

				emsg = "Updated: " + id + " (" + KjTime.convTicksToString( -1, "" ) + ")";
				if ( DebugNow ) {
					emsg = emsg + " " + e + " twDataSet.Bind()が正常終了";
				}


				// Retries the trim until it finishes without an exception. Once the log box passes
				// 8500 characters, its first 8000 are cut, so 9000 characters leave the last 1000.
				for (;;) {
					bool done = false;
					try {
						if ( textBox4.Text.Length > 8500 ) {
							textBox4.Text = textBox4.Text.Substring( 8000 );
						}

						done = true;
					} catch ( System.Exception ex ) {
						eLog( e + ex.ToString() );
						if ( DebugNow ) {
							MessageBox.Show( e + "[DEBUG MODE]" + ex.ToString() );
						}
					}
					

					if ( done ) {
						break;
					}
				}


				
				textBox4.AppendText( emsg + KjString.CrLf );
				TwTabManager.set_bindingDummyStatus( pageId, false );



				/*
				    保障ボタンのVisibleを True。
				*/
				while ( selTop != null ) {
					DataGridView dGridview = TwTabManager.get_dGridview( pageId );
					if ( dGridview == null || dGridview.CurrentRow == null ) {
						break;
					}
					
					try {
						if ( dGridview.CurrentRow.Index == 0 ) {
							break;
						}
					} catch {
						break;
					}
				
					selTop.Visible = true;
					break;
				}





				/*
				    closedボタンのEnableを True。
				*/
				if ( clsBtn != null ) {
					clsBtn.Enabled = true;				
				}



				if ( DebugNow ) {
					log( e + KjString.str_End );
				}
			} catch ( System.Exception ex ) {
				eLog( e + ex.ToString() );

				if ( DebugNow ) {
					MessageBox.Show( "[DEBUG] " + ex.ToString() );
				}
			}
		}



		/*
		    func. ディレクトリをセットします。
		*/
		private void setDir( ref ColorPack env )
		{
			/*
			    HOMEディレクトリ
			*/
			BaseDir = Setup.get_ELVATO_HOME();

			// Element 0 is the program path, so a first real argument replaces the home folder
			// from Setup.get_ELVATO_HOME.
			string[] cmds = Environment.GetCommandLineArgs();
			if ( cmds != null && cmds.Length >= 2 ) {
				// Made absolute: Mono maps the "\" joins only in absolute paths.
				BaseDir = System.IO.Path.GetFullPath( cmds[ 1 ] );					// ELVATO_HOME で上書きしてるかも。
			}

			if ( !KjDir.Exists( BaseDir, true ) ) {
				BaseDir = KjDir.myDocDir + @"\ELVATO_HOME";
			}
			

			// When the chosen folder is exactly the documents or desktop folder, a ELVATO_HOME
			// subfolder under it is used instead.
			if ( KjDir.isSameDirDir( BaseDir, KjDir.myDocDir ) ) {
				BaseDir += @"\ELVATO_HOME";
			} else if ( KjDir.isSameDirDir( BaseDir, KjDir.DesktopDirectory ) ) {
				BaseDir += @"\ELVATO_HOME";
			}
			
			// Last fallbacks: documents\ELVATO_HOME is checked with false as the second argument,
			// and if that check fails, C:\tmp\ELVATO_HOME is used without another check.
			if ( !KjDir.Exists( BaseDir, true ) ) {
				BaseDir = KjDir.myDocDir + @"\ELVATO_HOME";
				if ( !KjDir.Exists( BaseDir, false) ) {
					BaseDir = @"C:\tmp\ELVATO_HOME";
				}
			}


			// TwitDir itself is not checked here; the filter files and subfolders are built from
			// it.
			TwitDir = BaseDir + @"\twitteryGirls";
			/*****
				Search結果一時保管Dir
			*/
			SearchCacheDir = TwitDir + @"\SearchCache";
			// Each subfolder that KjDir.Exists rejects is replaced by the documents folder, and
			// the user is told.
			if ( !KjDir.Exists( SearchCacheDir, true ) ) {
				string buf = "フォルダ " + SearchCacheDir + " を作成できません。「" + KjDir.myDocDir + "」を使用します。";
				showUserMessage_cft( buf, buf, false );
				
				SearchCacheDir = KjDir.myDocDir;
			}
			
			
			/*****
			    アカウント設定保管動作用Dir
			*/
			
			AccountDir = TwitDir + @"\account";
			if ( !KjDir.Exists( AccountDir, true ) ) {
				string buf = "フォルダ " + AccountDir + " を作成できません。「" + KjDir.myDocDir + "」を使用します。";
				showUserMessage_cft( buf, buf, false );

				AccountDir = KjDir.myDocDir;
			}

			// Built from AccountDir, so if AccountDir fell back to documents, this path is under
			// documents too.
			sfCacheDir = AccountDir + "\\sfCache";
			if ( !KjDir.Exists( sfCacheDir, true ) ) {
				string buf = "フォルダ " + sfCacheDir + " を作成できません。「" + KjDir.myDocDir + "」を使用します。";
				showUserMessage_cft( buf, buf, false );

				sfCacheDir = KjDir.myDocDir;
			}


			KjLog.set_convKeys( "ELVATO_HOME", BaseDir );
			KjLog.set_convKeys( "SYSTEM_DIR", Environment.SystemDirectory );

			// When the work folder under TwitDir exists, all its files are deleted on every call.
			// Otherwise BaseDir\work is used without a check and without clearing.
			env.WorkDir = TwitDir + @"\work";
			if ( KjDir.Exists( env.WorkDir, true ) ) {
				KjDir.deleteAllFiles( env.WorkDir );
			} else {
				env.WorkDir = BaseDir + @"\work";
			}


			// The control and help folders fall back to BaseDir itself when their subfolders are
			// rejected.
			env.CtrlDir = BaseDir + @"\ctrl";
			if ( !KjDir.Exists( env.CtrlDir, true ) ) {
				env.CtrlDir = BaseDir;
			}

			env.HelpDir = BaseDir + @"\Help";
			if ( ! KjDir.Exists( env.HelpDir, true ) ) {
				env.HelpDir = BaseDir;
			}
			
			KjLog.set_convKeys( "ELVATO_HELP", env.HelpDir );
		}
	}
}
