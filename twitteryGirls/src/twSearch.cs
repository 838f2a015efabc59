/*
 * Runs the dialogs that act on the periodic keyword searches held in twGirlsForm.timeEv2 and
 * listed in search_atStartup.txt under _f1.TwitDir. Each flow reads timeEv2's event list into a
 * flat string array with three rows per search (keyword, packed value, display text) and shows it
 * in a KjSelectForm. The OK handler passes the selection to a Threader or a background thread,
 * which then changes timeEv2 or opens a follow-up dialog through _f1.execDlg_p1. The stop flow
 * removes events and then offers a second page that rewrites the startup file after renaming the
 * old one to .bak; the change flow updates tab and interval both in timeEv2 and in the matching
 * "#search:" lines of that file. searchNow either makes an active search due now or falls back to
 * the form's online search dialog, and the static searchNowSelected carries the last forced search
 * into the next "Search Now" dialog.
 */
using System;
using System.Windows.Forms;
using System.Threading;

using TorveNix;
using KjFormClassNs;



namespace twitteryGirls
{
  /// <summary>
  /// Keeps the owning twGirlsForm, which supplies dialog positions, the environment, tab lookups,
  /// the data directory and the thread hand-off used by every flow below.
  /// </summary>
  public class twSearch
  {
    private twGirlsForm _f1;
    /// <summary>
    /// Copied from the form once in the constructor, so a log the form gets later is not used here.
    /// </summary>
    private DbgLog _log;
    public DbgLog Log
    { get { return _log; } }

    /// <summary>
    /// Does nothing when no log was present at construction, so logging calls need no null checks
    /// of their own.
    /// </summary>
    private void log(string mess)
    {
      if(_log == null) return;
      _log.wLog("[twSearch]" + mess);
    }
    /// <summary>
    /// Same as log, with an extra "[!]" marker so error lines can be told apart from trace lines.
    /// </summary>
    private void eLog(string str)
    {
      if(_log == null) return;
      _log.wLog("[!][twSearch]" + str);
    }

    public twSearch(twGirlsForm f1)
    {
      _f1 = f1;
      _log = f1.Log;
    }


    #region DLG_p0: 開始時の検索情報の取得
    /// <summary>
    /// Returns three rows per active timeEv2 event: keyword, a packed value, and display text, so
    /// entry i sits at rows i*3 to i*3+2. keywIdx is set to the entry index (not the row index) of
    /// the first event whose keyword matches keyw through Equals_igC, and stays -1 when keyw is
    /// null, empty or unmatched. Any exception is logged and turned into null, which callers treat
    /// the same as having no active searches.
    /// </summary>
    private string[] stopSearchDialog_netaGet(string keyw, out int keywIdx)
    {
      string tag = "[stopSearchDialog_netaGet]";
      keywIdx = -1;
      try {
        if(twGirlsForm.DebugNow) {
          tag += "[" + keyw + "]";
          log(tag + KjString.str_Enter);
        }

        // Filled by getInfo_Events_sync alongside the event list; the index that getTop returns
        // for each event looks up that event's interval in it.
        LongUtil leng = new LongUtil();
        StringUtil su_s = twGirlsForm.timeEv2.getInfo_Events_sync
                                                          (ref leng);
        if(su_s == null || su_s.Length<1) return null;

        // Sized exactly for three rows per event, because the loop always writes three rows for
        // each event it takes.
        string[] neta = new String[su_s.Length*3];
        int neta_top = 0;
        int keywIdx2 = 0;
        for(;;) {
          string s        = null;
          // Takes the events in order and gives back each one's index for the leng lookup; the
          // loop ends once s comes back null.
          int    dispIdx  = su_s.getTop(ref s, true);
          if(s==null) break;

          KjString ks     = new KjString(s);

          // The command prefix is kept so the handlers can rebuild the timeEv2 event name as
          // command + keyword.
          string cmd_search = twGirlsForm.Cmd_Search;
          if(ks.StartsWith(twGirlsForm.Cmd_Search2)) {
            cmd_search = twGirlsForm.Cmd_Search2;
          }
          else if(ks.StartsWith(twGirlsForm.Cmd_Search3)) {
            cmd_search = twGirlsForm.Cmd_Search3;
          }
    
          // The keyword is whatever ks holds after useLatter(':'), and it is used both for display
          // and for matching keyw.
          ks.useLatter(':');
          string keyword = ks.String;
          if(keywIdx<0) {
            if(!string.IsNullOrEmpty(keyw)) {
              if(ks.Equals_igC(keyw)) {
                keywIdx = keywIdx2;
              }
            }
          }

          string disp = _f1.targetTab_get_pageIdStr(s);

          neta[neta_top]  = keyword;  //  1st row: keyword
          ++neta_top;

          // Stays -1 when leng has no value for this index, because the result of getValue is not
          // checked here.
          long iv = -1;
          leng.getValue(dispIdx, ref iv);

          // Field order 0 keyword, 1 tab, 2 command, 3 interval is what the stop and change
          // handlers unpack by position. A search with no known interval carries "-1", which
          // dlg_changeSearchTabDialog_page2 later raises to 300.
          neta[neta_top]  = KjString.yinyangPack(
                                    keyword,   // 0
                                    disp,      // 1
                                    cmd_search,// 2
                                    iv.ToString());
          ++neta_top;
          // The interval is shown only when positive, and the mode suffix comes from an ordinal
          // prefix test on the raw event string.
          neta[neta_top]  = keyword + "   表示先：" + disp;
          if(iv>0) {
            neta[neta_top] = neta[neta_top]
                                + "  間隔：" + iv + "[秒]";
          }
          if(s.StartsWith(twGirlsForm.Cmd_Search2,
                            StringComparison.Ordinal)) {
            neta[neta_top] = neta[neta_top] + "  Mode=2";
          }
          else if(s.StartsWith(twGirlsForm.Cmd_Search3,
                            StringComparison.Ordinal)) {
            neta[neta_top] = neta[neta_top] + "  Mode=3";
          }
          ++neta_top;
          ++keywIdx2;
        }

        log(tag + KjString.str_End);
        return neta;
      }
      catch(Exception ex) {
        eLog(tag + ex.ToString());
        return null;
      }
    }

