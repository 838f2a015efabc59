/*
 * Macro commands here open dialogs on the thread of `_form` and hand their outcome back to waiting
 * macro threads through a wait table keyed by a wait id. dlg_inputForm unpacks a positional
 * argument array into a KjInputForm and shows it. When that form ends, inputForm_Ev writes an OK
 * or CCL marker into the wait slot. comm_inputFormWait polls that slot until a result, a timeout
 * or removal of the exec id from the id table; it then stores the result and can load "name:
 * value" lines from a result file into macro variables. comm_imgFontSelect reserves a slot and
 * posts dlg_fontSelectForm, which saves the chosen font and color to files. comm_dataSet_create
 * builds a DataSet from a column file read by get_columnsData and keeps it in _objTable by name.
 */
using System;
using System.IO;
using System.Data;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.Serialization.Formatters.Binary;
using System.Collections;
using KjFormClassNs;
using TorveNix;
using PellaLin;

namespace KjMacroExNs
{
	public partial class KjMacroEx {

		//-----------------------------------------------------------------
		//	InputForm
		//-----------------------------------------------------------------
		private void dlg_inputForm(object objx) {
			// keyName starts as "*" so that, if unpacking fails before objar[0] is read, the catch
			// still reports under the default wait id.
			string funcNm = "[dlg_inputForm]";
			string keyName = "*";
			try{
				// objx is a positional array read at indexes 0-20 and 23-39. The (bool), (long),
				// (int) and (uint) casts unbox, so a boxed value of another numeric type (an int
				// where a long is expected) throws and ends in the catch below.
				object[] objar = objx as object[];
				int ii;
				keyName = objar[0] as string;
				string rfileMode = objar[1] as string;
				// These arrays are indexed 1..3 with a null or zero slot 0, so the index equals
				// the input row number used by the form.
				string[] dft    = {null, objar[2] as string, objar[3] as string, objar[4] as string};
				string imgfile  = objar[5] as string;
				string title    = objar[6] as string;
				string helpfile = objar[7] as string;
				string btn      = objar[8] as string;
				string[] sel = {null, objar[9] as string, objar[10] as string, objar[11] as string};
				string imgfile2  = objar[12] as string;
				string[] opt = {null, objar[13] as string, objar[14] as string, objar[15] as string};
				KjMacro mother = objar[16] as KjMacro;
				string cbox1   = objar[17] as string;
				bool cboxMode  = (bool)objar[18];
				long autoClose = (long)objar[19];
				string rfilePrefix = objar[20] as string;
				//
				bool isModal, isModalTop, isTopMost, isNoModal;
				//
				isModal    = false;	// ShowDialog (呼出し元が Modal 時は、実際は非 Modal 動作……)
				isModalTop = false;	// TopLevel = true
				isTopMost  = false;	// TopMost = true
				isNoModal  = false;	// Show() / ShowDialog() without owner
				//
				int modeHalfSize = (int)objar[23];
				if ((modeHalfSize & 0x00800000) == 0x00800000) {
					isModal = true;
				}
				//
				if ((modeHalfSize & 0x00400000) == 0x00400000) {
					isTopMost = true;
				}
				//
				if ((modeHalfSize & 0x00200000) == 0x00200000) {
					isModalTop = true;
				}
				//
				if ((modeHalfSize & 0x00100000) == 0x00100000) {
					isNoModal = true;
				}
				//
				modeHalfSize &= 0x000fffff;
				// Width is in the high 16 bits and height in the low 16, so 0x01F40190 gives width
				// 500 and height 400.
				uint sizeW_H    = (uint)objar[24];
				uint width  = sizeW_H;
				width >>= 16;
				uint height = sizeW_H & 0x0ffff;
				//
				string[] asciiMode = {null, objar[25] as string, objar[26] as string, objar[27] as string};
				string[] trimChars = {null, objar[28] as string, objar[29] as string, objar[30] as string};
				int[] tIndex = {0, (int)objar[31], (int)objar[32], (int)objar[33]};
				//
				string valStoreKW = objar[34] as string;
				KjMacro.varType valStoreType = (KjMacro.varType)objar[35];
				KjMacro.varKind valStoreKind = (KjMacro.varKind)objar[36];
				//
				string onWritehook_condKeyw = objar[37] as string;
				KjMacro.varType onWritehook_varType = (KjMacro.varType)objar[38];
				KjMacro.varKind onWritehook_varKind = (KjMacro.varKind)objar[39];

				KjInputForm aForm = new KjInputForm(_form.Left-10, _form.Top-10, title, btn, Env);
				// oblew is a bit mask of rows whose default text began with '!', which is stripped
				// (row 1 is bit 0, row 2 bit 1, row 3 bit 2). For example, dft[2]="!abc" becomes
				// "abc" and oblew becomes 2; the mask is later assigned to Obligatory.
				int oblew = 0;
				for(ii=1; ii<=3; ii++) {
					// A row with an empty default is skipped entirely, so its selector, options
					// and filters are ignored.
					if (KjString.notNOZLS(dft[ii]) == true ) {
						if (dft[ii][0] == '!') {
							dft[ii] = dft[ii].Substring(1);
							if (ii == 1) {
								oblew |= 1;
							} else if (ii == 2) {
								oblew |= 2;
							} else if (ii == 3) {
								oblew |= 4;
							}
						}
						//
						StringUtil selArr = null;
						KjInputForm.SelectorType stype = 0;
						// The selector list is split on ";;". A leading "SO☊" is removed and makes
						// the selector Editable; otherwise stype stays 0.
						if (KjString.notNOZLS(sel[ii]) == true ) {
							if (sel[ii].StartsWith("SO☊", StringComparison.Ordinal) == true ) {
								sel[ii] = sel[ii].Substring(3);
								stype = KjInputForm.SelectorType.Editable;
							}
							selArr = new StringUtil(null, 0);
							selArr.split_byString(sel[ii], ";;", true, "");
						}
						aForm.set_selectList(ii, ref selArr, dft[ii], stype, tIndex[ii]);
						// This while is a breakable block: every path ends in a break, so it runs
						// at most once per row.
						while(KjString.notNOZLS(opt[ii]) == true ) {
							// Password mode breaks out before the browse mode and file filters are
							// set.
							if (opt[ii].StartsWith("Passw", StringComparison.OrdinalIgnoreCase) == true ) {
								aForm.passwMode = ii;
								break;
							}
							char c1 = ' ';
							// Only the "@" forms accept the "+empty" suffix. Plain "Dir" sets
							// Exist while "@Dir" sets ExistDir, and plain "FileSelect" sets no
							// check.
							if ( opt[ii].StartsWith("FileSelect", StringComparison.OrdinalIgnoreCase) == true ) {
								c1 = 'f';
							} else if ( opt[ii].StartsWith("@FileSelect", StringComparison.OrdinalIgnoreCase) == true ) {
								c1 = 'f';
								aForm.P_CheckMode[ii] = KjInputForm.CheckFlags.Exist;
								if ( opt[ii].EndsWith("+empty", StringComparison.OrdinalIgnoreCase) == true ) {
									aForm.P_CheckMode[ii] |= KjInputForm.CheckFlags.ExistAllowEmpty;
								}
							} else if ( opt[ii].StartsWith("Dir", StringComparison.OrdinalIgnoreCase) == true ) {
								c1 = 'd';
								aForm.P_CheckMode[ii] = KjInputForm.CheckFlags.Exist;
							} else if ( opt[ii].StartsWith("@Dir", StringComparison.OrdinalIgnoreCase) == true ) {
								c1 = 'd';
								aForm.P_CheckMode[ii] = KjInputForm.CheckFlags.ExistDir;
								if ( opt[ii].EndsWith("+empty", StringComparison.OrdinalIgnoreCase) == true ) {
									aForm.P_CheckMode[ii] |= KjInputForm.CheckFlags.ExistAllowEmpty;
								}
							} else if ( opt[ii].StartsWith("@Filename", StringComparison.OrdinalIgnoreCase) == true ) {
								aForm.P_CheckMode[ii] = KjInputForm.CheckFlags.FileName;
							} else if ( opt[ii].StartsWith("NUM:", StringComparison.OrdinalIgnoreCase) == true ) {
								KjString kst1 = new KjString(opt[ii].Substring(4));
								if ( kst1.Divide(";", null) == true ) {
									kst1.useFormer();
								}
								//
								if ( kst1.Divide("～", null) == true ) {
									int min = int.MinValue;
									KjString.convToInteger32(kst1.DivFormer, ref min);
									int max = int.MaxValue;
									KjString.convToInteger32(kst1.DivLatter, ref max);
									aForm.set_intRange(ii, min, max);
								} else {
									int max = int.MaxValue;
									KjString.convToInteger32(kst1.String, ref max);
									if (max < 0) {
										aForm.set_intRange(ii, max, 0);
									} else {
										aForm.set_intRange(ii, 0, max);
									}
								}
							} else {
								// Any other option uses its lowercased first character as the
								// browse mode. "@Filename" and "NUM:" keep the blank ' ' mode.
								string wk0 = opt[ii].ToLower();
								c1 = wk0[0];
							}
							//
							KjString kst = new KjString(opt[ii]);
							kst.useFormer('☊');
							if ( kst.useLatter(';') == false ) {
								kst.String = null;
							}
							//
							aForm.set_browseMode(ii, c1, kst.String);
							mother.uLog(funcNm + " inp" + ii + ".type=" + opt[ii]);
							//
							while(opt[ii].IndexOf('☊') > 0) {
								string[] optX = opt[ii].Split(new char[]{'☊'});
								if (optX == null || optX.Length < 2) {
									break;
								}
								for(int xx=1; xx<optX.Length; xx++) {
									KjString kst2 = new KjString(optX[xx]);
									if (kst2.Divide(";", null)) {
										aForm.set_fileFilter(ii, kst2.DivFormer, kst2.DivLatter);
									}
								}
								break;
							}
							break;
						}
					}
				}
				//
				if (KjFile.Exists(imgfile, true) == true) {
					aForm.usePictrebox(imgfile, imgfile2);
				}
				//
				aForm.ResultFileMode = rfileMode;
				if (KjString.notNOZLS(rfilePrefix) == true) {
					aForm.ResultFileMode_prefix = rfilePrefix;
				}
				//
				for(ii=1; ii<=3; ii++) {
					aForm.P_AsciiMode[ii]  = asciiMode[ii];
				}
				//
				if (KjFile.Exists(ref helpfile, true) == true ) {
					aForm.HelpPage = helpfile;
				}
				//
				aForm.UserStr0 = keyName;
				aForm.UserStr1 = btn;
				KjInputForm.InputEndEventHandler aEV = new KjInputForm.InputEndEventHandler(inputForm_Ev);
				aForm.addEv_OnInputEnd(aEV);
				//
				for(ii=1; ii<=3; ii++) {
					aForm.P_TrimChars[ii] = trimChars[ii];
				}
				aForm.Obligatory = oblew;
				/* register value monitoring condition word */
				while(KjString.notNOZLS(valStoreKW) == true ) {
					if (valStoreKind != KjMacro.varKind.ARRAY) {
						break;
					}
					for(ii=1; ii<=3; ii++) {
						for(int kk=0; kk < int.MaxValue; kk++) {
							string key = valStoreKW + "." + ii + "." + kk;
							string wk0 = mother.getStoredValue_asString(valStoreType, key);
							if (KjString.isNOZLS(wk0) == true ) {
								break;
							}
							mother.uLog(funcNm + " ac_key=" + key + ", onChange=" + wk0);
							StringUtil xxArr = new StringUtil(null, 0);
							xxArr.split_byString(wk0, ";;");
							int ttIx = xxArr.getAsInteger(2, -1);
							if (ttIx >= 0 && ttIx <= 3) {
								mother.uLog(funcNm + " idx=" + ii + ", mode=" + xxArr[0] + ", keyw=" + xxArr[1] + ", tg=" + ttIx + ", action=" + xxArr[3]);
								aForm.add_onChageAction(ii, xxArr[0], xxArr[1], ttIx, xxArr[3]);
							}
						}
					}
					break;
				}
				/* register input-check OK condition */
				while(KjString.notNOZLS(onWritehook_condKeyw) == true ) {
					if (onWritehook_varKind != KjMacro.varKind.ARRAY) {
						break;
					}
					for(ii=1; ii<=3; ii++) {
						StringUtil okActArr = new StringUtil(null, 0);
						for(int kk=0; kk < int.MaxValue; kk++) {
							string key = onWritehook_condKeyw + "." + ii + "." + kk;
							string wk0 = mother.getStoredValue_asString(onWritehook_varType, key);
							if (KjString.isNOZLS(wk0) == true ) {
								break;
							}
							mother.uLog(funcNm + " ac_key=" + key + ", act=" + wk0);
							okActArr.add(wk0);
						}
						if (okActArr.Length > 0) {
							aForm.P_OkChecker[ii] = okActArr;
						}
					}
					break;
				}
				//
				if (KjString.notNOZLS(cbox1) == true ) {
					// autoClose is narrowed from long to int for the check box.
					aForm.set_checkBox1(cbox1, cboxMode, (int)autoClose, (KjInputForm.DLG_checkBoxChanged)null);
				}
				// Counts below 3, including 0, leave auto-close off; the seconds are converted to
				// milliseconds.
				if (modeHalfSize >= 3) {
					aForm.set_autoClose(modeHalfSize * 1000);
				}
				//
				aForm.FormWidth = (int)width;
				aForm.FormHeight = (int)height;
				//
				if (isModalTop == true) {
					aForm.TopLevel = true;
				}
				if (isTopMost == true) {
					aForm.TopMost = true;
				}
				//
				if (isModal == true) {
					// Modal display blocks here and the form is disposed once it closes; isNoModal
					// drops the `_form` owner. Non-modal Show returns at once and leaves disposal
					// to the form.
					if (isNoModal == true) {
						aForm.ShowDialog();
					} else {
						aForm.ShowDialog(_form);
					}
					aForm.Dispose();
				} else {
					if (isNoModal == true) {
						aForm.Show();
					} else {
						aForm.Show(_form);
					}
				}
			} catch(Exception e) {
				// Any failure puts an NG-prefixed error text into the wait slot, so a waiter stops
				// polling instead of running into its timeout.
				inpWaitSetResult(keyName, KjString.NG_PREFIX +e.ToString());
			}
		}
		
