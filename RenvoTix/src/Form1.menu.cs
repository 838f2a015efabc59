using System;
using System.Data;
using System.Windows.Forms;

using TorveNix;
using KjTcpIp;
using KjFormClassNs;

namespace RenvoTix
{
	public partial class Form1
	{
		private string _mailFileOnScreen;
		private Form1_exitOption _exitOption;

		private string selected_source(out int row)
		{
			row = -1;
			if (MailDataSet == null || dataGridView1.CurrentRow == null) return null;
			row = dataGridView1.CurrentRow.Index;
			return new KjDataSet(MailDataSet).get_contentsStr(0, row, "source", null);
		}

		private StringUtil selected_rows()
		{
			StringUtil su = new StringUtil(null);
			foreach (DataGridViewRow r in dataGridView1.SelectedRows) su.put(r.Index.ToString());
			if (su.Length < 1 && dataGridView1.CurrentRow != null) su.put(dataGridView1.CurrentRow.Index.ToString());
			return su;
		}

		private void button1_Click(object sender, EventArgs e) { request_mailList(); }

		/// <summary>A mail chosen in the list: analyzed (_MAIL) and its text put in the text area; NEW! registered as read.</summary>
		private void dataGridView1_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
		{
			int row;
			string src = selected_source(out row);
			if (src == null) return;
			show_mail(src, row);
		}

		public bool show_mail(string src, int row)
		{
			string file = getMailFile_imap4(src, 1L);
			if (file == null || !KjFile.Exists(file, false)) {
				Henrietta.add_wM("[!] メールファイルがありません \"" + src + "\"\r\n");
				return false;
			}
			MailAnalyze ma = new MailAnalyze(false, WorkDir, file);
			ma.set_log(Log);
			if (!ma.analyze()) return false;
			_MAIL = ma;
			_mailFileOnScreen = file;
			// a reply to a mail sent from here (its Message-ID is in sendId) accepting an autosend request
			bool yellow;
			if (ElvaTo_autoSend.isAutosendAccept(MyAddressInf.get_ToCcBccString(ma, null, null, out yellow), ma.get_subject(""))) AutoSend.inquireAutosend_byThread(ma);
			// a read receipt (disposition notification) of a mail sent from here: recorded against its Message-ID
			if (ma.get_headerStr("Content-Type", "report-type", true) == "disposition-notification") record_dispoNotif(ma);
			string[] from = ma.get_From(false, "", "");
			tBox1.Text = "From: " + from[1] + " <" + from[0] + ">\r\nTo: " + ma.get_toAddress("") + "\r\nSubject: "
				+ ma.get_subject("") + "\r\n" + (ma.get_headerStr("date") ?? "Date: ") + "\r\n\r\n"
				+ (ma.get_mailMainContents("\r\n", 2500000) ?? "");
			if (row >= 0 && Util.update_gridList(MailDataSet, row)) label1.Text = "未読 " + Util.count_midokuMails(MailDataSet);
			if (row >= 0 && row < dataGridView1.Rows.Count) {
				string[] fa = ma.get_From(false, "", "");
				_fromOnScreen = fa[0];
			}
			return true;
		}
		private string _fromOnScreen;

		/// <summary>The view button: the mail in Form3 or the browser (Form1_viewButtonAction).</summary>
		private void button2_Click(object sender, EventArgs e)
		{
			if (_MAIL == null) {
				int row;
				string src = selected_source(out row);
				if (src == null || !show_mail(src, row)) return;
			}
			new Form1_viewButtonAction(this, this, Left + 20, Top + 20).viewVuttonClicked(_mailFileOnScreen, tBox1, _fromOnScreen);
		}

		private void menu_baseDir_Click(object sender, EventArgs e)
		{
			Henrietta.add_wM("ELVATO_HOME=\"" + BaseDir + "\"\r\n");
		}

		private void menu_exitOption_Click(object sender, EventArgs e)
		{
			if (_exitOption == null) _exitOption = new Form1_exitOption(this, this);
			if (sender == menu_exitOption_changeDir) _exitOption.change_BaseDir();
			else _exitOption.create_BaseDir();
		}

