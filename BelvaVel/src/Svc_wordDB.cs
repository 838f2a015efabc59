/*
 * Keeps an in-memory word table for a Bayesian spam filter, scores a set of words against it,
 * learns from feedback, and separately holds URL and host lists for ad filtering. Each table value
 * packs two 16-bit counters: the upper half is the good (Ok) count and the lower half the bad (Ng)
 * count. load_wordDB fills the table, preferring a binary .bin/.info pair and falling back to the
 * .txt form, after which it writes the binary pair again. wordDB, the bad/good feedback totals and
 * _changed share one lock, wordDB_Locker, while each ad list is locked on its own object.
 */
using System;
using System.Text;
using System.Collections;
using System.IO;
using TorveNix;
using AntiAdNs;

namespace BelvaVel
{
	// This class contains "wordDB", and "culculator routines".
	public class Svc_wordDB
	{
		/// <summary>
		/// Supplies the Bayesian.skipWord path read in load_wordDB.
		/// </summary>
		private StringUtil		_cfg;
		private DbgLog			_log;	// debug log
		private string			_ctrlDir;

		// ** Guarded by wordDB_Locker **
		private Hashtable	wordDB;
		/// <summary>
		/// Set by every add, replace or replaceDB call even when the write fails, and cleared after
		/// a text load or any saveDB attempt.
		/// </summary>
		private bool		_changed;	// flag of being changed. guard by wordDB_Locker
		/// <summary>
		/// Totals of bad and good feedback events; generate_flo divides each word's counts by
		/// these, so they are the denominators of every word probability.
		/// </summary>
		private int			wordDB_nBad;
		private int			wordDB_nGood;
		/// <summary>
		/// Full path of the .txt file the table came from; saveDB falls back to its folder and mid
		/// name when no target is given.
		/// </summary>
		private string		_create_wordDB_loadedFile;	// full-path

		// for AntiAd
		private StringUtil	exceptionalUrls = new StringUtil(null, 0);	// guard by exceptionalUrls
		/// <summary>
		/// Normalized host mapped to the index read by load_Hosts; locked on itself.
		/// </summary>
		private Hashtable	badHosts		= new Hashtable();			// guard by badHosts


		// This is guard object -- for all wordDB objects
		private string	wordDB_Locker	= "*";

		// header of the binary dump file
		private const string	BIN_MAGIC	= "wordDB-bin-v1";


		// Accessors

		public bool	Changed
		{
			get { return _changed; }
		}
		public int	nBad
		{
			get { return wordDB_nBad; }
		}
		public int	nGood
		{
			get { return wordDB_nGood; }
		}

		/// <summary>
		/// Both loggers do nothing when no DbgLog was given; eLog prefixes [!] so error lines can
		/// be told apart.
		/// </summary>
		private void log	( string	str)
		{
			if (_log == null)
			{
				return;
			}
			_log.wLog("[Svc_wordDB]" +str);
		}
		private void eLog	( string	str)
		{
			if (_log == null)
			{
				return;
			}
			_log.wLog("[!][Svc_wordDB]" +str);
		}

		public	bool	Enable		= true;


		// ctor, dtor
		public Svc_wordDB(
			  string		ctrlDir		// _ctrlDir
			, StringUtil	cfg
			, DbgLog		log
			)
		{
			// Only stores references; nothing is read from disk until load_wordDB runs.
			_ctrlDir	= ctrlDir;
			_cfg		= cfg;
			_log		= log;
		}


		// wordDB uitlities -----------------

		public void	drop_wordDB()
		{
			// load_wordDB returns early while a table exists, so clearing the reference is what
			// lets the next call reread from disk; _changed is left untouched.
			lock (wordDB_Locker)
			{
				wordDB			= null;
				wordDB_nBad		= 0;
				wordDB_nGood	= 0;
			}
		}

		/// <summary>
		/// Order matters: skip words are loaded first, then the binary dump is tried, and only if
		/// it yields no items is the text parsed and a new dump written. Any exception returns
		/// false.
		/// </summary>
		public bool load_wordDB()
		{
			const string	FUNC = "[load_wordDB]";
			const string	FILE_MID_NAME = "wordDB_web";
			lock (wordDB_Locker)
			{
				if (wordDB != null)
				{
					return true;
				}
			}
			try
			{
				log(FUNC +KjString.str_Enter);

				// load setting( skipWord file )
				StringBuilder	skipWordsLog = null;
				if (_log != null)
				{
					skipWordsLog	= new StringBuilder();
				}
				// The path comes from the Bayesian.skipWord setting, defaulting to skipWord.txt in
				// the control folder; messages are collected only when a debug log exists.
				Svc_wordSplit.loadSkipWords(_cfg.getValue_ssC("Bayesian.skipWord", _ctrlDir +@"\skipWord.txt"), skipWordsLog);
				if (skipWordsLog != null && skipWordsLog.Length > 0)
				{
					log(FUNC +skipWordsLog.ToString());
				}

				// load wordDB from binary file
				int	binResult	= load_wordDB_fromBinDump(_ctrlDir, FILE_MID_NAME);
				// Any result of zero or below, whether a missing, older or invalid dump, falls
				// through to the text file.
				if (binResult > 0)
				{
					log(FUNC +" Loaded "+ binResult +" items, from Bindump");
					return true;
				}

				// load wordDB from text file
				string	fnameSrc	= _ctrlDir +@"\" +FILE_MID_NAME +".txt";
				lock (wordDB_Locker)
				{
					// A missing wordDB_web.txt is first seeded by copying wordDB.txt from the same
					// folder.
					if (KjFile.Exists(fnameSrc, true) == false)
					{
						KjFile.copyFileAtoB(_ctrlDir +@"\wordDB.txt", fnameSrc, true);
					}
					// _create_wordDB writes the fields directly and uses the unlocked Add_nL,
					// which is why this block holds wordDB_Locker.
					if (_create_wordDB(fnameSrc) == false)
					{
						eLog(FUNC +" _create_wordDB() returned false");
						return false;
					}
					// Freshly parsed data matches its file, so the flag that Add_nL set for each
					// entry is cleared.
					_changed	= false;

					// log
					log(FUNC +" wordDB.Count="+ wordDB.Count
							+" nBad="+ wordDB_nBad
							+" nGood="+ wordDB_nGood
						);
				}

				// dump to binary file
				binDump(_ctrlDir, FILE_MID_NAME);
				return true;
			}
			catch (Exception e)
			{
				eLog(FUNC +e.ToString());
			}
			return false;
		}

