using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using KjFormClassNs;
using TorveNix;
using twitteryGirls;
using Xunit;

namespace Suite.Tests.Twitter
{
    /// <summary>
    /// The web-login jobs (Change Passw, the full-size profile picture, the suspension check by
    /// page) and the friend requests of a protected account (Friend Req, Deny Friend Req).
    /// </summary>
    [Collection("Twitter")]
    public class WebLoginJobTests
    {
        readonly TwitterHost _h;
        public WebLoginJobTests(TwitterHost h) { _h = h; }

        [Fact]
        public void Change_Passw_lets_the_web_login_fetch_the_full_size_profile_picture()
        {
            var dave = _h.Server.AddUser("dave", "pw-dave");
            AccountContainer ac = _h.Login("dave", "pw-dave");
            _h.Server.AddUser("dave", "pw-dave2");      // changed on the web
            webLogin wl = new webLogin(_h.Form);
            Assert.StartsWith(KjString.NG_PREFIX, wl.Login(ac.LongName, out _, out _));

            InputEndEventArgs ev = new InputEndEventArgs(true, "pw-dave2", null, null);
            ev.set_user_values0(0, ac.LongName);
            AccountOptionJobTests.Run(new accountSettings(_h.Form), "changeWebloginPasswDialogEv", null, ev);
            Assert.Equal(KjString.OK_PREFIX, wl.Login(ac.LongName, out _, out TripleStr cookie));

            using (var bmp = new System.Drawing.Bitmap(3, 3))
            using (var ms = new MemoryStream()) { bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png); dave.Image = ms.ToArray(); }
            string f = wl.get_originalProfileImage("dave", -1, cookie);
            Assert.False(f.StartsWith(KjString.NG_PREFIX), f);
            Assert.Equal(dave.Image, File.ReadAllBytes(f.Replace('\\', '/')));
        }

        [Fact]
        public void Suspend_checker_reads_each_accounts_page()
        {
            _h.Login("alice", "pw-alice");
            var mallory = _h.Server.AddUser("mallory", "pw-mallory");
            _h.Login("mallory", "pw-mallory");
            mallory.Suspended = true;
            object[] args = { 0, 0, 0, null };
            try {
                typeof(accountSettings).GetMethod("suspendChecker_cft", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new accountSettings(_h.Form), args);
            } finally { mallory.Suspended = false; }
            string[] blocks = args[3].ToString().Split(new[] { "\r\n\r\n" }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Contains("check: BANNED", blocks.Single(b => b.Contains("twitter.com/mallory\r\n")));
            Assert.Contains("check: OK", blocks.Single(b => b.Contains("twitter.com/alice\r\n")));
            Assert.True((int)args[1] >= 1);
        }

        /// <summary>The packed value (long name, screen name, id) of a request in the dialog's list.</summary>
        static string Value(string[] neta, string scr)
        {
            return Enumerable.Range(0, neta.Length / 3).Select(i => neta[3 * i + 1]).Single(v => KjString.yinyangUnpack(v)[1] == scr);
        }

        [Fact]
        public void Friend_requests_are_accepted_and_the_rest_denied()
        {
            var prot = _h.Server.AddUser("prot", "pw-prot");
            prot.Protected = true;
            AccountContainer ac = _h.Login("prot", "pw-prot");
            long fanA = _h.Server.AddUser("fan_a", "").Id, fanB = _h.Server.AddUser("fan_b", "").Id;
            prot.Incoming.Add(fanA);
            prot.Incoming.Add(fanB);
            webLogin wl = new webLogin(_h.Form);
            object[] args = { ac.LongName, "", null };
            Assert.Equal(KjString.OK_PREFIX, typeof(webLogin).GetMethod("friendRequests_getNeta", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(wl, args));
            string[] neta = (string[])args[2];
            string a = Value(neta, "fan_a"), b = Value(neta, "fan_b");
            string[] pInf = { ac.LongName, null, null };

            AccountOptionJobTests.Run(wl, "showFriendRequestsDialog_th", new object[] { new object[] { new SelectOkEventArgs(a, a, "", neta, "\t", pInf) } });
            Assert.Contains(fanA, prot.Followers);
            Form deny = null;     // the deny dialog offers the rest
            TwitterHost.WaitFor(() => (deny = _h.Ui(() => Application.OpenForms.OfType<KjSelectForm>().FirstOrDefault(x => x.Visible && x.UserObject == pInf))) != null, 30);
            _h.Ui(() => deny.Close());
            AccountOptionJobTests.Run(wl, "denyFriendRequestsDialog_th", new object[] { new object[] { new SelectOkEventArgs(b, b, "", null, "\t", pInf) } });
            Assert.Empty(prot.Incoming);
            Assert.DoesNotContain(fanB, prot.Followers);
        }
    }
}
