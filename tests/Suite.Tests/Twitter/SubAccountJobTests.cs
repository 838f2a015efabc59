using System;
using System.IO;
using System.Linq;
using System.Reflection;
using KjFormClassNs;
using TorveNix;
using twitteryGirls;
using Xunit;

namespace Suite.Tests.Twitter
{
    /// <summary>An account logged in with its own application keys becomes a sub-account (Revoke with the sub-account check) and retweets through powerRetweet.</summary>
    [Collection("Twitter")]
    public class SubAccountJobTests
    {
        readonly TwitterHost _h;
        public SubAccountJobTests(TwitterHost h) { _h = h; }

        [Fact]
        public void Sub_account_made_by_revoke_retweets()
        {
            _h.Server.AddApp("subAppKey", "subAppSecret");
            _h.Server.AddUser("subby", "pw-subby");
            InputEndEventArgs login = new InputEndEventArgs(true, "subby", "pw-subby", "60");
            InputEndEventArgs keys = new InputEndEventArgs(true, "subAppKey", "subAppSecret", "60");
            keys.set_user_values(new object[] { login });
            _h.Call("twitterLogin_th", new object[] { new object[] { keys } });
            AccountContainer ac = _h.Form.MyAccounts.get_AccountContainer_alt("subby");
            Assert.True(ac.hasOriginalClientKeys());

            Directory.CreateDirectory(Path.Combine(_h.Form.AccountDir.Replace('\\', '/'), "RT"));
            InputEndEventArgs revoke = new InputEndEventArgs(true, ac.LongName, null, null);
            revoke.check1 = 1;
            typeof(accountSettings).GetMethod("revokeMyAccount_th", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new accountSettings(_h.Form), new object[] { new object[] { revoke } });
            Assert.NotNull(powerRetweet.getAccount(_h.Form, "subby"));

            var s = _h.Server.AddStatus("carol", "boost me " + Guid.NewGuid());
            string r = new powerRetweet(_h.Form).exec(1, new[] { "carol", s.Id.ToString(), s.Text, "carol" }, 0, null, false, 1);
            Assert.StartsWith(KjString.OK_PREFIX, r);
            Assert.Contains(_h.Server.Statuses.ToArray(), x => x.RetweetOf == s.Id && x.UserId == _h.Server.FindUser("subby").Id);
        }

        [Fact]
        public void Sub_account_is_found_beside_a_longer_name_ending_alike()
        {
            _h.Login("alice", "pw-alice");
            string dir = Path.Combine(_h.Form.AccountDir.Replace('\\', '/'), "RT");
            Directory.CreateDirectory(dir);
            string own = Directory.GetFiles(_h.Form.AccountDir.Replace('\\', '/'), "tw_*_alice.enc").First();
            string other = Path.Combine(dir, "tw_0_x_alice.enc"), sub = Path.Combine(dir, Path.GetFileName(own));
            File.Copy(own, other); File.Copy(own, sub);     // sub-accounts x_alice (listed first) and alice
            try { Assert.NotNull(powerRetweet.getAccount(_h.Form, "alice")); }
            finally { File.Delete(other); File.Delete(sub); }
        }
    }
}
