/*
 * Keeps rows of four strings in four StringUtil columns, where the entries at the same index in
 * each column form one row and column 0 serves as the lookup key. Inserts either let the key
 * column choose an index and reuse it for the other three columns, or take the index from the
 * caller. Full-row reads find an index in one column and then need every column to hold an entry
 * at that index. Every method ending in _wM holds a Monitor lock on this instance for the whole
 * operation, and most others take none, so callers can group several calls inside mLock/mUnlock.
 * get_DataSet, writeXml and dump work on a duplicate snapshot and drain that copy row by row,
 * leaving the live data untouched.
 */
using System;
using System.Data;
using System.Xml;
namespace TorveNix {
public class SSSutil {
	/// <summary>
	/// Only used for logging when set through set_log; until then every log helper returns at once.
	/// </summary>
	private DbgLog	_log;
	/// <summary>
	/// Column 0, the key column; its index decides the row index for inserts that do not take one
	/// from the caller.
	/// </summary>
	private StringUtil _su0;
	private StringUtil _su1;
	private StringUtil _su2;
	private StringUtil _su3;
	/// <summary>
	/// Stamped onto the DataSet built by get_DataSet, together with _DataSetName.
	/// </summary>
	private string _Namespace;
	private string _DataSetName;


	public SSSutil(){
		_su0 = new StringUtil(null, 0);
		_su1 = new StringUtil(null, 0);
		_su2 = new StringUtil(null, 0);
		_su3 = new StringUtil(null, 0);
		_DataSetName = "SSSutil_DataSetName";
		_Namespace = "SSSutil_Namespace";
	}
	/// <summary>
	/// The given columns are used as they are, so any of them may be null; set_log checks for that,
	/// but most other methods dereference the columns directly.
	/// </summary>
	public SSSutil(StringUtil su0, StringUtil su1, StringUtil su2, StringUtil su3){
		_su0 = su0;
		_su1 = su1;
		_su2 = su2;
		_su3 = su3;
		_DataSetName = "SSSutil_DataSetName";
		_Namespace = "SSSutil_Namespace";
	}

	/// <summary>
	/// A null dname keeps the current data set name, but namsp is stored even when null.
	/// </summary>
	public void	set_dataName(string	dname, string namsp){
		if(dname != null) _DataSetName = dname;
		_Namespace = namsp;
	}


	/// <summary>
	/// The start marker is written after _log is assigned so that it actually reaches the new log,
	/// and the same log is handed to every non-null column.
	/// </summary>
	public void	set_log(DbgLog	s){
		_log = s;
		log("[LOGGING START]");
		if(_su0 != null) _su0.Log = s;
		if(_su1 != null) _su1.Log = s;
		if(_su2 != null) _su2.Log = s;
		if(_su3 != null) _su3.Log = s;
	}
	private void	log(string	str){
		if(_log == null) return;
		_log.wLog("[SSSutil]" + str);
	}
	private void	log(string str, int intv){
		if(_log == null) return;
		_log.wLog("[SSSutil]" + str + " " + intv);
	}
	private void	eLog(string	str, Exception	ex){
		if(_log == null) return;
		_log.wLog("[!][SSSutil]" + str);
		if(ex != null) _log.wLog(" Exception Inf:" + ex);
	}
	/// <summary>
	/// Monitor.Enter on this instance is reentrant, so a _wM method may be called while the same
	/// thread already holds the lock from mLock; every mLock must be paired with one mUnlock on
	/// that thread.
	/// </summary>
	public void mLock(){ System.Threading.Monitor.Enter(this); }
	public void mUnlock(){ System.Threading.Monitor.Exit(this); }


