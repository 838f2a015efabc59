/*
 * Rewrites a proxied HTTP body held in a TorveNix.KjByte, or replaces it outright.
 * dataCutter_simpleTag finds a key, walks back to the opening tag that encloses it, and deletes or
 * overwrites that tag. jscriptEditor applies the "!JS-DOCW" rules from netInfo.antiad_dataCut: a
 * document.write( call that contains a key is removed or replaced, and getIndex_endmark0x29 finds
 * the call's closing parenthesis. contentsFiltering scores the decoded page text, and above a
 * threshold it swaps the whole buffer for a short restriction page. Each edit reports a count, or
 * a bool for the filter, so callers can tell whether the buffer changed.
 */
using System;

namespace BelvaVel{
  public partial class AsClient:IDisposable{
    /// <summary>
    /// Returns how many tags it deleted or replaced, or 0 when key1 can't be converted or an
    /// exception is caught. Earlier edits stay in kjb even when it returns 0 because of an
    /// exception.
    /// </summary>
    private int dataCutter_simpleTag(ref TorveNix.KjByte kjb, string ptn, string sTag, string key1, string key2){ // depend on ElvaTo
      // ex. dataCutter_simpleTag(ref dat,"===x==  ","<table", "シラコメタ", "******");
      string mn = "[dataCutter_simpleTag]";
      try{
        int retv = 0;
        if(ElvaTo.DebugNow){
          mn = mn + "[" + ptn + "]";
          log(mn+" Enter, sTag="+sTag+", key1="+key1+", key2="+key2);
        }
        byte[] bytKey1 = TorveNix.ByteConv.ToUtf8(key1);
        if(bytKey1==null)return 0;
        byte[] bytKey2 = null;
        int key2_binLen = 0;
        int p0 = 0;
        // p0 is the forward search start for key1. The loop ends when key1 is no longer found, or
        // when deleteBetween fails and sets p0 to -1.
        while(p0 >= 0) {
          p0 = kjb.indexOf(bytKey1, p0);
          if(p0<0) {
            if(ElvaTo.DebugNow)log(mn+" break by NotFound, p0="+p0);
            break;
          }
          // Searches backward from the key for the nearest sTag, so the tag must open before the
          // key.
          int p1 = kjb.lastIndexOf_igC(sTag, p0);
          if(p1<0) {
            p0 += bytKey1.Length;
            continue;
          }
          {
            // The byte after the tag name must be a space, tab, CR or LF, so "<table" matches
            // "<table class=..." but not "<tablefoo". Otherwise the search steps further back from
            // p1-1 until it finds a match or runs out.
            byte c = kjb[p1+sTag.Length];
            if(c!=0x20 && c!=0x09 && c!=0x0D && c!=0x0A) {
              while(c!=0x20 && c!=0x09 && c!=0x0D && c!=0x0A) {
                p1 = kjb.lastIndexOf_igC(sTag, p1-1);
                if(p1<0)break;
                c = kjb[p1+sTag.Length];
              }
              if(p1<0) {
                p0 += bytKey1.Length;
                continue;
              }
            }
          }
          // p2 is the first '>' after the tag start. If it falls before the key, the tag closes
          // before key1, so the key is not inside it and the search moves past this key.
          int p2 = kjb.indexOf(p1,0x3E);
          if(p2<p0) {
            p0 += bytKey1.Length;
            continue;
          }
          if(key2!=null) {
            // The replacement bytes are built once per call. If key2 can't be converted, "?" is
            // used instead.
            if(bytKey2==null) {
              bytKey2 = convToBinKey(key2);
              if(bytKey2==null)bytKey2 = convToBinKey("?");
              if(bytKey2!=null)key2_binLen = bytKey2.Length;
            }
            // d holds the bytes before the tag followed by the replacement. When bytes follow the
            // '>', they are appended to d before the buffer is replaced, so the span p1..p2 is
            // swapped for key2.
            byte[] d = kjb.connect(0,p1,false,bytKey2,0,key2_binLen);
            if(d==null){
              eLog(mn+" KjByte.connect() error");
            }
            int len1 = kjb.Length - p2 - 1;
            if(len1 > 0){
              byte[] d2 = kjb.connect(p2+1, kjb.Length-p2-1, true, d, 0, -1);
              if(d2 == null){
                eLog(mn+" KjByte.connect() error");
              }
              kjb.Replace(d2);
              retv++;
              // Scanning resumes just after the inserted replacement, so key1 inside key2 is not
              // matched again.
              p0 = p1 + key2_binLen;
            } else{
              kjb.Replace(d);
              retv++;
              p0 = p1 + key2_binLen;
            }
            if(ElvaTo.DebugNow) {
              log(mn+" REPLACED p0="+p0+", p1="+p1+", p2="+p2+", key2_binLen="+key2_binLen+", remainLen="+len1+", retv="+retv);
            }
          } else{
            if(!kjb.deleteBetween(p1,p2)){
              p0 = -1;
            } else{
              retv++;
              if(ElvaTo.DebugNow) {
                log(mn+" DELETED p0="+p0+", "+p1+"～"+p2+", retv="+retv);
              }
              // After a deletion the rest of the buffer shifts left to p1, so the next search
              // starts there.
              p0 = p1;
            }
          }
        }
        if(ElvaTo.DebugNow)log(mn+TorveNix.KjString.str_End);
        return retv;
      }
      catch(Exception e){
        eLog(mn+e.ToString());
      }
      return 0;
    }

