/*
 * Shows one image file in a resizable window and offers actions on it. These include doubling or
 * halving the window, choosing a page of a multi-page image, printing with a zoom factor, deleting
 * the file when the form closes, saving with JPEG segment filtering, making resized copies,
 * cropping with a draggable rectangle, and embedding or extracting files carried inside a JPEG.
 * The constructor stores its arguments and builds the controls; for JPEG names it starts a
 * background thread that looks for an embedded payload and plays or opens it. Load fits the window
 * to the image and the screen, and repaints of pictureBox1 redraw only after a size change. Most
 * dialogs return their results through end-event handlers that receive the needed state through
 * UserObj and UserStr0.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Globalization;
using System.Data;
using System.ComponentModel;
using System.Threading;			// Thread
using System.Drawing.Printing;
using System.Drawing.Imaging;	// imageFormat
using TorveNix;
using KjTcpIp;

namespace KjFormClassNs
{
/// <summary>
/// Summary description for KjImageView.
/// </summary>
public class KjImageView : System.Windows.Forms.Form
{
	private System.Windows.Forms.MainMenu	mainMenu1;
		/// <summary>
		/// Path of the displayed file. drawImage passes it by reference to KjFile.Exists, so that
		/// call can replace it.
		/// </summary>
		string	_imageFile;
		/// <summary>
		/// Requested left position; KjImageView_Load starts from it and then pulls the window back
		/// onto the primary screen.
		/// </summary>
		int		_x;
		int		_y;
		/// <summary>
		/// Shared environment (work folder, registry, sounds, helpers). It is handed on unchanged
		/// to every viewer or dialog this form opens.
		/// </summary>
		ColorPack _env;
		string	_url;
		string	_urlRef;
		/// <summary>
		/// When true, KjImageView_Closing deletes _imageFile after releasing the images;
		/// menuItem10_Ev sets it and menuItem12_Click clears it.
		/// </summary>
		bool	_deleteFileAtLast;
			/// <summary>
			/// Print scale factor: 1.0 prints at the image's own pixel size, 0.5 at half.
			/// menuItem16_Click_Ev sets it from a percentage divided by 100.
			/// </summary>
			float	_zoomF		=	1.0F;
			/// <summary>
			/// Interpolation name given to get_interpolationMode when printing at a zoom other than
			/// 1.0.
			/// </summary>
			string	_interpolationMode	= "default";
			/// <summary>
			/// Compared with == in the delete handlers. Deletable and CloseAtDelete therefore
			/// behave differently, even though CloseAtDelete's bits contain Deletable's.
			/// </summary>
			OpMode	_opmode		= OpMode.Deletable;
		/// <summary>
		/// Form size at the last real drawImage; -1 guarantees that the first call draws.
		/// </summary>
		int		_formW = -1;
		int		_formH = -1;
		/// <summary>
		/// One-based page shown; drawImage passes _dispPage-1 as the zero-based index.
		/// </summary>
		int		_dispPage = 1;
		/// <summary>
		/// Page count the Pages menu was last built for. The -1 start makes the first
		/// create_pagesMenu call run.
		/// </summary>
		int		_pages = -1;
		/// <summary>
		/// Form size seen by the last pictureBox1_Paint that went on to call drawImage.
		/// </summary>
		int		_prevW = -1;
		int		_prevH = -1;
		/// <summary>
		/// Zero-based index of the next page to print; pd_PrintPage_init resets it to 0 before each
		/// print or preview pass.
		/// </summary>
		MonitoredInt	pd_PrintPage_count = new MonitoredInt(0);
	private System.Windows.Forms.PictureBox pictureBox1;
		/// <summary>The logger (also set by set_log).</summary>
		public DbgLog log;
		/// <summary>
		/// Private alias for the public log field. Every logging call goes through it and does
		/// nothing while it is null.
		/// </summary>
		DbgLog _log{ get{ return log; } set{ log=value; } }
	private System.Windows.Forms.MenuItem menuItem1;
	private System.Windows.Forms.MenuItem menuItem4;
	private System.Windows.Forms.MenuItem menuItem5;
	private System.Windows.Forms.MenuItem menuItem2;
	private System.Windows.Forms.MenuItem menuItem3;
	private System.ComponentModel.IContainer components;
		/// <summary>
		/// Mouse offset inside pictureBox3 where a drag began; -1 means no drag is active, and
		/// pictureBox3_MouseMove then ignores motion.
		/// </summary>
		int mposX	= -1;
		int mposY	= -1;
	private System.Windows.Forms.StatusBar statusBar1;
		/// <summary>
		/// Selection rectangle position and size in pictureBox1 coordinates. They stay -1 until the
		/// rectangle is first shown, and view_selectedRectangleImage uses them as the crop area.
		/// </summary>
		int pBox3_posX = -1;
		int pBox3_posY = -1;
		int pBox3_w = -1;
		int pBox3_h = -1;
	private System.Windows.Forms.StatusBarPanel statusBarPanel1;
	private System.Windows.Forms.StatusBarPanel statusBarPanel2;
	private System.Windows.Forms.StatusBarPanel statusBarPanel3;
	private System.Windows.Forms.MenuItem menuItem6;
	private System.Windows.Forms.MenuItem menuItem8;
	private System.Windows.Forms.MenuItem menuItem9;
		/// <summary>
		/// Items of the Pages submenu; item i stands for page i+1.
		/// </summary>
		MenuItem[] mx = null;
		/// <summary>
		/// Builds the interpolation choices. The current mode comes first when it is not empty, so
		/// it is the preselected entry; the nine labelled modes follow.
		/// </summary>
		private StringUtil get_interpolationModeString(){
			StringUtil	su = new StringUtil();
			if( !KjString.isNOZLS( _interpolationMode ) ){ su.put( _interpolationMode );	}
			su.put( "Default （既定のモード）" );
			su.put( "High    （高品質補間）"  );
			su.put( "Low     （低品質補間）" );
			su.put( "Bicubic （双三次補間）" );
			su.put( "Bilinear（双一次補間）" );
			su.put( "HighQualityBicubic （高品質双三次補間）" );
			su.put( "HighQualityBilinear（高品質双一次補間）" );
			su.put( "NearestNeighbor（最近傍補間、かなり低品質）" );
			su.put( "Invalid （無効）" );
			return su;
		}
		/// <summary>
		/// Maps a name to an InterpolationMode after lower-casing it, so "HighQualityBicubic" and
		/// "highqualitybicubic" both match. Null or any unknown name gives Default, and extra words
		/// after the name also make it unknown.
		/// </summary>
		private System.Drawing.Drawing2D.InterpolationMode
			 get_interpolationMode( string str ){
			if( str != null ){
				str = str.ToLower();
				if( str.Equals("bicubic") ){
					return System.Drawing.Drawing2D.InterpolationMode.Bicubic;
				}else if( str.Equals("bilinear") ){
					return System.Drawing.Drawing2D.InterpolationMode.Bilinear;
				}else if( str.Equals("default") ){
					return System.Drawing.Drawing2D.InterpolationMode.Default;
				}else if( str.Equals("high") ){
					return System.Drawing.Drawing2D.InterpolationMode.High;
				}else if( str.Equals("highqualitybicubic") ){
					return System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
				}else if( str.Equals("highqualitybilinear") ){
					return System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
				}else if( str.Equals("invalid") ){
					return System.Drawing.Drawing2D.InterpolationMode.Invalid;
				}else if( str.Equals("low") ){
					return System.Drawing.Drawing2D.InterpolationMode.Low;
				}else if( str.Equals("nearestneighbor") ){
					return System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
				}
			}
			return System.Drawing.Drawing2D.InterpolationMode.Default;
		}
	private System.Windows.Forms.MenuItem menuItem7;
		/// <summary>
		/// Right-click items of pictureBox1. pBox1_CMpopUp reads them by index (0 = enlarge, 3 =
		/// panel on, 4 = panel off), so their order in createRclickMenu must not change.
		/// </summary>
		MenuItem[]	pBox1_CMarray = null;
	private System.Windows.Forms.Panel panel1;
	private System.Windows.Forms.PictureBox pictureBox2;
	private System.Windows.Forms.MenuItem menuItem17;
	private System.Windows.Forms.MenuItem menuItem10;
	private System.Windows.Forms.MenuItem menuItem11;
	private System.Windows.Forms.MenuItem menuItem12;
	private System.Windows.Forms.MenuItem menuItem13;
	private System.Windows.Forms.MenuItem menuItem14;
	private System.Windows.Forms.MenuItem menuItem15;
	private System.Windows.Forms.MenuItem menuItem16;
	private System.Windows.Forms.MenuItem menuItem18;
	private System.Windows.Forms.MenuItem menuItem19;
	private System.Windows.Forms.MenuItem menuItem20;
	private System.Windows.Forms.MenuItem menuItem21;
	private System.Windows.Forms.MenuItem menuItem22;
		/// <summary>
		/// Image being printed. pd_PrintPage_init loads it, and it is disposed after the last page
		/// or in KjImageView_Closing.
		/// </summary>
		System.Drawing.Image pd_PrintPage_img = null;
	private System.Windows.Forms.StatusBarPanel statusBarPanel4;
	private System.Windows.Forms.MenuItem menuItem23;
	private System.Windows.Forms.MenuItem menuItem24;
	private System.Windows.Forms.MenuItem menuItem25;
	private System.Windows.Forms.MenuItem menuItem26;
	private System.Windows.Forms.MenuItem menuItem27;
	private System.Windows.Forms.MenuItem menuItem28;
	private System.Windows.Forms.MenuItem menuItem29;
	private System.Windows.Forms.MenuItem menuItem30;
		/// <summary>
		/// Background thread started by launchCpktThread for the embedded-payload check.
		/// </summary>
		Thread	_th1	= null;
		/// <summary>
		/// True when the displayed image has the original size. It disables enlarging and lets the
		/// crop read the original file instead of a rescaled copy.
		/// </summary>
		bool _normalViewMode = false;
	private System.Windows.Forms.PictureBox pictureBox3;
	private System.Windows.Forms.MenuItem menuItem32;
	private System.Windows.Forms.MenuItem menuItem31;
	private System.Windows.Forms.MenuItem menuItem33;
	private System.Windows.Forms.MenuItem menuItem34;
	private System.Windows.Forms.MenuItem menuItem35;
	private System.Windows.Forms.MenuItem menuItem36;
	private System.Windows.Forms.MenuItem menuItem37;
	private System.Windows.Forms.MenuItem menuItem38;
		/// <summary>
		/// Original width and height read in KjImageView_Load, or {0,0} when the size could not be
		/// read.
		/// </summary>
		int[]	_wh	= null;
			public bool DeleteFileAtLast {
				get { return _deleteFileAtLast; }
				set {
					_deleteFileAtLast = value;
				}
			}
	/// <summary>
	/// Deletion policy for the window: Undeletable disables delete and move, Deletable asks whether
	/// to close on delete, and CloseAtDelete closes at once. The other names are aliases of the
	/// first two.
	/// </summary>
	public enum OpMode : byte {
		Undeletable		= 0x0,
		Deletable		= 0x1,
		CloseAtDelete	= 0x3,
		Normal			= Deletable,
		Mode_Plus		= Deletable,
		viewJpeg		= Undeletable,
	};
	/// <summary>
	/// InitializeComponent must run before the JPEG menu items are enabled, because it creates
	/// them. The file-extension test then decides whether the embedded-payload thread starts.
	/// </summary>
	public KjImageView(int x, int y, string imageFile, ColorPack env, OpMode mode, string url, string urlRef )
	{
		_imageFile = imageFile;
		_env = env;
		_opmode = mode;
		_url = url;
		_urlRef = urlRef;
		//
		// Required for Windows Form Designer support
		//
		InitializeComponent();

		// The while loop runs at most once and acts as a breakable block: the first matching JPEG
		// extension (in any case) sets OK, and an empty or null name leaves it false.
		KjString ks = new KjString( imageFile );
		bool OK = false;
		while( ks.not_NOZLS ){
			if( ks.EndsWith_igC( ".jpg" ) ){ OK = true; break; }
			if( ks.EndsWith_igC( ".jpeg" ) ){ OK = true; break; }
			if( ks.EndsWith_igC( ".jpe" ) ){ OK = true; break; }
			break;
		}
		if( OK ){
			this.menuItem17.Enabled = true;
			this.menuItem23.Enabled = true;
			//初期化には時間がかかるので、別スレッドにて
			launchCpktThread();
		}
		// The logger is cleared here; callers supply it with set_log after construction.
		_log	= null;
		_x		= x;
		_y		= y;
		// Lets files be dropped onto the picture; see pictureBox1_DragEnter and
		// pictureBox1_DragDrop.
		this.pictureBox1.AllowDrop = true;	// drop files onto the pbox.
		createRclickMenu();
	}
		/// <summary>
		/// Runs Cpkt_th as a background thread so an unfinished scan does not keep the process
		/// alive; a failure to start is ignored and the viewer works without the scan.
		/// </summary>
		private void launchCpktThread(){
			try{
				_th1 = new Thread( new ThreadStart( Cpkt_th ) );
				_th1.IsBackground = true;
				_th1.Start();
			}catch{
			}
		}
		/// <summary>
		/// Worker thread body. It analyzes the JPEG, takes any connected payload and reads its
		/// label, then decides from the media type before ';' what to do. Audio and image payloads
		/// are saved under WorkDir and then played, viewed, or handed to an external program; any
		/// other type ends the method silently.
		/// </summary>
		private void Cpkt_th(){
			try{
				string	ans;
				jpgAnalyzer ana = new jpgAnalyzer( _imageFile );
				if( false == ana.analyze() ){
					return;
				}
				byte[] ba = ana.getConnectedPayload();
				if( ba == null ){ return; }
				KjString ksp = new KjString( ana.getCapsuleLavel( ba, ba.Length ) );
				//
				int		mode = 0;
					// 0:unknown, 1:audio, 2:image
				string	extnotSupported = null;
				// Only the lower-cased media type is compared below; labels built by menu24Ev have
				// the form type;name="file".
				KjString	sv = new KjString( ksp.String );
				sv.useFormer( ';' );
				sv.ToLower();
				// Only audio/x-midi and audio/x-wav go to _env.playSound; any other audio type is
				// saved and handed to the extension mapping.
				if( sv.StartsWith( "audio/" ) ){
					mode = 1;
					if( sv.Equals( "audio/x-midi" )
					 || sv.Equals( "audio/x-wav" )   ){
						// のまま。
					}else{
						extnotSupported = sv.String;
					}
				}else if( sv.StartsWith( "image/" ) ){
					mode = 2;
					// Image subtypes listed in _supportList2 open in a new viewer; for example
					// image/webp is saved and handed to the extension mapping instead.
					if( isSupportedContentType( sv.String ) ){
						// のまま。
					}else{
						extnotSupported = sv.String;
					}
				}
				//
				if( mode == 1 ){
					// A label without a usable file name stops the work here, before anything is
					// written.
					string[] sa = getCapsuleFileNamePart( ksp.String );
					if( sa == null ){ return; }
					// The KjLog built from WorkDir, name and extension supplies the target path
					// (log.FileName) that saveCapsule writes to.
					KjLog log = new KjLog( _env.WorkDir, sa[0], 0, sa[1] );
					log.setTrunc( true );
					ans = ana.saveCapsule( ba, ba.Length, log.FileName );
					// saveCapsule reports failure with an "NG:" prefix; in that case nothing is
					// played or opened.
					if( ans.StartsWith("NG:") ){ return; }
					if( extnotSupported != null ){
						// 拡張子未対応のメッセージタイプだった場合
						if( _env.plMngr == null ){
							PopupMessage.execBy_DLG(
								this,
								"\""+extnotSupported+"\"" +" に対応するアプリケーションは、" +
								"「プロセルピナ」に登録されていません" ,
								10,
								PopupMessage.DispMode.YCenter, _env );
						}else{
							// When the extension mapping cannot start a program for this type, the
							// same popup is shown as when no plugin manager exists.
							if( ! _env.plMngr.ExtRel.exec(
								log.FileName, extnotSupported ) ){
								PopupMessage.execBy_DLG(
									this,
									"\""+extnotSupported+"\"" +" に対応するアプリケーションは、" +
									"「プロセルピナ」に登録されていません" ,
									10,
									PopupMessage.DispMode.YCenter, _env );
							}else{
								// ok en startApp by extRel
							}
						}
					}else{
						// Supported audio is played directly from the saved file.
						_env.playSound( log.FileName, true );
					}
					return;
				}else if( mode == 2 ){
					// Image payload: saved the same way, then opened through execByDlg. The new
					// form is then created on this form's UI thread rather than on the worker, and
					// it closes once its file is deleted.
					string[] sa = getCapsuleFileNamePart( ksp.String );
					if( sa == null ){ return; }
					KjLog log = new KjLog( _env.WorkDir, sa[0], 0, sa[1] );
					log.setTrunc( true );
					ans = ana.saveCapsule( ba, ba.Length, log.FileName );
					if( ans.StartsWith("NG:") ){ return; }
					if( extnotSupported != null ){
						// 拡張子未対応のメッセージタイプだった場合
						if( _env.plMngr == null ){
							PopupMessage.execBy_DLG(
								this,
								"\""+extnotSupported+"\"" +" に対応するアプリケーションは、" +
								"「プロセルピナ」に登録されていません" ,
								10,
								PopupMessage.DispMode.YCenter, _env );
						}else{
							if( ! _env.plMngr.ExtRel.exec(
								log.FileName, extnotSupported ) ){
								PopupMessage.execBy_DLG(
									this,
									"\""+extnotSupported+"\"" +" に対応するアプリケーションは、" +
									"「プロセルピナ」に登録されていません" ,
									10,
									PopupMessage.DispMode.YCenter, _env );
							}else{
								// ok en startApp by extRel
							}
						}
					}else{
						// この前のウィンドウを閉じないで新規ウィンドウを開き、
						// 閉じ方がOpMode.CloseAtDeleteとなるようにする。
						execByDlg( 1, log.FileName );
					}
					return;
				}
			}catch( Exception e ){
				// Any failure in the scan is reported in a message box shown from the worker
				// thread.
				MessageBox.Show( e.ToString() );
			}
		}
		/// <summary>
		/// カプセルのラベルから、WorkDir 直下に置くファイル名(名前と拡張子)を得る。
		/// フォルダ区切り等を含む名前は扱わない。
		/// </summary>
		private static string[] getCapsuleFileNamePart( string label ){
			// Accepts the name only when at least two parts exist, neither is null, neither
			// contains a character that Path.GetInvalidFileNameChars rejects (this includes path
			// separators), and the name is not empty, "." or "..". Otherwise null is returned and
			// Cpkt_th writes nothing.
			string[] sa = jpgAnalyzer.getNamePart( label );
			if( sa == null || sa.Length < 2 ){ return null; }
			char[] invalid = Path.GetInvalidFileNameChars();
			for( int i=0; i<2; i++ ){
				if( sa[i] == null ){ return null; }
				if( sa[i].IndexOfAny( invalid ) >= 0 ){ return null; }
			}
			if( sa[0].Length == 0 || sa[0] == "." || sa[0] == ".." ){ return null; }
			return sa;
		}
		/// <summary>
		/// Subtypes compared after the '/' of a content type, without dots.
		/// </summary>
		private static string[] _supportList2 = new string[] {
				"jpeg", "tiff", "gif", "png", "bmp" };
		/// <summary>
		/// Extensions with leading dots, compared against the lower-cased end of a file name.
		/// </summary>
		public static string[] SupportList = new string[] {
				".jpeg", ".jpg", ".jpe", ".tif", ".tiff", ".gif",
				".png", ".bmp" };
		private static string[] _supportListJpeg = new string[] {
				".jpeg", ".jpg", ".jpe" };
		/// <summary>
		/// 対応する Content-Type (image/*) かどうかチェックする。
		/// </summary>
		public static bool isSupportedContentType( string cType ){
			// Keeps the part after '/' and compares it case-insensitively: "image/PNG" gives "png"
			// and true, "image/x-icon" gives false, and a string with no '/' returns false at
			// once.
			KjString v = new KjString( cType );
			if( !v.useLatter('/') ){
				return false;
			}
			v.ToLower();
			for( int i=0; i<_supportList2.Length; i++ ){
				if( v.Equals( _supportList2[i] ) ){
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// 対応する拡張子ファイルかどうかチェックする。
		/// </summary>
		public static bool isSupportedExtension( string fileName ){
			// "photo.JPG" becomes "photo.jpg" and matches ".jpg". A null name throws inside the
			// try and ends as false.
			try{
				string v = fileName.ToLower(
							CultureInfo.InvariantCulture );
				for( int i=0; i<SupportList.Length; i++ ){
					if( v.EndsWith( SupportList[i],
									StringComparison.Ordinal ) ){
						return true;
					}
				}
			}catch{
			}
			return false;
		}
		/// <summary>
		/// Same test as isSupportedExtension, limited to the three JPEG extensions.
		/// </summary>
		public static bool isJpegExtension( string fileName ){
			try{
				string v = fileName.ToLower(
							CultureInfo.InvariantCulture );
				for( int i=0; i<_supportListJpeg.Length; i++ ){
					if( v.EndsWith( _supportListJpeg[i],
									StringComparison.Ordinal ) ){
						return true;
					}
				}
			}catch{
			}
			return false;
		}
		/// <summary>
		/// Signature matching dlg_openMore, so execByDlg can queue it with BeginInvoke.
		/// </summary>
		private delegate void DLG_openMore(
				object o_mode,
				object prm1 );
		public delegate void DLG_p1( object p1 );
		/// <summary>
		/// Queues mDLG with p1 on this form's UI thread and returns without waiting. OK_PREFIX
		/// means it was queued, not that it ran; NG_PREFIX plus the exception text means
		/// BeginInvoke threw.
		/// </summary>
		public string execDlg_p1( DLG_p1 mDLG, object p1 ){
			try{
				object[] oa = new object[1];
				oa[0] = p1;
				this.BeginInvoke( mDLG, oa );
			}catch( Exception e ){
				return KjString.NG_PREFIX + e.ToString();
			}
			return KjString.OK_PREFIX;
		}
		/// <summary>
		/// Packs the mode and file name for dlg_openMore and queues it on the UI thread. The caller
		/// is the scan thread, which can start before the window handle exists.
		/// </summary>
		private void execByDlg( int mode, string fname ){
			try{
				object[] oa = new object[2];
				oa[0] = mode;
				oa[1] = fname;
				DLG_openMore dgb = new DLG_openMore( dlg_openMore );
				// windowハンドルが出来るまで待つ
				while( !this.IsHandleCreated ){
					// BeginInvoke needs a window handle, so the thread polls every 20 ms until it
					// exists.
					Thread.Sleep( 20 );
				}
				this.BeginInvoke( dgb, oa );
			}catch( Exception e ){
				MessageBox.Show( e.ToString() );
			}
		}
		/// <summary>
		/// Runs on the UI thread. Mode 0 closes this form; mode 1 opens fname in a new
		/// CloseAtDelete viewer 10 px up and left of this one and passes on the logger. Errors are
		/// ignored.
		/// </summary>
		private void dlg_openMore( object o_mode, object prm1 ){
			try{
				int v = (int)o_mode;
				if( v == 0 ){
					this.Close();
				}else if( v == 1 ){
					KjImageView v2 = new KjImageView(
						this.Left - 10,
						this.Top  - 10,
						prm1 as string,
						this._env,
						OpMode.CloseAtDelete,
						null, null );
					// The child has no logger of its own until it gets this one.
					v2.set_log( this._log );
					v2.Show();
				}
			}catch{
			}
		}
		public void set_log(
				DbgLog	log ){
			_log = log;
		}
		/// <summary>
		/// Every line is tagged "[KjImageView]" so this form's entries can be found in the shared
		/// log.
		/// </summary>
		private void wLog( string str ){
			if( _log == null ){ return; }
			_log.wLog( "[KjImageView]" + str );
		}
		/// <summary>
		/// Logs the message with a "[!]" tag and, when an exception is given, a second line with
		/// its full text.
		/// </summary>
		private void eLog( string str, System.Exception ex ){
			if( _log == null ){ return; }
			_log.wLog( "[!][KjImageView]" + str );
			if( ex != null ){
				_log.wLog( " Exception Inf:" + ex.ToString() );
			}
		}
	/// <summary>
	/// Clean up any resources being used.
	/// </summary>
	protected override void Dispose( bool disposing )
	{
		// Only disposing releases the component container; the base class handles the rest.
		if( disposing )
		{
			if(components != null)
			{
				components.Dispose();
			}
		}
		base.Dispose( disposing );
	}

#region Windows Form Designer generated code
	/// <summary>
	/// Required method for Designer support - do not modify
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent()
	{
		this.components = new System.ComponentModel.Container();
		System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(KjImageView));
		this.mainMenu1 = new System.Windows.Forms.MainMenu(this.components);
		this.menuItem1 = new System.Windows.Forms.MenuItem();
		this.menuItem17 = new System.Windows.Forms.MenuItem();
		this.menuItem18 = new System.Windows.Forms.MenuItem();
		this.menuItem4 = new System.Windows.Forms.MenuItem();
		this.menuItem5 = new System.Windows.Forms.MenuItem();
		this.menuItem11 = new System.Windows.Forms.MenuItem();
		this.menuItem10 = new System.Windows.Forms.MenuItem();
		this.menuItem12 = new System.Windows.Forms.MenuItem();
		this.menuItem2 = new System.Windows.Forms.MenuItem();
		this.menuItem19 = new System.Windows.Forms.MenuItem();
		this.menuItem30 = new System.Windows.Forms.MenuItem();
		this.menuItem29 = new System.Windows.Forms.MenuItem();
		this.menuItem28 = new System.Windows.Forms.MenuItem();
		this.menuItem20 = new System.Windows.Forms.MenuItem();
		this.menuItem15 = new System.Windows.Forms.MenuItem();
		this.menuItem13 = new System.Windows.Forms.MenuItem();
		this.menuItem16 = new System.Windows.Forms.MenuItem();
		this.menuItem14 = new System.Windows.Forms.MenuItem();
		this.menuItem22 = new System.Windows.Forms.MenuItem();
		this.menuItem3 = new System.Windows.Forms.MenuItem();
		this.menuItem6 = new System.Windows.Forms.MenuItem();
		this.menuItem7 = new System.Windows.Forms.MenuItem();
		this.menuItem8 = new System.Windows.Forms.MenuItem();
		this.menuItem32 = new System.Windows.Forms.MenuItem();
		this.menuItem31 = new System.Windows.Forms.MenuItem();
		this.menuItem9 = new System.Windows.Forms.MenuItem();
		this.menuItem21 = new System.Windows.Forms.MenuItem();
		this.menuItem23 = new System.Windows.Forms.MenuItem();
		this.menuItem24 = new System.Windows.Forms.MenuItem();
		this.menuItem25 = new System.Windows.Forms.MenuItem();
		this.menuItem26 = new System.Windows.Forms.MenuItem();
		this.menuItem27 = new System.Windows.Forms.MenuItem();
		this.pictureBox1 = new System.Windows.Forms.PictureBox();
		this.pictureBox3 = new System.Windows.Forms.PictureBox();
		this.statusBar1 = new System.Windows.Forms.StatusBar();
		this.statusBarPanel1 = new System.Windows.Forms.StatusBarPanel();
		this.statusBarPanel2 = new System.Windows.Forms.StatusBarPanel();
		this.statusBarPanel3 = new System.Windows.Forms.StatusBarPanel();
		this.statusBarPanel4 = new System.Windows.Forms.StatusBarPanel();
		this.panel1 = new System.Windows.Forms.Panel();
		this.pictureBox2 = new System.Windows.Forms.PictureBox();
		this.menuItem33 = new System.Windows.Forms.MenuItem();
		this.menuItem34 = new System.Windows.Forms.MenuItem();
		this.menuItem35 = new System.Windows.Forms.MenuItem();
		this.menuItem36 = new System.Windows.Forms.MenuItem();
		this.menuItem37 = new System.Windows.Forms.MenuItem();
		this.menuItem38 = new System.Windows.Forms.MenuItem();
		((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
		this.pictureBox1.SuspendLayout();
		((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).BeginInit();
		((System.ComponentModel.ISupportInitialize)(this.statusBarPanel1)).BeginInit();
		((System.ComponentModel.ISupportInitialize)(this.statusBarPanel2)).BeginInit();
		((System.ComponentModel.ISupportInitialize)(this.statusBarPanel3)).BeginInit();
		((System.ComponentModel.ISupportInitialize)(this.statusBarPanel4)).BeginInit();
		this.panel1.SuspendLayout();
		((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).BeginInit();
		this.SuspendLayout();
		// 
		// mainMenu1
		// 
		this.mainMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																				  this.menuItem1,
																				  this.menuItem6,
																				  this.menuItem9,
																				  this.menuItem21});
		// 
		// menuItem1
		// 
		this.menuItem1.Index = 0;
		this.menuItem1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																				  this.menuItem17,
																				  this.menuItem18,
																				  this.menuItem4,
																				  this.menuItem5,
																				  this.menuItem11,
																				  this.menuItem10,
																				  this.menuItem12,
																				  this.menuItem2,
																				  this.menuItem19,
																				  this.menuItem30,
																				  this.menuItem29,
																				  this.menuItem28,
																				  this.menuItem20,
																				  this.menuItem15,
																				  this.menuItem13,
																				  this.menuItem16,
																				  this.menuItem14,
																				  this.menuItem22,
																				  this.menuItem3});
		this.menuItem1.Text = "&File";
		// 
		// menuItem17
		// 
		this.menuItem17.Enabled = false;
		this.menuItem17.Index = 0;
		this.menuItem17.Text = "JPEG File &Info ...";
		this.menuItem17.Click += new System.EventHandler(this.menuItem17_Click);
		// 
		// menuItem18
		// 
		this.menuItem18.Index = 1;
		this.menuItem18.Text = "-";
		// 
		// menuItem4
		// 
		this.menuItem4.Index = 2;
		this.menuItem4.Text = "[x&2] 表示エリア拡大 (Double size)";
		this.menuItem4.Click += new System.EventHandler(this.menuItem4_Click);
		// 
		// menuItem5
		// 
		this.menuItem5.Index = 3;
		this.menuItem5.Text = "[/2] 表示エリア縮小 (&Half size)";
		this.menuItem5.Click += new System.EventHandler(this.menuItem5_Click);
		// 
		// menuItem11
		// 
		this.menuItem11.Index = 4;
		this.menuItem11.Text = "-";
		// 
		// menuItem10
		// 
		this.menuItem10.Index = 5;
		this.menuItem10.Shortcut = System.Windows.Forms.Shortcut.Del;
		this.menuItem10.Text = "ディスクから削除 (&Delete) ...";
		this.menuItem10.Click += new System.EventHandler(this.menuItem10_Click);
		// 
		// menuItem12
		// 
		this.menuItem12.Enabled = false;
		this.menuItem12.Index = 6;
		this.menuItem12.Text = "削除の取消 (&Undo Delete)";
		this.menuItem12.Click += new System.EventHandler(this.menuItem12_Click);
		// 
		// menuItem2
		// 
		this.menuItem2.Index = 7;
		this.menuItem2.Text = "-";
		// 
		// menuItem19
		// 
		this.menuItem19.Index = 8;
		this.menuItem19.Shortcut = System.Windows.Forms.Shortcut.CtrlS;
		this.menuItem19.Text = "名前をつけて保存 (&Save as) ...";
		this.menuItem19.Click += new System.EventHandler(this.menu19_saveFile);
		// 
		// menuItem30
		// 
		this.menuItem30.Index = 9;
		this.menuItem30.Shortcut = System.Windows.Forms.Shortcut.CtrlC;
		this.menuItem30.Text = "画像をコピー (Copy)";
		this.menuItem30.Click += new System.EventHandler(this.menu30_copyThisImage);
		// 
		// menuItem29
		// 
		this.menuItem29.Index = 10;
		this.menuItem29.Text = "サイズを変更して複製 (&New Resized Image)";
		this.menuItem29.Click += new System.EventHandler(this.menuItem29_Click);
		// 
		// menuItem28
		// 
		this.menuItem28.Index = 11;
		this.menuItem28.Text = "ファイルパスをコピー (&Copy file path)";
		this.menuItem28.Click += new System.EventHandler(this.menuItem28_Click);
		// 
		// menuItem20
		// 
		this.menuItem20.Index = 12;
		this.menuItem20.Text = "-";
		// 
		// menuItem15
		// 
		this.menuItem15.Index = 13;
		this.menuItem15.Text = "[Print] 印刷プレヴュー (P&review) ...";
		this.menuItem15.Click += new System.EventHandler(this.menuItem15_Click);
		// 
		// menuItem13
		// 
		this.menuItem13.Index = 14;
		this.menuItem13.Shortcut = System.Windows.Forms.Shortcut.CtrlP;
		this.menuItem13.Text = "[&Print] 印刷";
		this.menuItem13.Click += new System.EventHandler(this.menuItem13_Click);
		// 
		// menuItem16
		// 
		this.menuItem16.Index = 15;
		this.menuItem16.Text = "[Print] 印刷の拡大率 (&Zoom) ...";
		this.menuItem16.Click += new System.EventHandler(this.menuItem16_Click);
		// 
		// menuItem14
		// 
		this.menuItem14.Index = 16;
		this.menuItem14.Text = "-";
		// 
		// menuItem22
		// 
		this.menuItem22.Index = 17;
		this.menuItem22.Shortcut = System.Windows.Forms.Shortcut.CtrlM;
		this.menuItem22.Text = "画像を移動して終了 (&Move and Close)";
		this.menuItem22.Click += new System.EventHandler(this.menu22_moveAndClose);
		// 
		// menuItem3
		// 
		this.menuItem3.Index = 18;
		this.menuItem3.Text = "[Close] 閉じる (&X)";
		this.menuItem3.Click += new System.EventHandler(this.menuItem3_Click);
		// 
		// menuItem6
		// 
		this.menuItem6.Index = 1;
		this.menuItem6.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																				  this.menuItem7,
																				  this.menuItem8,
																				  this.menuItem32,
																				  this.menuItem31,
																				  this.menuItem33});
		this.menuItem6.Text = "&Panel";
		// 
		// menuItem7
		// 
		this.menuItem7.Index = 0;
		this.menuItem7.Text = "Panel O&N";
		this.menuItem7.Click += new System.EventHandler(this.menuItem7_Click);
		// 
		// menuItem8
		// 
		this.menuItem8.Enabled = false;
		this.menuItem8.Index = 1;
		this.menuItem8.Text = "Panel OF&F";
		this.menuItem8.Click += new System.EventHandler(this.menuItem8_Click);
		// 
		// menuItem32
		// 
		this.menuItem32.Index = 2;
		this.menuItem32.Text = "-";
		// 
		// menuItem31
		// 
		this.menuItem31.Index = 3;
		this.menuItem31.Shortcut = System.Windows.Forms.Shortcut.F1;
		this.menuItem31.Text = "&Select On/Off";
		this.menuItem31.Click += new System.EventHandler(this.menu31_selectRectangle);
		// 
		// menuItem9
		// 
		this.menuItem9.Enabled = false;
		this.menuItem9.Index = 2;
		this.menuItem9.Text = "P&ages";
		// 
		// menuItem21
		// 
		this.menuItem21.Index = 3;
		this.menuItem21.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																				   this.menuItem23});
		this.menuItem21.Text = "&Tools";
		// 
		// menuItem23
		// 
		this.menuItem23.Enabled = false;
		this.menuItem23.Index = 0;
		this.menuItem23.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																				   this.menuItem24,
																				   this.menuItem25,
																				   this.menuItem26,
																				   this.menuItem27});
		this.menuItem23.Text = "&Jpeg Capsule";
		// 
		// menuItem24
		// 
		this.menuItem24.Index = 0;
		this.menuItem24.Text = "埋め込み (&Capsulate)";
		this.menuItem24.Click += new System.EventHandler(this.menuItem24_Click);
		// 
		// menuItem25
		// 
		this.menuItem25.Index = 1;
		this.menuItem25.Text = "取り出し (&Uncapsulate)";
		this.menuItem25.Click += new System.EventHandler(this.menuItem25_Click);
		// 
		// menuItem26
		// 
		this.menuItem26.Index = 2;
		this.menuItem26.Text = "-";
		// 
		// menuItem27
		// 
		this.menuItem27.Index = 3;
		this.menuItem27.Text = "メアドJPEG の作成 (Create &MailAddress-JPEG) ...";
		this.menuItem27.Click += new System.EventHandler(this.menuItem27_Click);
		// 
		// pictureBox1
		// 
		this.pictureBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			| System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
		this.pictureBox1.Controls.AddRange(new System.Windows.Forms.Control[] {
																				  this.pictureBox3});
		this.pictureBox1.Location = new System.Drawing.Point(0, 0);
		this.pictureBox1.Name = "pictureBox1";
		this.pictureBox1.Size = new System.Drawing.Size(662, 644);
		this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
		this.pictureBox1.TabIndex = 0;
		this.pictureBox1.TabStop = false;
		this.pictureBox1.DoubleClick += new System.EventHandler(this.pictureBox1_DoubleClick);
		this.pictureBox1.DragOver += new System.Windows.Forms.DragEventHandler(this.pictureBox1_DragOver);
		this.pictureBox1.DragDrop += new System.Windows.Forms.DragEventHandler(this.pictureBox1_DragDrop);
		this.pictureBox1.MouseDown += new System.Windows.Forms.MouseEventHandler(this.pictureBox1_MouseDown);
		this.pictureBox1.Paint += new System.Windows.Forms.PaintEventHandler(this.pictureBox1_Paint);
		this.pictureBox1.DragEnter += new System.Windows.Forms.DragEventHandler(this.pictureBox1_DragEnter);
		// 
		// pictureBox3
		// 
		this.pictureBox3.BackColor = System.Drawing.Color.Transparent;
		this.pictureBox3.Location = new System.Drawing.Point(451, 559);
		this.pictureBox3.Name = "pictureBox3";
		this.pictureBox3.Size = new System.Drawing.Size(100, 50);
		this.pictureBox3.TabIndex = 3;
		this.pictureBox3.TabStop = false;
		this.pictureBox3.Visible = false;
		this.pictureBox3.MouseMove += new System.Windows.Forms.MouseEventHandler(this.pictureBox3_MouseMove);
		this.pictureBox3.MouseDown += new System.Windows.Forms.MouseEventHandler(this.pictureBox3_MouseDown);
		this.pictureBox3.MouseUp += new System.Windows.Forms.MouseEventHandler(this.pictureBox3_MouseUp);
		// 
		// statusBar1
		// 
		this.statusBar1.Location = new System.Drawing.Point(0, 643);
		this.statusBar1.Name = "statusBar1";
		this.statusBar1.Panels.AddRange(new System.Windows.Forms.StatusBarPanel[] {
																					  this.statusBarPanel1,
																					  this.statusBarPanel2,
																					  this.statusBarPanel3,
																					  this.statusBarPanel4});
		this.statusBar1.ShowPanels = true;
		this.statusBar1.Size = new System.Drawing.Size(664, 22);
		this.statusBar1.TabIndex = 1;
		// 
		// statusBarPanel1
		// 
		this.statusBarPanel1.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Contents;
		this.statusBarPanel1.Name = "statusBarPanel1";
		this.statusBarPanel1.Text = "Size";
		this.statusBarPanel1.Width = 36;
		// 
		// statusBarPanel2
		// 
		this.statusBarPanel2.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Contents;
		this.statusBarPanel2.Name = "statusBarPanel2";
		this.statusBarPanel2.Text = "Current";
		this.statusBarPanel2.Width = 54;
		// 
		// statusBarPanel3
		// 
		this.statusBarPanel3.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Contents;
		this.statusBarPanel3.Name = "statusBarPanel3";
		this.statusBarPanel3.Text = "fileName";
		this.statusBarPanel3.Width = 59;
		// 
		// statusBarPanel4
		// 
		this.statusBarPanel4.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Contents;
		this.statusBarPanel4.Name = "statusBarPanel4";
		this.statusBarPanel4.Text = "Page=1";
		this.statusBarPanel4.Width = 52;
		// 
		// panel1
		// 
		this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			| System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
		this.panel1.AutoScroll = true;
		this.panel1.BackColor = System.Drawing.Color.Black;
		this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
		this.panel1.Controls.AddRange(new System.Windows.Forms.Control[] {
																			 this.pictureBox2});
		this.panel1.ForeColor = System.Drawing.Color.White;
		this.panel1.Location = new System.Drawing.Point(16, 16);
		this.panel1.Name = "panel1";
		this.panel1.Size = new System.Drawing.Size(500, 500);
		this.panel1.TabIndex = 2;
		this.panel1.Visible = false;
		// 
		// pictureBox2
		// 
		this.pictureBox2.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
			| System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
		this.pictureBox2.BackColor = System.Drawing.Color.Black;
		this.pictureBox2.Location = new System.Drawing.Point(0, 0);
		this.pictureBox2.Name = "pictureBox2";
		this.pictureBox2.Size = new System.Drawing.Size(496, 496);
		this.pictureBox2.TabIndex = 0;
		this.pictureBox2.TabStop = false;
		// 
		// menuItem33
		// 
		this.menuItem33.Enabled = false;
		this.menuItem33.Index = 4;
		this.menuItem33.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					this.menuItem34,
																					this.menuItem36,
																					this.menuItem38,
																					this.menuItem35,
																					this.menuItem37});
		this.menuItem33.Text = "Selected &Rectangle";
		// 
		// menuItem34
		// 
		this.menuItem34.Index = 0;
		this.menuItem34.Shortcut = System.Windows.Forms.Shortcut.F5;
		this.menuItem34.Text = "Width++";
		this.menuItem34.Click += new System.EventHandler(this.menuItem34_Click);
		// 
		// menuItem35
		// 
		this.menuItem35.Index = 3;
		this.menuItem35.Shortcut = System.Windows.Forms.Shortcut.F6;
		this.menuItem35.Text = "Height++";
		this.menuItem35.Click += new System.EventHandler(this.menuItem35_Click);
		// 
		// menuItem36
		// 
		this.menuItem36.Index = 1;
		this.menuItem36.Shortcut = System.Windows.Forms.Shortcut.ShiftF5;
		this.menuItem36.Text = "Width--";
		this.menuItem36.Click += new System.EventHandler(this.menuItem36_Click);
		// 
		// menuItem37
		// 
		this.menuItem37.Index = 4;
		this.menuItem37.Shortcut = System.Windows.Forms.Shortcut.ShiftF6;
		this.menuItem37.Text = "Height--";
		this.menuItem37.Click += new System.EventHandler(this.menuItem37_Click);
		// 
		// menuItem38
		// 
		this.menuItem38.Index = 2;
		this.menuItem38.Text = "-";
		// 
		// KjImageView
		// 
		this.AutoScaleBaseSize = new System.Drawing.Size(5, 12);
		this.ClientSize = new System.Drawing.Size(664, 665);
		this.Controls.AddRange(new System.Windows.Forms.Control[] {
																	  this.panel1,
																	  this.statusBar1,
																	  this.pictureBox1});
		this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
		this.KeyPreview = true;
		this.Menu = this.mainMenu1;
		this.MinimumSize = new System.Drawing.Size(150, 150);
		this.Name = "KjImageView";
		this.Text = "PROSERPINE Image Viewer";
		this.Load += new System.EventHandler(this.KjImageView_Load);
		this.Paint += new System.Windows.Forms.PaintEventHandler(this.KjImageView_Paint);
		this.Closing += new System.ComponentModel.CancelEventHandler(this.KjImageView_Closing);
		this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.KjImageView_KeyDown);
		((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
		this.pictureBox1.ResumeLayout(false);
		((System.ComponentModel.ISupportInitialize)(this.pictureBox3)).EndInit();
		((System.ComponentModel.ISupportInitialize)(this.statusBarPanel1)).EndInit();
		((System.ComponentModel.ISupportInitialize)(this.statusBarPanel2)).EndInit();
		((System.ComponentModel.ISupportInitialize)(this.statusBarPanel3)).EndInit();
		((System.ComponentModel.ISupportInitialize)(this.statusBarPanel4)).EndInit();
		this.panel1.ResumeLayout(false);
		((System.ComponentModel.ISupportInitialize)(this.pictureBox2)).EndInit();
		this.ResumeLayout(false);

	}
#endregion

	/// <summary>
	/// File &gt; Close.
	/// </summary>
	private void menuItem3_Click(object sender, System.EventArgs e)
	{
		this.Close();
	}
	/// <summary>
	/// Loads the file and draws the selected page into pictureBox1, updates the status and Pages
	/// menu, and compares the shown size with _wh to set the title and _normalViewMode. It returns
	/// false when it skips the work (same size and force false), when the file is missing, or on
	/// failure.
	/// </summary>
	public  bool drawImage( bool force ){
		const string where = "[drawImage]";
		//強制指令が無くて、前回と同じサイズならば、省略
		if( force == false ){
			// Without force, an unchanged form size means the image already shown is still right.
			if( this.Width == _formW && this.Height == _formH ){
				return false;
			}
		}
		// The size is recorded before loading, so a failed load is not retried until the size
		// changes or force is passed.
		_formW = this.Width;
		_formH = this.Height;
		//
		//
		
		string	ans;
		int		pages = -1;
			// 複数ページ(TIFF等)対応
		try{
			// Missing file: delete, move, print, preview and zoom are disabled and the page panel
			// shows "NO FILE".
			if( !KjFile.Exists(ref this._imageFile, true) ){
				menuItem10.Enabled = false;
				menuItem22.Enabled = false;
				menuItem13.Enabled = false;
				menuItem15.Enabled = false;
				menuItem16.Enabled = false;
				statusBarPanel4.Text = "NO FILE";
				return false;
			}
			wLog( where + " Let's draw \""+ this._imageFile + "\"..." );
			KjGraphics g = new KjGraphics();
			// Reading all bytes first makes the Bitmap hold an in-memory copy, so the file itself
			// is not held open by the display.
			Bitmap	bmp = new Bitmap( new MemoryStream( File.ReadAllBytes( _imageFile ) ) );
			if( bmp == null ){
				eLog( where + " CANNOT create Bitmap!", null );
				return false; 
			}
			// Gets the page count while passing the zero-based page to show; e.g. Page=2 passes 1.
			pages = g.pageCount( bmp, _dispPage - 1 );
			ans = KjFormCls.drawPicBox( bmp, 
								this.pictureBox1, true, null, false );
			if( ans.StartsWith( KjString.NG_PREFIX, StringComparison.Ordinal ) ){   return false; }
		}catch( Exception e ){
			// The error is shown but the method goes on; if no image was set, reading
			// pictureBox1.Image below fails and returns false.
			MessageBox.Show( this, where + e.ToString() ); 
		}
		//
		int	pic_w, pic_h;
		try{
			// Size of the image as drawn, which can be smaller than the original in _wh.
			pic_w = this.pictureBox1.Image.Width;
			pic_h = this.pictureBox1.Image.Height;
			statusBarPanel2.Text = "Current size: width=" + pic_w +
				" height=" + pic_h + " pages=" + pages;
			create_pagesMenu( pages );
			// Equal sizes mean 1:1 display. Enlarging is then disabled and cropping can use the
			// original file directly.
			if( _wh != null ){
				if( _wh[0] == pic_w && _wh[1] == pic_h ){
					this.Text = "Normal Viewing Mode (1:1 ratio) Width=" + _wh[0] + 
						" Height=" + _wh[1] + 
						" - " + _imageFile;
					_normalViewMode = true;
					menuItem4.Enabled = false;
				}else{
					this.Text =
						"[縮小表示] (Original Width=" + _wh[0] + 
						" Height=" + _wh[1] + 
						") - " + _imageFile;
					_normalViewMode = false;
					menuItem4.Enabled = true;
				}
			}
		}catch{
			statusBarPanel2.Text = "";
			return false;
		}
		return true;
	}
	/// <summary>
	///  Pageメニューを作成する。
	/// </summary>
	private void create_pagesMenu( int pages ){
		// The menu is rebuilt only when the page count changes, so page switches keep the current
		// check marks.
		if( pages == _pages ){ return; }
		_pages = pages;
		if( pages < 2 ){
			menuItem9.Enabled = false;
			return;
		}
		try{
			 // A 3-page file gives "Page 1" to "Page 3", all with pageMenuEv as handler;
			 // pageMenuEv reads the number back from the text.
			 mx = new MenuItem[pages];
			 for( int i=1; i<=pages; i++ ){
			 	EventHandler ev = new EventHandler(pageMenuEv);
				mx[i-1] = new MenuItem( "Page " + i, ev );
			 }
			 menuItem9.MenuItems.Clear();
			 menuItem9.MenuItems.AddRange( mx );
		}catch( Exception e ){
			this.Text = e.ToString();
		}
		// The first page starts checked, matching _dispPage's initial value of 1.
		mx[0].Checked = true;
		menuItem9.Enabled = true;
	}
	/// <summary>
	/// Moves the check mark to the clicked item, parses its number from the "Page n" text, and
	/// redraws with force only when the page actually changed.
	/// </summary>
	private void pageMenuEv( object s, EventArgs args ){
		int	i;
		MenuItem mi = (MenuItem)s;
		if( mx == null ){ return; }
		for( i=0; i<mx.Length; i++ ){
			mx[i].Checked = false;
		}
		mi.Checked = true;
		// "Page 3" is split after "Page" and trimmed of spaces, leaving "3" for the conversion.
		KjString	ks = new KjString( mi.Text );
		if( ks.Divide( "Page", "" ) ){ ks.useLatter(); }
		ks.Trim( "", ' ' );
		int	v = 1;
		ks.convertToInt32_hyper( ref v );
		statusBarPanel4.Text = "Page=" + v;
		// Force is needed because the form size has not changed, and drawImage(false) would skip
		// the work.
		if( v != _dispPage ){
			_dispPage = v;
			drawImage( true );
		}
	}
	

	private void KjImageView_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
	{
		//ズーム等でWindow中のpictureBox1のEventが発生する為、無効化する
	}

	/// <summary>
	/// Paint fires often (on scrolling, overlaps and similar events), so only a change in the
	/// form's size leads to drawImage.
	/// </summary>
	private void pictureBox1_Paint(object sender, System.Windows.Forms.PaintEventArgs e)
	{
		try{
			// The size comparison is what stops the draw from recursing: drawing into the box
			// raises Paint again.
			if( _prevW == this.Width && _prevH == this.Height ){
				return;
			}
			_prevW = this.Width;
			_prevH = this.Height;
			drawImage( false );
		}catch{
		}
	}
	
	/// <summary>
	/// Reads the original size, then sets Top/Height and Left/Width so the window fits the image
	/// plus a margin while staying on the primary screen. It also fills the size and type panels
	/// and disables delete and move for Undeletable.
	/// </summary>
	private void KjImageView_Load(object sender, System.EventArgs e)
	{
		const string __log__ = "[KjImageView_Load]";
		try{
			if( _log != null ){
				wLog(__log__ + " Enter, _x=" + _x + ", _y=" + _y );
			}
			//
			KjGraphics g = new KjGraphics();
			g.set_log( _log );
			// The original pixel size is read here; it drives the window size and is compared in
			// drawImage and doubleSize.
			_wh = g.get_imageSize( this._imageFile );
			// An unreadable size becomes {0,0}, so the layout below uses the margins only.
			if( _wh == null ){
				_wh = new int[2];
				_wh[0] = 0;
				_wh[1] = 0;
			}
			this.Text = "Original Size: width=" + _wh[0] + 
					" height=" + _wh[1] + 
					"   (" + _imageFile + ")";
			//
			int disp_h = Screen.PrimaryScreen.Bounds.Height - 30;
			// The measured border height is only logged; the fixed 100 on the next line is what
			// the layout uses.
			int form_h = this.Height - this.ClientRectangle.Height;
			if( _log != null ){
				wLog(__log__+" FormMargin=" + form_h );
			}
			form_h = 100;
			// With disp_h 1050 (a 1080-high screen) and image height 900: _y 200 gives 200+900+100
			// = 1200 > 1050, so the second case sets Top = 1050-900-100 = 50 and Height = 1000. An
			// image 1200 high takes the third case: Top 0, Height 1050.
			if( _y + _wh[1] + form_h <= disp_h ){
				this.Top = _y;
				this.Height = _wh[1] + form_h;
			}else if( _wh[1] + form_h <= disp_h ){
				this.Top = disp_h - _wh[1] - form_h;
				this.Height = _wh[1] + form_h;
			}else if( _wh[1] + form_h > disp_h ){
				this.Top = 0;
				this.Height = disp_h;
			}else{
				this.Top = _y;
			}
			//
			int	disp_w = Screen.PrimaryScreen.Bounds.Width - 16;
			// The width margin is 32 px, with a minimum width of 150. On a 1920-wide screen disp_w
			// is 1904. With _x 1000 and image width 1000, 2032 > 1904 but 1032 fits, so the next
			// case moves the window left.
			if( _x + _wh[0] + 32 <= disp_w ){
				this.Left = _x;
				if( _wh[0] + 32 < 150 ){
					this.Width = 150;
				}else{
					this.Width = _wh[0] + 32;
				}
			}else if( _wh[0] + 32 <= disp_w ){
				// leftAdj = 1904-1032-5-1000 = -133, so Left becomes 867 and the right edge lands
				// 5 px inside disp_w.
				int	leftAdj = disp_w - (_wh[0] + 32) - 5 - _x; // この引数では右にはみ出す場合
				this.Left = _x + leftAdj;
				this.Width = _wh[0] + 32;
			}else{
				//画像を全部表示出来ない為、
				//画面左端にくっつけて配置。
				this.Left = 0;
				this.Width = disp_w;
			}
			// A negative size from KjFile.Size is shown as unknown.
			long	ss = KjFile.Size( _imageFile );
			if( ss >= 0 ){
				statusBarPanel1.Text = "Size: " + ss + "[byte]";
			}else{
				statusBarPanel1.Text = "[!] Size UNKNOWN";
			}
			//
			string[] names = KjFile.get_fInfStrings( this._imageFile );
			// names[2] is the extension part, shown upper-cased as the file type.
			this.statusBarPanel3.Text = names[2].ToUpper()+"ファイル";
			// Undeletable windows disable both delete and move-and-close.
			if( OpMode.Undeletable == _opmode ){
				menuItem10.Enabled = false;
				menuItem22.Enabled = false;
			}
			if( _log != null ){
				wLog(__log__+KjString.str_End);
			}
		}catch( Exception ex ){
			eLog( __log__ , ex );
		}
	}
	/// <summary>
	/// Builds the right-click menu for pictureBox1. Each handler reuses the same code as its
	/// main-menu counterpart.
	/// </summary>
	private void createRclickMenu(){
		EventHandler ev1 = new EventHandler( rMenu_1_Click );
		EventHandler ev2 = new EventHandler( rMenu_2_Click );
		EventHandler ev3 = new EventHandler( rMenu_3_Click );
		EventHandler ev5 = new EventHandler( rMenu_5_Click );
		EventHandler ev6 = new EventHandler( rMenu_6_Click );
		EventHandler ev7 = new EventHandler( rMenu_7_Click );
		ContextMenu	cm = new ContextMenu();
		MenuItem mx = new MenuItem( "[x2] 画面サイズを倍にする"
										, ev1 );
		MenuItem mx3 = new MenuItem( "[/2] 画面サイズを半分にする"
										, ev3 );
		MenuItem mx7 = new MenuItem( "[x2,H] 画面の縦高サイズを倍にする"
										, ev7 );
		MenuItem mx5 = new MenuItem( "[Panel ON] パネルを表示する"
										, ev5 );
		MenuItem mx6 = new MenuItem( "[Panel OFF] パネルを消去する"
										, ev6 );
		MenuItem mx0 = new MenuItem( "-" );
		MenuItem my = new MenuItem( "[Close] 終了"
										, ev2 );
		// Indices 0, 3 and 4 of this array are toggled in pBox1_CMpopUp, so the order must match
		// there.
		this.pBox1_CMarray = new MenuItem[] {
				mx, mx3, mx7, mx5, mx6, mx0, my 
		};
		cm.MenuItems.AddRange( pBox1_CMarray );
		this.pictureBox1.ContextMenu = cm;
		cm.Popup += new EventHandler( pBox1_CMpopUp );
	}
	/// <summary>
	/// Runs just before the context menu opens. It disables enlarging at 1:1 view and enables only
	/// the panel toggle that changes the panel's state.
	/// </summary>
	private void pBox1_CMpopUp( object s, EventArgs e ){
		try{
			//　等倍表示の時は、拡大メニューを使用禁止　
			if( this._normalViewMode == true ){
				pBox1_CMarray[ 0 ].Enabled = false;
			}else{
				pBox1_CMarray[ 0 ].Enabled = true;
			}
			//
			if( panel1.Visible == true ){
				pBox1_CMarray[ 3 ].Enabled = false;
				pBox1_CMarray[ 4 ].Enabled = true;
			}else{
				pBox1_CMarray[ 3 ].Enabled = true;
				pBox1_CMarray[ 4 ].Enabled = false;
			}
		}catch{
		}
	}
	/// <summary>
	/// Doubles the height and then raises Top by the old height, half of it, or a quarter of it:
	/// the first amount that keeps Top above 10 px is used. With Height 400, Top 500 gives Top 100;
	/// Top 300 gives 300-200 = 100; Top 150 gives 150-100 = 50; Top 50 stays 50.
	/// </summary>
	private void rMenu_7_Click( object s, EventArgs e ){
		try{
			int	q_h = this.Height;
			// The shift doubles the height; q_h keeps the old value for the Top adjustment.
			this.Height = this.Height << 1;
			if( this.Top - q_h > 10 ){
				this.Top -= q_h;
			}else{
				q_h = q_h >> 1;
				if( this.Top - q_h > 10 ){
					this.Top -= q_h;
				}else{
					q_h = q_h >> 1;
					if( this.Top - q_h > 10 ){
						this.Top -= q_h;
					}
				}
			}
		}catch{
		}
	}
	private void rMenu_1_Click( object s, EventArgs e ){
		doubleSize();
	}
	private void rMenu_2_Click( object s, EventArgs e ){
		this.Close();
	}
	private void rMenu_3_Click( object s, EventArgs e ){
		form_halfsize();
	}
	/// <summary>
	/// Halves both dimensions with a 150 px floor, matching MinimumSize: 500x240 becomes 250x150.
	/// </summary>
	private void form_halfsize(){
		try{
			int	q = this.Width >> 1;
			if( q < 150 ){ q = 150; }
			this.Width = q;
			q = this.Height >> 1;
			if( q < 150 ){ q = 150; }
			this.Height = q;
		}catch{
		}
	}
	private void rMenu_5_Click( object s, EventArgs e ){
		// The panel image is reloaded each time the panel is shown, so it reflects the current
		// file.
		this.pBox2_loadImage( this._imageFile );
		panel1.Visible = true;
		menuItem7.Enabled = false;
		menuItem8.Enabled = true;
	}
	private void menuItem7_Click(object sender, System.EventArgs e)
	{
		this.pBox2_loadImage( this._imageFile );
		panel1.Visible = true;
		menuItem7.Enabled = false;
		menuItem8.Enabled = true;
	}
	private void rMenu_6_Click( object s, EventArgs e ){
		panel1.Visible = false;
		menuItem7.Enabled = true;
		menuItem8.Enabled = false;
	}
	private void menuItem8_Click(object sender, System.EventArgs e)
	{
		panel1.Visible = false;
		menuItem8.Enabled = false;
		menuItem7.Enabled = true;
	}
	private void menuItem5_Click(object sender, System.EventArgs e)
	{
		form_halfsize();
	}
	private void pictureBox1_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
	{
		// Right clicks are left to the context menu; other buttons start dragging the file out.
		if( e.Button == MouseButtons.Right ){ return; }
		if( KjString.isNOZLS( this._imageFile ) ){ return; }
		string[] sa = new string[1];
		sa[0] = this._imageFile;
		DataObject dataObj = null;
		try{
			// The file path goes out as a one-element FileDrop list, the format Explorer and
			// pictureBox1_DragDrop accept.
			dataObj = new DataObject(DataFormats.FileDrop, sa);
		}catch( Exception ex ){
			this.eLog( "[pictureBox1_MouseDown] "
				+ "Failed to create DataObject!"
				+ ex.ToString(), null );
		}
		try{
			// DoDragDrop blocks until the drop ends; a failed DataObject creation leaves null
			// here, and the resulting error is only logged.
			DragDropEffects ans2 = this.pictureBox1.DoDragDrop( dataObj, DragDropEffects.Copy );
		}catch( Exception ex ){
			this.eLog( "[pictureBox1_MouseDown] "
				+ "DoDragDrop() Failed!"
				+ ex.ToString(), null );
		}
	}

	private void pictureBox1_DragOver(object sender, System.Windows.Forms.DragEventArgs e)
	{
	}

	private void pictureBox1_DragEnter(object sender, System.Windows.Forms.DragEventArgs e)
	{
		// Only file drops get the Copy effect; other data keeps the default effect, so it cannot
		// be dropped here.
		if ( e.Data.GetDataPresent(DataFormats.FileDrop) ){
			// コントロール上をドラッグしている時に表示されるマウスポインタを
			// コピーに指定する
			e.Effect = DragDropEffects.Copy;
		}
	}

	private void pictureBox1_DragDrop(object sender, System.Windows.Forms.DragEventArgs e)
	{
		// ドロップされたデータからファイル名を取得し、
		//　一つずつKjImageViewを呼び出す
		if( e.Data.GetDataPresent(DataFormats.FileDrop) == true ){
			// Dropped paths are handled in three ways: a single path equal to this file (an own
			// drag released on itself) is ignored, a single folder opens a picker, and anything
			// else opens one viewer per path.
			string[] arrayFullPath = 
				(string[]) e.Data.GetData( DataFormats.FileDrop );
			if( arrayFullPath == null ){ return; }
			int n = arrayFullPath.Length;
			if( n < 1 ){ return; }
			if( n == 1 ){
				// The comparison is exact and case-sensitive, so the same file under different
				// casing opens again.
				if( arrayFullPath[0].Equals( _imageFile ) ){ return; }
			}
			if( n == 1 ){
				// A single folder opens a picker over its supported files instead of one viewer.
				if( KjDir.Exists( arrayFullPath[0], false ) ){
					pictureBox1_DragDrop_dir( arrayFullPath[0] );
					return;
				}
			}
			// Windows cascade by one extra pixel per file: the third opens at Left+12, Top+12.
			for( int i=0; i<arrayFullPath.Length; i++ ){
				KjImageView v = new KjImageView(
					this.Left+10+i,
					this.Top +10+i,
					arrayFullPath[i],
					this._env,
					OpMode.Deletable,
					null, null );
				v.set_log( this._log );
				v.Show();
			}
		}
	}
	private void pictureBox1_DragDrop_dir( string dirName ){
		// A null list from collectSupportedFiles opens nothing.
		StringUtil v = KjImagePicker.collectSupportedFiles( dirName );
		if( v == null ){ return; }
		KjImagePicker	v2 = new KjImagePicker(
								this.Left+10,
								this.Top +10,
								this._env,
								v,
								true );
		v2.Log = _log;
		v2.addTabPage();
		v2.Show();
	}

	private void pictureBox1_DoubleClick(object sender, System.EventArgs e)
	{
	}

	private void menuItem4_Click(object sender, System.EventArgs e)
	{
		doubleSize();
	}
	/// <summary>
	/// Doubles the window but caps it at the image size plus 80 px wide and 160 px high, then pulls
	/// it back inside the primary screen. A 700x500 window on an 800x600 image becomes 880x760.
	/// </summary>
	private void doubleSize(){
		try{
			int x2 = this.Width << 1;
			int y2 = this.Height << 1;
			if( _wh != null ){
				if(  x2 > _wh[0] + 80 ){ x2 = _wh[0] + 80; }
				if(  y2 > _wh[1] + 160 ){ y2 = _wh[1] + 160; }
			}
			this.Width = x2;
			this.Height = y2;
			int v, fix;
			// A window extending past the screen bottom is moved up; Top never goes below 0.
			if( this.Top + y2 > Screen.PrimaryScreen.Bounds.Height ){
				v = Screen.PrimaryScreen.Bounds.Height - y2;
				if( v < 0 ){ v = 0; }
				this.Top = v;
			}
			//
			if( this.Left + x2 > Screen.PrimaryScreen.Bounds.Width ){
				fix = Screen.PrimaryScreen.Bounds.Width - x2;
				if( fix < 0 ){ fix = 0; }
				this.Left = fix;
			}
		}catch{
		}
	}

	/// <summary>
	/// Replaces the panel's picture box: it disposes the old image and control (errors ignored,
	/// e.g. when no image was set), creates a new box for fname, adds the close menu and puts it
	/// into panel1. Returns false if the box could not be created.
	/// </summary>
	private bool pBox2_loadImage( string fname ){
		//　  ２つ目のPictureBoxを　消去　というか置き換える
		try{
			if( pictureBox2 != null ){ pictureBox2.Image.Dispose(); }
		}catch{
		}
		try{
			if( pictureBox2 != null ){ pictureBox2.Dispose(); }
		}catch{
		}
		//
		//　２つ目のPictureBoxを作成する
		KjGraphics	g = new KjGraphics();
		// The new box replaces the field, so later Closing and move code dispose this instance.
		pictureBox2 = g.createPictureBox( fname, Color.Black,
				"pBoxInPanel", false ); 
		if( pictureBox2 == null ){ 
			this.eLog( "[pBox2_loadImage] Error!", null );
			return false;
		}
		//「終了」メニューを追加する
		this.pBox2_createRclickMenu();
		//
		panel1.SuspendLayout();
		// Layout is suspended while adding and resumed with an immediate layout pass.
		panel1.Controls.Add( this.pictureBox2 );
		panel1.ResumeLayout( true );
		return true;
	}
	/// <summary>
	/// Context menu for the panel image: a separator and a close item.
	/// </summary>
	private void pBox2_createRclickMenu(){
		EventHandler ev = new EventHandler( pBox2rMenu_1_Click );
		ContextMenu	cm = new ContextMenu();
		MenuItem my = new MenuItem( "-" );
		MenuItem mx = new MenuItem( "[Close] パネルを消去する (&C)"
										, ev );
		MenuItem[] mArray = new MenuItem[] { my, mx };
		cm.MenuItems.AddRange( mArray );
		this.pictureBox2.ContextMenu = cm;
	}
	/// <summary>
	/// Hides panel1 directly, without touching menuItem7 or menuItem8.
	/// </summary>
	private void pBox2rMenu_1_Click( object s, EventArgs e ){
		this.panel1.Visible = false;
	}
	/// <summary>
	/// Disposes every displayed and printed image, then deletes the file if a delete was confirmed.
	/// Returning does not cancel closing.
	/// </summary>
	private void KjImageView_Closing(object sender, System.ComponentModel.CancelEventArgs e)
	{
		// 強制終了時や、
		// 「サムネイル表示モード」時の画面遷移レイアウトを破壊しないように、
		// MessageBox はここでなく、menuItem10_Ev() を使う事。
		// !!!!　全ての pictureBox を close() すること
		if( pictureBox1 != null ){
			// Image and control are disposed in separate tries, so a missing image does not stop
			// the control from being disposed.
			try{
				pictureBox1.Image.Dispose();
			}catch{
			}
			try{
				pictureBox1.Dispose();
			}catch{
			}
			pictureBox1 = null;
		}
		if( pictureBox2 != null ){
			try{
				pictureBox2.Image.Dispose();
			}catch{
			}
			try{
				pictureBox2.Dispose();
			}catch{
			}
			pictureBox2 = null;
		}
		if( this.pd_PrintPage_img != null ){
			try{
				pd_PrintPage_img.Dispose();
			}catch{
			}
		}
		//
		int retryCount = 3;
		// Up to four delete attempts: retryCount goes 3, 2, 1, 0, -1 and the loop returns at -1.
		// Between attempts GC.Collect(1) runs so collectable objects still referring to the file
		// can be reclaimed.
		while( _deleteFileAtLast ){
			bool ans = KjFile.Delete( _imageFile, 0 );
			if( ans ){ return; }
					// 削除成功
			GC.Collect( 1 );
			System.Threading.Thread.Sleep( 0 );
			retryCount--;
			if( retryCount < 0 ){ return; }
					// リトライ回数超過
		}
		return; 
	}

	/// <summary>
	/// Asks for confirmation in a non-modal KjMessageBox whose answer arrives in menuItem10_Ev. In
	/// Deletable mode the box also gets a close-on-delete checkbox preset from the registry.
	/// </summary>
	private void menuItem10_Click( object sender, EventArgs e )
	{
		// 削除
		try{
		// Null file info means the path is unusable, so delete and move are disabled instead.
		string[] names = KjFile.get_fInfStrings( _imageFile );
		if( names == null ){
			this.menuItem10.Enabled = false;
			this.menuItem22.Enabled = false;
			return;
		}
		// 左上の座標
		int dForm_x = this.Left + 10;
		int dForm_y = this.Top + 10;
		// The box opens 10 px right and down from this window's corner.
		KjMessageBox	dForm = new KjMessageBox(
			dForm_x, dForm_y,
			 _env, "YesNo",
			 "[?] Delete this \""+names[2]+"\" file?",
			 "?このファイル \""+names[1]+"."+names[2]+"\" をディスクから削除しますか？",
			 "ファイルのパス名", _imageFile,
			 "削除しますか？" );
		KjMessageBox.MessageConfEventHandler e2 = new KjMessageBox.MessageConfEventHandler( menuItem10_Ev );
		dForm.addEv_OnMessageConf( e2 );
		dForm.TopLevel = true;
		dForm.TopMost = false;
		// Only Deletable mode offers the checkbox; CloseAtDelete always closes, and the other
		// modes never show it.
		if( _opmode == OpMode.Deletable ){
			bool	ans = false;
			//  以下の _env.Reg.get_as*() の不具合が解らないので、resultを無視する事とした
			_env.Reg.get_asBool( "ImageView.CloseAtDelete", ref ans );
			dForm.use_checkBox1( "削除と同時にフォームを閉じる", ans );
		}
		dForm.Show( this );
		}catch( Exception ex ){
			if( _log != null ){
				eLog( "[menuItem10_Click]", ex );
				MessageBox.Show( ex.ToString() );
			}
		}
	}
	/// <summary>
	/// Handles the confirmation answer. It deletes nothing itself: it sets _deleteFileAtLast so
	/// Closing deletes after the images are released, and swaps delete/move for undo.
	/// </summary>
	private void menuItem10_Ev( object sender, MessageConfEventArgs e ){
		try{
		// Any answer but Yes leaves everything unchanged.
		if( e.Result != MessageConfEventArgs.ConfirmCode.Yes ){ return; }
		//　削除キャンセルされたなら、削除しない
		//  以下、実際にファィル削除
		menuItem10.Enabled = false;
		menuItem22.Enabled = false;
		menuItem12.Enabled = true;
		_env.playWaveDel();
		// Deferred deletion: the file is removed in KjImageView_Closing, after the picture boxes
		// let go of it.
		_deleteFileAtLast = true;
			// フォームを閉じる時に削除する
		//
		if( _opmode == OpMode.CloseAtDelete ){
			// CloseAtDelete windows close immediately, which triggers the deletion.
			this.Close();
		}else if( _opmode == OpMode.Deletable ){
			// checkBox1 0 means unchecked; the choice is stored so the next confirmation box
			// starts with it, and a checked box also closes now.
			if( e.checkBox1 == 0 ){
				_env.Reg.setBool( "ImageView.CloseAtDelete", false );
			}else{
				_env.Reg.setBool( "ImageView.CloseAtDelete", true );
				this.Close();
			}
		}
		}catch{
		}
	}

	/// <summary>
	/// Undo only works before the form closes, because the file is removed during Closing.
	/// </summary>
	private void menuItem12_Click(object sender, System.EventArgs e)
	{
		// 削除取消
		_env.playWaveCopy();
		// Clearing the flag makes Closing skip the delete loop.
		_deleteFileAtLast = false;
		menuItem10.Enabled = true;
		menuItem22.Enabled = true;
		menuItem12.Enabled = false;
	}

	/// <summary>
	/// Prints through page setup and the print dialog; cancelling page setup returns before the
	/// print dialog.
	/// </summary>
	private void menuItem13_Click(object sender, System.EventArgs e)
	{
		// Print
		if( pd_PrintPage_init() == false ){
			MessageBox.Show(
					this ,"[!] 印刷できません！",
					"Error: CANNOT print/preview this.");
			return;
		}
		System.Drawing.Printing.PrintDocument pd = new PrintDocument();
		pd.PrintPage += new PrintPageEventHandler(pd_PrintPage);
		PageSetupDialog	ps = new PageSetupDialog();
		ps.Document = pd;
		DialogResult ans = ps.ShowDialog();
		// Cancelling page setup returns here without disposing pd or ps.
		if( ans != DialogResult.OK ){ return; }
		ps.Dispose();
		ps = null;
		PrintDialog pd2 = new PrintDialog();
		pd2.Document = pd;
		ans = pd2.ShowDialog();
		if( ans == DialogResult.OK ){
			pd.Print();
		}
		pd2.Dispose();
		pd2 = null;
		pd.Dispose();
		pd = null;
	}
	/// <summary>
	/// Prepares a print pass: it disposes any previous image, loads the file again and resets the
	/// page counter. It returns false when the file cannot be loaded as an image.
	/// </summary>
	private bool pd_PrintPage_init(){
		bool	ret = false;
		if( this.pd_PrintPage_img != null ){
			try{
				this.pd_PrintPage_img.Dispose();
			}catch{
			}
		}
		this.pd_PrintPage_img = null;
		try{
			// Image.FromFile keeps the file open until the image is disposed, which happens after
			// the last page or on close.
			pd_PrintPage_img = System.Drawing.Image.FromFile( _imageFile );
			ret = true;
		}catch{
		}
		// Without this reset a second pass would start at the page where the previous one stopped.
		this.pd_PrintPage_count.Value = 0;
		return ret ;
	}
	/// <summary>
	/// Prints one page per call: it takes the next page index, scales the image by _zoomF, draws it
	/// at the page's top left and also onto pictureBox1, and sets HasMorePages until the last page.
	/// </summary>
	private void pd_PrintPage(object sender,
				System.Drawing.Printing.PrintPageEventArgs e)
	{
		// With no loaded image it prints nothing and ends the job.
		if( this.pd_PrintPage_img == null ){
			e.HasMorePages = false;
			return;
		}
		//
		KjGraphics	g = new KjGraphics();
		g.set_log( _log );
		// nowPage is used as a zero-based index; the status shows nowPage+1.
		int nowPage = pd_PrintPage_count.readAndAdd(1);
		// Passing nowPage to pageCount is the same call drawImage uses for a chosen page, and its
		// result is the total for the end test.
		int total   = g.pageCount( this.pd_PrintPage_img, nowPage );
		//
		//	Zoom処理
		this.statusBarPanel4.Text =
			"Page=" + (nowPage+1).ToString() +
			" (total=" + total.ToString() + "), Zoom="+ 
			this._zoomF.ToString()+"F" ;
		int	w = this.pd_PrintPage_img.Width;
		int	h = this.pd_PrintPage_img.Height;
		// An 800x600 image at zoom 0.5 gives 400x300.
		float	wf = w * this._zoomF;
		float	hf = h * this._zoomF;
		// If zooming makes either side smaller than 5 px (e.g. 300 x 0.01 = 3), the original size
		// is used instead.
		if( wf < 5 || hf < 5 ){
			wf = w;
			hf = h;
		}
		// The scaled copy is made once and drawn twice, then disposed.
		Bitmap	v = new Bitmap( this.pd_PrintPage_img,
					(int)wf, (int)hf );
		// At 100 % the default mode is used, because no rescaling is asked for.
		if( this._zoomF == 1.0F ){
			e.Graphics.InterpolationMode = get_interpolationMode(null);
		}else{
			e.Graphics.InterpolationMode = get_interpolationMode(this._interpolationMode);
			wLog("[pd_PrintPage] InterpolationMode="+e.Graphics.InterpolationMode.ToString());
		}
		e.Graphics.DrawImage( v, 0, 0, v.Width, v.Height );
		//画面表示にも使用する
		Graphics	tgx = this.pictureBox1.CreateGraphics();
		// The scaled page is also drawn on the screen box; drawImage(true) after the last page
		// restores the normal view.
		tgx.DrawImage( v, 0, 0, v.Width, v.Height );
		tgx.Dispose();
		v.Dispose();
		//
		if( total <= nowPage+1 ){
			//image解放
			e.HasMorePages = false; 
			// Reached on the last page (total <= nowPage+1): with total 3 the pages 0 and 1 ask
			// for more, page 2 ends the job and releases the image.
			try{
				pd_PrintPage_img.Dispose();
			}catch{
			}
			this.pd_PrintPage_img = null;
			//帰りがけの駄賃
			drawImage( true );
			this.statusBarPanel4.Text = "Print Zoom=" + _zoomF.ToString() +"F" ;
		}else{
			e.HasMorePages = true;
		}
	}

	/// <summary>
	/// Same setup as printing, but the result goes to a preview dialog placed 15 px right and down
	/// from this window.
	/// </summary>
	private void menuItem15_Click(object sender, System.EventArgs e)
	{
		//Preview
		if( pd_PrintPage_init() == false ){
			MessageBox.Show(
					this ,"[!] 印刷できません！",
					"Error: CANNOT print/preview this.");
			return;
		}
		System.Drawing.Printing.PrintDocument pd = new PrintDocument();
		pd.PrintPage += new PrintPageEventHandler(pd_PrintPage);
		PageSetupDialog	ps = new PageSetupDialog();
		ps.Document = pd;
		DialogResult ans = ps.ShowDialog();
		// Cancelling page setup leaves without showing the preview.
		if( ans != DialogResult.OK ){ return; }
		ps.Dispose();
		ps = null;
		// The preview dialog can render the document again, for example to print from it. The last
		// page disposes the image, so each new pass reloads it and resets the counter.
		pd.BeginPrint += delegate { pd_PrintPage_init(); };
		PrintPreviewDialog pd2 = new PrintPreviewDialog();
		pd2.Left = this.Left + 15;
		pd2.Top  = this.Top  + 15;
		pd2.Document = pd;
		pd2.ShowDialog();
		pd2.Dispose();
		pd2 = null;
	}

	/// <summary>
	/// Opens a modal input form with a zoom list and an interpolation list; the result arrives in
	/// menuItem16_Click_Ev.
	/// </summary>
	private void menuItem16_Click(object sender, System.EventArgs e)
	{
		StringUtil	su = new StringUtil();
		// The current zoom is listed first as a whole percentage: 0.5 becomes 500, then 50, shown
		// as "50 %".
		float	zf = this._zoomF * 1000;
		int	zoomPercent = (int)zf;
		zoomPercent /= 10;
		su.put( zoomPercent.ToString() + " %" );
			// Blank and duplicate entries are kept as they are in the list.
			su.put( "100 %" );
			su.put( " 95 %  (少し縮小して印刷)" );
			su.put( "105 %  (少し拡大して印刷)" );
			su.put( "" );
			su.put( " 50 %  (縮小 半サイズ)" );
			su.put( " 80 %  (縮小)" );
			su.put( " 90 %  (縮小)" );
			su.put( "100 %  " );
			su.put( "110 %  (拡大)" );
			su.put( "120 %  (拡大)" );
			su.put( "150 %  (拡大 1.5倍)" );
			su.put( "200 %  (拡大 倍サイズ)" );
		StringUtil	su2 = get_interpolationModeString();
		try{
			KjInputForm f = new KjInputForm(
					this.Left + 10 , this.Top +10,
					"印刷する画像の拡大率を指定してください",
					"Input Zoom parameter",
					this._env );
			f.set_selectList( 1, ref su, "拡大率 [%]", false );
			f.set_selectList( 2, ref su2, "補間方法 (縮小・拡大時の画像品質)", true );
			KjInputForm.InputEndEventHandler	iev = null;
			iev = new KjInputForm.InputEndEventHandler( menuItem16_Click_Ev );
			f.addEv_OnInputEnd( iev );
			f.ShowDialog( this );
		}catch( Exception e2 ){
			eLog( "[menuItem16_Click] Zoom param error! ", e2 );
		}
	}

	/// <summary>
	/// Applies the zoom and interpolation choices and confirms them with a short popup. A
	/// percentage below 1 is rejected with a message and changes nothing.
	/// </summary>
	private void menuItem16_Click_Ev( object s, InputEndEventArgs ev )
	{
		if( ev.result == false ){ return; }
		int p = -1;
		// The first selection is converted to an integer; p stays -1 unless the conversion stores
		// a value.
		KjString.convToInteger32( ev.Select1, ref p );
		if( p < 1 ){
			MessageBox.Show(
					this ,"[!] 拡大率の指定「" + ev.Select1 + "」は、正しくありません。",
					"Error: BAD zooming parameter.");
			return;
		}
		// Assigning before dividing keeps the division in float: 105 gives 1.05, where integer
		// division would give 1.
		this._zoomF = p;
		this._zoomF /= 100;
		//
		KjString	v = new KjString( ev.Select2 );
		// The choice is trimmed, with "Default" as fallback, and reduced to its first word;
		// get_interpolationMode later matches that word case-insensitively.
		v.Trim( "Default", ' ', '\t', '　' );
		v.skipGet_oneWord( null, false, "Default", true );
		this._interpolationMode = v.ToString();
		//
		try{
			PopupMessage pMsg = new PopupMessage(
				this.Left + 10 , this.Top +10,
				"拡大率は「"+ ev.Select1 + "」(F="+_zoomF.ToString()
						+ ") に設定されました。\r\n"
				 + "縮小拡大時の補間方法は「" + v.ToString() +"」を使用します。",
				 5, _env );
			pMsg.TopLevel = true;
			pMsg.TopMost  = true;
			pMsg.Show();
		}catch( Exception e2 ){
			MessageBox.Show( this, e2.ToString() );
		}
	}

	private void KjImageView_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
	{
		// KeyPreview lets the form see Delete first; it goes through the same handler as the
		// Delete menu entry.
		if( e.KeyCode == Keys.Delete ){
			menuItem10.PerformClick();
		}
	}

	/// <summary>
	/// Shows the JPEG marker listing in a modal box, or a broken-file message with whatever marker
	/// info was gathered when analysis fails.
	/// </summary>
	private void menuItem17_Click(object sender, System.EventArgs e)
	{
		const string where = "[menuItem17_Click][JPEG Info]";
		jpgAnalyzer ana = new jpgAnalyzer( _imageFile );
		ana.Log = this._log;
		// Analysis failures are logged and reported with the partial marker info.
		if( false == ana.analyze() ){
			eLog( where + " analyze() error", null );
			MessageBox.Show( this,
				 "ファイル \"" + _imageFile +
				 "\" は正しく解析できません(壊れたjpegファイル)" +
				 "\r\n\r\n"  +
				 ana.markerInfo(), "[!] Broken jpeg file" );
			return;
		}
		KjMessageBox box2 = new KjMessageBox(
					this.Left + 15 , this.Top +15,
					this._env, "ok", "JPEG marker info",
					"JPEGファイル \"" + _imageFile +
					"\" の情報", _imageFile,
					ana.markerInfo(), "" );
		box2.wideHeight();
		box2.ShowDialog( this );
	}

	private void menuItem28_Click(object sender, System.EventArgs e)
	{
		//クリップボードにコピー
		try{
			// The second argument keeps the path on the clipboard after the application exits.
			Clipboard.SetDataObject( _imageFile, true );
		}catch{
		}
	}
	private void menu19_saveFile( object sender, System.EventArgs e )
	{
		try{
			menu19_saveFile_inside();
		}catch( Exception ex ){
			MessageBox.Show( this, ex.ToString() );
		}
	}
	/// <summary>
	/// Asks for a target name. A file that analyzes as JPEG gets an options dialog; the actual
	/// writing happens in menu19Ev, which receives the target path in UserStr0 and the analyzer in
	/// UserObj. Other files are copied as they are.
	/// </summary>
	private void menu19_saveFile_inside(){
		KjFormCls fv2 = new KjFormCls();
		fv2.saveFileDialog_set_srcF( _imageFile );
		string[] names = KjFile.get_fInfStrings( _imageFile );
		fv2.setFileFilter( names[2] + " files", names[2] );
		fv2.setFileFilter( "All files", "*" );
		fv2.NoExec = true;
		string ans = fv2.saveFileDialog(
			"[Save as] 保存するファイル名を指定してください",
			names[0], _imageFile );
		// A null answer means the save dialog was cancelled.
		if( ans == null ){ return; }
		//
		//jpegファイルだったなら、MessageDialogを作成する
		jpgAnalyzer ana = new jpgAnalyzer( _imageFile );
		ana.Log = this._log;
		// Only files that analyze as JPEG get the options dialog; the rest fall through to a plain
		// copy.
		if( true == ana.analyze() ){
			//AppSeg
			StringUtil	appsw = null;
			StringUtil	comsw = null;
			int szExif = ana.getExifSize();
			// The bracketed prefixes of the APPx choices are what menu19Ev matches with
			// StartsWith, so their text must stay in step with it.
			uint iex = ana.isExists_APPX();
			if( ( iex & 1 ) == 1 ){
				//全でのAPPxセグメントを検出した場合
				appsw = new StringUtil();
				appsw.put(
					"[Remain ALL] 全てのAPPxセグメントを残す");
				if( szExif > 0 ){
					appsw.put(
						"[Del Exif] Exifセグメントを削除する");
				}
				appsw.put(
					"[Only JFIF] JFIF以外のAPPxセグメントは全て削除する");
				if( szExif > 0 ){
					appsw.put(
						"[Only JFIF,Exif] JFIF,Exif以外のAPPxセグメントは全て削除する");
				}
				appsw.put(
					"[Delete ALL] 全てのAPPxセグメントを削除する");
			}else if( szExif > 0 ){
				// exifセグメントだけを検出した場合
				appsw = new StringUtil();
				appsw.put(
					"[Remain ALL] 全てのAPPxセグメントを残す");
				appsw.put(
					"[Only Exif] Exif以外のAPPxセグメントは全て削除する");
				appsw.put(
					"[Swap to JFIF] Exif("+ szExif + "bytes)を"
					+" ダミーのJFIF(18bytes)に置き換える"
					);
				appsw.put(
					"[Delete ALL] 全てのAPPxセグメントを削除する");
			}else{
				appsw = new StringUtil();
				appsw.put(
					"[Remain ALL] 全てのAPPxセグメントを残す");
				appsw.put(
					"[Delete ALL] 全てのAPPxセグメントを削除する");
			}
			//COM
			string	com = ana.get_COM();
			comsw = new StringUtil();
			if( com != null ){
				comsw.put( "[Remain COM] コメントをそのまま残す");
				comsw.put( "[Delete COM] コメントを削除する");
				if( com.Length > 0 ){
					comsw.put( com );
				}
			}
			comsw.put( "" );
			comsw.put( "(Write here)" );
			// The source URLs, when set, are offered as comment text.
			if( KjString.notNOZLS( _url ) ){
				comsw.add( _url );
			}
			if( KjString.notNOZLS( _urlRef ) ){
				comsw.add( _urlRef );
			}
			// Earlier comments stored by menu19Ev are appended as further choices.
			StringUtil su = _env.Reg.getValues(
				"ImageView.jpeg_comment" );
			if( su != null ){
				comsw.moveFrom( su );
			}
			//
			//jpegファイルだったなら、MessageDialogを作成する
			KjInputForm	da = new KjInputForm(
				this.Left + 10 , this.Top +10,
				"JPEG書き込みオプションの指定", "JPEG options", this._env );
			KjInputForm.InputEndEventHandler  ia
				 = new KjInputForm.InputEndEventHandler( menu19Ev );
			da.addEv_OnInputEnd( ia );
			// The chosen target path and the already analyzed file travel to menu19Ev with the
			// form.
			da.UserStr0 = ans;
			da.UserObj  = ana;
			if( appsw != null ){
				da.set_selectList( 1, ref appsw, "保存するAPPxセグメント情報", true );
			}
			if( comsw != null ){
				da.set_selectList( 2, ref comsw, "JPEGコメント", false );
			}
			da.ShowDialog( this );
			return; 
		}
		//
		//jpegファイルで無かった場合は、単純にコピー
		FileInfo ans2 = KjFile.copyFileAtoB( _imageFile, ans, true );
		// A null FileInfo means the copy failed.
		if( ans2 == null ){
			KjMessageBox.showNow( this, _env,
				"Error: Cannot copy",
				"!ファイル \"" + ans + "\" に保存できません" );
			return;
		}
	}

	/// <summary>
	/// Rewrites the analyzed JPEG segment by segment into the chosen file. APPx segments are
	/// filtered by the bits in switch1 and existing COM segments by Select2, and a newly typed
	/// comment is inserted once, right after SOI.
	/// </summary>
	private void menu19Ev( object s, InputEndEventArgs ev )
	{
		bool commentIsOk = false;
		string	localParse;
		// 0x07 (JFIF, Exif and other APPx) keeps every APPx unchanged and is used for "[Remain
		// ALL]" or when no choice was made.
		int	switch1 = 0x07;
			// OR
			// 0x01	jfif
			// 0x02	exif isolated
			// 0x04	put ext
			// 0x08	exif alt jfif

		if( ev.result == false ){ return; }
		jpgAnalyzer	ana = null;
		try{
			ana = (jpgAnalyzer)(ev.UserObj);
		}catch{
		}
		if( ana == null ){
			//単純コピーの時はここにはこない
			return;
		}
		// "[Del Exif]" maps to 0x05, which keeps JFIF and other APPx but drops Exif because bits
		// 0x02 and 0x08 are clear. "[Only JFIF]" cannot match "[Only JFIF,Exif]", because the
		// character after JFIF differs.
		if( ev.Select1 != null ){
			if( ! ev.Select1.StartsWith("[Remain ALL]") ){
				// いずれかを含む
				if( ev.Select1.StartsWith("[Only JFIF]") ){
					switch1 = 0x01;	// JFIF
				}else if( ev.Select1.StartsWith("[Only JFIF,Exif]") ){
					switch1 = 0x03;	// JFIF, Exif isolated
				}else if( ev.Select1.StartsWith("[Only Exif]") ){
					switch1 = 0x02;	// Exif isolated
				}else if( ev.Select1.StartsWith("[Del Exif]") ){
					switch1 = 0x05;	// JFIF, Ext
				}else if( ev.Select1.StartsWith("[Delete ALL]") ){
					switch1 = 0x00;
				}else if( ev.Select1.StartsWith("[Swap to JFIF]") ){
					switch1 = 0x0C;	// Exif-alt-JFIF, Ext.
				}
			}
		}
		//
		KjLog bako = new KjLog( ev.UserStr0, true );
		bako.set_log( this._log );
		if( false == bako.writeBin_open( true ) ){
			KjMessageBox.showNow( this, _env,
					"Error: writeBin_open()",
					"!ファイル「" + ev.UserStr0 + "」の作成ができません" );
			return;
		}
		// getNextInfo returns each segment's offset, marker and size in file order until it
		// returns false.
		for( ; ; ){
			uint offset_p, marker_u;
			int	size_i;
			//
			if( false == ana.getNextInfo( out offset_p,
						out marker_u, out size_i ) ){ break; }
			wLog( "DEBUG!  offset=" + offset_p
					+ " marker=0x" + marker_u.ToString("X4")
					+ " size=" + size_i );

			int i;
			// isAPPx yields the APP number for APP0 to APPn markers and a negative value for all
			// others.
			if( (i = jpgAnalyzer.isAPPx( marker_u )) >= 0 ){
				// -- appx segments.
				if( switch1 == 0x07 ){
					// 全てのAPPxをそのままコピーする
					ana.writeFile( bako, (int)offset_p, size_i );
					continue;
				}
				// APP0 is split into JFIF (bit 0x01) and other APP0 data (bit 0x04).
				if( i == 0 ){
				// -- application segments on APP0.
				if( ana.isJFIF( offset_p ) ){
					// jfif-markerと判定
					if( switch1 != 0x0 ){
					// With switch1 zero ("[Delete ALL]") no APPx segment is ever written.
					if( (switch1 & 0x01) == 0x01 ){
						//jfifをそのままコピーする
						ana.writeFile( bako, (int)offset_p, size_i );
					}
					}
				}else{
					// Non-JFIF APP0 data survives only with bit 0x04.
					if( switch1 != 0x0 ){
					if( (switch1 & 0x04) == 0x04 ){
						//その他のAPP0を残す
						ana.writeFile( bako, (int)offset_p, size_i );
					}
					}
				}
				}else if( i == 1 ){
				// -- application segments on APP1.
				if( ana.isExif( offset_p ) ){
					// exif-markerと判定
					if( (switch1 & 0x02) == 0x02 ){
						//exifをそのままコピーする
						ana.writeFile( bako, (int)offset_p, size_i );
					}else{
					// With bit 0x08 ("[Swap to JFIF]") the fixed replacement segment below is
					// written in place of the Exif segment.
					if( (switch1 & 0x08) == 0x08 ){
						//exifをjfifに置換する
						byte[]	rep = new byte[]{	// exif rep. to jfif
							// marker 
							0xFF, 0xE0,
							// length
							0x00, 16,
							// identifier
							0x4A, 0x46, 0x49, 0x46, 0x00,
							// major ver.
							0x01,
							// minor ver.
							0x01,
							// units
							0x00,
							// X-D
							0x00, 0x01,
							// Y-D
							0x00, 0x01,
							// thumbnail
							0x00, 0x00 };
							bako.writeBin_one( rep ); // 最初の2バイトはAPPxを表すマーカ
					}
					}
				}else{
					// app marker だが浮いていた
					if( switch1 != 0x0 ){
					// An APP1 segment that is not Exif follows the "other APPx" bit 0x04.
					if( (switch1 & 0x04) == 0x04 ){
						//そのままコピーする
						ana.writeFile( bako, (int)offset_p, size_i );
					}
					}
				}
				}else{
				// -- application segments on APPx , x>1.
					if( switch1 != 0x0 ){
					// APP2 and higher follow bit 0x04 as well.
					if( (switch1 & 0x04) == 0x04 ){
						//その他のAPPxを残す
						ana.writeFile( bako, (int)offset_p, size_i );
					}
					}
				}
				//　AppSegの処理終了
				continue;
			}
			//COM
			if( marker_u == 0xFFFE ){
				// A null comment choice copies the old COM; "[Remain COM]" copies it too; any
				// other choice drops it, and a typed text is written after SOI instead.
				if( ev.Select2 == null ){
					//そのままコピーする
					ana.writeFile( bako, (int)offset_p, size_i );
				}else{
					if( ev.Select2.StartsWith("[Remain COM]") ){
						//そのままコピーする
						ana.writeFile( bako, (int)offset_p, size_i );
					}
				}
				continue;
			}
			//　JPEG一般
			ana.writeFile( bako, (int)offset_p, size_i );
			//　SOI の直後にコメントを入れる
			if( marker_u != 0xFFD8 ){ continue; }  // SOI
			// Only one new comment is inserted, even if a second SOI marker appears.
			if( commentIsOk ){ continue; }
			// An empty choice, "[Delete COM]" or "[Remain COM]" adds no new comment.
			if( KjString.isNOZLS( ev.Select2 ) ){
				commentIsOk = true;
				continue;
			}
			if( ev.Select2.StartsWith("[Delete COM]") ){
				commentIsOk = true;
				continue;
			}
			if( ev.Select2.StartsWith("[Remain COM]") ){
				commentIsOk = true;
				continue;
			}
			// ASCII text is written as it is. The two length bytes count themselves, as JPEG
			// segment lengths do: "hello" (5 bytes) gives 7, written as 0x00 0x07.
			if( EncDec.isASCII( ev.Select2, true, new char[0] ) ){
				byte[] cb = ByteConv.ToAscii( ev.Select2 );
				//ここに実際の長さを書いて置かないと、
				//解析の時に厄介
				byte[] extHead = new byte[4];
				extHead[0] = 0xff;
				extHead[1] = (byte)0xFE;
				// High byte of the segment length, then low byte.
				extHead[2] = (byte)(((cb.Length + 2) >> 8) & 0xff);
				extHead[3] = (byte)((cb.Length + 2) & 0xff);
				bako.writeBin_one( extHead );
				bako.writeBin_one( cb );
				commentIsOk = true;
				// 保存欄にCOMを書いた履歴：最大 32件
				_env.Reg.setAppend( "ImageView.jpeg_comment"
					, ev.Select2, true, 32 );
				continue;
			}
			//encode してみる
			localParse = EncDec.encodeToB64encoding(
				ev.Select2, "UTF-8" );
			// Non-ASCII text is first encoded by EncDec.encodeToB64encoding with UTF-8, so the
			// comment body consists of ASCII bytes, with the same length header.
			byte[] cb2 = ByteConv.ToAscii( localParse );
			//ここに実際の長さを書いて置かないと、
			//解析の時に厄介
			byte[] extHead2 = new byte[4];
			extHead2[0] = 0xff;
			extHead2[1] = (byte)0xFE;
			extHead2[2] = (byte)(((cb2.Length + 2) >> 8) & 0xff);
			extHead2[3] = (byte)((cb2.Length + 2) & 0xff);
			bako.writeBin_one( extHead2 );
			bako.writeBin_one( cb2 );
				// 保存欄にCOMを書いた履歴：最大 32件
				_env.Reg.setAppend( "ImageView.jpeg_comment"
					, ev.Select2, true, 32 );
			commentIsOk = true;
		}
		//
		bako.Close();
	}

	private void menuItem29_Click(object sender, System.EventArgs e)
	{
		resizeAttachmentImage();
	}
	/// <summary>
	/// Offers width, height and format lists built from the original size and opens a modal form;
	/// resizeAttachmentImageEv does the work. Returns "NG:" when the size cannot be read, otherwise
	/// "OK:".
	/// </summary>
	private string resizeAttachmentImage()
	{
		// 選択ファイルが画像だった場合、サイズ変更した結果を
		// workディレクトリ下に作成し、閲覧する
		const string where = "[resizeAttachmentImage]";
		try{
			wLog( where + KjString.str_Enter );
			//
			KjGraphics	gx = new KjGraphics();
			int[]	wh = gx.get_imageSize( this._imageFile );
			if( wh == null ){
				return "NG: NotFound,"+ _imageFile;
			}
			StringUtil su = new StringUtil();
			int widthX = wh[0];
			su.add( widthX.ToString() );
			su.add( "Auto (Maintain Aspect Ratio, Heightから決定)" );
			// Halvings continue while the value is at least 64: 1000 gives 500, 250, 125 and 62.
			while( widthX >= 64 ){
				widthX = widthX >> 1;
				su.add( widthX.ToString() );
			}
			//
			StringUtil su2 = new StringUtil();
			// The height list puts Auto first and the original height second; the width list has
			// them the other way round.
			int heiX = wh[1];
			su2.add( "Auto (Maintain Aspect Ratio, Widthから決定)" );
			su2.add( heiX.ToString() );
			while( heiX >= 64 ){
				heiX = heiX >> 1;
				su2.add( heiX.ToString() );
			}
			//
			StringUtil su3 = new StringUtil();
			su3.add( "jpg" );
			su3.add( "gif" );
			su3.add( "png" );
			su3.add( "tif" );
			su3.add( "bmp" );
			//
			KjInputForm	fForm = new KjInputForm(
				this.Left + 10 , this.Top +10,
				"画像の幅と高さを指定してください(px単位)",
				"Resize: Input Image's width and height.", this._env );
			fForm.set_selectList( 1, ref su, "Width: 横幅[px] (変更前=" +wh[0] +"[px])", false );
			fForm.set_ImeMode( 1, ImeMode.Off );
			fForm.set_selectList( 2, ref su2, "Height: 高さ[px] (変更前=" +wh[1] +"[px])", false );
			fForm.set_ImeMode( 2, ImeMode.Off );
			fForm.set_selectList( 3, ref su3, "Format: 画像フォーマット", true );
			//
			KjInputForm.InputEndEventHandler	iev = null;
			iev = new KjInputForm.InputEndEventHandler( resizeAttachmentImageEv );
			fForm.addEv_OnInputEnd( iev );
			// The original size travels with the form so the handler can compute the missing side.
			fForm.UserObj  = wh;
			fForm.Obligatory = 7;
			fForm.ShowDialog( this );
		}catch( Exception e ){
			eLog( where, e );
			return "NG:"+e;
		}
		return "OK:";
	}
	/// <summary>
	/// Resizes the file to the chosen size, saves it under WorkDir with a time stamp and the new
	/// dimensions, and opens the result in a new deletable viewer.
	/// </summary>
	private void resizeAttachmentImageEv( object s, InputEndEventArgs ev ){
		const string where = "[resizeAttachmentImageEv]";
		try{
		wLog( where + KjString.str_Enter );
		//
		if( ev.result == false ){ return; }
		int[]	wh = ev.UserObj as int[];
		int	x = -1;
		KjString.convToInteger32( ev.Select1, ref x );
		int	y = -1;
		KjString.convToInteger32( ev.Select2, ref y );
		// Both sides below 1 means neither could be used, and the request is dropped with a
		// message.
		if( x < 1 && y < 1 ){
			MessageBox.Show( this, "Canceled" );
			return;
		}
		// The missing side keeps the aspect ratio: a 1000x600 original with width 500 gives height
		// 600*500/1000 = 300.
		if( x < 1 ){
			x = ( wh[0] * y ) / wh[1];
		}else if( y < 1 ){
			y = ( wh[1] * x ) / wh[0];
		}
		// More than 16,000,000 pixels is refused; for example 5000x4000 = 20,000,000.
		if( x*y > 16000000 ){
			MessageBox.Show( this, ""+x+"*"+y+" is Too Large" );
			return;
		}
		//
		string[] names = KjFile.get_fInfStrings( this._imageFile );
		KjGraphics	gx = new KjGraphics();
		Bitmap	bmpSrc, bmpnew;
		// The source Bitmap opens the file only for the scaled copy and is disposed right after
		// it.
		bmpSrc = new Bitmap( _imageFile );
		bmpnew = new Bitmap( bmpSrc, x, y );
		bmpSrc.Dispose();
		System.Drawing.Imaging.ImageFormat	imgF
			= KjFormCls.get_imFormat( ev.Select3 );
		string[]	lt = KjTime.convTicksToString( -1, null, null );
		// The name has the form WorkDir\name (date time) WxH.format, so repeated resizes do not
		// collide.
		string fn = _env.WorkDir + "\\" + names[1]
				+ " (" + lt[0] + " " + lt[1] +")" + " "
				+ x + "x" + y + "."
				+ ev.Select3;	// 保存するファイル名
		bmpnew.Save( fn, imgF );
		bmpnew.Dispose();
		bmpnew = null;
		// Existence is checked after saving because Save can finish without producing the file.
		if( ! KjFile.Exists( fn, false ) ){
			MessageBox.Show( this, "Save error, "+fn );
			return;
		}
		KjImageView v = new KjImageView(
				this.Left + 10, this.Top + 10,
				fn, this._env,
				OpMode.Deletable,
				null, null );
		v.Show( this );
		//
		wLog( where + KjString.str_End );
		}catch( Exception e ){
			eLog( where, e );
		}
	}

	/// <summary>
	/// Toggles the selection rectangle. On first use it is half the size of pictureBox1, at least 5
	/// px per side, and placed at a quarter of its own size from the top left; later uses reuse the
	/// stored size and position.
	/// </summary>
	private void menu31_selectRectangle(object sender, System.EventArgs e)
	{
		// 選択枠(pictureBox3)の表示/非表示を切り替える。
		// 以前の枠サイズが有効ならそれを使う。
		try{
			// Visible or checked both count as on, so either state turns the rectangle off.
			if( pictureBox3.Visible || menuItem31.Checked ){
				//　解除した時
				menuItem31.Checked = false;
				pictureBox3.Visible = false;
				menuItem33.Enabled = false;
				return;
			}
			// ON時
			KjFormCls.Clear_picBox( pictureBox3, false );
			 // With pictureBox1 at 662x644 the default is 331x322, placed at (82, 80).
			 if( pBox3_w < 5 || pBox3_h < 5 ){
				// 有効な枠サイズが無い時は、
				// 横サイズ縦サイズともに、1/2とする
				pBox3_w = pictureBox1.Width /2 ;
				if( pBox3_w < 5 ){ pBox3_w = 5; }
				pBox3_h = pictureBox1.Height /2 ;
				if( pBox3_h < 5 ){ pBox3_h = 5; }
			 }
			Bitmap	bmp = new Bitmap( pBox3_w, pBox3_h );
			pictureBox3.Width  = bmp.Width;
			pictureBox3.Height = bmp.Height;
			// Placement happens only while the position is still -1; afterwards pictureBox3 keeps
			// the position set by dragging.
			if( pBox3_posX < 0 || pBox3_posY < 0 ){
				// 対象画像が開いた直後の最初のON時専用初期化
				pBox3_posX = bmp.Width /4;
				pictureBox3.Left = pBox3_posX;
				pBox3_posY = bmp.Height /4;
				pictureBox3.Top = pBox3_posY;
			}
			Graphics g = Graphics.FromImage( bmp );
			Pen	p = new Pen( Color.Gray, 2 );
			// The 2 px gray border is drawn on a transparent bitmap, so only the frame covers the
			// image.
			g.DrawRectangle( p, 0, 0, bmp.Width, bmp.Height );
			p.Dispose();
			g.Dispose();
			KjFormCls.drawPicBox( bmp, pictureBox3,
						true, null, true );
			menuItem33.Enabled = true;
		}catch{
		}
	}

	/// <summary>
	/// Right-click hides the rectangle and clears the drag. Left-click records where inside the
	/// rectangle it was grabbed and where the rectangle was.
	/// </summary>
	private void pictureBox3_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
	{
		//枠画像をMOVEさせる場合の開始設定
		try{
			if( !pictureBox3.Visible ){
				mposX = -1;
				mposY = -1;
				return;
			}
			if( e.Button == MouseButtons.Right ){
				menuItem31.Checked = false;
				pictureBox3.Visible = false;
				mposX = -1;
				mposY = -1;
				menuItem33.Enabled = false;
				return;
			}
			// e is relative to pictureBox3, so this is the grab offset, not a position on the
			// image.
			mposX = e.X;
			mposY = e.Y;
			pBox3_posX = pictureBox3.Left;
			pBox3_posY = pictureBox3.Top;
		}catch{
		}
	}

	private void pictureBox3_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
	{
		try{
			//
			if( !pictureBox3.Visible ){
				return;
			}
			if( mposX < 0 || mposY < 0 ){
				//Mdown前に、移動中mouseのメッセージを受けた時は静止
				return;
			}
			// An offset of exactly (0, 0) is treated like no drag.
			if( mposX == 0 && mposY == 0 ){
				return;
			}
			// New location = location at mouse-down + mouse movement since then.
			int	v = pBox3_posX + (e.X - mposX);
			int	y = pBox3_posY + (e.Y - mposY);
			pictureBox3.Location = new Point( v, y );
		}catch{
		}
	}

	/// <summary>
	/// The final location is stored for cropping, and the drag ends.
	/// </summary>
	private void pictureBox3_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
	{
		try{
			mposX = -1;
			mposY = -1;
			pBox3_posX = pictureBox3.Left;
			pBox3_posY = pictureBox3.Top;
		}catch{
		}
	}

	private void menuItem34_Click(object sender, System.EventArgs e)
	{
		try{
			// One step is 1/20 of pictureBox1's width, at least 1 px: 662 gives 33.
			int addX = pictureBox1.Width /20;
			if( addX < 1 ){ addX = 1; }
			rectangle_changeWidth( addX );
		}catch{
		}
	}
	/// <summary>
	/// Redraws the rectangle with its width changed by adder, never below 5 px, and stores the new
	/// width for cropping.
	/// </summary>
	private void rectangle_changeWidth( int adder ){
		try{
			KjFormCls.Clear_picBox( pictureBox3, false );
			int	x = pBox3_w + adder;
			if( x < 5 ){ x = 5; }
			Bitmap	bmp = new Bitmap( x, pBox3_h );
			pictureBox3.Width  = bmp.Width;
			Graphics g = Graphics.FromImage( bmp );
			Pen	p = new Pen( Color.Gray, 2 );
			g.DrawRectangle( p, 0, 0, bmp.Width, bmp.Height );
			p.Dispose();
			g.Dispose();
			KjFormCls.drawPicBox( bmp, pictureBox3,
						false, null, false );
			pBox3_w = bmp.Width;	// 幅を保存する
		}catch{
		}
	}

	private void menuItem35_Click(object sender, System.EventArgs e)
	{
		try{
			int addY = pictureBox1.Height /20;
			if( addY < 1 ){ addY = 1; }
			rectangle_changeHeight( addY );
		}catch{
		}
	}
	/// <summary>
	/// Same as rectangle_changeWidth, for the height.
	/// </summary>
	private void rectangle_changeHeight( int adder ){
		try{
			KjFormCls.Clear_picBox( pictureBox3, false );
			int	y = pBox3_h + adder;
			if( y < 5 ){ y = 5; }
			Bitmap	bmp = new Bitmap( pBox3_w, y );
			pictureBox3.Height  = bmp.Height;
			Graphics g = Graphics.FromImage( bmp );
			Pen	p = new Pen( Color.Gray, 2 );
			g.DrawRectangle( p, 0, 0, bmp.Width, bmp.Height );
			p.Dispose();
			g.Dispose();
			KjFormCls.drawPicBox( bmp, pictureBox3,
						false, null, false );
			pBox3_h = bmp.Height;	// 高さを保存する
		}catch{
		}
	}

	/// <summary>
	/// Shrinks by the same step that menuItem35 adds.
	/// </summary>
	private void menuItem37_Click(object sender, System.EventArgs e)
	{
		try{
			int addY = pictureBox1.Height /20;
			if( addY < 1 ){ addY = 1; }
			rectangle_changeHeight( -1 * addY );
		}catch{
		}
	}

	private void menuItem36_Click(object sender, System.EventArgs e)
	{
		try{
			int addX = pictureBox1.Width /20;
			if( addX < 1 ){ addX = 1; }
			rectangle_changeWidth( -1 * addX );
		}catch{
		}
	}

	/// <summary>
	/// Crops and views the selected area when the rectangle is visible. Otherwise, or if the crop
	/// fails, it starts a copy-only file dialog through MoveFileHelper.
	/// </summary>
	private void menu30_copyThisImage( object sender, System.EventArgs e )
	{
		//PictureBox3が表示状態ならば、
		// その枠に指定された範囲を_imageFileから切り出して、
		//　改めて画像ビューワで表示させる。
		//
		//　それ以外は、ファイルを複製する。
		const string where = "[menu30_copyThisImage]";
		try{
			if( this.pictureBox3.Visible ){
				string ans = view_selectedRectangleImage();
				// Success returns the new file's path; an NG string is not an existing path and
				// leads to the copy dialog.
				if( KjFile.Exists( ans, true ) ){
					return;
				}
				//保存できなかった場合はメッセージ表示
				if( this._log != null ){
					wLog( where + ans );
					MessageBox.Show( this, where+ans );
				}
			}
			// In copy-only mode the source file stays in place.
			MoveFileHelper	su3 = new MoveFileHelper( this, _env, _log,
						_imageFile, _url, _urlRef,
						MoveFileHelper.moveMode.CopyOnly );
			MoveFileHelper.MoveFileHelperEndEventHandler	ev2
				= new MoveFileHelper.MoveFileHelperEndEventHandler(
							this.copyOnly_endEv );
			su3.addEv( ev2 );
			MoveFileHelper.DLG_prevMove	ev3 =
				new MoveFileHelper.DLG_prevMove(
						this.dlg_copyOnly_prevMove );
			su3.set_prevMoveDelegate( ev3 );
			//
			string ans2 =  su3.do_dialog();
			if( ans2.StartsWith( KjString.NG_PREFIX, StringComparison.Ordinal ) ){
				MessageBox.Show( this, ans2 );
			}
		}catch( Exception e2 ){
			eLog( where, e2 );
		}
	}
	/// <summary>
	/// Runs before the copy; a collection lets pending finalizers release file handles.
	/// </summary>
	private bool dlg_copyOnly_prevMove( object fname_src ){
		try{
			GC.Collect();
			return true;
		}catch{
		}
		return false;
	}
	/// <summary>
	/// The copy result needs no further action here.
	/// </summary>
	private void copyOnly_endEv( object s, MoveFileHelperEventArgs ev ){
		try{
			if( ev.Result == null ){ return; }
		}catch{
		}
	}

	/// <summary>
	/// Crop coordinates refer to pictureBox1. In reduced view a bitmap of pictureBox1's size is
	/// therefore built first, with the rescaled image centered as on screen. It is saved as BMP in
	/// WorkDir, the rectangle is cut from it, and the piece opens in a new viewer. Returns the new
	/// path or an NG_PREFIX string.
	/// </summary>
	private string view_selectedRectangleImage(){
		if( this.pictureBox3.Visible == false ){
			return KjString.NG_PREFIX;
		}
		try{
			string[] names = KjFile.get_fInfStrings( _imageFile );
			//
			KjGraphics	g = new KjGraphics();
			string ansS;
			// At 1:1 the original file is cropped directly.
			if( this._normalViewMode == true ){
				ansS = this._imageFile;
			}else{
				//picture1と同じサイズの画像を作る
				Bitmap	inBmp = new Bitmap(
								this.pictureBox1.Width,
								this.pictureBox1.Height );
				Bitmap	srcBmp = new Bitmap( this._imageFile );
				Bitmap	resBmp = KjFormCls.resizeBitmap(
								srcBmp,
								this.pictureBox1.Width,
								this.pictureBox1.Height,
								null );
				srcBmp.Dispose();
				srcBmp = null;
				//画像を簡易に貼り付ける
				KjGraphics	g2 = new KjGraphics();
				int x, y;
				x = 0;
				// A 662x644 box holding a 662x496 rescale gives x = 0 and y = (644-496)/2 = 74.
				if( inBmp.Width != resBmp.Width ){
					x = ( inBmp.Width - resBmp.Width ) /2;
				}
				y = 0;
				if( inBmp.Height != resBmp.Height ){
					y = ( inBmp.Height - resBmp.Height ) /2;
				}
				ansS = g2.overwriteImage( null, inBmp, x, y,
					-1, -1, null, resBmp, -1,-1,-1,-1,
					this._env.WorkDir, names[1] + KjTime.Now.ToString(),
					"bmp" /* fmt */, 100 /* quality */ );
				inBmp.Dispose();
				resBmp.Dispose();
			}
			//
			g = new KjGraphics();
			// Cuts pBox3_w x pBox3_h at the rectangle's position, keeps that size, and writes a
			// time-stamped BMP into WorkDir.
			ansS = g.saveImagePartial( ansS,
					_env.WorkDir + @"\" +
						names[1] + "_" +
						KjTime.Now.ToString() +
						".bmp",
					pBox3_posX, pBox3_posY,
					pBox3_w, pBox3_h,
					pBox3_w, pBox3_h, 
					0, 0, null,
					80, false /* toGray */, null );
			// A failed save passes the NG text back to menu30_copyThisImage.
			if( ansS.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) ){ return ansS; }
			string fname = ansS;
			//
			KjImageView	v = new KjImageView(
						this.Left - 10 , this.Top - 10,
						fname,
						this._env,
						OpMode.Deletable,
						null, null );
			v.TopLevel = true;
			v.Show();
			return fname;	// OK
		}catch( Exception e ){
			return KjString.NG_PREFIX + e.ToString();
		}
	}

	/// <summary>
	/// Starts the move dialog. Before the move the displays are released so the file is not held
	/// open, and after a successful move the window closes.
	/// </summary>
	private void menu22_moveAndClose(object sender, System.EventArgs e)
	{
		try{
			MoveFileHelper	su2 = new MoveFileHelper( this, _env,
					_log, _imageFile, _url, _urlRef,
					MoveFileHelper.moveMode.CloseTab );
			MoveFileHelper.MoveFileHelperEndEventHandler	ev2
				= new MoveFileHelper.MoveFileHelperEndEventHandler(
							this.moveAndClose_endEv );
			su2.addEv( ev2 );
			MoveFileHelper.DLG_prevMove	ev3 =
				new MoveFileHelper.DLG_prevMove( this.dlg_moveAndClose_prevMove );
			su2.set_prevMoveDelegate( ev3 );
			//
			string ans =  su2.do_dialog();
			if( ans.StartsWith( KjString.NG_PREFIX, StringComparison.Ordinal ) ){
				MessageBox.Show( this, ans );
			}
		}catch{
		}
	}
	/// <summary>
	/// Disposes both picture boxes and their images and runs a collection. This releases whatever
	/// refers to the file and lets the move go ahead.
	/// </summary>
	private bool dlg_moveAndClose_prevMove( object fname_src ){
		try{
			try{
				pictureBox1.Image.Dispose();
			}catch{
			}
			try{
				pictureBox1.Dispose();
			}catch{
			}
			try{
				pictureBox2.Image.Dispose();
			}catch{
			}
			try{
				pictureBox2.Dispose();
			}catch{
			}
			GC.Collect();
			return true;
		}catch{
		}
		return false;
	}
	/// <summary>
	/// A null result means nothing was moved, so the window stays open.
	/// </summary>
	private void moveAndClose_endEv( object s, MoveFileHelperEventArgs ev ){
		try{
			if( ev.Result == null ){ return; }
			this.Close();
		}catch{
		}
	}

	/// <summary>
	/// Asks for the file to embed and the output folder, with file and folder browsing; menu24Ev
	/// does the embedding.
	/// </summary>
	private void menuItem24_Click(object sender, System.EventArgs e)
	{
		//ファイル指定と出力先指定
		KjInputForm	ff = new KjInputForm(
			this.Left + 10 , this.Top +10,
			"Jpegに埋め込むファイルと、出力するフォルダを指定してください",
			"Choose the file and output folder",
			this._env );
		StringUtil	repo = new StringUtil();
		repo.add( "" );
		ff.set_selectList( 1, ref repo, "埋め込むファイル(The file to be inserted)", false );
		ff.set_browseMode( 1, 'f', null );
		//
		StringUtil  repo2 = new StringUtil();
		repo2.add( KjDir.myDocDir );
		repo2.add( KjDir.myPictures );
		ff.set_selectList( 2, ref repo2, "出力するフォルダ(Output folder)", false );
		ff.set_browseMode( 2, 'd', null );
		//
		KjInputForm.InputEndEventHandler	iev = null;
		iev	= new KjInputForm.InputEndEventHandler( this.menu24Ev );
		ff.addEv_OnInputEnd( iev );
		// Two bits, matching the two fields the form shows.
		ff.Obligatory = 0x3;
		ff.ShowDialog( this );
	}
	/// <summary>
	/// Embeds the chosen file in a copy of this JPEG. The label "type;name=\"file.ext\"" is what
	/// Cpkt_th and menuItem25_Click read back. The output name gets the first unused three-digit
	/// counter.
	/// </summary>
	private void menu24Ev( object s, InputEndEventArgs ev )
	{
		const string where = "[menu24Ev]";
		if( !ev.result ){ return; }
		if( ! KjFile.Exists( ev.Select1, true ) ){ return; }
		if( ! KjDir.Exists( ev.Select2, true ) ){ return; }
		//
		// jpegとして開く
		jpgAnalyzer ana = new jpgAnalyzer( this._imageFile );
		ana.Log = this._log;
		if( false == ana.analyze() ){
			MessageBox.Show( this,
				 "Jpegファイル解析エラー(壊れたJpegファイル)"
				 +"\r\n\r\n" + this._imageFile, "Broken file" );
			return;
		}
		// The content type is derived from the chosen file, so Cpkt_th can later decide whether to
		// play, view or hand off the payload.
		string  conType = KjTcpIp.MailAnalyze.get_cType(
								ev.Select1, null );
		string[] fnames = KjFile.get_fInfStrings( ev.Select1 );
		string label = conType + ";name=\"" +
				fnames[1] + "." + fnames[2] + "\"";
		wLog( where + " file=\"" + ev.Select1 + "\" label=" + label );
		KjByte	add = ana.mkCapsule_type00( label, ev.Select1 );
		if( add == null ){
			MessageBox.Show( this,
				 "このファイルは埋め込めません"
				 +"\r\n\r\n" + ev.Select1, "Couldnot capsulate" );
			return;
		}
		BindataUtil	infra = ana.mkCPKT( add );
		//出力先パスの作成
		string[] base_sa = KjFile.get_fInfStrings( this._imageFile );
		//----------
		string oName = null;
		// For photo.jpg and data.png this tries photo(png capsule)-000.jpg, then -001 and so on;
		// the "000" format pads to three digits and grows beyond 999.
		for( int i=0; i<int.MaxValue; i++ ){
			oName = ev.Select2 + @"\" + base_sa[1] + "(" +
					fnames[2] + " capsule)-" +
					i.ToString( "000" ) + "." + base_sa[2];
			if( false == KjFile.Exists( oName, true ) ){
				break;
			}
		}
		//------------
		ana.writeCPKT( oName, infra );
		//
		KjMessageBox	req = new KjMessageBox(
			this.Left + 10 , this.Top + 10,
			this._env, "ok",
			"Jpeg capsule \"" + oName + "\" is created",
			"Jpegカプセル \"" + oName + "\" を作成しました",
			null, null, null );
		req.ShowDialog( this );
	}

	/// <summary>
	/// Extracts an embedded payload to a file chosen in a save dialog that proposes the name from
	/// the capsule label. A failed analysis is only logged, because the payload can still be found.
	/// </summary>
	private void menuItem25_Click(object sender, System.EventArgs e)
	{
		//埋め込まれたファイルを取り出す。
		const string where = "[menu25]";
		//
		// jpegとして開く
		jpgAnalyzer ana = new jpgAnalyzer( this._imageFile );
		ana.Log = this._log;
		if( false == ana.analyze() ){
			wLog( where + " ana.analyze() error, but continue" );
		}
		byte[]	ba = ana.getConnectedPayload();
		if( ba == null ){
			PopupMessage	infoMsg = new PopupMessage(
				this.Left + 10, this.Top + 10,
				"埋め込まれている情報はありません",
				30, this._env );
			infoMsg.ShowDialog( this );
			return;
		}
		// The label supplies the suggested file name; without a name part extraction stops.
		string ksp = ana.getCapsuleLavel( ba, ba.Length );
		string[]	part_name = null;
		if( (part_name = jpgAnalyzer.getNamePart( ksp )) == null ){
			MessageBox.Show( this, "No label" );
			return;
		}
		wLog( where + " name=" + part_name[0] +"."+ part_name[1] );
		KjFormCls	fCls = new KjFormCls();
		fCls.setFileFilter( "Jpeg", "jpg,jpeg,jpe" );
		fCls.setFileFilter( "All files", "*" );
		string oFilename = fCls.saveFileDialog(
			"出力先を指定してください",
			KjDir.myDocDir,
			part_name[0]+"."+part_name[1] );
		if( oFilename == null ){ return; }
		string ans = ana.saveCapsule( ba, ba.Length, oFilename );
		if( ans.StartsWith("NG:") ){
			PopupMessage	infoMsg = new PopupMessage(
				this.Left + 10, this.Top + 10,
				"!ファイル \"" + oFilename + "\" に保存できません",
				60, this._env );
			infoMsg.ShowDialog( this );
			return;
		}
		// ----------
		PopupMessage	infoMsg2ok = new PopupMessage(
				this.Left + 10, this.Top + 10,
				"ファイル \"" + oFilename +"\" に保存しました",
				15, this._env );
		infoMsg2ok.ShowDialog( this );
	}

	/// <summary>
	/// Same flow as menuItem24_Click but for an XML mail file, with a file filter and a help page.
	/// </summary>
	private void menuItem27_Click(object sender, System.EventArgs e)
	{
		//ファイル指定と出力先指定
		KjInputForm	ff = new KjInputForm(
			this.Left + 10 , this.Top +10,
			"XMFファイルを指定してください",
			"Choose the XMF file and output folder",
			this._env );
		StringUtil	repo = new StringUtil();
		repo.add( "" );
		ff.set_selectList( 1, ref repo,
				"XMFファイル (Choose the XMF file to be inserted)", false );
		ff.set_browseMode( 1, 'f', null );
		ff.set_fileFilter( 1, "XMF (XML Mail Format)", "xml,xmf" );
		ff.set_fileFilter( 1, "All Files", "*" );
		//
		StringUtil  repo2 = new StringUtil();
		repo2.add( KjDir.myDocDir );
		repo2.add( KjDir.myPictures );
		ff.set_selectList( 2, ref repo2, "出力するフォルダ (Choose the output folder)", false );
		ff.set_browseMode( 2, 'd', null );
		//
		KjInputForm.InputEndEventHandler	iev = null;
		iev	= new KjInputForm.InputEndEventHandler( this.menu27Ev );
		ff.addEv_OnInputEnd( iev );
		ff.Obligatory = 0x3;
		// Help page shown by the input form.
		ff.HelpPage = this._env.HelpDir + @"\mail_mailAddressJpeg.html";
		ff.ShowDialog( this );
	}
	/// <summary>
	/// Embeds the chosen file under the fixed label "mailaddress/xmf;name=...", which isXmf
	/// recognizes, and writes it into the first free "(XMF embedded)-NNN" name.
	/// </summary>
	private void menu27Ev( object s, InputEndEventArgs ev )
	{
		const string where = "[menu27Ev]";
		if( !ev.result ){ return; }
		if( ! KjFile.Exists( ev.Select1, true ) ){ return; }
		if( ! KjDir.Exists( ev.Select2, true ) ){ return; }
		//
		// jpegとして開く
		jpgAnalyzer ana = new jpgAnalyzer( this._imageFile );
		ana.Log = this._log;
		if( false == ana.analyze() ){
			MessageBox.Show( this,
				 "Jpegファイル解析エラー(壊れたJpegファイル)"
				 +"\r\n\r\n" + this._imageFile, "Broken file" );
			return;
		}
		string[] fnames = KjFile.get_fInfStrings( ev.Select1 );
		string label = "mailaddress/xmf;name=\"" +
				fnames[1] + "." + fnames[2] + "\"";
		wLog( where + " file=\"" + ev.Select1 + "\" label=" + label );
		KjByte	add = ana.mkCapsule_type00( label, ev.Select1 );
		if( add == null ){
			MessageBox.Show( this,
				 "このファイルは埋め込めません"
				 +"\r\n\r\n" + ev.Select1, "Couldnot capsulate" );
			return;
		}
		BindataUtil	infra = ana.mkCPKT( add );
		//出力先パスの作成
		string[] base_sa = KjFile.get_fInfStrings( this._imageFile );
		//----------
		string oName = null;
		// The same counter scheme as menu24Ev, with a fixed suffix instead of the file type.
		for( int i=0; i<int.MaxValue; i++ ){
			oName = ev.Select2 + @"\" + base_sa[1] + "(XMF embedded)-" +
					i.ToString( "000" ) + "." + base_sa[2];
			if( false == KjFile.Exists( oName, true ) ){
				break;
			}
		}
		//------------
		ana.writeCPKT( oName, infra );
		//
		KjMessageBox	req = new KjMessageBox(
			this.Left + 10 , this.Top + 10,
			this._env, "ok",
			"XMF embedded Jpeg \"" + oName + "\" is created",
			"メアドJPEG \"" + oName + "\" を作成しました",
			null, null, null );
		req.ShowDialog( this );
	}
	/// <summary>
	/// True for "mailaddress/xmf" alone or followed by ';' and parameters, in any case. A null
	/// label throws inside the try and returns false.
	/// </summary>
	public static bool isXmf( KjString label ){
		//引数の文字列が XMF の mediaType かどうか判定する
		try{
			if( label.StartsWith_igC( "mailaddress/xmf;" ) ){
				return true;
			}
			if( label.Equals_igC( "mailaddress/xmf" ) ){
				return true;
			}
			return false;
		}catch{
		}
		return false;
	}
}
}
