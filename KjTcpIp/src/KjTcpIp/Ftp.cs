using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using TorveNix;

namespace KjTcpIp
{
	/// <summary>
	/// FTP クライアント(制御接続 1 本、データ接続は PASV またはアクティブ)。コマンド系は "OK:..." / "NG:..." を返す。
	/// </summary>
	public class Ftp
	{
		public enum NoticeType { Start, TxRx, End, Error }
		public delegate void NoticeStateDelegate(int id, NoticeType status, long txrxSize, long totalSize, long startTicks, string localFilename);
		public delegate void FtpReceivingDataHandler(object sender, FtpReveivingDataEventArgs e);
		[Flags]
		public enum DELE_checkModeFlags { none = 0, preCheck = 1, igC = 2, allowNotExist = 4, afterCheck = 8 }

		private int _id;
		private string _server, _user, _pass;
		private int _port = 21;
		private Encoding _enc;
		private NetConn _nc;
		private string _recvFileName;
		private event FtpReceivingDataHandler OnFtpReveivingData;

		public DbgLog log;
		public NoticeStateDelegate NoticeDLG;
		public bool SizeByList;

		public Ftp(int id, string server, string user, string pass, string encoding)
		{
			_id = id;
			_server = server;
			int c = server == null ? -1 : server.LastIndexOf(':');
			if (c > 0 && int.TryParse(server.Substring(c + 1), out _port)) _server = server.Substring(0, c);
			else _port = 21;
			_user = user;
			_pass = pass;
			try { _enc = Encoding.GetEncoding(encoding ?? "UTF-8"); } catch { _enc = Encoding.UTF8; }
		}

		public void set_log(DbgLog l) { log = l; }
		private void wlog(string s) { if (log != null) log.wLog("[Ftp]" + s); }
		public void addEv_OnFtpReveivingData(FtpReceivingDataHandler h) { if (h != null) OnFtpReveivingData += h; }
		public string get_recvFileName() { return _recvFileName; }

		#region 制御接続
		private string readReply(out int code)
		{
			code = -1;
			StringBuilder sb = new StringBuilder();
			byte[] b;
			while ((b = _nc.readLineBytes()) != null) {
				string l = _enc.GetString(b);
				sb.Append(l).Append("\r\n");
				if (l.Length >= 4 && char.IsDigit(l[0]) && l[3] == ' ' && (sb.Length == l.Length + 2 || true)) {
					int.TryParse(l.Substring(0, 3), out code);
					break;
				}
				if (l.Length == 3 && int.TryParse(l, out code)) break;
			}
			wlog("[reply] " + sb.ToString().TrimEnd());
			return sb.ToString().TrimEnd();
		}

		// ret "OK:応答" (2xx/3xx) / "NG:応答"
		private string command(string cmd, out int code)
		{
			code = -1;
			if (_nc == null) return "NG: not connected";
			try {
				wlog("[command] " + (cmd.StartsWith("PASS") ? "PASS ***" : cmd));
				_nc.send(_enc.GetBytes(cmd + "\r\n"));
				string r = readReply(out code);
				return (code >= 200 && code < 400 ? "OK:" : "NG:") + r;
			} catch (Exception ex) {
				return "NG: " + ex.Message;
			}
		}

		/// <summary>ret 0: 成功、-1: 接続不可、-2: 応答異常、-3: ログイン失敗</summary>
		public int Connect()
		{
			_nc = new NetConn();
			string r = _nc.open(_server, _port, 30000);
			if (r.StartsWith("NG", StringComparison.Ordinal)) { wlog(r); _nc = null; return -1; }
			int code;
			readReply(out code);
			if (code != 220) { Disconnect(); return -2; }
			r = command("USER " + _user, out code);
			if (code == 331) r = command("PASS " + _pass, out code);
			if (code != 230) { Disconnect(); return -3; }
			return 0;
		}

		public void Disconnect()
		{
			if (_nc == null) return;
			int code;
			command("QUIT", out code);
			_nc.close();
			_nc = null;
		}

		public string setBinMode()
		{
			int code;
			return command("TYPE I", out code);
		}

		public string Xpwd()
		{
			int code;
			string r = command("XPWD", out code);
			if (code == 500 || code == 502) r = command("PWD", out code);
			return r;
		}

		public string connectName_DirDir(string baseDir, string dir)
		{
			if (KjString.isNOZLS(baseDir)) return "/" + (dir ?? "").Trim('/');
			if (KjString.isNOZLS(dir)) return baseDir;
			return baseDir.TrimEnd('/') + "/" + dir.Trim('/');
		}

		public string createDir(string baseDir, string dir)
		{
			return createDir(baseDir, new string[] { dir });
		}

