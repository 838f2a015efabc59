namespace RenvoTix
{
	partial class Form1
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null)) components.Dispose();
			base.Dispose(disposing);
		}

		private System.Windows.Forms.MenuItem mi(string text, System.EventHandler h)
		{
			System.Windows.Forms.MenuItem m = new System.Windows.Forms.MenuItem(text);
			if (h != null) m.Click += h;
			return m;
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.mainMenu1 = new System.Windows.Forms.MainMenu(this.components);
			this.comboBox1 = new System.Windows.Forms.ComboBox();
			this.button1 = new System.Windows.Forms.Button();
			this.button2 = new System.Windows.Forms.Button();
			this.label1 = new System.Windows.Forms.Label();
			this.textBox8 = new System.Windows.Forms.TextBox();
			this.dataGridView1 = new System.Windows.Forms.DataGridView();
			this.tBox1 = new System.Windows.Forms.TextBox();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.timer2 = new System.Windows.Forms.Timer(this.components);
			this.menu_exitOption_changeDir = mi("データフォルダを移動 (次回起動時)", new System.EventHandler(this.menu_exitOption_Click));
			this.menu_exitOption_createDir = mi("データフォルダを新規作成 (次回起動時)", new System.EventHandler(this.menu_exitOption_Click));
			this.menuItem_autoSend = mi("自動送信の解除", new System.EventHandler(this.menu143_autoSend_Click));
			this.menuItem_contentsFilterSave = mi("ContentsFilter 保存", null);
			((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
			this.SuspendLayout();
			//
			// mainMenu1
			//
			this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				new System.Windows.Forms.MenuItem("ファイル(&F)", new System.Windows.Forms.MenuItem[] {
					mi("データフォルダ (ELVATO_HOME)", new System.EventHandler(this.menu_baseDir_Click)),
					this.menu_exitOption_changeDir,
					this.menu_exitOption_createDir,
					mi("サービス状態", new System.EventHandler(this.menu_checkService_Click)),
					mi("サービス停止", new System.EventHandler(this.menu_stopService_Click)),
					mi("終了(&X)", new System.EventHandler(this.menu_exit_Click)) }),
				new System.Windows.Forms.MenuItem("表示(&V)", new System.Windows.Forms.MenuItem[] {
					mi("メール一覧", new System.EventHandler(this.button1_Click)),
					mi("送信済みメール一覧", new System.EventHandler(this.menu_sentList_Click)),
					mi("未読メール数", new System.EventHandler(this.menu_midoku_Click)),
					mi("メールを表示", new System.EventHandler(this.button2_Click)),
					mi("添付ファイル (ZIP) を解凍", new System.EventHandler(this.menu_unzip_Click)),
					mi("分割メールを結合", new System.EventHandler(this.menu_bunKatsu_Click)),
					mi("暗号化部分を復号", new System.EventHandler(this.menu_decRijn_Click)),
					mi("添付の証明書を保存", new System.EventHandler(this.menu_saveCerts_Click)),
					mi("メールパネル", new System.EventHandler(this.menu_mailPanel_Click)) }),
				new System.Windows.Forms.MenuItem("メール(&M)", new System.Windows.Forms.MenuItem[] {
					mi("新規作成", new System.EventHandler(this.menu9_Click)),
					mi("返信", new System.EventHandler(this.menu8_Click)),
					mi("転送", new System.EventHandler(this.menu13_Click)),
					mi("XMFから作成", new System.EventHandler(this.menu_xmf_Click)),
					mi("開封確認を送信", new System.EventHandler(this.menu_confReading_Click)),
					mi("削除", new System.EventHandler(this.menu_delete_Click)),
					mi("移動", new System.EventHandler(this.menu_move_Click)),
					mi("既読にする", new System.EventHandler(this.menu_yonda_Click)),
					mi("フラグ on/off", new System.EventHandler(this.menu_flag_Click)),
					this.menuItem_autoSend,
					mi("PGP パスフレーズ", new System.EventHandler(this.menu_pgp_Click)) }) });
			//
			// comboBox1 (account), button1 (list), button2 (view), label1 (unread), textBox8 (ticker)
			//
			this.comboBox1.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBox1.Location = new System.Drawing.Point(4, 4);
			this.comboBox1.Size = new System.Drawing.Size(140, 21);
			this.button1.Location = new System.Drawing.Point(150, 3);
			this.button1.Size = new System.Drawing.Size(70, 23);
			this.button1.Text = "一覧";
			this.button1.Click += new System.EventHandler(this.button1_Click);
			this.button2.Location = new System.Drawing.Point(224, 3);
			this.button2.Size = new System.Drawing.Size(70, 23);
			this.button2.Text = "表示";
			this.button2.Click += new System.EventHandler(this.button2_Click);
			this.label1.Location = new System.Drawing.Point(300, 7);
			this.label1.Size = new System.Drawing.Size(120, 18);
			this.textBox8.Location = new System.Drawing.Point(424, 4);
			this.textBox8.Size = new System.Drawing.Size(360, 20);
			this.textBox8.ReadOnly = true;
			this.textBox8.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			//
			// dataGridView1 (mail list)
			//
			this.dataGridView1.Location = new System.Drawing.Point(4, 30);
			this.dataGridView1.Size = new System.Drawing.Size(780, 220);
			this.dataGridView1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.dataGridView1.ReadOnly = true;
			this.dataGridView1.AllowUserToAddRows = false;
			this.dataGridView1.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
			this.dataGridView1.CellDoubleClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dataGridView1_CellDoubleClick);
			//
			// tBox1 (text area)
			//
			this.tBox1.Location = new System.Drawing.Point(4, 256);
			this.tBox1.Size = new System.Drawing.Size(780, 290);
			this.tBox1.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
			this.tBox1.Multiline = true;
			this.tBox1.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.tBox1.MaxLength = 0;
			//
			// timer1
			//
			this.timer1.Interval = 200;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			this.timer2.Interval = 10000;
			this.timer2.Tick += new System.EventHandler(this.timer2_Tick);
			//
			// Form1
			//
			this.ClientSize = new System.Drawing.Size(790, 552);
			this.Controls.Add(this.comboBox1);
			this.Controls.Add(this.button1);
			this.Controls.Add(this.button2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.textBox8);
			this.Controls.Add(this.dataGridView1);
			this.Controls.Add(this.tBox1);
			this.Menu = this.mainMenu1;
			this.Text = "RenvoTix";
			((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		private System.Windows.Forms.MainMenu mainMenu1;
		private System.Windows.Forms.ComboBox comboBox1;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.Button button2;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox textBox8;
		internal System.Windows.Forms.DataGridView dataGridView1;
		internal System.Windows.Forms.TextBox tBox1;
		private System.Windows.Forms.Timer timer1;
		private System.Windows.Forms.Timer timer2;
		public System.Windows.Forms.MenuItem menu_exitOption_changeDir;
		public System.Windows.Forms.MenuItem menu_exitOption_createDir;
		public System.Windows.Forms.MenuItem menuItem_autoSend;
		public System.Windows.Forms.MenuItem menuItem_contentsFilterSave;
	}
}
