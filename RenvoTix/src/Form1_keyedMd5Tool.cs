/*
 * Computes a keyed-MD5 response, such as the reply to an SMTP "AUTH CRAM-MD5" challenge, through a
 * chain of dialogs. show_toolDialog offers a challenge list seeded from the clipboard and asks for
 * a user ID. toolDialogEv Base64-decodes a "334 " or "+ " challenge, or takes the entry as plain
 * text, then asks for the password. toolDialogEv2 hashes the challenge with the password as key
 * and Base64-encodes "userID hexdigest". toolDialogEv3 may copy that result to the clipboard. Each
 * step passes its data on through the next dialog's UserStr0 and UserObj.
 */
using System;
using TorveNix;
using KjFormClassNs;
using KjTcpIp;
using KjPunycode;				// for "PunyURL"


namespace RenvoTix{
	#region "動的ハッシュによるパスワード変換ツール Form1_keyedMd5Tool"

	/// <summary>動的ハッシュによるパスワード変換ツール。keyed-MD5による一方向性ハッシュを作る。</summary>
	internal class Form1_keyedMd5Tool{
		Form1 _f1;
		DbgLog _log = null;

		private void log(string str){
			if (this._log == null){
				return;
			}
			this._log.wLog("[Form1_keyedMd5Tool]"+str);
		}

		private void eLog(string str){
			if (this._log == null){
				return;
			}
			this._log.wLog("[!][Form1_keyedMd5Tool]"+str);
		}

		public Form1_keyedMd5Tool(Form1 f1){
			this._f1  = f1;
			this._log = f1.Log;
		}

		public void show_toolDialog(){
			try{
				// Only the first line of the clipboard is offered, cut to 160 characters;
				// "abc\r\ndef" becomes "abc".
				KjString kjs = KjFormCls.getClipboard("?");
				if (kjs.not_NOZLS){
					if (kjs.Divide("\r", null)){
						kjs.useFormer();
					}
					if (kjs.Divide("\n", null)){
						kjs.useFormer();
					}
					if (kjs.Length > 160){
						kjs.substring(0,160,true);
					}
				}

				KjInputForm ifm = new KjInputForm(this._f1.Left+10, this._f1.Top+10,
					"指定された文字列に対し、KEYED-MD5 変換を行います。",
					"Convert to KEYED-MD5 image. (for \"AUTH CRAM-MD5\", etc)",
					this._f1.Colors);

				StringUtil su01 = new StringUtil(null,0);
				// Choices: blank, the clipboard text, sample challenges in raw, "334 " and "+ "
				// form, and a "puny.enc:" variant of the clipboard text.
				su01.put("");
				if (kjs.not_NOZLS){
					su01.put(kjs.String);
				}
				su01.put("");
				su01.put("<20080101-000000@proserpine.example.com>");
				su01.put("334 PDI5MDAzMzY3NTYuNjEzMjEyNkCBdy6BbT4=");
				su01.put("+ PDI5MDAzMzY3NTYuNjEzMjEyNkCBdy6BbT4=");
				if (kjs.not_NOZLS){
					su01.put("puny.enc:"+kjs.String);
				}

				StringUtil su02 = new StringUtil(null,0);
				su02.put("");
				su02.put("SMTP_user_ID");
				
				ifm.set_selectList(1, ref su01, "Base64チャレンジ文字列 (\"334 ～\")、または Decode済文字列", false);
				ifm.set_selectList(2, ref su02, "SMTPサーバのUserID", false);

				KjInputForm.InputEndEventHandler handler = null;
				handler = new KjInputForm.InputEndEventHandler(this.toolDialogEv);
				ifm.addEv_OnInputEnd(handler);
				ifm.ShowDialog(this._f1);

			}catch{}
		}