		/// <summary>
		/// A false form result is reported as "CCL:". Otherwise, an NG: or CCL: text already in the
		/// slot takes precedence over the form's OK: the slot is cleared and a popup shows that
		/// text. Exceptions are discarded.
		/// </summary>
		private void inputForm_Ev(object s, InputEndEventArgs ev) {
			try{
				if (ev.result == false) {
					inpWaitSetResult(ev.UserStr0, "CCL:");
				} else {
					string keyName = ev.UserStr0;
					int waitIdx = inpWaitIndex(keyName);
					string aResult = inpWaitResult(waitIdx);
					if ( aResult.StartsWith("NG:") == true || aResult.StartsWith("CCL:") ) {
						inpWaitSetResult(keyName, null);
						PopupMessage aForm = new PopupMessage(_form.Left+10, _form.Top+10
							, "CANCELED: マクロの処理は中断されました。\r\n"+aResult, 20, Env);
						aForm.TopLevel = true;
						aForm.Show(_form);
					} else {
						inpWaitSetResult(ev.UserStr0, Prefix_OK);
					}
				}
			} catch {
			}
		}

		/// <summary>
		/// Returns 2 for an unparsable command or unknown wait id and 3 when the exec id is already
		/// gone. It returns 0 otherwise, including after a timeout or an exception.
		/// </summary>
		private int comm_inputFormWait(KjMacro mother, KjString comm) {
			string funcNm = "[comm_inputFormWait][Id=" + mother.ExecId + "]";
			string wk0, keyName = "*";
			try{
				mother.uLog(funcNm + KjString.str_Enter);
				TripleStr aTs = null;
				if (comm != null && comm.useLatter(':')) {
					aTs = comm.get_elementValue_bsEsc(true);
				}
				if (aTs == null) {
					mother.uLogError(funcNm + " ? " + comm.String);
					return 2;
				}
				wk0 = null;
				mother.getStringValue(aTs.get2ndString_igC("waitId"), ref wk0);
				if (KjString.notNOZLS(wk0) == true ) {
					keyName = wk0;
				}
				// The slot must already exist; NullIndex means nothing registered this wait id.
				int waitIdx = inpWaitIndex(keyName);
				if (waitIdx == _inpWaitId.NullIndex) {
					mother.uLogError(funcNm + " ? waitId=" + keyName);
					return 2;
				}
				//
				replace_IdTable(mother.ExecId, _mac.MacroFilenameShort +": Ex:InputForm.Wait", "waitId="+keyName);
				if (read_IdTable(mother.ExecId) == null) {
					mother.uLogError(funcNm + " Canceled. ExecId=" + mother.ExecId);
					inpWaitSetResult(keyName, null);
					return 3;
				}
				//
				KjMacro.varType vt = KjMacro.varType.STRING;
				string outfile = null;
				//
				wk0 = aTs.get2ndString_igC("outfile");
				if (wk0 == null) {
					wk0 = aTs.get2ndString_igC("strl.outfile");
					if (wk0 != null) {
						vt = KjMacro.varType.STRINGL;
					} else {
						wk0 = aTs.get2ndString_igC("str.outfile");
					}
				}
				mother.getStringValue(wk0, ref outfile);
				//
				long waitSec = 600;
				wk0 = aTs.get2ndString_igC("waitSec");
				mother.getLongValue(wk0, ref waitSec);
				//
				object openos = null;
				KjMacro.varType syuturyoku = KjMacro.varType.DONT_KNOW_INIT;
				if ((wk0 = aTs.get2ndString_igC("O:result")) != null) {
					openos = mother.get_varHashkey(wk0, out syuturyoku);
				}
				//
				long tick1 = KjTime.Now;
				string result = "";
				// The loop polls every 200 ms, so the default 600 s wait is about 3000 polls. It
				// stops on removal from the id table (result stays ""), on timeout ("NG:TIMEOUT:")
				// or on a slot text starting with the OK prefix, NG:, CCL:, YES: or NO:.
				while(read_IdTable(mother.ExecId) != null) {
					Thread.Sleep(200);
					if (KjTime.getDiff_tik2sec(tick1) >= waitSec) {
						mother.uLog(funcNm + " timeout, wsec=" + waitSec);
						inpWaitSetResult(keyName, null);
						result = "NG:TIMEOUT:";
						break;
					}
					wk0 = inpWaitResult(waitIdx);
					if ( wk0.StartsWith(Prefix_OK)) {
						result = wk0;
						break;
					}
					if ( wk0.StartsWith("NG:")) {
						result = wk0;
						break;
					}
					if ( wk0.StartsWith("CCL:")) {
						result = wk0;
						break;
					}
					if ( wk0.StartsWith("YES:")) {
						result = wk0;
						break;
					}
					if ( wk0.StartsWith("NO:")) {
						result = wk0;
						break;
					}
				}
				// The slot is cleared on every exit, and the result, even "", is written to the
				// O:result variable.
				inpWaitSetResult(keyName, null);
				mother.setValue_fromString(result, openos, syuturyoku);
				string line;
				// Breakable block that runs only for an OK result with an outfile named. Existence
				// is checked again after 200 ms, so a file that appears shortly afterwards is
				// still read.
				while(result.StartsWith(Prefix_OK)) {
					if (KjString.isNOZLS(outfile) == true) {
						break;
					}
					if (KjFile.Exists(outfile, true) == false) {
						Thread.Sleep(200);
					}
					if (KjFile.Exists(outfile, true) == false) {
						mother.uLogError(funcNm + " FileNotFound, " + outfile);
						break;
					}
					//
					KjLog aLog = new KjLog(outfile, false);
					StringUtil stu = aLog.readFile_flags(KjLog.rMode.EnvVAR_OFF, 0);
					if (stu == null) {
						mother.uLogError(funcNm + " FileReadError, " + outfile);
						break;
					}
					// Each line is divided at ':'. The trimmed left part names the variable and
					// the trimmed right part is its value, so "user: abc" sets user to "abc".
					// Lines with an empty name or no ':' are skipped.
					while((line = stu.getTop(true)) != null) {
						KjString kst1 = new KjString(line);
						while(kst1.Divide(":", null)) {
							line = kst1.DivFormer;
							if (line == null) {
								break;
							}
							line = line.Trim(KjString.SpChars);
							if (KjString.isNOZLS(line)) {
								break;
							}
							kst1.useLatter();
							kst1.Trim("", KjString.SpChars);
							mother.setValue_fromString(kst1.String, line, vt);
							break;
						}
					}
					break;
				}
				mother.uLog(funcNm + KjString.str_End);
			} catch(Exception e) {
				wk0 = funcNm + e.ToString();
				mother.uLogError(wk0);
				// The slot is cleared on error as well, so a stale result is not left for the same
				// wait id.
				inpWaitSetResult(keyName, null);
			}
			return 0;
		}

