using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using TorveNix;
using SecBase;

namespace KjTcpIp
{
	/// <summary>
	/// SMTP の送信。EHLO/HELO、AUTH (PLAIN/LOGIN/CRAM-MD5)、POP before SMTP、暗黙の TLS、
	/// 作成済みメールファイル(*.mail.txt → 送信用ファイル)の変換と送信。
	/// protoLog には送信行を番号 0、受信行を番号 1 で入れる。
	/// </summary>
	public class KjSmtp
	{
		private string _server, _workDir;
		private int _port;
		private MonitoredInt _terminate;
		private NetConn _nc;
		private List<string> _tmpFiles = new List<string>();

		public DbgLog Log;
		public MonitoredString SmtpStatus;
		public StringUtil protoLog;
		public string terminateSignal;
		public SSSutil pgpInfo;
		public string connMess;
		public string MessageID;
		public StringUtil RcptToError = new StringUtil(null, 0);

		public KjSmtp(string server, int port, string workDir, MonitoredInt terminate)
		{
			_server = server;
			_port = port;
			_workDir = workDir;
			_terminate = terminate;
		}

		private void log(string s) { if (Log != null) Log.wLog("[KjSmtp]" + s); }
		private void status(string s) { if (SmtpStatus != null) SmtpStatus.Value = s; }

		#region 接続と応答
		public bool Connect(int waitSec, SecuProtoFlags secu)
		{
			_nc = new NetConn();
			string r = _nc.open(_server, _port, waitSec * 1000);
			if (r.StartsWith("NG", StringComparison.Ordinal)) { connMess = r; log(r); _nc = null; return false; }
			if (secu == SecuProtoFlags.Type_SSL3 || secu == SecuProtoFlags.Type_TLS) {
				r = _nc.startTls(_server, secu == SecuProtoFlags.Type_SSL3 ? SecuProtoFlags.SSL3 : SecuProtoFlags.TLS1);
				if (r.StartsWith("NG", StringComparison.Ordinal)) { connMess = r; log(r); Disconnect(); return false; }
			}
			string reply;
			int code = readReply(out reply);
			connMess = reply;
			status("connected " + _server);
			return code == 220;
		}

		public void Disconnect()
		{
			if (_nc == null) return;
			try { string d = null; send_and_Check("QUIT", 221, ref d); } catch { }
			_nc.close();
			_nc = null;
		}

		// 複数行応答を読む。ret: 応答コード(-1: 切断)
		private int readReply(out string reply)
		{
			StringBuilder sb = new StringBuilder();
			int code = -1;
			string l;
			while ((l = _nc.readLine()) != null) {
				sb.Append(l).Append("\r\n");
				if (protoLog != null) protoLog.putNS(1, l);
				if (l.Length < 4 || l[3] != '-') {
					int.TryParse(l.Length >= 3 ? l.Substring(0, 3) : l, out code);
					break;
				}
			}
			reply = sb.ToString();
			return code;
		}

		/// <summary>コマンドを送り応答を reply に。ret: 1=期待コード、0=他のコード、-1=送受信エラー</summary>
		public int send_and_Check(string cmd, int okCode, ref string reply)
		{
			if (_nc == null) { reply = "NG: not connected"; return -1; }
			try {
				if (protoLog != null) protoLog.putNS(0, cmd.StartsWith("AUTH", StringComparison.OrdinalIgnoreCase) ? "AUTH ***" : cmd);
				_nc.sendLine(cmd);
				int code = readReply(out reply);
				if (code < 0) return -1;
				return code == okCode ? 1 : 0;
			} catch (Exception ex) {
				reply = "NG: " + ex.Message;
				return -1;
			}
		}

		public bool commandSmtp_EHLO(string domain, bool dummy, out string reply)
		{
			reply = null;
			return send_and_Check("EHLO " + domain, 250, ref reply) > 0;
		}

		public bool commandSmtp_HELO(string domain, bool dummy, out string reply)
		{
			reply = null;
			return send_and_Check("HELO " + domain, 250, ref reply) > 0;
		}

		public bool commandSmtp_RSET(bool dummy)
		{
			string r = null;
			return send_and_Check("RSET", 250, ref r) > 0;
		}
		#endregion

		#region 認証 (ret: 成功ならサーバの応答、失敗は null)
		internal static string hmacMd5Hex(string pass, byte[] challenge)
		{
			using (HMACMD5 h = new HMACMD5(Encoding.UTF8.GetBytes(pass))) {
				return BitConverter.ToString(h.ComputeHash(challenge)).Replace("-", "").ToLowerInvariant();
			}
		}

