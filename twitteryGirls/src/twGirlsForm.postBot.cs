/*
 * Posts a status for one account and manages scheduled AutoPost jobs kept as text files in
 * PostbotDir. postBot_postTweet_cft trims and limits the text, can swap an "Img.Random:" line for
 * an uploaded image link plus text, sends a signed POST, and turns the reply into a user message
 * or a timeline tab update. postBot_Init clears every Cmd_PostBot event in timeEv and registers
 * one event for each "*.settings.txt" file that has a matching ".src.txt". It takes the interval
 * from the settings file and the last-run ticks from ".latest.txt". The new-settings dialog hands
 * its input to a worker thread, which writes the settings file and a template source file and then
 * opens the message editor. Results pass between methods as strings that begin with the OK, NG or
 * NGEX prefix.
 */
namespace twitteryGirls {
  using System;
  using System.Collections;
  using System.IO;
  using System.Diagnostics;
  using System.Runtime.InteropServices;
  using System.Security.Cryptography;
  using System.Threading;
  using System.Windows.Forms;
  using TorveNix;
  using KjFormClassNs;
  using KjUrlShortening;
  using KjTcpIp;
  using oAuthTwit;

  public partial class twGirlsForm : Form {
    //----------------------------------------------------xpTweetBySchedule.cs

