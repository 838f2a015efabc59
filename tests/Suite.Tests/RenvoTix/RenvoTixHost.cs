using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using RenvoTix;
using Xunit;

namespace Suite.Tests.RenvoTix
{
	/// <summary>
	/// One RenvoTix main window started as Program.Main starts it (its own UI thread), with a data
	/// folder made as the README says: a POP3 account mail1 (its list is the service's), and the
	/// exim/dovecot of .ci/run as SMTP server 1 (CRAM-MD5, POP-before-SMTP). The service is a small
	/// UDP answerer on the ElvaTo.Recv.port that replies to "mailList" as 004 does.
	/// </summary>
	public class RenvoTixHost : IDisposable
	{
		public readonly string Home;
		public readonly int ServPort = FreeUdpPort(), ViewPort = FreeUdpPort();
		public readonly KjUdp.UdpRecv Serv;
		public string ListFileToAnswer;
		public volatile bool StartupSeen;
		public readonly System.Collections.Generic.List<string> StartupIds = new System.Collections.Generic.List<string>();	// numbers of the STARTUPs accepted ("<0": a session's first)
		public Form1 Form;
		volatile bool _closing;

		// the program's own encoding (KjTcpIp.Rossa.encode) of smtpuser, smtppass and testpass
		const string EncSmtpUser = "☯☤:92bae7VdIrR7FEWwLwIOpr8nGRMO2ARLUwYnS0O4ZSw=";
		const string EncSmtpPass = "☯☤:HQjV/Lwq2x0tipkO069wLsjEmHi15VtHEIFGemgVAQA=";
		const string EncPopPass = "☯☤:p180JZZc0izK0rxTAhyC5Y67OZo/LGrBQgNyjEHOVeQ=";

		public RenvoTixHost()
		{
			string root = Path.Combine(Path.GetTempPath(), "renvo_tests_" + System.Diagnostics.Process.GetCurrentProcess().Id);
			Home = Path.Combine(root, "home");
			string ctrl = Path.Combine(Home, "ctrl");
			Directory.CreateDirectory(ctrl);
			Directory.CreateDirectory(Path.Combine(Home, "mail1", "fileDir"));
			Directory.CreateDirectory(Path.Combine(Home, "smtp1"));
			File.WriteAllText(Path.Combine(ctrl, "ElvaTo.cfg"),
				"ElvaTo.Recv.port: " + ServPort + "\nRenvoTix.Recv.port: " + ViewPort + "\n"
				+ "RenvoTix.debug.log: \"" + Home + "/work/RenvoTix_debug.log\"\n"
				+ "pop3.access.file: \"" + ctrl + "/pop3_dir.txt\"\n"
				+ "http.access.file: \"" + ctrl + "/http_access.txt\"\n"	// the service's web checks (RealService writes it)
				+ "smtp.dir: " + Home + "/smtp1 ; server=\"127.0.0.1\" id=1 port=11025 ehlo=\"renvo.test\" smtp-auth=\"CRAM-MD5\" authinf0=\"" + EncSmtpUser
				+ "\" authinf1=\"" + EncSmtpPass + "\" pbs=\"svcuser;;;" + EncPopPass + ";;;127.0.0.1;;;11110\"\n"
				+ "my.address:renvo@x.test name=\"Renvo Test\" smtp=\"1\"\n"
				+ "DNSBL.servers: bl.test\nDNSBL.nslookup: /usr/bin/nslookup\n");
			File.WriteAllText(Path.Combine(ctrl, "addressBook.xml"), "<addressBook><address><addr>hana@x.test</addr><name>Hana</name><opt /></address>"
				+ "<address><addr>bob@x.test</addr><name>Bob</name><opt /></address></addressBook>");
			File.WriteAllText(Path.Combine(ctrl, "pop3_dir.txt"), "# schedule (first line skipped)\n//POP3 \nmail1, NOW(+1hour)\n//---\nmail1.dir: " + Home + "/mail1\n");
			File.WriteAllText(Path.Combine(Home, "mail1", "pop3.cfg"),
				"pop3.server: 127.0.0.1\npop3.port: 11110\npop3.user: svcuser\npop3.pass: testpass\n"
				+ "pop3.fileDir: \"" + Home + "/mail1/fileDir\"\npop3.mailList: \"" + Home + "/mail1/mailList.xml\"\n");
			// ELVATO_HOME.cfg in the profile folder (XDG_CONFIG_HOME under Mono)
			if (Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") == null)
				Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
			if (Environment.GetEnvironmentVariable("XDG_DATA_HOME") == null)	// the folder of .url files it watches, its own
				Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
			if (Environment.GetEnvironmentVariable("XDG_DESKTOP_DIR") == null)	// the desktop (Mono reads XDG_DESKTOP_DIR), where a first start puts its shortcuts
				Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(root, "Desktop"));
			string cfgDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JTC", "Proserpine");
			Directory.CreateDirectory(cfgDir);
			File.WriteAllText(Path.Combine(cfgDir, "ELVATO_HOME.cfg"), "UTF-8\n" + Home + "\n");

			Serv = new KjUdp.UdpRecv("SERV", ServPort, 1, null);
			new Thread(() => { while (!_closing && Serv.recvAndDecode() >= 0) { } }) { IsBackground = true }.Start();
			new Thread(ServeMailList) { IsBackground = true }.Start();
			StartForm();
		}

		Thread _ui;
		Control _pump;	// a window-less control of the window's thread, to reach the thread once the window is gone

