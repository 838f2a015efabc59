/*
 * Keeps string values in a Hashtable, each stored as an absolute expiry in ticks (KjTime.Now plus
 * the converted lifetime, or 0 for none), a comma and the value. get splits that entry apart again
 * and returns the value, or null once the expiry has passed. The lock covers only table access,
 * and any exception makes set return false and get return null.
 */
using System;
using System.Collections.Generic;
using TorveNix;

namespace RenvoTix
{
    // 一時キャッシュを行うためのハッシュテーブル。これでは丸見えで怖いので
    // 秘匿するなどは別のレイヤで。
    public class CommonTemporaryHashtable
    {
        // もちろんオブジェクトを返すようにすると期限管理が大変なので
        // 参照型、かつイミュータブルな文字列だけにします。これに
        // JSONなどを球入れれば大体OKかな。
        private System.Collections.Hashtable _table = new System.Collections.Hashtable();

        // ロック
        private object _locker = new object();

        // コンストラクタです。特段の処理はありません。
        public CommonTemporaryHashtable()
        {
        }

        // 値のセット
        public bool set(string key, string str, long lifetime_msec)
        {
            long now = 0;
            try
            {
                // 0の場合は期限付けしない
                now = 0;
                // A lifetime of zero or less leaves the expiry at 0, so the entry never expires.
                if (lifetime_msec > 0)
                {
                    now = KjTime.convMsecToTicks(lifetime_msec);
                    now += KjTime.Now;
                }

                // Add or set
                lock (_locker)
                {
                    // Hashtable.Add throws on an existing key, so an old entry is removed first.
                    if (_table.Contains(key))
                    {
                        _table.Remove(key);
                    }
                    _table.Add(key, now.ToString() + "," + str);
                }
                return true;
            }catch{}
            return false;
        }

        // 値の取得
        public string get(string key)
        {
            try
            {
                string val = null;
                lock (_locker)
                {
                    // A missing key gives null here.
                    val = _table[key] as string;
                    if (val == null)
                    {
                        return null;
                    }
                }
            
                // エンコードされてる前提で分解します
                KjString strBool = new KjString(val);
                if (strBool.Divide(",", null) == false)
                {
                    return null;
                }

                // 期限チェック
                long limit = 0;
                // The loop runs at most once. If the prefix is not a number, it is skipped and the
                // value is returned unchecked.
                while (KjString.convertToInt64(strBool.DivFormer, ref limit))
                {
                    // 0なら無期限
                    if (limit < 1)
                    {
                        break;
                    }

                    // 残り時間の取得
                    limit -= KjTime.Now;

                    // 値が負ならアウト(期限切れ)
                    if (limit >= 0)
                    {
                        // A remaining time of exactly zero still counts as valid.
                        break;
                    }
                    // An expired entry is not removed, so it stays in the table.
                    return null;
                }
                return strBool.DivLatter;
            }
            catch{}
            return null;
        }
    }
}
