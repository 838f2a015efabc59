using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

using TorveNix;
using KjTcpIp;

namespace RenvoTix
{
	/// <summary>
	/// The compose window (new, reply, forward, or a mail of an XMF template). Send writes a
	/// *.mail.txt into the chosen SMTP server's smtp.dir folder, which ElvaTo_SMTP sends.
	/// </summary>
	public class Form5 : Form
	{
		public enum Mode { New, Reply, Forward, Xmf }

		private Form1 _f1;
		private Mode _mode;
		private MailAnalyze _org;
		private TripleStr _servers;
		private StringUtil _xmfHeaders;

		private ComboBox comboBox_server = new ComboBox();
		private TextBox textBox_from = new TextBox();
		private TextBox textBox_to = new TextBox();
		private TextBox textBox_cc = new TextBox();
		private TextBox textBox_subject = new TextBox();
		private TextBox textBox_body = new TextBox();
		private CheckBox checkBox_dispoNotif = new CheckBox();
		private Button button_send = new Button();

		public Form5(Form1 f1, Mode mode, MailAnalyze org)
		{
			_f1 = f1;
			_mode = mode;
			_org = org;
			InitializeComponent();
			if (org == null) return;
			string[] from = org.get_From(false, "", "");
			string subj = org.get_subject("");
			string quoted = "";
			foreach (string l in (org.get_mailMainContents("\r\n", 2500000) ?? "").Replace("\r\n", "\n").Split('\n')) quoted += "> " + l + "\r\n";
			if (mode == Mode.Reply) {
				string replyTo = org.get_headerStr("reply-to", null, false);
				textBox_to.Text = KjString.notNOZLS(replyTo) ? replyTo : from[0];
				textBox_subject.Text = subj.StartsWith("Re:", StringComparison.OrdinalIgnoreCase) ? subj : "Re: " + subj;
				textBox_body.Text = "\r\n" + from[1] + " <" + from[0] + "> wrote:\r\n" + quoted;
			} else {
				textBox_subject.Text = "Fwd: " + subj;
				textBox_body.Text = "\r\n---------- Forwarded message ----------\r\nFrom: " + from[1] + " <" + from[0]
					+ ">\r\nSubject: " + subj + "\r\n\r\n" + org.get_mailMainContents("\r\n", 2500000);
			}
		}

