using System;
using System.IO;
using System.Text;
using Ionic.Zip;
using TorveNix;

namespace AyumipizKwsk
{
	/// <summary>
	/// One entry of an archive opened by AyumipizzFile.ReadOpen, over DotNetZip's ZipEntry.
	/// </summary>
	public class AyumipizzEntry
	{
		private ZipEntry _ze;
		public DbgLog Log;

		public AyumipizzEntry(ZipEntry ze, DbgLog log)
		{
			_ze = ze;
			Log = log;
		}

		public string FileName { get { return _ze.FileName; } }
		public bool IsDirectory { get { return _ze.IsDirectory; } }
		public long CompressedSize { get { return _ze.CompressedSize; } }
		public long UncompressedSize { get { return _ze.UncompressedSize; } }
		public int Crc32 { get { return _ze.Crc; } }
		public DateTime LastModified { get { return _ze.LastModified; } }
		public bool UsesEncryption { get { return _ze.UsesEncryption; } }

		/// <summary>Writes the entry under baseDir (entry names were read in the archive's entryEnc).</summary>
		public void Extract(string baseDir, bool overwrite, Encoding entryEnc, bool keepDate)
		{
			ExtractWithPassword(baseDir, overwrite, null, null, entryEnc, keepDate);
		}

		/// <param name="keepDate">false: the written file gets the extraction time.</param>
		public void ExtractWithPassword(string baseDir, bool overwrite, string passw, Encoding passwEnc,
			Encoding entryEnc, bool keepDate)
		{
			ExtractExistingFileAction act = overwrite ? ExtractExistingFileAction.OverwriteSilently : ExtractExistingFileAction.Throw;
			if (passw == null) _ze.Extract(baseDir, act);
			else _ze.ExtractWithPassword(baseDir, act, passw);
			string path = Path.Combine(baseDir, _ze.FileName.Replace('/', Path.DirectorySeparatorChar));
			if (!keepDate && File.Exists(path)) File.SetLastWriteTime(path, DateTime.Now);
			if (Log != null) Log.wLog("[AyumipizzEntry] extract " + _ze.FileName + " -> " + baseDir);
		}
	}
}
