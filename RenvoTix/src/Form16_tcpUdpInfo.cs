using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TorveNix;

namespace RenvoTix
{
	/// <summary>
	/// The table of local TCP/UDP ports in use. Read through the framework's IPGlobalProperties
	/// (on Linux Mono reads /proc/net); the owning process, which it does not name, is found as
	/// the Windows table gives it: by the socket's inode in /proc/net and /proc/PID/fd (pid 0,
	/// procPath "" where the system shows none, e.g. another user's process when not root).
	/// </summary>
	public class Form16_tcpUdpInfo : Form
	{
		private DataGridView _grid;

		public Form16_tcpUdpInfo(int x, int y, DbgLog log)
		{
			Text = "TCP/UDP";
			StartPosition = FormStartPosition.Manual;
			Left = x; Top = y; Width = 640; Height = 480;
			_grid = new DataGridView();
			_grid.Dock = DockStyle.Fill;
			_grid.ReadOnly = true;
			Controls.Add(_grid);
			DataSet ds = CollectTcpUdpStatus(true, log);
			_grid.DataSource = ds.Tables[0];
		}

		/// <summary>
		/// Rows {proto, localAddress, localPort, remoteAddress, remotePort, state, pid, procPath}:
		/// the TCP connections and listeners, with the UDP listeners when withUdp.
		/// </summary>
		public static DataSet CollectTcpUdpStatus(bool withUdp, DbgLog log)
		{
			DataSet ds = new DataSet("tcpUdpStat");
			DataTable dt = ds.Tables.Add("stat");
			dt.Columns.Add("proto", typeof(string));
			dt.Columns.Add("localAddress", typeof(string));
			dt.Columns.Add("localPort", typeof(uint));
			dt.Columns.Add("remoteAddress", typeof(string));
			dt.Columns.Add("remotePort", typeof(uint));
			dt.Columns.Add("state", typeof(string));
			dt.Columns.Add("pid", typeof(uint));
			dt.Columns.Add("procPath", typeof(string));
			try {
				IPGlobalProperties gp = IPGlobalProperties.GetIPGlobalProperties();
				Dictionary<string, uint> owners = SocketOwners();
				// Mono's list holds every TCP socket, the listeners with their state (its GetActiveTcpListeners gives every socket's local end)
				foreach (TcpConnectionInformation c in gp.GetActiveTcpConnections())
					if (c.State == TcpState.Listen)
						AddRow(dt, owners, "TCP", c.LocalEndPoint, "", 0u, "Listen");
					else
						AddRow(dt, owners, "TCP", c.LocalEndPoint, c.RemoteEndPoint.Address.ToString(), (uint)c.RemoteEndPoint.Port, c.State.ToString());
				if (withUdp) {
					foreach (IPEndPoint ep in gp.GetActiveUdpListeners())
						AddRow(dt, owners, "UDP", ep, "", 0u, "");
				}
			} catch (Exception e) {
				if (log != null) log.wLog("[!][CollectTcpUdpStatus] " + e.Message);
			}
			return ds;
		}

		static void AddRow(DataTable dt, Dictionary<string, uint> owners, string proto, IPEndPoint l, string rAddr, uint rPort, string state)
		{
			uint pid;
			owners.TryGetValue(proto + " " + l.Port + " " + rPort, out pid);
			dt.Rows.Add(proto, l.Address.ToString(), (uint)l.Port, rAddr, rPort, state, pid, pid == 0 ? "" : Link("/proc/" + pid + "/exe"));
		}

		/// <summary>"PROTO localPort remotePort" → pid: each socket of /proc/net/{tcp,tcp6,udp,udp6}
		/// by its inode, held by the process whose /proc/PID/fd has a link "socket:[inode]".</summary>
		static Dictionary<string, uint> SocketOwners()
		{
			Dictionary<string, uint> pidOf = new Dictionary<string, uint>(), owners = new Dictionary<string, uint>();
			try {
				foreach (string d in Directory.GetDirectories("/proc")) {
					uint pid;
					if (!uint.TryParse(Path.GetFileName(d), out pid)) continue;
					try {
						foreach (string fd in Directory.GetFiles(d + "/fd")) {
							string t = Link(fd);
							if (t.StartsWith("socket:[", StringComparison.Ordinal)) pidOf[t.Substring(8, t.Length - 9)] = pid;
						}
					} catch { }	// gone, or not ours to read
				}
				foreach (string f in new[] { "tcp", "tcp6", "udp", "udp6" }) {
					if (!File.Exists("/proc/net/" + f)) continue;
					foreach (string line in File.ReadAllLines("/proc/net/" + f)) {
						// sl local_address rem_address st tx:rx tr:when retrnsmt uid timeout inode ...
						string[] w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
						uint pid;
						if (w.Length > 9 && w[1].Contains(":") && pidOf.TryGetValue(w[9], out pid))
							owners[f.Substring(0, 3).ToUpperInvariant() + " " + Convert.ToUInt32(w[1].Substring(w[1].LastIndexOf(':') + 1), 16)
								+ " " + Convert.ToUInt32(w[2].Substring(w[2].LastIndexOf(':') + 1), 16)] = pid;
					}
				}
			} catch { }	// no /proc: no owners
			return owners;
		}

		[DllImport("libc", SetLastError = true)]
		static extern int readlink(string path, byte[] buf, int size);

		static string Link(string path)
		{
			byte[] b = new byte[4096];
			int n = readlink(path, b, b.Length);
			return n > 0 ? System.Text.Encoding.UTF8.GetString(b, 0, n) : "";
		}
	}
}