		/// <summary>The index-th mail of an analyzed XMF template.</summary>
		public Form5(Form1 f1, ElvaTo_XMF gx, int index) : this(f1, Mode.Xmf, null)
		{
			string enc = "UTF-8";
			textBox_subject.Text = gx.get_subject(index, "", ref enc);
			textBox_to.Text = join_addresses(gx.get_To(index));
			textBox_cc.Text = join_addresses(gx.get_Cc(index));
			textBox_body.Text = (gx.get_body(index, ref enc) ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n");
			_xmfHeaders = gx.get_headers(index);
		}

		private static string join_addresses(TripleStr ts)
		{
			StringBuilder sb = new StringBuilder();
			int[] idxs = null;
			int idx;
			object[] o;
			while (ts != null && (o = ts.getNext_nM(ref idxs, out idx)) != null) {
				if (sb.Length > 0) sb.Append(", ");
				sb.Append(o[0] as string);
			}
			return sb.ToString();
		}

		private void InitializeComponent()
		{
			Text = "RenvoTix - " + _mode;
			ClientSize = new Size(600, 460);
			int y = 6;
			foreach (Control[] row in new Control[][] {
				new Control[] { new Label { Text = "SMTP" }, comboBox_server },
				new Control[] { new Label { Text = "From" }, textBox_from },
				new Control[] { new Label { Text = "To" }, textBox_to },
				new Control[] { new Label { Text = "Cc" }, textBox_cc },
				new Control[] { new Label { Text = "Subject" }, textBox_subject } }) {
				row[0].SetBounds(6, y + 3, 60, 18);
				row[1].SetBounds(70, y, 430, 20);
				row[1].Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
				Controls.AddRange(row);
				y += 26;
			}
			comboBox_server.DropDownStyle = ComboBoxStyle.DropDownList;
			comboBox_server.SelectedIndexChanged += new EventHandler(comboBox_server_SelectedIndexChanged);
			checkBox_dispoNotif.Text = "開封確認";
			checkBox_dispoNotif.SetBounds(506, 6, 90, 20);
			checkBox_dispoNotif.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			button_send.Text = "送信";
			button_send.SetBounds(506, 32, 90, 24);
			button_send.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			button_send.Click += new EventHandler(button_send_Click);
			textBox_body.Multiline = true;
			textBox_body.ScrollBars = ScrollBars.Both;
			textBox_body.SetBounds(6, y + 4, 588, 450 - y);
			textBox_body.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			if (_f1.tBox1Font != null) textBox_body.Font = _f1.tBox1Font;
			Controls.AddRange(new Control[] { checkBox_dispoNotif, button_send, textBox_body });

			_servers = _f1._SMTP.get_smtpServerListInfo(true, true);
			int[] idxs = null;
			int idx;
			object[] o;
			while (_servers != null && (o = _servers.getNext_nM(ref idxs, out idx)) != null)
				comboBox_server.Items.Add(idx + ": " + o[0]);
			if (comboBox_server.Items.Count > 0) comboBox_server.SelectedIndex = 0;
		}

		private int selected_serverId()
		{
			string s = comboBox_server.SelectedItem as string;
			int id;
			return (s != null && int.TryParse(s.Substring(0, s.IndexOf(':')), out id)) ? id : -1;
		}

		/// <summary>The From of the chosen server: its first relating address (MyAddress).</summary>
		private void comboBox_server_SelectedIndexChanged(object sender, EventArgs e)
		{
			TripleStr my = _f1.MyAddressInf.collectInfo_bySmtpId(selected_serverId().ToString());
			int[] idxs = null;
			int idx;
			object[] o = (my == null) ? null : my.getNext_nM(ref idxs, out idx);
			if (o != null) textBox_from.Text = KjString.notNOZLS(o[1] as string) ? "\"" + o[1] + "\" <" + o[0] + ">" : (string)o[0];
		}

		/// <summary>The mail as a *.mail.txt (KjSmtp's directives) in the server's send folder.</summary>
		public string write_mailTxt()
		{
			int svId = selected_serverId();
			string[] sv = _servers[svId];
			if (sv == null) return "NG: no SMTP server";
			string dir = sv[1];
			StringBuilder sb = new StringBuilder();
			sb.Append("##ElvaTo.CMD##DATE " + _f1.Util.LocalTime + "\r\n");
			sb.Append("##ElvaTo.CMD##ID\r\n");
			sb.Append("MIME-Version: 1.0\r\n");
			sb.Append("Subject: " + textBox_subject.Text + "\r\n");
			sb.Append("X-Subject-encoding: UTF-8\r\n");
			sb.Append("From: " + textBox_from.Text + "\r\n");
			sb.Append("To: " + textBox_to.Text + "\r\n");
			if (KjString.notNOZLS(textBox_cc.Text)) sb.Append("Cc: " + textBox_cc.Text + "\r\n");
			if (checkBox_dispoNotif.Checked) sb.Append("Disposition-Notification-To: " + textBox_from.Text + "\r\n");
			if (_org != null && _mode == Mode.Reply) {
				string mid = _org.get_headerStr("message-id", null, false);
				if (KjString.notNOZLS(mid)) sb.Append("In-Reply-To: " + mid + "\r\nReferences: " + mid + "\r\n");
			}
			sb.Append(_f1.const_X_Mailer + "\r\n");
			for (int i = 0; _xmfHeaders != null && i < _xmfHeaders.Length; i++) sb.Append(_xmfHeaders.getString(i) + "\r\n");
			sb.Append("\r\n");
			sb.Append(textBox_body.Text.Replace("\r\n", "\n").Replace("\n", "\r\n"));
			KjLog lg = new KjLog(dir, "Form5_[YYYYMMDD]_[HHMMSS]", 0, "mail.txt");
			if (!lg.writeText_openAfresh("UTF-8", false)) return "NG: cannot write in " + dir;
			lg.writeText_noCRLF(sb.ToString());
			lg.Close();
			_f1._SMTP.create_autosend_memo(lg.FileName, textBox_subject.Text, textBox_to.Text, textBox_from.Text);	// the sent-mail list (ctrl\mailCreateList.txt)
			_f1._SMTP.SMTP_SEND.add(1);
			return "OK:" + lg.FileName;
		}

		private void button_send_Click(object sender, EventArgs e)
		{
			if (KjString.isNOZLS(textBox_to.Text)) { MessageBox.Show(this, "宛先 (To) がありません", Text); return; }
			string r = write_mailTxt();
			_f1.Henrietta.add_wM("[送信] " + r + "\r\n");
			if (!r.StartsWith("OK:")) { MessageBox.Show(this, r, Text); return; }
			if (_org != null) {
				mailFlags mf = new mailFlags();
				if (_mode == Mode.Reply) mf.Re = true; else mf.Fwd = true;
				_f1.set_infoFile(null, _org.get_orig_fname(), mf);
			}
			Close();
		}
	}
}
