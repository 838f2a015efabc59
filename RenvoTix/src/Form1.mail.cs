using System;
using System.Collections;
using System.Data;
using System.Windows.Forms;

using TorveNix;
using KjTcpIp;

namespace RenvoTix
{
	public partial class Form1
	{
		private static readonly string[] mailListColumns = {
			"Num", "subject", "from-addr", "from-name", "date-ymd", "date-hms", "date-ticks", "source",
			"content-type", "recv-ymd", "recv-hms", "recv-ticks", "to-addr", "size", "mark1", "flag",
			"reFwd", "recvIpList" };

		/// <summary>The receipt's Message-ID kept with the sent mail its Original-Message-ID names (ElvaTo_DispoNotif).</summary>
		private bool record_dispoNotif(MailAnalyze ma)
		{
			string s = ma.get_1stBlockContents("message/disposition-notification", true);
			int i = s == null ? -1 : s.IndexOf("Original-Message-ID:", StringComparison.OrdinalIgnoreCase);
			if (i < 0) return false;
			string id = s.Substring(i + 20).Split('\r', '\n')[0].Trim();
			bool ok = _SendId.setDispoNotif(id, ma.MessageId);
			log("[record_dispoNotif] " + id + " <- " + ma.MessageId + " " + ok);
			return ok;
		}

		/// <summary>
		/// mode 2: an empty mail list (the columns the list files hold); mode 1: the list file
		/// read into it, rows numbered in file order.
		/// </summary>
		public void read_xml_dSet(string file, int mode, ref DataSet dSet)
		{
			DataSet ds = new DataSet("mailList");
			DataTable tb = ds.Tables.Add("mail");
			foreach (string c in mailListColumns) {
				Type t = typeof(string);
				if (c == "Num") t = typeof(int);
				else if (c == "date-ticks" || c == "recv-ticks" || c == "size") t = typeof(long);
				tb.Columns.Add(c, t);
			}
			if (mode == 1 && file != null) {
				try {
					ds.ReadXml(file, XmlReadMode.IgnoreSchema);
				} catch (Exception ex) {
					log("[read_xml_dSet] " + file + " " + ex.Message);
					dSet = null;
					return;
				}
				for (int i = 0; i < tb.Rows.Count; i++) tb.Rows[i]["Num"] = i;
			}
			// Num is the key by which the list's rows are found (KjDataSet.removeRow_byKey: sorting)
			tb.PrimaryKey = new DataColumn[] { tb.Columns["Num"] };
			dSet = ds;
		}

		/// <summary>The selected account's list file with the given suffix (".apd", ".use", ...).</summary>
		public string getConfig_mailList(string suffix)
		{
			if (ServConfig == null) return null;
			string f = ServConfig.getValue_ssC(isImap4Server() ? "imap4.mailList" : "pop3.mailList", null);
			if (f == null) return null;
			return KjLog.convert_Keywords(f) + suffix;
		}

		public string get_selectedAccount()
		{
			return comboBox1.SelectedItem as string;
		}

		private void fill_accountCombo()
		{
			comboBox1.Items.Clear();
			SSSutil sss = Util.get_pop3Directory();
			if (sss == null) return;
			for (int i = 0; i < sss.Length; i++) comboBox1.Items.Add(sss.Su0.getString(i));
			if (comboBox1.Items.Count > 0) comboBox1.SelectedIndex = 0;
		}

		/// <summary>Asks the service for the selected account's list (its reply comes to set_mailListReply).</summary>
		public void request_mailList()
		{
			string key = get_selectedAccount();
			if (key == null) return;
			ServConfig = Util.get_serverConfig(key);
			Imap4Object = null;
			if (!Udp.mailListReq(key, null)) Henrietta.add_wM("[!] mailList request refused (one is running)\r\n");
			set_btnClickTime(60);
		}

		/// <summary>The service's reply: the list file is shown, or "NG:key" clears the list.</summary>
		public bool set_mailListReply(string fileOrNG, int mode)
		{
			_btnClickTime = 0;
			if (fileOrNG.StartsWith("NG:")) {
				if (InvokeRequired) BeginInvoke(new DLG_p1(dlg_showMailList), new object[] { null });
				else dlg_showMailList(null);
				return true;
			}
			DataSet ds = null;
			read_xml_dSet(fileOrNG, 1, ref ds);
			if (ds == null) return false;
			_mailListFile = fileOrNG;
			if (InvokeRequired) BeginInvoke(new DLG_p1(dlg_showMailList), new object[] { ds });
			else dlg_showMailList(ds);
			return true;
		}

