using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using TorveNix;

namespace KjFormClassNs
{
	/// <summary>
	/// JPEG のマーカ(セグメント)解析と、ファイルを埋め込む「カプセル」.
	///  カプセル: APP15 セグメント列 (FF EF, 長さ, "CPKT\0", 通番2バイト, データ) を SOI の直後に置く.
	///  つないだデータは type00: [0x00][ラベル(UTF-8)][0x00][ファイルの中身].
	///  ラベルは Content-Type 形式: "image/png;name=\"a.png\"".
	/// </summary>
	public class jpgAnalyzer
	{
		const uint M_SOI = 0xFFD8, M_EOI = 0xFFD9, M_SOS = 0xFFDA, M_COM = 0xFFFE, M_APP15 = 0xFFEF;
		static readonly byte[] ID_CPKT = new byte[] { 0x43, 0x50, 0x4B, 0x54, 0x00 };
		const int CPKT_MAX = 0xFFFF - 2 - 5 - 2;

		string _file;
		byte[] _data;
		List<uint[]> _segs = new List<uint[]>();	// {offset, marker, size}
		int _iter;
		DbgLog _log;
		public DbgLog Log { get { return _log; } set { _log = value; } }
		void log(string str)
		{
			if (_log == null) return;
			_log.wLog("[jpgAnalyzer]" + str);
		}

		public jpgAnalyzer(string file)
		{
			_file = file;
		}

		/// <summary>セグメントを読みます. EOI まで正しく読めれば true.</summary>
		public bool analyze()
		{
			_segs.Clear();
			_iter = 0;
			try
			{
				_data = File.ReadAllBytes(_file);
			}
			catch (Exception ex)
			{
				log(" read " + ex.Message);
				_data = new byte[0];
				return false;
			}
			int p = 0;
			if (_data.Length < 4 || _data[0] != 0xFF || _data[1] != 0xD8) return false;
			while (p + 1 < _data.Length)
			{
				if (_data[p] != 0xFF) return false;
				uint m = (uint)(0xFF00 | _data[p + 1]);
				if (m == 0xFFFF) { p++; continue; }	// fill byte
				int size = 2;
				if (m != M_SOI && m != M_EOI && !(m >= 0xFFD0 && m <= 0xFFD7) && m != 0xFF01)
				{
					if (p + 3 >= _data.Length) return false;
					size = 2 + ((_data[p + 2] << 8) | _data[p + 3]);
					if (p + size > _data.Length) return false;
					if (m == M_SOS)
					{
						// 画像データは次のマーカ(FF00, RSTn 以外)まで
						int q = p + size;
						while (q + 1 < _data.Length && !(_data[q] == 0xFF && _data[q + 1] != 0x00 && !(_data[q + 1] >= 0xD0 && _data[q + 1] <= 0xD7))) q++;
						if (q + 1 >= _data.Length) q = _data.Length;
						size = q - p;
					}
				}
				_segs.Add(new uint[] { (uint)p, m, (uint)size });
				p += size;
				if (m == M_EOI) return true;
			}
			return false;
		}

		/// <summary>次のセグメント(先頭から順に). なくなれば false.</summary>
		public bool getNextInfo(out uint offset, out uint marker, out int size)
		{
			offset = 0; marker = 0; size = 0;
			if (_iter >= _segs.Count) return false;
			uint[] s = _segs[_iter++];
			offset = s[0]; marker = s[1]; size = (int)s[2];
			return true;
		}

		/// <summary>APPn マーカなら n (0～15), それ以外は -1.</summary>
		public static int isAPPx(uint marker)
		{
			if (marker >= 0xFFE0 && marker <= 0xFFEF) return (int)(marker - 0xFFE0);
			return -1;
		}

