/*
 * Three macro command handlers: one copies a value from the shared _tagFindInfo store by a
 * lowercased name, one removes matching HTML elements or lone opening tags from a string, and one
 * lists an FTP directory into a macro hash table. Each takes the running macro (mother) and the
 * command text, reads named parameters from a TripleStr through mother's getters, and writes
 * results into macro variables with setValue_fromString. They return 0 when the command ran, even
 * if the work itself failed and was reported in an output variable. They return 2 for bad
 * parameters or a caught exception, and comm_tagFindGetValue returns 3 when its id-table entry is
 * gone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using IWshRuntimeLibrary;
using System.IO.Compression;
using System.Windows.Forms;

namespace KjMacroExNs {
    using TorveNix;
    using PellaLin;
    using KjTcpIp;

    public partial class KjMacroEx {

        /// <summary>
        /// Copies the value held in _tagFindInfo under the given name into the variable named by
        /// O:value. It needs the id-table entry, a parsable command, the shared _tagFindInfo, a
        /// non-empty name and a usable destination, and fails with 2 or 3 before the lookup if any
        /// is missing.
        /// </summary>
        private int comm_tagFindGetValue(KjMacro mother, KjString comm) {
            string epnM = "[comm_tagFindGetValue][Id=" + mother.ExecId + "]";

            mother.uLog(epnM + KjString.str_Enter);

            // This check comes before any parsing, so a cancelled run does no work at all.
            if (read_IdTable(mother.ExecId) == null) {
                mother.uLogError(epnM + " Canceled. ExecId=" + mother.ExecId);
                return 3;
            }

            string opName;
            TripleStr ts = null;
            // Only the text after the first ':' of the command is parsed into parameters; with no
            // such part, or a failed parse, ts stays null and the command is rejected with 2.
            if (comm != null && comm.useLatter(':')) {
                ts = comm.get_elementValue_bsEsc(true);
            }
            if (ts == null) {
                mother.uLogError(epnM + " ? " + comm.String);
                return 2;
            }
            // _tagFindInfo is state shared with other commands of this class; without it there is
            // nothing to look up, so the command fails with 2.
            if (_tagFindInfo == null) {
                mother.uLogError(epnM + " _tagFindInfo is null");
                return 2;
            }

            //==== 共通セクション

            string sName = null;
            opName = ts.get2ndString_igC("name");
            // A failed resolution forces sName to null, so the isNOZLS check below rejects it the
            // same way as an absent name.
            if (! mother.getStringValue(opName, ref sName)) {
                sName = null;
            }
            if (KjString.isNOZLS(sName)) {
                mother.uLogError(epnM + " ? name " + comm.String);
                return 2;
            }
            // Lowercased before the lookup, so "Title" and "title" look up the same key.
            sName = sName.ToLower();

            //==== 書込文字列の出力先変数名セクション

            object outH_text = null;
            KjMacro.varType outT_text = unchecked((KjMacro.varType)Int32.MinValue);
            // O:value names the destination; get_varHashkey returns its hash key and fills its
            // type, and a null key means there is nowhere to write, so the command fails with 2.
            if ((opName = ts.get2ndString_igC("O:value"))
                != null) {
                outH_text = mother.get_varHashkey(opName, out outT_text);
            }
            if (outH_text == null) {
                mother.uLogError(epnM + " ? O:value");
                return 2;
            }

            //==== データ取得・セット

            string tValue = _tagFindInfo.getV1_nMssC(sName, "");

            mother.uLog(epnM + " Got aValue; " + tValue);

            // Whether the store worked is only logged as OK or NG; the method returns 0 either
            // way, so the caller sees success even when the variable could not be set.
            if (mother.setValue_fromString(tValue, outH_text, outT_text)) {
                opName = Prefix_OK;
            } else {
                opName = "NG:";
            }
            log(epnM + opName);

            return 0;
        }

        /// <summary>
        /// Removes from src the HTML elements whose tag and attribute match, writing the edited
        /// text to O:text. With singleMode false each match is cut from its opening '&lt;' through
        /// the first following closing tag; with singleMode true only the opening tag, through its
        /// '&gt;', is cut. Without the Once flag every match is removed, with it only the first.
        /// </summary>
        private int comm_deleteElement(KjMacro mother, KjString comm, bool singleMode) {
            string epnM = "[comm_deleteElement][Id=" + mother.ExecId + "]";

            string opName;
            TripleStr ts = null;
            object iHkey = null;
            KjMacro.varType iType = unchecked((KjMacro.varType)Int32.MinValue);
            try {
                mother.uLog(epnM
                    + " Enter, singleMode=" + singleMode);
                // get_hkey_rslt supplies the parsed parameters and the main output variable's key
                // and type; any nonzero code it gives is passed straight back.
                int rslt = get_hkey_rslt(
                    mother, comm, epnM, out ts, out iHkey, out iType);
                if (rslt != 0) {
                    return rslt;
                }

                //==== HTMLセクション

                string tHtml = null;
                opName = ts.get2ndString_igC("src");
                if (! mother.getStringValue(opName, ref tHtml)) {
                    mother.uLogError(epnM + " ? src " + comm.String);
                    return 2;
                }

                string tagName = null;
                opName = ts.get2ndString_igC("tag");
                if (! mother.getStringValue(opName, ref tagName)) {
                    mother.uLogError(epnM + " ? tag " + comm.String);
                    return 2;
                }

                // sPos is optional and defaults to 0; when given it must resolve to a number.
                // Every search starts at this index, cast to int.
                long nStart = 0;
                opName = ts.get2ndString_igC("sPos");
                if (opName != null
                    && (! mother.getLongValue(opName, ref nStart))) {
                    mother.uLogError(epnM + " ? sPos " + comm.String);
                    return 2;
                }

                //==== タグセクション

                string sName = null;
                opName = ts.get2ndString_igC("name");
                if (opName != null
                    && (! mother.getStringValue(opName, ref sName))) {
                    mother.uLogError(epnM + " ? name " + comm.String);
                    return 2;
                }
                // An empty name is turned into null, exactly like an absent one, so
                // findTagByAttribute receives null for the attribute name.
                if (sName != null) {
                    sName = sName.ToLower();
                    if (sName.Length < 1) {
                        sName = null;
                    }
                }
                string sValue = null;
                opName = ts.get2ndString_igC("value");
                if (opName != null
                    && (! mother.getStringValue(opName, ref sValue))) {
                    mother.uLogError(epnM + " ? value " + comm.String);
                    return 2;
                }
                // cMode combines an optional ignore-case bit with one match kind: equal by
                // default, or start, end or include chosen by the first three letters of mode,
                // case-insensitively. For example "Starts" gives start, "incl" gives include, and
                // "xyz" fails with 2.
                StringUtil.cmpMode cMode = 0;
                if (mother.isFlagged(ts, "igC")) {
                    cMode |= StringUtil.cmpMode.igC;
                }
                string tMode = null;
                opName = ts.get2ndString_igC("mode");
                if (opName == null) {
                    cMode |= StringUtil.cmpMode.equal;
                } else {
                    if (! mother.getStringValue(opName, ref tMode)) {
                        mother.uLogError(epnM + " ? mode " + comm.String);
                        return 2;
                    }
                    // An empty mode falls back to "equ", the same as omitting it.
                    if (KjString.isNOZLS(tMode)) {
                        tMode = "equ";
                    }
                    if (tMode.StartsWith(
                        "equ"
                        , StringComparison.OrdinalIgnoreCase)) {
                        cMode |= StringUtil.cmpMode.equal;
                    } else if (tMode.StartsWith(
                        "sta"
                        , StringComparison.OrdinalIgnoreCase)) {
                        cMode |= StringUtil.cmpMode.start;
                    } else if (tMode.StartsWith(
                        "end"
                        , StringComparison.OrdinalIgnoreCase)) {
                        cMode |= StringUtil.cmpMode.end;
                    } else if (tMode.StartsWith(
                        "inc"
                        , StringComparison.OrdinalIgnoreCase)) {
                        cMode |= StringUtil.cmpMode.include;
                    } else {
                        mother.uLogError(
                            epnM + " ? mode " + comm.String);
                        return 2;
                    }
                }
                mother.uLog(
                    epnM + " cMode=" + cMode);

                // With Once the loop stops after the first deletion; otherwise it keeps deleting
                // until no match is left.
                bool useOnce = false;
                if (mother.isFlagged(ts, "Once")) {
                    useOnce = true;
                }

                //==== 書込文字列の出力先変数名セクション

                object outH_text = null;
                KjMacro.varType outT_text
                    = unchecked((KjMacro.varType)Int32.MinValue);
                // O:text is required; it receives the current HTML on every return inside the
                // loops below, including those that log an error.
                if ((opName = ts.get2ndString_igC("O:text"))
                    != null) {
                    outH_text = mother.get_varHashkey(opName, out outT_text);
                }
                if (outH_text == null) {
                    mother.uLogError(
                        epnM + " ? O:text=");
                    return 2;
                }

                //==== 削除セクション

                SSSutil tagInfo = null;
                // Only one of the two loops runs, chosen by singleMode, and each leaves only
                // through a return. Every search restarts at nStart rather than after the last
                // cut, which works because the removed text no longer holds that match.
                while (! singleMode) {
                    int sTag = webPageFormParams.findTagByAttribute(
                        tHtml
                        , (int)(nStart)
                        , "<" + tagName
                        , sName
                        , sValue
                        , cMode
                        , out tagInfo
                        );
                    // No further match: the accumulated result is written and the command ends
                    // normally.
                    if (sTag < 0) {
                        mother.uLog(
                            epnM
                            + " All sTag Deleted, sPos=" + nStart
                            + " tagName=" + tagName
                            + " aName=" + sName
                            + " aValue=" + sValue
                            );
                        mother.setValue_fromString(
                            tHtml, outH_text, outT_text);
                        mother.uLog(
                            epnM + KjString.str_End);
                        return 0;
                    }
                    // eTag is the '>' that closes the opening tag; it is then moved past it so the
                    // closing-tag search starts in the element content.
                    int eTag = tHtml.IndexOf('>', sTag);
                    if (eTag < 0) {
                        mother.uLogError(
                            epnM
                            + " sTag's '>' NotFound, sPos=" + nStart
                            + " tagName=" + tagName
                            + " aName=" + sName
                            + " aValue=" + sValue
                            );
                        mother.setValue_fromString(
                            tHtml, outH_text, outT_text);
                        log(
                            epnM + KjString.str_End);
                        return 0;
                    }
                    eTag++;
                    // If that '>' was the last character, no closing tag can follow; the text so
                    // far is written without this match removed.
                    if (eTag >= tHtml.Length) {
                        mother.uLogError(
                            epnM
                            + " eTag NotFound (1)"
                            );
                        mother.setValue_fromString(
                            tHtml, outH_text, outT_text);
                        log(
                            epnM + KjString.str_End);
                        return 0;
                    }
                    string eTagStr = "</" + tagName + ">";
                    // The closing tag "</tag>" is searched case-insensitively from after the
                    // opening tag; the first one found ends the element, and nested elements of
                    // the same name are not counted.
                    int v = tHtml.IndexOf(
                        eTagStr, eTag, StringComparison.OrdinalIgnoreCase);
                    if (v < 0) {
                        mother.uLogError(
                            epnM
                            + " eTag NotFound (2)"
                            );
                        mother.setValue_fromString(
                            tHtml, outH_text, outT_text);
                        log(
                            epnM + KjString.str_End);
                        return 0;
                    }
                    // Worked example: src "a<b>x</b>c" with tag "b": sTag=1, the '>' is at 3 so
                    // eTag=4, "</b>" is found at 5, eTagEnd=9, s3="c", and the text becomes "ac".
                    int eTagEnd = v + eTagStr.Length;
                    string s3 = "";
                    // s3 keeps whatever follows the closing tag and stays empty when the element
                    // runs to the end of the text.
                    if (eTagEnd < tHtml.Length) {
                        s3 = tHtml.Substring(eTagEnd);
                    }
                    tHtml = tHtml.Substring(0, sTag) + s3;
                    mother.uLog(epnM
                        + " Delete Element, " + sTag + "～" + (eTagEnd - 1));
                    if (useOnce) {
                        mother.setValue_fromString(
                            tHtml, outH_text, outT_text);
                        mother.uLog(
                            epnM + KjString.str_End);
                        return 0;
                    }
                }
                // Single-tag mode: only the opening tag is removed, leaving the element content
                // and any closing tag in place.
                while (singleMode) {
                    int sTag = webPageFormParams.findTagByAttribute(
                        tHtml
                        , (int)(nStart)
                        , "<" + tagName
                        , sName
                        , sValue
                        , cMode
                        , out tagInfo
                        );
                    if (sTag < 0) {
                        mother.uLog(
                            epnM
                            + " All sTag Deleted, sPos=" + nStart
                            + " tagName=" + tagName
                            + " aName=" + sName
                            + " aValue=" + sValue
                            );
                        mother.setValue_fromString(
                            tHtml, outH_text, outT_text);
                        mother.uLog(
                            epnM + KjString.str_End);
                        return 0;
                    }
                    int eTag = tHtml.IndexOf('>', sTag);
                    if (eTag < 0) {
                        mother.uLogError(
                            epnM
                            + " sTag's '>' NotFound, sPos=" + nStart
                            + " tagName=" + tagName
                            + " aName=" + sName
                            + " aValue=" + sValue
                            );
                        mother.setValue_fromString(
                            tHtml, outH_text, outT_text);
                        log(
                            epnM + KjString.str_End);
                        return 0;
                    }
                    eTag++;
                    if (eTag >= tHtml.Length) {
                        // When '>' is the last character the tag reaches the end, so the text is
                        // simply cut at sTag; e.g. "a<br>" with tag "br" becomes "a".
                        tHtml = tHtml.Substring(0, sTag);
                        mother.setValue_fromString(
                            tHtml, outH_text, outT_text);
                        mother.uLog(
                            epnM + KjString.str_End);
                        return 0;
                    }
                    // Otherwise the cut covers sTag through the '>'; e.g. "x<br>y" gives sTag=1
                    // and eTag=5, and the text becomes "xy".
                    int eTagEnd = eTag;
                    string s3 = tHtml.Substring(eTagEnd);
                    tHtml = tHtml.Substring(0, sTag) + s3;
                    mother.uLog(epnM
                        + " Delete Single Tag, " + sTag + "～" + (eTagEnd - 1));
                    if (useOnce) {
                        mother.setValue_fromString(
                            tHtml, outH_text, outT_text);
                        mother.uLog(
                            epnM + KjString.str_End);
                        return 0;
                    }
                }
                return 0;
            } catch (Exception e) {
                mother.uLogError(
                    epnM + e.ToString());
                return 2;
            }
        }

        /// <summary>
        /// Connects to an FTP server, optionally creates a remote directory path, lists a directory
        /// with sizes through getSizeList, and adds the resulting Hashtable to the macro table
        /// named by hashTable.Id. A status line starting with NG_PREFIX or OK_PREFIX goes to the
        /// main output variable; connection and command failures are reported that way and still
        /// return 0.
        /// </summary>
        private int comm_ftpList(KjMacro mother, KjString comm) {
            string epnM = "[comm_ftpList][Id=" + mother.ExecId + "]";

            string opName;
            TripleStr ts = null;
            object iHkey = null;
            KjMacro.varType iType = unchecked((KjMacro.varType)Int32.MinValue);
            try {
                mother.uLog(epnM + KjString.str_Enter);
                int rslt = get_hkey_rslt(
                    mother, comm, epnM, out ts, out iHkey, out iType);
                if (rslt != 0) {
                    return rslt;
                }

                //==== FTPセクション

                string host = null;
                // server, user and passw are required and each is resolved with getStringValue;
                // the parameters after them are optional.
                opName = ts.get2ndString_igC("server");
                if (! mother.getStringValue(opName, ref host)) {
                    mother.uLogError(epnM + " ? server " + comm.String);
                    return 2;
                }
                string user = null;
                opName = ts.get2ndString_igC("user");
                if (! mother.getStringValue(opName, ref user)) {
                    mother.uLogError(epnM + " ? user " + comm.String);
                    return 2;
                }
                string passw = null;
                opName = ts.get2ndString_igC("passw");
                if (! mother.getStringValue(opName, ref passw)) {
                    mother.uLogError(epnM + " ? passw " + comm.String);
                    return 2;
                }
                // The encoding name handed to the Ftp object, "UTF-8" when absent or empty.
                string enc = mother.getStrValue(ts, "enc");
                if (KjString.isNOZLS(enc)) {
                    enc = "UTF-8";
                }
                KjMacro.varKind kind;
                // hashTable.Id must resolve to an existing table object, or the command fails with
                // 2 before any connection.
                object hTable = mother.getObjectValue(ts, "hashTable.Id"
                    , out kind);
                if (hTable == null) {
                    mother.uLogError(
                        epnM + " ? hashTable.Id , " + comm.String);
                    return 2;
                }
                // The table is passed to hashTable_dispose before any connection attempt, so this
                // happens even when connecting or listing fails later.
                mother.hashTable_dispose(hTable);
                string td_regex = mother.getStrValue(ts, "hashTable.regex");
                string rDir = mother.getStrValue(ts, "rDir");
                string optionRDir = mother.getStrValue(ts, "rDir.base");

                // pos.size and pos.filename are positions handed to getSizeList, defaulting to 4
                // and 0 when absent or not numeric; both are cast to int at the call.
                long p_size = 4;
                opName = ts.get2ndString_igC("pos.size");
                if (! mother.getLongValue(opName, ref p_size)) {
                    p_size = 4;
                }
                long p_filename = 0;
                opName = ts.get2ndString_igC("pos.filename");
                if (! mother.getLongValue(opName, ref p_filename)) {
                    p_filename = 0;
                }

                // hashTable.shortName is passed to getSizeList as its sNameKey argument.
                bool sNameKey = false;
                if (mother.isFlagged(ts, "hashTable.shortName")) {
                    sNameKey = true;
                }

                // Passive connection is the default; the no-pasv flag switches it off for the
                // listing.
                bool doPassiveConnect = true;
                if (mother.isFlagged(ts, "no-pasv")) {
                    doPassiveConnect = false;
                }

                Ftp ftp = new Ftp(
                    mother.ExecId
                    , host
                    , user
                    , passw
                    , enc
                    );

                // The Ftp object shares this class's logger and reports progress through
                // dlg_FtpTxNotice; SizeByList is set before any command is sent.
                ftp.log = _log;
                ftp.NoticeDLG = new Ftp.NoticeStateDelegate(
                    dlg_FtpTxNotice);
                ftp.SizeByList = true;

                //==== 接続セクション

                replace_IdTable(mother.ExecId
                    , _mac.MacroFilenameShort + ": Ex:Ftp.List"
                    , "Connecting... server=" + host
                    + ", user=" + user
                    );

                // A negative code from Connect means failure: the session is closed, a message
                // with the code, host and user goes to the output variable, and the command still
                // returns 0.
                int connRslt = -1;
                if ((connRslt = ftp.Connect()) < 0) {
                    opName = "NG: ftp.Connect() returned " + connRslt;
                    mother.uLogError(
                        epnM + opName);
                    ftp.Disconnect();

                    opName = KjString.NG_PREFIX
                        + " FTPサーバに接続できません (Code=" + connRslt + ")。"
                        + "Host=" + host + " User=" + user;
                    mother.setValue_fromString(opName, iHkey, iType);
                    return 0;
                }

                replace_IdTable(mother.ExecId
                    , _mac.MacroFilenameShort + ": Ex:Ftp.List"
                    , "Connected. server=" + host
                    + ", user=" + user
                    );

                //==== バイナリモード送信セクション

                opName = ftp.setBinMode();
                // setBinMode returns a reply string; one starting with NG_PREFIX ends the run
                // after disconnecting, with that reply appended to the message.
                if (opName.StartsWith(
                        KjString.NG_PREFIX, StringComparison.Ordinal)) {
                    ftp.Disconnect();

                    opName = KjString.NG_PREFIX
                        + "TypeI: FTPサーバ「"
                        + host
                        + "」に接続できましたが、"
                        + "コマンド送信ができません。"
                        + opName;
                    mother.uLogError(
                        epnM + opName);
                    mother.setValue_fromString(opName, iHkey, iType);
                    return 0;
                }


                //==== ディレクトリセクション

                string xpwdDir = null;
                // The raw XPWD reply is stored in O:Xpwd before it is parsed.
                opName = ftp.Xpwd();
                mother.setValue_fromString(
                    ts, "O:Xpwd", opName);
                // This loop runs at most once and uses break as an early exit. Only an OK reply is
                // examined; two Divide calls on '"' pull out the quoted directory, and if either
                // fails xpwdDir stays null.
                while (opName.StartsWith(
                    KjString.OK_PREFIX, StringComparison.Ordinal)) {
                    KjString kjstr = new KjString(opName);
                    if (!kjstr.Divide("\"", null)) {
                        break;
                    }
                    kjstr.useLatter();
                    if (!kjstr.Divide("\"", null)) {
                        break;
                    }
                    kjstr.useFormer();
                    xpwdDir = kjstr.String;
                    break;
                }
                mother.uLog(
                    epnM + " XPWD is: \"" + xpwdDir + "\"");
                // Also a single pass: a base of "(XPWD)", in any case, is replaced by the
                // directory from XPWD, or by null when that is unknown or just "/"; any other base
                // value is kept as given.
                while (optionRDir != null) {
                    if (! optionRDir.Equals(
                            "(XPWD)",
                            StringComparison.OrdinalIgnoreCase)){
                        break;
                    }
                    if (xpwdDir == null) {
                        optionRDir = null;
                        break;
                    }
                    if (xpwdDir.Equals(
                            "/",
                            StringComparison.Ordinal)){
                        optionRDir = null;
                        break;
                    }
                    optionRDir = xpwdDir;
                    break;
                }

                // rDir is split on '/' with empty parts dropped, e.g. "/a//b/" gives ["a","b"],
                // and createDir is asked to make that path under the base; an NG reply ends the
                // run after disconnecting.
                if (rDir != null) {
                    char[] s = { '/' };
                    string[] dirAry = rDir.Split(
                        s, StringSplitOptions.RemoveEmptyEntries);
                    opName =
                        ftp.createDir(
                            optionRDir
                            , dirAry
                            );
                    if (opName.StartsWith(
                            KjString.NG_PREFIX, StringComparison.Ordinal)) {
                        ftp.Disconnect();

                        opName = "NG:MKD: FTPサーバ「"
                            + host
                            + "」に接続できましたが、\""
                            + rDir
                            + "\" を作成できません。"
                            + opName;
                        mother.uLogError(
                            epnM + opName);
                        mother.setValue_fromString(opName, iHkey, iType);
                        return 0;
                    }
                }

                // The listing directory is built from the base and rDir by connectName_DirDir and
                // is also shown in the final status line.
                string useDir
                    = ftp.connectName_DirDir(optionRDir, rDir);

                //==== サイズ取得・時間取得セクション

                string reply;
                string errorInfo;
                // getSizeList returns null on failure, with errorInfo describing it; reply
                // receives the LIST reply text, which is logged and stored in O:reply below.
                Hashtable result
                    = ftp.getSizeList(
                        doPassiveConnect,
                        useDir,
                        sNameKey,
                        td_regex,
                        40,
                        out reply,
                        out errorInfo,
                        (int)p_size,
                        (int)p_filename
                        );

                //==== 切断セクション

                ftp.Disconnect();

                mother.uLog( epnM
                            + " LIST reply:\r\n" + reply);

                mother.setValue_fromString(
                            ts, "O:reply", reply);
                // An empty errorInfo is replaced with NG_PREFIX so the status line built below
                // still carries a marker.
                if (result == null) {
                    if (KjString.isNOZLS(errorInfo)) {
                        errorInfo = KjString.NG_PREFIX;
                    }

                    mother.uLogError(epnM + " getSizeList() returned null"
                          + ", errorInfo=" + errorInfo);
                }

                //==== 終了セクション

                replace_IdTable(mother.ExecId
                    , _mac.MacroFilenameShort + ": Ex:Ftp.List"
                    , "Closed. server=" + host
                    + ", user=" + user
                    );

                // The status line names server, user and directory; it is prefixed OK only when
                // the listing was added to the table, and NG when addTable returned false or no
                // result came back.
                opName =  "LIST: server=\"" + host
                    + "\", user=\"" + user
                    + "\", dir=" + useDir;
                if (result != null) {
                    // hashTable_addTable adds the listing to the table given by hashTable.Id; its
                    // false result turns the status into NG.
                    if (! mother.hashTable_addTable(hTable, result)) {
                        opName = KjString.NG_PREFIX
                            + opName + " , hashTable_addTable() returned false";
                    } else {
                        opName = KjString.OK_PREFIX
                            + opName;
                    }
                } else {
                    opName = KjString.NG_PREFIX
                        + opName + " , " + errorInfo;
                }

                // The status line goes to the main output variable from get_hkey_rslt, and 0 is
                // returned whatever the outcome of the listing.
                mother.setValue_fromString(
                    opName, iHkey, iType);

                return 0;
            } catch (Exception e) {
                // Exceptions are logged through eLog and reported as 2.
                eLog(
                    epnM + e.ToString());
                return 2;
            }
        }
    }
}