		/// <summary>baseDir の下に dirs を順に(無ければ作って)掘る。</summary>
		public string createDir(string baseDir, string[] dirs)
		{
			int code;
			string path = KjString.isNOZLS(baseDir) ? "" : baseDir.TrimEnd('/');
			string r = "OK:";
			foreach (string d in dirs) {
				if (KjString.isNOZLS(d)) continue;
				path += "/" + d;
				r = command("CWD " + path, out code);
				if (code / 100 == 2) continue;
				r = command("MKD " + path, out code);
				if (code != 257) return r;
			}
			if (!KjString.isNOZLS(baseDir)) command("CWD " + baseDir, out code);
			return r;
		}
		#endregion

		#region データ接続
		private Socket _listen;

		// PASV ならデータ接続を開き、アクティブなら待受けて PORT を送る。ret null: 失敗
		private Socket openData(bool pasv, out string err)
		{
			int code;
			err = null;
			if (pasv) {
				string r = command("PASV", out code);
				Match m = Regex.Match(r, "(\\d+),(\\d+),(\\d+),(\\d+),(\\d+),(\\d+)");
				if (code != 227 || !m.Success) { err = r; return null; }
				int port = int.Parse(m.Groups[5].Value) * 256 + int.Parse(m.Groups[6].Value);
				string host = m.Groups[1].Value + "." + m.Groups[2].Value + "." + m.Groups[3].Value + "." + m.Groups[4].Value;
				Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				try { s.Connect(host, port); } catch (Exception ex) { err = "NG: data connection " + ex.Message; return null; }
				return s;
			}
			_listen = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			IPAddress local = IPAddress.Loopback;
			string lh = TcpUdpStat.isLocalhost(_server) ? "127.0.0.1" : null;
			if (lh == null) local = Dns.GetHostAddresses(Dns.GetHostName())[0];
			_listen.Bind(new IPEndPoint(local, 0));
			_listen.Listen(1);
			int p = ((IPEndPoint)_listen.LocalEndPoint).Port;
			string pr = command("PORT " + local.ToString().Replace('.', ',') + "," + (p / 256) + "," + (p % 256), out code);
			if (code != 200) { err = pr; _listen.Close(); return null; }
			return _listen;
		}

		private static Socket acceptData(Socket s, int timeoutSec)
		{
			if (s.IsBound && !s.Connected) {
				if (!s.Poll(timeoutSec * 1000000, SelectMode.SelectRead)) throw new IOException("data connection timeout");
				Socket a = s.Accept();
				s.Close();
				return a;
			}
			return s;
		}

		// cmd でデータ接続を使い、受信データを dst に書く
		private string transferIn(bool pasv, string cmd, Stream dst, int timeoutSec, string localName)
		{
			string err;
			Socket d = openData(pasv, out err);
			if (d == null) return err;
			int code;
			string r = command(cmd, out code);
			if (code != 150 && code != 125) { d.Close(); return r; }
			long total = 0, start = DateTime.Now.Ticks;
			try {
				d = acceptData(d, timeoutSec);
				d.ReceiveTimeout = timeoutSec * 1000;
				byte[] buf = new byte[65536];
				int n;
				while ((n = d.Receive(buf)) > 0) {
					dst.Write(buf, 0, n);
					total += n;
					if (NoticeDLG != null) NoticeDLG(_id, NoticeType.TxRx, total, -1, start, localName);
				}
			} finally {
				d.Close();
			}
			r = readReply(out code);
			if (OnFtpReveivingData != null) OnFtpReveivingData(this, new FtpReveivingDataEventArgs(_server, _user, cmd, total));
			return (code == 226 || code == 250 ? "OK:" : "NG:") + r;
		}
		#endregion

		#region 転送
		/// <summary>ローカルファイルを送る。sizeChk なら送った後 SIZE で確かめる。</summary>
		public string storeFile(bool pasv, string localFile, string remoteFile, int timeoutSec, bool sizeChk)
		{
			string err;
			byte[] data;
			try { data = File.ReadAllBytes(localFile); } catch (Exception ex) { return "NG: " + ex.Message; }
			long start = DateTime.Now.Ticks;
			if (NoticeDLG != null) NoticeDLG(_id, NoticeType.Start, 0, data.Length, start, localFile);
			Socket d = openData(pasv, out err);
			if (d == null) return err;
			int code;
			string r = command("STOR " + remoteFile, out code);
			if (code != 150 && code != 125) { d.Close(); return r; }
			try {
				d = acceptData(d, timeoutSec);
				d.SendTimeout = timeoutSec * 1000;
				for (int off = 0; off < data.Length; ) {
					int n = d.Send(data, off, Math.Min(65536, data.Length - off), SocketFlags.None);
					off += n;
					if (NoticeDLG != null) NoticeDLG(_id, NoticeType.TxRx, off, data.Length, start, localFile);
				}
				d.Shutdown(SocketShutdown.Send);
			} catch (Exception ex) {
				d.Close();
				return "NG: " + ex.Message;
			}
			d.Close();
			r = readReply(out code);
			if (code != 226 && code != 250) return "NG:" + r;
			if (NoticeDLG != null) NoticeDLG(_id, NoticeType.End, data.Length, data.Length, start, localFile);
			if (sizeChk) {
				string s = command("SIZE " + remoteFile, out code);
				if (code != 213 || !s.TrimEnd().EndsWith(" " + data.Length)) return "NG: size check " + s;
			}
			return "OK:" + r;
		}

