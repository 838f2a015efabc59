/*
 * Handles clicks and key presses in post text boxes and fills the write tab from timeline actions.
 * A mouse-down selects the URL, @name or hashtag under the cursor. Enter on a selection in a
 * read-only box opens it as a URL, runs a hashtag search, or copies it to the clipboard. Menu
 * handlers pass deleting and sorting to twDeleteTweet and filtering to ScnFilter. Reply, quote, DM
 * and ID-paste handlers fill the reply-id, message, source and account boxes from a selected
 * post's TwInfo array, which is kept in TwInfoReply for later post-mode changes. Quote comments
 * come from get_qtSample, whose rules are loaded from qtSample.txt; that file is written with
 * samples on first use.
 */
using System;
using System.Collections.Generic;

using System.Windows.Forms;
using System.Drawing;
using System.IO.Ports;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;

using TorveNix;
using KjFormClassNs;
using PellaLin;

namespace twitteryGirls
{
  public partial class twGirlsForm : System.Windows.Forms.Form
  {
    /// <summary>
    /// MouseDown for a post text box. It takes the run of text around the clicked character,
    /// bounded by mDownAnyOf_1 characters. If that run has at least 10 characters and contains a
    /// URL prefix, it selects from the prefix to the run's end. Otherwise it tries a screen name
    /// and then a hashtag, and each helper makes its own selection. Any exception is ignored, so a
    /// click never disturbs the form.
    /// </summary>
    public void grBox1_messageTbox_MouseDown
      (object sender, System.Windows.Forms.MouseEventArgs e)
    {
      try
      {
        TextBox tBox = sender as TextBox;
        int p2 = tBox.GetCharIndexFromPosition(e.Location);
        if( p2 < 0 )return;

        // LastIndexOfAny searches backward starting at p2 itself, so a delimiter under the cursor
        // gives startIndex p2 + 1 after the increment.
        int startIndex = tBox.Text.LastIndexOfAny(mDownAnyOf_1, p2);
        if(startIndex < 0)
        {
          // With no delimiter before the click, the run starts at the beginning of the text, but
          // only for clicks within the first 4097 characters.
          if(p2 > 4096)return;
          startIndex = 0;
        }
        else
        {
          startIndex ++;
        }
        int endIndex = tBox.Text.IndexOfAny(mDownAnyOf_1, p2);
        if(endIndex >= 0 && endIndex == startIndex)return;   // click on space time

        // With no delimiter after the click, the run ends at the end of the text.
        if(endIndex < 0)endIndex = tBox.Text.Length;
        int iLen = endIndex - startIndex;
        // A click on a delimiter gives startIndex p2 + 1 and endIndex p2, so iLen is -1 and
        // nothing is selected.
        if(iLen < 1)return;

        // The do/while(false) lets break fall through to screen-name and hashtag detection when
        // the run is not a URL.
        do
        {
        if(iLen < 10)break;

        string urlCand = tBox.Text.Substring(startIndex, iLen);

        string[] toFind = { "http://", "https://", "ttp://", "ttps://" };
        int iFound = -1;
        int iPos;
        for(iPos=0; iPos<toFind.Length; iPos++)
        {
          iFound = urlCand.IndexOf(
            toFind[iPos], StringComparison.OrdinalIgnoreCase);
          if(iFound >= 0)break;
        }
        if(iFound < 0)break;
        tBox.SelectionStart = startIndex + iFound;
        tBox.SelectionLength = endIndex - (startIndex + iFound);
        return;

        } while(false);

        // Screen name is tried before hashtag; a non-empty result means that helper has already
        // set the selection.
        string scrn =
          grBox1_messageTbox_MouseDown_getScrname(tBox, p2);
        if(!string.IsNullOrEmpty(scrn))return;

        string htag =
          grBox1_messageTbox_MouseDown_getTag(tBox, p2);
        if(!string.IsNullOrEmpty(htag))return;
      }
      catch
      {
      }
    }

    string grBox1_messageTbox_MouseDown_getScrname(TextBox tBox, int p2)
    {
      string    sFunc = "[grBox1_messageTbox_MouseDown_getScrname]";

      try
      {
        if( p2 < 0 )return null;

        int startIndex = tBox.Text.LastIndexOfAny(mDownAnyOf_2, p2);
        if(startIndex < 0)
        {
          if(p2 > 4096)return null;
          startIndex = 0;
        }
        else
        {
          // If the character found is itself '@', the run starts on it instead of after it, so the
          // mark stays in the candidate.
          if(tBox.Text[startIndex] != '@')startIndex ++;
        }

        int endIndex = tBox.Text.IndexOfAny(mDownAnyOf_2, p2);
        if(endIndex >= 0 && endIndex == startIndex)return null;   // click on space time

        if(endIndex < 0)endIndex = tBox.Text.Length;
        int iLen = endIndex - startIndex;
        if(iLen < 4)return null;   // @[scrname] or [scrname]

        // IndexOf searches to the end of the whole text, so an '@' at or past endIndex belongs to
        // a later run and is rejected.
        int iMark = tBox.Text.IndexOf('@', startIndex);
        if(iMark < startIndex || iMark >= endIndex)return null;

        int mLen = endIndex - iMark;
        KjString strCand = new KjString(tBox.Text.Substring(iMark, mLen));
        string retScrn = this.ScnFilter.getScreenName_fromString(strCand);
        if(string.IsNullOrEmpty(retScrn))return null;

        tBox.SelectionStart = iMark;
        tBox.SelectionLength = retScrn.Length;
        return retScrn;
      }
      catch(Exception e)
      {
        eLog(sFunc + e.ToString());
        return null;
      }
    }

