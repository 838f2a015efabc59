/*
 * Sets up the main form of a desktop client, which refuses to start a second copy of itself and
 * then builds its helper objects in a fixed order. A named mutex, taken in the constructor, lets
 * only one copy run unless allowMultiExec is set. twGirlsForm_inside then creates the filters,
 * accounts, tab manager and icon helpers, and starts the reader thread read_th. Worker threads
 * reach the controls only through the BeginInvoke wrappers (execDgridDlg, execDlg_p1 to
 * execDlg_p3). The read*_th_online flags are shared with those threads, and the watch menu toggles
 * one of them.
 */
using System;
using System.Collections;
using System.Drawing;  // Size
using System.Threading;
using System.Windows.Forms;
using KjTemporaryTableNs;
using KjTcpIp;
using KjFormClassNs;
using TorveNix;

namespace twitteryGirls
{
	public partial class twGirlsForm : System.Windows.Forms.Form
	{
        /// <summary>
        /// Default client area size in pixels; these are public mutable fields, so any code holding
        /// the form can change the baseline values.
        /// </summary>
        public int defSz_Client_Width    =  912;
        public int defSz_Client_Height   =  531;

        /// <summary>
        /// Defaults for the first group box and its message box and button, paired by position: box
        /// width 587, text box 540, button at left 550.
        /// </summary>
        public int defSz_grBox1_Width             = 587;
        public int defSz_grBox1MsgBox_Width       = 540;
        public int defSz_grBox1Btn_Left           = 550;

        /// <summary>
        /// Defaults for the second group box: box width 587, retweet text box 575, with the cancel
        /// button at left 449 and the retweet button at left 507.
        /// </summary>
        public int defSz_grBox2_Width             = 587;
        public int defSz_grBox2RtMsgBox_Width     = 575;
        public int defSz_grBox2BtnCancel_Left     = 449;
        public int defSz_grBox2BtnRetweet_Left    = 507;

        public int defSz_treeView_Height = 330;

        public int defSz_tabCtrl_Height  = 484;
        public int defSz_tabCtrl_Width   = 751;

        public int defSz_dGridVw_Width   = 742;
        public int defSz_dGridVw_Height  = 290;

        //--------------------------------------------------------
        // Instance logDir
        //--------------------------------------------------------
        public string BaseDir      = (KjDir.myDocDir) + "\\ELVATO_HOME";
        /// <summary>
        /// Both start empty; NameTable receives whatever value TwitDir holds at the moment
        /// twGirlsForm_inside constructs it.
        /// </summary>
        public string TwitDir      = "";
        public string AccountDir   = "";

        //--------------------------------------------------------
        // Instance tempDir
        //--------------------------------------------------------
        public string sfCacheDir   = "";
        public string SearchCacheDir = "";  // use grBox2index

        //--------------------------------------------------------
        // テンポラリテーブル
        //--------------------------------------------------------
        public KjTemporaryTable KTT = new KjTemporaryTable();

        //--------------------------------------------------------
        // instance execID
        //--------------------------------------------------------
        TorveNix.MonitoredInt execId = new TorveNix.MonitoredInt(0);

        //--------------------------------------------------------
        // check active
        //--------------------------------------------------------
        private bool read_ths_active = true;
        /// <summary>
        /// Per-reader switches shared with the background threads; Menu_disableWatch_clicked flips
        /// read3_th_online, and no lock guards the plain bool writes.
        /// </summary>
        private bool read1_th_online = true;
        private bool read2_th_online = true;
        private bool read3_th_online = true;
        private bool read4_th_online = true;

        //====================================================
        // targetTab (matome機能で使用)
        //====================================================
        private Hashtable targetTab = new Hashtable(16);

        //--------------------------------------------------------
        // Instance _commonSnamFilter
        //--------------------------------------------------------
        private object _commonSnamFilter_Locker = new object();

        //--------------------------------------------------------
        // Instance _commonTextFilter
        //--------------------------------------------------------
        private object _commonTextFilter_Locker = new object();

        //--------------------------------------------------------
        // Instance _tagInfo
        //--------------------------------------------------------
        private Hashtable _tagInfo = new Hashtable();

