using System;
using System.Text;

namespace KjTcpIp
{
	/// <summary>
	/// IMAP のメールボックス名に使う修正 UTF-7 (RFC 3501 5.1.3) との変換。
	/// </summary>
	public class ModUtf7
	{
		public string Utf8ToModUtf7(string src)
		{
			if (src == null) return null;
			StringBuilder sb = new StringBuilder();
			int i = 0;
			while (i < src.Length) {
				char c = src[i];
				if (c >= 0x20 && c <= 0x7e) {
					sb.Append(c == '&' ? "&-" : c.ToString());
					i++;
					continue;
				}
				int s = i;
				while (i < src.Length && (src[i] < 0x20 || src[i] > 0x7e)) i++;
				string b64 = Convert.ToBase64String(Encoding.BigEndianUnicode.GetBytes(src.Substring(s, i - s)));
				sb.Append('&').Append(b64.TrimEnd('=').Replace('/', ',')).Append('-');
			}
			return sb.ToString();
		}

		public string fromModUtf7(string src)
		{
			if (src == null) return null;
			StringBuilder sb = new StringBuilder();
			int i = 0;
			while (i < src.Length) {
				char c = src[i++];
				if (c != '&') { sb.Append(c); continue; }
				int e = src.IndexOf('-', i);
				if (e < 0) e = src.Length;
				if (e == i) {
					sb.Append('&');
				} else {
					string b64 = src.Substring(i, e - i).Replace(',', '/');
					while (b64.Length % 4 != 0) b64 += "=";
					try {
						sb.Append(Encoding.BigEndianUnicode.GetString(Convert.FromBase64String(b64)));
					} catch {
						sb.Append('&').Append(src, i, e - i).Append('-');
					}
				}
				i = e + 1;
			}
			return sb.ToString();
		}
	}
}
