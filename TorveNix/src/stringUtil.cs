/*
 * Keeps an ordered list of text lines in a doubly linked chain of fixed 32-slot pages, each line
 * tagged with an integer index. The root page holds the shared state (line count, start and
 * not-found indexes, separator, logger, lock and last-page pointer), and every page reaches it
 * through _base. Most operations recurse: a page scans its own slots in bit order using the
 * _regFlag occupancy mask, then passes the same call to _next, so results follow page and slot
 * order, not index order. put fills the first free slot, add appends after the last used slot of
 * the tail page, and deletes clear the bit, lower the shared count and may unlink an emptied
 * non-root page. Several searches prepare their key only on the root, so callers should start
 * there; most _wM and _wL methods wrap the unlocked form in the root lock.
 */
using System ;
using System.Text ;

namespace TorveNix {
public partial class StringUtil
{
	/// <summary>
	/// Fixed page capacity: one bit per slot in _regFlag (a uint), so this must stay at 32 or the
	/// bit masks stop covering every slot.
	/// </summary>
	const int _membNum     = 32 ;
	/// <summary>
	/// Bit of slot 31, the last slot; __add tests it to decide whether this page can still take an
	/// appended line.
	/// </summary>
	const uint _lastFlag   = 0x80000000  ;
	/// <summary>
	/// All 32 occupancy bits set: the page is full and _put moves on to the next page.
	/// </summary>
	const uint _fullFlag   = 0xFFFFFFFF  ;

	/// <summary>
	/// Every page returns the root's lock object, so locking through any page of a chain serializes
	/// with the others.
	/// </summary>
	public object SyncRoot { get {
		return _base._syncRoot ;
	}}

	/// <summary>
	/// Slot texts. A slot may hold null and still count as occupied; occupancy is decided by
	/// _regFlag alone.
	/// </summary>
	private string [] _members ;
	/// <summary>
	/// Index number of each slot. Numbers need not be unique or ordered; several lookups return the
	/// first slot that matches.
	/// </summary>
	private int []    _numb ;


	/// <summary>
	/// Forward and backward links of the page chain. The root's _prev is null and every follow-on
	/// page's is not, which many methods test to tell whether they run on the root.
	/// </summary>
	private StringUtil _next ;
	private StringUtil _prev ;
	/// <summary>
	/// Reads and writes go to the root, so any page sees the same last page.
	/// </summary>
	private StringUtil Tail { // ページリンクの最後のページを識別するシンボル
		get { return _base._tail ; }
		set { _base._tail = value ; }
	}
	/// <summary>
	/// Bit i set means slot i is in use. Deleting clears the bit and nulls the text, leaving a hole
	/// that _put can fill later.
	/// </summary>
	private uint       _regFlag ;
	/// <summary>
	/// Root page of the chain; it owns the length, separator, log, lock, tail and index bounds for
	/// the whole list.
	/// </summary>
	private StringUtil _base ;
	/// <summary>
	/// 1-based page number. A page position (int[2]) keeps this number and is matched against _page
	/// by equality, not by chain order.
	/// </summary>
	private int        _page ;
	/// <summary>
	/// Set at creation to the previous page's number plus one; unlinking a page does not renumber
	/// the ones after it.
	/// </summary>
	public  int get_page() { return _page ; }

	/// <summary>
	/// Next index that put/add use when no index is given. On non-root pages it is set but never
	/// read, because the public put/add calls run on the page they are called on.
	/// </summary>
	private int _regSeqNumber ;

	/// <summary>
	/// Reads and writes the root's logger, so setting it through any page turns logging on for the
	/// whole chain; log() writes nothing while it is null.
	/// </summary>
	public DbgLog Log {
		get { return _base.__log ; }
		set {        _base.__log = value ; }
	}

	/// <summary>
	/// Length taken under the shared lock.
	/// </summary>
	public int Length_wM() {
		lock( SyncRoot ) { // LockTarget
		return Length ;
		}
	}

	/// <summary>
	/// Index of the first line; also the NullIndex + 1 that count(int) and reNumber reset.
	/// </summary>
	private int  __start_index ; // built時の start_index，この値は変更してはならない
	/// <summary>
	/// Only the root's copy is used, through Log.
	/// </summary>
	private DbgLog     __log         ;
	/// <summary>
	/// Value the search methods return for "not found". It is always read from the root, so every
	/// page answers with the same sentinel.
	/// </summary>
	private int        __nullIndex   ; // StartIndex-1, ルート以外は常に -1
	/// <summary>
	/// Key/value separator used by getValue*, getConfigLine and getMultiLine; only the root's copy
	/// is read, through Separator.
	/// </summary>
	private string     __separator   ;
	/// <summary>
	/// Shared line count; follow-on pages hold -1 here, and Length reads only the root's value.
	/// </summary>
	private int        __length      ;
	/// <summary>
	/// Last page of the chain, meaningful on the root only; the follow-on constructor and
	/// deleteThisPageIfVoid keep it up to date.
	/// </summary>
	private StringUtil _tail         ;
	/// <summary>
	/// One lock object per root; a list made with the copy constructor gets its own, so it never
	/// shares a lock with its source.
	/// </summary>
	private object     _syncRoot     ;
	/// <summary>
	/// Per-thread set of config keys that getConfigLine is expanding at the moment; a key already
	/// listed makes a nested call return its default, which stops a cycle of &lt;INS@...&gt;
	/// references from recursing without end.
	/// </summary>
	[ThreadStatic] private static StringUtil _cfgInsKeys ;
	/// <summary>
	/// Line count for the whole chain, held only by the root; every insert and delete on any page
	/// updates _base.__length.
	/// </summary>
	public int Length   { get { return _base.__length ; }}

	/// <summary>
	/// Read-only access to the next page; the chain links are changed only inside the class.
	/// </summary>
	public StringUtil get_next() { // set は存在しない
		return _next ;
	}


	/// <summary>
	/// Not-found sentinel for the whole chain. Compare results with this and not with -1, since it
	/// moves when the start index changes.
	/// </summary>
	public int NullIndex   { get {
		return _base.__nullIndex ;
	}}

	/// <summary>
	/// First index that put and add hand out on a fresh root; count(int) and reNumber move it.
	/// </summary>
	public int StartIndex   { get {
		return _base.__start_index ;
	}}

	// カウンタリセットをしてclone
	public StringUtil( StringUtil copy_ ) {
		// Builds an empty root that copies the settings of copy_ but none of its lines; duplicate
		// fills it afterwards through copyInto.
		if (copy_ == null) { // null: a new list, as (null, 0)
			copy_ = new StringUtil( null, 0 ) ;
		}
		_members     = new string[ _membNum ] ;
		_numb        = new int[ _membNum ] ;
		_next        = null ;
		_prev        = null ;
		_regFlag     = 0 ;

		// The copy is a page-1 root whatever page copy_ is, so it never joins the source chain.
		_base 		= this ;
		_page       = 1 ;
		
		// StartIndex, NullIndex, Log and Separator are read through copy_'s root, so copying from
		// any page gives the same settings.
		__start_index    = copy_.StartIndex ;
		__log            = copy_.Log ;
		// The sequence number is read from copy_ itself rather than its root, so it is the list's
		// next number only when copy_ is the root.
		_regSeqNumber    = copy_._regSeqNumber ;
		__nullIndex      = copy_.NullIndex ;
		__separator      = copy_.Separator ;
		// No lines are copied here; the count starts at zero and grows as copyInto adds them.
		__length         = 0 ;
		_tail     		= this ;
		_syncRoot        = new Object() ;
	}

	// StartとNullIndex return値を明示して、必要に応じて再カウント
	public StringUtil(StringUtil prev,int startIndex) {
		// With prev null this builds a root whose first index is startIndex and whose not-found
		// value is startIndex-1 (start 0 gives NullIndex -1, start 1 gives 0). With prev set it
		// builds a follow-on page that shares prev's root, and startIndex is ignored.
		_members   = new string[_membNum] ;
		_numb      = new int[_membNum] ;
		_next      = null ;
		_prev      = prev ;
		_regFlag   = 0 ;


		if ( prev == null ) { // 最初のページ初期化なら
			_base          = this ;
			_page          = 1 ;

			__start_index     = startIndex ;
			__log             = null ;
			// The first put or add without an index on this root returns startIndex.
			_regSeqNumber     = startIndex ;
			__nullIndex       = startIndex-1 ;
			// Default separator for "key:value" lines; the Separator setter falls back to the same
			// value.
			__separator       = ":";
			__length          = 0 ;
			_tail             = this ;
			_syncRoot         = new Object() ;
		}
		else { // ページ新設
			// A follow-on page takes its shared state from the root; its own __length, separator
			// and lock are placeholders that are never read, because the properties always go
			// through _base.
			_base   = prev._base ;
			// One more than prev, so the third page of a fresh chain is page 3.
			_page    = prev.get_page()+1 ;
			__start_index     = prev.NullIndex ;
			__log             = null ;
			_regSeqNumber     = prev.NullIndex ;
			__nullIndex       = prev.NullIndex ;
			__separator       = null ;
			__length          = -1 ;
			_tail             = null ;
			_syncRoot        = null ;
			
			// Registers this page as the chain's last page. The caller still has to set
			// prev._next.
			Tail    = this ;
		}
	}



	// ページ表示プレフィックス
	private void log( string str ) {
		// Messages carry the page number so lines from a recursive walk can be told apart.
		if (Log == null) {
			return ;
		}
		Log.wLog( "[Sutil p="+_page+"]" + str ) ;
	}


	// 指定index で保存．存在していたら上書き
	public bool putNS_wM(int id,string str) {
		// _put never checks whether id is already present, so repeating an id yields two lines
		// with that index; only the indexer setter replaces first.
		return _putNS(id,str,true) ;
	}
	/// <summary>
	/// Unlocked form; the caller must hold SyncRoot if other threads use the list.
	/// </summary>
	public bool putNS(int id,string str) {
		return _putNS(id,str,false) ;
	}
	/// <summary>
	/// Always returns true; nothing in _put can report a failure.
	/// </summary>
	private bool _putNS(int id,string str,bool mutexYes ) {
		// Both branches run the same _put; mutexYes only decides whether the root lock is held.
		if (mutexYes == true) {
			lock( SyncRoot ) { // LockTarget
			_put(	 str, id ) ;
			}
		}
		else {
			_put(	 str, id ) ;
		}
		return true ;
	}
	
	// index 無指定. 次ページへのリンク発生時は _put() の挙動にて自動．
	public int put_wM( string str ) {
		// The sequence number is read and advanced inside the lock, so concurrent put_wM calls
		// never hand out the same index.
		lock( SyncRoot ) { // LockTarget
		int rt = _put(	 str, _regSeqNumber ) ;
		_regSeqNumber++ ;
		return rt ;
		}
	}
	/// <summary>
	/// Decodes bytes in the named encoding and stores the text; -1 seems to mean "whole array", as
	/// opposed to the datSz overload.
	/// </summary>
	public int put_byByte(string encType,byte[] dat) {
		string uni_str = ByteConv.other2Uni( encType, dat, -1 ) ;
		// The decoded text goes through put, so it takes the next sequence number.
		return put( uni_str ) ;
	}
	public int put_byByte( string encType, byte[] dat , int datSz ) {
		string uni_str = ByteConv.other2Uni( encType, dat , datSz ) ;
		return put( uni_str ) ;
	}

	/// <summary>
	/// Takes the next sequence number and advances it. Not locked; use put_wM when other threads
	/// share the list.
	/// </summary>
	public int put( string str ) {
		int rt = _put(	 str, _regSeqNumber ) ;
		// The number advances even when _put fills a hole on an earlier page, so indexes follow
		// call order rather than position in the chain.
		_regSeqNumber++ ;
		return rt ;
	}

	// 指定 index で保存
	// locked.
	private int _put( string str,int index ) {
		// ﾍﾟｰｼﾞが満杯なら，次へ
		if (_regFlag == _fullFlag) {
			// On a full page the line moves to the next page, created here when this is the last
			// one; holes left by deletes on later pages are therefore filled before a new page is
			// made.
			if (_next==null) { // 次ページが無いなら作る
				// The new page is created with startIndex -1; follow-on pages ignore it and take
				// their index bounds from prev.
				_next = new StringUtil( this, -1) ;
				return _next._put( str, index ) ;
			}
			return _next._put( str, index ) ;
		}

		// 空表示が有ったら空表示に格納
		uint cur_bit   = 0x01 ;
		int  i    = 0 ;
		for( ; i<_membNum ; i++ ) {
			if ((int)(_regFlag & cur_bit) == 0) {
				return _put_inThisPage(cur_bit,i,index,str) ;
			}
			cur_bit <<= 1 ;
		}

		// Only reachable if _regFlag is not full yet no bit is clear, which 32 slots and a uint
		// exclude.
		log("[?][_put] 通らない筈のルートなんだが? index="+index) ;

		if (_next==null) { // 次ページが無いなら作る
			_next = new StringUtil( this, -1 ) ;
		}
		// 次ページ
		return _next._put(	 str, index )  ;
	}

	// 指定ページの登録      cur_bit == (1<<ofIndex)
	private int _put_inThisPage( uint cur_bit,int ofIndex,int index,string str ) {
		// Callers must pass cur_bit equal to 1 << ofIndex for a clear slot; the mask and the two
		// arrays are updated separately and must stay in step.
		_regFlag   |= cur_bit ;
		_members[ofIndex]   = str ;
		_numb[ofIndex]   = index ;
		// Count lives on the root, whichever page stores the line.
		_base.__length++ ;

		// Returns the stored index; _put and __add pass it straight back to the caller.
		return _numb[ofIndex] ;
	}
	/// <summary>
	/// Raw occupancy mask of this page only, not of the chain.
	/// </summary>
	private uint get_regFlag() {
		return _regFlag ;
	}

	// 最後ページの最後から append(), 次ページが在ったら新規ページ追加.
	// 指定 index. 次ページへのリンク発生時も自動
	public int add_wM( string str ) {
		lock( SyncRoot ) { // LockTarget
		// Tail is read through the root inside the lock, so the line lands on the current last
		// page even if another locked call has just added or removed one.
		int rt =  Tail.__add( _regSeqNumber, str ) ;
		_regSeqNumber++ ;
		return rt ;
		}
	}
	/// <summary>
	/// Appends with an index from the caller; the sequence number does not move.
	/// </summary>
	public int add_wM( int tIdx, string str ) {
		lock( SyncRoot ) { // LockTarget
		return Tail.__add( tIdx, str ) ;
		}
	}

	// 最後ページの最後から append(), 次ページが在ったら新規ページ追加.
	// 指定 index. 次ページへのリンク発生時も自動
	public int add( string str ) {
		// Unlike put, the line goes after the highest used slot of the tail page, so earlier holes
		// stay empty and the new line comes last in scan order.
		int rt =  Tail.__add( _regSeqNumber, str ) ;
		_regSeqNumber++ ;
		return rt ;
	}
	/// <summary>
	/// The caller's index is stored as given and may repeat an existing one.
	/// </summary>
	public int add( int tIdx, string str ) {
		return Tail.__add( tIdx, str ) ;
	}

	// add() の実動部   locked.
	private int __add( int tIdx, string str ) {
		// Runs on the tail page; the public add methods reach it through Tail.
		int rt ;
		// val starts at slot 31; when that slot is in use the page counts as full for appending
		// even if lower slots are free.
		uint val	= _lastFlag ;

		// ページが在る時
		if (  (_regFlag & val) != 0 ) { // 表示一杯でしたら次のページに
			// The new page becomes the tail through its constructor, so later adds land on it.
			_next = new StringUtil( this,-1 ) ;
			// The fresh page takes the line in slot 0 and, through its constructor, becomes the
			// tail.
			rt = _next._put_inThisPage( 0x01, 0,tIdx ,str ) ;
			return rt ;
		}
		else if ( _regFlag == 0  ) {
			rt = _put_inThisPage( 0x01, 0,tIdx,str ) ;
			return rt ;
		}

		// 登録済み表示の配列下位から，末尾を見つける
		int i	= _membNum-2 ;
		val >>= 1 ;
		for( ; i >= 0 ; i-- ) {
			if ( (_regFlag & val) != 0 ) {
				break ;
			}
			val >>= 1 ;
		}
		// The loop always stops at a used slot here, because _regFlag is nonzero and bit 31 is
		// clear.
		i++ ;
		// val tracks i, so it now marks the slot just above the last used one.
		val <<= 1 ;

		// 追加
		rt =  _put_inThisPage( val, i, tIdx,str ) ;
		return rt ;
	}
	
	// 前方一致部分列(tailedString)を指定して，該当ｲﾝﾃﾞｯｸｽを得る
	// 見つからなければ，インデックスエラー(NullIndex)
	public int get_tailedPartialString( string key_str,ref string det_str,bool deleteYes ) {
		// Finds a stored line that key_str ends with. Example: a stored "log" matches the key
		// "catalog".
		return getEndsWith( true,key_str, ref det_str, deleteYes  ) ;
	}
	
	// 後方一致(endsWith)を指定して，該当ｲﾝﾃﾞｯｸｽを得る
	// 見つからなければ，インデックスエラー(NullIndex)
	public int get_endsWith( string key_str,ref string det_str,bool deleteYes ) {
		// Finds a stored line that ends with key_str. Example: the key "log" matches a stored
		// "catalog".
		return getEndsWith( false, key_str, ref det_str, deleteYes  ) ;
	}

	// " 単語の後方一致を指定して，一致した文字列(それを含む文字列）とそのインデックスを得る                       
	public int getEndsWith( bool paramIsFull, string key_str ,ref string det_str,bool deleteYes ) {
		// Both forms use String.EndsWith(string) with no comparison type, which is
		// culture-sensitive. det_str gets the matched line and the return is its index; deleteYes
		// removes it. Only the root logs the request and turns away a null key.
		if (_prev==null) {
			log("[getEndsWith] searching str=\"" + key_str + "\" paramIsFull:"+paramIsFull ) ;
			if (key_str == null) {
				return NullIndex ;
			}
		}
		uint fl = 0x01 ;

		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			// Empty slots and null lines are skipped; the first hit in page and slot order wins.
			if ( ((_regFlag & fl)!=0) && (_members[ i ]!=null) ) {
				bool cond = false ;

				if (paramIsFull) {
					// A null key passed to a non-root page would throw here; the root turns a null
					// key away before it recurses.
					if (key_str.EndsWith( _members[ i ] )) cond = true ;
				} else {
					if (_members[ i ].EndsWith( key_str )) cond = true ;
				}

				if (cond) {
					log("[getEndsWith]  detected. str=\""+key_str+"\" totalIdx=" + _numb[ i ] ) ;
					det_str = _members[ i ] ;

					int  idx = _numb[ i ] ;
					// Deleting clears the slot, but it never drops an empty page from the chain.
					if (deleteYes) {
						_members[ i ] = null ;
						uint del = (~fl) ;
						_regFlag &= del ;
						_base.__length-- ;
					}
					return idx ;
				}
			}
		}

		// Every page that has a successor logs the miss after the recursion returns, so one failed
		// search can write several log lines.
		if (_next != null) {
			int rt =  _next.getEndsWith(paramIsFull, key_str,ref det_str,deleteYes) ;
			if (rt == NullIndex) {
				log("[getEndsWith] NOT found. str=\""+key_str+"\" ") ;
			}
			return rt ;
		}
		return NullIndex ;
	}

	// word後方一致を指定して，一致した文字列(付加)を得る
	public string get_endsWith( string str, bool deleteYes ) {
		// Returns the matched line instead of its index, or null on a miss; the match is an
		// ordinal end match through getIndex_cmp.
		int rtn ;
		string dst = null ;
		// mod starts as endsWith and delete is ORed in, so matching and removal happen in one
		// pass.
		cmpMode mod = cmpMode.endsWith ;
		if (deleteYes) {
			mod |= cmpMode.delete ;
		}
		rtn	= getIndex_cmp( str, mod, ref dst ) ;
		if ( rtn == NullIndex ) {
			return null ;
		}
		return dst ;
	}

	/// <summary>
	/// Returns the first line that starts with str (ordinal comparison), or null.
	/// </summary>
	public string get_startsWith( string str, bool deleteYes ) {
		int rtn ;
		string dst = null ; int[] prevPos = null ;
		cmpMode mod = cmpMode.startsWith ;
		if (deleteYes) {
			mod |= cmpMode.delete ;
		}
		// prevPos null makes getIndex_cmp start at the root's slot 0 and create the position array
		// itself.
		rtn	= getIndex_cmp( str, mod, ref prevPos, ref dst ) ;
		if ( rtn == NullIndex ) {
			return null ;
		}
		return dst ;
	}

	// キーワードが行頭にあると仮定して、その文字列を戻す．見つからなければ null
	public string get_startsWith_igC( string str,bool deleteYes,ref int[] prevPos ) {
		// prevPos carries the [page, slot] of the last hit, so calling again with the returned
		// value finds the next matching line after it; pass null to start at the top. Example: a
		// hit at page 1 slot 3 sets prevPos to {1, 3}, and the next call starts at slot 4.
		string dst = null ;
		cmpMode mod = cmpMode.startsWith_igC ;
		if (deleteYes) {
			mod |= cmpMode.delete ;
		}
		int rtn = getIndex_cmp( str, mod, ref prevPos,ref dst) ;
			
		if ( rtn == NullIndex ) {
			return null ;
		}
		return dst ;
	}
	
	/// <summary>
	/// Returns the index through tIdx; it equals NullIndex when nothing is found.
	/// </summary>
	public string get_startsWith_igC( string str,bool deleteYes,out int tIdx ) {
		string dst = null ;
		cmpMode mod = cmpMode.startsWith_igC ;
		if (deleteYes) {
			mod |= cmpMode.delete ;
		}
		// No position is passed, so the search starts at the root's first slot.
		tIdx     = getIndex_cmp( str, mod , ref dst) ;
			
		if ( tIdx == NullIndex ) {
			return null ;
		}
		return dst ;
	}
	
	public string get_startsWith_igC( string str,bool deleteYes = false ) {
		int tIdx ;
		// Default deleteYes is false, which makes this a read-only lookup.
		return get_startsWith_igC( str,deleteYes,out tIdx ) ;
	}
	
	// 両側一致の部分列を引数で指定して，対象の文字列とそのインデックスを特定する     locked.
	// 引数：参照渡しで，引きうけ文字列変数参照
	// 戻り値：テキスト行の中から，指定部分を見つけて，それのインデックスを返す．
	// 
	// noCaseYes 大文字小文字を区別しないか
	// skipSpTab 行頭の空白、タブを無視し、その後に一致を確認するかどうか

