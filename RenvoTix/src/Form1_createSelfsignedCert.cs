using System;
using TorveNix;

namespace RenvoTix
{
internal class Form1_createSelfsignedCert {
  private Form1 _f1;
  private DbgLog _log;
  private void log(string str) {if (_log==null) return;
    _log.wLog("[Form1_createSelfsignedCert]"+str);}
  private void eLog(string str) {if (_log==null) return;
    _log.wLog("[!][Form1_createSelfsignedCert]"+str);}
  public Form1_createSelfsignedCert(Form1 f1) {
    _f1=f1;_log=f1.Log;}

  public void show_certCreateDialog() {
    try {
      KjFormClassNs.KjInputForm dlg = new KjFormClassNs.KjInputForm(_f1.Left+10, _f1.Top+10
        , "pfxファイル(秘密鍵ファイル)のパスとパスワードの設定"
        , "Confirm pfx file path and choose pfx password", _f1.Colors);
      StringUtil lst;
      lst=new StringUtil();
      lst.add(_f1.CtrlDir+"\\ElvaTo selfsigned.pfx");
      lst.add("");
      lst.add(_f1.WorkDir+"\\Selfsigned Certificate (テスト作成).pfx");
      lst.add(KjDir.myDocDir+"\\Selfsigned Certificate (テスト作成).pfx");
      dlg.set_selectList(1, ref lst, "Output: 出力するpfxファイル(プロキシで使用する場合は変更不要)", false);
      dlg.set_browseMode(1, 's', _f1.CtrlDir);
      dlg.set_fileFilter(1, "秘密鍵 (PKCS#12)", "pfx,p12");
      dlg.set_fileFilter(1, "All files", "*");
      dlg.set_toolTip_label(1, "Do NOT edit if proxy-use certificate");
      StringUtil lst2;
      lst2=new StringUtil();
      dlg.set_ImeMode(2, System.Windows.Forms.ImeMode.Disable);
      dlg.passwMode=2;
      dlg.set_selectList(2, ref lst2, "pfx file password: pfxパスワード", false);

      StringUtil lst3;
      lst3=new StringUtil();
      lst3.add("");
      lst3.add(ElvaTo_createCertif.X500_CN);
      lst3.add("SelfsignedCertificate");
      dlg.set_ImeMode(3, System.Windows.Forms.ImeMode.Disable);
      dlg.set_selectList(3, ref lst3, "X500 CN (プロキシで使用する場合は設定しない)", false);
      dlg.set_toolTip_label(3, "Set empty if proxy-use certificate");

      dlg.Obligatory=3;  // index==3は必須ではない
      KjFormClassNs.KjInputForm.InputEndEventHandler event2
        = new KjFormClassNs.KjInputForm.InputEndEventHandler(this.menu145_Ev);
      dlg.addEv_OnInputEnd(event2);
      dlg.HelpPage = _f1.HelpDir+"\\SelfCerfiticatePfx.html";
      dlg.ShowDialog(_f1);
    } catch {
    }
  }

  private void menu145_Ev(object s, KjFormClassNs.InputEndEventArgs ev) {
    if (!ev.result) return;

    KjString o_x509=new KjString(ev.Select3);
    o_x509.Trim(null, KjString.SpChars);
    KjString o_gtmSfsCert=new KjString(ev.Select1);
    o_gtmSfsCert.Trim(null, KjString.SpChars);
    if (o_gtmSfsCert.NOZLS) {
      System.Windows.Forms.MessageBox.Show(_f1, "filename?");
      return;
    }
    if (KjFile.isSameFilename(o_gtmSfsCert.String,
      _f1.CtrlDir+"\\ElvaTo selfsigned.pfx")) {
      if (!o_x509.isNull) {
        System.Windows.Forms.MessageBox.Show(_f1
          , "\""+o_gtmSfsCert.String+"\"にはX500 CNを指定できません", "Bad X500 CN");
        return;
      }
      o_x509.String=ElvaTo_createCertif.X500_CN;  // 書き換えてしまう
    }

    KjString o_passw=new KjString(ev.Select2);
    o_passw.Trim(null, new char[]{' ', '\t', '\u3000'});
    if (o_passw.Length<3) {
      System.Windows.Forms.MessageBox.Show(_f1, "Too short password \""+o_passw.String+"\"");
      return;
    }
    if (!EncDec.isASCII(o_passw.String)) {
      System.Windows.Forms.MessageBox.Show(_f1, "Bad password \""+o_passw.String+"\"");
      return;
    }
    if (o_x509.not_NOZLS) {
      while(o_x509.cIndexOf('=')>=0) o_x509.useLatter('=');
      while(o_x509.cIndexOf(',')>=0) o_x509.useFormer(',');
      o_x509.Trim(null, new char[]{' ', '\t', '\u3000'});
      if (o_x509.isNull) o_x509.String="SelfsignedCertificate";

      if (!EncDec.isASCII(o_x509.String)) {
        System.Windows.Forms.MessageBox.Show(_f1, "Bad X500 CN string \""+o_x509.String+"\"");
        return;
      }
    }

    Threader.X x=new Threader.X(menu145_th);
    Threader th=new Threader(x, new object[]{ o_gtmSfsCert.String, o_passw.String, o_x509.String });
    th.go();
  }

