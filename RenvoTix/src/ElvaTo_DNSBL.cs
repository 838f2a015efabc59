/*
 * Lets the user look up, allow or blacklist the IP range that contains a given address, against
 * the local range list of the spam checker held by the main form. Each public action_ method
 * starts a Threader worker. On that worker, SpamChecker_gTLD runs a registration lookup, and the
 * code waits up to 60 seconds for a range string, then reads or edits _DSBL.IpRangeList. Results
 * reach the user through dialogs, and dialogs that must run on the UI thread are posted to a dlg_
 * method through _form1.BeginInvoke. The range lookup also raises OnGetIpRangeEventHandler with a
 * success flag, the range and the net name, on failure as well as on success.
 */
using System;
using System.Threading;
using System.Text;
using System.Windows.Forms;
using System.Net.Sockets;
using KjFormClassNs;
using TorveNix;
using RalleNex;

namespace RenvoTix
{
	/// <summary>
	/// Wraps the main form's spam checker, log and config so the menu actions can run their lookups
	/// off the UI thread.
	/// </summary>
	public class ElvaTo_DNSBL
	{
		Form1		_form1;
		/// <summary>
		/// Taken once from the form in the constructor; every add, delete and attribute change
		/// below goes through this reference.
		/// </summary>
		SpamChecker	_DSBL;
		DbgLog		_log;
		StringUtil		_cfg;

		/// <summary>
		/// WhoIs Lookup を行ったあとダイアログを表示するかどうか
		/// </summary>
		bool _do_DLG = true;

		/// <summary>
		/// Only copies references, so the form must already have its config, spam checker and log
		/// set up; if the form replaces them later, this object still holds the old ones.
		/// </summary>
		public ElvaTo_DNSBL(Form1 f1)
		{
			_form1 = f1;
			_cfg = f1.get_cfg();
			_DSBL = f1._DSBL;
			_log = f1.Log;
		}

		/// <summary>
		/// Drops the message silently when the form had no log.
		/// </summary>
		private void log(string str)
		{
			if(_log==null) return;
			_log.wLog("[DNSBL]" + str);
		}

		/// <summary>
		/// Prefixes error lines with "[!]" and adds the exception text only when ex is non-null;
		/// some callers pass null to log a failed add.
		/// </summary>
		private void eLog(string str, Exception ex)
		{
			if(_log==null) return;
			_log.wLog("[!][DNSBL]" + str);
			if(ex != null)
			{
				_log.wLog(" Exception Inf:" + ex.ToString());
			}
		}

		#region ★∀ローカルIPrange定義をDNSBLから削除する
		/// <summary>
		/// Returns true as soon as the worker starts, so the result says nothing about whether a
		/// filter was found or removed.
		/// </summary>
		public bool action_removeAllowIpRange(string ip)
		{
			Threader th = new Threader(
				new Threader.X(removeAllowIpRange_th),
				new object[] {ip});

			th.go();
			return true;
		}

		/// <summary>
		/// Worker entry point: prms[0] is the address. Any exception is shown and logged, and then
		/// the thread ends itself.
		/// </summary>
		private void removeAllowIpRange_th(object[] prms)
		{
			try
			{
				_removeAllowIpRange(prms[0] as string);
			}
			catch(Exception ex)
			{
				MessageBox.Show(_form1, ex.ToString(), "removeAllowIpRange_th");
				eLog("[removeAllowIpRange_th]", ex);
			}
			System.Threading.Thread.CurrentThread.Abort();
		}

