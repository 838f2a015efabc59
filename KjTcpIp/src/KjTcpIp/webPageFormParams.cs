using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using TorveNix;

namespace KjTcpIp
{
	/// <summary>
	/// Web ページのフォーム(pos 以降の最初の &lt;form&gt;)の入力値を読み、書き換えて、POST データや URL を作る。
	/// pos==-1 なら page を URL とみなし、その ? 以降を値にする。タグ検索の static ヘルパーも持つ。
	/// </summary>
	public class webPageFormParams
	{
		public enum setParamMode { PostOnly, CanCreate, IfNotExistThenAdd }

		private class Param { public string name, value, type; public bool isFile; }
		private List<Param> _params = new List<Param>();
		private DbgLog _log;
		public string UrlAction;
		public string Enctype;

		public webPageFormParams(string page, int pos, DbgLog log)
		{
			_log = log;
			if (page == null) return;
			if (pos < 0) {
				int q = page.IndexOf('?');
				UrlAction = q < 0 ? page : page.Substring(0, q);
				if (q >= 0) foreach (string kv in page.Substring(q + 1).Split('&')) {
					if (kv.Length == 0) continue;
					string[] p = kv.Split(new char[] { '=' }, 2);
					_params.Add(new Param { name = WebUtility.UrlDecode(p[0]), value = p.Length > 1 ? WebUtility.UrlDecode(p[1]) : "" });
				}
				return;
			}
			int fs = page.IndexOf("<form", Math.Min(pos, page.Length), StringComparison.OrdinalIgnoreCase);
			if (fs < 0) return;
			int fe = page.IndexOf("</form", fs, StringComparison.OrdinalIgnoreCase);
			string form = fe < 0 ? page.Substring(fs) : page.Substring(fs, fe - fs);
			string ftag = form.Substring(0, Math.Max(0, form.IndexOf('>') + 1));
			UrlAction = convFromHtmlMetaToChar(attr(ftag, "action"));
			Enctype = attr(ftag, "enctype");
			foreach (Match m in Regex.Matches(form, "<(input|select|textarea)\\b[^>]*>", RegexOptions.IgnoreCase)) {
				string t = m.Value, kind = m.Groups[1].Value.ToLowerInvariant();
				string name = attr(t, "name");
				if (name == null) continue;
				name = convFromHtmlMetaToChar(name);
				string type = (attr(t, "type") ?? "text").ToLowerInvariant();
				string value = attr(t, "value");
				if (kind == "input") {
					if ((type == "checkbox" || type == "radio") && !Regex.IsMatch(t, "\\bchecked\\b", RegexOptions.IgnoreCase)) continue;
					if (type == "image" || type == "reset" || type == "button") continue;
				} else if (kind == "textarea") {
					int te = form.IndexOf("</textarea", m.Index, StringComparison.OrdinalIgnoreCase);
					value = te < 0 ? "" : form.Substring(m.Index + m.Length, te - m.Index - m.Length);
					type = "textarea";
				} else {
					int se = form.IndexOf("</select", m.Index, StringComparison.OrdinalIgnoreCase);
					string opts = se < 0 ? "" : form.Substring(m.Index, se - m.Index);
					Match sel = Regex.Match(opts, "<option\\b[^>]*\\bselected\\b[^>]*>", RegexOptions.IgnoreCase);
					if (!sel.Success) sel = Regex.Match(opts, "<option\\b[^>]*>", RegexOptions.IgnoreCase);
					value = sel.Success ? attr(sel.Value, "value") : null;
					type = "select";
				}
				_params.Add(new Param { name = name, value = convFromHtmlMetaToChar(value ?? ""), type = type, isFile = type == "file" });
			}
		}

		private void log(string s) { if (_log != null) _log.wLog("[webPageFormParams]" + s); }

		private static string attr(string tag, string name)
		{
			Match m = Regex.Match(tag, "\\s" + Regex.Escape(name) + "\\s*=\\s*(\"([^\"]*)\"|'([^']*)'|([^\\s>]+))", RegexOptions.IgnoreCase);
			if (!m.Success) return null;
			return m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value;
		}

		private Param find(string name, bool igC)
		{
			return _params.Find(p => string.Compare(p.name, name, igC) == 0);
		}

		#region 値の操作
		/// <summary>既にある name の値を替える。enc なら value は URL エンコード済みとして戻す。</summary>
		public bool setParam(string name, bool igC, string value, bool enc)
		{
			Param p = find(name, igC);
			if (p == null) return false;
			p.value = enc ? WebUtility.UrlDecode(value) : value;
			return true;
		}

