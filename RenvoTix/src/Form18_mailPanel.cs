/*
 * A tabbed text-viewer window. Each addTab call builds a page with a read-only title strip above a
 * scrolling content box and selects it, and the triangle button removes whichever page is
 * selected. Position and size come either from the constructor or, when both coordinates are
 * negative, from the form18.* values kept in _f1.Reg. Load applies them, and FormClosing writes
 * them back before raising the close event. Tab headers are owner-drawn, and _f1 supplies logging,
 * registry and colours to every step.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO.Compression;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Security.Principal;

using TorveNix;
using KjFormClassNs;
using DalteNo.Forms;

namespace RenvoTix
{
	public partial class Form18_mailPanel : Form
	{
		/// <summary>
		/// When _f1.Log is null the message is dropped silently; eLog differs only by the "[!]"
		/// prefix that marks errors.
		/// </summary>
		private void log(string mess)
		{
			if (_f1.Log == null)
				return;
			_f1.Log.wLog("[Form18_mailPanel]" + mess);
		}
		private void eLog(string str)
		{
			if (_f1.Log == null)
				return ;
			_f1.Log.wLog("[!][Form18_mailPanel]" + str);
		}

		#region delegate/event

		public delegate void Form18CloseEventHandler(object sender, Form18CloseEventArgs e);
		/// <summary>
		/// Backing delegate for the close event; the event accessors and the addEv/remEv methods
		/// all combine into this same field, so a handler added twice is called twice.
		/// </summary>
		private Form18CloseEventHandler ae;

		protected void OnForm18Close(Form18CloseEventArgs e)
		{
			if (ae != null)
			{
				ae(this, e);
			}
		}

		public event Form18CloseEventHandler OnForm18CloseHandler
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add { ae += value; }
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove { ae -= value; }
		}
		public void addEv_OnForm18Close( Form18CloseEventHandler hdr )
		{
			ae += hdr;
		}
		public void remEv_OnForm18Close( Form18CloseEventHandler hdr )
		{
			ae -= hdr;
		}
		#endregion delegate/event

		private Form1 _f1;
		private Font _tFont;
		private Font _cFont;
		/// <summary>
		/// Starts at 1 and only ever increases, so page names stay distinct after closes: open
		/// three tabs, close one, and the next is still Page4.
		/// </summary>
		private int _panel2TabNum = 1;
		private bool _saveFormLocationOnClosing;

		private bool _isCanceled = false;
		private object _userObj;

		private int _x;
		private int _y;
		/// <summary>
		/// -1 means no stored size; adjust_form ignores any value below its minimums, so -1 leaves
		/// the designer size.
		/// </summary>
		private int _width = -1;
		private int _height = -1;

		public Form18_mailPanel(int x, int y, Form1 f1, String formTitle, Font tFont, Font cFont, Object userObj, bool saveFormLocationOnClosing)
		{
			_f1 = f1;
			_tFont = tFont;
			_cFont = cFont;
			_userObj = userObj;
			_saveFormLocationOnClosing = saveFormLocationOnClosing;

			InitializeComponent();
			this.Text = formTitle;

			// Only when both are negative are stored values read, and location saving is forced
			// on. If just one is negative, e.g. x=-1, y=50, adjust_form ignores both and places
			// the form 10 pixels in from the main form.
			if( x < 0 && y < 0 ){
				_saveFormLocationOnClosing = true;
				_x = _f1.Reg.get_asInt("form18.location_x",-1);
				_y = _f1.Reg.get_asInt("form18.location_y", -1);
				_width = _f1.Reg.get_asInt("form18.width",-1);
				_height = _f1.Reg.get_asInt("form18.height",-1);
			} else {
				_x = x;
				_y = y;
			}
			// Owner drawing is what makes tabControl1_DrawItem run for each header.
			tabControl1.DrawMode = TabDrawMode.OwnerDrawFixed;

			this.panel2.BackColor = _f1.Colors.Back0;
			this.panel2.ForeColor = _f1.Colors.Font0;
		}

		private void Form18_mailPanel_Load(object sender, EventArgs e)
		{
			adjust_form();
		}

		/// <summary>
		/// Runs from Load, after the handle exists, so the Left, Top and size set here are not
		/// overridden by the designer values; any exception is swallowed and the form stays where
		/// Windows put it.
		/// </summary>
		private void adjust_form()
		{
			string logTag = "[adjust_form]";
			try
			{
				//
				// panelの上に座標を設定
				if (_x < 0 || _y < 0)
				{
					this.Left = _f1.Left + 10;
					this.Top = _f1.Top + 10;
				}else{
					if( _f1.DebugNow )
						log( logTag + " _x=" + _x + ", _y=" + _y);
					this.Left = _x;
					this.Top = _y;
				}
				// Stored sizes under 400 by 350 are skipped, e.g. a saved width of 300 keeps the
				// designer width.
				if( _width >= 400 )
				{
					this.Width = _width;
				}
				if( _height >= 350 )
				{
					this.Height = _height;
				}
			}
			catch
			{
			}
		}
		/// <summary>
		/// タブを追加する
		/// </summary>
		/// <param name="title"></param>
		/// <param name="contents"></param>
		/// <param name="readOnly"></param>
		/// <returns></returns>
		public bool addTab(string title, string contents, bool readOnly)
		{
			// Returns false if suspending layout fails, or if adding the page throws here.
			// addTabPage catches its own errors and its bool result is not checked, so the counter
			// and selection still advance after its failure.
			bool ret = true;
			try
			{
				this.SuspendLayout();
			}
			catch { ret = false; }
			if( ret == false )
				return ret;

			try
			{
				addTabPage(_panel2TabNum, title, contents, readOnly );

				_panel2TabNum++;
				// Selects the newest page, which is always last.
				tabControl1.SelectedIndex = tabControl1.TabCount-1;
			}
			catch (Exception ex)
			{
				ret = false;
				eLog("[addTab]" + ex.ToString());
			}
			try
			{
				// Resumes layout even after a failed add, balancing the successful SuspendLayout
				// above.
				this.ResumeLayout();
			}
			catch { }
			return ret;
		}
		
		private bool addTabPage(int tabNum, String title, String contents, bool readOnly)
		{
			string logTag = "[addTabPage]";
			TabPage newTab = new TabPage();
			TextBox tBox1 = new TextBox();
			TextBox tBox3 = new TextBox();


			try
			{
				log( logTag + " Enter, tabNum=" + tabNum);
				//
				// panel2
				//
				this.tabControl1.Controls.Add(newTab);
				int xMargin = 8;
				int yMargin = 25;

				newTab.Controls.Add(tBox1);
				newTab.Controls.Add(tBox3);
				newTab.Location = new System.Drawing.Point(4, 21);
				newTab.Name = "tabPage" + tabNum;
				newTab.Padding = new System.Windows.Forms.Padding(3);
				// Page size derives from the control minus margins: with tabControl1 at 382x261
				// the page is 374x236.
				newTab.Size = new System.Drawing.Size(tabControl1.Width-xMargin, tabControl1.Height - yMargin );
				newTab.TabIndex = 0;
				newTab.Text = "Page" + tabNum;
				newTab.UseVisualStyleBackColor = true;
				newTab.BackColor = _f1.Colors.Back1;
				newTab.ForeColor = _f1.Colors.Font0;

				//
				// tBox1
				//
				int margin4 = 8;
				tBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
									| System.Windows.Forms.AnchorStyles.Right)));

				tBox1.Location = new System.Drawing.Point(4, 7);
				tBox1.Name = "tab" + tabNum + "Title";
				tBox1.Size = new System.Drawing.Size(newTab.Width - margin4, _tFont.Height + 2);
				tBox1.TabIndex = 0;
				tBox1.TabStop = false;
				tBox1.Text = title;
				tBox1.ReadOnly = true;
				tBox1.BackColor = _f1.Colors.Back0;
				tBox1.ForeColor = _f1.Colors.Font0;
				tBox1.BorderStyle = BorderStyle.None;
				tBox1.Font = _tFont;

				//
				// tBox3
				//
				int start_y = 7 + tBox1.Height + 4;
				int height = newTab.Height - start_y - 2;
				tBox3.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
									| System.Windows.Forms.AnchorStyles.Left)
									| System.Windows.Forms.AnchorStyles.Right)));
				tBox3.Location = new System.Drawing.Point(4, start_y );
				tBox3.Multiline = true;
				tBox3.Name = "tab" + tabNum + "Contents";
				tBox3.Size = new System.Drawing.Size( newTab.Width - margin4, height );
				tBox3.TabIndex = 1;
				tBox3.Text = contents;
				tBox3.ReadOnly = readOnly;
				tBox3.ScrollBars = System.Windows.Forms.ScrollBars.Both;
				tBox3.BackColor = _f1.Colors.Back0;
				tBox3.ForeColor = _f1.Colors.Font0;
				tBox3.Font = _cFont;


				// Stored in Tag so the shortcut helper stays referenced for as long as its page
				// exists.
				TxtBoxShortcut	tboxShortcut = new TxtBoxShortcut(this, tBox3, _f1.Colors);
				newTab.Tag = tboxShortcut;

				log( logTag + KjString.str_End);
				return true;
			}
			catch (Exception ex)
			{
				eLog("[addTabPage]" + ex.ToString());
			}
			return false;
		}

		/// <summary>
		/// 選択されているタブを閉じる
		/// </summary>
		private void tabPanel_closeThisTab(object sender, EventArgs e)
		{
			// With no tab selected, SelectedIndex is -1, RemoveAt throws and the catch ignores it.
			// The removed page is disposed along with its text boxes.
			try
			{
				TabPage closedTab = tabControl1.SelectedTab;
				tabControl1.TabPages.RemoveAt(tabControl1.SelectedIndex);
				closedTab.Dispose();
				int tabCount = tabControl1.TabCount;
			}
			catch { }
		}
		/// <summary>
		/// 選択されているタブは太字・黒にしたい
		/// 選択されていないタブは、イタリック・薄くする
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void tabControl1_DrawItem(object sender, DrawItemEventArgs e)
		{
			// Fonts and brushes are created per header draw and released in the second try block.
			// isDisposeFnt is true only for a font built here, so the framework's e.Font is never
			// disposed.
			string logTag = "[tabControl1_DrawItem]";
			StringFormat		stringFormat = null;
			Brush				backBrush = null;
			Brush				backBrush2 = null;
			Brush				textBrush = null;
			Font				fnt = null;
			bool				isDisposeFnt = false;
			try
			{
				// Only the selected header gets a plain Back1 fill; the others get a
				// black-to-SeaGreen gradient with light blue text, so exactly one of the two back
				// brushes is non-null.
				if (e.Index == tabControl1.SelectedIndex)
				{
 					try
					{
						//
						// e.Font.Style | FontStyle.Bold;は既にオブジェクトが破棄されていると思われる状態で
						// 実行するとOutOfMemoryExceptionになるため、回避

						fnt = new Font(e.Font, FontStyle.Bold);
						isDisposeFnt = true;
					}
					catch
					{
						fnt = e.Font;
						isDisposeFnt = false;
					}
					backBrush = null;
					backBrush2 = new SolidBrush(_f1.Colors.Back1);
					textBrush = new SolidBrush(_f1.Colors.Font0);
				}else{
					try
					{
						//
						// e.Font.Style | FontStyle.Italic;は既にオブジェクトが破棄されていると思われる状態で
						// 実行するとOutOfMemoryExceptionになるため、回避

						fnt = new Font(e.Font, FontStyle.Italic);
						isDisposeFnt = true;
					}
					catch
					{
						fnt = e.Font;
						isDisposeFnt = false;
					}
					backBrush = new System.Drawing.Drawing2D.LinearGradientBrush(e.Bounds, Color.Black, Color.SeaGreen, 50.0F);
					backBrush2 = null;
					textBrush = new SolidBrush(Color.LightBlue);
				}

				string tabHeaderTitle = tabControl1.TabPages[e.Index].Text;
				stringFormat = new StringFormat();
				stringFormat.Alignment = StringAlignment.Center;

				if (backBrush != null)
					e.Graphics.FillRectangle(backBrush, e.Bounds);

				if (backBrush2 != null)
					e.Graphics.FillRectangle(backBrush2, e.Bounds);

				Rectangle r = e.Bounds;
				// Text is drawn 3 pixels lower than the header bounds and centred horizontally.
				r = new Rectangle(r.X, r.Y + 3, r.Width, r.Height - 3);

				e.Graphics.DrawString(tabHeaderTitle, fnt, textBrush, r, stringFormat);
			}
			catch (Exception ex)
			{
				eLog( logTag + ex.ToString());
			}
			// Cleanup runs even when drawing threw, so no GDI object is left undisposed on that
			// path.
			try
			{
				if (stringFormat != null)
				{
					stringFormat.Dispose();
					stringFormat = null;
				}
				if( isDisposeFnt )
				{
					fnt.Dispose();
					fnt = null;
				}

				if (textBrush != null)
				{
					textBrush.Dispose();
					textBrush = null;
				}
				if (backBrush != null)
				{
					backBrush.Dispose();
					backBrush = null;
				}
				if (backBrush2 != null)
				{
					backBrush2.Dispose();
					backBrush2 = null;
				}
			}
			catch (Exception ex)
			{
				eLog(logTag + ex.ToString());
			}
		}
		#region フォーム閉ざし

		private void Form18_mailPanel_FormClosed(object sender, FormClosedEventArgs e)
		{

		}

		//フォーム閉ざしのイベント
		private void Form18_mailPanel_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Size is saved on every close, but location only when requested or when the
			// constructor loaded it from the registry; values are stored as strings and read back
			// with get_asInt.
			try{
				_f1.Reg.setString("form18.width", this.Width.ToString() );
				_f1.Reg.setString("form18.height", this.Height.ToString() );

				if( _saveFormLocationOnClosing )
				{
					_f1.Reg.setString("form18.location_x", this.Left.ToString() );
					_f1.Reg.setString("form18.location_y", this.Top.ToString() );
				}

				// Handlers receive an empty status, the _isCanceled flag and the constructor's
				// userObj. Errors are swallowed and e.Cancel is never set, so closing always
				// proceeds.
				String		closeStatus = "";
			
				Form18CloseEventArgs	e1 = new Form18CloseEventArgs(
					closeStatus, _isCanceled, _userObj);
				OnForm18Close(e1);
			}
			catch{
			}
		}
		#endregion フォーム閉ざし
	}
}
