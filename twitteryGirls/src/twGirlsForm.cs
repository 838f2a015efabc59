/*
 * Declares the main window's state: the controls, menus and grid columns placed on it, the shared
 * objects that other classes reach through public fields, and the flags and strings that record
 * the window's current modes. Most reference fields start as null and are usable only after
 * something assigns them. The few with initializers exist as soon as the form is constructed: the
 * proxy settings, the two filter tables, the context-menu array and the quote sample. Dispose, the
 * single method here, releases the component container and then hands off to the base Form.
 */
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using TorveNix;
using KjTcpIp;
using KjFormClassNs;


//
//	メインウィンドウのコードビハインド
//

namespace twitteryGirls
{
	public partial class twGirlsForm : Form
	{
		/// <summary>
		/// Holds components that are not child controls. Dispose releases this container explicitly
		/// because the base Form disposes only what sits in its Controls collection, so anything
		/// registered here would otherwise keep its resources until finalization.
		/// </summary>
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.MenuStrip menuStrip1;
		private System.Windows.Forms.ToolStripMenuItem loginToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem loginToolStripMenuItem1;
		private System.Windows.Forms.TextBox textBox1;
		private System.Windows.Forms.ToolStripMenuItem Menu_Account_Account;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
		private System.Windows.Forms.ToolStripMenuItem Menu_Account_Account_Empty;
		private System.Windows.Forms.TreeView treeView1;
		private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem focusToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem timelineToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem deleteToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem byScreennameToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem sortToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem timeToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem screenNameToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem nameToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem filterToolStripMenuItem;
		private System.Windows.Forms.TabPage tabPage3;
		private System.Windows.Forms.TextBox textBox4;
		private System.Windows.Forms.TabPage tabPage2;
		private System.Windows.Forms.ComboBox writeTab_tagCombox;
		private System.Windows.Forms.Button button1;
		private System.Windows.Forms.ComboBox writeTab_accountCbox;
		private System.Windows.Forms.TabPage tabPage1;
		private System.Windows.Forms.LinkLabel _nameLinkLabel_p1;
		private System.Windows.Forms.LinkLabel _urlLinkLabel_p1;
		private System.Windows.Forms.LinkLabel _userDescriptionLinkLabel_p1;
		private System.Windows.Forms.LinkLabel _usersiteLinkLabel_p1;
		/// <summary>
		/// Public, unlike most controls on this form, so any class holding a reference to the form
		/// can read or change this PictureBox directly. Narrowing it to private breaks every such
		/// outside access at compile time.
		/// </summary>
		public System.Windows.Forms.PictureBox pictureBox1;
		/// <summary>
		/// Grid of this window. A DataGridView raises its events on the UI thread, and its cells
		/// must be changed only from that thread.
		/// </summary>
		private System.Windows.Forms.DataGridView dataGridView1;
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Button grBox1_QT_button;
		private System.Windows.Forms.Button grBox1_Re_button;
		private System.Windows.Forms.Button grBox1_RT_button;
		private System.Windows.Forms.Button grBox1_Fv_button;
		private System.Windows.Forms.Button grBox1_DEL_button;
		private System.Windows.Forms.TextBox grBox1_msgTbox;
		private System.Windows.Forms.GroupBox groupBox2;
		private System.Windows.Forms.Button grBox2_pasteUrl_button;
		private System.Windows.Forms.Button grBox2_cancelRT_button;
		private System.Windows.Forms.Button grBox2_goRT_button;
		private System.Windows.Forms.Label grBox2_Label1;
		private System.Windows.Forms.ComboBox grBox2_accountCombox;
		private System.Windows.Forms.TextBox grBox2_RtMsgTbox;
		/// <summary>
		/// Public so outside code can read or set its Checked state. Reading Checked from a worker
		/// thread is not marshalled to the UI thread.
		/// </summary>
		public System.Windows.Forms.CheckBox grBox2_rtwfCheckbox;
		private System.Windows.Forms.TabControl tabControl1;
		/// <summary>
		/// Public, so any class holding the form can set hover hints on any control through this
		/// one ToolTip instead of creating another.
		/// </summary>
		public System.Windows.Forms.ToolTip toolTip1;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
		private System.Windows.Forms.GroupBox grBoxUrls;
		private System.Windows.Forms.Button grBoxUrls_srtnUrlButton;
		private System.Windows.Forms.TextBox grBoxUrls_googlTbox;
		private System.Windows.Forms.Button button3;
		private System.Windows.Forms.TextBox grBoxUrls_bitlyTbox;
		private System.Windows.Forms.Button grBoxUrls_copyBitlyButton;
		private System.Windows.Forms.Button grBoxUrls_copyGooglButton;
		private System.Windows.Forms.PictureBox pictureBox2;
		private System.Windows.Forms.ToolStripMenuItem Menu_uList_tsmi;
		private System.Windows.Forms.ToolStripMenuItem showToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem settingsToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem search検索ToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
		private System.Windows.Forms.ToolStripMenuItem メッセージ検索SearchToolStripMenuItem1;
		private System.Windows.Forms.ToolStripMenuItem 次を検索NextToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem 上に検索PreviousToolStripMenuItem1;
		private System.Windows.Forms.ToolStripMenuItem stop定期収集の停止ToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem オンライン検索の停止StopOnlineSearchToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem Menu_Watch_tsmi;
		private System.Windows.Forms.ToolStripMenuItem Menu_Watch_add_tsmi;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
		private System.Windows.Forms.ToolStripMenuItem Menu_disableWatch_toolstripMenuitem;
		private System.Windows.Forms.ToolStripMenuItem remove解除ToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem Menu_Watch_getNow_tsmi;
		private System.Windows.Forms.ToolStripMenuItem getScreenNamesToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem filterOutToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem move他タブに移動ToolStripMenuItem;
		/// <summary>
		/// These three buttons are public, so other classes can press them through PerformClick or
		/// toggle Enabled and Visible. Renaming or narrowing any of them breaks those callers.
		/// </summary>
		public System.Windows.Forms.Button select_dGridTopRowButton;
		private System.Windows.Forms.Button button2;
		public System.Windows.Forms.Button closeTabButton;
		private System.Windows.Forms.ToolStripMenuItem saveToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator5;
		private System.Windows.Forms.ToolStripMenuItem 保存フォルダを開くOpenFolderToolStripMenuItem;
		public System.Windows.Forms.Button tabPage_CLR_button;
		private System.Windows.Forms.ToolStripMenuItem このツイートを削除DeleteThisToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator6;
		private System.Windows.Forms.ToolStripMenuItem byKeywordToolStripMenuItem;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator7;
		private System.Windows.Forms.ToolStripMenuItem keywordFilterOutNGワード設定ToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem keywordMove他タブに移動ToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem moveCopyToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem autoQuoteToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem setting1ToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem setting2ToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem setting3ToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem dMDisableToolStripMenuItem;
		private System.Windows.Forms.CheckBox checkBox1;
		private System.Windows.Forms.Button button4;
		private System.Windows.Forms.ToolStripMenuItem myTweetOnlyMode2ToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator8;
		private System.Windows.Forms.ToolStripMenuItem offlineToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem ツイートをコピーCopyToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem screenNameToolStripMenuItem1;
		private System.Windows.Forms.ToolStripMenuItem ツイートを移動MoveToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem screenName指定ToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator9;
		private System.Windows.Forms.ToolStripMenuItem byMyAccountToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem account指定ToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem account指定ToolStripMenuItem1;
		private System.Windows.Forms.ToolStripMenuItem openNewTabToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem オンライン検索ポインタリセットResetPointerOfOnlineSearchToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem id指定ToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem id指定ToolStripMenuItem1;
		private System.Windows.Forms.ToolStripMenuItem delTweetsUntilCurrent_toolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem selectedRowsToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem keyword指定ToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem keyword指定ToolStripMenuItem1;
		/// <summary>
		/// Text-box columns kept as fields. Code that reads a cell through one of these column
		/// objects keeps working if the column order changes in the designer, while code using
		/// numeric indexes would then read the wrong column.
		/// </summary>
		private System.Windows.Forms.DataGridViewTextBoxColumn clm_name;
		private System.Windows.Forms.DataGridViewTextBoxColumn clm_text;
		private System.Windows.Forms.DataGridViewTextBoxColumn clm_account;
		private System.Windows.Forms.DataGridViewTextBoxColumn clm_flag;
		private System.Windows.Forms.DataGridViewTextBoxColumn clm_reply;
		private System.Windows.Forms.DataGridViewTextBoxColumn clm_retweet;
		private System.Windows.Forms.DataGridViewTextBoxColumn clm_img_url;
		private System.Windows.Forms.DataGridViewTextBoxColumn clm_img_file;
		private System.Windows.Forms.DataGridViewTextBoxColumn clm_time_str;
		private System.Windows.Forms.DataGridViewTextBoxColumn clm_time_tk;
		private System.Windows.Forms.DataGridViewTextBoxColumn clm_id;
		private System.Windows.Forms.DataGridViewTextBoxColumn clm_scr_name;
		private System.Windows.Forms.DataGridViewTextBoxColumn clm_api;
		private System.Windows.Forms.DataGridViewTextBoxColumn clm_api_link;
		private System.Windows.Forms.DataGridViewTextBoxColumn clm_Num;
		private System.Windows.Forms.ToolStripMenuItem commonFilteringToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem screenNameFilterOut非表示にするToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem screenNameMove他タブに移動ToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator10;
		private System.Windows.Forms.ToolStripMenuItem keywordFilterOutNGワード設定ToolStripMenuItem1;
		private System.Windows.Forms.ToolStripMenuItem keywordMove他タブに移動ToolStripMenuItem1;
		private System.Windows.Forms.GroupBox groupBox3;
		private System.Windows.Forms.Button writeTab_replyIdClearButton;
		private System.Windows.Forms.TextBox writeTab_replyIdTbox;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.ToolStripMenuItem menuItem_tweetTab_selectTab;
		private System.Windows.Forms.ToolStripMenuItem menuItem_tweetTab_selectNextTab;
		private System.Windows.Forms.ToolStripMenuItem menuItem_tweetTab_selectPrevTab;
		private System.Windows.Forms.ToolStripMenuItem menuItem_closeTab;
		private System.Windows.Forms.ToolStripMenuItem menuItem_closeTab_saveTweets;
		private System.Windows.Forms.ToolStripMenuItem menuItem_closeTab_clearTweets;
		private System.Windows.Forms.ToolStripMenuItem Menu_SearchOnline_Start_tsmi;
		private System.Windows.Forms.ToolStripMenuItem Menu_SearchOnline_GetNow_tsmi;
		private System.Windows.Forms.ToolStripMenuItem Menu_SearchOnline_ChangeSettings_tsmi;
		private System.Windows.Forms.ToolStripMenuItem ツイートTweetsToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem Menu_Watch_changeTabDialog_tsmi;
		private System.Windows.Forms.ToolStripMenuItem userToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem Menu_User_showDescription_tsmi;
		private System.Windows.Forms.ToolStripMenuItem Menu_User_showFollowers_tsmi;
		private System.Windows.Forms.ToolStripMenuItem Menu_User_showFollowings_tsmi;
		private System.Windows.Forms.ToolStripMenuItem uploadToolStripMenuItem;
		/// <summary>
		/// Public LinkLabel, so other classes can set its Text and link area. A LinkLabel's
		/// clickable range must lie inside its current Text, or setting it throws.
		/// </summary>
		public System.Windows.Forms.LinkLabel _geomapLinkLabel_p1;
		private System.Windows.Forms.GroupBox writeTab_geoGroupBox;
		private System.Windows.Forms.ComboBox writeTab_geoBoxCombox;
		private System.Windows.Forms.Button button5;
		private System.Windows.Forms.Button writeTab_GeoOnButton;
		private System.Windows.Forms.Button writeTab_GeoOffButton;
		private System.Windows.Forms.Button button8;
		private System.Windows.Forms.ComboBox writeTab_grtTemplCombox;
		private System.Windows.Forms.Button writeTab_showMyDescriptionButton;
		private System.Windows.Forms.Button button9;
		private System.Windows.Forms.ToolStripMenuItem オートメンテナンスAutoMaintenanceToolStripMenuItem;
		/// <summary>
		/// Run and stop items are public so code outside the form can set their Enabled or Checked
		/// state. Any such change from a worker thread must go through Invoke, because WinForms
		/// controls belong to the thread that created them.
		/// </summary>
		public System.Windows.Forms.ToolStripMenuItem 実行RunToolStripMenuItem;
		public System.Windows.Forms.ToolStripMenuItem 中断StopToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator11;
		private System.Windows.Forms.ToolStripMenuItem ユーザーリスト作成CreateToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem ユーザーリスト削除DeleteToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator12;
		private System.Windows.Forms.ToolStripMenuItem リスト登録されるユーザーの管理ManageListedUsersToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem リストにToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem リストから削除RemoveUserFromTheUserListToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem toolsToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem suspendCheckerToolStripMenuItem1;
		private System.Windows.Forms.ToolStripMenuItem showFollowTodayToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem showTodaysRemoveCountToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem timeStampCheckerToolStripMenuItem;
		/// <summary>
		/// These three items are public for the same reason as the run and stop pair above. Their
		/// Checked and Enabled values are the only state they carry, and they start with whatever
		/// the designer assigned.
		/// </summary>
		public System.Windows.Forms.ToolStripMenuItem Menu_MyAccount_tStamp_CheckOnly_tsmi;
		public System.Windows.Forms.ToolStripMenuItem Menu_MyAccount_tStamp_Complement_tsmi;
		public System.Windows.Forms.ToolStripMenuItem Menu_MyAccount_tStamp_Stop_tsmi;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator13;
		private System.Windows.Forms.ToolStripMenuItem showRemoveInfoToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem notMyTweets自分以外のツイート全てToolStripMenuItem;
		/// <summary>
		/// Public menu item. Outside code can toggle it, so its state may change without any event
		/// handler on this form running first.
		/// </summary>
		public System.Windows.Forms.ToolStripMenuItem suspendedAppCheckerToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem File_Settings_tsmi;
		private System.Windows.Forms.Button writeTab_IdPasteButton;
		/// <summary>
		/// Public text box. Text written from another class replaces the whole contents and raises
		/// TextChanged on the UI thread.
		/// </summary>
		public System.Windows.Forms.TextBox writeTab_srcTbox;
		private System.Windows.Forms.ToolStripMenuItem 他ユーザーのユーザーリストをSubscribeToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem 参加SubscribeToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator14;
		private System.Windows.Forms.ToolStripMenuItem tweetByRTAccountsToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem 解除UnsubscribeToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem updateLocalCacheOfFollowingsFollowersListToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator15;
		/// <summary>
		/// Public go and stop pair. Outside code can switch which one is enabled, so their states
		/// can disagree if only one of them is updated.
		/// </summary>
		public System.Windows.Forms.ToolStripMenuItem Menu_UpdateFollowInfoCache_go_tsmi;
		public System.Windows.Forms.ToolStripMenuItem Menu_UpdateFollowInfoCache_stop_tsmi;
		private System.Windows.Forms.Button button10;
		private System.Windows.Forms.ToolStripMenuItem Menu_tweetTab_SortByAccount_tsmi;
		private System.Windows.Forms.LinkLabel linkLabel1;
		private System.Windows.Forms.ToolStripMenuItem folderToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem baseDirToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator16;
		/// <summary>
		/// Public message text box of the write tab. Setting Text from elsewhere resets the caret
		/// and selection, which a user typing at the same moment would notice.
		/// </summary>
		public System.Windows.Forms.TextBox writeTab_msgTbox;
		private System.Windows.Forms.ToolStripMenuItem Menu_User_showByScrnameList_tsmi;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator17;
		/// <summary>
		/// Public LinkLabel on the write tab. Reassigning its Text from outside also resets its
		/// link area to cover the new text.
		/// </summary>
		public System.Windows.Forms.LinkLabel writeTab_SubAcLink;
		private System.Windows.Forms.ToolStripMenuItem Menu_User_Scrname_tsmi;
		private System.Windows.Forms.ToolStripMenuItem Menu_User_ScrnameMerge_tsmi;
		private System.Windows.Forms.ToolStripMenuItem bottingToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem autoPostNewToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem autoPostChangeToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem autoPostReloadSettingsToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem autoPostOpenFolderToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator18;
		private System.Windows.Forms.ToolStripMenuItem tweetToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem editToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem tweetToolStripMenuItem1;
		private System.Windows.Forms.ToolStripMenuItem editToolStripMenuItem1;
		private System.Windows.Forms.ToolStripMenuItem tweetToolStripMenuItem2;
		private System.Windows.Forms.ToolStripMenuItem editToolStripMenuItem2;
		private System.Windows.Forms.ToolStripMenuItem showSettingsToolStripMenuItem;
		private System.Windows.Forms.ComboBox writeTab_postmodeCbox;
		private System.Windows.Forms.CheckBox checkBox2;
		private System.Windows.Forms.ToolStripMenuItem fontToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem Menu_Font_writeTab_msgTbox_tsmi;
		private System.Windows.Forms.ToolStripMenuItem Menu_Font_tweetTab_msgTbox_tsmi;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator19;
		private System.Windows.Forms.ToolStripMenuItem byThisScreenNameToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem exstractByScreenNameToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem localTimeToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem File_Settings_pupMsg_tsmi;
		private System.Windows.Forms.ToolStripMenuItem File_Settings_pupMsg_off_badAppkeysForDM_tsmi;
		private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
		private System.Windows.Forms.ToolStripMenuItem Menu_Help_Toppage_tsmi;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator20;
		private System.Windows.Forms.ToolStripMenuItem Menu_Help_Post_tsmi;
		private System.Windows.Forms.LinkLabel tabPage_Help_link;
		private System.Windows.Forms.ToolStripMenuItem Menu_Help_TweetTab_tsmi;
		private System.Windows.Forms.ToolStripMenuItem onlinePause全Searchを一時的に停止ToolStripMenuItem;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator21;
		private System.Windows.Forms.ToolStripMenuItem useTwitpicOnDragDrop_tsmi;
		private System.Windows.Forms.TextBox grBoxUrls_origUrlTbox;
		private System.Windows.Forms.ToolStripMenuItem Menu_autoQuote_Help_tsmi;
		private System.Windows.Forms.ToolStripSeparator toolStripSeparator22;

