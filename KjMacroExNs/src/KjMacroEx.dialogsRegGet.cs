/*
 * Implements macro commands that touch the UI or host state: a timed key/value table, a popup
 * message, an ID/password dialog, clipboard set and get, and lookups of registry, config,
 * application-key and network values. The comm_ methods split the command text into TripleStr
 * elements and read or write macro variables through the KjMacro passed as mother. They return 0
 * on completion, 2 for unparsable arguments or a caught exception, and 3 when the command's ExecId
 * is missing from the id table. Work that needs the form or the clipboard is packed into an object
 * array and posted with _form.BeginInvoke to a dlg_ method, so the command returns without
 * waiting. The password dialog and the deferred clipboard read report back through inpWaitSetStart
 * and inpWaitSetResult under a waitId built from ExecId and the current time, which the macro
 * receives in its O:waitId variable.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

using System.Net;							// Dns.GetHostName() comm_regGet()
using TorveNix;
using PellaLin;							// KjMacro
using KjFormClassNs;						// ColorPack, PopupMessage, KjInputForm, KjFormCls
using KjTcpIp;								// TcpUdpStat

namespace KjMacroExNs
{
	public partial class KjMacroEx
	{
		//====== 任意のデータを保存するHaschTable(TemporaryTable)
		private int	comm_temporaryHashtable( KjMacro mother, KjString comm, bool setMode )
		{
			// Set and get share this method. With setMode true, value is stored under key in KTT
			// with a lifetime. With setMode false, the entry for key is read back into the O:value
			// variable, and an empty string is written when KTT returns null.
			string	msg = "[comm_temporaryHashtable]";
			string	com;
			TripleStr	elems = null;
			object		strVarhash = null;
			KjMacro.varType		strVartype = KjMacro.varType.empty;
			try{
				mother.uLog(msg + KjString.str_Enter);
				// A nonzero result from get_hkey_rslt is returned unchanged. strVarhash/strVartype
				// are the variable that later receives the OK or NG status text.
				int		result = get_hkey_rslt(mother, comm, msg, out elems, out strVarhash, out strVartype);
				if(result != 0)
					return result;
				object	valVarhash = null;
				KjMacro.varType		valVartype = KjMacro.varType.empty;
				// These single-pass while loops are breakable blocks. This one runs only in get
				// mode and leaves valVarhash null when no O:value option is given.
				while(setMode == false){
					com = elems.get2ndString_igC("O:value");
					if(com == null)
						break;
					valVarhash = mother.get_varHashkey(com, out valVartype);
					break;
				}
				string	val = null;
				// In set mode, a missing or unreadable value writes an NG status into the result
				// variable. It still returns 0, so the macro carries on.
				while(setMode == true){
					com = elems.get2ndString_igC("value");
					if(mother.getStringValue(com, ref val))
						break;
					com = KjString.NG_PREFIX + " ? value= " + comm.String;
					mother.uLogError(msg + com);
					mother.setValue_fromString(com, strVarhash, strVartype);
					return 0;
				}
				string	key = null;
				com = elems.get2ndString_igC("key");
				// A missing key is handled the same way in both modes: NG status, return 0, and
				// KTT is not touched.
				if(mother.getStringValue(com, ref key) == false){
					com = KjString.NG_PREFIX + " ? key= " + comm.String;
					mother.uLogError(msg + com);
					mother.setValue_fromString(com, strVarhash, strVartype);
					return 0;
				}
				if(setMode == true){
					long	lifeMsec = 0;
					// The lifetime comes from the first of life.msec, life.sec, life.min and
					// life.hour that parses, scaled to milliseconds, starting from 0. For example,
					// life.min=5 gives 5 × 60000 = 300000.
					while(setMode == true){
						com = elems.get2ndString_igC("life.msec");
						if(mother.getLongValue(com, ref lifeMsec))
							break;
						com = elems.get2ndString_igC("life.sec");
						if(mother.getLongValue(com, ref lifeMsec)){
							lifeMsec *= 1000;
							break;
						}
						com = elems.get2ndString_igC("life.min");
						if(mother.getLongValue(com, ref lifeMsec)){
							lifeMsec *= 60000;
							break;
						}
						com = elems.get2ndString_igC("life.hour");
						if(mother.getLongValue(com, ref lifeMsec) == false)
							break;
						lifeMsec *= 3600000;
						break;
					}
					KTT.set(key, val, lifeMsec);
				}
				else{
					val = KTT.get(key);
					if(val == null)
						val = "";
					mother.setValue_fromString(val, valVarhash, valVartype);
				}
				// OK is written only after the store or read completed. An exception skips it and
				// the method returns 2.
				mother.setValue_fromString(KjString.OK_PREFIX, strVarhash, strVartype);
				return 0;
			}
			catch(Exception e){
				eLog(msg + e.ToString());
			}
			return 2;
		}

		//======================================================================
		private int comm_popup2( KjMacro mother, KjString comm )
		{
			// Collects popup settings and posts them to dlg_popup2 on the form thread. It does not
			// wait for the popup and returns 0 even after logging an exception.
			string	msg = "[comm_popup2][Id=" + mother.ExecId + "]";
			string	com;
			try{
				mother.uLog(msg + KjString.str_Enter);
				TripleStr	elems;
				object		strVarhash;
				KjMacro.varType	strVartype;
				int		result = get_hkey_rslt(mother, comm, msg, out elems, out strVarhash, out strVartype);
				if(result != 0)
					return result;
				string	message = mother.getStrValue( elems, "message" );
				if(message == null)
					message = "";
				string	help_lbel = null;
				string	help_url = mother.getStrValue( elems, "help.Link" );
				// The help label is read only when a help link is present, so a label given alone
				// has no effect.
				if(KjString.isNOZLS(help_url))
					help_url = null;
				else{
					help_lbel = mother.getStrValue( elems, "help.Label" );
					if(KjString.isNOZLS(help_lbel))
						help_lbel = null;
				}
				string	bgFile = mother.getStrValue( elems, "bgFile" );
				Color	bgColor = Color.Black;
				// The colour is parsed only when the background file exists; otherwise bgColor
				// stays black. Each channel is clamped to 0–255, with alpha defaulting to 255 and
				// red, green and blue to 0.
				for(;;){
					//---- @check@ ------------
					if(KjFile.Exists(ref bgFile, true) == false)
						break;
					//-------------------------
					long	alpha;
					alpha = mother.getLongValue( elems, "color.a", 255 );
					if(alpha < 1)
						alpha = 0;
					if(alpha > 255)
						alpha = 255;
					int		Alpha = (int)alpha;

					long	Red;
					Red = mother.getLongValue( elems, "color.r", 0 );
					if(Red < 1)
						Red = 0;
					if(Red > 255)
						Red = 255;
					int		R = (int)Red;

					long	Green;
					Green = mother.getLongValue( elems, "color.g", 0 );
					if(Green < 1)
						Green = 0;
					if(Green > 255)
						Green = 255;
					int		G = (int)Green;

					long	Blue;
					Blue = mother.getLongValue( elems, "color.b", 0 );
					if(Blue < 1)
						Blue = 0;
					if(Blue > 255)
						Blue = 255;
					int		B = (int)Blue;
					bgColor = Color.FromArgb( Alpha, R, G, B );
					break;
				}
				int		Options;
				uint	WHC = 0;
				uint	XYC = 0;
				for(;;){
					// Options holds the display seconds in its low 20 bits (default 15, minimum 2
					// after masking). The flag bits are 0x800000 dialog, 0x400000 topmost,
					// 0x200000 toplevel and 0x100000 alone. For example, waitSec=10 with dialog
					// and topmost gives 0xC0000A.
					long	secDef = 15;
					com = elems.get2ndString_igC("waitSec");
					mother.getLongValue( com, ref secDef );
					int		SEC = (int)secDef;
					SEC &= 0xFFFFF;
					if(SEC < 2) SEC = 2;
					Options = SEC;

					if( mother.isFlagged( elems, "dialog" ) ){
						Options |= 0x800000;
					}
					if( mother.isFlagged( elems, "topmost" ) ){
						Options |= 0x400000;
					}
					if( mother.isFlagged( elems, "toplevel" ) ){
						Options |= 0x200000;
					}
					if( mother.isFlagged( elems, "alone" ) ){
						Options |= 0x100000;
					}

					// フォームサイズ設定
					// WHC: 上位16bit 幅, 下位16bit 高さ
					// XYC: 上位16bit offset-X, 下位16bit offset-Y (各bit15は負号)
					secDef = 0;
					// Width and height are each cut to 16 bits and packed high/low. For example,
					// form.width=400 and form.height=300 give WHC = 0x0190012C.
					ulong	ui64;
					com = elems.get2ndString_igC("form.width");
					mother.getLongValue( com, ref secDef );
					ui64 = (ulong)secDef;
					ui64 &= 0xFFFF;
					WHC |= (uint)ui64;
					WHC <<= 16;
					secDef = 0;
					com = elems.get2ndString_igC("form.height");
					mother.getLongValue( com, ref secDef );
					ui64 = (ulong)secDef;
					ui64 &= 0xFFFF;
					WHC |= (uint)ui64;

					secDef = 0;
					// Offsets use sign-and-magnitude, not two's complement: a 15-bit magnitude
					// plus bit 15 as the sign. For example, offset-X=-20 and offset-Y=30 give XYC
					// = 0x8014001E.
					bool	minusFlg = false;
					com = elems.get2ndString_igC("form.offset-X");
					mother.getLongValue( com, ref secDef );
					if(secDef < 0){
						secDef = -secDef;
						minusFlg = true;
					}
					ui64 = (ulong)secDef;
					ui64 &= 0x7FFF;
					if(minusFlg == true)
						ui64 |= 0x8000;
					ui64 <<= 16;
					XYC = (uint)ui64;
					secDef = 0;
					minusFlg = false;
					com = elems.get2ndString_igC("form.offset-Y");
					mother.getLongValue( com, ref secDef );
					if(secDef < 0){
						secDef = -secDef;
						minusFlg = true;
					}
					ui64 = (ulong)secDef;
					ui64 &= 0x7FFF;
					if(minusFlg == true)
						ui64 |= 0x8000;
					XYC |= (uint)ui64;
					break;
				}
				// 表示
				object[]	parm = new object[10];
				// dlg_popup2 reads these slots by index, so the positions must stay in step
				// between the two methods.
				parm[0] = message;			//0
				parm[1] = help_lbel;		//1
				parm[2] = help_url;			//2
				parm[3] = XYC;				//3
				parm[4] = null;				//4
				parm[5] = Options;			//5
				parm[6] = WHC;				//6
				parm[7] = bgColor;			//7
				parm[8] = bgFile;			//8
				DLG_p1	dF = new DLG_p1(dlg_popup2);
				// The array is wrapped once more because BeginInvoke spreads its args array over
				// the delegate parameters, and dlg_popup2 takes one object.
				object[]	cB = {parm};
				//=============================================================
				_form.BeginInvoke(dF, cB);
				//=============================================================
				mother.uLog(msg + KjString.str_End);
			}catch(Exception e){
				com = msg + e.ToString();
				mother.uLogError(com);
			}
			return 0;
		}

		/// <summary>
		/// Runs on the form thread. It unpacks the array from comm_popup2, decodes the flag bits
		/// and the packed size and offset words, then builds and shows a PopupMessage placed
		/// relative to _form.
		/// </summary>
		private	void	dlg_popup2( object objx )
		{
			string	msg = "[dlg_popup2]";
			try{
				object[]	co = objx as object[];
				string	message = co[0] as string;
				string	help_lbel = co[1] as string;
				string	help_url = co[2] as string;
				Color	bgColor = (Color)co[7];
				string	bgFile = co[8] as string;
				bool	dialog = false;
				bool	topMost = false;
				bool	topLevel = false;
				bool	alone = false;
				//---
				int		Options = (int)co[5];
				if((Options & 0x800000) == 0x800000)
					dialog = true;
				if((Options & 0x400000) == 0x400000)
					topMost = true;
				if((Options & 0x200000) == 0x200000)
					topLevel = true;
				if((Options & 0x100000) == 0x100000)
					alone = true;

				// Once the flags are read, the remaining low 20 bits are the display seconds
				// handed to PopupMessage.
				Options &= 0xFFFFF;

				uint	WHC = (uint)co[6];
				uint	WIDTH = WHC;
				WIDTH >>= 16;
				WHC &= 0xFFFF;
				uint	XYC = (uint)co[3];		// 上位16bit: offset-X, 下位16bit: offset-Y (各bit15は負号)
				uint	offsetX = XYC;
				offsetX >>= 16;
				XYC &= 0xFFFF;
				// Reverses the sign-and-magnitude packing, so 0x8014 in the high half becomes
				// offsetx = -20.
				int	offsetx = (int)(offsetX & 0x7FFF);	// 15bit : 32767まで
				if((offsetX & 0x8000) == 0x8000)
					offsetx = -offsetx;
				int	offsety = (int)(XYC & 0x7FFF);		// 15bit : 32767まで
				if((XYC & 0x8000) == 0x8000)
					offsety = -offsety;

				// The offsets are relative to the main form's top-left corner, not to the screen.
				int	px = _form.Left + offsetx;
				int	py = _form.Top + offsety;
				PopupMessage	f;
				//============ bitmap対応 ==================
				if(KjFile.Exists(bgFile, true))
					f = new PopupMessage( px, py, message, Options, Env, bgColor, bgFile );
				else
				//==========================================
					f = new PopupMessage( px, py, message, Options, Env );
				//
				if(KjString.notNOZLS(help_url)){
					// A help link without a label is shown with the text [Help].
					if(KjString.isNOZLS(help_lbel))
						help_lbel = "[Help]";
					f.HelpFile1( help_lbel, help_url );
				}
				//==== 幅、高さが50より大きければ適用 ====
				if(WIDTH > 50)
					f.Width = (int)WIDTH;
				if(WHC > 50)
					f.Height = (int)WHC;
				if(topLevel)
					f.TopLevel = true;
				if(topMost)
					f.TopMost = true;
				// Dialog mode blocks until the popup closes and then disposes it. In both modes,
				// alone drops _form as the owner.
				if(dialog){
					if( alone )
						f.ShowDialog();
					else
						f.ShowDialog(_form);
					f.Dispose();
				}else{
					if( alone )
						f.Show();
					else
						f.Show(_form);
				}
				_mother.uLog(msg + KjString.str_End);
			}catch(Exception e){
				_mother.uLogError(msg + e.ToString());
			}
		}

		//======================
		private int comm_setPasswDialog( KjMacro mother, KjString comm )
		{
			// Checks and parses the ID/password request, posts dlg_setPasswDialog to the form
			// thread and returns 0 at once. The outcome arrives later as the wait result for
			// waitId.
			string	msg = "[comm_setPasswDialog][Id=" + mother.ExecId + "]";
			string	com;
			// waitId joins ExecId and the current time. It is written to the O:waitId variable,
			// which tells the macro which wait result belongs to this dialog.
			string	waitId = mother.ExecId + "_" + KjTime.Now.ToString();
			try{
				log(msg + KjString.str_Enter);
				//---- @check@ ------------
				if(read_IdTable(mother.ExecId) == null){
					eLog(msg + " Canceled. ExecId=" + mother.ExecId);
					return 3;
				}
				//-------------------------
				TripleStr	elems = null;
				// useLatter(':') must succeed before the arguments are split. Otherwise elems
				// stays null and the command ends with 2.
				if((comm != null) && comm.useLatter(':'))
					elems = comm.get_elementValue_bsEsc(true);
				if(elems == null){
					eLog(msg + " ? " + comm.String);
					return 2;
				}

				//==== 返答先変数 ====
				object	waitVarhash = null;
				// 返答先変数 OptionのO:waitId:
				if((com = elems.get2ndString_igC("O:waitId")) != null){
					KjMacro.varType	valVartype = KjMacro.varType.empty;
					waitVarhash = mother.get_varHashkey(com, out valVartype);
					mother.setValue_fromString( waitId, waitVarhash, valVartype );
				}

				//==== key ====
				string	key = null;
				com = elems.get2ndString_igC("key");
				if(mother.getStringValue(com, ref key) == false){
					eLog(msg + " key ? " + comm.String);
					return 2;
				}

				//==== Title ====
				string	title = null;
				com = elems.get2ndString_igC("message");
				//---- @check@ ------------
				if(mother.getStringValue(com, ref title) == false){
					eLog(msg + " msg ? " + comm.String);
					return 2;
				}
				//-------------------------
				string	ms1 = null;
				com = elems.get2ndString_igC("ms1");
				mother.getStringValue(com, ref ms1);

				string	ms2 = null;
				com = elems.get2ndString_igC("ms2");
				mother.getStringValue(com, ref ms2);

				string	help = null;
				com = elems.get2ndString_igC("helpPage");
				mother.getStringValue(com, ref help);

				//---- waitSec ------------
				long	waitSec = 0;
				com = elems.get2ndString_igC("waitSec");
				mother.getLongValue( com, ref waitSec );
				// waitSec defaults to 0, which leaves auto-close off, because dlg_setPasswDialog
				// enables it only from 5 seconds.
				int	WaitSec = (int)waitSec;

				//==== ダイアログ表示 ====
				object[]	parm = new object[7];
				parm[0] = key;
				parm[1] = title;
				parm[2] = ms1;
				parm[3] = ms2;
				parm[4] = help;
				parm[5] = waitId;
				parm[6] = WaitSec;
				DLG_p1	dF = new DLG_p1(dlg_setPasswDialog);
				object[]	cB = {parm};
				// inpWaitSetStart runs before BeginInvoke, so the wait for waitId is started
				// before the form thread can reach inpWaitSetResult for it.
				int	ivkIdx = inpWaitSetStart( waitId );
				_form.BeginInvoke(dF, cB);

				log(msg + " ivkIdx=" + ivkIdx + ", waitId=" + waitId);
				log(msg + KjString.str_End);
			}catch(Exception e){
				com = msg + e.ToString();
				eLog(com);
				// On an exception, the NG text is set as the result for waitId, so whoever waits
				// on it receives the failure.
				inpWaitSetResult( waitId, KjString.NG_PREFIX + com );
			}
			return 0;
		}

		private	void	dlg_setPasswDialog( object objx )
		{
			// Builds a modal two-field KjInputForm 10 pixels from the main form's corner, with ms1
			// and ms2 as field labels. key and waitId reach setPasswDialog_Ev through UserStr0 and
			// UserStr1.
			string	msg = "[dlg_setPasswDialog]";
			// waitId starts as * so that the catch block has a value if unpacking fails before
			// slot 5 is read.
			string	waitId = "*";
			try{
				object[]	co = objx as object[];
				string	key = co[0] as string;
				string	title = co[1] as string;
				string	ms1 = co[2] as string;
				string	ms2 = co[3] as string;
				string	help = co[4] as string;
				waitId = co[5] as string;
				int	WAIT_SEC = (int)co[6];
				if(KjString.isNOZLS(ms1))
					ms1 = "ID: ユーザー名など";
				if(KjString.isNOZLS(ms2))
					ms2 = "Password: パスワード";

				KjInputForm	setPasswDialFm = new KjInputForm( _form.Left + 10, _form.Top + 10, title, "Choose the ID and the password for the key \"" + key + "\"", Env );
				StringUtil	w = null;
				setPasswDialFm.set_selectList( 1, ref w, ms1, false );
				StringUtil	w2 = null;
				setPasswDialFm.set_selectList( 2, ref w2, ms2, false );
				setPasswDialFm.passwMode = 2;
				KjInputForm.InputEndEventHandler	eddH = new KjInputForm.InputEndEventHandler(setPasswDialog_Ev);
				setPasswDialFm.UserStr0 = key;
				setPasswDialFm.UserStr1 = waitId;
				setPasswDialFm.addEv_OnInputEnd( eddH );
				setPasswDialFm.Obligatory = 3;
				if(KjFile.Exists(ref help, true))
					setPasswDialFm.HelpPage = help;

				// Auto-close is set only for 5 seconds or more; for example, 30 becomes 30000 ms.
				// Smaller values leave the dialog open until the user ends it.
				if(WAIT_SEC >= 5)
					setPasswDialFm.set_autoClose( WAIT_SEC*1000 );

				// 表示
				setPasswDialFm.ShowDialog(_form);
				setPasswDialFm.Dispose();
			}catch(Exception e){
				eLog( msg + e.ToString() );
				inpWaitSetResult( waitId, KjString.NG_PREFIX + e.ToString() );
			}
		}

		private void setPasswDialog_Ev( object s, InputEndEventArgs ev )
		{
			// Turns the input outcome into the wait result. It gives CCL: when the user cancels,
			// the NG text from SetPassw.setPassw when storing fails, and otherwise OK followed by
			// the chosen ID in Select1.
			string	waitId = "*";
			string	com;
			try{
				waitId = ev.UserStr1;
				if(ev.result == false){		// 成功ならOK:ユーザー名
					inpWaitSetResult( waitId, "CCL:" );
					return;
				}
				// The key, the registry object and both field values go to SetPassw.setPassw. Only
				// a result starting with the NG prefix is treated as failure.
				com = SetPassw.setPassw( ev.UserStr0, Env.Reg, ev.Select1, ev.Select2 );
				if(com.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)){
					inpWaitSetResult( waitId, com );
					return;
				}
				inpWaitSetResult( waitId, KjString.OK_PREFIX + ev.Select1 );
			}catch(Exception e){
				string	msg = "[setPasswDialog_Ev]";
				com = msg + e.ToString();
				eLog(com);
				inpWaitSetResult( waitId, KjString.NG_PREFIX + com );
			}
		}

		private int comm_setClip( KjMacro mother, KjString comm )
		{
			// Removes the command part with useLatter(':'), converts the rest with convToPlaneStr
			// and posts it to dlg_comm_setClip. It does not wait for the clipboard write.
			string	msg = "[comm_setClip][Id=" + mother.ExecId + "]";
			try{
				log(msg + KjString.str_Enter);
				//---- @check@ ------------
				if(read_IdTable(mother.ExecId) == null){
					eLog(msg + " Canceled. ExecId=" + mother.ExecId);
					return 3;
				}
				//-------------------------
				comm.useLatter(':');
				string	outText = mother.convToPlaneStr(comm.String, false);
				DLG_p1	d2 = new DLG_p1(dlg_comm_setClip);
				object[]	parm = new object[1];
				parm[0] = outText;
				// parm is the delegate's argument list of one, so dlg_comm_setClip receives
				// outText itself rather than an array.
				_form.BeginInvoke(d2, parm);
				log(msg + KjString.str_End);
			}catch(Exception e){
				eLog(msg + e.ToString());
			}
			return 0;
		}

		private	void	dlg_comm_setClip(object objx)
		{
			try{
				// The clipboard is written on the form thread. The true argument keeps the data on
				// the clipboard after the application exits, and any failure is dropped silently.
				System.Windows.Forms.Clipboard.SetDataObject(objx, true);
			}
			catch{
			}
		}

		private int comm_getClip( KjMacro mother, KjString comm )
		{
			// Has two paths. With O:waitId, the clipboard is read later on the form thread and
			// delivered as a wait result. Without it, the text is read at once into the O:clip
			// variable.
			string	msg = "[comm_getClip][Id=" + mother.ExecId + "]";
			string	com;
			string	waitId = mother.ExecId + "_" + KjTime.Now.ToString();
			try{
				log(msg + KjString.str_Enter);
				//---- @check@ ------------
				if(read_IdTable(mother.ExecId) == null){
					eLog(msg + " Canceled. ExecId=" + mother.ExecId);
					return 3;
				}
				//-------------------------
				TripleStr	elems = null;
				if((comm != null) && comm.useLatter(':'))
					elems = comm.get_elementValue_bsEsc(true);
				if(elems == null){
					eLog(msg + " ? " + comm.String);
					return 2;
				}

				//==== 返答先変数 ====
				object	waitVarhash = null;
				// 返答先変数 Optionに O:waitId:
				if((com = elems.get2ndString_igC("O:waitId")) != null){
					KjMacro.varType	valVartype = KjMacro.varType.empty;
					waitVarhash = mother.get_varHashkey(com, out valVartype);
					mother.setValue_fromString( waitId, waitVarhash, valVartype );
				}
				// The deferred path returns right after posting, so O:clip and mode are not
				// consulted.
				if(waitVarhash != null){
					object[]	parm = new object[2];
					parm[0] = mother;
					parm[1] = waitId;

					DLG_p1	d2 = new DLG_p1(dlg_comm_getClip);
					object[]	parm2 = new object[1];
					parm2[0] = parm;
					int	ivkIdx = inpWaitSetStart( waitId );
					_form.BeginInvoke(d2, parm2);
					mother.uLog( msg + " End, ivkIdx=" + ivkIdx + ", waitId=" + waitId );
					return 0;
				}
				com = elems.get2ndString_igC("O:clip");
				KjMacro.varType	varTyp;
				object	varHash = mother.get_varHashkey(com, out varTyp);
				// Without an O:clip variable there is nowhere to put the text, so the command ends
				// with 0 and reads nothing.
				if(varHash == null)
					return 0;
				//---
				KjString	cliptxt = null;
				//---- Nodebug ------------
				string	mode = null;
				com = elems.get2ndString_igC("mode");
				if(mother.getStringValue( com, ref mode ) == false)
					mode = null;
				// The clipboard is read only when no mode option parses. Any mode value yields an
				// empty string instead.
				if(mode == null)
					cliptxt = KjFormClassNs.KjFormCls.getClipboard("!DEBUG");
				else
					cliptxt = new KjString("");
				//-------------------------
				if(mother.setValue_fromString( cliptxt.String, varHash, varTyp ) == false)
					return 2;
				return 0;
			}
			catch(Exception e){
				mother.uLogError(msg + e.ToString());
			}
			return 2;
		}

		private	void	dlg_comm_getClip(object objx)		// getClip
		{
			// Reads the clipboard on the form thread and sets Prefix_OK plus its text as the
			// result for the waitId in slot 1. Slot 0, the KjMacro, is not used here.
			string	msg = "[dlg_comm_getClip]";
			string	waitId = "*";
			try{
				log(msg + KjString.str_Enter);
				object[]	co = objx as object[];
				waitId = co[1] as string;

				KjString	cliptxt = KjFormClassNs.KjFormCls.getClipboard("!DEBUG");

				inpWaitSetResult( waitId, Prefix_OK + cliptxt.String );

				log(msg + KjString.str_End);
			}
			catch(Exception e){
				eLog(msg + e.ToString());
				//==== 返答先変数 ====
				inpWaitSetResult( waitId, KjString.NG_PREFIX + e.ToString() );
			}
		}

		//----------------------
		// レジストリーを取得
		private int comm_regGet( KjMacro mother, KjString comm, int opMode )
		{
			// opMode
			//   0:         bool
			//   1:         long
			//   2:         文字列
			//   3:         文字列配列
			string	msg = "[comm_regGet][Id=" + mother.ExecId + "]";
			// Reads one value from a source chosen by flags and writes it to O:value. Array reads
			// write a count to O:Count and the items under the prefix option. opMode selects bool,
			// long, string or string array.
			mother.uLog(msg + " Enter, opMode=" + opMode);
			//---- @check@ ------------
			if(read_IdTable(mother.ExecId) == null){
				eLog(msg + " Canceled. ExecId=" + mother.ExecId);
				return 3;
			}
			//-------------------------
			TripleStr	elems = null;
			if((comm != null) && comm.useLatter(':'))
				elems = comm.get_elementValue_bsEsc(true);
			if(elems == null){
				eLog(msg + " ? " + comm.String);
				return 2;
			}
			// The first flag present wins, checked in the order config, appkey, uaid, uaidptn,
			// appkey.ctrl, NetInfo. With none set, the source is the registry (0).
			int		modeNo = 0;
			if( mother.isFlagged( elems, "config" ) )
				modeNo = 1;
			else
			if( mother.isFlagged( elems, "appkey" ) )
				modeNo = 2;
			else
			if( mother.isFlagged( elems, "uaid" ) )
				modeNo = 3;
			else
			if( mother.isFlagged( elems, "uaidptn" ) )
				modeNo = 4;
			else
			if( mother.isFlagged( elems, "appkey.ctrl" ) )
				modeNo = 5;
			else
			if( mother.isFlagged( elems, "NetInfo" ) )
				modeNo = 6;

			bool	bValue = false;
			long	lValue = 0;
			string	sValue = "";
			object	oValue = sValue;
			string	com;
			// The def option is the fallback, parsed according to opMode; opMode 3 and any other
			// value parse it as a string. It is what gets written when a source finds nothing.
			com = elems.get2ndString_igC("def");
			if(opMode == 0){
				mother.readAsBool(com, ref bValue);
				oValue = bValue;
				mother.uLog(msg + " default is " + bValue);
			}
			else if(opMode == 1){
				mother.getLongValue(com, ref lValue);
				oValue = lValue;
				mother.uLog(msg + " default is " + lValue);
			}
			else if(opMode == 2){
				mother.getStringValue(com, ref sValue);
				oValue = sValue;
				mother.uLog(msg + " default is " + sValue);
			}
			else{
				mother.getStringValue(com, ref sValue);
				oValue = sValue;
				mother.uLog(msg + " default is " + sValue);
			}
			string	key = mother.getStrValue( elems, "key" );
			// An empty key skips every lookup and writes the default straight to O:value.
			if(KjString.isNOZLS(key)){
				mother.setValue_fromObject(elems, "O:value", oValue);
				return 0;
			}
			com = elems.get2ndString_igC("O:value");
			KjMacro.varType	VarTyp;
			object	VarHash = mother.get_varHashkey(com, out VarTyp);
			if(modeNo == 1){
				if(opMode == 0){
					bValue = Config.getValue_asBool_wM( key, bValue );
					mother.uLog(msg + " " + key + " = " + bValue);
					// Bools are written as lowercase text, true or false.
					mother.setValue_fromString(bValue.ToString().ToLower(),VarHash,VarTyp);
				}
				else if(opMode == 1){
					object ob;
					// The long read holds the lock on Config.SyncRoot, and finally releases it
					// even if the read throws. Config has no array branch, so opMode 3 writes
					// nothing.
					System.Threading.Monitor.Enter(ob=Config.SyncRoot);
					try{
						lValue = Config.getValue_asLong( key, lValue );
					}finally{
						System.Threading.Monitor.Exit(ob);
					}
					mother.uLog(msg + " " + key + " = " + lValue);
					mother.setValue_fromLong(lValue,VarHash,VarTyp);
				}
				else if(opMode == 2){
					sValue = Config.getValue_wM( key, sValue );
					mother.uLog(msg + " " + key + " = " + sValue);
					mother.setValue_fromString(sValue,VarHash,VarTyp);
				}
			}
			else if(modeNo == 0){		// レジストリー
				if(opMode == 0){
					Env.Reg.get_asBool( key, ref bValue );
					mother.uLog(msg + " " + key + " = " + bValue);
					mother.setValue_fromString(bValue.ToString().ToLower(),VarHash,VarTyp);
				}
				else if(opMode == 1){
					lValue = Env.Reg.get_asLong( key, lValue );
					mother.uLog(msg + " " + key + " = " + lValue);
					mother.setValue_fromLong(lValue,VarHash,VarTyp);
				}
				else if(opMode == 2){
					sValue = Env.Reg.getString( key, sValue );
					mother.uLog(msg + " " + key + " = " + sValue);
					mother.setValue_fromString(sValue,VarHash,VarTyp);
				}
				else{			// 配列
					// O:Count gets 0 for a null or empty list. Otherwise it gets the item count,
					// and set_strArray stores the items under the prefix option.
					StringUtil	VALS = Env.Reg.getValues(key);
					if(VALS == null ||VALS.Length < 1)
						mother.setValue_fromLong( elems, "O:Count", 0 );
					else{
						mother.setValue_fromLong( elems, "O:Count", VALS.Length );
						mother.set_strArray( elems, "prefix",VALS.asStringArray );
					}
				}
			}
			else if(modeNo == 2){			// Appkey
				if(opMode == 2){
					com = Env.plMngr.AppInf.get_appInfo(key);
					if(KjString.notNOZLS(com))
						sValue = com;
					mother.uLog(msg + " " + key + " = " + sValue);
					mother.setValue_fromString(sValue,VarHash,VarTyp);
				}
				else{			// 配列
					// Any opMode other than 2 takes the array path. The key HostAppRelations.Keys,
					// matched ignoring case, lists host relation keys instead of application keys.
					StringUtil	VALS = new StringUtil((StringUtil)null,0);
					if(key.Equals("HostAppRelations.Keys", StringComparison.OrdinalIgnoreCase) == true)
						Env.plMngr.HstRel.getAllKeys(ref VALS );
					else
						Env.plMngr.AppInf.get_AppKeys( key, ref VALS );
					if(VALS == null ||VALS.Length < 1)
						mother.setValue_fromLong( elems, "O:Count", 0 );
					else{
						mother.setValue_fromLong( elems, "O:Count", VALS.Length );
						mother.set_strArray( elems, "prefix",VALS.asStringArray );
					}
				}
			}
			else if(modeNo == 5){			// appKey:ctrl
				if(opMode == 2){
					// This branch acts only in opMode 2 and only for the exact lowercase keys save
					// and new. Other keys leave O:value unwritten.
					if(key.Equals("save", StringComparison.Ordinal)){
						sValue = Env.plMngr.AppInf.save_appInfo();
						mother.setValue_fromString(sValue,VarHash,VarTyp);
					}
					else if(key.Equals("new", StringComparison.Ordinal)){
						Env.plMngr.AppInf.new_appInfo();
						mother.setValue_fromString(KjString.OK_PREFIX,VarHash,VarTyp);
					}
				}
			}
			else if(modeNo == 3){
				if(opMode == 1){
					// A negative uaid from the lookup counts as not found, so the default long is
					// written.
					int	nValue = Env.plMngr.AppInf.get_Uaid_byAppkey( key );
					if(nValue >= 0)
						lValue = nValue;
					mother.uLog(msg + " " + key + " = " + lValue);
					mother.setValue_fromLong(lValue,VarHash,VarTyp);
				}
				else if(opMode == 2){
					com = Env.plMngr.AppInf.get_AppKey_byUaid( key );
					if(KjString.notNOZLS(com))
						sValue = com;
					mother.uLog(msg + " " + key + " = " + sValue);
					mother.setValue_fromString(sValue,VarHash,VarTyp);
				}		// 1:long 2:普通の文字列
			}else if(modeNo == 4){
				if(opMode == 2){
					com = Env.plMngr.AppInf.get_uaidPattern( key );
					if(KjString.notNOZLS(com))
						sValue = com;
					mother.uLog(msg + " " + key + " = " + sValue);
					mother.setValue_fromString(sValue,VarHash,VarTyp);
				}		// 2:普通の文字列
			}else if(modeNo == 6){
			// The while runs once as a breakable block, and only for opMode 2. Each branch writes
			// one string to O:value and breaks.
			while(opMode == 2){
				string	hostName = KjString.NG_PREFIX;
				try{
					hostName = Dns.GetHostName();
				}
				catch(Exception e){
					hostName += e.ToString();
				}
				// hostName still starts with the NG prefix after a GetHostName exception, and that
				// error text then becomes the result.
				if(hostName.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)){
					mother.setValue_fromString(hostName,VarHash,VarTyp);
					break;
				}
				if(key.Equals("HostName", StringComparison.OrdinalIgnoreCase)){
					mother.setValue_fromString(hostName,VarHash,VarTyp);
					break;
				}
				if(key.Equals("Ipv4", StringComparison.OrdinalIgnoreCase)){
					IPAddress	localOn = TcpUdpStat.get_ipv4Address( hostName );
					if(localOn == null){
						mother.setValue_fromString( KjString.NG_PREFIX + " No IPv4 address for " + hostName, VarHash, VarTyp );
						break;
					}
					string	ip = localOn.ToString();
					mother.setValue_fromString( ip, VarHash, VarTyp );
					break;
				}
				//---
				IPHostEntry	he = null;
				// GetHostEntry failures are swallowed, leaving he null, which is then reported as
				// an NG result.
				try{
					he = Dns.GetHostEntry(hostName);
				}
				catch{
				}
				if(he == null){
					mother.setValue_fromString( KjString.NG_PREFIX + " GetHostEntry(" + hostName + ") returned null", VarHash, VarTyp );
					break;
				}
				if(key.StartsWith("Ip[", StringComparison.OrdinalIgnoreCase)){
					// Everything after Ip[ goes to convToInteger32; for example, Ip[1] passes the
					// text 1]. A negative index becomes 0, and an index at or past the end of
					// AddressList gives an NG message.
					com = key.Substring(3);
					int	num=0;
					KjString.convToInteger32( com, ref num );
					if(num < 0)
						num = 0;
					IPAddress	address = null;
					try{
						if(he.AddressList.Length <= num){
							mother.setValue_fromString( KjString.NG_PREFIX + " localhost.AddressList.Length <= " + num, VarHash, VarTyp );
							break;
						}
						address = he.AddressList[ num ];
					}
					catch(Exception e){
						mother.setValue_fromString( KjString.NG_PREFIX + e.ToString(), VarHash, VarTyp );
						break;
					}
					if(address == null){
						mother.setValue_fromString( KjString.NG_PREFIX + " AddressList[" + num + "] is null", VarHash, VarTyp );
						break;
					}
					string	ip = address.ToString();
					mother.setValue_fromString( ip, VarHash, VarTyp );
					break;
				}
				// Any other NetInfo key writes the def value.
				mother.setValue_fromString(sValue,VarHash,VarTyp);
				break;
			}
			}
			// Source and opMode pairs with no branch also reach here and return 0 without writing
			// O:value; uaidptn with opMode 1 is one example.
			mother.uLog(msg + KjString.str_End);
			return 0;

		}	// comm_regGet()
	}
}
