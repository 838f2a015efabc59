using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using KjFormClassNs;
using KjFormTextBoxNs;
using TorveNix;
using twitteryGirls;
using Xunit;

namespace Suite.Tests.Twitter
{
    /// <summary>The account-settings dialog's Interval, Tab, AutoMaintenance, Edit Desc, Change App Keys and Account List options.</summary>
    [Collection("Twitter")]
    public class AccountOptionJobTests
    {
        readonly TwitterHost _h;
        public AccountOptionJobTests(TwitterHost h) { _h = h; }

        internal static void Run(object target, string method, params object[] args)
        {
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);
        }

        static InputEndEventArgs Ev(string s1, string s2, string s3, string userStr0)
        {
            InputEndEventArgs ev = new InputEndEventArgs(true, s1, s2, s3);
            ev.set_user_values0(0, userStr0);
            return ev;
        }

        [Fact]
        public void Interval_dialog_sets_the_accounts_poll_intervals()
        {
            AccountContainer ac = _h.Login("alice", "pw-alice");
            long tl = ac.Interval_TL == 300 ? 360 : 300;
            twAccessInterval ai = new twAccessInterval(_h.Form);
            string packed = KjString.yinyangPack(ac.LongName, ac.Interval_TL.ToString(), ac.Interval_DM.ToString());
            Thread worker = new Thread(() => Run(ai, "changeIntervalDialogEv_th", new object[] { new object[] { new SelectOkEventArgs(packed, packed, "", null, "\t", null) } })) { IsBackground = true };
            worker.Start();
            KjInputForm f = null;
            TwitterHost.WaitFor(() => (f = _h.Ui(() => Application.OpenForms.OfType<KjInputForm>().FirstOrDefault(x => x.Visible && x.UserObj == ac))) != null, 30);
            _h.Ui(() => {
                ComboBox[] c = (ComboBox[])typeof(KjInputForm).GetField("combos", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f);
                c[1].Text = tl.ToString();
                c[2].Text = "240";
                ((Button)typeof(KjInputForm).GetField("buttonOK", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f)).PerformClick();
            });
            Assert.True(worker.Join(30000));
            Assert.Equal(tl, ac.Interval_TL);
            Assert.Equal(240, ac.Interval_DM);
            Assert.Equal(tl, twGirlsForm.timeEv.getInterval(twGirlsForm.Cmd_Timeline + ac.ScreenName));
        }

        [Fact]
        public void Tab_option_sends_the_accounts_timeline_to_the_chosen_tab()
        {
            _h.Server.AddUser("tabby", "pw-tabby");
            AccountContainer ac = _h.Login("tabby", "pw-tabby");
            // the dialogs' end events run on the form's thread (they show their message directly)
            _h.Ui(() => Run(new accountSettings(_h.Form), "setAccountTabDialogEv", null, Ev("TabbyTab", null, null, ac.LongName)));
            Assert.Equal("TabbyTab", ac.DefaultTab);
            var s = _h.Server.AddStatus("tabby", "to my tab " + Guid.NewGuid());
            Assert.True(twGirlsForm.timeEv.set_nextTick_sync(twGirlsForm.Cmd_Timeline + ac.ScreenName, KjTime.Now));
            TwitterHost.WaitFor(() => TabData.Texts(_h, "TabbyTab").Contains(s.Text), 40);
        }

        [Fact]
        public void AutoMaintenance_options_are_kept_per_account()
        {
            AccountContainer ac = _h.Login("alice", "pw-alice");
            accountSettings a = new accountSettings(_h.Form);
            _h.Ui(() => Run(a, "autoMaintenanceSettingDialogEv", null, Ev("Remove & Refollow: OneWay削除とリフォロー", "96", "", ac.LongName)));
            Assert.Equal(96, ac.AutoMaintenance);
            _h.Ui(() => Run(a, "autoMaintenanceSettingDialogEv", null, Ev("Refolow: リフォローのみ", "", "", ac.LongName)));
            Assert.Equal(-1, ac.AutoMaintenance);
            _h.Ui(() => Run(a, "autoMaintenance2SettingDialogEv", null, Ev(null, "BLK: Block if Blocked", null, ac.LongName)));
            Assert.Equal(1, ac.revengeIfBlocked);
            _h.Ui(() => Run(a, "autoMaintenance2SettingDialogEv", null, Ev(null, "OFF: Do Nothing", null, ac.LongName)));
            Assert.Equal(0, ac.revengeIfBlocked);
            _h.Ui(() => Run(a, "autoMaintenanceSettingDialogEv", null, Ev("NotUse: 使用しない", "", "", ac.LongName)));
            Assert.Equal(-2, ac.AutoMaintenance);
        }

