/*
 * Turns three macro commands into work for the Downloader: exporting a drawing object to a file,
 * sending anti-ad requests over the UDP link, and resolving a relative link. Each command reads
 * named options from the command text, writes a text result (a success text, NG_PREFIX plus a
 * reason, or data) into a macro variable, and returns 0 once it has been handled; nonzero codes
 * are returned only before a result variable is known or, in comm_resolveRelativeLink, after an
 * exception. comm_imgGetObject builds a System.Drawing Color or Font, taking defaults from
 * _f1.tBox1Font, and writes it to the dest file with BinaryFormatter. comm_antiAd maps a mode
 * keyword onto up to five positional parameters and passes them to _f1.Udp.sendComm_antiAd. For
 * reply-bearing modes it first registers a wait id and subscribes comm_antiAd_accLogRespEv, which
 * later stores the reply's OK or NG text under that wait id through inpWaitSetResult.
 */
using System;
using System.IO;
using KjMacroExNs;
using System.Runtime.Serialization.Formatters.Binary;
using Ini = TorveNix.KjIniFile;
using Section = TorveNix.KjIniSec;
using Log = TorveNix.DbgLog;

namespace RenvoTix
{
    partial class Downloader
    {
        // img object export. type=Color/Font | dest=fname | O:rslt=hashkey
        // Color:
        //  * a/r/g/b (0-255)
        // Font:
        //  * family, size
        //  * bold/italic/underline/strikeout
        //  * unit
        private int comm_imgGetObject(PellaLin.KjMacro mother, TorveNix.KjString comm)
        {
            // Every log line of this call carries this prefix with the current ExecId.
            string msgHdr = "[comm_imgGetObject][Id="
              + mother.ExecId + "]";
            mother.uLog(msgHdr + TorveNix.KjString.str_Enter);

            // When read_IdTable has no entry for this ExecId, the command returns 3 before any
            // result variable is resolved, so nothing is written back to the macro.
            if (read_IdTable(mother.ExecId) == null)
            {
                mother.uLogError(msgHdr
                  + " Canceled. ExecId=" + mother.ExecId);
                return 3;
            }

            string buff;
            TorveNix.TripleStr ts = null;

            // ts is set only when useLatter(':') succeeds on comm; otherwise it stays null and the
            // command ends with code 2, again without writing a result variable.
            if (comm != null && comm.useLatter(':')) {
                // img:..
                ts = comm.get_elementValue_bsEsc(true);
            }

            if (ts == null) {
                mother.uLogError(msgHdr + " ? " + comm.String);
                return 2;
            }

            // rslt hash key
            object dst_hkObj = null;
            PellaLin.KjMacro.varType dst_hkType = PellaLin.KjMacro.varType.Unknown;
            // O:rslt is optional. Without it, dst_hkObj stays null and dst_hkType stays Unknown,
            // and every later setValue_fromString call receives that pair.
            if ((buff = ts.get2ndString_igC("O:rslt")) != null) {
                dst_hkObj = mother.get_varHashkey(buff, out dst_hkType);
            }

            // dest
            buff = ts.get2ndString_igC("dest");
            string dstFname = null;
            // When getStringValue fails, dstFname becomes "", so it falls into the empty-name
            // check below.
            if (!mother.getStringValue(buff, ref dstFname)) {
                dstFname = "";
            }
            // From here on, failures return 0 and report their NG text through the O:rslt variable
            // instead of the return code.
            if (TorveNix.KjString.isNOZLS(dstFname)) {
                buff = TorveNix.KjString.NG_PREFIX + " ? dest NOZLS, " + comm.String;
                mother.uLogError(msgHdr + buff);
                mother.setValue_fromString(buff, dst_hkObj, dst_hkType);
                return 0;
            }
            // convert_Keywords runs only after the emptiness check, so that check sees the name as
            // given, not the converted one.
            dstFname = TorveNix.KjLog.convert_Keywords(dstFname);

            // type
            buff = ts.get2ndString_igC("type");
            string typeG = null;
            // Only Color or Font are accepted, ignoring case. For example, "font" passes and
            // "Brush" takes the NG branch. If getStringValue fails, typeG stays null and the next
            // block reports the same NG text.
            if (mother.getStringValue(buff, ref typeG)) {
                if (!typeG.Equals(
                  "Color",
                  StringComparison.OrdinalIgnoreCase) &&
                !typeG.Equals(
                  "Font",
                  StringComparison.OrdinalIgnoreCase))
                {
                    buff = "NG: " + msgHdr + " ? type";
                    mother.setValue_fromString(buff, dst_hkObj, dst_hkType);
                    mother.uLogError(buff);
                    return 0;
                }
            }
            if (typeG == null) {
                buff = "NG: " + msgHdr + " ? type";
                mother.setValue_fromString(buff, dst_hkObj, dst_hkType);
                mother.uLogError(buff);
                return 0;
            }

            // ARGB
            long a, r, g, b;
            // Each channel starts at 255 and is reset to 255 when its read fails, then clamped to
            // 0..255. For example, a=-5 gives 0, r=300 gives 255, and a missing g gives 255, so no
            // options at all yield opaque white. The channels are read for both types but used
            // only for Color.
            a = 255;
            r = 255;
            g = 255;
            b = 255;

            buff = ts.get2ndString_igC("a");
            if (!mother.getLongValue(buff, ref a)) {
                a = 255;
            }
            if (a < 0) {
                a = 0;
            } else if (a > 255) {
                a = 255;
            }

            buff = ts.get2ndString_igC("r");
            if (!mother.getLongValue(buff, ref r)) {
                r = 255;
            }
            if (r < 0) {
                r = 0;
            } else if (r > 255) {
                r = 255;
            }

            buff = ts.get2ndString_igC("g");
            if (!mother.getLongValue(buff, ref g)) {
                g = 255;
            }
            if (g < 0) {
                g = 0;
            } else if (g > 255) {
                g = 255;
            }

            buff = ts.get2ndString_igC("b");
            if (!mother.getLongValue(buff, ref b)) {
                b = 255;
            }
            if (b < 0) {
                b = 0;
            } else if (b > 255) {
                b = 255;
            }

            // Font parm
            System.Drawing.Font curF = _f1.tBox1Font;
            string ftFamilyS = curF.FontFamily.Name;
            log(msgHdr + " default ftFamily=" + ftFamilyS);
            float ftSize = curF.Size;
            System.Drawing.FontStyle ftStyle = curF.Style;
            System.Drawing.GraphicsUnit ftUnit = curF.Unit;
            byte ftGdiCharSet = curF.GdiCharSet;
            bool ftGdiVerticalFont = curF.GdiVerticalFont;

            float ftSize_tmp;
            bool flg;
            PellaLin.KjMacro.varKind rslt;

            // typeG is never null here; only the Color and Font values accepted above reach this
            // call.
            if (typeG.Equals("Font", StringComparison.OrdinalIgnoreCase)) {
                // buff still holds the text read for "type". Setting it to null on a failed read
                // keeps that stale text from being taken as the family name.
                if (!mother.getStringValue(
                    ts.get2ndString_igC("family"), ref buff))
                {
                    buff = null;
                }
                if (TorveNix.KjString.notNOZLS(buff))
                {
                    ftFamilyS = buff;
                }

                if (!mother.getStringValue(
                    ts.get2ndString_igC("size"), ref buff))
                {
                    buff = null;
                }
                // The size is parsed with Convert.ToSingle, and any parse exception is swallowed.
                // Only values above 4.0 replace the default, so "12.5" gives 12.5, while "3" or
                // "abc" keeps the default size.
                if (TorveNix.KjString.notNOZLS(buff)) {
                    try {
                        ftSize_tmp = System.Convert.ToSingle(buff);
                        if (ftSize_tmp > (float)4.0) {
                            ftSize = ftSize_tmp;
                        }
                    } catch {
                    }
                }

                // A style bit changes only when readAsBool returns a kind other than Unknown: true
                // sets the bit and false clears it. If the default is Bold and the command has
                // italic=true but no bold key, the result is Bold|Italic. flg is shared by all
                // four reads; its value is used only after a known result.
                flg = false;
                rslt = mother.readAsBool(
                  ts.get2ndString_igC("bold"), ref flg);
                if (rslt != PellaLin.KjMacro.varKind.Unknown) {
                    if (flg) {
                        ftStyle |= System.Drawing.FontStyle.Bold;
                    }
                    else {
                        ftStyle &= ~System.Drawing.FontStyle.Bold;
                    }
                }

                rslt = mother.readAsBool(
                  ts.get2ndString_igC("italic"), ref flg);
                if (rslt != PellaLin.KjMacro.varKind.Unknown) {
                    if (flg) {
                        ftStyle |= System.Drawing.FontStyle.Italic;
                    }
                    else {
                        ftStyle &= ~System.Drawing.FontStyle.Italic;
                    }
                }

                rslt = mother.readAsBool(
                  ts.get2ndString_igC("underline"), ref flg);
                if (rslt != PellaLin.KjMacro.varKind.Unknown) {
                    if (flg) {
                        ftStyle |= System.Drawing.FontStyle.Underline;
                    }
                    else {
                        ftStyle &= ~System.Drawing.FontStyle.Underline;
                    }
                }

                rslt = mother.readAsBool(
                  ts.get2ndString_igC("strikeout"), ref flg);
                if (rslt != PellaLin.KjMacro.varKind.Unknown) {
                    if (flg) {
                        ftStyle |= System.Drawing.FontStyle.Strikeout;
                    }
                    else {
                        ftStyle &= ~System.Drawing.FontStyle.Strikeout;
                    }
                }

                // The unit text goes through create_graphicsUnit, which receives the current unit
                // as its second argument; an empty or failed read keeps the default unit.
                if (!mother.getStringValue(
                    ts.get2ndString_igC("unit"), ref buff))
                {
                    buff = null;
                }
                if (TorveNix.KjString.notNOZLS(buff)) {
                    ftUnit = KjFormClassNs.KjProcess.create_graphicsUnit(
                      buff, ftUnit);
                }
            }

            mother.uLog(msgHdr + " type=" + typeG);

            object dstO = null;
            // The clamping above keeps every channel in the 0..255 range that Color.FromArgb
            // accepts. The outer catch swallows anything else, and dstO then stays null.
            try {
                if (typeG.Equals("Color", StringComparison.OrdinalIgnoreCase)) {
                    System.Drawing.Color col =
                      System.Drawing.Color.FromArgb((int)a, (int)r, (int)g, (int)b);
                    dstO = col;
                }

                if (typeG.Equals("Font", StringComparison.OrdinalIgnoreCase)) {
                    System.Drawing.Font ft = null;
                    // If the Font constructor throws, ft stays null and the unchanged default font
                    // curF is exported instead, so a bad option gives the default font rather than
                    // an error.
                    try {
                        ft = new System.Drawing.Font(
                          ftFamilyS, ftSize, ftStyle, ftUnit,
                          ftGdiCharSet, ftGdiVerticalFont);
                    } catch {
                    }
                    if (ft == null) {
                        ft = curF;
                    }
                    dstO = ft;
                }
            } catch {
            }

            // The old destination is deleted first, and FileMode.Create then opens the file fresh
            // for the serialized object.
            TorveNix.KjFile.Delete(dstFname);
            FileStream fs = null;
            BinaryFormatter bf = null;
            try {
                bf = new BinaryFormatter();
                fs = new FileStream(dstFname, FileMode.Create);
                bf.Serialize(fs, dstO);
            } catch (Exception ex) {
                // fs is still null when the FileStream constructor itself failed, so the Close
                // call sits in its own empty try. The exception text goes to the result variable
                // and the command still returns 0.
                try {
                    fs.Close();
                } catch {
                }
                buff = TorveNix.KjString.NG_PREFIX + msgHdr + ex.ToString();
                mother.setValue_fromString(buff, dst_hkObj, dst_hkType);
                mother.uLogError(buff);
                return 0;
            }
            try {
                fs.Close();
            } catch {
            }

            // On success the result variable receives "OK:" followed by the name after keyword
            // conversion, which is the path actually written.
            mother.setValue_fromString(
              "OK:" + dstFname, dst_hkObj, dst_hkType);

            mother.uLog(msgHdr
              + " End, newf=" + dstFname);
            return 0;
        }