    public string postBot_postTweet_cft(AccountContainer ac,
      string tweet_str,
      bool tab_update,
      int popup_flags, string replyto, string[] geo_s = null) {

      //
      // 戻り値:
      //    OK:
      //    NG:{status}: ...
      //    NGEX: ...
      //

      string fname = "[postBot_postTweet_cft]";
      string ret;

      // The whole body runs inside one try, so any exception comes back as NGEX plus the exception
      // text instead of reaching the caller.
      try {
        if (DebugNow) { log(fname + KjString.str_Enter + " tweet_str=" + tweet_str); }

        // Sleep(0) gives up the rest of the time slice to other ready threads before the network
        // work starts.
        System.Threading.Thread.Sleep(0);      // スレッドチェンジ

        oAuthTwitter oAuth = null;
        if (ac != null) oAuth = ac.get_oAuthTwitter();

        // A null account, or one with no oAuth object, shows a modal box and returns the bare NG
        // prefix with no status code.
        if (oAuth == null) {
          MessageBox.Show(
              this,
              "AccountContainer Error" + KjString.CrLf);
          return KjString.NG_PREFIX;
        }

        string url = "http://api.twitter.com/1/statuses/update.xml";

        var kj_tweet_str = new KjString(tweet_str);
        kj_tweet_str.Trim(null, KjString.SpCrLfChars);   // Space, CrLf 削除

        // After spaces and CR/LF are trimmed from both ends, a null text becomes empty so the
        // prefix, length and encode calls below still have a value.
        if (kj_tweet_str.isNull) {
          kj_tweet_str.String = "";
        }

        // Text that starts with "Img.Random:" (case ignored) goes whole to ImgRandom. getImg
        // returns the image path and puts the text to post in resultStr and the host number in
        // serverId.
        if (kj_tweet_str.StartsWith_igC("Img.Random:")) {
          var imgRndm = new ImgRandom(this, kj_tweet_str.String);
          string resultStr;
          int serverId;

          string imgdest = imgRndm.getImg(out resultStr, out serverId);

          log(fname + " getImg() returned " + imgdest + " , server_id=" + serverId + ", text=" + resultStr);

          // An NG result from getImg ends the post, and its message is passed back unchanged.
          if (imgdest.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
            return imgdest;
          }

          string mediaInfResult = null;

          // serverId 1 and any value other than 1 or 2 use the two direct upload methods. Value 2
          // uploads through ftpUpload_geo and then shortens the returned link.
          if (serverId == 1) {
            mediaInfResult = this.mediaUpload_twitpic_cft(ac.LongName, imgdest);
            log(fname + " mediaUpload_twitpic_cft() returned " + mediaInfResult);
          }
          else if (serverId == 2) {
            var ftp = new ftpUpload_geo(this, ac, imgdest, resultStr);

            mediaInfResult = ftp.upload(true);
            log(fname + " ftp.upload() returned " + mediaInfResult);

            var ss = new Bitly(this.Env.WorkDir, this.PROXY, _log);
            var rslt = ss.shorten(mediaInfResult);
            log(fname + " bit.ly URL is: " + rslt);
            // When shortening gives an NG result, the long link from the upload is kept.
            if (rslt.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) == false) {
              mediaInfResult = rslt;
            }
          }
          else {
            mediaInfResult = this.mediaUpload_yfrog_cft(ac.LongName, imgdest);
            log(fname + " mediaUpload_yfrog_cft() returned " + mediaInfResult);
          }

          if (mediaInfResult.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
            return mediaInfResult;
          }

          // The upload result may carry the OK prefix before the link. The prefix is removed, so
          // "OK:abc" with text "hi" becomes the status "abc hi".
          if (mediaInfResult.StartsWith(KjString.OK_PREFIX, StringComparison.Ordinal)) {    // "OK:" で始まっていれば 除去.
            mediaInfResult = mediaInfResult.Substring(KjString.OK_PREFIX.Length);
          }
          kj_tweet_str.String = mediaInfResult + " " + resultStr;
        }

        // Truncation comes before URL encoding, so the 140 limit counts characters of the plain
        // text. A 150-character text keeps its first 140.
        if (kj_tweet_str.Length > 140)
          kj_tweet_str.substring(0, 140, true);

        // The status goes into a name=value form body, so it is percent-encoded as UTF-8 first; a
        // raw '&' or '=' would otherwise split the parameters.
        kj_tweet_str.UrlEncodeX("UTF-8", true, "-_.~", true, "%20");

        string req = "status=" + kj_tweet_str.String;
        // This loop runs at most once and acts as an if with early exit. A null, empty or
        // whitespace-only replyto adds nothing; otherwise the trimmed id is appended as
        // in_reply_to_status_id.
        while (replyto != null) {
          var aa = new KjString(replyto);
          aa.Trim(null, KjString.SpCrLfChars);
          if (aa.NOZLS) break;

          req += "&in_reply_to_status_id=" + aa.String;
          break;
        }
        if (geo_s != null) {
          req += "&lat=" + geo_s[0] + "&long=" + geo_s[1];
        }

        int runtime_count = 0;
        // runtime_count is passed by ref, but its value after the call is not used here.
        ret = oAuth.oAuthWebRequest(
            oAuthTwitter.Method.POST,
            url,
            req,
            ref runtime_count
        );
        log(fname + " resp:" + KjString.CrLf + ret);

        // An NG reply has the form "NG:{status}: ..." given in the header. The two cuts on ':'
        // reduce a copy of it to the status field that is compared below.
        if (ret.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
          var dupflag = false;
          var rstr = new KjString(ret);

          rstr.useLatter(':');
          rstr.useFormer(':');
          var detail_str = getErrorTagContents(ret);

          var msg = "!【" + ac.LongName + "】 ";
          // Only a 403 whose error text contains "Status is a duplicate" counts as a duplicate.
          // Every other failure is reported as a general post error together with
          // errorResultCodeStr's text for the code.
          if (rstr.Equals("403") &&
              detail_str.IndexOf("Status is a duplicate") >= 0) {
            msg += "ツイートが重複しています " + rstr.String + " ";
            msg += detail_str;
            dupflag = true;
          }
          else {
            msg += "ツイートでエラーです " + rstr.String + " ";
            msg += errorResultCodeStr(rstr.String) + " " + detail_str;
          }

          if (DebugNow) {
            msg += "[DEBUG]" + ret;
            log(fname + " dup=" + dupflag + " msg=" + msg);
          }

          // A duplicate shows a message only when bit 0 of popup_flags is set, for example
          // popup_flags 1 or 3. Other errors always call showUserMessage_cft.
          if (dupflag) {      // 重複一致エラーなら、Popup抑止..
            if ((popup_flags & 1) == 1) {
              showUserMessage_cft(msg, ac.LongName + ": Duplicate Post Error, " + rstr.String + " " + errorResultCodeStr(rstr.String));
            }
          }
          else {
            showUserMessage_cft(msg, ac.LongName + ": Post Error, " + rstr.String + " " + errorResultCodeStr(rstr.String));
          }

          // For a duplicate the caller gets "NG:403:DUP:" followed by what is left of the reply
          // after two more cuts on ':'. The caller can tell duplicates from other failures by that
          // prefix.
          if (dupflag) {
            var rstr2 = new KjString(ret);
            rstr2.useLatter(':');
            rstr2.useLatter(':');

            log(fname + KjString.str_End);
            return KjString.NG_PREFIX + "403:DUP:" + rstr2.String;        // 呼び出し元にはDuplicateエラーだと伝えておく..
          }

          log(fname + KjString.str_End);
          return ret;
        }

        // The while(true) runs once. The break exits early when the reply has no status element,
        // which leaves noTab false.
        if (tab_update) {
          bool noTab = false;
          while (true) {
            var resul4 = new KjString(ret);
            ret = resul4.Xml_getElement("status");
            if (string.IsNullOrEmpty(ret)) break;

            // The target tab is named Cmd_Timeline plus the account's screen name. The posted
            // status XML is queued to it through twRecvInfo, and an OK result from Bind marks the
            // update as done.
            var tabname = Cmd_Timeline + ac.ScreenName;
            string pageidstr = targetTab_get_pageIdStr(tabname);
            if (DebugNow) { log(fname + " targetTab_get_pageIdStr(" + tabname + ") returned " + pageidstr); }

            resul4.String = ret;
            var tmp2 = new twRecvInfo(this);
            tmp2.add(
              pageidstr,
              twGirlsForm.resultMsg.Timeline,
              ac.ScreenName,
              resul4.String,
              ac.LongName);

            ret = tmp2.Bind(ac.LongName + ": Tweeted");
            if (ret.StartsWith(KjString.OK_PREFIX, StringComparison.Ordinal))
              noTab = true;

            break;
          }

          // If the tab was not updated, the user is told (the popup text is filled only in debug
          // mode). The account's timeline command is then rescheduled to run now.
          if (noTab == false) {
            var ngm = KjString.NG_PREFIX + ac.LongName + " TweetError " + KjTime.convTicksToString(-1, "");
            string popMsg = null;
            if (DebugNow) {
              popMsg = ngm;
            }

            showUserMessage_cft(popMsg, ngm);
            //    Timeline タブを対象にしてConnectstateを上げなくてはいけないので..
            timeEv.set_nextTick_sync(Cmd_Timeline + ac.ScreenName, KjTime.Now);
          }
        }

        if (DebugNow) { log(fname + KjString.str_End); }

        // Reaching this line returns OK even when the tab update above failed, because the post
        // itself got a non-NG reply.
        ret = KjString.OK_PREFIX;
      }
      catch (Exception e) {
        eLog(fname + e.ToString());
        ret = KjString.NGEX_PREFIX + e.ToString();
      }
      return ret;
    }


