/*
 * Holds one DataTable of posts per tab and applies every load, add, delete, search and copy to it,
 * each tab looked up through _f1.TwTabManager by pageId. Any method that reads or changes a tab's
 * rows first takes that tab's locker from the tab manager, so grid binding, background adds and
 * deletes on the same tab do not interleave. read_xml_dSet builds a table from a cached XML file
 * and Bind attaches the tab's table to its DataGridView. addDataRows, merge_dataSet and
 * addTimeline_dtRows append rows, using "id" to detect posts already present and the tab's NextNum
 * counter to give each new row a unique Num key. The delete, search and collect methods scan rows
 * by column, and most methods report results as strings starting with KjString.OK_PREFIX or
 * KjString.NG_PREFIX rather than by throwing.
 */
using System;
using System.Collections; // Queueクラスを使うのに必要
using System.Text; // StringBuilder
using System.Data;
using System.Windows;
using System.Windows.Forms;

using TorveNix;
using KjTcpIp;

namespace twitteryGirls {
	/// <summary>
	/// Keeps no row data itself: the table is fetched from _f1.TwTabManager per pageId on each
	/// call, so one instance serves every tab. Its only own state is the form, the log and the two
	/// cached time-zone values.
	/// </summary>
	public class StatusDataSet {
		/// <summary>
		/// Bits are combined with | by callers and tested one at a time with &amp; in Bind. ERROR
		/// is UInt16.MaxValue, which has every other bit set, so a test for any single flag also
		/// succeeds on ERROR.
		/// </summary>
		[Flags]
		public enum BindAction : int {
			/// <summary>
			/// With this bit set, Bind builds a fresh empty table instead of using the tab's stored
			/// DataSet. REAL_DSET is not tested by Bind, so any mode without DUMMY_DSET binds the
			/// stored DataSet.
			/// </summary>
			DUMMY_DSET = 0x0001	// dSet はダミー(from  readXml_dSet_inside(null, out dSet))
			, REAL_DSET	= 0x0002	// dSet は実体(from  readXml_dSet_inside(fname, out dSet))
			, DGRID_ENABLE = 0x0004	// dGrdi を Enabled/Focus() にする
			, SAVE_PREV_NUM = 0x0008		// previouslySelected_Num を保存する
			, SELECT_PREV_NUM = 0x0010	// previouslySelected_Num から CurrentCell を選びなおす
			, ERROR = UInt16.MaxValue
		}

		/// <summary>
		/// Match mode for collectRows_if and deleteTweets_ifContains. The two check the match bits
		/// in different orders (collect: Equals, then StartsWith, then Contains; delete:
		/// StartsWith, then Equals, else substring), so a value carrying several match bits can
		/// behave differently in each.
		/// </summary>
		[Flags]
		public enum collectRowsMode : int {
			/// <summary>
			/// With None, collectRows_if copies nothing because no match bit is set, while
			/// deleteTweets_ifContains falls through to its substring test and deletes every row
			/// containing the string.
			/// </summary>
			None = 0,
			Equals = 0x0001, StartsWith = 0x0002, Contains = 0x0004
			, IgnoreCase = 0x0010
			, Equals_igC = Equals | IgnoreCase
			, StartsWith_igC = StartsWith | IgnoreCase
			, Contains_igC = Contains | IgnoreCase
		}

		//--------------------------------------------------
		twGirlsForm _f1 = null;
		/// <summary>
		/// Optional; log and eLog return at once when it is null, so the class runs without a
		/// logger.
		/// </summary>
		DbgLog _log = null;

		/// <summary>
		/// Every message gets the class tag; eLog adds an extra marker in front so error lines can
		/// be picked out of the same log.
		/// </summary>
		private void log (string mess) {
			if (_log == null) return;
			_log.wLog ("[StatusDataSet]" + mess);
		}

		private void eLog (string str) {
			if (_log == null) return;
			_log.wLog ("[!][StatusDataSet]" + str);
		}

		public StatusDataSet (twGirlsForm f1, DbgLog log) {
			_f1 = f1;
			_log = log;
		}

		/// <summary>
		/// Cached time-zone name, with null meaning not read yet. The setter below writes only to
		/// the registry and leaves this cache as it is, so the getter keeps returning the first
		/// value it read for the life of this object.
		/// </summary>
		string _tZone = null;
		public string tZone {
			get {
				if (_tZone != null) return _tZone;
				// Read once from the registry value "TimeZone", falling back to "JST" when the
				// value is absent.
				_tZone = _f1.Env.Reg.getString ("TimeZone", "JST");
				return _tZone;
			}
			// Normalises before storing: null or empty becomes "JST", then the characters in
			// KjString.SpCrLfLrmChars are trimmed from both ends, and if nothing is left "JST" is
			// used again.
			set {
				// 空白の場合は"JST"にして、改行等の文字を取り除く
				string val = value;
				if (string.IsNullOrEmpty (val)) val = "JST";
				val = val.Trim (KjString.SpCrLfLrmChars);
				if (val.Length < 1) val = "JST";
				// レジストリに保管
				_f1.Env.Reg.setString ("TimeZone", val);
			}
		}

		/// <summary>
		/// Static, so it is shared by every instance and computed at most once per process; -1
		/// means not computed yet. Nothing in this class resets it, so a later change of tZone does
		/// not change the offset already cached.
		/// </summary>
		private static long tz_OffsetTicks = -1;
		public long TzOffsetTicks {
			get {
				// The offset from convTime_tZone is in minutes and is turned into seconds in long
				// arithmetic, e.g. 540 minutes becomes 540 * 60 = 32400 seconds, before
				// convSecToTicks converts it. On any exception 0 is returned and nothing is
				// cached, so the next read tries again.
				try {
					if (tz_OffsetTicks != -1) return tz_OffsetTicks;
					int offMin;
					KjTime.convTime_tZone (tZone, "tZone?", out offMin);
					long offSec = offMin * 60L;
					tz_OffsetTicks = KjTime.convSecToTicks (offSec);
					return tz_OffsetTicks;
				}
				catch { return 0;}
			}
		}

		//==================================================
		// boundStatusDataSet を生成・変更
		public string read_xml_dSet (int pageId, string fname) {
			// Builds a new table from fname and swaps it in for the tab as a whole: the DataSet,
			// the source file name and NextNum are set together under the tab's locker, so no
			// reader sees a table paired with another table's next key. A failed read returns its
			// NG string and leaves the old table in place. A missing file is not a failure and
			// installs an empty table.
			try {
				DataSet dSet; int nextNum;
				string rt = readXml_dSet_inside (fname, out dSet, out nextNum);
				if (rt.StartsWith (KjString.NG_PREFIX, StringComparison.Ordinal)) return rt;
				// twTab.boundStatusDataSet を更新
				if (pageId > 1) {
					TwTab tw = _f1.TwTabManager.get_TwTab (pageId);
					if (tw == null) return KjString.NG_PREFIX + " No TwTab for pageId=" + pageId;
					lock (tw.Locker) {
						tw.TwDataSet	= dSet;
						tw.SourceXmlfile = fname;
						tw.NextNum		= nextNum;
					}
				}
				else {
					lock (_f1.TwTabManager.getLocker (1)) {
						_f1.TwTabManager.TwDataSet_pageId1 = dSet;
						_f1.TwTabManager.SourceXmlfile_pageId1 = fname;
						_f1.TwTabManager.NextNum_pageId1 = nextNum;
					}
				}
				return KjString.OK_PREFIX;
			}
			catch (Exception e0) {
				return KjString.NG_PREFIX + e0.ToString();
			}
		}

		/// <summary>
		/// Creates the fixed 15-column "twStatus" table keyed on the Int32 column Num and, when
		/// fname names an existing file, fills it with one row per twStatus block in the file. Rows
		/// are numbered 0, 1, 2 ... in file order, and nextNum returns the number of rows read,
		/// which is the first unused key. Bind and the collect methods call this with a null name
		/// and use the table it returns.
		/// </summary>
		private string readXml_dSet_inside (string fname, out DataSet dSet, out int nextNum) {
			string prn = "[readXml_dSet_inside][" + fname + "]";
			dSet = null; nextNum = 0;

			try {
				if (twGirlsForm.DebugNow) log (prn + KjString.str_Enter); // ----------
				dSet = new DataSet ("twStatusList");
				int i;
				string str;
				// 列順と、タグチェックに関わるので変更注意 //
				const int TBL_IDX = 0;
				// The copy loops in collectRows_if, collectRows_byAccount, merge_dataSet and
				// addTimeline_dtRows list these same columns by name, so a column added here must
				// also be added there, or it stays unset in copied rows.
				DataTable table = dSet.Tables.Add ("twStatus");
				DataColumn[] colKey = new DataColumn[1];
				// Num is the primary key. Lookups by key (getString_byKey, removeRow_byKey,
				// getRowIndex_byKey) and the grid's reselection go through it, while duplicate
				// checks compare the "id" column instead.
				colKey[TBL_IDX] = table.Columns.Add ("Num", Type.GetType ("System.Int32"));
				table.Columns.Add ("id", Type.GetType ("System.String")); // _id ではなく id なので注意
				table.Columns.Add ("flag", Type.GetType ("System.String"));
				table.Columns.Add ("name", Type.GetType ("System.String")); // 表示名
				table.Columns.Add ("scr_name", Type.GetType ("System.String"));
				table.Columns.Add ("text", Type.GetType ("System.String"));
				table.Columns.Add ("img_url", Type.GetType ("System.String"));
				table.Columns.Add ("img_file", Type.GetType ("System.String"));
				table.Columns.Add ("time_str", Type.GetType ("System.String"));
				// time_tk holds ticks as a long; the add and merge methods re-sort the table by
				// this column after inserting.
				table.Columns.Add ("time_tk", Type.GetType ("System.Int64"));
				table.Columns.Add ("account", Type.GetType ("System.String"));
				table.Columns.Add ("reply", Type.GetType ("System.String"));
				table.Columns.Add ("retweet", Type.GetType ("System.String"));
				table.Columns.Add ("api", Type.GetType ("System.String"));
				table.Columns.Add ("api_link", Type.GetType ("System.String"));
				table.PrimaryKey = colKey;

				// A missing cache file is not an error: the caller gets an OK result marked NEW
				// together with the empty table built above.
				if (KjFile.Exists (fname, false) == false) {
					nextNum = 0;
					return KjString.OK_PREFIX + "NEW:";
				}

				byte[] bDat = null;
				int bDatSz	= readFile (fname, out bDat);
				// A read failure is treated the same way as a missing file, so a corrupt or locked
				// cache leaves the tab empty instead of failing the load.
				if (bDatSz < 0) {
					nextNum = 0;
					return KjString.OK_PREFIX + "NEW: readFile() error";
				}
				string xml_encoding = "UTF-8";
				System.Text.Encoding enc = TextEnc.getEncoding (ref xml_encoding);
				// i0 is the byte position where the search for the next block starts. It is passed
				// by ref so each call continues after the previous block, and the loop ends when
				// no further twStatus block is returned.
				int i0 = 0; // 途中から検索
				i = 0;
				for (;;) {
					byte[] bXml = KjByte.get_XmlDataBlockByte (bDat, bDatSz, "twStatus", ref i0);
					if (bXml == null) break;
					KjString xml = new KjString (enc.GetString (bXml));
					// blockから値を取り出す
					DataRow dtRow = table.NewRow ();
					dtRow ["Num"] = i;
					dtRow ["id"] = xml.Xml_getElement ("id", "");
					dtRow ["flag"] = xml.Xml_getElement ("flag", "");
					// name, scr_name, text, account, img_url, img_file, api and api_link are read with
					// the _wConv variant, as the cache escapes them; the other elements are taken as
					// plain element text.
					dtRow ["name"] = xml.Xml_getElement_wConv ("name", "");
					dtRow ["scr_name"] = xml.Xml_getElement_wConv ("scr_name", "");
					dtRow ["text"] = xml.Xml_getElement_wConv ("text", "");
					dtRow ["img_url"] = xml.Xml_getElement_wConv ("img_url", "");
					str = xml.Xml_getElement_wConv ("img_file", "");
					// An img_file value shorter than 8 characters, including an empty one, is not
					// kept; the column is set to null instead.
					if (str.Length >= 8) dtRow ["img_file"] = str;
					else dtRow ["img_file"] = null;
					dtRow ["time_str"] = xml.Xml_getElement ("time_str", "");
					// A missing or unreadable time_tk becomes 0, which sorts such rows ahead of
					// every dated row.
					dtRow ["time_tk"] = xml.Xml_getInt64 ("time_tk", 0);
					dtRow ["account"] = xml.Xml_getElement_wConv ("account", "");
					dtRow ["reply"] = xml.Xml_getElement ("reply", "");
					dtRow ["retweet"] = xml.Xml_getElement ("retweet", "");
					dtRow ["api"] = xml.Xml_getElement_wConv ("api", "");
					dtRow ["api_link"] = xml.Xml_getElement_wConv ("api_link", "");
					table.Rows.Add (dtRow);
					i++;
				} // for ---------

				// i is now the number of rows added, which is also the first Num not yet used.
				nextNum = i;
				if (twGirlsForm.DebugNow) log (prn + KjString.str_End); // -----------
				return KjString.OK_PREFIX;
			}
			catch (Exception e0) {
				eLog (prn + e0.ToString ());
				return KjString.NG_PREFIX + e0.ToString ();
			}
		}

