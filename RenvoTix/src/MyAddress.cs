/*
 * Keeps a table of the user's own address entries, each taken from a "my.address:" config line
 * with an id word followed by name, smtp, org, replyto and charset values. The constructor builds
 * the table from a copy of the in-memory config, and update_FromAdList rebuilds it from the config
 * file and swaps it in under _infLocker. The lookup methods read that table under the same lock.
 * get_ToCcBccString labels a received mail by checking, in order, whether it replies to a sent id,
 * which own address appears in To or Cc, and the list headers, and falls back to "BCC".
 */
using System;
using System.Collections.Generic;
using TorveNix;
using KjTcpIp;

namespace RenvoTix
{
	/// <summary>
	/// 自分のメールアドレスの名前の管理をする。
	/// </summary>
	public class MyAddress
	{
		Form1 _f1;
		StringUtil _cfg;
		DbgLog _log;
		/// <summary>
		/// The address table, replaced whole on reload; readers take _infLocker.
		/// </summary>
		TripleStr _inf;


		//////////////////////////////////////////////////////////////////////
		//             log関連 
		//////////////////////////////////////////////////////////////////////
		void log(string str)
		{
			if (_log == null)
				return;
			_log.wLog("[MyAddress]" + str);
		}

		void eLog(string str, Exception ex)
		{
			if (_log == null)
				return;
			_log.wLog("[!][MyAddress]" + str);
			if (ex != null) _log.wLog(" Exception Inf:" + ex.ToString());
		}


		//////////////////////////////////////////////////////////////////////
		//             構築関連 
		//////////////////////////////////////////////////////////////////////
		public MyAddress(Form1 f1)
		{
			_f1 = f1;
			_cfg = _f1.get_cfg();
			_log = _f1.Log;
			_inf = collect_myAddress(false);
		}

		object _infLocker = new object();
		public TripleStr collect_myAddress(bool fromFileYes)
		{
			string funcName = "[collect_myAddress]";
			log(funcName + KjString.str_Enter);
			// Rows start at index 0 with six columns, in the order id, name, smtp, org, replyto,
			// charset.
			TripleStr ansTri = new TripleStr(0, 6);

			StringUtil cfgLocal = null;
			if (!fromFileYes) {
				if (_cfg != null)
					cfgLocal = _cfg.duplicate();
			} else {
				// The file is read while the config editor's mutex is held, and the mutex is
				// released right after; a null read falls back to a copy of the in-memory config.
				System.Threading.Mutex mutex1 = _f1.ConfigEditor.Lock();
				KjLog cfgLog = new KjLog(false, _f1.CtrlDir, "ElvaTo", "cfg");
				cfgLocal = cfgLog.readFile_flags(KjLog.rMode.useGlobalAndRelease,0);
				_f1.ConfigEditor.Unlock(mutex1);

				if (cfgLocal == null)
					cfgLocal = _cfg.duplicate();
			}

			// A missing or empty config yields an empty table, not null.
			if (cfgLocal == null || cfgLocal.Length < 1) {
				eLog(funcName + " _cfg null or empty!", null);
				return ansTri;
			}

			while (true) {
				// The loop ends only when this returns null.
				string one = cfgLocal.get_startsWith_igC("my.address:", true);
				if (one == null)
					break;
				KjString line = new KjString(one);
				// Only the text after the colon is kept; its first word is the id and the rest is
				// parsed as named elements.
				line.Divide(":");
				line.useLatter();
				string idStr = line.skipGet_oneWord();
				SSSutil ssLn = line.get_elementValue(true,false);
				string name = ssLn.getV1_nMssC("name","");
				string smtpId = ssLn.getV1_nMssC("smtp","");
				string org = ssLn.getV1_nMssC("org","");
				string replyTo = ssLn.getV1_nMssC("replyto",null);
				// Missing keys default to empty text, except replyto, which defaults to null, and
				// charset, which defaults to "US-ASCII".
				string charset = ssLn.getV1_nMssC("charset","US-ASCII");

				// Lines without an id word add no row.
				if (idStr != null) {
					int num = ansTri.add_nM(idStr,name,smtpId,org,replyTo,charset);
					log(funcName + "[" + num + "] my.address: \"" + idStr + "\"");
				}
			}
			log(funcName + KjString.str_End);
			return ansTri;
		}

		public void update_FromAdList()
		{
			string funcName = "[update_FromAdList]";
			log(funcName + KjString.str_Enter);

			lock (_infLocker) {
				// The file is read inside the lock, so readers wait until the new table is in
				// place.
				_inf = collect_myAddress(true);
			}

			log(funcName + KjString.str_End);
		}


		public int Length
		{
			get
			{
				lock (_infLocker) {
					if (_inf == null)
						return 0;
					return _inf.Length;
				}
			}
		}

		public string[] this[int idx]
		{
			get
			{
				string[] ans;
				lock (_infLocker) {
					ans = _inf[idx];
				}
				return ans;
			}
		}