    // --Botting---------------------------------------------------------------AutoPost.

    void Menu_Botting_AutoPost_Reload_clicked(
         object sender, EventArgs e
      ) {
      // Loading runs on a Threader thread so file reads and messages don't block the UI.
      // Exceptions from starting the thread are ignored.
      try {
        var th = new Threader(new Threader.X(postBot_Init_th), null);
        th.go();
      }
      catch {
      }
    }

    void postBot_Init_th(object[] prms) {
      try {
        // postBot_Init returns the number of registered jobs, -1 when the folder is missing, or -2
        // when it has no settings files. Any value of 0 or less is reported as "no settings".
        var fe = postBot_Init();

        if (fe > 0) {
          showUserMessage_cft
              (fe + "件のAutoPost設定をロードしました。",
               "AutoPost: Load " + fe + " settings.");
          // When timeline fetching is paused (read1_th_online is false), a second message says
          // AutoPost is inactive too.
          if (read1_th_online == false) {
            Thread.Sleep(4000);      // ★popupがすぐ出ないようにします。
            showUserMessage_cft
               ("TL取得が停止されているので、AutoPostも現在停止しています。",
                "AutoPost: Inactive Now. (TL-getting is pausing now)");
          }
        }
        else {
          showUserMessage_cft
            ("?AutoPost設定はありません。",
             "AutoPost: There is No Settings.");
        }
      }
      catch {
      }
    }