		// - fPath		: folder name, without the last '\'
		// - fMidname	: ex. "wordDB_web" (file-name-mid-part)
		// : returns	>0 ... Lines of dumpfile, <0 ... NG
		private int load_wordDB_fromBinDump(
			  string fPath		/// name of non-last folder
			, string fMidname	/// mid part of file-name. i.e. "wordDB_web" ONLY
			)
		{
			// Result codes: -1 when the .bin is absent or its timestamp is below 1, -2 when the
			// .txt was written after it, -3 when the .info cannot be opened, -4 or -5 when a count
			// is below 1, -6 on a wrong magic, -7 on a null table, and -100 on any exception.
			const string	FUNC = "[load_wordDB_fromBinDump]";
			try
			{
				log(FUNC +KjString.str_Enter);

				string fBin		= fPath +@"\" +fMidname +".bin";
				string fInfo	= fPath +@"\" +fMidname +".info";
				string fText	= fPath +@"\" +fMidname +".txt";
				if (KjFile.Exists(fBin, true) == false)
				{
					return -1;
				}

				long tickBin	= KjTime.getTicks_fileLastWrite(fBin);
				while (tickBin < 1)
				{
					return -1;
				}

				// check creation time of wordDB_web.txt, wordDB_web.bin
				long tickWord	= KjTime.getTicks_fileLastWrite(fText);
				// A .txt newer than the .bin makes the binary out of date, so -2 sends load_wordDB
				// back to the text. Example: tickBin 100 and tickWord 150 give -2, while equal
				// ticks still load the binary.
				if (tickBin < tickWord)
				{
					return -2;
				}

				// Load item counts from fInfo
				wordDB_nBad		= 0;
				wordDB_nGood	= 0;
				// The counts and this path are set before the checks below, so a failed load
				// leaves them changed until the text load overwrites them.
				_create_wordDB_loadedFile	= fText;
				KjLog	logF	= new KjLog(fInfo, false);
				if (logF.readText_open("UTF-8") == false)
				{
					return -3;
				}
				while (true)
				{
					string fLine	= logF.ReadLine();
					if (fLine == null)
					{
						break;
					}

					KjString	str		= new KjString(fLine);
					// Only the first -Count: line is used; a missing nBad= or nGood= value
					// defaults to 0 and then fails the checks below.
					if (str.StartsWith("-Count:") == false)
					{
						continue;
					}

					SSSutil	ssu		= str.get_elementValue(false, false);
					wordDB_nBad		= ssu.getV1int_nM("nBad", 0);
					wordDB_nGood	= ssu.getV1int_nM("nGood", 0);
					break;
				}
				logF.Close();

				// NG?
				if (wordDB_nBad < 1)
				{
					return -4;
				}
				if (wordDB_nGood < 1)
				{
					return -5;
				}

				// load from bin
				Hashtable	tbl	= null;
				// Layout matches dump_wordDB: the magic string, an Int32 item count, then that
				// many length-prefixed UTF-8 keys, each followed by a UInt32 packed value. A wrong
				// magic leaves tbl null, and a file cut short throws and gives -100.
				using (BinaryReader br = new BinaryReader(new FileStream(fBin, FileMode.Open, FileAccess.Read), Encoding.UTF8))
				{
					if (br.ReadString() == BIN_MAGIC)
					{
						int	n	= br.ReadInt32();
						// 512 is only the starting capacity; the maximum load factor of 1.0 lets
						// the table fill completely before it grows.
						tbl		= new Hashtable(512, 1.0f);
						for (int i = 0; i < n; i++)
						{
							string	key	= br.ReadString();
							// Indexer assignment means a key repeated in the file keeps its last
							// value instead of throwing.
							tbl[key]	= br.ReadUInt32();
						}
					}
				}
				object	obj	= tbl;
				if (obj == null)
				{
					return -6;
				}
				lock (wordDB_Locker)
				{
					wordDB	= obj as Hashtable;
				}
				if (wordDB == null)
				{
					return -7;
				}
				// load_wordDB treats only a positive count as success, so an empty table (0) also
				// leads to the text file.
				int	count	= wordDB.Count;
				log(FUNC +" wordDB.Count="+ count);

				// return item count
				return count;
			}
			catch (Exception e)
			{
				log(FUNC + e.ToString());
			}
			return -100;
		}

		// fname		: text-file name of wordDB-data, like "$(Ctrl)\wordDB_web.txt"
		private bool	_create_wordDB(
			string	fname
			)
		{
			// Parses the format writeDB produces: a -Count: header carrying nBad and nGood, then
			// key:hex lines such as word:00020005, stored as 0x00020005 (2 good, 5 bad). Lines
			// that do not divide at a colon or whose value is not hex are skipped, and a repeated
			// key keeps its first value because the failed Add_nL is ignored. On an open failure
			// or an exception the table is set to null and false returned.
			string	FUNC = "[_create_wordDB]["+ fname+ "]";

			try
			{
				log(FUNC +KjString.str_Enter);
				wordDB			= new Hashtable(512, 1.0f);
				wordDB_nBad		= 0;
				wordDB_nGood	= 0;

				string	aLine;
				KjLog		logF	= new KjLog(fname, false);
				if (logF.readText_open("UTF-8") == false)
				{
					eLog(FUNC +" ? file");
					wordDB	= null;
					return false;
				}
				while (true)
				{
					aLine	= logF.ReadLine();
					if (aLine == null)
					{
						break;
					}

					KjString	str		= new KjString(aLine);
					if (str.StartsWith("-Count:"))
					{
						SSSutil	ssu		= str.get_elementValue(false, false);
						wordDB_nBad		= ssu.getV1int_nM("nBad", 0);
						wordDB_nGood	= ssu.getV1int_nM("nGood", 0);
					}
					else if (str.Divide(":", null) == true)
					{
						try
						{
							aLine	= str.DivLatter;
							uint	u	= Convert.ToUInt32(aLine, 16);
							Add_nL(str.DivFormer, u);
						}
						catch (Exception)
						{
						}
					}
				}
				logF.Close();
				// Recorded only after the whole file is read, so saveDB without a path writes back
				// here.
				_create_wordDB_loadedFile	= fname;
				return true;
			}
			catch (Exception e)
			{
				eLog("[_create_wordDB]"+ e.ToString());
				wordDB	= null;
			}
			return false;
		}

