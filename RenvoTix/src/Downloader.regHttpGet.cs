/*
 * Implements macro commands that read stored values with a typed default, write, append or remove
 * stored values, build multipart form data, and fetch a URL while following relocations. Each
 * command parses its parameters from comm, selects a backing store or action from flags and
 * opMode, and writes its result into macro variables through mother's setters. comm_regGet and
 * comm_httpGet return 3 without output when mother.ExecId has no entry in the ID table, and most
 * paths return 2 when the command text cannot be parsed. comm_httpGet registers dlg_downloadNotice
 * as its progress callback, which updates the same ID table entry and Notice; setResultCode
 * reports the HTTP result code.
 */
using System;
using System.Net;
using System.Windows.Forms;
using KjFormClassNs;
using TorveNix;
using PellaLin;
using KjTcpIp;

namespace RenvoTix
{
   internal partial class Downloader
   {
      /// <summary>
      /// Reads one value into the variable named by O:value, with opMode choosing the type (0 bool,
      /// 1 long, 2 string) and, for the _f1.Reg and appkey branches, any other opMode listing
      /// values into O:Count and prefix. Flags choose the source (none, config, appkey, uaid,
      /// uaidptn, appkey.ctrl, NetInfo), and "def" supplies a default that is written back when the
      /// lookup finds nothing. For example, opMode 1 with def 5 and an empty key writes 5 to
      /// O:value.
      /// </summary>
      private int comm_regGet(
         KjMacro mother, KjString comm, int opMode)
      {

         string logTop = "[comm_regGet][Id="+mother.ExecId+"]";

         mother.uLog(logTop+" Enter, opMode="+opMode);

         // Cancellation check: a missing ID table entry means the run was withdrawn, so nothing is
         // written and 3 is returned.
         if (read_IdTable(mother.ExecId) == null) {
            eLog(logTop+" Canceled. ExecId="+mother.ExecId);
            return 3;
         } 

         string query, KEY_value;
         TripleStr q = null;
         if (comm!=null && comm.useLatter(':'))
            q = comm.get_elementValue_bsEsc (true);
            
         if (q==null) {
            eLog(logTop+" ? "+comm.String);
            return 2;
         }

         // Flags are tested in this order and the first match sets JUDGE; JUDGE stays 0 when no
         // flag is present, which selects _f1.Reg.
         int JUDGE = 0;

         if (mother.isFlagged (q, "config")) {
            JUDGE = 1;
         }
         else if (mother.isFlagged (q, "appkey")) {
            JUDGE = 2;
         }
         else if (mother.isFlagged (q, "uaid")) {
            JUDGE = 3;
         }
         else if (mother.isFlagged (q, "uaidptn")) {
            JUDGE = 4;
         }
         else if (mother.isFlagged (q, "appkey.ctrl")) {
            JUDGE = 5;
         }
         else if (mother.isFlagged (q, "NetInfo")) {
            JUDGE = 6;
         }

         bool bl_true=false;
         long ln_elapsed=0;
         string defStr = "";

         // 全部、default値はNOZLSとしておく
         object voD = defStr;

         // Both names take the raw "def" text here; KEY_value is reassigned to the O:value text
         // once a key is known.
         query = KEY_value = q.get2ndString_igC ("def");

         if (opMode == 0) {
            mother.readAsBool (query, ref bl_true);
            voD = bl_true;
            mother.uLog (logTop + " default is " + bl_true.ToString());
         }
         else if (opMode == 1) {
            mother.getLongValue (query, ref ln_elapsed);
            voD = ln_elapsed;
            mother.uLog (logTop + " default is " + ln_elapsed.ToString());
         }
         else if (opMode == 2) {
            mother.getStringValue (query, ref defStr);
            voD = defStr;
            mother.uLog (logTop + " default is " + defStr);
         }
         else {
            mother.getStringValue (query, ref defStr);
            voD = defStr;
            mother.uLog (logTop + " default is " + defStr);
         }

         // With an empty key no store is consulted and the default goes straight to O:value, even
         // for the listing opModes.
         string key = mother.getStrValue (q, "key");
         if (KjString.isNOZLS (key)) {
            // Key指定がなければ、デフォルト値をそのまま返却する。
            mother.setValue_fromObject (q, "O:value", voD);
            return 0;
         }

         // q["O:value"] に変数名が入っている。
         KEY_value = q.get2ndString_igC ("O:value");
         // vo and varD identify the output variable used by every single-value setter below; the
         // listing branches write O:Count and prefix instead.
         KjMacro.varType varD;
         object vo = mother.get_varHashkey (KEY_value, out varD);

         // Config branch; only the long read is taken under Config.SyncRoot, and an opMode other
         // than 0, 1 or 2 writes nothing here.
         if (JUDGE == 1) {
            if (opMode == 0) {
               // The parsed default is passed as the fallback, so a missing key yields the
               // default.
               bl_true = _f1.Config.getValue_asBool_wM (key, bl_true);
               mother.uLog (logTop + " " + key + " = " + bl_true);
               // Booleans are stored into the variable as lowercase "true" or "false" text.
               mother.setValue_fromString (
                  bl_true.ToString().ToLower(), vo, varD
               );
            }
            else if (opMode == 1) {
               lock (_f1.Config.SyncRoot) {
                  ln_elapsed = _f1.Config.getValue_asLong (key, ln_elapsed);
               }
               mother.uLog (logTop + " " + key + " = " + ln_elapsed);
               mother.setValue_fromLong (ln_elapsed, vo, varD);
            }
            else if (opMode == 2) {
               defStr = _f1.Config.getValue_wM (key, defStr);
               mother.uLog (logTop + " " + key + " = " + defStr);
               mother.setValue_fromString (defStr, vo, varD);
            }
         }
         else if (JUDGE == 0) {

            if (opMode == 0) {
               _f1.Reg.get_asBool (key, ref bl_true);
               mother.uLog (logTop + " " + key + " = " + bl_true);
               mother.setValue_fromString (
                  bl_true.ToString().ToLower(), vo, varD
               );
            }
            else if (opMode == 1) {
               ln_elapsed = _f1.Reg.get_asLong (key, ln_elapsed);
               mother.uLog (logTop + " " + key + " = " + ln_elapsed);
               mother.setValue_fromLong (ln_elapsed, vo, varD);
            }
            else if (opMode == 2) {
               defStr = _f1.Reg.getString (key, defStr);
               mother.uLog (logTop + " " + key + " = " + defStr);
               mother.setValue_fromString (defStr, vo, varD);
            }
            else {
               // Listing mode: O:Count receives 0 when nothing is returned, otherwise the count,
               // and the values are written as a string array through the "prefix" parameter.
               StringUtil su = _f1.Reg.getValues (key);
               if (su==null || su.Length<1) {
                  mother.setValue_fromLong (q, "O:Count", 0);
               }
               else {
                  mother.setValue_fromLong (q, "O:Count", su.Length);
                  mother.set_strArray (q, "prefix", su.asStringArray);
               }
            }
         }
         else if (JUDGE == 2) {
            // appkey branch: for opMode 2 an empty lookup result keeps the default; any other
            // opMode lists keys.
            if (opMode == 2) {
               query = _f1.Colors.plMngr.AppInf.get_appInfo (key);
               if (KjString.notNOZLS (query)) {
                  defStr = query;
               }

               mother.uLog (logTop + " " + key + " = " + defStr);
               mother.setValue_fromString (defStr, vo, varD);

            }
            else {
               StringUtil su =new StringUtil (null);
               // The literal key HostAppRelations.Keys, compared case-insensitively, lists the
               // HstRel keys instead of the AppInf keys for that key.
               if (key.Equals (@"HostAppRelations.Keys", 
                  StringComparison.OrdinalIgnoreCase
                  )
               ) {
                  _f1.Colors.plMngr.HstRel.getAllKeys (ref su);
               }
               else {
                  _f1.Colors.plMngr.AppInf.get_AppKeys (key, ref su);
               }

               if (su==null || su.Length<1) {
                  mother.setValue_fromLong (q, "O:Count", 0);
               }
               else {
                  mother.setValue_fromLong (q, "O:Count", su.Length);
                  mother.set_strArray (q, "prefix", su.asStringArray);
               }
            }
         }
         else if (JUDGE == 3) {
            // uaid branch: opMode 1 maps an appkey to its number, and a negative result keeps the
            // default; with def 0 and a lookup of -1 the variable gets 0. opMode 2 maps the key
            // the other way and keeps the default on an empty result.
            if (opMode == 1) {
               int uaid = _f1.Colors.plMngr.AppInf.get_Uaid_byAppkey (key);
               if (uaid>=0) {
                  ln_elapsed = uaid;
               }

               mother.uLog (logTop + " " + key + " = " + ln_elapsed);
               mother.setValue_fromLong(ln_elapsed, vo, varD);

            }
            else if (opMode == 2) {

               query = _f1.Colors.plMngr.AppInf.get_AppKey_byUaid (key);
               if (KjString.notNOZLS (query)) {
                  defStr = query;
               }

               mother.uLog (logTop + " " + key + " = " + defStr);
               mother.setValue_fromString (defStr, vo, varD);
            }
         }
         else if (JUDGE == 4) {
            // uaidptn branch supports only string reads, keeping the default when the pattern
            // lookup is empty.
            if (opMode == 2) {
               query = _f1.Colors.plMngr.AppInf.get_uaidPattern (key);
               if (KjString.notNOZLS (query)) {
                  defStr = query;
               }

               mother.uLog (logTop + " " + key + " = " + defStr);
               mother.setValue_fromString (defStr, vo, varD);
            }
         }
         else if (JUDGE == 5) {
            // appkey.ctrl branch: the key is an action, compared case-sensitively; "save" writes
            // the string returned by save_appInfo, "new" writes OK_PREFIX, and any other key
            // writes nothing.
            if (opMode == 2) {
               if (key.Equals("save")) {
                  defStr = _f1.Colors.plMngr.AppInf.save_appInfo();
                  mother.setValue_fromString (defStr, vo, varD);
               }
               else if (key.Equals("new")) {
                  _f1.Colors.plMngr.AppInf.new_appInfo();
                  mother.setValue_fromString (KjString.OK_PREFIX, vo, varD);
               }
            }
         }
         else if (JUDGE == 6) {
            // The loop runs once as a block with early exits: every path ends in break, and when
            // opMode is not 2 the body is skipped and nothing is written.
            while (opMode == 2) {
               string hostNm = KjString.NG_PREFIX;
               try {
                  hostNm = System.Net.Dns.GetHostName ();
               }
               catch (System.Exception e) {
                  hostNm +=e.ToString();
               }

               if (hostNm.StartsWith (KjString.NG_PREFIX, StringComparison.Ordinal)) {
                  mother.setValue_fromString (hostNm, vo, varD);
                  break;
               }
               
               if (key.Equals ("HostName", StringComparison.OrdinalIgnoreCase)) {
                  mother.setValue_fromString (hostNm, vo, varD);
                  break;
               }
                  
               // Ipv4 returns the address found by TcpUdpStat for this host, or an NG_PREFIX
               // message when it finds none.
               if (key.Equals ("Ipv4", StringComparison.OrdinalIgnoreCase)) {
                  IPAddress ipv4 = TcpUdpStat.get_ipv4Address (hostNm);
                  if (ipv4==null) {
                     mother.setValue_fromString (
                        KjString.NG_PREFIX + " No IPv4 address for " + hostNm,
                        vo, varD);
                     break;
                  }
                  string v4s = ipv4.ToString ();
                  mother.setValue_fromString (v4s, vo, varD);
                  break;
               }

               // Exceptions from GetHostEntry are swallowed, so every failure there ends in the
               // null check that writes an NG_PREFIX message.
               IPHostEntry localhost = null;
               try {
                  localhost = Dns.GetHostEntry (hostNm);
               }
               catch {
               }

               if (localhost==null) {
                  mother.setValue_fromString (KjString.NG_PREFIX 
                     + " GetHostEntry(" + hostNm + ") returned null",
                     vo, varD);
                  break;
               }

               // For keys like "Ip[n]", the text after "Ip[" (the closing bracket included) goes
               // to convToInteger32, and whatever index it leaves in ix is clamped to at least 0.
               if (key.StartsWith ("Ip[", StringComparison.OrdinalIgnoreCase)) {
                  query = key.Substring (3);
                  int ix = 0;
               
                  KjString.convToInteger32 (query, ref ix);
                  if (ix<0) {
                     ix = 0;
                  }
                  IPAddress ip = null;
                  try {
                     // An index past the end of AddressList becomes an NG_PREFIX message rather
                     // than an exception.
                     if (localhost.AddressList.Length <= ix) {
                        mother.setValue_fromString (KjString.NG_PREFIX 
                           + " localhost.AddressList.Length <= " + ix,
                           vo, varD);
                        break;
                     }
                     ip = localhost.AddressList [ix];
                  }
                  catch (System.Exception e) {
                     mother.setValue_fromString (KjString.NG_PREFIX +e.ToString (),
                        vo, varD);
                     break;
                  }

                  if (ip==null) {
                     mother.setValue_fromString (KjString.NG_PREFIX + 
                        " AddressList["+ix+"] is null",
                        vo, varD);
                     break;
                  }

                  string ips = ip.ToString ();
                  mother.setValue_fromString (ips, vo, varD);
                  break;
               }
   
               // Any other NetInfo key returns the default string.
               mother.setValue_fromString (defStr, vo, varD);
               break;

            }
         }

         // Reached after every branch except the early returns, including NetInfo keys that wrote
         // nothing.
         mother.uLog (logTop + KjString.str_End);

         return 0;
      }

