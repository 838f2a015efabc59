/*
 * Handles several macro commands: a popup message window, a password entry dialog, a timed
 * temporary key/value store, and clipboard set and get. Each comm_ method runs on the calling
 * macro side, parses the command's named arguments into a TripleStr, packs the values into an
 * object array and queues a dlg_ method on the UI thread of _form with BeginInvoke. For replies
 * that arrive later (password dialog, clipboard get with O:waitId), a wait id built from ExecId
 * and the current time is written into the caller's variable and registered with inpWaitSetStart.
 * The UI side or its event handler later posts an "OK", NG_PREFIX or "CCL:" result for that id
 * through inpWaitSetResult. The popup packs its wait time, option flags, size and signed offsets
 * into integer bit fields, and dlg_popup2 unpacks them with the same layout, so both sides must
 * change together.
 */
using System;
using System.Windows.Forms;
using TorveNix;
using Form = System.Windows.Forms.Form;
using KjFormClassNs;
using PellaLin;
using System.Drawing;
using System.Runtime.InteropServices;

namespace RenvoTix {
  ///<summary>Download(通信)に関する機能</summary>
  partial class Downloader {

    #region 2008.7.30 KjForm利用の /POPUP2 コマンド

    ///<summary>
    /// /POPUP2 コマンド処理
    ///</summary>
    private int comm_popup2(KjMacro mother, KjString comm) {
      // The log prefix carries the macro's ExecId, so log lines from concurrent macros can be told
      // apart.
      string FN = "[comm_popup2]"
        + "[Id=" + mother.ExecId + "]";

      TripleStr ts1 = null;

      try {
        mother.uLog(FN + KjString.str_Enter);

        object okHkey;
        KjMacro.varType varType_mask = (KjMacro.varType)int.MinValue;
        // A nonzero code from get_hkey_rslt is returned unchanged, and no popup is queued.
        int work1 = get_hkey_rslt(mother, comm, FN, out ts1, out okHkey, out varType_mask);
        if (0 != work1) return work1;

        // 1.メッセージ文
        string msg = mother.getStrValue(ts1, "message");
        // A missing message becomes an empty string, so PopupMessage never receives null text.
        if (null == msg) msg = "";

        // 2-1. ヘルプボタンのリンク先
        string hLinkv = null;
        string hLink = mother.getStrValue(ts1, "help.Link");
        // The help label is only read when a link is present. Without a link both values stay
        // null, and dlg_popup2 adds no help button.
        if (KjString.isNOZLS(hLink)) hLink = null;
        else {
          // 2-2. ヘルプボタンのキャプション
          hLinkv = mother.getStrValue(ts1, "help.Label");
          if (KjString.isNOZLS(hLinkv)) hLinkv = null;
        }

        // 3. 背景画像ファイル
        string bgFile = mother.getStrValue(ts1, "bgFile");

        // 3-1. 背景画像がファイルの場合、背景の半透明色
        Color sColor = Color.Black;
        // The while loop with an unconditional break acts as a single-pass if. bgFile is passed by
        // ref, so dlg_popup2 later checks whatever path Exists leaves in it. Without an existing
        // file, sColor stays Black and is not used.
        while (KjFile.Exists(ref bgFile, true)) {

          // 透過度
          long tmpLong = mother.getLongValue(ts1, "color.a", 255);
          // Each channel is clamped to 0..255, for example -5 becomes 0 and 300 becomes 255. Alpha
          // defaults to 255 (opaque) and the colours default to 0.
          if (tmpLong < 1) tmpLong = 0;
          if (tmpLong > 255) tmpLong = 255;
          int colorA = (int)tmpLong;

          // 赤
          tmpLong = mother.getLongValue(ts1, "color.r", 0);
          if (tmpLong < 1) tmpLong = 0;
          if (tmpLong > 255) tmpLong = 255;
          int colorR = (int)tmpLong;

          // 緑
          tmpLong = mother.getLongValue(ts1, "color.g", 0);
          if (tmpLong < 1) tmpLong = 0;
          if (tmpLong > 255) tmpLong = 255;
          int colorG = (int)tmpLong;

          // 青
          tmpLong = mother.getLongValue(ts1, "color.b", 0);
          if (tmpLong < 1) tmpLong = 0;
          if (tmpLong > 255) tmpLong = 255;
          int colorB = (int)tmpLong;

          // 背景の半透明色
          sColor = Color.FromArgb(colorA, colorR, colorG, colorB);
          break;
        }

        // 4-1. 待機秒
        long waitSec = 15;
        // The default of 15 applies when getLongValue leaves waitSec untouched.
        string tmpStr = ts1.get2ndString_igC("waitSec");
        mother.getLongValue(tmpStr, ref waitSec);
        // The value keeps the unit given in waitSec. Only its low 20 bits (0..1048575) are kept,
        // to leave room for the flag bits, and then a minimum of 2 is applied. For example 15
        // stays 15, and 0x100005 becomes 5.
        int waitMSec = (int)waitSec;
        waitMSec &= 0xFFFFF;
        if (waitMSec < 2) waitMSec = 2;

        // 4-2. オプションフラグのビット化
        if (mother.isFlagged(ts1, "dialog")) waitMSec |= 0x800000;  /* +.dialog   */
        if (mother.isFlagged(ts1, "topmost")) waitMSec |= 0x400000;  /* +.topmost */
        if (mother.isFlagged(ts1, "toplevel")) waitMSec |= 0x200000; /* +.toplevel */
        if (mother.isFlagged(ts1, "alone")) waitMSec |= 0x100000;    /* +.alone    */

        // 5. 表示側Formサイズ
        waitSec = 0;
        tmpStr = ts1.get2ndString_igC("form.width");
        mother.getLongValue(tmpStr, ref waitSec);
        // Width goes in the high 16 bits and height in the low 16 bits. For example 400 x 300
        // packs as 0x0190012C.
        uint iWork = (uint)(waitSec & 0xFFFF);
        iWork <<= 16;
        waitSec = 0;
        tmpStr = ts1.get2ndString_igC("form.height");
        mother.getLongValue(tmpStr, ref waitSec);
        iWork |= (uint)(waitSec & 0xFFFF);

        // 6. 表示位置X相対値
        waitSec = 0;
        tmpStr = ts1.get2ndString_igC("form.offset-X");
        mother.getLongValue(tmpStr, ref waitSec);
        // Each offset is stored as sign and magnitude: 15 bits of absolute value plus bit 15 as
        // the minus flag. For example -20 becomes 0x8014.
        bool isMinus = false;
        if (waitSec < 0) {
          waitSec = -waitSec;
          isMinus = true;
        }
        uint iFormX = (uint)(waitSec & 0x7FFF);

        // 6-1. マイナスフラグ
        if (isMinus) iFormX |= 0x8000;

        // 6-2. 表示位置Y相対値
        iFormX <<= 16;
        waitSec = 0;
        tmpStr = ts1.get2ndString_igC("form.offset-Y");
        mother.getLongValue(tmpStr, ref waitSec);
        isMinus = false;
        if (waitSec < 0) {
          waitSec = -waitSec;
          isMinus = true;
        }
        iFormX |= (uint)(waitSec & 0x7FFF);

        // 6-3. マイナスフラグ
        if (isMinus) iFormX |= 0x8000;

        // 7.Form本体
        Object[] o = new Object[10];
        o[0] = msg;         // メッセージ文
        o[1] = hLinkv;      // ヘルプボタンのキャプション
        o[2] = hLink;       // ヘルプボタンのリンク先
        o[3] = iFormX;      // 表示位置X相対値とフラグ
        o[4] = null;
        o[5] = waitMSec;    // 4-2. オプションフラグのビット化
        o[6] = iWork;       // 表示側Formサイズ
        o[7] = sColor;      // 背景の半透明色
        o[8] = bgFile;      // 背景画像ファイル

        // The form data is wrapped in another array so it arrives as the single objx argument.
        // BeginInvoke returns at once, so the command does not wait for the popup.
        _form.BeginInvoke(new DLG_p1(dlg_popup2), new Object[] { o });

        mother.uLog(FN + KjString.str_End);

      } catch (Exception ex) {
        string errMsg = FN + ex.ToString();
        mother.uLogError(errMsg);
      }
      // 0 is returned even after an exception, which is only logged.
      return 0;
    }

