using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

using TorveNix;

namespace KjFormClassNs
{
	//////////////////////////////////////////////////////////
	// KjInputForm ■汎用入力ダイアログ
	//  案内ラベル + 入力行(1～3: コンボボックス) + checkBox1 + トラックバー + OK/Cancel.
	//  OK でも Cancel でも InputEnd イベントが発生します(ev.result で判別).
	//////////////////////////////////////////////////////////
	public class KjInputForm : Form
	{
		public const int ob_select1 = 1;
		public const int ob_select2 = 2;
		/// <summary>checkBox1 の relation: チェック時のみ入力2を使用する(16 | 行2)</summary>
		public static int UF_isUseSelect2ForObject = 18;

		[Flags]
		public enum CheckFlags : int
		{
			None = 0,
			Exist = 1, OutPath = 1, F_Exist = 1, File_mustExist = 1, f_FileExists_local = 1, IS_EXISTS_FILE_UIC = 1,
			AllowNull = 2, AllowEmpty = 2, AllowBlank = 2, FILE_OR_BLANK = 2 | 1,
			ExistAllowEmpty = 1 | 2,
			PathExists = 4, ExistDir = 4,
			FileName = 8, Filename = 8, Check_FilenameChecknIf = 8,
			empty_MkdirIfNothing = 16,
			DONT_ALLOW_ANY_BLANK = 32,
			I_mandatory = 64,
			NON_CASE = 128,
			Check_rules_str = 256,
		}

		[Flags]
		public enum SelectorType : int
		{
			Default = 0,
			Editable = 1, Edittable = 1, SET_AND_EDIT = 1, ComboBoxWidePopup = 1,
			Combo = 2,
			NoSelector = 4,
			SPECIFY_INDICES = 8,
			BUTTON_OR_FREE = 16,
			SC_or_LompDesc_only = 32,
			HisAct = 64,
			TwAct = 128,
		}

		public delegate void InputEndEventHandler(object sender, InputEndEventArgs e);
		public delegate bool DLG_trackBarChanged(object trackBar);
		public delegate bool DLG_checkBoxChanged(object checkBox);
		public delegate bool DLG_selectorUserFunc(object selInfo);
		public delegate string DLG_actionOnPaste(string pasted);

		DbgLog _log;
		public DbgLog Log { get { return _log; } set { _log = value; } }
		void log(string str)
		{
			if (_log == null) return;
			_log.wLog("[KjInputForm]" + str);
		}

		// 行ごとの設定 (添字 1～3 を使用, 0 は未使用)
		public string[] P_TrimChars = new string[4];
		public string[] P_TailChars = new string[4];
		public string[] P_AsciiMode = new string[4];
		public string[] P_pasteAtOnce = new string[4];
		public string[] P_BadChars = new string[4];
		public string[] P_PreselectPrefix = new string[4];
		public int[] P_MaxLength = new int[4];
		public int[] P_MinLength = new int[4];
		public int[] P_FilenameCharConv = new int[4];
		public CheckFlags[] P_CheckMode = new CheckFlags[4];
		public StringUtil[] P_OkChecker = new StringUtil[4];

		public int Obligatory;
		public int UserInt0 = -1;
		public int UserInt1 = -1;
		public string UserStr0;
		public string UserStr1;
		public object UserObj;
		public string HelpPage;
		public int HelpPagesIdx;
		public int passwMode;
		public int SelectFocus;
		public string backGroundImage;
		public string MinLabel;
		public string MaxLabel;
		/// <summary>OK 時に各行の値を "name:value" 行で書き出すファイル</summary>
		public string ResultFileMode;
		public string ResultFileMode_prefix;

		public int FormWidth { get { return this.Width; } set { this.Width = value; } }
		public int FormHeight { get { return this.Height; } set { this.Height = value; _formHeight = value; } }
		int _formHeight;

		ColorPack _env;
		string _locationKey;
		static Hashtable _locations = new Hashtable();

		Label labelGuide;
		Label[] labels = new Label[4];
		ComboBox[] combos = new ComboBox[4];
		Button[] browseButtons = new Button[4];
		Button[] userButtons = new Button[4];
		CheckBox checkBox1;
		TrackBar trackBar1;
		Label trackLabel, minLabel, maxLabel;
		PictureBox pictureBox1;
		Label pictureLabel;
		Button buttonOK, buttonCancel;
		LinkLabel linkHelp;
		ToolTip toolTip1;
		Timer autoCloseTimer;

		bool[] _used = new bool[4];
		char[] _browseMode = new char[4];
		string[] _browseDir = new string[4];
		string[] _filter = new string[4];
		int[] _rangeMin = new int[4];
		int[] _rangeMax = new int[4];
		bool[] _rangeSet = new bool[4];
		bool[] _hidden = new bool[4];
		string[] _defaultSel = new string[4];
		StringUtil.cmpMode[] _defaultMode = new StringUtil.cmpMode[4];
		List<string>[] _items = new List<string>[4];
		List<int>[] _itemNums = new List<int>[4];	// 各項目の StringUtil 上の番号 (get_selectNindex が返す)
		List<string>[] _itemsHidden = new List<string>[4];
		DLG_selectorUserFunc[] _userFunc = new DLG_selectorUserFunc[4];
		DLG_actionOnPaste[] _onPaste = new DLG_actionOnPaste[4];
		DLG_checkBoxChanged _checkChanged;
		DLG_trackBarChanged _trackChanged;
		int _checkRelation;
		bool _useCheck, _useTrack, _usePicture;
		int _autoCloseMsec;
		bool _ended;
		bool _applying;
		List<string[]> _actions = new List<string[]>();
		List<string[]> _obligExceptions = new List<string[]>();
		List<string> _helpCandidates = new List<string>();

