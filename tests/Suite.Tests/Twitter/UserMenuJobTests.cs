using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using KjFormClassNs;
using twitteryGirls;
using Xunit;

namespace Suite.Tests.Twitter
{
    /// <summary>The User menu's dialogs.</summary>
    [Collection("Twitter")]
    public class UserMenuJobTests
    {
        readonly TwitterHost _h;
        public UserMenuJobTests(TwitterHost h) { _h = h; }

        internal static KjInputForm WaitInputForm(TwitterHost h, Func<KjInputForm, bool> which)
        {
            KjInputForm f = null;
            TwitterHost.WaitFor(() => (f = h.Ui(() => Application.OpenForms.OfType<KjInputForm>().FirstOrDefault(x => x.Visible && which(x)))) != null, 30);
            return f;
        }
        internal static ComboBox Row(KjInputForm f, int i)
        {
            return ((ComboBox[])typeof(KjInputForm).GetField("combos", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f))[i];
        }
        internal static void Ok(KjInputForm f)
        {
            ((Button)typeof(KjInputForm).GetField("buttonOK", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f)).PerformClick();
        }

        [Fact]
        public void Show_followings_lists_whom_the_user_follows()
        {
            _h.Login("alice", "pw-alice");
            string fing = "fing" + Guid.NewGuid().ToString("N").Substring(0, 6);
            _h.Server.AddUser(fing, "");
            _h.Server.Follow(fing, "carol");
            _h.Ui(() => _h.Field<ToolStripMenuItem>("Menu_User_showFollowings_tsmi").PerformClick());
            KjInputForm f = WaitInputForm(_h, x => x.Text == "Show Followers or Followings");
            _h.Ui(() => {
                Assert.StartsWith("Show followings:", Row(f, 2).Text);
                Row(f, 3).Text = "@" + fing;
                Ok(f);
            });
            KjSelectForm list = null;
            TwitterHost.WaitFor(() => (list = _h.Ui(() => Application.OpenForms.OfType<KjSelectForm>().FirstOrDefault(x => x.Visible && x.Text.Contains("@" + fing)))) != null, 30);
            _h.Ui(() => list.Close());
        }

        [Fact]
        public void Screen_name_list_report_and_its_BC_mode_read_the_users_pages()
        {
            AccountContainer ac = _h.Login("alice", "pw-alice");
            string scr = "rp" + Guid.NewGuid().ToString("N").Substring(0, 6), bio = "bio of " + scr;
            var u = _h.Server.AddUser(scr, "");
            u.Name = "Rep " + scr;
            u.Description = bio;
            _h.Server.Follow(scr, "carol");
            var last = _h.Server.AddStatus(scr, "latest of " + scr);
            string src = System.IO.Path.Combine(_h.Home, scr + ".txt");
            System.IO.File.WriteAllText(src, "# list\r\n@" + scr + "\r\n");

            _h.Ui(() => _h.Field<ToolStripMenuItem>("Menu_User_showByScrnameList_tsmi").PerformClick());
            KjInputForm f = WaitInputForm(_h, x => x.Text == "Show Profiles by ScreenName List");
            _h.Ui(() => { Row(f, 1).Text = src; Row(f, 3).SelectedIndex = 1; Ok(f); });     // the desktop
            string rep = System.IO.Path.Combine(global::TorveNix.KjDir.DesktopDirectory, scr + ".UserReport.txt");
            TwitterHost.WaitFor(() => System.IO.File.Exists(rep) && System.IO.File.ReadAllText(rep).Contains("Bio:" + bio), 40);
            Assert.Contains("following:1      Name:Rep " + scr, System.IO.File.ReadAllText(rep));

            // BC (offered in debug mode): a web login, then the user's latest status id from the page, into the debug log
            twGirlsForm.DebugNow = true;
            try {
                _h.Ui(() => _h.Field<ToolStripMenuItem>("Menu_User_showDescription_tsmi").PerformClick());
                KjInputForm d = WaitInputForm(_h, x => x.Text == "Show User Profile");
                _h.Ui(() => { Row(d, 1).Text = "@" + scr; Row(d, 2).SelectedIndex = Row(d, 2).Items.Count - 1; Row(d, 3).Text = ac.LongName; Ok(d); });
                TwitterHost.WaitFor(() => System.IO.Directory.GetFiles(_h.Home, "twitteryGirls*.log").Any(l => ReadShared(l).Contains("[get_latestTweetOnWebpage][" + ac.LongName + "] id=" + last.Id)), 40);
            } finally { twGirlsForm.DebugNow = false; }
        }

        /// <summary>The log file, which the program holds open without sharing (read by another process).</summary>
        static string ReadShared(string path)
        {
            var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cat", "\"" + path + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            string text = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return text;
        }
    }
}
