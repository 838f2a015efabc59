using System;
using System.Linq;
using System.Reflection;
using KjFormClassNs;
using TorveNix;
using twitteryGirls;
using Xunit;

namespace Suite.Tests.Twitter
{
    /// <summary>The account-settings dialog's profile options (Change Name, Prof Image, My Tweets) and the list management dialogs, from their end events on.</summary>
    [Collection("Twitter")]
    public class SettingsListJobTests
    {
        readonly TwitterHost _h;
        public SettingsListJobTests(TwitterHost h) { _h = h; }

        static void End(object target, string handler, object ev)
        {
            target.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, new[] { null, ev });
        }

        [Fact]
        public void Change_Name_updates_the_profile_and_renames_the_account()
        {
            AccountContainer ac = _h.Login("bob", "pw-bob");
            string name = "Bob" + Guid.NewGuid().ToString("N").Substring(0, 6);
            InputEndEventArgs ev = new InputEndEventArgs(true, name, "Osaka", "http://example.org/bob");
            ev.set_user_values0(0, ac.LongName);
            End(new accountSettings(_h.Form), "changeNameDialogEv", ev);
            TwitterHost.WaitFor(() => _h.Server.FindUser("bob").Name == name && ac.LongName == name + "(bob)", 30);
            Assert.Equal("Osaka", _h.Server.FindUser("bob").Location);
        }

        [Fact]
        public void Prof_Image_uploads_the_picture_to_the_profile()
        {
            AccountContainer ac = _h.Login("bob", "pw-bob");
            string img = System.IO.Path.Combine(_h.Home, "prof_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".png");
            using (var bmp = new System.Drawing.Bitmap(4, 4)) bmp.Save(img, System.Drawing.Imaging.ImageFormat.Png);
            InputEndEventArgs ev = new InputEndEventArgs(true, img, null, null);
            ev.set_user_values0(0, ac.LongName);
            End(new accountSettings(_h.Form), "uploadProfileImageDialogEv", ev);
            TwitterHost.WaitFor(() => _h.Server.FindUser("bob").Image != null, 30);
            Assert.Equal(System.IO.File.ReadAllBytes(img), _h.Server.FindUser("bob").Image);
        }

        [Theory]
        [InlineData("Fav: Favorites")]
        [InlineData("Mnt: Mentions")]
        [InlineData("DM: DM")]
        public void My_Tweets_gets_favourites_mentions_or_DMs_into_a_tab(string kind)
        {
            AccountContainer ac = _h.Login("alice", "pw-alice");
            string text = kind.Substring(0, 3) + " mine " + Guid.NewGuid().ToString("N").Substring(0, 8), tab = "My_" + text.Substring(9);
            if (kind.StartsWith("DM")) _h.Server.AddDm("bob", "alice", text);
            else if (kind.StartsWith("Mnt")) _h.Server.AddStatus("carol", "@alice " + text);
            else _h.Server.FindUser("alice").Favs.Add(_h.Server.AddStatus("carol", text).Id);
            InputEndEventArgs ev = new InputEndEventArgs(true, tab, "alice", kind);
            ev.set_user_values0(0, ac.LongName);
            typeof(accountSettings).GetMethod("getMyTweetsDialogEnd_th", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(new accountSettings(_h.Form), new object[] { new object[] { ev } });
            TwitterHost.WaitFor(() => TabData.Texts(_h, tab).Any(t => t.Contains(text)), 40);
        }

        [Fact]
        public void User_list_is_created_given_members_and_deleted()
        {
            AccountContainer ac = _h.Login("alice", "pw-alice");
            twUserLists ul = _h.Field<twUserLists>("uList");
            string name = "club" + Guid.NewGuid().ToString("N").Substring(0, 6);
            InputEndEventArgs ev = new InputEndEventArgs(true, ac.LongName, name, "my club");
            ev.check1 = 1;
            End(ul, "createUserlistDialogEv", ev);
            TwitterHost.WaitFor(() => _h.Server.Lists.ToArray().Any(l => l.Name == name), 30);
            var list = _h.Server.Lists.ToArray().First(l => l.Name == name);
            Assert.Equal(_h.Server.FindUser("alice").Id, list.Owner);

            InputEndEventArgs add = new InputEndEventArgs(true, "@carol, bob", null, null);
            add.set_user_values(new[] { "alice", list.Id.ToString(), null });
            End(ul, "addsMultipleMembersSelectTargetDialogEv", add);
            TwitterHost.WaitFor(() => list.Members.Count == 2, 30);
            Assert.Contains(_h.Server.FindUser("carol").Id, list.Members);

            End(ul, "deleteMyUserListDialogEv", new SelectOkEventArgs(list.Id + "/" + name, list.Id + "/" + name, "", null, "\t", null));
            TwitterHost.WaitFor(() => !_h.Server.Lists.ToArray().Any(l => l.Name == name), 30);
        }

        /// <summary>The add-member dialog opened for a user adds that user to the list chosen.</summary>
        [Fact]
        public void Add_member_dialog_for_a_user_adds_the_user()
        {
            AccountContainer ac = _h.Login("alice", "pw-alice");
            twUserLists ul = _h.Field<twUserLists>("uList");
            var list = _h.Server.AddList("alice", "tg" + Guid.NewGuid().ToString("N").Substring(0, 6));
            ul.collect_myUserlists(ac);
            SelectOkEventArgs ev = new SelectOkEventArgs(list.Id + "/" + list.Slug, list.Id + "/" + list.Slug, "", null, "\t", null);
            ev.set_user_values(-1, "carol");
            End(ul, "addsMultipleMembersDialogEv", ev);
            TwitterHost.WaitFor(() => list.Members.Contains(_h.Server.FindUser("carol").Id), 30);
        }
    }
}