		private void menu_checkService_Click(object sender, EventArgs e)
		{
			if (OnWindows) { Henrietta.add_wM(Util.check_service("PROSERPINE Service") + "\r\n"); return; }
			Henrietta.add_wM("サービス (UDP): " + (UdpRecv_portFile("SERV") > 0 ? "port " + UdpRecv_portFile("SERV") : "なし") + "\r\n");
		}

		private int UdpRecv_portFile(string id) { return KjUdp.UdpRecv.portInfoFile_Read(BaseDir, id); }

		private void menu_stopService_Click(object sender, EventArgs e)
		{
			if (MessageBox.Show(this, "サービスを停止しますか?", "RenvoTix", MessageBoxButtons.YesNo) == DialogResult.Yes)
				Udp.sendComm_stopServ();
		}

		private void menu_exit_Click(object sender, EventArgs e) { Close(); }

		private void menu_sentList_Click(object sender, EventArgs e)
		{
			DataSet ds = Util.getSentFiles(200);
			if (ds == null) { Henrietta.add_wM("[!] 送信済みメールはありません\r\n"); return; }
			dlg_showMailList(ds);
		}

		private void menu_midoku_Click(object sender, EventArgs e)
		{
			Henrietta.add_wM("未読メール: " + (MailDataSet == null ? 0 : Util.count_midokuMails(MailDataSet)) + "\r\n");
		}

		/// <summary>The shown mail's zip attachment (as MailAnalyze decoded it), else a zip file chosen.</summary>
		private void menu_unzip_Click(object sender, EventArgs e)
		{
			string zip = (_MAIL == null) ? null : _MAIL.get_1stBlockFilename("application/zip");
			if (zip == null) {
				OpenFileDialog od = new OpenFileDialog();
				od.Filter = "zip|*.zip";
				od.InitialDirectory = WorkDir;
				if (od.ShowDialog(this) != DialogResult.OK) return;
				zip = od.FileName;
			}
			new Form1_unzipDialog(this, this).unzip_byThread(zip, null, true);
		}

		private void menu_bunKatsu_Click(object sender, EventArgs e)
		{
			if (_mailFileOnScreen == null) return;
			ConstructBunKatsu cb = new ConstructBunKatsu(WorkDir, _mailFileOnScreen);
			cb.set_log(Log);
			int n = cb.analyze();
			// the other parts: the list's message/partial mails (append keeps those with the same id)
			for (int i = 0; n > 0 && MailDataSet != null && i < MailDataSet.Tables[0].Rows.Count; i++) {
				KjDataSet k = new KjDataSet(MailDataSet);
				if (!k.get_contentsStr(0, i, "content-type", "").StartsWith("message/partial", StringComparison.OrdinalIgnoreCase)) continue;
				string f = getMailFile_imap4(k.get_contentsStr(0, i, "source", null), 1L);
				if (f != null && f != _mailFileOnScreen) cb.append(f);
			}
			string[] fi = KjFile.get_fInfStrings(_mailFileOnScreen);
			string r = (n > 0) ? cb.writeOut(fi[0], fi[1] + "_joined", "dat") : "NG: analyze " + n;
			Henrietta.add_wM("[分割メール結合] " + r + "\r\n");
		}

		private void menu_decRijn_Click(object sender, EventArgs e)
		{
			ElvaTo_decRijn d = new ElvaTo_decRijn(tBox1.Text, this, this, tBox1);
			if (d.get_encryptedContents()) d.decrypt();
			else Henrietta.add_wM("[!] 暗号化された部分はありません\r\n");
		}

