/*
 * Runs the AIS menu pair and its UDP exchange. Toggling the enable menu stores AIS.Enable in the
 * config, sets Form1.AntiAd.AIS_Enable and sends "start" or "stop". Editing the dummy ID goes
 * through a select form, then an input form, then a Threader thread that sends "set". Every send
 * first disables both menus and adds ckBox8_aisRespEv as a reply handler. That handler re-enables
 * the menus, for regular users only, and sets the check mark from the reply. It also queues a
 * popup for Enable and Disable replies.
 */
using System;

using TorveNix;

namespace RenvoTix
{
	/// <summary>
	/// Form1 の Anti-IpSpoof 制御関連
	/// </summary>

	public class Form1_AIS
	{
		private Form1 _form1;
		private System.Windows.Forms.MenuItem enableMenu, editMenu;
		/// <summary>
		/// Log taken from Form1. It may be null, in which case log and eLog do nothing.
		/// </summary>
		private DbgLog _log;

//------------------------------------------------------------------------------

		private void log (string str)
		{
			if (this._log == null) {
				return;
			}
			_log.wLog("[Form1_AIS]" + str);
		}
//------------------------------------------------------------------------------

		private void eLog (string str)
		{
			if (this._log == null) {
				return;
			}
			_log.wLog("[!][Form1_AIS]" + str);
		}

//------------------------------------------------------------------------------


		public Form1_AIS (Form1 f1, System.Windows.Forms.MenuItem mEnable, System.Windows.Forms.MenuItem mEdit)
		{
			this._form1 = f1;
			this._log = f1.Log;
			this.enableMenu = mEnable;
			this.editMenu = mEdit;
		}
//------------------------------------------------------------------------------

		/// <summary>
		/// AIS Enable/Disable メニューが選択された時の処理
		/// </summary>
		/// <returns>ignored</returns>

		public bool enableMenuClicked ()
		{
			try {
				string commMode = null;
				// Both menus stay disabled until a reply arrives. A non-regular user returns here
				// with the menus still disabled.
				enableMenu.Enabled = false;
				editMenu.Enabled = false;

				if (this._form1.Util.RegularUser == false) {
					return false;
				}

				// The current check state picks the direction. bool.ToString stores "True" or
				// "False" in the config.
				if (enableMenu.Checked == false) {
					enableMenu.Checked = true;
					_form1.ConfigEditor.replaceOneLine("AIS.Enable", true.ToString(), true);
					_form1.AntiAd.AIS_Enable = true;
					commMode = "start";

				} else {
					enableMenu.Checked = false;
					_form1.ConfigEditor.replaceOneLine("AIS.Enable", false.ToString(), true);
					_form1.AntiAd.AIS_Enable = false;
					commMode = "stop";
				}

				if (commMode != null) {
					// A handler is added on every send, here and in the status and set requests.
					RenvoTix_udp.AisRespEventHandler evAis = new RenvoTix_udp.AisRespEventHandler(ckBox8_aisRespEv);
					_form1.Udp.addEv_OnAisResp(evAis);
					_form1.Udp.sendComm_ais (commMode, null, null);
				}
			} catch {}
			return false;
		}
//------------------------------------------------------------------------------

		/// <summary>
		/// AIS に対するコントロールパケットを受け取った時の処理
		/// </summary>
		/// <param name="s">ignored</param>
		/// <param name="e">応答</param>