        [Fact]
        public void AutoMaintenance_run_removes_one_way_follows_and_follows_back()
        {
            var hank = _h.Server.AddUser("hank", "pw-hank");
            long idol = _h.Server.AddUser("hank_idol", "").Id;
            AccountContainer ac = _h.Login("hank", "pw-hank");
            _h.Server.Follow("hank_fan", "hank");
            accountSettings aset = new accountSettings(_h.Form);
            Type t = typeof(accountSettings);
            object none = Enum.ToObject(t.GetNestedType("MsgMode", BindingFlags.NonPublic), 0);
            // followed through the client, which keeps the follow's time
            t.GetMethod("friendships_create_wrapper", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(aset, new object[] { ac, "hank_idol", 0, null, null, 0, 0, 0, none, null });
            Assert.Contains(idol, hank.Friends);
            ac.AutoMaintenance = 0;
            StringUtil su = new StringUtil();
            su.add(ac.LongName);
            System.Text.StringBuilder log = null;
            string r = aset.autoMaintenance_cft(su, ref log);
            Assert.True(r.StartsWith(KjString.OK_PREFIX), r + log);
            Assert.False(hank.Friends.Contains(idol), log.ToString());
            Assert.Contains(_h.Server.FindUser("hank_fan").Id, hank.Friends);
        }

        [Fact]
        public void Edit_Desc_updates_the_profile_description()
        {
            AccountContainer ac = _h.Login("bob", "pw-bob");
            string text = "desc " + Guid.NewGuid().ToString("N").Substring(0, 8);
            Hashtable uo = new Hashtable { { "longname", ac.LongName } };
            Run(new accountSettings(_h.Form), "changeDescriptionEv_th", new object[] { new object[] { new TboxEndEventArgs(true, text, uo, null) } });
            Assert.Equal(text, _h.Server.FindUser("bob").Description);
            Assert.Equal(text, new twUsersShow(_h.Form, "bob").xml_Description);
        }

        [Fact]
        public void Change_App_Keys_logs_in_again_with_the_new_keys()
        {
            _h.Server.AddUser("erin", "pw-erin");
            AccountContainer ac = _h.Login("erin", "pw-erin");
            string key = "K" + Guid.NewGuid().ToString("N").Substring(0, 19), sec = "S" + Guid.NewGuid().ToString("N");
            _h.Server.AddApp(key, sec);
            InputEndEventArgs ev = new InputEndEventArgs(true, key, sec, null);
            ev.set_user_values(ac);
            Run(new accountSettings(_h.Form), "changeAppKeysDialogEv_th", new object[] { new object[] { ev } });
            Assert.Equal(key, ac.Consumerkey);
            Assert.True(ac.hasOriginalClientKeys());
            int code = 0;
            string r = ac.get_oAuthTwitter().oAuthWebRequest(oAuthTwit.oAuthTwitter.Method.GET, "http://api.twitter.com/1/account/verify_credentials.xml", "", ref code);
            Assert.Equal(200, code);
            Assert.Contains("<screen_name>erin</screen_name>", r);
        }

        [Fact]
        public void Account_List_writes_the_accounts_to_the_desktop()
        {
            _h.Login("alice", "pw-alice");
            string f = Path.Combine(KjDir.DesktopDirectory, "Dump My Accounts.txt");
            if (File.Exists(f)) File.Delete(f);
            InputEndEventArgs ev = new InputEndEventArgs(true, null, null, null) { check1 = 1 };
            Run(new accountSettings(_h.Form), "dumpMyAccount_th", new object[] { new object[] { ev } });
            Assert.Contains("alice", File.ReadAllLines(f));
        }
    }
}
