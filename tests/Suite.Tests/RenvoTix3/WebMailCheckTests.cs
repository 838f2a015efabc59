using System;
using System.IO;
using System.Reflection;
using KjFormClassNs;
using RenvoTix;
using Suite.Tests.RenvoTix;
using Xunit;

namespace Suite.Tests.RenvoTix3
{
	/// <summary>The webmail checks, from the window's menu, against the webmail stand-in.</summary>
	[Collection("RenvoTix")]
	public class WebMailCheckTests
	{
		readonly RenvoTixHost _h;
		public WebMailCheckTests(RenvoTixHost h) { _h = h; }

		/// <summary>
		/// A Yahoo! entry added from the menu is checked by "Webメール チェック": the checker logs in
		/// (HTTPS, the page's .albatross token), follows "メールの確認" to the inbox list and writes a
		/// notice page with the newest mail's text; the same newest mail gives no notice, a new one does.
		/// </summary>
		[Fact]
		public void Yahoo_entry_from_the_menu_notices_only_a_new_latest_mail()
		{
			CheckedFromTheMenu("account yahoo taro pw5\nmail yahoo taro bob hello from yahoo\n", "yahoo1", "Y-Type", 3, "taro", "pw5", "hello from yahoo", "bob", (mgr, dataFile, inf) => {
				Type ct = typeof(Form1).Assembly.GetType("RenvoTix.webMailCk_yah");
				object ck = Activator.CreateInstance(ct, mgr, "yahoo1", "taro", "pw5");
				MethodInfo exec = ct.GetMethod("exec");
				File.WriteAllText(inf, "seen");
				Assert.Equal(1, exec.Invoke(ck, new object[] { false }));	// the same newest mail: no new page
				Assert.Equal("seen", File.ReadAllText(inf));
				File.AppendAllText(dataFile, "mail yahoo taro carol second yahoo\n");
				Assert.Equal(1, exec.Invoke(ck, new object[] { false }));
				Assert.Contains("second yahoo", File.ReadAllText(inf));
			});
		}

		/// <summary>
		/// A LiveDoor entry (LD-Type) added from the menu is checked by "Webメール チェック": the checker
		/// signs in at livedoor (loginForm, then the acsForm to Google's acs), reads the inbox list and
		/// writes a notice page with the newest mail's text.
		/// </summary>
		[Fact]
		public void LiveDoor_entry_from_the_menu_notices_the_latest_mail()
		{
			CheckedFromTheMenu("account livedoor hanako pw8\nmail livedoor hanako bob first one\nmail livedoor hanako carol newest from livedoor\n",
				"livedoor1", "LD-Type", 8, "hanako", "pw8", "newest from livedoor", "carol", null);
		}

		/// <summary>
		/// With the webmail stand-in serving the data file as the proxy, an entry is added from the menu
		/// (Webメール 追加) and checked (Webメール チェック): its notice page shows the newest mail's text
		/// and sender; then more(manager, data file, notice page).
		/// </summary>
		void CheckedFromTheMenu(string data, string entry, string typeName, int type, string user, string pw, string newest, string from, Action<object, string, string> more)
		{
			int port = Suite.Tests.Misc.MiscRepo.FreePort();
			string dataFile = Path.Combine(_h.Home, entry + "_data.txt");
			File.WriteAllText(dataFile, data);
			var p = Suite.Tests.Misc.MiscRepo.StartWebmail(port, dataFile);
			KjTcpIp.ProxySet keep = _h.Form.PROXY;
			object mgr = typeof(Form1).GetField("WebMail", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(_h.Form);
			try {
				_h.Form.PROXY = new KjTcpIp.ProxySet(true, true, "127.0.0.1", port, "127.0.0.1", port, null);
				Ui.Menu(_h, "プロキシ", "Webメール 追加");
				Ui.InputOk(_h, Ui.WaitForm<KjInputForm>(_h, f => f.Text.StartsWith("Add a entry")), entry, typeName, user);
				Ui.InputOk(_h, Ui.WaitForm<KjInputForm>(_h, f => f.Text.Contains("(" + user + ")")), pw, "10", "OFF");
				KjMessageBox mb = Ui.WaitForm<KjMessageBox>(_h, f => f.Text.Contains("Add Entry"));
				_h.Ui(() => { mb.Close(); return 0; });

				string inf = (string)mgr.GetType().GetMethod("InfFile").Invoke(mgr, new object[] { type, user });
				System.Threading.Thread.Sleep(1500);	// the new entry is due from the next second on
				Ui.Menu(_h, "プロキシ", "Webメール チェック");
				RenvoTixHost.WaitFor(() => File.Exists(inf) && File.ReadAllText(inf).Contains(newest), 60);
				Assert.Contains(from, File.ReadAllText(inf));
				if (more != null) more(mgr, dataFile, inf);
			}
			finally { mgr.GetType().GetMethod("deleteRow").Invoke(mgr, new object[] { type, user }); _h.Form.PROXY = keep; p.Kill(); }
		}

		/// <summary>
		/// An entry due long ago (the machine slept past its interval) is checked once and is
		/// next due an interval from now, not again on each of the following 8-second checks.
		/// </summary>
		[Fact]
		public void Entry_overdue_after_a_long_pause_is_next_due_an_interval_from_now()
		{
			Type mt = typeof(Form1).Assembly.GetType("RenvoTix.webMailManager");
			object mgr = Activator.CreateInstance(mt, _h.Form);	// a table of its own, not the window's
			System.Data.DataSet ds = new System.Data.DataSet("webMail");
			System.Data.DataTable dt = ds.Tables.Add("account");	// the columns of webMailManager.createDataset
			dt.PrimaryKey = new[] { dt.Columns.Add("Num", typeof(int)) };
			dt.Columns.Add("active", typeof(bool));
			dt.Columns.Add("name", typeof(string));
			dt.Columns.Add("type", typeof(int));
			dt.Columns.Add("mode", typeof(int));
			dt.Columns.Add("user", typeof(string));
			dt.Columns.Add("passw", typeof(string));
			dt.Columns.Add("interval", typeof(int));
			dt.Columns.Add("next", typeof(long));
			long now = global::TorveNix.KjTime.NowInSec;
			dt.Rows.Add(0, true, "slept", 99, 0, "u1", "p", 600, now - 86400);	// type 99: no site is asked
			((global::TorveNix.KjDataSet)mt.GetField("_dSet", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(mgr)).DataSet = ds;
			mt.GetMethod("checkAccess").Invoke(mgr, null);
			Assert.InRange((long)dt.Rows[0]["next"], now + 600, now + 660);
		}
	}
}
