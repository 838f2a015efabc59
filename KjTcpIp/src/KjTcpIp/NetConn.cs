using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using TorveNix;
using SecBase;
using SecOptions;

namespace KjTcpIp
{
	/// <summary>
	/// HttpAccess, Pop3_access, Imap4, KjSmtp, Ftp が使う TCP 接続。
	/// secSocket の上で平文のまま始め、必要なら TLS に切り替える(暗黙の TLS、プロキシの CONNECT 後)。
	/// 行単位・バイト数単位の受信バッファを持つ。
	/// </summary>
	internal class NetConn
	{
		private secSocket _sock;
		private byte[] _buf = new byte[65536];
		private int _bufPos, _bufLen;
		public DbgLog log;
		public int TimeoutMsec = 60000;
		public bool IsSecure;

		// ret "OK:" / "NG:..."
		public string open(string host, int port, int timeoutMsec)
		{
			TimeoutMsec = timeoutMsec > 0 ? timeoutMsec : 60000;
			string err = null;
			IPEndPoint ep = TcpUdpStat.get_ipEndpointIpv4(host, port, ref err);
			if (ep == null) return err;
			try {
				_sock = new secSocket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				_sock.Log = log;
				IAsyncResult ar = _sock.BeginConnect(ep, null, null);
				if (ar == null) return "NG: connect error " + host + ":" + port;
				if (!ar.AsyncWaitHandle.WaitOne(TimeoutMsec)) {
					close();
					return "NG: connect timeout " + host + ":" + port;
				}
				_sock.EndConnect(ar);
				_sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, TimeoutMsec);
				_sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, TimeoutMsec);
			} catch (Exception ex) {
				close();
				return "NG: connect error " + host + ":" + port + " " + ex.Message;
			}
			return "OK:";
		}

		// TLS に切り替える。ret "OK:" / "NG:..."
		public string startTls(string host, SecuProtoFlags proto)
		{
			SecurityOptions so = new SecurityOptions(proto == SecuProtoFlags.None ? SecuProtoFlags.Default : proto);
			so.Entity = ConnectionEnd.Client;
			so.CommonName = host;
			so.VerifyMode = CredVerifyMode.noNeed;
			string r;
			try {
				r = _sock.UpgradeToSecueProtocol(so);
			} catch (Exception ex) {
				r = "NG: TLS " + ex.Message;
			}
			if (r == null || !r.StartsWith("NG", StringComparison.Ordinal)) {
				IsSecure = true;
				return "OK:";
			}
			return r;
		}

		public bool Connected { get { return _sock != null; } }

		public void close()
		{
			if (_sock == null) return;
			try { _sock.Close("[NetConn]", 1000); } catch { }
			_sock = null;
		}

		public void send(byte[] data, int offs, int len)
		{
			while (len > 0) {
				int n = _sock.Send(data, offs, len, SocketFlags.None);
				if (n <= 0) throw new IOException("send failed");
				offs += n;
				len -= n;
			}
		}

		public void send(byte[] data) { send(data, 0, data.Length); }

		public void sendLine(string line)
		{
			send(Encoding.UTF8.GetBytes(line + "\r\n"));
		}

		// 受信バッファを満たす。ret false: 切断
		private bool fill()
		{
			if (_bufPos < _bufLen) return true;
			if (_sock == null) return false;
			_bufPos = 0;
			_bufLen = _sock.Receive(_buf, 0, _buf.Length, SocketFlags.None);
			if (_bufLen <= 0) { _bufLen = 0; return false; }
			return true;
		}

		// 改行(LF)までを返す(CRLF は含めない)。ret null: 切断
		public byte[] readLineBytes()
		{
			MemoryStream ms = new MemoryStream();
			while (fill()) {
				int i = Array.IndexOf(_buf, (byte)'\n', _bufPos, _bufLen - _bufPos);
				if (i < 0) {
					ms.Write(_buf, _bufPos, _bufLen - _bufPos);
					_bufPos = _bufLen;
					continue;
				}
				ms.Write(_buf, _bufPos, i - _bufPos);
				_bufPos = i + 1;
				byte[] r = ms.ToArray();
				if (r.Length > 0 && r[r.Length - 1] == '\r') Array.Resize(ref r, r.Length - 1);
				return r;
			}
			return ms.Length > 0 ? ms.ToArray() : null;
		}

		public string readLine()
		{
			byte[] b = readLineBytes();
			return b == null ? null : Encoding.UTF8.GetString(b);
		}

		// len バイトを読み out に書く(len<0 は切断まで)。ret 読めたバイト数
		public long readBytes(long len, Stream dst, Func<long, bool> progress)
		{
			long got = 0;
			while ((len < 0 || got < len) && fill()) {
				int n = _bufLen - _bufPos;
				if (len >= 0 && n > len - got) n = (int)(len - got);
				dst.Write(_buf, _bufPos, n);
				_bufPos += n;
				got += n;
				if (progress != null && !progress(got)) break;
			}
			return got;
		}
	}
}