    /// <summary>
    /// Shows a modeless multi-select list of active searches with keyw's entry preselected; the
    /// method returns before the user chooses, and stopSearchDialog_Ev handles OK. With no active
    /// searches only a popup appears.
    /// </summary>
    public void stopSearchDialog(string keyw)
    {
      string tag = "[stopSearchDialog]";
      try {
        if(twGirlsForm.DebugNow) log(tag + KjString.str_Enter);

        int keywIdx;
        string[] neta = stopSearchDialog_netaGet(keyw, out keywIdx);
        if(neta == null) {
          PopupMessage pmess3 = new PopupMessage(
                                 _f1.Left + 10, _f1.Top + 10,
                                 "現在定期収集中のキーワード検索はありません。"
                                        + KjString.CrLf
                                        + "(No Active Keyword Search)",
                                 15, _f1.Env);
          pmess3.Show(_f1);
          return;
        }
        // An unmatched or missing keyword preselects the first entry.
        if(keywIdx<0) keywIdx = 0;

        if(twGirlsForm.DebugNow) log(tag + " new KjSelectForm(...");
        KjSelectForm dlg = new KjSelectForm(
                                _f1.Left+10, _f1.Top+10, _f1.Env,
                                neta,  //  data
                                keywIdx,  //  selected_idx
                                "定期収集を停止するキーワード検索の選択"
                                  + ": Stop Online Search");
        KjSelectForm.SelectOkEventHandler ev1
                                      = new KjSelectForm.SelectOkEventHandler(
                                                      stopSearchDialog_Ev);
        dlg.addEv_OnSelectOk(ev1);

        dlg.TopLevel   = true;
        dlg.MultiSelect = true;
        dlg.hideDisplay_value();

        if(twGirlsForm.DebugNow) log(tag + " KjSelectForm Show() 直前");
        // Show runs while holding the monitor on _f1, the same object getNowSearchDialog locks
        // around its own Show.
        lock(_f1) {
          dlg.Show(_f1);
        }
        if(twGirlsForm.DebugNow) log(tag + " KjSelectForm Show() 直後");

        if(twGirlsForm.DebugNow) log(tag + KjString.str_End);
        return;
      }
      catch(Exception ex) {
        eLog(tag + ex.ToString());
        if(twGirlsForm.DebugNow) MessageBox.Show(tag + ex.ToString());
      }
    }
    /// <summary>
    /// Only starts stopSearchDialog_goPage2_th with the event args as its single parameter; any
    /// exception is swallowed so the dialog's OK path never sees it.
    /// </summary>
    private void stopSearchDialog_Ev(object s, SelectOkEventArgs ev)
    {
      string tag = "[stopSearchDialog_Ev]";
      try {
        if(twGirlsForm.DebugNow) {
          MessageBox.Show(_f1, tag + "[DEBUG] ev.selectedValue="
                                   + ev.selectedValue);
        }

        Threader.X starter = new Threader.X(stopSearchDialog_goPage2_th);
        Threader th = new Threader(starter, new object[]{ ev });
        th.go();   //  Threader を使うこと。通常の Thread を使うと、
                   //    ハンドラから戻ってこれないことがある。
      }
      catch{
      }
    }

    /// <summary>
    /// For each selected packed value, deletes the timeEv2 event named command + keyword and
    /// unregisters its tab, gathering the startup-file lines that name the same keyword into
    /// su_stup. Those lines then become the rows of a second page, shown through execDlg_p1.
    /// </summary>
    private void stopSearchDialog_goPage2_th(object[] prms)
    {
      string tag = "[stopSearchDialog_goPage2_th]";
      try {
        log(tag + KjString.str_Enter);

        Thread.Sleep(0);

        SelectOkEventArgs ev = prms[0] as SelectOkEventArgs;
        KjString ks = new KjString(ev.selectedValue);
        // The selection arrives as one string; splitting on ev.Separator gives one packed value
        // per selected entry.
        StringUtil neta = ks.split_byStr(ev.Separator);
        if(neta==null || neta.Length<1) return;
        if(twGirlsForm.DebugNow) neta.dump(_log, tag + "selectedValue: ");


        StringUtil su_startupSearch = null;
        KjLog log_startupSearch
                                = new KjLog(_f1.TwitDir
                                            + "\\search_atStartup.txt",
                                              false);
        // A file that reads as empty is treated like a missing one, so no startup lines are
        // gathered and the second page is skipped.
        su_startupSearch
                   = log_startupSearch.readFile_flags(
                                        KjLog.rMode.TRIM_WHEN_READ_ONE_LINE
                                            | KjLog.rMode.CUTOFF_COMMENT_TEXT,
                                        0);
        if(su_startupSearch != null) {
          if(su_startupSearch.Length < 1) {
            su_startupSearch = null;
          }
          else if(twGirlsForm.DebugNow) {
            su_startupSearch.dump(_log, tag + "search_atStartup.txt: ");
          }
        }


        // netaの収集情報で、selectで選ばれた項目を消去
        StringUtil su_stup = null;
        for(;;) {
          string s = neta.getTop(true);
          if(s==null) break;

          string[] info = KjString.yinyangUnpack(s);
          string tab = info[2] + info[0];    //  cmd + keyword
          // The count returned is only logged, so a search that is already gone does not stop the
          // loop.
          int    q   = twGirlsForm.timeEv2.del_event_sync(tab);
          log(tag + " timeEv2.del_event_sync("
                  + tab + ") returned " + q);
          // Registering the event name with a null tab clears its display-tab mapping.
          _f1.targetTab_reg(tab, null);

          if(su_startupSearch != null) {
            // Quotes in the keyword are backslash-escaped to match the form key="..." searched for
            // in the file, so a"b is looked up as key="a\"b".
            s = info[0].Replace("\"", "\\\"");
            su_startupSearch.collect_xxxWith(ref su_stup,
                                        " key=\"" + s + "\"",
                                        4);
          }
        }

        // 次の画面のselect用データを取得
        string[] neta2 = stopStartupSearchDialog_netaGet(ref su_stup);
        if(neta2!=null) {
          _f1.execDlg_p1(dlg_stopSearchDialogPage2, neta2);
        }

        log(tag + KjString.str_End);
        return;

      }
      catch(Exception ex) {
        eLog(tag + ex.ToString());
        if(twGirlsForm.DebugNow) {
          MessageBox.Show(_f1, tag + ex.ToString());
        }
      }
    }


