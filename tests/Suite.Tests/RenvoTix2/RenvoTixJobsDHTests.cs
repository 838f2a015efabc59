using System;
using System.Data;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using KjTcpIp;
using RalleNex;
using RenvoTix;
using TorveNix;
using Xunit;
using Suite.Tests.RenvoTix;

namespace Suite.Tests.RenvoTix2
{
	/// <summary>The filter, proxy and tool jobs of RenvoTix through the helpers that its main window hands them to.</summary>
	[Collection("RenvoTix")]
	public class RenvoTixJobsDHTests
	{
		readonly RenvoTixHost _h;
		public RenvoTixJobsDHTests(RenvoTixHost h) { _h = h; }

		string Dir(string name)
		{
			string d = Path.Combine(_h.Home, name);
			Directory.CreateDirectory(d);
			return d;
		}

		/// <summary>A rule moves the mails it matches into its folder; test mode moves none.</summary>
		[Fact]
		public void Sorting_rule_moves_matching_mails_and_test_mode_moves_none()
		{
			string inbox = Dir("fwin"), box = Dir("fwbox");
			StringBuilder xml = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<mailList>\r\n");
			string[] subj = { "cheap sale now", "meeting notes" };
			for (int i = 0; i < 2; i++) {
				string src = Path.Combine(inbox, "m" + i + ".dat");
				File.WriteAllText(src, "From: a@x.test\r\nTo: renvo@x.test\r\nSubject: " + subj[i] + "\r\n\r\nbody\r\n");
				xml.Append("<mail><Num>" + (i + 1) + "</Num><subject>" + subj[i] + "</subject><from-addr>a@x.test</from-addr><from-name>A</from-name>"
					+ "<source>" + src + "</source><content-type>text/plain</content-type><to-addr>renvo@x.test</to-addr><size>60</size>"
					+ "<flag></flag><reFwd></reFwd><recvIpList></recvIpList></mail>\r\n");
			}
			string list = Path.Combine(inbox, "mailList.xml");
			File.WriteAllText(list, xml + "</mailList>\r\n");
			StringUtil rules = new StringUtil();
			rules.add("if Subject.Contains(\"sale\") dir=\"" + box + "\"");

			DataSet ds = new DataSet();
			ds.ReadXml(list);
			_h.Form.FuriwakeTestMode = true;
			try { new ElvaToFuriwake(_h.Form).furiwake(ds, rules.duplicate_wL()); }
			finally { _h.Form.FuriwakeTestMode = false; }
			Assert.True(File.Exists(Path.Combine(inbox, "m0.dat")));
			_h.CloseWhenShown(f => f.Text.Contains("TESTMODE"));
			_h.CloseWhenShown(f => f.Text.Contains("Filtering done"));	// a test run ends with its result too

			ds = new DataSet();
			ds.ReadXml(list);
			Assert.Equal(1, new ElvaToFuriwake(_h.Form).furiwake(ds, rules));
			_h.CloseWhenShown(f => f.Text.Contains("Filtering done"));
			Assert.False(File.Exists(Path.Combine(inbox, "m0.dat")));
			Assert.True(File.Exists(Path.Combine(inbox, "m1.dat")));
			Assert.Single(Directory.GetFiles(box, "*.dat"));
			Assert.True(File.Exists(Path.Combine(box, "dir_mailList.xml")));
		}

