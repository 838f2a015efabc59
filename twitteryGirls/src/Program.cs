/*
 * Starts the program: turns on visual styles, sets the text rendering default, then runs
 * twGirlsForm until it closes.
 */
using System;
using System.Windows.Forms;

namespace twitteryGirls
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new twGirlsForm());
        }
    }
}
