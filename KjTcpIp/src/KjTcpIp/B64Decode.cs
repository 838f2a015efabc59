using System;
using System.IO;

namespace KjTcpIp
{
	/// <summary>
	/// base64 の復号。改行や base64 以外の文字は読み飛ばし、欠けた '=' は補う。
	/// </summary>
	public class B64Decode
	{
		private byte[] _src;
		private int _srcLen;

		public B64Decode(byte[] src, int srcLen)
		{
			_src = src;
			_srcLen = (src == null) ? 0 : Math.Min(srcLen < 0 ? src.Length : srcLen, src.Length);
		}

		// ret == null : 復号できない (decodedSize = -1)
		public byte[] getDecoded(out int decodedSize)
		{
			decodedSize = -1;
			char[] cs = new char[_srcLen + 3];
			int n = 0;
			for (int i = 0; i < _srcLen; i++) {
				char c = (char)_src[i];
				if (c == '=') break;
				if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '+' || c == '/') cs[n++] = c;
			}
			if (n % 4 == 1) n--;	// 端数の 1 文字は情報を持たない
			while (n % 4 != 0) cs[n++] = '=';
			try {
				byte[] ret = Convert.FromBase64CharArray(cs, 0, n);
				decodedSize = ret.Length;
				return ret;
			} catch {
				return null;
			}
		}

		public static bool decodeFromFile(string inFile, string outFile)
		{
			try {
				byte[] src = File.ReadAllBytes(inFile);
				int sz;
				byte[] dec = new B64Decode(src, src.Length).getDecoded(out sz);
				if (dec == null) return false;
				File.WriteAllBytes(outFile, dec);
				return true;
			} catch {
				return false;
			}
		}
	}
}