		public bool setParam(string name, setParamMode mode, string value, bool enc)
		{
			if (setParam(name, false, value, enc)) return true;
			if (mode == setParamMode.PostOnly) return false;
			_params.Add(new Param { name = name, value = enc ? WebUtility.UrlDecode(value) : value, type = "hidden" });
			return true;
		}

		public bool setParamSelect(string name, string value, bool igC) { return setParam(name, igC, value, false); }

		public bool setParamRadio(string name, bool igC, string value, bool enc)
		{
			Param p = find(name, igC);
			if (p == null) { _params.Add(new Param { name = name, value = value, type = "radio" }); return true; }
			p.value = enc ? WebUtility.UrlDecode(value) : value;
			return true;
		}

		public string getParam(string name, bool igC)
		{
			Param p = find(name, igC);
			return p == null ? null : p.value;
		}

		public bool deleteParam(string name, bool igC)
		{
			return _params.RemoveAll(p => string.Compare(p.name, name, igC) == 0) > 0;
		}

		public bool deleteParam(string name, bool igC, string value, bool igCvalue)
		{
			return _params.RemoveAll(p => string.Compare(p.name, name, igC) == 0 && string.Compare(p.value, value, igCvalue) == 0) > 0;
		}

		public bool Add_textInput(bool igC, string name, string value, bool enc, bool convHtml)
		{
			if (convHtml) value = convFromHtmlMetaToChar(value);
			_params.Add(new Param { name = name, value = enc ? WebUtility.UrlDecode(value) : value, type = "text" });
			return true;
		}

		public bool Add_fileInput(bool igC, string name, string file, bool enc, bool convHtml)
		{
			_params.Add(new Param { name = name, value = file, type = "file", isFile = true });
			return true;
		}
		#endregion

		#region 出力
		public string get_postData_urlencoded(string encType)
		{
			Encoding e = Encoding.GetEncoding(encType ?? "UTF-8");
			StringBuilder sb = new StringBuilder();
			foreach (Param p in _params) {
				if (p.isFile) continue;
				if (sb.Length > 0) sb.Append('&');
				sb.Append(HttpUtilityEncode(p.name, e)).Append('=').Append(HttpUtilityEncode(p.value, e));
			}
			return sb.ToString();
		}

		private static string HttpUtilityEncode(string s, Encoding e)
		{
			return System.Web.HttpUtility.UrlEncode(s ?? "", e);
		}

		public string getUrl_withUrlencodedParams(string encType)
		{
			string q = get_postData_urlencoded(encType);
			return (UrlAction ?? "") + (q.Length > 0 ? "?" + q : "");
		}

		public KjByte get_postData_multipartFormData(string encType, out string contentType)
		{
			Encoding e = Encoding.GetEncoding(encType ?? "UTF-8");
			string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
			contentType = "multipart/form-data; boundary=" + boundary;
			MemoryStream ms = new MemoryStream();
			Action<string> w = s => { byte[] b = e.GetBytes(s); ms.Write(b, 0, b.Length); };
			foreach (Param p in _params) {
				w("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + p.name + "\"");
				if (p.isFile) {
					w("; filename=\"" + Path.GetFileName(p.value) + "\"\r\nContent-Type: " + MailAnalyze.get_cType(p.value, "application/octet-stream") + "\r\n\r\n");
					byte[] f = File.ReadAllBytes(p.value);
					ms.Write(f, 0, f.Length);
					w("\r\n");
				} else {
					w("\r\n\r\n" + p.value + "\r\n");
				}
			}
			w("--" + boundary + "--\r\n");
			return new KjByte(ms.ToArray());
		}
		#endregion

		#region static
		public static string convFromHtmlMetaToChar(string s)
		{
			return s == null ? null : WebUtility.HtmlDecode(s);
		}

		private static bool cmp(string v, string want, StringUtil.cmpMode mode)
		{
			if (v == null || want == null) return false;
			StringComparison sc = ((ushort)mode & 256) != 0 ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
			ushort m = (ushort)((ushort)mode & 0x0F);
			if ((m & 1) != 0) return v.StartsWith(want, sc);
			if ((m & 2) != 0) return v.EndsWith(want, sc);
			if ((m & 4) != 0) return v.IndexOf(want, sc) >= 0;
			return string.Equals(v, want, sc);
		}

		/// <summary>attrName null: the first such tag from pos.</summary>
		public static int findTagByAttribute(string html, int pos, string tag, string attrName)
		{
			return findTagByAttribute(html, pos, tag, attrName, null);
		}