		public string LoadedFile
		{	// - accessor -
			get
			{
				return _create_wordDB_loadedFile;
			}
		}

		/// <summary>
		/// Hashtable.Add throws on a duplicate or null key, reported as false without overwriting.
		/// This form takes wordDB_Locker itself; Add_nL is the same without the lock and within
		/// this class is only called while the lock is already held.
		/// </summary>
		public bool	Add_wL(Object key, uint val)
		{
			bool	b	= true;
			lock (wordDB_Locker)
			{
				try
				{
					wordDB.Add(key, val);
				}
				catch	{ b = false; }
			}
			_changed	= true;
			return b;
		}
		public bool	Add_nL(Object key, uint val)
		{
			bool	b	= true;
			{
				try
				{
					wordDB.Add(key, val);
				}
				catch	{ b = false; }
			}
			_changed	= true;
			return b;
		}

		/// <summary>
		/// Indexer assignment inserts or overwrites, so unlike Add it succeeds for an existing key;
		/// Replace_nL mirrors it without locking.
		/// </summary>
		public bool	Replace_wL(Object key, uint val)
		{
			bool	b	= true;
			lock (wordDB_Locker)
			{
				try
				{
					wordDB[key]	= val;
				}
				catch	{ b = false; }
			}
			_changed	= true;
			return b;
		}
		public bool	Replace_nL(Object key, uint val)
		{
			bool	b	= true;
			{
				try
				{
					wordDB[key]	= val;
				}
				catch	{ b = false; }
			}
			_changed	= true;
			return b;
		}

		/// <summary>
		/// A missing key or null table makes the unboxing cast throw, so 0 also means not
		/// registered; generate_flo and _feedBack treat 0 that way, and writeDB never writes a zero
		/// value.
		/// </summary>
		public uint	getOkNgUint_nL(Object key)
		{
			try
			{
				return	(uint) wordDB[key];
			}
			catch	{}
			return 0;
		}

		/// <summary>
		/// Installs a whole table, such as the one reduceBayesianDictionary returns; the nBad and
		/// nGood totals are kept as they are.
		/// </summary>
		public void	replaceDB(Hashtable	newDB)
		{
			lock (wordDB_Locker)
			{
				wordDB	= newDB;
			}
			_changed	= true;
		}

		/// <summary>
		/// fileへ書く。
		/// </summary>
		/// string	fPath	: [in] file-name
		/// string	fMidname: [in] filename (like "wordDB_web")
		/// <returns>
		/// 書いた行数
		/// </returns>
		public string	saveDB(
			  string	fPath		/// path of directory, WITHOUT LAST CHAR, IF OMIT... It uses original path.
			, string	fMidname	/// mid part of filename
			, bool		bkup
			)
		{
			const string	FUNC = "[saveDB]";
			if (_log != null)
			{
				log(FUNC +KjString.str_Enter +", "+ fMidname);
			}
			// If either argument is empty, both folder and mid name are taken from the last loaded
			// text file via get_fInfStrings.
			if (KjString.isNOZLS(fPath) || KjString.isNOZLS(fMidname))
			{	// use original path
				string[]	fInf	= KjFile.get_fInfStrings(_create_wordDB_loadedFile);
				fPath				= fInf[0];
				fMidname			= fInf[1];
			}
			string	fnameSrc	= fPath +@"\" +fMidname +".txt";
			if (_log != null)
			{
				log(FUNC +" Saving fnameSrc="+ fnameSrc);
			}
			// The previous .txt is moved to .txt.bak before it is overwritten.
			if (bkup == true)
			{
				KjFile.Rename(fnameSrc, fnameSrc +".bak", true);
			}

			string	result	= "NG:";
			lock (wordDB_Locker)
			{
				result	= writeDB(wordDB, wordDB_nBad, wordDB_nGood, fnameSrc);
			}
			if (_log != null)
			{
				log(FUNC +" writeDB() returned "+ result);
			}
			// _changed is cleared on failure too; the binary pair is only rewritten after a
			// successful text write, which leaves the .bin newer than the .txt so the next load
			// takes the binary.
			if (result.StartsWith("NG:") == true)
			{
				_changed			= false;
				return result;
			}
			_changed	= false;

			// dump to binBump
			binDump(fPath, fMidname);
			return result;
		}