    #region DLG_p1: 起動時の検索情報の取得
    /// <summary>
    /// Consumes su_stup and returns three rows per startup line: keyword, the whole line as the
    /// value, and a display string. A missing interval shows as "(default)" and a missing tab as
    /// "Search", so a line with only key="cat" displays as cat with "(default)" and "Search". An
    /// empty list or any exception gives null.
    /// </summary>
    private string[] stopStartupSearchDialog_netaGet(ref StringUtil su_stup)
    {
      try {
        if(su_stup == null) return null;
        if(su_stup.Length < 1) return null;

        string[] neta = new string[su_stup.Length * 3];

        int neta_top = 0;
        for(;;) {
          string      logLine   = su_stup.getTop(true);
          if(logLine==null) break;

          TripleStr   param     = _f1.get_commandParams(logLine);
          string      keyword   = param.get2ndString_igC("key");
          string      interval  = param.get2ndString_igC("interval");
          if(string.IsNullOrEmpty(interval)) interval = "(default)";
          string      tabname   = param.get2ndString_igC("tab");
          if(string.IsNullOrEmpty(tabname)) tabname = "Search";

          neta[neta_top]  = keyword;  //  1st row: keyword
          ++neta_top;
          // Passing the full line as the value lets the page-2 handler delete lines by comparing
          // whole lines.
          neta[neta_top]  = logLine;  //  2nd row: 処理時のローカル変数
          ++neta_top;
          neta[neta_top]  = keyword +
                            "  間隔:" + interval +
                            "[秒]  表示先:" + tabname;
          ++neta_top;
        }

        return neta;
      }
      catch {
        return null;
      }
    }
    #endregion DLG_p1: 起動時の検索情報の取得


    #region DLG_p2: 起動時に行う検索の変更
    /// <summary>
    /// Takes an object because execDlg_p1 passes one argument, and anything that is not a string
    /// array is ignored. Unlike the first page, this list is shown modally.
    /// </summary>
    private void dlg_stopSearchDialogPage2(object o_ev)
    {
      try {
        string[] neta = o_ev as string[];
        if(neta == null) return;

        KjSelectForm dlg
                     = new KjSelectForm(_f1.Left+15, _f1.Top+15, _f1.Env,
                                neta, //  data
                                0,    //  selected_idx
                                "起動時のキーワード検索の停止"
                                    + ": Stop Online Search at StartUp");
        KjSelectForm.SelectOkEventHandler ev
                          = new KjSelectForm.SelectOkEventHandler(
                                                      stopSearchDialogPage2_Ev);
        dlg.addEv_OnSelectOk(ev);

        dlg.TopLevel   = true;
        dlg.MultiSelect = true;
        dlg.hideDisplay_value();
        dlg.ShowDialog(_f1);
      }
      catch(Exception ex) {
        if(twGirlsForm.DebugNow) {
          MessageBox.Show(_f1, ex.ToString());
        }
      }
    }

    /// <summary>
    /// Deletes every startup line equal, ignoring case, to a selected line and writes the rest back
    /// in UTF-8. It returns without touching the file when the file is missing, nothing is
    /// selected, or the file reads as empty.
    /// </summary>
    private void stopSearchDialogPage2_Ev(object sender, SelectOkEventArgs ev)
    {
      string tag = "[stopSearchDialogPage2_Ev]";
      try {
        log(tag + KjString.str_Enter);

        string fname = _f1.TwitDir + "\\search_atStartup.txt";
        if(!KjFile.Exists(fname, true)) return;


        KjString ks = new KjString(ev.selectedValue);
        StringUtil neta = ks.split_byStr(ev.Separator);
        if(neta==null || neta.Length<1) return;


        // 起動時の検索情報を取得
        StringUtil su_startupSearch = null;
        KjLog log_startupSearch
                                = new KjLog(fname, false);
        su_startupSearch
                   = log_startupSearch.readFile_flags(
                                        KjLog.rMode.TRIM_WHEN_READ_ONE_LINE
                                            | KjLog.rMode.CUTOFF_COMMENT_TEXT,
                                        0);
        // These early returns come before the rename, so the file and any earlier .bak are left as
        // they were.
        if(su_startupSearch == null) return;
        if(su_startupSearch.Length < 1) return;


        // バックアップをとる
        KjFile.Rename(fname, fname + ".bak", true);

        // 起動時の検索情報で該当する項目があれば、それを消去する
        for(;;) {
          string      s = neta.getTop(true);
          if(string.IsNullOrEmpty(s)) break;

          log(tag + " delete this: " + s);
          // Removes every copy of the line, so duplicated lines in the file all go at once.
          su_startupSearch.deleteALL_if(s,
                                        StringUtil.cmpMode.EQUAL_WITHOUT_CASE);
        }

        // 起動時の検索情報ファイルを更新
        KjLog log_startupSearch_w =
                            new KjLog(fname, true);
        // The rewritten file holds exactly the lines readFile_flags returned, minus the deleted
        // ones.
        log_startupSearch_w.writeText_openAfresh(/* codeName */ "UTF-8",
                                                 /* lock */ true);
        log_startupSearch_w.writeStringUtil(su_startupSearch, null);
        log_startupSearch_w.Close();

        log(tag + KjString.str_End);
        return;
      }
      catch(Exception ex) {
        if(twGirlsForm.DebugNow) {
          MessageBox.Show(tag + ex.ToString());
        }
      }
    }
    #endregion DLG_p2: 起動時に行う検索の変更
    #endregion DLG_p0: 開始時の検索情報の取得