		/// <summary>
		/// Proceeds only when the spam checker has an entry for the address and that entry's
		/// attribute is Allow; otherwise the user is told that no allow filter exists. It builds a
		/// confirmation text that names either the single address or the Ip0–Ip1 range, then passes
		/// the text and the entry to the UI thread.
		/// </summary>
		private void _removeAllowIpRange(string ip)
		{
			// getNetInfo takes the numeric uint form, not the dotted string.
			uint ipu = NetInfo.toUint(ip);
			NetInfo ni;

			bool isExist = _DSBL.getNetInfo(ipu, out ni);

			if((!isExist) || (ni.Attrib!=NetAttrib.Allow))
			{
				MessageBox.Show(_form1,
					"IPアドレス「" + ip + "」を許容と判定するフィルタは、" + 
					"登録されていません", "[?] No IP Range ALLOW filter is registed.");
				return;
			}

			StringBuilder sb = new StringBuilder(1024); /* message string */
			
			sb.Append("IP「" + ip + "」を許容と判定するフィルタ設定があります。\r\n");
			if(ni.isSingle)
			{
				sb.Append("IP ");
				sb.Append(ni.Ip0_string);
			}
			else
			{
				sb.Append("IPレンジ ");
				sb.Append(ni.Ip0_string);
				sb.Append(" ～ ");
				sb.Append(ni.Ip1_string);
			}

			sb.Append("\r\n");
			sb.Append("\r\n");
			sb.Append("この許容フィルタの登録を削除する場合は「はい」(Yes) を、\r\n");
			sb.Append("このまま許容フィルタを登録したままで残す場合は「いいえ」(No) を\r\n");
			sb.Append("選択してください。\r\n\r\n");
			sb.Append("許容フィルタを削除しますか？\r\n");

			try
			{
				// BeginInvoke spreads this array over the delegate's parameters by position:
				// element 0 is the message and element 1 is the NetInfo, matching
				// dlg_removeAllowIpRange.
				object[] tu2o = new object[2];
				tu2o[0] = sb.ToString();
				tu2o[1] = ni;
				// Returns at once; the confirmation dialog and the deletion run later on the UI
				// thread.
				_form1.BeginInvoke(new DLG_removeAllowIpRange(this.dlg_removeAllowIpRange), tu2o);

			}
			catch(Exception ex)
			{
				MessageBox.Show(_form1, ex.ToString(), "_removeAllowIpRange_th");
			}
		}

		private delegate void DLG_removeAllowIpRange(object mess, object tu2o);
		/// <summary>
		/// Runs on the UI thread and shows a modal Yes/No box. Only an answer exactly equal to "no"
		/// cancels; any other answer deletes the entry and plays the delete sound.
		/// </summary>
		private void dlg_removeAllowIpRange(object mess, object nInf)
		{
			NetInfo ni = nInf as NetInfo;
			KjMessageBox mb = new KjMessageBox(
				_form1.Left + 10, _form1.Top + 10, 
				_form1.Colors,
				"YesNo",
				"[Q] Delete these AllowList Range filter?",
				"?許容フィルタを削除しますか？",
				"Allow filters",
				mess as string,
				"Delete?");
				
			mb.TopLevel = true;
			mb.ShowDialog(_form1);

			if(mb.Answer.Equals("no"))
				return; // Cancel

			// Passes true for the flag marked isLownerRange.
			_DSBL.delNetRange_wM(ni /* 削除対象非単数要素 */, true /* isLownerRange */);
			_form1.Colors.playWaveDel();
			return;
		}
		#endregion

		#region ★∀ローカルIPrange定義を起動後に増やす方法を、作った
		public bool action_addAllowIpRange(string ip)
		{
			Threader th = new Threader(
				new Threader.X(addAllowIpRange_th),
				new object[] {ip});

			th.go();
			return true;
		}

		private void addAllowIpRange_th(object[] prms)
		{
			try
			{
				_addAllowIpRange(prms[0] as string);
			}
			catch(Exception ex)
			{
				MessageBox.Show(_form1, ex.ToString(), "addBlackIpRange_th");
				eLog("[addAllowIpRange_th]", ex);
			}
			System.Threading.Thread.CurrentThread.Abort();
		}

