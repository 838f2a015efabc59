/*
 * Counts, per day, how many follow actions each own account made and how many times each target
 * account was followed. One Hashtable per kind is held in memory for a single day key at a time.
 * Add and the ReadCount methods compare the requested day key with the loaded one under the
 * matching lock. On a mismatch the loaded table is saved, which also unloads it, and the other day
 * is loaded from its binary file or started empty; when that save fails, the old day stays loaded
 * and they return 0. Save writes only when the dirty flag is set and
 * keeps the previous file as .bak. The dump methods reload a day and write it out as text lines.
 */
using System;
using System.Collections.Generic;

namespace twitteryGirls
{
	/// <summary>
	/// Twitterにおいて日ごとにフォローした回数を記録しておく機能
	/// </summary>
	public class twFollowToday
	{
		twGirlsForm _f1;

		/// <summary>
		/// Counts keyed by lowercased own screen name, with boxed int values; null while no day is
		/// loaded. followTodayKey names the loaded day and therefore its file.
		/// </summary>
		System.Collections.Hashtable followToday;
		string followTodayKey;
		/// <summary>
		/// Same kind of table for followed target screen names. Its file is key + ".bin", while
		/// followToday's file adds " followInfo.bin", so the two tables for one day never share a
		/// file.
		/// </summary>
		System.Collections.Hashtable followTarget;
		string followTargetKey;

		TorveNix.DbgLog _log;
		private void log(string mess) { if (_log == null) { return; } _log.wLog("[twFollowToday]" + mess); }
		private void eLog(string str) { if (_log == null) { return; } _log.wLog("[!][twFollowToday]" + str); }

		/// <summary>
		/// Each table and its key change only under their own locker. Add takes the two lockers one
		/// after the other, never together.
		/// </summary>
		object followTodayLocker = new object();
		object followTargetLocker = new object();

		/// <summary>
		/// Dirty flags: Add sets them after a change, a load clears them, and Save tests and clears
		/// them, skipping the write when the flag was already false.
		/// </summary>
		TorveNix.MonitoredInt NotSaved_followTargetTable = new TorveNix.MonitoredInt(false);
		TorveNix.MonitoredInt NotSaved_followTodayTable = new TorveNix.MonitoredInt(false);

