namespace RenvoTix
{
	partial class Form18_mailPanel
	{
		/// <summary>
		/// 必要なデザイナ変数です。
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// 使用中のリソースをすべてクリーンアップします。
		/// </summary>
		/// <param name="disposing">マネージ リソースが破棄される場合 true、破棄されない場合は false です。</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows フォーム デザイナで生成されたコード

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form18_mailPanel));
			this.panel2 = new System.Windows.Forms.Panel();
			this.kjTriangleButton19 = new DalteNo.Forms.KjTriangleButton();
			this.tabControl1 = new System.Windows.Forms.TabControl();
			this.menuStrip1 = new System.Windows.Forms.MenuStrip();
			this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
			this.panel2.SuspendLayout();
			this.menuStrip1.SuspendLayout();
			this.SuspendLayout();
			//
			// panel2
			//
			this.panel2.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
						| System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.panel2.Controls.Add(this.kjTriangleButton19);
			this.panel2.Controls.Add(this.tabControl1);
			this.panel2.Location = new System.Drawing.Point(2, 28);
			this.panel2.Name = "panel2";
			this.panel2.Size = new System.Drawing.Size(388, 285);
			this.panel2.TabIndex = 1;
			//
			// kjTriangleButton19
			//
			this.kjTriangleButton19.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.kjTriangleButton19.BorderWidth = 1F;
			this.kjTriangleButton19.Font = new System.Drawing.Font("MS UI Gothic", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
			this.kjTriangleButton19.HoverBg1Color = System.Drawing.Color.Crimson;
			this.kjTriangleButton19.HoverBg2Color = System.Drawing.Color.White;
			this.kjTriangleButton19.HoverFtColor = System.Drawing.Color.Black;
			this.kjTriangleButton19.Location = new System.Drawing.Point(365, 3);
			this.kjTriangleButton19.Name = "kjTriangleButton19";
			this.kjTriangleButton19.NormalBg1Color = System.Drawing.Color.Violet;
			this.kjTriangleButton19.NormalBg2Color = System.Drawing.Color.White;
			this.kjTriangleButton19.NormalFtColor = System.Drawing.Color.Black;
			this.kjTriangleButton19.Size = new System.Drawing.Size(19, 19);
			this.kjTriangleButton19.TabIndex = 3;
			this.kjTriangleButton19.TextPosX = 7;
			this.kjTriangleButton19.TextPosY = 6;
			this.kjTriangleButton19.Triangle_baseX = 5;
			this.kjTriangleButton19.Triangle_baseY = 6;
			this.kjTriangleButton19.Triangle_Direction = 4;
			this.kjTriangleButton19.Triangle_Height = 7;
			this.kjTriangleButton19.Triangle_Width = 7;
			this.kjTriangleButton19.TriangleDisableColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(0)))), ((int)(((byte)(44)))));
			this.kjTriangleButton19.TriangleOffColor = System.Drawing.Color.Purple;
			this.kjTriangleButton19.TriangleOnColor = System.Drawing.Color.Magenta;
			this.kjTriangleButton19.Click += new System.EventHandler(this.tabPanel_closeThisTab);
			//
			// tabControl1
			//
			this.tabControl1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
						| System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.tabControl1.Location = new System.Drawing.Point(4, 22);
			this.tabControl1.Name = "tabControl1";
			this.tabControl1.SelectedIndex = 0;
			this.tabControl1.Size = new System.Drawing.Size(382, 261);
			this.tabControl1.TabIndex = 2;
			this.tabControl1.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.tabControl1_DrawItem);
			//
			// menuStrip1
			//
			this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.fileToolStripMenuItem});
			this.menuStrip1.Location = new System.Drawing.Point(0, 0);
			this.menuStrip1.Name = "menuStrip1";
			this.menuStrip1.Size = new System.Drawing.Size(392, 24);
			this.menuStrip1.TabIndex = 1003;
			this.menuStrip1.Text = "menuStrip1";
			//
			// fileToolStripMenuItem
			//
			this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
				this.exitToolStripMenuItem});
			this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
			this.fileToolStripMenuItem.Size = new System.Drawing.Size(36, 20);
			this.fileToolStripMenuItem.Text = "&File";
			//
			// exitToolStripMenuItem
			//
			this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
			this.exitToolStripMenuItem.Size = new System.Drawing.Size(90, 22);
			this.exitToolStripMenuItem.Text = "E&xit";
			//
			// Form18_mailPanel
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(392, 316);
			this.Controls.Add(this.panel2);
			this.Controls.Add(this.menuStrip1);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MainMenuStrip = this.menuStrip1;
			this.Name = "Form18_mailPanel";
			this.Text = "Form18_mailPanel";
			this.Load += new System.EventHandler(this.Form18_mailPanel_Load);
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.Form18_mailPanel_FormClosed);
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form18_mailPanel_FormClosing);
			this.panel2.ResumeLayout(false);
			this.menuStrip1.ResumeLayout(false);
			this.menuStrip1.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private System.Windows.Forms.Panel panel2;
		private DalteNo.Forms.KjTriangleButton kjTriangleButton19;
		private System.Windows.Forms.TabControl tabControl1;
		private System.Windows.Forms.MenuStrip menuStrip1;
		private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
	}
}
