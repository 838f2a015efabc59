using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using KjFormClassNs;
using twitteryGirls;
using Xunit;

namespace Suite.Tests.Twitter
{
    /// <summary>The User menu's dialogs.</summary>
    [Collection("Twitter")]
    public class UserMenuJobTests
    {
        readonly TwitterHost _h;
        public UserMenuJobTests(TwitterHost h) { _h = h; }

        internal static KjInputForm WaitInputForm(TwitterHost h, Func<KjInputForm, bool> which)
        {
            KjInputForm f = null;
            TwitterHost.WaitFor(() => (f = h.Ui(() => Application.OpenForms.OfType<KjInputForm>().FirstOrDefault(x => x.Visible && which(x)))) != null, 30);
            return f;
        }
        internal static ComboBox Row(KjInputForm f, int i)
        {
            return ((ComboBox[])typeof(KjInputForm).GetField("combos", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f))[i];
        }
        internal static void Ok(KjInputForm f)
        {
            ((Button)typeof(KjInputForm).GetField("buttonOK", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f)).PerformClick();
        }

        [Fact]
        public void Show_followings_lists_whom_the_user_follows()
        {
            _h.Login("alice", "pw-alice");
            string fing = "fing" + Guid.NewGuid().ToString("N").Substring(0, 6);
            _h.Server.AddUser(fing, "");
            _h.Server.Follow(fing, "carol");
            _h.Ui(() => _h.Field<ToolStripMenuItem>("Menu_User_showFollowings_tsmi").PerformClick());
            KjInputForm f = WaitInputForm(_h, x => x.Text == "Show Followers or Followings");
            _h.Ui(() => {
                Assert.StartsWith("Show followings:", Row(f, 2).Text);
                Row(f, 3).Text = "@" + fing;
                Ok(f);
            });
            KjSelectForm list = null;
            TwitterHost.WaitFor(() => (list = _h.Ui(() => Application.OpenForms.OfType<KjSelectForm>().FirstOrDefault(x => x.Visible && x.Text.Contains("@" + fing)))) != null, 30);
            _h.Ui(() => list.Close());
        }
    }
}
