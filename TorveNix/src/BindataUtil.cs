/*
 * Keeps a growable list of numbered byte-array records in a chain of pages. Each page has 32
 * slots, and a bitmask marks them: bit i is set when slot i holds a record. The first page of the
 * chain is the shared head: it holds the record count, the total byte size, the tail page and the
 * null index, and every page reaches it through _mother. The put family places a record in the
 * earliest free slot, while the Add family places it after the last occupied slot of the last
 * page; records take either the next number from a sequence counter or a number the caller gives.
 * Lookups, edits and deletions walk forward through _next, the appendAtLast and getLast family
 * walk backward through _prev from the tail, and static helpers build new chains by splitting
 * bytes or files on a delimiter.
 */
using System;
using System.Text;
using System.Threading;
using TorveNix;

namespace TorveNix
{
	/// <summary>
	/// binary buffer
	/// </summary>
	public class BindataUtil
	{
		/// <summary>
		/// BindataUtil の members[] の要素数
		/// </summary>
		private const int _membNum = 32;

		/// <summary>
		/// 全メンバ登録済みのフラグ値 (=0xFFFFFFFF)
		/// </summary>
		private const uint _regFlagMax = 4294967295;

		/// <summary>
		/// 最終メンバのフラグ (=0x80000000)
		/// </summary>
		private const uint _lastFlag = 0x80000000;

		/// <summary>
		/// 登録済みデータ格納用 
		/// </summary>
		private byte[][] _members;

		/// <summary>
		/// データサイズ格納用 
		/// </summary>
		private int[] _size;

		/// <summary>
		/// 次ページ 
		/// </summary>
		private BindataUtil _next;

		/// <summary>
		/// 前ページ 
		/// </summary>
		private BindataUtil _prev;

		/// <summary>
		/// 自己のページ配列の先頭参照領域 
		/// </summary>
		private BindataUtil _mother;

		/// <summary>
		/// 自己のページ配列の最終頁 
		/// </summary>
		private BindataUtil _tail;

		/// <summary>
		/// 登録済みチェックフラグ 
		/// </summary>
		private uint _regFlag;

		/// <summary>
		/// このオブジェクトが格納されているページ番号（先頭が 1） 
		/// </summary>
		private int _page;

		/// <summary>
		/// 単純順次登録カウンタ
		/// </summary>
		private int _regSeqNumber;

		/// <summary>
		/// ログ 
		/// </summary>
		private DbgLog _log;

		/// <summary>
		/// idx番号 
		/// </summary>
		private int[] _numb;

		/// <summary>
		/// 登録数 
		/// </summary>
		private int _length;

		/// <summary>
		/// 登録されたバイナリデータの総容量 
		/// </summary>
		private long _totalSize;

		/// <summary>
		/// Null の場合のインデックスすなわち、登録されていないデータのインデックス番号 
		/// を表す値
		/// </summary>
		private int _null_index;

		/// <summary>
		/// Return Tail
		/// </summary>
		public BindataUtil Tail
		{
			get
			{
				// Read on any page, this gives the first page's _tail, which each later page sets
				// to itself in its constructor and deleteThisPageIfVoid moves back when the last
				// page is unlinked.
				return _mother._tail;
			}
		}

		/// <summary>
		/// ページ位置を戻します 
		/// </summary>
		public int Page
		{
			get
			{
				return _page;
			}
		}

		/// <summary>
		/// GETリージョン
		/// ログオブジェクトを取得して返します 
		/// </summary>
		public DbgLog Log
		{
			get
			{
				return _log;
			}
			set
			{  
				_log = value;
			}
		}

		/// <summary>
		/// _null_indexを戻します 
		/// </summary>
		/// <returns>このアプリケーションで必ず登録されることのない番号を返します</returns>
		public int NullIndex
		{
			get
			{
				// Only the first page's value is returned, so all pages report the same null index
				// whatever their own _null_index field holds.
				return _mother._null_index;
			}
			set
			{
				// Writes both this page's field and the first page's field; reads through the
				// getter only ever see the first page's copy.
				_null_index = value; 
				_mother._null_index = value; 
			}
		}




		protected BindataUtil nextPoint
		{
			set
			{
				_next = value;
			}
			get
			{
				return _next;
			}
		}

		protected BindataUtil prevPoint
		{
			set
			{
				_prev = value;
			}
			get
			{
				return _prev;
			}
		}


		/// <summary>
		/// BindataUtilの初期化をします 
		/// </summary>
		/// <param name="prev">前方ページが存在するなら、前方ページを指定する。 
		/// 前方ページがないのなら指定は null とする 
		/// </param>
		/// <param name="startIndex">prevがnullの場合のみ有効とする 
		/// </param>
		public BindataUtil(BindataUtil prev = null, int startIndex = 0)
		{
			// Every page owns 32 parallel slots: the stored array, its logical size (which can be
			// smaller than the array length) and its record number.
			_members = new byte[_membNum][];
			_numb    = new int[_membNum];
			_size    = new int[_membNum];

			_next = null;
			_prev = prev;
			_regFlag = 0;

			// First page of a chain: it becomes its own mother and tail, and the null index is one
			// below the first number. For example, startIndex 0 gives NullIndex -1 and numbers the
			// first sequential record 0.
			if (prev == null)
			{
				_page      = 1;
				_log       = null;

				_regSeqNumber = startIndex;
				_null_index   = startIndex -1;
				
				_mother = this;
				_tail   = this; 
			}
			else
			{
				// A later page copies the log as it is now, so setting Log on the first page
				// afterwards does not reach pages that already exist. It also becomes the chain's
				// tail.
				_page      = prev.Page + 1;
				_log       = prev.Log;
				
				// This page's own counter starts at the null index, but the put and Add methods
				// number records from the counter of the object they are called on, which is
				// normally the first page.
				_regSeqNumber = prev.NullIndex;
				_null_index   = prev.NullIndex;

				_mother = prev._mother;
				_tail   = null;
				_mother._tail = this;
			}

			int i;
			for (i = 0; i < _membNum; i++)
			{
				_members[i] = null;
			}
		}

		private void set_tail()
		{
			// Rebuilds the tail by walking _next from the first page to the last page.
			BindataUtil buPt = _mother;
			while (buPt._next != null)
			{
				buPt = buPt._next;
			}
			_mother._tail = buPt;
		}



		public void mLock()
		{
			// Locks this instance only, so the _wM wrappers exclude each other only when every
			// caller uses the same page object, normally the first. Monitor is reentrant, so a _wM
			// method may call another _wM method on the same object.
			System.Threading.Monitor.Enter(this);
		}
		public void mUnlock()
		{
			System.Threading.Monitor.Exit(this);
		}





		private void eLog(string str)
		{
			// Logging is skipped silently when no log has been attached.
			if (_log == null) return;
			_log.wLog("[!][BinUtil(page="+_page+")] " + str);
		}
		private void log(string str)
		{
			if (_log == null) return;
			_log.wLog("[BinUtil(page="+_page+")] " + str);
		}




		public int put_Uni2Ascii(string src_txt)
		{
			try
			{
				// A null string is stored as an empty record (null array, size 0) and still takes
				// a number.
				if (src_txt == null) return putDirect(null,0);
				byte[] buff = ByteConv.ToAscii(src_txt);
				// When the conversion yields null, NullIndex is returned and the sequence counter
				// is not advanced.
				if (buff == null) return NullIndex;
				// First-fit placement, numbered from this object's counter, which advances only
				// after the record is stored.
				int i = _put(buff,buff.Length,_regSeqNumber);
				_regSeqNumber++;
				return i;
			}
			catch
			{}
			return NullIndex;
		}
		public int Add_asAscii(int tIdx, string src_txt)
		{
			try
			{
				// Appends at the end under the caller's index tIdx; the sequence counter is
				// neither used nor advanced.
				if (src_txt == null) return AddDirectNS(tIdx,null,0);
				byte[] buff = ByteConv.ToAscii(src_txt);
				if (buff == null) return NullIndex;
				return AddDirectNS(tIdx,buff,buff.Length);
			}
			catch
			{}
			return NullIndex;
		}
		public int Add_asAscii(string src_txt)
		{
			try
			{
				if (src_txt == null) return AddDirect(null,0);
				byte[] buff = ByteConv.ToAscii(src_txt);
				if (buff == null) return NullIndex;
				return AddDirect(buff,buff.Length);
			}
			catch
			{}
			return NullIndex;
		}

		/// <summary>
		/// This one static array is stored by reference in every record that Add_CRLF creates, so
		/// all those records share it.
		/// </summary>
		private static byte[] _CRLF = {13,10};
		public int Add_CRLF()
		{
			return AddDirect(_CRLF,2);
		}


		public int put(byte[] src, int src_idx, int srcCopyLen, 
			byte[] apd, int apdCopyLen)
		{

			byte[] buff = null;

			// When both lengths are zero, an empty record is still registered and numbered.
			if ((srcCopyLen+apdCopyLen) == 0) return putDirect(null,0);
			// A negative total stores a text record describing the lengths, in place of the data.
			if ((srcCopyLen+apdCopyLen) < 1)
			{
				string s = "(?) srcLen="+srcCopyLen + " src_idx="+src_idx + " apdLen="+apdCopyLen;
				return put_Uni2Ascii(s);
			}
			int p = 0;
			try
			{
				// The source slice and the appended bytes are copied into one new buffer, so the
				// caller's arrays are not kept. If Array.Copy throws, the error is logged,
				// NullIndex is returned and no number is used.
				buff = new byte[srcCopyLen+apdCopyLen];

				if (srcCopyLen > 0)
				System.Array.Copy(src,src_idx, buff,p, srcCopyLen);
				p += srcCopyLen;

				if (apdCopyLen > 0)
				System.Array.Copy(apd,0, buff,p, apdCopyLen);
				p += apdCopyLen;

			}
			catch (Exception e)
			{
				eLog("[put]"+e.ToString());
				return NullIndex;
			}
			int rIdx = _put(buff,buff.Length,_regSeqNumber);
			_regSeqNumber++;
			return rIdx;
		}

		public int put(byte[] src, int src_idx,int len)
		{
			// A null source or a length below 1 becomes an empty numbered record, not a failure.
			if (len < 1 || src == null) return putDirect(null,0);

			try
			{
				byte[] buff = new byte[len];
				// Copies len bytes from src_idx, so the stored record never shares the caller's
				// array.
				System.Array.Copy(src,src_idx, buff,0, len);
				int rIdx = _put(buff,len,_regSeqNumber);
				_regSeqNumber++;
				return rIdx;
			}
			catch
			{}
			// A failed copy returns -1, not NullIndex; these are the same only when the chain
			// started at index 0.
			return -1;
		}

		public int putDuplic(byte[] bindat)
		{
			// Registers a copy of the whole array; null registers an empty record.
			if (bindat == null) return putDirect(null,0);
			return put(bindat,0,bindat.Length);
		}
		public int putDuplic(byte[] bindat,int sz)
		{
			if (bindat == null) return putDirect(null,0);
			return put(bindat,0,sz);
		}

