using System;
using System.Drawing;
using System.Windows.Forms;

using TorveNix;

namespace RenvoTix
{
	/// <summary>
	/// The text viewer/editor: shows a text (or the file given by set_textEditFile), with a
	/// guidance line, an OK/Save button that raises OnForm3Close with the text, and a
	/// "pipe" that a thread fills and the form shows every DisplayWaitMsec.
	/// </summary>
	public partial class Form3 : Form
	{
		public delegate void Form3CloseEventHandler(object sender, Form3CloseEventArgs e);
		public delegate bool DLG_updateText(StringUtil pipe, object info);

		[Flags]
		public enum OpenOptions { None = 0, Hide_EnvButton = 1, MainTextbox_Nowrap = 2, Use_cTypeChangebox = 4, flg_text = 8, flg_blackback = 16 }
		public enum PipeMode { Open }

		private event Form3CloseEventHandler OnForm3Close;
		private Form1 _f1;
		private bool _dispOnOwner;
		private bool _readOnly;
		private string _editFile;
		private string _editEnc;
		private bool _useCancel;
		private bool _closeEventDone;
		private StringUtil _pipe;
		private long _openTicks;
		private string _helpFile;

		public object UserObj;
		public string SaveFileName;
		public long TimeoutMsec = -1;
		public int DisplayWaitMsec = 1000;
		public DLG_updateText mDLG_updateText;
		public bool setMenu_File_Open { set { menu_open.Visible = value; } }
		public bool setMenu_File_jScript { set { menu_jScript.Visible = value; } }

		public Form3(int x, int y, Form1 f1, bool dispOnOwner) : this(x, y, f1, dispOnOwner, false) { }

		public Form3(int x, int y, Form1 f1, bool dispOnOwner, bool dispOnSearchThis)
		{
			_f1 = f1;
			_dispOnOwner = dispOnOwner;
			InitializeComponent();
			if (x >= 0 && y >= 0) {
				StartPosition = FormStartPosition.Manual;
				Location = new Point(x, y);
			}
			if (f1 != null && f1.tBox1Font != null) textBox1.Font = f1.tBox1Font;
			menu_search.Visible = dispOnSearchThis;
			_openTicks = KjTime.Now;
		}

		public void addEv_OnForm3Close(Form3CloseEventHandler h) { OnForm3Close += h; }

		/// <summary>readOnly: the text can't be edited; file: the text shown (and saved back with Save).</summary>
		public void set_textEditFile(bool readOnly, string file, string enc)
		{
			_readOnly = readOnly;
			_editFile = file;
			_editEnc = enc ?? "UTF-8";
			textBox1.ReadOnly = readOnly;
		}

		public void set_displayText(string text, string title) { set_displayText(text, title, OpenOptions.None); }

		public void set_displayText(string text, string title, bool flgText)
		{
			set_displayText(text, title, flgText ? OpenOptions.flg_text : OpenOptions.None);
		}