		public string get_ToCcBccString(MailAnalyze ma,
										SSSutil mailTo,SSSutil mailCc,out bool yellow)
		{
			string funcName = "[get_ToCcBccString]";
			yellow = false;
			if (ma == null) {
				eLog(funcName + " 'ma' is null", null);
				return "";
			}

			int toCount=0;
			int ccCount=0;
			if (mailTo!=null) toCount = mailTo.Length;
			if (mailCc!=null) ccCount = mailCc.Length;
			log(funcName + " To: count=" + toCount);
			log(funcName + " Cc: count=" + ccCount);

			KjString autoSubmit = new KjString(ma.get_headerStr(@"Auto-submitted"));
			if (autoSubmit.Divide(":"))
				autoSubmit.useLatter();
			// Trims spaces, tabs and full-width spaces so that the auto-replied comparison sees
			// only the value.
			autoSubmit.Trim(null,' ','\t','　');

			string str = ma.get_headerStr(@"In-reply-to");
			// Acts as a breakable block: every path breaks or returns, so it runs at most once.
			while (str != null) {
				KjString irt = new KjString(str);
				if (!irt.Divide(":"))
					break;
				irt.useLatter();		// It's after ':'
				irt.Trim(null,' ','\t','　');
				if (irt.NOZLS)
					break;
				string wkStr = _f1._SendId.isExists(irt.String);
				if (wkStr == null)
					break;
				// yellow becomes true only when In-reply-to matches a sent id.
				yellow = true;

				if (autoSubmit.Equals_igC("auto-replied"))
					return "自動返信  (Re: of "+irt.String+")";
				return "返信  (Re: of "+irt.String+")";
			}

			TripleStr infSnap;
			lock (_infLocker) {
				// Takes a snapshot so the loop uses one table even if a reload swaps _inf
				// meanwhile.
				infSnap = _inf;
			}
			int allCount = infSnap.Length;
			string ans2=null;
			// A To match returns at once. For example, with one To address that is ours and two Cc
			// addresses, toCount is 1 and ccCount is 2, giving "宛先(Cc有)".
			for (int i=0; i<allCount; i++) {
				string[] wk = infSnap[i];
				// The scan stops at the first null row.
				if (wk == null)
					break;

				if (mailTo != null) {
					if (mailTo.getIndex_nM(wk[0]) >= 0) {
						if (toCount > 1)
							return "宛先(複)";
						if (ccCount > 0)
							return "宛先(Cc有)";
						if (autoSubmit.Equals_igC("auto-replied"))
							return "自動返信(DM)";
						return "宛先(DM)";
					}
				}

				if (mailCc != null) {
					if (mailCc.getIndex_nM(wk[0]) >= 0) {
						// A Cc match is only recorded, since a later row may still match To and
						// take priority.
						ans2 = "同報(Cc)";
					}
				}
			}
			if (ans2 != null)
				return ans2;

			// 考えられない
			str = ma.get_headerStr(@"List-Id",null,false);
			if (str != null)
				return "ML (" + str + ")";

			// 実際、こっちに来ないといけない
			str = ma.get_headerStr(@"Mailing-List",null,false);
			if (str != null)
				return "ML (" + str + ")";

			return "BCC";
		}

		public int isMyAddress(string str)
		{
			int ansIdx = _inf.NullIndex;
			lock (_infLocker) {
				object[] ansMembers = null;
				ansIdx = _inf.getIndexAndMembers_byTypeA(str,ref ansMembers);
			}

			return ansIdx;
		}

		public int isMyName(string str)
		{
			int ansIdx = _inf.NullIndex;
			lock (_infLocker) {
				object[] ansMembers = null;
				ansIdx = _inf.getIndexAndMembers_byTypeB(str,17,ref ansMembers);
			}

			return ansIdx;
		}

		public int isMyOrganization(string str)
		{
			int ansIdx = _inf.NullIndex;
			lock (_infLocker) {
				object[] ansMembers = null;
				ansIdx = _inf.getIndexAndMembers_byTypeB(str,19,ref ansMembers);
			}

			return ansIdx;
		}

		public TripleStr collectInfo_byAddress(string str)
		{
			try {
				// The result has the same start index and column count as the current table.
				TripleStr ansTri = new TripleStr(_inf.StartIndex,_inf.ColumnCount);
				TripleObj trOb = ansTri;
				lock (_infLocker) {
					_inf.collect_byTypeA(ref trOb,str);
				}
				// No match returns null, and any exception also returns null.
				if (ansTri.Length < 1)
					return null;
				return ansTri;
			} catch {}
			return null;
		}

		public TripleStr collectInfo_bySmtpId(string svId)
		{
			TripleStr ansTri = new TripleStr(0,6);
			lock (_infLocker) {
				int[] idxs=null;
				while (true) {
					int wkIdx;
					object[] wkObj = _inf.getNext_nM(ref idxs,out wkIdx);
					if (wkObj == null)
						break;
					// Column 2 holds the third value given to add_nM, the smtp id.
					string wkStr = wkObj[2] as string;
					// The scan stops at the first row whose smtp column is not a string.
					if (wkStr == null)
						break;
					if (wkStr.Equals(svId)) {
						// Matching rows keep their original index.
						ansTri.putNS_nM(wkIdx,wkObj);
					}
				}
			}
			// Returns null rather than an empty table when nothing matches.
			if (ansTri.Length < 1)
				ansTri = null;
			return ansTri;
		}
	}
}