		public int putDirect(byte[] src)
		{
			// Stores the caller's array itself, without copying, so later changes to that array
			// show through the record.
			if (src == null) 
			{
				int rIdx = _put(null,0,_regSeqNumber);
				_regSeqNumber++;
				return rIdx;
			}
			try
			{
				int rIdx = _put(src,src.Length,_regSeqNumber);
				_regSeqNumber++;
				return rIdx;
			}
			catch
			{}

			return -1;
		}
		public int putDirect_wM(byte[] src,int len)
		{
			// Holds this object's monitor around the direct put. There is no try/finally, so the
			// lock is released only when putDirect returns.
			mLock();
			int rIdx = putDirect(src,len);
			mUnlock();
			return rIdx;
		}
		public int putDirect(byte[] src,int len)
		{
			// A length below 1 discards src and stores a null array with size 0.
			if (len < 1 || src == null) 
			{
				int rIdx = _put(null,0,_regSeqNumber);
				_regSeqNumber++;
				return rIdx;
			}
			try
			{
				// The array reference is kept and only len bytes count toward the record's size
				// and the total.
				int rIdx = _put(src,len,_regSeqNumber);
				_regSeqNumber++;
				return rIdx;
			}
			catch
			{}
			return -1;
		}


		private int _put(byte[] bindat,int sz, int index)
		{
			// Shortcut: when every bit of this page is set and a next page exists, the search
			// moves on without scanning the 32 bits here.
			if (_regFlagMax == _regFlag && _next != null) return _next._put(bindat,sz,index);
			uint f = 0x1;
			int i;
			// First-fit search: the lowest clear bit gets the record. For example, _regFlag 0b1011
			// places the record in slot 2. Freed slots in earlier pages are therefore refilled
			// before later pages, so slot order need not follow number order.
			for (i = 0; i < _membNum; i++)
			{
				if ((_regFlag & f) == 0)
				{
					return _registInThisPage(f,i,index,bindat,sz);
				}
				f <<= 1;
			}

			if (_next == null) 
			{
				// Every slot here is full and no page follows, so a new page is linked after this
				// one and becomes the tail.
				_next = new BindataUtil(this,-1);
			}
			i = _next._put(bindat,sz,index);
			return i;
		}


		private int _registInThisPage(uint f,int localIndex,int totalIndex, byte[] bindat,int sz)
		{
			// Marks the slot and stores the data by reference. The count and byte total live on
			// the first page, so they cover the whole chain.
			_regFlag |= f;
			_members[localIndex] = bindat;
			_size[localIndex] = sz;
			_numb[localIndex] = totalIndex;
			_mother._length++;
			_mother._totalSize += sz;

			return _numb[localIndex];
		}

		private uint get_regFlag()
		{
			return _regFlag;
		}

		/// <summary>
		/// Copies src[src_idx..] and apd into one new buffer and appends it after the last occupied
		/// slot of the chain, numbered from this object's counter. A null array or negative length
		/// on either side counts as zero bytes.
		/// </summary>
		public int AddDuplic(byte[] src, int src_idx, int srcCopyLen, 
			byte[] apd, int apdCopyLen)
		{
			byte[] buff=null;

			if (src == null || srcCopyLen < 0) 
			{
				srcCopyLen = 0;
			}
			if (apd == null || apdCopyLen < 0) 
			{
				apdCopyLen = 0;
			}

			// Both parts empty: an empty record is still appended and numbered.
			if ((srcCopyLen+apdCopyLen) == 0) return AddDirect(null,0);
			if ((srcCopyLen+apdCopyLen) < 1)
			{
				string s = "(?) srcLen="+srcCopyLen + " src_idx="+src_idx + " apdLen="+apdCopyLen;
				return Add_asAscii(s);
			}

			int p = 0;
			try
			{
				buff = new byte[srcCopyLen+apdCopyLen];

				if (srcCopyLen > 0)
				System.Array.Copy(src,src_idx, buff,p, srcCopyLen);
				p += srcCopyLen;

				if (apdCopyLen > 0)
				System.Array.Copy(apd,0, buff,p, apdCopyLen);
				p += apdCopyLen;

			}
			catch (Exception e)
			{
				eLog("[putDuplic_atLast]"+e.ToString());
				return NullIndex;
			}
			// _AddDirect walks _next from this page, so the record lands at the chain's end even
			// when it is called on the first page.
			int rIdx = _AddDirect(buff,buff.Length,_regSeqNumber);
			_regSeqNumber++;
			return rIdx;
		}

		public int AddDuplic_wM(byte[] src, int src_idx, int srcCopyLen)
		{
			mLock();
			try
			{
				// The finally block releases the monitor even when AddDuplic throws.
				return AddDuplic(src,src_idx,srcCopyLen);
			}
			finally
			{
				mUnlock();
			}
		}


		public int AddDuplic_wM(byte[] src, int src_idx, int srcCopyLen, 
			byte[] apd, int apdCopyLen)
		{
			mLock();
			int r = AddDuplic(src,src_idx,srcCopyLen,apd,apdCopyLen);
			mUnlock();
			return r;
		}



		public int AddDuplicNS(int index, byte[] src)
		{
			int len = 0;
			try
			{
				// A null src throws here and the catch leaves len at 0, so null becomes an empty
				// record.
				len = src.Length;
			}
			catch
			{}

			return AddDuplicNS(index,src,0,len);
		}

		public int AddDuplicNS(int index,byte[] src,int srcIdx,int len)
		{
			byte[] b = null;
			// Copies only when len is positive; otherwise a null array is stored with the given
			// length.
			if (len > 0)
			{
				b = new byte[len];
				System.Array.Copy(src,srcIdx, b,0,len);
			}
			try
			{
				// Restores a missing tail by walking the chain before appending; the record keeps
				// the caller's index and no counter moves.
				if (Tail == null) set_tail();
				return _tail._AddDirect(b,len,index);
			}
			catch
			{}
			return NullIndex;
		}
		public int AddDuplic(byte[] src,int srcIdx,int len)
		{
			int rIdx;

			byte[] b=null;
			if (len > 0)
			{
				b = new byte[len];
				System.Array.Copy(src,srcIdx, b,0,len);
			}
			try
			{
				if (Tail == null) set_tail();
				// The counter advances only after the append succeeds, so a thrown exception
				// leaves the numbering unchanged.
				rIdx = _tail._AddDirect(b,len,_regSeqNumber);
				_regSeqNumber++;
				return rIdx;
			}
			catch
			{}
			return NullIndex;
		}


		public int AddDirectNS(int nsIdx,byte[] dat,int len)
		{
			try
			{
				if (Tail == null) set_tail();
				// Stores dat by reference under the caller's number nsIdx.
				return _tail._AddDirect(dat,len,nsIdx);
			}
			catch
			{}
			return NullIndex;
		}


		public int AddDirect(byte[] dat)
		{
			if (dat == null) 
			{
				// A null array is appended as an empty record of size 0.
				return AddDirect(null,0);
			}
			return AddDirect(dat,dat.Length);
		}
		public int AddDirect(byte[] dat,int len)
		{
			try
			{
				if (Tail == null) set_tail();
				// The array is stored by reference. An exception anywhere returns NullIndex and
				// leaves the counter unchanged.
				int rIdx = _tail._AddDirect(dat,len,_regSeqNumber);
				_regSeqNumber++;
				return rIdx;
			}
			catch
			{}
			return NullIndex;
		}

		/// <summary>
		/// Appends after the highest occupied slot of the last page; free slots below it, or in
		/// earlier pages, are never reused here.
		/// </summary>
		private int _AddDirect(byte[] bindat,int sz, int index)
		{
			int rIdx;
			if (_next != null) 
			{
				
				rIdx = _next._AddDirect(bindat,sz,index);
				return rIdx;
			}

				// The highest bit (slot 31) is taken, so a new page is linked and the record goes
				// into its slot 0.
				uint flg = _lastFlag;
				if ((_regFlag & flg) != 0)
				{
					_next = new BindataUtil(this,-1);
					rIdx = _next._registInThisPage(0x1,0,index,bindat,sz);
					return rIdx;
				}
				// An empty page, such as a fresh first page, takes the record in slot 0.
				if (_regFlag == 0)
				{
					rIdx = _registInThisPage(0x1,0,index,bindat,sz);
					return rIdx;
				}

				// Searches downward from bit 30 for the highest set bit and uses the slot above
				// it. For example, _regFlag 0b1011 finds bit 3 and stores in slot 4, leaving slot
				// 2 free.
				int i = 30;
				flg = 0x1;
				flg <<= i;
				for (; i >= 0; i--)
				{
					if ((_regFlag & flg) == flg) break;
					flg >>= 1;
				}
				i ++;

				flg = 0x1;
				flg <<= i;
				rIdx = _registInThisPage(flg,i,index,bindat,sz);
				return rIdx;
		}


		/// <summary>
		/// 登録済み件数を戻します 
		/// </summary>
		public int count(int numb)
		{
			// Renumbers every record in page and slot order starting at numb. For example, numb 10
			// with 3 records on page 1 and 2 on page 2 gives 10, 11, 12, then 13, 14. The null
			// index becomes 9, the counter becomes 15, and the return value is 5.
			if (_prev == null) 
			{
				setNullIndex_toAllPages(numb-1);
			}
			int i;
			uint mask = 0x1;
			int count_1 = 0;
			int count_n = 0;
			for (i = 0; i < _membNum; i++)
			{
				if ((_regFlag & mask) != 0)
				{
					count_1 ++;
					// Slot order sets the new numbers, so a record refilled into an early free
					// slot can get a smaller number than before.
					_numb[i] = numb;
					numb ++;
				}
				mask <<= 1;
			}
			if (_next != null) 
			{
				count_n = _next.count(numb);
			}
			// Only the first page sets its own sequence counter here. Here numb has already been
			// moved past this page's records, so only the later pages' count is added to it.
			if (_prev == null) _regSeqNumber = count_n + numb;

			return count_n + count_1;
		}


		/// <summary>
		/// 登録済み件数 (番号は振り直さない)
		/// </summary>
		public int count()
		{
			// Reads the first page's running count; no page is walked and nothing is renumbered.
			return Length;
		}

		/// <summary>
		/// 全ページの登録総数を戻します 
		/// </summary>
		public int Length
		{
			get
			{
				return _mother._length;
			}
		}


		/// <summary>
		/// バインダリが最終コード がバイトコードで指定された値となるメンバの個数を
		/// カウントして戻します 
		/// </summary>
		public void count_endsBy(byte code,ref int count)
		{
			uint flag = 0x1;
			int i;
			for (i = 0; i < _membNum; i++)
			{
				// Only records with at least one byte count; the byte checked is at the logical
				// end _size-1, not at the end of the array.
				if ((_regFlag & flag) == flag)
				{
					if (_members[i] != null && _size[i] >= 1)
					{
						byte[] buff = _members[i];
						byte _code = buff[_size[i]-1];
						if (_code == code) count ++;
					}
				}
				flag <<= 1;
			}

			if (_next != null) _next.count_endsBy(code,ref count);
		}


		public void setNullIndex_toAllPages(int nullIdx)
		{
			// Sets this page's field and every later page's field. The NullIndex getter reads only
			// the first page.
			_null_index = nullIdx;
			if (_next != null) _next.setNullIndex_toAllPages(nullIdx);
		}


		public string get_asASCII(int idx)
		{
			byte[] data = null;
			int l = getBindata(idx,ref data);
			// getBindata returns -1 for a missing number (null result) and 0 for an empty record
			// (""). Otherwise the first l bytes are converted.
			if (l < 0) 
			{
				return null;
			}
			if (l == 0) 
			{
				return "";
			}
			return ByteConv.Ascii2Uni(data,l);
		}