    /// <summary>
    /// Selects a hashtag around p2, with mDownAnyOf_3 as delimiters, and returns its text including
    /// the marker, or null. The nearest delimiter before p2 must pass twSearch.isHashtagMarkerEx.
    /// With no delimiter there, the first '#' in the text is used if it lies at or before p2. Tags
    /// shorter than 2 or longer than 50 characters, counting the marker, are rejected.
    /// </summary>
    string grBox1_messageTbox_MouseDown_getTag(TextBox tBox, int p2)
    {
      string    sFunc = "[grBox1_messageTbox_MouseDown_getTag]";

      try
      {
        // p2 must index a real character because both the backward search and the character test
        // start there.
        if(p2 < 0 || p2 >= tBox.Text.Length)return null;

        int iBack = tBox.Text.LastIndexOfAny(mDownAnyOf_3, p2);
        if(iBack < 0)
        {
          if(p2 > 4096)return null;
          iBack = tBox.Text.IndexOf('#');
          if(iBack < 0 || iBack > p2)return null;
        }
        else if(! twSearch.isHashtagMarkerEx(tBox.Text[iBack]))
        {
          return null;
        }

        // The forward search starts after the marker, which in the delimiter branch is itself one
        // of mDownAnyOf_3, so the tag does not end at length zero.
        int iFwrd = tBox.Text.IndexOfAny(mDownAnyOf_3, iBack + 1);
        if(iFwrd < 0)iFwrd = tBox.Text.Length;
        int iLen = iFwrd - iBack;

        // Example: "#ab" at 0 with the next delimiter at 3 gives iLen 3, and "#ab" is selected and
        // returned.
        if(iLen < 2)return null;
        if(iLen > 50)return null;

        tBox.SelectionStart = iBack;
        tBox.SelectionLength = iLen;
        return tBox.Text.Substring(iBack, iLen);
      }
      catch(Exception e)
      {
        eLog(sFunc + e.ToString());
        return null;
      }
    }

    /// <summary>
    /// Acts only when the box is read-only and the cleaned selection is non-empty. On Enter it
    /// opens a URL accepted by str_to_UrlString through Env.execWebApp. Otherwise, if
    /// twSearch.isHashtagEx accepts the text, it runs a hashtag search and stops when that search
    /// succeeds. In every other case the text goes to the clipboard and Env.playWaveCopy is called.
    /// Other keys do nothing after the checks.
    /// </summary>
    public void grBox1_messageTbox_KeyDown
      (object sender, System.Windows.Forms.KeyEventArgs e)
    {
      string    sFunc = "[grBox1_messageTbox_KeyDown]";

      try
      {

      if(DebugNow)
      {
        log(sFunc + KjString.str_Enter +
          ", keyCode=" + e.KeyCode.ToString());
      }
      TextBox tBox = null;
      try
      {
        tBox = sender as TextBox;
      }
      catch
      {
      }
      if(tBox == null)
      {
        eLog(sFunc + " tBox null");
        return;
      }
      // Editable boxes keep their normal key handling.
      if(! tBox.ReadOnly)return;

      string selected_str = tBox.SelectedText;
      if(selected_str == null)return;

      // Line breaks, together with any "> " or ">> " quote prefix after them, are removed so that
      // a selection across several lines becomes one string.
      selected_str = selected_str.Trim(KjString.SpCrLfLrmChars);
      selected_str = selected_str.Replace(KjString.CrLf + ">> ", "");
      selected_str = selected_str.Replace(KjString.CrLf + "> ", "");
      selected_str = selected_str.Replace(KjString.CrLf, "");
      selected_str = selected_str.Replace("\r", "");
      selected_str = selected_str.Replace("\n", "");
      if(string.IsNullOrEmpty(selected_str))return;

      {
      if(e.KeyCode == Keys.Return)
      {
        // The do/while(false) lets a failed hashtag search fall through to the clipboard copy.
        do
        {
          {
            string urlStr = str_to_UrlString(selected_str);
            if(urlStr != null)
            {
              Env.execWebApp(urlStr);
              return;
            }
          }

          if(twSearch.isHashtagEx(selected_str))
          {
            selected_str = twSearch.convToHashtag(selected_str);
            twSearch obj = new twSearch(this);
            if(obj.searchNow(selected_str))return;
          }
        } while(false);

        try
        {
          // The true argument keeps the data on the clipboard after the program exits; a clipboard
          // failure is ignored and the copy sound still plays.
          Clipboard.SetDataObject(selected_str, true);
        }
        catch
        {
        }
        Env.playWaveCopy();

        return;
      }
      }

      }
      catch
      {
      }
    }

