/*
 * Caches resolved IPv4 endpoints for up to 32 host and port pairs in three parallel static arrays
 * used as a ring. A lookup scans the filled slots under the lock. A miss resolves through
 * get_ipEndpointIpv4 and stores the result at _nextIndex.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.Collections;  // ArrayList



//---------------------------
//   Program Start
//---------------------------

namespace BelvaVel
{
	//============================
	//
	// IPアドレス+ポート番号のリストを作る
	//
	//============================
	public class ipEndPointList
	{
		private const int _maxLenth = 32;

		//---
		public static IPEndPoint get_endPoint(string hostname, int port, ref string errorInfo)
		{
			try
			{
				int i;

				lock (_locker)
				{
					for (i = 0; i < _count; i++)
					{
						// Host names compare ordinally and case-sensitively, so differently cased
						// names get separate slots.
						if (_hostname[i].Equals(hostname, StringComparison.Ordinal)
							&& _hostport[i] == port)
						{
							return _endpoint[i];
						}
					}
				}
				//---------

				IPEndPoint r_ep = KjTcpIp.TcpUdpStat.get_ipEndpointIpv4(hostname, port, ref errorInfo);
				// Failed resolutions are not cached and are retried on every call.
				if (r_ep == null) return null;

				lock (_locker)
				{
					// The arrays are created on the first successful miss. Until then _count is 0
					// and the scan above does nothing.
					if (_endpoint == null)
					{
						_endpoint = new IPEndPoint[_maxLenth];
						_hostname = new string[_maxLenth];
						_hostport = new int[_maxLenth];
						_count = 0;
						_nextIndex = 0;
					}

					_endpoint[_nextIndex] = r_ep;
					_hostname[_nextIndex] = hostname;
					_hostport[_nextIndex] = port;

					_nextIndex++;
					// After 32 stores _nextIndex wraps to 0 while _count stays at 32, so the 33rd
					// entry overwrites slot 0.
					if (_nextIndex >= _endpoint.Length) _nextIndex = 0;

					if (_count < _endpoint.Length) _count++;
				}

				return r_ep;
			}
			catch (Exception ex)
			{
				errorInfo = TorveNix.KjString.NG_PREFIX + "EX:" + ex.ToString();
			}

			return null;
		}

		//----------

		private static IPEndPoint[] _endpoint = null;
		private static string[] _hostname = null;
		private static int[] _hostport = null;
		private static readonly object _locker = new object();

		private static int _count = 0;
		private static int _nextIndex = 0;
	}
}