    /// <summary>
    /// Returns the number of document.write calls removed or replaced across all applicable rules.
    /// It returns 0 at once when netInfo has no rule list.
    /// </summary>
    private int jscriptEditor(AsClient.InsideInfo insInf, TorveNix.KjByte kjb, bool isHtml){ // depend on ElvaTo
      // jscript-editor
      string mn = "[jscriptEditor]";
      int retv = 0;
      byte[] bk_script = null;
      byte[] bk_SCRIPT = null;
      byte[] bk_script_end = null;
      byte[] bk_SCRIPT_end = null;
      if(insInf.netInfo.antiad_dataCut == null)return 0;
      if(ElvaTo.DebugNow){
        log(mn+TorveNix.KjString.str_Enter);
      }
      int[] cursor=null;
      while(true){
        // Each rule entry carries three strings: s3 is the rule type, s1 is a URL prefix, and s2
        // is the key with an optional replacement.
        object[] o2 =insInf.netInfo.antiad_dataCut.getNextObj_nM(ref cursor);
        if(o2==null)break;
        string s3 = o2[0] as string;
        string s1 = o2[1] as string;
        string s2 = o2[2] as string;
        if(s3==null)break;
        if(s3.StartsWith("!JS-")){
          // Duplication-Check
          if(insInf.netInfo.antiad_dupChecker==null)
            insInf.netInfo.antiad_dupChecker = new System.Collections.Hashtable(16);
          try{
            // The Hashtable lives on netInfo, so a given rule triple runs at most once per
            // connection even across repeated calls. A repeat is neutralised by renaming s3 to
            // "skip".
            string dup_key = s3+"§"+s1+"§"+s2;
            if(insInf.netInfo.antiad_dupChecker.Contains(dup_key)){
              s3 = "skip";
              if(ElvaTo.DebugNow)log(mn+"[Dup] skip "+dup_key);
            } else{
              insInf.netInfo.antiad_dupChecker.Add(dup_key,null);
              if(ElvaTo.DebugNow)log(mn+"[Dup] go "+dup_key);
            }
          } catch{}
          // The while serves as a breakable block. Every path leaves it through a break on the
          // first pass.
          while(s3.Equals("!JS-DOCW")){
            if(ElvaTo.DebugNow)log(mn+s3+" Enter, key1="+s1+", key2="+s2);
            bool b_isRequestToYou = false;
            if(insInf.netInfo.UrlParts!=null){
              int p0;
              // The rule applies only when UrlParts, read from its first '/', starts with s1. For
              // example, "host/ads/x.js" matches s1 "/ads".
              p0 = insInf.netInfo.UrlParts.indexOf("/");
              if(p0>=0){
                if(!insInf.netInfo.UrlParts.StartsWith(s1,p0)){
                  if(ElvaTo.DebugNow)log(mn+" NotForThis, "+insInf.netInfo.UrlParts.String);
                } else{
                  b_isRequestToYou = true;
                }
              }
            }
            if(!b_isRequestToYou)break;
            string riplace_to = null;
            TorveNix.KjString kjs2 = new TorveNix.KjString(s2);
            // When s2 contains the marker, the text after it becomes the replacement and the text
            // before it the key. Without the marker the rule deletes.
            if(kjs2.Divide("♐»»","")){ // first "singleByte(Unicode)-mb-width, second ZLS"
              riplace_to = kjs2.DivLatter;
              kjs2.useFormer();
            }
            byte[] target_key = convToBinKey(kjs2.String);
            if(target_key==null){
              break;
            }
            int retv2 =0;
            byte[] bky01 = TorveNix.ByteConv.ToAscii("document.write(");
            if(isHtml && bk_script==null){
              bk_script = TorveNix.ByteConv.ToAscii("<SCRIPT");
              bk_SCRIPT = TorveNix.ByteConv.ToAscii("<script");
              bk_script_end = TorveNix.ByteConv.ToAscii("</SCRIPT>");
              bk_SCRIPT_end = TorveNix.ByteConv.ToAscii("</script>");
            }
            while(true){
              // retv2 is the forward search position. It moves past each rejected key occurrence
              // and to the edit point after each change.
              int p0 = kjb.indexOf(target_key,retv2);
              if(p0<0)break;
              if(ElvaTo.DebugNow){
                log(mn+" "+s3+" key1 found, key1=\""+s1+"\", p0="+p0);
              }
              // The nearest "document.write(" before the key must lie at or after retv2. Otherwise
              // this occurrence is not inside a call still ahead of the cursor.
              int p1 = kjb.lastIndexOf(bky01,p0);
              if(p1<retv2){
                if(ElvaTo.DebugNow){
                  log(mn+" "+s3+" 'docw' NotFound: p1="+p1+" p00="+retv2);
                }
                retv2 = p0 + target_key.Length;
                continue;
              }
              int p00 = p1 + bky01.Length;
              if(isHtml){
                // For HTML, a script open or close tag in either case between the call and the key
                // means the key sits outside this call, so the occurrence is skipped.
                int pStYl = kjb.indexOf_W(bk_script, bk_SCRIPT, p00);
                if(pStYl>=0 && pStYl<p0){
                  if(ElvaTo.DebugNow){
                    log(mn+" "+s3+" startTag="+pStYl+", p2="+p00+", p0="+p0+", break");
                  }
                  retv2 = p0 + target_key.Length;
                  continue;
                }
                pStYl = kjb.indexOf_W(bk_script_end, bk_SCRIPT_end, p00);
                if(pStYl>=0 && pStYl<p0){
                  if(ElvaTo.DebugNow){
                    log(mn+" "+s3+" endTag="+pStYl+", p2="+p00+", p0="+p0+", break");
                  }
                  retv2 = p0 + target_key.Length;
                  continue;
                }
              }
              // p01 is the ')' that closes the call. A negative error code, or a ')' before the
              // key, means the key is not among the arguments.
              int p01 = this.getIndex_endmark0x29(ref kjb, p00);
              if(p01 < p0){
                if(ElvaTo.DebugNow){
                  log(mn+" "+s3+" 'docw' getIndex_endmark0x41() returned "+p01+", p2="+p00+", p0="+p0);
                }
                retv2 = p0 + target_key.Length;
                continue;
              }
              if(riplace_to == null){ // deletion mode
                if(!kjb.deleteBetween(p1,p01)){
                  retv2 = p0 + target_key.Length;
                  continue;
                }
                retv2 = p1;
                retv++;
                if(ElvaTo.DebugNow){
                  log(mn+" "+s3+" Deleted, retv="+retv+", new p00="+retv2);
                }
              } else{ // riplace mode
                // The rebuilt buffer is the bytes before "document.write(", then the replacement
                // if it converts, then everything after the closing ')'. Scanning resumes right
                // after the replacement.
                TorveNix.KjByte buff = new TorveNix.KjByte(kjb.duplicateBytes(0,p1));
                retv2 = p1;
                byte[] riplace_to2 = convToBinKey(riplace_to);
                if(riplace_to2!=null){
                  buff.append(riplace_to2);
                  retv2 += riplace_to2.Length;
                }
                buff.append(kjb,p01+1);
                kjb.Copy(buff);
                retv++;
                if(ElvaTo.DebugNow){
                  log(mn+" "+s3+" Replaced, retv="+retv+", new p00="+retv2);
                }
              }
            }
            break;
          }
        }
      }
      if(ElvaTo.DebugNow)log(mn+" End, retv="+retv);
      return retv;
    }

