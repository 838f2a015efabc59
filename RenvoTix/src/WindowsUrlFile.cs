/*
 * Loads an Internet shortcut (*.url) file as UTF-8 text split into lines, then answers lookups of
 * key values inside a bracketed section. The constructor fills _src, and every lookup reads from
 * it. If the file cannot be loaded, _src stays null and every lookup returns null. URL, Referer
 * and App each look up one key prefix in the InternetShortcut section through get_value.
 */
using System;
using TorveNix;

namespace RenvoTix
{
    /// <summary>
    /// Windowsのインターネットショートカットファイル(*.url)からデータを読み込むためのクラス。
    /// </summary>
    public class WindowsUrlFile
    {
        public const string InternetShortcut = "InternetShortcut";

        /// <summary>
        /// Holds the file's lines. It stays null when the file is empty, larger than 1 MiB,
        /// unreadable or throws while loading.
        /// </summary>
        StringUtil _src;

        /// <summary>
        /// コンストラクタ。ファイル名で指定されたインターネットショートカットファイルを開く。
        /// </summary>
        /// <param name="fname">ショートカットファイル名</param>
        public WindowsUrlFile(string fname)
        {
            try
            {
                long fileSz = KjFile.Size(fname); // ファイルサイズ取得
                // A file of 0 bytes or over 1048576 bytes leaves the object empty.
                if (fileSz < 1 || fileSz > 1024 * 1024) return; // サイズ不適合
                // ファイルをオープン
                KjLog logFile = new KjLog(fname, false);
                byte[] data = null;
                int dataSz;
                if (!logFile.readBinData(-1, ref data, out dataSz)) return; // 読み込み
                logFile.Close();
                // 文字列データに変換
                KjByte dataB = new KjByte(data, dataSz);
                string s = dataB.getAs("UTF-8");
                // 行ごとに分割
                _src = new StringUtil(null, 0);
                _src.split_byLine(s);
            }
            catch { }
        }

        /// <summary>
        /// 値を取得。
        /// </summary>
        /// <param name="section">セクション</param>
        /// <param name="item">アイテム名（=の後にトリム付きになっている）</param>
        public string get_value(string section, string item)
        {
            string srcStr = null;
            try
            {
                // 指定セクションを探す
                section = "[" + section + "]";

                StringUtil srcS = _src;
                StringUtil nxtS = null;
                int srcNum = -1;
                bool found = false;
                for (; srcS != null; srcS = nxtS)
                {
                    // The scan ends when fetchNext returns NullIndex or gives no string. The
                    // header check is a case-insensitive prefix test, so "[internetshortcut]" also
                    // matches.
                    if (srcS.fetchNext(ref srcNum, ref srcStr, ref nxtS) == srcS.NullIndex || srcStr == null)
                        break;
                    if (srcStr.Length >= section.Length
                    && string.Compare(srcStr, 0, section, 0, section.Length, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        found = true;
                        break;
                    }
                }
                if (!found)
                    return null;

                // 指定アイテムを探す
                srcS = nxtS;
                found = false;
                for (; srcS != null; srcS = nxtS)
                {
                    if (srcS.fetchNext(ref srcNum, ref srcStr, ref nxtS) == srcS.NullIndex || srcStr == null)
                        break;
                    if (srcStr.Length >= item.Length
                    && string.Compare(srcStr, 0, item, 0, item.Length, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        found = true;
                        break;
                    }
                    // A line starting with '[' begins the next section, so the key is only
                    // searched within the found section.
                    if (srcStr != null && srcStr.Length > 0 && srcStr[0] == '[')
                        break;
                }
                if (!found)
                    return null;

                // The remainder is returned untrimmed. For example, item "URL=" and line "url=abc"
                // give "abc".
                return srcStr.Substring(item.Length);
                        
            } catch { }
            return null;
        }

        public string URL()
        {
            return get_value(InternetShortcut, "URL=");
        }

        public string Referer()
        {
            return get_value(InternetShortcut, "Referer=");
        }

        public string App()
        {
            return get_value(InternetShortcut, "App=");
        }
    }
}
