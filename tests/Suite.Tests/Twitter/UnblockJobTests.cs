using System;
using System.Collections;
using System.Reflection;
using KjFormClassNs;
using TorveNix;
using twitteryGirls;
using Xunit;

namespace Suite.Tests.Twitter
{
    /// <summary>The account-settings Un-block option: the blocked users are read from the server and the chosen ones unblocked.</summary>
    [Collection("Twitter")]
    public class UnblockJobTests
    {
        readonly TwitterHost _h;
        public UnblockJobTests(TwitterHost h) { _h = h; }

        [Fact]
        public void Unblock_lists_the_blocked_users_and_unblocks_the_chosen()
        {
            AccountContainer ac = _h.Login("alice", "pw-alice");
            long blocky = _h.Server.AddUser("blocky", "").Id, other = _h.Server.AddUser("blocky2", "").Id;
            _h.Server.FindUser("alice").Blocks.Add(blocky);
            _h.Server.FindUser("alice").Blocks.Add(other);
            BlockingInfo bi = new BlockingInfo(_h.Form);
            Hashtable table = null;
            Assert.False(bi.get_blockingUsers(ac, ref table).StartsWith(KjString.NG_PREFIX));
            string[] neta = bi.getNeta_blockingUsers(table);
            int i = Array.FindIndex(neta, n => n == "blocky");
            Assert.True(i >= 0, string.Join("|", neta));

            SelectOkEventArgs ev = new SelectOkEventArgs(neta[i], neta[i], "", neta, "\t", null);
            ev.set_user_values(-1, ac.LongName);
            typeof(accountSettings).GetMethod("unblockDialog_th", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new accountSettings(_h.Form), new object[] { new object[] { ev } });
            Assert.DoesNotContain(blocky, _h.Server.FindUser("alice").Blocks);
            Assert.Contains(other, _h.Server.FindUser("alice").Blocks);
        }
    }
}