    #region resetReadpointer
    /// <summary>
    /// Hands the account from resetReadpointerDialogEv to resetReadpointerDialog_launchTh, which
    /// reads it after its delay; a later handler call replaces it.
    /// </summary>
    private AccountContainer _ac_resetPointer;
    /// <summary>
    /// Takes an object so the relaunch thread can pass it to execDlg_p1 as a callback. It uses the
    /// rows it is given when they form a string array and otherwise asks the account for them; with
    /// no rows it shows a message and returns. The account rides on the dialog as UserObject so the
    /// OK handler gets it back from ev.UserObject.
    /// </summary>
    public void resetReadpointerDialog(object _neta)
    {
      try {
        AccountContainer ac = _f1.MyAccounts.get_AccountContainer_NoAuth();
        if(ac == null) return;

        string[] neta = null;
        if(_neta != null) neta = _neta as string[];
        if(neta == null) neta = ac.LatestId_netGet();
        if(neta == null) {
          MessageBox.Show(_f1, "表示する項目はありません。(検索は設定されていません)");
          return;
        }

  
        KjSelectForm dlg
                     = new KjSelectForm(_f1.Left-10, _f1.Top-10, _f1.Env,
                                neta, //  data
                                0,    //  selected_idx
                                "検索ポインタのリセット"
                                          + ": Reset Search Pointer");
        KjSelectForm.SelectOkEventHandler ev
                                      = new KjSelectForm.SelectOkEventHandler(
                                                      resetReadpointerDialogEv);
        dlg.addEv_OnSelectOk(ev);

        dlg.TopLevel   = true;
        dlg.MultiSelect = true;
        dlg.hideDisplay_value();

        dlg.UserObject = ac;

        dlg.Show(_f1);
      }
      catch(Exception ex) {
        if(twGirlsForm.DebugNow) {
          MessageBox.Show(_f1, ex.ToString());
        }
      }
    }
    /// <summary>
    /// Resets each selected entry on the account, using the first packed field as the key and -1 as
    /// the value. It then starts a background thread that reopens the dialog with fresh rows so the
    /// user sees the result.
    /// </summary>
    private void resetReadpointerDialogEv(object sender, SelectOkEventArgs ev)
    {
      string tag = "[resetReadpointerDialogEv]";
      try {
        log(tag + KjString.str_Enter);

        KjString ks = new KjString(ev.selectedValue);
        StringUtil neta = ks.split_byStr(ev.Separator);
        if(neta==null || neta.Length<1) return;

        AccountContainer ac = ev.UserObject as AccountContainer;
        if(ac == null) return;
        log(tag + " ac=" + ac.LongName);

        for(;;) {
          string      s = neta.getTop(true);
          if(string.IsNullOrEmpty(s)) break;

          log(tag + " delete this: " + s);
          string[] pp = KjString.yinyangUnpack(s);
          ac.LatestId_reset(pp[0], -1);
        }

        // Set before the thread starts so the thread always finds this account.
        _ac_resetPointer = ac;
        Thread th = new Thread(resetReadpointerDialog_launchTh);
        th.IsBackground = true;
        th.Start();

        log(tag + KjString.str_End);
      }
      catch(Exception ex) {
        if(twGirlsForm.DebugNow) {
          MessageBox.Show(tag + ex.ToString());
        }
      }
    }

    /// <summary>
    /// Waits half a second, rebuilds the rows from the stored account and reopens the reset dialog
    /// through execDlg_p1; nothing reopens if the account now yields no rows.
    /// </summary>
    private void resetReadpointerDialog_launchTh()
    {
      try{
        Thread.Sleep(500);
        AccountContainer ac = _ac_resetPointer;
        string[] neta = ac.LatestId_netGet();
        if(neta == null) return;
        _f1.execDlg_p1(resetReadpointerDialog, neta);
      }
      catch{
      }
    }
    #endregion resetReadpointer



    #region searchNow: 特定の検索を再度サーチしに行きたい
    /// <summary>
    /// The fallback that convToHashtag returns for null, too-short or failing input.
    /// </summary>
    public static readonly string Hashtag_default = "#default";

    /// <summary>
    /// True only for '#', '＃' and '‡'.
    /// </summary>
    public static bool isHashtagMarkerEx(char ch)
    {
      try{
        switch(ch) {
          case '#':    // U+0023  0x0023  Number sign
          case '＃':   // U+FF03  0xFF03  Fullwidth number or hash sign
          case '‡':    // U+2021  0x2021  Double dagger
            return true;
        }
        return false;
      }
      catch{
        return false;
      }
    }
    /// <summary>
    /// Also accepts '‡' as the first character at any length, so "‡a" is true while "#a" is false.
    /// Null or empty input throws inside and comes back false.
    /// </summary>
    public static bool isHashtagEx(string str)
    {
      try {
        if(isHashtag(str)) return true;
        if(str[0]=='‡') return true;
        return false;
      }
      catch{
        return false;
      }
    }
    /// <summary>
    /// Needs more than two characters and a leading '#' or '＃', so "#ab" is true, "#a" is false,
    /// and null falls into the catch and gives false.
    /// </summary>
    public static bool isHashtag(string str)
    {
      try{
        if(str.Length <= 2) return false;
        if(str[0]=='#') return true;
        if(str[0]=='＃') return true;  //  U+FF03  0xFF03 全角シャープ
        return false;
      }
      catch{
        return false;
      }
    }
    /// <summary>
    /// Trims the text, removes the line breaks that start quoted lines ("&gt; " and "&gt;&gt; ")
    /// together with their markers, and then removes any remaining CR and LF. A leading '#', '＃' or
    /// '‡' is replaced with '#', and anything else gets '#' added in front. "abc\r\n&gt; def"
    /// becomes "#abcdef", "‡x" becomes "#x", and "x" becomes the default.
    /// </summary>
    public static string convToHashtag(string str)
    {
      try{
        if(str == null) return Hashtag_default;
        str = str.Trim(KjString.SpCrLfLrmChars);
        // These removals must run before the bare CrLf removal; after it, the '>' markers would no
        // longer follow a line break and would stay in the text.
        str = str.Replace(KjString.CrLf + ">> ", "");
        str = str.Replace(KjString.CrLf + "> ", "");
        str = str.Replace(KjString.CrLf, "");
        str = str.Replace("\r", "");
        str = str.Replace("\n", "");
        if(isHashtagEx(str)) return "#" + str.Substring(1);

        //  本当に一文字だけのキーワードはないだろう
        if(str.Length < 2) return Hashtag_default;
        return "#" + str;
      }
      catch{
        return Hashtag_default;
      }
    }