		private void dlg_showMailList(object o_ds)
		{
			MailDataSet = o_ds as DataSet;
			dataGridView1.DataSource = null;
			if (MailDataSet == null) return;
			dataGridView1.DataSource = MailDataSet.Tables[0];
			label1.Text = "未読 " + Util.count_midokuMails(MailDataSet) + " / " + MailDataSet.Tables[0].Rows.Count;
		}

		public bool isImap4Server()
		{
			return ServConfig != null && ServConfig.getValue_ssC("SERVER-KIND", "") == "imap4";
		}

		/// <summary>Logs in with the account's imap4.cfg once; "OK..." or "NG:...".</summary>
		public string getImap4Instance(bool renew)
		{
			if (Imap4Object != null && !renew) return "OK: connected";
			if (ServConfig == null) return "NG: no account";
			Imap4util ip4u = new Imap4util(WorkDir);
			ip4u.Log = Log;
			string err;
			Imap4Object = ip4u.loginImap4(ServConfig, null, out err);
			if (Imap4Object == null) return (err.IndexOf("imeout") >= 0 ? "NG:TIMEOUT:" : "") + err;
			return "OK: login";
		}

		private static string[] split_smvu(string src)
		{
			StringUtil su = new StringUtil(null, 0);
			su.split_byString(src, ",::;");
			return new string[] { su.get_Item(1), su.get_Item(2), su.get_Item(3) };
		}

		/// <summary>An IMAP mail (",::;box,::;validity,::;uid") as a local file: the cached copy or one fetched now.</summary>
		public string getMailFile_imap4(string src, long size)
		{
			string local;
			if (!src.StartsWith(",::;")) return src;
			if (getMailFile_imap4Local(src, out local)) return local;
			if (local.StartsWith("NG:IMAP4: Bad") || local.StartsWith("NG:IMAP4: No")) return null;
			if (!getImap4Instance(false).StartsWith("OK")) return null;
			int sz;
			byte[] data = new Imap4util(WorkDir).fetchOneMail(Imap4Object, src, out sz);
			if (data == null || sz < 0) return null;
			KjDir.createDir(System.IO.Path.GetDirectoryName(local.Replace('\\', '/')));
			KjLog kl = new KjLog(local, false);
			kl.writeBinData(data, 0, sz, true);
			kl.Close();
			return local;
		}

		public bool getMailFile_imap4Local(string src, out string localFile)
		{
			string[] s = split_smvu(src);
			long valid, uid;
			long.TryParse(s[1], out valid);
			long.TryParse(s[2], out uid);
			return new Imap4util(WorkDir).getMailFile_imap4Local(ServConfig, s[0], valid, uid, out localFile);
		}

		public StringUtil getMailHeader_imap4(string src, out string str)
		{
			str = null;
			if (!getImap4Instance(false).StartsWith("OK")) { str = "NG: login"; return null; }
			int sz;
			byte[] h = new Imap4util(WorkDir).fetchOneMailHeader(Imap4Object, src, out sz);
			if (h == null || sz < 0) { str = "NG: fetch"; return null; }
			str = System.Text.Encoding.ASCII.GetString(h, 0, sz);
			StringUtil su = new StringUtil(null);
			su.split_byString(str.Replace("\r\n", "\n"), "\n");
			return su;
		}

		private int append_sideFile(string suffix, string line)
		{
			string f = getConfig_mailList(suffix);
			if (f == null) return 0;
			KjLog kl = new KjLog(f, true);
			kl.writeText_openAppend("UTF-8", true);
			int n = kl.writeText_one(line);
			kl.Close();
			return n;
		}

