/*
 * Sends retweet and favorite requests for one account over signed OAuth calls, fetches a user's
 * profile with retries and caches its XML on disk, and reports each outcome through
 * showUserMessage_cft. Results travel back as strings that begin with OK_PREFIX, NG_PREFIX or
 * NGEX_PREFIX, so callers test the prefix and do not catch exceptions. After a successful retweet
 * or favorite, a timeline refresh for that account is scheduled five seconds ahead on timeEv. The
 * rest of the class keeps the tab control, its group boxes, buttons, grid and tree view sized from
 * stored default sizes. It also handles tab switches, including pasting a clipboard link into the
 * shortening box on the Tweet tab, and bolds the message box and grid headers while they have
 * focus.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Data;
using System.Drawing;
using System.Threading;
using System.Web;
using System.Windows.Forms;
using KjStringNS = TorveNix.KjString;
using KjTime = TorveNix.KjTime;
using KjTimeEventClass = TorveNix.KjTimeEventClass;
using TripleStr = TorveNix.TripleStr;
using KjFormClassNS = KjFormClassNs;
using KjFormClass = KjFormClassNs.KjFormCls;
using KjTemporaryTableNS = KjTemporaryTableNs;
using KjFormMultiSelectNS = KjFormMultiSelectNs;
using KjFormTextBoxNS = KjFormTextBoxNs;
using KjTcpIp;
using PellaLin = PellaLin;
using oAuthTwit;

namespace twitteryGirls
{
  public partial class twGirlsForm : Form
  {
    /// <summary>
    /// rtfv is a bit set: 1 asks for a retweet, 2 for a favorite, and 3 does both, retweet first.
    /// The result is OK_PREFIX when nothing failed. If the favorite fails, its NG string is
    /// returned. Otherwise a failed retweet's NG string is returned, because the favorite step runs
    /// even after a retweet failure and overwrites ret only on its own failure.
    /// </summary>
    public string status_retweet_cft(int rtfv, AccountContainer ac, string[] twInfo, int pageId, bool noTab)
    {
      int ng_count = 0;
      string mname = "[status_retweet_cft]";
      string ret;
      string resp;
      oAuthTwit.oAuthTwitter t;

      try
      {
        if (DebugNow)
          log(mname + KjStringNS.str_Enter);

        // A missing twInfo gives an NG string rather than an exception, keeping the rule that
        // every outcome is a prefixed string.
        if (twInfo == null)
          return KjStringNS.NG_PREFIX + " ? twInfo";

        // twInfo[1] is the post id that both request URLs are built from.
        if (DebugNow)
          log(mname + " twInfo [0]name=" + twInfo[0] + " [1]id=" + twInfo[1]);
        
        ret = null;
        // Without an OAuth object the account cannot sign requests, so the call stops before any
        // network work.
        t   = ac.get_oAuthTwitter();
        if (t == null)
          return KjStringNS.NG_PREFIX + "アカウント? " + ac.LongName;

        // This is a single-pass block: the forced break at the end leaves after one pass, and the
        // earlier breaks let the favorite step exit without building a tab entry.
        do // for break
        {
	        if ((rtfv & 1) == 1  &&  t != null)
	        {
            // retweet
		        string url = "http://api.twitter.com/1/statuses/retweet/" + twInfo[1] + ".xml";
		        string parameter = "";
		        resp = t.oAuthWebRequest(oAuthTwit.oAuthTwitter.Method.POST, url, parameter, ref ng_count);
            log(mname + " resp:" + KjStringNS.CrLf + resp);
		        // A transport failure is reported by the request helper as text that begins with
		        // NG_PREFIX, and that text becomes the return value unchanged.
		        if (resp.StartsWith(KjStringNS.NG_PREFIX, StringComparison.Ordinal))
		        {
              string tmpm = KjStringNS.NG_PREFIX + ac.LongName + " Retweetエラー";
              if (DebugNow)  tmpm +=  " [DEBUG] " + resp;
              showUserMessage_cft(null, tmpm, false);

              ret =  resp;
            }
            else
            {
		          // A response that arrived can still carry an error body. Here a null from
		          // getErrorMessage is treated as success.
		          string tmp = getErrorMessage(resp);
		          if (tmp != null)
		          {
                resp =  ac.LongName + ": Retweet Error, " + tmp;
                showUserMessage_cft(null, resp, false);

                ret =  KjStringNS.NG_PREFIX + resp;
		          }
              else
              {
                showUserMessage_cft(null, KjStringNS.OK_PREFIX + ac.LongName + " Retweeted. " + KjTime.convTicksToString(-1, ""), false);
                // With noTab set, no refresh is scheduled. Otherwise the account's timeline
                // command, keyed by Cmd_Timeline plus the screen name, is queued for now plus 5
                // seconds.
                if (!noTab)
                  timeEv.set_nextTick_sync(Cmd_Timeline + ac.ScreenName, KjTime.Now + KjTime.convSecToTicks(5));
              }
            }
          }

	        if ((rtfv & 2) == 2)
	        {
		        // Passing 1 as popup_flags makes favorites_Create add a popup text to its error
		        // report. On success it returns the raw response body.
		        resp = favorites_Create(ac, twInfo[1], 1);
            if (DebugNow)
              log(mname + " favorites_Create() returned " + resp);
		        // On failure the break skips building the Favorites tab entry.
		        if (resp.StartsWith(KjStringNS.NG_PREFIX, StringComparison.Ordinal))
		        {
              ret = resp;
              break;
            }

            // With noTab the favorite has been made, but no Favorites tab entry is built.
            if (noTab)
              break;

            // The successful response body is added under the Favorites tab name as a Timeline
            // result for this account. Bind is then given the status text that points the user at
            // that tab.
            twRecvInfo rcvInfo = new twRecvInfo(this);
            rcvInfo.add(TwTabMngr.str_Favorites, resultMsg.Timeline, ac.ScreenName, resp, ac.LongName);
	          resp = rcvInfo.Bind(ac.LongName + ": Favorited (See \"" + TwTabMngr.str_Favorites + "\" Tab)");
	          if (DebugNow)
              log(mname + " Bind() returned " + resp);
          }

          break; //forced
        } while (true);

        // A non-null ret means a step failed, so the failure string is logged even when DebugNow
        // is off.
        if (ret != null)
        {
          log(mname + KjStringNS.str_End +" "+ ret);
          return ret;
        }
  			
        if (DebugNow)
          log(mname + KjStringNS.str_End);
        return KjStringNS.OK_PREFIX;
      }
      catch (System.Exception ex)
      {
        // Any exception becomes NGEX_PREFIX plus the exception text, so callers only ever examine
        // return prefixes.
        eLog(mname + ex.ToString());
        return KjStringNS.NGEX_PREFIX + ex.ToString();
      }
    }

    /// <summary>
    /// Thread entry point. prm must hold, in this order, an int flag set, an AccountContainer, the
    /// string[] post info and an int page id. A non-int in slot 0 or 3 throws InvalidCastException,
    /// which the catch below logs.
    /// </summary>
    private void status_retweet_th(object [] prm)
    {
      string mname = "[status_retweet_th]";
      try
      {
        if (DebugNow)
          log(mname + KjStringNS.str_Enter);

        // Sleep(0) gives up the rest of the current time slice before the network work starts.
        Thread.Sleep(0);
	      string resp;
        int          rtg_flag = (int) prm[0];
        AccountContainer  ac  = prm[1] as AccountContainer;
        string []    twInfo   = prm[2] as string [];
        int          pageId   = (int) prm[3];

        if (DebugNow)
        {
          mname +=    "[" + ac.LongName + "]";
          log(mname + " scrname=" + twInfo[3] + " id=" + twInfo[1] + " rtfv(flags)=" + rtg_flag);
        }
        // noTab is always false here, so a retweet or favorite started on a thread always
        // schedules a refresh and builds the Favorites tab entry on success. The returned string
        // is only logged, because the user has already been told through messages shown inside.
        resp = status_retweet_cft(rtg_flag, ac, twInfo, pageId, false);
        if (DebugNow)
          log(mname + " status_retweet_cft() returned " + resp);
        
        if (DebugNow)
          log(mname + KjStringNS.str_End);
      }
      catch (System.Exception ex)
      {
        eLog(mname + ex.ToString());
      }
    }

    /// <summary>
    /// Bit 1 of popup_flags adds a popup text to error reports. The result is either the raw
    /// response XML, for the caller to bind, or an NG string.
    /// </summary>
    private string favorites_Create(AccountContainer ac, string tweet_id, int popup_flags)
    {
      string mname = "[favorites_Create]";
      string resp, ret;
      oAuthTwit.oAuthTwitter twitter;
      string url;
      string parameter;
      int ngCount = 0;

      try
      {
        log(mname + KjStringNS.str_Enter);
        // The method starts pessimistic. Every path below assigns ret before it is returned.
        ret     = KjStringNS.NG_PREFIX;
        twitter = ac.get_oAuthTwitter();
        if (twitter == null)
          return KjStringNS.NG_PREFIX + "AC:" + ac.LongName;

        url       = "http://api.twitter.com/1/favorites/create/" + tweet_id + ".xml";
        parameter = "";
        resp      = twitter.oAuthWebRequest(oAuthTwit.oAuthTwitter.Method.POST, url, parameter, ref ngCount);
        log(mname +" resp:"+ KjStringNS.CrLf + resp);
        // msg is passed as showUserMessage_cft's first argument and stays null unless bit 1 of
        // popup_flags is set or DebugNow is on. The one-line error text is passed as the second
        // argument every time.
        if (resp.StartsWith(KjStringNS.NG_PREFIX, StringComparison.Ordinal))
        {
          string msg = null;
          if ((popup_flags & 1) == 1)
            msg = "【" + ac.LongName + "】 Favoritesエラー" + KjStringNS.CrLf + getErrorMessage(resp);
          if (DebugNow)
            msg = msg + KjStringNS.CrLf + "[DEBUG]" + resp;

          showUserMessage_cft(msg, ac.LongName+": favorites/create error, "+getErrorMessage(resp), false);
          ret = resp;
        }
        else
        {
          // Unlike status_retweet_cft, an empty error text also counts as success here, because
          // IsNullOrEmpty is tested instead of a null check.
          string errm = getErrorMessage(resp);
          if (!string.IsNullOrEmpty(errm))
          {
            string msg = null;
            if ((popup_flags & 1) == 1)
              msg = "【" + ac.LongName + "】 Favoritesエラー" + KjStringNS.CrLf + errm;
            if (DebugNow)
              msg = msg + KjStringNS.CrLf + "[DEBUG]" + resp;

            showUserMessage_cft(msg, ac.LongName+": favorites/create error, "+errm, false);
            // The failure string has the form NG_PREFIX, a colon, then the error text.
            ret = KjStringNS.NG_PREFIX+":"+ errm;
          }
          else
          {
            string msg;
            msg       =  ac.LongName + ": Favorited id=" + tweet_id + ". "+ KjTime.convTicksToString(-1, "");

            showUserMessage_cft(null, msg, false);
            // This refresh is requested regardless of the caller. With rtfv 3, status_retweet_cft
            // also requests it after the retweet, so the same key is set twice.
            timeEv.set_nextTick_sync(Cmd_Timeline+ac.ScreenName, KjTime.Now + KjTime.convSecToTicks(5));
            // The raw response is returned on success, and status_retweet_cft feeds it into
            // twRecvInfo.
            ret = resp;
          }
        }
        log(mname + KjStringNS.str_End);
        return ret;
      }
      catch (System.Exception ex)
      {
        eLog(mname + ex.ToString());
        return KjStringNS.NGEX_PREFIX + ex.ToString();
      }
    }

    /// <summary>
    /// Removes a favorite and shows no user messages. It returns the raw response on success, a
    /// transport NG string unchanged, or NG_PREFIX plus the screen name and the error text when the
    /// body carries an error.
    /// </summary>
    public string favorites_Delete(AccountContainer ac, string tweet_id)
    {
      string mname = "[favorites_Delete]";
      string resp;
      oAuthTwit.oAuthTwitter twitter;
      string url;
      string parameter;
      int ngCount = 0;
  
      try
      {
        log(mname + KjStringNS.str_Enter);

        twitter = ac.get_oAuthTwitter();
        if (twitter == null)
          return KjStringNS.NG_PREFIX + "AC:" + ac.LongName;

        url       = "http://api.twitter.com/1/favorites/destroy/"+ tweet_id + ".xml";
        parameter = "";
        resp      = twitter.oAuthWebRequest(oAuthTwit.oAuthTwitter.Method.POST, url, parameter, ref ngCount);
        log(mname +" resp:"+ KjStringNS.CrLf + resp);

        if (resp.StartsWith(KjStringNS.NG_PREFIX, StringComparison.Ordinal))
          return resp;

	      string errm = getErrorMessage(resp);
	      if (errm != null)
          return KjStringNS.NG_PREFIX + ac.ScreenName+": "+ errm;

        // The end log is written only on the success path; both early returns skip it.
        log(mname + KjStringNS.str_End);
        return resp;
      }
      catch (System.Exception ex)
      {
        eLog(mname + ex.ToString());
        return KjStringNS.NGEX_PREFIX + ex.ToString();
      }
    }

    /// <summary>
    /// cmd must start with Cmd_User, compared without regard to case, and carry a non-empty
    /// scr_name parameter, read through get_commandParams and get2ndString_igC. The profile fetch
    /// itself is left to get_userDetailInfo.
    /// </summary>
    private string get_userDetailInfo_command(
                                              string cmd,
                                              oAuthTwit.oAuthTwitter tw,
                                              out Hashtable userInfo)
    {
      // userInfo is assigned before anything else, so every early return and the catch leave it
      // null.
      userInfo = null;

      try
      {
        if (!cmd.StartsWith(Cmd_User, StringComparison.OrdinalIgnoreCase))
          return KjStringNS.NG_PREFIX + " ? " + cmd;

        TripleStr prm = get_commandParams(cmd);
        string scr_name = prm.get2ndString_igC("scr_name");
        if (string.IsNullOrEmpty(scr_name))
          return KjStringNS.NG_PREFIX + " No scr_name= in " + cmd;

        return get_userDetailInfo(tw, scr_name, out userInfo);
      }
      catch (System.Exception ex)
      {
        // Unlike the other methods here, an exception is not logged and comes back with NG_PREFIX
        // rather than NGEX_PREFIX.
        return KjStringNS.NG_PREFIX + ex.ToString();
      }
    }

    /// <summary>
    /// Fetches a user's profile. On success it writes the raw XML to a per-user file, fills
    /// userInfo with name, screen_name and id, and returns bare OK_PREFIX. On failure userInfo
    /// stays null.
    /// </summary>
    private string get_userDetailInfo(oAuthTwit.oAuthTwitter tw,
                                      string scr_name,
                                      out Hashtable userInfo)
    {
      int ngCount = 0;
      string mname = "[get_userDetailInfo]";
      string resp = null;
      userInfo = null;  //retval

      try
      {
        log(mname + KjStringNS.str_Enter);

        Thread.Sleep(0);
      
        string url   = "http://api.twitter.com/1/users/show.xml";
        string param = "screen_name="+ scr_name;
          
        // Up to three attempts are made, with a 5-second sleep after each NG result, including the
        // last. A total failure therefore blocks the calling thread for about 15 seconds before
        // returning.
        for (int i = 0;  i < 3;  i++)
        {
          resp = tw.oAuthWebRequest(oAuthTwit.oAuthTwitter.Method.GET, url, param, ref ngCount);
          log(mname +"[try "+ i +"] resp:"+KjStringNS.CrLf + resp);
          // Only transport failures are retried. An error body in a response that arrived is
          // checked once, after the loop.
          if (!resp.StartsWith(KjStringNS.NG_PREFIX, StringComparison.Ordinal))
            break;

          Thread.Sleep(5000);
        }

        if (resp.StartsWith(KjStringNS.NG_PREFIX, StringComparison.Ordinal))
        {
                string tmpm = KjStringNS.NG_PREFIX + scr_name + " users/showエラー";
                if (DebugNow)  tmpm +=  " [DEBUG] " + resp;
                showUserMessage_cft(null, tmpm, false);
      
                return resp;
        }

        string resp_err = getErrorMessage(resp);
        if (resp_err != null)
        {
                showUserMessage_cft(null, "@"+ scr_name+": "+ resp_err, false);
                return KjStringNS.NG_PREFIX + scr_name + ":" + resp_err;
        }

        // The screen name goes through FilenameCharsConvert with mode 2 before it becomes part of
        // the file name. Each fetch for the same user writes to the same users_show_ file under
        // BaseDir.
        string tmp1 = KjStringNS.FilenameCharsConvert(scr_name, 2);
        string fname = BaseDir + "\\twitteryGirls\\account\\users_show_" + tmp1 +".xml";
        TorveNix.KjLog kjLog  = new TorveNix.KjLog(fname, true);
        kjLog.writeText_openAfresh(null, false);
        kjLog.writeText_noCRLF(resp); // text_xml
        kjLog.Close();

        // resp is reused: it first holds the name element, which is passed through
        // convHtmlmetaToString, and then the success text shown to the user. The id is stored as
        // read from the XML.
        userInfo                   = new Hashtable(16);
        KjStringNS kj_xml          = new KjStringNS(resp); // for xml
        resp                       = kj_xml.Xml_getElement_wConv("name", "");
        userInfo["name"]           = KjTcpIp.HttpAccess.convHtmlmetaToString(resp);
        userInfo["screen_name"]    = getFromXml_scrname(kj_xml, null);
        userInfo["id"]             = kj_xml.Xml_getElement("id", "");
        resp =  KjStringNS.OK_PREFIX + scr_name + " /users/show.xml " + KjTime.convTicksToString(-1, "");
        showUserMessage_cft(null, resp, false);

        log(mname + KjStringNS.str_End);
        return KjStringNS.OK_PREFIX;
      }
      catch (System.Exception ex)
      {
        eLog(mname + ex.ToString());
        return KjStringNS.NG_PREFIX + ex.ToString();
      }
    }

    /// <summary>
    /// ウインドウサイズ変更時
    /// </summary>
    public void tabControl1_adjustSize()
    {
      // Fits the controls to the window when its size changes. Each control keeps the margin it
      // had at design time: new size equals the container's current size minus the gap between the
      // container's default size and the control's default size.
      string mname = "[tabControl1_adjustSize]";
      try
      {
        if (DebugNow)
          log(mname + KjStringNS.str_Enter);

        // For example, with a default client width of 800 and a default tab width of 780, diff is
        // 20. A 1000-wide client area then gives a 980-wide tab control.
        int diff = defSz_Client_Width - defSz_tabCtrl_Width;
 
        int tabCtrl_w = ClientSize.Width - diff;
        if (tabControl1.Width != tabCtrl_w)
          tabControl1.Width = tabCtrl_w;
 
        diff = defSz_Client_Height - defSz_tabCtrl_Height;
        int tabCtrl_h = ClientSize.Height - diff;
        if (tabControl1.Height != tabCtrl_h)
          tabControl1.Height = tabCtrl_h;
 
        // Group box 1 follows the tab control's new width with its own default margin. Its message
        // box and buttons are then placed from the group box's new width.
        GroupBox gBox = TwTabManager.get_grBox1(-1);
        if (gBox != null)
        {
          diff = defSz_tabCtrl_Width - defSz_grBox1_Width;
          int nstGbox_w = tabCtrl_w - diff;
          if (gBox.Width != nstGbox_w)
            gBox.Width = nstGbox_w;
 
          TextBox tBox = gBox.Controls["grBox1_msgTbox"] as TextBox;
          if (tBox != null)
          {
            diff = defSz_grBox1_Width - defSz_grBox1MsgBox_Width;
            int tw1 = nstGbox_w - diff;
            if (tBox.Width != tw1)
              tBox.Width = tw1;
          }
          // All five buttons share one Left, so they keep their default distance from the group
          // box's right edge. Each button has its own empty catch, so a missing button (null from
          // the cast) does not stop the rest from moving.
          diff = defSz_grBox1_Width - defSz_grBox1Btn_Left;
          int Btn_x = nstGbox_w - diff;
          Button btn;
 
          btn = gBox.Controls["grBox1_RT_button"] as Button; try { if (btn.Left != Btn_x) btn.Left = Btn_x; } catch { }
          btn = gBox.Controls["grBox1_Re_button"] as Button; try { if (btn.Left != Btn_x) btn.Left = Btn_x; } catch { }
          btn = gBox.Controls["grBox1_QT_button"] as Button; try { if (btn.Left != Btn_x) btn.Left = Btn_x; } catch { }
          btn = gBox.Controls["grBox1_Fv_button"] as Button; try { if (btn.Left != Btn_x) btn.Left = Btn_x; } catch { }
          btn = gBox.Controls["grBox1_DEL_button"]as Button; try { if (btn.Left != Btn_x) btn.Left = Btn_x; } catch { }
        }
 
        GroupBox gBox2 = TwTabManager.get_grBox2(-1);
        if (gBox2 != null)
        {
          diff = defSz_tabCtrl_Width - defSz_grBox2_Width;
          int nstGbox_w = tabCtrl_w - diff;
          if (gBox2.Width != nstGbox_w)
            gBox2.Width = nstGbox_w;
 
          TextBox tBox = gBox2.Controls["grBox2_RtMsgTbox"] as TextBox;
          if (tBox != null)
          {
            diff = defSz_grBox2_Width - defSz_grBox2RtMsgBox_Width;
            int tw1 = nstGbox_w - diff;
            if (tBox.Width != tw1)
              tBox.Width = tw1;
          }
          // In group box 2, the cancel and go buttons each keep their own default distance from
          // the right edge, so Btn_x is worked out separately for each.
          diff = defSz_grBox2_Width - defSz_grBox2BtnCancel_Left;
          int Btn_x = nstGbox_w - diff;
          Button btn;
 
          btn = gBox2.Controls["grBox2_cancelRT_button"] as Button; try { if (btn.Left != Btn_x) btn.Left = Btn_x; } catch { }
          diff = defSz_grBox2_Width - defSz_grBox2BtnRetweet_Left;
          Btn_x = nstGbox_w - diff;
           btn = gBox2.Controls["grBox2_goRT_button"]     as Button; try { if (btn.Left != Btn_x) btn.Left = Btn_x; } catch { }
        }
 
        DataGridView dgv = TwTabManager.get_dGridview(-1);
        if (dgv == null)
        {
          if (DebugNow)
            log(mname + " dgv null");
        } else
        { 
          if (DebugNow)
            log(mname + " Now, dgv.Width=" + dgv.Width + " dgv.Height=" + dgv.Height);

          // The grid follows the tab control in both width and height, using the design-time
          // margins between the two.
          diff = defSz_tabCtrl_Width - defSz_dGridVw_Width;
          if (DebugNow)
            log(mname + " dgv width diff=" + diff);

          int dgv_w = tabCtrl_w - diff;
          if (dgv.Width != dgv_w)
            dgv.Width = dgv_w;

          diff = defSz_tabCtrl_Height - defSz_dGridVw_Height;
          if (DebugNow)
            log(mname + " dgv height diff=" + diff);

          int dgv_h = tabCtrl_h - diff;
          if (dgv.Height != dgv_h)
          {
            if (DebugNow)
              log(mname + " dgv.Height=" + dgv.Height + " dgv_h=" + dgv_h);

            dgv.Height = dgv_h;
          }

          try
          {
            // The text column width is copied from dataGridView1 so every page's grid shows it the
            // same width. A missing column throws, and the empty catch ignores it.
            if (dgv.Columns["clm_text"].Width != dataGridView1.Columns["clm_text"].Width)
            {
              dgv.Columns["clm_text"].Width = dataGridView1.Columns["clm_text"].Width;
            }
          }
          catch
          {
          }
          if (DebugNow)
            log(mname + " Last, dgv.Width=" + dgv.Width + " dgv.Height=" + dgv.Height);
        }

        // The tree view tracks only height, and it follows the client area, not the tab control.
        diff            =  defSz_Client_Height - defSz_treeView_Height;
        int tmp_h       =  ClientSize.Height        - diff;
        if (treeView1.Height != tmp_h)
          treeView1.Height = tmp_h;

        if (DebugNow)
          log(mname + KjStringNS.str_End);
      }
      catch (System.Exception ex)
      {
        eLog(mname + ex.ToString());
      }
    }

    private void tabControl1_SelectedIndexChanged(object sender, EventArgs e)
    {
      string mname = "[tabControl1_SelectedIndexChanged]";
      try
      {
        if (DebugNow)
        {
          mname +=   "[" + tabControl1.SelectedTab.Text + "]";
          log(mname + KjStringNS.str_Enter);
        }
        // Sizes are adjusted first, so the newly shown page's controls match the current window
        // before any page-specific work.
        tabControl1_adjustSize();

        // On index 1, an empty post mode is set to the first entry and the account combo box is
        // refilled. The clipboard is then checked for a link to paste.
        if (tabControl1.SelectedIndex == 1)  // Tweetシート
        {
          if (string.IsNullOrEmpty(writeTab_postmodeCbox.Text))
            writeTab_postmodeCbox.SelectedIndex = 0;

          MyAccounts.addToCombox(ref writeTab_accountCbox, true);
          KjStringNS clipStr = KjFormClass.getClipboard(null);
	        clipStr.substringUntil(0, KjStringNS.SpCrLfString, null, true);
	        while (clipStr.not_NOZLS)
	        {
            bool convUrl = false;
		        if (clipStr.StartsWith_igC("http://"))
		        {
              convUrl = true;
            }
	          else if (clipStr.StartsWith_igC("https://"))
	          {
              convUrl = true;
            }
            else if (clipStr.StartsWith_igC("ttp://"))
	          {
		          clipStr.prepend("h");
              convUrl = true;
            }
            else if (clipStr.StartsWith_igC("tp://"))
	          {
		          clipStr.prepend("ht");
              convUrl = true;
	          }

            if (!convUrl)
              break;

              grBoxUrls_origUrlTbox_paste(clipStr.String, false);
            break;
          }
          if (DebugNow)
            log(mname + KjStringNS.str_End);
          return;
        } //1      Tweetシートに移動してきた時


        // Index 2 needs nothing beyond the resize already done.
        if (tabControl1.SelectedIndex == 2)  // Message Tableシート
        {
          if (DebugNow)
            log(mname + KjStringNS.str_End);
          return;
        }

        // Indexes 0 and 3 or more are timeline pages. The picture box is cleared, then the method
        // stops if the page id is below 1 or the page is still bound to a dummy.
        if (tabControl1.SelectedIndex == 0  ||  tabControl1.SelectedIndex >= 3)  //2==メッセージ専用の Tabページ
        {
          KjFormClass.Clear_picBox(this.pictureBox2, true);
          int pageId = TwTabManager.get_pageId_selectedTab();
          if (pageId < 1)
          {
            if (DebugNow)
              eLog(mname + KjStringNS.str_End + " ? pageId=" + pageId);
            return;
          }

          if (TwTabManager.bindingDummyNow(pageId))
          {
            if (DebugNow)
              log(mname + KjStringNS.str_End + " (pageId=" + pageId + " is already dummy binded)");
            return;
          }

          DataGridView dataGridView =  TwTabManager.get_dGridview(pageId);
          // Turning scroll bars off and back on makes the grid set them up again for its current
          // size.
          dataGridView.ScrollBars = ScrollBars.None;
          Thread.Sleep(0);
          dataGridView.ScrollBars = ScrollBars.Both;

          dGridView_CellEnter_inside(dataGridView);

          try
          {
            // Moving the current cell to clm_name and then back to clm_text on the same row raises
            // cell entry again for the text cell, even when it was already current. With no
            // current cell the access throws, and the failure is ignored.
            int ri = dataGridView.CurrentCell.RowIndex;
            int ci = dataGridView.CurrentCell.ColumnIndex;
            if (ri >= 0)
            {
              dataGridView.CurrentCell = dataGridView["clm_name", ri];
              Thread.Sleep(0);
              dataGridView.CurrentCell = dataGridView["clm_text", ri];
            }
          }
          catch { }

          dataGridView.Focus();
          if (DebugNow)
            log(mname + KjStringNS.str_End);
          return;
        }
        if (DebugNow)
          log(mname + KjStringNS.str_End);
      }
      catch (System.Exception ex)
      {
        eLog(mname + ex.ToString());
        if (DebugNow)
          MessageBox.Show(this, mname + ex.ToString());
      }
    }
      
    public void grBoxUrls_origUrlTbox_paste(string url, bool focusBtnOnPaste)
    {
      try
      {
        if (url == null)
          url = string.Empty;

        url = url.Trim(KjStringNS.SpCrLfLrmChars);
        if (url.Length < 4)
        {
          grBoxUrls_origUrlTbox.Clear();
          grBoxUrls_googlTbox  .Clear();
          grBoxUrls_bitlyTbox  .Clear();
          return;
        }

        if (url.IndexOf("://", StringComparison.Ordinal) < 0)
          url = "http://" + url;

        grBoxUrls_origUrlTbox.Text = url;
        grBoxUrls_googlTbox  .Clear();
        grBoxUrls_bitlyTbox  .Clear();
        if (focusBtnOnPaste)
          grBoxUrls_srtnUrlButton.Focus();
      }
      catch { }
    }

    public void focusTabpage_cft(string pageId_str)
    {
      try
      {
        // The request goes through execDlg_p1 with dlg_focusTabpage. That method takes the
        // argument as an object, casts it back to a string, and drops a null or empty value before
        // calling focusTabpage. Any failure is ignored.
        execDlg_p1(dlg_focusTabpage, pageId_str);
      }
      catch { }
    }
    private void dlg_focusTabpage(object o_pageId_str)
    {
      try
      {
        string pageId_str = o_pageId_str as string;
        if (string.IsNullOrEmpty(pageId_str))
          return;

        focusTabpage(pageId_str);
      }
      catch { }
    }
    /// <summary>
    /// Selects the first tab whose caption equals pageId_str exactly, using an ordinal,
    /// case-sensitive comparison. It returns the result of Focus(), or false when no tab matches or
    /// an exception occurs.
    /// </summary>
    private bool focusTabpage(string pageId_str)
    {
      string mname = "[focusTabpage]";
      try
      {
        if (DebugNow)
        {
          mname      = mname + "[" + pageId_str + "]";
          log(mname + KjStringNS.str_Enter);
        }
        
        int idx;
        TabPage tpage;
        for (idx = 0;  idx < tabControl1.TabPages.Count;  idx++)
        {
          tpage = tabControl1.TabPages[idx];
          if (DebugNow)
            log(mname + " checking " + tpage.Text + " ...");
          if (tpage.Text.Equals(pageId_str, StringComparison.Ordinal))
          {
            if (DebugNow)
              log(mname + " TabPage Found");
            lock (this)
            {
              tabControl1.SelectedTab = tpage;
              tpage.Select();
              return tpage.Focus();
            }
          }
        } //for(idx= each TabPages)

        if (DebugNow)
          log(mname + KjStringNS.str_End +" (NotFound)");
        return false;
      }
      catch (System.Exception ex)
      {
        eLog(mname + ex.ToString());
        return false;
      }
    }
    
    private void Menu_File_Focus_clicked(object sender, EventArgs e)
    {
      try
      {
        // Each use alternates focus. If the message box lacks focus, its caret is moved to the
        // start and it takes focus; otherwise focus goes to the page's grid. A page id below 1 or
        // a missing control ends the call silently.
        int pageId = TwTabManager.get_pageId_selectedTab();
        if (pageId < 1)
          return;

        TextBox messageTbox = TwTabManager.get_grBox1_messageTbox(pageId);
        if (messageTbox == null)
          return;

        if (!messageTbox.Focused)
        {
          messageTbox.SelectionStart  = 0;
          messageTbox.SelectionLength = 0;
          messageTbox.ScrollToCaret();
          messageTbox.Focus();
        }
        else
        {
          DataGridView dataGridView =  TwTabManager.get_dGridview(pageId);
          if (dataGridView == null)
            return;

          dataGridView.Focus();
        }
      }
      catch (System.Exception ex)
      {
        if (DebugNow)
          MessageBox.Show(this, ex.ToString());
      }
    }

    public void grBox1_BoldFont(object sender_tbox, bool boldYes)
    {
      string mname = "[grBox1_BoldFont]";
      string mesg;
      try
      {
        TextBox tbox = sender_tbox as TextBox;
        // The text box's Tag must hold the int page id; otherwise the cast throws and the catch
        // logs it. The bold style is applied to the whole group box font, not only to the text
        // box.
        int pageId   = (int) tbox.Tag;
        if (DebugNow)
          log(mname + " pageId=" + pageId);
        GroupBox gBox = TwTabManager.get_grBox1(pageId);
        if (gBox == null)
        {
          mesg = mname +" gBox null for pageId="+ pageId;
          eLog(mesg);
          if (DebugNow)
            MessageBox.Show(mesg);
          return;
        }
        FontStyle fsty;
        lock (this)
        {
          if (boldYes)
          {
            // A Font cannot have its style changed in place, so a new Font is built from the old
            // one with the new style.
            fsty = gBox.Font.Style | FontStyle.Bold;
            gBox.Font = new Font(gBox.Font, fsty);
          }
          else
          {
            // Leave pairs with Enter. Enter has set Bold, so the XOR clears that bit and keeps the
            // other style bits.
            fsty = gBox.Font.Style ^ FontStyle.Bold;  // かな？
            gBox.Font = new Font(gBox.Font, fsty);
          }
        }
      }
      catch (System.Exception ex)
      {
        mesg =  mname + ex.ToString();
        eLog(mesg);
        if (DebugNow)
          MessageBox.Show(mesg);
      }
    }

    private void grBox1_messageTbox_Enter(object sender, EventArgs e)
    {
      try
      {
        grBox1_BoldFont(sender, true);
      }
      catch { }
    }

    private void grBox1_messageTbox_Leave(object sender, EventArgs e)
    {
      try
      {
        grBox1_BoldFont(sender, false);
      }
      catch { }
    }

    public void dGridView_adjustSize(object sender)
    {
      try
      {
        DataGridView dgv = sender as DataGridView;
        lock (this)
        {
          // Both branches give the tab control's height minus the default margin. At the default
          // tab height that is exactly defSz_dGridVw_Height, and the height is written only when
          // it changes.
          if (tabControl1.Height == defSz_tabCtrl_Height)
          {
            if (dgv.Height == defSz_dGridVw_Height)
              return;
            dgv.Height = defSz_dGridVw_Height;
          }
          else
          {
            int diff = defSz_tabCtrl_Height - defSz_dGridVw_Height;
            int new_h = tabControl1.Height - diff;
            if (dgv.Height == new_h)
              return;

            dgv.Height = new_h;
          }
        }
      }
      catch (System.Exception ex)
      {
        if (DebugNow)
          MessageBox.Show(this, ex.ToString());
      }
    }

    public void dGridView_BoldFont(object sender, bool boldYes)
    {
      try
      {
        // Same as grBox1_BoldFont, but applied to the grid's column header font. Leave's XOR
        // clears the Bold that Enter set.
        DataGridView dgv = sender as DataGridView;
        lock (this)
        {
          if (boldYes)
          {
            FontStyle fsty = dgv.ColumnHeadersDefaultCellStyle.Font.Style | FontStyle.Bold;
            dgv.ColumnHeadersDefaultCellStyle.Font = new Font(dgv.ColumnHeadersDefaultCellStyle.Font, fsty);
          }
          else
          {
            FontStyle fsty = dgv.ColumnHeadersDefaultCellStyle.Font.Style ^ FontStyle.Bold;  // かな？
            dgv.ColumnHeadersDefaultCellStyle.Font = new Font(dgv.ColumnHeadersDefaultCellStyle.Font, fsty);
          }
        }
      }
      catch (System.Exception ex)
      {
        if (DebugNow)
          MessageBox.Show(this, ex.ToString());
      }
    }

    private void dataGridView1_Enter(object sender, EventArgs e)
    {
      try
      {
        // Entering a grid bolds its headers and refits its height. Leaving only removes the bold.
        dGridView_BoldFont(sender, true);
        dGridView_adjustSize(sender);
      }
      catch { }
    }

    private void dataGridView1_Leave(object sender, EventArgs e)
    {
      try
      {
        dGridView_BoldFont(sender, false);
      }
      catch { }
    }
  } //class twGirlsForm
} //namespace twitteryGirls
