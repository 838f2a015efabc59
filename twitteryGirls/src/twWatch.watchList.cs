/*
 * The list behind the watch dialogs (stop, get now, change tab): one entry per #watch/#watch2
 * event in timeEv3, and the stop dialog's worker.
 */
using System;
using System.Threading;

using TorveNix;
using KjFormClassNs;

namespace twitteryGirls
{
public partial class twWatch
{
	/// <summary>
	/// Select-form items (display, packed value, comment) for each watch event. The packed value
	/// is { account long name, watched screen name, tab, account name shown, interval sec, event }.
	/// An item whose value contains priorityKey ("!" + screen name) is put first. Null when no
	/// watch is registered.
	/// </summary>
	private string[] stopWatchDialog_netaGet(string priorityKey, out int itemIndex)
	{
		itemIndex = 0;
		LongUtil dummy = null;
		StringUtil events = twGirlsForm.timeEv3.getInfo_Events_sync(ref dummy);
		if( events == null ) return null;
		System.Collections.Generic.List<string> items = new System.Collections.Generic.List<string>();
		string ev;
		while( (ev = events.getTop(true)) != null ){
			string rest;
			if( ev.StartsWith(twGirlsForm.Cmd_Watch2, StringComparison.Ordinal) ) rest = ev.Substring(twGirlsForm.Cmd_Watch2.Length);
			else if( ev.StartsWith(twGirlsForm.Cmd_Watch, StringComparison.Ordinal) ) rest = ev.Substring(twGirlsForm.Cmd_Watch.Length);
			else continue;
			int p = rest.IndexOf('☯');
			if( p < 0 ) continue;
			string my_scrname = rest.Substring(0, p);
			string target = rest.Substring(p + 1);
			if( target.StartsWith(AccountContainer.LatestIdKey_OTHTL, StringComparison.Ordinal) )
				target = target.Substring(AccountContainer.LatestIdKey_OTHTL.Length);
			AccountContainer ac = this._f1.MyAccounts.get_AccountContainer_alt(my_scrname);
			string lname = ac != null ? ac.LongName : my_scrname;
			string intv = twGirlsForm.timeEv3.getInterval(ev).ToString();
			string tab = this._f1.targetTab_get_pageIdStr(ev);
			TwWatchInfo.Mode mode = TwWatchInfo.getWatchMode_byEvent(ev);
			string val = KjString.yinyangPack(new string[] { lname, target, tab, "@" + target, intv, ev });
			string disp = ("@" + target).PadRight(20, ' ') + " " + TwWatchInfo.WatchModeStr(mode).PadRight(8, ' ')
				+ " by " + lname + "  (" + intv + "s, " + tab + ")";
			if( !string.IsNullOrEmpty(priorityKey) && ("!" + target).Equals(priorityKey, StringComparison.OrdinalIgnoreCase) ){
				items.InsertRange(0, new string[] { disp, val, "" });
			}else{
				items.AddRange(new string[] { disp, val, "" });
			}
		}
		if( items.Count < 1 ) return null;
		return items.ToArray();
	}

	/// <summary>
	/// Removes the chosen watches from timeEv3; those also registered in their account's start-up
	/// list are then offered for removal from it.
	/// </summary>
	private void stopWatchDialog_goPage2_th(object[] prms)
	{
		string Tag = "[stopWatchDialog_goPage2_th]";
		try{
		SelectOkEventArgs ev_prm = prms[0] as SelectOkEventArgs;
		KjString Brks = new KjString(ev_prm.selectedValue);
		StringUtil vals = Brks.split_byStr(ev_prm.Separator);
		if( vals == null || vals.Length < 1 ) return;
		System.Collections.Generic.List<string> startup = new System.Collections.Generic.List<string>();
		string v;
		while( (v = vals.getTop(true)) != null ){
			string[] r = KjString.yinyangUnpack( v );
			twGirlsForm.timeEv3.del_event_sync( r[5] );
			this.log( Tag + " removed " + r[5] );
			AccountContainer acont = this._f1.MyAccounts.get_AccountContainer_alt(r[0]);
			if( acont != null && acont.WatchList_Contains( r[1], TwWatchInfo.getWatchMode_byEvent(r[5]) ) ){
				startup.AddRange(new string[] { "@" + r[1] + " (" + r[0] + ")", v, "" });
			}
		}
		if( startup.Count > 0 )
			this._f1.execDlg_p1( new twGirlsForm.DLG_p1(this.stopStartupWatchDialog), startup.ToArray() );
		} catch(Exception ex) {
			this.eLog( Tag + ex.ToString() );
		}
	}
}
}
