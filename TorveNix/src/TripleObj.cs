/*
 * Stores rows of a fixed number of object columns, each tagged with an integer index, in a doubly
 * linked chain of pages of 32 slots; a uint bitmask marks which slots of a page are occupied. The
 * first page is the base: the shared row count, the last-page link, the not-found and start
 * indexes, the log and the matching delegates are kept there, and every page reaches them through
 * _base. Nearly every operation scans the occupied slots of one page and then recurses into _next,
 * or into _prev for the tail-first methods. A new page is linked when the tail fills, and a
 * non-base page is unlinked when it empties. Methods ending in _wM hold a Monitor lock on the
 * object they are called on around the matching _nM work, while _nM methods take no lock.
 */
using System;

namespace TorveNix
{
	/// <summary>
	/// The cursor methods start a fresh walk only when called on the base page, and addAtLast and
	/// getLast read _last, which is set on the base page alone.
	/// </summary>
	public class TripleObj
	{
		/// <summary>
		/// Chooses whether collect_AeqB_nM unboxes the two compared cells as uint or as int.
		/// </summary>
		public enum CmpMode : byte {Uint, Int};

		/// <summary>
		/// Slots per page; _regFlag keeps one bit per slot in a uint, so this count cannot go above
		/// 32, and the top-slot mask 0x80000000 used by __add and the tail scans stands for slot
		/// 31.
		/// </summary>
		static protected int _membNum = 32;
		protected int _columnCount;

		/// <summary>
		/// Bit i set means slot i of this page holds a row; a cleared bit makes the slot free
		/// whatever _obj still holds, though every delete path also nulls the cells.
		/// </summary>
		protected uint _regFlag = 0;

		/// <summary>
		/// Row data indexed [slot, column]; each page allocates its own _membNum by _columnCount
		/// block.
		/// </summary>
		protected object[,] _obj;

		/// <summary>
		/// putDefault_nM and replaceToDefault_wM fill rows with this value, and the isDefault
		/// methods compare cells against it by unboxing it.
		/// </summary>
		private object _defaultObject = null;	// とりあえずは、uint値しかサポートしない。

		/// <summary>
		/// _next and _prev link the pages; _base points at the first page from every page,
		/// including the base itself.
		/// </summary>
		protected TripleObj _next;
		protected TripleObj _prev;
		protected TripleObj _base = null;
		/// <summary>
		/// The base is page 1 and each new page takes its predecessor's number plus one; numbers
		/// are not reassigned when a middle page is unlinked, so gaps can appear, and a position
		/// {page, slot} is matched by equality.
		/// </summary>
		protected int _page = -1;

		/// <summary>
		/// put_nM and addAtLast read and advance the copy on the page they are called on, and
		/// renumber writes the base page's copy.
		/// </summary>
		private int _regSeqNumber = 0;	// このPageに順次追加していくナンバー
		private int _startIndex = -1;	// この[基本]Pageのgetの始点Index

		protected DbgLog _log = null;

		public int ColumnCount{
			get{ return _columnCount; }
		}

		/// <summary>
		/// _numb[i] is the index (tIdx) of the row in slot i; lookups by index compare against it,
		/// and nothing here keeps indexes unique.
		/// </summary>
		protected int[] _numb;
		/// <summary>
		/// Not-found sentinel, read through NullIndex from the base; it starts as startIndex - 1,
		/// e.g. 99 for a store started at 100.
		/// </summary>
		private int _nullIndex = -1;
		
		/// <summary>
		/// Only the base page's _last is maintained; every other page sets its own to null in the
		/// constructor.
		/// </summary>
		protected TripleObj _last = null;
		protected TripleObj LastPage	// LinkBaseに作っとくLast参照住所
		{
			get{ return _base._last; }
			set{ _base._last = value; }
		}
		
		/// <summary>
		/// Row count of the whole chain, kept on the base and adjusted by every insert and delete
		/// on any page.
		/// </summary>
		private int _length;

		/// <summary>
		/// Creates a base page: startIndex is the first automatic index, columnNum the row width
		/// and def the default cell value.
		/// </summary>
		public TripleObj(int startIndex , int columnNum , object def )
			:this( null , startIndex , columnNum , def )
		{
			
		}

		public int Page 
		{
			get{ return _page; }
		}

		/// <summary>
		/// The log lives on the base, so setting it through any page affects logging from all
		/// pages; it starts null, which silences log and eLog.
		/// </summary>
		public DbgLog Log
		{
			get{ return _base._log; }
			set{ _base._log = value; }
		}
		/// <summary>
		/// Next page in the chain, or null on the tail.
		/// </summary>
		public TripleObj get_next()
		{
			return _next;
		}
		private void set_prev( TripleObj prev )
		{
			_prev = prev;
		}

		protected TripleObj LinkBase
		{
			get{ return _base; }
			set{ _base = value; }
		}

		protected void set_nullIndex( int nullIdx ){
			_base._nullIndex = nullIdx;
		}
		public int NullIndex{
			get{ return _base._nullIndex; }
		}

		public int StartIndex{
			get{ return _base._startIndex; }
		}

		public object DefaultObject
		{
			get{
				return _defaultObject;
			}
		}
		protected void setObj_default( object v ){
			_defaultObject = v;
		}

		/// <summary>
		/// Appends a page after prev, inheriting its width, default value and base.
		/// </summary>
		public TripleObj( TripleObj prev )
			: this( prev , -1 , -1 , null )
		{

		}

		private TripleObj( TripleObj prev , int startIndex , int columnNum , object def )
		{
			_numb = new int[_membNum];

			_next = null;
			_prev = prev;
			
			_regFlag = 0;

			if( prev == null ){
				// default values
				_columnCount = columnNum;
				_obj = new object[ _membNum , _columnCount ];
				
				_defaultObject = def;

				_startIndex = startIndex;
				_base = this;
				_last = this;
				_page = 1;
				_log = null;

				// With startIndex 100, put_nM on the base hands out 100, 101, ... and NullIndex is
				// 99.
				_regSeqNumber = startIndex;

				_length = 0;

				_nullIndex = startIndex - 1;
			}
			else{
				// prevから継承する値
				_columnCount = _prev._columnCount;
				_obj = new object[ _membNum , _columnCount ];

				_defaultObject = _prev._defaultObject;
				// These page-local copies are not what the StartIndex and NullIndex properties
				// return; those always read the base.
				_startIndex = _prev.NullIndex;
				// _base must be set before LastPage is assigned, because the setter writes
				// _base._last; this makes the new page the tail that addAtLast and getLast start
				// from.
				_base = prev.LinkBase;
				_last = null;
				LastPage = this;
				_page = prev.Page + 1;
				_log = null;

				_regSeqNumber = _prev.NullIndex;
				_length = 0;

				_nullIndex = _prev.NullIndex;
			}
		}
		/// <summary>
		/// Searches and deletes call the delegates through _base, so a new base page built by a
		/// duplicate or collect method needs these references copied; invoking a null delegate
		/// would throw NullReferenceException.
		/// </summary>
		private void copyDLGsFrom( TripleObj src )
		{
			_mDLGupr = src._base._mDLGupr;
			_mDLGlwr = src._base._mDLGlwr;

			_mDLGrel = src._base._mDLGrel;
			_mDLGinc = src._base._mDLGinc;

			_mDLGequ = src._base._mDLGequ;
			_mDLGmch = src._base._mDLGmch;
			_mDLGfnd = src._base._mDLGfnd;

			_mDLG2 = src._base._mDLG2;

			_mDLGisA = src._base._mDLGisA;
			_mDLGisB = src._base._mDLGisB;
		}
		//==================================================================
		//==================================================================
		public void mLock()
		{
			try{
				System.Threading.Monitor.Enter( this );
			}
			catch( System.Exception e ){
				eLog( "[mLock]" , e );
			}
		}
		/// <summary>
		/// Monitor.Exit from a thread that does not hold the lock throws
		/// SynchronizationLockException, which is logged and swallowed here.
		/// </summary>
		public void mUnlock()
		{
			try{
				System.Threading.Monitor.Exit( this );
			}
			catch( System.Exception e ){
				eLog( "[mUnlock]" , e );
			}
		}
		
		//==================================================================
		//==================================================================
		// IDXリスト格納クラス
		//==================================================================
		//==================================================================

		private void log( string str )
		{
			if( LinkBase._log == null ){
				return;
			}
			LinkBase._log.wLog( "[TripleObj]" + str );
		}
		private void eLog( string str, System.Exception ex )
		{
			if( LinkBase._log == null ){
				return;
			}
			LinkBase._log.wLog( "[!][TripleObj]" + str );
			if( ex != null ){
				LinkBase._log.wLog( " Exception Inf:" + ex.ToString() );
			}
		}
	
		/// <summary>
		/// Builds a row with every column set to the default and stores it under idx without
		/// locking.
		/// </summary>
		public bool putDefault_nM( int idx )
		{
			int i;
			object[] objs = new object[ _columnCount ];
			for( i=0 ; i<_columnCount ; i++ ){
				objs[i] = _defaultObject;
			}
			return putNS_nM( idx , objs );
		}
		