		bool idAt(uint offset, string id)
		{
			int p = (int)offset + 4;
			if (_data == null || p + id.Length + 1 > _data.Length) return false;
			for (int i = 0; i < id.Length; i++) if (_data[p + i] != (byte)id[i]) return false;
			return _data[p + id.Length] == 0;
		}
		public bool isJFIF(uint offset) { return idAt(offset, "JFIF"); }
		public bool isExif(uint offset) { return idAt(offset, "Exif"); }

		/// <summary>あるAPPnのビット (1 &lt;&lt; n) の和.</summary>
		public uint isExists_APPX()
		{
			uint bits = 0;
			foreach (uint[] s in _segs)
			{
				int n = isAPPx(s[1]);
				if (n >= 0) bits |= (1u << n);
			}
			return bits;
		}

		/// <summary>Exif(APP1) セグメントの大きさ. なければ 0.</summary>
		public int getExifSize()
		{
			foreach (uint[] s in _segs)
			{
				if (s[1] == 0xFFE1 && isExif(s[0])) return (int)s[2];
			}
			return 0;
		}

		/// <summary>COM セグメントの文字列. なければ null.</summary>
		public string get_COM()
		{
			foreach (uint[] s in _segs)
			{
				if (s[1] == M_COM) return Encoding.UTF8.GetString(_data, (int)s[0] + 4, (int)s[2] - 4).TrimEnd('\0');
			}
			return null;
		}

		public string markerInfo()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("File: " + _file + "\r\n");
			foreach (uint[] s in _segs)
			{
				sb.Append("offset=" + s[0] + " marker=0x" + s[1].ToString("X4") + " size=" + s[2]);
				if (isAPPx(s[1]) == 0 && isJFIF(s[0])) sb.Append(" (JFIF)");
				else if (isAPPx(s[1]) == 1 && isExif(s[0])) sb.Append(" (Exif)");
				else if (isCPKT(s)) sb.Append(" (capsule)");
				else if (s[1] == M_COM) sb.Append(" COM=" + get_COM());
				sb.Append("\r\n");
			}
			return sb.ToString();
		}

		/// <summary>元ファイルの off から size バイトを書きます.</summary>
		public void writeFile(KjLog klog, int offset, int size)
		{
			klog.writeBin_one(_data, size, offset);
		}

		//////////////////////////////////////////////////////////
		// カプセル
		//////////////////////////////////////////////////////////
		bool isCPKT(uint[] s)
		{
			if (s[1] != M_APP15 || s[2] < 4 + ID_CPKT.Length + 2) return false;
			for (int i = 0; i < ID_CPKT.Length; i++) if (_data[s[0] + 4 + i] != ID_CPKT[i]) return false;
			return true;
		}

		/// <summary>カプセルのデータ(全CPKTセグメントをつないだもの). なければ null.</summary>
		public byte[] getConnectedPayload()
		{
			MemoryStream ms = new MemoryStream();
			foreach (uint[] s in _segs)
			{
				if (!isCPKT(s)) continue;
				int head = 4 + ID_CPKT.Length + 2;
				ms.Write(_data, (int)s[0] + head, (int)s[2] - head);
			}
			if (ms.Length == 0) return null;
			return ms.ToArray();
		}

		static int labelEnd(byte[] ba, int len)
		{
			if (ba == null || len < 2 || ba[0] != 0x00) return -1;
			for (int i = 1; i < len; i++) if (ba[i] == 0) return i;
			return -1;
		}

		/// <summary>カプセルのラベル. 解釈できなければ null.</summary>
		public string getCapsuleLavel(byte[] ba, int len)
		{
			int e = labelEnd(ba, len);
			if (e < 0) return null;
			return Encoding.UTF8.GetString(ba, 1, e - 1);
		}

