/*
 * Uploads a local file to an FTP server on a background thread. upload copies the file into the
 * form's work directory, starts a Threader on upload_th with the copy and the remote name, and
 * returns at once. The worker connects, switches to binary mode and stores the file. On any
 * failing step it disconnects and shows a popup. On success it deletes the copy and ends its own
 * thread.
 */
using System;

using System.Windows.Forms;
using System.Threading; using Threader = TorveNix.Threader;
using TorveNix;
using KjTcpIp;
using KjFormClassNs;

namespace RenvoTix {
  public class FtpUpload {
    Form1 _form1;
    DbgLog _log;
    /// <summary>
    /// Set anew by each upload_th call, before connecting.
    /// </summary>
    Ftp   _f;
    string _rHost, _user, _passw;
    string _encType;
    bool _pasv;
 
    public FtpUpload(Form1 f1, string rHost, string user, string passw, bool pasv, string encType) {
      this._form1  = f1;
      this._log    = f1.Log;
      this._rHost  = rHost;
      // The user and password are kept only after Rossa.decode; the decoded user name also appears
      // in the connect-failure popup.
      this._user   = Rossa.decode(user);
      this._passw  = Rossa.decode(passw);
      this._pasv   = pasv;
      this._encType = encType;
    }
    /// <summary>
    /// Any exception from the log writer is swallowed, so logging cannot break an upload.
    /// </summary>
    private void log(string str) {
      if (_log == null) {return;}
      try{
        _log.wLog("[FtpUpload]"+str);
      } catch{}
    }
    private void eLog(string str) {
      if (_log == null) {return;}
      try {
        _log.wLog("[!][FtpUpload]"+str);
      } catch {}
    }

    /// <summary>
    /// prm[0] is the work-directory copy and prm[1] the remote path, in the order upload packs
    /// them.
    /// </summary>
    void upload_th(object[] prm) {
      string err;
      string file_l = prm[0] as string;
      string file_r = prm[1] as string;
      string fnc = "[upload_th]["+file_l+"]";
      log(fnc + " ===> \"" + file_r + "\"");

      _f = new Ftp(0, _rHost, _user, _passw, _encType);
      _f.log = _log;
      _f.SizeByList = true;
      int fr = _f.Connect();
      // A negative Connect result means failure.
      if (fr < 0) {
        err = "NG: Connect() returned "+fr;
        eLog(fnc + err);
        _f.Disconnect();
        PopupMessage.execBy_DLG(_form1, "!FTPサーバに接続できません。Host="+_rHost+" User="+_user
          , 30, PopupMessage.DispMode.BOTH,
          _form1.Colors);
        return;
      }
      err = _f.setBinMode();
      // The Ftp calls report failure as a string starting with "NG:".
      if (err.StartsWith("NG:")) {
        eLog(fnc + err);
        _f.Disconnect();
        PopupMessage.execBy_DLG(_form1, "!FTPサーバ「"+_rHost+"」に接続できましたが、コマンド送信ができません\r\n"+err
          , 30, PopupMessage.DispMode.BOTH,
          _form1.Colors);
        return;
      }
      err = _f.storeFile(_pasv, file_l, file_r, 40, false);
      if (err.StartsWith("NG:")) {
        err = "NG: storeFile() returned "+err;
        eLog(fnc + err);
        _f.Disconnect();
        PopupMessage.execBy_DLG(_form1, "!FTPサーバ「"+_rHost+"」に接続できましたが、\""
          +file_r+"\" にアップロードできません", 30, PopupMessage.DispMode.BOTH,
          _form1.Colors);
        return;
      }
      _f.Disconnect();
      if (_form1.NewMailPopup) {
        PopupMessage.execBy_DLG(_form1, "FTP completed.\r\n Server=\""+_rHost+"\"\r\n File=\""+file_r+"\"", 4, PopupMessage.DispMode.BOTH,
          _form1.Colors);
      }
      // Deletes only the work-directory copy, never the caller's fnameL; the copy stays in place
      // when any earlier step fails.
      KjFile.Delete(file_l);
      log(fnc + KjString.str_End);
      System.Threading.Thread.CurrentThread.Abort();
    }

    /// <summary>
    /// "OK:" only means the worker thread was started; the upload's own outcome is reported through
    /// popups and the log.
    /// </summary>
    public string upload(string fnameL, string fnameR) {
      string fnc = "[upload]["+fnameL+"]";
      log(fnc + KjString.str_Enter);

      string fnameCopy = KjFile.copyFileAtoB_Ar(fnameL, _form1.WorkDir, null, "_", 2);
      // A failed copy returns its NG: text and starts no thread.
      if (fnameCopy.StartsWith("NG:")) {return fnameCopy;}
      Threader t = new Threader(upload_th, new object[]{fnameCopy,fnameR});
      t.go();

      return "OK:";
    }
  }
}
