/*
 * Implements macro commands that analyse an HTML form and build HTTP request data from it, plus
 * helpers for joining URLs, reading and storing credentials, and stripping tags. Each comm_
 * handler first checks that its ExecId is still in the id table (returning 3 when it is not) and
 * parses the text after ':' into named arguments. Invalid or missing arguments give 2; once
 * arguments are accepted, most handlers return 0 and report success or an "NG" text through an
 * optional O:result variable. comm_formAnalyser stores a webPageFormParams in the shared _fp
 * field, and the Set, Delete, SelectRadio, Get, GetUrlencoded, GetMultipartFormData and
 * GetGetMethodUrl handlers read or change that instance, so it must run first and a later run
 * replaces it. getMidName turns a URL into a base name that can be used as a file name.
 */
using System;
using System.Runtime.InteropServices;
using TorveNix;
using KjFormClassNs;
using KjCrypt;
using KjTcpIp;
using PellaLin;

namespace KjMacroExNs
{
    public partial class KjMacroEx
    {
        #region Accessories

        /// <summary>
        /// Extracts Filename from Url
        /// </summary>
        /// <param name="httpUrl"></param>
        /// <param name="ext">File extension. Unless ext is "bin", the extension of the file name is removed.</param>
        /// <returns></returns>
        private string getMidName(string httpUrl, string ext)
        {
            // A null extension is handled like "bin", which is the one value that keeps the file
            // extension in the result.
            if (ext == null) ext = "bin";
            KjString Midname = new KjString(httpUrl);

            if (Midname.LastDivide("/", null))
                Midname.useLatter();
            else
                Midname.String = null;

            Midname.Trim(null, KjString.SpChars);   // remove last slashes plus spaces.

            if (Midname.isNull) // ..................e.g. "http://aaa.example/" or "http://aaa.example" or "http://aaa.example////" etc
                return "Macro";

            // Drops the query part from '?', so "page.html?x=1" becomes "page.html".
            Midname.useFormer('?');

            // For any extension other than "bin" (compared ignoring case), the text from the last
            // '.' is removed: with ext "html", "page.html" becomes "page"; with ext "bin" it stays
            // "page.html".
            if (!ext.Equals("bin", StringComparison.OrdinalIgnoreCase))
                if (Midname.LastDivide(".", null))
                    Midname.useFormer();

            // A second trim and null check are needed because removing the query part and the
            // extension can shorten the name further.
            Midname.Trim(null, KjString.SpChars);   // remove last slashes plus spaces.

            if (Midname.isNull) // ..................e.g. "http://aaa.example/" or "http://aaa.example" or "http://aaa.example////" etc
                return "Macro";

            // Characters listed in KjString.FilenameCharsBad are replaced by "_" so the result can
            // serve as a file name.
            Midname.swap_chars(KjString.FilenameCharsBad, "_", true);

            return Midname.String;
        }

        #endregion

        #region ++++ FormAnalyzer ++++ web form analyzer ++++

        /// <summary>
        /// 　command structure as below.
        /// 　:FormAnalyser(O:param,src=filename);      ← filename of original html
        /// 　:FormAnalyser(O:param,src=OriginalHtml);  ← OriginalHtml is html data e.g. "*b#c:\a.txt", "bianry[]", "text[]"
        /// 　/O:paramが返す値; enctype, UrlAction
        /// </summary>
        /// <returns>0: 正常終了、2: invalid、3: canceled</returns>
        private int comm_formAnalyser(KjMacro mother, KjString comm)
        {
            // fname prefixes every log line of this command with the command name and ExecId.
            string fname = "[comm_formAnalyser][Id=" + mother.ExecId + "]";
            log(fname + KjString.str_Enter);

            // A missing id-table entry for this ExecId means the run was canceled; 3 is returned
            // before any argument is read.
            if (read_IdTable(mother.ExecId) == null)
            {
                eLog(fname + " Canceled. ExecId=" + mother.ExecId);
                return 3;
            }

            TripleStr funcArgs = null;
            // Arguments are taken from the text after ':' and parsed into named values; funcArgs
            // stays null when comm is null or useLatter(':') fails.
            if (comm != null && comm.useLatter(':'))
                funcArgs = comm.get_elementValue_bsEsc(true);

            if (funcArgs == null)
            {
                eLog(fname + " ? " + comm.String);
                return 2;
            }

            // ReceiveData from:
            string str_originalHtml = funcArgs.get2ndString_igC("src");


            long el1;
            string str_rv;
            byte[] byte_rv;
            // src is evaluated by command_set_var, which can yield a number, a string or bytes;
            // only a string result is accepted as the HTML text, anything else returns 2 without a
            // log entry.
            KjMacro.varKind vk = mother.command_set_var(str_originalHtml, out el1, out str_rv, out byte_rv);
            if (vk != KjMacro.varKind.kVSTRING)
                return 2;

            // pos is the optional form number passed to webPageFormParams: it defaults to 0, must
            // evaluate to a number, and negative values are raised to 0, so pos=-2 behaves like
            // pos=0.
            long formnum = 0;
            string str_formnum = funcArgs.get2ndString_igC("pos");
            if (KjString.notNOZLS(str_formnum))
            {
                string strv;
                vk = mother.command_set_var(str_formnum, out formnum, out strv, out byte_rv);
                if (vk != KjMacro.varKind.kVLONG)
                    return 2;

                if (formnum < 0L)
                    formnum = 0L;
            }

            // The new analyser replaces whatever _fp held, so values set by earlier
            // FormAnalyserSet calls are no longer reachable; the Set, Delete, SelectRadio, Get and
            // post-data commands all work on this instance.
            _fp = new webPageFormParams(str_rv, (int)formnum, _log);

            // Report the analyzed results.
            mother.setValue_fromString(funcArgs, "O:EncType", _fp.Enctype);
            // The enctype and action URL found by the analyser are written to the variables named
            // by the O:EncType and O:Action arguments.
            mother.setValue_fromString(funcArgs, "O:Action", _fp.UrlAction);

            return 0;
        }