		/// <summary>
		/// Stores objs under the caller's index idx in the first free slot while holding the lock;
		/// duplicate indexes are not checked, and false comes back only for null objs.
		/// </summary>
		public bool putNS_wM( int idx , object[] objs )
		{
			if( objs == null ){
				return false;
			}
			mLock();
			try{
				_put( objs , idx );
			}
			finally{
				mUnlock();
			}
			return true;
		}
		public bool putNS_nM( int idx , object[] objs )
		{
			if( objs == null ){
				return false;
			}
			_put( objs , idx );
			return true;
		}
		/// <summary>
		/// params form: the values can be listed in the call, and a single object[] argument is
		/// used as the array itself.
		/// </summary>
		public bool putNS_prms_nM( int idx , params object[] objs )
		{
			if( objs == null ){
				return false;
			}
			_put( objs , idx );
			return true;
		}
		/// <summary>
		/// Locked wrapper of put_nM; returns the index assigned to the row.
		/// </summary>
		public int put_wM( object[] objs )
		{
			mLock();
			int i;
			try{
				i = put_nM( objs );
			}
			finally{
				mUnlock();
			}
			return i;
		}
		
		/// <summary>
		/// Assigns _regSeqNumber as the index and then advances it, so successive calls on the base
		/// yield consecutive indexes; null objs returns NullIndex without using up a number.
		/// </summary>
		public int put_nM( object[] objs )
		{
			if( objs == null ){
				return NullIndex;
			}
			int tIdx;
			tIdx = _put( objs , _regSeqNumber );
			_regSeqNumber ++;
			return tIdx;
		}
		
		/// <summary>
		/// Pads objx to _columnCount with the default and drops values past the width; e.g. width 3
		/// and objx {7} give {7, def, def}. A null objx throws inside the try and yields null.
		/// </summary>
		protected object[] getObjectArray( params object[] objx )
		{
			// 指定されていないパラメータはデフォルトに設定する
			try{
				int i;
				object[] objs = new object[ _columnCount ];
				for( i=0 ; i<objs.Length ; i++ ){
					if( i < objx.Length ){
						objs[i] = objx[i];
					}
					else{
						objs[i] = _defaultObject;
					}
				}
				return objs;
			}catch{
			}
			return null;
		}

		/// <summary>
		/// Places the row in the lowest free slot of the first page from here that has one, so
		/// holes left by deletions are refilled; e.g. with slots 0 to 2 used and slot 1 deleted,
		/// the next row goes to slot 1. A full chain gets a new tail page, which the constructor
		/// records as LastPage.
		/// </summary>
		private int _put( object[] objs , int index )
		{
			int i;
			uint flag = 0x01;
			for( i=0 ; i<_membNum ; i++ ){
				if( ( _regFlag & flag ) == (uint)0 ){
					return _put_inThisPage( i , index , objs );
				}
				flag <<=1;
			}
			// 現在のPageは満杯の状態
			if( _next == null ){
				_next = new TripleObj( this );
			}
			i = _next._put( objs , index );
			return i;
		}
		/// <summary>
		/// Copies exactly _columnCount values (obj must have at least that many, or indexing
		/// throws), then marks the slot and counts the row on the base page.
		/// </summary>
		private int _put_inThisPage( int localIndex , int totalIndex , object[] obj )
		{
			int i;
			uint flag = 0x01;
			flag <<= localIndex;

			// クラスに代入
			for( i=0 ; i<_columnCount ; i++ ){
				_obj[ localIndex , i ] = obj[i];
			}
			_numb[ localIndex ] = totalIndex;
			_regFlag |= flag;
			// The count goes on the base so Length covers every page.
			_base._length ++;
			return _numb[ localIndex ];
		}
		private uint get_regFlag(){
			return _regFlag;
		}
		
		//==================================================================
		//==================================================================
		// 重複有りで尻に出し入れできるメソッド
		//==================================================================
		public int addAtLast( int tIdx , object[] objs )
		{
			return _last.__add( objs , tIdx );
		}
		/// <summary>
		/// Same, numbering the row from this page's _regSeqNumber and advancing it.
		/// </summary>
		public int addAtLast( object[] objs )
		{
			int tIdx;
			tIdx = _last.__add( objs , _regSeqNumber );
			_regSeqNumber ++;
			return tIdx;
		}

		/// <summary>
		/// Walks to the page with no _next before deciding where the row goes.
		/// </summary>
		private int __add( object[] objs , int index )
		{
			if( _next != null ){
				return _next.__add( objs , index );
			}
			int i;
			uint mask = 0x80000000;
			// nextチェーンが存在しない！

			if( ( _regFlag & mask ) == mask ){
				// 一番大きいのが埋まっている
				_next = new TripleObj( this );
				i = _next._put_inThisPage( 0, index , objs );
				return i;
			}

			if( _regFlag == 0 ){
				i = _put_inThisPage( 0, index , objs );
				return i;
			}
			
			// 後ろから詰めていく
			i = _membNum - 2;		// 先に最後が埋まってることは無い（最大サイズを超えている筈）
			mask = 0x01;
			mask <<= i;
			// Scans down from slot 30 for the highest occupied slot; e.g. slots 0, 1 and 5
			// occupied give i = 5, and the row goes to slot 6. _regFlag is non-zero and bit 31 is
			// clear here, so the scan finds a slot before i drops below 0.
			for( ; i>=0 ; i-- ){
				if( ( _regFlag & mask ) == mask ){
					// 見つけた。iより一つ後ろに
					break;
				}
				mask >>= 1;
			}
			i ++;	// 一つ後ろの添え字
			return _put_inThisPage( i, index , objs );
		}
		//==================================================================
		public int renumber( int numb , ref int pos , ref int[] prev , ref int[] aftr )
		{
			int i;
			uint flag = 0x01;
			if( _prev == null ){
				_nullIndex = numb - 1;
				_startIndex = numb;
				pos = 0;
				prev = new int[ Length ];
				aftr = new int[ Length ];
			}
			for( i=0 ; i<_membNum ; i++ ){
				if( ( _regFlag & flag ) == flag ){
					prev[pos] = _numb[i];
					aftr[pos] = numb;
					_numb[i] = numb;
					numb ++;
					pos ++;
				}
				flag <<= 1;
			}
			if( _next != null ){
				return _next.renumber( numb , ref pos , ref prev , ref aftr );
			}
			_base._regSeqNumber = numb;
			return numb;
		}
		//==================================================================
		public void renumber( int nextSeqNumber , int[] prev , int[] aftr )
		{
			// 整数を書き換える
			int i,j;
			uint flag = 0x01;
			for( i=0 ; i<_membNum ; i++ ){
				if( ( _regFlag & flag ) == flag ){
					for( j=0 ; j<prev.Length ; j++ ){
						if( _numb[i] == prev[j] ){
							_numb[i] = aftr[j];
							break;
						}
					}
				}
				flag <<= 1;
			}
			if( _next != null ){
				_next.renumber( nextSeqNumber,prev,aftr );
				return;
			}
			_base._regSeqNumber = nextSeqNumber;
		}
		//==================================================================
		public int count( int numb ){
			if( _prev == null ){
				_nullIndex = numb-1;
				_startIndex = numb;
			}
			
			int i,n,k;
			uint flag = 0x01;
			n=0;k=0;
			
			for( i=0 ; i<_membNum ; i++ ){
				if( ( _regFlag & flag ) != (uint)0 ){
					n ++;
					_numb[i] = numb;
					numb++;
				}
				else{
					_numb[i] = -1;
				}
				flag <<= 1;
			}

			if( _next != null ){
				k = _next.count( numb );
			}
			return k + n;
		}
		//==================================================================
		//==================================================================
		public int Length_wM{
			get{
				mLock();
				int l = _base._length;
				mUnlock();
				return l;
			}
		}
		public int Length{
			get{ return _base._length; }
		}
		//==================================================================
		public int count(){
			int i,n,k;
			uint flag = 0x01;
			n=0;k=0;
			
			for( i=0 ; i<_membNum ; i++ ){
				if( ( _regFlag & flag ) != (uint)0 ){
					n ++;
				}
				flag <<= 1;
			}

			if( _next != null ){
				k = _next.count();
			}
			return k + n;
		}
		//==================================================================
		//==================================================================
		public object[] getObj_wM( int numb )
		{
			mLock();
			object[] obj = getObj_nM( numb );
			mUnlock();
			return obj;
		}
		
