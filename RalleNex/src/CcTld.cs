/*
 * Maps IP addresses to country-code TLD strings using an IpRangeDB of address ranges, and maps
 * those codes to display names read from a second text file. Every lookup first calls
 * load_ccTldList(false), so the range table is built from the cache file on first use and then
 * reused. update_ccTldList merges rows from another IpRangeDB into the table, and save_ccTldList
 * writes the table back through the dlg_writeToFile delegate. read_delegatedSource builds a fresh
 * table from a '|' separated listing and joins adjacent ranges that carry the same code. Both
 * tables guard their contents with mLock/mUnlock, and the range load is also serialized by locking
 * on this instance.
 */
using System;
using TorveNix;

namespace RalleNex
{
	public class CcTld
	{
        /// <summary>
        /// Stays null until the first load; each row is an object[] with the range start at index
        /// 0, the range end at index 1 and the code string at index 2, the layout that get_ccTLD
        /// and dlg_writeToFile read.
        /// </summary>
        private IpRangeDB _ccTLD=null;
        private DbgLog _log=null;
        /// <summary>
        /// Read by _load_ccTldList and overwritten by save_ccTldList, which first keeps the
        /// previous file under the same name plus ".bak".
        /// </summary>
        private string _cacheFile=null;
        private string _ccTldFile=null;

		public CcTld(DbgLog log, string cacheFile, string ccTldFile)
		{
            _log=log;
            _cacheFile=cacheFile;
            _ccTldFile=ccTldFile;
		}
        public void set_log(DbgLog log)
        {
            _log=log;
        }
        private void log(string str)
        {
            if (_log==null) {return;}
            _log.wLog("[ccTld]"+str);
        }
        private void eLog(string str, Exception ex)
        {
            if (_log==null) {return;}
            _log.wLog("[!][ccTld]"+str);
            if (ex!=null) {
                _log.wLog(" Exception Inf:"+ex.ToString() );
            }
        }