		/// <summary>
		/// A mail deleted here: an IMAP mail is deleted on the server, a POP3 one is listed in
		/// the list's ".deleted" file, which the service merges into the list.
		/// </summary>
		public int PopImapMailDelete_regIt(string src)
		{
			if (src.StartsWith(",::;")) {
				if (!getImap4Instance(false).StartsWith("OK")) return -1;
				string r = new Imap4util(WorkDir).deleteMails(Imap4Object, src);
				return (r != null && r.StartsWith("OK")) ? 1 : -1;
			}
			return append_sideFile(".deleted", src.ToLower());
		}

		/// <summary>Mark read: the list's ".yonda" file.</summary>
		public void Pop3Yonda_regIt(string src)
		{
			if (src == null) return;
			append_sideFile(".yonda", src.ToLower());
		}

		/// <summary>
		/// Flag on or off: the service reads the ".flags" file as "number,source" lines
		/// (StringUtil.writeToFile_withIndex), number 0 clearing the flag and 1 setting it.
		/// </summary>
		public void Pop3Flags_regIt(string src, bool flagOn)
		{
			string f = getConfig_mailList(".flags");
			if (f == null || src == null) return;
			src = src.ToLower();
			string old = KjFile.Exists(f, false) ? KjLog.readFile2(f, "UTF-8", "\n", true) : null;
			KjLog kl = new KjLog(f, false);
			kl.writeText_openAfresh("UTF-8", true);
			foreach (string l in (old ?? "").Split('\n'))
				if (l.Length > 0 && !l.EndsWith("," + src, StringComparison.Ordinal)) kl.writeText_one(l);
			kl.writeText_one((flagOn ? "1," : "0,") + src);
			kl.Close();
		}

		/// <summary>Re/Fwd/Rr marks of a mail: the row's reFwd column, and the list's ".reFwd" file.</summary>
		public void set_infoFile(KjDataSet dtSet, string mailFile, mailFlags flags)
		{
			if (dtSet != null) {
				int r = dtSet.getRowIndexIfEquals(0, "source", mailFile, true);
				if (r >= 0) {
					int v = mailFlags.get_reFwdColumnInt(dtSet.get_contentsStr(0, r, "reFwd", "")) | flags.asInt;
					dtSet.set_contents(0, r, "reFwd", mailFlags.get_reFwdColumnString(v));
				}
			}
			// "bits,source" lines, as the service and Imap4util.get_reFwdList read them
			append_sideFile(".reFwd", flags.asInt + "," + (mailFile.StartsWith(",::;") ? mailFile : mailFile.ToLower()));
		}

		/// <summary>The mails of a folder as a list file for a macro ("OK:file" or "NG:...").</summary>
		public string openMailFolderWrapper(string src, bool deletable)
		{
			if (!KjDir.Exists(src, false)) return "NG: no folder \"" + src + "\"";
			string f = Util.create_mailListXmlFile(null, src, "dir_mailList", true);
			if (f == null) return "NG: list";
			LoadingKey.setValue("*dir::" + src, deletable ? "deletable" : "");
			set_mailListReply(f, 0);
			return "OK:" + f;
		}

		public void setSignal_sending(string server, int state)
		{
			if (state == 1) set_textBox8("送信中... " + server);
			else if (state == 2) set_textBox8("送信エラー " + server);
			else set_textBox8("");
		}

		public string[] get_smtpServerInfoA(int idx, bool fromFileYes)
		{
			return _SMTP.get_smtpServerInfoA(idx, fromFileYes);
		}

		/// <summary>The word table of the Bayesian filter (ctrl\wordDB.txt, as ElvaTo_wordSplit.writeDB keeps it).</summary>
		public void load_wordDB()
		{
			lock (Locker) {
				Hashtable h = ElvaTo_wordSplit.wordDB(CtrlDir + @"\wordDB.txt", out wordDB_nBad, out wordDB_nGood);
				wordDB.Clear();
				foreach (DictionaryEntry de in h) wordDB[de.Key] = de.Value;
			}
		}

		public bool wordDB_Add(string key, uint v)
		{
			lock (Locker) {
				if (wordDB.ContainsKey(key)) return false;
				wordDB.Add(key, v);
				return true;
			}
		}

		public bool wordDB_Replace(string key, uint v)
		{
			lock (Locker) {
				if (!wordDB.ContainsKey(key)) return false;
				wordDB[key] = v;
				return true;
			}
		}
	}
}
