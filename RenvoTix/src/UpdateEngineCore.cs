/*
 * Applies an update archive to the files under the update directory. unzipAndWrite extracts each
 * permitted entry into the update_work subfolder. It replaces the matching target only when the
 * contents differ, keeping the old file as .bak, then runs the special-mode hooks and the
 * auto-launch check on it. Entries named in "00 exceptionals.txt" are left alone, and if
 * DeleteNotContained was set true beforehand, files in the first target's folder that the archive
 * did not name are removed afterwards. The macro hook starts a download whose completion callback
 * records the macro id in the registry.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using TorveNix;
using KjTcpIp;

namespace RenvoTix {
	/*
	 * ローカルファイルを更新する。
	 * 事前に、アーカイブを解凍して作業場所に作るか、必要な個別ファイルファイルを作業場所にダウンロードすること。
	 */
	class UpdateEngineCore {

		/// <summary>
		/// Registry key holding the highest macro id already handled by systemAutoUpdate_macro.
		/// </summary>
		private const string reg_macroIdKey = @"ShopDirect.SystemAutoUpdate.MacroId";

		private Form1 _f1;
		private string _updateDir;
		private bool _specialMode;
		/// <summary>
		/// File-name suffix; updated files ending with it are opened by checkAutoLaunch. A null or
		/// empty value disables this.
		/// </summary>
		public string AutLauncher;
		/// <summary>
		/// Non-null only while DeleteNotContained is true; it collects every target path that
		/// deleteNotContainedFiles must keep.
		/// </summary>
		private StringUtil _containedFiles;
		/// <summary>
		/// Directory of the first collected target, which is the folder deleteNotContainedFiles
		/// lists and prunes.
		/// </summary>
		private string _containedFilesCheckDir;
		private StringUtil _exceptionals;

		private void log(string str) {
			if (_f1.Log == null)
				return;
			_f1.Log.wLog( @"[UpdateEngineCore]" + str );
		}
		private void eLog(string str) {
			this.log(@"[!]" + str);
		}

		public UpdateEngineCore(Form1 f1, string updateDir, bool specialMode) {
			_f1 = f1;
			_specialMode = specialMode;
			// Trailing backslashes are trimmed so that paths built by appending "\…" get a single
			// separator.
			_updateDir = updateDir.TrimEnd('\\');
		}

		/// <summary>
		/// Must be set before unzipAndWrite. True starts a fresh set of kept paths, and false turns
		/// pruning off.
		/// </summary>
		public bool DeleteNotContained {
			set {
				if (value) {
					_containedFiles = new StringUtil();
				} else {
					_containedFiles = null;
				}
			}
		}

		/// <summary>
		/// log gathers a trace by ref and is skipped when null. autoLaunchedFiles is created if
		/// null and receives each file opened by checkAutoLaunch. Exceptions while preparing an
		/// entry skip just that entry, while any other exception ends the whole call.
		/// </summary>
		public void unzipAndWrite(
			string srcPath,
			Encoding entryEnc, bool utf8auto,
			ref StringUtil autoLaunchedFiles,
			ref string log
		) {
			const string PROC = "[unzipAndWrite]";
			string fnameTrgt = null, fnameNew = null;
			string msg;
			AyumipizKwsk.AyumipizzFile infn = null;
			try {
				if (log != null) log = log + PROC + " Enter, srcPath=" + srcPath +
				", entryEnctype=" + entryEnc.EncodingName + "\r\n";
				if (autoLaunchedFiles == null) {
					autoLaunchedFiles = new StringUtil();
				}
				string updateDirWork, updateDirTrgt;
				updateDirWork = _updateDir + @"\update_work" ;
				updateDirTrgt = _updateDir;
				if (log != null) {
					log = log + PROC + " updateDirTrgt=" + updateDirTrgt + "\r\n";
					log = log + PROC + " updateDirWork=" + updateDirWork + "\r\n";
				}
				this.load_exceptionals();
				infn = AyumipizKwsk.AyumipizzFile.ReadOpen(
					srcPath, null, entryEnc, utf8auto, null, null
				);
				foreach (AyumipizKwsk.AyumipizzEntry entIn in infn) {
					// The while body always ends in break, so it runs at most once per file entry,
					// and break serves as an early exit.
					while (!entIn.IsDirectory) {
						bool noStop = true;
						try {
							// Excluded entries still count as contained, so pruning keeps them.
							if (!this.isUpdatable(entIn.FileName)) {
								if (_containedFiles != null)
									_containedFiles.add(KjFile.pathCombine(updateDirTrgt, entIn.FileName.Replace('/', '\\'), true));
								if (log != null)
									log = log + PROC + " Outof target: " + entIn.FileName + "\r\n";
								break;
							}
							fnameTrgt = KjFile.pathCombine(updateDirWork, entIn.FileName.Replace('/', '\\'), true);
							if (log != null)
								log = log + PROC + " Workfile: " + fnameTrgt + "\r\n";

							fnameNew = KjFile.pathCombine(updateDirTrgt, entIn.FileName.Replace('/', '\\'), true);
							// Rejects entry names that resolve outside either directory, such as
							// "../x.dll".
							if (!isUnderDir(updateDirWork, fnameTrgt) || !isUnderDir(updateDirTrgt, fnameNew)) {
								if (log != null)
									log = log + PROC + " Outside of update dir: " + entIn.FileName + "\r\n";
								break;
							}
							// Removes any stale work copy so the comparison below sees only the
							// fresh extraction.
							KjFile.Delete(fnameTrgt);
							if (_containedFiles != null) {
								// Recorded before the comparison, so unchanged files are kept too.
								_containedFiles.add(fnameNew);
								if (_containedFilesCheckDir == null)
									_containedFilesCheckDir = KjFile.get_fInfStrings(fnameNew)[0];
							}
							string dp = KjDir.getDirPart(fnameTrgt);
							if (!KjDir.Exists(dp, true)) {
								if (log != null)
									log = log + PROC + " Bad local dir \"" + dp + "\"" + "\r\n";
								break;
							}
							entIn.Extract(updateDirWork, true, entryEnc, true);
						} catch (Exception ex) {
							if (log != null)
								log = log + PROC + ex.ToString() + "\r\n";
							noStop = false;
						}
						if (!noStop)
							break;

						// Identical targets are not replaced, so no .bak is made for them.
						if (KjFile.isSameContents(fnameTrgt, fnameNew)) {
							if (log != null)
								log = log + PROC + " skipped. (same file)" + "\r\n";
							KjFile.Delete(fnameTrgt);		// 新ファイルは消して良い
							break;
						}
						// The old file is moved to .bak first. A failed backup is only logged, but
						// a failed move of the new file into place ends the entry without running
						// the hooks.
						msg = KjFile.Rename(fnameNew, fnameNew + ".bak", true);
						if (log != null) {
							if (msg.StartsWith(
								KjString.NG_PREFIX, StringComparison.Ordinal)) {
								log = log + PROC + " Not Backuped, " + msg + "\r\n";
							} else {
								log = log + PROC + " Backuped: " + msg + " " + "\r\n";
							}
						}
						msg = KjFile.Rename(fnameTrgt, fnameNew, true);
						if (msg.StartsWith(
							KjString.NG_PREFIX, StringComparison.Ordinal)) {
							log = log + "[!]" + PROC + msg +"\r\n";
							break;
						}
						if (log != null) {
							// The popup is shown only when a log string was passed in.
							KjFormClassNs.PopupMessage.execBy_DLG(
								_f1, "Macro updated.\r\n" + "File: " + fnameNew + "\r\n",
								15,
								KjFormClassNs.PopupMessage.DispMode.cent,
								_f1.Colors
							);
						}
						// 基本特例の特例処理
						if (_specialMode) {
							// The hooks match on the target path: untrSites.zip resets
							// ZipUpdateTicks to -1, .auto_update copies the file to a path taken
							// from its name, and .auto_update_macro.txt may start a download.
							if (fnameNew.EndsWith(
								@"\untrSites.zip", StringComparison.OrdinalIgnoreCase)) {
								ElvaToFuriwake.ZipUpdateTicks.Value = -1;
							}
							else if (fnameNew.EndsWith(
								@".auto_update", StringComparison.Ordinal)) {
								this.systemAutoUpdate(fnameNew);
							}
							else if (fnameNew.EndsWith(
								@".auto_update_macro.txt", StringComparison.Ordinal)) {
								this.systemAutoUpdate_macro(fnameNew);
							}

						}
						if (this.checkAutoLaunch(fnameNew)) {
							if (log != null)
								log = log + PROC + " Launched: " + fnameNew + "\r\n";
							autoLaunchedFiles.add(fnameNew);
						}
						if (log != null)
							log = log + PROC + " Updated: " + fnameNew + "\r\n";
						break;
					}
				}
				if (_containedFiles != null) {
					this.deleteNotContainedFiles();
				}
				infn.Dispose();
			} catch (Exception ex) {
				if (log != null)
					log = log + PROC + ex.ToString() + "\r\n";
				try {
					infn.Dispose();
				} catch {
				}
			}
			if (log != null) log = log + PROC + " End " + "\r\n";
		}

		private static bool isUnderDir(string baseDir, string path) {
			// The base gets a trailing separator so that "C:\app" does not accept "C:\app2\x".
			// With base "C:\app", the path "C:\app\..\x.txt" resolves to "C:\x.txt" and is
			// rejected. The comparison ignores case.
			string b = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string p = Path.GetFullPath(path);
			return p.StartsWith(b, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// True when the file ends with AutLauncher and execWebApp did not throw. The file's folder
		/// is also opened in Explorer if it exists.
		/// </summary>
		private bool checkAutoLaunch(string fileNameTrgt) {
			try {
				if (KjString.isNOZLS(AutLauncher))
					return false;
				if (!fileNameTrgt.EndsWith(AutLauncher, StringComparison.OrdinalIgnoreCase))
					return false;

				_f1.Colors.execWebApp(fileNameTrgt);
				string[] foinf = KjFile.get_fInfStrings(fileNameTrgt);
				if (KjDir.Exists(foinf[0], false)) {
					System.Diagnostics.Process.Start(
						"EXPLORER.EXE", "/n, " + foinf[0]
					);
				}
				return true;
			} catch {
			}
			return false;
		}

		private void deleteNotContainedFiles() {
			const string PROC = "[deleteNotContainedFiles]";
			try {
				this.log(PROC + " Enter, _updateDir=" + _updateDir);
				string path;
				StringUtil files;
				// Lists _containedFilesCheckDir, removes every kept path and its .bak from that
				// listing, and deletes whatever remains. Any failure stops the pruning silently.
				files = KjDir.get_fileList(_containedFilesCheckDir, null, -1);
				files.dump(_f1.Log, PROC);
				// getTop(true) drains _containedFiles, so the set is empty after one run.
				while ((path = _containedFiles.getTop(true)) != null) {
					this.log(PROC + " 削除しない: " + path);
					files.deleteALL_if(path, StringUtil.cmpMode.ALL);
					files.deleteALL_if(path + ".bak", StringUtil.cmpMode.ALL);
				}
				while ((path = files.getTop(true)) != null) {
					this.log(PROC + " 削除する: " + path);
					KjFile.Delete(path);
					if (_f1.DebugNow) {
						_f1.Henrietta.add_wM("Deleted: " + PROC + path + "\r\n");
					}
				}
				this.log(PROC + KjString.str_End);
			} catch {
			}
		}

		/// <summary>
		/// Names ending in " exceptionals.txt" are never updated. Any other entry is blocked only
		/// if it is listed in _exceptionals, and an error allows the update.
		/// </summary>
		private bool isUpdatable(string fname_short) {
			try {
				if (fname_short.EndsWith(" exceptionals.txt", StringComparison.OrdinalIgnoreCase)) {
					return false;
				}
				if (_exceptionals == null)
					return true;
				if (_exceptionals.Contains_igC(fname_short))
					return false;
				return true;
			} catch {
			}
			return true;
		}
		private void load_exceptionals() {
			// Read from the target directory, so the list names installed files rather than
			// archive contents.
			KjLog log = new KjLog(_updateDir + @"\00 exceptionals.txt", false);
			_exceptionals = log.readFile_flags(KjLog.rMode.asList_wM, 0);
			log.Close();
		}

		private void systemAutoUpdate(string fname) {
			string PROC = "[systemAutoUpdate]";
			try {
				this.log(PROC + KjString.str_Enter + ", fname=" + fname);
				string[] inf = KjFile.get_fInfStrings(fname);
				// inf[1] is the name without its last extension. Full-width backslashes in it
				// become separators and BaseDir is prefixed, so "＼bin＼tool.exe.auto_update"
				// targets "\bin\tool.exe" under BaseDir.
				KjString path = new KjString(inf[1]);
				path.swap_chars("＼", @"\", true);
				path.prepend(_f1.BaseDir);
				this.log(PROC + " Target: " + path.String);
				string[] destInf = KjFile.get_fInfStrings(path.String);
				bool exceptional = false;
				string fnameExceptionals = destInf[0] + @"\00 exceptionals.txt";
				KjLog elog = new KjLog(fnameExceptionals, false);
				StringUtil elist = elog.readFile_flags(KjLog.rMode.asList_wM, 0);
				// A target whose name and extension appear in its own folder's "00
				// exceptionals.txt" is not replaced. The new file is saved beside it as
				// "初期ファイル.<name>.<ext>" instead.
				if (elist != null && elist.Contains_igC(destInf[1] + "." + destInf[2])) {
					exceptional = true;
				}
				string fname_bakInit = destInf[0] + @"\初期ファイル." + destInf[1] + "." + destInf[2];
				if (exceptional) {
					FileInfo fi = KjFile.copyFileAtoB(fname, fname_bakInit, true);
					string fn = null;
					try {
						fn = fi.FullName;
					} catch {
					}
					if (_f1.DebugNow) {
						_f1.Henrietta.add_wM("Skipped: " + fn + "\r\n");
					}
					this.log(PROC + " Skipped: " + fn);
					return;
				}
				// For a non-exceptional target, any earlier such copy is removed. Then an existing
				// file that differs is backed up to .bak and replaced, an identical one is left as
				// it is, and a missing one is created.
				KjFile.Delete(fname_bakInit);
				if (KjFile.Exists(path.String, true)) {
					if (KjFile.isSameContents(fname, path.String)) {
						if (_f1.DebugNow) {
							_f1.Henrietta.add_wM("SAME FILE: " + path.String + "\r\n");
						}
						this.log(PROC + " SAME FILE: " + path.String);
						return;
					}
					KjFile.Rename(path.String, path.String + ".bak", true);
					KjFile.copyFileAtoB(fname, path.String, true);
					if (_f1.DebugNow) {
						_f1.Henrietta.add_wM("Updated: " + path.String + "\r\n");
					}
					this.log(PROC + " Updated: " + path.String);
					return;
				}
				KjFile.copyFileAtoB(fname, path.String, true);
				if (_f1.DebugNow) {
					_f1.Henrietta.add_wM("Created: " + path.String + "\r\n");
				}
				this.log(PROC + " Created: " + path.String);
			} catch (Exception x) {
				this.eLog(PROC + x.ToString());
			}
		}

		// macro 更新ピッグ .auto_update_macro.txt にマッチしたときの処理
		private void systemAutoUpdate_macro(string fname) {
			string PROC = "[systemAutoUpdate_macro]";
			try {
				this.log( PROC + " Enter, fname=" + fname );
				string[] inf = KjFile.get_fInfStrings(fname);
				StringUtil sl = new StringUtil();
				// The id is the leading dot-separated part of the name. With
				// "105.auto_update_macro.txt", a stored 104 lets the update proceed, while a
				// stored 105 or a non-numeric prefix makes it return.
				sl.split_byString(inf[1], ".", false, null);
				long nowId = -1;
				if (!KjString.convertToInt64(sl[0], ref nowId)) {
					return;
				}
				long prevId = _f1.Reg.get_asLong(reg_macroIdKey, -1);
				this.log(PROC + " macro Id check, nowId=" + nowId + ", prevId=" + prevId);
				if (nowId <= prevId) {
					return;
				}
				StringUtil output = new StringUtil();
				Downloader dl = new Downloader(
					output, fname, _f1.Colors, _f1.PROXY, _f1.Log
				);
				dl.Notice = null;		// 更新栓なので通知の必要無し、なので。
				dl.mDLG_endNotice = new Downloader.DLG_endNotice(
					this.dlg_systemAutoUpdate_macro
				);
				dl.exec(_f1.BaseDir + "\\downLoad", _f1, _f1);
				this.log(PROC + KjString.str_End);
			} catch (Exception x) {
				this.eLog(PROC + x.ToString());
			}
		}
		private void dlg_systemAutoUpdate_macro(
			string macroFile, StringUtil output, int endCode
		) {
			const string PROC = "[dlg_systemAutoUpdate_macro]";
			try {
				this.log( PROC + " Enter, endCode=" + endCode + ", macroFile=" + macroFile );
				// Stores the id only for end code 1 and an output whose first line starts with
				// YES:, NO: or OK:. Any other outcome leaves the old id, so a later run with the
				// same file retries.
				if (endCode != 1) {
					return;
				}
				output.dump(_f1.Log, PROC);
				if (output.isStartsWith(0, "YES:")
				||  output.isStartsWith(0, "NO:")
				||  output.isStartsWith(0, "OK:")) {
					string[] inf = KjFile.get_fInfStrings(macroFile);
					StringUtil sl = new StringUtil();
					sl.split_byString(inf[1], ".", false, null);
					_f1.Reg.setString(reg_macroIdKey, sl[0]);
				}
				this.log(PROC + KjString.str_End);
			} catch (Exception x) {
				this.eLog(PROC + x.ToString());
			}
		}
	}
}
