/*
 * Checks each managed account by fetching its public profile page and sorts the result into
 * suspended, server error or fine. It writes a report for each account into a StringBuilder
 * supplied by the caller, and moves the files of suspended sub-accounts and unused icons into
 * desktop folders. suspendChecker_cft and suspendCheck both rely on suspendChecker_httpGet, which
 * follows redirects with one cookie jar and hands back the last HttpAccess through an out
 * parameter. Two settings dialogs, one for the mention macro file and one for the follow NG list,
 * follow the same path: a thread method passes a long name to _f1.execDlg_p2, the builder shows a
 * non-modal KjInputForm carrying that name in UserStr0, and its end handler starts a Threader on
 * the submitted values.
 */
using System;
using System.Windows.Forms;
using TorveNix;
using KjFormClassNs;
using oAuthTwit;
using KjTcpIp;

namespace twitteryGirls
{
  public partial class accountSettings
  {
    /// <summary>
    /// Returns OK_PREFIX once every account has been processed, even when some checks failed; each
    /// account's outcome is reported only through the counters, the log and user messages. The
    /// counters are zeroed first, so they are valid on every return path. An empty account list
    /// returns NG_PREFIX plus "NoAccounts". Any exception returns NGEX_PREFIX plus its text, with
    /// the counts kept as far as they got.
    /// </summary>
    private string suspendChecker_cft(out int ng_count, out int sus_count, out int ok_count, ref System.Text.StringBuilder log)
    {
      string my_tag = "[suspendChecker_cft]";
      string rv_str = "";

      ng_count = 0;
      sus_count = 0;
      ok_count = 0;

      try
      {
        if (twGirlsForm.DebugNow)
        {
          this.log(my_tag + KjString.str_Enter);
        }

        // Because log is passed by ref, a null from the caller is replaced here, and the new
        // builder is what the caller holds afterwards.
        if (log == null)
        {
          log = new System.Text.StringBuilder();
        }

        StringUtil myLongs_su = _f1.MyAccounts.get_MyLongnameList();
        // The account list goes by reference to collectAccountInfo before the emptiness check
        // below, so the check applies to whatever list that call leaves. groupLongs_ts may be
        // null, in which case every file move and every icon line below is skipped.
        TripleStr groupLongs_ts = powerRetweet.collectAccountInfo(_f1, ref myLongs_su);

        if (myLongs_su == null || myLongs_su.Length < 1)
        {
          return KjString.NG_PREFIX + "NoAccounts";
        }

        if (groupLongs_ts != null)
        {
          if (twGirlsForm.DebugNow)
          {
            groupLongs_ts.Log = this._log;
            groupLongs_ts.dump(my_tag + "[SubAccDump]");
          }

          // Each unused icon file is moved under its own name and extension to a fixed desktop
          // folder; a file is skipped when KjDir.Exists does not report that folder as available.
          StringUtil su3 = powerRetweet.collectUnuseIcons(_f1);

          if (su3 != null && su3.Length > 0)
          {
            string f;

            // Runs until getTop returns null; destPath is rebuilt on each pass but its value never
            // changes.
            while ((f = su3.getTop(true)) != null)
            {
              string destPath = KjDir.DesktopDirectory + @"\" + "使用されないサブアカウント用アイコン";

              if (KjDir.Exists(destPath, true))
              {
                // get_fInfStrings yields folder, name and extension at indices 0, 1 and 2, as the
                // .bak path built later shows, so the moved file keeps its name.
                string[] wc = KjFile.get_fInfStrings(f);
                KjFile.Rename(f, destPath + @"\" + wc[1] + "." + wc[2], true);
              }
            }
          }
        }

        if (twGirlsForm.DebugNow)
        {
          myLongs_su.dump(_log, my_tag + "(LongnameDump)");
        }

        string my_ln;

        // One pass per long name, which is converted to a screen name for the request URL and for
        // the page-content test.
        while ((my_ln = myLongs_su.getTop(true)) != null)
        {
          string my_scrname = ScreenNameFilter.convToScrname(my_ln);
          string httpUrl = "http://twitter.com/" + my_scrname;
          HttpAccess acc = null;
          int i;

          // Makes up to ten fetches with 250 ms pauses and stops early on an NG result or on a
          // page whose trimmed body is not empty. If all ten return OK with an empty body, rv_str
          // stays OK and the empty body later fails the screen-name test, so the account is
          // reported as a temporary error.
          for (i = 0; i < 10; i++)
          {
            rv_str = suspendChecker_httpGet(my_scrname, out acc);

            if (rv_str.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
            {
              break;
            }

            string s = null;

            if (acc != null)
            {
              s = acc.PageTextBody;
            }

            if (s == null)
            {
              s = "";
            }

            s = s.Trim(KjString.SpCrLfChars);

            if (!String.IsNullOrEmpty(s))
            {
              break;
            }

            System.Threading.Thread.Sleep(250);
          }

          // Both lines are written for every account. An NG fetch result adds nothing more, so
          // such an account counts toward none of the three counters.
          log.Append("Account: " + my_ln + "  " + httpUrl + KjString.CrLf);
          log.Append(" http-get: " + rv_str + KjString.CrLf);

          // Used as a block that runs at most once, since every path ends in break. The break in
          // the suspended case leaves before ng_count++, so a suspended account adds to sus_count
          // only. The error cases add to ng_count and go on to the icon log lines.
          while (rv_str.StartsWith(KjString.OK_PREFIX, StringComparison.Ordinal))
          {
            if (acc == null)
            {
              break;
            }


            // rv_str is reused here: from this point it holds the page body, not the status
            // string.
            rv_str = acc.PageTextBody;

            if (rv_str == null)
            {
              rv_str = "";
            }

            rv_str = rv_str.Trim(KjString.SpCrLfChars);

            // A body that contains the screen name (ignoring case) counts as a normal
            // profile; otherwise the body is matched against suspension and server-error markers.
            // For example, a page containing "has been suspended" in any letter case sets is_susp,
            // and suspension outranks both error flags.
            if (rv_str.IndexOf(my_scrname, StringComparison.OrdinalIgnoreCase) < 0)
            {
              bool is_susp = false;
              bool is_er1 = false;
              bool is_er2 = false;

              if (rv_str.IndexOf("://twitter.com/suspended", StringComparison.OrdinalIgnoreCase) >= 0)
              {
                is_susp = true;
              }

              if (rv_str.IndexOf("://twitter.com/account/suspended", StringComparison.OrdinalIgnoreCase) >= 0)
              {
                is_susp = true;
              }

              if (rv_str.IndexOf("has been suspended", StringComparison.OrdinalIgnoreCase) >= 0)
              {
                is_susp = true;
              }

              if (rv_str.IndexOf(">凍結済みアカウント</", StringComparison.OrdinalIgnoreCase) >= 0)
              {
                is_susp = true;
              }

              if (rv_str.IndexOf("<h2>Something is technically wrong.</h2>", StringComparison.OrdinalIgnoreCase) >= 0)
              {
                is_er1 = true;
              }

              if (rv_str.IndexOf("<h2>Twitter is over capacity.</h2>", StringComparison.OrdinalIgnoreCase) >= 0)
              {
                is_er2 = true;
              }

              if (is_susp)
              {
                log.Append(" check: BANNED (アカウントが凍結されています)" + KjString.CrLf);
                _f1.showUserMessage_cft(null, my_ln + ": Account is BANNED, " + httpUrl, true);
                sus_count++;

                // Runs at most once. The second string stored for this screen name is treated as a
                // file path. If that file exists and the desktop folder is available, the file and
                // a same-named ".bak" beside it are moved there, followed by the file named by the
                // third string if it exists. Any missing piece stops the moves after it.
                while (groupLongs_ts != null)
                {
                  string f1_fullPath = groupLongs_ts.get2ndString_igC(my_scrname); // フルパス

                  if (!KjFile.Exists(f1_fullPath, false))
                  {
                    break;
                  }

                  string destPath = KjDir.DesktopDirectory + @"\" + "凍結されたサブアカウント";

                  if (!KjDir.Exists(destPath, true))
                  {
                    break;
                  }

                  string[] wcs = KjFile.get_fInfStrings(f1_fullPath);
                  KjFile.Rename(f1_fullPath, destPath + @"\" + wcs[1] + "." + wcs[2], true);
                  // The .bak path is built from the original folder, because the main file has
                  // already been moved out of it.
                  string dlgFpath = wcs[0] + @"\" + wcs[1] + "." + wcs[2] + ".bak";
                  KjFile.Rename(dlgFpath, destPath + @"\" + wcs[1] + "." + wcs[2] + ".bak", true);

                  while (groupLongs_ts != null)
                  {
                    string f2_fullPath = groupLongs_ts.get3rdString_igC(my_scrname); // フルパス

                    if (!KjFile.Exists(f2_fullPath, false))
                    {
                      break;
                    }

                    string[] wc = KjFile.get_fInfStrings(f2_fullPath);
                    KjFile.Rename(f2_fullPath, destPath + @"\" + wc[1] + "." + wc[2], true);
                    break;
                  }

                  break;
                }

                break;
              } // SUS
              else if (is_er1)
              {
                log.Append(" check: NG (サーバーで何か技術的なエラーです)" + KjString.CrLf);
                _f1.showUserMessage_cft(null, my_ln + ": Server Error, " + httpUrl, true);
              }
              else if (is_er2)
              {
                log.Append(" check: NG (サーバーの負荷が高いためアクセスできません)" + KjString.CrLf);
                _f1.showUserMessage_cft(null, my_ln + ": Over Capacity Error, " + httpUrl, true);
              }
              else
              {
                // Any other page without the screen name is reported as a temporary error; in
                // debug mode the raw response is saved to the desktop under a name made from the
                // long name by KjString.FilenameCharsConvert.
                log.Append(" check: NG (現在、一時的に表示できません)" + KjString.CrLf);
                _f1.showUserMessage_cft(null, my_ln + ": Temporary Error, " + httpUrl, true);

                if (twGirlsForm.DebugNow)
                {
                  acc.get_recvBinary(KjDir.DesktopDirectory + @"\" + "TemporaryError " + KjString.FilenameCharsConvert(my_ln, 2) + ".htm");
                }
              }

              ng_count++;

              // Runs at most once and only logs. It writes the icon file name when the third
              // string names an existing file, "(not found)" when it does not, and nothing at all
              // when the second string is empty. The block after the OK line does the same.
              while (groupLongs_ts != null)
              {
                string ico_url = groupLongs_ts.get2ndString_igC(my_scrname); // ico_url

                if (String.IsNullOrEmpty(ico_url))
                {
                  break;
                }

                string f2_fullPath = groupLongs_ts.get3rdString_igC(my_scrname); // フルパス

                if (KjFile.Exists(f2_fullPath, false))
                {
                  string[] wc = KjFile.get_fInfStrings(f2_fullPath);
                  log.Append(" icon: " + wc[1] + "." + wc[2] + KjString.CrLf);
                }
                else
                {
                  log.Append(" icon: (not found)" + KjString.CrLf);
                }

                break;
              }

              break;
            } // sn チェック NG

            // Reached only when the body contains the screen name.
            log.Append(" check: OK" + KjString.CrLf);
            ok_count++;

            while (groupLongs_ts != null)
            {
              string ico_url = groupLongs_ts.get2ndString_igC(my_scrname); // ico_url

              if (String.IsNullOrEmpty(ico_url))
              {
                break;
              }

              string f2_fullPath = groupLongs_ts.get3rdString_igC(my_scrname); // フルパス

              if (KjFile.Exists(f2_fullPath, false))
              {
                string[] wc = KjFile.get_fInfStrings(f2_fullPath);
                log.Append(" icon: " + wc[1] + "." + wc[2] + KjString.CrLf);
              }
              else
              {
                log.Append(" icon: (not found)" + KjString.CrLf);
              }

              break;
            }

            break;
          } //  while(rv_str.StartsWith(KjString.OK_PREFIX))

          // A blank line separates each account's block in the report.
          log.Append(KjString.CrLf);
        } //  'foreach' accounts

        if (twGirlsForm.DebugNow)
        {
          this.log(my_tag + KjString.str_End);
        }

        return KjString.OK_PREFIX;
      }
      catch (Exception e1)
      {
        this.log(my_tag + e1.ToString());

        return(KjString.NGEX_PREFIX + e1.ToString());
      }
    }

    /// <summary>
    /// Checks a single screen name with up to six fetches and a 1 s pause between them. Unlike the
    /// batch loop, an NG fetch is retried too, and a body starting with the error text tested in
    /// the loop also counts as a miss. After the loop, an NG status is returned as it is; otherwise
    /// the body must contain the screen name, ignoring case, to return OK_PREFIX. No suspension
    /// markers are examined here, so a suspended page and an error page both come back as
    /// BadContents.
    /// </summary>
    public string suspendCheck(string my_scrname)
    {
      string my_tag = "[suspendCheck][" + my_scrname + "]";
      string ss = null;

      try
      {
        if (twGirlsForm.DebugNow)
        {
          log(my_tag + KjString.str_Enter);
        }

        string httpUrl = "http://twitter.com/" + my_scrname;
        HttpAccess acc = null;
        int i;

        for (i = 0; i < 6; i++)
        {
          if (twGirlsForm.DebugNow)
          {
            log(my_tag + "[i=" + i + "] Checking ... ");
          }

          ss = suspendChecker_httpGet(my_scrname, out acc);

          if (!ss.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) && acc != null)
          {
            ss = acc.PageTextBody;

            if (ss == null)
            {
              ss = "";
            }

            ss = ss.Trim(KjString.SpCrLfChars);

            if (ss.Length > 0 && !ss.StartsWith("Error: <b>twitter.com<", StringComparison.OrdinalIgnoreCase))
            {
              break;
            }
          }

          if (twGirlsForm.DebugNow)
          {
            log(my_tag + "[i=" + i + "] Let's Retry...");
          }

          System.Threading.Thread.Sleep(1000);

          // iのループエンド
        }

        // check.. 

        if (ss.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
        {
          if (twGirlsForm.DebugNow)
          {
            log(my_tag + KjString.str_End + " (" + ss + ")");
          }

          return ss;
        }

        // Guards the body read below, which needs the last HttpAccess.
        if (acc == null)
        {
          return KjString.NG_PREFIX + "ACC_NULL:";
        }

        ss = acc.PageTextBody;
        if (ss == null)
        {
          ss = "";
        }
        ss = ss.Trim(KjString.SpCrLfChars);

        // When the name is missing, the whole body is written to the error log together with the
        // NG text.
        if (ss.IndexOf(my_scrname, StringComparison.OrdinalIgnoreCase) < 0)
        {
          string rv_str = KjString.NG_PREFIX + "BadContents: Keyword NotFound, " + "\"" + my_scrname + "\"";
          eLog(my_tag + rv_str + KjString.CrLf + ss);

          return rv_str;
        }

        if (twGirlsForm.DebugNow)
        {
          log(my_tag + KjString.str_End);
        }

        return KjString.OK_PREFIX;
      }
      catch (Exception e1)
      {
        eLog(my_tag + e1.ToString());

        return(KjString.NGEX_PREFIX + e1.ToString());
      }
    }

    /// <summary>
    /// Fetches the profile URL and follows redirects by hand for up to 16 hops. Each hop builds a
    /// fresh HttpAccess with the shared cookie jar and the proxy settings, tries getWebPage up to
    /// six times with 500 ms pauses, then merges the received cookies back into the jar.
    /// isRelocated returning null ends the loop; a non-empty string becomes the next URL, and an
    /// empty one repeats the same URL. OK_PREFIX is returned even after 16 redirecting hops, with
    /// acc holding the last response; failures return NG_PREFIX, never NGEX_PREFIX.
    /// </summary>
    private string suspendChecker_httpGet(string scrname, out HttpAccess acc)
    {
      string my_tag = "[suspendChecker_httpGet]";
      // The out parameter has to be assigned on every path, including the exception path.
      acc = null;

      try
      {
        if (twGirlsForm.DebugNow)
        {
          log(my_tag + KjString.str_Enter + " Getting " + scrname + " Now...");
        }

        string edited = null;
        string httpUrl = "http://twitter.com/" + scrname;
        // A single cookie jar lives across all hops, so cookies set by a redirecting page are sent
        // to the next URL.
        TripleStr cookies = new TripleStr(0);
        int max_relocates = 3;
        int i;

        for (i = 0; i < 16; i++)
        {
          // httpUrl may have been replaced by a redirect target, so it is checked again on every
          // hop.
          if (KjString.isNOZLS(httpUrl))
          {
            return KjString.NG_PREFIX + " httpUrl is NOZLS";
          }

          acc = new HttpAccess(oAuthTwitter.web_UserAgent, httpUrl, (string)null, false, _f1.Env.WorkDir);

          if (twGirlsForm.DebugNow)
          {
            acc.log = _log;
          }

          acc.Header_AcceptLang = oAuthTwitter.web_AcceLang;
          acc.Header_AcceptChar = "Shift_JIS,utf-8;q=0.7,*;q=0.7";
          acc.Header_NoCache = false;

          string host;
          int port;
          bool isHttps;

          // The proxy object picks host, port and whether the connection is https for this URL;
          // isHttps is then passed on to getWebPage.
          _f1.PROXY.getServer(httpUrl, out host, out port, out isHttps);

          if (!acc.init_getHeader(host, port, _f1.PROXY.AbsoluteURI, true))
          {
            return KjString.NG_PREFIX + " init_getHeader() returned false";
          }

          acc.setCookie(cookies, httpUrl);

          bool f = false;
          int ii;

          for (ii = 0; ii < 6; ii++)
          {
            if (acc.getWebPage(60, 256, isHttps))
            {
              f = true;
              break;
            }

            eLog(my_tag + " ? getWebPage(), ii=" + ii + " httpUrl=" + httpUrl);
            System.Threading.Thread.Sleep(500);

          } //  ii のループエンド

          if (!f)
          {
            return KjString.NG_PREFIX + "GetError: ? getWebPage()";
          }

          acc.receivedCookies(ref cookies);
          // max_relocates is passed unchanged on every hop; the number of hops itself is limited
          // by i.
          edited = acc.isRelocated(max_relocates);

          if (edited == null)
          {
            break;
          }

          if (edited.Length > 0)
          {
            httpUrl = edited;
          }

          if (twGirlsForm.DebugNow)
          {
            log(my_tag + "[" + i + "] TryLoop. httpUrl=" + httpUrl);
          }

          // i のループエンド
        }

        // ここでおしまいです。

        if (twGirlsForm.DebugNow)
        {
          log(my_tag + KjString.str_End);
        }

        return KjString.OK_PREFIX;
      }
      catch (Exception e1)
      {
        eLog(my_tag + e1.ToString());

        return(KjString.NG_PREFIX + e1.ToString());
      }
    }


    //=============================================================================================
    void TwMacro_th(object[] prms)
    {
      try
      {
        // Thread entry: prms[0] must be the InputEndEventArgs whose Select1 holds the long name.
        // The dialog is then built through _f1.execDlg_p2, and any exception, including a failed
        // cast, is swallowed silently.
        InputEndEventArgs ev1 = (InputEndEventArgs)prms[0];
        string my_longname = ev1.Select1;
        _f1.execDlg_p2(TwMacroDialog, my_longname, null);
      }
      catch
      {
      }
    }

    /// <summary>
    /// Builds and shows a non-modal dialog with one selectable file field for the account's mention
    /// macro. It returns silently if the long name matches no account, and shows a message box then
    /// returns if the macro folder under TwitDir is not available. The long name travels in
    /// UserStr0 so the end handler can find the account again.
    /// </summary>
    void TwMacroDialog(object o_longName, object _dummy)
    {
      string my_tag = "[TwMacroDialog]";

      try
      {
        log(my_tag + TorveNix.KjString.str_Enter);

        string longname = o_longName as string;
        AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(longname, false);

        if (ac == null)
        {
          return;
        }

        string fn = null;
        string d_path = _f1.TwitDir + @"\" + "macro";

        if (!KjDir.Exists(d_path, true))
        {
          System.Windows.Forms.MessageBox.Show("フォルダを作成できません。" + KjString.CrLf + d_path);

          return;
        }

        string titleMsg = longname + ": " + "ツイートマクロの設定。";
        KjInputForm dialog = new KjInputForm(_f1.Left + 10, _f1.Top + 10, titleMsg, ac.LongName + ": " + "Tweet Macro Settings", _f1.Env);

        StringUtil su1 = new StringUtil();

        fn = ac.MentionMacro;

        // The current macro comes first, followed by a hint line that is not a path. Submitting
        // the hint clears the setting, because TwMacroSettings_th keeps only an existing file.
        if (!String.IsNullOrEmpty(fn))
        {
          su1.add(fn);
          su1.add("(※設定を解除する場合は空白を指定します)");
        }

        fn = d_path + "\\MentionMacroSample.txt";

        // The sample macro is written only when it does not exist yet, so edits to it survive
        // later openings; it is always offered after a blank entry.
        if (!KjFile.Exists(fn, true))
        {
          KjLog log = new KjLog(fn, true);
          log.writeText_openAfresh(null, true);
          log.writeText_one(":Start {");
          log.writeText_one(" // メンションマクロのサンプル");
          log.writeText_one(" // ");
          log.writeText_one(" put: \"input.Length=\" input.Length");
          log.writeText_one(" intl[10]=0");
          log.writeText_one(" write open: dir=Dir.Desktop file=\"メンションマクロ実行例.txt\" append=\"true\"");
          log.writeText_one(" while (intl[10] < input.Length) {");
          log.writeText_one("   split: src=input[intl[10]] yinyangPacked strl.index=100 O:length=intl[\"Len\"]");
          log.writeText_one("   write0: intl[10] \" my_account=\" strl[100] \"\\r\\n\"");
          log.writeText_one("   write0: intl[10] \" scrname=\" strl[101] \"\\r\\n\"");
          log.writeText_one("   write0: intl[10] \" text=\" strl[102] \"\\r\\n\"");
          log.writeText_one("   write0: intl[10] \" xml=\" strl[103] \"\\r\\n\"");
          log.writeText_one("   write0: \"\\r\\n\\r\\n\"");
          log.writeText_one("   culc: intl[10]++");
          log.writeText_one("   }");
          log.writeText_one(" write close:");
          log.writeText_one(" end:");
          log.writeText_one(" }");
        }

        su1.add(String.Empty);
        su1.add(fn);

        dialog.set_selectList(1, ref su1, "Menition: メンション取得時のツイートマクロ", false);
        // Field 1 opens for browsing in the macro folder, filtered to txt and macro files or to
        // all files.
        dialog.set_browseMode(1, 'f', d_path);
        dialog.set_fileFilter(1, "MacroFile", "txt,macro");
        dialog.set_fileFilter(1, "All Files", "*");

        dialog.P_CheckMode[1] = KjInputForm.CheckFlags.FILE_OR_BLANK | KjInputForm.CheckFlags.NON_CASE;

        KjInputForm.InputEndEventHandler cb = new KjInputForm.InputEndEventHandler(TwMacroDialogEv);
        dialog.addEv_OnInputEnd(cb);
        dialog.Obligatory = 0;
        dialog.TopLevel = true;
        // Read back as ev2.UserStr0 in TwMacroSettings_th.
        dialog.UserStr0 = longname;
        dialog.FormWidth = 750;

        dialog.Show(_f1);

        log(my_tag + TorveNix.KjString.str_End);
      }
      catch (Exception e1)
      {
        eLog(my_tag + e1.ToString());
      }
    }

    void TwMacroDialogEv(object s, InputEndEventArgs ev2)
    {
      string my_tag = "[TwMacroDialogEv]";

      try
      {
        log(my_tag + TorveNix.KjString.str_Enter);

        // A false result ends here with no change; otherwise the update is handed to a Threader
        // with priority -1.
        if (!ev2.result)
        {
          return;
        }

        Threader th = new Threader(TwMacroSettings_th, ev2);
        th.priority = -1;
        th.go();

        log(my_tag + TorveNix.KjString.str_End);
      }
      catch (Exception e1)
      {
        eLog(my_tag + e1.ToString());
      }
    }

    private void TwMacroSettings_th(object[] prms)
    {
      string my_tag = "[TwMacroSettings_th]";

      try
      {
        log(my_tag + TorveNix.KjString.str_Enter);

        InputEndEventArgs ev2 = (InputEndEventArgs)prms[0];

        string longName = ev2.UserStr0;
        // The account is looked up again by name, and nothing changes if it no longer exists.
        AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(longName, false);

        if (ac == null)
        {
          return;
        }

        string msg = "【" + ac.LongName + "】 TweetMacro Settings" + KjString.CrLf + KjString.CrLf + "Mention: ";

        // Only an existing file path is stored. A blank entry, the hint line or a missing path all
        // store an empty string and are reported as "(cleared)".
        if (KjFile.Exists(ev2.Select1, false))
        {
          ac.MentionMacro = ev2.Select1;
          msg += ac.MentionMacro + KjString.CrLf;
        }
        else
        {
          ac.MentionMacro = String.Empty;
          msg += " (cleared)" + KjString.CrLf;
        }

        _f1.showUserMessage_cft(msg, ac.LongName + ": Update TweetMacro Settings", false);

        log(my_tag + TorveNix.KjString.str_End);
      }
      catch (Exception e1)
      {
        // Exceptions are both logged and shown in a message box.
        eLog(my_tag + e1.ToString());
        System.Windows.Forms.MessageBox.Show(my_tag + e1.ToString());
      }
    }


    /// <summary>
    /// Same hand-off as TwMacro_th: it reads the long name from prms[0].Select1, passes it to
    /// _f1.execDlg_p2 with the follow NG list dialog builder, and swallows any exception.
    /// </summary>
    void followNgListMaintenance_th(object[] prms)
    {
      try
      {
        InputEndEventArgs ev1 = (InputEndEventArgs)prms[0];
        string my_longname = ev1.Select1;

        _f1.execDlg_p2(followNgListMaintenanceDialog, my_longname, null);
      }
      catch
      {
      }
    }

    /// <summary>
    /// Builds the follow NG list maintenance dialog with an action list in field 1, a screen name
    /// in field 2 and a list file to merge in field 3. Rules registered with add_onChageAction
    /// switch field visibility and labels to match the selected action, so only the fields an
    /// action uses are shown. Returns silently when the long name matches no account; the submitted
    /// values go to followNgListMaintenanceDialogEv.
    /// </summary>
    void followNgListMaintenanceDialog(object o_longName, object _dummy)
    {
      string my_tag = "[followNgListMaintenanceDialog]";

      try
      {
        log(my_tag + TorveNix.KjString.str_Enter);

        string ssn;
        string longname = o_longName as string;
        AccountContainer ac = _f1.MyAccounts.get_AccountContainer_alt(longname, false);

        if (ac == null)
        {
          return;
        }

        string titleMsg = longname + ": " + "『フォローNGリスト』の 管理(ユーザー追加・削除など) を行います。";

        KjInputForm dialog = new KjInputForm(_f1.Left + 10, _f1.Top + 10, titleMsg, ac.LongName + ": " + "Manage \"Follow NG List\"", _f1.Env);

        // 必ず選ぶ

        {
          int i1 = 1;
          StringUtil su1 = new StringUtil();
          // The text before the colon in each entry is the key the rules below match on, so
          // changing an entry's prefix means changing its rules as well.
          su1.add("Add: ユーザーを追加");
          su1.add("Remove: ユーザーを削除");
          su1.add("Dump: テキストファイルに出力");
          su1.add("Merge: 他の『フォローNGリスト』をマージ (" + ac.LongName + " に追加)");
          su1.add("Remove flw: 「" + ac.LongName + "」のフォロワを、全アカウントの『フォローNGリスト』から削除");
          su1.add("Update SN-List: 「ユーザー名リスト」から、『フォローNGリスト』に登録されているユーザーを削除");
          su1.add("");
          su1.add("Auto-Mtn: 『フォローNGリスト』のオートメンテナンス (全アカウント)");
          su1.add("OneWay FNL: こちらからの片方向フォローで、かつ、フォローNGリストに登録されているユーザーの検出 (全アカウント)");

          dialog.set_selectList(i1, ref su1, "Action: 処理", true);
          // Each rule fires when the field-1 text begins with the given prefix under the "^s:"
          // mode; the command string sets visibility, label text or a check state on the field
          // whose index is given. Add and Remove show field 2 with their own label, Merge shows
          // fields 0 and 3, and the other actions hide fields 2 and 3.
          dialog.add_onChageAction(i1, "^s:", "Add:", 0, "vis:off");
          dialog.add_onChageAction(i1, "^s:", "Add:", 2, "msg:ScreenName: フォローNGにするユーザー名 (@abcd など)");
          dialog.add_onChageAction(i1, "^s:", "Add:", 2, "vis:on");
          dialog.add_onChageAction(i1, "^s:", "Add:", 3, "vis:off/"); // セパレット

          dialog.add_onChageAction(i1, "^s:", "Remove:", 0, "vis:off");
          dialog.add_onChageAction(i1, "^s:", "Remove:", 2, "msg:ScreenName: フォローNGを解除するユーザー名 (@abcd など)");
          dialog.add_onChageAction(i1, "^s:", "Remove:", 2, "vis:on");
          dialog.add_onChageAction(i1, "^s:", "Remove:", 3, "vis:off/"); // セパレット

          dialog.add_onChageAction(i1, "^s:", "Dump:", 2, "vis:off");
          dialog.add_onChageAction(i1, "^s:", "Dump:", 3, "vis:off/"); // セパレット

          dialog.add_onChageAction(i1, "^s:", "Merge:", 0, "vis:on");
          dialog.add_onChageAction(i1, "^s:", "Merge:", 0, "msg:Mutual: リストの相互補完");
          dialog.add_onChageAction(i1, "^s:", "Merge:", 0, "sel:cBox=false");
          dialog.add_onChageAction(i1, "^s:", "Merge:", 2, "vis:off");
          dialog.add_onChageAction(i1, "^s:", "Merge:", 3, "vis:on/"); // セパレット

          dialog.add_onChageAction(i1, "^s:", "Remove flw:", 0, "vis:off");
          dialog.add_onChageAction(i1, "^s:", "Remove flw:", 2, "vis:off");
          dialog.add_onChageAction(i1, "^s:", "Remove flw:", 3, "vis:off/"); // セパレット

          dialog.add_onChageAction(i1, "^s:", "Update SN-List:", 0, "vis:off");
          dialog.add_onChageAction(i1, "^s:", "Update SN-List:", 2, "vis:off");
          dialog.add_onChageAction(i1, "^s:", "Update SN-List:", 3, "vis:off/"); // セパレット

          dialog.add_onChageAction(i1, "^s:", "Auto-Mtn:", 0, "vis:off");
          dialog.add_onChageAction(i1, "^s:", "Auto-Mtn:", 2, "vis:off");
          dialog.add_onChageAction(i1, "^s:", "Auto-Mtn:", 3, "vis:off/"); // セパレット

          dialog.add_onChageAction(i1, "^s:", "OneWay FNL:", 0, "vis:off");
          dialog.add_onChageAction(i1, "^s:", "OneWay FNL:", 2, "vis:off");
          dialog.add_onChageAction(i1, "^s:", "OneWay FNL:", 3, "vis:off/"); // セパレット

        }


        {
          StringUtil su1 = new StringUtil();
          // Candidate screen names are gathered in this order: selected message text, the string
          // source, the selected tweet, the follow.scrnames.add and .del files, collected names,
          // own accounts and sample users. After each group a blank entry is added only if the
          // group added something, except the selected-tweet group, which is always followed by
          // one.
          ssn = _f1.ScnFilter.getScreenName_grBox1MsgboxSelectedText(-1);

          if (ssn != null)
          {
            su1.add(ssn);
          }

          ssn = _f1.ScnFilter.getScreenName_fromString(null);

          if (ssn != null)
          {
            su1.add(ssn);//  (null, null) の場合は su1 に追加しない
          }

          _f1.ScnFilter.getScreenName_fromSelectedTweet(-1, ScreenNameFilter.SnAddMode.ALL, ref su1);
          su1.add("");
          int su1HeadCount = 0;

          su1HeadCount += _f1.ScnFilter.addScreenNames_fromRegfile("follow.scrnames.add", 16, ref su1);
          su1HeadCount += _f1.ScnFilter.addScreenNames_fromRegfile("follow.scrnames.del", 16, ref su1);

          if (su1HeadCount > 0)
          {
            su1.add("");
          }

          {
            int mode = 16;
            int count = _f1.ScnFilter.collectScreenNames(-1, mode, true, ref su1);

            if (count > 0)
            {
              su1.add("");
            }
          }

          {
            int count = _f1.MyAccounts.get_MyScrnameList("@", true, ref su1);

            if (count > 0)
            {
              su1.add("");
            }
          }

          addSampleUsers(ref su1);

          dialog.set_selectList(2, ref su1, "(optional)", false);
          _f1.ScnFilter.setScrnameParamSettings(ref dialog, 2);
        }

        {
          // Merge candidates are the last selected list file if it still exists, then a blank,
          // then "followNgUsers *.bin" files from the cache folder, the desktop and the documents
          // folder.
          StringUtil su3 = new StringUtil();

          if (KjFile.Exists(_selected_followNgUserFile, true))
          {
            su3.add(_selected_followNgUserFile);
          }

          su3.add("");
          StringUtil su6 = KjDir.get_fileList(_f1.sfCacheDir, "followNgUsers *.bin", -1);

          if (su6 != null && su6.Length > 0)
          {
            // This account's own list file is removed from the cache candidates by matching its
            // file name.
            string cmpName = @"\" + "followNgUsers " + ac.ScreenName + ".bin";
            su6.deleteALL_if(cmpName, StringUtil.cmpMode.FILENAME | StringUtil.cmpMode.NOT_BJ);

            if (su3.moveFrom(su6) > 0)
            {
              su3.add("");
            }
          }

          // The desktop and documents groups are each followed by a blank whenever that folder had
          // matches.
          su6 = KjDir.get_fileList(KjDir.DesktopDirectory, "followNgUsers *.bin", -1);

          if (su6 != null && su6.Length > 0)
          {
            su3.moveFrom(su6);
            su3.add("");
          }

          su6 = KjDir.get_fileList(KjDir.myDocDir, "followNgUsers *.bin", -1);

          if (su6 != null && su6.Length > 0)
          {
            su3.moveFrom(su6);
            su3.add("");
          }

          dialog.set_selectList(3, ref su3, "Merge: マージする『フォローNGリスト』", false);
          dialog.set_browseMode(3, 'f', _f1.sfCacheDir);
          dialog.set_fileFilter(3, "フォローNGリスト", "bin");
        }

        KjInputForm.InputEndEventHandler cb = new KjInputForm.InputEndEventHandler(followNgListMaintenanceDialogEv);
        dialog.addEv_OnInputEnd(cb);
        dialog.Obligatory = 7;
        dialog.TopLevel = true;
        // The long name travels in UserStr0 to the handler and on to followNgListMaintenance2_th.
        dialog.UserStr0 = longname;
        dialog.FormWidth = 750;

        dialog.Show(_f1);

        log(my_tag + TorveNix.KjString.str_End);
      }
      catch (Exception e1)
      {
        eLog(my_tag + e1.ToString());
      }
    }

    void followNgListMaintenanceDialogEv(object s, InputEndEventArgs ev2)
    {
      string my_tag = "[followNgListMaintenanceDialogEv]";

      try
      {
        log(my_tag + TorveNix.KjString.str_Enter);

        // Cancel ends here; otherwise the values go to followNgListMaintenance2_th on a Threader
        // with priority -1.
        if (!ev2.result)
        {
          return;
        }

        Threader th = new Threader(followNgListMaintenance2_th, ev2);
        th.priority = -1;
        th.go();

        log(my_tag + TorveNix.KjString.str_End);
      }
      catch (Exception e1)
      {
        eLog(my_tag + e1.ToString());
      }
    }
  } //  class accountSettings
} //  namespace twitteryGirls
