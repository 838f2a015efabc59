using System;
using TorveNix;

namespace KjTcpIp
{
	/// <summary>
	/// 国別トップレベルドメインの第２レベル(co.jp 等)の判定。
	/// </summary>
	public class Tld
	{
		private static readonly string[] SecondLevels = {
			"jp:co,ne,or,ac,ad,ed,go,gr,lg",
			"uk:co,org,ac,gov,ltd,plc,me,net,nhs,sch",
			"kr:co,ne,or,re,pe,go,ac,es,hs,ms,sc",
			"au:com,net,org,edu,gov,asn,id",
			"nz:co,net,org,ac,govt,school,geek",
			"tw:com,net,org,edu,gov,idv",
			"cn:com,net,org,edu,gov,ac",
			"hk:com,net,org,edu,gov,idv",
			"br:com,net,org,gov,edu",
			"za:co,org,gov,ac,net",
			"in:co,net,org,gen,firm,ac,edu,gov",
			"sg:com,net,org,edu,gov",
			"th:co,in,ac,go,or,net",
			"il:co,org,ac,gov,net",
			"id:co,or,ac,go,net,web",
			"my:com,net,org,edu,gov",
			"ph:com,net,org,edu,gov",
			"mx:com,net,org,edu,gob",
			"ar:com,net,org,edu,gob",
			"tr:com,net,org,edu,gov",
		};

		public static bool is2ndLevelDomain(string tld, string second)
		{
			if (tld == null || second == null) return false;
			string head = tld.ToLowerInvariant() + ":";
			foreach (string line in SecondLevels) {
				if (!line.StartsWith(head, StringComparison.Ordinal)) continue;
				return Array.IndexOf(line.Substring(head.Length).Split(','), second.ToLowerInvariant()) >= 0;
			}
			return false;
		}

		// ret == null : 第２レベルドメインではない、else { 前の部分, "co.jp" 等 }
		public static string[] has2ndLevelDomain(KjString host)
		{
			if (host == null || host.String == null) return null;
			string[] parts = host.String.Split('.');
			int n = parts.Length;
			if (n < 3 || !is2ndLevelDomain(parts[n - 1], parts[n - 2])) return null;
			return new string[] { string.Join(".", parts, 0, n - 2), parts[n - 2] + "." + parts[n - 1] };
		}
	}
}
