using System;
using System.Text;
using TorveNix;

namespace RalleNex {
	/// <summary>
	/// IPレンジ表. Rows are {uint Ip0, uint Ip1, string NetName, int Attrib}, numbered from 0
	/// (NullIndex -1). The range callbacks are those of TripleUint on columns 0 and 1.
	/// </summary>
	public class	IpRangeDB : TripleObj	{
		public const int	ATTRIB_BLACK	= -1;
		public const int	ATTRIB_ALLOWED	= 1;

		private bool	_logAdds;

		/// <param name="logAdds">true: every added range is written to Log.</param>
		public IpRangeDB(bool logAdds) : base(0, 4, null)	{
			_logAdds	= logAdds;
			this._mDLGupr	= new isUpperRange_DLG(dlg_isUpperRange);
			this._mDLGlwr	= new isLowerRange_DLG(dlg_isLowerRange);
			this._mDLGrel	= new isRelatingRange_DLG(dlg_isRelatingRange);
			this._mDLGinc	= new isIncludes_DLG(dlg_isIncludes);
			this._mDLGmch	= new isMatchByTwoObjs(dlg_isMatchByTwoObjs);
			this._mDLGfnd	= new findIndex(dlg_findSameRange);
			this._mDLG2		= new writeToFile_DLG(dlg_writeToFile);
			this._mDLGisA	= new isMatchTypeA(dlg_isMatchTypeA);
			this._mDLGisB	= new isMatchTypeB(dlg_isMatchTypeB);
		}

		//////////////////////////////////////////////////////////////////////
		// callbacks
		protected bool dlg_isMatchByTwoObjs(object A, object B, object[,] objx, int lIdx)	{
			return ((uint)A == (uint)objx[lIdx, 0]) && ((uint)B == (uint)objx[lIdx, 1]);
		}
		protected bool dlg_isMatchTypeA(object A, object[,] objx, int lIdx)	{
			if (A == null)	return false;
			return (uint)A == (uint)objx[lIdx, 0];
		}
		/// <summary>option is the column counted from 1; B null matches a null or empty value.</summary>
		protected bool dlg_isMatchTypeB(object B, int option, object[,] objx, int lIdx)	{
			object v	= objx[lIdx, option - 1];
			if (B == null)	return (v == null) || (v is string && ((string)v).Length == 0);
			return B.Equals(v);
		}
		protected bool dlg_isUpperRange(object u0, object u1, object[,] objx, int lIdx)	{
			// the stored row holds u0-u1
			return (uint)u0 >= (uint)objx[lIdx, 0] && (uint)u1 <= (uint)objx[lIdx, 1];
		}
		protected bool dlg_isLowerRange(object u0, object u1, object[,] objx, int lIdx)	{
			// u0-u1 holds the stored row
			return (uint)u0 <= (uint)objx[lIdx, 0] && (uint)u1 >= (uint)objx[lIdx, 1];
		}
		protected bool dlg_isRelatingRange(object u0, object u1, object[,] objx, int lIdx)	{
			// overlapping
			return (uint)objx[lIdx, 0] <= (uint)u1 && (uint)objx[lIdx, 1] >= (uint)u0;
		}
		protected bool dlg_isIncludes(uint regFlag, object[,] objx, ref int lIdx, params object[] keys)	{
			uint	ui	= (uint)keys[0];
			for (int i = lIdx + 1; i < _membNum; i++)	{
				if ((regFlag & (1u << i)) == 0)	continue;
				if (ui >= (uint)objx[i, 0] && ui <= (uint)objx[i, 1])	{
					lIdx	= i;
					return true;
				}
			}
			return false;
		}
		/// <summary>keys: Ip0, Ip1.</summary>
		protected bool dlg_findSameRange(uint regFlag, object[,] objx, ref int lIdx, params object[] keys)	{
			for (int i = lIdx + 1; i < _membNum; i++)	{
				if ((regFlag & (1u << i)) == 0)	continue;
				if (dlg_isMatchByTwoObjs(keys[0], keys[1], objx, i))	{
					lIdx	= i;
					return true;
				}
			}
			return false;
		}
		/// <summary>Line: "Ip0-Ip1" (or "Ip") + apd + NetName.</summary>
		protected bool dlg_writeToFile(KjLog kjw, string apd, object[,] objx, int[] tIdxs, int lIdx)	{
			try	{
				NetInfo	ni	= toNetInfo(objx[lIdx, 0], objx[lIdx, 1], objx[lIdx, 2], objx[lIdx, 3]);
				if (_writeAttrib != 0 && ni.Attrib != _writeAttrib)	return true;
				kjw.writeText_one(ni.netRangeString("-") + apd + ni.NetName);
			}	catch	{
				return false;
			}
			return true;
		}

