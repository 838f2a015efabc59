using System;
using System.Linq;
using System.Reflection;
using TorveNix;
using twitteryGirls;
using Xunit;

namespace Suite.Tests.Twitter
{
    /// <summary>Watch (a user's tweets into a tab), follow/unfollow, and the rules they rest on.</summary>
    [Collection("Twitter")]
    public class WatchFollowJobTests
    {
        readonly TwitterHost _h;
        public WatchFollowJobTests(TwitterHost h) { _h = h; }

        [Fact]
        public void Watch_fetches_the_users_tweets_into_its_tab_and_lists_it_for_stopping()
        {
            _h.Login("alice", "pw-alice");
            var s = _h.Server.AddStatus("carol", "watched " + Guid.NewGuid());
            string r = _h.Form.add_watch("#watch: scr_name=\"carol\" tab=\"W_carol\" interval=600 mode=\"Tw/All\"", "alice");
            Assert.StartsWith(KjString.OK_PREFIX, r);
            string ev = twGirlsForm.Cmd_Watch + "alice☯carol";
            Assert.True(twGirlsForm.timeEv3.set_nextTick_sync(ev, KjTime.Now));
            TwitterHost.WaitFor(() => TabData.Texts(_h, "W_carol").Contains(s.Text), 40);

            MethodInfo neta = typeof(twWatch).GetMethod("stopWatchDialog_netaGet", BindingFlags.Instance | BindingFlags.NonPublic);
            object[] args = { "!carol", 0 };
            string[] items = (string[])neta.Invoke(new twWatch(_h.Form), args);
            Assert.Equal(ev, KjString.yinyangUnpack(items[1])[5]);
        }

