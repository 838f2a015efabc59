using System;
using System.Linq;
using System.Windows.Forms;
using TorveNix;
using twitteryGirls;
using Xunit;

namespace Suite.Tests.Twitter
{
    /// <summary>Fetching (#TL polling with since_id), posting, retweet/favourite/delete, search.</summary>
    [Collection("Twitter")]
    public class TimelineJobTests
    {
        readonly TwitterHost _h;
        public TimelineJobTests(TwitterHost h) { _h = h; }

        void Poll(string eventKey, TimeEvent te)
        {
            Assert.True(te.set_nextTick_sync(eventKey, KjTime.Now), "no event " + eventKey);
        }

        [Fact]
        public void Timeline_poll_binds_new_statuses_and_keeps_since_id()
        {
            AccountContainer ac = _h.Login("alice", "pw-alice");
            _h.Server.Follow("alice", "carol");
            var s1 = _h.Server.AddStatus("carol", "tl first " + Guid.NewGuid());
            Poll(twGirlsForm.Cmd_Timeline + ac.ScreenName, twGirlsForm.timeEv);
            TwitterHost.WaitFor(() => TabData.Texts(_h, TwTabMngr.str_Timeline).Contains(s1.Text), 40);
            TwitterHost.WaitFor(() => ac.LatestId("") >= s1.Id, 10);

            var s2 = _h.Server.AddStatus("carol", "tl second " + Guid.NewGuid());
            Poll(twGirlsForm.Cmd_Timeline + ac.ScreenName, twGirlsForm.timeEv);
            TwitterHost.WaitFor(() => TabData.Texts(_h, TwTabMngr.str_Timeline).Contains(s2.Text), 40);
            Assert.Equal(s2.Id, ac.LatestId(""));
            Assert.Single(TabData.Texts(_h, TwTabMngr.str_Timeline).Where(t => t == s1.Text));
        }

        [Fact]
        public void Send_button_posts_a_tweet_and_a_DM()
        {
            AccountContainer ac = _h.Login("alice", "pw-alice");
            string text = "posted " + Guid.NewGuid().ToString("N").Substring(0, 8);
            _h.Ui(() => {
                _h.Field<System.Windows.Forms.ComboBox>("writeTab_accountCbox").Text = ac.LongName;
                _h.Field<System.Windows.Forms.ComboBox>("writeTab_postmodeCbox").Text = "Tweet";
                _h.Field<System.Windows.Forms.TextBox>("writeTab_msgTbox").Text = text;
                _h.Call("button1_Click", null, EventArgs.Empty);
            });
            TwitterHost.WaitFor(() => _h.Server.Statuses.ToArray().Any(s => s.Text == text && s.UserId == _h.Server.FindUser("alice").Id), 30);

            _h.Server.Follow("bob", "alice");
            string dm = "dm " + Guid.NewGuid().ToString("N").Substring(0, 8);
            _h.Ui(() => {
                _h.Field<System.Windows.Forms.ComboBox>("writeTab_postmodeCbox").Text = "DM";
                _h.Field<System.Windows.Forms.TextBox>("writeTab_msgTbox").Text = "@bob " + dm;
                _h.Call("button1_Click", null, EventArgs.Empty);
            });
            TwitterHost.WaitFor(() => _h.Server.Dms.ToArray().Any(d => d.Text == dm && d.Recipient == _h.Server.FindUser("bob").Id), 30);
            _h.Ui(() => _h.Field<System.Windows.Forms.ComboBox>("writeTab_postmodeCbox").Text = "Tweet");
        }

        [Fact]
        public void Send_button_posts_the_location_box_while_it_is_on()
        {
            AccountContainer ac = _h.Login("alice", "pw-alice");
            string text = "here " + Guid.NewGuid().ToString("N").Substring(0, 8);
            _h.Ui(() => {
                TabControl tabs = _h.Field<TabControl>("tabControl1");
                tabs.SelectedTab = _h.Field<TabPage>("tabPage2");
                _h.Field<Button>("writeTab_GeoOnButton").PerformClick();
                _h.Field<ComboBox>("writeTab_geoBoxCombox").Text = "35.68091150,139.76600000 (Tokyo)";
                _h.Field<ComboBox>("writeTab_accountCbox").Text = ac.LongName;
                _h.Field<ComboBox>("writeTab_postmodeCbox").Text = "Tweet";
                _h.Field<TextBox>("writeTab_msgTbox").Text = text;
                _h.Field<Button>("button1").PerformClick();
            });
            TwitterHost.WaitFor(() => _h.Server.Statuses.ToArray().Any(s => s.Text == text && s.Lat == "35.68091150" && s.Long == "139.76600000"), 30);
            _h.Ui(() => _h.Field<ComboBox>("writeTab_geoBoxCombox").Text = "");
        }

