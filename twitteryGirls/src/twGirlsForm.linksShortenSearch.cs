/*
 * Wires menu items, link labels and buttons of the main form to the code that does the work: the
 * tab manager, the filter, the data set, the shorteners and input dialogs. Slow work runs on
 * Threader threads, and results come back to the form through execDlg_p1 or execDlg_p2 before any
 * control is touched. Shortening, search and pickup each follow the same path: a dialog or
 * handler, then a worker thread, then a UI callback. The search keyword is kept in _search_keyw
 * and in the registry list "seatch.timeline". The Next and Prev commands reuse that keyword
 * without opening the dialog.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Collections.Generic;	//20130313

using System.Net;
using System.Net.Sockets;
using System.IO;


using System.Data;

using TorveNix;
using KjTcpIp;
using KjFormClassNs;
using oAuthTwit;
using KjUrlShortening;


namespace twitteryGirls
{
public partial class twGirlsForm : Form
{

private void Menu_scrnameFilteringCmn_move_clicked(object sender, System.EventArgs e)
{
	ScnFilter.moveTweetCommonByScrnameDialog();
}

private void Menu_keywFilteringCmn_filterOut_clicked(object sender, System.EventArgs e)
{
	ScnFilter.filterOutCommonByKeywordDialog();
}

private void Menu_keywFilteringCmn_move_clicked(object sender, System.EventArgs e)
{
	ScnFilter.moveTweetCommonByKeywordDialog();
}

/// <summary>
/// Gives other classes the form's shared toolTip1, so their controls can register tips on it.
/// </summary>
public System.Windows.Forms.ToolTip
	BaseTooltip {
		get{ return toolTip1; }
	}


public void urlLink_clicked(
	object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e
) {
bool			rc;
string			ep = "[urlLink_clicked]";
int				pageId;
string			url;
LinkLabel		ln;


  try{
	ln = sender as LinkLabel;
	// The LinkLabel's Tag holds the page id of the tab it belongs to. Any other sender makes this
	// line throw, and the catch only logs it.
	pageId = (int)ln.Tag;
	if(DebugNow){ log(ep +" pageId="+ pageId); }
	
	// The tab manager returns no URL when the selected row has none, and then nothing is opened.
	url = this.TwTabManager.get_UrlLink(pageId);
	if(string.IsNullOrEmpty(url)){
		return;
	}
	
	rc = Env.execWebApp(url);
	
	
  } catch(Exception ex){
	eLog(ep + ex.ToString());
  }
}

public void userDescriptionLink_clicked( object sender, System.EventArgs e ){
string			rc;
string			ep = "[userDescriptionLink_clicked]";
int				pageId;
string[]		twInfo;
KjString		ks;
LinkLabel		ln;

  try{
	ln = sender as LinkLabel;
	pageId = (int)ln.Tag;
	if(DebugNow){ log(ep +" pageId="+ pageId); }
	
	// The description shown comes from the selected row's twInfo[7] if it names a user, and
	// otherwise from twInfo[3].
	twInfo = this.TwTabManager.get_TwInfoSelected(pageId);
	if(twInfo != null){
		if(twInfo.Length >= 8){
			if(!string.IsNullOrEmpty(twInfo[7])){
				if(DebugNow){ log(ep +" twInfo[7]="+ twInfo[7]); }
				// Keeps the part before ':' and strips '@' at both ends. For example, "@alice: hi"
				// gives "alice".
				ks = new TorveNix.KjString(twInfo[7]);
				ks.useFormer(':');
				ks.Trim(null, new char[]{ '@' });
				if(!ks.NOZLS){
					Udesc.showDescription(ks.String, false);
					return;
				}
			}
		}
	}else{
		return;
	}
	
	
	// This fallback is also reached when twInfo has fewer than 8 entries or when [7] yields an
	// empty name.
	if(DebugNow){ log(ep +" twInfo[3]="+ twInfo[3]); }
	if(string.IsNullOrEmpty(twInfo[3])) return;
	
	Udesc.showDescription(twInfo[3], false);
	
	
  } catch(Exception ex){
	eLog(ep + ex.ToString());
  }
}

public void usersiteLink_clicked(
	object sender, System.EventArgs e
) {
bool				rc;
string				ep = "[usersiteLink_clicked]";
int				pageId;
string			url;
LinkLabel		ln;

  try{
	ln = sender as LinkLabel;
	pageId = (int)ln.Tag;
	if(DebugNow){ log(ep +" pageId="+ pageId); }
	
	url = this.TwTabManager.get_UsersiteLink(pageId);
	if(string.IsNullOrEmpty(url)) return;
	
	rc = Env.execWebApp(url);
	
  } catch(Exception ex){
	eLog(ep + ex.ToString());
  }
}

private void Menu_Timeline_Offline_clicked(object sender, System.EventArgs e)
{
  try{
	ToolStripMenuItem	mn = sender as ToolStripMenuItem;
	// The check mark means offline, so the online flag is always the opposite of Checked. This
	// handler flips the timeline reader, and the next one flips the search reader.
	if(mn.Checked){
		mn.Checked = false;
		this.read1_th_online = true;
	}else{
		mn.Checked = true;
		this.read1_th_online = false;
	}
  }catch (Exception ex) {
	if(DebugNow){ MessageBox.Show(this, ex.ToString()); }
  }
}
private void Menu_Search_Offline_clicked(object sender, System.EventArgs e)
{
  try{
	ToolStripMenuItem	mn = sender as ToolStripMenuItem;
	if(mn.Checked){
		mn.Checked = false;
		this.read2_th_online = true;
	}else{
		mn.Checked = true;
		this.read2_th_online = false;
	}
  }catch (Exception ex) {
	if(DebugNow){ MessageBox.Show(this, ex.ToString()); }
  }
}

	
/////////////// BOX-Urls /////////////////////

private void grBoxUrls_srtnUrlButton_clicked(object sender, System.EventArgs e)
{
string			ep =  "[grBoxUrls_srtnUrlButton_clicked]";
string			rc;
Googl			usL1;
Bitly			usL2;

  try{
	// Both shorteners start on their own threads and return right away. Their results arrive
	// later, through the two dlgth_ callbacks, in whatever order they finish.
	usL1 = new Googl(Env.WorkDir, this.PROXY, Log);
	rc = usL1.shorten_via_thread(grBoxUrls_origUrlTbox.Text, dlgth_urlShorteningResult);
	log(ep +" Googl shorten_via_thread() returned "+ rc);
	
	usL2 = new Bitly(Env.WorkDir, this.PROXY, Log);
	rc = usL2.shorten_via_thread(grBoxUrls_origUrlTbox.Text, dlgth_bitly_urlShorteningResult);
	log(ep +" Bitly shorten_via_thread() returned "+ rc);
	
	
  } catch(Exception ex){
	eLog(ep + ex.ToString());
  }
}


private bool dlgth_urlShorteningResult(object rslt)
{
  // Shortener threads must not touch controls, so the result is handed to the UI thread with
  // execDlg_p1. Returning true only tells the caller the callback ran.
  this.execDlg_p1(new DLG_p1(dlg_googl_showShortenUrl), rslt);
  return true;
}

private bool dlgth_bitly_urlShorteningResult(object rslt)
{
  this.execDlg_p1(new DLG_p1(dlg_bitly_showShortenUrl), rslt);
  return true;
}

private void dlg_googl_showShortenUrl(object rslt)
{
  try{
	string	url = rslt as string;
	// A null, empty or non-string result leaves both the result box and the draft unchanged.
	if(string.IsNullOrEmpty(url)) return;
	
	grBoxUrls_googlTbox.Text = url;
	
	// A result that starts with '(' is shown in the box but kept out of the draft. It is not used
	// as a URL.
	if(url[0] != '('){
		if(string.IsNullOrEmpty(writeTab_msgTbox.Text )) {
			writeTab_msgTbox.Text = " "+ url +" ";
		}else if(writeTab_msgTbox.Text.IndexOf("ttp://", StringComparison.OrdinalIgnoreCase) < 0){
			writeTab_msgTbox.AppendText(" "+ url);
		}else{
			writeTab_msgTbox_urlReplace(grBoxUrls_origUrlTbox.Text, url);
		}
	}
		
  } catch {
  }
}
private void dlg_bitly_showShortenUrl(object rslt) {
  try{
	string	url = rslt as string;
	if(string.IsNullOrEmpty(url)) return;
	
	grBoxUrls_bitlyTbox.Text = url;
	
	if(url[0] != '('){
		if(string.IsNullOrEmpty(writeTab_msgTbox.Text )) {
			writeTab_msgTbox.Text = " "+ url +" ";
		}else if(writeTab_msgTbox.Text.IndexOf("ttp://", StringComparison.OrdinalIgnoreCase) < 0){
			writeTab_msgTbox.AppendText(" "+ url);
		}else{
			writeTab_msgTbox_urlReplace(grBoxUrls_origUrlTbox.Text, url);
		}
	}
  } catch {
  }
}

/// <summary>
/// Replaces each whole-word match of url_orig in the draft with url_short, handling at most 64
/// matches. A match ending the text is cut there, and the loop stops.
/// </summary>
private void writeTab_msgTbox_urlReplace(string url_orig, string url_short)
{
  try{
	// The lock only keeps this block from overlapping another block that locks the same textbox.
	lock(writeTab_msgTbox){
	
	int p1 = 0;
	for(int i=0; i<64; i++){
		int p = writeTab_msgTbox.Text.IndexOf(url_orig, p1, StringComparison.OrdinalIgnoreCase);
		if(p < 0)  break;
		
		int s = p + url_orig.Length;
		if(s >= writeTab_msgTbox.Text.Length){
			writeTab_msgTbox.Text = writeTab_msgTbox.Text.Substring(0, p) + url_short;
			break;
		}
		
		char	ch = writeTab_msgTbox.Text[s];
		if(KjString.SpCrLfString.IndexOf(ch) >= 0){
			writeTab_msgTbox.Text = writeTab_msgTbox.Text.Substring(0, p) + url_short + writeTab_msgTbox.Text.Substring(s);
			p1 = 0;
		}else{
			p1 = s;
		}
		
	}
	
	  }
  }catch{
  }
}

private void button3_Click(object sender, EventArgs e)
{
KjString	ks;

  try{
	// Takes only the first line of the clipboard, cut at the first CR or LF after trimming.
	ks = KjFormClassNs.KjFormCls.getClipboard(null);
	ks.Trim(null, KjString.SpCrLfChars);
	if(ks.Divide("\r", null)){
		ks.useFormer();
	}
	if(ks.Divide("\n", null)){
		ks.useFormer();
	}
	// An empty clipboard, or text that is not a URL, clears the source box and gives it focus.
	if(ks.NOZLS){
		grBoxUrls_origUrlTbox_paste(null, false);
		grBoxUrls_origUrlTbox.Focus();
		return;
	}
	
	bool		f_ok = false;
	if(ks.StartsWith_igC("https://"))
		f_ok = true;
	else if(ks.StartsWith_igC("ttps://")){
		f_ok = true;
		ks.prepend("h");
	}else if(ks.StartsWith_igC("http://"))
		f_ok = true;
	else if(ks.StartsWith_igC("ttp://")){
		f_ok = true;
		ks.prepend("h");
	}else if(ks.StartsWith_igC("tp://")){
		f_ok = true;
		ks.prepend("ht");
	}else if(ks.StartsWith_igC("p://")){
		f_ok = true;
		ks.prepend("htt");
	}else if(ks.StartsWith_igC("://")){
		f_ok = true;
		ks.prepend("http");
	}
	
	if(!f_ok){
		grBoxUrls_origUrlTbox_paste(null, false);
		grBoxUrls_origUrlTbox.Focus();
		return;
	}
	
	grBoxUrls_origUrlTbox_paste(ks.String, false);
	// Shortening starts by clicking the shorten button, so the same handler runs as for a manual
	// click.
	this.grBoxUrls_srtnUrlButton.PerformClick();
	
	
  }catch{
  }
}

private void grBoxUrls_copyGooglButton_clicked(object sender, System.EventArgs e)
{
	try{
		string	url = grBoxUrls_googlTbox.Text;
		if(string.IsNullOrEmpty(url)){
			MessageBox.Show(this, "goo.gl短縮結果: 設定されていません");
			return;
		}
		
		if( url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
			url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
		){
			try{
				Clipboard.SetDataObject(url, true);
			}catch{
			}
			// The sound plays even if setting the clipboard failed, because that failure is
			// swallowed just above.
			Env.playWaveCopy();
		}
	
	}catch{
	}
}

private void grBoxUrls_copyBitlyButton_clicked(object sender, System.EventArgs e)
{
	try{
		string	url = grBoxUrls_bitlyTbox.Text;
		if(string.IsNullOrEmpty(url)){
			MessageBox.Show(this, "bit.ly短縮結果: 設定されていません");
			return;
		}
		
		if( url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
			url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
		){
			try{
				Clipboard.SetDataObject(url, true);
			}catch{
			}
			Env.playWaveCopy();
		}
	
	}catch{
	}
}

private void pictureBox2_Click(object sender, EventArgs e)
{
	try{
		this.TwitPic.showImageViewer();
	}catch{
	}
}


//////// search //////////

private void Menu_timelineMsg_SearchFirst(object sender, EventArgs e)
{
	searchMsgDialog();
}

private void searchMsgDialog()
{
KjInputForm		dlg;
StringUtil		sample;
StringUtil		h;


  try{
	dlg = new KjInputForm(
		this.Left+10, this.Top+10, 
		"Search", "Search (メッセージ検索)",
		Env
	);
	
	sample = new StringUtil();
	{
	// Keyword candidates are listed in this order: filter keywords, the last search keyword, then
	// the saved history, with blank entries as separators.
	ScnFilter.set_selectKeywordCandidate(-1, ref sample);
	sample.add("");
	if(!string.IsNullOrEmpty(this._search_keyw)) {
		sample.add(this._search_keyw);
		sample.add("");
	}
	}
	
	h = Env.Reg.getValues("seatch.timeline");
	if(h != null){
		sample.moveFrom(h);
	}
	sample.add("(検索する文字列)");
	
	dlg.set_selectList(1, ref sample, "Keyword: 検索する文字列");
	
	sample = new StringUtil();
	sample.add("Down: 下方向に検索");
	sample.add("Up: 上方向に検索");
	// The chosen text must start with "Up:" for searchMsg_th to search upward. Anything else
	// searches down.
	dlg.set_selectList(2, ref sample, "Direction: 検索方向", true);
	
	
	KjInputForm.InputEndEventHandler	eh = new KjInputForm.InputEndEventHandler(this.searchMsgDialogEv);
	dlg.addEv_OnInputEnd( eh );
	
	// Bit mask of required fields: 3 makes both field 1 and field 2 mandatory.
	dlg.Obligatory = 3;
	dlg.TopLevel = true;
	dlg.Show(this);
	
	
  } catch {
  }
}

private void searchMsgDialogEv( object s, InputEndEventArgs ev )
{
string			rc;
string			ep = "[searchMsgDialogEv]";


  try{
	this.log( ep +KjString.str_Enter );
	if(ev.result == false) return;
	
	// Searches started from the dialog pass false. The Next and Prev commands pass true to the
	// same worker.
	bool	refresh_tl = false;
	Threader	th = new Threader(
		this.searchMsg_th,
		ev,
		refresh_tl
	);
	th.go();
	
	this.log( ep +KjString.str_End );
  } catch {
  }
}

private void searchMsg_th(object[] prm)
{
string			rc;
string			ep = "[searchMsg_th]";
InputEndEventArgs	ev;
bool			refresh_tl;

bool			f_up;
string			sw;
const string	SWITCH_Updown = "Up:";

int				pageId;
int				foundRow;
int				ioKeyword,  ioDirection;
string			errCode;
string			pageId_str;

  try{
	this.log( ep +KjString.str_Enter);
	
	ev = prm[0] as InputEndEventArgs;
	refresh_tl = (bool)prm[1];
	
	this._search_keyw = ev.Select1;
	f_up = false;
	// The comparison is ordinal, so only the exact "Up:" prefix selects upward search.
	if(ev.Select2.StartsWith(SWITCH_Updown, StringComparison.Ordinal)){
		f_up = true;
	}
	
	rc = this.twDataSet.searchMessage(
		ev.Select1, 
		refresh_tl,
		
		out pageId, out foundRow, f_up,

		out ioKeyword, out ioDirection, out pageId_str
	);
	
	
	if(rc.StartsWith(KjString.OK_PREFIX, StringComparison.Ordinal)){
		// Only a successful keyword is stored. The history holds at most 64 entries.
		Env.Reg.setAppend("seatch.timeline", ev.Select1, true, 64);
		
		this.log( ep +KjString.str_End);
		return;
	}
	
	// "TAB:" means no tab was selected. "NotFound:" reports the row the search started from and
	// the direction.
	if(rc.StartsWith(KjString.NG_PREFIX + "TAB:", StringComparison.Ordinal)){
		PopupMessage.execBy_DLG(this, "!検索するタブが選択されていません", 30, PopupMessage.DispMode.Default, Env);
		return;
	}
	
	if(rc.StartsWith(KjString.NG_PREFIX + "NotFound:", StringComparison.Ordinal)){
		string	direction = "下" ;
		if(f_up) direction = "上";
		
		PopupMessage.execBy_DLG(
			this, 
				"行位置 "+ foundRow +" より"+ direction +"に「"+ ev.Select1 +"」を含むメッセージはありません",
			8,
			PopupMessage.DispMode.Default,
			Env
		);
		return;
	}
	
	
	this.log( ep +KjString.str_End);
  } catch(Exception ex){
	eLog(ep + ex.ToString());
  }
}

/// <summary>
/// Picks the keyword for Next and Prev. It tries the last search, then the clipboard's first line
/// cut to 32 characters and trimmed, then the top of the history. It returns null if all fail or on
/// error.
/// </summary>
private string searchKeyw_prev()
{
KjString		clp;
StringUtil		h;

  try{
	if(!string.IsNullOrEmpty(this._search_keyw)) return this._search_keyw;
	
	clp = KjFormCls.getClipboard(null);
	clp.useFormer('\r');
	clp.useFormer('\n');
	if(clp.Length > 32){
		clp.substring(0, 32, true);
	}
	clp.Trim(null, KjString.SpCrLfChars);
	
	if(clp.not_NOZLS){
		return clp.String;
	}
	
	h = Env.Reg.getValues("seatch.timeline");
	if(h != null){
		return h.getTop(true);
	}
	
	
	return null;
  } catch {
	return null;
  }
}

private void Menu_timelineMsg_SearchNext(object sender, EventArgs e)
{
string		keyw;

  try{
	keyw = this.searchKeyw_prev();
	// With no keyword from any source, the full dialog opens instead.
	if(string.IsNullOrEmpty(keyw)){
		this.searchMsgDialog();
		return;
	}
	
	InputEndEventArgs	ev = new InputEndEventArgs(
		true,
		keyw,
		"Down:",
		null
	);
	
	Threader	th = new Threader(
		this.searchMsg_th,
		ev,
		true
	);
	th.go();
	
  } catch {
  }
}

private void Menu_timelineMsg_SearchPrev(object sender, EventArgs e)
{
string		keyw;

  try{
	keyw = this.searchKeyw_prev();
	if(string.IsNullOrEmpty(keyw)){
		this.searchMsgDialog();
		return;
	}
	
	InputEndEventArgs	ev = new InputEndEventArgs(
		true,
		keyw,
		"Up:",
		null
	);
	
	Threader	th = new Threader(
		this.searchMsg_th,
		ev,
		true
	);
	th.go();
	
  } catch {
  }
}

private void Menu_TweetTab_Extract_byScreenName_clicked(object sender, EventArgs e)
{
  try{
	// Works on the selected tab's current row, with no name given. Page ids below 1 mean no usable
	// tab.
	int pageId = this.TwTabManager.get_pageId_selectedTab();
	if(pageId < 1) return;
	nameLink_clicked(pageId, null);
	
  } catch {
  }
}

public void nameLink_clicked(object sender, System.EventArgs e)
{
  try{
	LinkLabel	ln = sender as LinkLabel;
	int pageId = (int)ln.Tag;
	nameLink_clicked(pageId, null);
	
  } catch {
  }
}

/// <summary>
/// Gathers one user's posts into a pickup tab on a background thread. A usable scr_name argument
/// wins over the selected row's name in twInfo[3].
/// </summary>
public void nameLink_clicked(int pageId, string scr_name)
{
string		rc;
string		ep = "[nameLink_clicked]";
char[]		trm;
string[]		twInfo;
Threader		th;

  try{
	if(DebugNow) {
		ep += "[pageId="+ pageId + "]";
		this.log(ep +KjString.str_Enter +", scr_name=" +scr_name);
	}
	
	if(!string.IsNullOrEmpty(scr_name)){
		trm = new char[]{
			' ','\t','\u3000','\u00A0',
			'\r','\n','#','@',':','"','\'','(',')'
		};
		scr_name = scr_name.Trim(trm);
		// Trimmed names shorter than 3 characters are dropped. For example, "@bob:" gives "bob",
		// which is kept, but "@jo" gives "jo", which falls back to the row's name.
		if(scr_name.Length < 3) scr_name = null;
	}
	if(string.IsNullOrEmpty(scr_name)){
		twInfo = this.TwTabManager.get_TwInfoSelected(pageId);
		if(twInfo != null) { 
			scr_name = twInfo[3]; 
		}
	}
	if(pageId < 1 || string.IsNullOrEmpty(scr_name)){
		eLog(ep +" param error");
		return;
	}
	
	th = new Threader(
		this.pickupTweets_by_scrname_th,
		pageId,
		scr_name
	);
	// Runs the pickup at a priority lowered by one step.
	th.priority = -1;
	th.go();
	
	if(DebugNow){ this.log(ep +KjString.str_End); }
  } catch(Exception ex){
	eLog(ep + ex.ToString());
  }
}

private void pickupTweets_by_scrname_th(object[] prm)
{
string		rc;
string		ep = "[pickupTweets_by_scrname_th]";

int			orgPageId;
int			pageId;
string		scr_name;
string		nm;
bool		f_newtab;

string[]		twInfo;

DataSet		dsXX;
int			nextNum;

string			tabLabel;
string			pageId_str;
string			watchParams;

  try{
	orgPageId = (int)prm[0];
	scr_name = prm[1] as string;
	
	if(DebugNow) {
		ep += "[pageId=" + orgPageId + "][" +scr_name +"]";
		this.log(ep +KjString.str_Enter);
	}

	pageId = this.pickupTweets_scrName(scr_name, out nm);
	if(DebugNow){ this.log(ep +" pickupTweets_scrName() returned "+ pageId); }
	
	// A null result means the user is not watched yet. In that case, unless the name is one of the
	// user's own accounts, the watch dialog is offered on the UI thread.
	watchParams = this.watchScrNames_get(scr_name, false);
	
	if(watchParams == null){
		if(this.MyAccounts.isMyScrname(scr_name)){
			log(ep +" 自分のscr_name: "+ scr_name);
		}else{
			this.execDlg_p2( new DLG_p2(this.dlg_addWatchDialog), scr_name, null);
		}
	}
	
	// nm is the pageId_str returned by pickupTweets_scrName. The tab is focused with it after the
	// offer is queued.
	this.execDlg_p1( new DLG_p1(this.dlg_focusTabpage), nm); 
	
	if(DebugNow){ this.log(ep +KjString.str_End); }
  } catch(Exception ex){
	eLog(ep + ex.ToString());
  }
}

private int pickupTweets_scrName(string scr_name, out string pageId_str)
{
string		rc;
string		ep = "[pickupTweets_scrName]";

DataSet		dsXX;
int			nextNum;

string			tabLabel;
int				xId;
bool			newtab;

  pageId_str = null;
  try{
	if(DebugNow) {
		ep += "[scr_name=" + scr_name + "]";
		this.log(ep +KjString.str_Enter);
	}

	if(string.IsNullOrEmpty(scr_name)) return -1;
	
	nextNum = 0;
	// Copies every row whose scr_name equals the name into a separate data set, dsXX. An NG result
	// means no rows matched, and no tab is made.
	rc = twDataSet.collectRows_ifEquals("scr_name", new string[]{ scr_name}, true, out dsXX, out nextNum);
	if(DebugNow) {
		this.log(ep +" collectRows_ifEquals() returned "+ rc +", nextNum="+ nextNum);
	}
	if(rc.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)){
		PopupMessage.execBy_DLG(this, "「@"+scr_name+"」に該当するtweetはありません", 10, PopupMessage.DispMode.Default, Env);
		return -1;
	}
	
	// form target tab //
	tabLabel = "#pickup:"+ scr_name;
	// The tab is registered under "#pickup:" plus the name, so every pickup of the same user
	// reuses one tab.
	targetTab_reg( tabLabel, "@"+ scr_name);
	
	xId = targetTab_get(tabLabel, out pageId_str, out newtab);
	if(DebugNow) {
		this.log(ep +" pageId="+ xId +" pageId_str="+ pageId_str +", newtab="+ newtab);
	}
	
	// merge rows //
	dGridView_unBind(xId);
	
	// The grid is unbound while the rows merge into the tab's table, then bound again to show the
	// result. If the merge fails, the grid is bound again before the method returns.
	rc = twDataSet.merge_dataSet(xId, dsXX);
	if(DebugNow){ this.log(ep +" merge_dataSet() returned "+ rc +" for pageId="+ xId); }
	if(rc.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)){
		PopupMessage.execBy_DLG(this, " Data Merge Error\r\n"+ rc, 10, PopupMessage.DispMode.Default, Env);
		dGridView_Bind(xId, "(PickUp)");
		return -1;
	}
	
	// bind //
	dGridView_Bind(xId, "(PickUp)");
	
	
	try{
		// dsXX is only a temporary carrier, so it is released once the merge is done.
		dsXX.Dispose();
	}catch{
	}
	
	
	this.log(ep +KjString.str_End);
	return xId;
  } catch(Exception ex){
	eLog(ep + ex.ToString());
	return -1;
  }
}

private void dlg_addWatchDialog(object o_scr_name, object _p2)
{
string			rc;
string			ep = "[dlg_addWatchDialog]";

string			scr_name;

KjInputForm		dlg;

StringUtil		sample;
StringUtil		h;
string			str;
int				sampleStep;

char[]			trmChars;


  try{
	log(ep +KjString.str_Enter);
	
	scr_name = o_scr_name as string;
	// The passed name is given a leading '@' if it lacks one, and it becomes the first candidate.
	if(string.IsNullOrEmpty(scr_name))
		scr_name = null;
	else if(scr_name[0] != '@')
		scr_name = "@"+ scr_name;
	
	dlg = new KjInputForm(
		this.Left + 10, this.Top + 10,
		
		"Watch追加 (follow無しでツイートまたはタイムラインを参照します)",
		"Add Watch - Read user's tweet (without follow) or user's timeline.",
		Env
	);
	
	sample = new StringUtil();
	if(scr_name != null)		sample.add(scr_name);
	
	str = ScnFilter.getScreenName_grBox1MsgboxSelectedText();
	if(str != null) sample.add(str);
	str = ScnFilter.getScreenName_fromString(null);
	if(str != null) sample.add(str);
	str = ScnFilter.getScreenName_fromClipboard(null);
	if(str != null) sample.add(str);
	// sample-3 //
	sample.add("");
	// Marks how long the list was before stopped watches are added, so a separator follows them
	// only if any were added.
	sampleStep = sample.Length;
	
	// sample-4 //
	h = this.Env.Reg.getValues("watch.screenName.stop");
	if(h != null  && h.Length >= 1){
		trmChars = new char[]{
			' ','\t','\u3000','\u00A0',
			'\r','\n','@',':','(',')'
		};
		while(h != null){
			str = h.getTop(true);
			if(str == null) break;
			str = str.Trim(trmChars);
			
			// Stopped watch names kept in the registry are trimmed, and only those of 4 or more
			// characters are offered, each with '@' added.
			if(str.Length >= 4) sample.add_nM("@" + str);
		}
		if(sampleStep < sample.Length) sample.add("");
	}
	
	// sample-5 //
	if(ScnFilter.collectScreenNames(-1, 64, true, ref sample) > 0){
		sample.add("");
	}
	
accountSettings.addSampleUsers(ref sample);

	
	dlg.set_selectList(1, ref sample, "ScreenName: WatchするScreenName (例: @XXXX )");
	this.ScnFilter.setScrnameParamSettings(ref dlg);
	
	sample = new StringUtil();
	if(scr_name != null)		sample.add(scr_name);
	sample.add("");
	sample.add(TwTabMngr.str_Timeline);
	
	h = targetTab_info(CTN_flags.Extract|CTN_flags.Sample|CTN_flags.Search|CTN_flags.Timeline);
	if(h != null){
		// Tab choices leave out any existing tab whose label contains "Search", compared without
		// regard to case.
		h.deleteALL_if("Search", StringUtil.cmpMode.Contains_igC);
		if(sample.moveFrom(h) > 0) sample.add("");
	}
	
	this.ScnFilter.set_selectKeywordCandidate(-1, ref sample);
	
	sample.add("tmp");
	sample.add(System.Net.Dns.GetHostName());
	
	sample.add("非実在青少年");
	sample.add("脱税総理");
	
	dlg.set_selectList(2, ref sample, "Tab: 表示先");
	// The tab name is trimmed, passed through filename character conversion mode 2 and capped at
	// 32 characters, since it may become part of a file-mode page id.
	dlg.P_TrimChars[2] = KjString.SpCrLfString;
	dlg.P_FilenameCharConv[2] = 2;
	dlg.P_MaxLength[2] = 32;
	
	// The interval field accepts values from 60 to 300.
	twAccessInterval.get_inputSelector(dlg, 3, "Interval: 自動更新間隔", 60, 300);
	
	dlg.set_checkBox1("FileMode: ファイル出力モード (タブには表示しない)");
	
	
	KjInputForm.InputEndEventHandler	eh = new KjInputForm.InputEndEventHandler(this.addWatchDialogEv);
	dlg.addEv_OnInputEnd( eh );
	
	// Fields 1, 2 and 3 (the screen name, tab and interval) are all required.
	dlg.Obligatory = 1 | 2 | 4;
	dlg.TopLevel = true;
	
	dlg.FormWidth = 750;
	
	dlg.Show(this);
	
	log(ep +KjString.str_End);
  } catch(Exception ex){
	eLog(ep + ex.ToString());
  }
}
private void addWatchDialogEv( object s, InputEndEventArgs ev )
{
	try{
		if(ev.result == false) return;
	
		Threader	th1 = new Threader(
			this.addWatchDialog_goPage2_th,
			ev
		);
		th1.priority = -1;
		th1.go();
		
	}catch{
	}
}
private void addWatchDialog_goPage2_th(object[] prms)
{
	try{
		// The second page opens on the UI thread after a 100 ms pause, with the whole prms array
		// passed as its first argument.
		Thread.Sleep(100);
		this.execDlg_p2( new DLG_p2(dlg_addWatchDialogPage2), prms, null);
	
	}catch{
	}
}

/// <summary>
/// Builds the page id string used for a tab and reports through filemodeId whether it is in file
/// mode (1 or 2) or not (0). File-mode forms are rebuilt as a prefix, "✪", a number, ":" and a
/// name.
/// </summary>
private string normalize_pageIdstr(
	string		src,
	
	bool		filemode_order,
	out int		filemodeId
) {
int			n, m;
string		s;
string		h;
string		re;


	filemodeId = 0;
  try{
	filemodeId = fileMode_getId(src);
	if(filemodeId == 1){
		fileMode_getParams(src, out n, out s);
		re = fileMode_IdPrefix1 + "✪" + n +":"+ s;
		return re;
	}
	
	if(filemodeId == 2){
		fileMode_getParams(src, out m, out s);
		h = fileMode_getMidname(src);
		re = fileMode_IdPrefix2 + "✪" + m +":"+ h;
		return re;
	}
	
	
	// A plain name becomes mode 2 only when file mode is asked for. For example, "tmp" becomes
	// fileMode_IdPrefix2 + "✪0:" + the converted "tmp". Otherwise src is returned unchanged with
	// filemodeId 0.
	if(filemode_order){
		filemodeId = 2;
		re = fileMode_IdPrefix2 + "✪0:" + KjString.FilenameCharsConvert(src, 2);
		return re;
	}
	
	
	re = src;
  }catch{
	// Any failure while parsing also falls back to src unchanged with mode 0.
	filemodeId = 0;
	re = src;
  }
	return re;
}

} // [end] twitteryGirls /////
} // [end] *namespace 
