/*
 * Moves, or in CopyOnly mode copies, one file to a folder and name the user picks, and can also
 * copy it to up to three more folders. The work runs as a chain of steps. do_dialog checks the
 * file and shows a first KjInputForm for the target folder, the new name and overwrite. Its end
 * handler runs a background Threader that settles the name, then uses BeginInvoke to show a second
 * form on the UI thread for the extra copy folders. That form's handler checks an optional veto
 * delegate, then runs a second background step that rechecks names, copies and moves the file, and
 * raises OnMoveFileHelperEndHandler. The steps share the _fInf, _msg* and _newFnameMid fields, and
 * a cancel at either form also raises the end event, with a null Result.
 */
using System;
using System.Windows.Forms;
using System.IO;
using TorveNix;
using KjFormClassNs;

namespace KjFormClassNs
{
  internal class MoveFileHelper
  {
    /// <summary>
    /// Hook called with the source path just before the move; returning false stops it and raises
    /// the end event with a null Result.
    /// </summary>
    public delegate bool DLG_prevMove(object orig_fname);
    /// <summary>
    /// Chooses between move and copy, and the wording of the prompts; the helper itself closes no
    /// form or tab.
    /// </summary>
    public enum moveMode
    {
      MoveOnly   = 0, // ファイルを移動するだけ
      CloseForm  = 1, // ファイルを移動してフォームを閉じる
      CloseTab   = 2, // ファイルを移動してタブを閉じる
      CopyOnly  = 10, // ファイルをコピーするだけ
    }

    //**********************************
    //  イベント
    //**********************************
    public event MoveFileHelperEndEventHandler OnMoveFileHelperEndHandler;
    public delegate void MoveFileHelperEndEventHandler(object sender,
                                                       MoveFileHelperEventArgs e);
    public void addEv(MoveFileHelperEndEventHandler hdr)
    { OnMoveFileHelperEndHandler += hdr; }
    public void remEv(MoveFileHelperEndEventHandler hdr)
    { OnMoveFileHelperEndHandler -= hdr; }
    /// <summary>
    /// Exceptions thrown by subscribers are swallowed, so a failing handler cannot break the
    /// background steps that raise this event.
    /// </summary>
    protected void OnMoveFileHelperEnd(MoveFileHelperEventArgs e)
    {
      try
      {
        if (OnMoveFileHelperEndHandler != null)
        {
          OnMoveFileHelperEndHandler(this, e);
        }
      }
      catch { }
    }

    //*********************************
    //  コンストラクタ
    //*********************************
    public MoveFileHelper(System.Windows.Forms.Form form,
                           ColorPack env, DbgLog log, string fname,
                           string url, string urlRef, moveMode mode)
    {
      _form  = form;
      _env   = env;
      _log   = log;
      _fname = fname;
      _url   = url;
      _urlRef= urlRef;
      _mode  = mode;
    }