		/// <summary>
		/// Returns the number of bytes read into bDat, or -1 on any exception; callers test for a
		/// negative or small size rather than catching.
		/// </summary>
		private int readFile (string fname, out byte[] bDat) {
			string prn = "[readFile]";
			bDat = null;
			int bDatSz = -1;

			try {
				log (prn + " Reading...");
				KjLog kjLog = new KjLog (fname, false);
				kjLog.readBinData (-1, ref bDat, out bDatSz);
				kjLog.Close ();
				log (prn + " Read OK");
				return bDatSz;
			}
			catch {
				return -1;
			}
		}

		//--------------------------------------------------
		// Bind-----
		// dataSet必要
		public string Bind (int pageId, BindAction mode) {
			// Points the tab's DataGridView at a DataTable and restores the selection. The order
			// matters: the grid is disabled and layout suspended before DataSource is swapped, the
			// old source is disposed only after the grid points at the new table, and the grid is
			// re-enabled and focused only at the end, and only when DGRID_ENABLE is set. On
			// success the tab's bind-order counter is then moved from 1 to 2.
			string prn = "[Bind]";
			int prevNum = -1;
			try {
				if (twGirlsForm.DebugNow) prn += "[pageId=" + pageId + "]";
				if (twGirlsForm.DebugNow) log (prn + KjString.str_Enter + ", mode=" + (int) mode);

				// twDataSet列挙開始前にTxtTweetをキャンセル
				_f1.TwTabManager.set_mouseHitPos (pageId, -1, -1);

				// dataSource順によっては落ちたり、入力できなかったりするので、
				// check
				DataGridView dGrid = _f1.TwTabManager.get_dGridview (pageId);
				// Without the grid there is nothing to bind, so the call fails before any flag or
				// table is touched.
				if (dGrid == null) {
					string reason = prn + " dGrid null for pageId";
					eLog (reason);
					return KjString.NG_PREFIX + reason;
				}
				// check
				DataSet ds = null;
				// The dummy case binds a brand-new empty table; the tab's stored DataSet is left
				// untouched.
				if ((mode & BindAction.DUMMY_DSET) == BindAction.DUMMY_DSET) {
					string reason = readXml_dSet_inside (null, out ds, out int nextNum);
					if (reason.StartsWith (KjString.NG_PREFIX, StringComparison.Ordinal)) {
						reason = prn + " readXml_dSet_inside(null,...) returned " + reason;
						eLog (reason);
						return KjString.NG_PREFIX + reason;
					}
				}
				else {
					// Otherwise the tab's own DataSet is bound, and a tab without one fails here
					// before locking.
					ds = _f1.TwTabManager.get_TwDataSet (pageId);
					if (ds == null) {
						string reason = prn + " dset null for pageId";
						eLog (reason);
						return KjString.NG_PREFIX + reason;
					}
				}
				if (twGirlsForm.DebugNow) log (prn + " got dataSet");

				if (twGirlsForm.DebugNow) log (prn + " Locker[" + pageId + "] locking...");
				// Held while the grid's source is swapped and the selection is read and restored,
				// so no add or delete changes the rows in between.
				lock (_f1.TwTabManager.getLocker (pageId)) {
					// Dispose 前の前処理開始
					_f1.SuspendLayout ();
					// The grid is disabled here and stays disabled unless DGRID_ENABLE is given,
					// in which case it is enabled after the lock is released.
					dGrid.Enabled = false;
					int prevRowIdx = -1;
					// CurrentRow is null when nothing is selected, which throws here; the empty
					// catch leaves prevRowIdx at -1.
					try {
						prevRowIdx = dGrid.CurrentRow.Index;
					}
					catch {
					}
					if (twGirlsForm.DebugNow) log (prn + " prevRowIdx=" + prevRowIdx);
					if (prevRowIdx >= 0 && dGrid.RowCount > 0) {
						try {
							// prevNum is the Num of the row selected before the swap, or -1 when
							// there is none or the cell does not hold an int.
							prevNum = (int) dGrid ["clm_Num", prevRowIdx].Value;
						}
						catch {
						}
					}
					if (twGirlsForm.DebugNow) log (prn + "[DEBUG] RowCount=" + dGrid.RowCount + " prevRowIdx=" + prevRowIdx + " prevNum=" + prevNum);

					// dataSource順によっては落ちたり、入力できなかったりする
					object backupDt_ds = dGrid.DataSource;
					// The previous source is captured first and disposed only after the grid
					// refers to the new table.
					dGrid.DataSource = ds.Tables [0];
					if (backupDt_ds != null) {
						try {
							// Only a DataTable source is disposed; for any other kind of source
							// the attempt ends in the empty catch.
							var dt = backupDt_ds as DataTable;
							dt.Dispose ();
						}
						catch {
						}
					}
					//Dispose 前の前処理終了

					if ((mode & BindAction.SELECT_PREV_NUM) == BindAction.SELECT_PREV_NUM) {
						// Selects the row that now carries the Num saved by an earlier Bind with
						// SAVE_PREV_NUM. Matching by Num rather than by row index keeps the same
						// post selected after sorting or new rows have moved it. A saved value
						// below 0 skips the search.
						int newRowIdx = -1;
						int searchNum = _f1.TwTabManager.get_previousSelectedNum (pageId);
						if (searchNum >= 0) {
							try {
								for (int r1 = 0; r1 < dGrid.RowCount; r1++) {
									int num1 = (int) dGrid ["clm_Num", r1].Value;
									if (searchNum == num1) {
										// Setting CurrentCell to the row's text cell makes that
										// row the selected one.
										dGrid.CurrentCell = dGrid ["clm_text", r1];
										newRowIdx = r1;
										break;
									}
								}
							}
							catch (Exception e1) {
								eLog (prn + e1.ToString ());
							}
							if (twGirlsForm.DebugNow) log (prn + " Select prev Num (=" + searchNum + "), selectedRow=" + newRowIdx);
						}
					} // if

					// The saved value is read by the SELECT_PREV_NUM step above before it is
					// overwritten here, so with both flags the selection is restored from the
					// previous Bind and then the current row is saved for the next. Without
					// SAVE_PREV_NUM the saved value is reset to -1, so the next reselect does
					// nothing.
					if ((mode & BindAction.SAVE_PREV_NUM) == BindAction.SAVE_PREV_NUM) _f1.TwTabManager.set_previousSelectedNum (pageId, prevNum);
					else _f1.TwTabManager.set_previousSelectedNum (pageId, -1);
				} // locker
				if (twGirlsForm.DebugNow) log (prn + " Locker[" + pageId + "] UnLocked");

				// Without this flag the grid is left disabled, as it was set inside the lock, and
				// no size adjustment or focus happens.
				if ((mode & BindAction.DGRID_ENABLE) == BindAction.DGRID_ENABLE) {
					// bindDataGridView 終わり後の後処理開始
					_f1.tabControl1_adjustSize ();

					// dataSource順によっては落ちたり、入力できなかったりする
					dGrid.Enabled = true;
					dGrid.Focus ();
				}

				// Layout suspended before the swap is resumed here for both flag settings, and
				// then applied once.
				_f1.ResumeLayout (false);
				_f1.PerformLayout ();

				// Called on the successful path only, after the grid shows the new table.
				setBindOrder_from1to2 (pageId);

				return KjString.OK_PREFIX;
			}
			catch (Exception e0) {
				return KjString.NG_PREFIX + e0.ToString ();
			}
		}

		/// <summary>
		/// Moves the tab's bind-order counter with setAifB(2, 1), using the states listed in the
		/// in-code comment. When the call returns false the counter keeps its value, and only a
		/// debug line with that value is written; there is no retry. Exceptions are logged and not
		/// passed on.
		/// </summary>
		private void setBindOrder_from1to2 (int pageId) {
			string prn = "[setBindOrder_from1to2][pageId=" + pageId + "]";
			try {
				if (twGirlsForm.DebugNow) log (prn + KjString.str_Enter);
				MonitoredInt bindOrder = _f1.BindOrderManager.get (pageId);
				// 0:準備中, 1:QNAE実行中, 2:dGridView表示済
				if (bindOrder.setAifB (2, 1)) {
					if (twGirlsForm.DebugNow) log (prn + " BindOrder 1→2 OK");
				}
				else {
					if (twGirlsForm.DebugNow) log (prn + " BindOrder 1→2 FAILED!, 現在値=" + bindOrder.Value);
				}
				if (twGirlsForm.DebugNow) log (prn + KjString.str_End);
			}
			catch (Exception e0) {
				eLog (prn + e0.ToString ());
			}
		}

		 //twDataGridView1_RowHeightChanged() 内部用
		public string getTextColumn (int pageId, int rowIndex) {
			// rowIndex is used as a table row index, so it gives the text of the row shown in the
			// grid only while the grid lists the table's rows in the same order.
			try {
				KjDataSet kjDataSet = _f1.TwTabManager.get_KjDataSet (pageId);
				if (kjDataSet == null) {
					return KjString.NG_PREFIX + " KjDataSet is null for pageId=" + pageId;
				}
				lock (_f1.TwTabManager.getLocker (pageId)) {
					return kjDataSet.get_contentsStr (0, rowIndex, "text", "");
				}
			}
			catch (Exception e0) {
				return KjString.NG_PREFIX + e0.ToString ();
			}
		}

		//------------------------------
		public bool setString_byKey (int pageId, int Num, string cName, string str) {
			// The row is located by its Num key, not by position, so the call stays correct after
			// sorts. A missing table or any exception gives false.
			try {
				KjDataSet kjDataSet = _f1.TwTabManager.get_KjDataSet (pageId);
				if (kjDataSet == null) {
					return false;
				}
				lock (_f1.TwTabManager.getLocker (pageId)) {
					return kjDataSet.setContents_byKey (0, Num, cName, str);
				}
			}
			catch {
				return false;
			}
		}

		/// <summary>
		/// Callers must tell three results apart: an NG-prefixed string when the tab has no table,
		/// null when no row has that id or on an exception, and otherwise the column value, with a
		/// null or non-string cell returned as an empty string.
		/// </summary>
		public string searchString_by_writeId (int pageId, string id, string columnName) {
			try {
				KjDataSet kjDataSet = _f1.TwTabManager.get_KjDataSet (pageId);
				if (kjDataSet == null) {
					return KjString.NG_PREFIX + " KjDataSet is null for pageId=" + pageId;
				}
				lock (_f1.TwTabManager.getLocker (pageId)) {
					int rowIndex = kjDataSet.getRowIndexIfEquals (0, "id", id, false);
					if (rowIndex < 0) {
						return null;
					}

					// The cast with "as" turns DBNull, or any non-string value, into null, which
					// the next check maps to "".
					string tmp = kjDataSet.DataSet.Tables [0].Rows [rowIndex] [columnName] as string;
					if (tmp == null) {
						return "";
					}
					return tmp;
				}
			}
			catch {
				return null;
			}
		}

		//--------------------------------------------------
		public string[] getValues (int pageId, int pKey) {
			// Always returns an 11-slot array in a fixed order: name, id, formatted time,
			// scr_name, text, account, reply, retweet, img_url, api, api_link. Slots stay null
			// when the tab has no table or when a read throws partway through.
			string[] ret = new string[11];

			try {
				KjDataSet kjDataSet = _f1.TwTabManager.get_KjDataSet (pageId);
				if (kjDataSet == null) {
					return ret;
				}
				lock (_f1.TwTabManager.getLocker (pageId)) {
					ret [0] = kjDataSet.getString_byKey (pKey, "name", "");
					ret [1] = kjDataSet.getString_byKey (pKey, "id", "");
					// time_tk is shifted by TzOffsetTicks into the configured zone before being
					// split into year to second and formatted with the zone name; with an offset
					// of 540 minutes, a stored 03:00 becomes 12:00.
					long tk_tw = kjDataSet.getLong_byKey (pKey, "time_tk", 0); // Tw時刻の目盛
					tk_tw += TzOffsetTicks; // tZoneの目盛
					int[] i6 = KjTime.convTicksToYMDHMS (tk_tw);
					ret [2] = KjTime.createRfc822string (i6, tZone);
					ret [3] = kjDataSet.getString_byKey (pKey, "scr_name", "");
					ret [4] = kjDataSet.getString_byKey (pKey, "text", "");
					ret [5] = kjDataSet.getString_byKey (pKey, "account", "");
					ret [6] = kjDataSet.getString_byKey (pKey, "reply", "");
					ret [7] = kjDataSet.getString_byKey (pKey, "retweet", "");
					ret [8] = kjDataSet.getString_byKey (pKey, "img_url", ""); // img_fileではなく img_url
					ret [9] = kjDataSet.getString_byKey (pKey, "api", "");
					ret [10] = kjDataSet.getString_byKey (pKey, "api_link", "");
				}
				if (twGirlsForm.DebugNow) {
					log ("[getValues]" + "[pageId=" + pageId + "]" + "[Num=" + pKey + "] "
						+ "id=" + ret [1] + " img_url=" + ret [8] + " account=" + ret [5] + " api=" + ret [9]);
				}
				return ret;
			}
			catch {
				return ret;
			}
		}

