/*
 * Macro command handlers that write to a key store, build multipart form data, fetch pages over
 * HTTP GET and POST, report download progress, and save or load cookies. The HTTP handlers and the
 * cookie commands share the `_cookie` jar: each request sends it and then merges the cookies it
 * receives, so a later GET or POST reuses an earlier session. The `IdTable` entry keyed by
 * `mother.ExecId` is checked before work begins; a missing entry means the run was cancelled and
 * the handler returns 3. The same entry then holds the status text that the progress callback
 * rewrites. Handlers return 0 once the command has been handled, even when an NG text went to an
 * output variable, and return 2 when the command cannot be parsed or a request cannot be set up.
 */
using System;
using TorveNix;
using PellaLin;
using KjTcpIp;

namespace KjMacroExNs
{
  public partial class KjMacroEx
  {
    /// <summary>
    /// Writes or deletes entries selected by `opMode`. Mode 0 stores a bool, 1 stores a long as
    /// text, 2 stores a string into the key store or one of four `plMngr` tables, and 3 appends a
    /// string. Mode 100 removes the key and 101 removes every key that starts with it. The outcome
    /// is written to the output variable as `OK_PREFIX` or an NG-prefixed message.
    /// </summary>
    private int comm_regSet(KjMacro mother, KjString comm, int opMode)
    {
      string tag = "[comm_regSet][Id=" + mother.ExecId + "]";
      string valuePar = null;
      TripleStr triple;
      object retObj;
      KjMacro.varType retTy;
      int hkey_rslt;
      try
      {
        mother.uLog(tag + " Enter, opMode=" + opMode.ToString());
        // `get_hkey_rslt` fills `triple`, `retObj` and `retTy`; any nonzero result is returned
        // unchanged, so nothing is read or stored.
        hkey_rslt = this.get_hkey_rslt(mother, comm, tag, out triple, out retObj, out retTy);
        if (hkey_rslt != 0)
          return hkey_rslt;
        bool boolValue = false;
        long longValue = 0;
        string stringValue = "";
        // Only the write modes need a value. Modes 100 and 101 skip this step. Every mode other
        // than 0 and 1, including 2 and 3, reads the value as a string.
        if (opMode != 100 && opMode != 101)
        {
          valuePar = triple.get2ndString_igC("value");
          if (opMode == 0)
          {
            mother.readAsBool(valuePar, ref boolValue);
            mother.uLog(tag + " value is " + boolValue.ToString());
          }
          else if (opMode == 1)
          {
            mother.getLongValue(valuePar, ref longValue);
            mother.uLog(tag + " value is " + longValue.ToString());
          }
          else
          {
            mother.getStringValue(valuePar, ref stringValue);
            mother.uLog(tag + " value is " + stringValue);
          }
        }
        // The key goes through `getStringValue`, so it may come from a variable. A null or empty
        // key still returns 0, with the NG message in the output variable, so the macro keeps
        // running.
        string regKey = null;
        string parname = triple.get2ndString_igC("key");
        mother.getStringValue(parname, ref regKey);
        if (KjString.isNOZLS(regKey))
        {
          string ngMessage = KjString.NG_PREFIX + " 'key' is NOZLS, comm=" + comm.String;
          eLog(tag + ngMessage);
          mother.setValue_fromString(ngMessage, retObj, retTy);
          return 0;
        }
        // `warnMesg` stays null on success; each branch sets it only when its store call reports a
        // failure.
        string warnMesg = null;
        if (opMode == 0)
        {
          if (this.Env.Reg.setBool(regKey, boolValue) < 0)
            warnMesg = " setBool() error, key=" + regKey;
        }
        else if (opMode == 1)
        {
          // The long is saved as decimal text, for example 42 becomes "42", through the same
          // `setString` call used for strings.
          if (this.Env.Reg.setString(regKey, longValue.ToString()) < 0)
            warnMesg = " setString() error, key=" + regKey;
        }
        else if (opMode == 2)
        {
          // The flags are tested in this order and the first one found wins, so a command flagged
          // with both `webAppkey` and `uaid` uses store 2. No flag means the plain key store.
          int store = 0;
          if (mother.isFlagged(triple, "HostAppRelations.Keys"))
            store = 1;
          else if (mother.isFlagged(triple, "webAppkey"))
            store = 2;
          else if (mother.isFlagged(triple, "uaid"))
            store = 3;
          else if (mother.isFlagged(triple, "uaidptn"))
            store = 4;
          if (store == 0)
          {
            if (this.Env.Reg.setString(regKey, stringValue) < 0)
              warnMesg = " setString() error, key=" + regKey;
          }
          else if (store == 1)
          {
            // `registRelation` returns nothing that is checked here, so this path always reports
            // OK.
            this.Env.plMngr.HstRel.registRelation(regKey, stringValue, "");
          }
          else if (store == 2)
          {
            string result = this.Env.plMngr.AppInf.set_appInfo(regKey, stringValue, null, true);
            if (KjString.isNG_prefixed(result))
              warnMesg = result;
          }
          else if (store == 3)
          {
            // `Id` starts at -1; if `convertToInt32_strict` leaves it unchanged, -1 is what
            // `set_uaidInfo` receives.
            int Id = -1;
            KjString.convertToInt32_strict(regKey, ref Id);
            string result = this.Env.plMngr.AppInf.set_uaidInfo(Id, stringValue);
            if (KjString.isNG_prefixed(result))
              warnMesg = result;
          }
          else if (store == 4)
          {
            int Id = -1;
            KjString.convertToInt32_strict(regKey, ref Id);
            string result = this.Env.plMngr.AppInf.set_uaidPatternInfo(Id, stringValue);
            if (KjString.isNG_prefixed(result))
              warnMesg = result;
          }
        }
        else if (opMode == 3)
        {
          bool prepend = false;
          if (mother.isFlagged(triple, "prepend"))
            prepend = true;
          // A missing limit leaves -1. Any value below 1, including 0, becomes 10000 before it is
          // cast to int for `setAppend`.
          long limit = -1;
          parname = triple.get2ndString_igC("limit");
          mother.getLongValue(parname, ref limit);
          if (limit < 1L)
            limit = 10000L;
          if (this.Env.Reg.setAppend(regKey, stringValue, prepend, (int) limit) < 0)
            warnMesg = " setAppend() error, key=" + regKey;
        }
        else if (opMode == 100)
          this.Env.Reg.unregAllKeys(regKey);
        else if (opMode == 101)
          this.Env.Reg.unregAllKeys_startsWith(regKey);
        // Failure texts are given `NG_PREFIX` unless they already carry it (the table calls return
        // NG-prefixed text). For example " setBool() error, key=k" becomes `NG_PREFIX` followed by
        // that text.
        if (warnMesg != null)
        {
          if (!KjString.isNG_prefixed(warnMesg))
            warnMesg = KjString.NG_PREFIX + warnMesg;
          mother.setValue_fromString(warnMesg, retObj, retTy);
          mother.uLogError(tag + warnMesg);
        }
        else
          mother.setValue_fromString(KjString.OK_PREFIX, retObj, retTy);
        mother.uLog(tag + KjString.str_End);
        return 0;
      }
      catch (Exception ex)
      {
        // Any exception is logged and gives 2; the output variable is not written on this path.
        eLog(tag + ex.ToString());
        return 2;
      }
    }

