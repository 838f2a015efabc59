/*
 * Decides whether a comma-separated chain of relay IP addresses from mail headers is spam. It
 * combines four sources: a persistent range database (IpRangeList, loaded from and saved to the
 * BL/AL cache files), a whitelist of addresses found clean during the run (WhiteIpList), an allow
 * list of network names, and live DNSBL lookups. isSPAM first classifies each address against
 * local data through isBlack_chkCache. Only addresses left unknown are checked against each usable
 * DNSBL server in parallel threads; hits are stored in IpRangeList as candidates and handed to
 * gTLDman, while clean results go to WhiteIpList. The usable server list comes from
 * isSPAM_setServers, which probes each registered server with an nslookup SOA query and caches the
 * answer for two hours in a static table shared by all instances.
 */
using System;
using System.Net;
using System.Threading;

using TorveNix;
using KjTcpIp;


namespace RalleNex
{
/// <summary>
/// DNSBL/ローカルキャッシュによるSPAM判定 wrapper
/// per 1 process.
/// 複数スレッド処理は、isSPAM()内に閉じている.
/// </summary>
public class SpamChecker
{
	/// <summary>
	/// Stored from the constructor; the same proxy object is also given to gTLD_Man.
	/// </summary>
	private ProxySet _PROXY;
	/// <summary>
	/// Registered DNSBL server names, filled by add_DnsblServer; get_DSBLsvr and isSPAM_setServers
	/// only ever hand out copies of it.
	/// </summary>
	private StringUtil DSBLsvr;
	/// <summary>
	/// Addresses a DNSBL round in isSPAM found clean. Lookups consult it only after IpRangeList has
	/// returned a containing range that is neither allowed nor black, so a whitelisted address with
	/// no range in IpRangeList still comes out unknown. isSPAM_setServers can replace it with a
	/// fresh empty database.
	/// </summary>
	public IpRangeDB WhiteIpList;
	/// <summary>
	/// Holds both the BL and the AL cache contents in one database, told apart by Attrib;
	/// saveCacheFile writes both files from it.
	/// </summary>
	public IpRangeDB IpRangeList;
	/// <summary>
	/// Network names from the allow-net file. A black range whose NetName is found here is switched
	/// to allowed when it is looked up.
	/// </summary>
	public StringUtil AllowNetList;
	/// <summary>
	/// Static, so it is shared by every instance; isAvailable stores rows of {server, "1" or "0",
	/// time the row was made}.
	/// </summary>
	private static TripleStr isAvailable_cashe = new TripleStr(0);
	
	
	// Crash防止キャッシュ
	private string _casheFile_BL;
	private string _casheFile_AL;
	private string _allowNetList;
	
	/// <summary>
	/// Path of the nslookup executable chosen in the constructor, or null when no candidate file
	/// exists.
	/// </summary>
	private string _nslookup;

	/// <summary>
	/// Receives the ranges of DNSBL hits from isSPAM through order(), and is driven by
	/// resolveSingleBlackIp.
	/// </summary>
	public gTLD_Man gTLDman;

	// IpRangeDB上の属性値.
	private const int ATTRIB_BLACK = -1;
	private const int ATTRIB_ALLOWED = 1;
	/// <summary>
	/// Given to single addresses that isSPAM adds after a DNSBL hit. Lookups treat it as neither
	/// black nor allowed, so such an address falls through to the WhiteIpList check and is
	/// otherwise reported as unknown.
	/// </summary>
	private const int ATTRIB_BLACK_CANDIDATE = 2;

	// 判定結果の種別.
	private const string RSLT_WHITE = "0";
	/// <summary>
	/// These codes fill element [0] of the four-string result rows used throughout: [0] code, [1]
	/// IP, [2] DNSBL server or empty, [3] note or DNSBL reply.
	/// </summary>
	private const string RSLT_BLACK = "1";
	private const string RSLT_LOCAL = "2";
	private const string RSLT_ALLOWED = "3";
	private const string RSLT_UNKNOWN = "4";

	/// <summary>
	/// ロガープロパティ(null可)
	/// </summary>
	private DbgLog _log = null;
	/// <summary>
	/// The setter reaches the sub-objects that exist at that moment. The constructor instead stores
	/// the logger only in _log and IpRangeList and passes it to gTLD_Man's constructor.
	/// </summary>
	public DbgLog Log
	{
		set
		{
			this._log = value;
			IpRangeList.Log = value;
			WhiteIpList.Log = value;
			gTLDman.set_log(value);
		}
		get { return this._log;}
	}

	/// <summary>
	/// ロガーへの文字列出力helper
	/// 末尾LFは自動付加されます.
	/// </summary>
	/// <param name="str">出力文字列(LF不要)</param>
	/// <returns>(none)</returns>
	private void log(string str)
	{
		if(this._log == null) {return;}
		this._log.wLog("[SpamChecker]"+ str);
	}

	/// <summary>
	/// ロガーへの文字列出力helper
	/// 末尾LFは自動付加されます.
	/// </summary>
	/// <param name="str">出力文字列(LF不要)</param>
	/// <returns>(none)</returns>
	private void eLog(string str, Exception ex)
	{
		if(this._log == null) {return;}
		this._log.wLog("[!][SpamChecker]"+ str);
		// Callers pass null for plain error messages; the exception text is written as a separate
		// line only when one is given.
		if(ex != null) {this._log.wLog(" Exception Inf:"+ ex.ToString());}
	}

	private readonly object _locker = new object();

	private StringUtil _availableDnsblServerListCache;
	/// <summary>
	/// Lock object used only around reading and replacing _availableDnsblServerListCache in
	/// isSPAM_setServers.
	/// </summary>
	private object _availableDnsblServerListCache_Locker = new object();

	public SpamChecker(DbgLog log, 
		string casheFileBL, string casheFileAL, string allowNetList, bool checkAllowNet, string nslookup, ProxySet proxy)
	{
		this._log = log;
		this.DSBLsvr = new StringUtil(null, 0);
		this.WhiteIpList = new IpRangeDB(false);
		this.IpRangeList = new IpRangeDB(false);
		this.IpRangeList.Log = this._log;
		this._casheFile_BL = casheFileBL;
		this._casheFile_AL = casheFileAL;

		// The allow list must be loaded before both cache files, because each loader hands
		// AllowNetList to registByCode_wM (the BL loader only when checkAllowNet is true).
		loadAllowNetList(allowNetList);
		this.loadCasheFile_BL(checkAllowNet);
		this.loadCasheFile_AL();

		this._PROXY = proxy;
		this._nslookup = null;

		// The configured path is expanded by convert_Keywords first. If that file is missing, the
		// code tries nslookup.exe under %windir%\system32 (default C:\windows). If neither exists,
		// _nslookup stays null.
		nslookup = KjLog.convert_Keywords(nslookup);

		if(KjFile.Exists(nslookup, false))
		{
			this._nslookup = nslookup;
		}
		else
		{
			string tmp = KjString.get_ENV("windir", @"C:\windows");
			tmp += @"\system32\nslookup.exe";
			if(KjFile.Exists(tmp, false))
			{
				this._nslookup = tmp;
			}
		}
		// gTLD_Man receives this instance as well as the logger and proxy.
		gTLDman = new gTLD_Man(log, proxy, this);
	}
	