    /// <summary>
    /// Static, so it is shared by all instances. It holds the three-field packed value of the last
    /// search that getNowSearch_th made due, and only matches values built by
    /// getNowSearchDialog_netaGet.
    /// </summary>
    private static string searchNowSelected = null;
    /// <summary>
    /// Uses the same three-rows-per-event layout as stopSearchDialog_netaGet, but the packed value
    /// has no interval field. selectedIndex is the entry whose packed value equals
    /// searchNowSelected. keywIndex is the first entry matching keyw ignoring case, and when keyw
    /// is hashtag-like and the keyword is a hashtag, the first characters are dropped before
    /// comparing, so "‡cats" and "＃cats" both match "#cats". Both indexes are -1 when nothing
    /// matches or on exception.
    /// </summary>
    public string[] getNowSearchDialog_netaGet(out int selectedIndex,
                              string keyw, out int keywIndex)
    {
      string tag = "[getNowSearchDialog_netaGet]";
      selectedIndex = -1;
      keywIndex     = -1;
      try {
        if(twGirlsForm.DebugNow)
          log(tag + KjString.str_Enter + " (searchNowSelected="
              + searchNowSelected + ")");

        LongUtil leng = new LongUtil();
        StringUtil su_s = twGirlsForm.timeEv2.getInfo_Events_sync(ref leng);
        if(su_s == null || su_s.Length<1) return null;

        string[] neta = new String[su_s.Length*3];
        int neta_top = 0;
        int keywIdx2 = 0;
        for(;;) {
          string s        = null;
          int    dispIdx  = su_s.getTop(ref s, true);
          if(s==null) break;

          KjString ks     = new KjString(s);

          string cmd_search = twGirlsForm.Cmd_Search;
          if(ks.StartsWith(twGirlsForm.Cmd_Search2)) {
            cmd_search = twGirlsForm.Cmd_Search2;
          }
          else if(ks.StartsWith(twGirlsForm.Cmd_Search3)) {
            cmd_search = twGirlsForm.Cmd_Search3;
          }
    
          ks.useLatter(':');
          string keyword = ks.String;

          string disp    = _f1.targetTab_get_pageIdStr(s);

          neta[neta_top]  = keyword;  //  1st row: keyword

          if(!string.IsNullOrEmpty(keyw)
                                            && keywIndex < 0) {
            if(isHashtagEx(keyw) && isHashtag(keyword)) {
              string key_1 = keyw.Substring(1);
              string key_2 = keyword.Substring(1);
              if(key_1.Equals(key_2,
                                   StringComparison.OrdinalIgnoreCase)) {
                keywIndex = keywIdx2;
              }
            }
            else if(keyw.Equals(keyword,
                                   StringComparison.OrdinalIgnoreCase)) {
              keywIndex = keywIdx2;
            }
          }

          ++neta_top;

          neta[neta_top]  = KjString.yinyangPack(keyword, disp, cmd_search);
          if(selectedIndex < 0) {
            if(!string.IsNullOrEmpty(searchNowSelected)) {
              if(neta[neta_top].Equals(searchNowSelected,
                                         StringComparison.Ordinal)) {
                selectedIndex = keywIdx2;
              }
            }
          }
          ++neta_top;

          neta[neta_top]  = keyword + "   表示先：" + disp;
          long iv = -1;
          // Here the interval is shown only when leng actually has a value for the index.
          if(leng.getValue(dispIdx, ref iv)) {
            neta[neta_top] = neta[neta_top]
                                + "  間隔：" + iv + "[秒]";
          }
          if(s.StartsWith(twGirlsForm.Cmd_Search2,
                              StringComparison.Ordinal)) {
            neta[neta_top] = neta[neta_top] + "  Mode=2";
          }
          else if(s.StartsWith(twGirlsForm.Cmd_Search3,
                              StringComparison.Ordinal)) {
            neta[neta_top] = neta[neta_top] + "  Mode=3";
          }
          ++neta_top;
          ++keywIdx2;
        }

        if(twGirlsForm.DebugNow) log(tag + KjString.str_End);
        return neta;
      }
      catch(Exception ex) {
        eLog(tag + ex.ToString());
        return null;
      }
    }


    /// <summary>
    /// Passes no keyword, so only the remembered searchNowSelected preselects an entry, falling
    /// back to the first one.
    /// </summary>
    public void getNowSearchDialog()
    {
      string tag = "[getNowSearchDialog]";
      try {
        log(tag + KjString.str_Enter);

        int selectedIndex;
        int keywIndex;
        string[] neta = getNowSearchDialog_netaGet(out selectedIndex,
                                              null, out keywIndex);
        if(selectedIndex<0) selectedIndex = 0;

        if(neta==null) {
          PopupMessage pmess3 = new PopupMessage(
                                 _f1.Left + 10, _f1.Top + 10,
                                 "現在定期収集中のキーワード検索はありません。"
                                        + KjString.CrLf
                                        + "(No Active Keyword Search)",
                                 15, _f1.Env);
          pmess3.Show(_f1);
          return;
        }

        if(twGirlsForm.DebugNow) log(tag + " new KjSelectForm(...");
        KjSelectForm dlg = new KjSelectForm(
                                _f1.Left-10, _f1.Top-10, _f1.Env,
                                neta,  //  data
                                selectedIndex,  //  selected_idx
                                "今すぐ検索するキーワードの選択"
                                             + ": Search Now");
        KjSelectForm.SelectOkEventHandler ev
                              = new KjSelectForm.SelectOkEventHandler(
                                                      getNowSearchDialog_Ev);
        dlg.addEv_OnSelectOk(ev);

        dlg.TopLevel   = true;
        dlg.MultiSelect = true;
        dlg.hideDisplay_value();

        if(twGirlsForm.DebugNow) log(tag + " KjSelectForm Show() 直前");
        lock(_f1) {
          dlg.Show(_f1);
        }
        if(twGirlsForm.DebugNow) log(tag + " KjSelectForm Show() 直後");

        log(tag + KjString.str_End);
      }
      catch(Exception ex) {
        eLog(tag + ex.ToString());
        if(twGirlsForm.DebugNow) MessageBox.Show(tag + ex.ToString());
      }
    }
    /// <summary>
    /// Same hand-off as stopSearchDialog_Ev, but to getNowSearch_th.
    /// </summary>
    private void getNowSearchDialog_Ev(object s, SelectOkEventArgs ev)
    {
      string tag = "[getNowSearchDialog_Ev]";
      try {
        if(twGirlsForm.DebugNow) {
          MessageBox.Show(_f1, tag + "[DEBUG] ev.selectedValue="
                                   + ev.selectedValue);
        }

        Threader.X starter = new Threader.X(getNowSearch_th);
        Threader th = new Threader(starter, new object[]{ ev });
        th.go();   //  Threader を使うこと。通常の Thread を使うと、
                   //    ハンドラから戻ってこれないことがある。
      }
      catch{
      }
    }