    /// <summary>
    /// Collects name/value pairs into a `TripleStr`, turns them into multipart form data with
    /// `HttpAccess.get_multipartFormData`, and writes the body and its content type to the
    /// variables named by `O:formData` and `O:cType`.
    /// </summary>
    private int comm_createFormData(KjMacro mother, KjString comm)
    {
      string tag = "[comm_createFormData][Id=" + mother.ExecId + "]";
      log(tag + KjString.str_Enter);
      // Returns 2 when the command yields no pair list.
      SSSutil pairs = comm.get_elementValue2(false, false, false);
      if (pairs == null)
        return 2;
      TripleStr triple = new TripleStr(0);
      object formDataKey = null;
      // `int.MinValue` marks "no variable given". The key stays null when no matching output entry
      // appears, and the null key and marker type are still passed to `setValue_fromString`.
      KjMacro.varType formDataType = (KjMacro.varType) int.MinValue;
      object cTypeKey = null;
      KjMacro.varType cTypeType = (KjMacro.varType) int.MinValue;
      while (pairs != null)
      {
        // `getTop_nM(true)` hands back the next pair; null ends the loop.
        string[] pair = pairs.getTop_nM(true);
        if (pair != null)
        {
          // An "O:" prefix, matched case-insensitively, marks an output variable. The name must
          // equal formData or start with cType. Other output names, and variables that cannot be
          // resolved, are ignored.
          if (pair[0].StartsWith("O:", true, null))
          {
            pair[0] = pair[0].Substring(2);
            KjMacro.varType outType;
            object varHashkey = mother.get_varHashkey(pair[1], out outType);
            if (varHashkey != null)
            {
              if (pair[0].Equals("formData", StringComparison.OrdinalIgnoreCase))
              {
                formDataKey = varHashkey;
                formDataType = outType;
              }
              else if (pair[0].StartsWith("cType", StringComparison.OrdinalIgnoreCase))
              {
                cTypeKey = varHashkey;
                cTypeType = outType;
              }
            }
          }
          else
          {
            // Ordinary pairs are evaluated with `conv_typedString`, so each form field carries the
            // resolved value. Fields are added in the order they appear.
            string value = mother.conv_typedString(pair[1]);
            triple.add_nM(new string[2]
            {
              pair[0],
              value
            });
          }
        }
        else
          break;
      }
      string multipartContentType;
      // The body and content type come from one call, so the variables receive a matching pair.
      string multipartFormData = HttpAccess.get_multipartFormData(triple, out multipartContentType);
      mother.setValue_fromString(multipartContentType, cTypeKey, cTypeType);
      mother.setValue_fromString(multipartFormData, formDataKey, formDataType);
      log(tag + KjString.str_End);
      return 0;
    }

