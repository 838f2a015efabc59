/*
 * Stores string values under string keys, each kept as one string that joins a deadline and the
 * data with a comma; set builds that pair and get splits it back apart. A positive lifetime
 * becomes a deadline added to KjTime.Now, and 0 means no expiry. Expired entries stay in the
 * table, and get only reports them as null. Both methods lock only around Hashtable access, and
 * they return false or null instead of throwing.
 */
using System;
using System.Collections;
using TorveNix;

namespace KjTemporaryTableNs
{
    /// <summary>
    /// Key(string)-Value(string)の簡易テーブル
    /// テーブルの寿命設定可能
    /// スレッドセーフです
    /// </summary>
    public class KjTemporaryTable
    {
        /// <summary>
        /// 内部テーブルです
        /// Key=ユーザー管理文字列、Value="[タイムスタンプ],[データ]" の形で保存されています
        /// [タイムスタンプ]は1以上の場合は、KjTime.Nowを基準とした期限です。
        /// 0の場合は無期限
        /// </summary>
        private Hashtable _table = new Hashtable();
        /// <summary>
        /// Guards every read and write of _table; get parses its local copy after releasing the
        /// lock.
        /// </summary>
        private Object _locker = new Object();

        /// <summary>
        /// 値を書き込みます
        /// </summary>
        /// <param name="key">キー (ユーザー管理文字列)</param>
        /// <param name="str">データ</param>
        /// <param name="lifetime_msec">このデータの寿命 (msec) 0以下:無期限に保存</param>
        /// <returns></returns>
        public bool set(string key, string str, Int64 lifetime_msec)
        {
            try
            {
                // A lifetime of 0 or less leaves this at 0.
                Int64 deadline = 0;				//0: 無期限
                if (lifetime_msec > 0)
                {
                    deadline = KjTime.convMsecToTicks(lifetime_msec);
                    deadline += KjTime.Now;
                }

                lock (_locker)
                {
                    // Hashtable.Add throws on a duplicate key, so an existing entry is removed
                    // first.
                    if (_table.Contains(key))
                    {
                        _table.Remove(key);
                    }
                    // Example: deadline 0 and str "abc" are stored as "0,abc".
                    _table.Add(key, deadline.ToString() + "," + str);
                }
                return true;
            }
            catch
            {
            }
            // Reached only after an exception, such as ArgumentNullException for a null key.
            return false;

        }

        /// <summary>
        /// 値を返します (存在しない/期限切れの場合はnull)
        /// </summary>
        /// <param name="key">その値のキー</param>
        /// <returns></returns>
        public string get(string key)
        {
            try
            {
                string ret = null;

                lock (_locker)
                {
                    ret = _table[key] as string;
                    if (ret == null)
                    {
                        return null;
                    }
                }

                //フォーマットあってる?
                KjString kj = new KjString(ret);
                if (kj.Divide(",", null))
                {
                    Int64 life = 0;
                    // If the deadline text does not parse, the data is returned with no expiry
                    // check.
                    if (KjString.convertToInt64(kj.DivFormer, ref life))
                    {
                        if (1 <= life)
                        {
                            //期限切れ?
                            life -= KjTime.Now;	//期限切れまでの時間

                            if (life < 0)
                            {
                                return null;
                            }
                        }
                    }
                    //寿命内
                    return kj.DivLatter;
                }
            }
            catch
            {
            }
            // Reached when the split fails or an exception is caught.
            return null;
        }
    }
}
