using System;
using System.Data;
using System.Text;

using TorveNix;
using KjFormClassNs;
using KjTcpIp;
using PellaLin;

namespace RenvoTix
{
	/// <summary>
	/// The plug-in commands that macroPlugin dispatches and Downloader lacked. Those that it shares
	/// with 025 KjMacroEx (its twin) run there, through exPlugIn; the others reach RenvoTix itself.
	/// </summary>
	partial class Downloader
	{
		private KjMacroExNs.KjMacroEx _ex;

		/// <summary>
		/// Ftp.Upload/Delete/NLST, ShowRss, Zip, Mail.Analyze, HttpHeader.Default, FileSystemWatcher,
		/// IsIpv4AddressNumeric and SelectForm: run by KjMacroEx on this job's macro, form, log, job table
		/// and dialog wait table.
		/// </summary>
		private int exPlugIn(KjMacro mother, string command)
		{
			if (_ex == null) _ex = new KjMacroExNs.KjMacroEx(_input, _macro, null, _env, null, _pxy, _log);
			return _ex.plugIn(_mac, mother, command, _form, _f1 != null && _f1.DebugNow,
				_inpWaitLocker, _inpWaitId, _inpWaitTicks, _inpWaitRslt);
		}

		/// <summary>
		/// FTP progress (the twin of 021 ftpUpload's): a one-line summary, logged in debug mode.
		/// </summary>
		private void dlg_FtpTxNotice(int id, Ftp.NoticeType status, long txrxSize, long totalSize, long startTicks, string localFilename)
		{
			string fn_ahead = "[dlg_FtpTxNotice]";
			try
			{
				string s;
				string[] inf = KjFile.get_fInfStrings(localFilename);
				if (totalSize > 0)
				{
					s = (txrxSize * 100L / totalSize) + "[%] (Sent " + txrxSize + "[byte], Total=" + totalSize + "[byte], File=" + inf[1] + "." + inf[2];
				} else {
					s = "Sent " + txrxSize + "[bytes], File=" + inf[1] + "." + inf[2];
				}
				if (_f1 != null && _f1.DebugNow) log(fn_ahead + " " + s);
			}
			catch (Exception ex)
			{
				eLog(fn_ahead + ex.ToString());
			}
		}

		/// <summary>
		/// Ex:Rijn.Decrypt:(src:&lt;file or text&gt;, key:&lt;passphrase, key file or key URL&gt;, url, O:result)
		/// Decrypts the encrypted block of src as the mail view does (ElvaTo_decRijn).
		/// </summary>
		private int comm_rijnDecrypt(KjMacro mother, KjString comm)
		{
			string ss = "[comm_rijnDecrypt][Id=" + mother.ExecId + "]";
			TripleStr ts;
			object hkey;
			KjMacro.varType vType;
			try {
				mother.uLog(ss + KjString.str_Enter);
				int ret = get_hkey_rslt(mother, comm, ss, out ts, out hkey, out vType);
				if (ret != 0) return ret;
				string src = mother.getStrValue(ts, "src");
				string file = KjLog.convert_Keywords(src);
				if (KjFile.Exists(file, false)) src = System.IO.File.ReadAllText(file);
				ElvaTo_decRijn rijn = new ElvaTo_decRijn(src, _f1, _form, null);
				string rslt;
				if (!rijn.get_encryptedContents()) {
					rslt = KjString.NG_PREFIX + " No encrypted contents";
				} else {
					string error;
					rslt = rijn.decrypt_auto(mother.getStrValue(ts, "key"), mother.isFlagged(ts, "url"), out error);
					if (rslt == null) rslt = KjString.NG_PREFIX + error;
				}
				if (hkey != null) mother.setValue_fromString(rslt, hkey, vType);
				mother.uLog(ss + KjString.str_End);
				return 0;
			} catch (Exception ex) {
				mother.uLogError(ss + ex.ToString());
			}
			return 2;
		}