  private void menu145_th(object[] prm) {
    System.Threading.Thread.Sleep(100);
      // showAll()実行で前のダイアログが非表示のままになることがある
    _f1.execDlg_p1(new Form1.DLG_p1(dlg_menu145_setDN), prm);
    System.Threading.Thread.CurrentThread.Abort();
  }
  private void dlg_menu145_setDN(object o_prm) {
    try {
      object[] prm=o_prm as object[];
      string x500=prm[2] as string;
      KjFormClassNs.KjInputForm dlg = new KjFormClassNs.KjInputForm(_f1.Left+10, _f1.Top+10
        , "証明書 CN="+x500+" のSubjectのDNを設定します。"
        , "Set DN(Distinguished Name) of the certificate subject. CN="+x500, _f1.Colors);
      StringUtil lst2; lst2=new StringUtil();
      lst2.add("JP");
        lst2.add("");
        lst2.add("US");
        lst2.add("UK");
        dlg.set_selectList(1, ref lst2, "CountryName(C=): 国", false);
        dlg.set_ImeMode(1, System.Windows.Forms.ImeMode.Disable);

      StringUtil lst; lst=new StringUtil();
        lst.add("PROSEPINE");
          // ElvaTo_createCertif.X500_O とそろえるな！ElvaTo4Officeと違えよ
        lst.add("");

        try{ lst.add(System.Environment.UserDomainName);}catch{ }
        try{ lst.add(System.Environment.UserName+" Inc.");}catch{ }
        // pse5プロバイダに登録しない証明書ではTrustedPublisher登録時、他組織と混ぜてはいけないと思い込む
        dlg.set_selectList(2, ref lst, "Organization(O=): 会社、組織、機関", false);
        dlg.set_ImeMode(2, System.Windows.Forms.ImeMode.Disable);
      StringUtil lst3; lst3=new StringUtil();
        lst3.add("Selfcertificate");
          // ElvaTo_createCertif.X500_OU とそろえるなよ！ElvaTo4Office(似非)と色分けを壊すなよ
        lst3.add("");
        try{lst3.add(System.Environment.UserDomainName);}catch{ }
        try{lst3.add(System.Environment.UserName);}catch{ }
          // pse5プロバイダに登録しない証明書ではTrustedPublisher登録時、他組織と混ぜてはいけないと思い込む
        dlg.set_selectList(3, ref lst3, "Organizational unit(OU=): 部署", false);
        dlg.set_ImeMode(3, System.Windows.Forms.ImeMode.Disable);

      KjFormClassNs.KjInputForm.InputEndEventHandler event2
        = new KjFormClassNs.KjInputForm.InputEndEventHandler(this.menu145_setDN_Ev);
      dlg.addEv_OnInputEnd(event2);
      dlg.HelpPage = _f1.HelpDir+"\\SelfCerfiticatePfx.html";
      dlg.UserObj=prm;
      dlg.ShowDialog(_f1);
    } catch {
    }
  }