    public string str_to_UrlString(string selected_str)
    {
      string str;
      try
      {
        str = selected_str.TrimStart(
          ' ', '\t', '\u3000', '<', '>', '"', '\'', '=', '\r', '\n');
        string[] str_a = str.Split(
          ' ', '\t', '\u3000', '<', '>', '"', '\'', '\r', '\n');
        str = str_a[0];
        bool is_url = false;
        do
        {
          if(str.StartsWith("http://"))
          {
            is_url = true;
            break;
          }
          if(str.StartsWith("https://"))
          {
            is_url = true;
            break;
          }
          if(str.StartsWith("ttp://") || str.StartsWith("ttps://"))
          {
            is_url = true;
            break;
          }
        } while(false);

        if(!is_url)return null;
      }
      catch
      {
        return null;
      }
      return str;
    }

    /// <summary>
    /// Each timeline menu handler creates a new twDeleteTweet bound to this form and calls one
    /// operation on it; the handler keeps nothing between calls.
    /// </summary>
    private void Menu_TweetTab_Delete_notMyTweets(
      object sender, System.EventArgs e)
    {
      twDeleteTweet obj = new twDeleteTweet(this);
      obj.deleteNotMyTweets();
    }
    private void Menu_TweetTab_Delete_byScreenName(
      object sender, System.EventArgs e)
    {
      twDeleteTweet obj = new twDeleteTweet(this);
      obj.deleteByScreenNameDialog();
    }
    private void Menu_TweetTab_Delete_byScreenName_ctrlF9(
      object sender, System.EventArgs e)
    {
      twDeleteTweet obj = new twDeleteTweet(this);
      obj.deleteByScreenName_ctrlF9_launch();
    }
    private void Menu_TweetTab_Delete_byKeyword(
      object sender, System.EventArgs e)
    {
      twDeleteTweet obj = new twDeleteTweet(this);
      obj.deleteByKeywordDialog();
    }
    private void Menu_TweetTab_Delete_byAccount(
      object sender, System.EventArgs e)
    {
      twDeleteTweet obj = new twDeleteTweet(this);
      obj.deleteByAccountDialog();
    }
    private void Menu_TweetTab_Delete_untilCurrentTweet(
      object sender, System.EventArgs e)
    {
      twDeleteTweet obj = new twDeleteTweet(this);
      obj.deleteUntilCurrentTweet();
    }

    private void Menu_TweetTab_Delete_selectedRows(
      object sender, System.EventArgs e)
    {
      twDeleteTweet obj = new twDeleteTweet(this);
      obj.deleteSelectedRows();
    }
    /// <summary>
    /// Sort handlers pass -1 and a fixed column key to sortTweets, the same call
    /// dlg_Sort_dGrid_launch makes with a caller-supplied column name.
    /// </summary>
    private void Menu_Timeline_Sort_Time_clicked(
      object sender, System.EventArgs e)
    {
      twDeleteTweet obj = new twDeleteTweet(this);
      obj.sortTweets(-1, "time_tk");
    }
    private void Menu_Timeline_Sort_ScreenName_clicked(
      object sender, System.EventArgs e)
    {
      twDeleteTweet obj = new twDeleteTweet(this);
      obj.sortTweets(-1, "scr_name");
    }
    private void Menu_Timeline_Sort_Name_clicked(
      object sender, System.EventArgs e)
    {
      twDeleteTweet obj = new twDeleteTweet(this);
      obj.sortTweets(-1, "name");
    }
    private void Menu_Timeline_SortByAccount_clicked(
      object sender, System.EventArgs e)
    {
      twDeleteTweet obj = new twDeleteTweet(this);
      obj.sortTweets(-1, "account");
    }

    /// <summary>
    /// Sorts by columnName indirectly. A Threader worker passes the name, as the only entry of an
    /// object array, to execDlg_p1, which invokes dlg_Sort_dGrid_launch, and that calls sortTweets.
    /// Errors at any step are ignored.
    /// </summary>
    void Sort_dGrid_launch(string columnName)
    {
      try
      {
        var prm = new object[1];
        prm[0] = columnName;

        Threader th =
          new Threader(new Threader.X(Sort_dGrid_launch_th), prm);
        th.go();
      }
      catch
      {
      }
    }
    void Sort_dGrid_launch_th(object[] prm)
    {
      try
      {
        // Sleep(0) gives up the rest of the worker's time slice before the hand-off.
        Thread.Sleep(0);
        this.execDlg_p1(new DLG_p1(dlg_Sort_dGrid_launch), prm[0]);
      }
      catch
      {
      }
    }
    void dlg_Sort_dGrid_launch(object _columnName)
    {
      try
      {
        string columnName = _columnName as string;
        // A null, empty or non-string argument ends without sorting.
        if(string.IsNullOrEmpty(columnName))return;

      twDeleteTweet obj = new twDeleteTweet(this);
      obj.sortTweets(-1, columnName);
      }
      catch
      {
      }
    }

