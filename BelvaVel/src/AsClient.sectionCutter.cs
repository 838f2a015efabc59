/*
 * Removes or replaces marked sections of a markup byte buffer in place and returns how many it
 * changed. sectionCutter takes its rule from key: a URL filter, replacement text, a
 * contains-condition, an encoding prefix, an attribute kind and a match mode. It then visits each
 * opening tag named tagName and reads the chosen attribute with divCutter2_getId. When that
 * attribute matches, it finds the closing tag by counting nested tags of the same name, and
 * deletes or replaces the whole element, or only its contents in inner mode. sectionCutter2 makes
 * a simpler pass with tag delimiters given by the caller, and picks an element when the key
 * appears anywhere in its opening tag.
 */
using System;
using TorveNix;

namespace BelvaVel
{
	public partial class AsClient
	{
		/// <summary>
		/// The key's suffix markers are stripped from the end in a fixed order: URL, then
		/// replacement, then condition. So they must appear in the reverse order. For example,
		/// "class:ad♎♎promo♐»»X¶¶¶/news" yields urlStartsWith "/news", replaceStr "X", ifContains
		/// "promo" and key "class:ad".
		/// </summary>
		private int sectionCutter(AsClient.InsideInfo insInf, string tagName, string key, string endTag, KjByte kjb, bool innerMode)
		{
			string logKey = "[sectionCutter]";
			int result = 0;
			string enc = "UTF-8";
			if (ElvaTo.DebugNow)
			{
				logKey += "[" + tagName + "][" + key + "]";
				this.log(logKey + " Enter, key=\"" + key + "\", innerMode=" + innerMode);
			}
			if (key == null)
			{
				return result;
			}
			string urlStartsWith = null;
			// The URL marker is honoured only at index 4 or later. Its tail is compared against
			// UrlParts from the first '/' onward. If UrlParts is null or has no '/', the rule
			// applies regardless of URL.
			int num = key.IndexOf("¶¶¶", StringComparison.Ordinal);
			if (num >= 4)
			{
				urlStartsWith = key.Substring(num + 3);
				key = key.Substring(0, num);
				if (insInf.netInfo.UrlParts != null)
				{
					int num16 = insInf.netInfo.UrlParts.indexOf("/");
					if (num16 >= 0)
					{
						if (!insInf.netInfo.UrlParts.StartsWith(urlStartsWith, num16))
						{
							if (ElvaTo.DebugNow)
							{
								this.log(logKey + " NotForThis, " + insInf.netInfo.UrlParts.String);
							}
							return 0;
						}
						if (ElvaTo.DebugNow)
						{
							this.log(string.Concat(new string[]
							{
								logKey,
								" UrlParts=",
								insInf.netInfo.UrlParts.String,
								" urlStartsWith=",
								urlStartsWith
							}));
						}
					}
				}
			}
			string replaceStr = null;
			byte[] replaceKey = null;
			// Everything after this marker becomes the replacement. A condition placed after it
			// would therefore be swallowed into replaceStr.
			num = key.IndexOf("♐»»");
			if (num > 0)
			{
				replaceStr = key.Substring(num + 3);
				key = key.Substring(0, num);
				if (ElvaTo.DebugNow)
				{
					this.log(string.Concat(new string[]
					{
						logKey,
						" key=\"",
						key,
						"\" replaceStr=\"",
						replaceStr,
						"\""
					}));
				}
			}
			string ifContains = null;
			byte[] binKey = null;
			bool negMode = false;
			num = key.IndexOf("♎♎");
			if (num > 0)
			{
				ifContains = key.Substring(num + 2);
				// The leading negation character counts only when more text follows it. A lone
				// negation character is kept as the literal search text.
				if (ifContains.Length > 1 && ifContains[0] == '☍')
				{
					negMode = true;
					ifContains = ifContains.Substring(1);
				}
				key = key.Substring(0, num);
				if (ElvaTo.DebugNow)
				{
					this.log(string.Concat(new string[]
					{
						logKey,
						" key=\"",
						key,
						"\" ifContains=\"",
						ifContains,
						"\""
					}));
				}
			}
			// The ">>>name:" prefix overrides the default UTF-8 used to read tags. The colon must
			// be at index 4 or later, so the name is never empty.
			if (key.StartsWith(">>>"))
			{
				int num2 = key.IndexOf(':', 3);
				if (num2 >= 4)
				{
					enc = key.Substring(3, num2 - 3);
					if (ElvaTo.DebugNow)
					{
						this.log(logKey + " encType=\"" + enc + "\"");
					}
					key = key.Substring(num2 + 1);
				}
			}
			string clsIdName = null;
			int kind = 0;
			// Inner mode accepts only the double-colon prefixes (kinds 17 to 25, 0x11 to 0x19),
			// and normal mode only the single-colon ones (1 to 9). A single-colon key in inner
			// mode leaves kind 0, so the method returns 0 without scanning.
			if (innerMode)
			{
				if (key.StartsWith("id::", StringComparison.OrdinalIgnoreCase))
				{
					kind = 17;
					clsIdName = key.Substring(4);
				}
				else if (key.StartsWith("class::", StringComparison.OrdinalIgnoreCase))
				{
					kind = 18;
					clsIdName = key.Substring(7);
				}
				else if (key.StartsWith("summary::", StringComparison.OrdinalIgnoreCase))
				{
					kind = 19;
					clsIdName = key.Substring(9);
				}
				else if (key.StartsWith("style::", StringComparison.OrdinalIgnoreCase))
				{
					kind = 20;
					clsIdName = key.Substring(7);
				}
				else if (key.StartsWith("classid::", StringComparison.OrdinalIgnoreCase))
				{
					kind = 21;
					clsIdName = key.Substring(9);
				}
				else if (key.StartsWith("codebase::", StringComparison.OrdinalIgnoreCase))
				{
					kind = 22;
					clsIdName = key.Substring(10);
				}
				else if (key.StartsWith("name::", StringComparison.OrdinalIgnoreCase))
				{
					kind = 23;
					clsIdName = key.Substring(6);
				}
				else if (key.StartsWith("type::", StringComparison.OrdinalIgnoreCase))
				{
					kind = 24;
					clsIdName = key.Substring(6);
				}
				else if (key.StartsWith("src::", StringComparison.OrdinalIgnoreCase))
				{
					kind = 25;
					clsIdName = key.Substring(5);
				}
			}
			else if (key.StartsWith("id:", StringComparison.OrdinalIgnoreCase))
			{
				kind = 1;
				clsIdName = key.Substring(3);
			}
			else if (key.StartsWith("class:", StringComparison.OrdinalIgnoreCase))
			{
				kind = 2;
				clsIdName = key.Substring(6);
			}
			else if (key.StartsWith("summary:", StringComparison.OrdinalIgnoreCase))
			{
				kind = 3;
				clsIdName = key.Substring(8);
			}
			else if (key.StartsWith("style:", StringComparison.OrdinalIgnoreCase))
			{
				kind = 4;
				clsIdName = key.Substring(6);
			}
			else if (key.StartsWith("classid:", StringComparison.OrdinalIgnoreCase))
			{
				kind = 5;
				clsIdName = key.Substring(8);
			}
			else if (key.StartsWith("codebase:", StringComparison.OrdinalIgnoreCase))
			{
				kind = 6;
				clsIdName = key.Substring(9);
			}
			else if (key.StartsWith("name:", StringComparison.OrdinalIgnoreCase))
			{
				kind = 7;
				clsIdName = key.Substring(5);
			}
			else if (key.StartsWith("type:", StringComparison.OrdinalIgnoreCase))
			{
				kind = 8;
				clsIdName = key.Substring(5);
			}
			else if (key.StartsWith("src:", StringComparison.OrdinalIgnoreCase))
			{
				kind = 9;
				clsIdName = key.Substring(4);
			}
			if (kind < 1)
			{
				return result;
			}
			int mMode = 0;
			// The loop body runs at most once. '^' selects prefix match, '$' suffix match, '*'
			// substring match, and no marker means exact match. A name of one character, such as
			// "^", is kept literally as an exact name.
			while (clsIdName.Length > 1)
			{
				if (clsIdName[0] == '^')
				{
					mMode = 1;
					clsIdName = clsIdName.Substring(1);
					break;
				}
				if (clsIdName[0] == '$')
				{
					mMode = 2;
					clsIdName = clsIdName.Substring(1);
					break;
				}
				if (clsIdName[0] != '*')
				{
					break;
				}
				mMode = 3;
				clsIdName = clsIdName.Substring(1);
				break;
			}
			if (ElvaTo.DebugNow)
			{
				this.log(string.Concat(new object[]
				{
					logKey,
					" clsIdName=\"",
					clsIdName,
					"\", mMode=",
					mMode,
					", key=\"",
					key,
					"\", kind=0x",
					kind.ToString("X")
				}));
			}
			num = 0;
			while (true)
			{
				// tagName is also compared at the position of a '<' in the nesting scan, so it is
				// expected to include the leading '<'. Each pass finds the next opening tag at or
				// after num.
				int num5 = kjb.indexOf_igC(tagName, num);
				if (num5 < 0)
				{
					break;
				}
				int num6 = kjb.indexOf(num5 + tagName.Length, (byte)'>');
				if (num6 < 0)
				{
					break;
				}
				new KjString(kjb.getAs(enc, num5, num6 - num5 + 1));
				// Tags too short to carry the attribute are skipped. With tagName "<div", the tag
				// "<div a=b>" has its '>' at 8, which is below 4+5, so it is passed over. "<div
				// id=x>" has its '>' at 9 and is examined.
				if (num6 < num5 + tagName.Length + 5)
				{
					num = num6 + 1;
				}
				else
				{
					// The byte right after the name must be a space, tab, CR or LF. This keeps
					// "<divx" and similar longer names from matching.
					byte b = kjb[num5 + tagName.Length];
					if (b != 32 && b != 9 && b != 13 && b != 10)
					{
						if (ElvaTo.DebugNow)
						{
							KjString kjString = new KjString(kjb.getAs(enc, num5, num6 - num5 + 1));
							this.log(string.Concat(new string[]
							{
								logKey,
								" SP/HT/CR/LF以外 \"",
								b.ToString(),
								"\", div=",
								kjString.String
							}));
						}
						num = num6 + 1;
					}
					else
					{
						KjString kjString2 = new KjString(kjb.getAs(enc, num5, num6 - num5 + 1));
						string tagId = null;
						// Kinds n and n+16 read the same attribute; the two families differ only
						// in inner mode.
						if (kind == 1 || kind == 17)
						{
							tagId = this.divCutter2_getId(kjString2.String, "id");
						}
						else if (kind == 2 || kind == 18)
						{
							tagId = this.divCutter2_getId(kjString2.String, "class");
						}
						else if (kind == 3 || kind == 19)
						{
							tagId = this.divCutter2_getId(kjString2.String, "summary");
						}
						else if (kind == 4 || kind == 20)
						{
							tagId = this.divCutter2_getId(kjString2.String, "style");
						}
						else if (kind == 5 || kind == 21)
						{
							tagId = this.divCutter2_getId(kjString2.String, "classid");
						}
						else if (kind == 6 || kind == 22)
						{
							tagId = this.divCutter2_getId(kjString2.String, "codebase");
						}
						else if (kind == 7 || kind == 23)
						{
							tagId = this.divCutter2_getId(kjString2.String, "name");
						}
						else if (kind == 8 || kind == 24)
						{
							tagId = this.divCutter2_getId(kjString2.String, "type");
						}
						else if (kind == 9 || kind == 25)
						{
							tagId = this.divCutter2_getId(kjString2.String, "src");
						}
						if (tagId == null)
						{
							num = num6 + 1;
						}
						else
						{
							bool matched = false;
							// Exact matching (mode 0) is case-sensitive. The prefix, suffix and
							// substring modes ignore case.
							if (mMode == 0)
							{
								if (tagId.Equals(clsIdName))
								{
									matched = true;
								}
							}
							else if (mMode == 1)
							{
								if (tagId.StartsWith(clsIdName, StringComparison.OrdinalIgnoreCase))
								{
									matched = true;
								}
							}
							else if (mMode == 2)
							{
								if (tagId.EndsWith(clsIdName, StringComparison.OrdinalIgnoreCase))
								{
									matched = true;
								}
							}
							else if (mMode == 3 && tagId.IndexOf(clsIdName, StringComparison.OrdinalIgnoreCase) >= 0)
							{
								matched = true;
							}
							if (!matched)
							{
								num = num6 + 1;
							}
							else
							{
								if (ElvaTo.DebugNow)
								{
									this.log(string.Concat(new object[]
									{
										logKey,
										" deleting... kind=",
										kind,
										" mMode=",
										mMode,
										" tagId=",
										tagId,
										" clsIdName=",
										clsIdName
									}));
								}
								// depth counts the same-named tags opened inside the section.
								// The first closing endTag seen at depth 0 ends the section.
								int i = num6 + 1;
								int depth = 0;
								int num8 = -1;
								while (true)
								{
									// The scan jumps from '<' to '<' and stops without a section
									// end if none is left.
									int num9 = kjb.indexOf(i, (byte)'<');
									if (num9 < 0)
									{
										break;
									}
									// Byte 47 is '/'. endTag is compared right after "</", so it
									// holds only the bare name. At depth 0, num8 is set to the
									// index of the last byte of that name.
									if (kjb[num9 + 1] == 47)
									{
										if (kjb.isStartsWith_igC(endTag, num9 + 2))
										{
											if (depth < 1)
											{
												num8 = num9 + 1 + endTag.Length;
												break;
											}
											depth--;
											i = num9 + 2 + endTag.Length;
										}
										i = num9 + 2;
									}
									else
									{
										num9++;
										// num9 was advanced past the '<', so subtracting 1
										// compares tagName at the '<' itself.
										if (kjb.isStartsWith_igC(tagName, num9 - 1))
										{
											int num13 = num9 - 1 + tagName.Length;
											// A nested opening tag raises the depth only when its
											// name is followed by space, tab, CR, LF or '>'.
											if (kjb[num13] == 32 || kjb[num13] == 9 || kjb[num13] == 13 || kjb[num13] == 10 || kjb[num13] == 62)
											{
												depth++;
												i = kjb.indexOf(num13, (byte)'>');
												if (i < 0)
												{
													break;
												}
												i++;
											}
											else
											{
												i = kjb.indexOf(num13 + 1, (byte)'>');
												if (i < 0)
												{
													break;
												}
												i++;
											}
										}
										bool dlSkipped = false;
										// A "<dl" followed by a space, tab or '>' is jumped over
										// up to its "</dl>". Tags inside it are not counted toward
										// depth.
										if (kjb.isStartsWith_igC("dl", num9))
										{
											int i2 = num9 + 2;
											if (kjb[i2] == 32 || kjb[i2] == 9 || kjb[i2] == 62)
											{
												i2 = kjb.indexOf_igC("</dl>", i2 + 1);
												if (i2 >= 0)
												{
													num9 = i2 + 3;
													dlSkipped = true;
												}
											}
										}
										// Comment bodies are skipped up to "-->", so tags written
										// inside comments neither open nor close the section.
										if (!dlSkipped && kjb.isStartsWith_igC("!--", num9))
										{
											int j = kjb.indexOf_igC("-->", num9 + 3);
											if (j >= 0)
											{
												num9 = j + 2;
											}
										}
										// The scan resumes after the next '>' from num9. For a
										// skipped dl or comment, that is the '>' ending "</dl>" or
										// "-->".
										i = kjb.indexOf(num9, (byte)'>');
										if (i < 0)
										{
											break;
										}
										i++;
									}
								}
								// When no closing tag is found, only this opening tag is skipped
								// and the search continues after it.
								if (num8 < 0)
								{
									num = num6 + 1;
								}
								else
								{
									// The condition text is converted once and cached in binKey.
									// It is searched between the tag start and num8. Without
									// negMode the section is kept when the text is absent. With
									// negMode it is kept when the text is present.
									if (ifContains != null)
									{
										if (binKey == null)
										{
											binKey = convToBinKey(ifContains);
										}
										if (kjb.indexOf(binKey, num5, num8) < 0)
										{
											if (ElvaTo.DebugNow)
											{
												this.log(string.Concat(new object[]
												{
													logKey,
													" NotFound ",
													ifContains,
													", negMode=",
													negMode
												}));
											}
											if (!negMode)
											{
												num = num8 + 1;
												continue;
											}
										}
										else
										{
											if (ElvaTo.DebugNow)
											{
												this.log(string.Concat(new object[]
												{
													logKey,
													" Found ",
													ifContains,
													", negMode=",
													negMode
												}));
											}
											if (negMode)
											{
												num = num8 + 1;
												continue;
											}
										}
									}
									// Inner mode narrows the range. The start moves to just after
									// the opening tag's '>'. The end moves to just before the last
									// '<' that lastIndexOf finds between num8 and num5. The tags
									// survive and only their contents go.
									if (innerMode)
									{
										int num10 = kjb.indexOf(num5, (byte)'>');
										if (num10 < 0)
										{
											num = num5;
											continue;
										}
										num10++;
										int num11 = kjb.lastIndexOf((byte)'<', num8, num5);
										if (num11 < 1)
										{
											num = num5;
											continue;
										}
										num11--;
										num5 = num10;
										num8 = num11;
									}
									// After a deletion, scanning resumes at num5. The content that
									// moved into that position is examined next, so adjacent
									// matching sections are all found.
									if (replaceStr == null)
									{
										if (kjb.deleteBetween(num5, num8))
										{
											result++;
										}
										num = num5;
									}
									else
									{
										// The buffer is rebuilt as the bytes before num5, then the
										// replacement, then the bytes after num8. num is advanced
										// past the inserted bytes so the replacement is never
										// rescanned. If convToBinKey returns null, the section is
										// simply dropped. replaceKey is cached for later matches.
										KjByte kjByte = new KjByte(kjb.duplicateBytes(0, num5));
										num = num5;
										if (replaceKey == null)
										{
											replaceKey = convToBinKey(replaceStr);
										}
										if (replaceKey != null)
										{
											kjByte.append(replaceKey);
											num += replaceKey.Length;
										}
										kjByte.append(kjb, num8 + 1);
										kjb.Copy(kjByte);
										result++;
									}
									if (ElvaTo.DebugNow)
									{
										this.log(string.Concat(new string[]
										{
											logKey,
											" delete/replace, tagId=",
											tagId,
											", key=",
											key
										}));
									}
								}
							}
						}
					}
				}
			}
			if (ElvaTo.DebugNow)
			{
				this.log(logKey + KjString.str_End);
			}
			return result;
		}