		/// <summary>
		/// The (uint) unboxing needs the cell to hold a boxed uint; any other type throws
		/// InvalidCastException, which is not caught here. A missing index gives false.
		/// </summary>
		public bool isEquals_asUint( int numb , int column , uint objA )
		{
			object[] objs = null;
			if( ( objs = getObj_nM( numb ) ) == null ){
				return false;
			}
			if( objs == null ){
				return false;
			}
			if( ( (uint)objs[ column ] ) == objA ){
				return true;
			}
			return false;
		}
		//==================================================================
		public bool isExists_nM( int numb )
		{
			object[] objs = getObj_nM( numb );
			if( objs == null ){
				return false;
			}
			return true;
		}
		public bool isExists_wM( int numb )
		{
			object[] objs = getObj_wM( numb );
			if( objs == null ){
				return false;
			}
			return true;
		}
		//==================================================================
		public bool isDefault_asUint( int index , int column )
		{
			object[] objs = null;
			try{
				if( ( objs = getObj_nM( index ) ) == null ){
					return false;
				}
				if( ( (uint)objs[ column ] ) == ((uint)_defaultObject) ){
					return true;
				}
			}catch{
			}
			return false;
		}
		public bool isDefault_asInt( int index , int column )
		{
			object[] objs = null;
			try{
				if( ( objs = getObj_nM( index ) ) == null ){
					return false;
				}
				if( ( (int)objs[ column ] ) == ((int)_defaultObject) ){
					return true;
				}
			}catch{
			}
			return false;
		}
		/// <summary>
		/// Compares a plain value with the default unboxed as uint; a default that is not a boxed
		/// uint makes the cast throw and the result false.
		/// </summary>
		public bool isDefault( uint intValue )
		{
			try{
				if( ( intValue ) == ((uint)_defaultObject) ){
					return true;
				}
			}catch{
			}
			return false;
		}
		public bool isDefault( int intValue )
		{
			try{
				if( ( intValue ) == ((int)_defaultObject) ){
					return true;
				}
			}catch{
			}
			return false;
		}
		//==================================================================
		public bool isValid_asUint( int numb , int column )
		{
			object[] objs = getObj_nM( numb );
			if( objs == null ){
				return false;
			}
			if( ( (uint)objs[ column ] ) == ((uint)_defaultObject) ){
				return false;
			}
			return true;
		}
		//==================================================================
		public object[] getObj_byAB_wM( object A , object B , ref int tIdx )
		{
			mLock();
			object[] o;
			try{
				o = getObj_byAB_nM( A , B , ref tIdx );
			}
			finally{
				mUnlock();
			}
			return o;
		}
		/// <summary>
		/// Returns a copy of the first occupied row, in chain order, that the base's match delegate
		/// accepts for A and B, and puts its index in tIdx; with no match tIdx is left unchanged
		/// and null is returned.
		/// </summary>
		public object[] getObj_byAB_nM( object A , object B , ref int tIdx )
		{
			int i;
			uint flag = 0x01;
			for( i=0 ; i<_membNum ; i++ ){
				if( ( _regFlag & flag ) != (uint)0 &&
					_base._mDLGmch( A , B , _obj , i ) ){
					object[] o = copy_objects( i );
					tIdx = _numb[ i ];
					return o;
				}
				flag <<= 1;
			}
			if( _next != null ){
				return _next.getObj_byAB_nM( A , B , ref tIdx );
			}
			return null;
		}
		//==================================================================

		// DANGEROUS!
		private void clear_objects( int localIndex )
		{
			int j;
			for( j=0 ; j<_columnCount ; j++ ){
				_obj[ localIndex , j ] = null;
			}
		}
		/// <summary>
		/// Returns a new array, so changing its elements does not alter the stored cells.
		/// </summary>
		private object[] copy_objects( int localIndex )
		{
			int j;
			object[] objs = new object[ _columnCount ];
			for( j=0 ; j<_columnCount ; j++ ){
				objs[j] = _obj[ localIndex , j ];
			}
			return objs;
		}
		
		/// <summary>
		/// Writes the leading min(objs.Length, _columnCount) columns and keeps the rest; e.g. width
		/// 3 with objs {a, b} leaves column 2 as it was. A null objs throws inside the try and
		/// nothing changes.
		/// </summary>
		private void replace_objects( int localIndex , object[] objs )
		{
			try{
				int i;
				if( _columnCount >= objs.Length ){
					for( i=0 ; i<objs.Length ; i++ ){
						_obj[localIndex,i] = objs[i];
					}
					return;
				}
				for( i=0 ; i<_columnCount ; i++ ){
					_obj[localIndex,i] = objs[i];
				}
			}catch{
			}
		}
		
		/// <summary>
		/// Scans this page from slot 31 down and then earlier pages, reporting the first occupied
		/// slot as thisPos {page, slot} with its index in tIdx.
		/// </summary>
		private object[] _getLastObj_nM( ref int tIdx , ref int[] thisPos )
		{
			// n で書いてあるが、実は末尾Pageにしか拡張されないので、wM不要
			// 配列数の大きい方から確認する
			int i;
			uint flag = 0x80000000;

			for( i=_membNum - 1 ; i>=0 ; i-- ){
				if( ( _regFlag & flag ) != (uint)0 ){
					object[] objs = copy_objects( i );
					thisPos = new int [2];
					thisPos[0] = Page;
					thisPos[1] = i;
					tIdx = _numb[ i ];
					return objs;
				}
				flag >>= 1;
			}
			if( _prev != null ){
				return _prev._getLastObj_nM( ref tIdx , ref thisPos );
			}
			return null;
		}
		/// <summary>
		/// Starts at the tail recorded on the base; with an empty store it returns null with tIdx
		/// NullIndex and thisPos null.
		/// </summary>
		public object[] getLastObj_nM( out int tIdx , out int[] thisPos )
		{
			thisPos = null;
			tIdx = NullIndex;
			TripleObj to = LastPage;
			return to._getLastObj_nM( ref tIdx , ref thisPos );
		}
		//==================================================================
		// この補助的な関数
		public object[] getObj_nM( int numb )
		{
			int i;
			object[] objs = null;
			
			uint flag = 0x01;
			for( i=0 ; i<_membNum ; i++ ){
				if( ( _regFlag & flag ) != (uint)0 ){
					if( _numb[i] == numb ){
						objs = copy_objects( i );
						return objs;
					}
				}
				flag <<= 1;
			}

			if( _next != null ){
				return _next.getObj_nM( numb );
			}
			return objs;
		}

		/// <summary>
		/// Resumable search for rows with index tIdx, so rows sharing an index can be visited one
		/// by one. prevPos is {page, slot} of the previous hit: pages with another number pass the
		/// call on, the matching page resumes at slot + 1, and a hit overwrites prevPos with its
		/// own position. A null prevPos on the base starts at {Page, -1}; moving to the next page
		/// sets prevPos to null, so that page starts at slot 0.
		/// </summary>
		public object[] getObj_nM( int tIdx , ref int[] prevPos )
		{	// TripleObject入れ子を循環していきながら、起動順に呼び出し、配列に格納された値を取り出す
			// ページ数の少ない方から検索を開始する
			if( _prev == null && prevPos == null ){
				prevPos = new int[2];
		 		prevPos[0] = Page;
		 		prevPos[1] = -1;
			}

			int i;
			uint flag;
			
			int positionIndexBegin = 0;
			if( prevPos != null ){
				// A position naming a page that has been unlinked matches no page, so the call
				// runs off the end of the chain and returns null.
				if( prevPos[0] != _page ){
					if( _next != null ){
						return _next.getObj_nM( tIdx , ref prevPos );
					}
					return null;
				}
				positionIndexBegin = prevPos[1] + 1;
			}
			
			// replace begins
			flag = 0x01;
			// Starting the mask at bit positionIndexBegin keeps flag aligned with slot i.
			if( positionIndexBegin != 0 ){
				flag <<= positionIndexBegin;
			}
			for( i=positionIndexBegin ; i<_membNum ; i++ ){
				if( ( _regFlag & flag ) != (uint)0 ){
					if( _numb[i] == tIdx ){
						prevPos = new int[2];
						prevPos[0] = _page;
						prevPos[1] = i;
						return copy_objects( i );
					}
				}
				flag <<= 1;
			}			
			// replace ends

			if( _next != null ){
				prevPos = null;
				return _next.getObj_nM( tIdx , ref prevPos );
			}
			return null;
		}

		/// <summary>
		/// Position {page, slot} of the first row with this index, as delete(int[]) and
		/// replace_nM(int[], ...) take it, or null.
		/// </summary>
		public int[] getPageIndex_nM( int tIdx )
		{
			int[] tpos=null;
			object[] obj = getObj_nM( tIdx , ref tpos );
			if( obj == null ){
				return null;
			}
			return tpos;
		}
		/// <summary>
		/// Iterates all rows in chain order with the same {page, slot} cursor as getObj_nM(int, ref
		/// int[]): pass null on the base page to begin, pass the returned prevPos back in, and stop
		/// when null comes back. Example: rows in slots 0 and 3 of page 1 set prevPos to {1, 0} and
		/// then {1, 3}.
		/// </summary>
		public object[] getNextObj_nM( ref int[] prevPos )
		{
			int i;
			uint flag;
			object[] objs = null;
			
			if( _prev == null && prevPos == null ){
				prevPos = new int[2];
		 		prevPos[0] = _page;
		 		prevPos[1] = -1;
			}
			
			int positionIndexBegin = 0;
			if( prevPos != null ){
				if( prevPos[0] != _page ){
					if( _next != null ){
						return _next.getNextObj_nM( ref prevPos );
					}
					return null;
				}
				positionIndexBegin = prevPos[1] + 1;
			}
			
			flag = 0x01;
			
			if( positionIndexBegin != 0 ){
				flag <<= positionIndexBegin;
			}
			
