using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

using TorveNix;
using KjFormClassNs;

namespace KjFormMultiSelectNs
{
	//////////////////////////////////////////////////////////
	// KjMultiSelectForm ■複数選択ダイアログ
	//  上: 候補(未選択), 下: 選択済み. ボタンで行き来し、入力欄から追加できます.
	//  OK でも Cancel でも MselectEnd イベントが発生します(list = 下, okiz = 上).
	//////////////////////////////////////////////////////////
	public class KjMultiSelectForm : Form
	{
		public delegate void MselectEndEventHandler(object sender, MselectEndEventArgs e);
		public enum ButtonId { Button1, Button2 }

		event MselectEndEventHandler OnMselectEndHandler;

		public object UserObject;
		public string onLoad_defaultString;
		/// <summary>同じ項目が既にあれば追加しない</summary>
		public bool disableAdd_ifExists;
		/// <summary>入力欄を使わず、選択のみ</summary>
		public bool selectOnly;
		/// <summary>結果の各項目の番号を、元のリストでの番号にする</summary>
		public bool WithIndexMode;
		public int DefaultIndex = -1;
		public string Help;

		ColorPack _env;
		bool _ended;
		// (元の番号, 文字列)
		List<KeyValuePair<int, string>> _upper = new List<KeyValuePair<int, string>>();
		List<KeyValuePair<int, string>> _lower = new List<KeyValuePair<int, string>>();
		int _nextIndex = 100000;

		Label labelMessage;
		ListBox listUpper, listLower;
		Button button1, button2, buttonAdd, buttonOK, buttonCancel;
		TextBox textInput;
		LinkLabel linkHelp;
		ToolTip toolTip1;

		public KjMultiSelectForm(int x, int y, string message, string caption, ColorPack env)
		{
			_env = env;
			InitializeComponent();
			this.Text = caption;
			labelMessage.Text = message;
			this.StartPosition = FormStartPosition.Manual;
			if (x < 0 || y < 0) this.StartPosition = FormStartPosition.CenterScreen;
			else this.Location = new Point(x, y);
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
			labelMessage = new Label();
			labelMessage.AutoSize = false;
			labelMessage.SetBounds(8, 6, 404, 34);
			labelMessage.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			listUpper = new ListBox();
			listUpper.IntegralHeight = false;
			listUpper.SelectionMode = SelectionMode.MultiExtended;
			listUpper.SetBounds(8, 44, 404, 120);
			listUpper.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
			listUpper.DoubleClick += new EventHandler(button1_Click);
			button1 = new Button(); button1.Text = "▼"; button1.SetBounds(120, 170, 80, 26);
			button1.Click += new EventHandler(button1_Click);
			button2 = new Button(); button2.Text = "▲"; button2.SetBounds(220, 170, 80, 26);
			button2.Click += new EventHandler(button2_Click);
			listLower = new ListBox();
			listLower.IntegralHeight = false;
			listLower.SelectionMode = SelectionMode.MultiExtended;
			listLower.SetBounds(8, 202, 404, 120);
			listLower.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			listLower.DoubleClick += new EventHandler(button2_Click);
			textInput = new TextBox();
			textInput.SetBounds(8, 330, 320, 22);
			textInput.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			buttonAdd = new Button(); buttonAdd.Text = "Add"; buttonAdd.SetBounds(332, 329, 80, 24);
			buttonAdd.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			buttonAdd.Click += new EventHandler(buttonAdd_Click);
			linkHelp = new LinkLabel(); linkHelp.Text = "Help"; linkHelp.AutoSize = true; linkHelp.Visible = false;
			linkHelp.Location = new Point(8, 368);
			linkHelp.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			linkHelp.LinkClicked += new LinkLabelLinkClickedEventHandler(linkHelp_LinkClicked);
			buttonOK = new Button(); buttonOK.Text = "OK"; buttonOK.SetBounds(244, 362, 80, 26);
			buttonOK.Click += new EventHandler(buttonOK_Click);
			buttonCancel = new Button(); buttonCancel.Text = "Cancel"; buttonCancel.SetBounds(332, 362, 80, 26);
			buttonCancel.Click += new EventHandler(buttonCancel_Click);
			buttonOK.Anchor = buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			this.Controls.AddRange(new Control[] { labelMessage, listUpper, button1, button2, listLower, textInput, buttonAdd, linkHelp, buttonOK, buttonCancel });
			this.CancelButton = buttonCancel;
			this.ClientSize = new Size(420, 396);
			this.MinimizeBox = false;
			this.Load += new EventHandler(KjMultiSelectForm_Load);
			this.FormClosing += new FormClosingEventHandler(KjMultiSelectForm_FormClosing);
			this.ResumeLayout(false);
		}

		public void addEv_OnMselectEnd(MselectEndEventHandler hdr) { OnMselectEndHandler += hdr; }
		public void remEv_OnMselectEnd(MselectEndEventHandler hdr) { OnMselectEndHandler -= hdr; }

		/// <summary>選択済み(下)の項目</summary>
		public void setSelectedAlready(StringUtil su)
		{
			addAll(_lower, su);
		}
		/// <summary>候補(上)の項目</summary>
		public void setSelectSource(StringUtil su)
		{
			addAll(_upper, su);
		}
		/// <summary>候補(上)の項目: conv_result_to_string の結果、または1項目</summary>
		public void setSelectSource(string str)
		{
			if (String.IsNullOrEmpty(str)) return;
			foreach (string s in KjString.yinyangUnpack(str))
			{
				if (!String.IsNullOrEmpty(s)) addOne(_upper, _nextIndex++, s);
			}
		}
		public void setButtonText(ButtonId id, string text, string tip)
		{
			Button b = (id == ButtonId.Button1) ? button1 : button2;
			b.Text = text;
			toolTip1.SetToolTip(b, tip);
		}