		public string get_asASCII_wM(int idx)
		{
			mLock();
			string s = get_asASCII(idx);
			mUnlock();
			return s;
		}



		/// <summary>
		/// obsolete
		/// 
		/// _tIdx0と _tIdx1 を含む、その間にある登録済みのバインダリを戻します 
		/// </summary>
		public bool collectDirect(int tIdx0, int tIdx1, ref BindataUtil rslt,ref int sz)
		{
			uint mask;
			int i;
			int start_i=0;
			// Search phase: only runs until the page holding tIdx0 is found; the new container is
			// created at that slot.
			if (rslt == null)
			{
				mask = 0x1;
				for (i = 0; i < _membNum; i++)
				{
					if ((_regFlag & mask) == mask)
					{
						if  (_numb[i] == tIdx0)
						{
							// The result chain starts at 0, but AddDirectNS keeps each copied
							// record's original number.
							rslt = new BindataUtil(null,0);
							start_i = i;
							break;
						}
					}
					mask <<= 1;
				}
				if (rslt == null)
				{
					if (_next == null) return false;
					return _next.collectDirect(tIdx0,tIdx1,ref rslt,ref sz);
				}
			}
			// Copy phase: starts at the matched slot on the first matching page and at slot 0 on
			// every page after it, until tIdx1 is reached.
			mask = 0x1;
			mask <<= start_i;
			for (i = start_i; i < _membNum; i++)
			{
				if ((_regFlag & mask) == mask)
				{
					// The array reference is shared with the result, not copied; sz adds up the
					// logical sizes of the records taken.
					rslt.AddDirectNS(_numb[i],_members[i],_size[i]);
					sz += _size[i];
					if (_numb[i] == tIdx1)
					{
						return true;
					}
				}
				mask <<= 1;
			}	
			if (_next == null) return false;
			return _next.collectDirect(tIdx0,tIdx1,ref rslt,ref sz);
		}

		/// <summary>
		/// obsolete
		/// 
		/// _tIdx0と _tIdx1 を含む、その間にある登録済みのバインダリを戻します
		/// </summary>
		public BindataUtil collectDirect_wM(int tIdx0, int tIdx1, out int sz)
		{
			BindataUtil rslt = null;
			sz = 0;
			mLock();
			// When tIdx1 is never reached, a partly filled result is dropped and null is returned.
			bool yes = collectDirect(tIdx0, tIdx1,ref rslt,ref sz);
			mUnlock();
			if (!yes) return null;
			return rslt;
		}


		/// <summary>
		/// 自己のページでのオブジェクトをバイナリで戻します
		/// 自己のページに一致するものがないなら次ページへ検索を引き継ぎます
		/// ヒット事例なしの場合は int -1 を戻します
		/// バインダリ自体がNullなら NULL が戻ります
		/// 
		/// tIdx は固有の番号を示します 
		/// </summary>
		/// <returns>
		/// int -1    見当時なし 
		/// int 0     バインダリなし 
		/// int >0    バインダリあり サイズは実際より小さくなることがある
		/// </returns>
		public int getBindata(int tIdx,ref byte[] data)
		{
			int i;
			uint mask = 0x1;
			// Returns the logical size and hands back the stored array itself, whose length can
			// exceed that size after TrimEnds or TrimEnd_ALL.
			for (i = 0; i < _membNum; i++)
			{
				if ((_regFlag & mask) != 0 
					&& _numb[i] == tIdx)
				{
					data = _members[i];
					return _size[i];
				}
				mask <<= 1;
			}

			if (_next != null)
			{
				return _next.getBindata(tIdx, ref data);
			}
			return -1;
		}

		public int getBindata_wM(int tIdx,ref byte[] data)
		{
			mLock();
			int l = getBindata(tIdx,ref data);
			mUnlock();
			return l;
		}


		/// <summary>
		/// 自己のページでのオブジェクトをバイナリで戻します
		/// 自己のページに一致するものがないなら次ページへ検索を引き継ぎます
		/// バインダリがない場合は null を戻します
		/// 
		/// tIdx は固有の番号を示します 
		/// </summary>
		public byte[] getBindata(int tIdx)
		{
			int i;
			uint mask = 0x1;
			for (i = 0; i < _membNum; i++)
			{
				if ((_regFlag & mask) == mask 
					&& _numb[i] == tIdx)
				{
					// A null array returns null, the same as a missing number, so the two cases
					// cannot be told apart here.
					if (_members[i] == null) return null;
					// When the logical size is smaller than the array, the slot's array is passed
					// by reference to KjByte.resizeData with that size, and whatever array the
					// slot then holds is returned.
					if (_members[i].Length != _size[i])
					{
						KjByte.resizeData(ref _members[i],_size[i],true);
					}
					return _members[i];
				}
				mask <<= 1;
			}

			if (_next != null)
			{
				return _next.getBindata(tIdx);
			}
			return null;
		}

		/// <summary>
		/// Returns -1 for a missing number, 0 for an empty record, and otherwise the logical size.
		/// </summary>
		public int getSize(int tIdx)
		{
			byte[] b = null;
			return getBindata(tIdx, ref b);
		}


		/// <summary>
		/// 指定の番号のmembersに対して、文字列を追加します 
		/// </summary>
		public bool appendTo(int numb,string ascii_image)
		{
			byte[] buff = ByteConv.ToAscii(ascii_image);
			if (buff == null) return false;
			return appendTo(numb,buff,buff.Length);
		}

		/// <summary>
		/// 指定の番号のmembersに対して、追加します 
		/// </summary>
		public bool appendTo(int tIdx,byte[] bindat,int sz)
		{
			int i;
			uint mask = 0x1;
			for (i = 0; i < _membNum; i++)
			{
				if ((_regFlag & mask) == mask
					&& _numb[i] == tIdx)
				{
					// Only the first _size[i] bytes of the old record are joined with the new
					// bytes, so trimmed bytes are dropped.
					byte[] wrk = KjByte.concatBinData(_members[i],0,_size[i],bindat,0,sz,true);

					// Unregistering before registering again keeps the first page's count and byte
					// total right: the old size is subtracted, the new size is added, and the slot
					// and number stay the same.
					_unregistInThisPage(mask,i);
					if (wrk == null) 
					{
						_registInThisPage(mask,i,tIdx,null,0);	
					}
					else
					{
						_registInThisPage(mask,i,tIdx,wrk,wrk.Length);
					}
					return true;
				}
				mask <<= 1;
			}

			if (_next != null)
			{
				return _next.appendTo(tIdx,bindat,sz);
			}
			eLog("[appendTo] No appedable contents.");
			return false;
		}

		/// <summary>
		/// 全ての member に追加登録を行います 
		/// </summary>
		public void appendTo_ALL(byte[] bindat,int sz)
		{

			int i;
			uint mask = 0x1;
			for (i = 0; i < _membNum; i++)
			{
				if ((_regFlag & mask) == mask)
				{
					// Each record's number is saved before _unregistInThisPage overwrites it with
					// NullIndex, so it can be written back.
					int j = _numb[i];
					byte[] wrk = KjByte.concatBinData(_members[i],0,_size[i],bindat,0,sz,true);
					_unregistInThisPage(mask,i);

					if (wrk == null) 
					{
						_registInThisPage(mask,i,j,null,0);	
					}
					else
					{
						_registInThisPage(mask,i,j,wrk,wrk.Length);
					}
				}
				mask <<= 1;
			}

			if (_next != null)
			{
				_next.appendTo_ALL(bindat,sz);
			}
			return;
		}


		/// <summary>
		/// 全ての member に追加登録を行います 
		/// </summary>
		public void appendTo_ALL(string ascii_str)
		{
			byte[] bindat = null;
			if (ascii_str == null) return;
			// The string goes through the us-ascii encoding from TextEnc. A conversion failure or
			// an empty result leaves every record unchanged.
			string enc = "us-ascii";
			Encoding encIns = TextEnc.getEncoding(ref enc);
			try
			{
				bindat = encIns.GetBytes(ascii_str);
			}
			catch
			{
				return;
			}
			if (bindat == null || bindat.Length < 1) return;
			appendTo_ALL(bindat,bindat.Length);
			return;
		}


		/// <summary>
		/// obsolete 2013/04/29
		/// バイナリで登録されたmembersの末尾を、len分だけ短くして再度登録します 
		/// </summary>
		public int TrimEnds(int numb,int leng)
		{
			uint mask = 0x1;
			int i;
			for (i = 0; i < _membNum; i++)
			{
				if ((_regFlag & mask) == mask 
					&& _numb[i] == numb)
				{
					if (_members[i] == null) return -1;
					// The cut is capped at the record size. For example, size 3 with leng 5 trims
					// 3 bytes and returns 0.
					if (_size[i] < leng) leng = _size[i];
					// Only the logical size shrinks; the array keeps its bytes, and
					// getBindata(int) later resizes it.
					_size[i] -= leng;
					_mother._totalSize -= leng;

					return _size[i];
				}
				mask <<= 1;
			}

			log("[TrimEnds] Not in THIS page.");

			if (_next != null) return _next.TrimEnds(numb,leng);
			return -1;
		}


		/// <summary>
		/// バイナリで登録されたmembersの末尾を、codes内に含まれている値一種類
		/// 分だけ短くして、登録しなおします 
		/// 連続する可能性にあるものについては全て作用する 
		/// ヌル終端する場合は、setNullYesがtrueなら、切り捨ての結果バインダリの
		/// lengthが0になるなら、その項目を消去(NULL)ステータスに戻します 
		/// </summary>
		public void TrimEnd_ALL(bool setNullIfZLD,params byte[] codes)
		{
			uint mask = 0x1;
			int i;
			for (i = 0; i < _membNum; i++)
			{
				if ((_regFlag & mask) != 0)
				{
					// Repeatedly strips a last byte that matches any of the codes. For example,
					// "ab\r\n" with codes {13,10} goes from size 4 to 3 to 2, then stops at 'b'.
					while (_size[i] >= 1)
					{
						int j,k;
						bool yes = false;
						k = _size[i] -1;
						for (j = 0; j < codes.Length; j++)
						{
							if (_members[i][k] == codes[j])
							{
								_size[i] = k;
								if (k == 0) // データ無しデータ
								{
									// The null array is set only when the size reaches 0; the
									// record itself stays registered.
									if (setNullIfZLD) _members[i] = null;
								}
								yes = true;
								break;
							}
						}
						if (!yes) break;
						// Each stripped byte takes one from the chain's byte total.
						_mother._totalSize --;
					}
				}
				mask <<= 1;
			}

			if (_next != null)
			{
				_next.TrimEnd_ALL(setNullIfZLD,codes);
			}
		}

		/// <summary>
		/// 先頭から取得 
		/// // 返り値はデータのインデックス番号 
		/// // 取得するデータが無い場合は _null_index が返る 
		/// </summary>
		public int getTop(ref byte[] ref_bindat, ref int ref_size,bool deleteYes, int def)
		{			

			// Skips an empty first page; later pages are unlinked when they empty, but the first
			// page stays in the chain.
			if (_regFlag == 0 && _next != null)
			{
				return _next.getTop(ref ref_bindat,ref ref_size,deleteYes,def);
			}
				
			int i;
			int index;
			uint mask = 0x1;

			// Takes the first occupied slot in page and slot order. After first-fit reuse this
			// need not be the smallest number.
			for (i = 0; i < _membNum; i++)
			{
				if ((_regFlag & mask) != 0)
				{
					ref_bindat = _members[i];
					ref_size = _size[i];
					index = _numb[i];

					if (deleteYes)
					{
						_unregistInThisPage(mask,i);
						// After a delete, this page is unlinked if it is now empty and is not the
						// first page.
						deleteThisPageIfVoid();
					}
					return index;
				}
				mask <<= 1;
			}

			if (_next != null) 
			{
				index = _next.getTop(ref ref_bindat,ref ref_size,deleteYes,def);
				return index;
			}

			// An empty chain returns the caller's default, normally NullIndex.
			return def;
		}