	private int get_BothSideWith_xxx( string strS,string strE, bool noCaseYes,bool skipSpTab,ref string dest_str ) {
		// Only the root lowers the tags, so the recursive calls below receive them already
		// lowered. A null tag is reported as a miss.
		if (_prev==null) {
			if (noCaseYes) {
				// ToLower throws on null; that case is reported as a miss.
				try {
					// 小文字化した比較文字に更新
					strS = strS.ToLower() ;
					strE = strE.ToLower() ;
				} catch {
					return NullIndex ;
				}
			}
		}
		
		uint fl  = 0x01 ;

				
		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			
			// With noCaseYes each line is lowered only for the comparison; the stored text stays
			// as it was and dest_str gets the original spelling.
			if ( ((_regFlag & fl)!=0) && (_members[ i ]!=null) ) {
				// noCaseYes の時は、小文字化した、置き換え
				string dest = null ;
				if (noCaseYes) {
					dest = _members[i].ToLower() ;
				} else {
					dest = _members[i] ;
				}

				if ( skipSpTab) {
					// Removes leading space, tab and full-width space. A line that becomes empty
					// is skipped.
					KjString kjs = new KjString( dest ) ;
					if (kjs.TrimStart( new char[] { ' ', '\t', '\u3000' } ) == false) {
						continue ;
					}
					dest = kjs.ToString() ;
				}

				// Both tests run on the same, possibly trimmed, text, so the tags may overlap.
				// Example: "<a>" starts with "<a" and ends with "a>".
				if ( dest.StartsWith( strS ) && dest.EndsWith( strE )) {
					// 通常一致文格納
					dest_str = _members[i] ;
					log("[get_BothSideWith_xxx]  detected. strS=\""+strS+"\" strE=\""+strE+"\" totalIdx=" + _numb[ i ] ) ;
					return _numb[ i ] ;
				}
			}
		}