    void Menu_Botting_AutoPost_OpenFolder_clicked(
      object sender, EventArgs e
     ) {
      try {
        // Opens PostbotDir in a new Explorer window; failures are ignored.
        Process.Start("EXPLORER.EXE", "/n, \"" + PostbotDir + "\"");
      }
      catch {
      }
    }


    int postBot_Init() {
      string fname = "[postBot_Init]";
      int result = 0;

      try {
        if (DebugNow) { log(fname + KjString.str_Enter); }

        // Every Cmd_PostBot event is removed first, so a reload replaces the schedule instead of
        // adding a second copy of each job.
        var tmp = timeEv.delEventAll_sync(Cmd_PostBot);

        if (DebugNow) {
          log(fname + " deleted " + tmp + " events");
          LongUtil cooked = null;
          var peekInf = timeEv.getInfo_Events_sync(ref cooked);
          if (peekInf != null)
            peekInf.dump(this._log, fname + "[timeEv Dump]");
        }

        if (KjDir.Exists(PostbotDir) == false) {
          return -1;
        }

        var pclist2 = KjDir.get_fileList(PostbotDir, "*.settings.txt");

        if (pclist2.Length < 1) {
          return -2;
        }

        while (true) {
          // getTop(true) takes the next path from the list, and the loop ends when it returns
          // null.
          var spc = pclist2.getTop(true);
          if (spc == null) break;

          var fi = new KjString(spc);
          // Two extensions and then the folder are cut off, so "dir\morning.settings.txt" gives
          // the job name "morning".
          if (fi.DivideRev(".") == true) fi.useFormer();
          if (fi.DivideRev(".") == true) fi.useFormer();
          if (fi.DivideRev("\\") == true) fi.useLatter();

          // A path that leaves an empty job name is skipped.
          if (fi.not_NOZLS == false) continue;

          var mainsrc = PostbotDir + @"\" + fi.String + ".src.txt";

          // A job needs "<name>.src.txt". If only "<name>.src.txt.stop" exists, the job is
          // disabled and is reported with no popup text; a source file that is missing altogether
          // is reported with a popup. Neither job is registered.
          if (KjFile.Exists(mainsrc) == false) {
            if (KjFile.Exists(mainsrc + ".stop")) {
              mainsrc = "PostBot: 「"+
                postBot_writeSrcfile_getBotId(mainsrc)+
                "」は 停止中(Disable) に設定されています。";
              showUserMessage_cft(null, mainsrc);
              continue;
            }
            mainsrc = "PostBot: FileNotFound \"" + mainsrc + "\"";
            showUserMessage_cft(mainsrc, mainsrc);
            continue;
          }

          string scrname;
          long interval_sec = 60 * 60;

          // An NG or NGEX result skips the job at this point; scrname and interval_sec come from
          // the settings file.
          mainsrc = postBot_readSettings(spc, out scrname, out interval_sec);
          if (mainsrc.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) ||
              mainsrc.StartsWith(KjString.NGEX_PREFIX, StringComparison.Ordinal)) {
            showUserMessage_cft(mainsrc, mainsrc);
            continue;
          }

          long xt = 0;

          // ".latest.txt" holds a packed pair whose second item is the ticks of the last post. A
          // missing or empty file leaves xt at 0.
          string lastinffname = PostbotDir + @"\" + fi.String + ".latest.txt";

          mainsrc = KjLog.readFile2(lastinffname, "UTF-8", KjString.CrLf, true);
          if (string.IsNullOrEmpty(mainsrc) == false) {
            string[] sv = KjString.yinyangUnpack(mainsrc);
            if (sv == null) sv = new string[2];

            if (DebugNow) { log(fname + "[" + fi.String + "] lastInf[1]=" + sv[1]); }

            if (sv != null && sv.Length >= 2)
              KjString.convToInteger64(sv[1], ref xt);
          }

          // The first run is the last post plus the interval in ticks; an interval of 3600 adds
          // one hour of ticks.
          xt += KjTime.convSecToTicks(interval_sec);

          // The event name is Cmd_PostBot followed by the packed pair (screen name, job name), so
          // both values travel in the name itself.
          var scrnameYp = new string[2] {
                scrname,
                fi.String
              };

          mainsrc = KjString.yinyangPack(scrnameYp);

          // The event is registered to fire first at xt and then repeat every interval_sec
          // seconds.
          timeEv.regEvent_sync(Cmd_PostBot + mainsrc, xt, interval_sec);

          if (DebugNow) {
            log(fname + "[" + fi.String + "]" +
                " Now=" + KjTime.Now +
                " reg_event_sync(" + Cmd_PostBot + mainsrc + ", " + xt + ", " + interval_sec + ")");
          }

          result++;
        }

        if (DebugNow) { log(fname + KjString.str_End); }
      }
      catch (Exception e) {
        eLog(fname + e.ToString());
      }
      return result;
    }

    string postBot_readSettings(string fname,
        out string scrname, out long interval_sec) {

      // The settings file holds one packed pair: the screen name and the interval in seconds. The
      // method returns OK, NG with a message, or NGEX, and scrname stays null on every failure.
      scrname = null;
      interval_sec = 60 * 60;

      string str;
      try {
        if (KjFile.Exists(fname) == false) {
          str = "AutoPost @" + scrname + ": File NotFound \"" + fname + "\"";
          return KjString.NG_PREFIX + str;
        }

        str = KjLog.readFile2(fname, "UTF-8", KjString.CrLf, true);

        var fi = KjString.yinyangUnpack(str);
        if (fi == null) {
          str = "AutoPost @" + scrname + ": File Error \"" + fname + "\"";
          return KjString.NG_PREFIX + str;
        }
        if (fi.Length < 2) {
          str = "AutoPost @" + scrname + ": File Error \"" + fname + "\"";
          return KjString.NG_PREFIX + str;
        }

        // The interval is parsed before the name is checked, so interval_sec can already be
        // changed when an error is returned.
        KjString.convToInteger64(fi[1], ref interval_sec);

        if (string.IsNullOrEmpty(fi[0])) {
          str = "AutoPost @" + scrname + ": ScreenName Error \"" + fname + "\"";
          return KjString.NG_PREFIX + str;
        }

        // The name is trimmed of the characters in ScreenNameFilter.TrimCharsForScrname; a name
        // made only of those characters fails the next check.
        scrname = fi[0].Trim(ScreenNameFilter.TrimCharsForScrname);

        if (string.IsNullOrEmpty(scrname)) {
          str = "AutoPost @" + scrname + ": ScreenName Error \"" + fname + "\"";
          return KjString.NG_PREFIX + str;
        }

        str = KjString.OK_PREFIX;
      }
      catch (Exception e) {
        str = KjString.NGEX_PREFIX + e.ToString();
      }
      return str;
    }

    // --Botting-AutoPost-------------------------------------------------------.

    void Menu_Botting_AutoPost_New_clicked(
     object sender, EventArgs e
     )
     {

      postBotSettingsDialog();
    }

    /// <summary>
    /// Callback for the dialog's "Info" button on field 1. It shows the description for the
    /// selected account, and it returns false on any exception, including an argument that is not
    /// an InputEndEventArgs.
    /// </summary>
    bool postBotSettingsDialog_showUserDescr(
        object selInfo
        ) {
      try {
        var eev = selInfo as InputEndEventArgs;
        var scrn = ScreenNameFilter.convToScrname(eev.Select1);

        Udesc.showDescription(scrn, false);

        return true;
      }
      catch {
        return false;
      }
    }

    public void postBotSettingsDialog() {
      const string fname = "[postBotSettingsDialog]";

      try {
        log(fname + KjString.str_Enter);

        // The dialog opens 10 pixels right of and below the form's corner.
        KjInputForm setDialog = new KjInputForm(Left + 10, Top + 10,
            "AutoPostの設定を新規に作成します。",
            "Create New AutoPost Settings",
            Env
            );

        if (DebugNow) {
          setDialog.Log = this._log;
        }

        var result1 = new StringUtil(null, 0);

        // The account list is the user's own long names, then an empty entry, then the accounts
        // gathered by powerRetweet. A length under 2 means the list holds only the blank entry.
        MyAccounts.get_MyLongnameList_ex(ref result1, true, null);

        result1.add(string.Empty);

        powerRetweet.collectAccountInfo(this, ref result1);

        if (result1.Length < 2) {
          MessageBox.Show(this, "アカウントの登録がありません");
          return;
        }

        setDialog.set_selectList(1, ref result1, "Account: アカウント",
            KjInputForm.SelectorType.SPECIFY_INDICES,
            4096);

        setDialog.set_userFunc(1, "Info", postBotSettingsDialog_showUserDescr);

        setDialog.P_MinLength[1] = 3;

        setDialog.add_onChageAction(1,
            "<n:2", "1", 2,
            "str1:$STR$ AutoPost");

        var result2 = new StringUtil(null, 0);
        setDialog.set_selectList(2, ref result2,
            "Name: AutoPost名 (識別用)", false);

        setDialog.P_CheckMode[2] = KjInputForm.CheckFlags.DONT_ALLOW_ANY_BLANK;

        setDialog.P_MinLength[2] = 1;
        setDialog.P_MaxLength[2] = 128;

        // Each entry begins with a number of minutes, and the text after it is only a label. The
        // field also accepts typed values and limits them to at least 5.
        var result3 = new StringUtil(null, 0);
        result3.add("60   (1時間間隔)");
        result3.add("90   (90分)");
        result3.add("120  (2時間)");
        result3.add("180  (3時間)");
        result3.add("240  (4時間)");
        result3.add("300  (5時間)");
        result3.add("360  (6時間)");
        result3.add("480  (8時間)");
        result3.add("600  (10時間)");
        result3.add("720  (12時間)");
        result3.add("1440 (24時間)");

        setDialog.set_selectList(3, ref result3,
            "Interval: Post間隔 (分,5～)", false
            );

        setDialog.set_intRange(3, 5, int.MaxValue);
        setDialog.P_TrimChars[3] = KjString.SpCrLfString;
        setDialog.P_TailChars[3] = KjString.SpCrLfString;

        KjInputForm.InputEndEventHandler ieh =
            (postBotSettingsDialogEv);
        // The dialog is shown modeless, so its result arrives later through
        // postBotSettingsDialogEv.
        setDialog.addEv_OnInputEnd(ieh);

        setDialog.Obligatory = 1 | 2 | 4;       // Account, Name, Interval の入力を強制する..
        setDialog.TopLevel = true;
        setDialog.Show(this);
      }
      catch (Exception e) {
        if (DebugNow) { MessageBox.Show(this, fname + e.ToString()); }
        eLog(fname + e.ToString());
      }
    }



    private void postBotSettingsDialogEv(
       object s, InputEndEventArgs ev1) {

      try {
        // A cancelled dialog does nothing. Accepted input is handled on a Threader thread with
        // priority -1, and the event args are its only parameter.
        if (ev1.result == false) {
          return;
        }

        var xx = new Threader.X(postBotSettingsDialog_th);
        var th = new Threader(xx, new object[] { ev1 });
        th.priority = -1;
        th.go();
      }
      catch (Exception e) {
        if (DebugNow) { MessageBox.Show(this, e.ToString()); }
        eLog(e.ToString());
      }
    }



    private void postBotSettingsDialog_th(object[] prms) {
      string fname = "[postBotSettingsDialog_th]";

      try {
        log(fname + KjString.str_Enter);

        var ev1 = prms[0] as InputEndEventArgs;
        // The chosen account becomes a screen name, which is used in the default job name and
        // stored in the settings file.
        var macroName_scrname = ScreenNameFilter.convToScrname(ev1.Select1);

        // マクロ名をつくる．スペースやドット(ピリオド)などの区切り文字列はここでは禁止。
        var macroName = new KjString(ev1.Select2);
        // Spaces, CR/LF and dots are trimmed so the name cannot start or end with a separator. An
        // empty result falls back to "AutoPost @" plus the screen name.
        macroName.Trim(null, KjString.SpCrLfString + ".");
        if (macroName.NOZLS) {
          macroName.String = "AutoPost @" + macroName_scrname;
        }

        // Reserved suffixes are stripped again and again until none is left, so a name cannot
        // clash with the job's file names. For example, "job.src.txt" loses ".txt" and then ".src"
        // and ends as "job".
        string[] tails = { ".txt", ".settings", ".latest", ".src" };
        bool tmp_flag = false;

        do {
          tmp_flag = false;
          for (int i = 0; i < tails.Length; i++) {
            if (macroName.EndsWith_igC(tails[i])) {
              if (macroName.DivideRev(".") == true)
                macroName.useFormer();

              macroName.Trim(null, KjString.SpCrLfString + ".");

              if (macroName.NOZLS) {
                macroName.String = "AutoPost @" + macroName_scrname;
              }
              tmp_flag = true;
            }
          }
        }
        while (tmp_flag == true);

        // postファイルを新規に作成する
        var tmp = PostbotDir + @"\" + macroName.String + ".settings.txt";

        // A settings file that already exists under this name stops the process with a message,
        // and nothing is overwritten.
        if (KjFile.Exists(tmp)) {
          showUserMessage_cft(
              "?既に「" + macroName.String + "」の名前で設定があります。別の名前を指定してください。",
              ev1.Select1 + ": AutoPost Name \"" + macroName.String + "\" is alredy taken, choose another name");
          return;
        }
        // 間隔値
        int minute_i = 60;
        // The interval is read in minutes and stored in seconds, the unit postBot_readSettings
        // returns; 90 becomes 5400.
        KjString.convToInteger32(ev1.Select3, ref minute_i);
        minute_i *= 60;


        // The new settings file gets one packed line (screen name, seconds), the same format that
        // postBot_readSettings unpacks.
        var klog = new KjLog(tmp, true);        // ファイル作成
        klog.writeText_openAfresh(null, true);

        string[] strlist = new string[2] {
                macroName_scrname,
                minute_i+""        // 間隔
        };
        klog.writeText_one(KjString.yinyangPack(strlist));
        klog.Close();

        //
        var src1 = PostbotDir + @"\" + macroName.String + ".src.txt";

        // The template is written with backup on, so an existing source file is first renamed to
        // ".bak".
        postBot_createSrcfile(src1, true);        // Template text

        showUserMessage_cft(
            ev1.Select1 + KjString.CrLf +
            "Auto Post「" + macroName.String + "」を新規に設定しました。" + KjString.CrLf +
            "ツイート内容は「" + src1 + "」に設定してください。",
            ev1.Select1 + ": AutoPost \"" + macroName.String + "\" is created");

        // The template is read back and opened in postBot_editPostMsgDialog along with its path,
        // so the edits are saved to that file.
        var pbinf = postBot_readSrcfile(src1);

        execDlg_p2(new DLG_p2(postBot_editPostMsgDialog), pbinf, src1);

        log(fname + KjString.str_End);
      }
      catch (Exception e) {
        if (DebugNow) { MessageBox.Show(this, fname + e.ToString()); }
        eLog(fname + e.ToString());
      }
    }


    // ●create new postSettings file.

    /// <summary>
    /// PostBot SourceFile Templateを作成する.
    /// 　主にユーザが最初に編集する、Post内容ファイルのひな形を作成する。
    /// </summary>
    /// <param name="src_file">primary postfile path</param>
    private bool postBot_createSrcfile(string src_file, bool bkup) {
      try {

        if (bkup) {
          KjFile.Rename(src_file, src_file + ".bak");
        }

        var po = new KjLog(src_file, true);

        if (po.writeText_openAfresh(null, true) == false)
          return false;

        po.writeText_one("001: (このファイルのエンコードは UTF-8 です)");
        po.writeText_one("002: (これは AutoPostメッセージのサンプルです)");
        po.writeText_one("003: (This file is: " + po.FileName + ")");

        for (int i = 4; i <= 32; i++) {
          po.writeText_one(i.ToString("000") + ": (" + i + "行目)");
        }

        po.Close();
        return true;
      }
      catch {
        return false;
      }
    }             // postBot_createSrcfile() ここまで


    /// <summary>
    /// PostBot Source File を読込む。
    /// </summary>
    private StringUtil postBot_readSrcfile(string fname) {

      string str;
      // Each line keeps only the text after ':' and is trimmed of spaces, CR/LF and the LRM mark;
      // blank results are dropped. The method returns null for a missing file, a failed open, no
      // usable lines or an exception, so callers must check for null.
      var result = new StringUtil(null, 0);

      try {
        if (KjFile.Exists(fname) == false) {
          return null;
        }

        var po = new KjLog(fname, false);
        if (po.readText_open(null) == false) return null;

        while ((str = po.ReadLine()) != null) {
          var ss = new KjString(str);
          ss.useLatter(':');
          ss.Trim(null, KjString.SpCrLfLrmChars);         // Lrm == 0x200E

          if (ss.not_NOZLS) result.add(ss.String);
        }
        po.Close();

        if (result.Length < 1) return null;
        return result;
      }
      catch {
        return null;
      }
    }               // postBot_readSrcfile


    /// <summary>
    /// 新規作成、または編集された PostBot Source File を格納する
    /// </summary>
    private int postBot_writeSrcfile(
      string fname, bool bkup,
      string str, out string emsg) {

      emsg = "";

      try {
        string buf;

        // Splits the edited text into lines. Every non-blank line is renumbered into the user's
        // file, and only the accepted lines go to a copy under Env.WorkDir. emsg gathers the
        // reasons lines were rejected.
        var src = new StringUtil(null, 0);
        src.split_byLine(str);

        // ファイル名を用意
        var dat = KjFile.get_fInfStrings(fname);
        var fp = Env.WorkDir + @"\" + dat[1] + ".txt";

        var po = new KjLog(fp, true);           // 連番つきソース
        po.writeText_openAfresh(null, true);

        if (bkup) {
          KjFile.Rename(fname, fname + ".bak");
        }

        var op = new KjLog(fname, true);        // 連番登録前ソース
        op.writeText_openAfresh(null, true);

        // no_o numbers every line of the user's file, while no_p numbers only accepted lines, so
        // the copy's numbering has no gaps.
        int no_o = 1;             // 連番
        int no_p = 1;

        var dp = new Hashtable();

        while (true) {
          buf = src.getTop(true) as string;
          if (buf == null) break;

          buf = buf.Trim(KjString.SpCrLfChars);
          if (string.IsNullOrEmpty(buf)) continue;
          var reject_flag = false;

          op.writeText_one(no_o.ToString("000") + ": " + buf);

          // The Hashtable keeps each line seen so far. A repeated line is reported and rejected,
          // and its first occurrence stays.
          if (dp.Contains(buf)) {
            emsg += "[!][" + no_o + "] 行の重複があります。" +
              "Duplicate,  \"" + buf + "\"" + KjString.CrLf;
            reject_flag = true;
          }
          else {
            try {
              dp[buf] = null;
            }
            catch {
            }
          }

          // For a line whose first character is 0x2648, only the part after the first space is
          // checked: it is rejected if that part is over 140 and does not start with
          // "Img.Random:". Any other long line passes only when it starts with "Img.Random:",
          // because that text is replaced at post time.
          if (buf.Length > 140) {
            var tweetstr = buf;
            if (tweetstr[0] == 0x2648) {
              var msr = new KjString(tweetstr);
              msr.useLatter(' ');
              if (msr.StartsWith_igC("Img.Random:") == false && msr.Length > 140) {
                emsg += "[!][" + no_o + "] 長すぎる行があります。" + msr.Length +
                  " chars, \"" + buf + "\"" + KjString.CrLf;
                reject_flag = true;
              }
            }
            else if (buf.StartsWith(@"Img.Random:", StringComparison.OrdinalIgnoreCase) == false) {
              emsg += "[!][" + no_o + "] 長すぎる行があります。" + buf.Length +
                " chars, \"" + buf + "\"" + KjString.CrLf;
              reject_flag = true;
            }
          }

          if (reject_flag == false) {
            po.writeText_one(no_p.ToString("000") + ": " + buf);
            no_p++;
          }
          no_o++;
        }

        op.Close();
        po.Close();

        // When any line was rejected, emsg also says where the filtered copy was written.
        if (emsg.Length > 0) {
          emsg = emsg + KjString.CrLf +
            "エラー行を除外したヴァージョンを \"" +
            po.FileName +
            "\" に作成しています。" + KjString.CrLf;
        }

        // Returns the number of non-blank lines; 5 such lines leave no_o at 6 and return 5. An
        // exception returns -1.
        return no_o - 1;

      }
      catch {
        return -1;
      }
    }             // postBot_writeSrcfile() ここまで


  }
}
