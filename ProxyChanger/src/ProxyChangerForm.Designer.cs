using System;
using System.Text;
using System.Collections.Generic;
using TorveNix;
using KjFormClassNs;
using System.Windows.Forms;

namespace ProxyChanger
{
    public class ProxyChangerForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// 必要なデザイナー変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースを破棄する場合は true を指定し、その他の場合は false を指定します。</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region フォーム デザイナーで生成されたコード

        /// <summary>
        /// デザイナー サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProxyChangerForm));
            this.kjButton1 = new DalteNo.Forms.KjButton();
            this.kjButton2 = new DalteNo.Forms.KjButton();
            this.comboBox1 = new System.Windows.Forms.ComboBox();
            this.kjTriangleButton1 = new DalteNo.Forms.KjTriangleButton();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.checkBox1 = new System.Windows.Forms.CheckBox();
            this.comboBox2 = new System.Windows.Forms.ComboBox();
            this.checkBox2 = new System.Windows.Forms.CheckBox();
            this.label3 = new System.Windows.Forms.Label();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.button1 = new System.Windows.Forms.Button();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // kjButton1
            // 
            this.kjButton1.BorderWidth = 4F;
            this.kjButton1.DisableLedColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(0)))), ((int)(((byte)(44)))));
            this.kjButton1.Font = new System.Drawing.Font("MS UI Gothic", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.kjButton1.InnerRecOffsetX = 5;
            this.kjButton1.InnerRecOffsetY = 5;
            this.kjButton1.Location = new System.Drawing.Point(0, 0);
            this.kjButton1.Margin = new System.Windows.Forms.Padding(0);
            this.kjButton1.Name = "kjButton1";
            this.kjButton1.Size = new System.Drawing.Size(75, 36);
            this.kjButton1.TabIndex = 0;
            this.kjButton1.Text = "解除";
            this.kjButton1.TextPosX = 20;
            this.kjButton1.TextPosY = 12;
            this.toolTip1.SetToolTip(this.kjButton1, "プロキシを使用しない (Disable Http-Proxy)");
            this.kjButton1.UseVisualStyleBackColor = true;
            this.kjButton1.Click += new System.EventHandler(this.kjButton1_Click);
            // 
            // kjButton2
            // 
            this.kjButton2.BorderWidth = 4F;
            this.kjButton2.DisableLedColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(0)))), ((int)(((byte)(44)))));
            this.kjButton2.Font = new System.Drawing.Font("MS UI Gothic", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.kjButton2.InnerRecOffsetX = 5;
            this.kjButton2.InnerRecOffsetY = 5;
            this.kjButton2.Location = new System.Drawing.Point(75, 0);
            this.kjButton2.Margin = new System.Windows.Forms.Padding(0);
            this.kjButton2.Name = "kjButton2";
            this.kjButton2.Size = new System.Drawing.Size(75, 36);
            this.kjButton2.TabIndex = 1;
            this.kjButton2.Text = "設定";
            this.kjButton2.TextPosX = 20;
            this.kjButton2.TextPosY = 12;
            this.toolTip1.SetToolTip(this.kjButton2, "プロキシを使用する (Enable Http-Proxy)");
            this.kjButton2.UseVisualStyleBackColor = true;
            this.kjButton2.Click += new System.EventHandler(this.kjButton2_Click);
            // 
            // comboBox1
            // 
            this.comboBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.comboBox1.BackColor = System.Drawing.Color.MidnightBlue;
            this.comboBox1.Font = new System.Drawing.Font("MS UI Gothic", 11.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.comboBox1.ForeColor = System.Drawing.SystemColors.ControlLightLight;
            this.comboBox1.FormattingEnabled = true;
            this.comboBox1.Items.AddRange(new object[] {
            "",
            "http=localhost:5678",
            "http=localhost:5678;https=localhost:6789"});
            this.comboBox1.Location = new System.Drawing.Point(54, 62);
            this.comboBox1.Margin = new System.Windows.Forms.Padding(0);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new System.Drawing.Size(270, 23);
            this.comboBox1.TabIndex = 2;
            this.comboBox1.Visible = false;
            // 
            // kjTriangleButton1
            // 
            this.kjTriangleButton1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.kjTriangleButton1.BorderWidth = 1F;
            this.kjTriangleButton1.Font = new System.Drawing.Font("MS UI Gothic", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.kjTriangleButton1.HoverFtColor = System.Drawing.Color.Orchid;
            this.kjTriangleButton1.Location = new System.Drawing.Point(250, 0);
            this.kjTriangleButton1.Name = "kjTriangleButton1";
            this.kjTriangleButton1.NormalFtColor = System.Drawing.Color.Black;
            this.kjTriangleButton1.Size = new System.Drawing.Size(75, 36);
            this.kjTriangleButton1.TabIndex = 3;
            this.kjTriangleButton1.Text = "CLOSE";
            this.kjTriangleButton1.TextPosX = 10;
            this.kjTriangleButton1.TextPosY = 12;
            this.toolTip1.SetToolTip(this.kjTriangleButton1, "タスクトレイに収納します。再表示はトレイのアイコンをクリックします。");
            this.kjTriangleButton1.Triangle_Direction = 7;
            this.kjTriangleButton1.Triangle_Width = 14;
            this.kjTriangleButton1.TriangleDisableColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(0)))), ((int)(((byte)(44)))));
            this.kjTriangleButton1.TriangleOnColor = System.Drawing.Color.Magenta;
            this.kjTriangleButton1.UseVisualStyleBackColor = true;
            this.kjTriangleButton1.Click += new System.EventHandler(this.kjTriangleButton1_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("MS UI Gothic", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.label1.ForeColor = System.Drawing.SystemColors.ControlLightLight;
            this.label1.Location = new System.Drawing.Point(2, 66);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(48, 15);
            this.label1.TabIndex = 4;
            this.label1.Text = "Proxy";
            this.toolTip1.SetToolTip(this.label1, "プロキシサーバとポートの設定 (Http-Proxy Server and Port)");
            this.label1.Visible = false;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("MS UI Gothic", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.label2.ForeColor = System.Drawing.SystemColors.ControlLightLight;
            this.label2.Location = new System.Drawing.Point(2, 96);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(39, 15);
            this.label2.TabIndex = 6;
            this.label2.Text = "例外";
            this.toolTip1.SetToolTip(this.label2, "右のテキストエリアに、プロキシを使用しないでアクセスするサイトを記述します");
            this.label2.Visible = false;
            // 
            // textBox1
            // 
            this.textBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBox1.BackColor = System.Drawing.Color.Black;
            this.textBox1.Font = new System.Drawing.Font("MS UI Gothic", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.textBox1.ForeColor = System.Drawing.Color.White;
            this.textBox1.Location = new System.Drawing.Point(46, 94);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(278, 102);
            this.textBox1.TabIndex = 7;
            this.textBox1.Visible = false;
            this.textBox1.VisibleChanged += new System.EventHandler(this.textBox1_VisibleChanged);
            // 
            // checkBox1
            // 
            this.checkBox1.AutoSize = true;
            this.checkBox1.BackColor = System.Drawing.Color.Transparent;
            this.checkBox1.ForeColor = System.Drawing.Color.MintCream;
            this.checkBox1.Location = new System.Drawing.Point(161, 12);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Size = new System.Drawing.Size(72, 16);
            this.checkBox1.TabIndex = 8;
            this.checkBox1.Text = "詳細設定";
            this.toolTip1.SetToolTip(this.checkBox1, "プロキシ例外の設定など");
            this.checkBox1.UseVisualStyleBackColor = false;
            this.checkBox1.CheckedChanged += new System.EventHandler(this.checkBox1_CheckedChanged);
            // 
            // comboBox2
            // 
            this.comboBox2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.comboBox2.BackColor = System.Drawing.Color.Black;
            this.comboBox2.Font = new System.Drawing.Font("MS UI Gothic", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.comboBox2.ForeColor = System.Drawing.SystemColors.ControlLightLight;
            this.comboBox2.FormattingEnabled = true;
            this.comboBox2.Items.AddRange(new object[] {
            "",
            "autoconfig.example.com"});
            this.comboBox2.Location = new System.Drawing.Point(102, 204);
            this.comboBox2.Margin = new System.Windows.Forms.Padding(0);
            this.comboBox2.Name = "comboBox2";
            this.comboBox2.Size = new System.Drawing.Size(222, 21);
            this.comboBox2.TabIndex = 9;
            this.comboBox2.Visible = false;
            // 
            // checkBox2
            // 
            this.checkBox2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.checkBox2.AutoSize = true;
            this.checkBox2.BackColor = System.Drawing.Color.Transparent;
            this.checkBox2.ForeColor = System.Drawing.Color.WhiteSmoke;
            this.checkBox2.Location = new System.Drawing.Point(3, 208);
            this.checkBox2.Name = "checkBox2";
            this.checkBox2.Size = new System.Drawing.Size(94, 16);
            this.checkBox2.TabIndex = 11;
            this.checkBox2.Text = "自動構成URL";
            this.toolTip1.SetToolTip(this.checkBox2, "自動構成スクリプトを使用するときは、チェックを入れます");
            this.checkBox2.UseVisualStyleBackColor = false;
            this.checkBox2.Visible = false;
            this.checkBox2.CheckedChanged += new System.EventHandler(this.checkBox2_CheckedChanged);
            // 
            // label3
            // 
            this.label3.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.label3.AutoSize = true;
            this.label3.BackColor = System.Drawing.Color.Transparent;
            this.label3.Font = new System.Drawing.Font("MS UI Gothic", 9.75F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.label3.ForeColor = System.Drawing.Color.WhiteSmoke;
            this.label3.Location = new System.Drawing.Point(101, 209);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(103, 13);
            this.label3.TabIndex = 12;
            this.label3.Text = "(Autoconfig URL)";
            this.label3.Visible = false;
            // 
            // button1
            // 
            this.button1.BackColor = System.Drawing.Color.Black;
            this.button1.ForeColor = System.Drawing.Color.White;
            this.button1.Location = new System.Drawing.Point(5, 115);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(35, 23);
            this.button1.TabIndex = 13;
            this.button1.Text = "例";
            this.toolTip1.SetToolTip(this.button1, "Example: プロキシ例外の設定例");
            this.button1.UseVisualStyleBackColor = false;
            this.button1.Visible = false;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.ContextMenuStrip = this.contextMenuStrip1;
            this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            this.notifyIcon1.Text = "プロキシ変更";
            this.notifyIcon1.Visible = true;
            this.notifyIcon1.MouseClick += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseClick);
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItem1});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(127, 26);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(126, 22);
            this.toolStripMenuItem1.Text = "終了 (E&xit)";
            this.toolStripMenuItem1.Click += new System.EventHandler(this.toolStripMenuItem1_Click);
            // 
            // ProxyChangerForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(325, 228);
            this.Controls.Add(this.button1);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.checkBox2);
            this.Controls.Add(this.comboBox2);
            this.Controls.Add(this.checkBox1);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.kjTriangleButton1);
            this.Controls.Add(this.comboBox1);
            this.Controls.Add(this.kjButton2);
            this.Controls.Add(this.kjButton1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(333, 80);
            this.Name = "Form1";
            this.Opacity = 0.01;
            this.ShowInTaskbar = false;
            this.Text = "Windowsプロキシ設定の変更 (IE, Chrome, etc)";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion       

        #region Fields etc.
        private DalteNo.Forms.KjButton kjButton1;
        private DalteNo.Forms.KjButton kjButton2;
        private System.Windows.Forms.ComboBox comboBox1;
        private DalteNo.Forms.KjTriangleButton kjTriangleButton1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.CheckBox checkBox1;
        private System.Windows.Forms.ComboBox comboBox2;
        private System.Windows.Forms.CheckBox checkBox2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.ToolTip toolTip1;
        /// <summary>
        /// コマンドコールにおいて使用する文字列ライン。
        /// </summary>
        private string[] _cmds;
        /// <summary>
        /// フォームの色設定。
        /// </summary>
        private ColorPack _env;
        /// <summary>
        /// 作業フォルダを指定するファイルから読み込んだ値。
        /// </summary>
        private string baseDir;
        /// <summary>
        /// 初期値: 
        /// <code>Software\Microsoft\Windows\CurrentVersion\Internet Settings</code>
        /// 。
        /// </summary>
        private string rkey_inetSettings = "Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings";
        /// <summary>
        /// プロキシの有効(1)・無効(0)がセットされています
        /// </summary>
        private int regv_ProxyEnable;
        /// <summary>
        /// プロキシ設定のホスト・ポートがセットされています
        /// </summary>
        private string regv_ProxyServer;
        /// <summary>
        /// 例外URL(;区切り、部分一致はアスタリスク)
        /// </summary>
        private string regv_ProxyOverride;
        /// <summary>
        /// 自動設定のURLがセットされています
        /// </summary>
        private string regv_AutoConfigURL;
        /// <summary>
        /// dialogModeで起動しているかどうか
        /// </summary>
        private bool dialogMode = false;
        private bool showDetail = false;

        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem toolStripMenuItem1;
        private Button button1;
        #endregion

        /// <summary>
        /// コンストラクタ。
        /// メンバ変数baseDirに値を取得するとともに、起動時引数に応じてフォームを初期化します。
        /// </summary>
        public ProxyChangerForm() {
            //基本フォルダを読み込む
            string bdfile = TorveNix.KjDir.AssemblyDir + "\\ELVATO_HOME.cfg";
            baseDir = TorveNix.KjLog.readFile2(bdfile, null, null, true);
            //起動時引数をもらう
            _cmds = System.Environment.GetCommandLineArgs();
            //文字列配列の最低限を確認する
            if (_cmds == null) {
                //全くありえない
                this.dialogMode = true;
            } else {
                if (_cmds.Length < 2) {
                    //ダイアログ形式
                    this.dialogMode = true;
                }
            }
            //
            if (_cmds.Length == 2 && TorveNix.KjString.isEquals_igC(_cmds[1], "dialog-detail")) {
                this.dialogMode = true;
                this.showDetail = true;
            }
            if (this.dialogMode) {
                InitializeComponent();
            } else {
                InitializeComponent_simple();
            }
            //ダイアログモードではなく、コマンドのCall
            if (!this.dialogMode) {
                System.Threading.Thread th1 = new System.Threading.Thread(this.commandMode_th);
                th1.IsBackground = true;
                th1.Start();

            }
        }

        /// <summary>
        /// デリゲートをフォームのスレッドで非同期に実行します。
        /// </summary>
        private void execDlg(DLG_p0 mDLG) {
            try {
                while (!this.IsHandleCreated && !this.IsDisposed) { System.Threading.Thread.Sleep(20); } // the command thread, started in the constructor, can finish before Application.Run has made the handle
                this.BeginInvoke(mDLG);
            } catch {
            }
        }

        /// <summary>
        /// コマンドコールの場合の起動スレッド
        /// </summary>
        private void commandMode_th() {
            try {
                //はじめに設定を読み込んで、どのような状態なのか確認する。
                string rv = this.read_currentSettings(false);//フォームに反映しない

                // 前回の設定と、初期設定の確認と保存。初期設定は初回のみ。
                if (rv.StartsWith(KjString.OK_PREFIX)) { //設定を取得できている場合
                    //設定値を保存する。プロキシサーバや例外リストまで
                    //--->初回のみ取得する
                    this.save_settings(false, "初期設定", false);
                    //--->毎回更新する
                    this.save_settings(false, "前回の設定", true);
                }

                //dstファイル準備
                string fname = null;
                fname = _cmds[1];
                string[] saki = KjFile.get_fInfStrings(fname);
                if (KjDir.Exists(saki[0], false) == false) {
                    saki[0] = KjDir.myDocDir;
                }
                if (saki[1].Length < 1) {
                    saki[1] = "proxyChangerResult";
                }
                if (saki[2].Length < 1) {
                    saki[2] = "tmp";
                }
                fname = saki[0] + "\\" + saki[1] + "." + saki[2];


                //コマンド番目が[ON][OFF][SET][設定ファイルパス]
                if (_cmds.Length < 3) {
                    KjLog xlog = new KjLog(fname, true);
                    if (!xlog.writeText_openAfresh("UTF-8", false)) {
                        MessageBox.Show("file? " + xlog.FileName + ", fInf[0]=" + saki[0]);
                    }
                    xlog.writeText_one(KjString.NG_PREFIX + " _cmds.Length < 3");
                    xlog.Close();
                    this.execDlg(this.dlg_close);
                    return;
                }

                //自動構成を有効にするかしないか・・・。デフォルトではAutoconfig URLがあれば使う
                bool useAutoconfigURL = false;
                string autoconfigURL = regv_AutoConfigURL;
                if (KjString.notNOZLS(autoconfigURL)) {
                    useAutoconfigURL = true;
                }


                //コマンドラインはパラメータを直接渡している。
                if (_cmds[2].Equals("ON", System.StringComparison.OrdinalIgnoreCase)) {
                    rv = proxyChanger.SetProxy("", null, useAutoconfigURL, autoconfigURL);
                    KjLog xlog = new KjLog(fname, true);
                    if (!xlog.writeText_openAfresh("UTF-8", false)) {
                        MessageBox.Show("file? " + xlog.FileName + ", fInf[0]=" + saki[0]);
                    }
                    //
                    xlog.writeText_one(rv);
                    xlog.Close();
                } else if (_cmds[2].Equals("OFF", System.StringComparison.OrdinalIgnoreCase)) {
                    rv = proxyChanger.SetProxy(null, null, useAutoconfigURL, autoconfigURL);
                    KjLog xlog = new KjLog(fname, true);
                    xlog.writeText_openAfresh("UTF-8", false);
                    //
                    xlog.writeText_one(rv);
                    xlog.Close();
                } else if (_cmds[2].Equals("SET", System.StringComparison.OrdinalIgnoreCase)) {
                    string serverPort = "";
                    if (_cmds.Length >= 4 && _cmds[3] != null) {
                        serverPort = _cmds[3];
                    }
                    string exception = regv_ProxyOverride;
                    if (exception == null) {
                        exception = "";
                    }
                    exception = exception.ToLower(System.Globalization.CultureInfo.InvariantCulture);
                    exception = exception.Replace("<local>", "");
                    exception = exception.Replace(";;", ";");
                    exception = exception.Trim(';');
                    while (_cmds.Length >= 5 && _cmds[4] != null) {
                        string src = _cmds[4].Trim(KjString.SpCrLfChars);
                        src = src.Trim(';');
                        if (src.Length < 1) {
                            break;
                        }
                        exception += ";" + src.ToLower(System.Globalization.CultureInfo.InvariantCulture);
                        break;
                    }
                    while (exception.IndexOf(';') >= 0) {
                        //;で配列化し、データを詰め直す
                        char[] sep = new char[] { ';' };
                        string[] divs = exception.Split(sep, StringSplitOptions.RemoveEmptyEntries);
                        if (divs == null || divs.Length < 1) {
                            break;
                        }
                        TorveNix.StringUtil stu = new StringUtil(null, 0);
                        for (int i = 0; i < divs.Length; i++) {
                            if (!stu.Contains(divs[i])) {
                                stu.add(divs[i]);
                            }
                        }
                        exception = stu.get_connectedValue(";", false);
                        break;
                    }

                    rv = proxyChanger.SetProxy(serverPort, exception, false, autoconfigURL);
                    KjLog xlog = new KjLog(fname, true);
                    xlog.writeText_openAfresh("UTF-8", false);
                    //
                    xlog.writeText_one(rv);
                    xlog.Close();

                } else if (KjFile.Exists(_cmds[2], true)) {
                    //設定ファイルを読み込んで適用する
                    rv = this.loadSettingfile_and_setToWindows(_cmds[2]);
                    KjLog xlog = new KjLog(fname, true);
                    xlog.writeText_openAfresh("UTF-8", false);
                    //
                    xlog.writeText_one(rv);
                    xlog.Close();
                } else {
                    KjLog xlog = new KjLog(fname, true);
                    xlog.writeText_openAfresh("UTF-8", false);
                    //
                    xlog.writeText_one(KjString.NG_PREFIX + " ? Command " + _cmds[2]);
                    xlog.Close();
                }

                //設定の検査と保存
                rv = this.read_currentSettings(false);
                if (rv.StartsWith(KjString.OK_PREFIX)) {
                    this.save_settings(false, "最新の設定", true);
                }
                //フォーム終了
                this.execDlg(this.dlg_close);
            } catch {
            }
        }
        /// <summary>
        /// フォーム終了Delegate
        /// </summary>
        private void dlg_close() {
            try {
                this.Close();
            } catch {
            }
        }

        /// <summary>
        /// デリゲート型: 引数、戻り値のない型。
        /// </summary>
        private delegate void DLG_p0();

        /// <summary>
        /// フォーム上での「解除」ボタン押しによる動作処理
        /// </summary>
        private void kjButton1_Click(object sender, EventArgs e) {
            string rv = null;
            try {
                //設定の検査
                rv = this.read_currentSettings(false);//フォームに反映しない

                // 前回の設定を保存
                if (rv.StartsWith(KjString.OK_PREFIX)) {//設定を取得できている場合
                    //設定値を保存する。
                    this.save_settings(false, "前回の設定", true);
                }

                string aConfigURL = null;
                TorveNix.KjString kstr = new KjString(this.comboBox2.Text);
                kstr.Trim(null, TorveNix.KjString.SpCrLfChars);
                aConfigURL = kstr.String;
                bool useAConfigURL = false;
                if (this.checkBox2.Visible) {
                    useAConfigURL = this.checkBox2.Checked;
                } else {
                    if (KjString.notNOZLS(aConfigURL)) {
                        useAConfigURL = true;
                    }
                }
                rv = proxyChanger.SetProxy(null, null, useAConfigURL, aConfigURL);
                if (!rv.StartsWith(KjString.OK_PREFIX)) {
                    this.kjButton1.LED_Checked = false;
                    this.kjButton2.LED_Checked = false;
                    MessageBox.Show(this, rv);
                } else {
                    this.kjButton1.LED_Checked = true;
                    this.kjButton2.LED_Checked = false;
                }
                //設定の検査とフォーム内容の更新
                rv = this.read_currentSettings(true);
                if (rv.StartsWith(KjString.OK_PREFIX)) {
                    this.save_settings(false, "最新の設定", true);
                }

                string msg = "プロキシ設定を解除しました。" + "\r\n";
                if (KjString.notNOZLS(this.comboBox2.Text)) {
                    KjFormClassNs.PopupMessage pum = new KjFormClassNs.PopupMessage(
                       this.Left + 10, this.Top + 10,
                       msg + "\r\n自動構成が「" + this.comboBox2.Text + "」のURLで有効です。",
                       20, this._env);
                    pum.TopLevel = true;
                    pum.TopMost = true;
                    pum.Opacity = 0.9;
                    pum.Show(this);
                } else {
                    KjFormClassNs.PopupMessage pum = new KjFormClassNs.PopupMessage(
                       this.Left + 10, this.Top + 10,
                       msg,
                       20, this._env);
                    pum.TopLevel = true;
                    pum.TopMost = true;
                    pum.Opacity = 0.85;
                    pum.Show(this);
                }
            } catch (Exception ex) {
                this.kjButton2.LED_Checked = false;
                this.kjButton1.LED_Checked = false;
                MessageBox.Show(this, ex.ToString());
            }
        }

        private void kjButton2_Click(object sender, EventArgs e) {
            string rv = null;
            try {
                string serverPort = null;
                if (this.textBox1.Visible) {
                    KjString kstr = new KjString(this.textBox1.Text);
                    kstr.Trim("", KjString.SpCrLfChars);
                    serverPort = kstr.String;
                }
                string comboboxValue = null;
                if (this.comboBox1.Visible) {
                    KjString kstr = new KjString(this.comboBox1.Text);
                    kstr.Trim(null, KjString.SpCrLfChars);
                    comboboxValue = kstr.String;
                }
                //保存された設定を使用するタイプか？
                if (comboboxValue != null && comboboxValue.StartsWith("【既存の設定】", StringComparison.Ordinal)) {
                    KjString ks = new KjString(comboboxValue);
                    ks.useLatter('】');
                    ks.Trim(null, KjString.SpCrLfChars);
                    string fpath = TorveNix.KjDir.LocalAppDataDir + "\\LORROFEN\\Proserpine\\ProxySettings\\" + ks.String + ".txt";
                    string rvs = this.loadSettingfile_and_setToWindows(fpath);
                    //設定の検査とフォーム内容の更新
                    rv = this.read_currentSettings(true);
                    if (rv.StartsWith(KjString.OK_PREFIX)) {
                        this.save_settings(false, "最新の設定", true);
                    }

                    if (rvs.StartsWith(KjString.NG_PREFIX)) {
                        this.kjButton2.LED_Checked = false;
                        this.kjButton1.LED_Checked = false;
                        MessageBox.Show(this, rvs);
                    } else {
                        KjFormClassNs.PopupMessage pum = new KjFormClassNs.PopupMessage(
                            this.Left + 10, this.Top + 10,
                            "既存の設定「" + ks.String + "」で設定しました。",
                            20, this._env);
                        pum.TopLevel = true;
                        pum.TopMost = true;
                        pum.Opacity = 0.9;
                        pum.Show(this);
                    }
                    return;
                }

                //設定の検査
                rv = this.read_currentSettings(false);//フォームに反映しない

                // 前回の設定を保存
                if (rv.StartsWith(KjString.OK_PREFIX)) {//設定を取得できている場合
                    //設定値を保存する。
                    this.save_settings(false, "前回の設定", true);
                }





                //自動構成を有効にするかしないか・・・。
                bool useAutoconfigURL = false;
                TorveNix.KjString autoconfigURL = new KjString(this.comboBox2.Text);
                autoconfigURL.Trim("", TorveNix.KjString.SpCrLfChars);
                if (this.checkBox2.Visible && this.checkBox2.Checked && autoconfigURL.not_NOZLS) {
                    useAutoconfigURL = true;
                }
                if (KjString.isNOZLS(comboboxValue)) {
                    rv = proxyChanger.SetProxy("", null, useAutoconfigURL, autoconfigURL.String);
                } else {
                    rv = proxyChanger.SetProxy(comboboxValue, serverPort, useAutoconfigURL, autoconfigURL.String); 
                }
                if (!rv.StartsWith(KjString.OK_PREFIX)) {
                    this.kjButton2.LED_Checked = false;
                    this.kjButton1.LED_Checked = false;
                    MessageBox.Show(this, rv);
                }
                //設定の検査とフォーム内容の更新
                this.read_currentSettings(true);
                if (rv.StartsWith(KjString.OK_PREFIX)) {
                    this.save_settings(false, "最新の設定", true);
                }
                string msg = "プロキシを設定しました。";
                string floaterMsg = "プロキシを設定しました。" + KjString.CrLf + "(" + this.comboBox1.Text + ")";
                string detail = null;
                if (KjString.notNOZLS(this.regv_ProxyOverride)) {
                    //プロキシ例外(ProxyOverride)がセットされていれば表示
                    if (KjString.notNOZLS(detail)) {
                        detail = detail.Trim(KjString.SpCrLfChars) + KjString.CrLf + KjString.CrLf;
                    }
                    detail += "※プロキシを使用しないサイトがあります。" + KjString.CrLf
                        + this.regv_ProxyOverride.Replace(";", KjString.CrLf);
                }
                if (KjString.notNOZLS(this.regv_AutoConfigURL)) {
                    //自動構成URL(AutoConfigURL)がセットされていれば要注意である
                    if (KjString.notNOZLS(detail)) {
                        detail = detail.Trim(KjString.SpCrLfChars) + KjString.CrLf + KjString.CrLf;
                    }
                    detail += "自動構成が「" + this.comboBox2.Text + "」のURLで有効です、"
                        + "設定事項がWindowsで自動的に上書き(変更)される場合があります。"
                        + "変更を避けるには、「詳細設定」をチェックし、自動構成の欄を空にして設定してください。";
                }
                string detailButton = null;
                if (detail != null) {
                    detailButton = "詳細";
                }
                KjFormClassNs.KjMessageBox kmb = new KjFormClassNs.KjMessageBox(
                    this.Left + 10, this.Top + 10, this._env,
                    "ok", msg, floaterMsg, detailButton, detail, null);
                kmb.TopLevel = true;
                kmb.TopMost = true;
                kmb.Opacity = 0.85;
                kmb.set_autoClose(25 * 1000);
                kmb.Show(this);
            } catch (Exception ex) {
                this.kjButton2.LED_Checked = false;
                this.kjButton1.LED_Checked = false;
                MessageBox.Show(this, ex.ToString());
            }
        }

        private string loadSettingfile_and_setToWindows(string fname) {
            string rv = null;
            try {
                //指定した設定ファイルを読み込む
                rv = this.load_settings(fname);
                //正常に設定ファイルを読み込めた場合のみ適用
                if (rv.StartsWith(TorveNix.KjString.NG_PREFIX)) {
                    rv = TorveNix.KjString.NG_PREFIX + "設定ファイルを読み込めません。\r\n"
                        + "File: " + fname + "\r\n" + rv;
                    return rv;
                }
                string serverPort = null;
                if (this.regv_ProxyEnable == 1) {
                    serverPort = this.regv_ProxyServer;
                    if (serverPort == null) {
                        serverPort = "";
                    }
                }
                string exception = "";
                if (this.regv_ProxyOverride != null) {
                    exception = this.regv_ProxyOverride;
                }
                //自動構成を有効にするかしないか・・・ProxyEnableと等価ではある
                bool useAutoconfigURL = false;
                string autoconfigURL = "";
                if (this.regv_AutoConfigURL != null) {
                    useAutoconfigURL = true;
                    autoconfigURL = this.regv_AutoConfigURL;
                }
                // 前回の設定以外を適用する場合は、現在の内容を前回の設定として保存する。
                string[] fInf = TorveNix.KjFile.get_fInfStrings(fname);
                if (!(fInf[1].Equals("前回の設定", StringComparison.Ordinal))) {
                    //現在の内容をバックアップしておく
                    rv = this.read_currentSettings(false);
                    if (rv.StartsWith(KjString.OK_PREFIX)) { //設定を取得できている場合
                        //設定値を保存する。プロキシサーバや例外リストまで
                        this.save_settings(false, "前回の設定", true);
                    }
                }

                rv = proxyChanger.SetProxy(serverPort, exception, useAutoconfigURL, autoconfigURL);
                return rv;
            } catch (Exception ex) {
                return TorveNix.KjString.NG_PREFIX + ex.ToString();
            }
        }

        /// <summary>
        /// [CLOSE]ボタン押下。
        /// </summary>
        private void kjTriangleButton1_Click(object sender, EventArgs e) {
            try {
                //他のプロセスを確認して、トレイ格納または終了する。
                System.Diagnostics.Process[] ps = null;
                try {
                    // Under Mono the other instances are named mono(-sgen): their command line tells.
                    ps = System.Array.FindAll(System.Diagnostics.Process.GetProcesses(), p => p.ProcessName == "ProxyChanger" || (p.ProcessName.StartsWith("mono") && System.IO.File.Exists("/proc/" + p.Id + "/cmdline") && System.IO.File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains("ProxyChanger.exe")));
                } catch {
                }
                if (ps == null || ps.Length < 1) {
                    MessageBox.Show(this, "Why?");
                    this.Close();
                    return;
                }
                if (ps.Length == 1) { //さすがに自分だとは思うが
                    this.Visible = false;
                    return;
                }
                if (ps.Length >= 2) { //同時に２つプロセスは必要ないぞよという趣旨である
                    this.Close();
                    return;
                }
            } catch (Exception ex) {
                MessageBox.Show(this, ex.ToString());
            }
        }

        private void Form1_Load(object sender, EventArgs e) {
            try {
                if (this.dialogMode) {
                    System.Threading.Thread th1 = new System.Threading.Thread(this.dialogMode_th);
                    th1.IsBackground = true;
                    th1.Start();
                }
            } catch {
            }
        }

        /// <summary>
        /// Formの起動スレッド。
        /// </summary>
        private void dialogMode_th() {
            try {
                //準備完了を独自に確認する
                while (true) {
                    if (this._env == null) {
                        this._env = new ColorPack("color:navy", null);
                    }
                    if (this.IsHandleCreated == false) {
                        System.Threading.Thread.Sleep(50);
                        continue;
                    }
                    break;
                }
                //ここから処理：使用できる設定値および値の探索は下記フォルダ
                StringUtil stu = TorveNix.KjDir.get_fileList(TorveNix.KjDir.LocalAppDataDir + "\\LORROFEN\\Proserpine\\ProxySettings", "*.txt", -1);
                while (stu != null) {
                    string fp = stu.getTop(true);
                    if (fp == null) {
                        break;
                    }
                    if (!(TorveNix.KjFile.Exists(fp, false))) {
                        continue;
                    }
                    string[] fInf = TorveNix.KjFile.get_fInfStrings(fp);
                    if (TorveNix.KjString.isEquals_igC(fInf[2], "txt")) {
                        this.Invoke(new Action(() => this.comboBox1.Items.Add("【既存の設定】 " + fInf[1])));
                    }
                }
                //設定値を現在のレジストリ値から獲得する
                string rv = (string)this.Invoke(new Func<string>(() => this.read_currentSettings(true)));//フォームに反映する

                //文字列の解析自体から失敗することはない、あるとすれば想定しないレジストリ値に触れた場合
                if (rv.StartsWith(KjString.NG_PREFIX)) {
                    MessageBox.Show(rv);
                }
                // 初期設定の生成。初期設定は初回のみ。
                if (rv.StartsWith(KjString.OK_PREFIX)) { //設定を取得できている場合
                    //設定値を保存する。プロキシサーバや例外リストまで
                    //--->初回のみ取得する
                    this.save_settings(false, "初期設定", false);
                }

                this.execDlg(this.dialogMode_enter);                //ここから始まる
            } catch (Exception ex) {
                MessageBox.Show(ex.ToString());
            }
        }
        /// <summary>
        /// 最初のdialogモード起動における配置完了シーケンス。
        /// </summary>
        private void dialogMode_enter() {
            try {
                if (this.showDetail) {
                    this.showDetail = false;//詳細表示は一時的とする
                    this.checkBox1.Checked = true;
                    //説明
                    PopupMessage pum = new PopupMessage(this.Left + 10, this.Top + 10,
                        "変更前のプロキシ設定など、保存されている設定を適用するには、"
                        + "「Proxy」欄から【既存の設定】を選択して [設定]ボタン をクリックします。", 30, this._env);
                    pum.TopLevel = true;//TopMostとしてはならない
                    pum.Show(this);
                } else {
                    this.Height = 80;
                }
                this.Opacity = 0.9;
            } catch {
            }
        }

        /// <summary>
        /// 現在の設定を取得する。
        /// </summary>
        /// <returns>正常時はOK(KjString.OK_PREFIX)</returns>
        private string read_currentSettings(bool change_form) {
            //正常時はOK(KjString.OK_PREFIX)
            Microsoft.Win32.RegistryKey rkey = null;
            try {
                rkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(this.rkey_inetSettings, false);
                if (rkey == null) {
                    return TorveNix.KjString.NG_PREFIX + " ? regkey";
                }
                //順序立てて読み込んでいく(とはいっても任意)
                //ProxyEnableを読み込む
                try {
                    while (true) {
                        object o = rkey.GetValue("ProxyEnable", null);
                        if (o == null) {
                            this.regv_ProxyEnable = 0; //クリアをする
                            if (change_form) {
                                kjButton1.LED_Checked = false;
                                kjButton2.LED_Checked = false;
                            }
                            break;
                        }
                        this.regv_ProxyEnable = (int)o;
                        if (change_form == false) {
                            break;
                        }
                        if (this.regv_ProxyEnable == 1) {
                            kjButton1.LED_Checked = false;
                            kjButton2.LED_Checked = true;//プロキシ有効
                        } else {
                            kjButton1.LED_Checked = true;//プロキシ無効
                            kjButton2.LED_Checked = false;
                        }
                        break;
                    }
                } catch {
                }
                //ProxyServerを読み込む(未設定はOK)
                try {
                    while (true) {
                        object o = rkey.GetValue("ProxyServer", null);
                        if (o == null) {
                            this.regv_ProxyServer = null; //クリアをする
                            if (change_form) {
                                this.comboBox1.Text = "";
                            }
                            break;
                        }
                        this.regv_ProxyServer = o as string;
                        if (change_form == false) {
                            break;
                        }
                        if (this.regv_ProxyServer != null) {
                            this.comboBox1.Text = this.regv_ProxyServer;
                        } else {
                            this.comboBox1.Text = "";
                        }
                        break;
                    }
                } catch {
                }
                //ProxyOverrideを読み込む(未設定はOK)
                try {
                    while (true) {
                        object o = rkey.GetValue("ProxyOverride", null);
                        if (o == null) {
                            this.regv_ProxyOverride = null; //クリアをする
                            if (change_form) {
                                this.textBox1.Text = "";
                            }
                            break;
                        }
                        this.regv_ProxyOverride = o as string;
                        if (change_form == false) {
                            break;
                        }
                        if (this.regv_ProxyOverride != null) {
                            this.textBox1.Text = this.regv_ProxyOverride;
                        } else {
                            this.textBox1.Text = "";
                        }
                        break;
                    }
                } catch {
                }
                //AutoConfigURLを読み込む(未設定はOK)
                try {
                    while (true) {
                        object o = rkey.GetValue("AutoConfigURL", null);
                        if (o == null) {
                            this.regv_AutoConfigURL = null; //クリアをする
                            if (change_form) {
                                this.comboBox2.Text = "";
                                this.label3.Text = "";
                            }
                            break;
                        }
                        this.regv_AutoConfigURL = o as string;
                        if (change_form == false) {
                            break;
                        }
                        if (this.regv_AutoConfigURL != null) {
                            this.comboBox2.Text = this.regv_AutoConfigURL;
                            this.label3.Text = this.regv_AutoConfigURL;
                        } else {
                            this.comboBox2.Text = "";
                            this.label3.Text = "";
                        }
                        break;
                    }
                    //自動構成の有効判定のクリア
                    if (change_form) {
                        this.checkBox2.Checked = false;
                    }
                } catch {
                }
                rkey.Close();
                return TorveNix.KjString.OK_PREFIX;
            } catch (Exception ex) {
                return TorveNix.KjString.NG_PREFIX + ex.ToString();
            }
        }

        /// <summary>
        /// 現在の設定を取得する。その中でもAutoConfigURLだけを取得する。
        /// </summary>
        /// <returns>正常時はAutoConfigURL(文字列)</returns>
        private string read_autoconfigSettings() {
            //正常時はAutoConfigURL(文字列)
            Microsoft.Win32.RegistryKey rkey = null;
            try {
                rkey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(this.rkey_inetSettings, false);
                if (rkey == null) {
                    return null;
                }
                //AutoConfigURLを読み込む(未設定はOK)
                string autoconfigURL = null;
                try {
                    while (true) {
                        object o = rkey.GetValue("AutoConfigURL", null);
                        if (o == null) {
                            break;
                        }
                        autoconfigURL = o as string;
                        break;
                    }
                } catch {
                }
                rkey.Close();
                return autoconfigURL;
            } catch {
            }
            return null;
        }

        /// <summary>
        /// [詳細設定]のチェックON/OFFの処理
        /// </summary>
        private void checkBox1_CheckedChanged(object sender, EventArgs e) {

            if (this.checkBox1.Checked) {
                this.comboBox1.Visible = true;
                this.label1.Visible = true;
                this.textBox1.Visible = true;
                this.label2.Visible = true;
                this.checkBox2.Visible = true;
                if (this.checkBox2.Checked) {
                    //自動構成欄有効をクリックして下さい
                    this.checkBox2.Checked = false;
                } else {
                    this.comboBox2.Visible = false;
                    this.label3.Visible = true;
                }


                //調整
                this.Width += 200;
                this.Height += 200;
            } else {
                this.comboBox1.Visible = false;
                this.label1.Visible = false;
                this.textBox1.Visible = false;
                this.label2.Visible = false;
                this.checkBox2.Visible = false;
                if (this.checkBox2.Checked) {
                    //自動構成欄有効をクリアして下さい
                    this.checkBox2.Checked = false;
                } else {
                    this.comboBox2.Visible = false;
                    this.label3.Visible = false;
                }

                //調整
                this.Width = 333;
                this.Height = 80;
            }
        }
        //
        /// <summary>
        /// コマンドコールの動作中に裏で違う動作をするために設けた簡易フォーム。
        /// </summary>
        private void InitializeComponent_simple() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProxyChangerForm));
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(325, 228);
            this.Name = "Form1";
            this.Opacity = 0.01;
            this.Text = "プロキシ設定の変更";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Autoconfig URL Autoconfig URLの各コンポーネントをセットする関数。
        /// </summary>
        private void checkBox2_CheckedChanged(object sender, EventArgs e) {
            try {
                CheckBox cb = sender as CheckBox;
                if (!(this.checkBox1.Checked)) {
                    this.comboBox2.Visible = false;
                    this.label3.Visible = false;
                } else {
                    if (cb.Checked) {
                        this.comboBox2.Visible = true;
                        this.label3.Visible = false;
                    } else {
                        this.comboBox2.Visible = false;
                        this.label3.Visible = true;
                    }
                }

            } catch {
            }
        }

        /// <summary>
        /// タスクトレイアイコンがクリックされた。
        /// </summary>
        private void notifyIcon1_MouseClick(object sender, MouseEventArgs e) {
            this.read_currentSettings(true);
            this.Visible = true;
            this.Activate();
        }
        /// <summary>
        /// 現在の設定を読み込んで、設定状態を保存する。
        /// </summary>
        /// <param name="useFormvalue">フォーム値使用の場合。falseならregValue</param>
        /// <param name="fnameMid">保存ファイル名(拡張子なし)</param>
        /// <param name="force">既存ファイルがある場合にリネームして上書きするかどうか</param>
        /// <returns></returns>
        private string save_settings(bool useFormvalue, string fnameMid, bool force) {
            string rv = null;
            try {
                string fname = KjDir.LocalAppDataDir + "\\LORROFEN\\Proserpine\\ProxySettings\\" + fnameMid + ".txt";
                if (KjFile.Exists(fname, false)) {
                    //既に無いはず
                    if (force == false) {
                        rv = KjString.NG_PREFIX + "EXI:" + fname;
                        return rv;
                    }
                    //強制的にファイルをリネームする
                    KjFile.Rename(fname, fname + ".bak", true);
                }

                TorveNix.KjLog log = new KjLog(fname, true);
                log.writeText_openAfresh("UTF-8", true);
                string value = "";
                //プロキシサーバ
                if (useFormvalue) {
                    value = this.comboBox1.Text;
                } else {
                    value = this.regv_ProxyServer;
                }
                if (KjString.isNOZLS(value)) {
                    value = "<none>";
                }
                string wx = KjString.yinyangPack("CurrentUser", this.rkey_inetSettings, "ProxyServer", value);
                log.writeText_one(wx);
                //Autoconfig URL
                if (useFormvalue) {
                    value = this.comboBox2.Text;
                } else {
                    value = this.regv_AutoConfigURL;
                }
                if (KjString.isNOZLS(value)) {
                    value = "<none>";
                }
                wx = KjString.yinyangPack("CurrentUser", this.rkey_inetSettings, "AutoConfigURL", value);
                log.writeText_one(wx);
                //プロキシサーバ例外リスト
                if (useFormvalue) {
                    value = this.textBox1.Text;
                } else {
                    value = this.regv_ProxyOverride;
                }
                if (KjString.isNOZLS(value)) {
                    value = "<none>";
                }
                wx = KjString.yinyangPack("CurrentUser", this.rkey_inetSettings, "ProxyOverride", value);
                log.writeText_one(wx);
                //プロキシサーバ ON/OFF
                if (useFormvalue) {
                    if (this.kjButton2.LED_Checked) {
                        value = "1";
                    } else {
                        value = "0";
                    }
                } else {
                    value = this.regv_ProxyEnable.ToString();
                }
                wx = KjString.yinyangPack("CurrentUser", this.rkey_inetSettings, "ProxyEnable", value);
                log.writeText_one(wx);

                log.Close();
                rv = KjString.OK_PREFIX + "NEW:" + log.FileName;
            } catch (Exception ex) {
                rv = TorveNix.KjString.NG_PREFIX + ex.ToString();
            }
            return rv;
        }

        /// <summary>
        /// 設定ファイル(Proxy, AutoConfig URL, ProxyOverride, ProxyEnable)を第一引数ファイルから読んでメンバに保存する関数。
        /// </summary>
        /// <param name="fname">読み込み設定ファイルパス</param>
        /// <returns>正常時はOK(KjString.OK_PREFIX)</returns>
        private string load_settings(string fname) {
            try {
                string wxLine;
                TorveNix.KjLog lgg = new KjLog(fname, false);
                TorveNix.StringUtil lines = lgg.readFile(null, false, null);
                if (lines == null) {
                    return TorveNix.KjString.NG_PREFIX + "NOFILE:" + fname;
                }
                int found = 0;  //ProxyServer 0x1, AutoconfigURL 0x2, ProxyOverride 0x4, ProxyEnable 0x8
                while ((wxLine = lines.getTop(true)) != null) {
                    string[] divs = KjString.yinyangUnpack(wxLine);
                    while (divs != null) {
                        if (divs.Length < 4 || divs[2] == null || divs[3] == null) {
                            break;
                        }
                        if (divs[2].Equals("ProxyServer", StringComparison.OrdinalIgnoreCase)) {
                            if (divs[3].Equals("<none>", StringComparison.OrdinalIgnoreCase)) {
                                this.regv_ProxyServer = "";
                            } else {
                                this.regv_ProxyServer = divs[3];
                            }
                            found |= 0x1;
                            break;
                        }
                        if (divs[2].Equals("AutoConfigURL", StringComparison.OrdinalIgnoreCase)) {
                            if (divs[3].Equals("<none>", StringComparison.OrdinalIgnoreCase)) {
                                this.regv_AutoConfigURL = null;
                            } else {
                                this.regv_AutoConfigURL = divs[3];
                            }
                            found |= 0x2;
                            break;
                        }
                        if (divs[2].Equals("ProxyOverride", StringComparison.OrdinalIgnoreCase)) {
                            if (divs[3].Equals("<none>", StringComparison.OrdinalIgnoreCase)) {
                                this.regv_ProxyOverride = "";
                            } else {
                                this.regv_ProxyOverride = divs[3];
                            }
                            found |= 0x4;
                            break;
                        }
                        if (divs[2].Equals("ProxyEnable", StringComparison.OrdinalIgnoreCase)) {
                            if (divs[3].Equals("1", StringComparison.Ordinal)) {
                                this.regv_ProxyEnable = 1;
                            } else {
                                this.regv_ProxyEnable = 0;
                            }
                            found |= 0x8;
                            break;
                        }
                        break;
                    }
                }
                if (found != 0xF) {
                    return TorveNix.KjString.NG_PREFIX + " insufficient, " + found.ToString("X");
                }
                return TorveNix.KjString.OK_PREFIX;
            } catch (Exception ex) {
                return TorveNix.KjString.NG_PREFIX + ex.ToString();
            }
        }

        /// <summary>
        /// 終了
        /// </summary>
        private void toolStripMenuItem1_Click(object sender, EventArgs e) {
            this.Close();
        }

        private void textBox1_VisibleChanged(object sender, EventArgs e) {
            try {
                TextBox wx = sender as TextBox;
                if (wx.Visible) {
                    this.button1.Visible = true;
                } else {
                    this.button1.Visible = false;
                }
            } catch {
            }
        }

        static readonly string[] standardProxyExceptinalHosts = new string[] { "*.windowsupdate.com", "Windowsアップデート", "*.mizuhobank.co.jp", "みずほ銀行", "*.smbc.co.jp", "SMBC(三井住友)銀行", "*.adobe.com", "Adobe (Flashなど)" };
        private string standardProxyExceptinalHosts_getSettingString(ref StringBuilder userInfo) {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < standardProxyExceptinalHosts.Length; i += 2) {
                if (i != 0) {
                    sb.Append(";");
                    if (userInfo != null) {
                        userInfo.Append(KjString.CrLf);
                    }
                }
                sb.Append(standardProxyExceptinalHosts[i]);
                if (userInfo != null) {
                    userInfo.Append(standardProxyExceptinalHosts[i + 1]);
                    userInfo.Append("　(");
                    userInfo.Append(standardProxyExceptinalHosts[i]);
                    userInfo.Append(")");
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// 例外サイト適用例
        /// </summary>
        private void button1_Click(object sender, EventArgs e) {
            try {
                StringBuilder userInfo = new StringBuilder();
                string excList = this.standardProxyExceptinalHosts_getSettingString(ref userInfo);
                this.textBox1.Text = excList;
                int x = this.Left + 10;
                int y = this.Top + 10;
                PopupMessage pum = new PopupMessage(x, y,
                           "【例外の設定例】" + KjString.CrLf +
                           "以下のサイトには、プロキシ(プライベートプロキシ)を経由しないでアクセスする設定です。" + KjString.CrLf +
                           KjString.CrLf + userInfo.ToString(), 50, this._env);
                pum.TopLevel = true;
                pum.TopMost = true;
                pum.Opacity = 0.9;
                pum.Width = 450;
                pum.Height = 450;
                pum.Show(this);

            } catch {
            }
        }
    }
}