		/// <summary>Rows as lines of tab-separated columns.</summary>
		private static string rowsText(TripleObj tri)
		{
			if (tri == null) return "";
			StringBuilder sb = new StringBuilder(256);
			int[] idxs = null;
			int idx;
			object[] row;
			while ((row = tri.getNext_nM(ref idxs, out idx)) != null) {
				for (int i = 0; i < row.Length; i++) {
					if (i > 0) sb.Append('\t');
					sb.Append(row[i]);
				}
				sb.Append(KjString.CrLf);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Ex:MyAddress.getInfo:(address:&lt;mail address&gt; | smtpId:&lt;smtp id&gt;, O:result)
		/// The own-address entries (MyAddress) of an address or SMTP server id, one per line.
		/// </summary>
		private int comm_myAddressGetInfo(KjMacro mother, KjString comm)
		{
			string ss = "[comm_myAddressGetInfo][Id=" + mother.ExecId + "]";
			TripleStr ts;
			object hkey;
			KjMacro.varType vType;
			try {
				mother.uLog(ss + KjString.str_Enter);
				int ret = get_hkey_rslt(mother, comm, ss, out ts, out hkey, out vType);
				if (ret != 0) return ret;
				string smtpId = mother.getStrValue(ts, "smtpId");
				TripleStr inf = (smtpId != null) ? _f1.MyAddressInf.collectInfo_bySmtpId(smtpId)
					: _f1.MyAddressInf.collectInfo_byAddress(mother.getStrValue(ts, "address"));
				string rslt = (inf == null || inf.Length < 1) ? KjString.NG_PREFIX + " Not found" : rowsText(inf);
				if (hkey != null) mother.setValue_fromString(rslt, hkey, vType);
				mother.uLog(ss + KjString.str_End);
				return 0;
			} catch (Exception ex) {
				mother.uLogError(ss + ex.ToString());
			}
			return 2;
		}

		/// <summary>
		/// Ex:AdBook.getInfo:(address:&lt;mail address&gt;, O:result)
		/// The address book row of an address: "addr TAB name TAB opt".
		/// </summary>
		private int comm_adBookGetInfo(KjMacro mother, KjString comm)
		{
			string ss = "[comm_adBookGetInfo][Id=" + mother.ExecId + "]";
			TripleStr ts;
			object hkey;
			KjMacro.varType vType;
			try {
				mother.uLog(ss + KjString.str_Enter);
				int ret = get_hkey_rslt(mother, comm, ss, out ts, out hkey, out vType);
				if (ret != 0) return ret;
				KjDataSet ab = new KjDataSet(_f1.AddressBook);	// [0]==addr,[1]==name,[2]==opt
				int rowI = ab.getRowIndexIfEquals(0, "addr", mother.getStrValue(ts, "address"), true);
				string rslt = KjString.NG_PREFIX + " Not found";
				if (rowI >= 0) {
					DataRow r = _f1.AddressBook.Tables[0].Rows[rowI];
					rslt = r[0] + "\t" + r[1] + "\t" + r[2];
				}
				if (hkey != null) mother.setValue_fromString(rslt, hkey, vType);
				mother.uLog(ss + KjString.str_End);
				return 0;
			} catch (Exception ex) {
				mother.uLogError(ss + ex.ToString());
			}
			return 2;
		}

		/// <summary>
		/// Ex:UsbCam.Capture:(dev:&lt;device number&gt;, macro:&lt;macro run on the picture&gt;, O:result)
		/// Asks the GTcapture program over UDP for a picture; its "captured" reply comes back through
		/// RenvoTix_udp. O:result gets the request id.
		/// </summary>
		private int comm_usbCamCapture(KjMacro mother, KjString comm)
		{
			string ss = "[comm_usbCamCapture][Id=" + mother.ExecId + "]";
			TripleStr ts;
			object hkey;
			KjMacro.varType vType;
			try {
				mother.uLog(ss + KjString.str_Enter);
				int ret = get_hkey_rslt(mother, comm, ss, out ts, out hkey, out vType);
				if (ret != 0) return ret;
				string reqId = "M" + mother.ExecId + "_" + KjTime.Now;
				string macro = mother.getStrValue(ts, "macro");
				_f1.Udp.captureWakeupReq();
				_f1.Udp.sendComm_capture(reqId, (int)mother.getLongValue(ts, "dev", 0), macro == null ? "" : KjLog.convert_Keywords(macro));
				if (hkey != null) mother.setValue_fromString(reqId, hkey, vType);
				mother.uLog(ss + KjString.str_End);
				return 0;
			} catch (Exception ex) {
				mother.uLogError(ss + ex.ToString());
			}
			return 2;
		}

		/// <summary>
		/// Ex:Mail.SelectSmtpServer:(idx:&lt;list index&gt;, O:result)
		/// The SMTP server entry at idx of the server list (ElvaTo_SMTP), tab-separated.
		/// </summary>
		private int comm_selectSmtpServer(KjMacro mother, KjString comm)
		{
			string ss = "[comm_selectSmtpServer][Id=" + mother.ExecId + "]";
			TripleStr ts;
			object hkey;
			KjMacro.varType vType;
			try {
				mother.uLog(ss + KjString.str_Enter);
				int ret = get_hkey_rslt(mother, comm, ss, out ts, out hkey, out vType);
				if (ret != 0) return ret;
				string[] inf = _f1.get_smtpServerInfoA((int)mother.getLongValue(ts, "idx", 0), true);
				string rslt = (inf == null) ? KjString.NG_PREFIX + " No server" : string.Join("\t", inf);
				if (hkey != null) mother.setValue_fromString(rslt, hkey, vType);
				mother.uLog(ss + KjString.str_End);
				return 0;
			} catch (Exception ex) {
				mother.uLogError(ss + ex.ToString());
			}
			return 2;
		}

		/// <summary>
		/// Ex:JpegCapsule:(src:&lt;jpeg file&gt;, dir:&lt;folder&gt;, O:result)
		/// Writes the capsule carried in the JPEG's CPKT segments to dir (default WorkDir) under the
		/// name of its label; O:result gets "OK:file" or "NG:...".
		/// </summary>
		private int comm_jpegCapsule(KjMacro mother, KjString comm)
		{
			string ss = "[comm_jpegCapsule][Id=" + mother.ExecId + "]";
			TripleStr ts;
			object hkey;
			KjMacro.varType vType;
			try {
				mother.uLog(ss + KjString.str_Enter);
				int ret = get_hkey_rslt(mother, comm, ss, out ts, out hkey, out vType);
				if (ret != 0) return ret;
				string rslt;
				jpgAnalyzer ana = new jpgAnalyzer(KjLog.convert_Keywords(mother.getStrValue(ts, "src")));
				ana.Log = _log;
				byte[] ba = ana.analyze() ? ana.getConnectedPayload() : null;
				string[] name = (ba == null) ? null : jpgAnalyzer.getNamePart(ana.getCapsuleLavel(ba, ba.Length));
				if (name == null) {
					rslt = KjString.NG_PREFIX + " No capsule";
				} else {
					string dir = mother.getStrValue(ts, "dir");
					dir = (dir == null) ? _env.WorkDir : KjLog.convert_Keywords(dir);
					rslt = ana.saveCapsule(ba, ba.Length, dir + "\\" + name[0] + (name[1].Length > 0 ? "." + name[1] : ""));
				}
				if (hkey != null) mother.setValue_fromString(rslt, hkey, vType);
				mother.uLog(ss + KjString.str_End);
				return 0;
			} catch (Exception ex) {
				mother.uLogError(ss + ex.ToString());
			}
			return 2;
		}
	}
}
