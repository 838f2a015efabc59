using System;
using System.Data;
using System.IO;
using System.Text;
using System.Threading;
using RenvoTix;
using Xunit;

namespace Suite.Tests.RenvoTix
{
	[Collection("RenvoTix")]
	public class RenvoTixTests
	{
		readonly RenvoTixHost _h;
		public RenvoTixTests(RenvoTixHost h) { _h = h; }

		string Mail1 { get { return Path.Combine(_h.Home, "mail1"); } }

		/// <summary>A mail file in mail1's fileDir and the list entry the service writes for it.</summary>
		string MailEntry(string name, string subject, string mark1, out string src)
		{
			src = Path.Combine(Mail1, "fileDir", name + ".dat");
			File.WriteAllText(src, "From: Hana <hana@x.test>\r\nTo: renvo@x.test\r\nSubject: " + subject
				+ "\r\nMessage-ID: <" + name + "@x.test>\r\nDate: Fri, 18 Dec 2026 10:00:00 +0900\r\n\r\nbody of " + name + "\r\n");
			return "<mail><subject>" + subject + "</subject><from-addr>hana@x.test</from-addr><from-name>Hana</from-name>"
				+ "<date-ymd>2026/12/18</date-ymd><date-hms>10:00:00</date-hms><date-ticks>0</date-ticks><source>" + src + "</source>"
				+ "<content-type>text/plain</content-type><recv-ymd>2026/12/18</recv-ymd><recv-hms>10:00:01</recv-hms><recv-ticks>0</recv-ticks>"
				+ "<to-addr>renvo@x.test</to-addr><size>100</size><mark1>" + mark1 + "</mark1><flag></flag><reFwd></reFwd><recvIpList></recvIpList></mail>\r\n";
		}

