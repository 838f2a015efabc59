/*
 * Blocks or reports a user as spam from one account (blocks/create, report_spam), or from all
 * of the user's accounts through the wrapper, which gives one "OK:@account:details" or
 * "NG:@account:reason" line per account.
 */
using System;

using TorveNix;
using oAuthTwit;

namespace twitteryGirls
{
	public class twReportSpam
	{
		private twGirlsForm _f1;
		private DbgLog _log;
		private void log(string s) { if (_log != null) _log.wLog("[twReportSpam]" + s); }

		public twReportSpam(twGirlsForm f1)
		{
			_f1 = f1;
			_log = f1.Log;
		}

		/// <summary>
		/// report=false blocks scr_name, report=true reports it as spam. longname chooses the
		/// account; an unknown or empty longname means every account. Returns OK when at least one
		/// account succeeded.
		/// </summary>
		public string reportSpamWrapper_cft(bool report, string longname, string scr_name, out StringUtil responses)
		{
			responses = new StringUtil(null, 0);
			StringUtil names = new StringUtil(null, 0);
			AccountContainer one = string.IsNullOrEmpty(longname) ? null : _f1.MyAccounts.get_AccountContainer_alt(longname);
			if (one != null) names.add(one.LongName);
			else names = _f1.MyAccounts.get_MyLongnameList();
			bool anyOk = false;
			string ln;
			while (names != null && (ln = names.getTop(true)) != null) {
				AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(ln);
				if (ac == null) continue;
				string r = report ? reportSpam_cft(false, ac, scr_name) : block_cft(ac, scr_name);
				bool ok = r.StartsWith(KjString.OK_PREFIX, StringComparison.Ordinal);
				if (ok) anyOk = true;
				string detail = ok ? r.Substring(KjString.OK_PREFIX.Length) : r;
				responses.add((ok ? KjString.OK_PREFIX : KjString.NG_PREFIX) + "@" + ac.ScreenName + ":" + detail);
			}
			return anyOk ? KjString.OK_PREFIX : KjString.NG_PREFIX + " no account could do it";
		}

		/// <summary>
		/// report_spam.xml; with block_flag the user is blocked as well.
		/// </summary>
		public string reportSpam_cft(bool block_flag, AccountContainer ac, string scr_name)
		{
			string r = post(ac, "http://api.twitter.com/1/report_spam.xml", "screen_name=" + scr_name);
			if (block_flag && r.StartsWith(KjString.OK_PREFIX, StringComparison.Ordinal)) r = block_cft(ac, scr_name);
			return r;
		}

		public string block_cft(AccountContainer ac, string scr_name)
		{
			return post(ac, "http://api.twitter.com/1/blocks/create/" + scr_name + ".xml", "");
		}

		/// <summary>
		/// OK: plus the blocked user's name and description, or NG:code:reason.
		/// </summary>
		private string post(AccountContainer ac, string url, string prm)
		{
			try {
				oAuthTwitter t = ac.get_oAuthTwitter();
				if (t == null) return KjString.NG_PREFIX + " not logged in";
				int ng = 0;
				string resp = t.oAuthWebRequest(oAuthTwitter.Method.POST, url, prm, ref ng);
				log("[post] " + url + " " + ac.LongName + ": " + resp);
				if (resp.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) return resp;
				string err = _f1.getErrorMessage(resp);
				if (err != null) return KjString.NG_PREFIX + err;
				KjString x = new KjString(resp);
				return KjString.OK_PREFIX + x.Xml_getElement("name", null) + " " + x.Xml_getElement("description", null);
			} catch (Exception ex) {
				return KjString.NGEX_PREFIX + ex.Message;
			}
		}
	}
}
