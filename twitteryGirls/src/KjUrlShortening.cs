/*
 * KjUrlShortening: the two URL shorteners of the Urls box. Googl asks goo.gl
 * (www.googleapis.com/urlshortener/v1/url), Bitly asks bit.ly (api.bitly.com/v3/shorten,
 * format=txt), through the client's proxy settings. shorten gives the short URL or NG: and the
 * reason; shorten_via_thread runs it on its own thread and hands the callback the short URL, or
 * "(" + the reason + ")" on a failure.
 */
using System;
using System.Text;
using System.Threading;
using TorveNix;
using KjTcpIp;

namespace KjUrlShortening
{
	public delegate bool DLG_shortenResult(object rslt);

	public abstract class UrlShortener
	{
		protected string _workDir;
		protected ProxySet _proxy;
		protected DbgLog _log;

		protected UrlShortener(string workDir, ProxySet proxy, DbgLog log)
		{
			_workDir = workDir;
			_proxy = proxy;
			_log = log;
		}

		/// <summary>
		/// Starts the request on a background thread; returns "OK" at once, or "NG ..." when the
		/// URL is empty.
		/// </summary>
		public string shorten_via_thread(string longUrl, DLG_shortenResult dlg)
		{
			if (KjString.isNOZLS(longUrl)) return KjString.NG_PREFIX + " url is empty";
			Thread th = new Thread(() => {
				string r;
				try { r = shorten(longUrl.Trim()); }
				catch (Exception e) { r = KjString.NG_PREFIX + e.Message; }
				if (r.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) r = "(" + r.Substring(KjString.NG_PREFIX.Length).Trim() + ")";
				if (dlg != null) dlg(r);
			});
			th.IsBackground = true;
			th.Start();
			return "OK";
		}

		/// <summary>
		/// The short URL, or NG: and the reason.
		/// </summary>
		public abstract string shorten(string longUrl);

		protected HttpAccess request(string url, string contentType, byte[] postData)
		{
			HttpAccess http = new HttpAccess(null, url, null, false, _workDir);
			http.log = _log;
			string pxServer;
			int pxPort;
			bool isHttps;
			_proxy.getServer(url, out pxServer, out pxPort, out isHttps);
			bool ok = postData == null
				? http.init_getHeader(pxServer, pxPort, _proxy.AbsoluteURI, false)
				: http.init_postHeader(pxServer, pxPort, _proxy.AbsoluteURI, contentType, postData);
			if (!ok || !http.getWebPage(30, 0, isHttps)) return null;
			return http;
		}
	}

	/// <summary>goo.gl</summary>
	public class Googl : UrlShortener
	{
		public Googl(string workDir, ProxySet proxy, DbgLog log) : base(workDir, proxy, log) { }

		public override string shorten(string longUrl)
		{
			string body = "{\"longUrl\": \"" + longUrl.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}";
			HttpAccess http = request("https://www.googleapis.com/urlshortener/v1/url", "application/json", Encoding.UTF8.GetBytes(body));
			if (http == null) return KjString.NG_PREFIX + " goo.gl: no reply";
			string id = new KjJson.KjJsonParser(http.PageTextBody).getString("id");
			return string.IsNullOrEmpty(id) ? KjString.NG_PREFIX + " goo.gl: " + http.ResultCode.Value : id;
		}
	}

	/// <summary>bit.ly</summary>
	public class Bitly : UrlShortener
	{
		public Bitly(string workDir, ProxySet proxy, DbgLog log) : base(workDir, proxy, log) { }

		public override string shorten(string longUrl)
		{
			HttpAccess http = request("http://api.bitly.com/v3/shorten?format=txt&longUrl=" + Uri.EscapeDataString(longUrl), null, null);
			if (http == null) return KjString.NG_PREFIX + " bit.ly: no reply";
			string s = (http.PageTextBody ?? "").Trim();
			return s.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? s : KjString.NG_PREFIX + " bit.ly: " + http.ResultCode.Value;
		}
	}
}