	/// <summary>
	/// Saves the cache files when the object is collected. Because saveCacheFile clears each path
	/// after writing, an earlier explicit save turns this into a no-op.
	/// </summary>
	~SpamChecker()
	{
		this.saveCacheFile();
	}
	
	
	public void resolveSingleBlackIp()
	{
		// Exceptions from gTLDman are swallowed here, so a failed resolve round leaves no trace in
		// the log.
		try
		{
			gTLDman.orderUnresolvedIp();
			gTLDman.listUpNoNameRange();
		}
		catch
		{
		}
	}
	
	
	/// <summary>
	/// BL/ALのキャッシュファイルを書き出す.
	/// </summary>
	public void saveCacheFile()
	{
		string title = "[saveCacheFile]";
		this.log(title +KjString.str_Enter);

		// Locks on the instance so that two concurrent saves cannot write the same file at once.
		lock(this) //-----------
		{	
			if(!KjString.isNOZLS(this._casheFile_BL))
			{
				// The previous file is kept as .bak before it is rewritten.
				KjFile.Rename(this._casheFile_BL, (this._casheFile_BL +".bak"), true);
				this.log(title +" Writing BL list \""+ this._casheFile_BL +"\" ...");
				// Both files come from IpRangeList; only the third argument differs, -1 here and 1
				// for AL, the values of ATTRIB_BLACK and ATTRIB_ALLOWED.
				this.IpRangeList.writeToFile_wrap(this._casheFile_BL, ",,", -1);
				// Clearing the path makes each file written at most once per instance; later
				// calls, including the finalizer, skip it.
				this._casheFile_BL = null;
			}
			if(!KjString.isNOZLS(this._casheFile_AL))
			{
				KjFile.Rename(this._casheFile_AL, (this._casheFile_AL +".bak"), true);
				this.log(title +" Writing AL list \""+ this._casheFile_AL +"\" ...");
				this.IpRangeList.writeToFile_wrap(this._casheFile_AL, ",,", 1);
				this._casheFile_AL = null;
			}
		}
		this.log(title +KjString.str_End);
	}
	
	private void loadAllowNetList(string allowNetListFile)
	{
		// A null argument keeps whatever _allowNetList already holds; a missing file yields an
		// empty list instead of null, so later lookups need no null check.
		if(null != allowNetListFile)
		{
			_allowNetList = allowNetListFile;
		}
		if(!KjFile.Exists(ref _allowNetList, true))
		{
			this.AllowNetList = new StringUtil(null, 0);
			return;
		}

		KjLog logR = new KjLog(_allowNetList, false);
		this.AllowNetList = logR.readFile_flags(KjLog.rMode.doNothing, 0);
		// Lines starting with "#" or "//" are dropped as comments, then empty lines are removed.
		this.AllowNetList.deleteALL_if("#", StringUtil.cmpMode.pre);
		this.AllowNetList.deleteALL_if("//", StringUtil.cmpMode.pre);
		this.AllowNetList.deleteAllIfEmpty(StringUtil.compacts.all);
		logR.Close();
	}
	
	/// <summary>
	/// netNameがAllowNetListに記載されているかどうかを返します.
	/// </summary>
	/// <param name="netName"></param>
	/// <returns>true:ホワイトリスト指定済み. false:記載なし.</returns>
	public bool isListed_allowedIsp(string netName)
	{
		// 例：「tm.net.my」タイプは、実際の呈示が「.net.my」になっているのに注意！
		int idx2;
		try
		{
			string matchStr;
			StringUtil nextSu = null;
			int fetchIdx = -1;
			for(StringUtil su = this.AllowNetList;
				su != null;
				su = nextSu)
			{
				matchStr = null;
				// fetchNext advances fetchIdx and may move on to nextSu, so the walk can span
				// chained StringUtil pages; a NullIndex result ends it.
				idx2 = su.fetchNext(ref fetchIdx, ref matchStr, ref nextSu);
				if(idx2 == su.NullIndex){break;}

				// The substring test comes first and the match kind then tightens it. For example,
				// if fetchNext gives ".net.my" with kind 4 and netName is "tm.net.my", EndsWith
				// succeeds and the result is true. An entry that does not fit its kind moves on to
				// the next entry.
				if(netName.IndexOf(matchStr) >= 0)
				{
					// fetchNextの結果が、1:値一致/2:前方一致/4:後方一致の場合、OKです
					if(idx2 == 1)
					{
						if(netName.Equals(matchStr)) {return true;}
						else {continue;}
					}
					if(idx2 == 2)
					{
						if(netName.StartsWith(matchStr)) {return true;}
						else {continue;}
					}
					if(idx2 == 4)
					{
						if(netName.EndsWith(matchStr)) {return true;}
						else {continue;}
					}
				}
			}
		}
		catch
		{
		}
		// Also reached when an exception is thrown, such as a null netName at IndexOf, so errors
		// count as "not listed".
		return false;
	}

	private void loadCasheFile_AL()
	{
		string title = "[loadCasheFile_AL]";
		
		byte[] allBytes = null;
		int    allLen = -1;
		// A missing AL file is logged as an error and nothing is loaded; a read failure returns
		// silently.
		if(!KjFile.Exists(this._casheFile_AL, false))
		{
			this.eLog(title +" No file \""+ this._casheFile_AL +"\"", null);
			return;
		}
		KjLog logR = new KjLog(this._casheFile_AL, false);
		if(!logR.readBinData(-1, ref allBytes, out allLen))
		{
			logR.Close();
			return;
		}
		logR.Close();
		logR = null;
		// Two-byte ",," delimiter, the same one saveCacheFile writes.
		byte[] regDelimi = new byte[2];
		regDelimi[0] = (byte)','; regDelimi[1] = (byte)',';
		// Every AL row is registered as ATTRIB_ALLOWED, and AllowNetList is always passed along.
		int cnt2 = this.IpRangeList.registByCode_wM(
			allBytes, allLen, regDelimi, regDelimi.Length,
			ATTRIB_ALLOWED, this.AllowNetList);
		this.log(title +" AllowedIpList registed "+ cnt2 +" ranges");
	}

	private bool loadCasheFile_BL(bool checkAllowNet)
	{
		string title = "[loadCasheFile_BL]";
		
		byte[] allBytes = null;
		int    allLen = -1;
		if(!KjFile.Exists(this._casheFile_BL, false))
		{
			this.eLog(title +" No file \""+ this._casheFile_BL +"\"", null);
			// Returns false when the file is missing or unreadable, and true once registration
			// ran, whatever count it reported.
			return false;
		}
		KjLog logR = new KjLog(this._casheFile_BL, false);
		if(!logR.readBinData(-1, ref allBytes, out allLen))
		{
			this.eLog(title +" read error \""+ this._casheFile_BL +"\"", null);
			logR.Close();
			return false;
		}
		logR.Close();
		logR = null;
		byte[] regDelimi = new byte[2];
		regDelimi[0] = (byte)','; regDelimi[1] = (byte)',';
		StringUtil checkAllowList = null;
		// With checkAllowNet false, no list is passed, so black rows are registered without
		// consulting AllowNetList.
		if(checkAllowNet){checkAllowList = this.AllowNetList;}
		int cnt2 = this.IpRangeList.registByCode_wM(
			allBytes, allLen, regDelimi, regDelimi.Length, 
			ATTRIB_BLACK, checkAllowList);
		this.log(title +" BlackIpList registed "+ cnt2 +" ranges");
		return true;
	}
	//     ################      BL SERVICE      ################  //
	//     ################      BL SERVICE      ################  //
	//     ################      BL SERVICE      ################  //

	/// <summary>
	/// ドメインBL用ネームサーバをクリアする.
	/// </summary>
	/// <returns></returns>
	public void clr_DnsblServer()
	{
		// Only the registration is cleared. _availableDnsblServerListCache is untouched, so
		// isSPAM_setServers with resetCache false keeps returning the old list.
		this.DSBLsvr.deleteALL();
	}
	
	public object SyncRoot
	{
		get {return this._locker;}
	}

	/// <summary>
	/// ドメインBL用ネームサーバを登録する.
	/// </summary>
	/// <param name="svr">DNSBLサーバ名.</param>
	/// <returns>登録件数</returns>
	public int add_DnsblServer(string svr)
	{
		// Returns -1 for a null or empty name and -2 when the name is already registered;
		// otherwise it returns add's result. The duplicate test runs on the untrimmed string,
		// before the blanks and full-width spaces are trimmed.
		if(KjString.isNOZLS(svr)){return -1;}
		if(DSBLsvr.Contains(svr)){return -2;}
		svr = svr.Trim(' ', '\t', '　');
		return  this.DSBLsvr.add(svr);
	}
	
	
	/// <summary>
	/// 登録済みのDNSBLサーバのリスト返却
	/// </summary>
	/// <returns>Stringの内容がDNSBLサーバ名.</returns>
	public StringUtil get_DSBLsvr()
	{
		// A copy, so callers cannot change the registered list.
		StringUtil retVal = this.DSBLsvr.duplicate();
		return retVal;
	}

