/*
 * Reads watch-command strings to tell whether a command is a watch event, which target and own
 * screen names it carries, and whether it uses the once-for-all item. It also works out which
 * timeline mode a command asks for and maps modes to and from short display names. All members are
 * static. The parsing methods test the watch prefixes first and return an empty string, false or
 * f_Error instead of throwing on null or malformed input.
 */
using System;

namespace twitteryGirls
{
	/// <summary>
	/// 監視対象とするTLの種別
	/// </summary>
	public class TwWatchInfo
	{
		/// <summary>
		/// 監視対象とするTLの種別
		/// </summary>
		public enum Mode : uint
		{
			/// <summary>
			/// Several names share a value: f_NoError, f_All, f_Post and Tw_All are 0; f_Error and
			/// Error are 1; f_Public and Tw_Public are 2. OTH_TL is 6, the bits of f_Public and
			/// f_HomeTL together, so testing the 0x02 bit alone is true for both OTH_TL and
			/// f_Public.
			/// </summary>
			f_NoError = 0x0,
			f_Error = 0x01,
			f_All = 0x00,
			f_Public = 0x02,
			f_Post = 0x00,
			f_HomeTL = 0x04,
			Error = 0x01,
			Tw_All = 0x00,
			Tw_Public = 0x02,
			OTH_TL = 0x06,
			One = 0x00,
			RTW_Fav = 0x08,
		};

		/// <summary>"HOME TL"</summary>
		public static readonly string str_HOMETL = "HOME TL";
		/// <summary>"Tw/All"</summary>
		public static readonly string str_TwAll  = "Tw/All";
		/// <summary>"Tw/Pub"</summary>
		public static readonly string str_TwPub  = "Tw/Pub";

		public TwWatchInfo()
		{
		}

		/// <summary>
		/// コマンド文字列を参照して、監視系のイベントキーかどうか判別する。
		/// </summary>
		/// <param name="event_key">コマンド文字列</param>
		/// <returns>true:監視系のイベントキー</returns>
		public static bool isWatchEvent(string event_key)
		{
			try
			{
				// A null key throws here, and the catch returns false.
				if (event_key.StartsWith(twGirlsForm.Cmd_Watch, StringComparison.Ordinal)) { return true; }
				if (event_key.StartsWith(twGirlsForm.Cmd_Watch2, StringComparison.Ordinal)) { return true; }
				return false;
			}
			catch { return false; }
		}
		/// <summary>
		/// コマンド文字列を参照して、監視対象のスクリーン名を取得する。
		/// </summary>
		/// <param name="event_key">コマンド文字列</param>
		/// <returns>監視対象のスクリーン名。保存用のダミー名やTL監視用の文字列も含まれる。</returns>
		public static string getTargetScrname(string event_key)
		{
			try
			{
				if (!isWatchEvent(event_key)) { return string.Empty; }
				// The command must unpack into at least two parts: part 1 is read as the target
				// side, and part 0 is what getMyScrname reads.
				string[] sxar = TorveNix.KjString.yinyangUnpack(event_key);
				if (sxar == null || sxar.Length < 2) { return string.Empty; }
				TorveNix.KjString xks = new TorveNix.KjString(sxar[1]);
				// Only one of the two LatestIdKey prefixes is stripped, with OTHTL checked first.
				// After that, the once-for-all prefix and one trailing character are removed when
				// present.
				if (xks.StartsWith(AccountContainer.LatestIdKey_OTHTL))
				{
					xks.substring(AccountContainer.LatestIdKey_OTHTL.Length, true);
				}
				else if (xks.StartsWith(AccountContainer.LatestIdKey_WATCH2))
				{
					xks.substring(AccountContainer.LatestIdKey_WATCH2.Length, true);
				}
				// "@0@" の処理。現状は、"@0@:..." で始まるアイテムは無いはずだけど。
				if (xks.StartsWith(accountSettings.scrname_OnceForAll))
				{
					xks.substring(accountSettings.scrname_OnceForAll.Length, true);
					xks.trimTail(1, string.Empty, true);
				}
				return xks.String;
			}
			catch { return string.Empty; }
		}
		/// <summary>
		/// コマンド文字列を参照して、自分側のスクリーン名を取得する。
		/// </summary>
		/// <param name="event_key">コマンド文字列</param>
		/// <returns>自分側のスクリーン名</returns>
		public static string getMyScrname(string event_key)
		{
			try
			{
				if (!isWatchEvent(event_key)) { return string.Empty; }
				string[] sxar = TorveNix.KjString.yinyangUnpack(event_key);
				if (sxar == null || sxar.Length < 2) { return string.Empty; }
				TorveNix.KjString xks = new TorveNix.KjString(sxar[0]);
				// Part 0 is cut with useLatter(':'), and whatever remains is returned.
				xks.useLatter(':');
				return xks.String;
			}
			catch { return string.Empty; }
		}

