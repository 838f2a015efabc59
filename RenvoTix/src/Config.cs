/*
 * Rewrites one `key: "value"` line of ElvaTo.cfg in Form1's control directory, and can mirror the
 * change into the config list that Form1 holds in memory. replaceOneLine reads the file through
 * KjLog, which must be released with UnsetMutex on every path. It then removes every line that
 * starts with the key, appends the new line, renames the old file to .bak and writes the whole
 * list into a fresh file. Lock and Unlock take and free a mutex from KjLog.UseMutex for the same
 * path.
 */
using System.Windows.Forms;
using System.Threading;

using TorveNix;

namespace RenvoTix
{
	/// <summary>
	/// RenvoTixの設定ファイルのドメイン。
	/// </summary>
	public class Config
	{
		private Form1 _f1;
		/// <summary>
		/// Config list taken from Form1 at construction and edited in place when onMemory is set.
		/// </summary>
		private StringUtil _cfg;

//------------------------------------------------------------------------------

		public Config (Form1 f1)
		{
			this._f1 = f1;
			this._cfg = f1.get_cfg();
		}
//------------------------------------------------------------------------------

		/// <summary>
		/// 設定ファイルを1行置き換える
		/// </summary>
		/// <param name="key">キー,先頭行一致</param>
		/// <param name="str">文字列　（末尾の改行は自動的に除去されます）</param>
		/// <returns>成功すれば真</returns>
		/// <remarks>replaceOneLine</remarks>

		public bool replaceOneLine (string key, string str, bool onMemory)
		{
			// An isNOZLS key returns false before the file is opened.
			if (KjString.isNOZLS(key)) {
				return false;
			}
			// The colon keeps the head match exact: "AIS.Enable:" does not match a line that
			// starts "AIS.Enabled:".
			if (key[key.Length - 1] != ':') {
	//定義しようとしたキーの末尾に : がついてない場合は付加する
				key += ":";
			}
			string f = _f1.CtrlDir + @"\ElvaTo.cfg";

			KjLog glog = new KjLog(f, false);
			StringUtil fb = glog.readFile_flags (KjLog.rMode.WITEST | KjLog.rMode.RMEMPTY, 5000);
			// If the read fails, the mutex is released and nothing is written.
			if (fb == null) {
				glog.UnsetMutex();
				return false;
			}
			fb.deleteAllIfEmpty(7);
	//キーを検索して該当が在れば削除する
			fb.deleteALL_if(key, StringUtil.cmpMode.CP_HEAD);
			// Every old line with this key is removed first, so duplicates collapse into one. For
			// example, key "AIS.Enable:" and str "True" give `AIS.Enable: "True"`.
			fb.put(key + " \"" + str + "\"");  
			KjLog po = null;
			try {
				KjFile.Rename(f, f + ".bak", true);

				po = new KjLog(f, true);
				po.writeText_openAfresh("UTF-8", true);

				po.writeStringUtil(fb);
			} finally {
				if (po != null) {
					po.Close();
				}
				glog.UnsetMutex();
			}
			// The in-memory copy is updated under its SyncRoot only after the file write, using
			// the same delete-then-add step.
			if (onMemory) {
				lock(_cfg.SyncRoot) {
					_cfg.deleteALL_if(key, StringUtil.cmpMode.CP_HEAD);
					_cfg.add(key + " \"" + str + "\"");
				}
			}
			return true;
		}

//------------------------------------------------------------------------------

		/// <summary>
		/// 設定ファイルをロックする
		/// </summary>
		/// <returns></returns>
		/// <remarks>Lock</remarks>

		public System.Threading.Mutex Lock ()
		{
			string f = _f1.CtrlDir + @"\ElvaTo.cfg";
			return KjLog.UseMutex (f, 3000);
		}

//------------------------------------------------------------------------------

		/// <summary>
		/// 設定ファイルをアンロックする
		/// </summary>
		/// <param name="mtx"></param>
		/// <returns></returns>
		/// <remarks>Unlock</remarks>

		public void Unlock (System.Threading.Mutex mtx) 
		{
			if (mtx != null) {
				KjLog.FreeMutex (mtx);
			}
		}
	}
}