	/// <summary>
	///    判定に使用するDNSBLサーバのリストアップと、WhiteIpListのリセットを行う.
	///    戻り値は1以上ならば、判定に使用できるDNSBLサーバーのリストと件数が返却される。
	///    キャッシュを使用するかどうかを、resetCacheで指定できる.
	/// </summary>
	/// <param name="svrUse">[OUT]判定に使用できるDNSBLサーバーのIPアドレス</param>
	/// <param name="resetCache">判定に落としたサーバ含め、新規に調べ直すならtrue.</param>
	/// <returns>正ならば有効サーバ数, 0ならリストが空(引数でFalseならキャッシュも空).</returns>
	public int isSPAM_setServers(out StringUtil svrUse, bool resetCache, bool resetWhiteList)
	{
		if(null == this.DSBLsvr)
		{
			svrUse = new StringUtil(null, 0);
			return 0;
		}
		int i;
		string tar;
		int svrNum;

		// With resetCache false and a cached list present, a copy of that list is returned without
		// probing any server; its Length is the count.
		if(resetCache == false)
		{
			lock(_availableDnsblServerListCache_Locker)
			{
				if(null != _availableDnsblServerListCache)
				{
					svrUse = _availableDnsblServerListCache.duplicate();
					if(resetWhiteList)
					{
						this.WhiteIpList = new IpRangeDB(false);
					}
					return svrUse.Length;
				}
			}
		}

		// Each registered server is probed through isAvailable, which has its own two-hour static
		// cache, and unusable ones are deleted from the copy.
		svrUse = this.DSBLsvr.duplicate();
		
		int num = svrUse.count(StringUtil.compacts.none);
		for(i = 0; i < num; i++)
		{
			tar = svrUse.getString(i);
			if(! (this.isAvailable(tar)))
			{
				svrUse.delete(i);
			}
		}
		svrNum = svrUse.count(StringUtil.compacts.none);
		
		lock(this._availableDnsblServerListCache_Locker)
		{
			// The cache keeps its own copy, so later changes the caller makes to svrUse do not
			// reach it.
			_availableDnsblServerListCache = svrUse.duplicate();
		}

		if(resetWhiteList)
		{
			// resetWhiteList discards every whitelisted address by swapping in an empty database,
			// on both the cached and the probing path.
			this.WhiteIpList = new IpRangeDB(false);
		}
		return svrNum;
	}
	
	private bool isAllWhite_wM(string ipList)
	{
		// Returns true only when the list has at least one address and every address is in
		// WhiteIpList. The scan stops at the first miss, so "a,b" with b missing gives false, and
		// an empty list also gives false.
		if(null == this.WhiteIpList){return false;}
		StringUtil su = new StringUtil(null, 0);
		su.split_byChar_noEsc(ipList, ',', false);
		int notWhite = 0, white = 0;
		while(true)
		{
			string ip_addr = su.getTop(true);
			if(ip_addr == null){break;}
			NetInfo target = new NetInfo(ip_addr, null, 0);
			if(this.WhiteIpList.isExistsSameRange_wM(target))
			{white ++;}
			else
			{notWhite ++; break;}	// You need break1time.
		}
		if(notWhite > 0){return false;}
		if(white > 0){return true;}
		return false;
	}
	
	private bool isAllWhite_wM(StringUtil ipListSu)
	{
		if(null == this.WhiteIpList){return false;}
		// Works on a copy so the caller's list is not consumed by getTop(true).
		StringUtil su = ipListSu.duplicate();
		int notWhite = 0, white = 0;
		while(true)
		{
			string ip_addr = su.getTop(true);
			if(ip_addr == null){break;}
			NetInfo target = new NetInfo(ip_addr, null, 0);
			if(this.WhiteIpList.isExistsSameRange_wM(target))
			{white ++;}
			else
			{notWhite ++; break;}	// You need break1time.
		}
		if(notWhite > 0){return false;}
		if(white > 0){return true;}
		return false;
	}
	
	
	private void add_whiteIp_M(ref StringUtil ipListSu)
	{
		string title = "[add_whiteIp_M]";
		// Drains ipListSu with getTop(true) until an entry that isNOZLS accepts. Each address is
		// added with ATTRIB_ALLOWED and an empty name; an exception is logged and ends the loop
		// with the remaining entries unprocessed.
		try
		{
			while(true)
			{
				string ip_addr = ipListSu.getTop(true);
				if(KjString.isNOZLS(ip_addr)){break;}
				NetInfo tarNetIp = new NetInfo(ip_addr, "", ATTRIB_ALLOWED);
				int tIdx = this.WhiteIpList.addNetRange_wM(tarNetIp, false);
				this.log(title +" regist this. \""+ ip_addr +"\" (tIdx="+ tIdx +")");
			}
		}
		catch(Exception ex)
		{
			this.eLog(title, ex);
		}
	}
	
	private void add_whiteIp_M(string ipList)
	{
		// Splits the comma list first and has no try/catch, so exceptions from the database reach
		// the caller.
		StringUtil su = new StringUtil(null, 0);
		su.split_byChar_noEsc(ipList, ',', false);
		while(true)
		{
			string ip_addr = su.getTop(true);
			if(KjString.isNOZLS(ip_addr)){break;}
			NetInfo tarNetIp = new NetInfo(ip_addr, "", ATTRIB_ALLOWED);
			int tIdx = this.WhiteIpList.addNetRange_wM(tarNetIp, false);
			this.log("[add_whiteIp_M] regist this IP. \""+ ip_addr +"\" (tIdx="+ tIdx +")");
		}
	}

	public bool add_whiteIp(string ip_addr, string netName)
	{
		string title =
			 "[add_whiteIp]" +"["+ ip_addr +"]" +"["+ netName +"]";
		this.log(title +" Enter.");

		// Net names accepted by isNICname are refused outright. Otherwise the result is false only
		// when addNetRange_wM returns NullIndex.
		if(IpRangeDB.isNICname(netName))
		{
			this.log(title +" netName is NIC. ncannot regist this.");
			return false;
		}

		NetInfo tarNetIp = new NetInfo(ip_addr, netName, ATTRIB_ALLOWED);
		int tIdx = this.WhiteIpList.addNetRange_wM(tarNetIp, false);
		this.log(title +" Regist this IP. (tIdx="+ tIdx +")");
		if(tIdx == this.WhiteIpList.NullIndex)
		{
			return false;
		}
		return true;
	}
	
public bool deleteWhiteRange_includesThis(string ip_str)
{
	int dotNum;
	uint[] ips = TripleUint.dotStringToUint(ip_str, out dotNum);
	// One parsed address deletes the ranges including that single address; two parsed addresses
	// use them as start and end. Any other count deletes nothing and returns false.
	if(dotNum == 1)
	{
		this.WhiteIpList.deleteALL_includeThis_nM(ips[0], ips[0], false);
		return true;
	}
	if(dotNum == 2)
	{
		this.WhiteIpList.deleteALL_includeThis_nM(ips[0], ips[1], false);
		return true;
	}
	return false;
}
		
	
	/// <summary>
	/// IP範囲を登録します.
	/// </summary>
	/// <param name="u32u">対象IPレンジ.</param>
	/// <param name="overLoad">true：IP範囲が存在したら上書き.</param>
	/// <returns>登録件数</returns>
	public int add_IpRange_M(ref IpRangeDB u32u, bool overLoad, out int dup)
	{	// 記述注意！
		// simpleRange=TripleObjの配列=TripleObjが保持するObject配列（object[]）
		int ret = 0;
		// The return counts ranges added plus ranges replaced. dup counts source ranges already
		// present, replaced or not. A null source gives 0 without taking the lock.
		dup = 0;
		if(null == u32u){return 0;}
		// mLock is held for the whole loop, which is why only _nM methods are used inside it.
		this.IpRangeList.mLock();

		while(true)
		{
			// Each entry is object[] {start uint, end uint, name string, attrib int}; the casts
			// below depend on that layout.
			object[] simpleRange = null;		// 記述注意！
			// getTop_nM with true consumes u32u, so the source database is emptied by this call.
			if(u32u.getTop_nM(ref simpleRange, true) == u32u.NullIndex)
			{
				break;
			}
			int tIdx = -1;
			TripleObj catched = this.IpRangeList;
			NetInfo nowObj = new NetInfo(
				(uint)simpleRange[0], (uint)simpleRange[1],
				simpleRange[2] as string, (int)simpleRange[3]);
			// On a hit, tIdx and catched locate the existing range for replace_nM.
			int foundIdx = this.IpRangeList.getNextIndexByNetRange_nM(nowObj, ref tIdx, ref catched);
			if(foundIdx == this.IpRangeList.NullIndex)
			{
				// 対象範囲が見つからなかった→追加.
				this.IpRangeList.addAtLast(simpleRange);
				ret ++;
				continue;
			}
			dup ++;
			if(overLoad)
			{
				// 対象範囲が見つかったが、overLoadで上書き要求されているので、追加.
				this.IpRangeList.replace_nM(tIdx, catched, nowObj);
				ret ++;
			}
		}
		this.IpRangeList.mUnlock();
		return ret;
	}