		event InputEndEventHandler OnInputEndHandler;

		public KjInputForm(int x, int y, string message, string caption, ColorPack env)
			: this(x, y, message, caption, env, null)
		{
		}

		public KjInputForm(int x, int y, string message, string caption, ColorPack env, string locationKey)
		{
			_env = env;
			_locationKey = locationKey;
			InitializeComponent();
			this.Text = caption;
			this.labelGuide.Text = message;
			this.StartPosition = FormStartPosition.Manual;
			if (locationKey != null && _locations.ContainsKey(locationKey))
			{
				this.Location = (Point)_locations[locationKey];
			}
			else if (x < 0 || y < 0)
			{
				this.StartPosition = FormStartPosition.CenterScreen;
			}
			else
			{
				this.Location = new Point(x, y);
			}
			if (env != null)
			{
				this.BackColor = env.Back0;
				this.ForeColor = env.Font0;
			}
		}

		void InitializeComponent()
		{
			this.SuspendLayout();
			toolTip1 = new ToolTip();
			labelGuide = new Label();
			labelGuide.AutoSize = false;
			labelGuide.Location = new Point(12, 8);
			labelGuide.Size = new Size(456, 36);
			this.Controls.Add(labelGuide);
			for (int i = 1; i <= 3; i++)
			{
				int idx = i;
				labels[i] = new Label();
				labels[i].AutoSize = false;
				labels[i].Visible = false;
				combos[i] = new ComboBox();
				combos[i].Visible = false;
				combos[i].DropDownStyle = ComboBoxStyle.DropDown;
				combos[i].TextChanged += delegate (object s, EventArgs e) { onRowChanged(idx); };
				combos[i].SelectedIndexChanged += delegate (object s, EventArgs e) { onRowChanged(idx); };
				combos[i].KeyDown += delegate (object s, KeyEventArgs e) { onRowKeyDown(idx, e); };
				browseButtons[i] = new Button();
				browseButtons[i].Text = "...";
				browseButtons[i].Visible = false;
				browseButtons[i].Click += delegate (object s, EventArgs e) { browse(idx); };
				userButtons[i] = new Button();
				userButtons[i].Visible = false;
				userButtons[i].Click += delegate (object s, EventArgs e) { callUserFunc(idx); };
				this.Controls.Add(labels[i]);
				this.Controls.Add(combos[i]);
				this.Controls.Add(browseButtons[i]);
				this.Controls.Add(userButtons[i]);
				_items[i] = new List<string>();
				_itemNums[i] = new List<int>();
				_itemsHidden[i] = new List<string>();
				_rangeMin[i] = int.MinValue;
				_rangeMax[i] = int.MaxValue;
			}
			checkBox1 = new CheckBox();
			checkBox1.Visible = false;
			checkBox1.AutoSize = true;
			checkBox1.CheckedChanged += new EventHandler(checkBox1_CheckedChanged);
			trackBar1 = new TrackBar();
			trackBar1.Visible = false;
			trackBar1.ValueChanged += new EventHandler(trackBar1_ValueChanged);
			trackLabel = new Label(); trackLabel.Visible = false; trackLabel.AutoSize = false;
			minLabel = new Label(); minLabel.Visible = false; minLabel.AutoSize = true;
			maxLabel = new Label(); maxLabel.Visible = false; maxLabel.AutoSize = true;
			pictureBox1 = new PictureBox();
			pictureBox1.Visible = false;
			pictureBox1.SizeMode = PictureBoxSizeMode.Zoom;
			pictureLabel = new Label(); pictureLabel.Visible = false; pictureLabel.AutoSize = false;
			buttonOK = new Button();
			buttonOK.Text = "OK";
			buttonOK.Click += new EventHandler(buttonOK_Click);
			buttonCancel = new Button();
			buttonCancel.Text = "Cancel";
			buttonCancel.Click += new EventHandler(buttonCancel_Click);
			linkHelp = new LinkLabel();
			linkHelp.Text = "Help";
			linkHelp.AutoSize = true;
			linkHelp.Visible = false;
			linkHelp.LinkClicked += new LinkLabelLinkClickedEventHandler(linkHelp_LinkClicked);
			autoCloseTimer = new Timer();
			autoCloseTimer.Tick += new EventHandler(autoCloseTimer_Tick);
			this.Controls.AddRange(new Control[] { checkBox1, trackBar1, trackLabel, minLabel, maxLabel, pictureBox1, pictureLabel, buttonOK, buttonCancel, linkHelp });
			this.AcceptButton = buttonOK;
			this.CancelButton = buttonCancel;
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.ClientSize = new Size(480, 200);
			this.Load += new EventHandler(KjInputForm_Load);
			this.FormClosing += new FormClosingEventHandler(KjInputForm_FormClosing);
			this.ResumeLayout(false);
		}