		private static NetInfo	toNetInfo(object ip0, object ip1, object name, object attrib)	{
			return new NetInfo((uint)ip0, (uint)ip1, name as string, (attrib == null) ? 0 : (int)attrib);
		}
		private static NetInfo	toNetInfo(object[] o)	{
			if (o == null)	return null;
			return toNetInfo(o[0], o[1], o[2], o[3]);
		}
		private static object[]	toRow(NetInfo ni)	{
			return new object[] { ni.Ip0, ni.Ip1, ni.NetName, ni.Attrib };
		}
		private void	logAdd(string head, int tIdx, NetInfo ni)	{
			if (_logAdds && Log != null)	Log.wLog("[IpRangeDB]" + head + "[tIdx=" + tIdx + "] " + ni.netRangeString("-") + " " + ni.NetName + " attrib=" + ni.Attrib);
		}

		//////////////////////////////////////////////////////////////////////
		// registry names (whole regions, not a holder)
		private static readonly string[]	_nicNames	= { "IANA", "ARIN", "RIPE", "APNIC", "LACNIC", "AFRINIC", "JPNIC", "KRNIC", "TWNIC", "CNNIC", "IDNIC", "VNNIC", "IRINN" };

		/// <summary>true when netName is (or starts with) the name of an Internet registry.</summary>
		public static bool	isNICname(string netName)	{
			if (KjString.isNOZLS(netName))	return false;
			string	n	= netName.Trim().ToUpperInvariant();
			foreach (string nic in _nicNames)	{
				if (n == nic || n.StartsWith(nic + "-") || n.StartsWith(nic + " "))	return true;
			}
			return false;
		}

		//////////////////////////////////////////////////////////////////////
		// adding
		/// <summary>Adds without looking at the stored ranges. NullIndex for a bad range.</summary>
		public int	addNetRangeDirect_nM(NetInfo ni)	{
			if (ni == null || ni.isError)	return NullIndex;
			int	tIdx	= put_nM(toRow(ni));
			logAdd("[addNetRangeDirect]", tIdx, ni);
			return tIdx;
		}
		public int	addNetRangeDirect_wM(NetInfo ni)	{
			mLock();
			int	tIdx	= addNetRangeDirect_nM(ni);
			mUnlock();
			return tIdx;
		}
		/// <summary>Adds under the given number (to keep two tables in step).</summary>
		public bool	addNetRangeDirectNs_nM(int tIdx, NetInfo ni)	{
			if (ni == null || ni.isError || tIdx == NullIndex)	return false;
			logAdd("[addNetRangeDirectNs]", tIdx, ni);
			return putNS_nM(tIdx, toRow(ni));
		}
		/// <summary>
		/// Adds a range; a stored range equal to it is replaced in place and keeps its number.
		/// isLowerRange: the ranges inside the new one are deleted first.
		/// </summary>
		public int	addNetRange_wM(NetInfo ni, bool isLowerRange)	{
			if (ni == null || ni.isError)	return NullIndex;
			mLock();
			int	tIdx	= getIndexByNetRange_nM(ni);
			if (tIdx != NullIndex)	{
				replace_nM(tIdx, toRow(ni));
			}	else	{
				if (isLowerRange)	deleteALL_ifLowerRange_nM(ni.Ip0, ni.Ip1);
				tIdx	= put_nM(toRow(ni));
			}
			mUnlock();
			logAdd("[addNetRange]", tIdx, ni);
			return tIdx;
		}
		/// <summary>
		/// Reads "range{delim}NetName" lines. A name listed in allowList is registered as allowed.
		/// Returns the count registered.
		/// </summary>
		public int	registByCode_wM(byte[] data, int len, byte[] delim, int delimLen, int attrib, StringUtil allowList)	{
			if (data == null || len <= 0)	return 0;
			string	text	= Encoding.UTF8.GetString(data, 0, Math.Min(len, data.Length));
			string	dlm		= Encoding.ASCII.GetString(delim, 0, delimLen);
			int		cnt		= 0;
			mLock();
			foreach (string line0 in text.Split('\n'))	{
				string	line	= line0.Trim();
				if (line.Length == 0)	continue;
				int		p		= line.IndexOf(dlm, StringComparison.Ordinal);
				string	range	= (p < 0) ? line : line.Substring(0, p).Trim();
				string	name	= (p < 0) ? null : line.Substring(p + dlm.Length).Trim();
				int		att		= attrib;
				if (allowList != null && KjString.notNOZLS(name) && allowList.getPageIndex2(name) != null)	att	= ATTRIB_ALLOWED;
				NetInfo	ni		= new NetInfo(range, name, att);
				if (ni.isError || getIndexByNetRange_nM(ni) != NullIndex)	continue;
				if (addNetRangeDirect_nM(ni) != NullIndex)	cnt++;
			}
			mUnlock();
			return cnt;
		}