        /// <summary>
        /// :FormAnalyserSet(O:result,name=??,value=??,igC, encoded);
        /// </summary>
        /// <param name="comm"></param>
        /// <returns></returns>
        private int comm_formAnalyserSet(KjMacro mother, KjString comm, int opType)
        {
            string fname = "[comm_formAnalyserSet][Id=" + mother.ExecId + "]";
            mother.uLog((fname + TorveNix.KjString.str_Enter));

            if (read_IdTable(mother.ExecId) == null)
            {
                mother.uLogError(fname + " Canceled. ExecId=" + mother.ExecId);
                return 3;
            }

            TripleStr funcArgs = null;
            if (comm != null && comm.useLatter(':'))
                funcArgs = comm.get_elementValue_bsEsc(true);


            if (funcArgs == null)
            {
                mother.uLogError(fname + " ? " + comm.String);
                return 2;
            }

            // name, value
            string strName = funcArgs.get2ndString_igC("name");
            long el1;
            string str_rv;
            byte[] byte_rv;
            // name must evaluate to a string; a numeric or binary name returns 2.
            KjMacro.varKind vk = mother.command_set_var(strName, out el1, out str_rv, out byte_rv);

            // With UserDebug on, the varKind returned for the name is logged, which shows why a
            // name led to a 2 return.
            if (mother.UserDebug)
                mother.uLog(fname + " command_set_var(" + strName + ",) returned " + vk + ", longv=" + el1 + " name=" + str_rv);

            if (vk != KjMacro.varKind.kVSTRING)
                return 2;

            string strV = funcArgs.get2ndString_igC("value");
            long long_value;
            string value_rv;
            // value may evaluate to a number, which is turned into its decimal text, so value=42
            // is stored as "42"; a binary value returns 2.
            vk = mother.command_set_var(strV, out long_value, out value_rv, out byte_rv);

            if (mother.UserDebug)
                mother.uLog(fname + " command_set_var(" + strV + ",) returned " + vk + ", val_long=" + long_value + " val_str=" + value_rv);

            if (vk == KjMacro.varKind.kVLONG)
            {
                value_rv = long_value.ToString();
                vk = KjMacro.varKind.kVSTRING;
            }
            else if (vk != KjMacro.varKind.kVSTRING)
            {
                return 2;
            }

            // name_igC
            bool name_igC = false;
            // igC is a bare flag checked with isFlagged, while encoded is read as a boolean that
            // defaults to false.
            if (mother.isFlagged(funcArgs, "igC"))
                name_igC = true;

            // encoded
            bool encoded = mother.readAsBool(funcArgs, "encoded", false);
            if (mother.UserDebug)
                mother.uLog(fname + " encoded=" + encoded);

            object var_log = null;
            KjMacro.varType log_type = KjMacro.varType.kVTNOTHING;
            string outputName = funcArgs.get2ndString_igC("O:result");
            // O:result is optional; without it var_log stays null with type kVTNOTHING, and the
            // status texts below are handed to setValue_fromString with that target.
            if (outputName != null)
                var_log = mother.get_varHashkey(outputName, out log_type);

            // _fp is assigned only by comm_formAnalyser in this file; without that call the
            // command reports "NG: Null Instance" yet returns 0, so a script sees the failure only
            // through O:result or the log.
            if (_fp == null)
            {
                mother.setValue_fromString("NG: Null Instance", var_log, log_type);
                mother.uLogError(fname + " _fp is null");
                return 0;
            }

            // no_dup_check and no_conv_HTML_CER only matter for opType 2 and 3, where they are
            // passed to Add_textInput and Add_fileInput.
            bool need_dup_check = true;
            if (mother.isFlagged(funcArgs, "no_dup_check"))
                need_dup_check = false;

            bool convert_html_code = true;
            if (mother.isFlagged(funcArgs, "no_conv_HTML_CER"))
                convert_html_code = false;

            bool b_rv = false;
            // opType picks the operation: 0 calls setParam with the igC flag, 1 calls
            // setParamSelect, 2 Add_textInput and 3 Add_fileInput; any other value leaves b_rv
            // false and is reported as NG.
            if (opType == 1)
            {
                b_rv = _fp.setParamSelect(str_rv, value_rv, encoded);
            }
            else if (opType == 0)
            {
                b_rv = _fp.setParam(str_rv, name_igC, value_rv, encoded);
            }
            else if (opType == 2)
            {
                b_rv = _fp.Add_textInput(need_dup_check, str_rv, value_rv, encoded, convert_html_code);
            }
            else if (opType == 3)
            {
                b_rv = _fp.Add_fileInput(need_dup_check, str_rv, value_rv, encoded, convert_html_code);
            }

            // Success and failure both return 0; the outcome is written as an NG_PREFIX or "OK:"
            // text listing name, igC, value and encoded to O:result and the log.
            if (b_rv == false)
            {
                string strLog = TorveNix.KjString.NG_PREFIX + " name=" + str_rv + " igC=" + name_igC + " value=" + value_rv + " encoded=" + encoded;
                mother.setValue_fromString(strLog, var_log, log_type);
                mother.uLogError(fname + strLog);
                return 0;
            }
            else
            {
                string strLog = "OK: name=" + str_rv + " igC=" + name_igC + " value=" + value_rv + " encoded=" + encoded;
                mother.setValue_fromString(strLog, var_log, log_type);
                mother.uLog(fname + strLog);
                return 0;
            }
        }

