/*
 * Shows a borderless popup message with an icon, then closes it by itself after a wait. The
 * constructor starts a background thread that plays a sound and ticks four progress bars in turn.
 * That thread touches the UI only through BeginInvoke, and the form fades over the last fifth of
 * the wait before closing on the GUI thread. A popup can be built directly, from a text file by
 * CreatePopupMessage, or queued onto another form's GUI thread by execBy_DLG, which packs the
 * position into one uint and applies DispMode flags. The OK and Copy buttons raise DispEnd and set
 * _waitMsec to -1 so the wait loop ends early.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using TorveNix;
using DalteNo.Forms;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace KjFormClassNs
{
	/// <summary>
	/// PopupMessage の概要の説明です。
	/// </summary>
	public class PopupMessage : Form
	{
		//［独自変数＆ロジック］ログファイル
		public DbgLog Log { set { _log = value; } }

		/// <summary>
		/// Writes a tagged line to the debug log, and does nothing until the Log property has
		/// supplied a DbgLog; eLog below does the same with an error marker.
		/// </summary>
		private void log(string mess)
		{
			if(_log == null) return;
			_log.wLog("[PopupMessage]" + mess);
		}

		private void eLog(string str)
		{
			if(_log == null) return;
			_log.wLog("[!][PopupMessage]" + str);
		}

		//［メッセージを直接生成して表示］
		public PopupMessage(int x,int y,string message,int waitSec,ColorPack env)
			: this(x,y,message,waitSec,env,Color.Transparent,null)
		{
		}

		//［VSCD＆NetluaC生成置換済みファイルを指定して表示］
		public static PopupMessage CreatePopupMessage(int x,int y,ColorPack env,string infoFile)
		{
			// Reads the file's entries in order through successive getTop(true) calls: one
			// discarded entry, the display seconds, "R☄G☄B☄image", an optional help line, an
			// optional "width,height", and finally the body joined with CRLF. Any exception, such
			// as Color.FromArgb rejecting a component outside 0..255, ends in the catch and
			// returns null.
			try
			{
				KjLog kjlog = new KjLog(infoFile,false);
				StringUtil take = kjlog.readFile(null,true,null);
				take.getTop(true);
				string take1 = take.getTop(true);
				int time = 30;
				// time keeps its default of 30 unless the conversion sets it.
				KjString.convertToInt32_strict(take1,ref time);

				string[] articleT2 = null;

				string take2 = take.getTop(true);
				if(take2 != null) articleT2 = take2.Split('☄');

				// A missing entry or fewer than three parts is replaced by four nulls, so the
				// indexes below stay in range and the image is null.
				if(articleT2 == null || articleT2.Length < 3)
				{
					articleT2 = new string[4];
				}
				int conv0 = 0;
				KjString.convertToInt32_strict(articleT2[0],ref conv0);
				int conv1 = 0;
				KjString.convertToInt32_strict(articleT2[1],ref conv1);
				int conv2 = 0;
				KjString.convertToInt32_strict(articleT2[2],ref conv2);
				Color fontColor = Color.FromArgb(conv0,conv1,conv2);
				string bgimage = null;
				if(articleT2.Length >= 4) bgimage = articleT2[3];
				// Without an existing background image the font colour becomes Transparent, and
				// the constructor then keeps its own text colours because bgImageFile fails its
				// check.
				if(!KjFile.Exists(ref bgimage,true))
				{
					bgimage = null;
					fontColor = Color.Transparent;
				}
				string hlabel1 = null;
				string hlink1 = null;
				KjString hline = new KjString(take.getTop(true));
				if(!hline.NOZLS)
				{
					// "Manual☄help.chm" gives the label "Manual" and the link "help.chm"; a line
					// without ☄ gets the label "[Help]" and the whole line as its link.
					if(hline.Divide("☄",null))
					{
						hlabel1 = hline.DivFormer;
						hlink1  = hline.DivLatter;
					}
					else
					{
						hlabel1 = "[Help]";
							hlink1 = hline.String;
					}
				}
				// The help link is kept only when it names an existing file.
				if(!KjFile.Exists(ref hlink1,true))
				{
					hlabel1 = null;
					hlink1  = null;
				}
				int wid = 0;
				int hei = 0;
				take1 = take.getTop(true);
				// Runs at most once and acts as an if: a line that is not exactly two
				// comma-separated parts leaves both sizes at 0.
				while(take1 != null)
				{
					string[] articleT3 = take1.Split(',');
					if(articleT3 == null || articleT3.Length != 2) break;
					KjString.convertToInt32_strict(articleT3[0],ref wid);
					KjString.convertToInt32_strict(articleT3[1],ref hei);
					break;
				}
				string body = take.get_connectedValue("\r\n");
				PopupMessage work = new PopupMessage( x,y,body,time,env,fontColor,bgimage);
						
					// Sizes under 50 are ignored, so the designer size is kept.
					if(wid >= 50) work.Width = wid;
					if(hei >= 50) work.Height = hei;

					if(hlink1 != null)
					{
						work.HelpFile1(hlabel1,hlink1);
					}
					return work;
				}
			catch
			{
			}
			return null;
		}

		//［独自変数＆ロジック］スタートx,y
		int _x = 10;
		int _y = 10;
		
		//［独自変数＆ロジック］アイコン情報
		char _icon = 'i';
		
		//［独自変数＆ロジック］カラーインデックス
		MonitoredInt colorIndex = new MonitoredInt(0);

		//［独自変数＆ロジック］データ欄に色を表示するための
		ColorPack _env;

		//［独自変数＆ロジック］待機時間
		int _waitMsec;

		//［独自変数＆ロジック］抑止変数
		int _intav;

		//［独自変数＆ロジック］背景画像
		string _bgImageFile;

		//［独自変数＆ロジック］象徴の画像表示
		PictureBox pictureBox1;

		//［独自変数＆ロジック］選択状態の効果音
		public static string waveFile_i;
		public static string waveFile_w;
		public static string waveFile_q;

		//［独自変数＆ロジック］
		GroupBox groupBox1;
		CheckBox checkBox1;

		//［独自変数＆ロジック］右下隅の画像表示用
		object _rightbottomImageLocker = new object();
		
		//［独自変数＆ロジック］
		DbgLog _log;

		//［独自変数＆ロジック］
		PathGradientBrush _qBrush;

		//［独自変数＆ロジック］
		TextureBrush _br;

		//［独自変数＆ロジック］
		long _iconDispTicks;

		//［独自変数＆ロジック］生成日時
		long _startTicks;

		//［独自変数＆ロジック］
		string _rightbottomImage;

		//［独自変数＆ロジック］
		int _rightbottomImage_offsetX;

		//［独自変数＆ロジック］
		int _rightbottomImage_offsetY;

		//［独自変数＆ロジック］
		int _rightbottomImage_addWidth;

		//［独自変数＆ロジック］
		int _rightbottomImage_addHeight;

		//［独自変数＆ロジック］
		LinkLabel linkLabel1;
		LinkLabel linkLabel2;

		//［独自変数＆ロジック］
		string _helpLink1;
		string _helpLink2;


		//［独自変数＆ロジック］
		PictureBox pictureBox2;


		//［独自変数＆ロジック］
		DLG_link2 mDlg_link2;
		object link2_param;

		public delegate bool DLG_link2(object info);

		//［独自ロジック］
		public PopupMessage(int x,int y,string message,int waitSec,ColorPack env,Color fontColor,string bgImageFile)
		{
			InitializeComponent();

			_startTicks = KjTime.Now;

			_env = env;

			// Waits under two seconds are raised, so waitSec 1 gives _waitMsec 2000.
			if(waitSec < 2) waitSec = 2;
			_waitMsec = waitSec * 1000;

			_intav = 120;

			// A background image that exists gives label1 and checkBox1 the caller's fontColor.
			// Otherwise a dark ColorPack switches the text to white over the dark gradient that
			// Paint draws.
			if(bgImageFile != null && KjFile.Exists(ref bgImageFile,true))
			{
				_bgImageFile = bgImageFile;

				label1.ForeColor = fontColor;
				checkBox1.ForeColor = fontColor;
			}
			else if(_env.IsDark)
			{
				label1.ForeColor = Color.White;
				checkBox1.ForeColor = Color.White;
			}

			// Negative coordinates leave the default position of 10,10.
			if(x >= 0) _x = x;
			if(y >= 0) _y = y;

			// Runs at most once: a leading '!' or '?' selects the warning or question icon and is
			// stripped, so "!Disk full" shows "Disk full" with the warning icon. Any other text
			// keeps the information icon 'i'.
			while(message.Length > 0)
			{
				if(message[0] == '!')
				{
					_icon = '!';
					message = message.Substring(1);
					break;
				}
				if(message[0] == '?')
				{
					_icon = '?';
					message = message.Substring(1);
					break;
				}
				break;
			}
			label1.Text = message;
			
			Thread thread = new Thread(new ThreadStart(this.wait_thread));
			if(thread == null)
			{
				this.Close();
				return;
			}
			thread.IsBackground = true;
			thread.Start();
		}

		//[独自ロジック]アイコンを表示する
		void dispIcon()
		{
			// Draws straight onto pictureBox1 instead of setting Image, so a repaint erases it;
			// dlg_stepUpper redraws it every two seconds.
			Graphics gd = pictureBox1.CreateGraphics();
			if(_icon == 'a') gd.DrawIcon(SystemIcons.Application,0,0);
			else if(_icon == '!') gd.DrawIcon(SystemIcons.Warning,0,0);
			else if(_icon == '?') gd.DrawIcon(SystemIcons.Question,0,0);
			else gd.DrawIcon(SystemIcons.Information,0,0);
			gd.Dispose();
		}

		public bool isDarkBackcolor
		{
			get{ return _env.IsDark; }	
		}

		//［利用外部定義プロパティ］フォントを決める
		public Font MessageFont
		{
			set{ label1.Font = value;}
			get{ return label1.Font; }
		}

		/// <summary>
		/// Any exception from default message processing is swallowed.
		/// </summary>
		protected override void WndProc(ref Message m)
		{
			try
			{
				base.WndProc (ref m);
			}
			catch{}
		}


		/// <summary>
		/// 破棄する際に、Windows Form デザイナで使用すべきリソースを解放します。
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}
		private System.Windows.Forms.ProgressBar progressBar1;
		private System.Windows.Forms.ProgressBar progressBar2;
		private System.Windows.Forms.Label label1;
		private CircButton circButton1;
		private CircButton circButton2;
		private System.ComponentModel.Container components = null;
		private System.Windows.Forms.ProgressBar progressBar3;
		private System.Windows.Forms.ProgressBar progressBar4;

		#region Windows Form デザイナで生成されたコード 
		/// <summary>
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を
		/// コード エディタで修正しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.progressBar2 = new System.Windows.Forms.ProgressBar();
			this.label1 = new System.Windows.Forms.Label();
			this.circButton1 = new DalteNo.Forms.CircButton();
			this.circButton2 = new DalteNo.Forms.CircButton();
			this.progressBar3 = new System.Windows.Forms.ProgressBar();
			this.progressBar4 = new System.Windows.Forms.ProgressBar();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.checkBox1 = new System.Windows.Forms.CheckBox();
			this.linkLabel1 = new System.Windows.Forms.LinkLabel();
			this.pictureBox2 = new System.Windows.Forms.PictureBox();
			this.linkLabel2 = new System.Windows.Forms.LinkLabel();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.groupBox1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
			this.SuspendLayout();
			// 
			// progressBar1
			// 
			this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right));
			this.progressBar1.Location = new System.Drawing.Point(232, 8);
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(145, 12);
			this.progressBar1.Step = 1;
			this.progressBar1.TabIndex = 2;
			// 
			// progressBar2
			// 
			this.progressBar2.Anchor = ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left));
			this.progressBar2.Location = new System.Drawing.Point(0, 198);
			this.progressBar2.Name = "progressBar2";
			this.progressBar2.Size = new System.Drawing.Size(145, 12);
			this.progressBar2.Step = 1;
			this.progressBar2.TabIndex = 4;
			// 
			// label1
			// 
			this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.label1.BackColor = System.Drawing.Color.Transparent;
			this.label1.Font = new System.Drawing.Font("MS UI Gothic", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(128)));
			this.label1.ForeColor = System.Drawing.Color.Black;
			this.label1.Location = new System.Drawing.Point(48, 40);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(324, 117);
			this.label1.TabIndex = 3;
			this.label1.UseMnemonic = false;
			// 
			// circButton1
			// 
			this.circButton1.Anchor = ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right));
			this.circButton1.BackColor = System.Drawing.Color.White;
			this.circButton1.BackColor2 = System.Drawing.Color.YellowGreen;
			this.circButton1.BorderWidth = 4F;
			this.circButton1.Font = new System.Drawing.Font("MS UI Gothic", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(128)));
			this.circButton1.FontNormalColor = System.Drawing.Color.Black;
			this.circButton1.FontPushedColor = System.Drawing.Color.Yellow;
			this.circButton1.Location = new System.Drawing.Point(347, 184);
			this.circButton1.MouseDownColor = System.Drawing.Color.MidnightBlue;
			this.circButton1.MouseOver2Color = System.Drawing.Color.Yellow;
			this.circButton1.MouseOvertColor = System.Drawing.Color.White;
			this.circButton1.Name = "circButton1";
			this.circButton1.Opacity = 1F;
			this.circButton1.Size = new System.Drawing.Size(48, 23);
			this.circButton1.TabIndex = 7;
			this.circButton1.Text = "OK";
			this.circButton1.TextPosX = 10;
			this.circButton1.TextPosY = 5;
			this.circButton1.UseVisualStyleBackColor = false;
			this.circButton1.Click += new System.EventHandler(this.circButton1_Click);
			// 
			// circButton2
			// 
			this.circButton2.BackColor = System.Drawing.Color.White;
			this.circButton2.BackColor2 = System.Drawing.Color.YellowGreen;
			this.circButton2.BorderWidth = 4F;
			this.circButton2.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.circButton2.Font = new System.Drawing.Font("MS UI Gothic", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(128)));
			this.circButton2.FontNormalColor = System.Drawing.Color.Black;
			this.circButton2.FontPushedColor = System.Drawing.Color.Yellow;
			this.circButton2.Location = new System.Drawing.Point(2, 4);
			this.circButton2.MouseDownColor = System.Drawing.Color.MidnightBlue;
			this.circButton2.MouseOver2Color = System.Drawing.Color.Yellow;
			this.circButton2.MouseOvertColor = System.Drawing.Color.White;
			this.circButton2.Name = "circButton2";
			this.circButton2.Opacity = 1F;
			this.circButton2.Size = new System.Drawing.Size(48, 23);
			this.circButton2.TabIndex = 0;
			this.circButton2.Text = "Copy";
			this.circButton2.TextPosX = 8;
			this.circButton2.TextPosY = 5;
			this.circButton2.UseVisualStyleBackColor = false;
			this.circButton2.Click += new System.EventHandler(this.circButton2_Click);
			// 
			// progressBar3
			// 
			this.progressBar3.Anchor = ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left));
			this.progressBar3.Location = new System.Drawing.Point(146, 198);
			this.progressBar3.Name = "progressBar3";
			this.progressBar3.Size = new System.Drawing.Size(145, 12);
			this.progressBar3.Step = 1;
			this.progressBar3.TabIndex = 5;
			// 
			// progressBar4
			// 
			this.progressBar4.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right));
			this.progressBar4.Location = new System.Drawing.Point(86, 8);
			this.progressBar4.Name = "progressBar4";
			this.progressBar4.Size = new System.Drawing.Size(145, 12);
			this.progressBar4.Step = 1;
			this.progressBar4.TabIndex = 1;
			// 
			// pictureBox1
			// 
			this.pictureBox1.BackColor = System.Drawing.Color.Transparent;
			this.pictureBox1.Location = new System.Drawing.Point(4, 40);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(40, 40);
			this.pictureBox1.TabIndex = 1000;
			this.pictureBox1.TabStop = false;
			// 
			// groupBox1
			// 
			this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.groupBox1.BackColor = System.Drawing.Color.Transparent;
			this.groupBox1.Controls.Add(this.checkBox1);
			this.groupBox1.Location = new System.Drawing.Point(2, 178);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Size = new System.Drawing.Size(339, 34);
			this.groupBox1.TabIndex = 6;
			this.groupBox1.TabStop = false;
			this.groupBox1.Visible = false;
			// 
			// checkBox1
			// 
			this.checkBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.checkBox1.Location = new System.Drawing.Point(6, 12);
			this.checkBox1.Name = "checkBox1";
			this.checkBox1.Size = new System.Drawing.Size(327, 16);
			this.checkBox1.TabIndex = 0;
			this.checkBox1.UseVisualStyleBackColor = true;
			this.checkBox1.CheckedChanged += new System.EventHandler(this.checkBox1_CheckedChanged);
			// 
			// linkLabel1
			// 
			this.linkLabel1.Anchor = ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left));
			this.linkLabel1.AutoSize = true;
			this.linkLabel1.BackColor = System.Drawing.Color.Transparent;
			this.linkLabel1.Font = new System.Drawing.Font("MS UI Gothic", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(128)));
			this.linkLabel1.Location = new System.Drawing.Point(44, 164);
			this.linkLabel1.Name = "linkLabel1";
			this.linkLabel1.Size = new System.Drawing.Size(72, 13);
			this.linkLabel1.TabIndex = 4;
			this.linkLabel1.TabStop = true;
			this.linkLabel1.Text = "linkLabel1";
			this.linkLabel1.Visible = false;
			this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
			// 
			// pictureBox2
			// 
			this.pictureBox2.Anchor = ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right));
			this.pictureBox2.BackColor = System.Drawing.Color.Transparent;
			this.pictureBox2.Location = new System.Drawing.Point(328, 105);
			this.pictureBox2.Name = "pictureBox2";
			this.pictureBox2.Size = new System.Drawing.Size(70, 70);
			this.pictureBox2.TabIndex = 1001;
			this.pictureBox2.TabStop = false;
			this.pictureBox2.Visible = false;
			this.pictureBox2.Click += new System.EventHandler(this.pictureBox2_Click);
			// 
			// linkLabel2
			// 
			this.linkLabel2.Anchor = ((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left));
			this.linkLabel2.AutoSize = true;
			this.linkLabel2.BackColor = System.Drawing.Color.Transparent;
			this.linkLabel2.Font = new System.Drawing.Font("MS UI Gothic", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(128)));
			this.linkLabel2.Location = new System.Drawing.Point(126, 164);
			this.linkLabel2.Name = "linkLabel2";
			this.linkLabel2.Size = new System.Drawing.Size(72, 13);
			this.linkLabel2.TabIndex = 5;
			this.linkLabel2.TabStop = true;
			this.linkLabel2.Text = "linkLabel2";
			this.linkLabel2.Visible = false;
			this.linkLabel2.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkLabel2_LinkClicked);
			// 
			// PopupMessage
			// 
			this.AcceptButton = this.circButton1;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
			this.BackColor = System.Drawing.Color.White;
			this.CancelButton = this.circButton2;
			this.ClientSize = new System.Drawing.Size(400, 216);
			this.ControlBox = false;
			this.Controls.Add(this.linkLabel2);
			this.Controls.Add(this.pictureBox2);
			this.Controls.Add(this.linkLabel1);
			this.Controls.Add(this.groupBox1);
			this.Controls.Add(this.pictureBox1);
			this.Controls.Add(this.progressBar4);
			this.Controls.Add(this.progressBar3);
			this.Controls.Add(this.circButton2);
			this.Controls.Add(this.circButton1);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.progressBar2);
			this.Controls.Add(this.progressBar1);
			this.ForeColor = System.Drawing.Color.Black;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.Name = "PopupMessage";
			this.Load += new System.EventHandler(this.PopupMessage_Load);
			this.Paint += new System.Windows.Forms.PaintEventHandler(this.PopupMessage_Paint);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.PopupMessage_Closing);
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.groupBox1.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
		
		//［）ウィンドウ局所関数抑止］
		private void PopupMessage_Load(object sender, System.EventArgs e)
		{
			// Applies the position saved by the constructor once the form loads.
			this.Left = _x;
			this.Top  = _y;
		}

		//［）ボタンのクリック］
		private void circButton1_Click(object sender, System.EventArgs e)
		{
			// Reports the checkbox state to DispEnd handlers. Setting _waitMsec to -1 makes every
			// sum check in wait_thread true, so the popup closes within one half-step and
			// dlg_stepUpper stops updating.
			DispEndEventArgs e2 = new DispEndEventArgs(checkBox1.Checked);
			OnDispEnd(e2);
			_waitMsec = -1;
		}

		//［）ボタンのクリック］
		private void circButton2_Click(object sender, System.EventArgs e)
		{
			try
			{
				// The true argument keeps the copied text on the clipboard after the application
				// exits; clipboard failures are ignored.
				Clipboard.SetDataObject(label1.Text,true);
			}
			catch{}
			
			DispEndEventArgs e2 = new DispEndEventArgs(checkBox1.Checked);
			OnDispEnd(e2);
			
			_waitMsec = -1;
		}

		private void playSound()
		{
			string w = null;
			// Picks the static wave file for the current icon; a null entry means no sound.
			if(_icon == 'i')
			{
				w = waveFile_i;
			}
			else if(_icon == '!')
			{
				w = waveFile_w;
			}
			else if(_icon == '?')
			{
				w = waveFile_q;
			}
			if(w == null) return;

			_env.playSound(w,true);
		}
		
		//［独自ロジック］
		private void wait_thread()
		{
			// sum counts milliseconds slept, not real time, so the wait ends when the sleeps add
			// up to _waitMsec.
			int sum = 0;
			
			playSound();

			// An interval outside 10..3000 ms falls back to 100.
			if(_intav < 10 || _intav > 3000) _intav = 100;
			
			int av1 = _intav / 2;

			while(sum < _waitMsec)
			{
				// Each cycle posts an update for bar 1 to 4, then sleeps two half-steps. With
				// _intav 120 and a 5 s wait, av1 is 60, each bar is updated every 480 ms, and the
				// loop stops after 84 sleeps (5040 ms).
				for(int cycle = 1;cycle <= 4;++cycle)
				{
					stepUpper(cycle);
					Thread.Sleep(av1);
					sum += av1;
					if(sum >= _waitMsec) break;
					Thread.Sleep(av1);
					sum += av1;
					if(sum >= _waitMsec) break;
				}
			}
			// Closing is marshalled to the GUI thread. The direct Close fallback runs only if the
			// delegate itself could not be created.
			DLG_p0 __dlg_0 = null;
			try
			{
				__dlg_0 = new DLG_p0(this.dlg_Close);
				this.BeginInvoke(__dlg_0);
				}
				catch
				{
				}
			if(__dlg_0 == null)
			{
				try
				{
					Close();
				}
				catch{}
			}
			Thread.CurrentThread.Abort();
		}
		
		//［独自ロジック］
		delegate void DLG_p0();
		private void dlg_Close()
		{
			this.Close();
		}

		//［）ウィンドウ局所関数抑止］
		private void PopupMessage_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
		{
			try
			{
				// Without a background image, an 80×60 path-gradient tile flipped in both
				// directions fills the client area. It has darker colours for a dark ColorPack.
				// The brush is built once and kept until Closing disposes it.
				if(_bgImageFile == null)
				{
					if(_qBrush == null)
					{
						//
						//        0     1
						//
						//    3        2
						//
						Point[] pt = new Point[]
						{
							new Point(0 ,0),new Point(0 ,60)
						  ,new Point(80,60),new Point(80,0)
						};
						_qBrush = new PathGradientBrush(pt);
						_qBrush.WrapMode = WrapMode.TileFlipXY;

						if(_env.IsDark)
						{
							_qBrush.CenterColor = Color.Black;
							_qBrush.SurroundColors = new Color[]
							{
								Color.FromArgb(60,0,0),
								Color.FromArgb(0,60,0),
								Color.Black,
								Color.FromArgb(0,0,60)
							};
						}
						else
						{
							_qBrush.CenterColor = Color.AliceBlue;
							_qBrush.SurroundColors = new Color[]
							{
								Color.White,
								Color.Lavender,
								Color.GreenYellow,
								Color.AliceBlue
							};
						}
					}
					e.Graphics.FillRectangle(_qBrush,this.ClientRectangle);
					return;
				}

				// The texture brush is also built once; any failure, such as an unreadable image,
				// is swallowed and leaves the background unpainted.
				if(_br == null)
				{
					Image image1 = Image.FromFile(_bgImageFile);
					_br = new TextureBrush(image1);
					image1.Dispose();
					_br.WrapMode = WrapMode.TileFlipXY;
				}
				e.Graphics.FillRectangle(_br,this.ClientRectangle);
			}
			catch{}
		}
		delegate void DLG_stepUpper(object barId);

		private void stepUpper(int barId)
		{
			// BeginInvoke needs a window handle, so ticks before the handle exists are dropped.
			if(!this.IsHandleCreated) return;

			try
			{
				object[] args = new object[1]{barId};

				DLG_stepUpper __dlg_0 = new DLG_stepUpper(this.dlg_stepUpper);
				this.BeginInvoke(__dlg_0,args);
			}
			catch{}
		}
		
		private void dlg_stepUpper(object barId)
		{
			try
			{
				// Redraws the icon at most once every 2000 ms, because it is drawn without being
				// kept.
				if(KjTime.getDiff_tik2msec(_iconDispTicks) > 2000)
				{
					dispIcon();
					_iconDispTicks = KjTime.Now;
				}
				// After a button sets _waitMsec to -1, only the icon is refreshed, which also
				// avoids dividing by a negative wait below.
				if(_waitMsec < 1) return;

				draw_rightbottomImage();
				int diffMsec = (int)KjTime.getDiff_tik2msec(_startTicks);
				// par is the elapsed percentage of the wait, for example 3000 ms of 5000 gives 60.
				int par = diffMsec * 100 / _waitMsec;
			
				// From 80 % the opacity falls by 0.03 per percent: par 90 gives d3 30 and Opacity
				// 0.7, and par 100 gives 0.4.
				if(par >= 80)
				{
					int d2 = Math.Abs(80 - par);
					int d3 = d2 * 60 / 20;
					double d4 = ((double)d3 / 100);
					double dW = (1 - d4);
					
					if(Opacity != dW) Opacity = dW;
				}
				// A par above 100 makes ProgressBar.Value throw, and the catch swallows it.
				int bar = (int)barId;
				if(bar == 1) progressBar1.Value = par;
				else if(bar == 2) progressBar2.Value = par;
				else if(bar == 3) progressBar3.Value = par;
				else if(bar == 4) progressBar4.Value = par;
			}
			catch{}

		}
		
		//［利用外部定義プロパティ］
		public string RightbottomImage
		{
			// Shares its lock with draw_rightbottomImage, which runs on the GUI thread, so the
			// path is never read halfway through a change.
			set
			{
				lock(_rightbottomImageLocker)
				{
					_rightbottomImage = value;
				}
			}
		}
		
		//［利用外部定義プロパティ］
		public void RightbottomImage_preset(int offsetx,int add_w,int offsety,int add_h)
		{
			// The values are added to pictureBox2's current bounds on the next draw and then reset
			// to zero. For example, offsetx -20 with add_w 20 moves the 70-wide box from 328 to
			// 308 and widens it to 90.
			lock(_rightbottomImageLocker)
			{
				_rightbottomImage_offsetX = offsetx;
				_rightbottomImage_addWidth = add_w;
				_rightbottomImage_offsetY = offsety;
				_rightbottomImage_addHeight = add_h;
			}
		}
		
		/// <summary>
		/// Runs once per request: a missing file, a completed draw or an exception each clear
		/// _rightbottomImage, so a new path must be set to draw again.
		/// </summary>
		private void draw_rightbottomImage()
		{
			lock(_rightbottomImageLocker)
			{
				string __procId = "[draw_rightbottomImage]";
				try
				{
					if(_rightbottomImage == null) return;
					if(_log != null) 
					{
						log(__procId + KjString.str_Enter);
					}
					if(!KjFile.Exists(_rightbottomImage,true))
					{
						_rightbottomImage = null;
						return;
					}
					if(_rightbottomImage_offsetX != 0) pictureBox2.Left += _rightbottomImage_offsetX;
					if(_rightbottomImage_addWidth != 0) pictureBox2.Width += _rightbottomImage_addWidth;
					if(_rightbottomImage_offsetY != 0) pictureBox2.Top += _rightbottomImage_offsetY;
					if(_rightbottomImage_addHeight != 0) pictureBox2.Height += _rightbottomImage_addHeight;

					_rightbottomImage_offsetX = 0;
					_rightbottomImage_addWidth = 0;
					_rightbottomImage_offsetY = 0;
					_rightbottomImage_addHeight = 0;

					float aAttr = 1.0f;
					ImageAttributes iA = get_imAttr(aAttr);
					
					string d = KjFormCls.drawPicBox(_rightbottomImage,pictureBox2,true,iA,true);
					
					if(_log != null) 
					{
						log(__procId + " drawPicBox() returned " + d);
					}
					_rightbottomImage = null;
					if(_log != null) 
					{
						log(__procId + KjString.str_End);
					}
				}
				catch(Exception ex)
				{
					_rightbottomImage = null;
					eLog(__procId + ex.ToString());
					return;
				}
			}
		}
		/// <summary>
		/// Builds an identity colour matrix whose alpha factor is aValue, so 1.0 draws the image
		/// unchanged and 0.5 at half opacity.
		/// </summary>
		private ImageAttributes get_imAttr(float aValue)
		{
			ColorMatrix cm = new ColorMatrix();
				cm.Matrix00 =  1.0F;
				cm.Matrix11 =  1.0F;
				cm.Matrix22 =  1.0F;
				cm.Matrix33 =  aValue;
				cm.Matrix44 =  1.0F;

			ImageAttributes imgAttrib = new ImageAttributes();
				imgAttrib.SetColorMatrix(cm);

			return imgAttrib;
		}
		
		//［利用外部定義static関数］外部フォームGUIスレッドを利用する
		//mode:  フォームの配置に関するopt指定
		//0000 0000 0000 0001 
		//          ｜｜◆ 外部フォームの左端-15,上端-15に配置
		//          ｜｜◆ 外部フォームの左端+15,上端+15に配置
		//          ｜｜◆ 独立型タスクバーフォームとする
		//          ｜｜◇ 通常式のアプリケーションフォームとする
		//          ｜｜◆ トップモストフォームとする
		//          ｜｜◇ トップモストフォームではない
		//          ｜｜◆ 幅800dotに設定する
		//          ｜｜◆ 幅700dotに設定する
		//          ｜｜◆ 幅600dotに設定する
		//          ｜｜◆ 幅500dotに設定する
		//          ｜｜◆ 縦長にする
		//          ｜｜◆ 不透明度85にする
		//          ｜｜◆ ShowDialogによって表示する
		public enum DispMode : ushort {None = 0,PosOutside = 1,PosInside = 2,TopLevel = 4,TopMost = 8,TopLevelTopMost = 12,
									   /// <summary>
									   /// dlg_execBy checks the widths in the order 800, 700, 600,
									   /// 500 and the first one set wins; WideHeight doubles the
									   /// height and Opacity85 sets 0.85.
									   /// </summary>
									   Width800 = 16,WideHeight = 32,Width700 = 64,Width600 = 128,Width500 = 256,Height400 = 512,
									   Opacity85 = 4096,asDialog = 32768,
									   // Names the callers use: aliases over the bits above where they mean the same, else None.
									   OnTop = TopMost,TopParent = TopLevel,Wide = Width800,
									   Default = None,Normal = None,Always = None,POPUP_EV = None,POPUP_MSG_MODE = None,MOD_WAITinGUI = None,
									   Error = None,error = None,ErrorColor = None,NG = None,_DefaltForNG = None,Ok = None,INFO = None,
									   Information = None,hint = None,prompt = None,Help = None,OKbutton_AlertColor = None,TO_GREEN = None,
									   BLACK_BACK = None,NO_SOUND = None,f_noTimeString = None,ER_NEWLINE_OK = None,
									   Center = None,cent = None,NearCenter = None,YCenter = None,Center_Caption = None,TopRight_Caption = None,
									   WorkArea_LowerRight = None,MistLeft = None,Cover_owner = None,ActiveWindow = None,NoActive = None,
									   Up_DontFocus = None,Up_NoFocus = None,WidthSpecified = None,ExpandWidth = None,ExpandWColumn = None,
									   DialogFrame = None,FormResizable = None,Movable = None,Minimal = None,ScrollBar = None,EdiTbox = None,
									   NowrapCopy = None,modeless = None,DelayClose = None,DispMinutes = None,noAutoClose = None,Info_noAuto = None,
									   CanNotAutoCancel = None,AfterLimit = None,ShrinkTime = None,FadeOut_Wait = None,alwaysUpdateAndFadeoutMode = None,
									   showMax20sec_and_slowUpDw = None,QuickSilver = None,nibbling1 = None,NotEasyIdleTimer = None,
									   AUTO_DEL_DELAY_RETURN = None,EXIT_BY_CLOSE_1ST = None,OffBtn = None,ButtonDisabled = None,EventButton = None,
									   OpenDirOnDesktopButton = None,ASK_ABORT = None,BOTH = None,REPLACE_OR_NOTHING = None,MslidNotChange = None};
		public static bool execBy_DLG(Form form,string message,int dispTime,DispMode mode,ColorPack env)
		{
			// Queues a popup without help links.
			return execBy_DLG(form,message,dispTime,mode,env,null,null);
		}
		/// <summary>
		/// Returns true once the popup is queued on form's GUI thread, not when it is shown. A null
		/// env becomes a white ColorPack, and a null form ends in the catch and returns false.
		/// </summary>
		public static bool execBy_DLG(Form form,string message,int dispTime,DispMode mode,ColorPack env,string helpLabel,string helpLink)
		{
			try
			{
				uint x = 0;
				uint y = 0;
				if(env == null) env = new ColorPack("white",null);

				// A non-positive Left or Top is sent as 0. Packing puts x in the high 16 bits:
				// Left 300 and Top 200 give xy 19661000.
				if(form.Left > 0) x = (uint)form.Left;
				if(form.Top  > 0) y = (uint)form.Top;
				uint xy = ((x<<16) | (y & 0xFFFF));
				
				object[] args = new object[7]{message,dispTime,xy,mode,env,helpLabel,helpLink};
				
				DLG_execBy _dlg = new DLG_execBy(dlg_execBy);
				
				form.BeginInvoke(_dlg,args);

				return true;
			}
			catch{}
			return false;
		}
		delegate void DLG_execBy(object str,object dispTime,object xy,object modeFlags,object o_env,object o_helpTxt,object o_helpTgt);
		/// <summary>
		/// Runs on the calling form's GUI thread, so the popup's window belongs to that thread.
		/// </summary>
		private static void dlg_execBy(object str,object dispTime,object xy,object modeFlags,object o_env,object o_helpTxt,object o_helpTgt)
		{
			try
			{
				int t = (int)dispTime;
				DispMode flags = (DispMode)modeFlags;
				ColorPack env = (ColorPack)o_env;

				uint v1 = (uint)xy;
				int x = (int)(v1 >> 16);
				int y = (int)(v1 & 0xFFFF);

				// PosOutside and PosInside shift by -15 and +15, so both together cancel. A form
				// at 0,0 with PosOutside gives -15, which the constructor turns into 10.
				if((flags & DispMode.PosOutside) == DispMode.PosOutside)
				{
					x -= 15;
					y -= 15;
				}
				if((flags & DispMode.PosInside) == DispMode.PosInside)
				{
					x += 15;
					y += 15;
				}
				
				PopupMessage f = new PopupMessage(x,y,(string)str,t,env);
				
				if((flags & DispMode.TopLevel) == DispMode.TopLevel) f.TopLevel = true;
				if((flags & DispMode.TopMost) == DispMode.TopMost) f.TopMost = true;

				// Doubles the current height, so the designer's 216 becomes 432.
				if((flags & DispMode.WideHeight) == DispMode.WideHeight) f.Height = f.Height << 1;
						
				if((flags & DispMode.Width800) == DispMode.Width800) f.Width = 800;
				else if((flags & DispMode.Width700) == DispMode.Width700) f.Width = 700;
				else if((flags & DispMode.Width600) == DispMode.Width600) f.Width = 600;
				else if((flags & DispMode.Width500) == DispMode.Width500) f.Width = 500;

				if((flags & DispMode.Opacity85) == DispMode.Opacity85) f.Opacity = 0.85;

				// Help links are set only when both the label and the target are given.
				if(o_helpTxt != null && o_helpTgt != null)
				{
					try
					{
						f.HelpFile1(o_helpTxt as string,o_helpTgt as string);
					}
					catch{}
				}

				// asDialog blocks that GUI thread until the popup closes.
				if((flags & DispMode.asDialog) == DispMode.asDialog) f.ShowDialog();
				else f.Show();
			}
			catch{}
		}

		/// <summary>
		/// Releases the cached background brushes; a failed Dispose is ignored.
		/// </summary>
		private void PopupMessage_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if(_qBrush != null)
			{
				try
				{
					_qBrush.Dispose();
				}
				catch{}
				_qBrush = null;
			}
			if(_br != null)
			{
				try
				{
					_br.Dispose();
				}
				catch{}
				_br = null;
			}
		}

		//［）ウィンドウ局所関数抑止］
		private void checkBox1_CheckedChanged(object sender, System.EventArgs e)
		{
		}
		//［ユーザーイベント拡張］
		//イベントハンドラ
		public delegate void DispEndEventHandler(object sender,DispEndEventArgs e);
		/// <summary>
		/// The event accessors and addEv_OnDispEnd/remEv_OnDispEnd all work on this single
		/// delegate.
		/// </summary>
		private DispEndEventHandler _dispEndHandler;
		public event DispEndEventHandler OnDispEndHandler
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				_dispEndHandler += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				_dispEndHandler -= value;
			}
		}
		//イベント登録
		public void addEv_OnDispEnd(DispEndEventHandler hdr)
		{
			_dispEndHandler += hdr;
		}
		//イベント削除
		public void remEv_OnDispEnd(DispEndEventHandler hdr)
		{
			_dispEndHandler -= hdr;
		}
		//イベント発生
		protected void OnDispEnd(DispEndEventArgs e)
		{
			// Raised only from the OK and Copy clicks, so a popup that times out closes without
			// raising DispEnd.
			if(_dispEndHandler != null)
			{
				_dispEndHandler(this,e);
			}
		}
		
		//［利用外部定義メソッド］
		public void useCheckBox(string mess)
		{
			// Shows the checkbox group at the bottom and hides bars 3 and 4; its Checked state is
			// passed in DispEndEventArgs.
			groupBox1.Visible = true;
			progressBar3.Visible = false;
			progressBar4.Visible = false;
			checkBox1.Text = mess;
		}

		//［利用外部定義メソッド］
		public void HelpFile1(string label,string helpfile)
		{
			// A label for which isNOZLS is true hides the link and clears its target; otherwise
			// the target is stored as given.
			if(KjString.isNOZLS(label))
			{
				_helpLink1 = null;
				linkLabel1.Visible = false;
				return;
			}
			_helpLink1 = helpfile;
			linkLabel1.Text = label;
			linkLabel1.Visible = true;
		}
		
		//［利用外部定義メソッド］
		public void HelpFile2(string label,string helpfile)
		{
			// Same as HelpFile1 for the second link; a target set here takes priority over a
			// callback from set_link2.
			if(KjString.isNOZLS(label))
			{
				_helpLink2 = null;
				linkLabel2.Visible = false;
				return;
			}
			_helpLink2 = helpfile;
			linkLabel2.Text = label;
			linkLabel2.Visible = true;
		}

		private void linkLabel1_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			// Hands the stored target to the ColorPack to open.
			if(_helpLink1 == null) return;
			_env.execWebApp(_helpLink1,true);
		}

		private void pictureBox2_Click(object sender, System.EventArgs e)
		{
			pictureBox2.Visible = false;
		}

		private void linkLabel2_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			try
			{
				// A help target takes priority over the callback. The callback runs on a
				// background thread so it cannot block the GUI.
				if(_helpLink2 != null)
				{
					if(_env != null)
					{
						_env.execWebApp(_helpLink2,true);
					}
					return;
				}
				if(mDlg_link2 != null)
				{
					Thread thread = new Thread(new ThreadStart(this.link2_th));
					thread.IsBackground = true;
					thread.Start();
					return;
				}
			}
			catch{}
		}

		private void link2_th()
		{
			try
			{
				Thread.Sleep(0);
				// A callback that is null or returns false disables the link: the delegate is
				// cleared and the label is hidden on the GUI thread.
				if(mDlg_link2 == null)
				{
					this.BeginInvoke(new DLG_p0(this.dlg_hideLink2));
					return;
				}
				if(!mDlg_link2(link2_param))
				{
					mDlg_link2 = null;
					this.BeginInvoke(new DLG_p0(this.dlg_hideLink2));
				}
			}
			catch{}
		}

		private void dlg_hideLink2()
		{
			linkLabel2.Visible = false;
		}

		//［利用外部定義メソッド］
		public void set_link2(string label,object link2_param,DLG_link2 dlg)
		{
			try
			{
				// A null dlg hides the link; a null label keeps the current text.
				mDlg_link2 = dlg;
				this.link2_param = link2_param;
				if(dlg == null) 
				{
					linkLabel2.Visible = false;
					return;
				}
				linkLabel2.Visible = true;
				if(label != null) linkLabel2.Text = label;
			}
			catch{}
		}
	}
}