		//---------------------------
		public int getDeffMin (long ticks00) {
			// Returns the minutes between ticks00, shifted by the zone offset, and KjTime.Now,
			// computed in whole seconds; a difference of 300 seconds gives 300 / 60 = 5. Any
			// exception gives 0.
			try {
				int offMin;
				KjTime.convTime_tZone (tZone, "tZone?", out offMin);
				long ticksSec	= KjTime.convTicksToSec (ticks00) + (offMin * 60L);
				long secNow		= KjTime.convTicksToSec (KjTime.Now);
				long secDeff	= secNow - ticksSec;
				int minDeff		= (int) secDeff / 60;
				return minDeff;
			}
			catch {
				return 0;
			}
		}

		//--------------------------------------------------
		// set timeline のときだけ使用
		public void deleteTweets_byScreenName (int pageId, string target_scrname, string sortColumn) {
			// Exact, case-sensitive match on scr_name; the table is re-sorted by sortColumn
			// afterwards when one is given.
			deleteTweets_ifEquals (pageId, "scr_name", target_scrname, sortColumn);
		}

		public void deleteTweets_byWriteId (int pageId, string writeId, string sortColumn) {
			deleteTweets_ifEquals (pageId, "id", writeId, sortColumn);
		}

		/// <summary>
		/// target_scr_name is simply the value compared in columnName, whatever that column is;
		/// deleteTweets_byWriteId passes an id through it.
		/// </summary>
		public void deleteTweets_ifEquals (int pageId, string columnName, string target_scr_name, string sortColumn) {
			string prn = "[deleteTweets_ifEquals][" + columnName + "]";

			try {
				log (prn + KjString.str_Enter + ", target_scr_name=" + target_scr_name);
				KjDataSet kjDataSet = _f1.TwTabManager.get_KjDataSet (pageId);
				if (kjDataSet == null) {
					eLog (prn + " KjDataSet is null for pageId=" + pageId);
					return;
				}
				if (twGirlsForm.DebugNow) log (prn + " Locker[" + pageId + "] locking...");
				lock (_f1.TwTabManager.getLocker (pageId)) {
					int delIdx;
					// A fresh first-match search runs after each removal, because removing a row
					// shifts the indices after it. The loop ends when no row matches, or when
					// removeRow reports failure, which keeps a row that cannot be removed from
					// looping forever. The cost grows with the number of matches times the row
					// count.
					do {
						delIdx = kjDataSet.getRowIndexIfEquals (0, columnName, target_scr_name, false);
					} while (delIdx >= 0 && kjDataSet.removeRow (0, delIdx));

					// Sorting is optional and happens only after all removals, inside the same
					// lock.
					if (string.IsNullOrEmpty (sortColumn) == false) kjDataSet.sort (0, sortColumn, true);
				}
				if (twGirlsForm.DebugNow) log (prn + " Locker[" + pageId + "] UnLocked");
				log (prn + KjString.str_End);
			}
			catch (Exception e0) {
				eLog (prn + e0.ToString ());
			}
		}

		//--------------------------------------------------
		public void deleteTweets_ifNotEquals (int pageId, string columnName, Hashtable tg_scrnames, string sortColumn) {
			string prn = "[deleteTweets_ifNotEquals][" + columnName + "]";

			try {
				log (prn + KjString.str_Enter);
				// A null or empty name set returns before any row is touched.
				if (tg_scrnames == null || tg_scrnames.Count < 1) {
					return;
				}
				KjDataSet kjDataSet = _f1.TwTabManager.get_KjDataSet (pageId);
				if (kjDataSet == null) {
					eLog (prn + " KjDataSet is null for pageId=" + pageId);
					return;
				}
				if (twGirlsForm.DebugNow) log (prn + " Locker[" + pageId + "] locking...");
				lock (_f1.TwTabManager.getLocker (pageId)) {
					int delIdx;
					do {
						// Rows are found and removed one at a time, with a fresh search after each
						// removal, as in deleteTweets_ifEquals.
						delIdx = kjDataSet.getRowIndexIfEquals_ssC (true, 0, columnName, tg_scrnames);
					} while (delIdx >= 0 && kjDataSet.removeRow (0, delIdx));

					if (string.IsNullOrEmpty (sortColumn) == false) kjDataSet.sort (0, sortColumn, true);
				}
				if (twGirlsForm.DebugNow) log (prn + " Locker[" + pageId + "] UnLocked");
				log (prn + KjString.str_End);
			}
			catch (Exception e0) {
				eLog (prn + e0.ToString ());
			}
		}

		//--------------------------------------------------
		public void deleteTweets_ifContains (int pageId, string columnName, string str, collectRowsMode mode) {
			string prn = "[deleteTweets_ifContains][" + columnName + "]";

			try {
				log (prn + KjString.str_Enter + ", str=" + str);
				KjDataSet kjDataSet = _f1.TwTabManager.get_KjDataSet (pageId);
				if (kjDataSet == null) {
					eLog (prn + " KjDataSet is null for pageId=" + pageId);
					return;
				}

				// Comparisons are ordinal, and case is ignored only when the IgnoreCase bit is set
				// in mode.
				StringComparison c = StringComparison.Ordinal;
				if ((mode & collectRowsMode.IgnoreCase) == collectRowsMode.IgnoreCase) c = StringComparison.OrdinalIgnoreCase;

				// Matching Num keys are collected first and the rows removed by key after the
				// scan, so no removal disturbs the row indices the scan is still using.
				IntRosary intr = new IntRosary (10, -1);

				if (twGirlsForm.DebugNow) log (prn + " Locker[" + pageId + "] locking...");
				lock (_f1.TwTabManager.getLocker (pageId)) {
					for (int r0 = 0; r0 < kjDataSet.RowCount; r0++) {
						string str0 = kjDataSet.get_contentsStr (0, r0, columnName);
						// The while runs at most once and each break leaves it; this is how a
						// non-matching row is skipped. A null cell is skipped as well.
						while (str0 != null) {
							// 各行の 該当列 を比較
							if ((mode & collectRowsMode.StartsWith) == collectRowsMode.StartsWith) {
								if (!str0.StartsWith (str, c)) break;
							}
							else if ((mode & collectRowsMode.Equals) == collectRowsMode.Equals) {
								if (!str0.Equals (str, c)) break;
							}
							else {
								// A null str makes these string calls throw; the outer catch then
								// logs it, and since removal happens only after the scan, no row
								// is removed.
								if (str0.IndexOf (str, c) < 0) break;
							}
							// 条件一致! 行の Num を記録
							int t_num = kjDataSet.get_contentsInt (0, r0, "Num", -1);
							// A row whose Num cannot be read is left alone rather than stopping
							// the scan.
							if (t_num < 0) break;
							intr.append (t_num);
							break;
						}
					}
					if (intr.Length > 0) {
						for (int i = 0; i < intr.Length; i++) {
							string backup = kjDataSet.removeRow_byKey (0, intr [i]);
							if (twGirlsForm.DebugNow) log (prn + " removeRow_byKey(0, " + intr [i] + ") returned " + backup);
						}
					}
				}
				if (twGirlsForm.DebugNow) log (prn + " Locker[" + pageId + "] UnLocked");

				log (prn + KjString.str_End);
			}
			catch (Exception e0) {
				eLog (prn + e0.ToString ());
			}
		}

		public void deleteTweets_ifContainsInText (int pageId, string str, collectRowsMode col_mode) {
			deleteTweets_ifContains (pageId, "text", str, col_mode);
		}

		//--------------------------------------------------
		public void deleteTweets_byRange (int pageId, string columnName, string strS, string strE, bool igC) {
			// Deletes a contiguous run of rows in the current table order, from the first row
			// whose columnName equals strS through the first row at or after it that equals strE,
			// both included. Nothing is deleted unless the end row is found. A null strS starts
			// the run at the first row. With ids in row order A, B, C, D and strS B, strE C, rows
			// B and C are removed.
			string prn = "[deleteTweets_byRange][pageId=" + pageId + "]";
			try {
				log (prn + KjString.str_Enter + ", columnName=" + columnName + " strS=" + strS + ", strE=" + strE + " igC=" + igC);
				KjDataSet kjDataSet = _f1.TwTabManager.get_KjDataSet (pageId);
				if (kjDataSet == null) {
					eLog (prn + " KjDataSet is null for pageId=" + pageId);
					return;
				}
				StringComparison cM = StringComparison.Ordinal;
				if (igC) cM = StringComparison.OrdinalIgnoreCase;
				IntRosary intr = new IntRosary (10, -1);

				if (twGirlsForm.DebugNow) log (prn + " Locker[" + pageId + "] locking...");
				lock (_f1.TwTabManager.getLocker (pageId)) {
					bool start = false;
					// A null strS opens the run at the very first row without any comparison.
					if (strS == null) start = true;
					bool end = false;
					for (int r0 = 0; r0 < kjDataSet.RowCount; r0++) {
						string str0 = kjDataSet.get_contentsStr (0, r0, columnName);
						if (str0 != null) {
							// 相手行を検索
							// 自分行
							if (start == false && str0.Equals (strS, cM)) start = true;
							// 相手行
							if (start == true && str0.Equals (strE, cM)) end = true;
						}
						// 自行削除
						if (start == true) {
							int t_num = kjDataSet.get_contentsInt (0, r0, "Num", -1);
							// An unreadable Num stops the scan; if the end row was not reached
							// yet, end is still false and nothing is deleted.
							if (t_num < 0) break;
							intr.append (t_num);
							if (end == true) break;
						}
					}
					// Removal by key happens only when the closing row was found; a run that
					// reaches the last row without it is dropped whole.
					if (end == true && intr.Length > 0) {
						for (int i = 0; i < intr.Length; i++) {
							string backup = kjDataSet.removeRow_byKey (0, intr [i]);
							if (twGirlsForm.DebugNow) log (prn + " removeRow_byKey(0, " + intr [i] + ") returned " + backup);
						}
					}
				}
				if (twGirlsForm.DebugNow) log (prn + " Locker[" + pageId + "] UnLocked");
				log (prn + KjString.str_End);
			}
			catch (Exception e0) {
				eLog (prn + e0.ToString ());
			}
		}

		/// <summary>
		/// Uses the exact, case-sensitive range delete on "id"; exceptions are swallowed.
		/// </summary>
		public void deleteTweets_by_writeId (int pageId, string id_S, string id_E) {
			string prn = "[deleteTweets_by_writeId][pageId=" + pageId + "]";

			try {
				log (prn + KjString.str_Enter + ", id_S=" + id_S + " id_E=" + id_E);
				deleteTweets_byRange (pageId, "id", id_S, id_E, false);
				log (prn + KjString.str_End);
			}
			catch {
			}
		}

		/// <summary>
		/// intr holds Num keys, not grid row indices. The result is -1 for a null intr, 0 for an
		/// empty one, -2 when the tab has no table, -3 when an exception is thrown before the lock,
		/// and otherwise the number of removals whose result did not start with the NG prefix.
		/// </summary>
		public int deleteTweets_bySelectedRows (int pageId, IntRosary intr) {
			string prn = "[deleteTweets_bySelectedRows][pageId=" + pageId + "]";
			int ret = -3; // -1: intr null, -2: ds NG, 0 <= : 成功した件数
			try {
				log (prn + KjString.str_Enter);
				if (intr == null) {
					return -1;
				}
				if (intr.Length < 1) {
					return 0;
				}
				KjDataSet kjDataSet = _f1.TwTabManager.get_KjDataSet (pageId);
				if (kjDataSet == null) {
					eLog (prn + " KjDataSet is null for pageId=" + pageId);
					return -2;
				}
				if (twGirlsForm.DebugNow) log (prn + " Locker[" + pageId + "] locking...");
				lock (_f1.TwTabManager.getLocker (pageId)) {
					// From here on an exception returns the count of rows removed so far.
					ret = 0;
					for (int i = 0; i < intr.Length; i++) {
						string backup = kjDataSet.removeRow_byKey (0, intr [i]);
						if (twGirlsForm.DebugNow) log (prn + " removeRow_byKey(0, " + intr [i] + ") returned " + backup);
						if (backup.StartsWith (KjString.NG_PREFIX, StringComparison.Ordinal) == false) ret++;
					}
				}
				if (twGirlsForm.DebugNow) log (prn + " Locker[" + pageId + "] UnLocked");

				log (prn + KjString.str_End);
			}
			catch (Exception e0) {
				eLog (prn + e0.ToString ());
			}
			return ret;
		}

		//--------------------------------------------------
		public void Sort (int pageId, string sortColumn) {
			// An empty sortColumn leaves the row order unchanged.
			string prn = "[Sort]";
			try {
				log (prn + KjString.str_Enter);
				KjDataSet kjDataSet = _f1.TwTabManager.get_KjDataSet (pageId);
				if (kjDataSet == null) {
					eLog (prn + " KjDataSet is null for pageId=" + pageId);
					return;
				}
				if (twGirlsForm.DebugNow) log (prn + " Locker[" + pageId + "] locking...");
				lock (_f1.TwTabManager.getLocker (pageId)) {
					if (string.IsNullOrEmpty (sortColumn) == false) {
						kjDataSet.sort (0, sortColumn, true);
					}
				}
				if (twGirlsForm.DebugNow) log (prn + " Locker[" + pageId + "] UnLocked");
				log (prn + KjString.str_End);
			}
			catch (Exception e0) {
				eLog (prn + e0.ToString ());
			}
		}