    /// <summary>
    /// Performs an HTTP GET for the `url` parameter and follows relocations for up to 16 requests,
    /// carrying the shared cookie jar. It then writes any requested outputs: content type, file
    /// extension, final URL, text, binary or saved file, decrypted `opt-d` text, next location and
    /// result code.
    /// </summary>
    private int comm_httpGet(KjMacro mother, KjString comm)
    {
      string tag = "[comm_httpGet][Id=" + mother.ExecId + "]";
      mother.uLog(tag + KjString.str_Enter);
      // A missing `IdTable` entry means the run was cancelled; 3 is returned before anything is
      // parsed.
      if (read_IdTable(mother.ExecId) == null)
      {
        mother.uLogError(tag + " Canceled. ExecId=" + mother.ExecId.ToString());
        return 3;
      }
      TripleStr triple = null;
      // Parameters follow the first ':' and are parsed with backslash escapes; a failed parse
      // gives 2.
      if (comm != null && comm.useLatter(':'))
        triple = comm.get_elementValue_bsEsc(true);
      if (triple == null)
      {
        mother.uLogError(tag + " ? " + comm.String);
        return 2;
      }
      string httpUrl = mother.getStrValue(triple, "url");
      // With the `url.sE` flag, the URL value is passed through `EncDec.simpleDecrypt` before use.
      if (mother.isFlagged(triple, "url.sE"))
        httpUrl = EncDec.simpleDecrypt(httpUrl);
      string httpBase = null;
      if (KjString.isNOZLS(httpUrl))
      {
        mother.uLogError(tag + " ? url= , " + comm.String);
        return 2;
      }
      // An inline base is accepted only when "(base=" appears after the first character and the
      // URL ends with ')'. For example "a.html(base=//h/)" splits into the URL "a.html" and a base
      // of "http:" followed by the tail-trimmed remainder.
      if (httpUrl.IndexOf("(base=") > 0 && httpUrl[httpUrl.Length - 1] == ')')
      {
        KjString kjString = new KjString(httpUrl);
        if (kjString.Divide("(base=", null))
        {
          httpUrl = kjString.DivFormer;
          kjString.useLatter();
          kjString.trimTail(1, null, true);
          httpBase = "http:" + kjString.String;
        }
      }
      // The `base` parameter is used only when there was no inline base; an empty value means no
      // base.
      if (httpBase == null)
      {
        httpBase = mother.getStrValue(triple, "base");
        if (KjString.isNOZLS(httpBase))
          httpBase = null;
      }
      // Sets this run's status line to "Connecting..."; `dlg_downloadNotice` later replaces it
      // with progress text.
      replace_IdTable(mother.ExecId, this._mac.MacroFilenameShort + ": " + httpUrl, "Connecting...");
      mother.uLog(tag + " httpUrl=" + httpUrl + " base=" + httpBase);
      // A `proxy` file replaces the default proxy for this call only. A missing or bad file is
      // just logged, and the request still goes ahead; a bad file's `ProxySet` is still the one
      // used.
      ProxySet _PROXY = this._PROXY;
      string parname = triple.get2ndString_igC("proxy");
      if (parname != null)
      {
        string fileFullpath = mother.conv_typedString(parname);
        if (KjFile.Exists(fileFullpath, true))
        {
          _PROXY = new ProxySet(fileFullpath);
          if (!_PROXY.Enable)
            mother.uLogError(tag + " BadFile, proxy=" + fileFullpath);
        }
        else
          mother.uLogError(tag + " NotFound, proxy=" + fileFullpath);
      }
      // `discard` is handed to `HttpAccess.DiscardMode`; `sl` suppresses the progress callback for
      // this GET.
      bool discard = false;
      if (mother.isFlagged(triple, "discard"))
        discard = true;
      bool silent = false;
      if (mother.isFlagged(triple, "sl"))
        silent = true;
      bool preResolve = mother.readAsBool(triple, "preResolve", false);
      if (mother.UserDebug)
        mother.uLog(tag + " preResolve=" + preResolve.ToString());
      string userAgent = mother.getStrValue(triple, "userAgent");
      if (userAgent == null)
        userAgent = "";
      string acceptLanguage = triple.get2ndString_igC("acceptLanguage");
      if (acceptLanguage != null)
        acceptLanguage = mother.conv_typedString(acceptLanguage);
      string extraHeader = triple.get2ndString_igC("addHeader");
      if (extraHeader != null)
        extraHeader = mother.conv_typedString(extraHeader);
      // Defaults are 3 s for auto refresh, 30 s minimum wait and 3600 s total. `minimumWaitSec`
      // under 5 becomes 30, so 4 gives 30 while 10 stays 10. `totalWaitSec` under 30 is raised to
      // 30.
      long autoRefreshSec = 3;
      parname = triple.get2ndString_igC("autoRefreshSec");
      mother.getLongValue(parname, ref autoRefreshSec);
      long minimumWaitSec = -1;
      parname = triple.get2ndString_igC("minimumWaitSec");
      mother.getLongValue(parname, ref minimumWaitSec);
      if (minimumWaitSec < 5L)
        minimumWaitSec = 30L;
      long totalWaitSec = 3600;
      parname = triple.get2ndString_igC("totalWaitSec");
      mother.getLongValue(parname, ref totalWaitSec);
      if (totalWaitSec < 30L)
        totalWaitSec = 30L;
      object nextLocationKey = null;
      string nextLocation = null;
      KjMacro.varType nextLocationType = (KjMacro.varType) int.MinValue;
      // When an `O:NextLocation` variable is given, the first non-empty relocation is not
      // followed; its target is handed back in that variable instead.
      if ((parname = triple.get2ndString_igC("O:NextLocation")) != null)
        nextLocationKey = mother.get_varHashkey(parname, out nextLocationType);
      log(tag + " GettingNow...");
      HttpAccess httpAccess = null;
      // At most 16 requests. If the limit is reached, the last response is used for the outputs
      // below.
      for (int index = 0; index < 16; ++index)
      {
        if (KjString.isNOZLS(httpUrl))
          return 2;
        // Each attempt gets a fresh `HttpAccess` built for the current URL, so headers, proxy
        // target and notice data follow the relocated address.
        httpAccess = new HttpAccess(userAgent, httpUrl, httpBase, preResolve, this.Env.WorkDir);
        httpAccess.DiscardMode = discard;
        httpAccess.log = this._log;
        if (!silent)
          httpAccess.mDLG_notice = new HttpAccess.DLG_notice(this.dlg_downloadNotice);
        httpAccess.dlg_NoticeUserInfo = new string[2]
        {
          this._mac.MacroFilenameShort,
          httpUrl
        };
        httpAccess.addHeader(extraHeader);
        if (acceptLanguage != null)
          httpAccess.Header_AcceptLang = acceptLanguage;
        // Seconds become milliseconds, for example 30 gives 30000.
        httpAccess.minimumWaitMsec = 1000 * (int) minimumWaitSec;
        string servername;
        int port;
        bool https;
        // The proxy settings decide the server, port and HTTPS use for this URL.
        _PROXY.getServer(httpUrl, out servername, out port, out https);
        if (!httpAccess.init_getHeader(servername, port, _PROXY.AbsoluteURI, true))
          return 2;
        // The shared jar is sent, and `receivedCookies` merges the reply's cookies back before any
        // relocation is followed.
        httpAccess.setCookie(this._cookie, httpUrl);
        // A failed fetch writes result code -1 to `o:result` when it is requested and returns 0,
        // so the macro continues without the other outputs.
        if (!httpAccess.getWebPage((int) totalWaitSec, mother.ExecId, https))
        {
          eLog(tag + " ? getWebPage(), httpUrl=" + httpUrl);
          if ((parname = triple.get2ndString_igC("o:result")) != null)
            this.setResultCode(mother, parname, null);
          return 0;
        }
        httpAccess.receivedCookies(ref this._cookie);
        string newLocation;
        // Null from `isRelocated` means this is the final page. An empty string repeats the same
        // URL. A non-empty string is either followed or, with `O:NextLocation`, stored and the
        // loop ends.
        if ((newLocation = httpAccess.isRelocated((int) autoRefreshSec)) == null)
          break;
        if (newLocation.Length > 0)
        {
          if (nextLocationKey != null)
          {
            nextLocation = newLocation;
            break;
          }
          httpUrl = newLocation;
        }
        log(tag + "[" + index + "] TryLoop. httpUrl=" + httpUrl);
      }
      // All outputs below read the `HttpAccess` from the last loop pass.
      if ((parname = triple.get2ndString_igC("O:cType")) != null)
      {
        KjMacro.varType retTy;
        object varHashkey = mother.get_varHashkey(parname, out retTy);
        if (varHashkey != null)
          mother.setValue_fromString(httpAccess.get_replyContentType(""), varHashkey, retTy);
      }
      if ((parname = triple.get2ndString_igC("O:ext")) != null)
      {
        KjMacro.varType retTy;
        object varHashkey = mother.get_varHashkey(parname, out retTy);
        if (varHashkey != null)
        {
          // When no extension can be derived from the reply content type, "bin" is stored.
          string ext = parname = MailAnalyze.get_fileExtension(httpAccess.get_replyContentType(null));
          if (KjString.isNOZLS(ext))
            ext = "bin";
          mother.setValue_fromString(ext, varHashkey, retTy);
        }
      }
      // `O:NextLocation` is written even when no relocation stopped the loop, as an empty string.
      if (nextLocationKey != null)
      {
        if (nextLocation == null)
          nextLocation = "";
        mother.setValue_fromString(nextLocation, nextLocationKey, nextLocationType);
      }
      if ((parname = triple.get2ndString_igC("O:lasturl")) != null)
      {
        KjMacro.varType retTy;
        object varHashkey = mother.get_varHashkey(parname, out retTy);
        if (varHashkey != null)
          mother.setValue_fromString(httpUrl, varHashkey, retTy);
      }
      if ((parname = triple.get2ndString_igC("O:text")) != null)
      {
        KjMacro.varType retTy;
        object varHashkey = mother.get_varHashkey(parname, out retTy);
        if (varHashkey != null)
        {
          // The `VarBin` bit of the target type decides between raw received bytes and the decoded
          // page text.
          if ((retTy & KjMacro.varType.VarBin) == KjMacro.varType.VarBin)
            mother.setValue_fromBinary(retTy, varHashkey, httpAccess.ReceivedBinary);
          else
            mother.setValue_fromString(httpAccess.PageTextBody, varHashkey, retTy);
        }
      }
      if ((parname = triple.get2ndString_igC("O:bin")) != null)
      {
        KjMacro.varType retTy;
        object varHashkey = mother.get_varHashkey(parname, out retTy);
        if (varHashkey != null)
        {
          // A non-binary target receives a file path instead. The body is written, truncating any
          // existing file, to `_downloadDir` under a name from `getMidName` and the content-type
          // extension.
          if ((retTy & KjMacro.varType.VarBin) == KjMacro.varType.VarBin)
          {
            mother.setValue_fromBinary(retTy, varHashkey, httpAccess.ReceivedBinary);
          }
          else
          {
            string contentType = httpAccess.get_replyContentType(null);
            string extension = MailAnalyze.get_fileExtension(contentType);
            parname = getMidName(httpUrl, extension);
            KjLog kjLog = new KjLog(this._downloadDir, parname, 0, extension);
            kjLog.setTrunc(true);
            httpAccess.get_recvBinary(kjLog.FileName);
            mother.setValue_fromString(kjLog.FileName, varHashkey, retTy);
          }
        }
      }
      // The body is saved to a temporary file in `WorkDir`, decrypted into a second temporary
      // file, and read back as text into the `O:opt-d` variable.
      if ((parname = triple.get2ndString_igC("O:opt-d")) != null)
      {
        KjLog encryptedLog = new KjLog(this.Env.WorkDir, "optd", 0, "tmp");
        encryptedLog.setTrunc(true);
        httpAccess.get_recvBinary(encryptedLog.FileName);
        // The key is the first 8 bytes of the MD5 hash `get_MD5hash` returns for `_ferrari` with
        // "UTF-8"; `parname` is passed by ref to that call.
        byte[] md5hash = EncDec.get_MD5hash(this._ferrari, "UTF-8", ref parname);
        byte[] desKey = new byte[8];
        Array.Copy(md5hash, desKey, 8);
        KjLog decryptedLog = new KjLog(this.Env.WorkDir, "optd", 0, "tmp");
        decryptedLog.setTrunc(true);
        EncDec.DecryptFile(encryptedLog.FileName, decryptedLog.FileName, null, desKey);
        // With `DebugNow` set, both temporary files are kept for inspection.
        if (!this.DebugNow)
          KjFile.Delete(encryptedLog.FileName);
        string decrypted = KjLog.readFile2(decryptedLog.FileName, null, KjString.CrLf, false);
        if (!this.DebugNow)
          KjFile.Delete(decryptedLog.FileName);
        // This overload looks up the `O:opt-d` variable in `triple` itself.
        mother.setValue_fromString(triple, "O:opt-d", decrypted);
      }
      // On success the result code comes from the final response.
      if ((parname = triple.get2ndString_igC("O:result")) != null)
        this.setResultCode(mother, parname, httpAccess);
      // The status line ends as "Received" with the final URL.
      replace_IdTable(mother.ExecId, this._mac.MacroFilenameShort + ": " + httpUrl, "Received");
      return 0;
    }