		private void menu_saveCerts_Click(object sender, EventArgs e)
		{
			if (_MAIL == null) return;
			BindataUtil bu = null;
			for (int i = 0; i < 64; i++) {
				string ct = _MAIL.get_cType(i, null);
				if (ct == null) break;
				if (ct.IndexOf("pkcs7", StringComparison.OrdinalIgnoreCase) < 0 && ct.IndexOf("x509", StringComparison.OrdinalIgnoreCase) < 0) continue;
				string df = _MAIL.getFilename_decodedData(i);	// the block decoded (get_mBody is still in its transfer encoding)
				byte[] b = (df == null) ? _MAIL.get_mBody(i) : System.IO.File.ReadAllBytes(df);
				if (b == null) continue;
				if (bu == null) bu = new BindataUtil();
				if (ct.IndexOf("x509", StringComparison.OrdinalIgnoreCase) >= 0) { bu.putDirect(b); continue; }
				System.Security.Cryptography.Pkcs.SignedCms cms = new System.Security.Cryptography.Pkcs.SignedCms();
				try { cms.Decode(b); } catch { continue; }
				foreach (System.Security.Cryptography.X509Certificates.X509Certificate2 c in cms.Certificates) bu.putDirect(c.RawData);
			}
			if (bu == null) { Henrietta.add_wM("[!] 証明書は添付されていません\r\n"); return; }
			new f1_saveAttachedCerts(this, bu).save();
		}

		private void menu_mailPanel_Click(object sender, EventArgs e)
		{
			Form18_mailPanel p = new Form18_mailPanel(Left + 30, Top + 30, this, "Mail", tBox1Font, tBox1Font, null, false);
			p.addTab(_MAIL == null ? "text" : _MAIL.get_subject(""), tBox1.Text, true);
			p.Show();
		}

		private void menu9_Click(object sender, EventArgs e) { menu9_newMail_inner(); }
		private void menu8_Click(object sender, EventArgs e) { menu8_replyMail(); }
		private void menu13_Click(object sender, EventArgs e) { menu13_fwdMail(); }

		public void menu9_newMail_inner()
		{
			new Form5(this, Form5.Mode.New, null).Show();
		}

		public void menu8_replyMail()
		{
			if (_MAIL == null) return;
			new Form5(this, Form5.Mode.Reply, _MAIL).Show();
		}

		public void menu13_fwdMail()
		{
			if (_MAIL == null) return;
			new Form5(this, Form5.Mode.Forward, _MAIL).Show();
		}

		private void menu_xmf_Click(object sender, EventArgs e)
		{
			OpenFileDialog od = new OpenFileDialog();
			od.Filter = "XMF|*.xmf;*.xml";
			od.InitialDirectory = CtrlDir;
			if (od.ShowDialog(this) != DialogResult.OK) return;
			ElvaTo_XMF gx = new ElvaTo_XMF(this, od.FileName);
			gx.set_log(Log);
			string r = gx.analyze();
			if (r.StartsWith("NG:")) { Henrietta.add_wM("[!] XMF " + r + "\r\n"); return; }
			dlg_goForm5_byXmf(gx);
		}

		/// <summary>The compose window for each mail of an analyzed XMF template.</summary>
		public void dlg_goForm5_byXmf(object o_xmf)
		{
			ElvaTo_XMF gx = (ElvaTo_XMF)o_xmf;
			for (int i = 0; i < gx.mailCount; i++) new Form5(this, gx, i).Show();
		}

		private void menu_confReading_Click(object sender, EventArgs e)
		{
			if (_MAIL == null) return;
			int row;
			string src = selected_source(out row);
			new ConfReadingTo(this, _MAIL, src ?? _mailFileOnScreen);
		}

		private void menu_delete_Click(object sender, EventArgs e)
		{
			if (MailDataSet == null) return;
			int minIdx;
			string[] r = Util.deleteSelectedMails(selected_rows(), MailDataSet, out minIdx);
			Henrietta.add_wM("[削除] " + r[0] + " " + r[1] + " " + r[2] + "\r\n");
			if (r[0] == "OK") request_mailList();
		}

		private void menu_move_Click(object sender, EventArgs e)
		{
			if (MailDataSet == null) return;
			FolderBrowserDialog fd = new FolderBrowserDialog();
			fd.SelectedPath = BaseDir;
			if (fd.ShowDialog(this) != DialogResult.OK) return;
			int minIdx;
			string[] r = Util.moveSelectedMails(selected_rows(), MailDataSet, fd.SelectedPath, out minIdx);
			Henrietta.add_wM("[移動] " + r[0] + " " + r[1] + " " + r[2] + "\r\n");
		}

		private void menu_yonda_Click(object sender, EventArgs e)
		{
			StringUtil su = selected_rows();
			for (int i = 0; i < su.Length; i++) Util.update_gridList(MailDataSet, su.getAsInteger(i, -1));
			dlg_showMailList(MailDataSet);
		}

