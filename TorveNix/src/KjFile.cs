using System;
using System.IO;
using System.Threading;

namespace TorveNix
{
	/// <summary>
	/// File helpers. Methods returning a string give the resulting path, or "NG: reason".
	/// </summary>
	public static class KjFile
	{
		public enum OverWritingMode { DO_NOT, OVERWRITE }

		static string ng(string s) { return KjString.NG_PREFIX + " " + s; }

		//--//--//--//  Existence  //--//--//--//
		/// <summary>
		/// True when the file exists; with convKeywords the name is first expanded by
		/// KjLog.convert_Keywords ([YYYYMMDD]...).
		/// </summary>
		public static bool Exists(string path, bool convKeywords = false)
		{
			return Exists(ref path, convKeywords);
		}
		/// <summary>
		/// Exists, giving back the expanded name in path.
		/// </summary>
		public static bool Exists(ref string path, bool convKeywords = false)
		{
			try
			{
				if (convKeywords) path = KjLog.convert_Keywords(path);
				return !string.IsNullOrEmpty(path) && File.Exists(path);
			}
			catch { }
			return false;
		}
		/// <summary>
		/// When the file exists, takes its named mutex (KjLog.UseMutex, waiting up to msec) and
		/// returns it; null when the file is missing or the wait fails.
		/// </summary>
		public static Mutex isExists_wMutex(ref string path, int msec)
		{
			if (!Exists(ref path, true)) return null;
			return KjLog.UseMutex(path, msec);
		}

		//--//--//--//  Delete and rename  //--//--//--//
		/// <summary>
		/// True when the file is gone afterwards (a missing file counts as deleted).
		/// </summary>
		public static bool Delete(string path)
		{
			try
			{
				if (string.IsNullOrEmpty(path)) return true;
				if (File.Exists(path)) File.Delete(path);
				return !File.Exists(path);
			}
			catch { }
			return false;
		}
		/// <summary>
		/// mode 0 deletes directly; there is no recycle bin here, so every mode does the same.
		/// </summary>
		public static bool Delete(string path, int mode)
		{
			return Delete(path);
		}
		/// <summary>
		/// Renames (moves) from to to; an existing to is replaced only with overwrite. Returns to.
		/// </summary>
		public static string Rename(string from, string to, bool overwrite = false)
		{
			try
			{
				if (!File.Exists(from)) return ng("no file \"" + from + "\"");
				if (File.Exists(to))
				{
					if (!overwrite) return ng("exists \"" + to + "\"");
					File.Delete(to);
				}
				File.Move(from, to);
				return to;
			}
			catch (Exception ex)
			{
				return ng(ex.Message);
			}
		}

		//--//--//--//  Copy  //--//--//--//
		/// <summary>
		/// Copies a to b; null when it fails.
		/// </summary>
		public static FileInfo copyFileAtoB(string a, string b, bool overwrite)
		{
			try
			{
				new FileInfo(a).CopyTo(b, overwrite);
				return new FileInfo(b);
			}
			catch { }
			return null;
		}
		/// <summary>
		/// Copies src into dir as name.ext (null name/ext: those of src); when that exists, as
		/// name + pre + n + post + .ext with n counting up, e.g. "a (2).txt".
		/// </summary>
		public static string copyFileAtoB_Ar(string src, string dir, string name, string pre, uint n
			, string post = null, string ext = null)
		{
			try
			{
				string[] inf = get_fInfStrings(src);
				if (name == null) name = inf[1];
				if (ext == null) ext = inf[2];
				string tail = string.IsNullOrEmpty(ext) ? "" : "." + ext;
				string bas = dir.TrimEnd('\\', '/') + "\\" + name;
				string dest = bas + tail;
				for (; File.Exists(dest); n++)
				{
					dest = bas + pre + n + post + tail;
				}
				File.Copy(src, dest, false);
				return dest;
			}
			catch (Exception ex)
			{
				return ng(ex.Message);
			}
		}
		/// <summary>
		/// Copies file beside itself: appendMode names it file + nameParts, else nameParts (a full
		/// path is taken as is). Overwrites; null when it fails.
		/// </summary>
		public static string copy_inThisDir(string file, string nameParts, bool appendMode)
		{
			try
			{
				string dest;
				if (appendMode) dest = file + nameParts;
				else if (nameParts.IndexOfAny(new char[] { '\\', '/' }) >= 0) dest = nameParts;
				else dest = get_fInfStrings(file)[0] + "\\" + nameParts;
				File.Copy(file, dest, true);
				return dest;
			}
			catch { }
			return null;
		}