		/// <summary>
		/// Finds the country code, runs the lookup, and waits up to 60 s for a range. If the range
		/// is empty or starts with "NG:", the bare address is used instead with net name
		/// "(Unknown)". Names that IpRangeDB.isNICname accepts are refused. The result is converted
		/// with convertNetRange and is then either marked allowed, when an entry with that range
		/// exists, or added as a new entry.
		/// </summary>
		private void _addAllowIpRange(string ip)
		{
			string tag = "[_addAllowIpRange][" + ip + "]";

			string locale = WhoIs.ccTLD.get_ccTLDname(ip);
			log(tag + " ccTLD=" + locale);

			SpamChecker_gTLD chk = new SpamChecker_gTLD(ip, locale, _form1.PROXY);

			chk.Log = _log;

			log(tag + " Go gTLD_access()...");
			chk.gTLD_access();

			// Polls every 150 ms for up to 60000 ms; the returned value becomes the range, and a
			// null or empty result is handled below.
			string ipRange = chk.ipRange.waitWhileNull(150, 60000);

			// Stops the lookup once the wait ends, whether or not a range arrived.
			chk.killThread();
			
			string netName = chk.netName.Value;
			log(tag + " Got result. IPrange=\"" + ipRange + "\", netName=\"" + netName + "\" ");

			if(KjString.isNOZLS(ipRange))
			{
				ipRange = ip;
				if(KjString.isNOZLS(ipRange))
					ipRange = "NG: Bad _ip";
				netName = chk.netName.Value = "(Unknown)";
				log(tag + " gTLD_access() returned invalid IP, use original IP. ipRange="+ipRange);
			}
			else
			if(ipRange.StartsWith("NG:"))
			{
				ipRange = ip;
				if(KjString.isNOZLS(ipRange))
					ipRange = "NG: Bad _ip";
				netName = chk.netName.Value = "(Unknown)";
				log(tag + " gTLD_access() returned \"NG:\", use original IP. ipRange="+ipRange);
			}

			// Runs before any list change, so a refused range leaves the list untouched.
			if(IpRangeDB.isNICname(netName))	/* 国際機関や、地域機関は許容リストに登録できない */
			{
				MessageBox.Show(_form1, "[NG] IP \"" + ip + "\" を含むIP範囲として、「" + ipRange + "」"
					+ " が検出されていますが、\r\n" +
					"このIP範囲は、「" + netName + "」として登録されています。\r\n" +
					"センターのIP範囲は許容リストに登録できません。",
					"[NG] \"" + ipRange + "\" is \"" + netName + "\", Not ISP's IP range.");
				chk.Dispose();
				return;
			}
			
			NetInfo tmp = new NetInfo(ipRange, netName, NetAttrib.Allow);
			// The NetInfo built from the lookup text is turned into the range actually stored;
			// isError is checked right after.
			NetInfo netRange = tmp.convertNetRange(ip);

			if(netRange.isError)
			{
				KjMessageBox.execBy_DLG(
					_form1, _form1.Colors,
					"[?] Cannot resolve: "+ip,
					"!NetRangeが取得できません: "+ip,
					PopupMessage.DispMode.Info_noAuto);
				chk.Dispose();
				return;
			}

			int exist;
			// Sets exist to the index of an entry with the same range, or to NullIndex when there
			// is none.
			_DSBL.IpRangeList.getInfoByNetRange_wM(netRange, out exist);
			if(exist != _DSBL.IpRangeList.NullIndex)
			{
				// Reuses the existing entry and switches it to allowed instead of adding a second
				// one, whatever its earlier attribute was.
				_DSBL.IpRangeList.setAttribute_allowed_wM(exist);

				StringBuilder sb = new StringBuilder(1024); /* message string */
				sb.Append("IP=");
				sb.Append(ip);
				sb.Append(" (");
				sb.Append(netName);
				sb.Append(") を許容判定するフィルタを設定しました。\r\n\r\n");
				sb.Append("NetRange: ");
				sb.Append(netRange.netRangeString(" - "));
				sb.Append("\r\n");
				KjMessageBox.execBy_DLG(_form1, _form1.Colors,
					"[OK] Set allowed NetRange",
					sb.ToString(),
					PopupMessage.DispMode.Info_noAuto);

				chk.Dispose();
				return;
			}

			log(tag + " addNetRange_wM()して、結果表示. ipRange="+netRange.netRangeString("-")+" netName="+netRange.NetName);
			int indx;
			// Passes false for isLowerRange; NullIndex means the add failed, which is reported
			// with a plain MessageBox.
			indx = _DSBL.IpRangeList.addNetRange_wM(netRange, false /* isLowerRange */);

			if(indx != _DSBL.IpRangeList.NullIndex)
			{
				KjMessageBox.execBy_DLG(_form1, _form1.Colors,
					"[OK] The NetRange filter \"" + netRange.netRangeString("-") +
					"\" (" + netRange.NetName + ") is added as the allowed range",
					"[OK] IP \"" + ip + "\" を許容するフィルタとして、「" +
					netRange.netRangeString("-") + "」 が追加されました。\r\n" + 
					"このIP範囲の名称は、「" + netRange.NetName + "」です。\r\n" +
					"今後、この範囲のIPはブラックリストに掲載されていても許容します。",
					PopupMessage.DispMode.Info_noAuto);
			}
			else
			{
				MessageBox.Show(_form1, "[!] 許容IPフィルタ " +
					netRange.netRangeString("-") + " (" + netRange.NetName + ") の追加ができません！",
					"Error: CANNOT add the NetRange filter \"" +
					netRange.netRangeString("-") + "\"");
			}

			// chk is disposed on each normal exit path of this method.
			chk.Dispose();
		}
		#endregion