        // antiAd. mode=.. | waitId=... | table.save
        private int comm_antiAd(PellaLin.KjMacro mother, TorveNix.KjString comm)
        {
            // comm_antiAd translates a mode keyword into a canonical mode name and positional
            // parameters, sends them over _f1.Udp, and for reply-bearing modes leaves a wait entry
            // for the asynchronous answer.
            string msgHdr = "[comm_antiAd][Id=" + mother.ExecId + "]";

            string buff;
            string waitId = null;
            TorveNix.TripleStr t3 = null;
            object hkObj = null;
            PellaLin.KjMacro.varType hkType = PellaLin.KjMacro.varType.Unknown;

            try {
                mother.uLog(msgHdr + TorveNix.KjString.str_Enter);

                // 変数ハッシュキー対応
                int ret_cr = get_hkey_rslt(
                  mother, comm, msgHdr, out t3, out hkObj, out hkType);
                // get_hkey_rslt fills t3, hkObj and hkType. Any nonzero code it returns is passed
                // straight back before a mode is parsed or anything is sent.
                if (ret_cr != 0) {
                    return ret_cr;
                }

                // MODE_IsReset is set for reset, stop and start and makes the local AntiAd list be
                // cleared before sending. acLog marks the modes that get a wait id; reset, stop,
                // start and status are sent without one.
                bool MODE_IsReset = false;
                string modeS = mother.getStrValue(t3, "mode");
                // prm1, prm2, prm3, callBckM and sInfo are the positional arguments of
                // sendComm_antiAd, and each mode fills them its own way. In most host modes, prm2
                // is the host and prm1 is "save" or "no", taken from the table.save flag.
                string prm1 = null;
                string prm2 = null;
                string prm3 = null;
                string callBckM = null;
                string sInfo = null;
                string  modeP = null;
                bool acLog = false;
                string[] chPack;

                // modeS:
                if (modeS.Equals("reset", StringComparison.OrdinalIgnoreCase)) {
                    modeP = "reset";
                    MODE_IsReset = true;
                }
                else if (modeS.Equals("stop", StringComparison.OrdinalIgnoreCase)) {
                    modeP = "stop";
                    MODE_IsReset = true;
                }
                else if (modeS.Equals("start", StringComparison.OrdinalIgnoreCase)) {
                    modeP = "start";
                    MODE_IsReset = true;
                }
                else if (modeS.Equals("status", StringComparison.OrdinalIgnoreCase)) {
                    modeP = "status";
                }
                else if (modeS.Equals(
                  "accLog-dump", StringComparison.OrdinalIgnoreCase))
                {
                    modeP = "accLog-dump";
                    acLog = true;
                }

                else if (modeS.Equals(
                  "charsetCut-removeHost", StringComparison.OrdinalIgnoreCase))
                {
                    // A host is required here; without it the NG text is written and nothing is
                    // sent. addHost, UA-Repl-removeHost and ReqHdrEdit-removeHost follow the same
                    // host-plus-save pattern.
                    modeP = "charsetCut-removeHost";
                    acLog = true;
                    prm2 = mother.getStrValue(t3, "host");
                    if (TorveNix.KjString.isNOZLS(prm2)) {
                        mother.setValue_fromString(
                          TorveNix.KjString.NG_PREFIX + " ? host=", hkObj, hkType);
                        return 0;
                    }
                    if (mother.isFlagged(t3, "table.save")) {
                        prm1 = "save";
                    }
                    else {
                        prm1 = "no";
                    }
                }
                else if (modeS.Equals(
                  "charsetCut-addHost", StringComparison.OrdinalIgnoreCase))
                {
                    modeP = "charsetCut-addHost";
                    acLog = true;
                    prm2 = mother.getStrValue(t3, "host");
                    if (TorveNix.KjString.isNOZLS(prm2)) {
                        mother.setValue_fromString(
                          TorveNix.KjString.NG_PREFIX + " ? host=", hkObj, hkType);
                        return 0;
                    }
                    if (mother.isFlagged(t3, "table.save")) {
                        prm1 = "save";
                    }
                    else {
                        prm1 = "no";
                    }
                }
                else if (modeS.Equals(
                  "charsetCut-dump", StringComparison.OrdinalIgnoreCase))
                {
                    modeP = "charsetCut-dump";
                    acLog = true;
                    // Dump modes take dir. If KjDir.Exists rejects it, including when it is
                    // missing, _f1.WorkDir is sent instead.
                    prm2 = mother.getStrValue(t3, "dir");
                    if (!TorveNix.KjDir.Exists(prm2, true)) {
                        prm2 = _f1.WorkDir;
                    }
                    if (mother.isFlagged(t3, "table.save")) {
                        prm1 = "save";
                    }
                    else {
                        prm1 = "no";
                    }
                }
                else if (modeS.Equals(
                  "UA-Repl-addHost", StringComparison.OrdinalIgnoreCase))
                {
                    modeP = "UA-Repl-addHost";
                    acLog = true;
                    prm2 = mother.getStrValue(t3, "host");
                    if (TorveNix.KjString.isNOZLS(prm2)) {
                        mother.setValue_fromString(
                          TorveNix.KjString.NG_PREFIX + " ? host=", hkObj, hkType);
                        return 0;
                    }
                    // The user agent takes the prm1 slot here, so the save flag moves to prm3.
                    prm1 = mother.getStrValue(t3, "UserAgent");
                    if (TorveNix.KjString.isNOZLS(prm1)) {
                        mother.setValue_fromString(
                          TorveNix.KjString.NG_PREFIX + " ? UserAgent=", hkObj, hkType);
                        return 0;
                    }
                    if (mother.isFlagged(t3, "table.save")) {
                        prm3 = "save";
                    }
                    else {
                        prm3 = "no";
                    }
                }
                else if (modeS.Equals(
                  "UA-Repl-removeHost", StringComparison.OrdinalIgnoreCase))
                {
                    modeP = "UA-Repl-removeHost";
                    acLog = true;
                    prm2 = mother.getStrValue(t3, "host");
                    if (TorveNix.KjString.isNOZLS(prm2)) {
                        mother.setValue_fromString(
                          TorveNix.KjString.NG_PREFIX + " ? host=", hkObj, hkType);
                        return 0;
                    }
                    if (mother.isFlagged(t3, "table.save")) {
                        prm1 = "save";
                    }
                    else {
                        prm1 = "no";
                    }
                }
                else if (modeS.Equals(
                  "UA-Repl-dump", StringComparison.OrdinalIgnoreCase))
                {
                    modeP = "UA-Repl-dump";
                    acLog = true;
                    prm2 = mother.getStrValue(t3, "dir");
                    if (!TorveNix.KjDir.Exists(prm2, true)) {
                        prm2 = _f1.WorkDir;
                    }
                    if (mother.isFlagged(t3, "table.save")) {
                        prm1 = "save";
                    }
                    else {
                        prm1 = "no";
                    }
                }

                else if (modeS.Equals(
                  "ReqHdrEdit-addHost", StringComparison.OrdinalIgnoreCase))
                {
                    modeP = "ReqHdrEdit-addHost";
                    acLog = true;

                    // host falls back to targetHost, and NG is reported only when both are empty.
                    prm2 = mother.getStrValue(t3, "host");
                    if (TorveNix.KjString.isNOZLS(prm2)) {
                        prm2 = mother.getStrValue(t3, "targetHost");
                        if (TorveNix.KjString.isNOZLS(prm2)) {
                            mother.setValue_fromString(
                              TorveNix.KjString.NG_PREFIX + " ? host=", hkObj, hkType);
                            return 0;
                        }
                    }

                    buff = mother.getStrValue(t3, "path");
                    // path defaults to "/", and any other value must start with '/'. For example,
                    // "img/" is rejected while "/img/" is kept.
                    if (string.IsNullOrEmpty(buff)) {
                        buff = "/";
                    }
                    if (buff[0] != '/') {
                        mother.setValue_fromString(
                          TorveNix.KjString.NG_PREFIX + " ? path=", hkObj, hkType);
                        return 0;
                    }

                    string editMacro = mother.getStrValue(t3, "CallbackMacro");
                    // CallbackMacro must name an existing file according to
                    // KjFile.Exists(editMacro, false); otherwise the mode fails before sending.
                    if (!TorveNix.KjFile.Exists(editMacro, false)) {
                        mother.setValue_fromString(
                          TorveNix.KjString.NG_PREFIX + " ? CallbackMacro=", hkObj, hkType);
                        return 0;
                    }

                    // The path and the callback macro travel together as one string built by
                    // yinyangPack in prm1, with the save flag in prm3.
                    chPack = new string[2] { buff, editMacro };
                    prm1 = TorveNix.KjString.yinyangPack(chPack);
                    if (mother.isFlagged(t3, "table.save")) {
                        prm3 = "save";
                    }
                    else {
                        prm3 = "no";
                    }
                }
                else if (modeS.Equals(
                  "ReqHdrEdit-removeHost", StringComparison.OrdinalIgnoreCase))
                {
                    modeP = "ReqHdrEdit-removeHost";
                    acLog = true;
                    prm2 = mother.getStrValue(t3, "host");
                    if (TorveNix.KjString.isNOZLS(prm2)) {
                        mother.setValue_fromString(
                          TorveNix.KjString.NG_PREFIX + " ? host=", hkObj, hkType);
                        return 0;
                    }
                    if (mother.isFlagged(t3, "table.save")) {
                        prm1 = "save";
                    }
                    else {
                        prm1 = "no";
                    }
                }
                else if (modeS.Equals(
                  "ReqHdrEdit-dump", StringComparison.OrdinalIgnoreCase))
                {
                    modeP = "ReqHdrEdit-dump";
                    acLog = true;
                    prm2 = mother.getStrValue(t3, "dir");
                    if (!TorveNix.KjDir.Exists(prm2, true)) {
                        prm2 = _f1.WorkDir;
                    }
                    if (mother.isFlagged(t3, "table.save")) {
                        prm1 = "save";
                    }
                    else {
                        prm1 = "no";
                    }
                }

                else if (modeS.Equals(
                  "ClientDump-Reg", StringComparison.OrdinalIgnoreCase))
                {
                    modeP = "ClientDump-Reg";
                    acLog = true;
                    // ClientDump-Reg falls back to _env.WorkDir rather than _f1.WorkDir. Its
                    // placeholders "(None)" and "(SubInfo)" keep callBckM and sInfo non-empty, so
                    // the seven-argument send is always chosen for this mode.
                    prm2 = mother.getStrValue(t3, "dir");
                    if (!TorveNix.KjDir.Exists(prm2, true)) {
                        prm2 = _env.WorkDir;
                    }
                    prm1 = mother.getStrValue(t3, "targetHost");
                    if (TorveNix.KjString.isNOZLS(prm1)) {
                        mother.setValue_fromString(
                          TorveNix.KjString.NG_PREFIX + " ? targetHost=", hkObj, hkType);
                        return 0;
                    }
                    prm3 = mother.getStrValue(t3, "ContentTypeList");
                    if (TorveNix.KjString.isNOZLS(prm3)) {
                        mother.setValue_fromString(
                          TorveNix.KjString.NG_PREFIX + " ? ContentTypeList=", hkObj, hkType);
                        return 0;
                    }

                    callBckM = mother.getStrValue(t3, "CallbackMacro");
                    if (TorveNix.KjString.isNOZLS(callBckM)) {
                        callBckM = "(None)";
                    }
                    sInfo = mother.getStrValue(t3, "SubInfo");
                    if (TorveNix.KjString.isNOZLS(sInfo)) {
                        sInfo = "(SubInfo)";
                    }
                }
                else if (modeS.Equals(
                  "ClientDump-Del", StringComparison.OrdinalIgnoreCase))
                {
                    modeP = "ClientDump-Del";
                    acLog = true;
                    // ClientDump-Del needs both targetHost (sent as prm2) and ContentType (sent as
                    // prm1).
                    prm2 = mother.getStrValue(t3, "targetHost");
                    if (TorveNix.KjString.isNOZLS(prm2)) {
                        mother.setValue_fromString(
                          TorveNix.KjString.NG_PREFIX + " ? targetHost=", hkObj, hkType);
                        return 0;
                    }
                    prm1 = mother.getStrValue(t3, "ContentType");
                    if (TorveNix.KjString.isNOZLS(prm1)) {
                        mother.setValue_fromString(
                          TorveNix.KjString.NG_PREFIX + " ? ContentType=", hkObj, hkType);
                        return 0;
                    }
                }
                else if (modeS.Equals(
                  "PostDataDump", StringComparison.OrdinalIgnoreCase))
                {
                    modeP = "PostDataDump";
                    acLog = true;
                    // prm2 is "OFF" unless the enable flag is present.
                    prm2 = "OFF";
                    if (mother.isFlagged(t3, "enable")) {
                        prm2 = "ON";
                    }
                }
                else if (modeS.Equals(
                  "Redir-Reg", StringComparison.OrdinalIgnoreCase))
                {
                    modeP = "Redir-Reg";
                    acLog = true;

                    prm1 = mother.getStrValue(t3, "dir");
                    // A dir of "static" (any case) is sent as written; any other value, including
                    // null, must be an existing directory or is replaced by _env.WorkDir.
                    if (prm1 == null || !prm1.Equals(
                      "static", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!TorveNix.KjDir.Exists(prm1, true)) {
                            prm1 = _env.WorkDir;
                        }
                    }
                    prm2 = mother.getStrValue(t3, "targetHost");
                    if (TorveNix.KjString.isNOZLS(prm2)) {
                        mother.setValue_fromString(
                          TorveNix.KjString.NG_PREFIX + " ? targetHost=", hkObj, hkType);
                        return 0;
                    }
                    // In Redir-Reg the CallbackMacro goes in prm3 and the SubInfo text goes in the
                    // callBckM slot, with sInfo left null, so the six-argument send carries
                    // SubInfo in its last position.
                    prm3 = mother.getStrValue(t3, "CallbackMacro");
                    if (TorveNix.KjString.isNOZLS(prm3)) {
                        prm3 = "(None)";
                    }
                    callBckM = mother.getStrValue(t3, "SubInfo");
                    if (TorveNix.KjString.isNOZLS(callBckM)) {
                        callBckM = "(SubInfo)";
                    }
                }
                else if (modeS.Equals(
                  "Redir-Del", StringComparison.OrdinalIgnoreCase))
                {
                    modeP = "Redir-Del";
                    acLog = true;
                    prm2 = mother.getStrValue(t3, "targetHost");
                    if (TorveNix.KjString.isNOZLS(prm2)) {
                        mother.setValue_fromString(
                          TorveNix.KjString.NG_PREFIX + " ? targetHost=", hkObj, hkType);
                        return 0;
                    }
                }
                else if (modeS.Equals(
                  "Redir-ON", StringComparison.OrdinalIgnoreCase))
                {
                    modeP = "Redir-ON";
                    acLog = true;
                    // Redir-ON and Redir-OFF send "clear" only when the clear flag is present,
                    // otherwise "no-clear".
                    prm2 = "no-clear";
                    if (mother.isFlagged(t3, "clear")) {
                        prm2 = "clear";
                    }
                }
                else if (modeS.Equals(
                  "Redir-OFF", StringComparison.OrdinalIgnoreCase))
                {
                    modeP = "Redir-OFF";
                    acLog = true;
                    prm2 = "no-clear";
                    if (mother.isFlagged(t3, "clear")) {
                        prm2 = "clear";
                    }
                }
                else if (modeS.Equals(
                  "Redir-Rep", StringComparison.OrdinalIgnoreCase))
                {
                    modeP = "Redir-Rep";
                    acLog = true;
                    // Redir-Rep needs both Redir-ID (prm2) and RedirFile (prm1).
                    prm2 = mother.getStrValue(t3, "Redir-ID");
                    if (TorveNix.KjString.isNOZLS(prm2)) {
                        mother.setValue_fromString(
                          TorveNix.KjString.NG_PREFIX + " ? Redir-ID=", hkObj, hkType);
                        return 0;
                    }
                    prm1 = mother.getStrValue(t3, "RedirFile");
                    if (TorveNix.KjString.isNOZLS(prm1)) {
                        mother.setValue_fromString(
                          TorveNix.KjString.NG_PREFIX + " ? RedirFile=", hkObj, hkType);
                        return 0;
                    }
                }

                // A mode matching none of the branches leaves modeP null, so it is logged and
                // answered with NG, and nothing is sent.
                if (TorveNix.KjString.isNOZLS(modeP)) {
                    mother.uLogError(msgHdr
                      + " ? mode= , comm=" + comm.String);
                    mother.setValue_fromString(
                      TorveNix.KjString.NG_PREFIX + " ? mode=", hkObj, hkType);
                    return 0;
                }

                // idx stays -1 for modes without a wait id, and it appears that way in the log
                // line below.
                int idx = -1;
                PellaLin.KjMacro.varType v_t;
                object v_h;

                if (acLog) {
                    // The wait id joins ExecId and the current time text. When O:waitId is given,
                    // the id is written to that variable before the request goes out.
                    waitId = mother.ExecId + "_" + TorveNix.KjTime.Now.ToString();
                    if ((buff = t3.get2ndString_igC("O:waitId")) != null) {
                        v_t = PellaLin.KjMacro.varType.Unknown;
                        v_h = mother.get_varHashkey(buff, out v_t);
                        mother.setValue_fromString(waitId, v_h, v_t);
                    }
                    
                    // One handler serves every wait id of the job, so a second call before the
                    // first reply subscribes nothing more; exec_th removes it when the job ends.
                    if (_commAntiAdHdr == null) {
                        _commAntiAdHdr = new RenvoTix_udp.AntiAdRespEventHandler(
                          comm_antiAd_accLogRespEv);
                        this._f1.Udp.addEv_OnAntiAdResp(_commAntiAdHdr);
                    }

                    // The wait entry is registered before the send, so a reply that arrives at
                    // once already finds it through inpWaitIndex in the handler.
                    idx = inpWaitSetStart(waitId);
                }

                mother.uLog(msgHdr
                  + " prm1_mode=" + modeP
                  + ", waitId=" + waitId
                  + ", ivkIdx=" + idx);

                // The local list is cleared before the request is sent, and only for reset, stop
                // and start.
                if (MODE_IsReset) {
                    this._f1.AntiAd.clear_AntiAdList(true);
                }

                // The send form is chosen by the first non-empty slot, checked from sInfo down to
                // waitId, and every earlier slot is passed even if empty. For example,
                // PostDataDump (waitId, prm2 set, prm1 null) takes the three-argument form, and
                // status takes the one-argument form.
                if (TorveNix.KjString.notNOZLS(sInfo)) {
                    _f1.Udp.sendComm_antiAd(
                      modeP, waitId, prm2, prm1, prm3, callBckM, sInfo);
                }
                else if (TorveNix.KjString.notNOZLS(callBckM)) {
                    _f1.Udp.sendComm_antiAd(
                      modeP, waitId, prm2, prm1, prm3, callBckM);
                }
                else if (TorveNix.KjString.notNOZLS(prm3)) {
                    _f1.Udp.sendComm_antiAd(
                      modeP, waitId, prm2, prm1, prm3);
                }
                else if (TorveNix.KjString.notNOZLS(prm1)) {
                    _f1.Udp.sendComm_antiAd(
                      modeP, waitId, prm2, prm1);
                }
                else if (TorveNix.KjString.notNOZLS(prm2)) {
                    _f1.Udp.sendComm_antiAd(
                      modeP, waitId, prm2);
                }
                else if (TorveNix.KjString.notNOZLS(waitId)) {
                    _f1.Udp.sendComm_antiAd(
                      modeP, waitId);
                }
                else {
                    _f1.Udp.sendComm_antiAd(
                      modeP);
                }

                // OK_PREFIX is written as soon as the request is sent. For wait-id modes, the
                // reply's outcome is stored later under waitId by the reply handler, not in this
                // variable.
                mother.setValue_fromString(
                  TorveNix.KjString.OK_PREFIX, hkObj, hkType);

                mother.uLog(msgHdr + TorveNix.KjString.str_End);

            } catch (Exception ex) {
                // The exception text goes to both the result variable and the wait entry. waitId
                // is still null if the failure came before it was built.
                buff = msgHdr + ex.ToString();
                mother.uLogError(buff);
                mother.setValue_fromString(
                  TorveNix.KjString.NG_PREFIX + buff, hkObj, hkType);
                inpWaitSetResult(waitId, TorveNix.KjString.NG_PREFIX + buff);
            }

            // Every path past get_hkey_rslt returns 0, whether it ends in success, NG or an
            // exception.
            return 0;
        } // comm_antiAd

