/*
 * Attaches an owner-drawn context menu of 23 items to one TextBox of Form1 and runs the actions
 * behind it: mail reply, forward and new mail, copying, printing, Base64 encoding and B/Q
 * decoding, sender analysis, DNSBL checks, adding an IP to block or allow lists, ccTLD lookup, and
 * opening or fetching a URL. The constructor builds the menu at once, and the Popup handler
 * enables or disables items by fixed array index each time the menu opens, based on whether Form1
 * holds a mail and on the current selection. Most handlers pass the work to Form1 methods and
 * swallow exceptions; the Base64 decode, AntiLink fetch and ccTLD actions open a dialog or start a
 * worker first and finish in a separate event handler.
 */
using System;
using System.Drawing;
using System.IO;

using System.Drawing.Drawing2D;
using System.Windows.Forms;

using TorveNix;
using KjFormClassNs;
using RalleNex;

namespace RenvoTix
{
	/// <summary>
	/// Holds no state of its own beyond the Form1 and TextBox it was built for and the menu items
	/// it created, so every handler reads the live selection from _tBox at the moment it runs.
	/// </summary>
	public class Form1_shortCut
	{
        /// <summary>
        /// Menu items in display order; textbox1_cm_Popup addresses them by index (0, 1, 4, 8, 9,
        /// 11 to 14, 18 to 22), so inserting or reordering entries in addShortcut shifts those
        /// indices too.
        /// </summary>
        private System.Windows.Forms.MenuItem[]	cmItem;
        //----------
        private Form1       _f1;
        private TextBox     _tBox;

        /// <summary>
        /// Writes with a "[FORM1_SC]" prefix and does nothing while Form1 has no Log, so callers
        /// never need to check for a logger.
        /// </summary>
        private void log(     string mess) { if (_f1.Log == null) { return; } _f1.Log.wLog("[FORM1_SC]"+ mess); }
        /// <summary>
        /// Writes the message with an "[!]" error prefix and, when an exception is given, a second
        /// line with its full ToString text.
        /// </summary>
        private void eLog(string str, Exception ex)  { if (_f1.Log == null) { return; } _f1.Log.wLog("[!][FORM1_SC]"+ str); if (ex != null) { _f1.Log.wLog(" Exception Inf:"+ ex.ToString()); } }   

        //[CONSTLUCTER]
        public Form1_shortCut(Form1 f1, TextBox tBox)
        {
            _f1     = f1;
            _tBox   = tBox;
            // The menu is built and assigned during construction, so the TextBox has its custom
            // menu as soon as this object exists.
            addShortcut();
        }

