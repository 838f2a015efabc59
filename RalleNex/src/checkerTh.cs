/*
 * Checks a list of IPv4 addresses against one DNS blocklist zone: the caller sets ipList and
 * server, calls checker, then reads isDone, isSpam and resultInf. For each address, isBlackListed
 * queries the reversed-octet name under server. A hit is added to the owning SpamChecker's
 * IpRangeList and passed to gTLDman.rangeInfoResolver, and only a -1 result records the address
 * with flag "1" and sets isSpam. Every other non-empty address is recorded with flag "0".
 */
using System;
using TorveNix;

namespace RalleNex
{
    public class checkerTh
    {
        protected StringUtil _ipList=null;
        protected TorveNix.SSSutil _result=null;
        protected string   _server=null;
        protected bool     _done=false;
        protected bool     _isSpam=false;
        protected DbgLog   _log=null;

        void log(string str)
        {
            if (_log==null) {return;}
            _log.wLog("[checkerTh]"+str);
        }
        void eLog(string str)
        {
            if (_log==null) {return;}
            _log.wLog("[!][checkerTh]"+str);
        }
        /// <summary>
        /// Takes the owner's log and keeps the owner for IpRangeList and gTLDman during checker.
        /// </summary>
        public checkerTh(SpamChecker mother)
        {
            _log=mother.Log;
            _mother=mother;
        }
        SpamChecker _mother=null;
        public StringUtil ipList
        {
            get{return _ipList;}
            set{_ipList=value;}
        }
        public string server
        {
            get{return _server;}
            set{_server=value;}
        }
        public bool isSpam
        {
            get{return _isSpam;}
        }
        public bool isDone
        {
            get {return _done;}
        }
        public TorveNix.SSSutil resultInf
        {
            get {return _result;}
        }
        /// <summary>
        /// ipList and server must be set first. _result is replaced on each call but _isSpam is
        /// never reset, and _done is set only after the whole loop has finished.
        /// </summary>
        public void checker()
        {
            string o1;
            _result=new TorveNix.SSSutil();
            for (int i=0;i<_ipList.Length;i++) {
            // Runs once per address: empty entries produce no record, and a listed address whose
            // resolver result is not -1 falls through to the same "0" record as an unlisted one.
            while(true) {
                string ip0=_ipList[i];
                if (KjString.isNOZLS(ip0)) {break;}
                if  ( isBlackListed(ip0, out o1) ) {
                    NetInfo nIfo=new NetInfo(ip0,null,2);
                    int ndx=_mother.IpRangeList.addNetRangeDirect_wM(nIfo);
                    bool reptd;
                    int r1=_mother.gTLDman.rangeInfoResolver(ndx, ip0, "b", out reptd);
                    if (r1==-1) {
                        _result.put_nM("1", ip0, _server, o1);
                        _isSpam=true;
                        break;
                    }
                }
                _result.put_nM("0", ip0, _server, o1);
                break;
            } } //while & for

            _done=true;
        }
        /********************************************************************/
        public bool isBlackListed(string ipAddress, out string info)
        {
            string ml="[isBlackListed]";
            System.Net.IPHostEntry ipDns=null;
            System.Net.IPAddress[] ipAddress0=null;
            info="";
            try {
                if ( KjString.isNOZLS(ipAddress) ) {
                    return false;
                }
                ipAddress=ipAddress.Trim(' ','\t','[',']');
                string []div=ipAddress.Split('.');
                // Anything that does not split into exactly four dot-separated parts is treated as
                // not listed.
                if (div==null || div.Length!=4) {
                    return false;
                }
                string rsvUri=div[3]+"."+div[2]+"."+div[1]+"."+div[0]+"."+_server;
                ipDns=System.Net.Dns.GetHostEntry(rsvUri);
            } catch (Exception e) {
                eLog(ml+" Dns.Resolve() exception."+e.ToString());
                return false;
            }
            try{
                ipAddress0=ipDns.AddressList;
                string hostName=ipDns.HostName;
                if (ipAddress0==null || ipAddress0.Length<1) {
                    return false;
                }
                log(ml+" \""+ipAddress+"\" Code=\""+ipAddress0[0].ToString()+"\"");
                info=ipAddress0[0].ToString();
            }catch(Exception e) {
                eLog(ml+e.ToString());
                return false;
            }
            return true;
        }
    }
}
