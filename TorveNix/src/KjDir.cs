using System;
using System.IO;

namespace TorveNix
{
	/// <summary>
	/// Folder helpers. Listings return full paths in a StringUtil (empty, not null, when the
	/// folder is missing).
	/// </summary>
	public static class KjDir
	{
		//--//--//--//  Special folders  //--//--//--//
		static string special(Environment.SpecialFolder f)
		{
			try { return Environment.GetFolderPath(f); } catch { }
			return "";
		}
		public static string AppDataDir { get { return special(Environment.SpecialFolder.ApplicationData); } }
		public static string LocalAppDataDir { get { return special(Environment.SpecialFolder.LocalApplicationData); } }
		public static string DesktopDirectory { get { return special(Environment.SpecialFolder.DesktopDirectory); } }
		public static string myDocDir { get { return special(Environment.SpecialFolder.MyDocuments); } }
		public static string myMusic { get { return special(Environment.SpecialFolder.MyMusic); } }
		public static string myPictures { get { return special(Environment.SpecialFolder.MyPictures); } }
		public static string Favorites { get { return special(Environment.SpecialFolder.Favorites); } }
		public static string ProgramFilesDir { get { return special(Environment.SpecialFolder.ProgramFiles); } }
		public static string WinDir { get { return special(Environment.SpecialFolder.Windows); } }
		/// <summary>
		/// Folder of the running program, without a trailing separator.
		/// </summary>
		public static string AssemblyDir
		{
			get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/'); }
		}

		//--//--//--//  Existence and creation  //--//--//--//
		/// <summary>
		/// True when the folder exists; with createIfMissing a missing folder is created.
		/// </summary>
		public static bool Exists(string dir, bool createIfMissing = false)
		{
			try
			{
				if (string.IsNullOrEmpty(dir)) return false;
				if (Directory.Exists(dir)) return true;
				if (!createIfMissing) return false;
				Directory.CreateDirectory(dir);
				return Directory.Exists(dir);
			}
			catch { }
			return false;
		}
		/// <summary>
		/// Creates the folder (and its parents). An existing folder counts as success only with
		/// okIfExists.
		/// </summary>
		public static bool createDir(string dir, bool okIfExists = true)
		{
			try
			{
				if (Directory.Exists(dir)) return okIfExists;
				Directory.CreateDirectory(dir);
				return Directory.Exists(dir);
			}
			catch { }
			return false;
		}
		/// <summary>
		/// Creates the folder; null on success, else the error message.
		/// </summary>
		public static string Create(string dir)
		{
			try
			{
				Directory.CreateDirectory(dir);
				return null;
			}
			catch (Exception ex)
			{
				return KjString.NG_PREFIX + " " + ex.Message;
			}
		}
		/// <summary>
		/// file itself when it is a full path, else dir\file.
		/// </summary>
		public static string createFullPath(string dir, string file)
		{
			if (string.IsNullOrEmpty(file)) return dir;
			if (file.StartsWith("\\") || file.StartsWith("/") || (file.Length > 1 && file[1] == ':')) return file;
			if (string.IsNullOrEmpty(dir)) return file;
			return dir.TrimEnd('\\', '/') + "\\" + file;
		}

		//--//--//--//  Deletion  //--//--//--//
		/// <summary>
		/// Deletes the files directly in the folder.
		/// </summary>
		public static void deleteAllFiles(string dir)
		{
			try
			{
				foreach (string f in Directory.GetFiles(dir))
				{
					KjFile.Delete(f);
				}
			}
			catch { }
		}
		/// <summary>
		/// Deletes the folder; without subTree only an empty one. True when it is gone.
		/// </summary>
		public static bool deleteDirectory(string dir, bool subTree)
		{
			try
			{
				if (!Directory.Exists(dir)) return true;
				Directory.Delete(dir, subTree);
				return !Directory.Exists(dir);
			}
			catch { }
			return false;
		}

