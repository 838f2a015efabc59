using System;
using TorveNix;
using PellaLin;
using KjTcpIp;

namespace KjMacroExNs
{
  public partial class KjMacroEx
  {
    private int comm_regSet(KjMacro mother, KjString comm, int opMode)
    {
      string str1 = "[comm_regSet][Id=" + mother.ExecId + "]";
      string key1 = null;
      TripleStr triple;
      object retObj;
      KjMacro.varType retTy;
      int hkey_rslt;
      try
      {
        mother.uLog(str1 + " Enter, opMode=" + opMode.ToString());
        // A nonzero result from the key lookup ends the command with that code before anything is
        // written.
        hkey_rslt = this.get_hkey_rslt(mother, comm, str1, out triple, out retObj, out retTy);
        if (hkey_rslt != 0)
          return hkey_rslt;
        bool flag1 = false;
        long num1 = 0;
        string oodString = "";
        // Modes 100 and 101 only remove keys, so no value is read for them.
        if (opMode != 100 && opMode != 101)
        {
          key1 = triple.get2ndString_igC("value");
          if (opMode == 0)
          {
            mother.readAsBool(key1, ref flag1);
            mother.uLog(str1 + " value is " + flag1.ToString());
          }
          else if (opMode == 1)
          {
            mother.getLongValue(key1, ref num1);
            mother.uLog(str1 + " value is " + num1.ToString());
          }
          else
          {
            mother.getStringValue(key1, ref oodString);
            mother.uLog(str1 + " value is " + oodString);
          }
        }
        string str2 = null;
        string key2 = triple.get2ndString_igC("key");
        mother.getStringValue(key2, ref str2);
        // An empty key is reported to the macro as an NG result, yet the command still returns 0.
        if (KjString.isNOZLS(str2))
        {
          string str3 = KjString.NG_PREFIX + " 'key' is NOZLS, comm=" + comm.String;
          eLog(str1 + str3);
          mother.setValue_fromString(str3, retObj, retTy);
          return 0;
        }
        string warnMesg = null;
        if (opMode == 0)
        {
          if (this.Env.Reg.setBool(str2, flag1) < 0)
            warnMesg = " setBool() error, key=" + str2;
        }
        else if (opMode == 1)
        {
          if (this.Env.Reg.setString(str2, num1.ToString()) < 0)
            warnMesg = " setString() error, key=" + str2;
        }
        else if (opMode == 2)
        {
          // Mode 2 chooses its store from flags in the order listed; the first flag that matches
          // wins, and with no flag the value goes to a plain string key.
          int num2 = 0;
          if (mother.isFlagged(triple, "HostAppRelations.Keys"))
            num2 = 1;
          else if (mother.isFlagged(triple, "webAppkey"))
            num2 = 2;
          else if (mother.isFlagged(triple, "uaid"))
            num2 = 3;
          else if (mother.isFlagged(triple, "uaidptn"))
            num2 = 4;
          if (num2 == 0)
          {
            if (this.Env.Reg.setString(str2, oodString) < 0)
              warnMesg = " setString() error, key=" + str2;
          }
          else if (num2 == 1)
          {
            this.Env.plMngr.HstRel.registRelation(str2, oodString, "");
          }
          else if (num2 == 2)
          {
            string str4 = this.Env.plMngr.AppInf.set_appInfo(str2, oodString, null, true);
            if (KjString.isNG_prefixed(str4))
              warnMesg = str4;
          }
          else if (num2 == 3)
          {
            int Id = -1;
            // A key that is not a strict integer leaves Id at -1, and that value is passed on as
            // it is.
            KjString.convertToInt32_strict(str2, ref Id);
            string str4 = this.Env.plMngr.AppInf.set_uaidInfo(Id, oodString);
            if (KjString.isNG_prefixed(str4))
              warnMesg = str4;
          }
          else if (num2 == 4)
          {
            int Id = -1;
            KjString.convertToInt32_strict(str2, ref Id);
            string str4 = this.Env.plMngr.AppInf.set_uaidPatternInfo(Id, oodString);
            if (KjString.isNG_prefixed(str4))
              warnMesg = str4;
          }
        }
        else if (opMode == 3)
        {
          bool flag2 = false;
          if (mother.isFlagged(triple, "prepend"))
            flag2 = true;
          long limit1 = -1;
          key2 = triple.get2ndString_igC("limit");
          mother.getLongValue(key2, ref limit1);
          // A limit below 1, which includes an absent key, becomes 10000 entries.
          if (limit1 < 1L)
            limit1 = 10000L;
          if (this.Env.Reg.setAppend(str2, oodString, flag2, (int) limit1) < 0)
            warnMesg = " setAppend() error, key=" + str2;
        }
        else if (opMode == 100)
          this.Env.Reg.unregAllKeys(str2);
        else if (opMode == 101)
          this.Env.Reg.unregAllKeys_startsWith(str2);
        // Messages that do not already start with the NG prefix get it added, so callers can
        // always test the prefix.
        if (warnMesg != null)
        {
          if (!KjString.isNG_prefixed(warnMesg))
            warnMesg = KjString.NG_PREFIX + warnMesg;
          mother.setValue_fromString(warnMesg, retObj, retTy);
          mother.uLogError(str1 + warnMesg);
        }
        else
          mother.setValue_fromString(KjString.OK_PREFIX, retObj, retTy);
        mother.uLog(str1 + KjString.str_End);
        return 0;
      }
      catch (Exception ex)
      {
        eLog(str1 + ex.ToString());
        return 2;
      }
    }

