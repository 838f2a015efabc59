using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using KjFormClassNs;
using RenvoTix;
using Xunit;

namespace Suite.Tests.RenvoTix
{
	/// <summary>The mail jobs started from the main window's menu handlers, with their dialogs answered as a user does.</summary>
	[Collection("RenvoTix")]
	public class RenvoTixJobsABCTests
	{
		readonly RenvoTixHost _h;
		public RenvoTixJobsABCTests(RenvoTixHost h) { _h = h; }

		static string Tag() { return Guid.NewGuid().ToString("N").Substring(0, 8); }

		static object Field(object o, string name)
		{
			for (Type t = o.GetType(); t != null; t = t.BaseType) {
				FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
				if (f != null) return f.GetValue(o);
			}
			return null;
		}

		/// <summary>A menu item's handler, posted to the window's thread as a click is (its dialogs may be modal).</summary>
		void Menu(string handler, Action first = null)
		{
			MethodInfo m = typeof(Form1).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
			_menuError = null;
			// from a timer tick, as a click comes as a message (a modal dialog inside an Invoke'd call holds up later Invokes under Mono)
			_h.Ui(() => {
				System.Windows.Forms.Timer t = new System.Windows.Forms.Timer { Interval = 1 };
				t.Tick += delegate {
					t.Stop();
					try { if (first != null) first(); m.Invoke(_h.Form, new object[] { null, EventArgs.Empty }); } catch (TargetInvocationException e) { _menuError = e.InnerException; }
				};
				t.Start();
				return 0;
			});
		}
		volatile Exception _menuError;

		/// <summary>The first visible window of type T (that match accepts) within 30 s.</summary>
		T Dialog<T>(Func<T, bool> match = null) where T : Form
		{
			T found = null;
			try { RenvoTixHost.WaitFor(() => {
				if (_menuError != null) throw new Exception("menu handler", _menuError);
				// read from here: under Mono a window's Invoke waits while a modal box runs inside an earlier Invoke'd call
				Form[] open;
				try { open = Application.OpenForms.Cast<Form>().ToArray(); } catch (InvalidOperationException) { return false; }
				return (found = open.OfType<T>().FirstOrDefault(f => f.Visible && (match == null || match(f)))) != null;
			}, 30); } catch (TimeoutException) { throw new Exception(_h.Ui(() => string.Join("; ", Application.OpenForms.OfType<Form>().Select(f => f.GetType().FullName + " " + f.Visible + " [" + string.Join("|", AllText(f)) + "]")) + " / " + _h.Form.messageAreaText)); }
			return found;
		}

		/// <summary>A click posted to the dialog's thread (what it starts may open a modal box in turn).</summary>
		static void Click(Form f, string buttonField) { f.BeginInvoke(new Action(() => ((Button)Field(f, buttonField)).PerformClick())); }

		/// <summary>A mail that the loopback exim delivered with this text in it, within the given seconds.</summary>
		internal static string Exim(string text, int seconds)
		{
			string got = null;
			RenvoTixHost.WaitFor(() => (got = (Directory.Exists("/tmp/suite_exim/mail/new") ? Directory.GetFiles("/tmp/suite_exim/mail/new") : new string[0])
				.Select(File.ReadAllText).FirstOrDefault(s => s.Contains(text))) != null, seconds);
			return got;
		}

		string MailFile(string name, string text)
		{
			string f = Path.Combine(_h.Home, "mail1", "fileDir", name + ".dat");
			File.WriteAllText(f, text);
			return f;
		}

		/// <summary>
		/// The fault of a quick restart: the window's UDP numbers start at 0 again, and the service
		/// drops numbers it saw from that port within 80 s. The window first sends the protocol's
		/// reset (a message with no number), so even its first STARTUP is heard.
		/// </summary>
		[Fact]
		public void Restarted_window_is_heard_by_the_service_at_once()
		{
			for (int i = 0; i < 2; i++) {	// the second start comes seconds after the first one's "<0"
				_h.Restart();
				RenvoTixHost.WaitFor(() => { lock (_h.StartupIds) return _h.StartupIds.Contains("<0"); }, 10);
			}
		}

