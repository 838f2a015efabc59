/*
 * Drives the posting tab of the main form: it remembers one hashtag per account and a recent-tag
 * list kept in tags.txt, sends a direct message built from composed text and explains failures,
 * and shows or edits per-tab AutoQuote presets for the F6–F8 keys. Tag lookups and updates share
 * the _tagInfo table under its SyncRoot lock, while combo-box item changes go through execDlg_p1
 * as dialog callbacks. A direct message is checked, URL-encoded and posted, and a successful reply
 * is bound into the account's DM tab. AutoQuote editing runs in stages: an input form for account,
 * comment and location, then a worker step on confirmation, then a text editor for replacement
 * rules opened through execDlg_p2.
 */
using TorveNix;
using KjFormClassNs;
using KjTcpIp;
using oAuthTwit;
using KjFormTextBoxNs;

using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace twitteryGirls
{
    ////////// （ツイートの）投稿や引用を行なうタブを含む
    public partial class twGirlsForm : Form
    {
        /// <summary>
        /// Shows the tag remembered for the chosen account in the tag box, or the "(タグ)"
        /// placeholder when none is stored. An account text that yields no screen name leaves the
        /// box unchanged, and any exception is swallowed so a bad selection never disrupts the
        /// form.
        /// </summary>
        private void writeTab_accountCbox_SelectedIndexChanged(object sender, EventArgs e)
        {
            try {
                string my_scrname = ScreenNameFilter.convToScrname( writeTab_accountCbox.Text );
                if( string.IsNullOrEmpty( my_scrname ) ) return;
                string tag = tagInfo_get( my_scrname );
                if( tag == null ) tag = "(タグ)";
                writeTab_tagCombox.Text = tag;
            } catch { }
        }

        /// <summary>
        /// Looks up the tag stored for an account. Keys are lower-cased with the invariant culture,
        /// so "Alice" and "alice" share one entry. The read happens under the table's SyncRoot
        /// lock, and a missing key or any exception gives null.
        /// </summary>
        private string tagInfo_get( string my_scrname )
        {
            try {
                my_scrname = my_scrname.ToLower( CultureInfo.InvariantCulture );
                string rtn = null;
                lock( _tagInfo.SyncRoot ) {
                    if( ! _tagInfo.Contains( my_scrname ) ) return null;
                    rtn = _tagInfo[ my_scrname ] as string;
                }
                return rtn;
            } catch { return null; }
        }
        /// <summary>
        /// Stores or clears an account's tag. The old entry is always removed first, and a new one
        /// is written only for a non-empty tag, so passing null or "" deletes the account's tag. A
        /// non-empty tag is also pushed into the recent-tag list through execDlg_p1.
        /// </summary>
        private void tagInfo_add( string my_scrname, string tag )
        {
            try {
                my_scrname = my_scrname.ToLower( CultureInfo.InvariantCulture );
                lock( _tagInfo.SyncRoot ) {
                    if( _tagInfo.Contains( my_scrname ) ) _tagInfo.Remove( my_scrname );
                    if( ! string.IsNullOrEmpty( tag ) ) _tagInfo[ my_scrname ] = tag;
                }

                if( ! string.IsNullOrEmpty( tag ) ) execDlg_p1( dlg_tagInfo_add, tag );
            } catch { }
        }
        /// <summary>
        /// Moves a tag to the end of the tag combo box's items. An existing copy is removed before
        /// adding, so each tag appears once and the one used last sits last.
        /// </summary>
        private void dlg_tagInfo_add( object _tag )
        {
            try {
                if( writeTab_tagCombox.Items.Contains( _tag ) ) writeTab_tagCombox.Items.Remove( _tag );
                writeTab_tagCombox.Items.Add( _tag );
            } catch { }
        }
        /// <summary>
        /// Writes the recent tags to tags.txt in TwitDir, replacing the file. Only items starting
        /// with '#' are kept, and if none qualify the existing file is left untouched.
        /// </summary>
        private void tagInfo_Save()
        {
            try {
                StringUtil su = new StringUtil( null, 0 );
                string sx;
                foreach( object ia in writeTab_tagCombox.Items ) {
                    sx = ia as string;
                    if( string.IsNullOrEmpty( sx ) ) continue;
                    if( sx[ 0 ] != '#' ) continue;
                    su.add( sx );
                }

                if( su.Length < 1 ) return;

                KjLog log = new KjLog( TwitDir + "\\tags.txt", false );
                if( !log.writeText_openAfresh( null, true ) ) return;

                // At most 32 tags are written, taken from the end of the collected list, where
                // dlg_tagInfo_add places the latest tags. The loop stops early when getTail
                // returns false.
                for( int ib = 0; ib < 32; ib++ ) {
                    string ca = null;
                    int snx = su.NullIndex;
                    if( !su.getTail( true, ref ca, ref snx ) ) break;
                    log.writeText_one( ca );
                }
                log.Close();
            } catch { }
        }
        /// <summary>
        /// Empties the tag box and returns focus to it so a new tag can be typed.
        /// </summary>
        private void tagInfo_clearTagBoxClicked( object sender, EventArgs e )
        {
            writeTab_tagCombox.Text = "";
            writeTab_tagCombox.Focus();
        }
        private void writeTab_tagCombox_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Fills the tag combo box from tags.txt in file order, skipping items already present.
        /// Only newly added items count toward the limit of 16, so duplicates in the file do not
        /// use up slots. A missing or unreadable file is absorbed by the catch.
        /// </summary>
        private void tagInfo_Load()
        {
            try {
                string sx;
                KjLog log = new KjLog( TwitDir + "\\tags.txt", false );
                StringUtil su = log.readFile_flags( KjLog.rMode.line_filtered, 0 );
                int count = 0;
                while( (sx = su.getTop( true )) != null ) {
                    if( !writeTab_tagCombox.Items.Contains( sx ) ) {
                        writeTab_tagCombox.Items.Add( sx );
                        count++;
                    }
                    if( count >= 16 ) break;
                }
                log.Close();
            } catch { }
        }

        private void directMessagesNew_th( object[] prm )
        {
            string mn = "[directMessagesNew_th]";
            string xml, ms;
            oAuthTwitter my = null;
            const string _apiName = "http://api.twitter.com/1/direct_messages/new.xml";
            try {
                if( DebugNow ) log( mn + KjString.str_Enter );
                Thread.Sleep( 0 );

                string my_scrname = ScreenNameFilter.convToScrname( prm[ 0 ] as string );
                bool smode = (bool)prm[ 1 ];
                KjString ks = new KjString( prm[ 2 ] as string );
                // An empty text argument means the compose box is used instead. Leading and
                // trailing spaces and line breaks are removed before the emptiness check, so
                // whitespace-only text counts as empty.
                if( ks.NOZLS ) ks.String = writeTab_msgTbox.Text;
                ks.Trim( null, KjString.SpCrLfChars );
                if( ks.NOZLS ) {
                    showUserMessage_cft( null, "@" + my_scrname + ": 空メッセージ", true );
                    log( mn + KjString.str_End );
                    return;
                }
                // The sender must be a known account that is logged in. Otherwise the user is told
                // and focus goes back to the account box so another account can be picked.
                AccountContainer ac = MyAccounts.get_AccountContainer_alt( my_scrname, false );
                if( ac == null ) {
                    eLog( mn + " No AccountContainer for " + my_scrname );
                    MessageBox.Show(
                        this, "不明なアカウント「" + my_scrname + "」"
                    );
                    writeTab_accountCbox.Focus();
                    return;
                }
                my = ac.get_oAuthTwitter();
                if( my == null ) {
                    MessageBox.Show(
                        this, "ログインしていません「" + my_scrname + "」"
                    );
                    writeTab_accountCbox.Focus();
                    return;
                }

                // parse
                if( ks[ 0 ] != '@' ) {
                    // Every rejected recipient format puts "@*** " in front of the compose box
                    // text, showing where the recipient belongs while keeping what was typed.
                    ms = "DM宛先不明：「@宛先+スペース+本文」で記述してください。";
                    showUserMessage_cft( ms, ms, false );
                    writeTab_msgTbox.Text = "@*** " + writeTab_msgTbox.Text;
                    log( mn + KjString.str_End + "(" + ms + ")" );
                    return;
                }

                int snx = -1;
                // The recipient ends at the first space or line break. Text with no such separator
                // has no body, so it is rejected.
                if( (snx = ks.indexOfAny( KjString.SpCrLfString, 0 )) < 0 ) {
                    ms = "DM宛先不明：「@宛先+スペース+本文」で記述してください。";
                    showUserMessage_cft( ms, ms, false );
                    writeTab_msgTbox.Text = "@*** " + writeTab_msgTbox.Text;
                    log( mn + KjString.str_End + "(" + ms + ")" );
                    return;
                }
                // The characters between '@' and that separator are taken as the recipient. Names
                // longer than 16 characters are refused, and the next check allows only ASCII
                // letters, digits and underscore.
                string _tiScrname = ks.substring( 1, snx - 1, false );
                if( _tiScrname.Length > 16 ) {
                    ms = "DM宛先不明：「@宛先+スペース+本文」で記述してください。";
                    showUserMessage_cft( ms, ms, false );
                    writeTab_msgTbox.Text = "@*** " + writeTab_msgTbox.Text;
                    log( mn + KjString.str_End + "(" + ms + ")" );
                    return;
                }
                if( !EncDec.isAZaz09ASCII( _tiScrname, new char[] { '_' } ) ) {
                    ms = "DM宛先不明：「@" + _tiScrname + "」は正しい宛先ではありません。";
                    showUserMessage_cft( ms, ms, false );
                    log( mn + KjString.str_End + "(" + ms + ")" );
                    return;

                }
                // Drops the recipient prefix so only the body remains. After trimming, a body over
                // 140 characters is refused before any request is made.
                ks.substring( snx, true );
                // trim
                ks.Trim( null, KjString.SpCrLfChars );
                if( ks.Length > 140 ) {
                    showUserMessage_cft( ac.LongName + ": 長過ぎるメッセージ", null, false );
                    log( mn + KjString.str_End );
                    return;
                }
                // tweet
                string sMsg = ks.String;
                // sMsg keeps the plain body for the confirmation message, because ks itself is
                // URL-encoded as UTF-8 here and ks.String then goes into the post data.
                ks.UrlEncodeX( "UTF-8", true, "-_.~", true, "%20" );
                string post = "screen_name=" + _tiScrname + "&text=" + ks.String;


                int eic = 0;
                // The request result is a string. A result starting with NG_PREFIX signals
                // failure, and useLatter followed by useFormer cut it down to the middle code in
                // the format noted below, which errorResultCodeStr then explains.
                xml = my.oAuthWebRequest( oAuthTwitter.Method.POST, _apiName, post, ref eic );
                log( mn + " resp:" + KjString.CrLf + xml );
                if( xml.StartsWith( KjString.NG_PREFIX, StringComparison.Ordinal ) ) {
                    KjString ke = new KjString( xml );
                    ke.useLatter( ':' );
                    ke.useFormer( ':' ); // error:1234:NG
                    string emsx = null;
                    // The long explanation is built only when smode is set. It adds the meaning of
                    // the code and the server's error text, and when that text says the recipient
                    // does not follow the sender, a sentence naming both accounts.
                    if( smode ) {
                        emsx = "【" + ac.LongName + "】 DM送信でエラーです。" + " "+ke+" "
                            + errorResultCodeStr( ke.String ) + KjString.CrLf;
                        string expl = getErrorTagContents( xml );
                        emsx += expl;
                        if( expl.StartsWith( "You cannot send messages to users who are not following you",
                            StringComparison.OrdinalIgnoreCase ) )
                        {
                            emsx = emsx + "@" + _tiScrname + " は @" + ac.ScreenName +
                                " をフォローしていないので、@" + ac.ScreenName + " からはDMは送れません。";

                        }
                        if( DebugNow ) emsx = emsx + "[DEBUG]" + xml;

                    }

                    // The short status line is always shown, whether or not a long explanation was
                    // built.
                    showUserMessage_cft( emsx, ac.LongName + ": DM Error " + ke
                        + " " + errorResultCodeStr( ke.String ),
                        false );
                    log( mn + KjString.str_End );
                    return;
                }
                // sendOk becomes true only when the reply contains a direct_message element and
                // binding it into the DM tab returns a string starting with OK_PREFIX. Every other
                // path ends in the SendError report below.
                bool sendOk = false;
                KjString ks1 = new KjString( xml );
                xml = ks1.Xml_getElement( "direct_message", null );
                if( string.IsNullOrEmpty( xml ) ) {
                    eLog( mn + " direct_message tag NotFound in reply:" + KjString.CrLf + ks1.String );
                }
                else {
                    ks1.String = xml;
                    // The DM tab for this account is found by Cmd_DM plus the account's long name,
                    // and the sent message is added to it as timeline data.
                    string tgtName = Cmd_DM + ac.LongName;
                    string _pageIdStr = targetTab_get_pageIdStr( tgtName );
                    if( DebugNow )
                        log( mn + " targetTab_get_pageIdStr(" + tgtName + ") returned " + _pageIdStr );
                    twRecvInfo recvInfo = new twRecvInfo( this );
                    recvInfo.add( _pageIdStr,
                        resultMsg.Timeline,
                        ac.ScreenName, ks1.String,
                        ac.LongName );
                    xml = recvInfo.Bind( ac.LongName + ": Send DM" );
                    if( xml.StartsWith( KjString.OK_PREFIX, StringComparison.Ordinal ) ) sendOk = true;

                    xml = ac.LongName + ": DM is Sent to @" + _tiScrname + "  " +
                        KjTime.convTicksToString( -1, "" );
                    string disp0 = null;
                    // With smode set, the confirmation also shows the plain message body below a
                    // blank line.
                    if( smode ) disp0 = xml + KjString.CrLf + KjString.CrLf + sMsg;

                    if( sendOk ) showUserMessage_cft( true, disp0, xml,
                        false, null,
                        null, null );

                }
                if( !sendOk ) {
                    xml = ac.LongName + " SendError! " + " " + KjTime.convTicksToString( -1, "" );
                    string disp0 = null;
                    if( smode ) disp0 = KjString.NG_PREFIX + xml;
                    showUserMessage_cft( disp0, KjString.NG_PREFIX + xml, false );
                }

                log( mn + KjString.str_End );
                return;
            }
            catch( Exception exy ) {
                eLog( mn + exy.ToString() );

            }
        }
        /// <summary>
        /// Turns an HTTP status code string into a short label with a likely cause. Codes other
        /// than 400, 401, 403, 404, 500, 502 and 503 get the generic label. A null argument throws
        /// inside Equals and also ends in the generic label through the catch.
        /// </summary>
        public string errorResultCodeStr( string ems )
        {
            try {
                if( ems.Equals( "500" ) ) {
                    return "InternalServerError (サーバーダウン？)";
                }
                else if( ems.Equals( "502" ) ) {
                    return "BadGateway (サーバーダウン？)";
                }
                else if( ems.Equals( "503" ) ) {
                    return "ServiceUnavailable (サーバダウン？)";
                }
                else if( ems.Equals( "400" ) ) {
                    return "BadRequest (不明なユーザーを指定した、など)";
                }
                else if( ems.Equals( "401" ) ) {
                    return "Unauthorized (アカウント停止 など)";
                }
                else if( ems.Equals( "403" ) ) {
                    return "Forbidden (API制限、相手からのブロック、など)";
                }
                else if( ems.Equals( "404" ) ) {
                    return "NotFound (サーバー不具合 など)";
                }
                else {
                    return "Error (エラー)";
                }
            } catch {
                return "Error (エラー)";
            }
        }
        /// <summary>
        /// Extracts the text of the response's error element, converts HTML entities through two
        /// converters in turn and trims spaces, line breaks and LRM marks. A missing element or any
        /// exception gives "", so callers can append the result or call StartsWith on it without
        /// null checks.
        /// </summary>
        public string getErrorTagContents( string xml )
        {
            try {
                KjString kse = new KjString( xml );
                string sz = kse.Xml_getElement_wConv( "error", "" );
                if( string.IsNullOrEmpty( sz ) ) return "";
                sz = HttpAccess.convHtmlmetaToString( sz );
                sz = webPageFormParams.convFromHtmlMetaToChar( sz );
                return sz.Trim( KjString.SpCrLfLrmChars );
            } catch {
                return "";
            }
        }
        /// <summary>
        /// Resets the compose area after a send, always clearing the reply id and source boxes.
        /// _smode is the boxed bool flag. When it is false, or when the message has no line break,
        /// the whole message is cleared and checkBox1 is unchecked.
        /// </summary>
        private void dlg_updateWriteTabMsgTbox( object _smode )
        {
            try {
                writeTab_replyIdTbox.Clear();
                writeTab_srcTbox.Clear();
                bool smode = (bool)_smode;
                if( !smode ) {
                    writeTab_msgTbox.Clear();
                    checkBox1.Checked = false;
                    return;
                }
                KjString ks = new KjString( writeTab_msgTbox.Text );
                int snx = ks.indexOfAny( KjString.CrLf, 0 );
                if( snx < 0 ) {
                    writeTab_msgTbox.Clear();
                    checkBox1.Checked = false;
                    return;
                }
                // Otherwise only the first line is removed and the remaining lines stay for the
                // next send, and checkBox1 is unchecked if nothing is left. For "@a hi\r\n@b yo"
                // the box ends up as "@b yo".
                ks.substring( snx, true );
                ks.Trim( "", KjString.SpCrLfChars );
                writeTab_msgTbox.Text = ks.String;
                if( ks.NOZLS ) checkBox1.Checked = false;
            } catch( Exception e ) {
                MessageBox.Show( this, e.ToString() );
            }
        }
        /// <summary>
        /// Clears the compose, reply id and source boxes, focuses the message box and puts the tag
        /// box back to the "(タグ)" placeholder.
        /// </summary>
        private void button4_Click( object sender, EventArgs e )
        {
            try {
                writeTab_msgTbox.Clear();
                writeTab_replyIdTbox.Clear();
                writeTab_srcTbox.Clear();
                writeTab_msgTbox.Focus();
                writeTab_tagCombox.Text = "(タグ)";
            } catch { }
        }
        private void Menu_autoQuote_showSettings_clicked( object sender, EventArgs e )
        {
            autoQuoteShowSetting();
        }
        /// <summary>
        /// Lists the AutoQuote presets of the current tab for keys F6, F7 and F8 in one message
        /// box. Each key shows account, comment and replacements, plus location when set. A key
        /// with no settings, or whose stored account maps to no known long name, shows the
        /// no-settings note instead.
        /// </summary>
        private void autoQuoteShowSetting()
        {
            string mn = "[autoQuoteShowSetting]";
            try {
                if( DebugNow ) log( mn + KjString.str_Enter );

                int idx = -1;
                string ts = TwTabManager.get_pageId_str( ref idx );

                string msg = "", longName;
                for( int ik = 6; ik <= 8; ik++ ) {
                    msg += "[F" + ik + "]" + KjString.CrLf;
                    StringUtil su = autoQuote_readSettings( ts, ik, out longName );
                    if( su == null ) {
                        msg = msg + " (設定はありません)" + KjString.CrLf;
                    }
                    else {
                        string _scrname = su.getValue_igC( "my_scrname", "" );
                        _scrname = ScreenNameFilter.convToScrname( _scrname );
                        string lname = MyAccounts.LongName_alt( _scrname );
                        if( string.IsNullOrEmpty( lname ) ) {
                            msg = msg + " (設定はありません)" + KjString.CrLf;
                        }
                        else {
                            if( lname == null ) lname = "";

                            string cmt = autoQuote_getConfigString( su, "comment", "" );
                            string rpls = autoQuote_getConfigString( su, "src.replace", "" );
                            // For display, "☯" becomes a full-width comma gap and the "♐»»"
                            // marker, which separates a source string from its replacement,
                            // becomes an arrow.
                            rpls = rpls.Replace( "☯", ",　" );
                            rpls = rpls.Replace( "♐»»", "→" );
                            string geo = autoQuote_getConfigString( su, "geo", "" );
                            if( DebugNow ) log( mn + " longname=" + lname + " cmt=" + cmt + " geo=" + geo );

                            msg = msg + " Account: " + lname + KjString.CrLf;
                            msg = msg + " Comment: " + cmt + KjString.CrLf;
                            msg = msg + " Replace: " + rpls + KjString.CrLf;

                            if( !string.IsNullOrEmpty( geo ) ) msg = msg + " Geo: " + geo + KjString.CrLf;
                        }
                    }

                    msg += KjString.CrLf;
                }
                // The box opens 10 pixels in from the main form's corner and takes the main form's
                // height.
                KjMessageBox kmb = new KjMessageBox( Left+10,Top+10, Env, "ok",
                    "AutoQuote Settings: \"" + ts + "\" Tab", 
                        "「" + ts + "」タブのAutoQuote設定一覧", null,
                    msg, null );
                kmb.FormHeight = Height;
                kmb.Show( this );

                if( DebugNow ) log( mn + KjString.str_End );
            } catch { }
        }
        private void Menu_autoQuoteF6_Edit_clicked( object sender, EventArgs e )
        {
            try{ autoQuoteEditDialog( 6 ); }catch{}
        }
        private void Menu_autoQuoteF7_Edit_clicked( object sender, EventArgs e )
        {
            try{ autoQuoteEditDialog( 7 ); }catch{}
        }
        private void Menu_autoQuoteF8_Edit_clicked( object sender, EventArgs e )
        {
            try{ autoQuoteEditDialog( 8 ); }catch{}
        }
        /// <summary>
        /// Opens the AutoQuote editor for key settingId (6 to 8) on the current tab. When the tab
        /// has no settings yet, an empty settings file is written and the user is told to use Shift
        /// plus the key, so this first press only creates the file. Otherwise a three-field input
        /// form for account, comment and location is built with current values first. ixobj carries
        /// tab name, key number and the loaded settings to the end-of-input handler through
        /// UserObj.
        /// </summary>
        private void autoQuoteEditDialog( int settingId )
        {
            string mn = "[autoQuoteEditDialog]";
            try {
                if( DebugNow ) log( mn + KjString.str_Enter );

                string sz;
                // 対象タブを知る
                int idx = -1;
                string ts = TwTabManager.get_pageId_str( ref idx );
                if( string.IsNullOrEmpty( ts ) ) return;

                // 設定を取得する
                string longName;
                StringUtil su = autoQuote_readSettings( ts, settingId, out longName );
                if( su == null ) {
                    autoQuote_writeSettings( ts, settingId, null, null, null, null );
                    showUserMessage_direct( "「" + ts + "」タブの、 [F" + settingId + "]キー用" +
                        "AutoQuote初期ファイル を設定しました。" + KjString.CrLf + 
                        "設定ファイルの編集は [Shift]+[F" + settingId + "] のキーで行なうことができます。",
                        ts + ": [F" + settingId + "] AutoQuote setting file is created (" +
                        KjTime.convTicksToString( -1, "" ) + ")", false
                    );
                    return;
                }
                string _scrname = su.getValue_igC( "my_scrname", "" );
                string lname = MyAccounts.LongName_alt( _scrname );
                if( lname == null ) lname = "";

                string cmt = autoQuote_getConfigString( su, "comment", "" );
                string geo = autoQuote_getConfigString( su, "geo", "" );
                if( DebugNow ) log( mn + " longname=" + lname + " cmt=" + cmt + " geo=" + geo );

                // メニューを作る
                object[] ixobj = new object[ 3 ];
                ixobj[ 0 ] = ts; ixobj[ 1 ] = settingId; ixobj[ 2 ] = su;
                KjInputForm kif = new KjInputForm( Left + 10, Top + 10,
                    "『" + ts + "』タブ [F" + settingId + "] key AutoQuote(定型文によるQT) の設定",
                "\"" + ts + "\" Tab: [F" + settingId + "] key AutoQuote Settings", Env );
                if( DebugNow ) kif.Log = _log;

                // The account list puts the current account first, then a blank entry, the user's
                // own accounts, and then accounts collected by powerRetweet. Blank entries let the
                // user clear the choice.
                StringUtil sw = new StringUtil( null, 0 );
                if( !string.IsNullOrEmpty( lname ) ) sw.add( lname );
                sw.add( "" );
                MyAccounts.get_MyLongnameList_ex( ref sw, true, lname );
                sw.add( "" );
                powerRetweet.collectAccountInfo( this, ref sw );
                kif.set_selectList( 1, ref sw,
                    "Account: QTツイートで使うアカウント (設定をクリアする場合は空白)",
                    KjInputForm.SelectorType.SC_or_LompDesc_only, 4096 );
                kif.set_userFunc( 1, "Info", autoQuoteEditDialog_showUserDescr );
                // Field 1 needs at least 5 characters, and its Info button shows the chosen
                // account's description via autoQuoteEditDialog_showUserDescr.
                kif.P_MinLength[ 1 ] = 5;



                // Comment choices are the current comment, a blank entry to clear it, and a few
                // preset phrases. The comment is trimmed and capped at 130 characters.
                StringUtil su1 = new StringUtil( null, 0 );
                if( !string.IsNullOrEmpty( cmt ) ) su1.add( cmt );
                su1.add( "" );
                su1.add( "☀おっはよー" );
                su1.add( "☑ｲｲﾈ!" );
                su1.add( "Exactly!☞" );
                kif.set_selectList( 2, ref su1,
                    "QT-Comment: コメント",
                    false
                    );
                kif.P_TrimChars[ 2 ] = KjString.SpCrLfString;
                kif.P_MaxLength[ 2 ] = 130;

                StringUtil su2 = new StringUtil( null, 0 );
                if( !string.IsNullOrEmpty( geo ) ) su2.add( geo );
                su2.add( "" );
                // Location choices come from geo.txt in TwitDir. The outer loop runs at most once
                // and only skips the read when the file yields no list.
                KjLog kl = new KjLog( TwitDir + "\\geo.txt", false );
                StringUtil pSu = kl.readFile_flags( KjLog.rMode.line_filtered, 0 );
                while( pSu != null ) {
                    int cc = 0;
                    while( ( sz = pSu.getTop( true ) ) != null ) {
                        sz = sz.Trim( KjString.SpCrLfLrmChars );
                        KjString ky = new KjString( sz );
                        // Each line is judged by its part before the first space, line break or
                        // '('. Lines starting with '/' are skipped, as are lines that do not split
                        // at a comma into two non-empty parts that each contain a '.' after their
                        // first character. A line such as "35.68,139.76 (home)" is kept whole, and
                        // at most 64 lines are taken.
                        ky.substringUntil( 0, KjString.SpCrLfString + "(", null, true );
                        if( ( ky.NOZLS ) || ( ky[ 0 ] == '/' ) || ( ky[ 1 ] == '#' ) ) continue;
                        if( ( !ky.Divide( ",", null ) ) || ( string.IsNullOrEmpty( ky.DivFormer ) ) ||
                            ( string.IsNullOrEmpty( ky.DivLatter ) ) || (ky.DivFormer.IndexOf('.')<1) ||(ky.DivLatter.IndexOf('.')<1) ) continue;
                        su2.add( sz );
                        cc++;
                        if( cc >= 64 ) break;
                    }
                    break;
                }
                kif.set_selectList( 3, ref su2,
                    "Geo: 位置情報 (Optional, 不要なら空白)",
                    false
                    );
                kif.P_TrimChars[ 3 ] = KjString.SpCrLfString;
                kif.P_MaxLength[ 3 ] = 512;

                // Confirmed input goes to autoQuoteEditDialogEv. The form is top-level, 750 pixels
                // wide and links the AutoQuote help page.
                KjInputForm.InputEndEventHandler iev = new KjInputForm.InputEndEventHandler( autoQuoteEditDialogEv );
                kif.addEv_OnInputEnd( iev );
                kif.Obligatory = 0;

                kif.TopLevel = true;
                kif.UserObj = ixobj;
                kif.FormWidth = 750;
                kif.HelpPage = Env.HelpDir + "\\wt_autoQuote.html";
                kif.Show( this );

                if( DebugNow ) log( mn + KjString.str_End );
            } catch( Exception ta ) {
                if( DebugNow ) MessageBox.Show( this, mn + ta.ToString() );
                eLog( mn + ta.ToString() );
            }
        }
        /// <summary>
        /// Callback for the Info button: shows the description for the screen name derived from the
        /// first selection. Returns false when selInfo is not an InputEndEventArgs or when anything
        /// throws.
        /// </summary>
        private bool autoQuoteEditDialog_showUserDescr( object selInfo )
        {
            try {
                InputEndEventArgs iev = selInfo as InputEndEventArgs;
                string _scrname = ScreenNameFilter.convToScrname( iev.Select1 );
                Udesc.showDescription( _scrname, false );
                return true;
            } catch { return false; }
        }
        /// <summary>
        /// Continues only when the input form was confirmed, handing the rest to
        /// autoQuoteEditDialog_th on a Threader at priority -1 so the settings work runs outside
        /// the event handler.
        /// </summary>
        private void autoQuoteEditDialogEv( object s, InputEndEventArgs ev1 )
        {
            try {
                if( !ev1.result ) return;
                Threader thr = new Threader( new Threader.X( autoQuoteEditDialog_th ), new object[] { ev1 } );
                thr.priority = -1;
                thr.go();
            } catch { }
        }
        /// <summary>
        /// Worker step after the input form. An account shorter than 3 characters or an empty
        /// comment clears the key's settings file and reports it. Otherwise it builds the text for
        /// the replacement editor, a header of // lines naming tab, key and account followed by the
        /// saved replacement lines, and opens the editor through execDlg_p2.
        /// </summary>
        private void autoQuoteEditDialog_th( object[] prms )
        {
            try {
                Thread.Sleep( 0 );
                InputEndEventArgs ev1 = prms[ 0 ] as InputEndEventArgs;
                object[] ixobj = ev1.UserObj as object[];
                string ts = ixobj[ 0 ] as string;
                int settingId = (int)ixobj[ 1 ];

                if( ev1.Select1.Length < 3 || string.IsNullOrEmpty( ev1.Select2 ) ) {
                    // settings disabled
                    autoQuote_writeSettings( ts, settingId, null, null, null, null );
                    showUserMessage_cft( "「" + ts + "」タブの、[F" + settingId + "]キー用AutoQuote" +
                    "設定ファイルをクリアしました。" +
                    KjString.CrLf + "設定の編集は [Shift]+[F"+settingId+"] で行なうことができます。",
                    ts + ": [F" + settingId + "] AutoQuote setting file is cleared (" +
                    KjTime.convTicksToString( -1, "" ) + ")", false);
                    return;
                }

                string[] swaps = autoQuote_getSwaps( ixobj[ 2 ] as StringUtil );
                string sr =
                    "// \"" + ts + "\" tab, F" + settingId + " 'Auto Quote' Settings.  Account:" + ev1.Select1 + KjString.CrLf +
                    "// 置換文字列の設定 (QTで引用される元文字列のうち、以下のものを置換します)" + KjString.CrLf +
                    "// 書式: ♐»» の左側にある文字列を、右側の文字列に置き換えます。" + KjString.CrLf +
                    "// " + KjString.CrLf;
                if( swaps != null ) for( int idx = 0; idx < swaps.Length; idx++ ) {
                    // Only lines where "♐»»" appears after at least one character are carried
                    // over, so entries with an empty source or without the marker are dropped.
                    if( swaps[ idx ].IndexOf( "♐»»", StringComparison.Ordinal ) <= 0 ) continue;
                    sr += swaps[ idx ] + KjString.CrLf;
                }
                execDlg_p2( autoQuoteEditDialog_page2, ev1, sr );
            } catch { }
        }
        /// <summary>
        /// Reads the src.replace setting and splits it with KjString.yinyangUnpack. A missing
        /// setting, an empty result or an exception all give null, which the caller treats as no
        /// replacements.
        /// </summary>
        private string[] autoQuote_getSwaps( StringUtil su )
        {
            try {
                string ss = autoQuote_getConfigString( su, "src.replace", null );
                if( ss == null ) return null;
                string[] swaps = KjString.yinyangUnpack( ss );
                if( ( swaps == null ) || ( swaps.Length < 1 ) ) return null;
                return swaps;
            } catch { return null; }
        }
        /// <summary>
        /// Returns the value of the first settings line starting with "key:", case ignored, trimmed
        /// of spaces, line breaks and LRM marks. A value wrapped in double quotes loses one pair of
        /// quotes, has escapes turned off and is trimmed again. Empty results, missing keys and
        /// exceptions return if_NOZLS. For the line comment: "  hi  " the result is hi.
        /// </summary>
        private string autoQuote_getConfigString( StringUtil su, string key, string if_NOZLS )
        {
            try {
                string ss = su.get_startsWith_igC( key + ":", false );
                if( string.IsNullOrEmpty( ss ) ) return if_NOZLS;
                KjString ks = new KjString( ss.Substring( key.Length + 1 ) );
                ks.Trim( null, KjString.SpCrLfLrmChars );
                if( ks.NOZLS ) return if_NOZLS;
                if( ks[ 0 ] == '"' ) {
                    ks.Trim_byPairOnce( '"', '"', null );
                    ks.escapeOff();
                    ks.Trim( null, KjString.SpCrLfLrmChars );
                }
                if( ks.NOZLS ) return if_NOZLS;
                return ks.String;
            }
            catch { return if_NOZLS; }
        }

        /// <summary>
        /// Shows the replacement-rule editor, 500 by 250, near the main form, prefilled with the
        /// text built by autoQuoteEditDialog_th. The input form's event args are stored under
        /// "ev1", edits end in autoQuoteEditDialog_page2Ev, and the text is trimmed and must keep
        /// at least one character.
        /// </summary>
        private void autoQuoteEditDialog_page2( object _ev1, object _swaps_src )
        {
            try {
                string swaps_src = _swaps_src as string;
                KjFormTextBox formKjTbox =
                    new KjFormTextBox( Left - 10, Top - 10,
                        500, 250, null, swaps_src, true, Env );
                KjFormTextBox.TboxEndEventHandler ev = new KjFormTextBox.TboxEndEventHandler( autoQuoteEditDialog_page2Ev );
                formKjTbox.addEv_OnTboxEnd( ev );
                formKjTbox.TopLevel = true;
                formKjTbox.P_trimChars = KjString.SpCrLfString;
                formKjTbox.P_minTextLength = 1;
                formKjTbox.UserObject( "ev1", _ev1 );
                formKjTbox.Text = "Auto Quote: 元文字列の置換設定 (Source Text Swap)";
                formKjTbox.HelpPage = Env.HelpDir + "\\wt_autoQuote.html";
                formKjTbox.Show( this );
            }
            catch { }
        }
    }
}