			for( i=positionIndexBegin ; i<_membNum ; i++ ){
				if( ( _regFlag & flag ) != (uint)0 ){
					objs = copy_objects( i );
					prevPos = new int[2];
					prevPos[0] = Page;
					prevPos[1] = i;
					return objs;
				}
				flag <<= 1;
			}

			if( _next != null ){
				prevPos = null;
				return _next.getNextObj_nM( ref prevPos );
			}
			return null;
		}
		
		/// <summary>
		/// Same walk as getNextObj_nM that also returns the row's index; tIdx stays NullIndex when
		/// the walk ends.
		/// </summary>
		public object[] getNext_nM( ref int[] prevPos , out int tIdx )
		{
			int i;
			uint flag;
			object[] objs = null;
			
			if( _prev == null && prevPos == null ){
				prevPos = new int[2];
		 		prevPos[0] = _page;
		 		prevPos[1] = -1;
			}
			
			int positionIndexBegin = 0;
			tIdx = NullIndex;
			if( prevPos != null ){
				if( prevPos[0] != _page ){
					if( _next != null ){
						return _next.getNext_nM( ref prevPos , out tIdx );
					}
					return null;
				}
				positionIndexBegin = prevPos[1] + 1;
			}
			
			flag = 0x01;
			
			if( positionIndexBegin != 0 ){
				flag <<= positionIndexBegin;
			}
			
			for( i=positionIndexBegin ; i<_membNum ; i++ ){
				if( ( _regFlag & flag ) != (uint)0 ){
					objs = copy_objects( i );
					prevPos = new int[2];
					prevPos[0] = Page;
					prevPos[1] = i;
					tIdx = _numb[i];
					return objs;
				}
				flag <<= 1;
			}

			if( _next != null ){
				prevPos = null;
				return _next.getNext_nM( ref prevPos , out tIdx );
			}
			return null;
		}
		
		/// <summary>
		/// Iterator whose cursor is a slot number plus a page object: start on the base with
		/// prevLocalIndex -1, then call again on checkedPage with the returned prevLocalIndex.
		/// Moving to the next page resets the slot to -1, and at the end retv and checkedPage
		/// become null and NullIndex is returned. Example: after slot 31, prevLocalIndex becomes
		/// 32, the loop does not run and the search moves on to _next.
		/// </summary>
		public int fetchNext( ref int prevLocalIndex , ref object[] retv , ref TripleObj checkedPage )
		{
			// 配列数の小さい方から検索する
			prevLocalIndex = prevLocalIndex + 1;
			int i;
			uint flag = 0x01;
			flag <<= prevLocalIndex;
			for( i=prevLocalIndex ; i<_membNum ; i++ ){
				if( ( _regFlag & flag ) == flag ){
					retv = copy_objects( i );
					checkedPage = this;
					prevLocalIndex = i;
					return _numb[ i ];
				}
				flag <<= 1;
			}
			if( _next != null ){
				prevLocalIndex = -1;
				return _next.fetchNext( ref prevLocalIndex , ref retv , ref checkedPage );
			}
			retv = null;
			checkedPage = null;
			return NullIndex;
		}
		
		/// <summary>
		/// Reads the tail from this page's _last, which is set on the base page only.
		/// </summary>
		public int getLast( ref object[] ref_val , bool deleteYes )
		{
			// LastPageに対して検索する
			return _last._getLast( ref ref_val , deleteYes );
		}
		/// <summary>
		/// Scans from slot 31 down and then through earlier pages, so the row returned sits in the
		/// highest slot of the last non-empty page. With deleteYes the slot is freed and an emptied
		/// non-base page is unlinked.
		/// </summary>
		public int _getLast( ref object[] ref_val , bool deleteYes )
		{
			// チェーンを遡りながら、検索する。（深くない筈なので、効率は悪くない）
			// 配列数の大きい方から検索する
			int i;
			uint flag = 0x80000000;
			for( i=_membNum - 1 ; i>=0 ; i-- ){
				if( ( _regFlag & flag ) != (uint)0 ){
					log( "[_getLast] Got it. totalIndex=" + _numb[i] );
					ref_val = copy_objects( i );
					if( deleteYes ){
						uint notFlag = ~flag;
						_regFlag &= notFlag;
						_base._length --;
						clear_objects( i );
						deleteThisPageIfVoid();
					}
					return _numb[i];
				}
				flag >>= 1;
			}
			if( _prev != null ){
				return _prev._getLast( ref ref_val , deleteYes );
			}
			return NullIndex;
		}

		/// <summary>
		/// Removes by default, so a plain call pops the first row in chain order.
		/// </summary>
		public int getTop_wM( ref object[] ref_val , bool deleteYes = true )
		{
			mLock();
			int tIdx;
			tIdx = getTop_nM( ref ref_val , deleteYes );
			mUnlock();
			return tIdx;
		}
		/// <summary>
		/// Copies the first occupied row from this page forward into ref_val and returns its index,
		/// freeing the slot when deleteYes is set; with no rows left it returns NullIndex and
		/// leaves ref_val untouched.
		/// </summary>
		public int getTop_nM( ref object[] ref_val , bool deleteYes )
		{
			// 配列数の小さい方から検索する
			int i;
			uint flag = 0x01;
			for( i=0 ; i<_membNum ; i++ ){
				if( ( _regFlag & flag ) != (uint)0 ){
					ref_val = copy_objects( i );
					if( deleteYes ){
						uint notFlag = ~flag;
						_regFlag &= notFlag;
						_base._length --;
						clear_objects( i );
						deleteThisPageIfVoid();
					}
					return _numb[i];
				}
				flag <<= 1;
			}
			if( _next != null ){
				return _next.getTop_nM( ref ref_val , deleteYes );
			}
			return NullIndex;
		}
		
		/// <summary>
		/// Adds culc_value to the given column of the first row and stores the sum both in the cell
		/// and back in culc_value; e.g. cell 5 and culc_value 3 give 8 in both. The cell must hold
		/// a boxed int or the cast throws; returns the row's index, or NullIndex when empty.
		/// </summary>
		public int editTop_asInt_nM( int column , ref int culc_value ){
			// 配列数の小さい方から検索する
			int i;
			uint flag = 0x01;
			for( i=0 ; i<_membNum ; i++ ){
				if( ( _regFlag & flag ) != (uint)0 ){
					int n = (int)_obj[ i , column ] + culc_value;
					_obj[ i , column ] = n ;
					culc_value = n;
					return _numb[ i ];
				}
				flag <<= 1;
			}
			if( _next != null ){
				return _next.editTop_asInt_nM( column , ref culc_value );
			}
			return NullIndex;
		}
		

		//==================================================================
		private int get_regCount()
		{
			int i;
			int n;
			
			uint flag = 0x01;

			n=0;
			if( _regFlag == 0 ){
				return 0;
			}
			for( i=0 ; i<_membNum ; i++ ){
				if( ( _regFlag & flag ) != (uint)0 ){
					n ++;
				}
				flag <<= 1;
			}
			return n;
		}
		//==================================================================
		private void deleteThisPageIfVoid(){
			if( _prev == null ){
				return;
			}
			if( _regFlag != 0 ){
				return;
			}
			// チェーンの一つ前へリンク
			if( _next != null ){
				_prev._next = _next;
				_next._prev = _prev;
			}
			else{
				// Next=null (これはLastPageになる)
				_prev._next = null;
				_base._last = _prev;
				// 次のレコードが無いので、1つ前を_lastに
			}
			log( "[deleteThisPageIfVoid] Delete this page.");
		}

		//==================================================================
		public bool delete_wM( int numb )
		{
			bool result = false;
			mLock();
			result = delete( numb );
			mUnlock();
			return result;
		}
		
		/// <summary>
		/// Frees the first occupied row from this page forward without copying it, returning its
		/// index or NullIndex.
		/// </summary>
		public int deleteTop(){
			int i;
			uint flag = 0x01;
			for( i=0 ; i<_membNum ; i++ ){
				if( ( _regFlag & flag ) != (uint)0 ){
					uint notFlag = ~flag;
					_regFlag &= notFlag;
					_base._length --;
					clear_objects( i );
					deleteThisPageIfVoid();
					return _numb[i];
				}
				flag <<= 1;
			}
			if( _next != null ){
				return _next.deleteTop();
			}
			return NullIndex;
		}

		//==================================================================
		// Objを指定して削除する関数群
		//==================================================================
		public void deleteLocally( int localIndex , bool deleteThisPage )
		{
			try{
				uint flag = 0x01;
				flag <<= localIndex;
				
				uint notFlag = ~flag;
						
				_regFlag &= notFlag;
				_base._length --;
				clear_objects( localIndex );
				if( deleteThisPage ){
					deleteThisPageIfVoid();
				}
			}catch{
			}
		}
		