		/// <summary>
		/// 指定したHashtableをファイルへ書く。
		/// </summary>
		/// <param name="wordDB">[in] HashTable該当分</param>
		/// <param name="nBad">[in] nBadの値</param>
		/// <param name="nGood">[in] nGoodの値</param>
		/// <param name="fname">[in] 書き込み先ファイル名</param>
		/// <returns>書いた行数</returns>
		public static	string	writeDB(Hashtable wordDB, int nBad, int nGood, string fname)
		{	// HashtableをメモリからDiskへ書く
			// Static and lock-free, so the caller supplies the table and holds any lock. Writes
			// the -Count: header, a blank line, then one line per entry with the value as 8
			// lowercase hex digits. Zero values are skipped, so the saved count can be lower than
			// wordDB.Count. Results start with OK: or NG:.
			try
			{
				if (wordDB == null)
				{
					return "NG: wordDB is NULL";
				}
				if (wordDB.Count < 1)
				{
					return "NG: wordDB is void";
				}

				KjLog	logF	= new KjLog(fname, true);
				if (logF.writeText_open("UTF-8", true, "\r\n", false) == false)
				{
					return "NG: 'fname' cannot open, "+ fname;
				}

				// Write All Items...
				logF.writeText_one("-Count: nBad="+ nBad +" nGood="+ nGood);
				logF.writeText_one("");
				int		cnt		= 0;
				foreach (Object key in wordDB.Keys)
				{
					uint	val 	= 0;
					try
					{
						val	= (uint) wordDB[key];
					}
					catch	{}
					if (val == 0)
					{
						continue;
					}
					logF.writeText_one(
						((string) key) +":"+ val.ToString("x8")
						);
					cnt++;
				}
				logF.Close();
				return "OK: Saved "+ cnt +" lines.";
			}
			catch (Exception e)
			{
				return "NG:" + e.ToString();
			}
		}

		/// <summary>
		/// 指定したHashTableをファイル(群)へ書く。
		/// </summary>
		/// <param name="fPath"></param>
		/// <param name="fMidname"></param>
		/// <returns></returns>
		private	string	binDump(
			  string	fPath			/// name of non-last folder
			, string	fMidname		/// mid part of file-name. i.e. "wordDB_web" ONLY
		)
		{
			// Exceptions are swallowed and the OK:/NG: string from dump_wordDB is returned; the
			// callers in this class ignore it.
			string	result	= "NG:";
			try
			{
				// Save to local
				string	finfDump	= fPath +@"\" +fMidname +".info";
				string	fBinDump	= fPath +@"\" +fMidname +".bin";
				if (_log != null)
				{
					log("[binDump] Saving to \""+ fBinDump + "\"...");
				}
				lock (wordDB_Locker)
				{
					result	= dump_wordDB(wordDB, wordDB_nBad, wordDB_nGood, finfDump, fBinDump);
				}
			}
			catch	{}
			return result;
		}

		/// <summary>
		/// 指定したHashtableをファイルへ書く。
		/// </summary>
		/// <param name="wordDB">[in] HashTable該当分</param>
		/// <param name="nBad">[in] nBadの値</param>
		/// <param name="nGood">[in] nGoodの値</param>
		/// <param name="fnameInf">[in] 件数の書き込み先ファイル名</param>
		/// <param name="fnameBin">[in] 書き込み先ファイル名</param>
		/// <returns>書いた行数</returns>
		public static	string	dump_wordDB(Hashtable wordDB, int nBad, int nGood, string fnameInf, string fnameBin)
		{	// 情報、HashtableをメモリからDiskへ書く
			// Old .info and .bin are deleted before writing. The .info holds only the -Count:
			// header the loader needs. Unlike writeDB, every entry goes to the .bin, zero values
			// included, and a non-string key or non-uint value throws and returns NG:.
			try
			{
				if (wordDB == null)
				{
					return "NG: wordDB is NULL";
				}
				if (wordDB.Count < 1)
				{
					return "NG: wordDB is void";
				}

				// remove old files
				KjFile.Delete(fnameInf);
				KjFile.Delete(fnameBin);

				// dump count
				KjLog	logF	= new KjLog(fnameInf, true);
				if (logF.writeText_open("UTF-8", true, "\r\n", false) == false)
				{
					return "NG: 'fname' cannot open, "+ fnameInf;
				}
				logF.writeText_one("-Count: nBad="+ nBad +" nGood="+ nGood);
				logF.writeText_one("");
				logF.Close();

				// dump all-items
				using (BinaryWriter bw = new BinaryWriter(new FileStream(fnameBin, FileMode.Create, FileAccess.Write), Encoding.UTF8))
				{
					bw.Write(BIN_MAGIC);
					// The count precedes the entries so the loader knows how many pairs to read.
					bw.Write(wordDB.Count);
					foreach (DictionaryEntry de in wordDB)
					{
						bw.Write((string) de.Key);
						bw.Write((uint) de.Value);
					}
				}
				return "OK: Saved "+ wordDB.Count +" items";
			}
			catch (Exception e)
			{
				return "NG:" + e.ToString();
			}
		}