    private delegate void DLG_p1(object p1);
    private DLG_prevMove mDlg_prevMove;
    /// <summary>
    /// Posts mDLG to the form's UI thread without waiting for it, so the background threads can
    /// open forms. Returns "NG: " plus the exception text if posting fails, otherwise "OK:".
    /// </summary>
    private string execDlg_p1(DLG_p1 mDLG, object p1)
    {
      try
      {
        this._form.BeginInvoke(mDLG, new object[] { p1 });
      }
      catch (Exception ex)
      {
        return "NG: " + ex.ToString();
      }
      return "OK:";
    }
    /// <summary>
    /// First step of the chain, run on the UI thread. It returns after the first form's ShowDialog
    /// returns, or sooner with an NG string if the source file is missing; the rest of the work
    /// carries on through the form's end handler.
    /// </summary>
    public string do_dialog()
    {
      try
      {
        // Elsewhere _fInf[1] and _fInf[2] are joined as name "." extension, so the new path always
        // keeps the original extension.
        _fInf = KjFile.get_fInfStrings(_fname);
        if (false == KjFile.Exists(_fname, false))
        {
          string msg="!ファイル \""+_fname+"\" にアクセスできません";
          _env.playWaveWarning();
          KjMessageBox dialog = new KjMessageBox(_form.Left + 10,
                                                 _form.Top + 10,
                                                 _env, "ok",
                                                 "Error: File NotFound", msg);
          dialog.ShowDialog(_form);
          return "NG:" + msg;
        }

        // For the name "photo" and extension "jpg", this gives "jpgファイル「photo.jpg」を".
        string infoAboutFile = _fInf[2] + "ファイル" + "「" + _fInf[1]
                               + "."+_fInf[2] + "」を";
        // 表示文字列場合分け作成
        if (_mode == moveMode.MoveOnly)
        {
          _msg_action="移動";
          _msg = infoAboutFile + _msg_action+"します。";
          _msg_actEng = "Move";
          _msg2 = _msg_actEng;
        }
        else if (_mode == moveMode.CloseForm)
        {
          _msg_action="移動";
          _msg= infoAboutFile+_msg_action+"して、このフォームを終了します。";
          _msg_actEng = "Move";
          _msg2 = _msg_actEng + " And Close Form";
        }
        else if (_mode == moveMode.CloseTab)
        {
          _msg_action="移動";
          _msg= infoAboutFile + _msg_action + "して、このタブを閉じます。";
          _msg_actEng = "Move";
          _msg2 = _msg_actEng + " And Close Tab";
        }
        else if (_mode == moveMode.CopyOnly)
        {
          _msg_action="コピー";
          _msg = infoAboutFile +_msg_action+"します。";
          _msg_actEng = "Copy";
          _msg2 = _msg_actEng;
        }

        //  -----------------------
        //  初期の情報表示
        //  -----------------------
        KjInputForm inputForm=new KjInputForm(
                                      _form.Left + 10,
                                      _form.Top  + 10,
                                      _msg,
                                      _msg2 + ": "
                                      +_fname ,
                                      _env);
        inputForm.Log = _log;
        KjInputForm.InputEndEventHandler ev
               = new KjInputForm.InputEndEventHandler(moveAndClose_Ev);
        inputForm.addEv_OnInputEnd(ev);

        //  -----------------------
        //  移動する先の入力
        //  -----------------------
        TorveNix.StringUtil sd=new TorveNix.StringUtil(null,0);
        // Folders used in past moves, which moveFile records under this key, come first, then a
        // blank entry and the standard folders.
        TorveNix.StringUtil sd_recent
                = _env.Reg.getValues("ImageView.moveAndClose.Dir.Move");
        if(sd_recent!=null)
        {
          sd.moveFrom(sd_recent);
        }
        sd.add("");
        sd.add(TorveNix.KjDir.myPictures);
        sd.add(TorveNix.KjDir.myDocDir);
        sd.add(TorveNix.KjDir.DesktopDirectory);
        inputForm.P_TrimChars[1]=" \t<>";
        inputForm.P_CheckMode[1]=KjInputForm.CheckFlags.Check_rules_str
                                 | KjInputForm.CheckFlags.AllowBlank;
        inputForm.set_browseMode(1, 'd',null);
        inputForm.set_selectList(1, ref sd,
                                 _msg_actEng + " To: 画像の"
                                 + _msg_action + "先フォルダ");

        //  -----------------------
        //  リネームの定義入力
        //  -----------------------
        TorveNix.StringUtil sd2=new TorveNix.StringUtil(null,0);
        // Name candidates: the full base name, then the part before the first dot. For "a.b" that
        // adds "a"; a name with no dot or a leading dot adds nothing more.
        sd2.add(_fInf[1]);
        int i=_fInf[1].IndexOf('.');
        if(0<i)
        {
          sd2.add(_fInf[1].Substring(0, i));
        }
        // The page URL and the referring URL are added only when notNOZLS accepts them, after
        // conversion by FilenameCharsConvert.
        if(TorveNix.KjString.notNOZLS(_url))
        {
          sd2.add(TorveNix.KjString.FilenameCharsConvert(_url));
        }
        if(TorveNix.KjString.notNOZLS(_urlRef))
        {
          sd2.add(TorveNix.KjString.FilenameCharsConvert(_urlRef));
        }

        // sd is reused here for the recent rename entries; the folder list was already handed to
        // set_selectList by ref.
        sd = _env.Reg.getValues("ImageView.moveAndClose.Rename");
        if (sd != null)
        {
          sd2.moveFrom(sd);
        }
        // Timestamp names come last, as date_time and then date, taken from convTicksToString's
        // first two elements.
        string[] timeStr = TorveNix.KjTime.convTicksToString(-1, null, null);
        sd2.add(timeStr[0]+"_"+timeStr[1]);
        sd2.add(timeStr[0]);

        inputForm.P_TrimChars[2]=TorveNix.KjString.FilenameCharsBad;
        inputForm.P_CheckMode[2]=KjInputForm.CheckFlags.Check_FilenameChecknIf;
        inputForm.set_selectList(2, ref sd2,
                                 "Rename: "+_msg_action+"先での名前"
                                 +" (拡張子含まない)");

        // The state of this checkbox comes back as check1, which moveAndClose_th reads to choose
        // between picking a free name and overwriting.
        inputForm.set_checkBox1("同名ファイルがある場合は上書き", false);
        inputForm.Obligatory = 3;
        inputForm.ShowDialog(_form);
      }
      catch(Exception ex)
      {
        return KjString.NG_PREFIX+ex.ToString();
      }
      return KjString.OK_PREFIX;
    }

