using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using KjFormClassNs;
using twitteryGirls;
using Xunit;

namespace Suite.Tests.Twitter
{
    /// <summary>The pictures of a selected tweet: the user's icon, the picture preview and the full-size profile picture.</summary>
    [Collection("Twitter")]
    public class PictureJobTests
    {
        readonly TwitterHost _h;
        public PictureJobTests(TwitterHost h) { _h = h; }

        /// <summary>carol's tweet with a yfrog picture, polled into alice's timeline (or fetched into a search tab of its word) and selected in its grid.</summary>
        int SelectPictureTweet(bool search = false)
        {
            AccountContainer ac = _h.Login("alice", "pw-alice");
            _h.Server.Follow("alice", "carol");
            string img = Path.Combine(_h.Home, "pv_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".jpg");
            using (var bmp = new System.Drawing.Bitmap(8, 8)) bmp.Save(img, System.Drawing.Imaging.ImageFormat.Jpeg);
            string url = (string)_h.Call("mediaUpload_yfrog_cft", ac.LongName, img);
            string word = "quince" + Guid.NewGuid().ToString("N").Substring(0, 6), tab = search ? "S_" + word : TwTabMngr.str_Timeline;
            _h.Server.AddStatus("carol", "no pic " + word);
            var s = _h.Server.AddStatus("carol", "pic " + word + " " + url.Substring(3));
            if (search) Assert.StartsWith(global::TorveNix.KjString.OK_PREFIX, (string)_h.Call("add_search", "#search: key=\"" + word + "\" tab=\"" + tab + "\" interval=3600"));
            else Assert.True(twGirlsForm.timeEv.set_nextTick_sync(twGirlsForm.Cmd_Timeline + ac.ScreenName, global::TorveNix.KjTime.Now));
            TwitterHost.WaitFor(() => TabData.Texts(_h, tab).Contains(s.Text), 40);
            int pageId = _h.Form.TwTabManager.get_pageId(tab);
            DataGridView g = _h.Form.TwTabManager.get_dGridview(pageId);
            DataGridViewRow row = null;
            TwitterHost.WaitFor(() => _h.Ui(() => {
                TabControl tabs = _h.Field<TabControl>("tabControl1");
                tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().First(p => p.Contains(g));     // the preview is drawn for the shown tab
                row = g.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => (r.Cells["clm_text"].Value as string) == s.Text);
                DataGridViewRow other = g.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => r != row);
                if (other != null) g.CurrentCell = other.Cells["clm_text"];    // the tweet is chosen there coming from another one
                return row != null;
            }), 20);
            System.Threading.Thread.Sleep(500);    // the preview takes the last tweet chosen in each of its 50 ms polls
            _h.Ui(() => g.CurrentCell = row.Cells["clm_text"]);
            return pageId;
        }

        [Fact]
        public void Selecting_a_tweet_shows_the_users_icon_and_the_picture_preview()
        {
            int pageId = SelectPictureTweet();
            PictureBox icon = _h.Form.TwTabManager.get_iconPicbox(pageId), preview = _h.Field<PictureBox>("pictureBox2");
            TwitterHost.WaitFor(() => _h.Ui(() => icon.Visible && icon.Image != null && preview.Visible && preview.Image != null), 30);
        }

        /// <summary>The one preview box shows the picture of a tweet chosen on any timeline tab, here a search tab.</summary>
        [Fact]
        public void Picture_preview_shows_on_a_search_tab()
        {
            SelectPictureTweet(true);
            PictureBox preview = _h.Field<PictureBox>("pictureBox2");
            TwitterHost.WaitFor(() => _h.Ui(() => preview.Visible && preview.Image != null), 30);
        }

        [Fact]
        public void Clicking_the_icon_opens_the_full_size_profile_picture_in_the_viewer()
        {
            int pageId = SelectPictureTweet();
            PictureBox icon = _h.Form.TwTabManager.get_iconPicbox(pageId);
            _h.Ui(() => _h.Form.pictureBox1_Click(icon, EventArgs.Empty));
            KjImageView v = null;
            TwitterHost.WaitFor(() => (v = _h.Ui(() => Application.OpenForms.OfType<KjImageView>().FirstOrDefault(x => x.Visible))) != null, 30);
            _h.Ui(() => v.Close());
        }
    }
}