	/// <summary>
	/// A null array returns -1. Only an array of exactly four elements supplies v3; any other
	/// length supplies the first three values with v3 null, so the array needs at least three
	/// elements.
	/// </summary>
	public int	put_nM(string[]	strs){
		if(strs == null) return	-1;
		if(strs.Length == 4) return _put(strs[0], strs[1], strs[2], strs[3], false);
		return _put(strs[0], strs[1], strs[2], null, false);
	}
	public int 	put_nM(string str0, string str1, string str2, string str3){
		return _put(str0, str1, str2, str3, false);
	}
	public int	put_nM(string str0, string str1, string str2){
		return _put(str0, str1, str2, null, false);
	}
	public int 	put_wM(string str0, string str1, string str2){
		return _put(str0, str1, str2, null, true);
	}
	public int	put_wM(string str0, string str1, string str2, string str3){
		return _put(str0, str1, str2, str3, true);
	}
	/// <summary>
	/// The key column's put result is the row index, and the other three columns are written at
	/// that index with putNS, so a row stays aligned across columns.
	/// </summary>
	private	int	_put(string str0, string str1, string str2, string str3, bool mutexYes){
		if(mutexYes) mLock();
		int	a = _su0.put(str0);
		_su1.putNS(a, str1);
		_su2.putNS(a, str2);
		_su3.putNS(a, str3);
		if(mutexYes) mUnlock();
		return a;
	}
	public int 	putAtLast_wM(string str0, string str1, string str2, string str3){
		mLock();
		int a = _putAtLast(str0, str1, str2, str3);
		mUnlock();
		return a;
	}
	public int 	putAtLast_nM(string str0, string str1, string str2, string str3){
		return _putAtLast(str0, str1, str2, str3);
	}
	public int	putAtLast_wM(string str0, string str1, string str2){
		mLock();
		int a = _putAtLast(str0, str1, str2, null);
		mUnlock();
		return a;
	}
	public int	putAtLast_nM(string str0, string str1, string str2){
		return _putAtLast(str0, str1, str2, null);
	}
	/// <summary>
	/// Like _put but uses add on every column; the index returned by the key column's add becomes
	/// the index for the three value columns.
	/// </summary>
	private	int	_putAtLast(string str0, string str1, string str2, string str3){
		int	a = _su0.add(str0);
		_su1.add(a, str1);
		_su2.add(a, str2);
		_su3.add(a, str3);
		return a;
	}
	public int	putNS_wM(int idx, string str0, string str1, string str2, string str3){
		return _putNS(idx, str0, str1, str2, str3, true);
	}
	public int	putNS_wM(int idx, string str0, string str1, string str2){
		return _putNS(idx, str0, str1, str2, null, true);
	}
	public int	putNS_nM(int idx, string str0, string str1, string str2, string str3){
		return _putNS(idx, str0, str1, str2, str3, false);
	}
	public int	putNS_nM(int idx, string str0, string str1, string str2){
		return _putNS(idx, str0, str1, str2, null, false);
	}
	/// <summary>
	/// The caller chooses idx; it is returned as given, whatever the column calls did.
	/// </summary>
	private	int	_putNS(int idx, string str0, string str1, string str2, string str3, bool mutexYes){
		if(mutexYes) mLock();
		_su0.putNS(idx, str0);
		_su1.add(idx, str1);
		_su2.add(idx, str2);
		_su3.add(idx, str3);
		if(mutexYes) mUnlock();
		return idx;
	}
	/// <summary>
	/// If the key column already has an entry at idx, that index is cleared in all four columns
	/// first, so the new row replaces the old one. Locks by default; pass false only when the
	/// caller already holds the lock or needs none.
	/// </summary>
	public int	putOrReplace(int idx, string str0, string str1, string str2, string str3, bool mutexYes = true){
		string	dmp = null;
		if(mutexYes) mLock();
		if(_su0.getString(idx, out dmp) == true){
			_su0.delete(idx);
			_su1.delete(idx);
			_su2.delete(idx);
			_su3.delete(idx);
		}
		_su0.putNS(idx, str0);
		_su1.putNS(idx, str1);
		_su2.putNS(idx, str2);
		_su3.putNS(idx, str3);
		if(mutexYes) mUnlock();
		return idx;
	}
	public string getV0_wM(int idx){
		mLock();
		string str = _su0.getString(idx);
		mUnlock();
		return str;
	}

	/// <summary>
	/// The columns are handed out directly, so changes made through them take no lock and can leave
	/// the four columns out of step.
	/// </summary>
	public StringUtil	Su0{
		get{ return _su0; }
	}
	public StringUtil	Su1{
		get{ return _su1; }
	}
	public StringUtil	Su2{
		get{ return _su2; }
	}
	public StringUtil	Su3{
		get{ return _su3; }
	}