		/// <summary>
		/// Frees the first row, in chain order, whose index is numb; other rows with the same index
		/// remain. Returns whether one was found.
		/// </summary>
		public bool delete( int numb )
		{
			int i;
			uint flag = 0x01;
			bool deleted = false;
			for( i=0 ; i<_membNum ; i++ ){
				if( ( _regFlag & flag ) != (uint)0 ){
					if( _numb[i] == numb ){
						uint notFlag = ~flag;
						
						_regFlag &= notFlag;
						_base._length --;
						clear_objects( i );
						deleteThisPageIfVoid();
						return true;
					}
				}
				flag <<= 1;
			}
			deleted = false;
			if( _next != null ){
				deleted = _next.delete( numb );
			}
			return deleted;
		}
		
		/// <summary>
		/// Frees the slot at position {page, slot}, passing the call along to the page whose number
		/// matches; false when no later page has that number.
		/// </summary>
		public bool delete( int[] pIdx )
		{
			if( pIdx == null ){
				return false;
			}
			if( Page != pIdx[0] ){
				if( _next == null ){
					return false;
				}
				return _next.delete( pIdx );
			}
			
			uint flag = 0x01;
			flag <<= pIdx[1];
			uint notFlag = ~flag;
						
			_regFlag &= notFlag;
			_base._length --;
			clear_objects( pIdx[1] );
			deleteThisPageIfVoid();

			return true;
		}

		/// <summary>
		/// Same as delete(int[]) but also reports the freed row's index in tIdx, which is untouched
		/// when false is returned.
		/// </summary>
		public bool delete( int[] pIdx , ref int tIdx )
		{
			if( pIdx == null ){
				return false;
			}
			if( Page != pIdx[0] ){
				if( _next == null ){
					return false;
				}
				return _next.delete( pIdx , ref tIdx );
			}
			
			int i = pIdx[1];
			uint flag = 1;
			flag <<= i;
			uint notFlag = ~flag;
			_regFlag &= notFlag;
			_base._length --;
			tIdx = _numb[i];
			clear_objects( i );
			deleteThisPageIfVoid();

			return true;
		}
		
		//==================================================================
		// Objを指定して削除する関数群
		//==================================================================
		public void deleteALL()
		{
			int i;
			uint flag = 0x01;

			for( i=0 ; i<_membNum ; i++ ){
				if( ( _regFlag & flag ) != (uint)0 ){
						uint notFlag = ~flag;
						
						_regFlag &= notFlag;
						_base._length --;
						clear_objects( i );
				}
				flag <<= 1;
			}
			deleteThisPageIfVoid();
			
			if( _next != null ){
				_next.deleteALL();
			}
		}
				
		/// <summary>
		/// Frees every row across the chain that the base's type-A delegate accepts for A.
		/// </summary>
		public void deleteALL_ifEqualsA( object A )
		{
			int i;
			uint flag = 0x01;

			for( i=0 ; i<_membNum ; i++ ){
				if( ( ( _regFlag & flag ) != (uint)0 ) &&
					( _base._mDLGisA( A , _obj , i ) ) ){
					uint notFlag = ~flag;
					
					_regFlag &= notFlag;
					_base._length --;
					clear_objects( i );
				}
				flag <<= 1;
			}
			deleteThisPageIfVoid();
			
			if( _next != null ){
				_next.deleteALL_ifEqualsA( A );
			}
		}
		
		/// <summary>
		/// Same with the type-B delegate, which also receives option.
		/// </summary>
		public void deleteALL_ifEqualsB( object B , int option )
		{
			int i;
			uint flag = 0x01;

			for( i=0 ; i<_membNum ; i++ ){
				if( ( ( _regFlag & flag ) != (uint)0 ) &&
				    ( _base._mDLGisB( B , option , _obj , i ) ) ){
					uint notFlag = ~flag;
					
					_regFlag &= notFlag;
					_base._length --;
					clear_objects( i );
				}
				flag <<= 1;
			}
			deleteThisPageIfVoid();
			
			if( _next != null ){
				_next.deleteALL_ifEqualsB( B , option );
			}
		}
		
		public void deleteALL_ifMatch_wM( object A , object B )
		{
			mLock();
			try{
				deleteALL_ifMatch_nM( A , B );
			}
			finally{
				mUnlock();
			}
		}
		/// <summary>
		/// Frees every row the two-object match delegate accepts; getIndex_byAB_nM and
		/// getObj_byAB_nM find rows with the same test.
		/// </summary>
		public void deleteALL_ifMatch_nM( object A , object B )
		{
			int i;
			uint flag = 0x01;

			for( i=0 ; i<_membNum ; i++ ){
				if( ( _regFlag & flag ) != (uint)0 ){
					if( _base._mDLGmch( A , B , _obj , i ) ){
						uint notFlag = ~flag;
						
						_regFlag &= notFlag;
						_base._length --;
						clear_objects( i );
					}
				}
				flag <<= 1;
			}
			deleteThisPageIfVoid();
			
			if( _next != null ){
				_next.deleteALL_ifMatch_nM( A , B );
			}
		}
		
		public void deleteALL_ifLowerRange_wM( object A , object B )
		{
			mLock();
			deleteALL_ifLowerRange_nM( A , B );
			mUnlock();
		}
		/// <summary>
		/// Frees every row the lower-range delegate accepts for A and B, then logs once on reaching
		/// the tail.
		/// </summary>
		public void deleteALL_ifLowerRange_nM( object A , object B )
		{
			int i;
			uint flag = 0x01;

			for( i=0 ; i<_membNum ; i++ ){
				if( ( _regFlag & flag ) != (uint)0 ){
					if( _base._mDLGlwr( A , B , _obj , i ) ){
						uint notFlag = ~flag;
						
						_regFlag &= notFlag;
						_base._length --;
						clear_objects( i );
					}
				}
				flag <<= 1;
			}
			deleteThisPageIfVoid();
			
			if( _next != null ){
				_next.deleteALL_ifLowerRange_nM( A , B );
				return;
			}
			log( "[deleteALL_betweenAB_nM] Reached to Last page." );
		}
		
		/// <summary>
		/// compMatchOnly picks the test: true uses the match delegate, false the upper-range
		/// delegate, both given A and B.
		/// </summary>
		public void deleteALL_includeThis_nM( object A , object B , bool compMatchOnly )
		{
			int i;
			uint flag = 0x01;

			for( i=0 ; i<_membNum ; i++ ){
				if( ( _regFlag & flag ) != (uint)0 ){
					if( ( compMatchOnly && ( _base._mDLGmch( A , B , _obj , i ) ) ) ||
						( !compMatchOnly && _base._mDLGupr( A , B , _obj , i ) ) ){
						uint notFlag = ~flag;
						_regFlag &= notFlag;
						_base._length --;
						clear_objects( i );
					}
				}
				flag <<= 1;
			}
			deleteThisPageIfVoid();

			if( _next != null ){
				_next.deleteALL_includeThis_nM( A , B , compMatchOnly );
				return;
			}
			log( "[deleteALL_includeThis_nM] Reached to Last page." );
		}

		/// <summary>
		/// Frees every row the relating-range delegate accepts for A and B.
		/// </summary>
		public void deleteALL_relating_nM( object A , object B )
		{
			int i;
			uint flag = 0x01;

			for( i=0 ; i<_membNum ; i++ ){
				if( ( _regFlag & flag ) != (uint)0 ){
					if( _base._mDLGrel( A , B , _obj , i ) ){
						uint notFlag = ~flag;
						
						_regFlag &= notFlag;
						_base._length --;
						clear_objects( i );
					}
				}
				flag <<= 1;
			}
			deleteThisPageIfVoid();

			if( _next != null ){
				_next.deleteALL_relating_nM( A , B );
				return;
			}
			log( "[deleteALL_relating_nM] Reached to Last page." );
		}
		
		//==================================================================
		// オブジェクトを検出する関数
		//==================================================================
		public bool notExists_asUint( int column , uint val )
		{
			object[] objs=null;
			int i = getIndex_asUint( column , val , ref objs );
			if( i == NullIndex ){
				return true;
			}
			return false;
		}
		