    ///<summary>
    /// スレッドで実行する処理１
    ///</summary>
    private void dlg_popup2(
      Object objx   //自由にキャストして使用できるオブジェクト
    ) {
      const string FN = "[dlg_popup2]";

      try {
        Object[] o = (objx as Object[]);

        // 1.メッセージ文
        string msg = (o[0] as string);

        // 2-1. ヘルプボタンのキャプション
        string hLinkv = (o[1] as string);

        // 2-2. ヘルプボタンのリンク先
        string hLink = (o[2] as string);

        // 背景の半透明色
        Color sColor = (Color)o[7];

        // 背景画像ファイル
        string bgFile = (o[8] as string);

        // 4-2. オプションフラグのビット化
        bool isDialog = false;
        bool isTopmost = false;
        bool isToplevel = false;
        bool isAlone = false;
        int waitMSec = (int)o[5];
        // The flags are recovered first, because the mask below clears them and leaves only the
        // 20-bit wait value.
        if (0x800000 == (waitMSec & 0x800000)) isDialog = true;
        if (0x400000 == (waitMSec & 0x400000)) isTopmost = true;
        if (0x200000 == (waitMSec & 0x200000)) isToplevel = true;
        if (0x100000 == (waitMSec & 0x100000)) isAlone = true;

        waitMSec &= 0xFFFFF;

        // 5. 表示側Formサイズ
        uint uLW = (uint)o[6];
        // The high half (the packed width) is later applied to Width, and the low half (the packed
        // height) to Height.
        uint outFormHeight = uLW;
        outFormHeight >>= 16;
        uLW &= 0xFFFF;

        // 6. コール側座標に対する表示位置X／Ｙ相対値
        uint uXY = (uint)o[3];
        uint uFormX = uXY;
        uFormX >>= 16;
        uXY &= 0xFFFF;

        // 6-1. Ｙマイナスフラグ
        bool isFormXMinus = false;
        // The low 16 bits hold Y, with bit 15 as its minus flag. For example 0x8014 gives -20.
        if (0x8000 == (uXY & 0x8000)) isFormXMinus = true;

        uXY &= 0x7FFF;
        int formCtrlY = (int)uXY;
        if (isFormXMinus) formCtrlY = -formCtrlY;

        // 6-3. Xマイナスフラグ
        isFormXMinus = false;
        if (0x8000 == (uFormX & 0x8000)) isFormXMinus = true;

        uFormX &= 0x7FFF;
        int formCtrlX = (int)uFormX;
        if (isFormXMinus) formCtrlX = -formCtrlX;

        // 6-3.表示位置の座標
        int formX = this._form.Left + formCtrlX;
        int formY = this._form.Top + formCtrlY;

        PopupMessage pp;
        // The background colour and image are used only if the file still exists. Otherwise the
        // plain constructor is used.
        if (KjFile.Exists(bgFile, true)) {
          pp = new PopupMessage(formX, formY, msg, waitMSec, _env, sColor,
            bgFile);
        }
        else {
          pp = new PopupMessage(formX, formY, msg, waitMSec, _env);
        }

        if(KjString.notNOZLS(hLink)){
          // A link given without a label gets the caption "[Help]".
          if (KjString.isNOZLS(hLinkv)) hLinkv = "[Help]";
          pp.HelpFile1(hLinkv, hLink);
        }

        // Sizes of 50 or less, including the default 0, keep the popup's own size.
        if (outFormHeight > 50) pp.Width = (int)outFormHeight;
        if (uLW > 50) pp.Height = (int)uLW;

        if (isToplevel) pp.TopLevel = true;
        if (isTopmost) pp.TopMost = true;

        // With the dialog flag, ShowDialog blocks the UI thread until the popup closes; Show
        // returns at once. The alone flag shows the popup without _form as owner.
        if (isDialog) {
          if (isAlone) pp.ShowDialog();
          else pp.ShowDialog(this._form);
        }
        else {
          if (isAlone) pp.Show();
          else pp.Show(this._form);
        }
        _mother.uLog(FN + KjString.str_End);

      } catch (Exception ex) {
        _mother.uLogError(FN + ex.ToString());
      }
    }
    #endregion /POPUP2 コマンド

