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
	/// IMAP4rev1 のクライアント(1 セッション)。メソッドは "OK:..." / "NG:..." を返す。
	/// メールボックス名は修正 UTF-7 のまま受け取る。
	/// </summary>
	public class Imap4
	{
		private class Resp
		{
			public string text;
			public List<byte[]> lits = new List<byte[]>();
		}

		private string _server;
		private int _port;
		private SecuProtoFlags _secu;
		private string _protoLogFile;
		private NetConn _nc;
		private int _tagSeq = 0;
		private DbgLog _log;
		private long _lastTicks = DateTime.Now.Ticks;
		private string _selected;

		public StringUtil Cfg;
		public int RetrMaxSize = -1;
		public string ServerId = "";
		public bool debug_SSL;
		public string[] TrashInf;
		private string _trashBox, _trashDelim;

		public Imap4(string server, int port, SecuProtoFlags secu, string protoLogFile)
		{
			_server = server;
			_port = port;
			_secu = secu;
			_protoLogFile = protoLogFile;
		}

		public void set_log(DbgLog log) { _log = log; }
		private void log(string s) { if (_log != null) _log.wLog("[Imap4]" + s); }
		private void protoLog(string s)
		{
			if (_protoLogFile == null) return;
			try { File.AppendAllText(_protoLogFile, DateTime.Now.ToString("HH:mm:ss ") + s + "\r\n"); } catch { }
		}

		/// <summary>最後に使ってからの秒数</summary>
		public int PastSec { get { return (int)((DateTime.Now.Ticks - _lastTicks) / TimeSpan.TicksPerSecond); } }
		public string TrashBox { get { return _trashBox; } }
		public void set_trashBox(string delim, string box) { _trashDelim = delim; _trashBox = box; }

		#region セッション
		public string connect(int msec)
		{
			_nc = new NetConn();
			_nc.log = debug_SSL ? _log : null;
			string r = _nc.open(_server, _port, msec);
			if (r.StartsWith("NG", StringComparison.Ordinal)) { _nc = null; return "NG:" + r.Substring(3); }
			if (_secu == SecuProtoFlags.Type_SSL3 || _secu == SecuProtoFlags.Type_TLS) {
				r = _nc.startTls(_server, _secu == SecuProtoFlags.Type_SSL3 ? SecuProtoFlags.SSL3 : SecuProtoFlags.TLS1);
				if (r.StartsWith("NG", StringComparison.Ordinal)) { Dispose(); return "NG:" + r.Substring(3); }
			}
			string g = _nc.readLine();
			protoLog("S: " + g);
			if (g == null || !g.StartsWith("* OK", StringComparison.OrdinalIgnoreCase)) { Dispose(); return "NG: greeting " + g; }
			return "OK: " + g;
		}

		public string login(string user, string pass, int msec)
		{
			List<Resp> rs;
			string r = command("LOGIN " + quote(user) + " " + quote(pass), msec, out rs, "LOGIN ***");
			if (r.StartsWith("OK:")) ServerId = _server + ",::;" + _port + ",::;" + user;
			return r;
		}

		public string login_cramMD5(string user, string pass)
		{
			if (_nc == null) return "NG: not connected";
			string tag = "A" + (++_tagSeq).ToString("D4");
			try {
				_nc.sendLine(tag + " AUTHENTICATE CRAM-MD5");
				string l = _nc.readLine();
				if (l == null || !l.StartsWith("+")) return "NG: " + l;
				byte[] chal = Convert.FromBase64String(l.Substring(1).Trim());
				_nc.sendLine(Convert.ToBase64String(Encoding.UTF8.GetBytes(user + " " + KjSmtp.hmacMd5Hex(pass, chal))));
				while ((l = _nc.readLine()) != null && !l.StartsWith(tag + " ")) { }
				if (l == null) return "NG: disconnected";
				string st = l.Substring(tag.Length + 1);
				if (!st.StartsWith("OK", StringComparison.OrdinalIgnoreCase)) return "NG: " + st;
				ServerId = _server + ",::;" + _port + ",::;" + user;
				return "OK: " + st;
			} catch (Exception ex) {
				return "NG: " + ex.Message;
			}
		}

		public string logout(int msec, bool wait)
		{
			List<Resp> rs;
			string r = _nc == null ? "OK: not connected" : command("LOGOUT", msec, out rs);
			Dispose();
			return r;
		}

		public void Dispose()
		{
			if (_nc != null) _nc.close();
			_nc = null;
			_selected = null;
		}

		/// <summary>受信済みで読まれていない応答は残さない(送受信は同期なので空)。</summary>
		public void clear_recv()
		{
		}

		public string unSelect(int msec)
		{
			List<Resp> rs;
			string r = command("UNSELECT", msec, out rs);
			if (r.StartsWith("NG:")) r = command("CLOSE", msec, out rs);
			_selected = null;
			return r;
		}
		#endregion

		#region 送受信
		private static string quote(string s)
		{
			return "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
		}

		// タグ付きコマンドを送り、タグ付き応答までの応答行(リテラル付き)を集める
		private string command(string cmd, int msec, out List<Resp> resps, string logCmd = null, byte[] literal = null)
		{
			resps = new List<Resp>();
			if (_nc == null) return "NG: not connected";
			_lastTicks = DateTime.Now.Ticks;
			string tag = "A" + (++_tagSeq).ToString("D4");
			try {
				if (msec > 0) _nc.TimeoutMsec = msec;
				protoLog("C: " + tag + " " + (logCmd ?? cmd));
				_nc.sendLine(tag + " " + cmd);
				if (literal != null) {
					string c = _nc.readLine();
					if (c == null || !c.StartsWith("+")) return "NG: " + c;
					_nc.send(literal);
					_nc.sendLine("");
				}
				while (true) {
					Resp r = new Resp();
					StringBuilder sb = new StringBuilder();
					while (true) {
						string l = _nc.readLine();
						if (l == null) return "NG: disconnected";
						sb.Append(l);
						Match m = Regex.Match(l, "\\{(\\d+)\\}$");
						if (!m.Success) break;
						MemoryStream ms = new MemoryStream();
						_nc.readBytes(long.Parse(m.Groups[1].Value), ms, null);
						r.lits.Add(ms.ToArray());
					}
					r.text = sb.ToString();
					protoLog("S: " + (r.text.Length > 300 ? r.text.Substring(0, 300) : r.text));
					if (r.text.StartsWith(tag + " ")) {
						string st = r.text.Substring(tag.Length + 1);
						if (st.StartsWith("OK", StringComparison.OrdinalIgnoreCase)) return "OK: " + st;
						return "NG: " + st;
					}
					resps.Add(r);
				}
			} catch (Exception ex) {
				log("[command][!] " + ex.Message);
				Dispose();
				return "NG:TIMEOUT: " + ex.Message;
			}
		}

		// SELECT して状態(uidvalidity, exists, uidnext)を返す
		private string select(string box, int msec, out LSutil status, out long validity)
		{
			List<Resp> rs;
			status = new LSutil();
			validity = -1;
			string r = command("SELECT " + quote(box), msec, out rs);
			if (!r.StartsWith("OK:")) return r;
			_selected = box;
			foreach (Resp p in rs) {
				Match m = Regex.Match(p.text, "\\[(UIDVALIDITY|UIDNEXT) (\\d+)\\]", RegexOptions.IgnoreCase);
				if (m.Success) status.put_nM(long.Parse(m.Groups[2].Value), m.Groups[1].Value.ToLowerInvariant());
				m = Regex.Match(p.text, "^\\* (\\d+) (EXISTS|RECENT)", RegexOptions.IgnoreCase);
				if (m.Success) status.put_nM(long.Parse(m.Groups[1].Value), m.Groups[2].Value.ToLowerInvariant());
			}
			validity = status.getLong_byString_nM("uidvalidity", -1);
			return r;
		}

		private static long fetchItem(string text, string name)
		{
			Match m = Regex.Match(text, "\\b" + name + " (\\d+)", RegexOptions.IgnoreCase);
			return m.Success ? long.Parse(m.Groups[1].Value) : -1;
		}

		private static string fetchFlags(string text)
		{
			Match m = Regex.Match(text, "FLAGS (\\([^)]*\\))", RegexOptions.IgnoreCase);
			return m.Success ? m.Groups[1].Value : "()";
		}
		#endregion

		#region メール
		public string getHeaders(string box, ref int timeout, out BindataUtil headers, out FetchInfo fetchInfo, out long validity, out LSutil statusInfo)
		{
			headers = null; fetchInfo = null;
			string r = select(box, timeout, out statusInfo, out validity);
			if (!r.StartsWith("OK:")) return r;
			if (statusInfo.getLong_byString_nM("exists", 0) < 1) { headers = new BindataUtil(null, 0); fetchInfo = new FetchInfo(); return r; }
			return fetchHeaders("1:*", timeout, out headers, out fetchInfo);
		}

		public string getHeaders_byUid(string box, string uids, ref int timeout, ref long validity, out BindataUtil headers, out FetchInfo fetchInfo, out LSutil statusInfo)
		{
			headers = null; fetchInfo = null;
			long v;
			string r = select(box, timeout, out statusInfo, out v);
			if (!r.StartsWith("OK:")) return r;
			if (validity >= 0 && v != validity) return "NG: UIDVALIDITY changed " + validity + " → " + v;
			validity = v;
			return fetchHeaders(uids, timeout, out headers, out fetchInfo);
		}

		private string fetchHeaders(string uids, int timeout, out BindataUtil headers, out FetchInfo fetchInfo)
		{
			headers = new BindataUtil(null, 0);
			fetchInfo = new FetchInfo();
			List<Resp> rs;
			string r = command("UID FETCH " + uids + " (UID FLAGS RFC822.SIZE BODY.PEEK[HEADER])", timeout, out rs);
			if (!r.StartsWith("OK:")) return r;
			foreach (Resp p in rs) {
				if (p.lits.Count < 1 || p.text.IndexOf(" FETCH ", StringComparison.OrdinalIgnoreCase) < 0) continue;
				int idx = fetchInfo.Add(fetchItem(p.text, "UID"), fetchFlags(p.text), fetchItem(p.text, "RFC822.SIZE"));
				headers.putDirect(p.lits[0]);
			}
			return r;
		}

		/// <summary>flags: uid → "(\Seen ...)"、status: uidvalidity 等</summary>
		public string getFlags(string box, ref int timeout, ref long validity, out LSutil flags, out LSutil status)
		{
			flags = new LSutil();
			long v;
			string r = select(box, timeout, out status, out v);
			if (!r.StartsWith("OK:")) return r;
			validity = v;
			if (status.getLong_byString_nM("exists", 0) < 1) return r;
			List<Resp> rs;
			r = command("UID FETCH 1:* (UID FLAGS)", timeout, out rs);
			foreach (Resp p in rs) {
				long uid = fetchItem(p.text, "UID");
				if (uid >= 0) flags.put_nM(uid, fetchFlags(p.text));
			}
			return r;
		}

		private byte[] fetchBody(string box, long uid, string part, ref int timeout, out int size)
		{
			size = -1;
			List<Resp> rs;
			if (box != _selected) {
				LSutil st; long v;
				if (!select(box, timeout, out st, out v).StartsWith("OK:")) return null;
			}
			string sect = "BODY.PEEK[" + part + "]" + (RetrMaxSize > 0 && part == "" ? "<0." + RetrMaxSize + ">" : "");
			if (!command("UID FETCH " + uid + " (" + sect + ")", timeout, out rs).StartsWith("OK:")) return null;
			foreach (Resp p in rs) {
				if (p.lits.Count > 0) { size = p.lits[0].Length; return p.lits[0]; }
			}
			return null;
		}

		public byte[] fetchTheMail(string box, long uid, ref int timeout, out int size)
		{
			return fetchBody(box, uid, "", ref timeout, out size);
		}

		public byte[] fetchTheMailHeader(string box, long uid, ref int timeout, out int size)
		{
			return fetchBody(box, uid, "HEADER", ref timeout, out size);
		}

		public string copyMails(string src, long validity, string uids, string dst, ref int timeout)
		{
			LSutil st; long v;
			string r = select(src, timeout, out st, out v);
			if (!r.StartsWith("OK:")) return r;
			if (validity >= 0 && v != validity) return "NG: UIDVALIDITY changed";
			List<Resp> rs;
			return command("UID COPY " + uids + " " + quote(dst), timeout, out rs);
		}

		public string moveMails(string src, long validity, string uids, string dst, ref int timeout)
		{
			string r = copyMails(src, validity, uids, dst, ref timeout);
			if (!r.StartsWith("OK:")) return r;
			List<Resp> rs;
			r = command("UID STORE " + uids + " +FLAGS.SILENT (\\Deleted)", timeout, out rs);
			if (!r.StartsWith("OK:")) return r;
			return command("EXPUNGE", timeout, out rs);
		}

		/// <summary>op: '+' 追加、'-' 削除、他は置換え</summary>
		public string setMessageFlags(string box, long validity, string uids, char op, string flags, ref int timeout)
		{
			if (box != _selected) {
				LSutil st; long v;
				string r0 = select(box, timeout, out st, out v);
				if (!r0.StartsWith("OK:")) return r0;
				if (validity >= 0 && v != validity) return "NG: UIDVALIDITY changed";
			}
			List<Resp> rs;
			string o = op == '+' ? "+" : op == '-' ? "-" : "";
			return command("UID STORE " + uids + " " + o + "FLAGS.SILENT (" + flags + ")", timeout, out rs);
		}

		public string setMessageFlags_deleted(string box, long validity, string uids, ref int timeout)
		{
			return setMessageFlags(box, validity, uids, '+', "\\Deleted", ref timeout);
		}
		public string setMessageFlags_deleted(string box, long validity, long uid, ref int timeout)
		{
			return setMessageFlags_deleted(box, validity, uid.ToString(), ref timeout);
		}
		public string setMessageFlags_flagged(string box, long validity, string uids, ref int timeout)
		{
			return setMessageFlags(box, validity, uids, '+', "\\Flagged", ref timeout);
		}
		public string setMessageFlags_unflagged(string box, long validity, string uids, ref int timeout)
		{
			return setMessageFlags(box, validity, uids, '-', "\\Flagged", ref timeout);
		}

		/// <summary>files の各行 [0] のファイルを APPEND する。ret: 1=成功 / -1=失敗 を番号に、ファイル名を値に。</summary>
		public StringUtil uploadMails(ref SSSutil files, int flagsMode, string tZone, string dst, ref int timeout)
		{
			StringUtil ret = new StringUtil(null, 0);
			for (int i = 0; files != null && i < files.Length; i++) {
				string[] vals = files.get_nM(i);
				if (vals == null || vals[0] == null) continue;
				string r;
				try {
					byte[] mail = File.ReadAllBytes(vals[0]);
					List<Resp> rs;
					r = command("APPEND " + quote(dst) + " (\\Seen) {" + mail.Length + "}", timeout, out rs, null, mail);
				} catch (Exception ex) {
					r = "NG: " + ex.Message;
				}
				ret.putNS(r.StartsWith("OK:") ? 1 : -1, vals[0]);
			}
			return ret;
		}
		#endregion

		#region フォルダ
		/// <summary>LIST の結果。行ごとに (名前空間, LIST 応答行を CRLF で連結, 名前空間, 区切り文字)。</summary>
		public string dir(out SSSutil dirs, ref int timeout, int depth)
		{
			dirs = new SSSutil();
			List<Resp> rs;
			string r = command("LIST \"\" \"*\"", timeout, out rs);
			if (!r.StartsWith("OK:")) return r;
			StringBuilder sb = new StringBuilder();
			string delim = "";
			foreach (Resp p in rs) {
				if (!p.text.StartsWith("* LIST", StringComparison.OrdinalIgnoreCase)) continue;
				string name = list_name(p);
				if (name.Split(new string[] { delim.Length > 0 ? delim : "\u0001" }, StringSplitOptions.None).Length > depth) continue;
				sb.Append(list_text(p, name)).Append("\r\n");
				Match m = Regex.Match(p.text, "\\) \"(.)\"");
				if (m.Success) delim = m.Groups[1].Value;
			}
			dirs.put_nM("", sb.ToString(), "", delim);
			return r;
		}

		public string dir_doList(char wildcard, string nameInfo, ref int timeout, ref SSSutil sss)
		{
			if (sss == null) sss = new SSSutil();
			List<Resp> rs;
			string r = command("LIST \"\" " + quote(nameInfo + wildcard), timeout, out rs);
			if (!r.StartsWith("OK:")) return r;
			StringBuilder sb = new StringBuilder();
			foreach (Resp p in rs) {
				if (p.text.StartsWith("* LIST", StringComparison.OrdinalIgnoreCase)) sb.Append(list_text(p, list_name(p))).Append("\r\n");
			}
			if (sb.Length > 0) sss.put_nM(nameInfo, sb.ToString(), null);
			return r;
		}

		// LIST 応答の名前(リテラルや引用符無しも)
		private static string list_name(Resp p)
		{
			if (p.lits.Count > 0) return Encoding.UTF8.GetString(p.lits[0]);
			Match m = Regex.Match(p.text, "\\) (?:NIL|\"(?:[^\"\\\\]|\\\\.)*\") (.*)$", RegexOptions.IgnoreCase);
			return m.Success ? m.Groups[1].Value.Trim('"') : "";
		}

		// 名前を必ず引用符で括った LIST 行
		private static string list_text(Resp p, string name)
		{
			Match m = Regex.Match(p.text, "^(.*?\\) (?:NIL|\"(?:[^\"\\\\]|\\\\.)*\")) ", RegexOptions.IgnoreCase);
			return (m.Success ? m.Groups[1].Value : p.text) + " \"" + name + "\"";
		}

		/// <summary>"区切り,::;名前" から LIST の基点(名前+区切り)を作る。sY は UTF-8 の名前。</summary>
		public string convToNameInfo(string sdsm, out string sD, out string sM, out string sY)
		{
			sD = sM = sY = null;
			if (sdsm == null) return null;
			string[] p = sdsm.Split(new string[] { ",::;" }, StringSplitOptions.None);
			if (p.Length < 2 || p[p.Length - 1].Length < 1) return null;
			sM = p[p.Length - 1];
			sD = p[p.Length - 2];
			sY = new ModUtf7().fromModUtf7(sM);
			return convToNameInfo_u7(sM, sD);
		}

		public string convToNameInfo_u7(string box, string delim)
		{
			if (KjString.isNOZLS(box)) return null;
			if (KjString.isNOZLS(delim) || box.EndsWith(delim)) return box;
			return box + delim;
		}

		public string createMailBox(string box, int msec)
		{
			List<Resp> rs;
			return command("CREATE " + quote(box), msec, out rs);
		}
		public string subscribeMailBox(string box, int msec)
		{
			List<Resp> rs;
			return command("SUBSCRIBE " + quote(box), msec, out rs);
		}
		public string deleteMailBox(string box, int msec)
		{
			List<Resp> rs;
			if (box == _selected) unSelect(msec);
			return command("DELETE " + quote(box), msec, out rs);
		}
		#endregion
	}
}
