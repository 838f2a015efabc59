using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

using TorveNix;

namespace KjFormClassNs
{
	//////////////////////////////////////////////////////////
	// KjSelectForm ■選択ダイアログ
	//  neta: (表示, 値, 説明) の3つ組を並べた配列. 並べ替えた neta がイベントで戻ります.
	//  OK で SelectOk, Cancel(閉じる) で SelectNg が発生します.
	//////////////////////////////////////////////////////////
	public class KjSelectForm : Form
	{
		public delegate void SelectOkEventHandler(object sender, SelectOkEventArgs e);
		public delegate void SelectNgEventHandler(object sender, SelectNgEventArgs e);
		public delegate bool DLG_noticeCurrentItem(string info);

		event SelectOkEventHandler OnSelectOkHandler;
		event SelectNgEventHandler OnSelectNgHandler;

		public object UserObject;
		public string HelpPage;
		public bool MultiSelect;
		/// <summary>MultiSelect の時、selectedValue を区切る文字列</summary>
		public string Separator = "\t";
		public DLG_noticeCurrentItem noticeCurrentItem;
		public string OnLoadPopupMessage;
		public string SelectionTitle;
		/// <summary>自動で閉じる(Cancel)までの msec. 0 = 閉じない</summary>
		public int autoClose;

		public int FormWidth { get { return this.Width; } set { if (value > 0) this.Width = value; } }
		public int FormHeight { get { return this.Height; } set { if (value > 0) this.Height = value; } }

		ColorPack _env;
		string _locationKey;
		static Hashtable _locations = new Hashtable();
		List<string[]> _rows = new List<string[]>();
		int _userInt = -1;
		string _userStr;
		bool _ended;
		bool _hideValue;

		Label labelTitle;
		ListBox listBox1;
		TextBox textValue;
		Label labelComment;
		Button buttonUp, buttonDown, buttonInfo, buttonOK, buttonCancel;
		ComboBox comboDirect;
		LinkLabel linkHelp;
		Timer autoCloseTimer;

		public KjSelectForm(int x, int y, ColorPack env, string[] neta, int selectedIndex, string title)
			: this(x, y, env, neta, selectedIndex, title, null)
		{
		}

		public KjSelectForm(int x, int y, ColorPack env, string[] neta, int selectedIndex, string title, string locationKey)
		{
			_env = env;
			_locationKey = locationKey;
			InitializeComponent();
			this.Text = title;
			this.StartPosition = FormStartPosition.Manual;
			if (locationKey != null && _locations.ContainsKey(locationKey)) this.Location = (Point)_locations[locationKey];
			else if (x < 0 || y < 0) this.StartPosition = FormStartPosition.CenterScreen;
			else this.Location = new Point(x, y);
			if (env != null)
			{
				this.BackColor = env.Back0;
				this.ForeColor = env.Font0;
				listBox1.BackColor = env.Back0alt;
				listBox1.ForeColor = env.Font0;
			}
			if (neta != null)
			{
				for (int i = 0; i < neta.Length; i += 3)
				{
					string[] r = new string[3];
					for (int k = 0; k < 3; k++) r[k] = (i + k < neta.Length) ? neta[i + k] : null;
					_rows.Add(r);
					listBox1.Items.Add(r[0] ?? "");
				}
			}
			if (selectedIndex >= 0 && selectedIndex < listBox1.Items.Count) listBox1.SelectedIndex = selectedIndex;
		}