		/// <summary>
		/// For a file, fewer than one byte read, including readFile's -1 on failure, is reported as
		/// NG "EMPTY:" followed by the name. For text, the UTF-8 bytes and their count are
		/// returned, and a null result from the conversion is reported as NG "EMPTY:".
		/// </summary>
		private string get_as_byteArray (string xml, bool isFile, out byte[] bDat, out int bDatSz) {
			string prn = "[get_as_byteArray]";
			bDat = null;
			bDatSz = -1;

			try {
				if (isFile == true) {
					bDatSz = readFile (xml, out bDat);
					if (twGirlsForm.DebugNow) log (prn + " xml=" + xml + " size=" + bDatSz);
					if (bDatSz < 1) {
						return (KjString.NG_PREFIX
							+ "EMPTY:" + xml);
					}
				}
				else {
					bDat = ByteConv.ToUtf8 (xml);
					if (bDat == null) {
						return (KjString.NG_PREFIX
							+ "EMPTY:");
					}
					bDatSz = bDat.Length;
				}
				return KjString.OK_PREFIX;
			}
			catch (Exception e0) {
				eLog (prn + e0.ToString ());
				return KjString.NG_PREFIX + e0.ToString ();
			}
		}

		//--------------------------------------------------
		public void deleteTweets_byAccount (int pageId, string my_scrname, bool includeMode) {
			// Removes rows whose account cell names my_scrname. The cell can hold several packed
			// entries; each is cut down to the text after its last "(" and before the next ")", so
			// "acct(abc)" gives "abc", while an entry without brackets is compared whole. Matching
			// is by Num after the scan, as in deleteTweets_ifContains.
			string prn = "[deleteTweets_byAccount]" + "[" + my_scrname + "]";
			try {
				log (prn + KjString.str_Enter + ", includeMode=" + includeMode);
				KjDataSet kjDataSet = _f1.TwTabManager.get_KjDataSet (pageId);
				if (kjDataSet == null) {
					eLog (prn + " KjDataSet is null for pageId=" + pageId);
					return;
				}

				// 削除対象列を検索
				IntRosary intr = new IntRosary (10, -1);
				if (twGirlsForm.DebugNow) log (prn + " Locker[" + pageId + "] locking...");
				lock (_f1.TwTabManager.getLocker (pageId)) {
					for (int r0 = 0; r0 < kjDataSet.RowCount; r0++) {
						string str0 = kjDataSet.get_contentsStr (0, r0, "account");
						while (str0 != null) {
							if (twGirlsForm.DebugNow) log (prn + "[" + r0 + "] account=" + str0);
							// 検索したい行の情報 "account" 列内には、カンマ区切りで複数の情報があり、
							// このメソッドの引数 my_scrname と一致する要素がひとつでもあれば削除
							// ⇒ "by account" （本来は「by タブ・メンバー」 と言うべき）
							// カンマ区切りで分解して引数 my_scrname と一致する要素がひとつでもあれば、
							// その行を削除する。

							string[] blks = KjString.yinyangUnpack (str0);
							// With includeMode false only rows credited to a single account are
							// candidates, so a post also fetched through another account is kept.
							if (blks == null || (blks.Length > 1 && includeMode == false)) break;
							bool hit = false;
							for (int b = 0; b < blks.Length; b++) {
								KjString line = new KjString (blks [b]);
								if (line.DivideRev ("(", null)) line.useLatter ();
								if (line.Divide (")", null)) line.useFormer ();
								// Entries that end up empty after cutting are skipped rather than
								// compared.
								if (line.not_NOZLS) {
									if (twGirlsForm.DebugNow) log (prn + "[" + r0 + "] my_scrname=" + line.String);
									if (line.Equals (my_scrname)) {
										hit = true;
										break;
									}
								}
							}
							if (hit == false) break;
							int t_num = kjDataSet.get_contentsInt (0, r0, "Num", -1);
							if (t_num < 0) break;
							intr.append (t_num);
							if (twGirlsForm.DebugNow) log (prn + "[" + r0 + "] Num=" + t_num
								+ " 削除対象");
							break;
						}
					}
					if (intr.Length > 0) {
						for (int i = 0; i < intr.Length; i++) {
							string backup = kjDataSet.removeRow_byKey (0, intr [i]);
							if (twGirlsForm.DebugNow) log (prn
								+ " removeRow_byKey(0, " + intr [i] + ") returned " + backup);
						}
					}
				}
				if (twGirlsForm.DebugNow) log (prn + " Locker[" + pageId + "] UnLocked");
				log (prn + KjString.str_End);
			}
			catch (Exception e0) {
				eLog (prn + e0.ToString ());
			}
		}