	/// <summary>
	/// ネットレンジをCHECK/削除する.
	/// compMatchがfalseならば、指定IPが含まれている要素をすべて削除し、trueならばIPと範囲の完全一致チェックを行ってから削除する.
	/// </summary>
	/// <param name="inInfo">NetInfo</param>
	/// <param name="compMatch">完全一致モード</param>
	/// <returns>一致した場合true, 未検索ならfalse.</returns>
	public bool delNetRange_wM(NetInfo inInfo, bool compMatch)
	{
		if(compMatch)
		{
			// compMatch true deletes only ranges equal to inInfo; false deletes every range lying
			// between inInfo's bounds.
			return this.IpRangeList.deleteAllRanges_ifEquals_wM(inInfo);
		}
		// 完全一致じゃなく、含まれているかどうかで削除.
		return this.IpRangeList.deleteAllRanges_between_wM(inInfo);
	}

	/// <summary>
	/// IPを範囲で検索して、削除する.
	/// </summary>
	/// <param name="addrUint">IPアドレス.(uint)</param>
	/// <returns>NOTHING</returns>
	public void del_IpRange(uint addrUint)
	{
		// Address 0 is ignored; otherwise ranges matching the single address are deleted.
		if(addrUint < 1){return;}
		this.IpRangeList.deleteALL_ifMatch_wM(addrUint, addrUint);
	}
	
	
	/// <summary>
	/// Ip値から、所属しているNetInfoを検索する.
	/// </summary>
	/// <param name="ip"></param>
	/// <param name="netInfo">見つかったnetInfoがOUTされます.</param>
	/// <returns></returns>
	public bool getNetInfo(uint ip, out NetInfo netInfo)
	{
		netInfo = null;
		NetInfo netIp= new NetInfo(ip, null, 0);
		// netInfo is left null when no range contains the address.
		int tIdx = this.IpRangeList.getNarrowerRange(netIp, out netInfo);
		if(tIdx == this.IpRangeList.NullIndex)
		{
			// このIpを含んでいるRangeはない模様.
			return false;
		}
		return true;
	}
	
	/// <summary>
	/// IPを含む、幅が狭いAllowdNetRangeを探す.
	/// </summary>
	/// <param name="ipString">IPアドレス.</param>
	/// <returns>見つけたNetInfo、見つからない場合はNULL.</returns>
	public NetInfo isAllowedIp(string ipString)
	{
		NetInfo cheker = new NetInfo(ipString, null, 0);
		NetInfo tarNetRange;
		// Only the narrowest containing range is checked. If that range is black or a candidate,
		// null comes back even when a wider allowed range also contains the address.
		int tIdx = this.IpRangeList.getNarrowerRange(cheker, out tarNetRange);
		// tIdxが無い＝ヒットせず.
		if(tIdx == this.IpRangeList.NullIndex){return null;}

		if(tarNetRange.Attrib != ATTRIB_ALLOWED){return null;}
		return tarNetRange;
	}
	
	/// <summary>
	/// IPを含む、幅が狭いBlackNetRangeを探す.
	/// 表現注意！「BlackNetRange」は、「完全にBlack扱いなNetRange」じゃなく、
	/// 「BlackのIPを含んでいるNetRange」ってこと。
	/// </summary>
	/// <param name="ipString">IPアドレス.</param>
	/// <returns>見つけたNetInfo、見つからない場合はNULL.</returns>
	public NetInfo isBlackIp(string ipString)
	{
		NetInfo cheker = new NetInfo(ipString, null, 0);
		NetInfo tarNetRange;
		// Same narrowest-range rule as isAllowedIp: a narrower allowed range hides a wider black
		// one.
		int tIdx = this.IpRangeList.getNarrowerRange(cheker, out tarNetRange);
		// tIdxが無い＝ヒットせず.
		if(tIdx == this.IpRangeList.NullIndex){return null;}

		if(tarNetRange.Attrib != ATTRIB_BLACK){return null;}
		return tarNetRange;
	}

	/// <summary>
	/// 範囲をNetInfoで渡して、さらに狭い範囲がAllowedならば見つける.
	/// </summary>
	/// <param name="netInfo">NetInfo目標.</param>
	/// <returns>見つけたNetInfo、見つからない場合はNULL.</returns>
	public NetInfo isAllowedNetRange(NetInfo netInfo)
	{
		NetInfo tarNetRange;
		// Same as isAllowedIp, but starting from a range instead of a single address.
		int tIdx = this.IpRangeList.getNarrowerRange(netInfo, out tarNetRange);
		// tIdxが無い＝ヒットせず.
		if(tIdx == this.IpRangeList.NullIndex){return null;}
		if(tarNetRange.Attrib != ATTRIB_ALLOWED){return null;}
		return tarNetRange;
	}
	
	
	/// <summary>
	/// 範囲をNetInfoで渡して、さらに狭い範囲がBlackならば見つける.
	/// 表現注意！「BlackNetRange」は、「完全にBlack扱いなNetRange」じゃなく、
	/// 「BlackのIPを含んでいるNetRange」ってこと。
	/// </summary>
	/// <param name="netInfo">NetInfo目標.</param>
	/// <returns>見つけたNetInfo、見つからない場合はNULL.</returns>
	public NetInfo isBlackNetRange(NetInfo netInfo)
	{
		NetInfo tarNetRange;
		int tIdx = this.IpRangeList.getNarrowerRange(netInfo, out tarNetRange);
		// tIdxが無い＝ヒットせず.
		if(tIdx == this.IpRangeList.NullIndex){return null;}
		if(tarNetRange.Attrib != ATTRIB_BLACK){return null;}
		return tarNetRange;
	}