		/// <summary>Words learned as spam and as good mail score a new mail; the table is kept in wordDB.txt.</summary>
		[Fact]
		public void Learned_words_score_spam_high_and_good_mail_low()
		{
			Form1 f = _h.Form;
			lock (f.Locker) { f.wordDB.Clear(); f.wordDB_nBad = f.wordDB_nGood = 0; }
			File.WriteAllText(f.CtrlDir + "/skipWord.txt", "# skip words\r\nthe,and,of,for\r\n");
			Assert.True(ElvaTo_wordSplit.loadSkipWords(f.CtrlDir + @"\skipWord.txt"));   // as the window's start loads them
			// a word is scored once its spam count plus twice its good count reaches 5
			string[] spam = { "buy cheap pills casino bonus", "casino bonus win cheap pills", "cheap pills casino bonus offer",
				"cheap casino pills bonus now", "bonus pills casino cheap deal" };
			string[] good = { "meeting agenda for the project review", "project review and meeting agenda", "agenda of the project meeting review" };
			foreach (string s in spam) { new ElvaTo_wordSplit(f, s, ElvaTo_wordSplit.culcMode.Ng).feedBack(f.wordDB); f.wordDB_nBad++; }
			foreach (string s in good) { new ElvaTo_wordSplit(f, s, ElvaTo_wordSplit.culcMode.Ok).feedBack(f.wordDB); f.wordDB_nGood++; }
			StringUtil inf;
			Assert.True(new ElvaTo_wordSplit(f, "cheap casino pills bonus", ElvaTo_wordSplit.culcMode.None).culculate(f, out inf) >= 0.9);
			Assert.True(new ElvaTo_wordSplit(f, "project meeting agenda review", ElvaTo_wordSplit.culcMode.None).culculate(f, out inf) < 0.5);

			Assert.StartsWith("OK:", ElvaTo_wordSplit.writeDB(f.wordDB, f.wordDB_nBad, f.wordDB_nGood, f.CtrlDir + @"\wordDB.txt"));
			int nBad, nGood;
			Assert.Equal(f.wordDB.Count, ElvaTo_wordSplit.wordDB(f.CtrlDir + @"\wordDB.txt", out nBad, out nGood).Count);
			Assert.Equal(5, nBad);
		}

		/// <summary>
		/// An IP is put on the black list with the range whois gives (the stand-in), a
		/// neighbour in that range is then black; allowing the IP switches the same range to allowed.
		/// </summary>
		[Fact]
		public void Ip_range_from_whois_is_blacklisted_then_allowed()
		{
			int port = Suite.Tests.Misc.MiscRepo.FreePort();
			using (var stub = Suite.Tests.Misc.MiscRepo.StartWhois(port))
			{
				try {
					string t = Dir("whois");
					File.WriteAllText(Path.Combine(t, "ccTld.txt"), "192.0.2.0 192.0.2.255 jp");
					// the stand-in's WhoisDb file, pointed at this run's port
					File.WriteAllText(Path.Combine(t, "tcpClient.inf"), File.ReadAllText(Path.Combine(Suite.Tests.Misc.MiscRepo.Root(), "stubs", "whois", "tcpClient.inf")).Replace(":4343", ":" + port));
					WhoIs.init_whoIsDb(null, t + "\\tcpClient.inf",
						t + "\\admin.txt", t + "\\admin2.txt", t + "\\ccTld.txt", t + "\\ccTldName.txt");
					SpamChecker_gTLD.SpamChecker_gTLD_init(t + "\\gtld.dat", t + "\\gtld2.dat", t + "\\gtld", t, null, null, null, null, null);
					SpamChecker sc = _h.Form._DSBL;
					Assert.Null(sc.isBlackIp("192.0.2.99"));

					new ElvaTo_DNSBL(_h.Form).action_addBlackIpRange("192.0.2.7");
					RenvoTixHost.WaitFor(() => sc.isBlackIp("192.0.2.99") != null, 60);
					Assert.Null(sc.isAllowedIp("192.0.2.99"));
					Assert.Null(sc.isBlackIp("198.51.100.1"));

					new ElvaTo_DNSBL(_h.Form).action_addAllowIpRange("192.0.2.7");
					RenvoTixHost.WaitFor(() => sc.isAllowedIp("192.0.2.99") != null, 60);
					Assert.Null(sc.isBlackIp("192.0.2.99"));
				}
				finally { stub.Kill(); }
			}
		}

		/// <summary>The proxy's self-signed PFX is made, holds its key and is listed by the dump.</summary>
		[Fact]
		public void Selfsigned_pfx_is_created_and_dumped()
		{
			string pfx = Path.Combine(Dir("certs"), "ElvaTo selfsigned.pfx");
			StringBuilder msg;
			string r = new ElvaTo_createCertif(_h.Form, null, null, null).createPfxFile("pfxpass", pfx, out msg, null);
			Assert.StartsWith("OK:", r);
			X509Certificate2 c = new X509Certificate2(pfx, "pfxpass");
			Assert.True(c.HasPrivateKey);
			Assert.Equal("CN=" + ElvaTo_createCertif.X500_CN, c.Subject);
			// the chain check of VerifyCertUI (its worker, with the options its dialogs pass): a
			// self-signed certificate passes only when an unknown root is allowed
			Assert.Equal("[OK]", VerifyChain(c, X509VerificationFlags.AllowUnknownCertificateAuthority));
			Assert.Equal("[NG]", VerifyChain(c, X509VerificationFlags.NoFlag));

			string m;
			TripleStr dump = new ElvaTo_createCertif(_h.Form, null, null, null).dumpPfxfile(pfx, "pfxpass", out m);
			Assert.Equal(1, dump.Length);
			Assert.Null(new ElvaTo_createCertif(_h.Form, null, null, null).dumpPfxfile(pfx, "wrong", out m));
			Assert.StartsWith("NG:", m);
		}