    /// <summary>
    /// For each selected packed value, makes sure the tab in field 1 exists and sets the timeEv2
    /// event command + keyword to tick now, so the next timer pass runs it. Every success
    /// overwrites searchNowSelected, so with several selections the last successful one is
    /// remembered.
    /// </summary>
    private void getNowSearch_th(object[] prms)
    {
      string tag = "[getNowSearch_th]";
      try {
        if(twGirlsForm.DebugNow) log(tag + KjString.str_Enter);

        Thread.Sleep(0);

        SelectOkEventArgs ev = prms[0] as SelectOkEventArgs;
        KjString ks = new KjString(ev.selectedValue);
        StringUtil neta = ks.split_byStr(ev.Separator);
        if(neta==null || neta.Length<1) return;
        if(twGirlsForm.DebugNow) neta.dump(_log, tag + "selectedValue: ");

        for(;;) {
          string s = neta.getTop(true);

          string[] pp = KjString.yinyangUnpack(s);
          // s is not checked for null, so the loop ends only when yinyangUnpack returns null.
          if(pp == null) break;

          bool alloc;
          TwTab tab = _f1.twDataSet.getOrCreate_TwTab_cft(
                                              pp[1],   //  id/disp
                                              true, out alloc);
          // A missing tab is only logged; the timer is still moved.
          if(tab == null) {
            log(tag + " getOrCreate_TwTab_cft("
                + pp[1] + ") returned null");
          }

          string tabName = pp[2] + pp[0];  //  cmd + keyword
          if(twGirlsForm.timeEv2.set_nextTick_sync(
                                       tabName, KjTime.Now)) {
            searchNowSelected = s;
            if(twGirlsForm.DebugNow) {
              log(tag + " twSearch.searchNowSelected="
                  + searchNowSelected);
            }
          }
          else {
            eLog(tag
                 + " set_nextTick_sync(" + tabName + ") returned false");
          }
        }

        if(twGirlsForm.DebugNow) log(tag + KjString.str_End);
        return;
      }
      catch(Exception ex) {
        eLog(tag + ex.ToString());
        if(twGirlsForm.DebugNow) {
          MessageBox.Show(_f1, tag + ex.ToString());
        }
      }
    }



    //  searchOnlineDialog との互換モード。
    //    一定時間ごとのキーワード検索を登録していれば、
    //    その検索を「今すぐ動かす」ように見せかけてタイマーを操作し、
    //    キーワード検索をしていなければ、
    //    現行のオンライン検索を起動する。
    private string searchNow_th_prm0;
    /// <summary>
    /// Passes the keyword to searchOnlineDialog_th, which reads it after starting.
    /// </summary>
    private string searchOnlineDialog_th_keyw;
    /// <summary>
    /// If keyw matches an active search, a background thread forces that search using its packed
    /// row at keywIndex*3+1 (entry 2 uses neta[7]). Otherwise another thread opens the online
    /// search dialog with keyw. A null list leaves keywIndex at -1 and so takes the dialog path.
    /// The method returns true once either thread starts and false only on an exception.
    /// </summary>
    public bool searchNow(string keyw)
    {
      string tag = "[searchNow]";
      try {
        if(twGirlsForm.DebugNow) {
          tag += "[" + keyw + "]";
          log(tag + KjString.str_Enter);
        }

        int selectedIndex;
        int keywIndex;
        string[] neta = getNowSearchDialog_netaGet(out selectedIndex,
                                              keyw, out keywIndex);
        if(keywIndex>=0) {
          //  デッドロックが発生しうるところで実行しない。
          int idx = keywIndex*3 + 1;
          // The row is stored before Start, because the thread reads it from the field and not
          // from an argument.
          searchNow_th_prm0 = neta[idx];
          Thread th = new Thread(searchNow_th);
          th.IsBackground = true;
          th.Start();
          return true;
        }

        searchOnlineDialog_th_keyw = keyw;
        Thread th2 = new Thread(searchOnlineDialog_th);
        th2.IsBackground = true;
        th2.Start();

        if(twGirlsForm.DebugNow) log(tag + KjString.str_End);
        return true;
      }
      catch(Exception ex) {
        if(twGirlsForm.DebugNow) {
          MessageBox.Show(ex.ToString());
        }
        return false;
      }
    }