        [Fact]
        public void AutoQuote_keys_edit_the_settings_and_post_the_quote()
        {
            AccountContainer ac = _h.Login("alice", "pw-alice");
            _h.Server.Follow("alice", "carol");
            var s = _h.Server.AddStatus("carol", "quotable " + Guid.NewGuid());
            Poll(twGirlsForm.Cmd_Timeline + ac.ScreenName, twGirlsForm.timeEv);
            TwitterHost.WaitFor(() => TabData.Texts(_h, TwTabMngr.str_Timeline).Contains(s.Text), 40);
            int pageId = _h.Form.TwTabManager.get_pageId(TwTabMngr.str_Timeline);
            DataGridView g = _h.Form.TwTabManager.get_dGridview(pageId);
            TwitterHost.WaitFor(() => {     // carol's tweet selected in the shown timeline: the quote's source
                _h.Ui(() => {
                    TabControl tabs = _h.Field<TabControl>("tabControl1");
                    tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().First(p => p.Contains(g));
                    DataGridViewRow row = g.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => (r.Cells["clm_text"].Value as string) == s.Text);
                    if (row != null) g.CurrentCell = row.Cells["clm_text"];
                });
                return (_h.Form.TwTabManager.get_TwInfoSelected(pageId) ?? new string[5])[4] == s.Text;
            }, 20);
            string file = ((string)_h.Call("autoQuote_getFilename", TwTabMngr.str_Timeline, 6)).Replace('\\', '/');
            if (System.IO.File.Exists(file)) System.IO.File.Delete(file);
            // a key down (WM_KEYDOWN) as the window's key handling gets it
            Func<Keys, bool> press = k => _h.Ui(() => (bool)_h.Call("ProcessCmdKey", Message.Create(_h.Form.Handle, 0x100, (IntPtr)(int)(k & Keys.KeyCode), IntPtr.Zero), k));
            Assert.True(press(Keys.Shift | Keys.F6));     // the first edit writes the tab's F6 settings file
            Assert.Contains("my_scrname: ", System.IO.File.ReadAllText(file));
            System.IO.File.WriteAllText(file, "UTF-8\r\nmy_scrname: alice\r\ncomment: \"so true\"\r\n");     // as the user edits it
            Assert.True(press(Keys.F6));
            TwitterHost.WaitFor(() => _h.Server.Statuses.ToArray().Any(x => x.Text == "so true QT @carol: " + s.Text && x.UserId == _h.Server.FindUser("alice").Id), 30);
        }

        [Fact]
        public void Retweet_favourite_and_delete_reach_the_server()
        {
            AccountContainer ac = _h.Login("alice", "pw-alice");
            var s = _h.Server.AddStatus("carol", "worth sharing " + Guid.NewGuid());
            string[] twInfo = { "carol", s.Id.ToString(), s.Text, "carol" };
            string r = _h.Form.status_retweet_cft(1 | 2, ac, twInfo, 0, true);
            Assert.False(r != null && r.StartsWith(KjString.NG_PREFIX), r);
            var alice = _h.Server.FindUser("alice");
            Assert.Contains(_h.Server.Statuses.ToArray(), x => x.RetweetOf == s.Id && x.UserId == alice.Id);
            Assert.Contains(s.Id, alice.Favs);

            var mine = _h.Server.AddStatus("alice", "to be deleted " + Guid.NewGuid());
            new twDeleteTweet(_h.Form).delete_cft(0, mine.Id.ToString(), ac.LongName, "alice", false);
            Assert.DoesNotContain(_h.Server.Statuses.ToArray(), x => x.Id == mine.Id);
        }

