using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using TorveNix;
using SecBase;

namespace KjTcpIp
{
	/// <summary>
	/// HTTP/HTTPS の 1 回のアクセス。init_getHeader()/init_postHeader()/init_header() で接続先(プロキシ
	/// または Web サーバ)とリクエストを決め、getWebPage() で送受信する。isRelocated() が次の URL を返す。
	/// クッキーは TripleStr(名前, 値, "ドメイン\tパス") に溜める。
	/// </summary>
	public class HttpAccess
	{
		public delegate bool DLG_notice(int id, int recvSz, int totalSz, object userInfo);
		public delegate void NoticeStateDelegate(int id, long sz, char status);

		public static MonitoredString Header_UserAgent_Default = new MonitoredString("Mozilla/5.0 (Windows NT 6.1; rv:52.0) Gecko/20100101 Firefox/52.0");
		public static string TimeZone = "+0900";
		public static int standardTimeoutSec = 60;
		public static int isRelocated_BitNum_Standard = 3;

		public DbgLog log;
		public int minimumWaitMsec = 0;
		public DLG_notice mDLG_notice;
		public object dlg_NoticeUserInfo;
		public NoticeStateDelegate NoticeDLG;
		public bool DiscardMode;
		public bool Hd_simpleMode;
		public string Header_AcceptLang = "ja,en-us;q=0.7,en;q=0.3";
		public string Header_AcceptChar = null;
		public bool Header_NoCache = true;
		public byte[] PostData;
		public SSSutil SSSutil2;

		public MonitoredInt ResultCode = new MonitoredInt(0);
		public int ResultCode_getWebPage = 0;	// 1:OK 2:接続不可 3:送受信エラー 4:中断 5:再試行
		public string PageTextBody;
		public string PageHeaders;
		public string URL;
		public byte[] ReceivedBinary;
		public int ReceivedBinarySize;
		public bool textMode;
		public bool isText;
		public string EncType_webPageBody;

		private string _userAgent, _referer, _workDir;
		private string _server;
		private int _port;
		private bool _absUri;
		private string _method = "GET";
		private string _ctype;
		private StringBuilder _addHeaders = new StringBuilder();
		private string _cookieLine;
		private System.Collections.Generic.List<string[]> _resHeaders;

		public HttpAccess(string userAgent, string url, string referer, bool preResolve, string workDir)
		{
			_userAgent = userAgent;
			URL = url;
			UrlRegularize(ref URL);
			_referer = referer;
			_workDir = workDir;
		}

		public void set_log(DbgLog l) { log = l; }
		private void wLog(string s) { if (log != null) log.wLog("[HttpAccess]" + s); }

		public void addHeader(string line)
		{
			if (!KjString.isNOZLS(line)) _addHeaders.Append(line.TrimEnd('\r', '\n')).Append("\r\n");
		}

		#region リクエストの準備
		public bool init_getHeader(string server, int port, bool absoluteUri, bool isResponseChk)
		{
			return init_header(server, port, absoluteUri, "GET", isResponseChk, null);
		}

		public bool init_postHeader(string server, int port, bool absoluteUri, string contentType, byte[] postData)
		{
			PostData = postData;
			return init_header(server, port, absoluteUri, "POST", true, contentType);
		}

		public bool init_header(string server, int port, bool absoluteUri, string method, bool isResponseChk, string contentType)
		{
			Uri direct;
			// No server given (004 ElvaTo_httpGet without a proxy): straight to the URL's host.
			if (KjString.isNOZLS(server) && Uri.TryCreate(URL, UriKind.Absolute, out direct)) { server = direct.Host; port = direct.Port; }
			if (KjString.isNOZLS(server) || port < 1 || KjString.isNOZLS(URL)) return false;
			_server = server;
			_port = port;
			_absUri = absoluteUri;
			_method = method;
			_ctype = contentType;
			return true;
		}
		#endregion

