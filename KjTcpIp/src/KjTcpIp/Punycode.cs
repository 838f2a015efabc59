using System;
using System.Text;

namespace KjPunycode
{
	/// <summary>
	/// RFC 3492 Punycode の符号化。
	/// </summary>
	public class Punycode
	{
		public const int punycode_success = 0, punycode_bad_input = 1, punycode_big_output = 2, punycode_overflow = 3;
		private const int Base = 36, TMin = 1, TMax = 26, Skew = 38, Damp = 700, InitialBias = 72, InitialN = 0x80;

		private static char encode_digit(int d, bool upper)
		{
			char c = (char)(d < 26 ? 'a' + d : '0' + d - 26);
			return upper && d < 26 ? char.ToUpperInvariant(c) : c;
		}

		private static int adapt(int delta, int numPoints, bool firstTime)
		{
			delta = firstTime ? delta / Damp : delta >> 1;
			delta += delta / numPoints;
			int k = 0;
			for (; delta > ((Base - TMin) * TMax) / 2; k += Base) delta /= Base - TMin;
			return k + (Base - TMin + 1) * delta / (delta + Skew);
		}

		// input[0..inputLength) のコードポイントを符号化して output に追加する。caseFlags は null 可
		public int punycode_encode(int inputLength, int[] input, bool[] caseFlags, ref StringBuilder output)
		{
			if (output == null) output = new StringBuilder();
			int n = InitialN, delta = 0, bias = InitialBias, b, h;
			for (int j = 0; j < inputLength; j++) {
				if (input[j] < 0x80) output.Append(caseFlags != null ? (caseFlags[j] ? char.ToUpperInvariant((char)input[j]) : char.ToLowerInvariant((char)input[j])) : (char)input[j]);
			}
			h = b = output.Length;
			if (b > 0) output.Append('-');
			while (h < inputLength) {
				int m = int.MaxValue;
				for (int j = 0; j < inputLength; j++) {
					if (input[j] >= n && input[j] < m) m = input[j];
				}
				if ((long)(m - n) * (h + 1) > int.MaxValue - delta) return punycode_overflow;
				delta += (m - n) * (h + 1);
				n = m;
				for (int j = 0; j < inputLength; j++) {
					if (input[j] < n && ++delta == 0) return punycode_overflow;
					if (input[j] != n) continue;
					int q = delta;
					for (int k = Base; ; k += Base) {
						int t = k <= bias ? TMin : k >= bias + TMax ? TMax : k - bias;
						if (q < t) break;
						output.Append(encode_digit(t + (q - t) % (Base - t), false));
						q = (q - t) / (Base - t);
					}
					output.Append(encode_digit(q, caseFlags != null && caseFlags[j]));
					bias = adapt(delta, h + 1, h == b);
					delta = 0;
					++h;
				}
				++delta;
				++n;
			}
			return punycode_success;
		}
	}
}