		//////////////////////////////////////////////////////////////////////
		// lookup
		/// <summary>Number of the stored range equal to ni, or NullIndex.</summary>
		public int	getIndexByNetRange_nM(NetInfo ni)	{
			if (ni == null)	return NullIndex;
			return findIndex1st_nM(ni.Ip0, ni.Ip1);
		}
		public NetInfo	getInfoByNetRange_wM(NetInfo ni, out int tIdx)	{
			mLock();
			tIdx	= getIndexByNetRange_nM(ni);
			NetInfo	rv	= (tIdx == NullIndex) ? null : getInfo_nM(tIdx);
			mUnlock();
			return rv;
		}
		public bool	isExistsSameRange_nM(NetInfo ni)	{
			return getIndexByNetRange_nM(ni) != NullIndex;
		}
		public bool	isExistsSameRange_wM(NetInfo ni)	{
			mLock();
			bool	rv	= isExistsSameRange_nM(ni);
			mUnlock();
			return rv;
		}
		/// <summary>
		/// Cursor search for the range equal to ni, from local slot lIdx of page (start with -1 and
		/// the table itself). Sets both to the hit and returns its number, or NullIndex.
		/// </summary>
		public int	getNextIndexByNetRange_nM(NetInfo ni, ref int lIdx, ref TripleObj page)	{
			if (ni == null || page == null)	return NullIndex;
			TripleObj	found;
			int	tIdx	= page.findIndex_nM(ref lIdx, out found, ni.Ip0, ni.Ip1);
			if (found != null)	page	= found;
			return tIdx;
		}
		public NetInfo	getInfo_nM(int tIdx)	{
			if (tIdx == NullIndex)	return null;
			return toNetInfo(getObj_nM(tIdx));
		}
		public NetInfo	getTopInfo_nM(bool deleteYes, out int tIdx)	{
			object[]	o	= null;
			tIdx	= getTop_nM(ref o, deleteYes);
			if (tIdx == NullIndex)	return null;
			return toNetInfo(o);
		}
		/// <summary>
		/// The narrowest stored range holding the whole of target. Returns its number (NullIndex
		/// when none) and its NetInfo.
		/// </summary>
		public int	getNarrowerRange(NetInfo target, out NetInfo found)	{
			found	= null;
			if (target == null || target.isError)	return NullIndex;
			int		bestIdx	= NullIndex;
			mLock();
			int[]	pos		= null;
			int		tIdx;
			object[]	o;
			while ((o = getNext_nM(ref pos, out tIdx)) != null)	{
				if (!dlg_isUpper(target, o))	continue;
				if (found == null || ((uint)o[1] - (uint)o[0]) < (found.Ip1 - found.Ip0))	{
					found	= toNetInfo(o);
					bestIdx	= tIdx;
				}
			}
			mUnlock();
			return bestIdx;
		}
		public int	getNarrowerRange(uint ip, out NetInfo found)	{
			return getNarrowerRange(new NetInfo(ip, null, 0), out found);
		}
		public int	getNarrowerRange(string ip, out NetInfo found)	{
			return getNarrowerRange(new NetInfo(ip, null, 0), out found);
		}
		private static bool	dlg_isUpper(NetInfo t, object[] o)	{
			return t.Ip0 >= (uint)o[0] && t.Ip1 <= (uint)o[1];
		}