		/// <summary>
		/// Returns the value of attribute elementName found in the tag text src, or null when there
		/// is no usable value.
		/// </summary>
		private string divCutter2_getId(string src, string elementName)
		{
			string attrValue = null;
			KjString kjString = new KjString(src);
			// The name is searched case-insensitively. An occurrence not followed by '=' (after
			// spaces or tabs), or one that ends a longer attribute name (DivideKey_igC takes a name
			// only at the start or after a blank), is passed over and the next one is tried.
			while (kjString.DivideKey_igC(elementName))
			{
				kjString.useLatter();
				kjString.TrimStart(new char[]
				{
					' ',
					'\t'
				});
				// A double-quoted value is tried first, then a single-quoted one. Otherwise the
				// value runs up to the first space, tab, '>' or '"', so `class=ad-box>` gives
				// "ad-box". If none of these follows, the loop ends and null is returned.
				if (kjString[0] == '=')
				{
					string word = kjString.get_oneWord(1, " \t", "\"");
					if (word != null)
					{
						attrValue = word;
						break;
					}
					word = kjString.get_oneWord(1, " \t", "'");
					if (word != null)
					{
						attrValue = word;
						break;
					}
					kjString.TrimStart(new char[]
					{
						'=',
						' ',
						'\t'
					});
					int num = kjString.indexOfAny(" \t>\"", 0);
					if (num < 0)
					{
						break;
					}
					kjString.substring(0, num, true);
					attrValue = kjString.String;
					break;
				}
			}
			return attrValue;
		}

