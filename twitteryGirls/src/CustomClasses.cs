/*
 * Keeps a per-account table of lowercase screen names mapped to the tick time each was followed,
 * stores it as a binary file, and uses it to pick followed accounts by elapsed time or by whether
 * a record exists. The table is loaded once in the FollowedTicks constructor, changed by Add or
 * Merge, and written only when Save finds unsaved changes. twRecvInfo collects received posts per
 * page key through add, then Bind either appends them as text lines to an output file or pushes
 * them into that page's grid. Bind marks each page in a static set while it is being updated, so
 * BindingNow can report it.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

using KjTcpIp;

using DbgLog = TorveNix.DbgLog;
using KjFile = TorveNix.KjFile;
using KjDir = TorveNix.KjDir;
using KjLog = TorveNix.KjLog;
using TorveNix;
using KjString = TorveNix.KjString;
using KjTime = TorveNix.KjTime;
using StringUtil = TorveNix.StringUtil;
using TripleObj = TorveNix.TripleObj;
using TripleStr = TorveNix.TripleStr;

namespace twitteryGirls
{
	/******************************************************************************/

	/******************************************************************************/

	public class FollowedTicks
	{
		//--Constructor--
		public FollowedTicks(twGirlsForm f1, string my_scrname)
		{
			// A missing or unreadable file leaves _table null, so an empty table is made below;
			// marking it saved stops Save from writing until Add or Merge changes something.
			_f1 = f1;
			_log = f1.Log;
			this.my_scrname = my_scrname;
			//--attribute--
			string fname = filename;
			if (KjFile.Exists(fname, true))
			{
				_table = load_hashTable(fname);
			}
			if (_table == null)
			{
				_table = new Hashtable();
			}
			_table_saved = true;
		}

		//--Member Methods
		//■テーブルにレコードを追加(または更新)
		public string Add(string tg_scrname)
		{
		// Lowercasing makes the key case-insensitive, so "Abc" and "abc" share one record.
		string retv;
			try
			{
			//はじめに小文字化したものを検表
			tg_scrname = tg_scrname.ToLower();
				//--Hashtable同期処理モードで
				lock (_table.SyncRoot)
				{
					//--レコードが存在したら先に削除して置く
					if (_table.Contains(tg_scrname))
					{
						// Removing first lets the same name be added again with a fresh time;
						// Hashtable.Add would throw on a duplicate key.
						_table.Remove(tg_scrname);
					}
					//--追加
					_table.Add(tg_scrname, KjTime.Now);
					_table_saved = false;
				}
				// Returns OK_PREFIX on success, or NGEX_PREFIX followed by the exception text; the
				// caller must check the prefix.
				retv = KjString.OK_PREFIX;
			}
			catch (Exception ex)
			{
				retv = KjString.NGEX_PREFIX + ex.ToString();
			}
			return retv;
		}

		//■登録したデータを取得する
		public long Get(string tg_scrname)
		{
		long retv;
			try
			{
			// Stays -1 if the stored value cannot be cast to long, so a bad entry reads like a
			// missing one.
			long val= -1; //fail_code
			//はじめに小文字化したものを検表
			tg_scrname = tg_scrname.ToLower();
				//--Hashtable同期処理モードで
				lock (_table.SyncRoot)
				{
					//--キーが存在するかどうか
					if (_table.Contains(tg_scrname)==false)
					{
						// Returns -1 for an unknown name and -2 when an exception escapes, such as
						// a null name failing at ToLower.
						return -1;
					}
					//--データ取得
					try { val = (long)_table[tg_scrname]; } catch { }
				}
				//--取得
				retv=val;
			}
			catch { retv=-2; }
			return retv;
		}

		//■他のリストからマージ
		public string Merge(string fname, out int add, out int updated, out int skipped)
		{
			// The three counts are set before anything else, so they are zero when the file cannot
			// be loaded.
			add=0;
			updated=0;
			skipped=0;
		Hashtable ht;
		long start_time, existed_time;
		string retv;
			try
			{
			// The other file goes through the same restricted loader as this account's file; keys
			// are used exactly as stored there, without lowercasing.
			ht = load_hashTable(fname);
				if (ht==null)
				{
					return KjString.NG_PREFIX+"BadFile: "+fname;
				}
				//--今のリストをロック
				lock (_table.SyncRoot)
				{
					//--Keyリストを取得してループ
					foreach (object key in ht.Keys)
					{
						//--キーが存在するかどうか
						if (_table.Contains(key))
						{
							//--時刻比較
							start_time=(long)_table[key];
							// The later time wins: with a local time of 100 and an incoming 200
							// the record becomes 200 and updated rises; an incoming 50 or 100 is
							// skipped.
							existed_time=(long)ht[key];
							//--start_time の方が大きかったら、マージしない
							if (start_time>=existed_time)
							{
								skipped++;
							}
							else
							{
								_table.Remove(key);
								_table[key]=existed_time;
								updated++;
							}
						}
						else
						{
							//--存在しないのでそのまま挿入
							_table.Add(key, ht[key]);
							add++;
						}
					}
					// The table is marked unsaved even when nothing was added or updated.
					_table_saved=false;
				}
				retv= KjString.OK_PREFIX;
			}
			catch (Exception ex) { retv= KjString.NGEX_PREFIX+ex.ToString(); }
			return retv;
		}

		//■
		public bool Save()
		{
		bool ret, outta_rv;
			try
			{
			ret= false;
			//--Hashtable同期処理モードで
			lock (_table.SyncRoot)
			{
				// Nothing is written when no change has happened since the last load or save, and
				// true is returned.
				if (_table_saved==true)
				{
					return true;
				}
				//--セーブ
				ret=save_hashTable(filename, true, _table, true);
				if (ret==true)
				{
					// The flag is cleared only after a successful write, so a failed save is
					// retried on the next call.
					_table_saved=true;
				}
			}
			outta_rv= ret;
			}
			catch { outta_rv= false; }
			return outta_rv;
		}

		//■指定した時間が過ぎているレコードに絞り込んだ Hashtable を返す
		public Hashtable filt_byElapsedTime
			(Hashtable src, int hours, bool noreg_then_add, System.Text.StringBuilder exec_log)
		{
		string mName="[filt_byElapsedTime]";
		long selec_key;
		Hashtable dest;
		Hashtable retv;
		string str;
		long info_time;

			try
			{
				if (twGirlsForm.DebugNow==true)
				{
					log(mName+KjString.str_Enter);
				}
				// The cutoff is now minus the given hours: 24 hours gives 86400 seconds, which are
				// converted to ticks and subtracted from KjTime.Now, so only records older than
				// that cutoff are chosen.
				selec_key=hours*3600L;
				selec_key=KjTime.convSecToTicks(selec_key);
				selec_key=KjTime.Now-selec_key;
				//--出力用
				dest=new Hashtable();
				//--Hashtable同期処理モードで
				lock (_table.SyncRoot)
				{
					//--Keyリストを取得してループ
					foreach (object key in src.Keys)
					{
						// Lookups use the lowercase name, but the output keeps the original key
						// and its value from src.
						str=key as string;
						str=str.ToLower();
						//--キーが存在するかどうか
						if (_table.Contains(str))
						{
							//--時刻比較
							info_time=(long)_table[str];
							//--指定時間を過ぎていたら、出力Hashtableにいれる
							if (info_time<selec_key)
							{
								dest[key]= src[key];
								if (exec_log!=null)
								{
									exec_log.Append("@"+str+": Remove対象 ("
										+KjTime.convTicksToString(info_time, "")+")");
								}
							}
							else
							{
								if (exec_log!=null)
								{
									exec_log.Append("@"+str+": Remove対象外 ("
										+KjTime.convTicksToString(info_time, "")+")");
								}
							}
						}
						else
						{
							// With noreg_then_add a followed account that has no stored time
							// counts as past the cutoff.
							if (noreg_then_add==true)
							{
								dest[key]= src[key];
								//--フォローしているけどRemove対象
								if (exec_log!=null)
								{
									exec_log.Append("@"+str+": 登録無し (Remove対象)");
								}
							}
							else
							{
								if (exec_log!=null)
								{
									exec_log.Append("@"+str+": 登録無し (Remove対象外)");
								}
							}
						}
						if (exec_log!=null)
						{
							exec_log.Append(KjString.CrLf);
						}
					}
				}
				if (twGirlsForm.DebugNow==true)
				{
					log(mName+" retv.Count="+dest.Count);
				}
				// An empty result becomes null, the same value as on an exception, so callers
				// cannot tell "no match" from failure.
				if (dest.Count<1)
				{
					dest=null;
				}
				if (twGirlsForm.DebugNow==true)
				{
					log(mName+KjString.str_End);
				}
				retv= dest;
			}
			catch (Exception ex)
			{
				eLog(mName+ex.ToString());
				retv=null;
			}
			return retv;
		}
		
		//■タイムスタンプ情報がある/なし で絞り込んだ Hashtable を返す
		public Hashtable filt_byTimestampInfo(Hashtable src, bool getIf_NoInfo)
		{
		string mName="[filt_byTimestampInfo]";
		string str;
		bool wantIt;
		Hashtable retv;
			try
			{
				if (twGirlsForm.DebugNow==true)
				{
					log(mName+KjString.str_Enter);
				}
				//--出力用
				retv=new Hashtable();
				//--Hashtable同期処理モードで
				lock (_table.SyncRoot)
				{
					//--Keyリストを取得してループ
					foreach (object key in src.Keys)
					{
						str=key as string;
						str=str.ToLower();
						// getIf_NoInfo true keeps accounts with no stored time; false keeps those
						// that have one.
						wantIt=false;
						//--キーが存在するかどうか
						if (_table.Contains(str))
						{
							if (getIf_NoInfo==false)
							{
								wantIt=true;
							}
						}
						else
						{
							if (getIf_NoInfo==true)
							{
								wantIt=true;
							}
						}
						if(wantIt==true)
						{
							retv[key]= src[key];
						}
					}
				}
				if (twGirlsForm.DebugNow==true)
				{
					log(mName+" retv.Count="+retv.Count);
				}
				// As in filt_byElapsedTime, no match and an error both return null.
				if (retv.Count<1)
				{
					retv=null;
				}
				if (twGirlsForm.DebugNow==true)
				{
					log(mName+KjString.str_End);
				}
			}
			catch (Exception ex)
			{
				eLog(mName+ex.ToString());
				retv=null;
			}
			return retv;
		}

		//■リスト出力
		public string Dump(AccountContainer ac, Hashtable src)
		{
		string mName="[Dump]";
		string wkstr;
		string fname;
		KjLog dumpLog;
		string scrn, scrn_low;
		long ticks;
		string retstr;
			try
			{
				if (twGirlsForm.DebugNow==true)
				{
					log(mName+KjString.str_Enter);
				}
				// The account name and screen name are passed through FilenameCharsConvert before
				// they become part of the dump file name in the work folder.
				wkstr=ac.Name+"@"+ac.ScreenName;
				wkstr=KjString.FilenameCharsConvert(wkstr, 2);
				fname=_f1.Env.WorkDir+"\\followedTickDump "+wkstr+".txt";
				dumpLog= new KjLog(fname, true);
				// The file is opened afresh; if it cannot be opened, NG_PREFIX and the path are
				// returned and nothing is written.
				if (dumpLog.writeText_openAfresh(null, true)==false)
				{
					return KjString.NG_PREFIX+"?file:"+fname;
				}
				dumpLog.writeText_one("アカウント "+ac.LongName
					+" でフォローした時刻の一覧 ("+KjTime.convTicksToString(-1, "?")+")");
				dumpLog.writeText_one("");
				//--Hashtable同期処理モードで
				lock (_table.SyncRoot)
				{
					//--Keyリストを取得してループ
					foreach (object key in src.Keys)
					{
						scrn=key as string;
						scrn_low=scrn.ToLower();
						//--キーが存在するかどうか
						if (_table.Contains(scrn_low)==true)
						{
							ticks=(long)_table[scrn_low];
							dumpLog.writeText_one("@"+scrn
								+"  "+KjTime.convTicksToString(ticks, "?"));
						}
						else
						{
							// Followed accounts without a stored time are still listed, so the
							// output covers every key of src.
							dumpLog.writeText_one("@"+scrn
								+"  (No Info)");
						}
					}
				}
				dumpLog.writeText_one("");
				dumpLog.writeText_one("Following Count: "+src.Count);
				// The two counts differ whenever the table holds names not in src, or src has
				// names not in the table.
				dumpLog.writeText_one("Followed Time Info Count: "+_table.Count);
				dumpLog.Close();
				if (twGirlsForm.DebugNow==true)
				{
					log(mName+KjString.str_End);
				}
				// On success the result carries the dump file's name after OK_PREFIX.
				retstr= KjString.OK_PREFIX+dumpLog.FileName;
			}
			catch (Exception ex)
			{
				eLog(mName+ex.ToString());
				retstr=KjString.NGEX_PREFIX+ex.ToString();
			}
			return retstr;
		}
		//--Methods-(Priv.)-
		private void log(string mess)
		{
			// Logging is optional: without a log both helpers do nothing.
			if (_log==null)
			{
				return;
			}
			_log.wLog("[FollowedTicks]"+mess);
		}
		
		private void eLog(string str)
		{
			if (_log==null)
			{
				return;
			}
			_log.wLog("[!][FollowedTicks]"+str);
		}
		
		//■ファイル名取得
		private string filename
		{
			get
			{
				// One file per own screen name in the form's cache folder, so each account keeps
				// its own table.
				return _f1.sfCacheDir+"\\followedTicks "+my_scrname+bin_ext;
			}
		}

		//■Hashtable ロード (バイナリ)
		private Hashtable load_hashTable(string fname)
		{
		string mName="[load_hashTable]";
		FileStream sr=null;
		BinaryFormatter bf;
		Hashtable ht;
			try
			{
				log(mName+KjString.str_Enter+", fname="+fname);
				//--空文字列の場合は終わり
				if (String.IsNullOrEmpty(fname)==true)
				{
					return null;
				}
				//--ストリームをオープン バイナリ
				bf = new BinaryFormatter();
				// The binder limits what Deserialize may build; anything else throws, which the
				// catch below turns into a null result.
				bf.Binder = new HashtableBinder();
				sr= new FileStream(fname, FileMode.Open);
				ht= (Hashtable)bf.Deserialize(sr);
				// The stream is closed on both paths; on failure sr may still be null, and that
				// Close error is swallowed.
				try { sr.Close(); } catch{}
				log(mName+KjString.str_End);
				return ht;
			}
			catch (Exception ex)
			{
				try { sr.Close(); } catch{}
				eLog(mName+ex.ToString());
				return null;
			}
		}

		//■読み込みを許可する型を限定する
		private sealed class HashtableBinder : SerializationBinder
		{
			public override Type BindToType(string assemblyName, string typeName)
			{
				// Only Hashtable, String and Int64 from mscorlib are resolved, matching the
				// table's keys and tick values; every other type name throws
				// SerializationException.
				if (assemblyName!=null
					&& assemblyName.StartsWith("mscorlib", StringComparison.Ordinal)
					&& (typeName=="System.Collections.Hashtable"
						|| typeName=="System.String"
						|| typeName=="System.Int64"))
				{
					return Type.GetType(typeName);
				}
				throw new SerializationException("Unexpected type: "+typeName);
			}
		}

		//■Hashtable セーブ (バイナリ) Hashtableを渡す
		private bool save_hashTable
			(string fname, bool bkup, Hashtable info, bool dummyIfEmpty)
		{
		string mName="[save_hashTable]";
			try
			{
				// The old file is moved to ".bak" or deleted before writing, so it no longer sits
				// at fname even if the steps below fail.
				if (KjFile.Exists(fname, true)==true)
				{
					if (bkup==true)
					{
						KjFile.Rename(fname, fname+".bak", true);
					}
					else
					{
						KjFile.Delete(fname);
					}
				}
				// An empty or null table writes nothing when dummyIfEmpty is false; otherwise an
				// empty Hashtable is written so the file still exists.
				if (info==null || info.Count<1)
				{
					if (dummyIfEmpty==false)
					{
						return true;
					}
					if (info==null)
					{
						info=new Hashtable();
					}
				}
				log(mName+" fname="+fname);
				// Element 0 of the returned strings is used as the folder; if that folder is
				// missing, false is returned without creating it.
				string[] strs= KjFile.get_fInfStrings(fname);
				//--フォルダがない場合は
				if (KjDir.Exists(strs[0], true)==false)
				{
					return false;
				}
				//--ストリームをオープン
				System.IO.FileStream fs = null;
				BinaryFormatter sf = null;
				bool retv=false;
				try
				{
					sf= new BinaryFormatter();
					fs= new System.IO.FileStream(fname, System.IO.FileMode.Create);
					sf.Serialize(fs, info);
					retv= true;
				}
				catch (Exception ex)
				{
					eLog(mName+ex.ToString());
					retv=false;
				}
				// A failed Close also makes the result false.
				try { fs.Close(); } catch { retv=false; }
				return retv;
			}
			catch (Exception ex)
			{
				eLog(mName+ex.ToString());
				return false;
			}
		}
		//--attribute--
		Hashtable _table;
		/// <summary>
		/// _table_saved is false after any Add or Merge, until a Save succeeds.
		/// </summary>
		DbgLog _log;
		bool _table_saved;
		twGirlsForm _f1;
		string my_scrname;
		const string bin_ext=".bin";
	}

	public class twRecvInfo
	{
		//--Constructor--
		public twRecvInfo(twGirlsForm f1)
		{
			_f1 = f1;
			_log= f1.Log;
		}

		//--attribute--
		private static Hashtable _BindNow = new Hashtable();
		private twGirlsForm _f1;
		private DbgLog _log;
		public DbgLog Log { get { return _log; } }
		/// <summary>
		/// tabTable maps a page key string to a TripleStr of posts received for that page.
		/// </summary>
		private Hashtable tabTable=new Hashtable();

		//--Methods-(Priv.)
		private void log(string mess)
		{
			if (_log==null)
			{
				return;
			}
			_log.wLog("[twRecvInfo]"+mess);
		}
		
		private void eLog(string str)
		{
			if (_log==null)
			{
				return;
			}
			_log.wLog("[!][twRecvInfo]"+str);
		}
		
		//--Methods-(Pub.)
		public void add
			(string pageId_str, twGirlsForm.resultMsg type, string my_scrname, string tweetXml, string account_str)
		{
			// Each post is stored under its message type with three strings, and Bind reads the
			// XML from index 1; errors here are silently dropped.
			try
			{
			TripleStr objs=null;
				if (tabTable.Contains(pageId_str)==true)
				{
					objs=tabTable[pageId_str] as TripleStr;
				}
				if (objs!=null)
				{
					objs.addAtLast((int)type, new string[] { my_scrname, tweetXml, account_str });
				}
				else
				{
					objs=new TripleStr(0);
					objs.addAtLast((int)type, new string[] { my_scrname, tweetXml, account_str });
					tabTable[pageId_str]=objs;
				}
			}
			catch
			{
			}
		}

		//--Accessor--
		public int tableCount { get { return tabTable.Count; } }

		//--Methods-(Pub.)
		public string Bind(string bindMsg)
		{
		// outfiles starts as null; Bind creates the list only when some file gets at least one
		// line.
		StringUtil outfiles=null;
			return this.Bind(bindMsg, ref outfiles);
		}
		
		//■ページデータ更新
		public string Bind(string bindMsg, ref StringUtil outfiles)
		{
		string mName="[Bind]["+bindMsg+"]";
		TripleStr tStr;
		string pageId_str;
		int ret;
		TripleObj objs, nextObjs;
		object[] items;
		string scrname;
		string tweetText;
		string name;
		int pageId;
		bool newTab;
		TwTab tw;
		try
			{
				if (twGirlsForm.DebugNow==true)
				{
					log(mName+KjString.str_Enter);
				}
				// The inner while acts as a single pass that can be left early: every branch ends
				// in break, so each page key is handled once.
				foreach (object key in tabTable.Keys)
				{
					pageId_str=key as string;
					tStr=tabTable[key] as TripleStr;
					//--ループ
					while (String.IsNullOrEmpty(pageId_str)==false)
					{
						if (tStr==null)
						{
							eLog(mName+" tStr null for tabTable["+pageId_str+"]");
						}
						// A positive id means the key names an output file instead of a tab.
						ret= twGirlsForm.fileMode_getId(pageId_str);
						//--FileMode
						if (ret>0)
						{
							if (twGirlsForm.DebugNow==true)
							{
								log(mName+"[FileMode="+ret+"] pageId_str="+pageId_str);
							}
							int mode;
							string outfile;
							_f1.fileMode_getParams(pageId_str, out mode, out outfile);
							objs=tStr;
							nextObjs=null;
							int nextIx=-1;
							StringUtil su=new StringUtil(null, 0);
							// fetchNext walks the stored posts in turn; it stops at NullIndex or
							// at an entry with fewer than three strings.
							for (; objs!=null; objs=nextObjs)
							{
								items=null;
								if (objs.fetchNext(ref nextIx, ref items, ref nextObjs)==objs.NullIndex
									|| items==null || items.Length<3)
								{
									break;
								}
								KjString XK=new KjString(items[1] as string);
								//--ユーザー名
								scrname=XK.Xml_getElement("screen_name", "");
								tweetText=XK.Xml_getElement_wConv("text", "");
								tweetText= KjTcpIp.HttpAccess.convHtmlmetaToString(tweetText);
								tweetText= KjTcpIp.webPageFormParams.convFromHtmlMetaToChar(tweetText);
								// Line breaks are turned into spaces so each post becomes exactly
								// one line of the output file.
								tweetText=tweetText.Replace(KjString.CrLf, " ");
								tweetText=tweetText.Replace('\r', ' ');
								tweetText=tweetText.Replace('\n', ' ');
								if (_f1.fileMode_RemoveURL(mode)==true)
								{
									while (tweetText.IndexOf("http://", StringComparison.OrdinalIgnoreCase)>=0)
									{
										KjString uk=new KjString(tweetText);
										uk.Divide_igC("http://", "");
										string rest=uk.DivFormer;
										uk.useLatter();
										int ix=uk.indexOfAny(KjString.SpCrLfString, 0);
										if (ix<0)
										{
											tweetText=rest;
											continue;
										}
										uk.substring(ix, true);
										uk.Trim("", KjString.SpCrLfLrmChars);
										if (uk.NOZLS)
										{
											tweetText=rest;
											continue;
										}
										tweetText=rest+" "+uk.String;
									}
									while (tweetText.IndexOf("ttp://", StringComparison.OrdinalIgnoreCase)>=0)
									{
										KjString uk=new KjString(tweetText);
										uk.Divide_igC("ttp://", "");
										string rest=uk.DivFormer;
										uk.useLatter();
										int ix=uk.indexOfAny(KjString.SpCrLfString, 0);
										if (ix<0)
										{
											tweetText=rest;
											continue;
										}
										uk.substring(ix, true);
										uk.Trim("", KjString.SpCrLfLrmChars);
										if (uk.NOZLS)
										{
											tweetText=rest;
											continue;
										}
										tweetText=rest+" "+uk.String;
									}
								}
								name=XK.Xml_getElement_wConv("name", "");
								name= KjTcpIp.HttpAccess.convHtmlmetaToString(name);
								name= KjTcpIp.webPageFormParams.convFromHtmlMetaToChar(name);
								// '@' and ':' in the display name become full-width forms, so they
								// cannot be confused with the "name@screen_name: " separators
								// built below.
								name=name.Replace('@', '＠');
								name=name.Replace(':', '：');
								string int_time="";
								if (_f1.fileMode_NoTimestamp(mode)==false)
								{
									//--UPされたUTC時刻+時差(フォームの選択に合わせた)
									string twt=XK.Xml_getElement("created_at", "");
									long ticks=_f1.twDataSet.conv_twTime_to_Ticks(twt);
									// created_at is converted to ticks and the form's time zone
									// offset is added; if conversion gives no usable time, the raw
									// created_at text is passed as the fallback string.
									ticks+=_f1.twDataSet.TzOffsetTicks;
									twt=KjTime.convTicksToString(ticks, twt);
									int_time=" ("+twt+")";
								}
								su.add(name+"@"+scrname+": "+tweetText+int_time);
							}
							string[] fInfStrs=KjFile.get_fInfStrings(outfile);
							if (KjDir.Exists(fInfStrs[0], true)==false)
							{
								// When the output folder does not exist, the file goes to the
								// desktop under the same name and extension.
								fInfStrs[0]=KjDir.DesktopDirectory;
							}
							//--log out
							KjLog kjLog=new KjLog(fInfStrs[0]+"\\"+fInfStrs[1]+"."+fInfStrs[2], false);
							// Opening for append means later binds add to the same file; if it
							// cannot open, this page is skipped.
							if (kjLog.writeText_openAppend("UTF-8", true)==false)
							{
								break;
							}
							int cou=0;
							// getTail is called until it reports false or gives a null line; cou
							// sums what writeText_one returns for each line.
							while (su!=null)
							{
								int i=su.NullIndex;
								string line=null;
								if ( !su.getTail(true,
									ref line, ref i) || line==null)
								{
									break;
								}
								cou+=kjLog.writeText_one(line);
							}
							kjLog.Close();
							if (cou<1)
							{
								break;
							}
							// Each written file is recorded once so the caller gets a list of
							// distinct output files.
							if (outfiles==null)
							{
								outfiles=new StringUtil(null, 0);
							}
							if (outfiles.Contains_igC(kjLog.FileName)==true)
							{
								break;
							}
							outfiles.add(kjLog.FileName);
							break;
						}
						//--通常
						pageId=-1;
						newTab=false;
						// The timeline key always maps to page 1; other keys get an existing or
						// new tab, and if none can be had the posts go to the search page (2).
						if (pageId_str.Equals(TwTabMngr.str_Timeline, StringComparison.Ordinal)==true)
						{
							pageId=1;
						}
						else
						{
							tw= _f1.twDataSet.getOrCreate_TwTab_cft
								(pageId_str, false, out newTab);
							if (tw==null)
							{
								pageId_str=TwTabMngr.str_Search;
								pageId=2;
							}
							else
							{
								pageId=tw.PageId;
							}
						}
						// Bracketing updateDataset keeps BindingNow(pageId) true during the
						// update; updateDataset catches its own errors, so the flag is always
						// cleared.
						set_bindState(true, pageId);
						if (twGirlsForm.DebugNow==true)
						{
							log(mName+" pageId="+pageId+", pageId_str="+pageId_str+" newTab="+newTab);
						}
						updateDataset(pageId, tStr, bindMsg);
						set_bindState(false, pageId);
						if (newTab==true)
						{
							// The message box for a newly created tab is shown only after its rows
							// are in place.
							_f1.showGrBox1MsgBox_lth(pageId);
						}
						break;
					}
				}
				if (twGirlsForm.DebugNow==true)
				{
					log(mName+KjString.str_End);
				}
				return KjString.OK_PREFIX;
			}
			catch (Exception ex)
			{
				eLog(mName+ex.ToString());
				return KjString.NG_PREFIX+ex.ToString();
			}
		}

		//■バインド中かどうか
		public static bool BindingNow(int pageId)
		{
			try
			{
				// A page counts as binding only while its key is in _BindNow; any error reads as
				// not binding.
				if (_BindNow.Contains(pageId)==true)
				{
					return true;
				}
				return false;
			}
			catch
			{
				return false;
			}
		}
		
		//■バインド状態を設定
		static private void set_bindState(bool binding, int pageId)
		{
			try
			{
				if (binding==true)
				{
					_BindNow[pageId]=null;
				}
				else
				{
					_BindNow.Remove(pageId);
				}
			}
			catch
			{
			}
		}

		//---Methods-(Priv.)
		private void updateDataset(int pageId, TripleStr tStr, string bindMsg)
		{
		string mName="[updateDataset]";
			try
			{
				if (twGirlsForm.DebugNow==true)
				{
					mName=mName+"[pageId="+pageId+"]["+bindMsg+"]";
					log(mName+KjString.str_Enter);
				}
			string rv;
			int affected;
				affected=0;
				// The grid is unbound before rows are added and rebound after, with bindMsg passed
				// on.
				_f1.dGridView_unBind(pageId);
				rv=addDataRows(pageId, tStr, ref affected);
				_f1.dGridView_Bind(pageId, bindMsg);
				if (twGirlsForm.DebugNow==true)
				{
					log(mName+" affected="+affected);
				}
				// The user message shows the page name and the number of rows added, and is only
				// shown when at least one row was added.
				if (affected>0)
				{
					string pageId_str= _f1.TwTabManager.get_pageId_str(ref pageId);
					_f1.showUserMessage_cft(null, bindMsg
						+" (\""+pageId_str+"\" "+affected+"件)", false);
				}
				if (twGirlsForm.DebugNow==true)
				{
					log(mName+KjString.str_End);
				}
			}
			catch (Exception ex)
			{
				eLog(mName+ex.ToString());
			}
		}
		
		//■データテーブルを更新(追加) dataSet.addDataRows
		private string addDataRows(int pageId, TripleStr tStr, ref int affected)
		{
		string mName="[addDataRows]";
		string rv2=null;
		string retv;
			try
			{
				if (twGirlsForm.DebugNow==true)
				{
					mName=mName+"[pageId="+pageId+"]";
					log(mName+KjString.str_Enter);
				}
				rv2= _f1.twDataSet.addDataRows(pageId, tStr, ref affected);
				if (twGirlsForm.DebugNow==true)
				{
					log(mName+" addDataRows() returned "+rv2+", affected="+affected);
				}
				// An NG result from the dataset is shown to the user, adding the raw text in debug
				// mode, yet this method still returns OK_PREFIX; only an exception gives
				// NG_PREFIX.
				if (rv2.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)==true)
				{
					string envMsg="addDataRows() Error, pageId="+pageId;
					if (twGirlsForm.DebugNow==true)
					{
						envMsg=envMsg+" [DEBUG] "+rv2;
					}
					_f1.showUserMessage_cft("!addDataRows Error, pageId="+pageId, envMsg, false);
				}
				log(mName+KjString.str_End);
				retv= KjString.OK_PREFIX;
			}
			catch (Exception ex)
			{
				eLog(mName+ex.ToString());
				retv= KjString.NG_PREFIX+ex.ToString();
			}
			return retv;
		}
	}
}
