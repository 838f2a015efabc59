using System;
using System.Drawing;
using System.Windows.Forms;

using TorveNix;

namespace RenvoTix
{
	/// <summary>Progress of the mail sorting: a message line and a Cancel button (ButtonClicked).</summary>
	public class Form13 : Form
	{
		public static MonitoredString ButtonClicked = new MonitoredString("");
		private Label label1 = new Label();
		private Button button_cancel = new Button();

		public Form13(int x, int y)
		{
			ButtonClicked.Value = "";
			StartPosition = FormStartPosition.Manual;
			Location = new Point(x, y);
			ClientSize = new Size(420, 70);
			Text = "Filtering";
			label1.SetBounds(6, 6, 408, 30);
			button_cancel.Text = "Cancel";
			button_cancel.SetBounds(334, 40, 80, 24);
			button_cancel.Click += delegate { ButtonClicked.Value = "Cancel"; };
			Controls.AddRange(new Control[] { label1, button_cancel });
		}

		public void Label1Message(string str)
		{
			if (InvokeRequired) { BeginInvoke(new Action<string>(Label1Message), str); return; }
			label1.Text = str;
		}
	}
}