		/// <summary>remotePath を localDir に受信する(名前は get_recvFileName())。</summary>
		public string retrieveFile(string remotePath, string localDir, bool pasv, int timeoutSec)
		{
			string name = remotePath.Substring(remotePath.LastIndexOf('/') + 1);
			_recvFileName = localDir + "\\" + name;
			string r;
			using (FileStream fs = new FileStream(_recvFileName, FileMode.Create)) {
				r = transferIn(pasv, "RETR " + remotePath, fs, timeoutSec, _recvFileName);
			}
			if (r.StartsWith("NG")) { File.Delete(_recvFileName); _recvFileName = null; throw new IOException(r); }
			return r;
		}

		/// <summary>dir の名前一覧(cwd なら CWD してから NLST)。</summary>
		public string NLST(bool pasv, string dir, bool cwd, int timeoutSec, out string[] files)
		{
			files = new string[0];
			int code;
			string arg = "";
			if (cwd) {
				string c = command("CWD " + dir, out code);
				if (code / 100 != 2) return c;
			} else {
				arg = " " + dir;
			}
			MemoryStream ms = new MemoryStream();
			string r = transferIn(pasv, "NLST" + arg, ms, timeoutSec, null);
			if (r.StartsWith("NG")) return r;
			List<string> l = new List<string>();
			foreach (string s in _enc.GetString(ms.ToArray()).Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
				l.Add(s.Substring(s.LastIndexOf('/') + 1));
			}
			files = l.ToArray();
			return r;
		}

		/// <summary>dir/name を消す。preCheck/afterCheck は NLST で有無を確かめる(igC は大小無視、allowNotExist は無くても OK)。</summary>
		public string deleteRemoteFile(bool pasv, ref string dir, ref string name, DELE_checkModeFlags mode)
		{
			string path = KjString.isNOZLS(dir) ? name : dir.TrimEnd('/') + "/" + name;
			bool igC = (mode & DELE_checkModeFlags.igC) != 0;
			string nm = name;
			if ((mode & DELE_checkModeFlags.preCheck) != 0) {
				string[] fs;
				string r0 = NLST(pasv, KjString.isNOZLS(dir) ? "." : dir, false, 40, out fs);
				string hit = Array.Find(fs, f => string.Compare(f, nm, igC) == 0);
				if (hit == null) return (mode & DELE_checkModeFlags.allowNotExist) != 0 ? "OK: not exists " + path : "NG: not exists " + path;
				name = nm = hit;
				path = KjString.isNOZLS(dir) ? name : dir.TrimEnd('/') + "/" + name;
			}
			int code;
			string r = command("DELE " + path, out code);
			if (code == 550 && (mode & DELE_checkModeFlags.allowNotExist) != 0) return "OK:" + r.Substring(3);
			if ((mode & DELE_checkModeFlags.afterCheck) != 0 && r.StartsWith("OK:")) {
				string[] fs;
				NLST(pasv, KjString.isNOZLS(dir) ? "." : dir, false, 40, out fs);
				if (Array.Exists(fs, f => string.Compare(f, nm, igC) == 0)) return "NG: still exists " + path;
			}
			return r;
		}

		/// <summary>
		/// LIST の各行を空白で分け、posSize 番目をサイズ、posName 番目(0 以下は最後)を名前として表にする。
		/// shortNameKey でなければキーは dir/名前。regex があれば合う行だけ。ret null: 失敗(errorInfo)
		/// </summary>
		public Hashtable getSizeList(bool pasv, string dir, bool shortNameKey, string regex, int timeoutSec, out string reply, out string errorInfo, int posSize, int posName)
		{
			errorInfo = null;
			MemoryStream ms = new MemoryStream();
			reply = transferIn(pasv, "LIST " + dir, ms, timeoutSec, null);
			if (reply.StartsWith("NG")) { errorInfo = reply; return null; }
			string list = _enc.GetString(ms.ToArray());
			reply = list;
			Hashtable ht = new Hashtable();
			Regex rg = KjString.isNOZLS(regex) ? null : new Regex(regex);
			foreach (string line in list.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) {
				if (rg != null && !rg.IsMatch(line)) continue;
				string[] f = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				long size;
				if (posSize >= f.Length || !long.TryParse(f[posSize], out size)) continue;
				string name = posName > 0 && posName < f.Length ? f[posName] : f[f.Length - 1];
				ht[shortNameKey ? name : dir.TrimEnd('/') + "/" + name] = size;
			}
			return ht;
		}
		#endregion
	}
}