        /// <summary>
        /// Each call creates a new ContextMenu and a new cmItem array and replaces the TextBox's
        /// menu, so the popup logic always works on the latest array.
        /// </summary>
        public void addShortcut()
        {
            int         ii;
            ContextMenu contextMenu1    = new ContextMenu();
            EventHandler hdtCm0         = new EventHandler(hdt_cm0_Click);
            EventHandler hdtCm1         = new EventHandler(hdt_cm1_Click);
            EventHandler hdtCm2         = new EventHandler(hdt_cm2_Click);
            EventHandler hdtCm4         = new EventHandler(hdt_cm4_Click);
            EventHandler hdtCm5         = new EventHandler(hdt_cm5_Click);
            EventHandler hdtCm12        = new EventHandler(hdt_cm12_Click);
            EventHandler hdtCm7         = new EventHandler(hdt_cm7_Click);
            EventHandler hdtCm8         = new EventHandler(hdt_cm8_Click);
            EventHandler hdtCm10        = new EventHandler(hdt_cm10_Click);
            EventHandler hdtCmDnsbl     = new EventHandler(hdt_cmDnsbl_Click);
            EventHandler hdtCmBlist     = new EventHandler(hdt_cmBlistX);
            EventHandler hdtCmAlist     = new EventHandler(hdt_cmAlistX);
            EventHandler hdtCmCcTld     = new EventHandler(hdt_cmCcTldX);
            EventHandler hdtCmAnLnk     = new EventHandler(hdt_cmAnLnkX);
            EventHandler hdtCmBrows     = new EventHandler(hdt_cmBrowsX);
            EventHandler hdtCmGoogle    = new EventHandler(hdt_cmWebShX);
            EventHandler hdtCmWebWd     = new EventHandler(hdt_cmWebWdX);
            EventHandler hdtCmAlexa     = new EventHandler(hdt_cmAlexaX);

            // The loop maps each index 0 to 22 to one fixed entry; indices 3, 7, 10, 15 and 17 are
            // "-" separators with no click handler.
            this.cmItem  = new System.Windows.Forms.MenuItem[23];
            for (ii = 0; ii < 23; ii++)
            {
                if (ii == 0)  { cmItem[ii] = new System.Windows.Forms.MenuItem("[Re:] メール返信",                hdtCm0);        continue; }
                if (ii == 1)  { cmItem[ii] = new System.Windows.Forms.MenuItem("[Fwd:] メール転送",               hdtCm1);        continue; }
                if (ii == 2)  { cmItem[ii] = new System.Windows.Forms.MenuItem("[New] 新規メール作成",            hdtCm2);        continue; }
                if (ii == 3)  { cmItem[ii] = new System.Windows.Forms.MenuItem("-");                              continue; }
                if (ii == 4)  { cmItem[ii] = new System.Windows.Forms.MenuItem("[Copy] 選択範囲をコピー",         hdtCm4);        continue; }
                if (ii == 5)  { cmItem[ii] = new System.Windows.Forms.MenuItem("[Copy ALL] 全文をコピー",          hdtCm5);        continue; }
                if (ii == 6)  { cmItem[ii] = new System.Windows.Forms.MenuItem("[Print] 印刷 ...",                hdtCm12);       continue; }
                if (ii == 7)  { cmItem[ii] = new System.Windows.Forms.MenuItem("-");                              continue; }
                if (ii == 8)  { cmItem[ii] = new System.Windows.Forms.MenuItem("[B64 Enc] Base64エンコード UTF-8",hdtCm7);        continue; }
                if (ii == 9)  { cmItem[ii] = new System.Windows.Forms.MenuItem("[B/Q Dec] B-enc/Q-enc文字列デコード",hdtCm8);     continue; }
                if (ii == 10) { cmItem[ii] = new System.Windows.Forms.MenuItem("-");                              continue; }
                if (ii == 11) { cmItem[ii] = new System.Windows.Forms.MenuItem("[SOA] 発信元解析 ...",             hdtCm10);        continue; }
                if (ii == 12) { cmItem[ii] = new System.Windows.Forms.MenuItem("[DNSBL] メールをIPブラックリストでチェック ...",hdtCmDnsbl);      continue; }
                if (ii == 13) { cmItem[ii] = new System.Windows.Forms.MenuItem("IPアドレスを ブラックリストに追加", hdtCmBlist);    continue; }
                if (ii == 14) { cmItem[ii] = new System.Windows.Forms.MenuItem("IPアドレスを 許容リストに追加", hdtCmAlist);        continue; }
                if (ii == 15) { cmItem[ii] = new System.Windows.Forms.MenuItem("-");                              continue; }
                if (ii == 16) { cmItem[ii] = new System.Windows.Forms.MenuItem("ccTLDの国名を表示 ...",            hdtCmCcTld);    continue; }
                if (ii == 17) { cmItem[ii] = new System.Windows.Forms.MenuItem("-");                              continue; }
                if (ii == 18) { cmItem[ii] = new System.Windows.Forms.MenuItem("URLをブラウザで表示 AntiLink",     hdtCmAnLnk);    continue; }
                if (ii == 19) { cmItem[ii] = new System.Windows.Forms.MenuItem("URLをブラウザで表示 (Direct)",     hdtCmBrows);    continue; }
                if (ii == 20) { cmItem[ii] = new System.Windows.Forms.MenuItem("Web検索 ...",                      hdtCmGoogle);   continue; }
                if (ii == 21) { cmItem[ii] = new System.Windows.Forms.MenuItem("辞書 (英和/和英)",                 hdtCmWebWd);    continue; }
                if (ii == 22) { cmItem[ii] = new System.Windows.Forms.MenuItem("Alexa (Alexaで表示)",              hdtCmAlexa);    continue; }

            }

            // Every item, separators included, is owner-drawn, so its size and look come only from
            // the Measure and Draw handlers below.
            for (ii = 0; ii < cmItem.Length; ii++)
            {
                cmItem[ii].OwnerDraw    = true;
                cmItem[ii].MeasureItem  += new System.Windows.Forms.MeasureItemEventHandler(this.textbox1_sCutMenu_Measure);
                cmItem[ii].DrawItem     += new System.Windows.Forms.DrawItemEventHandler(   this.textbox1_sCutMenu_Drawe);
            }
            // The Popup handler is attached to the whole menu, so item states are recalculated
            // each time the menu opens rather than once at build time.
            contextMenu1.MenuItems.AddRange(cmItem);
            contextMenu1.Popup += new System.EventHandler(this.textbox1_cm_Popup);
            _tBox.ContextMenu           = contextMenu1;
        }
        //----------
        private void textbox1_sCutMenu_Measure(object o, System.Windows.Forms.MeasureItemEventArgs e)
        {
            // Sizes are measured with the TextBox font, the same font the Draw handler uses, so
            // text fits its measured box; changing the TextBox font resizes the menu too.
            MenuItem    mItem   = (MenuItem)o;
            Font        mFont   = _tBox.Font;
            SizeF       size    = e.Graphics.MeasureString(mItem.Text, mFont);

            // A separator would otherwise be sized by measuring the "-" glyph; it gets a fixed 20
            // by 5 box instead, and the Draw handler puts its line at half that height.
            if (mItem.Text.Equals("-"))
            {
                size.Width  = 20.0F;
                size.Height = 5.0F;
            }
            // The float size is truncated, so a measured width of 87.6 gives an item 87 pixels
            // wide.
            e.ItemWidth     = (int)size.Width;
            e.ItemHeight    = (int)size.Height;
            return;
        }
        private void textbox1_sCutMenu_Drawe(object o, System.Windows.Forms.DrawItemEventArgs e)
        {
            bool                    selected    = false;
            MenuItem                mItem       = (MenuItem)o;
            Point                   pBgL        = new Point(e.Bounds.Left, e.Bounds.Y);
            Point                   pBgR        = new Point(e.Bounds.Right, e.Bounds.Y);
            LinearGradientBrush     bgBrush     = null;

            // An item counts as highlighted only when it is selected and not disabled, so hovering
            // a disabled item keeps the light background.
            if ((e.State&DrawItemState.Selected) == DrawItemState.Selected && (e.State&DrawItemState.Disabled) != DrawItemState.Disabled)
            { selected = true; bgBrush = new LinearGradientBrush(pBgL, pBgR, System.Drawing.Color.BlueViolet, System.Drawing.Color.Black); }

            // Any item not highlighted gets the light sky blue to white horizontal gradient; the
            // brush is disposed right after the fill, so a new one is made for every draw.
            if (bgBrush == null) { selected = false; bgBrush = new LinearGradientBrush(pBgL, pBgR, System.Drawing.Color.LightSkyBlue, System.Drawing.Color.White); }
            if  (bgBrush != null)
            {
                e.Graphics.FillRectangle(bgBrush, e.Bounds);
                bgBrush.Dispose();
            }

            // Text items are drawn with their text 16 pixels in from the left, leaving room for
            // the 12 by 12 check glyph at offset 2.
            if (!mItem.Text.Equals("-"))
            {
                Font        menuFont    = _tBox.Font;
                // Disabled is checked first, so a disabled item is drawn gray even while selected;
                // otherwise white on the dark highlight and midnight blue on the light background.
                if ((e.State&DrawItemState.Disabled) == DrawItemState.Disabled) { e.Graphics.DrawString(mItem.Text, menuFont, System.Drawing.Brushes.Gray,         e.Bounds.X+16, e.Bounds.Y); }
                else if (selected)                                              { e.Graphics.DrawString(mItem.Text, menuFont, System.Drawing.Brushes.White,        e.Bounds.X+16, e.Bounds.Y); }
                else                                                            { e.Graphics.DrawString(mItem.Text, menuFont, System.Drawing.Brushes.MidnightBlue,  e.Bounds.X+16, e.Bounds.Y); }
                if ((e.State&DrawItemState.Checked) == DrawItemState.Checked)
                {
                    Rectangle   iconRect = new Rectangle(e.Bounds.Left+2, e.Bounds.Top+2, 12, 12);
                    ControlPaint.DrawMenuGlyph(e.Graphics, iconRect, MenuGlyph.Checkmark);
                }
            }
            else
            {
                // The separator line runs 5 pixels in from each side at the vertical middle; with
                // the 5 pixel height set in Measure it sits 2.5 pixels below the top.
                PointF      p0 = new PointF(e.Bounds.Left+5,   e.Bounds.Y+e.Bounds.Height/2.0F);
                PointF      p1 = new PointF(e.Bounds.Right-5,  p0.Y);
                e.Graphics.DrawLine(System.Drawing.Pens.DarkBlue, p0, p1);
            }
            return;
        }
        //----------
        private void textbox1_cm_Popup(object sender, System.EventArgs e)
        {
            // 投稿用メニューを ON/OFF
            if (_f1._MAIL == null)
            {
                // Reply, forward, sender analysis and DNSBL check (items 0, 1, 11, 12) need a
                // current mail, so they follow whether Form1's _MAIL is null.
                cmItem[0].Enabled = false;
                cmItem[1].Enabled = false;
                cmItem[11].Enabled = false;
                cmItem[12].Enabled = false;
            }
            else
            {
                cmItem[0].Enabled = true;
                cmItem[1].Enabled = true;
                cmItem[11].Enabled = true;
                cmItem[12].Enabled = true;
            }

            //----- .
            KjString    sample0 = new KjString(_tBox.SelectedText);
            // sample1 is a copy trimmed of spaces, tabs, ideographic spaces and line breaks, used
            // only for the URL prefix test, so a selected URL with surrounding blanks still
            // enables the browser items.
            KjString    sample1 = new KjString(_tBox.SelectedText);
            sample1.Trim(null, new char[] { ' ', '\t', '\u3000', '\r', '\n' });
            // When NOZLS is true for the raw selection, every selection-based action (copy,
            // encode, decode, browser, search, dictionary, Alexa) is disabled; items 2, 5, 6 and
            // 16 are never changed here.
            if (sample0.NOZLS)
            {
                cmItem[4]. Enabled = false;
                cmItem[8]. Enabled = false;
                cmItem[9]. Enabled = false;
                cmItem[18].Enabled = false;
                cmItem[19].Enabled = false;
                cmItem[20].Enabled = false;
                cmItem[21].Enabled = false;
                cmItem[22].Enabled = false;
            }
            else
            {
                cmItem[4]. Enabled = true;
                cmItem[8]. Enabled = true;
                cmItem[9]. Enabled = true;
                cmItem[20].Enabled = true;
                cmItem[21].Enabled = true;
                if (sample1.StartsWith_igC("http://") || sample1.StartsWith_igC("https://"))
                {
                    cmItem[18].Enabled = true;
                    cmItem[19].Enabled = true;
                }
                else
                {
                    cmItem[18].Enabled = false;
                    cmItem[19].Enabled = false;
                }

                // The Alexa item is enabled only when EncDec.isASCII accepts the untrimmed
                // selection.
                if (EncDec.isASCII(sample0.String, false, new char[0]) == true)
                {
                    cmItem[22].Enabled = true;
                }
                else
                {
                    cmItem[22].Enabled = false;
                }
            }

            // Blacklist/Allowlist に追加メニューの ON/OFF.
            int     wk_u;
            // Both list items are enabled only when dotStringToUint sets wk_u to exactly 1 for the
            // selection; any other value disables them, and the click handlers still check the
            // selection again on their own.
            TripleUint.dotStringToUint(sample0.String, out wk_u);
            if (wk_u == 1)
            {
                cmItem[13].Enabled = true;  // blacklistに追加.
                cmItem[14].Enabled = true;  // allowlistに追加.
            }
            else
            {
                cmItem[13].Enabled = false; // blacklistに追加.
                cmItem[14].Enabled = false; // allowlistに追加.
            }
        }
        //----------
        private void hdt_cm0_Click(object s, System.EventArgs e)
        {
            // Each of these thin handlers calls one Form1 menu method and discards any exception,
            // so a failing action shows nothing to the user and is not logged.
            try { _f1.menu8_replyMail();    } catch { }
        }
        private void hdt_cm1_Click(object s, System.EventArgs e)
        {
            try { _f1.menu13_fwdMail(); } catch { }
        }
        private void hdt_cm2_Click(object s, System.EventArgs e)
        {
            try { _f1.menu9_newMail_inner(); } catch { }
        }
        private void hdt_cm4_Click(object s, System.EventArgs e)
        {
            try
            {
                // The copy sound plays even when nothing is selected; the clipboard is only
                // touched when SelectionLength is above zero.
                _f1.Colors.playWaveCopy();
                if (_tBox.SelectionLength > 0) { _tBox.Copy(); }
            } catch { }
        }
        private void hdt_cm5_Click(object s, System.EventArgs e)
        {
            try
            {
                // SelectAll changes the visible selection in the TextBox, and it stays selected
                // after the copy.
                _tBox.SelectAll();
                _tBox.Copy();
                _f1.Colors.playWaveCopy();
            } catch { }
        }
        private void hdt_cm12_Click(object s, System.EventArgs e)
        {
            try { _f1.menu113_printMail();    } catch { }
        }
        private void hdt_cm7_Click(object s, System.EventArgs e)
        {
            try
            {
                KjString sample = new KjString(_tBox.SelectedText);
                // Returns without feedback when NOZLS is true for the selection, so the popup rule
                // that disables this item is repeated here.
                if (sample.NOZLS) { return; }

                String  encoded;
                encoded = EncDec.encodeToB64encoding(sample.String, "UTF-8");
                bool    copied = false;
                // The second argument true asks Windows Forms to keep the data on the clipboard
                // after the application exits; a clipboard failure only suppresses the sound and
                // the message box.
                try { Clipboard.SetDataObject(encoded, true); copied = true; } catch { }
                // The result dialog appears only after a successful copy, and focus goes back to
                // the TextBox in both cases.
                if (copied)
                {
                    _f1.Colors.playWaveCopy();
                    MessageBox.Show(_f1, "Encoded.\r\n \""+ encoded +"\"\r\n\r\nこの変換結果はクリップボードにコピーされています。", "[Base64][UTF-8]"+ "  Encoded from \""+ sample.String +"\"");
                }
                _tBox.Focus();
            } catch { }
        }
        private void hdt_cm8_Click(object s, System.EventArgs e)
        {
            try
            {
                String  oldString   = _tBox.SelectedText;
                KjString sample     = new KjString(oldString);
                if (sample.NOZLS) { return; }
                sample.log = _f1.Log;

                // When decodeBase64 returns true the decoded text is copied and shown at once;
                // only when it returns false is the charset dialog offered.
                if (sample.decodeBase64())
                {
                    bool    copied = false;
                    try { Clipboard.SetDataObject(sample.String, true); copied = true; } catch { }
                    if (!copied) { _tBox.Focus(); return; }

                    _f1.Colors.playWaveCopy();
                    MessageBox.Show(_f1, "Decoded.\r\n\r\n  \"" + sample.String +"\"" +"\r\n\r\nこの変換結果はクリップボードにコピーされています。", "[Base64] Decoded from \""+ oldString +"\"");
                    _tBox.Focus();
                }
                else
                {
                    // Line breaks, spaces, tabs and ideographic spaces are removed before the
                    // dialog, so a value wrapped over several lines reaches hdt_cm8_Ev as one
                    // string; if nothing is left, no dialog opens.
                    sample.swap_chars("\r\n \t\u3000", "", true);
                    if (sample.NOZLS) { return; }

                    //<IANAcharSetTable>
                    //参考URL http://www.iana.org/assignments/character-sets
                    KjSelectForm dlg = new KjSelectForm(
                        _f1.Left+10,
                        _f1.Top +10,
                        _f1.Colors,
                        TextEnc.IANAcharSetTableEx,
                        0,
                        "Choose Charset: 解釈する文字セットを指定");
                    // The cleaned text is handed to the dialog as user parameter 0; the OK handler
                    // hdt_cm8_Ev works on ev.user_str and ev.selectedValue, and ShowDialog blocks
                    // until the dialog closes.
                    dlg.set_userParam(0, sample.String);
                    KjSelectForm.SelectOkEventHandler   hdt1;
                    hdt1 = new KjSelectForm.SelectOkEventHandler(hdt_cm8_Ev);
                    dlg.addEv_OnSelectOk(hdt1);
                    dlg.TopLevel = true;
                    dlg.ShowDialog();
                }
            } catch { }
        }
        private void hdt_cm8_Ev(object s, SelectOkEventArgs ev)
        {
            String      oMsg    = null;
            try
            {
                byte[]      decoded = null;
                // A parse failure is swallowed so that decoded stays null and the retry path below
                // runs.
                try { decoded = Convert.FromBase64String(ev.user_str); } catch { }

                KjString sample;
                if (decoded == null)
                {
                    sample = new KjString(ev.user_str);
                    // Drops one character from the end per attempt, up to 128 attempts, until
                    // Convert.FromBase64String accepts the text or NOZLS turns true; for a valid
                    // block followed by three stray characters, the third shortening succeeds.
                    for( int ii = 0; ii < 128; ii++)
                    {
                        try { decoded = Convert.FromBase64String(sample.String); } catch { }
                        if (decoded != null)    { break; }
                        sample.substring(0, sample.Length-1, true);
                        if (sample.NOZLS)       { break; }
                    }
                    if (decoded == null)
                    {
                        oMsg = "[?] base64デコードできません\r\n\r\n"+ ev.user_str;
                    }
                }

                if (decoded != null)
                {
                    // The bytes are converted with the charset chosen in the dialog; a null result
                    // from other2Uni becomes an error text, so the message box below always opens
                    // with either decoded text or a reason.
                    oMsg = ByteConv.other2Uni(ev.selectedValue, decoded);
                    if (oMsg == null)   { oMsg = "[?] \"" + ev.selectedValue + "\" ではデコードできません"; }
                }
	            // The popup is shown modal to Form1 and disposed right after it closes; any
	            // exception in this handler is logged through eLog instead of being swallowed.
	            KjMessageBox    popup = new KjMessageBox(_f1.Left+10, _f1.Top+10, _f1.Colors, "ok", "From base64 to "+ ev.selectedValue, "Decoded as \""+ ev.selectedValue +"\"", "デコード内容", oMsg, null);
		        popup.TopLevel = true;
                popup.ShowDialog(_f1);
                popup.Dispose();
            } catch (Exception ex)
            {
                eLog("[hdt_cm8_Ev]", ex);
            }

            return;
        }
        //----------
        private string  FormBgColor  { get
        {
            // Reads the registry value "form1_color" with a null default; when it contains ":",
            // only the part after it is compared.
            KjString    sample0 = new KjString(_f1.Reg.getString("form1_color", null));
            if (sample0.Divide(":", null)) { sample0.useLatter(); }

            if (sample0.Equals_igC("black")) { return "black"; }
            if (sample0.Equals_igC("navy" )) { return "navy" ; }
            if (sample0.Equals_igC("white")) { return "white"; }

            // Matching ignores case and accepts only black, navy or white; anything else,
            // including a missing value, gives "white".
            return "white";
        } }
        //----------
        private void hdt_cm10_Click(object s, System.EventArgs e)
        {
            try { _f1.menu84_SOA(); } catch { }
        }
        private void hdt_cmDnsbl_Click(object s, System.EventArgs e)
        {
            try { _f1.menu83_DNSBL(); } catch { }
        }
        private void hdt_cmBlistX(object s, System.EventArgs e)
        {
            string                      wn_msg  = "[hdt_cmBlistX]";
            try
            {
                if (_tBox.SelectionLength < 7) { return; }
                KjString       sample  = new KjString(_tBox.SelectedText);
                sample.Trim("", new char[] { ' ', '\t', '.', '<', '>', '\r', '\n' });
                // Counting dots is the only format check here; text with three dots that is not an
                // address still reaches the list code.
                if (sample.countChars('.') != 3)
                {
                    MessageBox.Show(_f1, "[?] 選択されている文字列「" + sample + "」はIPアドレスではありません。", "Error: Not Addrss.");
                    return;
                }

                log(wn_msg +" sample="+ sample);
                // The address goes to Form1.execDlg_p1 with dlg_hdt_cmBlist as the delegate, and
                // that callback calls addIpBlackList with the string.
                _f1.execDlg_p1(new Form1.DLG_p1(dlg_hdt_cmBlist), sample.String);
            } catch (Exception ex)
            {
                eLog(wn_msg, ex);
            }
            return;
        }
        private void dlg_hdt_cmBlist(Object sampleIp)
        {
            string                      wn_msg  = "[dlg_hdt_cmBlist]";
            try
            {
                log(wn_msg +KjString.str_Enter);
                _f1.addIpBlackList(sampleIp as string, _f1);
            } catch (Exception ex)
            {
                eLog(wn_msg, ex);
            }
            return;
        }
        private delegate void DLG_hdt_cmAlist(Object sampleIp);
        private void hdt_cmAlistX(object s, System.EventArgs e)
        {
            try
            {
                if (_tBox.SelectionLength < 7) { return; }
                KjString       sample  = new KjString(_tBox.SelectedText);
                sample.Trim("", new char[] { ' ', '\t', '.', '<', '>', '\r', '\n' });
                if (sample.countChars('.') != 3)
                {
                    MessageBox.Show(_f1, "[?] 選択されている文字列「" + sample.String + "」はIPアドレスではありません。", "Error: Not Addrss.");
                    return;
                }

                Object[]    arguments   = new Object[] { sample.String };
                DLG_hdt_cmAlist thedg  = new DLG_hdt_cmAlist(dlg_hdt_cmAlist);
                // BeginInvoke queues dlg_hdt_cmAlist on Form1's UI thread and returns at once, so
                // the allow list is updated after this click handler has finished.
                _f1.BeginInvoke(thedg, arguments);
            } catch (Exception ex)
            {
                eLog("[hdt_cmAlist]", ex);
            }
            return;
        }
        private void dlg_hdt_cmAlist(Object sampleIp)
        {
            string                      wn_msg  = "[dlg_hdt_cmAlist]";
            try
            {
                log(wn_msg +KjString.str_Enter);
                _f1.addIpAllowList((string)sampleIp);
            } catch (Exception ex)
            {
                eLog(wn_msg, ex);
            }
            return;
        }
        private void hdt_cmBrowsX(object s, System.EventArgs e)
        {
            KjString       sample  = new KjString(_tBox.SelectedText);
            sample.Trim(null, KjString.SpCrLfChars);
            // Unlike the AntiLink path, no scheme check is made: any trimmed selection of two or
            // more characters is passed to execWebApp as is.
            if (sample.Length < 2) { return; }
            _f1.Colors.execWebApp(sample.String);
        }
        private void hdt_cmAnLnkX(object s, System.EventArgs e)
        {
            this.hdt_urlBrowserPush(false, _tBox.SelectedText);
        }
        public void hdt_urlBrowserPush(bool directPush, String str)
        {
            string      wn_msg  = "[hdt_urlBrowserPush]["+ str +"]";
            log(wn_msg +KjString.str_Enter);

            KjString    sample  = new KjString(str);
            sample.Trim(null, KjString.SpCrLfChars);

            bool        isError = false;
            if (sample.isNull)                              { isError = true; }
            else if (sample.Length < 11)                    { isError = true; }
            else if (!sample.StartsWith_igC("http://")
                  && !sample.StartsWith_igC("https://"))     { isError = true; }
            if (isError)
            {
                MessageBox.Show(_f1, "Bad URL: URLが正しく選択されていません\r\n" + sample.String);
                return;
            }

            if (sample.Divide("(base=//", null))
            {
                String      former  = sample.DivFormer;
                sample.useLatter();
                sample.Trim(null, new char[] { ' ', '\t', ')', '\u3000' });
                this.hdt_cmAnLnkX2(former, "http://" + sample.String, directPush);
                return;
            }

            // Without a base marker the whole trimmed selection is fetched and baseUrl is null.
            this.hdt_cmAnLnkX2(sample.String, null, directPush);
        }
        private void hdt_cmAnLnkX2(String str_param, String baseUrl, bool directPush)
        {
            string      wn_msg  = "[hdt_cmAnLnkX2]";
            // An empty or null URL returns at once, before any worker is created.
            if (KjString.isNOZLS(str_param)) { return; }

            try
            {
                // The fetch runs in ElvaTo_antiLinkGet with a 60000 ms limit and reports back
                // through its end events. The result is handled in hdt_cmAnLnkX2_Ev, not in this
                // method.
                ElvaTo_antiLinkGet          workThr     = new ElvaTo_antiLinkGet(str_param, baseUrl, 60000, _f1, _f1.PROXY);
                ElvaTo_antiLinkGet.GetEndEventHandler   workHdt;

                workHdt = new ElvaTo_antiLinkGet.GetEndEventHandler(hdt_cmAnLnkX2_Ev);
                workThr.addEv_OnGetEnd(workHdt);

                // Form1's image-collection handler is attached as a second end listener only when
                // image collection is not disabled in the registry setting.
                if (_f1.Reg.get_asBool("f3.antiLink.ImageCollect.Disable", false) == false)
                {
                    workHdt = new ElvaTo_antiLinkGet.GetEndEventHandler(_f1.exec_browser_Ev);
                    workThr.addEv_OnGetEnd(workHdt);
                }

                // Both end listeners are registered before executeGet starts the fetch; directPush
                // is passed on unchanged from hdt_urlBrowserPush.
                workThr.executeGet(directPush);
            } catch (Exception ex)
            {
                eLog(wn_msg, ex);
            }
            return;
        }
        private void hdt_cmAnLnkX2_Ev(object s, GetEndEventArgs ev)
        {
            // A failed fetch reports the initial URL and stops, and no file is opened.
            if (!ev.result)
            {
                MessageBox.Show(_f1, "[NG] サーバにアクセスできないか、ファイルが表示できません. URL="+ ev.initialURL, "Error: File/Server is NOT found.");
                return;
            }

            string  outFile;
            outFile = ev.outputFile();
            // A successful fetch that names no output file lists the received files in the error
            // message instead of opening anything.
            if (KjString.isNOZLS(outFile))
            {
                MessageBox.Show(_f1, "[NG] 受信ファイルが存在しません. URL="+ ev.initialURL +" \r\n\r\n"+ ev.outputFileList(), "Error: File is NOT found.");
                return;
            }

            _f1.Colors.execWebApp(outFile);

            return;
        }
        //----------
        private void hdt_cmAlexaX(object s, System.EventArgs e)
        {
            try
            {
                KjString       sample  = new KjString(_tBox.SelectedText);
                // Line breaks and tabs are removed anywhere in the text, not only at the ends,
                // before spaces, non-breaking spaces, colons and slashes are trimmed from both
                // ends.
                sample.Replace("\r", "", true);
                sample.Replace("\n", "", true);
                sample.Replace("\t", "", true);
                sample.Trim(null, new char[] { ' ', '\u3000', '\u00A0', ':', '/' });
                if (sample.Length < 4) { return; }
                if (sample.Divide("://",null)) { sample.useLatter(); }
                sample.Trim(null, new char[] { ' ', '\u3000', '\u00A0', ':', '/' });
                sample.useFormer('/');
                sample.Trim(null, new char[] { ' ', '\u3000', '\u00A0', ':', '/' });
                if (sample.Length < 4) { return; }
                // The host must still be four or more characters with a dot after its first
                // character; otherwise nothing is opened and no message is shown.
                if (sample.indexOf(".") < 1) { return; }

                _f1.Colors.execWebApp("http://www.alexa.com/siteinfo/"+ sample.String);
            } catch {}

            return;
        }
        //----------
        private void hdt_cmCcTldX(object s, System.EventArgs e)
        {
            string                      sample  = "";
            try
            {
                try
                {
                    if (sample.Length < 128)
                    {
                        // The selection is trimmed of blanks, dots, quotes, slashes, colons and
                        // angle brackets at both ends and becomes the first choice offered in the
                        // dialog's list.
                        sample  = _tBox.SelectedText.Trim(new char[] { ' ', '\t', '\u3000', '\r', '\n'
                                                                      , '.', '"', '/', ':', '<', '>' });
                    }
                } catch { }

                //----------
                TorveNix.StringUtil  combo1;
                combo1  = new TorveNix.StringUtil(null, 0);
                // The list offers the selection first, then fixed country codes and one sample
                // URL, so the ccTLD handler has to cope with either a bare code or a full URL.
                combo1.put(sample);
                combo1.put("JP");
                combo1.put("EU");
                combo1.put("UK");
                combo1.put("US");
                combo1.put("TW");
                combo1.put("KR");
                combo1.put("CN");
                combo1.put("http://www.example.jp/index.html");
                KjInputForm                         dlg = new KjInputForm(_f1.Left+10, _f1.Top+10
                                                          ,  "国名を表示する ccTLD を指定して、[OK]を押してください. (中止は[CANCEL])"
                                                          , "Select/Input ccTLD.", _f1.Colors);
                dlg.Log     = _f1.Log;
                KjInputForm.InputEndEventHandler    hdt = new KjInputForm.InputEndEventHandler(hdt_cmCcTldX_Ev);
                // The list fills selection group 1; the checkbox starts checked, and its state
                // arrives in the OK handler as ev.check1.
                dlg.set_selectList(1  /* GRP-1 */, ref combo1, "ccTLD (JP,EU,UK,US ...etc.)", false);
                dlg.set_checkBox1("Wikipediaも参照する"/* true=デフォルトCHECKED */, true, 0, null);
                dlg.addEv_OnInputEnd(hdt);
                // ShowDialog blocks until the input dialog closes; the answer is processed in
                // hdt_cmCcTldX_Ev, not in this method.
                dlg.Obligatory = 1;
                dlg.ShowDialog(_f1);
            } catch (Exception ex)
            {
                eLog("[hdt_cmCcTldX]", ex);
            }
            return;
        }