        //--------------------------------------------------------
        // Instance dGridView_CellEnter嫌がらせ抑止機構
        //--------------------------------------------------------
        Object dGridView_CellEnter_tryagain_th_locker = new Object();
        /// <summary>
        /// The value -1 means no cell has been entered yet, so the first real page id and row
        /// number always differ from the stored pair.
        /// </summary>
        int cellEnterPrev_pageId = -1;
        int cellEnterPrev_Num    = -1;
        /// <summary>
        /// Guards the pair above, so the page id and the row number are read and written together.
        /// </summary>
        Object cellEnterPrev_Locker = new Object();

        //--------------------------------------------------------
        // 短縮URLと思われる文字列の展開対象のドメイン名を指定
        // json送信前に行う。
        //--------------------------------------------------------
        string[] UrlUnabbreviate_TLDs = new string[]{
            ".com/",
            ".ly/",
            ".jp/",
            ".gl/",
            ".ms/",
            ".co/",
        };
        
        //--------------------------------------------------------
        // ウォッチリスト
        // 特定ユーザーの動向を監視する。
        //--------------------------------------------------------
        private Hashtable watchScrNames   = new Hashtable(16);

        //--------------------------------------------------------
        // カスタムコピペマクロ
        //--------------------------------------------------------
        private readonly string selectorId_SubAccounts = "Sub-Accounts:";
        /// <summary>
        /// Starts with a null value; being a MonitoredString, its changes go through that wrapper
        /// rather than through a plain string field.
        /// </summary>
        private MonitoredString writeTab_postmodeCbox_setOnChange = new MonitoredString(null);

        //----------------------------------------
        // QT Comment Sample String
        //----------------------------------------
        private string[] qtSample = new string[]{
            "(ここにQTコメントを書きます)",
            "(Comment Sample)",
            "☑nice!",
            "ლ(╹◡╹ლ) ｲｲﾈ!",
            "（´∀｀）ですよね～",
            "(*^ｰﾟ)ﾉ ゃぁ!",
            "(ﾟДﾟ) ﾎﾟｶｰﾝ…",
            "(´ー`)y-~~ 来年から本気出す",
            "( ﾟ∀ﾟ) 見えた!!",
            "(`･ω･´) ｷﾘｯ!",
            "（・∀・）ｲｲ!!",
            "(・∀・)!!",
            "（´･∀･`）ﾍｰ ●REC",
            "と意味不明な供述を繰り返しており",
            "Σ(ﾟДﾟ；)ｷﾞｸｯ"
        };
        /// <summary>
        /// Lock for reading the qtSample array, whose first entry is placeholder text rather than a
        /// real comment.
        /// </summary>
        private object qtSampleStr_Locker = new object();

        public DbgLog Log
        {
            get
            {
                // Returns the form's logger, which may be null; log and eLog check for that
                // themselves.
                return this._log;
            }
        }
        private void log(String mess)
        {
            // Logging is optional: with no logger the message is dropped silently rather than
            // raising an error.
            if (null == _log) return;
            _log.wLog("[twGirlsForm]" + mess);
        }
        private void eLog(String str)
        {
            if (null == _log) return;
            // The "[!]" prefix marks error lines so they can be told apart from the plain trace
            // lines that log writes.
            _log.wLog("[!][twGirlsForm]" + str);
        }

