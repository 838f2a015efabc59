using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using TorveNix;
using SecBase;

namespace KjTcpIp
{
	/// <summary>
	/// POP3 の受信。option は "|APOP|", "|TLS1|", "|SSL3|" を含みうる(TLS は暗黙の TLS)。
	/// 受信したメールは 1 通 1 ファイルで dir に書き、mail_fname で順に渡す。
	/// set_prevNum() を呼ぶと「サーバに残す」で、前回の続きの番号から読み削除しない。呼ばなければ読んだものを削除する。
	/// </summary>
	public class Pop3_access
	{
		private string _server, _dir, _option, _user, _pass;
		private int _port;
		private NetConn _nc;
		private string _greeting;
		private bool _remainMode;
		private int _prevNum, _prevRemainSize = -1;
		private StringUtil _files = new StringUtil(null, 0);
		private bool _more;

		public MonitoredInt WaitSecForReply = new MonitoredInt(60);
		public MonitoredInt OneMailWait = new MonitoredInt(300);
		public string comRecvReplyFname_DEBUG;
		public DbgLog log;
		public int RetrMaxSize = -1;
		public bool debug_pop3NG;

		public int mail_count;
		/// <summary>0:OK 1:その他 2:接続不可 3:タイムアウト・切断 4:ユーザ/パスワード異常</summary>
		public int errorNo_MailReceive;
		public int basePointLast;
		public int remainInfo_size;
		public int remainInfo_count;

		public Pop3_access(string server, int port, string dir, string option)
		{
			_server = server;
			_port = port;
			_dir = dir;
			_option = option ?? "";
		}

		private void wlog(string s) { if (log != null) log.wLog("[Pop3_access]" + s); }
		private void debugLog(string s)
		{
			if (comRecvReplyFname_DEBUG == null) return;
			try { File.AppendAllText(comRecvReplyFname_DEBUG, s + "\r\n"); } catch { }
		}

		public void set_user(string user, string pass) { _user = user; _pass = pass; }
		public void set_prevNum(int prevNum, int remainSize) { _remainMode = true; _prevNum = prevNum; _prevRemainSize = remainSize; }
		public bool is_moreMailOnServer() { return _more; }
		public string get_HostPortString(string sep) { return _server + sep + _port; }

		/// <summary>受信したファイルを 1 つずつ返す。無くなれば null。</summary>
		public string mail_fname { get { return _files.getTop(true); } }

		private string command(string cmd, out string reply)
		{
			debugLog("C: " + (cmd.StartsWith("PASS") ? "PASS ***" : cmd));
			_nc.sendLine(cmd);
			reply = _nc.readLine();
			debugLog("S: " + reply);
			if (reply == null) throw new IOException("disconnected");
			return reply.StartsWith("+OK") ? "OK:" : "NG:";
		}

		// 接続して認証する。ret 失敗時 false (errorNo_MailReceive を設定)
		private bool open()
		{
			_nc = new NetConn();
			_nc.log = log;
			string r = _nc.open(_server, _port, WaitSecForReply.Value * 1000);
			if (r.StartsWith("NG", StringComparison.Ordinal)) { wlog(r); errorNo_MailReceive = 2; _nc = null; return false; }
			if (_option.Contains("|TLS1|") || _option.Contains("|SSL3|")) {
				r = _nc.startTls(_server, _option.Contains("|SSL3|") ? SecuProtoFlags.SSL3 : SecuProtoFlags.TLS1);
				if (r.StartsWith("NG", StringComparison.Ordinal)) { wlog(r); errorNo_MailReceive = 2; close(); return false; }
			}
			_greeting = _nc.readLine();
			debugLog("S: " + _greeting);
			if (_greeting == null || !_greeting.StartsWith("+OK")) { errorNo_MailReceive = 3; close(); return false; }
			string rep;
			Match ts = Regex.Match(_greeting, "<[^>]+>");
			if (_option.Contains("|APOP|") && ts.Success) {
				string dig;
				using (MD5 md5 = MD5.Create()) dig = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(ts.Value + _pass))).Replace("-", "").ToLowerInvariant();
				r = command("APOP " + _user + " " + dig, out rep);
			} else {
				r = command("USER " + _user, out rep);
				if (r == "OK:") r = command("PASS " + _pass, out rep);
			}
			if (r != "OK:" || debug_pop3NG) { wlog("[auth] " + rep); errorNo_MailReceive = 4; close(); return false; }
			return true;
		}

		private void close()
		{
			if (_nc == null) return;
			try { string rep; command("QUIT", out rep); } catch { }
			_nc.close();
			_nc = null;
		}

		internal bool loginOnly()
		{
			try {
				if (!open()) return false;
				close();
				return true;
			} catch (Exception ex) {
				wlog("[loginOnly][!] " + ex.Message);
				return false;
			}
		}

		/// <summary>新しいメールを受信する。ret false: エラー(errorNo_MailReceive)</summary>
		public bool receive(int oneMailWaitSec)
		{
			errorNo_MailReceive = 1;
			mail_count = 0;
			_more = false;
			try {
				if (!open()) return false;
				string rep;
				if (command("STAT", out rep) != "OK:") { close(); return false; }
				string[] st = rep.Split(' ');
				int count = int.Parse(st[1]);
				int start = 0;
				if (_remainMode) {
					start = _prevNum;
					// 前回より減っていれば番号が変わったので最初から
					if (start > count) start = 0;
				}
				basePointLast = start;
				if (oneMailWaitSec > 0) _nc.TimeoutMsec = oneMailWaitSec * 1000;
				long remainSize = 0;
				for (int n = start + 1; n <= count; n++) {
					command("LIST " + n, out rep);
					string[] ls = rep.Split(' ');
					long size = ls.Length > 2 ? long.Parse(ls[2]) : 0;
					bool tooBig = RetrMaxSize > 0 && size > RetrMaxSize;
					if (command(tooBig ? "TOP " + n + " 0" : "RETR " + n, out rep) != "OK:") { _more = true; break; }
					string fname = _dir + "\\pop3_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + n + ".txt";
					using (FileStream fs = new FileStream(fname, FileMode.Create)) {
						byte[] l;
						while ((l = _nc.readLineBytes()) != null) {
							if (l.Length == 1 && l[0] == '.') break;
							int off = (l.Length > 1 && l[0] == '.') ? 1 : 0;
							fs.Write(l, off, l.Length - off);
							fs.Write(new byte[] { 13, 10 }, 0, 2);
						}
					}
					_files.put(fname);
					mail_count++;
					basePointLast = n;
					if (tooBig) { _more = true; remainSize += size; continue; }
					if (!_remainMode) command("DELE " + n, out rep);
				}
				remainInfo_count = _remainMode ? count : count - mail_count;
				remainInfo_size = (int)remainSize;
				close();
				errorNo_MailReceive = 0;
				return true;
			} catch (Exception ex) {
				wlog("[receive][!] " + ex.Message);
				if (_nc != null) { _nc.close(); _nc = null; }
				errorNo_MailReceive = 3;
				return false;
			}
		}
	}
}
