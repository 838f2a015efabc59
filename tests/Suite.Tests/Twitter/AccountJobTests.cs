using System;
using System.IO;
using twitteryGirls;
using Xunit;

namespace Suite.Tests.Twitter
{
    [Collection("Twitter")]
    public class AccountJobTests
    {
        readonly TwitterHost _h;
        public AccountJobTests(TwitterHost h) { _h = h; }

        [Fact]
        public void NewLogin_gets_tokens_through_the_login_form_and_loads_the_account()
        {
            AccountContainer ac = _h.Login("alice", "pw-alice");
            Assert.NotNull(ac);
            Assert.Equal("alice", ac.ScreenName);
            Assert.NotNull(ac.get_oAuthTwitter());
            Assert.NotEmpty(Directory.GetFiles(_h.Form.AccountDir.Replace('\\', '/'), "tw_*_alice.*"));
        }
    }
}
