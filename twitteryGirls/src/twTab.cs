/*
 * Builds an extra tab page at run time by copying the size and position of template controls, then
 * exposes its controls and per-tab data to the main form. create holds a lock shared by every
 * instance and runs _create, which builds the post grid and both group boxes before putting
 * everything on a new TabPage. Each control's Tag carries this instance's page id, and most events
 * are passed to the main form with that control as sender. removeTab_from_tabCtrl moves the
 * selection first, then empties and removes the page. grBox2_adjust_initParams must run before
 * grBox2_adjust places the repost buttons.
 */
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Kj = TorveNix.KjString;

namespace twitteryGirls {
	/// <summary>
	/// One instance owns one dynamically built tab page and every control on it. Nothing on the
	/// page exists until create has run, so the control fields and the properties that wrap them
	/// are null before that.
	/// </summary>
	public class TwTab {
		 //
		//  Constructors
		//
		public TwTab(twGirlsForm f1, TorveNix.DbgLog log, TabControl tabCtrl) {
		   // The form is used for its tooltips, its Env and the event handlers that most controls
		   // here are wired to.
		   _f1      = f1;
		   _log     = log;
			// This TabControl receives the new page; selectPrevTab and removeTab_from_tabCtrl work
			// on its page list by index.
			_tabCtrl = tabCtrl;
			
			// The page id comes from the static counter shared by every instance. It later becomes
			// the Tag of every control, part of the page name and part of the page's TabIndex.
			_pageId = SeqNum.readAndAdd(1);

		}//End of Constructor
		/// <summary>
		/// Static, so one counter serves every instance; it is seeded with 2, and NextPageId reads
		/// it without advancing it.
		/// </summary>
		private static TorveNix.MonitoredInt SeqNum = new TorveNix.MonitoredInt(2); // 1 は mainPage なので・・・
		/// <summary>
		/// One static lock for all instances, taken around the page-list work in create,
		/// selectPrevTab and removeTab_from_tabCtrl, so these methods never change the TabControl's
		/// pages at the same time on different threads.
		/// </summary>
		private static readonly object _tabCtrl_Locker = new object();
		private twGirlsForm _f1;
		private TabControl _tabCtrl;
		private TabPage _newTab;
		private int _pageId;
		/// <summary>
		/// Returns the shared counter's current value; reading it does not change the counter.
		/// </summary>
		public static int NextPageId {
			get {
				return SeqNum.Value;
			}
		}
		public int PageId {
			get {
				return this._pageId;
			}
		}