		//////////////////////////////////////////////////////////
		// 行の設定
		//////////////////////////////////////////////////////////
		public void set_selectList(int idx, ref StringUtil items, string label)
		{
			set_selectList(idx, ref items, label, false);
		}
		/// <summary>selectOnly: true = リストからの選択のみ(入力不可)</summary>
		public void set_selectList(int idx, ref StringUtil items, string label, bool selectOnly)
		{
			if (idx < 1 || idx > 3) return;
			_used[idx] = true;
			labels[idx].Text = label;
			_items[idx].Clear();
			_itemNums[idx].Clear();
			combos[idx].Items.Clear();
			int sel = 0;	// the entry marked "$$SELECTED:" (the mark taken off) is preselected
			if (items != null)
			{
				foreach (string s0 in toList(items, _itemNums[idx]))
				{
					string s = s0;
					if (s != null && s.StartsWith("$$SELECTED:", StringComparison.Ordinal)) { s = s.Substring(11); sel = _items[idx].Count; }
					_items[idx].Add(s);
					combos[idx].Items.Add(s ?? "");
				}
			}
			combos[idx].DropDownStyle = selectOnly ? ComboBoxStyle.DropDownList : ComboBoxStyle.DropDown;
			if (combos[idx].Items.Count > 0) combos[idx].SelectedIndex = sel;
		}
		public void set_selectList(int idx, ref StringUtil items, string label, SelectorType type)
		{
			set_selectList(idx, ref items, label, false);
			if ((type & SelectorType.NoSelector) != 0) combos[idx].DropDownStyle = ComboBoxStyle.Simple;
		}
		public void set_selectList(int idx, ref StringUtil items, string label, SelectorType type, int maxLen)
		{
			set_selectList(idx, ref items, label, type);
			if (idx >= 1 && idx <= 3 && maxLen > 0) P_MaxLength[idx] = maxLen;
		}

		/// <summary>mode: 'f' ファイル, 'd' フォルダ</summary>
		public void set_browseMode(int idx, char mode, string initDir)
		{
			if (idx < 1 || idx > 3) return;
			_used[idx] = true;
			_browseMode[idx] = mode;
			_browseDir[idx] = initDir;
		}
		/// <summary>exts: "pfx,p12" / "*" / "?followers *.txt"</summary>
		public void set_fileFilter(int idx, string desc, string exts)
		{
			if (idx < 1 || idx > 3 || exts == null) return;
			StringBuilder sb = new StringBuilder();
			foreach (string e0 in exts.Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string e = e0.Trim();
				if (sb.Length > 0) sb.Append(';');
				if (e == "*") sb.Append("*.*");
				else if (e.IndexOf('*') >= 0 || e.IndexOf('?') >= 0) sb.Append(e);
				else sb.Append("*." + e);
			}
			string f = desc + "|" + sb.ToString();
			_filter[idx] = (_filter[idx] == null) ? f : _filter[idx] + "|" + f;
		}
		public void set_ImeMode(int idx, ImeMode mode)
		{
			if (idx < 1 || idx > 3) return;
			combos[idx].ImeMode = mode;
		}
		public void set_intRange(int idx, int min, int max)
		{
			if (idx < 1 || idx > 3) return;
			_rangeSet[idx] = true;
			_rangeMin[idx] = min;
			_rangeMax[idx] = max;
		}
		public void set_toolTip_label(int idx, string tip)
		{
			if (idx < 1 || idx > 3) return;
			toolTip1.SetToolTip(labels[idx], tip);
			toolTip1.SetToolTip(combos[idx], tip);
		}
		public void set_selectDefault(int idx, string value)
		{
			set_selectDefault(idx, value, StringUtil.cmpMode.startsWith);
		}
		public void set_selectDefault(int idx, string value, StringUtil.cmpMode mode)
		{
			if (idx < 1 || idx > 3) return;
			_defaultSel[idx] = value;
			_defaultMode[idx] = mode;
		}
		public void set_userFunc(int idx, string buttonText, DLG_selectorUserFunc func)
		{
			if (idx < 1 || idx > 3) return;
			_userFunc[idx] = func;
			userButtons[idx].Text = buttonText;
		}
		public void set_actionOnPate(int idx, DLG_actionOnPaste func)
		{
			if (idx < 1 || idx > 3) return;
			_onPaste[idx] = func;
		}

		/// <summary>
		/// 行 srcIdx (0 = checkBox1) の値が変わった時の動作を登録します.
		///  match: "^s:" 前方一致, "^i:" 前方一致(大小無視), "^i!" 前方不一致, " i:" 一致(大小無視),
		///         "<n:" 数値が keyword 未満, "ALL" 常に. ':' の後の数字は比較する行.
		///  action: vis:on / vis:off (@N:^prefix で行Nの項目), msg:ラベル, sel:cBox=true|false,
		///          str1:$STR$ テンプレート, btw1:() @$STR$ 括弧内を取り出して使う. 末尾 '/' はその対象の評価終了.
		/// </summary>
		public void add_onChageAction(int srcIdx, string match, string keyword, int targetIdx, string action)
		{
			_actions.Add(new string[] { srcIdx.ToString(), match, keyword, targetIdx.ToString(), action });
		}
		/// <summary>行 condIdx の値が cond に合う時、行 idx は必須から外れます.</summary>
		public void add_obligatoryException(int idx, int condIdx, string cond)
		{
			_obligExceptions.Add(new string[] { idx.ToString(), condIdx.ToString(), cond });
		}

