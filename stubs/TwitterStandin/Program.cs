// Stand-in for the Twitter web API and pages that 021 twitteryGirls talks to (twitter.com,
// api.twitter.com, search.twitter.com, the profile-image host, the goo.gl and bit.ly URL
// shorteners of its Urls box, the twitpic/yfrog uploads and picture pages, and the tweetsearch and
// Google tweet searches). It is an HTTP forward proxy on
// 127.0.0.1: plain requests come with an absolute URI, https ones through CONNECT (answered with
// TLS on a self-signed certificate). It keeps users, statuses, direct messages, follows,
// favourites and OAuth tokens in memory, answers the XML/HTML/Atom the client parses, and checks
// every OAuth HMAC-SHA1 signature against the application keys and tokens it issued. A protected
// user's followers come through follow requests (friendships/incoming, accept, deny); the web
// login (twitter.com/login, sessions) gives a cookie, and the profile, profile-image and
// suspended pages are made from the users it keeps. keys.example/tw_key.txt gives the client's
// application key and secret (KeysApp: the first --app) as the client's UpdateKeys reads them.
//
//   mono TwitterStandin.exe [--port 18080] [--app KEY:SECRET]... [--user NAME:PASSWORD[:protected]]... [--pfx FILE:PASSWORD]
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace TwitterStandin
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			int port = 18080;
			string pfx = null, pfxPass = "";
			Standin st = new Standin();
			for (int i = 0; i + 1 < args.Length; i += 2) {
				string[] kv = args[i + 1].Split(new[] { ':' }, 2);
				switch (args[i]) {
				case "--port": port = int.Parse(args[i + 1]); break;
				case "--app": st.AddApp(kv[0], kv.Length > 1 ? kv[1] : ""); break;
				case "--user": { string[] u = args[i + 1].Split(new[] { ':' }, 3); st.AddUser(u[0], u.Length > 1 ? u[1] : "").Protected = u.Length > 2 && u[2] == "protected"; break; }
				case "--pfx": pfx = kv[0]; pfxPass = kv.Length > 1 ? kv[1] : ""; break;
				default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
				}
			}
			st.Start(port, pfx, pfxPass);
			Console.WriteLine("TwitterStandin on 127.0.0.1:" + st.Port);
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}
	}

	public class User
	{
		public long Id;
		public string ScreenName, Name, Password, Description = "", Location = "", Url = "";
		public DateTime Created = DateTime.UtcNow;
		public byte[] Image;	// the profile image uploaded last
		public bool Protected, Suspended;	// Suspended: its profile page leads to the suspended page
		public HashSet<long> Friends = new HashSet<long>(), Followers = new HashSet<long>(), Favs = new HashSet<long>(), Blocks = new HashSet<long>();
		public HashSet<long> Incoming = new HashSet<long>();	// follow requests to a protected user
	}

	public class Status
	{
		public long Id, UserId, ReplyTo, RetweetOf;
		public string Text, Source = "web";
		public string Lat, Long;	// the location update.xml carried (lat, long), null when none
		public DateTime Created = DateTime.UtcNow;
	}

	public class UserList
	{
		public long Id, Owner;
		public string Slug, Name, Mode = "public", Description = "";
		public HashSet<long> Members = new HashSet<long>(), Subscribers = new HashSet<long>();
	}

	public class DirectMessage
	{
		public long Id, Sender, Recipient;
		public string Text;
		public DateTime Created = DateTime.UtcNow;
	}

	class Token
	{
		public string Secret, Consumer, Verifier;
		public long UserId;	// 0 while a request token is not yet authorized
		public bool Access;
	}

	class Request
	{
		public string Method, Scheme, Host, Path, Query = "", Body = "", ContentType = "", Authorization, EchoAuth, EchoProvider, Cookie = "";
		public byte[] Raw;
		public int Port;
		public Dictionary<string, string> Args = new Dictionary<string, string>(StringComparer.Ordinal);
	}

	class Reply
	{
		public int Code = 200;
		public string Type = "application/xml; charset=utf-8";
		public byte[] Body;
		public string Location, Cookie;
		public Reply(int code, string type, string body) { Code = code; Type = type; Body = Encoding.UTF8.GetBytes(body); }
	}

	public class Standin
	{
		readonly object _lock = new object();
		readonly Dictionary<string, string> _apps = new Dictionary<string, string>();
		readonly Dictionary<string, Token> _tokens = new Dictionary<string, Token>();
		readonly Dictionary<string, string> _formTokens = new Dictionary<string, string>();	// authenticity_token -> request token
		readonly Dictionary<string, long> _sessions = new Dictionary<string, long>();	// auth_token cookie -> user id
		public readonly List<User> Users = new List<User>();
		public readonly List<Status> Statuses = new List<Status>();
		public readonly List<DirectMessage> Dms = new List<DirectMessage>();
		public readonly List<UserList> Lists = new List<UserList>();
		public readonly Dictionary<string, byte[]> Media = new Dictionary<string, byte[]>();	// twitpic/yfrog code -> picture
		long _nextId = 1000000000;	// ids of ten digits, as status URLs carry them
		public string KeysApp;	// the application whose key and secret keys.example/tw_key.txt offers
		TcpListener _listener;
		X509Certificate2 _cert;
		readonly Random _rnd = new Random();
		public int Port { get; private set; }

		public void AddApp(string key, string secret) { lock (_lock) { _apps[key] = secret; if (KeysApp == null) KeysApp = key; } }

		public User AddUser(string screenName, string password)
		{
			lock (_lock) {
				User u = FindUser(screenName);
				if (u != null) { u.Password = password; return u; }
				u = new User { Id = ++_nextId, ScreenName = screenName, Name = screenName, Password = password };
				Users.Add(u);
				return u;
			}
		}

		/// <summary>A status written directly (another user's tweet the client will read).</summary>
		public Status AddStatus(string screenName, string text)
		{
			lock (_lock) return NewStatus(AddUserIfMissing(screenName), text, 0, 0);
		}

		/// <summary>A list made directly (owner/slug), with its members.</summary>
		public UserList AddList(string owner, string slug, params string[] members)
		{
			lock (_lock) {
				UserList l = new UserList { Id = ++_nextId, Owner = AddUserIfMissing(owner).Id, Slug = slug, Name = slug };
				foreach (string m in members) l.Members.Add(AddUserIfMissing(m).Id);
				Lists.Add(l);
				return l;
			}
		}

		/// <summary>A direct message written directly (one the client will receive).</summary>
		public DirectMessage AddDm(string from, string to, string text)
		{
			lock (_lock) {
				DirectMessage d = new DirectMessage { Id = ++_nextId, Sender = AddUserIfMissing(from).Id, Recipient = AddUserIfMissing(to).Id, Text = text };
				Dms.Add(d);
				return d;
			}
		}

		public void Follow(string who, string whom)
		{
			lock (_lock) {
				User a = AddUserIfMissing(who), b = AddUserIfMissing(whom);
				a.Friends.Add(b.Id); b.Followers.Add(a.Id);
			}
		}

		User AddUserIfMissing(string screenName) { return FindUser(screenName) ?? AddUser(screenName, ""); }

		public User FindUser(string screenName)
		{
			lock (_lock) return Users.FirstOrDefault(u => string.Equals(u.ScreenName, screenName, StringComparison.OrdinalIgnoreCase));
		}
		User FindUser(long id) { return Users.FirstOrDefault(u => u.Id == id); }

		Status NewStatus(User u, string text, long replyTo, long retweetOf)
		{
			Status s = new Status { Id = ++_nextId, UserId = u.Id, Text = text, ReplyTo = replyTo, RetweetOf = retweetOf };
			Statuses.Add(s);
			return s;
		}

		public void Start(int port, string pfx, string pfxPass)
		{
			_cert = pfx != null ? new X509Certificate2(pfx, pfxPass, X509KeyStorageFlags.Exportable) : MakeCertificate();
			_listener = new TcpListener(IPAddress.Loopback, port);
			_listener.Start();
			Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
			Thread th = new Thread(AcceptLoop) { IsBackground = true };
			th.Start();
		}

		public void Stop()
		{
			try { _listener.Stop(); } catch { }
		}

		/// <summary>A self-signed certificate for the CONNECT side, made with openssl.</summary>
		static X509Certificate2 MakeCertificate()
		{
			string dir = Path.Combine(Path.GetTempPath(), "twitter_standin_tls");
			string pfx = Path.Combine(dir, "standin.pfx");
			if (!File.Exists(pfx)) {
				Directory.CreateDirectory(dir);
				Run("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 3650 -subj /CN=twitter.com", dir);
				Run("openssl", "pkcs12 -export -legacy -in cert.pem -inkey key.pem -out standin.pfx -passout pass:standin", dir);
			}
			return new X509Certificate2(pfx, "standin", X509KeyStorageFlags.Exportable);
		}

		static void Run(string exe, string args, string dir)
		{
			ProcessStartInfo psi = new ProcessStartInfo(exe, args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true };
			using (Process p = Process.Start(psi)) { p.StandardError.ReadToEnd(); p.WaitForExit(); }
		}

		void AcceptLoop()
		{
			while (true) {
				TcpClient c;
				try { c = _listener.AcceptTcpClient(); } catch { return; }
				Thread th = new Thread(() => Serve(c)) { IsBackground = true };
				th.Start();
			}
		}

		void Serve(TcpClient c)
		{
			try {
				using (c) {
					Stream s = c.GetStream();
					Request rq = ReadRequest(s);
					if (rq == null) return;
					if (rq.Method == "CONNECT") {
						string[] hp = rq.Path.Split(':');
						Write(s, "HTTP/1.1 200 Connection established\r\n\r\n");
						SslStream ssl = new SslStream(s, false);
						ssl.AuthenticateAsServer(_cert, false, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);
						rq = ReadRequest(ssl);
						if (rq == null) return;
						rq.Scheme = "https";
						if (rq.Host == null) rq.Host = hp[0];
						rq.Port = hp.Length > 1 ? int.Parse(hp[1]) : 443;
						s = ssl;
					}
					Reply r;
					try { r = Dispatch(rq); } catch (Exception ex) { r = new Reply(500, "text/plain", ex.ToString()); }
					StringBuilder h = new StringBuilder();
					h.Append("HTTP/1.1 ").Append(r.Code).Append(' ').Append(Reason(r.Code)).Append("\r\n");
					h.Append("Content-Type: ").Append(r.Type).Append("\r\n");
					h.Append("Content-Length: ").Append(r.Body.Length).Append("\r\n");
					if (r.Location != null) h.Append("Location: ").Append(r.Location).Append("\r\n");
					if (r.Cookie != null) h.Append("Set-Cookie: ").Append(r.Cookie).Append("\r\n");
					h.Append("Connection: close\r\n\r\n");
					Write(s, h.ToString());
					s.Write(r.Body, 0, r.Body.Length);
					s.Flush();
				}
			} catch (Exception ex) {
				Console.Error.WriteLine("[TwitterStandin] " + ex.Message);
			}
		}

		static string Reason(int code)
		{
			switch (code) { case 200: return "OK"; case 302: return "Found"; case 400: return "Bad Request"; case 401: return "Unauthorized"; case 403: return "Forbidden"; case 404: return "Not Found"; default: return "Error"; }
		}

		static void Write(Stream s, string text) { byte[] b = Encoding.ASCII.GetBytes(text); s.Write(b, 0, b.Length); }

		static string ReadLine(Stream s)
		{
			List<byte> b = new List<byte>();
			int ch;
			while ((ch = s.ReadByte()) >= 0) {
				if (ch == '\n') break;
				if (ch != '\r') b.Add((byte)ch);
			}
			if (ch < 0 && b.Count == 0) return null;
			return Encoding.UTF8.GetString(b.ToArray());
		}

		static Request ReadRequest(Stream s)
		{
			string line = ReadLine(s);
			if (string.IsNullOrEmpty(line)) return null;
			string[] p = line.Split(' ');
			Request rq = new Request { Method = p[0].ToUpperInvariant(), Scheme = "http", Port = 80 };
			string target = p.Length > 1 ? p[1] : "/";
			int len = 0;
			string l;
			while (!string.IsNullOrEmpty(l = ReadLine(s))) {
				int k = l.IndexOf(':');
				if (k < 0) continue;
				string name = l.Substring(0, k).Trim().ToLowerInvariant(), val = l.Substring(k + 1).Trim();
				if (name == "content-length") len = int.Parse(val);
				else if (name == "content-type") rq.ContentType = val;
				else if (name == "authorization") rq.Authorization = val;
				else if (name == "cookie") rq.Cookie = val;
				else if (name == "x-verify-credentials-authorization") rq.EchoAuth = val;
				else if (name == "x-auth-service-provider") rq.EchoProvider = val;
				else if (name == "host" && rq.Host == null) rq.Host = val.Split(':')[0].ToLowerInvariant();
			}
			byte[] body = new byte[len];
			for (int got = 0; got < len;) {
				int n = s.Read(body, got, len - got);
				if (n <= 0) break;
				got += n;
			}
			if (rq.Method == "CONNECT") { rq.Path = target; return rq; }
			if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || target.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) {
				Uri u = new Uri(target);
				rq.Scheme = u.Scheme; rq.Host = u.Host.ToLowerInvariant(); rq.Port = u.Port;
				target = u.PathAndQuery;
			}
			int q = target.IndexOf('?');
			rq.Path = q < 0 ? target : target.Substring(0, q);
			rq.Query = q < 0 ? "" : target.Substring(q + 1);
			rq.Raw = body;
			if (!rq.ContentType.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase)) rq.Body = Encoding.UTF8.GetString(body);
			foreach (string part in (rq.Query + "&" + rq.Body).Split('&')) {
				if (part.Length == 0) continue;
				int e = part.IndexOf('=');
				string k = Unesc(e < 0 ? part : part.Substring(0, e)), v = e < 0 ? "" : Unesc(part.Substring(e + 1));
				rq.Args[k] = v;
			}
			OAuthArgs(rq, rq.Authorization);
			return rq;
		}

		static void OAuthArgs(Request rq, string header)
		{
			if (header == null || !header.StartsWith("OAuth ", StringComparison.Ordinal)) return;
			foreach (string part in header.Substring(6).Split(',')) {
				int e = part.IndexOf('=');
				if (e < 0) continue;
				rq.Args[Unesc(part.Substring(0, e).Trim())] = Unesc(part.Substring(e + 1).Trim().Trim('"'));
			}
		}

		/// <summary>The bytes of a multipart/form-data field.</summary>
		static byte[] Part(Request rq, string name)
		{
			int b = rq.ContentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
			if (b < 0 || rq.Raw == null) return null;
			Encoding latin1 = Encoding.GetEncoding(28591);
			string boundary = "--" + rq.ContentType.Substring(b + 9).Split(';')[0].Trim('"');
			foreach (string part in latin1.GetString(rq.Raw).Split(new[] { boundary }, StringSplitOptions.None)) {
				int h = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
				if (h < 0 || part.Substring(0, h).IndexOf("name=\"" + name + "\"", StringComparison.Ordinal) < 0) continue;
				string data = part.Substring(h + 4);
				return latin1.GetBytes(data.EndsWith("\r\n", StringComparison.Ordinal) ? data.Substring(0, data.Length - 2) : data);
			}
			return null;
		}

		/// <summary>
		/// twitpic (api.twitpic.com/2/upload.xml) and yfrog (yfrog.com/api/xauth_upload) uploads by
		/// OAuth Echo: the X-Verify-Credentials-Authorization header must sign a GET of the
		/// X-Auth-Service-Provider URL for an access token; the "media" field is kept.
		/// </summary>
		Reply MediaUpload(Request rq, bool yfrog)
		{
			if (rq.EchoAuth == null || rq.EchoProvider == null) throw new OAuthError("Could not authenticate you (header rejected by twitter).");
			Uri pu = new Uri(rq.EchoProvider);
			Request echo = new Request { Method = "GET", Scheme = pu.Scheme, Host = pu.Host, Port = pu.Port, Path = pu.AbsolutePath };
			OAuthArgs(echo, rq.EchoAuth);
			User me = FindUser(CheckSignature(echo, true).UserId);
			byte[] media = Part(rq, "media");
			if (media == null || media.Length == 0) return Error(400, rq, "No media uploaded");
			string code = NewKey(6);
			Media[code] = media;
			if (yfrog) return Xml("<rsp stat=\"ok\">\n <mediaid>" + code + "</mediaid>\n <mediaurl>http://yfrog.com/" + code + "</mediaurl>\n</rsp>\n");
			byte[] msg = Part(rq, "message");
			return Xml("<image>\n  <id>" + code + "</id>\n  <text>" + X(msg == null ? "" : Encoding.UTF8.GetString(msg)) + "</text>\n  <url>http://twitpic.com/" + code
				+ "</url>\n  <user>\n    <id>" + me.Id + "</id>\n    <screen_name>" + X(me.ScreenName) + "</screen_name>\n  </user>\n</image>\n");
		}

		/// <summary>The picture pages and files of twitpic.com and yfrog.com, for the uploaded pictures.</summary>
		Reply MediaPage(string host, string path)
		{
			string code = path.Trim('/').Split('/').Last(), page = path.Trim('/').Split('/')[0];
			if (page == "img" || page == "full") {
				byte[] b;
				if (!Media.TryGetValue(code, out b)) return new Reply(404, "text/html", "<html><body>This image no longer exists</body></html>");
				return new Reply(200, "image/jpeg", "") { Body = b };
			}
			if (!Media.ContainsKey(page)) return new Reply(404, "text/html", "<html><body>This image no longer exists</body></html>");
			if (host == "twitpic.com") return new Reply(200, "text/html; charset=utf-8", "<html><body><img class=\"photo-large\" src=\"http://twitpic.com/img/" + page + "\" alt=\"\"></body></html>");
			return new Reply(200, "text/html; charset=utf-8", "<html><head><meta property=\"og:image\" content=\"http://yfrog.com/full/" + page + "\"></head><body></body></html>");
		}

		static string Unesc(string s) { return Uri.UnescapeDataString(s.Replace('+', ' ')); }

		/// <summary>RFC 3986 percent-encoding, as OAuth signs.</summary>
		static string Enc(string v)
		{
			StringBuilder sb = new StringBuilder();
			foreach (byte b in Encoding.UTF8.GetBytes(v ?? "")) {
				char c = (char)b;
				if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_' || c == '.' || c == '~') sb.Append(c);
				else sb.Append('%').Append(b.ToString("X2"));
			}
			return sb.ToString();
		}

		/// <summary>
		/// Checks the HMAC-SHA1 signature; returns the token (null for a request-token call) or
		/// throws an OAuthError with the reason.
		/// </summary>
		Token CheckSignature(Request rq, bool tokenRequired)
		{
			string ck = Arg(rq, "oauth_consumer_key"), sig = Arg(rq, "oauth_signature"), tk = Arg(rq, "oauth_token");
			string cs;
			if (ck == null || sig == null || !_apps.TryGetValue(ck, out cs)) throw new OAuthError("Invalid consumer key");
			Token t = null;
			if (!string.IsNullOrEmpty(tk) && !_tokens.TryGetValue(tk, out t)) throw new OAuthError("Invalid / expired Token");
			if (tokenRequired && (t == null || !t.Access)) throw new OAuthError("Could not authenticate you.");
			if (t != null && t.Consumer != ck) throw new OAuthError("Invalid / expired Token");
			List<KeyValuePair<string, string>> prms = rq.Args.Where(a => a.Key != "oauth_signature" && a.Key != "realm")
				.Select(a => new KeyValuePair<string, string>(Enc(a.Key), Enc(a.Value))).ToList();
			prms.Sort((a, b) => { int c = string.CompareOrdinal(a.Key, b.Key); return c != 0 ? c : string.CompareOrdinal(a.Value, b.Value); });
			string baseUrl = rq.Scheme + "://" + rq.Host + ((rq.Scheme == "http" && rq.Port == 80) || (rq.Scheme == "https" && rq.Port == 443) ? "" : ":" + rq.Port) + rq.Path;
			string norm = string.Join("&", prms.Select(p => p.Key + "=" + p.Value));
			string sbase = rq.Method + "&" + Enc(baseUrl) + "&" + Enc(norm);
			using (HMACSHA1 h = new HMACSHA1(Encoding.ASCII.GetBytes(Enc(cs) + "&" + Enc(t != null ? t.Secret : "")))) {
				if (Convert.ToBase64String(h.ComputeHash(Encoding.ASCII.GetBytes(sbase))) != sig) throw new OAuthError("Incorrect signature");
			}
			return t;
		}

		class OAuthError : Exception { public OAuthError(string m) : base(m) { } }

		static string Arg(Request rq, string k) { string v; return rq.Args.TryGetValue(k, out v) ? v : null; }
		static long ArgLong(Request rq, string k, long def) { long v; return long.TryParse(Arg(rq, k), out v) ? v : def; }

		string NewKey(int n)
		{
			const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
			char[] c = new char[n];
			for (int i = 0; i < n; i++) c[i] = chars[_rnd.Next(chars.Length)];
			return new string(c);
		}

		static Reply Xml(string body) { return new Reply(200, "application/xml; charset=utf-8", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + body); }
		static Reply Error(int code, Request rq, string msg) { return new Reply(code, "application/xml; charset=utf-8", "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<hash>\n  <request>" + X(rq.Path) + "</request>\n  <error>" + X(msg) + "</error>\n</hash>\n"); }
		static string X(string s) { return SecurityElement.Escape(s ?? ""); }
		static string Time(DateTime t) { return t.ToString("ddd MMM dd HH:mm:ss +0000 yyyy", System.Globalization.CultureInfo.InvariantCulture); }

		Reply Dispatch(Request rq)
		{
			lock (_lock) {
				try {
					return Route(rq);
				} catch (OAuthError e) {
					return Error(401, rq, e.Message);
				}
			}
		}

		Reply Route(Request rq)
		{
			string host = rq.Host ?? "", path = rq.Path;
			if (host == "twitter.com" && path.StartsWith("/oauth/", StringComparison.Ordinal)) return OAuthPage(rq);
			if (host == "search.twitter.com" && path == "/search.atom") return Search(rq, false);
			if (host == "tweetsearch.example" && path == "/search/search") return Search(rq, true);
			if (host == "www.google.co.jp" && path == "/search") return GoogleSearch(rq);
			if (host == "www.googleapis.com" && path == "/urlshortener/v1/url" && rq.Method == "POST") {
				string longUrl = System.Text.RegularExpressions.Regex.Match(rq.Body, "\"longUrl\"\\s*:\\s*\"([^\"]*)\"").Groups[1].Value;
				return new Reply(200, "application/json; charset=UTF-8", "{\n \"kind\": \"urlshortener#url\",\n \"id\": \"http://goo.gl/" + Shorten(longUrl) + "\",\n \"longUrl\": \"" + longUrl + "\"\n}\n");
			}
			if (host == "api.bitly.com" && path == "/v3/shorten") return new Reply(200, "text/plain; charset=utf-8", "http://bit.ly/" + Shorten(Arg(rq, "longUrl") ?? "") + "\n");
			if ((host == "api.twitpic.com" && path == "/2/upload.xml") || (host == "yfrog.com" && path == "/api/xauth_upload")) return MediaUpload(rq, host == "yfrog.com");
			if (host == "twitpic.com" || host == "yfrog.com") return MediaPage(host, path);
			if (host.EndsWith("twimg.com", StringComparison.Ordinal)) return new Reply(200, "image/gif", "") { Body = Convert.FromBase64String("R0lGODlhAQABAIAAAAAAAP///yH5BAEAAAAALAAAAAABAAEAAAIBRAA7") };
			if (host == "keys.example" && path == "/tw_key.txt") return new Reply(200, "text/plain; charset=utf-8", KjTcpIp.Rossa.encode(KeysApp + " / " + _apps[KeysApp], "ONLINE_KEY_PLACEHOLDER"));	// the key UpdateKeys decodes with
			if (host != "api.twitter.com" && host != "twitter.com") return new Reply(404, "text/plain", "unknown host " + host);
			if (host == "twitter.com" && !path.EndsWith(".xml", StringComparison.Ordinal)) return WebPage(rq);
			if (path.StartsWith("/1/", StringComparison.Ordinal)) path = path.Substring(2);
			if (!path.EndsWith(".xml", StringComparison.Ordinal)) return new Reply(404, "text/html", "<html><body>Sorry, that page doesn't exist!</body></html>");
			path = path.Substring(0, path.Length - 4);
			string[] seg = path.Trim('/').Split('/');

			// unsigned reads
			if (seg[0] == "users" && seg.Length == 3 && seg[1] == "show" && rq.Method == "GET" && Arg(rq, "oauth_signature") == null) return UserShow(rq, seg[2]);

			Token t = CheckSignature(rq, true);
			User me = FindUser(t.UserId);
			Reply lr = ListsApi(rq, me, seg);
			if (lr != null) return lr;
			switch (seg[0]) {
			case "account":
				if (seg[1] == "verify_credentials") return Xml(UserXml(me, "user"));
				if (seg[1] == "update_profile") {
					if (Arg(rq, "name") != null) me.Name = Arg(rq, "name");
					if (Arg(rq, "description") != null) me.Description = Arg(rq, "description");
					if (Arg(rq, "location") != null) me.Location = Arg(rq, "location");
					if (Arg(rq, "url") != null) me.Url = Arg(rq, "url");
					return Xml(UserXml(me, "user"));
				}
				if (seg[1] == "update_profile_image") {
					byte[] img = Part(rq, "image");
					if (img == null || img.Length == 0) return Error(400, rq, "There was a problem with your picture. Probably too big.");
					me.Image = img;
					return Xml(UserXml(me, "user"));
				}
				break;
			case "users":
				if (seg[1] == "show") return UserShow(rq, seg.Length > 2 ? seg[2] : Arg(rq, "screen_name"));
				if (seg[1] == "lookup") {
					IEnumerable<User> us = (Arg(rq, "screen_name") ?? "").Split(',').Select(n => FindUser(n))
						.Concat((Arg(rq, "user_id") ?? "").Split(',').Select(i => { long id; return long.TryParse(i, out id) ? FindUser(id) : null; }))
						.Where(u => u != null);
					return Xml("<users type=\"array\">\n" + string.Concat(us.Select(u => UserXml(u, "user"))) + "</users>\n");
				}
				break;
			case "statuses":
				return StatusesApi(rq, me, seg);
			case "direct_messages":
				if (seg.Length == 1) return DmList(rq, me, Dms.Where(d => d.Recipient == me.Id));
				if (seg[1] == "sent") return DmList(rq, me, Dms.Where(d => d.Sender == me.Id));
				if (seg[1] == "new") {
					User to = FindUser(Arg(rq, "screen_name") ?? Arg(rq, "user") ?? "");
					if (to == null) return Error(404, rq, "Not found");
					if (!to.Friends.Contains(me.Id)) return Error(403, rq, "You cannot send messages to users who are not following you.");
					string text = Arg(rq, "text") ?? "";
					if (text.Length == 0 || text.Length > 140) return Error(403, rq, "There was an error sending your message: text length.");
					DirectMessage d = new DirectMessage { Id = ++_nextId, Sender = me.Id, Recipient = to.Id, Text = text };
					Dms.Add(d);
					return Xml(DmXml(d));
				}
				if (seg[1] == "destroy" && seg.Length > 2) {
					DirectMessage d = Dms.FirstOrDefault(x => x.Id.ToString() == seg[2] && (x.Sender == me.Id || x.Recipient == me.Id));
					if (d == null) return Error(404, rq, "No direct message with that ID found.");
					Dms.Remove(d);
					return Xml(DmXml(d));
				}
				break;
			case "favorites":
				if (seg.Length > 2 && (seg[1] == "create" || seg[1] == "destroy")) {
					Status s = Statuses.FirstOrDefault(x => x.Id.ToString() == seg[2]);
					if (s == null) return Error(404, rq, "No status found with that ID.");
					if (seg[1] == "create") {
						if (!me.Favs.Add(s.Id)) return Error(403, rq, "You have already favorited this status.");
					} else me.Favs.Remove(s.Id);
					return Xml(StatusXml(s, me, "status"));
				}
				{
					User who = seg.Length > 1 ? FindUser(seg[1]) : me;
					if (who == null) return Error(404, rq, "Not found");
					return Timeline(rq, me, Statuses.Where(s => who.Favs.Contains(s.Id)));
				}
			case "friendships":
				if (seg.Length > 2 && (seg[1] == "create" || seg[1] == "destroy")) {
					User u = FindUser(seg[2]) ?? FindUser(Arg(rq, "screen_name") ?? "");
					if (u == null) return Error(404, rq, "Not found");
					if (seg[1] == "create") {
						if (u.Id == me.Id) return Error(403, rq, "You can't follow yourself.");
						if (me.Friends.Contains(u.Id)) return Error(403, rq, "Could not follow user: " + u.ScreenName + " is already on your list.");
						if (u.Protected) u.Incoming.Add(me.Id);
						else { me.Friends.Add(u.Id); u.Followers.Add(me.Id); }
					} else {
						if (!me.Friends.Contains(u.Id)) return Error(403, rq, "You are not friends with the specified user.");
						me.Friends.Remove(u.Id); u.Followers.Remove(me.Id);
					}
					return Xml(UserXml(u, "user"));
				}
				if (seg[1] == "exists") {
					User a = FindUser(Arg(rq, "user_a") ?? ""), b = FindUser(Arg(rq, "user_b") ?? "");
					return Xml("<friends>" + (a != null && b != null && a.Friends.Contains(b.Id) ? "true" : "false") + "</friends>\n");
				}
				if (seg[1] == "incoming" || seg[1] == "outgoing") {
					IEnumerable<long> ids = seg[1] == "incoming" ? me.Incoming : Users.Where(u => u.Incoming.Contains(me.Id)).Select(u => u.Id);
					return Xml("<id_list>\n<ids>\n" + string.Concat(ids.Select(i => "<id>" + i + "</id>\n")) + "</ids>\n<next_cursor>0</next_cursor>\n<previous_cursor>0</previous_cursor>\n</id_list>\n");
				}
				if (seg[1] == "accept" || seg[1] == "deny") {
					User u = FindUser(ArgLong(rq, "user_id", 0));
					if (u == null || !me.Incoming.Remove(u.Id)) return Error(403, rq, "There is no pending follow request from that user.");
					if (seg[1] == "accept") { u.Friends.Add(me.Id); me.Followers.Add(u.Id); }
					return Xml(UserXml(u, "user"));
				}
				break;
			case "blocks":
				if (seg.Length > 2 && seg[1] == "create") {
					User u = FindUser(seg[2]) ?? FindUser(Arg(rq, "screen_name") ?? "");
					if (u == null) return Error(404, rq, "Not found");
					me.Blocks.Add(u.Id); me.Friends.Remove(u.Id); u.Followers.Remove(me.Id); u.Friends.Remove(me.Id); me.Followers.Remove(u.Id);
					return Xml(UserXml(u, "user"));
				}
				if (seg[1] == "destroy") {
					User u = FindUser(seg.Length > 2 ? seg[2] : Arg(rq, "screen_name") ?? "");
					if (u == null) return Error(404, rq, "Not found");
					me.Blocks.Remove(u.Id);
					return Xml(UserXml(u, "user"));
				}
				if (seg[1] == "blocking") return Xml("<users type=\"array\">\n" + string.Concat(me.Blocks.Select(i => UserXml(FindUser(i), "user"))) + "</users>\n");
				break;
			case "report_spam": {
					User u = FindUser(Arg(rq, "screen_name") ?? "");
					if (u == null) return Error(404, rq, "Not found");
					me.Blocks.Add(u.Id); me.Friends.Remove(u.Id); u.Followers.Remove(me.Id);
					return Xml(UserXml(u, "user"));
				}
			}
			return Error(404, rq, "Not found");
		}

		Reply StatusesApi(Request rq, User me, string[] seg)
		{
			string op = seg.Length > 1 ? seg[1] : "";
			switch (op) {
			case "friends_timeline":
			case "home_timeline":
				return Timeline(rq, me, HomeOf(me));
			case "following_timeline": {
					User who = FindUser(Arg(rq, "screen_name") ?? "");
					if (who == null) return Error(404, rq, "Not found");
					return Timeline(rq, me, HomeOf(who));
				}
			case "user_timeline": {
					User who = Arg(rq, "screen_name") != null ? FindUser(Arg(rq, "screen_name")) : me;
					if (who == null) return Error(404, rq, "Not found");
					return Timeline(rq, me, Statuses.Where(s => s.UserId == who.Id));
				}
			case "mentions":
				return Timeline(rq, me, Statuses.Where(s => s.UserId != me.Id && Mentions(s.Text, me.ScreenName)));
			case "retweeted_by_me":
				return Timeline(rq, me, Statuses.Where(s => s.UserId == me.Id && s.RetweetOf != 0));
			case "retweeted_to_me":
				return Timeline(rq, me, Statuses.Where(s => s.RetweetOf != 0 && me.Friends.Contains(s.UserId)));
			case "update": {
					string text = Arg(rq, "status") ?? "";
					if (text.Trim().Length == 0) return Error(403, rq, "Status is empty.");
					if (text.Length > 140) return Error(403, rq, "Status is over 140 characters.");
					if (Statuses.Any(s => s.UserId == me.Id && s.Text == text)) return Error(403, rq, "Status is a duplicate.");
					long reply = ArgLong(rq, "in_reply_to_status_id", 0);
					if (reply != 0 && !Statuses.Any(s => s.Id == reply)) reply = 0;
					Status st = NewStatus(me, text, reply, 0);
					st.Lat = Arg(rq, "lat");
					st.Long = Arg(rq, "long");
					return Xml(StatusXml(st, me, "status"));
				}
			case "retweet": {
					Status s = seg.Length > 2 ? Statuses.FirstOrDefault(x => x.Id.ToString() == seg[2]) : null;
					if (s == null) return Error(404, rq, "No status found with that ID.");
					if (s.RetweetOf != 0) s = Statuses.First(x => x.Id == s.RetweetOf);
					if (s.UserId == me.Id) return Error(403, rq, "sharing is not permissable for this status (Share validations failed)");
					if (Statuses.Any(x => x.UserId == me.Id && x.RetweetOf == s.Id)) return Error(403, rq, "sharing is not permissable for this status (Share validations failed)");
					Status rt = NewStatus(me, "RT @" + FindUser(s.UserId).ScreenName + ": " + s.Text, 0, s.Id);
					return Xml(StatusXml(rt, me, "status"));
				}
			case "destroy": {
					Status s = seg.Length > 2 ? Statuses.FirstOrDefault(x => x.Id.ToString() == seg[2]) : null;
					if (s == null) return Error(404, rq, "No status found with that ID.");
					if (s.UserId != me.Id) return Error(403, rq, "You may not delete another user's status.");
					Statuses.Remove(s);
					return Xml(StatusXml(s, me, "status"));
				}
			case "show": {
					Status s = seg.Length > 2 ? Statuses.FirstOrDefault(x => x.Id.ToString() == seg[2]) : null;
					if (s == null) return Error(404, rq, "No status found with that ID.");
					return Xml(StatusXml(s, me, "status"));
				}
			case "followers":
			case "friends": {
					User who = Arg(rq, "screen_name") != null ? FindUser(Arg(rq, "screen_name")) : me;
					if (who == null) return Error(404, rq, "Not found");
					List<User> all = (op == "followers" ? who.Followers : who.Friends).OrderByDescending(i => i).Select(i => FindUser(i)).ToList();
					long cursor = ArgLong(rq, "cursor", -1);
					int from = cursor <= 0 ? 0 : (int)cursor;
					const int page = 100;
					List<User> part = all.Skip(from).Take(page).ToList();
					long next = from + page < all.Count ? from + page : 0;
					return Xml("<users_list>\n<users type=\"array\">\n" + string.Concat(part.Select(u => UserXml(u, "user")))
						+ "</users>\n<next_cursor>" + next + "</next_cursor>\n<previous_cursor>" + (from > 0 ? -(long)Math.Max(from - page, 1) : 0) + "</previous_cursor>\n</users_list>\n");
				}
			}
			return Error(404, rq, "Not found");
		}

		readonly Dictionary<string, string> _short = new Dictionary<string, string>();
		/// <summary>The same short code for the same long URL (goo.gl and bit.ly stand-ins).</summary>
		string Shorten(string longUrl)
		{
			string code;
			if (!_short.TryGetValue(longUrl, out code)) _short[longUrl] = code = NewKey(6);
			return code;
		}

		/// <summary>
		/// User lists: &lt;scr&gt;/lists (GET, POST name/mode/description), &lt;scr&gt;/lists/subscriptions and
		/// memberships, &lt;owner&gt;/lists/&lt;slug&gt;/statuses, lists/destroy, lists/members (GET),
		/// lists/members/create_all, &lt;owner&gt;/&lt;slug&gt;/subscribers (POST, _method=DELETE to leave),
		/// &lt;scr&gt;/&lt;slug|id&gt;/members with _method=DELETE&amp;id=. Null when the path is none of these.
		/// </summary>
		Reply ListsApi(Request rq, User me, string[] seg)
		{
			if (seg[0] == "lists") {
				UserList l = FindList(Arg(rq, "list_id"), me);
				if (l == null) return Error(404, rq, "Not found");
				if (seg.Length == 2 && seg[1] == "destroy") {
					if (l.Owner != me.Id) return Error(403, rq, "You may not delete this list.");
					Lists.Remove(l);
					return Xml(ListXml(l));
				}
				if (seg.Length == 2 && seg[1] == "members") {
					List<User> all = l.Members.OrderByDescending(i => i).Select(i => FindUser(i)).ToList();
					return Xml("<users_list>\n<users type=\"array\">\n" + string.Concat(all.Select(u => UserXml(u, "user"))) + "</users>\n<next_cursor>0</next_cursor>\n<previous_cursor>0</previous_cursor>\n</users_list>\n");
				}
				if (seg.Length == 3 && seg[1] == "members" && seg[2] == "create_all") {
					if (l.Owner != me.Id) return Error(403, rq, "You may not change this list.");
					foreach (string n in (Arg(rq, "screen_name") ?? "").Split(',')) { User u = FindUser(n.Trim()); if (u != null) l.Members.Add(u.Id); }
					return Xml(ListXml(l));
				}
				return null;
			}
			User owner = FindUser(seg[0]);
			if (owner == null || seg.Length < 2) return null;
			if (seg.Length == 2 && seg[1] == "lists") {
				if (rq.Method == "POST") {
					if (owner.Id != me.Id) return Error(403, rq, "Forbidden");
					string name = Arg(rq, "name") ?? "";
					if (name.Length == 0) return Error(400, rq, "Name can't be blank");
					UserList l = new UserList { Id = ++_nextId, Owner = me.Id, Name = name, Slug = name.ToLowerInvariant().Replace(' ', '-'), Mode = Arg(rq, "mode") ?? "public", Description = Arg(rq, "description") ?? "" };
					Lists.Add(l);
					return Xml(ListXml(l));
				}
				return ListsXml(Lists.Where(l => l.Owner == owner.Id));
			}
			if (seg.Length == 3 && seg[1] == "lists" && seg[2] == "subscriptions") return ListsXml(Lists.Where(l => l.Subscribers.Contains(owner.Id)));
			if (seg.Length == 3 && seg[1] == "lists" && seg[2] == "memberships") return ListsXml(Lists.Where(l => l.Members.Contains(owner.Id)));
			if (seg.Length == 4 && seg[1] == "lists" && seg[3] == "statuses") {
				UserList l = Lists.FirstOrDefault(x => x.Owner == owner.Id && x.Slug == seg[2]);
				if (l == null) return Error(404, rq, "Not found");
				return Timeline(rq, me, Statuses.Where(s => l.Members.Contains(s.UserId)));
			}
			if (seg.Length == 3 && seg[2] == "subscribers") {
				UserList l = Lists.FirstOrDefault(x => x.Owner == owner.Id && x.Slug == seg[1]);
				if (l == null) return Error(404, rq, "Not found");
				if (Arg(rq, "_method") == "DELETE") l.Subscribers.Remove(me.Id); else l.Subscribers.Add(me.Id);
				return Xml(ListXml(l));
			}
			if (seg.Length == 3 && seg[2] == "members" && Arg(rq, "_method") == "DELETE") {
				UserList l = Lists.FirstOrDefault(x => x.Owner == owner.Id && (x.Slug == seg[1] || x.Id.ToString() == seg[1]));
				if (l == null) return Error(404, rq, "Not found");
				string id = Arg(rq, "id") ?? "";
				User u = FindUser(id) ?? Users.FirstOrDefault(x => x.Id.ToString() == id);
				if (u != null) l.Members.Remove(u.Id);
				return Xml(ListXml(l));
			}
			return null;
		}

		UserList FindList(string id, User me)
		{
			if (id == null) return null;
			return Lists.FirstOrDefault(l => l.Id.ToString() == id || (l.Owner == me.Id && l.Slug == id));
		}

		Reply ListsXml(IEnumerable<UserList> ls)
		{
			return Xml("<lists_list>\n<lists type=\"array\">\n" + string.Concat(ls.Select(ListXml)) + "</lists>\n<next_cursor>0</next_cursor>\n<previous_cursor>0</previous_cursor>\n</lists_list>\n");
		}

		string ListXml(UserList l)
		{
			User o = FindUser(l.Owner);
			return "<list>\n  <id>" + l.Id + "</id>\n  <name>" + X(l.Name) + "</name>\n  <full_name>@" + X(o.ScreenName) + "/" + X(l.Slug) + "</full_name>\n"
				+ "  <slug>" + X(l.Slug) + "</slug>\n  <description>" + X(l.Description) + "</description>\n  <subscriber_count>" + l.Subscribers.Count + "</subscriber_count>\n"
				+ "  <member_count>" + l.Members.Count + "</member_count>\n  <uri>/" + X(o.ScreenName) + "/" + X(l.Slug) + "</uri>\n  <mode>" + X(l.Mode) + "</mode>\n"
				+ UserXml(o, "user") + "</list>\n";
		}

		IEnumerable<Status> HomeOf(User u) { return Statuses.Where(s => s.UserId == u.Id || u.Friends.Contains(s.UserId)); }

		static bool Mentions(string text, string scr)
		{
			int i = -1;
			while ((i = text.IndexOf("@" + scr, i + 1, StringComparison.OrdinalIgnoreCase)) >= 0) {
				int e = i + 1 + scr.Length;
				if (e >= text.Length || !(char.IsLetterOrDigit(text[e]) || text[e] == '_')) return true;
			}
			return false;
		}

		/// <summary>since_id: newer than it; max_id: up to and including it; count (20, at most 200); newest first.</summary>
		IEnumerable<T> Page<T>(Request rq, IEnumerable<T> items, Func<T, long> id)
		{
			long since = ArgLong(rq, "since_id", 0), max = ArgLong(rq, "max_id", long.MaxValue);
			int count = (int)Math.Min(Math.Max(ArgLong(rq, "count", ArgLong(rq, "rpp", 20)), 1), 200);
			int pageNo = (int)Math.Max(ArgLong(rq, "page", 1), 1);
			return items.Where(x => id(x) > since && id(x) <= max).OrderByDescending(id).Skip((pageNo - 1) * count).Take(count).ToList();
		}

		Reply Timeline(Request rq, User me, IEnumerable<Status> items)
		{
			return Xml("<statuses type=\"array\">\n" + string.Concat(Page(rq, items, s => s.Id).Select(s => StatusXml(s, me, "status"))) + "</statuses>\n");
		}

		Reply DmList(Request rq, User me, IEnumerable<DirectMessage> items)
		{
			return Xml("<direct-messages type=\"array\">\n" + string.Concat(Page(rq, items, d => d.Id).Select(DmXml)) + "</direct-messages>\n");
		}

		Reply UserShow(Request rq, string scr)
		{
			if (scr != null && scr.EndsWith(".xml", StringComparison.Ordinal)) scr = scr.Substring(0, scr.Length - 4);
			User u = scr == null ? null : FindUser(scr);
			long uid = ArgLong(rq, "user_id", 0);
			if (u == null && uid != 0) u = FindUser(uid);
			if (u == null) return Error(404, rq, "Not found");
			return Xml(UserXml(u, "user"));
		}

		string UserXml(User u, string tag)
		{
			int statuses = Statuses.Count(s => s.UserId == u.Id);
			return "<" + tag + ">\n  <id>" + u.Id + "</id>\n  <name>" + X(u.Name) + "</name>\n  <screen_name>" + X(u.ScreenName) + "</screen_name>\n"
				+ "  <location>" + X(u.Location) + "</location>\n  <description>" + X(u.Description) + "</description>\n"
				+ "  <profile_image_url>http://a0.twimg.com/profile_images/" + u.Id + "/" + X(u.ScreenName) + "_normal.gif</profile_image_url>\n"
				+ "  <url>" + X(u.Url) + "</url>\n  <protected>" + (u.Protected ? "true" : "false") + "</protected>\n  <followers_count>" + u.Followers.Count + "</followers_count>\n"
				+ "  <friends_count>" + u.Friends.Count + "</friends_count>\n  <created_at>" + Time(u.Created) + "</created_at>\n"
				+ "  <favourites_count>" + u.Favs.Count + "</favourites_count>\n  <utc_offset>32400</utc_offset>\n  <time_zone>Tokyo</time_zone>\n"
				+ "  <statuses_count>" + statuses + "</statuses_count>\n  <lang>ja</lang>\n</" + tag + ">\n";
		}

		string StatusXml(Status s, User viewer, string tag)
		{
			User u = FindUser(s.UserId);
			Status re = s.ReplyTo != 0 ? Statuses.FirstOrDefault(x => x.Id == s.ReplyTo) : null;
			Status rt = s.RetweetOf != 0 ? Statuses.FirstOrDefault(x => x.Id == s.RetweetOf) : null;
			return "<" + tag + ">\n  <created_at>" + Time(s.Created) + "</created_at>\n  <id>" + s.Id + "</id>\n  <text>" + X(s.Text) + "</text>\n"
				+ "  <source>" + X(s.Source) + "</source>\n  <truncated>false</truncated>\n"
				+ "  <in_reply_to_status_id>" + (re != null ? re.Id.ToString() : "") + "</in_reply_to_status_id>\n"
				+ "  <in_reply_to_user_id>" + (re != null ? re.UserId.ToString() : "") + "</in_reply_to_user_id>\n"
				+ "  <favorited>" + (viewer != null && viewer.Favs.Contains(s.Id) ? "true" : "false") + "</favorited>\n"
				+ "  <in_reply_to_screen_name>" + (re != null ? X(FindUser(re.UserId).ScreenName) : "") + "</in_reply_to_screen_name>\n"
				+ "  <retweet_count>" + Statuses.Count(x => x.RetweetOf == s.Id) + "</retweet_count>\n"
				+ UserXml(u, "user") + (rt != null ? StatusXml(rt, viewer, "retweeted_status") : "") + "</" + tag + ">\n";
		}

		string DmXml(DirectMessage d)
		{
			User a = FindUser(d.Sender), b = FindUser(d.Recipient);
			return "<direct_message>\n  <id>" + d.Id + "</id>\n  <sender_id>" + a.Id + "</sender_id>\n  <text>" + X(d.Text) + "</text>\n"
				+ "  <recipient_id>" + b.Id + "</recipient_id>\n  <created_at>" + Time(d.Created) + "</created_at>\n"
				+ "  <sender_screen_name>" + X(a.ScreenName) + "</sender_screen_name>\n  <recipient_screen_name>" + X(b.ScreenName) + "</recipient_screen_name>\n"
				+ UserXml(a, "sender") + UserXml(b, "recipient") + "</direct_message>\n";
		}

		/// <summary>search.atom: the statuses containing every word of q, newest first.</summary>
		IEnumerable<Status> Hits(string q)
		{
			string[] words = (q ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			return Statuses.Where(s => words.Length > 0 && words.All(w => s.Text.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0
				|| (w.StartsWith("from:", StringComparison.OrdinalIgnoreCase) && string.Equals(FindUser(s.UserId).ScreenName, w.Substring(5), StringComparison.OrdinalIgnoreCase))));
		}

		/// <summary>
		/// Google's result page for a tweets search (tbs=mbl:1): one "g s" item per status, newest
		/// first, with the author's link and icon, the text, the status link and its age in seconds.
		/// </summary>
		Reply GoogleSearch(Request rq)
		{
			StringBuilder sb = new StringBuilder("<html><head><title>").Append(X(Arg(rq, "q"))).Append(" - Google</title></head><body><ol>\n");
			foreach (Status s in Hits(Arg(rq, "q")).OrderByDescending(x => x.Id).Take(100)) {
				User u = FindUser(s.UserId);
				sb.Append("<li class=\"g s\"><table class=ts><tr><td><a href=\"http://twitter.com/").Append(X(u.ScreenName)).Append("\"><img src=\"http://a0.twimg.com/profile_images/")
					.Append(u.Id).Append("/").Append(X(u.ScreenName)).Append("_normal.gif\"></a></td><td><div><a href=\"http://twitter.com/").Append(X(u.ScreenName)).Append("\">")
					.Append(X(u.ScreenName)).Append("</a>: ").Append(X(s.Text)).Append("</div><div><a href=\"/url?q=http://twitter.com/").Append(X(u.ScreenName)).Append("/statuses/")
					.Append(s.Id).Append("&amp;sa=U\">twitter.com</a> <span class=\"rtdelta\">").Append((long)(DateTime.UtcNow - s.Created).TotalSeconds)
					.Append("</span></div></td></tr></table></li>\n");
			}
			return new Reply(200, "text/html; charset=UTF-8", sb.Append("</ol></body></html>\n").ToString());
		}

		/// <summary>
		/// search.twitter.com's search.atom (q), or with pcod the tweetsearch service's feed (query;
		/// entry ids are status URLs, the author name the bare screen name, the text in summary).
		/// </summary>
		Reply Search(Request rq, bool pcod)
		{
			if (pcod) rq.Args["q"] = Arg(rq, "query") ?? "";
			IEnumerable<Status> hits = Hits(Arg(rq, "q"));
			StringBuilder sb = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<feed xmlns=\"http://www.w3.org/2005/Atom\" xmlns:twitter=\"http://api.twitter.com/\">\n");
			sb.Append("  <id>tag:search.twitter.com,2005:search/").Append(X(Arg(rq, "q"))).Append("</id>\n  <title>").Append(X(Arg(rq, "q"))).Append(" - Twitter Search</title>\n");
			foreach (Status s in Page(rq, hits, x => x.Id)) {
				User u = FindUser(s.UserId);
				string at = s.Created.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);
				if (pcod) {
					sb.Append("  <entry>\n    <id>http://twitter.com/").Append(X(u.ScreenName)).Append("/statuses/").Append(s.Id).Append("</id>\n    <published>").Append(at)
						.Append("</published>\n    <summary>").Append(X(s.Text)).Append("</summary>\n    <author>\n      <name>").Append(X(u.ScreenName)).Append("</name>\n    </author>\n  </entry>\n");
					continue;
				}
				sb.Append("  <entry>\n    <id>tag:search.twitter.com,2005:").Append(s.Id).Append("</id>\n    <published>").Append(at).Append("</published>\n")
					.Append("    <link type=\"text/html\" href=\"http://twitter.com/").Append(X(u.ScreenName)).Append("/statuses/").Append(s.Id).Append("\" rel=\"alternate\"/>\n")
					.Append("    <title>").Append(X(s.Text)).Append("</title>\n    <content type=\"html\">").Append(X(X(s.Text))).Append("</content>\n")
					.Append("    <updated>").Append(at).Append("</updated>\n")
					.Append("    <link type=\"image/png\" href=\"http://a0.twimg.com/profile_images/").Append(u.Id).Append("/").Append(X(u.ScreenName)).Append("_normal.gif\" rel=\"image\"/>\n")
					.Append("    <author>\n      <name>").Append(X(u.ScreenName)).Append(" (").Append(X(u.Name)).Append(")</name>\n      <uri>http://twitter.com/").Append(X(u.ScreenName)).Append("</uri>\n    </author>\n  </entry>\n");
			}
			sb.Append("</feed>\n");
			return new Reply(200, "application/atom+xml; charset=utf-8", sb.ToString());
		}

		static Reply Html(string body) { return new Reply(200, "text/html; charset=utf-8", "<html><body>\n" + body + "</body></html>\n"); }
		static Reply Redirect(string to) { return new Reply(302, "text/html", "") { Location = to }; }

		/// <summary>
		/// twitter.com's web pages: the sign-in form (/login), its POST (/sessions, giving the
		/// auth_token cookie), the home page (signed in by that cookie), a user's page with the
		/// profile (name, bio, following/follower/listed counts) and latest status, /account/profile_image/{scr}
		/// and the picture it names, the suspended page.
		/// </summary>
		Reply WebPage(Request rq)
		{
			string[] seg = rq.Path.Trim('/').Split('/');
			if (rq.Path == "/login" || (rq.Path == "/" && SessionUser(rq) == null)) {
				string at = NewKey(20);
				_formTokens[at] = "session";
				return Html("<form action=\"https://twitter.com/sessions\" class=\"signin\" method=\"post\">\n  <input name=\"authenticity_token\" type=\"hidden\" value=\"" + at + "\" />\n"
					+ "  <input name=\"session[username_or_email]\" type=\"text\" value=\"\" />\n  <input name=\"session[password]\" type=\"password\" value=\"\" />\n"
					+ "  <input type=\"submit\" value=\"Sign in\" />\n</form>\n");
			}
			if (rq.Path == "/sessions" && rq.Method == "POST") {
				string at = Arg(rq, "authenticity_token"), kind;
				User u = FindUser(Arg(rq, "session[username_or_email]") ?? "");
				if (at == null || !_formTokens.TryGetValue(at, out kind) || kind != "session") return new Reply(403, "text/html; charset=utf-8", "<html><body><h2>Something is technically wrong.</h2></body></html>");
				_formTokens.Remove(at);
				if (u == null || string.IsNullOrEmpty(u.Password) || u.Password != Arg(rq, "session[password]")) return Redirect("https://twitter.com/login");
				string tk = NewKey(32);
				_sessions[tk] = u.Id;
				return new Reply(302, "text/html", "") { Location = "http://twitter.com/", Cookie = "auth_token=" + tk + "; Domain=.twitter.com; Path=/" };
			}
			if (rq.Path == "/") {
				User me = SessionUser(rq);
				return Html("<div class=\"main-content\"><h2>@" + X(me.ScreenName) + "</h2>\n<form action=\"/logout\" method=\"post\"><input type=\"submit\" value=\"Sign out\" /></form></div>\n");
			}
			if (rq.Path == "/account/suspended") return Html("<h2>Account suspended</h2>\n<p>Sorry, that account has been suspended.</p>\n");
			User who = null;
			if (seg.Length == 3 && seg[0] == "account" && seg[1] == "profile_image") who = FindUser(seg[2]);
			else if (seg.Length == 3 && seg[0] == "profile_images") who = Users.FirstOrDefault(x => x.Id.ToString() == seg[1]);
			else if (seg.Length == 1) who = FindUser(seg[0]);
			else if (seg.Length == 3 && seg[1] == "status") {
				Status st = Statuses.FirstOrDefault(x => x.Id.ToString() == seg[2] && FindUser(x.UserId).ScreenName.Equals(seg[0], StringComparison.OrdinalIgnoreCase));
				if (st != null) return Html("<h2>@" + X(seg[0]) + "</h2>\n<span class=\"entry-content\">" + X(st.Text) + "</span>\n");
			}
			if (who == null) return new Reply(404, "text/html", "<html><body>Sorry, that page doesn't exist!</body></html>");
			if (who.Suspended) return Redirect("http://twitter.com/account/suspended");
			byte[] img = who.Image ?? Convert.FromBase64String("R0lGODlhAQABAIAAAAAAAP///yH5BAEAAAAALAAAAAABAAEAAAIBRAA7");
			string ext = img[0] == 0x89 ? "png" : img[0] == 0xFF ? "jpeg" : "gif";
			if (seg[0] == "profile_images") return new Reply(200, "image/" + ext, "") { Body = img };
			if (seg[0] == "account") return Html("<div class=\"section\"><img alt=\"" + X(who.Name) + "\" src=\"/profile_images/" + who.Id + "/" + X(who.ScreenName) + "." + ext + "\" /></div>\n");
			Status last = Statuses.Where(s => s.UserId == who.Id).OrderByDescending(s => s.Id).FirstOrDefault();
			return Html("<h2>@" + X(who.ScreenName) + "</h2>\n<div class=\"vcard\"><span class=\"fn\">" + X(who.Name) + "</span>\n<span class=\"bio\">" + X(who.Description) + "</span></div>\n"
				+ "<ul class=\"stats\"><li><span id=\"following_count\">" + who.Friends.Count + "</span> following</li><li><span id=\"follower_count\">" + who.Followers.Count
				+ "</span> followers</li><li><span id=\"lists_count\">" + Lists.Count(l => l.Members.Contains(who.Id)) + "</span> listed</li></ul>\n"
				+ "<div class=\"section\"><ol class=\"statuses\">\n"
				+ (last == null ? "" : "<li class=\"latest-status\" id=\"status_" + last.Id + "\">" + X(last.Text) + "</li>\n") + "</ol></div>\n");
		}

		User SessionUser(Request rq)
		{
			foreach (string c in rq.Cookie.Split(';')) {
				string[] kv = c.Trim().Split(new[] { '=' }, 2);
				long id;
				if (kv.Length == 2 && kv[0] == "auth_token" && _sessions.TryGetValue(kv[1], out id)) return FindUser(id);
			}
			return null;
		}

		/// <summary>request_token, the authorize page and its login form, access_token.</summary>
		Reply OAuthPage(Request rq)
		{
			switch (rq.Path) {
			case "/oauth/request_token": {
					CheckSignature(rq, false);
					string tk = NewKey(24), sec = NewKey(32);
					_tokens[tk] = new Token { Secret = sec, Consumer = Arg(rq, "oauth_consumer_key") };
					return new Reply(200, "text/html; charset=utf-8", "oauth_token=" + tk + "&oauth_token_secret=" + sec + "&oauth_callback_confirmed=true");
				}
			case "/oauth/authorize":
				if (rq.Method == "GET") {
					string tk = Arg(rq, "oauth_token");
					Token t;
					if (tk == null || !_tokens.TryGetValue(tk, out t) || t.Access) return new Reply(200, "text/html; charset=utf-8", "<html><body><h2>Woah there!</h2>This page is no longer valid.</body></html>");
					return new Reply(200, "text/html; charset=utf-8", LoginForm(tk, ""));
				} else {
					string tk = Arg(rq, "oauth_token"), at = Arg(rq, "authenticity_token"), rtk;
					Token t;
					if (tk == null || !_tokens.TryGetValue(tk, out t) || at == null || !_formTokens.TryGetValue(at, out rtk) || rtk != tk)
						return new Reply(403, "text/html; charset=utf-8", "<html><body><h2>Something is technically wrong.</h2></body></html>");
					_formTokens.Remove(at);
					User u = FindUser(Arg(rq, "username_or_email") ?? "");
					if (u == null || string.IsNullOrEmpty(u.Password) || u.Password != Arg(rq, "password"))
						return new Reply(200, "text/html; charset=utf-8", LoginForm(tk, "<p class=\"error\">Invalid user name or password</p>"));
					t.UserId = u.Id;
					t.Verifier = _rnd.Next(1000000, 9999999).ToString();
					return new Reply(200, "text/html; charset=utf-8", "<html><head><title>Twitter / Authorize an application</title></head><body>\n"
						+ "<div id=\"bd\"><h2>You've successfully granted access.</h2>\n<div id=\"oauth_pin\">\n  Next, return to the application and enter this PIN to complete the authorization process:\n"
						+ "  <span id=\"code-desc\">PIN:</span> <code>" + t.Verifier + "</code>\n</div>\n</div></body></html>\n");
				}
			case "/oauth/access_token": {
					Token t = CheckSignature(rq, false);
					if (t == null || t.Access || t.UserId == 0 || t.Verifier == null || t.Verifier != Arg(rq, "oauth_verifier")) throw new OAuthError("Invalid / expired Token");
					_tokens.Remove(Arg(rq, "oauth_token"));
					string tk = t.UserId + "-" + NewKey(30), sec = NewKey(36);
					_tokens[tk] = new Token { Secret = sec, Consumer = t.Consumer, UserId = t.UserId, Access = true };
					User u = FindUser(t.UserId);
					return new Reply(200, "text/html; charset=utf-8", "oauth_token=" + tk + "&oauth_token_secret=" + sec + "&user_id=" + u.Id + "&screen_name=" + Enc(u.ScreenName));
				}
			}
			return new Reply(404, "text/html", "<html><body>Sorry, that page doesn't exist!</body></html>");
		}

		string LoginForm(string requestToken, string msg)
		{
			string at = NewKey(20);
			_formTokens[at] = requestToken;
			return "<html><head><title>Twitter / Authorize an application</title>\n<script type=\"text/javascript\">\n  twttr.form_authenticity_token = '" + at + "';\n</script></head><body>\n" + msg
				+ "<form action=\"https://twitter.com/oauth/authorize\" id=\"login_form\" method=\"post\">\n"
				+ "  <input name=\"authenticity_token\" type=\"hidden\" value=\"" + at + "\" />\n"
				+ "  <input id=\"oauth_token\" name=\"oauth_token\" type=\"hidden\" value=\"" + requestToken + "\" />\n"
				+ "  <input id=\"username_or_email\" name=\"username_or_email\" type=\"text\" value=\"\" />\n"
				+ "  <input id=\"password\" name=\"password\" type=\"password\" value=\"\" />\n"
				+ "  <input type=\"submit\" value=\"Allow\" id=\"allow\" />\n  <input type=\"submit\" value=\"Deny\" name=\"deny\" id=\"deny\" />\n"
				+ "</form>\n</body></html>\n";
		}
	}
}