		private void ckBox8_aisRespEv (object s, CommandReplyEventArgs e)
		{
			// the reply comes on the UDP thread; the menus are changed on the window's thread
			if (_form1.InvokeRequired) { _form1.BeginInvoke(new RenvoTix_udp.AisRespEventHandler(ckBox8_aisRespEv), s, e); return; }
			try {
				// Only a regular user gets the menus back. Any reply disables them for everyone
				// else.
				if (_form1.Util.RegularUser) {
					enableMenu.Enabled = true;
					editMenu.Enabled = true;
				} else {
					enableMenu.Enabled = false;
					editMenu.Enabled = false;
				}
				// Resp[1] is the reply kind. "Enable" and "Disable" set the check mark and queue a
				// popup on a thread-pool thread. "set" leaves the check mark alone. "status" reads
				// the state from Resp[2]. Any other kind changes only whether the menus are
				// enabled.
				if (e.Resp[1].Equals("Disable", StringComparison.Ordinal)) {
					enableMenu.Checked = false;
					System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(aisRespMessage_th), e);

				} else if (e.Resp[1].Equals("Enable", StringComparison.Ordinal)) {
					enableMenu.Checked = true;
					System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback(aisRespMessage_th), e);

				} else if (e.Resp[1].Equals("set", StringComparison.Ordinal)) {
					return;

				} else if (e.Resp[1].Equals("status", StringComparison.Ordinal)) {
					if (e.Resp[2].Equals("Disable", StringComparison.Ordinal)) {
						enableMenu.Checked = false;
					}
					if (e.Resp[2].Equals("Enable", StringComparison.Ordinal)) {
						enableMenu.Checked = true;
					}
					return;
				}
			} catch {}
		}
//------------------------------------------------------------------------------

		private void aisRespMessage_th (object ev)
		{
			try {
				CommandReplyEventArgs evD = ev as CommandReplyEventArgs;
				// The popup text depends only on Resp[1], matching the two kinds that queue this
				// method.
				if (evD.Resp[1].Equals("Disable", StringComparison.Ordinal)) {
					KjFormClassNs.PopupMessage.execBy_DLG (_form1, 
																					"AISを無効にしました", 
																					15, 
																					KjFormClassNs.PopupMessage.DispMode.MistLeft, 
																					_form1.Colors, 
																					"AISについて (Help)",
																					_form1.HelpDir + @"\ais.html");
				} else if (evD.Resp[1].Equals("Enable", StringComparison.Ordinal)) {
					KjFormClassNs.PopupMessage.execBy_DLG (_form1, 
																					"AISを有効にしました", 
																					15, 
																					KjFormClassNs.PopupMessage.DispMode.MistLeft, 
																					_form1.Colors, 
																					"AISについて (Help)",
																					_form1.HelpDir + @"\ais.html");
				}
			} catch (Exception ex) {
				// Unlike the other handlers here, this one logs its failures through eLog instead
				// of discarding them.
				this.eLog ("[aisRespMessage_th] " + ex.ToString());
			}
		}

//------------------------------------------------------------------------------

		/// <summary>
		/// ダミーIDの変更ダイアログを表示する
		/// </summary>

		public void editDummyId ()
		{
			// The second entry has the form "amazon:<current id>", which btn3EditAIS_Ev splits at
			// the colon into target and current value.
			string[] ary = new string[3];
			ary[0] = "Amazon";
			ary[1] = "amazon:" + AntiAdAmz.AntiAdAmazon.AIS_ID.Value;
			ary[2] = "現在値: " + AntiAdAmz.AntiAdAmazon.AIS_ID.Value;
			KjFormClassNs.KjSelectForm sForm = new KjFormClassNs.KjSelectForm (
																																				_form1.Left + 10, _form1.Top + 10,
																																				_form1.Colors,
																																				ary,
																																				0,
																																				"変更する対象を選択してください");
			sForm.TopLevel = true;
			sForm.hideDisplay_value();
			KjFormClassNs.KjSelectForm.SelectOkEventHandler evConf = new KjFormClassNs.KjSelectForm.SelectOkEventHandler(btn3EditAIS_Ev);
			// Pressing OK in the select form continues in btn3EditAIS_Ev.
			sForm.addEv_OnSelectOk (evConf);
			sForm.Show (_form1);
		}