  private void menu145_setDN_Ev(object s, KjFormClassNs.InputEndEventArgs ev) {
    try{
      if (!ev.result) return;
      KjString o_C  =new KjString(ev.Select1);
      while(o_C.cIndexOf('=')>=0) o_C.useLatter('=');
      while(o_C.cIndexOf(',')>=0) o_C.useFormer(',');
      o_C.Trim(null, KjString.SpChars);
      if ((o_C.not_NOZLS)&&(!EncDec.isASCII(o_C.String))) {
        System.Windows.Forms.MessageBox.Show(_f1, "Bad string, C="+o_C.String); return;}
      KjString o_O  =new KjString(ev.Select2);
      while(o_O.cIndexOf('=')>=0) o_O.useLatter('=');
      while(o_O.cIndexOf(',')>=0) o_O.useFormer(',');
      o_O.Trim(null, KjString.SpChars);
      if ((o_O.not_NOZLS)&&(!EncDec.isASCII(o_O.String))) {
        System.Windows.Forms.MessageBox.Show(_f1, "Bad string, O="+o_O.String); return;}
      KjString o_OU =new KjString(ev.Select3);
      while(o_OU.cIndexOf('=')>=0) o_OU.useLatter('=');
      while(o_OU.cIndexOf(',')>=0) o_OU.useFormer(',');
      o_OU.Trim(null, KjString.SpChars);
      if ((o_OU.not_NOZLS)&&(!EncDec.isASCII(o_OU.String))) {
        System.Windows.Forms.MessageBox.Show(_f1, "Bad string, OU="+o_OU.String); return;}

      object[] prm=ev.UserObj as object[];
      System.Text.StringBuilder sb = new System.Text.StringBuilder(256);
      sb.Append("CN=");
      sb.Append(prm[2] as string);
      if (o_OU.not_NOZLS) {sb.Append(", OU="); sb.Append(o_OU.String);}
      if (o_O .not_NOZLS) {sb.Append(", O="); sb.Append(o_O .String);}
      if (o_C .not_NOZLS) {sb.Append(", C="); sb.Append(o_C .String);}

      prm[2]=sb.ToString();
      Threader th = new Threader( new Threader.X(menu145_setDnEnd_th), prm);
      th.go();
    } catch {
    }
  }

  private void menu145_setDnEnd_th(object[] prm) {
    System.Threading.Thread.Sleep(100);
      // showAll()実行で前のダイアログが非表示のままになることがあるので
    _f1.execDlg_p1(new Form1.DLG_p1(dlg_menu145_setAllCertPfx), prm);
    System.Threading.Thread.CurrentThread.Abort();
  }
  private void dlg_menu145_setAllCertPfx(object prm) {
    try {
      KjFormClassNs.KjInputForm dlg = new KjFormClassNs.KjInputForm(_f1.Left+10, _f1.Top+10
  , "「LocalMachine-\"My\"証明書ストア」全体のpfxファイル \"AllCertifications_CertStote_My.pfx\" も同時に作成されます。\r\nこのpfxファイルのパスワードを指定してください。"
        , "Choose the password for the pfx file which contains whole certificates of LocalMachine-\"My\" CertStore", _f1.Colors);
      StringUtil lst; lst=new StringUtil();
      dlg.set_selectList(1, ref lst, "Password: pfxファイルのパスワード", false);
      dlg.passwMode=1;
      dlg.set_ImeMode(1, System.Windows.Forms.ImeMode.Disable);
      dlg.Obligatory=1;
      KjFormClassNs.KjInputForm.InputEndEventHandler event2
        = new KjFormClassNs.KjInputForm.InputEndEventHandler(this.menu145_setAllCertPfx_Ev);
      dlg.addEv_OnInputEnd(event2);
      dlg.HelpPage = _f1.HelpDir+"\\SelfCerfiticatePfx.html";
      dlg.UserObj=prm;
      dlg.ShowDialog(_f1);
    } catch {
    }
  }

  private void menu145_setAllCertPfx_Ev(object s, KjFormClassNs.InputEndEventArgs ev) {
    try {
      if (!ev.result) return;

      KjString o_passw =new KjString(ev.Select1); o_passw.Trim(null, KjString.SpChars);
      if (o_passw.Length<3) {
        System.Windows.Forms.MessageBox.Show(_f1, "Bad password \""+o_passw.String+"\"");
        return;
      }
      if (!EncDec.isASCII(o_passw.String)) {
        System.Windows.Forms.MessageBox.Show(_f1, "Bad password \""+o_passw.String+"\"");
        return;
      }
      object[] prm = ev.UserObj as object[];
      string filename=prm[0] as string;
      string certName=prm[1] as string;
      string x500=prm[2] as string;
      if (KjFile.isSameFilename(filename,
        _f1.CtrlDir+"\\ElvaTo selfsigned.pfx")) {
        menu145_next(certName, filename, null, x500, null, o_passw.String); return;
      }
      Threader.X x=new Threader.X(menu145_setAllCertPfxEnd_th);
      Threader th=new Threader(x, new object[]{ filename, certName, x500, o_passw.String });
      th.go();
    } catch(Exception ex) {
      System.Windows.Forms.MessageBox.Show(_f1, ex.Message);
    }
  }