		/// <summary>ラベルの name="a.b" から {"a", "b"}. なければ null.</summary>
		public static string[] getNamePart(string label)
		{
			if (label == null) return null;
			int p = label.IndexOf("name=", StringComparison.OrdinalIgnoreCase);
			if (p < 0) return null;
			string n = label.Substring(p + 5).Trim();
			int sc = n.IndexOf(';');
			if (n.StartsWith("\""))
			{
				int q = n.IndexOf('"', 1);
				n = (q > 0) ? n.Substring(1, q - 1) : n.Substring(1);
			}
			else if (sc >= 0) n = n.Substring(0, sc);
			if (n.Length == 0) return null;
			int dot = n.LastIndexOf('.');
			if (dot < 0) return new string[] { n, "" };
			return new string[] { n.Substring(0, dot), n.Substring(dot + 1) };
		}

		/// <summary>カプセルの中身をファイルに書きます. "OK:file" / "NG:理由".</summary>
		public string saveCapsule(byte[] ba, int len, string file)
		{
			int e = labelEnd(ba, len);
			if (e < 0) return KjString.NG_PREFIX + "no capsule";
			try
			{
				using (FileStream fs = new FileStream(file, FileMode.Create, FileAccess.Write))
				{
					fs.Write(ba, e + 1, len - e - 1);
				}
				return KjString.OK_PREFIX + file;
			}
			catch (Exception ex)
			{
				return KjString.NG_PREFIX + ex.Message;
			}
		}

		/// <summary>label とファイル file から type00 のカプセルを作ります. 読めなければ null.</summary>
		public KjByte mkCapsule_type00(string label, string file)
		{
			try
			{
				byte[] body = File.ReadAllBytes(file);
				byte[] lb = Encoding.UTF8.GetBytes(label ?? "");
				byte[] cap = new byte[1 + lb.Length + 1 + body.Length];
				Array.Copy(lb, 0, cap, 1, lb.Length);
				Array.Copy(body, 0, cap, lb.Length + 2, body.Length);
				return new KjByte(cap);
			}
			catch (Exception ex)
			{
				log(" mkCapsule_type00 " + ex.Message);
			}
			return null;
		}

		/// <summary>カプセルを APP15 セグメント(マーカから)の並びにします.</summary>
		public BindataUtil mkCPKT(KjByte capsule)
		{
			BindataUtil segs = new BindataUtil(null, 0);
			byte[] cap = capsule.Duplicate();
			int seq = 0;
			for (int p = 0; p < cap.Length; p += CPKT_MAX, seq++)
			{
				int n = Math.Min(CPKT_MAX, cap.Length - p);
				int len = 2 + ID_CPKT.Length + 2 + n;
				byte[] seg = new byte[2 + len];
				seg[0] = 0xFF; seg[1] = 0xEF;
				seg[2] = (byte)(len >> 8); seg[3] = (byte)len;
				Array.Copy(ID_CPKT, 0, seg, 4, ID_CPKT.Length);
				seg[4 + ID_CPKT.Length] = (byte)(seq >> 8);
				seg[5 + ID_CPKT.Length] = (byte)seq;
				Array.Copy(cap, p, seg, 6 + ID_CPKT.Length, n);
				segs.putDuplic(seg);
			}
			return segs;
		}

		/// <summary>SOI, カプセルのセグメント, 元の残り(古いカプセルを除く)を file に書きます.</summary>
		public void writeCPKT(string file, BindataUtil segs)
		{
			using (FileStream fs = new FileStream(file, FileMode.Create, FileAccess.Write))
			{
				fs.Write(_data, 0, 2);
				BindataUtil page = segs;
				int li = -1;
				byte[] d = null;
				int sz = 0;
				while (page != null)
				{
					BindataUtil chk = null;
					page.fetchNext(ref li, ref d, ref sz, ref chk);
					if (chk == null) break;
					page = chk;
					fs.Write(d, 0, sz);
				}
				foreach (uint[] s in _segs)
				{
					if (s[1] == M_SOI || isCPKT(s)) continue;
					fs.Write(_data, (int)s[0], (int)s[2]);
				}
			}
		}
	}
}