        /// <summary>
        /// :FormAnalyserDelete(name=??,value=??, igC);
        /// </summary>
        /// <param name="comm"></param>
        /// <returns></returns>
        private int comm_formAnalyserDelete(KjMacro mother, KjString comm)
        {
            string fname = "[comm_formAnalyserDelete][Id=" + mother.ExecId + "]";
            mother.uLog(fname + TorveNix.KjString.str_Enter);

            if (read_IdTable(mother.ExecId) == null)
            {
                mother.uLogError(fname + " Canceled. ExecId=" + mother.ExecId);
                return 3;
            }

            TripleStr funcArgs = null;
            if (comm != null && comm.useLatter(':'))
                funcArgs = comm.get_elementValue_bsEsc(true);


            if (funcArgs == null)
            {
                mother.uLogError(fname + " ? " + comm.String);
                return 2;
            }

            // name
            string strName = funcArgs.get2ndString_igC("name");
            string name_rv = null;
            // name is read with getStringValue rather than command_set_var; a false result returns
            // 2.
            if (mother.getStringValue(strName, ref name_rv) == false)
                return 2;

            // value
            string value_rv = null;
            string strV = funcArgs.get2ndString_igC("value");
            // value is optional; when absent, value_rv stays null and deleteParam receives null as
            // the value. strName is reused here only to hold the value expression.
            if (strV != null)
            {
                strName = strV;
                if (mother.getStringValue(strName, ref value_rv) == false)
                    return 2;
            }
            log(fname + " name=" + name_rv + " value=" + value_rv);


            // igC
            bool name_igC = mother.readAsBool(funcArgs, "igC", false);


            object var_log = null;
            KjMacro.varType log_type = KjMacro.varType.kVTNOTHING;
            string outputName = funcArgs.get2ndString_igC("O:result");
            if (outputName != null)
                var_log = mother.get_varHashkey(outputName, out log_type);

            if (_fp == null)
            {
                mother.setValue_fromString("NG: Null Instance", var_log, log_type);
                mother.uLogError(fname + " _fp is null");
                return 0;
            }

            // The same igC flag is passed for both the name and the value case argument of
            // deleteParam. The report below is "OK:" whenever _fp exists, whatever deleteParam
            // found.
            _fp.deleteParam(name_rv, name_igC, value_rv, name_igC);
            string strLog = "OK: name=" + name_rv + " igC=" + name_igC + " value=" + value_rv;
            mother.setValue_fromString(strLog, var_log, log_type);
            mother.uLog(fname + strLog);
            return 0;
        }


        /// <summary>
        /// :FormAnalyserSelectRadio(name=??,value=??, n_igC, v_igC);
        /// </summary>
        /// <param name="comm"></param>
        /// <returns></returns>
        private int comm_formAnalyserSelectRadio(KjMacro mother, KjString comm)
        {
            string fname = "[comm_formAnalyserSelectRadio][Id=" + mother.ExecId + "]";
            mother.uLog(fname + TorveNix.KjString.str_Enter);

            if (read_IdTable(mother.ExecId) == null)
            {
                mother.uLogError(fname + " Canceled. ExecId=" + mother.ExecId);
                return 3;
            }

            TripleStr funcArgs = null;
            if (comm != null && comm.useLatter(':'))
                funcArgs = comm.get_elementValue_bsEsc(true);


            if (funcArgs == null)
            {
                mother.uLogError(fname + " ? " + comm.String);
                return 2;
            }


            // name, value
            string strName = funcArgs.get2ndString_igC("name");
            long el1;
            string str_rv;
            byte[] byte_rv;
            // name must be a string; value is accepted as a string or as a number turned into its
            // decimal text, as in FormAnalyserSet.
            KjMacro.varKind vk = mother.command_set_var(strName, out el1, out str_rv, out byte_rv);
            if (vk != KjMacro.varKind.kVSTRING)
                return 2;

            string strV = funcArgs.get2ndString_igC("value");
            long long_value;
            string value_rv;
            vk = mother.command_set_var(strV, out long_value, out value_rv, out byte_rv);
            if (vk == KjMacro.varKind.kVLONG)
            {
                value_rv = long_value.ToString();
                vk = KjMacro.varKind.kVSTRING;
            }
            else if (vk != KjMacro.varKind.kVSTRING)
            {
                return 2;
            }

            log(fname + " name=" + str_rv + " value=" + value_rv);

            // name_igC
            bool name_igC = mother.readAsBool(funcArgs, "name_igC", false);

            // value_igC
            bool value_igC = mother.readAsBool(funcArgs, "value_igC", false);


            object var_log = null;
            KjMacro.varType log_type = KjMacro.varType.kVTNOTHING;
            string outputName = funcArgs.get2ndString_igC("o:result");
            if (outputName != null)
                var_log = mother.get_varHashkey(outputName, out log_type);

            if (_fp == null)
            {
                mother.setValue_fromString("NG: Null Instance", var_log, log_type);
                mother.uLogError(fname + " _fp is null");
                return 0;
            }

            // A false result from setParamRadio is reported as NG together with both flags; either
            // way the command returns 0.
            if (_fp.setParamRadio(str_rv, name_igC, value_rv, value_igC) == false)
            {
                string strLog = TorveNix.KjString.NG_PREFIX + " name=" + str_rv + " n_igC=" + name_igC + " value=" + value_rv + " v_igC=" + value_igC;
                mother.setValue_fromString(strLog, var_log, log_type);
                mother.uLogError(fname + strLog);
                return 0;
            }
            else
            {
                string strLog = "OK: name=" + str_rv + " n_igC=" + name_igC + " value=" + value_rv + " v_igC=" + value_igC;
                mother.setValue_fromString(strLog, var_log, log_type);
                mother.uLog(fname + strLog);
                return 0;
            }
        }