		string VerifyChain(X509Certificate2 c, X509VerificationFlags flags)
		{
			Func<string> shown = () => _h.Ui(() => {
				foreach (System.Windows.Forms.Form f in System.Windows.Forms.Application.OpenForms)
					if (f.Text.Contains("X.509 Certificate")) { f.Close(); return f.Text.Substring(0, 4); }
				return (string)null;
			});
			object ui = Activator.CreateInstance(typeof(Form1).Assembly.GetType("RenvoTix.VerifyCertUI"), _h.Form);
			var th = new System.Threading.Thread(() => {
				try {
					ui.GetType().GetMethod("doCheck_th3", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
						.Invoke(ui, new object[] { new object[] { c, X509RevocationMode.NoCheck, flags, X509RevocationFlag.ExcludeRoot } });
				} catch { }
			});
			th.Start();
			string r = null;
			RenvoTixHost.WaitFor(() => (r = shown()) != null, 30);
			return r;
		}

		string GtAsk(int port, string request)
		{
			using (TcpClient c = new TcpClient("127.0.0.1", port)) {
				NetworkStream s = c.GetStream();
				byte[] b = Encoding.ASCII.GetBytes(request);
				s.Write(b, 0, b.Length);
				s.ReadTimeout = 20000;
				MemoryStream ms = new MemoryStream();
				byte[] buf = new byte[4096];
				int n;
				try { while ((n = s.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, n); } catch (IOException) { }
				return Encoding.UTF8.GetString(ms.ToArray());
			}
		}

		/// <summary>
		/// The GT file server, on the window's default folder (no RenvoTix.GtServer.dir), answers public/ with its index.html, a file listed in index.info, and a private
		/// folder only to the user whose keyed MD5 comes in From:.
		/// </summary>
		[Fact]
		public void Gt_server_replies_public_listed_and_keyed_user_files()
		{
			string root = Dir("gtServer");
			Directory.CreateDirectory(Path.Combine(root, "public"));
			Directory.CreateDirectory(Path.Combine(root, "priv"));
			File.WriteAllText(Path.Combine(root, "public", "index.html"), "<html>public top</html>");
			string data = Path.Combine(root, "data.txt");
			File.WriteAllText(data, "listed file");
			File.WriteAllText(Path.Combine(root, "public", "index.info"), "data o " + data + "\r\n");
			File.WriteAllText(Path.Combine(root, "public", "allow.info"), "key:\r\n");
			File.WriteAllText(Path.Combine(root, "priv", "index.html"), "<html>private</html>");
			File.WriteAllText(Path.Combine(root, "priv", "allow.info"), "key: gtkey\r\nuser: hana\r\n");
			int port = RenvoTixHost.FreeUdpPort();
			GtServer gt = new GtServer(port, _h.Form);	// as the window starts it for RenvoTix.GtServer.port
			try {
				Assert.Contains("public top", GtAsk(port, "GET /public/ HTTP/1.0\r\nHost: localhost\r\n\r\n"));
				Assert.Contains("listed file", GtAsk(port, "GET /public/data.txt HTTP/1.0\r\nHost: localhost\r\nFrom: x\r\n\r\n"));
				Assert.Contains("index.info Not Found", GtAsk(port, "GET /priv/x.txt HTTP/1.0\r\nHost: localhost\r\n\r\n"));
				Assert.Contains("Not Allowed", GtAsk(port, "GET /priv/ HTTP/1.0\r\nHost: localhost\r\nFrom: 00\r\n\r\n"));
				string user = ByteConv.toStr_X2(new KeyedMD5(Encoding.UTF8.GetBytes("gtkey")).ComputeHash(Encoding.UTF8.GetBytes("hana")));
				Assert.Contains("private", GtAsk(port, "GET /priv/ HTTP/1.0\r\nHost: localhost\r\nFrom: " + user + "\r\n\r\n"));
			}
			finally { gt.Close(); }
		}

		/// <summary>GTcapture (the stand-in) answers the wake-up and writes the picture asked for.</summary>
		[Fact]
		public void Usb_camera_capture_through_gtcapture()
		{
			string pics = Dir("captured");
			string exe = Path.Combine(Path.GetDirectoryName(typeof(RenvoTixJobsDHTests).Assembly.Location), "GTcaptureStandin.exe");
			var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mono", "\"" + exe + "\" 9200 " + pics + " " + _h.ViewPort)
				{ UseShellExecute = false, RedirectStandardOutput = true });
			try {
				p.StandardOutput.ReadLine();
				_h.Form.wakeUpCapture.setFalse();
				_h.Form.Udp.captureWakeupReq();
				RenvoTixHost.WaitFor(() => _h.Form.wakeUpCapture.isTrue, 30);
				_h.Form.Udp.sendComm_capture("t1", 0, "");
				RenvoTixHost.WaitFor(() => File.Exists(Path.Combine(pics, "t1.png")), 30);
			}
			finally { p.Kill(); }
		}

