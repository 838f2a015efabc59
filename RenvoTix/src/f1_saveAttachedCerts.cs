/*
 * Saves the certificates held in a BindataUtil chain to a folder as .cer files named by serial
 * number. save() asks for the folder, preset to the last one stored under "x509cert.dir" or the
 * documents folder. saveEv remembers the chosen folder, writes each entry that parses as X.509,
 * and reports either the file list or that none were found.
 */
using System.Collections.Generic;
using KjFormClassNs;
using TorveNix;
using KjTcpIp;

namespace RenvoTix{
	#region "添付証明書を一括保存  f1_saveAttachedCerts"

	internal class f1_saveAttachedCerts{
		Form1 _f1;
		BindataUtil _crt;
		public f1_saveAttachedCerts(Form1 f1, BindataUtil crt){
			_f1  = f1;
			_crt = crt;
		}

		public void save(){
			KjInputForm ifm = new KjInputForm(
				_f1.Left+10, _f1.Top+10, "添付されている証明書を保存します", "Save certificates attached to the mail",
				this._f1.Colors
			);
			string selL = _f1.Reg.getString("x509cert.dir", KjDir.myDocDir);
			StringUtil strU = new StringUtil(null,0);
			strU.add(selL);
			strU.add(KjDir.myDocDir);
			ifm.set_selectList(1, ref strU, "Choose Folder: 保存するフォルダ", false);
			ifm.set_browseMode(1, 'd', selL);
			KjInputForm.InputEndEventHandler handler = new KjInputForm.InputEndEventHandler(saveEv);
			ifm.addEv_OnInputEnd(handler);
			ifm.ShowDialog(this._f1);
		}

		private void saveEv(object s, InputEndEventArgs ev){
			if (ev.result == false){
				return;
			}
			// If the folder does not exist, nothing is saved or remembered.
			if (KjDir.Exists(ev.Select1, true) == false){
				return;
			}
			_f1.Reg.setString("x509cert.dir", ev.Select1);
			System.Text.StringBuilder sb = new System.Text.StringBuilder(128);
			sb.Append("保存しました。\r\n\r\n");
			int cnt = 0;
			byte[] bCrt;
			int size, num=-1;
			BindataUtil bu = this._crt, next = null;
			while (bu != null){
				bCrt = null;
				size = 0;
				bu.fetchNext(ref num, ref bCrt, ref size, ref next);
				// The loop ends when fetchNext yields no data.
				if (bCrt == null || size < 1){
					break;
				}
				string hex = null;
				try{
					System.Security.Cryptography.X509Certificates.X509Certificate2
						cert2 = null;
					cert2 = new System.Security.Cryptography.X509Certificates.X509Certificate2(bCrt);
					// Entries that fail to parse leave hex null and are skipped, not counted.
					hex = cert2.SerialNumber;
				}catch{}

				if (hex != null){
					KjLog log = new KjLog(ev.Select1+"\\"+hex+".cer", false);
					log.writeBin_open(true);
					log.writeBin_one(bCrt, size);
					log.Close();
					sb.Append(log.FileName);
					sb.Append("\r\n");
					cnt++;
				}
			}
			if (cnt > 0){
				KjMessageBox msg = new KjMessageBox(
					_f1.Left+10, _f1.Top+10, this._f1.Colors,
					"ok", "Certificates Saved", "保存先:\r\n"+ev.Select1, "Certificate List",
					sb.ToString(), null);
				msg.ShowDialog();
			}else{
				KjMessageBox msg = new KjMessageBox(
					_f1.Left+10, _f1.Top+10, this._f1.Colors,
					"ok", "Certificates Not Found", "X.509証明書は含まれていません", null,
					null, null);
				msg.ShowDialog();
			}
		}
	}

	#endregion
}
