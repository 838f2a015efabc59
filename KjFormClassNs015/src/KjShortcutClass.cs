/*
 * Adds right-click context menus to a TextBox (TxtBoxShortcut) or a ComboBox (ComBoxShortcut),
 * with clipboard editing, Base64 encoding and decoding, conversion of bracketed meta text and
 * launching the selection through _env. Each constructor builds the menu once and attaches it to
 * the control. A Popup handler then enables or disables items by fixed array index every time the
 * menu opens. Base64 actions open a KjSelectForm to choose a charset and hand it the selected text
 * through set_userParam slot 0; the matching *_Ev callback receives the text back as ev.user_str,
 * converts it and shows the result. Nearly every handler wraps its body in an empty catch, so a
 * failure ends the action without a message.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Text;

using TorveNix;

namespace KjFormClassNs {
/** KjFormClassNs.TxtBoxShortcut : テキストボックスで右クリック特殊メニュー */
public class TxtBoxShortcut
{
  /// <summary>
  /// Form used as the parent and position anchor for every dialog and message box this class opens.
  /// </summary>
  private Form            _owner;
  private TextBox         _tBox;
  /// <summary>
  /// cm_Popup enables and disables entries by position in this array, so reordering or inserting
  /// items in addShortcut needs the indexes there changed too.
  /// </summary>
  private MenuItem[]      _cmItems;
  /// <summary>
  /// Shared environment object that supplies copy sounds, the execWebApp launcher and the plMngr
  /// check that gates the launch item.
  /// </summary>
  private ColorPack       _env;

/// <summary>
/// The text box must be non-null, because addShortcut assigns its ContextMenu at once.
/// </summary>
public TxtBoxShortcut( Form owner, TextBox tBox, ColorPack env ) {
  _env   = env;
  _owner = owner;
  _tBox  = tBox;
  addShortcut();
}


/** ショートカットを追加する */
private void addShortcut()
{
  // Builds the 11-entry menu and hooks the owner-draw handlers and the Popup handler; it runs
  // once, from the constructor.
  ContextMenu   cm  = new ContextMenu();

  EventHandler  ev0 = new EventHandler( clickCut );
  EventHandler  ev1 = new EventHandler( clickCopy );
  EventHandler  ev2 = new EventHandler( clickPaste );
  EventHandler  ev3 = new EventHandler( clickSelectAll );
  EventHandler  ev4 = new EventHandler( clickUndo );

  EventHandler  ev5 = new EventHandler( hdt_b64Encode );
  EventHandler  ev6 = new EventHandler( hdt_b64Decode );

  EventHandler  ev7 = new EventHandler( clickMetaConv );
  EventHandler  ev8 = new EventHandler( clickWebGo );

  // 縮小メニューの表示時に「編集禁止状態」ならメニューを削る
  _cmItems = new MenuItem[ 11 ];
  // Index layout relied on by cm_Popup: 0 Cut, 1 Copy, 2 Paste, 3 Select All, 4 Undo, 5 and 9
  // separators, 6 Base64 encode, 7 Base64 decode, 8 meta conversion, 10 launch.
  _cmItems[ 0] = new MenuItem( "[Cut] 切り取り"
    ,   ev0 );
  _cmItems[ 1] = new MenuItem( "[Copy] コピー"
    ,   ev1 );
  _cmItems[ 2] = new MenuItem( "[Paste] 貼り付け"
    ,   ev2 );
  _cmItems[ 3] = new MenuItem( "[Sel.A] 全て選択"
    ,   ev3 );
  _cmItems[ 4] = new MenuItem( "[Undo] 戻す"
    ,   ev4 );
  // A text of "-" is what sCutMenu_Measure and sCutMenu_Drawe test for to size and draw a
  // separator line instead of a text row.
  _cmItems[ 5]  = new MenuItem( "-" );
  _cmItems[ 6] = new MenuItem( "[B64 Enc] Base64エンコード"
    ,   ev5 );
  _cmItems[ 7] = new MenuItem( "[B64 Dec] Base64文字列デコード"
    ,   ev6 );
  _cmItems[ 8] = new MenuItem( "[→Uni] 選択範囲のメタ定義文字を変換"
    ,   ev7 );
  _cmItems[ 9]  = new MenuItem( "-" );
  _cmItems[10] = new MenuItem( "[Launch App] 関連するアプリを起動"
    ,   ev8 );

  int i;
  for ( i = 0; i < _cmItems.Length; i++ ) {
    // Owner-drawn items get no default painting, so both MeasureItem and DrawItem must be hooked
    // or the entries would not render.
    _cmItems[i].OwnerDraw   = true;
    _cmItems[i].MeasureItem += new
        MeasureItemEventHandler( sCutMenu_Measure );
    _cmItems[i].DrawItem    += new
        DrawItemEventHandler( sCutMenu_Drawe );
  }

  cm.MenuItems.AddRange( _cmItems );
  cm.Popup                += new EventHandler( cm_Popup );

  // Assigning replaces any context menu the text box already had.
  _tBox.ContextMenu       = cm;
}


/** コンテキストメニューは表示直前に処理を行う */
private void cm_Popup( object sender, System.EventArgs e )
{
  // In read-only mode every editing entry is disabled, and Copy, the Base64 entries and launch
  // depend only on whether something is selected; Select All (index 3) is never disabled here.
  if ( _tBox.ReadOnly ) {
     // [Cut] 切り取りと [Paste] 貼り付けを禁止する
     _cmItems[ 0].Enabled = false;
     _cmItems[ 2].Enabled = false;
     _cmItems[ 4].Enabled = false;
     _cmItems[ 8].Enabled = false;

     // 選択文字列がない場合の処理
     if ( _tBox.SelectionLength < 1 ) {
        // [Copy]           コピー
        // [Base64 Enc.]    Base64エンコード
        // [Base64 Dec       Base64文字列デコード
        // [Launch App.]    関連するアプリを起動
       _cmItems[ 1].Enabled = false;
       // Base64 encode and decode both need a selection, since their handlers read only
       // SelectedText.
       _cmItems[ 6].Enabled = false;
       _cmItems[ 7].Enabled = false;
      _cmItems[10].Enabled = false;
     } else {
       _cmItems[ 1].Enabled = true;
       _cmItems[ 6].Enabled = true;
       _cmItems[ 7].Enabled = true;
       // [Launch App.]    関連するアプリを起動
       if ( _env.plMngr != null ) {
         // Launch is offered only when _env.plMngr exists, in both the read-only and editable
         // paths.
         _cmItems[10].Enabled = true;
       } else {
         _cmItems[10].Enabled = false;
       }
     }
     // Returning here keeps the editable-mode settings below from re-enabling Cut, Paste, Undo and
     // conversion.
     return;
  }

  // [Paste] 貼り付けと [Undo] 戻すを許可する
  _cmItems[ 2].Enabled = true;
  _cmItems[ 4].Enabled = true;

  if ( _tBox.SelectionLength < 1 ) {
    // [Copy]           コピー
    // [Base64 Enc.]    Base64エンコード
    // [Base64 Dec      Base64文字列デコード
    // [Launch App.]    関連するアプリを起動
     _cmItems[ 0].Enabled = false;
     // Without a selection, Cut, Copy, Base64 and conversion are disabled; with one, they are all
     // enabled again.
     _cmItems[ 1].Enabled = false;
     _cmItems[ 6].Enabled = false;
     _cmItems[ 7].Enabled = false;
     _cmItems[ 8].Enabled = false;
     _cmItems[10].Enabled = false;
  } else {
     _cmItems[ 0].Enabled = true;
     _cmItems[ 1].Enabled = true;
     _cmItems[ 6].Enabled = true;
     _cmItems[ 7].Enabled = true;
     _cmItems[ 8].Enabled = true;
     // [Launch App.]    関連するアプリを起動
     if ( _env.plMngr != null ) {
        _cmItems[10].Enabled = true;
     } else {
        _cmItems[10].Enabled = false;
     }
  }
}


/** ショートカットを [OwnerDraw] 表示する場合、大きさを調べる */
private void sCutMenu_Measure( object o, MeasureItemEventArgs e )
{
// Sizes each item from its text in the text box's font, so the menu scales with that font.
MenuItem   item    = (MenuItem)o;
Font       f       = _tBox.Font;
SizeF      size    = e.Graphics.MeasureString( item.Text, f );

  // Separators are forced to 20 by 5 pixels so they appear as a thin gap instead of a full
  // text-height row.
  if ( item.Text.Equals( "-" ) == true ) {
    size.Width  = 20;
    size.Height = 5;
  }

  // The float size is truncated, e.g. a measured width of 57.8 becomes 57.
  e.ItemWidth   = (int)size.Width;
  e.ItemHeight  = (int)size.Height;
}

/** ショートカットを [OwnerDraw] 表示する場合、実際に描画する */
private void sCutMenu_Drawe( object o, DrawItemEventArgs e )
{
bool       selectOn = false;

MenuItem   item   = (MenuItem)o;

LinearGradientBrush br = null;

Point pFrom = new Point( e.Bounds.Left,  e.Bounds.Y );
Point pTo   = new Point( e.Bounds.Right, e.Bounds.Y );

  // The highlight gradient is used only for an item that is both selected and enabled, so a
  // disabled item under the mouse keeps the normal look.
  if ( ( e.State & DrawItemState.Selected ) == DrawItemState.Selected &&
       ( e.State & DrawItemState.Disabled ) != DrawItemState.Disabled ) {
   // マウス・オーバー時の色
   selectOn = true;
   br = new LinearGradientBrush( pFrom, pTo,
                                 Color.BlueViolet, Color.Black );
  }
  
  if ( br == null ) {
   // 通常時の色
   selectOn = false;
   br = new LinearGradientBrush( pFrom, pTo,
                                 Color.LightSkyBlue, Color.White );
  }

  if ( br != null ) {
   e.Graphics.FillRectangle( br, e.Bounds );
   // The gradient brush is created on every draw and disposed right after filling, so no GDI brush
   // is kept between draws.
   br.Dispose();
  }

  if ( item.Text.Equals( "-" ) == false ) {
    // コメント文表示
    Font f = _tBox.Font;
    // Text starts 16 pixels in, leaving room for the 12-pixel check glyph drawn at left plus 2.
    if ( ( e.State & DrawItemState.Disabled ) == DrawItemState.Disabled ) {
      // 選択禁止中のコメント色
      e.Graphics.DrawString( item.Text, f, Brushes.Gray,
                             e.Bounds.X + 16, e.Bounds.Y );
    } else if ( selectOn == true ) {
      // マウスオーバー時のコメント色
      e.Graphics.DrawString( item.Text, f, Brushes.White,
                             e.Bounds.X + 16, e.Bounds.Y );
    } else {
      // 通常のコメント色
      e.Graphics.DrawString( item.Text, f, Brushes.MidnightBlue,
                             e.Bounds.X + 16, e.Bounds.Y );
    }

    // チェック印があれば印を描く
    if ( ( e.State & DrawItemState.Checked ) == DrawItemState.Checked ) {
      System.Drawing.Rectangle rect = new Rectangle( e.Bounds.Left + 2,
                                      e.Bounds.Top + 2,  12, 12 );
      ControlPaint.DrawMenuGlyph( e.Graphics, rect,
                        MenuGlyph.Checkmark );
    }
  } else {
    // 線を描く
    PointF p0 = new PointF( e.Bounds.Left + 5,
                            e.Bounds.Y + e.Bounds.Height / 2f );
    PointF p1 = new PointF( e.Bounds.Right - 5, p0.Y );
    e.Graphics.DrawLine( Pens.DarkBlue, p0, p1 );
  }
}


/** 選択文字列をbase64エンコーディングして表示する */
private void hdt_b64Encode( Object s, EventArgs e )
{
// Opens the charset chooser for the selected text; the conversion itself happens in
// hdt_b64Encode_Ev when the chooser reports a choice.
try {

  KjString  str = new KjString( _tBox.SelectedText );
  if ( str.NOZLS == true ) return;

  KjSelectForm form;
  // The chooser appears 10 pixels right of and below the owner's top-left corner and lists the
  // entries of TextEnc.IANAcharSetTable.
  form = new KjSelectForm(
        _owner.Left + 10,  _owner.Top + 10 , _env,
        TextEnc.IANAcharSetTable,
        0, "エンコードに使用する文字セットを指定" );

  // Slot 0 carries the source text, which comes back to the callback as ev.user_str.
  form.set_userParam( 0, str.String ); // 対象文字列を渡す

  KjSelectForm.SelectOkEventHandler
        ev = new KjSelectForm.SelectOkEventHandler(
                                          this.hdt_b64Encode_Ev );
  form.addEv_OnSelectOk( ev );

  form.TopLevel = true;
  form.ShowDialog();
  // Dispose runs after ShowDialog returns, whether or not a charset was chosen.
  form.Dispose();
} catch {
} // try

}

/** selectFormから操作終了のイベントを受け取る */
private void hdt_b64Encode_Ev( Object s, SelectOkEventArgs ev )
{
  // selectName is declared outside the try so the error message at errout can still show it.
  String selectName = null;
  bool   haveError  = false;

try {
  // 選んだ選択肢
  selectName        = ev.selectedValue;

  // 注意：文字セットが選択されて渡される

  int encAlt;
  // selectName is passed by ref, so the name used from here on, in the encoder and in both
  // messages, is whatever getEncodeInt leaves in it; a negative encAlt marks a charset it could
  // not resolve.
  TextEnc.getEncodeInt( ref selectName, out encAlt, false );

  if ( encAlt < 0 ) {
    haveError = true;
    goto errout;
  }

  String encResult;
  // A null result from the encoder is treated as a failed conversion.
  encResult = EncDec.encodeToB64encoding( ev.user_str, selectName );

  if ( encResult == null ) {
     haveError = true;
     goto errout;
  }

  try {

    // The true argument keeps the data on the clipboard after the application exits.
    Clipboard.SetDataObject( encResult, true );

   _env.playWaveCopy();

  } catch {
    haveError = true;
    goto errout;
  } // try


  // The dialog shows the encoded text followed by the source text, so the user can check what was
  // converted.
  KjMessageBox.execBy_DLG( _owner, _env,
              "ok",
              @"Copied to the clipboard.",
              @"このbase64変換結果はクリップボードにコピーされています",
              "Base64: " + selectName,
              encResult +
               "\r\n\r\n\r\n" + "Source=\"" + ev.user_str + "\"",
              null,
            PopupMessage.DispMode.INFO | PopupMessage.DispMode.TO_GREEN,
            null
           );

  _tBox.Focus();
  // This return keeps the success path from falling into errout.
  return ;

// Only the three gotos above reach this label, and each sets haveError first.
errout:
  if ( haveError == true ) {
     MessageBox.Show( _owner,
          "\"" + selectName + "\" に変換できません",
          "[!] Cannot convertable to " + selectName );
    _tBox.Focus();
  }
} catch {
} // try

} // hdt_b64Encode_Ev

/** 選択文字列をb64デコーディングして表示する */
private void hdt_b64Decode( Object s, EventArgs e )
{
try {

  // selTxt keeps the original selection for the message title, while str is changed by the
  // decoding steps below.
  String selTxt = _tBox.SelectedText;
  KjString  str = new KjString( selTxt ); // 途中で破壊しないように

  if ( str.NOZLS == true ) return;

  // 文字列にデコードできるかどうか調べる
  if ( str.decodeBase64() == true ) {
      // 文字列にデコードできたので、クリップボードに送って表示する

      bool clip_sw = false;

      try {
        Clipboard.SetDataObject( str.String, true );
        clip_sw = true;

        _env.playWaveCopy();

      } catch {
      } // try clip

      // When the clipboard copy fails, the decoded text is not shown either; the handler just
      // refocuses and returns.
      if ( clip_sw == false ) {
        _tBox.Focus();
        return ;
      }

      MessageBox.Show( _owner,
             @"Decoded." + "\r\n" + @"  """ + str.String + @""" "
              + "\r\n\r\n"
              + "この変換結果はクリップボードにコピーされています。",
             @"[Base64] Decoded from """ + selTxt + @""""
           );

      _tBox.Focus();
      return ;
  } // if

  // Before asking for a charset, CR, LF, space, tab and the ideographic space U+3000 are removed,
  // so Base64 wrapped across lines becomes one run.
  str.swap_chars( "\r\n \t\u3000", "", true );
  // If only whitespace was selected, nothing is left to decode and the dialog is skipped.
  if ( str.NOZLS == true ) return ;

  // 解釈する文字セットを選択・指定してもらう仕様にするため
  // フォームを生成するように処理を書き換える

  KjSelectForm  form;
  // Decoding offers TextEnc.IANAcharSetTableEx, a different table from the one used for encoding.
  form = new KjSelectForm(
                 _owner.Left + 10,  _owner.Top + 10, _env,
                 TextEnc.IANAcharSetTableEx,
                 0, "Choose Charset: 解釈する文字セットを指定" );

  form.set_userParam( 0, str.String ); // 対象文字列を渡す

  KjSelectForm.SelectOkEventHandler
        ev = new KjSelectForm.SelectOkEventHandler(
                                          this.hdt_b64Decode_Ev );
  form.addEv_OnSelectOk( ev );

  form.TopLevel = true;
  form.ShowDialog();

  _tBox.Focus();
} catch {
} // try

}

/** selectFormから操作終了のイベントを受け取る */
private void hdt_b64Decode_Ev( Object s, SelectOkEventArgs ev )
{
// res ends up as either the decoded text or an error line, and errout shows it in both cases.
String res = null;

try {
  byte[] decBuf = null;

  try {
    // The whole string is tried first; a FormatException is swallowed and leaves decBuf null.
    decBuf = Convert.FromBase64String( ev.user_str );
  } catch {}

  if ( decBuf == null ) {
    // 「,」や「）」が残っている場合、破棄して再チャレンジする
    KjString    str = new KjString( ev.user_str );
    // Retry loop, up to 128 passes, asking str.substring for all but the last character each time;
    // e.g. "QUJD)," fails, then "QUJD)" fails, then "QUJD" decodes to the three bytes 41 42 43.
    for ( int lpc = 0; lpc < 128; lpc++ ) {
      try {
        decBuf = Convert.FromBase64String( str.String );
      } catch {}
      if ( decBuf != null ) break;
      str.substring( 0, str.Length - 1, true );
      // Stops once the trimmed string reports NOZLS, so it never tries to decode with nothing
      // left.
      if ( str.NOZLS == true ) break;
    }

    // デコードできない
    if ( decBuf == null ) {
        res = "[?] " + "base64デコードできません" + "\r\n\r\n"
          + ev.user_str;
        goto errout;
    }
  }

  // The chosen charset name is resolved to an Encoding and applied to the raw bytes; a failing
  // GetString leaves res null.
  Encoding enc = TextEnc.getEncoding( ev.selectedValue );
  try {
    res     = enc.GetString( decBuf );
  } catch {}

  if ( res == null ) {
      res   = "[?] " + "\"" + ev.selectedValue + "\"" + " " +
              "ではデコードできません";
  }

// Reached by the goto and by falling through, so the message box always shows either the decoded
// text or the error text in res.
errout:
  {
    KjMessageBox  form;

    form = new KjMessageBox( _owner.Left + 10,  _owner.Top + 10, _env,
                             "ok",
                             "From base64 to " + ev.selectedValue,
                             "Decoded as \"" + ev.selectedValue + "\"",
                             "デコード内容",
                             res, null );
    form.TopLevel = true;
    form.ShowDialog( _owner );
  }

} catch {
} // try

}

// 以下コールバック

private void clickCut( Object s, EventArgs e )
{
try {
  // Cut runs only with a selection, so an empty cut leaves the clipboard unchanged.
  if ( _tBox.SelectionLength > 0 ) _tBox.Cut();
} catch {
} // try

}

private void clickCopy( Object s, EventArgs e )
{
try {
  if ( _tBox.SelectionLength < 1 ) return ;

  _tBox.Copy();
  // _env is checked for null only here; other handlers call it directly.
  if ( _env != null ) _env.playWaveCopy();
} catch {
} // try

}

private void clickSelectAll( Object s, EventArgs e )
{
try {
  _tBox.SelectAll();
} catch {
} // try

}

private void clickPaste( Object s, EventArgs e )
{
try {
  // Paste is skipped unless the clipboard holds text.
  if ( Clipboard.GetDataObject().
                 GetDataPresent( DataFormats.Text ) == false ) return ;

  // 選択文字列がある場合は、その位置に挿入したことになるので位置調整する
  if ( _tBox.SelectionLength > 0 ) {
    // The selection is collapsed to its end, so paste inserts after it instead of replacing it;
    // e.g. start 3 and length 2 put the caret at 5.
    _tBox.Select( _tBox.SelectionStart + _tBox.SelectionLength, 0 );
  }

  _tBox.Paste();

} catch {
} // try

}

private void clickUndo( Object s, EventArgs e )
{
try {
// ClearUndo after Undo empties the undo buffer, so a second Undo cannot restore the text that was
// just undone.
if ( _tBox.CanUndo == true ) {
   _tBox.Undo();
   _tBox.ClearUndo();
}
} catch {
} // try

}

private void clickMetaConv( Object s, EventArgs e )
{
try {
  if ( _tBox.SelectionLength < 1 ) return ;

  String  str = _tBox.SelectedText;

  if ( KjString.isNOZLS( str ) == true ) return ;
  // Returns unless the selection contains '[' or ']', so text without brackets is never sent to
  // convUnicodeChar.
  if ( ( str.IndexOf( '[' ) < 0 ) && ( str.IndexOf( ']' ) < 0 ) ) return ;

  String res;
  res   = KjString.convUnicodeChar( str );
  // A null result is treated as an empty string, so the selection would be removed.
  if ( res == null ) res = "";
  // If conversion changes nothing, the text and the clipboard are left untouched.
  if ( str.Equals( res ) == true ) return ;

  try {

    // Replaces the selection through the clipboard; the cut first puts the original there, then it
    // is overwritten with res, which stays on the clipboard afterwards.
    _tBox.Cut();
    Clipboard.SetDataObject( res, true );
    _env.playWaveCopy();
   _tBox.Paste();
  } catch {
    // If the clipboard route throws, the converted text is written straight into the selection.
    _tBox.SelectedText = res;
  } // try

} catch {
} // try

}

/** 文字列タグをWebで解釈して実行する */
private void clickWebGo( Object s, EventArgs e )
{
try {
  // The selection is trimmed with KjString.SpCrLfChars before being passed to _env.execWebApp.
  KjString  str = new KjString( _tBox.SelectedText );
  str.Trim( null, KjString.SpCrLfChars );

  // プラグインマネージャで開く
  _env.execWebApp( str.String, true );

} catch {
} // try

}
} // class TxtBoxShortcut



/** KjFormClassNs.ComBoxShortcut : コンボボックスで右クリック特殊メニュー */
public class ComBoxShortcut
{
  /// <summary>
  /// Same roles as in TxtBoxShortcut, but with no Undo entry, so the index layout differs.
  /// </summary>
  private Form            _owner;
  private ComboBox        _comBox;
  private MenuItem[]      _cmItems;
  private ColorPack       _env;

public ComBoxShortcut( Form owner, ComboBox comBox, ColorPack env ) {
  _env    = env;
  _owner  = owner;
  _comBox = comBox;
  addShortcut();
}

/// <summary>
/// Optional logger; while it is unset, log and eLog write nothing.
/// </summary>
TorveNix.DbgLog _log = null;
public  TorveNix.DbgLog  Log { set { _log = value; }}
/// <summary>
/// Log lines are prefixed with the class tag, and error lines also with "[!]".
/// </summary>
private void log( string str ) {
  if ( _log == null ) return ;
  _log.wLog( "[ComBoxShortcut]" + str );
}
private void eLog( string str ) {
  if ( _log == null ) return ;
  _log.wLog( "[!][ComBoxShortcut]" + str );
}



/** ショートカットを追加する */
private void addShortcut()
{
  // Builds the 10-entry menu with default drawing; there is no Undo item, because the handlers
  // below edit Text directly.
  ContextMenu   cm  = new ContextMenu();

  EventHandler  ev0 = new EventHandler( clickCut );
  EventHandler  ev1 = new EventHandler( clickCopy );
  EventHandler  ev2 = new EventHandler( clickPaste );
  EventHandler  ev3 = new EventHandler( clickSelectAll );

  EventHandler  ev5 = new EventHandler( hdt_b64Encode );
  EventHandler  ev6 = new EventHandler( hdt_b64Decode );

  EventHandler  ev7 = new EventHandler( clickMetaConv );

  EventHandler  ev8 = new EventHandler( clickWebGo );


  // 縮小メニューの表示時に「編集禁止状態」ならメニューを削る
  _cmItems = new MenuItem[ 10 ];
  // Index layout relied on by cm_Popup: 0 Cut, 1 Copy, 2 Paste, 3 Select All, 4 and 8 separators,
  // 5 Base64 encode, 6 Base64 decode, 7 meta conversion, 9 web access.
  _cmItems[ 0] = new MenuItem( "[Cut] 切り取り"
    ,   ev0 );

  _cmItems[ 1] = new MenuItem( "[Copy] コピー"
    ,   ev1 );

  _cmItems[ 2] = new MenuItem( "[Paste] 貼り付け"
    ,   ev2 );

  _cmItems[ 3] = new MenuItem( "[Sel.A] 全て選択"
    ,   ev3 );

  _cmItems[ 4]  = new MenuItem( "-" );

  _cmItems[ 5] = new MenuItem( "[B64 Enc] Base64エンコード"
    ,   ev5 );

  _cmItems[ 6] = new MenuItem( "[B64 Dec] Base64文字列デコード"
    ,   ev6 );

  _cmItems[ 7] = new MenuItem( "[→Uni] 選択範囲のメタ定義文字を変換"
    ,   ev7 );

  _cmItems[ 8]  = new MenuItem( "-" );

  _cmItems[ 9] = new MenuItem( "[http://] Webブラウザでアクセス"
    ,   ev8 );

  int i;
  for ( i = 0; i < _cmItems.Length; i++ ) {
    // OwnerDraw is set false, so Windows draws these items and no measure or draw handlers are
    // needed.
    _cmItems[i].OwnerDraw   = false;
  }

  cm.MenuItems.AddRange( _cmItems );
  cm.Popup         += new EventHandler( cm_Popup );

  _comBox.ContextMenu    = cm;
}


/** コンテキストメニューは表示直前に処理を行う */
private void cm_Popup( object sender, System.EventArgs e )
{
  // A DropDownList combo has no editable text, so Cut, Paste and conversion are disabled, while
  // Copy, Base64 and web access depend on the selection.
  if ( _comBox.DropDownStyle == ComboBoxStyle.DropDownList ) {
     // [Cut] 切り取りと [Paste] 貼り付けを禁止する
     _cmItems[ 0].Enabled = false;
     _cmItems[ 2].Enabled = false;
     _cmItems[ 7].Enabled = false;
     if ( _comBox.SelectionLength < 1 ) {
        // [Copy]           コピー
        // [Base64 Enc.]    Base64エンコード
        // [Base64 Dec      Base64文字列デコード
        // [Launch App.]    関連するアプリを起動
       _cmItems[ 1].Enabled = false;
       _cmItems[ 5].Enabled = false;
       _cmItems[ 6].Enabled = false;
      _cmItems[ 9].Enabled = false;
     } else {
       _cmItems[ 1].Enabled = true;
       _cmItems[ 5].Enabled = true;
       _cmItems[ 6].Enabled = true;
       // [Launch App.]    関連するアプリを起動
       if ( _env.plMngr != null ) {
         _cmItems[ 9].Enabled = true;
       } else {
         _cmItems[ 9].Enabled = false;
       }
     }
     return;
  }

  // [Paste] 貼り付けを許可する
  _cmItems[ 2].Enabled = true;

  if ( _comBox.SelectionLength < 1 ) {
    // [Copy]           コピー
    // [Base64 Enc.]    Base64エンコード
    // [Base64 Dec      Base64文字列デコード
    // [Launch App.]    関連するアプリを起動
     _cmItems[ 0].Enabled = false;
     _cmItems[ 1].Enabled = false;
     _cmItems[ 5].Enabled = false;
     _cmItems[ 6].Enabled = false;
     _cmItems[ 7].Enabled = false;
     _cmItems[ 9].Enabled = false;
  } else {
     _cmItems[ 0].Enabled = true;
     _cmItems[ 1].Enabled = true;
     _cmItems[ 5].Enabled = true;
     _cmItems[ 6].Enabled = true;
     _cmItems[ 7].Enabled = true;
     // [Launch App.]    関連するアプリを起動
     if ( _env.plMngr != null ) {
        _cmItems[ 9].Enabled = true;
     } else {
        _cmItems[ 9].Enabled = false;
     }
  }
} // cm_Popup

/** 選択文字列をbase64エンコーディングして表示する */
private void hdt_b64Encode( Object s, EventArgs e )
{
try {

  // Same flow as TxtBoxShortcut.hdt_b64Encode, using the combo box's selected text.
  KjString  str = new KjString( _comBox.SelectedText );
  if ( str.NOZLS == true ) return;

  KjSelectForm form;
  form = new KjSelectForm(
        _owner.Left + 10,  _owner.Top + 10 , _env,
        TextEnc.IANAcharSetTable,
        0, "エンコードに使用する文字セットを指定" );

  form.set_userParam( 0, str.String ); // 対象文字列を渡す

  KjSelectForm.SelectOkEventHandler
        ev = new KjSelectForm.SelectOkEventHandler(
                                          this.hdt_b64Encode_Ev );
  form.addEv_OnSelectOk( ev );

  form.TopLevel = true;
  form.ShowDialog();
} catch {
} // try

  return;
} // hdt_b64Encode

/** selectFormから操作終了のイベントを受け取る */
private void hdt_b64Encode_Ev( Object s, SelectOkEventArgs ev )
{
  String selectName = null;
  bool   haveError  = false;

try {
  // 選んだ選択肢
  selectName        = ev.selectedValue;

  // 注意：文字セットが選択されて渡される

  int encAlt;
  // As in the TextBox version, getEncodeInt may rewrite selectName, and a negative encAlt is
  // reported as a failed conversion.
  TextEnc.getEncodeInt( ref selectName, out encAlt, false );

  if ( encAlt < 0 ) {
    haveError = true;
    goto errout;
  }

  String encResult;
  encResult = EncDec.encodeToB64encoding( ev.user_str, selectName );

  if ( encResult == null ) {
     haveError = true;
     goto errout;
  }

  try {

    // The encoded text stays on the clipboard after the application exits because of the true
    // argument.
    Clipboard.SetDataObject( encResult, true );

   _env.playWaveCopy();

  } catch {
    haveError = true;
    goto errout;
  } // try

  KjMessageBox.execBy_DLG( _owner, _env,
              "ok",
              @"Copied to the clipboard.",
              @"このbase64変換結果はクリップボードにコピーされています",
              "Base64: " + selectName,
              encResult +
               "\r\n\r\n\r\n" + "Source=\"" + ev.user_str + "\"",
              null,
            PopupMessage.DispMode.INFO | PopupMessage.DispMode.TO_GREEN,
            null );

  _comBox.Focus();
  return ;

errout:
  if ( haveError == true ) {
     MessageBox.Show( _owner,
          "\"" + selectName + "\" に変換できません",
          "[!] Cannot convertable to " + selectName );
    _comBox.Focus();
  }
} catch {
} // try

  return;
} // hdt_b64Encode_Ev

/** 選択文字列をb64デコーディングして表示する */
private void hdt_b64Decode( Object s, EventArgs e )
{
try {

  String selTxt = _comBox.SelectedText;
  // selTxt is kept for the message title, while str is changed by decoding and whitespace
  // stripping.
  KjString  str = new KjString( selTxt ); // 途中で破壊しないように

  if ( str.NOZLS == true ) return;

  // 文字列にデコードできるかどうか調べる
  if ( str.decodeBase64() == true ) {
      // 文字列にデコードできたので、クリップボードに送って表示する

      bool clip_sw;
      clip_sw = false;

      try {
        Clipboard.SetDataObject( str.String, true );
        clip_sw   = true;

        _env.playWaveCopy();

      } catch {
      } // try clip

      if ( clip_sw == false ) {
        _comBox.Focus();
        return ;
      }

      MessageBox.Show( _owner,
             @"Decoded." + "\r\n" + @"  """ + str.String + @""" "
              + "\r\n\r\n"
              + "この変換結果はクリップボードにコピーされています。",
             @"[Base64] Decoded from """ + selTxt + @""""
           );

      _comBox.Focus();
      return ;
  } // if

  // Removes CR, LF, space, tab and U+3000 before the charset dialog, as in the TextBox version.
  str.swap_chars( "\r\n \t\u3000", "", true );
  if ( str.NOZLS == true ) return ;

  // 解釈する文字セットを選択・指定してもらう仕様にするため
  // フォームを生成するように処理を書き換える

  KjSelectForm  form;
  form = new KjSelectForm(
                 _owner.Left + 10,  _owner.Top + 10, _env,
                 TextEnc.IANAcharSetTableEx,
                 0, "Choose Charset: 解釈する文字セットを指定" );

  form.set_userParam( 0, str.String ); // 対象文字列を渡す

  KjSelectForm.SelectOkEventHandler
        ev = new KjSelectForm.SelectOkEventHandler(
                                          this.hdt_b64Decode_Ev );
  form.addEv_OnSelectOk( ev );

  form.TopLevel = true;
  form.ShowDialog();

  _comBox.Focus();
} catch {
} // try

  return;
} // hdt_b64Decode

/** selectFormから操作終了のイベントを受け取る */
private void hdt_b64Decode_Ev( Object s, SelectOkEventArgs ev )
{
  String res = null;

try {
  byte[] decBuf = null;

  try {
    decBuf = Convert.FromBase64String( ev.user_str );
  } catch {}

  // Same trailing-character retry as TxtBoxShortcut.hdt_b64Decode_Ev, up to 128 passes.
  if ( decBuf == null ) {
    // 「,」や「）」が残っている場合、破棄して再チャレンジする
    KjString    str = new KjString( ev.user_str );
    for ( int lpc = 0; lpc < 128; lpc++ ) {
      try {
        decBuf = Convert.FromBase64String( str.String );
      } catch {}
      if ( decBuf != null ) break;
      str.substring( 0, str.Length - 1, true );
      if ( str.NOZLS == true ) break;
    }

    // デコードできない
    if ( decBuf == null ) {
        res = "[?] " + "base64デコードできません" + "\r\n\r\n"
          + ev.user_str;
        goto errout;
    }
  }

  // The decoded bytes are read with the chosen charset; a failure becomes an error line in res.
  Encoding enc = TextEnc.getEncoding( ev.selectedValue );
  try {
    res     = enc.GetString( decBuf );
  } catch {}

  if ( res == null ) {
      res   = "[?] " + "\"" + ev.selectedValue + "\"" + " " +
              "ではデコードできません";
  }

errout:
  {
    KjMessageBox  form;

    form = new KjMessageBox( _owner.Left + 10,  _owner.Top + 10, _env,
                             "ok",
                             "From base64 to " + ev.selectedValue,
                             "Decoded as \"" + ev.selectedValue + "\"",
                             "デコード内容",
                             res, null );
    form.TopLevel = true;
    form.ShowDialog( _owner );
  }

} catch {
} // try

  return;
}

// 以下コールバック

private void clickCut( Object s, EventArgs e )
{
  // Cut, copy and paste are done by hand on Text with SelectionStart and SelectionLength, instead
  // of relying on the control.
  textCut_comBox();
}

/** コンボボックス内のテキストの切り取り */
private void textCut_comBox() // comBoxのテキスト面と選択範囲情報を使用する
{
try {
  if ( _comBox.SelectionLength > 0 ) {
      // 切り取る文字列を切り分ける
      // 切り取られた文字列はクリップボードにコピーする
      // 切り分けた残りを連結してテキストボックスに書き込む

      KjString   text = new KjString( _comBox.Text );

      // 切り取る文字列を切り分ける
      String cutter = text.substring( _comBox.SelectionStart,
                                     _comBox.SelectionLength );
      Clipboard.SetDataObject( cutter, true );

      String text0;
      text0 = text.substring( 0,
                              _comBox.SelectionStart );
      String text1;
      text1 = text.substring( _comBox.SelectionStart
                             + _comBox.SelectionLength );

      // Writing Text replaces the whole combo text with the remaining parts.
      _comBox.Text = text0 + text1;
  }

} catch {
} // try

  return;
} // textCut_comBox

/** コンボボックス内のテキストの複写 */
private void textCopy_comBox() // comBoxのテキスト面と選択範囲情報を使用する
{
try {
  if ( _comBox.SelectionLength > 0 ) {
      // 選択範囲の文字列をクリップボードにコピーする

      KjString   text = new KjString( _comBox.Text );

      // 複写する文字列を切り分ける
      String cutter = text.substring( _comBox.SelectionStart,
                                      _comBox.SelectionLength );

      // Only the selected span is copied; an empty selection leaves the clipboard unchanged.
      Clipboard.SetDataObject( cutter, true );
  }

} catch {
} // try

  return;
} // textCopy_comBox

private void clickCopy( Object s, EventArgs e )
{
try {
  textCopy_comBox();
  // The copy sound plays even when nothing was selected, because textCopy_comBox returns quietly
  // in that case.
  if ( _env != null ) _env.playWaveCopy();
} catch {
} // try

  return;
}

private void clickSelectAll( Object s, EventArgs e )
{
try {
  _comBox.SelectAll();

} catch {
} // try

  return;
}

private void clickPaste( Object s, EventArgs e )
{
  textPaste_comBox();
}

/** 選択箇所にクリップボードのテキストを挿入する */
private void textPaste_comBox()
{
// 選択箇所がコントロール上のステートに横着して
// 文字列を直接挿入するため、クリップボードに転送した文字を
// 取り出す
try {

  KjString     str;
  // Reads the clipboard text as a KjString; if it reports NOZLS, nothing is inserted.
  str = KjFormCls.getClipboard( null );
  if ( str.NOZLS == true ) return;

  int    selPos = _comBox.SelectionStart;
  // Negative selection values are clamped to 0 before they are used as string positions.
  if ( selPos < 0 ) selPos = 0;
  int    selLen = _comBox.SelectionLength;
  if ( selLen < 0 ) selLen = 0;

  // Inserts after the selection instead of replacing it; e.g. "abcdef" with start 1 and length 2
  // gives pos 3, and the result is "abc" + clip + "def".
  int   pos = selPos + selLen;

  KjString    nowTxt = new KjString( _comBox.Text );
  String      w0, w1;

  w0 = nowTxt.substring( 0, pos );
  w1 = nowTxt.substring( pos );

  _comBox.Text = w0 + str.String + w1;

} catch {
} // try

  return;
} // textPaste_comBox

private void clickMetaConv( Object s, EventArgs e )
{
try {
  if ( _comBox.SelectionLength < 1 ) return ;

  String  str = _comBox.SelectedText;

  if ( KjString.isNOZLS( str ) == true ) return ;
  if ( ( str.IndexOf( '[' ) < 0 ) && ( str.IndexOf( ']' ) < 0 ) ) return ;

  String res;
  res   = KjString.convUnicodeChar( str );
  if ( res == null ) res = "";
  if ( str.Equals( res ) == true ) return ;

  try {
    // The selection is cut before pasting, and the caret is put back where the cut began, so
    // textPaste_comBox inserts the converted text from the clipboard at that position.
    int cutStart = _comBox.SelectionStart;
    // textCut_comBox rewrites Text, so cutStart is read before the cut and used afterwards to put
    // the caret back.
    textCut_comBox();
    _comBox.Select( cutStart, 0 );
    // Loading res into the clipboard is how textPaste_comBox gets the converted text, which stays
    // on the clipboard afterwards.
    Clipboard.SetDataObject( res, true );
    _env.playWaveCopy();
    textPaste_comBox();
  } catch {
  } // try

} catch {
} // try

  return;
} // clickMetaConv

/** 文字列タグをWebで解釈して実行する */
private void clickWebGo( Object s, EventArgs e )
{
  // Unlike the TextBox version, the selection is not trimmed and there is no try block, so an
  // exception from execWebApp is not caught here.
  String str = _comBox.SelectedText;
  // Selections shorter than 7 characters are ignored, e.g. a 6-character selection does nothing.
  if ( str.Length < 7 ) return ;

  // プラグインマネージャで開く
  _env.execWebApp( str, true );
}

} // class ComBoxShortcut
}