		//設定ファイル
		public StringUtil		Config;
		//プロキシ
		public	ProxySet		PROXY = new ProxySet();
		//色設定
		public ColorPack		Env;
		//メインフォームのつぶやき集
		public	twUserDescriptions	Udesc;
		//当日のフォロー状況ストック
		public	twFollowToday		FollowToday;
		//当日の削除状況ストック
		public	twRemoveToday		RemoveToday;
		//タブ管理
		public TwTabMngr	TwTabManager;
		//スクリーン名フィルタ
		public ScreenNameFilter	ScnFilter;
		//権限管理
		public BindOrderMngr	BindOrderManager;
		//アイコン管理
		public userIcon					userIconManager;
		/// <summary>
		/// Public and null until assigned. Any access before that throws NullReferenceException, as
		/// with the other manager fields above that have no initializer.
		/// </summary>
		public show_twitpic				TwitPic;
		//テーブルカウンタ
		public StatusDataSet		twDataSet;		//statusテーブル設定ファイル
		/// <summary>
		/// Public reference fields hand out the same instance to every reader. A class that copied
		/// the reference earlier keeps the old object if this field is later replaced with a new
		/// one.
		/// </summary>
		public twMyAccounts			MyAccounts;		//アカウント情報
		/// <summary>
		/// Null until assigned, like MyAccounts. Code touching it must run after that assignment.
		/// </summary>
		public twUserLists			uList;			//使用中の userlist匿名版
		//テキストボックスのショートカットキー管理
		private TxtBoxShortcut		tBox2sc;
		//
		private tweetTboxSc			grBox1_messageTbox_sc;
		//ログファイル
		private DbgLog		_log;
		//マルチスレッドでの同時更新を許可
		private bool		allowMultiExec = false;
		//Twitter読み込みスレッド完了確認
		private bool		read1_th_end = true;
		/// <summary>
		/// These three flags start true, so at startup none of the three is recorded as unfinished.
		/// A check that waits for all of them to be true passes immediately before any read has
		/// begun. Plain bool fields shared between threads give no ordering guarantee unless access
		/// is synchronised or the fields are volatile.
		/// </summary>
		private bool		read2_th_end = true;
		private bool		read3_th_end = true;
		/// <summary>
		/// Starts false, so DMs are not disabled when the form opens.
		/// </summary>
		private bool		read_th_DM_Disable = false;		//DM無効
		/// <summary>
		/// Starts false, so tweets from other users are shown by default.
		/// </summary>
		private bool		read_th_myTweetOnlyMode2 = false;		//自分以外からのツイート非表示モード
		//共通フィルタ
		private System.Collections.Hashtable	_commonSnamFilter = new Hashtable();
		/// <summary>
		/// Non-generic tables created at construction, one for screen names and one for text.
		/// Hashtable stores keys and values as object, so readers must cast. Add with an existing
		/// key throws ArgumentException, while assigning through the indexer overwrites the entry
		/// instead. A single Hashtable allows one writer alongside many readers, but not two
		/// writers at once.
		/// </summary>
		private System.Collections.Hashtable	_commonTextFilter = new Hashtable();
		/// <summary>
		/// Starts empty, which can never match a real login name. Any comparison against it differs
		/// until a value is stored.
		/// </summary>
		private string		_twLoginUserCache = "";		//ユーザーリスト更新時のログインユーザー名保持
		/// <summary>
		/// Both link targets start empty, meaning no target is set. An empty string passed to
		/// Process.Start throws, so a click handler needs a value here before it opens anything.
		/// </summary>
		public string		UrlLinkLabel_href_p1 = "";		//アクティブなタブの選択ペインのURLラベルのリンク先
		public string		UsersiteLinkLabel_href_p1 ="";
		//TwitterのReply情報
		string[]	TwInfoReply;
		//コンテキストメニュー
		System.Windows.Forms.MenuItem[]	cmItem = new System.Windows.Forms.MenuItem[5];
		//AutoQuote
		private int qtSampleIdx = 0;
		/// <summary>
		/// Created at construction, so unlike most reference fields here it is not null before
		/// first use. The index above it starts at 0, the first position of any zero-based list it
		/// indexes.
		/// </summary>
		private TripleStr qtSampleStr = new TripleStr();
		//search
		private string _search_keyw = "";
		/// <summary>
		/// Starts empty, like the search keyword field above it. An empty value here is the only
		/// sign that nothing has been stored yet.
		/// </summary>
		private string show_stopSearchDialog_keyw = "";
		//tab
		private string tabName_recentlyClosed = "";
		//
		private string mediaUploadDialog_preselect1 = "";
		/// <summary>
		/// This field and the one before it start empty, so the first time it is used no item is
		/// preselected unless a value was stored earlier.
		/// </summary>
		private string mediaUploadDialog_preselect3 = "";


		//
		//リソースの解放
		//
		protected override void Dispose(bool disposing)
		{
			// disposing is true only when called through Dispose(), and false when called from the
			// finalizer. Managed objects such as the container may be touched only in the first
			// case. The null check covers a form whose designer created no container components.
			if( disposing && null != components )
			{
				// Disposes every component registered in the container, in one call.
				components.Dispose();
			}
			// Always runs, whether or not the container existed, so the base Form still releases
			// its window handle and child controls. Skipping it would leak the handle until
			// finalization.
			base.Dispose( disposing );
		}
	}
}