        [Fact]
        public void Follow_and_unfollow_change_the_friendship_on_the_server()
        {
            AccountContainer ac = _h.Login("alice", "pw-alice");
            accountSettings aset = new accountSettings(_h.Form);
            Type t = typeof(accountSettings);
            object none = Enum.ToObject(t.GetNestedType("MsgMode", BindingFlags.NonPublic), 0);
            object[] args = { ac.get_oAuthTwitter(), ac, "bob", none, -1, -1 };
            string r = (string)t.GetMethod("friendships_create", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(aset, args);
            Assert.False(r.StartsWith(KjString.NG_PREFIX), r);
            long bob = _h.Server.FindUser("bob").Id;
            Assert.Contains(bob, _h.Server.FindUser("alice").Friends);

            object[] args2 = { ac, "bob", false, false, null };
            r = (string)t.GetMethod("unfollow", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(aset, args2);
            Assert.False(r.StartsWith(KjString.NG_PREFIX), r);
            Assert.DoesNotContain(bob, _h.Server.FindUser("alice").Friends);
        }

        [Fact]
        public void Follow_by_list_file_follows_every_listed_user()
        {
            var lister = _h.Server.AddUser("lister", "pw-lister");
            AccountContainer ac = _h.Login("lister", "pw-lister");
            long first = _h.Server.AddUser("lf_first", "").Id, second = _h.Server.AddUser("lf_second", "").Id;
            string f = System.IO.Path.Combine(_h.Home, "follow_list_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".txt");
            System.IO.File.WriteAllText(f, "lf_first\r\nlf_second\r\n");
            KjFormClassNs.InputEndEventArgs ev = new KjFormClassNs.InputEndEventArgs(true, f, "10", "No: 参照しない");
            ev.set_user_values0(0, ac.LongName);
            ev.set_user_values(new object[] { null, null });
            typeof(accountSettings).GetMethod("addFollowsByListfile_th", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(new accountSettings(_h.Form), new object[] { new object[] { ev } });
            Assert.Contains(first, lister.Friends);
            Assert.Contains(second, lister.Friends);
        }

        [Fact]
        public void Follow_NG_list_is_saved_per_account_and_read_back()
        {
            FollowNgUsers ng = new FollowNgUsers(_h.Form, "alice");
            ng.Add("Spammer1");
            ng.Add("spammer2");
            Assert.True(ng.Remove("SPAMMER2"));
            Assert.StartsWith(KjString.OK_PREFIX, ng.Save());
            FollowNgUsers again = new FollowNgUsers(_h.Form, "alice");
            Assert.True(again.Contains("spammer1"));
            Assert.False(again.Contains("spammer2"));
            Assert.False(new FollowNgUsers(_h.Form, "bob").Contains("spammer1"));
        }

        [Fact]
        public void NameTable_save_and_load_round_trip()
        {
            string dir = System.IO.Path.Combine(_h.Home, "names_" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(dir);
            NameTable nt = new NameTable(dir, null);
            nt.add("carol", "Carol C");
            nt.add("dave", "Dave D");
            nt.add("carol", "Carol Renamed");
            Assert.True(nt.save());
            NameTable back = new NameTable(dir, null);
            Assert.Equal("Carol Renamed", back.Name("carol"));
            Assert.Equal("Dave D", back.Name("dave"));
        }

        [Fact]
        public void Local_delete_by_screen_name_keeps_the_other_rows()
        {
            AccountContainer ac = _h.Login("alice", "pw-alice");
            _h.Server.Follow("alice", "carol");
            _h.Server.Follow("alice", "dave");
            var c = _h.Server.AddStatus("carol", "carol row " + Guid.NewGuid());
            var d = _h.Server.AddStatus("dave", "dave row " + Guid.NewGuid());
            Assert.True(twGirlsForm.timeEv.set_nextTick_sync(twGirlsForm.Cmd_Timeline + ac.ScreenName, KjTime.Now));
            TwitterHost.WaitFor(() => TabData.Texts(_h, TwTabMngr.str_Timeline).Contains(d.Text), 40);
            _h.Ui(() => _h.Form.twDataSet.deleteTweets_byScreenName(1, "carol", null));
            var left = TabData.Texts(_h, TwTabMngr.str_Timeline);
            Assert.DoesNotContain(c.Text, left);
            Assert.Contains(d.Text, left);
        }
        [Fact]
        public void Block_and_report_spam_from_the_users_accounts()
        {
            _h.Login("alice", "pw-alice");
            _h.Server.AddUser("spammer", "");
            StringUtil responses;
            string r = new twReportSpam(_h.Form).reportSpamWrapper_cft(false, "alice", "spammer", out responses);
            Assert.StartsWith(KjString.OK_PREFIX, r);
            Assert.StartsWith(KjString.OK_PREFIX + "@alice:", responses.getTop(true));
            Assert.Contains(_h.Server.FindUser("spammer").Id, _h.Server.FindUser("alice").Blocks);
            r = new twReportSpam(_h.Form).reportSpamWrapper_cft(true, "alice", "nobody_here", out responses);
            Assert.StartsWith(KjString.NG_PREFIX, r);
        }
        [Fact]
        public void Shorten_button_fills_both_short_urls()
        {
            string url = "http://example.org/a/long/path?x=" + Guid.NewGuid().ToString("N");
            _h.Ui(() => {
                _h.Field<System.Windows.Forms.TextBox>("grBoxUrls_origUrlTbox").Text = url;
                _h.Call("grBoxUrls_srtnUrlButton_clicked", null, EventArgs.Empty);
            });
            TwitterHost.WaitFor(() => _h.Ui(() => _h.Field<System.Windows.Forms.TextBox>("grBoxUrls_googlTbox").Text).StartsWith("http://goo.gl/")
                && _h.Ui(() => _h.Field<System.Windows.Forms.TextBox>("grBoxUrls_bitlyTbox").Text).StartsWith("http://bit.ly/"), 30);
        }

        [Fact]
        public void App_suspension_check_reports_each_account()
        {
            AccountContainer ac = _h.Login("alice", "pw-alice");
            string dir = System.IO.Path.Combine(_h.Home, "appcheck");
            System.IO.Directory.CreateDirectory(dir);
            new twAppSusCheck(_h.Form).suspendedAppCheckDialog(dir);
            string f = System.IO.Path.Combine(dir, "suspendedAppCheck.txt");
            TwitterHost.WaitFor(() => System.IO.File.Exists(f) && System.IO.File.ReadAllText(f).Contains(ac.LongName + "\tOK"), 30);
        }
        [Fact]
        public void Followers_list_is_read_across_cursor_pages()
        {
            AccountContainer ac = _h.Login("alice", "pw-alice");
            for (int i = 0; i < 150; i++) _h.Server.Follow("fan" + i, "alice");
            twUsersShow us = null;
            System.Collections.Hashtable ht;
            string r = new accountSettings(_h.Form).get_followInfo(ac.LongName, "alice", false, ref us, 0, out ht, false, -1);
            Assert.False(r.StartsWith(KjString.NG_PREFIX), r);
            Assert.True(ht.Count >= 150, "followers read: " + ht.Count);
        }

        [Fact]
        public void Reply_is_posted_in_reply_to_the_chosen_status()
        {
            AccountContainer ac = _h.Login("alice", "pw-alice");
            var s = _h.Server.AddStatus("carol", "question " + Guid.NewGuid());
            string text = "@carol answer " + Guid.NewGuid().ToString("N").Substring(0, 8);
            _h.Ui(() => {
                _h.Field<System.Windows.Forms.ComboBox>("writeTab_accountCbox").Text = ac.LongName;
                _h.Field<System.Windows.Forms.ComboBox>("writeTab_postmodeCbox").Text = "Tweet";
                _h.Field<System.Windows.Forms.TextBox>("writeTab_msgTbox").Text = text;
                _h.Field<System.Windows.Forms.TextBox>("writeTab_replyIdTbox").Text = s.Id.ToString();
                _h.Call("button1_Click", null, EventArgs.Empty);
            });
            TwitterHost.WaitFor(() => _h.Server.Statuses.ToArray().Any(x => x.Text == text && x.ReplyTo == s.Id), 30);
        }
        /// <summary>Needs the loopback vsftpd of .ci/run (127.0.0.1:11021, ftptest, home /tmp/suite_ftp).</summary>
        [Fact]
        public void Ftp_upload_puts_the_picture_and_its_page_on_the_server()
        {
            AccountContainer ac = _h.Login("alice", "pw-alice");
            ac.ftpServer = "127.0.0.1:11021";
            ac.ftpUser = "ftptest";
            ac.ftpPassw = "ftppass";
            ac.ftpWebPath = "127.0.0.1/~ftptest";
            ac.ftpRmtDir = "(XPWD)";
            string img = System.IO.Path.Combine(_h.Home, "pic_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".jpg");
            using (var bmp = new System.Drawing.Bitmap(8, 8)) bmp.Save(img, System.Drawing.Imaging.ImageFormat.Jpeg);
            // the account-settings "FTP Key" option makes the page templates first
            new ftpUpload_geo(_h.Form, ac, null, null).createTemplate(ftpUpload.get_webServerId(ac.ftpServer));
            string r = new ftpUpload_geo(_h.Form, ac, img, "a picture").upload(true);
            Assert.StartsWith("http://127.0.0.1/~ftptest/", r);
            Assert.True(System.IO.File.Exists("/tmp/suite_ftp/" + r.Substring(r.LastIndexOf('/') + 1)), r);
        }
        [Fact]
        public void List_collection_reads_the_members_tweets_into_its_tab()
        {
            AccountContainer ac = _h.Login("alice", "pw-alice");
            _h.Server.AddList("alice", "friends", "carol");
            var s = _h.Server.AddStatus("carol", "list member says " + Guid.NewGuid());
            var other = _h.Server.AddStatus("bob", "not a member " + Guid.NewGuid());
            string ev = twGirlsForm.Cmd_uList + KjString.yinyangPack(new[] { "alice/friends", ac.LongName });
            _h.Form.targetTab_reg(ev, "L_friends");
            twGirlsForm.timeEv.regEvent_sync(ev, 0, 600);
            TwitterHost.WaitFor(() => TabData.Texts(_h, "L_friends").Contains(s.Text), 40);
            Assert.DoesNotContain(other.Text, TabData.Texts(_h, "L_friends"));
        }
    }
}