		/// <summary>
		/// A request mail is sent and its Message-ID kept (disposition IDs); the
		/// address-book contact's reply "accept autosend request" to it, when shown, asks to put him
		/// on the autosend list, which a restart keeps; then a file dropped into a folder of the server's AutosendList.txt
		/// goes to him by the template on the SMTP thread's own round.
		/// </summary>
		[Fact]
		public void Accepted_autosend_address_gets_the_watched_files()
		{
			Form1 f = _h.Form;
			string tag = Tag();
			string r = _h.Ui(() => {
				Form5 f5 = new Form5(f, Form5.Mode.New, null);
				((TextBox)Field(f5, "textBox_to")).Text = "bob@x.test";
				((TextBox)Field(f5, "textBox_subject")).Text = "autosend request " + tag;
				return f5.write_mailTxt();
			});
			Assert.StartsWith("OK:", r);
			string sent = Exim("autosend request " + tag, 60);
			string mid = sent.Split('\n').First(l => l.StartsWith("Message-ID:", StringComparison.OrdinalIgnoreCase)).Substring(11).Trim();
			Assert.NotNull(f._SendId.isExists(mid));

			string reply = MailFile("as_" + tag, "From: Bob <bob@x.test>\r\nTo: renvo@x.test\r\nSubject: Re: accept autosend request\r\nIn-Reply-To: " + mid + "\r\n\r\nok\r\n");
			_h.Ui(() => f.show_mail(reply, -1));
			Click(Dialog<KjMessageBox>(m => AllText(m).Any(t => t.Contains("utosend"))), "button1");
			RenvoTixHost.WaitFor(() => f.AutoSend.isListed("bob@x.test"), 10);
			_h.Restart();	// the list is saved encrypted at exit and read at start
			Assert.True(_h.Form.AutoSend.isListed("bob@x.test"));
			Assert.False(_h.Form.AutoSend.isListed("UTF-8"));	// the file's encoding line is no address
			Assert.False(File.Exists(Path.Combine(_h.Home, "ctrl", "TsilDnesotua.tmp")));

			string watch = Path.Combine(_h.Home, "autosend_" + tag), tmpl = Path.Combine(_h.Home, "autosend_" + tag + ".txt"), list = Path.Combine(_h.Home, "smtp1", "AutosendList.txt");
			Directory.CreateDirectory(watch);
			File.WriteAllText(tmpl, "From: renvo@x.test\r\nTo: bob@x.test\r\nSubject: autosend {{FILENAME}} " + tag + "\r\n##ElvaTo.CMD##ID\r\n##ElvaTo.CMD##MULTIPART-MIXED\r\n\r\n"
				+ "##ElvaTo.CMD##BOUNDARY\r\n##ElvaTo.CMD##INC as=\"application/pdf\" file=\"{{LOCAL_FILE}}\" filename=\"{{FILENAME}}\"\r\n##ElvaTo.CMD##BOUNDARY--\r\n");
			File.WriteAllText(Path.Combine(watch, "report.pdf"), "%PDF-1.1 " + tag);
			File.WriteAllText(list, "*.pdf;" + tmpl + ";" + watch + "\r\n");
			try {
				string got = Exim("autosend report.pdf " + tag, 60);
				Assert.Contains("To: <bob@x.test>", got);
				Assert.Contains(Convert.ToBase64String(Encoding.ASCII.GetBytes("%PDF-1.1 " + tag)), got.Replace("\r\n", "").Replace("\n", ""));
				Assert.True(File.Exists(Path.Combine(watch, "report.pdf.send")));
			} finally {
				File.Delete(list);
			}
		}

		/// <summary>With smtp-auth="CRAM-MD5" a mail from the compose window logs in by CRAM-MD5, which exim offers in its EHLO reply (its log names the authenticator).</summary>
		[Fact]
		public void Mail_goes_by_cram_md5_that_the_server_offers()
		{
			string tag = Tag();
			Assert.StartsWith("OK:", _h.Ui(() => {
				Form5 f5 = new Form5(_h.Form, Form5.Mode.New, null);
				((TextBox)Field(f5, "textBox_to")).Text = "bob@x.test";
				((TextBox)Field(f5, "textBox_subject")).Text = "cram " + tag;
				return f5.write_mailTxt();
			}));
			string sent = Exim("cram " + tag, 60);
			string id = sent.Split('\n').First(l => l.StartsWith("Message-ID:", StringComparison.OrdinalIgnoreCase)).Substring(11).Trim().Trim('<', '>');
			RenvoTixHost.WaitFor(() => File.ReadAllLines("/tmp/suite_exim/mainlog").Any(l => l.Contains("id=" + id)), 10);
			Assert.Contains("A=cram:smtpuser", File.ReadAllLines("/tmp/suite_exim/mainlog").First(l => l.Contains("id=" + id)));
		}

		/// <summary>送信済みメール一覧: a mail sent from Form5 is a row of the sent-mail list.</summary>
		[Fact]
		public void Mail_sent_from_Form5_is_in_the_sent_mail_list()
		{
			string tag = Tag();
			Assert.StartsWith("OK:", _h.Ui(() => {
				Form5 f5 = new Form5(_h.Form, Form5.Mode.New, null);
				((TextBox)Field(f5, "textBox_to")).Text = "hana@x.test";
				((TextBox)Field(f5, "textBox_subject")).Text = "sent list " + tag;
				return f5.write_mailTxt();
			}));
			Exim("sent list " + tag, 60);
			Menu("menu_sentList_Click");
			RenvoTixHost.WaitFor(() => _h.Ui(() => _h.Form.MailDataSet != null && _h.Form.MailDataSet.Tables[0].Select("subject = 'sent list " + tag + "'").Length == 1), 10);
		}

