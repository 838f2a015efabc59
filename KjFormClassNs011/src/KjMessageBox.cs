using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

using TorveNix;

namespace KjFormClassNs
{
	//////////////////////////////////////////////////////////
	// KjMessageBox ■メッセージボックス
	//  buttons: "ok" | "yesno" | "yesnocancel" [#Label1,Label2,Label3]
	//  message の先頭 '?' '!' はアイコン(質問/警告)を選びます.
	//  どのボタンでも(閉じても) MessageConf イベントが発生します.
	//////////////////////////////////////////////////////////
	public class KjMessageBox : Form
	{
		public delegate void MessageConfEventHandler(object sender, MessageConfEventArgs e);
		event MessageConfEventHandler OnMessageConfHandler;

		public object UserObject;
		public string HelpFile;
		/// <summary>ShowDialog 後の答え: "yes" / "no" / "ok" / "cancel"</summary>
		public string Answer = "cancel";

		public int FormWidth { get { return this.Width; } set { this.Width = value; } }
		public int FormHeight { get { return this.Height; } set { this.Height = value; } }
		public bool WordWrap
		{
			get { return textSub.WordWrap; }
			set { textSub.WordWrap = value; textSub.ScrollBars = value ? ScrollBars.Vertical : ScrollBars.Both; }
		}

		ColorPack _env;
		string _mode;
		int[] _btnOff = new int[4];
		bool _ended;
		int _autoCloseMsec;

		Label labelIcon, labelMessage, labelQuestion;
		Button buttonSub;
		TextBox textSub;
		CheckBox checkBox1;
		Button button1, button2, button3;
		LinkLabel linkHelp;
		Timer autoCloseTimer;

		public KjMessageBox(int x, int y, ColorPack env, string buttons, string caption, string message)
			: this(x, y, env, 0, 0, buttons, caption, message, null, null, false, null, 0, 0, 0, null)
		{
		}

		public KjMessageBox(int x, int y, ColorPack env, string buttons, string caption, string message,
			string subCaption, string subText, string btnCaption)
			: this(x, y, env, 0, 0, buttons, caption, message, subCaption, subText, false, btnCaption, 0, 0, 0, null)
		{
		}

		/// <summary>w, h: 0 = 既定の大きさ. btnNOff: ボタンの横位置の調整(dot).</summary>
		public KjMessageBox(int x, int y, ColorPack env, int w, int h, string buttons, string caption, string message,
			string subCaption, string subText, bool subIsFile, string btnCaption,
			int btn1Off, int btn2Off, int btn3Off, Font subFont)
		{
			_env = env;
			InitializeComponent();
			this.Text = caption;
			this.StartPosition = FormStartPosition.Manual;
			if (x < 0 || y < 0) this.StartPosition = FormStartPosition.CenterScreen;
			else this.Location = new Point(x, y);
			if (env != null)
			{
				this.BackColor = env.Back0;
				this.ForeColor = env.Font0;
			}
			if (w > this.Width) this.Width = w;
			if (h > this.Height) this.Height = h;
			_btnOff[1] = btn1Off;
			_btnOff[2] = btn2Off;
			_btnOff[3] = btn3Off;

			message = message ?? "";
			if (message.StartsWith("?")) { labelIcon.Text = "?"; message = message.Substring(1); }
			else if (message.StartsWith("!")) { labelIcon.Text = "!"; message = message.Substring(1); }
			else labelIcon.Text = "i";
			labelMessage.Text = message;
			labelQuestion.Text = btnCaption ?? "";

			if (subText != null)
			{
				if (subIsFile)
				{
					try { subText = File.ReadAllText(subText); } catch (Exception ex) { subText = ex.Message; }
				}
				textSub.Text = subText;
				buttonSub.Text = subCaption ?? "...";
				buttonSub.Visible = true;
				if (subFont != null) textSub.Font = subFont;
			}
			else if (subCaption != null)
			{
				buttonSub.Text = subCaption;
			}
			setButtons(buttons);
		}