  private void menu145_setAllCertPfxEnd_th(object[] prm) {
    System.Threading.Thread.Sleep(100);
      // showAll()実行で前のダイアログが非表示のままになることがあるので
    _f1.execDlg_p1(new Form1.DLG_p1(dlg_menu145_2), prm);
    System.Threading.Thread.CurrentThread.Abort();
  }
  private void dlg_menu145_2(object prm) {
    try {
      object[] prms=prm as object[];
      KjString o_CN=new KjString(prms[2] as string);
      o_CN.substring(3, true);
      o_CN.useFormer(',');
      KjFormClassNs.KjInputForm dlg = new KjFormClassNs.KjInputForm(_f1.Left+10, _f1.Top+10
        , "デフォルト以外のpfxファイル名が指定されています。\r\n任意のキーコンテナ名、メールアドレスを指定してください。"
        , "Choose Key Container Name"
        , _f1.Colors);
      StringUtil lst; lst=new StringUtil();
      lst.add(o_CN.String);
      lst.add("");
      lst.add("Test KeyContainer");
      dlg.set_selectList(1, ref lst, "Key Container: キーコンテナ名", false);
      dlg.set_ImeMode(1, System.Windows.Forms.ImeMode.Disable);
      StringUtil lst2; lst2=new StringUtil();
      string[] macs=KjTcpIp.MailAnalyze.isMailAddress(o_CN.String);
      if (macs!=null) lst2.add(macs[0]+"@"+macs[1]);
      lst2.add("");
      if (o_CN.indexOf("@")<0) lst2.add(o_CN.String+"@example.com");
      lst2.add("mailAddress@example.com");
      dlg.set_selectList(2, ref lst2, "Mail Address: 関連するメールアドレス", false);
      dlg.set_ImeMode(2, System.Windows.Forms.ImeMode.Disable);
      dlg.set_toolTip_label(2, "S/MIME: メールアドレスのデジタルIDで使用する場合に指定");

      dlg.Obligatory=1;
      KjFormClassNs.KjInputForm.InputEndEventHandler event2
        = new KjFormClassNs.KjInputForm.InputEndEventHandler(this.menu145_Ev3);
      dlg.addEv_OnInputEnd(event2);
      dlg.HelpPage = _f1.HelpDir+"\\SelfCerfiticatePfx.html";
      dlg.UserObj=prm;
      dlg.ShowDialog(_f1);
    } catch {
    }
  }

  private void menu145_Ev3(object s, KjFormClassNs.InputEndEventArgs ev) {
    try{
 if (!ev.result) return;
      if (!EncDec.isASCII(ev.Select1)) {
        System.Windows.Forms.MessageBox.Show(_f1, "Bad Container Name \""+ev.Select1+"\"");
        return;
      }
      object[] prm = ev.UserObj as object[];
      menu145_next(prm[1] as string, prm[0] as string, ev.Select1, prm[2] as string,ev.Select2, prm[3] as string);
    } catch(Exception ex) {
      System.Windows.Forms.MessageBox.Show(_f1, ex.Message);
    }
  }