		string _macroOut;
		readonly System.Threading.ManualResetEvent _macroDone = new System.Threading.ManualResetEvent(false);
		void MacroEnd(string macroFile, StringUtil output, int endCode) { _macroOut = output == null ? null : output.get_connectedValue("|"); _macroDone.Set(); }

		/// <summary>Runs a macro by the Downloader plug-in, as the run-macro dialog runs it; returns its output.</summary>
		string RunMacro(string mac, StringUtil param)
		{
			// Downloader is internal to RenvoTix: built and started as Form1_execMacroDialog does, by reflection
			Type dt = typeof(Form1).Assembly.GetType("RenvoTix.Downloader");
			object dl = Activator.CreateInstance(dt, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
				null, new object[] { param, mac, _h.Form.Colors, _h.Form.PROXY, _h.Form.Log }, null);
			dt.GetField("mDLG_endNotice").SetValue(dl, Delegate.CreateDelegate(dt.GetNestedType("DLG_endNotice"), this, "MacroEnd"));
			_h.Ui(() => dt.GetMethod("exec", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)
				.Invoke(dl, new object[] { Dir("downLoad"), _h.Form, _h.Form }));
			Assert.True(_macroDone.WaitOne(60000));
			return _macroOut;
		}

		/// <summary>The DataSet a macro left in the Downloader, saved by its Ex:DataSet.Save to the given folder and read back.</summary>
		static DataSet SavedDataSet(string dir)
		{
			using (FileStream fs = File.OpenRead(Path.Combine(dir, "ds.bin")))
				return (DataSet)new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Deserialize(fs);
		}

		/// <summary>Ex:DataSet.Create: the table's columns come in the order of the column definition file, the first one the key.</summary>
		[Fact]
		public void Macro_dataset_columns_follow_the_definition_file()
		{
			string d = Dir("dsOrder");
			string[] cols = { "zeta", "alpha", "mike", "bravo", "yankee", "charlie", "xray", "delta" };
			File.WriteAllText(Path.Combine(d, "cols.txt"), "UTF-8\r\nSystem.String " + string.Join("\r\nSystem.String ", cols) + "\r\n");
			string mac = Path.Combine(d, "create.macro");
			File.WriteAllLines(mac, new[] { "UTF-8", ":Start {", " Ex:DataSet.Create: columns.data=input[0] o:result=str[1];", " put: value=str[1];",
				" Ex:DataSet.Save: dir=input[1] file=\"ds.bin\" o:result=str[2];", " put: value=str[2];", " end:", " }" });
			StringUtil param = new StringUtil();
			param.add(Path.Combine(d, "cols.txt"));
			param.add(d);
			Assert.Equal("OK:|OK:", RunMacro(mac, param));
			DataTable t = SavedDataSet(d).Tables["Table"];
			string[] got = new string[t.Columns.Count];
			for (int i = 0; i < got.Length; i++) got[i] = t.Columns[i].ColumnName;
			Assert.Equal(cols, got);
			Assert.Equal("zeta", Assert.Single(t.PrimaryKey).ColumnName);
		}