        /// <summary>
        ///  :FormAnalyserGet(O:result, name=??,igC);
        /// </summary>
        /// <param name="comm"></param>
        /// <returns></returns>
        private int comm_formAnalyserGet(KjMacro mother, KjString comm)
        {
            string fname = "[comm_formAnalyserGet][Id=" + mother.ExecId + "]";
            mother.uLog(fname + TorveNix.KjString.str_Enter);

            if (read_IdTable(mother.ExecId) == null)
            {
                mother.uLogError(fname + " Canceled. ExecId=" + mother.ExecId);
                return 3;
            }

            TripleStr funcArgs = null;
            if (comm != null && comm.useLatter(':'))
                funcArgs = comm.get_elementValue_bsEsc(true);


            if (funcArgs == null)
            {
                mother.uLogError(fname + " ? " + comm.String);
                return 2;
            }


            // name
            string strName = funcArgs.get2ndString_igC("name");
            long el1;
            string str_rv;
            byte[] byte_rv;
            // name must evaluate to a string, otherwise 2 is returned before _fp is checked.
            KjMacro.varKind vk = mother.command_set_var(strName, out el1, out str_rv, out byte_rv);
            if (vk != KjMacro.varKind.kVSTRING)
                return 2;

            log(fname + " name=" + str_rv);

            // igC
            bool name_igC = mother.readAsBool(funcArgs, "igC", false);


            object var_log = null;
            KjMacro.varType log_type = KjMacro.varType.kVTNOTHING;
            string outputName = funcArgs.get2ndString_igC("O:result");
            if (outputName != null)
                var_log = mother.get_varHashkey(outputName, out log_type);

            if (_fp == null)
            {
                mother.setValue_fromString("NG: Null Instance", var_log, log_type);
                mother.uLogError(fname + " _fp is null");
                return 0;
            }

            // Get Item value
            string value_rv = null;
            // A null from getParam counts as not found and is reported as NG; an empty string is a
            // found value and is passed on.
            if ((value_rv = _fp.getParam(str_rv, name_igC)) == null)
            {
                string strLog = TorveNix.KjString.NG_PREFIX + " name=" + str_rv + " igC=" + name_igC + " value=" + value_rv;
                mother.setValue_fromString(strLog, var_log, log_type);
                mother.uLogError(fname + strLog);
                return 0;
            }

            // Got. Report value.
            outputName = funcArgs.get2ndString_igC("O:value");
            // O:value is optional; the value is stored only when that argument names a variable,
            // while O:result receives the status text.
            if (outputName != null)
            {
                KjMacro.varType kvt = KjMacro.varType.kVTNOTHING;
                object var_valueItem = mother.get_varHashkey(outputName, out kvt);
                mother.setValue_fromString(value_rv, var_valueItem, kvt);
            }

            // return to log register.
            string strLog2 = "OK: name=" + str_rv + " igC=" + name_igC + " value=" + value_rv;
            mother.setValue_fromString(strLog2, var_log, log_type);
            mother.uLog(fname + strLog2);
            return 0;
        }