		private void _unregistInThisPage(uint f,int localIdx)
		{
			// Uses the old size before it is overwritten; the size is then set to -1 and the
			// number to NullIndex.
			_mother._length --;
			_mother._totalSize -= _size[localIdx];

			_members[localIdx] = null;
			_size[localIdx] = -1;
			_numb[localIdx] = NullIndex;


			uint l = ~f;
			// The slot's bit is cleared last, so first-fit search and loops over the mask see the
			// slot as free.
			_regFlag &= l;
		}

		private void deleteThisPageIfVoid()
		{
			// Only an empty page other than the first is unlinked. The neighbours are relinked,
			// but this page keeps its own _next and _prev.
			if (_regFlag != 0) return;
			if (_prev == null) return;
			if (_next != null)
			{
				_prev._next = _next;
				_next._prev = _prev;
				return;
			}
			// Removing the last page makes the previous page the chain's tail.
			_prev._next = null;
			_mother._tail = _prev;
		}

		private int getRegCount_inThisPage()
		{
			uint mask = 0x1;
			int i;
			int l = 0;
			for (i = 0; i < _membNum; i++)
			{
				if ((_regFlag & mask) != 0) l ++;
				mask <<= 1;
			}
			return l;
		}

		/// <summary>
		/// 指定の番号のデータを削除し、登録領域を解放します 
		/// </summary>
		/// <returns>
		/// true  削除した
		/// false データが無かった 
		/// </returns>
		public bool delete(int numb)
		{
			int i;
			bool rslt = false;
			uint mask = 0x1;
			for (i = 0; i < _membNum; i++)
			{
				// Deletes the first record found with this number; any later records that share
				// the number stay.
				if ((_regFlag & mask) != 0 && _numb[i] == numb)
				{
					_unregistInThisPage(mask,i);
					deleteThisPageIfVoid();
					return true;
				}
				mask <<= 1;
			}
			rslt = false;
			if (_next != null)
			{
				rslt = _next.delete(numb);
			}
			return rslt;
		}


		public void deleteAll_wM()
		{
			mLock();
			deleteAll();
			mUnlock();
		}

		public void deleteAll()
		{
			int i;
			uint mask = 0x1;
			for (i = 0; i < _membNum; i++)
			{
				if ((_regFlag & mask) == mask)
				{
					_unregistInThisPage(mask,i);
				}
				mask <<= 1;
			}
			deleteThisPageIfVoid();
			// This page may already be unlinked, but its own _next was not cleared, so the
			// recursion still reaches the rest of the chain.
			if (_next != null)
			{
				_next.deleteAll();
			}
			return ;
		}


		public void deleteAllIfEqualsEmpty(int mode)
		{
			int i;
			bool yes = false;
			uint mask = 0x1;
			for (i = 0; i < _membNum; i++)
			{
				if ((_regFlag & mask) != 0)
				{
					yes = false;
					// Mode bit 0x1 removes records with a null array, and bit 0x2 removes records
					// with an array but size below 1. For example, mode 3 removes both kinds.
					if (_members[i] == null)
					{
						if ((mode & 0x1) == 0x1) yes = true;
					}
					else if (_size[i] < 1)
					{
						if ((mode & 0x2) == 0x2) yes = true;
					}
					if (yes) _unregistInThisPage(mask,i);
				}
				mask <<= 1;
			}
			deleteThisPageIfVoid();
			if (_next != null)
			{
				_next.deleteAllIfEqualsEmpty(mode);
			}
			return ;
		}



		/// <summary>
		/// 最も古い登録からカウント数分だけ削除します。 
		/// ( 消去カウンタ "-" デクリメントされます) 
		/// </summary>
		public void deleteItems(ref int deleteCount)
		{
			try
			{
				if (deleteCount < 1) return;
				int i;
				uint mask = 0x1;
				for (i = 0; i < _membNum; i++)
				{
					// Removes occupied slots in page and slot order, taking one from the caller's
					// counter each time; the walk ends when the counter reaches zero.
					if ((_regFlag & mask) == mask)
					{
						_unregistInThisPage(mask,i);
						deleteCount --;
						if (deleteCount < 1) break;
					}
					mask <<= 1;
				}
				deleteThisPageIfVoid();

				if (_next != null)
				{
					_next.deleteItems(ref deleteCount);
				}

				return ;
			}
			catch{}
		}

		/// <summary>
		/// 将来、カウンタに依拠するデータで、既存と少しだけ異なるものをシリアライズ登録し
		/// たい場合に用いる
		/// numb の値の最大値に maximNに対応するバインダリを追記する
		/// ない場合はメンバに登録する。
		/// </summary>
		public int appendTo_largestIndexMember(byte[] bindat,int sz)
		{

			// Finds the largest number above NullIndex. When there is none, or appending fails,
			// the bytes are put as a new first-fit record instead.
			int r = getIndex_Largest(NullIndex);
			if (r == NullIndex) 
			{
				return putDuplic(bindat,sz);
			}
			else 
			{
				if (!appendTo(r,bindat,sz))
				{
					eLog("[appendTo_largestIndexMember] cannot append! maxIndex="+r);
					return putDuplic(bindat,sz);
				}
			}
			return r;
		}
		/// <summary>
		/// 指定のしきい値より大きく、そのなかで最大のmemberのindex値を戻します 
		/// </summary>
		public int getIndex_Largest(int minimumN)
		{
			byte[] b = null;
			int l = -1;
			return getIndex_Largest(minimumN,ref b,ref l);
		}
		/// <summary>
		/// 指定のしきい値より大きく、そのなかで最大のmemberのindex値を戻します 
		/// </summary>
		public int getIndex_Largest_wM(int minimumN)
		{
			byte[] b = null;
			int l = -1;
			mLock();
			int i = getIndex_Largest(minimumN,ref b,ref l);
			mUnlock();
			return i;
		}
		public int getIndex_Largest(int minimumN, ref byte[] dat,ref int leng)
		{
			// Carries a running maximum through the pages, so dat and leng end as the record with
			// the largest number. When no number exceeds minimumN, minimumN itself comes back.
			long mask = 0x1;
			int i;
			for (i = 0; i < _membNum; i++)
			{
				if ((_regFlag & mask) != 0 && _numb[i] > minimumN)
				{
					minimumN = _numb[i];
					dat = _members[i];
					leng = _size[i];
				}
				mask <<= 1;
			}
			if (_next != null)
			{
				return _next.getIndex_Largest(minimumN,ref dat,ref leng);
			}
			log("[getIndex_Largest] Last page. minimumN="+minimumN);
			return minimumN;
		}
		public int getIndex_Largest_wM(int minimumN,out byte[] dat,out int leng)
		{
			dat = null;
			leng = -1;
			mLock();
			int i = getIndex_Largest(minimumN,ref dat,ref leng);
			mUnlock();
			return i;
		}


		/// <summary>
		/// peekDataAs()へロックをかけてラッピングしたもの 
		/// </summary>
		public string peekDataAs_wM(int len,string encType)
		{
			mLock();
			string s = peekDataAs(len,encType);
			mUnlock();
			return s;
		}


		/// <summary>
		/// 各member毎に、実態のバイナリデータに対して指定の str エンコード方式で
		/// 最大 len の数の文字列を取り出して連結で戻す 
		/// </summary>
		public string peekDataAs(int len,string encType)
		{
			// StringBuilder gets len only as its starting capacity; _peekDataAs builds the text.
			StringBuilder sbuf = new StringBuilder(len);
			Encoding encIns = TextEnc.getEncoding(encType);
			_peekDataAs(len,sbuf,encIns);
			return sbuf.ToString();
		}
		private void _peekDataAs(int len,StringBuilder sBuf,Encoding enc)
		{
			uint mask = 0x1;
			int i;
			for (i = 0; i < _membNum; i++)
			{
				if ((_regFlag & mask) != 0 && _members[i] != null)
				{
					string str = null;
					try
					{
						str = enc.GetString(_members[i],0,_size[i]);
					}
					catch
					{}
					if (str != null) sBuf.Append(str);
					// Whole records are appended before the check, so the result can be longer
					// than len. Returning here also stops the walk through later pages.
					if (sBuf.Length >= len) return;
				}
				mask <<= 1;
			}

			if (_next != null)
			{
				_next._peekDataAs(len,sBuf,enc);
			}
		}


		/// <summary>
		/// 全ての登録項目の合計のバイト数を戻します 
		/// </summary>
		/// <returns>全ての登録項目の合計のバイト数</returns>
		public long TotalSize
		{
			get
			{
				return _mother._totalSize;
			}
		}


		public byte[] connectedData
		{ get {
			// The buffer is sized from the chain's byte total and filled with each record's
			// logical bytes in page and slot order.
			byte[] sumData = new byte[TotalSize];
			int ptr = 0;
			_get_connectedData(ref sumData,ref ptr);
			return sumData;
		}}
		
		private void _get_connectedData(ref byte[] desti,ref int pos)
		{
			uint mask = 0x1;
			int i;
			for (i = 0; i < _membNum; i++)
			{
				if ((_regFlag & mask) != 0
					&& _members[i] != null && _size[i] > 0)
				{
					int j;
					unsafe
					{
						// Pins both arrays and copies byte by byte; pos carries the write position
						// across pages.
						fixed (byte* s = _members[i], siji = desti)
						{
							for (j = 0; j < _size[i]; j++)
							{
								siji[pos] = s[j];
								pos++;
							}
						}
					}
				}
				mask <<= 1;
			}

			if (_next != null) _next._get_connectedData(ref desti,ref pos);
		}
		



		/// <summary>
		/// 格納されたバインダリ
		/// </summary>
		/// <param name="data">分割するバインダリ</param>
		/// <param name="length">分割するバインダリの長さ</param>
		/// <param name="spCode">区切りとなる１バイトデータ値</param>
		/// <param name="withspCodeYes">
		/// true  区切りとなる１バイトデータ値が含まれる
		/// false 区切りとなる１バイトデータ値が含まれない 
		/// </param>
		/// <returns>メンバ entoryにBindataUtilを格納して戻す</returns>
		public static BindataUtil split(
			byte[] data,int length,byte spCode,bool withspCodeYes)
		{ 
			BindataUtil retv = new BindataUtil(null,0);
			int i,j;

			int workFrom = 0;

			// Splits on each spCode byte. For example, "ab,,c" split on ',' without separators
			// gives "ab", an empty record and "c", numbered 0, 1 and 2.
			for (i = 0; i < length; i++)
			{
				if (data[i] == spCode) 
				{
					int loop = i - workFrom;

					// Two separators in a row: either a 1-byte separator record or an empty null
					// record is stored.
					if (loop == 0)
					{
						if (withspCodeYes)
						{
							byte[] b = new byte[1];
							b[0] = spCode;
							retv.putDirect(b,1); 
						}
						else
						{
							retv.putDirect(null,0); 
						}
					}
					else
					{
						// The separator is always written at the end of the buffer; the size
						// passed decides whether it belongs to the record.
						byte[] b = new byte[loop+1];
						for (j = 0; j < loop; j++)
						{
							b[j] = data[workFrom+j];
						}
						b[loop] = spCode;

						if (withspCodeYes)
						{
							retv.putDirect(b,loop+1); 
						}
						else
						{
							retv.putDirect(b,loop); 
						}
					}
					workFrom = i+1;
				}
			}

			//	最終位置 
			//----------------------------------------------
			if (workFrom != length)
			{
				// Bytes after the last separator become a final record, which has a separator only
				// when withspCodeYes is true.
				int loop = length - workFrom;
				byte[] b = new byte[loop+1];
				for (j = 0; j < loop; j++)
				{
					b[j] = data[workFrom+j];
				}
				b[loop] = spCode;
				if (withspCodeYes)
				{
					retv.putDirect(b,loop+1); 
				}
				else
				{
					retv.putDirect(b,loop); 
				}
			}

			//----------------------------------------------
			return retv;
		}


