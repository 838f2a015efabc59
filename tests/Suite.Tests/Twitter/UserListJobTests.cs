using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using KjFormClassNs;
using twitteryGirls;
using Xunit;

namespace Suite.Tests.Twitter
{
    /// <summary>The uList menu on a list the account subscribes to: show (periodic collection into a tab), stop, Unsubscribe.</summary>
    [Collection("Twitter")]
    public class UserListJobTests
    {
        readonly TwitterHost _h;
        public UserListJobTests(TwitterHost h) { _h = h; }

        /// <summary>Clicks the uList menu item and picks the row holding key in the list it opens.</summary>
        void Choose(string menuItem, string title, string key)
        {
            _h.Form.BeginInvoke(new Action(() => _h.Field<ToolStripMenuItem>(menuItem).PerformClick()));   // stop's list is modal
            KjSelectForm f = null;
            TwitterHost.WaitFor(() => (f = _h.Ui(() => Application.OpenForms.OfType<KjSelectForm>().FirstOrDefault(x => x.Visible && x.Text.StartsWith(title, StringComparison.Ordinal)))) != null, 30);
            _h.Ui(() => {
                ListBox lb = (ListBox)typeof(KjSelectForm).GetField("listBox1", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f);
                lb.SelectedIndex = lb.Items.Cast<object>().ToList().FindIndex(o => o.ToString().Contains(key));
                ((Button)typeof(KjSelectForm).GetField("buttonOK", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f)).PerformClick();
            });
        }

        [Fact]
        public void Shown_list_is_collected_into_its_tab_stopped_and_unsubscribed()
        {
            AccountContainer ac = _h.Login("alice", "pw-alice");
            string slug = "ul" + Guid.NewGuid().ToString("N").Substring(0, 6), tab = "UL_" + slug;
            var list = _h.Server.AddList("carol", slug, "carol");
            list.Subscribers.Add(_h.Server.FindUser("alice").Id);
            var s = _h.Server.AddStatus("carol", "in the list " + Guid.NewGuid());
            Hashtable cache = (Hashtable)typeof(twUserLists).GetField("uLists", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_h.Field<twUserLists>("uList"));
            Assert.True(twGirlsForm.timeEv.set_nextTick_sync(twGirlsForm.Cmd_uListInit + ac.ScreenName, global::TorveNix.KjTime.Now));
            TwitterHost.WaitFor(() => { lock (cache.SyncRoot) return cache.Keys.Cast<string>().Any(k => k.EndsWith("/" + slug)); }, 30);

            Choose("showToolStripMenuItem", "Show:", slug);
            KjInputForm f = UserMenuJobTests.WaitInputForm(_h, x => x.Text.StartsWith("Show List:", StringComparison.Ordinal));
            _h.Ui(() => { UserMenuJobTests.Row(f, 2).Text = tab; UserMenuJobTests.Ok(f); });
            TwitterHost.WaitFor(() => TabData.Texts(_h, tab).Contains(s.Text), 40);

            Choose("stop定期収集の停止ToolStripMenuItem", "定期収集を停止", slug);
            global::TorveNix.LongUtil uti = null;
            TwitterHost.WaitFor(() => !(twGirlsForm.timeEv.getInfo_Events_sync(ref uti)?.asStringArray ?? new string[0]).Any(k => k.StartsWith(twGirlsForm.Cmd_uList, StringComparison.Ordinal) && k.Contains(slug)), 30);

            Choose("解除UnsubscribeToolStripMenuItem", "Unsubscribe:", slug);
            KjInputForm u = UserMenuJobTests.WaitInputForm(_h, x => x.Text.StartsWith("Unsubscribe:", StringComparison.Ordinal));
            _h.Ui(() => UserMenuJobTests.Ok(u));
            TwitterHost.WaitFor(() => !list.Subscribers.Contains(_h.Server.FindUser("alice").Id), 30);
        }
    }
}