        /// <summary>
        /// Get URL-encoded HTTP POST data.
        /// 【Example】
        /// !%Example
        /// .............
        /// /* get html form analyzer instance. */
        /// :FormAnalyser(O:param, src="http://e-words.jp/search/?kensaku_moji=%B8%A1%BA%F7&symbol=");
        ///
        /// /* set data to html input form. these data are same as you select 'XOOPS' at http://e-words.jp/search/ */
        /// :FormAnalyserSet(O:result, name=kensaku_moji, "testtest");
        /// :FormAnalyserSet(O:result, name=symbol, "");
        ///
        /// /* 省略は空文字列扱い */
        /// :FormAnalyserSelectRadio(O:result, name="kensaku_type", value="multi");
        ///
        /// /* junk集合 */
        /// :FormAnalyserSet(O:result, name=mode, value="search", igC);
        /// :FormAnalyserSet(O:result, name=order_flg, value="0", igC);
        /// :FormAnalyserSet(O:result, name=page, value="1", igC);
        /// :FormAnalyserSet(O:result, name=kensaku_hakken_date_from, value="", igC);
        /// :FormAnalyserSet(O:result, name=kensaku_hakken_date_to, value="", igC);
        /// 
        /// /* TEST */
        /// :FormAnalyserGetUrlencoded(O:PostData, O:result, encType = `application/x-www-form-urlencoded`);
        /// :MsgBoxOk(O:result);
        /// !/Example
        /// </summary>
        /// <param name="comm"></param>
        /// <returns></returns>
        private int comm_formAnalyserGetUrlencoded(KjMacro mother, KjString comm)
        {
            string fname = "[comm_formAnalyserGetUrlencoded][Id=" + mother.ExecId + "]";
            mother.uLog(fname + TorveNix.KjString.str_Enter);

            if (read_IdTable(mother.ExecId) == null)
            {
                mother.uLogError(fname + " Canceled. ExecId=" + mother.ExecId);
                return 3;
            }

            TripleStr funcArgs = null;
            if (comm != null && comm.useLatter(':'))
                funcArgs = comm.get_elementValue_bsEsc(true);


            if (funcArgs == null)
            {
                mother.uLogError(fname + " ? " + comm.String);
                return 2;
            }

            // enctypeを読み取り
            string enctype = null;
            // encType is optional; an empty result is turned into null, so get_postData_urlencoded
            // receives null both when the argument is missing and when it evaluates to "". The
            // varKind returned by command_set_var is not checked, so only its string output is
            // used.
            string str_encType = funcArgs.get2ndString_igC("encType");
            if (str_encType != null)
            {
                long el1;
                byte[] byte_rv;
                mother.command_set_var(str_encType, out el1, out enctype, out byte_rv);
            }
            if (enctype != null && enctype.Length < 1) enctype = null;


            // readout target PostData
            object var_postData = null;
            KjMacro.varType log_type = KjMacro.varType.kVTNOTHING;
            string outputName = funcArgs.get2ndString_igC("O:PostData");
            if (outputName != null)
                var_postData = mother.get_varHashkey(outputName, out log_type);
            // O:PostData is required: without a variable to receive the data the command returns 2
            // before _fp is checked.
            if (var_postData == null)
            {
                mother.uLogError(fname + " ? O:PostData");
                return 2;
            }

            // return to log register.
            object var_log = null;
            KjMacro.varType log_type2 = KjMacro.varType.kVTNOTHING;
            outputName = funcArgs.get2ndString_igC("o:result");
            if (outputName != null)
                var_log = mother.get_varHashkey(outputName, out log_type2);

            if (_fp == null)
            {
                if (var_log != null)
                    mother.setValue_fromString("NG: Null Instance", var_log, log_type2);
                mother.uLogError(fname + " _fp is null");
                return 0;
            }

            // Get
            string ret = _fp.get_postData_urlencoded(enctype);
            // A null or empty encoded string is reported as "NG: empty" and nothing is written to
            // O:PostData.
            if (KjString.isNOZLS(ret))
            {
                ret = "NG: empty";
                mother.setValue_fromString(ret, var_log, log_type2);
                mother.uLogError(fname + ret);
                return 0;
            }

            mother.uLog(fname + " Got Url-Encoded; " + ret);

            // If storing into O:PostData succeeds, O:result gets Prefix_OK; otherwise it gets
            // NG_PREFIX followed by the encoded data itself.
            if (mother.setValue_fromString(ret, var_postData, log_type))
                ret = Prefix_OK;
            else
                ret = KjString.NG_PREFIX + ret;

            mother.setValue_fromString(ret, var_log, log_type2);
            log(fname + ret);

            return 0;
        }

