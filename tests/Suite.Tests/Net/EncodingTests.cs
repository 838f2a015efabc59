using System.Text;
using KjTcpIp;
using TorveNix;
using Xunit;

namespace Suite.Tests.Net
{
	/// <summary>The encoders the mail and URL jobs rest on: Punycode, modified UTF-7, base64, second-level domains.</summary>
	public class EncodingTests
	{
		[Fact]
		public void Punycode_utf7_base64_and_tld()
		{
			string src = "bücher";
			int[] cps = new int[src.Length];
			for (int i = 0; i < src.Length; i++) cps[i] = src[i];
			var sb = new StringBuilder();
			Assert.Equal(0, new KjPunycode.Punycode().punycode_encode(cps.Length, cps, null, ref sb));
			Assert.Equal("bcher-kva", sb.ToString());
			var m7 = new ModUtf7();
			Assert.Equal("~peter/mail/&U,BTFw-/&ZeVnLIqe-", m7.Utf8ToModUtf7("~peter/mail/台北/日本語"));
			Assert.Equal("A&B", m7.fromModUtf7(m7.Utf8ToModUtf7("A&B")));
			int n;
			Assert.Equal("hello", Encoding.ASCII.GetString(new B64Decode(Encoding.ASCII.GetBytes("aGVs\r\nbG8"), 10).getDecoded(out n)));
			Assert.Equal(new[] { "www.example", "co.jp" }, Tld.has2ndLevelDomain(new KjString("www.example.co.jp")));
			Assert.Null(Tld.has2ndLevelDomain(new KjString("www.example.com")));
		}
	}
}