		/// <summary>
		/// 指定したレベルでベイジアンフィルタ用辞書を整理する。
		/// </summary>
		/// <param name="level">[in] 削除するレベル値。これ以下でなければ残す</param>
		/// <param name="rslt">[out]
		/// "NG: ..." .... 削られなかった。増やす必要なし。
		/// "OK: Reduced, count=..." .... 削った結果に件数を付加
		/// </param>
		/// <returns>Hashtable値、NULLは出力エラー</returns>
		public Hashtable	reduceBayesianDictionary(
			  int			level	// レベル値
			, out	string	rslt	// "NG: ...", "OK: Reduced, count=..."
			)
		{
			// Builds a filtered copy and leaves wordDB untouched; installing it is up to the
			// caller. Tables under 5000 entries are not reduced, and a null result with an NG:
			// rslt also means nothing would have been removed.
			string		FUNC	= "[reduceBayesianDictionary]";
			Hashtable	rtn		= null;
			rslt	= "";
			int		cnt		= 0;
			try
			{
				log(FUNC +KjString.str_Enter +", level="+ level);

				// Check...
				lock (wordDB_Locker)
				{
					if (wordDB == null)
					{
						rslt	= "NG: wordDB is null";
						return null;
					}
					cnt		= wordDB.Count;
					if (cnt < 500*10)
					{
						rslt	= "NG: Needless(below 5000), wordDB.Count="+ wordDB.Count;
						return null;
					}
				}

				// dump to rtn
				rtn		= new Hashtable(500*10, 1.0f);
				lock (wordDB_Locker)
				{
					uint val;
					foreach (object key in wordDB.Keys)
					{
						val	= 0;
						try
						{
							val	= (uint) wordDB[key];
						}
						catch (Exception e)
						{
							eLog(FUNC +" dbVal read error, key="+ key +", "+ e.ToString());
						}
						if (val == 0)
						{
							continue;
						}

						// Judge by
						uint	o, g;
						// An entry survives only when the gap between its good and bad counts
						// exceeds level. Example: 0x00050002 gives |5 - 2| = 3, kept for level 2
						// and dropped for level 3; zero values are always dropped.
						o	= val >> 16;
						g	= val & 0xffff;
						uint	s;
						s	= 0;
						if (o > g)
						{
							s	= o - g;
						}
						else
						{
							s	= g - o;
						}
						if (s > level)
						{
							try
							{
								rtn.Add(key, val);
							}
							catch (Exception e)
							{
								eLog(FUNC + e.ToString());
							}
						}
					}
				}
				// Matching the earlier count means no entry was filtered out, so there is nothing
				// worth installing.
				if (cnt == rtn.Count)
				{	// nothing removed
					rslt	= "NG: needless (No items deleted)";
					log(FUNC +" End, "+ rslt);
					return null;
				}
				rslt	= "OK: Reduced, count="+ rtn.Count;
				log(FUNC +" End, "+ rslt);
				return rtn;
			}
			catch (Exception e)
			{
				rslt	= "NG: " +e.ToString();
			}
			return null;
		}

#region		--- culculator ---

		/// <summary>
		/// words配列から辞書(wordDB)を検索し、Bayesian解.
		/// </summary>
		/// bool	dupli		: [in] (Dont use, true)words内の重複を加算する
		/// ref string	inf	: [out] 計算ログ(reference)
		/// <returns>SPAM度</returns>
		public double	culculate(
			  Hashtable	words		// <string key, uint value>: value's(2byte>>16)&(2byte)
			, bool		dupli
			, ref StringUtil	inf
			)
		{
			// inf is reset to null here, so the first-stage log lines in _culculate are skipped
			// and inf is only filled if the second stage runs. Scoring runs under wordDB_Locker,
			// and an exception returns 0.
			double		rtn	= 0;
			inf				= null;
			try
			{
				lock (wordDB_Locker)
				{
					rtn	= _culculate(words, dupli, ref inf);
				}
			}
			catch	(Exception e)
			{
				eLog("[culculate]"+ e.ToString());
			}
			return rtn;
		}

		/// <summary>
		/// 初段計算
		/// words配列から辞書(wordDB)を検索し、Bayesian解.
		/// </summary>
		/// bool	dupli		: [in] words内の重複を加算する
		/// ref string	inf	: [out] 計算ログ(reference)
		/// <returns>SPAM度</returns>
		private double	_culculate(
			  Hashtable					words		// <string key, uint value>: value's(2byte>>16)&(2byte)
			, bool						dupli
			, ref StringUtil			inf
			)
		{
			// generate_flo gives each word a spam probability, the loop takes up to 15 words
			// farthest from 0.5, and the score is the product of p over that product plus the
			// product of 1 - p. Returns -1 when generate_flo yields nothing.
			const string	FUNC = "[_culculate]";
			double			rtn		= 0;
			Hashtable		flo		= generate_flo(words, dupli);
			if (flo == null)
			{
				return -1;
			}

			// Get top 15 items
			double[]		top15	= new double[15+5];
			double[]		top15b	= new double[15+5];
			double[]		topV	= new double[15+5];
			int	cnt		= 0;
			int	i;
			for (i = 0; i < 15; i++)
			{
				// getMax reports the key and its distance from 0.5 in topV[i]; removing the key
				// afterwards makes the next call find the next one. Only positive probabilities
				// join the product.
				string	key		= getMax(ref flo, out topV[i]);
				if (key == null)
				{
					break;
				}
				try
				{
					rtn	= (double)flo[key];
				}
				catch	(Exception e)
				{
					e.ToString();
				}

				// log
				if (inf != null)
				{
					string	wk	= "["+ i +"]  Key="+key +"  fMax="+ rtn.ToString("#.000") +"    参考数: Total=";
					int[]	okng= get_OkNgCount(wordDB, key);
					wk	+= okng[0]+okng[1]	+" (Ok="
						+okng[0]+", Ng="
						+okng[1]+")"
						;
					inf.add(wk);
					if (ElvaTo.DebugNow == true)
					{
						log(FUNC + wk);
					}
				}

				if (rtn > 0.0)
				{
					top15[cnt]		= rtn;
					top15b[cnt++]	= 1.0-rtn;
				}
				try
				{
					flo.Remove(key);
				}
				catch	{}
			}

			// Check 2nd stage
			if (cnt == 15 && topV[0] == topV[14])
			{
				// Distances come out non-increasing, so equal first and 15th values mean all 15
				// tie, and the choice among them rested only on table order. The scores are
				// rebuilt and the tied words reselected by selectItems_byDiff, up to 20 of them,
				// which is why the arrays hold 20; inf becomes a new list.
				inf		= new StringUtil(null, 0);
				cnt		= 0;
				flo		= generate_flo(words, dupli);
				if (flo == null)
				{
					return -1;
				}

				StringUtil	keys	= selectItems_byDiff(flo, topV[0]);
				string		key;
				for (i = 1; ; )
				{
					key	= keys.getTop(true);
					if (key == null)
					{
						break;
					}

					rtn	= -1;
					try
					{
						rtn	= (double)flo[key];
					}
					catch	(Exception e)
					{
						e.ToString();
					}

					// log
					if (inf != null)
					{
						string	wk	= "["+ i +"]  Key="+key +"  fMax="+ rtn.ToString("#.000") +"    参考数: Total=";
						int[]	okng= get_OkNgCount(wordDB, key);
						wk	+= okng[0]+okng[1]	+" (Ok="
							+okng[0]+", Ng="
							+okng[1]+")"
							;
						inf.put(wk);
						if (ElvaTo.DebugNow == true)
						{
							log(FUNC +"[2ndStage]"+ wk);
						}
					}
					i++;

					if (rtn > 0.0)
					{
						top15[cnt]		= rtn;
						top15b[cnt++]	= 1.0-rtn;
					}
				}
			}

			// Calc Base-Scale
			double	f1	= 1.0, f2	= 1.0;
			// Example: probabilities 0.99 and 0.40 give f1 = 0.396 and f2 = 0.01 * 0.60 = 0.006,
			// so the score is 0.396 / 0.402 ≈ 0.985. With no usable words f1 = f2 = 1 and the
			// score is 0.5.
			for (i = 0; i < cnt; i++)
			{
				f1	*= top15[i];
				f2	*= top15b[i];
			}

			// Calc Spam-Degree
			double	f3	= f1 / (f1 + f2);
			if (ElvaTo.DebugNow == true)
			{
				log(FUNC +" SPAM判定値="+ f3.ToString("#.000"));
			}
			return f3;
		}