    /// <summary>
    /// Writes the HTTP result code, or -1 when `acc` is null, to the variable named by `dest_str`.
    /// A type with bit 1 set gets the code as text, any other type gets it as a long. Returns false
    /// when the setter fails or anything throws.
    /// </summary>
    private bool setResultCode(KjMacro mother, string dest_str, HttpAccess acc)
    {
      try
      {
        int code = -1;
        if (acc != null)
          code = acc.ResultCode.Value;
        KjMacro.varType retTy;
        object varHashkey = mother.get_varHashkey(dest_str, out retTy);
        if (((int) retTy & 1) == 1)
        {
          if (!mother.setValue_fromString(code.ToString(), varHashkey, retTy))
            return false;
        }
        else if (!mother.setValue_fromLong(code, varHashkey, retTy))
          return false;
        return true;
      }
      catch
      {
      }
      return false;
    }

    /// <summary>
    /// Progress callback given to `HttpAccess`. It updates the run's `IdTable` status and the
    /// `Notice` value, and its return value is what `HttpAccess` receives back.
    /// </summary>
    private bool dlg_downloadNotice(int id, int recvSz, int totalSz, object userInfo)
    {
      string tag = null;
      if (this._log != null)
      {
        tag = "[dlg_downloadNotice][" + id + "]";
        log(tag + " recvSz=" + recvSz.ToString() + " totalSz=" + totalSz.ToString());
      }
      // Returns false once this id's `IdTable` entry is gone, which is the cancel signal the other
      // handlers also check.
      if (read_IdTable(id) == null)
        return false;
      string label = "";
      if (userInfo == null)
      {
        eLog(tag + " userInfo null");
      }
      else
      {
        string[] nameAndUrl;
        // A `userInfo` that is not a string array yields two nulls, so the label becomes ": ".
        if ((nameAndUrl = userInfo as string[]) == null)
          nameAndUrl = new string[2];
        label = nameAndUrl[0] + ": " + nameAndUrl[1];
        if (this._log != null)
          log(tag + " nameAndUrl=" + label);
      }
      // Both sizes negative means the transfer closed; only `Notice` is updated, not the `IdTable`
      // status.
      if (recvSz < 0 && totalSz < 0)
      {
        string message = "Closed";
        if (this.Notice != null)
          this.Notice.Value = message + " (" + label + ")";
        if (this._log != null)
          log(tag + " End, " + message);
        return true;
      }
      string progress;
      // A total of zero or less means the size is unknown, so only the byte count is shown.
      if (totalSz <= 0)
      {
        progress = "Received " + recvSz + "[byte]";
      }
      else
      {
        // `recvSz` is capped at `totalSz` so the percentage never exceeds 100.
        if (recvSz > totalSz)
          recvSz = totalSz;
        // The product is computed as a long so large sizes cannot overflow int. For example 512 of
        // 2048 bytes gives 51200 / 2048 = 25 percent.
        long percent = (long) recvSz * 100L / totalSz;
        progress = "Received " + percent.ToString() + "[%] " + recvSz.ToString() + "[byte] (total=" + totalSz.ToString() + ")";
      }
      replace_IdTable(id, label, progress);
      if (this.Notice != null)
        this.Notice.Value = progress + " (" + label + ")";
      if (this._log != null)
        log(tag + " End, " + progress);
      return true;
    }