		#region 送受信
		public bool getWebPage(int timeoutSec, int id, bool secure)
		{
			ResultCode.Value = 0;
			PageTextBody = null; PageHeaders = null; ReceivedBinary = null; ReceivedBinarySize = 0;
			if (_server == null) { ResultCode_getWebPage = 2; return false; }
			if (timeoutSec <= 0) timeoutSec = standardTimeoutSec;
			int waitMsec = Math.Max(timeoutSec * 1000, minimumWaitMsec);
			Uri u;
			if (!Uri.TryCreate(URL, UriKind.Absolute, out u)) { ResultCode_getWebPage = 2; return false; }
			bool viaProxy = !(string.Equals(u.Host, _server, StringComparison.OrdinalIgnoreCase) && u.Port == _port);
			NetConn nc = new NetConn();
			nc.log = log;
			try {
				notice(id, 0, 'C');
				string r = nc.open(_server, _port, waitMsec);
				if (r.StartsWith("NG", StringComparison.Ordinal)) {
					wLog("[getWebPage] " + r);
					ResultCode_getWebPage = 2;
					return false;
				}
				if (secure && viaProxy) {
					nc.sendLine("CONNECT " + u.Host + ":" + u.Port + " HTTP/1.1\r\nHost: " + u.Host + ":" + u.Port + "\r\n");
					string st = nc.readLine();
					string l;
					while ((l = nc.readLine()) != null && l.Length > 0) { }
					if (st == null || st.Split(' ').Length < 2 || !st.Split(' ')[1].StartsWith("2")) {
						wLog("[getWebPage] CONNECT refused: " + st);
						ResultCode_getWebPage = 2;
						return false;
					}
					viaProxy = false;
				}
				if (secure) {
					r = nc.startTls(u.Host, SecuProtoFlags.Default);
					if (r.StartsWith("NG", StringComparison.Ordinal)) {
						wLog("[getWebPage] " + r);
						ResultCode_getWebPage = 2;
						return false;
					}
				}
				byte[] req = build_request(u, viaProxy && _absUri);
				nc.send(req);
				return receive(nc, id);
			} catch (Exception ex) {
				wLog("[getWebPage][!] " + ex.Message);
				ResultCode_getWebPage = 3;
				return false;
			} finally {
				nc.close();
				notice(id, ReceivedBinarySize, 'E');
			}
		}

		private void notice(int id, long sz, char status)
		{
			if (NoticeDLG != null) try { NoticeDLG(id, sz, status); } catch { }
		}

		private byte[] build_request(Uri u, bool absolute)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append(_method).Append(' ').Append(absolute ? u.AbsoluteUri.Split('#')[0] : u.PathAndQuery).Append(" HTTP/1.1\r\n");
			sb.Append("Host: ").Append(u.IsDefaultPort ? u.Host : u.Host + ":" + u.Port).Append("\r\n");
			sb.Append("User-Agent: ").Append(_userAgent ?? Header_UserAgent_Default.Value).Append("\r\n");
			if (!Hd_simpleMode) {
				sb.Append("Accept: */*\r\n");
				if (!KjString.isNOZLS(Header_AcceptLang)) sb.Append("Accept-Language: ").Append(Header_AcceptLang).Append("\r\n");
				if (!KjString.isNOZLS(Header_AcceptChar)) sb.Append("Accept-Charset: ").Append(Header_AcceptChar).Append("\r\n");
				sb.Append("Accept-Encoding: gzip, deflate\r\n");
				if (!KjString.isNOZLS(_referer)) sb.Append("Referer: ").Append(_referer).Append("\r\n");
				if (Header_NoCache) sb.Append("Pragma: no-cache\r\nCache-Control: no-cache\r\n");
			}
			if (_cookieLine != null) sb.Append("Cookie: ").Append(_cookieLine).Append("\r\n");
			sb.Append(_addHeaders);
			if (PostData != null || _method != "GET") {
				if (_ctype != null) sb.Append("Content-Type: ").Append(_ctype).Append("\r\n");
				sb.Append("Content-Length: ").Append(PostData == null ? 0 : PostData.Length).Append("\r\n");
			}
			sb.Append("Connection: close\r\n\r\n");
			wLog("[request]\r\n" + sb);
			byte[] head = Encoding.UTF8.GetBytes(sb.ToString());
			if (PostData == null) return head;
			byte[] all = new byte[head.Length + PostData.Length];
			head.CopyTo(all, 0);
			PostData.CopyTo(all, head.Length);
			return all;
		}