	/// <summary>
	/// IPを範囲で検索して、削除する.
	/// </summary>
	/// <param name="ip_str">IPアドレス、またはIP範囲.</param>
	/// <returns>削除を行ったならtrue.</returns>
	public bool deleteAllRanges_includesThis(string ip_str)
	{
		int dotNum;
		uint[] ips = TripleUint.dotStringToUint(ip_str, out dotNum);
		// Same parsing and rules as deleteWhiteRange_includesThis, applied to IpRangeList.
		if(dotNum == 1)
		{
			this.IpRangeList.deleteALL_includeThis_nM(ips[0], ips[0], false);
			return true;
		}
		if(dotNum == 2)
		{
			this.IpRangeList.deleteALL_includeThis_nM(ips[0], ips[1], false);
			return true;
		}
		return false;
	}
	
	
	/// <summary>
	/// Local cahceを参照して、参照されたSPAM扱いいないIPのみ、DNSBLを使って真偽を確かめる.
	/// </summary>
	/// <param name="svrUse">DNSBLサーバを列挙したStringUtil.1件1IP1サーバとき、非nullを返す.</param>
	/// <param name="ipList">IPアドレス（'、'などで区切ったメールヘッダの受信記録）.</param>
	/// <param name="ipInfo">SPAM番号-IPアドレス-信頼可能なサーバ。非nullで値をセットして返す.</param>
	/// <returns>isSPAMならtrue.</returns>
	public bool isSPAM(ref StringUtil svrUse, string ipList, out string[] ipInfo)
	{
		string title = "[isSPAM]";
		int i, j;
		SSSutil local_blResult = null;
		// Fresh four-element array, so every return path gives the caller a non-null ipInfo unless
		// it is replaced through get_byV0_nM.
		ipInfo = new string[4];
		
		// ローカルの戻り値
		if(this.isBlack_chkCache(ipList, out local_blResult))
		{
			// BlackListが1件あるなら、本文を確認するまでもなくアウト！
			local_blResult.get_byV0_nM(RSLT_BLACK, ref ipInfo);
			// Guard so the caller still receives four elements if get_byV0_nM leaves the reference
			// null.
			if(ipInfo == null){ipInfo = new string[4];}
			return true;
		}
		string[] unkList = null;
		// Counts RSLT_UNKNOWN rows. If there are none, every address was local, allowed, white or
		// invalid, so no network check is needed.
		int blackCnt = local_blResult.get_byV0_nM(RSLT_UNKNOWN, ref unkList);
		if(blackCnt < 0 || unkList == null){return false;}

		SSSutil unkResult =
		 local_blResult.collectMembers_nM(0, RSLT_UNKNOWN);
		if(null == unkResult)
		{
			return false;
		}
		// Unknown addresses exist but there is no server list, so the result is false without any
		// DNSBL query.
		if(null == svrUse)
		{
			this.log(title +" unkListがnull以外なので要調査IPが含まれるが、svrUseがnullなのでcheckできない.");
			return false;
		}
		
		// mixした「受信IP」を再構築.
		StringUtil unkIpList = unkResult.duplicate_V1_wM();

		// ネットで引く部分.
		int svrCnt = svrUse.count(StringUtil.compacts.none);
		
		// One checkerTh and thread per server, all sharing the same unkIpList. The threads are
		// background threads, so they do not hold the process open.
		checkerTh[] chkThs	= new checkerTh[svrCnt];
		Thread[] chkTh		= new Thread[svrCnt];
		for(i = 0; i < svrCnt; i ++)
		{		// Thread生成
			chkThs[i]		= new checkerTh(this);
			chkThs[i].ipList= unkIpList;
			chkThs[i].server= svrUse.getString(i);
			chkTh[i]		= new System.Threading.Thread(new
				System.Threading.ThreadStart(chkThs[i].checker));
			if(chkTh[i] != null)
			{
				chkTh[i].IsBackground = true;
				chkTh[i].Start();
				this.log(title +" trd["+ i +"].Start(), server="+chkThs[i].server);
			}
		}
		
		// The budget is in milliseconds: 6000 per server, capped at 20000. With 2 servers the wait
		// is 12000 ms, about 1200 polls of 10 ms; with 4 servers 24000 is capped to 20000.
		int sec_timeout = 6000 * svrCnt;
		if(sec_timeout > 20000){sec_timeout = 20000;}	// Over 20sec is sickmode.
		int doneThreads = 0;
		while(sec_timeout > 0)
		{		// Thread待ち合わせ
			// Each poll recounts finished workers from scratch through their isDone flags.
			System.Threading.Thread.Sleep(10);
			sec_timeout -= 10;
			doneThreads = 0;
			for(i = 0; i < svrCnt; i ++)
			{
				if(chkThs[i].isDone){doneThreads ++;}
			}
			if(doneThreads >= svrCnt) {break;}
		}
		// On timeout every thread is aborted, abort errors are ignored and partial results are
		// dropped. The unknown addresses are then neither blacklisted nor whitelisted.
		if(doneThreads < svrCnt)
		{
			this.eLog(title +" TIMEOUT "+ (6 * svrCnt) +"[sec] over!", null);
			// TIMEOUTに達したら、スレッドを止めてfalseを返す.
			for(i = 0; i < svrCnt; i ++)
			{
				try
				{
					chkTh[i].Abort();
				}
				catch
				{
				}
				chkThs[i] = null;
			}
			return false;
		}
		
		bool isSpam = false;
		// この中で順次処理する必要あり.
		for(i = 0; i < svrCnt; i ++)
		{	// bingo!?
			// A hit from any single server is enough to call the message spam.
			if(chkThs[i].isSpam)
			{
				isSpam = true;
				break;
			}
		}

		if(isSpam)
		{	// SPAM rtn!
			this.log(title +" SPAM DETECTED in \""+ ipList +"\" !!");
			
			if(ipInfo == null)
			{
				ipInfo = new string[4];
			}

			// IpRangeList に新しく記録も行い、SPAM命中IPアドレスを返す。
			string[] resultInf = null;
			uint uiip;
			NetInfo nowInfo;
			for(i = 0; i < svrCnt; i ++)
			{
				// Each server's own result rows are searched for a black hit.
				chkThs[i].resultInf.get_byV0_nM(RSLT_BLACK, ref resultInf);
				if(resultInf == null)
				{	// 命中IPなし. no blackIp
					this.log(title +"["+ i +"]["+ chkThs[i].server +"] ipInfo is NULL. (DNSBL判定=Safe)");
					continue;
				}
				
				// 命中IPあり. black found.
				uiip = NetInfo.toUint(resultInf[1]);
				// A hit whose address does not convert (0) is skipped.
				if(uiip == 0) {continue;}

				// IpRangeList に新しく記録
				this.IpRangeList.mLock();
				// Under the lock, an existing containing range of any attribute prevents adding.
				// Otherwise the single address is added as a candidate, and tIdx then refers to
				// the new range.
				int tIdx = this.IpRangeList.getNarrowerRange(uiip, out nowInfo);
				if(tIdx != this.IpRangeList.NullIndex)
				{
					this.log(title
						+"["+ i +"] NOT added \""+ resultInf[1]+ "\""
						+" to BLACKLIST cache, because already exists"
						+", netName="+ nowInfo.NetName
						+" attrib="+ nowInfo.Attrib);
				}
				else
				{
					NetInfo tarNetIp = new NetInfo(uiip, null, ATTRIB_BLACK_CANDIDATE);

					tIdx = this.IpRangeList.addNetRangeDirect_nM(tarNetIp);
					this.log(title +"["+ i +"]"
						+" Added \""+ resultInf[1]+ "\""
						+" as attrib="+ ATTRIB_BLACK_CANDIDATE +"(BLACK Ip candidate)"
						+", tIdx="+ tIdx);
				}
				this.IpRangeList.mUnlock();
				// gTLDman is given the range index after the lock is released, whether the range
				// was just added or already existed.
				this.gTLDman.order(tIdx, resultInf[1], 'b');
				// The hit row is copied into ipInfo; later servers overwrite earlier ones, so the
				// caller sees the last server's hit.
				for(j = 0; j < 4; j ++)
				{
					ipInfo[j] = resultInf[j];
				}
			}
			return true;
		}
		
		this.log(title +" Not a SPAM. \""+ ipList +"\"");
		// 要調査だったIPをWhiteListに登録する.
		this.add_whiteIp_M(ref unkIpList);
		return false;
	}
	