    /// <summary>
    /// Returns the index of the ')' that ends an argument list starting at searchStartIdx. It
    /// returns -2 for an unterminated quote, -3 when no ')' remains, and -4 at the buffer end or on
    /// an exception. For "\"a\"+f(b))" it skips the string and the '+', steps through f(b) by
    /// recursion, then returns the final ')'.
    /// </summary>
    private int getIndex_endmark0x29(ref TorveNix.KjByte kjb, int searchStartIdx){
      byte[] bkQ = new byte[2]{0x22,0x27}; // dQ-sQ
      byte[] bk_ignore = new byte[]{0x20,0x09,0x0d,0x0a,0x2B,0x2C}; // sp-TAB-CR-LF-+-,
      int ptr0;
      try{
        for(ptr0=searchStartIdx; ptr0<kjb.Length;){
          if(kjb.isCharOfAny(ptr0,bk_ignore)) {
            ptr0++;
            continue;
          }
          if(kjb[ptr0]==0x29) {
            return ptr0;
          }
          if(kjb.isCharOfAny(ptr0,bkQ)) {
            byte qu0 = kjb[ptr0];
            int ptr1 = ptr0+1;
            while(true) {
              // A closing quote preceded by a backslash is escaped, so the search continues after
              // it.
              ptr1 = kjb.indexOf(qu0,ptr1,kjb.Length-1);
              if(ptr1<0)return -2;
              if(kjb[ptr1-1] != 0x5C)break;
              ptr1++;
            }
            ptr0 = ptr1 + 1;
            continue;
          }
          // For a bare token, the next '+' and ')' decide whether the expression continues or the
          // argument list ends here.
          int p1 = kjb.indexOf((byte)0x2B, ptr0, kjb.Length-1);
          int p2 = kjb.indexOf((byte)0x29, ptr0, kjb.Length-1);
          if(p2<0)return -3;
          // A '(' before both is a nested call, which is skipped through its matching ')'.
          int p3 = kjb.indexOf((byte)0x28, ptr0, kjb.Length-1);
          if(p3>=0 && p3<p2 && (p1<0 || p3<p1)) {
            int p4 = getIndex_endmark0x29(ref kjb, p3+1);
            if(p4<0)return p4;
            ptr0 = p4 + 1;
            continue;
          }
          // With no '+' before the next ')', that ')' closes the list. Otherwise scanning resumes
          // after the '+'.
          if(p1<0 || p2<p1) {
            return p2;
          }
          ptr0 = p1 + 1;
        }
      }catch{}
      return -4;
    }