        // AccessLog 応答受信 (Downloader)
        private void comm_antiAd_accLogRespEv(
          object s, CommandReplyEventArgs e)
        {
            // The reply fields used are Resp[1] status, Resp[2] mode, Resp[3] wait id and Resp[4]
            // result text. The mode test is case-sensitive, matching the canonical spellings
            // comm_antiAd puts in modeP.
            string msgHdr = "[comm_antiAd_accLogRespEv]";
            try {
                string mode = e.Resp[2];
                _mother.uLog(msgHdr + TorveNix.KjString.str_Enter
                  + ", mode=" + mode);

                if (!mode.Equals(
                  "accLog-dump", StringComparison.Ordinal) &&
                  !mode.StartsWith(
                  "charsetCut-", StringComparison.Ordinal) &&
                  !mode.StartsWith(
                  "UA-Repl-", StringComparison.Ordinal) &&
                  !mode.StartsWith(
                  "ReqHdrEdit-", StringComparison.Ordinal) &&
                  !mode.StartsWith(
                  "ClientDump-", StringComparison.Ordinal) &&
                  !mode.StartsWith(
                  "Redir-", StringComparison.Ordinal))
                {
                    eLog(msgHdr + " ? mode=" + mode);
                    return;
                }

                string waitId = e.Resp[3];
                _mother.uLog(msgHdr + " waitId=" + waitId);

                // A wait id not found in this downloader's wait table is logged as Other and left
                // untouched.
                if (inpWaitIndex(waitId) == _inpWaitId.NullIndex) {
                    _mother.uLog(msgHdr + " Other");
                    return;
                }

                // Any status other than OK (ignoring case) stores a bare NG_PREFIX. An OK reply
                // stores OK_PREFIX followed by Resp[4], so a result text "3 hosts" becomes
                // OK_PREFIX + "3 hosts".
                if (!e.Resp[1].Equals("OK", StringComparison.OrdinalIgnoreCase)) {
                    inpWaitSetResult(
                      waitId, TorveNix.KjString.NG_PREFIX);
                    return;
                }

                string resultBuffer = e.Resp[4];

                inpWaitSetResult(
                  waitId, TorveNix.KjString.OK_PREFIX + resultBuffer);

                _mother.uLog(msgHdr + TorveNix.KjString.str_End);

            } catch (Exception ex) {
                // Any exception here is only logged, so the wait entry keeps whatever it held
                // before.
                _mother.uLogError(msgHdr + ex.ToString());
            }
        } // comm_antiAd_accLogRespEv


