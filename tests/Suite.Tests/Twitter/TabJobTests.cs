using System;
using System.Linq;
using TorveNix;
using KjFormClassNs;
using Xunit;

namespace Suite.Tests.Twitter
{
    /// <summary>Tabs: a tab closed with its tweets saved comes back with them when reopened (Open New Tab).</summary>
    [Collection("Twitter")]
    public class TabJobTests
    {
        readonly TwitterHost _h;
        public TabJobTests(TwitterHost h) { _h = h; }

        [Fact]
        public void Closed_tab_is_saved_and_reopened_with_its_tweets()
        {
            _h.Login("alice", "pw-alice");
            string word = "medlar" + Guid.NewGuid().ToString("N").Substring(0, 6), tab = "T_" + word;
            var s = _h.Server.AddStatus("carol", "about " + word);
            Assert.StartsWith(KjString.OK_PREFIX, (string)_h.Call("add_search", "#search: key=\"" + word + "\" tab=\"" + tab + "\" interval=3600"));
            TwitterHost.WaitFor(() => TabData.Texts(_h, tab).Contains(s.Text), 40);

            int pageId = _h.Form.TwTabManager.get_pageId(tab);
            TwitterHost.WaitFor(() => !twitteryGirls.twRecvInfo.BindingNow(pageId), 30);	// a tab still binding is refused with a message box
            _h.Ui(() => _h.Form.closeTabpage(pageId));
            Assert.Null(_h.Form.TwTabManager.get_TwDataSet(tab));
            Assert.DoesNotContain(_h.Field<System.Windows.Forms.TabControl>("tabControl1").TabPages.Cast<System.Windows.Forms.TabPage>(), p => p.Text.Contains(tab));

            _h.Call("openNewTab_clickedEv", null, new InputEndEventArgs(true, tab, null, null));
            TwitterHost.WaitFor(() => TabData.Texts(_h, tab).Contains(s.Text), 30);
        }
    }
}