    #region 2011.1.15 パスワードを指定する

    private int comm_setPasswDialog(KjMacro mother, KjString comm) {
      string FN = "[comm_setPasswDialog]"
        + "[Id=" + mother.ExecId + "]";

      string errMsg;

      string waitId;
      // This wait id names the reply slot. It reaches the event handler through UserStr1.
      string execIdwId = mother.ExecId + "_" + KjTime.Now.ToString();

      try {
        log(FN + KjString.str_Enter);

        // Without an entry from read_IdTable the command is cancelled with code 3, and no dialog
        // is shown.
        KjMacro.IdExecInfo iei = read_IdTable(mother.ExecId);
        if (null == iei) {
          this.eLog(FN + " Canceled. ExecId=" + mother.ExecId);
          return 3;
        }

        const char SchemaDlmr = ':';
        TripleStr ts1 = null;
        // Only the text after ':' is parsed. If no arguments result, the command returns 2.
        if (null != comm && comm.useLatter(SchemaDlmr)) {
          ts1 = comm.get_elementValue_bsEsc(true);
        }
        if (null == ts1) {
          this.eLog(FN + " ? " + comm.String);
          return 2;
        }

        // 変数名で、返答用のwaitIdを受け取る
        if (null != (waitId = ts1.get2ndString_igC("O:waitId"))) {

          KjMacro.varType vType_mask = (KjMacro.varType)int.MinValue;
          object vWaitId = mother.get_varHashkey(waitId, out vType_mask);
          mother.setValue_fromString(execIdwId, vWaitId, vType_mask);
        }

        string key = null;
        errMsg = ts1.get2ndString_igC("key");
        // key and message are required and each returns 2 when absent. ms1, ms2, helpPage and
        // waitSec are optional.
        if (!mother.getStringValue(errMsg, ref key)) {
          this.eLog(FN + " key ? " + comm.String);
          return 2;
        }

        string msg = null;
        errMsg = ts1.get2ndString_igC("message");
        if (!mother.getStringValue(errMsg, ref msg)) {
          this.eLog(FN + " msg ? " + comm.String);
          return 2;
        }

        string ms1 = null;
        errMsg = ts1.get2ndString_igC("ms1");
        mother.getStringValue(errMsg, ref ms1);

        string ms2 = null;
        errMsg = ts1.get2ndString_igC("ms2");
        mother.getStringValue(errMsg, ref ms2);

        string tmpPath = null;
        errMsg = ts1.get2ndString_igC("helpPage");
        mother.getStringValue(errMsg, ref tmpPath);

        // waitSec defaults to 0. dlg_setPasswDialog enables auto-close only from 5 seconds up.
        long waitSec = 0;
        errMsg = ts1.get2ndString_igC("waitSec");
        mother.getLongValue(errMsg, ref waitSec);
        int iWaitSec = (int)waitSec;

        Object[] o = new Object[7];
        o[0] = key;
        o[1] = msg;
        o[2] = ms1;
        o[3] = ms2;
        o[4] = tmpPath;
        o[5] = execIdwId;
        o[6] = iWaitSec;

        // Registering the wait slot before BeginInvoke means the slot exists before the UI thread
        // can post a result to it.
        int ivkIdx = inpWaitSetStart(execIdwId);

        _form.BeginInvoke(new DLG_p1(dlg_setPasswDialog), new Object[] { o });
        log(FN + " ivkIdx=" + ivkIdx
          + ", waitId=" +execIdwId);
        log(FN + KjString.str_End);
        return 0;

      } catch (Exception ex) {
        errMsg = FN + ex.ToString();
        this.eLog(errMsg);

        ///エラー戻り
        inpWaitSetResult(execIdwId, KjString.NG_PREFIX + errMsg);
      }
      // After an exception the error text is posted to the wait slot with NG_PREFIX, and 0 is
      // still returned.
      return 0;
    }