    public void grBox1_Re_buttonClicked(object sender, System.EventArgs e)
    {
      string   sFunc = "[grBox1_Re_buttonClicked]";
      Button     button = null;
      int       page_id;

      try
      {
        button = sender as Button;
        // A sender that is not a Button, or a Tag that is not an int, throws and is only logged.
        page_id = (int)button.Tag;
        log(sFunc + " pageId=" + page_id);
        string[] TwInfo = TwTabManager.get_TwInfoSelected(page_id);
        if(TwInfo == null)
        {
          eLog(sFunc + " get_TwInfoSelected(" + page_id + ") returned null");
          return;
        }

        // Kept so that a later post-mode change can reselect the account and restore the reply id.
        TwInfoReply = TwInfo;

        writeTab_replyIdTbox.Text = TwInfoReply[1];

        {
          writeTab_msgTbox.Text = "@" + TwInfoReply[3] + " ";
        }
        tabControl1.SelectedIndex = 1;
        writeTab_srcTbox.Text = TwInfoReply[0] + "@" +
          TwInfoReply[3] + " wrote in " + TwInfoReply[1] + ":" +
          KjString.CrLf + KjString.CrLf + TwInfoReply[4];

        writeTab_accountCbox_Select(TwInfoReply[5], true);
        // Changing this text may raise writeTab_postmodeCbox_SelectedIndexChanged, which then
        // works from the TwInfoReply just stored.
        writeTab_postmodeCbox.Text = "Tweet";
        this.writeTab_msgTbox.Focus();
      }
      catch(Exception e0)
      {
        eLog(sFunc + e0.ToString());
        if(DebugNow)
        {
          MessageBox.Show(this, sFunc + e0.ToString());
        }
      }
    }

    /// <summary>
    /// Selects the combo item that ends in "(scrname)" for my_account, compared without regard to
    /// case; for example an item "Alice (ABC)" matches scrname "abc". With no match and subAccount
    /// true, it asks powerRetweet.LongName for a name, switches the combo to editable DropDown
    /// style and writes that name as its text. Returns whether anything was set.
    /// </summary>
    bool writeTab_accountCbox_Select
      (string my_account, bool subAccount)
    {
      int i, max;

      try
      {
        max = writeTab_accountCbox.Items.Count;

        {
          string scrname =
            "(" + ScreenNameFilter.convToScrname(my_account) + ")";

          for(i=0; i<max; i++)
          {
            string items = writeTab_accountCbox.Items[i] as string;
            if(string.IsNullOrEmpty(items))continue;
            if(items.EndsWith(scrname, StringComparison.OrdinalIgnoreCase))
            {
              writeTab_accountCbox.SelectedIndex = i;
              return true;
            }
          }
        }

        if(! subAccount)return false;

        string subName = powerRetweet.LongName(this, my_account);
        if(subName == null)return false;
        writeTab_accountCbox.DropDownStyle = ComboBoxStyle.DropDown;
        writeTab_accountCbox.Text = subName;
        return true;
      }
      catch
      {
        return false;
      }
    }

    /// <summary>
    /// Matches an item by its display part: each item is split at its last '(' and the part before
    /// it is compared, ignoring case, with the trimmed name. The inner while runs at most once, and
    /// break moves on to the next item.
    /// </summary>
    bool writeTab_accountCbox_Select_byName(string name_str)
    {
      int          i, max;

      try
      {
      name_str = name_str.Trim(KjString.SpCrLfLrmChars);
      if(name_str.Length < 1)return false;

      max = writeTab_accountCbox.Items.Count;

      for(i=0; i<max; i++)
      {
        string items = writeTab_accountCbox.Items[i] as string;
        while(! string.IsNullOrEmpty(items))
        {
          KjString kStr = new KjString(items);
          if(! kStr.DivideRev("(", null))break;
          kStr.useFormer();
          if(! kStr.Equals_igC(name_str))break;

          writeTab_accountCbox.SelectedIndex = i;
          return true;
        }
      }

      return false;
      }
      catch
      {
      }
      return false;
    }

    /// <summary>
    /// Drops the reply context and empties the id, source and message boxes together, so a later
    /// mode change finds no TwInfoReply.
    /// </summary>
    void clear_TwInfoReply()
    {
      try
      {
        TwInfoReply = null;
        writeTab_replyIdTbox.Clear();
        writeTab_srcTbox.Clear();
        writeTab_msgTbox.Clear();
      }
      catch
      {
      }
    }

