/*
 * Removes whole HTML elements from a byte buffer by rule: each rule names a tag kind and either an
 * attribute pattern or a keyword, and the element around the keyword (nested same-name elements
 * included) is deleted or, for division rules, optionally replaced. trCutter reads table and row
 * rules from netInfo.antiad_trCut. divCutter_kwd and divCutter2 read the same antiad_divCut list;
 * the first handles keyword rules and the second passes attribute rules to sectionCutter.
 * convToBinKey turns keywords into bytes, and getTagPos_next finds a real opening tag rather than
 * a longer name sharing its prefix. Both division methods share netInfo.antiad_dupChecker, so the
 * order of their calls decides which one acts on a given key.
 */
using System;
using System.Collections;
using System.Threading;
using TorveNix;

namespace BelvaVel
{
    public partial class AsClient : IDisposable
    {
        /// <summary>
        /// Attribute names that make a row or table rule an attribute rule for sectionCutter, when
        /// the key starts with the name followed by ':' or '::'.
        /// </summary>
        private static readonly string[] trCutAttrs = { "id", "class", "summary", "style" };

        /// <summary>
        /// Attribute names that mark a division rule as an attribute rule; divCutter2 applies such
        /// rules and divCutter_kwd passes over them.
        /// </summary>
        private static readonly string[] divCutAttrs = { "class", "id", "summary", "style", "classid", "codebase", "name", "type", "src" };

        /// <summary>
        /// Maps a rule's kind number to its target tag, so kind 1 targets div and kind 2 targets p.
        /// Index 0 is null, so kind 0 names no tag: divCutter_kwd stops at it and divCutter2 skips
        /// it.
        /// </summary>
        private static readonly string[] divCutTags = { null, "div", "p", "td", "dl", "ul", "span", "h1", "h2", "object", "h3", "dd", "ol" };