        /// <summary>
        /// Get multipart/form-data HTTP POST data.
        /// 【Example】
        /// !%Example
        /// :FormAnalyser(O:param,src=filename);
        /// :FormAnalyserSet(O:result, type="file", name="file", value = filename, igC, encoded = false);
        /// 
        /// :FormAnalyserGetMultipartFormData(O:PostData, O:result, O:cType, encType = `multipart/form-data`);
        /// !/Example
        /// </summary>
        /// <param name="comm"></param>
        /// <returns></returns>
        private int comm_formAnalyserGetMultipartFormData(KjMacro mother, KjString comm)
        {
            string fname = "[comm_formAnalyserGetMultipartFormData][Id=" + mother.ExecId + "]";
            mother.uLog(fname + TorveNix.KjString.str_Enter);

            if (read_IdTable(mother.ExecId) == null)
            {
                mother.uLogError(fname + " Canceled. ExecId=" + mother.ExecId);
                return 3;
            }

            TripleStr funcArgs = null;
            if (comm != null && comm.useLatter(':'))
                funcArgs = comm.get_elementValue_bsEsc(true);


            if (funcArgs == null)
            {
                mother.uLogError(fname + " ? " + comm.String);
                return 2;
            }

            // encTypeを読み取り
            string enctype = null;
            string str_encType = funcArgs.get2ndString_igC("encType");
            if (str_encType != null)
            {
                long el1;
                byte[] byte_rv;
                mother.command_set_var(str_encType, out el1, out enctype, out byte_rv);
            }
            if (enctype != null && enctype.Length < 1) enctype = null;

            // target PostData readout
            object var_postData = null;
            KjMacro.varType log_type = KjMacro.varType.kVTNOTHING;
            string outputName = funcArgs.get2ndString_igC("O:PostData");
            if (outputName != null)
                var_postData = mother.get_varHashkey(outputName, out log_type);
            if (var_postData == null)
            {
                mother.uLogError(fname + " ? O:PostData");
                return 2;
            }

            // O:PostData must name a binary variable: every bit of kVTBinaryMask must be set in
            // its type, otherwise 2 is returned.
            if ((log_type & KjMacro.varType.kVTBinaryMask) != KjMacro.varType.kVTBinaryMask)
            {
                mother.uLogError(fname + " ?  Not bin[] nor binl[], O:PostData");
                return 2;
            }

            // return to log register.
            object var_log = null;
            KjMacro.varType log_type2 = KjMacro.varType.kVTNOTHING;
            outputName = funcArgs.get2ndString_igC("O:result");
            if (outputName != null)
                var_log = mother.get_varHashkey(outputName, out log_type2);

            // out cType
            object var_cType = null;
            KjMacro.varType ctype_typ = KjMacro.varType.kVTNOTHING;
            outputName = funcArgs.get2ndString_igC("O:cType");
            // O:cType is optional and receives the content type that
            // get_postData_multipartFormData returns through par_cType.
            if (outputName != null)
                var_cType = mother.get_varHashkey(outputName, out ctype_typ);


            if (_fp == null)
            {
                mother.setValue_fromString("NG: Null Instance", var_log, log_type2);
                mother.uLogError(fname + " _fp is null");
                return 0;
            }

            // Get
            string par_cType;
            // The body comes back as a KjByte; a zero-length body is reported as NG and neither
            // O:PostData nor O:cType is written.
            KjByte ret = _fp.get_postData_multipartFormData(enctype, out par_cType);
            if (ret.Length < 1)
            {
                outputName = KjString.NG_PREFIX + " empty";
                mother.setValue_fromString(outputName, var_log, log_type2);
                mother.uLogError(fname + outputName);
                return 0;
            }

            mother.uLog(fname + " Got multipart/form-data; " + ret.Length + "[bytes], cType=" + par_cType);
            // A failure to store the content type is only logged; the body is still written to
            // O:PostData, and O:result reflects only that write.
            if (mother.setValue_fromString(par_cType, var_cType, ctype_typ) == false)
                mother.uLogError(fname + " cType couldnot be set, ctype_typ=" + ctype_typ);

            if (mother.setValue_fromBinary(log_type, var_postData, ret.Byte))
                outputName = Prefix_OK;
            else
                outputName = "NG:";

            mother.setValue_fromString(outputName, var_log, log_type2);
            log(fname + outputName);
            return 0;
        }

        /// <summary>
        /// commの:urlCombine(O:url, base=`http://*.*`, next=`/index.html`);
        /// </summary>
        /// <param name="comm"></param>
        /// <returns></returns>
        private int comm_urlCombine(KjMacro mother, KjString comm)
        {
            string fname = "[comm_urlCombine][Id=" + mother.ExecId + "]";
            mother.uLog(fname + TorveNix.KjString.str_Enter);

            if (read_IdTable(mother.ExecId) == null)
            {
                mother.uLogError(fname + " Canceled. ExecId=" + mother.ExecId);
                return 3;
            }

            TripleStr funcArgs = null;
            if (comm != null && comm.useLatter(':'))
                funcArgs = comm.get_elementValue_bsEsc(true);

            if (funcArgs == null)
            {
                mother.uLogError(fname + " ? " + comm.String);
                return 2;
            }

            // base and next are both required and must be non-empty; either one missing returns 2
            // without a log entry.
            string urlBase = mother.getStrValue(funcArgs, "base");
            if (KjString.isNOZLS(urlBase))
                return 2;

            string urlNext = mother.getStrValue(funcArgs, "next");
            if (KjString.isNOZLS(urlNext))
                return 2;

            log(fname + " base=" + urlBase + " next=" + urlNext);
            // HttpAccess.createURL builds the result from the base URL and the next part; _fp is
            // not used, so this command works without FormAnalyser.
            string url = HttpAccess.createURL(urlBase, urlNext);

            // output result.
            string outputName = funcArgs.get2ndString_igC("O:url");
            // O:url is optional; without it the combined URL is discarded and 0 is still returned.
            if (outputName != null)
            {
                KjMacro.varType kvt = KjMacro.varType.kVTNOTHING;
                object var_valueItem = mother.get_varHashkey(outputName, out kvt);
                mother.setValue_fromString(url, var_valueItem, kvt);
            }

            return 0;
        }
        #endregion

        #region ++++ I/O ドライバ ++++ password manager ++++