//------------------------------------------------------------------------------

		private void btn3EditAIS_Ev (object s, KjFormClassNs.SelectOkEventArgs ev)
		{
			try {
				//inputList作成
				KjFormClassNs.KjInputForm fBase2 = new KjFormClassNs.KjInputForm(
																												  	_form1.Left + 15, _form1.Top + 15, 
																														"「" + ev.listValue + "」に使用するダミーIDの値を指定してください", 
																														"Input dummy ID for \"" + ev.listValue + "\"", 
																														_form1.Colors);
				StringUtil ary = new StringUtil ();

				KjString targetName = new KjString ( ev.selectedValue);
				// For a selected value "amazon:X1", DivLatter gives "X1" as the current ID, and
				// useFormer leaves targetName as "amazon".
				targetName.Divide (":", "");
				string targetMailid = targetName.DivLatter;
				targetName.useFormer();
				// Candidate list in order: the current ID if non-empty, the Amazon default (for
				// the amazon target only), an empty entry, and "dummyIdFor-<target>".
				if ( KjString.notNOZLS(targetMailid)) {
					ary.add (targetMailid);
				}
				if ( targetName.Equals("amazon")) {
					ary.add (AntiAdAmz.AntiAdAmazon.AIS_ID_Default);  //localisation;
				}
				ary.add ("");
				ary.add("dummyIdFor-"+targetName.String); //localisation;
				fBase2.set_selectList(1, ref ary, "Dummy ID", false);

				KjFormClassNs.KjInputForm.InputEndEventHandler evBtn3Str = new KjFormClassNs.KjInputForm.InputEndEventHandler (btn3EditAIS_Ev2);
				// UserObj and UserStr0 carry the original selection and the target name through to
				// btn3EditAIS_Ev2.
				fBase2.UserObj = ev;
				fBase2.UserStr0 = targetName.String;
				fBase2.addEv_OnInputEnd (evBtn3Str);
				fBase2.Obligatory = 1;
				fBase2.TopLevel = true;
				fBase2.Show (_form1);
			} catch {}
		}
//------------------------------------------------------------------------------

		private void btn3EditAIS_Ev2 (object s, KjFormClassNs.InputEndEventArgs ev)
		{
			try {
				// A cancelled input saves nothing and sends nothing.
				if (ev.result == false ) {
					return;
				}
				KjFormClassNs.SelectOkEventArgs svp = ev.UserObj as KjFormClassNs.SelectOkEventArgs;
				// Only the amazon target updates the live AIS_ID value; other targets are written
				// to the config file only.
				if (ev.UserStr0.Equals("amazon")) {
					AntiAdAmz.AntiAdAmazon.AIS_ID.Value = ev.Select1;
				}

				// For example "AIS.Id.amazon". replaceOneLine adds the trailing colon.
				string cfgkey = "AIS.Id." + ev.UserStr0;
				_form1.ConfigEditor.replaceOneLine(cfgkey, ev.Select1, true);

				// Arguments are passed in the order btn3EditAIS_th2 reads them: prm[0] list label,
				// prm[1] target name, prm[2] dummy ID.
				Threader th1 = new Threader (btn3EditAIS_th2, 
																			svp.listValue,
																			ev.UserStr0,
																			ev.Select1);
				th1.go();
			} catch {}
		}

//------------------------------------------------------------------------------

		private void btn3EditAIS_th2 (params object[] prm)
		{
			try {
				string dummyId = prm[2] as string;
				// The popup comes first. Then the menus are disabled and "set" is sent with the
				// target and the ID. Its "set" reply re-enables the menus without touching the
				// check mark.
				KjFormClassNs.PopupMessage.execBy_DLG (_form1, "「" + prm[0] + "」のダミーID値を " + dummyId + " に設定しました", 30, KjFormClassNs.PopupMessage.DispMode.Always, _form1.Colors);
				enableMenu.Enabled = false;
				editMenu.Enabled = false;

				RenvoTix_udp.AisRespEventHandler evAis = new RenvoTix_udp.AisRespEventHandler(ckBox8_aisRespEv);
				_form1.Udp.addEv_OnAisResp(evAis);
				_form1.Udp.sendComm_ais ("set", prm[1] as string, dummyId);

			} catch {}
		}
		/// <summary>
		/// AIS のStatus通知を要求する
		/// </summary>

		public void AisSendStatusComm ()
		{
			// Requests the current AIS state. The "status" reply sets the check mark from Resp[2]
			// and restores the menus.
			try {
				enableMenu.Enabled = false;
				editMenu.Enabled = false;

				RenvoTix_udp.AisRespEventHandler evAis = new RenvoTix_udp.AisRespEventHandler(ckBox8_aisRespEv);
				_form1.Udp.addEv_OnAisResp(evAis);
				_form1.Udp.sendComm_ais ("status", null, null);
			} catch {}
		}
	} // end of class Form1_AIS
} // end of namespace
