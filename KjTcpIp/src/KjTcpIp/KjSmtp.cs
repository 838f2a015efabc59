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

		/// <summary>reply: the lines joined by tabs (the callers look for a keyword such as "CRAM-MD5" with a blank or tab on each side)</summary>
		public bool commandSmtp_EHLO(string domain, bool dummy, out string reply)
		{
			reply = null;
			bool ok = send_and_Check("EHLO " + domain, 250, ref reply) > 0;
			if (reply != null) reply = reply.Replace("\r\n", "\t");
			return ok;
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
		/// 作成ファイル(*.mail.txt)を送信用のメールファイル(prefix_元の名前)に変換する。ret: 0 成功、負はエラー。
		/// 指示行: ##ElvaTo.CMD##DATE/ID/MULTIPART-MIXED/BOUNDARY/BOUNDARY--、##ElvaTo.CMD##INC と Attachment(ファイルを
		/// base64 の部分に)、.ElvaTo.encodeThis: ～ .ElvaTo.encodeEnd:(その間を send-charset で)、.ElvaTo.include:(Content-* 行と空行の付いたテキスト
		/// ファイルを)、.ElvaTo.includeDirect:(ファイルをそのまま)。X-Subject-encoding はヘッダの符号化に使い、送らない。
		/// </summary>
		public int createMail_txREAL(string src, string prefix, out string textFname, out string attFname, ref MonitoredInt terminate)
		{
			textFname = null; attFname = null;
			string text = null, cs = "UTF-8";
			int cp = 65001;
			try { new KjLog(src, false).readFileContents(ref text, ref cs, ref cp); } catch { }
			if (text == null) return -1;
			string[] lines = text.Replace("\r\n", "\n").Split('\n');
			string boundary = "----=_Part_" + Guid.NewGuid().ToString("N");
			string hdrEnc = "UTF-8";
			bool multipart = false;
			List<string> heads = new List<string>();
			List<string> attach = new List<string>();
			MemoryStream body = new MemoryStream();
			int n = 0;
			// ヘッダ部
			for (; n < lines.Length; n++) {
				string l = lines[n];
				if (l.StartsWith("##ElvaTo.CMD##")) {
					string c = l.Substring(14);
					if (c.StartsWith("DATE ")) { int off; string tz = KjTime.convTime_tZone(c.Substring(5).Trim(), "+0000", out off); heads.Add("Date: " + DateTime.UtcNow.AddMinutes(off).ToString("ddd, dd MMM yyyy HH:mm:ss ", System.Globalization.CultureInfo.InvariantCulture) + tz); }
					else if (c.StartsWith("ID")) {
						MessageID = "<" + DateTime.Now.ToString("yyyyMMddHHmmss") + "." + Guid.NewGuid().ToString("N").Substring(0, 12) + "@" + Environment.MachineName + ">";
						heads.Add("Message-ID: " + MessageID);
					}
					else if (c.StartsWith("MULTIPART-MIXED")) multipart = true;
					else if (c.StartsWith("Attachment")) { multipart = true; attach.Add(c.Substring(10)); }
					continue;
				}
				if (l.Length == 0) { n++; break; }
				if (l.StartsWith("X-Subject-encoding:", StringComparison.OrdinalIgnoreCase)) { hdrEnc = l.Substring(19).Trim(); continue; }
				heads.Add(l);
			}
			// 本文
			bool inPart = false;
			for (; n < lines.Length; n++) {
				if (terminate != null && terminate.Value != 0) return -9;
				string l = lines[n];
				if (l.StartsWith("##ElvaTo.CMD##BOUNDARY")) {
					if (l.EndsWith("--")) {
						foreach (string a in attach) { write(body, "--" + boundary + "\r\n"); if (!writeFilePart(body, a)) return -6; }
						attach.Clear();
						write(body, "--" + boundary + "--\r\n");
					} else {
						write(body, "--" + boundary + "\r\n");
					}
					inPart = true;
					continue;
				}
				if (l.StartsWith("##ElvaTo.CMD##INC")) {
					if (!writeFilePart(body, l.Substring(17))) return -6;
					continue;
				}
				if (l.StartsWith(".ElvaTo.encodeThis:")) {
					StringBuilder sb = new StringBuilder();
					for (n++; n < lines.Length && !lines[n].StartsWith(".ElvaTo.encodeEnd:"); n++) sb.Append(lines[n]).Append("\r\n");
					string prm = l.Substring(19);
					byte[] dat = textBytes(sb.ToString(), param(prm, "send-charset") ?? "UTF-8");
					writeTextPart(body, multipart ? null : heads, prm, dat, param(prm, "as") ?? "text/plain");
					continue;
				}
				if (l.StartsWith(".ElvaTo.include:")) {
					string prm = l.Substring(16);
					string t;
					try { t = File.ReadAllText(param(prm, "file"), enc(param(prm, "src-charset") ?? "UTF-8")); } catch { return -6; }
					// the file is a ready part: its own Content-* lines, a blank line, then the text
					int e = t.IndexOf("\r\n\r\n", StringComparison.Ordinal);
					writeTextPart(body, multipart ? null : heads, prm, textBytes(t.Substring(e + 4), param(prm, "send-charset") ?? "UTF-8"), null, t.Substring(0, e).Split(new[] { "\r\n" }, StringSplitOptions.None));
					continue;
				}
				if (l.StartsWith(".ElvaTo.includeDirect:")) {
					string prm = l.Substring(22);
					byte[] f;
					try { f = File.ReadAllBytes(param(prm, "file")); } catch { return -6; }
					write(body, "Content-Type: " + (param(prm, "cType") ?? "application/octet-stream") + "\r\n\r\n");
					body.Write(f, 0, f.Length);
					write(body, "\r\n");
					continue;
				}
				if (!multipart && !inPart && body.Length == 0 && !heads.Exists(h => h.StartsWith("Content-Type:", StringComparison.OrdinalIgnoreCase))) {
					// 指示の無い本文は UTF-8
					StringBuilder sb = new StringBuilder();
					for (; n < lines.Length; n++) sb.Append(lines[n]).Append("\r\n");
					writeTextPart(body, heads, "", Encoding.UTF8.GetBytes(sb.ToString().TrimEnd('\r', '\n') + "\r\n"), "text/plain");
					break;
				}
				write(body, l + "\r\n");
			}
			if (attach.Count > 0) {
				// Attachment 指示で境界線の無い本文: 本文を最初の部分に、ファイルを次の部分に
				MemoryStream mp = new MemoryStream();
				write(mp, "--" + boundary + "\r\nContent-Type: text/plain; charset=UTF-8\r\nContent-Transfer-Encoding: 8bit\r\n\r\n");
				body.WriteTo(mp);
				foreach (string a in attach) { write(mp, "\r\n--" + boundary + "\r\n"); if (!writeFilePart(mp, a)) return -6; }
				write(mp, "--" + boundary + "--\r\n");
				body = mp;
			}
			if (multipart) heads.Add("Content-Type: multipart/mixed; boundary=\"" + boundary + "\"");
			MemoryStream all = new MemoryStream();
			foreach (string h in heads) write(all, encodeHeader(h, hdrEnc) + "\r\n");
			write(all, "\r\n");
			body.WriteTo(all);
			// x.mail.txt becomes x.mail.<prefix> (the sender's pattern); the source is consumed
			textFname = KjFile.createFilename_swapExtension(src, prefix);
			try { File.WriteAllBytes(textFname, all.ToArray()); } catch { return -1; }
			KjFile.Delete(src);
			return 0;
		}

		private static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");
		private static void write(Stream s, string ascii) { byte[] b = Latin1.GetBytes(ascii); s.Write(b, 0, b.Length); }
		private static Encoding enc(string name) { try { return Encoding.GetEncoding(name); } catch { return Encoding.UTF8; } }
		private static byte[] textBytes(string t, string charset) { return enc(charset).GetBytes(t); }

		// 'name=value' または 'name="value"'
		private static string param(string prm, string name)
		{
			Match m = Regex.Match(prm, "(?:^|\\s)" + Regex.Escape(name) + "=(\"([^\"]*)\"|(\\S+))");
			return m.Success ? (m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value) : null;
		}

		// ASCII 以外を含むヘッダ値は encoded-word (B) にする
		private static string encodeHeader(string h, string charset)
		{
			int c = h.IndexOf(':');
			if (c < 0) return h;
			string v = h.Substring(c + 1).Trim();
			bool ascii = true;
			foreach (char ch in v) if (ch > 0x7e) ascii = false;
			if (ascii) return h;
			Encoding e = enc(charset);
			return h.Substring(0, c) + ": =?" + charset + "?B?" + Convert.ToBase64String(e.GetBytes(v)) + "?=";
		}

		// テキストの部分。heads があれば(単一部分のメール)Content-* はメールのヘッダに入れる
		private static void writeTextPart(Stream body, List<string> heads, string prm, byte[] dat, string ctype, string[] own = null)
		{
			string cte = param(prm, "send-ctEnc") ?? "8bit";
			string cset = param(prm, "send-charset") ?? "UTF-8";
			List<string> h = new List<string>();
			h.Add("Content-Type: " + ctype + "; charset=" + cset + (param(prm, "name") != null ? "; name=\"" + param(prm, "name") + "\"" : ""));
			h.Add("Content-Transfer-Encoding: " + cte);
			if (param(prm, "cDisposition") != null) h.Add("Content-Disposition: " + param(prm, "cDisposition") + (param(prm, "name") != null ? "; filename=\"" + param(prm, "name") + "\"" : ""));
			if (own != null) h = new List<string>(own);
			if (heads != null) heads.AddRange(h); else foreach (string l in h) write(body, l + "\r\n");
			if (heads == null) write(body, "\r\n");
			if (cte.Equals("base64", StringComparison.OrdinalIgnoreCase)) write(body, Convert.ToBase64String(dat, Base64FormattingOptions.InsertLineBreaks) + "\r\n");
			else body.Write(dat, 0, dat.Length);
		}

		// as="ctype" file="path" filename="name" の部分を base64 で
		private static bool writeFilePart(Stream body, string prm)
		{
			string file = param(prm, "file");
			byte[] f;
			try { f = File.ReadAllBytes(file); } catch { return false; }
			string name = param(prm, "filename") ?? Path.GetFileName(file);
			string ctype = param(prm, "as") ?? MailAnalyze.get_cType(name, "application/octet-stream");
			string fnEnc = param(prm, "filename-encType") ?? "UTF-8";
			bool ascii = true;
			foreach (char ch in name) if (ch > 0x7e || ch < 0x20) ascii = false;
			string dispName = ascii ? "filename=\"" + name + "\""
				: param(prm, "cDisposition-rfc2231") == "true" ? MailAnalyze.create_rfc2231filename(name, fnEnc, "filename")
				: "filename=\"" + encodeHeader("x:" + name, fnEnc).Substring(3) + "\"";
			string ctName = ascii || param(prm, "cType-rfc2231") != "true" ? "name=\"" + (ascii ? name : encodeHeader("x:" + name, fnEnc).Substring(3)) + "\"" : MailAnalyze.create_rfc2231filename(name, fnEnc, "name");
			write(body, "Content-Type: " + ctype + "; " + ctName + "\r\nContent-Transfer-Encoding: base64\r\nContent-Disposition: attachment; " + dispName + "\r\n\r\n");
			write(body, Convert.ToBase64String(f, Base64FormattingOptions.InsertLineBreaks) + "\r\n");
			return true;
		}

		/// <summary>
		/// メールファイルを送る(MAIL FROM/RCPT TO は From/To/Cc/Bcc ヘッダから)。受け付けられない宛先は RcptToError に。
		/// ret: 送ったバイト数、負はエラー。
		/// </summary>
		public int sendFile2(string fname, int splitSize, bool dummy)
		{
			RcptToError.deleteALL_wM();
			string mail;
			try { mail = Latin1.GetString(File.ReadAllBytes(fname)); } catch { return -1; }
			if (terminateSignal != null && File.Exists(terminateSignal)) return -9;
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
				_nc.send(Latin1.GetBytes(body));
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
				case -6: return "a file to attach or include cannot be read";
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
