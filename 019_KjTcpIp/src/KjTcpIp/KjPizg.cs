using System;
using System.IO;
using System.IO.Compression;

namespace KjPizg
{
	/// <summary>gzip の展開ストリーム。</summary>
	public class PizgIS : GZipStream
	{
		public PizgIS(Stream src) : base(src, CompressionMode.Decompress) { }
	}

	/// <summary>deflate の展開方法。noHeader==false なら zlib ヘッダ(2 byte)付き。</summary>
	public class DecompDeflate
	{
		public readonly bool NoHeader;
		public DecompDeflate(bool noHeader) { NoHeader = noHeader; }

		// zlib ヘッダなら読み飛ばす。ヘッダでなければ(読み戻せるとき)そのまま
		internal Stream skipHeader(Stream src)
		{
			if (NoHeader) return src;
			long pos = src.CanSeek ? src.Position : -1;
			int b0 = src.ReadByte(), b1 = src.ReadByte();
			if (pos >= 0 && !((b0 & 0x0F) == 8 && b1 >= 0 && ((b0 << 8) | b1) % 31 == 0)) src.Position = pos;
			return src;
		}
	}

	/// <summary>deflate の展開ストリーム。</summary>
	public class DecompressIS : DeflateStream
	{
		public DecompressIS(Stream src, DecompDeflate dd) : base((dd ?? new DecompDeflate(false)).skipHeader(src), CompressionMode.Decompress) { }
	}
}