		/// <summary>A read receipt that comes back for a mail sent from here is kept, when shown, with that mail's Message-ID.</summary>
		[Fact]
		public void Returned_read_receipt_is_recorded_against_the_sent_id()
		{
			Form1 f = _h.Form;
			string tag = Tag();
			Assert.StartsWith("OK:", _h.Ui(() => {
				Form5 f5 = new Form5(f, Form5.Mode.New, null);
				((TextBox)Field(f5, "textBox_to")).Text = "hana@x.test";
				((TextBox)Field(f5, "textBox_subject")).Text = "confirm me " + tag;
				return f5.write_mailTxt();
			}));
			string sent = Exim("confirm me " + tag, 60);
			string mid = sent.Split('\n').First(l => l.StartsWith("Message-ID:", StringComparison.OrdinalIgnoreCase)).Substring(11).Trim();
			string b = "----r" + tag;
			string rcpt = MailFile("mdn_" + tag, "From: hana@x.test\r\nTo: renvo@x.test\r\nSubject: Return Receipt (displayed) - confirm me " + tag
				+ "\r\nMessage-ID: <mdn" + tag + "@x.test>\r\nMIME-Version: 1.0\r\nContent-Type: multipart/report; report-type=disposition-notification; boundary=\"" + b + "\"\r\n\r\n"
				+ "--" + b + "\r\nContent-Type: text/plain\r\n\r\nThe mail was displayed.\r\n--" + b + "\r\nContent-Type: message/disposition-notification\r\n\r\n"
				+ "Final-Recipient: rfc822;hana@x.test\r\nOriginal-Message-ID: " + mid + "\r\nDisposition: manual-action/MDN-sent-manually; displayed\r\n--" + b + "--\r\n");
			Assert.True(_h.Ui(() => f.show_mail(rcpt, -1)));
			object[] ar = null;
			var info = (global::TorveNix.TripleStr)Field(f._SendId, "_info");
			Assert.NotEqual(info.NullIndex, info.getIndexAndMembers_byTypeA(mid, ref ar));
			Assert.Equal("<mdn" + tag + "@x.test>", ar[2]);
		}

		/// <summary>自動送信の解除: the address the user moves up in the KjMultiSelectForm leaves the autosend list, the other stays.</summary>
		[Fact]
		public void Autosend_address_moved_up_leaves_the_list()
		{
			string tag = Tag(), gone = "a" + tag + "@x.test", kept = "b" + tag + "@x.test";
			FieldInfo fl = typeof(ElvaTo_autoSend).GetField("_list", BindingFlags.Instance | BindingFlags.NonPublic);
			_h.Ui(() => {
				if (fl.GetValue(_h.Form.AutoSend) == null) fl.SetValue(_h.Form.AutoSend, new global::TorveNix.StringUtil());
				var l = (global::TorveNix.StringUtil)fl.GetValue(_h.Form.AutoSend);
				l.add_wM(gone); l.add_wM(kept);
				return 0;
			});
			Menu("menu143_autoSend_Click");
			KjFormMultiSelectNs.KjMultiSelectForm ms = Dialog<KjFormMultiSelectNs.KjMultiSelectForm>();
			ms.Invoke(new Action(() => {
				ListBox lower = (ListBox)Field(ms, "listLower");
				lower.SelectedIndex = lower.Items.IndexOf(gone);
				((Button)Field(ms, "button2")).PerformClick();
			}));
			Click(ms, "buttonOK");
			RenvoTixHost.WaitFor(() => !_h.Form.AutoSend.isListed(gone), 10);
			Assert.True(_h.Form.AutoSend.isListed(kept));
		}

		/// <summary>PGP パスフレーズ: the passphrase of the first my.address is asked once, kept for the time chosen, and handed on again from the cache without asking.</summary>
		[Fact]
		public void Pgp_passphrase_is_asked_once_and_reused_from_the_cache()
		{
			string user = "renvo@x.test", pass = "pp " + Tag();
			RenvoTix_pgp pgp = _h.Form._PGPusers;
			Menu("menu_pgp_Click");
			KjInputForm inp = Dialog<KjInputForm>();
			inp.Invoke(new Action(() => { ComboBox[] c = (ComboBox[])Field(inp, "combos"); c[1].Text = pass; c[2].SelectedIndex = 2; }));	// 5 minutes
			Click(inp, "buttonOK");
			RenvoTixHost.WaitFor(() => pgp.use_passw(user) == pass, 10);
			Assert.InRange(pgp.getLifetime(user), 2, 300);
			Menu("menu_pgp_Click");	// no dialog now: the cached passphrase is queued again
			RenvoTixHost.WaitFor(() => pgp.use_passw(user) == pass, 10);
		}