		//--//--//--//  Paths  //--//--//--//
		static string trimSep(string dir)
		{
			if (dir == null) return null;
			string d = dir.TrimEnd('\\', '/');
			return d.Length == 0 ? dir.Substring(0, Math.Min(1, dir.Length)) : d;
		}
		/// <summary>
		/// Parent folder; null when there is none.
		/// </summary>
		public static string dirUp(string dir)
		{
			if (dir == null) return null;
			string d = dir.TrimEnd('\\', '/');
			int i = d.LastIndexOfAny(new char[] { '\\', '/' });
			if (i < 0) return null;
			if (i == 0) return d.Substring(0, 1);
			return d.Substring(0, i);
		}
		/// <summary>
		/// Folder part of a file path, without the last separator; null when there is none.
		/// </summary>
		public static string getDirPart(string path)
		{
			return dirUp(path);
		}
		/// <summary>
		/// True when both name the same folder (case and a trailing separator ignored).
		/// </summary>
		public static bool isSameDirDir(string dirA, string dirB)
		{
			if (dirA == null || dirB == null) return false;
			string a = trimSep(dirA).Replace('/', '\\');
			string b = trimSep(dirB).Replace('/', '\\');
			return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
		}
		/// <summary>
		/// True when the file lies directly in dir.
		/// </summary>
		public static bool isSameDir(string file, string dir)
		{
			return isSameDirDir(getDirPart(file), dir);
		}

		//--//--//--//  Listings  //--//--//--//
		/// <summary>
		/// The listed paths as dir\rel, the way the callers join them.
		/// </summary>
		static StringUtil toSu(string dir, string[] paths)
		{
			StringUtil su = new StringUtil(null, 0);
			Array.Sort(paths, StringComparer.Ordinal);
			string head = dir.TrimEnd('\\', '/') + "\\";
			foreach (string p in paths)
			{
				su.put(head + p.Substring(Math.Min(dir.Length, p.Length)).TrimStart('\\', '/').Replace('/', '\\'));
			}
			return su;
		}
		public static StringUtil get_dirList(string dir)
		{
			try
			{
				if (Directory.Exists(dir)) return toSu(dir, Directory.GetDirectories(dir));
			}
			catch { }
			return new StringUtil(null, 0);
		}
		/// <summary>
		/// Names only.
		/// </summary>
		public static StringUtil get_dirList_shortName(string dir)
		{
			try
			{
				if (Directory.Exists(dir))
				{
					StringUtil su = new StringUtil(null, 0);
					string[] ds = Directory.GetDirectories(dir);
					Array.Sort(ds, StringComparer.Ordinal);
					foreach (string d in ds) su.put(Path.GetFileName(d.TrimEnd('\\', '/')));
					return su;
				}
			}
			catch { }
			return new StringUtil(null, 0);
		}
		/// <summary>
		/// Files of the folder matching pattern (null: all). With olderThanSec > 0 only files whose
		/// last write is at least that many seconds ago.
		/// </summary>
		public static StringUtil get_fileList(string dir, string pattern, long olderThanSec = -1)
		{
			StringUtil su = null;
			get_fileList(dir, pattern, olderThanSec, ref su);
			return su;
		}
		/// <summary>
		/// get_fileList into su; "OK:" or "NG: reason".
		/// </summary>
		public static string get_fileList(string dir, string pattern, long olderThanSec, ref StringUtil su)
		{
			su = new StringUtil(null, 0);
			try
			{
				if (!Directory.Exists(dir)) return KjString.NG_PREFIX + " no directory \"" + dir + "\"";
				string[] fs = Directory.GetFiles(dir, string.IsNullOrEmpty(pattern) ? "*" : pattern);
				if (olderThanSec > 0)
				{
					long limit = KjTime.Now - KjTime.convSecToTicks(olderThanSec);
					fs = Array.FindAll(fs, f => File.GetLastWriteTime(f).Ticks <= limit);
				}
				su = toSu(dir, fs);
				return "OK:";
			}
			catch (Exception ex)
			{
				return KjString.NG_PREFIX + " " + ex.Message;
			}
		}
		/// <summary>
		/// Files matching pattern in the folder and all its subfolders.
		/// </summary>
		public static StringUtil get_fileList_recur(string dir, string pattern)
		{
			try
			{
				if (Directory.Exists(dir))
					return toSu(dir, Directory.GetFiles(dir, string.IsNullOrEmpty(pattern) ? "*" : pattern, SearchOption.AllDirectories));
			}
			catch { }
			return new StringUtil(null, 0);
		}
	}
}
