using System;
using System.Linq;
using System.Reflection;
using KjFormMultiSelectNs;
using TorveNix;
using twitteryGirls;
using Xunit;

namespace Suite.Tests.Twitter
{
    /// <summary>A tab's own keyword filter, set from its dialog's end event, hides the matching tweets of that tab only.</summary>
    [Collection("Twitter")]
    public class TabFilterJobTests
    {
        readonly TwitterHost _h;
        public TabFilterJobTests(TwitterHost h) { _h = h; }

        [Fact]
        public void Tab_keyword_filter_hides_matching_tweets_and_is_saved()
        {
            AccountContainer ac = _h.Login("alice", "pw-alice");
            _h.Server.Follow("alice", "carol");
            string ng = "ngword" + Guid.NewGuid().ToString("N").Substring(0, 6);
            System.Collections.Hashtable old = _h.Form.TwTabManager.get_tabFilterText(1);
            StringUtil words = new StringUtil(null, 0);
            words.add(ng);
            MselectEndEventArgs ev = new MselectEndEventArgs(true, words, new StringUtil(null, 0)) { UserObject = 1 };
            typeof(ScreenNameFilter).GetMethod("timelineFilterKeywEv", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_h.Form.ScnFilter, new object[] { null, ev });
            try {
                var hidden = _h.Server.AddStatus("carol", "this has " + ng + " inside");
                var kept = _h.Server.AddStatus("carol", "clean " + Guid.NewGuid());
                Assert.True(twGirlsForm.timeEv.set_nextTick_sync(twGirlsForm.Cmd_Timeline + ac.ScreenName, KjTime.Now));
                TwitterHost.WaitFor(() => TabData.Texts(_h, TwTabMngr.str_Timeline).Contains(kept.Text), 40);
                Assert.DoesNotContain(hidden.Text, TabData.Texts(_h, TwTabMngr.str_Timeline));
                Assert.True(_h.Form.ScnFilter.load_tabFilterText(TwTabMngr.str_Timeline).ContainsKey(ng));
            } finally {
                _h.Form.TwTabManager.set_tabFilterText(1, old ?? new System.Collections.Hashtable());
            }
        }

        [Fact]
        public void Tab_screen_name_hide_dialog_keeps_the_tabs_move_rules()
        {
            System.Collections.Hashtable old = _h.Form.TwTabManager.get_tabFilterSnam(1);
            System.Collections.Hashtable info = new System.Collections.Hashtable();
            info["dave_moved"] = "Sub";
            info["erin_hidden"] = null;
            _h.Form.TwTabManager.set_tabFilterSnam(1, info);
            StringUtil names = new StringUtil(null, 0);
            names.add("@frank_hidden");
            MselectEndEventArgs ev = new MselectEndEventArgs(true, names, new StringUtil(null, 0)) { UserObject = 1 };
            try {
                typeof(ScreenNameFilter).GetMethod("timelineFilterScrnameEv", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_h.Form.ScnFilter, new object[] { null, ev });
                System.Collections.Hashtable now = _h.Form.TwTabManager.get_tabFilterSnam(1);
                Assert.Equal("Sub", now["dave_moved"]);
                Assert.True(now.ContainsKey("frank_hidden"));
                Assert.False(now.ContainsKey("erin_hidden"));
            } finally {
                _h.Form.TwTabManager.set_tabFilterSnam(1, old ?? new System.Collections.Hashtable());
            }
        }
    }
}
