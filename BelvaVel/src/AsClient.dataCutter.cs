/*
 * Applies a list of cut rules to a response body held in a KjByte buffer, editing the buffer in
 * place, and returns how many deletions, replacements or swaps it made. It pulls (command, key1,
 * key2) triples from netInfo.antiad_dataCut until it gets null. "!JS-" commands are skipped. Every
 * other triple is recorded in netInfo.antiad_dupChecker so it runs at most once for that netInfo.
 * The command string picks a branch: marker-to-marker byte cuts, section cuts handed to
 * sectionCutter2, HTML-only element removal for iframe, img, script and anchor tags, and byte
 * swaps gated by URL path and content type. Keys become byte arrays through convToBinKey,
 * positions are byte offsets, and most ranges given to deleteBetween include both end bytes.
 */
using System;
using System.Collections;
using System.Net.Sockets;
using TorveNix;
using System.Globalization;

namespace BelvaVel {
	public partial class AsClient: IDisposable {
		////////////////////////////////////////////////////////////
		// Data-Cutter
		private int dataCutter(InsideInfo insInf, KjByte kjb, bool isHtml) {
			const string tmpHd = "[dataCutter]";

			int retv = 0;
			// With no rule list the buffer is left untouched and 0 is returned.
			if (insInf.netInfo.antiad_dataCut == null) return 0;
			if (ElvaTo.DebugNow) log(tmpHd+KjString.str_Enter);

			// outsParam is handed by ref to every getNextObj_nM call and starts as null; nothing
			// else here reads or writes it.
			int[] outsParam = null;

			while(true) { // The-Loop
				// The loop ends on the first null array or null command, so a rule with a
				// non-string command also stops all later rules.
				object[] objAry = insInf.netInfo.antiad_dataCut.getNextObj_nM(ref outsParam);
				if (objAry == null) break;
				// The casts use "as", so a non-string key1 or key2 arrives here as null and flows
				// into the branches below.
				string mainStr = objAry[0] as string;
				string str1    = objAry[1] as string;
				string str2    = objAry[2] as string;
				if (mainStr == null) break;

				//------------------------------
				// Just skip
				//
				if (mainStr.StartsWith("!JS-", StringComparison.Ordinal)) {
					// "skip" matches no branch below, so the rule is used up without effect and is
					// never entered in the dup table.
					mainStr = "skip";
				}
				else {
					//------------------------------
					// Check if dup
					//
					if (insInf.netInfo.antiad_dupChecker == null)
						insInf.netInfo.antiad_dupChecker = new Hashtable(16);
					// Any exception here is swallowed and the rule then runs with its command
					// unchanged.
					try {
						// Check if dup
						string lk = (mainStr
							+ "§" + str1
							+ "§" + str2);
						// The key joins the three parts with "§"; a null part concatenates as
						// empty text, so a null key and an empty key give the same entry. For
						// example ("!", "<a", ">") becomes "!§<a§>".
						if (insInf.netInfo.antiad_dupChecker.Contains(lk)) {
							// Skip - Already processed once
							mainStr = "skip";
							if (ElvaTo.DebugNow) log(tmpHd+"[Dup] skip "+lk);
						}
						else {
							// Do & not Dup
							insInf.netInfo.antiad_dupChecker.Add(lk, null);
							if (ElvaTo.DebugNow) log(tmpHd+"[Dup] go "+lk);
						}
					} catch {}
				}

				//------------------------------
				// Binary data-cut
				//
				if (mainStr.Equals("!")) {
					if (ElvaTo.DebugNow) log(tmpHd+"['!'] Enter, key1=\""+str1+"\" key2=\""+str2+"\"");

					// "!" cuts from each key1 through the first key2 after it. If str2 holds
					// "♐»»", the text before it is the end key and the text after it replaces the
					// cut range instead of deleting it.
					byte[] binKey = convToBinKey(str1);
					if (binKey != null) {
						byte[] bol2 = null;
						string replStr = null;
						// comp0 is the search cursor and always holds the start of the current
						// key1 hit.
						int comp0 = 0, comp1;
						while(true) {
							comp0 = kjb.indexOf(binKey, comp0);
							if (comp0 < 0) break;
							if (ElvaTo.DebugNow) log(tmpHd+"['!'] "+str1+" found, p0="+comp0);

							// The end key and replacement are parsed once, on the first key1 hit;
							// if the end key does not convert, the whole rule gives up.
							if (bol2 == null) {
								KjString kjs2 = new KjString(str2);
								if (kjs2.Divide("♐»»", "")) {
									// Replace Mode
									replStr = kjs2.DivLatter;
									kjs2.useFormer();
								}
								bol2 = convToBinKey(kjs2.String);
								if (bol2 == null) break;
							}

							// The end key is sought only after key1, so the two markers never
							// overlap.
							comp1 = kjb.indexOf(bol2, comp0+binKey.Length);
							if (comp1 < 0) break;
							if (ElvaTo.DebugNow) log(tmpHd+"['!'] key2 found, p1="+comp1);

							if (replStr == null) {
								//--------------------
								// Delete Mode

								// +binKey.Length; got to the point where str2 started
								// +bol2.Length;  got to the point where str2 Ended
								// -1;            move next to the last position of str2
								// ---------
								// +comp1 +bol2.Length-1;

								comp1 += bol2.Length;
								// This makes comp1 the last byte of key2, because deleteBetween
								// includes both ends. For example, key1 at 10 and a 2-byte key2 at
								// 20 give comp1 = 21, and bytes 10..21 are removed. The next
								// search restarts at 10, which now holds the byte after the cut.
								comp1--;
								// A failed delete ends the search for this rule.
								if (!kjb.deleteBetween(comp0, comp1)) {
									// Not Found
									break;
								}
								retv ++;
								if (ElvaTo.DebugNow) log(tmpHd+"['!'] DELETED, p0="+comp0+" p1="+comp1+" retv="+retv);
							}
							else {
								//--------------------
								// Replace Mode
								KjByte kjp = new KjByte(kjb.duplicateBytes(0, comp0));

								// append bolRepl---
								byte[] bolRepl = convToBinKey(replStr);
								// The new buffer is the bytes before key1, then the replacement,
								// then everything after key2. comp0 moves past the inserted bytes
								// so they are not searched again. If the replacement does not
								// convert, the range is simply dropped and comp0 stays put.
								if (bolRepl != null) {
									kjp.append(bolRepl);
									comp0 += bolRepl.Length;
								}

								// append-remain-bin
								kjp.append(kjb, comp1 + bol2.Length);
								//---

								kjb.Copy(kjp);
								retv ++;
								if (ElvaTo.DebugNow) log(tmpHd+"['!'] Replaced, retv="+retv+", new p00="+comp0);
							}
						}

						if (ElvaTo.DebugNow) log(tmpHd+"['!'] End");
					}
				}
				//------------------------------

				//------------------------------
				// Do Simple String Cut - 1 (EventList #1602 #1703)
				//
				if (mainStr.Equals("<!>") || mainStr.Equals("[!]")) {
					// Both commands cut the region around each key1 hit between a start marker
					// found before it and an end marker found after it. "<!>" keeps both markers
					// and removes only what lies between them; "[!]" removes the markers too.
					bool isBolKeys = false;

					if (mainStr.Equals("<!>")) isBolKeys = true;
					if (ElvaTo.DebugNow) log(tmpHd+mainStr+" Enter, key1="+str1);
					byte[] binKey = null;
					if (!KjString.isNOZLS(str1)) binKey = convToBinKey(str1);

					if (binKey != null) {
						int pos = 0;
						while(true) {
							// Master Search
							int masterPos = kjb.indexOf(binKey, pos);
							if (masterPos < 0) break;

							string addReplStr = null;
							if (ElvaTo.DebugNow) log(tmpHd+mainStr+" key1 found, key1=\""+str1+"\", p0="+masterPos);
							// str2 is parsed again on every hit: an optional replacement after
							// "♐»»", then the start and end markers separated by ",,,". If there
							// is no ",,," the rule stops.
							KjString kjs2 = new KjString(str2);
							if (kjs2.Divide("♐»»", "")) {
								addReplStr = kjs2.DivLatter;
								kjs2.useFormer();
							}
							if (!kjs2.Divide(",,,", null)) break;
							if (ElvaTo.DebugNow) log(tmpHd+mainStr+" markS="+kjs2.DivFormer+" markE="+kjs2.DivLatter);
							byte[] bolMarkS = convToBinKey(kjs2.DivFormer);
							byte[] bolMarkE = convToBinKey(kjs2.DivLatter);
							if (bolMarkS == null || bolMarkE == null) break;

							// Search backward for specified markStart
							int backSeek = kjb.lastIndexOf(bolMarkS, masterPos);
							// The start marker is searched backward from the key1 hit. One that
							// lies before pos belongs to text already handled, so this hit is
							// skipped and the search moves past key1.
							if (backSeek < pos) {
								if (ElvaTo.DebugNow) log(tmpHd+mainStr+" 'markS' NotFound: p1="
									+backSeek+" p00="+pos+", markS="+kjs2.DivFormer);
								pos = masterPos+binKey.Length;
								continue;
							}
							// Example: start marker "<div" at 100, key1 at 120, end marker
							// "</div>" at 150. "<!>" cuts 104..149, keeping both markers, while
							// "[!]" cuts 100..155.
							if (isBolKeys) backSeek += bolMarkS.Length;
							if (ElvaTo.DebugNow) log(tmpHd+mainStr+" adjusted, p1="+backSeek);

							// Search forward for specified markEnd
							int forwardSeek = kjb.indexOf(bolMarkE, masterPos+binKey.Length);
							if (forwardSeek < 0) {
								if (ElvaTo.DebugNow) log(tmpHd+mainStr+" 'markE' NotFound: "+kjs2.DivLatter);
								pos = masterPos+binKey.Length;
								continue;
							}
							// For "<!>" the end is the byte just before the end marker; for "[!]"
							// it is the marker's last byte.
							if (isBolKeys) forwardSeek --;
							else {
								forwardSeek += bolMarkE.Length;
								forwardSeek--;
							}
							if (ElvaTo.DebugNow) log(tmpHd+mainStr+" adjusted, p2="+forwardSeek);


							if (addReplStr == null) {
								if (!kjb.deleteBetween(backSeek, forwardSeek)) {
									// After a failed delete, scanning resumes just beyond the
									// range, including the kept end marker for "<!>".
									if (isBolKeys) pos = forwardSeek+1+bolMarkE.Length;
									else           pos = forwardSeek+1;
									continue; // fail deleteBetween
								}
								// After a delete, the byte at backSeek is the first one after the
								// cut. For "<!>" that is the kept end marker, so the cursor skips
								// over it.
								if (isBolKeys) pos = backSeek+bolMarkE.Length;
								else           pos = backSeek;
								retv ++;
								if (ElvaTo.DebugNow) log(tmpHd+mainStr+" Deleted, retv="+retv+", new p00="+pos);
								continue;
							}

							// In replace mode the buffer becomes the bytes before the range, then
							// the replacement, then the bytes after it. pos lands after the
							// replacement, plus the kept end marker for "<!>".
							KjByte kjp = new KjByte(kjb.duplicateBytes(0, backSeek));
							pos = backSeek;

							// append bolRepl---
							byte[] bolRepl = convToBinKey(addReplStr);
							if (bolRepl != null) {
								kjp.append(bolRepl);
								pos += bolRepl.Length;
							}

							// append-remain-bin
							kjp.append(kjb, forwardSeek+1);
							if (isBolKeys) pos += bolMarkE.Length;
							//---
							kjb.Copy(kjp);
							retv ++;
							if (ElvaTo.DebugNow) log(tmpHd+mainStr+" Replaced, retv="+retv+", new p00="+pos);
						} // ~ while
					}
				}

				//------------------------------
				// Section cut
				//
				if (mainStr.Equals("<<!>>", StringComparison.Ordinal)) {
					// "<<!>>" needs str2 to split on "§" into exactly four non-empty parts. These
					// go, with str1 and the buffer, to sectionCutter2, whose count is added to the
					// result. An exception is logged and adds nothing.
					string tmpHead2 = tmpHd+"[<<!>>-command]";
					int tmpRetv2 = 0;
					bool isDone = false;
					if (ElvaTo.DebugNow) log(tmpHead2+" Enter, key1="+str1);
					try {
						byte[] keyBin = convToBinKey(str1);
						if (keyBin.Length>=1) {
							string[] kystrsSrl = null;
							kystrsSrl = str2.Split('§');
							if (kystrsSrl.Length == 4
								&& kystrsSrl[0].Length>=1 && kystrsSrl[1].Length>=1
								&& kystrsSrl[2].Length>=1 && kystrsSrl[3].Length>=1) {
								isDone = true;
								tmpRetv2 = sectionCutter2(kystrsSrl[0], kystrsSrl[1],
									kystrsSrl[2], kystrsSrl[3], str1, kjb);
							}
						}
					} catch (Exception err) {
						isDone = true;
						eLog(tmpHead2+err.ToString());
					}
					if (isDone) {
						retv += tmpRetv2;
						if (ElvaTo.DebugNow) log(tmpHead2+" Done, "+tmpRetv2+" items DELETED, retv="+retv);
					}
				}
				//------------------------------

				//------------------------------
				// IFrame Blind
				//
				if (isHtml && mainStr.Equals("!IFR", StringComparison.Ordinal)) {
					// "!IFR" removes every iframe element whose opening tag contains str1. The tag
					// name is matched without regard to case.
					if (ElvaTo.DebugNow) log(tmpHd+"["+mainStr+"] Enter, key1="+str1);
					if (!KjString.isNOZLS(str1)) {
						int spos = 0;
						while(spos>=0) { // while-loop
							spos = kjb.indexOf_igC("<iframe", spos);
							if (spos<0) break;

							// The byte after "<iframe" must be a space, tab, CR or LF, so longer
							// names such as "<iframex" are passed over.
							if ((  kjb[spos+7] != 32 && kjb[spos+7] != 9
								&& kjb[spos+7] != 13 && kjb[spos+7] != 10)) {
								spos += 8;
								continue;
							}

							// 62 is '>', so spos2 marks the end of the opening tag.
							int spos2 = kjb.indexOf(spos+8, (byte)62);
							if (spos2<0) {
								spos = -1;
								continue;
							}
							// str1 is sought only inside the opening tag's attributes; otherwise
							// scanning resumes after that tag.
							if (kjb.indexOf(str1, spos+8, spos2-1)<0) {
								spos = spos2+1;
								continue;
							}
							int spos3 = kjb.indexOf_igC("</iframe>", spos2+1);
							if (spos3<0) {
								spos = -1;
								continue;
							}
							// "</iframe>" is 9 bytes, so +8 points at its closing '>', making the
							// whole element the inclusive range.
							spos3 += 8;
							if (!kjb.deleteBetween(spos, spos3)) {
								spos = -1; // BREAK
								continue;
							}
							// spos is not advanced after a delete, because the bytes that followed
							// the element now start at spos.
							retv ++;
							if (ElvaTo.DebugNow) log(tmpHd+"["+mainStr+"] DELETED, p0="+spos
								+" p2="+spos3+", retv="+retv);
						} // ~while-loop
					}
				}
				//------------------------------

				//------------------------------
				// Do Simple Tag Cut (EventList #1601 #1702)
				//
				if (isHtml && mainStr.Equals("!IMG", StringComparison.Ordinal)) {
					// ref lets dataCutter_simpleTag swap in a different buffer, which later rules
					// then use.
					retv += dataCutter_simpleTag(ref kjb, mainStr,
						"<img", str1, str2);
				}
				//------------------------------

				//------------------------------
				// Do Simple Tag Cut with Pre-filter (EventList #1604 #1704)
				//
				if (isHtml && mainStr.Equals("!TAG", StringComparison.Ordinal)) {
					// "!TAG" expects str1 as "tag♉key"; without '♉' the rule does nothing. For
					// example "div♉banner" searches "<div" tags for "banner".
					int kaomojiPos = str1.IndexOf('♉');
					if (kaomojiPos>=0) {
						string leftKey = str1.Substring(0, kaomojiPos);
						str1 = str1.Substring(kaomojiPos+1);
						string leftKey2 = "<" + leftKey;
						retv += dataCutter_simpleTag(ref kjb, mainStr,
							leftKey2, str1, str2);
					}
				}
				//------------------------------

				//------------------------------
				// Do Script Tag Cut Special (EventList #1604 #1704)
				//
				if (isHtml && mainStr.Equals("!SCR", StringComparison.Ordinal)) {
					// "!SCR" removes script elements whose body contains the key. An optional
					// "【...】" prefix lists host entries separated by "，" that exempt a page from
					// the rule.
					if (ElvaTo.DebugNow) log(tmpHd+"["+mainStr+"] Enter, key1="+str1);
					byte[] bKey1 = convToBinKey(str1);
					if (bKey1 != null) {
						string[] kstrs = null;
						// The loop body runs at most once and acts as a guarded if: when there is
						// no closing '】', str1 keeps its prefix and the original key stands.
						while (str1[0]=='【') { // >> Specifier Exist
							KjString kos = new KjString(str1);
							if (!kos.Divide("】", "")) break;
							kstrs = kos.DivFormer.Split(new char[] {'，'}, 1024, StringSplitOptions.RemoveEmptyEntries);
							// An empty key matches nothing.
							str1 = kos.DivLatter;
							bKey1 = (str1.Length > 0) ? convToBinKey(str1) : null;
							break;
						}

						// A null key (nothing left after the prefix) keeps the scan from starting.
						int spos2 = (bKey1 != null) ? 0 : -1;
						while(spos2>=0) { // while-loop
							spos2 = kjb.indexOf_igC("<script", spos2);
							if (spos2<0) break;

							// The byte after "<script" must be a space, tab or '>', so both
							// "<script>" and "<script src=...>" qualify.
							if (  kjb[spos2+7] != 32 && kjb[spos2+7] != 9
								&& kjb[spos2+7] != 62) {
								spos2 += 8;
								continue;
							}

							int sposM = kjb.indexOf(spos2+7, (byte)62);
							if (sposM<0) {
								spos2 = -1;
								continue;
							}
							// sposM now points at the first byte of the script body.
							sposM ++;

							int spos3 = kjb.indexOf_igC("</script>", sposM);
							if (spos3<0) {
								spos2 = -1;
								continue;
							}
							// The key must lie in the body, between the end of the opening tag and
							// the "</script>"; otherwise scanning jumps past that closing tag (9
							// bytes).
							if (kjb.indexOf(bKey1, sposM, spos3-1)<0) {
								spos2 = spos3+9;
								continue;
							}

							// Host entries are compared with remoteHostname, ignoring case: "^x"
							// exempts hosts starting with x, "$x" exempts hosts ending with x, and
							// a plain entry longer than 3 characters exempts an exact match.
							// Entries of one character are ignored.
							if (kstrs != null) {
								bool unmatch = false;
								for(int i=0; i<kstrs.Length; i++) {
									if (kstrs[i].Length>1) {
										if (kstrs[i][0]=='^') {
											string tmpstr = kstrs[i].Substring(1);
											if (insInf.netInfo.remoteHostname.StartsWith(tmpstr,
												StringComparison.OrdinalIgnoreCase))
											{
												unmatch = true;
												break;
											}
										}
										if (kstrs[i][0]=='$') {
											string tmpstr = kstrs[i].Substring(1);
											if (insInf.netInfo.remoteHostname.EndsWith(tmpstr,
												StringComparison.OrdinalIgnoreCase))
											{
												unmatch = true;
												break;
											}
										}
									}
									if (kstrs[i].Length>3 && kstrs[i][0]!='^' && kstrs[i][0]!='$') {
										if (insInf.netInfo.remoteHostname.Equals(kstrs[i],
											StringComparison.OrdinalIgnoreCase))
										{
											unmatch = true;
											break;
										}
									}
								}
								if (unmatch) {
									spos2 = spos3+9;
									continue;
								}
							}

							// spos3 now points at the final '>' of "</script>", so the delete
							// covers the whole element.
							spos3 += 8;
							if (!kjb.deleteBetween(spos2, spos3)) {
								spos2 = -1; // BREAK
								continue;
							}
							retv ++;
							if (ElvaTo.DebugNow) log(tmpHd+"["+mainStr+"] DELETED p0="+spos2
								+" p2="+spos3+", retv="+retv);
						} // ~while-loop
					}
				}
				//------------------------------

				//------------------------------
				// Do Script Tag-and-String Cut , ReplaceMode (EventList #1605 #1705)
				//
				if (isHtml && mainStr.Equals("!SCRTAG", StringComparison.Ordinal)
					&& !KjString.isNOZLS(str1)) {
					// "!SCRTAG" reads str1 as "[tag♉]key[♐»»replacement][¶¶¶pathprefix]". The
					// parts are peeled from the right: the path prefix first, then the
					// replacement, then the tag name, which defaults to "script".
					bool isTarget = true;

					int kamPos = str1.IndexOf("¶¶¶");
					if (kamPos>0) {
						string urlTarget = str1.Substring(kamPos+3);
						str1 = str1.Substring(0, kamPos);
						if (insInf.netInfo.UrlParts!=null) {
							// The path prefix is compared from the first "/" in UrlParts. With no
							// UrlParts or no "/", the rule applies.
							int urlpos = insInf.netInfo.UrlParts.indexOf("/");
							if (urlpos >= 0) {
								if (!insInf.netInfo.UrlParts.StartsWith(urlTarget, urlpos)) {
									if (ElvaTo.DebugNow) log(tmpHd+" NotForThis, target="+urlTarget
										+", UrlParts="+insInf.netInfo.UrlParts.String);
									isTarget = false;
								}
								else {
									if (ElvaTo.DebugNow) log(tmpHd+" isTarget, target="+urlTarget
										+", UrlParts="+insInf.netInfo.UrlParts.String);
								}
							}
						}
					}

					if (isTarget) {
						byte[] replBin = null;
						int replBinLen = 0;
						string replstr = null;
						int kamPos2 = str1.IndexOf("♐»»");
						if (kamPos2 > 0) {
							replstr = str1.Substring(kamPos2+3);
							str1 = str1.Substring(0, kamPos2);
						}

						string tagname = "script";
						int kaomojiPos2 = str1.IndexOf('♉');
						// The position must be above 0, so a leading '♉' leaves the tag name as
						// "script" and the '♉' stays in the key.
						if (kaomojiPos2 > 0) {
							tagname = str1.Substring(0, kaomojiPos2);
							str1 = str1.Substring(kaomojiPos2+1);
						}

						string tstr1 = "<"+tagname;
						string tstr2 = "</"+tagname+">";

						if (ElvaTo.DebugNow) log(tmpHd+"["+tagname+"]["+mainStr+"] Enter, key1="+str1);

						int spos3 = 0;
						while(spos3>=0) { // while-loop
							spos3 = kjb.indexOf_igC(tstr1, spos3);
							if (spos3<0) break;

							// The tag name must be followed by a space or tab, so a tag with no
							// attributes never matches; the key is looked for only in attributes.
							if (  kjb[spos3+tstr1.Length] != 32
								&& kjb[spos3+tstr1.Length] != 9) {
								spos3 = spos3+tstr1.Length+1;
								continue;
							}

							int sposM = kjb.indexOf(spos3+tstr1.Length+1, (byte)62);
							if (sposM<0) {
								spos3 = -1;
								continue;
							}
							if (kjb.indexOf(str1, spos3+tstr1.Length+1, sposM-1)<0) {
								spos3 = sposM+1;
								continue;
							}

							int spos4 = kjb.indexOf_igC(tstr2, sposM+1);
							if (spos4<0) {
								spos3 = -1;
								continue;
							}
							// spos4 becomes the last byte of the closing tag, so the range spans
							// the whole element.
							spos4 = spos4+tstr2.Length - 1;

							if (replstr!=null) {
								// The replacement bytes are built once per rule. If conversion
								// fails, "?" is used instead.
								if (replBin==null) {
									replBin = convToBinKey(replstr);
									if (replBin==null)
										replBin = convToBinKey("?");
									if (replBin!=null) replBinLen = replBin.Length;
								}

								// frontBytes holds the bytes before the element followed by the
								// replacement. remainLen counts the bytes after the element; when
								// it is 0, the buffer ends with the replacement.
								byte[] frontBytes = kjb.connect(0, spos3, false, replBin, 0, replBinLen);
								if (frontBytes==null)
									eLog(tmpHd+" KjByte.connect() error");

								int remainLen = kjb.Length - spos4 - 1;
								if (remainLen>0) {
									byte[] remainBytes = kjb.connect(spos4+1, remainLen,
										true, frontBytes, 0, -1);
									if (remainBytes==null)
										eLog(tmpHd+" KjByte.connect() error");
									kjb.Replace(remainBytes);
									retv ++;
									// Scanning resumes right after the inserted replacement so it
									// is not matched again.
									spos3 = spos3+replBinLen;
								}
								else {
									kjb.Replace(frontBytes);
									retv ++;
									spos3 = spos3+replBinLen;
								}

								if (ElvaTo.DebugNow) log(tmpHd+"["+tagname+"]["+mainStr+"] REPLACED p0="+spos3+", p1="
									+sposM+", p2="+spos4+", replBinLen="+replBinLen+", remainLen="
									+remainLen+", retv="+retv);

								continue;
							}

							// Without a replacement the element is deleted and scanning restarts
							// at the same offset.
							if (!kjb.deleteBetween(spos3, spos4)) {
								spos3 = -1; // BREAK
								continue;
							}
							retv ++;
							if (ElvaTo.DebugNow) log(tmpHd+"["+tagname+"]["+mainStr+"] DELETED p0="+spos3
								+" p2="+spos4+", retv="+retv);
						} // ~while-loop
					}
				}
				//------------------------------

				//------------------------------
				// Do Simple String Cut 2 (EventList #1603 #1603)
				//
				if (mainStr.StartsWith("Swap", StringComparison.Ordinal)) {
					//------------------------------
					// Search & Swap
					//
					if (mainStr.Equals("SwapAll_igC", StringComparison.Ordinal) ||
						mainStr.Equals("SwapAll_ssC", StringComparison.Ordinal) ||
						mainStr.Equals("SwapOnce_igC", StringComparison.Ordinal) ||
						mainStr.Equals("SwapOnce_ssC", StringComparison.Ordinal)) {
						// For these four commands str1 is a URL path prefix and str2 is
						// "search♐»»replacement", optionally with "¶¶¶contenttype" appended.
						// "_igC" ignores case in the search and "SwapOnce_" stops after the first
						// swap.
						if (ElvaTo.DebugNow) log(tmpHd+"["+mainStr+"] Enter, url-prefix=\""+str1
							+"\" keys=\""+str2+"\"");
						bool igC;
						bool onceMode = false;
						igC = false;
						if (mainStr.EndsWith("_igC", StringComparison.Ordinal)) igC = true;
						if (mainStr.StartsWith("SwapOnce_", StringComparison.Ordinal)) onceMode = true;
						// The do/while(false) runs once, and each break abandons the rule without
						// touching the buffer.
						do { // single pass, break = give up
							// check URI
							if (insInf.netInfo.UrlParts==null) break;
							int urlPos = insInf.netInfo.UrlParts.indexOf("/");
							if (urlPos < 0) break;
							if (!insInf.netInfo.UrlParts.StartsWith(str1, urlPos)) {
								if (ElvaTo.DebugNow)
									log(tmpHd+" NotForThis, "+insInf.netInfo.UrlParts.String);
								break;
							}
							KjString sp0 = new KjString(str2);
							bool isNotTarg = false;
							// Each path through the loop body breaks, so only one content-type
							// part is checked. An empty front part or a type under 3 characters
							// rejects the rule. An unknown content type lets it through, and a
							// leading '!' turns the check into "anything but this type".
							while(sp0.Divide("¶¶¶", "")) {
								string tmpctstr = sp0.DivLatter;
								sp0.useFormer();
								if (sp0.NOZLS) {
									isNotTarg = true;
									break;
								}
								if (tmpctstr==null) { isNotTarg = true; break; }
								if (tmpctstr.Length < 3) { isNotTarg = true; break; }
								if (insInf.netInfo.contentType==null) break;
								// Inverse content-type if '!'
								bool doInv = false;
								if (tmpctstr[0]=='!') {
									doInv = true;
									tmpctstr = tmpctstr.Substring(1);
								}
								if (doInv) {
									if (!insInf.netInfo.contentType.Equals(tmpctstr, StringComparison.OrdinalIgnoreCase))
										break;
									isNotTarg = true;
									break;
								}
								if (insInf.netInfo.contentType.Equals(tmpctstr, StringComparison.OrdinalIgnoreCase))
									break;
								isNotTarg = true; break;
							}
							if (isNotTarg) {
								if (ElvaTo.DebugNow) log(tmpHd+" NotForThis, cType Unmatch, "+insInf.netInfo.contentType);
								break;
							}

							// Get KeyStrings
							if (!sp0.Divide("♐»»", null)) break;
							str1 = sp0.DivFormer;
							str2 = sp0.DivLatter;

							byte[] key1 = null;
							byte[] skey1 = null;
							// For ignore-case searches both an upper-case and a lower-case form of
							// the key are built with the invariant culture and passed to
							// indexOf_W.
							if (igC) {
								key1 = convToBinKey(str1.ToUpper(
									CultureInfo.InvariantCulture));
								if (key1==null) break;
								skey1 = convToBinKey(str1.ToLower(
									CultureInfo.InvariantCulture));
								if (skey1==null) break;
							}
							else {
								key1 = convToBinKey(str1);
								if (key1==null) break;
							}

							byte[] key2 = null;
							int pos2 = 0;
							while(true) {
								int pos3;
								if (igC) pos3 = kjb.indexOf_W(key1, skey1, pos2);
								else     pos3 = kjb.indexOf(key1, pos2);
								if (pos3<0) break;
								if (key2==null) {
									key2 = convToBinKey(str2);
									if (key2==null) break;
								}
								// Swap steps: copy the bytes before the match, drop everything
								// through the match's end, then prepend the replacement and the
								// copied front. Example: "xxABCyy" with "ABC"→"Z" gives "xxZyy",
								// and the next search starts at 3, after the replacement.
								byte[] frontBytes = kjb.duplicateBytes(0, pos3);
								kjb.moveStartPos(pos3+key1.Length);
								kjb.prepend(key2, 0, key2.Length);
								if (frontBytes!=null) {
									kjb.prepend(frontBytes, 0, frontBytes.Length);
									pos2 = frontBytes.Length+key2.Length;
								}
								else pos2 = key2.Length;
								retv ++;
								if (ElvaTo.DebugNow) log(tmpHd+"["+mainStr+"] Swapped, p0="
									+pos3+", retv="+retv+", next swPos="+pos2);
								if (onceMode) break;
							} // ~while
						} while(false);
					}
					else {
						//------------------------------

						if (ElvaTo.DebugNow) log(tmpHd+"["+mainStr+"] Enter, key1=\""+str1
							+"\" key2=\""+str2+"\"");

						// Cut Mode
						bool loopMode = true;
						// Any other command starting with "Swap" lands here with no URL or
						// content-type check. "SwapOnce" swaps once and every other name swaps
						// every match.
						if (mainStr.Equals("SwapOnce", StringComparison.Ordinal)) loopMode = false;

						byte[] key1_t = convToBinKey(str1);                  // <SearchKey>
						byte[] key2_t = convToBinKey(str2);                  // <ReplaceKey> or ?
						// Both the search key and the replacement must convert, otherwise the rule
						// is skipped.
						if (key1_t!=null && key2_t!=null) {
							int pos4 = 0;
							do { // ~while(loopMode)
								int pos5 = kjb.indexOf(key1_t, pos4);
								if (pos5<0) break;

								byte[] frontBytes = kjb.duplicateBytes(0, pos5);
								kjb.moveStartPos(pos5+key1_t.Length);
								kjb.prepend(key2_t, 0, key2_t.Length);
								if (frontBytes!=null) {
									kjb.prepend(frontBytes, 0, frontBytes.Length);
									pos4 = frontBytes.Length+key2_t.Length;
								}
								else pos4 = key2_t.Length;

								retv ++;
								if (ElvaTo.DebugNow) log(tmpHd+"["+mainStr+"] Swapped, retv="+retv);
							} while(loopMode);
						}
					}
				}
				//------------------------------

				//------------------------------
				// Do Simple Anchor-Tag Link Cut (EventList #1600 #1701)
				//
				if (isHtml && mainStr.Equals("!A", StringComparison.Ordinal)) {
					// "!A" removes each anchor element whose opening tag contains str1, or
					// replaces it with str2 when str2 is not null. str1 is encoded as plain UTF-8,
					// not through convToBinKey.
					if (ElvaTo.DebugNow) log(tmpHd+"["+mainStr+"] Enter, key1="+str1
						+", key2="+str2);
					byte[] bKey2A = ByteConv.ToUtf8(str1);
					// This continue moves to the next rule of the outer loop.
					if (bKey2A == null) continue; // loop to next-iteration

					byte[] key2_bin = null;
					int key2_binLen = 0;

					int apos2 = 0;
					while(apos2>=0) { // while-loop
						apos2 = kjb.indexOf(bKey2A, apos2);
						if (apos2<0) break; // string-loop

						// The nearest "<a" before the hit is taken as the start of the element.
						int apos3 = kjb.lastIndexOf_igC("<a", apos2);
						if (apos3<0) {
							apos2 += bKey2A.Length;
							continue;
						}

						// When "<a" is not followed by whitespace, as in "<abbr", earlier "<a"
						// matches are tried until one is; if none is found the hit is skipped.
						if (  kjb[apos3+2] != 32 && kjb[apos3+2] != 9
							&& kjb[apos3+2] != 13 && kjb[apos3+2] != 10)
						{
							for(;;) {
								if (kjb[apos3+2] == 32 || kjb[apos3+2] == 9
									|| kjb[apos3+2] == 13 || kjb[apos3+2] == 10) break;
								apos3 = kjb.lastIndexOf_igC("<a", apos3-1);
								if (apos3<0) break;
							}
							if (apos3<0) {
								apos2 += bKey2A.Length;
								continue;
							}
						}

						// A '>' between "<a" and the hit means the opening tag closed before the
						// key, so the key is not inside its attributes and the hit is skipped.
						int aposGt = kjb.lastIndexOf('>', apos2);
						if (aposGt > apos3) {
							apos2 += bKey2A.Length;
							continue;
						}

						int apos4 = kjb.indexOf_igC("</a>", apos2);
						if (apos4<0) {
							apos2 = -1;
							continue;
						}
						// +3 points at the final '>' of "</a>", the inclusive end of the element.
						apos4 += 3;

						if (str2!=null) {
							// Replace
							if (key2_bin==null) {
								// The replacement is converted once per rule, with "?" as a
								// fallback when str2 does not convert.
								key2_bin = convToBinKey(str2);
								if (key2_bin == null)
									key2_bin = convToBinKey("?");
								if (key2_bin != null)
									key2_binLen = key2_bin.Length;
							}

							byte[] frontBytes = kjb.connect(0, apos3, false, key2_bin, 0, key2_binLen);
							if (frontBytes==null)
								eLog(tmpHd+" KjByte.connect() error");

							int remainLen = kjb.Length - apos4 - 1;
							if (remainLen>0) {
								byte[] remainBytes = kjb.connect(apos4+1, kjb.Length-apos4-1,
									true, frontBytes, 0, -1);
								if (remainBytes==null)
									eLog(tmpHd+" KjByte.connect() error");
								kjb.Replace(remainBytes);
								retv ++;
								apos2 = apos3 + key2_binLen;
							}
							else {
								kjb.Replace(frontBytes);
								retv ++;
								apos2 = apos3 + key2_binLen;
							}

							if (ElvaTo.DebugNow) log(tmpHd+"["+mainStr+"] REPLACED p0="+apos2+", p1="+apos3
								+", p2="+apos4+", key2_binLen="+key2_binLen+", remainLen="+remainLen+", retv="+retv);

							continue;
						}

						if (!kjb.deleteBetween(apos3, apos4)) {
							apos2 = -1; // BREAK
							continue;
						}
						retv ++;
						if (ElvaTo.DebugNow) log(tmpHd+"["+mainStr+"] DELETED p0="+apos2
							+", "+apos3+"～"+apos4+", retv="+retv);
						// After a delete the search restarts where the element began, which now
						// holds the byte after it.
						apos2 = apos3;
					} // ~while-loop
				}
				//------------------------------
			}
			//------------------------------
			if (ElvaTo.DebugNow) log(tmpHd+" End, retv="+retv);
			// The result adds up every cut, replacement and swap made by all rules in this call.
			return retv;
		}
	}
}
