/*
 * Stores rows of three long values in the inherited TripleObj table and supplies long-typed
 * comparison callbacks that treat column 0 and column 1 of a row as a closed range. The
 * constructor plugs each dlg_ method into an inherited delegate field. The put and get wrappers
 * box longs into object arrays for the base methods and unbox them again on read.
 */
using System;

namespace TorveNix
{
	/// <summary>
	/// 配列用（中身はlong範囲指定）
	/// </summary>
	public class TripleLong : TripleObj
	{
		/// <summary>
		/// インスタンス
		/// </summary>
		/// <param name="startIndex">論理的な記録開始インデックス番号</param>
		/// <param name="def">配列の初期値</param>
		public TripleLong(int startIndex, long def)
			: base(startIndex, 3, def)
		{
			// Each inherited delegate field gets the long comparer below, and the base is created
			// with 3 columns and def as the fill value; a cell that is not a boxed long makes the
			// casts in these comparers throw InvalidCastException.
			this._mDLGupr = new isUpperRange_DLG(dlg_isUpperRange);
			this._mDLGlwr = new isLowerRange_DLG(dlg_isLowerRange);
			this._mDLGrel = new isRelatingRange_DLG(dlg_isRelatingRange);
			this._mDLGinc = new isIncludes_DLG(dlg_isIncludes);
			this._mDLGequ = null;
			this._mDLGmch = new isMatchByTwoObjs(dlg_isMatchByTwoObjs);
			this._mDLG2 = new writeToFile_DLG(dlg_writeToFile);
			this._mDLGisA = new isMatchTypeA(dlg_isMatchTypeA);
			this._mDLGisB = new isMatchTypeB(dlg_isMatchTypeB);
		}
		//////////////////////////////////////////////////////////////////////
		protected bool dlg_isMatchByTwoObjs(object A, object B, object[,] objx, int lIdx)
		{
			// True only when A equals column 0 and B equals column 1 of row lIdx.
			if ((long)A != (long)objx[lIdx, 0])		{ return false; }
			if ((long)B != (long)objx[lIdx, 1])		{ return false; }
			return true;
		}//////////////////////////////
		protected bool dlg_isMatchTypeA(object A, object[,] objx, int lIdx)
		{
			if (A == null)						{ return false; }
			// A null key never matches; otherwise only column 0 is compared.
			if ((long)A == (long)objx[lIdx, 0])	{ return true; }
			return false;
		}//////////////////////////////
		protected bool dlg_isMatchTypeB(object B, int option, object[,] objx, int lIdx)
		{
			if (B == null)							{ return false; }
			// option picks the compared column, so 0 and 1 address the range ends and 2 the third
			// stored value.
			if ((long)B == (long)objx[lIdx, option])	{ return true; }
			return false;
		}//////////////////////////////
		protected bool dlg_isUpperRange(object u0, object u1, object[,] objx, int lIdx) //: isUpperRange_DLG
		{
			//u0-u1の範囲が広いほど、Trueが増える。狭いとFalse
			if ((long)u0 < (long)objx[lIdx, 0]) {return false; }
			// True when the query u0..u1 lies inside the stored range [col0, col1]: stored 10..20
			// passes query 12..15, but query 5..15 fails the first test.
			if ((long)u1 > (long)objx[lIdx, 1]) {return false; }
			return true;
		}//////////////////////////////
		protected bool dlg_isLowerRange(object u0, object u1, object[,] objx, int lIdx) //: isLowerRange_DLG
		{
			//u0-u1の範囲が広いと、Falseになる。狭いほどTrue
			if ((long)u0 > (long)objx[lIdx, 0]) {return false; }
			// The reverse containment: true when the stored range lies inside u0..u1, e.g. stored
			// 12..15 within query 10..20.
			if ((long)u1 < (long)objx[lIdx, 1]) {return false; }
			return true;
		}//////////////////////////////
		protected bool dlg_isRelatingRange(object u0, object u1, object[,] objx, int lIdx) //: isRelatingRange_DLG
		{
			//u0-u1の範囲に該当する可能性があるか。true or false
			long a0 = (long)objx[lIdx, 0];
			long a1 = (long)objx[lIdx, 1];
			// Overlap test on closed ranges: stored 10..20 with query 15..30 hits through a1, and
			// query 12..15 lies wholly inside, so it hits through the third check.
			if (a0 >= (long)u0 && a0 <= (long)u1) { return true; }
			if (a1 >= (long)u0 && a1 <= (long)u1) { return true; }
			if (a0 <= (long)u0 && a1 >= (long)u1) { return true; }
			return false;
		}//////////////////////////////
		protected bool dlg_isIncludes(uint regFlag, object[,] objx, ref int lIdx, params object[] keys) //: isIncludes_DLG
		{
			//引数keys[0]に該当するレイヤーはあるか
			try
			{
				// Incrementing first lets a caller pass -1 to scan from row 0, and pass the
				// previous hit to resume just after it.
				lIdx++;		//次回呼び込みを考慮して次の層から開始してみる。
				int cnt;
				uint Fb=1;
				// Fb is the regFlag bit for row lIdx and shifts once per row, so bit n tracks row
				// n; rows whose bit is clear are skipped.
				Fb <<= lIdx;
				long ui = (long)keys[0];
				for (cnt = lIdx; cnt < _membNum; cnt++)
				{
					if ((regFlag & Fb) == Fb)
					{
						// Inclusive test of the key against the row's ends; starting from -1 with
						// a hit on row 2, the method returns true and leaves lIdx at 2.
						if ( ui >= (long) objx[cnt,0] && ui <= (long)objx[cnt,1])
						{
							lIdx = cnt;
							return true;
						}
					}
					Fb <<= 1;
				}
			}
			catch(Exception ex)
			{
				// A wrong key or cell type is logged and reported as no match.
				eLog("[dlg_isIncludes]", ex);
			}
			return false;
		}//////////////////////////////
		///// <summary>
		///// デリゲート内部処理
		///// </summary>
		///// <param name="kjw">使用してはならない。</param>
		///// <param name="apd">使用者定義の追記文字列</param>
		///// <param name="objx">使用してはならない。</param>
		///// <param name="lIdx">使用してはならない</param>
		protected bool dlg_writeToFile(KjLog kjw, string apd, object[,] objx, int[] tIdxs, int lIdx)
		{
			// Writes nothing and reports success for this type.
			return true;
		}
		private void log(string str)
		{
			if (_log == null)
				return;
			_log.wLog("[TripleUint page=" + this._page.ToString() + "]" + str);
		}
		private void eLog(string str, System.Exception ex)
		{
			if (_log == null)
				return;
			_log.wLog("[!][TripleUint page=" + this._page.ToString() + "]" + str);
			if (ex != null)
				_log.wLog(" Exception Inf:" + ex.ToString());
		}
		//////////////////////////////
		/// <summary>
		/// 三数登録する。まだ未登録を確認する。 
		/// </summary>
		public int putLong_nM(long a , long b , long c) 
		{
			object[] cca = { a , b ,c };
			// The three boxed longs pass through getObjectArray before put_nM, whose result is
			// returned unchanged.
			object[] objs = getObjectArray(cca);
			return (put_nM(objs));
		}/////////////////////
		/// <summary>
		/// keys順に入れ替える。
		/// 三数に使用する 
		/// </summary>
		public bool putLongNs_nM(int tIdx , long a , long b , long c) 
		{
			object[] cca = { a , b ,c };
			object[] objs = getObjectArray(cca);
			// Same packing, handed to putNS_nM together with the logical index tIdx.
			return (putNS_nM(tIdx, objs));
		}/////////////////////
		/// <summary>
		/// 記録を返す。
		/// </summary>
		/// <param name="tIdx">論理化された配列番号。</param>
		public long[] getLongs(int tIdx)
		{
			try
			{
				object[] objs = getObj_nM(tIdx);
				// No row or an empty row gives null; a cell that is not a boxed long throws, and
				// the catch also turns that into null.
				if (objs == null || objs.Length < 1)
					return null;
				long[] ucs = new long[objs.Length];
				for (int i = 0; i < ucs.Length; i++)
				{
					ucs[i] = (long)objs[i];
				}
				return ucs;
			}
			catch { }
			return null;
		}/////////////////////
		public long[] this[int key]
		{
			get
			{
				return getLongs(key);
			}
			// The setter discards the value, so assigning through the indexer has no effect.
			set { }
		}/////////////////////
	}
}
