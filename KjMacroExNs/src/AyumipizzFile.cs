using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Ionic.Zip;
using TorveNix;

namespace AyumipizKwsk
{
	/// <summary>
	/// The zip archive that KjZip writes, over DotNetZip's ZipFile: entry names in entryEnc,
	/// optional password, entries placed relative to a base folder.
	/// </summary>
	public class AyumipizzFile : IDisposable, IEnumerable<AyumipizzEntry>
	{
		private ZipFile _zip;
		private DbgLog _log;

		/// <param name="compress">false: entries are stored without compression.</param>
		public AyumipizzFile(Encoding entryEnc, bool compress, DbgLog log)
		{
			_zip = (entryEnc == null) ? new ZipFile() : new ZipFile(entryEnc);
			if (!compress) _zip.CompressionLevel = Ionic.Zlib.CompressionLevel.None;
			_log = log;
		}

		/// <summary>
		/// Opens an existing archive for reading; entry names not flagged UTF-8 are read in entryEnc
		/// (utf8auto false: in entryEnc even when flagged).
		/// </summary>
		public static AyumipizzFile ReadOpen(string zipPath, string passw, Encoding entryEnc, bool utf8auto,
			TextWriter statusWriter, DbgLog log)
		{
			ReadOptions opt = new ReadOptions();
			opt.StatusMessageWriter = statusWriter;
			if (entryEnc != null) opt.Encoding = entryEnc;
			AyumipizzFile af = new AyumipizzFile(null, true, log);
			af._zip.Dispose();
			af._zip = ZipFile.Read(zipPath, opt);
			if (!utf8auto && entryEnc != null) af._zip.AlternateEncodingUsage = ZipOption.Always;
			if (passw != null) af._zip.Password = passw;
			return af;
		}

		public IEnumerator<AyumipizzEntry> GetEnumerator()
		{
			foreach (ZipEntry ze in _zip) yield return new AyumipizzEntry(ze, _log);
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		public string Comment
		{
			get { return _zip.Comment; }
			set { _zip.Comment = value; }
		}

		public void set_password(string passw, Encoding passwEnc)
		{
			_zip.Password = passw;
		}

		/// <summary>
		/// Adds file under pathInZip, or else under its folder relative to baseDir (the archive
		/// root when baseDir is null or does not hold the file).
		/// </summary>
		public void AddFile(string file, string baseDir, string pathInZip)
		{
			string dirInZip = pathInZip;
			if (dirInZip == null)
			{
				dirInZip = "";
				string dir = Path.GetDirectoryName(Path.GetFullPath(file));
				if (KjString.notNOZLS(baseDir))
				{
					string b = Path.GetFullPath(baseDir).TrimEnd('/', '\\');
					if (dir.StartsWith(b, StringComparison.Ordinal)) dirInZip = dir.Substring(b.Length).TrimStart('/', '\\');
				}
			}
			_zip.AddFile(file, dirInZip);
			if (_log != null) _log.wLog("[AyumipizzFile] add " + file + " -> " + dirInZip);
		}

		public void Save(string zipPath, Encoding enc, bool overwrite)
		{
			if (enc != null) _zip.AlternateEncoding = enc;
			if (overwrite && File.Exists(zipPath)) File.Delete(zipPath);
			_zip.Save(zipPath);
		}

		public void Dispose()
		{
			_zip.Dispose();
		}
	}
}