		/// <summary>リストを保存用の文字列にします (setSelectSource(string) で読めます).</summary>
		public static string conv_result_to_string(StringUtil su, bool skipEmpty, string def)
		{
			if (su == null) return def;
			List<string> l = new List<string>();
			foreach (KeyValuePair<int, string> kv in items(su))
			{
				if (skipEmpty && String.IsNullOrEmpty(kv.Value)) continue;
				l.Add(kv.Value ?? "");
			}
			if (l.Count == 0) return def;
			return KjString.yinyangPack(l.ToArray());
		}

		static List<KeyValuePair<int, string>> items(StringUtil su)
		{
			List<KeyValuePair<int, string>> list = new List<KeyValuePair<int, string>>();
			StringUtil cur = su;
			int li = -1;
			string s = null;
			while (cur != null)
			{
				StringUtil chk = null;
				int n = cur.fetchNext(ref li, ref s, ref chk);
				if (chk == null) break;
				cur = chk;
				list.Add(new KeyValuePair<int, string>(n, s));
			}
			return list;
		}

		void addAll(List<KeyValuePair<int, string>> to, StringUtil su)
		{
			if (su == null) return;
			foreach (KeyValuePair<int, string> kv in items(su)) addOne(to, kv.Key, kv.Value);
		}

		bool exists(string s)
		{
			foreach (KeyValuePair<int, string> kv in _upper) if (kv.Value == s) return true;
			foreach (KeyValuePair<int, string> kv in _lower) if (kv.Value == s) return true;
			return false;
		}

		void addOne(List<KeyValuePair<int, string>> to, int idx, string s)
		{
			if (s == null) return;
			if (disableAdd_ifExists && exists(s)) return;
			to.Add(new KeyValuePair<int, string>(idx, s));
		}

		void refresh()
		{
			listUpper.BeginUpdate(); listLower.BeginUpdate();
			listUpper.Items.Clear(); listLower.Items.Clear();
			foreach (KeyValuePair<int, string> kv in _upper) listUpper.Items.Add(kv.Value);
			foreach (KeyValuePair<int, string> kv in _lower) listLower.Items.Add(kv.Value);
			listUpper.EndUpdate(); listLower.EndUpdate();
		}

		private void KjMultiSelectForm_Load(object sender, EventArgs e)
		{
			textInput.Visible = buttonAdd.Visible = !selectOnly;
			linkHelp.Visible = (Help != null);
			if (onLoad_defaultString != null) textInput.Text = onLoad_defaultString;
			refresh();
			if (DefaultIndex >= 0 && DefaultIndex < listUpper.Items.Count) listUpper.SelectedIndex = DefaultIndex;
		}

		void moveSelected(ListBox from, List<KeyValuePair<int, string>> src, List<KeyValuePair<int, string>> dst)
		{
			List<int> idx = new List<int>();
			foreach (int i in from.SelectedIndices) idx.Add(i);
			idx.Sort();
			for (int k = idx.Count - 1; k >= 0; k--)
			{
				dst.Add(src[idx[k]]);
				src.RemoveAt(idx[k]);
			}
			refresh();
		}

		private void button1_Click(object sender, EventArgs e) { moveSelected(listUpper, _upper, _lower); }
		private void button2_Click(object sender, EventArgs e) { moveSelected(listLower, _lower, _upper); }

		private void buttonAdd_Click(object sender, EventArgs e)
		{
			string s = textInput.Text.Trim();
			if (s.Length == 0) return;
			if (disableAdd_ifExists && exists(s)) return;
			_lower.Add(new KeyValuePair<int, string>(_nextIndex++, s));
			textInput.Text = "";
			refresh();
		}

		StringUtil toStringUtil(List<KeyValuePair<int, string>> l)
		{
			StringUtil su = new StringUtil(null, 0);
			foreach (KeyValuePair<int, string> kv in l)
			{
				if (WithIndexMode) su.add(kv.Key, kv.Value);
				else su.add(kv.Value);
			}
			return su;
		}

		void end(bool ok)
		{
			if (_ended) return;
			_ended = true;
			MselectEndEventArgs ev = new MselectEndEventArgs(ok, toStringUtil(_lower), toStringUtil(_upper));
			ev.UserObject = UserObject;
			this.DialogResult = ok ? DialogResult.OK : DialogResult.Cancel;
			if (OnMselectEndHandler != null)
			{
				try { OnMselectEndHandler(this, ev); } catch { }
			}
			if (!this.IsDisposed && this.Visible) this.Close();
		}

		private void buttonOK_Click(object sender, EventArgs e)
		{
			if (!selectOnly && textInput.Text.Trim().Length > 0) buttonAdd_Click(sender, e);
			end(true);
		}
		private void buttonCancel_Click(object sender, EventArgs e) { end(false); }
		private void KjMultiSelectForm_FormClosing(object sender, FormClosingEventArgs e) { end(false); }

		private void linkHelp_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			if (Help != null && _env != null) _env.execWebApp(Help);
		}
	}
}