		void InitializeComponent()
		{
			this.SuspendLayout();
			labelIcon = new Label();
			labelIcon.Font = new Font(FontFamily.GenericSansSerif, 20f, FontStyle.Bold);
			labelIcon.TextAlign = ContentAlignment.MiddleCenter;
			labelIcon.SetBounds(8, 12, 40, 40);
			labelMessage = new Label();
			labelMessage.AutoSize = false;
			labelMessage.SetBounds(56, 12, 360, 64);
			labelMessage.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			buttonSub = new Button();
			buttonSub.Visible = false;
			buttonSub.SetBounds(56, 80, 100, 24);
			buttonSub.Click += new EventHandler(buttonSub_Click);
			textSub = new TextBox();
			textSub.Multiline = true;
			textSub.ReadOnly = true;
			textSub.WordWrap = true;
			textSub.ScrollBars = ScrollBars.Vertical;
			textSub.Visible = false;
			textSub.SetBounds(12, 108, 404, 0);
			textSub.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			checkBox1 = new CheckBox();
			checkBox1.AutoSize = true;
			checkBox1.Visible = false;
			checkBox1.Location = new Point(12, 110);
			checkBox1.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			labelQuestion = new Label();
			labelQuestion.AutoSize = false;
			labelQuestion.SetBounds(12, 140, 160, 26);
			labelQuestion.TextAlign = ContentAlignment.MiddleLeft;
			labelQuestion.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			button1 = new Button(); button1.Click += new EventHandler(button_Click);
			button2 = new Button(); button2.Click += new EventHandler(button_Click);
			button3 = new Button(); button3.Click += new EventHandler(button_Click);
			foreach (Button b in new Button[] { button1, button2, button3 }) b.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			linkHelp = new LinkLabel();
			linkHelp.Text = "Help";
			linkHelp.AutoSize = true;
			linkHelp.Visible = false;
			linkHelp.Location = new Point(12, 92);
			linkHelp.LinkClicked += new LinkLabelLinkClickedEventHandler(linkHelp_LinkClicked);
			autoCloseTimer = new Timer();
			autoCloseTimer.Tick += new EventHandler(autoCloseTimer_Tick);
			this.Controls.AddRange(new Control[] { labelIcon, labelMessage, buttonSub, textSub, checkBox1, labelQuestion, button1, button2, button3, linkHelp });
			this.ClientSize = new Size(428, 176);
			this.FormBorderStyle = FormBorderStyle.Sizable;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Load += new EventHandler(KjMessageBox_Load);
			this.FormClosing += new FormClosingEventHandler(KjMessageBox_FormClosing);
			this.ResumeLayout(false);
		}

		void setButtons(string buttons)
		{
			string mode = (buttons ?? "ok").Trim();
			string[] names = null;
			int p = mode.IndexOf('#');
			if (p >= 0)
			{
				names = mode.Substring(p + 1).Split(',');
				mode = mode.Substring(0, p);
			}
			_mode = mode.ToLower();
			string[] def;
			if (_mode == "yesnocancel") def = new string[] { "Yes", "No", "Cancel" };
			else if (_mode == "yesno") def = new string[] { "Yes", "No" };
			else if (_mode == "okcancel") def = new string[] { "OK", "Cancel" };
			else { _mode = "ok"; def = new string[] { "OK" }; }
			Button[] bs = new Button[] { button1, button2, button3 };
			for (int i = 0; i < 3; i++)
			{
				bs[i].Visible = (i < def.Length);
				if (i < def.Length) bs[i].Text = (names != null && i < names.Length && names[i].Length > 0) ? names[i] : def[i];
			}
			this.AcceptButton = button1;
			this.CancelButton = (def.Length > 1) ? bs[def.Length - 1] : button1;
		}