        [Fact]
        public void Search_job_fills_its_tab_from_search_atom()
        {
            _h.Login("alice", "pw-alice");
            string word = "kumquat" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var s = _h.Server.AddStatus("carol", "I like " + word + " a lot");
            _h.Server.AddStatus("carol", "nothing to see");
            string r = (string)_h.Call("add_search", "#search: key=\"" + word + "\" tab=\"S_" + word + "\" interval=600");
            Assert.StartsWith(KjString.OK_PREFIX, r);
            TwitterHost.WaitFor(() => TabData.Texts(_h, "S_" + word).Any(t => t.Contains(word)), 40);
            Assert.Single(TabData.Texts(_h, "S_" + word));
        }
        [Fact]
        public void Common_screen_name_filter_hides_or_moves_rows()
        {
            AccountContainer ac = _h.Login("alice", "pw-alice");
            _h.Server.Follow("alice", "dave");
            _h.Server.Follow("alice", "erin");
            var hidden = _h.Server.AddStatus("dave", "hidden " + Guid.NewGuid());
            var moved = _h.Server.AddStatus("erin", "moved " + Guid.NewGuid());
            var kept = _h.Server.AddStatus("carol", "kept " + Guid.NewGuid());
            System.Collections.Hashtable old = _h.Form.CommonSnamFilter;
            _h.Form.CommonSnamFilter_replace(new System.Collections.Hashtable { { "dave", null }, { "erin", "Moved_erin" } });
            try {
                Poll(twGirlsForm.Cmd_Timeline + ac.ScreenName, twGirlsForm.timeEv);
                TwitterHost.WaitFor(() => TabData.Texts(_h, TwTabMngr.str_Timeline).Contains(kept.Text), 40);
                TwitterHost.WaitFor(() => TabData.Texts(_h, "Moved_erin").Contains(moved.Text), 10);
                Assert.DoesNotContain(hidden.Text, TabData.Texts(_h, TwTabMngr.str_Timeline));
                Assert.DoesNotContain(moved.Text, TabData.Texts(_h, TwTabMngr.str_Timeline));
            } finally {
                _h.Form.CommonSnamFilter_replace(old);
            }
        }
        [Fact]
        public void Mentions_and_DMs_are_fetched_with_their_own_since_ids()
        {
            AccountContainer ac = _h.Login("alice", "pw-alice");
            var m = _h.Server.AddStatus("carol", "@alice ping " + Guid.NewGuid());
            Poll(twGirlsForm.Cmd_Timeline + ac.ScreenName, twGirlsForm.timeEv);
            TwitterHost.WaitFor(() => ac.LatestId(AccountContainer.LatestIdKey_MENTIONS) == m.Id, 40);

            var d = _h.Server.AddDm("bob", "alice", "secret " + Guid.NewGuid());
            Poll(twGirlsForm.Cmd_DM + ac.ScreenName, twGirlsForm.timeEv);
            TwitterHost.WaitFor(() => TabData.Texts(_h, "DM").Contains(d.Text), 40);
            TwitterHost.WaitFor(() => ac.LatestId(AccountContainer.LatestIdKey_DM) == d.Id, 10);
        }