		/// <summary>A new main window on its own UI thread, as Program.Main makes it.</summary>
		void StartForm()
		{
			ManualResetEvent made = new ManualResetEvent(false);
			Exception err = null;
			Thread ui = _ui = new Thread(() => {
				try { Form = new Form1(); _pump = new Control(); _pump.CreateControl(); } catch (Exception ex) { err = ex; }
				made.Set();
				if (Form != null) Application.Run(Form);
			});
			ui.SetApartmentState(ApartmentState.STA);
			ui.IsBackground = true;
			ui.Start();
			made.WaitOne(60000);
			if (err != null) throw err;
			WaitFor(() => Form.IsHandleCreated && Form.Udp != null && Form.shortCut != null, 60);
		}

		/// <summary>"mailList+++key+++" is answered "@mailList+++OK+++key+++file+++0+++", as 004 answers.</summary>
		void ServeMailList()
		{
			while (!_closing) {
				Serv.sendMan(4);
				Thread.Sleep(100);
				global::TorveNix.StringUtil m = Serv.getMessage(true, true);
				string msg = m == null ? null : m.getString(2);
				if (msg != null && msg.StartsWith("STARTUP+++UDP_PORT_VIEW=" + ViewPort, StringComparison.Ordinal)) {
					lock (StartupIds) StartupIds.Add(m.getString(1));
					StartupSeen = true;
				}
				if (msg == null || !msg.StartsWith("mailList+++", StringComparison.Ordinal)) continue;
				string key = msg.Split(new[] { "+++" }, StringSplitOptions.None)[1];
				Serv.putMessage("@mailList+++OK+++" + key + "+++" + ListFileToAnswer + "+++0+++", 4, "127.0.0.1", ViewPort);
			}
		}

		public T Ui<T>(Func<T> f) { return (T)Form.Invoke(f); }

		/// <summary>The window closed and started again (its UDP port free again first, then whileClosed run), as a user restarts it.</summary>
		public void Restart(Action whileClosed = null)
		{
			CloseWindow();
			if (_ui.IsAlive) throw new TimeoutException("the closed window's thread did not end");
			WaitFor(() => { try { new UdpClient(new IPEndPoint(IPAddress.Loopback, ViewPort)).Close(); return true; } catch (SocketException) { return false; } }, 30);
			if (whileClosed != null) whileClosed();
			lock (StartupIds) StartupIds.Clear();
			StartForm();
		}

		/// <summary>
		/// Closes the form that matches once it shows, as its user would: a result the job leaves open
		/// (a modal one keeps the window's thread in its loop, and Mono's ShowDialog of the next one
		/// disables the forms of every thread, other hosts' too).
		/// </summary>
		public void CloseWhenShown(Func<Form, bool> match, int seconds = 30)
		{
			Form f = null;
			WaitFor(() => (f = Ui(() => { foreach (Form o in Application.OpenForms) if (o.Visible && match(o)) return o; return null; })) != null, seconds);
			Ui(() => { f.Close(); return 0; });
		}

		public static int FreeUdpPort()
		{
			using (UdpClient u = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) return ((IPEndPoint)u.Client.LocalEndPoint).Port;
		}

		public static void WaitFor(Func<bool> cond, int seconds)
		{
			DateTime end = DateTime.Now.AddSeconds(seconds);
			while (!cond()) {
				if (DateTime.Now > end) throw new TimeoutException("condition not met in " + seconds + "s");
				Thread.Sleep(200);
			}
		}

		void CloseWindow()
		{
			CloseWindow(Form, _ui, _pump);
			// its url folder watcher, which the program's exit ends with the process: left running, it took the
			// .url files dropped for the next window and opened them on the closed one
			FileSystemWatcher w = (FileSystemWatcher)typeof(ElvaToSetup).GetField("_urlDirWatcher", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form.Setup);
			if (w != null) w.Dispose();
		}

		/// <summary>
		/// The dialogs of a window's thread left open are closed first, then the window, each in a message of its own,
		/// as a user closes them; then its thread ends. Forms of other UI threads in the test process are left alone:
		/// closing or touching them from here is a cross-thread call, which corrupts Mono's native heap now and then.
		/// </summary>
		public static void CloseWindow(Form window, Thread ui, Control pump)
		{
			window.Invoke(new Action(() => { foreach (Form o in new System.Collections.ArrayList(Application.OpenForms)) if (o != window && !o.InvokeRequired) o.Close(); }));
			window.Invoke(new Action(window.Close));
			EndThread(ui, pump);
		}

		/// <summary>
		/// Waits for a closed window's UI thread to end. Mono posts the thread's quit message to the main
		/// window: taken by a dialog's modal loop still running, or posted when the window is already
		/// gone, it is lost, and the thread's loop ran on without forms, reading the X events of the next
		/// window's thread (in a thread dump of a hung run the next window's list box waited forever for
		/// the X event of its scroll). The quit message is then posted again, to a window-less control of
		/// the thread (pump), until the thread has ended.
		/// </summary>
		public static void EndThread(Thread ui, Control pump)
		{
			Type xplat = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUI"), msg = xplat.Assembly.GetType("System.Windows.Forms.Msg");
			MethodInfo post = xplat.GetMethod("PostMessage", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(IntPtr), msg, typeof(IntPtr), typeof(IntPtr) }, null);
			for (int i = 0; i < 15 && !ui.Join(2000); i++) post.Invoke(null, new object[] { pump.Handle, Enum.ToObject(msg, 0x12), IntPtr.Zero, IntPtr.Zero });	// WM_QUIT
		}

		public void Dispose()
		{
			_closing = true;
			try { if (Form != null && Form.IsHandleCreated) CloseWindow(); } catch { }
			try { Serv.close("test"); } catch { }
		}
	}

	[CollectionDefinition("RenvoTix")]
	public class RenvoTixCollection : ICollectionFixture<RenvoTixHost> { }
}
