/*
 * Builds a zip archive from a single file or from the files of a directory, using AyumipizzFile,
 * and reports the outcome as a string rather than by throwing. zipIt picks the encodings, the
 * optional password and the target path, then deletes any existing archive at that path. It passes
 * the file list to zipMultiFiles_ayumipizz, sets the archive comment and saves. Callers test the
 * result for an "NG:" prefix, which carries the exception text.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using AyumipizKwsk;
using TorveNix;

namespace KjMacroExNs
{
	/// <summary>
	/// Zipやら何やら、現在Ayumipizz使ったり使わなかったりのクライアント向きのラッパー
	/// </summary>
	public class KjZip
	{
		private TorveNix.DbgLog _log;

		private void log(string str)
		{ if (_log == null) return; _log.wLog("[KjZip]" + str); }

		private void eLog(string str)
		{ if (_log == null) return; _log.wLog("[!][KjZip]" + str); }
		//-----------------------------------------

		public KjZip(DbgLog log)
		{
			_log = log;
		}

		/// <summary>
		/// Entry names default to Shift_JIS. The password encoding falls back to the entry
		/// encoding, and a password is set only when passw_str is non-empty.
		/// </summary>
		public static string zipIt(Encoding entry_enc, string src, bool recur, string baseDir, string pathInZip, string zipPath, string passw_str,
									Encoding passw_enc,	string comment, DbgLog log)
		{
			try
			{
				if (entry_enc == null)
				    entry_enc = TextEnc.getEncoding("Shift_JIS");

				string s;
				AyumipizzFile my_zip = new AyumipizzFile(entry_enc, true, log);
				if (KjString.notNOZLS(passw_str))
				{
				    if (passw_enc == null)
				        passw_enc = entry_enc;
					my_zip.set_password(passw_str, passw_enc);
				}
				
				// With no target given, the path is built from the first two strings that
				// get_fInfStrings returns for the keyword-converted src, plus ".zip".
				if (KjString.isNOZLS(zipPath)) // Zip path 未指定の際は、Src 書庫名と使う。
				{
					string[] fInf = KjFile.get_fInfStrings(KjLog.convert_Keywords(src));
					zipPath = fInf[0] + @"\" + fInf[1] + ".zip"; 
				}
				zipPath = KjLog.convert_Keywords(zipPath);
				KjFile.Delete(zipPath);

				// directory 送出
				string[] files = null;
				// A directory becomes its file list, recursive or one level deep. Anything else is
				// passed on as a single file path.
				if (KjDir.Exists(src, false)) //src がディレクトリ
                {
					StringUtil flist = null;
					if (recur) //ディレクトリを recursive
						flist = KjDir.get_fileList_recur(src, null);
					else
					{
						s = KjDir.get_fileList(src, null, -1, ref flist);
						if (s.StartsWith("NG:"))
							return s;
					}
					files = flist.asStringArray;
				}
				else
                {
					files = new string[1];
					files[0] = src;
				}

				// 追加
				s = zipMultiFiles_ayumipizz(my_zip, files, baseDir, pathInZip, zipPath);
				if (s.StartsWith("NG:"))
					return s;

				// 書庫（.zip)ファイル保存
				if (comment == null)
					comment = System.Net.Dns.GetHostName();
				my_zip.Comment = string.Format("Zipped By '{0}'", comment);
				my_zip.Save(zipPath, entry_enc, true);
				
				return KjString.OK_PREFIX;
			}
			catch (Exception ex)
			{
				return "NG:" + ex.ToString();
			}
		}

		/// <summary>
		/// Zip化の共通ルーチン
		/// </summary>
		/// <param name="zip">Zipオブジェクト</param>
		/// <param name="files">ファイル名の配列</param>
		/// <param name="baseDir">入れ子基準位置</param>
		/// <param name="pathInZip">圧縮後pathに保存するか?</param>
		/// <param name="zipPath"></param>
		/// <returns></returns>
		public static string zipMultiFiles_ayumipizz(AyumipizzFile zip, string[] files, string baseDir, string pathInZip, string zipPath)
		{
			// Stops at the first file that throws and returns "NG:" with the exception text. Files
			// added before that stay in the zip object.
			try
			{
				foreach (string f in files)
				{
					zip.AddFile(f, baseDir, pathInZip);
				}
			}
			catch (Exception ex)
			{
				return "NG:" + ex.ToString();
			}
			return "OK:";
		}
	}
}
