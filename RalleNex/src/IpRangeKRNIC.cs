/*
 * Pulls an IP range and a network name out of the text of a lookup reply page. When the page has
 * no IPv4 line, it makes up a /26 range around the queried address instead. analysePage returns
 * both values as a two-element array. Logging goes through the optional DbgLog given by set_log,
 * and log and eLog do nothing until one is set.
 */
using System;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Threading;

using TorveNix;
using KjTcpIp;

namespace RalleNex
{
	public class IpRangeKRNIC
	{
		private DbgLog				_log	= null;
		private ProxySet			_PROXY	= null;
		private string				_ip		= null;

		private Thread				_th		= null;
		public MonitoredString		ipRange		= new MonitoredString( null );
		public MonitoredString		netName		= new MonitoredString( null );
		
		public IpRangeKRNIC( ProxySet proxy, string ip )
		{
			_PROXY	= proxy;

			_ip	= ip;
		}
		/// <summary>
		/// The finalizer and Dispose both abort _th only if it is set, and the empty catch keeps a
		/// failing Abort from escaping.
		/// </summary>
		~IpRangeKRNIC()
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

			_log.wLog( "[KRNIC]" + str );
		}
		public void eLog( string str, Exception ex )
		{
			if( _log == null )
			{
				return;
			}
			_log.wLog( "[!][KRNIC]" + str );
			if( ex != null )
			{
				_log.wLog( " Exception Inf:" + ex.ToString() );
			}
		}

		/// <summary>
		/// Returns { range, name }. The name defaults to "(Unknown)" and gets a trailing apostrophe
		/// when the range was made up, so callers can tell dummy data apart.
		/// </summary>
		private string[] analysePage( KjString body, string httpUrl )
		{
			string		pat;
			string[]	retVal	= new string[2];
			int			b1		= -1;
			string		netname	= "(Unknown)";
			bool		dummyIp	= false;	// NO Ip data, make dummy
			pat					= "\nipv4 address";
			string		strRange = null;
			int	p	= body.lastIndexOf_igC( -1, 0, pat );
			// The loop body runs at most once: it takes the text after the last match up to CR-LF
			// and trims spaces, tabs, colons and full-width spaces.
			while( p >= 0 )
			{
				b1	= p + pat.Length;
				log( "[analysePage_krnic] \"ipv4 address\" pos=" + p + " nextPos=" + b1 );
				strRange	= body.substringUntil( b1, "\r\n" );
				if( strRange == null ) break;		// can't find CR-LF
				strRange	= strRange.Trim( new char[]{' ', '\t', ':', '　' } );
				break;
			}
			// We cannot find IPv4 address in The page, try to make dummy address
			if( strRange == null )
			{
				uint[]	val	= TripleUint.dotStringToUint( _ip, out p );
				if( p != 1 )
				{
					eLog( "[analysePage] CANNOT analyze IP string, _ip=" + _ip, null );
					strRange	= _ip;
				}
				else
				{
					val[0]		= (val[0] & 0xffffffc0);
					strRange	= TripleUint.toDotString( val[0] ) + "-" + TripleUint.toDotString( val[0] | 63 );
					log( "[analysePage] Dummy IP range created from _ip=" + _ip + ", line=" + strRange );
					dummyIp		= true;
				}
			}
			// b1 stays -1 only when no IPv4 label was found. In that case the name comes from the
			// last "Service Name" line rather than a "network name" line searched after the label.
			if( b1 >= 0 )
			{
				p	= body.indexOf_igC( b1, "network name" );
				if( p > 0 )
				{
					int	q	= p + "network name".Length ;
					netname	= body.substringUntil( q, "\r\n", "(?)" );
					netname	= netname.Trim( new char[]{' ', '\t', ':', '　' } );
				}
				retVal[0]	= strRange;
				if( dummyIp )
				{
					netname += "'";
				}
				retVal[1]	= netname;
				return retVal;
			}
			pat				= "Service Name";
			p				= body.lastIndexOf_igC( -1, 0, pat );
			if( p > 0 )
			{
				int	q	= p + pat.Length ;
				netname	= body.substringUntil( q, "\r\n", "(?)"  );
				netname	= netname.Trim( new char[]{' ', '\t', ':', '　' } );
			}
			retVal[0]	= strRange;
			if( dummyIp )
			{
				netname += "'";
			}
			retVal[1]	= netname;
			return retVal;
		}
	}
}