    private void dlg_setPasswDialog(
      Object objx   //自由にキャストして使用できるオブジェクト
    ) {
      const string FN = "[dlg_setPasswDialog]";
      // "*" is the id posted to if an exception occurs before the real wait id is read from the
      // array.
      string execIdwId = "*";
      try {
        Object[] o = (objx as Object[]);
        string key = o[0] as string;
        string msg = o[1] as string;
        string ms1 = o[2] as string;
        string ms2 = o[3] as string;
        string tmpPath = o[4] as string;
        execIdwId = o[5] as string;
        int autoCloseSec = (int)o[6];    //タイムアウト・スパン

        // Empty captions get default ID and password hints.
        if (KjString.isNOZLS(ms1)) ms1 = "ID: ユーザー名など";
        if (KjString.isNOZLS(ms2)) ms2 = "Password: パスワード";

        //コール側座標と同じ位置から入力ボックスを表示開始する
        KjInputForm f = new KjInputForm(
          this._form.Left + 10, this._form.Top + 10,
          msg, "Choose the ID and the password for the key \"" + key + "\"", _env);

        //Select1（ユーザー名等テキストボックス）の備考追加
        StringUtil su1 = null;
        // Input field 1 takes the ID or user name.
        f.set_selectList(1, ref su1, ms1, false);

        //Select2（パスワードテキストボックス）の備考追加
        StringUtil su2 = null;
        // Input field 2 takes the password, which passwMode 2 applies to.
        f.set_selectList(2, ref su2, ms2, false);

        //パスワードモードに
        f.passwMode = 2;

        //入力終了イベント注入
        KjInputForm.InputEndEventHandler endEv;
        endEv = new KjInputForm.InputEndEventHandler(setPasswDialog_Ev);

        //キー名をユーザー自由領域StrにSET
        f.UserStr0 = key;
        f.UserStr1 = execIdwId;

        //入力終了イベントに注入
        f.addEv_OnInputEnd(endEv);

        //入力が無い場合は閉じない
        f.Obligatory = 3;

        //ヘルプWebページがあったら
        if (KjFile.Exists(ref tmpPath, true)) {
          f.HelpPage = tmpPath;
        }

        // Seconds are converted to milliseconds, for example 30 becomes 30000. Values below 5,
        // including the default 0, leave auto-close off.
        if (autoCloseSec >= 5) f.set_autoClose(autoCloseSec * 1000);

        //表示
        f.ShowDialog(this._form);
        f.Dispose();
        return;

      } catch (Exception ex) {
        this.eLog(FN + ex.ToString());

        ///エラー戻り
        inpWaitSetResult(execIdwId, KjString.NG_PREFIX + ex.ToString());
      }
    }

