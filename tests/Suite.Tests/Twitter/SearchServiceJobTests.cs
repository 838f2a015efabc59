using System;
using System.Linq;
using TorveNix;
using Xunit;

namespace Suite.Tests.Twitter
{
    /// <summary>The searches through the tweetsearch service (#search2, mode=2) and Google (#search3, mode=3).</summary>
    [Collection("Twitter")]
    public class SearchServiceJobTests
    {
        readonly TwitterHost _h;
        public SearchServiceJobTests(TwitterHost h) { _h = h; }

        [Theory]
        [InlineData(2)]
        [InlineData(3)]
        public void Search_service_fills_its_tab(int mode)
        {
            _h.Login("alice", "pw-alice");
            string word = "quince" + Guid.NewGuid().ToString("N").Substring(0, 6);
            var s = _h.Server.AddStatus("carol", "fresh " + word + " today");
            _h.Server.AddStatus("carol", "unrelated " + Guid.NewGuid());
            string tab = "S" + mode + "_" + word;
            string r = (string)_h.Call("add_search", "#search: key=\"" + word + "\" tab=\"" + tab + "\" interval=600 mode=" + mode);
            Assert.StartsWith(KjString.OK_PREFIX, r);
            TwitterHost.WaitFor(() => TabData.Texts(_h, tab).Any(t => t.Contains(word)), 40);
            Assert.Single(TabData.Texts(_h, tab));
        }
    }
}
