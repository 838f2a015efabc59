using System;
using TorveNix;

namespace AntiAdAmz
{
/// <summary>
/// Amazon affiliate-ID swap (AIS): the associate tag in an Amazon link is replaced by AIS_ID,
/// the dummy ID chosen by the user (config "AIS.Id.amazon").
/// </summary>
public class AntiAdAmazon
{
	public static string AIS_ID_Default = "dummy-22";
	public static MonitoredString AIS_ID = new MonitoredString( null );

	/// <summary>
	/// Rewrites the tag of an Amazon link, in the query ("tag=") or in the path after the ASIN
	/// ("/ASIN/{asin}/{tag}"). Returns OK_PREFIX + the new URL, or NG_PREFIX + the reason.
	/// </summary>
	public static string affIdSwap_amz( ref string fullUrl )
	{
		if( KjString.isNOZLS( fullUrl ) )
		{
			return KjString.NG_PREFIX + " url is NOZLS";
		}
		string id = AIS_ID.Value;
		if( KjString.isNOZLS( id ) )
		{
			return KjString.NG_PREFIX + " AIS_ID is NOZLS";
		}
		int hostEnd = fullUrl.IndexOf( '/', fullUrl.IndexOf( "//", StringComparison.Ordinal ) + 2 );
		string host = ( hostEnd < 0 ) ? fullUrl : fullUrl.Substring( 0, hostEnd );
		if( host.IndexOf( ".amazon.", StringComparison.OrdinalIgnoreCase ) < 0 )
		{
			return KjString.NG_PREFIX + " not amazon";
		}
		int q = fullUrl.IndexOf( '?' );
		if( q > 0 )
		{
			int p = fullUrl.IndexOf( "?tag=", q, StringComparison.OrdinalIgnoreCase );
			if( p < 0 ) p = fullUrl.IndexOf( "&tag=", q, StringComparison.OrdinalIgnoreCase );
			if( p > 0 )
			{
				p += 5;
				int e = fullUrl.IndexOf( '&', p );
				if( e < 0 ) e = fullUrl.Length;
				fullUrl = fullUrl.Substring( 0, p ) + id + fullUrl.Substring( e );
				return KjString.OK_PREFIX + fullUrl;
			}
		}
		int a = fullUrl.IndexOf( "/ASIN/", StringComparison.OrdinalIgnoreCase );
		if( a > 0 )
		{
			int s = fullUrl.IndexOf( '/', a + 6 );
			int end = ( q > 0 ) ? q : fullUrl.Length;
			if( s > 0 && s + 1 < end )
			{
				int e = fullUrl.IndexOf( '/', s + 1 );
				if( e < 0 || e > end ) e = end;
				fullUrl = fullUrl.Substring( 0, s + 1 ) + id + fullUrl.Substring( e );
				return KjString.OK_PREFIX + fullUrl;
			}
		}
		return KjString.NG_PREFIX + " no affiliate id";
	}
}
}