    /// <summary>
    /// Switching to DM recolours the message box and send button, hides groupBox3 and fills the
    /// message. A pending value in writeTab_postmodeCbox_setOnChange comes first; without one, a
    /// placeholder is used when there is no reply context; otherwise the current text is addressed
    /// to the reply's screen name. Any other mode restores the tweet look, reads the pending value
    /// without using it, and restores the account and reply id from TwInfoReply.
    /// </summary>
    private void writeTab_postmodeCbox_SelectedIndexChanged(
      object sender, System.EventArgs e)
    {
      try
      {
        if(writeTab_postmodeCbox.Text.Equals("DM", StringComparison.Ordinal))
        {
          writeTab_msgTbox.BackColor = Color.Honeydew;
          button1.BackColor = Color.Honeydew;
          button1.Text = "DM 送信";
          groupBox3.Visible = false;
          if(! this.writeTab_postmodeCbox_setOnChange.isNull)
          {
            writeTab_msgTbox.Text =
              this.writeTab_postmodeCbox_setOnChange.readAndSet(null);
          }
          else if(TwInfoReply == null)
          {
            writeTab_msgTbox.Text = "@*** (Message Here)";
          }
          else
          {
            writeTab_accountCbox_Select(TwInfoReply[5], true);
            KjString kStr = new KjString(writeTab_msgTbox.Text);
            kStr.Trim("", KjString.SpCrLfChars);
            // Branches: when kStr.NOZLS holds the text becomes "@name "; a leading ".@" is cut
            // with kStr.substring(1, true); text not starting with '@' gets "@name " in front;
            // text already starting with '@' gets a trailing space.
            if(kStr.NOZLS)
            {
              writeTab_msgTbox.Text = "@" + TwInfoReply[3] + " ";
            }
            else if(kStr.StartsWith(".@"))
            {
              // The ".@" form is the one writeTab_replyIdClearButton_clicked produces when the
              // reply id is cleared.
              kStr.substring(1, true);
              writeTab_msgTbox.Text = kStr.String;
            }
            else if(kStr.get_Item(0) != '@')
            {
              kStr.String = "@" + TwInfoReply[3] + " " + kStr.String;
              writeTab_msgTbox.Text = kStr.String;
            }
            else
            {
              kStr.append(" ");
              writeTab_msgTbox.Text = kStr.String;
            }
          }
          this.writeTab_msgTbox.Focus();
          if(writeTab_msgTbox.Text.Length > 0)
          {
            try
            {
              // The caret goes to the end so typing continues after the address.
              writeTab_msgTbox.SelectionStart = writeTab_msgTbox.Text.Length;
            }
            catch
            {
            }
          }
          writeTab_msgTbox.SelectionLength = 0;
        }
        else
        {
          // readAndSet(null) is called on this path too, with its result discarded, so a pending
          // value is dealt with whichever mode is chosen.
          this.writeTab_postmodeCbox_setOnChange.readAndSet(null);
          writeTab_msgTbox.BackColor = Color.Azure;
          button1.BackColor = Color.Azure;
          button1.Text = "Tweet 送信";
          groupBox3.Visible = true;
          if(TwInfoReply != null)
          {
            writeTab_accountCbox_Select(TwInfoReply[5], true);
            writeTab_replyIdTbox.Text = TwInfoReply[1];
          }
          this.writeTab_msgTbox.Focus();
        }
      }
      catch(Exception e0)
      {
        if(DebugNow)
        {
          MessageBox.Show(e0.ToString());
        }
      }
    }

    private void writeTab_replyIdClearButton_clicked(
      object sender, System.EventArgs e)
    {
      try
      {
        writeTab_replyIdTbox.Clear();
        if(writeTab_msgTbox.Text.StartsWith("@", StringComparison.Ordinal))
        {
          this.writeTab_msgTbox.Text = "." + writeTab_msgTbox.Text;
          this.writeTab_msgTbox.Focus();
        }
      }
      catch
      {
      }
    }

    /// <summary>
    /// Gives the ID-paste button a context menu with one QT item, wired to
    /// writeTab_IdPasteButton_rightClicked, and a separator. The items array is stored in cmItem.
    /// </summary>
    void writeTab_IdPasteButton_addShortcut()
    {
      string   sFunc = "[writeTab_IdPasteButton_addShortcut]";
      string   dFunc = null;

      try
      {
        dFunc = sFunc + KjString.str_Enter;
        log(dFunc);
        ContextMenu contextMenu = new ContextMenu();
        object[] itemStr = {
          "QT: ツイートURLでQT",
          "-" };


        EventHandler even = new EventHandler(writeTab_IdPasteButton_rightClicked);
        EventHandler[] eventH =
           { even, null };

        cmItem = new MenuItem[itemStr.Length];
        cmItem[0] = new MenuItem((string)itemStr[0], eventH[0]);
        cmItem[1] = new MenuItem((string)itemStr[1]);


        // Contextメニューへ、MenuItem1、MenuItem2を追加。
        dFunc = sFunc + " AddRange()...";
        log(dFunc);
        contextMenu.MenuItems.AddRange(cmItem);

        // ContextにContextMenuを追加
        writeTab_IdPasteButton.ContextMenu = contextMenu;

        dFunc = sFunc + KjString.str_End;
        log(dFunc);
      }
      catch(Exception e0)
      {
        eLog(sFunc + e0.ToString());
      }
    }

