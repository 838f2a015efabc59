/*
 * Turns command strings and selected posts into scheduled events and retweet or favorite actions
 * for the main form. The add_ methods build an event key from a command prefix, the account and a
 * target. They optionally bind that key to a tab through targetTab_reg, then register it on one of
 * the timers timeEv, timeEv2, timeEv3 or timeEv4. watchScrNames maps each watched screen name to
 * its event key under a lock, so re-adding a watch replaces the older timer event. The grBox1
 * handlers copy a selected post into the grBox2 panel, and the grBox2 handlers send the retweet to
 * a worker thread, either with one account or through a sub-account dialog. Small helpers split
 * "@name:" prefixes, build status links, parse file-mode tab ids and pull error text from a reply.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
//
using KjTcpIp;
using KjFormClassNs;
using TorveNix;
using AntiAdAmz;

namespace twitteryGirls
{
/// <summary>
/// twitteryGirls
/// </summary>
public partial class twGirlsForm : Form
{
	/// <summary>
	/// RT情報を切り離す。
	/// </summary>
	/// <param name="str"></param>
	/// <returns></returns>
	private string[] divideRetweetLine(string str)
	{
		// Splits a line into three parts: the leading '>' and space characters, the @name token,
		// and the rest trimmed. For example, "> @abc: hello" gives i=2, k=6 (the ':') and l=8, so
		// the result is "> ", "@abc" and "hello". Null input or a line with nothing after the
		// separators throws and returns null through the catch.
		try{
			int i=-1;
			for(int j=0;j<str.Length;j++){
				if(str[j]!='>' && str[j]!=' '){
					i=j;
					break;
				}
			}
			if(i<0){
				return null;
			}
			// The first character that is neither '>' nor a space must be '@', or the line is not
			// treated as a retweet line.
			if(str[i]!='@'){
				return null;
			}
			int k=-1;
			// The name ends at the first space, ':' or ideographic space U+3000. A name with no
			// separator after it returns null.
			for(int j=i;j<str.Length;j++){
				if(str[j]==' ' || str[j]==':' || str[j]==0x3000){
					k=j;
					break;
				}
			}
			if(k<0){
				return null;
			}
			// When only separators follow the name, l stays -1, so Substring(-1) throws and the
			// catch returns null.
			int l=-1;
			for(int j=k;j<str.Length;j++){
				if(str[j]!=' ' && str[j]!=':' && str[j]!=0x3000){
					l=j;
					break;
				}
			}
			string[] strs=new string[3];
			strs[0]=str.Substring(0,i);
			strs[1]=str.Substring(i,k-i).Trim(':');
			strs[2]=str.Substring(l).Trim(KjString.SpCrLfChars);
			return strs;
		}catch {
			return null;
		}
	} // end of divideRetweetLine

	/// <summary>
	/// ＠で始まる文字列を、StatusIDなどに変換する。
	/// </summary>
	/// <param name="atmarkedName"></param>
	/// <returns></returns>
	private string get_replySourceLink(string atmarkedName)
	{
		try{
			if(string.IsNullOrEmpty(atmarkedName)) return null;
			string link=null;
			KjString kjs=new KjString(atmarkedName);
			if(!kjs.Divide(":","")) return null;
			if(string.IsNullOrEmpty(kjs.DivFormer)) return null;
			if(string.IsNullOrEmpty(kjs.DivLatter)){
				link="http://twitter.com/"+kjs.DivFormer.Substring(1)+"/";
			}else{
				link="http://twitter.com/"+kjs.DivFormer.Substring(1)+"/status/"+ kjs.DivLatter;
			}
			return link;
		}catch {
			return null;
		}
	} // end of get_replySourceLink

	/// <summary>
	/// リンクを作る。
	/// </summary>
	/// <param name="vals7_str"></param>
	/// <returns></returns>
	private string get_retweetSourceLink(string vals7_str)
	{
		// Unlike get_replySourceLink, this strips only leading '@' characters and trims spaces
		// from the id. It always builds a status link, so "@abc: 456" gives ".../abc/status/456".
		string rt="[get_retweetSourceLink]";
		try{
			if(string.IsNullOrEmpty(vals7_str)) return null;
			log(rt+" retweet Info: "+vals7_str);
			KjString kjs=new KjString(vals7_str);
			if(!kjs.Divide(":","")) return null;
			string atmark=kjs.DivFormer.TrimStart('@');
			string statusId=kjs.DivLatter.Trim(KjString.SpChars);
			string link="http://twitter.com/"+atmark+"/status/"+ statusId;
			return link;
		}catch {
			return null;
		}
	} // end of get_retweetSourceLink

	/// <summary>
	/// Reads the event key stored for a screen name and can remove it in the same locked section,
	/// so no other thread can change the entry between the read and the removal. Returns null when
	/// the name is absent, when the value is not a string, or on any error.
	/// </summary>
	private string watchScrNames_get(string scr_name,bool remove)
	{
		try{
			string ret;
			// Enter comes before the inner try, so the finally calls Exit only when the lock is
			// actually held.
			System.Threading.Monitor.Enter(watchScrNames.SyncRoot); //LOCK
			try{
				if(!watchScrNames.Contains(scr_name)){
					return null;
				}
				ret=watchScrNames[scr_name] as string;
				if(remove){
					watchScrNames.Remove(scr_name);
				}
				return ret;
			}finally{
				System.Threading.Monitor.Exit(watchScrNames.SyncRoot);
			}
		}catch{
			return null;
		}
	} // end of watchScrNames_get

	/// <summary>
	/// Overwrites any key already stored for the name, so one screen name keeps only its latest
	/// watch event. Errors are ignored.
	/// </summary>
	private void watchScrNames_add(string scr_name,string event_key)
	{
		try{
			System.Threading.Monitor.Enter(watchScrNames.SyncRoot); //LOCK
			try{
				watchScrNames[scr_name]=event_key;
			}finally{
				System.Threading.Monitor.Exit(watchScrNames.SyncRoot);
			}
		}catch{
		}
	} // end of watchScrNames_add

	/// <summary>
	/// Returns 1 or 2 by which prefix the page id starts with, using ordinal comparison. Returns 0
	/// for other ids and for null, because null throws and the catch returns 0.
	/// </summary>
	public static int fileMode_getId(string pageId_str)
	{
		try{
			if(pageId_str.StartsWith(fileMode_IdPrefix1,System.StringComparison.Ordinal)) return 1;
			if(pageId_str.StartsWith(fileMode_IdPrefix2,System.StringComparison.Ordinal)) return 2;
			return 0;
		}catch{
			return 0;
		}
	}

	/// <summary>
	/// Mode 1 uses the text after the prefix as the full path. Mode 2 maps it to
	/// TwitDir\fileMode\&lt;converted name&gt;.txt. A leading "✪" marks an options block: its
	/// number goes into options, and the text after the ':' becomes the argument. On any failure
	/// the method returns 0, with file_fullpath null.
	/// </summary>
	public int fileMode_getParams(string pageId_str,out int options,out string file_fullpath)
	{
		file_fullpath=null;
		options=0;
		try{
			int m_mode=fileMode_getId(pageId_str);
			if(m_mode<=0) return 0;
			string m_args=null;
			if(m_mode==1) m_args=pageId_str.Substring(fileMode_IdPrefix1.Length);
			if(m_mode==2) m_args=pageId_str.Substring(fileMode_IdPrefix2.Length);
			if(string.IsNullOrEmpty(m_args)) return 0;
			if(m_args.StartsWith("✪",System.StringComparison.Ordinal)){
				m_args=m_args.Substring(1);
				KjString.convToInteger32(m_args,ref options);
				KjString kjs=new KjString(m_args);
				kjs.useLatter(':');
				// If nothing follows the ':', the method returns 0 while options already holds the
				// parsed number.
				if(kjs.NOZLS) return 0;
				m_args=kjs.String;
			}
			if(m_mode==1) file_fullpath=m_args;
			if(m_mode==2) file_fullpath=TwitDir+@"\fileMode\"+KjString.FilenameCharsConvert(m_args,2)+".txt";
			return m_mode;
		}catch{
			return 0;
		}
	}

	/// <param name="pageId_str"></param>
	/// <returns></returns>
	public string fileMode_getMidname(string pageId_str)
	{
		// Returns the second element of KjFile.get_fInfStrings for file-mode page ids, and null
		// for other ids, for an empty element or on error.
		try{
			int m_mode=fileMode_getId(pageId_str);
			if(m_mode<=0) return null;
			string[] fInfStrs=KjFile.get_fInfStrings(pageId_str);
			if(string.IsNullOrEmpty(fInfStrs[1])) return null;
			return fInfStrs[1];
		}catch{
			return null;
		}
	}

	public bool fileMode_NoTimestamp(int options)
	{
		// Bit 1 of options. With options=3, both this and fileMode_RemoveURL return true.
		if((options&1)==1) return true;
		return false;
	}

	public bool fileMode_RemoveURL(int options)
	{
		if((options&2)==2) return true;
		return false;
	}

	/// <summary>
	/// The key is Cmd_Favorites plus the account, plus "☯" and the target when one is given, so
	/// each account and target pair gets its own event. The result is OK_PREFIX, or NGEX_PREFIX
	/// followed by the exception text.
	/// </summary>
	public string add_favorites(string my_scrname,string tg_scrname,string pageId_str)
	{
		string rt="[add_favorites]";

		try{
		string event_key=Cmd_Favorites+my_scrname;
		if(!string.IsNullOrEmpty(tg_scrname)){
			event_key+="☯"+tg_scrname;
		}

		log(rt+" event_key="+event_key);
		// The loop always breaks after one pass, so it acts as an if on a non-empty page id.
		while(!string.IsNullOrEmpty(pageId_str)){
			targetTab_reg(event_key,pageId_str);
			log(rt+" targetTab登録 event_key="+event_key+" pageId_str="+pageId_str);
			break;
		}
		// 7*24*3600 is 604800, the same interval argument that add_watch fills with seconds, so
		// this event runs once a week on timeEv4.
		timeEv4.regEvent_sync(event_key,0,7*24*3600);
		return KjString.OK_PREFIX;
		}catch(Exception e){
			return KjString.NGEX_PREFIX+e.ToString();
		}
	} // end of add_favorites

	/// <summary>
	/// DM-ALLイベントを登録する。
	/// </summary>
	/// <param name="my_scrname"></param>
	/// <returns></returns>
	public string add_DM_ALL(string my_scrname,string pageId_str)
	{
		string rt="[add_DM_ALL]";
		try{
		// Same shape as add_favorites, but the key carries no target and the event goes on timeEv
		// instead of timeEv4.
		string event_key=Cmd_DMALL+my_scrname;
		log(rt+" event_key="+event_key);
		while(!string.IsNullOrEmpty(pageId_str)){
			targetTab_reg(event_key,pageId_str);
			log(rt+" targetTab登録 event_key="+event_key+" pageId_str="+pageId_str);
			break;
		}
		timeEv.regEvent_sync(event_key,0,7*24*3600);
		return KjString.OK_PREFIX;
		}catch(Exception e){
			return KjString.NGEX_PREFIX+e.ToString();
		}
	} // end of add_DM_ALL

	/// <summary>
	/// 自分に対する、全員の、返信の記録を取る。
	/// </summary>
	/// <param name="my_scrname"></param>
	/// <returns></returns>
	public string add_Mentions_ALL(string my_scrname,string pageId_str)
	{
		string rt="[add_Mentions_ALL]";
		try{
		// Same as add_DM_ALL, with the Cmd_MentionsALL prefix.
		string event_key=Cmd_MentionsALL+my_scrname;
		log(rt+" event_key="+event_key);
		while(!string.IsNullOrEmpty(pageId_str)){
			targetTab_reg(event_key,pageId_str);
			log(rt+" targetTab登録 event_key="+event_key+" pageId_str="+pageId_str);
			break;
		}
		timeEv.regEvent_sync(event_key,0,7*24*3600);
		return KjString.OK_PREFIX;
		}catch(Exception e){
			return KjString.NGEX_PREFIX+e.ToString();
		}
	} // end of add_Mentions_ALL

	/// <summary>
	/// コマンド from cmdFile
	///   or from grBox1_watch
	/// </summary>
	/// <param name="cmd"></param>
	/// <param name="my_scrname"></param>
	/// <returns></returns>
	public string add_watch(string cmd,string my_scrname)
	{
		string rt="[add_watch]";
		try{
			if(DebugNow) log(rt+KjString.str_Enter+", cmd="+cmd);
			// Trims spaces, CR/LF and LRM characters so that command-file lines compare cleanly.
			cmd=cmd.Trim(KjString.SpCrLfLrmChars);
			if(!TwWatchInfo.isWatchEvent(cmd)){
				return KjString.NG_PREFIX+" ? "+cmd;
			}

			// Parameters come from the text after the command's ':' and are read
			// case-insensitively by name.
			TripleStr msgs=get_commandParams(cmd);
			KjString kjs=new KjString(msgs.get2ndString_igC("scr_name"));
			kjs.useLatter('@');
			kjs.Trim(null,KjString.SpChars);

			if(kjs.NOZLS){
				return KjString.NG_PREFIX+" No scr_name= in "+cmd;
			}

			// A scr_name that starts with the OTH_TL or WATCH2 key has that prefix removed and
			// picks the default mode. A plain name stays f_Error until the mode parameter or the
			// fallback sets it.
			TwWatchInfo.Mode watch_mode1=TwWatchInfo.Mode.f_Error; //init as undefined
			if(kjs.StartsWith(AccountContainer.LatestIdKey_OTHTL)){
				kjs.substring(AccountContainer.LatestIdKey_OTHTL.Length,true);
				watch_mode1=TwWatchInfo.Mode.OTH_TL;
			}else if(kjs.StartsWith(AccountContainer.LatestIdKey_WATCH2)){
				kjs.substring(AccountContainer.LatestIdKey_WATCH2.Length,true);
				watch_mode1=TwWatchInfo.Mode.f_Public;
			}

			if(DebugNow) log(rt+" scrname="+kjs.String);
			// When the caller passes no account, the command's account= value is required.
			if(string.IsNullOrEmpty(my_scrname)){
				my_scrname=msgs.get2ndString_igC("account");
				if(string.IsNullOrEmpty(my_scrname)){
					return KjString.NG_PREFIX+" No account= in "+cmd;
				}
			}
			string sec=msgs.get2ndString_igC("interval");
			// The interval defaults to 180 and is raised to at least 20. For example, interval=5
			// becomes 20, and a missing value stays 180.
			long i64=180;
			if(!string.IsNullOrEmpty(sec)){
				int dummy=0;
				KjString.convToInteger(sec,0,true,ref dummy,ref i64);
			}
			if(i64<20) i64=20;

			string str1=msgs.get2ndString_igC("mode");
			// An explicit mode= wins. Otherwise the mode comes from the name prefix, and with
			// neither it is f_NoError.
			TwWatchInfo.Mode watch_mode2=TwWatchInfo.getWatchMode_byStr(str1);
			if(watch_mode2==TwWatchInfo.Mode.f_Error){
				watch_mode2=watch_mode1;
				if(watch_mode2==TwWatchInfo.Mode.f_Error){
					watch_mode2=TwWatchInfo.Mode.f_NoError;
				}
			}

			if(DebugNow) log($"{rt} watch_mode={watch_mode2}");

			string event_key=String.Empty;
			// OTH_TL keeps its prefix inside the key, so its events stay apart from plain watches
			// of the same name. f_Public uses the Cmd_Watch2 prefix.
			if(watch_mode2==TwWatchInfo.Mode.f_NoError){
				event_key=Cmd_Watch+my_scrname+"☯"+kjs.String;
			}else if(watch_mode2==TwWatchInfo.Mode.OTH_TL){
				event_key=Cmd_Watch+my_scrname+"☯"+AccountContainer.LatestIdKey_OTHTL+kjs.String;
			}else if(watch_mode2==TwWatchInfo.Mode.f_Public){
				event_key=Cmd_Watch2+my_scrname+"☯"+kjs.String;
			}

			if(DebugNow) showUserMessage_cft(null,rt+" event_key="+event_key+" i64="+i64.ToString()+" cmd="+cmd,true);

			// Outside OTH_TL, a screen name has at most one watch event across all accounts. The
			// older event is deleted from timeEv3 before the new one is registered.
			if(watch_mode2!=TwWatchInfo.Mode.OTH_TL){
				string old=watchScrNames_get(kjs.String,true);
				if(old!=null){
					timeEv3.del_event_sync(old);
					log(rt+" removed from watchScrNames, "+old);
				}
			}

			string pageId_str=msgs.get2ndString_igC("tab");
			while(!string.IsNullOrEmpty(pageId_str)){
				targetTab_reg(event_key,pageId_str);
				log(rt+" targetTab登録 event_key="+event_key+" pageId_str="+pageId_str);
				break;
			}

			// OTH_TL events are never stored in watchScrNames, so the replacement above does not
			// apply to them.
			if(watch_mode2!=TwWatchInfo.Mode.OTH_TL){
				watchScrNames_add(kjs.String,event_key);
			}
			timeEv3.regEvent_sync(event_key,0,i64);

			if(DebugNow) log(rt+KjString.str_End);
			return KjString.OK_PREFIX;
		}catch(Exception e){
			eLog(rt+e.ToString());
			return KjString.NGEX_PREFIX+e.ToString();
		}
	} // end of add_watch

	private void add_search_atStartup()
	{
		try{
		// Each line of search_atStartup.txt under TwitDir is passed to add_search until the list
		// is empty or getTop returns null. Results and errors are ignored.
		KjLog job_log=new KjLog(TwitDir+@"\search_atStartup.txt",false);
		StringUtil su=job_log.readFile_flags(KjLog.rMode.ignore_dat,0);
		if(su==null) return;
		string s1;
		while(su.Length>0){
			if((s1=su.getTop(true))==null) break;
			add_search(s1);
		}
		}catch{
		}
	} // end of add_search_atStartup

	private string add_search(string cmd)
	{
		string rt="[add_search]";
		try{
			if(DebugNow) log(rt+KjString.str_Enter+", cmd="+cmd);
			// The prefix check ignores case, unlike the ordinal checks used elsewhere.
			if(!cmd.StartsWith(Cmd_Search,System.StringComparison.OrdinalIgnoreCase)){
				return KjString.NG_PREFIX+" ? "+cmd;
			}

			TripleStr msgs=get_commandParams(cmd);
			string str=msgs.get2ndString_igC("mode");
			// A mode below 2, including a missing or zero mode, selects Cmd_Search. Mode 2 selects
			// Cmd_Search2 and mode 3 selects Cmd_Search3.
			int m_mode=0;
			if(!string.IsNullOrEmpty(str)){
				KjString.convToInteger32(str,ref m_mode);
			}

			KjString kjs=new KjString(msgs.get2ndString_igC("key"));
			kjs.Trim(null,KjString.SpChars);
			if(kjs.NOZLS){
				return KjString.NG_PREFIX+" No 'key' in "+cmd;
			}

			string sec=msgs.get2ndString_igC("interval");
			long i64=180;
			if(!string.IsNullOrEmpty(sec)){
				int dummy=0;
				KjString.convToInteger(sec,0,true,ref dummy,ref i64);
			}
			// Same interval rule as add_watch: 180 by default and never below 20.
			if(i64<20) i64=20;

			string event_key=null;
			if(m_mode<2){
				event_key=Cmd_Search+kjs;
			}else if(m_mode==2){
				event_key=Cmd_Search2+kjs;
			}else if(m_mode==3){
				event_key=Cmd_Search3+kjs;
			}

			log(rt+" event_key="+event_key+" i64="+i64);

			string pageId_str=msgs.get2ndString_igC("tab");
			if(!string.IsNullOrEmpty(pageId_str)){
				targetTab_reg(event_key,pageId_str);
				log(rt+" targetTab登録 pageId_str="+pageId_str);
			}
			timeEv2.regEvent_sync(event_key,0,i64);

			if(DebugNow) log(rt+KjString.str_End);
			return KjString.OK_PREFIX;
		}catch(Exception e){
			eLog(rt+e.ToString());
			return KjString.NG_PREFIX+e.ToString();
		}
	} // end of add_search

	/// <summary>
	/// Returns the name/value triples parsed from the text after the first ':', or null when there
	/// is no ':' or parsing fails.
	/// </summary>
	public TripleStr get_commandParams(string str)
	{
		try{
			TripleStr ret=null;
			KjString kjs=new KjString(str);
			if(!kjs.useLatter(':')) return null;
			ret=kjs.get_elementValue_bsEsc(false);
			return ret;
		}catch {
			return null;
		}
	} // end of get_commandParams

	public void grBox1_Fav_buttonClicked(object sender,EventArgs e)
	{
		string rt="[grBox1_Fav_buttonClicked]";
		try{
		if(DebugNow) log(rt+KjString.str_Enter);
		Button bu1=sender as Button;
		// Each button's Tag holds its tab's page id. A missing or non-int Tag throws and is logged
		// by the catch.
		int pageId=(int)bu1.Tag;
		if(DebugNow) log(rt+" pageId="+pageId);
		string[] twInfo=TwTabManager.get_TwInfoSelected(pageId);
		if(twInfo==null) return;

		// The label shows "@" + field 3 + ":" + field 1, and the text box shows field 4 of the
		// selected post.
		TwTabManager.set_grBox2Label1Text(pageId,"@"+twInfo[3]+":"+twInfo[1]);
		TextBox tbox=TwTabManager.get_grBox2_RtMsgTbox(pageId);
		if(tbox==null) return;
		tbox.Text=twInfo[4];
		ComboBox cBox=TwTabManager.get_grBox2_accountCombox(pageId);
		cBox.Items.Clear();
		// Accounts unpacked from field 5 are listed first, and the first one is preselected. Own
		// accounts, a blank entry and the sub-account selector follow.
		string[] yins=KjString.yinyangUnpack(twInfo[5]);
		if(yins!=null){
			for(int i=0;i<yins.Length;i++){
				if(i==0) cBox.Text=yins[i];
				cBox.Items.Add(yins[i]);
			}
		}
		MyAccounts.addToCombox(ref cBox,false);
		cBox.Items.Add("");
		cBox.Items.Add(selectorId_SubAccounts);

		// true marks this as a favorite. grBox1_RT_buttonClicked does the same steps but passes
		// false.
		TwTabManager.set_TwInfoRetweet(pageId,true,twInfo,0,1); // fav
		if(DebugNow) log(rt+KjString.str_End);
		}catch(Exception ex){
		string s=rt+ex.ToString();
		eLog(s);
		if(DebugNow){
		System.Windows.Forms.MessageBox.Show(this,s);
		}
		}
	}

	/// <summary>
	/// A write-only property that sets the caption of the grBox2 accept button.
	/// </summary>
	public string grBox2_AcceptButtonText
	{
		set {
			grBox2_goRT_button.Text=value;
		}
	}

	public void grBox1_RT_buttonClicked(object sender,EventArgs e)
	{
		string rt="[grBox1_RT_buttonClicked]";
		try{
		if(DebugNow) log(rt+KjString.str_Enter);
		Button bu1=sender as Button;
		int pageId=(int)bu1.Tag;
		if(DebugNow) log(rt+" pageId="+pageId);
		string[] twInfo=TwTabManager.get_TwInfoSelected(pageId); //=vals
		if(twInfo==null) return;

		TwTabManager.set_grBox2Label1Text(pageId,"@"+twInfo[3]+":"+twInfo[1]);
		TextBox tbox=TwTabManager.get_grBox2_RtMsgTbox(pageId);
		if(tbox==null) return;
		tbox.Text=twInfo[4];
		ComboBox cBox=TwTabManager.get_grBox2_accountCombox(pageId);
		cBox.Items.Clear();
		string[] yins=KjString.yinyangUnpack(twInfo[5]);
		if(yins!=null){
			for(int i=0;i<yins.Length;i++){
				if(i==0) cBox.Text=yins[i];
				cBox.Items.Add(yins[i]);
			}
		}
		MyAccounts.addToCombox(ref cBox,false);
		cBox.Items.Add("");
		cBox.Items.Add(selectorId_SubAccounts);

		TwTabManager.set_TwInfoRetweet(pageId,false,twInfo,0,1); // RT
		if(DebugNow) log(rt+KjString.str_End);
		}catch(Exception ex){
		string s=rt+ex.ToString();
		eLog(s);
		if(DebugNow){
			System.Windows.Forms.MessageBox.Show(this,s);
		}
		}
	}

	public void grBox2_cancelRetweet_clicked(object sender,EventArgs e)
	{
		string rt="[grBox2_cancelRetweet_clicked]";
		try{
			Button bu1=sender as Button;
			int pageId=(int)bu1.Tag;
			if(DebugNow) log(rt+" pageId="+pageId);
			// The same call that resets the panel after a retweet has been dispatched.
			TwTabManager.set_TwInfoRetweet(pageId,false,null,1,0);
		}catch {
		}
	}

	public void grBox2_pasteUrl_clicked(object sender,EventArgs e)
	{
		string rt="[grBox2_pasteUrl_clicked]";
		try{
			Button bu1=sender as Button;
			int pageId=(int)bu1.Tag;
			if(DebugNow) log(rt+" pageId="+pageId);

			string screen_name;
			string status_id;
			string urlStr=getTwMsgFromUrl.getTweetUrl(null,out screen_name,out status_id);
			// A result beginning with NG_PREFIX means no usable post URL was found. The user is
			// told and nothing else changes.
			if(urlStr.StartsWith(KjString.NG_PREFIX,System.StringComparison.Ordinal)){
				showUserMessage_direct("!クリップボードに正しいURLがコピーされていません。"+KjString.CrLf+urlStr,urlStr,false);
				return;
			}

			// All 16 fields start as empty strings, so later reads by index never see null. Only
			// the name, id, text and URL fields are filled.
			string[] twInfo=new string[16];
			for(int i=0;i<twInfo.Length;i++){
				twInfo[i]="";
			}
			twInfo[0]=screen_name;
			twInfo[1]=status_id;
			twInfo[3]=screen_name;
			// Until the post's text is loaded, the text box shows the URL followed by "> ...".
			twInfo[4]=urlStr+KjString.CrLf+"> ...";
			twInfo[10]=urlStr;
			TwTabManager.set_grBox2Label1Text(pageId,"@"+twInfo[3]+":"+twInfo[1]);
			TextBox tbox=TwTabManager.get_grBox2_RtMsgTbox(pageId);
			if(tbox==null) return;
			tbox.Text=twInfo[4];
			TwTabManager.set_TwInfoRetweet(pageId,false,twInfo,0,1); // RT
	
			new getTwMsgFromUrl(this,urlStr,pageId,2,screen_name);
		}catch {
		}
	}

	public void grBox2_goRetweet_clicked(object sender,EventArgs e)
	{
		string rt="[grBox2_goRetweet_clicked]";
		try{
		if(DebugNow) log(rt+KjString.str_Enter);

		Button bu1=sender as Button;
		int pageId=(int)bu1.Tag;
		if(DebugNow) log(rt+" pageId="+pageId);
		string[] vals7=TwTabManager.get_TwInfoRetweet(pageId); //RtInfo
		if(vals7==null){
			System.Windows.Forms.MessageBox.Show(rt+" twInfo null for pageId="+pageId);
			return;
		}

		// A mode of 0 means nothing is selected to send, so the click does nothing. An empty
		// account box is ignored in the same way.
		int rtfvMode=TwTabManager.grBox2_getRtfvMode(pageId);
		if(rtfvMode==0) return;

		ComboBox cBox=TwTabManager.get_grBox2_accountCombox(pageId);
		if(cBox==null){
			string s=rt+" cBox null for pageId="+pageId;
			eLog(s);
			if(DebugNow){
				System.Windows.Forms.MessageBox.Show(this,s);
			}
			return;
		}
		if(cBox.Text.Length<1){
			return;
		}
		if(DebugNow) log(rt+" cBox.Text="+cBox.Text);
		// The sub-account path resets the panel only when RetweetBySubAccountDialog_th finishes,
		// not here.
		if(cBox.Text.StartsWith(selectorId_SubAccounts,System.StringComparison.Ordinal)){
			Threader th1=new Threader(retweet_bySubAccount_th,new object[]{rtfvMode,vals7,pageId});
			th1.go();
			return;
		}
		AccountContainer tgAc=MyAccounts.get_AccountContainer_alt(cBox.Text,false);
		if(tgAc==null){
			System.Windows.Forms.MessageBox.Show(this,"使用するアカウントを指定してください");
			cBox.Focus();
			return;
		}

		// The panel is reset right after the worker thread starts, without waiting for
		// status_retweet_th to finish.
		Threader th2=new Threader(status_retweet_th,new object[]{rtfvMode,tgAc,vals7,pageId});
		th2.go();
		TwTabManager.set_TwInfoRetweet(pageId,false,null,1,0); // Txt set
		if(DebugNow) log(rt+KjString.str_End);
		}catch(Exception ex){
		string s=rt+ex.ToString();
		eLog(s);
		if(DebugNow){
		System.Windows.Forms.MessageBox.Show(this,s);
		}
		}
	}

	// アカウント選択で「==All！==」とした時、
	// ★リツイートする側でのセレクタをALTアカウントのみにしないと、
	// ★無限ループになる。
	private void retweet_bySubAccount_th(object[] prms)
	{
		try{
			// Passes the dialog builder and the mode, post and page id to execDlg_p1.
			execDlg_p1(new DLG_p1(RetweetBySubAccountDialog),prms);
		}catch {
		}
	} // end of retweet_bySubAccount_th

	private void RetweetBySubAccountDialog(object _prms)
	{
		try{
			object[] prms=_prms as object[];
			int rtfvMode=(int)prms[0];
			string[] vals7=prms[1] as string[];
			int pageId=(int)prms[2];
			string added1="";
			string added2="";
			// Bit 2 of rtfvMode adds "and Add-Fav" to the dialog's wording.
			if((rtfvMode&2)==2){
				added1="＆お気入り登録";
				added2="and Add-Fav ";
			}
			string msg="サブアカウントで "+vals7[0]+"@"+vals7[3]+":"+vals7[1]+" をリツイート"+added1+"します。";
			string title="Retweet "+added2+"by Sub-Accounts: "+vals7[0]+"@"+vals7[3]+":"+vals7[1];
			KjInputForm form=new KjInputForm(this.Left+10,this.Top+10,msg,title,Env);
			if(DebugNow) form.Log=_log;
			StringUtil su1=new StringUtil(null,0);
			su1.add("RT: Retweet");
			su1.add("QT: Quote Tweet");
			su1.add("QT-C: Quote-Copy");
			form.set_selectList(1,ref su1,"Mode: リツイート種別",true);
			// Choosing "RT:" hides field 3, the comment, and either quote mode shows it again.
			form.add_onChageAction(1,"^s:","RT:",3,"vis:off/");
			form.add_onChageAction(1,"^s:","QT:",3,"vis:on/");
			form.add_onChageAction(1,"^s:","QT-C:",3,"vis:on/");
			StringUtil su2=new StringUtil(null,0);
			su2.add("3  (ランダム３回)");
			su2.add("2  (ランダム２回)");
			su2.add("1  (ランダム２回)");
			form.set_selectList(2,ref su2,"Repeat: リツイート回数",true);
			StringUtil su3=new StringUtil(null,0);
			su3.add("");
			su3.add("☑nice!");
			su3.add("♡♡lovely!♡♡,ｲｲﾈ♡,ｶﾜｲｰ!!♫");
			su3.add("ほぅ…,☑ｲｲﾈ!!,♘check!");
			form.set_selectList(3,ref su3,"Comment: QTコメント",false);
			form.P_MinLength[3]=1; //MinLength
			form.P_TrimChars[3]=KjString.SpCrLfString;
			form.addEv_OnInputEnd(new KjInputForm.InputEndEventHandler(RetweetBySubAccountDialogEv));
			form.Obligatory=7;
			// The mode, post and page id ride on the form as UserObj and come back in
			// InputEndEventArgs.
			form.UserObj=prms;
			form.TopLevel=true;
			form.Show(this);
		}catch {
		}
	} // end of RetweetBySubAccountDialog

	private void RetweetBySubAccountDialogEv(object s,InputEndEventArgs ev1)
	{
		try{
			// Only a confirmed dialog starts the worker. Cancelling sends nothing.
			if(!ev1.result) return;
			Threader th1=new Threader(RetweetBySubAccountDialog_th,new object[]{ev1});
			th1.go();
		}catch {
		}
	} // end of RetweetBySubAccountDialogEv

	private void RetweetBySubAccountDialog_th(object[] _prms)
	{
		string rt="[RetweetBySubAccountDialog_th]";
		try{
			log(rt+KjString.str_Enter);
			InputEndEventArgs ev1=_prms[0] as InputEndEventArgs;
			if(!ev1.result) return;
			object[] cbox_prms=ev1.UserObj as object[];
			int rtfvMode=(int)cbox_prms[0];
			string[] vals7=cbox_prms[1] as string[];
			int pageId=(int)cbox_prms[2];
			log(rt+" rtfv="+rtfvMode+" pageId="+pageId);
			string comment=ev1.Select3;
			if(string.IsNullOrEmpty(comment)) comment=null;
			bool with_add_fav=false;
			// Only "QT:" turns on adding a favorite. "QT-C:" does not start with "QT:" because '-'
			// follows "QT".
			if(ev1.Select1.StartsWith("QT:",System.StringComparison.Ordinal)) with_add_fav=true;
			int loop_count=1;
			// loop_count stays 1 unless a number is parsed from the chosen Repeat entry, such as
			// "3  (ランダム３回)".
			KjString.convToInteger32(ev1.Select2,ref loop_count);
			powerRetweet rt_prm=new powerRetweet(this);
			string msg=rt_prm.exec(rtfvMode,vals7,pageId,comment,with_add_fav,loop_count);
			if(DebugNow) log(rt+" powerRetweet.exec() returned "+msg);

			TwTabManager.set_TwInfoRetweet(pageId,false,null,1,0); // Txt set
			if(DebugNow) log(rt+KjString.str_End);
			log(rt+KjString.str_End);
		}catch(Exception ex){
			eLog(rt+ex.ToString());
			if(DebugNow) System.Windows.Forms.MessageBox.Show(rt+ex.ToString());
		}
	} // end of RetweetBySubAccountDialog_th

	public string getErrorMessage(string xml)
	{
		try{
			// Returns the text after the first "<error>" up to the next '<', with HTML entities
			// converted. For example, "<r><error>Not found</error></r>" gives "Not found". Returns
			// null when the tag is missing.
			if(xml.IndexOf("<error>",System.StringComparison.Ordinal)<0) return null;
			KjString kjs=new KjString(xml);
			if(!kjs.Divide("<error>",null)) return null;
			kjs.useLatter();
			if(!kjs.useFormer('<')) return null;
			return KjTcpIp.HttpAccess.convHtmlmetaToString(kjs.String);
		}catch {
			return null;
		}
	} // end of getErrorMessage
} // end of twGirlsForm
} // end of namespace