		public void set_checkBox1(string label)
		{
			set_checkBox1(label, false, 0, null);
		}
		public void set_checkBox1(string label, bool check)
		{
			set_checkBox1(label, check, 0, null);
		}
		public void set_checkBox1(string label, bool check, int relation)
		{
			set_checkBox1(label, check, relation, null);
		}
		/// <summary>
		/// relation: 16 = 下位ビット(1,2,4)の行をチェック時のみ使用, 32 = チェック時は必須チェックをしない.
		/// </summary>
		public void set_checkBox1(string label, bool check, int relation, DLG_checkBoxChanged cb)
		{
			_useCheck = true;
			checkBox1.Text = label;
			checkBox1.Checked = check;
			_checkRelation = relation;
			_checkChanged = cb;
		}
		public void useTrackBar(int min, int max, int tick, string label, int value, DLG_trackBarChanged cb)
		{
			_useTrack = true;
			trackBar1.Minimum = min;
			trackBar1.Maximum = max;
			trackBar1.TickFrequency = tick;
			trackBar1.Value = Math.Max(min, Math.Min(max, value));
			trackLabel.Text = label;
			_trackChanged = cb;
		}
		public void usePictrebox(string img, string msg)
		{
			try
			{
				pictureBox1.Image = Image.FromFile(img);
				_usePicture = true;
				pictureLabel.Text = msg;
			}
			catch (Exception ex) { log(" usePictrebox " + ex.Message); }
		}
		public void set_autoClose(int msec)
		{
			_autoCloseMsec = msec;
		}
		/// <summary>"<行 HelpPagesIdx の値の前方部分><ヘルプページのパス>"</summary>
		public void HelpPagesCandidate(string prefixAndPath)
		{
			if (prefixAndPath != null) _helpCandidates.Add(prefixAndPath);
		}

		public event InputEndEventHandler OnInputEnd
		{
			add { OnInputEndHandler += value; }
			remove { OnInputEndHandler -= value; }
		}
		public void addEv_OnInputEnd(InputEndEventHandler hdr)
		{
			OnInputEndHandler += hdr;
		}
		public void remEv_OnInputEnd(InputEndEventHandler hdr)
		{
			OnInputEndHandler -= hdr;
		}

		//////////////////////////////////////////////////////////
		// 表示
		//////////////////////////////////////////////////////////
		private void KjInputForm_Load(object sender, EventArgs e)
		{
			int w = this.ClientSize.Width;
			int y = labelGuide.Bottom + 4;
			if (_usePicture)
			{
				pictureBox1.SetBounds(12, y, 96, 96);
				pictureBox1.Visible = true;
				pictureLabel.SetBounds(116, y, w - 128, 96);
				pictureLabel.Visible = true;
				y += 100;
			}
			for (int i = 1; i <= 3; i++)
			{
				if (!_used[i]) continue;
				labels[i].SetBounds(12, y, w - 24, 16);
				y += 18;
				int right = w - 12;
				if (_userFunc[i] != null)
				{
					userButtons[i].SetBounds(right - 56, y, 56, 22);
					right -= 60;
				}
				if (_browseMode[i] != '\0' && _browseMode[i] != ' ')
				{
					browseButtons[i].SetBounds(right - 32, y, 32, 22);
					right -= 36;
				}
				combos[i].SetBounds(12, y, right - 12, 22);
				y += 28;
				if (passwMode == i)
				{
					combos[i].DropDownStyle = ComboBoxStyle.Simple;
					combos[i].Height = 22;
					setPasswordChar(combos[i]);
				}
				if (P_MaxLength[i] > 0 && combos[i].DropDownStyle != ComboBoxStyle.DropDownList) combos[i].MaxLength = P_MaxLength[i];
				preselect(i);
			}
			if (_useCheck)
			{
				checkBox1.Location = new Point(12, y);
				y += 26;
			}
			if (_useTrack)
			{
				trackLabel.SetBounds(12, y, w - 24, 16);
				y += 18;
				trackBar1.SetBounds(12, y, w - 24, 32);
				y += 34;
				minLabel.Text = MinLabel ?? trackBar1.Minimum.ToString();
				maxLabel.Text = MaxLabel ?? trackBar1.Maximum.ToString();
				minLabel.Location = new Point(12, y);
				maxLabel.Location = new Point(w - 12 - maxLabel.PreferredWidth, y);
				y += 18;
			}
			buttonOK.SetBounds(w - 180, y + 6, 80, 26);
			buttonCancel.SetBounds(w - 92, y + 6, 80, 26);
			linkHelp.Location = new Point(12, y + 12);
			this.ClientSize = new Size(w, y + 40);
			if (this.Height < _formHeight) this.Height = _formHeight;

			for (int i = 1; i <= 3; i++)
			{
				labels[i].Visible = _used[i];
				combos[i].Visible = _used[i];
				browseButtons[i].Visible = _used[i] && _browseMode[i] != '\0' && _browseMode[i] != ' ';
				userButtons[i].Visible = _used[i] && _userFunc[i] != null;
			}
			checkBox1.Visible = _useCheck;
			trackBar1.Visible = trackLabel.Visible = minLabel.Visible = maxLabel.Visible = _useTrack;
			linkHelp.Visible = (HelpPage != null || _helpCandidates.Count > 0);
			if (backGroundImage != null)
			{
				try { this.BackgroundImage = Image.FromFile(backGroundImage); } catch { }
			}
			for (int i = 0; i <= 3; i++) applyActions(i);
			applyCheckRelation();
			if (SelectFocus >= 1 && SelectFocus <= 3 && _used[SelectFocus]) this.ActiveControl = combos[SelectFocus];
			if (_autoCloseMsec > 0)
			{
				autoCloseTimer.Interval = _autoCloseMsec;
				autoCloseTimer.Start();
			}
		}