		public void _copyDirectInto(ref BindataUtil su_dest,byte[] mat,int matLen, int copy_mode)
		{
			uint mask = 0x1;
			int i;
			for (i = 0; i < _membNum; i++)
			{
				if ((_regFlag & mask) != 0)
				{// このメンバに対して調べる
					// copy_mode bit 0x2 skips null arrays, bit 0x4 skips zero-length arrays, and
					// bit 0x8 skips records that KjByte.Equals finds different from mat.
					bool skip = (_members[i] == null && (copy_mode & 0x2) == 0x2)
						|| (_members[i] != null && _members[i].Length < 1 && (copy_mode & 0x4) == 0x4)
						|| ((copy_mode & 0x8) == 0x8
						&& !KjByte.Equals(_members[i],_size[i],mat,matLen,-1));
					if (!skip)
					{
						// Bit 0x1 keeps each record's number; without it, the destination numbers
						// records from its own counter. In both cases the arrays are shared by
						// reference.
						if ((copy_mode & 0x1) == 0x1)
						{
							su_dest.AddDirectNS(_numb[i],_members[i],_size[i]);
						}
						else
						{
							su_dest.AddDirect(_members[i],_size[i]);
						}
					}
				}
				mask <<= 1;
			}	
			if (_next != null)
			{
				_next._copyDirectInto(ref su_dest,mat,matLen,copy_mode);
			}
		}

		public void copyDirectInto_wM(ref BindataUtil su_dest)
		{
			mLock();
			// Mode 0x1: every record is copied with its number kept, and no skip bits are set.
			_copyDirectInto(ref su_dest,null,0,0x1); 
			mUnlock();
		}
		public void copyDirectInto_nM(ref BindataUtil bu_dest)
		{
			_copyDirectInto(ref bu_dest,null,0,0x1); 
		}


		/// <summary>
		/// バインダリ複製を生成して戻します 
		/// </summary>
		public BindataUtil Clone_wM()
		{
			// The copy starts its own chain at 0 but keeps the source numbers, and it shares the
			// source's byte arrays.
			BindataUtil retv = new BindataUtil(null,0);
			copyDirectInto_wM(ref retv);
			if (retv == null) log("[duplicate_wM] retv is set null.");
			return retv;
		}


		/// <summary>
		/// バインダリ複製を生成して戻します 
		/// </summary>
		public BindataUtil Clone_nM()
		{
			BindataUtil retv = new BindataUtil(null,0);
			copyDirectInto_nM(ref retv);
			return retv;
		}



		/// <summary>
		/// 返却 値： 次のインデックス 見つかったらfalseになるまで継続する。
		/// 再起的に使用し、使用後に ref int prevLocalIndex = -1; とする 
		/// </summary>
		public int fetchNext(ref int prevLocalIndex, ref byte[] data, ref int sz, 
			ref BindataUtil checkedPage)
		{
			// Cursor step: moves past the slot returned last time. When the cursor moves to a new
			// page it restarts at -1, and checkedPage names the page to call next.
			prevLocalIndex ++;
			int i;
			uint mask = 0x1;
			mask <<= prevLocalIndex;

			for (i = prevLocalIndex; i < _membNum; i++)
			{
				if ((_regFlag & mask) == mask)
				{
					data = _members[i];
					sz = _size[i];
					checkedPage = this;
					prevLocalIndex = i;
					return _numb[i];
				}
				mask <<= 1;
			}
			if (_next != null) 
			{
				// Moving on to the next page resets the cursor so that page is scanned from slot
				// 0.
				prevLocalIndex = -1;
				return _next.fetchNext(ref prevLocalIndex,ref data, ref sz,ref checkedPage);
			}
			return NullIndex;
		}


		public int getIndex_matchWith(byte[] datX, int datXLen, byte[] datZ, int datZlen)
		{
			log(
				"[getIndex_matchWith] Xlen="+datXLen + " Zlen="+datZlen);

			int prevLocalIdx = -1;
			BindataUtil buPt = null;
			// Walks the records with fetchNext, calling each time on the page the previous call
			// reported, until NullIndex marks the end of the chain.
			for (BindataUtil bu = this; bu != null; bu = buPt)
			{
				byte[] datN = null;
				int datLenN = -1;
				int numberN = bu.fetchNext(ref prevLocalIdx, ref datN, ref datLenN, ref buPt);
				if (numberN == NullIndex)
				{
					return numberN;
				}
				int macth_bit = 0;
				// Runs at most once; the breaks only skip the remaining checks. A record with a
				// null array never matches.
				while (datN != null)
				{
					if (datX != null)
					{
						if (KjByte.Equals(datN,datLenN,datX,datXLen,datXLen))
						{
							macth_bit |= 0x1;
						}
					}
					else
					{
						macth_bit |= 0x1;
					}
					if (datZ != null)
					{
						if (!KjByte.RevEquals(datN,datLenN,datZ,datZlen,datZlen))
						{
							break;
						}
						macth_bit |= 0x2;
					}
					else
					{
						macth_bit |= 0x2;
					}
					break;
				}
				// Both conditions must hold. A null datX or datZ counts as matching, so two nulls
				// return the first record with a non-null array.
				if (macth_bit == 0x3)
				{
					return numberN;
				}
			}

			return NullIndex;
		}
		public int getIndex_matchWith(string asc_Sstr, string asc_Estr)
		{
			string preFix = "[getIndex_matchWith]";
			log(
				preFix + KjString.str_Enter + ", Sstr=\"" + asc_Sstr + "\" Estr=\"" + asc_Estr + "\"");

			byte[] datX = null;
			byte[] datZ = null;

			// Both strings are encoded as us-ascii; when an encoding fails, that side stays null
			// and counts as matching anything.
			string enc = "us-ascii";

			if (asc_Sstr != null)
			{
				log(preFix+"[_Sstr] \"" + asc_Sstr + "\" ");
				try
				{
					Encoding encIns = TextEnc.getEncoding(ref enc);
					datX = encIns.GetBytes(asc_Sstr);
				}
				catch(Exception e)
				{
					log(preFix+"[_Sstr] "+e.ToString());
				}
				log(preFix+"[_Sstr] Got byte. sz="+datX.Length);
			}
			if (asc_Estr != null)
			{
				log(preFix+"[_Estr] \"" + asc_Estr + "\" ");
				try
				{
					Encoding encIns = TextEnc.getEncoding(ref enc);
					datZ = encIns.GetBytes(asc_Estr);
				}
				catch(Exception e)
				{
					log(preFix+"[_Estr] "+e.ToString());
				}
				log(preFix+"[_Estr] Got byte. sz="+(datZ == null ? 0 : datZ.Length));
			}
			log(preFix+" step2.");

			int datXLen=0;
			int datZlen=0;

			if (datX != null) datXLen = datX.Length;
			if (datZ != null) datZlen = datZ.Length;

			return getIndex_matchWith(datX, datXLen, datZ, datZlen);
		}




		/// <summary>
		/// 元話良しの最接続コンテントを取得する  
		/// 最終コンテント毎取得する KjLogFileで仕様する場合はLockしてください
		/// </summary>
		public bool get_lastData(ref int index, ref byte[] lasDat,ref int lasDatLen)
		{
			// Picks the record with the largest number; the result is false when there is none or
			// when that record is empty.
			index = getIndex_Largest(NullIndex);
			if (index == NullIndex)
			{
				lasDat = null;
				return false;
			}
			// lasDat is the stored array, which can be longer than lasDatLen.
			lasDatLen = getBindata(index,ref lasDat);
			if (lasDatLen < 1) 
			{
				index = NullIndex;
				lasDat = null;
				return false;
			}
			return true;
		}

		/// <summary>
		/// 元話良しの最終コンテントの最終バイト取得する 
		/// </summary>
		public bool get_lastByte(ref int index, ref byte lasCode)
		{
			index = getIndex_Largest(NullIndex);
			if (index == NullIndex)
			{
				lasCode = 0;
				return false;
			}
			byte[] datLast = null;
			int leng = -1;
			leng = getBindata(index,ref datLast);
			if (leng < 1)
			{
				index = NullIndex;
				lasCode = 0;
				return false;
			}
			// Reads at the logical end, not at the end of the array.
			lasCode = datLast[leng -1];
			return true;
		}




		/// <summary>
		/// dat の0byte以下は、非登録として扱う 
		/// 指定の番号でdatを非リンクで登録します。
		/// すでにその番号が登録されていたら、リンク登録を行います 
		/// </summary>
		public bool putDirectNS_wM(int id, byte[] dat,int datLen)
		{
			return _putDirectNS(id,dat,datLen,true);
		}


		/// <summary>
		/// dat の0byte以下は、非登録として扱う 
		/// 指定の番号でdatを非リンクで登録します。
		/// すでにその番号が登録されていたら、リンク登録を行います 
		/// </summary>
		public bool putDirectNS_nM(int id, byte[] dat,int datLen)
		{
			return _putDirectNS(id,dat,datLen,false);
		}
		/// <summary>
		/// 指定の番号でdatを非リンクで登録します。
		/// すでにその番号が登録されていたら、リンク登録を行います 
		/// </summary>
		public bool putDirectNS_nM(int id, byte[] dat)
		{
			if (dat == null) return _putDirectNS(id,null,0,false);

			return _putDirectNS(id,dat,dat.Length,false);
		}


		private bool _putDirectNS(int id, byte[] dat,int datLen,bool mutexYes)
		{
			// Registers through _put into the first free slot under id; no search is made for an
			// existing record with that id, and the result is always true.
			if (mutexYes)
			{
				mLock();
				_put(dat,datLen,id);
				mUnlock();
			}
			else
			{
				_put(dat,datLen,id);
			}
			return true;
		}


		public bool Equals(int tIdx, byte[] dat,int datLen)
		{
			byte[] bindat = null;
			int l = getBindata(tIdx,ref bindat);
			if (l < 0) return false;
			// A missing number gives false; otherwise the comparison is left to KjByte.Equals with
			// -1 as its last argument.
			return KjByte.Equals(dat,datLen,bindat,l,-1);
		}



		public bool Equals(int tIdx, string asc_str)
		{
			byte[] dat = null;
			byte[] bindat = null;
			int datLen = 0;
			int l = getBindata(tIdx,ref bindat);
			if (l < 0) return false;
			if (asc_str != null)
			{
				string enc = "us-ascii";
				Encoding encIns = TextEnc.getEncoding(ref enc);
				// A null asc_str compares a null array of length 0 against the stored record.
				dat = encIns.GetBytes(asc_str);
				if (dat != null)
				{
					datLen = dat.Length;
				}
			}
			return KjByte.Equals(dat,datLen,bindat,l,-1);
		}




