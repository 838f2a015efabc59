using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using KjFormClassNs;
using twitteryGirls;
using TwitterStandin;
using Xunit;

namespace Suite.Tests.Twitter
{
    /// <summary>
    /// One twitteryGirls main window, started as Program.Main starts it (its own UI thread), with
    /// its data folder made as the README says and ctrl/proxySettings.txt pointing at an
    /// in-process Twitter stand-in. alice and bob can log in; carol only posts.
    /// </summary>
    public class TwitterHost : IDisposable
    {
        public readonly Standin Server = new Standin();
        public readonly string Home;
        public twGirlsForm Form;
        readonly Thread _ui;
        Control _pump;  // see RenvoTixHost.EndThread

        public TwitterHost()
        {
            Server.AddApp(twGirlsForm.TW_consumerkey, twGirlsForm.TW_consumersecret);
            Server.AddUser("alice", "pw-alice");
            Server.AddUser("bob", "pw-bob");
            Server.AddUser("carol", "");
            Server.Start(0, null, null);

            string root = Path.Combine(Path.GetTempPath(), "twit_tests_" + System.Diagnostics.Process.GetCurrentProcess().Id);
            // setDir takes the first command-line argument as the data folder when there is one
            // (the test host's is "--port"), made absolute against the working folder.
            string[] argv = Environment.GetCommandLineArgs();
            Home = argv.Length > 1 ? Path.GetFullPath(argv[1]) : Path.Combine(root, "ELVATO_HOME");
            MakeHome(Home, Server.Port);
            // ELVATO_HOME.cfg in the profile folder (XDG_CONFIG_HOME under Mono)
            if (Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") == null)
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
            // the desktop (Mono reads XDG_DESKTOP_DIR), where the account list and the checkers write
            if (Environment.GetEnvironmentVariable("XDG_DESKTOP_DIR") == null)
                Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(root, "Desktop"));
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            string cfgDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LORROFEN", "Proserpine");
            Directory.CreateDirectory(cfgDir);
            File.WriteAllText(Path.Combine(cfgDir, "ELVATO_HOME.cfg"), "UTF-8\n" + Home + "\n");

            ManualResetEvent made = new ManualResetEvent(false);
            Exception err = null;
            _ui = new Thread(() => {
                try { Form = new twGirlsForm(); _pump = new Control(); _pump.CreateControl(); } catch (Exception ex) { err = ex; }
                made.Set();
                if (Form != null) Application.Run(Form);
            });
            _ui.SetApartmentState(ApartmentState.STA);
            _ui.IsBackground = true;
            _ui.Start();
            made.WaitOne(60000);
            if (err != null) throw err;
            WaitFor(() => Form.IsHandleCreated && Form.MyAccounts != null, 30);
        }

        /// <summary>A data folder made as the README says, its proxy the stand-in on port.</summary>
        public static void MakeHome(string home, int port)
        {
            if (Directory.Exists(home)) Directory.Delete(home, true);
            Directory.CreateDirectory(Path.Combine(home, "ctrl"));
            File.WriteAllText(Path.Combine(home, "ctrl", "twitteryGirls.reg"), "twGirlsForm.Version.executed\t" + twGirlsForm.Version + "\r\n");
            File.WriteAllText(Path.Combine(home, "ctrl", "twitteryGirls.cfg"), "debug.log: " + Path.Combine(home, "twitteryGirls.log") + "\r\n");
            File.WriteAllText(Path.Combine(home, "ctrl", "proxySettings.txt"), "useProxy: true\r\nproxy.http.serv: 127.0.0.1\r\nproxy.http.port: " + port
                + "\r\nproxy.https.serv: 127.0.0.1\r\nproxy.https.port: " + port + "\r\n");
            string help = Path.Combine(Suite.Tests.Misc.MiscRepo.Root(), "twitteryGirls", "Help");	// the help pages (cp -r twitteryGirls/Help $H/)
            Directory.CreateDirectory(Path.Combine(home, "Help"));
            foreach (string f in Directory.GetFiles(help)) File.Copy(f, Path.Combine(home, "Help", Path.GetFileName(f)));
        }

        public T Ui<T>(Func<T> f) { return (T)Form.Invoke(f); }
        public void Ui(Action a) { Form.Invoke(a); }

        public object Call(string method, params object[] args)
        {
            MethodInfo m = typeof(twGirlsForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            return m.Invoke(Form, args);
        }
        public T Field<T>(string name)
        {
            return (T)typeof(twGirlsForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(Form);
        }

        public static void WaitFor(Func<bool> cond, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!cond()) {
                if (DateTime.Now > end) throw new TimeoutException("condition not met in " + seconds + "s");
                Thread.Sleep(200);
            }
        }

        /// <summary>The account, logged in once through the New Login job.</summary>
        public AccountContainer Login(string user, string password)
        {
            AccountContainer ac = Form.MyAccounts.get_AccountContainer_alt(user);
            if (ac != null) return ac;
            Call("twitterLogin_th", new object[] { new object[] { new InputEndEventArgs(true, user, password, "60") } });
            return Form.MyAccounts.get_AccountContainer_alt(user);
        }

        public void Dispose()
        {
            // the window's own dialogs and popups too: left open after its thread ends, they are still in
            // Application.OpenForms, where the RenvoTix window's dialogs reach them from another thread;
            // they and the window are closed each in a message of its own, and the window's thread ends
            // (see RenvoTixHost.CloseWindow)
            try { if (Form != null && Form.IsHandleCreated) Suite.Tests.RenvoTix.RenvoTixHost.CloseWindow(Form, _ui, _pump); } catch { }
            // the window's reader threads (background threads, which end with the program's process)
            // end as at the program's exit, instead of polling on into the tests that follow
            try { typeof(twGirlsForm).GetField("read_ths_active", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(Form, false); } catch { }
            Server.Stop();
        }
    }

    [CollectionDefinition("Twitter")]
    public class TwitterCollection : ICollectionFixture<TwitterHost> { }
}

namespace Suite.Tests.Twitter
{
    public static class TabData
    {
        /// <summary>The "text" column of a tab's data set (empty when the tab has none yet).</summary>
        public static System.Collections.Generic.List<string> Texts(TwitterHost h, string pageIdStr)
        {
            var r = new System.Collections.Generic.List<string>();
            System.Data.DataSet ds = h.Form.TwTabManager.get_TwDataSet(pageIdStr);
            if (ds == null || ds.Tables.Count == 0) return r;
            lock (h.Form.TwTabManager.getLocker(pageIdStr)) {
                foreach (System.Data.DataRow row in ds.Tables[0].Rows) r.Add(row["text"] as string ?? "");
            }
            return r;
        }
    }
}