    //**********************************
    //  "moveAndClose" 発生時の処理。
    //**********************************
    private void moveAndClose_Ev(object s, InputEndEventArgs ev)
    {
      try
      {
        if(!ev.result)
        {
          MoveFileHelperEventArgs ev2=new MoveFileHelperEventArgs(null,
                                            _fname, null, null, null, null,null);
          this.OnMoveFileHelperEnd(ev2);
          return;
        }
        Threader workTh;

        TorveNix.Threader.X x1=moveAndClose_th;
        workTh=new TorveNix.Threader(x1, new object[]{ev});
        workTh.priority=-2;
        workTh.go();
      }
      catch{}
    }
    /// <summary>
    /// Runs off the UI thread. check1 == 0 (overwrite off) looks for a free name in the target
    /// folder; check1 == 1 keeps the typed name as it is. It then posts dlg_moveAndClose to the UI
    /// thread with the same event args.
    /// </summary>
    private void moveAndClose_th(object[] param)
    {
      try
      {
        System.Threading.Thread.Sleep(0);
        InputEndEventArgs ev = param[0] as InputEndEventArgs;

        int i;
        if(0==ev.check1)
        {
          //**********
          // 何もしない、リネームのみ
          //**********
          string wk;
          string fmid=null;
          // The first pass tries the typed name, and later passes add "(i)". With folder C:\a,
          // name "img" and extension "jpg": if C:\a\img.jpg exists, it tries C:\a\img(2).jpg, then
          // img(3).jpg, and so on.
          for (i=1; i<Int32.MaxValue; i++)
          {
            if (i == 1) { fmid = ev.Select2; }
            else { fmid=ev.Select2+"("+i+")"; }
            wk=ev.Select1+"\\"+fmid+"."+_fInf[2];
            if (!TorveNix.KjFile.Exists(wk, true)) { break; }
            System.Threading.Thread.Sleep(0);
          }
          _newFnameMid=fmid;
        }
        else if(1==ev.check1)
        {
          //*************
          // 上書き0
          //*************
          _newFnameMid=ev.Select2;
        }

        this.execDlg_p1(new DLG_p1(dlg_moveAndClose), param[0]);
      }
      catch { }
    }
    /// <summary>
    /// Runs on the UI thread from execDlg_p1. It shows the settled name and a second form with
    /// three optional copy-folder lists, and its end handler moveAndClose_Ev2 takes over.
    /// </summary>
    private void dlg_moveAndClose(object o_ev)
    {
      try
      {
        InputEndEventArgs ev1 = o_ev as InputEndEventArgs;
        string msg = _msg + TorveNix.KjString.CrLf
                     + "→ " + _newFnameMid + "." + _fInf[2];
        KjInputForm inputForm = new KjInputForm(_form.Left + 13,
                                                _form.Top + 13,
                                                msg, _msg2 + ": "
                                                + _fInf[1] + "." + _fInf[2]
                                                + " → " + _newFnameMid + "."
                                                + _fInf[2],
                                                _env);
        inputForm.Log = _log;
        KjInputForm.InputEndEventHandler ev
                 = new KjInputForm.InputEndEventHandler(moveAndClose_Ev2);
        inputForm.addEv_OnInputEnd(ev);

        //  -------------
        //   表示部：コピー関連
        //  -------------
        TorveNix.StringUtil sd = new TorveNix.StringUtil(null, 0);
        // Each copy list starts with a blank entry and a hint line, so an empty choice means no
        // copy. Past folders recorded by subordinateCopy under Copy1, Copy2 and Copy3 follow.
        TorveNix.StringUtil sd_recent
                     = _env.Reg.getValues("ImageView.moveAndClose.Dir.Copy1");
        sd.add("");
        sd.add("(コピー不要なら空白にします)");
        if (sd_recent != null)
        {
          sd.moveFrom(sd_recent);
        }
        sd.add("");
        sd.add(TorveNix.KjDir.myPictures);
        sd.add(TorveNix.KjDir.myDocDir);
        sd.add(TorveNix.KjDir.DesktopDirectory);
        inputForm.P_TrimChars[1] = " \t<>";
        inputForm.P_CheckMode[1] = KjInputForm.CheckFlags.AllowBlank
                                   | KjInputForm.CheckFlags.Check_rules_str;
        inputForm.set_browseMode(1, 'd', null);
        inputForm.set_selectList(1, ref sd, "Copy To: 同時にコピーを作成 (1)");

        TorveNix.StringUtil sd2 = new TorveNix.StringUtil(null, 0);
        sd2.add("");
        sd2.add("(コピー不要なら空白にします)");
        sd_recent = _env.Reg.getValues("ImageView.moveAndClose.Dir.Copy2");
        if (sd_recent != null)
        {
          sd2.moveFrom(sd_recent);
        }
        sd2.add("");
        sd2.add(TorveNix.KjDir.myPictures);
        sd2.add(TorveNix.KjDir.myDocDir);
        sd2.add(TorveNix.KjDir.DesktopDirectory);
        inputForm.P_TrimChars[2] = " \t<>";
        inputForm.P_CheckMode[2] = KjInputForm.CheckFlags.AllowBlank
                                   | KjInputForm.CheckFlags.Check_rules_str;
        inputForm.set_browseMode(2, 'd', null);
        inputForm.set_selectList(2, ref sd2, "Copy To: 同時にコピーを作成 (2)");

        TorveNix.StringUtil sd3 = new TorveNix.StringUtil(null, 0);
        sd3.add("");
        sd3.add("(コピー不要なら空白にします)");
        sd_recent = _env.Reg.getValues("ImageView.moveAndClose.Dir.Copy3");
        if (sd_recent != null)
        {
          sd3.moveFrom(sd_recent);
        }
        sd3.add("");
        sd3.add(TorveNix.KjDir.myPictures);
        sd3.add(TorveNix.KjDir.myDocDir);
        sd3.add(TorveNix.KjDir.DesktopDirectory);
        inputForm.P_TrimChars[3] = " \t<>";
        inputForm.P_CheckMode[3] = KjInputForm.CheckFlags.AllowBlank
                                   | KjInputForm.CheckFlags.Check_rules_str;
        inputForm.set_browseMode(3, 'd', null);
        inputForm.set_selectList(3, ref sd3, "Copy To: 同時にコピーを作成 (3)");

        // The overwrite box starts with the first form's choice, so the second decision defaults
        // to the first.
        if (ev1.check1 != -1)
        {
          bool chkdef = false; if (ev1.check1 == 1) { chkdef = true; }
          inputForm.set_checkBox1("同名ファイルがある場合は上書き", chkdef);
        }

        // The first form's result rides along on UserObj, and moveAndClose_th2 reads it back as
        // ev1.UserObj.
        inputForm.UserObj = ev1;
        inputForm.ShowDialog(_form);
      }
      catch{ }
    }
    public void set_prevMoveDelegate(DLG_prevMove mdlg)
    {
      try
      {
        mDlg_prevMove = mdlg;
      }
      catch { }
    }
    /// <summary>
    /// Handler for the second form. A cancel, or a false return from the prevMove delegate, ends
    /// the run with a null Result. An exception thrown by the delegate is swallowed, and the move
    /// then goes ahead.
    /// </summary>
    private void moveAndClose_Ev2(object s, InputEndEventArgs ev)
    {
      try
      {
        MoveFileHelperEventArgs m_ev;
        if(!ev.result)
        {
          m_ev=new MoveFileHelperEventArgs(null, _fname, null, null,
                                           null, null, null);
          this.OnMoveFileHelperEnd(m_ev);
          return;
        }
        try
        {
          if (mDlg_prevMove != null)
          {
            if (!mDlg_prevMove(_fname))
            {
              m_ev = new MoveFileHelperEventArgs(null, _fname, null, null,
                                                 null, null, null);
              this.OnMoveFileHelperEnd(m_ev);
              return;
            }
          }
        }
        catch { }
        Threader workTh;

        TorveNix.Threader.X x1=moveAndClose_th2;
        workTh=new TorveNix.Threader(x1, new object[]{ev});
        workTh.priority=-2;
        workTh.go();
      }
      catch{ }
    }
    /// <summary>
    /// Here ev1 is the second form's result (Select1 to Select3 are the copy folders), and ev2 is
    /// the first form's result (Select1 is the move folder, Select2 the typed name).
    /// </summary>
    private void moveAndClose_th2(object[] param)
    {
      try
      {
        System.Threading.Thread.Sleep(0);
        InputEndEventArgs ev1 = param[0] as InputEndEventArgs;
        InputEndEventArgs ev2 = ev1.UserObj as InputEndEventArgs;

        int i; string wk;
        bool f;
        // With overwrite still off, the name picked earlier is checked again against the move
        // folder and all three copy folders, because copy folders were not known when it was
        // chosen.
        if (0==ev1.check1)
        {
          // 自動重複形
          //   まず試して、全部不可なら、(n) を作る
          bool ff = false;
          if (TorveNix.KjString.notNOZLS(_newFnameMid))
          {
            ff = true;
            if (TorveNix.KjString.notNOZLS(ev2.Select1))
            {
              if (TorveNix.KjFile.Exists(ev2.Select1 + "\\" + _newFnameMid + "."
                                  + _fInf[2], true))
              {
                ff = false;
              }
            }
            if (TorveNix.KjString.notNOZLS(ev1.Select1))
            {
              if (TorveNix.KjFile.Exists(ev1.Select1 + "\\" + _newFnameMid + "."
                                  + _fInf[2], true))
              {
                ff = false;
              }
            }
            if (TorveNix.KjString.notNOZLS(ev1.Select2))
            {
              if (TorveNix.KjFile.Exists(ev1.Select2 + "\\" + _newFnameMid + "."
                                  + _fInf[2], true))
              {
                ff = false;
              }
            }
            if (TorveNix.KjString.notNOZLS(ev1.Select3))
            {
              if (TorveNix.KjFile.Exists(ev1.Select3 + "\\" + _newFnameMid + "."
                                  + _fInf[2], true))
              {
                ff = false;
              }
            }
          }

          // When the earlier name clashes anywhere, the search restarts from the typed name, so
          // the result may differ from the one shown in the second form. For example, img(2) free
          // in the move folder but taken in a copy folder can become img(3).
          if (!ff)
          {
            string fmid = null;
            for (i=1; i<Int32.MaxValue; i++)
            {
              if (i == 1) { fmid = ev2.Select2; }
              else { fmid=ev2.Select2+"("+i+")"; }
              f=true;
              if (f && KjString.notNOZLS(ev2.Select1))
              {
                wk=ev2.Select1+"\\"+fmid+"."+_fInf[2];
                if (KjFile.Exists(wk, true))
                {
                  f=false;
                }
              }
              if (f && KjString.notNOZLS(ev1.Select1))
              {
                wk=ev1.Select1+"\\"+fmid+"."+_fInf[2];
                if (KjFile.Exists(wk, true))
                {
                  f=false;
                }
              }
              if (f && KjString.notNOZLS(ev1.Select2))
              {
                wk=ev1.Select2+"\\"+fmid+"."+_fInf[2];
                if (KjFile.Exists(wk, true))
                {
                  f=false;
                }
              }
              if (f && KjString.notNOZLS(ev1.Select3))
              {
                wk=ev1.Select3+"\\"+fmid+"."+_fInf[2];
                if (KjFile.Exists(wk, true))
                {
                  f=false;
                }
              }
              if (f) { break; }

              System.Threading.Thread.Sleep(0);
            }
            _newFnameMid=fmid;
          }
        }
        else
        {
          // 上書き
          // 先に名前が決まっているので、参考程度。
          if (TorveNix.KjString.isNOZLS(_newFnameMid))
          {
            _newFnameMid=ev2.Select2;
          }
        }

        // Copies run first because they read from _fname, which moveFile renames away in the move
        // modes.
        subordinateCopy(ev2, ev1);
        string o_prm1=moveFile(ev2, ev1);
        object[] p2=new object[3]; p2[0]=o_prm1; p2[1]=ev2; p2[2]=ev1;
        this.execDlg_p1(new DLG_p1(dlg_moveAndClose2), p2);
      }
      catch{}
    }
    /// <summary>
    /// The first parameter is not read; the copy folders come from the second. Each non-empty
    /// folder gets a copy under the settled name. A failure shows a popup and makes the result
    /// false, and a success records the folder under Copy1, Copy2 or Copy3 for the next run's
    /// lists.
    /// </summary>
    private bool subordinateCopy(InputEndEventArgs ev1, InputEndEventArgs ev2)
    {
      int i;
      bool retval=true;
      try
      {
        string fname=_newFnameMid+"."+_fInf[2];
        string dir;
        for(i=1; i<=3; i++)
        {
          dir=null;
          if(i==1)
          { dir=ev2.Select1; }
          else if(i==2)
          { dir=ev2.Select2; }
          else if(i==3)
          { dir=ev2.Select3; }
          if(TorveNix.KjString.notNOZLS(dir))
          {
            string fpath = dir + "\\" + fname;
            FileInfo ret = TorveNix.KjFile.copyFileAtoB(_fname, fpath, true);
            if(ret == null)
            {
              PopupMessage.execBy_DLG(_form, fname + "は、"
                                      + dir + " にコピーできません。",
                                      20, PopupMessage.DispMode.NO_SOUND, _env);
              retval = false;
            }
            else
            {
              string regName = "ImageView.moveAndClose.Dir.Copy" + i;
              _env.Reg.setAppend(regName, dir, true, 64);
            }
          }
        }
      }
      catch { }
      return retval;
    }
    /// <summary>
    /// Tries up to 128 times to rename, or in CopyOnly mode copy, _fname to folder Select1 under
    /// the settled name. Success is judged by the result path existing afterwards. Returns the
    /// target path, or null after a popup once every attempt has failed.
    /// </summary>
    private string moveFile(InputEndEventArgs ev1, InputEndEventArgs ev2)
    {
      int i;
      string fname_d; string fname_o;
      try
      {
        fname_o=ev1.Select1+"\\"+_newFnameMid+"."+_fInf[2];
        for(i=0; i<128; i++)
        {
          fname_d = null;
          if (_mode == moveMode.CopyOnly)
          {
            // -----------
            // copy だけ。
            // -----------
            FileInfo fn=  TorveNix.KjFile.copyFileAtoB(_fname, fname_o, true);
            try { fname_d=fn.FullName; }catch{}
          }
          else
          {
            // -----------
            // 移動
            // -----------
            fname_d=TorveNix.KjFile.Rename(_fname, fname_o, true);
          }
          // Only a confirmed target records the folder and the typed name, for the first form's
          // lists on later runs.
          if (TorveNix.KjFile.Exists(fname_d, false))
          {
            // ここまで来ていたら上書きに恐れることはない。
            _env.playWaveMove();
            string regName = "ImageView.moveAndClose.Dir.Move";
            _env.Reg.setAppend(regName, ev1.Select1, true, 64);
            regName = "ImageView.moveAndClose.Rename";
            _env.Reg.setAppend(regName, ev1.Select2, true, 64);
            return fname_o;
          }
          // Before the next try it yields the thread and forces a garbage collection.
          System.Threading.Thread.Sleep(0);
          System.GC.Collect();
        }
        PopupMessage.execBy_DLG(_form, fname_o + "は、" + ev1.Select1
                                + " に" + _msg_action + "できません。",
                                20, PopupMessage.DispMode.NO_SOUND, _env);
      }
      catch { }
      return null;
    }
    /// <summary>
    /// Final step, on the UI thread: o[0] is moveFile's target path (or null), o[1] the first
    /// form's result and o[2] the second's. Together they fill the end event's args.
    /// </summary>
    private void dlg_moveAndClose2(object o_prm3)
    {
      try
      {
        object[] o=o_prm3 as object[];
        string orig_fname=o[0] as string;
        InputEndEventArgs ev2=o[1] as InputEndEventArgs;
        InputEndEventArgs ev1=o[2] as InputEndEventArgs;
        MoveFileHelperEventArgs ev
                = new MoveFileHelperEventArgs(orig_fname, this._fname,
                                              ev2.Select1, ev2.Select2,
                                              ev1.Select1, ev1.Select2,
                                              ev1.Select3);
        this.OnMoveFileHelperEnd(ev);
      }
      catch{}
    }
    //*******************************
    // 変数
    //*******************************
    Form _form;
    ColorPack _env;
    DbgLog _log;
    string _fname;
    /// <summary>
    /// Pieces of the source path from KjFile.get_fInfStrings; indices 1 and 2 are used as name and
    /// extension.
    /// </summary>
    string[] _fInf;
    string _url;
    string _urlRef;
    private moveMode _mode;
    string _msg;
    /// <summary>
    /// Japanese verb, move or copy, chosen by _mode and reused in prompts and error popups.
    /// </summary>
    string _msg_action;
    string _msg_actEng;
    /// <summary>
    /// English action label shown in the form titles, such as "Move And Close Tab".
    /// </summary>
    string _msg2;
    /// <summary>
    /// Settled target name without extension, written by the two background steps and read by the
    /// copy, the move and the second form.
    /// </summary>
    string _newFnameMid;
  }