      /// <summary>
      /// Writes a value: opMode 0 stores a bool, 1 a long as text, 2 a string (flags reroute it to
      /// HstRel, AppInf app info, uaid or uaid pattern tables), 3 appends, 100 removes the named
      /// keys and 101 removes keys starting with the name. The result variable receives OK_PREFIX
      /// or an NG_PREFIX message; any exception is logged and returns 2.
      /// </summary>
      private int comm_regSet (
         KjMacro mother, KjString comm, int opMode)
      {

         string logTop = "[comm_regSet][Id="+mother.ExecId+"]";
         string query = null;
         TripleStr q=null;
         object v_result=null;
         // Int32.MinValue marks the output type as unset until get_hkey_rslt fills it.
         KjMacro.varType vType = (KjMacro.varType)Int32.MinValue;

         try {

            mother.uLog (logTop + " Enter, opMode="+opMode);

            // get_hkey_rslt parses the command and resolves the result variable; any nonzero code
            // it returns ends the command unchanged.
            int rsltOp = get_hkey_rslt (mother, comm, logTop, out q, out v_result, out vType);
      
            if (rsltOp!=0) {
               return rsltOp;
            }

            bool bl_true=false;
            long ln_value=0;
            string str_value="";

            // The removal modes take only a key, so "value" is not read for them; opMode 2, 3 and
            // any other mode read it as a string.
            if (opMode!=100 && opMode!=101) {
               query = q.get2ndString_igC ("value");
               if (opMode == 0) {
                  mother.readAsBool(query, ref bl_true);
                  mother.uLog (logTop+" value is "+bl_true.ToString ());
               }
               else if (opMode == 1) {
                  mother.getLongValue(query, ref ln_value);
                  mother.uLog (logTop+" value is "+ln_value.ToString());
               }
               else {
                  mother.getStringValue (query, ref str_value);
                  mother.uLog (logTop+" value is "+str_value);
               }
            }

            query = null;
            string str_k = null;
            // The key text is resolved through getStringValue in the same way as the value.
            query = q.get2ndString_igC ("key");
            mother.getStringValue (query, ref str_k);

            // An empty key is reported only through the result variable; the return code is still
            // 0.
            if (KjString.isNOZLS (str_k)) {
               query = KjString.NG_PREFIX + " 'key' is NOZLS, comm="+comm.String; 
               eLog (logTop + query);
               mother.setValue_fromString (query, v_result, vType);
               return 0;
            }

            // good stays null on success; any text assigned to it marks failure and becomes the
            // reported message.
            string good = null;

            if (opMode == 0) {
               if (_f1.Reg.setBool (str_k, bl_true) < 0) {
                  good = " setBool() error, key="+str_k;
               }
            }
            else if (opMode == 1) {
               // Longs are stored as their decimal text through setString.
               if (_f1.Reg.setString (str_k, ln_value.ToString()) < 0) {
                  good = " setString() error, key="+str_k;
               }
            }
            else if (opMode == 2) {

               int JUDGE = 0;

               if (mother.isFlagged (q, "HostAppRelations.Keys")) {
                  JUDGE = 1;
               }
               else if (mother.isFlagged (q, "webAppkey")) {
                  JUDGE = 2;
               }
               else if (mother.isFlagged (q, "uaid")) {
                  JUDGE = 3;
               }
               else if (mother.isFlagged (q, "uaidptn")) {
                  JUDGE = 4;
               }

               if (JUDGE == 0) {
                  if (_f1.Reg.setString (str_k, str_value) < 0) {
                     good = " setString() error, key="+str_k;
                  }
               }
               else if (JUDGE == 1) {
                  // registRelation's outcome is not checked, so this path always reports
                  // OK_PREFIX.
                  _f1.Colors.plMngr.HstRel.registRelation (str_k, str_value, "");
               }
               else if (JUDGE == 2) {
                  query = _f1.Colors.plMngr.AppInf.set_appInfo (
                     str_k, 
                     str_value,
                     null,
                     true
                  );
                  if (KjString.isNG_prefixed (query)) {
                     good = query;
                  }
               }
               else if (JUDGE == 3) {
                  // The key must be a number here; uaid stays -1 if convertToInt32_strict leaves
                  // it unchanged, and that value is passed on as is.
                  int uaid = -1;
                  KjString.convertToInt32_strict (str_k, ref uaid);
                  query = _f1.Colors.plMngr.AppInf.set_uaidInfo (uaid, str_value);
                  if (KjString.isNG_prefixed (query)) {
                     good = query;
                  }
               }
               else if (JUDGE == 4) {
                  int uptn = -1;
                  KjString.convertToInt32_strict (str_k, ref uptn);
                  query = _f1.Colors.plMngr.AppInf.set_uaidPatternInfo (uptn, str_value);
                  if (KjString.isNG_prefixed (query)) {
                     good = query;
                  }
               }
            }
            else if (opMode == 3) {
               bool prepend = false;
               if (mother.isFlagged (q, "prepend")) {
                  prepend = true;
               }
               // A missing or non-positive limit becomes 10000, and the long is narrowed to int
               // for setAppend.
               long limit = -1;
               query = q.get2ndString_igC ("limit");
               mother.getLongValue (query, ref limit);
               if (limit<1) {
                  limit = 10000;
               }

               if (_f1.Reg.setAppend (str_k, str_value, prepend, (int)limit) < 0) {
                  good = " setAppend() error, key="+str_k;
               }
            }
            else if (opMode == 100) {
               // Removal results are not checked, so both removal modes report OK_PREFIX.
               _f1.Reg.unregAllKeys (str_k);
            }
            else if (opMode == 101) {
               _f1.Reg.unregAllKeys_startsWith (str_k);
            }

            // NG_PREFIX is added only when absent, so messages already returned with it by the
            // AppInf setters are not prefixed twice.
            if (good != null) {
               if (!KjString.isNG_prefixed (good)) {
                  good = KjString.NG_PREFIX+good;
               }

               mother.setValue_fromString (good, v_result, vType);
               mother.uLogError (logTop+good);
            }
            else {
               mother.setValue_fromString (KjString.OK_PREFIX, v_result, vType);
            }

            mother.uLog (logTop + KjString.str_End);

            return 0;
         }
         catch (System.Exception e) {
            eLog (logTop+e.ToString ());
            return 2;
         }
      }