	public string getV1_wM(string v0_str, string def){
		mLock();
		string str = getV1_nMssC(v0_str, def);
		mUnlock();
		return str;
	}
	public string getV1_nMssC(string v0){
		return getV1_nMssC(v0, null);
	}
	/// <summary>
	/// Exact-match lookup in column 0. def is returned both when the key is absent and when column
	/// 1 has no entry at the key's index.
	/// </summary>
	public string getV1_nMssC(string v0, string def){
		int idx = Su0.getIndex(v0);
		if(idx == Su0.NullIndex) return def;
		string str;
		if(_su1.getString(idx, out str) == false) return def;
		return str;
	}
	public string getV1_nMigC(string v0){
		return getV1_nMigC(v0, null);
	}
	/// <summary>
	/// Same as getV1_nMssC, but the index comes from getIndex_igC instead of getIndex.
	/// </summary>
	public string getV1_nMigC(string v0, string def){
		int idx = Su0.getIndex_igC(v0);
		if(idx == Su0.NullIndex) return def;
		string str;
		if(_su1.getString(idx, out str) == false) return def;
		return str;
	}
	public bool replaceV1_nM(string v0, string new_v1_str){
		int idx = Su0.getIndex(v0);
		if(idx == Su0.NullIndex) return false;
		return _su1.replaceOne(idx, new_v1_str);
	}

	/// <summary>
	/// Returns null when the key is absent; otherwise the one-argument getString result for column
	/// 2.
	/// </summary>
	public string getV2_nM(string v0){
		int idx = Su0.getIndex(v0);
		if(idx == Su0.NullIndex) return null;
		return _su2.getString(idx);
	}
	public string getV3_nM(string v0){
		int idx = Su0.getIndex(v0);
		if(idx == Su0.NullIndex) return null;
		return _su3.getString(idx);
	}