		static void setPasswordChar(ComboBox cb)
		{
			// ComboBox has no PasswordChar; a TextBox laid over it takes the input instead.
			TextBox tb = new TextBox();
			tb.PasswordChar = '*';
			tb.Bounds = cb.Bounds;
			tb.Text = cb.Text;
			tb.TextChanged += delegate (object s, EventArgs e) { cb.Text = tb.Text; };
			cb.Parent.Controls.Add(tb);
			tb.BringToFront();
			cb.Tag = tb;
			cb.VisibleChanged += delegate (object s, EventArgs e) { tb.Visible = cb.Visible; };
		}

		void preselect(int i)
		{
			string pre = P_PreselectPrefix[i] ?? _defaultSel[i];
			if (pre == null) return;
			StringUtil.cmpMode mode = (P_PreselectPrefix[i] != null) ? StringUtil.cmpMode.startsWith : _defaultMode[i];
			bool igC = ((int)mode & 256) != 0;
			int baseMode = (int)mode & 0xFF;
			StringComparison sc = igC ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
			for (int k = 0; k < combos[i].Items.Count; k++)
			{
				string s = combos[i].Items[k].ToString();
				bool hit;
				if (baseMode == (int)StringUtil.cmpMode.equals) hit = s.Equals(pre, sc);
				else if (baseMode == (int)StringUtil.cmpMode.endsWith) hit = s.EndsWith(pre, sc);
				else if (baseMode == (int)StringUtil.cmpMode.include) hit = s.IndexOf(pre, sc) >= 0;
				else hit = s.StartsWith(pre, sc);
				if (hit)
				{
					combos[i].SelectedIndex = k;
					return;
				}
			}
		}

		//////////////////////////////////////////////////////////
		// 変更時の動作
		//////////////////////////////////////////////////////////
		string rowValue(int i)
		{
			if (i == 0) return checkBox1.Checked ? "true" : "false";
			return combos[i].Text;
		}

		void onRowChanged(int idx)
		{
			if (_applying) return;
			string sep = P_pasteAtOnce[idx];
			if (!String.IsNullOrEmpty(sep) && combos[idx].Text.Contains(sep))
			{
				string[] parts = combos[idx].Text.Split(new string[] { sep }, StringSplitOptions.None);
				_applying = true;
				for (int k = 0; k < parts.Length && idx + k <= 3; k++)
				{
					if (_used[idx + k]) combos[idx + k].Text = parts[k];
				}
				_applying = false;
			}
			applyActions(idx);
		}

		void onRowKeyDown(int idx, KeyEventArgs e)
		{
			if (_onPaste[idx] == null) return;
			if (!(e.Control && e.KeyCode == Keys.V)) return;
			try
			{
				string s = Clipboard.GetText();
				string r = _onPaste[idx](s);
				if (r != null)
				{
					combos[idx].Text = r;
					e.Handled = true;
					e.SuppressKeyPress = true;
				}
			}
			catch (Exception ex) { log(" onPaste " + ex.Message); }
		}

		static bool isMatch(string match, string keyword, string value)
		{
			if (match == null) return false;
			if (match.StartsWith("ALL", StringComparison.Ordinal)) return true;
			if (value == null) value = "";
			if (keyword == null) keyword = "";
			if (match.StartsWith("^s", StringComparison.Ordinal)) return value.StartsWith(keyword, StringComparison.Ordinal);
			if (match.StartsWith("^i!", StringComparison.Ordinal)) return !value.StartsWith(keyword, StringComparison.OrdinalIgnoreCase);
			if (match.StartsWith("^i", StringComparison.Ordinal)) return value.StartsWith(keyword, StringComparison.OrdinalIgnoreCase);
			if (match.StartsWith(" i", StringComparison.Ordinal)) return value.Equals(keyword, StringComparison.OrdinalIgnoreCase);
			if (match.StartsWith(" s", StringComparison.Ordinal)) return value.Equals(keyword, StringComparison.Ordinal);
			if (match.StartsWith("<n", StringComparison.Ordinal))
			{
				int v, k;
				return int.TryParse(value.Trim(), out v) && int.TryParse(keyword.Trim(), out k) && v < k;
			}
			return false;
		}

		/// <summary>"^s:2" → 2 (比較する行), "^s:" → -1</summary>
		static int matchRow(string match)
		{
			int p = match.IndexOf(':');
			int r;
			if (p >= 0 && p + 1 < match.Length && int.TryParse(match.Substring(p + 1), out r)) return r;
			return -1;
		}

		void applyActions(int srcIdx)
		{
			if (_actions.Count == 0) return;
			bool[] done = new bool[4];
			_applying = true;
			try
			{
				foreach (string[] a in _actions)
				{
					if (int.Parse(a[0]) != srcIdx) continue;
					int target = int.Parse(a[3]);
					if (target < 0 || target > 3 || done[target]) continue;
					int cmpRow = matchRow(a[1]);
					string value = rowValue((cmpRow >= 0 && cmpRow <= 3) ? cmpRow : srcIdx);
					if (!isMatch(a[1], a[2], value)) continue;
					string action = a[4] ?? "";
					if (action.EndsWith("/"))
					{
						done[target] = true;
						action = action.Substring(0, action.Length - 1);
					}
					doAction(target, action, value);
				}
			}
			finally
			{
				_applying = false;
			}
		}