		//==================================================
		// dataSet に追加
		//	tStr:		  twitter.Serch_takeMsg(), twitter.TL_takeMsg() が返したTripleObj
		public string addDataRows (int pageId, TripleStr tStr, ref int affected) {
			// Drains the blocks queued in tStr and adds one row per new post to the tab's table,
			// taking Num values from the tab's NextNum. A post whose id is already present is not
			// added again; the fetching account is added to its account cell instead, and affected
			// still grows. The table is re-sorted by time_tk and NextNum stored back in the same
			// lock. affected is only ever added to, so the caller must reset it.
			string prn = "[addDataRows]";
			try {
				if (twGirlsForm.DebugNow) {
					prn += "[pageId=" + pageId + "]";
					log (prn + KjString.str_Enter);
				}

				KjDataSet kjDataSet = _f1.TwTabManager.get_KjDataSet (pageId);
				if (kjDataSet == null) {
					string e0 = prn + " KjDataSet is null for pageId=" + pageId;
					eLog (e0);
					return KjString.NG_PREFIX + e0;
				}
				// pageId is passed by ref, and the possibly updated value is what the lock and
				// NextNum use below. A null name aborts before any row is read or changed.
				string pageId_str = _f1.TwTabManager.get_pageId_str (ref pageId);
				if (twGirlsForm.DebugNow) log (prn + " pageId=" + pageId + " pageId_str=" + pageId_str);

				if (pageId_str == null) {
					return KjString.NG_PREFIX + " ? pageId_str";
				}

				if (twGirlsForm.DebugNow) log (prn + " StatusDataSet.Locker locking...");
				lock (_f1.TwTabManager.getLocker (pageId)) {
					// Continuing from NextNum keeps Num unique across calls; a repeated key would
					// make Rows.Add throw, because Num is the table's primary key.
					int i = _f1.TwTabManager.get_NextNum (pageId);
					for (;;) {
						if (twGirlsForm.DebugNow) log (prn + " 次のdtRow[\"Num\"]=" + i);

						object[] wk = null;
						// Each queued entry yields a kind and three strings; a null result means
						// the queue is empty and ends the loop.
						int kind = ((TripleObj) tStr).getTop_nM (ref wk, true);
						if (wk == null) break;
						string my_scrname = wk [0] as string;
						KjString blk = new KjString (wk [1] as string);
						string account_str = wk [2] as string;
						// An entry without an account name is credited to "(Unknown)" so the
						// account cell is never left empty.
						if (string.IsNullOrEmpty (account_str)) account_str = "(Unknown)";
						// debug
						if (twGirlsForm.DebugNow) log (prn + "[次のNum=" + i + "]"
							+ "[DEBUG] kind=" + kind + " my_scrname=" + my_scrname
							+ " account_str=" + account_str + " blk=" + blk.String);
						// 重複チェック
						KjString retweeted_blk = null;
						// The embedded retweeted_status block is extracted once per entry; an
						// empty result is treated as absent. Only the final branch uses it.
						retweeted_blk = new KjString (blk.Xml_getElement ("retweeted_status", null));
						if (retweeted_blk.NOZLS) retweeted_blk = null;
						if (kind == 3) {

							// 検索結果
							KjString id4srch = new KjString (blk.Xml_getElement ("id", null));
							// An id of the form a:b:123 keeps only 123, which is what the
							// duplicate check compares.
							id4srch.useLatter_lastIndexOf (':'); // Search では、最後の ':' に続く部分がウエブコール用ID
							while (id4srch.not_NOZLS) {
								int d_rowIndex = kjDataSet.getRowIndexIfEquals (0, "id", id4srch.String, false);
								if (twGirlsForm.DebugNow) log (prn + " id=" + id4srch.String + ", rIdx=" + d_rowIndex);
								// Already present: account_str is added to the row's packed
								// account list, or written directly when the cell is empty, and
								// the entry is counted without adding a row.
								if (d_rowIndex >= 0) {
									string dest_acc = kjDataSet.get_contentsStr (0, d_rowIndex, "account");
									if (string.IsNullOrEmpty (dest_acc)) {
										kjDataSet.set_contents (0, d_rowIndex, "account", account_str);
									}
									else {
										string tmp0 = KjString.yinyangPackAppend (dest_acc, account_str, false);
										kjDataSet.set_contents (0, d_rowIndex, "account", tmp0);
									}
									affected++;
									break;
								}

								// new
								DataRow dtRow = kjDataSet.DataSet.Tables [0].NewRow ();
								// Num
								dtRow ["Num"] = i;
								// id
								dtRow ["id"] = id4srch.String;
								// front flag
								dtRow ["flag"] = "";

								//----------------------------------------
								// Name, Scr_name
								KjString author = new KjString (blk.Xml_getElement ("author", ""));
								string tmp1 = author.Xml_getElement_wConv ("name", ""); // 検索結果は表示名しか拾わない
								string Name = null;
								string scr_name = null;
								bool usedNames = false;
								var t_author = new KjString (tmp1);
								// The author name is read as "scr_name (display name)". If the
								// name cache already knows that scr_name, the cached name is used;
								// otherwise the bracketed part, after HTML entity decoding,
								// becomes the name and is added to the cache. "abc (Display)"
								// gives scr_name abc and name Display.
								if (t_author.Divide (" (", "")) {
									// "scr_name (表示名)"
									scr_name = t_author.DivFormer.Trim (KjString.SpCrLfChars);
									if (string.IsNullOrEmpty (scr_name)) scr_name = null;
									else {
										Name = twGirlsForm.Names.Name (scr_name);
										if (string.IsNullOrEmpty (Name)) {
											t_author.useLatter (); // "表示名)"
											t_author.Trim (null, KjString.SpCrLfChars);
											t_author.trimTail (1, null, true); // "表示名"
											// An empty bracketed part resets both values, so the
											// fallback below uses the whole author string as the
											// name and takes scr_name from the author uri.
											if (t_author.NOZLS) {
												Name = scr_name = null;
											}
											else {
												Name = HttpAccess.convHtmlmetaToString (t_author.String);
												Name = webPageFormParams.convFromHtmlMetaToChar (Name);
												dtRow ["name"] = Name;
												twGirlsForm.Names.add (scr_name, Name);
											}
										}
										else {
											usedNames = true;
											dtRow ["name"] = Name;
											if (twGirlsForm.DebugNow) log (prn + " got " + Name + " by Names.Name(" + scr_name + ")");
										}
									}
								}

								// Also reached when the author text has no " (" at all or an empty
								// part before it.
								if (Name == null) {
									Name = HttpAccess.convHtmlmetaToString (tmp1);
									Name = webPageFormParams.convFromHtmlMetaToChar (Name);
									dtRow ["name"] = Name;
								}

								//----------------------------------------
								// text
								tmp1 = blk.Xml_getElement_wConv ("title", "");
								string text = HttpAccess.convHtmlmetaToString (tmp1);
								text = webPageFormParams.convFromHtmlMetaToChar (text);
								dtRow ["text"] = text;

								//----------------------------------------
								// img_url
								var link_img = new KjString (blk.Xml_getTag_byAttr ("link", 0, "rel", "image", false));
								// img_url is the text between href=" and the next double quote
								// inside the link tag whose rel is image; when there is no href
								// the column stays unset.
								if (link_img.Divide ("href=\"", null)) {
									link_img.useLatter ();
									link_img.useFormer ('"');
									dtRow ["img_url"] = link_img.String;
									if (twGirlsForm.DebugNow) log (prn + "[" + i + "] dtRow[\"img_url\"]=" + link_img.String);
								}
								dtRow ["img_file"] = null;

								//----------------------------------------
								// time_str and time_tk
								tmp1 = blk.Xml_getElement ("published", "");
								dtRow ["time_str"] = tmp1;
								// published is stored both as text and, through getTicks, as
								// ticks; an unparsable value stores getTicks's negative code,
								// which sorts ahead of every real time.
								dtRow ["time_tk"] = getTicks (tmp1);

								//----------------------------------------
								dtRow ["account"] = account_str;
								dtRow ["reply"] = "";
								// The cache is updated only when the name did not already come
								// from it, so a cached name is not overwritten.
								if (string.IsNullOrEmpty (scr_name) == false) {
									dtRow ["scr_name"] = scr_name;
									if (usedNames == false) twGirlsForm.Names.add (scr_name, Name);
								}
								else {
									// uri (保険)
									var uri = new KjString (author.Xml_getElement ("uri", ""));
									var user = new KjString (uri.String);
									user.TrimEnd ('/');
									// Fallback: scr_name becomes the last path segment of the
									// author uri once trailing slashes are trimmed, so a uri
									// ending ".../abc/" gives "abc".
									user.useLatter_lastIndexOf ('/');
									if (user.not_NOZLS) {
										dtRow ["scr_name"] = user.String;
										twGirlsForm.Names.add (user.String, Name);
										scr_name = user.String; // debug用
									}
								}
								if (twGirlsForm.DebugNow) log (prn
									+ "[" + i + "] name=" + Name + " scr_name=" + scr_name + " text=" + text);

								//----------------------------------------
								// 実際の memory 上のデータ
								kjDataSet.DataSet.Tables [0].Rows.Add (dtRow);
								// i and affected grow only after the row is in the table, and the
								// break leaves the one-pass while.
								i++;
								affected++;
								break;
							} // while
						} // if

						else if (kind == 8) {
							//----------------------------------------
							KjString id = new KjString (blk.Xml_getElement ("id", null));
							// The existing-row check and the new row both use only the text after
							// the last '/'.
							id.useLatter_lastIndexOf ('/'); // 特に trends ではこの処理が必須
							while (id.not_NOZLS) {
							// 扱い易さのために、TLと同じ部分に格納
								int d_rowIndex = kjDataSet.getRowIndexIfEquals (0, "id", id.String, false);
								if (twGirlsForm.DebugNow) log (prn + " id=" + id.String + ", rIdx=" + d_rowIndex);
								if (d_rowIndex >= 0) {
									string dest_acc = kjDataSet.get_contentsStr (0, d_rowIndex, "account");
									if (string.IsNullOrEmpty (dest_acc)) {
										kjDataSet.set_contents (0, d_rowIndex, "account", account_str);
									}
									else {
										string tmp0 = KjString.yinyangPackAppend (dest_acc, account_str, false);
										kjDataSet.set_contents (0, d_rowIndex, "account", tmp0);
									}
									affected++;
									break;
								}

								//----------------------------------------
								// new
								DataRow dtRow = kjDataSet.DataSet.Tables [0].NewRow ();
								// Num
								dtRow ["Num"] = i;
								// id
								dtRow ["id"] = id.String;
								// front flag
								dtRow ["flag"] = "";
								//----------------------------------------
								// Name
								KjString author = new KjString (blk.Xml_getElement ("author", ""));
								string tmp1 = author.Xml_getElement_wConv ("name", ""); // 検索結果は表示名しか拾わない
								string scr_name = null;
								string Name = null;
								// Without an author name, both columns are set to "?" and the gap
								// is logged.
								if (string.IsNullOrEmpty (tmp1)) {
									tmp1 = "?";
									scr_name = "?";
									log (prn + " <name> NotFound in author=" + author.String);
								}
								else {
									// The name column takes the cached name for the author name
									// when the cache has one, otherwise the author name itself;
									// the scr_name column always gets the author name.
									scr_name = twGirlsForm.Names.Name (tmp1); // "<name>"の結果と同じなので、再調査
									if (string.IsNullOrEmpty (scr_name)) scr_name = tmp1;
								}
								dtRow ["name"] = scr_name;
								dtRow ["scr_name"] = tmp1; // "<name>"の結果と同じ

								//----------------------------------------
								// text
								Name = "";
								KjString summary = new KjString (blk.Xml_getElement_wConv ("summary", ""));
								// A summary starting with '@' keeps only the part after the ':',
								// so "@abc: hello" becomes "hello" once spaces are trimmed; other
								// summaries are used whole.
								if (summary.get_Item (0) == '@') {
									summary.useLatter (':');
									summary.Trim ("", KjString.SpCrLfChars);
								}
								Name = HttpAccess.convHtmlmetaToString (summary.String);
								Name = webPageFormParams.convFromHtmlMetaToChar (Name);
								dtRow ["text"] = Name;

								//----------------------------------------
								// img_url, img_file
								dtRow ["img_url"] = userIcon.IconMode_Refer + tmp1;
								dtRow ["img_file"] = null;

								//----------------------------------------
								// time
								string tmp2 = blk.Xml_getElement ("updated", "");
								dtRow ["time_str"] = tmp2;
								dtRow ["time_tk"] = getTicks (tmp2);

								//----------------------------------------
								dtRow ["account"] = account_str;
								dtRow ["reply"] = "";
								//----------------------------------------
								if (twGirlsForm.DebugNow) log (prn + "[" + i + "] name=" + scr_name + " scr_name=" + tmp1 + " text=" + Name);

								//----------------------------------------
								// 実際の memory 上のデータ
								kjDataSet.DataSet.Tables [0].Rows.Add (dtRow);
								i++;
								affected++;
								break;
							} // while
						} // else if

						//--------------------
						else {
							string id = blk.Xml_getElement ("id", null);
							// An entry without an id is logged and skipped; i and affected stay
							// unchanged.
							if (id == null) {
								eLog (prn + "[i=" + i + "] id NotFound in blk, kind=" + kind + ", blk is:" + KjString.CrLf + blk.String);
							}
							else {
								int tweet_rowIdx = kjDataSet.getRowIndexIfEquals (0, "id", id, false);
								if (twGirlsForm.DebugNow) log (prn + "[i=" + i + "] id=" + id + ", rIdx=" + tweet_rowIdx);
								// For a post already present, the account list and reply list are
								// extended in place; the retweet cell is left as it is.
								if (tweet_rowIdx >= 0) {
									string dest_acc = kjDataSet.get_contentsStr (0, tweet_rowIdx, "account");
									if (string.IsNullOrEmpty (dest_acc)) {
										kjDataSet.set_contents (0, tweet_rowIdx, "account", account_str);
									}
									else {
										string tmp0 = KjString.yinyangPackAppend (dest_acc, account_str, false);
										kjDataSet.set_contents (0, tweet_rowIdx, "account", tmp0);
									}

									// retweetも更新しない(要望あり)

									string reply = blk.Xml_getElement ("in_reply_to_screen_name", "");
									// The reply target is stored as "@name:statusid" and appended
									// only when it differs from the whole existing cell, so the
									// same "@abc:1" arriving twice is stored once.
									if (reply.Length >= 1) {
										reply = "@" + reply
											+ ":" + blk.Xml_getElement ("in_reply_to_status_id", "");
										string dest_reply = kjDataSet.get_contentsStr (0, tweet_rowIdx, "reply");
										if (string.IsNullOrEmpty (dest_reply)) {
											kjDataSet.set_contents (0, tweet_rowIdx, "reply", reply);
										}
										else if (reply.Equals (dest_reply, StringComparison.Ordinal) == false) {
											string tmp1 = KjString.yinyangPackAppend (dest_reply, reply, false);
											kjDataSet.set_contents (0, tweet_rowIdx, "reply", tmp1);
										}
									}
									affected++;
								}
								else {
									//----------------------------------------
									// new
									DataRow dtRow = kjDataSet.DataSet.Tables [0].NewRow ();
									// Num
									dtRow ["Num"] = i;
									// id
									dtRow ["id"] = id;
									// front flag
									dtRow ["flag"] = "";
									//----------------------------------------
									// Name
									string tmp;
									// For a retweet the name is read from the embedded original
									// post and shown as "RT (src=name)".
									if (retweeted_blk != null) tmp = retweeted_blk.Xml_getElement_wConv ("name", "");
									else tmp = blk.Xml_getElement_wConv ("name", "");
									string Name = HttpAccess.convHtmlmetaToString (tmp);
									Name = webPageFormParams.convFromHtmlMetaToChar (Name);
									if (retweeted_blk != null) dtRow ["name"] = "RT (src=" + Name + ")";
									else dtRow ["name"] = Name;

									//----------------------------------------
									// text
									dtRow ["text"] = _f1.getFromXml_text (blk, retweeted_blk, "");

									//----------------------------------------
									// img
									dtRow ["img_url"] = blk.Xml_getElement ("profile_image_url", "");
									dtRow ["img_file"] = null;

									//----------------------------------------
									// time
									string tmp1 = blk.Xml_getElement ("created_at", "");
									dtRow ["time_str"] = tmp1;
									// created_at uses the month-name format handled by
									// conv_twTime_to_Ticks, not the ISO form used in the branches
									// above.
									dtRow ["time_tk"] = conv_twTime_to_Ticks (tmp1);

									//----------------------------------------
									// account
									dtRow ["account"] = account_str;

									//----------------------------------------
									// reply
									tmp1 = blk.Xml_getElement ("in_reply_to_screen_name", "");
									// Without a reply target the column is not assigned and keeps
									// the DBNull default of a new row.
									if (tmp1.Length > 0) {
										dtRow ["reply"] = "@" + tmp1
											+ ":" + blk.Xml_getElement ("in_reply_to_status_id", "");
									}

									//----------------------------------------
									// retweet
									string l_scrname = null;
									// retweet becomes "@original scr_name:original id". scr_name
									// is taken from the part of the block after
									// </retweeted_status>, which belongs to the outer post, and
									// falls back to my_scrname when none is found there.
									if (retweeted_blk != null) {
										string retId = retweeted_blk.Xml_getElement ("id", null);
										string retSc = _f1.getFromXml_scrname (null, retweeted_blk);
										if (retSc == null) retSc = "";
										dtRow ["retweet"] = "@" + retSc + ":" + retId;

										string rtd_scr_name2 = null;
										if (blk.Divide_igC("</retweeted_status>", null)) {
											KjString blk2 = new KjString (blk.DivLatter);
											rtd_scr_name2 = _f1.getFromXml_scrname (blk2, null);
										}

										if (string.IsNullOrEmpty (rtd_scr_name2)) dtRow ["scr_name"] = my_scrname;
										else dtRow ["scr_name"] = rtd_scr_name2;
										l_scrname = retSc; // debug
										twGirlsForm.Names.add (retSc, Name);
									}
									else {
										string tmpScrname = _f1.getFromXml_scrname (blk, null);
										if (tmpScrname == null) tmpScrname = "";
										dtRow ["retweet"] = "";
										dtRow ["scr_name"] = tmpScrname;
										l_scrname = tmpScrname; // debug
										twGirlsForm.Names.add (tmpScrname, Name);
									}

									//----------------------------------------
									// api
									string flwrs_cnt = blk.Xml_getElement ("followers_count", "?");
									string friend_cnt = blk.Xml_getElement ("friends_count", "?");
									string status_cnt = blk.Xml_getElement ("statuses_count", "?");
									string twitpicGeo = "";
									if (blk.indexOf ("<geo/>") < 0) twitpicGeo = blk.Xml_getElement ("georss:point", "");

									// Xml上の source は、<a href="..." rel="nofollow">ツール名</a> のように、
									// ツールによってタグが付いたり付かなかったりする
									tmp1 = blk.Xml_getElement_wConv ("source", "");
									tmp1 = HttpAccess.convHtmlmetaToString (tmp1);
									tmp1 = webPageFormParams.convFromHtmlMetaToChar (tmp1);
									var src = new KjString (tmp1);
									// Markup around the client name is cut away: text after the
									// first '>' and before the next '<' is kept, so '<a
									// href="x">Client</a>' gives "Client"; plain text stays
									// unchanged.
									if (src.useLatter ('>')) src.useFormer ('<');

									dtRow ["api"] = (
										flwrs_cnt + "☯"
										+ friend_cnt + "☯"
										+ status_cnt + "☯"
										+ twitpicGeo + "☯"
										+ src.String
									);
									dtRow ["api_link"] = blk.Xml_getElement ("url", "");

									//----------------------------------------
									if (twGirlsForm.DebugNow) {
										string text = dtRow ["text"] as string;
										log (prn + "[" + i + "] "
											+ "name=" + Name + " scrname_filt=" + l_scrname + " text=" + text
										);
									}

									//----------------------------------------
									// 実際の memory 上のデータ
									try {
										// A failing Add, for example one with a repeated Num key,
										// is logged, and the entry is dropped without advancing i
										// or affected, so the remaining blocks are still
										// processed.
										kjDataSet.DataSet.Tables [0].Rows.Add (dtRow);
										i++;
										affected++;
									}
									catch (Exception e0) {
										eLog (prn + e0.ToString ());
									}
								}
							}
						} // else

						if (twGirlsForm.DebugNow) log (prn + " Go next block, i=" + i);
					} // for

					// Sorting and storing NextNum stay inside the lock so readers never see the
					// new rows unsorted or the old counter. NextNum is written even when nothing
					// was added, in which case i equals the value read at the start.
					kjDataSet.sort (0, "time_tk", true);
					_f1.TwTabManager.set_NextNum (pageId, i);
				} // lock
				if (twGirlsForm.DebugNow) log (prn + " StatusDataSet.Locker UnLocked");

				log (prn + KjString.str_End + " (affected=" + affected + ")");
				return KjString.OK_PREFIX;
			}
			catch (Exception e0) {
				return KjString.NG_PREFIX + e0.ToString ();
			}
		}

		//--------------------------------------------------
		// dataSet に追加 下位routine
		private void otherTab_add (ref Hashtable otherTab, string tabName, DataRow dtRow) {
			// Groups rows per tab name in nested Hashtables, creating the outer table on first use
			// and an inner one per name. The row itself is the key, so adding the same DataRow
			// object twice keeps one entry; this is the shape addTimeline_dtRows consumes.
			// Exceptions are swallowed, leaving otherTab as far as it got.
			try {
				// 行を別バッファに分けて溜める
				if (otherTab == null) otherTab = new Hashtable (16);
				Hashtable htb = null;
				if (otherTab.Contains (tabName)) {
					htb = otherTab [tabName] as Hashtable;
				}
				if (htb == null) {
					htb = new Hashtable (16);
					otherTab [tabName] = htb;
				}
				htb [dtRow] = null; // value は無し。key側の行の実体が増えるだけ。
			}
			catch {
			}
		}