	/// <summary>
	/// Only the column references are taken over, so this instance and new_sss then share the same
	/// column objects. Each instance still locks on itself, and neither lock excludes the other.
	/// Log, namespace and data set name stay unchanged.
	/// </summary>
	public void replaceBy_nM(SSSutil new_sss){
		_su0 = new_sss._su0;
		_su1 = new_sss._su1;
		_su2 = new_sss._su2;
		_su3 = new_sss._su3;
	}

/*-----------
 * get
 *-----------*/
	public string[] 	getAndDelete_nM(int	idx){
		string[] strs = new string[4];
		if(_su0.getString(idx, out strs[0]) == false) return null;
		strs[1] = _su1.getAndDelete(idx);
		strs[2] = _su2.getAndDelete(idx);
		strs[3] = _su3.getAndDelete(idx);
		return strs;
	}
	/// <summary>
	/// A row missing from any column counts as absent: a null result does not tell which column
	/// lacked the entry.
	/// </summary>
	public string[] 	get_nM(int	idx){
		string[] strs = new string[4];
		if(_su0.getString(idx, out strs[0]) == false) return null;
		if(_su1.getString(idx, out strs[1]) == false) return null;
		if(_su2.getString(idx, out strs[2]) == false) return null;
		if(_su3.getString(idx, out strs[3]) == false) return null;
		return strs;
	}
	/// <summary>
	/// Same check as get_nM, made under the lock; the array is built only after the lock is
	/// released.
	/// </summary>
	public string[] 	get_wM(int	idx){
		string[] 	dmp = null;
		mLock();
		string _v0;
		if(_su0.getString(idx, out _v0) == false){
			mUnlock();
			return null;
		}
		string _v1;
		if(_su1.getString(idx, out _v1) == false){
			mUnlock();
			return null;
		}
		string _v2;
		if(_su2.getString(idx, out _v2) == false){
			mUnlock();
			return null;
		}
		string _v3;
		if(_su3.getString(idx, out _v3) == false){
			mUnlock();
			return null;
		}
		mUnlock();
		dmp = new string[4];
		dmp[0] = _v0;
		dmp[1] = _v1;
		dmp[2] = _v2;
		dmp[3] = _v3;
		 return dmp;
	}
	/// <summary>
	/// pos picks the column (0 to 3) that must equal str at idx; any other pos returns null. A
	/// matching row is still returned only if all four columns hold an entry.
	/// </summary>
	public string[]	getIfEquals_nM(int	idx, int pos, string str){
		string[] strs = null;
		switch(pos){
		case 0:
			if(_su0.isEquals(idx, str) == false) return null;
			break;
		case 1:
			if(_su1.isEquals(idx, str) == false) return null;
			break;
		case 2:
			if(_su2.isEquals(idx, str) == false) return null;
			break;
		case 3:
			if(_su3.isEquals(idx, str) == false) return null;
			break;
		default:
			return null;
		}
		string _v0;
		if(_su0.getString(idx, out _v0) == false) return null;
		string _v1;
		if(_su1.getString(idx, out _v1) == false) return null;
		string _v2;
		if(_su2.getString(idx, out _v2) == false) return null;
		string _v3;
		if(_su3.getString(idx, out _v3) == false) return null;
		strs = new string[4];
		strs[0] = _v0;
		strs[1] = _v1;
		strs[2] = _v2;
		strs[3] = _v3;
		return strs;
	}
	/// <summary>
	/// Both replacements are attempted even when the first one fails, so a -1 return can follow a
	/// change to one of the two columns. On success the key's index is returned.
	/// </summary>
	public int replace_V1V2str(string v0_str, string v1_str, string v2_str){
		bool bl = true;
		mLock();
		int idx = _su0.getIndex(v0_str);
		if(idx == _su0.NullIndex){
			mUnlock();
			return -1;
		}
		if(_su1.replaceOne(idx, v1_str) == false)  bl = false;
		if(_su2.replaceOne(idx, v2_str) == false)  bl = false;
		if(bl == false){
			mUnlock();
			return -1;
		}
		mUnlock();
		return idx;
	}
	public bool replace_V1V2str_nM(int idx, string v1_str, string v2_str){
		bool bl = true;
		if(idx < 0) return false;
		if(_su1.replaceOne(idx, v1_str) == false)  bl = false;
		if(_su2.replaceOne(idx, v2_str) == false)  bl = false;
		if(bl == false) return false;
		return true;
	}
	public bool replaceV1_wM(int idx, string str_new){
		mLock();
		bool bl = _su1.replaceOne(idx, str_new);
		mUnlock();
		return bl;
	}
	/// <summary>
	/// vals needs at least three elements. With fewer than four, column 3 is set to null and the
	/// result of that call is ignored; the result is false when any other replaceOne fails, but all
	/// of them are still attempted.
	/// </summary>
	public bool replace_nM(int idx, string[] vals){
		bool bl = true;
		if(idx < 0 || vals == null) return false; 
		if(_su0.replaceOne(idx, vals[0]) == false) bl = false; 
		if(_su1.replaceOne(idx, vals[1]) == false) bl = false; 
		if(_su2.replaceOne(idx, vals[2]) == false) bl = false; 
		if(vals.Length >= 4){
			if(_su3.replaceOne(idx, vals[3]) == false) bl = false; 
		}else{
			_su3.replaceOne(idx, null);
		}
		if(bl == false) return false; 
		return true; 
	}
	public bool replace_nM(int idx, string v0, string v1, string v2){
		return replace_nM(idx, v0, v1, v2, null);
	}
	/// <summary>
	/// Only column 0 decides the result: if its replace fails, the other columns are left
	/// untouched, and after it succeeds the results for columns 1 to 3 are ignored.
	/// </summary>
	public bool replace_nM(int idx, string v0, string v1, string v2, string v3){
		if(idx < 0) return false;
		if(_su0.replaceOne(idx, v0) == false) return false;
		_su1.replaceOne(idx, v1);
		_su2.replaceOne(idx, v2);
		_su3.replaceOne(idx, v3);
		return true;
	}
	public bool replace_wM(int idx, string v0, string v1, string v2, string v3){
		mLock();
		bool bl = replace_nM(idx, v0, v1, v2, v3);
		mUnlock();
		return bl;
	}
	/// <summary>
	/// When KjString.isNOZLS returns true for the looked-up value (which includes an absent key,
	/// passed as null), def is returned without conversion; otherwise def is the conversion's
	/// fallback.
	/// </summary>
	public bool getV1bool_nM(string v0_str, bool def){
		string	_v = getV1_nMssC(v0_str, null);
		if(KjString.isNOZLS(_v) == true) return def;
		return KjString.convToBool(_v, def);
	}
	/// <summary>
	/// def goes to convToInteger32 by reference and the method returns whatever def holds
	/// afterwards; the converter's own return value is not used.
	/// </summary>
	public int getV1int_nM(string v0_str, int def){
		string	_v = getV1_nMssC(v0_str, null);
		if(_v == null) return def;
		KjString.convToInteger32(_v, ref def);
		return def;
	}
	/// <summary>
	/// Calls _get_byV1 without the lock, unlike the public get_byV1_nM.
	/// </summary>
	public string getV0_byV1_noM(string v1_str, string def){
		string[] svs = null;
		if(_get_byV1(v1_str, out svs, false) < 0) return def;
		if(svs == null) return def;
		return svs[0];
	}
	public int get_byV0_nMigC(string v0_str, ref string[] vals){
		return _get_byV0(v0_str, ref vals, false, true);
	}
	public int get_byV0_nM(string v0_str, ref string[] vals){
		return _get_byV0(v0_str, ref vals, false, false);
	}
	public int get_byV0_wM(string v0_str, ref string[] vals){
		return _get_byV0(v0_str, ref vals, true, false);
	}
	/// <summary>
	/// vals is reset to null first and stays null on every -1 path. vals[0] is the caller's v0_str
	/// rather than the stored key, so a case-insensitive lookup of "HOST" that matches "host"
	/// returns "HOST".
	/// </summary>
	public int _get_byV0(string v0_str, ref string[] vals, bool mutexYes, bool ignoreCaseYes){
		vals = null;
		int	idx;
		if(mutexYes) mLock();
		if(ignoreCaseYes == false)
			idx = _su0.getIndex(v0_str);
		else
			idx = _su0.getIndex_igC(v0_str);
		if(idx == _su0.NullIndex){
			if(mutexYes) mUnlock();
			return -1;
		}
		string 	_v1;
		if(_su1.getString(idx, out _v1) == false){
			if(mutexYes) mUnlock();
			return -1;
		}
		string	_v2;
		if(_su2.getString(idx, out _v2) == false){
			if(mutexYes) mUnlock();
			return -1;
		}
		string	_v3;
		if(_su3.getString(idx, out _v3) == false){
			if(mutexYes) mUnlock();
			return -1;
		}
		if(mutexYes) mUnlock();
		vals = new string[4];
		vals[0] = v0_str;
		vals[1] = _v1;
		vals[2] = _v2;
		vals[3] = _v3;
		return idx;
	}
	/// <summary>
	/// Both overloads pass true, so each of them takes the lock.
	/// </summary>
	public int get_byV1_wM(string v1_str, out string[] vals){
		return _get_byV1(v1_str, out vals, true);
	}
	public int get_byV1_nM(string v1_str, out string[] vals){
		return _get_byV1(v1_str, out vals, true);
	}
	/// <summary>
	/// vals is allocated before the lookup, so on a -1 return the caller gets four nulls rather
	/// than a null array, unlike _get_byV0. vals[1] is the caller's v1_str.
	/// </summary>
	private int _get_byV1(string v1_str, out string[] vals, bool mutexYes){
		vals = new string[4];
		if(mutexYes) mLock();
		int	idx = _su1.getIndex(v1_str);
		if(idx == _su1.NullIndex){
			if(mutexYes) mUnlock();
			return -1;
		}
		string	_v0;
		if(_su0.getString(idx, out _v0) == false){
			if(mutexYes) mUnlock();
			return -1;
		}
		string 	_v2;
		if(_su2.getString(idx, out _v2) == false){
			if(mutexYes) mUnlock();
			return -1;
		}
		string	_v3;
		if(_su3.getString(idx, out _v3) == false){
			if(mutexYes) mUnlock();
			return -1;
		}
		if(mutexYes) mUnlock();
		vals[0] = _v0;
		vals[1] = v1_str;
		vals[2] = _v2;
		vals[3] = _v3;
		return idx;
	}
	public int get_byV2_noM(string v2_str, out string[] vals){
		return _get_byV2(v2_str, out vals, false);
	}
	/// <summary>
	/// Mirrors _get_byV1 for column 2; only the unlocked wrapper get_byV2_noM reaches it.
	/// </summary>
	private int _get_byV2(string v2_str, out string[] vals, bool mutexYes){
		vals = new string[4];
		if(mutexYes) mLock();
		int	idx = _su2.getIndex(v2_str);
		if(idx == _su2.NullIndex){
			if(mutexYes) mUnlock();
			return -1;
		}
		string	_v0;
		if(_su0.getString(idx, out _v0) == false){
			if(mutexYes) mUnlock();
			return -1;
		}
		string	_v1;
		if(_su1.getString(idx, out _v1) == false){
			if(mutexYes) mUnlock();
			return -1;
		}
		string	_v3;
		if(_su3.getString(idx, out _v3) == false){
			if(mutexYes) mUnlock();
			return -1;
		}
		if(mutexYes) mUnlock();
		vals[0] = _v0;
		vals[1] = _v1;
		vals[2] = v2_str;
		vals[3] = _v3;
		return idx;
	}
	/// <summary>
	/// Returns the key's index, or -1 when the key is absent or its row lacks an entry in any
	/// column; the row values are discarded.
	/// </summary>
	public int getIndex_wM(string v0_str){
		string[] dmp_str = null;
		return get_byV0_wM(v0_str, ref dmp_str);
	}
	public int getIndex_nM(string v0_str){
		string[] dmp_str = null;
		return get_byV0_nM(v0_str, ref dmp_str);
	}
	/// <summary>
	/// Each new column keeps the source column's StartIndex, and copying happens under this
	/// instance's lock. The copy is built with the two-argument-set constructor, so it has no log
	/// and carries the default namespace and data set name.
	/// </summary>
	public SSSutil duplicate(){
		SSSutil dmp = null;
		StringUtil	_sv0 = new StringUtil(null, _su0.StartIndex);
		StringUtil	_sv1 = new StringUtil(null, _su1.StartIndex);
		StringUtil	_sv2 = new StringUtil(null, _su2.StartIndex);
		StringUtil	_sv3 = new StringUtil(null, _su3.StartIndex);
		mLock();
		_su0._copyInto(ref _sv0, null, 1);
		_su1._copyInto(ref _sv1, null, 1);
		_su2._copyInto(ref _sv2, null, 1);
		_su3._copyInto(ref _sv3, null, 1);
		mUnlock();
		dmp = new SSSutil(_sv0, _sv1, _sv2, _sv3);
		return dmp;
	}
	public string[]	getTop_nM(bool deleteYes){
		int	dmp_int = 0;
		return _getTop(deleteYes, ref dmp_int, false);
	}
	public string[] getTop_nM(bool deleteYes, ref int idx){
		return _getTop(deleteYes, ref idx, false);
	}
	public string[] getTop_wM(bool deleteYes, ref int idx){
		return _getTop(deleteYes, ref idx, true);
	}
	/// <summary>
	/// idx holds the index of column 0's top entry, or NullIndex if there is none. If that row is
	/// incomplete, null is returned and nothing is deleted, even with deleteYes set.
	/// </summary>
	private string[] _getTop(bool deleteYes, ref int idx, bool withMutexYes){
		idx = -1;
		string	v0 = null;
		string _v1 = null; 
		string _v2 = null;
		if(withMutexYes) mLock();
		idx = _su0.getTop(ref v0, false);
		if(idx == _su0.NullIndex){
			if(withMutexYes) mUnlock();
			return null;
		}
		if(_su1.getString(idx, out _v1) == false){
			if(withMutexYes) mUnlock();
			return null;
		}
		if(_su2.getString(idx, out _v2) == false){
			if(withMutexYes) mUnlock();
			return null;
		}
		string _v3;
		if(_su3.getString(idx, out _v3) == false){
			if(withMutexYes) mUnlock();
			return null;
		}
		if(deleteYes == true){
			_su0.delete(idx);
			_su1.delete(idx);
			_su2.delete(idx);
			_su3.delete(idx);
		}
		if(withMutexYes) mUnlock();
		string[] vs = new string[4];
		vs[0] = v0;
		vs[1] = _v1;
		vs[2] = _v2;
		vs[3] = _v3;
		return vs;
	}
	/// <summary>
	/// All four deletes run even after one fails; the result is false if any of them failed.
	/// </summary>
	public bool delete_wM(int idx){
		bool bl = true;
		mLock();
		if(_su0.delete(idx) == false) bl = false;
		if(_su1.delete(idx) == false) bl = false;
		if(_su2.delete(idx) == false) bl = false;
		if(_su3.delete(idx) == false) bl = false;
		mUnlock();
		return bl;
	}
	public bool delete_nM(int idx){
		bool bl = true;
		if(_su0.delete(idx) == false)  bl = false;
		if(_su1.delete(idx) == false)  bl = false;
		if(_su2.delete(idx) == false)  bl = false;
		if(_su3.delete(idx) == false)  bl = false;
		return bl;
	}

