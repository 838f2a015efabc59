using System;
using System.Windows.Forms;
using TorveNix;
using KjFormClassNs;
using KjTcpIp;

namespace RenvoTix
{
	/// <summary>
	/// An ftp:// bookmark: lists the folder of the bookmark's URL on the server and fetches the file
	/// chosen into WorkDir, then opens it. The login is the "(user)" of the bookmark line with the
	/// password that Form1_Bookmark stored under Reg "ftp.loginInfo.&lt;base64 user&gt;".
	/// </summary>
	public class Form1_ftpMenu
	{
		private Form1 _f1;
		private Form _form;
		private string _server, _dir, _user, _passw;

		public Form1_ftpMenu(Form1 f1, Form form)
		{
			_f1 = f1;
			_form = form;
		}

		private void log(string s) { if (_f1.Log != null) _f1.Log.wLog("[Form1_ftpMenu]" + s); }

		public void show_ftpDialog(MenuItem mis)
		{
			// Tag: "title ftp://host[:port]/dir/ (user)"
			KjString line = new KjString(mis.Tag as string);
			if (!line.LastDivideKey_igC("ftp://")) return;
			line.useLatter();
			line.TrimEnd(KjString.SpChars);
			_user = "anonymous";
			_passw = "anonymous@";
			string s = line.String;
			int p = s.LastIndexOf(" (");
			if (p > 0 && s.EndsWith(")")) {
				_user = s.Substring(p + 2, s.Length - p - 3);
				s = s.Substring(0, p).TrimEnd();
				string enc = _f1.Reg.getString("ftp.loginInfo." + EncDec.convToBase64str_fromStr(_user, "UTF-8"), null);
				_passw = (enc == null) ? "" : Rossa.decode(enc, "ENCRYPTION_KEY_PLACEHOLDER");
			}
			int sl = s.IndexOf('/');
			_server = (sl < 0) ? s : s.Substring(0, sl);
			_dir = (sl < 0) ? "/" : s.Substring(sl);

			Ftp ftp = new Ftp(0, _server, _user, _passw, "UTF-8");
			ftp.log = _f1.Log;
			string[] files = null;
			string r;
			if (ftp.Connect() < 0) r = "NG: connect";
			else r = ftp.NLST(true, _dir, true, 30, out files);
			ftp.Disconnect();
			if (r.StartsWith("NG") || files == null) {
				MessageBox.Show(_form, "ftp://" + _server + _dir + "\r\n" + r, "FTP");
				return;
			}
			string[] neta = new string[files.Length * 3];
			for (int i = 0; i < files.Length; i++) {
				neta[i * 3] = files[i];
				neta[i * 3 + 1] = files[i];
				neta[i * 3 + 2] = "";
			}
			KjSelectForm cs = new KjSelectForm(_f1.Left + 10, _f1.Top + 10, _f1.Colors, neta, 0, "ftp://" + _server + _dir);
			cs.addEv_OnSelectOk(new KjSelectForm.SelectOkEventHandler(select_Ev));
			cs.ShowDialog(_form);
		}

		private void select_Ev(object s, SelectOkEventArgs ev)
		{
			Ftp ftp = new Ftp(0, _server, _user, _passw, "UTF-8");
			ftp.log = _f1.Log;
			try {
				if (ftp.Connect() < 0) throw new Exception("connect");
				ftp.setBinMode();
				ftp.retrieveFile(_dir.TrimEnd('/') + "/" + ev.selectedValue, _f1.WorkDir, true, 60);
				log(" got " + ftp.get_recvFileName());
				_f1.Colors.execWebApp(ftp.get_recvFileName());
			} catch (Exception ex) {
				MessageBox.Show(_form, ex.Message, "FTP");
			} finally {
				ftp.Disconnect();
			}
		}
	}
}
