/*
 * Wraps Windows Forms folder, save, open and clipboard access, plus picture-box drawing and image
 * saving, behind helpers that return strings, paths or null. Instance methods share configurable
 * state: a file filter built up by setFileFilter and applied to both save and open dialogs, the
 * source file or text that saveFileDialog writes to the chosen path, and the existence-check flags
 * for open dialogs. A typical save calls saveFileDialog_init, then setFileFilter, then
 * saveFileDialog_set_srcF or saveFileDialog_set_srcStr, then saveFileDialog; that state stays in
 * effect for later calls until it is reset. Static helpers post control actions onto a form's UI
 * thread and load, scale, convert and save bitmaps, reporting failure as null or as strings
 * starting with KjString.NG_PREFIX.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

using TorveNix;

namespace KjFormClassNs
{
    /// <summary>
    /// Instance members share the dialog state declared below; none of the static members read or
    /// write it.
    /// </summary>
    public class KjFormCls
    {
        /// <summary>
        /// Optional logger; while it is null, log and eLog write nothing.
        /// </summary>
        DbgLog _log = null;
        /// <summary>
        /// Filter text in the "name (pattern)|pattern|..." form the dialogs' Filter property takes;
        /// setFileFilter appends to it and both saveFileDialog and _openFileDialog apply it when
        /// not null.
        /// </summary>
        string _dialog_fileFilter = null;

        /// <summary>
        /// Passed as the last argument of KjLog.writeText_open when text is saved;
        /// saveFileDialog_init resets it to true.
        /// </summary>
        bool saveFdialog_wriEncType = true;
        /// <summary>
        /// When set, saveFileDialog copies this file to the chosen path and ignores
        /// saveFdialog_srcStr.
        /// </summary>
        string saveFdialog_srcF = null;
        /// <summary>
        /// Text that saveFileDialog writes when no source file is set; saveFdialog_encType goes
        /// with it to writeText_open.
        /// </summary>
        string saveFdialog_srcStr = null;
        string saveFdialog_encType = null;
 
        /// <summary>
        /// Copied into CheckFileExists and CheckPathExists of every open dialog; with the file
        /// check on, _openFileDialog also re-tests each returned name itself.
        /// </summary>
        bool openFileDialog_checkFile = true;
        bool openFileDialog_checkPath = true;

        /// <summary>
        /// Working directory captured at construction; folderBrowserDialog switches the process
        /// back to it after the dialog closes.
        /// </summary>
        string _current = null;
        /// <summary>
        /// When true, saveFileDialog skips copying the source file but still returns the chosen
        /// path as if it had been written.
        /// </summary>
        public bool NoExec = false;
        public KjFormCls()
        {
            try
            {
                // A failure here is ignored and leaves _current null.
                this._current = System.IO.Directory.GetCurrentDirectory();
            }
            catch { }
        }

        public void set_log(DbgLog log)
        {
            this._log = log;
        }

        /// <summary>
        /// Each line gets the class tag as prefix.
        /// </summary>
        void log(string str)
        {
            if (this._log == null) return;
            this._log.wLog("[KjFormCls]" + str);
        }

        void eLog(string str, Exception ex)
        {
            if (this._log == null) return;
            // Error lines are marked with "[!]"; the exception's full text follows as a second
            // line when one is given.
            this._log.wLog("[!][KjFormCls]" + str);
            if (ex != null) this._log.wLog(" Exception Inf:" + ex.ToString());
        }

        /// <summary>
        ///  Directory を指定させるダイアログ
        /// </summary>
        /// <param name="message">ダイアログタイトル</param>
        /// <param name="baseDir">指定されるディレクトリ（nullならば、VB.MyDocuments = Environment.SpecialFolder.Personal)</param>
        /// <param name="newFolder">新たにフォルダをここに作成できるようにする（であれば新然たるフォルダ作成が可能　になる）</param>
        public string folderBrowserDialog(string message, string baseDir, bool newFolder)
        {
            return this.folderBrowserDialog(message, baseDir, newFolder, null);
        }

        /// <summary>
        /// Returns the selected folder, or null on cancel; exceptions are logged through eLog
        /// instead of thrown.
        /// </summary>
        public string folderBrowserDialog(string message, string baseDir, bool newFolder, IWin32Window owner)
        {
            string folderName = null;
            FolderBrowserDialog fbD = null;
            DialogResult dR = DialogResult.No;
            try
            {
                fbD = new FolderBrowserDialog();
                // With a null baseDir the dialog keeps its own default start folder.
                if (baseDir != null) fbD.SelectedPath = baseDir;
                fbD.Description = message;
                fbD.ShowNewFolderButton = newFolder;
                log("[folderBrowserDialog] Let's ShowDialog() ... ");
                if (owner == null) dR = fbD.ShowDialog();
                else dR = fbD.ShowDialog(owner);
                log("[folderBrowserDialog] DONE  ShowDialog(). ");
                // The path is read here because the dialog is disposed just below.
                if (dR == DialogResult.OK) folderName = fbD.SelectedPath;

                fbD.Dispose();
                fbD = null;

                // In case browsing moved the process working directory, it is set back to the
                // value captured by the constructor so later relative paths resolve as before; if
                // this step throws, the folder already read is still returned.
                string curD = System.IO.Directory.GetCurrentDirectory();
                if (!curD.Equals(this._current))
                {
                    System.IO.Directory.SetCurrentDirectory(this._current);
                }
            }
            catch (Exception ex)
            {
                eLog("[folderBrowserDialog]", ex);
            }
            return folderName;
        }

        /// <summary>
        /// Appends one filter entry per extension; calls accumulate until clearFileFilter or
        /// saveFileDialog_init. Example: setFileFilter("Text", "txt|log") on an empty filter gives
        /// "Text (*.txt)|*.txt|Text (*.log)|*.log".
        /// </summary>
        public void setFileFilter(string name, string ext_src)
        {
            // A null list becomes a single "*" entry, which yields "name (*.*)|*.*".
            if (ext_src == null) ext_src = "*";
            // Both '|' and ',' separate extensions, so "txt|log" and "txt,log" build the same
            // entries.
            ext_src = ext_src.Replace("|", ",");

            string[] names = ext_src.Split(',');
            if (names == null || names.Length < 1) return;

            for (int i = 0; i < names.Length; i++)
            {
                // Empty pieces, as from "txt,,log" or a trailing comma, become "*.*" entries.
                if (string.IsNullOrEmpty(names[i])) names[i] = "*";
                string ext = "*." + names[i];

                // A piece starting with '?', at least four characters long, whose first '.' is at
                // index 2 or later is taken as a literal pattern minus the '?': "?ab.c" gives
                // "ab.c" instead of "*.?ab.c".
                if (names[i][0] == '?' && names[i].IndexOf('.') >= 2 &&
                    names[i].Length >= 4)
                {
                    ext = names[i].Substring(1); //  == ".??"
                }

                // The first entry starts the filter and later ones are joined with '|', keeping
                // name and pattern pairs in the order the Filter property expects.
                if (KjString.isNOZLS(this._dialog_fileFilter))
                    this._dialog_fileFilter = name + " (" + ext + ")|" + ext;
                else
                    this._dialog_fileFilter += "|" +
                                          name + " (" + ext + ")|" + ext;
            }
        }

        public void clearFileFilter()
        {
            this._dialog_fileFilter = null;
        }

        /// <summary>
        /// Clears all save settings, including the filter the open dialogs also use, so one save's
        /// settings don't carry into the next.
        /// </summary>
        public void saveFileDialog_init()
        {
            this.saveFdialog_srcF = null;
            this.saveFdialog_srcStr = null;
            this.saveFdialog_encType = null;
            this.saveFdialog_wriEncType = true;

            this.clearFileFilter();
        }

        /// <summary>
        /// ここで指定した　ソースファイル<src>をファイル保存を行う
        /// </summary>
        public void saveFileDialog_set_srcF(string fname)
        {
            this.saveFdialog_srcF = fname;
        }

        /// <summary>
        /// Stores text for saveFileDialog to write; it takes effect only when no source file is set
        /// through saveFileDialog_set_srcF.
        /// </summary>
        public void saveFileDialog_set_srcStr(string src, string encType,
                                               bool   wriEncType)  //[V21a06-19]
        {
            this.saveFdialog_srcStr = src;
            this.saveFdialog_encType = encType;
            this.saveFdialog_wriEncType = wriEncType;
        }

        /// <summary>
        /// ファイル保存ダイアログ
        /// </summary>
        /// <param name="message">ダイアログのタイトル</param>
        /// <param name="baseDir">ファイル保存先 default　ディレクトリ</param>
        /// <param name="filename">default のファイル名</param>
        public string saveFileDialog(string message, string baseDir, string filename)
        { 
            // Shows the save dialog and, on OK, writes the configured source file or text to the
            // chosen path and returns that path; with neither source set it just returns the path.
            // Null comes back for a bad baseDir, cancel, a name that trims to nothing, or a failed
            // write.
            SaveFileDialog sfD = null;

            // The directory is checked before any dialog is created; a failing check shows an
            // error box and returns null.
            if (!KjDir.Exists(baseDir, true))
            {
                MessageBox.Show("ディレクトリの指定が正しくありません.",
                 "Bad InitialDirectory", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
            sfD = new SaveFileDialog();
            sfD.InitialDirectory = baseDir;
            sfD.Title = message;
            if (filename != null)
            {
                // Double quotes in the default name are replaced with spaces; a name the dialog
                // still rejects is ignored and the name box stays empty.
                filename = filename.Replace('\"', ' ');
                try
                {
                    sfD.FileName = filename;
                }
                catch { }
            }
            if (this._dialog_fileFilter != null)
            {
                sfD.Filter = this._dialog_fileFilter;
            }
            DialogResult dR = sfD.ShowDialog();
            // FileName is read before Dispose; on cancel it is discarded.
            string sfName = sfD.FileName;
            sfD.Dispose();
            if (dR != DialogResult.OK) return null;

            KjString kj = new KjString(sfName);
            // Trims spaces, tabs and the ideographic space U+3000 from the chosen name; a name
            // made only of these leads to null below.
            kj.Trim((string)null, new char[] { ' ', '\t', '\u3000' });

            if (kj.NOZLS) return null;

            // The source file takes priority: when both sources are set, saveFdialog_srcStr is
            // never written.
            if (this.saveFdialog_srcF != null) {
                // A null result from copyFileAtoB counts as failure and shows both paths in an
                // error box; with NoExec true the copy is skipped and the path is returned
                // unchanged.
                if (this.NoExec == false &&
                    KjFile.copyFileAtoB(this.saveFdialog_srcF, kj.String, true) == null)
                {
                    MessageBox.Show("ファイルの保存に失敗しました.\r\nFile? \"" +
                            kj + "\" \r\nsource=\"" + this.saveFdialog_srcF + "\" ",
                        "Failure... ", MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                    return null;
                }
                return kj.String;
            }
            if (this.saveFdialog_srcStr != null)
            {
                // Text path: opens the target through KjLog with the stored encoding and "\r\n"
                // line ending, writes the string as it is, then closes it.
                KjLog fLog = new KjLog(kj.String, true);
                if (!fLog.writeText_open(this.saveFdialog_encType,
                        true, "\r\n", this.saveFdialog_wriEncType))
                {
                    MessageBox.Show("ファイルの保存に失敗しました.\r\nFile? \"" + kj.String + "\" \r\n",
                        "Failure... ", MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                    return null;
                }
                fLog.writeText_noCRLF(this.saveFdialog_srcStr);
                fLog.Close();
                fLog = null;
            }
            return kj.String;
        }

        /// <summary>
        /// Single-file form: returns the one chosen name, or null on cancel, when that name fails
        /// the existence re-check, or on any exception.
        /// </summary>
        public string openFileDialog(string message, string baseDir,
                                        string fname)
        {
            try
            {
                string[] names = this._openFileDialog(message,
                        baseDir, fname, false);

                if (names == null) return null;
                return names[0];
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Multi-select form; exceptions are not caught here, and the returned array can hold ""
        /// where a chosen name failed the existence re-check.
        /// </summary>
        public string[] openFileDialog_mS(string message, string baseDir,
                                        string fname)
        {
            return this._openFileDialog(message, baseDir, fname, true);
        }

        /// <summary>
        /// Builds, shows and disposes an OpenFileDialog configured from the shared filter and check
        /// flags; returns null on cancel or when every chosen file fails the re-check.
        /// </summary>
        string[] _openFileDialog(string message, string baseDir,
                                        string fname, bool multiSelect)
        {
            int i = 0;
            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
            // RestoreDirectory makes the dialog put the working directory back when it closes.
            openFileDialog.RestoreDirectory = true;
            openFileDialog.CheckFileExists = this.openFileDialog_checkFile;
            openFileDialog.CheckPathExists = this.openFileDialog_checkPath;
            if (multiSelect == true)
            {
                openFileDialog.Multiselect = true;
            }
            else
            {
                openFileDialog.Multiselect = false;
            }
            openFileDialog.Title = message;
            // An invalid baseDir falls back to KjDir.myDocDir instead of failing as saveFileDialog
            // does.
            if (!KjDir.Exists(baseDir, true))
            {
                baseDir = KjDir.myDocDir;
            }
            openFileDialog.InitialDirectory = baseDir;
            if (KjString.notNOZLS(fname))
            {
                openFileDialog.FileName = fname;
            }

            if (this._dialog_fileFilter != null)
            {
                // "テキストファイル(*.txt)|*.txt|すべてのファイル(*.*)|*.*";
                openFileDialog.Filter = this._dialog_fileFilter;
                this.log("[openFileDialog] Filter is: \"" + openFileDialog.Filter + "\"");
            }

            DialogResult result = openFileDialog.ShowDialog();
            if (result != DialogResult.OK)
            {
                return null;
            }
            String[] names = null;
            if (multiSelect == false)
            {
                names = new String[1];
                names[0] = openFileDialog.FileName;
            }
            else
            {
                names = openFileDialog.FileNames;
            }
            if (names == null || names.Length < 1) return null;

            int bad_src = 0;
            // Each name is tested again with KjFile.Exists; a failing one shows an error box,
            // counts in bad_src and is blanked to "" so array positions stay aligned. Example:
            // three files chosen, one missing, returns three entries with one ""; all three
            // missing returns null.
            if (openFileDialog.CheckFileExists == true)
            {
                for (i = 0; i < names.Length; i++)
                {
                    if (!KjFile.Exists(names[i], false))
                    {
                        MessageBox.Show("指定されたファイル \"" +
                            names[i] + "\" は、正しく読み込めません.",
                            "Cannot open the file: " + names[i],
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                        bad_src++;
                        names[i] = "";
                        continue;
                    }
                }
                if (bad_src >= names.Length) return null;
            }
            return names;
            }
        }

        /// <summary>
        /// Affects only open dialogs created afterwards; turning the file check off also turns off
        /// the re-check in _openFileDialog.
        /// </summary>
        public void openFileDialog_checkFileAndPath(bool file, bool path)
        {
            this.openFileDialog_checkFile = file;
            this.openFileDialog_checkPath = path;
        }

        /// <summary>
        /// 「クリップボード」の内容を返す.
        ///  何かトラブルがおきた時は、　def がかえる.
        ///   def は null であっても良い.
        /// </summary>
        public static KjString getClipboard(string def = null)
        {
            // Returns the clipboard text wrapped in a KjString, or def wrapped when access fails
            // or no text is present. Passing "!DEBUG" as def makes the failure and null-data cases
            // return a description of what went wrong; when the clipboard merely holds no text the
            // result is "!DEBUG" itself.
            string str = def;
            KjString kj = null;
            bool debgFlg = false;

            try
            {
                if (def != null && def.Equals("!DEBUG"))
                {
                    debgFlg = true;
                }
                IDataObject iData = null;
                // This inner catch lets the debug text single out a failing
                // Clipboard.GetDataObject call; later failures reach the outer catch.
                try
                {
                    iData = Clipboard.GetDataObject();
                }
                catch (Exception ex)
                {
                    if (debgFlg)
                    {
                        def = "At GetDataObject(), " + ex.ToString();
                    }
                    kj = new KjString(def);
                    return kj;
                }
                if (iData == null)
                {
                    if (debgFlg)
                    {
                        def = "iData null";
                    }
                    kj = new KjString(def);
                    return kj;
                }
                // Only data available as a String counts; anything else returns def.
                if (iData.GetDataPresent(typeof(String)) == false) {
                    kj = new KjString(def);
                    return kj;
                }
                str = (String)iData.GetData(typeof(String));
            }
            catch (Exception ex)
            {
                if (debgFlg)
                {
                    def = ex.ToString();
                }
                kj = new KjString(def);
                return kj;
            }
            kj = new KjString(str);
            return (kj);
        }

        /// <summary>
        /// Posts a click of btn onto f's UI thread; the result only says whether posting worked.
        /// </summary>
        public static string buttonClicker(Form f, Button btn)
        {
            return multiClicker(f, btn, "Button", null);
        }
        public static string menuClicker(Form f, MenuItem menu)
        {
            return multiClicker(f, menu, "MenuItem", null);
        }
        /// <summary>
        /// Enables the menu item through the "MenuItem:Enable" kind handled in dlg_multiClicker.
        /// </summary>
        public static string menuEnable(Form f, MenuItem menu)
        {
            return multiClicker(f, menu, "MenuItem:Enable", null);
        }

        /// <summary>
        /// Queues dlg_multiClicker on f's thread with BeginInvoke and returns at once, so "OK:"
        /// means the call was posted, not that it ran; errors inside the posted call are swallowed
        /// there. "NG: " plus the exception text is returned when posting itself throws, as it does
        /// when the form has no window handle yet.
        /// </summary>
        public static string multiClicker(Form f, object z, string kind, object prm1)
        {
            try
            {
                // Order must match DLG_multiClicker's parameters: target object, kind string,
                // extra value.
                Object[] argA = new Object[3] { z, kind, prm1 };
                DLG_multiClicker hD = new DLG_multiClicker(dlg_multiClicker);

                f.BeginInvoke(hD, argA);
            }
            catch (Exception ex)
            {
                return "NG: " + ex.ToString();
            }
            return "OK:";
        }

        delegate void DLG_multiClicker(Object z, Object kind, Object prm1);
        /// <summary>
        /// Dispatches on kind: exactly "MenuItem" or "Button" performs a click, while the "Label:",
        /// "Button:" and "MenuItem:" prefixes change a property chosen by the rest of the string.
        /// Each test is independent, and a kind matching none does nothing; a target of the wrong
        /// type becomes null and the resulting exception is swallowed by the catch.
        /// </summary>
        static void dlg_multiClicker(Object z, Object kind_str, Object prm1)
        {
            try
            {
                string kind = kind_str as string;

                if (kind.Equals("MenuItem"))
                {
                    MenuItem m = z as MenuItem;
                    m.PerformClick();
                }
                if (kind.Equals("Button"))
                {
                    Button m = z as Button;
                    m.PerformClick();
                }
                if (kind.StartsWith("Label:"))
                {
                    Label m = z as Label;
                    KjString kj = new KjString(kind);
                    // The loop body runs at most once because every branch breaks; it compares
                    // what KjString keeps after useLatter(':') with "on", "off" or "text",
                    // ignoring case, and "text" sets the label from prm1, or null when prm1 is not
                    // a string.
                    while (kj.useLatter(':'))
                    {
                        if (kj.Equals_igC("on"))
                        {
                            m.Visible = true;
                            break;
                        }
                        if (kj.Equals_igC("off"))
                        {
                            m.Visible = false;
                            break;
                        }
                        if (kj.Equals_igC("text"))
                        {
                            m.Text = prm1 as string;
                            break;
                        }
                        break;
                    }
                }
                if (kind.StartsWith("Button:"))
                {
                    Button m = z as Button;
                    // Only the ":Enable" and ":Disable" suffixes act; any other "Button:" kind
                    // leaves the button unchanged.
                    if (kind.EndsWith(":Enable"))
                    {
                        m.Enabled = true;
                    }
                    else if (kind.EndsWith(":Disable"))
                    {
                        m.Enabled = false;
                    }
                }
                if (kind.StartsWith("MenuItem:"))
                {
                    MenuItem m = z as MenuItem;
                    // Suffixes are tested in this order and the first match wins.
                    if (kind.EndsWith(":Check.On"))
                    {
                        m.Checked = true;
                    }
                    else if (kind.EndsWith(":Check.Off"))
                    {
                        m.Checked = false;
                    }
                    else if (kind.EndsWith(":Disable"))
                    {
                        m.Enabled = false;
                    }
                    else if (kind.EndsWith(":Enable"))
                    {
                        m.Enabled = true;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Selects the first item whose string equals str, ignoring case when igC, and returns its
        /// index; -1 when none matches, -2 when an exception occurs, as with a null box. Items that
        /// aren't strings never match.
        /// </summary>
        public static int comBox_selectByValue(ComboBox cBox, string str, bool igC) {
            try
            {
                for (int i = 0; i < cBox.Items.Count; i++)
                {
                    string comS = cBox.Items[i] as string;
                    if (igC)
                    {
                        if (comS == null ||
                            !comS.Equals(str, StringComparison.OrdinalIgnoreCase)) continue;
                        cBox.SelectedIndex = i;
                        return i;
                    }
                    if (comS != null && comS.Equals(str))
                    {
                        cBox.SelectedIndex = i;
                        return i;
                    }
                }
                return -1;
            }
            catch { }
            return -2;
        }

        /// <summary>
        /// Picture Box. を 真白にして描き直す
        /// </summary>
        public static void Clear_picBox(PictureBox pBox, bool setUnvisiYes)
        {
            // Optionally hides the box first; a failure to hide is ignored and clearing still
            // proceeds.
            if (setUnvisiYes)
            {
                try { pBox.Visible = false; }
                catch { }
            }
            try
            {
                // The image is detached from the box before being disposed, so the box never holds
                // a disposed image.
                if (pBox.Image != null)
                {
                    Image oldImg = pBox.Image;
                    pBox.Image = null;
                    try { oldImg.Dispose(); }
                    catch { };
                }
            }
            catch { };
        }

        public static string drawPicBox(string fname, PictureBox pBox,
             bool setVisiYes, ImageAttributes imgAttr, bool justFit)
        {
            Bitmap ori = null;
            // The name passes through KjLog.convert_Keywords first; the error strings report the
            // converted name.
            fname = KjLog.convert_Keywords(fname);
            if (!KjFile.Exists(fname, false))
            {
                return KjString.NG_PREFIX + " NoFile, \""+fname +"\"";
            }
            try
            {
                // Loading from a MemoryStream of the file's bytes keeps the Bitmap from holding
                // the file open, which GDI+ does for bitmaps loaded from a path.
                ori = new Bitmap(new MemoryStream(File.ReadAllBytes(fname)));
            }
            catch (Exception ex)
            {
                return KjString.NG_PREFIX + " new Bitmap(\"" + fname +
                        "\")," + ex.ToString();
            }
            string str = KjString.NG_PREFIX;
            if (ori != null)
            {
                // The overload below draws a new bitmap for the box, so ori can be disposed right
                // after.
                str = drawPicBox(ori, pBox, setVisiYes, imgAttr, justFit);
                ori.Dispose();
            }
            return str;
        }

        /// <summary>
        /// Puts a new bitmap derived from bmap into pBox.Image, scaled by size, and leaves bmap
        /// owned by the caller; returns OK_PREFIX, or NG_PREFIX plus the exception text.
        /// </summary>
        public static string drawPicBox(Bitmap bmap, PictureBox pBox,
             bool setVisiYes, ImageAttributes imgAttr, bool justFit)
        {
            Bitmap newB = null;
            Graphics gPic = null;

            try
            {
                int picW = pBox.Width;
                int picH = pBox.Height;
                // Example with a 200x100 box: a 50x40 image with justFit becomes 125x100, without
                // justFit it is copied at 50x40; a 400x100 image is shrunk to 200x50 in either
                // case.
                if (bmap.Width <= picW && bmap.Height <= picH)
                {
                    if (justFit)
                    {
                        newB = resizeBitmap(bmap, picW, picH, imgAttr);
                    }
                    else
                    {
                        // The copy at original size goes through Graphics so imgAttr can be
                        // applied while drawing.
                        newB = new Bitmap(bmap.Width, bmap.Height);
                        gPic = Graphics.FromImage(newB);

                        if (imgAttr != null)
                        {
                            gPic.DrawImage(bmap, new Rectangle(0, 0,
                                bmap.Width, bmap.Height), 0, 0,
                                bmap.Width, bmap.Height, GraphicsUnit.Pixel,
                                imgAttr);
                        }
                        else gPic.DrawImage(bmap, 0, 0,
                                           bmap.Width, bmap.Height);
                        gPic.Dispose();
                    }
                }
                else
                {
                    newB = resizeBitmap(bmap, picW, picH, imgAttr);
                }
                pBox.Image = newB;
                // Visibility is only ever turned on here, never off.
                if (setVisiYes && !pBox.Visible)
                {
                    pBox.Visible = true;
                }
            }
            catch (Exception ex)
            {
                return KjString.NG_PREFIX + ex.ToString();
            }
            return KjString.OK_PREFIX;
        }

        /// <summary>
        /// Returns a new bitmap fitted inside w by h with the aspect ratio kept, sizes truncated to
        /// int, or null if anything throws, as with a zero target size.
        /// </summary>
        public static Bitmap resizeBitmap(Bitmap bmap,
                int w, int h,
                   ImageAttributes imgAttr)
        {
            Bitmap newB = null;
            try
            {
                //  変換サイズを求('縦横比固定)  
                double moshi = 1.00;
                double wari_x = 1.00;
                double wari_y = 1.00;
                // All four branches below end with the smaller of the two ratios, since in the
                // mixed cases the ratio of the oversized side is at most 1 and the other at least
                // 1. Example: 400x300 into 200x200 gives 0.5 and 0.667, so 0.5 and a 200x150
                // result.
                double org_w = bmap.Width;
                double org_h = bmap.Height;
                double to_w = w;
                wari_x = to_w / org_w;
                double to_h = h;
                wari_y = to_h / org_h;

                // サイズを少なめに比率設定
                if (w >= bmap.Width && h >= bmap.Height) {
                    if (wari_x < wari_y)
                        moshi = wari_x;   //  加工分母
                    else
                        moshi = wari_y;   //  加工分母
                } else
                if (w <= bmap.Width && h <= bmap.Height){
                    if (wari_x < wari_y)
                        moshi = wari_x;   //  加工分母
                    else
                        moshi = wari_y;   //  加工分母
                } else
                if (w >= bmap.Width && h <= bmap.Height) {
                   moshi = wari_y;   //  加工分母
                } else
                if (w <= bmap.Width && h >= bmap.Height) {
                   moshi = wari_x;   //  加工分母
                }

                //  新規サイズ
                double new_w = org_w * moshi;
                double new_h = org_h * moshi;

                // Without attributes the Bitmap(Image, width, height) constructor does the
                // scaling; with them DrawImage maps the whole source onto the new size while
                // applying imgAttr.
                if (imgAttr == null)
                {
                    newB = new Bitmap(bmap, (int)new_w, (int)new_h);
                }
                else
                {
                    newB = new Bitmap((int)new_w, (int)new_h);
                    Graphics gPic = Graphics.FromImage(newB);

                    gPic.DrawImage(bmap, new Rectangle(0, 0,
                        (int)new_w, (int)new_h), 0, 0,
                        bmap.Width, bmap.Height, GraphicsUnit.Pixel,
                        imgAttr);                    
                    gPic.Dispose();
                }
                return newB;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// <para>Save 指定されたフォーマットの BITMAPにパスを付けて保存する</para>
        /// <para>Jpeg画像かgif画像のときは、　quality で設定してください.</para>
        /// <para>Jpeg画像かgif画像の時、　quality値が　0 の時はデフォルトファクターを使う.</para>
        /// <para>Jpeg画像かgif画像の時、　quality値が　0 以外の時は、指定ファクターでパックする.</para>
        /// </summary>
        /// <param name="img">保存する Image</param>
        /// <param name="path">保存パス名</param>
        /// <param name="fnameM">ファイル名</param>
        /// <param name="extension">拡張子</param>
        /// <param name="quality">圧縮率</param>
        /// <returns>保存したフィルパス名</returns>
        public static string saveImage(Bitmap img, string path,
                    string fnameM, string extension, long quality)
        {
            // Saves img in the format named by extension to the path that KjLog.FileName builds
            // from path, fnameM and extension, and returns that path; null when img is null or a
            // needed encoder is missing. Exceptions from Save are not caught.
            ImageFormat imFormat = ImageFormat.Bmp;
            if (img == null) return null;
            // A missing extension means BMP.
            if (KjString.isNOZLS(extension))
            {
                extension = "bmp";
            }

            KjLog log = new KjLog(true, path, fnameM, extension);

            imFormat = get_imFormat(extension);
            // JPEG: quality is clamped to 0..100 and passed as the Encoder.Quality parameter, so
            // 150 saves at 100 and -5 at 0.
            if (imFormat == ImageFormat.Jpeg)
            {
                ImageCodecInfo ici = getImageEncoder(imFormat);
                if (ici == null) return null;

                // エンコーダの種類を指定する
                System.Drawing.Imaging.Encoder ie = System.Drawing.Imaging.Encoder.Quality;
                // 圧縮率を 0～100 に収める
                if (quality < 0) quality = 0;
                else if (quality > 100) quality = 100;

                //EncoderParameters の初期化
                EncoderParameters eP = new EncoderParameters(1);
                EncoderParameter ep = new EncoderParameter(ie, quality);

                eP.Param[0] = ep;

                img.Save(log.FileName, ici, eP);
            }
            else if (imFormat == ImageFormat.Gif)
            {
                // GIF: quality 0 uses the plain GIF save; any other value, negatives included,
                // first reduces the image with ixlarenOctreeQuantizer, using (15, 4) below 16 and
                // (255, 8) otherwise, the same arguments convertPixelFormat uses for 4bpp and 8bpp
                // indexed output. The encoder lookup here only decides whether to go on.
                if (quality == 0)
                {
                    img.Save(log.FileName, imFormat);
                }
                else
                {
                    ImageCodecInfo ici = getImageEncoder(imFormat);
                    if (ici == null) return null;

                    ixlarenOctreeQuantizer quantizer = null;
                    if (quality < 16)
                    {
                        quantizer = new ixlarenOctreeQuantizer(15, 4);
                    }
                    else
                    {
                        quantizer = new ixlarenOctreeQuantizer(255, 8);
                    }

                    using (Bitmap quantized = quantizer.Quantize(img, false))
                    {
                        quantized.Save(log.FileName, ImageFormat.Gif);
                    }
                }
            }
            else
            {
                // BMP, TIFF and PNG are saved with the default encoder for their format.
                img.Save(log.FileName, imFormat);
            }
            string fname = log.FileName;
            log = null;

            return fname;
        }

        /// <summary>
        /// 拡張子（またはファイル名）から画像フォーマットを取る
        ///   bmp, jpg/jpeg/jpe, tif/tiff, gif, png
        ///   それ以外は ImageFormat.Png
        /// </summary>
        public static ImageFormat get_imFormat(string fname)
        {
            // Compares the part DivLatter holds when KjString.LastDivide succeeds, otherwise the
            // whole argument, after ToLower so "JPG" and "jpg" both give Jpeg; anything
            // unrecognized falls back to Png.
            string ext=null;

            KjString kj = new KjString(fname);

            if (kj.LastDivide(".", "bmp"))
            {
                ext = kj.DivLatter;
            }
            else ext = fname;

            ext = ext.ToLower();
            if (ext.Equals("bmp"))
            {
                return ImageFormat.Bmp;
            }
            else if (ext.Equals("jpg") || ext.Equals("jpeg") || ext.Equals("jpe"))
            {
                return ImageFormat.Jpeg;
            }
            else if (ext.Equals("tif") || ext.Equals("tiff"))
            {
                return ImageFormat.Tiff;
            }
            else if (ext.Equals("gif"))
            {
                return ImageFormat.Gif;
            }
            else if (ext.Equals("png"))
            {
                return ImageFormat.Png;
            }
            return ImageFormat.Png;
        }


        /// <summary>
        /// オブジェクト画像フォーマットから正しい　ｲﾒｰｼﾞを
        /// エンコードするオブジェクトを取得する
        /// </summary>
        public static ImageCodecInfo getImageEncoder(ImageFormat format)
        {
            // Scans the installed GDI+ encoders for one whose FormatID equals the format's Guid;
            // null when none matches or enumeration throws, which callers treat as failure.
            try
            {
                // 利用可能なエンコーダを取得する
                ImageCodecInfo[] icis = ImageCodecInfo.GetImageEncoders();
                foreach (ImageCodecInfo ici in icis)
                {
                    // フィールド FormatID は、Bmp, Jpeg などの各画像形式を示す Guid。
                    if (ici.FormatID == format.Guid)
                        return ici;
                }
            }
            catch { }
            return null;
        }


        /// パレット事情を加味して　指定フォーマットの　新規ビットマップを作る
        /// ビットマップ変換
        public static string convertPixelFormat(Bitmap src_bmp, PixelFormat format,
                   out Bitmap new_bmp)
        {
            // Puts into new_bmp a copy of src_bmp in the requested pixel format and returns
            // OK_PREFIX, or NG_PREFIX plus the exception text; new_bmp starts null so the out
            // value is set on every path.
            new_bmp = null;

        try
        {
            // 8bpp and 4bpp indexed targets go through the quantizer because Graphics.FromImage
            // cannot draw on an indexed bitmap; other indexed formats such as 1bpp take the
            // Graphics path below.
            if (format == PixelFormat.Format8bppIndexed || 
                format == PixelFormat.Format4bppIndexed)
            {
                ixlarenOctreeQuantizer quantizer = null;
                if (format == PixelFormat.Format8bppIndexed)
                {
                    quantizer = new ixlarenOctreeQuantizer(255, 8);
                }
                else
                {
                    quantizer = new ixlarenOctreeQuantizer(15, 4);
                }

                using (Bitmap quantized = quantizer.Quantize(src_bmp, false))
                {
                    // A clone is kept because the using block disposes quantized; the caller owns
                    // new_bmp and must dispose it.
                    new_bmp = (Bitmap)quantized.Clone();
                }
                return KjString.OK_PREFIX;
            }

            new_bmp = new Bitmap(src_bmp.Width, src_bmp.Height,
                           format);

            // Drawing src onto a blank bitmap of the target format converts the pixels;
            // ResetTransform and a destination rectangle equal to the source size place the image
            // at 0,0 unscaled.
            Graphics graphic = Graphics.FromImage(new_bmp);

            graphic.ResetTransform();

            graphic.DrawImage(src_bmp, new Rectangle(0, 0, src_bmp.Width, src_bmp.Height));

            graphic.Dispose();
            return KjString.OK_PREFIX;

        }
        catch (Exception ex)
        {
            return KjString.NG_PREFIX + ex.ToString();
        }
        }
    }
}
