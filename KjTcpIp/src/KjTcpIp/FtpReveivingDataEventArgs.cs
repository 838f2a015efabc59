/*
 * Holds the server, user, command text and byte size of an FTP data-receiving event as read-only
 * values set once by the constructor.
 */
using System;

namespace KjTcpIp
{
	//---------------------
	// Ftp受信ﾃﾞｰﾀｲﾍﾞﾝﾄ
	//---------------------
	public class FtpReveivingDataEventArgs : System.EventArgs
	{
		protected long  _size;
		protected string _server;
		protected string _user;
		protected string _cmd;
		public FtpReveivingDataEventArgs(
			string  server,
			string user,
			string cmd,
			long size
			)
		{
			_server = server;
			_user = user;
			_cmd = cmd;
			_size = size;
		}
		public long Size
		{
			get { return _size; }
		}
		public string Server
		{
			get { return _server; }
		}
		public string User
		{
			get { return _user; }
		}
		/// <summary>
		/// Returns the command text given to the constructor.
		/// </summary>
		public string Cmmand
		{
			get { return _cmd; }
		}
	}
}
