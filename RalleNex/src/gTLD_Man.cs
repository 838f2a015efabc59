/*
 * Resolves IP ranges for entries of the mother SpamChecker's IpRangeList on a background worker
 * started by the constructor. order() queues an index with an IP and a mode. The worker takes
 * queued entries one at a time and marks each index as taken. rangeInfoResolver then looks the IP
 * up through SpamChecker_gTLD and writes the resulting NetInfo back at that index with Attrib 1 or
 * -1. orderUnresolvedIp and listUpNoNameRange scan IpRangeList and feed matching entries to
 * order().
 */
using System;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Threading;

using TorveNix;
using KjTcpIp;

namespace RalleNex
{
	public class gTLD_Man
	{
		public delegate string		get_ccTLD( string ip );
		private ProxySet		_PROXY;
		private bool			_active	= true;
		private Thread			_th		= null;
		/// <summary>
		/// _OrderEntry holds pending lookups keyed by table index, each stored as { ip, mode }.
		/// _OrderDone records the indexes the worker has already taken, so both order() and the
		/// worker refuse repeats.
		/// </summary>
		private TripleStr		_OrderEntry	= new TripleStr( 0 );
		private StringUtil		_OrderDone	= new StringUtil( null, 0 );

		private SpamChecker		_mother		= null;
		
