/*
 * Fetches a link through ElvaTo_antiLinkGet and opens the received file. A trailing "(base=//…)"
 * in the input is split off and passed as a base URL. The fetch is created with Form1's proxy, and
 * the off flag goes to executeGet. When the get ends, exec_browser_Ev either opens the output file
 * through Form1.Colors.execWebApp or shows an error box owned by _form. When collectImage is set,
 * Form1.exec_browser_Ev also receives the end event.
 */
using System;
using System.IO;

using TorveNix;

namespace RenvoTix
{
	internal class Form1_antiLinkWrapper
	{
		private Form1 _f1;
		private System.Windows.Forms.Form _form;
		private DbgLog _log;
		private bool _collectImage;
		private bool _off = false;

//------------------------------------------------------------------------------

		public Form1_antiLinkWrapper (Form1 f1, System.Windows.Forms.Form fBase, bool collectImage, bool off)
		{
			_f1 = f1;
			_log = f1.Log;
			_form = fBase;
			_collectImage = collectImage;
			_off = off;
		}

//------------------------------------------------------------------------------

		private void log (string str)
		{
			if (this._log == null) {
				return;
			}
			_log.wLog("[Form1_antiLinkWrapper]" + str);
		}

//------------------------------------------------------------------------------

		private void eLog (string str)
		{
			if (this._log == null) {
				return;
			}
			_log.wLog("[!][Form1_antiLinkWrapper]" + str);
		}

//------------------------------------------------------------------------------

		/// <summary>
		/// 文字列を解析して取得・表示を実行する（"(base=//…)" 指定があればベースURLとして扱う）
		/// </summary>

		public bool exec (string str)
		{
			if (KjString.isNOZLS(str)) {
				return false;
			}
			// The marker must come after position 0. For "page.html(base=//host/dir/)", str
			// becomes "page.html". The latter part "host/dir/)" loses its ')' and any
			// KjString.SpChars through the two Trim calls, leaving "host/dir/" as the base.
			if (str.IndexOf("(base=//") > 0) {
				KjString strK = new KjString(str);
				if (strK.Divide("(base=//", null)) {
					str = strK.DivFormer;
					strK.useLatter();
					strK.Trim(null, new char[] { ')' });
					strK.Trim(null, KjString.SpChars);
					exec(str, strK.String);
				}
				// Returns true even when Divide fails, and in that case nothing is fetched.
				return true;
			}
			exec(str, null);
			return true;
		}

//------------------------------------------------------------------------------

		public void exec (string str_param, string baseUrl)
		{
			string PN = "[exec]";
			try {
				if (KjString.isNOZLS(str_param)) {
					return;
				}
				ElvaTo_antiLinkGet aGet = new ElvaTo_antiLinkGet(str_param, baseUrl, 60000, _f1, _f1.PROXY);
				ElvaTo_antiLinkGet.GetEndEventHandler evGet = new ElvaTo_antiLinkGet.GetEndEventHandler(exec_browser_Ev);
				aGet.addEv_OnGetEnd(evGet);
				log(PN + " _collectImage=" + _collectImage);
				// When images are collected, Form1's own handler is added alongside this class's
				// handler.
				if (_collectImage) {
					evGet = new ElvaTo_antiLinkGet.GetEndEventHandler(_f1.exec_browser_Ev);
					aGet.addEv_OnGetEnd(evGet);
					log(PN + " Form1.exec_browser_Ev() にもEvent飛んでる筈やで～");
				}
				aGet.executeGet(_off);
			} catch (Exception e) {
				eLog(PN + e.ToString());
			}
		}

//------------------------------------------------------------------------------

		private void exec_browser_Ev (object s, GetEndEventArgs ev)
		{
			try {
				// A failed get shows the initial URL in an error box and opens nothing.
				if (ev.result == false) {
					System.Windows.Forms.MessageBox.Show(_form,
																			"[NG] サーバにアクセスできないか、ファイルが表示できません. URL=" + ev.initialURL,
																			"Error: File/Server is NOT found.");
					return;
				}
				string outFile = ev.outputFile();
				// A get that succeeded but produced no output file lists outputFileList in the
				// error text instead.
				if (KjString.isNOZLS(outFile)) {
					System.Windows.Forms.MessageBox.Show(_form,
																			"[NG] 受信ファイルが存在しません. URL=" + ev.initialURL + " \r\n\r\n" + ev.outputFileList(),
																			"Error: File is NOT found.");
					return;
				}
				_f1.Colors.execWebApp(outFile);
			} catch (Exception e) {
				eLog("[exec_browser_Ev]" + e.ToString());
			}
		}
	}
}