		#region ★∀ローカルIPrange定義を起動後に増やす方法を、作った
		/// <summary>
		/// Rejects an empty address at once with a message and false. It also returns false if
		/// creating or starting the worker throws. True only means the worker started.
		/// </summary>
		public bool action_addBlackIpRange(string ip)
		{
			try
			{
				if(KjString.isNOZLS(ip))
				{
					MessageBox.Show(_form1, "[!] 指定されたIPアドレスは正しくありません", 
						"Error: Bad IP address!");
					return false;
				}

				Threader th = new Threader(
					new Threader.X(addBlackIpRange_th),
					new object[] {ip});

				th.go();
			}
			catch
			{
				return false;
			}
			return true;
		}

		private void addBlackIpRange_th(object[] prms)
		{
			try
			{
				_addBlackIpRange(prms[0] as string);
			}
			catch(Exception ex)
			{
				MessageBox.Show(_form1, ex.ToString(), "addBlackIpRange_th");
				eLog("[addBlackIpRange_th]", ex);
			}
			System.Threading.Thread.CurrentThread.Abort();
		}

		/// <summary>
		/// Uses the same lookup as the allow path, but falls back to the bare address only when the
		/// range is empty. A result starting with "NG:" goes into NetInfo as is; if convertNetRange
		/// flags it as an error, it ends at the bad-string dialog.
		/// </summary>
		private void _addBlackIpRange(string ip)
		{
			string tag = "[_addBlackIpRange_th][" + ip + "]";

			try
			{
				string locale = WhoIs.ccTLD.get_ccTLDname(ip);
				SpamChecker_gTLD chk = new SpamChecker_gTLD(ip, locale, _form1.PROXY);

				chk.Log = _log;
				log(tag + " gTLD_access()...");
				chk.gTLD_access();

				string ipRange = chk.ipRange.waitWhileNull(150, 60000);

				chk.killThread();
				
				string netName = chk.netName.Value;
				log(tag + " Got result. IPrange=" + ipRange + " netName=" + netName);

				if(KjString.isNOZLS(ipRange))
				{
					ipRange = ip;
					log(tag + " gTLD_access() returned invalid IP, use original IP. ipRange="+ipRange);
				}

				if(IpRangeDB.isNICname(netName))	/* 国際機関や、地域資問機関はブラックリストに登録できない */
				{
					MessageBox.Show(_form1, "[NG] IP \"" + ip + "\" を含むIP範囲として、「" + ipRange + "」"
						+ " が検出されていますが、\r\n" +
						"このIP範囲は、「" + netName + "」として登録されています。\r\n" +
						"センターのIP範囲はブラックリストに登録できません。",
						"[NG] \"" + ipRange + "\" is \"" + netName + "\", Not ISP's IP range.");
					chk.Dispose();
					return;
				}
				
				NetInfo tmp = new NetInfo(ipRange, netName, NetAttrib.BlackList);
				NetInfo netRange = tmp.convertNetRange(ip);

				if(netRange.isError)
				{
					KjMessageBox.execBy_DLG(
						_form1, _form1.Colors,
						"[?] Bad Ip string: " + ipRange,
						"!文字列 \"" + ipRange + "\" は、正しい IP/NetRange ではありません",
						PopupMessage.DispMode.Info_noAuto);
					chk.Dispose();
					return;
				}

				int exist;
				// Three cases for an existing entry: if it is already black, the user is only
				// informed; if it is Allow, it is switched to black in place; any other attribute
				// makes the entry get deleted and the code fall through to add a new black entry.
				NetInfo niExist = _DSBL.IpRangeList.getInfoByNetRange_wM(netRange, out exist);
				if(niExist != null)
				{
					if(niExist.Attrib == NetAttrib.BlackList)
					{
						StringBuilder sb = new StringBuilder(1024); /* message string */
						sb.Append("IP=");
						sb.Append(ip);
						sb.Append(" をブラックと判定するフィルタは、既に登録されています。\r\n\r\n");
						sb.Append("NetRange: ");
						sb.Append(niExist.netRangeString(" - "));
						sb.Append("  (");
						sb.Append(niExist.NetName);
						sb.Append(")");
						sb.Append("\r\n");
						
						KjMessageBox.execBy_DLG(_form1, _form1.Colors,
							"[OK] Already exists : "+ niExist.netRangeString(" - "),
							sb.ToString(),
							PopupMessage.DispMode.Info_noAuto);
						chk.Dispose();
						return;
					}
					else
					if(niExist.Attrib == NetAttrib.Allow)
					{
						_DSBL.IpRangeList.setAttribute_black_wM(exist);

						StringBuilder sb = new StringBuilder(1024); /* message string */
						sb.Append("IP=");
						sb.Append(ip);
						sb.Append(" を許容判定していたNetRangeフィルタは、ブラック判定に変更されました。\r\n\r\n");
						sb.Append("NetRange: ");
						sb.Append(niExist.netRangeString(" - "));
						sb.Append("  (");
						sb.Append(niExist.NetName);
						sb.Append(")");
						sb.Append("\r\n");
						
						KjMessageBox.execBy_DLG(_form1, _form1.Colors,
							"[OK] Added black NetRange filter : "+ niExist.netRangeString(" - "),
							sb.ToString(),
							PopupMessage.DispMode.Info_noAuto);
						chk.Dispose();
						return;
					}
					else
					{
						// After the delete, control continues to addNetRange_wM below.
						_DSBL.IpRangeList.delete(exist);/* 非フィルタ要素なので削除して上書きしちゃえ */
					}
				}

				// exist now holds the new entry's index, or NullIndex on failure.
				exist = _DSBL.IpRangeList.addNetRange_wM(netRange, false /* isLowerRange */);
				if(exist != _DSBL.IpRangeList.NullIndex)
				{
					StringBuilder sb = new StringBuilder(1024); /* message string */
					sb.Append("[OK] IP=");
					sb.Append(ip);
					sb.Append(" をブラック判定するNetRangeフィルタを登録しました。\r\n");
					sb.Append("登録されたNetRangeフィルタは、範囲「");
					sb.Append(netRange.netRangeString("-"));
					sb.Append("」(");
					sb.Append(netRange.NetName);
					sb.Append(") です。\r\n");
					sb.Append("この範囲のサーバを経由するメールは、今後、SPAMと判定されます。\r\n");
				
					KjMessageBox.execBy_DLG(_form1, _form1.Colors,
						"[OK] BLACKLISTED NetRange=" + netRange.netRangeString("-"),
						sb.ToString(),
						PopupMessage.DispMode.Info_noAuto);
				}
				else
				{
					eLog(tag + " addNetRange_wM() failed", null);
				}

				chk.Dispose();
			}
			catch(Exception ex)
			{
				// Any exception in this method is shown here with the tag as the caption, so it
				// does not reach the worker's own catch.
				MessageBox.Show(_form1, ex.ToString(), tag);
			}
		}