	/// <summary>
	/// Local cache/DNSBLを参照して、参照されたSPAM扱いのIPを返す.
	/// </summary>
	/// <param name="ipList">IPアドレス（'、'などで区切ったメールヘッダの受信記録）.</param>
	///   chkCashe=true: A-そのまま-203.0.113.1　ならば、戻り値内容はA-そのまま受信記録。 
	///   chkCashe=false: A-そのまま-203.0.113.1　ならば、戻り値内容はA-DNSBL Serverの返答.
	/// <param name="rslt">A-belief-203.0.113.1, B-SPAM-203.0.113.2, ... ,最後にnullをつける.</param>
	/// <param name="server">DNSBLのサーバ.(noCashe時使用)</param>
	/// <returns></returns>
	public bool isBlack(string ipList, out SSSutil rslt, string server, bool chkCashe)
	{
		string title = "[isBlack] Enter, ipList="+ ipList;
		int i;
		bool hitDnsblQuery = false;
		this.log(title);
		// With chkCashe true, the local classification from isBlack_chkCache is used. With false,
		// no local data is read: each address becomes either local or unknown.
		if(chkCashe)
		{
			this.isBlack_chkCache(ipList, out rslt);
		}
		else
		{
			rslt = new SSSutil();
			KjString tmpKs = new KjString(ipList);
			StringUtil tmpSu = tmpKs.split(",", 512, false, false);
			string mitIp;
			while((mitIp = tmpSu.getTop(true)) != null)
			{
				// Local IPならば、WhiteListへ
				if(KjDnsResolve.isLocalUseAddress(mitIp))
				{
					rslt.put_nM(RSLT_LOCAL, mitIp, "", "Local IP");
					continue;
				}
				// 一覧に見当たらなければ、「不明」
				rslt.put_nM(RSLT_UNKNOWN, mitIp, "", "Unknown");
			}
		}

		string[] unkList = null;
		int unkCnt;
		unkCnt = rslt.get_byV0_nM(RSLT_UNKNOWN, ref unkList);
		// With no unknown rows, no DNS query is made and the result is true exactly when a black
		// row exists.
		if(unkCnt < 0 || unkList == null)
		{	  // 要調査IPが含まれないので終了.
			unkCnt = rslt.get_byV0_nM(RSLT_BLACK, ref unkList);
			if(unkCnt < 0 || unkList == null)
			{
				return false;   // USE DNSBL. for information.
			}
			return true;
		}
		
		// 要調査IPを調べてみます.
		string[] ipInfo;
		int rsltcnt = rslt.Length;
		// Each unknown row is replaced in place by isBlackListed's result, with the cache switched
		// off. The return then reflects only DNSBL hits, so a cached black row next to unknown
		// ones does not make it true.
		for(i = 0; i < rsltcnt; i ++)
		{
			ipInfo = rslt.get_nM(i);
			if(ipInfo == null){continue;}
			if(ipInfo[0].Equals(RSLT_UNKNOWN))
			{
				bool listed = isBlackListed(server, ipInfo[1], false, out ipInfo); 
				rslt.replace_nM(i, ipInfo);
				if(listed){hitDnsblQuery = true;}
			}
		}
		return hitDnsblQuery;
	}

	/// <summary>
	/// Local cahceから、BlackIpと確定/ホワイトと確定/不明なものを返す.
	/// </summary>
	/// <param name="ipList">IPアドレス（'、'などで区切ったメールヘッダの受信記録）.</param>
	/// <param name="rslt">A-belief-203.0.113.1, B-SPAM-203.0.113.2, ... ,最後にnullをつける.</param>
	/// <returns>（有効ならtrue。ローカルCacheにBlackIpがあったならtrue）.</returns>
	public bool isBlack_chkCache(string ipList, out SSSutil rslt)
	{
		string title = "[isBlack_chkCache]";
		// Rows are added in address order. An address that NetInfo marks as an error gets no row
		// at all, because the inner while never runs. Both while loops act as single-pass blocks
		// left by break.
		rslt = new SSSutil();
		int i, cnt;
		bool isSPAM = false;
		KjString ipAddrs = new KjString(ipList);
		StringUtil ip_strings = ipAddrs.split(",", 512, false, false);
		cnt = ip_strings.Length;
		for(i = 0; i < cnt; i ++)
		{		// ループで調べ直す
			string ip_addr = ip_strings.getTop(true);
			if(ip_addr == null) {break;}
			string logHead = title +"["+ ip_addr +"]";
			NetInfo target = new NetInfo(ip_addr, "", 0);
			while(!target.isError)
			{
				if(KjDnsResolve.isLocalUseAddress(ip_addr))
				{
					// Local IPならば、WhiteListへ
					rslt.put_nM(RSLT_LOCAL, ip_addr, "", "Local IP");
					break;
				}
				// 一覧に見当たらなければ、「不明」
				NetInfo nearNetInfo;
				int foundTidx =
				 this.IpRangeList.getNarrowerRange(target, out nearNetInfo);
				// An address outside every IpRangeList range is unknown at once; WhiteIpList is
				// not consulted for it.
				if(foundTidx == this.IpRangeList.NullIndex)
				{
					rslt.put_nM(RSLT_UNKNOWN, ip_addr, "", "Unknown");
					break;
				}
				this.log(logHead
					+" IpRangeList内に発見"
					+"、tIdx="+ foundTidx
					+" NetName="+ nearNetInfo.NetName
					+" NetRange="+ nearNetInfo.netRangeString("-")
					+" Attrib="+ nearNetInfo.Attrib);
				bool blnCtrl = false;
				if(nearNetInfo.Attrib == ATTRIB_ALLOWED)
				{
					rslt.put_nM(RSLT_ALLOWED, ip_addr, "", "Allow");
					blnCtrl = true;
					this.log(logHead +" Allowed NetRange");
					// ↓から抜けて次のipAddrの調査に進む.
					break;
				}
				
				if(blnCtrl){break;}
				while(true)
				{
					if(nearNetInfo.Attrib == ATTRIB_BLACK)
					{	// netName!=null ならAllowNetListも確認する.
						if(KjString.notNOZLS(nearNetInfo.NetName))
						{
							// A black range whose NetName is in AllowNetList has its stored
							// attribute changed to allowed, so later lookups and saves see it as
							// allowed.
							if(this.AllowNetList.getPageIndex2(nearNetInfo.NetName) != null)
							{
								this.log(logHead
									+" Listed in BlackIpList, but listed AllowNetList too."
									+" \""+ nearNetInfo.NetName +"\"");
								this.IpRangeList.setAttribute_allowed_wM(foundTidx);
								rslt.put_nM(RSLT_ALLOWED, ip_addr, "", "Allow");
								blnCtrl = true;
								break;
							}
						}
						this.log(logHead
							+" BlackIpListed. \""+ nearNetInfo.NetName +"\"");
						rslt.put_nM(RSLT_BLACK, ip_addr, "", "Local cache");
						blnCtrl = true;
						isSPAM = true;
						break;
					}

					// whiteListを見ます.
					if(this.WhiteIpList.isExistsSameRange_wM(target))
					{
						rslt.put_nM(RSLT_WHITE, ip_addr, "", "Temporary cashe");
						blnCtrl = true;
						this.log(logHead +" Listed in WhiteIpList");
						break;
					}

					if(blnCtrl){break;}

					// Fallback: a range was found, but nothing decided the address.
					rslt.put_nM(RSLT_UNKNOWN, ip_addr, "", "Unknown");
					blnCtrl = true;
					this.log(logHead +" Unknown Ip");
					break;
				}
				break;
			}
		}
		// True when at least one address was black in the local cache.
		return isSPAM;
	}