  /************************************************
    イベント
  */
  public class MoveFileHelperEventArgs : System.EventArgs
  {
    //******************************
    // 変数
    //******************************
    protected string _destFnameFullpath;
    /// <summary>
    /// Source path as given to the helper, set on both success and cancel.
    /// </summary>
    protected string _fname_orig;
    protected string _moveDestDir;
    protected string _moveDestFnameMid;
    protected string _copyDir1;
    protected string _copyDir2;
    protected string _copyDir3;
    /// <summary>
    /// A copy folder is kept only if KjDir.Exists confirms it, and is otherwise left null.
    /// destFnameFullpath is null on cancel, on a veto, or when the move failed.
    /// </summary>
    public MoveFileHelperEventArgs(string destFnameFullpath, string fname_orig,
                                    string mvDestDir, string mvDestMidname,
                                    string cpDir1,
                                    string cpDir2, string cpDir3)
    {
      _destFnameFullpath = destFnameFullpath;
      _fname_orig        = fname_orig;
      _moveDestDir       = mvDestDir;
      _moveDestFnameMid  = mvDestMidname;
      if(TorveNix.KjDir.Exists(cpDir1, false))
      { _copyDir1 = cpDir1; }
      if(TorveNix.KjDir.Exists(cpDir2, false))
      { _copyDir2 = cpDir2; }
      if(TorveNix.KjDir.Exists(cpDir3, false))
      { _copyDir3 = cpDir3; }
    }
    /// <summary>
    /// New full path of the moved or copied file; null means nothing was moved.
    /// </summary>
    public string Result
    { get{ return _destFnameFullpath; } }
    public string CopyDir1
    { get{ return _copyDir1; } }
    public string CopyDir2
    { get{ return _copyDir2; } }
    public string CopyDir3
    { get{ return _copyDir3; } }
    public string MoveDestDir
    { get{ return _moveDestDir; } }
    public string MoveDestMidName
    { get{ return _moveDestFnameMid; } }
    public string FnameOrig
    { get{ return _fname_orig; } }
  }
}