		private delegate void DLG_addBlackIpRange(object ipRange, object ip, object netName);
		/// <summary>
		/// Adds a black entry straight from the given range and name, with no lookup or
		/// existing-entry check, and then shows a modal OK box.
		/// </summary>
		private void dlg_addBlackIpRange(object ipRange, object ip, object netName)
		{
			// Starts empty so the log calls still work if building the tag throws.
			string tag = "";
			try
			{
				tag = "[dlg_addBlackIpRange][" + netName + "]"; 
			}
			catch {}

			try
			{
				log(tag + KjString.str_Enter);
				NetInfo ni = new NetInfo(ipRange as string, netName as string, NetAttrib.BlackList);
				int idx;
				idx = _DSBL.IpRangeList.addNetRange_wM(ni, false);
				if(idx != _DSBL.IpRangeList.NullIndex)
				{
					StringBuilder sb = new StringBuilder(1024); /* message string */
					sb.Append("[OK] IPアドレス「");
					sb.Append(ip as string);
					sb.Append("」をローカルなブラックリストに登録しました。\r\n");
					sb.Append("登録されたフィルタは、範囲「");
					sb.Append(ipRange);
					sb.Append("」(");
					sb.Append(netName as string);
					sb.Append(") です。\r\n");
					sb.Append("この範囲のサーバを経由するメールは、今後、SPAMと判定されます。\r\n");
				
					KjMessageBox mb = new KjMessageBox(
						_form1.Left + 10, _form1.Top + 10, 
						_form1.Colors,
						"ok",
						"[OK] BLACKLISTED",
						"IP " + (string)ipRange + " is blacklisted.",
						(string)ipRange + " (" + (string)netName + ")",
						sb.ToString(),
						"Push [OK]");
					mb.ShowDialog();
				}
				else
				{
					eLog(tag + " addNetRange_wM() error", null);
				}
			}
			catch(Exception ex)
			{
				eLog(tag, ex);
			}
		}
		#endregion