        /// <summary>
        /// Returns the number of elements removed. Kind 2 targets table elements and every other
        /// kind targets rows. Attribute rules of kind 1 or 2 go to sectionCutter. Every other rule
        /// is a keyword: each occurrence removes the nearest enclosing element of that tag, and the
        /// search then restarts where that element began.
        /// </summary>
        private int trCutter(InsideInfo insInf, KjByte kjb)
        {
            string caller = "[trCutter]";
            int count = 0;
            if (insInf.netInfo.antiad_trCut == null)
            {
                if (ElvaTo.DebugNow)
                    log(caller + " End, _trCut==null");
                return 0;
            }
            if (ElvaTo.DebugNow)
                log(caller + KjString.str_Enter);

            string key;
            int[] lineState = null;
            while (true)
            {
                // lineState starts null and is passed back on every call. A kind equal to
                // NullIndex or a null key ends the rule list.
                int kind = insInf.netInfo.antiad_trCut.fetchNextLine(ref lineState, out key);
                if (kind == insInf.netInfo.antiad_trCut.NullIndex || key == null)
                    break;

                string tagName = kind == 2 ? "table" : "tr";
                bool innerMode;
                // Keys of other kinds fall through to the keyword search even when they look like
                // attribute keys; innerMode comes from the '::' form.
                if ((kind == 1 || kind == 2) && trCutter_findAttr(key, out innerMode))
                {
                    count += sectionCutter(insInf, "<" + tagName, key, tagName + ">", kjb, innerMode);
                    continue;
                }

                // A null binKey (bad encoding prefix, unreadable key file or an exception) skips
                // the search for this rule.
                byte[] binKey = convToBinKey(key);
                string closeTag = "</" + tagName + ">";
                string openTag = "<" + tagName;
                // Length of "<tr>" or "<table>", used to step past a nested opening tag.
                string openTagFull = "<" + tagName + ">";
                int searchPos = 0;
                while (binKey != null)
                {
                    int keyPos = kjb.indexOf(binKey, searchPos);
                    if (keyPos < 0)
                        break;

                    int endPos = kjb.indexOf_igC(closeTag, keyPos + binKey.Length);
                    if (endPos < 0)
                    {
                        // With no closing tag after this occurrence, none can follow any later
                        // occurrence either, so the rule stops.
                        searchPos = -1;
                    }
                    else
                    {
                        int innerPos = keyPos + binKey.Length;
                        // Each real opening tag between the keyword and the current close pushes
                        // the close to the next one. For "<tr>K<tr>x</tr></tr>" the first "</tr>"
                        // belongs to the inner row, so endPos moves to the second and the outer
                        // row is taken.
                        while (true)
                        {
                            int nestedPos = getTagPos_next(kjb, openTag, innerPos, endPos);
                            if (nestedPos < innerPos)
                                break;
                            endPos = kjb.indexOf_igC(closeTag, endPos + closeTag.Length);
                            if (endPos < 0)
                                break;
                            innerPos = nestedPos + openTagFull.Length;
                        }
                        if (endPos < 0)
                        {
                            // Nesting ran past the last close, so this occurrence is skipped and
                            // the search goes on after it.
                            searchPos = keyPos + binKey.Length;
                        }
                        else
                        {
                            int startPos = kjb.lastIndexOf_igC(openTag, keyPos);
                            // Skips longer tag names that share the prefix, so "<tr" does not stop
                            // at "<track" and only a space, tab, CR, LF or '>' counts.
                            while (startPos >= 0)
                            {
                                byte next = kjb[startPos + openTag.Length];
                                if (next == ' ' || next == '\t' || next == '>' || next == '\r' || next == '\n')
                                    break;
                                startPos = kjb.lastIndexOf_igC(openTag, startPos - 1);
                            }
                            if (startPos < 0)
                            {
                                // No opening tag lies before the keyword, so this rule stops.
                                searchPos = -1;
                            }
                            else
                            {
                                // Moves the start outward while the element opened at startPos is
                                // already closed before the keyword. For "<tr a><tr>x</tr>K</tr>"
                                // the nearest "<tr" is the inner one, whose "</tr>" lies before K,
                                // so startPos steps back to "<tr a>" and the outer row is removed.
                                int backPos = keyPos - 1;
                                while (true)
                                {
                                    int closePos = kjb.lastIndexOf_igC(closeTag, backPos, startPos);
                                    if (closePos < startPos)
                                        break;
                                    startPos = kjb.lastIndexOf_igC(openTag, startPos - 1);
                                    while (startPos >= 0)
                                    {
                                        byte next = kjb[startPos + openTag.Length];
                                        if (next == ' ' || next == '\t' || next == '>' || next == '\r' || next == '\n')
                                            break;
                                        startPos = kjb.lastIndexOf_igC(openTag, startPos - 1);
                                    }
                                    if (startPos < 0)
                                        break;
                                    backPos = closePos - 1;
                                }
                                // No suitable opening tag was left, so this occurrence is skipped.
                                if (startPos < 0)
                                {
                                    searchPos = keyPos + binKey.Length;
                                }
                                else
                                {
                                    if (ElvaTo.DebugNow)
                                    {
                                        log(caller + " DELETE " + key);
                                        log(kjb.getAsAscii(startPos, endPos - startPos + closeTag.Length));
                                    }
                                    // The end index is that of the close tag's final '>', so the
                                    // element is removed together with its close tag; count rises
                                    // only when deleteBetween reports success.
                                    if (kjb.deleteBetween(startPos, endPos + closeTag.Length - 1))
                                        count++;
                                    // Bytes after the removed element now begin at startPos, so
                                    // the search resumes there.
                                    searchPos = startPos;
                                }
                            }
                        }
                    }
                    if (searchPos < 0)
                        break;
                }
            }
            if (ElvaTo.DebugNow)
                log(caller + KjString.str_End);
            return count;
        }