    /// <summary>
    /// Does the same work as one pass of getNowSearch_th for the row searchNow stored, but logs a
    /// missing tab as an error and leaves searchNowSelected unchanged.
    /// </summary>
    private void searchNow_th()
    {
      string tag = "[searchNow_th]";
      try {
        if(twGirlsForm.DebugNow) log(tag + KjString.str_Enter);

        string[] pp = KjString.yinyangUnpack(searchNow_th_prm0);
        if(pp == null) return;
        bool alloc;
        TwTab tab = _f1.twDataSet.getOrCreate_TwTab_cft(
                                              pp[1],   //  id/disp
                                              true, out alloc);
        if(tab == null) {
          eLog(tag + " getOrCreate_TwTab_cft("
                + pp[1] + ") returned null");
        }

        string tabName = pp[2] + pp[0];  //  cmd + keyword
        if(!twGirlsForm.timeEv2.set_nextTick_sync(tabName,
                                      KjTime.Now)) {
          eLog(tag + " set_nextTick_sync("
               + tabName + ") returned false");
        }
        if(twGirlsForm.DebugNow) {
            log(tag + KjString.str_End + " (" + tabName + ")");
        }
        return;
      }
      catch(Exception ex) {
        eLog(tag + ex.ToString());
        return;
      }
    }

    /// <summary>
    /// Hands dlg_searchOnlineDialog and the stored keyword to execDlg_p1.
    /// </summary>
    private void searchOnlineDialog_th()
    {
      try {
        _f1.execDlg_p1(dlg_searchOnlineDialog, searchOnlineDialog_th_keyw);
      }
      catch{
      }
    }

    /// <summary>
    /// A non-string argument reaches the form's searchOnlineDialog as null.
    /// </summary>
    private void dlg_searchOnlineDialog(object _keyw)
    {
      try {
        _f1.searchOnlineDialog(_keyw as string);
      }
      catch{
      }
    }
    #endregion