		void InitializeComponent()
		{
			this.SuspendLayout();
			labelTitle = new Label();
			labelTitle.AutoSize = false;
			labelTitle.Visible = false;
			labelTitle.SetBounds(8, 6, 380, 18);
			labelTitle.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			listBox1 = new ListBox();
			listBox1.IntegralHeight = false;
			listBox1.SetBounds(8, 8, 240, 200);
			listBox1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			listBox1.SelectedIndexChanged += new EventHandler(listBox1_SelectedIndexChanged);
			listBox1.DoubleClick += new EventHandler(listBox1_DoubleClick);
			textValue = new TextBox();
			textValue.ReadOnly = true;
			textValue.Multiline = true;
			textValue.SetBounds(256, 8, 132, 200);
			textValue.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
			labelComment = new Label();
			labelComment.AutoSize = false;
			labelComment.SetBounds(8, 212, 380, 32);
			labelComment.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			comboDirect = new ComboBox();
			comboDirect.Visible = false;
			comboDirect.SetBounds(8, 246, 380, 22);
			comboDirect.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			buttonUp = new Button(); buttonUp.Text = "▲"; buttonUp.Click += new EventHandler(buttonUp_Click);
			buttonDown = new Button(); buttonDown.Text = "▼"; buttonDown.Click += new EventHandler(buttonDown_Click);
			buttonInfo = new Button(); buttonInfo.Text = "Info"; buttonInfo.Visible = false; buttonInfo.Click += new EventHandler(buttonInfo_Click);
			buttonOK = new Button(); buttonOK.Text = "OK"; buttonOK.Click += new EventHandler(buttonOK_Click);
			buttonCancel = new Button(); buttonCancel.Text = "Cancel"; buttonCancel.Click += new EventHandler(buttonCancel_Click);
			linkHelp = new LinkLabel(); linkHelp.Text = "Help"; linkHelp.AutoSize = true; linkHelp.Visible = false;
			linkHelp.LinkClicked += new LinkLabelLinkClickedEventHandler(linkHelp_LinkClicked);
			foreach (Control c in new Control[] { buttonUp, buttonDown, buttonInfo, buttonOK, buttonCancel, linkHelp }) c.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			linkHelp.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			autoCloseTimer = new Timer();
			autoCloseTimer.Tick += new EventHandler(autoCloseTimer_Tick);
			this.Controls.AddRange(new Control[] { labelTitle, listBox1, textValue, labelComment, comboDirect, buttonUp, buttonDown, buttonInfo, buttonOK, buttonCancel, linkHelp });
			this.AcceptButton = buttonOK;
			this.CancelButton = buttonCancel;
			this.ClientSize = new Size(396, 310);
			this.MinimizeBox = false;
			this.Load += new EventHandler(KjSelectForm_Load);
			this.FormClosing += new FormClosingEventHandler(KjSelectForm_FormClosing);
			this.ResumeLayout(false);
		}

		public void addEv_OnSelectOk(SelectOkEventHandler hdr) { OnSelectOkHandler += hdr; }
		public void remEv_OnSelectOk(SelectOkEventHandler hdr) { OnSelectOkHandler -= hdr; }
		public void addEv_OnSelectNg(SelectNgEventHandler hdr) { OnSelectNgHandler += hdr; }
		public void remEv_OnSelectNg(SelectNgEventHandler hdr) { OnSelectNgHandler -= hdr; }

		/// <summary>SelectOkEventArgs.user_int / user_str に渡す値</summary>
		public void set_userParam(int i, string str)
		{
			_userInt = i;
			_userStr = str;
		}
		/// <summary>右側の値の表示を隠します</summary>
		public void hideDisplay_value()
		{
			_hideValue = true;
		}
		/// <summary>リスト以外の値を直接入力する欄を出します(候補 inpForms)</summary>
		public void enableInputDirect(string[] inpForms)
		{
			comboDirect.Visible = true;
			comboDirect.Items.Clear();
			if (inpForms != null)
			{
				foreach (string s in inpForms) if (s != null) comboDirect.Items.Add(s);
			}
		}

		private void KjSelectForm_Load(object sender, EventArgs e)
		{
			int w = this.ClientSize.Width, h = this.ClientSize.Height;
			int top = 8;
			if (SelectionTitle != null)
			{
				labelTitle.Text = SelectionTitle;
				labelTitle.Visible = true;
				labelTitle.SetBounds(8, 6, w - 16, 18);
				top = 26;
			}
			int bottomArea = comboDirect.Visible ? 104 : 76;
			int listW = _hideValue ? w - 16 : (w - 24) * 2 / 3;
			listBox1.SetBounds(8, top, listW, h - bottomArea - top);
			textValue.Visible = !_hideValue;
			textValue.SetBounds(16 + listW, top, w - 24 - listW, h - bottomArea - top);
			labelComment.SetBounds(8, h - bottomArea + 2, w - 16, 30);
			comboDirect.SetBounds(8, h - 70, w - 16, 22);
			buttonUp.SetBounds(8, h - 34, 32, 26);
			buttonDown.SetBounds(44, h - 34, 32, 26);
			buttonUp.Anchor = buttonDown.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			linkHelp.Location = new Point(84, h - 28);
			linkHelp.Visible = (HelpPage != null);
			buttonInfo.Visible = (noticeCurrentItem != null);
			buttonInfo.SetBounds(w - 236, h - 34, 56, 26);
			buttonOK.SetBounds(w - 176, h - 34, 80, 26);
			buttonCancel.SetBounds(w - 88, h - 34, 80, 26);
			listBox1.SelectionMode = MultiSelect ? SelectionMode.MultiExtended : SelectionMode.One;
			listBox1_SelectedIndexChanged(null, null);
			if (autoClose > 0)
			{
				autoCloseTimer.Interval = autoClose;
				autoCloseTimer.Start();
			}
			if (OnLoadPopupMessage != null)
			{
				try { PopupMessage.execBy_DLG(this, OnLoadPopupMessage, 10, PopupMessage.DispMode.PosInside, _env); } catch { }
			}
		}