		/// <summary>
		/// コマンド文字列を参照して、一度に全件のみ取得するようなモードかどうか判別する。
		/// </summary>
		/// <param name="event_key">コマンド文字列</param>
		/// <returns>true:@0@アイテム使用</returns>
		public static bool OnceMode(string event_key)
		{
			try
			{
				// Strips the same prefixes as getTargetScrname, so true here means
				// getTargetScrname also removes the once-for-all prefix from the same key.
				if (!isWatchEvent(event_key)) { return false; }
				string[] sxar = TorveNix.KjString.yinyangUnpack(event_key);
				if (sxar == null || sxar.Length < 2) { return false; }
				TorveNix.KjString xks = new TorveNix.KjString(sxar[1]);
				if (xks.StartsWith(AccountContainer.LatestIdKey_OTHTL))
				{
					xks.substring(AccountContainer.LatestIdKey_OTHTL.Length, true);
				}
				else if (xks.StartsWith(AccountContainer.LatestIdKey_WATCH2))
				{
					xks.substring(AccountContainer.LatestIdKey_WATCH2.Length, true);
				}
				if (xks.StartsWith(accountSettings.scrname_OnceForAll))
				{
					return true;
				}
				return false;
			}
			catch { return false; }
		}

		/// <summary>
		/// コマンド文字列を参照して、監視モードを判別する。
		/// </summary>
		/// <param name="event_key">コマンド文字列</param>
		/// <returns>判別された監視モード</returns>
		public static Mode getWatchMode_byEvent(string event_key)
		{
			try
			{
				// Cmd_Watch2 is tested before Cmd_Watch, so any key with that prefix is f_Public
				// without further parsing.
				if (event_key.StartsWith(twGirlsForm.Cmd_Watch2)) { return Mode.f_Public; }
				if (!event_key.StartsWith(twGirlsForm.Cmd_Watch)) { return Mode.f_Error; }
				TorveNix.KjString xks = new TorveNix.KjString(event_key);
				// Only the text after the '☯' separator is examined. A key without the separator
				// gets the plain mode, value 0.
				if (!xks.useLatter('☯')) { return Mode.f_NoError; }
				if (xks.StartsWith(AccountContainer.LatestIdKey_OTHTL))
				{
					return Mode.OTH_TL;
				}
				if (xks.StartsWith(AccountContainer.LatestIdKey_WATCH2))
				{
					return Mode.f_Public;
				}
				return Mode.f_NoError;
			}
			catch { return Mode.f_Error; }

		}
		/// <summary>
		/// 監視モード名称の取得
		/// </summary>
		/// <param name="watch_mode">監視モードを指定</param>
		/// <returns>名称文字列</returns>
		public static string WatchModeStr(Mode watch_mode)
		{
			try
			{
				// Because Tw_All equals f_NoError and Tw_Public equals f_Public, the results of
				// getWatchMode_byEvent map directly: 0 gives "Tw/All", 2 gives "Tw/Pub" and 6
				// gives "HOME TL". f_Error, or f_HomeTL on its own, gives an empty string.
				if (watch_mode == Mode.OTH_TL) { return str_HOMETL; }
				if (watch_mode == Mode.Tw_All) { return str_TwAll; }
				if (watch_mode == Mode.Tw_Public) { return str_TwPub; }
				return string.Empty;
			}
			catch { return string.Empty; }
		}
		/// <summary>
		/// 監視モード名称から判別監視モードの取得
		/// </summary>
		/// <param name="short_str">名称文字列</param>
		/// <returns>判別された監視モード</returns>
		public static Mode getWatchMode_byStr(string short_str)
		{
			try
			{
				// Accepts an exact name, or the name followed by ':' and more text; for example
				// "Tw/Pub:x" gives f_Public. The names round-trip with WatchModeStr, and null or
				// any other text gives f_Error.
				if (short_str.Equals(str_HOMETL, StringComparison.Ordinal)) { return Mode.OTH_TL; }
				if (short_str.Equals(str_TwAll, StringComparison.Ordinal)) { return Mode.f_NoError; }
				if (short_str.Equals(str_TwPub, StringComparison.Ordinal)) { return Mode.f_Public; }
				if (short_str.StartsWith(str_HOMETL + ":", StringComparison.Ordinal)) { return Mode.OTH_TL; }
				if (short_str.StartsWith(str_TwAll + ":", StringComparison.Ordinal)) { return Mode.f_NoError; }
				if (short_str.StartsWith(str_TwPub + ":", StringComparison.Ordinal)) { return Mode.f_Public; }
				return Mode.f_Error;
			}
			catch { return Mode.f_Error; }
		}
	}
}