		private void menu_flag_Click(object sender, EventArgs e)
		{
			int row;
			string src = selected_source(out row);
			if (src == null) return;
			KjDataSet k = new KjDataSet(MailDataSet);
			bool on = !k.isEquals(0, row, "flag", "*");
			Pop3Flags_regIt(src, on);
			k.set_contents(0, row, "flag", on ? "*" : "");
		}

		private void menu143_autoSend_Click(object sender, EventArgs e)
		{
			AutoSend.deleteAddressFromList();
		}

		private void menu_pgp_Click(object sender, EventArgs e)
		{
			// the PGP user is the first of my addresses (my.address: lines)
			string[] me = MyAddressInf.Length > 0 ? MyAddressInf[0] : null;
			if (me == null) { Henrietta.add_wM("[!] my.address がありません\r\n"); return; }
			_PGPusers.check_pgpPassw(me[0], this, null);
		}

		public void menu113_printMail()
		{
			System.Drawing.Printing.PrintDocument pd = new System.Drawing.Printing.PrintDocument();
			string text = tBox1.Text;
			pd.PrintPage += delegate(object s, System.Drawing.Printing.PrintPageEventArgs ev) {
				ev.Graphics.DrawString(text, tBox1Font, System.Drawing.Brushes.Black, ev.MarginBounds);
			};
			try { pd.Print(); } catch (Exception ex) { Henrietta.add_wM("[!] print: " + ex.Message + "\r\n"); }
		}

		/// <summary>DNSBL check of the relays in the shown mail's Received headers.</summary>
		public void menu83_DNSBL()
		{
			if (_MAIL == null) return;
			StringUtil svr;
			_DSBL.isSPAM_setServers(out svr, false, false);
			string[] inf;
			bool spam = _DSBL.isSPAM(ref svr, _MAIL.get_ReceivedList(), out inf);
			Henrietta.add_wM("[DNSBL] " + (spam ? "SPAM " : "OK ") + string.Join(" ", inf) + "\r\n");
		}

		/// <summary>Where the shown mail came from (Received headers).</summary>
		public void menu84_SOA()
		{
			if (_MAIL == null) return;
			ElvaTo_recHeader rh = new ElvaTo_recHeader(this, _MAIL, Util.LocalTime);
			string r = rh.analyze();
			Henrietta.add_wM(r.StartsWith("NG") ? r + "\r\n" : rh.report() + "\r\n");
		}

		public void addIpBlackList(string ip, Form owner)
		{
			new ElvaTo_DNSBL(this).action_addBlackIpRange(ip);
		}

		public void addIpAllowList(string ip)
		{
			new ElvaTo_DNSBL(this).action_addAllowIpRange(ip);
		}

		public void show_webSearchDialog(Form owner, string str)
		{
			new Form1_customSearch(this, owner).exec(str ?? tBox1.SelectedText);
		}

		public void menu346_createFromFile()
		{
			MenuItem[] mia = new Form1_Bookmark(this).createMenuItem_fromFile();
			if (mia == null) return;
			if (_menuBookmark == null) { _menuBookmark = new MenuItem("ブックマーク"); mainMenu1.MenuItems.Add(_menuBookmark); }
			_menuBookmark.MenuItems.Clear();
			_menuBookmark.MenuItems.AddRange(mia);
		}
		private MenuItem _menuBookmark;
		private MenuItem _menuMacroBookmark;
		private Form1_macroBookmark _macroBookmark;

		public void menu_macroBookmark_Click(object sender, EventArgs e)
		{
			if (_macroBookmark == null) _macroBookmark = new Form1_macroBookmark(this, this);
			_macroBookmark.show_macroDialog((MenuItem)sender);
		}

		public void menu_macroBookmark_addMenuItems(MenuItem[] mia)
		{
			if (_menuMacroBookmark == null) { _menuMacroBookmark = new MenuItem("マクロ"); mainMenu1.MenuItems.Add(_menuMacroBookmark); }
			_menuMacroBookmark.MenuItems.Clear();
			_menuMacroBookmark.MenuItems.AddRange(mia);
		}
	}
}