	/// <summary>
	/// deleteOne_ssC on column 0 returns the removed index, or a negative value; only a
	/// non-negative index is cleared from the other three columns.
	/// </summary>
	public int deleteOne_nM(string v0_str){
		int	tp = _su0.deleteOne_ssC(v0_str);
		if(tp >= 0){ _su1.delete(tp); _su2.delete(tp); _su3.delete(tp); }
		return tp;
	}
	/// <summary>
	/// Column 0 decides which indices go, and the same index array is then removed from the other
	/// columns. No lock is taken.
	/// </summary>
	public int[]	deleteLines(int lines){
		int[]	idx = Su0.deleteLines(lines);
		int dmp=0;
		Su1.deleteLines(idx, ref dmp);
		Su2.deleteLines(idx, ref dmp);
		Su3.deleteLines(idx, ref dmp);
		return idx;
	}
	public StringUtil	duplicate_V0_wM(){
		StringUtil su;
		mLock();
		su = _su0.duplicate();
		mUnlock();
		return su;
	}
	public StringUtil	duplicate_V1_wM(){
		StringUtil su;
		mLock();
		su = _su1.duplicate();
		mUnlock();
		return su;
	}
	public StringUtil	duplicate_V2_wM(){
		StringUtil su;
		mLock();
		su = _su2.duplicate();
		mUnlock();
		return su;
	}
	public StringUtil	duplicate_V3_wM(){
		StringUtil su;
		mLock();
		su = _su3.duplicate();
		mUnlock();
		return su;
	}
	/// <summary>
	/// Counts entries in column 0 only, which can differ from the other columns if they fall out of
	/// step.
	/// </summary>
	public int Length{
		get{ return _su0.Length; }
	}
	public int Length_wM(){
		mLock();
		int ln = _su0.Length;
		mUnlock();
		return ln;
	}
	public bool isV1member_noM(string str){
		if(_su1.getIndex(str) == _su1.NullIndex) return false;
		return true;
	}