        public void execDgridDlg(int pageId, DLG_p2 mDLG, object p1)
        {
            // Tag put in front of every trace line of this call, so log lines from different pages
            // can be told apart.
            String hed = "[execDgridDlg][pageId=" + pageId + "]";
            try
            {
                if (true == DebugNow) log(hed + KjString.str_Enter);
                // Argument order is fixed: the delegate receives p1 first and pageId second, so
                // DLG_p2 targets must expect (payload, page).
                object[] objArgs = new object[2];
                objArgs[0] = p1;
                objArgs[1] = pageId;
                // The write tab is exempt from the page lookup; any other page id with no tab page
                // is logged and the update is dropped.
                if ((pageId != TwTabMngr.WriteTabId) && (null == TwTabManager.get_tabPage(pageId)))
                {
                    this.eLog(hed + " No TabPage for " + pageId);
                    return;
                }
                // BeginInvoke throws while the window handle does not exist yet, so worker threads
                // poll every 25 ms until it does; this must not be called on the UI thread before
                // the handle exists, or the loop never ends.
                while (false == this.IsHandleCreated)
                {
                    Thread.Sleep(25);
                }
                // Locking the form makes concurrent callers of execDgridDlg post their delegates
                // one at a time; BeginInvoke returns without waiting for the delegate to run.
                lock (this)
                {
                    if (true == DebugNow) log(hed + " BeginInvoke直前");
                    this.BeginInvoke(mDLG, objArgs);
                    if (true == DebugNow) log(hed + " BeginInvoke直後");
                }
                if (true == DebugNow) log(hed + KjString.str_End);
            }
            catch (Exception e)
            {
                // Errors from the post, such as a form that is being disposed, are logged and the
                // update is lost.
                this.eLog(hed + e.ToString());
            }
        }
        /// <summary>
        /// Posts a one-argument delegate to the UI thread; unlike execDgridDlg it does not wait for
        /// the handle, so a call made before the handle exists throws and is swallowed, losing the
        /// update.
        /// </summary>
        public void execDlg_p1(DLG_p1 mDLG, object p1 = null)
        {
            try
            {
                object[] objArgs = new object[1];
                objArgs[0] = p1;
                this.BeginInvoke(mDLG, objArgs);
            }
            catch { }
        }
        /// <summary>
        /// The same as execDlg_p1 with two arguments, passed in the order p1, p2; failures are
        /// swallowed without any log entry.
        /// </summary>
        public void execDlg_p2(DLG_p2 mDLG, object p1, object p2)
        {
            try
            {
                object[] objArgs = new object[2];
                objArgs[0] = p1;
                objArgs[1] = p2;
                this.BeginInvoke(mDLG, objArgs);
            }
            catch { }
        }
        /// <summary>
        /// The same pattern with three arguments; the delegate receives them in the order p1, p2,
        /// p3.
        /// </summary>
        public void execDlg_p3(DLG_p3 mDLG, object p1, object p2, object p3)
        {
            try
            {
                object[] objArgs = new object[3];
                objArgs[0] = p1;
                objArgs[1] = p2;
                objArgs[2] = p3;
                this.BeginInvoke(mDLG, objArgs);
            }
            catch { }
        }

        //====================================================
        // execChecker
        //====================================================
        private static bool ExecChecker(bool free)
        {
            try
            {
                // free == true is the release path: it gives up ownership and closes the handle,
                // and returns true even when no mutex was ever made.
                if (true == free)
                {
                    if (null == ExecCheckerMutex) return true;
                    // ReleaseMutex throws unless the calling thread owns the mutex; that exception
                    // falls to the catch and yields false, so release must run on the thread that
                    // acquired it.
                    ExecCheckerMutex.ReleaseMutex();
                    ExecCheckerMutex.Close();
                    return true;
                }
                if (null == ExecCheckerMutex)
                {
                    // The named mutex is shared by every process in the session, so a second copy
                    // of the program opens the same object instead of making a new one.
                    ExecCheckerMutex = new System.Threading.Mutex(false, "twGirlsForm");
                }
                if (null == ExecCheckerMutex)
                {
                    Application.ExitThread();
                }
                // A zero timeout tests ownership without blocking: true means this process now
                // owns the mutex, and false means another copy holds it.
                bool rslt = ExecCheckerMutex.WaitOne(0, false);
                String mess;
                if (false == rslt)
                {
                    //はじめから存在する
                    mess  = "このアプリケーションを、複数同時に起動することは";
                    mess += "\r\nできません。";
                    MessageBox.Show(
                        mess,
                        "CANNOT execute multiply.",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning
                    );
                    // On refusal the local handle is closed, so this process keeps no reference
                    // that could hold the name open.
                    ExecCheckerMutex.Close();
                    return false;
                }
                return true;
            }
            catch { return false; }
        }