    /// <summary>
    /// Sends an HTTP POST with the body from `post`, encoded with `postencode` under the `ctype`
    /// content type. Relocations are then followed as GETs for up to 16 requests. The outputs work
    /// as in `comm_httpGet`, without the `discard`, `sl`, `addHeader`, `NextLocation` and `opt-d`
    /// options.
    /// </summary>
    private int comm_httpPost(KjMacro mother, KjString comm)
    {
      string tag = "[comm_httpPost][Id=" + mother.ExecId + "]";
      mother.uLog(tag + KjString.str_Enter);
      if (read_IdTable(mother.ExecId) == null)
      {
        mother.uLog(tag + " Canceled. ExecId=" + mother.ExecId.ToString());
        return 3;
      }
      TripleStr triple = null;
      if (comm != null && comm.useLatter(':'))
        triple = comm.get_elementValue_bsEsc(true);
      if (triple == null)
      {
        mother.uLogError(tag + " ? " + comm.String);
        return 2;
      }
      string httpUrl = mother.getStrValue(triple, "url");
      if (mother.isFlagged(triple, "url.sE"))
        httpUrl = EncDec.simpleDecrypt(httpUrl);
      string httpBase = null;
      if (KjString.isNOZLS(httpUrl))
      {
        mother.uLogError(tag + " ? url= , " + comm.String);
        return 2;
      }
      if (httpUrl.IndexOf("(base=") > 0 && httpUrl[httpUrl.Length - 1] == ')')
      {
        KjString kjString = new KjString(httpUrl);
        if (kjString.Divide("(base=", null))
        {
          httpUrl = kjString.DivFormer;
          kjString.useLatter();
          kjString.trimTail(1, null, true);
          httpBase = "http:" + kjString.String;
        }
      }
      if (httpBase == null)
      {
        httpBase = mother.getStrValue(triple, "base");
        if (KjString.isNOZLS(httpBase))
          httpBase = null;
      }
      replace_IdTable(mother.ExecId, this._mac.MacroFilenameShort + ": " + httpUrl, "Connecting...");
      mother.uLog(tag + " httpUrl=" + httpUrl + " base=" + httpBase);
      ProxySet _PROXY = this._PROXY;
      string parname = triple.get2ndString_igC("proxy");
      if (parname != null)
      {
        string fileFullpath = mother.conv_typedString(parname);
        if (KjFile.Exists(fileFullpath, true))
        {
          _PROXY = new ProxySet(fileFullpath);
          if (!_PROXY.Enable)
            mother.uLogError(tag + " BadFile, proxy=" + fileFullpath);
        }
        else
          mother.uLogError(tag + " NotFound, proxy=" + fileFullpath);
      }
      bool preResolve = mother.readAsBool(triple, "preResolve", false);
      if (mother.UserDebug)
        mother.uLog(tag + " preResolve=" + preResolve.ToString());
      // Unlike the GET handler, a missing `userAgent` stays null here rather than becoming "".
      string userAgent = triple.get2ndString_igC("userAgent");
      if (userAgent != null)
        userAgent = mother.conv_typedString(userAgent);
      string acceptLanguage = triple.get2ndString_igC("acceptLanguage");
      if (acceptLanguage != null)
        acceptLanguage = mother.conv_typedString(acceptLanguage);
      // The quoted defaults are typed-string literals that `conv_typedString` turns into plain
      // text, giving UTF-8 and application/x-www-form-urlencoded when the parameters are absent.
      string postEncode = triple.get2ndString_igC("postencode");
      if (postEncode == null)
        postEncode = "\"UTF-8\"";
      string encodeName = mother.conv_typedString(postEncode);
      string cTypePar = triple.get2ndString_igC("ctype");
      if (cTypePar == null)
        cTypePar = "\"application/x-www-form-urlencoded\"";
      string postContentType = mother.conv_typedString(cTypePar);
      string postPar = triple.get2ndString_igC("post");
      long Num;
      string Str;
      byte[] buf;
      // A string variable is encoded with `Uni2Other`, which takes `encodeName` by ref, and the
      // log below shows its value after that call. Other variable kinds supply `buf` directly.
      if (mother.command_set_var(postPar, out Num, out Str, out buf) == KjMacro.varKind.PtString)
        buf = ByteConv.Uni2Other(Str, ref encodeName);
      // A missing body is sent as zero bytes.
      if (buf == null)
        buf = new byte[0];
      mother.uLog(tag + " PostData is encoded in " + encodeName + ", length=" + buf.Length.ToString());
      long autoRefreshSec = 3;
      parname = triple.get2ndString_igC("autoRefreshSec");
      mother.getLongValue(parname, ref autoRefreshSec);
      long minimumWaitSec = -1;
      parname = triple.get2ndString_igC("minimumWaitSec");
      mother.getLongValue(parname, ref minimumWaitSec);
      if (minimumWaitSec < 5L)
        minimumWaitSec = 30L;
      long totalWaitSec = 3600;
      parname = triple.get2ndString_igC("totalWaitSec");
      mother.getLongValue(parname, ref totalWaitSec);
      if (totalWaitSec < 30L)
        totalWaitSec = 30L;
      HttpAccess httpAccess = null;
      // Only the first request is a POST; once a non-empty relocation has been followed, each
      // further request is a GET.
      bool firstRequest = true;
      for (int index = 0; index < 16; ++index)
      {
        if (KjString.isNOZLS(httpUrl))
          return 2;
        httpAccess = new HttpAccess(userAgent, httpUrl, httpBase, preResolve, this.Env.WorkDir);
        httpAccess.log = this._log;
        httpAccess.mDLG_notice = new HttpAccess.DLG_notice(this.dlg_downloadNotice);
        httpAccess.dlg_NoticeUserInfo = new string[2]
        {
          this._mac.MacroFilenameShort,
          httpUrl
        };
        if (acceptLanguage != null)
          httpAccess.Header_AcceptLang = acceptLanguage;
        httpAccess.minimumWaitMsec = 1000 * (int) minimumWaitSec;
        string servername;
        int port;
        bool https;
        _PROXY.getServer(httpUrl, out servername, out port, out https);
        if (firstRequest)
        {
          if (!httpAccess.init_postHeader(servername, port, _PROXY.AbsoluteURI, postContentType, buf))
            return 2;
        }
        else if (!httpAccess.init_getHeader(servername, port, _PROXY.AbsoluteURI, true))
          return 2;
        httpAccess.setCookie(this._cookie, httpUrl);
        if (!httpAccess.getWebPage((int) totalWaitSec, mother.ExecId, https))
        {
          mother.uLogError(tag + " ? getWebPage(), httpUrl=" + httpUrl);
          if ((parname = triple.get2ndString_igC("O:result")) != null)
            this.setResultCode(mother, parname, null);
          return 0;
        }
        httpAccess.receivedCookies(ref this._cookie);
        string newLocation;
        if ((newLocation = httpAccess.isRelocated((int) autoRefreshSec)) == null)
          break;
        // An empty relocation leaves `firstRequest` true, so the same POST is sent again.
        if (newLocation.Length > 0)
        {
          httpUrl = newLocation;
          firstRequest = false;
        }
      }
      // Outputs use the last response, as in the GET handler.
      if ((parname = triple.get2ndString_igC("O:cType")) != null)
      {
        KjMacro.varType retTy;
        object varHashkey = mother.get_varHashkey(parname, out retTy);
        if (varHashkey != null)
          mother.setValue_fromString(httpAccess.get_replyContentType(""), varHashkey, retTy);
      }
      if ((parname = triple.get2ndString_igC("O:ext")) != null)
      {
        KjMacro.varType retTy;
        object varHashkey = mother.get_varHashkey(parname, out retTy);
        if (varHashkey != null)
        {
          string ext = parname = MailAnalyze.get_fileExtension(httpAccess.get_replyContentType(null));
          if (KjString.isNOZLS(ext))
            ext = "bin";
          mother.setValue_fromString(ext, varHashkey, retTy);
        }
      }
      if ((parname = triple.get2ndString_igC("o:lasturl")) != null)
      {
        KjMacro.varType retTy;
        object varHashkey = mother.get_varHashkey(parname, out retTy);
        if (varHashkey != null)
          mother.setValue_fromString(httpUrl, varHashkey, retTy);
      }
      if ((parname = triple.get2ndString_igC("O:text")) != null)
      {
        KjMacro.varType retTy;
        object varHashkey = mother.get_varHashkey(parname, out retTy);
        if (varHashkey != null)
        {
          if ((retTy & KjMacro.varType.VarBin) == KjMacro.varType.VarBin)
            mother.setValue_fromBinary(retTy, varHashkey, httpAccess.ReceivedBinary);
          else
            mother.setValue_fromString(httpAccess.PageTextBody, varHashkey, retTy);
        }
      }
      if ((parname = triple.get2ndString_igC("o:bin")) != null)
      {
        KjMacro.varType retTy;
        object varHashkey = mother.get_varHashkey(parname, out retTy);
        if (varHashkey != null)
        {
          if ((retTy & KjMacro.varType.VarBin) == KjMacro.varType.VarBin)
          {
            mother.setValue_fromBinary(retTy, varHashkey, httpAccess.ReceivedBinary);
          }
          else
          {
            string contentType = httpAccess.get_replyContentType(null);
            string extension = MailAnalyze.get_fileExtension(contentType);
            parname = getMidName(httpUrl, extension);
            KjLog kjLog = new KjLog(this._downloadDir, parname, 0, extension);
            kjLog.setTrunc(true);
            httpAccess.get_recvBinary(kjLog.FileName);
            mother.setValue_fromString(kjLog.FileName, varHashkey, retTy);
          }
        }
      }
      if ((parname = triple.get2ndString_igC("o:result")) != null)
        this.setResultCode(mother, parname, httpAccess);
      replace_IdTable(mother.ExecId, this._mac.MacroFilenameShort + ": " + httpUrl, "Received");
      return 0;
    }