		/// <summary>
		/// A macro run by the Downloader plug-in (as the run-macro dialog runs it) takes
		/// the macro carried in a JPEG capsule out to a file.
		/// </summary>
		[Fact]
		public void Macro_takes_the_capsule_out_of_a_jpeg()
		{
			string d = Dir("capsule");
			string jpg = Path.Combine(d, "plain.jpg");
			using (var b = new System.Drawing.Bitmap(16, 16)) b.Save(jpg, System.Drawing.Imaging.ImageFormat.Jpeg);
			File.WriteAllText(Path.Combine(d, "inner.macro"), "UTF-8\r\n:Start {\r\n end:\r\n }\r\n");
			var ana = new KjFormClassNs.jpgAnalyzer(jpg);
			Assert.True(ana.analyze());
			ana.writeCPKT(Path.Combine(d, "capsule.jpg"), ana.mkCPKT(ana.mkCapsule_type00("text/plain;name=\"inner.macro\"", Path.Combine(d, "inner.macro"))));
			string out1 = Dir("capsule_out");
			string mac = Path.Combine(d, "run.macro");
			File.WriteAllLines(mac, new[] { "UTF-8", ":Start {", " Ex:JpegCapsule: src=input[0] dir=input[1] o:result=str[1];", " put: value=str[1];", " end:", " }" });

			StringUtil param = new StringUtil();
			param.add(Path.Combine(d, "capsule.jpg"));
			param.add(out1);
			Assert.Contains("OK:", RunMacro(mac, param));
			Assert.Equal(File.ReadAllText(Path.Combine(d, "inner.macro")), File.ReadAllText(Path.Combine(out1, "inner.macro")));
		}

		/// <summary>Ex:DataSet.Load reads back a file that Ex:DataSet.Save wrote, and builds no object of another type from a file.</summary>
		[Fact]
		public void Macro_dataset_load_reads_a_saved_dataset_and_no_other_type()
		{
			string d = Dir("dsLoad");
			File.WriteAllText(Path.Combine(d, "cols.txt"), "UTF-8\r\nSystem.String name\r\n");
			using (FileStream fs = File.Create(Path.Combine(d, "list.bin")))
				new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter().Serialize(fs, new System.Collections.ArrayList { "a" });
			string mac = Path.Combine(d, "load.macro");
			File.WriteAllLines(mac, new[] { "UTF-8", ":Start {", " Ex:DataSet.Create: columns.data=input[0] o:result=str[1];", " put: value=str[1];",
				" Ex:DataSet.Save: dir=input[1] file=\"ds.bin\" o:result=str[2];", " put: value=str[2];",
				" Ex:DataSet.Load: dir=input[1] file=\"ds.bin\" o:result=str[3];", " put: value=str[3];",
				" Ex:DataSet.Load: dir=input[1] file=\"list.bin\" o:result=str[4];", " put: value=str[4];", " end:", " }" });
			StringUtil param = new StringUtil();
			param.add(Path.Combine(d, "cols.txt"));
			param.add(d);
			string got = RunMacro(mac, param);
			Assert.StartsWith("OK:|OK:|OK:|NG:", got);
			Assert.Contains("type not allowed: System.Collections.ArrayList", got);
		}

		/// <summary>
		/// Ex:DataSet.LoadTable: a table file as Ex:DataSet.SaveTable writes it loads back whole: an
		/// empty string stays empty (its line has no value part) and a UInt32 column keeps its number.
		/// </summary>
		[Fact]
		public void Macro_dataset_table_file_loads_empty_strings_and_uint32()
		{
			string d = Dir("dsTable");
			File.WriteAllLines(Path.Combine(d, "cols.txt"), new[] { "UTF-8", "System.String key", "System.String note", "System.UInt32 num", "System.Int32 count" });
			File.WriteAllLines(Path.Combine(d, "table.txt"), new[] { "UTF-8", "//tableName=Table Row=0", "System.String key k1", "System.String note ",
				"System.UInt32 num 4000000000", "System.Int32 count 5", "" });
			string mac = Path.Combine(d, "load.macro");
			File.WriteAllLines(mac, new[] { "UTF-8", ":Start {", " Ex:DataSet.Create: columns.data=input[0] o:result=str[1];", " put: value=str[1];",
				" Ex:DataSet.LoadTable: dir=input[1] file=\"table.txt\" o:result=str[2];", " put: value=str[2];",
				" Ex:DataSet.Save: dir=input[1] file=\"ds.bin\" o:result=str[3];", " put: value=str[3];", " end:", " }" });
			StringUtil param = new StringUtil();
			param.add(Path.Combine(d, "cols.txt"));
			param.add(d);
			Assert.Equal("OK:|OK:|OK:", RunMacro(mac, param));
			DataRowCollection rows = SavedDataSet(d).Tables["Table"].Rows;
			Assert.Equal(1, rows.Count);
			DataRow r = rows[0];
			Assert.Equal("k1", r["key"]);
			Assert.Equal("", r["note"]);
			Assert.Equal(4000000000u, r["num"]);
			Assert.Equal(5, r["count"]);
		}