		/// <summary>
		/// obsolete 20130213
		/// 
		/// </summary>
		public bool replaceDirect(int tIdx,byte[] dat)
		{
			if (dat == null) return replaceDirect(tIdx,null,0);
			return replaceDirect(tIdx,dat,dat.Length);
		}

		/// <summary>
		/// obsolete 20130213
		/// 
		/// </summary>
		public bool replaceDirect(int tIdx,byte[] dat,int datLen)
		{
			int i;
			uint mask = 0x1;
			for (i = 0; i < _membNum; i++)
			{
				if ((_regFlag & mask) != 0 && _numb[i] == tIdx)
				{
					// The slot and number stay the same while the array is swapped by reference;
					// the count and byte total are adjusted through the unregister and register
					// pair.
					_unregistInThisPage(mask,i);
					_registInThisPage(mask,i,tIdx,dat,datLen);
					return true;
				}
				mask <<= 1;
			}

			if (_next != null)
			{
				return _next.replaceDirect(tIdx,dat,datLen);
			}
			return false;
		}


		/// <summary>
		/// obsolete 20130213
		/// 
		/// </summary>
		public bool _replaceDirect_byLocalIndex(int localIdx, byte[] dat,int datLen)
		{
			uint mask=0x1;
			mask <<= localIdx;
			// Works only on this page's slot localIdx, and fails when that slot is empty.
			if ((_regFlag & mask) != mask) return false;
			int tIdx = _numb[localIdx];
			_unregistInThisPage(mask,localIdx);
			_registInThisPage(mask,localIdx,tIdx,dat,datLen);
			return true;
		}


		/// <summary>
		/// KjByte.resizeDataを使用し．ダウンサイズリサイズを実行して入れ替える 
		///        入れ替え可当時もともと無いデータが指定されても、何も変えないのでfalseが戻ることがある。
		///        また、入れ替え可当時ないデータ登録が無いバインダリが指定されても登録されないで false になる。
		/// datにnullが指定されても、0バイトのメンバとして置き換えを行う  
		/// １バイト列以上の削除や、削除後の引き続いたアペンドが必要な場合は、
		/// 先頭から indexバイトのデータをChangeDownSize的に取り出して、残りをAppendtoすること。
		/// </summary>
		public bool replaceDuplic(int tIdx,byte[] dat,int datLen,int index)
		{
			int i;
			uint mask = 0x1;
			for (i = 0; i < _membNum; i++)
			{
				if ((_regFlag & mask) == mask && _numb[i] == tIdx)
				{
					_unregistInThisPage(mask,i);
					// A negative datLen is replaced by the array length, or by 0 for a null array.
					if (datLen < 0)
					{
						if (dat != null) 
						{
							datLen = dat.Length;
						}
						else
						{
							datLen = 0;
						}
					}
					// The buffer that KjByte.resizeData builds from dat is stored; a null buffer
					// becomes an empty record under the same number.
					byte[] buf = KjByte.resizeData(dat,datLen,index,datLen-index,true);
					if (buf == null) _registInThisPage(mask,i,tIdx,null,0);
					else _registInThisPage(mask,i,tIdx,buf,buf.Length);
					return true;
				}
				mask <<= 1;
			}

			if (_next != null)
			{
				return _next.replaceDuplic(tIdx,dat,datLen,index);
			}
			return false;
		}


		public bool replaceDirect_asAscii(int tIdx,string ascii_image)
		{
			byte[] buff = ByteConv.ToAscii(ascii_image);
			if (buff == null) return false;
			return replaceDirect(tIdx,buff,buff.Length);
		}




		public static BindataUtil split_byCRLF(string fname,bool withCRLF)
		{
			// Reads the whole file through KjLog, and returns null when it is missing, cannot be
			// read or is empty.
			if (!KjFile.Exists(fname,true)) return null;
			KjLog kjr = new KjLog(fname,false);
			byte[] redDat = null;
			int redLen;
			if (!kjr.readBinData(-1,ref redDat,out redLen)) return null;
			kjr.Close();
			if (redLen < 1 || redDat == null) return null;
			// The read buffer is cut to the number of bytes read, so the split sees no trailing
			// garbage.
			if (redDat.Length != redLen)
				redDat = KjByte.resizeData(redDat,redLen,true);
			if (redDat == null) return null;
			return split_byCRLF(redDat,withCRLF);
		}


		public static BindataUtil split_byCRLF(byte[] src,bool withCRLF)
		{
			byte[] crlfCode = null;
			BindataUtil bindat = new BindataUtil(null,0);
			if (src == null) return null;
			try
			{
				// The line-break code comes from KjByte.get_CRLFbyteCode; when that throws or
				// gives null, CR LF is used.
				crlfCode = KjByte.get_CRLFbyteCode(src);
			}
			catch
			{}
			if (crlfCode == null)
			{
				crlfCode = new byte[2];
				crlfCode[0] = 13;
				crlfCode[1] = 10;
			}

			bool t;
			// Breaks are dropped from the records unless withCRLF is true; empty lines do not stop
			// the split and there is no count limit.
			bindat.split_byBindata(src,src.Length,crlfCode,crlfCode.Length,withCRLF,false,-1,out t);
			return bindat;
		}
		public static BindataUtil split_byCRLF(byte[] src,int srcSz,bool withCRLF)
		{
			byte[] crlfCode = null;
			BindataUtil bindat = new BindataUtil(null,0);
			if (src == null || srcSz < 1) return null;

			try
			{
				crlfCode = KjByte.get_CRLFbyteCode(src);
			}
			catch
			{}
			if (crlfCode == null)
			{
				crlfCode = new byte[2];
				crlfCode[0] = 13;
				crlfCode[1] = 10;
			}

			bool t;
			bindat.split_byBindata(src,srcSz,crlfCode,crlfCode.Length,withCRLF,false,-1,out t);
			return bindat;
		}


		public void split_byString(byte[] src,string delim_txt, int maxCount)
		{
			string preFix = "[split_byString]";
			if (delim_txt == null)
			{
				log(preFix + " 'delim_txt' is null.");
				return;
			}
			if (src == null) 
			{
				log(preFix + " 'src' is null.");
				return;
			}
			// The delimiter is encoded with ByteConv.ToAscii, and the pieces are appended to this
			// chain without separators.
			byte[] dat = ByteConv.ToAscii(delim_txt);
			log(preFix + " start. src.Length=" + src.Length);
			bool t;
			split_byBindata(src,src.Length,dat,dat.Length,false,false,maxCount,out t);
		}



		public bool split_byString(byte[] src,int srcSz,string delim_txt, int maxCount,out bool term)
		{
			string preFix = "[split_byString]";
			term = false;
			// Unlike the other overload, a delimiter that cannot be converted is reported by
			// returning false.
			byte[] dat = ByteConv.ToAscii(delim_txt);
			if (dat == null)
			{
				log(preFix + " 'delim_txt' CANNOT convert to byte.");
				return false;
			}
			if (src == null || srcSz < 1) 
			{
				log(preFix + " 'src' is null, or 'srcSz'<1");
				return false;
			}
			split_byBindata(src,srcSz,dat,dat.Length,false,false,maxCount,out term);
			return true;
		}

		/// <summary>
		/// 最後まで検索した場合は clearTerminated にtrue  項目がバイトエンドの場合にも
		/// かならずtrueになる 
		/// </summary>
		public int split_byBindata(byte[] src, int srcLen, byte[] dat,int datLen, bool withSeparator,
			bool stopByNull,int maxCount,out bool clearTerminated)
		{
			int countNum = 0;  // 返却する項目分割登録数 
			int i,j,o;
			bool breakYes = false;
			int datEx = -1;
			clearTerminated = false;

			if (src == null)
			{
				return 0;// 配列が未設定
			}
			// A negative srcLen means the whole array; a length of 0 adds nothing.
			if (srcLen < 0)
			{
				i = src.Length;
			}
			else
			{
				i = srcLen;
			}
			if (i < 1) 
			{
				return 0;// データが未格納の配列
			}
			int outset = 0;// 次の項目の開始位置
			int c = 0;
			while (c < i)
			{// データ終端までカーソールを移動させる 		
				datEx = -1;
				// Finds the next full delimiter match at or after c. A partial match that would
				// run past the end is skipped.
				for (o = c; o < i; o++)
				{// 区切りの先頭位置を探す
					if (src[o] != dat[0]) continue;
					if (o+datLen > i) continue;
					int unMatch = 0;
					for (j = 0; j < datLen; j++)
					{
						if (src[o+j] != dat[j]) break;
						unMatch++;
					}
					if (unMatch != datLen) continue;
					datEx = o;
					break;
				}
				if (datEx < 0) break; // 区切りが見つからなかった場合抜ける
				// The piece runs from the end of the last delimiter to the start of this one; 0
				// means two delimiters in a row.
				int regLen = datEx - outset;
				if (regLen < 1)
				{
					log("[split_byBindata] regLen<1, okf="+datEx+" outset="+outset);
					// With stopByNull, the first empty piece ends the split before it is added,
					// and clearTerminated stays false.
					if (stopByNull)
					{
						breakYes = true;
						break;
					}
				}

				// Each piece is copied by AddDuplic and numbered from this object's counter.
				if (withSeparator)
				{
					AddDuplic(src,outset,regLen, dat, datLen);
				}
				else
				{
					AddDuplic(src,outset,regLen); 
				}
				countNum ++;

				
				c = datEx + datLen;
				outset = c;
				// Example: "a\r\nb\r\n" (6 bytes) split on CR LF adds "a" and "b". The second
				// delimiter ends at byte 6, so clearTerminated is set and 2 is returned.
				if (i == outset)
				{
					clearTerminated = true;
					breakYes = true;
					break;
				}
				// With a positive maxCount, the split stops after that many pieces and the rest of
				// src is not added.
				if (maxCount > 0 && countNum >= maxCount) 
				{
					breakYes = true;
					break;
				}
			}
			if (breakYes) return countNum; 
			// The tail is added only when the search ran out of delimiters. For example, "a\r\nb"
			// adds "a" and then "b", for a count of 2.
			if (datEx == -1 && outset < i) 
			{
				if (withSeparator)
				{
					AddDuplic(src,outset,i-outset, dat, datLen);
				}
				else
				{
					AddDuplic(src,outset,i-outset); 
				}
				countNum ++;
			}
			return countNum;
		}



		public static BindataUtil loadBinFile(string binfile, bool stopByNull, int maxCount, DbgLog log)
		{
			KjLog kjr = new KjLog(binfile,false);
			if (!kjr.isExists()) return null;
			byte[] redBuf = null;
			int s;
			if (!kjr.readBinData(-1,ref redBuf,out s)) return null;
			kjr.Close();
			// Line breaks are found in the bytes that were read, falling back to CR LF, and the
			// lines are split off without their breaks.
			byte[] crlfCodeX = KjByte.get_CRLFbyteCode(redBuf,s);
			if (log != null) 
				log.wLog("[(static)loadBinFile][DEBUG!] crlfCode bytes="+(crlfCodeX == null ? 0 : crlfCodeX.Length));
			if (crlfCodeX == null)
			{
				crlfCodeX = new byte[2];
				crlfCodeX[0] = 13;
				crlfCodeX[1] = 10;
			}
			BindataUtil su = new BindataUtil(null,0);
			su.Log = log;
			bool dummy;
			// stopByNull and maxCount are passed on to split_byBindata unchanged.
			su.split_byBindata(redBuf,s,crlfCodeX,crlfCodeX.Length,false,stopByNull,maxCount,out dummy);
			redBuf = null;
			crlfCodeX = null;
			return su;
		}