		void doAction(int target, string action, string value)
		{
			if (action.StartsWith("vis:", StringComparison.Ordinal))
			{
				string rest = action.Substring(4);
				bool on = rest.StartsWith("on", StringComparison.Ordinal);
				int at = rest.IndexOf('@');
				if (at >= 0)
				{
					// vis:off@2:^prefix → 行2のリストから該当項目を隠す/戻す
					string spec = rest.Substring(at + 1);
					int c = spec.IndexOf(':');
					int row;
					if (c < 0 || !int.TryParse(spec.Substring(0, c), out row) || row < 1 || row > 3) return;
					string pfx = spec.Substring(c + 1);
					if (pfx.StartsWith("^")) pfx = pfx.Substring(1);
					showListItems(row, pfx, on);
					return;
				}
				if (target == 0) checkBox1.Visible = _useCheck && on;
				else
				{
					_hidden[target] = !on;
					if (_used[target] && this.Visible)
					{
						labels[target].Visible = on;
						combos[target].Visible = on;
						browseButtons[target].Visible = on && _browseMode[target] != '\0' && _browseMode[target] != ' ';
						userButtons[target].Visible = on && _userFunc[target] != null;
					}
				}
			}
			else if (action.StartsWith("msg:", StringComparison.Ordinal))
			{
				if (target == 0) checkBox1.Text = action.Substring(4);
				else labels[target].Text = action.Substring(4);
			}
			else if (action.StartsWith("sel:cBox=", StringComparison.Ordinal))
			{
				checkBox1.Checked = action.Substring(9).Equals("true", StringComparison.OrdinalIgnoreCase);
			}
			else if (action.StartsWith("str1:", StringComparison.Ordinal))
			{
				if (target >= 1) combos[target].Text = action.Substring(5).Replace("$STR$", value);
			}
			else if (action.StartsWith("btw1:", StringComparison.Ordinal))
			{
				// btw1:()@$STR$ → 値の '(' と ')' の間を $STR$ に入れる
				string spec = action.Substring(5);
				int at = spec.IndexOf('@');
				if (at < 2 || target < 1) return;
				int s = value.IndexOf(spec[0]);
				int e = (s >= 0) ? value.IndexOf(spec[1], s + 1) : -1;
				if (s < 0 || e < 0) return;
				combos[target].Text = spec.Substring(at + 1).Replace("$STR$", value.Substring(s + 1, e - s - 1));
			}
		}

		void showListItems(int row, string prefix, bool on)
		{
			ComboBox cb = combos[row];
			if (on)
			{
				for (int k = _itemsHidden[row].Count - 1; k >= 0; k--)
				{
					string s = _itemsHidden[row][k];
					if (!s.StartsWith(prefix, StringComparison.Ordinal)) continue;
					_itemsHidden[row].RemoveAt(k);
					cb.Items.Insert(Math.Min(Math.Max(0, _items[row].IndexOf(s)), cb.Items.Count), s);
				}
			}
			else
			{
				for (int k = cb.Items.Count - 1; k >= 0; k--)
				{
					string s = cb.Items[k].ToString();
					if (!s.StartsWith(prefix, StringComparison.Ordinal)) continue;
					_itemsHidden[row].Add(s);
					cb.Items.RemoveAt(k);
				}
			}
		}

		void applyCheckRelation()
		{
			if ((_checkRelation & 16) == 0) return;
			for (int i = 1; i <= 3; i++)
			{
				if ((_checkRelation & (1 << (i - 1))) != 0) combos[i].Enabled = checkBox1.Checked;
			}
		}

		private void checkBox1_CheckedChanged(object sender, EventArgs e)
		{
			applyCheckRelation();
			if (_checkChanged != null)
			{
				try { _checkChanged(checkBox1); } catch (Exception ex) { log(" checkBox " + ex.Message); }
			}
			if (!_applying) applyActions(0);
		}

		private void trackBar1_ValueChanged(object sender, EventArgs e)
		{
			if (_trackChanged == null) return;
			try { _trackChanged(trackBar1); } catch (Exception ex) { log(" trackBar " + ex.Message); }
		}

		void browse(int idx)
		{
			try
			{
				if (_browseMode[idx] == 'd')
				{
					FolderBrowserDialog fb = new FolderBrowserDialog();
					fb.SelectedPath = dirOf(idx);
					if (fb.ShowDialog(this) == DialogResult.OK) combos[idx].Text = fb.SelectedPath;
					return;
				}
				FileDialog fd;
				if ((P_CheckMode[idx] & CheckFlags.Exist) != 0 && (P_CheckMode[idx] & CheckFlags.FileName) == 0) fd = new SaveFileDialog();
				else fd = new OpenFileDialog();
				fd.InitialDirectory = dirOf(idx);
				fd.Filter = _filter[idx] ?? "All Files|*.*";
				if (fd.ShowDialog(this) == DialogResult.OK) combos[idx].Text = fd.FileName;
			}
			catch (Exception ex) { log(" browse " + ex.Message); }
		}