    /// <summary>
    /// Writes the shared cookie jar to a file, by default `cookie.txt` in `WorkDir`. Returns 3 when
    /// cancelled and 2 on a parse or save failure.
    /// </summary>
    private int comm_saveCookie(KjMacro mother, KjString comm)
    {
      string tag = "[comm_saveCookie][Id=" + mother.ExecId.ToString() + "]";
      mother.uLog(tag + KjString.str_Enter);
      if (read_IdTable(mother.ExecId) == null)
      {
        mother.uLogError(tag + " Canceled. ExecId=" + mother.ExecId.ToString());
        return 3;
      }
      TripleStr triple = null;
      if (comm != null && comm.useLatter(':'))
        triple = comm.get_elementValue_bsEsc(true);
      if (triple == null)
      {
        mother.uLogError(tag + " ? " + comm.String);
        return 2;
      }
      string fileFullpath = mother.get_filenameFullpath(triple, false);
      if (fileFullpath == null)
        fileFullpath = this.Env.WorkDir + "\\cookie.txt";
      // In debug mode the jar is dumped to this object's log before saving.
      if (this.DebugNow)
      {
        this._cookie.Log = this._log;
        this._cookie.dump();
      }
      if (!HttpAccess.saveCookie(this._cookie, fileFullpath))
      {
        mother.uLogError(tag + " ? Save error");
        return 2;
      }
      mother.uLog(tag + " Saved, " + fileFullpath);
      return 0;
    }