		MessageConfEventArgs.ConfirmCode codeOf(Button b)
		{
			if (_mode == "ok") return MessageConfEventArgs.ConfirmCode.OK;
			if (b == button1) return (_mode == "okcancel") ? MessageConfEventArgs.ConfirmCode.OK : MessageConfEventArgs.ConfirmCode.Yes;
			if (b == button2) return (_mode == "okcancel") ? MessageConfEventArgs.ConfirmCode.Cancel : MessageConfEventArgs.ConfirmCode.No;
			return MessageConfEventArgs.ConfirmCode.Cancel;
		}

		public void addEv_OnMessageConf(MessageConfEventHandler hdr)
		{
			OnMessageConfHandler += hdr;
		}
		public void remEv_OnMessageConf(MessageConfEventHandler hdr)
		{
			OnMessageConfHandler -= hdr;
		}

		public void use_checkBox1(string label, bool check)
		{
			checkBox1.Text = label;
			checkBox1.Checked = check;
			checkBox1.Visible = true;
		}
		public void set_autoClose(int msec)
		{
			_autoCloseMsec = msec;
		}
		/// <summary>縦を倍にします</summary>
		public void wideHeight()
		{
			this.Height = this.Height * 2;
		}
		/// <summary>横を add ドット広げます</summary>
		public void wideWidth(int add)
		{
			this.Width = this.Width + add;
		}

		private void KjMessageBox_Load(object sender, EventArgs e)
		{
			int w = this.ClientSize.Width;
			int h = this.ClientSize.Height;
			button3.SetBounds(w - 92 + _btnOff[3], h - 34, 80, 26);
			Button[] bs = new Button[] { button1, button2, button3 };
			int right = w - 12;
			for (int i = 2; i >= 0; i--)
			{
				if (!bs[i].Visible) continue;
				bs[i].SetBounds(right - 80 + _btnOff[i + 1], h - 34, 80, 26);
				right -= 86;
			}
			labelQuestion.SetBounds(12, h - 34, Math.Max(40, right - 12), 26);
			checkBox1.Location = new Point(12, h - 62);
			linkHelp.Visible = (HelpFile != null);
			if (buttonSub.Visible) buttonSub.Location = new Point(56, labelMessage.Bottom + 2);
			if (_autoCloseMsec > 0)
			{
				autoCloseTimer.Interval = _autoCloseMsec;
				autoCloseTimer.Start();
			}
		}

		private void buttonSub_Click(object sender, EventArgs e)
		{
			if (textSub.Visible) return;
			int top = buttonSub.Bottom + 4;
			int bottom = this.ClientSize.Height - (checkBox1.Visible ? 66 : 40);
			if (bottom - top < 120)
			{
				this.Height += 120 - (bottom - top);
				bottom = this.ClientSize.Height - (checkBox1.Visible ? 66 : 40);
			}
			textSub.SetBounds(12, top, this.ClientSize.Width - 24, bottom - top);
			textSub.Visible = true;
		}

		private void linkHelp_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			if (HelpFile != null && _env != null) _env.execWebApp(HelpFile);
		}

		private void button_Click(object sender, EventArgs e)
		{
			end(codeOf((Button)sender));
		}

		private void autoCloseTimer_Tick(object sender, EventArgs e)
		{
			autoCloseTimer.Stop();
			end(MessageConfEventArgs.ConfirmCode.Cancel);
		}