    private void setPasswDialog_Ev(Object s, InputEndEventArgs ev) {
      string execIdwId = "*";
      try {
        // Three outcomes are posted: "CCL:" on cancel, the NG text from setPassw unchanged, or
        // OK_PREFIX plus the entered ID. The password itself is not part of the reply.
        execIdwId = ev.UserStr1;

        //入力に対する操作の結果、キャンセルした
        if (!ev.result) {
          inpWaitSetResult(execIdwId, "CCL:");
          return;
        }

        //入力情報のパスワードを設定に加える
        string work1 = SetPassw.setPassw(
          ev.UserStr0, _env.Reg, ev.Select1, ev.Select2);

        //入力に対する操作の結果、エラー
        if (work1.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
          inpWaitSetResult(execIdwId, work1);
          return;
        }

        //入力に対する操作の結果、ＯＫ
        inpWaitSetResult(execIdwId, KjString.OK_PREFIX + ev.Select1);
        return;

      } catch (Exception ex) {
        string FN = "[setPasswDialog_Ev]";
        string errMsg = FN + ex.ToString();
        this.eLog(errMsg);
        inpWaitSetResult(execIdwId, KjString.NG_PREFIX + errMsg);
      }
    }

    #endregion /パスワードを指定する(入力ダイアログを使用する)

    #region  2012.7.19////////////////////一時ハッシュで組み込みのハッシュを操作

