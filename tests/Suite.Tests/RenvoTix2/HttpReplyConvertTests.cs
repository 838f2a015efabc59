using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using RenvoTix;
using Xunit;

namespace Suite.Tests.RenvoTix2
{
	/// <summary>A saved HTTP reply turned into its body file, as the Downloader's macro command does (HttpDataConvert).</summary>
	public class HttpReplyConvertTests : IDisposable
	{
		readonly string _dir = Path.Combine(Path.GetTempPath(), "hdc_" + Guid.NewGuid().ToString("N"));
		public HttpReplyConvertTests() { Directory.CreateDirectory(_dir); }
		public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

		/// <summary>Writes the reply (header, blank line, body), converts it and returns the body file's bytes.</summary>
		byte[] Convert(string header, byte[] body, out HttpDataConvert hc)
		{
			string reply = Path.Combine(_dir, "reply.bin");
			using (FileStream fs = File.Create(reply)) {
				byte[] h = Encoding.ASCII.GetBytes(header + "\r\n\r\n");
				fs.Write(h, 0, h.Length);
				fs.Write(body, 0, body.Length);
			}
			hc = new HttpDataConvert(reply, _dir, null);
			string dest;
			string r = hc.dechunk_and_unzip(_dir, "body", out dest);
			Assert.True(r.StartsWith("OK:"), r);
			return File.ReadAllBytes(dest);
		}

		/// <summary>A plain reply whose header is longer than 5000 bytes (long cookies) keeps its whole body, and the charset stops at the next parameter.</summary>
		[Fact]
		public void Long_header_reply_keeps_the_whole_body()
		{
			byte[] body = Encoding.ASCII.GetBytes("BODY START " + new string('b', 7000) + " BODY END");
			HttpDataConvert hc;
			byte[] got = Convert("HTTP/1.1 200 OK\r\nSet-Cookie: s=" + new string('c', 6000) + "\r\nContent-Type: text/plain; charset=utf-8; format=flowed", body, out hc);
			Assert.Equal(body, got);
			Assert.Equal("utf-8", hc.charset);
		}

		/// <summary>A gzip body of 3 MiB or more is read from the file and unpacked.</summary>
		[Fact]
		public void Gzip_body_of_3_MiB_or_more_is_unpacked()
		{
			byte[] data = new byte[3300000];
			new Random(7).NextBytes(data);
			MemoryStream gz = new MemoryStream();
			using (GZipStream z = new GZipStream(gz, CompressionMode.Compress, true)) z.Write(data, 0, data.Length);
			Assert.True(gz.Length >= 3145728);
			HttpDataConvert hc;
			Assert.Equal(data, Convert("HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nContent-Encoding: gzip", gz.ToArray(), out hc));
		}
	}
}