        /// <summary>
        /// :readPassw(O:id,O:passw,key=`hostname`);
        /// </summary>
        /// <param name="comm"></param>
        /// <returns></returns>
        private int comm_readPassw(KjMacro mother, KjString comm)
        {
            string fname = "[comm_readPassw][Id=" + mother.ExecId + "]";
            mother.uLog(fname + TorveNix.KjString.str_Enter);

            if (read_IdTable(mother.ExecId) == null)
            {
                mother.uLogError(fname + " Canceled. ExecId=" + mother.ExecId);
                return 3;
            }

            TripleStr funcArgs = null;
            if (comm != null && comm.useLatter(':'))
                funcArgs = comm.get_elementValue_bsEsc(true);

            if (funcArgs == null)
            {
                mother.uLogError(fname + " ? " + comm.String);
                return 2;
            }

            // key must be non-empty; it is the lookup key passed with Env.Reg to
            // SetPassw.getPassw.
            string key = mother.getStrValue(funcArgs, "key");
            if (KjString.isNOZLS(key))
                return 2;

            log(fname + " key=" + key);

            string[] idpassw = SetPassw.getPassw(key, Env.Reg);
            // getPassw signals an error with a null first element and the message in the second;
            // the message is logged and then replaced by "", so O:id receives null and O:passw an
            // empty string rather than the error text, and the command still returns 0.
            if (idpassw[0] == null)
            {
                mother.uLogError(fname + " getPassw() error, " + idpassw[1]);
                idpassw[1] = "";
            }


            // O:id and O:passw are both optional and written independently of each other.
            string outputName = funcArgs.get2ndString_igC("O:id");
            if (outputName != null)
            {
                KjMacro.varType kvt = KjMacro.varType.kVTNOTHING;
                object var_valueItem = mother.get_varHashkey(outputName, out kvt);
                mother.setValue_fromString(idpassw[0], var_valueItem, kvt);
            }


            outputName = funcArgs.get2ndString_igC("O:passw");
            if (outputName != null)
            {
                KjMacro.varType kvt = KjMacro.varType.kVTNOTHING;
                object var_valueItem = mother.get_varHashkey(outputName, out kvt);
                mother.setValue_fromString(idpassw[1], var_valueItem, kvt);
            }

            return 0;
        }

        /// <summary>
        /// :setPassw(key=`hostname`,id=`????`,passw=`???`);
        /// </summary>
        /// <param name="comm"></param>
        /// <returns></returns>
        private int comm_setPassw(KjMacro mother, KjString comm)
        {
            string fname = "[comm_setPassw][Id=" + mother.ExecId + "]";
            mother.uLog(fname + TorveNix.KjString.str_Enter);

            if (read_IdTable(mother.ExecId) == null)
            {
                mother.uLogError(fname + " Canceled. ExecId=" + mother.ExecId);
                return 3;
            }

            TripleStr funcArgs = null;
            if (comm != null && comm.useLatter(':'))
                funcArgs = comm.get_elementValue_bsEsc(true);

            if (funcArgs == null)
            {
                mother.uLogError(fname + " ? " + comm.String);
                return 2;
            }

            // key, id and passw must all be non-empty; any missing one returns 2 before anything
            // is stored.
            string key = mother.getStrValue(funcArgs, "key");
            if (KjString.isNOZLS(key))
                return 2;

            string strId = mother.getStrValue(funcArgs, "id");
            if (KjString.isNOZLS(strId))
                return 2;

            string strPassw = mother.getStrValue(funcArgs, "passw");
            if (KjString.isNOZLS(strPassw))
                return 2;

            // Only key and id go to the log; the password is passed to setPassw but not logged.
            log(fname + " key=" + key + " id=" + strId);

            string ret = SetPassw.setPassw(key, Env.Reg, strId, strPassw);
            // setPassw reports failure through a result text starting with "NG:", which is logged
            // and turned into return code 2.
            if (ret.StartsWith("NG:"))
            {
                mother.uLogError(fname + " setPassw() error, " + ret);
                return 2;
            }

            return 0;
        }
        #endregion

        // ------------

        /// <summary>
        /// :FormAnalyserFindFormByAttribute(O:index, src=`original.html`, name=`type`, value = `file`);
        /// </summary>
        /// <param name="comm"></param>
        /// <returns></returns>
        private int comm_formAnalyserFindFormByAttribute(KjMacro mother, KjString comm)
        {
            string fname = "[comm_formAnalyserFindFormByAttribute][Id=" + mother.ExecId + "]";
            mother.uLog(fname + TorveNix.KjString.str_Enter);

            if (read_IdTable(mother.ExecId) == null)
            {
                mother.uLogError(fname + " Canceled. ExecId=" + mother.ExecId);
                return 3;
            }

            TripleStr funcArgs = null;
            if (comm != null && comm.useLatter(':'))
                funcArgs = comm.get_elementValue_bsEsc(true);


            if (funcArgs == null)
            {
                mother.uLogError(fname + " ? " + comm.String);
                return 2;
            }

            // src html
            string src = null;
            // src, name and value are each read with getStringValue; a false result for any of
            // them is logged with the whole command text and returns 2.
            if (mother.getStringValue(funcArgs.get2ndString_igC("src"), ref src) == false)
            {
                mother.uLogError(fname + " ? src " + comm.String);
                return 2;
            }

            // name
            string name = null;
            if (mother.getStringValue(funcArgs.get2ndString_igC("name"), ref name) == false)
            {
                mother.uLogError(fname + " ? name " + comm.String);
                return 2;
            }

            // name toLowerCase
            if (name != null) name = name.ToLower();

            // value
            string value = null;
            if (mother.getStringValue(funcArgs.get2ndString_igC("value"), ref value) == false)
            {
                mother.uLogError(fname + " ? value " + comm.String);
                return 2;
            }

            // output result.
            object var_index = null;
            KjMacro.varType index_typ = KjMacro.varType.kVTNOTHING;
            string outputName = funcArgs.get2ndString_igC("O:index");
            if (outputName != null)
                var_index = mother.get_varHashkey(outputName, out index_typ);
            // O:index is required, as the form index is the only output of this command.
            if (var_index == null)
            {
                mother.uLogError(fname + " ? O:index");
                return 2;
            }


            // findFormByAttribute is static and works on src directly, so this command neither
            // needs nor changes _fp and can run before FormAnalyser.
            int index = webPageFormParams.findFormByAttribute(src, name, value);
            mother.uLog(fname + " Got index; " + index);

            // The index is stored as a number; whether that worked is only written to the log, as
            // Prefix_OK or "NG:".
            if (mother.setValue_fromLong(index, var_index, index_typ))
                outputName = Prefix_OK;
            else
                outputName = "NG:";

            log(fname + outputName);
            return 0;
        }

