/*
 * Evaluates one macro value expression into a long, a string or a byte array, tags the result with
 * a varKind, and gives error when it cannot. Names starting with Dir., Bin., Env., Const., Login.
 * or Time. go whole to their helper methods. Other text is split at a dot into a target and a
 * member, or at "][" into a value and an index, or else is read whole as a typed reference, a
 * quoted literal, an integer or plain text. Each part is evaluated by calling command_set_var
 * again, so expressions nest to any depth. Quoted text is swapped out before the split searches
 * and is put back into each part, through the esc table, before that part is evaluated.
 */
using System;
using TorveNix;

namespace PellaLin {
	public partial class KjMacro {
		/// <summary>
		/// val_srcを評価し、値の種類を返すとともに、longv, strv, binvのいずれかに値を設定します。
		/// </summary>
		public varKind command_set_var(string val_src, out long longv, out string strv, out byte[] binv) {
			// Stays null unless UserDebug is on. String concatenation treats null as empty, so the
			// error logs below then carry no header.
			string logHeader = null;

			if (UserDebug) {
				logHeader = "[command_set_var][" + val_src + "]";
				uLog(logHeader + KjString.str_Enter);
			}

			// Outputs that a branch does not assign keep these values. Callers should read only
			// the output that matches the returned kind.
			longv = -1;
			strv = null;
			binv = null;
			KjString val = new KjString(val_src);

			string reason;
			// Prefixed names go whole to their helpers before any dot splitting, so a dot inside
			// such a name never reaches the member handling below.
			if (val.StartsWith_igC("Dir.")) {
				return command_set_Dir(val.String, out strv);
			}

			if (val.StartsWith_igC("Bin.")) {
				return command_set_Bin(val.String, out binv);
			}

			if (val.StartsWith_igC("Env.") ||
				val.StartsWith_igC("Const.") ||
				val.StartsWith_igC("Login.")) {
				return command_set_Const(val, ref longv, ref strv);
			}

			if (val.StartsWith_igC("Time.")) {
				return command_set_Time(val, out strv, out longv);
			}

			// Compared ignoring case. An exception while reading _input.Length leaves 0 and still
			// returns LONG rather than error.
			if (val.Equals_igC("input.Length")) {
				longv = 0;
				try {
					longv = _input.Length;
				} catch {
				}
				return varKind.LONG;
			}

			SSSutil esc = null;
			// Quoted text is replaced by markers and recorded in esc, so the dot and "][" searches
			// that follow run over the marked text. esc stays null when the text has no double
			// quote, and each later restore step tests for that before undoing anything.
			if (val.cIndexOf('"') >= 0) {
				val.embracingReplacer('"', '"', true, ref esc, "|EMB|");
				if (_userDebug) {
					uLog(logHeader + " replaced, val=" + val.String);
				}
			}

			// The search takes '[' and ']' as extra arguments. A result of 0 or below means a
			// leading dot or no dot, and skips to the bracket and literal handling after this
			// block. For "name.length", pdot is 4, partA is "name" and partB is "length".
			int pdot = val.cIndexOf('.', 0, -1, '[', ']');
			if (pdot > 0) {
				//val_srcが key.body[0] ⇒ パーツは２つ
				KjString partA = new KjString(val.substring(0, pdot, false));
				if (esc != null) {
					partA.embracingReplacer_reverse(esc, KjString.ReverseOption.simpleEscape);
					if (_userDebug) {
						uLog(logHeader + " partA=" + partA.String + " (simpleEscaping済)");
					}
				}

				long longv2; string strv2; byte[] binv2;
				// The target is evaluated before partB is parsed, so every member below works from
				// judge2 with longv2, strv2 or binv2. A failed target still reaches the member
				// code as varKind.error, where most branches reject it.
				varKind judge2 = command_set_var(partA.String, out longv2, out strv2, out binv2);

				if (_userDebug) {
					log(logHeader +
						" command_set_var() returned judge2=" + judge2 +
						", longv2=" + longv2 + " strv2=" + strv2);
				}

				// Takes the text after the dot at pdot. Any further dots stay inside partB.
				KjString partB = new KjString(val.substring(pdot + 1));

				// A member with "(" is a call. The text before the "(" is lowercased and picks the
				// keyword. The text after it is cut at ")" when one is found and is then evaluated
				// as the single argument. For toString("X4"), the keyword is "tostring" and the
				// argument text is the quoted X4.
				if (partB.Divide("(", "")) {
					//partQ = "toString(0x4000, \"-\")"
					//partK.DivFormer="toString"
					//partK.DivLatter="0x4000, \"-\")"
					string keyword = partB.DivFormer.ToLower();
					// The keyword is appended to the log header so that later messages name the
					// member that failed.
					logHeader = logHeader + "[" + keyword + "]";

					partB.useLatter();
					if (partB.Divide(")", ""))
						partB.useFormer();

					if (esc != null) {
						partB.embracingReplacer_reverse(esc, KjString.ReverseOption.simpleEscape);
						if (_userDebug) {
							uLog(logHeader + " partB=" + partB.String + " (simpleEscaping済)");
						}
					}

					long longv3; string strv3; byte[] binv3;
					// The argument goes through the full evaluator, so it may be a literal, a
					// typed reference or another dotted expression. judge3 and its outputs feed
					// the keyword branches.
					varKind judge3 = command_set_var(partB.String,
						out longv3, out strv3, out binv3);

					if (_userDebug) {
						log(logHeader + " command_set_var() returned judge3=" + judge3 +
							", longv3=" + longv3 + " strv3=" + strv3);
					}
					// Keywords are compared after lowercasing, so toBinary and TOBINARY reach the
					// same branch. The argument must be a string that names a byte order or a code
					// page.
					if (keyword.Equals("tobinary")) {
						//varKind.STR==longv3であることが条件。
						if (judge3 != varKind.STR) {
							uLogError(logHeader + " Not string, judge3=" + judge3);
							return varKind.error;
						}

						// A number becomes 8 bytes. An argument starting with "little" (ignoring
						// case) uses BitConverter.GetBytes in the machine's byte order, and one
						// starting with "big" uses convLongToBigEndianArray. Any other text gives
						// error.
						if (judge2 == varKind.LONG) {
							//特別に変換。ビッグ／リトル・エンディアンです。
							try {
								if (strv3.StartsWith("little", true, null)) {
									binv = BitConverter.GetBytes(longv2);
									if (binv == null) {
										return varKind.error;
									}
									return varKind.BIN;
								} else if (strv3.StartsWith("big", true, null)) {
									binv = KjByte.convLongToBigEndianArray(longv2);
									if (binv == null) {
										return varKind.error;
									}
									return varKind.BIN;
								}
							} catch {
							}
							return varKind.error;
						}

						//varKind.STR==judge2であることが条件。
						if (judge2 == varKind.STR) {
							if (_userDebug) {
								uLog(logHeader + " string==(" + strv3 + ")==>bin strv2=" + strv2);
							}
							// The argument is passed by ref as the code page name for the
							// conversion. A null result is an error.
							binv = ByteConv.Uni2Other(strv2, ref strv3);
							if (binv == null) {
								return varKind.error;
							}
							return varKind.BIN;
						} else if (judge2 == varKind.BIN) {
							// A byte target is returned unchanged. The argument is checked to be a
							// string but is not used.
							binv = binv2;
							if (binv == null) {
								return varKind.error;
							}
							return varKind.BIN;
						}
						return varKind.error;
					} else if (keyword.Equals("tostring",
						StringComparison.Ordinal)) {
						// toString with an argument requires a string argument. For string targets
						// the argument selects a conversion, for numbers it is the format, and for
						// bytes it is the code page.
						if (judge3 != varKind.STR) {
							uLogError(logHeader + " ? judge3=" + judge3 + ", partB=" + partB.String);
							return varKind.error;
						}

						if (judge2 == varKind.STR) {
							//partBで引数が指定されたときだけ
							//「toString("base16")」
							if (strv3.Equals("base16",
								StringComparison.OrdinalIgnoreCase)) {
								// Example: if convToLong reads strv2 as 255, the result is "0xFF".
								// Text it cannot read takes the default 0, giving "0x0".
								long l64a = KjString.convToLong(strv2, 0);
								strv = "0x" + l64a.ToString("X");
								return varKind.STR;
							} else if (strv3.Equals("base10",
								StringComparison.OrdinalIgnoreCase)) {
								// Uses the same parse as base16, with default 0, but prints the
								// value in decimal.
								long l64a = KjString.convToLong(strv2, 0);
								strv = l64a.ToString();
								return varKind.STR;
							} else if (strv3.StartsWith("base64;",
								StringComparison.OrdinalIgnoreCase)) {
								// The argument form is base64;codepage;mode or base64;mode. For
								// "base64;UTF8;encode", cp64 is "UTF8" and enc64 is "encode". For
								// "base64;decode", cp64 stays empty and later becomes "UTF-8".
								KjString buk64 = new KjString(strv3);
								//partQはこの時点で「base64;」を含む
								buk64.useLatter(';');
								//partK.String="UTF8;encode" or "encode"
								string cp64 = ""; string enc64 = "";
								// With two fields, the text before the second ';' is taken as the
								// code page and the text after it as the mode.
								if (buk64.Divide(";", "")) {
									//partK.DivFormer="UTF8"
									//partK.DivLatter="encode"
									cp64 = buk64.DivFormer;
									enc64 = buk64.DivLatter.ToLower(
										System.Globalization.CultureInfo.InvariantCulture);
								} else {
									enc64 = buk64.String.ToLower(
										System.Globalization.CultureInfo.InvariantCulture);
								}

								// Defaults fill any missing field, which also guarantees that
								// enc64 has a first character for the test below.
								if (KjString.isNOZLS(cp64)) cp64 = "UTF-8";
								if (KjString.isNOZLS(enc64)) enc64 = "encode";

								// Only the first letter is checked. A mode starting with 'e'
								// encodes strv2 to Base64, and any other mode decodes it. A null
								// result becomes an empty string.
								if (enc64[0] == 'e') {
									strv = EncDec.convToBase64str_fromStr(strv2, cp64);
								} else {
									strv = EncDec.base64_decodeAs(strv2, cp64);
								}
								if (strv == null) strv = "";
								return varKind.STR;
							} else if (strv3.StartsWith("rev",
								StringComparison.OrdinalIgnoreCase)) {
								//文字を反転
								char[] chars = null;
								// Reverses the UTF-16 chars by reversing the char array and
								// rebuilding the string. An empty target returns an empty string.
								try {
									chars = strv2.ToCharArray();
								} catch { }
								if (chars == null || chars.Length < 1) {
									strv = "";
									return varKind.STR;
								}
								try {
									Array.Reverse(chars);
								} catch { }
								System.Text.StringBuilder reversed
									= new System.Text.StringBuilder();
								for (int x = 0; x < chars.Length; x++) {
									reversed.Append(chars[x]);
								}
								strv = reversed.ToString();
								return varKind.STR;
							} else if (strv3.StartsWith("sE", StringComparison.Ordinal)) {
								strv = EncDec.simpleEncrypt(strv2);
								return varKind.STR;
							} else if (strv3.StartsWith("sD", StringComparison.Ordinal)) {
								strv = EncDec.simpleDecrypt(strv2);
								return varKind.STR;
							}
						}

						//単に置換する場合は、partBが「"toString"」
						if (judge2 == varKind.STR) {
							// Reached when the argument matched no conversion. A string target is
							// copied unchanged whatever the argument says.
							strv = strv2;
							return varKind.STR;
						} else if (judge2 == varKind.LONG) {
							try {
								// The argument is a .NET numeric format string: 255 with "X4"
								// gives "00FF". An invalid format throws and is caught, and an
								// empty result is treated as error.
								strv = longv2.ToString(strv3);
							} catch { }
							if (KjString.isNOZLS(strv)) {
								return varKind.error;
							}
							return varKind.STR;
						} else if (judge2 == varKind.BIN) {
							// Zero bytes are changed to spaces inside binv2 itself, and the bytes
							// are then decoded with the argument as the code page. So {0x41, 0x00}
							// becomes "A " in an ASCII-compatible code page.
							if (binv2 != null) {
								//NULLはスペースにする
								for (int x = 0; x < binv2.Length; x++) {
									if (binv2[x] == 0) binv2[x] = 32;
								}
							}
							strv = ByteConv.other2Uni(strv3, binv2);
							if (strv == null) strv = "";
							return varKind.STR;
						}
						return varKind.error;
					} else if (keyword.Equals("indexof")
						|| keyword.Equals("indexof_igc")) {
						// The _igc suffix switches the search to its case-insensitive form.
						bool igC = false;
						if (keyword.EndsWith("_igc")) igC = true;

						// For a string target, the key is turned into text. A number becomes its
						// decimal digits, so 42 searches for "42", and bytes are decoded as UTF-8.
						// An empty key is an error. The result is the index that partA's search
						// reports.
						if (judge2 == varKind.STR) {
							//ターゲットは先頭文字列。
							if (judge3 == varKind.LONG) {
								strv3 = longv3.ToString();
								judge3 = varKind.STR;
							}

							if (judge3 == varKind.BIN) {
								strv3 = ByteConv.other2Uni("UTF-8", binv3);
								judge3 = varKind.STR;
							}

							if (judge3 == varKind.STR) {
								partA.String = strv2;
								if (KjString.isNOZLS(strv3)) {
									uLogError(logHeader + " the key for .indexOf() is NOZLS");
									return varKind.error;
								}

								if (!igC) {
									longv = partA.indexOf(strv3);
								} else {
									longv = partA.indexOf_igC(0, strv3);
								}
								return varKind.LONG;
							}
							uLogError(logHeader + " judge2=" + judge2 + " judge3=" + judge3);
							return varKind.error;
						} else if (judge2 == varKind.BIN) {
							// For a byte target, an empty array is an error. A numeric key becomes
							// its 8 BitConverter bytes. A string key is searched inside the bytes
							// by KjByte. An empty byte key is an error.
							if (binv2 == null || binv2.Length < 1) {
								return varKind.error;
							}
							if (judge3 == varKind.LONG) {
								try {
									binv3 = BitConverter.GetBytes(longv3);
								} catch {
								}
								judge3 = varKind.BIN;
							}


							if (judge3 == varKind.STR) {
								//partA2 -> binv2
								if (KjString.isNOZLS(strv3)) {
									//NOZLDなのでエラー
									return varKind.error;
								}
								//strv3を、ターゲットから探します。
								KjByte partA2 = new KjByte(binv2, binv2.Length);

								if (!igC) {
									longv = (int)partA2.indexOf(strv3);
								} else {
									longv = (int)partA2.indexOf_igC(strv3);
								}
								return varKind.LONG;
							} else if (judge3 == varKind.BIN) {
								if (binv3 == null || binv3.Length < 1) {
									//NOZLSなのでエラー
									return varKind.error;
								}
								//binv3を、ターゲットから探します。

								KjByte srcData = new KjByte(binv2, binv2.Length);
								longv = (int)srcData.indexOf(binv3, 0);
								return varKind.LONG;
							}

							uLogError(logHeader + " judge2=" + judge2 + " judge3=" + judge3);
							return varKind.error;
						}


						// A numeric target, or a target that failed to evaluate, has no search
						// defined here.
						uLogError(logHeader + " judge2=" + judge2 + " judge3=" + judge3);
						return varKind.error;
					} else if (keyword.Equals("lastindexof")
						|| keyword.Equals("lastindexof_igc")) {
						bool igC = false;
						if (keyword.EndsWith("_igc")) igC = true;

						// Mirrors indexOf. The string search runs through lastIndexOf with -1, 0
						// and false as its extra arguments, and the byte search runs through
						// KjByte.lastIndexOf.
						if (judge2 == varKind.STR) {
							//partA="zuumo"
							//partB="lastIndexOf("oo")"
							//ターゲットはstrv2
							if (judge3 == varKind.LONG) {
								strv3 = longv3.ToString();
								judge3 = varKind.STR;
							}

							if (judge3 == varKind.BIN) {
								strv3 = ByteConv.other2Uni("UTF-8",
									binv3);
								judge3 = varKind.STR;
							}

							if (judge3 == varKind.STR) {
								partA.String = strv2;
								if (KjString.isNOZLS(strv3)) {
									return varKind.error;
								}
								//strv3を、strv2から探します。
								if (!igC) {
									longv = partA.lastIndexOf(-1, 0,
										strv3, false);
								} else {
									longv = partA.lastIndexOf_igC(-1, 0,
										strv3, false);
								}
								return varKind.LONG;
							}
							uLogError(logHeader + " judge2=" + judge2 + " judge3=" + judge3);
							return varKind.error;
						} else if (judge2 == varKind.BIN) {
							if (binv2 == null || binv2.Length < 1) {
								return varKind.error;
							}
							if (judge3 == varKind.LONG) {
								try {
									binv3 = BitConverter.GetBytes(longv3);
								} catch {
								}
								judge3 = varKind.BIN;
							}

							if (judge3 == varKind.STR) {
								//partA2 -> binv2
								if (KjString.isNOZLS(strv3)) {
									//NOZLD
									return varKind.error;
								}
								//strv3を、ターゲットから探します。

								KjByte partA3 = new KjByte(binv2, binv2.Length);
								if (!igC) {
									longv = partA3.lastIndexOf(strv3, -1);
								} else {
									longv = partA3.lastIndexOf_igC(strv3, -1);
								}
								return varKind.LONG;
							} else if (judge3 == varKind.BIN) {
								if (binv3 == null || binv3.Length < 1) {
									//NOZLS
									return varKind.error;
								}
								//binv3を、ターゲットから探します。
								KjByte srcData = new KjByte(binv2, binv2.Length);
								longv = (int)srcData.lastIndexOf(binv3, 0);
								return varKind.LONG;
							}

							uLogError(logHeader + " judge2=" + judge2 + " judge3=" + judge3);
							return varKind.error;
						}
						uLogError(logHeader + " judge2=" + judge2 + " judge3=" + judge3);
						return varKind.error;
					} else if (keyword.Equals("indexofusing0")
						|| keyword.Equals("indexofusing0_igc")) {
						// Works like indexOf, except that every search starts at the offset
						// getLong_int(0L) returns, so the result depends on that stored value at
						// the time of the call.
						bool igC = false;
						if (keyword.EndsWith("_igc", StringComparison.OrdinalIgnoreCase))
							igC = true;

						if (judge2 == varKind.STR) {
							//partA="zuumo"
							//partB="indexOfUsing0("oo")"
							//partB="indexOfUsing0_igc("OO")"
							//ターゲットはstrv2
							if (judge3 != varKind.STR) {
								// A non-string key is converted as in indexOf. A null UTF-8 decode
								// becomes empty, so the empty-key check below rejects it.
								if (judge3 == varKind.LONG) {
									strv3 = longv3.ToString();
								} else if (judge3 == varKind.BIN) {
									strv3 = ByteConv.other2Uni("UTF-8", binv3);
									if (strv3 == null) strv3 = "";
								} else {
									uLogError(logHeader + " judge2=" + judge2 + " judge3=" + judge3);
									return varKind.error;
								}
							}

							//strv3を、strv2から探します。
							partA.String = strv2;
							if (KjString.isNOZLS(strv3)) {
								return varKind.error;
							}

							if (igC) {
								longv = partA.indexOf_igC(
									(int)getLong_int(0L),
									strv3);
							} else {
								longv = partA.indexOf(strv3,
									(int)getLong_int(0L));
							}
							if (_userDebug) {
								uLog(logHeader + " \"" + strv3 + "\" found, longv="
									+ longv);
							}
							return varKind.LONG;
						} else if (judge2 == varKind.BIN) {
							// Byte-case failures come back as negative LONG results rather than
							// varKind.error: -2 for an empty target and -3 for an empty key.
							if (binv2 == null || binv2.Length < 1) {
								longv = -2;
								return varKind.LONG;
							}

							if (judge3 == varKind.STR) {
								//partA2 -> binv2
								//strv3を、ターゲットから探します。
								KjByte partA2 = new KjByte(binv2, binv2.Length);

								if (igC) {
									longv = partA2.indexOf_igC(strv3,
										(int)getLong_int(0L));
								} else {
									longv = partA2.indexOf(strv3,
										(int)getLong_int(0L));
								}
								return varKind.LONG;
							} else if (judge3 == varKind.LONG) {
								//longv3(Int64)をbinv3(byte[])に変換
								try {
									binv3 = BitConverter.GetBytes(longv3);
								} catch {
								}
								judge3 = varKind.BIN;
							}

							if (judge3 == varKind.BIN) {
								if (binv3 == null || binv3.Length < 1) {
									longv = -3;
									return varKind.LONG;
								}
								//binv3を、ターゲットから探します。
								KjByte partA2_4 = new KjByte(binv2, binv2.Length);
								longv = (int)partA2_4.indexOf(binv3,
									(int)getLong_int(0L));
								return varKind.LONG;
							}
							uLogError(logHeader + " judge2=" + judge2 + " judge3=" + judge3);
							return varKind.error;
						}
						uLogError(logHeader + " judge2=" + judge2 + " judge3=" + judge3);
						return varKind.error;
					} else if (keyword.Equals("indexoutofanyusing0")) {
						// Both sides must be strings. The argument goes to indexOutofAny, with the
						// start offset taken from getLong_int(0L).
						if (judge2 != varKind.STR || judge3 != varKind.STR) {
							//partA="zuumo"
							//partB="indexOutofAnyUsing0("oo")"
							//ターゲットはstrv2
							uLogError(logHeader + " judge2=" + judge2 + " judge3=" + judge3);
							return varKind.error;
						}

						//strv3を、strv2から探します。
						partA.String = strv2;
						if (KjString.isNOZLS(strv3)) {
							return varKind.error;
						}

						longv = partA.indexOutofAny(strv3,
							(int)getLong_int(0L));
						if (_userDebug) {
							uLog(logHeader +
								" found, collections=\"" +
								strv3 + "\", longv=" + longv);
						}
						return varKind.LONG;
					} else if (keyword.Equals("indexofanyusing0")) {
						// Both sides must be strings. The argument goes to indexOfAny, with the
						// start offset taken from getLong_int(0L).
						if (judge2 != varKind.STR || judge3 != varKind.STR) {
							//partA="zuumo"
							//partB="indexOfAnyUsing0("oo")"
							//ターゲットはstrv2
							uLogError(logHeader + " judge2=" + judge2 + " judge3=" + judge3);
							return varKind.error;
						}

						//strv3を、strv2から探します。
						partA.String = strv2;
						if (KjString.isNOZLS(strv3)) {
							return varKind.error;
						}

						longv = partA.indexOfAny(strv3, (int)getLong_int(0L));
						return varKind.LONG;
					} else if (keyword.Equals("lastindexofusing0")
						|| keyword.Equals("lastindexofusing0_igc")) {
						bool igC = false;
						if (keyword.EndsWith("_igc")) igC = true;

						// Accepts only a string target and a string key. The stored offset
						// getLong_int(0L) is passed as the first argument, where plain lastIndexOf
						// passes -1.
						if (judge2 == varKind.STR && judge3 == varKind.STR) {
							//partA="zuumo"
							//partB="lastIndexOfUsing0("oo")"
							//partB="lastIndexOfUsing0_igc("oo")"
							//ターゲットはstrv2
							partA.String = strv2;
							if (KjString.isNOZLS(strv3)) {
								return varKind.error;
							}

							if (!igC) {
								longv = partA.lastIndexOf(
									(int)getLong_int(0L), 0,
									strv3, false);
							} else {
								longv = partA.lastIndexOf_igC(
									(int)getLong_int(0L), 0,
									strv3, false);
							}
							return varKind.LONG;
						}
						uLogError(logHeader + " judge2=" + judge2 + " judge3=" + judge3);
						return varKind.error;
					} else if (keyword.Equals("startswith")) {
						// The predicate members return STR holding strTrue or strFalse, not a
						// LONG, so callers compare text. Both sides must be strings, and an empty
						// key is an error, so an empty prefix cannot be tested.
						if (judge2 != varKind.STR || judge3 != varKind.STR) {
							uLogError(logHeader + " judge2=" + judge2 + " judge3=" + judge3);
							return varKind.error;
						}
						if (KjString.isNOZLS(strv3)) {
							return varKind.error;
						}
						partA.String = strv2;
						if (partA.StartsWith(strv3)) {
							strv = strTrue;
						} else {
							strv = strFalse;
						}

						return varKind.STR;
					} else if (keyword.Equals("startswith_igc")) {
						if (judge2 != varKind.STR || judge3 != varKind.STR) {
							uLogError(logHeader + " judge2=" + judge2 + " judge3=" + judge3);
							return varKind.error;
						}
						if (KjString.isNOZLS(strv3)) {
							return varKind.error;
						}
						partA.String = strv2;
						if (_userDebug) {
							uLog(logHeader +
								" partA=\"" + partA.String + "\" strv3=\"" + strv3 + "\"");
						}
						if (partA.StartsWith_igC(strv3)) {
							strv = strTrue;
						} else {
							strv = strFalse;
						}

						return varKind.STR;
					} else if (keyword.Equals("endswith")) {
						if (judge2 != varKind.STR || judge3 != varKind.STR) {
							uLogError(logHeader + " judge2=" + judge2 + " judge3=" + judge3);
							return varKind.error;
						}
						if (KjString.isNOZLS(strv3)) {
							return varKind.error;
						}
						partA.String = strv2;
						// Uses EndsWith_ssC for the case-sensitive test, while endswith_igc below
						// uses EndsWith_igC.
						if (partA.EndsWith_ssC(strv3)) {
							strv = strTrue;
						} else {
							strv = strFalse;
						}

						return varKind.STR;
					} else if (keyword.Equals("endswith_igc")) {
						if (judge2 != varKind.STR || judge3 != varKind.STR) {
							uLogError(logHeader + " judge2=" + judge2 + " judge3=" + judge3);
							return varKind.error;
						}
						if (KjString.isNOZLS(strv3)) {
							return varKind.error;
						}

						partA.String = strv2;
						if (partA.EndsWith_igC(strv3)) {
							strv = strTrue;
						} else {
							strv = strFalse;
						}
						return varKind.STR;
					} else if (keyword.Equals("equals")) {
						if (judge2 != varKind.STR || judge3 != varKind.STR) {
							uLogError(logHeader + " judge2=" + judge2 + " judge3=" + judge3);
							return varKind.error;
						}
						// Because an empty argument is rejected, equals cannot test a target for
						// emptiness; the length member can.
						if (KjString.isNOZLS(strv3)) {
							return varKind.error;
						}

						partA.String = strv2;
						if (partA.Equals(strv3)) {
							strv = strTrue;
						} else {
							strv = strFalse;
						}
						return varKind.STR;
					} else if (keyword.Equals("equals_igc")) {
						if (judge2 != varKind.STR || judge3 != varKind.STR) {
							uLogError(logHeader + " judge2=" + judge2 + " judge3=" + judge3);
							return varKind.error;
						}
						if (KjString.isNOZLS(strv3)) {
							return varKind.error;
						}

						partA.String = strv2;
						if (partA.Equals_igC(strv3)) {
							strv = strTrue;
						} else {
							strv = strFalse;
						}
						return varKind.STR;
					}
					else if (keyword.Equals("substring",
						StringComparison.Ordinal)) {
						//str.substring(0x100)

						if (judge3 != varKind.LONG) {
							uLogError(logHeader + " judge3=" + judge3);
							return varKind.error;
						}

						// The numeric argument is the start offset. Bytes are cut by moving the
						// KjByte start and duplicating what remains. For strings, an exception
						// from substring gives error.
						if (judge2 == varKind.BIN) {
							KjByte srcData = new KjByte(binv2);
							srcData.moveStartPos((int)longv3);
							binv = srcData.Duplicate();
							return varKind.BIN;
						} else if (judge2 == varKind.STR) {
							partA.String = strv2;
							try {
								strv = partA.substring((int)longv3);
							} catch {
								return varKind.error;
							}
							return varKind.STR;
						}

						uLogError(logHeader + " judge2=" + judge2);
						return varKind.error;
					} else if (keyword.Equals("substring0",
						StringComparison.Ordinal)) {
						//str.substring0(0x100)
						if (judge3 != varKind.LONG) {
							uLogError(logHeader + " judge3=" + judge3);
							return varKind.error;
						}

						// Keeps the part from 0 up to longv3, for strings (a null result becomes
						// empty) and for bytes alike.
						if (judge2 == varKind.STR) {
							partA.String = strv2;
							strv = partA.substring(0, (int)longv3, false);
							if (strv == null) strv = "";
							return varKind.STR;
						} else if (judge2 == varKind.BIN) {
							KjByte srcData = new KjByte(binv2);
							binv = srcData.duplicateBytes(0, (int)longv3);
							return varKind.BIN;
						}

						uLogError(logHeader + " judge2=" + judge2);
						return varKind.error;
					} else if (keyword.Equals("substringusing")
						|| keyword.Equals("substringusingl")) {
						//str.substringUsing(0x100-1, 0x100)
						if (judge3 != varKind.LONG) {
							uLogError(logHeader + " judge2=" + judge2 + " judge3=" + judge3);
							return varKind.error;
						}

						// The argument is an index into stored integers, not an offset.
						// substringUsing(2) reads start from getLong_int(2) and end from
						// getLong_int(3). The form ending in l reads through getLong_intl instead.
						long start;
						long end;
						if (keyword.Equals("substringusing")) {
							start = getLong_int(longv3);
							end = getLong_int(longv3 + 1);
						} else {
							start = getLong_intl(longv3);
							end = getLong_intl(longv3 + 1);
						}

						if (judge2 == varKind.STR) {
							partA.String = strv2;
							try {
								strv = partA.substring((int)start,
									(int)end, false);
							} catch {
								return varKind.error;
							}
							return varKind.STR;
						} else if (judge2 == varKind.BIN) {
							// A null byte target yields BIN with null. A numeric target has no
							// branch here and falls to the unknown-keyword error after the chain.
							if (binv2 == null) {
								binv = null;
							} else {
								KjByte srcData = new KjByte(binv2, binv2.Length);
								binv = srcData.duplicateBytes((int)start,
									(int)end);
							}
							return varKind.BIN;
						}
					} else if (keyword.Equals("substringuntilusing0")) {
						//A === "float_sensor1[535, 191, 653, 280]0"
						//parA == (A, 0)
						//_str[0] == "[535, 191, 653, 280]"
						//ターゲットはstrv2、_str[0]は"]0"を指定すると、実際には"[535, 191, 653, 280"
						try {
							// Both sides must be strings. The text is taken from offset
							// getLong_int(0L) up to the key. Any exception in this block,
							// including one from the debug logging, is logged and turned into
							// error.
							if (_userDebug) {
								uLog(logHeader +
									" judge3=" + judge3 +
									" longv3=" + longv3 + " strv2=" + strv2 +
									" strv3=" + strv3 + " _long[0]=" + _long[0]);
							}
							if (judge2 != varKind.STR || judge3 != varKind.STR) {
								uLogError(logHeader + " judge2=" + judge2 + " judge3=" + judge3);
								return varKind.error;
							}
							if (KjString.isNOZLS(strv3)) {
								return varKind.error;
							}

							partA.String = strv2;
							int findFrom1 = (int)getLong_int(0L);
							strv = partA.substringUntil(findFrom1, strv3, "", false);
							if (_userDebug) {
								uLog(logHeader + " partA.substring(" + findFrom1 + ",) returned strv=" + strv);
							}
							if (strv == null) strv = "";
							if (_userDebug) {
								if (strv.Length < 100) {
									uLog(logHeader + " key=\"" + strv3 +
										"\", Got \"" + strv +
										"\", _long[0]=" + _long[0]);
								} else {
									uLog(logHeader + " key=\"" + strv3 +
										"\", Got \"" + strv.Length +
										"\" chars, _long[0]=" + _long[0]);
								}
							}

							return varKind.STR;
						} catch (Exception ex) {
							uLogError(logHeader + ex.ToString());
							return varKind.error;
						}
					} else if (keyword.Equals("substringr")) {
						//A = "nenenenenenenene\0";
						//partB = "substringR(3)"
						//B = "nenenenenen";
						if (judge2 != varKind.STR || judge3 != varKind.LONG) {
							uLogError(logHeader + " judge2=" + judge2 + " judge3=" + judge3);
							return varKind.error;
						}

						// Needs a string target and a numeric count, which trimTail applies to the
						// end of the text. An exception gives error.
						partA.String = strv2;
						try {
							strv = partA.trimTail((int)longv3, "", false);
						} catch {
							return varKind.error;
						}

						return varKind.STR;
					} else if (keyword.Equals("trim")
						|| keyword.Equals("trimend")
						|| keyword.Equals("trimstart")) {
						// With an empty argument the string is returned untrimmed. trim passes the
						// argument to Trim as the characters to strip, while trimend and trimstart
						// pass it as a char array. The argument-free Trim members further down use
						// SpChars instead.
						if (judge2 != varKind.STR || judge3 != varKind.STR) {
							uLogError(logHeader + " judge2=" + judge2 + " judge3=" + judge3);
							return varKind.error;
						}
						partA.String = strv2;

						if (KjString.notNOZLS(strv3)) {
							if (keyword.Equals("trim")) {
								partA.Trim("", strv3);
							} else if (keyword.Equals("trimend")) {
								partA.TrimEnd(strv3.ToCharArray());
							} else if (keyword.Equals("trimstart")) {
								partA.TrimStart(strv3.ToCharArray());
							}
						}
						strv = partA.String;

						return varKind.STR;
					} else if (keyword.Equals("latter")
						|| keyword.Equals("former")) {
						if (judge2 != varKind.STR || judge3 != varKind.STR) {
							uLogError(logHeader + " judge2=" + judge2 + " judge3=" + judge3);
							return varKind.error;
						}
						// Splits at the argument: latter gives the text after it and former the
						// text before it. A missing separator gives an empty string rather than
						// error.
						partA.String = strv2;
						if (!partA.Divide(strv3, "")) {
							strv = "";
							return varKind.STR;
						}

						if (keyword.Equals("latter")) {
							strv = partA.DivLatter;
						} else {
							strv = partA.DivFormer;
						}
						return varKind.STR;
					} else if (keyword.Equals("+long")
						|| keyword.Equals("*long")
						|| keyword.Equals("/long")
						|| keyword.Equals("%long")
						|| keyword.Equals("|long")
						|| keyword.Equals("&long")) {

						// Operands are read loosely. Strings parse with default 0, numbers pass
						// through, and any other kind, including error, counts as 0. The first
						// keyword character picks the operator, so only &long reaches the final
						// else. Division or remainder by zero is an error; 7 %long 3 gives "1".
						// The result is returned as a decimal STR, not a LONG.
						long leftValue = 0;
						if (judge2 == varKind.STR) {
							leftValue = KjString.convToLong(strv2, 0);
						} else if (judge2 == varKind.LONG) {
							leftValue = longv2;
						}

						long rightValue = 0;
						if (judge3 == varKind.STR) {
							rightValue = KjString.convToLong(strv3, 0);
						} else if (judge3 == varKind.LONG) {
							rightValue = longv3;
						}


						if ((keyword)[0] == '+') {
							leftValue += rightValue;
						} else if ((keyword)[0] == '*') {
							leftValue *= rightValue;
						} else if ((keyword)[0] == '/') {
							if (rightValue == 0) return varKind.error;
							leftValue /= rightValue;
						} else if ((keyword)[0] == '%') {
							if (rightValue == 0) return varKind.error;
							leftValue %= rightValue;
						} else if ((keyword)[0] == '|') {
							leftValue |= rightValue;
						} else {
							leftValue &= rightValue;
						}

						strv = leftValue.ToString();

						return varKind.STR;
					} else if (keyword.Equals("toutcstring")) {
						if (judge2 != varKind.STR || judge3 != varKind.STR) {
							uLogError(logHeader + " judge2=" + judge2 + " judge3=" + judge3);
							return varKind.error;
						}
						long l64;
						// The target must parse as a non-negative number. -1 is the parse default,
						// so both unreadable and negative input are rejected.
						l64 = KjString.convToLong(strv2, -1);
						if (l64 < 0) {
							uLogError(logHeader + " UTC? " + strv2);
							return varKind.error;
						}
						long ticks = KjTime.convUtcToTicks(l64);

						// A five-character argument is read as two 2-character format codes around
						// a separator. For "ab|cd", sp1 is "ab" and sp2 is "cd", and the two
						// returned strings are joined with '|'. Any other argument uses the
						// default format.
						if (KjString.isNOZLS(strv3)) {
							strv = KjTime.convTicksToString(ticks, "");

						} else if (strv3.Length != 5) {
							strv = KjTime.convTicksToString(ticks, "");

						} else {
							string sp1 = strv3.Substring(0, 2);
							string sp2 = strv3.Substring(3, 2);
							string[] ddd = KjTime.convTicksToString(ticks, sp1, sp2);

							if (ddd == null) {
								uLogError(logHeader +
									" ticks convert error, ticks=" + ticks);
								return varKind.error;
							}
							strv = ddd[0] + strv3[2] + ddd[1];
						}
						return varKind.STR;
					} else if (keyword.Equals("urlencode") || keyword.Equals("urlencodeex")) {
						// The EX form sets withS for the encoder.
						bool withS = false;
						if (keyword.Equals("urlencodeex")) withS = true;

						if (judge2 != varKind.STR || judge3 != varKind.STR) {
							uLogError(logHeader + " judge2=" + judge2 + " judge3=" + judge3);
							return varKind.error;
						}
						partA.String = strv2;
						if (KjString.notNOZLS(strv3)) {
							// An argument without ';' is passed whole as the first UrlEncodeX
							// argument. An argument with ';' is split once: for "UTF-8;-_",
							// "UTF-8" goes first and "-_" becomes escapes2, and a null first part
							// defaults to "UTF-8". An empty argument uses UrlEncode instead.
							if (strv3.IndexOf(';') < 0) {
								strv = partA.UrlEncodeX(strv3, withS, null, false, null);
							} else {
								KjString strv3q = new KjString(strv3);
								strv3q.Divide(";", null);
								string escapes2 = strv3q.DivLatter;
								strv3q.useFormer();
								if (strv3q.isNull) strv3q.String = "UTF-8";
								strv = partA.UrlEncodeX(strv3q.String, withS,
									escapes2, false, null);
							}
						} else {
							strv = partA.UrlEncode(withS, strv3);
						}
						return varKind.STR;
					} else if (keyword.Equals("urldecode")) {
						if (judge2 != varKind.STR || judge3 != varKind.STR) {
							uLogError(logHeader + " judge2=" + judge2 + " judge3=" + judge3);
							return varKind.error;
						}

						partA.String = strv2;
						// An empty argument defaults the code page to UTF-8. Decoding uses '%'
						// with base 16.
						if (KjString.isNOZLS(strv3)) {
							strv3 = "UTF-8";
						}
						partA.UrlDecode(strv3, '%', 16, true);
						strv = partA.String;

						return varKind.STR;
					} else if (keyword.Equals("replace")) {
						if (judge2 != varKind.STR || judge3 != varKind.STR) {
							uLogError(logHeader + " judge2=" + judge2 + " judge3=" + judge3);
							return varKind.error;
						}
						// The text to find does not come from the call. It is read from
						// getString_str(0L), and the argument is the replacement.
						string replN = getString_str(0L);

						partA.String = strv2;
						partA.Replace(replN, strv3, true);
						strv = partA.String;

						return varKind.STR;
					} else if (keyword.Equals("replaceeach")) {
						//A = "abcdab";
						//partB = "replaceEach(str[0], _myStr2)"
						if (judge2 != varKind.STR || judge3 != varKind.STR) {
							uLogError(logHeader + " judge2=" + judge2 + " judge3=" + judge3);
							return varKind.error;
						}
						// Character map: the i-th character of getString_str(0L) is replaced by
						// the i-th character of the argument. The two must have equal length, or
						// the call is an error.
						string fromChars = getString_str(0L);

						string zf = strv2;
						//各文字に対して置換を行います。
						if (strv3 != null && strv3.Length == fromChars.Length) {
							if (_userDebug) {
								uLog(logHeader +
									" ? " + keyword + " strv2=" + strv2 +
									" str[0]=" + fromChars + " strv3=" + strv3);
							}
							for (int ao = 0; ao < fromChars.Length; ao++) {
								// Mappings apply one after another over the whole string. An
								// earlier result can therefore be remapped by a later pair: with
								// fromChars "ab" and strv3 "bc", an "a" becomes "b" and then "c".
								zf = zf.Replace(fromChars[ao], strv3[ao]);
							}
							strv = zf;
							return varKind.STR;
						}

						uLogError(logHeader +
							" ? " + keyword + " strv2=" + strv2 +
							" str[0]=" + fromChars + " strv3=" + strv3);
						return varKind.error;
					} else if (keyword.Equals("replaceonceusing0")) {
						//A = "abcdab";
						//partB = "replaceOnceUsing0(str[0], _myStrA2,
							//_long[0]);"
						//　　_strn[0] = "ab"
						//　　_myStrA2 = "ik";
						//　　_long[0] = 3;
						//「replaceOnceUsing0_igC」は未定義です。
						if (judge2 != varKind.STR || judge3 != varKind.STR) {
							uLogError(logHeader + " judge2=" + judge2 + " judge3=" + judge3);
							return varKind.error;
						}
						// The search text comes from getString_str(0L) and the start offset from
						// getLong_int(0L). With the example above, searching "ab" from 3 in
						// "abcdab" finds 4, giving t1 "abcd" and t2 "", so the result is "abcdik".
						// When nothing is found, the target is returned unchanged.
						string bf = getString_str(0L);
						long indx = getLong_int(0L);

						partA.String = strv2;
						int pos1 = partA.indexOf(bf, (int)indx);
						//Replaceを使わない置換
						if (pos1 >= 0) {
							string t1 = partA.substring(0, pos1);
							string t2 = partA.substring(pos1 + bf.Length);

							partA.String = t1;
							partA.append(strv3);
							partA.append(t2);
						}
						strv = partA.String;

						return varKind.STR;

					} else if (keyword.Equals("regexismatch")) {
						if (judge2 != varKind.STR || judge3 != varKind.STR) {
							uLogError(logHeader + " judge2=" + judge2 + " judge3=" + judge3);
							return varKind.error;
						}
						// An invalid pattern is logged and reported as "false". The result is the
						// lowercased bool text, not strTrue or strFalse.
						bool yes = false;
						try {
							yes = System.Text.RegularExpressions.Regex.IsMatch(
								strv2, strv3);
						} catch (Exception e) {
							uLogError(logHeader + e.ToString());
						}
						strv = yes.ToString().ToLower();

						return varKind.STR;
					} else if (keyword.Equals("regexreplace")) {
						if (judge2 != varKind.STR || judge3 != varKind.STR) {
							uLogError(logHeader + " judge2=" + judge2 + " judge3=" + judge3);
							return varKind.error;
						}

						strv = null;
						// The pattern comes from getString_str(0L) and the argument is the
						// replacement. A regex exception leaves strv null, which becomes empty
						// text returned with error.
						string str1 = getString_str(0L);
						try {
							strv = System.Text.RegularExpressions.Regex.Replace(
								strv2, str1, strv3);
						} catch (Exception e) {
							uLogError(logHeader + e.ToString());
						}

						if (strv == null) {
							strv = "";
							return varKind.error;
						}
						return varKind.STR;
					} else if (keyword.Equals("base64decode")) {
						//partQ : "base64decode("UTF-8")"
						//strv2   == "dGVzdA=="
						//strv3   == "UTF-8"
						//strv = "test"
						if (judge3 != varKind.STR) {
							uLogError(logHeader + " Not string, judge3=" + judge3);
							return varKind.error;
						}
						if (judge2 != varKind.STR) {
							uLogError(logHeader + " Not string, judge2=" + judge2);
							return varKind.error;
						}
						if (_userDebug) {
							uLog(logHeader + " string==(" + strv3 + ")==>bin strv2=" + strv2);
						}
						// The argument names the code page of the decoded bytes. A failed decode
						// returns an empty STR, not error.
						strv = EncDec.base64_decodeAs(strv2, strv3);
						if (strv == null) {
							strv = "";
							return varKind.STR;
						}
						return varKind.STR;
					} else if (keyword.Equals("keyedmd5hash")) {
						//パーツ１
						if (judge3 == varKind.STR) {
							//keyをbyte[]に。
							string hairetu = "UTF-8";

							// A string key is taken as UTF-8 bytes, and a numeric key becomes its
							// 8 BitConverter bytes. A byte argument is used as it is, since binv3
							// already holds it.
							binv3 = ByteConv.Uni2Other(strv3, ref hairetu);
						} else if (judge3 == varKind.LONG) {
							try {
								binv3 = BitConverter.GetBytes(longv3);
							} catch {
							}
						}
						// An empty or missing key stops the hash with error.
						if (binv3 == null || binv3.Length < 1) {
							uLogError(logHeader + " key is NOZLD");
							return varKind.error;
						}

						//パーツ２
						if (judge2 == varKind.STR) {
							//strv2をbyte[]に。
							string hairetu = "UTF-8";

							binv2 = ByteConv.Uni2Other(strv2, ref hairetu);
						} else if (judge2 == varKind.LONG) {
							//longv2をbyte[]に変換
							try {
								binv2 = BitConverter.GetBytes(longv2);
							} catch {
							}
						}
						// The target is converted the same way, but an empty target returns an
						// empty BIN instead of error.
						if (binv2 == null || binv2.Length < 1) {
							uLogError(logHeader + " target is NOZLD, return ZLD");
							binv = new byte[0];
							return varKind.BIN;
						}
						// The key is given to KeyedMD5, and the digest of the target bytes is
						// returned as BIN.
						KeyedMD5 hashA = new KeyedMD5(binv3);
						binv = hashA.get_keyedMD5bytes(binv2);
						return varKind.BIN;
					}

					// Any call keyword not matched above ends here, as do branches that leave
					// their body without returning.
					reason = logHeader +
						" ? keyword=" + keyword + " val_src=" + val_src;
					uLogError(reason);

					return varKind.error;
				} else if (partB.Equals_igC("asHexDump")) {
					// Members without parentheses compare the whole partB ignoring case. asHexDump
					// turns a string into bytes through toBin_fromHexDump.
					if (judge2 != varKind.STR) {
						return varKind.error;
					}
					binv = ByteConv.toBin_fromHexDump(strv2);
					return varKind.BIN;
				} else if (partB.Equals_igC("Trim")) {
					if (judge2 != varKind.STR) {
						return varKind.error;
					}
					partA.String = strv2;
					// The argument-free trims strip KjString.SpChars.
					partA.Trim("", KjString.SpChars);
					strv = partA.String;
					return varKind.STR;
				} else if (partB.Equals_igC("TrimEnd")) {
					if (judge2 != varKind.STR) {
						return varKind.error;
					}
					partA.String = strv2;
					partA.TrimEnd(KjString.SpChars);
					strv = partA.String;
					return varKind.STR;
				} else if (partB.Equals_igC("TrimStart")) {
					if (judge2 != varKind.STR) {
						return varKind.error;
					}
					partA.String = strv2;
					partA.TrimStart(KjString.SpChars);
					strv = partA.String;
					return varKind.STR;
				} else if (partB.Equals_igC("toLower")) {
					if (judge2 != varKind.STR) {
						return varKind.error;
					}
					partA.String = strv2;
					partA.ToLower();
					strv = partA.String;
					return varKind.STR;
				} else if (partB.Equals_igC("toUpper")) {
					if (judge2 != varKind.STR) {
						return varKind.error;
					}
					partA.String = strv2;
					partA.ToUpper();
					strv = partA.String;
					return varKind.STR;
				} else if (partB.Equals_igC("全角カナ")) {
					if (judge2 != varKind.STR) {
						return varKind.error;
					}
					strv = KjString.convHan2Zen(strv2);
					return varKind.STR;
				} else if (partB.Equals_igC("length")) {
					// length counts chars for a string and bytes for a byte array, with null
					// counting as 0. Numbers have no length and give error.
					if (judge2 == varKind.STR) {
						if (strv2 == null) {
							longv = 0;
						} else {
							longv = strv2.Length;
						}
						return varKind.LONG;
					} else if (judge2 == varKind.BIN) {
						if (binv2 == null) {
							longv = 0;
						} else {
							longv = binv2.Length;
						}
						return varKind.LONG;
					}

					return varKind.error;
				} else if (partB.Equals_igC("tickstosec")) {
					// tickstosec accepts ticks as a number, as a string parsed by convToInteger64,
					// or as the first 8 bytes of a byte array read with ToInt64. An array with
					// fewer than 8 bytes throws and gives error.
					if (judge2 == varKind.LONG) {
						longv = KjTime.convTicksToSec(longv2);
						return varKind.LONG;
					} else if (judge2 == varKind.STR) {
						if (!KjString.convToInteger64(strv2, ref longv2)) {
							return varKind.error;
						}
						longv = KjTime.convTicksToSec(longv2);
						return varKind.LONG;
					} else if (judge2 == varKind.BIN) {
						longv2 = 0;
						try {
							longv2 = BitConverter.ToInt64(binv2, 0);
						} catch {
							return varKind.error;
						}
						longv = KjTime.convTicksToSec(longv2);
						return varKind.LONG;
					}
					return varKind.error;
				} else if (partB.Equals_igC("FilenameDir")) {
					if (judge2 != varKind.STR) {
						return varKind.error;
					}

					// FilenameDir returns element 0 of the array get_fInfStrings gives for the
					// path. FilenameShort joins elements 1 and 2 with a dot.
					string[] fnanya = KjFile.get_fInfStrings(strv2);
					strv = fnanya[0];
					return varKind.STR;
				} else if (partB.Equals_igC("FilenameShort")) {
					if (judge2 != varKind.STR) {
						return varKind.error;
					}

					string[] fnanya = KjFile.get_fInfStrings(strv2);
					strv = fnanya[1] + "." + fnanya[2];
					return varKind.STR;
				} else if (partB.Equals_igC("toString")) {
					// Without an argument, toString copies strings, prints numbers in decimal, and
					// decodes bytes as UTF-8, with null becoming empty. The call form above
					// instead requires a string argument.
					if (judge2 == varKind.STR) {
						strv = strv2;
						return varKind.STR;
					} else if (judge2 == varKind.LONG) {
						strv = longv2.ToString();
						return varKind.STR;
					} else if (judge2 == varKind.BIN) {
						strv = ByteConv.other2Uni("UTF-8", binv2);
						if (strv == null) strv = "";
						return varKind.STR;
					}

					return varKind.error;
				} else if (partB.Equals_igC("toChar")) {
					// A number is turned into BitConverter bytes, and the first two are read as
					// one UTF-16 char in machine byte order, so on a little-endian machine 65
					// gives 'A'. A string target is returned as it is.
					if (judge2 == varKind.LONG) {
						byte[] codeBytes = null;
						try {
							codeBytes = BitConverter.GetBytes(longv2);
						} catch {
						}
						if (codeBytes == null) {
							return varKind.error;
						}
						if (codeBytes.Length < 2) {
							byte lowByte = codeBytes[0];
							codeBytes = new byte[2];
							codeBytes[0] = lowByte;
							codeBytes[1] = 0;
						}
						char ch = '?';
						try {
							ch = BitConverter.ToChar(codeBytes, 0);
						} catch {
						}
						strv = ch.ToString();
						return varKind.STR;
					} else if (judge2 == varKind.STR) {
						strv = strv2;
						return varKind.STR;
					} else if (judge2 == varKind.BIN) {
						// A single byte is widened with a zero second byte before ToChar, so
						// {0x41} reads as 'A' on a little-endian machine. An empty array is an
						// error.
						if (binv2 == null || binv2.Length < 1) {
							return varKind.error;
						}
						if (binv2.Length < 2) {
							byte lowByte = binv2[0];
							binv2 = new byte[2];
							binv2[0] = lowByte;
							binv2[1] = 0;
						}
						char ch = '?';
						try {
							ch = BitConverter.ToChar(binv2, 0);
						} catch {
						}
						strv = ch.ToString();
						return varKind.STR;
					}
					return varKind.error;
				} else if (partB.Equals_igC("toUTCstring")) {
					if (judge2 != varKind.STR) {
						uLogError(logHeader + " judge2=" + judge2);
						return varKind.error;
					}
					long l64;
					// Same checks and default output as the toutcstring call form when its
					// argument is not five characters long.
					l64 = KjString.convToLong(strv2, -1);
					if (l64 < 0) {
						uLogError(logHeader + " UTC? " + strv2);
						return varKind.error;
					}
					long ticks = KjTime.convUtcToTicks(l64);
					strv = KjTime.convTicksToString(ticks, "");
					return varKind.STR;
				} else if (partB.Equals_igC("urlEncode")
					|| partB.Equals_igC("urlEncodeEX")) {
					bool withS = false;
					if (partB.Equals_igC("urlEncodeEX")) withS = true;

					if (judge2 != varKind.STR) {
						return varKind.error;
					}
					partA.String = strv2;
					// Passes null where the call form passes the argument.
					strv = partA.UrlEncode(withS, null);

					return varKind.STR;
				} else if (partB.Equals_igC("md5Hash")) {
					// The hash input is UTF-8 bytes for strings, 8 BitConverter bytes for numbers,
					// and the bytes themselves for byte values. get_MD5hash returns the digest and
					// may also set strv through its ref parameter, so both outputs can hold a
					// value while BIN is returned.
					if (judge2 == varKind.STR) {
						//コードページはUTF-8で
						string hairetu = "UTF-8";

						binv2 = ByteConv.Uni2Other(strv2, ref hairetu);
						binv = EncDec.get_MD5hash(binv2, ref strv);

						return varKind.BIN;
					} else if (judge2 == varKind.BIN) {
						binv = EncDec.get_MD5hash(binv2, ref strv);
						return varKind.BIN;
					} else if (judge2 == varKind.LONG) {
						try {
							binv2 = BitConverter.GetBytes(longv2);
						} catch {
						}
						binv = EncDec.get_MD5hash(binv2, ref strv);
						return varKind.BIN;
					}
					return varKind.error;
				} else if (partB.Equals_igC("nextLine")) {
					// For strings, the result is the text after the first CRLF, or empty when
					// there is none. Bytes go through KjByte.nextLine. A numeric target has no
					// branch and reaches the unknown-member error at the end.
					if (judge2 == varKind.STR) {
						partA.String = strv2;
						int pos2 = partA.indexOf("\r\n");
						if (pos2 < 0) {
							strv = "";
						} else {
							strv = partA.substring(pos2 + 2);
						}

						return varKind.STR;
					} else if (judge2 == varKind.BIN) {
						if (binv2 == null) {
							binv = null;
						} else {
							KjByte srcData = new KjByte(binv2, binv2.Length);
							srcData.nextLine(true);
							binv = srcData.Duplicate();
						}
						return varKind.BIN;
					}
				} else if (partB.Equals_igC("topLine")) {
					// topLine returns STR for both strings and bytes, reading bytes with
					// getTopLineAsAscii. The exception is a null byte target, which returns BIN
					// with null.
					if (judge2 == varKind.STR) {
						partA.String = strv2;
						strv = partA.substringUntil(0, "\r\n", "", true);
						return varKind.STR;
					} else if (judge2 == varKind.BIN) {
						if (binv2 == null) {
							binv = null;
							return varKind.BIN;
						} else {
							KjByte kta = new KjByte(binv2, binv2.Length);
							strv = kta.getTopLineAsAscii(false, out int dm4);
							if (strv == null) strv = "";
						}

						return varKind.STR;
					}
					return varKind.error;
				} else if (partB.Equals_igC("isFile")) {
					if (judge2 != varKind.STR) {
						return varKind.error;
					}
					// isFile and isDir report existence as strTrue or strFalse. The bool passed to
					// Exists is true for files and false for directories.
					if (KjFile.Exists(strv2, true)) {
						strv = strTrue;
					} else {
						strv = strFalse;
					}
					return varKind.STR;
				} else if (partB.Equals_igC("isDir")) {
					if (judge2 != varKind.STR) {
						return varKind.error;
					}
					if (KjDir.Exists(strv2, false)) {
						strv = strTrue;
					} else {
						strv = strFalse;
					}
					return varKind.STR;
				} else if (partB.Equals_igC("isInt")) {
					// Numbers and byte values always count as integers. Only strings are parsed,
					// through convertToInt64.
					if (judge2 == varKind.LONG) {
						strv = strTrue;
					} else if (judge2 == varKind.BIN) {
						strv = strTrue;
					} else if (judge2 == varKind.STR) {
						long dvorak = 0;
						if (KjString.convertToInt64(strv2, ref dvorak)) {
							strv = strTrue;
						} else {
							strv = strFalse;
						}
					} else {
						return varKind.error;
					}

					return varKind.STR;
				} else if (partB.Equals_igC("asBool")) {
					//strv2の状態を見て、値が0でなければ1
					if (judge2 == varKind.LONG) {
						// asBool treats a number as true when it is nonzero and bytes as true when
						// they are not empty. Strings are read by convToBool with false as the
						// default.
						if (longv2 == 0) {
							strv = strFalse;
						} else {
							strv = strTrue;
						}
						return varKind.STR;
					} else if (judge2 == varKind.BIN) {
						if (binv2 == null || binv2.Length < 1) {
							strv = strFalse;
						} else {
							strv = strTrue;
						}
						return varKind.STR;
					} else if (judge2 == varKind.STR) {
						if (KjString.convToBool(strv2, false)) {
							strv = strTrue;
						} else {
							strv = strFalse;
						}
						return varKind.STR;
					}
					return varKind.error;
				} else if (partB.Equals_igC("surrogate")) {
					//strv2で定義された部分の「＼」を「\」へ戻す
					if (judge2 != varKind.STR) {
						return varKind.error;
					}
					// Maps the full-width backslash and yen characters to a backslash, and the
					// right double quotation mark to a plain double quote.
					partA.String = strv2;
					partA.Replace("＼", "\\", true);
					partA.Replace("￥", "\\", true);
					//こちらはマクロ用。
					partA.Replace("”", "\"", true);
					strv = partA.String;

					return varKind.STR;
				} else if (partB.Equals_igC("metaconv")) {
					if (judge2 != varKind.STR) {
						return varKind.error;
					}

					strv = KjString.convUnicodeChar(strv2);
					return varKind.STR;
				}
				else if (partB.Equals_igC("fileSize")) {
					//partB=="fileSize(\"file1\");"
					longv = -1;
					// fileSize always returns LONG. A non-string target leaves -1.
					if (judge2 == varKind.STR) {
						longv = KjFile.Size(strv2);
					}

					return varKind.LONG;
				}
				// Unknown members, and member branches that do not return, end here with error.
				reason = logHeader + " ? partB=\"" + partB.String + "\" val_src=\"" + val_src + "\"";

				uLogError(reason);
				return varKind.error;
			}

			// Without a dot, the text is either a single token or two bracket groups joined by
			// "][", as in str[0][3]. Single tokens are trimmed and have their quotes restored with
			// the normal option before they are classified.
			if (!val.Divide("][", "")) {
				val.Trim("", KjString.SpChars);
				if (esc != null) {
					val.embracingReplacer_reverse(esc, KjString.ReverseOption.normal);
				}

				// Classification order matters. Typed int, str/input and bin references come
				// first, then a quoted literal, then anything conv_typedInteger accepts, so "123"
				// becomes a LONG and not text. Everything else is plain text.
				if (val.StartsWith_igC("int[") ||
					val.StartsWith_igC("intl[")) {
					if (!conv_typedInteger(val.String, out longv)) {
						uLogError(logHeader + " ? " + val.String);
						return varKind.error;
					}
					return varKind.LONG;
				} else if (val.StartsWith_igC("str[")
					|| val.StartsWith_igC("strl[")
					|| val.StartsWith_igC("input[")) {
					//input[にも対応

					strv = conv_typedString(val.String);
					if (_userDebug) {
						uLog(logHeader + " " +
							val.String + " から " + strv + " を取得");
					}
					return varKind.STR;
				} else if (val.StartsWith_igC("bin[")
					|| val.StartsWith_igC("binl[")) {
					// A null result is still returned as BIN, with binv null.
					binv = conv_typedBindata(val.String);
					if (binv == null) {
						if (_userDebug) {
							uLog(logHeader + " " + val.String + " is null");
						}
					}
					return varKind.BIN;
				} else if (val.isEmbracedBy('\"', '\"')) {
					strv = conv_typedString(val.String);
					return varKind.STR;
				} else if (conv_typedInteger(val.String, out longv)) {
					if (_userDebug) {
						uLog(logHeader + " Got, longv=" + longv);
					}
					return varKind.LONG;
				} else if (val.Equals_igC("macro.ver")) {
					//バージョン番号を返す
					longv = MACRO_VERSION;
					return varKind.LONG;
				} else {
					//普通の文字列。
					strv = val.String;
					return varKind.STR;
				}
			}

			// For str[0][3], the first part becomes str[0] again by adding back the ']' removed by
			// the split, and is evaluated to get the value being indexed.
			KjString part_brace = new KjString(val.DivFormer + "]");
			if (esc != null) {
				part_brace.embracingReplacer_reverse(esc, KjString.ReverseOption.simpleEscape);
			}

			long longv1; string strv1; byte[] binv1; varKind judge1;
			judge1 = command_set_var(part_brace.String, out longv1, out strv1, out binv1);

			if (judge1 == varKind.STR) {
				if (strv1 == null) {
					eLog(logHeader + " strv2 null", null);
					return varKind.error;
				}

				if (_userDebug) {
					uLog(logHeader + " str[x][y] mode, strv2.Length=" + strv1.Length);
				}

				// The second part "3]" loses its trailing ']' and must evaluate to a LONG index.
				KjString part_bracket = new KjString(val.DivLatter);
				part_bracket.trimTail(1, null, true);
				if (esc != null) {
					part_bracket.embracingReplacer_reverse(esc, KjString.ReverseOption.simpleEscape);
				}
				//part_bracketはカッコの中に入っていた物
				judge1 = command_set_var(part_bracket.String, out long y1, out _, out _);

				if (judge1 != varKind.LONG) {
					uLogError(logHeader + " ? indexPart=" + part_bracket.String + " val=" + val.String);
					return varKind.error;
				}

				// An out-of-range index returns STR with strv still null, not error. A valid index
				// returns that single char.
				if (y1 < 0 || y1 >= strv1.Length) {
					if (_userDebug) {
						uLog(logHeader + " ZLS. str2.Length=" + strv1.Length + ", index=" + y1);
					}
					return varKind.STR;
				}
				char[] tyy = new char[1];
				tyy[0] = strv1[(int)y1];
				strv = KjString.toStr(tyy);
				if (_userDebug) {
					uLog(logHeader + " str[x][y] mode, y=" + y1 + " \"" + strv + "\"");
				}
				return varKind.STR;
			} else if (judge1 == varKind.BIN) {
				if (_userDebug) {
					uLog(logHeader + " bin[x][y] mode");
				}
				// Bytes are indexed the same way and give a one-byte array. A null value or an
				// out-of-range index returns BIN with null.
				if (binv1 == null) {
					if (_userDebug) {
						uLog(logHeader + " null, " + val.String);
					}
					binv = null;
					return varKind.BIN;
				}
				KjString part_bracket = new KjString(val.DivLatter);
				part_bracket.trimTail(1, null, true);
				if (esc != null) {
					part_bracket.embracingReplacer_reverse(esc, KjString.ReverseOption.simpleEscape);
				}
				//part_bracketはカッコの中に入っていた物
				judge1 = command_set_var(part_bracket.String, out long y3, out _, out _);

				if (judge1 != varKind.LONG) {
					uLogError(logHeader + " ? indexPart=" + part_bracket.String + " val=" + val.String);
					return varKind.error;
				}

				if (y3 < 0 || y3 >= binv1.Length) {
					if (_userDebug) {
						uLog(logHeader + " null. binv2.Length="
							+ binv1.Length + ", index=" + y3);
					}
					binv = null;
					return varKind.BIN;
				}
				binv = new byte[1];
				binv[0] = binv1[(int)y3];
				return varKind.BIN;
			} else if (judge1 == varKind.LONG) {
				if (_userDebug) {
					uLog(logHeader + " int[x][y] mode");
				}

				// A number is indexed through its 8 BitConverter bytes. On a little-endian
				// machine, 0x0102 with index 0 gives {0x02}, and index 8 gives null.
				try {
					binv1 = BitConverter.GetBytes(longv1);
				} catch {
				}
				if (binv1 == null) {
					if (_userDebug) {
						uLog(logHeader + " null, " + val.String);
					}
					binv = null;
					return varKind.BIN;
				}
				KjString part_bracket = new KjString(val.DivLatter);
				part_bracket.trimTail(1, null, true);
				if (esc != null) {
					part_bracket.embracingReplacer_reverse(esc, KjString.ReverseOption.simpleEscape);
				}
				//part_bracketはカッコの中に入っていた物
				judge1 = command_set_var(part_bracket.String, out long y3, out _, out _);

				if (judge1 != varKind.LONG) {
					uLogError(logHeader + " ? indexPart=" + part_bracket.String + " val=" + val.String);
					return varKind.error;
				}

				if (y3 < 0 || y3 >= binv1.Length) {
					if (_userDebug) {
						uLog(logHeader + " null. binv2.Length="
							+ binv1.Length + ", index=" + y3);
					}
					binv = null;
					return varKind.BIN;
				}

				binv = new byte[1];
				binv[0] = binv1[(int)y3];
				return varKind.BIN;
			}
			else {
				// A first part that evaluates to error cannot be indexed.
				uLogError(logHeader + " ? val=" + val.String);
				return varKind.error;
			}
		}

	}
}