		/// <summary>
		/// Ex:SelectForm: run for the Downloader by KjMacroEx on the Downloader's wait table; the
		/// form closes itself by its timer and the Downloader's own InputForm.Wait reads the cancel.
		/// </summary>
		[Fact]
		public void Macro_select_form_is_waited_for()
		{
			string mac = Path.Combine(Dir("selectMacro"), "select.macro");
			File.WriteAllLines(mac, new[] { "UTF-8", ":Start {", " set: str[\"5.0.name\"] = \"one\";", " set: str[\"5.0.key\"] = \"k1\";", " set: str[\"5.0.value\"] = \"v1\";",
				" Ex:SelectForm: prefix=str[5] count=1 waitSec=3 title=T o:waitId=str[1] o:result=str[2];",
				" Ex:InputForm.Wait: waitId=str[1] o:result=str[3];", " put: value=str[3];", " end:", " }" });
			Assert.StartsWith("CCL:", RunMacro(mac, new StringUtil()));
		}

		/// <summary>
		/// Ex:Ftp.Upload: run for the Downloader by its twin KjMacroEx, on the Downloader's job
		/// table; the file reaches the loopback vsftpd of .ci/run (127.0.0.1:11021, home /tmp/suite_ftp).
		/// </summary>
		[Fact]
		public void Macro_uploads_a_file_by_ftp()
		{
			string d = Dir("ftpMacro");
			string name = "up_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".txt";
			File.WriteAllText(Path.Combine(d, name), "sent by a macro");
			string mac = Path.Combine(d, "ftp.macro");
			File.WriteAllLines(mac, new[] { "UTF-8", ":Start {", " Ex:Ftp.Upload: server=input[0] user=input[1] passw=input[2] dir=input[3] file=input[4] o:result=str[1];", " put: value=str[1];", " end:", " }" });
			StringUtil param = new StringUtil();
			foreach (string v in new[] { "127.0.0.1:11021", "ftptest", "ftppass", d, name }) param.add(v);
			Assert.Contains("(Upload 1, Skipped 0, Error 0 files)", RunMacro(mac, param));
			Assert.Equal("sent by a macro", File.ReadAllText("/tmp/suite_ftp/" + name));
		}

		/// <summary>
		/// The mixi and Hotmail checkers log in through the site's form (the stand-in),
		/// read the inbox list and write a notice page only when the newest mail changed.
		/// </summary>
		[Fact]
		public void Webmail_checkers_notice_only_a_new_latest_mail()
		{
			int port = Suite.Tests.Misc.MiscRepo.FreePort();
			string d = Dir("wmstandin"), dataFile = Path.Combine(d, "webmail_data.txt");
			File.WriteAllText(dataFile, "account mixi hana pw1\naccount hotmail taro pw2\nmail mixi hana bob hello from bob\nmail hotmail taro ann meeting at noon\n");
			var p = Suite.Tests.Misc.MiscRepo.StartWebmail(port, dataFile);
			ProxySet keep = _h.Form.PROXY;
			try {
				_h.Form.PROXY = new ProxySet(true, true, "127.0.0.1", port, "127.0.0.1", port, null);
				foreach (string[] c in new[] { new[] { "webMailCk_mixi", "hana", "pw1", "hello from bob", "mail mixi hana carol second mail", "second mail" },
					new[] { "webMailCk_hotm", "taro", "pw2", "meeting at noon", "mail hotmail taro dan lunch moved", "lunch moved" } }) {
					Type ct = typeof(Form1).Assembly.GetType("RenvoTix." + c[0]);
					object mgr = typeof(Form1).GetField("WebMail", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).GetValue(_h.Form);
					object ck = Activator.CreateInstance(ct, mgr, c[0], c[1], c[2]);
					System.Reflection.MethodInfo exec = ct.GetMethod("exec");
					// the page shown for the account (webMailManager.InfFile)
					string inf = (string)mgr.GetType().GetMethod("InfFile").Invoke(mgr, new object[] { c[0] == "webMailCk_mixi" ? 4 : 5, c[1] });
					Assert.Equal(1, exec.Invoke(ck, new object[] { false }));
					Assert.Contains(c[3], File.ReadAllText(inf));
					File.WriteAllText(inf, "seen");
					Assert.Equal(1, exec.Invoke(ck, new object[] { false }));       // the newest mail is the same: no new page
					Assert.Equal("seen", File.ReadAllText(inf));
					File.AppendAllText(dataFile, c[4] + "\n");
					Assert.Equal(1, exec.Invoke(ck, new object[] { false }));
					Assert.Contains(c[5], File.ReadAllText(inf));
				}
			}
			finally { _h.Form.PROXY = keep; p.Kill(); }
		}

