using System;
using TorveNix;
using KjTcpIp;

namespace BelvaVel {
	/// <summary>
	/// IMAP4 の定期アクセス (Thread_Imap4 から)。INBOX の一覧を &lt;mailList&gt;.use に取得する
	/// </summary>
	public class ElvaTo_imap4Thread {
		private ElvaTo	_ElvaTo;
		private	DbgLog	_log;

		public ElvaTo_imap4Thread(ElvaTo elvato) {
			_ElvaTo	= elvato;
			_log	= elvato.Log;
		}

		private void log(string mess) {
			if (_log == null) {
				return;
			}
			_log.wLog("[imap4Th]" + mess);
		}
		private	void eLog(string str, Exception ex) {
			if (_log == null) {
				return;
			}
			_log.wLog("[!][imap4Th]" + str);
			if (ex != null) {
				_log.wLog(" Exception Inf:" + ex.ToString() );
			}
		}

		//--------------------------------
		public bool	exec(string ev_name) {
			string	fun	= "[exec][" + ev_name + "]";
			string	dir;
			StringUtil	cfg	= _ElvaTo.get_serverConf(ev_name, out dir);
			// POP3 のイベントは対象外 (imap4.cfg のあるディレクトリのみ)
			if (cfg == null || ! KjFile.Exists(dir + "\\imap4.cfg", true)) {
				return	false;
			}
			log(fun + KjString.str_Enter);

			Imap4util	ip4u	= new Imap4util(ElvaTo.WorkDir);
			ip4u.Log	= _log;
			string	erm;
			Imap4	i4	= ip4u.loginImap4(cfg, dir, out erm);
			if (i4 == null) {
				eLog(fun + " loginImap4() " + erm, null);
				return	false;
			}
			bool	rslt	= false;
			try {
				LSutil	status;
				string	outFile	= null;
				rslt	= ip4u.createMailboxList(i4, "INBOX", out status, dir, ref outFile, null, null);
				if (rslt && status != null) {
					ip4u.writeStatusFile(status, cfg, dir, "INBOX");
				}
				log(fun + " createMailboxList() returned " + rslt + ", " + outFile);
			} catch (Exception e) {
				eLog(fun, e);
			}
			try {
				i4.logout(5000, true);
				i4.Dispose();
			} catch {
			}
			return	rslt;
		}
	}
}
