namespace RenvoTix
{
	partial class Form3
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			// Not from the finalizer: Mono's Form.Dispose(false) sets Owner there, an X11 call on the
			// finalizer thread that crashed the process (a viewer closed after ShowDialog is not disposed)
			if (!disposing) return;
			if (components != null) components.Dispose();
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.textBox1 = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.linkLabel1 = new System.Windows.Forms.LinkLabel();
			this.button_ok = new System.Windows.Forms.Button();
			this.button_cancel = new System.Windows.Forms.Button();
			this.button_browser = new System.Windows.Forms.Button();
			this.button_env = new System.Windows.Forms.Button();
			this.comboBox_cType = new System.Windows.Forms.ComboBox();
			this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.mainMenu1 = new System.Windows.Forms.MainMenu(this.components);
			this.menu_open = new System.Windows.Forms.MenuItem("開く(&O)...", new System.EventHandler(this.menu_open_Click));
			this.menu_saveAs = new System.Windows.Forms.MenuItem("名前を付けて保存(&A)...", new System.EventHandler(this.menu_saveAs_Click));
			this.menu_jScript = new System.Windows.Forms.MenuItem("マクロ実行(&M)...", new System.EventHandler(this.menu_jScript_Click));
			this.menu_search = new System.Windows.Forms.MenuItem("Web検索(&S)", new System.EventHandler(this.menu_search_Click));
			this.SuspendLayout();
			this.mainMenu1.MenuItems.Add(new System.Windows.Forms.MenuItem("ファイル(&F)", new System.Windows.Forms.MenuItem[] {
				this.menu_open, this.menu_saveAs, this.menu_jScript, this.menu_search }));
			//
			// label1, linkLabel1 (guidance), buttons
			//
			this.label1.Location = new System.Drawing.Point(4, 4);
			this.label1.Size = new System.Drawing.Size(420, 32);
			this.label1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.linkLabel1.Location = new System.Drawing.Point(430, 4);
			this.linkLabel1.Size = new System.Drawing.Size(60, 16);
			this.linkLabel1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
			this.linkLabel1.Visible = false;
			this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
			this.comboBox_cType.Location = new System.Drawing.Point(430, 20);
			this.comboBox_cType.Size = new System.Drawing.Size(60, 20);
			this.comboBox_cType.Items.AddRange(new object[] { "UTF-8", "Shift_JIS", "EUC-JP", "ISO-2022-JP" });
			this.comboBox_cType.Visible = false;
			this.button_browser.Text = "ブラウザ";
			this.button_browser.Location = new System.Drawing.Point(494, 4);
			this.button_browser.Size = new System.Drawing.Size(60, 23);
			this.button_browser.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
			this.button_browser.Click += new System.EventHandler(this.button_browser_Click);
			this.button_env.Text = "環境";
			this.button_env.Location = new System.Drawing.Point(494, 30);
			this.button_env.Size = new System.Drawing.Size(60, 23);
			this.button_env.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
			this.button_env.Visible = false;
			this.button_ok.Text = "OK";
			this.button_ok.Location = new System.Drawing.Point(558, 4);
			this.button_ok.Size = new System.Drawing.Size(60, 23);
			this.button_ok.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
			this.button_ok.Visible = false;
			this.button_ok.Click += new System.EventHandler(this.button_ok_Click);
			this.button_cancel.Text = "Cancel";
			this.button_cancel.Location = new System.Drawing.Point(558, 30);
			this.button_cancel.Size = new System.Drawing.Size(60, 23);
			this.button_cancel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
			this.button_cancel.Visible = false;
			this.button_cancel.Click += new System.EventHandler(this.button_cancel_Click);
			//
			// textBox1
			//
			this.textBox1.Location = new System.Drawing.Point(4, 58);
			this.textBox1.Size = new System.Drawing.Size(614, 380);
			this.textBox1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.textBox1.Multiline = true;
			this.textBox1.MaxLength = 0;
			this.textBox1.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			//
			// Form3
			//
			this.ClientSize = new System.Drawing.Size(622, 442);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.linkLabel1);
			this.Controls.Add(this.comboBox_cType);
			this.Controls.Add(this.button_browser);
			this.Controls.Add(this.button_env);
			this.Controls.Add(this.button_ok);
			this.Controls.Add(this.button_cancel);
			this.Controls.Add(this.textBox1);
			this.Menu = this.mainMenu1;
			this.Text = "RenvoTix";
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Form3_FormClosed);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private System.Windows.Forms.TextBox textBox1;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.LinkLabel linkLabel1;
		private System.Windows.Forms.Button button_ok;
		private System.Windows.Forms.Button button_cancel;
		private System.Windows.Forms.Button button_browser;
		private System.Windows.Forms.Button button_env;
		private System.Windows.Forms.ComboBox comboBox_cType;
		private System.Windows.Forms.ToolTip toolTip1;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.MenuItem menu_open;
		private System.Windows.Forms.MenuItem menu_saveAs;
		private System.Windows.Forms.MenuItem menu_jScript;
		private System.Windows.Forms.MenuItem menu_search;
	}
}