		private bool receive(NetConn nc, int id)
		{
			string status = nc.readLine();
			if (status == null) { ResultCode_getWebPage = 3; return false; }
			string[] sp = status.Split(' ');
			int code;
			ResultCode.Value = (sp.Length > 1 && int.TryParse(sp[1], out code)) ? code : -1;
			StringBuilder hs = new StringBuilder(status).Append("\r\n");
			string l;
			_resHeaders = new System.Collections.Generic.List<string[]>();
			while ((l = nc.readLine()) != null && l.Length > 0) {
				hs.Append(l).Append("\r\n");
				int c = l.IndexOf(':');
				if (c > 0) _resHeaders.Add(new string[] { l.Substring(0, c).Trim(), l.Substring(c + 1).Trim() });
			}
			PageHeaders = hs.ToString();
			wLog("[response]\r\n" + PageHeaders);

			long total = -1;
			long.TryParse(getHeaderLine("Content-Length", "-1"), out total);
			bool chunked = getHeaderLine("Transfer-Encoding", "").IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0;
			if (_method == "HEAD" || ResultCode.Value == 204 || ResultCode.Value == 304) total = 0;
			MemoryStream body = new MemoryStream();
			bool canceled = false;
			Func<long, bool> prog = got => {
				notice(id, got, 'R');
				if (mDLG_notice != null && !mDLG_notice(id, (int)(body.Length), (int)total, dlg_NoticeUserInfo)) { canceled = true; return false; }
				return true;
			};
			if (chunked) {
				while (!canceled) {
					string cl = nc.readLine();
					if (cl == null) break;
					int semi = cl.IndexOf(';');
					long n;
					if (!long.TryParse((semi >= 0 ? cl.Substring(0, semi) : cl).Trim(), System.Globalization.NumberStyles.HexNumber, null, out n)) break;
					if (n == 0) { while ((l = nc.readLine()) != null && l.Length > 0) { } break; }
					nc.readBytes(n, body, prog);
					nc.readLine();
				}
			} else {
				nc.readBytes(total, body, prog);
			}
			if (canceled) { ResultCode_getWebPage = 4; return false; }
			byte[] bin = decode_contentEncoding(body.ToArray(), getHeaderLine("Content-Encoding", ""));
			string ctype = get_replyContentType("");
			isText = isTextContents(ctype);
			textMode = isText;
			ReceivedBinarySize = bin.Length;
			if (!DiscardMode) ReceivedBinary = bin;
			if (isText && !DiscardMode) {
				string cs = get_charsetOfCtype(ctype);
				KjByte kb = new KjByte(bin, bin.Length);
				if (KjString.isNOZLS(cs)) get_charset(kb, ref cs);
				if (KjString.isNOZLS(cs)) cs = isUtf8(bin) ? "UTF-8" : "Shift_JIS";
				EncType_webPageBody = cs;
				PageTextBody = decode_text(bin, cs);
			} else {
				PageTextBody = "";
			}
			ResultCode_getWebPage = (ResultCode.Value == 503) ? 5 : 1;
			return true;
		}

		private static byte[] decode_contentEncoding(byte[] bin, string enc)
		{
			try {
				Stream s = null;
				if (enc.IndexOf("gzip", StringComparison.OrdinalIgnoreCase) >= 0) s = new GZipStream(new MemoryStream(bin), CompressionMode.Decompress);
				else if (enc.IndexOf("deflate", StringComparison.OrdinalIgnoreCase) >= 0) s = new DeflateStream(skipZlibHeader(new MemoryStream(bin)), CompressionMode.Decompress);
				if (s == null) return bin;
				MemoryStream ms = new MemoryStream();
				s.CopyTo(ms);
				return ms.ToArray();
			} catch {
				return bin;
			}
		}