		/// <summary>
		/// A connection over the GT file server's client limit is closed, and the server goes on
		/// accepting: once a place is free, the next request is answered.
		/// </summary>
		[Fact]
		public void Gt_server_accepts_again_after_a_connection_over_the_limit()
		{
			string root = Dir("gtServer");
			Directory.CreateDirectory(Path.Combine(root, "public"));
			File.WriteAllText(Path.Combine(root, "public", "index.html"), "<html>public top</html>");
			int port = RenvoTixHost.FreeUdpPort();
			GtServer gt = new GtServer(port, _h.Form);
			typeof(GtServer).GetField("_maxClients", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(gt, 1);
			try {
				using (TcpClient first = new TcpClient("127.0.0.1", port)) {
					RenvoTixHost.WaitFor(() => gt.AcceptedClients.Length == 1, 20);
					using (TcpClient over = new TcpClient("127.0.0.1", port)) {
						NetworkStream s = over.GetStream();
						s.ReadTimeout = 20000;
						try { Assert.Equal(0, s.Read(new byte[16], 0, 16)); } catch (IOException) { }	// closed by the server
					}
				}
				RenvoTixHost.WaitFor(() => gt.AcceptedClients.Length == 0, 20);
				Assert.Contains("public top", GtAsk(port, "GET /public/ HTTP/1.0\r\nHost: localhost\r\n\r\n"));
			}
			finally { gt.Close(); }
		}

		/// <summary>Ex:DataSet.Show: the table view of a DataSet closes by its CLOSE button.</summary>
		[Fact]
		public void Macro_dataset_view_closes_by_its_close_button()
		{
			string d = Dir("dsShow");
			File.WriteAllText(Path.Combine(d, "cols.txt"), "UTF-8\r\nSystem.String name\r\n");
			string mac = Path.Combine(d, "show.macro");
			File.WriteAllLines(mac, new[] { "UTF-8", ":Start {", " Ex:DataSet.Create: columns.data=input[0] o:result=str[1];", " put: value=str[1];",
				" Ex:DataSet.Show: columns.data=input[0] o:result=str[2];", " put: value=str[2];", " end:", " }" });
			StringUtil param = new StringUtil();
			param.add(Path.Combine(d, "cols.txt"));
			Assert.Equal("OK:|OK:", RunMacro(mac, param));
			Type vt = typeof(Form1).Assembly.GetType("RenvoTix.Form17_dataSetView");
			System.Windows.Forms.Form view = null;
			RenvoTixHost.WaitFor(() => (view = _h.Ui(() => {
				foreach (System.Windows.Forms.Form o in System.Windows.Forms.Application.OpenForms) if (vt.IsInstanceOfType(o) && o.Visible) return o;
				return null; })) != null, 30);
			try {
				System.Windows.Forms.Button close = (System.Windows.Forms.Button)vt.GetField("button1", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(view);
				Assert.Equal("CLOSE", close.Text);
				view.BeginInvoke(new Action(close.PerformClick));
				RenvoTixHost.WaitFor(() => _h.Ui(() => view.IsDisposed || !view.Visible), 10);
			}
			finally { _h.Ui(() => { if (!view.IsDisposed) view.Close(); return 0; }); }
		}
	}
}