  private void menu145_next(string passw, string filename, string containerName, string x500_cn, string mailAddr, string passw2) {
    string re_string;
    ElvaTo_createCertif cc = new ElvaTo_createCertif(_f1
      , containerName, x500_cn, mailAddr);
    System.Text.StringBuilder msgLog;
    re_string=cc.createPfxFile(passw, filename, out msgLog, passw2);
    if (re_string.StartsWith("NG:")) {
      KjFormClassNs.KjMessageBox dlg2 = new KjFormClassNs.KjMessageBox(_f1.Left+10,_f1.Top+10, _f1.Colors, "ok", re_string, re_string,
        "Operation log", msgLog.ToString(), null);
      dlg2.ShowDialog(_f1);
      return;
    }
    string msg2="秘密鍵ファイル: "+filename;
    if (KjFile.isSameFilename(filename,_f1.CtrlDir+"\\ElvaTo selfsigned.pfx")){
      re_string=KjCrypt.RijndaelUtil.simpleEncrypt("KEY_PLACEHOLDER",passw,"US-ASCII");
      if (re_string==null) {
        System.Windows.Forms.MessageBox.Show(_f1, "ElvaTo.cfgに設定できません", "Rijndael error");
        return;
      }
      _f1.ConfigEditor.replaceOneLine("ElvaTo.pfx.passw",re_string,true);
      msg2+="\r\nプライベートプロキシで使用するpfxファイルです。設定を反映させるには、「プロセルピナ」のWindowsサービス部を再起動してください。";
    }

    KjFormClassNs.KjMessageBox dlg3 = new KjFormClassNs.KjMessageBox(_f1.Left+10,_f1.Top+10, _f1.Colors, "ok", "Created. \""+filename+"\"", msg2,
      "Operation log", msgLog.ToString(), null);
    dlg3.ShowDialog(_f1);
  }

  public void show_dumpPfxDialog(){
    try {
      KjFormClassNs.KjInputForm dlg = new KjFormClassNs.KjInputForm(_f1.Left+10, _f1.Top+10
        , "表示するpfxファイルと、パスワードを指定してください。", "Choose pfx file and set the password", _f1.Colors);
      StringUtil lst; lst=new StringUtil();
      lst.add("");

      string csp=_f1.CtrlDir+"\\ElvaTo selfsigned.pfx";
      if (KjFile.Exists(csp, true)) lst.add(csp);
      else csp=null;
      dlg.set_selectList(1, ref lst, "pfx file: 表示するpfxファイル", false);
      if (csp!=null) dlg.set_browseMode(1, 'f', _f1.CtrlDir);
      else dlg.set_browseMode(1, 'f', KjDir.myDocDir);
      dlg.set_fileFilter(1, "秘密鍵 (PKCS#12)", "pfx,p12");
      dlg.set_fileFilter(1, "All files", "*");

      StringUtil lst2; lst2=new StringUtil();
      dlg.set_ImeMode(2, System.Windows.Forms.ImeMode.Disable);
      dlg.passwMode=2;
      dlg.set_selectList(2, ref lst2, "Password: pfxパスワード", false);

      dlg.Obligatory=3;  // index==3は必須ではない
      KjFormClassNs.KjInputForm.InputEndEventHandler event2
        = new KjFormClassNs.KjInputForm.InputEndEventHandler(this.menu_dumpPfx_Ev);
      dlg.addEv_OnInputEnd(event2);
      dlg.HelpPage = _f1.HelpDir+"\\cert_dumpPfx.html";
      dlg.ShowDialog(_f1);
    } catch {
    }
  }

  private void menu_dumpPfx_Ev(object s, KjFormClassNs.InputEndEventArgs ev) {
    try{
      if (!ev.result) return;
      if (!KjFile.Exists(ev.Select1, false))
        { System.Windows.Forms.MessageBox.Show(_f1, "file? \""+ev.Select1+"\"", "NoFile"); return;}

      Threader.X x=new Threader.X(menu_dumpPfx_th);
      Threader th=new Threader(x, new object[]{ ev});
      th.go();
    } catch {
    }
  }

  private void menu_dumpPfx_th(object[] prms) {
    try{
      string re_string;
      KjFormClassNs.InputEndEventArgs ev = prms[0] as KjFormClassNs.InputEndEventArgs;
      ElvaTo_createCertif cc = new ElvaTo_createCertif(_f1, null, null, null);
      TripleStr re_triple=cc.dumpPfxfile(ev.Select1, ev.Select2, out re_string);
      if (re_triple==null) {
        _f1.execDlg_p1(new Form1.DLG_p1(dlg_showMessage), re_string);
        return;
      }
      System.Text.StringBuilder sb = new System.Text.StringBuilder(256);
      sb.Append("pfx file: \""); sb.Append(ev.Select1); sb.Append("\"");
      sb.Append("\r\n");
      sb.Append("\r\n");

      int count=1;
      object[] pair;
      for(;;){
        pair=null;
        if (re_triple.getTop_nM(ref pair, true)==re_triple.NullIndex) break;
        sb.Append("["+count+"] "); count++;
        sb.Append("証明書名: ");
        sb.Append(pair[0] as string);
        sb.Append("\r\n");
        sb.Append(pair[1] as string);
        sb.Append("\r\n\r\n");
      }
      count--;

      _f1.execDlg_p2(new Form1.DLG_p2(dlg_menu_dumpPfx), new object[]{ sb.ToString(), count});
    } catch {
    }
    System.Threading.Thread.CurrentThread.Abort();
  }