    #region changeSearchTabDialog 起動時の検索先・間隔の変更
    /// <summary>
    /// Reuses stopSearchDialog_netaGet so the chosen packed value carries the interval as field 3.
    /// The list is single-select because the next page edits one search at a time.
    /// </summary>
    public void changeSearchTabDialog(string keyw)
    {
      string tag = "[changeSearchTabDialog]";
      try {
        if(twGirlsForm.DebugNow) log(tag + KjString.str_Enter);

        int keywIdx;
        string[] neta = stopSearchDialog_netaGet(keyw, out keywIdx);
        if(neta == null) {
          PopupMessage pmess3
                    = new PopupMessage(
                                 _f1.Left + 10, _f1.Top + 10,
                                 "現在定期収集中のキーワード検索はありません。"
                                        + KjString.CrLf
                                        + "(No Active Keyword Search)",
                                 15, _f1.Env);
          pmess3.Show(_f1);
          return;
        }
        if(keywIdx<0) keywIdx = 0;


        if(twGirlsForm.DebugNow) log(tag + " new KjSelectForm(...");
        KjSelectForm dlg = new KjSelectForm(
                                _f1.Left+10, _f1.Top+10, _f1.Env,
                                neta,  //  data
                                keywIdx,  //  selected_idx
                                "変更するキーワード検索の選択"
                                    + ": Change Tab and Interval");
        KjSelectForm.SelectOkEventHandler ev1
                              = new KjSelectForm.SelectOkEventHandler(
                                                      changeSearchTabDialog_Ev);
        dlg.addEv_OnSelectOk(ev1);

        dlg.TopLevel   = true;
        dlg.MultiSelect = false;
        dlg.hideDisplay_value();
        dlg.FormWidth  = 650;
        dlg.FormHeight = 300;

        dlg.Show(_f1);
        if(twGirlsForm.DebugNow) log(tag + KjString.str_End);
      }
      catch(Exception ex) {
        eLog(tag + ex.ToString());
        if(twGirlsForm.DebugNow)
          MessageBox.Show(tag + ex.ToString());
      }
    }
    /// <summary>
    /// Its selection passes through changeSearchTabDialog_page2_th and execDlg_p1 before
    /// dlg_changeSearchTabDialog_page2 runs with the same event args.
    /// </summary>
    private void changeSearchTabDialog_Ev(object s, SelectOkEventArgs ev)
    {
      try {
        Threader.X starter = new Threader.X(changeSearchTabDialog_page2_th);
        Threader th = new Threader(starter, new object[]{ ev });
        th.go();   //  Threader を使うこと。通常の Thread を使うと、
                   //    ハンドラから戻ってこれないことがある。
      }
      catch{
      }
    }
    private void changeSearchTabDialog_page2_th(object[] prms)
    {
      try {
        Thread.Sleep(0);
        _f1.execDlg_p1(dlg_changeSearchTabDialog_page2, prms[0]);
      }
      catch{
      }
    }
    /// <summary>
    /// Builds an input form whose field 1 chooses the tab and field 2 chooses the interval. The
    /// packed value is saved in UserStr0 so the end handler can recover the keyword and command.
    /// </summary>
    private void dlg_changeSearchTabDialog_page2(object o_ev)
    {
      string tag = "[dlg_changeSearchTabDialog_page2]";
      try {
        if(twGirlsForm.DebugNow) log(tag + KjString.str_Enter);

        SelectOkEventArgs ev = o_ev as SelectOkEventArgs;
        // Assumes the four-field value from stopSearchDialog_netaGet: keyword, tab, command,
        // interval.
        string[] info = KjString.yinyangUnpack(ev.selectedValue);

        int pos_x = _f1.Left - 15;
        int pos_y = _f1.Top  - 15;
        KjInputForm dlg = new KjInputForm(pos_x, pos_y,
                           "「" + info[0] + "」の検索は、"
                                    + info[3] + "秒間隔で、"
                                    + "タブ「" + info[1] + "」に表示されています。"
                                    + KjString.CrLf
                                    + "変更しますか？",
                           info[2] + ": Change Tab and Interval",
                           _f1.Env);

        StringUtil partic1 = new StringUtil();
        partic1.add(info[1]);

        // The current tab comes first and every other known tab, current or closed, follows;
        // removing case-insensitive copies of the current name keeps it from appearing twice.
        StringUtil tabs = _f1.targetTab_info(
                                twGirlsForm.CTN_flags.CurrentAndClosed);
        if(tabs!=null) {
          tabs.deleteALL_if(info[1],
                            StringUtil.cmpMode.EQUAL_WITHOUT_CASE);
          partic1.moveFrom(tabs);
        }
        // "tmp" is always offered, added only when the list does not already hold it.
        if(!partic1.Contains_igC("tmp")) {
          partic1.add("tmp");
        }

        dlg.set_selectList(1, ref partic1, "Tab: 表示先", false);
        dlg.P_FilenameCharConv[1]   = 2;
        dlg.P_TrimChars[1]          = KjString.SpCrLfString;
        // Tab input is trimmed of spaces and line breaks and limited to 32 characters.
        dlg.P_MaxLength[1]          = 32;

        long iv = -1;
        if(info.Length >= 4) {
          KjString.convToInteger64(info[3], ref iv);
        }
        // An unknown interval (-1) or anything under 30 starts the selector at 300.
        if(iv < 30) iv = 300;
        twAccessInterval.get_inputSelector(dlg, 2,
                                   "Interval: サーチ間隔",
                                   30, iv);

        KjInputForm.InputEndEventHandler ev1
                                 = new KjInputForm.InputEndEventHandler(
                                                 dlg_changeSearchTabDialogPage2_Ev);
        dlg.addEv_OnInputEnd(ev1);
        dlg.Obligatory = 1;

        dlg.TopLevel = true;
        dlg.UserStr0 = ev.selectedValue;
        dlg.Show(_f1);
        if(twGirlsForm.DebugNow) log(tag + KjString.str_End);
      }
      catch(Exception ex) {
        eLog(tag + ex.ToString());
      }
    }
    /// <summary>
    /// Runs only when the input form reports success. It sets the new tab and interval for command
    /// + keyword in the form and in timeEv2, and then rewrites the keyword's "#search:" lines in
    /// the startup file.
    /// </summary>
    private void dlg_changeSearchTabDialogPage2_Ev(
                  object s, InputEndEventArgs ev2)
    {
      string tag = "[dlg_changeSearchTabDialogPage2_Ev]";
      try {
        if(twGirlsForm.DebugNow) log(tag + KjString.str_Enter);

        if(!ev2.result) return;

        string[] info = KjString.yinyangUnpack(ev2.UserStr0);
        string tabName = info[2] + info[0];    //  cmd + keyword

        _f1.targetTab_reg(tabName, ev2.Select1);

        long iv = -1;
        // The length check is on info, but the value parsed is the field-2 input; text that does
        // not parse, or a value below 1 such as "0", becomes 300.
        if(info.Length >= 4) {
          KjString.convToInteger64(ev2.Select2, ref iv);
        }
        if(iv < 1) iv = 300;
        // A missing timeEv2 event only brings up a message box; the startup file is still updated.
        if(!twGirlsForm.timeEv2.changeInterval_sync(tabName, iv)) {
          MessageBox.Show(_f1,
                          tag + " timeEv2には " + tabName +
                                     " に対応する登録はありません。");
        }

        string fname = _f1.TwitDir + "\\search_atStartup.txt";
        KjLog log_startupSearch = new KjLog(fname, true);
        StringUtil su_startupSearch
                        = log_startupSearch.readFile_flags(
                                        KjLog.rMode.TRIM_WHEN_READ_ONE_LINE
                                            | KjLog.rMode.CUTOFF_COMMENT_TEXT,
                                        0);
        // With no readable content nothing is renamed or written; otherwise the old file becomes
        // .bak before a fresh one is opened.
        if(su_startupSearch!=null) {
          KjFile.Rename(fname, fname + ".bak", true);
          // A line is changed only when it starts with "#search:" (ignoring case) and contains
          // key="keyword" with the keyword's quotes escaped.
          string keyw = " key=\""
                        + KjString.escapeQuote(info[0]) + "\"";
          KjLog log_startupSearch_w =
                            new KjLog(fname, true);
          log_startupSearch_w.writeText_openAfresh(/* codeName */ null,
                                                 /* lock */ true);

          for(;;) {
            string s2 = su_startupSearch.getTop(true);
            if(s2 == null) break;
            if(s2.StartsWith("#search:",
                             StringComparison.OrdinalIgnoreCase)
               && s2.IndexOf(keyw) >= 0) {

              TripleStr cline = null;
              {
                KjString ks = new KjString(s2);
                // A matched line whose text after ':' does not parse into pairs is written back
                // unchanged.
                if(ks.useLatter(':')) {
                  cline = ks.get_elementValue_bsEsc(true);
                }
              }
              if(cline != null) {
                string tmpsu  = "";
                for(;;) {
                  object[] pair = null;
                  // Type 0 is a bare name and is kept as is; type 1 is name=value. interval takes
                  // the raw field-2 text, not the clamped iv, and tab takes the escaped field-1
                  // text in quotes. Other pairs are copied. A line without an interval pair does
                  // not gain one.
                  int type      = cline.getTop_nM(ref pair, true);
                  if(pair == null) break;
                  string _name  = pair[0] as string;
                  string _elmv  = pair[1] as string;
                  // An empty name ends the rebuild, and later pairs on that line are dropped.
                  if(string.IsNullOrEmpty(_name)) break;
                  if(tmpsu.Length > 0) tmpsu += " ";
                  if(type==0) {
                    tmpsu += _name;
                  }
                  else if(type==1) {
                    if(_name.Equals("interval",
                                    StringComparison.OrdinalIgnoreCase)) {
                      tmpsu = tmpsu + "interval=" + ev2.Select2;
                    }
                    else if(_name.Equals("tab",
                                        StringComparison.OrdinalIgnoreCase)) {
                      tmpsu = tmpsu + "tab=\""
                              + KjString.escapeQuote(ev2.Select1) + "\"";
                    }
                    else {
                      tmpsu = tmpsu + _name + "=" + _elmv;
                    }
                  }
                }
                // For example, a line with interval=300 and tab="A", edited to 600 and B, is
                // written with interval=600 and tab="B" and its other pairs in their original
                // order.
                s2 = "#search: " + tmpsu;
              }
            }
            // Every line, changed or not, is written back in its original order.
            log_startupSearch_w.writeText_one(s2);
          }

          log_startupSearch_w.Close();
        }

        if(twGirlsForm.DebugNow) log(tag + KjString.str_End);
        return;
      }
      catch(Exception ex) {
        eLog(tag + ex.ToString());
      }
    }
    #endregion
  }
}