    private int comm_createFormData(KjMacro mother, KjString comm)
    {
      string str1 = "[comm_createFormData][Id=" + mother.ExecId + "]";
      log(str1 + KjString.str_Enter);
      SSSutil ssSutil = comm.get_elementValue2(false, false, false);
      if (ssSutil == null)
        return 2;
      TripleStr triple = new TripleStr(0);
      object retObj1 = null;
      KjMacro.varType retTy1 = (KjMacro.varType) int.MinValue;
      object retObj2 = null;
      KjMacro.varType retTy2 = (KjMacro.varType) int.MinValue;
      // Pairs are read until none remain. "O:" keys name output variables; every other key becomes
      // a form field.
      while (ssSutil != null)
      {
        string[] nMsForward = ssSutil.getTop_nM(true);
        if (nMsForward != null)
        {
          if (nMsForward[0].StartsWith("O:", true, null))
          {
            nMsForward[0] = nMsForward[0].Substring(2);
            KjMacro.varType retTy3;
            object varHashkey = mother.get_varHashkey(nMsForward[1], out retTy3);
            if (varHashkey != null)
            {
              if (nMsForward[0].Equals("formData", StringComparison.OrdinalIgnoreCase))
              {
                retObj1 = varHashkey;
                retTy1 = retTy3;
              }
              else if (nMsForward[0].StartsWith("cType", StringComparison.OrdinalIgnoreCase))
              {
                retObj2 = varHashkey;
                retTy2 = retTy3;
              }
            }
          }
          else
          {
            string Escstr = mother.conv_typedString(nMsForward[1]);
            triple.add_nM(new string[2]
            {
              nMsForward[0],
              Escstr
            });
          }
        }
        else
          break;
      }
      string multipartContentType;
      string multipartFormData = HttpAccess.get_multipartFormData(triple, out multipartContentType);
      // A variable that was never named keeps a null target; that target is passed on all the
      // same.
      mother.setValue_fromString(multipartContentType, retObj2, retTy2);
      mother.setValue_fromString(multipartFormData, retObj1, retTy1);
      log(str1 + KjString.str_End);
      return 0;
    }