	/// <summary>
	/// Returns null instead of an empty array when column 0 has no members or the collect call
	/// fails.
	/// </summary>
	public string[] collectV0_noM(){
		int[]	idxs = null;
		string[] buf = null;
		int	dmp=0;
		bool bl = _su0.collectIndexAndMembers(ref idxs, ref buf, ref dmp);
		if(bl == false) return null;
		if(dmp < 1) return null; 
		return buf;
	}
	/// <summary>
	/// Renumbers column 0 from 0 and applies the same old-to-new index map to columns 1 to 3 so
	/// rows stay aligned. Returns the number of remapped indices, or 0 if the key column's
	/// renumbering returns a negative value.
	/// </summary>
	public int	reNumber(){
		int[]	old_idx = null, new_idx = null;
		if(_su0.reNumber(0, ref old_idx, ref new_idx) < 0) return 0;
		_su1.changeIndexs(old_idx, new_idx);
		_su2.changeIndexs(old_idx, new_idx);
		_su3.changeIndexs(old_idx, new_idx);
		return old_idx.Length;
	}
	public void	swapIndex(int idx0, int idx1){
		_su0.swapIndex(idx0, idx1);
		_su1.swapIndex(idx0, idx1);
		_su2.swapIndex(idx0, idx1);
		_su3.swapIndex(idx0, idx1);
	}
	/// <summary>
	/// Builds a table named obj_name with one column per row key and a single data row holding each
	/// v1. For rows ("host","a") and ("port","80") the table has columns host and port and one row
	/// a, 80. A key repeated across rows makes DataTable throw on the second Columns.Add.
	/// </summary>
	public DataSet	get_DataSet(string obj_name){
		int	n;
		string[] vs = null;
		DataSet	ds = new DataSet();
		ds.Namespace = _Namespace;
		ds.DataSetName = _DataSetName;
		DataTable	dt = ds.Tables.Add(obj_name);
		// The snapshot is drained by getTop_nM(true), so this instance keeps all its rows.
		SSSutil	TmpSSS = this.duplicate();
		int	ln = TmpSSS.Length;
		string[]	str0 = new string[ln];
		string[]	str1 = new string[ln];
		string[]	str2 = new string[ln];
		n = 0;
		for(;n<ln; n++){
			int idx = -1;
			vs = TmpSSS.getTop_nM(true, ref idx);
			// Stops early if a row is incomplete in some column; only the rows read before that
			// are exported.
			if(idx == -1 || vs == null) break;
			str0[n] = vs[0];
			str1[n] = vs[1];
			str2[n] = vs[2];
		}
		ln = n;
		n = 0;
		for(;n<ln; n++){
			log("[get_DataSet] Add Columns \"" + str0[n] + "\" ");
			dt.Columns.Add(str0[n]);
		}
		DataRow	dr = dt.NewRow();
		n = 0;
		for(;n<ln; n++){
			log("[get_DataSet] Add dRow[" + str0[n] + "] \"" + str1[n] + "\" ");
			dr[str0[n]] = str1[n];
		}
		dt.Rows.Add(dr);
		return	ds;	
	}
	/// <summary>
	/// Any exception, including from the data set build, is logged and reported as false; the
	/// stream is closed on that path as well.
	/// </summary>
	public bool	writeXml(string fname, bool convYes, string encType, string obj_name){
		// With convYes, the file name first goes through KjLog.convert_Keywords. Any existing file
		// is deleted, then recreated, and written with 2-space indentation in the encoding chosen
		// by TextEnc.getEncoding.
		bool	bl = false;
		if(convYes == true) fname = KjLog.convert_Keywords(fname);
		System.IO.FileStream 	st = null;
		try{
			DataSet	ds = get_DataSet(obj_name);
			KjFile.Delete(fname);
			st = new System.IO.FileStream(fname, System.IO.FileMode.Create);
			System.Text.Encoding	enc = TextEnc.getEncoding(ref encType);
			System.Xml.XmlTextWriter w = new System.Xml.XmlTextWriter(st, enc);
			w.Formatting = Formatting.Indented;
			w.IndentChar = ' ';
			w.Indentation = 2;
			w.WriteStartDocument();
			w.WriteComment("sssUtil writeXml() method");
			ds.WriteXml(w);
			w.Close();
			ds.Dispose();
			bl = true;
		}catch(Exception e0){
			eLog("[writeXml] Error. ", e0);
		}finally{
			if(st != null) st.Close();
		}
		return bl;
	}
	/// <summary>
	/// Writes to the log passed in, not to _log. Reading stops at the first incomplete row of the
	/// snapshot, and the End line shows the index returned by that last getTop.
	/// </summary>
	public void	dump(DbgLog log){
		int	idx;
		if(log == null) return;
		SSSutil	tmp_sss = this.duplicate();
		while(true){
			idx = -1;
			string[]	vs = tmp_sss.getTop_nM(true, ref idx); 
			if(vs == null || idx < 0) break;
			try{
				log.wLog("[dump][" + idx + "] v0=\"" + vs[0] + "\"  v1=\"" + vs[1] + "\"  v2=\"" + vs[2] + "\"  v3=\"" + vs[3] + "\" ");
			}catch(Exception){}
		}
		log.wLog("[dump][" + idx + "] End");
	}
	/// <summary>
	/// The StringUtil created first is replaced by collectMembers' result, which may be null.
	/// </summary>
	public StringUtil	collectMembersByV1_nM(string v1_str){
		StringUtil	dmp = new StringUtil(null, 0);
		dmp = _su1.collectMembers(v1_str);
		return dmp;
	}
	public int	getIndex_MAX_nM(int minValue, int ignoreAEvalue){
		int	ln = _su0.getIndex_MAX(minValue, ignoreAEvalue);
		return ln;
	}
	/// <summary>
	/// selec picks the column searched for str (0 to 3, otherwise null). Each collected index is
	/// popped, its full row is read with get_nM, and incomplete rows are skipped. The copy assigns
	/// fresh indices through put_nM; null is returned when no row was copied.
	/// </summary>
	public SSSutil	collectMembers_nM(int selec, string str){
		string[] vs = null;
		StringUtil strs = new StringUtil(null, 0);
		switch(selec){
		case 0:
			strs = _su0.collectMembers(str);
			if(strs == null) return null;
			break;
		case 1:
			strs = _su1.collectMembers(str);
			if(strs == null) return null;
			break;
		case 2:
			strs = _su2.collectMembers(str);
			if(strs == null) return null;
			break;
		case 3:
			strs = _su3.collectMembers(str);
			if(strs == null) return null;
			break;
		default:
			return null;
		}
		SSSutil	ssse = new SSSutil();
		while(strs != null){
			int idx = strs.getTopIndex(true);
			if(idx == strs.NullIndex) break;
			vs = get_nM(idx);
			if(vs != null)
				ssse.put_nM(vs[0], vs[1], vs[2], vs[3]);
		}
		if(ssse.Length < 1) return null;
		return ssse;
	}
	/// <summary>
	/// Same as collectMembers_nM, but each row is stored under its original index through putNS_nM,
	/// so indices in the result match this instance.
	/// </summary>
	public SSSutil	collectMembersNS_noM(int selec, string str){
		string[] vs = null;
		StringUtil strs = new StringUtil(null, 0);
		switch(selec){
		case 0:
			strs = _su0.collectMembers(str);
			if(strs == null) return null;
			break;
		case 1:
			strs = _su1.collectMembers(str);
			if(strs == null) return null;
			break;
		case 2:
			strs = _su2.collectMembers(str);
			if(strs == null) return null;
			break;
		case 3:
			strs = _su3.collectMembers(str);
			if(strs == null) return null;
			break;
		default:
			return null;
		}
		SSSutil	ssse = new SSSutil();
		while(strs != null){
			int idx = strs.getTopIndex(true);
			if(idx == strs.NullIndex) break;
			vs = get_nM(idx);
			if(vs != null)
				ssse.putNS_nM(idx, vs[0], vs[1], vs[2], vs[3]);
		}
		if(ssse.Length < 1) return null;
		return ssse;
	}
}
}