		/// <summary>A read receipt for a mail that asks for one, sent through the server chosen in Form6.</summary>
		[Fact]
		public void Read_receipt_goes_out_through_the_server_chosen_in_Form6()
		{
			string tag = Tag();
			string src = MailFile("rr_" + tag, "From: Hana <hana@x.test>\r\nTo: renvo@x.test\r\nSubject: please confirm " + tag
				+ "\r\nMessage-ID: <rr" + tag + "@x.test>\r\nDisposition-Notification-To: hana@x.test\r\n\r\nread me\r\n");
			_h.Ui(() => _h.Form.show_mail(src, -1));
			Menu("menu_confReading_Click");
			Click(Dialog<KjMessageBox>(m => AllText(m).Contains("Return receipt info")), "button1");
			Form6 f6 = Dialog<Form6>();
			Assert.StartsWith("1: 127.0.0.1:", (string)f6.Invoke(new Func<string>(() => ((ListBox)Field(f6, "listBox1")).SelectedItem as string)));
			Click(f6, "button_ok");
			string got = Exim("please confirm " + tag, 60), head = got.Substring(0, got.IndexOf("\n\n", StringComparison.Ordinal) + 1);
			Assert.Contains("\nSubject: Return Receipt (displayed) - please confirm " + tag + "\n", head);	// X-Mailer, User-Agent: header lines
			Assert.Contains("\nUser-Agent: Mozilla/4.0", head);
			Assert.Matches(@"\nDate: \w{3}, \d\d \w{3} \d{4} \d\d:\d\d:\d\d [+-]\d{4}\n", head);	// from the offset passed
			Assert.Contains("Original-Message-ID: <rr" + tag + "@x.test>", got);
			Assert.Contains("Final-Recipient: rfc822;renvo@x.test", got);
		}

		/// <summary>An XMF template opens the compose window (as a macro hands it over), which sends its To, subject, body and x-headers.</summary>
		[Fact]
		public void Xmf_template_is_composed_and_sent()
		{
			string tag = Tag(), xmf = Path.Combine(_h.Home, "t_" + tag + ".xmf");
			File.WriteAllText(xmf, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<xmf><mailformat><mail><subject>order " + tag + "</subject>"
				+ "<to><to-item><address>bob@x.test</address><name>Bob</name></to-item></to>"
				+ "<x-header><key>X-Client</key><value>C{{ClientNumber}}</value></x-header><body>please send " + tag + "</body></mail></mailformat></xmf>");
			ElvaTo_XMF gx = new ElvaTo_XMF(_h.Form, xmf);
			Assert.Equal("OK:", gx.analyze());
			Assert.StartsWith("OK:", _h.Form.execDlg_p1(new Form1.DLG_p1(_h.Form.dlg_goForm5_byXmf), gx));
			Form5 f5 = Dialog<Form5>(f => ((TextBox)Field(f, "textBox_subject")).Text == "order " + tag);
			Assert.StartsWith("OK:", _h.Ui(() => f5.write_mailTxt()));
			_h.Ui(() => { f5.Close(); return 0; });
			string got = Exim("order " + tag, 60);
			Assert.Contains("To: bob@x.test", got);
			Assert.Contains("X-Client: C" + _h.Form.Util.ClientNumber, got);
			Assert.Contains("please send " + tag, got);
		}

		/// <summary>The parts of a message/partial mail in the list are joined into the whole mail.</summary>
		[Fact]
		public void Split_mail_parts_in_the_list_are_joined()
		{
			string tag = Tag();
			string inner = "From: shop@x.test\r\nSubject: big order " + tag + "\r\nContent-Type: text/plain\r\n\r\nline one\r\nline two\r\nline three\r\n";
			string[] cut = { inner.Substring(0, 40), inner.Substring(40, 40), inner.Substring(80) };
			DataSet ds = null;
			_h.Form.read_xml_dSet(null, 2, ref ds);
			string first = null;
			foreach (int n in new[] { 2, 1, 3 }) {
				string f = MailFile("part" + n + "_" + tag, "From: shop@x.test\r\nTo: renvo@x.test\r\nSubject: big order " + tag + " (" + n + "/3)\r\n"
					+ "Content-Type: message/partial; id=\"" + tag + "@x.test\"; number=" + n + "; total=3\r\n\r\n" + cut[n - 1]);
				DataRow row = ds.Tables[0].NewRow();
				row["Num"] = n;
				row["source"] = f;
				row["content-type"] = "message/partial";
				ds.Tables[0].Rows.Add(row);
				if (n == 1) first = f;
			}
			// the list and the mail on screen are set in the same turn of the window's thread as the click: a mail list
			// that the service sends for an earlier test in between would otherwise replace the list
			Menu("menu_bunKatsu_Click", () => { _h.Form.MailDataSet = ds; _h.Form.show_mail(first, -1); });
			string dir = Path.GetDirectoryName(first);
			string joined = null;
			RenvoTixHost.WaitFor(() => (joined = Directory.GetFiles(dir, "part1_" + tag + "_joined*").FirstOrDefault()) != null, 20);
			string all = File.ReadAllText(joined);
			Assert.Contains("Subject: big order " + tag + "\r\n", all);
			Assert.Contains("line one\r\nline two\r\nline three", all);
		}