    private int comm_httpGet(KjMacro mother, KjString comm)
    {
      string str1 = "[comm_httpGet][Id=" + mother.ExecId + "]";
      mother.uLog(str1 + KjString.str_Enter);
      // A missing table entry means this exec id was cancelled before the request started.
      if (read_IdTable(mother.ExecId) == null)
      {
        mother.uLogError(str1 + " Canceled. ExecId=" + mother.ExecId.ToString());
        return 3;
      }
      TripleStr triple = null;
      if (comm != null && comm.useLatter(':'))
        triple = comm.get_elementValue_bsEsc(true);
      if (triple == null)
      {
        mother.uLogError(str1 + " ? " + comm.String);
        return 2;
      }
      string str2 = mother.getStrValue(triple, "url");
      if (mother.isFlagged(triple, "url.sE"))
        str2 = EncDec.simpleDecrypt(str2);
      string httpBase = null;
      if (KjString.isNOZLS(str2))
      {
        mother.uLogError(str1 + " ? url= , " + comm.String);
        return 2;
      }
      // A url of the form "host/path(base=//x)" carries its own base; IndexOf must be above 0, so
      // a url that starts with the marker is left alone. The base always gets "http:" put in front
      // of it.
      if (str2.IndexOf("(base=") > 0 && str2[str2.Length - 1] == ')')
      {
        KjString kjString = new KjString(str2);
        if (kjString.Divide("(base=", null))
        {
          str2 = kjString.DivFormer;
          kjString.useLatter();
          kjString.trimTail(1, null, true);
          httpBase = "http:" + kjString.String;
        }
      }
      // An explicit "base" key is used only when the url carried no inline base; an empty value is
      // treated as no base.
      if (httpBase == null)
      {
        httpBase = mother.getStrValue(triple, "base");
        if (KjString.isNOZLS(httpBase))
          httpBase = null;
      }
      // The table entry is replaced here so progress notices have a label before the first byte
      // arrives.
      replace_IdTable(mother.ExecId, this._mac.MacroFilenameShort + ": " + str2, "Connecting...");
      mother.uLog(str1 + " httpUrl=" + str2 + " base=" + httpBase);
      ProxySet _PROXY = this._PROXY;
      string str4 = triple.get2ndString_igC("proxy");
      // The per-command proxy file overrides the shared proxy only for this call. A file that is
      // missing or unreadable is logged, but the request still goes out through whichever ProxySet
      // is in hand.
      if (str4 != null)
      {
        string fileFullpath = mother.conv_typedString(str4);
        if (KjFile.Exists(fileFullpath, true))
        {
          _PROXY = new ProxySet(fileFullpath);
          if (!_PROXY.Enable)
            mother.uLogError(str1 + " BadFile, proxy=" + fileFullpath);
        }
        else
          mother.uLogError(str1 + " NotFound, proxy=" + fileFullpath);
      }
      bool flag1 = false;
      if (mother.isFlagged(triple, "discard"))
        flag1 = true;
      bool flag2 = false;
      if (mother.isFlagged(triple, "sl"))
        flag2 = true;
      bool flag3 = mother.readAsBool(triple, "preResolve", false);
      if (mother.UserDebug)
        mother.uLog(str1 + " preResolve=" + flag3.ToString());
      string str5 = mother.getStrValue(triple, "userAgent");
      if (str5 == null)
        str5 = "";
      string str6 = triple.get2ndString_igC("acceptLanguage");
      if (str6 != null)
        str6 = mother.conv_typedString(str6);
      string str7 = triple.get2ndString_igC("addHeader");
      if (str7 != null)
        str7 = mother.conv_typedString(str7);
      long num1 = 3;
      str4 = triple.get2ndString_igC("autoRefreshSec");
      mother.getLongValue(str4, ref num1);
      long num2 = -1;
      str4 = triple.get2ndString_igC("minimumWaitSec");
      mother.getLongValue(str4, ref num2);
      // Values under 5 seconds, including the -1 default when the key is absent, fall back to 30
      // seconds.
      if (num2 < 5L)
        num2 = 30L;
      long num3 = 3600;
      str4 = triple.get2ndString_igC("totalWaitSec");
      mother.getLongValue(str4, ref num3);
      // The total wait never goes below 30 seconds; the default is 3600.
      if (num3 < 30L)
        num3 = 30L;
      object retObj1 = null;
      string oodString1 = null;
      KjMacro.varType retTy1 = (KjMacro.varType) int.MinValue;
      if ((str4 = triple.get2ndString_igC("O:NextLocation")) != null)
        retObj1 = mother.get_varHashkey(str4, out retTy1);
      log(str1 + " GettingNow...");
      HttpAccess httpAccess = null;
      // At most 16 requests are made per command, so a redirect loop ends after 16 hops and the
      // last response is used.
      for (int index = 0; index < 16; ++index)
      {
        if (KjString.isNOZLS(str2))
          return 2;
        httpAccess = new HttpAccess(str5, str2, httpBase, flag3, this.Env.WorkDir);
        httpAccess.DiscardMode = flag1;
        httpAccess.log = this._log;
        // The "sl" flag turns off download progress notices for this request.
        if (!flag2)
          httpAccess.mDLG_notice = new HttpAccess.DLG_notice(this.dlg_downloadNotice);
        httpAccess.dlg_NoticeUserInfo = new string[2]
        {
          this._mac.MacroFilenameShort,
          str2
        };
        httpAccess.addHeader(str7);
        if (str6 != null)
          httpAccess.Header_AcceptLang = str6;
        // The wait is given in seconds and converted to milliseconds; very large values would
        // overflow int.
        httpAccess.minimumWaitMsec = 1000 * (int) num2;
        string servername;
        int port;
        bool https;
        _PROXY.getServer(str2, out servername, out port, out https);
        if (!httpAccess.init_getHeader(servername, port, _PROXY.AbsoluteURI, true))
          return 2;
        // The shared jar is read for each hop with that hop's url, so the cookies sent can change
        // as the url changes.
        httpAccess.setCookie(this._cookie, str2);
        if (!httpAccess.getWebPage((int) num3, mother.ExecId, https))
        {
          eLog(str1 + " ? getWebPage(), httpUrl=" + str2);
          // On a transfer failure the result code is written as -1 and the command still returns
          // 0, so the macro goes on running.
          if ((str4 = triple.get2ndString_igC("o:result")) != null)
            this.setResultCode(mother, str4, null);
          return 0;
        }
        // Cookies from every hop are merged into the shared jar before the next request, so a
        // redirect chain keeps any session set along the way.
        httpAccess.receivedCookies(ref this._cookie);
        string newLocation;
        // A null location means no redirect, so the loop stops; an empty location repeats the same
        // url on the next pass.
        if ((newLocation = httpAccess.isRelocated((int) num1)) == null)
          break;
        if (newLocation.Length > 0)
        {
          // When the caller asked for O:NextLocation, the redirect target is handed back to it
          // instead of being followed.
          if (retObj1 != null)
          {
            oodString1 = newLocation;
            break;
          }
          str2 = newLocation;
        }
        log(str1 + "[" + index + "] TryLoop. httpUrl=" + str2);
      }
      if ((str4 = triple.get2ndString_igC("O:cType")) != null)
      {
        KjMacro.varType retTy2;
        object varHashkey = mother.get_varHashkey(str4, out retTy2);
        if (varHashkey != null)
          mother.setValue_fromString(httpAccess.get_replyContentType(""), varHashkey, retTy2);
      }
      if ((str4 = triple.get2ndString_igC("O:ext")) != null)
      {
        KjMacro.varType retTy2;
        object varHashkey = mother.get_varHashkey(str4, out retTy2);
        if (varHashkey != null)
        {
          // An unknown content type is reported to the macro as the "bin" extension.
          string oodString2 = str4 = MailAnalyze.get_fileExtension(httpAccess.get_replyContentType(null));
          if (KjString.isNOZLS(oodString2))
            oodString2 = "bin";
          mother.setValue_fromString(oodString2, varHashkey, retTy2);
        }
      }
      // The NextLocation variable is always set when it was asked for, and is empty when no
      // redirect target was captured.
      if (retObj1 != null)
      {
        if (oodString1 == null)
          oodString1 = "";
        mother.setValue_fromString(oodString1, retObj1, retTy1);
      }
      if ((str4 = triple.get2ndString_igC("O:lasturl")) != null)
      {
        KjMacro.varType retTy2;
        object varHashkey = mother.get_varHashkey(str4, out retTy2);
        if (varHashkey != null)
          mother.setValue_fromString(str2, varHashkey, retTy2);
      }
      if ((str4 = triple.get2ndString_igC("O:text")) != null)
      {
        KjMacro.varType retTy2;
        object varHashkey = mother.get_varHashkey(str4, out retTy2);
        if (varHashkey != null)
        {
          // A binary destination gets the raw bytes; otherwise the decoded page text is stored.
          if ((retTy2 & KjMacro.varType.VarBin) == KjMacro.varType.VarBin)
            mother.setValue_fromBinary(retTy2, varHashkey, httpAccess.ReceivedBinary);
          else
            mother.setValue_fromString(httpAccess.PageTextBody, varHashkey, retTy2);
        }
      }
      if ((str4 = triple.get2ndString_igC("O:bin")) != null)
      {
        KjMacro.varType retTy2;
        object varHashkey = mother.get_varHashkey(str4, out retTy2);
        if (varHashkey != null)
        {
          if ((retTy2 & KjMacro.varType.VarBin) == KjMacro.varType.VarBin)
          {
            mother.setValue_fromBinary(retTy2, varHashkey, httpAccess.ReceivedBinary);
          }
          else
          {
            string contentType = httpAccess.get_replyContentType(null);
            string extension = MailAnalyze.get_fileExtension(contentType);
            // Other destinations get the body saved to a file in the download directory, and the
            // variable receives that file's path.
            str4 = getMidName(str2, extension);
            KjLog kjLog = new KjLog(this._downloadDir, str4, 0, extension);
            kjLog.setTrunc(true);
            httpAccess.get_recvBinary(kjLog.FileName);
            mother.setValue_fromString(kjLog.FileName, varHashkey, retTy2);
          }
        }
      }
      if ((str4 = triple.get2ndString_igC("O:opt-d")) != null)
      {
        KjLog kjLog1 = new KjLog(this.Env.WorkDir, "optd", 0, "tmp");
        kjLog1.setTrunc(true);
        httpAccess.get_recvBinary(kjLog1.FileName);
        // The first 8 bytes of the MD5 digest are used as the key for decrypting the downloaded
        // file.
        byte[] md5hash = EncDec.get_MD5hash(this._ferrari, "UTF-8", ref str4);
        byte[] numArray = new byte[8];
        Array.Copy(md5hash, numArray, 8);
        KjLog kjLog2 = new KjLog(this.Env.WorkDir, "optd", 0, "tmp");
        kjLog2.setTrunc(true);
        EncDec.DecryptFile(kjLog1.FileName, kjLog2.FileName, null, numArray);
        // The temporary files are kept in debug mode so they can be inspected.
        if (!this.DebugNow)
          KjFile.Delete(kjLog1.FileName);
        string str8 = KjLog.readFile2(kjLog2.FileName, null, KjString.CrLf, false);
        if (!this.DebugNow)
          KjFile.Delete(kjLog2.FileName);
        mother.setValue_fromString(triple, "O:opt-d", str8);
      }
      if ((str4 = triple.get2ndString_igC("O:result")) != null)
        this.setResultCode(mother, str4, httpAccess);
      replace_IdTable(mother.ExecId, this._mac.MacroFilenameShort + ": " + str2, "Received");
      return 0;
    }