        /// <summary>
        /// Returns true only when a load actually ran, so callers can log the first load.
        /// </summary>
        public bool load_ccTldList(bool force)
        {
            lock(this) {
                return _load_ccTldList(force);
            }
        }
        private bool _load_ccTldList(bool force)
        {
            string ml="[_load_ccTldList]";
            // Without force an existing table is kept, so the file is read once per instance
            // unless a reload is forced.
            if (force==false && _ccTLD!=null) {
                return false;
            }
            log(ml+" Loading ccTLD list...");
            // The new table replaces the old one before reading, so a forced reload drops rows
            // added by update_ccTldList that were not saved.
            _ccTLD=new IpRangeDB(false);
            string line;
            int ndx;

            KjLog f1=new KjLog(_cacheFile, false);
            f1.readText_open("UTF-8");
            _ccTLD.mLock();
            // Each line holds a start, an end and a code separated by spaces or tabs, the form
            // that dlg_writeToFile writes.
            while((line=f1.ReadLine()) != null) {
                KjString fh=new KjString(line);
                StringUtil su=fh.split(" \t",256,true,false);
                // The loop body runs at most once per line and every path ends in break: a line
                // that does not split, or whose range does not parse, is skipped without logging,
                // and a line that fails to register is logged.
                for (;su!=null;) {
                    uint[] NR=NetInfo.toNetRange(su[0] , su[1] );
                    if (NR==null) {break;}
                    NetInfo nIfo=new NetInfo(NR[0], NR[1], su[2], 0);
                    ndx=_ccTLD.addNetRangeDirect_nM(nIfo);
                    if (ndx!=_ccTLD.NullIndex) {break;}
                    eLog(ml+" RegistingError: "+line, null);
                    break;
                }
            }
            _ccTLD.mUnlock();
            f1.Close();
            log(ml+" ccTLD list is LOADED. count="+_ccTLD.Length);
            return true;
        }
		/// <summary>
		/// Returns column 2 of the first range that contains ip, or null when no range matches or
		/// no row comes back.
		/// </summary>
		public string get_ccTLD(uint ip)
        {
            string ml="[get_ccTLD]["+ip+"]";
            if (load_ccTldList(false)) {
                log(ml+" ccTLD IP-range data is Loaded.");
            }
	        int ndx=_ccTLD.getIndex1st_Inc_wM(ip);
            if (ndx==_ccTLD.NullIndex) {return null;}
            object[] o1=_ccTLD.getObj_wM(ndx);
            if (o1==null) {return null;}
            return o1[2] as string;
		}
        public string get_ccTLD(string ip)
        {
            string ml="[get_ccTLD]["+ip+"]";
            if (load_ccTldList(false)) {
                log(ml+" ccTLD IP-range data is Loaded.");
            }
            // af reports the parsed form: 1 searches with the single word a45[0], as the uint
            // overload does; 2 searches with the pair a45[0], a45[1], and the row comes back in
            // qq; any other af returns null.
            int af;
            uint [] a45=TorveNix.TripleUint.dotStringToUint(ip, out af);
            if (a45==null) {return null;}
            int ndx;

            object [] o1;
            if (af==1) {
	            ndx=_ccTLD.getIndex1st_Inc_wM(a45[0]);
                if (ndx==_ccTLD.NullIndex) {return null;}
                o1=_ccTLD.getObj_wM(ndx);
                if (o1==null) {return null;}
                return (string)o1[2];
            }
            if (af==2) {
                object [] qq=null;
                ndx=_ccTLD.getIndex_upperRange_wM(a45[0], a45[1], ref qq);
                if (ndx==_ccTLD.NullIndex) {return null;}
                if (qq==null) {return null;}
                return (string)qq[2];
            }
            return null;
        }
		/// <summary>
		/// Always returns a non-null string: "** " when the address has no code, the code plus a
		/// space when no name is known, and otherwise the code followed by the name in parentheses.
		/// </summary>
		public string get_ccTLDname(string ip)
		{
            string ml="[get_ccTLDname]";
			string ret=get_ccTLD(ip);
			if (ret==null) {
                eLog(ml+" get_ccTLD("+ip+") returned null", null);
				return "** ";
			}			
			string name2=get_ccTLDinfo(ret, null);
			if (name2==null) {
				return ret+" ";
            } else {
				return ret+" ("+name2+")" ;
			}
		}
        /************************************************************************************/
        private TorveNix.SSSutil _ccTLDname=new TorveNix.SSSutil();
        /// <summary>
        /// Null or empty codes return def without loading names; the code is upper-cased because
        /// load_ccTldName stores its keys upper-cased.
        /// </summary>
        public string get_ccTLDinfo(string ccTld, string def)
        {
            if (KjString.isNOZLS(ccTld)) {return def;}
            ccTld=ccTld.ToUpper();
            load_ccTldName();
            return _ccTLDname.getV1_nMssC(ccTld, def);
        }
        /// <summary>
        /// A non-empty table counts as loaded; the whole read runs under the table's lock, so
        /// concurrent callers wait instead of seeing a partial table. If the file yields no
        /// entries, every call reads it again.
        /// </summary>
        private void load_ccTldName()
        {
            string ml="[load_ccTldName]";
            _ccTLDname.mLock();
            if (_ccTLDname.Length>0) {
                _ccTLDname.mUnlock();
                return;
            }
            log(ml+" Loading ccTLDname list...");
            string line;

            KjLog f1=new KjLog(_ccTldFile, false);
            f1.readText_open("UTF-8");
            for (;;) {
                line=f1.ReadLine();
                if (line==null) {break;}
                KjString fh=new KjString(line);
                fh.Trim(null, ' ','\t','\u3000');
                // Runs at most once: only trimmed lines starting with '.' are used. The text
                // before the first '-', with dots and blanks trimmed, is the code and the text
                // after it is the name; a line with an empty code or name is skipped.
                while (fh[0]=='.') {
                    if (fh.Divide("-",null)==false) {break;}
                    KjString ccTLD=new KjString(fh.DivFormer);
                    ccTLD.Trim(null, ' ','\t','\u3000' ,'.');
                    if (ccTLD.NOZLS) {break;}
                    ccTLD.ToUpper();
                    fh.useLatter();
                    fh.Trim(null, ' ','\t','\u3000');
                    if (fh.NOZLS) {break;}
                    _ccTLDname.put_nM(ccTLD.String, fh.String, null);
                    break;
                }
            }
            f1.Close();
            _ccTLDname.mUnlock();
            log(ml+" ccTLDname list is LOADED");
        }
        public TorveNix.SSSutil dup_ccTLDnameList()
        {
            // Ensures the names are loaded before the table is duplicated.
            load_ccTldName();
            TorveNix.SSSutil ret=_ccTLDname.duplicate();
            return ret;
        }
        /*****************************************************************/
        public int update_ccTldList(ref IpRangeDB info)
        {
            // ccTLDリストをinfoの内容に更新
            // 書き加えられた項目の数を返す

            string ml="[update_ccTldList]";

            string dbg1;
            object [] val=null;
            int ndx;
            int updated=0;
            // Ensures _ccTLD exists before it is locked; a null info then returns 0 with nothing
            // changed.
            load_ccTldList(false);
            if (info==null) {return 0;}
            _ccTLD.mLock();//<<< ccTLD==DBのlock
            // Each pass takes the top row of info through getTop_nM(ref val, true) and stops when
            // it gets NullIndex or no row; val has the same start, end and code layout as _ccTLD
            // rows.
            for (;;) {
                val=null;
                ndx=info.getTop_nM(ref val, true);
                if (ndx==info.NullIndex || val==null) {break;}
                int ndx2=-1;
                object [] qq=null;
                try {
                    // The _nM form is used because this method already holds the lock; an
                    // exception is logged with the values and ends the whole merge, and the lock
                    // is still released after the loop.
                    ndx2=_ccTLD.getIndex_upperRange_nM(val[0], val[1], ref qq);
                } catch(Exception ex) {
                    dbg1=" val[0]="+((uint)val[0])+"\r\n val[1]="+((uint)val[1])+"\r\n val.Length="+val.Length;
                    eLog(ml+dbg1, ex);
                    break;
                }
                uint val0=(uint)val[0], val1=(uint)val[1];
                // Only logs when the incoming range covers one fixed address; the merge does not
                // depend on it.
                if (val0 <= 2685861888 && 2685861888 <= val1) {
                    log( ml+" デバック対象(160.23.0.0)の発見  "+val0+"～"+val1);
                }
                // Runs once: an equal code leaves the row alone and is not counted, while a
                // different or unreadable code replaces the row at ndx2 with val and counts it.
                while (ndx2>=0) {
                    string ccTld2=null;
                    try {ccTld2=(string)qq[2];} catch{}
                    if (ccTld2!=null && ccTld2.Equals((string)val[2]) ) {
                        log( ml+" 更新不要 "+((uint)val[0])+"～"+((uint)val[1]) +" ccTLD="+((string)val[2])+",  既存情報:"+((uint)qq[0])+"～"+((uint)qq[1]));
                        break;//!! replace is not needed in this case !!
                    } else {
                        log("[update_ccTldList] 置換 "+((uint)val[0])+"～"+((uint)val[1]) +" ccTLD="+((string)val[2]) );
                        _ccTLD.replace_nM(ndx2, val);
                        updated++;
                        break;
                    }
                }//while
                // With no match, the ranges that deleteALL_relating_nM finds for val's span are
                // removed first, then val is inserted and counted.
                if (ndx2<0) {
                    _ccTLD.deleteALL_relating_nM(val[0],val[1]);
                    log("[update_ccTldList] 新規追加 "+((uint)val[0])+"～"+((uint)val[1]) +" ccTLD="+((string)val[2]) );
                    _ccTLD.put_nM(val);
                    updated++;
                }
            }//for
            _ccTLD.mUnlock();//<<<
            return updated;
        }
        /// <summary>
        /// Returns null and writes nothing when no table was loaded; otherwise it returns the cache
        /// path after writing every row through dlg_writeToFile, which it installs as _mDLG2.
        /// </summary>
        public string save_ccTldList()
        {
            string ml="[save_ccTldList]";
            if (_ccTLD==null) {return null;}
            log(ml+" Let\'s Save ccTLD list to \""+_cacheFile+"\"");
            _ccTLD.mLock();//<<<
            string res=KjFile.Rename(_cacheFile, _cacheFile+".bak", true);
            _ccTLD._mDLG2=new TripleObj.writeToFile_DLG(dlg_writeToFile);
            KjLog wf=new KjLog(_cacheFile, true);
            wf.writeText_openAfresh("UTF-8",false);
            _ccTLD.writeToFile(wf, null);
            _ccTLD.mUnlock();//<<<
            wf.Close();
            log(ml+" ccTLD list is SAVED in \""+_cacheFile+"\"");
            return _cacheFile;
        }
        /// <summary>
        /// Writes row lIdx as dotted start, dotted end and code; a cast failure is logged and false
        /// is returned to writeToFile.
        /// </summary>
        private bool dlg_writeToFile(KjLog kjw, string apd, object [,]objx, int [] tIdxs, int lIdx)
        {
            try {
                string ip0=TorveNix.TripleUint.toDotString( (uint)objx[lIdx,0]);
                string ip1=TorveNix.TripleUint.toDotString( (uint)objx[lIdx,1]);
                string sv2=(string)objx[lIdx,2];
                kjw.writeText_one( ip0+" "+ip1+"  "+sv2);
            } catch (Exception e) {
                eLog("[dlg_writeToFile] DLG excep!", e);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Reads '|' separated lines, using field 1 as the code, field 3 as the start address and
        /// field 4 as the address count. For example, start 16777216 with count 256 gives end
        /// 16777216+256-1 = 16777471. Returns null when the file cannot be opened or no range was
        /// registered.
        /// </summary>
        public IpRangeDB read_delegatedSource(string fname)
        {
            string ml="[read_delegatedSource]";
            int afp;
            string sline;

            int cnt=0;
            KjLog r2=new KjLog(fname,false);
            if (r2.readText_open("us-ascii")==false) {return null;}
            IpRangeDB w3=new IpRangeDB(false);
            while ((sline=r2.ReadLine())!=null) {
                // IndexOf<=0 also skips lines where "ipv4" is at position 0, not only lines
                // without it.
                if (sline.IndexOf("ipv4")<=0) {continue;}
                KjString s1=new KjString(sline);
                if (s1.isIncluding("allocated")==false) {continue;}

                StringUtil s0=s1.splitBy_chars(true,false,'|');
                if (s0==null) {continue;}
                uint [] ipv4=TorveNix.TripleUint.dotStringToUint(s0[3], out afp);
                if (afp!=1) {continue;}
                int n0=0;
                // A count that does not convert leaves n0 at 0, which makes the end one below the
                // start.
                KjString.convToInteger32(s0[4], ref n0);
                uint n1=(uint)n0;
                uint ip1=ipv4[0]+n1-1;
                NetInfo w4=new NetInfo(ipv4[0], ip1, s0[1], 0);
                if (w3.addNetRangeDirect_nM(w4)<0) { continue;}
                cnt++;
                continue;
            }
            r2.Close();
            if (cnt < 1) {return null;}
            log("[read_delegatedSource] Regist "+cnt+" items from "+fname);

            // For each of the first cnt indices, this looks up the range starting at end+1; if
            // both codes match, row i is deleted and that next row is replaced by one spanning
            // both. For example, 1000–1255 and 1256–1511 with one code become 1000–1511.
            for (int i=0;i<cnt;i++) {
                object [] v45=w3.getObj_nM(i);
                while (v45!=null) {
                    uint adrE0=(uint)v45[1]+1;
                    object [] v46=null;
                    int ndx=w3.getIndexAndMembers_byTypeA(adrE0, ref v46);
                    if (ndx==w3.NullIndex || v46==null) {break;}
                    string addr3=v45[2] as string;
                    string addr4=v46[2] as string;
                    if (addr3==null || addr4==null || addr3.Equals(addr4)==false) {break;}
                    w3.delete(i);
                    uint adrS0=(uint)v45[0];
                    uint adrS=(uint)v45[1];
                    uint adrE=(uint)v46[1];
                    NetInfo w1=new NetInfo(adrS0, adrE, addr3, 0);
                    if (w3.replaceByIndex_nM(ndx,w1)==false) {
                        log(ml+"登録失敗");
                        break;
                    }
                    break;
                }
            }
            // Recounted because merges removed rows.
            cnt=w3.count(0);
            log(ml+" "+cnt+" items at last.");
            return w3;
        }
	}
}