		private static string b64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)); }

		public string cramMD5(string user, string pass, bool dummy)
		{
			string r = null;
			if (send_and_Check("AUTH CRAM-MD5", 334, ref r) <= 0) return null;
			byte[] chal;
			try { chal = Convert.FromBase64String(r.Substring(4).Trim()); } catch { return null; }
			return send_and_Check(b64(user + " " + hmacMd5Hex(pass, chal)), 235, ref r) > 0 ? r : null;
		}

		/// <summary>encKind "Plain2" は authzid にもユーザ名を入れる。seqType 1: 1 行で、2: 334 を待って送る。</summary>
		public string authPlain(string encKind, int seqType, string user, string pass, bool dummy)
		{
			string cred = b64((encKind == "Plain2" ? user : "") + "\0" + user + "\0" + pass);
			string r = null;
			if (seqType == 1) return send_and_Check("AUTH PLAIN " + cred, 235, ref r) > 0 ? r : null;
			if (send_and_Check("AUTH PLAIN", 334, ref r) <= 0) return null;
			return send_and_Check(cred, 235, ref r) > 0 ? r : null;
		}

		public string authLogin(string user, string pass, bool dummy)
		{
			string r = null;
			if (send_and_Check("AUTH LOGIN", 334, ref r) <= 0) return null;
			if (send_and_Check(b64(user), 334, ref r) <= 0) return null;
			return send_and_Check(b64(pass), 235, ref r) > 0 ? r : null;
		}

		/// <summary>POP3 にログインしてすぐ終える。server が null なら SMTP サーバ。</summary>
		public bool popBeforeSmtp(bool apop, string user, string pass, string server = null, int port = 110)
		{
			Pop3_access p3 = new Pop3_access(server ?? _server, port, _workDir, apop ? "|APOP|" : "");
			p3.log = Log;
			p3.set_user(user, pass);
			bool ok = p3.loginOnly();
			log("[popBeforeSmtp] " + ok);
			return ok;
		}
		#endregion

		#region メールの作成と送信
		/// <summary>
		/// 作成ファイル(*.mail.txt: ##ElvaTo.CMD## 指示行、ヘッダ、本文)を送信用のメールファイルに変換する。
		/// ret: 0 成功、負はエラー(sendFile_getErrorMessage)。
		/// </summary>
		public int createMail_txREAL(string src, string prefix, out string textFname, out string attFname, ref MonitoredInt terminate)
		{
			textFname = null; attFname = null;
			string[] lines;
			try { lines = File.ReadAllLines(src, Encoding.UTF8); } catch { return -1; }
			StringBuilder sb = new StringBuilder();
			string boundary = "----=_Part_" + Guid.NewGuid().ToString("N");
			string subjEnc = "UTF-8";
			bool inHeader = true, multipart = false;
			foreach (string l0 in lines) {
				if (terminate != null && terminate.Value != 0) return -9;
				string l = l0;
				if (l.StartsWith("//")) continue;
				if (l.StartsWith("##ElvaTo.CMD##")) {
					string c = l.Substring(14);
					if (c.StartsWith("DATE ")) sb.Append("Date: ").Append(c.Substring(5).Trim()).Append("\r\n");
					else if (c.StartsWith("ID")) {
						MessageID = "<" + DateTime.Now.ToString("yyyyMMddHHmmss") + "." + Guid.NewGuid().ToString("N").Substring(0, 12) + "@" + Environment.MachineName + ">";
						sb.Append("Message-ID: ").Append(MessageID).Append("\r\n");
					}
					else if (c.StartsWith("MULTIPART-MIXED")) { multipart = true; sb.Append("Content-Type: multipart/mixed; boundary=\"").Append(boundary).Append("\"\r\n"); }
					else if (c.StartsWith("BOUNDARY--")) sb.Append("--").Append(boundary).Append("--\r\n");
					else if (c.StartsWith("BOUNDARY")) sb.Append("--").Append(boundary).Append("\r\n");
					continue;
				}
				if (l.StartsWith(".ElvaTo.includeDirect:")) {
					Match m = Regex.Match(l, "file=\"([^\"]*)\"");
					Match m2 = Regex.Match(l, "cType=\"([^\"]*)\"");
					sb.Append("Content-Type: ").Append(m2.Success ? m2.Groups[1].Value : "message/rfc822").Append("\r\n\r\n");
					try { sb.Append(File.ReadAllText(m.Groups[1].Value.Replace('\\', Path.DirectorySeparatorChar), Encoding.UTF8)).Append("\r\n"); } catch { return -1; }
					continue;
				}
				if (inHeader) {
					if (l.Length == 0) {
						inHeader = false;
						if (!multipart) sb.Append("Content-Type: text/plain; charset=\"UTF-8\"\r\nContent-Transfer-Encoding: 8bit\r\n");
					} else if (l.StartsWith("X-Subject-encoding:", StringComparison.OrdinalIgnoreCase)) {
						subjEnc = l.Substring(19).Trim();
						continue;
					}
				}
				sb.Append(l).Append("\r\n");
			}
			// 非 ASCII のヘッダは encoded-word にする
			string all = sb.ToString();
			int hEnd = all.IndexOf("\r\n\r\n", StringComparison.Ordinal);
			string head = hEnd < 0 ? all : all.Substring(0, hEnd);
			Encoding enc;
			try { enc = Encoding.GetEncoding(subjEnc); } catch { enc = Encoding.UTF8; }
			head = Regex.Replace(head, "^(Subject|From|To|Cc): (.*)$", m => {
				string v = m.Groups[2].Value;
				foreach (char ch in v) if (ch > 0x7e) return m.Groups[1].Value + ": =?" + enc.WebName + "?B?" + Convert.ToBase64String(enc.GetBytes(v)) + "?=";
				return m.Value;
			}, RegexOptions.Multiline);
			all = head + (hEnd < 0 ? "" : all.Substring(hEnd));
			textFname = Path.Combine(Path.GetDirectoryName(src), prefix + "_" + Path.GetFileName(src));
			try { File.WriteAllText(textFname, all, new UTF8Encoding(false)); } catch { return -1; }
			return 0;
		}

		/// <summary>
		/// メールファイルを送る(MAIL FROM/RCPT TO は From/To/Cc/Bcc ヘッダから)。受け付けられない宛先は RcptToError に。
		/// ret: 送ったバイト数、負はエラー。
		/// </summary>
		public int sendFile2(string fname, int splitSize, bool dummy)
		{
			RcptToError.deleteALL_wM();
			string mail;
			try { mail = File.ReadAllText(fname, Encoding.UTF8); } catch { return -1; }
			if (terminateSignal != null && File.Exists(terminateSignal.Replace('\\', Path.DirectorySeparatorChar))) return -9;
			int hEnd = mail.IndexOf("\r\n\r\n", StringComparison.Ordinal);
			if (hEnd < 0) hEnd = mail.IndexOf("\n\n", StringComparison.Ordinal);
			if (hEnd < 0) return -5;
			string head = Regex.Replace(mail.Substring(0, hEnd), "\r?\n[ \t]+", " ");
			string from = null;
			List<string> rcpts = new List<string>();
			foreach (string h in head.Split('\n')) {
				Match m = Regex.Match(h.TrimEnd('\r'), "^(From|To|Cc|Bcc):(.*)$", RegexOptions.IgnoreCase);
				if (!m.Success) continue;
				foreach (Match a in Regex.Matches(m.Groups[2].Value, "[\\w.!#$%&'*+/=?^`{|}~-]+@[\\w.-]+")) {
					if (m.Groups[1].Value.Equals("From", StringComparison.OrdinalIgnoreCase)) { if (from == null) from = a.Value; }
					else if (!rcpts.Contains(a.Value)) rcpts.Add(a.Value);
				}
			}
			if (from == null || rcpts.Count == 0) return -5;
			string r = null;
			if (send_and_Check("MAIL FROM:<" + from + ">", 250, ref r) <= 0) return -2;
			int ok = 0;
			foreach (string a in rcpts) {
				int c = send_and_Check("RCPT TO:<" + a + ">", 250, ref r);
				if (c < 0) return -4;
				if (c > 0) ok++; else RcptToError.add(a);
			}
			if (ok == 0) return -3;
			if (send_and_Check("DATA", 354, ref r) <= 0) return -4;
			// Bcc は送らない。行頭のドットは重ねる
			string body = Regex.Replace(mail, "^Bcc:.*\r?\n([ \t].*\r?\n)*", "", RegexOptions.Multiline | RegexOptions.IgnoreCase);
			body = Regex.Replace(body.Replace("\r\n", "\n").Replace("\n", "\r\n"), "^\\.", "..", RegexOptions.Multiline);
			if (!body.EndsWith("\r\n")) body += "\r\n";
			try {
				_nc.send(Encoding.UTF8.GetBytes(body));
			} catch {
				return -4;
			}
			if (send_and_Check(".", 250, ref r) <= 0) return -4;
			status("sent " + fname);
			return body.Length;
		}

		public string sendFile_getErrorMessage(int code)
		{
			switch (code) {
				case -1: return "mail file cannot be read or written";
				case -2: return "MAIL FROM was rejected";
				case -3: return "no recipient was accepted";
				case -4: return "DATA was rejected or the connection was lost";
				case -5: return "From or recipients are missing in the mail header";
				case -9: return "terminated";
			}
			return "error " + code;
		}

		public void trashTmpFiles()
		{
			foreach (string f in _tmpFiles) {
				try { if (File.Exists(f)) File.Delete(f); } catch { }
			}
			_tmpFiles.Clear();
		}
		#endregion
	}
}