        /// <summary>
        /// :FormAnalyserGetGetMethodUrl(O:result, O:url, encType = `application/x-www-form-urlencoded`);
        /// </summary>
        private int comm_formAnalyserGetGetMethodUrl(KjMacro mother, KjString comm)
        {
            string fname = "[comm_formAnalyserGetGetMethodUrl][Id=" + mother.ExecId + "]";
            mother.uLog(fname + TorveNix.KjString.str_Enter);

            if (read_IdTable(mother.ExecId) == null)
            {
                mother.uLogError(fname + " Canceled. ExecId=" + mother.ExecId);
                return 3;
            }

            TripleStr funcArgs = null;
            if (comm != null && comm.useLatter(':'))
                funcArgs = comm.get_elementValue_bsEsc(true);


            if (funcArgs == null)
            {
                mother.uLogError(fname + " ? " + comm.String);
                return 2;
            }

            // readout encType param
            string encType = mother.getStrValue(funcArgs, "encType");
            if (encType != null && encType.Length < 1) encType = null;

            // readout output
            object var_url = null;
            KjMacro.varType dmy1 = KjMacro.varType.kVTNOTHING;
            string outputName = funcArgs.get2ndString_igC("O:url");
            if (outputName != null)
                var_url = mother.get_varHashkey(outputName, out dmy1);
            // O:url is required; the variable type read into dmy1 is used only when the URL is
            // stored.
            if (var_url == null)
            {
                mother.uLogError(fname + " ? O:url");
                return 2;
            }

            // return to log register.
            object var_log = null;
            KjMacro.varType log_type2 = KjMacro.varType.kVTNOTHING;
            outputName = funcArgs.get2ndString_igC("O:result");
            if (outputName != null)
                var_log = mother.get_varHashkey(outputName, out log_type2);

            if (_fp == null)
            {
                mother.setValue_fromString("NG: Null Instance", var_log, log_type2);
                mother.uLogError(fname + " _fp is null");
                return 0;
            }

            outputName = _fp.getUrl_withUrlencodedParams(encType);
            // A null or empty result from getUrl_withUrlencodedParams is reported as "NG: empty"
            // and O:url is left untouched.
            if (KjString.isNOZLS(outputName))
            {
                outputName = "NG: empty";
                mother.setValue_fromString(outputName, var_log, log_type2);
                mother.uLogError(fname + outputName);
                return 0;
            }

            mother.uLog(fname + " Got Url-Encoded; " + outputName);

            // On a failed store O:result gets NG_PREFIX followed by the URL, in the same way as
            // FormAnalyserGetUrlencoded reports its data.
            if (mother.setValue_fromString(outputName, var_url, dmy1))
                outputName = Prefix_OK;
            else
                outputName = KjString.NG_PREFIX + outputName;

            mother.setValue_fromString(outputName, var_log, log_type2);
            log(fname + outputName);

            return 0;
        }


        /// <summary>
        /// :clearHtmlTags(O:text, src=`VALUE`);
        /// </summary>
        /// <param name="comm"></param>
        /// <returns></returns>
        private int comm_clearHtmlTags(KjMacro mother, KjString comm)
        {
            string fname = "[comm_clearHtmlTags][Id=" + mother.ExecId + "]";
            mother.uLog(fname + TorveNix.KjString.str_Enter);

            if (read_IdTable(mother.ExecId) == null)
            {
                mother.uLogError(fname + " Canceled. ExecId=" + mother.ExecId);
                return 3;
            }

            TripleStr funcArgs = null;
            if (comm != null && comm.useLatter(':'))
                funcArgs = comm.get_elementValue_bsEsc(true);


            if (funcArgs == null)
            {
                mother.uLogError(fname + " ? " + comm.String);
                return 2;
            }

            // src html
            string src = null;
            // src must resolve through getStringValue and be non-empty; either failure returns 2
            // without a log entry.
            if (mother.getStringValue(funcArgs.get2ndString_igC("src"), ref src) == false)
                return 2;

            if (KjString.isNOZLS(src))
                return 2;

            // Tags are removed by clearHtmlTags on the text; like urlCombine, this command does
            // not use _fp.
            src = clearHtmlTags(src);



            // output result.
            string outputName = funcArgs.get2ndString_igC("O:text");
            // O:text is optional; without it the stripped text is discarded and 0 is still
            // returned.
            if (outputName != null)
            {
                KjMacro.varType kvt = KjMacro.varType.kVTNOTHING;
                object var_valueItem = mother.get_varHashkey(outputName, out kvt);
                mother.setValue_fromString(src, var_valueItem, kvt);
            }
            return 0;
        }

    }
}