		/// <summary>text null: the file of set_textEditFile is shown.</summary>
		public void set_displayText(string text, string title, OpenOptions opt)
		{
			if (text == null && _editFile != null && KjFile.Exists(_editFile, false))
				text = KjLog.readFile2(_editFile, _editEnc, "\r\n", false);
			textBox1.Text = (text ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
			if (title != null) Text = title;
			textBox1.WordWrap = (opt & OpenOptions.MainTextbox_Nowrap) == 0;
			if ((opt & OpenOptions.flg_blackback) != 0) { textBox1.BackColor = Color.Black; textBox1.ForeColor = Color.White; }
			button_env.Visible = (opt & OpenOptions.Hide_EnvButton) == 0;
			comboBox_cType.Visible = (opt & OpenOptions.Use_cTypeChangebox) != 0;
		}

		public void setDispMode_browserButton(bool visible, bool enable)
		{
			button_browser.Visible = visible;
			button_browser.Enabled = enable;
		}

		/// <summary>useCancel: a Cancel button beside OK; okText and its tool tip.</summary>
		public void useCancelButton(bool useCancel, string okText, string okTip)
		{
			_useCancel = true;
			button_cancel.Visible = useCancel;
			button_ok.Text = okText ?? "OK";
			button_ok.Visible = true;
			toolTip1.SetToolTip(button_ok, okTip);
		}

		public void set_guidanceMessage(string caption, string message) { set_guidanceMessage(caption, message, null, null); }

		/// <summary>caption on the label; message: a help file (opened by the link) or a text shown under it.</summary>
		public void set_guidanceMessage(string caption, string message, string linkText, string linkTitle)
		{
			label1.Text = caption ?? "";
			_helpFile = null;
			if (message != null && KjFile.Exists(message, false)) _helpFile = message;
			else if (message != null) label1.Text += "\r\n" + message;
			linkLabel1.Visible = _helpFile != null;
			linkLabel1.Text = linkText ?? "Help";
		}

		/// <summary>Selects the first place of str in the text.</summary>
		public void tBox1Goto(string str)
		{
			if (KjString.isNOZLS(str)) return;
			int i = textBox1.Text.IndexOf(str, StringComparison.Ordinal);
			if (i < 0) return;
			textBox1.Select(i, str.Length);
			textBox1.ScrollToCaret();
		}

		public void createPipe(PipeMode mode)
		{
			_pipe = new StringUtil(null);
			timer1.Interval = Math.Max(100, DisplayWaitMsec);
			timer1.Start();
		}

		public void disable_autoReload() { mDLG_updateText = null; }

		/// <summary>The text a macro gets: 1 the current line, 2 a temporary file, 3 the selection, 4 the whole text.</summary>
		public StringUtil get_form3MacroParameter(int type)
		{
			StringUtil su = new StringUtil(null);
			switch (type) {
				case 1:
					int ln = textBox1.GetLineFromCharIndex(textBox1.SelectionStart);
					su.put(ln < textBox1.Lines.Length ? textBox1.Lines[ln] : "");
					break;
				case 2:
					KjLog kl = new KjLog(_f1.WorkDir, "form3Param", 0, "txt");
					kl.writeText_openAfresh("UTF-8", false);
					kl.writeText_noCRLF(textBox1.Text);
					kl.Close();
					su.put(kl.FileName);
					break;
				case 3: su.put(textBox1.SelectedText); break;
				case 4: su.put(textBox1.Text); break;
			}
			return su;
		}

		public StringUtil get_form3MacroParameterAuto(out int type)
		{
			type = textBox1.SelectionLength > 0 ? 3 : 4;
			return get_form3MacroParameter(type);
		}

		private void timer1_Tick(object sender, EventArgs e)
		{
			if (TimeoutMsec > 0 && KjTime.getDiff_tik2msec(_openTicks) > TimeoutMsec) { Close(); return; }
			if (mDLG_updateText == null || _pipe == null) return;
			if (!mDLG_updateText(_pipe, UserObj)) return;
			textBox1.Text = _pipe.get_connectedValue("");
		}

		private void raise_close(bool canceled)
		{
			if (_closeEventDone) return;
			_closeEventDone = true;
			Form3CloseEventArgs ev = new Form3CloseEventArgs(textBox1.Text, UserObj);
			ev.isCanceled = canceled;
			if (OnForm3Close != null) OnForm3Close(this, ev);
		}

		/// <summary>OK/Save: the text is saved to SaveFileName (if set), then OnForm3Close.</summary>
		private void button_ok_Click(object sender, EventArgs e)
		{
			if (KjString.notNOZLS(SaveFileName)) {
				KjLog kl = new KjLog(SaveFileName, false);
				kl.writeText_openAfresh(_editEnc ?? "UTF-8", false);
				kl.writeText_noCRLF(textBox1.Text);
				kl.Close();
			}
			raise_close(false);
			Close();
		}

		private void button_cancel_Click(object sender, EventArgs e)
		{
			raise_close(true);
			Close();
		}

		private void Form3_FormClosed(object sender, FormClosedEventArgs e)
		{
			timer1.Stop();
			if (_useCancel) raise_close(true);
			else raise_close(false);
		}

		private void button_browser_Click(object sender, EventArgs e)
		{
			KjLog kl = new KjLog(_f1.WorkDir, "form3", 0, "htm");
			kl.writeText_openAfresh("UTF-8", false);
			kl.writeText_noCRLF(textBox1.Text);
			kl.Close();
			_f1.Colors.execWebApp(kl.FileName);
			_f1._trasher.trashIt(kl.FileName, 10000);
		}

		private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			if (_helpFile != null) _f1.Colors.execWebApp(_helpFile);
		}

		private void menu_open_Click(object sender, EventArgs e)
		{
			OpenFileDialog od = new OpenFileDialog();
			if (od.ShowDialog(this) != DialogResult.OK) return;
			_editFile = od.FileName;
			set_displayText(null, od.FileName, OpenOptions.None);
		}

		private void menu_saveAs_Click(object sender, EventArgs e)
		{
			SaveFileDialog sd = new SaveFileDialog();
			if (sd.ShowDialog(this) != DialogResult.OK) return;
			KjLog kl = new KjLog(sd.FileName, false);
			kl.writeText_openAfresh("UTF-8", false);
			kl.writeText_noCRLF(textBox1.Text);
			kl.Close();
		}

		private void menu_search_Click(object sender, EventArgs e)
		{
			_f1.show_webSearchDialog(this, textBox1.SelectedText);
		}

		private void menu_jScript_Click(object sender, EventArgs e)
		{
			new Form3_execMacro(_f1, this).showMacroSelectDialog(_f1.CtrlDir + @"\macro", "form3.macro.dir");
		}
	}
}