		if (_next != null) {
			// strS and strE are passed on already lowered when noCaseYes.
			return _next.get_BothSideWith_xxx( strS,strE,noCaseYes,skipSpTab,ref dest_str ) ;
		}
		log("[get_BothSideWith_xxx] NOT found. strS=\""+strS+"\" strE=\""+strE+"\" " ) ;
		return NullIndex ;
	}
	
	
	// wC があるのは，名称と呼出し順を踏襲のため
	public int get_BothSideWith_wC( string strS,string strE,bool skipSpTab, ref string dest_str ) {
		// Case-sensitive form: noCaseYes is false.
		return get_BothSideWith_xxx( strS, strE, false, skipSpTab, ref dest_str ) ;
	}

	public int get_BothSideWith_igC( string strS,string strE,bool skipSpTab, ref string dest_str ) {
		// Case-insensitive form: the tags and each line are lowered before comparing.
		return get_BothSideWith_xxx( strS, strE, true, skipSpTab, ref dest_str ) ;
	}


	// 両側タグの順序を指定して，識別インデックスを得る．タグ内に条件文字が在ること
	public int getIndex_ByTag(
		string strS ,
		string strE ,
		string str  ,
		bool   igCaseTag ,
		bool   igCaseCon
	) {
		// A null str gives NullIndex at once. With igCaseTag the tags are lowered on the root, and
		// a null tag would throw there.
		if (_prev==null) {
			if (str == null) {
				return NullIndex ;
			}
			if (igCaseTag) {
				strS = strS.ToLower() ;
				strE = strE.ToLower() ;
			}
			if (igCaseCon) {
				// 条件も一応小文字にしておくか．
				str = str.ToLower() ;
			}
		}

		uint fl		= 0x01 ;

		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( ((_regFlag & fl)!=0) && (_members[ i ]!=null) ) {

				string dest ;

				if (igCaseTag) {
					dest = _members[ i ].ToLower() ;
				} else {
					dest = _members[ i ] ;
				}

				// 探す
				int sIdx = dest.IndexOf( strS ) ;
				if ( sIdx < 0) {
					continue ;
				}

				// The end tag is looked up from position 0, so an end tag placed before the start
				// tag makes eIdx <= sIdx and the line is skipped.
				int eIdx = dest.IndexOf( strE ) ;
				if ( eIdx < 0 ) {
					continue ;
				}
				// sIdx now points past the start tag, so eIdx equal to it means empty content,
				// which is skipped.
				sIdx += strS.Length ;
				if (eIdx <= sIdx) {
					continue ;
				}

				// The cut is taken from the original line using offsets found in the lowered copy.
				// This holds because ToLower keeps the length for the usual characters.
				string ext = _members[ i ].Substring( sIdx, eIdx-sIdx ) ;
				if (ext == null) {
					continue ;
				}
				if (igCaseCon) {
					ext = ext.ToLower() ;
				}

				// String.Equals(string) is ordinal and case-sensitive, so with igCaseCon both
				// sides were lowered first.
				if (str.Equals( ext ) == false) {
					continue ;
				}

				log("[getIndex_ByTag]  detected. strS=\""+strS+"\" strE=\""+strE+"\" totalIdx=" + _numb[ i ] ) ;
				return _numb[ i ] ;
			}
		}

		if (_next != null) {
			return _next.getIndex_ByTag( strS, strE, str, igCaseTag, igCaseCon ) ;
		}
		log("[getIndex_ByTag] NOT found. strS=\""+strS+"\" strE=\""+strE+"\" " ) ;
		return NullIndex ;
	}


	// 両側タグで挟まれた文字を置き換える
	public int replace_byTag_igC(
		string strS ,
		string strE ,
		string new_str
	) {
		// Replaces the content between the first start and end tag of the first line holding both,
		// finding the tags case-insensitively; the text around them is kept in its original case.
		return _replace_byTag( NullIndex, strS, strE, new_str, true, null ) ;
	}
	public int replace_byTag_ssC(
		string strS ,
		string strE ,
		string new_str
	) {
		// Case-sensitive form with no skip and no append.
		return _replace_byTag( NullIndex, strS, strE, new_str, false, null ) ;
	}
	public int replace_byTag_ssC(
		int skipIdx ,
		string strS ,
		string strE ,
		string new_str,
		string addMode
	) {
		// Passes skipIdx and addMode through; Xml_addValueNext and Xml_addValue use this form.
		return _replace_byTag( skipIdx, strS, strE, new_str, false, addMode ) ;
	}
	
	/// <summary>
	/// skipIdx: slots are passed over until the one whose index equals skipIdx, and matching starts
	/// after it. addMode: if not null, the old content is kept and addMode + new_str is appended to
	/// it.
	/// </summary>
	private int _replace_byTag(
		int skipIdx ,
		string strS ,
		string strE ,
		string new_str,
		bool igCaseTag ,
		string addMode
	) {
		// A null new_str gives NullIndex before any search; the tags are lowered once on the root.
		if (_prev==null) {
			if (new_str == null) {
				return NullIndex ;
			}
			if (igCaseTag) {
				strS = strS.ToLower() ;
				strE = strE.ToLower() ;
			}
		}

		uint fl		= 0x01 ;

		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ((_regFlag & fl) == 0) {
				continue ;
			}
			if (skipIdx != NullIndex) {
				if (_numb[i] == skipIdx ) {
					// Once the skip target is passed, skipIdx becomes NullIndex and is carried on
					// to later pages.
					skipIdx = NullIndex ;
				}
				continue ;
			}
			if (_members[ i ]!=null) {
				string dest ;
				if (igCaseTag) {
					dest = _members[ i ].ToLower() ;
				} else {
					dest = _members[ i ] ;
				}

				// 探す
				int sIdx = dest.IndexOf( strS ) ;
				if ( sIdx < 0) {
					continue ;
				}
				// sIdx moves past the start tag, and the end tag is searched for from there.
				sIdx += strS.Length ;

				// The end tag is searched from just after the start tag, unlike getIndex_ByTag.
				int eIdx = dest.IndexOf( strE ,sIdx ) ;
				if ( eIdx < 0 || eIdx < sIdx) {
					continue ;
				}

				// src_head ends with the start tag and src_tail begins with the end tag, so both
				// tags survive. Example: "<v>a</v>" with new_str "b" becomes "<v>b</v>".
				string src_head = _members[i].Substring( 0, sIdx ) ;
				string src_tail = _members[i].Substring( eIdx, _members[i].Length - eIdx ) ;

				// Runs at most once: it returns right away or breaks out, and breaks only when the
				// content is empty, so an empty element is simply replaced.
				while (addMode != null) {
					int wsLng = eIdx-sIdx ;
					if (wsLng < 1) break ;

					string str = _members[i].Substring( sIdx, eIdx-sIdx ) ;
					// Example with addMode ",": "<v>a</v>" and new_str "b" become "<v>a,b</v>".
					_members[i] = src_head + str + addMode + new_str + src_tail ;
					
					log("[replace_byTag]  addMode. tIdx=" + _numb[i] + " \"" + _members[i] + "\"" ) ;
					return _numb[ i ] ;
				}
				
				_members[i] = src_head + new_str + src_tail ;
				log("[replace_byTag]  replaced. tIdx=" + _numb[i] + " \"" + _members[i] + "\"" ) ;
				return _numb[ i ] ;
			}
		}

		if (_next != null) {
			return _next._replace_byTag( skipIdx, strS, strE, new_str, igCaseTag, addMode ) ;
		}
		log("[replace_byTag] NOT found. strS=\""+strS+"\" strE=\""+strE+"\" " ) ;
		return NullIndex ;
	}

	// locked.
	// 引数を付けない版　呼び出しを簡便化させる
	// " 単語比較 -- 前方一致 / 後方一致 / 包含
	public int getIndex_cmp( string str, cmpMode mode ) {
		// Searches from the top with no position feedback; the matched line is discarded.
		int[] prevPos = null ;
		string desti  = null ;
		return getIndex_cmp( str, mode , ref prevPos, ref desti ) ;
	}
	public int getIndex_cmp(string str,cmpMode mode,ref string desti) {
		// Same search, with desti set to the matched line.
		int[] prevPos =  null ;
		return getIndex_cmp( str, mode , ref prevPos, ref desti ) ;
	}

	// " 検索開始位置を指定して，一致した文字列を抽出して，IndexのKeyも返す
	// " prevPos : 引け渡し前置ページ・index.  null なら一番頭から
	public int getIndex_cmp(string str,cmpMode mode,ref int[] prevPos, ref string desti) {
		// On the root a null str gives NullIndex, and a missing prevPos becomes {1, -1}, meaning
		// page 1 before slot 0. On later pages a null prevPos means start at slot 0.
		if (_prev==null) {
			if (str == null) {
				return NullIndex ;
			}
			// Lowering is harmless when the comparison below is OrdinalIgnoreCase; with ordinal
			// matching it would make upper-case text miss.
			if ((mode & cmpMode.ignoreCase) == cmpMode.ignoreCase) {
				// 小文字化した比較文字に更新
				try {
					str = str.ToLower() ;
				} catch {
				}
			}

			// 以下，前置ページ未初期化判定
			if (prevPos == null) {
				prevPos    = new int[2] ;
				prevPos[0] = _page ;
				prevPos[1] = -1 ;
			}
		}

		// 有効な情報が引け渡されてきていたら，別のページからコールされた筈
		if (prevPos != null) { // 無効な，ゼロレングスの値チェックは無し
			// Finds the page named in prevPos by walking forward. The call must start at the root
			// or at a page before that position.
			if (prevPos[0] != _page) {
				if (_next != null) {
					return _next.getIndex_cmp( str, mode ,ref prevPos,ref desti ) ;
				}
				// おかしなことになる．
				return NullIndex ;
			}
		}
		
		// 引渡しの情報が有効だったら，次へ
		int j = 0 ;
		//=================================
		if (prevPos != null) {
			// Starts one slot after the previous hit; -1 means slot 0.
			j = prevPos[1]+1 ;
		}


		StringComparison sc = StringComparison.Ordinal ;
		if ((mode & cmpMode.ignoreCase) == cmpMode.ignoreCase) {
			sc = StringComparison.OrdinalIgnoreCase ;
		}

		// ここから有効
		uint fl		= 0x01 ;
		// fl is moved to slot j so bit and slot stay in step. After a hit in slot 31, j is 32, the
		// shift wraps, and the loop below does not run.
		if (j != 0) {
			fl <<= j ;
		}

		// 有効情報を探す
		for( int i=j ; i<_membNum ; i++,fl <<= 1 ) {
			if ( ((_regFlag & fl)!=0 && _members[ i ]!=null) == false) {
				continue ;
			}

			// Only startsWith, endsWith and include are tested here, and each requested one must
			// pass. Example: startsWith|endsWith with "ab" matches "ab" and "abxab" but not "abx".
			int cmpRst = 0 ;
			//-----
			if (( mode & cmpMode.startsWith ) != 0) {
				if ( _members[ i ].StartsWith(str, sc ) == false) {
					continue ;
				}
				cmpRst ++ ;
			}
			if (( mode & cmpMode.endsWith ) != 0) {
				if ( _members[ i ].EndsWith(str, sc ) == false) {
					continue ;
				}
				cmpRst ++ ;
			}
			if (( mode & cmpMode.include ) != 0) {
				int ix = _members[ i ].IndexOf(str, sc ) ;
				if (ix < 0) {
					continue ;
				}
				cmpRst ++ ;
			}
			// Guards against a mode with no comparison bit (for example only ignoreCase): such a
			// mode matches nothing.
			if ( cmpRst < 1) {
				continue ;
			}
			//-----
			
			desti = _members[ i ] ;

			// The slot is cleared without unlinking an emptied page, so a prevPos pointing at it
			// stays usable.
			if ((mode & cmpMode.delete ) == cmpMode.delete ) {
				_members[ i ] = null ;
				uint delMask = (~fl) ;
				_regFlag &= delMask ;
				_base.__length-- ;
			}

			// return 値処理
			if (prevPos == null) {
				prevPos = new int[2] ;
			}
			// prevPos now names this hit, ready for the next call.
			prevPos[0] = _page ;
			prevPos[1] = i ;
			return _numb[ i ] ;
		}

		// 次を探す
		if (_next != null) {
			// Following pages are searched from their slot 0.
			prevPos = null ;
			return _next.getIndex_cmp( str, mode ,ref prevPos,ref desti ) ;
		}
		
		return NullIndex ;
	}
	
	// 指定ローカルindexの次の登録メンバーを取得する(NullIndexを返すかもしれない)
	public int fetchNext(ref int prevLocalIndex, ref string str, ref StringUtil checkedPage) {
		// Returns the next occupied slot after prevLocalIndex, from this page on, null lines
		// included. checkedPage and prevLocalIndex are set to the hit, so calling fetchNext on
		// checkedPage with them continues the walk; start with -1 on the root.
		prevLocalIndex = prevLocalIndex+1 ;

		int i ;
		uint fl		= 0x01 ;
		// Shifting a uint by 32 or more wraps modulo 32 in C#. With prevLocalIndex = 31 the loop
		// does not run, so this causes no wrong match.
		fl <<= prevLocalIndex ;

		// i starts at the slot after the previous one; with prevLocalIndex 31 it starts at 32 and
		// this page is done.
		for( i=prevLocalIndex ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ((_regFlag & fl ) == fl) {
				str = _members[ i ] ;
				checkedPage = this ;
				prevLocalIndex = i ;
				return _numb[ i ] ;
			}
		}

		if (_next != null) {
			// -1 makes the next page start at its slot 0.
			prevLocalIndex = -1 ;
			return _next.fetchNext( ref prevLocalIndex, ref str, ref checkedPage ) ;
		}
		// checkedPage becomes null at the end, which ends a caller loop that follows it.
		str = null ;
		checkedPage = null ;

		return NullIndex ;
	}

	// 1ページに保存できるメンバー数を戻す．固定(32)
	public int MembersPerPage {
		get { return _membNum ; }
	}

	// 基本は，tree構造を始めた人から，最後のページを示すオブジェクトを得たいときに使う
	public StringUtil LastPage {
		// Same page as Tail: the page where add appends and getTail starts.
		get { return _base._tail ; }
	}

	// 指定ローカルindexの前の登録メンバーを取得する(NullIndexを返すかもしれない)
	public int fetchPrev(ref int prevLocalIndex, ref string str, ref StringUtil checkedPage) {
		// Mirror of fetchNext going backward through _prev. Pass the slot after the start point,
		// for example 32 to begin at slot 31 of the tail page.
		prevLocalIndex = prevLocalIndex-1 ;

		int i ;
		uint fl		= _lastFlag ;

		// Moves the bit from slot 31 down to slot prevLocalIndex. Example: prevLocalIndex 5 gives
		// a shift of 26, i.e. 1<<5.
		int rshit = _membNum - prevLocalIndex -1 ;
		// Entering with 0 gives -1 here; the shift count 32 wraps to 0 and the loop does not run,
		// so the search moves to the previous page.
		fl >>= rshit ;

		for( i=prevLocalIndex ; i>=0 ; i--,fl >>= 1 ) {
			if ((_regFlag & fl ) == fl) {
				str = _members[i] ;
				checkedPage = this ;
				prevLocalIndex = i ;
				return _numb[ i ] ;
			}
		}

		//前ページ判定
		if (_prev != null) {
			// 32 makes the previous page start at its slot 31.
			prevLocalIndex = _membNum ;
			return _prev.fetchPrev( ref prevLocalIndex, ref str, ref checkedPage ) ;
		}

		str = null ;
		checkedPage = null ;
		return NullIndex ;
	}

	// 一行毎に行を取得する
	public int fetchNextLine(ref int[] pPos, out string str) {
		// Reads the line after pPos (a [page, slot] pair, null for the top) by copying one line
		// into a new list and taking its top; pPos moves onto that line. At the end pPos becomes
		// null and NullIndex is returned.
		str = null ;
		int rLines       = 1;
		StringUtil suF    = null;
		if ( fetchNextLines( ref rLines, ref suF, ref pPos ) ) {
			// suF is a fresh one-line list with the source's StartIndex, so its NullIndex matches
			// this list's.
			int tIdx  = suF.getTop( ref str , false );
			if ( tIdx == suF.NullIndex ) {
				pPos = null;
				return NullIndex;
			}
			return tIdx;
		}
		pPos = null;
		return NullIndex;
	}
	public string fetchNextLine(ref int[] pPos) {
		// Returns only the text. A stored null and the end of the list both give null, but only
		// the end resets pPos to null.
		int rLines       = 1;
		StringUtil suF    = null;
		if ( fetchNextLines( ref rLines, ref suF, ref pPos ) ) {
			string str = null;
			if ( suF.getTop( ref str , false ) == suF.NullIndex ) {
				pPos = null;
				return null;
			}
			return str;
		}
		pPos = null;
		return null;
	}
	/// <summary>
	/// Copies up to `lines` lines after pPos into a new list; the caller's pPos is left as it was.
	/// </summary>
	public StringUtil fetchNextLines( int lines, int[] pPos ) {
		int[]      cPos	 = null;				// checked pos
		StringUtil destPage = null;				// 取得内容を格納する新規ページ

		// 引け渡し前置ページ・indexを複製して使う
		if (pPos != null ) {
			cPos		 = new int[2] ;
			cPos[0]		 = pPos[0] ;
			cPos[1]		 = pPos[1] ;
		}
		// Called on the root, destPage is always made, so an empty list rather than null means
		// nothing was left after pPos.
		fetchNextLines( ref lines, ref destPage, ref cPos ) ;
		return destPage ;
	}
	// 有効
	public bool fetchNextLines( ref int lines, ref StringUtil desti, ref int[] prevPos ) {

		string mth = "[fetchLines]" ;
		if (_prev==null) {
			if (desti == null) {
				// The new root starts at this StartIndex, which keeps the NullIndex comparable
				// with the source list.
				desti	= new StringUtil(null,StartIndex) ;
			}
			if (prevPos == null) {
				prevPos    = new int[2] ;
				prevPos[0] = _page ;
				prevPos[1] = -1 ;
			}
			log(mth+" Enter.") ;
		}

		// lines below 1 copies nothing; on the root desti has already been made.
		if (lines <1) {
			return false ;
		}


		// 有効な情報が引け渡されてきていたら，別のページからコールされた筈
		if (prevPos != null) {
			// The starting page is found by number while walking forward, as in getIndex_cmp.
			if (prevPos[0] != _page) {
				if (_next != null) {
					return _next.fetchNextLines( ref lines, ref desti , ref prevPos ) ;
				}
				// おかしなことになる．
				return false ;
			}
		}


		// 引渡しの情報が有効だったら，次へ
		int j = 0 ;	//=================================
		if (prevPos != null) {
			j = prevPos[1]+1 ;
		}


		// ここから有効
		uint fl		= 0x01 ;
		if (j != 0) {
			fl <<= j ;
		}

		// 有効情報を探す
		for( int i=j ; i<_membNum ; i++,fl <<= 1 ) {
			if ((_regFlag & fl)!=0) {
				// Null lines count as lines and are copied as null.
				desti.putNS( _numb[i], _members[i] ) ;
				lines-- ;
				if (lines < 1) {
					prevPos    = new int[2] ;
					prevPos[0] = _page ;
					prevPos[1] = i ;
					return true ;
				}
			}
		}

		// 次ページパラメータ
		if (_next != null) {
			// Following pages start at slot 0.
			prevPos = null ;
			return _next.fetchNextLines( ref lines, ref desti, ref prevPos  ) ;
		}

		log(mth+" Reached to tail.") ;
		return false ;
	}




	// 項番付け(番号管理有り)
	// 指定された数値から連続して番号を振り直す．
	public int count( int numb ) {
		// Renumbers the occupied slots in scan order from numb and marks empty ones -1. On the
		// root it also moves StartIndex and NullIndex and sets the next sequence number. Example:
		// three lines and count(10) give 10, 11, 12, NullIndex 9, and the next put gets 13.
		if (_prev==null) {
			// 更新　一番最初の作成位置が変更。reNumber()や変更に利用する場合，この処理は必要
			__nullIndex   = numb-1 ;
			__start_index = numb ;
		}

		
		int rt  ;
		int i ;
		int j ;

		uint fl		= 0x01 ;
		j		= 0 ; // 現在のページに格納している数
		rt		= 0 ; // 次ページのカウンター

		// 有効情報を探す
		for( i=0 ; i<_membNum ; i++,fl <<= 1 ) {
			if ((_regFlag & fl ) != 0) {
				j++ ;
				_numb[ i ]	= numb ;
				numb++ ;
			} else {
				// Empty slots get -1; lookups test _regFlag first, so these values are never
				// matched.
				_numb[ i ] = -1 ;
			}
		}
		log("[count] Member count (of this page)="+j) ;


		// 次ページへ
		if (_next != null) {
			// numb has been advanced past this page's lines, so the next page continues the
			// sequence.
			rt =  _next.count( numb ) ;
		}

		// 判定 1ページ目なら
		if (_prev==null) {
			// numb has already been advanced past this page's lines, so only the following pages'
			// count is added to it.
			_regSeqNumber = rt+numb ;
		}

		return rt+j ;
	}

	// 格納している数　メンバー数を戻す．
	public int count() {
		// Counts occupied slots of this page and every later one, so on a non-root page it counts
		// only from there; Length gives the whole chain without walking it.
		int rt ;
		int i		;
		int j		;

		uint fl		= 0x01 ;
		j		= 0 ; // 現在のページに格納している数
		rt		= 0 ; // 次ページのカウンター

		// 有効情報を探す
		for( i=0 ; i<_membNum ; i++,fl <<= 1 ) {
			if ((_regFlag & fl ) != 0) {
				j++ ;
			}
		}

		// 次ページへ
		if (_next != null) {
			rt =  _next.count(  ) ;
		}

		return rt+j ;
	}
	
	// 指定する整数にて，同じインデックスのメンバーの数を数える．
	public int countN( int tIdx_asId ) {
		// Counts occupied slots whose index equals tIdx_asId from this page on; a result above 1
		// means the index is shared, which putNS and add(int, string) allow.
		uint fl		= 0x01 ;
		int i ;
		int cy = 0 ;
		int rt = 0 ;
		for( i=0 ; i<_membNum ; i++,fl <<= 1 ) {
			if ((_regFlag & fl ) != 0) { // 値が設定されている
				if (_numb[i] == tIdx_asId) {
					cy ++ ;
				}
			}
		}
		
		log("[countN] counted="+cy) ;
		
		if (_next != null) {
			rt = _next.countN( tIdx_asId ) ;
		}
		return rt+cy ;
	}

	
	// ローカルページindex(0オリジン)を指定して，そこに存在していたら置き換える．
	// 導線としてはgetPageIndex で取得したものを使う．
	// ＩＮＤＥＸ番号も置き換える．
	public bool replaceOneByLocalIndex( int lIdx, int tIdx_new, string str_new ) {
		// Works on this page only: lIdx is a slot number 0 to 31, such as the second element of a
		// getPageIndex result. An empty slot is left alone and false is returned.
		uint fl		= 0x01 ;

		fl <<= lIdx ;
		// 値が設定されている
		if ((_regFlag & fl ) == fl) {
			_numb[ lIdx ] = tIdx_new ;
			_members[ lIdx ] = str_new ;
			return true ;
		}
		return false ;
	}

	public int replaceOneByLocalIndex( int lIdx, string str_new ) {
		// Keeps the slot's index and returns it, or NullIndex when the slot is empty.
		uint fl		= 0x01 ;

		fl <<= lIdx ;
		// 値が設定されている
		if ((_regFlag & fl ) == fl) { // 値が設定されている
			_members[ lIdx ] = str_new ;
			return _numb[ lIdx ] ;
		}
		return NullIndex ;
	}

	// 前方設定index を指定して，キーに対する　エントリを置き換える，これが便利．
	public int replaceOne( int[] pIdx, string str_new ) {
		// pIdx is a [page, slot] pair as made by getPageIndex; the page is looked up by number
		// while walking forward, so call this on the root or on a page before it.
		if (pIdx[0] != _page) {
			if (_next != null) {
				return _next.replaceOne( pIdx, str_new ) ;
			}
			// おかしなことになる．
			return NullIndex ;
		}
		return replaceOneByLocalIndex( pIdx[1], str_new ) ; // 前方設定index は，ローカルページindex(0オリジン)
	}

	
	// インデックスを指定して，対象の文字列を置き換える
	public bool replaceOne( int numb,string str_new ) {
		// Changes the text of the first line with index numb; the index and occupancy stay, and
		// nothing is added when numb is absent.
		return _replace( numb, str_new, true ) ;
	}
	public bool replaceOne_wM( int numb, string str_new ) {
		lock( SyncRoot ) { // LockTarget
		return _replace( numb, str_new, true ) ;
		}
	}
	/// <summary>
	/// With replOnce false, every line that has numb is replaced, across all pages.
	/// </summary>
	public bool _replace( int numb, string str_new,bool replOnce ) {
		uint fl		= 0x01 ;

		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			// Lines with a matching index change in scan order; replOnce stops at the first.
			if ( (_regFlag & fl ) != 0 && _numb[ i ] == numb ) { // 値が設定されている
				_members[ i ] = str_new ;
				if (replOnce) {
					return true ;
				}
			}
		}

		if (_next != null) {
			return _next._replace( numb,str_new,replOnce ) ;
		}
		return false ;
	}



	// 指定する文字列と一致したメンバーのindex を変更する
	public int ReplaceIndex( string str,int newIndex,bool replOnce,
							 StringComparison sc ) {
		// Gives newIndex to lines equal to str under sc, only the first with replOnce, and returns
		// how many changed. Example: lines "a", "b", "a" with replOnce false change two.
		int chC = 0 ;
		_replaceIndex(str,newIndex,replOnce,sc,ref chC) ;
		return chC ;
	}

	private void _replaceIndex( string str,int newIndex,bool replOnce,
								StringComparison sc, ref int changeCount ) {
		// Any exception, such as one from an invalid sc, ends the walk quietly; changeCount keeps
		// the changes made so far.
		try {
			int i ;
			uint fl = 0x01 ;
	
			for( i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
				if ( (_regFlag & fl ) != 0 && _members[ i ] != null &&
					 _members[ i ].Equals( str, sc ) ) { // 値が設定されている
					_numb[ i ] = newIndex ;
					changeCount ++ ;
					if (replOnce) {
						return ;
					}
				}
			}
	
			if (_next != null) {
				 _next._replaceIndex( str, newIndex, replOnce, sc, ref changeCount ) ;
			}
		}
		catch {
		}
	}

	// 前方設定index を指定して，キーに対するindexを得る
	public int getIndex( int[] pIdx, int def ) {
		// Returns the index stored at a [page, slot] position, or def when the slot is empty or
		// the page is not found ahead.
		if (pIdx[0] != _page) {
			if (_next != null) {
				return _next.getIndex( pIdx, def ) ;
			}
			// おかしなことになる．
			return def ;
		}
		// 同ページ
		int i = pIdx[1] ; // 前方設定index は，ローカルページindex(0オリジン)
		uint fl		= 0x01 ;

		fl <<= i ;
		// 値が設定されている
		if ((_regFlag & fl ) == fl) {
			return _numb[ i ] ;
		}
		return def ;
	}
	

	// キーワードを引数で指定して，対象の文字列を特定する　ので値としては indexをもらう
	public int getIndex_igC( string str ) {
		// Whole-line match ignoring case through ToLower; returns the index of the first equal
		// line.
		return getIndex( str, true, false, null ) ;
	}
	public int getIndex( string str ) {
		return getIndex( str, false, false, null ) ;
	}
	/// <summary>
	/// Exact-match search. A null str matches a null line. With replYes the matched line is
	/// overwritten with repl_str.
	/// </summary>
	public int getIndex( string str, bool igCaseYes , bool replYes, string repl_str ) {
		if (_prev==null) {
			// Only the root lowers str; ToLower follows the current culture, and each stored line
			// is lowered the same way below.
			if (igCaseYes && str!=null) { // 文字列の null と "" は同じ扱い．
				// 小文字化した比較文字に更新
				str = str.ToLower() ;
			}
		}

		int i ;
		uint fl		= 0x01 ;

		for( i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( (_regFlag & fl ) != 0) { // _regFlag & fl は数を返す
				// A slot holding null matches only a null str.
				if (_members[ i ]==null) {
					if (str!=null) {
						continue ;
					}
					log( "[getIndex] Got it.  str is null." ) ;
					if (replYes) {
						_members[ i ] = repl_str ;
					}
					return _numb[ i ] ;
				}

				if (igCaseYes) {
					string dest = _members[ i ].ToLower() ;
					if (dest.Equals( str )==false) {
						continue ;
					}

					log( "[getIndex]["+"ignoCase"+"]["+i+"] Got it.  str=\""+str+"\"" ) ;
					if (replYes) {
						_members[ i ] = repl_str ;
					}
					return _numb[ i ] ;
				}
				else {
					// String.Equals(string) is ordinal and case-sensitive.
					if ( _members[ i ].Equals( str ) == false) {
						continue ;
					}
					log( "[getIndex]["+"withCase"+"]["+i+"] Got it.  _members[]=\""+str+"\" _numb[]="+_numb[ i ] ) ;
					// With replYes the text changes but the index stays.
					if (replYes) {
						_members[ i ] = repl_str ;
					}
					return _numb[ i ] ;
				}
			}
		}

		if (_next != null) {
			return _next.getIndex( str, igCaseYes ,replYes, repl_str ) ;
		}
		return NullIndex ;
	}

	// wL
	public int getIndex_wL(string str) {
		// Locked form of the plain case-sensitive lookup.
		lock( SyncRoot ) { // LockTarget
		return getIndex( str, false, false, null ) ;
		}
	}

	// key を指定して，格納している page と StringUtilのインスタンスを戻す
	public bool find( string str , StringComparison sc, ref StringUtil suFind, ref int localIndex ) {
		// Like getIndex but returns where the line sits: suFind is the page and localIndex its
		// slot, ready for replaceOneByLocalIndex or deleteByLocalIndex on that page. A null str
		// finds the first null line.
		int i ;
		uint fl		= 0x01 ;

		for( i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( (_regFlag & fl ) != 0) { // _regFlag & fl は数を返す
				if (_members[ i ]==null) {
					if (str!=null) {
						continue ;
					}
					suFind = this ;
					localIndex = i ;
					return true ;
				}
				// sc chooses the comparison, e.g. OrdinalIgnoreCase for a caseless match.
				if ( _members[ i ].Equals( str, sc ) == false ) {
					continue ;
				}
				suFind = this ;
				localIndex = i ;
				return true ;
			}
		}

		if (_next != null) {
			return _next.find( str, sc, ref suFind, ref localIndex ) ;
		}
		return false ;
	}


	// 指定された文字列がmember(_members[i])たちの部分列だったら，それのindex
	public int getIndex_partialOf( string full_str, char mode , StringComparison sc ) {
		// Reverse search: returns the index of the first stored line that full_str starts with
		// ('s'), ends with ('e') or contains ('i'). Example: stored "ab" matches full_str "abc" in
		// mode 's'. Any other mode character matches nothing.
		if (full_str == null) {
			return NullIndex ;
		}

		int i ;
		uint fl		= 0x01 ;

		// 引数文字列の部分列ですか
		for( i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ((_regFlag & fl) != 0 && _members[i] != null) {
				if (mode == 's') {
					// A null stored line is skipped.
					if (full_str.StartsWith(_members[i],sc)) {
						return _numb[ i ] ;
					}
				}
				else if (mode == 'e') {
					if (full_str.EndsWith(_members[i],sc)) {
						return _numb[ i ] ;
					}
				}
				else if (mode == 'i') {
					if (full_str.IndexOf(_members[i],sc) >= 0) {
						return _numb[ i ] ;
					}
				}
			}
		}
		if (_next != null) {
			return _next.getIndex_partialOf( full_str,mode,sc ) ;
		}
		return NullIndex ;
	}



	// 文字列と，subInfo 側の同じインデックスの文字列の両方が一致するindexを得る
	public int getIndex( string str, StringUtil subInfo, string str2 ) {
		// Finds the first line equal to str (ordinal, null matching null) whose index in subInfo
		// holds a line equal to str2 under isEquals, so two lists kept in step by index can be
		// searched as pairs.
		int i ;
		uint fl		= 0x01 ;

		for( i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( (_regFlag & fl ) != 0) { // _regFlag & fl は数を返す
				if (_members[ i ]==null) {
					if ( str==null && subInfo.isEquals(_numb[i],str2) ) {
						return _numb[ i ] ;
					}
					continue ;
				}
				// 以下，nullでなかったら
				if ( _members[ i ].Equals( str ) == false ) {
					continue ;
				}

				if ( subInfo.isEquals(_numb[i],str2) ) {
					return _numb[ i ] ;
				}
			}
		}
		if (_next != null) {
			return _next.getIndex( str, subInfo, str2 ) ;
		}

		return NullIndex ;
	}

	// 存在判定
	public int[] getPageIndex( string str ) {
		// Returns [page, slot] of the first line equal to str, or null; the pair feeds
		// replaceOne(int[], string), delete(int[], bool) and getIndex(int[], int).
		return _getPageIndex(str,false) ;
	}
	public int[] getPageIndex_igC( string str ) {
		return _getPageIndex(str,true) ;
	}
	
	// " 格納している文字列を指定して，格納位置(ページとローカルindex)を特定する
	private int[] _getPageIndex( string str, bool igCaseYes ) {
		// Same matching rules as getIndex(string, bool, bool, string), but the result is a
		// position instead of an index.
		if (_prev==null) {
			if (igCaseYes && str!=null) { // 文字列の null と "" は同じ扱い．
				// 小文字化した比較文字に更新
				str = str.ToLower() ;
			}
		}

		int i ;
		uint fl		= 0x01 ;

		for( i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( (_regFlag & fl ) != 0) { // _regFlag & fl は数を返す
				if (_members[ i ]==null) {
					if (str!=null) {
						continue ;
					}
					log( "[getPageIndex] Got it.  str is null." ) ;
					int[] rtn = new int[2] ;
					rtn[0] = _page ;
					rtn[1] = i ;
					return rtn ;
				}

				if (igCaseYes) {
					string dest = _members[ i ].ToLower() ;
					if (dest.Equals( str )==false) {
						continue ;
					}

					log( "[getIndex]["+"ignoCase"+"]["+i+"] Got it.  str=\""+str+"\"" ) ;
					int[] rtn = new int[2] ;
					rtn[0] = _page ;
					rtn[1] = i ;
					return rtn ;
				}
				else {
					if ( _members[ i ].Equals( str ) == false) {
						continue ;
					}
					log( "[getIndex]["+"withCase"+"]["+i+"] Got it.  _members[]=\""+str+"\" _numb[]="+_numb[ i ] ) ;
					int[] rtn = new int[2] ;
					rtn[0] = _page ;
					rtn[1] = i ;
					return rtn ;
				}
			}
		}

		if (_next != null) {
			return _next._getPageIndex(str,igCaseYes) ;
		}
		return null ;
	}
	
	// tIdx と text とで検索
	public int[] getPageIndex_wM(
		int tIdx ,
		string str
	) {
		// Both the index and the text must match, so lines sharing an index can be told apart.
		lock( SyncRoot ) { // LockTarget
		return _getPageIndex( tIdx, str,false ) ;
		}
	}
	public int[] getPageIndex(
		int tIdx ,
		string str
	) {
		return _getPageIndex( tIdx, str,false ) ;
	}
	public int[] getPageIndex_igC(
		int tIdx ,
		string str
	) {
		return _getPageIndex( tIdx, str, true ) ;
	}
	
	// " 格納しているindexと文字列を指定して，格納位置を特定する
	private int[] _getPageIndex(
		int tIdx,
		string str,
		bool igCaseYes
	) {
		// Only slots whose index is tIdx are compared; the text rules are those of
		// _getPageIndex(string, bool).
		if (_prev==null) {
			if (igCaseYes && str!=null) { // 文字列の null と "" は同じ扱い．
				// 小文字化した比較文字に更新
				str = str.ToLower() ;
			}
		}

		int i ;
		uint fl		= 0x01 ;

		for( i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( (_regFlag & fl ) != 0 && _numb[i] == tIdx ) { // _regFlag & fl は数を返す
				if (_members[ i ]==null) {
					if (str!=null) {
						continue ;
					}
					log( "[getPageIndex] Got it.  str is null." ) ;
					int[] rtn = new int[2] ;
					rtn[0] = _page ;
					rtn[1] = i ;
					return rtn ;
				}

				if (igCaseYes) {
					string dest = _members[ i ].ToLower() ;
					if (dest.Equals( str )==false) {
						continue ;
					}

					log( "[getIndex]["+"ignoCase"+"]["+i+"] Got it.  str=\""+str+"\"" ) ;
					int[] rtn = new int[2] ;
					rtn[0] = _page ;
					rtn[1] = i ;
					return rtn ;
				}
				else {
					if ( _members[ i ].Equals( str ) == false) {
						continue ;
					}
					log( "[getIndex]["+"withCase"+"]["+i+"] Got it.  _members[]=\""+str+"\" _numb[]="+_numb[ i ] ) ;
					int[] rtn = new int[2] ;
					rtn[0] = _page ;
					rtn[1] = i ;
					return rtn ;
				}
			}
		}

		if (_next != null) {
			return _next._getPageIndex(tIdx,str,igCaseYes) ;
		}
		return null ;
	}
	
	public int[] getPageIndex( int numb ) {
		// Position of the first line with index numb, or null.
		string dummy ;
		return getPageIndex( numb, out dummy ) ;
	}
	
	// str は返さなくても良いのだが，気分的に書いておく	
	public int[] getPageIndex( int numb, out string dest ) {
		// dest gets that line's text, or null on a miss.
		uint fl		= 0x01 ;

		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( ((_regFlag & fl ) != 0) && ( _numb[i] == numb ) ) { // 値が設定されている
				dest = _members[ i ] ;
				int[] rt = new int[2] ;
				rt[0] = _page ;
				rt[1] = i ;
				return rt ;
			}
		}

		if (_next != null) {
			return _next.getPageIndex( numb, out dest ) ;
		}
		dest = null ;
		return null ;
	}

	// " 格納している文字列を比較条件として，引数文字列に該当する格納位置とindexを特定する
	// インデックスのビットで比較方法を指定する(0x8000:大文字小文字無視, 1:一致, 2:前方一致, 4:後方一致)
	public int[] getPageIndex2( string str ) {
		// Here each stored line is a pattern and its index carries the flags. Example: stored
		// "img" with index 0x8002 matches "IMG01" as a caseless prefix and returns {page, slot,
		// 0x8002}.
		if (str == null) {
			return null ;
		}
		// The lowered copy is made once and passed down with the original.
		string lwCase = str.ToLower() ;

		return _getPageIndex2( str, lwCase ) ;
	}
	
	private int[] _getPageIndex2( string strOrig, string strLw ) {
		int i ;
		uint fl     = 0x01 ;

		for( i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( (_regFlag & fl) == 0 || _members[ i ]==null) {
				continue ;
			}

			// 探索文字列
			string dest = null ;
			string src  = null ;
			if ((_numb[i] & 0x8000) == 0x8000) { // 探索文字列 小文字
				dest = _members[i].ToLower() ;
				src  = strLw ;
			}
			else {
				dest = _members[i] ;
				src  = strOrig ;
			}
			
			bool cond = false ;
			// Checked in order 1, 2, 4, so only the lowest mode bit takes effect.
			if ( (_numb[i] & 1) == 1 ) {
				if (src.Equals( dest )) {
					cond = true ;
				}
			}
			else if ((_numb[i] & 2) == 2 ) {
				if (src.StartsWith( dest )) {
					cond = true ;
				}
			}
			else if ((_numb[i] & 4) == 4 ) {
				if (src.EndsWith( dest )) {
					cond = true ;
				}
			}
			if (cond == false) {
				continue ;
			}
			// The third element is the whole index, flag bits included.
			int[] rt = new int[3] ;
			rt[0] = _page ;
			rt[1] = i ;
			rt[2] = _numb[i] ;
			return rt ;
		}

		if (_next != null) {
			return _next._getPageIndex2(strOrig,strLw) ;
		}
		return null ;
	}
	
	// 空文字またはnullだったら NOZLSと判定
	public bool isNOZLS( int numb ) {
		// True when numb has no line, a null line or an empty one; the three cases are not told
		// apart.
		string s = getString( numb ) ;
		if ( s == null ) {
			return true ;
		}
		if ( s.Length < 1 ) {
			return true ;
		}
		return false ;
	}

	public string getString_wM( int numb ) { 
		lock( SyncRoot ) { // LockTarget
		return getString( numb ) ;
		}
	}

	public string getString_withTrim( int numb ,params char[] trimChars ) {
		// With no characters given, Trim removes white space, as String.Trim does.
		string ret = getString( numb ) ;
		if ( ret == null ) {
			return null ;
		}
		return ret.Trim( trimChars ) ;
	}

	// index で指定した文字列を戻す
	[System.Runtime.CompilerServices.IndexerName("Line")]
	public string this[ int key ] {
		// Reads the first line with this index; null both for a missing index and for a null line.
		get {
			return getString( key ) ;
		}
		set {
			// Setting an unused index adds a line through putNS in the first free slot, so it need
			// not become the last line.
			bool wasExist = replaceOne( key, value ) ;
			if (wasExist == false) {
				putNS( key, value ) ;
			}
		}
	}

	// index で指定した文字列を戻し、削除する
	public string getAndDelete( int numb ) {
		// Removes the first line with index numb and returns its text, null both when absent and
		// when the line was null; an emptied page is unlinked.
		int i ;
		uint fl		= 0x01 ;

		for( i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( ((_regFlag & fl ) != 0) && (_numb[i] == numb)) { // 値が設定されている
				string dest = _members[ i ] ;
				_members[ i ] = null ;
				uint del = ~fl ;
				_regFlag  &= del ;
				_base.__length-- ;
				// May unlink this page. Safe here because the method returns right after.
				deleteThisPageIfVoid() ;
				return dest ;
			}
		}

		if (_next != null) {
			return _next.getAndDelete( numb ) ;
		}
		return null ;
	}

	// index で指定した文字列を戻す
	public string getString( int numb ) {
		// When indexes repeat, the first occupied slot in scan order wins.
		int i ;
		uint fl		= 0x01 ;

		for( i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( ((_regFlag & fl ) != 0) && (_numb[i] == numb)) { // 値が設定されている
				return _members[ i ] ;
			}
		}

		if (_next != null) {
			return _next.getString( numb ) ;
		}
		return null ;
	}

	// index で指定した文字列を戻す．存在したかどうかを返す
	public bool getString( int numb,out string dest ) {
		// Tells a missing index (false) apart from a stored null (true with dest null).
		uint fl		= 0x01 ;

		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( ((_regFlag & fl ) != 0) && ( _numb[i] == numb ) ) { // 値が設定されている
				dest = _members[ i ] ;
				return true ;
			}
		}

		if (_next != null) {
			return _next.getString( numb,out dest ) ;
		}
		dest = null ;
		return false ;
	}

	public char getChar( int numb,int pos,char def ) {
		// Example: line "abc" gives 'c' for pos 2 and def for pos 3.
		int i ;
		uint fl		= 0x01 ;

		for( i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( ((_regFlag & fl ) != 0) && (_numb[i] == numb)) { // 値が設定されている
				
				if ( _members[ i ] == null ) {
					return def ;
				}
				// A pos past the end returns def; a negative pos would throw.
				if ( _members[ i ].Length <= pos ) {
					return def ;
				}
				return _members[i][pos] ;
			}
		}
		if (_next != null) {
			return _next.getChar( numb, pos, def ) ;
		}
		return def ;
	}

	// 2つのインデックスを入れ替える
	public void swapIndex( int idx0,int idx1 ) {
		// Exchanges the two indexes on every line that has either, across all pages; each slot
		// changes at most once, so idx0 becomes idx1 and the reverse. Equal arguments change
		// nothing.
		int i ;
		uint fl		= 0x01 ;

		for( i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( (_regFlag & fl ) != 0) { // _regFlag & fl は数を返す
				if ( _numb[i] == idx0 ) {
					_numb[i] = idx1 ;
					continue ;
				}
				if ( _numb[i] == idx1 ) {
					_numb[i] = idx0 ;
					continue ;
				}
			}
		}

		if (_next != null) {
			_next.swapIndex( idx0,idx1 ) ;
		}
	}

	public bool isEquals( int numb,string str ) {
		// False when numb is absent; two nulls count as equal; otherwise an ordinal comparison.
		string str2 ;
		if (getString(numb,out str2) == false) {
			return false ;
		}

		if (str == null && str2 == null) {
			return true ;
		}
		if (str == null || str2 == null) {
			return false ;
		}
		return str2.Equals(str,StringComparison.Ordinal) ;
	}
	/// <summary>
	/// On a case-insensitive match, str is replaced with the stored spelling.
	/// </summary>
	public bool isEquals_igC( int numb, ref string str ) {
		// Useful for normalizing a key: stored "Name" and str "NAME" return true with str set to
		// "Name".
		string str2 ;
		if (getString(numb,out str2) == false) {
			return false ;
		}

		if (str == null && str2 == null) {
			return true ;
		}
		if (str == null || str2 == null) {
			return false ;
		}
		if (str2.Equals(str,StringComparison.OrdinalIgnoreCase)) {
			str = str2 ;
			return true ;
		}
		return false ;
	}
	
	public bool isEquals_igC( int numb, string str ) {
		// Same test without handing back the stored spelling.
		string str2 ;
		if (getString(numb,out str2) == false) {
			return false ;
		}

		if (str == null && str2 == null) {
			return true ;
		}
		if (str == null || str2 == null) {
			return false ;
		}
		if (str2.Equals(str,StringComparison.OrdinalIgnoreCase)) {
			return true ;
		}
		return false ;
	}

	// 全てのメンバーに TrimEnd を適用する
	public void trimEnds( params char[] trimChars ) {
		// Rewrites every non-null line in place from this page on; with no characters it trims
		// white space.
		int i ;
		uint fl		= 0x01 ;

		for( i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( ((_regFlag & fl ) != 0) && ( _members[ i ]!=null) ) { // 値が設定されている
				_members[ i ] = _members[ i ].TrimEnd( trimChars ) ;
			}
		}

		if (_next != null) {
			_next.trimEnds( trimChars ) ;
		}
		return  ;
	}
	public void trimStarts( params char[] trimChars ) {
		// Leading-side counterpart of trimEnds, same rules.
		uint fl		= 0x01 ;

		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( ((_regFlag & fl ) != 0) && ( _members[ i ]!=null) ) { // 値が設定されている
				_members[ i ] = _members[ i ].TrimStart( trimChars ) ;
			}
		}

		if (_next != null) {
			_next.trimStarts( trimChars ) ;
		}

		return  ;
	}
	public void Trim( params char[] trimChars ) {
		uint fl		= 0x01 ;

		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( ((_regFlag & fl ) != 0) && ( _members[ i ]!=null) ) { // 値が設定されている
				_members[ i ] = _members[ i ].Trim( trimChars ) ;
			}
		}

		if (_next != null) {
			_next.Trim( trimChars ) ;
		}

		return  ;
	}

	// 対に成る文字が先頭と最後に並んでいたら，それを削除する．
	public void trimPair( char trimChar ) {
		// Strips matching pairs of trimChar from both ends of each line until the ends differ.
		// Example with '*': "**x**" becomes "x", "**" becomes "", and "*" or "*x" stay as they
		// are.
		uint fl		= 0x01 ;

		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( ((_regFlag & fl ) != 0) && ( _members[ i ]!=null) ) { // 値が設定されている
				string cur = _members[ i ] ;

				while (cur.Length >= 2) {
					if ( cur[0] != trimChar) {
						break ;
					}
					if ( cur[cur.Length-1] != trimChar) {
						break ;
					}
					if (cur.Length == 2) {
						_members[ i ] = "" ;
						break ;
					}
					cur = cur.Substring(1,cur.Length-2) ;
					_members[ i ] = cur ;
				}
			}
		}

		if (_next != null) {
			_next.trimPair( trimChar ) ;
		}

		return  ;
	}


	// KjString 型で戻す
	public KjString getAsKjString( int numb, bool retNullIfNullContents  ) {
		// Null when numb is absent; a stored null gives null only with retNullIfNullContents,
		// otherwise a KjString built from null.
		string dest ;
		if (getString(numb, out dest) == false) {
			return null ;
		}
		if (dest == null) {
			if (retNullIfNullContents) {
				return null ;
			}
		}
		return new KjString( dest ) ;
	}
	public KjString getAsKjString( int tIdx ) {
		return getAsKjString( tIdx, false ) ;
	}

	// 指定メンバーを区切り文字で分割して戻す．空なら空のリスト
	public StringUtil getAsStringUtil( int numb ,string delim_str , bool regZLyes, string regIfZL ) {
		// Splits the line into a new list whose indexes start at 0; regZLyes and regIfZL decide
		// what an empty piece becomes. When KjString.isNOZLS rejects the line, an empty list comes
		// back, not null.
		StringUtil rt = new StringUtil(null,0) ;

		string str = getString( numb ) ;
		if ( KjString.isNOZLS(str) ) {
			return rt ;
		}

		rt.split_byString( str, delim_str, regZLyes, regIfZL ) ;

		return rt ;
	}


	// 数値化
	public int getAsInteger( int numb,int def ) {
		// def serves as the result: it is returned unchanged when the line is missing or rejected
		// by KjString.isNOZLS.
		string str ;
		str = getString( numb ) ;
		if ( KjString.isNOZLS(str) ) {
			return def ;
		}

		// def is left as it is when the conversion fails.
		KjString.convToInteger32( str, ref def ) ;
		return def ;
	}
	
	// 数値化
	public long getAsLong( int numb,long def ) {
		// The conversion and its fallback to def are left to KjString.convToLong.
		string str ;
		str = getString( numb ) ;
		if ( KjString.isNOZLS(str) ) {
			return def ;
		}

		return KjString.convToLong( str, def ) ;
	}

	// ブール型のみ取得したい場合
	public bool getAsBool( int numb, bool def ) {
		string str ;
		str = getString( numb ) ;
		if ( KjString.isNOZLS(str) ) {
			return def ;
		}

		return KjString.convToBool( str, def ) ;
	}


	// index で指定した文字列に対して，SubStr()を行う
	public string subString( int numb,int sIdx ,string ifNOZLS ,bool replYes ) {
		// Returns the text of line numb from sIdx on and, with replYes, stores it back. ifNOZLS is
		// returned when the line is missing or null, or sIdx is at or past its end; in the last
		// two cases replYes stores ifNOZLS. Example: "abcd" with sIdx 1 gives "bcd".
		string s2 ;
		int i ;
		uint fl		= 0x01 ;

		for( i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( ((_regFlag & fl ) != 0) && ( _numb[i] == numb ) ) { // 値が設定されている

				// ZLSのケース
				if ( _members[ i ] == null ) {
					if (replYes)
						_members[ i ] = null ;
					return ifNOZLS ; // 呼出元で，改行として処理される
				}
				// finded. 詰まってたら
				if (_members[ i ].Length > sIdx) {
					log("[subString] SubSsring("+sIdx+"), tIdx="+numb ) ;
					s2  = _members[ i ].Substring( sIdx ) ;
					if (replYes) {
						_members[ i ] = s2 ;
					}
					return s2 ;
				}
				// finded. 指定した部分が，文字列終端だったら
				if (_members[ i ].Length == sIdx) {
					if (replYes) {
						_members[ i ] = ifNOZLS ;
					}
					return ifNOZLS ; // 呼出元で，改行として処理される
				}
				// finded. 指定した部分が，文字列末端から超えてたら
				if (replYes) {
					_members[ i ] = ifNOZLS ;
				}
				return ifNOZLS ; // 呼出元で，改行として処理される
			}
		}

		log("[subString] Not in THIS page. ") ;
		if (_next != null) {
			// Only the page holding numb does the work; the others pass the call on.
			s2 = _next.subString( numb, sIdx, ifNOZLS,replYes ) ;
			return s2 ;
		}
		// ヒットなし,格納文字列存在せずの最終.
		log("[!][subString] No avaliable contents.") ;
		return ifNOZLS ; // 呼出元で，改行して処理される
	}



	// numb指定のstringにAppend．存在してれば．
	public bool appendTo( int numb,string str ) {
		// Appends to the first line with index numb and returns false when none has it; no line is
		// created.
		string mth = "[appendTo]" ; 
		uint fl		= 0x01 ;

		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( ((_regFlag & fl ) != 0) && (_numb[i] == numb   ) ) { // 値が設定されている
				log(mth+" append to numb="+numb) ;
				// A null line plus str gives str; both null give null.
				string dest = concatString( _members[i], str, null ) ;
				_members[i] = dest ;
				return true ;
			}
		}

		bool rt = false ;
		if (_next != null) {
			rt = _next.appendTo( numb, str ) ;
			return rt ;
		}
		return false ;
	}

	// numb指定のstringの先頭に添付する．ないなら作る事はしない．
	public bool prependTo( int numb,string str ) {
		// A null line plus str gives str, so prepending to a null line stores str alone.
		uint fl		= 0x01 ;

		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( ((_regFlag & fl ) != 0) && (_numb[i] == numb   ) ) { // 値が設定されている
				string dest = concatString( str, _members[i], null ) ;
				_members[i] = dest ;
				return true ;
			}
		}

		bool rt = false ;
		if (_next != null) {
			rt = _next.prependTo( numb, str ) ;
			return rt ;
		}
		return false ;
	}

	// 引数で与えた文字列群の連結結果を戻す
	private static string concatString( string strA, string strB,
										string retIfBothNull ) {
		// Joins two strings treating null as absent: "a" and null give "a", and two nulls give
		// retIfBothNull.
		if (strA==null) {
			if (strB== null) {
				return retIfBothNull ;
			}
			return strB ;
		}
		if (strB==null) {
			if (strA== null) {
				return retIfBothNull ;
			}
			return strA ;
		}
		return strA+strB ;
	}



	// トップを戻す
	public int getTopAsInteger(bool deleteYes,int def) {
		// The first line is only read here; with deleteYes it is taken off only when a number came
		// out of it. A result equal to def is ambiguous, so that case relies on the success flag
		// of KjString.convToInteger32.
		string str = getTop( false ) ;
		if (str==null || str.Length <1) {
			return def ;
		}
		int rt = def ;
		bool converted = KjString.convToInteger32( str, ref rt ) ;
		if (converted && rt == def && deleteYes) {
			getTop( true ) ;
		}
		
		// 変換されたか
		if (rt != def) {
			if (deleteYes) {
				getTop( true ) ;
			}
		}
		return rt ;
	}
	public long getTopAsLong(bool deleteYes,long def) {
		string str = getTop( false ) ;
		if (str==null || str.Length <1) {
			return def ;
		}
		long rt = KjString.convToLong( str, def ) ;
		// convToLong gives no success flag, so a result equal to def is parsed again with ~def as
		// fallback; still getting def means the text really held def and the line is removed.
		// Example with def 0: "0" gives 0 both times and is removed.
		if (rt == def && deleteYes && KjString.convToLong( str, ~def ) == def) {
			getTop( true ) ;
		}
		
		// 変換されたか
		if (rt != def) {
			if (deleteYes) {
				getTop( true ) ;
			}
		}
		return rt ;
	}
	public KjString getTop_asKjString(bool deleteYes,bool skipNullYes = false) {
		// Null when the list is empty; a stored null line comes back as a KjString built from
		// null. skipNullYes passes over null lines.
		string dest ;
		dest = null ;
		int tIdx = getTop( ref dest, deleteYes, skipNullYes ) ;
		if (tIdx != NullIndex) {
			return new KjString( dest ) ;
		}
		return null ;
	}
	
	// keyを含む文字列をgetTopして，含む文字列とそのインデックスを戻す
	public string getTop_including( string key,bool deleteYes, ref int tIdx ) {
		// Returns the first line containing key (IndexOf(string), culture-sensitive) with its
		// index in tIdx; deleteYes removes it and unlinks an emptied page. tIdx is NullIndex on a
		// miss, but a null key returns null and leaves tIdx as it was.
		uint fl     = 0x01 ;
		if (key == null) {
			return null ;
		}
		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( (_regFlag & fl ) != 0 && _members[i] != null) {
				if ( _members[i].IndexOf(key) >= 0 ) {
					log("[getTop_including] Got it. numb="+_numb[ i ]) ;
					string dest = _members[ i ] ;
					tIdx = _numb[i] ;
					if (deleteYes) {
						_members[ i ] = null ;
						uint del = (~fl) ;
						_regFlag &= del ;
						_base.__length-- ;
						deleteThisPageIfVoid() ;
					}
					return dest ;
				}
			}
		}

		if (_next != null) {
			return _next.getTop_including( key, deleteYes, ref tIdx ) ;
		}
		// 見つからず返し
		tIdx = NullIndex ;
		return null ;
	}
	
	// 先頭のメンバーのインデックスを返す
	public int getTopIndex( bool deleteYes ){
		// Index of the first occupied slot; with deleteYes that line is removed.
		string dummy = null ;
		return getTop( ref dummy,deleteYes,false ) ;
	}
	
	// 先頭を取得．(値のみ　行を返す).
	// deleteYes なら取得して，それを削除する
	public string getTop( bool deleteYes = true ) {
		// Default deleteYes is true, so getTop() with no argument pops the first line. Null comes
		// back both for an empty list and for a null line.
		string dest ;
		dest = null ;
		int tIdx = getTop( ref dest, deleteYes, false ) ;
		if (tIdx != NullIndex) {
			return dest ;
		}
		return null ;
	}
	// 戻りはindex
	public int getTopIndex() {
		// Peeks at the first index; nothing is removed.
		string dest ;
		dest = null ;
		return getTop( ref dest, false, false ) ;
	}

	// 先頭を取得．
	// deleteYes なら取得して，それを削除する
	// null を戻すかもしれない，戻り値はindex．
	public int getTop( ref string dest ,bool deleteYes ) {
		return getTop( ref dest, deleteYes, false ) ;
	}
	// skipNullYes なら null を捨て置き，次の有効な値を探す
	public int getTop( ref string dest ,bool deleteYes,bool skipNullYes ) {
		// Returns the index of the first occupied slot from this page on, with dest set to its
		// text; NullIndex and null dest when nothing is left. An empty page with a successor is
		// skipped at once.
		if (_regFlag == 0x00 && _next != null) { // このページが空なら次へ
			return _next.getTop( ref dest, deleteYes, skipNullYes ) ;
		}

		uint fl     = 0x01 ;

		// ビットフラグ
		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( (_regFlag & fl ) != 0 ) {
				// skipNullYes passes over null lines without removing them, so they stay ahead of
				// the line returned.
				if (skipNullYes) {
					if (_members[ i ] == null) {
						continue ;
					}
				}

				dest = _members[ i ] ;

				if (deleteYes) {
					_members[ i ] = null ;
					uint del = (~fl) ;
					_regFlag &= del ;
					_base.__length-- ;
					// The page can be unlinked here; that is safe only because nothing on it is
					// used after the return.
					deleteThisPageIfVoid() ;
				}
				return _numb[ i ] ;
			}
		}

		if (_next != null) {
			return _next.getTop( ref dest, deleteYes, skipNullYes ) ;
		}

		dest = null ;
		return NullIndex ;
	}

	// 先頭を取得．(値のみ　行を返す)
	// deleteYes なら取得して，それを削除する
	// Null is possible return.
	public string getTop_wM( bool deleteYes ) {
		// The NullIndex test runs inside the lock, against the same chain state getTop saw.
		lock( SyncRoot ) { // LockTarget
		
		string rt  ;
		rt = null ;
		int tIdx = getTop( ref rt, deleteYes, false ) ;
		if (tIdx != NullIndex) {
			return rt ;
		}
		return null ;
		}
	}

	// null を捨て置き，次の有効な値を探す
	public int getTop_wM( ref string dest ,bool deleteYes,bool skipNullYes ) {
		lock( SyncRoot ) { // LockTarget
		return getTop( ref dest, deleteYes, skipNullYes ) ;
		}
	}
	
	// 呼出し元がNullを認知するので，nullが来ることも認めてます．
	public int getTop_wM( ref string dest ,bool deleteYes ) {
		lock( SyncRoot ) { // LockTarget
		return getTop( ref dest, deleteYes, false ) ;
		}
	}

	public int getTop_asKjString( bool deleteYes, ref KjString kjs ) {
		// Like getTop, but the line is wrapped in a KjString; on an empty list kjs is a KjString
		// of null rather than null.
		if (_regFlag == 0x00 && _next != null) { // このページが空なら次へ
			return _next.getTop_asKjString( deleteYes, ref kjs ) ;
		}

		uint fl     = 0x01 ;

		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( ((_regFlag & fl ) != 0) ) { // 値が設定されている
				kjs = new KjString( _members[ i ] ) ;
				if (deleteYes) {
					_members[ i ] = null ;
					uint del = (~fl) ;
					_regFlag &= del ;
					_base.__length-- ;
					deleteThisPageIfVoid() ;
				}
				return _numb[ i ] ;
			}
		}

		if (_next != null) {
			return _next.getTop_asKjString( deleteYes, ref kjs ) ;
		}

		log("[getTopKjString] Not Found.") ;
		kjs = new KjString( null ) ;
		return NullIndex ;
	}


	// 先頭から指定行数デリートする．削除したインデックスを戻す．
	public int[] deleteLines( int lines )
	{
		// Pops up to lines lines from the top and returns their indexes in order; when the list
		// runs out first the array is cut to the lines actually removed. Example: 5 requested with
		// 3 present gives 3 indexes.
		if (lines < 1) {
			return new int[0] ;
		}
		int i ;

		int[] rslt = new int[lines] ;
		string dummy = null ;
		for( i=0 ; i<lines ; i++) {
			rslt[i] = getTop( ref dummy, true ) ;
			if (rslt[i] == NullIndex) {
				int[] cly = new int[i] ;
				for( int j=0 ; j<i ; j++) {
					cly[j] = rslt[j] ;
				}
				return cly ;
			}
		}
		return rslt ;
	}

	// ページをまたがって削除
	public void deleteLines( int posS, int posE, ref int count ) {
		// Removes lines whose index lies in posS..posE inclusive and stops once as many lines as
		// the range is wide have gone; count reports how many. count is reset only when the call
		// starts on the root.
		if (_prev==null) { // 数値をリセット
			count = 0 ;
		}

		int i ;
		uint fl		= 0x01 ;

		for( i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( ((_regFlag & fl ) != 0)
				&& ( (_numb[i] >= posS) && ( _numb[i] <= posE) )
			) { // 値が設定されている
				_members[ i ] =  null ;
				uint del = (~fl) ;
				_regFlag &= del ;
				_base.__length-- ;

				count ++ ;
				// Lines sharing an index use up the budget. Example: range 1..2 with two lines of
				// index 1 removes both and stops before index 2.
				if (count >= (posE - posS +1)) {
					return ;
				}
			}
		}
		// Unlinking keeps _next, so the recursion below still reaches the rest of the chain.
		deleteThisPageIfVoid() ;

		if (_next != null) {
			_next.deleteLines( posS, posE, ref count ) ;
		}
	}

	// 複数部分削除
	public void deleteLines( int[] tIdxs, ref int count ) {
		if (_prev==null) { // 数値をリセット
			count = 0 ;
		}

		int i ;
		uint fl		= 0x01 ;

		for( i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ((_regFlag & fl ) != 0) {
				for( int j=0 ; j<tIdxs.Length ; j++) {
					if ( tIdxs[j] == _numb[i]
					) { // 値が設定されている
						_members[ i ] =  null ;
						uint del = (~fl) ;
						_regFlag &= del ;
						_base.__length-- ;
		
						count ++ ;
						// The early return skips deleteThisPageIfVoid, so this page may stay
						// linked while empty.
						if (count >= tIdxs.Length) {
							return ;
						}
						break ;
					}
				}
			}
		}
		deleteThisPageIfVoid() ;

		if (_next != null) {
			_next.deleteLines( tIdxs, ref count ) ;
		}
	}

	// 上位から，指定数消去
	public void deleteMembers_fromTop( ref int count ) {
		// Removes the first count occupied lines in scan order, counting count down; on return
		// count holds how many could not be removed because the list ran out.
		if (count < 1) {
			return ;
		}

		int i ;
		uint fl		= 0x01 ;

		for( i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( ((_regFlag & fl ) != 0) ) { // 値が設定されている
				_members[ i ] =  null ;
				uint del = (~fl) ;
				_regFlag &= del ;
				_base.__length-- ;

				count-- ;
				if (count < 1) {
					return ;
				}
			}
		}
		deleteThisPageIfVoid() ;

		if (_next != null) {
			_next.deleteMembers_fromTop( ref count ) ;
		}
	}


	// 削除
	public bool delete_wM( int numb ) {
		lock( SyncRoot ) { // LockTarget
		return delete( numb ) ;
		}
	}
	/// <summary>
	/// notDeleteThisPage keeps an empty page linked so that an iterator stopped on it can still
	/// move on.
	/// </summary>
	public bool deleteByLocalIndex( int lIdx, bool notDeleteThisPage ) {
		// lIdx is a slot of this page only; false comes back when it is already empty.
		uint fl		= 0x01 ;

		fl <<= lIdx ;
		// 値が設定されている
		if ((_regFlag & fl ) == fl) {
			_members[ lIdx ] = null ;
			uint del = (~fl) ;
			_regFlag &= del ;
			_base.__length-- ;
			if (notDeleteThisPage == false) {
				deleteThisPageIfVoid() ;
			}
			return true ;
		}
		return false ;
	}

	// 前方設定index を指定して，キーに対する　エントリをdeleteする，これが便利．
	public bool delete( int[] pIdx, bool notDeleteThisPage ) {
		// pIdx is [page, slot]; the page is looked up by number walking forward from here.
		if (pIdx[0] != _page) {
			if (_next != null) {
				return _next.delete( pIdx, notDeleteThisPage ) ;
			}
			// おかしなことになる．
			return false ;
		}
		return deleteByLocalIndex( pIdx[1], notDeleteThisPage ) ; // 前方設定index は，ローカルページindex(0オリジン)
	}

	// numbをキーに削除．
	public bool delete( int numb ) {
		// Removes the first line with this index and unlinks its page if that leaves it empty.
		return delete( numb,false ) ;
	}
	// numbをキーに削除．  locked.
	public bool delete( int numb ,bool notDeleteThisPage ) {
		// notDeleteThisPage keeps an emptied page linked, as deleteByLocalIndex does.
		int i ;
		uint fl		= 0x01 ;

		for( i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( ((_regFlag & fl ) != 0) && ( _numb[i] == numb ) ) { // 値が設定されている
				_members[ i ] = null ;
				uint del = (~fl) ;
				_regFlag &= del ;
				_base.__length-- ;
				if (notDeleteThisPage == false) {
					deleteThisPageIfVoid() ;
				}
				return true ;
			}
		}

		if (_next != null) {
			return _next.delete( numb,notDeleteThisPage ) ;
		}
		return false ;
	}

	// 自身のページが空なら，リンクから外す．先頭ページは外さない．
	private void deleteThisPageIfVoid() {
		// The root is never unlinked, so a chain keeps at least one page. An unlinked page keeps
		// its own _next and _prev, so a walk that is on it can still go on.
		if (_regFlag != 0) {
			return ;
		}
		if (_prev == null) {
			return ;
		}

		// 自ページを，機能的に削除
		if (_next != null) {
			// Middle page: its neighbours are joined and the tail stays.
			_prev._next = _next ;
			_next._prev = _prev ;
			return ;

		}
		// リンク再編集
		_prev._next = null ;
		// When the last page is removed, the tail moves back one page.
		Tail = _prev ;
	}

	// 一致した文字を置き換える
	public void swapch(char old_ch,char new_ch) {
		// Replaces every old_ch with new_ch in each non-null line, skipping lines that lack it;
		// the result is the same as String.Replace(char, char).
		uint fl		= 0x01 ;

		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( ((_regFlag & fl ) != 0) && (_members[i] != null) && (_members[i].Length>0)) { // 値が設定されている
				bool found = false ;
				for( int j=0 ; j<_members[i].Length ; j++) {
					if (_members[i][j] == old_ch) {
						found = true ;
					}
				}
				if (found == false) {
					continue ;
				}
				System.Text.StringBuilder dest = new System.Text.StringBuilder(256) ;
				for( int j=0 ; j<_members[i].Length ; j++) {
					if (_members[i][j] == old_ch) {
						dest.Append(new_ch) ;
					}
					else {
						dest.Append(_members[i][j]) ;
					}
				}
				_members[i] = dest.ToString() ;
			}
		}

		if (_next != null) {
			_next.swapch(old_ch,new_ch) ;
		}
	}
	public void swap_str(string sOld,string sNew) {
		// Checks run only on the root: an old string rejected by KjString.isNOZLS ends the call,
		// and a null new string becomes "", so matches are deleted.
		if (_prev == null) {
			if (KjString.isNOZLS(sOld)) {
				return ;
			}
			// sOld must be non-empty, otherwise Replace throws.
			if (sNew == null) {
				sNew = "" ;
			}
		}

		uint fl		= 0x01 ;

		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			// Only lines that contain sOld are rewritten.
			if ( ((_regFlag & fl ) != 0) && (_members[i] != null)
				&& (_members[i].IndexOf(sOld) >= 0)

			) { // 値が設定されている
				_members[i] = _members[i].Replace(sOld , sNew ) ;
			}
		}

		if (_next != null) {
			_next.swap_str(sOld,sNew) ;
		}
	}

	// 小文字に変換する
	public void toLower() {
		// Lowers every non-null line in place using the current culture.
		uint fl		= 0x01 ;

		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( ((_regFlag & fl ) != 0) && (_members[i] != null)) { // 値が設定されている
				_members[i] = _members[i].ToLower() ;
			}
		}

		if (_next != null) {
			_next.toLower() ;
		}
		return ;
	}


	// "", null member を削除する
	public void deleteAllIfEmpty( int mode = 7 ) {
		// mode bits: 1 null lines, 2 empty lines, 4 lines of only space, tab and full-width space,
		// 8 the same plus CR and LF; the default 7 covers 1, 2 and 4. Bit 8 is tried only when bit
		// 4 is clear, since the else-if chain stops at bit 4.
		int i ;
		uint fl		= 0x01 ;

		for( i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( ((_regFlag & fl ) != 0) ) { // 値が設定されている
				bool toBeDelete = false ;

				if (_members[ i ] == null) {
					if ((mode & 1) == 1) {
						toBeDelete = true ;
					}
				}
				else if (_members[ i ].Length < 1) {
					if ((mode & 2) == 2) {
						toBeDelete = true ;
					}
				}
				else if ((mode & 4) == 4) { // 半角スペース，全角スペース，タブのみ
					KjString kjs = new KjString(_members[ i ]) ;
					kjs.skip_theseChars( " \t　",true,null ) ;
					if (kjs.NOZLS) {
						toBeDelete = true ;
					}
				}
				else if ((mode & 8) == 8) { // 半角スペース，全角スペース，タブ,CR,Lfのみ
					KjString kjs = new KjString(_members[ i ]) ;
					kjs.skip_theseChars( " \t　\r\n",true,null ) ;
					if (kjs.NOZLS) {
						toBeDelete = true ;
					}
				}

				if (toBeDelete == false) {
					continue ;
				}

				_members[i] = null ;

				uint rFlag = ~fl ;
				_regFlag &= rFlag ;
				_base.__length-- ;
				continue ;
			}
		}

		// きれいにする
		deleteThisPageIfVoid() ;

		if (_next != null) {
			_next.deleteAllIfEmpty(mode) ;
		}
	}


	// 格納している文字を対象に文字列完全一致処理
	public int deleteOne_ssC( string str ) {
		// Removes the first line equal to str (ordinal) and returns its index; a null str removes
		// the first null line.
		return deleteOne_byString( str, false ) ;
	}
	/// <summary>
	/// str is lowered here, and each line is lowered before it is compared.
	/// </summary>
	public int deleteOne_igC( string str ) {
		if (str != null) {
			str = str.ToLower() ;
		}
		return deleteOne_byString( str, true ) ;
	}
	
	// 格納している文字を対象に文字列完全一致処理
	private int deleteOne_byString( string str, bool toLower ) {
		// With toLower, str must already be lowered, as deleteOne_igC does; each line is lowered
		// for the comparison only.
		string dest ;
		int i,idx ;
		uint fl		= 0x01 ;

		for( i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( ((_regFlag & fl ) != 0) ) { // 値が設定されている
				// null 処理
				if (_members[ i ] == null) {
					if (str != null) {
						continue ;
					}
					// str と _members[i] が共にnull処理
					idx = _numb[i] ;
					_members[i] = null ;
					uint delMask = (~fl) ;
					_regFlag &= delMask ;
					_base.__length-- ;
					deleteThisPageIfVoid() ;
					return idx ;
				}
				// 以下 _members[ i ] != null

				if (str == null) {
					continue ;
				}
				if (toLower) {
					dest = _members[ i ].ToLower() ;
					if (dest.Equals( str )) {
						idx = _numb[i] ;
						_members[i] = null ;
						uint delMask = (~fl) ;
						_regFlag &= delMask ;
						_base.__length-- ;
						deleteThisPageIfVoid() ;
						return idx ;
					}
				}
				else {
					if (_members[ i ].Equals( str )) {
						idx = _numb[i] ;
						_members[i] = null ;
						uint delMask = (~fl) ;
						_regFlag &= delMask ;
						_base.__length-- ;
						deleteThisPageIfVoid() ;
						return idx ;
					}
				}
			}
		}
		if (_next != null) {
			return _next.deleteOne_byString( str, toLower ) ;
		}
		return NullIndex ;
	}
	
	/// <summary>
	/// Lines are trimmed of space, tab and full-width space before being compared with str; str
	/// itself is not trimmed.
	/// </summary>
	public int deleteOne_byString2( string str ) {
		string dest ;
		int i,idx ;
		uint fl		= 0x01 ;

		for( i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( ((_regFlag & fl ) != 0) ) { // 値が設定されている
				// null 処理
				if (_members[ i ] == null) {
					if (str != null) {
						continue ;
					}
					// str と _members[i] が共にnull処理
					idx = _numb[i] ;
					_members[i] = null ;
					uint delMask = (~fl) ;
					_regFlag &= delMask ;
					_base.__length-- ;
					deleteThisPageIfVoid() ;
					return idx ;
				}
				// 以下 _members[ i ] != null

				if (str == null) {
					continue ;
				}
				// Example: a stored "  abc\t" matches str "abc".
				dest = _members[i].Trim(' ','\t','　') ;
				
				if (dest.Equals( str ) == false) {
					continue ;
				}
					
				idx = _numb[i] ;
				_members[i] = null ;
				uint delMask2 = (~fl) ;
				_regFlag &= delMask2 ;
				_base.__length-- ;
				deleteThisPageIfVoid() ;
				return idx ;
			}
		}
		if (_next != null) {
			return _next.deleteOne_byString2( str ) ;
		}
		return NullIndex ;
	}


	// 条件に一致したメンバーを全て削除する．
	public void deleteALL_if( string str, cmpMode mode = cmpMode.equals ) {
		// Removes every line that passes all requested tests. Example: startsWith|notEndsWith with
		// "a" removes "ab" but keeps "aa". The default mode removes lines equal to str.
		if (_prev==null) { // ルート初期化
			if (str != null) {
				if ((mode & cmpMode.ignoreCase) == cmpMode.ignoreCase) {
					str = str.ToLower() ;
				}
			}
		}

		uint fl		= 0x01 ;

		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ((_regFlag & fl ) == 0) {
				continue ;
			}
			string dest = _members[i] ;

			// With both strings present each set flag is a condition; a mode with no test flag
			// removes every non-null line.
			if ( dest != null && str != null ) {
				if ((mode & cmpMode.ignoreCase) == cmpMode.ignoreCase) {
					dest = dest.ToLower() ;
				}
				if ((mode & cmpMode.startsWith) == cmpMode.startsWith) {
					if (dest.StartsWith( str ) == false) {
						continue ;
					}
				}
				if ((mode & cmpMode.notStartsWith) == cmpMode.notStartsWith) {
					if (dest.StartsWith( str ) == true) {
						continue ;
					}
				}
				if ((mode & cmpMode.endsWith) == cmpMode.endsWith) {
					if (dest.EndsWith( str ) == false) {
						continue ;
					}
				}
				if ((mode & cmpMode.notEndsWith) == cmpMode.notEndsWith) {
					if (dest.EndsWith( str ) == true) {
						continue ;
					}
				}
				if ((mode & cmpMode.equals) == cmpMode.equals) {
					if (dest.Equals( str ) == false) {
						continue ;
					}
				}
				if ((mode & cmpMode.notEquals) == cmpMode.notEquals) {
					if (dest.Equals( str ) == true) {
						continue ;
					}
				}
				if ((mode & cmpMode.include) == cmpMode.include) {
					if (dest.IndexOf( str ) < 0) {
						continue ;
					}
				}
				if ((mode & cmpMode.notContains) == cmpMode.notContains) {
					if (dest.IndexOf( str ) >= 0) {
						continue ;
					}
				}
				
				_members[ i ] = null ;
				uint del = (~fl) ;
				_regFlag &= del ;
				_base.__length-- ;				
				continue ;
			}
			// Reached only when dest or str is null.
			if ((mode & cmpMode.equals) == cmpMode.equals) {
				// With equals, two nulls match; with notEquals, any pair other than two nulls is
				// removed.
				if (dest == null && str == null) {
					_members[ i ] = null ;
					uint del = (~fl) ;
					_regFlag &= del ;
					_base.__length-- ;
				}
			}
			if ((mode & cmpMode.notEquals) == cmpMode.notEquals) {
				if (dest == null && str == null) {
					continue ;
				}
				_members[ i ] = null ;
				uint del = (~fl) ;
				_regFlag &= del ;
				_base.__length-- ;
			}
		}

		// きれいにする
		deleteThisPageIfVoid() ;

		if (_next != null) {
			_next.deleteALL_if(str,mode) ;
		}
	}

	// 正規表現によって文削除
	public enum RemoveMode {
		RegexUnmatch = 0x01 ,
		RegexMatch   = 0x02 ,
		/// <summary>
		/// OnRemoveMatch removes lines the pattern matches; OnLeaveMatch keeps them and removes the
		/// rest.
		/// </summary>
		OnRemoveMatch = RegexMatch ,
		OnLeaveMatch  = RegexUnmatch
	}
	/// <summary>
	/// Deletes lines that match or do not match, depending on rmv. Null lines are kept, and a regex
	/// error keeps the line.
	/// </summary>
	public void applyRegex( System.Text.RegularExpressions.Regex rgx,RemoveMode rmv  ) {
		uint fl		= 0x01 ;

		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			bool dell = false ;
			// The while runs at most once and serves as a guarded block, because break follows the
			// test unconditionally.
			while ( ((_regFlag & fl ) != 0) && (_members[i] != null)) { // 格納内容nullは参照しない
				try {
					System.Text.RegularExpressions.Match m = rgx.Match( _members[i] ) ;
					if ( m.Success == true ) {
						if (rmv == RemoveMode.RegexMatch) {
							dell = true ;
						}
					}
					else {
						if (rmv == RemoveMode.RegexUnmatch) {
							dell = true ;
						}
					}
				} catch {
				}
				break ;
			}
			if (dell == false) continue ;

			_members[ i ] = null ;
			uint del = (~fl) ;
			_regFlag &= del ;
			_base.__length-- ;
		}

		// きれいにする
		deleteThisPageIfVoid() ;

		if (_next != null) {
			_next.applyRegex( rgx,rmv  ) ;
		}
	}

	
	
	// 両側文字で挟まれた全部を削除 (大文字小文字無視)
	public void deleteALL_embracedBy_igC( string strA, string strB ) {
		// Removes lines that start with strA and end with strB after lowering both; a null tag
		// ends the call when made on the root.
		if (_prev==null) { // ルート初期化
			if (strA == null || strB == null) {
				return ;
			}
			strA = strA.ToLower() ;
			strB = strB.ToLower() ;
		}
		uint fl		= 0x01 ;

		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( ((_regFlag & fl ) != 0) && (_members[i] != null)  ) { // 値が設定されている
				string dest = _members[i].ToLower() ;
					
				// Example: strA "<!--" and strB "-->" remove "<!-- x -->".
				if ( dest.StartsWith( strA ) == false || dest.EndsWith( strB ) == false) {
					continue ;
				}
				_members[ i ] = null ;
				uint del = (~fl) ;
				_regFlag &= del ;
				_base.__length-- ;
				continue ;
			}
		}

		// きれいにする
		deleteThisPageIfVoid() ;

		if (_next != null) {
			_next.deleteALL_embracedBy_igC( strA, strB ) ;
		}
	}

	// 両側文字で挟まれた全部を削除
	public void deleteALL_embracedBy( string strA, string strB ) {
		// Case-sensitive form, using culture-sensitive StartsWith and EndsWith.
		if (_prev==null) { // ルート初期化
			if (strA == null || strB == null) {
				return ;
			}
		}

		uint fl		= 0x01 ;

		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( ((_regFlag & fl ) != 0) && (_members[i] != null )  ) { // 値が設定されている
				if ( _members[ i ].StartsWith(strA) == false|| _members[ i ].EndsWith(strB) == false) {
					continue ;
				}
				_members[ i ] = null ;
				uint del = (~fl) ;
				_regFlag &= del ;
				_base.__length-- ;
				continue ;
			}
		}

		// きれいにする
		deleteThisPageIfVoid() ;

		if (_next != null) {
			_next.deleteALL_embracedBy( strA, strB ) ;
		}
	}
	
	// 両側文字で挟まれた全部を削除
	public void deleteALL_embracedBy( char ch0, char ch1 ) {
		// Lines shorter than two characters are kept. Example: '(' and ')' remove "(x)" and "()"
		// but not "(".
		uint fl		= 0x01 ;

		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( ((_regFlag & fl ) != 0) && (_members[i] != null)  ) { // 値が設定されている
				if ( _members[ i ].Length < 2) {
					continue ;
				}
				if ( _members[ i ][ 0 ] != ch0) {
					continue ;
				}
				if ( _members[ i ][ _members[i].Length-1 ] != ch1) {
					continue ;
				}
				_members[ i ] = null ;
				uint del = (~fl) ;
				_regFlag &= del ;
				_base.__length-- ;
				continue ;
			}
		}

		// きれいにする
		deleteThisPageIfVoid() ;

		if (_next != null) {
			_next.deleteALL_embracedBy( ch0, ch1 ) ;
		}
	}

	/// <summary>
	/// Empties every page and unlinks all non-root pages; the sequence number returns to the start
	/// index.
	/// </summary>
	public void deleteALL() {
		// The count and sequence number are reset on the root; each page then clears its slots and
		// unlinks itself, the root excepted.
		if (_prev == null) {
			__length     = 0 ;
			_regSeqNumber   = __start_index ;
		}
		for( int i=0 ; i<_membNum ; i++ ) {
			_members[i] = null ;
		}
		_regFlag   = 0 ;
		// The page keeps its own _next after unlinking, so the recursion below still reaches the
		// rest.
		deleteThisPageIfVoid() ;

		if (_next!= null) {
			_next.deleteALL() ;
		}
	}
	public void deleteALL_wM() {
		lock( SyncRoot ) { // LockTarget
			deleteALL();
		}
	}

	// 最大インデックスのメンバーに追記する．追記できなければ put する．
	// wMヤメてます．(lock中のputが，lock中に干渉するため)
	public int appendTo_largestIndexMember( string str ) {
		// Appends str to the line with the highest index, or puts it as a new line when the list
		// is empty or that line cannot be found; returns the index that received the text.
		int min = 0 ;
		int max = 0 ;
		if (! getIndex_MinMax( ref min, ref max )) {
			// 要素なし
			return put( str ) ;
		}
		if (! appendTo( max, str ) ) {
			log("[?][appendTo_largestIndexMember] cannot append! maxIndex="+max) ;
			return put( str ) ;
		}
		return max ;
	}
	
	// 最小インデックス, 最大インデックス を戻す
	public bool getIndex_MinMax( ref int min, ref int max ) {
		// Must start on the root, which seeds min and max from the first line; false only for an
		// empty list. Example: indexes 4, 1, 9 give min 1 and max 9.
		if (_prev==null) {
			log("[getIndex_Largest]  searching start...") ;
			min = getTopIndex(false) ;
			max = min ;
			if (min == NullIndex) {
				return false ;
			}
		}

		uint fl		= 0x01 ;

		// ビットフラグ
		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( ((_regFlag & fl ) != 0)) {
				if (_numb[i] > max) {
					max = _numb[i] ;
				}
				if (_numb[i] < min) {
					min = _numb[i] ;
				}
			}
		}

		if (_next != null) {
			return _next.getIndex_MinMax( ref min,ref max ) ;
		}
		log("[getIndex_MinMax] This is Last page.  min="+min+" max="+max ) ;
		return true ;
	}

	// minimumN より大きく，ignoreAEindex より小さい最大のindex を戻す
	public int getIndex_MAX( int minimumN,int ignoreAEindex ) {
		// Largest index strictly between minimumN and ignoreAEindex, or minimumN itself when none
		// lies between. Example: indexes 2, 5, 8 with (3, 8) give 5.
		uint fl		= 0x01 ;

		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ( ((_regFlag & fl ) != 0) && _numb[i] < ignoreAEindex && _numb[i] > minimumN ) {
				minimumN = _numb[i] ;
			}
		}

		if (_next != null) {
			return _next.getIndex_MAX( minimumN, ignoreAEindex ) ;
		}
		return minimumN ;
	}

	// 最初の区切り文字で前後に2分割する
	public static string[] split_by( string src, string delim ) {
		// Splits at the first delim only. Example: "a=b=c" with "=" gives {"a", "b=c"}, "a=" gives
		// {"a", ""}, and no delim gives {src, null}.
		string[] rt = new string[2] ;
		rt[0] = null ;
		rt[1] = null ;
		if (src == null) {
			return rt ;
		}
		if (delim == null) {
			rt[0] = src ;
			rt[1] = null ;
			return rt ;
		}
		int pos = src.IndexOf( delim ) ;
		if (pos < 0) {
			rt[0] = src ;
			rt[1] = null ;
			return rt ;
		}
		if (pos == 0) {
			rt[0] = "" ;
		} else {
			rt[0] = src.Substring( 0, pos ) ;
		}
		rt[1] = src.Substring( pos + delim.Length ) ;
		if (rt[1] == null) {
			rt[1] = "" ;
		}
		return rt ;
	}

	public int split_byString( byte[] src, string delim, bool regZLyes, string regIfZL ) {
		// Decodes src as ASCII, splits it with add and returns the total Length, lines that were
		// there before included.
		string uni_str = ByteConv.Ascii2Uni( src ) ;
		split_byString( uni_str, delim, regZLyes, regIfZL ) ;
		return Length ;
	}
	public bool split_byString( string src, string delim ) {
		// Empty pieces are dropped.
		return split_byString( src, delim, false, null ) ;
	}
	// 区切り文字列で分割して add する．末尾が区切り文字列で終わっていたら true
	public bool split_byString( string src, string delim, bool regZLyes, string regIfZL = null ) {
		// Adds each piece between delimiters at the end of the list; an empty piece from two
		// delimiters in a row or one at the start is added as regIfZL only with regZLyes. Returns
		// true when src ends with delim. Example: "a,,b," adds "a" and "b" and returns true.
		if (KjString.isNOZLS(src)) {
			return false ;
		}
		if (KjString.isNOZLS(delim)) {
			return false ;
		}

		int cur = 0 ;
		do {
			int pos = src.IndexOf( delim, cur ) ;
			if (pos < 0) {
				add( src.Substring( cur ) ) ;
				return false ;
			}
			if (pos == cur) {
				if (regZLyes) {
					add( regIfZL ) ;
				}
				cur += delim.Length ;
			} else {
				add( src.Substring( cur, pos-cur ) ) ;
				cur = pos + delim.Length ;
			}
			// Ending right after a delimiter adds no trailing empty piece.
			if (cur == src.Length) {
				return true ;
			}
		} while (cur < src.Length) ;
		return false ;
	}

	public bool split_byCode( string encType, KjByte src, int offs, int len, byte[] lit, int litLen, bool regNull, string regNullStr ) {
		// offs and len are shifted by src.StartPos before the raw buffer goes to the byte-array
		// overload; false when the end lies past src.x_len.
		offs += src.StartPos ;
		// len is turned into an end position, counted from StartPos.
		len  += src.StartPos ;
		if (len > src.x_len) {
			return false ;
		}
		return split_byCode( encType, src.Buffer, offs, len, lit, litLen, regNull, regNullStr ) ;
	}

	// 改行コードで分割する
	public int split_byLine( string src ) {
		// Splits on the line break found in src and keeps empty lines as "".
		string crlf = KjString.detectCRLFstring( src, KjString.CrLf ) ;
		split_byString( src, crlf, true, "" ) ;
		// Returns the total line count, lines present before the call included.
		return Length ;
	}

	public int split_byChar_useEsc( string src, char key, bool regZLS, char escS, char escE ) {
		// escS and escE bracket text in which key does not split.
		return split_byChar( src, key, regZLS, true, escS, escE ) ;
	}
	// 同じ文字で囲む
	public int split_byChar_useEsc( string src, char key, bool regZLS, char esc ) {
		// With one escape character, each occurrence toggles the escaped state, like quotes.
		return split_byChar_useEsc( src, key, regZLS, esc, esc ) ;
	}
	public int split_byChar_noEsc( string src, char key, bool regZLS ) {
		// The '*' arguments are fillers; with escYes false the escape characters are not looked
		// at.
		return split_byChar( src, key, regZLS, false, '*', '*' ) ;
	}

	// 区切り文字で分割して put する．escS～escE で囲まれた区切り文字は無視
	private int split_byChar( string src, char key, bool regZLS, bool escYes, char escS, char escE ) {
		// Puts each piece between unescaped key characters and counts them; escape characters stay
		// in the pieces. Example: "a,(b,c),d" with ',' and brackets '(' ')' puts "a", "(b,c)" and
		// "d".
		int cnt = 0 ;
		if (src == null) {
			return 0 ;
		}
		string str ;
		System.Text.StringBuilder sb = new System.Text.StringBuilder(512) ;
		char[] chars = src.ToCharArray() ;
		int nest = 0 ;
		for( int i=0 ; i<chars.Length ; i++ ) {
			if (chars[i] == key) {
				// Splits only outside an escape; inside one, key is kept as text.
				if (escYes == false || nest == 0) {
					str = sb.ToString() ;
					// A piece that KjString.isNOZLS rejects is put as "" only with regZLS.
					if (KjString.isNOZLS(str)) {
						if (regZLS) {
							put( "" ) ;
							cnt++ ;
						}
					} else {
						put( str ) ;
						cnt++ ;
					}
					sb = new System.Text.StringBuilder(512) ;
				} else {
					sb.Append( chars[i] ) ;
				}
			} else {
				sb.Append( chars[i] ) ;
				if (escYes) {
					// With distinct brackets the depth counts nesting, so "((" needs two ")" to
					// close.
					if (escS != escE) {
						if (chars[i] == escS) {
							nest++ ;
						}
						if (chars[i] == escE) {
							nest-- ;
						}
					} else if (chars[i] == escS) {
						// With one character the state just flips, so nesting is not possible.
						if (nest > 0) {
							nest = 0 ;
						} else {
							nest = 1 ;
						}
					}
				}
			}
		}
		// If an escape is still open at the end, the leftover text is dropped.
		if (escYes == false || nest == 0) {
			str = sb.ToString() ;
			if (KjString.isNOZLS(str)) {
				if (regZLS) {
					put( "" ) ;
					cnt++ ;
				}
			} else {
				put( str ) ;
				cnt++ ;
			}
		}
		return cnt ;
	}

	// su_src の先頭から取り出して自分に put する
	public int moveFrom( StringUtil su_src ) {
		// -1 means no limit: every line of su_src is moved.
		return moveFrom( su_src, -1 ) ;
	}
	/// <summary>
	/// Moves lines from the top of su_src; count &lt; 0 means all. The moved lines get new indexes
	/// here.
	/// </summary>
	public int moveFrom( StringUtil su_src, int count ) {
		int moved = 0 ;
		while (su_src != null) {
			if (count >= 0 && moved >= count) {
				break ;
			}
			string str = null ;
			// Null lines move too; only the end of su_src or the count stops the loop.
			if (su_src.getTop( ref str, true ) == su_src.NullIndex) {
				break ;
			}
			put( str ) ;
			moved++ ;
		}
		return moved ;
	}
	// flags : ":NULL:", ":ZLS:", ":NOZLS:" で停止条件, ":WITH_STOPPER:" で停止行も移動, ":TAIL:" で末尾から
	public int moveFrom( StringUtil su_src, string flags ) {
		// :NOZLS: sets bits 1 and 2, stopping on null or empty lines; bit 4 moves the stopper as
		// well, and bit 8 pops from the tail.
		uint mode = 0 ;
		string str ;
		int moved = 0 ;
		int tIdx = su_src.NullIndex ;
		if (flags != null) {
			if (flags.IndexOf(":NULL:") >= 0) {
				mode |= 1 ;
			}
			if (flags.IndexOf(":ZLS:") >= 0) {
				mode |= 2 ;
			}
			if (flags.IndexOf(":NOZLS:") >= 0) {
				mode |= 3 ;
			}
			if (flags.IndexOf(":WITH_STOPPER:") >= 0) {
				mode |= 4 ;
			}
			if (flags.IndexOf(":TAIL:") >= 0) {
				mode |= 8 ;
			}
		}
		while (su_src != null) {
			str = null ;
			if ((mode & 8) == 8) {
				// From the tail, tIdx receives the popped index but is not used.
				if (su_src.getTail( true, ref str, ref tIdx ) == false) {
					break ;
				}
			}
			else if (su_src.getTop( ref str, true ) == su_src.NullIndex) {
				break ;
			}

			// The stopper has already been popped, so without :WITH_STOPPER: it is dropped.
			// Example: ":ZLS:" on "a", "", "b" moves "a", discards "" and leaves "b".
			if (str == null && (mode & 1) == 1) {
				if ((mode & 4) == 4) {
					put( str ) ;
					moved++ ;
				}
				break ;
			}
			// A null str gets here only when the null stop is off; it is then moved as it is.
			if (str != null && str.Length < 1 && (mode & 2) == 2) {
				if ((mode & 4) == 4) {
					put( str ) ;
					moved++ ;
				}
				break ;
			}
			put( str ) ;
			moved++ ;
		}
		return moved ;
	}

	// 全メンバーを連結して戻す
	public string get_connectedValue( string separator ) {
		// Joins the lines from this page on with separator between them; null lines are left out.
		// Example: "a", null, "b" with "," give "a,b".
		return get_connectedValue( separator, false ) ;
	}
	public string get_connectedValue( string separator, bool apdAtLast ) {
		System.Text.StringBuilder sb = new System.Text.StringBuilder(2048) ;
		_get_connectedValue( ref sb, separator, true ) ;
		// apdAtLast adds one separator after the last line, giving "a,b," in the example above.
		if (apdAtLast && separator != null) {
			sb.Append( separator ) ;
		}
		return sb.ToString() ;
	}
	/// <summary>
	/// init stays true until the first occupied slot is written, so the separator goes only between
	/// lines. Null lines add no separator.
	/// </summary>
	private bool _get_connectedValue( ref System.Text.StringBuilder sb, string separator, bool init ) {
		uint fl		= 0x01 ;

		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ((_regFlag & fl) == 0) {
				continue ;
			}
			// The first occupied slot counts as first even when null, so null followed by "b"
			// gives ",b".
			if (init) {
				if (_members[i] != null) {
					sb.Append( _members[i] ) ;
				}
				init = false ;
				continue ;
			}
			if (_members[i] == null) {
				continue ;
			}
			if (separator != null) {
				sb.Append( separator ) ;
			}
			sb.Append( _members[i] ) ;
		}

		if (_next == null) {
			return true ;
		}
		return _next._get_connectedValue( ref sb, separator, init ) ;
	}
	/// <summary>
	/// Each non-null line is wrapped as pref + line + tail.
	/// </summary>
	private bool _get_connectedValue( ref System.Text.StringBuilder sb, string separator, bool init, string pref, string tail ) {
		uint fl		= 0x01 ;

		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ((_regFlag & fl) == 0) {
				continue ;
			}
			if (init) {
				if (_members[i] != null) {
					if (pref != null) {
						sb.Append( pref ) ;
					}
					sb.Append( _members[i] ) ;
					if (tail != null) {
						sb.Append( tail ) ;
					}
				}
				init = false ;
				continue ;
			}
			if (_members[i] == null) {
				continue ;
			}
			if (separator != null) {
				sb.Append( separator ) ;
			}
			if (pref != null) {
				sb.Append( pref ) ;
			}
			sb.Append( _members[i] ) ;
			if (tail != null) {
				sb.Append( tail ) ;
			}
		}

		if (_next == null) {
			return true ;
		}
		return _next._get_connectedValue( ref sb, separator, init, pref, tail ) ;
	}
	/// <summary>
	/// Example: pref "[", tail "]" and separator "," give "[a],[b]".
	/// </summary>
	public string get_connectedValue( string separator, bool apdAtLast, string pref, string tail ) {
		System.Text.StringBuilder sb = new System.Text.StringBuilder(2048) ;
		_get_connectedValue( ref sb, separator, true, pref, tail ) ;
		if (apdAtLast && separator != null) {
			sb.Append( separator ) ;
		}
		return sb.ToString() ;
	}

	// 全メンバーを配列で戻す
	public string[] asStringArray { get {
		// Copies the lines in scan order, null lines included, into an array sized by Length; an
		// empty list gives null, as does any exception.
		try {
			string[] rt = new string[ Length ] ;
			if (rt == null || rt.Length < 1) {
				return null ;
			}
			int idx = 0 ;
			_get_asStringArray( ref rt, ref idx ) ;
			return rt ;
		} catch {
		}
		return null ;
	}}
	private void _get_asStringArray( ref string[] str, ref int idx ) {
		// idx is shared through the recursion so each page continues where the previous one
		// stopped.
		uint fl		= 0x01 ;

		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ((_regFlag & fl) != 0) {
				str[idx] = _members[i] ;
				idx++ ;
			}
		}

		if (_next != null) {
			_next._get_asStringArray( ref str, ref idx ) ;
		}
	}

	// 0 から番号を振り直して，順に連結する
	public string x_connectAll( string separator ) {
		System.Text.StringBuilder sb = new System.Text.StringBuilder(2048) ;
		// count(0) rewrites every index to 0..n-1 in scan order and, on the root, sets StartIndex
		// 0 and NullIndex -1; the change stays after this call. A null line appends nothing but
		// still gets its separator.
		int num = count( 0 ) ;
		for( int i=0 ; i<num ; i++ ) {
			if (i == 0) {
				sb.Append( getString( i ) ) ;
			} else {
				if (separator != null) {
					sb.Append( separator ) ;
				}
				sb.Append( getString( i ) ) ;
			}
		}
		return sb.ToString() ;
	}

	// "key<Separator>value" 形式の区切り文字
	public string Separator {
		get { return _base.__separator ; }
		set {
			string sep = value ;
			// A separator that KjString.isNOZLS rejects is replaced by ":".
			if (KjString.isNOZLS(sep)) {
				sep = ":" ;
			}
			_base.__separator = sep ;
		}
	}

	public string getValue_igC( string key, string def = null ) {
		// Finds the first line starting with key + Separator, ignoring case, and returns the first
		// word after it.
		return getValue_igC( key, def, false, false ) ;
	}
	public string getValue_wM( string key, string def = null ) {
		// Uses the case-sensitive lookup under the lock.
		lock( SyncRoot ) { // LockTarget
		return getValue_ssC( key, def, false, false ) ;
		}
	}
	public string getValue_igC( string key, string def, bool deleteYes, bool bs_esc ) {
		// Example with ":": key "port" matches a line beginning "PORT:", and the value is read
		// from the text after it.
		string key_sep = key + Separator ;
		string line = null ;
		line = get_startsWith_igC( key_sep, deleteYes ) ;
		if (line == null) {
			return def ;
		}
		return _getValue( line, key_sep, def, true, bs_esc ) ;
	}
	public string getValue_ssC( string key, string def = null ) {
		return getValue_ssC( key, def, false, false ) ;
	}
	public string getValue_ssC( string key, string def, bool deleteYes, bool bs_esc ) {
		string key_sep = key + Separator ;
		string line = null ;
		line = get_startsWith( key_sep, deleteYes ) ;
		if (line == null) {
			return def ;
		}
		return _getValue( line, key_sep, def, false, bs_esc ) ;
	}
	/// <summary>
	/// Takes the first word after key+separator; def on failure.
	/// </summary>
	private string _getValue( string str, string key_with_separator, string def, bool noCaseYes, bool bs_esc ) {
		try {
			// Divide splits at key + separator and useLatter keeps the rest, from which
			// skipGet_oneWord takes one word; bs_esc is passed to it.
			KjString kjs = new KjString( str ) ;
			if (noCaseYes) {
				if (kjs.Divide_igC( key_with_separator, null ) == false) {
					return def ;
				}
			} else if (kjs.Divide( key_with_separator, null ) == false) {
				return def ;
			}
			kjs.useLatter() ;
			return kjs.skipGet_oneWord( KjString.SpCrLfString, bs_esc, def ) ;
		} catch {
			return def ;
		}
	}

	// 複数行に渡る値を連結して戻す
	public string getMultiLine_igC( string key, bool deleteYes, string def, bool withSeqChar ) {
		int len ;
		// Collects the key's value and its continuation pieces; unless withSeqChar, every piece
		// after the first loses its first character, then all are joined with no separator.
		StringUtil su = getMultiLine( this, key, deleteYes, StringComparison.OrdinalIgnoreCase ) ;
		if (su == null || (len = su.Length) < 1) {
			return def ;
		}
		if (withSeqChar == false) {
			for( int i=0 ; i<len ; i++ ) {
				if (i != 0) {
					su.subString( i, 1, "", true ) ;
				}
			}
		}
		return su.get_connectedValue( null ) ;
	}
	// key の行と，それに続く空白・タブで始まる行(または同じ key の行)の値を集める
	public StringUtil getMultiLine( StringUtil su_src, string keyx, bool deleteYes, StringComparison sComp ) {
		// Walks su_src with fetchNext. A line starting key + Separator opens a block and adds the
		// part KjString.Divide leaves after Separator; while open, lines starting with space or
		// tab and further key lines are added, and any other line closes it. Example: "a:1", " 2",
		// "b:3", " 4" for key "a" collect two pieces.
		StringUtil rt = new StringUtil( null, 0 ) ;
		string key_sep = keyx + Separator ;
		try {
			StringUtil cur = su_src ;
			StringUtil found = null ;
			int lIdx = -1 ;
			bool inBlock = false ;
			// cur becomes the page that held the last line, so fetchNext resumes there with lIdx.
			for( ; cur != null ; cur = found ) {
				string line = null ;
				int tIdx = cur.fetchNext( ref lIdx, ref line, ref found ) ;
				if (tIdx == cur.NullIndex) {
					break ;
				}
				if (inBlock) {
					// An empty line ends the block.
					if (line.Length > 0 && (line[0] == ' ' || line[0] == '\t')) {
						rt.add( line ) ;
						if (deleteYes) {
							// notDeleteThisPage true keeps the page linked, so found and lIdx stay
							// valid for the next fetchNext.
							found.deleteByLocalIndex( lIdx, true ) ;
						}
					} else if (line.StartsWith( key_sep, sComp )) {
						KjString kjs = new KjString( line ) ;
						if (kjs.Divide( Separator, null )) {
							rt.add( kjs.DivLatter ) ;
						}
						if (deleteYes) {
							found.deleteByLocalIndex( lIdx, true ) ;
						}
					} else {
						inBlock = false ;
					}
				} else if (line.StartsWith( key_sep, sComp )) {
					KjString kjs = new KjString( line ) ;
					if (kjs.Divide( Separator, null )) {
						rt.add( kjs.DivLatter ) ;
						inBlock = true ;
					}
					if (deleteYes) {
						found.deleteByLocalIndex( lIdx, true ) ;
					}
				}
			}
			return rt ;
		} catch {
		}
		return null ;
	}

	public int getValue( string key, int def ) {
		// Case-sensitive lookup; def stays when the value does not convert.
		string val = getValue_ssC( key, null, false, false ) ;
		if (val == null) {
			return def ;
		}
		KjString.convToInteger32( val, ref def ) ;
		return def ;
	}
	public int getValue_asInt( string key, int def ) {
		string val = getValue_ssC( key, null ) ;
		if (val == null) {
			return def ;
		}
		// Examples: "0x1F" gives 31, "12" gives 12, and "abc" gives def.
		int rt ;
		// "0x" values are parsed as hex; anything else as decimal.
		if (val.StartsWith("0x")) {
			try {
				rt = Convert.ToInt32( val, 16 ) ;
			} catch {
				return def ;
			}
			return rt ;
		}
		try {
			rt = Convert.ToInt32( val ) ;
		} catch {
			return def ;
		}
		return rt ;
	}
	public long getValue_asLong( string key, long def ) {
		// Same rules with 64-bit values.
		string val = getValue_ssC( key, null ) ;
		if (val == null) {
			return def ;
		}
		long rt ;
		if (val.StartsWith("0x")) {
			try {
				rt = Convert.ToInt64( val, 16 ) ;
			} catch {
				return def ;
			}
			return rt ;
		}
		try {
			rt = Convert.ToInt64( val ) ;
		} catch {
			return def ;
		}
		return rt ;
	}
	public bool getValue_asBool( string key, bool def, bool deleteYes ) {
		string val = getValue_ssC( key, null, deleteYes, false ) ;
		return KjString.convToBool( val, def ) ;
	}
	public bool getValue_asBool( string key, bool def ) {
		string val = getValue_ssC( key, null ) ;
		return KjString.convToBool( val, def ) ;
	}
	public bool getValue_asBool_igC( string key, bool def ) {
		string val = getValue_igC( key, null ) ;
		return KjString.convToBool( val, def ) ;
	}
	public bool getValue_asBool_wM( string key, bool def ) {
		string val = null ;
		lock( SyncRoot ) { // LockTarget
		// Only the lookup is locked; the conversion runs after the lock is released.
		val = getValue_ssC( key, null ) ;
		}
		return KjString.convToBool( val, def ) ;
	}

	// 区切り文字以降の値全体を戻す
	public string getValueWhole_wC( string key, string def, bool deleteYes, trimMode tMode ) {
		// Returns everything after key + Separator instead of one word, trimmed as tMode says; def
		// when missing or empty. Only one trim runs: Both, else Start, else End.
		string line = get_startsWith( key + Separator, deleteYes ) ;
		if (line == null) {
			return def ;
		}
		KjString kjs = new KjString( line ) ;
		if (kjs.Divide( key + Separator, null ) == false) {
			return def ;
		}
		if (kjs.get_divLatter( true ) == null) {
			return def ;
		}
		if (tMode != trimMode.None) {
			if (tMode == trimMode.Both) {
				kjs.Trim( null, new char[] { ' ', '\t', '\u3000' } ) ;
			}
			else if ((tMode & trimMode.Start) == trimMode.Start) {
				kjs.TrimStart( new char[] { ' ', '\t', '\u3000' } ) ;
			}
			else if ((tMode & trimMode.End) == trimMode.End) {
				kjs.TrimEnd( new char[] { ' ', '\t', '\u3000' } ) ;
			}
		}
		if (kjs.NOZLS) {
			return def ;
		}
		return kjs.String ;
	}
	public string getValueWhole_igC( string key, string def, trimMode tMode ) {
		int[] prevPos = null ;
		return getValueWhole_igC( key, def, false, tMode, ref prevPos ) ;
	}
	public string getValueWhole_igC( string key, string def, bool deleteYes, trimMode tMode ) {
		int[] prevPos = null ;
		return getValueWhole_igC( key, def, deleteYes, tMode, ref prevPos ) ;
	}
	public string getValueWhole_igC( string key, string def, bool deleteYes, trimMode tMode, ref int[] prevPos ) {
		// prevPos lets repeated calls walk through several lines with the same key, as
		// get_startsWith_igC does.
		string line = get_startsWith_igC( key + Separator, deleteYes, ref prevPos ) ;
		if (line == null) {
			return def ;
		}
		KjString kjs = new KjString( line ) ;
		if (kjs.Divide_igC( key + Separator, null ) == false) {
			return def ;
		}
		if (kjs.get_divLatter( true ) == null) {
			return def ;
		}
		if (tMode != trimMode.None) {
			if (tMode == trimMode.Both) {
				kjs.Trim( null, new char[] { ' ', '\t', '\u3000' } ) ;
			}
			else if ((tMode & trimMode.Start) == trimMode.Start) {
				kjs.TrimStart( new char[] { ' ', '\t', '\u3000' } ) ;
			}
			else if ((tMode & trimMode.End) == trimMode.End) {
				kjs.TrimEnd( new char[] { ' ', '\t', '\u3000' } ) ;
			}
		}
		if (kjs.NOZLS) {
			return def ;
		}
		return kjs.String ;
	}

	// 重複を除いたメンバーを集める
	public StringUtil collectUniqueMembers_nM() {
		return collectUniqueMembers( false ) ;
	}
	public StringUtil collectUniqueMembers_wM() {
		return collectUniqueMembers( true ) ;
	}
	/// <summary>
	/// Works on a copy: each distinct text is put once into the result, then every copy of it is
	/// deleted from the work list.
	/// </summary>
	private StringUtil collectUniqueMembers( bool wMyes ) {
		StringUtil work = null ;
		StringUtil rt = new StringUtil( null, 0 ) ;
		if (wMyes) {
			work = duplicate_wL() ;
		} else {
			work = duplicate() ;
		}
		while (true) {
			string str = null ;
			// getTop pops the first remaining line, then every other copy of the same text is
			// found with getIndex and deleted, so each text is put once, in first-seen order.
			int tIdx = work.getTop( ref str, true ) ;
			if (tIdx == NullIndex) {
				break ;
			}
			rt.put( str ) ;
			while (true) {
				tIdx = work.getIndex( str ) ;
				if (tIdx == NullIndex) {
					break ;
				}
				work.delete( tIdx ) ;
			}
		}
		return rt ;
	}

	// copy_mode : 1:index保持, 2:null除外, 4:ZLS除外, 8:一致, 16:後方一致, 32:前方一致, 0x8000:大文字小文字無視
	public void _copyInto( ref StringUtil su_dest, string mat_str, int copy_mode ) {
		string mth = "[_copyInto]" ;
		// copy_mode groups: 2 and 4 drop null and empty lines; one of 8, 16, 32 filters by
		// mat_str, tested in that order so only the lowest set one applies; 1 keeps indexes.
		// Example: mode 9 copies lines equal to mat_str with their indexes.
		uint fl		= 0x01 ;
		StringComparison sc = StringComparison.Ordinal ;
		if ((copy_mode & 0x8000) == 0x8000) {
			sc = StringComparison.OrdinalIgnoreCase ;
		}
		// Log text is built only when a logger is set.
		bool logYes = false ;
		if (Log != null) {
			logYes = true ;
			mth = mth + "[" + mat_str + "]" ;
		}

		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if (logYes) {
				log( mth + "[" + i + "] checking..." ) ;
			}
			if ((_regFlag & fl) == 0) {
				continue ;
			}
			string cur = _members[i] ;
			if (cur == null) {
				if ((copy_mode & 2) == 2) {
					continue ;
				}
			} else if (cur.Length < 1 && (copy_mode & 4) == 4) {
				continue ;
			}

			if ((copy_mode & 8) == 8) {
				if (cur == null) {
					if (mat_str != null) {
						continue ;
					}
				} else if (cur.Equals( mat_str, sc ) == false) {
					continue ;
				}
			}
			else if ((copy_mode & 16) == 16) {
				// A null mat_str throws in EndsWith; a null mat_str therefore fits only mode 8.
				if (cur == null || cur.EndsWith( mat_str, sc ) == false) {
					continue ;
				}
			}
			else if ((copy_mode & 32) == 32) {
				if (cur == null || cur.StartsWith( mat_str, sc ) == false) {
					continue ;
				}
			}

			// add appends at su_dest's tail, so copied lines keep this chain's scan order.
			if ((copy_mode & 1) == 1) {
				su_dest.add( _numb[i], cur ) ;
			} else {
				su_dest.add( cur ) ;
			}
		}

		if (_next != null) {
			if (logYes) {
				log( mth + " Go next page" ) ;
			}
			_next._copyInto( ref su_dest, mat_str, copy_mode ) ;
			return ;
		}
		if (logYes) {
			log( mth + " Reached to Last page" ) ;
		}
	}
	public void copyInto_wL( ref StringUtil su_dest ) {
		// Copies every line with its index under this list's lock; su_dest is not locked.
		lock( SyncRoot ) { // LockTarget
		_copyInto( ref su_dest, null, 1 ) ;
		}
	}
	public void copyInto( ref StringUtil su_dest ) {
		_copyInto( ref su_dest, null, 1 ) ;
	}
	/// <summary>
	/// Copy that keeps the indexes, the settings and the sequence number, with its own lock.
	/// </summary>
	public StringUtil duplicate() {
		// The copy constructor makes an empty root with the same settings, then copyInto adds
		// every line with its index.
		StringUtil rt = new StringUtil( this ) ;
		copyInto( ref rt ) ;
		return rt ;
	}
	public StringUtil duplicate_wL() {
		StringUtil rt = new StringUtil( this ) ;
		copyInto_wL( ref rt ) ;
		return rt ;
	}
	public void appendInto( ref StringUtil su_dest, bool withMutexYes ) {
		// Mode 0: every line, null included, appended with su_dest's own sequence numbers.
		if (withMutexYes) {
			lock( SyncRoot ) { // LockTarget
			_copyInto( ref su_dest, null, 0 ) ;
			}
		} else {
			_copyInto( ref su_dest, null, 0 ) ;
		}
	}
	public void append_NNM_Into( ref StringUtil su_dest, bool withMutexYes ) {
		// Mode 2: null lines are left out.
		if (withMutexYes) {
			lock( SyncRoot ) { // LockTarget
			_copyInto( ref su_dest, null, 2 ) ;
			}
		} else {
			_copyInto( ref su_dest, null, 2 ) ;
		}
	}
	public StringUtil collectMembers( string str ) {
		// Mode 9: lines equal to str, keeping their indexes; a null str collects null lines.
		StringUtil rt = new StringUtil( null, 0 ) ;
		_copyInto( ref rt, str, 9 ) ;
		return rt ;
	}
	public StringUtil collectMembers_wM( string str ) {
		StringUtil rt = new StringUtil( null, 0 ) ;
		lock( SyncRoot ) { // LockTarget
		_copyInto( ref rt, str, 9 ) ;
		}
		return rt ;
	}

	// 全メンバーをログに出力する
	public void dump( DbgLog log, string pref ) {
		// Writes one log line per occupied slot as pref[page][slot][idx=n] text, with Start and
		// End markers around them.
		if (_prev == null) {
			if (log == null) {
				return ;
			}
			log.wLog( pref + " Start.\r\n" ) ;
		}
		uint fl		= 0x01 ;

		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ((_regFlag & fl) != 0) {
				log.wLog( pref + "[" + _page + "][" + i + "][idx=" + _numb[i] + "]  " + _members[i] ) ;
			}
		}

		if (_next != null) {
			_next.dump( log, pref ) ;
			return ;
		}
		log.wLog( pref + " End.\r\n" ) ;
	}

	public bool isEmbracedBy( int tIdx, char chS, char chE ) {
		// Example: '[' and ']' are true for "[x]" and "[]" but false for "[".
		string str = getString( tIdx ) ;
		if (KjString.isNOZLS(str)) {
			return false ;
		}
		if (str[0] != chS) {
			return false ;
		}
		if (str[str.Length-1] != chE) {
			return false ;
		}
		return true ;
	}
	public bool isEndsWith( int tIdx, char ch ) {
		string str = getString( tIdx ) ;
		if (str == null || str.Length < 1) {
			return false ;
		}
		if (str[str.Length-1] == ch) {
			return true ;
		}
		return false ;
	}
	public bool isEndsWith( int tIdx, string str ) {
		// Culture-sensitive EndsWith(string).
		if (KjString.isNOZLS(str)) {
			return false ;
		}
		string dest = getString( tIdx ) ;
		if (dest == null) {
			return false ;
		}
		return dest.EndsWith( str ) ;
	}
	public bool isEndsWith_igC( int tIdx, string str ) {
		if (KjString.isNOZLS(str)) {
			return false ;
		}
		// Both sides are lowered with ToLower before comparing.
		str = str.ToLower() ;
		string dest = getString( tIdx ) ;
		if (dest == null) {
			return false ;
		}
		dest = dest.ToLower() ;
		return dest.EndsWith( str ) ;
	}
	public bool isStartsWith( int tIdx, char ch ) {
		string str = getString( tIdx ) ;
		if (str == null || str.Length < 1) {
			return false ;
		}
		if (str[0] == ch) {
			return true ;
		}
		return false ;
	}
	public bool isStartsWith( int tIdx, string str ) {
		string dest = getString( tIdx ) ;
		if (dest == null) {
			return false ;
		}
		return dest.StartsWith( str ) ;
	}
	public bool isStartsWith_skipping( int tIdx, string str, string skip_chars ) {
		// Trims skip_chars from the line through KjString.Trim before testing the prefix; false
		// when the line is missing or null.
		KjString kjs = getAsKjString( tIdx, true ) ;
		if (kjs == null) {
			return false ;
		}
		kjs.Trim( "", skip_chars ) ;
		return kjs.StartsWith( str ) ;
	}
	public string isStartsWith_igC_skipping( int tIdx, string str, string skip_chars ) {
		// Returns the original line, not the trimmed one, when it starts with str after skip_chars
		// are passed over; null otherwise.
		if (KjString.isNOZLS(str)) {
			return null ;
		}
		str = str.ToLower() ;
		KjString kjs = getAsKjString( tIdx ) ;
		if (kjs == null || kjs.NOZLS) {
			return null ;
		}
		string dest = null ;
		if (skip_chars != null) {
			dest = kjs.skip_theseChars( skip_chars, false, "" ) ;
		} else {
			dest = kjs.ToString() ;
		}
		dest = dest.ToLower() ;
		if (dest.StartsWith( str )) {
			return kjs.String ;
		}
		return null ;
	}
	public bool isStartsWith_igC( int tIdx, string pref ) {
		// Exceptions, for example from a null pref, give false.
		try {
			string dest = getString( tIdx ) ;
			if (dest == null) {
				return false ;
			}
			if (dest.StartsWith( pref, StringComparison.OrdinalIgnoreCase )) {
				return true ;
			}
		} catch {
		}
		return false ;
	}
	public bool isIncluding( int tIdx, string str ) {
		string dest = getString( tIdx ) ;
		if (dest == null) {
			return false ;
		}
		if (dest.IndexOf( str ) < 0) {
			return false ;
		}
		return true ;
	}
	public string isIncluding_igC( int tIdx, string str ) {
		// Returns the original line when it contains str ignoring case; null for missing, null or
		// empty input.
		string dest = getString( tIdx ) ;
		if (dest == null || str == null) {
			return null ;
		}
		if (dest.Length < 1 || str.Length < 1) {
			return null ;
		}
		str = str.ToLower() ;
		string lw = dest.ToLower() ;
		if (lw.IndexOf( str ) < 0) {
			return null ;
		}
		return dest ;
	}
	public bool isConvertableToASCII( int tIdx ) {
		string dest = getString( tIdx ) ;
		if (dest == null) {
			return false ;
		}
		return EncDec.isASCII( dest, true, new char[0] ) ;
	}

	// 指定長になるまで apd_str を付け足す
	public bool paddingTo( int tIdx, int minLen, bool tailAppendYes, string apd_str ) {
		// Repeats apd_str at the end or the front until the line reaches minLen, then stores it;
		// the 100000-round cap ends the loop when apd_str is empty or null. Example: "7" with
		// minLen 3 and "0" in front gives "007".
		string str ;
		if (getString( tIdx, out str ) == false) {
			return false ;
		}
		if (str == null) {
			str = "" ;
		}
		for( int i=0 ; i<100000 ; i++ ) {
			if (str.Length >= minLen) {
				break ;
			}
			if (tailAppendYes) {
				str += apd_str ;
			} else {
				str = apd_str + str ;
			}
		}
		replaceOne( tIdx, str ) ;
		return true ;
	}

	// "key: value eKey=eValue" から { value, eValue } を戻す
	public string[] getValueElement_ssC( string key, string eKey ) {
		return getValueElement( key, eKey, false, false ) ;
	}
	public string[] getValueElement_igC( string key, string eKey ) {
		return getValueElement( key, eKey, false, true ) ;
	}
	public string[] getValueElement_igC_del( string key, string eKey ) {
		return getValueElement( key, eKey, true, true ) ;
	}
	private string[] getValueElement( string key, string eKey, bool deleteYes, bool ignoreCaseYes ) {
		// Finds the first line starting with key + Separator, locates eKey in it with a delimiter
		// on each side, and returns the word after key as element 0 and the word after eKey as
		// element 1; null when a step fails.
		string key_sep = key + Separator ;
		cmpMode mode = cmpMode.startsWith ;
		if (ignoreCaseYes) {
			mode |= cmpMode.ignoreCase ;
		}
		string line = null ;
		int tIdx = getIndex_cmp( key_sep, mode, ref line ) ;
		if (tIdx == NullIndex) {
			return null ;
		}
		eKey = getValue_element_check( tIdx, eKey, ignoreCaseYes ) ;
		if (eKey == null) {
			return null ;
		}
		KjString kjs = new KjString( line ) ;
		if (ignoreCaseYes) {
			if (kjs.Divide_igC( eKey, null ) == false) {
				return null ;
			}
		} else if (kjs.Divide( eKey, null ) == false) {
			return null ;
		}
		string val = _getValue( kjs.String, key_sep, null, ignoreCaseYes, false ) ;
		kjs.useLatter() ;
		if (kjs.NOZLS) {
			return null ;
		}
		// Skips spaces, tabs and '='.
		kjs.skip_theseChars( " \t=", true, null ) ;
		if (eKey.IndexOf('=') < 0 && kjs.get_detectedCount('=') != 1) {
			return null ;
		}
		if (deleteYes) {
			delete( tIdx ) ;
		}
		if (kjs.NOZLS) {
			return null ;
		}
		string eVal = kjs.skipGet_oneWord( " \t", false, "" ) ;
		string[] rt = new string[2] ;
		rt[0] = val ;
		rt[1] = eVal ;
		return rt ;
	}
	/// <summary>
	/// Extends eKey with the separator found before and after it in the line, for example " k=".
	/// Returns null when none is found.
	/// </summary>
	private string getValue_element_check( int tIdx, string eKey, bool noCaseYes ) {
		// Works on a copy of the line; the stored text is not changed.
		KjString kjs = getAsKjString( tIdx, true ) ;
		if (kjs == null) {
			return null ;
		}
		if (noCaseYes) {
			// With noCaseYes the copy and eKey are lowered, so the returned eKey is lowercase and
			// the caller splits with Divide_igC.
			kjs.ToLower() ;
			eKey = eKey.ToLower() ;
		}
		// Left delimiters are tried in this order, the first found wins: space, ';', tab, LF, CR,
		// double quote.
		if (kjs.isIncluding( " " + eKey )) {
			eKey = " " + eKey ;
		} else if (kjs.isIncluding( ";" + eKey )) {
			eKey = ";" + eKey ;
		} else if (kjs.isIncluding( "\t" + eKey )) {
			eKey = "\t" + eKey ;
		} else if (kjs.isIncluding( "\n" + eKey )) {
			eKey = "\n" + eKey ;
		} else if (kjs.isIncluding( "\r" + eKey )) {
			eKey = "\r" + eKey ;
		} else if (kjs.isIncluding( "\"" + eKey )) {
			eKey = "\"" + eKey ;
		} else {
			return null ;
		}
		// Right side: '=', then space, then tab.
		if (kjs.isIncluding( eKey + "=" )) {
			eKey += "=" ;
		} else if (kjs.isIncluding( eKey + " " )) {
			eKey += " " ;
		} else if (kjs.isIncluding( eKey + "\t" )) {
			eKey += "\t" ;
		} else {
			return null ;
		}
		log( "[getValue_element_check] eKey=\"" + eKey + "\" " ) ;
		return eKey ;
	}

	// 2つのインデックスの文字列が等しいか
	public bool Equals( int idx1, int idx2 ) {
		// False when either index is missing; two null lines are equal; otherwise ordinal. This
		// overload stands beside object.Equals and does not replace it.
		string str1 ;
		if (getString( idx1, out str1 ) == false) {
			return false ;
		}
		string str2 ;
		if (getString( idx2, out str2 ) == false) {
			return false ;
		}
		if (str1 == null && str2 == null) {
			return true ;
		}
		if (str1 == null || str2 == null) {
			return false ;
		}
		return str1.Equals( str2 ) ;
	}

	public bool Contains( string val_str ) {
		// Exact whole-line match; Contains(null) is true when a null line is stored.
		if (getIndex( val_str ) == NullIndex) {
			return false ;
		}
		return true ;
	}
	public bool Contains_igC( string val_str ) {
		int tIdx = getIndex_igC( val_str ) ;
		if (tIdx == NullIndex) {
			return false ;
		}
		return true ;
	}
	public bool Contains_wM( string val_str, opMode addMode ) {
		// Returns whether the line existed before the call; addMode then puts it (first free
		// slot), adds it at the end, or deletes its first copy.
		lock( SyncRoot ) { // LockTarget
		int[] pIdx = getPageIndex( val_str ) ;
		if (pIdx == null) {
			if (addMode == opMode.Add_ifNotExists) {
				put( val_str ) ;
			}
			if (addMode == opMode.AddAtLast_ifNotExists) {
				add( val_str ) ;
			}
			return false ;
		}
		if (addMode == opMode.Del_ifExists) {
			delete( pIdx, false ) ;
		}
		}
		return true ;
	}
	public bool Contains_wM( string val_str ) {
		return Contains_wM( val_str, opMode.None ) ;
	}
	public bool Contains_nM( string val_str, opMode addMode = opMode.None ) {
		// Unlocked form of the same test-and-change.
		int[] pIdx = getPageIndex( val_str ) ;
		if (pIdx == null) {
			if (addMode == opMode.Add_ifNotExists) {
				put( val_str ) ;
			}
			if (addMode == opMode.AddAtLast_ifNotExists) {
				add( val_str ) ;
			}
			return false ;
		}
		if (addMode == opMode.Del_ifExists) {
			delete( pIdx, false ) ;
		}
		return true ;
	}

	// "<tag ...>" で始まる行を探し，タグ名以降を戻す
	public string Xml_getTag( string tag, bool igC ) {
		int tIdx ;
		// Starts at this page's first slot.
		int lIdx = -1 ;
		StringUtil found ;
		return Xml_getTag( tag, igC, out tIdx, out found, ref lIdx ) ;
	}
	/// <summary>
	/// Finds the next line shaped like "&lt;tag...&gt;" after localIdx. The tag must be followed by
	/// whitespace or '&gt;'. Returns the part after the tag name.
	/// </summary>
	public string Xml_getTag( string tag, bool igC, out int tIdx, out StringUtil x, ref int localIdx ) {
		x = null ;
		tIdx = NullIndex ;
		uint fl		= 0x01 ;
		// localIdx is the last slot checked, -1 for the start; after a hit, x and localIdx let the
		// next call continue on that page.
		localIdx = localIdx + 1 ;
		fl <<= localIdx ;

		for( int i=localIdx ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ((_regFlag & fl) != fl || _members[i] == null) {
				continue ;
			}
			int len = _members[i].Length ;
			if (len < 3 || _members[i][0] != '<' || _members[i][len-1] != '>') {
				continue ;
			}
			string dest ;
			if (igC) {
				tag = tag.ToLower() ;
				dest = _members[i].ToLower() ;
			} else {
				dest = _members[i] ;
			}
			// The tag must include '<'. Example: "<item" matches "<item id=1>" and returns "
			// id=1>", but not "<itemx>".
			if (dest.StartsWith( tag ) == false || dest.Length <= tag.Length) {
				continue ;
			}
			char ch = dest[tag.Length] ;
			if (ch != ' ' && ch != '\t' && ch != '\r' && ch != '\n' && ch != '>') {
				continue ;
			}
			tIdx = _numb[i] ;
			x = this ;
			localIdx = i ;
			return _members[i].Substring( tag.Length ) ;
		}

		if (_next != null) {
			localIdx = -1 ;
			return _next.Xml_getTag( tag, igC, out tIdx, out x, ref localIdx ) ;
		}
		tIdx = NullIndex ;
		x = null ;
		// At the end localIdx is NullIndex, not -1.
		localIdx = NullIndex ;
		return null ;
	}
	public string Xml_getValue( string elemName, string def ) {
		// Finds the first line that, after leading blanks, starts with the open tag and ends with
		// the close tag, and returns the text between them. Example: "  <n>x</n>" gives "x".
		string tagS = "<" + elemName + ">" ;
		string tagE = "</" + elemName + ">" ;
		string line = null ;
		int tIdx = get_BothSideWith_wC( tagS, tagE, true, ref line ) ;
		if (tIdx == NullIndex || line == null) {
			return def ;
		}
		int sIdx = line.IndexOf( tagS ) + tagS.Length ;
		int eIdx = line.IndexOf( tagE ) ;
		return line.Substring( sIdx, eIdx - sIdx ) ;
	}
	public int Xml_getIndexByValue( string elemName, string contents, bool igCaseCon ) {
		// Tag case is kept; igCaseCon only affects the content comparison.
		string tagS = "<" + elemName + ">" ;
		string tagE = "</" + elemName + ">" ;
		return getIndex_ByTag( tagS, tagE, contents, false, igCaseCon ) ;
	}
	// su_src の先頭から，指定要素の開始タグから終了タグまでを自分に移す
	public bool Xml_moveElementToMe( StringUtil su_src, string elem_name ) {
		// Pops lines from su_src until one holds the open tag, discarding those before it, and
		// puts it here; unless the close tag follows on that line, moves lines until one holds it.
		// False when su_src runs out; popped lines are gone from su_src either way.
		KjString kjs = null ;
		if (su_src == null) {
			return false ;
		}
		string tagS = "<" + elem_name + ">" ;
		string tagE = "</" + elem_name + ">" ;
		bool found = false ;
		int nullIdx = su_src.NullIndex ;

		// 開始タグを探す
		do {
			if (su_src.getTop_asKjString( true, ref kjs ) == nullIdx) {
				return false ;
			}
			if (kjs.not_NOZLS == false) {
				continue ;
			}
			string s = kjs.String.TrimStart( ' ', '\t' ) ;
			if (KjString.isNOZLS(s) || s.IndexOf( tagS ) < 0) {
				continue ;
			}
			put( kjs.String ) ;
			found = true ;
		} while (found == false) ;

		// 開始タグと同じ行に終了タグがあれば終わり
		if (kjs != null && kjs.isIncluding( tagE ) && kjs.Divide( tagS, null )) {
			// The close tag counts only after the open tag: the line is split at the open tag and
			// the rest is searched.
			kjs.useLatter() ;
			if (kjs.isIncluding( tagE )) {
				return true ;
			}
		}

		// 終了タグまで移す
		found = false ;
		do {
			if (su_src.getTop_asKjString( true, ref kjs ) == nullIdx) {
				return false ;
			}
			if (kjs.not_NOZLS == false) {
				continue ;
			}
			put( kjs.ToString() ) ;
			if (kjs.isIncluding( tagE )) {
				found = true ;
			}
		} while (found == false) ;
		return true ;
	}
	public bool Xml_replaceValue( string elemName, string newValue ) {
		// Replaces the content of the first element line; the tags stay.
		string tagS = "<" + elemName + ">" ;
		string tagE = "</" + elemName + ">" ;
		int tIdx = replace_byTag_ssC( tagS, tagE, newValue ) ;
		if (tIdx == NullIndex) {
			return false ;
		}
		return true ;
	}
	public bool Xml_addValue( string elemName, string addValue, string separator ) {
		// Keeps the old content and appends separator + addValue; an empty element just gets
		// addValue, and a null separator replaces instead.
		string tagS = "<" + elemName + ">" ;
		string tagE = "</" + elemName + ">" ;
		int tIdx = replace_byTag_ssC( NullIndex, tagS, tagE, addValue, separator ) ;
		if (tIdx == NullIndex) {
			return false ;
		}
		return true ;
	}
	public bool Xml_addValueNext( int skipTo, string elemName, string addValue, string separator ) {
		// skipTo is an index: lines up to and including the one carrying it are passed over.
		string tagS = "<" + elemName + ">" ;
		string tagE = "</" + elemName + ">" ;
		int tIdx = replace_byTag_ssC( skipTo, tagS, tagE, addValue, separator ) ;
		if (tIdx == NullIndex) {
			return false ;
		}
		return true ;
	}

	// 設定行の値を取得する．"<INS@key>" は別の設定行の値に展開する
	public string getConfigLine( string key, string defv, bool deleteYes ) {
		// Reads the value after key + Separator (caseless, leading blanks trimmed) and expands
		// each <INS@name> with the value of config key name. Inside key a, <INS@.b> reads key a.b
		// and <INS@c> reads key c.
		string val = null ;
		string line = get_startsWith_igC( key + Separator, deleteYes ) ;
		if (line == null) {
			return defv ;
		}
		KjString kjs = new KjString( line ) ;
		if (kjs.Divide_igC( Separator, null ) == false) {
			return defv ;
		}
		kjs.useLatter() ;
		if (kjs.TrimStart( new char[] { ' ', '\t', '\u3000' } ) == false) {
			return defv ;
		}
		if (kjs.isIncluding( "<INS@" ) == false) {
			return kjs.String ;
		}
		// The key is listed before expanding and removed in finally, so a cycle a to b to a gives
		// "" for the inner a, and the list is clean afterwards even after an exception.
		if (_cfgInsKeys == null) {
			_cfgInsKeys = new StringUtil( null, 0 ) ;
		}
		if (_cfgInsKeys.Contains_igC( key )) {
			return defv ;
		}
		_cfgInsKeys.put( key ) ;
		try {
		StringUtil parts = KjString.split_by_embracingString( kjs.String, "<INS@", ">" ) ;
		int num = parts.Length ;
		for( int i=0 ; i<num ; i++ ) {
			if (parts.isStartsWith( i, "<INS@" ) == false || parts.isEndsWith( i, ">" ) == false) {
				continue ;
			}
			string insKey = parts.getString( i ) ;
			// 5 is the length of "<INS@".
			insKey = insKey.Substring( 5 ) ;
			insKey = insKey.TrimEnd( '>' ) ;
			if (insKey.Length < 1) {
				continue ;
			}
			if (insKey[0] == '.') {
				// Nested lookups never delete.
				val = getConfigLine( key + insKey, "", false ) ;
				parts.replaceOne( i, val ) ;
				continue ;
			}
			val = getConfigLine( insKey, "", false ) ;
			parts.replaceOne( i, val ) ;
		}
		return parts.get_connectedValue( null ) ;
		} finally {
			_cfgInsKeys.deleteOne_igC( key ) ;
		}
	}
	public StringUtil getConfigLines( string key, bool keyConvYes ) {
		// Collects every value of key by popping matches from a duplicate, so this list is left
		// untouched; null when there is none. keyConvYes runs each value through
		// KjLog.convert_Keywords.
		StringUtil rt = new StringUtil( null, 0 ) ;
		bool found = false ;
		StringUtil work = duplicate() ;
		while (true) {
			string line = work.getConfigLine( key, null, true ) ;
			if (line == null) {
				break ;
			}
			if (keyConvYes) {
				line = KjLog.convert_Keywords( line ) ;
			}
			rt.put( line ) ;
			found = true ;
		}
		if (found == false) {
			return null ;
		}
		return rt ;
	}

	// copy_mode : 1:前方一致, 2:後方一致, 4:包含, 0x8000:大文字小文字無視
	public void collect_xxxWith( ref StringUtil su_dest, string mat_str, int copy_mode ) {
		// Bits 1, 2 and 4 are alternatives: a line is copied once, with its index via putNS, if
		// any set test passes. A null su_dest is created only on the root.
		string dest = null ;
		if (_prev == null) {
			if (su_dest == null) {
				su_dest = new StringUtil( null, 0 ) ;
			}
			if ((copy_mode & 0x8000) == 0x8000) {
				mat_str = mat_str.ToLower() ;
			}
		}
		uint fl		= 0x01 ;

		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ((_regFlag & fl) == 0 || _members[i] == null) {
				continue ;
			}
			if ((copy_mode & 0x8000) == 0x8000) {
				dest = _members[i].ToLower() ;
			} else {
				dest = _members[i] ;
			}
			if ((copy_mode & 1) == 1 && dest.StartsWith( mat_str )) {
				su_dest.putNS( _numb[i], _members[i] ) ;
				continue ;
			}
			if ((copy_mode & 2) == 2 && dest.EndsWith( mat_str )) {
				su_dest.putNS( _numb[i], _members[i] ) ;
				continue ;
			}
			if ((copy_mode & 4) == 4 && dest.IndexOf( mat_str ) >= 0) {
				su_dest.putNS( _numb[i], _members[i] ) ;
			}
		}

		if (_next != null) {
			_next.collect_xxxWith( ref su_dest, mat_str, copy_mode ) ;
		}
	}

	public void collect_startsWith_ssC( ref StringUtil dest, string str, bool deleteYes ) {
		collect_startsWith( ref dest, str, false, deleteYes ) ;
	}
	public void collect_startsWith_igC( ref StringUtil dest, string str, bool deleteYes ) {
		collect_startsWith( ref dest, str, true, deleteYes ) ;
	}
	private void collect_startsWith( ref StringUtil dest, string str, bool igCaseYes, bool deleteYes ) {
		// Copies, and with deleteYes removes, every line starting with str, keeping indexes;
		// removed slots do not unlink pages here.
		string mth = "[collect_startsWith][" + str + "]" ;
		if (_prev == null) {
			log( mth + " Search start" ) ;
			if (dest == null) {
				dest = new StringUtil( null, 0 ) ;
			}
			// An empty or null key collects nothing, but dest has been created.
			if (KjString.isNOZLS(str)) {
				return ;
			}
			if (igCaseYes) {
				str = str.ToLower() ;
			}
		}
		uint fl		= 0x01 ;

		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ((_regFlag & fl) == 0 || _members[i] == null) {
				continue ;
			}
			bool cond = false ;
			if (igCaseYes) {
				string lw = _members[i].ToLower() ;
				if (lw.StartsWith( str )) {
					cond = true ;
				}
			} else if (_members[i].StartsWith( str )) {
				cond = true ;
			}
			if (cond == false) {
				continue ;
			}
			log( mth + " detected. tIdx=" + _numb[i] ) ;
			dest.putNS( _numb[i], _members[i] ) ;
			if (deleteYes) {
				_members[i] = null ;
				uint del = (~fl) ;
				_regFlag &= del ;
				_base.__length-- ;
			}
		}

		if (_next != null) {
			_next.collect_startsWith( ref dest, str, igCaseYes, deleteYes ) ;
			return ;
		}
		log( mth + " Last" ) ;
	}

	// 全メンバーのインデックスを配列で集める
	public bool collectIndexs( ref int[] idxs, ref int idxNext ) {
		// The array size comes from the root Length; the call must start at the root.
		if (_prev == null) {
			idxNext = 0 ;
			int len = Length ;
			if (len < 1) {
				idxs = null ;
				return false ;
			}
			// idxNext is the next free array slot, shared down the recursion.
			idxs = new int[len] ;
		}
		uint fl		= 0x01 ;

		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ((_regFlag & fl) != 0) {
				idxs[idxNext] = _numb[i] ;
				idxNext++ ;
			}
		}

		if (_next == null) {
			return true ;
		}
		return _next.collectIndexs( ref idxs, ref idxNext ) ;
	}
	public bool collectIndexAndMembers( ref int[] idxs, ref string[] vals, ref int idxNext ) {
		// Same walk, filling the texts beside the indexes.
		if (_prev == null) {
			idxNext = 0 ;
			int len = Length ;
			if (len < 1) {
				idxs = null ;
				vals = null ;
				return false ;
			}
			idxs = new int[len] ;
			vals = new string[len] ;
		}
		uint fl		= 0x01 ;

		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ((_regFlag & fl) != 0) {
				idxs[idxNext] = _numb[i] ;
				vals[idxNext] = _members[i] ;
				idxNext++ ;
			}
		}

		if (_next == null) {
			return true ;
		}
		return _next.collectIndexAndMembers( ref idxs, ref vals, ref idxNext ) ;
	}
	// cureIdx[j] のインデックスを nextIdx[j] に変更する．nextIdx が null なら 0 からの連番
	public bool changeIndexs( int[] cureIdx, int[] nextIdx ) {
		// Maps each line's index through the table: the first j with cureIdx[j] equal to it gives
		// nextIdx[j]; other indexes stay. Each slot is mapped once, so a swap {1, 2} to {2, 1}
		// works. A nextIdx longer than cureIdx returns false.
		if (_prev == null) {
			if (cureIdx == null || cureIdx.Length < 1) {
				return false ;
			}
			if (nextIdx == null) {
				int len = cureIdx.Length ;
				nextIdx = new int[len] ;
				for( int k=0 ; k<len ; k++ ) {
					nextIdx[k] = k ;
				}
			}
			if (cureIdx.Length < nextIdx.Length) {
				return false ;
			}
		}
		uint fl		= 0x01 ;

		// cureIdx and nextIdx arrive from the root already checked or filled.
		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ((_regFlag & fl) == 0) {
				continue ;
			}
			for( int j=0 ; j<cureIdx.Length ; j++ ) {
				if (cureIdx[j] == _numb[i]) {
					_numb[i] = nextIdx[j] ;
					break ;
				}
			}
		}

		if (_next == null) {
			return true ;
		}
		return _next.changeIndexs( cureIdx, nextIdx ) ;
	}
	// 現在のインデックス順を保ったまま baseInt からの連番に振り直す
	public int reNumber( int baseInt, ref int[] idxs, ref int[] idxNew ) {
		// Sorts the current indexes and maps them in order to baseInt, baseInt+1 and so on,
		// keeping their relative order. Example: 7, 3, 9 with baseInt 0 become 1, 0, 2. idxs
		// returns the sorted old values and idxNew the new ones.
		idxs = null ;
		idxNew = null ;
		int idxNext = 0 ;
		if (collectIndexs( ref idxs, ref idxNext ) == false) {
			return -1 ;
		}
		__nullIndex   = baseInt - 1 ;
		__start_index = baseInt ;
		// A single line simply gets baseInt.
		if (idxs.Length < 2) {
			idxNew = new int[1] ;
			idxNew[0] = baseInt ;
			changeIndexs( idxs, idxNew ) ;
			_regSeqNumber = baseInt + 1 ;
			return idxNew.Length ;
		}
		idxNew = new int[idxs.Length] ;
		for( int i=0 ; i<idxNew.Length ; i++ ) {
			idxNew[i] = i + baseInt ;
		}
		bool swapped ;
		// Ascending bubble sort over the collected indexes.
		do {
			swapped = false ;
			for( int i=0 ; i<idxs.Length-1 ; i++ ) {
				if (idxs[i] > idxs[i+1]) {
					int tmp = idxs[i] ;
					idxs[i] = idxs[i+1] ;
					idxs[i+1] = tmp ;
					swapped = true ;
				}
			}
		} while (swapped) ;
		changeIndexs( idxs, idxNew ) ;
		_regSeqNumber = baseInt + idxNew.Length ;
		return idxNew.Length ;
	}
	// インデックス順に1件ずつ取得する．idxs が null なら最初から
	public bool getSequencial( ref int[] idxs, ref int idxNow, out string rslt ) {
		// Iterator in index order: idxs null starts it by collecting and sorting the indexes;
		// later calls with the same idxs and idxNow return the next line. At the end false comes
		// back with idxNow -1.
		if (idxs == null) {
			idxNow = -1 ;
			int idxNext = 0 ;
			if (collectIndexs( ref idxs, ref idxNext ) == false) {
				rslt = null ;
				return false ;
			}
			bool swapped ;
			do {
				swapped = false ;
				for( int i=0 ; i<idxs.Length-1 ; i++ ) {
					if (idxs[i] > idxs[i+1]) {
						int tmp = idxs[i] ;
						idxs[i] = idxs[i+1] ;
						idxs[i+1] = tmp ;
						swapped = true ;
					}
				}
			} while (swapped) ;
			idxNow = 0 ;
		} else {
			// Continuing call: one step forward in the sorted array.
			idxNow = idxNow + 1 ;
		}
		if (idxNow >= idxs.Length || idxNow < 0) {
			idxNow = -1 ;
			rslt = null ;
			return false ;
		}
		return getString( idxs[idxNow], out rslt ) ;
	}

	// NullIndex の位置に格納し，開始位置をそこへ移す
	public int putByMinIndex( string str ) {
		// Called on the root, stores str under the current NullIndex and lowers StartIndex and
		// NullIndex by one. Example: StartIndex 0 stores at -1 and makes NullIndex -2.
		int idx = NullIndex ;
		__nullIndex   = idx - 1 ;
		__start_index = idx ;
		putNS( idx, str ) ;
		return idx ;
	}

	// 末尾のメンバーを取得する
	public bool getTail_wM( bool deleteYes, ref string str, ref int tIdx ) {
		lock( SyncRoot ) { // LockTarget
		return Tail._getTail( deleteYes, ref str, ref tIdx ) ;
		}
	}
	public bool getTail( bool deleteYes, ref string str, ref int tIdx ) {
		// Returns the last occupied line in scan order and its index; deleteYes removes it. False
		// on an empty list, with str and tIdx unchanged.
		return Tail._getTail( deleteYes, ref str, ref tIdx ) ;
	}
	/// <summary>
	/// Searches back from the tail, unlinking empty pages it passes.
	/// </summary>
	private bool _getTail( bool deleteYes, ref string str, ref int tIdx ) {
		if (_regFlag == 0) {
			if (_prev != null) {
				deleteThisPageIfVoid() ;
				return _prev._getTail( deleteYes, ref str, ref tIdx ) ;
			}
			return false ;
		}
		// Walks slots downward from 31; the first set bit is this page's last line.
		uint fl		= _lastFlag ;

		for( int i=_membNum-1 ; i>=0 ; i--,fl >>= 1 ) {
			if ((_regFlag & fl) != 0) {
				str = _members[i] ;
				tIdx = _numb[i] ;
				if (deleteYes) {
					_members[i] = null ;
					uint del = (~fl) ;
					_regFlag &= del ;
					_base.__length-- ;
					deleteThisPageIfVoid() ;
				}
				return true ;
			}
		}

		if (_prev != null) {
			return _prev._getTail( deleteYes, ref str, ref tIdx ) ;
		}
		return false ;
	}
	// 末尾から条件に一致するメンバーを探す
	public int[] getTail_cmp( string key, cmpMode mode, out string desti, out int tIdx ) {
		// Searches backward from the last line for one passing every set test (equals, startsWith,
		// endsWith, include and their negations), ordinal after optional lowering; returns [page,
		// slot] with desti and tIdx set, or null.
		desti = null ;
		tIdx = NullIndex ;
		return Tail._getTail_cmp( key, mode, ref desti, ref tIdx ) ;
	}
	/// <summary>
	/// The key is prepared only on the last page, so start from Tail.
	/// </summary>
	private int[] _getTail_cmp( string key, cmpMode mode, ref string desti, ref int tIdx ) {
		if (_next == null) {
			if (KjString.isNOZLS(key)) {
				return null ;
			}
			if ((mode & cmpMode.ignoreCase) == cmpMode.ignoreCase) {
				key = key.ToLower() ;
			}
		}
		// Empty pages are passed over but not unlinked here.
		if (_regFlag == 0) {
			if (_prev != null) {
				return _prev._getTail_cmp( key, mode, ref desti, ref tIdx ) ;
			}
			return null ;
		}
		uint fl		= _lastFlag ;

		for( int i=_membNum-1 ; i>=0 ; i--,fl >>= 1 ) {
			if ((_regFlag & fl) == 0 || _members[i] == null) {
				continue ;
			}
			string dest = _members[i] ;
			if ((mode & cmpMode.ignoreCase) == cmpMode.ignoreCase) {
				dest = dest.ToLower() ;
			}
			if ((mode & cmpMode.equals) == cmpMode.equals && dest.Equals( key, StringComparison.Ordinal ) == false) {
				continue ;
			}
			if ((mode & cmpMode.startsWith) == cmpMode.startsWith && dest.StartsWith( key, StringComparison.Ordinal ) == false) {
				continue ;
			}
			if ((mode & cmpMode.endsWith) == cmpMode.endsWith && dest.EndsWith( key, StringComparison.Ordinal ) == false) {
				continue ;
			}
			if ((mode & cmpMode.notStartsWith) == cmpMode.notStartsWith && dest.StartsWith( key, StringComparison.Ordinal )) {
				continue ;
			}
			if ((mode & cmpMode.notEndsWith) == cmpMode.notEndsWith && dest.EndsWith( key, StringComparison.Ordinal )) {
				continue ;
			}
			if ((mode & cmpMode.include) == cmpMode.include && dest.IndexOf( key, StringComparison.Ordinal ) < 0) {
				continue ;
			}
			if ((mode & cmpMode.notContains) == cmpMode.notContains && dest.IndexOf( key, StringComparison.Ordinal ) >= 0) {
				continue ;
			}
			int[] rt = new int[2] ;
			rt[0] = _page ;
			rt[1] = i ;
			desti = _members[i] ;
			tIdx = _numb[i] ;
			// The slot is cleared without unlinking an emptied page.
			if ((mode & cmpMode.delete) == cmpMode.delete) {
				_members[i] = null ;
				uint del = (~fl) ;
				_regFlag &= del ;
				_base.__length-- ;
			}
			return rt ;
		}

		if (_prev != null) {
			return _prev._getTail_cmp( key, mode, ref desti, ref tIdx ) ;
		}
		return null ;
	}
	public bool getTail( ref string output ) {
		// Peeks at the last line; false on an empty list.
		int tIdx = -1 ;
		return getTail( false, ref output, ref tIdx ) ;
	}

	// 末尾から順にファイルへ書き出す
	public void writeToFile_rev( KjLog kjw, string apd, out int ttlSize ) {
		// Writes lines from last to first, each followed by apd if given; null lines are skipped
		// and ttlSize sums the positive sizes KjLog.writeText_one returns.
		ttlSize = 0 ;
		Tail._writeToFile_rev( kjw, apd, ref ttlSize ) ;
	}
	private void _writeToFile_rev( KjLog kjw, string apd, ref int ttlSize ) {
		uint fl		= _lastFlag ;

		for( int i=_membNum-1 ; i>=0 ; i--,fl >>= 1 ) {
			if ((_regFlag & fl) == 0 || _members[i] == null) {
				continue ;
			}
			int sz ;
			if (apd != null) {
				sz = kjw.writeText_one( _members[i] + apd ) ;
			} else {
				sz = kjw.writeText_one( _members[i] ) ;
			}
			if (sz > 0) {
				ttlSize += sz ;
			}
		}

		if (_prev != null) {
			_prev._writeToFile_rev( kjw, apd, ref ttlSize ) ;
		}
	}
	// 先頭から順にファイルへ書き出す
	public void writeToFile( KjLog kjw, string apd, ref int ttlSize ) {
		// Forward order from this page on; ttlSize is added to, not reset.
		uint fl		= 0x01 ;

		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ((_regFlag & fl) == 0 || _members[i] == null) {
				continue ;
			}
			int sz ;
			if (apd != null) {
				sz = kjw.writeText_one( _members[i] + apd ) ;
			} else {
				sz = kjw.writeText_one( _members[i] ) ;
			}
			if (sz > 0) {
				ttlSize += sz ;
			}
		}

		if (_next != null) {
			_next.writeToFile( kjw, apd, ref ttlSize ) ;
		}
	}
	// "index," を前置してファイルへ書き出す
	public void writeToFile_withIndex( KjLog kjw, string top, string tail, ref int ttlSize ) {
		// Example: index 3 and line "x" with top and tail null give "3,x".
		uint fl		= 0x01 ;

		for( int i=0 ; i<_membNum ; i++,fl <<= 1 ) { // 2^i , i++
			if ((_regFlag & fl) == 0 || _members[i] == null) {
				continue ;
			}
			System.Text.StringBuilder sb = new System.Text.StringBuilder(256) ;
			sb.Append( _numb[i] ) ;
			sb.Append( ',' ) ;
			if (top != null) {
				sb.Append( top ) ;
			}
			sb.Append( _members[i] ) ;
			if (tail != null) {
				sb.Append( tail ) ;
			}
			int sz = kjw.writeText_one( sb.ToString() ) ;
			if (sz > 0) {
				ttlSize += sz ;
			}
		}

		if (_next != null) {
			_next.writeToFile_withIndex( kjw, top, tail, ref ttlSize ) ;
		}
	}

	// "key: \"value\"" 形式で，エスケープして追加する
	public void cfgValue_add( string key, string val ) {
		// Escapes &, double quote, CR and LF as entities, wraps the value in quotes and appends
		// "key: value". Example: a"b is stored as "a&quot;b" in quotes.
		if (val == null) {
			val = "" ;
		}
		// & is escaped first so the entities added after it are not escaped again.
		val = val.Replace( "&", "&amp;" ) ;
		val = val.Replace( "\"", "&quot;" ) ;
		val = val.Replace( "\r", "&cr;" ) ;
		val = val.Replace( "\n", "&lf;" ) ;
		val = "\"" + val + "\"" ;
		add( key + ": " + val ) ;
	}
	public string cfgValue_get( string key, bool delete ) {
		// Reverses cfgValue_add: strips the quotes once and undoes the entities with &amp; last,
		// so a stored "&amp;lf;" comes back as the text "&lf;", not a line feed.
		KjString kjs = new KjString( get_startsWith( key + ":", delete ) ) ;
		if (kjs.isNull) {
			return null ;
		}
		kjs.useLatter( ':' ) ;
		kjs.Trim( "", new char[] { ' ', '\t', '\u3000', '\u00A0' } ) ;
		// When KjString reports NOZLS the text is returned without unquoting.
		if (kjs.NOZLS) {
			return kjs.String ;
		}
		kjs.Trim_byPairOnce( '"', '"', "" ) ;
		kjs.Replace( "&lf;", "\n", true ) ;
		kjs.Replace( "&cr;", "\r", true ) ;
		kjs.Replace( "&quot;", "\"", true ) ;
		kjs.Replace( "&amp;", "&", true ) ;
		return kjs.String ;
	}

	public enum arrayRegMode : short {
		None           = 0 ,
		regNull        = 1 ,
		regZls         = 2 ,
		regNullAsZls   = 4 ,
		regZlsAsNull   = 8 ,
		/// <summary>
		/// Combined values: 9 = 8|1, 6 = 4|2, 3 = 1|2.
		/// </summary>
		regNozlsAsNull = 9 ,
		regNozlsAsZls  = 6 ,
		regNozls       = 3
	}

	/// <summary>
	/// Bit flags for the search and delete methods: 1 to 8 choose the test, 16 to 128 the negated
	/// tests, 256 case folding and 32768 removal of the hit. Aliases share a value, so code cannot
	/// tell them apart.
	/// </summary>
	public enum cmpMode : ushort {
		None           = 0 ,
		startsWith     = 1 ,
		endsWith       = 2 ,
		include        = 4 ,
		equals         = 8 ,
		/// <summary>
		/// The _igC values are the base mode OR 256 (ignoreCase).
		/// </summary>
		startsWith_igC = 257 ,
		contains_igC   = 260 ,
		equals_igC     = 264 ,
		endsWith_igC   = 258 ,
		notStartsWith  = 16 ,
		notEndsWith    = 32 ,
		notContains    = 64 ,
		notEquals      = 128 ,
		ignoreCase     = 256 ,
		delete         = 32768 ,
		/// <summary>
		/// Flags that the searches here do not read: shortPass1 (first hit only, which every
		/// search gives anyway), NOTHING_WHEN_ZLS (an empty key finds nothing) and NOT_BJ.
		/// </summary>
		shortPass1     = 512 ,
		NOTHING_WHEN_ZLS = 1024 ,
		NOT_BJ         = 2048 ,
		// 別名
		EE = equals, ALL = equals, all = equals, equal = equals, exactMatch = equals,
		strictMatch = equals,
		// 021 removes a "key:" line with it (AccountContainer) and finds "/profile_images/" and
		// "/logout" at the start of a src or action value (webLogin)
		Equals = startsWith,
		StartsWith = startsWith, startWith = startsWith, start = startsWith, SE = startsWith,
		MatchTop = startsWith, cmpStart = startsWith, CP_HEAD = startsWith, BEFORE = startsWith,
		FORWARD = startsWith, MatchFormer = startsWith, Prefix = startsWith, pre = startsWith,
		sw = startsWith, b1_1 = startsWith, b3_1 = startsWith, UseTopOfString = startsWith,
		LTrim_or_Ignore = startsWith, WithoutMnCHAR_LRound = startsWith, equalCase_exceptTop = startsWith,
		EndWith = endsWith, end = endsWith, EW = endsWith, TAIL = endsWith, LastMatchOn = endsWith,
		UseEndOfString = endsWith,
		Include = include, Contains = include, SW = include, AnyPlace = include, C = include,
		Brkt = include, ignoreSpace0D0A = include,
		NotStartWith = notStartsWith,
		// ExtRelations.load_appList drops the pieces between the quoted fields with it
		Complete = notContains,
		IgnoreCase = ignoreCase, IGNORECASE = ignoreCase, igC = ignoreCase, OR_IGNORECASE = ignoreCase,
		Decapital = ignoreCase,
		EqualCI = equals_igC, EqualCaseless = equals_igC, EqualCaselessAsc = equals_igC,
		EQUAL_WITHOUT_CASE = equals_igC, Caseless = equals_igC, MgCase = equals_igC,
		IC_AS = startsWith_igC, IC_STARTS_WITH = startsWith_igC, nonCaseKey = startsWith_igC,
		normalCmp_noCaseSense = startsWith_igC, FormerMatchCaselessAsc = startsWith_igC,
		IgCaseAndFormer = startsWith_igC, AscOrDesc_igC = startsWith_igC,
		UpperLower_insensitiveCase = startsWith_igC,
		IC_ENDS_WITH = endsWith_igC, LatterMatchCaseless = endsWith_igC,
		LatterMatchCaselessAsc = endsWith_igC, FILENAME = endsWith_igC, OpsMask_IndexerTop = endsWith_igC,
		IC_PURE = contains_igC, nonCaseBrkt = contains_igC, Contains_igC = contains_igC,
		MatchCaselessAsc = contains_igC,
		NONE = None, Default = None
	}

	/// <summary>
	/// Actions for Contains_wM and Contains_nM: put when absent, delete the first copy when
	/// present, or add at the end when absent.
	/// </summary>
	public enum opMode : byte {
		None                  = 0 ,
		Add_ifNotExists       = 1 ,
		Del_ifExists          = 2 ,
		AddAtLast_ifNotExists = 3 ,
		// 別名
		add_once = Add_ifNotExists, ADD = Add_ifNotExists, MakeFirst = Add_ifNotExists,
		remove = Del_ifExists,
		AFTER_NC = AddAtLast_ifNotExists, AllElements = AddAtLast_ifNotExists,
		BackCollect = AddAtLast_ifNotExists
	}

	/// <summary>
	/// Start and End are bits and Both is their OR; getValueWhole_* test Both before the single
	/// bits.
	/// </summary>
	public enum trimMode : byte {
		None  = 0 ,
		Start = 1 ,
		End   = 2 ,
		Both  = 3 ,
		trim  = Both ,
		zLS   = Both
	}

	/// <summary>
	/// deleteAllIfEmpty modes (all: null, empty and blank lines) and count start (none: from 0).
	/// </summary>
	public static class compacts {
		public const int none = 0 ;
		public const int all  = 15 ;
	}
	
}
}
