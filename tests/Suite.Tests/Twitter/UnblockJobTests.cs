using System;
using System.Collections;
using System.Reflection;
using KjFormClassNs;
using TorveNix;
using twitteryGirls;
using Xunit;

namespace Suite.Tests.Twitter
{
    /// <summary>Account-settings options on the server's user lists: Un-block, Follower List.</summary>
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

        [Fact]
        public void Follower_List_writes_the_followers_into_a_text_file()
        {
            AccountContainer ac = _h.Login("alice", "pw-alice");
            string fan = "fanlist" + Guid.NewGuid().ToString("N").Substring(0, 6);
            string star = "star" + Guid.NewGuid().ToString("N").Substring(0, 6);   // no cached follower table (alice's is reused within the allowed difference)
            _h.Server.Follow(fan, star);
            InputEndEventArgs ev = new InputEndEventArgs(true, ac.LongName, null, star);
            typeof(accountSettings).GetMethod("createFollowersListTextfile_th", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new accountSettings(_h.Form), new object[] { new object[] { ev, false } });
            string work = _h.Form.Env.WorkDir.Replace('\\', '/');
            Assert.Contains(System.IO.Directory.GetFiles(work, "*", System.IO.SearchOption.AllDirectories), f => System.IO.File.ReadAllText(f).Contains(fan));
        }
    }
}