  private void dlg_showMessage(object message){
    System.Windows.Forms.MessageBox.Show(_f1, message as string);
  }

  private void dlg_menu_dumpPfx(object message, object count){
    try {
      int num=(int)count;
      // edit readonly
      Form3 frm3 = new Form3(_f1.Left+10, _f1.Top+10, _f1, true, false);
      frm3.set_displayText(message as string
        , num+"件の証明書が含まれています", false);
      frm3.set_textEditFile(true, null, null);
      frm3.setDispMode_browserButton(false, false);
      frm3.Show();
    } catch {
    }
  }
  public void show_dumpCertDialog(){
    try {
      string dir = _f1.Reg.getString("x509cert.dir",KjDir.myDocDir);
      if (!KjDir.Exists(dir,false)) {
        dir=KjDir.myDocDir;
        _f1.Reg.setString("x509cert.dir", dir);
      }
      KjFormClassNs.KjInputForm dlg = new KjFormClassNs.KjInputForm(_f1.Left+10, _f1.Top+10
        , "表示する cerファイル(X.509証明書ファイル) を指定してください。", "Choose cer file (X.509 certificate file)", _f1.Colors);
      StringUtil lst; lst=new StringUtil();
      lst.add("");
      dlg.set_selectList(1, ref lst, "cer file: 表示するcerファイル", false);
      dlg.set_browseMode(1, 'f', dir);
      dlg.set_fileFilter(1, "X.509証明書 (.cer file)", "cer,crt,der");
      dlg.set_fileFilter(1, "All files", "*");
      dlg.Obligatory=1;
      KjFormClassNs.KjInputForm.InputEndEventHandler event2
        = new KjFormClassNs.KjInputForm.InputEndEventHandler(this.menu_dumpCer_Ev);
      dlg.addEv_OnInputEnd(event2);
      dlg.HelpPage = _f1.HelpDir+"\\mail_smime_cer.html";
      dlg.ShowDialog(_f1);
    } catch {
    }
  }

  private void menu_dumpCer_Ev(object s, KjFormClassNs.InputEndEventArgs ev) {
    try{
      if (!ev.result) return;
      if (!KjFile.Exists(ev.Select1, false))
        { System.Windows.Forms.MessageBox.Show(_f1, "file? \""+ev.Select1+"\"", "NoFile"); return;}

      Threader.X x=new Threader.X(menu_dumpCer_th);
      Threader th=new Threader(x, new object[]{ ev });
      th.go();
    } catch {
    }
  }

  private void menu_dumpCer_th(object[] prm) {
    System.Threading.Thread.Sleep(100);
    _f1.execDlg_p1(new Form1.DLG_p1(dlg_menu_dumpCer), prm[0]);
    System.Threading.Thread.CurrentThread.Abort();
  }
  private void dlg_menu_dumpCer(object o_ev){
    try {
      KjFormClassNs.InputEndEventArgs ev = o_ev as KjFormClassNs.InputEndEventArgs;
      System.Security.Cryptography.X509Certificates.X509Certificate2 x509;
      x509 = new System.Security.Cryptography.X509Certificates.X509Certificate2(ev.Select1);
      // edit readonly
      Form3 frm3 = new Form3(_f1.Left-10, _f1.Top-10, _f1, true, false);
      frm3.set_displayText(x509.ToString(true), ev.Select1, false);
      frm3.set_textEditFile(true, null, null);
      frm3.Show();

      string[] dirfile =KjFile.get_fInfStrings(ev.Select1);
      _f1.Reg.setString("x509cert.dir", dirfile[0]);
    } catch(Exception ex) {
      System.Windows.Forms.MessageBox.Show(_f1, ex.Message);
    }
  }
}}
