using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TorveNix
{
	/// <summary>
	/// Time helpers. Ticks are DateTime.Ticks of the local clock (KjTime.Now); a tick argument of
	/// -1 means "now". Zones are names (JST, GMT...) or offset strings such as "+0900".
	/// </summary>
	public static class KjTime
	{
		const long TicksPerSec = 10000000L;
		const long TicksPerMsec = 10000L;
		static readonly DateTime _epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		static readonly string[] _months = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };

		/// <summary>
		/// Zone table in triples: name, offset string, description.
		/// </summary>
		public static readonly string[] time_tZone = {
			"JST", "+0900", "Japan",
			"KST", "+0900", "Korea",
			"CST", "-0600", "US Central",
			"CDT", "-0500", "US Central Daylight",
			"EST", "-0500", "US Eastern",
			"EDT", "-0400", "US Eastern Daylight",
			"MST", "-0700", "US Mountain",
			"MDT", "-0600", "US Mountain Daylight",
			"PST", "-0800", "US Pacific",
			"PDT", "-0700", "US Pacific Daylight",
			"GMT", "+0000", "Greenwich",
			"UTC", "+0000", "Universal",
			"UT", "+0000", "Universal",
			"Z", "+0000", "Universal",
			"BST", "+0100", "British Summer",
			"CET", "+0100", "Central Europe",
			"CEST", "+0200", "Central Europe Summer",
			"HKT", "+0800", "Hong Kong",
			"SGT", "+0800", "Singapore",
			"IST", "+0530", "India",
			"AEST", "+1000", "Australia Eastern",
			"NZST", "+1200", "New Zealand",
			"HST", "-1000", "Hawaii",
		};

		//--//--//--//  Now  //--//--//--//
		public static long Now { get { return DateTime.Now.Ticks; } }
		public static long NowInSec { get { return DateTime.Now.Ticks / TicksPerSec; } }

		/// <summary>
		/// Offset of this machine's zone, e.g. "+0900".
		/// </summary>
		public static string LocalTimeOffset
		{
			get { return offsetToStr((int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes); }
		}

		/// <summary>
		/// Seconds since 1970-01-01 UTC.
		/// </summary>
		public static uint UTC()
		{
			return (uint)((DateTime.UtcNow - _epoch).Ticks / TicksPerSec);
		}
		/// <summary>
		/// Milliseconds since 1970-01-01 UTC.
		/// </summary>
		public static long getJavaScriptTime()
		{
			return (DateTime.UtcNow - _epoch).Ticks / TicksPerMsec;
		}
		/// <summary>
		/// UTC() as 4 bytes, big endian (gmt_unix_time).
		/// </summary>
		public static byte[] getUnixTime()
		{
			uint t = UTC();
			return new byte[] { (byte)(t >> 24), (byte)(t >> 16), (byte)(t >> 8), (byte)t };
		}
		public static int[] getTimeNow_HMS()
		{
			DateTime dt = DateTime.Now;
			return new int[] { dt.Hour, dt.Minute, dt.Second };
		}

		//--//--//--//  Units  //--//--//--//
		public static long convMsecToTicks(long msec) { return msec * TicksPerMsec; }
		public static long convSecToTicks(long sec) { return sec * TicksPerSec; }
		public static long convTicksToSec(long ticks) { return ticks / TicksPerSec; }
		public static long convTicksToMsec(long ticks) { return ticks / TicksPerMsec; }

		/// <summary>
		/// Elapsed time from ticks to now.
		/// </summary>
		public static long getDiff_tik2tik(long ticks) { return Now - ticks; }
		public static long getDiff_tik2msec(long ticks) { return (Now - ticks) / TicksPerMsec; }
		public static long getDiff_tik2sec(long ticks) { return (Now - ticks) / TicksPerSec; }

		/// <summary>
		/// Seconds since 1970-01-01 UTC to local ticks.
		/// </summary>
		public static long convUtcToTicks(long utcSec)
		{
			return _epoch.AddSeconds(utcSec).ToLocalTime().Ticks;
		}

		//--//--//--//  Formatting  //--//--//--//
		/// <summary>
		/// "YYYY/MM/DD HH:MM:SS"; def when the ticks are out of range.
		/// </summary>
		public static string convTicksToString(long ticks, string def)
		{
			string[] s = convTicksToString(ticks, "//", "::");
			if (s == null) return def;
			return s[0] + " " + s[1];
		}
		public static string[] convTicksToString(long ticks)
		{
			return convTicksToString(ticks, "//", "::");
		}
		public static string[] convTicksToString(string ticks, string dSep, string tSep)
		{
			long v;
			if (ticks == null || !long.TryParse(ticks.Trim(), out v)) return null;
			return convTicksToString(v, dSep, tSep);
		}
		/// <summary>
		/// { date, time }. Each separator string needs two chars (the first goes after the
		/// year/hour, the second after the month/minute); fewer gives none, so (null, null) gives
		/// { "YYYYMMDD", "HHMMSS" }. Null when the ticks are out of range.
		/// </summary>
		public static string[] convTicksToString(long ticks, string dSep, string tSep)
		{
			int[] a = convTicksToYMDHMS(ticks);
			if (a == null) return null;
			return new string[] { join3(a[0], a[1], a[2], dSep, 4), join3(a[3], a[4], a[5], tSep, 2) };
		}
		static string join3(int a, int b, int c, string sep, int padA)
		{
			if (sep != null && sep.Length < 2) sep = null;
			StringBuilder sb = new StringBuilder(20);
			sb.Append(a.ToString().PadLeft(padA, '0'));
			if (sep != null) sb.Append(sep[0]);
			sb.Append(b.ToString().PadLeft(2, '0'));
			if (sep != null) sb.Append(sep[1]);
			sb.Append(c.ToString().PadLeft(2, '0'));
			return sb.ToString();
		}
		public static string convSecToString(long sec, string def)
		{
			if (sec < 0 || sec > DateTime.MaxValue.Ticks / TicksPerSec) return def;
			return convTicksToString(sec * TicksPerSec, def);
		}
		/// <summary>
		/// Time of day now plus addSec, "HHMMSS" or with two separators "HH:MM:SS".
		/// </summary>
		public static string HHMMSS(string separators, string def, long addSec)
		{
			try
			{
				DateTime dt = DateTime.Now.AddSeconds(addSec);
				return join3(dt.Hour, dt.Minute, dt.Second, separators, 2);
			}
			catch { }
			return def;
		}
		/// <summary>
		/// { Y, M, D, h, m, s } of the ticks (-1: now); null when out of range.
		/// </summary>
		public static int[] convTicksToYMDHMS(long ticks)
		{
			if (ticks == -1) ticks = Now;
			if (ticks < 0 || ticks > DateTime.MaxValue.Ticks) return null;
			DateTime dt = new DateTime(ticks);
			return new int[] { dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second };
		}
		/// <summary>
		/// Ticks of ymdhms[off..off+5]. A part past its range rolls over into the next one (day
		/// 32 of December is 1 January), as TimeEvent relies on; -1 when the year is out of range.
		/// </summary>
		public static long convYMDHMS_to_Ticks(int[] ymdhms, int off, DateTimeKind kind)
		{
			try
			{
				return new DateTime(ymdhms[off], 1, 1, 0, 0, 0, kind).AddMonths(ymdhms[off + 1] - 1).AddDays(ymdhms[off + 2] - 1)
					.AddHours(ymdhms[off + 3]).AddMinutes(ymdhms[off + 4]).AddSeconds(ymdhms[off + 5]).Ticks;
			}
			catch { }
			return -1;
		}
		/// <summary>
		/// "YYYY/MM/DD HH:MM:SS".
		/// </summary>
		public static string convToStr_YmdhmsArray(int[] ymdhms)
		{
			if (ymdhms == null || ymdhms.Length < 6) return null;
			return join3(ymdhms[0], ymdhms[1], ymdhms[2], "//", 4) + " " + join3(ymdhms[3], ymdhms[4], ymdhms[5], "::", 2);
		}
		/// <summary>
		/// "Mon, 12 Sep 2011 06:20:22 tz".
		/// </summary>
		public static string createRfc822string(int[] ymdhms, string tz)
		{
			try
			{
				DateTime dt = new DateTime(ymdhms[0], ymdhms[1], ymdhms[2], ymdhms[3], ymdhms[4], ymdhms[5]);
				string s = dt.DayOfWeek.ToString().Substring(0, 3) + ", " + dt.Day.ToString().PadLeft(2, '0')
					+ " " + _months[dt.Month - 1] + " " + dt.Year + " " + join3(dt.Hour, dt.Minute, dt.Second, "::", 2);
				if (!string.IsNullOrEmpty(tz)) s += " " + tz;
				return s;
			}
			catch { }
			return null;
		}

		//--//--//--//  Zones  //--//--//--//
		static string offsetToStr(int offMin)
		{
			char sign = '+';
			if (offMin < 0) { sign = '-'; offMin = -offMin; }
			return sign + (offMin / 60).ToString().PadLeft(2, '0') + (offMin % 60).ToString().PadLeft(2, '0');
		}
		/// <summary>
		/// Minutes of "+0900", "-05:00" or a zone name of time_tZone; false when unknown.
		/// </summary>
		static bool parseZone(string tz, out int offMin)
		{
			offMin = 0;
			if (tz == null) return false;
			tz = tz.Trim().Trim('(', ')');
			if (tz.Length < 1) return false;
			if (tz[0] == '+' || tz[0] == '-')
			{
				string d = tz.Substring(1).Replace(":", "");
				int v;
				if ((d.Length != 4 && d.Length != 2) || !int.TryParse(d, out v) || v < 0) return false;
				if (d.Length == 2) v *= 100;
				offMin = (v / 100) * 60 + v % 100;
				if (tz[0] == '-') offMin = -offMin;
				return true;
			}
			for (int i = 0; i < time_tZone.Length; i += 3)
			{
				if (string.Equals(time_tZone[i], tz, StringComparison.OrdinalIgnoreCase))
				{
					return parseZone(time_tZone[i + 1], out offMin);
				}
			}
			return false;
		}
		/// <summary>
		/// Offset string of tz with its minutes; for an unknown tz, def is tried the same way, and
		/// def is returned with 0 minutes when that fails too.
		/// </summary>
		public static string convTime_tZone(string tz, string def, out int offMin)
		{
			if (parseZone(tz, out offMin)) return offsetToStr(offMin);
			if (parseZone(def, out offMin)) return offsetToStr(offMin);
			offMin = 0;
			return def;
		}
		public static string convTime_tZoneToOffstr(string tz, string def)
		{
			int offMin;
			if (parseZone(tz, out offMin)) return offsetToStr(offMin);
			return def;
		}

		//--//--//--//  Parsing  //--//--//--//
		/// <summary>
		/// Reads a mail style date ("Tue, 10 Jun 2003 04:00:00 +0900 (JST)", also "2003/06/10
		/// 04:00:00" or "2003-06-10T04:00:00Z"); a missing zone in the text means tz. Returns the
		/// time in zone tz (null: this machine's zone) as { Y, M, D, h, m, s }, with its ticks in
		/// ticksLocal and the UTC ticks in ticksUTC; null (and -1) when the text has no date.
		/// </summary>
		public static int[] convTime_fromStr_toYMDHMS(string str, string tz, out long ticksLocal, out long ticksUTC)
		{
			ticksLocal = -1;
			ticksUTC = -1;
			try
			{
				int y = -1, mo = -1, d = -1, h = 0, mi = 0, s = 0;
				int zone = 0;
				bool zoneSet = false;
				if (str == null) return null;
				string[] tkns = Regex.Replace(str, @"(\d)T(\d)", "$1 $2").Split(new char[] { ' ', '\t', ',', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
				foreach (string t0 in tkns)
				{
					string t = t0;
					int v;
					if (t.IndexOf(':') > 0 && char.IsDigit(t[0]))
					{
						if (t.EndsWith("Z")) { t = t.TrimEnd('Z'); zoneSet = true; }
						string[] p = t.Split(':');
						if (p.Length < 2 || !int.TryParse(p[0], out h) || !int.TryParse(p[1], out mi)) return null;
						if (p.Length > 2 && !int.TryParse(p[2].Split('.')[0], out s)) return null;
					}
					else if (t.Length >= 8 && char.IsDigit(t[0]) && (t.IndexOf('/') > 0 || t.IndexOf('-') > 0))
					{
						string[] p = t.Split('/', '-');
						if (p.Length != 3 || !int.TryParse(p[0], out y) || !int.TryParse(p[1], out mo) || !int.TryParse(p[2], out d)) return null;
					}
					else if (int.TryParse(t, out v) && char.IsDigit(t[0]))
					{
						if (d < 0 && t.Length <= 2) d = v;
						else if (y < 0) y = (t.Length <= 2) ? (v < 50 ? 2000 + v : 1900 + v) : v;
					}
					else if (!zoneSet && parseZone(t, out v) && (t[0] == '+' || t[0] == '-' || t.Length <= 4))
					{
						zone = v;
						zoneSet = true;
					}
					else if (mo < 0 && t.Length >= 3)
					{
						int m = Array.FindIndex(_months, x => t.StartsWith(x, StringComparison.OrdinalIgnoreCase));
						if (m >= 0) mo = m + 1;
					}
				}
				if (y < 0 || mo < 0 || d < 0) return null;
				int here;
				if (!parseZone(tz, out here))
				{
					here = (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes;
				}
				if (!zoneSet) zone = here;
				DateTime utc = new DateTime(y, mo, d, h, mi, s).AddMinutes(-zone);
				DateTime loc = utc.AddMinutes(here);
				ticksUTC = utc.Ticks;
				ticksLocal = loc.Ticks;
				return new int[] { loc.Year, loc.Month, loc.Day, loc.Hour, loc.Minute, loc.Second };
			}
			catch { }
			ticksLocal = -1;
			ticksUTC = -1;
			return null;
		}
		/// <summary>
		/// convTime_fromStr_toYMDHMS as "YYYY/MM/DD HH:MM:SS"; null when it fails.
		/// </summary>
		public static string convTime_fromStr_toYMDHMSstr(string str, string tz)
		{
			long t0, t1;
			return convToStr_YmdhmsArray(convTime_fromStr_toYMDHMS(str, tz, out t0, out t1));
		}

		//--//--//--//  Files  //--//--//--//
		/// <summary>
		/// Local ticks of the last write; -1 when the file is missing.
		/// </summary>
		public static long getTicks_fileLastWrite(string path)
		{
			try
			{
				if (File.Exists(path)) return File.GetLastWriteTime(path).Ticks;
			}
			catch { }
			return -1;
		}
		public static long getTicks_fileCreation(string path)
		{
			try
			{
				if (File.Exists(path)) return File.GetCreationTime(path).Ticks;
			}
			catch { }
			return -1;
		}

		//--//--//--//  hmsm: milliseconds of the day (bits 0-26) and an optional value (bits 27-30)  //--//--//--//
		public static int hmsmTime()
		{
			return (int)(DateTime.Now.TimeOfDay.Ticks / TicksPerMsec);
		}
		public static int hmsmSetOptionalValue(int hmsm, int id)
		{
			return (hmsm & 0x07FFFFFF) | ((id & 0x0F) << 27);
		}
		public static int hmsmOptionalValue(int hmsm)
		{
			return (hmsm >> 27) & 0x0F;
		}
		/// <summary>
		/// "HH:MM:SS.mmm".
		/// </summary>
		public static string hmsmTimeString(int hmsm)
		{
			int ms = hmsm & 0x07FFFFFF;
			return join3(ms / 3600000, ms / 60000 % 60, ms / 1000 % 60, "::", 2) + "." + (ms % 1000).ToString().PadLeft(3, '0');
		}
	}
}
