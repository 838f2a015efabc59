/*
 * Attaches an owner-drawn context menu to a tweet text box and routes its clicks to the main form.
 * The menu is built once, at construction. On each popup, cm_Popup looks at the current selection,
 * asks the form's screen-name filter for a name, and enables items to match. It also stores that
 * name in selected_screenName, which the user-related click handlers read later. The measure and
 * draw handlers paint every item with a gradient in the text box's font. Each click handler hands
 * off to a form service or dialog and swallows any exception.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using TorveNix;
using KjFormClassNs;

namespace twitteryGirls
{
    // TextBoxにショートカットメニューを付けるための支援クラス
    public class tweetTboxSc
    {
        private twGirlsForm _f1;
        private Form _owner = null;
        private TextBox _tBox;
        private MenuItem[] _cmItems;
        private ColorPack _env;
        /// <summary>
        /// The menu is built and attached during construction, so the text box must already exist;
        /// its Font is read again on every measure and draw.
        /// </summary>
        public tweetTboxSc(twGirlsForm f1, Form owner, TextBox tBox, ColorPack env)
        {
            _f1 = f1;
            _owner = owner;
            _tBox = tBox;
            _env = env;
            addShortcut();
        }
        private void addShortcut()
        {
            ContextMenu cm;

            EventHandler clickEvent_copy = new EventHandler(clickCopy);
            EventHandler clickEvent_sa = new EventHandler(clickSelectAll);
            EventHandler hdEvent_showU = new EventHandler(hdt_showUserDescription);
            EventHandler hdEvent_tab = new EventHandler(hdt_showUser_inOtherTab);
            EventHandler hdEvent_delete = new EventHandler(hdt_deleteTweets_byScreenName);
            EventHandler hdEvent_filter = new EventHandler(hdt_filterOutScreenName);

            EventHandler clickEvent_copy1 = new EventHandler(hdt_copyCurrentTweet);
            EventHandler clickEvent_move1 = new EventHandler(hdt_moveCurrentTweet);
            EventHandler clickEvent_webGo = new EventHandler(clickWebGo);
            EventHandler hdEvent_webU = new EventHandler(ehx_viewUserpage_byWeb);

            // cm_Popup enables and disables entries by fixed index 0 to 12, so adding or
            // reordering items here means updating those indexes too; the separators at 2, 7 and
            // 10 are never toggled.
            _cmItems = new MenuItem[13];
            _cmItems[0] = new MenuItem("[Copy] コピー", clickEvent_copy);
            _cmItems[1] = new MenuItem("[Sel.A] 全て選択", clickEvent_sa);
            _cmItems[2] = new MenuItem("-");
            _cmItems[3] = new MenuItem("[@abcd Inf] ユーザーの詳細を表示", hdEvent_showU);
            _cmItems[4] = new MenuItem("[@abcd Tab] ユーザーを別タブで表示", hdEvent_tab);
            _cmItems[5] = new MenuItem("[@abcd Del] ユーザーのツイートを削除", hdEvent_delete);
            _cmItems[6] = new MenuItem("[@abcd NG]  NGユーザーの登録・解除", hdEvent_filter);

            _cmItems[7] = new MenuItem("-");
            _cmItems[8] = new MenuItem("[Copy] このツイートを他タブにコピー", clickEvent_copy1);
            _cmItems[9] = new MenuItem("[Move] このツイートを他タブに移動", clickEvent_move1);

            _cmItems[10] = new MenuItem("-");
            _cmItems[11] = new MenuItem("[Web Search] Webで検索", clickEvent_webGo);
            _cmItems[12] = new MenuItem("[@abcd Web] ユーザーページをWebで表示", hdEvent_webU);

            // Separators are owner-drawn as well, which is why the measure and draw handlers both
            // special-case the "-" text.
            for (int i = 0; i < _cmItems.Length; i++)
            {
                _cmItems[i].OwnerDraw = true;
                _cmItems[i].MeasureItem += new MeasureItemEventHandler(sCutMenu_Measure);
                _cmItems[i].DrawItem += new DrawItemEventHandler(sCutMenu_Drawe);
            }
            cm = new ContextMenu();
            cm.MenuItems.AddRange(_cmItems);
            cm.Popup += new EventHandler(cm_Popup);
            _tBox.ContextMenu = cm;
        }
        /// <summary>
        /// Written by cm_Popup each time the menu opens and read by the user handlers after a
        /// click; it is null when the selection yielded no screen name.
        /// </summary>
        private string selected_screenName = null;

        private void cm_Popup(object sender, EventArgs e)
        {
            try
            {
                // Clearing it first means a name from an earlier popup can never reach a handler
                // when the current selection has none.
                selected_screenName = null;
                // With nothing selected, copy, the user items and both web items are off, while
                // select-all and the tweet copy/move items stay on.
                if (_tBox.SelectionLength < 1)
                {
                    _cmItems[0].Enabled = false;
                    _cmItems[1].Enabled = true;

                    _cmItems[3].Enabled = false;
                    _cmItems[4].Enabled = false;
                    _cmItems[5].Enabled = false;
                    _cmItems[6].Enabled = false;

                    _cmItems[8].Enabled = true;
                    _cmItems[9].Enabled = true;

                    _cmItems[11].Enabled = false;
                    _cmItems[12].Enabled = false;
                }
                else
                {
                    _cmItems[0].Enabled = true;
                    _cmItems[1].Enabled = true;

                    KjString str = new KjString(_tBox.SelectedText);
                    // A null or empty result from the form's filter is treated as "no user in the
                    // selection".
                    selected_screenName = _f1.ScnFilter.getScreenName_fromString(str);
                    if (string.IsNullOrEmpty(selected_screenName))
                    {
                        _cmItems[3].Enabled = false;
                        _cmItems[4].Enabled = false;
                        _cmItems[5].Enabled = false;
                        _cmItems[6].Enabled = false;

                        _cmItems[8].Enabled = true;
                        _cmItems[9].Enabled = true;

                        _cmItems[12].Enabled = false;
                    }
                    else
                    {
                        _cmItems[3].Enabled = true;
                        _cmItems[4].Enabled = true;
                        _cmItems[5].Enabled = true;
                        _cmItems[6].Enabled = true;

                        // When a screen name is found, the tweet copy/move items are turned off,
                        // so they are never enabled at the same time as the user items.
                        _cmItems[8].Enabled = false;
                        _cmItems[9].Enabled = false;

                        _cmItems[12].Enabled = true;
                    }
                    // Web search additionally needs plMngr on the colour pack; with no selection
                    // it is always off.
                    if (_env.plMngr != null)
                    {
                        _cmItems[11].Enabled = true;
                    }
                    else
                    {
                        _cmItems[11].Enabled = false;
                    }
                }
            }
            catch { }
        }
        private void sCutMenu_Measure(object o, MeasureItemEventArgs e)
        {
            MenuItem item = (MenuItem)o;
            Font fn = _tBox.Font;
            SizeF size = e.Graphics.MeasureString(item.Text, fn);
            // Separators get a fixed 20×5 size instead of their measured text size.
            if (item.Text.Equals("-"))
            {
                size.Width = 20;
                size.Height = 5;
            }
            // The float size is truncated, e.g. a width of 123.7 becomes 123.
            e.ItemWidth = (int)size.Width;
            e.ItemHeight = (int)size.Height;
        }
        private void sCutMenu_Drawe(object o, DrawItemEventArgs e)
        {
            bool selected = false;
            MenuItem item = (MenuItem)o;
            LinearGradientBrush br = null;
            // Both gradient points lie on the top edge, so the colour runs horizontally from the
            // left side to the right side.
            Point P1 = new Point(e.Bounds.Left, e.Bounds.Y);
            Point P2 = new Point(e.Bounds.Right, e.Bounds.Y);
            // The dark highlight is used only for an item that is both selected and enabled; a
            // hovered disabled item gets the normal light gradient.
            if ((e.State & DrawItemState.Selected) == DrawItemState.Selected
                && (e.State & DrawItemState.Disabled) != DrawItemState.Disabled)
            {
                selected = true;
                br = new LinearGradientBrush(P1, P2, Color.BlueViolet, Color.Black);
            }
            // Every item that did not get the highlight brush falls back to the light gradient
            // here.
            if (br == null)
            {
                selected = false;
                br = new LinearGradientBrush(P1, P2, Color.LightSkyBlue, Color.White);
            }
            if (br != null)
            {
                e.Graphics.FillRectangle(br, e.Bounds);
                br.Dispose();
            }
            if (!item.Text.Equals("-"))
            {
                Font fn = _tBox.Font;
                if ((e.State & DrawItemState.Disabled) == DrawItemState.Disabled)
                {
                    // Text starts 16 pixels in, leaving room for the 12-pixel check glyph that is
                    // drawn 2 pixels from the left edge.
                    e.Graphics.DrawString(item.Text, fn, Brushes.Gray, e.Bounds.X + 16, e.Bounds.Y);
                }
                else if (selected)
                {
                    e.Graphics.DrawString(item.Text, fn, Brushes.White, e.Bounds.X + 16, e.Bounds.Y);
                }
                else
                {
                    e.Graphics.DrawString(item.Text, fn, Brushes.MidnightBlue, e.Bounds.X + 16, e.Bounds.Y);
                }
                if ((e.State & DrawItemState.Checked) == DrawItemState.Checked)
                {
                    Rectangle glyphBounds = new Rectangle(e.Bounds.Left + 2, e.Bounds.Top + 2, 12, 12);
                    ControlPaint.DrawMenuGlyph(e.Graphics, glyphBounds, MenuGlyph.Checkmark);
                }
            }
            else
            {
                // The separator line sits at the vertical middle, inset 5 pixels on each side;
                // with the 5-pixel measured height that puts it 2.5 pixels below the top.
                PointF P1x = new PointF(e.Bounds.Left + 5, e.Bounds.Y + e.Bounds.Height / 2.0F);
                PointF P2x = new PointF(e.Bounds.Right - 5, P1x.Y);
                e.Graphics.DrawLine(Pens.DarkBlue, P1x, P2x);
            }
        }

        private void ehx_viewUserpage_byWeb(object s, EventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(this.selected_screenName)) { return; }
                string screenName = this.selected_screenName;
                string user, url;
                // Only leading and trailing '@', spaces and ':' are stripped, e.g. "@abcd:"
                // becomes "abcd".
                user = screenName.Trim(new char[3] { '@', ' ', ':' });
                url = "http://twitter.com/" + user;
                _f1.Env.execWebApp(url);
            }
            catch { }
        }
        private void hdt_showUserDescription(object s, EventArgs e)
        {
            try
            {
                // The stored name is passed as is, without the trimming done for the web page.
                _f1.Udesc.showDescription(this.selected_screenName, false);
            }
            catch { }
        }
        private void hdt_showUser_inOtherTab(object s, EventArgs e)
        {
            try
            {
                //通知イベント
                _f1.nameLink_clicked((int)_tBox.Tag, this.selected_screenName);
            }
            catch { }
        }
        private void hdt_deleteTweets_byScreenName(object s, EventArgs e)
        {
            try
            {
                twDeleteTweet d = new twDeleteTweet(_f1);
                // selected_screenName is not passed to this dialog.
                d.deleteByScreenNameDialog();
            }
            catch { }
        }
        private void hdt_filterOutScreenName(object s, EventArgs e)
        {
            try
            {
                // Uses the same int cast of Tag as the tab handler, with the same silent failure.
                _f1.ScnFilter.filterOutByScrnameDialog((int)_tBox.Tag);
            }
            catch { }
        }
        private void hdt_copyCurrentTweet(object s, EventArgs e)
        {
            try
            {
                editDataSetRows ed = new editDataSetRows(_f1);
                // The flag is the only difference from the move handler: false copies the tweet
                // and true moves it.
                ed.copyTweetsByWriteidDialog(false);
            }
            catch { }
        }
        private void hdt_moveCurrentTweet(object s, EventArgs e)
        {
            try
            {
                editDataSetRows ed = new editDataSetRows(_f1);
                ed.copyTweetsByWriteidDialog(true);
            }
            catch { }
        }
        private void clickCut(object s, EventArgs e)
        {
            try
            {
                // Cut runs only when there is a selection.
                if (_tBox.SelectionLength > 0) { _tBox.Cut(); }
            }
            catch { }
        }
        private void clickCopy(object s, EventArgs e)
        {
            try
            {
                if (_tBox.SelectionLength < 1) { return; }
                _tBox.Copy();
                // The copy sound plays only after a successful Copy and only when a colour pack
                // was supplied.
                if (_env != null) { _env.playWaveCopy(); }
            }
            catch { }
        }
        private void clickSelectAll(object s, EventArgs e)
        {
            try
            {
                _tBox.SelectAll();
            }
            catch { }
        }
        private void clickPaste(object s, EventArgs e)
        {
            try
            {
                if (Clipboard.GetDataObject().GetDataPresent(DataFormats.Text))
                {
                    if (_tBox.SelectionLength > 0)
                    {
                        // Moving the start to the end of the selection collapses it, so the paste
                        // is inserted after the selected text instead of replacing it.
                        _tBox.Select(_tBox.SelectionStart + _tBox.SelectionLength, 0);
                    }
                    _tBox.Paste();
                }
            }
            catch { }
        }
        private void clickUndo(object s, EventArgs e)
        {
            try
            {
                if (_tBox.CanUndo)
                {
                    _tBox.Undo();
                    // The undo history is cleared right after undoing, so a second Undo has
                    // nothing left to reverse.
                    _tBox.ClearUndo();
                }
            }
            catch { }
        }
        private void clickWebGo(object s, EventArgs e)
        {
            try
            {
                KjString str = new KjString(_tBox.SelectedText);
                // The selection is trimmed of the characters in KjString.SpCrLfChars before either
                // test.
                str.Trim(null, KjString.SpCrLfChars);
                // Text containing "://" anywhere is opened directly as a URL.
                if (str.indexOf_igC(0, "://") >= 0)
                {
                    _env.execWebApp(str.String, true);
                }
                else if (str.Length < 64)
                {
                    string url = "http://twitter.com/#!/search/" + str.UrlEncodeX(null, true, null, false, "+");
                    _env.execWebApp(url, true);
                }
            }
            catch { }
        }
    }
}
