/*
 * Keeps a process-wide, lock-guarded cache of up to 16 per-host results (two StringUtil values and
 * one TripleStr) in parallel arrays used as a ring. setCache allocates the arrays on first use and
 * overwrites the slot at _nextIndex. getCache returns the first slot whose host name matches and
 * is at most 300 seconds old. clear drops everything, so the next setCache allocates again.
 */
using System;
using TorveNix;

namespace AntiAdNs {

	//コマンドSevで、HOSTごとの、処理結果のキャッシュをおこなう
	public class CmdCache
	{
		private static string[] _hostname = null;

		// 出力データ
		private static StringUtil[] _trList = null;
		private static StringUtil[] _divList = null;
		private static TripleStr[] _cutList = null;

		//フィルタリング時間(5分)
		private static long[] _ticks = null;
		//lock中に初期化などへアクセスしない事
		private static readonly Object _locker = new Object();

		/// <summary>
		/// Ring size: after 17 setCache calls, the 17th has overwritten slot 0, _nextIndex is 1 and
		/// _count stays at 16.
		/// </summary>
		private const int _maxLenth = 16;

		/// <summary>
		/// Number of filled slots; getCache scans only indexes below this.
		/// </summary>
		private static int _count = 0;
		private static int _nextIndex = 0;

		public static void clear()
		{
			try {
				lock (_locker) {
					_hostname = null;
					_trList = null;
					_divList = null;
					_cutList = null;
					_ticks = null;
					_count = 0;
					_nextIndex = 0;
				}
			}
			catch { }
		}

		//キャッシュの取り出し
		public static bool getCache(string hostname,
		                            ref StringUtil trList, ref StringUtil divList, ref TripleStr cutList)
		{
			int i;
			try {
				lock (_locker) {
					if (_hostname == null) {
						return false;
					}
					for (i=0; i<_count; i++) {
						if (_hostname[i].Equals(hostname, StringComparison.Ordinal)) {
							// An expired slot has its name blanked so later scans pass it by, and
							// the call returns false. As on any miss, the caller's ref arguments
							// are left unchanged.
							if (KjTime.getDiff_tik2sec(_ticks[i]) > 300L) {
								_hostname[i] = "";
								return false;
							}
							trList = _trList[i];
							divList = _divList[i];
							cutList = _cutList[i];
							return true;
						}
					}
				}
			}
			catch { }
			return false;
		}

		//キャッシュの登録
		public static void setCache(string hostname,
		                            StringUtil trList, StringUtil divList, TripleStr cutList)
		{
			try {
				lock (_locker) {
					//まだ生成されていなかったら、生成します
					if (_hostname == null) {
						_hostname = new String[_maxLenth];
						_trList = new StringUtil[_maxLenth];
						_divList = new StringUtil[_maxLenth];
						_cutList = new TripleStr[_maxLenth];
						_ticks = new long[_maxLenth];
						_count = 0;
						_nextIndex = 0;
					}

					//次の場所のエントリを書き換えます
					_hostname[_nextIndex] = hostname;
					_trList[_nextIndex] = trList;
					_divList[_nextIndex] = divList;
					_cutList[_nextIndex] = cutList;
					_ticks[_nextIndex] = KjTime.Now;
					_nextIndex++;
					if (_nextIndex >= _hostname.Length) {
						_nextIndex = 0;
					}
					if (_count < _hostname.Length) {
						_count++;
					}
				}
			}
			catch { }
		}
	}

}