		/// <summary>
		/// Reorders the six tokens of "Mon Sep 12 06:20:22 +0000 2011" into "Mon, 12 Sep 2011
		/// 06:20:22 +0000" and parses that, with no zone name passed. Any other token count, or an
		/// exception, returns 0.
		/// </summary>
		public long conv_twTime_to_Ticks (string str) {
			// 例 str = "Sat Mar 20 06:29:15 JST 2010"
			//	 Mon Sep 12 06:20:22 +0000 2011
			try {
				string[] tkns = str.Split (KjString.SpChars, 10, StringSplitOptions.RemoveEmptyEntries);
				if (tkns.Length != 6) return 0;
				// Mon Sep 12 06:20:22 +0000 2011
				string str2 = tkns [0] + ", "
					+ tkns [2] + " " + tkns [1] + " " + tkns [5] + " "
						+ tkns [3] + " " + tkns [4];
				long offMin;
				string zone = null;
				KjTime.convTime_fromStr_toYMDHMS (str2, zone, out offMin, out long tk);
				return tk;
			}
			catch {
				return 0;
			}
		}

		/// <summary>
		/// Splits an anchor-style source: '&lt;a href="L" rel="nofollow"&gt;Client&lt;/a&gt;'
		/// returns "Client" with link "L". Without a '&gt;' it returns "?" and an empty link, and
		/// an exception also returns "?".
		/// </summary>
		private string conv_twSource_to_apiInfo (string source, out string link) {
			link = "";
			try {
				KjString str = new KjString (source);
				if (str.Divide (">", "") == false) return "?";
				KjString str0 = new KjString (str.DivFormer);
				str.useLatter ();
				str.useFormer ('<');
				if (str0.Divide ("\"", "")) str0.useLatter ();
				str0.useFormer ('"');
				link = str0.String;
				return str.String;
			}
			catch {
				return "?";
			}
		}

		//--------------------------------------------------
		private long getTicks (string tz_str) {
			// A '#' followed by a number returns that number as ticks directly. Otherwise an
			// ISO-style "YYYY-MM-DDTHH:MM:SS" with an optional trailing Z is read as UTC, e.g.
			// "2011-09-12T06:20:22Z" gives 2011, 9, 12, 6, 20, 22. Negative results mark where
			// parsing stopped: -1 no 'T', -10 to -15 the field that failed, -2 an exception such
			// as an empty string.
			try {
				if (tz_str [0] == '#') {
					string tmp1 = tz_str.Substring (1);
					long tmp2 = -1;
					KjString.convToInteger64 (tmp1, ref tmp2);
					return tmp2;
				}
				var inf = new KjString (tz_str);
				inf.TrimEnd ('Z');
				if (inf.Divide ("T", "") == false) return -1;
				string[] std = inf.DivFormer.Split ('-');
				string[] ass = inf.DivLatter.Split (':');
				int[] i6 = new int[6];
				if (KjString.convertToInt32_strict (std [0], ref i6 [0]) == false) return -10;
				if (KjString.convertToInt32_strict (std [1], ref i6 [1]) == false) return -11;
				if (KjString.convertToInt32_strict (std [2], ref i6 [2]) == false) return -12;
				if (KjString.convertToInt32_strict (ass [0], ref i6 [3]) == false) return -13;
				if (KjString.convertToInt32_strict (ass [1], ref i6 [4]) == false) return -14;
				if (KjString.convertToInt32_strict (ass [2], ref i6 [5]) == false) return -15;
				return (KjTime.convYMDHMS_to_Ticks (i6, 0, DateTimeKind.Utc));
			}
			catch {
				return -2;
			}
		}

		//=========================
		// normal search

public string searchMessage_dSet (int pageId, string keyw, bool next, int startNum, out int startRowIndex, bool upward, out int Num, out int rowIndex) {
	// Finds the next row whose text contains keyw, ignoring case, once CR, LF, tab, ASCII space
	// and full-width space are removed from the text; keyw itself is not stripped, so a keyw
	// containing such characters matches nothing, and an empty keyw matches the first non-empty
	// row. It returns the unstripped text with Num and rowIndex, or null when nothing matches, the
	// start row is missing, or an exception occurs.
	string prn = "[searchMessage_dSet]";
	Num = -1;
	startRowIndex = -1;
	rowIndex = -1;
	try {
		if (twGirlsForm.DebugNow) 	{prn+="[pageId="+pageId+"]"+"["+keyw+"]";log(prn+KjString.str_Enter+", startNum="+startNum+" next="+next+" upward="+upward);}

		KjDataSet kjDataSet = _f1.TwTabManager.get_KjDataSet (pageId);
		if (kjDataSet == null) {
			eLog (prn + " KjDataSet is null for pageId=" + pageId);
			return null;
		}

		if (twGirlsForm.DebugNow) log (prn + " StatusDataSet.Locker locking...");
		lock (_f1.TwTabManager.getLocker (pageId)) {
			// searchすべき現在行
			startRowIndex = kjDataSet.getRowIndex_byKey (0, startNum);
			if (startRowIndex < 0) {
				eLog (prn + " ds.getRowIndex_byKey(0, " + startNum + ") returned " + startRowIndex);
				return null;
			}

			// With next set the search starts one row further in the chosen direction, so repeated
			// "find next" does not return the same row; stepping past either end returns null, and
			// the search does not wrap around.
			if (next == true) {
				if (upward == true) startRowIndex--;
				else startRowIndex++;
				if (startRowIndex < 0 || startRowIndex >= kjDataSet.RowCount) {
					log(prn+" startRowIndex="+ startRowIndex + ", out of range (SearchNext)");
					return null;
				}
			}

			if (upward == true) {
				for (int i = startRowIndex; i >= 0; i--) {
					// ロック中に、参照するカラム列をstrに取る
					string str = kjDataSet.get_contentsStr (0, i, "text");
					if (string.IsNullOrEmpty (str)) {
						continue;
					}

					// strから空白を取り除き、keywが含まれていれば、返値として取り出しておく
					// 例、"検索", "の検索 "

					string tmp = str;
					tmp = tmp.Replace ("\r", "");
					tmp = tmp.Replace ("\n", "");
					tmp = tmp.Replace ("\t", "");
					tmp = tmp.Replace (" ", "");
					tmp = tmp.Replace ("　", "");
					// The stripped copy is used only for matching; the original text is what the
					// caller receives.
					if (tmp.IndexOf (keyw, StringComparison.OrdinalIgnoreCase) >= 0) {
						Num = kjDataSet.get_contentsInt (0, i, "Num", -1);
						rowIndex = i;
						return str;
					}
				} // for dSet.RowCount
			} // if (upward==true)

			else {
				int RowCount = kjDataSet.RowCount;
				for (int i = startRowIndex; i < RowCount; i++) {
					// ロック中に、参照するカラム列をstrに取る
					string tmp = kjDataSet.get_contentsStr (0, i, "text");
					if (string.IsNullOrEmpty (tmp)) {
						continue;
					}
					
					// strから空白を取り除き、keywが含まれていれば、返値として取り出しておく
					// 例、"検索", "の検索 "

					string str = tmp;
					str = str.Replace ("\r", "");
					str = str.Replace ("\n", "");
					str = str.Replace ("\t", "");
					str = str.Replace (" ", "");
					str = str.Replace ("　", "");

					if (str.IndexOf (keyw, StringComparison.OrdinalIgnoreCase) >= 0) {
						Num = kjDataSet.get_contentsInt (0, i, "Num", -1);
						rowIndex = i;
						return tmp;
					}
				} // for (dSet.RowCount)
			} // if (upward==false)

			if (twGirlsForm.DebugNow) log (prn + KjString.str_End + " (NotFound)");
			return null; // 見つからなかった
		}
	}
	catch (Exception e0) {
		eLog (prn + e0.ToString ());
		return null;
	}
}

		//--------------------------------------------------
		// for ツールバー「次を検索」ツールボタン
		public string searchMessage (string keyw, bool next, out int startNum, out int startRowIndex, bool upward, out int Num, out int rowIndex, out string msg) {
			// Searches the selected tab starting from the grid's current row. The found row is
			// then selected through execDlg_p2 by its Num, not by the returned rowIndex. startNum
			// falls back to 0 when the grid has no current cell, and the search then fails if no
			// row has Num 0.
			Num = -1; rowIndex = -1; msg = null;
			startNum = -1; startRowIndex = -1;
			try {
				int pageId = _f1.TwTabManager.get_pageId_selectedTab ();
				// Page ids below 1 are treated as no usable tab.
				if (pageId < 1) return KjString.NG_PREFIX + "TAB:";

				startNum = 0;
				DataGridView dGrid = _f1.TwTabManager.get_dGridview (pageId);
				if (dGrid != null) {
					try {
						startNum = (int) dGrid ["clm_Num", dGrid.CurrentCell.RowIndex].Value;
					}
					catch {
					}
				}

				msg = searchMessage_dSet (pageId, keyw, next, startNum, out startRowIndex, upward, out Num, out rowIndex);
				// Only a found message goes on to the selection call; NotFound returns before it.
				if (msg == null) return KjString.NG_PREFIX + "NotFound:";

				// thread制御
				_f1.execDlg_p2 (new twGirlsForm.DLG_p2 (dlg_selectFoundMessage), pageId, Num);
				return KjString.OK_PREFIX;
			}
			catch (Exception e0) {
				return KjString.NG_PREFIX + e0.ToString ();
			}
		}

		/// <summary>
		/// The two arguments arrive as objects and are unboxed to int, so they must be boxed ints.
		/// The grid is scanned for the row whose clm_Num equals Num, and its clm_text cell is made
		/// current; when no row matches, the selection stays as it was.
		/// </summary>
		private void dlg_selectFoundMessage (object _pageid, object _Num) {
			string prn = "[dlg_selectFoundMessage]";

			try {
				if (twGirlsForm.DebugNow) log (prn + KjString.str_Enter);

				int pageId = (int) _pageid;
				int Num = (int) _Num;
				DataGridView dGrid = _f1.TwTabManager.get_dGridview (pageId);
				if (dGrid == null) {
					eLog (prn + " dGrid is null for " + pageId);
					return;
				}

				lock (_f1.TwTabManager.getLocker (pageId)) {
					for (int i = 0; i < dGrid.RowCount; i++) {
						int num = (int) dGrid ["clm_Num", i].Value;
						if (Num == num) {
							dGrid.CurrentCell = dGrid ["clm_text", i];
							return;
						}
					}
				}
				if (twGirlsForm.DebugNow) log (prn + KjString.str_End);
			}
			catch (Exception e0) {
				eLog (prn + e0.ToString ());
			}
		}

		//--------------------------------------------------
		// social up用、指定タブ内の重複を容認した収集

		// warning: 同名の違うメソッドが存在する
		public string collectRows_ifEquals (int pageId, string column_name, string[] values, bool igC, ref DataSet ds_new, ref int nextNum) {
			// igC selects the ignore-case variant of Equals; the matching and copying happen in
			// collectRows_if.
			if (igC) return collectRows_if (collectRowsMode.Equals_igC, pageId, column_name, values, ref ds_new, ref nextNum);
			return collectRows_if (collectRowsMode.Equals, pageId, column_name, values, ref ds_new, ref nextNum);
		}

		public string collectRows_ifContains (int pageId, string column_name, string[] values, collectRowsMode col_mode, ref DataSet ds_new, ref int nextNum) {
			return collectRows_if (col_mode, pageId, column_name, values, ref ds_new, ref nextNum);
		}

