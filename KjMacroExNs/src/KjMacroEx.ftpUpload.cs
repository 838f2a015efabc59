/*
 * Implements the Ftp.upload macro command. It parses named elements from the command string and
 * resolves them through the running macro (mother) into server credentials, local and remote
 * paths, filters and output variables, then drives one Ftp session from connect to disconnect. The
 * session runs in a fixed order: connect, binary mode, XPWD lookup, optional remote directory
 * creation, a single-file upload, a batch upload of a local folder, optional remote deletes and an
 * optional NLST listing. Each uploaded, failed or skipped file is appended to a prefixed macro
 * list, and its count variable is rewritten after every change. Return 3 means cancellation, 2 a
 * malformed command or exception, and 0 everything else, with FTP failures reported as an
 * NG-prefixed string in the O:result variable.
 */
using System;
using System.Drawing;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using TorveNix;
using KjFormClassNs;
using KjTcpIp;

namespace KjMacroExNs
{
	public partial class KjMacroEx
	{
		/**
	 * FTPサーバにファイルをアップロードする
	 * COMMAND FORMAT:
	 * Ftp.upload(server:ホスト,user:ユーザー,passw:パスワード,sizeCheck,files.Dir:フォルダ,rDir:リモートフォルダ,O:okfiles.Count:$変数)
		 */
		private int comm_ftpUpload(PellaLin.KjMacro mother, KjString comm)
		{
			string head = "[comm_ftpUpload][Id=" + mother.ExecId + "]";
			// Shared by the single-file and batch phases; their sum decides whether a report line
			// needs a leading line break, and all three appear in the final OK summary.
			int okCount       = 0;
			int errorCount    = 0;
			int skippedCount  = 0;

			try
			{
				mother.uLog(head + KjString.str_Enter);
				// read_IdTable returns null once this ExecId is no longer registered, which is
				// treated as cancellation (return 3); the batch loop repeats the same check before
				// every file.
				if (read_IdTable(mother.ExecId) == null)
				{
					mother.uLogError(head + " Canceled. ExecId=" + mother.ExecId);
					return 3;
				}

				// コマンドフォーマットのチェック
				TripleStr eq = null;
				if (comm != null && comm.useLatter(':')) // eq 1st=":", 2nd=以後
				{
					eq = comm.get_elementValue_bsEsc(true);  // = {私 =先 $変数}
				}
				// eq stays null when comm is null, has no ':' part, or its elements cannot be
				// parsed; that is a format error (return 2) and nothing has been connected yet.
				if (eq == null)
				{
					mother.uLogError(head + " ? " + comm.String);
					return 2;
				}
				// サーバー
				string server = null;
				string target = eq.get2ndString_igC("server");
				// server, user and passw are all mandatory; if any one cannot be resolved the
				// command ends with 2 before any network activity.
				if (mother.getStringValue(target, ref server) == false)
				{
					mother.uLogError(head + " ? server " + comm.String);
					return 2;
				}
				// ユーザー
				string user = null;
				target = eq.get2ndString_igC("user");
				if (mother.getStringValue(target, ref user) == false)
				{
					mother.uLogError(head + " ? user " + comm.String);
					return 2;
				}
				// パスワード
				string passw = null;
				target = eq.get2ndString_igC("passw");
				if (mother.getStringValue(target, ref passw) == false)
				{
					mother.uLogError(head + " ? passw " + comm.String);
					return 2;
				}
				// 転送ファイル（ローカルファイル名）の文字コード既定値・・・・サーバーがUTF-8なら、"UT8N"でも可能
				string txEncoding = mother.getStrValue(eq, "enc");  // UTF-8 UT8N SJIS JIS EUC ASCII BINARY AUTO
				// Falls back to "UTF-8" when the enc element is absent or isNOZLS holds for it;
				// the value goes straight to the Ftp constructor.
				if (KjString.isNOZLS(txEncoding)) txEncoding = "UTF-8";
				// 転送ローカルファイルのサイズチェックあり？
				bool sizeCheck = mother.readAsBool(eq, "sizeCheck", false);

				bool actvOn = true;
				// The no-pasv flag clears actvOn, which is then passed to every storeFile,
				// deleteRemoteFile and NLST call in this method.
				if (mother.isFlagged(eq, "no-pasv") ) actvOn = false;


				// アップロードするファイル・・・・ファイル名　カレント ディレクトリからの相対パス名
				string targFullpath = mother.get_filenameFullpath(eq, true);

				// Scratch string reused for element lookups, FTP replies and result messages, so
				// its value is only meaningful right after the line that assigns it.
				string dumm;

				// 書き戻し配列 OKファイルが記録される
				long ok_cnt = 0;
				PellaLin.KjMacro.varType ok_KnownType;
				object ok_prefix; //書き戻しOKリストのプレフィクス
				PellaLin.KjMacro.varKind ok_idx_var; // プレフィクスから変数化or実値化
				// The prefix and kinds describe where successfully stored file paths are appended;
				// ok_cnt is passed by ref to set_prefixedValue on each success and then written to
				// the O:okfiles.Count variable, if one was named.
				ok_prefix = mother.get_varPrefix_and_targetType(eq, "okfiles.prefix", out ok_KnownType, out ok_idx_var, true);
				System.Object ok_count_hashkey = null;
				// Left at this int.MinValue cast when O:okfiles.Count is absent, in which case
				// ok_count_hashkey also stays null; the same pattern is used for the other count,
				// result and NLST targets.
				PellaLin.KjMacro.varType ok_countVarType = unchecked((PellaLin.KjMacro.varType)int.MinValue);
				if ((dumm = eq.get2ndString_igC("O:okfiles.Count")) != null)
				{
					ok_count_hashkey = mother.get_varHashkey(dumm, out ok_countVarType);
				}

				// 書き戻し配列 NGファイルが記録される
				long ng_cnt = 0;
				PellaLin.KjMacro.varType ng_KnownType;
				object ng_prefix; //書き戻しNGリストのプレフィクス
				PellaLin.KjMacro.varKind ng_idx_var; // プレフィクスから変数化or実値化
				// Same list-and-count pattern for files that failed, whether from a rejected name
				// or a storeFile error.
				ng_prefix = mother.get_varPrefix_and_targetType(eq, "ngfiles.prefix", out ng_KnownType, out ng_idx_var, true);
				System.Object ng_count_hashkey = null;
				PellaLin.KjMacro.varType ng_countVarType = unchecked((PellaLin.KjMacro.varType)int.MinValue);
				if ((dumm = eq.get2ndString_igC("O:ngfiles.Count")) != null)
				{
					ng_count_hashkey = mother.get_varHashkey(dumm, out ng_countVarType);
				}

				// 書き戻し配列 試行されなかったファイルが記録される
				long skipped_cnt = 0;
				PellaLin.KjMacro.varType skipped_KnownType;
				object skipped_prefix; //書き戻しSKIPリストのプレフィクス
				PellaLin.KjMacro.varKind skipped_idx_var; // プレフィクスから変数化or実値化
				// Same pattern for batch files that were not attempted: over size, filtered by
				// regex, or already listed in files.StoredFiles.
				skipped_prefix = mother.get_varPrefix_and_targetType(eq, "skippedfiles.prefix", out skipped_KnownType, out skipped_idx_var, true);
				System.Object skipped_count_hashkey = null;
				PellaLin.KjMacro.varType skipped_countVarType = unchecked((PellaLin.KjMacro.varType)int.MinValue);
				if ((dumm = eq.get2ndString_igC("O:skippedfiles.Count")) != null)
				{
					skipped_count_hashkey = mother.get_varHashkey(dumm, out skipped_countVarType);
				}


				// 転送ローカルファイル（複数）を格納しているディレクトリ
				StringUtil txFiles        = null;
				string files_localDir = null;
				string files_remoteDir = null;
				// Defaults act as "no limit": the abort threshold is never reached and no file
				// exceeds the size cap unless files.AbortOnError or files.MaxSize is given.
				int    filesAbortNum = Int32.MaxValue;
				long   filesMaxSize  = Int64.MaxValue;
				Regex filesTarget = null;
				Regex filesTargetNo = null;
				string[] filesReplace = null;
				Object filesStored = null;
				bool filesStored_shortName = false; // 格納リストの格納キーをファイル名短縮形で扱う
				// Runs at most once; the loop form lets any failed step break out, leaving the
				// remaining batch settings at their defaults.
				while ((dumm = eq.get2ndString_igC("files.Dir")) != null)
				{
					string fdir = null;
					if (mother.getStringValue(dumm, ref fdir) == false) { break; }
					files_localDir = fdir;

					// 再帰検索する拡張子
					string key = null;
					dumm = eq.get2ndString_igC("files.Key");
					if (mother.getStringValue(dumm, ref key) == false)
					{
						key = null;
					}

					// 転送ファイル一覧を取得
					txFiles = KjDir.get_fileList(files_localDir, key, -1);
					if (txFiles != null && txFiles.Length < 1)
					{
						mother.uLog(head + " フォルダ「" + files_localDir + "」にはファイルがありません。(files.Key=" + key + ")");
						txFiles = null;
						break;
					}

					// 移動先ディレクトリ が 指定されていれば、カレント作業スぺース＝files_remoteDir　に移動後
					dumm = eq.get2ndString_igC("files.RemoteDir");
					if (mother.getStringValue(dumm, ref files_remoteDir) == false)
					{
						files_remoteDir = null;
					}
					// Trailing slashes are removed because the batch phase joins with "/", e.g.
					// "/pub/" becomes "/pub" and a file a.txt goes to "/pub/a.txt".
					if (files_remoteDir != null) files_remoteDir = files_remoteDir.TrimEnd('/');

					// 失敗がこの件数を超えたら中止
					dumm = eq.get2ndString_igC("files.AbortOnError");
					while (dumm != null)
					{
						// Single-pass block: if the value cannot be read as a long, filesAbortNum
						// keeps Int32.MaxValue.
						long lng = -1; if (mother.getLongValue(dumm, ref lng) == false) break;
						filesAbortNum = (int)lng;
						break;
					}
					// サイズが超えたらSKIPP
					dumm = eq.get2ndString_igC("files.MaxSize");
					while (dumm != null)
					{
						if (mother.getLongValue(dumm, ref filesMaxSize) == false) break;
						break;
					}
					// ローカルファイルの名前が files.target　に適合していたら候補と扱う(=files.target.Noに一致したら除外する)
					dumm = mother.getStrValue(eq, "files.target");
					if (KjString.notNOZLS(dumm))
					{
						mother.uLog(head + " files.target=" + dumm);
						try
						{
							// A pattern that fails to compile is only logged; filesTarget stays
							// null and the filter is then not applied at all.
							filesTarget = new Regex(dumm);
						}
						catch (System.Exception e)
						{
							mother.uLogError(head + e.ToString());
						}
					}
					// ローカルファイルの名前が files.target.No　に適合していたら除外する(=files.targetに一致したら対象と扱う)
					dumm = mother.getStrValue(eq, "files.target.No");
					if (KjString.notNOZLS(dumm))
					{
						mother.uLog(head + " files.target.No=" + dumm);
						try
						{
							filesTargetNo = new Regex(dumm);
						}
						catch (System.Exception e)
						{
							mother.uLogError(head + e.ToString());
						}
					}
					// 格納ファイル名　置換
					// files.name.Replace:/→_
					dumm = mother.getStrValue(eq, "files.name.Replace");
					if (KjString.notNOZLS(dumm))
					{
						// The text is split on "→": "a→b" replaces "a" with "b", a value without
						// the arrow removes every occurrence, and an empty left side disables
						// replacement.
						KjString replaceStr = new KjString(dumm);
						filesReplace = new string[2];
						if (replaceStr.Divide("→", "") == false)
						{
							filesReplace[0] = replaceStr.String;
							filesReplace[1] = "";
						}
						else
						{
							filesReplace[0] = replaceStr.DivFormer;
							filesReplace[1] = replaceStr.DivLatter;
						}
						if (KjString.isNOZLS(filesReplace[0])) filesReplace = null;
					}
					// 転送ファイルが格納されているか否かを確認する配列
					PellaLin.KjMacro.varKind filesStored_kind;
					filesStored = mother.getObjectValue(eq, "files.StoredFiles", out filesStored_kind);
					// When flagged, both the stored-list lookup and the entry added after upload
					// use the lower-cased full path as key.
					if (mother.isFlagged(eq, "files.StoredFiles.shortName") == true)
					{
						filesStored_shortName = true;
					}

					mother.uLog(head + " files.Dir=" + files_localDir + " files.RemoteDir=" + files_remoteDir);
					break;
				}

				// =r → ダウンロードしたファイルの書き込み先名称
				string rName = null;
				dumm = eq.get2ndString_igC("rName");
				if (mother.getStringValue(dumm, ref rName) == false)
				{
					rName = null;
				}

				// 作業用にダウンロードするディレクトリ名
				// 実行前に rDirで指定されたディレクトリ名に移動していることあり。
				// さらに、ここでもディレクトリ移動（ chdir ）する可能性あり。
				// 最終的に元のディレクトリに戻す。
				string rDir = null;
				dumm = eq.get2ndString_igC("rDir");
				if (mother.getStringValue(dumm, ref rDir) == false)
				{
					rDir = null;
				}

				// ディレクトリの基点
				string rDir_base = null;
				dumm = eq.get2ndString_igC("rDir.base");
				if (mother.getStringValue(dumm, ref rDir_base) == false)
				{
					rDir_base = null;
				}

				System.Object rDir_NLST = null; 
				PellaLin.KjMacro.varType rDir_NLST_type = unchecked((PellaLin.KjMacro.varType)int.MinValue);
				if ((dumm = eq.get2ndString_igC("O:rDir.NLST")) != null)
				{
					// Output variable that receives the remote listing after the uploads; it is
					// filled only when rDir is also given.
					rDir_NLST = mother.get_varHashkey(dumm, out rDir_NLST_type);
				}
				// List命令で指定されたディレクトリにCWD実施有無
				bool CwdMode = mother.readAsBool(eq, "NLST.CwdMode", true);

				// 格納ディレクトリよりのファイル削除
				string delName = null;	// 削除ファイル名
				string delDir = null;	// 削除先リモートディレクトリ名
				string delLocalDir = null;	// 削除先ローカルディレクトリ名
				dumm = eq.get2ndString_igC("Del.Name");
				if (mother.getStringValue(dumm, ref delName) == false)
				{
					delName = null;
				}
				// 削除先ディレクトリ
				if (delName != null)
				{
					dumm = eq.get2ndString_igC("Del.Dir");
					if (mother.getStringValue(dumm, ref delDir) == false)
					{
						// Without Del.Dir the directory becomes an empty string rather than null,
						// which the single-delete path passes on to deleteRemoteFile.
						delDir = "";
					}
					dumm = eq.get2ndString_igC("Del.LocalDir");
					if (mother.getStringValue(dumm, ref delLocalDir) == false)
					{
						delLocalDir = null;
					}
				}
				// 削除調査方針 DELE コマンド
				Ftp.DELE_checkModeFlags dChk = 0;
				if (mother.isFlagged(eq, "DELE.preCheck") == true)
				{
					dChk |= Ftp.DELE_checkModeFlags.preCheck;
				}
				if (mother.isFlagged(eq, "DELE.afterCheck") == true)
				{
					dChk |= Ftp.DELE_checkModeFlags.afterCheck;
				}
				if (mother.isFlagged(eq, "DELE.igC") == true)
				{
					dChk |= Ftp.DELE_checkModeFlags.igC;
				}
				if (mother.isFlagged(eq, "DELE.allowNotExist") == true)
				{
					dChk |= Ftp.DELE_checkModeFlags.allowNotExist;
				}

				// =r → 結果を代入先
				System.Object ftp_result = null;
				PellaLin.KjMacro.varType vtype_resut = unchecked((PellaLin.KjMacro.varType)int.MinValue);
				if ((dumm = eq.get2ndString_igC("O:result")) != null)
				{
					ftp_result = mother.get_varHashkey(dumm, out vtype_resut);
				}
				//---------------------------------------
				// FTPサーバーに接続して、XPWDディレクトリを得る
				//---------------------------------------
				Ftp ftp = new Ftp(mother.ExecId, server, user, passw, txEncoding);
				ftp.log = _log;
				ftp.NoticeDLG = new Ftp.NoticeStateDelegate(dlg_FtpTxNotice);
				ftp.SizeByList = true;
				// Updates the progress text shown for this ExecId; the same entry is rewritten
				// after connect, per batch file and after closing.
				replace_IdTable(mother.ExecId, _mac.MacroFilenameShort + ": Ex:Ftp.Upload", "Connecting... server=" + server + ", user=" + user);

				int result = -1;
				// A negative Connect code is not a command error: the NG message goes to O:result
				// and the method returns 0.
				if ((result = ftp.Connect()) < 0)
				{
					dumm = "NG: ftp.Connect() returned " + result;
					mother.uLogError(head + dumm);
					ftp.Disconnect();
					dumm = KjString.NG_PREFIX + " FTPサーバに接続できません (Code=" + result + ")。Host=" + server + " User=" + user;
					mother.setValue_fromString(dumm, ftp_result, vtype_resut);
					return 0;
				}
				replace_IdTable(mother.ExecId, _mac.MacroFilenameShort + ": Ex:Ftp.Upload", "Connected. server=" + server + ", user=" + user);
				dumm = ftp.setBinMode();
				// setBinMode returns a reply string; an NG prefix aborts the session the same way
				// as a failed connect.
				if (dumm.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
				{
					ftp.Disconnect();
					dumm = KjString.NG_PREFIX + "TypeI: FTPサーバ「" + server + "」に接続できましたが、FTPコマンドの送信ができません。" + dumm;
					mother.uLogError(head + dumm);
					mother.setValue_fromString(dumm, ftp_result, vtype_resut);
					return 0;
				}

				// XPWD 完全ディレクトリ取得
				string xpwd = null;
				dumm = ftp.Xpwd();
				mother.setValue_fromString(eq, "O:Xpwd", dumm);
				// Single-pass parse of an OK reply such as 257 "/home/u" is current directory: the
				// text between the first two double quotes becomes xpwd; any other shape leaves
				// xpwd null.
				while (dumm.StartsWith(KjString.OK_PREFIX, StringComparison.Ordinal))
				{
					// 257 "/" is current directory.
					KjString kstr = new KjString(dumm);
					if (kstr.Divide("\"", null) == false) break;
					kstr.useLatter();
					if (kstr.Divide("\"", null) == false) break;
					kstr.useFormer();
					xpwd = kstr.String; // ディレクトリ名取得成功
					break;
				}
				mother.uLog(head + " XPWD is: \"" + xpwd + "\"");

				// rDir_base に (XPWD)が入っていたら XPWDを使用してディレクトリ移動に備える
				while (rDir_base != null)
				{
					// Only the literal "(XPWD)" (case-insensitive) is substituted, e.g. with xpwd
					// "/home/u" rDir_base becomes "/home/u"; an unknown or root XPWD turns it into
					// null, and any other value is kept as given.
					if (rDir_base.Equals("(XPWD)", StringComparison.OrdinalIgnoreCase) == false) break;
					if (xpwd == null)
					{
						rDir_base = null;
						break;
					}
					if (xpwd.Equals("/", StringComparison.Ordinal))
					{
						rDir_base = null;
						break;
					}
					rDir_base = xpwd;
					break;
				}
				//---------------------------------------


				//---------------------------------------
				// ファイルをアップロードする

				// ファイルをアップロードできるディレクトリを確保する
				if (rDir != null)
				{
					// rdir は、rDir_baseより下位ディレクトリ
					char[] c1 = { '/' };
					// Empty segments are dropped, so "a//b/" becomes ["a","b"], which createDir
					// builds under rDir_base.
					string[] rdirs = rDir.Split(c1, System.StringSplitOptions.RemoveEmptyEntries);
					dumm = ftp.createDir(rDir_base, rdirs);
					if (dumm.StartsWith("NG:"))
					{
						ftp.Disconnect();
						dumm = "NG:MKD: FTPサーバ「" + server + "」に接続できましたが、\"" + rDir + "\" を作成できません。" + dumm;
						mother.uLogError(head + dumm);
						mother.setValue_fromString(dumm, ftp_result, vtype_resut);
						return 0;
					}
				}

				// まずは単独アップロード・・・（書き戻しファイル名を単一指定した場合。可変長配列を使うと面倒なので切り分けて使用）
				if (KjFile.Exists(ref targFullpath, true) == true)
				{
					// upload as 形式に変換する
					if (KjString.isNOZLS(rName))
					{
						// Without rName the remote name is the local base name plus extension,
						// e.g. C:\data\rep.csv gives "rep.csv" in the current remote directory.
						string[] file_names = KjFile.get_fInfStrings(targFullpath);
						rName = file_names[1] + "." + file_names[2];
					}
					else if (rName.StartsWith("(XPWD)", StringComparison.OrdinalIgnoreCase))
					{
						// Strips the six-character "(XPWD)" marker and prepends the server
						// directory, e.g. "(XPWD)/out/a.txt" with xpwd "/home/u" becomes
						// "/home/u/out/a.txt"; with no xpwd the marker is just removed.
						rName = rName.Substring(6);
						if (xpwd != null) rName = xpwd + rName; // xpwd=パス区切りから始まる
					}

					// 書き込み先名称の形式チェック 英数字と ._/-~の5文字以外はNG
					if (EncDec.isAZaz09ASCII(rName, new char[] { '.', '_', '/', '-', '~' }) == false)
					{
						dumm = "NG:UP: この名前「" + rName + "」ではファイルをアップロードできません。";
						mother.uLogError(head + dumm);

						// FTPサーバを切断
						ftp.Disconnect();
						// スクリプトスレッドの戻り値を登録
						mother.set_prefixedValue(ng_idx_var, ng_prefix, ref ng_cnt, null, null, ng_KnownType, targFullpath);
						mother.setValue_fromLong(ng_cnt, ng_count_hashkey, ng_countVarType);

						mother.setValue_fromString(dumm, ftp_result, vtype_resut);
						return 0;
					}

					// 暗号化アップロードか？
					if (mother.isFlagged(eq, "file.opt-e") == true)
					{
						// The first 8 bytes of an MD5 hash of _ferrari are passed to EncryptFile
						// with the plain file; the encrypted copy goes to a timestamped .tmp in
						// Env.WorkDir, is uploaded under rName, and is deleted afterwards unless
						// DebugNow is set.
						byte[] hash = TorveNix.EncDec.get_MD5hash(_ferrari, "UTF-8", ref dumm); // dummエラー無視
						byte[] ini8 = new byte[8];
						System.Array.Copy(hash, ini8, 8);
						string[] finfs = KjFile.get_fInfStrings(targFullpath);
						string txTemp = Env.WorkDir + "\\" + finfs[1] + "_" + KjTime.Now + ".tmp";
						EncDec.EncryptFile(targFullpath, txTemp, null, ini8);
						dumm = ftp.storeFile(actvOn, txTemp, rName, 40, sizeCheck);
						if (DebugNow == false) KjFile.Delete(txTemp);
					}
					else
					{
						// 通常
						dumm = ftp.storeFile(actvOn, targFullpath, rName, 40, sizeCheck);
					}
					// A failed single upload records the local path as NG and ends the command, so
					// no batch, delete or listing step runs.
					if (dumm.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
					{
						dumm = "NG:UP: storeFile() returned " + dumm;
						mother.uLogError(head + dumm);

						ftp.Disconnect();

						dumm = "NG:UP: FTPサーバ「" + server + "」に接続できましたが、\"" + rName + "\" にアップロードできません。" + dumm;
						// 格納NGを記録
						mother.set_prefixedValue(ng_idx_var, ng_prefix, ref ng_cnt, null, null, ng_KnownType, targFullpath);
						mother.setValue_fromLong(ng_cnt, ng_count_hashkey, ng_countVarType);
						// スクリプトスレッドの戻り値を登録
						mother.setValue_fromString(dumm, ftp_result, vtype_resut);
						return 0;
					}

					// 格納OKリスト
					mother.set_prefixedValue(ok_idx_var, ok_prefix, ref ok_cnt, null, null, ok_KnownType, targFullpath);
					mother.setValue_fromLong(ok_cnt, ok_count_hashkey, ok_countVarType);
					okCount++;
				}

				// ディレクトリ内の一括アップロード
				if (txFiles != null)
				{
					StringBuilder s1 = new StringBuilder();
					txFiles.dump(_log, head);
					// An unset remote directory yields paths such as "/rep.csv" after the join
					// below.
					if (files_remoteDir == null) files_remoteDir = "";
					// XPWDを展開する
					if (files_remoteDir.StartsWith("(XPWD)", StringComparison.OrdinalIgnoreCase))
					{
						files_remoteDir = files_remoteDir.Substring(6);
						if (xpwd != null) files_remoteDir = xpwd + files_remoteDir; // xpwd=パス区切りから始まる
					}
					while (true)
					{
						if (this.read_IdTable(mother.ExecId) == null)
						{
							mother.uLogError(head + " Canceled. ExecId=" + mother.ExecId);
							return 3;
						}
						// getTop(true) yields the next queued path; an empty result means the list
						// is exhausted.
						targFullpath = txFiles.getTop(true);
						if (KjString.isNOZLS(targFullpath)) break;
						string[] file_names = KjFile.get_fInfStrings(targFullpath);
						// 格納ファイル名に対する文字列置換
						if (filesReplace != null) file_names[1] = file_names[1].Replace(filesReplace[0], filesReplace[1]);
						string txRPath = files_remoteDir + "/" + file_names[1] + "." + file_names[2];
						string txProgress = " \"" + targFullpath + "\" → \"" + txRPath + "\" ";
						replace_IdTable(mother.ExecId, _mac.MacroFilenameShort +
											": Ex:Ftp.Upload", txProgress);
						// 書き込み先名称の形式チェック 英数字と ._/-~=の6文字以外はNG
						if (EncDec.isAZaz09ASCII(txRPath, new char[] { '.', '_', '/', '-', '~', '=' }) == false)
						{
							dumm = "NG:UP: この名前「" + txRPath + "」ではファイルをアップロードできません。" + txProgress;
							mother.uLogError(head + dumm);
							if ((errorCount + okCount + skippedCount) > 0) s1.Append("\r\n");
							s1.Append(dumm);
							errorCount++;
							// 格納NGを記録
							mother.set_prefixedValue(ng_idx_var, ng_prefix, ref ng_cnt, null, null, ng_KnownType, targFullpath);
							mother.setValue_fromLong(ng_cnt, ng_count_hashkey, ng_countVarType);
						}
						else if (KjFile.Size(targFullpath) > filesMaxSize)
						{
							// ファイルサイズの超過をスキップ
							if ((errorCount + okCount + skippedCount) > 0) s1.Append(KjString.CrLf);
							s1.Append("OK:SKIP: Over " + filesMaxSize + "[byte], " + txProgress);
							skippedCount++;
							mother.set_prefixedValue(skipped_idx_var, skipped_prefix, ref skipped_cnt, null, null, skipped_KnownType, targFullpath);
							mother.setValue_fromLong(skipped_cnt, skipped_count_hashkey, skipped_countVarType);
						}
						else
						{
							bool skipThis = false;
							// 正規表現をキーに除外する
							if (filesTarget != null)
							{
								bool notTarget = false;
								try
								{
									Match m1 = filesTarget.Match(targFullpath);
									if (m1.Success) notTarget= true;
								}
								catch { }
								if (notTarget == false)
								{
									if ((errorCount + okCount + skippedCount) > 0) s1.Append(KjString.CrLf);
									s1.Append(KjString.OK_PREFIX + "SKIP: files.target, " + txProgress);
									skippedCount++;
									mother.set_prefixedValue(skipped_idx_var, skipped_prefix, ref skipped_cnt, null, null, skipped_KnownType, targFullpath);
									mother.setValue_fromLong(skipped_cnt, skipped_count_hashkey, skipped_countVarType);
									skipThis = true;
								}
							}
							// 正規表現をキーに除外する
							if (skipThis == false && filesTargetNo != null)
							{
								bool notTarget = false;
								try
								{
									Match m1 = filesTargetNo.Match(targFullpath);
									if (m1.Success) notTarget = true;
								}
								catch {}
								if (notTarget == true)
								{
									if ((errorCount + okCount + skippedCount) > 0) s1.Append(KjString.CrLf);
									s1.Append(KjString.OK_PREFIX + "SKIP: files.target.No, " + txProgress);
									skippedCount++;
									mother.set_prefixedValue(skipped_idx_var, skipped_prefix, ref skipped_cnt, null, null, skipped_KnownType, targFullpath);
									mother.setValue_fromLong(skipped_cnt, skipped_count_hashkey, skipped_countVarType);
									skipThis = true;
								}
							}
							// 指定リストが存在していたら、格納データ済であるか否かをチェックし、済んでいたら転送しない
							if (skipThis == false && filesStored != null && mother.hashTable_getTable(filesStored, true) != null)
							{
								// アップロードファイル名が登録されているか．
								if (filesStored_shortName == true)	// 判定を小文字化するか?
								{
									dumm = targFullpath.ToLower();
								}
								else
								{
									dumm = targFullpath;
								}
								if (mother.hashTable_contains(filesStored, false, dumm) == true)
								{
									if ((errorCount + okCount + skippedCount) > 0) s1.Append("\r\n");
									s1.Append("OK:SKIP: Already Exists in 'files.StoredFiles', " + dumm);
									skippedCount++;
									mother.set_prefixedValue(skipped_idx_var, skipped_prefix, ref skipped_cnt, null, null, skipped_KnownType, targFullpath);
									mother.setValue_fromLong(skipped_cnt, skipped_count_hashkey, skipped_countVarType);
									skipThis = true;
								}
							}
							if (skipThis == false)
							{
								// Each file goes to txRPath as built above; a failure is counted
								// and logged but the loop continues with the next file.
								dumm = ftp.storeFile(actvOn, targFullpath, txRPath, 40, sizeCheck);
								if (dumm.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
								{
									dumm = "NG:UP: storeFile() returned " + dumm + "," + txProgress;
									mother.uLogError(head + dumm);
									if ((errorCount + okCount + skippedCount) > 0) s1.Append("\r\n");
									s1.Append(dumm);
									errorCount++;
									// 格納NGを記録
									mother.set_prefixedValue(ng_idx_var, ng_prefix, ref ng_cnt, null, null, ng_KnownType, targFullpath);
									mother.setValue_fromLong(ng_cnt, ng_count_hashkey, ng_countVarType);
								}
								else
								{
									if ((errorCount + okCount + skippedCount) > 0) s1.Append("\r\n");
									s1.Append("OK:UP:" + txProgress);
									okCount++;
									// 格納OKリスト
									mother.set_prefixedValue(ok_idx_var, ok_prefix, ref ok_cnt, null, null, ok_KnownType, targFullpath);
									mother.setValue_fromLong(ok_cnt, ok_count_hashkey, ok_countVarType);
									// 格納ファイル名の格納リストが指定されていたら記録する
									if (filesStored != null)
									{
										if (filesStored_shortName == true)	// 判定を小文字化する?
										{
											dumm = targFullpath.ToLower();
										}
										else
										{
											dumm = targFullpath;
										}

										// Records the path (lower-cased when flagged) with its
										// file size, so a later run using the same table skips it.
										mother.hashTable_addValue(filesStored, dumm, 
											TorveNix.KjFile.Size(targFullpath));	// サイズをObjectにして格納
									}
								}
							}
						}
						// With files.AbortOnError:3 the loop stops right after the third error;
						// files not yet taken from txFiles are neither uploaded nor counted.
						if (errorCount >= filesAbortNum)
						{
							if ((errorCount + okCount + skippedCount) > 0) s1.Append("\r\n");
							s1.Append("NG:ABORT: エラーが" + filesAbortNum + "件発生したので、残りのファイルアップロードは行いません。");
							break;
						}
						// Yields the thread between files; the cancellation check at the loop top
						// runs next.
						System.Threading.Thread.Sleep(0); // バックグラウンドならここでスイッチ
					} // end_of while
					mother.uLog(head + " Uploaded " + okCount + " files, Failed " + errorCount  +
						" files, Skipped " + skippedCount + " files.");
					// Any batch error makes the whole command NG with the per-file report, and the
					// delete and listing phases do not run.
					if (errorCount > 0)
					{
						dumm = "NG:UP: アップロードエラー \r\n" + s1.ToString();
						mother.uLogError(head + dumm);
						ftp.Disconnect();
						mother.setValue_fromString(dumm, ftp_result, vtype_resut);
						return 0;
					}
				}

				// リモートのアップロードファイルの削除
				if (delName != null)
				{
					// Same "(XPWD)" expansion as for rName, applied to Del.Dir before it is used.
					if (delDir != null && delDir.StartsWith("(XPWD)", StringComparison.OrdinalIgnoreCase))
					{
						delDir = delDir.Substring(6);
						if (xpwd != null) delDir = xpwd + delDir; // xpwd=パス区切りから始まる
					}
					char[] c2 = { '\r', '\n' };
					// Del.Name may list several files on separate lines; blank lines are dropped
					// and at most 20000 parts are produced.
					string[] delNames = delName.Split(c2, 20000, System.StringSplitOptions.RemoveEmptyEntries);
					// A single name uses Del.Dir; multiple names take the loop below, which
					// ignores Del.Dir.
					if (delNames == null || delNames.Length < 2)
					{
						if (delName != null && delName.StartsWith("(XPWD)", StringComparison.OrdinalIgnoreCase))
						{
							delName = delName.Substring(6);
							if (xpwd != null) delName = xpwd + delName; // xpwd=パス区切りから始まる
						}
						// delDir and delName are passed by ref, so the message and the local
						// delete use the values deleteRemoteFile leaves in them.
						dumm = ftp.deleteRemoteFile(actvOn, ref delDir, ref delName, dChk);
						if (dumm.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
						{
							ftp.Disconnect();
							dumm = KjString.NG_PREFIX + "DELE: ファイル「" + delDir + "/" + delName + "」の削除ができません。" + dumm;
							mother.uLogError(head + dumm);
							mother.setValue_fromString(dumm, ftp_result, vtype_resut);
							return 0;
						}
						if (KjString.notNOZLS(delLocalDir))
						{
							// ローカルのファイルの削除
							dumm = delLocalDir + "\\" + delName;
							// Collapses the doubled separator produced when delLocalDir already
							// ends with a backslash, e.g. "C:\out\" plus "a.txt".
							dumm = dumm.Replace("\\\\", "\\");
							KjFile.Delete(dumm);
						}
					}
					else
					{
						StringBuilder sb1 = new StringBuilder();
						int error = 0;
						int ok = 0;
						for (int delIdx = 0; delIdx < delNames.Length; delIdx++)
						{
							// delDir is reset for every name, so in list mode each entry must
							// carry its own path (or an "(XPWD)" prefix).
							delDir = null;
							delName = delNames[delIdx];
							if (delName != null && delName.StartsWith("(XPWD)", StringComparison.OrdinalIgnoreCase))
							{
								delName = delName.Substring(6);
								if (xpwd != null) delName = xpwd + delName; // xpwd=パス区切りから始まる
							}
							dumm = ftp.deleteRemoteFile(actvOn, ref delDir, ref delName, dChk);
							if (dumm.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
							{
								mother.uLogError(head + dumm);
								dumm = KjString.NG_PREFIX + "DELE: ファイル「" + delDir + "/" + delName + "」の削除ができません。" + dumm;
								if ((error + ok) > 0) sb1.Append("\r\n");
								sb1.Append(dumm);
								error++;
								// A failed delete is reported and the local file is kept, but the
								// remaining names are still processed.
								continue;
							}
							if (KjString.notNOZLS(delLocalDir))
							{
								// ローカルファイルの削除
								dumm = delLocalDir + "\\" + delName;
								dumm = dumm.Replace("\\\\", "\\");
								KjFile.Delete(dumm);
							}
							if ((error + ok) > 0) sb1.Append("\r\n");
							sb1.Append(KjString.OK_PREFIX + "DELE: ファイル「" + delDir + "/" + delName + "」を削除しました。");
							ok++;
						}
						// After all names were tried, any failure makes the command NG with the
						// full per-name report.
						if (error > 0)
						{
							ftp.Disconnect();
							dumm = KjString.NG_PREFIX + "DELE: 削除できなかったファイルが " + error + "件 あります。\r\n" + sb1.ToString();
							mother.uLogError(head + dumm);
							mother.setValue_fromString(dumm, ftp_result, vtype_resut);
							return 0;
						}
					}
				}

				// アップロードしたファイルのリストを取る
				if (rDir != null)
				{
					// Single-pass block that lists the upload directory into the O:rDir.NLST
					// variable; an NLST failure ends the command with an NG result.
					while (rDir_NLST != null)
					{
						// Example: rDir_base "/home/u" and rDir "/x/y/" give "/home/u/x/y"; with
						// rDir_base null the result starts with "/".
						string cwdDir = rDir_base + "/" + rDir.Trim('/');
						string[] nlstFiles;
						// 取得できなければ エラー
						dumm = ftp.NLST(actvOn, cwdDir, CwdMode, 40, out nlstFiles);
						if (dumm.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
						{
							ftp.Disconnect();
							dumm = KjString.NG_PREFIX + " ディレクトリ「" + cwdDir + "」の一覧が取得できません。" + dumm;
							mother.setValue_fromString(dumm, ftp_result, vtype_resut);
							return 0;
						}
						string joined = "";
						// Names are joined with CRLF; an empty listing stores an empty string.
						for (int nlstIdx = 0; nlstIdx < nlstFiles.Length; nlstIdx++)
						{
							if (nlstIdx == 0)
							{
								joined = nlstFiles[nlstIdx];
							}
							else
							{
								joined += "\r\n" + nlstFiles[nlstIdx];
							}
						}
						mother.setValue_fromString(joined, rDir_NLST, rDir_NLST_type);
						break;
					}
				}



				// FTPサーバを切断
				ftp.Disconnect();
				// Marks the session closed in the progress entry for this ExecId.
				replace_IdTable(mother.ExecId, _mac.MacroFilenameShort +
										": Ex:Ftp.Upload", "Closed. server=" + server + ", user=" + user);

				// スクリプトスレッドの戻り値を登録
				dumm = "OK: server=\"" + server + "\", user=\"" + user + "\" (Upload " + 
					okCount + ", Skipped " + skippedCount + ", Error " + errorCount + " files)";
				// The success result includes the single-file upload in the Upload count.
				mother.setValue_fromString(dumm, ftp_result, vtype_resut);
			}
			catch (System.Exception e)
			{
				// 恒常エラー
				eLog(head + e.ToString());
				// Unexpected exceptions are logged through eLog and end with 2; O:result is not
				// written on this path.
				return 2;
			}
			// Reached only after the full sequence has finished; every handled FTP failure returns
			// 0 earlier.
			return 0;
		}

	}
}