      /// <summary>
      /// Builds multipart form data from the command's name/value elements. Names beginning with
      /// "O:" (ignoring case) name output variables: formData receives the body and any name
      /// starting with cType receives the content type. Every other element becomes a form field
      /// whose value is first passed through conv_typedString. Returns 2 when no elements can be
      /// parsed.
      /// </summary>
      private int comm_createFormData(KjMacro mother, KjString comm)
      {

         string logTop = "[comm_createFormData][Id="+mother.ExecId+"]";

         log (logTop+KjString.str_Enter);

         SSSutil shifter = comm.get_elementValue2 (false, false, false);
         if (shifter==null) {
            return 2;
         }

         TripleStr uploadForm = new TripleStr (0);
         object vtFormData = null;
         KjMacro.varType typeFormData = (KjMacro.varType)Int32.MinValue;

         object vtCType = null;
         KjMacro.varType typeCType = (KjMacro.varType)Int32.MinValue;

         // Elements are consumed from the top; the loop ends when getTop_nM returns null.
         while (shifter!=null) {
            string[] elem = shifter.getTop_nM (true);
            if (elem == null) {
               break;
            }

            if (elem[0].StartsWith("O:",true,null)) {
               elem[0] = elem[0].Substring (2);
               object vt = mother.get_varHashkey (elem[1], out KjMacro.varType typeOut);

               if (vt != null) {
                  if (elem[0].Equals("formData", StringComparison.OrdinalIgnoreCase)) {
                     vtFormData = vt;
                     typeFormData = typeOut;
                  }
                  else if (elem[0].StartsWith ("cType", StringComparison.OrdinalIgnoreCase)) {
                     vtCType = vt;
                     typeCType = typeOut;
                  }
               }
            }
            else {
               string q = mother.conv_typedString (elem[1]);
               uploadForm.add_nM (new string[] {elem[0], q});
            }
         }

         // The body and its content type come from one call, so both outputs describe the same
         // form.
         string out_fd = HttpAccess.get_multipartFormData (uploadForm, out string out_ctype);
         mother.setValue_fromString (out_ctype, vtCType, typeCType);
         mother.setValue_fromString (out_fd, vtFormData, typeFormData);

         log (logTop+KjString.str_End);

         return 0;
      }

