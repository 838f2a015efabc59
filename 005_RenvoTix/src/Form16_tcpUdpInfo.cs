using System;
using System.Data;
using System.Net;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using TorveNix;

namespace RenvoTix
{
	/// <summary>
	/// The table of local TCP/UDP ports in use. Read through the framework's IPGlobalProperties
	/// (on Linux Mono reads /proc/net), which names no owning process: pid 0, procPath "".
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
				foreach (TcpConnectionInformation c in gp.GetActiveTcpConnections())
					dt.Rows.Add("TCP", c.LocalEndPoint.Address.ToString(), (uint)c.LocalEndPoint.Port,
						c.RemoteEndPoint.Address.ToString(), (uint)c.RemoteEndPoint.Port, c.State.ToString(), 0u, "");
				foreach (IPEndPoint ep in gp.GetActiveTcpListeners())
					dt.Rows.Add("TCP", ep.Address.ToString(), (uint)ep.Port, "", 0u, "Listen", 0u, "");
				if (withUdp) {
					foreach (IPEndPoint ep in gp.GetActiveUdpListeners())
						dt.Rows.Add("UDP", ep.Address.ToString(), (uint)ep.Port, "", 0u, "", 0u, "");
				}
			} catch (Exception e) {
				if (log != null) log.wLog("[!][CollectTcpUdpStatus] " + e.Message);
			}
			return ds;
		}
	}
}
