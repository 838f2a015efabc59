using System;

namespace TorveNix
{
	/// <summary>
	/// 配列用（中身はuint範囲指定）
	/// </summary>
	public class TripleUint : TripleObj
	{
		/// <summary>
		/// TripleUint
		/// </summary>
		public TripleUint(int startIndex, uint def)
			: base(startIndex, 3, def)
		{
			// Same wiring as the long version; the comparers below unbox uint cells and throw
			// InvalidCastException on any other type.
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
			// Both ends must match exactly.
			if ((uint)A != (uint)objx[lIdx, 0])		{ return false; }
			if ((uint)B != (uint)objx[lIdx, 1])		{ return false; }
			return true;
		}//////////////////////////////
		protected bool dlg_isMatchTypeA(object A, object[,] objx, int lIdx)
		{
			if (A == null)						{ return false; }
			if ((uint)A == (uint)objx[lIdx, 0])	{ return true; }
			return false;
		}//////////////////////////////
		protected bool dlg_isMatchTypeB(object B, int option, object[,] objx, int lIdx)
		{
			if (B == null)							{ return false; }
			if ((uint)B == (uint)objx[lIdx, option])	{ return true; }
			return false;
		}//////////////////////////////
		protected bool dlg_isUpperRange(object u0, object u1, object[,] objx, int lIdx) //: isUpperRange_DLG
		{
			//u0-u1の範囲が広いほど、Trueが増える。狭いとFalse
			if ((uint)u0 < (uint)objx[lIdx, 0]) {return false; }
			// True when the query u0..u1 sits inside the stored range.
			if ((uint)u1 > (uint)objx[lIdx, 1]) {return false; }
			return true;
		}//////////////////////////////
		protected bool dlg_isLowerRange(object u0, object u1, object[,] objx, int lIdx) //: isLowerRange_DLG
		{
			//u0-u1の範囲が広いと、Falseになる。狭いほどTrue
			if ((uint)u0 > (uint)objx[lIdx, 0]) {return false; }
			// True when the stored range sits inside u0..u1.
			if ((uint)u1 < (uint)objx[lIdx, 1]) {return false; }
			return true;
		}//////////////////////////////
		protected bool dlg_isRelatingRange(object u0, object u1, object[,] objx, int lIdx) //: isRelatingRange_DLG
		{
			//u0-u1の範囲に該当する可能性があるか。true or false
			uint a0 = (uint)objx[lIdx, 0];
			uint a1 = (uint)objx[lIdx, 1];
			// Tests whether a stored endpoint falls inside u0..u1, or the stored row contains
			// u0..u1.
			if (a0 >= (uint)u0 && a0 <= (uint)u1) { return true; }
			if (a1 >= (uint)u0 && a1 <= (uint)u1) { return true; }
			if (a0 <= (uint)u0 && a1 >= (uint)u1) { return true; }
			return false;
		}//////////////////////////////
		protected bool dlg_isIncludes(uint regFlag, object[,] objx, ref int lIdx, params object[] keys) //: isIncludes_DLG
		{
			//引数keys[0]に該当するレイヤーはあるか
			try
			{
				// Incrementing first lets a caller pass -1 to scan from row 0, or the previous hit
				// to find the next one.
				lIdx++;		//次回呼び込みを考慮して次の層から開始してみる。
				int cnt;
				uint Fb=1;
				// Bit n of regFlag gates row n; Fb tracks the current row's bit.
				Fb <<= lIdx;
				uint ui = (uint)keys[0];
				for (cnt = lIdx; cnt < _membNum; cnt++)
				{
					if ((regFlag & Fb) == Fb)
					{
						// Inclusive test; on a hit, lIdx is rewritten to the matching row so the
						// next call resumes after it.
						if ( ui >=(uint) objx[cnt,0] && ui <= (uint)objx[cnt,1])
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
			try
			{
				string fromStr = toDotString( (uint)objx[lIdx, 0]);
				string toStr = toDotString( (uint)objx[lIdx, 1]);
				if (fromStr.Equals(toStr))
				{
					kjw.writeText_one(fromStr + apd);
				}
				else
				{
					kjw.writeText_one(fromStr +"-"+ toStr + apd);
				}
			}
			catch(Exception ex)
			{
				eLog("[writeToFile] DLG excep!", ex);
				// Any failure, such as a cell that is not a uint, is logged and returns false.
				return false;
			}
			return true;
		}
		private void log(string str)
		{
			if (_log == null) return;
			_log.wLog("[TripleUint page=" + this._page.ToString() + "]" + str);
		}
		private void eLog(string str, System.Exception ex)
		{
			if (_log == null) return;
			_log.wLog("[!][TripleUint page=" + this._page.ToString() + "]" + str);
			if (ex != null)
				_log.wLog(" Exception Inf:" + ex.ToString());
		}
		//////////////////////////////

		/// <summary>
		/// AのみのデータからDOT文字列に対応するtripleの登録番号を検査する
		/// </summary>
		public bool isExists_inA(String dotString, out int tIdx)
		{
			//tripleに登録されたAを検査する。    「存在チェック」
			object[] or = null;
			string dotStringX = dotString;
			string[] dotx = dotStringX.Split('.');
			if (dotx == null)
			{
				tIdx = NullIndex;
				return false;
			}
			if (dotx.Length != 4)
			{
				tIdx = NullIndex;
				return false;
			}
			uint c0 = Convert.ToUInt32(dotx[0], 10);
			c0 <<= 24;
			uint c1 = Convert.ToUInt32(dotx[1], 10);
			c1 <<= 16;
			uint c2 = Convert.ToUInt32(dotx[2], 10);
			c2 <<= 8;
			uint c3 = Convert.ToUInt32(dotx[3], 10);
			uint cx = c0 | c1 | c2 | c3;
			// Only column 0 is matched; NullIndex means no row was found.
			tIdx = getIndexAndMembers_byTypeA(cx, ref or);
			if (tIdx == NullIndex)	{ return false; }
			return true;
		}/////////////////////
		public int put_wM(string dotString ,out int tIdx)
		{
			tIdx = NullIndex;
			int lastRegs;
			// dotStringToUint decides the shape: lastRegs 1 is a single value stored as (v, v), 2
			// a low/high pair.
			uint[] sa = TorveNix.TripleUint.dotStringToUint(dotString , out lastRegs);
			if (sa == null)
			{
				// Unparsable text returns -1 and leaves tIdx at NullIndex.
				return -1;
			}
			if (lastRegs == 1)
			{
				object[] a = new object[]{ sa[0] , sa[0] };
				object[] objs = getObjectArray(a);
				tIdx = put_wM(objs);
				log("[put_wM]{S} put \"" + dotString + "\", tIdx=" + tIdx + " uintA=" + sa[0].ToString("X") + " uintB=" + sa[0].ToString("X") );
				return 1;
			}
			else if (lastRegs == 2)
			{
				object[] a = new object[]{ sa[0] , sa[1] };
				object[] objs = getObjectArray(a);
				tIdx = put_wM(objs);
				log("[put_wM]{W} put \"" + dotString + "\", tIdx=" + tIdx + " uintA=" + sa[0].ToString("X") + " uintB=" + sa[1].ToString("X") );
				return 2;
			}
			return -2;
		}/////////////////////
		public int put_nM(string dotString ,out int tIdx)
		{
			tIdx = NullIndex;
			int lastRegs;
			// Same as put_wM above but stores through put_nM and writes no log line.
			uint[] sa = TorveNix.TripleUint.dotStringToUint(dotString , out lastRegs);
			if (sa == null)
			{
				return -1;
			}
			if (lastRegs == 1)
			{
				object[] a = new object[]{ sa[0] , sa[0] };
				object[] objs = getObjectArray(a);
				tIdx = put_nM(objs);
				return 1;
			}
			else if (lastRegs == 2)
			{
				object[] a = new object[]{ sa[0] , sa[1] };
				object[] objs = getObjectArray(a);
				tIdx = put_nM(objs);
				return 2;
			}
			return -2;
		}/////////////////////
		/// <summary>
		/// 二数登録する。まだ未登録を確認する。 
		/// </summary>
		public int put_wM(uint r_from, uint r_to)
		{
			object[] cca = { r_from , r_to };
			object[] objs = getObjectArray(cca);
			return put_wM(objs);
		}/////////////////////
		public int put_nM(uint a , uint b)
		{
			object[] cca = { a , b };
			object[] objs = getObjectArray(cca);
			return (put_nM(objs));
		}/////////////////////
		public int put_nM(uint a , uint b , uint c)
		{
			object[] cca = { a , b ,c };
			object[] objs = getObjectArray(cca);
			return (put_nM(objs));
		}/////////////////////
		public bool putNS_nM(int tIdx , uint a , uint b , uint c)
		{
			// The putNS overloads box one to three uints and pass them with logical index tIdx to
			// the base putNS method of the same suffix, returning its bool.
			object[] cca = { a , b ,c };
			object[] objs = getObjectArray(cca);
			return (putNS_nM(tIdx, objs));
		}/////////////////////
		public bool putNS_wM(int tIdx , uint a , uint b , uint c)
		{
			object[] cca = { a , b ,c };
			object[] objs = getObjectArray(cca);
			return (putNS_wM(tIdx, objs));
		}/////////////////////
		public bool putNS_nM(int tIdx , uint a , uint b)
		{
			object[] cca = { a , b };
			object[] objs = getObjectArray(cca);
			return (putNS_nM(tIdx, objs));
		}/////////////////////
		public bool putNS_wM(int tIdx , uint a , uint b)
		{
			object[] cca = { a , b };
			object[] objs = getObjectArray(cca);
			return (putNS_wM(tIdx, objs));
		}/////////////////////
		public bool putNS_nM(int tIdx , uint a)
		{
			object[] cca = { a };
			object[] objs = getObjectArray(cca);
			return (putNS_nM(tIdx, objs));
		}/////////////////////
		public bool putNS_wM(int tIdx , uint a)
		{
			object[] cca = { a };
			object[] objs = getObjectArray(cca);
			return (putNS_wM(tIdx, objs));
		}/////////////////////
		/// <summary>
		/// Parses text into one value or an inclusive pair and reports the shape in length. On
		/// success length is 1 or 2. The failure codes are -1 for null input, -2 for empty after
		/// trimming, -3 when the slash split fails, -5 when there are not four parts, and -6 for a
		/// bad or over-255 octet. Hyphen and word-joined forms report through dotStringToUint2,
		/// which leaves 0 on failure.
		/// </summary>
		public static uint[] dotStringToUint(string dotString ,out int length)
		{
			uint[] retAry = null;
			int i;
			int ii = -1;
			length = 0;
			if (dotString == null)
			{
				length = -1;
				return null;
			}
			// Strips surrounding quotes, brackets, commas, '=' and whitespace; characters inside
			// the text are kept.
			dotString = dotString.Trim(' ' , '\t' , '"' , '<' ,'>' ,'[' , ']' , '\r' , '\n' , ',' , '\'' , '=' );
			if (dotString.Length < 1)
			{
				length = -2;
				return null;
			}
			// A hyphen after position 0 marks a range for dotStringToUint2. If a slash also sits
			// at position 7 or later, the delimited token around it is cut out and parsed as a
			// prefix instead. The while body runs at most once, since every path ends in break.
			if (dotString.IndexOf("-") > 0 )
			{
				bool brk = true;
				while (dotString.IndexOf('/') > 0)
				{
					KjString kjs = new KjString(dotString);
					int fIdx = kjs.cIndexOf('/');
					if (fIdx < 7)
					{
						break;
					}
					int fIdx2 = kjs.indexOfAny(" \t(-\r\n:;,[<{\"" , fIdx );
					if (fIdx2 < 0 )
					{
						fIdx2 = kjs.Length;
					}
					int chaIdx = kjs.lastIndexOfAny( 0 , " \t)-\r\n:;,]>}\"" , fIdx2 - 1 );
					if (chaIdx < 0)
					{
						chaIdx = 0;
					}
					kjs.substring( chaIdx , fIdx2 - chaIdx , true );
					if (kjs.NOZLS)
					{
						break;
					}
					dotString = kjs.String;
					brk = false;
					break;
				}
				if (brk == true)
				{
					return dotStringToUint2( dotString , out length , true );
				}
			}
			if (dotString.IndexOf("/") > 0)
			{
				KjString kjs = new KjString(dotString);
				if ( ! kjs.Divide("/" , ""))
				{
					length = -3;
					return null;
				}
				KjString prefix = new KjString(kjs.DivFormer);
				kjs.useLatter();
				ii = -1;
				kjs.convertToInt32_hyper(ref ii);
				while (true)
				{
					// Padding stops at three dots, so a full address is left as it is.
					if (prefix.countChars('.') >= 3) 
					{
						break;
					}
					if (! prefix.EndsWith_ssC("."))
					{
						prefix.append(".");
					}
					prefix.append("0");
				}
				dotString = prefix.ToString();
			}
			string[] toks = dotString.Split('.');
			if ((toks == null) || (toks.Length != 4))
			{
				while (true)
				{
					if (toks.Length != 7)
					{
						break;
					}
					KjString dgs = new KjString(toks[3]);
					i = dgs.indexOutofAny("0123456789" , 0);
					if (i < 0) break;
					int endIdx = dgs.indexOfAny("0123456789" , i );
					if (endIdx < 0)
					{
						break;
					}
					string first = toks[0] + "." + toks[1] + "." + toks[2]+ "." + dgs.substring(0,i);
					string lastx = dgs.substring(endIdx) + "." + toks[4] + "." + toks[5] + "." + toks[6];
					return dotStringToUint2( first +"-"+ lastx , out length , true );
				}
				// Any other part count fails with -5, as does a seven-part text whose part 3 has
				// no non-digit gap followed by a digit.
				length = -5;
				return null;
			}
			uint ui;
			try
			{
				// Each octet must parse as decimal and be at most 255 before being packed
				// big-endian; any failure ends in -6.
				uint v0 = Convert.ToUInt32(toks[0] , 10);
				if (v0 > 255) { throw new OverflowException(); }
				v0 <<= 24;
				uint v1 = Convert.ToUInt32(toks[1] , 10);
				if (v1 > 255) { throw new OverflowException(); }
				v1 <<= 16;
				uint v2 = Convert.ToUInt32(toks[2] , 10);
				if (v2 > 255) { throw new OverflowException(); }
				v2 <<= 8;
				uint v3 = Convert.ToUInt32(toks[3] , 10);
				if (v3 > 255) { throw new OverflowException(); }
				ui = v0 | v1 | v2 | v3;
			}
			catch
			{
				length = -6;
				return null;
			}
			uint BMexistLayers =  0x00000000;
			// ii set bits from the top form the mask, e.g. ii 16 gives 0xFFFF0000; ii left at -1
			// or 0 gives no mask.
			if (ii > 0)
			{
				uint ba = 0x80000000;			//8bit_10000000
				for (i = 0;i < ii; i ++)
				{
					BMexistLayers += ba;
					ba >>= 1;
				}
			}
			if (BMexistLayers != 0)
			{
				length = 2;
				retAry = new uint[2];
				// The low end keeps the prefix bits and clears the rest, and the high end sets the
				// rest, so 10.1/16 yields 0x0A010000..0x0A01FFFF. A /32 mask makes both ends
				// equal, and the result collapses to length 1.
				retAry[0] = ui & BMexistLayers;
				retAry[1] = retAry[0] | ( ~ BMexistLayers);
				if (retAry[0] == retAry[1])
				{
					length = 1;
					return retAry;
				}
				return retAry;
			}
			// Without a prefix the single parsed value is returned.
			length =1;
			retAry = new uint[1];
			retAry[0] = ui;
			return retAry;
		}/////////////////////
		/// <summary>
		///dotStringToUint()の副使用関数 
		///</summary>
		public static uint[] dotStringToUint2(string dotString , out int length , bool simplize)
		{
			uint[] retAry = null;
			length = 0;
			KjString kjs = new KjString(dotString);
			// Splits at the hyphen; each side must parse to a single value, so a side that is
			// itself a range or prefix fails the whole call with null.
			if ( ! kjs.Divide("-" , null))
			{
				return null;
			}
			string frm = kjs.DivFormer;
			string toStr = kjs.DivLatter;
			int regs;
			uint[] ca1 = TorveNix.TripleUint.dotStringToUint(frm,out regs);
			if (regs != 1)
			{
				return null;
			}
			uint[] ca2 = TorveNix.TripleUint.dotStringToUint(toStr,out regs);
			if (regs != 1)
			{
				return null;
			}
			if (ca1[0] > ca2[0])
			{
				uint ct = ca1[0];
				ca1[0] = ca2[0];
				ca2[0] = ct;
			}
			if (ca1[0] == ca2[0])
			{
				// Equal ends collapse to length 1 only when simplize is true; otherwise the pair
				// is kept.
				if (simplize)
				{
					length = 1;
					return ca1;
				}
			}
			length = 2;
			retAry = new uint[2];
			retAry[0] = ca1[0];
			retAry[1] = ca2[0];
			return retAry;
		}
		/// <summary>
		/// "RangeAB"から始まるものは、"A"から"B"の直線上にあるか調べる。
		/// </summary>
		public bool isExists_inRangeAB_wM(uint val)		//0-0.A[0.0.0-0.B] 線形線分検索
		{
			//tripleに登録されたA-Bの範囲内にあるか検査する。    「存在チェック」
			int tIdx = getIndex1st_Inc_wM(val);
			if (tIdx == NullIndex)	{ return false; }
			return true;
		}/////////////////////
		/// <summary>
		/// "RangeAB"から始まるものは、"A"から"B"の直線上にあるか調べる。
		/// </summary>
		public bool isExists_inRangeAB_wM(string dotString)		//0-0.A[0.0.0-0.B]
		{
			int endIdx;
			object[] or = null;
			int regs;
			// Unparsable text gives false; a single value goes to getIndex1st_Inc_wM and a pair to
			// getIndex_upperRange_wM, with NullIndex meaning no hit.
			uint[] ca = dotStringToUint(dotString , out regs);
			if (ca == null)
			{
				return false;
			}
			if (regs == 1)
			{
				endIdx = getIndex1st_Inc_wM(ca[0] );
				if (endIdx == NullIndex)
				{
					return false;
				}
				return true;
			}
			else if (regs == 2)
			{
				endIdx = getIndex_upperRange_wM(ca[0],ca[1],ref or);
				if (endIdx == NullIndex)
				{
					return false;
				}
				return true;
			}
			return false;
		}/////////////////////
		/// <summary>
		/// "RangeAB"から始まるものは、"A"から"B"の直線上にあるか調べる。
		/// </summary>
		public bool isExists_inRangeAB_nM(string dotString)		//0-0.A[0.0.0-0.B]
		{
			object[] or = null;
			int endIdx;
			int regs;
			uint[] ca = dotStringToUint(dotString , out regs);
			if (ca == null)
			{
				return false;
			}
			if (regs == 1)
			{
				// The _nM single-value lookup takes its key boxed in an object array.
				object[] oo = { ca[0] };
				endIdx = getIndex1st_Inc_nM(oo);
				if (endIdx == NullIndex)
				{
					return false;
				}
				return true;
			}
			else if (regs == 2)
			{
				endIdx = getIndex_upperRange_nM(ca[0],ca[1],ref or);
				if (endIdx == NullIndex)
				{
					return false;
				}
				return true;
			}
			return false;
		}/////////////////////
		/// <summary>
		/// 配列用
		/// "RangeAB"から始まるものは、"A"から"B"の直線上にあるか調べる。
		/// </summary>
		public bool isExists_inRangeAB_wM(uint i_from, uint i_to) //0-0.A[0.0.0-0.B]
		{
			int endIdx;
			object[] or = null;
			endIdx = getIndex_upperRange_wM(i_from,i_to,ref or);
			if (endIdx == NullIndex)
			{
				return false;
			}
			return true;
		}/////////////////////
		/// <summary>
		/// "RangeAB"から始まるものは、"A"から"B"の直線上にあるか調べる。
		/// </summary>
		public bool isExists_inRangeAB_nM(uint i_from, uint i_to) //0-0.A[0.0.0-0.B]
		{
			int endIdx;
			object[] or = null;
			endIdx = getIndex_upperRange_nM(i_from,i_to,ref or);
			if (endIdx == NullIndex)
			{
				return false;
			}
			return true;
		}/////////////////////
		public bool deleteALL_byRange_between_wM(string dotString)
		{
			int regs;
			// A single value deletes through deleteALL_ifMatch_wM with (v, v), and a pair goes to
			// deleteALL_ifLowerRange_wM. True only means the text parsed, not that any row was
			// removed.
			uint[] dd = dotStringToUint(dotString , out regs);
			if (dd == null)
			{
				return false;
			}
			else if (regs == 1)
			{
				deleteALL_ifMatch_wM(dd[0] , dd[0]);
				return true;
			}
			else if (regs == 2)
			{
				deleteALL_ifLowerRange_wM(dd[0],dd[1]);		//0-0.A[0.0.0-0.B]
				return true;
			}
			return false;
		}/////////////////////
		public bool deleteALL_byRange_ifEquals_wM(string dotString) //0-0.A[0.0.0-0.B]
		{
			int regs;
			uint[] dd = dotStringToUint(dotString , out regs);
			if (dd == null)
			{
				return false;
			}
			else if (regs == 1)
			{
				deleteALL_ifMatch_wM(dd[0] , dd[0]);
				return true;
			}
			else if (regs == 2)
			{
				// Unlike the method above, a pair is deleted through deleteALL_ifMatch_wM with
				// both ends.
				deleteALL_ifMatch_wM(dd[0] , dd[1]);
				return true;
			}
			return false;
		}/////////////////////
		//////////////////////////////
		public int put_ifNotExistsInRangeAB_wM(string dotStr , int def)
		{
			int rg = -1;
			int tIdx = def;
			// Check and insert run inside one mLock/mUnlock pair. def comes back when the text
			// fails to parse, and also when isExists_inRangeAB_nM already reports a match, since
			// only a fresh put sets rg to 1 or 2.
			mLock();
			if (isExists_inRangeAB_nM(dotStr) == false)
			{
				rg = put_nM(dotStr , out tIdx);
			}
			mUnlock();
			if ((rg == 1) || (rg == 2))	{ return tIdx; }
			return def;
		}/////////////////////
		public int put_ifNotExistsInRangeAB_wM(uint uiY , int def)
		{
			int tIdx = def;
			mLock();
			object[] or = { uiY };
			// def is replaced by the lookup at once, so the result is the found row or the index
			// put_nM gives for the new (uiY, uiY) row.
			tIdx = getIndex1st_Inc_nM(or);	//0-0.A[0.0.0-0.B]
			if (tIdx == NullIndex)
			{
				object[] nr = { uiY , uiY };
				or = getObjectArray(nr);
				tIdx = put_nM(or);
			}
			mUnlock();
			return tIdx;
		}/////////////////////
		public int put_ifNotExistsInRangeAB_wM(uint ui0 , uint ui1 , int def)
		{
			int tIdx = def;
			object[] or = null;
			mLock();
			// Same pattern for a pair: a row found by getIndex_upperRange_nM is returned,
			// otherwise (ui0, ui1) is added.
			tIdx = getIndex_upperRange_nM(ui0 , ui1 , ref or);
			if (tIdx == NullIndex)
			{
				object[] nr = { ui0 , ui1 };
				or = getObjectArray(nr);
				tIdx = put_nM(or);
			}
			mUnlock();
			return tIdx;
		}/////////////////////
		//////////////////////////////
		public TorveNix.TripleObj collectUpperRange_wM(string ipString , out int tIdx)
		{
			tIdx = NullIndex;
			int regs;
			uint[] a = dotStringToUint(ipString , out regs);
			if (a == null)
			{
				return null;
			}
			// Results go into a new TripleObj with the same start index, column count and default,
			// filled under the lock. tIdx is that copy's index of the exact query pair, not an
			// index into this table.
			TorveNix.TripleObj rObj = new TripleObj(this.StartIndex , this._columnCount , this.DefaultObject);
			mLock();
			if (regs == 1)
			{
				collectUpperRange_nM(a[0] , a[0] , ref rObj);
				tIdx = rObj.getIndex_byAB_nM(a[0] , a[0]);
			}
			else
			{
				collectUpperRange_nM(a[0] , a[1] , ref rObj);
				tIdx = rObj.getIndex_byAB_nM(a[0] , a[1]);
			}
			mUnlock();
			// An empty result comes back as null.
			if (rObj.Length < 1)
			{
				return null;
			}
			return rObj;
		}/////////////////////
		public TorveNix.TripleObj collectLowerRange_wM(string ipString , out int tIdx)
		{
			tIdx = NullIndex;
			int regs;
			uint[] a = dotStringToUint(ipString , out regs);
			if (a == null)
			{
				return null;
			}
			// A single value is rejected here; only a pair is collected.
			if (regs == 1)
			{
				return null;
			}
			TorveNix.TripleObj rObj = new TripleObj(this.StartIndex , this._columnCount , this.DefaultObject);
			mLock();
			collectLowerRange_nM(a[0] , a[1] , ref rObj);
			tIdx = rObj.getIndex_byAB_nM(a[0] , a[1]);
			mUnlock();
			if (rObj.Length < 1)
			{
				return null;
			}
			return rObj;
		}/////////////////////
		public bool writeToFile_wrap( string fname , string apd )
		{
			KjLog kjw = new KjLog(fname, true);
			// If opening the file fails, nothing is locked or written and false is returned;
			// otherwise the table is written under the lock and the file is closed.
			if (! kjw.writeText_open("UTF-8" , true, null, false))
			{
				return false;
			}
			mLock();
			this.writeToFile(kjw , apd);
			mUnlock();
			kjw.Close();
			return true;
		}
		public static string toDotString(uint uiv)
		{
			uint uu = uiv & 0xff000000;
			uu >>= 24;
			uint ud = uiv & 0x00ff0000;
			ud >>= 16;
			uint dd = uiv & 0x0000ff00;
			dd >>= 8;
			uint dw = uiv & 0x000000ff;
			string sw = Convert.ToString(uu);
			string sd1 = Convert.ToString(ud);
			string sd2 = Convert.ToString(dd);
			string su = Convert.ToString(dw);
			return sw + "." + sd1 + "." + sd2 + "." + su;
		}
		public static string toDotStringRv(uint uiv)
		{
			uint uu = uiv & 0xff000000;
			uu >>= 24;
			uint ud = uiv & 0x00ff0000;
			ud >>= 16;
			uint dd = uiv & 0x0000ff00;
			dd >>= 8;
			uint dw = uiv & 0x000000ff;
			string sw = Convert.ToString(uu);
			string sd1 = Convert.ToString(ud);
			string sd2 = Convert.ToString(dd);
			string su = Convert.ToString(dw);
			return su + "." + sd2 + "." + sd1 + "." + sw;
		}
		public static uint uint32Reverse(object obj)
		{
			uint uiv = 0;
			try
			{
				// A null box or a box holding anything but a uint leaves uiv at 0, so the result
				// is 0.
				uiv = (uint)obj;
			}
			catch {    }
			return uint32Reverse(uiv);
		}/////////////////////
		public static uint uint32Reverse(uint uiv)
		{
			// Swaps the byte order, e.g. 0x0A010203 becomes 0x0302010A.
			uint uu = uiv & 0xff000000;
			uu >>= 24;
			uint ud = uiv & 0x00ff0000;
			ud >>= 8;
			uint dd = uiv & 0x0000ff00;
			dd <<= 8;
			uint dw = uiv & 0x000000ff;
			dw <<= 24;
			return uu | ud | dd | dw;
		}/////////////////////
		public static uint uint32Reverse_upper16(uint uiv)
		{
			// Only the upper two bytes, swapped into the low half: 0xAABBCCDD gives 0x0000BBAA.
			uint uu = uiv & 0xff000000;
			uu >>= 24;
			uint ud = uiv & 0x00ff0000;
			ud >>= 8;
			return uu | ud;
		}/////////////////////
		public static uint uint32Reverse_lower16(uint uiv)
		{
			// Only the lower two bytes, swapped: 0xAABBCCDD gives 0x0000DDCC.
			uint dd = uiv & 0x0000ff00;
			dd >>= 8;
			uint dw = uiv & 0x000000ff;
			dw <<= 8;
			return dd | dw;
		}/////////////////////
	}
}
