// twGirlsForm.Designer.cs: creates the main window's controls and menus and wires their handlers.
namespace twitteryGirls
{
    partial class twGirlsForm
    {
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.loginToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.loginToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.Menu_Account_Account = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.Menu_Account_Account_Empty = new System.Windows.Forms.ToolStripMenuItem();
            this.treeView1 = new System.Windows.Forms.TreeView();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.focusToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.timelineToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.deleteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.byScreennameToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.sortToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.timeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.screenNameToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.nameToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.filterToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tabPage3 = new System.Windows.Forms.TabPage();
            this.textBox4 = new System.Windows.Forms.TextBox();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.writeTab_tagCombox = new System.Windows.Forms.ComboBox();
            this.button1 = new System.Windows.Forms.Button();
            this.writeTab_accountCbox = new System.Windows.Forms.ComboBox();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this._nameLinkLabel_p1 = new System.Windows.Forms.LinkLabel();
            this._urlLinkLabel_p1 = new System.Windows.Forms.LinkLabel();
            this._userDescriptionLinkLabel_p1 = new System.Windows.Forms.LinkLabel();
            this._usersiteLinkLabel_p1 = new System.Windows.Forms.LinkLabel();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.dataGridView1 = new System.Windows.Forms.DataGridView();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.grBox1_QT_button = new System.Windows.Forms.Button();
            this.grBox1_Re_button = new System.Windows.Forms.Button();
            this.grBox1_RT_button = new System.Windows.Forms.Button();
            this.grBox1_Fv_button = new System.Windows.Forms.Button();
            this.grBox1_DEL_button = new System.Windows.Forms.Button();
            this.grBox1_msgTbox = new System.Windows.Forms.TextBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.grBox2_pasteUrl_button = new System.Windows.Forms.Button();
            this.grBox2_cancelRT_button = new System.Windows.Forms.Button();
            this.grBox2_goRT_button = new System.Windows.Forms.Button();
            this.grBox2_Label1 = new System.Windows.Forms.Label();
            this.grBox2_accountCombox = new System.Windows.Forms.ComboBox();
            this.grBox2_RtMsgTbox = new System.Windows.Forms.TextBox();
            this.grBox2_rtwfCheckbox = new System.Windows.Forms.CheckBox();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.grBoxUrls = new System.Windows.Forms.GroupBox();
            this.grBoxUrls_srtnUrlButton = new System.Windows.Forms.Button();
            this.grBoxUrls_googlTbox = new System.Windows.Forms.TextBox();
            this.button3 = new System.Windows.Forms.Button();
            this.grBoxUrls_bitlyTbox = new System.Windows.Forms.TextBox();
            this.grBoxUrls_copyBitlyButton = new System.Windows.Forms.Button();
            this.grBoxUrls_copyGooglButton = new System.Windows.Forms.Button();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.Menu_uList_tsmi = new System.Windows.Forms.ToolStripMenuItem();
            this.showToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.settingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.search検索ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.メッセージ検索SearchToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.次を検索NextToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.上に検索PreviousToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.stop定期収集の停止ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.オンライン検索の停止StopOnlineSearchToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.Menu_Watch_tsmi = new System.Windows.Forms.ToolStripMenuItem();
            this.Menu_Watch_add_tsmi = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.Menu_disableWatch_toolstripMenuitem = new System.Windows.Forms.ToolStripMenuItem();
            this.remove解除ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.Menu_Watch_getNow_tsmi = new System.Windows.Forms.ToolStripMenuItem();
            this.getScreenNamesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.filterOutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.move他タブに移動ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.select_dGridTopRowButton = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.closeTabButton = new System.Windows.Forms.Button();
            this.saveToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
            this.保存フォルダを開くOpenFolderToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tabPage_CLR_button = new System.Windows.Forms.Button();
            this.このツイートを削除DeleteThisToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator6 = new System.Windows.Forms.ToolStripSeparator();
            this.byKeywordToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.label1 = new System.Windows.Forms.Label();
            this.toolStripSeparator7 = new System.Windows.Forms.ToolStripSeparator();
            this.keywordFilterOutNGワード設定ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.keywordMove他タブに移動ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.moveCopyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.autoQuoteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.setting1ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.setting2ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.setting3ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.dMDisableToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.checkBox1 = new System.Windows.Forms.CheckBox();
            this.button4 = new System.Windows.Forms.Button();
            this.myTweetOnlyMode2ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator8 = new System.Windows.Forms.ToolStripSeparator();
            this.offlineToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ツイートをコピーCopyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.screenNameToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.ツイートを移動MoveToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.screenName指定ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator9 = new System.Windows.Forms.ToolStripSeparator();
            this.byMyAccountToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.account指定ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.account指定ToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.openNewTabToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.オンライン検索ポインタリセットResetPointerOfOnlineSearchToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.id指定ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.id指定ToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.delTweetsUntilCurrent_toolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.selectedRowsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.keyword指定ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.keyword指定ToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.clm_name = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.clm_text = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.clm_account = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.clm_flag = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.clm_reply = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.clm_retweet = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.clm_img_url = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.clm_img_file = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.clm_time_str = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.clm_time_tk = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.clm_id = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.clm_scr_name = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.clm_api = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.clm_api_link = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.clm_Num = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.commonFilteringToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.screenNameFilterOut非表示にするToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.screenNameMove他タブに移動ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator10 = new System.Windows.Forms.ToolStripSeparator();
            this.keywordFilterOutNGワード設定ToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.keywordMove他タブに移動ToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.writeTab_replyIdClearButton = new System.Windows.Forms.Button();
            this.writeTab_replyIdTbox = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.menuItem_tweetTab_selectTab = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItem_tweetTab_selectNextTab = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItem_tweetTab_selectPrevTab = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItem_closeTab = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItem_closeTab_saveTweets = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItem_closeTab_clearTweets = new System.Windows.Forms.ToolStripMenuItem();
            this.Menu_SearchOnline_Start_tsmi = new System.Windows.Forms.ToolStripMenuItem();
            this.Menu_SearchOnline_GetNow_tsmi = new System.Windows.Forms.ToolStripMenuItem();
            this.Menu_SearchOnline_ChangeSettings_tsmi = new System.Windows.Forms.ToolStripMenuItem();
            this.ツイートTweetsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.Menu_Watch_changeTabDialog_tsmi = new System.Windows.Forms.ToolStripMenuItem();
            this.userToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.Menu_User_showDescription_tsmi = new System.Windows.Forms.ToolStripMenuItem();
            this.Menu_User_showFollowers_tsmi = new System.Windows.Forms.ToolStripMenuItem();
            this.Menu_User_showFollowings_tsmi = new System.Windows.Forms.ToolStripMenuItem();
            this.uploadToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this._geomapLinkLabel_p1 = new System.Windows.Forms.LinkLabel();
            this.writeTab_geoGroupBox = new System.Windows.Forms.GroupBox();
            this.writeTab_geoBoxCombox = new System.Windows.Forms.ComboBox();
            this.button5 = new System.Windows.Forms.Button();
            this.writeTab_GeoOnButton = new System.Windows.Forms.Button();
            this.writeTab_GeoOffButton = new System.Windows.Forms.Button();
            this.button8 = new System.Windows.Forms.Button();
            this.writeTab_grtTemplCombox = new System.Windows.Forms.ComboBox();
            this.writeTab_showMyDescriptionButton = new System.Windows.Forms.Button();
            this.button9 = new System.Windows.Forms.Button();
            this.オートメンテナンスAutoMaintenanceToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.実行RunToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.中断StopToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator11 = new System.Windows.Forms.ToolStripSeparator();
            this.ユーザーリスト作成CreateToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ユーザーリスト削除DeleteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator12 = new System.Windows.Forms.ToolStripSeparator();
            this.リスト登録されるユーザーの管理ManageListedUsersToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.リストにToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.リストから削除RemoveUserFromTheUserListToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.suspendCheckerToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.showFollowTodayToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.showTodaysRemoveCountToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.timeStampCheckerToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.Menu_MyAccount_tStamp_CheckOnly_tsmi = new System.Windows.Forms.ToolStripMenuItem();
            this.Menu_MyAccount_tStamp_Complement_tsmi = new System.Windows.Forms.ToolStripMenuItem();
            this.Menu_MyAccount_tStamp_Stop_tsmi = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator13 = new System.Windows.Forms.ToolStripSeparator();
            this.showRemoveInfoToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.notMyTweets自分以外のツイート全てToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.suspendedAppCheckerToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.File_Settings_tsmi = new System.Windows.Forms.ToolStripMenuItem();
            this.writeTab_IdPasteButton = new System.Windows.Forms.Button();
            this.writeTab_srcTbox = new System.Windows.Forms.TextBox();
            this.他ユーザーのユーザーリストをSubscribeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.参加SubscribeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator14 = new System.Windows.Forms.ToolStripSeparator();
            this.tweetByRTAccountsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.解除UnsubscribeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.updateLocalCacheOfFollowingsFollowersListToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator15 = new System.Windows.Forms.ToolStripSeparator();
            this.Menu_UpdateFollowInfoCache_go_tsmi = new System.Windows.Forms.ToolStripMenuItem();
            this.Menu_UpdateFollowInfoCache_stop_tsmi = new System.Windows.Forms.ToolStripMenuItem();
            this.button10 = new System.Windows.Forms.Button();
            this.Menu_tweetTab_SortByAccount_tsmi = new System.Windows.Forms.ToolStripMenuItem();
            this.linkLabel1 = new System.Windows.Forms.LinkLabel();
            this.folderToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.baseDirToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator16 = new System.Windows.Forms.ToolStripSeparator();
            this.writeTab_msgTbox = new System.Windows.Forms.TextBox();
            this.Menu_User_showByScrnameList_tsmi = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator17 = new System.Windows.Forms.ToolStripSeparator();
            this.writeTab_SubAcLink = new System.Windows.Forms.LinkLabel();
            this.Menu_User_Scrname_tsmi = new System.Windows.Forms.ToolStripMenuItem();
            this.Menu_User_ScrnameMerge_tsmi = new System.Windows.Forms.ToolStripMenuItem();
            this.bottingToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.autoPostNewToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.autoPostChangeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.autoPostReloadSettingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.autoPostOpenFolderToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator18 = new System.Windows.Forms.ToolStripSeparator();
            this.tweetToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.editToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.tweetToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.editToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.tweetToolStripMenuItem2 = new System.Windows.Forms.ToolStripMenuItem();
            this.editToolStripMenuItem2 = new System.Windows.Forms.ToolStripMenuItem();
            this.showSettingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.writeTab_postmodeCbox = new System.Windows.Forms.ComboBox();
            this.checkBox2 = new System.Windows.Forms.CheckBox();
            this.fontToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.Menu_Font_writeTab_msgTbox_tsmi = new System.Windows.Forms.ToolStripMenuItem();
            this.Menu_Font_tweetTab_msgTbox_tsmi = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator19 = new System.Windows.Forms.ToolStripSeparator();
            this.byThisScreenNameToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exstractByScreenNameToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.localTimeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.File_Settings_pupMsg_tsmi = new System.Windows.Forms.ToolStripMenuItem();
            this.File_Settings_pupMsg_off_badAppkeysForDM_tsmi = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.Menu_Help_Toppage_tsmi = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator20 = new System.Windows.Forms.ToolStripSeparator();
            this.Menu_Help_Post_tsmi = new System.Windows.Forms.ToolStripMenuItem();
            this.tabPage_Help_link = new System.Windows.Forms.LinkLabel();
            this.Menu_Help_TweetTab_tsmi = new System.Windows.Forms.ToolStripMenuItem();
            this.onlinePause全Searchを一時的に停止ToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator21 = new System.Windows.Forms.ToolStripSeparator();
            this.useTwitpicOnDragDrop_tsmi = new System.Windows.Forms.ToolStripMenuItem();
            this.grBoxUrls_origUrlTbox = new System.Windows.Forms.TextBox();
            this.Menu_autoQuote_Help_tsmi = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator22 = new System.Windows.Forms.ToolStripSeparator();
            this.menuStrip1.SuspendLayout();
            this.tabControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).BeginInit();
            this.SuspendLayout();
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.fileToolStripMenuItem,
                this.loginToolStripMenuItem,
                this.timelineToolStripMenuItem,
                this.search検索ToolStripMenuItem,
                this.Menu_Watch_tsmi,
                this.userToolStripMenuItem,
                this.Menu_uList_tsmi,
                this.autoQuoteToolStripMenuItem,
                this.bottingToolStripMenuItem,
                this.toolsToolStripMenuItem,
                this.helpToolStripMenuItem});
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.focusToolStripMenuItem,
                this.folderToolStripMenuItem,
                this.File_Settings_tsmi,
                this.toolStripSeparator2,
                this.uploadToolStripMenuItem,
                this.useTwitpicOnDragDrop_tsmi,
                this.toolStripSeparator16,
                this.exitToolStripMenuItem});
            this.folderToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.baseDirToolStripMenuItem});
            this.File_Settings_tsmi.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.settingsToolStripMenuItem,
                this.localTimeToolStripMenuItem,
                this.fontToolStripMenuItem,
                this.File_Settings_pupMsg_tsmi});
            this.fontToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.Menu_Font_writeTab_msgTbox_tsmi,
                this.Menu_Font_tweetTab_msgTbox_tsmi});
            this.File_Settings_pupMsg_tsmi.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.File_Settings_pupMsg_off_badAppkeysForDM_tsmi});
            this.loginToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.loginToolStripMenuItem1,
                this.Menu_Account_Account,
                this.toolStripSeparator1,
                this.Menu_Account_Account_Empty});
            this.timelineToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.offlineToolStripMenuItem,
                this.dMDisableToolStripMenuItem,
                this.myTweetOnlyMode2ToolStripMenuItem,
                this.toolStripSeparator8,
                this.menuItem_tweetTab_selectTab,
                this.menuItem_closeTab,
                this.deleteToolStripMenuItem,
                this.sortToolStripMenuItem,
                this.exstractByScreenNameToolStripMenuItem,
                this.moveCopyToolStripMenuItem,
                this.saveToolStripMenuItem,
                this.toolStripSeparator9,
                this.filterToolStripMenuItem,
                this.commonFilteringToolStripMenuItem});
            this.menuItem_tweetTab_selectTab.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.openNewTabToolStripMenuItem,
                this.menuItem_tweetTab_selectNextTab,
                this.menuItem_tweetTab_selectPrevTab});
            this.menuItem_closeTab.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.menuItem_closeTab_saveTweets,
                this.menuItem_closeTab_clearTweets});
            this.deleteToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.byScreennameToolStripMenuItem,
                this.byThisScreenNameToolStripMenuItem,
                this.byKeywordToolStripMenuItem,
                this.byMyAccountToolStripMenuItem,
                this.notMyTweets自分以外のツイート全てToolStripMenuItem,
                this.delTweetsUntilCurrent_toolStripMenuItem,
                this.selectedRowsToolStripMenuItem,
                this.toolStripSeparator6,
                this.このツイートを削除DeleteThisToolStripMenuItem});
            this.sortToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.timeToolStripMenuItem,
                this.screenNameToolStripMenuItem,
                this.nameToolStripMenuItem,
                this.Menu_tweetTab_SortByAccount_tsmi});
            this.moveCopyToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.ツイートをコピーCopyToolStripMenuItem,
                this.ツイートを移動MoveToolStripMenuItem});
            this.ツイートをコピーCopyToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.screenNameToolStripMenuItem1,
                this.account指定ToolStripMenuItem,
                this.id指定ToolStripMenuItem,
                this.keyword指定ToolStripMenuItem});
            this.ツイートを移動MoveToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.screenName指定ToolStripMenuItem,
                this.account指定ToolStripMenuItem1,
                this.id指定ToolStripMenuItem1,
                this.keyword指定ToolStripMenuItem1});
            this.saveToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.getScreenNamesToolStripMenuItem,
                this.ツイートTweetsToolStripMenuItem,
                this.toolStripSeparator5,
                this.保存フォルダを開くOpenFolderToolStripMenuItem});
            this.filterToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.filterOutToolStripMenuItem,
                this.move他タブに移動ToolStripMenuItem,
                this.toolStripSeparator7,
                this.keywordFilterOutNGワード設定ToolStripMenuItem,
                this.keywordMove他タブに移動ToolStripMenuItem});
            this.commonFilteringToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.screenNameFilterOut非表示にするToolStripMenuItem,
                this.screenNameMove他タブに移動ToolStripMenuItem,
                this.toolStripSeparator10,
                this.keywordFilterOutNGワード設定ToolStripMenuItem1,
                this.keywordMove他タブに移動ToolStripMenuItem1});
            this.search検索ToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.メッセージ検索SearchToolStripMenuItem1,
                this.次を検索NextToolStripMenuItem,
                this.上に検索PreviousToolStripMenuItem1,
                this.toolStripSeparator4,
                this.Menu_SearchOnline_Start_tsmi,
                this.Menu_SearchOnline_GetNow_tsmi,
                this.Menu_SearchOnline_ChangeSettings_tsmi,
                this.オンライン検索の停止StopOnlineSearchToolStripMenuItem,
                this.オンライン検索ポインタリセットResetPointerOfOnlineSearchToolStripMenuItem,
                this.toolStripSeparator21,
                this.onlinePause全Searchを一時的に停止ToolStripMenuItem});
            this.Menu_Watch_tsmi.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.Menu_Watch_add_tsmi,
                this.Menu_Watch_getNow_tsmi,
                this.Menu_Watch_changeTabDialog_tsmi,
                this.remove解除ToolStripMenuItem,
                this.toolStripSeparator3,
                this.Menu_disableWatch_toolstripMenuitem});
            this.userToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.Menu_User_showDescription_tsmi,
                this.Menu_User_showFollowers_tsmi,
                this.Menu_User_showFollowings_tsmi,
                this.toolStripSeparator17,
                this.Menu_User_showByScrnameList_tsmi,
                this.Menu_User_Scrname_tsmi});
            this.Menu_User_Scrname_tsmi.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.Menu_User_ScrnameMerge_tsmi});
            this.Menu_uList_tsmi.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.showToolStripMenuItem,
                this.stop定期収集の停止ToolStripMenuItem,
                this.toolStripSeparator11,
                this.ユーザーリスト作成CreateToolStripMenuItem,
                this.ユーザーリスト削除DeleteToolStripMenuItem,
                this.toolStripSeparator12,
                this.リスト登録されるユーザーの管理ManageListedUsersToolStripMenuItem,
                this.他ユーザーのユーザーリストをSubscribeToolStripMenuItem});
            this.リスト登録されるユーザーの管理ManageListedUsersToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.リストにToolStripMenuItem,
                this.リストから削除RemoveUserFromTheUserListToolStripMenuItem});
            this.他ユーザーのユーザーリストをSubscribeToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.参加SubscribeToolStripMenuItem,
                this.解除UnsubscribeToolStripMenuItem});
            this.autoQuoteToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.setting1ToolStripMenuItem,
                this.setting2ToolStripMenuItem,
                this.setting3ToolStripMenuItem,
                this.toolStripSeparator19,
                this.showSettingsToolStripMenuItem,
                this.toolStripSeparator22,
                this.Menu_autoQuote_Help_tsmi});
            this.setting1ToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.tweetToolStripMenuItem,
                this.editToolStripMenuItem});
            this.setting2ToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.tweetToolStripMenuItem1,
                this.editToolStripMenuItem1});
            this.setting3ToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.tweetToolStripMenuItem2,
                this.editToolStripMenuItem2});
            this.bottingToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.autoPostNewToolStripMenuItem,
                this.autoPostChangeToolStripMenuItem,
                this.autoPostReloadSettingsToolStripMenuItem,
                this.autoPostOpenFolderToolStripMenuItem,
                this.toolStripSeparator18,
                this.tweetByRTAccountsToolStripMenuItem});
            this.toolsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.オートメンテナンスAutoMaintenanceToolStripMenuItem,
                this.suspendCheckerToolStripMenuItem1,
                this.suspendedAppCheckerToolStripMenuItem,
                this.toolStripSeparator13,
                this.showFollowTodayToolStripMenuItem,
                this.showTodaysRemoveCountToolStripMenuItem,
                this.showRemoveInfoToolStripMenuItem,
                this.toolStripSeparator14,
                this.timeStampCheckerToolStripMenuItem,
                this.updateLocalCacheOfFollowingsFollowersListToolStripMenuItem});
            this.オートメンテナンスAutoMaintenanceToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.実行RunToolStripMenuItem,
                this.中断StopToolStripMenuItem});
            this.timeStampCheckerToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.Menu_MyAccount_tStamp_CheckOnly_tsmi,
                this.Menu_MyAccount_tStamp_Complement_tsmi,
                this.toolStripSeparator15,
                this.Menu_MyAccount_tStamp_Stop_tsmi});
            this.updateLocalCacheOfFollowingsFollowersListToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.Menu_UpdateFollowInfoCache_go_tsmi,
                this.Menu_UpdateFollowInfoCache_stop_tsmi});
            this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.Menu_Help_Toppage_tsmi,
                this.toolStripSeparator20,
                this.Menu_Help_Post_tsmi,
                this.Menu_Help_TweetTab_tsmi});
            this.loginToolStripMenuItem.Name = "loginToolStripMenuItem";
            this.loginToolStripMenuItem.Text = "My Account";
            this.loginToolStripMenuItem1.Name = "loginToolStripMenuItem1";
            this.loginToolStripMenuItem1.Text = "Login New";
            this.loginToolStripMenuItem1.Click += this.loginToolStripMenuItem1_Click;
            this.Menu_Account_Account.Name = "Menu_Account_Account";
            this.Menu_Account_Account.Text = "Accounts";
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.Menu_Account_Account_Empty.Name = "Menu_Account_Account_Empty";
            this.Menu_Account_Account_Empty.Text = "(none)";
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Text = "File";
            this.focusToolStripMenuItem.Name = "focusToolStripMenuItem";
            this.focusToolStripMenuItem.Text = "focus";
            this.focusToolStripMenuItem.Click += this.Menu_File_Focus_clicked;
            this.timelineToolStripMenuItem.Name = "timelineToolStripMenuItem";
            this.timelineToolStripMenuItem.Text = "timeline";
            this.deleteToolStripMenuItem.Name = "deleteToolStripMenuItem";
            this.deleteToolStripMenuItem.Text = "delete";
            this.byScreennameToolStripMenuItem.Name = "byScreennameToolStripMenuItem";
            this.byScreennameToolStripMenuItem.Text = "byScreenname";
            this.byScreennameToolStripMenuItem.Click += this.Menu_TweetTab_Delete_byScreenName;
            this.sortToolStripMenuItem.Name = "sortToolStripMenuItem";
            this.sortToolStripMenuItem.Text = "sort";
            this.timeToolStripMenuItem.Name = "timeToolStripMenuItem";
            this.timeToolStripMenuItem.Text = "time";
            this.timeToolStripMenuItem.Click += this.Menu_Timeline_Sort_Time_clicked;
            this.screenNameToolStripMenuItem.Name = "screenNameToolStripMenuItem";
            this.screenNameToolStripMenuItem.Text = "screenName";
            this.screenNameToolStripMenuItem.Click += this.Menu_Timeline_Sort_ScreenName_clicked;
            this.nameToolStripMenuItem.Name = "nameToolStripMenuItem";
            this.nameToolStripMenuItem.Text = "name";
            this.nameToolStripMenuItem.Click += this.Menu_Timeline_Sort_Name_clicked;
            this.filterToolStripMenuItem.Name = "filterToolStripMenuItem";
            this.filterToolStripMenuItem.Text = "filter";
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.Menu_uList_tsmi.Name = "Menu_uList_tsmi";
            this.Menu_uList_tsmi.Text = "uList";
            this.showToolStripMenuItem.Name = "showToolStripMenuItem";
            this.showToolStripMenuItem.Text = "show";
            this.showToolStripMenuItem.Click += this.Menu_uList_showUserlist_clicked;
            this.settingsToolStripMenuItem.Name = "settingsToolStripMenuItem";
            this.settingsToolStripMenuItem.Text = "settings";
            this.settingsToolStripMenuItem.Click += this.settingsToolStripMenuItem_Click;
            this.search検索ToolStripMenuItem.Name = "search検索ToolStripMenuItem";
            this.search検索ToolStripMenuItem.Text = "search検索";
            this.toolStripSeparator4.Name = "toolStripSeparator4";
            this.メッセージ検索SearchToolStripMenuItem1.Name = "メッセージ検索SearchToolStripMenuItem1";
            this.メッセージ検索SearchToolStripMenuItem1.Text = "メッセージ検索Search";
            this.メッセージ検索SearchToolStripMenuItem1.Click += this.Menu_timelineMsg_SearchFirst;
            this.次を検索NextToolStripMenuItem.Name = "次を検索NextToolStripMenuItem";
            this.次を検索NextToolStripMenuItem.Text = "次を検索Next";
            this.次を検索NextToolStripMenuItem.Click += this.Menu_timelineMsg_SearchNext;
            this.上に検索PreviousToolStripMenuItem1.Name = "上に検索PreviousToolStripMenuItem1";
            this.上に検索PreviousToolStripMenuItem1.Text = "上に検索Previous";
            this.上に検索PreviousToolStripMenuItem1.Click += this.Menu_timelineMsg_SearchPrev;
            this.stop定期収集の停止ToolStripMenuItem.Name = "stop定期収集の停止ToolStripMenuItem";
            this.stop定期収集の停止ToolStripMenuItem.Text = "stop定期収集の停止";
            this.stop定期収集の停止ToolStripMenuItem.Click += this.Menu_uList_stopUserlist_ckicked;
            this.オンライン検索の停止StopOnlineSearchToolStripMenuItem.Name = "オンライン検索の停止StopOnlineSearchToolStripMenuItem";
            this.オンライン検索の停止StopOnlineSearchToolStripMenuItem.Text = "オンライン検索の停止StopOnlineSearch";
            this.オンライン検索の停止StopOnlineSearchToolStripMenuItem.Click += this.show_stopSearchDialog;
            this.Menu_Watch_tsmi.Name = "Menu_Watch_tsmi";
            this.Menu_Watch_tsmi.Text = "Watch";
            this.Menu_Watch_add_tsmi.Name = "Menu_Watch_add_tsmi";
            this.Menu_Watch_add_tsmi.Text = "Watch add";
            this.Menu_Watch_add_tsmi.Click += this.Menu_addWatch_clicked;
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.Menu_disableWatch_toolstripMenuitem.Name = "Menu_disableWatch_toolstripMenuitem";
            this.Menu_disableWatch_toolstripMenuitem.Text = "disableWatch";
            this.Menu_disableWatch_toolstripMenuitem.Click += this.Menu_disableWatch_clicked;
            this.remove解除ToolStripMenuItem.Name = "remove解除ToolStripMenuItem";
            this.remove解除ToolStripMenuItem.Text = "remove解除";
            this.remove解除ToolStripMenuItem.Click += this.show_stopWatchDialog;
            this.Menu_Watch_getNow_tsmi.Name = "Menu_Watch_getNow_tsmi";
            this.Menu_Watch_getNow_tsmi.Text = "Watch getNow";
            this.Menu_Watch_getNow_tsmi.Click += this.Menu_Watch_getNowDialog_clicked;
            this.getScreenNamesToolStripMenuItem.Name = "getScreenNamesToolStripMenuItem";
            this.getScreenNamesToolStripMenuItem.Text = "getScreenNames";
            this.getScreenNamesToolStripMenuItem.Click += this.Menu_TweetTab_saveAsText_scrnames_clicked;
            this.filterOutToolStripMenuItem.Name = "filterOutToolStripMenuItem";
            this.filterOutToolStripMenuItem.Text = "filterOut";
            this.filterOutToolStripMenuItem.Click += this.Menu_scrnameFiltering_filterOut_clicked;
            this.move他タブに移動ToolStripMenuItem.Name = "move他タブに移動ToolStripMenuItem";
            this.move他タブに移動ToolStripMenuItem.Text = "move他タブに移動";
            this.move他タブに移動ToolStripMenuItem.Click += this.Menu_scrnameFiltering_Move_clicked;
            this.saveToolStripMenuItem.Name = "saveToolStripMenuItem";
            this.saveToolStripMenuItem.Text = "save";
            this.toolStripSeparator5.Name = "toolStripSeparator5";
            this.保存フォルダを開くOpenFolderToolStripMenuItem.Name = "保存フォルダを開くOpenFolderToolStripMenuItem";
            this.保存フォルダを開くOpenFolderToolStripMenuItem.Text = "保存フォルダを開くOpenFolder";
            this.保存フォルダを開くOpenFolderToolStripMenuItem.Click += this.Menu_NameList_openListFolder_clicked;
            this.このツイートを削除DeleteThisToolStripMenuItem.Name = "このツイートを削除DeleteThisToolStripMenuItem";
            this.このツイートを削除DeleteThisToolStripMenuItem.Text = "このツイートを削除DeleteThis";
            this.このツイートを削除DeleteThisToolStripMenuItem.Click += this.Menu_DeleteThisTweet_clicked;
            this.toolStripSeparator6.Name = "toolStripSeparator6";
            this.byKeywordToolStripMenuItem.Name = "byKeywordToolStripMenuItem";
            this.byKeywordToolStripMenuItem.Text = "byKeyword";
            this.byKeywordToolStripMenuItem.Click += this.Menu_TweetTab_Delete_byKeyword;
            this.toolStripSeparator7.Name = "toolStripSeparator7";
            this.keywordFilterOutNGワード設定ToolStripMenuItem.Name = "keywordFilterOutNGワード設定ToolStripMenuItem";
            this.keywordFilterOutNGワード設定ToolStripMenuItem.Text = "keywordFilterOutNGワード設定";
            this.keywordFilterOutNGワード設定ToolStripMenuItem.Click += this.Menu_keywFiltering_filterOut_clicked;
            this.keywordMove他タブに移動ToolStripMenuItem.Name = "keywordMove他タブに移動ToolStripMenuItem";
            this.keywordMove他タブに移動ToolStripMenuItem.Text = "keywordMove他タブに移動";
            this.keywordMove他タブに移動ToolStripMenuItem.Click += this.Menu_keywFiltering_move_clicked;
            this.moveCopyToolStripMenuItem.Name = "moveCopyToolStripMenuItem";
            this.moveCopyToolStripMenuItem.Text = "moveCopy";
            this.autoQuoteToolStripMenuItem.Name = "autoQuoteToolStripMenuItem";
            this.autoQuoteToolStripMenuItem.Text = "autoQuote";
            this.setting1ToolStripMenuItem.Name = "setting1ToolStripMenuItem";
            this.setting1ToolStripMenuItem.Text = "setting1";
            this.setting2ToolStripMenuItem.Name = "setting2ToolStripMenuItem";
            this.setting2ToolStripMenuItem.Text = "setting2";
            this.setting3ToolStripMenuItem.Name = "setting3ToolStripMenuItem";
            this.setting3ToolStripMenuItem.Text = "setting3";
            this.dMDisableToolStripMenuItem.Name = "dMDisableToolStripMenuItem";
            this.dMDisableToolStripMenuItem.Text = "dMDisable";
            this.dMDisableToolStripMenuItem.Click += this.dMDisableToolStripMenuItem_Click;
            this.myTweetOnlyMode2ToolStripMenuItem.Name = "myTweetOnlyMode2ToolStripMenuItem";
            this.myTweetOnlyMode2ToolStripMenuItem.Text = "myTweetOnlyMode";
            this.myTweetOnlyMode2ToolStripMenuItem.Click += this.myTweetOnlyMode2ToolStripMenuItem_Click;
            this.toolStripSeparator8.Name = "toolStripSeparator8";
            this.offlineToolStripMenuItem.Name = "offlineToolStripMenuItem";
            this.offlineToolStripMenuItem.Text = "offline";
            this.offlineToolStripMenuItem.Click += this.Menu_Timeline_Offline_clicked;
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Text = "Exit";
            this.exitToolStripMenuItem.Click += this.exitToolStripMenuItem_Click;
            this.ツイートをコピーCopyToolStripMenuItem.Name = "ツイートをコピーCopyToolStripMenuItem";
            this.ツイートをコピーCopyToolStripMenuItem.Text = "ツイートをコピーCopy";
            this.screenNameToolStripMenuItem1.Name = "screenNameToolStripMenuItem1";
            this.screenNameToolStripMenuItem1.Text = "screenName";
            this.screenNameToolStripMenuItem1.Click += this.Menu_copyTweets_byScrname_clicked;
            this.ツイートを移動MoveToolStripMenuItem.Name = "ツイートを移動MoveToolStripMenuItem";
            this.ツイートを移動MoveToolStripMenuItem.Text = "ツイートを移動Move";
            this.screenName指定ToolStripMenuItem.Name = "screenName指定ToolStripMenuItem";
            this.screenName指定ToolStripMenuItem.Text = "screenName指定";
            this.screenName指定ToolStripMenuItem.Click += this.Menu_moveTweets_byScrname_clicked;
            this.toolStripSeparator9.Name = "toolStripSeparator9";
            this.byMyAccountToolStripMenuItem.Name = "byMyAccountToolStripMenuItem";
            this.byMyAccountToolStripMenuItem.Text = "byMyAccount";
            this.byMyAccountToolStripMenuItem.Click += this.Menu_TweetTab_Delete_byAccount;
            this.account指定ToolStripMenuItem.Name = "account指定ToolStripMenuItem";
            this.account指定ToolStripMenuItem.Text = "account指定";
            this.account指定ToolStripMenuItem.Click += this.Menu_copyTweets_byAccount_clicked;
            this.account指定ToolStripMenuItem1.Name = "account指定ToolStripMenuItem1";
            this.account指定ToolStripMenuItem1.Text = "account指定";
            this.account指定ToolStripMenuItem1.Click += this.Menu_moveTweets_byAccount_clicked;
            this.openNewTabToolStripMenuItem.Name = "openNewTabToolStripMenuItem";
            this.openNewTabToolStripMenuItem.Text = "openNewTab";
            this.openNewTabToolStripMenuItem.Click += this.Menu_openNewTab_clicked;
            this.オンライン検索ポインタリセットResetPointerOfOnlineSearchToolStripMenuItem.Name = "オンライン検索ポインタリセットResetPointerOfOnlineSearchToolStripMenuItem";
            this.オンライン検索ポインタリセットResetPointerOfOnlineSearchToolStripMenuItem.Text = "オンライン検索ポインタリセットResetPointerOfOnlineSearch";
            this.オンライン検索ポインタリセットResetPointerOfOnlineSearchToolStripMenuItem.Click += this.reset_stopSearchDialog;
            this.id指定ToolStripMenuItem.Name = "id指定ToolStripMenuItem";
            this.id指定ToolStripMenuItem.Text = "id指定";
            this.id指定ToolStripMenuItem.Click += this.Menu_copyTweets_byWriteid_clicked;
            this.id指定ToolStripMenuItem1.Name = "id指定ToolStripMenuItem1";
            this.id指定ToolStripMenuItem1.Text = "id指定";
            this.id指定ToolStripMenuItem1.Click += this.Menu_moveTweets_byWriteid_clicked;
            this.delTweetsUntilCurrent_toolStripMenuItem.Name = "delTweetsUntilCurrent_toolStripMenuItem";
            this.delTweetsUntilCurrent_toolStripMenuItem.Text = "delTweetsUntilCurrent";
            this.delTweetsUntilCurrent_toolStripMenuItem.Click += this.Menu_TweetTab_Delete_untilCurrentTweet;
            this.selectedRowsToolStripMenuItem.Name = "selectedRowsToolStripMenuItem";
            this.selectedRowsToolStripMenuItem.Text = "selectedRows";
            this.selectedRowsToolStripMenuItem.Click += this.Menu_TweetTab_Delete_selectedRows;
            this.keyword指定ToolStripMenuItem.Name = "keyword指定ToolStripMenuItem";
            this.keyword指定ToolStripMenuItem.Text = "keyword指定";
            this.keyword指定ToolStripMenuItem.Click += this.Menu_copyTweets_byKeyword_clicked;
            this.keyword指定ToolStripMenuItem1.Name = "keyword指定ToolStripMenuItem1";
            this.keyword指定ToolStripMenuItem1.Text = "keyword指定";
            this.keyword指定ToolStripMenuItem1.Click += this.Menu_moveTweets_byKeyword_clicked;
            this.commonFilteringToolStripMenuItem.Name = "commonFilteringToolStripMenuItem";
            this.commonFilteringToolStripMenuItem.Text = "commonFiltering";
            this.screenNameFilterOut非表示にするToolStripMenuItem.Name = "screenNameFilterOut非表示にするToolStripMenuItem";
            this.screenNameFilterOut非表示にするToolStripMenuItem.Text = "screenNameFilterOut非表示にする";
            this.screenNameFilterOut非表示にするToolStripMenuItem.Click += this.Menu_scrnameFilteringCmn_filterOut_clicked;
            this.screenNameMove他タブに移動ToolStripMenuItem.Name = "screenNameMove他タブに移動ToolStripMenuItem";
            this.screenNameMove他タブに移動ToolStripMenuItem.Text = "screenNameMove他タブに移動";
            this.screenNameMove他タブに移動ToolStripMenuItem.Click += this.Menu_scrnameFilteringCmn_move_clicked;
            this.toolStripSeparator10.Name = "toolStripSeparator10";
            this.keywordFilterOutNGワード設定ToolStripMenuItem1.Name = "keywordFilterOutNGワード設定ToolStripMenuItem1";
            this.keywordFilterOutNGワード設定ToolStripMenuItem1.Text = "keywordFilterOutNGワード設定";
            this.keywordFilterOutNGワード設定ToolStripMenuItem1.Click += this.Menu_keywFilteringCmn_filterOut_clicked;
            this.keywordMove他タブに移動ToolStripMenuItem1.Name = "keywordMove他タブに移動ToolStripMenuItem1";
            this.keywordMove他タブに移動ToolStripMenuItem1.Text = "keywordMove他タブに移動";
            this.keywordMove他タブに移動ToolStripMenuItem1.Click += this.Menu_keywFilteringCmn_move_clicked;
            this.menuItem_tweetTab_selectTab.Name = "menuItem_tweetTab_selectTab";
            this.menuItem_tweetTab_selectTab.Text = "tweetTab selectTab";
            this.menuItem_tweetTab_selectNextTab.Name = "menuItem_tweetTab_selectNextTab";
            this.menuItem_tweetTab_selectNextTab.Text = "tweetTab selectNextTab";
            this.menuItem_tweetTab_selectNextTab.Click += this.Menu_tweetTab_selectNextTab_clicked;
            this.menuItem_tweetTab_selectPrevTab.Name = "menuItem_tweetTab_selectPrevTab";
            this.menuItem_tweetTab_selectPrevTab.Text = "tweetTab selectPrevTab";
            this.menuItem_tweetTab_selectPrevTab.Click += this.Menu_tweetTab_selectPrevTab_clicked;
            this.menuItem_closeTab.Name = "menuItem_closeTab";
            this.menuItem_closeTab.Text = "closeTab";
            this.menuItem_closeTab_saveTweets.Name = "menuItem_closeTab_saveTweets";
            this.menuItem_closeTab_saveTweets.Text = "closeTab saveTweets";
            this.menuItem_closeTab_saveTweets.Click += this.menuItem_closeTab_saveTweets_clicked;
            this.menuItem_closeTab_clearTweets.Name = "menuItem_closeTab_clearTweets";
            this.menuItem_closeTab_clearTweets.Text = "closeTab clearTweets";
            this.menuItem_closeTab_clearTweets.Click += this.menuItem_closeTab_clearTweets_clicked;
            this.Menu_SearchOnline_Start_tsmi.Name = "Menu_SearchOnline_Start_tsmi";
            this.Menu_SearchOnline_Start_tsmi.Text = "SearchOnline Start";
            this.Menu_SearchOnline_Start_tsmi.Click += this.Menu_searchOnline_clicked;
            this.Menu_SearchOnline_GetNow_tsmi.Name = "Menu_SearchOnline_GetNow_tsmi";
            this.Menu_SearchOnline_GetNow_tsmi.Text = "SearchOnline GetNow";
            this.Menu_SearchOnline_GetNow_tsmi.Click += this.show_getNowSearchDialog;
            this.Menu_SearchOnline_ChangeSettings_tsmi.Name = "Menu_SearchOnline_ChangeSettings_tsmi";
            this.Menu_SearchOnline_ChangeSettings_tsmi.Text = "SearchOnline ChangeSettings";
            this.Menu_SearchOnline_ChangeSettings_tsmi.Click += this.show_changeSearchTabDialog;
            this.ツイートTweetsToolStripMenuItem.Name = "ツイートTweetsToolStripMenuItem";
            this.ツイートTweetsToolStripMenuItem.Text = "ツイートTweets";
            this.ツイートTweetsToolStripMenuItem.Click += this.Menu_TweetTab_saveAsText_tweets_clicked;
            this.Menu_Watch_changeTabDialog_tsmi.Name = "Menu_Watch_changeTabDialog_tsmi";
            this.Menu_Watch_changeTabDialog_tsmi.Text = "Watch changeTabDialog";
            this.Menu_Watch_changeTabDialog_tsmi.Click += this.Menu_Watch_changeTabDialog_clicked;
            this.userToolStripMenuItem.Name = "userToolStripMenuItem";
            this.userToolStripMenuItem.Text = "user";
            this.Menu_User_showDescription_tsmi.Name = "Menu_User_showDescription_tsmi";
            this.Menu_User_showDescription_tsmi.Text = "User showDescription";
            this.Menu_User_showDescription_tsmi.Click += this.Menu_User_showDescription_clicked;
            this.Menu_User_showFollowers_tsmi.Name = "Menu_User_showFollowers_tsmi";
            this.Menu_User_showFollowers_tsmi.Text = "User showFollowers";
            this.Menu_User_showFollowers_tsmi.Click += this.Menu_User_showFollowers_clicked;
            this.Menu_User_showFollowings_tsmi.Name = "Menu_User_showFollowings_tsmi";
            this.Menu_User_showFollowings_tsmi.Text = "User showFollowings";
            this.Menu_User_showFollowings_tsmi.Click += this.Menu_User_showFollowings_clicked;
            this.uploadToolStripMenuItem.Name = "uploadToolStripMenuItem";
            this.uploadToolStripMenuItem.Text = "upload";
            this.uploadToolStripMenuItem.Click += this.uploadToolStripMenuItem_Click;
            this.オートメンテナンスAutoMaintenanceToolStripMenuItem.Name = "オートメンテナンスAutoMaintenanceToolStripMenuItem";
            this.オートメンテナンスAutoMaintenanceToolStripMenuItem.Text = "オートメンテナンスAutoMaintenance";
            this.実行RunToolStripMenuItem.Name = "実行RunToolStripMenuItem";
            this.実行RunToolStripMenuItem.Text = "実行Run";
            this.実行RunToolStripMenuItem.Click += this.settings_AutoMaintenance_launch_clicked;
            this.中断StopToolStripMenuItem.Name = "中断StopToolStripMenuItem";
            this.中断StopToolStripMenuItem.Text = "中断Stop";
            this.中断StopToolStripMenuItem.Click += this.settings_AutoMaintenance_stop_clicked;
            this.toolStripSeparator11.Name = "toolStripSeparator11";
            this.ユーザーリスト作成CreateToolStripMenuItem.Name = "ユーザーリスト作成CreateToolStripMenuItem";
            this.ユーザーリスト作成CreateToolStripMenuItem.Text = "ユーザーリスト作成Create";
            this.ユーザーリスト作成CreateToolStripMenuItem.Click += this.Menu_uList_createMyUserlist_clicked;
            this.ユーザーリスト削除DeleteToolStripMenuItem.Name = "ユーザーリスト削除DeleteToolStripMenuItem";
            this.ユーザーリスト削除DeleteToolStripMenuItem.Text = "ユーザーリスト削除Delete";
            this.ユーザーリスト削除DeleteToolStripMenuItem.Click += this.Menu_uList_deleteMyUserlist_clicked;
            this.toolStripSeparator12.Name = "toolStripSeparator12";
            this.リスト登録されるユーザーの管理ManageListedUsersToolStripMenuItem.Name = "リスト登録されるユーザーの管理ManageListedUsersToolStripMenuItem";
            this.リスト登録されるユーザーの管理ManageListedUsersToolStripMenuItem.Text = "リスト登録されるユーザーの管理ManageListedUsers";
            this.リストにToolStripMenuItem.Name = "リストにToolStripMenuItem";
            this.リストにToolStripMenuItem.Text = "リストに";
            this.リストにToolStripMenuItem.Click += this.Menu_uList_AddUser_clicked;
            this.リストから削除RemoveUserFromTheUserListToolStripMenuItem.Name = "リストから削除RemoveUserFromTheUserListToolStripMenuItem";
            this.リストから削除RemoveUserFromTheUserListToolStripMenuItem.Text = "リストから削除RemoveUserFromTheUserList";
            this.リストから削除RemoveUserFromTheUserListToolStripMenuItem.Click += this.Menu_uList_RemoveUser_clicked;
            this.toolsToolStripMenuItem.Name = "toolsToolStripMenuItem";
            this.toolsToolStripMenuItem.Text = "tools";
            this.suspendCheckerToolStripMenuItem1.Name = "suspendCheckerToolStripMenuItem1";
            this.suspendCheckerToolStripMenuItem1.Text = "suspendChecker";
            this.suspendCheckerToolStripMenuItem1.Click += this.settings_Tools_SuspendChecker_clicked;
            this.showFollowTodayToolStripMenuItem.Name = "showFollowTodayToolStripMenuItem";
            this.showFollowTodayToolStripMenuItem.Text = "showFollowToday";
            this.showFollowTodayToolStripMenuItem.Click += this.settings_Tools_DumpFollowToday_clicked;
            this.showTodaysRemoveCountToolStripMenuItem.Name = "showTodaysRemoveCountToolStripMenuItem";
            this.showTodaysRemoveCountToolStripMenuItem.Text = "showTodaysRemoveCount";
            this.showTodaysRemoveCountToolStripMenuItem.Click += this.settings_Tools_DumpRemoveToday_clicked;
            this.timeStampCheckerToolStripMenuItem.Name = "timeStampCheckerToolStripMenuItem";
            this.timeStampCheckerToolStripMenuItem.Text = "timeStampChecker";
            this.Menu_MyAccount_tStamp_CheckOnly_tsmi.Name = "Menu_MyAccount_tStamp_CheckOnly_tsmi";
            this.Menu_MyAccount_tStamp_CheckOnly_tsmi.Text = "MyAccount tStamp CheckOnly";
            this.Menu_MyAccount_tStamp_CheckOnly_tsmi.Click += this.Menu_MyAccount_timestampChecker_CheckOnly_clicked;
            this.Menu_MyAccount_tStamp_Complement_tsmi.Name = "Menu_MyAccount_tStamp_Complement_tsmi";
            this.Menu_MyAccount_tStamp_Complement_tsmi.Text = "MyAccount tStamp Complement";
            this.Menu_MyAccount_tStamp_Complement_tsmi.Click += this.Menu_MyAccount_timestampChecker_checkAndComplement_clicked;
            this.Menu_MyAccount_tStamp_Stop_tsmi.Name = "Menu_MyAccount_tStamp_Stop_tsmi";
            this.Menu_MyAccount_tStamp_Stop_tsmi.Text = "MyAccount tStamp Stop";
            this.Menu_MyAccount_tStamp_Stop_tsmi.Click += this.Menu_MyAccount_timestampChecker_Stop_clicked;
            this.toolStripSeparator13.Name = "toolStripSeparator13";
            this.showRemoveInfoToolStripMenuItem.Name = "showRemoveInfoToolStripMenuItem";
            this.showRemoveInfoToolStripMenuItem.Text = "showRemoveInfo";
            this.showRemoveInfoToolStripMenuItem.Click += this.settings_Tools_DumpRemoveInfo_clicked;
            this.notMyTweets自分以外のツイート全てToolStripMenuItem.Name = "notMyTweets自分以外のツイート全てToolStripMenuItem";
            this.notMyTweets自分以外のツイート全てToolStripMenuItem.Text = "notMyTweets自分以外のツイート全て";
            this.notMyTweets自分以外のツイート全てToolStripMenuItem.Click += this.Menu_TweetTab_Delete_notMyTweets;
            this.suspendedAppCheckerToolStripMenuItem.Name = "suspendedAppCheckerToolStripMenuItem";
            this.suspendedAppCheckerToolStripMenuItem.Text = "suspendedAppChecker";
            this.suspendedAppCheckerToolStripMenuItem.Click += this.suspendedAppCheckerToolStripMenuItem_Click;
            this.File_Settings_tsmi.Name = "File_Settings_tsmi";
            this.File_Settings_tsmi.Text = "File Settings";
            this.他ユーザーのユーザーリストをSubscribeToolStripMenuItem.Name = "他ユーザーのユーザーリストをSubscribeToolStripMenuItem";
            this.他ユーザーのユーザーリストをSubscribeToolStripMenuItem.Text = "他ユーザーのユーザーリストをSubscribe";
            this.参加SubscribeToolStripMenuItem.Name = "参加SubscribeToolStripMenuItem";
            this.参加SubscribeToolStripMenuItem.Text = "参加Subscribe";
            this.参加SubscribeToolStripMenuItem.Click += this.Menu_uList_othSubscribe;
            this.toolStripSeparator14.Name = "toolStripSeparator14";
            this.tweetByRTAccountsToolStripMenuItem.Name = "tweetByRTAccountsToolStripMenuItem";
            this.tweetByRTAccountsToolStripMenuItem.Text = "tweetByRTAccounts";
            this.tweetByRTAccountsToolStripMenuItem.Click += this.tweetByRTAccountsToolStripMenuItem_Click;
            this.解除UnsubscribeToolStripMenuItem.Name = "解除UnsubscribeToolStripMenuItem";
            this.解除UnsubscribeToolStripMenuItem.Text = "解除Unsubscribe";
            this.解除UnsubscribeToolStripMenuItem.Click += this.Menu_uList_othUnsubscribe;
            this.updateLocalCacheOfFollowingsFollowersListToolStripMenuItem.Name = "updateLocalCacheOfFollowingsFollowersListToolStripMenuItem";
            this.updateLocalCacheOfFollowingsFollowersListToolStripMenuItem.Text = "updateLocalCacheOfFollowingsFollowersList";
            this.toolStripSeparator15.Name = "toolStripSeparator15";
            this.Menu_UpdateFollowInfoCache_go_tsmi.Name = "Menu_UpdateFollowInfoCache_go_tsmi";
            this.Menu_UpdateFollowInfoCache_go_tsmi.Text = "UpdateFollowInfoCache go";
            this.Menu_UpdateFollowInfoCache_go_tsmi.Click += this.Menu_MyAccount_updateFollowInfoCache_clicked;
            this.Menu_UpdateFollowInfoCache_stop_tsmi.Name = "Menu_UpdateFollowInfoCache_stop_tsmi";
            this.Menu_UpdateFollowInfoCache_stop_tsmi.Text = "UpdateFollowInfoCache stop";
            this.Menu_UpdateFollowInfoCache_stop_tsmi.Click += this.Menu_MyAccount_updateFollowInfoChache_Stop_clicked;
            this.Menu_tweetTab_SortByAccount_tsmi.Name = "Menu_tweetTab_SortByAccount_tsmi";
            this.Menu_tweetTab_SortByAccount_tsmi.Text = "tweetTab SortByAccount";
            this.Menu_tweetTab_SortByAccount_tsmi.Click += this.Menu_Timeline_SortByAccount_clicked;
            this.folderToolStripMenuItem.Name = "folderToolStripMenuItem";
            this.folderToolStripMenuItem.Text = "folder";
            this.baseDirToolStripMenuItem.Name = "baseDirToolStripMenuItem";
            this.baseDirToolStripMenuItem.Text = "baseDir";
            this.baseDirToolStripMenuItem.Click += this.Menu_File_OpenFolder_BaseDir_clicked;
            this.toolStripSeparator16.Name = "toolStripSeparator16";
            this.Menu_User_showByScrnameList_tsmi.Name = "Menu_User_showByScrnameList_tsmi";
            this.Menu_User_showByScrnameList_tsmi.Text = "User showByScrnameList";
            this.Menu_User_showByScrnameList_tsmi.Click += this.Menu_User_showByScrnameList_clicked;
            this.toolStripSeparator17.Name = "toolStripSeparator17";
            this.Menu_User_Scrname_tsmi.Name = "Menu_User_Scrname_tsmi";
            this.Menu_User_Scrname_tsmi.Text = "User Scrname";
            this.Menu_User_ScrnameMerge_tsmi.Name = "Menu_User_ScrnameMerge_tsmi";
            this.Menu_User_ScrnameMerge_tsmi.Text = "User ScrnameMerge";
            this.Menu_User_ScrnameMerge_tsmi.Click += this.Menu_User_ScrnameMerge_clicked;
            this.bottingToolStripMenuItem.Name = "bottingToolStripMenuItem";
            this.bottingToolStripMenuItem.Text = "botting";
            this.autoPostNewToolStripMenuItem.Name = "autoPostNewToolStripMenuItem";
            this.autoPostNewToolStripMenuItem.Text = "autoPostNew";
            this.autoPostNewToolStripMenuItem.Click += this.Menu_Botting_AutoPost_New_clicked;
            this.autoPostChangeToolStripMenuItem.Name = "autoPostChangeToolStripMenuItem";
            this.autoPostChangeToolStripMenuItem.Text = "autoPostChange";
            this.autoPostChangeToolStripMenuItem.Click += this.Menu_Botting_AutoPost_Edit_clicked;
            this.autoPostReloadSettingsToolStripMenuItem.Name = "autoPostReloadSettingsToolStripMenuItem";
            this.autoPostReloadSettingsToolStripMenuItem.Text = "autoPostReloadSettings";
            this.autoPostReloadSettingsToolStripMenuItem.Click += this.Menu_Botting_AutoPost_Reload_clicked;
            this.autoPostOpenFolderToolStripMenuItem.Name = "autoPostOpenFolderToolStripMenuItem";
            this.autoPostOpenFolderToolStripMenuItem.Text = "autoPostOpenFolder";
            this.autoPostOpenFolderToolStripMenuItem.Click += this.Menu_Botting_AutoPost_OpenFolder_clicked;
            this.toolStripSeparator18.Name = "toolStripSeparator18";
            this.tweetToolStripMenuItem.Name = "tweetToolStripMenuItem";
            this.tweetToolStripMenuItem.Text = "tweet";
            this.tweetToolStripMenuItem.ShortcutKeys = System.Windows.Forms.Keys.F6;
            this.tweetToolStripMenuItem.Click += this.Menu_autoQuoteF6_Tweet_clicked;
            this.editToolStripMenuItem.Name = "editToolStripMenuItem";
            this.editToolStripMenuItem.Text = "edit";
            this.editToolStripMenuItem.ShortcutKeys = System.Windows.Forms.Keys.Shift | System.Windows.Forms.Keys.F6;
            this.editToolStripMenuItem.Click += this.Menu_autoQuoteF6_Edit_clicked;
            this.tweetToolStripMenuItem1.Name = "tweetToolStripMenuItem1";
            this.tweetToolStripMenuItem1.Text = "tweet";
            this.tweetToolStripMenuItem1.ShortcutKeys = System.Windows.Forms.Keys.F7;
            this.tweetToolStripMenuItem1.Click += this.Menu_autoQuoteF7_Tweet_clicked;
            this.editToolStripMenuItem1.Name = "editToolStripMenuItem1";
            this.editToolStripMenuItem1.Text = "edit";
            this.editToolStripMenuItem1.ShortcutKeys = System.Windows.Forms.Keys.Shift | System.Windows.Forms.Keys.F7;
            this.editToolStripMenuItem1.Click += this.Menu_autoQuoteF7_Edit_clicked;
            this.tweetToolStripMenuItem2.Name = "tweetToolStripMenuItem2";
            this.tweetToolStripMenuItem2.Text = "tweet";
            this.tweetToolStripMenuItem2.ShortcutKeys = System.Windows.Forms.Keys.F8;
            this.tweetToolStripMenuItem2.Click += this.Menu_autoQuoteF8_Tweet_clicked;
            this.editToolStripMenuItem2.Name = "editToolStripMenuItem2";
            this.editToolStripMenuItem2.Text = "edit";
            this.editToolStripMenuItem2.ShortcutKeys = System.Windows.Forms.Keys.Shift | System.Windows.Forms.Keys.F8;
            this.editToolStripMenuItem2.Click += this.Menu_autoQuoteF8_Edit_clicked;
            this.showSettingsToolStripMenuItem.Name = "showSettingsToolStripMenuItem";
            this.showSettingsToolStripMenuItem.Text = "showSettings";
            this.showSettingsToolStripMenuItem.Click += this.Menu_autoQuote_showSettings_clicked;
            this.fontToolStripMenuItem.Name = "fontToolStripMenuItem";
            this.fontToolStripMenuItem.Text = "font";
            this.Menu_Font_writeTab_msgTbox_tsmi.Name = "Menu_Font_writeTab_msgTbox_tsmi";
            this.Menu_Font_writeTab_msgTbox_tsmi.Text = "Font writeTab msgTbox";
            this.Menu_Font_writeTab_msgTbox_tsmi.Click += this.Menu_Font_writeTab_msgTbox_clicked;
            this.Menu_Font_tweetTab_msgTbox_tsmi.Name = "Menu_Font_tweetTab_msgTbox_tsmi";
            this.Menu_Font_tweetTab_msgTbox_tsmi.Text = "Font tweetTab msgTbox";
            this.Menu_Font_tweetTab_msgTbox_tsmi.Click += this.Menu_Font_tweetTab_msgTbox_clicked;
            this.toolStripSeparator19.Name = "toolStripSeparator19";
            this.byThisScreenNameToolStripMenuItem.Name = "byThisScreenNameToolStripMenuItem";
            this.byThisScreenNameToolStripMenuItem.Text = "byThisScreenName";
            this.byThisScreenNameToolStripMenuItem.Click += this.Menu_TweetTab_Delete_byScreenName_ctrlF9;
            this.exstractByScreenNameToolStripMenuItem.Name = "exstractByScreenNameToolStripMenuItem";
            this.exstractByScreenNameToolStripMenuItem.Text = "exstractByScreenName";
            this.exstractByScreenNameToolStripMenuItem.Click += this.Menu_TweetTab_Extract_byScreenName_clicked;
            this.localTimeToolStripMenuItem.Name = "localTimeToolStripMenuItem";
            this.localTimeToolStripMenuItem.Text = "localTime";
            this.localTimeToolStripMenuItem.Click += this.clientSettingsToolStripMenuItem_Click;
            this.File_Settings_pupMsg_tsmi.Name = "File_Settings_pupMsg_tsmi";
            this.File_Settings_pupMsg_tsmi.Text = "File Settings pupMsg";
            this.File_Settings_pupMsg_off_badAppkeysForDM_tsmi.Name = "File_Settings_pupMsg_off_badAppkeysForDM_tsmi";
            this.File_Settings_pupMsg_off_badAppkeysForDM_tsmi.Text = "File Settings pupMsg off badAppkeysForDM";
            this.File_Settings_pupMsg_off_badAppkeysForDM_tsmi.Click += this.File_Settings_pupMsg_off_badAppkeysForDM_tsmi_Click;
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Text = "help";
            this.Menu_Help_Toppage_tsmi.Name = "Menu_Help_Toppage_tsmi";
            this.Menu_Help_Toppage_tsmi.Text = "Help Toppage";
            this.Menu_Help_Toppage_tsmi.Click += this.Menu_Help_Toppage_clicked;
            this.toolStripSeparator20.Name = "toolStripSeparator20";
            this.Menu_Help_Post_tsmi.Name = "Menu_Help_Post_tsmi";
            this.Menu_Help_Post_tsmi.Text = "Help Post";
            this.Menu_Help_Post_tsmi.Click += this.Menu_Help_Post_tsmi_Click;
            this.Menu_Help_TweetTab_tsmi.Name = "Menu_Help_TweetTab_tsmi";
            this.Menu_Help_TweetTab_tsmi.Text = "Help TweetTab";
            this.Menu_Help_TweetTab_tsmi.Click += this.Menu_Help_TweetTab_tsmi_Click;
            this.onlinePause全Searchを一時的に停止ToolStripMenuItem.Name = "onlinePause全Searchを一時的に停止ToolStripMenuItem";
            this.onlinePause全Searchを一時的に停止ToolStripMenuItem.Text = "onlinePause全Searchを一時的に停止";
            this.onlinePause全Searchを一時的に停止ToolStripMenuItem.Click += this.Menu_Search_Offline_clicked;
            this.toolStripSeparator21.Name = "toolStripSeparator21";
            this.useTwitpicOnDragDrop_tsmi.Name = "useTwitpicOnDragDrop_tsmi";
            this.useTwitpicOnDragDrop_tsmi.Text = "useTwitpicOnDragDrop";
            this.useTwitpicOnDragDrop_tsmi.Click += this.useTwitpicOnDragDrop_tsmi_clicked;
            this.Menu_autoQuote_Help_tsmi.Name = "Menu_autoQuote_Help_tsmi";
            this.Menu_autoQuote_Help_tsmi.Text = "autoQuote Help";
            this.Menu_autoQuote_Help_tsmi.Click += this.Menu_autoQuote_Help_clicked;
            this.toolStripSeparator22.Name = "toolStripSeparator22";
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(912, 24);
            this.clm_Num.MinimumWidth = 2;
            this.clm_Num.DataPropertyName = "Num";
            this.clm_Num.HeaderText = "Nm";
            this.clm_Num.Width = 2;
            this.clm_Num.Visible = false;
            this.clm_Num.Name = "clm_Num";
            this.clm_Num.ReadOnly = true;
            this.clm_Num.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.clm_name.MinimumWidth = 2;
            this.clm_name.DataPropertyName = "name";
            this.clm_name.HeaderText = "Name";
            this.clm_name.Width = 110;
            this.clm_name.Frozen = true;
            this.clm_name.Name = "clm_name";
            this.clm_name.ReadOnly = true;
            this.clm_name.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.clm_text.MinimumWidth = 2;
            this.clm_text.DataPropertyName = "text";
            this.clm_text.HeaderText = "Text";
            this.clm_text.Width = 430;
            this.clm_text.Name = "clm_text";
            this.clm_text.ReadOnly = true;
            this.clm_text.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.clm_account.MinimumWidth = 2;
            this.clm_account.DataPropertyName = "account";
            this.clm_account.HeaderText = "Account";
            this.clm_account.Name = "clm_account";
            this.clm_account.ReadOnly = true;
            this.clm_account.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.clm_flag.MinimumWidth = 2;
            this.clm_flag.DataPropertyName = "flag";
            this.clm_flag.HeaderText = "flag";
            this.clm_flag.Width = 30;
            this.clm_flag.Name = "clm_flag";
            this.clm_flag.ReadOnly = true;
            this.clm_flag.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.clm_reply.MinimumWidth = 2;
            this.clm_reply.DataPropertyName = "reply";
            this.clm_reply.HeaderText = "Re:";
            this.clm_reply.Width = 30;
            this.clm_reply.Name = "clm_reply";
            this.clm_reply.ReadOnly = true;
            this.clm_reply.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.clm_retweet.MinimumWidth = 2;
            this.clm_retweet.DataPropertyName = "retweet";
            this.clm_retweet.HeaderText = "RT";
            this.clm_retweet.Width = 30;
            this.clm_retweet.Name = "clm_retweet";
            this.clm_retweet.ReadOnly = true;
            this.clm_retweet.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.clm_img_url.MinimumWidth = 2;
            this.clm_img_url.DataPropertyName = "img_url";
            this.clm_img_url.HeaderText = "img_url";
            this.clm_img_url.Width = 2;
            this.clm_img_url.Visible = false;
            this.clm_img_url.Name = "clm_img_url";
            this.clm_img_url.ReadOnly = true;
            this.clm_img_url.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.clm_img_file.MinimumWidth = 2;
            this.clm_img_file.DataPropertyName = "img_file";
            this.clm_img_file.HeaderText = "img_file";
            this.clm_img_file.Width = 2;
            this.clm_img_file.Visible = false;
            this.clm_img_file.Name = "clm_img_file";
            this.clm_img_file.ReadOnly = true;
            this.clm_img_file.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.clm_time_str.MinimumWidth = 2;
            this.clm_time_str.DataPropertyName = "time_str";
            this.clm_time_str.HeaderText = "time_str";
            this.clm_time_str.Width = 2;
            this.clm_time_str.Visible = false;
            this.clm_time_str.Name = "clm_time_str";
            this.clm_time_str.ReadOnly = true;
            this.clm_time_str.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.clm_time_tk.MinimumWidth = 2;
            this.clm_time_tk.DataPropertyName = "time_tk";
            this.clm_time_tk.HeaderText = "time_tk";
            this.clm_time_tk.Width = 2;
            this.clm_time_tk.Visible = false;
            this.clm_time_tk.Name = "clm_time_tk";
            this.clm_time_tk.ReadOnly = true;
            this.clm_time_tk.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.clm_id.MinimumWidth = 2;
            this.clm_id.DataPropertyName = "id";
            this.clm_id.HeaderText = "id";
            this.clm_id.Width = 2;
            this.clm_id.Visible = false;
            this.clm_id.Name = "clm_id";
            this.clm_id.ReadOnly = true;
            this.clm_id.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.clm_scr_name.MinimumWidth = 2;
            this.clm_scr_name.DataPropertyName = "scr_name";
            this.clm_scr_name.HeaderText = "scrName";
            this.clm_scr_name.Visible = false;
            this.clm_scr_name.Name = "clm_scr_name";
            this.clm_scr_name.ReadOnly = true;
            this.clm_scr_name.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.clm_api.MinimumWidth = 2;
            this.clm_api.DataPropertyName = "api";
            this.clm_api.HeaderText = "api";
            this.clm_api.Visible = false;
            this.clm_api.Name = "clm_api";
            this.clm_api.ReadOnly = true;
            this.clm_api.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.clm_api_link.MinimumWidth = 2;
            this.clm_api_link.DataPropertyName = "api_link";
            this.clm_api_link.HeaderText = "api_link";
            this.clm_api_link.Visible = false;
            this.clm_api_link.Name = "clm_api_link";
            this.clm_api_link.ReadOnly = true;
            this.clm_api_link.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.dataGridView1.AllowUserToAddRows = false;
            this.dataGridView1.AllowUserToDeleteRows = false;
            this.dataGridView1.AutoGenerateColumns = false;
            this.dataGridView1.RowHeadersVisible = false;
            this.dataGridView1.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dataGridView1.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
                this.clm_name,
                this.clm_text,
                this.clm_account,
                this.clm_flag,
                this.clm_reply,
                this.clm_retweet,
                this.clm_img_url,
                this.clm_img_file,
                this.clm_time_str,
                this.clm_time_tk,
                this.clm_id,
                this.clm_scr_name,
                this.clm_api,
                this.clm_api_link,
                this.clm_Num});
            this.treeView1.Location = new System.Drawing.Point(0, 27);
            this.treeView1.Size = new System.Drawing.Size(150, 330);
            this.treeView1.Name = "treeView1";
            this.treeView1.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
            this.Controls.Add(this.treeView1);
            this.tabControl1.Location = new System.Drawing.Point(155, 27);
            this.tabControl1.Size = new System.Drawing.Size(751, 484);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            this.Controls.Add(this.tabControl1);
            this.tabControl1.SelectedIndexChanged += this.tabControl1_SelectedIndexChanged;
            this.textBox1.Location = new System.Drawing.Point(0, 515);
            this.textBox1.Size = new System.Drawing.Size(850, 20);
            this.textBox1.Name = "textBox1";
            this.textBox1.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            this.Controls.Add(this.textBox1);
            this.button2.Location = new System.Drawing.Point(852, 513);
            this.button2.Size = new System.Drawing.Size(55, 22);
            this.button2.Name = "button2";
            this.button2.Text = "Clear";
            this.button2.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            this.Controls.Add(this.button2);
            this.button2.Click += this.button2_Click;
            this.tabPage1.Size = new System.Drawing.Size(743, 458);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Text = "Timeline";
            this.tabPage1.UseVisualStyleBackColor = true;
            this.tabControl1.TabPages.Add(this.tabPage1);
            this.tabPage2.Size = new System.Drawing.Size(743, 458);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Text = "Write";
            this.tabPage2.UseVisualStyleBackColor = true;
            this.tabControl1.TabPages.Add(this.tabPage2);
            this.tabPage3.Size = new System.Drawing.Size(743, 458);
            this.tabPage3.Name = "tabPage3";
            this.tabPage3.Text = "Log";
            this.tabPage3.UseVisualStyleBackColor = true;
            this.tabControl1.TabPages.Add(this.tabPage3);
            this.closeTabButton.Location = new System.Drawing.Point(0, 0);
            this.closeTabButton.Size = new System.Drawing.Size(50, 22);
            this.closeTabButton.Name = "closeTabButton";
            this.closeTabButton.Text = "Close";
            this.tabPage1.Controls.Add(this.closeTabButton);
            this.closeTabButton.Click += this.closeTabButton_Click;
            this.pictureBox1.Location = new System.Drawing.Point(52, 2);
            this.pictureBox1.Size = new System.Drawing.Size(95, 95);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.tabPage1.Controls.Add(this.pictureBox1);
            this.pictureBox1.Click += this.pictureBox1_Click;
            this._userDescriptionLinkLabel_p1.Location = new System.Drawing.Point(0, 65);
            this._userDescriptionLinkLabel_p1.Size = new System.Drawing.Size(46, 12);
            this._userDescriptionLinkLabel_p1.Name = "_userDescriptionLinkLabel_p1";
            this._userDescriptionLinkLabel_p1.Text = "desc";
            this._userDescriptionLinkLabel_p1.AutoSize = false;
            this.tabPage1.Controls.Add(this._userDescriptionLinkLabel_p1);
            this._userDescriptionLinkLabel_p1.Click += this.userDescriptionLink_clicked;
            this._usersiteLinkLabel_p1.Location = new System.Drawing.Point(0, 82);
            this._usersiteLinkLabel_p1.Size = new System.Drawing.Size(46, 12);
            this._usersiteLinkLabel_p1.Name = "_usersiteLinkLabel_p1";
            this._usersiteLinkLabel_p1.Text = "site";
            this._usersiteLinkLabel_p1.AutoSize = false;
            this.tabPage1.Controls.Add(this._usersiteLinkLabel_p1);
            this._usersiteLinkLabel_p1.Click += this.usersiteLink_clicked;
            this._nameLinkLabel_p1.Location = new System.Drawing.Point(0, 97);
            this._nameLinkLabel_p1.Size = new System.Drawing.Size(147, 13);
            this._nameLinkLabel_p1.Name = "_nameLinkLabel_p1";
            this._nameLinkLabel_p1.Text = "name";
            this._nameLinkLabel_p1.AutoSize = false;
            this.tabPage1.Controls.Add(this._nameLinkLabel_p1);
            this._nameLinkLabel_p1.Click += this.nameLink_clicked;
            this._urlLinkLabel_p1.Location = new System.Drawing.Point(0, 114);
            this._urlLinkLabel_p1.Size = new System.Drawing.Size(147, 12);
            this._urlLinkLabel_p1.Name = "_urlLinkLabel_p1";
            this._urlLinkLabel_p1.Text = "url";
            this._urlLinkLabel_p1.AutoSize = false;
            this.tabPage1.Controls.Add(this._urlLinkLabel_p1);
            this._urlLinkLabel_p1.LinkClicked += this.urlLink_clicked;
            this._geomapLinkLabel_p1.Location = new System.Drawing.Point(0, 130);
            this._geomapLinkLabel_p1.Size = new System.Drawing.Size(32, 12);
            this._geomapLinkLabel_p1.Name = "_geomapLinkLabel_p1";
            this._geomapLinkLabel_p1.Text = "map";
            this._geomapLinkLabel_p1.AutoSize = false;
            this.tabPage1.Controls.Add(this._geomapLinkLabel_p1);
            this._geomapLinkLabel_p1.LinkClicked += this.geomapLink_clicked;
            this.select_dGridTopRowButton.Location = new System.Drawing.Point(2, 145);
            this.select_dGridTopRowButton.Size = new System.Drawing.Size(38, 21);
            this.select_dGridTopRowButton.Name = "select_dGridTopRowButton";
            this.select_dGridTopRowButton.Text = "Top";
            this.tabPage1.Controls.Add(this.select_dGridTopRowButton);
            this.select_dGridTopRowButton.Click += this.select_dGridTopRowButton_Click;
            this.tabPage_CLR_button.Location = new System.Drawing.Point(107, 145);
            this.tabPage_CLR_button.Size = new System.Drawing.Size(38, 21);
            this.tabPage_CLR_button.Name = "tabPage_CLR_button";
            this.tabPage_CLR_button.Text = "CLR";
            this.tabPage1.Controls.Add(this.tabPage_CLR_button);
            this.tabPage_CLR_button.Click += this.tabPage_CLR_clicked;
            this.pictureBox2.Location = new System.Drawing.Point(0, 360);
            this.pictureBox2.Size = new System.Drawing.Size(147, 147);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox2.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
            this.Controls.Add(this.pictureBox2);
            this.pictureBox2.Click += this.pictureBox2_Click;
            this.tabPage_Help_link.Location = new System.Drawing.Point(0, 325);
            this.tabPage_Help_link.Size = new System.Drawing.Size(60, 12);
            this.tabPage_Help_link.Name = "tabPage_Help_link";
            this.tabPage_Help_link.Text = "Help";
            this.tabPage_Help_link.AutoSize = false;
            this.tabPage1.Controls.Add(this.tabPage_Help_link);
            this.tabPage_Help_link.LinkClicked += this.tabPage_Help_link_clicked;
            this.dataGridView1.Location = new System.Drawing.Point(150, 0);
            this.dataGridView1.Size = new System.Drawing.Size(590, 290);
            this.dataGridView1.Name = "dataGridView1";
            this.dataGridView1.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            this.tabPage1.Controls.Add(this.dataGridView1);
            this.dataGridView1.MouseDown += this.dataGridView1_MouseDown;
            this.dataGridView1.CellEnter += this.dataGridView1_CellEnter;
            this.dataGridView1.DataBindingComplete += this.dataGridView1_DataBindingComplete;
            this.dataGridView1.Enter += this.dataGridView1_Enter;
            this.dataGridView1.Leave += this.dataGridView1_Leave;
            this.groupBox1.Location = new System.Drawing.Point(150, 292);
            this.groupBox1.Size = new System.Drawing.Size(587, 160);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            this.tabPage1.Controls.Add(this.groupBox1);
            this.grBox1_msgTbox.Location = new System.Drawing.Point(5, 15);
            this.grBox1_msgTbox.Size = new System.Drawing.Size(540, 136);
            this.grBox1_msgTbox.Name = "grBox1_msgTbox";
            this.grBox1_msgTbox.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            this.grBox1_msgTbox.Multiline = true;
            this.grBox1_msgTbox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.groupBox1.Controls.Add(this.grBox1_msgTbox);
            this.grBox1_msgTbox.Enter += this.grBox1_messageTbox_Enter;
            this.grBox1_msgTbox.Leave += this.grBox1_messageTbox_Leave;
            this.grBox1_msgTbox.KeyDown += this.grBox1_messageTbox_KeyDown;
            this.grBox1_msgTbox.MouseDown += this.grBox1_messageTbox_MouseDown;
            this.grBox1_RT_button.Location = new System.Drawing.Point(550, 14);
            this.grBox1_RT_button.Size = new System.Drawing.Size(34, 23);
            this.grBox1_RT_button.Name = "grBox1_RT_button";
            this.grBox1_RT_button.Text = "RT";
            this.grBox1_RT_button.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
            this.groupBox1.Controls.Add(this.grBox1_RT_button);
            this.grBox1_RT_button.Click += this.grBox1_RT_buttonClicked;
            this.grBox1_Re_button.Location = new System.Drawing.Point(550, 40);
            this.grBox1_Re_button.Size = new System.Drawing.Size(34, 23);
            this.grBox1_Re_button.Name = "grBox1_Re_button";
            this.grBox1_Re_button.Text = "Re";
            this.grBox1_Re_button.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
            this.groupBox1.Controls.Add(this.grBox1_Re_button);
            this.grBox1_Re_button.Click += this.grBox1_Re_buttonClicked;
            this.grBox1_QT_button.Location = new System.Drawing.Point(550, 66);
            this.grBox1_QT_button.Size = new System.Drawing.Size(34, 23);
            this.grBox1_QT_button.Name = "grBox1_QT_button";
            this.grBox1_QT_button.Text = "QT";
            this.grBox1_QT_button.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
            this.groupBox1.Controls.Add(this.grBox1_QT_button);
            this.grBox1_QT_button.Click += this.grBox1_QT_buttonClicked;
            this.grBox1_Fv_button.Location = new System.Drawing.Point(550, 92);
            this.grBox1_Fv_button.Size = new System.Drawing.Size(34, 23);
            this.grBox1_Fv_button.Name = "grBox1_Fv_button";
            this.grBox1_Fv_button.Text = "Fv";
            this.grBox1_Fv_button.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right);
            this.groupBox1.Controls.Add(this.grBox1_Fv_button);
            this.grBox1_Fv_button.Click += this.grBox1_Fav_buttonClicked;
            this.grBox1_DEL_button.Location = new System.Drawing.Point(550, 128);
            this.grBox1_DEL_button.Size = new System.Drawing.Size(34, 25);
            this.grBox1_DEL_button.Name = "grBox1_DEL_button";
            this.grBox1_DEL_button.Text = "DEL";
            this.grBox1_DEL_button.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
            this.groupBox1.Controls.Add(this.grBox1_DEL_button);
            this.grBox1_DEL_button.Click += this.grBox1_DEL_clicked;
            this.groupBox2.Location = new System.Drawing.Point(150, 292);
            this.groupBox2.Size = new System.Drawing.Size(587, 160);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            this.tabPage1.Controls.Add(this.groupBox2);
            this.grBox2_pasteUrl_button.Location = new System.Drawing.Point(6, 13);
            this.grBox2_pasteUrl_button.Size = new System.Drawing.Size(40, 20);
            this.grBox2_pasteUrl_button.Name = "grBox2_pasteUrl_button";
            this.grBox2_pasteUrl_button.Text = "URL";
            this.groupBox2.Controls.Add(this.grBox2_pasteUrl_button);
            this.grBox2_pasteUrl_button.Click += this.grBox2_pasteUrl_clicked;
            this.grBox2_Label1.Location = new System.Drawing.Point(52, 17);
            this.grBox2_Label1.Size = new System.Drawing.Size(81, 12);
            this.grBox2_Label1.Name = "grBox2_Label1";
            this.grBox2_Label1.Text = "Retweet";
            this.grBox2_Label1.AutoSize = false;
            this.groupBox2.Controls.Add(this.grBox2_Label1);
            this.grBox2_RtMsgTbox.Location = new System.Drawing.Point(6, 35);
            this.grBox2_RtMsgTbox.Size = new System.Drawing.Size(575, 90);
            this.grBox2_RtMsgTbox.Name = "grBox2_RtMsgTbox";
            this.grBox2_RtMsgTbox.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            this.grBox2_RtMsgTbox.Multiline = true;
            this.grBox2_RtMsgTbox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.groupBox2.Controls.Add(this.grBox2_RtMsgTbox);
            this.grBox2_accountCombox.Location = new System.Drawing.Point(6, 129);
            this.grBox2_accountCombox.Size = new System.Drawing.Size(300, 20);
            this.grBox2_accountCombox.Name = "grBox2_accountCombox";
            this.groupBox2.Controls.Add(this.grBox2_accountCombox);
            this.grBox2_rtwfCheckbox.Location = new System.Drawing.Point(401, 132);
            this.grBox2_rtwfCheckbox.Size = new System.Drawing.Size(45, 16);
            this.grBox2_rtwfCheckbox.Name = "grBox2_rtwfCheckbox";
            this.grBox2_rtwfCheckbox.Text = "Fav";
            this.grBox2_rtwfCheckbox.AutoSize = false;
            this.groupBox2.Controls.Add(this.grBox2_rtwfCheckbox);
            this.grBox2_cancelRT_button.Location = new System.Drawing.Point(449, 128);
            this.grBox2_cancelRT_button.Size = new System.Drawing.Size(55, 23);
            this.grBox2_cancelRT_button.Name = "grBox2_cancelRT_button";
            this.grBox2_cancelRT_button.Text = "Cancel";
            this.groupBox2.Controls.Add(this.grBox2_cancelRT_button);
            this.grBox2_cancelRT_button.Click += this.grBox2_cancelRetweet_clicked;
            this.grBox2_goRT_button.Location = new System.Drawing.Point(507, 128);
            this.grBox2_goRT_button.Size = new System.Drawing.Size(75, 23);
            this.grBox2_goRT_button.Name = "grBox2_goRT_button";
            this.grBox2_goRT_button.Text = "Retweet";
            this.groupBox2.Controls.Add(this.grBox2_goRT_button);
            this.grBox2_goRT_button.Click += this.grBox2_goRetweet_clicked;
            this.writeTab_accountCbox.Location = new System.Drawing.Point(5, 5);
            this.writeTab_accountCbox.Size = new System.Drawing.Size(300, 20);
            this.writeTab_accountCbox.Name = "writeTab_accountCbox";
            this.tabPage2.Controls.Add(this.writeTab_accountCbox);
            this.writeTab_accountCbox.SelectedIndexChanged += this.writeTab_accountCbox_SelectedIndexChanged;
            this.writeTab_postmodeCbox.Location = new System.Drawing.Point(310, 5);
            this.writeTab_postmodeCbox.Size = new System.Drawing.Size(120, 20);
            this.writeTab_postmodeCbox.Name = "writeTab_postmodeCbox";
            this.writeTab_postmodeCbox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.tabPage2.Controls.Add(this.writeTab_postmodeCbox);
            this.writeTab_postmodeCbox.SelectedIndexChanged += this.writeTab_postmodeCbox_SelectedIndexChanged;
            this.writeTab_tagCombox.Location = new System.Drawing.Point(435, 5);
            this.writeTab_tagCombox.Size = new System.Drawing.Size(180, 20);
            this.writeTab_tagCombox.Name = "writeTab_tagCombox";
            this.tabPage2.Controls.Add(this.writeTab_tagCombox);
            this.writeTab_tagCombox.SelectedIndexChanged += this.writeTab_tagCombox_SelectedIndexChanged;
            this.button10.Location = new System.Drawing.Point(620, 4);
            this.button10.Size = new System.Drawing.Size(40, 22);
            this.button10.Name = "button10";
            this.button10.Text = "Tag-";
            this.tabPage2.Controls.Add(this.button10);
            this.button10.Click += this.tagInfo_clearTagBoxClicked;
            this.writeTab_msgTbox.Location = new System.Drawing.Point(5, 30);
            this.writeTab_msgTbox.Size = new System.Drawing.Size(600, 110);
            this.writeTab_msgTbox.Name = "writeTab_msgTbox";
            this.writeTab_msgTbox.Multiline = true;
            this.writeTab_msgTbox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.tabPage2.Controls.Add(this.writeTab_msgTbox);
            this.writeTab_msgTbox.TextChanged += this.writeTab_msgTbox_TextChanged;
            this.writeTab_msgTbox.DragEnter += this.writeTab_msgTbox_DragEnter;
            this.writeTab_msgTbox.DragOver += this.writeTab_msgTbox_DragOver;
            this.writeTab_msgTbox.DragDrop += this.writeTab_msgTbox_DragDrop;
            this.button1.Location = new System.Drawing.Point(610, 30);
            this.button1.Size = new System.Drawing.Size(60, 50);
            this.button1.Name = "button1";
            this.button1.Text = "Send";
            this.tabPage2.Controls.Add(this.button1);
            this.button1.Click += this.button1_Click;
            this.button4.Location = new System.Drawing.Point(610, 85);
            this.button4.Size = new System.Drawing.Size(60, 23);
            this.button4.Name = "button4";
            this.button4.Text = "Clear";
            this.tabPage2.Controls.Add(this.button4);
            this.button4.Click += this.button4_Click;
            this.label1.Location = new System.Drawing.Point(610, 112);
            this.label1.Size = new System.Drawing.Size(60, 12);
            this.label1.Name = "label1";
            this.label1.Text = "0";
            this.label1.AutoSize = false;
            this.tabPage2.Controls.Add(this.label1);
            this.checkBox1.Location = new System.Drawing.Point(5, 145);
            this.checkBox1.Size = new System.Drawing.Size(150, 16);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.Text = "Tweet & close";
            this.checkBox1.AutoSize = false;
            this.tabPage2.Controls.Add(this.checkBox1);
            this.checkBox2.Location = new System.Drawing.Point(160, 145);
            this.checkBox2.Size = new System.Drawing.Size(100, 16);
            this.checkBox2.Name = "checkBox2";
            this.checkBox2.Text = "No wrap";
            this.checkBox2.AutoSize = false;
            this.tabPage2.Controls.Add(this.checkBox2);
            this.checkBox2.CheckedChanged += this.writeTab_msgTbox_NoWrapCheckboxChanged;
            this.writeTab_grtTemplCombox.Location = new System.Drawing.Point(265, 143);
            this.writeTab_grtTemplCombox.Size = new System.Drawing.Size(200, 20);
            this.writeTab_grtTemplCombox.Name = "writeTab_grtTemplCombox";
            this.tabPage2.Controls.Add(this.writeTab_grtTemplCombox);
            this.writeTab_grtTemplCombox.SelectedIndexChanged += this.writeTab_grtTemplCombox_SelectedIndexChanged;
            this.writeTab_showMyDescriptionButton.Location = new System.Drawing.Point(470, 142);
            this.writeTab_showMyDescriptionButton.Size = new System.Drawing.Size(100, 23);
            this.writeTab_showMyDescriptionButton.Name = "writeTab_showMyDescriptionButton";
            this.writeTab_showMyDescriptionButton.Text = "My profile";
            this.tabPage2.Controls.Add(this.writeTab_showMyDescriptionButton);
            this.writeTab_showMyDescriptionButton.Click += this.writeTab_showMyDescription_clicked;
            this.writeTab_SubAcLink.Location = new System.Drawing.Point(575, 147);
            this.writeTab_SubAcLink.Size = new System.Drawing.Size(90, 12);
            this.writeTab_SubAcLink.Name = "writeTab_SubAcLink";
            this.writeTab_SubAcLink.Text = "Sub accounts";
            this.writeTab_SubAcLink.AutoSize = false;
            this.tabPage2.Controls.Add(this.writeTab_SubAcLink);
            this.writeTab_SubAcLink.LinkClicked += this.writeTab_SubAcLink_LinkClicked;
            this.groupBox3.Location = new System.Drawing.Point(5, 168);
            this.groupBox3.Size = new System.Drawing.Size(360, 45);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Text = "Reply to";
            this.tabPage2.Controls.Add(this.groupBox3);
            this.label2.Location = new System.Drawing.Point(6, 20);
            this.label2.Size = new System.Drawing.Size(40, 12);
            this.label2.Name = "label2";
            this.label2.Text = "id:";
            this.label2.AutoSize = false;
            this.groupBox3.Controls.Add(this.label2);
            this.writeTab_replyIdTbox.Location = new System.Drawing.Point(50, 16);
            this.writeTab_replyIdTbox.Size = new System.Drawing.Size(180, 20);
            this.writeTab_replyIdTbox.Name = "writeTab_replyIdTbox";
            this.groupBox3.Controls.Add(this.writeTab_replyIdTbox);
            this.writeTab_IdPasteButton.Location = new System.Drawing.Point(235, 15);
            this.writeTab_IdPasteButton.Size = new System.Drawing.Size(55, 23);
            this.writeTab_IdPasteButton.Name = "writeTab_IdPasteButton";
            this.writeTab_IdPasteButton.Text = "Paste";
            this.groupBox3.Controls.Add(this.writeTab_IdPasteButton);
            this.writeTab_IdPasteButton.Click += this.writeTab_IdPasteButton_clicked;
            this.writeTab_replyIdClearButton.Location = new System.Drawing.Point(295, 15);
            this.writeTab_replyIdClearButton.Size = new System.Drawing.Size(55, 23);
            this.writeTab_replyIdClearButton.Name = "writeTab_replyIdClearButton";
            this.writeTab_replyIdClearButton.Text = "Clear";
            this.groupBox3.Controls.Add(this.writeTab_replyIdClearButton);
            this.writeTab_replyIdClearButton.Click += this.writeTab_replyIdClearButton_clicked;
            this.writeTab_geoGroupBox.Location = new System.Drawing.Point(370, 168);
            this.writeTab_geoGroupBox.Size = new System.Drawing.Size(365, 45);
            this.writeTab_geoGroupBox.Name = "writeTab_geoGroupBox";
            this.writeTab_geoGroupBox.Text = "Geo";
            this.tabPage2.Controls.Add(this.writeTab_geoGroupBox);
            this.writeTab_geoBoxCombox.Location = new System.Drawing.Point(6, 16);
            this.writeTab_geoBoxCombox.Size = new System.Drawing.Size(150, 20);
            this.writeTab_geoBoxCombox.Name = "writeTab_geoBoxCombox";
            this.writeTab_geoGroupBox.Controls.Add(this.writeTab_geoBoxCombox);
            this.button5.Location = new System.Drawing.Point(160, 15);
            this.button5.Size = new System.Drawing.Size(40, 23);
            this.button5.Name = "button5";
            this.button5.Text = "Paste";
            this.writeTab_geoGroupBox.Controls.Add(this.button5);
            this.button5.Click += this.writeTab_geoBox_Paste_clicked;
            this.button8.Location = new System.Drawing.Point(202, 15);
            this.button8.Size = new System.Drawing.Size(40, 23);
            this.button8.Name = "button8";
            this.button8.Text = "Clear";
            this.writeTab_geoGroupBox.Controls.Add(this.button8);
            this.button8.Click += this.writeTab_geoBox_Clear_clicked;
            this.writeTab_GeoOnButton.Location = new System.Drawing.Point(614, 183);
            this.writeTab_GeoOnButton.Size = new System.Drawing.Size(35, 23);
            this.writeTab_GeoOnButton.Name = "writeTab_GeoOnButton";
            this.writeTab_GeoOnButton.Text = "On";
            this.tabPage2.Controls.Add(this.writeTab_GeoOnButton);
            this.writeTab_GeoOnButton.Click += this.writeTab_geoBox_Enable_clicked;
            this.writeTab_GeoOffButton.Location = new System.Drawing.Point(281, 15);
            this.writeTab_GeoOffButton.Size = new System.Drawing.Size(35, 23);
            this.writeTab_GeoOffButton.Name = "writeTab_GeoOffButton";
            this.writeTab_GeoOffButton.Text = "Off";
            this.writeTab_geoGroupBox.Controls.Add(this.writeTab_GeoOffButton);
            this.writeTab_GeoOffButton.Click += this.writeTab_geoBox_Disable_clicked;
            this.button9.Location = new System.Drawing.Point(318, 15);
            this.button9.Size = new System.Drawing.Size(40, 23);
            this.button9.Name = "button9";
            this.button9.Text = "Map";
            this.writeTab_geoGroupBox.Controls.Add(this.button9);
            this.button9.Click += this.button9_Click;
            this.grBoxUrls.Location = new System.Drawing.Point(5, 218);
            this.grBoxUrls.Size = new System.Drawing.Size(730, 75);
            this.grBoxUrls.Name = "grBoxUrls";
            this.grBoxUrls.Text = "URL";
            this.tabPage2.Controls.Add(this.grBoxUrls);
            this.grBoxUrls_origUrlTbox.Location = new System.Drawing.Point(6, 16);
            this.grBoxUrls_origUrlTbox.Size = new System.Drawing.Size(560, 20);
            this.grBoxUrls_origUrlTbox.Name = "grBoxUrls_origUrlTbox";
            this.grBoxUrls.Controls.Add(this.grBoxUrls_origUrlTbox);
            this.button3.Location = new System.Drawing.Point(570, 15);
            this.button3.Size = new System.Drawing.Size(50, 23);
            this.button3.Name = "button3";
            this.button3.Text = "Paste";
            this.grBoxUrls.Controls.Add(this.button3);
            this.button3.Click += this.button3_Click;
            this.grBoxUrls_srtnUrlButton.Location = new System.Drawing.Point(625, 15);
            this.grBoxUrls_srtnUrlButton.Size = new System.Drawing.Size(95, 23);
            this.grBoxUrls_srtnUrlButton.Name = "grBoxUrls_srtnUrlButton";
            this.grBoxUrls_srtnUrlButton.Text = "Shorten";
            this.grBoxUrls.Controls.Add(this.grBoxUrls_srtnUrlButton);
            this.grBoxUrls_srtnUrlButton.Click += this.grBoxUrls_srtnUrlButton_clicked;
            this.grBoxUrls_googlTbox.Location = new System.Drawing.Point(6, 45);
            this.grBoxUrls_googlTbox.Size = new System.Drawing.Size(250, 20);
            this.grBoxUrls_googlTbox.Name = "grBoxUrls_googlTbox";
            this.grBoxUrls.Controls.Add(this.grBoxUrls_googlTbox);
            this.grBoxUrls_copyGooglButton.Location = new System.Drawing.Point(260, 44);
            this.grBoxUrls_copyGooglButton.Size = new System.Drawing.Size(50, 23);
            this.grBoxUrls_copyGooglButton.Name = "grBoxUrls_copyGooglButton";
            this.grBoxUrls_copyGooglButton.Text = "Copy";
            this.grBoxUrls.Controls.Add(this.grBoxUrls_copyGooglButton);
            this.grBoxUrls_copyGooglButton.Click += this.grBoxUrls_copyGooglButton_clicked;
            this.grBoxUrls_bitlyTbox.Location = new System.Drawing.Point(320, 45);
            this.grBoxUrls_bitlyTbox.Size = new System.Drawing.Size(250, 20);
            this.grBoxUrls_bitlyTbox.Name = "grBoxUrls_bitlyTbox";
            this.grBoxUrls.Controls.Add(this.grBoxUrls_bitlyTbox);
            this.grBoxUrls_copyBitlyButton.Location = new System.Drawing.Point(575, 44);
            this.grBoxUrls_copyBitlyButton.Size = new System.Drawing.Size(50, 23);
            this.grBoxUrls_copyBitlyButton.Name = "grBoxUrls_copyBitlyButton";
            this.grBoxUrls_copyBitlyButton.Text = "Copy";
            this.grBoxUrls.Controls.Add(this.grBoxUrls_copyBitlyButton);
            this.grBoxUrls_copyBitlyButton.Click += this.grBoxUrls_copyBitlyButton_clicked;
            this.writeTab_srcTbox.Location = new System.Drawing.Point(5, 298);
            this.writeTab_srcTbox.Size = new System.Drawing.Size(730, 150);
            this.writeTab_srcTbox.Name = "writeTab_srcTbox";
            this.writeTab_srcTbox.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            this.writeTab_srcTbox.Multiline = true;
            this.writeTab_srcTbox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.tabPage2.Controls.Add(this.writeTab_srcTbox);
            this.linkLabel1.Location = new System.Drawing.Point(5, 452);
            this.linkLabel1.Size = new System.Drawing.Size(120, 12);
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.Text = "twitter.com";
            this.linkLabel1.AutoSize = false;
            this.tabPage2.Controls.Add(this.linkLabel1);
            this.linkLabel1.LinkClicked += this.linkLabel1_LinkClicked;
            this.textBox4.Location = new System.Drawing.Point(0, 0);
            this.textBox4.Size = new System.Drawing.Size(740, 455);
            this.textBox4.Name = "textBox4";
            this.textBox4.Anchor = (System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
            this.textBox4.Multiline = true;
            this.textBox4.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.tabPage3.Controls.Add(this.textBox4);
            this.writeTab_postmodeCbox.Items.AddRange(new object[] { "Tweet", "DM" });
            this.textBox4.ReadOnly = true;
            this.textBox1.ReadOnly = true;
            this.grBox1_msgTbox.ReadOnly = true;
            this.groupBox2.Visible = false;
            this.writeTab_msgTbox.AllowDrop = true;
            this.writeTab_SubAcLink.Visible = false;
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(912, 537);
            this.Controls.Add(this.menuStrip1);
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "twGirlsForm";
            this.Text = "twitteryGirls";
            this.Load += this.twGirlsForm_Load;
            this.SizeChanged += this.twGirlsForm_SizeChanged;
            this.FormClosing += this.twGirlsForm_FormClosing;
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.tabControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