    /// <summary>
    /// With setMode true, stores value under key in _f1.CTH with a lifetime. With setMode false,
    /// reads key into the variable named by O:value. The result variable receives OK_PREFIX on
    /// success or NG text when value or key is missing. The method returns 0 in these cases and 2
    /// after an exception.
    /// </summary>
    private int comm_temporaryHashtable(KjMacro mother, KjString comm,
      bool setMode) {

      const string FN = "[comm_temporaryHashtable]";
      string errMsg;
      TripleStr ts1 = null;
      object okHkey;
      KjMacro.varType varType_mask = (KjMacro.varType)int.MinValue;


      try {
        mother.uLog(FN + KjString.str_Enter);

        int work1 = get_hkey_rslt(mother, comm, FN, out ts1, out okHkey, out varType_mask);
        if (0 != work1) return work1;

        //value
        object objValue = null;
        KjMacro.varType vtValue = (KjMacro.varType)int.MinValue;
        // This runs once only in get mode. If O:value is absent, objValue stays null and is still
        // passed as the target below.
        while (false == setMode) {
          errMsg = ts1.get2ndString_igC("O:value");
          if (null == errMsg) break;
          objValue = mother.get_varHashkey(errMsg, out vtValue);
          break;
        }

        //setMode
        string value = null;
        // In set mode a missing value writes NG text to the result variable and ends with 0.
        while (setMode) {
          errMsg = ts1.get2ndString_igC("value");
          if (mother.getStringValue(errMsg, ref value)) break;

          errMsg = KjString.NG_PREFIX + " ? value= " + comm.String;
          mother.uLogError(FN + errMsg);
          mother.setValue_fromString(errMsg, okHkey, varType_mask);
          return 0;
        }

        //target key
        string key = null;
        errMsg = ts1.get2ndString_igC("key");
        if (!mother.getStringValue(errMsg, ref key)) {
          errMsg = KjString.NG_PREFIX + " ? key= " + comm.String;
          mother.uLogError(FN + errMsg);
          mother.setValue_fromString(errMsg, okHkey, varType_mask);
          return 0;
        }

        //life timespan
        long lifemsec;
        // The first of life.msec, life.sec, life.min or life.hour that parses sets the lifetime,
        // scaled to milliseconds. For example life.min=5 gives 300000. The starting value is 0.
        if (setMode) {
          lifemsec = 0;
          while (setMode) {
            errMsg = ts1.get2ndString_igC("life.msec");
            if (mother.getLongValue(errMsg, ref lifemsec)) break;

            errMsg = ts1.get2ndString_igC("life.sec");
            if (mother.getLongValue(errMsg, ref lifemsec)) {
              lifemsec *= 1000;
              break;
            }

            errMsg = ts1.get2ndString_igC("life.min");
            if (mother.getLongValue(errMsg, ref lifemsec)) {
              lifemsec *= 1000 * 60;
              break;
            }

            errMsg = ts1.get2ndString_igC("life.hour");
            if (!mother.getLongValue(errMsg, ref lifemsec)) break;
            lifemsec *= 1000 * 60 * 60;
            break;
          }
          //登録
          _f1.CTH.set(key, value, lifemsec);

        }else {
          //取り出し
          value = _f1.CTH.get(key);
          // A missing entry is read back as an empty string rather than null.
          if (null == value) value = "";
          mother.setValue_fromString(value, objValue, vtValue);
        }

        mother.setValue_fromString(KjString.OK_PREFIX, okHkey, varType_mask);
        return 0;

      } catch (Exception ex) {
        this.eLog(FN + ex.ToString());
      }

      return 2;
    }
    #endregion

    #region 2017.8 DeleteO/set O:clip

    private int comm_setClip(KjMacro mother, KjString comm) {
      string FN = "[comm_setClip]"
        + "[Id=" + mother.ExecId + "]";
      try {
        log(FN + KjString.str_Enter);

        KjMacro.IdExecInfo iei = read_IdTable(mother.ExecId);
        if (null == iei) {
          this.eLog(FN + " Canceled. ExecId=" + mother.ExecId);
          return 3;
        }

        // Everything after ':' becomes the clipboard text after convToPlaneStr. No named arguments
        // are parsed.
        comm.useLatter(':');
        string msg = mother.convToPlaneStr(comm.String, false);
        // The clipboard is set on _form's UI thread, which Windows Forms requires to be STA for
        // clipboard access.
        _form.BeginInvoke(new DLG_p1(dlg_comm_setClip), new Object[] { msg });
        log(FN + KjString.str_End);
        return 0;

      } catch (Exception ex) {
        this.eLog(FN + ex.ToString());
      }
      return 0;
    }
    private void dlg_comm_setClip(
      Object objx   //自由にキャストして使用できるオブジェクト
    ) {
      try {
        // The true argument keeps the data on the clipboard after the application exits.
        // Exceptions are swallowed, so a failure stays silent and the command has already returned
        // 0.
        Clipboard.SetDataObject(objx, true);
      } catch { }
    }