		// retval[0] ... ok等Count
		// retval[1] ... 非等Count
		private int[]	get_OkNgCount(
			  Hashtable		hDB			// wordDB
			, string		key
			)
		{
			// Splits a packed value into [good, bad] for the log lines; a missing key returns {0,
			// 0}.
			int[]	rtn		= new int[2];
			try
			{
				uint	val	= (uint)hDB[key];
				uint	a	= val;
				a	>>= 16;
				uint	b	= val;
				b	&= 0xffff;
				rtn[0]	= (int)a;
				rtn[1]	= (int)b;
				return rtn;
			}
			catch	{}
			return rtn;
		}

		// create 単語-spam確率
		private Hashtable	generate_flo(
								Hashtable	words	// <string key, uint value>: value's(2byte>>16)&(2byte)
							,	bool		dupli
							)
		{
			// Returns null for a null or empty words table. Words not in the table get 0.4;
			// registered words get the bad rate over nBad weighed against twice the good rate over
			// nGood, clamped to 0.01..0.99.
			string	FUNC = "[generate_flo]";
			int		count	= -1;
			try
			{
				count	= words.Count;
			}
			catch	{
			}
			if (count < 1)
			{
				eLog(FUNC +" ? words.Count");
				return null;
			}
			Hashtable	flo		= new Hashtable(count, 1.0f);

			foreach (object key in words.Keys)
			{
				uint	okng	= 0;
				try
				{
					okng	= getOkNgUint_nL(key);
				}
				catch	{}
				double	f3		= -1;

	#region	--- non-registed in DB ---
				if (okng == 0)
				{
					f3			= 0.4;
					try
					{
						flo.Add(key, f3);
						continue;
					}
					catch	{}
				}
	#endregion

				// ok干
				uint	s1		= okng;
				s1	>>= 16;
				uint	s2		= okng;
				s2	&= 0xffff;

	#region	if(true)
				double	f0		= s1;	// 2xRegCount
				double	f1		= s2;	// RegCount
				// Weighted evidence, bad + 2 * good, must reach 5: 1 good and 2 bad gives 4, and
				// the word is left out entirely, not even given the 0.4 default.
				if (f1+(2.0*f0) < 5) { continue; }
				double	f2		= (double)f1 / (double)wordDB_nBad;
				double	f4		= (2.0*f0) / (double) wordDB_nGood;
				// Example: 0x00010008 is 1 good and 8 bad; with nBad 100 and nGood 200, f2 = 0.08,
				// f4 = 0.01 and f3 = 0.08 / 0.09 ≈ 0.889. Doubling the good count pulls words
				// toward not-spam.
				f3		= f2 / (f4 + f2);

				// edit f3 value
				if (f3 > 0.99)	{ f3 = 0.99; }
				if (f3 < 0.01)	{ f3 = 0.01; }
	#endregion

				// 確信(0.50を除く突出した数値)に対して、メール内での重複を無視し、少しだ
				// け補正を行なう（フィルタの強化）。
				while (dupli == true)
				{
					// The while runs at most once and acts as a breakable block. Values from 0.3
					// up to 0.5 stay as they are; otherwise the word's packed count in this
					// message adds 0.02 per occurrence away from 0.5, and a single count (1 or
					// 0x10000) changes nothing. Example: words value 3 gives k = 0.06, moving
					// 0.889 to 0.949; limits are 0.999 and 0.001.
					if (f3 < 0.5 && f3 >= 0.3)
					{
						break;
					}
					uint	tcnt	= 0;
					try
					{
						tcnt	= (uint)words[key];
					}
					catch	{}
					switch (tcnt)
					{
					case	0:
					case	0x10000:
					case	1:
						break;
					default:
						uint	wkCnt	= (tcnt >> 16) +(tcnt & 0xffff);
						double	k	= wkCnt * 0.02;
						if (_log != null)
						{
							log(FUNC +" 重加算値="+ k.ToString("#.000") +" key=\""+ key +"\"");
						}
						if (f3 >= 0.50)
						{	// 青信号
							f3	+= k;
							if (f3 > 0.999)
							{
								f3	= 0.999;
							}
						}
						else
						{	// 赤信号( f3 <= 0.49 のとき)
							f3	-= k;
							if (f3 < 0.001)
							{
								f3	= 0.001;
							}
						}
						break;
					}
					break;
				}

				// log
				if (_log != null)
				{
					log(FUNC +" key="+ key +"("+ f0 +";"+ f1 +")"
						+" f1="+f1 +"/"+ wordDB_nBad +"="+ f2.ToString("#.000")
						+" f2=2*"+ f0 +"/"+ wordDB_nGood +"="+ f4.ToString("#.000")
						+" f3="+ f3.ToString("#.000")
						);
				}

				// add and continue
				try
				{
	#region	if(true)
					flo.Add(key, f3);
	#endregion
				}
				catch	{}

			}
			return flo;
		}