		// zlib ヘッダ(2 byte)なら読み飛ばす。ヘッダでなければ(読み戻せるとき)そのまま
		public static Stream skipZlibHeader(Stream src)
		{
			long pos = src.CanSeek ? src.Position : -1;
			int b0 = src.ReadByte(), b1 = src.ReadByte();
			if (pos >= 0 && !((b0 & 0x0F) == 8 && b1 >= 0 && ((b0 << 8) | b1) % 31 == 0)) src.Position = pos;
			return src;
		}

		private static string decode_text(byte[] bin, string cs)
		{
			Encoding e;
			try { e = Encoding.GetEncoding(cs); } catch { e = Encoding.UTF8; }
			string s = e.GetString(bin);
			return s.Length > 0 && s[0] == '\uFEFF' ? s.Substring(1) : s;
		}

		private static bool isUtf8(byte[] b)
		{
			try { new UTF8Encoding(false, true).GetString(b); return true; } catch { return false; }
		}
		#endregion

		#region 受信結果
		public string getHeaderLine(string name, string def)
		{
			if (_resHeaders == null) return def;
			foreach (string[] h in _resHeaders) {
				if (h[0].Equals(name, StringComparison.OrdinalIgnoreCase)) return h[1];
			}
			return def;
		}

		public string get_replyContentType(string def)
		{
			return getHeaderLine("Content-Type", def);
		}

		// ret: 書き込んだバイト数、-1: エラー
		public int get_recvBinary(string fname)
		{
			if (ReceivedBinary == null) return -1;
			try {
				KjFile.createDirectoryOfFile(fname);
				File.WriteAllBytes(fname, ReceivedBinary);
			} catch (Exception ex) {
				wLog("[get_recvBinary][!] " + ex.Message);
				return -1;
			}
			return ReceivedBinarySize;
		}

		/// <summary>
		/// 次にアクセスすべき URL。null: 完了、"": 同じ URL で再試行、他: 3xx の Location、
		/// または autoRefreshSec 秒以内の meta refresh の URL(autoRefreshSec&lt;0 なら meta refresh は見ない)。
		/// </summary>
		public string isRelocated(int autoRefreshSec = 3)
		{
			int c = ResultCode.Value;
			if (ResultCode_getWebPage == 5) return "";
			if (c >= 300 && c < 400 && c != 304) {
				string loc = getHeaderLine("Location", null);
				return loc == null ? null : createURL(URL, loc);
			}
			if (autoRefreshSec < 0 || !isText || PageTextBody == null) return null;
			Match m = Regex.Match(PageTextBody, "<meta[^>]+http-equiv\\s*=\\s*[\"']?refresh[^>]*>", RegexOptions.IgnoreCase);
			if (!m.Success) return null;
			Match m2 = Regex.Match(m.Value, "content\\s*=\\s*[\"']?\\s*(\\d+)\\s*;\\s*url\\s*=\\s*([^\"'>\\s]+)", RegexOptions.IgnoreCase);
			if (!m2.Success || int.Parse(m2.Groups[1].Value) > autoRefreshSec) return null;
			return createURL(URL, convHtmlmetaToString(m2.Groups[2].Value));
		}
		#endregion