    #endregion

    #region 2017.8 O|get O:clip

    private int comm_getClip(KjMacro mother, KjString comm) {
      string FN = "[comm_getClip]"
        + "[Id=" + mother.ExecId + "]";
      string errMsg;
      // This wait id is used only on the O:waitId path.
      string val1 = mother.ExecId + "_" + KjTime.Now.ToString();

      try {
        log(FN + KjString.str_Enter);

        KjMacro.IdExecInfo iei = read_IdTable(mother.ExecId);
        if (null == iei) {
          this.eLog(FN + " Canceled. ExecId=" + mother.ExecId);
          return 3;
        }

        const char SchemaDlmr = ':';
        TripleStr ts1 = null;
        if (null != comm && comm.useLatter(SchemaDlmr)) {
          ts1 = comm.get_elementValue_bsEsc(true);
        }
        if (null == ts1) {
          this.eLog(FN + " ? " + comm.String);
          return 2;
        }

        object vWaitId = null;
        //変数名で、返答用のwaitIdを受け取る
        if (null != (errMsg = ts1.get2ndString_igC("O:waitId"))) {
          KjMacro.varType vType_mask = (KjMacro.varType)int.MinValue;
          vWaitId = mother.get_varHashkey(errMsg, out vType_mask);
          mother.setValue_fromString(val1, vWaitId, vType_mask);
        }
        // With O:waitId, the clipboard is read on the UI thread and returned later as "OK:" plus
        // the text, and O:clip and mode are ignored. Without it, the value is written straight
        // into the O:clip variable.
        if (null != vWaitId) {////////////////////////待合せ受け入れ
          object[] o = new object[] { mother, val1 };
          int ivkIdx = inpWaitSetStart(val1);
          _form.BeginInvoke(new DLG_p1(dlg_comm_getClip), new Object[] { o });
          mother.uLog(FN + " End, ivkIdx=" + ivkIdx
            + ", waitId=" + val1);
          return 0;
        }
        ////////////////////////////////返答不要

        //変数名でVarセット先を受け取る
        errMsg = ts1.get2ndString_igC("O:clip");

        KjMacro.varType varType_mask;
        object o2 = mother.get_varHashkey(errMsg, out varType_mask);
        // Without a target variable, nothing is read and 0 is returned.
        if (null == o2) return 0;

        KjString rslt = null;
        string mode = null;
        errMsg = ts1.get2ndString_igC("mode");
        if (!mother.getStringValue(errMsg, ref mode)) mode = null;

        // The mode is matched case-insensitively. No mode reads the clipboard, main.text reads the
        // message area, main.selectedtext reads its selection, and any other mode gives an empty
        // string.
        if (null == mode) {
          rslt = KjFormCls.getClipboard("!DEBUG");
        }else if (mode.Equals("main.text", StringComparison.OrdinalIgnoreCase)) {
          rslt = new KjString(_f1.messageAreaText);
        }else if (mode.Equals("main.selectedtext", StringComparison.OrdinalIgnoreCase)) {
          rslt = new KjString(_f1.messageAreaSelectedText);
        }else {
          rslt = new KjString("");
        }

        // If the value cannot be stored in the target variable, the method returns 2.
        if (!mother.setValue_fromString(rslt.String, o2, varType_mask)) {
          return 2;
        }

        return 0;

      } catch (Exception ex) {
        mother.uLogError(FN + ex.ToString());
      }
      return 2;
    }

    private void dlg_comm_getClip(
      Object objx   //自由にキャストして使用できるオブジェクト
    ) {
      string FN = "[dlg_comm_getClip]";
      string val1 = "*";

      try {
        log(FN + KjString.str_Enter);

        Object[] o = (objx as Object[]);
        val1 = (o[1] as string);
        KjString ks = KjFormCls.getClipboard("!DEBUG");
        // The clipboard text is posted with an "OK:" prefix. On an exception the NG text goes
        // instead to val1, which is "*" if the array could not be read.
        inpWaitSetResult(val1, "OK:" + ks.String);
        log(FN + KjString.str_End);
        return;

      } catch (Exception ex) {
        this.eLog(FN + ex.ToString());
        inpWaitSetResult(val1, KjString.NG_PREFIX + ex.ToString());
      }
    }

    #endregion

  }
}
