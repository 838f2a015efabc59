/*
 * Declares the main form's shared members that the partial files use: proxy settings, environment,
 * tab manager, filter library, log and debug switch.
 */
using System.Windows.Forms;
using System.Timers;
using TorveNix;
using KjTcpIp;
using oAuthTwit;
using ProserpineMacroEx;

namespace twitteryGirls {
    /// <summary>
    /// メインフォーム
    /// </summary>
    public partial class twGirlsForm : Form {


        #region File_Settings_pupMsg_off_badAppkeysForDM_tsmi
        /// <summary>
        /// When checked, the 403 direct-message notice in getXml_userTimeline is shown without its
        /// long message and checkbox.
        /// </summary>
        private ToolStripMenuItem File_Settings_pupMsg_off_badAppkeysForDM_tsmi;
        #endregion

        #region メンバ

        /// <summary>
        /// プロキシ情報を格納するクラスです。
        /// </summary>
        public ProxySet PROXY;

        /// <summary>
        /// 画面色Lib
        /// </summary>
        public KjFormClassNs.ColorPack Env;

        /// <summary>
        /// タブマネージャ
        /// </summary>
        public TwTabMngr TwTabManager;

        /// <summary>
        /// フィルタライブラリ(ｽﾊﾟﾑﾜｰﾄﾞ/公開つぶやきユーザ登録)
        /// </summary>
        public ScreenNameFilter ScnFilter;

        /// <summary>
        /// ログ取得
        /// </summary>
        private TorveNix.DbgLog _log;

        #region デバッグモード
        /// <summary>
        /// Turns on verbose logging in every fetcher and passes _log to each HttpAccess.
        /// </summary>
        public static bool DebugNow = false;
        #endregion
        #endregion

        #region イベントキー

        /// <summary>
        /// Event keys starting with this prefix make getXml_userTimeline skip reply tweets.
        /// </summary>
        public static readonly string Cmd_Watch2 = "waC2_";

        #endregion

    }
}