	/// <summary>
	/// 指定したIPアドレスは、DNSBLサーバチェックで、SPAMであるIPアドレスか？.
	/// </summary>
	/// <param name="chkServer">BL DNSサーバ名/IP.</param>
	/// <param name="ipAddress">IPアドレス.</param>
	/// <param name="chkCache">trueのとき、ローカルキャッシュを先に参照する.</param>
	/// <param name="resultSet">チェック結果を返す。ブラックならば、index[3]には、DNSBLサーバの返答が返ります.
	/// [0]: 0=white, 1=black, 3=allowed, 4=unknown.
	/// </param>
	/// <returns>SPAM表に掲載されているならば、true.</returns>
	public bool isBlackListed(string chkServer, string ipAddress, bool chkCache, out string[] resultSet)
	{
		string title ="[isBlackListed]["+ chkServer +"]["+ ipAddress +"]";
		IPHostEntry host = null;					//IPHostEntryクラス型の宣言
		IPAddress[] ips = null;
		this.log(title
			+KjString.str_Enter);

		resultSet = new string[4];
		// An address NetInfo cannot parse returns unknown with a note and makes no DNS query.
		NetInfo target = new NetInfo(ipAddress, null, 0);
		if(target.isError)
		{	// 不正な形式のIPアドレスは、不明扱いとする.
			resultSet[0] = RSLT_UNKNOWN;
			resultSet[1] = ipAddress;
			resultSet[2] = "";
			resultSet[3] = "Error: Illegal IP format";
			return false;
		}

		// 使方注意: chkCacheがfalseならばキャッシュが無視される.
		while(chkCache)
		{
			// Single-pass block: every break falls through to the DNS query, and every decided
			// case returns.
			NetInfo nearNetInfo;
			int foundTidx = this.IpRangeList.getNarrowerRange(target, out nearNetInfo);
			// tIdxが無い＝IPレンジ未登録.
			if(foundTidx == this.IpRangeList.NullIndex){break;}
			
			if(nearNetInfo.Attrib == ATTRIB_ALLOWED)
			{
				resultSet[0] = RSLT_ALLOWED;
				resultSet[1] = ipAddress;
				resultSet[2] = "";
				resultSet[3] = "Allow";
				return false;
			}
			
			if(nearNetInfo.Attrib == ATTRIB_BLACK)
			{	// netName!=null ならAllowNetListも確認する.
				if(KjString.notNOZLS(nearNetInfo.NetName))
				{
					// BlackListだが、AllowNetListでもあるなら、AllowNetListを優先する！
					if(this.AllowNetList.getPageIndex2(nearNetInfo.NetName) != null)
					{
						this.log(title
							+" Listed in BlackIpList, but listed AllowNetList too."
							+" \""+ nearNetInfo.NetName +"\"");
						this.IpRangeList.setAttribute_allowed_wM(foundTidx);
						resultSet[0] = RSLT_ALLOWED;
						resultSet[1] = ipAddress;
						resultSet[2] = "";
						resultSet[3] = "Allow";
						return false;
					}
				}
				this.log(title +" BlackIpListed. \""+ nearNetInfo.NetName +"\"");
				resultSet[0] = RSLT_BLACK;
				resultSet[1] = ipAddress;
				resultSet[2] = "";
				resultSet[3] = "Local cache";
				return true;
			}
			// => whiteListを見ます.
			if(this.WhiteIpList.isExistsSameRange_wM(target))
			{
				resultSet[0] = RSLT_WHITE;
				resultSet[1] = ipAddress;
				resultSet[2] = "";
				resultSet[3] = "temporary";
				return false;
			}
			// 対象のIPでキャッシュされていなかった模様.
			// 手当たり次第にDNSに問い合わせて検査することになる.
			this.log(title +" Not in IpRangeList/WhiteIpList cache");
			break;
		}
		
		try
		{
			if(KjString.isNOZLS(ipAddress))
			{
				// Only [3] is set on these two early returns; [0] through [2] stay null.
				resultSet[3] = "?";
				return false;
			}

			// 丁寧にpersedする必要ある.
			ipAddress = ipAddress.Trim(' ', '\t', '[', ']');
			string[] blp1 = ipAddress.Split('.');
			if(blp1 == null || blp1.Length != 4)
			{
				resultSet[3] = "??";
				return false;
			}
			string chk_1 =
			 blp1[3] +"."+ blp1[2] +"."+ blp1[1] +"."+ blp1[0] +"."+ chkServer;
			this.log(title +" Let's Dns.Resolve("+ chk_1 +")...");
			host = Dns.GetHostEntry(chk_1);
			//GetHostEntryメソッドを使って、最初のIPアドレスを得ます。
		}
		catch(Exception ex)
		{
			// Any exception here, including the lookup failure for a name that does not exist in
			// the list, is treated as white with "Not listed".
			this.eLog(title +" Dns.Resolve() exception.", ex);
			//名前解決でエラーが発生した場合は、スパムでない扱いにしておする.
			resultSet[0] = RSLT_WHITE;
			resultSet[1] = ipAddress;
			resultSet[2] = chkServer;
			resultSet[3] = "Not listed";
			return false;
		}
		try
		{
			ips = host.AddressList;
			string hostname = host.HostName;
			if(ips == null || ips.Length < 1)
			{	//何もDNSから返されなかったのなら、スパムでない.
				resultSet[0] = RSLT_WHITE;
				resultSet[1] = ipAddress;
				resultSet[2] = chkServer;
				resultSet[3] = "(No info)";
				return false;
			}
			this.log(title +" \""+ ipAddress +"\"  ===> \""+ ips[0].ToString() +"\"");
			// bump up!
			resultSet[0] = RSLT_BLACK;
			resultSet[1] = ipAddress;
			resultSet[2] = chkServer;
			resultSet[3] = ips[0].ToString();
		}
		catch(Exception ex)
		{
			// A failure while reading the resolved entry gives unknown, not white.
			this.eLog(title +" error! ", ex);
			resultSet[0] = RSLT_UNKNOWN;
			resultSet[1] = ipAddress;
			resultSet[2] = chkServer;
			resultSet[3] = "? "+ ex.ToString();
			return false;
		}
		return true;
	}

	/// <summary>
	/// 指定したドメインがDNSBLサーバで使用可能か？.
	/// </summary>
	/// <param name="chkServer">DNSBLサーバ名/IP</param>
	/// <returns>検査に使用可能ならtrue</returns>
	public bool isAvailable(string chkServer)
	{
		string title ="[isAvailable]["+ chkServer +"]";
		
		this.log(title
			+KjString.str_Enter);
		
		if(KjString.isNOZLS(chkServer))
		{
			this.log(title +"[false] param chkServer is NOZLS.");
			return false;
		}
		
		object[] catches = null;
		SpamChecker.isAvailable_cashe.mLock();
		// The lookup runs under the table's lock; catches becomes the matching row {server, flag,
		// time} or stays null.
		int idx = SpamChecker.isAvailable_cashe.getIndexAndMembers_byTypeA(chkServer, ref catches);
		SpamChecker.isAvailable_cashe.mUnlock();
		// Single-pass block: break means "cache missing or expired, probe again".
		while(catches != null)
		{
			long cashedTime = LongUtil.convToLong(catches[2] as string, 0);
			long cashedDiffTime = KjTime.getDiff_tik2sec(cashedTime);
			// 2*60*60 = 7200 seconds. An older row is deleted and the server is probed again.
			if(cashedDiffTime > 2*60*60)
			{	// 2h経過してたら、キャッシュは削除.
				this.log(title +" Cashe validity timeout. Over 2hours. diff="+ cashedDiffTime);
				SpamChecker.isAvailable_cashe.delete_wM(idx);
				break;
			}
			// A valid cached "1" returns true and anything else returns false, with no new probe.
			if(KjString.Compare_ssC(catches[1] as string, "1"))
			{
				return true;
			}
			return false;
		}

		// Checked just before the name goes onto the nslookup command line.
		if(!isHostNameString(chkServer))
		{
			this.log(title +"[false] illegal server name.");
			return false;
		}

		// SOA query with nslookup's own 5-second timeout; the process is given 6000 ms.
		string arg1 = "-timeout=5 -type=soa "+ chkServer;
		string output =  KjGoProcess.Run2(this._nslookup, arg1, true, null, 6000);
		this.log(title
			+ this._nslookup +" "+ arg1 +"\r\n"
			+output);
		// Empty output counts as available but is not cached, so the next call probes again.
		if(KjString.isNOZLS(output))
		{	// 何も見つからない方がおかしい!?
			return true;
		}

		// SOAレコード(serial/retry)が返れば、DNSBLサーバとして使用可能.
		output = output.ToLower();
		// The lowercased output must contain both "serial" and "retry"; the verdict is cached for
		// two hours.
		if(output.IndexOf("serial") >= 0 && output.IndexOf("retry") >= 0)
		{
			SpamChecker.isAvailable_cashe.add_wM(new string[] {chkServer, "1", KjTime.Now.ToString()});
			return true;
		}
		// Any other output caches the server as unavailable for two hours.
		SpamChecker.isAvailable_cashe.add_wM(new string[] {chkServer, "0", KjTime.Now.ToString()});
		this.log(title +"[false] server \""+ chkServer +"\" is NOT available.");
		return false;
	}