		/// <summary>
		/// 確信度が最大(0.5から最も離れている)ものを返す。
		/// </summary>
		private string	getMax(
			  ref Hashtable flo
			, out double fMax
			)
		{
			// Strict > keeps the first key in enumeration order on ties and never picks a value of
			// exactly 0.5; with no such key it returns null and fMax stays 0.
			string	rtn	= null;
			fMax	= 0;
			foreach (object key in flo.Keys)
			{
				double	f	= (double) flo[key];
				double	c0	= f - 0.5;
				if (c0 < 0) { c0	= -c0; }
				if (c0 > fMax)
				{
					fMax	= c0;
					rtn		= (string) key;
				}
			}
			return rtn;
		}

		/// <summary>
		/// 指定した値に相当するキー値を、
		/// 最大20個まで得て返す。20個以上ある場合は、ひとつのみ返される。
		/// </summary>
		private StringUtil	selectItems_byDiff(
			  Hashtable	flo
			, double	sel
			)
		{
			// Collects the keys whose distance from 0.5 equals sel exactly, each paired with the
			// absolute difference of its good and bad counts (0 for unregistered words), then
			// moves up to 20 of them, taking the index getIndex_MinMax reports as ma and deleting
			// it from the working list each time.
			double		f			= 0;
			StringUtil	diffList	= new StringUtil(null, 0);
			foreach (object key in flo.Keys)
			{
				try
				{
					f	= (double) flo[key];
				}
				catch	{}
				double	c0	= f - 0.5;
				if (c0 < 0)
				{
					c0	= -c0;
				}
				if (c0 == sel)
				{
					// get s1 s2
					uint	okng	= 0;
					try
					{
						okng	= getOkNgUint_nL(key);
					}
					catch	{}
					uint	s1		= okng;
					s1	>>= 16;
					uint	s2		= okng;
					s2	&= 0xffff;
					int		diff	= (int)s1 - (int)s2;
					if (diff < 0)
					{
						diff	= -diff;
					}
					diffList.putNS(diff, (string)key);
				}
			}

			StringUtil	rtn	= new StringUtil(null, 0);
			for (int i = 0; i < 20; i++)
			{
				int	mi	= -1, ma = -1;
				diffList.getIndex_MinMax(ref mi, ref ma);
				if (ma == -1)
				{
					break;
				}
				rtn.putNS(ma, diffList.get_Item(ma));
				diffList.delete(ma);
			}
			return rtn;
		}

#endregion	// --- culculator ---

#region		--- Feedback Register ---
		public int	feedBack(
			  Hashtable	words
			, Svc_wordSplit.culcMode	okNg
			)
		{
			// Words are registered first, and the event is counted only if at least one was
			// stored: Ng adds one to nBad, any other mode one to nGood. Returns the number of
			// words added or merged, or 0 on an exception.
			try
			{
				int	rtn		= 0;
				if ((rtn = _feedBack(words)) < 1)
				{
					return rtn;
				}

				// count up nGood,nBad
				lock (wordDB_Locker)
				{
					if (okNg == Svc_wordSplit.culcMode.Ng)
					{
						wordDB_nBad++;
					}
					else
					{
						wordDB_nGood++;
					}
				}
				return rtn;
			}
			catch
			{
			}
			return 0;
		}

		// Retval, 単語の登録数(Ok/Ng区別しない).
		private int	_feedBack(
				Hashtable		words		/// <string key, uint value>: value's(0x10000:ok, 1:ng)
			)
		{
			// Runs under wordDB_Locker, which is why the unlocked _nL helpers are used. A word not
			// yet in the table is added with its value as it is; an existing one has both halves
			// summed by addOkNgValue and written back. Words with a zero value are skipped.
			const string	FUNC = "[_feedBack]";
			int		cntNew	= 0;
			int		cntApd	= 0;
			if (_log != null)
			{
				log(FUNC +KjString.str_Enter);
			}
			if (words == null || words.Count < 1)
			{
				eLog(FUNC +" Not registed in words!");
				return 0;
			}
			lock (wordDB_Locker)
			{
				try
				{
				foreach (object key in words.Keys)
				{
					uint	okng	= 0;
					try
					{
						okng	= (uint) words[key];
					}
					catch	{}
					if (okng == 0)
					{
						if (_log != null)
						{
							eLog(FUNC +" okngVal is ZERO, key="+ (string)key);
						}
						continue;
					}
					uint	s1		= getOkNgUint_nL(key);
					if (s1 == 0)
					{
						// new
						if (Add_nL(key, okng) == true)
						{
							cntNew++;
						}
					}
					else
					{
						// append
						uint	s2		= addOkNgValue(s1, okng);
						if (Replace_nL(key, s2) == true)
						{
							cntApd++;
						}
					}
				}
				}
				catch	{}
			}
			if (_log != null)
			{
				log(FUNC +" newReg="+ cntNew +" apdReg="+ cntApd);
			}
			return cntNew +cntApd;
		}