    /// <summary>
    /// Returns true only when the body was replaced by the restriction page. It returns false when
    /// filtering is off, the URL is listed as safe, the text is empty, scoring fails, or the score
    /// is below 0.90.
    /// </summary>
    private bool contentsFiltering(AsClient.InsideInfo insInf, TorveNix.KjByte kjb){ // depend on ElvaTo
      string mn = "[contentsFiltering]";
      try{
        if(_main.ContentsFilter.Enable==false)return false;
        if(ElvaTo.DebugNow){
          log(mn+TorveNix.KjString.str_Enter+", UrlParts="+insInf.netInfo.UrlParts.String+", header-charset="+insInf.netInfo.charset);
        }
        if(_main.ContentsFilter.isSafeUrl(insInf.netInfo.UrlParts.String)){
          if(ElvaTo.DebugNow)log(mn+" Safe URL: "+insInf.netInfo.UrlParts.String);
          return false;
        }
        string charset = insInf.netInfo.charset;
        // The charset from the response header may be updated from the body by get_charset. If it
        // ends up empty, it is auto-detected with UTF-8 as the default.
        KjTcpIp.HttpAccess.get_charset(kjb,ref charset);
        if(TorveNix.KjString.isNOZLS(charset)){
          charset = TorveNix.TextEnc.encTypeAutoDetect(kjb,true,"UTF-8");
        }
        string seg = kjb.getAs(charset);
        if(TorveNix.KjString.isNOZLS(seg)){
          log(mn+" empty");
          return false;
        }
        Svc_wordSplit wordSplit = new Svc_wordSplit(_log,seg,Svc_wordSplit.culcMode.None);
        TorveNix.StringUtil dumpList = null;
        if(_log!=null){
          dumpList = new TorveNix.StringUtil();
          log(mn+" Culculating...");
        }
        // A negative score signals a calculation error. The dump list is built only when logging
        // exists.
        double line_caution_level = _main.ContentsFilter.culculate(wordSplit.Words, wordSplit.Dupli, ref dumpList);
        if(line_caution_level < 0.0){
          eLog(mn+" culculate() error");
          if(dumpList!=null)dumpList.dump(_log,mn);
          return false;
        }
        if(line_caution_level < 0.90){
          if(dumpList!=null)dumpList.dump(_log,mn+"[SAFE]");
          return false;
        }
        string s2 = "<html><body>0611 Restricted<br /><br />"+System.Net.WebUtility.HtmlEncode(insInf.netInfo.UrlParts.String)+"</body></html>";
        byte[] halt0611 = TorveNix.ByteConv.ToAscii(s2);
        string s1 = "HTTP/1.1 200 OK\r\n";
        s1 += "Content-Type: text/html; charset=US-ASCII\r\n";
        s1 += "\r\n";
        byte[] bkresp200 = TorveNix.ByteConv.ToAscii(s1);
        // The whole buffer, including any original headers, becomes a minimal 200 response whose
        // body shows the HTML-encoded URL. The event is then announced over UDP and optionally
        // written to the banned-URL log.
        kjb.Replace(bkresp200);
        kjb.append(halt0611);
        _main.UDPr.putMessage("caution+++0611RC+++"+insInf.netInfo.UrlParts.String+"+++", 3, ElvaTo.ViewUdpAddr, ElvaTo.ViewUdpPort);
        if(ElvaTo.BannedUrlLogUse)ElvaTo.bannedLog_write(ElvaTo.LogType.RC0611, insInf.netInfo.UrlParts.String);
        return true;
      }
      catch(Exception e){
        eLog(mn+e.ToString());
      }
      return false;
    }
  } // end of class
}