    /// <summary>
    /// Writes the HTTP status to a macro variable: -1 when there was no response, text if bit 0 of
    /// the type is set, otherwise a number. Any exception gives false.
    /// </summary>
    private bool setResultCode(KjMacro mother, string dest_str, HttpAccess acc)
    {
      try
      {
        int num = -1;
        if (acc != null)
          num = acc.ResultCode.Value;
        KjMacro.varType retTy;
        object varHashkey = mother.get_varHashkey(dest_str, out retTy);
        if (((int) retTy & 1) == 1)
        {
          if (!mother.setValue_fromString(num.ToString(), varHashkey, retTy))
            return false;
        }
        else if (!mother.setValue_fromLong(num, varHashkey, retTy))
          return false;
        return true;
      }
      catch
      {
      }
      return false;
    }

    private bool dlg_downloadNotice(int id, int recvSz, int totalSz, object userInfo)
    {
      string str1 = null;
      if (this._log != null)
      {
        str1 = "[dlg_downloadNotice][" + id + "]";
        log(str1 + " recvSz=" + recvSz.ToString() + " totalSz=" + totalSz.ToString());
      }
      // Returning false when the exec id is no longer in the table is how a running download
      // learns it was cancelled.
      if (read_IdTable(id) == null)
        return false;
      string str2 = "";
      if (userInfo == null)
      {
        eLog(str1 + " userInfo null");
      }
      else
      {
        string[] nameAndUrl;
        // A userInfo that is not a string array is replaced by two null entries, so the label
        // degrades to ": " instead of throwing.
        if ((nameAndUrl = userInfo as string[]) == null)
          nameAndUrl = new string[2];
        str2 = nameAndUrl[0] + ": " + nameAndUrl[1];
        if (this._log != null)
          log(str1 + " nameAndUrl=" + str2);
      }
      // Both sizes negative is the end-of-transfer signal; the progress table is left as it is and
      // only the "Closed" notice is shown.
      if (recvSz < 0 && totalSz < 0)
      {
        string message = "Closed";
        if (this.Notice != null)
          this.Notice.Value = message + " (" + str2 + ")";
        if (this._log != null)
          log(str1 + " End, " + message);
        return true;
      }
      string str3;
      if (totalSz <= 0)
      {
        str3 = "Received " + recvSz + "[byte]";
      }
      else
      {
        if (recvSz > totalSz)
          recvSz = totalSz;
        // Widened to long so recvSz * 100 cannot overflow int; recvSz was first clamped to
        // totalSz, so the result is 0..100. Example: 1500 of 3000 bytes gives 150000 / 3000 = 50%.
        long num = (long) recvSz * 100L / totalSz;
        str3 = "Received " + num.ToString() + "[%] " + recvSz.ToString() + "[byte] (total=" + totalSz.ToString() + ")";
      }
      replace_IdTable(id, str2, str3);
      if (this.Notice != null)
        this.Notice.Value = str3 + " (" + str2 + ")";
      if (this._log != null)
        log(str1 + " End, " + str3);
      return true;
    }