		private void listBox1_SelectedIndexChanged(object sender, EventArgs e)
		{
			int i = listBox1.SelectedIndex;
			if (i < 0 || i >= _rows.Count)
			{
				textValue.Text = "";
				labelComment.Text = "";
				return;
			}
			textValue.Text = _rows[i][1] ?? "";
			labelComment.Text = _rows[i][2] ?? "";
		}

		private void listBox1_DoubleClick(object sender, EventArgs e)
		{
			if (listBox1.SelectedIndex >= 0) buttonOK_Click(sender, e);
		}

		void move(int d)
		{
			int i = listBox1.SelectedIndex;
			int j = i + d;
			if (i < 0 || j < 0 || j >= _rows.Count) return;
			string[] r = _rows[i]; _rows[i] = _rows[j]; _rows[j] = r;
			object o = listBox1.Items[i]; listBox1.Items[i] = listBox1.Items[j]; listBox1.Items[j] = o;
			listBox1.ClearSelected();
			listBox1.SelectedIndex = j;
		}
		private void buttonUp_Click(object sender, EventArgs e) { move(-1); }
		private void buttonDown_Click(object sender, EventArgs e) { move(1); }

		private void buttonInfo_Click(object sender, EventArgs e)
		{
			int i = listBox1.SelectedIndex;
			if (noticeCurrentItem == null || i < 0) return;
			try { noticeCurrentItem(_rows[i][1]); } catch { }
		}

		/// <summary>現在の並びの neta</summary>
		string[] currentNeta()
		{
			string[] neta = new string[_rows.Count * 3];
			for (int i = 0; i < _rows.Count; i++)
			{
				neta[i * 3] = _rows[i][0];
				neta[i * 3 + 1] = _rows[i][1];
				neta[i * 3 + 2] = _rows[i][2];
			}
			return neta;
		}

		private void buttonOK_Click(object sender, EventArgs e)
		{
			string listv = null, selecv = null, commentv = null;
			if (comboDirect.Visible && comboDirect.Text.Length > 0)
			{
				listv = selecv = comboDirect.Text;
				commentv = "";
			}
			else if (MultiSelect)
			{
				List<string> lv = new List<string>(), sv = new List<string>(), cv = new List<string>();
				foreach (int i in listBox1.SelectedIndices)
				{
					lv.Add(_rows[i][0]); sv.Add(_rows[i][1]); cv.Add(_rows[i][2]);
				}
				if (sv.Count == 0) return;
				listv = String.Join(Separator, lv.ToArray());
				selecv = String.Join(Separator, sv.ToArray());
				commentv = String.Join(Separator, cv.ToArray());
			}
			else
			{
				int i = listBox1.SelectedIndex;
				if (i < 0) return;
				listv = _rows[i][0]; selecv = _rows[i][1]; commentv = _rows[i][2];
			}
			SelectOkEventArgs ev = new SelectOkEventArgs(listv, selecv, commentv, currentNeta(), Separator, UserObject);
			ev.set_user_values(_userInt, _userStr);
			_ended = true;
			autoCloseTimer.Stop();
			this.DialogResult = DialogResult.OK;
			if (OnSelectOkHandler != null)
			{
				try { OnSelectOkHandler(this, ev); } catch { }
			}
			if (!this.IsDisposed && this.Visible) this.Close();
		}

		void cancel()
		{
			if (_ended) return;
			_ended = true;
			autoCloseTimer.Stop();
			this.DialogResult = DialogResult.Cancel;
			if (OnSelectNgHandler != null)
			{
				try { OnSelectNgHandler(this, new SelectNgEventArgs(currentNeta(), UserObject)); } catch { }
			}
		}

		private void buttonCancel_Click(object sender, EventArgs e)
		{
			cancel();
			if (!this.IsDisposed && this.Visible) this.Close();
		}

		private void autoCloseTimer_Tick(object sender, EventArgs e)
		{
			buttonCancel_Click(sender, e);
		}

		private void KjSelectForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (_locationKey != null) _locations[_locationKey] = this.Location;
			cancel();
		}

		private void linkHelp_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			if (HelpPage != null && _env != null) _env.execWebApp(HelpPage);
		}
	}
}