      /// <summary>
      /// Fetches a URL and copies chosen parts of the reply into output variables. It reads the URL
      /// (decrypted when url.sE is set), optional base, proxy file, header and timing parameters,
      /// then sends up to 16 requests, following relocations unless O:NextLocation is requested.
      /// Afterwards it writes O:cType, O:ext, O:NextLocation, O:lasturl, O:text, O:bin, O:opt-d and
      /// O:result when they are named.
      /// </summary>
      private int comm_httpGet(KjMacro mother, KjString comm)
      {

         string logTop = "[comm_httpGet][Id="+mother.ExecId+"]";

         mother.uLog (logTop+KjString.str_Enter);

         if (read_IdTable(mother.ExecId) == null) {
            mother.uLogError(logTop+" Canceled. ExecId="+mother.ExecId);
            return 3;
         } 

         string query;
         TripleStr q = null;
         if (comm!=null && comm.useLatter(':')) {
            q = comm.get_elementValue_bsEsc (true);
         }

         if (q==null) {
            mother.uLogError(logTop+" ? "+comm.String);
            return 2;
         }

         string httpUrl = mother.getStrValue (q, "url");

         if (mother.isFlagged (q, "url.sE")) {
            httpUrl = EncDec.simpleDecrypt (httpUrl);
         }

         string base_url = null;

         if (KjString.isNOZLS (httpUrl)) {
            mother.uLogError (logTop+" ? url= , "+comm.String);
            return 2;
         }

         if (httpUrl.IndexOf("(base=")>0 && httpUrl[httpUrl.Length-1]==')') {
            KjString knum = new KjString (httpUrl);
      
            if (knum.Divide ("(base=", null)) {

               httpUrl = knum.DivFormer;

               knum.useLatter ();
               knum.trimTail (1, null, true);
               base_url = "http:" + knum.String ;
            }
         }

         // The base parameter is used only when the URL carried no embedded base; an empty value
         // means no base.
         if (base_url == null) {
            base_url = mother.getStrValue (q, "base");
            if (KjString.isNOZLS(base_url)) {
               base_url = null;
            }
         }

         // Shows "Connecting..." in the ID table entry that dlg_downloadNotice later overwrites
         // with progress.
         replace_IdTable(
            mother.ExecId, 
            _mac.MacroFilenameShort + ": " + httpUrl,
            "Connecting..."
         );

         mother.uLog (logTop+" httpUrl="+httpUrl+" base="+base_url);

         // The shared _pxy applies unless the proxy parameter names an existing file; a file that
         // loads with Enable false is still used and only logged, while a missing file keeps _pxy.
         ProxySet localProxy = _pxy;
         query = q.get2ndString_igC ("proxy");

         if (query!=null) {
            query = mother.conv_typedString (query);
            if (KjFile.Exists (query, true)) {
               localProxy = new ProxySet (query);
               if (!localProxy.Enable) {
                  mother.uLogError (logTop+ " BadFile, proxy="+query);
               }
            }
            else {
               mother.uLogError (logTop+ " NotFound, proxy="+query);
            }
         }

         bool discardContent = false;
         if (mother.isFlagged (q, "discard")) {
            discardContent = true;
         }

         bool silentMode = false;
         if (mother.isFlagged (q, "sl")) {
            silentMode = true;
         }

         bool preResolve = mother.readAsBool (q, "preResolve", false);
         if (mother.UserDebug) {
            mother.uLog(logTop + " preResolve=" + preResolve);
         }

         string userAgent = mother.getStrValue (q, "userAgent");
         if (userAgent == null) {
            userAgent = "";
         }

         string acclang = q.get2ndString_igC ("acceptLanguage");
         if (acclang!=null) {
            acclang = mother.conv_typedString (acclang);
         }
   
         string addHead = q.get2ndString_igC ("addHeader");
         if (addHead != null) {
            addHead = mother.conv_typedString (addHead);
         }

         // autoRefreshSec defaults to 3 without a bound; minimumWaitSec below 5 becomes 30, so the
         // default -1 gives 30000 ms; totalWaitSec defaults to 3600 and values below 30 become 30.
         long autoRefreshSec = 3;
         query = q.get2ndString_igC ("autoRefreshSec");
         mother.getLongValue (query, ref autoRefreshSec);

         long minimumWaitSec = -1;
         query = q.get2ndString_igC ("minimumWaitSec");
         mother.getLongValue (query, ref minimumWaitSec);
         if (minimumWaitSec<5) {
            minimumWaitSec = 30;
         }

         long totalWaitSec = 3600;
         query = q.get2ndString_igC ("totalWaitSec");
         mother.getLongValue (query, ref totalWaitSec);
         if (totalWaitSec<30) {
            totalWaitSec = 30;
         }

         object vtNextLocation = null;
         string nextLocation = null;
         KjMacro.varType tNextLocation = (KjMacro.varType)Int32.MinValue;
         // Naming O:NextLocation turns off automatic following: the loop stops at the first
         // non-empty relocation and hands that URL to the variable.
         if ((query = q.get2ndString_igC ("O:NextLocation"))!=null) {
            vtNextLocation = mother.get_varHashkey (query, out tNextLocation);
         }

         log (logTop+" GettingNow...");
         HttpAccess h = null;
         int j;
         // Each pass builds a fresh HttpAccess; after 16 relocations the last reply is used as is.
         for (j=0; j<16; j++) {

            if (KjString.isNOZLS (httpUrl)) {
               return 2;
            }

            h = new HttpAccess (userAgent, httpUrl, base_url, preResolve, _env.WorkDir);
            h.DiscardMode = discardContent;
            h.log = _log;

            // The "sl" flag suppresses the progress callback, so the ID table then shows only
            // Connecting... and Received.
            if (!silentMode) {
               h.mDLG_notice = new HttpAccess.DLG_notice (dlg_downloadNotice);
            }

            h.dlg_NoticeUserInfo = 
               new string[2] {_mac.MacroFilenameShort, httpUrl};

            h.addHeader (addHead);
            if (acclang !=null) {
               h.Header_AcceptLang = acclang;
            }
            h.minimumWaitMsec = 1000 * (int)minimumWaitSec;

            // The proxy decides the host, port and SSL use for each URL, so they are recomputed on
            // every pass.
            localProxy.getServer (httpUrl, out string hostName, out int port, out bool bSSL);

            if (!h.init_getHeader (hostName, port, localProxy.AbsoluteURI, true)) {
               return 2;
            }

            // _cookie is shared: stored cookies are sent before the request and received ones
            // merged back after it, so they carry across relocations and calls.
            h.setCookie (_cookie, httpUrl);
            // On failure only the result variable is written, with -1 because no HttpAccess is
            // passed; 0 is still returned and the ID table stays at Connecting....
            if (!h.getWebPage((int)totalWaitSec, mother.ExecId, bSSL)) {
               eLog (logTop+" ? getWebPage(), httpUrl="+httpUrl);
               if ((query = q.get2ndString_igC ("o:result")) != null) {
                  setResultCode (mother, query, null);
               }
               return 0;
            }
                  
            h.receivedCookies (ref _cookie);
            // A non-null result from isRelocated means another pass: a non-empty one replaces the
            // URL, while an empty one repeats the same URL; null ends the loop.
            if ((nextLocation = h.isRelocated ((int)autoRefreshSec)) != null) {
               if (nextLocation.Length>0) {
                  if (vtNextLocation != null) {
                     break;
                  }
                  httpUrl = nextLocation;
               }

               log (logTop + "[" + j + "] TryLoop. httpUrl=" + httpUrl);
               continue;
            }
            break;

         }
         
         // h is set here because the loop runs at least once and every failing pass returns.
         if ((query = q.get2ndString_igC ("O:cType")) != null) {
            object vt = mother.get_varHashkey (query, out KjMacro.varType typeOut);
            if (vt != null) {
               mother.setValue_fromString (h.get_replyContentType(""), vt, typeOut);
            }
         }
               
         if ((query = q.get2ndString_igC ("O:ext")) != null) {
            object vt = mother.get_varHashkey (query, out KjMacro.varType typeOut);
            if (vt != null) {
               // The extension derives from the reply content type, falling back to "bin" when
               // none is found.
               string ext = query = MailAnalyze.get_fileExtension (h.get_replyContentType(null));
               if (KjString.isNOZLS(ext)) {
                  ext ="bin";
               }
               mother.setValue_fromString (ext, vt, typeOut);
            }
         }

         // An empty string marks that no relocation was seen.
         if (vtNextLocation != null) {
            if (nextLocation==null) {
               nextLocation="";
            }
            mother.setValue_fromString (nextLocation, vtNextLocation, tNextLocation);
         }

         // O:lasturl receives the URL after any followed relocations.
         if ((query = q.get2ndString_igC ("O:lasturl")) != null) {
            object vt = mother.get_varHashkey (query, out KjMacro.varType typeOut);
            if (vt != null) {
               mother.setValue_fromString (httpUrl, vt, typeOut);
            }
         }
               
         if ((query = q.get2ndString_igC ("O:text")) != null) {
            object vt = mother.get_varHashkey (query, out KjMacro.varType typeOut);
            if (vt != null) {
               // The TYPE_BINARY bit of the variable's type chooses raw bytes over decoded text.
               if ((typeOut & KjMacro.TYPE_BINARY) == KjMacro.TYPE_BINARY) {
                  mother.setValue_fromBinary (typeOut, vt, h.ReceivedBinary);
               }
               else {
                  mother.setValue_fromString (h.PageTextBody, vt, typeOut);
               }
            }
         }
              
         if ((query = q.get2ndString_igC ("O:bin")) != null) {
            object vt = mother.get_varHashkey (query, out KjMacro.varType typeOut);
            if (vt != null) {
               if ((typeOut & KjMacro.TYPE_BINARY) == KjMacro.TYPE_BINARY) {
                  mother.setValue_fromBinary (typeOut, vt, h.ReceivedBinary);
               }
               else {
                  // A non-binary variable gets the path of a file in _downloadDir, named by
                  // getMidName with the extension taken from the content type.
                  string downloadExt = h.get_replyContentType(null);
                  downloadExt = MailAnalyze.get_fileExtension (downloadExt);
                  query = getMidName (httpUrl, downloadExt);
                  KjLog file_bin= new KjLog (_downloadDir, query, 0, downloadExt);
                  file_bin.setTrunc(true);
                  h.get_recvBinary (file_bin.FileName);
                  mother.setValue_fromString (file_bin.FileName, vt, typeOut);
               }
            }
         }
              
         // O:opt-d saves the body to a temporary file, decrypts it into a second temporary file
         // with an 8-byte key, reads the result as text and stores it under the O:opt-d parameter;
         // both temporary files are deleted unless _f1.DebugNow is set.
         if ((query = q.get2ndString_igC ("O:opt-d")) != null) {
            KjLog iLog= new KjLog (_f1.WorkDir, "optd", 0, "tmp");
            iLog.setTrunc(true);
            h.get_recvBinary (iLog.FileName);

            byte[] conv_md5 = EncDec.get_MD5hash (_ferrari, "UTF-8", ref query);
            byte[] conv_key = new byte[8];
            // The key is the first 8 bytes of the hash.
            Array.Copy (conv_md5, conv_key, 8);

            KjLog oLog = new KjLog (_f1.WorkDir, "optd", 0, "tmp");
            oLog.setTrunc(true);
            EncDec.DecryptFile (iLog.FileName, oLog.FileName, null, conv_key);

            if (!_f1.DebugNow) {
               KjFile.Delete(iLog.FileName);
            }

            query = KjLog.readFile2 (oLog.FileName, null, KjString.CrLf, false);

            if (!_f1.DebugNow) {
               KjFile.Delete (oLog.FileName);
            }

            mother.setValue_fromString (q, "O:opt-d", query);

         }
   
         // Writes the real result code from the final reply.
         if ((query = q.get2ndString_igC ("O:result")) != null) {
            setResultCode (mother, query, h);
         }

         // Received is set only on the normal path; earlier returns leave the entry as it was.
         replace_IdTable(
            mother.ExecId, 
            _mac.MacroFilenameShort + ": " + httpUrl,
            "Received"
         );
   
         return 0;
      }