    private int comm_httpPost(KjMacro mother, KjString comm)
    {
      string str1 = "[comm_httpPost][Id=" + mother.ExecId + "]";
      mother.uLog(str1 + KjString.str_Enter);
      if (read_IdTable(mother.ExecId) == null)
      {
        mother.uLog(str1 + " Canceled. ExecId=" + mother.ExecId.ToString());
        return 3;
      }
      TripleStr triple = null;
      if (comm != null && comm.useLatter(':'))
        triple = comm.get_elementValue_bsEsc(true);
      if (triple == null)
      {
        mother.uLogError(str1 + " ? " + comm.String);
        return 2;
      }
      string str2 = mother.getStrValue(triple, "url");
      if (mother.isFlagged(triple, "url.sE"))
        str2 = EncDec.simpleDecrypt(str2);
      string httpBase = null;
      if (KjString.isNOZLS(str2))
      {
        mother.uLogError(str1 + " ? url= , " + comm.String);
        return 2;
      }
      if (str2.IndexOf("(base=") > 0 && str2[str2.Length - 1] == ')')
      {
        KjString kjString = new KjString(str2);
        if (kjString.Divide("(base=", null))
        {
          str2 = kjString.DivFormer;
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
      replace_IdTable(mother.ExecId, this._mac.MacroFilenameShort + ": " + str2, "Connecting...");
      mother.uLog(str1 + " httpUrl=" + str2 + " base=" + httpBase);
      ProxySet _PROXY = this._PROXY;
      string str4 = triple.get2ndString_igC("proxy");
      if (str4 != null)
      {
        string fileFullpath = mother.conv_typedString(str4);
        if (KjFile.Exists(fileFullpath, true))
        {
          _PROXY = new ProxySet(fileFullpath);
          if (!_PROXY.Enable)
            mother.uLogError(str1 + " BadFile, proxy=" + fileFullpath);
        }
        else
          mother.uLogError(str1 + " NotFound, proxy=" + fileFullpath);
      }
      // Unlike GET, a missing userAgent stays null here rather than becoming an empty string.
      bool flag = mother.readAsBool(triple, "preResolve", false);
      if (mother.UserDebug)
        mother.uLog(str1 + " preResolve=" + flag.ToString());
      string str5 = triple.get2ndString_igC("userAgent");
      if (str5 != null)
        str5 = mother.conv_typedString(str5);
      string str6 = triple.get2ndString_igC("acceptLanguage");
      if (str6 != null)
        str6 = mother.conv_typedString(str6);
      string str7 = triple.get2ndString_igC("postencode");
      if (str7 == null)
        str7 = "\"UTF-8\"";
      string encodeName = mother.conv_typedString(str7);
      string str8 = triple.get2ndString_igC("ctype");
      if (str8 == null)
        str8 = "\"application/x-www-form-urlencoded\"";
      string strValue1 = mother.conv_typedString(str8);
      string str9 = triple.get2ndString_igC("post");
      long Num;
      string Str;
      byte[] buf;
      // Only a string value is encoded into the named charset; binary values are posted as they
      // are, and a missing value becomes an empty body.
      if (mother.command_set_var(str9, out Num, out Str, out buf) == KjMacro.varKind.PtString)
        buf = ByteConv.Uni2Other(Str, ref encodeName);
      if (buf == null)
        buf = new byte[0];
      mother.uLog(str1 + " PostData is encoded in " + encodeName + ", length=" + buf.Length.ToString());
      long num1 = 3;
      str4 = triple.get2ndString_igC("autoRefreshSec");
      mother.getLongValue(str4, ref num1);
      long num2 = -1;
      str4 = triple.get2ndString_igC("minimumWaitSec");
      mother.getLongValue(str4, ref num2);
      if (num2 < 5L)
        num2 = 30L;
      long num3 = 3600;
      str4 = triple.get2ndString_igC("totalWaitSec");
      mother.getLongValue(str4, ref num3);
      if (num3 < 30L)
        num3 = 30L;
      HttpAccess httpAccess = null;
      bool flag1 = true;
      for (int index2 = 0; index2 < 16; ++index2)
      {
        if (KjString.isNOZLS(str2))
          return 2;
        httpAccess = new HttpAccess(str5, str2, httpBase, flag, this.Env.WorkDir);
        httpAccess.log = this._log;
        httpAccess.mDLG_notice = new HttpAccess.DLG_notice(this.dlg_downloadNotice);
        httpAccess.dlg_NoticeUserInfo = new string[2]
        {
          this._mac.MacroFilenameShort,
          str2
        };
        if (str6 != null)
          httpAccess.Header_AcceptLang = str6;
        httpAccess.minimumWaitMsec = 1000 * (int) num2;
        string servername;
        int port;
        bool https;
        _PROXY.getServer(str2, out servername, out port, out https);
        // Only the first request posts the body; once a redirect is followed, the later requests
        // are plain GETs to the new location.
        if (flag1)
        {
          if (!httpAccess.init_postHeader(servername, port, _PROXY.AbsoluteURI, strValue1, buf))
            return 2;
        }
        else if (!httpAccess.init_getHeader(servername, port, _PROXY.AbsoluteURI, true))
          return 2;
        httpAccess.setCookie(this._cookie, str2);
        if (!httpAccess.getWebPage((int) num3, mother.ExecId, https))
        {
          mother.uLogError(str1 + " ? getWebPage(), httpUrl=" + str2);
          if ((str4 = triple.get2ndString_igC("O:result")) != null)
            this.setResultCode(mother, str4, null);
          return 0;
        }
        httpAccess.receivedCookies(ref this._cookie);
        string newLocation;
        if ((newLocation = httpAccess.isRelocated((int) num1)) == null)
          break;
        if (newLocation.Length > 0)
        {
          str2 = newLocation;
          // Cleared here so the post data is never sent again to a redirect target.
          flag1 = false;
        }
      }
      if ((str4 = triple.get2ndString_igC("O:cType")) != null)
      {
        KjMacro.varType retTy;
        object varHashkey = mother.get_varHashkey(str4, out retTy);
        if (varHashkey != null)
          mother.setValue_fromString(httpAccess.get_replyContentType(""), varHashkey, retTy);
      }
      if ((str4 = triple.get2ndString_igC("O:ext")) != null)
      {
        KjMacro.varType retTy;
        object varHashkey = mother.get_varHashkey(str4, out retTy);
        if (varHashkey != null)
        {
          string oodString = str4 = MailAnalyze.get_fileExtension(httpAccess.get_replyContentType(null));
          if (KjString.isNOZLS(oodString))
            oodString = "bin";
          mother.setValue_fromString(oodString, varHashkey, retTy);
        }
      }
      if ((str4 = triple.get2ndString_igC("o:lasturl")) != null)
      {
        KjMacro.varType retTy;
        object varHashkey = mother.get_varHashkey(str4, out retTy);
        if (varHashkey != null)
          mother.setValue_fromString(str2, varHashkey, retTy);
      }
      if ((str4 = triple.get2ndString_igC("O:text")) != null)
      {
        KjMacro.varType retTy;
        object varHashkey = mother.get_varHashkey(str4, out retTy);
        if (varHashkey != null)
        {
          if ((retTy & KjMacro.varType.VarBin) == KjMacro.varType.VarBin)
            mother.setValue_fromBinary(retTy, varHashkey, httpAccess.ReceivedBinary);
          else
            mother.setValue_fromString(httpAccess.PageTextBody, varHashkey, retTy);
        }
      }
      if ((str4 = triple.get2ndString_igC("o:bin")) != null)
      {
        KjMacro.varType retTy;
        object varHashkey = mother.get_varHashkey(str4, out retTy);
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
            str4 = getMidName(str2, extension);
            KjLog kjLog = new KjLog(this._downloadDir, str4, 0, extension);
            kjLog.setTrunc(true);
            httpAccess.get_recvBinary(kjLog.FileName);
            mother.setValue_fromString(kjLog.FileName, varHashkey, retTy);
          }
        }
      }
      if ((str4 = triple.get2ndString_igC("o:result")) != null)
        this.setResultCode(mother, str4, httpAccess);
      replace_IdTable(mother.ExecId, this._mac.MacroFilenameShort + ": " + str2, "Received");
      return 0;
    }