		//////////////////////////////////////////////////////////////////////
		// collecting
		public IpRangeDB	collectByAttribute_wM(int attrib)	{
			IpRangeDB	rv	= new IpRangeDB(false);
			TripleObj	q	= rv;
			collect_byTypeB_wM(ref q, attrib, 4);
			return rv;
		}
		/// <summary>Stored ranges holding netInfo; tIdx is the narrowest of them.</summary>
		public IpRangeDB	collectUpperRange_wM(NetInfo netInfo, out int tIdx)	{
			IpRangeDB	rv	= new IpRangeDB(false);
			TripleObj	q	= rv;
			NetInfo		n;
			mLock();
			collectUpperRange_nM(netInfo.Ip0, netInfo.Ip1, ref q);
			tIdx	= getNarrowerRange(netInfo, out n);
			mUnlock();
			return rv;
		}
		/// <summary>Stored ranges inside netInfo; tIdx is the first of them.</summary>
		public IpRangeDB	collectLowerRange_wM(NetInfo netInfo, out int tIdx)	{
			IpRangeDB	rv	= new IpRangeDB(false);
			TripleObj	q	= rv;
			mLock();
			collectLowerRange_nM(netInfo.Ip0, netInfo.Ip1, ref q);
			mUnlock();
			object[]	o	= null;
			tIdx	= rv.getTop_nM(ref o, false);
			return rv;
		}

		//////////////////////////////////////////////////////////////////////
		// deleting, replacing
		public bool	deleteAllRanges_ifEquals_wM(NetInfo ni)	{
			if (ni == null || ni.isError)	return false;
			mLock();
			bool	found	= isExistsSameRange_nM(ni);
			if (found)	deleteALL_ifMatch_nM(ni.Ip0, ni.Ip1);
			mUnlock();
			return found;
		}
		/// <summary>Deletes every stored range that holds ni.</summary>
		public bool	deleteAllRanges_between_wM(NetInfo ni)	{
			if (ni == null || ni.isError)	return false;
			mLock();
			int	before	= Length;
			deleteALL_includeThis_nM(ni.Ip0, ni.Ip1, false);
			bool	rv	= Length < before;
			mUnlock();
			return rv;
		}
		public bool	replaceByIndex_nM(int tIdx, NetInfo ni)	{
			if (ni == null || ni.isError)	return false;
			return replace_nM(tIdx, toRow(ni));
		}
		public bool	replaceByIndex_wM(int tIdx, NetInfo ni)	{
			mLock();
			bool	rv	= replaceByIndex_nM(tIdx, ni);
			mUnlock();
			return rv;
		}
		/// <summary>Replaces local slot lIdx of page (as set by getNextIndexByNetRange_nM).</summary>
		public int	replace_nM(int lIdx, TripleObj page, NetInfo ni)	{
			if (page == null || ni == null)	return NullIndex;
			return page.replaceLocal_nM(lIdx, toRow(ni));
		}
		public bool	setAttribute_allowed_wM(int tIdx)	{
			return replaceOne_wM(tIdx, 3, ATTRIB_ALLOWED);
		}
		public bool	setAttribute_black_wM(int tIdx)	{
			return replaceOne_wM(tIdx, 3, ATTRIB_BLACK);
		}

		//////////////////////////////////////////////////////////////////////
		// saving
		private int	_writeAttrib	= 0;

		/// <summary>Writes the ranges with this attrib (0: all) as "range{delim}NetName" lines.</summary>
		public bool	writeToFile_wrap(string fname, string delim, int attrib)	{
			KjLog	w	= new KjLog(fname, true);
			if (!w.writeText_openAfresh("UTF-8", false))	return false;
			mLock();
			_writeAttrib	= attrib;
			writeToFile(w, delim);
			_writeAttrib	= 0;
			mUnlock();
			w.Close();
			return true;
		}
	}
}