		// *** 基本的には、上位２バイトに登録数が、下位２バイトにスコア(Ok等カウント)が格納されており、
		// *** レジスタ s1 のそれに、s2 のそれを加減算して返す。
		private uint	addOkNgValue(
			  uint		s1
			, uint		s2
			)
		{
			// Each half is added separately: 0x00020003 plus 0x00010000 gives 0x00030003. The
			// lower sum is masked to 16 bits and the upper is shifted left, so a half passing
			// 0xffff wraps, e.g. bad 0xffff plus 1 becomes 0 with nothing carried into the good
			// count.
			if (s2 == 0)
			{
				return s1;
			}
			uint	s1_u	= s1;
			s1_u	>>= 16;
			uint	s1_d	= s1 & 0xffff;
			uint	s2_u	= s2;
			s2_u	>>= 16;
			uint	s2_d	= s2 & 0xffff;
			uint	r_u		= s1_u + s2_u;	r_u <<= 16;
			uint	r_d		= s1_d + s2_d;	r_d &= 0xffff;
			return r_u | r_d;
		}
#endregion	// --- Feedback ---

#region		--- AntiAd ---
		/**
			<param name="fname">
			... Ok
			... null ファイル読込失敗 -> 既にあるファイルで処理する
			</param>
		*/
		public int	load_safeUrls(
			string	fname
			)
		{
			try
			{
				KjLog	logF	= new KjLog(fname, false);
				StringUtil	line= logF.readFile_flags(KjLog.rMode.Void| KjLog.rMode.HasComment| KjLog.rMode.AutoClose, 0);
				lock (exceptionalUrls)
				{
					exceptionalUrls.deleteALL();
					while (true)
					{
						// get a line
						string	aLine;
						if ((aLine = line.getTop(true)) == null)
						{
							break;
						}
						aLine	= aLine.Trim(new char[]{' ', '\t', '　', '\u00a0'});
						if (aLine.StartsWith("//"))
						{
							continue;
						}
						if (aLine.StartsWith("http://", StringComparison.OrdinalIgnoreCase) == true)
						{	// remove "http://"
							aLine	= aLine.Substring(7);
						}

						// register to self	exceptionalUrls
						if (aLine.Length < 4)
						{
							continue;
						}
						if (aLine[0] == '^')
						{	// ^abcd... -> top-match
							exceptionalUrls.add(1, aLine.Substring(1));
							continue;
						}
						if (aLine[0] == '$')
						{	// $abcd... -> r-match
							exceptionalUrls.add(2, aLine.Substring(1));
							continue;
						}
						if (aLine[0] == '*')
						{	// *abcd... -> any-match
							exceptionalUrls.add(3, aLine.Substring(1));
							continue;
						}
						// others -> tolerance
						exceptionalUrls.add(4, aLine);
					}
				}
			}
			catch	{}
			return exceptionalUrls.Length;
		}

		public bool	isSafeUrl(
				string		url		// include 'http://'
			)
		{
			string	item	= null;
			try
			{
				int		i;
				if ((i = url.IndexOf('?')) > 5)
				{
					url		= url.Substring(0, i);
				}
				lock (exceptionalUrls)
				{
					StringUtil	e	= exceptionalUrls;
					StringUtil	rtn	= null;
					int			pIdx	= -1;
					// Entries are walked with fetchNext until it returns NullIndex, stopping at
					// the first match. Modes 1, 2 and 4 compare ordinally as prefix, suffix and
					// whole string; mode 3 uses the default culture-sensitive IndexOf.
					for (; e != null; e = rtn)
					{
						int		mode;
						if ((mode = e.fetchNext(ref pIdx, ref item, ref rtn)) == e.NullIndex)
						{
							break;
						}
						if (mode == 1)
						{	// ^abcd... -> top-match
							if (url.StartsWith(item, StringComparison.Ordinal) == true)
							{
								return true;
							}
							continue;
						}
						if (mode == 2)
						{	// $abcd... -> r-match
							if (url.EndsWith(item, StringComparison.Ordinal) == true)
							{
								return true;
							}
							continue;
						}
						if (mode == 3)
						{	// *abcd... -> any-match
							if (url.IndexOf(item) >= 0)
							{
								return true;
							}
							continue;
						}
						if (mode == 4)
						{	// others -> exact-match
							if (url.Equals(item, StringComparison.Ordinal) == true)
							{
								return true;
							}
						}
					}
				}
			}
			catch {}
			return false;
		}



		/**
			<param name="fname">
			... Ok
			... null ファイル読込失敗 -> 既にあるファイルで処理する
			</param>
		*/
		public int	load_Hosts(
			string	fname,
			bool	clear
			)
		{
			// With clear the old hosts are dropped first, otherwise new lines are merged in. Lines
			// starting with / are skipped, anything up to :// is removed, entries under 4
			// characters are skipped, and the rest is normalized by AntiAd.convUrl and stored with
			// the index getTop returned. A host already present keeps its first index and is not
			// counted.
			int	cnt	= 0;
			try
			{
				KjLog	logF	= new KjLog(fname, false);
				StringUtil	siList= logF.readFile_flags(KjLog.rMode.Void| KjLog.rMode.HasComment| KjLog.rMode.KeepIndexNum, 0);
				int		idx	= -1;
				string	aLine;
				lock (badHosts)
				{
					if (clear == true)
					{
						badHosts.Clear();
					}
					while (true)
					{
						// get a line
						aLine	= null;
						if ((idx = siList.getTop(ref aLine, true)) == siList.NullIndex)
						{
							break;
						}
						KjString	ky	= new KjString(aLine);
						ky.Trim(null, new char[]{' ', '\t', '　', '\u00a0'});
						if (ky.StartsWith("/"))
						{
							continue;
						}
						if (ky.Divide("://", null) == true)
						{	// remove "http://"
							ky.useLatter();
						}

						// register to self	badHosts
						if (ky.Length < 4)
						{
							continue;
						}
						string	url	= AntiAd.convUrl(ky.String);
						try
						{
							badHosts.Add(url, idx);
							cnt++;
						}
						catch	{}
					}
				}
			}
			catch	{}
			return cnt;
		}

		public bool	isBadHost(
				string		host
			)
		{
			int	idx;
			try
			{
				idx		= 0;
				lock (badHosts)
				{
					// The host is normalized by the same AntiAd.convUrl as in load_Hosts so keys
					// match. Only a stored index of exactly 1 returns true; any other index, an
					// unknown host or an exception returns false.
					string	url	= AntiAd.convUrl(host);
					if (badHosts.Contains(url) == false)
					{
						return false;
					}
					idx		= (int) badHosts[url];
				}
				if (idx == 1)
				{
					return true;
				}
				return false;
			}
			catch {}
			return false;
		}


#endregion	// --- AntiAd ---

	}
}
