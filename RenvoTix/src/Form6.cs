using System;
using System.Drawing;
using System.Windows.Forms;

using TorveNix;

namespace RenvoTix
{
	/// <summary>
	/// Choice of the SMTP server (for a read receipt): the servers of
	/// ElvaTo_SMTP.get_smtpServerListInfo; OK raises OnForm6End with the server's 12 values and
	/// the addresses that belong to it (MyAddress).
	/// </summary>
	public class Form6 : Form
	{
		public delegate void Form6EndEventHandler(object sender, Form6EndEventArgs e);

		private event Form6EndEventHandler OnForm6End;
		private Form1 _f1;
		private TripleStr _svInf;
		private bool _done;
		private ListBox listBox1 = new ListBox();
		private Label label1 = new Label();
		private Button button_ok = new Button();
		private Button button_cancel = new Button();

		public object UserObj;

		public Form6(int x, int y, Form1 f1, TripleStr svInf, string message)
		{
			_f1 = f1;
			_svInf = svInf;
			StartPosition = FormStartPosition.Manual;
			Location = new Point(x, y);
			ClientSize = new Size(420, 240);
			Text = "SMTP";
			label1.Text = message;
			label1.SetBounds(6, 6, 408, 30);
			listBox1.SetBounds(6, 40, 408, 160);
			button_ok.Text = "OK";
			button_ok.SetBounds(250, 208, 80, 24);
			button_ok.Click += new EventHandler(button_ok_Click);
			button_cancel.Text = "Cancel";
			button_cancel.SetBounds(334, 208, 80, 24);
			button_cancel.Click += delegate { Close(); };
			Controls.AddRange(new Control[] { label1, listBox1, button_ok, button_cancel });
			int[] idxs = null;
			int idx;
			object[] o;
			while (svInf != null && (o = svInf.getNext_nM(ref idxs, out idx)) != null)
				listBox1.Items.Add(idx + ": " + o[0] + ":" + o[1]);
			if (listBox1.Items.Count > 0) listBox1.SelectedIndex = 0;
			FormClosed += delegate { raise_end(false, -1); };
		}

		public void addEv_OnForm6End(Form6EndEventHandler h) { OnForm6End += h; }

		private void raise_end(bool ok, int svId)
		{
			if (_done) return;
			_done = true;
			string[] vals = (svId < 0) ? null : _svInf[svId];
			TripleStr my = (svId < 0) ? null : _f1.MyAddressInf.collectInfo_bySmtpId(svId.ToString());
			if (OnForm6End != null) OnForm6End(this, new Form6EndEventArgs(ok, svId, vals, my, UserObj));
		}

		private void button_ok_Click(object sender, EventArgs e)
		{
			string s = listBox1.SelectedItem as string;
			if (s == null) return;
			int id;
			raise_end(true, int.TryParse(s.Substring(0, s.IndexOf(':')), out id) ? id : -1);
			Close();
		}
	}
}