      /// <summary>
      /// Writes acc's result code, or -1 when acc is null, as text if the variable's type has the
      /// TYPE_STRING bit and as a long otherwise. Returns false when the setter fails or anything
      /// throws.
      /// </summary>
      private bool setResultCode (KjMacro mother, string dest_str, HttpAccess acc)
      {
         try {
            int result = -1;
            if (acc!=null) {
               result = acc.ResultCode.Value;
            }
         
            object vt1 = mother.get_varHashkey (dest_str, out KjMacro.varType typeOut);
            if ((typeOut & KjMacro.TYPE_STRING) == KjMacro.TYPE_STRING) {
               if (!mother.setValue_fromString (result.ToString(), vt1, typeOut)) {
                  return false;
               }
            }
            else {
               if (!mother.setValue_fromLong (result, vt1, typeOut)) {
                  return false;
               }
            }
            return true;                  
         }
         catch {
         }

         return false;
      }

      /// <summary>
      /// Progress callback for comm_httpGet: it returns false once the id has no ID table entry,
      /// otherwise it updates that entry and Notice. Negative received and total sizes signal
      /// closing; a non-positive total shows bytes only; otherwise it shows a percentage, so 512 of
      /// 2048 bytes gives 25.
      /// </summary>
      private bool dlg_downloadNotice (int id, int recvSz, int totalSz, object userInfo)
      {

         string logTop = null ;

         if (_log != null) {
            logTop = "[dlg_downloadNotice]["+id+"]";
            log (logTop+" recvSz="+recvSz+" totalSz="+totalSz);
         }

         string[] old = read_IdTable(id);
         if (old == null) {
            return false;
         }

         string nameAndUrl = "";

         if (userInfo==null) {
            eLog (logTop+" userInfo null");
         }
         else {
            // userInfo that is not a string array yields two empty entries and a nameAndUrl of ":
            // ".
            string[] u = userInfo as string[];

            if (u==null) {
               u = new string[2];
            }

            nameAndUrl = u[0]+": "+u[1];
            if (_log!=null) {
               log (logTop+" nameAndUrl="+nameAndUrl);
            }
         }

         // The closing signal updates Notice only, leaving the ID table entry at its last progress
         // text.
         if (recvSz < 0 && totalSz <0) {
            string target = "Closed";
            if (Notice != null) {
               Notice.Value = target +" ("+nameAndUrl+")";
            }
            
            if (_log!=null) {
               log (logTop+" End, "+target);
            }
            return true;
         }

         string download;
         if (totalSz <= 0) {
            download = "Received "+recvSz+"[byte]";
         }
         else {
            // Received is capped at the total so the percentage never exceeds 100.
            if (recvSz > totalSz) {
               recvSz = totalSz;
            }
            // The product is taken in 64 bits because recvSz * 100 overflows int above about 21
            // MB; 30,000,000 bytes gives 3,000,000,000 before the division.
            long iSZ64 = recvSz;
            long iTSZ64 = totalSz;
            long pct64 = iSZ64 * 100 / iTSZ64;
            int pct = (int)pct64;
            download = "Received "+pct+"[%] "+recvSz+"[byte] (total="+totalSz+")";
         }

         // nameAndUrl matches the label comm_httpGet writes, since userInfo holds the macro name
         // and URL.
         replace_IdTable(id, nameAndUrl, download);

         if (Notice != null) {
            Notice.Value = download +" ("+nameAndUrl+")";
         }

         if (_log!=null) {
            log (logTop+" End, "+download);
         }

         return true;
      }
  }

}
