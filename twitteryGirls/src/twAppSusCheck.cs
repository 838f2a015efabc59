/*
 * Checks, for every account, whether the application keys it signs with still work
 * (account/verify_credentials.xml); a suspended or revoked application answers 401/403. The
 * result lines go to suspendedAppCheck.txt in the given folder and to the status line.
 */
using System;

using TorveNix;
using oAuthTwit;

namespace twitteryGirls
{
	public class twAppSusCheck
	{
		private twGirlsForm _f1;
		private DbgLog _log;

		public twAppSusCheck(twGirlsForm f1)
		{
			_f1 = f1;
			_log = f1.Log;
		}

		public void suspendedAppCheckDialog(string dir)
		{
			Threader th = new Threader(new Threader.X(check_th), new object[] { dir });
			th.go();
		}

		private void check_th(object[] prms)
		{
			try {
				string dir = prms[0] as string;
				StringUtil names = _f1.MyAccounts.get_MyLongnameList();
				KjLog outf = new KjLog(dir + "\\suspendedAppCheck.txt", false);
				outf.writeText_openAfresh();
				int bad = 0, all = 0;
				string ln;
				while (names != null && (ln = names.getTop(true)) != null) {
					AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(ln);
					if (ac == null) continue;
					oAuthTwitter t = ac.get_oAuthTwitter();
					string line;
					if (t == null) {
						line = "NoAuth";
					} else {
						int ng = 0;
						string resp = t.oAuthWebRequest(oAuthTwitter.Method.GET, "http://api.twitter.com/1/account/verify_credentials.xml", "", ref ng);
						if (resp.StartsWith(KjString.NG_PREFIX + "401", StringComparison.Ordinal)
							|| resp.StartsWith(KjString.NG_PREFIX + "403", StringComparison.Ordinal)) {
							line = "Suspended? " + _f1.getErrorTagContents(resp);
							bad++;
						} else if (resp.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
							line = "Error " + resp;
						} else {
							line = "OK";
						}
					}
					all++;
					outf.writeText_one(ln + "\t" + line);
				}
				outf.Close();
				_f1.showUserMessage_cft(null, "App check: " + bad + "/" + all + " accounts NG (" + outf.FileName + ")", false);
			} catch (Exception ex) {
				if (_log != null) _log.wLog("[!][twAppSusCheck]" + ex.ToString());
			}
		}
	}
}