		private void KjMessageBox_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (!_ended) end(MessageConfEventArgs.ConfirmCode.Cancel);
		}

		void end(MessageConfEventArgs.ConfirmCode code)
		{
			if (_ended) return;
			_ended = true;
			autoCloseTimer.Stop();
			MessageConfEventArgs ev = new MessageConfEventArgs(code, null, checkBox1.Checked ? 1 : 0, UserObject);
			Answer = ev.ResultString;
			this.DialogResult = (code == MessageConfEventArgs.ConfirmCode.Cancel) ? DialogResult.Cancel : DialogResult.OK;
			if (OnMessageConfHandler != null)
			{
				try { OnMessageConfHandler(this, ev); } catch { }
			}
			if (!this.IsDisposed && this.Visible) this.Close();
		}

		//////////////////////////////////////////////////////////
		// 呼び出し側フォームのスレッドで表示 (PopupMessage.execBy_DLG と同じ)
		//////////////////////////////////////////////////////////
		public static bool execBy_DLG(Form owner, ColorPack env, string caption, string message, PopupMessage.DispMode mode)
		{
			return execBy_DLG(owner, env, "ok", caption, message, null, null, null, mode, null);
		}
		public static bool execBy_DLG(Form owner, ColorPack env, string buttons, string caption, string message,
			string subCaption, string subText)
		{
			return execBy_DLG(owner, env, buttons, caption, message, subCaption, subText, null, PopupMessage.DispMode.None, null);
		}
		public static bool execBy_DLG(Form owner, ColorPack env, string buttons, string caption, string message,
			string subCaption, string subText, string btnCaption, PopupMessage.DispMode mode)
		{
			return execBy_DLG(owner, env, buttons, caption, message, subCaption, subText, btnCaption, mode, null);
		}
		public static bool execBy_DLG(Form owner, ColorPack env, string buttons, string caption, string message,
			string subCaption, string subText, string btnCaption, PopupMessage.DispMode mode, MessageConfEventHandler hdr)
		{
			try
			{
				object[] args = new object[] { owner, env, buttons, caption, message, subCaption, subText, btnCaption, mode, hdr };
				owner.BeginInvoke(new DLG_execBy(dlg_execBy), args);
				return true;
			}
			catch { }
			return false;
		}
		delegate void DLG_execBy(Form owner, ColorPack env, string buttons, string caption, string message,
			string subCaption, string subText, string btnCaption, PopupMessage.DispMode mode, MessageConfEventHandler hdr);
		static void dlg_execBy(Form owner, ColorPack env, string buttons, string caption, string message,
			string subCaption, string subText, string btnCaption, PopupMessage.DispMode mode, MessageConfEventHandler hdr)
		{
			try
			{
				int x = Math.Max(0, owner.Left), y = Math.Max(0, owner.Top);
				if ((mode & PopupMessage.DispMode.PosOutside) != 0) { x -= 15; y -= 15; }
				if ((mode & PopupMessage.DispMode.PosInside) != 0) { x += 15; y += 15; }
				KjMessageBox f = new KjMessageBox(x, y, env, buttons, caption, message, subCaption, subText, btnCaption);
				if (hdr != null) f.addEv_OnMessageConf(hdr);
				if ((mode & PopupMessage.DispMode.TopLevel) != 0) f.TopLevel = true;
				if ((mode & PopupMessage.DispMode.TopMost) != 0) f.TopMost = true;
				if ((mode & PopupMessage.DispMode.WideHeight) != 0) f.wideHeight();
				if ((mode & PopupMessage.DispMode.Width800) != 0) f.Width = 800;
				else if ((mode & PopupMessage.DispMode.Width700) != 0) f.Width = 700;
				else if ((mode & PopupMessage.DispMode.Width600) != 0) f.Width = 600;
				else if ((mode & PopupMessage.DispMode.Width500) != 0) f.Width = 500;
				if ((mode & PopupMessage.DispMode.Height400) != 0) f.Height = 400;
				if ((mode & PopupMessage.DispMode.Opacity85) != 0) f.Opacity = 0.85;
				if ((mode & PopupMessage.DispMode.asDialog) != 0) f.ShowDialog(owner);
				else f.Show(owner);
			}
			catch { }
		}

		/// <summary>すぐに(モーダルで) OK ボックスを表示します.</summary>
		public static void showNow(Form owner, ColorPack env, string caption, string message)
		{
			int x = (owner != null) ? owner.Left + 10 : -1;
			int y = (owner != null) ? owner.Top + 10 : -1;
			KjMessageBox f = new KjMessageBox(x, y, env, "ok", caption, message);
			f.ShowDialog(owner);
		}
	}
}