        /// <summary>
        /// Deletes every element whose opening tag (openTag up to tagE) contains key, ignoring
        /// case, and returns the deletion count. For example, with tagS "&lt;", tagE "&gt;",
        /// elemName "table" and elemName2 "/table", the text "&lt;table
        /// class=ad&gt;&lt;table&gt;&lt;tr&gt;&lt;/tr&gt;&lt;/table&gt;&lt;/table&gt;" with key
        /// "ad" is cut from 0 to 47. The inner "&lt;table&gt;" raises depth to 1, the first
        /// "&lt;/table&gt;" at 32 lowers it to 0, and the one at 40 ends the section at its last
        /// byte.
        /// </summary>
        private int sectionCutter2(string tagS, string tagE, string elemName, string elemName2, string key, KjByte kjb)
        {
            string logKey = "[sectionCutter2][" + elemName + "]";
            int result = 0;
            if (ElvaTo.DebugNow)
            {
                this.log(string.Concat(new string[]
                {
                    logKey,
                    KjString.str_Enter,
                    ", key=\"",
                    key,
                    "\""
                }));
            }
            if (key == null)
            {
                return result;
            }
            // Tags are read as US-ASCII unless a ">>>name:" prefix on key names another encoding.
            string enc = "US-ASCII";
            string openTag = tagS + elemName;
            string closeTag = elemName2 + tagE;
            if (key.StartsWith(">>>"))
            {
                int num = key.IndexOf(':', 3);
                if (num >= 4)
                {
                    enc = key.Substring(3, num - 3);
                    if (ElvaTo.DebugNow)
                    {
                        this.log(logKey + " encType=\"" + enc + "\"");
                    }
                    key = key.Substring(num + 1);
                }
            }
            int num2 = 0;
            for (; ; )
            {
                int num3 = kjb.indexOf_igC(openTag, num2);
                if (num3 < 0)
                {
                    break;
                }
                int num4 = kjb.indexOf_igC(tagE, num3 + openTag.Length);
                if (num4 < 0)
                {
                    break;
                }
                new KjString(kjb.getAs(enc, num3, num4 - num3 + tagE.Length));
                // An opening tag must have at least two bytes between the name and tagE, and its
                // next byte must be a space or tab. Otherwise the search moves past its tagE.
                if (num4 < num3 + openTag.Length + 2)
                {
                    num2 = num4 + tagE.Length;
                }
                else if (kjb[num3 + openTag.Length] != 32 && kjb[num3 + openTag.Length] != 9)
                {
                    num2 = num4 + tagE.Length;
                }
                else
                {
                    KjString kjString = new KjString(kjb.getAs(enc, num3, num4 - num3 + tagE.Length));
                    // key is searched as plain text anywhere in the opening tag, not as an
                    // attribute value.
                    if (kjString.indexOf_igC(0, key) < 0)
                    {
                        num2 = num4 + tagE.Length;
                    }
                    else
                    {
                        if (ElvaTo.DebugNow)
                        {
                            this.log(string.Concat(new string[]
                            {
                                logKey,
                                " ",
                                openTag,
                                " deleting... key=",
                                key
                            }));
                        }
                        int num5 = num4 + tagE.Length;
                        int num6 = 0;
                        int num7 = -1;
                        while (true)
                        {
                            int num8 = kjb.indexOf_igC(tagS, num5);
                            if (num8 < 0)
                            {
                                break;
                            }
                            // The closing sequence is tagS followed immediately by closeTag.
                            if (kjb.isStartsWith_igC(closeTag, num8 + tagS.Length))
                            {
                                // At depth 0, num7 becomes the index of the last byte of the
                                // closing sequence tagS+closeTag.
                                if (num6 < 1)
                                {
                                    num7 = num8 + tagS.Length + closeTag.Length - 1;
                                    break;
                                }
                                num6--;
                                num5 = num8 + tagS.Length + closeTag.Length;
                            }
                            else
                            {
                                num8 += tagS.Length;
                                if (kjb.isStartsWith_igC(elemName, num8))
                                {
                                    int num9 = num8 + elemName.Length;
                                    // A nested opening tag counts toward depth when its name is
                                    // followed by a space, tab, '>' (62) or backslash (92). Every
                                    // other tag is skipped past its tagE.
                                    if (kjb[num9] == 32 || kjb[num9] == 9 || kjb[num9] == 62 || kjb[num9] == 92)
                                    {
                                        num6++;
                                        num5 = kjb.indexOf_igC(tagE, num9);
                                        if (num5 < 0)
                                        {
                                            break;
                                        }
                                        num5 += tagE.Length;
                                    }
                                    else
                                    {
                                        num5 = kjb.indexOf_igC(tagE, num9);
                                        if (num5 < 0)
                                        {
                                            break;
                                        }
                                        num5 += tagE.Length;
                                    }
                                }
                                else
                                {
                                    num5 = kjb.indexOf_igC(tagE, num8);
                                    if (num5 < 0)
                                    {
                                        break;
                                    }
                                    num5 += tagE.Length;
                                }
                            }
                        }
                        // Without a closing sequence, only this opening tag is skipped.
                        if (num7 < 0)
                        {
                            num2 = num4 + tagE.Length;
                        }
                        else
                        {
                            if (kjb.deleteBetween(num3, num7))
                            {
                                result++;
                            }
                            if (ElvaTo.DebugNow)
                            {
                                this.log(string.Concat(new string[]
                                {
                                    logKey,
                                    " ",
                                    openTag,
                                    " deleted, elemName=",
                                    elemName,
                                    ", key=",
                                    key
                                }));
                            }
                            // The search restarts at the deletion point, so content that moved up
                            // is checked too.
                            num2 = num3;
                        }
                    }
                }
            }
            // This end message is written whether or not debugging is on.
            this.log(logKey + KjString.str_End);
            return result;
        }

	}
}
