using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using twitteryGirls;
using Xunit;

namespace Suite.Tests.Twitter
{
    /// <summary>
    /// Jobs that reach the desktop or start the client: the folder items (stubs/explorer's
    /// EXPLORER.EXE), the help pages, a status URL pasted into the Write tab, the greetings box and
    /// the client-key refresh at start.
    /// </summary>
    [Collection("Twitter")]
    public class DesktopJobTests
    {
        readonly TwitterHost _h;
        public DesktopJobTests(TwitterHost h) { _h = h; }

        /// <summary>Runs click with stubs/explorer and a recording xdg-open first on PATH (as the README puts the stand-in there); what the opener was given.</summary>
        string Opened(Action click)
        {
            string dir = Path.Combine(Path.GetTempPath(), "twit_opener_" + Guid.NewGuid().ToString("N")), rec = Path.Combine(dir, "opened");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "xdg-open"), "#!/bin/sh\nprintf '%s' \"$1\" > " + rec + "\n");
            Process.Start("chmod", "+x " + Path.Combine(dir, "xdg-open")).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Suite.Tests.Misc.MiscRepo.Root(), "stubs", "explorer") + ":" + dir + ":" + path);
            try {
                _h.Ui(click);
                TwitterHost.WaitFor(() => File.Exists(rec), 20);
                return File.ReadAllText(rec);
            } finally { Environment.SetEnvironmentVariable("PATH", path); }
        }

        /// <summary>File → baseDir and the tab's open-folder item show their folders.</summary>
        [Fact]
        public void Folder_items_open_their_folders()
        {
            string twitDir = _h.Form.TwitDir.Replace('\\', '/');
            Assert.Equal(twitDir, Opened(() => _h.Field<ToolStripMenuItem>("baseDirToolStripMenuItem").PerformClick()));
            Assert.Equal(twitDir + "/Tab/Save", Opened(() => _h.Field<ToolStripMenuItem>("保存フォルダを開くOpenFolderToolStripMenuItem").PerformClick()));
        }

        /// <summary>Help → Toppage opens the shipped wt_top.html of the data folder's Help.</summary>
        [Fact]
        public void Help_toppage_opens_its_page()
        {
            string page = Opened(() => _h.Field<ToolStripMenuItem>("Menu_Help_Toppage_tsmi").PerformClick());
            Assert.EndsWith("/Help/wt_top.html", page);
            Assert.True(File.Exists(page), page);
        }

        /// <summary>Paste of a status URL puts the tweet's text under it in the Write tab.</summary>
        [Fact]
        public void Paste_of_a_status_url_shows_the_tweet()
        {
            var s = _h.Server.AddStatus("dave", "pasted " + Guid.NewGuid().ToString("N").Substring(0, 8));
            _h.Ui(() => { Clipboard.SetText("http://twitter.com/dave/status/" + s.Id); _h.Form.writeTab_msgTbox.Text = ""; });
            _h.Ui(() => {	// the button clicks while its Write tab is shown
                TabControl tabs = _h.Field<TabControl>("tabControl1");
                TabPage shown = tabs.SelectedTab;
                tabs.SelectedTab = _h.Field<TabPage>("tabPage2");
                _h.Field<Button>("writeTab_IdPasteButton").PerformClick();
                tabs.SelectedTab = shown;
            });
            TwitterHost.WaitFor(() => _h.Ui(() => _h.Form.writeTab_srcTbox.Text).Contains("> " + s.Text), 30);
        }

        /// <summary>The location box turned Off on the Write tab comes back through its On button.</summary>
        [Fact]
        public void Location_box_turned_off_comes_back_with_On()
        {
            string seen = _h.Ui(() => {
                TabControl tabs = _h.Field<TabControl>("tabControl1");
                TabPage shown = tabs.SelectedTab;
                tabs.SelectedTab = _h.Field<TabPage>("tabPage2");
                _h.Field<Button>("writeTab_GeoOffButton").PerformClick();
                Button on = _h.Field<Button>("writeTab_GeoOnButton");
                string r = on.Visible + " ";
                on.PerformClick();
                r += _h.Field<GroupBox>("writeTab_geoGroupBox").Visible;
                tabs.SelectedTab = shown;
                return r;
            });
            Assert.Equal("True True", seen);
        }

        /// <summary>The greetings box offers the greetings of its file, not the file's encoding line.</summary>
        [Fact]
        public void Greeting_is_put_in_the_write_box()
        {
            _h.Ui(() => { _h.Form.writeTab_msgTbox.Text = ""; _h.Field<ComboBox>("writeTab_grtTemplCombox").SelectedIndex = 1; });
            Assert.Equal("(｡◕‿◕｡) ", _h.Ui(() => _h.Form.writeTab_msgTbox.Text));
        }

        /// <summary>
        /// The client started (as the README starts it) on a folder with alice's account gets
        /// keys.example/tw_key.txt and, the keys being new, logs alice in again with them.
        /// </summary>
        [Fact]
        public void Start_refreshes_the_client_keys_and_logs_in_again()
        {
            AccountContainer ac = _h.Login("alice", "pw-alice");
            string home = Path.Combine(Path.GetTempPath(), "twit_keys_" + Guid.NewGuid().ToString("N")), acDir = Path.Combine(home, "twitteryGirls", "account");
            TwitterHost.MakeHome(home, _h.Server.Port);
            Directory.CreateDirectory(acDir);
            string file = Path.Combine(acDir, Path.GetFileName(ac.AccountFile.Replace('\\', '/'))), token, secret;
            File.Copy(ac.AccountFile.Replace('\\', '/'), file);
            Func<string> tokenNow = () => { try { new AccountContainer(_h.Form, file).oAuthToken_get(out token, out secret); return token; } catch { return null; } };
            string before = tokenNow(), keep = _h.Server.KeysApp;
            _h.Server.AddApp("refreshedKey", "refreshedSecret");
            _h.Server.KeysApp = "refreshedKey";
            Process p = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(twGirlsForm).Assembly.Location + "\" \"" + home + "\"") { UseShellExecute = false });
            try {
                TwitterHost.WaitFor(() => { string t = tokenNow(); return t != null && t != before; }, 90);
            } finally {
                _h.Server.KeysApp = keep;
                p.Kill();
            }
        }
    }
}