        [Fact]
        public void Exit_saves_tab_cache_latest_ids_and_window_geometry()
        {
            AccountContainer ac = _h.Login("alice", "pw-alice");
            _h.Server.Follow("alice", "carol");
            var s = _h.Server.AddStatus("carol", "cached " + Guid.NewGuid());
            Poll(twGirlsForm.Cmd_Timeline + ac.ScreenName, twGirlsForm.timeEv);
            TwitterHost.WaitFor(() => TabData.Texts(_h, TwTabMngr.str_Timeline).Contains(s.Text), 40);
            _h.Ui(() => _h.Call("twGirlsForm_FormClosing", _h.Form, new System.Windows.Forms.FormClosingEventArgs(System.Windows.Forms.CloseReason.UserClosing, false)));

            string cache = _h.Form.twDataSet.fname_tabCache(TwTabMngr.str_Timeline).Replace('\\', '/');
            Assert.Contains(s.Text, System.IO.File.ReadAllText(cache));
            AccountContainer reread = new AccountContainer(_h.Form, ac.AccountFile);
            Assert.Equal(ac.LatestId(""), reread.LatestId(""));
            Assert.Equal(_h.Ui(() => _h.Form.Width), _h.Form.Env.Reg.get_asInt("mainForm.width", -1));
        }
        [Fact]
        public void AutoPost_bot_posts_the_source_lines_in_turn()
        {
            AccountContainer ac = _h.Login("alice", "pw-alice");
            string mid = "bot" + Guid.NewGuid().ToString("N").Substring(0, 6);
            string dir = System.IO.Path.Combine(_h.Form.AccountDir.Replace('\\', '/'), "PostBot");
            System.IO.Directory.CreateDirectory(dir);
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, mid + ".src.txt"), "UTF-8\r\n1: " + mid + " first\r\n2: " + mid + " second\r\n");
            string ev = twGirlsForm.Cmd_PostBot + KjString.yinyangPack(new[] { ac.ScreenName, mid });
            twGirlsForm.timeEv.regEvent_sync(ev, 0, 3600);
            TwitterHost.WaitFor(() => _h.Server.Statuses.ToArray().Any(x => x.Text == mid + " first"), 40);
            Poll(ev, twGirlsForm.timeEv);
            TwitterHost.WaitFor(() => _h.Server.Statuses.ToArray().Any(x => x.Text == mid + " second"), 40);
        }
        [Fact]
        public void AutoPost_bot_with_one_source_line_posts_no_error_text()
        {
            AccountContainer ac = _h.Login("alice", "pw-alice");
            string mid = "bot" + Guid.NewGuid().ToString("N").Substring(0, 6);
            string dir = System.IO.Path.Combine(_h.Form.AccountDir.Replace('\\', '/'), "PostBot");
            System.IO.Directory.CreateDirectory(dir);
            System.IO.File.WriteAllText(System.IO.Path.Combine(dir, mid + ".src.txt"), "UTF-8\r\n1: " + mid + " only\r\n");
            string ev = twGirlsForm.Cmd_PostBot + KjString.yinyangPack(new[] { ac.ScreenName, mid });
            _h.Call("read_th_postBot", ev);
            long alice = _h.Server.FindUser("alice").Id;
            long last = _h.Server.Statuses.ToArray().Single(x => x.Text == mid + " only").Id;
            _h.Call("read_th_postBot", ev);     // the line after the only one: nothing to post
            Assert.DoesNotContain(_h.Server.Statuses.ToArray(), x => x.UserId == alice && x.Id > last && x.Text.Contains("No Contents"));
        }
        [Fact]
        public void Merge_joins_accounts_of_known_ids_and_adds_new_rows_once()
        {
            AccountContainer ac = _h.Login("alice", "pw-alice");
            _h.Server.Follow("alice", "carol");
            var s = _h.Server.AddStatus("carol", "to merge " + Guid.NewGuid());
            Poll(twGirlsForm.Cmd_Timeline + ac.ScreenName, twGirlsForm.timeEv);
            TwitterHost.WaitFor(() => TabData.Texts(_h, TwTabMngr.str_Timeline).Contains(s.Text), 40);
            System.Data.DataSet tl = _h.Form.TwTabManager.get_TwDataSet(1), part;
            lock (_h.Form.TwTabManager.getLocker(1)) {
                part = tl.Clone();
                System.Data.DataRow known = tl.Tables[0].Rows.Cast<System.Data.DataRow>().First(r => (string)r["id"] == s.Id.ToString());
                part.Tables[0].ImportRow(known);
                System.Data.DataRow fresh = part.Tables[0].NewRow();
                fresh.ItemArray = known.ItemArray;
                fresh["Num"] = 999999;
                part.Tables[0].Rows.Add(fresh);
            }
            part.Tables[0].Rows[0]["account"] = "other";
            part.Tables[0].Rows[1]["id"] = "987654321";
            part.Tables[0].Rows[1]["text"] = "merged new " + s.Id;
            Assert.StartsWith(KjString.OK_PREFIX, _h.Form.twDataSet.merge_dataSet(1, part));
            Assert.StartsWith(KjString.OK_PREFIX, _h.Form.twDataSet.merge_dataSet(1, part));
            Assert.Single(TabData.Texts(_h, TwTabMngr.str_Timeline).Where(t => t == "merged new " + s.Id));
            string acc = _h.Form.twDataSet.searchString_by_writeId(1, s.Id.ToString(), "account");
            Assert.Contains("other", acc);
            Assert.Contains(ac.ScreenName, acc);
        }
    }
}