		public static byte[] uuencode_DECODE(byte[] bDat,int bDatLen)
		{
			int modulus,i,j;
			if (bDat == null || bDatLen < 1) return null;
			// The output length comes from the first byte minus _membNum; when the first byte is
			// 0x60 or 0x7e, the output is empty.
			if (bDat[0] == 0x60 || bDat[0] == 0x7e)
			{// グループ獲得変化量
				modulus = 0;
			}
			else
			{// グループ獲得変化量
				modulus = bDat[0];
				modulus -= _membNum;
			}

			int schedule;

			// グループ化処理
			byte[] unCodeed = new byte[bDatLen -1]; // [0] は、行のバイト数 
			j = 0;
			// Reads four bytes per step, so bDatLen - 1 is expected to be a multiple of four. Each
			// byte becomes its value minus _membNum, and 0x60 or 0x7e becomes 0.
			for (i = 1; i < bDatLen; i += 4)
			{
				for (schedule = 0; schedule < 4; schedule++)
				{
					if (bDat[i+schedule] == 0x60 || bDat[i+schedule] == 0x7e) unCodeed[j] = 0;
					else unCodeed[j] = (byte)(bDat[i+schedule] - _membNum);
					j++;
				}
			}

			byte f, n, s;
			byte[] dest = new byte[modulus];
			int x = 0;
			for (i = 0; i < unCodeed.Length; i+=4)
			{
				// Packs four 6-bit values into three bytes. For example, the values 16, 32, 8 and
				// 1 give f = 64|2 = 66, n = 0|2 = 2 and s = 0|1 = 1.
				int ldata = (unCodeed[i] & 0x3f) << 2;
				int rdata = (unCodeed[i+1] >> 4) & 0x3;
				f = (byte)((byte)ldata | (byte)rdata);

				ldata = (unCodeed[i+1] & 0xf) << 4;
				rdata = (unCodeed[i+2] >> 2) & 0xf;
				n = (byte)((byte)ldata | (byte)rdata);

				ldata = (unCodeed[i+2]) << 6;
				rdata = (unCodeed[i+3]) & 0x3f;
				s = (byte)((byte)ldata | (byte)rdata);

				// Stops once the length from the first byte is reached, so padding in the last
				// group is dropped.
				if (x >= modulus) break;
				dest[x] = f;
				x ++;
				if (x >= modulus) break;
				dest[x] = n;
				x ++;
				if (x >= modulus) break;
				dest[x] = s;
				x ++;
			}
			return dest;
		}
		public BindataUtil uuencode_decode()
		{
			BindataUtil bindat = new BindataUtil(null,0);
			log("[DEBUG] 1");
			// Deletes the first records that start with "begin" and with "end". A NullIndex result
			// makes delete return false.
			int begin = getIndex_matchWith("begin",null);
			log("[DEBUG] 2");
			if (delete(begin))
			{
				log("[uuencode_decode] detects 'begin' line.");
			}
			int end = getIndex_matchWith("end",null);
			if (delete(end))
			{
				log("[uuencode_decode] detects 'end' line.");
			}

			while (true)
			{
				byte[] bDat = null;
				int bDatLen = 0;
				// Takes and deletes records from the top, so this chain is empty when decoding
				// ends.
				int nextIndex = getTop(ref bDat, ref bDatLen,true,NullIndex);
				if (nextIndex == NullIndex) break;
				int trim = 0;
				while (bDat != null)
				{
					// A trailing CR LF or LF is left out of the length given to the decoder.
					if (KjByte.RevEquals(bDat,"\r\n"))
					{
						trim = bDat.Length-2;
					}
					else if(KjByte.RevEquals(bDat,"\n"))
					{
						trim = bDat.Length-1;
					}
					else
					{
						trim = bDat.Length;
					}
					break;
				}

				byte[] unCodeed = uuencode_DECODE(bDat,trim);

				int dat_size=0;
				if (unCodeed != null) dat_size = unCodeed.Length;
				log("[uuencode_decode] Lets convert. src_size(chars)="+bDatLen + " data_size="+dat_size);


				bindat.putDirect(unCodeed);
			}

			return bindat;
		}

		public void dump(int idx, DbgLog kj)
		{
			byte[] b = null;
			// Logs "No Data" for a missing number and "Zero size Data" for an empty record;
			// otherwise the bytes are logged as comma-separated hex.
			int s = getBindata(idx,ref b);
			if (s < 0)
			{
				kj.wLog("[dump][idx="+idx+"]  No Data.");
				return;
			}
			if (s == 0)
			{
				kj.wLog("[dump][idx="+idx+"]  Zero size Data.");
				return;
			}
			
			string str = get_asString(idx,",",null);
			kj.wLog("[dump][idx="+idx+"]  value: " + str);
		}


		public string get_asString(int idx, string separator, string emptyValue)
		{
			string str = "";
			byte[] b = null;
			int s = getBindata(idx,ref b);
			if (s < 1)
			{
				return emptyValue;
			}
			int i;
			// Each byte becomes lowercase hex without padding. For example, {10, 255} with ","
			// gives "0xa,0xff".
			for (i = 0; i < s; i++)
			{
				if (i != 0) str += separator;
				str += "0x" + Convert.ToString(b[i],16);
			}
			return str;
		}



		public int getIndex_startsWith(byte[] key,int keyLen,int defIdx,byte[] altKey)
		{
			return getIndex_startsWith(key,keyLen,defIdx,altKey,NullIndex);
		}

		public int getIndex_startsWith(byte[] key,int keyLen,int defIdx, byte[] altKey, int tIdxX)
		{
			// A negative keyLen means the full key length; a null or empty key then returns
			// defIdx.
			if (keyLen < 0) 
			{
				if (key == null || key.Length < 1) return defIdx;
				keyLen = key.Length;
			}
			uint mask = 0x1;
			int i;
			for (i = 0; i < _membNum; i++)
			{
				if ((_regFlag & mask) != 0 && _members[i] != null)
				{
					// Only records numbered above tIdxX that are at least keyLen bytes long are
					// checked; the first match in page and slot order wins.
					if (_numb[i] > tIdxX && _size[i] >= keyLen)
					{
						int j;
						byte[] datT = _members[i];
						bool cont = true;
						for (j = 0; j < keyLen; j++)
						{
							// With altKey, each position may match either key or altKey, which the
							// igC methods use to ignore letter case.
							if (altKey == null)
							{
								if (datT[j] != key[j])
								{
									cont = false;
									break;
								}
							}
							else if (datT[j] != key[j] && datT[j] != altKey[j])
							{
								cont = false;
								break;
							}
						}
						if (cont) return _numb[i];
					}
				}
				mask <<= 1;
			}
			log("[getIndex_startsWitch] Not in THIS page.");
			if (_next != null)
			{ return _next.getIndex_startsWith(key,keyLen,defIdx,altKey,tIdxX);}
			return defIdx;
		}



		/// <summary>
		/// Start指標から指定文字列が登録されているかiを戻す バイト数上も合致していること 
		/// わりづけされてないか、あるいは左記indexより小さいゆにもの場合は def を戻す 
		/// </summary>
		public int getIndex_startsWith_wC(string ascii_str,int defIdx)
		{
			// Searching from NullIndex covers every number in the chain.
			return getIndex_startsWith_wC(NullIndex,ascii_str,defIdx);
		}
		/// <summary>
		/// Start指標から指定文字列が登録されているかiを戻す バイト数上も合致していること 
		/// わりづけされてないか、あるいは左記indexより小さいゆにもの場合は def を戻す 
		/// </summary>
		public int getIndex_startsWith_wC_wM(string ascii_str,int defIdx)
		{
			mLock();
			int r = getIndex_startsWith_wC(NullIndex,ascii_str,defIdx);
			mUnlock();
			return r;
		}
		/// <summary>
		/// Start指標から指定文字列が登録されているかiを戻す バイト数上も合致していること 
		/// わりづけされてないか、あるいは左記indexより小さいゆにもの場合は def を戻す 
		/// </summary>
		public int getIndex_startsWith_wC(int tIdxX,string ascii_str,int defIdx)
		{
			byte[] key = null;
			key = ByteConv.ToAscii(ascii_str);
			if (key == null) return defIdx;
			return getIndex_startsWith(key,key.Length,defIdx,null,tIdxX);
		}


		/// <summary>
		/// Start指標から指定文字列が登録されているかiを戻す バイト数上も合致していること 
		/// わりづけされてないか、あるいは左記indexより小さいゆにもの場合は def を戻す 
		/// </summary>
		public int getIndex_startsWith_igC_wM(int tIdxX,string ascii_str,int defIdx)
		{
			mLock();
			int r = getIndex_startsWith_igC(tIdxX,ascii_str,defIdx);
			mUnlock();
			return r;
		}

