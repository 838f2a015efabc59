/*
 * Static setup helpers. get_ELVATO_HOME reads a folder path from a config file under the per-user
 * application data folder. It returns that path only when the folder exists and passes a write,
 * read-back and delete probe in isWritableDir; otherwise it shows a message box and returns null.
 * createShortcut adds or removes a desktop shortcut to the running executable through Link.Update.
 */
using System;
using System.Windows.Forms;
using TorveNix;
using System.Threading;

namespace twitteryGirls
{
    public class Setup
    {
        public static string UserAppDataDir
        {
            get
            {
                return KjDir.AppDataDir + @"\LORROFEN\Proserpine";
            }
        }
        public static string get_ELVATO_HOME()
        {
            const string ID = "[get_ELVATO_HOME]";
            string cfg = null;
            string tmp = null;
            try
            {
                cfg = UserAppDataDir + @"\ELVATO_HOME.cfg";
                if (KjFile.Exists(cfg, true) == false)
                {
                    MessageBox.Show(ID + " ファイル「" + cfg + "」がありません (『プロセルピナ』設定が未完了)");
                    return null;
                }
                // The whole content of the config file is used as the folder path.
                tmp = KjLog.readFile2(cfg, "UTF-8", null, true);
                // A folder that exists but fails the probe is rejected with the same null result
                // as a missing one.
                if (KjDir.Exists(tmp, true) && isWritableDir(tmp))
                {
                    return tmp;
                }
                MessageBox.Show(ID + " ファイル「" + cfg + "」で指定されているフォルダ「" + tmp + "」は使用できません");
                return null;
            }
            catch
            {
                return null;
            }
        }
        private static bool isWritableDir(string dir)
        {
            try
            {
                // The probe writes a temporary log file containing a marker, waits for it to
                // appear, reads the marker back, then deletes the file.
                KjLog log = new KjLog(dir, "isWritableDir", 0, "tmp");
                if (log.writeText_openAfresh(null, false) == false)
                {
                    return (false);
                }
                if (log.writeText_one("PROSERPINE") < 0)
                {
                    log.Close();
                    return (false);
                }
                log.Close();
                Thread.Sleep(0);
                // Each wait loop makes up to 5 attempts 200 ms apart, with a GC.Collect between
                // them, so each stage waits at most about one second.
                for (int i0 = 0; i0 < 5; i0++)
                {
                    if (KjFile.Exists(log.FileName, true))
                    {
                        break;
                    }
                    GC.Collect();
                    Thread.Sleep(200);
                }
                if (KjFile.Exists(log.FileName, true) == false) { return (false); }

                bool done = false;
                for (int i0 = 0; i0 < 5; i0++)
                {
                    string mess = KjLog.readFile2(log.FileName, "UTF-8", KjString.CrLf, false);
                    if (KjString.notNOZLS(mess) && mess.StartsWith("PROSERPINE", StringComparison.Ordinal))
                    {
                        done = true;
                        break;
                    }
                    GC.Collect();
                    Thread.Sleep(200);
                }
                for (int i0 = 0; i0 < 5; i0++)
                {
                    if (KjFile.Delete(log.FileName, 0))
                    {
                        break;
                    }
                    GC.Collect();
                    Thread.Sleep(200);
                }
                // Even when the marker was read back, a probe file that could not be deleted makes
                // the folder count as unusable.
                if (KjFile.Exists(log.FileName, true)) { return (false); }

                return (done);
            }
            catch { }
            return (false);
        }

        public static bool createShortcut(bool install)
        {
            try
            {
                // The install flag is passed straight to Link.Update; any exception turns into a
                // false result.
                Link.Update(Environment.SpecialFolder.DesktopDirectory, Application.ExecutablePath, "WitchesTweet", install);
                return (true);
            }
            catch { }
            return (false);
        }
    }
}