		public static int findTagByAttribute(string html, int pos, string tag, string attrName, string val)
		{
			SSSutil attrs;
			return findTagByAttribute(html, pos, tag, attrName, val, StringUtil.cmpMode.Equals | StringUtil.cmpMode.Decapital, out attrs);
		}

		/// <summary>pos 以降で attr が val に合う tag ("&lt;img" 等) の位置。attrs にそのタグの属性(名前, 値)。無ければ -1。</summary>
		public static int findTagByAttribute(string html, int pos, string tag, string attrName, string val, StringUtil.cmpMode mode, out SSSutil attrs)
		{
			attrs = null;
			if (html == null || tag == null) return -1;
			if (!tag.StartsWith("<")) tag = "<" + tag;
			Regex rg = new Regex(Regex.Escape(tag) + "\\b[^>]*>", RegexOptions.IgnoreCase);
			for (Match m = rg.Match(html, Math.Max(0, Math.Min(pos, html.Length))); m.Success; m = m.NextMatch()) {
				if (attrName != null && !cmp(attr(m.Value, attrName), val, mode)) continue;
				attrs = new SSSutil();
				foreach (Match a in Regex.Matches(m.Value, "\\s([\\w:\\-]+)\\s*=\\s*(\"([^\"]*)\"|'([^']*)'|([^\\s>]+))")) {
					attrs.put_nM(a.Groups[1].Value, a.Groups[3].Success ? a.Groups[3].Value : a.Groups[4].Success ? a.Groups[4].Value : a.Groups[5].Value, null);
				}
				return m.Index;
			}
			return -1;
		}

		public static int findTagByAttribute_debug(string html, int pos, string tag, string attrName, string val, StringUtil.cmpMode mode, out SSSutil attrs, DbgLog log)
		{
			int r = findTagByAttribute(html, pos, tag, attrName, val, mode, out attrs);
			if (log != null) log.wLog("[findTagByAttribute] " + tag + " " + attrName + "=" + val + " → " + r);
			return r;
		}

		public static int findFormByAttribute(string html, string attrName, string val)
		{
			SSSutil a;
			return findTagByAttribute(html, 0, "<form", attrName, val, StringUtil.cmpMode.ignoreCase, out a);
		}

		/// <summary>pos 以降の最初の &lt;tag ...&gt; の位置、tagText にそのタグ。無ければ -1。</summary>
		public static int findStartTag(string html, int pos, string tag, out string tagText)
		{
			tagText = null;
			if (html == null) return -1;
			Match m = new Regex("<" + Regex.Escape(tag.TrimStart('<')) + "\\b[^>]*>", RegexOptions.IgnoreCase).Match(html, Math.Max(0, Math.Min(pos, html.Length)));
			if (!m.Success) return -1;
			tagText = m.Value;
			return m.Index;
		}

		/// <summary>pos のタグに対応する &lt;/tag&gt; の位置(入れ子を数える)。無ければ -1。</summary>
		public static int findEndTag(string html, int pos, string tag)
		{
			if (html == null) return -1;
			tag = tag.TrimStart('<');
			Regex rg = new Regex("<(/?)" + Regex.Escape(tag) + "\\b[^>]*>", RegexOptions.IgnoreCase);
			int depth = 0;
			for (Match m = rg.Match(html, Math.Max(0, Math.Min(pos, html.Length))); m.Success; m = m.NextMatch()) {
				if (m.Groups[1].Value.Length == 0) { if (!m.Value.EndsWith("/>")) depth++; }
				else if (--depth <= 0) return m.Index;
			}
			return -1;
		}

		/// <summary>pos 以降の tag の中身。sPos/ePos に中身の範囲。無ければ null。</summary>
		public static string getTagInner(string html, int pos, string tag, out int sPos, out int ePos)
		{
			sPos = ePos = -1;
			string t;
			int s = findStartTag(html, pos, tag, out t);
			if (s < 0) return null;
			int e = findEndTag(html, s, tag);
			if (e < 0) return null;
			sPos = s + t.Length;
			ePos = e;
			return html.Substring(sPos, ePos - sPos);
		}

		/// <summary>合う開始タグを 1 つ消した html (中身と終了タグは残る: 005 の Yahoo! 一覧はその "&lt;/a&gt;&lt;/h2&gt;" の前に挿入する)。無ければ null。</summary>
		public static string deleteTag(string html, int pos, string tag, string attrName, string val, StringUtil.cmpMode mode)
		{
			SSSutil a;
			int s = findTagByAttribute(html, pos, tag, attrName, val, mode, out a);
			if (s < 0) return null;
			return html.Substring(0, s) + html.Substring(html.IndexOf('>', s) + 1);
		}
		#endregion
	}
}
