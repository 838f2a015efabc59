using System.Threading;
using RenvoTix;
using TorveNix;
using Xunit;

namespace Suite.Tests.RenvoTix
{
	/// <summary>The SMTP thread's reading of ElvaTo.cfg while another holder keeps the config lock.</summary>
	[Collection("RenvoTix")]
	public class RenvoTixSmtpConfigLockTests
	{
		readonly RenvoTixHost _h;
		public RenvoTixSmtpConfigLockTests(RenvoTixHost h) { _h = h; }

		/// <summary>
		/// A re-read of the smtp.dir list that cannot get the config lock (the config editor keeps it)
		/// goes on with the list read before, so the send test still finds and reaches the server.
		/// </summary>
		[Fact]
		public void Send_test_goes_on_while_the_config_lock_is_held()
		{
			Form1 f = _h.Form;
			ElvaTo_SMTP smtp = f._SMTP;
			smtp.get_smtpServerList(true);	// the list read once, as at start
			ManualResetEvent held = new ManualResetEvent(false), done = new ManualResetEvent(false);
			Thread holder = new Thread(() => {
				Mutex m = f.ConfigEditor.Lock();
				held.Set();
				done.WaitOne(20000);
				f.ConfigEditor.Unlock(m);
			});
			holder.Start();
			try {
				Assert.True(held.WaitOne(10000));
				smtp.set_smtpListIsChanged();
				Assert.True(smtp.sendTest_commandHelp("127.0.0.1 (ID:1)"));
			} finally {
				done.Set();
				holder.Join();
			}
			Assert.Contains("Server Connected", smtp.get_MessEx());
		}
	}
}
