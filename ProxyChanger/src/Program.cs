using System;
using System.Windows.Forms;

namespace ProxyChanger
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// 引数はフォームが自分で読みます: なし(または dialog-detail)でダイアログ、
        /// [結果ファイル] ON|OFF|SET|[設定ファイル] [server:port] [追加の例外] でコマンド動作。
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Windows always has the per-user Internet Settings key; Mono's registry starts empty.
            Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings").Close();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new ProxyChangerForm());
        }
    }
}