		/// <summary>
		/// Start指標から指定文字列が登録されているかiを戻す バイト数上も合致していること 
		/// わりづけされてないか、あるいは左記indexより小さいゆにもの場合は def を戻す 
		/// </summary>
		public int getIndex_startsWith_igC(int tIdxX,string ascii_str,int defIdx)
		{

			byte[] key = null;
			byte[] key2 = null;
			// For example, "Ab" gives key "AB" and altKey "ab", so "aB..." matches.
			key = ByteConv.ToAscii(ascii_str.ToUpper());
			key2 = ByteConv.ToAscii(ascii_str.ToLower());
			if (key == null || key2 == null) return defIdx;
			return getIndex_startsWith(key,key.Length,defIdx,key2,tIdxX);
		}
		public int getIndex_startsWith_igC(string ascii_str, int defIdx)
		{
			return getIndex_startsWith_igC(NullIndex,ascii_str,defIdx);
		}
		/// <summary>
		/// 指定の番号のマージンのバイナリが先頭バイトが一致すること
		/// 一致したなら、そのマージンのバイナリを戻す
		/// 戻し方は、そのマージンが空であればfalse、プラスでtrue、rsltに指定の番号
		/// のマージンのバイナリが格納される 
		/// </summary>
		public bool isStartsWith(int numb,byte data,ref byte[] rslt)
		{
			uint mask = 0x1;
			int i;
			for (i = 0; i < _membNum; i++)
			{
				if ((_regFlag & mask) != 0
					&& _numb[i] == numb)
				{
					// A null array, an empty record or a different first byte all give false.
					if (_members[i] == null) return false;
					if (_size[i] < 1) return false;
					if (_members[i][0] != data) return false;
					// Before the array is handed out, it is cut to the logical size through
					// KjByte.resizeData.
					if (_members[i].Length != _size[i])
					{
						KjByte.resizeData(ref _members[i],_size[i],true);
					}
					rslt = _members[i];
					return true;
				}
				mask <<= 1;
			}
			log("[isStartsWith] Not in THIS page.");
			if (_next != null) return _next.isStartsWith(numb,data,ref rslt);
			return false;
		}
		/// <summary>
		/// 指定の番号のマージンのバイナリが先頭バイトが一致すること
		/// 一致したなら、そのマージンのバイナリを戻す
		/// 戻し方は、そのマージンが空であればfalse、プラスでtrue、rsltに指定の番号
		/// のマージンのバイナリが格納される 
		/// </summary>
		public bool isStartsWith(int numb,char asciiChar,out byte[] rslt)
		{
			// Convert.ToByte throws OverflowException for a char above 255.
			byte data = Convert.ToByte(asciiChar);
			byte[] rslt_1 = null;
			bool b = isStartsWith(numb,data,ref rslt_1);
			rslt = rslt_1;
			return b;
		}
		/// <summary>
		/// 指定の番号のマージンのバイナリが先頭バイトが一致すること
		/// 一致したなら、そのマージンのバイナリを戻す
		/// 戻し方は、そのマージンが空であればfalse、プラスでtrue、rsltに指定の番号
		/// のマージンのバイナリが格納される 
		/// </summary>
		public bool isStartsWith(int numb,byte[] data,int dataLen, ref byte[] rslt)
		{
			uint mask = 0x1;
			int i;
			for (i = 0; i < _membNum; i++)
			{
				if ((_regFlag & mask) != 0
					&& _numb[i] == numb)
				{
					if (_members[i] == null) return false;
					// A record shorter than the prefix cannot match.
					if (_size[i] < dataLen) return false;
					int j;
					for (j = 0; j < dataLen; j++)
					{
						if (_members[i][j] != data[j])
						{
							return false;
						}
					}
					if (_members[i].Length != _size[i])
					{
						KjByte.resizeData(ref _members[i],_size[i],true);
					}
					rslt = _members[i];
					return true;
				}
				mask <<= 1;
			}
			log("[isStartsWith] Not in THIS page.");
			if (_next != null) return _next.isStartsWith(numb,data,dataLen,ref rslt);
			return false;
		}
		/// <summary>
		/// 指定の番号のマージンのバイナリが先頭バイトが一致すること
		/// 一致したなら、そのマージンのバイナリを戻す
		/// 戻し方は、そのマージンが空であればfalse、プラスでtrue、rsltに指定の番号
		/// のマージンのバイナリが格納される 
		/// </summary>
		public bool isStartsWith(int numb,byte[] data,ref byte[] rslt)
		{
			if (data == null || data.Length < 1) return false;
			return isStartsWith(numb,data,data.Length,ref rslt);
		}
		/// <summary>
		/// 指定の番号のマージンのバイナリが先頭バイトが一致すること
		/// 一致したなら、そのマージンのバイナリを戻す
		/// 戻し方は、そのマージンが空であればfalse、プラスでtrue、rsltに指定の番号
		/// のマージンのバイナリが格納される 
		/// </summary>
		public bool isStartsWith(int numb, string data_str,ref byte[] rslt)
		{
			// The string test is left to KjString.isNOZLS; when it is true, the result is false.
			if (KjString.isNOZLS(data_str)) return false;
			byte[] data = ByteConv.ToAscii(data_str);
			if (data == null || data.Length < 1) return false;
			return isStartsWith(numb,data,data.Length,ref rslt);
		}


		/// <summary>
		/// ダンプします 
		/// </summary>
		public void dumpAs(DbgLog log, string encType, string pref)
		{
			if (log == null) return;
			// Drains a clone made under this object's lock, so the records are logged in slot
			// order and this chain is left unchanged.
			BindataUtil bu = Clone_wM();
			while (true)
			{
				byte[] datT = null;
				int lenT = -1;
				// getTop with delete returns each record of the clone once, until NullIndex.
				int b = bu.getTop(ref datT,ref lenT,true,NullIndex);
				if (b == NullIndex) return;
				if (datT == null) 
				{
					log.wLog("[dumpAs:" + encType + "]["+b+"]"+
						pref+"! (null)");
					continue;
				}
				string s = ByteConv.other2Uni(encType,datT,lenT);
				log.wLog("[dumpAs:" + encType + "]["+b+"]"+
					pref+": "+ s);
			}
		}

		/// <summary>
		/// ダンプします 
		/// </summary>
		public void dumpAsAscii_wM(DbgLog log)
		{
			mLock();
			dumpAsAscii(log);
			mUnlock();
		}
		/// <summary>
		/// ダンプします 
		/// </summary>
		public void dumpAsAscii(DbgLog log)
		{
			if (log == null) return;
			// The clone shares the arrays but deleting from it does not touch this chain.
			BindataUtil bu = Clone_wM();
			while (true)
			{
				byte[] datT = null;
				int lenT = -1;
				int b = bu.getTop(ref datT,ref lenT,true,NullIndex);
				if (b == NullIndex) return;
				if (datT == null) 
				{
					log.wLog("[dumpAsAscii] ["+b+"] (null)");
					continue;
				}
				string s = ByteConv.Ascii2Uni(datT,lenT);
				log.wLog("[dumpAsAscii] ["+b+"] "+s);
			}
		}


		/// <summary>
		/// 指定の番号のマージンのバイナリが最終部バイトが一致すること
		/// </summary>
		public bool isEndsWith(int numb, string ascii_str)
		{
			byte[] data = ByteConv.ToAscii(ascii_str);
			if (data == null || data.Length < 1) return false;
			return isEndsWith(numb,data,data.Length);
		}


		/// <summary>
		/// 指定の番号のマージンのバイナリが最終部バイトが一致すること
		/// </summary>
		public bool isEndsWith(int numb, byte[] dat,int datLen)
		{
			uint mask = 0x1;
			int i;
			for (i = 0; i < _membNum; i++)
			{
				if ((_regFlag & mask) != 0
					&& _numb[i] == numb)
				{
					if (_members[i] == null) return false;
					// The comparison starts at the logical end minus the suffix length. For
					// example, size 5 and datLen 2 compare bytes 3 and 4.
					int o = _size[i] - datLen ;
					if ((_size[i] - datLen ) < 0) return false;
					int j;
					for (j = 0; j < datLen; j++)
					{
						if (_members[i][o+j] != dat[j])
						{
							return false;
						}
					}
					return true;
				}
				mask <<= 1;
			}
			log("[isEndsWith] Not in THIS page.");
			if (_next != null) return _next.isEndsWith(numb,dat,datLen);
			return false;
		}


		/// <summary>
		/// encTypeに基づいてKjLogにダンプ記録します
		/// member 番号は昇順で出力
		/// binデータがヌルだったら ifNull 文字列を記録 
		/// </summary>
		public void writeToFile(KjLog kjw, string encType, string apd, string ifNull)
		{
			uint mask = 0x1;
			int i;
			for (i = 0; i < _membNum; i++)
			{
				// Records are written in page and slot order. A null record writes ifNull, or
				// nothing when ifNull is null, and apd follows each record.
				if ((_regFlag & mask) != 0)
				{
					if (_members[i] == null)
					{
						if (ifNull != null) kjw.writeText_one(ifNull);
					}
					else
					{
						string txt = ByteConv.other2Uni(encType,_members[i],_size[i]); 
						kjw.writeText_one(txt);
					}
					if (apd != null)
					{
						kjw.writeText_one(apd);
					}
				}
				mask <<= 1;
			}

			if (_next != null)
			{
				_next.writeToFile(kjw,encType,apd,ifNull);
			}
		}




		public int appendAtLast_wM(byte[] bindat,int sPos,int len)
		{
			mLock();
			// Finds the tail when it is missing, then appends to the record in the highest
			// occupied slot, holding this object's monitor without try/finally.
			if (Tail == null) set_tail();
			int r = Tail._appendAtLast(bindat,sPos,len);
			mUnlock();
			return r;
		}

		public int appendAtLast(byte[] bindat,int sPos,int len)
		{
			if (Tail == null) set_tail();
			return Tail._appendAtLast(bindat,sPos,len);
		}

		private int _appendAtLast(byte[] bindat,int sPos,int len)
		{
			int i;
			uint mask = _lastFlag;
			// Scans from slot 31 down; when the page is empty, it walks back through _prev.
			for (i = _membNum-1; i >= 0; i--)
			{
				if ((_regFlag & mask) == mask)
				{
					int j = _numb[i];
					// The old logical bytes plus bindat[sPos..sPos+len] become a new array, and
					// the number is kept.
					byte[] b = KjByte.concatBinData(_members[i],0,_size[i],bindat,sPos,len,true);

					_unregistInThisPage(mask,i);

					if (b == null) 
					{
						_registInThisPage(mask,i,j,null,0);	
					}
					else
					{
						_registInThisPage(mask,i,j,b,b.Length);
					}
					return _numb[i];
				}
				mask >>= 1;
			}

			if (_prev != null)
			{
				return _prev._appendAtLast(bindat,sPos,len);
			}
			return NullIndex;
		}




		public int getLastbyteOfLastPos(out byte lastByte)
		{
			if (Tail == null) set_tail();
			lastByte = 0;
			// lastByte is 0 and NullIndex is returned when no record has a byte.
			return Tail._getLastbyteOfLastPos(ref lastByte);
		}

		private int _getLastbyteOfLastPos(ref byte lastByte)
		{
			int i;
			uint mask = _lastFlag;
			for (i = _membNum-1; i >= 0; i--)
			{
				if ((_regFlag & mask) == mask)
				{
					// Records that are null or empty are skipped, and the search goes on to lower
					// slots and earlier pages.
					int k = _size[i] -1;
					if (_members[i] != null && k >= 0)
					{
						lastByte = _members[i][k];
						return _numb[i];
					}
				}
				mask >>= 1;
			}

			if (_prev != null)
			{
				return _prev._getLastbyteOfLastPos(ref lastByte);
			}
			return NullIndex;
		}



		public int getLast(out KjByte kjb)
		{
			if (Tail == null) set_tail();
			kjb = null;
			byte[] data = null;
			int sz = 0;
			// Takes the record in the highest occupied slot even when its array is null, and wraps
			// it with its logical size.
			int r = Tail._getLast(ref data,ref sz);
			if (r == NullIndex) return r;
			kjb = new KjByte(data,sz);
			return r;
		}
		private int _getLast(ref byte[] data,ref int sz)
		{
			int i;
			uint mask = _lastFlag;
			// Searches backward from the tail, the mirror of the forward walks the lookups use.
			for (i = _membNum-1; i >= 0; i--)
			{
				if ((_regFlag & mask) == mask)
				{
					data = _members[i];
					sz = _size[i];
					return _numb[i];
				}
				mask >>= 1;
			}

			if (_prev != null)
			{
				return _prev._getLast(ref data,ref sz);
			}
			return NullIndex;
		}





		/// <summary>
		/// データをコピーして戻す 
		/// </summary>
		public int copyToArray(int tIdx, byte[] dest,ref uint offset)
		{
			try
			{
				int l;
				uint mask = 0x1;
				for (l = 0; l < _membNum; l++)
				{
					if ((_regFlag & mask) != 0
						&& _numb[l] == tIdx)
					{
						// Copies the logical bytes to dest at offset and moves offset past them;
						// an empty record moves nothing.
						if (_size[l] > 0)
							System.Array.Copy(_members[l],0,dest,offset,_size[l]);
						offset += (uint)_size[l];
						return _size[l];
					}
					mask <<= 1;
				}
				if (_next != null)
				{
					return _next.copyToArray(tIdx,dest,ref offset);
				}
				return -1;
			}
			catch{}
			// -1 means no record has this number; -2 means the copy threw, for example when dest
			// is too small.
			return -2;
		}
	}
}