		public twGirlsForm()
		{
            try
            {
                // With multiple copies allowed, the mutex is never created, so a later
                // ExecChecker(true) has nothing to release and simply returns true.
                if (true == this.allowMultiExec)
                {
                    this.twGirlsForm_inside();
                    return;
                }

                // コンストラクタ
                if (false == twGirlsForm.ExecChecker(false))
                {
                    try
                    {
                        // Exit of this thread's windows is requested (Application.Exit closed every
                        // window of the process, on its own threads too); the constructor still
                        // returns normally, leaving a form with no controls because
                        // twGirlsForm_inside never ran.
                        Application.ExitThread();
                    }
                    catch { }
                    return;
                }
                this.twGirlsForm_inside();
            }
            catch (Exception e)
            {
                // A failure anywhere in setup is only shown to the user; the form is still
                // created, possibly half initialised.
                MessageBox.Show(e.ToString());
            }
		}

        private void twGirlsForm_inside()
        {
			String hed = "[twGirlsForm_inside]";
            try
            {
                if (DebugNow) log(hed + KjString.str_Enter);

                // The controls must exist before the grid setup, the shortcut binding and the
                // group box adjustment below, since all of them act on controls made here.
                InitializeComponent();
                init_dGridParams();
                writeTab_IdPasteButton_addShortcut();
                TwTab.grBox2_adjust_initParams(this.GrBox2_p1);

                // 画面の色の設定
                this.setForm1Color(null);

                //====================================================
                // AccountDir(ログフォルダ、一時展開ディレクトリetc)
                //====================================================
                if (true == DebugNow)
                {
                    String dbgFile;
                    dbgFile  = KjDir.DesktopDirectory;
                    dbgFile += "\\DeskTopDir\\summary.txt";

                    // Debug tracing stays on only if the marker file exists under the desktop
                    // directory; otherwise DebugNow is cleared before any detailed logging
                    // happens.
                    if (false == KjFile.Exists(dbgFile, true))
                    {
                        DebugNow = false;
                    }
                    log(hed + " DebugNow=" + DebugNow);
                }

                if (true == DebugNow)
                {
                    log("[" + Version + "] twGirlsForm.DebugNow=" + DebugNow);
                    log("[" + Version + "] OuterSize: w=" + Width + " h=" + Height);
                    log("["
                        + Version + "] ClientSize: w=" + ClientSize.Width
                        + " h=" + ClientSize.Height);
                }

                // load 2011.06.12 Sunday
                Names        = new NameTable(this.TwitDir, _log); // Need when (1st on member), UdescInit
                Udesc        = new twUserDescriptions(this);  // Need when noICON, QuickPostTab, LoadEmotion
                FollowToday  = new twFollowToday(this);
                RemoveToday  = new twRemoveToday(this);
                PROXY        = new ProxySet(Env.CtrlDir + "\\proxySettings.txt");

                // MultiWordFilterⁿ to _commonSnamFilter
                this.load_commonFilter();
                
                // ScnFilter にもいくらかの値をセットしなければならない(2010.02.01)
                ScnFilter    = new ScreenNameFilter(this);
                uList        = new twUserLists(this);

                // MyAccountsはloadより後にしなければならない(2011.05.30)
                MyAccounts   = new twMyAccounts(this);
                // Accounts are created and initialised only after the loads above, as the existing
                // note requires.
                this.MyAccounts_Initialize();

                // writeTab.msgTbox以下のTextBoxに対し、フォントを適用
                textBoxFont_init(writeTab_msgTbox, "writeTab.msgTbox.");
                // The font is applied first, then the shortcut handler is attached to the same
                // text box.
                tBox2sc      = new TxtBoxShortcut(this, writeTab_msgTbox, this.Env);

                // tweet入力欄にもフォントを適用
                textBoxFont_init(grBox1_msgTbox, "tweetTab.msgTbox.");
                grBox1_messageTbox_sc = new tweetTboxSc(
                    this,
                    this,
                    grBox1_msgTbox,
                    this.Env
                );

                // The tab manager is handed the first tab page, the grid and both group boxes, so
                // it must be built after InitializeComponent has made them.
                TwTabManager = new TwTabMngr(
                    this,
                    tabControl1,
                    tabPage1,
                    dataGridView1,
                    groupBox1,
                    groupBox2
                );
                // loadの前にinitializeしなければならない(2012/08/01)
                BindOrderManager   = new BindOrderMngr();

                TwitPic      = new show_twitpic(this, this.pictureBox2);

                // 2012/11/23
                userIconManager = new userIcon(this);

                // writeTab.geoBox, GreetingTemplates
                this.writeTab_geoBox_setCandidiate();
                this.writeTab_greetingTemplates_setCandidiate();

                // 2014/01/13
                this.tagInfo_Load();

                // The sub-account link is shown only when collectIcons returns something non-null.
                if (null != powerRetweet.collectIcons(this))
                {
                    this.writeTab_SubAcLink.Visible = true;
                }

                //----------------------------------------
                // ここでセッション情報を読み込む
                //----------------------------------------
                Thread oThread = new Thread(new ThreadStart(this.read_th));
                // As a background thread, the reader does not keep the process alive after the
                // form closes.
                oThread.IsBackground = true;
                oThread.Start();

                // AMAZONアフィリエイトIDを初期化
                AntiAdAmz.AntiAdAmazon.AIS_ID.Value = AntiAdAmz.AntiAdAmazon.AIS_ID_Default;

                if (true == DebugNow)
                {
                    // The timers get the logger only in debug mode, so their trace output appears
                    // only then.
                    timeEv.set_log( this._log, "timeEv");
                    timeEv2.set_log(this._log, "timeEv2");
                    timeEv3.set_log(this._log, "timeEv3");
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(e.ToString());
            }
        }

        private void Menu_disableWatch_clicked(object sender, EventArgs e)
        {
            try
            {
                // A null or other-typed sender makes t null; the flag has already flipped by the
                // time t.Checked throws, and the exception is only logged.
                ToolStripMenuItem t = sender as ToolStripMenuItem;

                // The check mark shows the inverse of the flag: checked means reader 3 is offline,
                // that is, watching is disabled.
                if (true == read3_th_online)
                {
                    read3_th_online = false;
                    t.Checked = true;
                }
                else
                {
                    read3_th_online = true;
                    t.Checked = false;
                }
            }
            catch (Exception ex)
            {
                this.eLog(ex.ToString());
                if (true == DebugNow)
                {
                    MessageBox.Show(this, ex.ToString());
                }
            }
        }

        private bool AccountIsEmpty()
        {
            try
            {
                // A null list is replaced by an empty one so that the Length tests below need no
                // null checks.
                StringUtil accounts = this.MyAccounts.get_MyLongnameList();
                if (null == accounts) accounts = new StringUtil(null, 0);
                if (0 < accounts.Length)
                {
                    return false;
                }

                // png, icon うち捨て機構ができて以降、不要?
                powerRetweet.collectAccountInfo(this, ref accounts);
                if (0 < accounts.Length)
                {
                    return false;
                }

                return true;
            }
            catch { return false; }
        }

        public void enableTopMenu(bool enable)
        {
            try
            {
                // Turns both top-level menus on or off together; any error is ignored.
                Menu_uList_tsmi.Enabled = enable;
                Menu_Watch_tsmi.Enabled = enable;
            }
            catch { }
        }

        public bool isDefaultConsumerKey(string str)
        {
            try
            {
                // True when the text matches either the built-in constant or the current
                // TW_consumerkey value; a null argument throws inside the try and returns false.
                if (true == str.Equals(TW_consumerkey_Const)) return true;
                if (true == str.Equals(TW_consumerkey)) return true;
                return false;
            }
            catch { return false; }
        }
        public bool isDefaultConsumerSecret(string str)
        {
            try
            {
                // The same two-way test for the secret: it matches either the built-in constant or
                // the current value, and a null argument returns false.
                if (true == str.Equals(TW_consumersecret_Const)) return true;
                if (true == str.Equals(TW_consumersecret)) return true;
                return false;
            }
            catch { return false; }
        }
    }
}