		/// <summary>An encrypted block in the text area is decrypted with the key XML its Key: URL serves, after the user confirms.</summary>
		[Fact]
		public void Encrypted_block_is_decrypted_with_the_key_from_its_url()
		{
			string tag = Tag();
			byte[] key = new byte[16], iv = new byte[16];
			new Random().NextBytes(key); new Random().NextBytes(iv);
			byte[] enc = new KjCrypt.RijndaelUtil(key, iv).encrypt(Encoding.UTF8.GetBytes("secret meeting " + tag));
			int port = Suite.Tests.Ssl.SslCerts.FreePort();
			HttpListener hl = new HttpListener();
			hl.Prefixes.Add("http://127.0.0.1:" + port + "/");
			hl.Start();
			new Thread(() => {
				try {
					HttpListenerContext c = hl.GetContext();
					byte[] b = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><keyInfo><key>" + Convert.ToBase64String(key) + "</key></keyInfo>");
					c.Response.ContentType = "application/xml";
					c.Response.OutputStream.Write(b, 0, b.Length);
					c.Response.Close();
				} catch { }
			}) { IsBackground = true }.Start();
			try {
				string text = "Dear user,\r\n---\r\nEncryption: Rijndael\r\nKey: http://127.0.0.1:" + port + "/k" + tag + ".xml\r\nIV: " + Convert.ToBase64String(iv)
					+ "\r\n\r\n" + Convert.ToBase64String(enc) + "\r\n---\r\nbye\r\n";
				_h.Ui(() => { ((TextBox)Field(_h.Form, "tBox1")).Text = text; return 0; });
				Menu("menu_decRijn_Click");
				Click(Dialog<KjMessageBox>(m => m.Text.Contains("Decrypted")), "button1");
				RenvoTixHost.WaitFor(() => _h.Form.messageAreaText.Contains("secret meeting " + tag), 10);
				Assert.StartsWith("Dear user,\r\n", _h.Form.messageAreaText);
				Assert.DoesNotContain("Encryption:", _h.Form.messageAreaText);
			} finally {
				hl.Close();
			}
		}

		/// <summary>The certificates of an S/MIME-signed mail are saved, named by serial number, into the folder chosen.</summary>
		[Fact]
		public void Certificates_of_a_signed_mail_are_saved()
		{
			var certs = new Suite.Tests.Ssl.SslCerts();
			string tag = Tag(), body = Path.Combine(certs.Dir, "body.txt"), signedF = Path.Combine(certs.Dir, "signed.eml");
			File.WriteAllText(body, "signed text " + tag + "\r\n");
			Suite.Tests.Ssl.SslCerts.Run("smime -sign -in " + body + " -signer " + certs.Cert + " -inkey " + certs.Key
				+ " -from hana@x.test -to renvo@x.test -subject signed" + tag + " -out " + signedF).WaitForExit();
			string src = MailFile("sig_" + tag, File.ReadAllText(signedF));
			string to = Path.Combine(_h.Home, "certs_" + tag);
			Directory.CreateDirectory(to);
			_h.Ui(() => _h.Form.show_mail(src, -1));
			Menu("menu_saveCerts_Click");
			KjInputForm inp = Dialog<KjInputForm>();
			inp.Invoke(new Action(() => ((ComboBox[])Field(inp, "combos"))[1].Text = to));
			Click(inp, "buttonOK");
			KjMessageBox done = Dialog<KjMessageBox>(m => m.Text.Contains("Certificates Saved"));
			done.BeginInvoke(new Action(done.Close));
			string serial = new System.Security.Cryptography.X509Certificates.X509Certificate2(certs.Cert).SerialNumber;
			Assert.True(File.Exists(Path.Combine(to, serial + ".cer")));
		}