    private int comm_saveCookie(KjMacro mother, KjString comm)
    {
      string str1 = "[comm_saveCookie][Id=" + mother.ExecId.ToString() + "]";
      mother.uLog(str1 + KjString.str_Enter);
      if (read_IdTable(mother.ExecId) == null)
      {
        mother.uLogError(str1 + " Canceled. ExecId=" + mother.ExecId.ToString());
        return 3;
      }
      TripleStr triple = null;
      if (comm != null && comm.useLatter(':'))
        triple = comm.get_elementValue_bsEsc(true);
      if (triple == null)
      {
        mother.uLogError(str1 + " ? " + comm.String);
        return 2;
      }
      string str2 = mother.get_filenameFullpath(triple, false);
      // With no file named, cookies go to cookie.txt in the work directory.
      if (str2 == null)
        str2 = this.Env.WorkDir + "\\cookie.txt";
      if (this.DebugNow)
      {
        this._cookie.Log = this._log;
        this._cookie.dump();
      }
      if (!HttpAccess.saveCookie(this._cookie, str2))
      {
        mother.uLogError(str1 + " ? Save error");
        return 2;
      }
      mother.uLog(str1 + " Saved, " + str2);
      return 0;
    }

    private int comm_loadCookie(KjMacro mother, KjString comm)
    {
      string str1 = "[comm_loadCookie][Id=" + mother.ExecId.ToString() + "]";
      log(str1 + KjString.str_Enter);
      if (read_IdTable(mother.ExecId) == null)
      {
        eLog(str1 + " Canceled. ExecId=" + mother.ExecId.ToString());
        return 3;
      }
      TripleStr triple = null;
      if (comm != null && comm.useLatter(':'))
        triple = comm.get_elementValue_bsEsc(true);
      if (triple == null)
      {
        eLog(str1 + " ? " + comm.String);
        return 2;
      }
      long num = 3600;
      string str2 = triple.get2ndString_igC("timeoutSec");
      mother.getLongValue(str2, ref num);
      // A negative timeout clears the in-memory cookies and does not read the file.
      if (num < 0L)
      {
        mother.uLog(str1 + " toutSec=" + num.ToString() + ", Drop current cookie");
        this._cookie = null;
        return 0;
      }
      string fileFullpath = mother.get_filenameFullpath(triple, true);
      if (fileFullpath == null)
        fileFullpath = this.Env.WorkDir + "\\cookie.txt";
      // The loaded jar replaces the current one outright instead of being merged into it.
      this._cookie = HttpAccess.loadCookie(fileFullpath, (int) num);
      return 0;
    }
  }
}