    private void writeTab_IdPasteButton_rightClicked(
      object    s,
      System.EventArgs     e)
    {
      try
      {
        string tScrn, tURL;
        string tMsg = getTwMsgFromUrl.getTweetUrl(null, out tScrn, out tURL);
        if(tMsg.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
        {
          showUserMessage_direct("!クリップボードに正しいURLがコピーされていません。" +
            KjString.CrLf + tMsg, tMsg, false);
          return;
        }

        writeTab_replyIdTbox.Text = tURL;
        writeTab_msgTbox.Text = "@" + tScrn + ":" + tURL;
        writeTab_srcTbox.Text = tMsg + KjString.CrLf + "> ...";

        this.writeTab_msgTbox.Focus();
        new getTwMsgFromUrl(this, tMsg, TwTabMngr.WriteTabId, 3, tScrn);
      }
      catch
      {
      }
    }

    private void writeTab_IdPasteButton_clicked
      (object sender, System.EventArgs e)
    {
      try
      {
        string tScrn, tURL;
        string tMsg = getTwMsgFromUrl.getTweetUrl(null, out tScrn, out tURL);
        if(tMsg.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
        {
          showUserMessage_direct("!クリップボードに正しいURLがコピーされていません。" +
            KjString.CrLf + tMsg, tMsg, false);
          return;
        }

        writeTab_replyIdTbox.Text = tURL;
        writeTab_msgTbox.Text = "@" + tScrn + " " + KjString.CrLf + writeTab_msgTbox.Text;
        writeTab_srcTbox.Text = tMsg + KjString.CrLf + "> ...";

        this.writeTab_msgTbox.Focus();
        new getTwMsgFromUrl(this, tMsg, TwTabMngr.WriteTabId, 0, tScrn);
      }
      catch
      {
      }
    }

    /// <summary>
    /// Quote button, built like the reply button. The message is a suggested comment from
    /// get_qtSample followed by the quoted text from edit_for_QT, and the suggestion is left
    /// selected so typing replaces it. The account box gets TwInfoReply[5] directly unless it
    /// starts with one of the Cmd_Search prefixes. It is made editable first when the name is not
    /// one of MyAccounts.
    /// </summary>
    public void grBox1_QT_buttonClicked(object sender, System.EventArgs e)
    {
      string   sFunc = "[grBox1_QT_buttonClicked]";
      Button     button = null;
      int       page_id;

      try
      {
        button = sender as Button;
        page_id = (int)button.Tag;
        log(sFunc + " pageId=" + page_id);
        string[] TwInfo = TwTabManager.get_TwInfoSelected(page_id);
        if(TwInfo == null)
        {
          eLog(sFunc + " get_TwInfoSelected(" + page_id + ") returned null");
          return;
        }

        TwInfoReply = TwInfo;

        writeTab_replyIdTbox.Text = TwInfoReply[1];

        // Its length is used at the end to select exactly the suggestion.
        string qsample = get_qtSample(TwInfoReply[4]);

        string tmp = edit_for_QT(TwInfoReply[3], true, TwInfoReply[4]);

        writeTab_msgTbox.Text = qsample + tmp;

        tabControl1.SelectedIndex = 1;
        writeTab_srcTbox.Text = TwInfoReply[0] + "@" +
          TwInfoReply[3] + " wrote in " + TwInfoReply[1] + ":" +
          KjString.CrLf + KjString.CrLf + TwInfoReply[4];

        if(! string.IsNullOrEmpty(TwInfoReply[5]))
        {
          if(! TwInfoReply[5].StartsWith(
            Cmd_Search, StringComparison.Ordinal) &&
            ! TwInfoReply[5].StartsWith(
            Cmd_Search2, StringComparison.Ordinal) && 
            ! TwInfoReply[5].StartsWith(
            Cmd_Search3, StringComparison.Ordinal))
          {
            string tmp_scr = ScreenNameFilter.convToScrname(TwInfoReply[5]);
            if(! this.MyAccounts.isMyScrname(tmp_scr))
            {
              writeTab_accountCbox.DropDownStyle = ComboBoxStyle.DropDown;
            }
            writeTab_accountCbox.Text = TwInfoReply[5];
          }
        }

        writeTab_msgTbox.SelectionStart = 0;
        writeTab_msgTbox.SelectionLength = qsample.Length;
        this.writeTab_msgTbox.Focus();
      }
      catch(Exception e0)
      {
        eLog(sFunc + e0.ToString());
        if(DebugNow)
        {
          MessageBox.Show(this, sFunc + e0.ToString());
        }
      }
    }

    /*------------------------------------------------*/
    /*  txtbox prepend text cft                       */
    /*------------------------------------------------*/

    public void writeTab_msgTbox_prependText_cft(string str)
    {
      try
      {
        // Routes the string through execDlg_p1 to dlg_writeTab_msgTbox_prependText instead of
        // changing the box here.
        execDlg_p1(new DLG_p1(dlg_writeTab_msgTbox_prependText), str);
      }
      catch
      {
      }
    }
    /// <summary>
    /// Puts str in front of the current message, first trimmed with KjString.SpCrLfLrmChars, then
    /// shows the write tab; a null or empty str changes nothing.
    /// </summary>
    void dlg_writeTab_msgTbox_prependText(object _str)
    {
      try
      {
        string str = _str as string;
        if(string.IsNullOrEmpty(str))return;

        string curr = writeTab_msgTbox.Text;
        if(! string.IsNullOrEmpty(curr))
        {
          curr = curr.Trim(KjString.SpCrLfLrmChars);
        }
        writeTab_msgTbox.Text = str + curr;
        tabControl1.SelectedIndex = 1;
      }
      catch
      {
      }
    }

    /*------------------------------------------------*/
    /*  edit text for QT                              */
    /*------------------------------------------------*/

    public string edit_for_QT(
      string scr_name, bool mention, string src_str)
    {
      // Builds the quoted part " QT @name: text". The author's own "@name:" and "@name" are
      // removed from the text, every other '@' becomes "@.", '#' becomes '‡', and runs of spaces
      // are shortened. Example: bob with "@bob: hi @amy #tag" gives " QT @bob:  hi @.amy ‡tag";
      // the double space remains because shortening happens before the prefix is added. With
      // mention false the name is written as "@.bob".
      string str;
      try
      {
        if(src_str == null)src_str = "";
        src_str = src_str.Replace("@" + scr_name + ":", "");
        src_str = src_str.Replace("@" + scr_name, "");
        src_str = src_str.Replace("@", "@.");
        // A text that already had "@." became "@.." above, and is brought back to a single dot
        // here.
        src_str = src_str.Replace("@..", "@.");
        src_str = src_str.Replace("。RT ", " RT ");
        src_str = src_str.Replace("#", "‡");
        // Each pass shortens a run of spaces; five spaces become 3, then 2, then 1, and the loop
        // stops once no double space is left.
        for(int i=0; i<256; i++)
        {
          if(src_str.IndexOf("  ", StringComparison.Ordinal) < 0)break;
          src_str = src_str.Replace("  ", " ");
        }
        if(mention)
        {
          str = " QT @" + scr_name + ": " + src_str;
        }
        else
        {
          str = " QT @." + scr_name + ": " + src_str;
        }
      }
      catch
      {
        // On an exception the partly edited text is returned without the QT prefix.
        str = src_str;
      }
      return str;
    }

    /*------------------------------------------------*/
    /*  qt sample                                     */
    /*------------------------------------------------*/

    public string get_qtSample(string str)
    {
      // Returns a comment suggestion for the quoted text. Under qtSampleStr_Locker, with the rules
      // loaded on first use, entries are walked in file order. An "r" rule replaces its keyword in
      // str; an "i" rule returns its text, with literal \r\n turned into line breaks, as soon as
      // its keyword occurs in str. Earlier "r" rules can therefore make a later "i" rule match.
      // With empty str or no match, the next qtSample entry is returned in rotation; on an
      // exception the exception text is returned.
      string retStr;
      try
      {
        // check kww
        if(! string.IsNullOrEmpty(str))
        {
          lock(qtSampleStr_Locker as object)
          {
            if(this.qtSampleStr == null)
            {
              // qtSample_load takes the same lock again, which C# lock allows on the thread that
              // already holds it.
              this.qtSample_load();
            }
            TripleObj lp = this.qtSampleStr;
            TripleObj next = null;
            int       idx = -1;
            for(; lp != null; lp = next)
            {
              object[] tObj = null;
              if(lp.fetchNext(
                ref idx, ref tObj, ref next) == lp.NullIndex || tObj == null)break;

              // Entries that do not have exactly three fields are skipped.
              if(tObj.Length != 3)continue;
              do
              {
                string iType = tObj[0] as string;
                // continue inside a do/while(false) jumps to the false condition, so it ends the
                // block just as break does.
                if(string.IsNullOrEmpty(iType))continue;

                if(iType.Equals("r", StringComparison.Ordinal))
                {
                  string rKww = tObj[1] as string;
                  if(string.IsNullOrEmpty(rKww))break;
                  string rSubS = tObj[2] as string;
                  if(rSubS == null)rSubS = "";
                  str = str.Replace(rKww, rSubS);
                  break;
                }
              } while(false);

              {
              // A second look at the same entry; only "i" rules get past its first checks.
              do
              {
                string iType = tObj[0] as string;
                if(string.IsNullOrEmpty(iType))continue;

                if(! iType.Equals("i", StringComparison.Ordinal))break;
                
                string iKww = tObj[1] as string;
                if(string.IsNullOrEmpty(iKww))break;
                string iAddS = tObj[2] as string;
                if(string.IsNullOrEmpty(iAddS))break;

                iAddS = iAddS.Replace("\\r\\n", KjString.CrLf);

                if(str.IndexOf(iKww, StringComparison.Ordinal) < 0)break;

                return iAddS;

              } while(false);
              }
            }
          }

        }

        // Rotation wraps to 0 after the last entry, so repeated quotes cycle through qtSample.
        string tmp_str = qtSample[qtSampleIdx];
        qtSampleIdx ++;
        if(qtSampleIdx >= qtSample.Length)qtSampleIdx = 0;
        return tmp_str;
      }
      catch(Exception e)
      {
        retStr = e.ToString();
      }
      return retStr;
    }

    /// <summary>
    /// Loads TwitDir\qtSample.txt into a new TripleStr. If the file does not exist, a default one
    /// is written first, with comment lines and sample rules. Each line is trimmed and split on
    /// '☍'. A line is kept only when it has at least 4 characters and exactly three fields, and its
    /// type is "r" with a keyword or "i" with a keyword and a text. "//" comment lines and
    /// malformed lines are therefore dropped. Errors are ignored.
    /// </summary>
    private void qtSample_load()
    {
      string tgtFile = TwitDir + @"\qtSample.txt";

      try
      {
        if(! KjFile.Exists(tgtFile, true))
        {
          KjLog aLog = new KjLog(tgtFile, true);
          aLog.writeText_openAfresh(null, true);
          aLog.writeText_one("// qtSample.txt QTコメント例の提示 (" +
            KjTime.convTicksToString(-1, "") + ")");
          aLog.writeText_one("// ");
          aLog.writeText_one("r☍おはよー☍おはよう");
          aLog.writeText_one("r☍はずかし☍恥ずかし");
          aLog.writeText_one("r☍きたー☍ｷﾀ");
          aLog.writeText_one("r☍キター☍ｷﾀ");
          aLog.writeText_one("i☍おはよう☍ｼｬｷｰﾝ (`･ω･´) おはよう♪");
          aLog.writeText_one("i☍おやすみ☍ﾌｯヽ(･∀･)ノ今夜は眠らせないよｾﾆｮﾘｰﾀ");
          aLog.writeText_one("i☍こんにちは☍こんにちは(*^ｰﾟ)ﾉ");
          aLog.writeText_one("i☍よろしく☍よろしくねっ(◕‿◕✿ฺ)");

          aLog.writeText_one("i☍恥ずかし☍（ ´☣///_ゝ///☣｀）ﾊｽﾞｶｼｲ!");
          aLog.writeText_one("i☍できてない☍Σ(ﾟДﾟ;ｴｰｯ!できてないの!?");
          aLog.writeText_one("i☍嬉し☍(o^ω^o) ｳﾚｼｲ!");
          aLog.writeText_one("i☍かっこいい☍(*´Д｀*)♥ｶｯｺｲｲ!");
          aLog.writeText_one("i☍すてき☍(｡❁ω❁｡)ｽﾃｷｯ♥");

          aLog.writeText_one("i☍おっぱい☍( ﾟ∀ﾟ)o彡°おっぱい！おっぱい！");
          aLog.writeText_one("i☍ｷﾀ☍ｷﾀ━━(ﾟ∀ﾟ)━━ !!!");
          // In a regular C# string "\\r\\n" writes a literal backslash sequence to the file, which
          // get_qtSample later turns into a line break.
          aLog.writeText_one("i☍猫☍.　／l、\\r\\n.（ﾟ､ ｡ ７\\r\\n.　l、~ ヽ\\r\\n.　ししと ）ノ");
          aLog.writeText_one("i☍無理☍ムリ無理ムリ無理カタツムリよっ!!");

          aLog.writeText_one("i☍天気☍☀のち☁、ところにより☂または☃");
          aLog.writeText_one("i☍食べた☍美味しかった？");
          aLog.Close();
        }

        lock(qtSampleStr_Locker as object)
        {
          // A new list replaces any earlier one before reading, so loading again does not
          // duplicate entries.
          qtSampleStr = new TripleStr(0);
          KjLog aLog = new KjLog(tgtFile);
          if(aLog.readText_open(null))
          {
            while(true)
            {
              string wLine = aLog.ReadLine();
              if(wLine == null)break;
              wLine = wLine.Trim(KjString.SpCrLfLrmChars);

              if(wLine.Length < 4)continue;
              string[] wTmp = wLine.Split('☍');
              if(wTmp.Length != 3)continue;
              if(string.IsNullOrEmpty(wTmp[0]))continue;
              
              do
              {
                if(wTmp[0].Equals("r", StringComparison.Ordinal))
                {
                  if(string.IsNullOrEmpty(wTmp[1]))break;
                  if(wTmp[2] == null)wTmp[2] = "";
                  this.qtSampleStr.add_nM(
                    new string[] { wTmp[0], wTmp[1], wTmp[2] });
                  break;
                }
              } while(false);
              
              do
              {
                if(wTmp[0].Equals("i", StringComparison.Ordinal))
                {
                  if(string.IsNullOrEmpty(wTmp[1]))break;
                  if(string.IsNullOrEmpty(wTmp[2]))break;
                  this.qtSampleStr.add_nM(
                    new string[] { wTmp[0], wTmp[1], wTmp[2] });
                  break;
                }
              } while(false);
            }
            aLog.Close();
          }
        }
      }
      catch
      {
      }

    }

    /*------------------------------------------------*/
    /*  事後フィルターボタンが押された時              */
    /*------------------------------------------------*/

    private void Menu_scrnameFiltering_filterOut_clicked
      (object sender, System.EventArgs e)
    {
      // Filter menu handlers open ScnFilter dialogs, passing -1 where the dialog takes an
      // argument.
      ScnFilter.filterOutByScrnameDialog(-1);
    }

    private void Menu_keywFiltering_filterOut_clicked
      (object sender, System.EventArgs e)
    {
      ScnFilter.filterOutByKeywordDialog(-1);
    }

    private void Menu_keywFiltering_move_clicked
      (object sender, System.EventArgs e)
    {
      ScnFilter.moveTweetByKeywordDialog(-1);
    }

    private void Menu_scrnameFiltering_Move_clicked
      (object sender, System.EventArgs e)
    {
      ScnFilter.moveTweetByScrnameDialog(-1);
    }

    private void Menu_scrnameFilteringCmn_filterOut_clicked
      (object sender, System.EventArgs e)
    {
      ScnFilter.filterOutCommonByScrnameDialog();
    }
  }
}