		/// <summary>A mail's zip attachment is unzipped into the folder chosen, after the list of its entries is confirmed.</summary>
		[Fact]
		public void Zip_attachment_is_unzipped_into_the_folder_chosen()
		{
			string tag = Tag(), zipF = Path.Combine(_h.Home, "z_" + tag + ".zip"), to = Path.Combine(_h.Home, "unz_" + tag);
			using (var z = new Ionic.Zip.ZipFile()) { z.AddEntry("note.txt", "zipped " + tag); z.Save(zipF); }
			Directory.CreateDirectory(to);
			string b = "----b" + tag;
			string src = MailFile("zip_" + tag, "From: hana@x.test\r\nTo: renvo@x.test\r\nSubject: files\r\nMIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"" + b + "\"\r\n\r\n"
				+ "--" + b + "\r\nContent-Type: text/plain\r\n\r\nsee the zip\r\n--" + b + "\r\nContent-Type: application/zip; name=\"files.zip\"\r\n"
				+ "Content-Transfer-Encoding: base64\r\nContent-Disposition: attachment; filename=\"files.zip\"\r\n\r\n"
				+ Convert.ToBase64String(File.ReadAllBytes(zipF), Base64FormattingOptions.InsertLineBreaks) + "\r\n--" + b + "--\r\n");
			_h.Ui(() => _h.Form.show_mail(src, -1));
			Menu("menu_unzip_Click");
			Form ask = Dialog<Form>(f => !(f is KjMessageBox) && Buttons(f).Any(x => x.Text == "Yes"));	// MessageBox.Show's
			ask.Invoke(new Action(() => Buttons(ask).First(x => x.Text == "Yes").PerformClick()));
			Click(Dialog<KjMessageBox>(m => m.Text.Contains(".zip")), "button1");
			KjInputForm inp = Dialog<KjInputForm>();
			inp.Invoke(new Action(() => ((ComboBox[])Field(inp, "combos"))[1].Text = to));
			Click(inp, "buttonOK");
			KjMessageBox end = Dialog<KjMessageBox>(m => AllText(m).Contains("展開したファイルの一覧"));
			string endText = (string)end.Invoke(new Func<string>(() => { string t = string.Join("|", AllText(end)); end.Close(); return t; }));
			Assert.True(File.Exists(Path.Combine(to, "note.txt")), endText);
			Assert.Equal("zipped " + tag, File.ReadAllText(Path.Combine(to, "note.txt")));
		}