		/// <summary>
		/// Copies every row of the tab whose column_name value matches any entry of values into
		/// ds_new, giving each copy a fresh Num from nextNum. Source rows stay in place. A null
		/// ds_new is replaced by a new empty table with nextNum restarted at 0; otherwise both
		/// continue from the caller's values, which lets several tabs be collected into one table.
		/// </summary>
		public string collectRows_if (collectRowsMode mode, int pageId, string column_name, string[] values, ref DataSet ds_new, ref int nextNum) {
			string prn = "[collectRows_if]";
			try {
				if (twGirlsForm.DebugNow) {
					prn += "[pageId=" + pageId + "]" + "[" + column_name + "]";
					log (prn + KjString.str_Enter + ", mode=" + mode);
				}
				KjDataSet kjDataSet = _f1.TwTabManager.get_KjDataSet (pageId);
				if (kjDataSet == null) {
					string e0 = KjString.NG_PREFIX + " KjDataSet is null for pageId=" + pageId;
					eLog (prn + e0);
					return e0;
				}
				if (values == null || values.Length < 1) {
					string e0 = KjString.NG_PREFIX + " ? scr_names";
					eLog (prn + e0);
					return e0;
				}
				if (ds_new == null) {
					nextNum = 0;
					string reason;
					reason = readXml_dSet_inside (null, out ds_new, out nextNum);
					if (reason.StartsWith (KjString.NG_PREFIX, StringComparison.Ordinal)) {
						eLog (prn + " readXml_dSet_inside() returned " + reason);
						return reason;
					}
				}
				StringComparison c = StringComparison.Ordinal;
				if ((mode & collectRowsMode.IgnoreCase) == collectRowsMode.IgnoreCase) c = StringComparison.OrdinalIgnoreCase;

				if (twGirlsForm.DebugNow) log (prn + " StatusDataSet.Locker locking...");
				lock (_f1.TwTabManager.getLocker (pageId)) {
					int i = 0;
					int j = kjDataSet.RowCount;
					// 対象行を検索
					for (; i < j; i++) {
						// 列から値を取る
						string valueGot = kjDataSet.get_contentsStr (0, i, column_name);

						// Empty cells are skipped, and so are empty entries in values, so a values
						// array of only empty strings copies nothing.
						if (string.IsNullOrEmpty (valueGot)) continue;

						// 列の値と values を比較して、一致すれば行をコピー
						bool m = false;
						for (int v = 0; v < values.Length; v++) {
							if (string.IsNullOrEmpty (values [v])) continue;
							// Equals is checked before StartsWith and Contains. With Contains_igC,
							// a cell "Hello World" matches the value "world".
							if ((mode & collectRowsMode.Equals) == collectRowsMode.Equals) {
								if (valueGot.Equals (values [v], c)) m = true;
							}
							else if ((mode & collectRowsMode.StartsWith) == collectRowsMode.StartsWith) {
								if (valueGot.StartsWith (values [v], c)) m = true;
							}
							else if ((mode & collectRowsMode.Contains) == collectRowsMode.Contains) {
								if (valueGot.IndexOf (values [v], c) >= 0) m = true;
							}
							if (m == true) break; // for
						}
						if (m == false) continue;

						// 同じなら
						DataRow dtRow_old = kjDataSet.DataSet.Tables [0].Rows [i];
						DataRow dtRow_new = ds_new.Tables [0].NewRow ();
						dtRow_new ["Num"] = nextNum;
						// nextNum advances once per copied row, so Num stays unique within ds_new
						// as long as the caller passes the counter back in unchanged.
						nextNum++;
						dtRow_new ["id"] = dtRow_old ["id"];
						dtRow_new ["flag"] = dtRow_old ["flag"];
						dtRow_new ["name"] = dtRow_old ["name"];
						dtRow_new ["scr_name"] = dtRow_old ["scr_name"];
						dtRow_new ["text"] = dtRow_old ["text"];
						dtRow_new ["img_url"] = dtRow_old ["img_url"];
						dtRow_new ["img_file"] = dtRow_old ["img_file"];
						dtRow_new ["time_str"] = dtRow_old ["time_str"];
						dtRow_new ["time_tk"] = dtRow_old ["time_tk"];
						dtRow_new ["account"] = dtRow_old ["account"];
						dtRow_new ["reply"] = dtRow_old ["reply"];
						dtRow_new ["retweet"] = dtRow_old ["retweet"];
						dtRow_new ["api"] = dtRow_old ["api"];
						dtRow_new ["api_link"] = dtRow_old ["api_link"];
						ds_new.Tables [0].Rows.Add (dtRow_new);
						if (twGirlsForm.DebugNow) log (prn + " Row Added, src_rowIndex=" + i + " src_scrName=" + valueGot);
					} // for
				}
				if (twGirlsForm.DebugNow) log (prn + " StatusDataSet.Locker UnLocked");

				if (twGirlsForm.DebugNow) log (prn + KjString.str_End + " (ds_new.Tables[0].Rows.Count=" + ds_new.Tables [0].Rows.Count + ")");
				return KjString.OK_PREFIX;
			}
			catch (Exception e0) {
				eLog (prn + e0.ToString ());
				return KjString.NG_PREFIX + e0.ToString ();
			}
		}

		//=========================
		//　social()用、全タブ内から収集
		public string collectRows_ifEquals (string column_name, string[] values, bool igC, out DataSet ds_new, out int next_Num) {
			// Collects matches from pageId 1 and then from every tab id listed by
			// getInfo_twTabPageIds into a single ds_new, with Num numbering running across tabs.
			// Per-tab failures are only logged. An empty result returns null ds_new and NG
			// "NotFound:".
			string prn = "[collectRows_ifEquals]";
			ds_new = null;
			next_Num = 0;
			try {
				log (prn + KjString.str_Enter + ", column_name=" + column_name);

				string reason;

				reason = collectRows_ifEquals (1, column_name, values, igC, ref ds_new, ref next_Num);
				log (prn + " collectRows_ifEquals(1, ... returned " + reason);

				StringUtil pageIdStrs = _f1.TwTabManager.getInfo_twTabPageIds ();
				while (pageIdStrs != null) {
					string pageId_str = null;
					// getTop yields each tab id in turn; NullIndex marks the end of the list.
					int i = pageIdStrs.getTop (ref pageId_str, true);
					if (i == pageIdStrs.NullIndex) break;

					reason = collectRows_ifEquals (i, column_name, values, igC, ref ds_new, ref next_Num);
					log (prn + " collectRows_ifEquals(" + i + ", ... returned " + reason);
				}

				if (ds_new == null || ds_new.Tables [0].Rows.Count < 1) {
					ds_new = null;
					log (prn + KjString.str_End + " (NotFound)");
					return KjString.NG_PREFIX + "NotFound:";
				}
				log (prn + KjString.str_End + " (" + ds_new.Tables [0].Rows.Count + "件)");
				return KjString.OK_PREFIX;
			}
			catch (Exception e0) {
				ds_new = null;
				eLog (prn + e0.ToString ());
				return KjString.NG_PREFIX + e0.ToString ();
			}
		}

		//--------------------------------------------------
		// timeline でのsocial用、my_scrname 宛を収集
		public string collectRows_byAccount (int pageId, string my_scrname, bool includeMode, ref DataSet ds_new, ref int nextNum) {
			// Copies rows whose account list names my_scrname into ds_new, with the same ds_new
			// and nextNum rules as collectRows_if. Each packed entry is reduced by
			// ScreenNameFilter.convToScrname and compared ordinally and case-sensitively. It
			// returns OK even when nothing was copied, so callers must check the row count of
			// ds_new.
			string prn = "[collectRows_byAccount]";
			try {
				if (twGirlsForm.DebugNow) {
					prn += "[pageId=" + pageId + "]";
					log (prn + KjString.str_Enter + ", nextNum=" + nextNum);
				}
				KjDataSet kjDataSet = _f1.TwTabManager.get_KjDataSet (pageId);
				if (kjDataSet == null) {
					string e0 = KjString.NG_PREFIX + " KjDataSet is null for pageId=" + pageId;
					eLog (prn + e0);
					return e0;
				}
				if (string.IsNullOrEmpty (my_scrname)) {
					string e0 = KjString.NG_PREFIX + " ? my_scrname";
					eLog (prn + e0);
					return e0;
				}
				if (ds_new == null) {
					nextNum = 0;
					string reason;
					reason = readXml_dSet_inside (null, out ds_new, out nextNum);
					if (reason.StartsWith (KjString.NG_PREFIX, StringComparison.Ordinal)) {
						eLog (prn + " readXml_dSet_inside() returned " + reason);
						return reason;
					}
				}

				if (twGirlsForm.DebugNow) log (prn + " StatusDataSet.Locker locking...");
				lock (_f1.TwTabManager.getLocker (pageId)) {
					int i = 0;
					int j = kjDataSet.RowCount;
					// 対象行を検索
					for (; i < j; i++) {
						string account_str = kjDataSet.get_contentsStr (0, i, "account");
						while (!string.IsNullOrEmpty (account_str)) {
							if (twGirlsForm.DebugNow) log (prn + "[" + i + "] account=" + account_str + "  (nextNum候補=" + nextNum + ")");
							string[] blks = KjString.yinyangUnpack (account_str);
							// With includeMode false, rows credited to more than one account are
							// skipped, as in deleteTweets_byAccount.
							if (blks == null || (blks.Length > 1 && includeMode == false)) break;
							bool hit = false;
							for (int b = 0; b < blks.Length; b++) {
								string line = ScreenNameFilter.convToScrname (blks [b]);
								if (!string.IsNullOrEmpty (line) && line.Equals (my_scrname, StringComparison.Ordinal)) hit = true;
								if (hit) break;
							}
							if (hit == false) break;

							// 同じなら (情報バッファに格納)
							DataRow dtRow_old = kjDataSet.DataSet.Tables [0].Rows [i];
							DataRow dtRow_new = ds_new.Tables [0].NewRow ();
							dtRow_new ["Num"] = nextNum;
							nextNum++;
							dtRow_new ["id"] = dtRow_old ["id"];
							dtRow_new ["flag"] = dtRow_old ["flag"];
							dtRow_new ["name"] = dtRow_old ["name"];
							dtRow_new ["scr_name"] = dtRow_old ["scr_name"];
							dtRow_new ["text"] = dtRow_old ["text"];
							dtRow_new ["img_url"] = dtRow_old ["img_url"];
							dtRow_new ["img_file"] = dtRow_old ["img_file"];
							dtRow_new ["time_str"] = dtRow_old ["time_str"];
							dtRow_new ["time_tk"] = dtRow_old ["time_tk"];
							dtRow_new ["account"] = dtRow_old ["account"];
							dtRow_new ["reply"] = dtRow_old ["reply"];
							dtRow_new ["retweet"] = dtRow_old ["retweet"];
							dtRow_new ["api"] = dtRow_old ["api"];
							dtRow_new ["api_link"] = dtRow_old ["api_link"];
							ds_new.Tables [0].Rows.Add (dtRow_new);
							if (twGirlsForm.DebugNow) log (prn + "[" + i + "] Row Added.  (次のnextNum=" + nextNum + ")");
							break;
						} // while
					} // for
				}
				if (twGirlsForm.DebugNow) log (prn + " StatusDataSet.Locker unlocked.");

				if (twGirlsForm.DebugNow) log (prn + KjString.str_End + " (NotFound)");
				return KjString.OK_PREFIX;
			}
			catch (Exception e0) {
				eLog (prn + e0.ToString ());
				return KjString.NG_PREFIX + e0.ToString ();
			}
		}

		//==================================================
		// 処理済buffer データを取り入れる
		//	二重取り込みはしないようにチェック
		public string merge_dataSet (int pageId, DataSet dSet) {
			// Adds the rows of a separately built dSet to the tab's table. For an id already
			// present, only the account lists are joined with yinyangPackMerge. New rows get fresh
			// Num values from the tab's NextNum, since the Num values in dSet follow their own
			// numbering and could repeat existing keys. Rows with an empty id are skipped, and an
			// empty dSet returns OK without touching the tab.
			string prn = "[merge_dataSet][pageId=" + pageId + "]";
			try {
				if (twGirlsForm.DebugNow) {
					prn += "[pageId=" + pageId + "]";
					log (prn + KjString.str_Enter);
				}
				// A null dSet throws here and is returned as an NG string.
				int dSet_RowCount = dSet.Tables [0].Rows.Count;
				if (dSet_RowCount < 1) {
					if (twGirlsForm.DebugNow) log (prn + KjString.str_End + " (empty)");
					return KjString.OK_PREFIX + " (empty)";
				}

				KjDataSet dSetKj = new KjDataSet (dSet);

				if (twGirlsForm.DebugNow) log (prn + " StatusDataSet.Locker locking...");
				lock (_f1.TwTabManager.getLocker (pageId)) {
					int i = _f1.TwTabManager.get_NextNum (pageId);
					KjDataSet trueDataSet = _f1.TwTabManager.get_KjDataSet (pageId);
					if (trueDataSet == null) {
						string reason = prn + " TwTabManager.get_KjDataSet(" + pageId + ") returned null";
						eLog (reason);
						return KjString.NG_PREFIX + reason;
					}
					for (int r = 0; r < dSet_RowCount; r++) {
						string write_id = dSetKj.get_contentsStr (0, r, "id");
						while (string.IsNullOrEmpty (write_id) == false) {
							int rIdx = trueDataSet.getRowIndexIfEquals (0, "id", write_id, false);
							if (twGirlsForm.DebugNow) log (prn + "[" + r + "] write_id=" + write_id + ", rIdx=" + rIdx);
							if (rIdx >= 0) {
								string src_acc = trueDataSet.get_contentsStr (0, rIdx, "account");
								string new_acc = dSetKj.get_contentsStr (0, r, "account");
								string tmp = KjString.yinyangPackMerge (src_acc, new_acc, false);
								trueDataSet.set_contents (0, rIdx, "account", tmp);
								break;
							}

							// new
							DataRow tr = dSetKj.DataSet.Tables [0].Rows [r];
							DataRow trueRow = trueDataSet.DataSet.Tables [0].NewRow ();
							trueRow ["Num"] = i; i++;
							trueRow ["id"] = tr ["id"];
							trueRow ["flag"] = tr ["flag"];
							trueRow ["name"] = tr ["name"];
							trueRow ["scr_name"] = tr ["scr_name"];
							trueRow ["text"] = tr ["text"];
							trueRow ["img_url"] = tr ["img_url"];
							trueRow ["img_file"] = tr ["img_file"];
							trueRow ["time_str"] = tr ["time_str"];
							trueRow ["time_tk"] = tr ["time_tk"];
							trueRow ["account"] = tr ["account"];
							trueRow ["reply"] = tr ["reply"];
							trueRow ["retweet"] = tr ["retweet"];
							trueRow ["api"] = tr ["api"];
							trueRow ["api_link"] = tr ["api_link"];
							trueDataSet.DataSet.Tables [0].Rows.Add (trueRow);

							break;
						}
					}
					// As in addDataRows, sorting and storing NextNum happen inside the lock.
					trueDataSet.sort (0, "time_tk", true);
					_f1.TwTabManager.set_NextNum (pageId, i);
				}
				if (twGirlsForm.DebugNow) log (prn + " StatusDataSet.Locker UnLocked");

				log (prn + KjString.str_End);
				return KjString.OK_PREFIX;
			}
			catch (Exception e0) {
				return KjString.NG_PREFIX + e0.ToString ();
			}
		}