		#region ★∀IPrange取得
		/// <summary>
		/// Passes the address and the popup flag as a two-element array; the worker casts prms[1]
		/// back to bool.
		/// </summary>
		public bool action_getIpRange(string ip, bool f3Popup)
		{
			try
			{
				Threader th = new Threader(
					new Threader.X(getIpRange_th),
					new object[] {ip, f3Popup});

				th.go();
			}
			catch
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// If the lookup throws out to here, listeners still get an event, with result false and
		/// null range and name.
		/// </summary>
		private void getIpRange_th(object[] prms)
		{
			try
			{
				_getIpRange_th(prms[0] as string, (bool)prms[1]);
			}
			catch(Exception ex)
			{
				MessageBox.Show(_form1, ex.ToString(), "getIpRange_th");
				eLog("[getIpRange_th]", ex);

				GetIpRangeEventArgs ev = new GetIpRangeEventArgs(false, null, null);
				OnGetIpRange(ev); // IPRange,NetNameが取得できた時のイベント
			}
			System.Threading.Thread.CurrentThread.Abort();
		}

		/// <summary>
		/// Only reads the range list; it never changes it. A timed-out lookup leaves ipRange null,
		/// which throws a TimeoutException. The catch below turns that into a failure event with
		/// "Unknown" values.
		/// </summary>
		private void _getIpRange_th(string ip, bool f3Popup)
		{
			string tag = "[_getIpRange_th][" + ip + "]";

			try
			{
				string locale = WhoIs.ccTLD.get_ccTLDname(ip);
				SpamChecker_gTLD chk = new SpamChecker_gTLD(ip, locale, _form1.PROXY);

				chk.Log = _log;
				log(tag + " Go gTLD_access()... loca="+locale);
				chk.gTLD_access();

				// Polls every 150 ms until the lookup thread stores a non-null range, with the same
				// time limit as the add paths, which use waitWhileNull.
				chk.ipRange.waitWhileNull(150, 60000);
				chk.killThread();
				
				// The range is read from chk after the wait, and both values are taken before chk
				// is disposed.
				string ipRange = chk.ipRange.Value;
				string netName = chk.netName.Value;
				log(tag + " Got result. IPrange=\"" + ipRange + "\", netName=\"" + netName + "\"");

				chk.Dispose();
				chk=null;
				if(ipRange==null)
					throw new TimeoutException("IP range lookup returned no result.");

				/* 結果出力の文字列を作る */
				StringBuilder sb = new StringBuilder(1024); /* message string */
				sb.Append(" IP \"");
				sb.Append(ip);
				sb.Append("\" を含む IP範囲 は \"");
				sb.Append(ipRange);
				sb.Append("\" です。\r\n");
				sb.Append("Net名は、「");
				sb.Append(netName);
				sb.Append("」です。\r\n\r\n");

				int indx;
				NetInfo niExist;
				// Looks up the entry that getNarrowerRange returns for the address. An Allow or
				// BlackList entry adds a section to the message; any other attribute adds nothing.
				indx = _DSBL.IpRangeList.getNarrowerRange(ip, out niExist);
				if(indx != _DSBL.IpRangeList.NullIndex)
				{
					if(niExist.Attrib == NetAttrib.Allow)
					{
						sb.Append("このIP範囲は、許容リストに登録されています。\r\n\r\n");
						sb.Append("[Allowed] ");
						if(niExist.isSingle)
						{
							sb.Append(niExist.Ip0_string);
						}
						else
						{
							sb.Append(niExist.Ip0_string);
							sb.Append(" ～ ");
							sb.Append(niExist.Ip1_string);
							sb.Append("\r\n");
						}
						sb.Append("\r\n");
					}

					if(niExist.Attrib == NetAttrib.BlackList)
					{
						sb.Append("このIP範囲は、ブラックリストに登録されています。\r\n\r\n");
						sb.Append("[BLACKLISTED] ");
						if(niExist.isSingle)
						{
							sb.Append(niExist.Ip0_string);
						}
						else
						{
							sb.Append(niExist.Ip0_string);
							sb.Append(" ～ ");
							sb.Append(niExist.Ip1_string);
							sb.Append("\r\n");
						}
						sb.Append("\r\n");
					}
				}

				// The popup needs both _do_DLG and f3Popup, but the event below fires either way.
				if(_do_DLG)
				{
					if(f3Popup)
					{
						try
						{
							// The order range, net name, message matches the parameters of
							// DLG_getIpRange.
							object[] prms = new object[3];
							prms[0] = ipRange; 
							prms[1] = netName; 
							prms[2] = sb.ToString();
							_form1.BeginInvoke(new DLG_getIpRange(dlg_getIpRange), prms);
						}
						catch(Exception ex)
						{
							eLog(tag, ex);
						}
					}
				}
				/* IPRange,NetNameが取得できたら、イベント発生 */
				GetIpRangeEventArgs ev = new GetIpRangeEventArgs(true, ipRange, netName);
				OnGetIpRange(ev);
				/* end */
				log(tag + KjString.str_End);
			}
			catch(Exception ex)
			{
				log("Exception error on getting spam report:");
				log("\r\n" + ex.ToString());

				//■エラー時は IPRange, NetName を Unknown として通知する
				GetIpRangeEventArgs ev = new GetIpRangeEventArgs(false, "Unknown", "Unknown");
				OnGetIpRange(ev);

			}
		}

		private delegate void DLG_getIpRange(object ipRange, object netName, object mess);
		/// <summary>
		/// Shows the result in a non-modal Form3 placed 15 px from the main form's corner, with the
		/// browser buttons and file editing turned off.
		/// </summary>
		private void dlg_getIpRange(object ipRange, object netName, object mess)
		{
			try
			{
				string title = "IP Range: " + (string)ipRange + " NetName=" + (string)netName;
				Form3 f3 = new Form3(_form1.Left + 15, _form1.Top + 15,_form1, true, false);
				f3.setDispMode_browserButton(false, false);
				f3.set_textEditFile(false, null, null);
				f3.set_displayText(mess as string, title, false);
				f3.Show();
			}
			catch(Exception ex)
			{
				eLog("[dlg_getIpRange]", ex);
			}
		}
		#endregion

		#region イベント処理 event handling

		public delegate void GetIpRangeEventHandler(object sender, GetIpRangeEventArgs e);

		public event GetIpRangeEventHandler OnGetIpRangeEventHandler;
		/// <summary>
		/// Wrappers for adding and removing handlers on the public event.
		/// </summary>
		public void addEv_OnGetIpRange(GetIpRangeEventHandler hdr)
		{
			OnGetIpRangeEventHandler += hdr;
		}
		public void remEv_OnOnGetIpRange(GetIpRangeEventHandler hdr)
		{
			OnGetIpRangeEventHandler -= hdr;
		}
		/// <summary>
		/// Calls the handlers synchronously on the calling thread and does nothing when none are
		/// attached.
		/// </summary>
		protected void OnGetIpRange(GetIpRangeEventArgs e)
		{
			if (OnGetIpRangeEventHandler != null)
				OnGetIpRangeEventHandler(this,e);
		}
		#endregion
	}

	/// <summary>
	/// Read-only result of a range lookup. A false result means the lookup failed, and then range
	/// and name are either null or "Unknown".
	/// </summary>
	public class GetIpRangeEventArgs : EventArgs
	{
		protected bool	_result;
		protected string	_ipRange;
		protected string	_netName;

		public GetIpRangeEventArgs(bool result, string ipRange, string netName)
		{
			_result = result;
			_ipRange = ipRange;
			_netName = netName;
		}

		public bool result
		{
			get { return _result; }
		}

		public string ipRange
		{
			get { return _ipRange; }
		}

		public string netName
		{
			get { return _netName; }
		}
	}

}