		string ListFile(string suffix, params string[] entries)
		{
			string f = Path.Combine(Mail1, "mailList.xml" + suffix);
			File.WriteAllText(f, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<mailList>\r\n" + string.Concat(entries) + "</mailList>\r\n");
			return f;
		}

		/// <summary>The data folder comes from ELVATO_HOME.cfg, and the window tells the service its UDP port (STARTUP).</summary>
		[Fact]
		public void Start_takes_the_data_folder_and_announces_itself_to_the_service()
		{
			Assert.Equal(_h.Home, _h.Form.BaseDir);
			Assert.Equal(_h.Home + @"\ctrl", _h.Form.CtrlDir);
			RenvoTixHost.WaitFor(() => _h.StartupSeen, 30);
			Assert.Equal(_h.ViewPort, KjUdp.UdpRecv.portInfoFile_Read(_h.Home, "VIEW"));
		}

		/// <summary>The mail shown in the text area (as a double-click in the list shows it) has its whole Date line.</summary>
		[Fact]
		public void Shown_mail_has_its_whole_date_line()
		{
			string src;
			MailEntry("d_" + Guid.NewGuid().ToString("N"), "dated", "", out src);
			Assert.True(_h.Ui(() => _h.Form.show_mail(src, -1)));
			string text = _h.Form.messageAreaText;
			Assert.EndsWith("\r\nDate: Fri, 18 Dec 2026 10:00:00 +0900", text.Substring(0, text.IndexOf("\r\n\r\n", StringComparison.Ordinal)));	// the summary above the mail
		}

		/// <summary>The list is asked of the service over UDP and its reply file is shown, unread mails counted.</summary>
		[Fact]
		public void MailList_from_the_service_is_shown_with_the_unread_count()
		{
			string s1, s2;
			_h.ListFileToAnswer = ListFile(".reply", MailEntry("l1", "first", "NEW!", out s1), MailEntry("l2", "second", "", out s2));
			_h.Ui(() => { _h.Form.MailDataSet = null; _h.Form.request_mailList(); return 0; });
			RenvoTixHost.WaitFor(() => _h.Form.MailDataSet != null, 30);
			DataTable t = _h.Form.MailDataSet.Tables[0];
			Assert.Equal(2, t.Rows.Count);
			Assert.Equal("second", t.Rows[1]["subject"]);
			Assert.Equal(1, _h.Form.Util.count_midokuMails(_h.Form.MailDataSet));
			Assert.Equal("mail1", _h.Form.LoadingKey.Value);
		}

		/// <summary>
		/// Viewing and marking a mail, and the rule they rest on: a mail viewed is registered read (.yonda), a flag
		/// set (.flags) and a deletion (.deleted) go to the list's side files, which the service
		/// merges into its list: NEW! cleared, flag "*", the deleted mail gone.
		/// </summary>
		[Fact]
		public void Read_flag_and_delete_marks_reach_the_service_list()
		{
			string a, b, c;
			string ea = MailEntry("m_a", "view me", "NEW!", out a), eb = MailEntry("m_b", "flag me", "", out b), ec = MailEntry("m_c", "delete me", "", out c);
			string use = ListFile(".use", ea, eb, ec);
			foreach (string sfx in new[] { ".yonda", ".flags", ".deleted" }) File.Delete(Path.Combine(Mail1, "mailList.xml" + sfx));
			_h.Ui(() => {
				_h.Form.ServConfig = _h.Form.Util.get_serverConfig("mail1");
				DataSet ds = null;
				_h.Form.read_xml_dSet(use, 1, ref ds);
				_h.Form.MailDataSet = ds;
				_h.Form.show_mail(a, 0);
				_h.Form.Pop3Flags_regIt(b, true);
				return _h.Form.PopImapMailDelete_regIt(c);
			});
			Assert.Contains("body of m_a", _h.Form.messageAreaText);
			Assert.Contains("view me", _h.Form.messageAreaText);

			BelvaVel.ElvaTo_pop3Thread.refresh_listFile(_h.Form.ServConfig, null);
			string merged = File.ReadAllText(use);
			int ia = merged.IndexOf("m_a.dat"), ib = merged.IndexOf("m_b.dat");
			Assert.True(ia >= 0 && ib >= 0);
			Assert.DoesNotContain("NEW!", merged);
			Assert.Contains("<flag>*</flag>", merged.Substring(ib));
			Assert.DoesNotContain("m_c.dat", merged);
		}

		/// <summary>
		/// A reply written by the compose window lands as *.mail.txt in server 1's
		/// send folder; the SMTP thread sends it (POP before SMTP, CRAM-MD5) to the exim of .ci/run
		/// (the mail.txt leaves the queue).
		/// </summary>
		[Fact]
		public void Reply_from_Form5_is_sent_through_the_smtp_queue()
		{
			string src;
			MailEntry("r1", "question " + Guid.NewGuid().ToString("N").Substring(0, 8), "", out src);
			string r = _h.Ui(() => {
				_h.Form.ServConfig = _h.Form.Util.get_serverConfig("mail1");
				_h.Form.show_mail(src, -1);
				Form5 f5 = new Form5(_h.Form, Form5.Mode.Reply, _h.Form._MAIL);
				return f5.write_mailTxt();
			});
			Assert.StartsWith("OK:", r);
			string subject = "Re: " + _h.Form._MAIL.get_subject("");
			string got = null;
			for (int i = 0; i < 300 && got == null; i++, Thread.Sleep(100))
				foreach (string f in Directory.Exists("/tmp/suite_exim/mail/new") ? Directory.GetFiles("/tmp/suite_exim/mail/new") : new string[0])
					if (File.ReadAllText(f).Contains(subject)) got = File.ReadAllText(f);
			Assert.NotNull(got);
			Assert.Contains("In-Reply-To: <r1@x.test>", got);
			Assert.Contains("From: \"Renvo Test\" <renvo@x.test>", got);
			Assert.Contains("> body of r1", got);
			Assert.False(File.Exists(r.Substring(3).Replace('\\', '/')));
		}

		/// <summary>SMTP queue rule: a mail.txt that can't be converted (its attachment is missing) is set aside as .sendError with the cause on top, not retried.</summary>
		[Fact]
		public void Unconvertible_mail_txt_is_set_aside_with_its_error()
		{
			string f = Path.Combine(_h.Home, "smtp1", "bad_" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".mail.txt");
			File.WriteAllText(f, "##ElvaTo.CMD##MULTIPART-MIXED\r\nSubject: bad\r\nFrom: renvo@x.test\r\nTo: bob@x.test\r\n\r\n##ElvaTo.CMD##BOUNDARY\r\n"
				+ "##ElvaTo.CMD##INC as=\"application/octet-stream\" file=\"/nonexistent/x.bin\" filename=\"x.bin\"\r\n##ElvaTo.CMD##BOUNDARY--\r\n");
			_h.Form._SMTP.SMTP_SEND.add(1);
			string err = Path.ChangeExtension(f, "sendError");
			RenvoTixHost.WaitFor(() => File.Exists(err) && !File.Exists(f), 40);	// the error file is written first, then mail.txt deleted
			Assert.StartsWith("// Error:", File.ReadAllLines(err)[1]);
		}

		/// <summary>
		/// On IMAP (dovecot of .ci/run, a mailbox of its own): a listed IMAP mail is fetched
		/// into imap4.fileDir to be shown, and its deletion is done on the server.
		/// </summary>
		[Fact]
		public void Imap_mail_is_fetched_for_viewing_and_deleted_on_the_server()
		{
			string box = "renvo" + Guid.NewGuid().ToString("N").Substring(0, 8), up = Path.GetTempFileName();
			File.WriteAllText(up, "From: i@x.test\r\nSubject: imap-renvo\r\n\r\nimap body\r\n");
			var i4 = new KjTcpIp.Imap4("127.0.0.1", 11143, SecBase.SecuProtoFlags.None, null);
			Assert.StartsWith("OK:", i4.connect(10000));
			Assert.StartsWith("OK:", i4.login_cramMD5("testuser", "testpass"));
			Assert.StartsWith("OK:", i4.createMailBox(box, 5000));
			int t = 10000; var files = new global::TorveNix.SSSutil(); files.put_nM(up, "", null);
			i4.uploadMails(ref files, -1, "+0900", box, ref t);
			global::TorveNix.BindataUtil heads; KjTcpIp.FetchInfo fi; long val; global::TorveNix.LSutil st; long uid; string flags; long size;
			Assert.StartsWith("OK:", i4.getHeaders(box, ref t, out heads, out fi, out val, out st));
			fi.GetTail(out uid, out flags, out size, false);
			string imap = Path.Combine(_h.Home, "imap1");
			Directory.CreateDirectory(imap);
			File.WriteAllText(Path.Combine(imap, "imap4.cfg"), "imap4.server: 127.0.0.1\nimap4.port: 11143\nimap4.user: testuser\nimap4.pass: testpass\n"
				+ "imap4.mailList: \"" + imap + "/mailList.xml\"\nimap4.fileDir: \"" + imap + "/fileDir\"\n");
			File.AppendAllText(Path.Combine(_h.Home, "ctrl", "pop3_dir.txt"), "imap1.dir: " + imap + "\n");
			string src = ",::;imap1,::;" + box + ",::;" + val + ",::;" + uid;
			int del = _h.Ui(() => {
				_h.Form.ServConfig = _h.Form.Util.get_serverConfig("imap1");
				_h.Form.Imap4Object = null;
				_h.Form.show_mail(src, -1);
				return _h.Form.PopImapMailDelete_regIt(src);
			});
			Assert.True(_h.Form.isImap4Server());
			Assert.Contains("imap body", _h.Form.messageAreaText);
			Assert.True(File.Exists(Path.Combine(imap, "fileDir", box, val.ToString(), uid + ".dat")));
			Assert.Equal(1, del);
			global::TorveNix.LSutil fl, st2;
			Assert.StartsWith("OK:", i4.getFlags(box, ref t, ref val, out fl, out st2));
			Assert.Contains("\\Deleted", fl.getString_byLong(uid, ""));
			i4.unSelect(5000);
			i4.deleteMailBox(box, 5000);
			i4.logout(5000, true);
		}
	}
}