		private DbgLog			_log	= null;
		/// <summary>
		/// Must be assigned before the first order reaches rangeInfoResolver, which calls it with
		/// no null check.
		/// </summary>
		public get_ccTLD		_mDLG_get_ccTLD;

		
		public gTLD_Man( DbgLog log, ProxySet proxy, SpamChecker mother )
		{
			_log	= log;
			_PROXY	= proxy;
			_mother	= mother;
			try
			{
				// The worker begins polling as soon as the object is built. Because it is a
				// background thread, it does not keep the process alive.
				_th	= new Thread( new ThreadStart( thread ) );
				_th.IsBackground	= true;
				_th.Start();
			}
			catch{}
		}
		~gTLD_Man()
		{
			Dispose();
		}
		public void Dispose()
		{
			if( _th != null )
			{
				try{ _th.Abort();	}	catch{}
				_th	= null;
			}
		}
		public DbgLog get_log()
		{
			return _log;
		}
		public void set_log( DbgLog l )
		{
			_log	= l;
		}
		public void log( string str )
		{
			if( _log == null ) return;

			_log.wLog( "[gTLD Man]" + str );
		}
		public void eLog( string str, Exception ex )
		{
			if( _log == null )
			{
				return;
			}
			_log.wLog( "[!][gTLD Man]" + str );
			if( ex != null )
			{
				_log.wLog( " Exception Inf:" + ex.ToString() );
			}
		}
		private void thread()
		{
			string		s;
			s	= "[thread]";
			while( _active )
			{
				int	i;
				bool	onCache	= false;
				object[] p		= null;
				// The inner loop handles at most one order per pass, and an index already recorded
				// in _OrderDone is skipped.
				int ptr			= _OrderEntry.getTop_wM( ref p, true );
				while( p != null )
				{
					string	p_ip	= p[0] as string;
					string	mode	= p[1] as string;
					s			= "[thread][tIdx=" + ptr + "][" + p_ip + "][" + mode + "]";
					if( _OrderDone.getPageIndex( ptr ) != null )
					{
						log( s + " Already orderd" );
						break;
					}
					_OrderDone.putNS_wM( ptr, p_ip );
					rangeInfoResolver( ptr, p_ip, mode, out onCache );
					break;
				}
				// After a lookup served from cache, the next order is taken at once. Otherwise the
				// worker pauses about 2 seconds (10 × 200 ms), checking _active between sleeps.
				if( ! onCache )
				{
					for( i = 0 ; i < 10 ; i ++ )
					{
						Thread.Sleep( 200 );
						if( ! _active ) break;
					}
				}
			}
		}
		/// <summary>
		/// Returns 0 when the access fails, when the result starts with "NG:", or when the range
		/// cannot be converted for ip. Otherwise it stores the NetInfo in IpRangeList at tIdx and
		/// returns the Attrib it set.
		/// </summary>
		public int rangeInfoResolver( int tIdx, string ip, string mode, out bool onCache )
		{
			string			s	= "[rangeInfoResolver][" + ip + "][" + mode + "]";
			onCache				= false;
			string	ccTLD		= _mDLG_get_ccTLD( ip );
			log( s + " Got ccTLD=" + ccTLD );
			SpamChecker_gTLD	gTLD	= new SpamChecker_gTLD( ip, ccTLD, _PROXY );
			gTLD.Log			= _log;
			log( s + " Let's gTLD_access()..." );
			if( ! gTLD.gTLD_access() )
			{
				eLog( s + " ? gTLD_access()", null );
				gTLD.Dispose();
				return 0;
			}
			
			// Polls every 50 ms until the lookup fills ipRange, with no time limit.
			while( ( gTLD.ipRange.Value == null )
			){
				Thread.Sleep( 50 );
			}
			onCache	= gTLD.onCache;
			log( s + " Got ipResult : " + gTLD.ipRange.Value + " onCashe=" + onCache );
			if( gTLD.ipRange.Value.StartsWith( "NG:" ) )
			{
				gTLD.Dispose();
				return 0;
			}
			NetInfo		n	= new NetInfo( gTLD.ipRange.Value, gTLD.netName.Value, 0 );
			NetInfo		n2	= n.convertNetRange( ip );
			if( n2 == null ) return 0;

			// Mode "b" marks the range 1 only if its network name is in AllowNetList, and -1
			// otherwise. Any other mode, including null, marks it 1.
			if( mode == "b" )
			{
				if( _mother.AllowNetList.getPageIndex2( gTLD.netName.Value ) != null )
				{
					n2.Attrib	= 1;
					_mother.IpRangeList.replaceByIndex_wM( tIdx, n2 );
					log( s + " Add AllowIpList \"" + gTLD.netName.Value + "\" Range=" + gTLD.ipRange.Value + " adminKey=" + gTLD.adminKey.Value );
					gTLD.Dispose();
					return 1;
				}
				n2.Attrib	= -1;
				_mother.IpRangeList.replaceByIndex_wM( tIdx, n2 );
				gTLD.Dispose();
				return -1;
			}
			n2.Attrib	= 1;
			_mother.IpRangeList.replaceByIndex_wM( tIdx, n2 );
			gTLD.Dispose();
			return 1;
		}
		public bool order( int tIdx, string ip_str, char mode )
		{
			string		s	= "[order][tIdx=" + tIdx + "][mode=" + mode + "]";
			// Duplicates are checked first in _OrderDone without the lock. The _OrderEntry check
			// and the add then happen within one lock hold, so two concurrent calls cannot queue
			// the same index.
			if( KjString.notNOZLS( _OrderDone.getString_wM( tIdx ) ) )
			{
				log( s + " " + ip_str + " is already ordered. (_OrderDone)" );
				return false;
			}
			_OrderEntry.mLock();
			if( _OrderEntry.getPageIndex_nM( tIdx ) != null )
			{
				_OrderEntry.mUnlock();
				log( s + " Already ordered. (_OrderEntry)" );
				return false;
			}
			// Mode characters other than 'a' and 'b' queue a null mode, which rangeInfoResolver
			// treats like "a".
			string	m	= null;
			if( mode == 'a' ) m	= "a";
			if( mode == 'b' ) m	= "b";
			_OrderEntry.addNS_nM( tIdx, new string[]{ ip_str, m } );
			_OrderEntry.mUnlock();
			log( s + " Ordered" );
			return true;
		}
		/// <summary>
		/// Entries with attribute 2 are queued in mode 'b', and entries with attribute 3 in mode
		/// 'a'.
		/// </summary>
		public void orderUnresolvedIp()
		{
			_orderUnresolvedIp( 2 );
			_orderUnresolvedIp( 3 );
		}
		private int _orderUnresolvedIp( int attrib )
		{
			string		s, head;
			int			retVal	= 0;
			head	= "[listUpUnresolvedIp][attrib=" + attrib + "]";
			IpRangeDB	q		= _mother.IpRangeList.collectByAttribute_wM( attrib );
			if( q.Length < 1 )
			{
				log( head + " OK, No unresolved Ip" );
				return 0;
			}
			log( head + " Unresolved Ip count=" + q.Length );
			while( true )
			{
				object[]	p		= null;
				// Drains q. An entry whose first field is not a nonzero uint is skipped, and the
				// count covers only the orders that order() accepted.
				int		ptr		= q.getTop_nM( ref p, true );
				if( ( ptr == q.NullIndex ) || ( p == null ) ) break;
				uint	ip		= 0;
				try
				{
					ip			= (uint)p[0];
				}catch{}
				if( ip != 0 )
				{
					s			= TripleUint.toDotString( ip );
					log( head + " Got " + s + " from " + ip.ToString( "X" ) + ", order() this." );
					char		md	= '?';
					if( attrib == 2 ) md	= 'b';
					if( attrib == 3 ) md	= 'a';
					if( order( ptr, s, md ) ) retVal ++;
				}
			}
			return retVal;
		}
		private IpRangeDB _listUpNoNameRange()
		{
			string		head	= "[_listUpNoNameRange]";
			IpRangeDB	retval	= new IpRangeDB( false );
			TripleObj	q		= retval;
			// Keeps the entries that collect_byTypeB_wM returns for null and 3. It then deletes
			// those whose attribute (field 3) is 2 or 3, the ones _orderUnresolvedIp collects.
			_mother.IpRangeList.collect_byTypeB_wM( ref q, null, 3 );
			if( retval.Length < 1 )
			{
				log( head + " No Nameless ip range." );
				return retval;
			}
			log( head + " NoName Ip/NetRange count=" + retval.Length );
			int[]		ptr		= null;
			while( true )
			{
				object[]	obj	= retval.getNextObj_nM( ref ptr );
				if( obj == null ) break;
				int	attrib	= (int)obj[3];
				switch( attrib )
				{
					case	2:
					case	3:
						retval.delete( ptr );
						break;
					default:
						break;
				}
			}
			log( head + " NoName NetRange count=" + retval.Length );
			return retval;
		}
		public int listUpNoNameRange()
		{
			int			retVal	= 0;
			IpRangeDB	items	= _listUpNoNameRange();
			if( items.Length < 1 ) return 0;
			while( true )
			{
				object[]	p	= null;
				int			ptr	= items.getTop_nM( ref p, true );
				if( ( ptr == items.NullIndex ) || ( p == null ) ) break;
				uint	ip	= 0;
				try
				{
					ip			= (uint)p[0];
				}catch{}
				if( ip != 0 )
				{
					string	q	= TripleUint.toDotString( ip );
					int		att	= (int)p[3];
					char	md	= '?';
					// Attribute -1 maps to mode 'b', 1 to 'a', and anything else to '?'. Unlike
					// _orderUnresolvedIp, the count also includes entries that order() rejects as
					// duplicates.
					if( att == -1 ) md	= 'b';
					if( att ==  1 ) md	= 'a';
					log( "[orderInqNoNameRange][" + md + "] Got " + q + "(" + (string)p[2] + ") from " + ip.ToString( "X" ) + ", order() this." );
					order( ptr, q, md );
					retVal ++;
				}
			}
			return retVal;
		}
	}
}