    /// <summary>
    /// Replaces the shared cookie jar with one loaded from a file, or clears it.
    /// </summary>
    private int comm_loadCookie(KjMacro mother, KjString comm)
    {
      string tag = "[comm_loadCookie][Id=" + mother.ExecId.ToString() + "]";
      log(tag + KjString.str_Enter);
      if (read_IdTable(mother.ExecId) == null)
      {
        eLog(tag + " Canceled. ExecId=" + mother.ExecId.ToString());
        return 3;
      }
      TripleStr triple = null;
      if (comm != null && comm.useLatter(':'))
        triple = comm.get_elementValue_bsEsc(true);
      if (triple == null)
      {
        eLog(tag + " ? " + comm.String);
        return 2;
      }
      // `timeoutSec` defaults to 3600. A negative value clears the jar and returns without reading
      // any file.
      long timeoutSec = 3600;
      string parname = triple.get2ndString_igC("timeoutSec");
      mother.getLongValue(parname, ref timeoutSec);
      if (timeoutSec < 0L)
      {
        mother.uLog(tag + " toutSec=" + timeoutSec.ToString() + ", Drop current cookie");
        this._cookie = null;
        return 0;
      }
      string fileFullpath = mother.get_filenameFullpath(triple, true);
      if (fileFullpath == null)
        fileFullpath = this.Env.WorkDir + "\\cookie.txt";
      // The loaded jar replaces the current one, with `timeoutSec` passed on to `loadCookie`.
      this._cookie = HttpAccess.loadCookie(fileFullpath, (int) timeoutSec);
      return 0;
    }
  }
}