        /// <summary>
        /// Returns true when the key is an attribute rule, and sets innerMode for the '::' form.
        /// The '::' tests run first because "id::x" also starts with "id:". A key starting with
        /// "&gt;&gt;&gt;" carries an encoding prefix, so the attribute is looked for after it:
        /// "&gt;&gt;&gt;enc:class::x" gives true with innerMode set, and "class:x" gives true with
        /// innerMode false.
        /// </summary>
        private static bool trCutter_findAttr(string key, out bool innerMode)
        {
            innerMode = false;
            foreach (string attr in trCutAttrs)
            {
                if (key.StartsWith(attr + "::", StringComparison.Ordinal))
                {
                    innerMode = true;
                    return true;
                }
            }
            foreach (string attr in trCutAttrs)
            {
                if (key.StartsWith(attr + ":", StringComparison.Ordinal))
                    return true;
            }
            if (!key.StartsWith(">>>", StringComparison.Ordinal))
                return false;
            foreach (string attr in trCutAttrs)
            {
                if (key.IndexOf(":" + attr + "::") > 0)
                {
                    innerMode = true;
                    return true;
                }
            }
            foreach (string attr in trCutAttrs)
            {
                if (key.IndexOf(":" + attr + ":") > 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first case-insensitive match of tag between startPos and endPos that is
        /// followed by a space, tab, CR, LF or '&gt;', or a negative value when there is none; this
        /// way "&lt;tr" skips "&lt;track".
        /// </summary>
        private int getTagPos_next(KjByte kjb, string tag, int startPos, int endPos)
        {
            int pos = kjb.indexOf_igC(tag, startPos, endPos);
            while (pos >= 0)
            {
                byte next = kjb[pos + tag.Length];
                if (next == ' ' || next == '\t' || next == '>' || next == '\r' || next == '\n')
                    break;
                pos = kjb.indexOf_igC(tag, pos + tag.Length, endPos);
            }
            return pos;
        }

        /// <summary>
        /// Turns a rule key into the bytes to search for, or null on failure. A "&gt;&gt;&gt;" key
        /// is encoded with the encoding named between "&gt;&gt;&gt;" and the first ':' through
        /// ByteConv.Uni2Other. A ☈("path") key loads its bytes from a file. Any other key is
        /// encoded as UTF-8, and any exception yields null.
        /// </summary>
        private byte[] convToBinKey(string key_str)
        {
            try
            {
                if (key_str.StartsWith(">>>"))
                {
                    KjString keyString = new KjString(key_str);
                    // substringUntil starts at index 3, just past ">>>"; a null result means no
                    // encoding name and fails the key.
                    string encoding = keyString.substringUntil(3, ":", null, false);
                    if (encoding == null)
                        return null;
                    if (!keyString.useLatter(':'))
                        return null;
                    return ByteConv.Uni2Other(keyString.String, ref encoding);
                }
                if (key_str.StartsWith("☈(\"") && key_str.EndsWith("\")"))
                {
                    // Index 3 skips the marker, '(' and the opening quote; Trim then drops the
                    // closing quote and parenthesis and surrounding whitespace, including
                    // ideographic and no-break spaces.
                    string path = key_str.Substring(3).Trim(' ', '\t', '\u3000', '\u00A0', '"', '(', ')');
                    int waited = 0;
                    // Polls every 200 ms for the file, blocking this thread. When it gives up,
                    // waited is 5200, which fails the test below, so the literal key text falls
                    // through to UTF-8 encoding.
                    while (!KjFile.Exists(path, true))
                    {
                        Thread.Sleep(200);
                        waited += 200;
                        if (waited > 5000)
                            break;
                    }
                    if (waited <= 5000)
                    {
                        KjLog keyFile = new KjLog(path, false);
                        byte[] data = null;
                        int length;
                        keyFile.readBinData(-1, ref data, out length);
                        keyFile.Close();
                        // An empty or unread file gives null, so the rule is skipped.
                        if (data == null || length < 1)
                            return null;
                        return data;
                    }
                }
                return ByteConv.ToUtf8(key_str);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Applies the keyword rules of antiad_divCut and returns how many elements were removed or
        /// replaced. A key may end with "¶¶¶prefix" to limit it to matching URLs, begin with
        /// "next:" to target the first tag element after the keyword, and end with "♐»»text" to
        /// replace the element instead of deleting it. A key that fails conversion ends the method
        /// with 0, and later rules are not applied.
        /// </summary>
        private int divCutter_kwd(InsideInfo insInf, KjByte kjb)
        {
            string caller = "[divCutter_kwd]";
            int count = 0;
            int replPos;
            bool nextMode = false;
            string tagName = null;
            string openTag = null;
            string closeTag = null;
            if (insInf.netInfo.antiad_divCut == null)
                return 0;
            if (ElvaTo.DebugNow)
                log(caller + KjString.str_Enter);
            // The table lives on netInfo and is shared with divCutter2, so its entries persist
            // across calls for the same netInfo.
            if (insInf.netInfo.antiad_dupChecker == null)
                insInf.netInfo.antiad_dupChecker = new Hashtable(16);

            StringUtil rules = insInf.netInfo.antiad_divCut;
            StringUtil nextRules = null;
            string key = null;
            int kind;
            int fetchPos = -1;
            for (; rules != null; rules = nextRules)
            {
                kind = rules.fetchNext(ref fetchPos, ref key, ref nextRules);
                // Kind 0 or an out-of-range kind becomes NullIndex and ends the loop, whereas
                // divCutter2 skips such rules.
                if (kind >= 1 && kind < divCutTags.Length)
                    tagName = divCutTags[kind];
                else
                    kind = rules.NullIndex;
                if (kind == rules.NullIndex || key == null)
                    break;

                openTag = "<" + tagName;
                closeTag = "</" + tagName + ">";
                nextMode = false;
                byte[] binKey = null;
                string replStr = null;
                byte[] replBin = null;
                // Each rule normally takes two passes. The first records its key in the dup table
                // and runs the search; the second finds the key already present and leaves through
                // the duplicate break. Attribute rules and rules for other URLs leave at the
                // attribute check instead.
                while (true)
                {
                    int urlMarkPos = key.IndexOf("¶¶¶", StringComparison.Ordinal);
                    if (urlMarkPos > 0)
                    {
                        string urlStartsWith = key.Substring(urlMarkPos + 3);
                        key = key.Substring(0, urlMarkPos);
                        // When UrlParts is null or has no '/', the suffix is simply removed and
                        // the rule applies to every page.
                        if (insInf.netInfo.UrlParts != null)
                        {
                            int slashPos = insInf.netInfo.UrlParts.indexOf("/");
                            if (slashPos >= 0)
                            {
                                // The part of UrlParts from its first '/' must start with the
                                // prefix. On a mismatch the key becomes "id:", which the attribute
                                // check below treats as an attribute rule, so the rule is dropped
                                // here.
                                if (!insInf.netInfo.UrlParts.StartsWith(urlStartsWith, slashPos))
                                {
                                    if (ElvaTo.DebugNow)
                                        log(caller + " NotForThis, " + insInf.netInfo.UrlParts.String);
                                    key = "id:";
                                }
                                if (ElvaTo.DebugNow)
                                    log(caller + " UrlParts=" + insInf.netInfo.UrlParts.String + " urlStartsWith=" + urlStartsWith);
                            }
                        }
                    }

                    bool isAttrRule = false;
                    foreach (string attr in divCutAttrs)
                    {
                        if (key.StartsWith(attr + ":", StringComparison.Ordinal))
                        {
                            isAttrRule = true;
                            break;
                        }
                    }
                    if (isAttrRule)
                        break;

                    if (key.StartsWith("next:"))
                    {
                        key = key.Substring(5);
                        nextMode = true;
                    }
                    // A marker at index 0 does not split the key.
                    if ((replPos = key.IndexOf("♐»»")) > 0)
                    {
                        replStr = key.Substring(replPos + 3);
                        key = key.Substring(0, replPos);
                    }
                    if (ElvaTo.DebugNow)
                        log(caller + " key_str=\"" + key + "\"");
                    binKey = convToBinKey(key);
                    if (binKey == null)
                    {
                        if (ElvaTo.DebugNow)
                            log(caller + KjString.str_End + ", ? key_str=" + key);
                        return 0;
                    }

                    bool isDuplicate = false;
                    try
                    {
                        // The stripped key is combined with the kind, for example "§1§ad".
                        // divCutter2 writes the same form for its raw key, so a plain keyword rule
                        // it has already met is skipped here.
                        string dupKey = "§" + kind + "§" + key;
                        if (insInf.netInfo.antiad_dupChecker.Contains(dupKey))
                        {
                            key = "id:";
                            isDuplicate = true;
                            if (ElvaTo.DebugNow)
                                log(caller + "[Dup] skip " + dupKey);
                        }
                        else
                        {
                            insInf.netInfo.antiad_dupChecker.Add(dupKey, null);
                            if (ElvaTo.DebugNow)
                                log(caller + "[Dup] go " + dupKey);
                        }
                    }
                    catch
                    {
                    }
                    if (isDuplicate)
                        break;

                    int searchPos = 0;
                    // In normal mode this repeats for each occurrence; in next mode it ends after
                    // the first.
                    do
                    {
                        int keyPos = kjb.indexOf(binKey, searchPos);
                        if (keyPos < 0)
                            break;
                        // candidates holds the first match of each tag-plus-separator form after
                        // the keyword, and the smallest non-negative one wins. keyPos then moves
                        // just past that tag's '>', so the start search below finds this tag
                        // itself.
                        if (nextMode)
                        {
                            int afterKey = keyPos + binKey.Length;
                            keyPos = -1;
                            int[] candidates = new int[5];
                            candidates[0] = kjb.indexOf_igC(openTag + " ", afterKey);
                            candidates[1] = kjb.indexOf_igC(openTag + ">", afterKey);
                            candidates[2] = kjb.indexOf_igC(openTag + "\t", afterKey);
                            candidates[3] = kjb.indexOf_igC(openTag + "\r", afterKey);
                            candidates[4] = kjb.indexOf_igC(openTag + "\n", afterKey);
                            foreach (int candidate in candidates)
                            {
                                if (candidate >= 0 && (keyPos < 0 || keyPos > candidate))
                                    keyPos = candidate;
                            }
                            if (keyPos < 0)
                            {
                                if (ElvaTo.DebugNow)
                                    log(caller + "[next: mode] keyw '" + key + "' found, but No " + openTag);
                                break;
                            }
                            keyPos = kjb.indexOf(">", keyPos);
                            keyPos++;
                        }

                        int endPos = kjb.indexOf_igC(closeTag, keyPos + binKey.Length);
                        if (endPos < 0)
                        {
                            searchPos = -1;
                        }
                        else
                        {
                            int innerPos = keyPos + binKey.Length;
                            while (true)
                            {
                                int nestedPos = getTagPos_next(kjb, openTag, innerPos, endPos);
                                if (nestedPos < innerPos)
                                    break;
                                // Same stepping as in trCutter: tagName.Length + 3 is the close
                                // tag's length and tagName.Length + 2 that of "<tag>", so 6 and 5
                                // for div.
                                endPos = kjb.indexOf_igC(closeTag, endPos + tagName.Length + 3);
                                if (endPos < 0)
                                    break;
                                innerPos = nestedPos + tagName.Length + 2;
                            }
                            if (endPos < 0)
                            {
                                searchPos = keyPos + binKey.Length;
                            }
                            else
                            {
                                int startPos = kjb.lastIndexOf_igC(openTag, keyPos);
                                while (startPos >= 0)
                                {
                                    // tagName.Length + 1 is openTag's length, so this reads the
                                    // byte after the tag name.
                                    byte next = kjb[startPos + tagName.Length + 1];
                                    if (next == ' ' || next == '\t' || next == '>' || next == '\r' || next == '\n')
                                        break;
                                    startPos = kjb.lastIndexOf_igC(openTag, startPos - 1);
                                }
                                if (startPos < 0)
                                {
                                    searchPos = -1;
                                }
                                else
                                {
                                    int backPos = keyPos - 1;
                                    while (true)
                                    {
                                        int closePos = kjb.lastIndexOf_igC(closeTag, backPos, startPos);
                                        if (closePos < startPos)
                                            break;
                                        startPos = kjb.lastIndexOf_igC(openTag, startPos - 1);
                                        while (startPos > 0)
                                        {
                                            byte next = kjb[startPos + tagName.Length + 1];
                                            if (next == ' ' || next == '\t' || next == '>' || next == '\r' || next == '\n')
                                                break;
                                            startPos = kjb.lastIndexOf_igC(openTag, startPos - 1);
                                        }
                                        if (startPos < 0)
                                            break;
                                        backPos = closePos - 1;
                                    }
                                    if (startPos < 0)
                                    {
                                        searchPos = keyPos + binKey.Length;
                                    }
                                    else if (replStr == null)
                                    {
                                        if (ElvaTo.DebugNow)
                                        {
                                            log(caller + "[" + tagName + "] DELETE p0=" + startPos + ", pEnd=" + endPos + ", key_str=" + key);
                                            log(caller + "[" + tagName + "] DEL this: " + kjb.getAsAscii(startPos, endPos - startPos + tagName.Length + 3));
                                        }
                                        // endPos + tagName.Length + 2 is the index of the close
                                        // tag's '>': for "</div>" at 40 that is 45.
                                        kjb.deleteBetween(startPos, endPos + tagName.Length + 2);
                                        count++;
                                        searchPos = startPos;
                                    }
                                    else
                                    {
                                        if (ElvaTo.DebugNow)
                                            log(caller + "[" + tagName + "] REPLACE p0=" + startPos + ", pEnd=" + endPos + ", key_str=" + key + ", replStr=" + replStr);
                                        // The new buffer holds the bytes before the element, then
                                        // the replacement, then the bytes after the close tag.
                                        // searchPos moves past the inserted text, so a replacement
                                        // that contains the keyword is not matched again. replBin
                                        // is converted once per rule; if the conversion fails, the
                                        // element is simply removed.
                                        KjByte replaced = new KjByte(kjb.duplicateBytes(0, startPos));
                                        searchPos = startPos;
                                        if (replBin == null)
                                            replBin = convToBinKey(replStr);
                                        if (replBin != null)
                                        {
                                            replaced.append(replBin);
                                            searchPos += replBin.Length;
                                        }
                                        replaced.append(kjb, endPos + tagName.Length + 3);
                                        kjb.Copy(replaced);
                                        count++;
                                    }
                                }
                            }
                        }
                        if (searchPos < 0)
                            break;
                    } while (!nextMode);
                }
            }
            if (ElvaTo.DebugNow)
                log(caller + " End, retv=" + count);
            return count;
        }

        /// <summary>
        /// Passes the attribute rules of antiad_divCut to sectionCutter and returns the summed
        /// count. Every rule, keyword rules included, is recorded in the shared dup table under
        /// "§kind§key". A rule already there has its key blanked, so divCutter2_setTarget rejects
        /// it. Rules of kind 0 or out-of-range kinds are skipped rather than ending the loop.
        /// </summary>
        private int divCutter2(InsideInfo insInf, KjByte kjb)
        {
            string caller = "[divCutter2]";
            string key = null;
            int count = 0;
            if (insInf.netInfo.antiad_divCut == null)
                return count;
            StringUtil rules = insInf.netInfo.antiad_divCut;
            StringUtil nextRules = null;
            int fetchPos = -1;
            if (insInf.netInfo.antiad_dupChecker == null)
                insInf.netInfo.antiad_dupChecker = new Hashtable(16);

            while (rules != null)
            {
                int kind = rules.fetchNext(ref fetchPos, ref key, ref nextRules);
                if (kind == rules.NullIndex || key == null)
                    break;
                try
                {
                    string dupKey = "§" + kind + "§" + key;
                    if (insInf.netInfo.antiad_dupChecker.Contains(dupKey))
                    {
                        // An empty key has no ':' past index 0, so divCutter2_setTarget returns
                        // false for it.
                        key = "";
                        if (ElvaTo.DebugNow)
                            log(caller + "[Dup] skip " + dupKey);
                    }
                    else
                    {
                        insInf.netInfo.antiad_dupChecker.Add(dupKey, null);
                        if (ElvaTo.DebugNow)
                            log(caller + "[Dup] go " + dupKey);
                    }
                }
                catch
                {
                }
                bool innerMode;
                if (divCutter2_setTarget(key, out innerMode) && kind >= 1 && kind < divCutTags.Length)
                {
                    string tagName = divCutTags[kind];
                    // For kind 1, sectionCutter receives "<div" and "div>", together with the rule
                    // key and innerMode.
                    count += sectionCutter(insInf, "<" + tagName, key, tagName + ">", kjb, innerMode);
                }
                rules = nextRules;
            }
            return count;
        }

        /// <summary>
        /// Returns true when str starts with an attribute name and ':', and sets innerMode only for
        /// the '::' form. That form is tested first because "class::x" also starts with "class:". A
        /// null str throws inside the try and gives false.
        /// </summary>
        private bool divCutter2_setTarget(string str, out bool innerMode)
        {
            innerMode = false;
            try
            {
                if (str.IndexOf("::", StringComparison.Ordinal) > 0)
                {
                    foreach (string attr in divCutAttrs)
                    {
                        if (str.StartsWith(attr + "::", StringComparison.Ordinal))
                        {
                            innerMode = true;
                            return true;
                        }
                    }
                }
                if (str.IndexOf(":", StringComparison.Ordinal) > 0)
                {
                    foreach (string attr in divCutAttrs)
                    {
                        if (str.StartsWith(attr + ":", StringComparison.Ordinal))
                            return true;
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