		public bool isExists_asUint( int column , uint val )
		{
			object[] objs=null;
			int i = getIndex_asUint( column , val , ref objs );
			if( i == NullIndex ){
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// First row in chain order whose column unboxes to val; the (uint) unboxing throws on a
		/// null cell or one that is not a boxed uint, and nothing here catches it.
		/// </summary>
		public int getIndex_asUint( int column , uint val , ref object[] objs )
		{
			int i;
			uint flag = 0x01;
			
			for( i=0 ; i<_membNum ; i++ ){
				if( ( _regFlag & flag ) != (uint)0 ){
					if( ( (uint)_obj[ i , column ] ) == val ){
						objs = copy_objects( i );
						return _numb[ i ];
					}
				}
				flag <<= 1;
			}
			log( "[getIndex_asUint] Not in THIS page." );
			if( _next != null ){
				return _next.getIndex_asUint( column , val , ref objs );
			}
			return NullIndex;
		}
		
		/// <summary>
		/// First row the type-A delegate accepts, copied into obj, with its index returned.
		/// </summary>
		public int getIndexAndMembers_byTypeA( object A , ref object[] obj )
		{
			int i;
			uint flag = 0x01;
			
			for( i=0 ; i<_membNum ; i++ ){
				if( 
					( ( _regFlag & flag ) != (uint)0 ) &&
					( _base._mDLGisA( A , _obj , i ) ) ){
					obj = copy_objects( i );
					return _numb[ i ];
				}
				flag <<= 1;
			}
			if( _next != null ){
				return _next.getIndexAndMembers_byTypeA( A , ref obj );
			}
			return NullIndex;
		}
		
		/// <summary>
		/// First row the type-B delegate accepts for B and option, copied into obj.
		/// </summary>
		public int getIndexAndMembers_byTypeB( object B , int option , ref object[] obj )
		{
			int i;
			uint flag = 0x01;
			
			for( i=0 ; i<_membNum ; i++ ){
				if( 
					( ( _regFlag & flag ) != (uint)0 ) &&
					( _base._mDLGisB( B , option , _obj , i ) ) ){
					obj = copy_objects( i );
					return _numb[ i ];
				}
				flag <<= 1;
			}
			if( _next != null ){
				return _next.getIndexAndMembers_byTypeB( B , option , ref obj );
			}
			return NullIndex;
		}
		
		/// <summary>
		/// Starts from a null cursor, so it returns the first matching index under the lock.
		/// </summary>
		public int getIndex_byAB_wM( object A , object B )
		{
			mLock();
			int[] prev = null;
			int tIdx;
			try{
				tIdx = getIndex_byAB_nM( A , B , ref prev );
			}
			finally{
				mUnlock();
			}
			return tIdx;
		}
		public int getIndex_byAB_nM( object A , object B )
		{
			int[] prev = null;
			int tIdx;
			tIdx = getIndex_byAB_nM( A , B , ref prev );
			return tIdx;
		}
		// この補助的な関数
		public int getIndex_byAB_nM( object A , object B , ref int[] prevPos )
		{	// TripleObject入れ子を循環していきながら、起動順に呼び出し、配列に格納された値を取り出す
			// ページ数の少ない方から検索を開始する
			if( _prev == null && prevPos == null ){
				prevPos = new int[2];
		 		prevPos[0] = Page;
		 		prevPos[1] = -1;
			}

			int i;
			uint flag;
			
			int positionIndexBegin = 0;
			if( prevPos != null ){
				if( prevPos[0] != _page ){
					if( _next != null ){
						return _next.getIndex_byAB_nM( A , B , ref prevPos );
					}
					return NullIndex;
				}
				positionIndexBegin = prevPos[1] + 1;
			}
			
			// replace begins
			flag = 0x01;
			if( positionIndexBegin != 0 ){
				flag <<= positionIndexBegin;
			}
			for( i=positionIndexBegin ; i<_membNum ; i++ ){
				if( 
					( _regFlag & flag ) != (uint)0 &&
					( _base._mDLGmch( A , B , _obj , i ) )
				){
					prevPos = new int[2];
					prevPos[0] = Page;
					prevPos[1] = i;
					return _numb[ i ];
				}
				flag <<= 1;
			}			
			// replace ends

			if( _next != null ){
				prevPos = null;
				return _next.getIndex_byAB_nM( A , B , ref prevPos );
			}
			return NullIndex;
		}
		
		/// <summary>
		/// Starts findIndex_nM on this page with lIdx -1 and discards the page found.
		/// </summary>
		public int findIndex1st_nM( params object[] keys )
		{
			int lIdx = - 1;
			TripleObj to;
			return findIndex_nM( ref lIdx , out to , keys );
		}
		/// <summary>
		/// Lets the base's find delegate search this page, passing the occupancy mask, the cells
		/// and lIdx as the start; after true, lIdx names the matched slot, whose index is returned
		/// with this page in pageNow. To continue, call again on pageNow with that lIdx; moving to
		/// the next page resets lIdx to -1, and with no match pageNow is null and NullIndex
		/// returned.
		/// </summary>
		public int findIndex_nM( ref int lIdx , out TripleObj pageNow , params object[] keys )
		{
			if( _base._mDLGfnd( _regFlag , _obj , ref lIdx , keys ) ){
				log( "[findIndex_nM] Got lIdx=" + lIdx + " tIdx=" + _numb[ lIdx ] );
				pageNow = this;
				return _numb[ lIdx ];
			}
			if( _next != null ){
				lIdx = -1;
				return _next.findIndex_nM( ref lIdx , out pageNow , keys );
			}
			pageNow = null;
			lIdx = -1;
			return NullIndex;
		}
		
		/// <summary>
		/// Index of the last row as getLast finds it, without removing it; NullIndex when empty.
		/// </summary>
		public int getIndex_LastPosition()
		{
			// 末尾のアドレス？ 切り換え点移転維持用：getの最後まで読み込んだ場合。
			object[] objs=null;
			return getLast( ref objs , false );
		}
		
		public bool isInvalidIndex( int tIdx )
		{
			if( tIdx == NullIndex ){
				return true;
			}
			return false;
		}

		
		/// <summary>
		/// Largest index above minimumN from this page to the tail, or minimumN itself if none is
		/// larger; e.g. indexes 3, 9 and 4 give 9 for minimumN 0 and 20 for minimumN 20.
		/// </summary>
		public int getIndex_MAX( int minimumN ){
			if( _prev == null ){
				log( "[getIndex_MAX]  searching start..." );
			}
			int i;
			uint flag = 0x01;
			for( i=0 ; i<_membNum ; i++ ){
				if( ( _regFlag & flag ) != (uint)0 ){
					if( _numb[i] > minimumN ){
						minimumN = _numb[ i ];
					}
				}
				flag <<= 1;
			}
			if( _next != null ){
				int n;
				n = _next.getIndex_MAX( minimumN );
				return n;
			}
			log( "[getIndex_MAX]  last page. minimumN=" + minimumN.ToString() );
			return minimumN;
		}

		/// <summary>
		/// Counts 8 bytes, Marshal.SizeOf(long), for each cell of each occupied row rather than
		/// measuring the stored objects; e.g. 5 rows of 3 columns give 120.
		/// </summary>
		public int totalSize_asLong()
		{	//実際のサイズ
			int i,n,k;
			uint flag = 0x01;
			n=0;k=0;
			
			for( i=0 ; i<_membNum ; i++ ){
				if( ( _regFlag & flag ) != (uint)0 ){
					n += System.Runtime.InteropServices.Marshal.SizeOf( typeof( long ) ) * _columnCount;
				}
				flag <<= 1;
			}
			log( "[totalSize_asLong] real size counted, in this Page total is:" + n.ToString() );
			if( _next != null ){
				k = _next.totalSize_asLong();
			}
			return k + n;
		}
		

		/// <summary>
		/// Overwrites every column of the first row with index idx with the default, under the
		/// lock.
		/// </summary>
		public bool replaceToDefault_wM( int idx )
		{
			object[] objs = new object[ _columnCount ];
			int i;
			for( i=0 ; i<_columnCount ; i++ ){
				objs[i] = _defaultObject;
			}
			return replace_wM( idx , objs );
		}
		/// <summary>
		/// Overwrites slot lIdx of this page only, and only if it is occupied, returning its index
		/// or NullIndex; fewer values than columns leave the remaining columns unchanged.
		/// </summary>
		public int replaceLocal_nM( int lIdx , params object[] vals )
		{
			uint flag = 0x01;
			flag <<= lIdx;

			if( ( _regFlag & flag ) == flag ){
				replace_objects( lIdx,vals );
				return _numb[lIdx];
			}
			return NullIndex;
		}
		/// <summary>
		/// Same as replaceLocal_nM, also setting the slot's index to tIdx.
		/// </summary>
		public int replaceLocalNS_nM( int lIdx , int tIdx , params object[] vals )
		{
			uint flag = 0x01;
			flag <<= lIdx;

			if( ( _regFlag & flag ) == flag ){
				replace_objects( lIdx,vals );
				_numb[lIdx] = tIdx;
				return _numb[lIdx];
			}
			return NullIndex;
		}
		/// <summary>
		/// Changes only the index of an occupied slot on this page.
		/// </summary>
		public bool replaceLocalIndex_nM( int lIdx , int tIdx )
		{
			uint flag = 0x01;
			flag <<= lIdx;

			if( ( _regFlag & flag ) == flag ){
				_numb[lIdx] = tIdx;
				return true;
			}
			return false;
		}
		/// <summary>
		/// Finds the page numbered pIdx[0] and overwrites slot pIdx[1] if occupied, returning its
		/// index, or NullIndex when the page or row is absent.
		/// </summary>
		public int replace_nM( int[] pIdx , object[] vals )
		{
			if( pIdx == null ){
				return NullIndex;
			}
			if( Page != pIdx[0] ){
				if( _next == null ){
					return NullIndex;
				}
				return _next.replace_nM( pIdx , vals );
			}
			uint flag = 0x01;
			flag <<= pIdx[1];

			if( ( _regFlag & flag ) == flag ){
				replace_objects( pIdx[1] , vals );
				return _numb[ pIdx[1] ];
			}
			return NullIndex;
		}
		
		public bool replace_wM( int numb , object[] vals )
		{
			mLock();
			bool result = false;
			result = replace_nM( numb , vals );
			mUnlock();
			return result;
		}
		/// <summary>
		/// Overwrites the first row, in chain order, whose index is numb; later rows with the same
		/// index are untouched.
		/// </summary>
		public bool replace_nM( int numb , object[] vals )
		{
			int i;
			uint flag = 0x01;
			for( i=0 ; i<_membNum ; i++ ){
				if( ( _regFlag & flag ) != (uint)0 ){
					if( _numb[i] == numb ){
						log( "[replace_nM] Detected.  _numb[" + i + "]=" + numb );
						replace_objects( i , vals );
						return true;
					}
				}
				flag <<= 1;
			}
			if( _next != null ){
				return _next.replace_nM( numb , vals );
			}
			return false;
		}
		
		public bool replaceOne_wM( int numb , int column , object objX )
		{
			mLock();
			bool result = false;
			try{
				result = replaceOne_nM( numb , column , objX );
			}
			finally{
				mUnlock();
			}
			return result;
		}
		/// <summary>
		/// Sets one column of the first row with index numb; NullIndex is rejected up front with
		/// false.
		/// </summary>
		public bool replaceOne_nM( int numb , int column , object objX )
		{
			if( numb == NullIndex ){
				return false;
			}
			int i;
			uint flag = 0x01;
			for( i=0 ; i<_membNum ; i++ ){
				if( ( ( _regFlag & flag ) != (uint)0 ) && ( _numb[i] == numb ) ){
					_obj[i,column] = objX;
					return true;
				}
				flag <<= 1;
			}
			bool result = false;
			if( _next != null ){
				result = _next.replaceOne_nM( numb , column , objX );
			}
			return result;
		}
		
		/// <summary>
		/// Bit flags for _copyInto, which tests completeCopy, skipIfTypeAIsDef and
		/// skipIfTypeBIsDef.
		/// </summary>
		public enum CopyMode : byte {
			None            = (byte)0x00 ,
			completeCopy	= (byte)0x01 << 0 ,
			dummy0x02		= (byte)0x01 << 1 ,
			dummy0x04		= (byte)0x01 << 2 ,
			dummy0x08		= (byte)0x01 << 3 ,
			skipIfTypeAIsDef	= (byte)0x01 << 4 ,
			skipIfTypeBIsDef	= (byte)0x01 << 5
		}
		
		/// <summary>
		/// Copies every occupied row from this page on into su_dest. With completeCopy each row
		/// keeps its index through putNS_nM; without it, put_nM numbers rows from the destination's
		/// own sequence. In both branches the skip flags leave out rows that the type-A delegate,
		/// or the type-B delegate with option 1, accepts for the default value. Every branch shifts
		/// flag before continue, because flag must stay in step with i.
		/// </summary>
		public void _copyInto( ref TripleObj su_dest , TripleObj.CopyMode copy_mode )
		{
			int i;
			uint flag = 0x01;
			for( i=0 ; i<_membNum ; i++ ){
				if( ( _regFlag & flag ) != (uint)0 ){
					if( ( (byte)copy_mode & (byte)CopyMode.completeCopy ) == (byte)CopyMode.completeCopy ){
						// 最優先
						if( ( (byte)copy_mode & (byte)CopyMode.skipIfTypeAIsDef ) == (byte)CopyMode.skipIfTypeAIsDef ){
							if( ( _base._mDLGisA( _defaultObject , _obj , i ) ) ){
								flag <<=1;
								continue;
							}
						}
						if( ( (byte)copy_mode & (byte)CopyMode.skipIfTypeBIsDef ) == (byte)CopyMode.skipIfTypeBIsDef ){
							if( ( _base._mDLGisB( _defaultObject , 1 , _obj , i ) ) ){
								flag <<=1;
								continue;
							}
						}
						object[] objs = copy_objects( i );
						su_dest.putNS_nM( _numb[i] , objs );
						flag <<=1;
						continue;
					}
					if( ( (byte)copy_mode & (byte)CopyMode.skipIfTypeAIsDef ) == (byte)CopyMode.skipIfTypeAIsDef ){
						if( ( _base._mDLGisA( _defaultObject , _obj , i ) ) ){
							flag <<=1;
							continue;
						}
					}
					if( ( (byte)copy_mode & (byte)CopyMode.skipIfTypeBIsDef ) == (byte)CopyMode.skipIfTypeBIsDef ){
						if( ( _base._mDLGisB( _defaultObject , 1 , _obj , i ) ) ){
							flag <<=1;
							continue;
						}
					}
					object[] objsq = copy_objects( i );
					su_dest.put_nM( objsq );
					flag <<=1;
				}
				else{
					flag <<=1;
				}
			}
			if( _next != null ){
				_next._copyInto( ref su_dest , copy_mode );
				return;
			}
			log( "[_copyInto] Reached to Last page. " );
		}

		/// <summary>
		/// Builds a new base page with this store's start index, width, default and delegates, then
		/// fills it under the lock with copies of the rows the type-A delegate accepts, indexes
		/// kept.
		/// </summary>
		public TripleObj collect_byTypeA_wM( object A )
		{
			TripleObj to = new TripleObj( null , StartIndex , _columnCount , _defaultObject );
			to.copyDLGsFrom( this );
			mLock();
			collect_byTypeA( ref to , A );
			mUnlock();
			return to;
		}
		/// <summary>
		/// Copies into ti_dest with indexes kept, so rows land in ti_dest's lowest free slots.
		/// </summary>
		public void collect_byTypeA( ref TripleObj ti_dest , object A )
		{
			int i;
			uint flag = 0x01;
			for( i=0 ; i<_membNum ; i++ ){
				if( ( _regFlag & flag ) != (uint)0 ){
					if( ( _base._mDLGisA( A , _obj , i ) ) ){
						object[] objs = copy_objects( i );
						ti_dest.putNS_nM( _numb[i] , objs );
					}
				}
				flag <<= 1;
			}
			if( _next != null ){
				_next.collect_byTypeA( ref ti_dest , A );
			}
		}
		/// <summary>
		/// Unlike collect_byTypeA_wM, the destination is supplied by the caller and must already
		/// exist.
		/// </summary>
		public void collect_byTypeB_wM( ref TripleObj dest , object B , int option )
		{
			mLock();
			collect_byTypeB( ref dest , B , option );
			mUnlock();
		}
		public void collect_byTypeB( ref TripleObj ti_dest , object B , int option )
		{
			int i;
			uint flag = 0x01;
			for( i=0 ; i<_membNum ; i++ ){
				if( ( _regFlag & flag ) != (uint)0 ){
					if( ( _base._mDLGisB( B , option , _obj , i ) ) ){
						object[] objs = copy_objects( i );
						ti_dest.putNS_nM( _numb[i] , objs );
					}
				}
				flag <<= 1;
			}
			if( _next != null ){
				_next.collect_byTypeB( ref ti_dest , B , option );
				return;
			}
			log( "[collect_byTypeB] Reached to Last page." );
		}

		//==================================================================
		public TripleObj duplicate_nM()
		{
			TripleObj to = new TripleObj( null , StartIndex , _columnCount , _defaultObject );
			to.copyDLGsFrom( this );
			copyInto_nM( ref to );
			return to;
		}
		public TripleObj duplicate_wM()
		{
			TripleObj to = new TripleObj( null , StartIndex , _columnCount , _defaultObject );
			to.copyDLGsFrom( this );
			copyInto_wM( ref to );
			return to;
		}

		//==================================================================
		public void copyInto_wM( ref TripleObj su_dest )
		{
			mLock();
			_copyInto( ref su_dest , CopyMode.completeCopy );
			mUnlock();
		}
		public void copyInto_nM( ref TripleObj su_dest )
		{
			_copyInto( ref su_dest , CopyMode.completeCopy );
		}
		/// <summary>
		/// Adds the rows to su_dest under new indexes from its own sequence.
		/// </summary>
		public void appendInto_wM( ref TripleObj su_dest )
		{
			mLock();
			_copyInto( ref su_dest , CopyMode.None );
			mUnlock();
		}
		public void appendInto_nM( ref TripleObj su_dest )
		{
			_copyInto( ref su_dest , CopyMode.None );
		}
		/// <summary>
		/// Copies with the given flags, locking only when withMutexYes is set.
		/// </summary>
		public void appendInto( ref TripleObj su_dest , bool withMutexYes , TripleObj.CopyMode flags )
		{
			if( withMutexYes ){
				mLock();
			}
			_copyInto( ref su_dest , flags );
			if( withMutexYes ){
				mUnlock();
			}
		}
		
		//==================================================================
		//==================================================================

		public void dump_asHex( string mode ){
			string mark = "[dump_asHex][" + mode + "]";
			log( mark + KjString.str_Enter );
			try{
				TripleObj to = duplicate_wM();
				while( true ){
					object[] objs=null;
					int tIdx = to.getTop_nM( ref objs , true );
					if( tIdx == to.NullIndex ){
						break;
					}
					if( objs == null ){
						break;
					}
					if( mode.Equals( "uint" ) ){
						log( mark + "[idx=" + tIdx + "] " + ((((uint)objs[0]).ToString("X"))) + " " + ((((uint)objs[1]).ToString("X"))) + " " + ((((uint)objs[2]).ToString("X"))) );
					}
					if( mode.Equals( "int-hex" ) ){
						log( mark + "[idx=" + tIdx + "] " + ((((int)objs[0]).ToString("X"))) + " " + ((((int)objs[1]).ToString("X"))) + " " + ((((int)objs[2]).ToString("X"))) );
					}
					if( mode.Equals( "int" ) ){
						log( mark + "[idx=" + tIdx + "] " + ((((int)objs[0]).ToString())) + " " + ((((int)objs[1]).ToString())) + " " + ((((int)objs[2]).ToString())) );
					}
				}
			}catch( System.Exception e ){
				eLog( mark , e );
			}
			log( mark + KjString.str_End );
		}
		
		//==================================================================
		//==================================================================
		public delegate bool isEquals( object[] objs , object[,] objx , int lIdx );
		public delegate bool isMatchByTwoObjs( object objA , object objB , object[,] objx , int lIdx );
		/// <summary>
		/// Receives the page's occupancy mask and lIdx by reference; findIndex_nM reads _numb[lIdx]
		/// after a true result, so an implementation must leave lIdx on the found slot.
		/// </summary>
		public delegate bool findIndex( uint regFlag , object[,] objx , ref int lIdx , params object [] keys );
		public delegate bool isRelatingRange_DLG( object from , object to , object[,] objx , int lIdx );
		public delegate bool isIncludes_DLG( uint regFlag , object[,] objx , ref int lIdx , params object [] keys );
		public delegate bool isMatchTypeA( object A , object[,] objx , int lIdx );
		public delegate bool isMatchTypeB( object B , int option , object[,] objx , int lIdx );
		protected delegate bool isUpperRange_DLG( object A , object B , object[,] objx , int lIdx );
		protected delegate bool isLowerRange_DLG( object u0 , object u1 , object[,] objx , int lIdx );
		
		/// <summary>
		/// Also receives the page's index array, so an implementation can write _numb[lIdx] beside
		/// the cells.
		/// </summary>
		public delegate bool writeToFile_DLG( KjLog kjw , string apd , object[,] objx , int[] tIdx , int lIdx );
		
		/// <summary>
		/// Only the base page's instances are called; set them on the base or copy them with
		/// copyDLGsFrom.
		/// </summary>
		public isEquals _mDLGequ;
		public isMatchByTwoObjs _mDLGmch;
		public findIndex _mDLGfnd;
		public isRelatingRange_DLG _mDLGrel;
		public isMatchTypeA _mDLGisA;
		public isMatchTypeB _mDLGisB;
		public isIncludes_DLG _mDLGinc;
		protected isUpperRange_DLG _mDLGupr;
		protected isLowerRange_DLG _mDLGlwr;
		
		public writeToFile_DLG _mDLG2;
		
		//==================================================================
		public int getIndexNext_Inc_nM( ref int lIdx , out TripleObj pageNow , params object[] keys )
		{
			if( _base._mDLGinc( _regFlag , _obj , ref lIdx , keys ) ){
				log( "[getIndexNext_Inc_nM] Got lIdx=" + lIdx + " tIdx=" + _numb[ lIdx ] );
				pageNow = this;
				return _numb[ lIdx ];
			}
			if( _next != null ){
				lIdx = -1;
				return _next.getIndexNext_Inc_nM( ref lIdx , out pageNow , keys );
			}
			pageNow = null;
			lIdx = -1;
			return NullIndex;
		}
		public int getIndex1st_Inc_nM( params object[] keys )
		{
			int lIdx = - 1;
			TripleObj to;
			return getIndexNext_Inc_nM( ref lIdx , out to , keys );
		}
		/// <summary>
		/// Passes an object[] to the params parameter, so keys is that array holding the single
		/// boxed uint.
		/// </summary>
		public int getIndex1st_Inc_wM( uint ui0 )
		{
			mLock();
			int x;
			object[] o = new object[1];
			o[0] = ui0;
			x = getIndex1st_Inc_nM( o );			
			mUnlock();
			return x;
		}

		/// <summary>
		/// First row, in chain order, the upper-range delegate accepts, copied into obj. An
		/// exception from the delegate is logged on the page where it occurs and NullIndex is
		/// returned.
		/// </summary>
		public int getIndex_upperRange_nM( object A , object B , ref object[] obj )
		{
			try{
				int i;
				uint flag = 0x01;
				for( i=0 ; i<_membNum ; i++ ){
					if( ( ( _regFlag & flag ) != (uint)0 ) &&
						( _base._mDLGupr( A , B , _obj , i ) ) ){
							obj = copy_objects( i );
							return _numb[ i ];
					}
					flag <<= 1;
				}
				if( _next != null ){
					return _next.getIndex_upperRange_nM( A , B , ref obj );
				}
			}catch( System.Exception e ){
				eLog( "[getIndex_upperRange_nM] Maybe uint-cast failure." , e );
			}
			return NullIndex;
		}
		public int getIndex_upperRange_wM( object A , object B , ref object[] obj )
		{
			mLock();
			int tIdx;
			tIdx = getIndex_upperRange_nM( A , B , ref obj );
			mUnlock();
			return tIdx;
		}
		
		/// <summary>
		/// Copies every row the upper-range delegate accepts into rslt with its index kept; an
		/// exception stops the walk there, leaving the rows already copied in rslt.
		/// </summary>
		public void collectUpperRange_nM( object ui0 , object ui1 , ref TripleObj rslt )
		{
			try{
				int i;
				uint flag = 0x01;
				for( i=0 ; i<_membNum ; i++ ){
					if( ( ( _regFlag & flag ) != (uint)0 ) &&
						( _base._mDLGupr( ui0 , ui1 , _obj , i ) ) ){
						object[] objs = copy_objects( i );
						rslt.putNS_nM( _numb[i] , objs );
					}
					flag <<= 1;
				}
				if( _next != null ){
					_next.collectUpperRange_nM( ui0 , ui1 , ref rslt );
					return;
				}
			}catch( System.Exception e ){
				eLog( "[collectUpperRange_nM] excep!" , e );
			}
		}
		
		/// <summary>
		/// Same as collectUpperRange_nM with the lower-range delegate.
		/// </summary>
		public void collectLowerRange_nM( object ui0 , object ui1 , ref TripleObj rslt )
		{
			try{
				int i;
				uint flag = 0x01;
				for( i=0 ; i<_membNum ; i++ ){
					if( ( ( _regFlag & flag ) != (uint)0 ) &&
						( _base._mDLGlwr( ui0 , ui1 , _obj , i ) ) ){
						object[] objs = copy_objects( i );
						rslt.putNS_nM( _numb[i] , objs );
					}
					flag <<= 1;
				}
				if( _next != null ){
					_next.collectLowerRange_nM( ui0 , ui1 , ref rslt );
					return;
				}
			}catch( System.Exception e ){
				eLog( "[collectLowerRange_nM] excep!" , e );
			}
		}
		
		/// <summary>
		/// Calls the write delegate for every occupied slot in chain order; an exception is logged
		/// and ends the walk.
		/// </summary>
		public void writeToFile( KjLog kjw , string apd )
		{
			try{
				int i;
				uint flag = 0x01;
				for( i=0 ; i<_membNum ; i++ ){
					if( ( _regFlag & flag ) != (uint)0 ){
						_base._mDLG2( kjw , apd , _obj , _numb , i );
					}
					flag <<= 1;
				}
				if( _next != null ){
					_next.writeToFile( kjw , apd );
				}
			}catch( System.Exception e ){
				eLog( "[writeToFile]" , e );
			}
		}

		//==================================================================
		public void collect_AeqB_nM( CmpMode mode , ref TripleObj dest , int pos0 , int pos1 )
		{
			try{
				int i;
				uint flag = 0x01;
				for( i=0 ; i<_membNum ; i++ ){
					// Free slots and rows whose two cells differ are skipped, and flag is shifted
					// before continue to stay aligned with i.
					if( ( ( _regFlag & flag ) == (uint)0 ) ||
						( mode == CmpMode.Uint && (uint)( _obj[i,pos0] ) != (uint)( _obj[i,pos1] ) ) ||
						( mode == CmpMode.Int && (int)( _obj[i,pos0] ) != (int)( _obj[i,pos1] ) ) ){
						flag <<=1;
						continue;
					}
					object[] objs = copy_objects( i );
					dest.putNS_nM( _numb[i] , objs );
					flag <<= 1;
				}
				if( _next != null ){
					_next.collect_AeqB_nM( mode , ref dest , pos0 , pos1 );
					return;
				}
			}catch( System.Exception e ){
				eLog( "[collect_AeqB_nM] Maybe cast failure." , e );
			}
		}

		/// <summary>
		/// Creates the destination with copied delegates before taking the lock, then returns it
		/// filled.
		/// </summary>
		public TripleObj collect_AeqB_wM( CmpMode mode , int pos0 , int pos1 )
		{
			TripleObj dest = new TripleObj( null , StartIndex , _columnCount , _defaultObject );
			dest.copyDLGsFrom( this );
			mLock();
			collect_AeqB_nM( mode , ref dest , pos0 , pos1 );
			mUnlock();
			return dest;
		}

	}
}