		//-----------------------------------------------------------------
		//	FontSelect
		//-----------------------------------------------------------------
		private int comm_imgFontSelect(KjMacro mother, KjString comm) {
			// The command does not wait itself: it reserves a slot, posts the dialog to the thread
			// of `_form` and returns 0. A later wait command with the same waitId picks up the
			// result.
			string funcNm = "[comm_imgFontSelect][Id=" + mother.ExecId + "]";
			string wk0;
			string keyName = "*";
			try{
				log(funcNm + KjString.str_Enter);
				TripleStr aTs = null;
				if (comm != null && comm.useLatter(':')) {
					aTs = comm.get_elementValue_bsEsc(true);
				}
				if (aTs == null) {
					eLog(funcNm + " ? " + comm.String);
					return 2;
				}
				wk0 = null;
				mother.getStringValue(aTs.get2ndString_igC("waitId"), ref wk0);
				if (KjString.notNOZLS(wk0) == true) {
					keyName = wk0;
				}
				//
				if (read_IdTable(mother.ExecId) == null) {
					wk0 = " Canceled. ExecId=" + mother.ExecId;
					eLog(funcNm + wk0);
					// Cancellation writes "CCL:" with the reason into the slot and returns 3.
					inpWaitSetResult(keyName, "CCL:" + wk0);
					return 3;
				}
				//
				string fontfile = null;
				wk0 = aTs.get2ndString_igC("fontfile");
				// A missing fontfile is only logged; the dialog is still posted.
				if (mother.getStringValue(wk0, ref fontfile) == false ) {
					eLog(funcNm + " outfile ? " + comm.String);
				}
				string def = null;
				wk0 = aTs.get2ndString_igC("def");
				mother.getStringValue(wk0, ref def);
				string[] parm = new string[3] {	keyName
												, fontfile
												, def
												};
				//
				DLG_p1 dlg = new DLG_p1(dlg_fontSelectForm);
				// Wrapping parm in a one-element object[] makes BeginInvoke pass the string[] as a
				// single argument instead of spreading its three strings as separate arguments.
				object[] objx = new object[1]{parm};
				//
				int ivkIdx = inpWaitSetStart(keyName);
				_form.BeginInvoke(dlg, objx);
				log(funcNm + " ivkIdx=" + ivkIdx + " waitId=" + keyName);
				log(funcNm + KjString.str_End);
			} catch(Exception e) {
				wk0 = funcNm + e.ToString();
				eLog(wk0);
				inpWaitSetResult(keyName, KjString.NG_PREFIX + wk0);
			}
			return 0;
		}
		//
		private void dlg_fontSelectForm(object objx) {
			string funcNm = "[dlg_fontSelectForm]";
			string wk0;
			string keyName = "*";
			try{
				string[] objAr = objx as string[];
				keyName = objAr[0];
				string fontfile = objAr[1];
				string def      = objAr[2];
				//
				Font aFont = getFontObject(def, true);
				// The dialog starts from the font built from def. Cancel writes "CCL:"; on OK the
				// font and color are saved next to each other and the slot receives the OK prefix
				// plus the font file path.
				FontDialog aDlg = new FontDialog();
				aDlg.Font        = aFont;
				aDlg.FontMustExist = true;
				aDlg.ShowColor   = true;
				//
				if ( aDlg.ShowDialog() != DialogResult.OK ) {
					/* 戻値 cancel 指定 */
					inpWaitSetResult(keyName, "CCL:");
					return;
				}
				//
				fontfile = KjLog.convert_Keywords(fontfile);
				log(funcNm + " Save " + fontfile + " ...");
				if ( fontfile.EndsWith(".font") == false ) {
					fontfile = fontfile + ".font";
				}
				string colfile = fontfile.Replace(".font", ".color");
				// Both files are deleted before writing; FileMode.Create would also overwrite
				// them.
				KjFile.Delete(fontfile);
				KjFile.Delete(colfile);
				FileStream fs = null;
				BinaryFormatter levy = null;
				//
				try {
					levy = new BinaryFormatter();
					fs = new FileStream(fontfile, FileMode.Create);
					levy.Serialize(fs, aDlg.Font);
				} catch(Exception e) {
					// fs is null when the FileStream constructor itself threw; the surrounding try
					// discards that error.
					try {fs.Close();} catch {}
					wk0 = KjString.NG_PREFIX +  funcNm + e.ToString();
					eLog(wk0);
					inpWaitSetResult(keyName, KjString.NG_PREFIX + wk0);
					return;
				}
				try {fs.Close();} catch {}
				//
				try {
					levy = new BinaryFormatter();
					fs = new FileStream(colfile, FileMode.Create);
					levy.Serialize(fs, aDlg.Color);
				} catch(Exception e) {
					try {fs.Close();} catch {}
					wk0 = KjString.NG_PREFIX + funcNm + e.ToString();
					eLog(wk0);
					inpWaitSetResult(keyName, KjString.NG_PREFIX + wk0);
					return;
				}
				try {fs.Close();} catch {}
				//
				inpWaitSetResult(keyName, Prefix_OK + fontfile);
			} catch(Exception e) {
				wk0 = funcNm + e.ToString();
				eLog(wk0);
				inpWaitSetResult(keyName, KjString.NG_PREFIX + wk0);
			}
		}