		private void toolDialogEv(object s, InputEndEventArgs ev){
			byte[] bin = null;
			string data334 = "";
			if (ev.result == false){
				return;
			}
			KjString kjs1 = new KjString(ev.Select1);
			kjs1.Trim("", KjString.SpChars);

			// A "puny.enc:" entry skips the password step: each character is Punycode-encoded and
			// the result is shown in a message box.
			if (kjs1.StartsWith("puny.enc:")){	// PunyURL
				kjs1.substring(9, true);	// length("puny.enc:")=9
				KjPunycode.Punycode pc = new Punycode();
				int[] s2 = new int[kjs1.Length];
				int ii;
				for (ii=0; ii<s2.Length; ii++){
					// Converting a char yields its UTF-16 code unit, so a surrogate pair goes in
					// as two values.
					s2[ii] = Convert.ToInt32(kjs1[ii]);
				}
				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				pc.punycode_encode(s2.Length, s2, null, ref sb);
				System.Windows.Forms.MessageBox.Show(sb.ToString());
				return;
			}

			// After the prefix is stripped and the rest decoded, kjs1 becomes the "*BIN*" marker
			// so that toolDialogEv2 hashes the raw bytes in UserObj. Any other entry is hashed as
			// the text itself.
			if (kjs1.StartsWith("334 ")){		// Base64チャレンジ文字列 "334 ヒドイメール…"
				kjs1.Divide("334 ","");
				kjs1.useLatter();
				kjs1.Trim("", ' ');
				bin  = kjs1.fromBase64String();
				kjs1 = new KjString("*BIN*");
			}else if (kjs1.StartsWith("+ ")){		// Base64チャレンジ文字列 "+ ヒドイメール…"
				kjs1.Divide("+ ","");
				kjs1.useLatter();
				kjs1.Trim("", '+',' ');
				bin  = kjs1.fromBase64String();
				kjs1 = new KjString("*BIN*");
			}
			if (bin != null){
				// The decoded bytes are read as UTF-8 only for the log and for the reference line
				// shown later.
				data334 = TorveNix.ByteConv.other2Uni("UTF-8", bin);
			}else{
				data334 = kjs1.ToString();
			}

			log("[m104md5ToolEv] kjs1=\""+kjs1.ToString()+"\" data334str=\""+data334+"\"");

			KjInputForm ifm2 = new KjInputForm(this._f1.Left+10, this._f1.Top+10, "ユーザID「"+ev.Select2+"」のパスワードを指定してください。",
				"Input password for userID \""+ev.Select2+"\"", this._f1.Colors);
			StringUtil su11 = null;
			ifm2.set_selectList(1, ref su11, "パスワード (for \""+ev.Select2+"\")", false);
			KjInputForm.InputEndEventHandler handler = new KjInputForm.InputEndEventHandler(this.toolDialogEv2);
			// Three fields (challenge or "*BIN*", user ID, display text) are joined by ",:;:,"; if
			// a field contains that separator, the split in toolDialogEv2 gives more parts and the
			// indexes used there shift.
			ifm2.UserStr0 = kjs1.String+",:;:,"+ev.Select2+",:;:,"+data334;
			ifm2.UserObj  = bin;	// のこりものは、福だったら何でもおいで
			ifm2.addEv_OnInputEnd(handler);
			ifm2.ShowDialog(this._f1);
		}

		private void toolDialogEv2(object s, InputEndEventArgs ev){
			if (ev.result == false){
				return;
			}
			log("[m104md5ToolEv2] info=\""+ev.UserStr0+"\"");

			StringUtil su = new StringUtil(null,0);
			su.split_byString(ev.UserStr0, ",:;:,", true, "");
			// Encoding.ASCII turns each non-ASCII password character into '?'.
			byte[] key = System.Text.Encoding.ASCII.GetBytes(ev.Select1);

			KeyedMD5 km = new KeyedMD5(key);
			byte[] mdkey = null;
			if (su.isEquals(0, "*BIN*")){
				byte[] msg = ((byte[])ev.UserObj);
				mdkey = km.get_keyedMD5bytes(msg);
			}else{
				mdkey = km.get_keyedMD5bytes(su.getString(0));
			}
			string hash = TorveNix.ByteConv.toStr_x2(mdkey);
			log("[m104md5ToolEv2] keyed-MD5="+hash);

			// The reply is the user ID, a space and the hex digest, Base64-encoded as us-ascii.
			string tmp = su.getString(1) + " " + hash;
			string ret = TorveNix.EncDec.convToBase64str_fromStr(tmp, "us-ascii");

			KjInputForm ifm2 = new KjInputForm(this._f1.Left+10, this._f1.Top+10,
				"ユーザ「"+su.getString(1)+"」に対する KEYED-MD5変換結果。",
				"Converted userID \""+su.getString(1)+"\"", this._f1.Colors);
			StringUtil su11 = new StringUtil(null,0);
			su11.put(ret);
			su11.put("[参考] "+tmp);
			su11.put("[参考] "+su.getString(2));
			ifm2.set_selectList(1, ref su11, "変換結果", false);
			StringUtil su12 = new StringUtil(null,0);
			su12.put("設定する");
			su12.put("設定しない");
			ifm2.set_selectList(2, ref su12, "変換結果をクリップボードに設定しますか？", true);

			KjInputForm.InputEndEventHandler handler = null;
			handler = new KjInputForm.InputEndEventHandler(this.toolDialogEv3);
			ifm2.UserStr0 = ret;
			ifm2.addEv_OnInputEnd(handler);
			ifm2.ShowDialog(this._f1);
		}

		private void toolDialogEv3(object s, InputEndEventArgs ev){
			if (ev.result == false){
				return;
			}
			// Only the "設定する" choice copies. A clipboard error is ignored, and the log line and
			// sound still follow.
			if (ev.Select2.Equals("設定する")){
				try{
					System.Windows.Forms.Clipboard.SetDataObject(ev.UserStr0, true);
				}catch{}

				log("[m104md5ToolEv3] Clipboard \""+ev.UserStr0+"\"");
				this._f1.Colors.playWaveCopy();
			}
		}
	}

	#endregion
}