		//
		//  TabControl 修正
		//
		public string removeTab_from_tabCtrl() {
			//
			const string METHOD_NAME = "[removeTab_from_tabCtrl]";
			// The selection is moved to a neighbouring tab before this page is removed.
			// selectPrevTab takes and releases the shared lock on its own, so it is called before
			// this method takes the lock. Success returns Kj.OK_PREFIX alone; an exception outside
			// the inner try blocks returns Kj.NG_PREFIX followed by the exception text instead of
			// throwing.
			try {
				//
				int ret = selectPrevTab(this._newTab.Text);
				if (twGirlsForm.DebugNow) {
					log(METHOD_NAME + " selectPrevTab() returned " + ret);
				}
				//
				log(METHOD_NAME + " TwTab._tabCtrl_Locker Locking...");
				lock (_tabCtrl_Locker) {
					// Layout is suspended on the form and the tab control while the page is
					// emptied and removed, so layout runs once at the end rather than after each
					// change.
					this._f1.SuspendLayout();
					this._tabCtrl.SuspendLayout();
					//
					try {
						// Each removal step has its own try with the exception discarded. A
						// failure while emptying the page still lets the page be removed, and
						// layout is resumed either way.
						for (int i = this._newTab.Controls.Count - 1; i >= 0; i--) {
							this._newTab.Controls[i].Dispose();
						}
						this._newTab.Controls.Clear();
					} catch { }
					try {
						this._tabCtrl.Controls.Remove(this._newTab);
					} catch { }
					//
					this._tabCtrl.ResumeLayout(false);
					this._f1.ResumeLayout(false);
					// ResumeLayout(false) on both containers skips an immediate pass; the single
					// PerformLayout on the form then lays out the whole tree once.
					this._f1.PerformLayout();
				}
				log(METHOD_NAME + " TwTab._tabCtrl_Locker UnLocked.");
				//
				return Kj.OK_PREFIX;
			} catch(Exception e) {
				return Kj.NG_PREFIX + e.ToString();
			}
		}
		/// <summary>
		/// Finds the page whose text equals currentTab by ordinal comparison and picks the page to
		/// show instead. The search starts at index 3, so the first three pages are never matched,
		/// and the first match wins if several pages share that text. The chosen index is applied
		/// to SelectedIndex and also returned. Example: with 8 pages and the current one at 6,
		/// index 5 is selected.
		/// </summary>
		public int selectPrevTab(string currentTab) {
			string METHOD_NAME = "[selectPrevTab][now=" + currentTab + "]";
			// idx stays -1 when no page matches. Below, -1 becomes -2 and is raised to 0, so an
			// unmatched name selects the first page.
			int idx = -1;
			try {
				log(METHOD_NAME + " TwTab._tabCtrl_Locker Locking...");
				lock (_tabCtrl_Locker) {
					//
					for(int n =3; n< this._tabCtrl.TabCount; n++) {
						if (this._tabCtrl.TabPages[n].Text.Equals(currentTab, StringComparison.Ordinal) ) {
							idx = n;
							if (twGirlsForm.DebugNow != true) {
								break;
							}
							log(METHOD_NAME + " Current Tab is found, idx=" + idx);
							break;
						}
					}
					//
					if (idx == 4 && this._tabCtrl.TabCount >= 6) {
						idx = 5; // search を開く
					} else {
						idx--;
						if (idx <= 3) {
							idx = 0; // 前のタブが存在しない場合
						}
 					}
				}
				log(METHOD_NAME + " TwTab._tabCtrl_Locker UnLocked.");
				//
				if (twGirlsForm.DebugNow) {
					log(METHOD_NAME + " Setting _tabCtrl.SelectedIndex=" + idx + " ...");
				}
				// SelectedIndex is set after the lock is released. If anything throws, the catch
				// returns whatever idx held at that moment, which can be the raw match index or
				// -1.
				this._tabCtrl.SelectedIndex = idx;
				return idx;
			} catch {
				return idx;
			}
		}
		//
		//  Create
		//
		public string create(string text, TabPage refTab, DataGridView refDgv, GroupBox refGbox1, GroupBox refGbox2) {
			//
			string METHOD_NAME = "[create][" + text + "]";
			//
			string retStr;
			// The whole build runs under the static lock shared with tab removal, so another
			// instance cannot remove a page through these methods while this one is adding its
			// page. The result is whatever _create returned, for example Kj.OK_PREFIX followed by
			// Tab_7 for page id 7. An exception outside _create returns Kj.NG_PREFIX with the
			// exception text.
			try {
				retStr = null;
				//
				log(METHOD_NAME + " TwTab._tabCtrl_Locker Locking...");
				lock (_tabCtrl_Locker) {
					retStr = _create(text, refTab, refDgv, refGbox1, refGbox2);
				}
				log(METHOD_NAME + " TwTab._tabCtrl_Locker UnLocked.");
				return retStr;
			} catch(Exception e) {
				return Kj.NG_PREFIX + e.ToString();
			}
		}
		/// <summary>
		/// Public per-tab values that start at -1; this class gives them only that starting value.
		/// </summary>
		public int hitPos_Row = -1;
		public int hitPos_Clm = -1;
		public int PreviousSelectedNum = -1;
		/// <summary>
		/// Per-instance lock objects exposed publicly; the methods of this class lock only
		/// _tabCtrl_Locker and _twInfoRetweet_Locker, never these two.
		/// </summary>
		public readonly object Locker = new object();
		public readonly object BindFuncLocker = new object();
		/// <summary>
		/// Builds every control for the tab, then the TabPage itself, and returns Kj.OK_PREFIX
		/// followed by the page name on success. The grid and both group boxes are built by helper
		/// methods before the page exists. The page is then added to the TabControl before its own
		/// properties are filled in. Any exception is caught and returned as Kj.NG_PREFIX followed
		/// by the exception text.
		/// </summary>
		private string _create(string text, TabPage refTab, DataGridView refDgv, GroupBox refGbox1, GroupBox refGbox2) {
			//
			string name = null;
			//
			try {
				// Form and tab-control layout stays suspended until the end of the method, so
				// adding a dozen controls and setting their bounds leads to one layout pass.
				_f1.SuspendLayout();
				this._tabCtrl.SuspendLayout();
				//
				this.closeTabButton = new System.Windows.Forms.Button();
				this._userDescriptionLinkLabel = new System.Windows.Forms.LinkLabel();
				this._usersiteLinkLabel = new System.Windows.Forms.LinkLabel();
				this._nameLinkLabel = new System.Windows.Forms.LinkLabel();
				this._urlLinkLabel = new System.Windows.Forms.LinkLabel();
				this._geomapLinkLabel = new System.Windows.Forms.LinkLabel();
				this.select_dGridTopRowButton = new System.Windows.Forms.Button();
				this.tabPage_CLR_button = new System.Windows.Forms.Button();
				this._pictureBox1 = new System.Windows.Forms.PictureBox();
				((System.ComponentModel.ISupportInitialize)(this._pictureBox1)).BeginInit();
				//
				string ret = create_dataGridView(refDgv);
				// The group box builders report failure with a string that starts with
				// Kj.NG_PREFIX. In that case the method stops and returns that string unchanged,
				// before any TabPage is created or added.
				ret = create_grBox1(refGbox1);
				if (ret.StartsWith(Kj.NG_PREFIX, StringComparison.Ordinal)) {
					this._tabCtrl.ResumeLayout(false);
					_f1.ResumeLayout(false);
					return ret;
				}
				ret = create_grBox2(refGbox2);
				if (ret.StartsWith(Kj.NG_PREFIX, StringComparison.Ordinal)) {
					this._tabCtrl.ResumeLayout(false);
					_f1.ResumeLayout(false);
					return ret;
				}
				//
				this._newTab = new TabPage(text);
				// The new page's own layout is suspended before children are added. It is resumed
				// near the end, after all bounds have been assigned.
				this._newTab.SuspendLayout();
				this._tabCtrl.Controls.Add(this._newTab);
				// Controls are attached here, before their properties are set; their positions,
				// sizes, tags and handlers are assigned in the blocks below while layout is still
				// suspended.
				this._newTab.Controls.Add(this.closeTabButton);
				this._newTab.Controls.Add(this._pictureBox1);
				this._newTab.Controls.Add(this._userDescriptionLinkLabel);
				this._newTab.Controls.Add(this._usersiteLinkLabel);
				this._newTab.Controls.Add(this._nameLinkLabel);
				this._newTab.Controls.Add(this._urlLinkLabel);
				this._newTab.Controls.Add(this._geomapLinkLabel);
				this._newTab.Controls.Add(this.select_dGridTopRowButton);
				this._newTab.Controls.Add(this.tabPage_CLR_button);
				this._newTab.Controls.Add(this._dataGridView1);
				this._newTab.Controls.Add(this.groupBox1);
				this._newTab.Controls.Add(this._groupBox2);
				// 
				// pictureBox
				// 
				this._pictureBox1.Location = new System.Drawing.Point(52, 2);
				// The picture covers x 52 to 147 and y 2 to 97. The Desc and Web labels sit at y
				// 65 and 82 in the 46-pixel strip to its left, and the name label starts at y 97
				// directly under it, so the column of labels and buttons never covers the picture.
				this._pictureBox1.Name = "pictureBox1";
				this._pictureBox1.Size = new System.Drawing.Size(95, 95);
				this._pictureBox1.TabIndex = 1;
				this._pictureBox1.TabStop = false;
				// The picture's click goes straight to the main form's handler, which receives the
				// picture as sender, carrying this tag.
				this._pictureBox1.Tag = this._pageId; // タグは、 _pageId
				this._pictureBox1.Click += new System.EventHandler(this._f1.pictureBox1_Click);
				// 
				// closeTabButton
				// 
				this.closeTabButton.BackColor = System.Drawing.Color.MistyRose;
				// The close button sits at the page's top-left corner, over x 0 to 50 just left of
				// the picture, and starts hidden; the CloseTabButton property gives access to it
				// for showing.
				this.closeTabButton.Location = new System.Drawing.Point(0, 0);
				this.closeTabButton.Name = "closeTabButton";
				this.closeTabButton.Size = new System.Drawing.Size(50, 22);
				// TabIndex 999 places the close button after the other header controls in keyboard
				// order; the CLR button's 1000 does the same for it.
				this.closeTabButton.TabIndex = 999;
				this.closeTabButton.Text = "CLOSE";
				this._f1.toolTip1.SetToolTip(this.closeTabButton, "Close This Tab: このタブを閉じる");
				this.closeTabButton.UseVisualStyleBackColor = false;
				this.closeTabButton.Visible = false;
				this.closeTabButton.Click += new System.EventHandler(this._f1.closeTabButton_Click);
				// タグは、 _pageId
				this.closeTabButton.Tag = this._pageId;
				// 
				// linkLabel_userDescription
				// 
				this._userDescriptionLinkLabel.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
				this._userDescriptionLinkLabel.ForeColor = System.Drawing.Color.Black;
				this._userDescriptionLinkLabel.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
				this._userDescriptionLinkLabel.Location = new System.Drawing.Point(0, 65);
				this._userDescriptionLinkLabel.Name = "_userDescriptionLinkLabel";
				this._userDescriptionLinkLabel.Size = new System.Drawing.Size(46, 12);
				this._userDescriptionLinkLabel.TabIndex = 1;
				this._userDescriptionLinkLabel.TabStop = true;
				this._userDescriptionLinkLabel.Text = "☑Desc";
				this._f1.toolTip1.SetToolTip(this._userDescriptionLinkLabel, "User Description");
				// The Desc and Web links start hidden, while the name and URL links start visible
				// with placeholder text. The map link is shown or hidden by set_geoInfo.
				this._userDescriptionLinkLabel.Visible = false;
				this._userDescriptionLinkLabel.Click += new System.EventHandler(this._f1.userDescriptionLink_clicked);
				// タグは、 _pageId
				this._userDescriptionLinkLabel.Tag = this._pageId;
				// 
				// linkLabel_usersitePage1
				// 
				this._usersiteLinkLabel.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
				this._usersiteLinkLabel.ForeColor = System.Drawing.Color.Black;
				this._usersiteLinkLabel.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
				this._usersiteLinkLabel.Location = new System.Drawing.Point(0, 82);
				this._usersiteLinkLabel.Name = "_usersiteLinkLabel_p1";
				this._usersiteLinkLabel.Size = new System.Drawing.Size(46, 12);
				this._usersiteLinkLabel.TabIndex = 2;
				this._usersiteLinkLabel.TabStop = true;
				this._usersiteLinkLabel.Text = "☑Web";
				this._f1.toolTip1.SetToolTip(this._usersiteLinkLabel, "User's Web Site");
				this._usersiteLinkLabel.Visible = false;
				this._usersiteLinkLabel.Click += new System.EventHandler(this._f1.usersiteLink_clicked);
				// タグは、 _pageId
				this._usersiteLinkLabel.Tag = this._pageId;
				// 
				// linkLabel_name
				// 
				this._nameLinkLabel.Font = new System.Drawing.Font("MS UI Gothic", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
				this._nameLinkLabel.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
				this._nameLinkLabel.Location = new System.Drawing.Point(0, 97);
				this._nameLinkLabel.Name = "_nameLinkLabel";
				this._nameLinkLabel.Size = new System.Drawing.Size(147, 13);
				this._nameLinkLabel.TabIndex = 3;
				this._nameLinkLabel.TabStop = true;
				this._nameLinkLabel.Text = "(Name)";
				this._f1.toolTip1.SetToolTip(this._nameLinkLabel, "Collect: このユーザーのツイートを抽出");
				// The name link handles Click, so any click on the label runs the handler. The URL
				// and map links handle LinkClicked, which is raised for a click on the link
				// itself.
				this._nameLinkLabel.Click += new System.EventHandler(this._f1.nameLink_clicked);
				// タグは、 _pageId
				this._nameLinkLabel.Tag = this._pageId;
				// 
				// linkLabel_url
				// 
				this._urlLinkLabel.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
				this._urlLinkLabel.Location = new System.Drawing.Point(0, 114);
				this._urlLinkLabel.Name = "_urlLinkLabel";
				this._urlLinkLabel.Size = new System.Drawing.Size(147, 12);
				this._urlLinkLabel.TabIndex = 4;
				this._urlLinkLabel.TabStop = true;
				this._urlLinkLabel.Text = "(URL)";
				this._f1.toolTip1.SetToolTip(this._urlLinkLabel, "url");
				// Among the header controls only the URL link goes through a TwTab wrapper, and
				// urlLink_clicked just passes sender and arguments on to the main form.
				this._urlLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.urlLink_clicked);
				// タグは、 _pageId
				this._urlLinkLabel.Tag = this._pageId;
				// 
				// linkLabel_geomap
				//
				this._geomapLinkLabel.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
				this._geomapLinkLabel.ForeColor = System.Drawing.Color.Black;
				this._geomapLinkLabel.LinkBehavior = System.Windows.Forms.LinkBehavior.HoverUnderline;
				this._geomapLinkLabel.Location = new System.Drawing.Point(0, 130);
				this._geomapLinkLabel.Name = "_geomapLinkLabel";
				this._geomapLinkLabel.Size = new System.Drawing.Size(32, 12);
				this._geomapLinkLabel.TabIndex = 5;
				this._geomapLinkLabel.TabStop = true;
				this._geomapLinkLabel.Text = "Map";
				this._f1.toolTip1.SetToolTip(this._geomapLinkLabel, "今ｺｺ!");
				this._geomapLinkLabel.Visible = false;
				this._geomapLinkLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this._f1.geomapLink_clicked);
				// タグは、 _pageId
				this._geomapLinkLabel.Tag = this._pageId;
				// 
				// select_dGridTopRowButton
				// 
				this.select_dGridTopRowButton.Font = new System.Drawing.Font("MS UI Gothic", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
				this.select_dGridTopRowButton.Location = new System.Drawing.Point(2, 145);
				this.select_dGridTopRowButton.Name = "select_dGridTopRowButton";
				this.select_dGridTopRowButton.Size = new System.Drawing.Size(38, 21);
				this.select_dGridTopRowButton.TabIndex = 10;
				this.select_dGridTopRowButton.Text = "Top";
				this._f1.toolTip1.SetToolTip(this.select_dGridTopRowButton, "Top: 一覧の一番上のツイートにジャンプ");
				this.select_dGridTopRowButton.UseVisualStyleBackColor = true;
				this.select_dGridTopRowButton.Visible = false;
				this.select_dGridTopRowButton.Click += new System.EventHandler(this._f1.select_dGridTopRowButton_Click);
				// タグは、 _pageId
				this.select_dGridTopRowButton.Tag = this._pageId;
				// 
				// tabPage_CLR_button
				// 
				this.tabPage_CLR_button.BackColor = System.Drawing.Color.MistyRose;
				this.tabPage_CLR_button.Font = new System.Drawing.Font("MS UI Gothic", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
				this.tabPage_CLR_button.Location = new System.Drawing.Point(107, 145);
				this.tabPage_CLR_button.Name = "tabPage_CLR_button";
				this.tabPage_CLR_button.Size = new System.Drawing.Size(38, 21);
				this.tabPage_CLR_button.TabIndex = 1000;
				this.tabPage_CLR_button.TabStop = false;
				this.tabPage_CLR_button.Text = "CLR";
				this._f1.toolTip1.SetToolTip(this.tabPage_CLR_button, "Clear: ローカルキャシュのクリア");
				this.tabPage_CLR_button.UseVisualStyleBackColor = false;
				// CLR is the only button in this column that starts visible, and TabStop false
				// takes it out of keyboard order.
				this.tabPage_CLR_button.Visible = true;
				this.tabPage_CLR_button.Click += new System.EventHandler(this._f1.tabPage_CLR_clicked);
				// タグは、 _pageId
				this.tabPage_CLR_button.Tag = this._pageId;
				// 
				// newTab
				// 
				this._newTab.Location = new System.Drawing.Point(refTab.Left, refTab.Top);
				// Location, padding and size are copied from the template page refTab, so the new
				// page matches it.
				this._newTab.Padding = new System.Windows.Forms.Padding(refTab.Padding.Left, refTab.Padding.Top, refTab.Padding.Right, refTab.Padding.Bottom);
				// The name is Tab_ plus the page id, e.g. Tab_7. The same string follows
				// Kj.OK_PREFIX in the return value, so a caller can recover the page name from the
				// result.
				name = "Tab_" + this._pageId.ToString();
				//
				this._newTab.Name = name;
				this._newTab.Size = new System.Drawing.Size(refTab.Width, refTab.Height);
				// TabIndex is offset by 100, so page 7 gets 107 and each added page gets its own
				// value.
				this._newTab.TabIndex = 100 + this._pageId;
				this._newTab.Text = text;
				this._newTab.UseVisualStyleBackColor = true;
				//
				((System.ComponentModel.ISupportInitialize)(this._pictureBox1)).EndInit();
				((System.ComponentModel.ISupportInitialize)(this._dataGridView1)).EndInit();
				// These EndInit and ResumeLayout calls pair with earlier BeginInit and
				// SuspendLayout calls. The grid's BeginInit happens inside create_dataGridView,
				// and each group box is suspended inside its own builder, so these calls can only
				// come after the builders have run.
				this.groupBox1.ResumeLayout(false);
				this.groupBox1.PerformLayout();
				this._groupBox2.ResumeLayout(false);
				this._groupBox2.PerformLayout();
				this._newTab.ResumeLayout(false);
				this._tabCtrl.ResumeLayout(false);
				// The form is resumed last and laid out once, after the page and all its children
				// have been resumed.
				this._f1.ResumeLayout(false);
				this._f1.PerformLayout();
				//
				//
				return Kj.OK_PREFIX + name;
			} catch(Exception e) {
				try {
					this._tabCtrl.ResumeLayout(false);
					_f1.ResumeLayout(false);
				} catch { }
				return Kj.NG_PREFIX + e.ToString();
			}
		}


		 //
		//	Private Component Functions
		//
		private string create_dataGridView(DataGridView refDgv) {
			//
			//	DataGridView
			//
			try {
				 //
    			System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle1 = new System.Windows.Forms.DataGridViewCellStyle();
				// One style object per use: column headers, the grid default, and nine of the
				// columns (name, text, account, flag, reply, retweet, id, scr_name, Num).
				System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle2 = new System.Windows.Forms.DataGridViewCellStyle();
				System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle3 = new System.Windows.Forms.DataGridViewCellStyle();
				System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle4 = new System.Windows.Forms.DataGridViewCellStyle();
				System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle5 = new System.Windows.Forms.DataGridViewCellStyle();
				System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle6 = new System.Windows.Forms.DataGridViewCellStyle();
				System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle7 = new System.Windows.Forms.DataGridViewCellStyle();
				System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle8 = new System.Windows.Forms.DataGridViewCellStyle();
				System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle9 = new System.Windows.Forms.DataGridViewCellStyle();
				System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle10 = new System.Windows.Forms.DataGridViewCellStyle();
				System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle11 = new System.Windows.Forms.DataGridViewCellStyle();
				// The grid's BeginInit here is matched by the EndInit in _create, so the grid
				// stays in initialization until _create finishes it.
				this._dataGridView1 = new System.Windows.Forms.DataGridView();
				((System.ComponentModel.ISupportInitialize)(this._dataGridView1)).BeginInit();
				//
				this._dataGridView1.Tag = this._pageId; // タグは、 _pageId

				//
				//  define clm's
				//
				System.Windows.Forms.DataGridViewTextBoxColumn clm_name = new System.Windows.Forms.DataGridViewTextBoxColumn();
				// Fifteen text columns. The first two are created at declaration and the rest just
				// below, all before they are added to the grid.
				System.Windows.Forms.DataGridViewTextBoxColumn clm_text = new System.Windows.Forms.DataGridViewTextBoxColumn();
				System.Windows.Forms.DataGridViewTextBoxColumn clm_account;
				System.Windows.Forms.DataGridViewTextBoxColumn clm_flag;
				System.Windows.Forms.DataGridViewTextBoxColumn clm_reply;
				System.Windows.Forms.DataGridViewTextBoxColumn clm_retweet;
				System.Windows.Forms.DataGridViewTextBoxColumn clm_img_url;
				System.Windows.Forms.DataGridViewTextBoxColumn clm_img_file;
				System.Windows.Forms.DataGridViewTextBoxColumn clm_time_str;
				System.Windows.Forms.DataGridViewTextBoxColumn clm_time_tk;
				System.Windows.Forms.DataGridViewTextBoxColumn clm_id;
				System.Windows.Forms.DataGridViewTextBoxColumn clm_scr_name;
				System.Windows.Forms.DataGridViewTextBoxColumn clm_api;
				System.Windows.Forms.DataGridViewTextBoxColumn clm_api_link;
				System.Windows.Forms.DataGridViewTextBoxColumn clm_Num;

				clm_account = new System.Windows.Forms.DataGridViewTextBoxColumn();
				clm_flag = new System.Windows.Forms.DataGridViewTextBoxColumn();
				clm_reply = new System.Windows.Forms.DataGridViewTextBoxColumn();
				clm_retweet = new System.Windows.Forms.DataGridViewTextBoxColumn();
				clm_img_url = new System.Windows.Forms.DataGridViewTextBoxColumn();
				clm_img_file = new System.Windows.Forms.DataGridViewTextBoxColumn();
				clm_time_str = new System.Windows.Forms.DataGridViewTextBoxColumn();
				clm_time_tk = new System.Windows.Forms.DataGridViewTextBoxColumn();
				clm_id = new System.Windows.Forms.DataGridViewTextBoxColumn();
				clm_scr_name = new System.Windows.Forms.DataGridViewTextBoxColumn();
				clm_api = new System.Windows.Forms.DataGridViewTextBoxColumn();
				clm_api_link = new System.Windows.Forms.DataGridViewTextBoxColumn();
				clm_Num = new System.Windows.Forms.DataGridViewTextBoxColumn();
				// 
				// dataGridView_t1
				//
				this._dataGridView1.AllowUserToAddRows = false;
				this._dataGridView1.AllowUserToDeleteRows = false;
				this._dataGridView1.AllowUserToResizeRows = false;
				// Anchored on all four sides, so the grid grows and shrinks with the page while
				// keeping the template grid's offsets.
				this._dataGridView1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
							| System.Windows.Forms.AnchorStyles.Left)
							| System.Windows.Forms.AnchorStyles.Right)));
				this._dataGridView1.BackgroundColor = System.Drawing.Color.Azure;
				dataGridViewCellStyle1.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
				dataGridViewCellStyle1.BackColor = System.Drawing.SystemColors.Control;
				dataGridViewCellStyle1.Font = new System.Drawing.Font("MS UI Gothic", 12f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)128);
				dataGridViewCellStyle1.ForeColor = System.Drawing.SystemColors.WindowText;
				dataGridViewCellStyle1.SelectionBackColor = System.Drawing.SystemColors.Highlight;
				dataGridViewCellStyle1.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
				dataGridViewCellStyle1.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
				this._dataGridView1.ColumnHeadersDefaultCellStyle = dataGridViewCellStyle1;
				this._dataGridView1.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
				// Display order is the order of this array: name, text, account, flag, reply,
				// retweet, then the hidden columns. Each column binds by its DataPropertyName, so
				// a data source column whose name differs from these strings leaves that grid
				// column empty.
				this._dataGridView1.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
							clm_name,
							clm_text,
							clm_account,
							clm_flag,
							clm_reply,
							clm_retweet,
							clm_img_url,
							clm_img_file,
							clm_time_str,
							clm_time_tk,
							clm_id,
							clm_scr_name,
							clm_api,
							clm_api_link,
							clm_Num});
				dataGridViewCellStyle2.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
				dataGridViewCellStyle2.BackColor = System.Drawing.SystemColors.Window;
				dataGridViewCellStyle2.Font = new System.Drawing.Font("MS UI Gothic", 9f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)128);
				dataGridViewCellStyle2.ForeColor = System.Drawing.SystemColors.ControlText;
				dataGridViewCellStyle2.SelectionBackColor = System.Drawing.SystemColors.Highlight;
				dataGridViewCellStyle2.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
				dataGridViewCellStyle2.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
				this._dataGridView1.DefaultCellStyle = dataGridViewCellStyle2;
				// Cells change only in code: EditProgrammatically, together with ReadOnly on the
				// grid, the row template and every column, keeps the user from editing cells.
				this._dataGridView1.EditMode = System.Windows.Forms.DataGridViewEditMode.EditProgrammatically;
				// Location and size come from the template grid refDgv, so the new grid lines up
				// with the one on the template page.
				this._dataGridView1.Location = new System.Drawing.Point(refDgv.Location.X, refDgv.Location.Y);
				this._dataGridView1.MultiSelect = true;
				this._dataGridView1.Name = "dataGridView1";
				this._dataGridView1.ReadOnly = true;
				this._dataGridView1.RowHeadersWidth = 15;
				this._dataGridView1.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.DisableResizing;
				// Rows are fixed at 40 pixels and cannot be resized by the user, which leaves room
				// for several wrapped lines of text per row.
				this._dataGridView1.RowTemplate.Height = 40;
				this._dataGridView1.RowTemplate.ReadOnly = true;
				this._dataGridView1.RowTemplate.Resizable = System.Windows.Forms.DataGridViewTriState.False;
				this._dataGridView1.Size = new System.Drawing.Size(refDgv.Size.Width, refDgv.Size.Height);
				this._dataGridView1.TabIndex = 30;
				// Grid events go to private wrappers in this class, which pass them on to the main
				// form. Only DataBindingComplete adds a step of its own: it looks up the page id
				// from the grid's Tag.
				this._dataGridView1.MouseDown += new MouseEventHandler(this.dGridView1_MouseDown);
				this._dataGridView1.Enter += new EventHandler(this.dataGridView1_Enter);
				this._dataGridView1.Leave += new EventHandler(this.dataGridView1_Leave);
				this._dataGridView1.CellEnter += new DataGridViewCellEventHandler(this.dataGridView1_CellEnter);
				this._dataGridView1.DataBindingComplete 
				                 += new System.Windows.Forms.DataGridViewBindingCompleteEventHandler(this.dataGridView1_DataBindingComplete);
				//
				// name
				//
				clm_name.DataPropertyName = "name";
				dataGridViewCellStyle3.Alignment = System.Windows.Forms.DataGridViewContentAlignment.TopRight;
				dataGridViewCellStyle3.BackColor = System.Drawing.Color.Azure;
				dataGridViewCellStyle3.Font = new System.Drawing.Font("MS UI Gothic", 9f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)128);
				clm_name.DefaultCellStyle = dataGridViewCellStyle3;
				// Frozen keeps the name column in view when the grid scrolls sideways. Because it
				// is the first column, freezing it freezes no others.
				clm_name.Frozen = true;
				clm_name.HeaderText = "Name";
				clm_name.MaxInputLength = 1024;
				clm_name.MinimumWidth = 2;
				clm_name.Name = "clm_name";
				clm_name.ReadOnly = true;
				clm_name.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
				clm_name.Width = 110;
				//
				// text
				//
				clm_text.DataPropertyName = "text";
				dataGridViewCellStyle4.Alignment = System.Windows.Forms.DataGridViewContentAlignment.TopLeft;
				dataGridViewCellStyle4.BackColor = System.Drawing.Color.Azure;
				dataGridViewCellStyle4.WrapMode = System.Windows.Forms.DataGridViewTriState.True;
				clm_text.DefaultCellStyle = dataGridViewCellStyle4;
				clm_text.HeaderText = "Text";
				clm_text.MaxInputLength = 10000;
				clm_text.Name = "clm_text";
				clm_text.ReadOnly = true;
				clm_text.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
				clm_text.Width = 430;
				//
				// account 
				//
				clm_account.DataPropertyName = "account";
				dataGridViewCellStyle5.Font = new System.Drawing.Font("MS UI Gothic", 9f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)128);
				clm_account.DefaultCellStyle = dataGridViewCellStyle5;
				clm_account.HeaderText = "Account";
				clm_account.MaxInputLength = 5000;
				clm_account.Name = "clm_account";
				clm_account.ReadOnly = true;
				clm_account.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
				//
				// flag
				//
				clm_flag.DataPropertyName = "flag";
				dataGridViewCellStyle6.Alignment = System.Windows.Forms.DataGridViewContentAlignment.TopCenter;
				dataGridViewCellStyle6.Font = new System.Drawing.Font("MS UI Gothic", 9.75f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, (byte)128);
				clm_flag.DefaultCellStyle = dataGridViewCellStyle6;
				clm_flag.HeaderText = "flag";
				clm_flag.MaxInputLength = 8;
				clm_flag.MinimumWidth = 2;
				clm_flag.Name = "clm_flag";
				clm_flag.ReadOnly = true;
				clm_flag.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
				clm_flag.Width = 30;
				//
				// reply 
				// 
				clm_reply.DataPropertyName = "reply";
				dataGridViewCellStyle7.Font = new System.Drawing.Font("MS UI Gothic", 9f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)128);
				clm_reply.DefaultCellStyle = dataGridViewCellStyle7;
				clm_reply.HeaderText = "Re:";
				clm_reply.MaxInputLength = 128;
				clm_reply.Name = "clm_reply";
				clm_reply.ReadOnly = true;
				clm_reply.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
				clm_reply.Width = 30;
				// 
				// retweet
				// 
				clm_retweet.DataPropertyName = "retweet";
				dataGridViewCellStyle8.Font = new System.Drawing.Font("MS UI Gothic", 9f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)128);
				clm_retweet.DefaultCellStyle = dataGridViewCellStyle8;
				clm_retweet.HeaderText = "RT";
				clm_retweet.MaxInputLength = 128;
				clm_retweet.Name = "clm_retweet";
				clm_retweet.ReadOnly = true;
				clm_retweet.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
				clm_retweet.Width = 30;
				// 
				// img_url 
				// 
				clm_img_url.DataPropertyName = "img_url";
				clm_img_url.HeaderText = "img_url";
				clm_img_url.MaxInputLength = 2048;
				clm_img_url.MinimumWidth = 2;
				clm_img_url.Name = "clm_img_url";
				clm_img_url.ReadOnly = true;
				clm_img_url.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
				// Hidden columns still bind to their data, so img_url, img_file, time_str,
				// time_tk, id, scr_name, api, api_link and Num stay on each row for code that
				// reads cells, without taking screen space.
				clm_img_url.Visible = false;
				clm_img_url.Width = 2;
				//
				// img_file
				//
				clm_img_file.DataPropertyName = "img_file";
				clm_img_file.HeaderText = "img_file";
				clm_img_file.MaxInputLength = 2048;
				clm_img_file.MinimumWidth = 2;
				clm_img_file.Name = "clm_img_file";
				clm_img_file.ReadOnly = true;
				clm_img_file.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
				clm_img_file.Visible = false;
				clm_img_file.Width = 2;
				// 
				// time_str
				// 
				clm_time_str.DataPropertyName = "time_str";
				clm_time_str.HeaderText = "time_str";
				clm_time_str.MaxInputLength = 64;
				clm_time_str.MinimumWidth = 2;
				clm_time_str.Name = "clm_time_str";
				clm_time_str.ReadOnly = true;
				clm_time_str.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
				clm_time_str.Visible = false;
				clm_time_str.Width = 2;
				//
				// time_tk
				//
				clm_time_tk.DataPropertyName = "time_tk";
				clm_time_tk.HeaderText = "time_tk";
				clm_time_tk.MaxInputLength = 32;
				clm_time_tk.MinimumWidth = 2;
				clm_time_tk.Name = "clm_time_tk";
				clm_time_tk.ReadOnly = true;
				clm_time_tk.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
				clm_time_tk.Visible = false;
				clm_time_tk.Width = 2;
				//
				// id
				//
				clm_id.DataPropertyName = "id";
				dataGridViewCellStyle9.Alignment = System.Windows.Forms.DataGridViewContentAlignment.TopCenter;
				dataGridViewCellStyle9.Font = new System.Drawing.Font("MS UI Gothic", 9f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)128);
				clm_id.DefaultCellStyle = dataGridViewCellStyle9;
				clm_id.HeaderText = "id";
				clm_id.MaxInputLength = 32;
				clm_id.MinimumWidth = 2;
				clm_id.Name = "clm_id";
				clm_id.ReadOnly = true;
				clm_id.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
				clm_id.Visible = false;
				clm_id.Width = 2;
				//
				// scr_name
				//
				clm_scr_name.DataPropertyName = "scr_name";
				dataGridViewCellStyle10.Alignment = System.Windows.Forms.DataGridViewContentAlignment.TopCenter;
				dataGridViewCellStyle10.Font = new System.Drawing.Font("MS UI Gothic", 9f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)128);
				clm_scr_name.DefaultCellStyle = dataGridViewCellStyle10;
				clm_scr_name.HeaderText = "scrName";
				clm_scr_name.MaxInputLength = 256;
				clm_scr_name.Name = "clm_scr_name";
				clm_scr_name.ReadOnly = true;
				clm_scr_name.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
				// scr_name, api and api_link set no Width and keep the column default; being
				// hidden, they take no space.
				clm_scr_name.Visible = false;
				//
				// api
				//
				clm_api.DataPropertyName = "api";
				clm_api.HeaderText = "api";
				clm_api.MaxInputLength = 128;
				clm_api.Name = "clm_api";
				clm_api.ReadOnly = true;
				clm_api.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
				clm_api.Visible = false;
				//
				// api_link
				//
				clm_api_link.DataPropertyName = "api_link";
				clm_api_link.HeaderText = "api_link";
				clm_api_link.MaxInputLength = 2048;
				clm_api_link.Name = "clm_api_link";
				clm_api_link.ReadOnly = true;
				clm_api_link.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
				clm_api_link.Visible = false;
				// 
				// num
				// 
				clm_Num.DataPropertyName = "Num";
				dataGridViewCellStyle11.Alignment = System.Windows.Forms.DataGridViewContentAlignment.TopRight;
				dataGridViewCellStyle11.Font = new System.Drawing.Font("MS UI Gothic", 9f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)128);
				clm_Num.DefaultCellStyle = dataGridViewCellStyle11;
				clm_Num.HeaderText = "Nm";
				clm_Num.MaxInputLength = 16;
				clm_Num.MinimumWidth = 2;
				clm_Num.Name = "clm_Num";
				clm_Num.ReadOnly = true;
				clm_Num.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
				clm_Num.Visible = false;
				clm_Num.Width = 2;

				 //
				return Kj.OK_PREFIX;
			} catch(Exception e) {
				return Kj.NG_PREFIX + e.ToString();
			}
		}
		/// <summary>
		/// Builds the upper group box with the read-only message box and the action buttons,
		/// copying its location and size from refGbox1. The buttons are locals, so once added they
		/// are reachable only through the group box's Controls by name. Returns Kj.OK_PREFIX, or
		/// Kj.NG_PREFIX with the exception text. The group box's layout is left suspended for
		/// _create to resume.
		/// </summary>
		private string create_grBox1(GroupBox refGbox1) {
			//
			string METHOD_NAME = "[create_grBox1]";
			try {
				 //
				this.groupBox1 = new System.Windows.Forms.GroupBox();
				this.groupBox1.SuspendLayout();
				//
				System.Windows.Forms.Button retweetButton;
				System.Windows.Forms.Button replyButton;
				System.Windows.Forms.Button quoteButton;
				System.Windows.Forms.Button deleteButton;
				System.Windows.Forms.Button favoriteButton;
				retweetButton = new System.Windows.Forms.Button();
				replyButton = new System.Windows.Forms.Button();
				quoteButton = new System.Windows.Forms.Button();
				deleteButton = new System.Windows.Forms.Button();
				favoriteButton = new System.Windows.Forms.Button();
				this.grBox1_msgTbox = new System.Windows.Forms.TextBox();
				// 
				// groupBox1_t1
				// 
				this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
				this.groupBox1.BackColor = System.Drawing.Color.WhiteSmoke;
				this.groupBox1.Controls.Add(this.grBox1_msgTbox);
				this.groupBox1.Controls.Add(retweetButton);
				this.groupBox1.Controls.Add(quoteButton);
				this.groupBox1.Controls.Add(replyButton);
				this.groupBox1.Controls.Add(favoriteButton);
				this.groupBox1.Controls.Add(deleteButton);
				this.groupBox1.Font = new System.Drawing.Font("MS UI Gothic", 9.75f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)128);
				this.groupBox1.Location = new System.Drawing.Point(refGbox1.Location.X, refGbox1.Location.Y);
				this.groupBox1.Name = "groupBox1";
				this.groupBox1.Size = new System.Drawing.Size(refGbox1.Size.Width, refGbox1.Size.Height);
				this.groupBox1.TabIndex = 20;
				this.groupBox1.TabStop = false;
				this.groupBox1.Text = "(Tweet)";
				this.groupBox1.Tag = this._pageId; // タグは、 _pageId
				// 
				// button_retweet
				// 
				retweetButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
				// The buttons form a column at x 550, 26 pixels apart: RT at y 14, Re at 40, QT at
				// 66 and Fav at 92. The delete button sits lower at y 128 and is anchored
				// bottom-right instead.
				retweetButton.Location = new System.Drawing.Point(550, 14);
				retweetButton.Name = "grBox1_RT_button";
				retweetButton.Size = new System.Drawing.Size(34, 23);
				retweetButton.TabIndex = 1;
				retweetButton.Text = "RT";
				// The RT button's tooltip is registered on the form's BaseTooltip, while the other
				// controls built in this class use toolTip1.
				this._f1.BaseTooltip.SetToolTip(retweetButton, "ReTweet: リツイート");
				retweetButton.UseVisualStyleBackColor = true;
				retweetButton.Click += new System.EventHandler(this.grBox1_RT_buttonClicked);
				retweetButton.Tag = this._pageId; // タグは、 _pageId
				// 
				// button_reply
				// 
				replyButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
				replyButton.Location = new System.Drawing.Point(550, 40);
				replyButton.Name = "grBox1_Re_button";
				replyButton.Size = new System.Drawing.Size(34, 23);
				replyButton.TabIndex = 2;
				replyButton.Text = "Re";
				this._f1.toolTip1.SetToolTip(replyButton, "Reply: 返事を書く");
				replyButton.UseVisualStyleBackColor = true;
				replyButton.Click += new System.EventHandler(this.grBox1_Re_buttonClicked);
				replyButton.Tag = this._pageId; // タグは、 _pageId
				// 
				// button_quoute
				// 
				quoteButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
				quoteButton.Location = new System.Drawing.Point(550, 66);
				quoteButton.Name = "grBox1_QT_button";
				quoteButton.Size = new System.Drawing.Size(34, 23);
				quoteButton.TabIndex = 3;
				quoteButton.Text = "QT";
				this._f1.toolTip1.SetToolTip(quoteButton, "Quote: 引用してコメント");
				quoteButton.UseVisualStyleBackColor = true;
				quoteButton.Click += new System.EventHandler(this.grBox1_QT_buttonClicked);
				quoteButton.Tag = this._pageId; // タグは、 _pageId
				// 
				// button_favorite
				// 
				favoriteButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
				favoriteButton.BackColor = System.Drawing.Color.Honeydew;
				favoriteButton.Location = new System.Drawing.Point(550, 92);
				favoriteButton.Name = "grBox1_Fv_button";
				favoriteButton.Size = new System.Drawing.Size(34, 23);
				favoriteButton.TabIndex = 5;
				favoriteButton.Text = "Fav";
				this._f1.toolTip1.SetToolTip(favoriteButton, "Favorites: ☆お気に入りに追加");
				favoriteButton.UseVisualStyleBackColor = false;
				favoriteButton.Click += new System.EventHandler(this.grBox1_Fav_buttonClicked);
				favoriteButton.Tag = this._pageId; // タグは、 _pageId
				// 
				// button_delete
				// 
				deleteButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
				deleteButton.BackColor = System.Drawing.Color.MistyRose;
				deleteButton.Font = new System.Drawing.Font("MS UI Gothic", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
				deleteButton.Location = new System.Drawing.Point(550, 128);
				deleteButton.Name = "grBox1_DEL_button";
				deleteButton.Size = new System.Drawing.Size(34, 25);
				// Delete's TabIndex of 4 is lower than Fav's 5, so keyboard focus reaches delete
				// before Fav even though Fav is placed above it.
				deleteButton.TabIndex = 4;
				deleteButton.Text = "☠";
				this._f1.toolTip1.SetToolTip(deleteButton, "Delete: このツイートを削除");
				deleteButton.UseVisualStyleBackColor = false;
				// Delete is wired straight to the main form's handler. The other four buttons go
				// through TwTab wrappers that pass on the same sender and arguments.
				deleteButton.Click += new System.EventHandler(this._f1.grBox1_DEL_clicked);
				deleteButton.Tag = this._pageId; // タグは、 _pageId
				//
				// textBox_replay
				// 
				this.grBox1_msgTbox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
							| System.Windows.Forms.AnchorStyles.Left)
							| System.Windows.Forms.AnchorStyles.Right)));
				this.grBox1_msgTbox.BackColor = System.Drawing.Color.WhiteSmoke;
				this.grBox1_msgTbox.BorderStyle = System.Windows.Forms.BorderStyle.None;
				
				// The template group box is expected to hold a control named grBox1_msgTbox, whose
				// font is reused so the new message box matches it.
				if (twGirlsForm.DebugNow) {
					log(METHOD_NAME + "[DEBUG]" + refGbox1.Controls["grBox1_msgTbox"].ToString());
				}
				try {
					TextBox tb0 = refGbox1.Controls["grBox1_msgTbox"] as TextBox;
					this.grBox1_msgTbox.Font = tb0.Font;
				} catch (Exception e) {
					this.eLog(METHOD_NAME + e.ToString());
					// If no such TextBox exists, the as cast gives null and reading Font throws.
					// The error is written with eLog and a fixed 9-point regular font is used
					// instead, so the build continues.
					this.grBox1_msgTbox.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
				}
				this.grBox1_msgTbox.ForeColor = System.Drawing.Color.Black;
				this.grBox1_msgTbox.Location = new System.Drawing.Point(5, 15);
				this.grBox1_msgTbox.MaxLength = 10000;
				this.grBox1_msgTbox.Multiline = true;
				// The new box gets the same name the template lookup uses, so a group box built
				// here can itself serve as refGbox1 for a later tab.
				this.grBox1_msgTbox.Name = "grBox1_msgTbox";
				// Read-only, multiline and scrollable both ways, so its text can be selected and
				// copied but not edited by typing.
				this.grBox1_msgTbox.ReadOnly = true;
				this.grBox1_msgTbox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
				this.grBox1_msgTbox.Size = new System.Drawing.Size(540, 136);
				this.grBox1_msgTbox.TabIndex = 0;
				// Key, mouse, focus-in and focus-out events go to wrappers that pass them to the
				// main form. The focus events switch a bold font through grBox1_BoldFont.
				this.grBox1_msgTbox.KeyDown += new KeyEventHandler(this.grBox1_messageTbox_KeyDown);
				this.grBox1_msgTbox.Leave += new EventHandler(this.grBox1_messageTbox_Leave);
				this.grBox1_msgTbox.MouseDown += new MouseEventHandler(this.grBox1_messageTbox_MouseDown);
				this.grBox1_msgTbox.Enter += new EventHandler(this.grBox1_messageTbox_Enter);
				// After the tag, the message box is passed to a tweetTboxSc along with the form
				// and its Env. That instance is kept in _grBox1_messageTbox_sc, and no other
				// method of this class uses it.
				this.grBox1_msgTbox.Tag = this._pageId; // タグは、 _pageId
				//
				// large message box shortcuts
				//
				this._grBox1_messageTbox_sc = new tweetTboxSc(this._f1, this._f1, this.grBox1_msgTbox, this._f1.Env);
				//
				return Kj.OK_PREFIX;
			} catch(Exception e) {
				return Kj.NG_PREFIX + e.ToString();
			}
		}
		/// <summary>
		/// Builds the repost group box, hidden at first, copying location and size from refGbox2.
		/// Inside are a URL paste button, a caption label, the account list, a message box, the Fv
		/// check box and the two bottom buttons. The Names given to the check box and the two
		/// bottom buttons are the keys grBox2_adjust_initParams looks up, so renaming them stops
		/// their offsets from being measured. Returns Kj.OK_PREFIX, or Kj.NG_PREFIX with the
		/// exception text.
		/// </summary>
		private string create_grBox2(GroupBox refGbox2) {
			//
			try {
				//
				this._groupBox2 = new System.Windows.Forms.GroupBox();
				this._groupBox2.SuspendLayout();
				//
				System.Windows.Forms.Button imgurl2inBoxButton = new System.Windows.Forms.Button();
				this._grBox2_cancelRT_button = new System.Windows.Forms.Button();
				this._grBox2_goRT_button = new System.Windows.Forms.Button();
				_grBox2_label1 = new System.Windows.Forms.Label();
				this._grBox2_accountCombox = new System.Windows.Forms.ComboBox();
				this._grBox2_RtMsgTbox = new System.Windows.Forms.TextBox();
				this._grBox2_rtwfCheckbox = new System.Windows.Forms.CheckBox();
				//
				// groupBox2
				// 
				this._groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
							| System.Windows.Forms.AnchorStyles.Right)));
				this._groupBox2.Controls.Add(imgurl2inBoxButton);
				this._groupBox2.Controls.Add(this._grBox2_rtwfCheckbox);
				this._groupBox2.Controls.Add(this._grBox2_cancelRT_button);
				this._groupBox2.Controls.Add(this._grBox2_goRT_button);
				this._groupBox2.Controls.Add(this._grBox2_label1);
				this._groupBox2.Controls.Add(this._grBox2_accountCombox);
				this._groupBox2.Controls.Add(this._grBox2_RtMsgTbox);
				this._groupBox2.Location = new System.Drawing.Point(refGbox2.Location.X, refGbox2.Location.Y);
				this._groupBox2.Name = "groupBox2";
				this._groupBox2.Size = new System.Drawing.Size(refGbox2.Size.Width, refGbox2.Size.Height);
				this._groupBox2.TabIndex = 5;
				this._groupBox2.TabStop = false;
				this._groupBox2.Text = "Retweet";
				// Starts hidden. Setting GrBox2_Visible to true shows it and places the right-side
				// controls again through grBox2_adjust.
				this._groupBox2.Visible = false;
				// 
				// imgurl2inBoxButton
				// 
				imgurl2inBoxButton.BackColor = System.Drawing.Color.WhiteSmoke;
				imgurl2inBoxButton.Location = new System.Drawing.Point(6, 13);
				imgurl2inBoxButton.Name = "grBox2_pasteUrl_button";
				imgurl2inBoxButton.Size = new System.Drawing.Size(40, 20);
				imgurl2inBoxButton.TabIndex = 14;
				imgurl2inBoxButton.Text = "URL";
				this._f1.toolTip1.SetToolTip(imgurl2inBoxButton, "Paste the URL whitch you want to retweet");
				imgurl2inBoxButton.UseVisualStyleBackColor = false;
				// The URL paste button is a local wired straight to the main form's handler; its
				// Tag is what ties it to this tab.
				imgurl2inBoxButton.Click += new System.EventHandler(this._f1.grBox2_pasteUrl_clicked);
				// タグは、 _pageId
				imgurl2inBoxButton.Tag = this._pageId;
				// 
				// label_retweetThis
				// 
				_grBox2_label1.AutoSize = true;
				_grBox2_label1.Location = new System.Drawing.Point(52, 17);
				_grBox2_label1.Name = "grBox2_Label1";
				_grBox2_label1.Size = new System.Drawing.Size(81, 12);
				_grBox2_label1.TabIndex = 1;
				_grBox2_label1.Text = "(Retweet This)";
				// 
				// button_cancelRT
				// 
				this._grBox2_cancelRT_button.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
				this._grBox2_cancelRT_button.BackColor = System.Drawing.Color.MistyRose;
				// Cancel at x 449 and the go button at x 507 share the bottom row at y 128 with
				// the Fv check box at x 401. grBox2_adjust recomputes their Left values from the
				// static offsets whenever the group box is shown.
				this._grBox2_cancelRT_button.Location = new System.Drawing.Point(449, 128);
				this._grBox2_cancelRT_button.Name = "grBox2_cancelRT_button";
				this._grBox2_cancelRT_button.Size = new System.Drawing.Size(55, 23);
				this._grBox2_cancelRT_button.TabIndex = 11;
				this._grBox2_cancelRT_button.Text = "Cancel";
				this._grBox2_cancelRT_button.UseVisualStyleBackColor = false;
				this._grBox2_cancelRT_button.Click += new System.EventHandler(this.grBox2_cancelRetweet_clicked);
				// タグは、 _pageId
				this._grBox2_cancelRT_button.Tag = this._pageId;
				// 
				// button_goRT
				// 
				this._grBox2_goRT_button.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
				this._grBox2_goRT_button.BackColor = System.Drawing.Color.PaleTurquoise;
				this._grBox2_goRT_button.Font = new System.Drawing.Font("MS UI Gothic", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
				this._grBox2_goRT_button.Location = new System.Drawing.Point(507, 128);
				this._grBox2_goRT_button.Name = "grBox2_goRT_button";
				this._grBox2_goRT_button.Size = new System.Drawing.Size(75, 23);
				this._grBox2_goRT_button.TabIndex = 12;
				this._grBox2_goRT_button.Text = "Retweet";
				this._grBox2_goRT_button.UseVisualStyleBackColor = false;
				this._grBox2_goRT_button.Click += new System.EventHandler(this.grBox2_goRetweet_clicked);
				// タグは、 _pageId
				this._grBox2_goRT_button.Tag = this._pageId;
				// 
				// comboBox_account
				// 
				this._grBox2_accountCombox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
				// The account list starts empty and is exposed through grBox2_accountCombox. It
				// and the caption label are the only controls in this box without a page-id Tag.
				this._grBox2_accountCombox.FormattingEnabled = true;
				this._grBox2_accountCombox.Location = new System.Drawing.Point(6, 129);
				this._grBox2_accountCombox.Name = "grBox2_accountCombox";
				this._grBox2_accountCombox.Size = new System.Drawing.Size(300, 20);
				this._grBox2_accountCombox.TabIndex = 10;
				//
				// textBox_rtMsg
				// 
				this._grBox2_RtMsgTbox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
							| System.Windows.Forms.AnchorStyles.Left)
							| System.Windows.Forms.AnchorStyles.Right)));
				this._grBox2_RtMsgTbox.BackColor = System.Drawing.Color.MintCream;
				this._grBox2_RtMsgTbox.Location = new System.Drawing.Point(6, 35);
				this._grBox2_RtMsgTbox.MaxLength = 10000;
				this._grBox2_RtMsgTbox.Multiline = true;
				this._grBox2_RtMsgTbox.Name = "grBox2_RtMsgTbox";
				// The repost message box is read-only and has no handlers; its text is set through
				// the GrBox2_RtMsgTbox property.
				this._grBox2_RtMsgTbox.ReadOnly = true;
				this._grBox2_RtMsgTbox.Size = new System.Drawing.Size(575, 90);
				this._grBox2_RtMsgTbox.TabIndex = 2;
				// タグは、 _pageId
				this._grBox2_RtMsgTbox.Tag = this._pageId;
				// 
				// checkBox_rtwf
				// 
				this._grBox2_rtwfCheckbox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
				this._grBox2_rtwfCheckbox.AutoSize = true;
				this._grBox2_rtwfCheckbox.Location = new System.Drawing.Point(401, 132);
				this._grBox2_rtwfCheckbox.Name = "grBox2_rtwfCheckbox";
				this._grBox2_rtwfCheckbox.Size = new System.Drawing.Size(43, 16);
				this._grBox2_rtwfCheckbox.TabIndex = 13;
				this._grBox2_rtwfCheckbox.Text = "Fv";
				this._f1.toolTip1.SetToolTip(this._grBox2_rtwfCheckbox, "Favorites this status");
				this._grBox2_rtwfCheckbox.UseVisualStyleBackColor = true;
				// タグは、 _pageId
				this._grBox2_rtwfCheckbox.Tag = this._pageId;
				// 
				//
				return Kj.OK_PREFIX;
			} catch(Exception e) {
				return Kj.NG_PREFIX + e.ToString();
			}
		}

		//
		//	DataGrid Functions
		//

		//
		//  グリッドセルの汎用マウスイベント処理
		//
		private void dGridView1_MouseDown(object sender, MouseEventArgs e) {
			// Each grid event handler passes sender and arguments unchanged to the matching method
			// on the main form, so that behaviour lives in one place and is shared by every tab's
			// grid.
			this._f1.dGridView_MouseDown(sender, e);
		}
		/// <summary>
		/// Entering the grid switches it to bold and adjusts its size. Any exception is swallowed,
		/// so it never leaves this focus handler.
		/// </summary>
		private void dataGridView1_Enter(object sender, EventArgs e) {
			try {
				this._f1.dGridView_BoldFont(sender, true);
				this._f1.dGridView_adjustSize(sender);
			} catch {}
		}
		private void dataGridView1_Leave(object sender, EventArgs e) {
			try {
				this._f1.dGridView_BoldFont(sender, false);
			} catch {}
		}
		//
		//  http://msdn.microsoft.com/ja-jp/library/system.windows.forms.datagridview.datamember.aspx
		//
		private void dataGridView1_CellEnter(object sender, DataGridViewCellEventArgs e) {
			this._f1.dGridView_CellEnter(sender, e);
		}
		/// <summary>
		/// Gets the page id from the grid's Tag, set in create_dataGridView, and passes it to the
		/// main form, which receives the id rather than the grid. If sender is not a DataGridView,
		/// or its Tag is not an int, the cast throws and the error is written with eLog instead of
		/// propagating.
		/// </summary>
		private void dataGridView1_DataBindingComplete(object sender, DataGridViewBindingCompleteEventArgs e) {
			//
			const string METHOD_NAME = "[dataGridView1_DataBindingComplete]";
			try {
				if (twGirlsForm.DebugNow) {
					log(METHOD_NAME + Kj.str_Enter);
				}
				//
				DataGridView p_dgv = sender as DataGridView;
				int tabPageId = (int)(p_dgv.Tag);
				//
				this._f1.dGridView_DataBindingComplete(tabPageId);
				//
				if (twGirlsForm.DebugNow) {
					log(METHOD_NAME + Kj.str_End);
				}
			} catch (Exception err1) {
				string emsg = METHOD_NAME + err1.ToString();
				this.eLog(emsg);
			}
		}
		//
		//
		//
		private void grBox1_QT_buttonClicked(object sender, EventArgs e) {
			// The group box wrappers below pass sender and arguments to the main form. Sender is
			// the button or text box whose Tag holds this tab's page id.
			this._f1.grBox1_QT_buttonClicked(sender, e);
		}
		private void grBox1_Re_buttonClicked(object sender, EventArgs e) {
			this._f1.grBox1_Re_buttonClicked(sender, e);
		}
		private void grBox1_RT_buttonClicked(object sender, EventArgs e) {
			this._f1.grBox1_RT_buttonClicked(sender, e);
		}
		private void grBox1_Fav_buttonClicked(object sender, EventArgs e) {
			 //
			this._f1.grBox1_Fav_buttonClicked(sender, e);
		}
		/// <summary>
		/// Focus entering and leaving the message box turns its bold font on and off through the
		/// main form.
		/// </summary>
		private void grBox1_messageTbox_Enter(object sender, EventArgs e) {
			 //
			this._f1.grBox1_BoldFont(sender, true);
		}
		private void grBox1_messageTbox_Leave(object sender, EventArgs e) {
			 //
			this._f1.grBox1_BoldFont(sender, false);
		}
		private void grBox1_messageTbox_KeyDown(object sender, KeyEventArgs e) {
			//
			this._f1.grBox1_messageTbox_KeyDown(sender, e);
		}
		private void grBox1_messageTbox_MouseDown(object sender, MouseEventArgs e) {
			this._f1.grBox1_messageTbox_MouseDown(sender, e);
		}
		private void grBox2_cancelRetweet_clicked(object sender, EventArgs e) {
			 //
			this._f1.grBox2_cancelRetweet_clicked(sender, e);
		}
		private void grBox2_goRetweet_clicked(object sender, EventArgs e) {
			//
			this._f1.grBox2_goRetweet_clicked(sender, e);
		}
		private void urlLink_clicked(object sender, LinkLabelLinkClickedEventArgs e) {
			this._f1.urlLink_clicked(sender,e);
		}
		//
		//  Adjust In GroupBox2
		//
		private static int grBox2Adj_fvCkbox_Right = -1;
		/// <summary>
		/// These offsets run from the group box's right and bottom edges to each control's left and
		/// top. They are static, so every instance shares one set measured from one reference group
		/// box, and they stay -1 until grBox2_adjust_initParams sets them.
		/// </summary>
		private 
		static int grBox2Adj_fvCkbox_Bottom = -1;
		private static int grBox2Adj_cclBtn_Right = -1;
		private static int grBox2Adj_cclBtn_Bottom = -1;
		private static int grBox2Adj_goBtn_Right = -1;
		private static int grBox2Adj_goBtn_Bottom = -1;
		/// <summary>
		/// For each of three right-side controls in grBox2, measures the distance from the client
		/// area's right edge to the control's left and from the bottom edge to its top. Example:
		/// client width 588 and a check box Left of 401 give a right offset of 187. A control not
		/// found by name is skipped and keeps its earlier offsets. Each lookup has its own try, so
		/// one failure does not stop the others.
		/// </summary>
		public static void grBox2_adjust_initParams(GroupBox grBox2) {
			try {
				// Controls are found by Name among the group box's direct children. The as cast
				// gives null for a missing or differently typed control, and the null check then
				// skips it.
				CheckBox checkBox_rtwf = grBox2.Controls["grBox2_rtwfCheckbox"] as CheckBox;
				if (checkBox_rtwf != null) {
					grBox2Adj_fvCkbox_Right  = grBox2.ClientSize.Width  - checkBox_rtwf.Left;
					grBox2Adj_fvCkbox_Bottom = grBox2.ClientSize.Height - checkBox_rtwf.Top;
				}
			} catch {}
			try {
				Button button_cancelRT = grBox2.Controls["grBox2_cancelRT_button"] as Button;
				if (button_cancelRT != null) {
					grBox2Adj_cclBtn_Right = grBox2.ClientSize.Width  - button_cancelRT.Left;
					grBox2Adj_cclBtn_Bottom = grBox2.ClientSize.Height - button_cancelRT.Top;
				}
			} catch {}
			try {
				Button button_goRT  = grBox2.Controls["grBox2_goRT_button"] as Button;
				if (button_goRT  != null) {
					grBox2Adj_goBtn_Right = grBox2.ClientSize.Width  - button_goRT.Left;
					grBox2Adj_goBtn_Bottom = grBox2.ClientSize.Height - button_goRT.Top;
				}
			} catch {}
		}
		/// <summary>
		/// Puts each right-side control at the client width minus its stored offset, writing Left
		/// only when it differs. With the 187 offset above and a group box 700 wide, the check box
		/// moves to 513. Only horizontal positions change. grBox2_adjust_initParams must have run
		/// first, since the offsets are -1 until then. Any exception is swallowed.
		/// </summary>
		private void grBox2_adjust() {
			const string METHOD_NAME = "[grBox2_adjust]";
			try {
				if((this._groupBox2.ClientSize.Width  - grBox2Adj_fvCkbox_Right) != this._grBox2_rtwfCheckbox.Left) {
					log(METHOD_NAME + " adjust _grBox2_rtwfCheckbox.Left ...");
					this._grBox2_rtwfCheckbox.Left = this._groupBox2.ClientSize.Width  - grBox2Adj_fvCkbox_Right;
				}
				if((this._groupBox2.ClientSize.Width  - grBox2Adj_cclBtn_Right)!= this._grBox2_cancelRT_button.Left) {
					log(METHOD_NAME + " adjust _grBox2_cancelRT_button.Left ...");
					this._grBox2_cancelRT_button.Left = this._groupBox2.ClientSize.Width  - grBox2Adj_cclBtn_Right;
				}
				if((this._groupBox2.ClientSize.Width  - grBox2Adj_goBtn_Right) != this._grBox2_goRT_button.Left) {
					log(METHOD_NAME + " adjust _grBox2_goRT_button.Left ...");
					this._grBox2_goRT_button.Left = this._groupBox2.ClientSize.Width  - grBox2Adj_goBtn_Right;
				}
			} catch {}
		}

		//
		//
		//
		private DataGridView _dataGridView1;
		private ComboBox _grBox2_accountCombox;
		private Button _grBox2_cancelRT_button;
		private CheckBox _grBox2_rtwfCheckbox;
		private Button _grBox2_goRT_button;
		/// <summary>
		/// Public per-tab fields; nothing in this class assigns them, so they hold null or 0 until
		/// code outside the class sets them.
		/// </summary>
		public  DataSet TwDataSet;
		public Hashtable TwsnFilter;
		public Hashtable TwtxFilter;
		public string SourceXmlfile;
		public int NextNum;
		// Properties
		//
		public TabPage Tabpage {
			// This getter and the ones below return the controls built by create; they return null
			// before create has run.
			get {
				return this._newTab;
			}
		}
		public DataGridView DataGridview {
			get {
				return this._dataGridView1;
			}
		}
		public ComboBox grBox2_accountCombox {
			get {
				return this._grBox2_accountCombox;
			}
		}
		/// <summary>
		/// Requires create to have run, since the check box is read without a guard.
		/// </summary>
		public bool grBox2_rtwfCheckbox_Checked {
			get {
				return this._grBox2_rtwfCheckbox.Checked;
			}
		}
		/// <summary>
		/// Any exception while reading, such as before create has built the check box, is caught
		/// and reported as false.
		/// </summary>
		public bool grBox2_rtwfCheckbox_Visible {
			get {
				try {
					return this._grBox2_rtwfCheckbox.Visible;
				} catch {
					return false;
				}
			}
			// Visibility is set with failures ignored; in debug mode the check box's position is
			// then logged.
			set {
				try {
					this._grBox2_rtwfCheckbox.Visible = value;
				} catch {}
				if(twGirlsForm.DebugNow){
					log("[Fv] Left=" + this._grBox2_rtwfCheckbox.Left + " Top=" + this._grBox2_rtwfCheckbox.Top);
				}
			}
		}
		/// <summary>
		/// Write-only: changes the caption of the go button, ignoring failures such as the button
		/// not being built yet.
		/// </summary>
		public string grBox2_AcceptButtonText {
			set {
				try {
					this._grBox2_goRT_button.Text = value;
				} catch {}
			}
		}
		/// <summary>
		/// Public array held with no lock, unlike TwInfoRetweet just below.
		/// </summary>
		public string[] TwInfoSelected;
		//
		private string[] _twInfoRetweet;
		private object _twInfoRetweet_Locker = new object();
		/// <summary>
		/// A read returns a fresh copy made under the lock, so callers can change the returned
		/// array without affecting the stored one; if nothing is stored, it returns null. A write
		/// stores the caller's array reference as given, so later changes the caller makes to that
		/// array show up here.
		/// </summary>
		public string[] TwInfoRetweet {
			get {
				lock (this._twInfoRetweet_Locker) {
					if (_twInfoRetweet == null) return null;
					//
					string[] strAry = new string[this._twInfoRetweet.Length];
					for(int i=0; i < strAry.Length; i++) {
						strAry[i] = this._twInfoRetweet[i];
					}
					return strAry;
				}
			}
			set {
				lock (this._twInfoRetweet_Locker) {
					this._twInfoRetweet = value;
				}
			}
		}
		/// <summary>
		/// Replaces one element of the stored array under the same lock. It returns false when
		/// nothing is stored, or when the index is outside the array (index 5 on a 5-element array,
		/// for example), because the resulting exception is caught. Otherwise it returns true.
		/// </summary>
		public bool TwInfoRetweet_replace(int idx, string str) {
			//
			try {
				lock (this._twInfoRetweet_Locker) {
					if (this._twInfoRetweet == null) return false;
					//
					this._twInfoRetweet[idx] = str;
				}
				return true;
			} catch {
				return false;
			}
		}
		public bool BindingDummyNow;
		private PictureBox _pictureBox1;
		private LinkLabel _nameLinkLabel;
		private LinkLabel _geomapLinkLabel;
		//
		private string _geomapLinkLabel_info;
		/// <summary>
		/// Returns the string last stored by set_geoInfo, or null before any call.
		/// </summary>
		public string GeoInfo {
			get {
				return this._geomapLinkLabel_info;
			}
		}
		/// <summary>
		/// Stores geo_info and shows the map link only when it is non-empty; null and an empty
		/// string both hide it. Returns Kj.OK_PREFIX, or Kj.NG_PREFIX with the exception text if
		/// the link has not been built yet.
		/// </summary>
		public string set_geoInfo(string geo_info) {
			try {
				if (twGirlsForm.DebugNow) {
					log("[set_geoInfo] " + Kj.str_Enter + ", geo_info=" + geo_info);
				}
				this._geomapLinkLabel_info = geo_info;
				if (string.IsNullOrEmpty(geo_info)) {
					this._geomapLinkLabel.Visible = false;
				} else {
				    this._geomapLinkLabel.Visible = true;
				}
				return Kj.OK_PREFIX;
			} catch(Exception e) {
				return Kj.NG_PREFIX + e.ToString();
			}
		}
		public PictureBox IconPicbox {
			get {
				return this._pictureBox1;
			}
		}
		/// <summary>
		/// Write-only; replaces the (Name) placeholder text set in _create.
		/// </summary>
		public string NameLinkText {
			set {
				this._nameLinkLabel.Text = value;
			}
		}
		//
		private Button select_dGridTopRowButton;
		private Button tabPage_CLR_button;
		private Button closeTabButton;
		private LinkLabel _urlLinkLabel;
		public string UrlLinkLabel_href;
		private LinkLabel _usersiteLinkLabel;
		public string UsersiteLinkLabel_href;
		private LinkLabel _userDescriptionLinkLabel;
		public Button SelectToprowButton {
			get {
				return this.select_dGridTopRowButton;
			}
		}
		public Button ClearDatasetButton {
			get {
				return this.tabPage_CLR_button;
			}
		}
		public Button CloseTabButton {
			get {
				return this.closeTabButton;
			}
		}
		public LinkLabel UrlLinkLabel {
			//
			get {
				return this._urlLinkLabel;
			}
		}
		/// <summary>
		/// Write-only: sets the URL link's tooltip on the form's toolTip1, replacing the one set in
		/// _create.
		/// </summary>
		public string UrlLinkLabel_toolTip {
			set {
				_f1.toolTip1.SetToolTip(this._urlLinkLabel, value);
			}
		}
		public LinkLabel UsersiteLinkLabel {
			get {
				return this._usersiteLinkLabel;
			}
		}
		public string UsersiteLinkLabel_toolTip {
			set {
				_f1.toolTip1.SetToolTip(this._usersiteLinkLabel, value);
			}
		}
		public LinkLabel UserDescriptionLinkLabel {
			get {
				return this._userDescriptionLinkLabel;
			}
		}
		//
		private Label _grBox2_label1;
		private TextBox _grBox2_RtMsgTbox;
		private GroupBox groupBox1;
		private GroupBox _groupBox2;
		private TextBox grBox1_msgTbox;
		private tweetTboxSc _grBox1_messageTbox_sc;
		public string GrBox2Label1Text {
			set {
				this._grBox2_label1.Text = value;
			}
		}
		public TextBox GrBox2_RtMsgTbox {
			get {
				return this._grBox2_RtMsgTbox;
			}
		}
		public GroupBox GrBox1 {
			get {
				return groupBox1;
			}
		}
		public GroupBox GrBox2 {
			get {
				return this._groupBox2;
			}
		}
		/// <summary>
		/// Showing the group box always places its right-side controls again with grBox2_adjust,
		/// after Visible is set; hiding it moves nothing. Exceptions, including any raised before
		/// create has run, are swallowed.
		/// </summary>
		public bool GrBox2_Visible {
			set {
				try {
					this._groupBox2.Visible = value;
					if (value == true) {
						this.grBox2_adjust();
					}
				} catch {}
			}
		}
		/// <summary>
		/// A null caption is written as an empty string, and failures are ignored.
		/// </summary>
		public string GrBox2_Text {
			set {
				try {
					if (value == null) {
						this._groupBox2.Text = string.Empty;
					} else {
						this._groupBox2.Text = value;
					}
				} catch {}
			}
		}
		public TextBox GrBox1_messageTbox {
			get {
				return this.grBox1_msgTbox;
			}
		}
		/// <summary>
		/// The log sink comes from the constructor; when it is null, both logging helpers do
		/// nothing.
		/// </summary>
		private TorveNix.DbgLog _log;
		/// <summary>
		/// Every message is prefixed with [TwTab]. eLog below adds [!] in front for errors, so
		/// error lines stand out in the same log.
		/// </summary>
		private void log(string mess) {
			//
			if (this._log == null) return;
			this._log.wLog("[TwTab]" + mess);
		}
		private void eLog(string str) {
			//
			if (this._log == null) return;
			this._log.wLog("[!][TwTab]" + str);
		}
	}
}