        private void hdt_cmCcTldX_Ev(object s, InputEndEventArgs ev)
        {
            if (!ev.result) { return; }

            string  wkStr;
            KjString    chkURL;
            chkURL  = new KjString(ev.Select1);
            if (chkURL.Divide("://", null)) { chkURL.useLatter(); }
            if (chkURL.Divide("/",   null)) { chkURL.useFormer(); }
            if (chkURL.LastDivide(".",null)) { chkURL.useLatter(); }
            chkURL.Trim("", new char[11] { ' ', '\t', '\u3000', '\r', '\n'
                                           , '.', '"', '/', ':'  , '<', '>' });

            // A null result from get_ccTLDinfo means the code is unknown; the user is told and no
            // page or popup is opened.
            wkStr = WhoIs.ccTLD.get_ccTLDinfo(chkURL.String, null);
            if (wkStr == null)
            {
                MessageBox.Show(_f1, "[?] ccTLD \""+ chkURL.String +"\" に該当する国はありません。", "Error: No info for "+ chkURL.String);
                return;
            }

            // The reference page opens only when the checkbox was left checked, and it uses the
            // lowercased code with a leading dot.
            if (ev.check1 == 1)
            {
                String wkUrl;
                wkUrl   = "http://en.wikipedia.org/wiki/."+ chkURL.String.ToLower();
                _f1.Colors.execWebApp(wkUrl);
            }
            // The info popup opens modeless at 10 pixels above and left of Form1, after the
            // optional page has been launched.
            PopupMessage        popup   = new PopupMessage(_f1.Left-10, _f1.Top-10,
                                          " ccTLD: \"" + chkURL.String +"\" \r\n" + wkStr, 30, _f1.Colors);
            popup.TopLevel      = true;
            popup.Show(_f1);
        }
        //----------
        private void hdt_cmWebShX(object s, System.EventArgs e)
        {
            // Passes no preset text, so the web search dialog does not receive the current
            // selection from this handler.
            _f1.show_webSearchDialog(_f1, null);
        }
        //---------- @MACRO@
        private void hdt_cmWebShX_callback(String macroFile, TorveNix.StringUtil output, int endCode)
        {
        }
        //----------
        private void hdt_cmWebWdX(object s, System.EventArgs e)
        {
            KjString       sample  = new KjString(_tBox.SelectedText);
            sample.Trim(null, KjString.SpCrLfChars);
            // Selections shorter than two characters after trimming blanks and line breaks start
            // no download.
            if (sample.Length < 2) { return; }
            StringUtil  inputArg= new StringUtil(null, 0);
            inputArg.add(sample.String);

            // The macro file is looked up under Form1's CtrlDir, and the download output goes into
            // the downLoad folder under BaseDir.
            string      macroFile   = _f1.CtrlDir +"\\macro\\英和／和英.txt";
            Downloader dLoader     = new Downloader( inputArg
                                                   , macroFile           /* マクロ      macro.txt */
                                                   , _f1.Colors
                                                   , _f1.PROXY
                                                   , _f1.Log);
            dLoader.Notice      = _f1.DownloadNotice;
            // The end callback hdt_cmWebWdX_callback returns without doing anything, so only the
            // Downloader and its Notice react when the run ends.
            dLoader.mDLG_endNotice  = new Downloader.DLG_endNotice(this.hdt_cmWebWdX_callback);
            dLoader.exec(_f1.BaseDir +"\\downLoad"     /* 出力      出力ディレクトリ */
                      ,_f1          /* 調停者    スレッドの例外時MessageBoxの表示用*/
                      ,_f1          /* ｽﾎﾟｰﾝｻ    スレッドオブジェクトの登録用*/
                        );
            return;
        }
        //---------- @MACRO@ 
        private void hdt_cmWebWdX_callback(String macroFile, TorveNix.StringUtil output, int endCode)
        {
            return;
        }
}
}
