/*
 * Handles the compose box and several menus of the main form. When something is dropped on the
 * compose box, the drag handlers sort the dropped data by format. Image files are queued and
 * passed to a background thread, which uploads them for the account named in the account combo
 * box. A dropped file whose stored comment begins with "icon " is not uploaded; it selects that
 * account, and that happens before the combo box is read for the upload. The remaining handlers
 * open list and account-check dialogs, edit the time zone and pick box fonts saved in the
 * registry. Others open help pages, folders in Explorer and other dialogs.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Threading;
using TorveNix;
using KjFormClassNs;
using twitteryGirls;
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;

namespace twitteryGirls
{
    public partial class twGirlsForm : Form
    {
        /// <summary>
        /// Global debug switch. When true, the handlers here write enter and exit log lines and
        /// show exception message boxes. When false, they only call eLog.
        /// </summary>
        public static bool DebugNow = false;
        
        //-------
        public static readonly string Version = "20120206";
        
        public static readonly string TW_consumerkey_Const = "YOUR_CONSUMER_KEY";
        public static readonly string TW_consumersecret_Const = "YOUR_CONSUMER_SECRET";

        /// <summary>
        /// These static copies start out equal to the readonly constants above. Unlike the
        /// constants, they can be reassigned at runtime.
        /// </summary>
        public static string TW_consumerkey = TW_consumerkey_Const;
        public static string TW_consumersecret = TW_consumersecret_Const;

        public static NameTable Names = null;

        public static readonly string Cmd_Watch = "#watch:";
        public static readonly string Cmd_Watch2 = "#watch2:";
        private static readonly string Cmd_User = "#user:";
        public static readonly string Cmd_Search = "#search:";
        public static readonly string Cmd_Search2 = "#search2:";
        public static readonly string Cmd_Search3 = "#search3:";
        public static readonly string Cmd_uList = "#uList:";
        public static readonly string Cmd_uListInit = "#uListInit:";
        public static readonly string Cmd_DM = "#DM:";
        public static readonly string Cmd_DMALL = "#DM_ALL:";
        public static readonly string Cmd_MentionsALL = "#Mentions_ALL:";
        public static readonly string Cmd_Timeline = "#TL:";
        public static readonly string Cmd_PostBot = "#PostBot:";
        public static readonly string Cmd_Favorites = "#favorites:";

        public static TimeEvent timeEv = new TimeEvent(false);
        public static TimeEvent timeEv2 = new TimeEvent(false);
        public static TimeEvent timeEv3 = new TimeEvent(false);
        public static TimeEvent timeEv4 = new TimeEvent(false);


        /// <summary>
        /// Bit flags. CurrentAndClosed is Current|Closed (1|2=3), and ALL is 1|2|4=7.
        /// RemoveFilemodePrefix (8) sits outside ALL and must be OR-ed in separately, e.g.
        /// Current|RemoveFilemodePrefix = 9.
        /// </summary>
        public enum CTN_flags : int {
            Current = 1,
            Closed = 2,
            CurrentAndClosed = 3,
            RegistedTab = 4,
            ALL = 7,
            RemoveFilemodePrefix = 8,
            // the tab kinds the add-watch and stop-watch dialogs ask for: the open tabs and the cached ones
            Timeline = Current,
            Search = Current,
            Extract = Closed,
            Sample = Closed,
            allMask_reject_all_timeViewMode = CurrentAndClosed,
            v_origVal_unappendable = 0,
            v_file1 = 0,
            v_file2 = 0,
        }

        /// <summary>
        /// Generic delegate shapes taking one, two or three untyped object arguments.
        /// </summary>
        public delegate void DLG_p1( object p1 );
        public delegate void DLG_p2( object p1, object p2 );
        public delegate void DLG_p3( object p1, object p2, object p3 );

        public enum TwitType : uint {
            None = 0,
            HomeTL_My = 1,
            HomeTL_My_Mode2 = 2,
            HomeTL_Oth = 3,
            Mentions = 4,
            Mentions_All = 5,
            DM = 6,
            DM_All = 7,
            Tweets_All = 8,
            Tweets_Public = 9,
        }

        public enum XmlKind : int {
            MyTL = 0,
            RBM = 1,
            Mentions = 2,
            Search = 3,
            uList = 4,
            WatchTL = 5,
            DM = 6,
        }

        public enum resultMsg : int {
            NONE = 0,
            Timeline = 1,
            RBM = 2,
            Search = 3,
            Mentions = 4,
            Watch = 5,
            uList = 6,
            DM = 7,
            Search2 = 8,
            RTM = 9,
            Favorites = 10,
            FollowingTL = 11,
        }

        private enum shRsltType : int {
            mixed = 0,
            recent = 1,
            popular = 2,
        }
        //----
        private static System.Threading.Mutex ExecCheckerMutex = null;
        public static readonly string fileMode_IdPrefix1 = "!File:";
        public static readonly string fileMode_IdPrefix2 = "!File2:";

        private static readonly char[] mDownAnyOf_1 = " \t\u3000\r\n\"<>".ToCharArray();
        private static readonly char[] mDownAnyOf_2 = " \t\u3000\r\n\"\'<>()#/\\$[]{}@".ToCharArray();
        private static readonly char[] mDownAnyOf_3 = " \t\u3000\r\n\"\'<>()#/\\$[]{}@？！。（）＃‡＜＞".ToCharArray();

        private static readonly string regkey_e403c93 = "message.popup_disable.DM.e403c93";
        private static readonly string regkey_width = "mainForm.width";
        private static readonly string regkey_height = "mainForm.height";
        private static readonly string regkey_left = "mainForm.left";
        private static readonly string regkey_top = "mainForm.top";


        //------ Dragand Drop ------------------------------------------------------------
        //
        private void writeTab_msgTbox_DragOver(object sender, DragEventArgs e)
        {
            // The URL format is tested first. A link drag that also carries text is therefore only
            // logged here, and its effect is not set to Copy. File drops and plain text get Copy,
            // so the cursor accepts them.
            string thisFunc = "[writeTab_msgTbox_DragOver]";
            try {
                if (twGirlsForm.DebugNow) log( thisFunc + KjString.str_Enter );
                if( e.Data.GetDataPresent( "UniformResourceLocator" ) ){
                    log( thisFunc + " UniformResourceLocator" );
                } else if( e.Data.GetDataPresent( DataFormats.FileDrop ) ){
                    e.Effect = DragDropEffects.Copy;
                } else if( e.Data.GetDataPresent( DataFormats.Text) ){
                    log( thisFunc + " Text" );
                    e.Effect = DragDropEffects.Copy;
                }
                if (twGirlsForm.DebugNow) log( thisFunc + KjString.str_End );
            } catch ( Exception e2) {
                eLog( thisFunc + e2.ToString() );
                if (twGirlsForm.DebugNow) MessageBox.Show( thisFunc + e2.ToString(), thisFunc, MessageBoxButtons.OK, MessageBoxIcon.Error );
            }
        }
        
        /// <summary>
        /// Only link drags get an effect on entry (Link); every other format relies on DragOver to
        /// set the effect.
        /// </summary>
        private void writeTab_msgTbox_DragEnter(object sender, DragEventArgs e) {
            string thisFunc = "[writeTab_msgTbox_DragEnter]";
            try {
                if (twGirlsForm.DebugNow) log( thisFunc + KjString.str_Enter );
                if( e.Data.GetDataPresent( "UniformResourceLocator" ) ){
                    log( thisFunc + " UniformResourceLocator" );
                    e.Effect = DragDropEffects.Link;
                }
                if (twGirlsForm.DebugNow) log( thisFunc + KjString.str_End );
            } catch ( Exception e2 ) {
                if (twGirlsForm.DebugNow) MessageBox.Show( thisFunc + e2.ToString() );
            }
        }

        /// <summary>
        /// Outer guard. An exception thrown while processing a drop is caught and logged here, so
        /// it never reaches the Windows Forms message loop.
        /// </summary>
        private void writeTab_msgTbox_DragDrop(object sender, DragEventArgs e)
        {
            string thisFunc = "[writeTab_msgTbox_DragDrop]";
            try {
                if (twGirlsForm.DebugNow) log( thisFunc + KjString.str_Enter );
                _writeTab_msgTbox_DragDrop( sender, e );
                if (twGirlsForm.DebugNow) log( thisFunc + KjString.str_End );
            } catch ( Exception e2 ) {
                eLog( thisFunc + e2.ToString() );
                if (twGirlsForm.DebugNow) MessageBox.Show( thisFunc + e2.ToString(), thisFunc, MessageBoxButtons.OK, MessageBoxIcon.Error );
            }
        }

        /// <summary>
        /// Each `while` below is used as a breakable block rather than a loop. Every path returns
        /// or breaks on its first pass.
        /// </summary>
        private void _writeTab_msgTbox_DragDrop(object sender, DragEventArgs e)
        {
            string thisFunc = "[_writeTab_msgTbox_DragDrop]";
            log( thisFunc + KjString.str_Enter );

            // Link drags are handled through their Text payload. Without a text form, the block is
            // left and the later format checks run.
            while( e.Data.GetDataPresent( "UniformResourceLocator" ) )
            {
                if( !e.Data.GetDataPresent( DataFormats.Text ) )
                    break;
                string s = e.Data.GetData(DataFormats.Text) as string;
                if( KjString.isNOZLS(s) )
                    return;
                log( thisFunc + "[UniformResourceLocator] " + s );
                // Dropped web addresses are accepted by the drag feedback but do nothing here.
                if( s.StartsWith( "http://", StringComparison.OrdinalIgnoreCase ) 
                 || s.StartsWith( "https://", StringComparison.OrdinalIgnoreCase ) ){
                    return;
                } else if( s.StartsWith( "file:///", StringComparison.OrdinalIgnoreCase ) ){
                    s = s.Substring( 8 );
                    KjString m = new KjString( s );
                    m.UrlDecode( "UTF-8", '%', 16, true );
                    s = m.String;
                    s = s.Replace( "/", "\\" );
                    if( !KjFile.Exists( s, false ) ){
                        log( thisFunc + " Nofile: " + s );
                        return ;
                    }
                    
                    log( thisFunc + " drag-droped file: " + s );
                    
                    // Only image types that KjImageView supports are uploaded. Any other existing
                    // file is ignored silently.
                    if( !KjImageView.isSupportedExtension( s ) )
                        return ;
                        //------------
                    StringUtil fnames = new StringUtil();
                    fnames.add( s );
                    _writeTab_msgTbox_DragDrop_uploadThis( fnames );
                    return ;
                }
                return ;
            }
            // Any drop carrying a text format ends here without action. The FileDrop branch below
            // is therefore reached only when the data has no text form.
            if( e.Data.GetDataPresent( DataFormats.Text ) ){
                string s = e.Data.GetData(DataFormats.Text) as string;
                if( KjString.isNOZLS(s) )
                    return;
                log( thisFunc + "[DataFormats.Text] " + s );
                if( s.StartsWith( "http://", StringComparison.OrdinalIgnoreCase ) 
                 || s.StartsWith( "https://", StringComparison.OrdinalIgnoreCase ) ){
                    return;
                }
                return ;
            }
            

            // Walks every dropped path. Missing files and unsupported extensions are skipped. Icon
            // files select the posting account, and every other image is collected for upload.
            while( e.Data.GetDataPresent( DataFormats.FileDrop) ){
                string[] fpaths = e.Data.GetData(DataFormats.FileDrop) as string[];
                if( fpaths==null || fpaths.Length<1 )
                    break;
                StringUtil fnames = new StringUtil();
                bool isAccountSet = false;
                int i;
                for( i=0; i<fpaths.Length; i++ )
                {
                    if( !KjFile.Exists( fpaths[i], false ) )
                        continue;
                    if( !KjImageView.isSupportedExtension(fpaths[i]) )
                        continue;
                    
                    string[] s1 = KjFile.get_fInfStrings(fpaths[i]);
                    // The file's stored comment (element 1 of get_fInfStrings) marks an icon file.
                    // Such a file is never uploaded.
                    if( s1[1].StartsWith( "icon ", StringComparison.Ordinal ) ){
                        // Lookup order is: screen name from the comment, then display name from
                        // the comment, then powerRetweet's icon-file lookup. Once an account is
                        // set, later icon files in the same drop are skipped. After a failure, the
                        // next icon file is tried again.
                        while( !isAccountSet ){
                            isAccountSet = writeTab_selectAccount_byScrname( fpaths[i] );
                            if( isAccountSet )
                                break;
                            isAccountSet = writeTab_selectAccount_byName( fpaths[i] );
                            if( isAccountSet )
                                break;
                            AccountContainer ac = powerRetweet.getAccount_byIconfile( this, fpaths[i] );
                            if( ac!=null ){
                                // Switching the combo to DropDown lets Text hold the account's
                                // LongName even when that name is not one of the list items.
                                writeTab_accountCbox.DropDownStyle = ComboBoxStyle.DropDown;
                                writeTab_accountCbox.Text = ac.LongName;
                                isAccountSet = true;
                                break;
                            }
                            showUserMessage_direct(
                                "!対応するアカウントはありません。" + KjString.CrLf + fpaths[i],
                                "Account is Not Found for " + fpaths[i], false );
                            break;
                        }
                        continue;
                    }
                    fnames.add( fpaths[i] );
                }
                // Runs even when every file was an icon file. An empty list then makes the upload
                // helper return without starting a thread.
                _writeTab_msgTbox_DragDrop_uploadThis( fnames );
                log( thisFunc + KjString.str_End + " (DataFormats.FileDrop)" );
                return ;
            }
            
            log( thisFunc + KjString.str_End );
        }

        public static string convert_fromIconfileToScrname( string iconfile )
        {
            try {
                string[] s = KjFile.get_fInfStrings( iconfile );
                if( !s[1].StartsWith( "icon ", StringComparison.Ordinal ) )
                    return null;
                KjString t = new KjString( s[1] );
                t.substring( 5, true );						//for icon-file.
                t.Trim( "", KjString.SpCrLfLrmChars );
                if( t.DivideRev( "@", null ) )		t.useLatter();	//for icon-file.
                string nm = t.substringUntil( 0, KjString.SpCrLfString + ".()[]\t", null, true );
                t.String = nm;
                if( !t.divideBy_ASCIIchars(null) )	return null;	//for icon-file.
                t.useFormer();
                if( t.Length < 3 )  return null;	//[note] too short user-name.
                return t.String;
            } catch {
            }
            return null;
        }
        /// <summary>
        /// Returns true only when a screen name could be derived and the account combo box accepted
        /// it.
        /// </summary>
        private bool writeTab_selectAccount_byScrname( string iconfile )
        {
            try {
                string scrname = convert_fromIconfileToScrname( iconfile );
                if( scrname == null )
                    return false;
                if( writeTab_accountCbox_Select( scrname, true ) )
                    return true;
                return false;
            } catch {
            }
            return false;
        }
        private bool writeTab_selectAccount_byName( string iconfile )
        {
            try {
                string[] s = KjFile.get_fInfStrings( iconfile );
                if( !s[1].StartsWith( "icon ", StringComparison.Ordinal ) )
                    return false;
                KjString t = new KjString( s[1] );
                t.substring( 5, true );							//for icon-file.
                t.Trim( null, KjString.SpCrLfLrmChars );
                if( t.DivideRev( "@", null ) )		t.useFormer();
                if( t.Length < 1 )  return false;	//[note] too short user-name.
                if( writeTab_accountCbox_Select_byName( t.String ) )
                    return true;
                return false;
            } catch {
            }
            return false;
        }

        /// <summary>
        /// Hands the file list to a worker thread so the drop handler returns at once. A null or
        /// empty list starts no thread.
        /// </summary>
        private void _writeTab_msgTbox_DragDrop_uploadThis(StringUtil fnames)
        {
            try {
                if( fnames==null || fnames.Length<1 )
                    return ;
                Threader th = new Threader( new Threader.X( _writeTab_msgTbox_DragDrop_uploadThis_th ), new object[] { fnames, writeTab_accountCbox.Text, useTwitpicOnDragDrop_tsmi.Checked } );
                th.priority = -2;
                th.go();
            } catch {
            }
        }

        /// <summary>
        /// The account is resolved from the combo box text read before the thread starts. That text can
        /// reflect an account just chosen by an icon file in the same drop. If no account resolves,
        /// the user is told and nothing is uploaded.
        /// </summary>
        private void _writeTab_msgTbox_DragDrop_uploadThis_th( object[] prms )
        {
            try {
                StringUtil fnames = prms[0] as StringUtil;

                string acName = prms[1] as string;
                if( acName!=null )  acName = acName.Trim( KjString.SpCrLfLrmChars );
                AccountContainer ac = null;
                if( !string.IsNullOrEmpty(acName) ){
                    ac = MyAccounts.get_AccountContainer_alt( acName, false );
                }
                if( ac == null ){
                    MessageBox.Show( "アカウントが選択されていません" );
                    return ;
                }
                for( int i=0;; i++ )
                {
                    // getTop(true) takes the next file from the front of the list; null means the
                    // queue is exhausted.
                    string st = fnames.getTop( true );
                    if( st == null )    break;
                    // FTP uploads run one after another on this thread. Each upload call returns
                    // before the next file starts, with a one-second pause before every file but
                    // the first.
                    if( ac.defUploader == AccountContainer.defaultUploader.ftp )
                    {
                        if( 0 < i ){
                            Thread.Sleep( 1000 );       //interval next uploading.
                        }
                        showUserMessage_cft( null, acName + ": ftp Uploading ... " + st, false );
                        string comment = get_FtpUploadComment( this, ac, st );
                        ftpUpload_geo ftpU = new ftpUpload_geo( this, ac, st, comment );
                        ftpU.upload(false);
                    }
                    else
                    {
                        // Every other uploader starts its own thread per file and does not wait
                        // for it. Several files then upload concurrently. The account's
                        // defUploader decides the service; when it names neither twitpic nor
                        // yfrog, the useTwitpicOnDragDrop menu toggle chooses twitpic, otherwise
                        // yfrog is used.
                        if( ac.defUploader == AccountContainer.defaultUploader.twitpic )
                        {
                            showUserMessage_cft( null, acName + ": twitpic Uploading ... " + st, false );
                            Threader mediaUpTh = new Threader( new Threader.X( this.mediaUpload_twitpic_th ), new object[] { acName,st } );
                            mediaUpTh.priority = -1;
                            mediaUpTh.go();
                        }
                        else if( ac.defUploader == AccountContainer.defaultUploader.yfrog )
                        {
                            showUserMessage_cft( null, acName + ": yfrog Uploading ... " + st, false );
                            Threader mediaUpTh = new Threader( new Threader.X( this.mediaUpload_yfrog_th ), new object[] { acName,st } );
                            mediaUpTh.priority = -1;
                            mediaUpTh.go();
                        }
                        else if( (bool)prms[2] )
                        {
                            showUserMessage_cft( null, acName + ": twitpic Uploading ... " + st, false );
                            Threader mediaUpTh = new Threader( new Threader.X( this.mediaUpload_twitpic_th ), new object[] { acName,st } );
                            mediaUpTh.priority = -1;
                            mediaUpTh.go();
                        }
                        else
                        {
                            showUserMessage_cft( null, acName + ": yfrog Uploading ... " + st, false );
                            Threader mediaUpTh = new Threader( new Threader.X( this.mediaUpload_yfrog_th ), new object[] { acName,st } );
                            mediaUpTh.priority = -1;
                            mediaUpTh.go();
                        }
                    }
                    i++;
                    Thread.Sleep( 0 );
                }
            } catch {
            }
        }

        /// <summary>
        /// Reads the FTP upload comment rule from _dragDropComment_default.txt in the account's FTP
        /// upload directory. If the file is missing, it is created with explanatory comment lines,
        /// and an empty comment is returned even for a real file. A null fname also gives an empty
        /// comment.
        /// </summary>
        public static string get_FtpUploadComment(twGirlsForm f1, AccountContainer ac, string fname )
        {
            string PRM_DEFCMT = "// Drag&DropでFTPアップロードするときのコメント(デフォルト値)";
            try {
                string k;
                string ftpUploadDir = ftpUpload_geo.get_ftpUploadDir( f1, ac );
                string fpath = ftpUploadDir + @"\_dragDropComment_default.txt";
                if( !KjFile.Exists( fpath, false ) ){
                    KjLog log1 = new KjLog( fpath, true );
                    log1.writeText_openAfresh( null, true );
                    log1.writeText_one( PRM_DEFCMT );
                    log1.writeText_one( "// " );
                    log1.writeText_one( "// !filename: ファイル名をコメントに使用" );
                    log1.writeText_one( "// !filename,「」: ファイル名のうち、「～」内をコメントに使用" );
                    log1.Close();
                    return string.Empty;
                }
                if( fname==null )
                    return string.Empty;
                KjLog log = new KjLog( fpath, false );
                StringUtil sutil = log.readFile_flags( KjLog.rMode.Default, -4 );
                if( sutil == null )
                    return string.Empty;
                // Lines are consumed from the front. At most 1024 are examined. Blank lines and
                // lines starting with "//" or "#" are skipped, and the first other line decides
                // the result.
                for( int count=0; count < 1024; count++ )
                {
                    k = sutil.getTop( true );
                    if( k==null )
                        break;
                    if( KjString.isNOZLS( k ) )
                        continue;
                    k = k.Trim( KjString.SpCrLfLrmChars );
                    if( k.StartsWith( "//", StringComparison.Ordinal ) ||
                        k.StartsWith( "#", StringComparison.Ordinal ) ){
                        continue;
                    }
                    // "!filename:" uses the dropped file's own stored comment as the upload
                    // comment.
                    if( k.StartsWith( "!filename:", StringComparison.OrdinalIgnoreCase ) ){
                        string[] ff = KjFile.get_fInfStrings( fname );   //<- [ファイル情報][コメント]
                        return ff[1];
                    }
                    // "!filename,XY:" names two delimiter characters X and Y. For example, the
                    // rule "!filename,「」:" with a file comment "trip 「sunset」 2" gives "sunset".
                    // When either delimiter is absent, the whole file comment is used. The length
                    // test guarantees the three characters read below exist.
                    if( k.StartsWith( "!filename,", StringComparison.OrdinalIgnoreCase ) &&
                        k.Length >= "!filename,「」:".Length )
                    {
                        KjString kk = new KjString( k );
                        kk.Divide( ",", null );
                        kk.useLatter();
                        // When the character after the two delimiters is not ':', the line falls
                        // through and is returned literally as the comment.
                        if( kk[2]==':' ){
                            char chr1 = kk[0];
                            char chr2 = kk[1];
                            string[] ff = KjFile.get_fInfStrings( fname );   //<- [ファイル情報][コメント]
                            kk.String = ff[1];
                            if( kk.useLatter( chr1 ) ){
                                if( kk.useFormer( chr2 ) ){
                                    return kk.String;
                                } else {
                                    return ff[1];
                                }
                            } else {
                                return ff[1];
                            }
                        }
                    }
                    // Any other line is a fixed comment used verbatim for every upload.
                    return k;
                }
                return string.Empty;
            } catch {
            }
            return string.Empty;
        }

        //
        //-------- FtpUpload -------------------------------------------------------------
         

        private void Menu_uList_othSubscribe(object sender, EventArgs e)
        {
            // Each list menu item just opens the matching uList dialog. The numeric argument to
            // show_uList_dialog selects which variant of that dialog appears.
            uList.showOthUserlistsDialog();
        }

        private void Menu_uList_othUnsubscribe(object sender, EventArgs e)
        {
            uList.show_uList_dialog(2);
        }

        private void Menu_uList_showUserlist_clicked(object sender, EventArgs e)
        {
            uList.show_uList_dialog( 1 );
        }
        
        private void Menu_uList_stopUserlist_ckicked(object sender, EventArgs e)
        {
            uList.stopUlistDialog();
        }
        
        /// <summary>
        /// The list dialog calls below are wrapped so that an exception inside a dialog is
        /// swallowed instead of reaching the menu's click dispatch.
        /// </summary>
        private void Menu_uList_createMyUserlist_clicked(object sender, EventArgs e)
        {
            try {
                uList.createUserlistDialog();
            } catch {
            }
        }

        private void Menu_uList_deleteMyUserlist_clicked(object sender, EventArgs e)
        {
            try {
                uList.deleteMyUserListDialog();
            } catch {
            }
        }
        
        private void Menu_uList_AddUser_clicked(object sender, EventArgs e)
        {
            try {
                uList.addsMultipleMembersDialog(null);
            } catch {
            }
        }

        private void Menu_uList_RemoveUser_clicked(object sender, EventArgs e)
        {
            try {
                uList.removeMembersFromUserlistDialog();
            } catch {
            }
        }
        /// <summary>
        /// A fresh accountSettings is built per click. The bool passed to timestampChecker_launch
        /// is false for check-only and true for check-and-complement.
        /// </summary>
        private void Menu_MyAccount_timestampChecker_CheckOnly_clicked(object sender, EventArgs e)
        {
            try {
                accountSettings aSettings = new accountSettings( this );
                aSettings.timestampChecker_launch( false );
            } catch {
            }
        }

        private void Menu_MyAccount_timestampChecker_checkAndComplement_clicked(object sender, EventArgs e)
        {
            try {
                accountSettings aSettings = new accountSettings( this );
                aSettings.timestampChecker_launch( true );
            } catch {
            }
        }

        /// <summary>
        /// Stop is static, so no accountSettings instance is created to stop the checker.
        /// </summary>
        private void Menu_MyAccount_timestampChecker_Stop_clicked(object sender, EventArgs e)
        {
            try {
                accountSettings.timestampChecker_Stop();
            } catch {
            }
        }

        private void Menu_MyAccount_updateFollowInfoCache_clicked(object sender, EventArgs e)
        {
            try {
                accountSettings aSettings = new accountSettings( this );
                // Starts the follow-info cache update with argument 0; its matching stop below is
                // again static.
                aSettings.updateFollowInfoCache_launch( 0 );
            } catch {
            }
        }

        private void Menu_MyAccount_updateFollowInfoChache_Stop_clicked(object sender, EventArgs e)
        {
            try {
                accountSettings.updateFollowInfoCache_Stop();
            } catch {
            }
        }

        private void suspendedAppCheckerToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try {
                twAppSusCheck fSusCheck = new twAppSusCheck( this );
                // The app-suspension check dialog is started with the desktop folder as its
                // directory argument.
                fSusCheck.suspendedAppCheckDialog( KjDir.DesktopDirectory );
            } catch {
            }
        }

        public void editClientSettingsDialog()
        {
            string thisFunc = "[editClientSettingsDialog]";
            try {
                log( thisFunc + KjString.str_Enter );
                // Opens a non-modal input form offset 10 pixels from the main window. The chosen
                // value arrives later in editClientSettingsDialogEv, not as a return value.
                KjInputForm f = new KjInputForm( this.Left+10, this.Top+10, "設定変更", "Edit Settings", Env );

                // The list starts with the current time zone, then a blank entry, then one line
                // per three-element group of KjTime.time_tZone. Elements [a,b,c] become "a   (b ,
                // c)", so the table's length must be a multiple of three.
                StringUtil suItems = new StringUtil();
                suItems.add( twDataSet.tZone );
                suItems.add( "" );
                for( int i=0; i<KjTime.time_tZone.Length; i += 3 ){
                    suItems.add( KjTime.time_tZone[i]+"   (" + KjTime.time_tZone[i+1] + " , " + KjTime.time_tZone[i+2] +")" );
                }
                f.set_selectList( 1, ref suItems, "TimeZone: タイムゾーン", false );
				// Input slot 1 is limited to 2–6 characters. Surrounding whitespace and the listed
				// punctuation are trimmed from both ends.
				string chrs1 = KjString.SpCrLfString + "(){}[]<>\"\\,.!#$%&'=~|@*/";
				f.P_TrimChars[1] = chrs1;
				f.P_TailChars[1] = chrs1;
				f.P_AsciiMode[1] = "";
				f.P_MinLength[1] = 2;
				f.P_MaxLength[1] = 6;
                KjInputForm.InputEndEventHandler ev0 = new KjInputForm.InputEndEventHandler( editClientSettingsDialogEv );
                f.addEv_OnInputEnd( ev0 );

                f.Obligatory = 1;
                f.TopLevel = true;
                f.Show( this );
            } catch ( Exception e2 ) {
                if (twGirlsForm.DebugNow) MessageBox.Show( this, thisFunc + e2.ToString() );
                eLog( thisFunc + e2.ToString() );
            }
        }
        
        private void editClientSettingsDialogEv( object s, InputEndEventArgs ev1 )
        {
            string thisFunc = "[editClientSettingsDialogEv]";
            try {
                log( thisFunc + KjString.str_Enter );
                // Nothing is changed when the form ends without a positive result.
                if( !ev1.result )
                    return ;
                // Strips whitespace, including the non-breaking and ideographic spaces, plus '@'
                // and ':' from both ends. If nothing remains, tZone keeps its old value, but the
                // confirmation message is still shown with the current zone.
                char[] trimChars1 = new char[] { ' ', '\t', '\u3000', '\u00A0', '\r', '\n', '@', ':' };
                string s1 = ev1.Select1.Trim( trimChars1 );
                if( !string.IsNullOrEmpty( s1 ) )
                    twDataSet.tZone = s1;
                showUserMessage_direct( "TimeZone: " + twDataSet.tZone, "Settings: TZ=" + twDataSet.tZone, false );
                log( thisFunc + KjString.str_End );
            } catch {
            }
        }

        private void clientSettingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try {
                editClientSettingsDialog();
            } catch {
            }
        }

        private void tweetByRTAccountsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try {
                powerRetweet pRT = new powerRetweet( this );
                pRT.tweetByRtAccoutsDialog( null );
            } catch {
            }
        }

        private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try {
                // Opens the posting help page from the local help folder; any launch failure is
                // ignored.
                Env.execWebApp( Env.HelpDir + @"\wt_tweet.html" );
            } catch {
            }
        }

        //
        //-------------------------------------------------------------------------- 

        private void Menu_File_OpenFolder_BaseDir_clicked(object sender, EventArgs e)
        {
            try {
                // The "/n," switch makes Explorer open a new window at the program's base folder.
                System.Diagnostics.Process.Start( "EXPLORER.EXE", "/n, \"" + this.TwitDir + "\"" );
            } catch {
            }
        }

        private void writeTab_SubAcLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try {
                // Opens the icon folder. Files dropped from there can select the posting account
                // through their "icon " comment.
                System.Diagnostics.Process.Start( "EXPLORER.EXE", "/n, \"" + powerRetweet.get_IconDir( this ) + "\"" );
            } catch {
            }
        }

        private void writeTab_msgTbox_NoWrapCheckboxChanged(object sender, EventArgs e)
        {
            try {
                // A checked checkBox2 turns word wrap off in the compose box; unchecked restores
                // wrapping.
                if( checkBox2.Checked ){
                    writeTab_msgTbox.WordWrap = false;
                } else {
                    writeTab_msgTbox.WordWrap = true;
                }
            } catch {
            }
        }
        
        //--- [font] setting ----
        //
        
        private bool textBoxFont_change( TextBox tBox, string reg_key )
        {
            try {
                FontDialog dia = new FontDialog();
                dia.Font = tBox.Font;
                if( dia.ShowDialog() != DialogResult.OK ){
                    dia.Dispose();
                    return false;
                }
                tBox.Font = dia.Font;
                tBox.Invalidate();
                SSSutil su = KjProcess.get_FontInfo( dia.Font );
                if( KjProcess.setFont_toRegis( Env.Reg, reg_key, su ) < 1 ){
                    dia.Dispose();
                    return false;
                }
                dia.Dispose();
                return true;
            } catch ( Exception e1 ){
                if(twGirlsForm.DebugNow) MessageBox.Show( this, e1.ToString() );
            }
            return false;
        }
        
        /// <summary>
        /// Applies a font saved by textBoxFont_change. A missing font is logged and the box keeps
        /// its current font.
        /// </summary>
        private void textBoxFont_init( TextBox tBox, string reg_key )
        {
            string thisFunc = "[textBoxFont_init][" + reg_key + "]";
            try {
                if(twGirlsForm.DebugNow) log( thisFunc + KjString.str_Enter );
                Font fo = KjProcess.getFont_byRegis( Env.Reg, reg_key, true );
                if( fo == null ){
                    eLog( thisFunc + " Cannot set Font! reg_key=" + reg_key );
                    return ;
                }
                tBox.Font = fo;
                tBox.Invalidate();
                if(twGirlsForm.DebugNow) log( thisFunc + KjString.str_End );
            } catch ( Exception e1 ){
                // On an exception, every registry value whose key starts with this prefix is
                // removed.
                eLog( thisFunc + e1.ToString() );
                if( Env.Reg != null )
                    Env.Reg.unregAllKeys_startsWith( reg_key );
            }
        }

        private void Menu_Font_writeTab_msgTbox_clicked(object sender, EventArgs e)
        {
            // Each key prefix ends in '.' because the font is stored as several values sharing
            // that prefix.
            textBoxFont_change( this.writeTab_msgTbox, "writeTab.msgTbox." );
        }

        private void Menu_Font_tweetTab_msgTbox_clicked(object sender, EventArgs e)
        {
            // The tweet-tab font is also passed to TwTabManager after a successful change. A false
            // result is only logged, and shown to the user in debug mode.
            if( textBoxFont_change( this.grBox1_msgTbox, "tweetTab.msgTbox." )){
                TwTabManager.update_TweetMsgFont( grBox1_msgTbox.Font );
            } else {
                const string thisFunc = "[Menu_Font_tweetTab_msgTbox_clicked] textBoxFont_change() returned false";
                log( thisFunc );
                if( twGirlsForm.DebugNow ){
                    showUserMessage_direct( thisFunc, thisFunc, true );
                }
            }
        }

        //
        //--- [font] setting ----

        //--- Help ---
        private void Menu_Help_Toppage_clicked(object sender, EventArgs e)
        {
            try {
                // The help menu items each open a fixed page under Env.HelpDir. The post and tab
                // help items share pages with the link labels.
                Env.execWebApp( Env.HelpDir + @"\wt_top.html" );
            } catch {
            }
        }

        private void Menu_Help_Post_tsmi_Click(object sender, EventArgs e)
        {
            try {
                Env.execWebApp( Env.HelpDir + @"\wt_tweet.html" );
            } catch {
            }
        }
        
        private void tabPage_Help_link_clicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            try {
                Env.execWebApp( Env.HelpDir + @"\wt_tab_howtouse.html" );
            } catch {
            }
        }

        private void Menu_Help_TweetTab_tsmi_Click(object sender, EventArgs e)
        {
            try {
                Env.execWebApp( Env.HelpDir + @"\wt_tab_howtouse.html" );
            } catch {
            }
        }

        private void useTwitpicOnDragDrop_tsmi_clicked(object sender, EventArgs e)
        {
            try {
                ToolStripMenuItem tsmi = sender as ToolStripMenuItem;
                // Flips the check mark by hand. The upload uses this flag only when an
                // account's default uploader is neither twitpic nor yfrog.
                if( tsmi.Checked ){
                    tsmi.Checked = false;
                } else {
                    tsmi.Checked = true;
                }
            } catch {
            }
        }

        private void Menu_autoQuote_Help_clicked(object sender, EventArgs e)
        {
            try {
                // Opens the auto-quote help page; failures are ignored like the other help links.
                Env.execWebApp( Env.HelpDir + @"\wt_autoQuote.html" );
            } catch {
            }
        }
        

    }
}