		//-----------------------------------------------------------------
		//	dataSet
		//-----------------------------------------------------------------
		private int comm_dataSet_create(KjMacro mother, KjString comm) {
			// Cancellation is checked before parsing and returns 3. A bad column file writes an NG
			// text to O:result and returns 0, an exception returns 2, and success returns 0.
			string funcNm = "[comm_dataSet_create]";
			try {
				// test- kill
				if (read_IdTable(mother.ExecId) == null) {
					eLog(funcNm + " Canceled. ExecId=" + mother.ExecId);
					return 3;
				}
				string wk;
				TripleStr aTs = null;
				if (comm != null && comm.useLatter(':')) {
					aTs = comm.get_elementValue_bsEsc(true);
				}
				if (aTs == null) {
					eLog(funcNm + " ? " + comm.String);
					return 2;
				}
				object openos = null;
				KjMacro.varType syuturyoku = KjMacro.varType.DONT_KNOW_INIT;
				if ((wk = aTs.get2ndString_igC("O:result")) != null) {
					openos = mother.get_varHashkey(wk, out syuturyoku);
				}
				//
				StringUtil clmName;
				Hashtable clmType = get_columnsData(mother, aTs, out clmName);
				if (clmType == null) {
					wk = "NG: ? columns.data= , " + comm.String;
					mother.uLogError(funcNm + wk);
					mother.setValue_fromString(wk, openos, syuturyoku);
					return 0;
				}
				// The first column name read from the file is used as the primary key name.
				string prim = clmName.getTop(false);
				//
				string dtsName = null;
				wk = aTs.get2ndString_igC("dataSetName");
				mother.getStringValue(wk, ref dtsName);
				if (KjString.isNOZLS(dtsName)) {
					dtsName = "DataSet";
				}
				string dttName = null;
				wk = aTs.get2ndString_igC("tableName");
				mother.getStringValue(wk, ref dttName);
				if (KjString.isNOZLS(dttName)) {
					dttName = "Table";
				}
				//
				System.Data.DataSet dts = new System.Data.DataSet(dtsName);
				// dcls holds the single primary-key column. It is filled only if the first name's
				// column is actually added, that is, when its type name resolves.
				DataColumn[] dcls = new DataColumn[1];
				DataTable tbl = dts.Tables.Add(dttName);
				//
				foreach(object wx1 in clmType.Keys) {
					while(wx1 != null) {
						string clmName1 = wx1 as string;
						if (KjString.isNOZLS(clmName1)) {
							break;
						}
						Type dtType = null;
						try {
							dtType = Type.GetType(clmType[clmName1] as string);
						} catch {
						}
						if (dtType == null) {
							break;
						}
						//
						if (clmName1.Equals(prim, StringComparison.OrdinalIgnoreCase)) {
							dcls[0] = tbl.Columns.Add(clmName1, dtType);
							break;
						}
						tbl.Columns.Add(clmName1, dtType);
						break;
					}
				}
				//
				tbl.PrimaryKey = dcls;
				//
				if (_objTable.Contains(dtsName)) {
					_objTable.Remove(dtsName);
				}
				_objTable.Add(dtsName, dts);
				mother.setValue_fromString(Prefix_OK, openos, syuturyoku);
				return 0;
			} catch(Exception e) {
				eLog(funcNm + e.ToString());
			}
			return 2;
		}
		//
		private Hashtable get_columnsData(KjMacro mother, TripleStr tStr, out StringUtil clmName) {
			clmName = new StringUtil(null, 0);
			try {
				string wk = null;
				StringUtil stu = null;
				string path = null;
				wk = tStr.get2ndString_igC("columns.data");
				mother.getStringValue(wk, ref path);
				if (KjFile.Exists(path, true) == false) {
					return null;
				}
				//
				KjLog aLog = new KjLog(path, false);
				stu = aLog.readFile_flags(KjLog.rMode.EnvVAR_OFF, 0);
				if (stu == null || stu.Length < 1) {
					return null;
				}
				//
				Hashtable clmType = new Hashtable();
				while(true) {
					wk = stu.getTop(true);
					if (wk == null) {
						break;
					}
					string[] a = wk.Split(KjString.SpChars, 3, StringSplitOptions.RemoveEmptyEntries);
					if (a != null && a.Length >= 2) {
						clmType[a[1]] = a[0];
						clmName.add(a[1]);
					}
				}
				return clmType;
			} catch {
			}
			return null;
		}
	}
}