		#region クッキー
		// jar の中から url に送るものを Cookie 行にする
		public void setCookie(TripleStr jar, string url)
		{
			if (jar == null) return;
			Uri u;
			if (!Uri.TryCreate(url, UriKind.Absolute, out u)) return;
			StringBuilder sb = new StringBuilder();
			int idx = -1;
			TripleObj node = null;
			object[] row = null;
			while (true) {
				int i = jar.fetchNext(ref idx, ref row, ref node);
				if (i == jar.NullIndex || row == null) break;
				string[] dp = ((row[2] as string) ?? "\t/").Split('\t');
				string dom = dp[0].TrimStart('.');
				bool domOk = dom.Length == 0 || u.Host.Equals(dom, StringComparison.OrdinalIgnoreCase) || u.Host.EndsWith("." + dom, StringComparison.OrdinalIgnoreCase);
				if (domOk && u.AbsolutePath.StartsWith(dp.Length > 1 ? dp[1] : "/", StringComparison.Ordinal)) {
					if (sb.Length > 0) sb.Append("; ");
					sb.Append(row[0]).Append('=').Append(row[1]);
				}
			}
			_cookieLine = sb.Length > 0 ? sb.ToString() : null;
		}

		// 受信した Set-Cookie を jar に入れる(同名・同ドメイン・同パスは置換え)
		public void receivedCookies(ref TripleStr jar)
		{
			if (jar == null) jar = new TripleStr(0);
			if (_resHeaders == null) return;
			Uri u;
			Uri.TryCreate(URL, UriKind.Absolute, out u);
			foreach (string[] h in _resHeaders) {
				if (!h[0].Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase)) continue;
				string[] parts = h[1].Split(';');
				int eq = parts[0].IndexOf('=');
				if (eq <= 0) continue;
				string dom = u == null ? "" : u.Host, path = "/";
				bool expired = false;
				for (int i = 1; i < parts.Length; i++) {
					string[] kv = parts[i].Trim().Split(new char[] { '=' }, 2);
					if (kv.Length < 2) continue;
					if (kv[0].Equals("domain", StringComparison.OrdinalIgnoreCase)) dom = kv[1].Trim();
					else if (kv[0].Equals("path", StringComparison.OrdinalIgnoreCase)) path = kv[1].Trim();
					else if (kv[0].Equals("max-age", StringComparison.OrdinalIgnoreCase)) expired = kv[1].Trim().StartsWith("-") || kv[1].Trim() == "0";
					else if (kv[0].Equals("expires", StringComparison.OrdinalIgnoreCase)) { DateTime d; expired = DateTime.TryParse(kv[1].Replace("-", " "), out d) && d < DateTime.UtcNow; }
				}
				setCookieManually(ref jar, parts[0].Substring(0, eq).Trim(), expired ? null : parts[0].Substring(eq + 1).Trim(), dom, path);
			}
		}

		// value==null は削除
		public static void setCookieManually(ref TripleStr jar, string name, string value, string domain, string path)
		{
			if (jar == null) jar = new TripleStr(0);
			string dp = (domain ?? "").TrimStart('.') + "\t" + (KjString.isNOZLS(path) ? "/" : path);
			int idx = -1;
			TripleObj node = null;
			object[] row = null;
			while (true) {
				int i = jar.fetchNext(ref idx, ref row, ref node);
				if (i == jar.NullIndex || row == null) break;
				if (name.Equals(row[0] as string) && dp.Equals(row[2] as string)) {
					jar.delete(i);
					break;
				}
			}
			if (value != null) jar.add_nM(name, value, dp);
		}

		// 1 行 1 クッキー: 保存時刻(ticks)\t名前\t値\tドメイン\tパス
		public static bool saveCookie(TripleStr jar, string fname)
		{
			try {
				StringBuilder sb = new StringBuilder();
				int idx = -1;
				TripleObj node = null;
				object[] row = null;
				if (jar != null) while (true) {
					int i = jar.fetchNext(ref idx, ref row, ref node);
					if (i == jar.NullIndex || row == null) break;
					sb.Append(DateTime.UtcNow.Ticks).Append('\t').Append(row[0]).Append('\t').Append(row[1]).Append('\t').Append(row[2]).Append("\r\n");
				}
				File.WriteAllText(fname, sb.ToString());
				return true;
			} catch {
				return false;
			}
		}

		// maxAgeSec より古いものは読まない(maxAgeSec&lt;=0 は全部)。ファイルが無いか読めるものが無ければ null
		public static TripleStr loadCookie(string fname, int maxAgeSec)
		{
			TripleStr jar = new TripleStr(0);
			try {
				if (!File.Exists(fname)) return null;
				foreach (string line in File.ReadAllLines(fname)) {
					string[] f = line.Split('\t');
					long t;
					if (f.Length < 5 || !long.TryParse(f[0], out t)) continue;
					if (maxAgeSec > 0 && (DateTime.UtcNow.Ticks - t) / TimeSpan.TicksPerSecond > maxAgeSec) continue;
					setCookieManually(ref jar, f[1], f[2], f[3], f[4]);
				}
			} catch {
			}
			return jar.Length > 0 ? jar : null;	// null: nothing stored that is young enough (005's Yahoo! checker logs in again)
		}
		#endregion

		#region static
		public static string convHtmlmetaToString(string s)
		{
			return s == null ? null : WebUtility.HtmlDecode(s);
		}

		public static string createURL(string baseUrl, string rel)
		{
			if (rel == null) return baseUrl;
			rel = rel.Trim();
			try {
				if (KjString.isNOZLS(baseUrl)) return rel;
				return new Uri(new Uri(baseUrl), rel).AbsoluteUri;
			} catch {
				return rel;
			}
		}

		// 空白を除き、スキームが無ければ http:// を付ける。ret: 元の URL、"NG:..." は不正
		public static string UrlRegularize(ref string url)
		{
			string old = url;
			if (KjString.isNOZLS(url)) return KjString.NG_PREFIX + " URL is empty";
			url = url.Trim(' ', '\t', '\r', '\n', '\u3000');
			if (url.StartsWith("//")) url = "http:" + url;
			else if (url.IndexOf("://", StringComparison.Ordinal) < 0) url = "http://" + url;
			return old;
		}

		public static string get_multipartFormData(TripleStr nameValues, out string contentType)
		{
			string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
			contentType = "multipart/form-data; boundary=" + boundary;
			StringBuilder sb = new StringBuilder();
			int idx = -1;
			TripleObj node = null;
			object[] row = null;
			if (nameValues != null) while (true) {
				int i = nameValues.fetchNext(ref idx, ref row, ref node);
				if (i == nameValues.NullIndex || row == null) break;
				sb.Append("--").Append(boundary).Append("\r\nContent-Disposition: form-data; name=\"").Append(row[0]).Append("\"\r\n\r\n");
				sb.Append(row[1]).Append("\r\n");
			}
			sb.Append("--").Append(boundary).Append("--\r\n");
			return sb.ToString();
		}

		public static bool isTextContents(string ctype)
		{
			if (ctype == null) return false;
			ctype = ctype.ToLowerInvariant();
			return ctype.StartsWith("text/") || isHtml_or_Xml(ctype) || isJavaScript(ctype) || ctype.Contains("json");
		}

		public static bool isHtml_or_Xml(string ctype)
		{
			if (ctype == null) return false;
			ctype = ctype.ToLowerInvariant();
			return ctype.Contains("html") || ctype.Contains("xml");
		}

		public static bool isJavaScript(string ctype)
		{
			return ctype != null && ctype.ToLowerInvariant().Contains("javascript");
		}

		private static string get_charsetOfCtype(string ctype)
		{
			Match m = Regex.Match(ctype ?? "", "charset\\s*=\\s*[\"']?([\\w\\-]+)", RegexOptions.IgnoreCase);
			return m.Success ? m.Groups[1].Value : null;
		}

		/// <summary>本文の meta 宣言(charset=...)があれば charset をそれにする。</summary>
		public static void get_charset(KjByte body, ref string charset)
		{
			if (body == null || body.Length < 1) return;
			string head = body.getAsAscii(0, Math.Min(body.Length, 4096));
			Match m = Regex.Match(head, "<meta[^>]+charset\\s*=\\s*[\"']?([\\w\\-]+)", RegexOptions.IgnoreCase);
			if (m.Success) charset = m.Groups[1].Value;
		}
		#endregion
	}
}