		string dirOf(int idx)
		{
			string s = combos[idx].Text;
			try
			{
				if (!String.IsNullOrEmpty(s) && Directory.Exists(s)) return s;
				if (!String.IsNullOrEmpty(s) && Directory.Exists(Path.GetDirectoryName(s))) return Path.GetDirectoryName(s);
			}
			catch { }
			return _browseDir[idx] ?? "";
		}

		void callUserFunc(int idx)
		{
			if (_userFunc[idx] == null) return;
			try { _userFunc[idx](makeArgs(true)); } catch (Exception ex) { log(" userFunc " + ex.Message); }
		}

		//////////////////////////////////////////////////////////
		// 終了
		//////////////////////////////////////////////////////////
		string cleaned(int i)
		{
			string s = combos[i].Text ?? "";
			if (!String.IsNullOrEmpty(P_TrimChars[i])) s = s.Trim(P_TrimChars[i].ToCharArray());
			if (!String.IsNullOrEmpty(P_TailChars[i]) && s.IndexOfAny(P_TailChars[i].ToCharArray()) >= 0) s = s.Substring(0, s.IndexOfAny(P_TailChars[i].ToCharArray()));	// "300  (5分)" -> "300"
			if (P_FilenameCharConv[i] != 0) s = KjString.FilenameCharsConvert(s, P_FilenameCharConv[i]);
			return s;
		}

		bool isObligatory(int i)
		{
			if ((Obligatory & (1 << (i - 1))) == 0) return false;
			if ((_checkRelation & 32) != 0 && checkBox1.Checked) return false;
			if ((_checkRelation & 16) != 0 && (_checkRelation & (1 << (i - 1))) != 0 && !checkBox1.Checked) return false;
			if (_hidden[i]) return false;
			foreach (string[] ex in _obligExceptions)
			{
				if (int.Parse(ex[0]) != i) continue;
				int c = int.Parse(ex[1]);
				string cond = ex[2];
				int p = cond.IndexOf(':');
				if (p >= 0 && isMatch(cond.Substring(0, p), cond.Substring(p + 1), rowValue(c))) return false;
			}
			return true;
		}

		/// <summary>値の検査. 問題があればメッセージ、なければ null.</summary>
		string check(int i, string v)
		{
			string name = labels[i].Text;
			bool empty = (v.Length == 0);
			if (empty)
			{
				if (isObligatory(i) && (P_CheckMode[i] & CheckFlags.AllowNull) == 0) return name + ": 入力してください (required)";
				return null;
			}
			if ((P_CheckMode[i] & CheckFlags.DONT_ALLOW_ANY_BLANK) != 0 && v.IndexOfAny(new char[] { ' ', '\t', '　' }) >= 0)
				return name + ": 空白は使えません (no blanks)";
			if (P_MinLength[i] > 0 && v.Length < P_MinLength[i]) return name + ": " + P_MinLength[i] + "文字以上 (too short)";
			if (P_MaxLength[i] > 0 && v.Length > P_MaxLength[i]) return name + ": " + P_MaxLength[i] + "文字まで (too long)";
			if (_rangeSet[i])
			{
				int n;
				if (!int.TryParse(v, out n) || n < _rangeMin[i] || n > _rangeMax[i])
					return name + ": " + _rangeMin[i] + "～" + _rangeMax[i];
			}
			if (P_AsciiMode[i] != null)
			{
				foreach (char c in v)
				{
					if ((c < 0x20 || c > 0x7E) && P_AsciiMode[i].IndexOf(c) < 0) return name + ": ASCII only";
				}
			}
			if (!String.IsNullOrEmpty(P_BadChars[i]) && v.IndexOfAny(P_BadChars[i].ToCharArray()) >= 0)
				return name + ": " + P_BadChars[i] + " は使えません";
			CheckFlags cf = P_CheckMode[i];
			if ((cf & CheckFlags.FileName) != 0 && v.IndexOfAny(new char[] { '\\', '/', ':', '*', '?', '"', '<', '>', '|' }) >= 0)
				return name + ": ファイル名に使えない文字 (bad file name)";
			if ((cf & CheckFlags.PathExists) != 0 && !Directory.Exists(v))
			{
				if ((cf & CheckFlags.empty_MkdirIfNothing) != 0)
				{
					try { Directory.CreateDirectory(v); } catch { return name + ": " + v + " を作れません"; }
				}
				else return name + ": フォルダがありません (no such folder)";
			}
			if ((cf & CheckFlags.Exist) != 0 && (cf & CheckFlags.FileName) == 0 && !File.Exists(v) && !Directory.Exists(v))
				return name + ": ファイルがありません (no such file)";
			if (P_OkChecker[i] != null && P_OkChecker[i].Length > 0)
			{
				bool ok = false;
				foreach (string rule in toList(P_OkChecker[i]))
				{
					if (rule == null) continue;
					int p = rule.IndexOf(':');
					if (p > 0 && p <= 3 && isMatch(rule.Substring(0, p), rule.Substring(p + 1), v)) { ok = true; break; }
					if (p < 0 || p > 3)
					{
						try { if (Regex.IsMatch(v, rule)) { ok = true; break; } } catch { }
					}
				}
				if (!ok) return name + ": 入力が条件に合いません";
			}
			return null;
		}