		//==================================================
		// 他タブ用に溜めた行 (key側の DataRow) を、pageId_str のタブの dataSet に追加
		//	二重取り込みはしないようにチェック
		public string addTimeline_dtRows (string pageId_str, Hashtable dtRows, ref int affected) {
			// Consumes a Hashtable whose keys are DataRows, as built by otherTab_add, and adds
			// them to the tab named pageId_str. An existing id gets the source account appended
			// (an empty one becomes "UnknownAccount") and a differing reply appended. Other rows
			// are copied with a new Num, and the source row is then deleted from its own table.
			// The Hashtable is cleared at the end so the same rows cannot be fed in twice.
			string prn = "[addTimeline_dtRows]";
			try {
				if (twGirlsForm.DebugNow) {
					prn += "[" + pageId_str + "]";
					log (prn + KjString.str_Enter);
				}
				// An empty input is reported as NG rather than OK, unlike the empty case of
				// merge_dataSet.
				if (dtRows == null || dtRows.Count < 1) {
					return KjString.NG_PREFIX + " dtRows empty";
				}

				KjDataSet kjDataSet = _f1.TwTabManager.get_KjDataSet (pageId_str);
				if (kjDataSet == null) {
					string reason = prn + " KjDataSet is null for pageId_str=" + pageId_str;
					eLog (reason);
					return KjString.NG_PREFIX + reason;
				}

				if (twGirlsForm.DebugNow) log (prn + " StatusDataSet.Locker locking...");
				lock (_f1.TwTabManager.getLocker (pageId_str)) {
					int i = _f1.TwTabManager.get_NextNum (pageId_str);
					foreach (object key in dtRows.Keys) {
						DataRow srcRow = key as DataRow;
						while (srcRow != null) {
							string write_id = srcRow ["id"] as string;
							// Rows without an id can neither be checked for duplicates nor keyed,
							// so they are skipped and left in their source table.
							if (string.IsNullOrEmpty (write_id)) break;

							int rIdx = kjDataSet.getRowIndexIfEquals (0, "id", write_id, false);
							if (twGirlsForm.DebugNow) log (prn + " 既存check write_id=" + write_id + ", rIdx=" + rIdx);
							if (rIdx >= 0) {
								string dest_acc = kjDataSet.get_contentsStr (0, rIdx, "account");
								string account_str = srcRow ["account"] as string;
								if (string.IsNullOrEmpty (account_str)) account_str = "UnknownAccount";
								if (string.IsNullOrEmpty (dest_acc)) {
									kjDataSet.set_contents (0, rIdx, "account", account_str);
								}
								else {
									string tmp0 = KjString.yinyangPackAppend (dest_acc, account_str, false);
									kjDataSet.set_contents (0, rIdx, "account", tmp0);
								}

								string reply = srcRow ["reply"] as string;
								if (string.IsNullOrEmpty (reply) == false) {
									string dest_reply = kjDataSet.get_contentsStr (0, rIdx, "reply");
									if (string.IsNullOrEmpty (dest_reply)) {
										kjDataSet.set_contents (0, rIdx, "reply", reply);
									}
									else if (reply.Equals (dest_reply, StringComparison.Ordinal) == false) {
										string tmp1 = KjString.yinyangPackAppend (dest_reply, reply, false);
										kjDataSet.set_contents (0, rIdx, "reply", tmp1);
									}
								}
								affected++;
								break;
							}

							// new
							try {
								if (twGirlsForm.DebugNow) log (prn + " newRow[\"Num\"]=" + i + ";");
								DataRow newRow = kjDataSet.DataSet.Tables [0].NewRow ();
								newRow ["Num"] = i;
								newRow ["id"] = write_id;
								newRow ["flag"] = srcRow ["flag"];
								newRow ["name"] = srcRow ["name"];
								newRow ["scr_name"] = srcRow ["scr_name"];
								newRow ["text"] = srcRow ["text"];
								newRow ["img_url"] = srcRow ["img_url"];
								newRow ["img_file"] = srcRow ["img_file"];
								newRow ["time_str"] = srcRow ["time_str"];
								newRow ["time_tk"] = srcRow ["time_tk"];
								// A new row takes the source account as it is, without the
								// "UnknownAccount" substitution used for existing rows.
								newRow ["account"] = srcRow ["account"];
								newRow ["reply"] = srcRow ["reply"];
								newRow ["retweet"] = srcRow ["retweet"];
								newRow ["api"] = srcRow ["api"];
								newRow ["api_link"] = srcRow ["api_link"];
								if (twGirlsForm.DebugNow) log (prn + "[Num=" + i + "] adding newRow...");
								kjDataSet.DataSet.Tables [0].Rows.Add (newRow);
								i++;
								affected++;
							}
							catch (Exception e1) {
								eLog (prn + e1.ToString ());
							}
							try {
								// Reached for every non-duplicate row, including one whose Add
								// failed; rows that only updated an existing post are not deleted
								// from their source.
								srcRow.Delete ();
							}
							catch {
							}
							break;
						} // while
						if (twGirlsForm.DebugNow) log (prn + " go next block");
					} // foreach

					kjDataSet.sort (0, "time_tk", true);
					_f1.TwTabManager.set_NextNum (pageId_str, i);
				} // lock
				if (twGirlsForm.DebugNow) log (prn + " StatusDataSet.Locker UnLocked");

				try {
					// Clearing happens after the lock, so the caller's Hashtable is empty whether
					// or not every row was added.
					dtRows.Clear ();
				}
				catch {
				}

				if (twGirlsForm.DebugNow) log (prn + KjString.str_End + " (affected=" + affected + ")");
				return KjString.OK_PREFIX;
			}
			catch (Exception e0) {
				eLog (prn + e0.ToString ());
				return KjString.NG_PREFIX + e0.ToString ();
			}
		}

		//---------------------------
		public string fname_tabCache (string pageId_str) {
			// Maps a tab name to SearchCacheDir\name.xml, after passing the name through
			// FilenameCharsConvert with mode 2. Null or empty gives null.
			try {
				if (string.IsNullOrEmpty (pageId_str)) return null;
				string pName = KjString.FilenameCharsConvert (pageId_str, 2);
				string fname = _f1.SearchCacheDir + "\\" + pName + ".xml";
				return fname;
			}
			catch {
				return null;
			}
		}

		/// <summary>
		/// Lists the *.xml files in the cache directory and, when bak is set, appends the *.xml.bak
		/// files as well. With no *.xml files the result is null even when backups exist.
		/// </summary>
		public StringUtil get_tabCacheFiles (bool bak) {
			try {
				StringUtil cList = KjDir.get_fileList (_f1.SearchCacheDir, "*.xml", -1);
				if (cList == null || cList.Length < 1) return null;

				StringUtil bakList;
				for (;;) {
					if (bak == false) break;
					bakList = KjDir.get_fileList (_f1.SearchCacheDir, "*.xml.bak", -1);
					if (bakList == null || bakList.Length < 1) break;
					cList.moveFrom (bakList);
					break;
				}
				return cList;
			}
			catch {
				return null;
			}
		}

		/// <summary>
		/// Returns the tab for pageId_str, creating it when absent; newTab is true only when this
		/// call created it. The Timeline name returns null after optionally focusing it. For a new
		/// tab the steps run in order: add the tab page, load its filter, read the cache file into
		/// a table, bind the grid, and look up the TwTab.
		/// </summary>
		public TwTab getOrCreate_TwTab_cft (string pageId_str, bool focusTab, out bool newTab) {
			string prn = "[getOrCreate_TwTab_cft]";
			newTab = false;
			try {
				if (twGirlsForm.DebugNow) log (prn + KjString.str_Enter);

				// safety charconv
				if (string.IsNullOrEmpty (pageId_str)) return null;
				// The name is converted and may be replaced by targetTab_checkReg, since it is
				// passed by ref; everything below, including the cache file name, uses the updated
				// value.
				pageId_str = KjString.FilenameCharsConvert (pageId_str, 2);
				// Reg使用, TimelineだけReg使わず
				_f1.targetTab_checkReg (ref pageId_str, true);
				if (twGirlsForm.DebugNow) {
					prn += "[" + pageId_str + "]";
					log (prn + " pageId_str=" + pageId_str);
				}

				//
				if (pageId_str.Equals (TwTabMngr.str_Timeline, StringComparison.OrdinalIgnoreCase)) {
					if (focusTab) _f1.focusTabpage_cft (pageId_str);
					if (twGirlsForm.DebugNow) log (prn + KjString.str_End);
					return null;
				}

				//
				TwTab twTab = _f1.TwTabManager.get_TwTab (pageId_str);
				if (twTab != null) {
					if (focusTab) _f1.focusTabpage_cft (pageId_str);
					return twTab;
				}

				//
				int pageId = _f1.TwTabManager.addTab_cft (pageId_str, 30000);
				// A failed add is shown to the user and logged, and null is returned with newTab
				// still false.
				if (pageId < 0) {
					string reason = "タブを追加できません。pageId_str=" + pageId_str;
					_f1.showUserMessage_cft (reason, prn+reason, false);
					eLog (prn + reason);
					return null;
				}
				if (twGirlsForm.DebugNow) {
					log (prn + " 新タブ pageId_str=" + pageId_str + " pageId=" + pageId);
				}

				// tagをfilterに関連付け->bindでtagno取得->filter適用	bind before	filtering timing
				_f1.ScnFilter.load_tabFilter (pageId);

				//
				string searchXmlFname = fname_tabCache (pageId_str);
				// The read result is not checked, so the tab is bound even when its cache file
				// could not be read, with whatever table is then stored for it.
				read_xml_dSet (pageId, searchXmlFname);
				_f1.dGridView_Bind (pageId, "(" + searchXmlFname + ")");

				//
				twTab = _f1.TwTabManager.get_TwTab (pageId_str);
				if (twTab == null) {
					eLog (prn + " get_TwTab(" + pageId_str + ") returned null");
					return null;
				}
				newTab = true;
				if (focusTab) _f1.focusTabpage_cft (pageId_str);
				if (twGirlsForm.DebugNow) log (prn + KjString.str_End + " (created, pageId=" + pageId + ", pageId_str=" + pageId_str + ")");
				return twTab;
			}
			catch (Exception e0) {
				eLog (prn + e0.ToString ());
				return null;
			}
		}

		/// <summary>
		/// Reopens the tab recorded under the registry value "twGirlsForm.StartUp.Tab": only its
		/// first value is used, and only when that tab's cache file exists. The tab name is
		/// recovered from the file path as the text between the last backslash and the dot, so a
		/// path ending \abc.xml gives "abc". Timeline and Search are skipped.
		/// </summary>
		public void load_savedTabs () {
			string prn = "[load_savedTabs]";
			try {
				if (twGirlsForm.DebugNow) log (prn + KjString.str_Enter);

				string fname;
				StringUtil allCacheFiles = new StringUtil (null, 0);
				StringUtil lastTab = _f1.Env.Reg.getValues ("twGirlsForm.StartUp.Tab");
				if (lastTab != null) {
					fname = lastTab.getTop (true);
					if (fname != null) {
						fname = fname_tabCache (fname);
						if (KjFile.Exists (fname, true) == true) {
							allCacheFiles.add (fname);
						}
					}
				}
				// The loop takes names off allCacheFiles until it is empty; a path without a
				// backslash or a dot ends it early.
				for (;;) {
					var fName = allCacheFiles.getTop_asKjString (true, false);
					if (fName == null) break;
					// pageId_str より
					if (fName.DivideRev ("\\", null) == false) break;
					fName.useLatter (); if (fName.Divide (".", null) == false) break;
					fName.useFormer ();
					// The while runs at most once and every path breaks out of it; a failure to
					// open the tab is only logged.
					while (fName.not_NOZLS) {
						if (fName.Equals (TwTabMngr.str_Timeline) || fName.Equals (TwTabMngr.str_Search)) break;
						if (twGirlsForm.DebugNow) log (prn + " getOrCreate_TwTab_cft(" + fName.String + ") ...");
						TwTab twTab = getOrCreate_TwTab_cft (fName.String, false, out bool newTab);
						if (twTab != null) break;
						eLog (prn + " getOrCreate_TwTab_cft() returned null");
						break;
					}
				}
				if (twGirlsForm.DebugNow) log (prn + KjString.str_End);
			}
			catch (Exception e0) {
				eLog (prn + e0.ToString ());
			}
		}
	}
}