	/// <summary>
	/// ホスト名として使用できる文字のみで構成されているか.
	/// </summary>
	/// <param name="str">検査する文字列.</param>
	/// <returns>使用できる文字のみならtrue.</returns>
	private static bool isHostNameString(string str)
	{
		// A leading '-' is refused so the name cannot be read as an nslookup option. Only ASCII
		// letters, digits, '.', '-' and '_' pass, and an empty string passes too, although
		// isAvailable rejects it earlier.
		if(str.StartsWith("-")){return false;}
		foreach(char ch in str)
		{
			if(ch >= 'a' && ch <= 'z'){continue;}
			if(ch >= 'A' && ch <= 'Z'){continue;}
			if(ch >= '0' && ch <= '9'){continue;}
			if(ch == '.' || ch == '-' || ch == '_'){continue;}
			return false;
		}
		return true;
	}
	
	/// <summary>
	///  netInfoで指定されたNetRangeと同じであるように見えて、attribが一致する範囲を集める.
	///  重複部分はcatchのみ、内包部分はcatchのみ、内包のためupperにのみ、すれすれのN-0-dupをNG、
	///  attrib 1/-1には、それぞれ-1/1があってはならない.
	/// </summary>
	/// <param name="opMode">1:内包/重複レンジを回収、2:一致部分のみ到達できるまでの間に存在するBlack判定レンジを回収.</param>
	/// <param name="netInfo">attribがこの値を持つ部分を捜すのに、該当項目がある場合参照.</param>
	/// <param name="tIdx">探索してmatchしなかった場合、近い範囲で引っかかったtIdxを返す.</param>
	/// <returns>見つけた該当項目. 該当がなければnull.</returns>
	private IpRangeDB collectNetRanges_byAttrib(int opMode, NetInfo netInfo, out int tIdx)
	{
		IpRangeDB retVal = null;
		tIdx = IpRangeList.NullIndex;
		// Mode 1 collects wider (upper) ranges and mode 2 narrower (lower) ones; any other mode
		// returns null.
		if(opMode == 1)
		{	// upper
			retVal = this.IpRangeList.collectUpperRange_wM(netInfo, out tIdx);
		}
		if(opMode == 2)
		{	// lower
			retVal = this.IpRangeList.collectLowerRange_wM(netInfo, out tIdx);
		}
		if(retVal == null){return null;}
		// fillter対象はObjectの4行目（=結果の3行目、attrib値）.
		int[] it = null;
		while(true)
		{
			// The cursor it walks retVal, and a member whose attrib (element [3]) differs from
			// netInfo.Attrib is deleted through the same cursor.
			object[] each = retVal.getNextObj_nM(ref it);
			if(null == each) {break;}
			if((int)each[3] != netInfo.Attrib)
			{	// おかしなメンバも含まれている.
				retVal.delete(it);
			}
		}
		
		// 1メンバもなければnull.
		if(retVal.Length < 1){return null;}
		return retVal;
	}
	
	/// <summary>
	/// netInfoで指定されたレンジをもち、かつ、
	/// 指定より上位の広い範囲を持つWhiteのみを返す.
	/// </summary>
	/// <param name="netInfo">探索対象のNetRange.</param>
	/// <param name="tIdx">探索して見つけた場合、
	/// 見つけたIndexが返されますが、見つからなかったらNULLです.
	/// </param>
	/// <returns>見つけた場合、IpRangeDB。見つからなかったらNULL.</returns>
	public IpRangeDB collectUpperRange_Allowed(NetInfo netInfo, out int tIdx)
	{
		tIdx = -1;
		// The caller's netInfo is modified: its Attrib is overwritten before the search, and it
		// stays changed afterwards.
		netInfo.Attrib = ATTRIB_ALLOWED;
		return this.collectNetRanges_byAttrib(1, netInfo, out tIdx);
	}
	
	
	/// <summary>
	/// netInfoで指定されたレンジをもち、かつ、
	/// 指定より上位の広い範囲を持つBlackのみを返す.
	/// 表現注意！「NetRange」は、「完全にBlack扱いなNetRange」じゃなく、
	/// 「BlackのIPを含んでいるNetRange」ってこと。
	/// </summary>
	/// <param name="netInfo">探索対象のNetRange.</param>
	/// <param name="tIdx">探索して見つけた場合、
	/// 見つけたIndexが返されますが、見つからなかったらNULLです.
	/// </param>
	/// <returns>見つけた場合、IpRangeDB。見つからなかったらNULL.</returns>
	public IpRangeDB collectUpperRange_Black(NetInfo netInfo, out int tIdx)
	{
		tIdx = -1;
		// Also overwrites the caller's netInfo.Attrib, here with ATTRIB_BLACK.
		netInfo.Attrib = ATTRIB_BLACK;
		return this.collectNetRanges_byAttrib(1, netInfo, out tIdx);
	}
	
	/// <summary>
	/// netInfoで指定されたレンジをもち、かつ、
	/// 指定より下位の範囲を持つBlackのみを返す.
	/// 表現注意！「BlackNetRange」は、
	/// 「完全にBlack扱いなNetRange」じゃなく、
	/// 「BlackのIPを含んでいるNetRange」ってこと。
	/// </summary>
	/// <param name="netInfo">探索対象の対象のNetRange.</param>
	/// <param name="tIdx">探索して見つけた場合、
	/// 見つけたIndexが返されますが、見つからなかったらNULLです.
	/// </param>
	/// <returns>見つけた場合、IpRangeDB。見つからなかったらNULL.</returns>
	public IpRangeDB collectLowerRange_Black(NetInfo netInfo, out int tIdx)
	{
		tIdx = -1;
		// Mode 2 collects narrower ranges; netInfo.Attrib is overwritten with ATTRIB_BLACK.
		netInfo.Attrib = ATTRIB_BLACK;
		return this.collectNetRanges_byAttrib(2, netInfo, out tIdx);
	}
	
	/// <summary>
	/// netInfoで指定されたレンジをもち、かつ、
	/// 指定より下位の範囲を持つWhiteのみを返す.
	/// </summary>
	/// <param name="netInfo">探索対象のNetRange.</param>
	/// <param name="tIdx">探索して見つけた場合、
	/// 見つけたIndexが返されますが、見つからなかったらNULLです.
	/// </param>
	/// <returns>見つけた場合、IpRangeDB。見つからなかったらNULL.</returns>
	public IpRangeDB collectLowerRange_Allowed(NetInfo netInfo, out int tIdx)
	{
		tIdx = -1;
		// Mode 2 with ATTRIB_ALLOWED; the caller's netInfo keeps that Attrib afterwards.
		netInfo.Attrib = ATTRIB_ALLOWED;
		return this.collectNetRanges_byAttrib(2, netInfo, out tIdx);
	}
}
}
//namespace RalleNex