		InputEndEventArgs makeArgs(bool ok)
		{
			string[] v = new string[4];
			for (int i = 1; i <= 3; i++) v[i] = _used[i] ? cleaned(i) : null;
			InputEndEventArgs ev = new InputEndEventArgs(ok, v[1], v[2], v[3]);
			ev.set_user_values0(UserInt0, UserStr0);
			ev.set_user_values1(UserInt1, UserStr1);
			ev.set_user_values(UserObj);
			ev.check1 = _useCheck ? (checkBox1.Checked ? 1 : 0) : -1;
			if (_useTrack)
			{
				ev.trackBarValue = trackBar1.Value;
				ev.trackBarMaxim = trackBar1.Maximum;
			}
			if (_used[1]) ev.set_select1index(indexOf(1, v[1]));
			if (_used[2]) ev.set_select2index(indexOf(2, v[2]));
			if (_used[3]) ev.set_select3index(indexOf(3, v[3]));
			return ev;
		}

		int indexOf(int i, string v)
		{
			int k = combos[i].SelectedIndex >= 0 && combos[i].Text == combos[i].Items[combos[i].SelectedIndex].ToString()
				? _items[i].IndexOf(combos[i].Text) : _items[i].IndexOf(v);
			return k < 0 ? -1 : _itemNums[i][k];
		}

		/// <summary>OK ボタン. 検査に通らなければ閉じません.</summary>
		private void buttonOK_Click(object sender, EventArgs e)
		{
			autoCloseTimer.Stop();
			for (int i = 1; i <= 3; i++)
			{
				if (!_used[i] || _hidden[i] || !combos[i].Enabled) continue;
				string msg = check(i, cleaned(i));
				if (msg != null)
				{
					showError(msg);
					if (combos[i].Visible) combos[i].Focus();
					return;
				}
			}
			InputEndEventArgs ev = makeArgs(true);
			if (!writeResultFile(ev)) return;
			// ended first: Mono closes a modal form as soon as DialogResult is set, and its
			// FormClosing would end the dialog as cancelled
			endDialog(ev);
			this.DialogResult = DialogResult.OK;
		}

		/// <summary>検査の結果を案内ラベルに出します(ダイアログは開いたまま).</summary>
		void showError(string msg)
		{
			labelGuide.Text = msg;
			labelGuide.ForeColor = Color.Red;
		}

		private void buttonCancel_Click(object sender, EventArgs e)
		{
			autoCloseTimer.Stop();
			this.DialogResult = DialogResult.Cancel;
			endDialog(makeArgs(false));
		}

		private void autoCloseTimer_Tick(object sender, EventArgs e)
		{
			autoCloseTimer.Stop();
			buttonCancel_Click(sender, e);
		}

		private void KjInputForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (_locationKey != null) _locations[_locationKey] = this.Location;
			if (!_ended) endDialog(makeArgs(false));
		}

		void endDialog(InputEndEventArgs ev)
		{
			if (_ended) return;
			_ended = true;
			if (OnInputEndHandler != null)
			{
				try { OnInputEndHandler(this, ev); }
				catch (Exception ex) { log(" InputEnd " + ex.ToString()); }
			}
			if (!this.IsDisposed && this.Visible) this.Close();
		}

		/// <summary>ResultFileMode: OK 時に "name:value" 行を書く (name = prefix + inpN / check1 / trackBar).</summary>
		bool writeResultFile(InputEndEventArgs ev)
		{
			if (String.IsNullOrEmpty(ResultFileMode)) return true;
			try
			{
				string pfx = ResultFileMode_prefix ?? "";
				StringBuilder sb = new StringBuilder();
				if (_used[1]) sb.Append(pfx + "inp1:" + ev.Select1 + "\r\n");
				if (_used[2]) sb.Append(pfx + "inp2:" + ev.Select2 + "\r\n");
				if (_used[3]) sb.Append(pfx + "inp3:" + ev.Select3 + "\r\n");
				if (_useCheck) sb.Append(pfx + "cBox:" + (checkBox1.Checked ? "true" : "false") + "\r\n");
				if (_useTrack) sb.Append(pfx + "trackBar:" + trackBar1.Value + "\r\n");
				File.WriteAllText(ResultFileMode, sb.ToString(), Encoding.UTF8);
				return true;
			}
			catch (Exception ex)
			{
				log(" ResultFileMode " + ex.Message);
				showError(ex.Message);
			}
			return false;
		}

		private void linkHelp_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			string page = HelpPage;
			if (HelpPagesIdx >= 1 && HelpPagesIdx <= 3)
			{
				string v = rowValue(HelpPagesIdx);
				foreach (string c in _helpCandidates)
				{
					// 候補は "<値の前方部分><パス>": 値がその前方部分で始まるものを使う
					for (int n = Math.Min(c.Length, v.Length); n > 0; n--)
					{
						if (v.StartsWith(c.Substring(0, n), StringComparison.Ordinal) && (File.Exists(c.Substring(n)) || c.Substring(n).IndexOf("\\") >= 0))
						{
							page = c.Substring(n);
							break;
						}
					}
					if (page != HelpPage) break;
				}
			}
			if (page == null) return;
			if (_env != null) _env.execWebApp(page);
		}

		static List<string> toList(StringUtil su, List<int> nums = null)
		{
			List<string> list = new List<string>();
			StringUtil cur = su;
			int li = -1;
			string s = null;
			while (cur != null)
			{
				StringUtil chk = null;
				int n = cur.fetchNext(ref li, ref s, ref chk);
				if (chk == null) break;
				cur = chk;
				list.Add(s);
				if (nums != null) nums.Add(n);
			}
			return list;
		}
	}
}