		//--//--//--//  Moving and names  //--//--//--//
		/// <summary>
		/// Moves src into dir under its own name; with createDir a missing dir is made.
		/// </summary>
		public static string changeDir(string src, string dir, OverWritingMode mode = OverWritingMode.DO_NOT, bool createDir = false)
		{
			string[] inf = get_fInfStrings(src);
			string dest = dir.TrimEnd('\\', '/') + "\\" + inf[1] + (inf[2].Length > 0 ? "." + inf[2] : "");
			if (createDir && !KjDir.Exists(dir, true)) return ng("cannot create \"" + dir + "\"");
			return Rename(src, dest, mode == OverWritingMode.OVERWRITE);
		}
		/// <summary>
		/// The name with its last extension replaced, e.g. ("a.pending", "mail.txt") gives
		/// "a.mail.txt". The file is not touched.
		/// </summary>
		public static string createFilename_swapExtension(string file, string ext)
		{
			if (file == null) return null;
			int i = file.LastIndexOf('.');
			if (i < 0 || i < file.LastIndexOfAny(new char[] { '\\', '/' })) return file + "." + ext;
			return file.Substring(0, i + 1) + ext;
		}
		/// <summary>
		/// Renames the file to createFilename_swapExtension(file, ext) (replacing one already
		/// there) and returns the new name; null when it fails.
		/// </summary>
		public static string changeExtension(string file, string ext)
		{
			string dest = createFilename_swapExtension(file, ext);
			if (dest == null) return null;
			string r = Rename(file, dest, true);
			if (r.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) return null;
			return r;
		}

		//--//--//--//  Other  //--//--//--//
		/// <summary>
		/// Size in bytes, -1 when missing.
		/// </summary>
		public static long Size(string file)
		{
			try
			{
				FileInfo fi = new FileInfo(file);
				if (fi.Exists) return fi.Length;
			}
			catch { }
			return -1;
		}
		/// <summary>
		/// { folder, base name, extension }: "c:\a\b.txt" gives { "c:\a", "b", "txt" }. The folder
		/// is "." when the path has none; the extension is "" when the name has none.
		/// </summary>
		public static string[] get_fInfStrings(string path)
		{
			if (path == null) return new string[] { ".", "", "" };
			int i = path.LastIndexOfAny(new char[] { '\\', '/' });
			string dir = i < 0 ? "." : path.Substring(0, i);
			string name = path.Substring(i + 1);
			int j = name.LastIndexOf('.');
			if (j < 0) return new string[] { dir, name, "" };
			return new string[] { dir, name.Substring(0, j), name.Substring(j + 1) };
		}
		public static bool createDirectoryOfFile(string file)
		{
			return KjDir.Exists(get_fInfStrings(file)[0], true);
		}
		/// <summary>
		/// The line end used in the file ("\r\n", "\n" or "\r"); "\r\n" when none is found.
		/// </summary>
		public static string detectCRLFstring(string file)
		{
			try
			{
				using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					byte[] buf = new byte[8192];
					int n = fs.Read(buf, 0, buf.Length);
					for (int i = 0; i < n; i++)
					{
						if (buf[i] == '\n') return "\n";
						if (buf[i] == '\r') return (i + 1 < n && buf[i + 1] != '\n') ? "\r" : "\r\n";
					}
				}
			}
			catch { }
			return "\r\n";
		}
		/// <summary>
		/// True when both files exist with the same bytes.
		/// </summary>
		public static bool isSameContents(string a, string b)
		{
			try
			{
				if (!File.Exists(a) || !File.Exists(b)) return false;
				if (new FileInfo(a).Length != new FileInfo(b).Length) return false;
				byte[] ba = File.ReadAllBytes(a);
				byte[] bb = File.ReadAllBytes(b);
				for (int i = 0; i < ba.Length; i++)
				{
					if (ba[i] != bb[i]) return false;
				}
				return true;
			}
			catch { }
			return false;
		}
		/// <summary>
		/// True when both name the same file (full paths compared, case ignored).
		/// </summary>
		public static bool isSameFilename(string a, string b)
		{
			try
			{
				return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
			}
			catch { }
			return false;
		}
		/// <summary>
		/// dir\rel; trimTop drops separators at the head of rel.
		/// </summary>
		public static string pathCombine(string dir, string rel, bool trimTop)
		{
			if (rel == null) return dir;
			if (trimTop) rel = rel.TrimStart('\\', '/');
			if (string.IsNullOrEmpty(dir)) return rel;
			return dir.TrimEnd('\\', '/') + "\\" + rel;
		}
	}
}