		/// <summary>
		/// 読み込み時に許可する型を Hashtable とその中身に限定する
		/// </summary>
		private sealed class HashtableBinder : System.Runtime.Serialization.SerializationBinder
		{
			/// <summary>
			/// Allows only Hashtable, string and int, matched by full type name with the assembly
			/// name ignored. Any other type stops deserialization with SerializationException,
			/// which load_hashTable catches and turns into null.
			/// </summary>
			public override Type BindToType(string assemblyName, string typeName)
			{
				if (typeName == typeof(System.Collections.Hashtable).FullName) { return typeof(System.Collections.Hashtable); }
				if (typeName == typeof(string).FullName) { return typeof(string); }
				if (typeName == typeof(int).FullName) { return typeof(int); }
				throw new System.Runtime.Serialization.SerializationException("Unexpected type: " + typeName);
			}
		}

		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="f1">twGirlsFormインスタンス</param>
		public twFollowToday(twGirlsForm f1)
		{
			_f1 = f1;
			_log = f1.Log;
			// Exists is called with true before the directory is used. A false result only shows
			// an error box; construction still goes on.
			if (!TorveNix.KjDir.Exists(FollowTodayDir, true))
			{
				System.Windows.Forms.MessageBox.Show("? " + FollowTodayDir, "Cannot Creare", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// ファイル保存先ディレクトリ名
		/// </summary>
		public string FollowTodayDir { get { return _f1.TwitDir + "\\followToday"; } }

		private string filename_followTodayTable(string inf_key)
		{
			return FollowTodayDir + "\\" + inf_key + " followInfo.bin";
		}
		/// <summary>
		/// Returns null for an empty name, a missing or unreadable file, or a type the binder
		/// rejects. Callers replace null with an empty table, so a bad file reads as a day with no
		/// follows.
		/// </summary>
		private System.Collections.Hashtable load_hashTable(string fname)
		{
			string lg = "[load_hashTable]";
			System.IO.FileStream fs = null;
			try
			{
				log(lg + TorveNix.KjString.str_Enter + ", fname=" + fname);
				if (string.IsNullOrEmpty(fname)) { return null; }
				System.Runtime.Serialization.Formatters.Binary.BinaryFormatter f =
															new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
				f.Binder = new HashtableBinder();
				fs = new System.IO.FileStream(fname, System.IO.FileMode.Open);
				System.Collections.Hashtable ret = (System.Collections.Hashtable)f.Deserialize(fs);
				try { fs.Close(); } catch { }
				log(lg + TorveNix.KjString.str_End);
				return ret;
			}
			catch (Exception e)
			{
				// fs is still null if the open failed; the NullReferenceException from Close is
				// swallowed by the empty catch.
				try { fs.Close(); } catch { }
				eLog(lg + e.ToString());
				return null;
			}
		}
		/// <summary>
		/// Writes info with BinaryFormatter, first renaming an existing file to .bak, or deleting
		/// it when bkup is false. When no file exists and dummyIfEmpty is false, a null or empty
		/// table is not written and true is returned. With dummyIfEmpty set, a null table becomes
		/// an empty one so a file is still created. Any failure, including a failed Close, gives
		/// false.
		/// </summary>
		private bool save_hashTable(string fname, bool bkup, System.Collections.Hashtable info, bool dummyIfEmpty)
		{
			string lg = "[save_hashTable]";
			try
			{
				if (TorveNix.KjFile.Exists(fname, true))
				{
					if (bkup) { TorveNix.KjFile.Rename(fname, fname + ".bak", true); }
					else { TorveNix.KjFile.Delete(fname); }
				}
				else
				{
					if (dummyIfEmpty)
					{
						if (info == null) { info = new System.Collections.Hashtable(); }
					}
					else
					{
						if (info == null || info.Count < 1) { return true; }
					}
				}

				log(lg + " fname=" + fname);

				// Element 0 of get_fInfStrings is checked as the directory, and the write is
				// abandoned with false when that check fails.
				string[] fInfStrs = TorveNix.KjFile.get_fInfStrings(fname);
				// 初期ディレクトリ取得
				if (!TorveNix.KjDir.Exists(fInfStrs[0], true))
				{
					return false;
				}

				System.IO.FileStream fm = null;
				System.Runtime.Serialization.Formatters.Binary.BinaryFormatter f = null;
				bool ret_bool = false;
				try
				{
					f = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
					fm = new System.IO.FileStream(fname, System.IO.FileMode.Create);
					f.Serialize(fm, info);
					ret_bool = true;
				}
				catch(Exception e)
				{
					eLog(lg + e.ToString());
					ret_bool = false;
				}
				// Runs after both success and failure. If the FileStream was never created, Close
				// throws and the catch turns the result into false.
				try { fm.Close(); }
				catch { ret_bool = false; }
				return ret_bool;
			}
			catch (Exception e)
			{
				eLog(lg + e.ToString());
				return false;
			}
		}
		/// <summary>
		/// 保存する
		/// </summary>
		/// <param name="already_locked">排他制御下にあったら true</param>
		/// <returns>true ならば保存されました</returns>
		public bool Save_followTargetTable(bool already_locked)
		{
			// There are three outcomes. With no key, the table is dropped and false is returned. A
			// clean table is dropped with its key and true is returned without writing. A dirty
			// table is written with a backup and unloaded only when the write succeeds. The flag
			// is cleared before the write and set again when it fails, so after a failed write the
			// table stays loaded and marked dirty.
			try
			{
				if (string.IsNullOrEmpty(followTargetKey))
				{
					// C# lock is reentrant, so this does not block even when the caller already
					// holds followTargetLocker and passed already_locked true.
					lock (followTargetLocker)
					{
						followTarget = null;
					}
					return false;
				}
				else
				{
					if (!NotSaved_followTargetTable.setFalseIfTrue())
					{
						lock (followTargetLocker)
						{
							followTarget = null;
							followTargetKey = null;
						}
						return true;
					}
				}
				string fName = FollowTodayDir + "\\" + followTargetKey + ".bin";
				bool f_ret;
				// already_locked true means the caller, such as Add or ReadCount_followTarget,
				// already holds followTargetLocker, so the write and reset run without locking
				// again.
				if (already_locked)
				{
					f_ret = save_hashTable(fName, true, followTarget, true);
					if (!f_ret) { NotSaved_followTargetTable.setTrue(); return false; }
					followTarget = null;
					followTargetKey = null;
				}
				else
				{
					lock (followTargetLocker)
					{
						f_ret = save_hashTable(fName, true, followTarget, true);
						if (!f_ret) { NotSaved_followTargetTable.setTrue(); return false; }

						followTarget = null;
						followTargetKey = null;
					}
				}
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// 読み込む
		/// </summary>
		/// <param name="already_locked">排他制御下にあったら true</param>
		/// <returns>true ならば読み見込まれました</returns>
		public bool Load_followTargetTable(ref string key, bool already_locked)
		{
			// Saves or drops whatever day is loaded, then loads key's file; a failed save keeps the
			// loaded day and returns false. An empty key becomes today's key and is passed back
			// through ref. A missing file gives an empty table, and
			// the dirty flag is cleared last because the fresh table matches what is on disk.
			try
			{
				// 未セーブなら退避させる。
				if (!Save_followTargetTable(already_locked) && !string.IsNullOrEmpty(followTargetKey)) { return false; }

				if (string.IsNullOrEmpty(key))
				{
					string[] ts = TorveNix.KjTime.convTicksToString( -1);
					key = ts[0].Replace('/', ' '); // 2010/12/01 14:30:29 が DDWindowsシステムでファイル名に '/' は使えないとか。
				}

				string fName = FollowTodayDir + "\\" + key + ".bin";

				System.Collections.Hashtable New_ht = load_hashTable(fName);
				if (New_ht == null) { New_ht = new System.Collections.Hashtable(); }

				if (already_locked)
				{
					followTarget = New_ht;
					followTargetKey = key;
				}
				else
				{
					lock (followTargetLocker)
					{
						followTarget = New_ht;
						followTargetKey = key;
					}
				}
				NotSaved_followTargetTable.setFalse();
				return true;
			}
			catch
			{
				return false;
			}
		}
		/// <summary>
		/// 保存する
		/// </summary>
		/// <param name="already_locked">排他制御下にあったら true</param>
		/// <returns>true ならば保存されました</returns>
		public bool Save_followTodayTable(bool already_locked)
		{
			try
			{
				// Works the same way as Save_followTargetTable for the per-own-account table, but
				// builds its path with filename_followTodayTable.
				if (string.IsNullOrEmpty(followTodayKey))
				{
					lock (followTodayLocker)
					{
						followToday = null;
					}
					return false;
				}
				else
				{
					if (!NotSaved_followTodayTable.setFalseIfTrue())
					{
						lock (followTodayLocker)
						{
							followToday = null;
							followTodayKey = null;
						}
						return true;
					}
				}
				string fName = filename_followTodayTable(followTodayKey);
				bool f_ret;
				if (already_locked)
				{
					f_ret = save_hashTable(fName, true, followToday, true);
					if (!f_ret) { NotSaved_followTodayTable.setTrue(); return false; }
					followToday = null;
					followTodayKey = null;
				}
				else
				{
					lock (followTodayLocker)
					{
						f_ret = save_hashTable(fName, true, followToday, true);
						if (!f_ret) { NotSaved_followTodayTable.setTrue(); return false; }
						followToday = null;
						followTodayKey = null;
					}
				}
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// 読み込む
		/// </summary>
		/// <param name="already_locked">排他制御下にあったら true</param>
		/// <returns>true ならば読み見込まれました</returns>
		public bool Load_followTodayTable(ref string key, bool already_locked)
		{
			// Works the same way as Load_followTargetTable; the same day key maps to the "
			// followInfo.bin" file instead.
			try
			{
				// 未セーブなら退避させる。
				if (!Save_followTodayTable(already_locked) && !string.IsNullOrEmpty(followTodayKey)) { return false; }

				if (string.IsNullOrEmpty(key))
				{
					string[] ts = TorveNix.KjTime.convTicksToString(-1);
					key = ts[0].Replace('/', ' '); // 2010/12/01 14:30:29 が DDWindowsシステムでファイル名に '/' は使えないとか。
				}

				string fName = filename_followTodayTable(key);

				System.Collections.Hashtable New_ht = load_hashTable(fName);
				if (New_ht == null) { New_ht = new System.Collections.Hashtable(); }

				if (already_locked)
				{
					followToday = New_ht;
					followTodayKey = key;
				}
				else
				{
					lock (followTodayLocker)
					{
						followToday = New_ht;
						followTodayKey = key;
					}
				}
				NotSaved_followTodayTable.setFalse();
				return true;
			}
			catch
			{
				return false;
			}
		}
		/// <summary>
		/// 追加する
		/// </summary>
		public int Add(string my_scrname, string tg_scrname, ref string key)
		{
			// Returns the new count for tg_scrname, or 0 when tg_scrname is empty or something
			// throws. The own-account count is updated but never returned, because ret is reset
			// before the second block.
			int ret = 0;
			try
			{
				if (string.IsNullOrEmpty(key))
				{
					string[] ts = TorveNix.KjTime.convTicksToString(-1);
					key = ts[0].Replace('/', ' '); // 2010/12/01 14:30:29 が DDWindowsシステムでファイル名に '/' は使えないとか。
				}

				// The while loops here run at most once and act as if blocks that can break out
				// early.
				while (!string.IsNullOrEmpty(my_scrname))
				{
					my_scrname = my_scrname.ToLower(System.Globalization.CultureInfo.InvariantCulture);

					lock (followTodayLocker)
					{
						// Switching days works like this: with day A loaded and the key for day B
						// passed in, Save_followTodayTable(true) writes and unloads A, and the
						// next line loads B.
						while (followTodayKey != null) { if (followTodayKey.Equals(key, StringComparison.Ordinal)) { break; } Save_followTodayTable(true); break; }
						if (followToday == null || followTodayKey == null) { Load_followTodayTable(ref key, true); }
						if (!key.Equals(followTodayKey, StringComparison.Ordinal)) { break; }

						// Counting example: with "alice" stored as 2, Add("Alice", …) lowercases
						// the name, reads 2 and stores 3. A name not yet present starts at 1.
						if (followToday.Contains(my_scrname))
						{
							ret = (int)(followToday[my_scrname]);
							followToday.Remove(my_scrname);
							ret++;
							followToday[my_scrname] = ret;
						}
						else
						{
							ret = 1;
							followToday[my_scrname] = 1;
						}
						// Marked dirty before the lock is released, so the next Save writes the change.
						NotSaved_followTodayTable.setTrue();
					}
					break;
				}
				// Clears the own-account count so that only the target count is returned.
				ret = 0;
				while (!string.IsNullOrEmpty(tg_scrname))
				{
					tg_scrname = tg_scrname.ToLower(System.Globalization.CultureInfo.InvariantCulture);

					lock (followTargetLocker)
					{
						while (followTargetKey != null) { if (followTargetKey.Equals(key, StringComparison.Ordinal)) { break; } Save_followTargetTable(true); break; }
						if (followTarget == null || followTargetKey == null) { Load_followTargetTable(ref key, true); }
						if (!key.Equals(followTargetKey, StringComparison.Ordinal)) { return 0; }

						if (followTarget.Contains(tg_scrname))
						{
							ret = (int)(followTarget[tg_scrname]);
							followTarget.Remove(tg_scrname);
							ret++;
							followTarget[tg_scrname] = ret;
						}
						else
						{
							ret = 1;
							followTarget[tg_scrname] = ret;
						}
						NotSaved_followTargetTable.setTrue();
					}
					break;
				}
				return ret;
			}
			catch
			{
				return 0;
			}
		}
		/// <summary>
		/// 読み込む
		/// </summary>
		/// <param name="key">検索対象ファイルを指定</param>
		public int ReadCount_followTarget(string tg_scrname, ref string key)
		{
			int ret = 0;
			try
			{
				// A read can also switch days: asking for another day's key saves the loaded day
				// and loads the requested one. A name never followed gives 0.
				if (string.IsNullOrEmpty(tg_scrname)) { return 0; }
				tg_scrname = tg_scrname.ToLower(System.Globalization.CultureInfo.InvariantCulture);

				if (string.IsNullOrEmpty(key))
				{
					// Uses the same default as Add: element 0 of convTicksToString(-1), with '/'
					// turned into a space, names today's file. The computed key goes back through
					// ref so the caller reuses the same day.
					string[] ts = TorveNix.KjTime.convTicksToString(-1);
					key = ts[0].Replace('/', ' ');
				}

				lock (followTargetLocker)
				{
					while (followTargetKey != null) { if (followTargetKey.Equals(key, StringComparison.Ordinal)) { break; } Save_followTargetTable(true); break; }
					if (followTarget == null || followTargetKey == null) { Load_followTargetTable(ref key, true); }
					if (!key.Equals(followTargetKey, StringComparison.Ordinal)) { return 0; }

					if (followTarget.Contains(tg_scrname)) { ret = (int)(followTarget[tg_scrname]); }
				}
				return ret;
			}
			catch
			{
				return 0;
			}
		}
		/// <summary>
		/// 指定したファイルを読み込む
		/// </summary>
		/// <param name="key">検索対象ファイルを指定</param>
		public int ReadCount_followToday(string my_scrname, ref string key)
		{
			int ret = 0;
			try
			{
				// Same steps as ReadCount_followTarget, but against the own-account table.
				if (string.IsNullOrEmpty(my_scrname)) { return 0; }
				my_scrname = my_scrname.ToLower(System.Globalization.CultureInfo.InvariantCulture);

				if (string.IsNullOrEmpty(key))
				{
					string[] ts = TorveNix.KjTime.convTicksToString(-1);
					key = ts[0].Replace('/', ' ');
				}

				lock (followTodayLocker)
				{
					while (followTodayKey != null) { if (followTodayKey.Equals(key, StringComparison.Ordinal)) { break; } Save_followTodayTable(true); break; }
					if (followToday == null || followTodayKey == null) { Load_followTodayTable(ref key, true); }
					if (!key.Equals(followTodayKey, StringComparison.Ordinal)) { return 0; }

					if (followToday.Contains(my_scrname)) { ret = (int)(followToday[my_scrname]); }
				}
				return ret;
			}
			catch
			{
				return 0;
			}
		}
		/// <summary>
		/// データの内容をファイルに出力する
		/// </summary>
		public string dump_followTargetTable(ref string inf_key, string dir)
		{
			try
			{
				// Saving and then loading makes the table match what is on disk for inf_key (today
				// when empty), so the text shows the stored state.
				Save_followTargetTable(false);
				Load_followTargetTable(ref inf_key, false);
				if (string.IsNullOrEmpty(followTargetKey))
				{
					return TorveNix.KjString.NG_PREFIX + "Empty:";
				}
				// Falls back to the desktop when dir is empty or Exists(dir, true) reports false.
				if (string.IsNullOrEmpty(dir)) { dir = TorveNix.KjDir.DesktopDirectory; }
				else if (!TorveNix.KjDir.Exists(dir, true)) { dir = TorveNix.KjDir.DesktopDirectory; }
				string ft_fn = dir + "\\" + followTargetKey + ".txt";
				// An earlier text dump of the same day is kept as .bak before the new one is
				// written.
				TorveNix.KjFile.Rename(ft_fn, ft_fn + ".bak", true);
				TorveNix.KjLog inf_log = new TorveNix.KjLog(ft_fn, true);
				if (!inf_log.writeText_openAfresh(null, true))
				{
					return TorveNix.KjString.NG_PREFIX + "FileOpenError:";
				}
				string sql;
				int r;
				lock (followTargetLocker)
				{
					// Each line is a screen name and its count separated by a space, in Hashtable
					// enumeration order, which is unsorted.
					foreach (object lv1 in followTarget.Keys)
					{
						sql = lv1 as string;
						r = (int)(followTarget[lv1]);
						inf_log.writeText_one(sql + " " + r);
					}
				}
				inf_log.Close();
				// The closed file is handed to _f1.Env.execWebApp. The method returns OK_PREFIX,
				// or an NG prefix with a reason or exception text.
				_f1.Env.execWebApp(inf_log.FileName);
				return TorveNix.KjString.OK_PREFIX;
			}
			catch (Exception e)
			{
				return TorveNix.KjString.NGEX_PREFIX + e.ToString();
			}
		}
		/// <summary>
		/// データの内容をファイルに出力する
		/// </summary>
		public string dump_followTodayTable(ref string inf_key, string dir)
		{
			try
			{
				Save_followTodayTable(false);
				Load_followTodayTable(ref inf_key, false);
				if (string.IsNullOrEmpty(followTodayKey))
				{
					return TorveNix.KjString.NG_PREFIX + "Empty:";
				}
				if (string.IsNullOrEmpty(dir)) { dir = TorveNix.KjDir.DesktopDirectory; }
				else if (!TorveNix.KjDir.Exists(dir, true)) { dir = TorveNix.KjDir.DesktopDirectory; }
				string fn = filename_followTodayTable(followTodayKey);
				// The text file name is element 1 of get_fInfStrings for the binary path, with
				// ".txt" added.
				string[] fnps = TorveNix.KjFile.get_fInfStrings(fn);
				string fn2 = dir + "\\" + fnps[1] + ".txt";
				TorveNix.KjFile.Rename(fn2, fn2 + ".bak", true);
				TorveNix.KjLog inf_log = new TorveNix.KjLog(fn2, true);
				if (!inf_log.writeText_openAfresh(null, true))
				{
					return TorveNix.KjString.NG_PREFIX + "FileOpenError:";
				}
				string sql;
				int ct;
				lock (followTodayLocker)
				{
					foreach (object lv1 in followToday.Keys)
					{
						sql = lv1 as string;
						ct = (int)(followToday[lv1]);
						inf_log.writeText_one(sql + " " + ct);
					}
				}
				inf_log.Close();
				_f1.Env.execWebApp(inf_log.FileName);
				return TorveNix.KjString.OK_PREFIX;
			}
			catch (Exception e)
			{
				return TorveNix.KjString.NGEX_PREFIX + e.ToString();
			}
		}
	}
}