        // Resolve relative link
        private int comm_resolveRelativeLink(
          PellaLin.KjMacro mother, TorveNix.KjString comm)
        {
            // comm_resolveRelativeLink resolves src against baseUrl with ResolveHtmlRelLink and
            // returns the resolved text through O:text or the result variable.
            string msgHdr = "[comm_resolveRelativeLink][Id="
              + mother.ExecId + "]";

            string buff;
            TorveNix.TripleStr t3 = null;
            object hkObj = null;
            PellaLin.KjMacro.varType hkType = PellaLin.KjMacro.varType.Unknown;

            try {
                mother.uLog(msgHdr + TorveNix.KjString.str_Enter);

                // 変数ハッシュキー対応
                int ret_cr = get_hkey_rslt(
                  mother, comm, msgHdr, out t3, out hkObj, out hkType);
                // Same contract as in comm_antiAd: a nonzero code from get_hkey_rslt is returned
                // before anything is read.
                if (ret_cr != 0) {
                    return ret_cr;
                }

                // Resolve
                string srcS_wk = null;
                buff = t3.get2ndString_igC("src");
                // The return value of getStringValue is not checked. A failed read leaves srcS_wk
                // null, which the empty test below catches.
                mother.getStringValue(buff, ref srcS_wk);
                if (TorveNix.KjString.isNOZLS(srcS_wk)) {
                    mother.setValue_fromString(
                      TorveNix.KjString.NG_PREFIX + " src= is empty",
                      hkObj, hkType);
                    return 0;
                }

                string baseUrlS_wk = null;
                buff = t3.get2ndString_igC("baseUrl");
                mother.getStringValue(buff, ref baseUrlS_wk);
                // baseUrl is optional and becomes "" when missing or empty.
                if (TorveNix.KjString.isNOZLS(baseUrlS_wk)) {
                    baseUrlS_wk = "";
                }
                mother.uLog(msgHdr + " baseUrl=" + baseUrlS_wk);

                // url_rc ?
                bool url_rc = mother.readAsBool(
                  t3, "url-rc", false);
                // url-rc is read as a boolean defaulting to false and is passed as the last
                // argument of resolve.
                mother.uLog(msgHdr
                  + " URL-RC=" + url_rc);

                ResolveHtmlRelLink lkR =
                  new ResolveHtmlRelLink(srcS_wk, baseUrlS_wk);
                lkR.Log = this._log;
                TorveNix.StringUtil chkStr = 
                  lkR.resolve(
                    ResolveHtmlRelLink.SrcMode.AutoDetect, // srcMode
                    null,
                    url_rc);
                // When resolve returns null, srcS_wk keeps the original src text, so the output
                // equals the input. Otherwise the pieces are joined by get_connectedValue(null,
                // false).
                if (chkStr != null) {
                    srcS_wk = chkStr.get_connectedValue(null, false);
                }

                // text変数に格納
                object text_hkObj = null;
                PellaLin.KjMacro.varType text_hkType = PellaLin.KjMacro.varType.Unknown;

                // O:text is optional. When present, the resolved text goes there and the result
                // variable gets OK_PREFIX; when absent, the resolved text itself goes to the
                // result variable.
                if ((buff = t3.get2ndString_igC("O:text")) != null) {
                    text_hkObj = mother.get_varHashkey(buff, out text_hkType);
                }

                if (text_hkObj != null) {
                    mother.setValue_fromString(
                      srcS_wk, text_hkObj, text_hkType);
                    mother.setValue_fromString(
                      TorveNix.KjString.OK_PREFIX,
                      hkObj, hkType);
                }
                else {
                    mother.setValue_fromString(
                      srcS_wk, hkObj, hkType);
                }

                return 0;

            } catch (Exception ex) {
                // An exception is only logged and the command returns 2, without writing the
                // result variable.
                mother.uLogError(msgHdr + ex.ToString());
            }

            return 2;
        } // comm_resolveRelativeLink
    } // class Downloader
} // ns