		/// <summary>
		/// An Internet shortcut dropped into the url folder while the window runs is fetched by AntiLink,
		/// opened once in the browser (a recording xdg-open first on PATH) and removed; the image the page shows is saved into the folder chosen.
		/// </summary>
		[Fact]
		public void Url_file_dropped_into_the_url_folder_is_opened()
		{
			string tag = Tag(), f = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LORROFEN", "Proserpine", "url", tag + ".url");
			string bin = Path.Combine(_h.Home, "bin_" + tag), to = Path.Combine(_h.Home, "Images_" + tag), path = Environment.GetEnvironmentVariable("PATH");
			Directory.CreateDirectory(bin);
			Directory.CreateDirectory(to);
			File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" >> " + bin + "/opened\n");
			System.Diagnostics.Process.Start("chmod", "+x " + bin + "/xdg-open").WaitForExit();
			Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
			byte[] png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");
			int port = Suite.Tests.Ssl.SslCerts.FreePort();
			HttpListener hl = new HttpListener();
			hl.Prefixes.Add("http://127.0.0.1:" + port + "/");
			hl.Start();
			File.WriteAllText(Path.Combine(_h.Home, "ctrl", "allowLink.txt"), "UTF-8\r\n");	// AntiLink's list (README)
			try {
				IAsyncResult got = hl.BeginGetContext(null, null);
				// dropped in whole, as the desktop moves a file (written in place, its watcher can read it while it is still empty)
				string made = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(f)), tag + ".url");
				File.WriteAllText(made, "[InternetShortcut]\r\nURL=http://127.0.0.1:" + port + "/u" + tag + ".html\r\n");
				File.Move(made, f);
				Assert.True(got.AsyncWaitHandle.WaitOne(30000), _h.Form.messageAreaText);
				HttpListenerContext c = hl.EndGetContext(got);
				Assert.Equal("/u" + tag + ".html", c.Request.RawUrl);
				byte[] b = Encoding.UTF8.GetBytes("<html><body>shortcut page <img src=\"i" + tag + ".png\"></body></html>");
				c.Response.ContentType = "text/html";
				c.Response.OutputStream.Write(b, 0, b.Length);
				c.Response.Close();
				RenvoTixHost.WaitFor(() => !File.Exists(f), 10);
				Click(Dialog<KjMessageBox>(m => m.Text.Contains("Save image files")), "button1");	// Yes
				Form fd = Dialog<Form>(x => Field(x, "owner") is FolderBrowserDialog);
				fd.Invoke(new Action(() => { var d = (FolderBrowserDialog)Field(fd, "owner"); d.SelectedPath = to; ((Button)Field(d, "okButton")).PerformClick(); }));
				got = hl.BeginGetContext(null, null);
				Assert.True(got.AsyncWaitHandle.WaitOne(30000), _h.Form.messageAreaText);
				c = hl.EndGetContext(got);
				Assert.Equal("/i" + tag + ".png", c.Request.RawUrl);
				c.Response.ContentType = "image/png";
				c.Response.OutputStream.Write(png, 0, png.Length);
				c.Response.Close();
				RenvoTixHost.WaitFor(() => Directory.GetFiles(to).Length > 0, 30);
				Assert.Equal(png, File.ReadAllBytes(Directory.GetFiles(to)[0]));
				RenvoTixHost.WaitFor(() => _h.Form.messageAreaText.Contains("[images] OK 1 URL(s) -> " + to), 30);
				Assert.Matches("\\[images\\] OK http://127.0.0.1:" + port + "/i" + tag + "\\.png -> .*" + Path.GetFileName(Directory.GetFiles(to)[0]), _h.Form.messageAreaText);
				Assert.Single(File.ReadAllLines(Path.Combine(bin, "opened")));
			} finally {
				hl.Close();
				Environment.SetEnvironmentVariable("PATH", path);
			}
		}

		/// <summary>データフォルダを新規作成 shows its help; at exit ELVATO_HOME.cfg is put aside (the next start asks for the folder) and the setting zips are put back to be unpacked there.</summary>
		[Fact]
		public void New_data_folder_option_is_carried_out_at_exit()
		{
			string prof = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JTC", "Proserpine"), cfg = Path.Combine(prof, "ELVATO_HOME.cfg");
			Directory.CreateDirectory(Path.Combine(_h.Home, "help"));
			File.Copy(Path.Combine(Suite.Tests.Misc.MiscRepo.Root(), "RenvoTix", "help", "elvato_home_createBase.txt"), Path.Combine(_h.Home, "help", "elvato_home_createBase.txt"), true);
			File.WriteAllText(Path.Combine(prof, "config.zip.bak"), "unpacked before");
			Menu("menu_exitOption_Click");	// no sender: the 新規作成 item
			PopupMessage help = Dialog<PopupMessage>(p => AllText(p).Any(t => t.Contains("ELVATO_HOME.cfg")));
			help.BeginInvoke(new Action(help.Close));
			_h.Restart(() => {
				Assert.False(File.Exists(cfg));
				Assert.True(File.Exists(Path.Combine(prof, "config.zip")));
				File.Delete(Path.Combine(prof, "config.zip"));
				File.Move(cfg + ".bak", cfg);
			});
		}

		/// <summary>A new folder chosen at the first start gets the shipped config.zip unpacked into its ctrl, and the window opens with no accounts.</summary>
		[Fact]
		public void New_folder_at_first_start_opens_with_no_accounts()
		{
			string prof = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JTC", "Proserpine"), cfg = Path.Combine(prof, "ELVATO_HOME.cfg");
			string to = Path.Combine(_h.Home, "New_" + Tag());
			Directory.CreateDirectory(to);
			_h.Restart(() => {
				File.Move(cfg, cfg + ".first");
				new Thread(() => {
					Form fd = Dialog<Form>(f => Field(f, "owner") is FolderBrowserDialog);	// the first start's folder dialog
					fd.Invoke(new Action(() => { var d = (FolderBrowserDialog)Field(fd, "owner"); d.SelectedPath = to; ((Button)Field(d, "okButton")).PerformClick(); }));
				}) { IsBackground = true }.Start();
			});
			Assert.Equal(to, _h.Form.BaseDir);
			Assert.True(File.Exists(Path.Combine(to, "ctrl", "ElvaTo.cfg")));
			Assert.Equal(0, _h.Ui(() => ((ComboBox)Field(_h.Form, "comboBox1")).Items.Count));
			_h.Restart(() => { File.Delete(cfg); File.Move(cfg + ".first", cfg); File.Delete(Path.Combine(prof, "config.zip.bak")); });
		}

		/// <summary>The desktop shortcut to the help page (the first start makes it) opens the page shipped beside RenvoTix.exe with the desktop's opener.</summary>
		[Fact]
		public void Help_page_shortcut_opens_the_page_beside_the_exe()
		{
			const string page = "ネットにつながらない場合は…(Help).html";
			Assert.True(ElvaToSetup.createShortcut(true));
			string exec = File.ReadAllLines(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ネットにつながらない場合は…(Help).desktop")).Single(l => l.StartsWith("Exec=", StringComparison.Ordinal));
			Assert.Equal("Exec=xdg-open \"" + Path.GetDirectoryName(Application.ExecutablePath) + "/" + page + "\"", exec);
			Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(typeof(Form1).Assembly.Location), page)));
		}

		/// <summary>A mail file in mail1's fileDir (a path with capitals), shown alone in the window's list, its row current.</summary>
		string ListedMail(string name)
		{
			string src = MailFile(name, "From: hana@x.test\r\nSubject: " + name + "\r\n\r\nx\r\n"), list = Path.Combine(_h.Home, name + ".xml");
			File.WriteAllText(list, "<mailList><mail><subject>" + name + "</subject><source>" + src + "</source><size>10</size></mail></mailList>");
			_h.Ui(() => {
				_h.Form.ServConfig = _h.Form.Util.get_serverConfig("mail1");
				DataSet ds = null;
				_h.Form.read_xml_dSet(list, 1, ref ds);
				return typeof(Form1).GetMethod("dlg_showMailList", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(_h.Form, new object[] { ds });
			});
			return src;
		}

		/// <summary>メール → 削除: the selected mail's file is deleted.</summary>
		[Fact]
		public void Deleted_mail_leaves_its_folder()
		{
			string src = ListedMail("Del_" + Tag());
			Menu("menu_delete_Click");
			RenvoTixHost.WaitFor(() => !File.Exists(src), 10);
		}

		/// <summary>メール → 移動: the selected mail's file goes to the folder chosen in the folder dialog.</summary>
		[Fact]
		public void Moved_mail_goes_to_the_folder_chosen()
		{
			string src = ListedMail("Mov_" + Tag()), to = Path.Combine(_h.Home, "Moved_" + Tag());
			Directory.CreateDirectory(to);
			Menu("menu_move_Click");
			Form fd = Dialog<Form>(f => Field(f, "owner") is FolderBrowserDialog);	// Mono's dialog form
			fd.Invoke(new Action(() => { var d = (FolderBrowserDialog)Field(fd, "owner"); d.SelectedPath = to; ((Button)Field(d, "okButton")).PerformClick(); }));
			RenvoTixHost.WaitFor(() => File.Exists(Path.Combine(to, Path.GetFileName(src))), 10);
			Assert.False(File.Exists(src));
		}

		/// <summary>The text area's B/Q decode: Base64 that is no encoded word is decoded in the charset chosen (UTF-8).</summary>
		[Fact]
		public void Base64_text_is_decoded_in_the_charset_chosen()
		{
			string word = "こんにちは " + Tag();
			TextBox t = (TextBox)Field(_h.Form, "tBox1");
			_h.Ui(() => {
				t.Text = Convert.ToBase64String(Encoding.UTF8.GetBytes(word));
				t.SelectAll();
				System.Windows.Forms.Timer tm = new System.Windows.Forms.Timer { Interval = 1 };	// posted, as a click comes: the dialogs are modal
				tm.Tick += delegate { tm.Stop(); t.ContextMenu.MenuItems[9].PerformClick(); };
				tm.Start();
				return 0;
			});
			Click(Dialog<KjSelectForm>(), "buttonOK");	// the first charset offered, UTF-8
			KjMessageBox m = Dialog<KjMessageBox>(x => x.Text.StartsWith("From base64", StringComparison.Ordinal));
			string shown = (string)m.Invoke(new Func<string>(() => { string s = m.Text + "|" + string.Join("|", AllText(m)); m.Close(); return s; }));
			Assert.Contains("UTF-8", shown);
			Assert.Contains(word, shown);
		}

		/// <summary>The mail panel opens with the shown mail in a tab.</summary>
		[Fact]
		public void Mail_panel_shows_the_mail_in_a_tab()
		{
			string tag = Tag();
			string src = MailFile("mp_" + tag, "From: hana@x.test\r\nTo: renvo@x.test\r\nSubject: panel " + tag + "\r\n\r\npanel body " + tag + "\r\n");
			_h.Ui(() => _h.Form.show_mail(src, -1));
			Menu("menu_mailPanel_Click");
			Form18_mailPanel p = Dialog<Form18_mailPanel>();
			string shown = _h.Ui(() => string.Join("|", AllText(p)));
			_h.Ui(() => { p.Close(); return 0; });
			Assert.Contains("panel " + tag, shown);
			Assert.Contains("panel body " + tag, shown);
		}

		static System.Collections.Generic.IEnumerable<Button> Buttons(Control c)
		{
			if (c is Button) yield return (Button)c;
			foreach (Control x in c.Controls) foreach (Button b in Buttons(x)) yield return b;
		}

		static System.Collections.Generic.IEnumerable<string> AllText(Control c)
		{
			yield return c.Text;
			foreach (Control x in c.Controls) foreach (string s in AllText(x)) yield return s;
		}

		/// <summary>Print: the shown mail goes to a PrintDocument; with no printer under Mono the error is reported in the text area.</summary>
		[Fact]
		public void Print_reports_what_the_printing_system_answers()
		{
			string tag = Tag();
			string src = MailFile("pr_" + tag, "From: hana@x.test\r\nTo: renvo@x.test\r\nSubject: print " + tag + "\r\n\r\nprint me\r\n");
			_h.Ui(() => _h.Form.show_mail(src, -1));
			_h.Ui(() => { _h.Form.menu113_printMail(); return 0; });
			RenvoTixHost.WaitFor(() => _h.Form.messageAreaText.Contains("[!] print:"), 10);
		}
	}
}
