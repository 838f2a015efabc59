/*
 * Shows a resizable text-editing window and reports its final text through an event. On Load it
 * applies the stored font, position, size, default text and wrap setting. It then starts a
 * background thread that waits for the window handle and queues a silent clipboard search onto the
 * UI thread. OK first checks the text against the trim and length limits. OK, Cancel, the menu
 * items and any other close all go through sendbackEventOnClose, which raises OnTboxEndHandler
 * once with the result, text, user objects and font change, and then closes. Menus add find
 * forward and back, replace from clipboard, font choice, overwrite save (by caller delegate on a
 * worker thread or by direct file write) and a help page.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Drawing;
using TorveNix;
using KjFormClassNs;


namespace KjFormTextBoxNs
{
    public class KjFormTextBox: Form
    {
        /// <summary>
        /// Called by saveOvw_th with the file name, backup flag and trimmed text. The int it
        /// returns is not inspected; only a non-empty string in str_emsg leads to a message box.
        /// </summary>
        public delegate int DLG_saveOverwrite(object str_fname, object b_bkup, object str_text, out object str_emsg);
        private delegate void DLG_p0();

        /// <summary>
        /// DLG_p1, DLG_p2 and DLG_p3 are the shapes execDlg_p1, execDlg_p2 and execDlg_p3 queue
        /// onto the UI thread with one, two or three arguments.
        /// </summary>
        public delegate void DLG_p1(object p1);
        public delegate void DLG_p2(object p1, object p2);
        public delegate void DLG_p3(object p1, object p2, object p3);

        public delegate void TboxEndEventHandler(object sender, TboxEndEventArgs e);




        /// <summary>
        /// A value of -1 means not given. Load resets a negative or near-edge position to 0, and it
        /// uses width and height only to enlarge the form.
        /// </summary>
        private int _x = -1;
        private int _y = -1;
        private int _width = -1;
        private int _height = -1;

        /// <summary>
        /// Optional sink for log and eLog; while it is null both do nothing.
        /// </summary>
        private DbgLog _log = null;
        public DbgLog Log
        {
            set
            {
                _log = value;
            }
            get
            {
                return _log;
            }
        }

        private void log(string str)
        {
            if (_log == null)
            {
                return;
            }

            _log.wLog("[KjFormTextBox]" + str);
        }

        /// <summary>
        /// Same as log but with an extra "[!]" in front, so error lines stand out in a shared log.
        /// </summary>
        private void eLog(string str)
        {
            if (_log == null)
            {
                return;
            }

            _log.wLog("[!][KjFormTextBox]" + str);
        }


        /// <summary>
        /// Never null after the constructor, which replaces null with an empty string.
        /// </summary>
        private string _default_text = null;
        private string _saveOvw_fname = null;
        private bool _saveOvw_backUp = true;

        /// <summary>
        /// BeginInvoke only queues mDLG on the form's UI thread and returns at once. So "OK:" means
        /// the call was queued, not that it ran or succeeded; "NG: " plus the exception text means
        /// queuing threw.
        /// </summary>
        private string execDlg(DLG_p0 mDLG)
        {
            try
            {
                BeginInvoke(mDLG);
            }
            catch (Exception ex)
            {
                return "NG: " + ex.ToString();
            }

            return "OK:";
        }

        /// <summary>
        /// p1 is wrapped in its own array so it reaches the delegate as one argument, even when p1
        /// is itself an object array.
        /// </summary>
        public string execDlg_p1(DLG_p1 mDLG, object p1)
        {
            try
            {
                BeginInvoke(mDLG, new object[] { p1 });
            }
            catch (Exception ex)
            {
                return KjString.NG_PREFIX + ex.ToString();
            }

            return KjString.OK_PREFIX;
        }

        /// <summary>
        /// pxx is passed through as the argument list, so it must hold exactly the two values
        /// DLG_p2 takes.
        /// </summary>
        public string execDlg_p2(DLG_p2 mDLG, params object[] pxx)
        {
            try
            {
                BeginInvoke(mDLG, pxx);
            }
            catch (Exception ex)
            {
                return KjString.NG_PREFIX + ex.ToString();
            }

            return KjString.OK_PREFIX;
        }

        /// <summary>
        /// As execDlg_p2, but pxx must hold the three values DLG_p3 takes.
        /// </summary>
        public string execDlg_p3(DLG_p3 mDLG, params object[] pxx)
        {
            try
            {
                BeginInvoke(mDLG, pxx);
            }
            catch (Exception ex)
            {
                return KjString.NG_PREFIX + ex.ToString();
            }

            return KjString.OK_PREFIX;
        }






        /// <summary>
        /// Null keeps the designer font, and the Font menu then stays disabled.
        /// </summary>
        private Font _Font = null;
        private ColorPack _Env = null;

        /// <summary>
        /// Only true is applied in Load; false leaves the designer setting, which is also no wrap.
        /// </summary>
        private bool _wrap = false;

        /// <summary>
        /// Trimmed off the text before it is written, on both overwrite-save paths.
        /// </summary>
        public char[] SaveOvw_trimChars = null;

        /// <summary>
        /// Stores the arguments only; Load applies them once the form is shown. InitializeComponent
        /// is tried up to three times, with Sleep(0) yielding between attempts. After a third
        /// failure the loop ends without rethrowing.
        /// </summary>
        public KjFormTextBox(int x, int y, int width, int height,
            Font font, string def_text, bool wrap, ColorPack env)
        {

            for (int i = 0; i < 3; i++)
            {
                bool exception_occured = false;

                try
                {
                    InitializeComponent();
                }
                catch
                {
                    exception_occured = true;
                }

                if (!exception_occured)
                {
                    break;
                }

                System.Threading.Thread.Sleep(0);
            }

            _x = x;
            _y = y;
            _width = width;
            _height = height;

            _default_text = def_text;
            if (_default_text == null)
            {
                _default_text = string.Empty;
            }

            _wrap = wrap;

            // Only a supplied font enables the Font menu, so without one the user cannot pick a
            // font.
            if (font != null)
            {
                Menu_Font_tsmi.Enabled = true;
                _Font = font;
            }

            _Env = env;
        }











        /// <summary>
        /// Raised at most once per form, by sendbackEventOnClose. addEv_OnTboxEnd and
        /// remEv_OnTboxEnd are plain += and -= wrappers.
        /// </summary>
        public event TboxEndEventHandler OnTboxEndHandler;
        public void addEv_OnTboxEnd(TboxEndEventHandler hdr)
        {
            OnTboxEndHandler += hdr;
        }
        public void remEv_OnTboxEnd(TboxEndEventHandler hdr)
        {
            OnTboxEndHandler -= hdr;
        }


        /// <summary>
        /// Handlers run synchronously on the calling thread, before the form closes.
        /// </summary>
        protected void OnTboxEnd(TboxEndEventArgs e)
        {
            if (OnTboxEndHandler != null)
            {
                OnTboxEndHandler(this, e);
            }
        }





        /// <summary>
        /// Created on first UserObject call. Until then it is null, and TboxEndEventArgs.UserObject
        /// returns null for every key.
        /// </summary>
        private Object _uObjects_Locker = new object();
        private Hashtable _uObjects = null;

        /// <summary>
        /// Stores uobj under key, replacing any earlier value. Returns false when the Hashtable
        /// throws, as it does for a null key.
        /// </summary>
        public bool UserObject(string key, Object uobj)
        {
            try
            {
                lock (_uObjects_Locker)
                {
                    if (_uObjects == null)
                    {
                        _uObjects = new Hashtable();
                    }

                    if (_uObjects.Contains(key))
                    {
                        _uObjects.Remove(key);
                    }

                    _uObjects[key] = uobj;
                }
            }
            catch
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// A value of -1 turns the length limit off. These three are checked only when OK is
        /// pressed, by getCheckedString.
        /// </summary>
        public string P_trimChars = null;
		public int P_minTextLength = -1;
		public int P_maxTextLength = -1;


        /// <summary>
        /// Applies KjString.Trim with P_trimChars first, so the limits measure the trimmed text. On
        /// failure it shows a message box and returns null, and both OK handlers then leave the
        /// form open. Example: with P_maxTextLength 10, a trimmed result of 12 characters gives the
        /// too-long box and null; 10 characters passes.
        /// </summary>
        private string getCheckedString(string src_str)
        {
            try {
                KjString str = new KjString(src_str);

                if (P_trimChars != null) {
                    str.Trim("", P_trimChars);
                }

                if (P_minTextLength >= 0) {
                    if (str.Length < P_minTextLength) {
                        MessageBox.Show(this, "設定された文字列が短すぎます。",
                            "Error: Too short string", MessageBoxButtons.OK,
                            MessageBoxIcon.Hand);

                        return null;
                    }
                }

                if (P_maxTextLength >= 0) {
                    if (str.Length > P_maxTextLength) {
                        MessageBox.Show(this, "設定された文字列が長すぎます。最大で " + 
							P_maxTextLength +
							"文字 までです。", 
                            "Error: Too long string", MessageBoxButtons.OK,
                            MessageBoxIcon.Hand);

                        return null;
                    }
                }

                return str.String;
            }
            catch
            {
                return null;
            }
        }








        /// <summary>
        /// Limits what can be typed into the text box (the designer sets 50000). It is separate
        /// from P_maxTextLength, which is checked only on OK.
        /// </summary>
        public int P_maxEditBoxLength
        {
            set
            {
                textBox1.MaxLength = value;
            }
            get
            {
                return textBox1.MaxLength;
            }
        }


        /// <summary>
        /// Writes the checked text back into the text box, because sendbackEventOnClose reads
        /// textBox1.Text for the event.
        /// </summary>
        private void button_OK_clicked(object sender, EventArgs e)
        {
            string str = getCheckedString(textBox1.Text);
            if (str == null)
            {
                return;
            }

            textBox1.Text = str;

            sendbackEventOnClose(true);
            return;
        }

        /// <summary>
        /// Same path as the OK button, so both apply the same checks.
        /// </summary>
        private void menu_OK_clicked(object sender, EventArgs e)
        {
            string str = getCheckedString(textBox1.Text);
            if (str == null)
            {
                return;
            }

            textBox1.Text = str;

            sendbackEventOnClose(true);
            return;
        }

        /// <summary>
        /// Set under lock(this), so only the first of OK, Cancel, the menu or FormClosing raises
        /// the event. Close() below raises FormClosing, which calls back in and returns at this
        /// flag.
        /// </summary>
        private bool sendbacked = false;

        private void sendbackEventOnClose(bool ok_mode)
        {
            try
            {
                lock (this)
                {
                    if (sendbacked)
                    {
                        // すでにサーバに返事をした。二重送信禁止
                        return;
                    }

                    sendbacked = true;
                }

                // Close前にサーバに返事をしておく。
                TboxEndEventArgs e = new TboxEndEventArgs(ok_mode, textBox1.Text, _uObjects, _FontChanged);
                // If a handler or Close throws, the empty catch swallows it and sendbacked stays
                // true, so the event is never raised again.
                OnTboxEnd(e);

                // クライアントを閉じる
                Close();
            }
            catch
            {

            }
        }


        /// <summary>
        /// button2 is the Cancel button, so its result is false.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            sendbackEventOnClose(false);
        }

        /// <summary>
        /// Closing by the title bar or any other way counts as Cancel unless OK was already
        /// reported.
        /// </summary>
        private void KjFormTextBox_FormClosing(object sender, FormClosingEventArgs e)
        {
            sendbackEventOnClose(false);
        }

        private void cancelToolStripMenuItem_Click(object sender, EventArgs e)
        {
            sendbackEventOnClose(false);
        }


        /// <summary>
        /// Steps run in this order: font, position, default text, size, wrap, Help menu, and
        /// finally the background search thread. Each step has its own catch so one failure does
        /// not stop the rest.
        /// </summary>
        private void KjFormTextBox_Load(object sender, EventArgs e)
        {
            try
            {
                // Fontの設定
                if (_Font != null)
                {
                    textBox1.Font = _Font;
                }
            }
            catch
            {
            }


            try
            {
                // Example: on a 1920-pixel-wide primary screen, _x = 1880 is at or past 1870, so
                // the form goes to x = 0, as does any negative _x.
                if (_x < 0 || _x >= Screen.PrimaryScreen.Bounds.Width - 50)
                {
                    _x = 0;
                }
                if (_y < 0 || _y >= Screen.PrimaryScreen.Bounds.Height - 50)
                {
                    _y = 0;
                }

                Left = _x;
                Top = _y;

                if (!string.IsNullOrEmpty(_default_text))
                {
                    textBox1.Text = _default_text;
                }
            }
            catch
            {
            }

            try
            {
                // Size only grows: a _width at or below the current width is ignored, and so is
                // one wider than the primary screen.
                if (_width > this.Width)
                {
                    if (_width <= Screen.PrimaryScreen.Bounds.Width)
                    {
                        this.Width = _width;
                    }
                }
            }
            catch
            {
            }

            try
            {
                if (_height > this.Height)
                {
                    if (_height <= Screen.PrimaryScreen.Bounds.Height)
                    {
                        this.Height = _height;
                    }
                }
            }
            catch
            {
            }


            if (_wrap)
            {
                textBox1.WordWrap = _wrap;
            }

            if (!string.IsNullOrEmpty(_default_text))
            {
                textBox1.Text = _default_text;
            }


            // HelpPage must be set before Load for the Help menu to become usable.
            if (!string.IsNullOrEmpty(HelpPage)) 
            {
                Menu_Help_tsmi.Enabled = true;
            }

            // Theardを起動して、そっちで各種初期処理を走らせて、UIスレッドを待たせないようにする。
            try
            {
                System.Threading.Thread th = new System.Threading.Thread(new System.Threading.ThreadStart(onLoad_th));
                if (th != null)
                {
                    // A background thread, so it does not keep the process alive if the form
                    // closes first.
                    th.IsBackground = true;
                    th.Start();
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// BeginInvoke needs a window handle, so this waits 100 ms and then polls every 50 ms until
        /// IsHandleCreated. It then queues dlg_findString onto the UI thread.
        /// </summary>
        private void onLoad_th()
        {
            try
            {
                System.Threading.Thread.Sleep(100);

                while (IsHandleCreated == false)
                {
                    System.Threading.Thread.Sleep(50);
                }

                execDlg(new DLG_p0(dlg_findString));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Searches forward for the clipboard text with no message boxes, selecting the first match
        /// from the caret. A miss or error is ignored.
        /// </summary>
        private void dlg_findString()
        {
            try
            {
                find_string(null, false, false);
            }
            catch
            {
            }
        }


        /// <summary>
        /// The dialog starts with the current font. Cancel changes nothing. A chosen font is shown
        /// at once, but _FontChanged is set only when get_FontInfo returns a non-empty result.
        /// Otherwise the event reports no font change.
        /// </summary>
        private void Menu_Font_clicked(object sender, EventArgs e)
        {

            try
            {
                FontDialog dlg = new FontDialog();
                dlg.Font = textBox1.Font;

                if (dlg.ShowDialog() != DialogResult.OK)
                {
                    dlg.Dispose();
                    return;
                }

                textBox1.Font = dlg.Font;
                textBox1.Invalidate();

                TorveNix.SSSutil font_chg = KjProcess.get_FontInfo(dlg.Font);
                if (font_chg == null || font_chg.Length < 1)
                {
                    dlg.Dispose();
                    return;
                }

                dlg.Dispose();
                _FontChanged = font_chg;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Null until a font is chosen; it is handed to TboxEndEventArgs.FontChanged.
        /// </summary>
        private TorveNix.SSSutil _FontChanged = null;


        /// <summary>
        /// The clipboard must hold "source,replacement". A cIndexOf result below 1 (no comma, or a
        /// comma first) is rejected, so the source is never empty. The replacement may be at most
        /// 2000 characters. Example: clipboard "foo,bar" turns every "foo" in the text into "bar".
        /// </summary>
        private void replaceToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // このコントロール(テキストボックス)内の指定文字列を、クリップボードに保持された文字列でreplace

            try
            {
                KjString cli = KjFormCls.getClipboard(null);

                if (cli.cIndexOf(',') < 1)
                {
                    MessageBox.Show(this, "Format Error: クリップボードに src_str,replace_str の形式で文字列がコピーされている必要があります。");
                    return;
                }

                if (!cli.Divide(",", string.Empty))
                {
                    return;
                }

                string src_str = cli.DivFormer;

                cli.useLatter();

                if (cli.Length > 2000)
                {
                    MessageBox.Show(this, "Too Long: 長すぎる文字列");
                    return;
                }

                // replace!
                string new_str = textBox1.Text.Replace(src_str, cli.String);
                textBox1.Text = new_str;
            }
            catch
            {
            }

        }









        /// <summary>
        /// Shift+F3 in the designer; searches backward with message boxes.
        /// </summary>
        private void Menu_Edit_FindPrev_tsmi_clicked(object sender, EventArgs e)
        {
            try
            {
                find_string(null, true, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// F3 in the designer; searches forward with message boxes.
        /// </summary>
        private void Menu_Edit_Find_tsmi_clicked(object sender, EventArgs e)
        {
            // 文字列検索
            try
            {
                find_string(null, true, false);     // false: forward, true: backward
            }
            catch
            {
            }
        }


        /// <summary>
        /// Searches for find_str, or the clipboard text when find_str is empty, which must be 1 to
        /// 256 characters. It returns OK_PREFIX plus the match position and ":", NG_PREFIX plus a
        /// reason, or NGEX_PREFIX plus the exception.
        /// </summary>
        private string find_string(string find_str, bool popup, bool backward)
        {
            try
            {
                KjString cli = null;

                if (string.IsNullOrEmpty(find_str))
                {
                    cli = KjFormCls.getClipboard(null);
                }
                else
                {
                    cli = new KjString(find_str);
                }

                if (cli.Length > 256)
                {
                    if (popup)
                    {
                        MessageBox.Show(this, "Too Long: クリップボードに設定されている文字列が長すぎます (" + cli.Length + " chars)。");
                    }

                    return KjString.NG_PREFIX + "TooLong:";
                }

                if (cli.Length < 1)
                {
                    if (popup)
                    {
                        MessageBox.Show(this, "Empty: クリップボードに文字列が設定されていません。");
                    }

                    return KjString.NG_PREFIX + "Empty:";
                }


                // 前回find済みの同じ文字列がSelect状態になっているか
                bool selected_sameStr = false;
                // The selection comes from the text box itself, so Substring stays within Text.
                if (textBox1.SelectionLength > 0 && textBox1.SelectionStart >= 0)
                {
                    string selString = null;
                    selString = textBox1.Text.Substring(textBox1.SelectionStart, textBox1.SelectionLength);

                    if (cli.Equals(selString))
                    {
                        selected_sameStr = true;
                    }
                }


                // find!
                // find_startの設定
                KjString whole = new KjString(textBox1.Text);

                int find_start = textBox1.SelectionStart;
                if (find_start < 0)
                {
                    find_start = 0;
                }

                // 前回のfind済みの同じ文字列がSelectionされている場合は、
                // 前回Find起点が前回selがあった場所に行ってしまうのでそれを防止。
                if (selected_sameStr)
                {
                    if (backward)
                    {
                        find_start--;
                    }
                    else
                    {
                        find_start++;
                    }

                    // Keeps the start inside the text. With empty text, Length - 1 is -1, and the
                    // next check raises it to 0.
                    if (find_start >= whole.Length)
                    {
                        find_start = whole.Length - 1;
                    }

                    if (find_start < 0)
                    {
                        find_start = 0;
                    }
                }

                int find_pos = -1;

                if (backward)
                {
                    find_pos = whole.lastIndexOf(find_start, 0, cli.String, false);
                }
                else
                {
                    find_pos = whole.indexOf(cli.String, find_start);
                }


                if (find_pos < 0)
                {
                    if (popup)
                    {
                        string dir = "降";
                        if (backward)
                        {
                            dir = "前";
                        }

                        // 見つからなかった
                        MessageBox.Show(this, "NotFound: " +
                            "位置 " + find_start +
                            " 以" + dir + "に「" +
                                cli.String + "」はありません。");
                    }

                    return KjString.NG_PREFIX + "NotFound:";
                }

                // Selecting the match lets the next search see it as selected_sameStr and step
                // past it.
                textBox1.SelectionStart = find_pos;
                textBox1.SelectionLength = cli.Length;
                textBox1.ScrollToCaret();
                textBox1.Focus();

                return KjString.OK_PREFIX + find_pos + ":";
            }
            catch (Exception e)
            {
                return KjString.NGEX_PREFIX + e.ToString();
            }
        }




        /// <summary>
        /// With a delegate, the text is captured here on the UI thread and the delegate runs on a
        /// worker thread. Without one, it needs a file name. It copies the file to name + ".bak",
        /// whatever _saveOvw_backUp says, and then writes the trimmed text through KjLog. A failure
        /// disables the menu item.
        /// </summary>
        private void Menu_SaveOvw_tsmi_clicked(object sender, EventArgs e)
        {
            try
            {
                if (mDlg_saveOverwrite != null)
                {
                    _saveOvw_text = textBox1.Text;
                    System.Threading.Thread th = new System.Threading.Thread(new System.Threading.ThreadStart(saveOvw_th));
                    th.IsBackground = true;
                    th.Priority = System.Threading.ThreadPriority.Normal;
                    th.Start();

                    return;
                }


                // mDlg_saveOverwriteが無かった場合は、この直下のロジックを採用する。
                if (string.IsNullOrEmpty(_saveOvw_fname))
                {
                    Menu_SaveOvw_tsmi.Enabled = false;
                    MessageBox.Show(this, "上書き保存できません");
                    return;
                }

                KjFile.copyFileAtoB(_saveOvw_fname, _saveOvw_fname + ".bak", true);
                KjLog wlog = new KjLog(_saveOvw_fname, true);
                if (wlog.writeText_openAfresh(null, true) == false)
                {
                    Menu_SaveOvw_tsmi.Enabled = false;
                    MessageBox.Show(this, "ファイル「" + _saveOvw_fname + "」に保存できません");
                    return;
                }


                KjString wrText = new KjString(textBox1.Text);
                if (SaveOvw_trimChars != null)
                {
                    wrText.Trim("", SaveOvw_trimChars);
                }
                wlog.writeText_one( wrText.String );


                wlog.Close();

                System.Threading.Thread.Sleep(0);
            }
            catch (Exception cex)
            {
                MessageBox.Show(this, cex.ToString());
            }
        }



        /// <summary>
        /// Runs off the UI thread and uses the text captured on the UI thread. The caller-supplied delegate does
        /// the writing and reports any error through str_emsg; a non-empty message is shown.
        /// </summary>
        private void saveOvw_th()
        {
            try
            {
                // 動的にModuleを呼ぶ形で実装できた場合
                if (mDlg_saveOverwrite == null)
                {
                    return;
                }

                // Trimmed with SaveOvw_trimChars just as on the direct-write path.
                KjString wrText = new KjString(_saveOvw_text);
                if (SaveOvw_trimChars != null)
                {
                    wrText.Trim("", SaveOvw_trimChars);
                }

                object str_emsg;
                mDlg_saveOverwrite(_saveOvw_fname, _saveOvw_backUp, wrText.String, out str_emsg);
                string emsg = str_emsg as string;
                if (!string.IsNullOrEmpty(emsg))
                {
                    MessageBox.Show(emsg);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }



        /// <summary>
        /// When set, the Save menu hands writing to this delegate instead of writing the file
        /// itself.
        /// </summary>
        private DLG_saveOverwrite mDlg_saveOverwrite;
        /// <summary>
        /// Text captured at click time. A second click before the worker reads it replaces it.
        /// </summary>
        private string _saveOvw_text = null;


        /// <summary>
        /// Can be called any time after the constructor. Only a non-empty file name enables the
        /// Save menu, which starts disabled. With an empty name the delegate cannot be reached from
        /// the menu.
        /// </summary>
        public void set_overWrite(string ovw_fname, bool bkup, DLG_saveOverwrite dlg)
        {
            try
            {
                _saveOvw_fname = ovw_fname;
                if (!string.IsNullOrEmpty(_saveOvw_fname))
                {
                    Menu_SaveOvw_tsmi.Enabled = true;
                }

                _saveOvw_backUp = bkup;

                mDlg_saveOverwrite = dlg;
            }
            catch
            {
            }
        }



        /// <summary>
        /// Opened through _Env.execWebApp; the Help menu needs both this and a non-null _Env to do
        /// anything.
        /// </summary>
        public string HelpPage = null;


        private void Menu_Help_tsmi_Click(object sender, EventArgs e)
        {
            try
            {
                if (string.IsNullOrEmpty(HelpPage))
                {
                    return;
                }

                if (_Env == null) // _Env: ColorPack
                {
                    return;
                }


                _Env.execWebApp(HelpPage);
            }
            catch
            {
            }
        }



        private MenuStrip menuStrip1;
        private ToolStripMenuItem Menu_File_tsmi;
        private ToolStripMenuItem Menu_File_Cancel_tsmi;
        private ToolStripMenuItem Menu_File_OK_tsmi;
        private Button button1;
        private Button button2;
        private ToolStripMenuItem Menu_Font_tsmi;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem Menu_Edit_tsmi;
        private ToolStripMenuItem Menu_Edit_Replace_tsmi;
        private ToolStripMenuItem Menu_Edit_Find_tsmi;
        private ToolStripMenuItem Menu_SaveOvw_tsmi;
        private ToolStripMenuItem Menu_Edit_FindPrev_tsmi;
        private ToolStripMenuItem Menu_Help_tsmi;
        private TextBox textBox1;

        /// <summary>
        /// Lays out a multiline text box anchored on all sides, with scroll bars and no wrap. Save,
        /// Font and Help start disabled. set_overWrite, the constructor font and Load enable them
        /// in turn. button1 is OK and button2 is Cancel.
        /// </summary>
        private void InitializeComponent()
        {
            this.textBox1 = new TextBox();
            this.menuStrip1 = new MenuStrip();
            this.Menu_File_tsmi = new ToolStripMenuItem();
            this.Menu_SaveOvw_tsmi = new ToolStripMenuItem();
            this.Menu_Font_tsmi = new ToolStripMenuItem();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.Menu_File_Cancel_tsmi = new ToolStripMenuItem();
            this.Menu_File_OK_tsmi = new ToolStripMenuItem();
            this.Menu_Edit_tsmi = new ToolStripMenuItem();
            this.Menu_Edit_Find_tsmi = new ToolStripMenuItem();
            this.Menu_Edit_FindPrev_tsmi = new ToolStripMenuItem();
            this.Menu_Edit_Replace_tsmi = new ToolStripMenuItem();
            this.Menu_Help_tsmi = new ToolStripMenuItem();
            this.button1 = new Button();
            this.button2 = new Button();
            this.menuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // textBox1
            // 
            this.textBox1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.textBox1.Location = new Point(2, 27);
            this.textBox1.MaxLength = 50000;
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ScrollBars = ScrollBars.Both;
            this.textBox1.Size = new Size(580, 302);
            this.textBox1.TabIndex = 0;
            this.textBox1.WordWrap = false;
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new ToolStripItem[] {
                this.Menu_File_tsmi,
                this.Menu_Edit_tsmi,
                this.Menu_Help_tsmi});
            this.menuStrip1.Location = new Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new Size(584, 26);
            this.menuStrip1.TabIndex = 1;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // Menu_File_tsmi
            // 
            this.Menu_File_tsmi.DropDownItems.AddRange(new ToolStripItem[] {
                this.Menu_SaveOvw_tsmi,
                this.Menu_Font_tsmi,
                this.toolStripSeparator1,
                this.Menu_File_Cancel_tsmi,
                this.Menu_File_OK_tsmi});
            this.Menu_File_tsmi.Name = "Menu_File_tsmi";
            this.Menu_File_tsmi.Size = new Size(40, 22);
            this.Menu_File_tsmi.Text = "&File";
            // 
            // Menu_SaveOvw_tsmi
            // 
            this.Menu_SaveOvw_tsmi.Enabled = false;
            this.Menu_SaveOvw_tsmi.Name = "Menu_SaveOvw_tsmi";
            this.Menu_SaveOvw_tsmi.Size = new Size(171, 22);
            this.Menu_SaveOvw_tsmi.Text = "&Save, Overwrite";
            this.Menu_SaveOvw_tsmi.Click += new EventHandler(this.Menu_SaveOvw_tsmi_clicked);
            // 
            // Menu_Font_tsmi
            // 
            this.Menu_Font_tsmi.Enabled = false;
            this.Menu_Font_tsmi.Name = "Menu_Font_tsmi";
            this.Menu_Font_tsmi.Size = new Size(171, 22);
            this.Menu_Font_tsmi.Text = "&Font ...";
            this.Menu_Font_tsmi.Click += new EventHandler(this.Menu_Font_clicked);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new Size(168, 6);
            // 
            // Menu_File_Cancel_tsmi
            // 
            this.Menu_File_Cancel_tsmi.Name = "Menu_File_Cancel_tsmi";
            this.Menu_File_Cancel_tsmi.Size = new Size(171, 22);
            this.Menu_File_Cancel_tsmi.Text = "&Cancel";
            this.Menu_File_Cancel_tsmi.Click += new EventHandler(this.cancelToolStripMenuItem_Click);
            // 
            // Menu_File_OK_tsmi
            // 
            this.Menu_File_OK_tsmi.Name = "Menu_File_OK_tsmi";
            this.Menu_File_OK_tsmi.Size = new Size(171, 22);
            this.Menu_File_OK_tsmi.Text = "&OK";
            this.Menu_File_OK_tsmi.Click += new EventHandler(this.menu_OK_clicked);
            // 
            // Menu_Edit_tsmi
            // 
            this.Menu_Edit_tsmi.DropDownItems.AddRange(new ToolStripItem[] {
                this.Menu_Edit_Find_tsmi,
                this.Menu_Edit_FindPrev_tsmi,
                this.Menu_Edit_Replace_tsmi});
            this.Menu_Edit_tsmi.Name = "Menu_Edit_tsmi";
            this.Menu_Edit_tsmi.Size = new Size(42, 22);
            this.Menu_Edit_tsmi.Text = "&Edit";
            // 
            // Menu_Edit_Find_tsmi
            // 
            this.Menu_Edit_Find_tsmi.Name = "Menu_Edit_Find_tsmi";
            this.Menu_Edit_Find_tsmi.ShortcutKeys = Keys.F3;
            this.Menu_Edit_Find_tsmi.Size = new Size(205, 22);
            this.Menu_Edit_Find_tsmi.Text = "&Find";
            this.Menu_Edit_Find_tsmi.Click += new EventHandler(this.Menu_Edit_Find_tsmi_clicked);
            // 
            // Menu_Edit_FindPrev_tsmi
            // 
            this.Menu_Edit_FindPrev_tsmi.Name = "Menu_Edit_FindPrev_tsmi";
            this.Menu_Edit_FindPrev_tsmi.ShortcutKeys = Keys.Shift | Keys.F3;
            this.Menu_Edit_FindPrev_tsmi.Size = new Size(205, 22);
            this.Menu_Edit_FindPrev_tsmi.Text = "Find &Prev";
            this.Menu_Edit_FindPrev_tsmi.Click += new EventHandler(this.Menu_Edit_FindPrev_tsmi_clicked);
            // 
            // Menu_Edit_Replace_tsmi
            // 
            this.Menu_Edit_Replace_tsmi.Name = "Menu_Edit_Replace_tsmi";
            this.Menu_Edit_Replace_tsmi.ShortcutKeys = Keys.Control | Keys.Shift | Keys.R;
            this.Menu_Edit_Replace_tsmi.Size = new Size(205, 22);
            this.Menu_Edit_Replace_tsmi.Text = "&Replace";
            this.Menu_Edit_Replace_tsmi.Click += new EventHandler(this.replaceToolStripMenuItem_Click);
            // 
            // Menu_Help_tsmi
            // 
            this.Menu_Help_tsmi.Enabled = false;
            this.Menu_Help_tsmi.Name = "Menu_Help_tsmi";
            this.Menu_Help_tsmi.Size = new Size(46, 22);
            this.Menu_Help_tsmi.Text = "&Help";
            this.Menu_Help_tsmi.Click += new EventHandler(this.Menu_Help_tsmi_Click);
            // 
            // button1
            // 
            this.button1.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.button1.BackColor = Color.Azure;
            this.button1.Font = new Font("MS UI Gothic", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(128)));
            this.button1.ForeColor = Color.Black;
            this.button1.Location = new Point(512, 332);
            this.button1.Name = "button1";
            this.button1.Size = new Size(70, 28);
            this.button1.TabIndex = 2;
            this.button1.Text = "O K";
            this.button1.UseVisualStyleBackColor = false;
            this.button1.Click += new EventHandler(this.button_OK_clicked);
            // 
            // button2
            // 
            this.button2.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.button2.BackColor = Color.MistyRose;
            this.button2.Font = new Font("MS UI Gothic", 9.75F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(128)));
            this.button2.ForeColor = Color.Black;
            this.button2.Location = new Point(439, 332);
            this.button2.Name = "button2";
            this.button2.Size = new Size(70, 28);
            this.button2.TabIndex = 3;
            this.button2.Text = "Cancel";
            this.button2.UseVisualStyleBackColor = false;
            this.button2.Click += new EventHandler(this.button2_Click);
            // 
            // KjFormTextBox
            // 
            this.ClientSize = new Size(584, 362);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.menuStrip1);
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "KjFormTextBox";
            this.Load += new EventHandler(this.KjFormTextBox_Load);
            this.FormClosing += new FormClosingEventHandler(this.KjFormTextBox_FormClosing);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }








    /// <summary>
    /// Sent once by sendbackEventOnClose. result is true only on the OK path, after
    /// getCheckedString passed.
    /// </summary>
    public class TboxEndEventArgs : EventArgs
    {
        protected bool _okng;      // true: OK Button, false: Cancel Button
        protected string _text;

        /// <summary>
        /// The form's own Hashtable reference, or null if UserObject was never called.
        /// </summary>
        private Hashtable _userObjects = null;
        private TorveNix.SSSutil _fontChanged = null;


        public TboxEndEventArgs(bool OkNg, string text, Hashtable uObj, TorveNix.SSSutil fontChanged)
        {
            _okng = OkNg;
            _text = text;

            _userObjects = uObj;
            _fontChanged = fontChanged;
        }

        public bool result
        {
            get
            {
                return _okng;
            }
        }

        /// <summary>
        /// Writable, so a handler can change the text it receives.
        /// </summary>
        public string Text
        {
            set
            {
                _text = value;
            }
            get
            {
                return _text;
            }
        }
        public TorveNix.SSSutil FontChanged
        {
            get
            {
                return _fontChanged;
            }
        }

        /// <summary>
        /// Returns null when there is no table, the key is missing, the key is null (the exception
        /// is caught) or the stored value is null. These cases cannot be told apart.
        /// </summary>
        public Object UserObject(string key)
        {
            try
            {
                if (_userObjects == null)
                {
                    return null;
                }

                if (!_userObjects.Contains(key))
                {
                    return null;
                }

                return _userObjects[key];
            }
            catch
            {
                return null;
            }
        }



    }
}
