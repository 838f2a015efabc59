using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using TorveNix;

namespace KjTcpIp
{
	/// <summary>
	/// IPv4 の名前解決・判定と TCP 状態名。TcpUdpStat2 の表を入れる TcpUdpInfo。
	/// </summary>
	public class TcpUdpStat
	{
		private static readonly string[] TcpStates = { "?", "CLOSED", "LISTEN", "SYN_SENT", "SYN_RCVD", "ESTABLISHED",
			"FIN_WAIT1", "FIN_WAIT2", "CLOSE_WAIT", "CLOSING", "LAST_ACK", "TIME_WAIT", "DELETE_TCB" };

		public static string tcpStateString(uint state)
		{
			if (state < TcpStates.Length) return TcpStates[state];
			return "UNKNOWN(" + state + ")";
		}

		public static bool isIpv4AddressNumeric(string host)
		{
			if (host == null) return false;
			IPAddress ip;
			return host.Split('.').Length == 4 && IPAddress.TryParse(host, out ip) && ip.AddressFamily == AddressFamily.InterNetwork;
		}

		public static bool isLocalhost(string host)
		{
			if (host == null) return false;
			host = host.Trim().TrimEnd('.');
			if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)) return true;
			IPAddress ip;
			return IPAddress.TryParse(host, out ip) && IPAddress.IsLoopback(ip);
		}

		// ret == null : 解決できない
		public static IPAddress get_ipv4Address(string host)
		{
			if (host == null) return null;
			IPAddress ip;
			if (IPAddress.TryParse(host, out ip)) return ip.AddressFamily == AddressFamily.InterNetwork ? ip : null;
			try {
				foreach (IPAddress a in Dns.GetHostAddresses(host)) {
					if (a.AddressFamily == AddressFamily.InterNetwork) return a;
				}
			} catch {
			}
			return null;
		}

		// ret == null : error には "NG:..." が入る
		public static IPEndPoint get_ipEndpointIpv4(string host, int port, ref string error)
		{
			// No host: the endpoint to listen or receive on (KjPing's receive side, servers).
			if (host == null) return new IPEndPoint(IPAddress.Any, port);
			IPAddress ip = get_ipv4Address(host);
			if (ip == null) {
				error = "NG: cannot resolve \"" + host + "\" to IPv4.";
				return null;
			}
			return new IPEndPoint(ip, port);
		}
	}

	public class TcpUdpInfo
	{
		public StringUtil stateInf = new StringUtil(null);
		public TripleUint localInf = new TripleUint(0, 0);
		public TripleUint remoteInf = new TripleUint(0, 0);
		public TripleUint udpInf = new TripleUint(0, 0);
	}

	public enum TCP_TABLE_CLASS { TCP_TABLE_BASIC_LISTENER, TCP_TABLE_BASIC_CONNECTIONS, TCP_TABLE_BASIC_ALL, TCP_TABLE_OWNER_PID_LISTENER,
		TCP_TABLE_OWNER_PID_CONNECTIONS, TCP_TABLE_OWNER_PID_ALL = 5 }
	public enum UDP_TABLE_CLASS { UDP_TABLE_BASIC, UDP_TABLE_OWNER_PID = 1, UDP_TABLE_OWNER_MODULE }

	[StructLayout(LayoutKind.Sequential)]
	public struct MIB_TCPSTATS
	{
		public uint dwRtoAlgorithm, dwRtoMin, dwRtoMax, dwMaxConn, dwActiveOpens, dwPassiveOpens, dwAttemptFails,
			dwEstabResets, dwCurrEstab, dwInSegs, dwOutSegs, dwRetransSegs, dwInErrs, dwOutRsts, dwNumConns;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct MIB_UDPSTATS
	{
		public uint dwInDatagrams, dwNoPorts, dwInErrors, dwOutDatagrams, dwNumAddrs;
	}
}
