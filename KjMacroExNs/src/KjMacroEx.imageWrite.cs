/*
 * Implements a set of macro commands: drawing text onto an image, making a transparent GIF,
 * writing a Color or Font to a file as binary data, resolving a relative link against a base URL,
 * and finding an HTML tag by one of its attributes. Each command gets the calling macro and the
 * command string. It checks that its execution id is still registered and splits the arguments
 * into a TripleStr. It then reads named values through the macro and writes its outcome into the
 * variable named by O:rslt. The serialized Font and Color files written by comm_imgGetObject are
 * what getFontObject and getColorObject read back through DrawingObjectBinder.
 */
using System;
using TorveNix;
using PellaLin;
using System.Windows.Forms;
using System.Drawing;

using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

using KjFormClassNs;

using KjTcpIp;

namespace KjMacroExNs
{
	public partial class KjMacroEx
	{
		//////////////////////////////////////////////
		//

		int comm_imgWrite(KjMacro mother, KjString comm)
		{
			//$(M:IMG.Write=O:rslt=ret; src=mem://key; "dest=image.png"; w=mem://key
			//    [F:src.BackColor=mem://key] [F:w.Color=mem://key] [F:w.Font=mem://key]
			//    w.width=-1; w.height=-1; quality=80
			//    [F:center][vcenter] )
			// 引数で指定した画像ファイルを src（なければ白画像を）ベースに、指定画像（src）内のw,hの大きさで描画して、dest で指定したファイルに保存する。
			//   RsltStr= OK:<new-dest full-path> or NG:reason
			//   src          ... 読み込むベース画像ファイル（ファイルがなければ白画像を使用。bmp,jpg,gif,png等指定可能）
			//   dest         ... 保存先の画像ファイル名（png,bmp,jpg,gif指定可）
			//   quality      ... 保存画像のクオリティを指定します jpgのみ有効、デフォルトは80
			//   left, right, center  ... 横方向の、寄せ設定
			//   top, bottom, vcenter ... 縦方向の、寄せ設定
			//   src.width    ... 書き込みを抽出する元画像のWidthが指定可能、未指定は元画像のWidth（-1 可）
			//   src.height   ... 書き込みを抽出する元画像のHeightが指定可能、未指定は元画像のHeight（-1 可）
			//   src.BackColor... 背景の描画色
			//   w.xPos       ... 書き込む座標のXポジション指定
			//   w.yPos       ... 書き込む座標のYポジション指定
			//   w.width      ... 書き込む領域の Width 指定
			//   w.height     ... 書き込む領域の Height 指定
			//   w.PenWidth   ... 書き込む線の太さ指定 デフォルトは1
			//   w.PenColor   ... 書き込み外枠長方形の線色指定
			//   w.Font       ... 描画するフォントファイル（シリアライズしたファイル）
			//   w.Color      ... 描画する色情報
			string tag = "[comm_imgWrite][Id=" + mother.ExecId + "]";
			mother.uLog(tag + KjString.str_Enter);

			// Returns 3 when the execution id is no longer in the id table, so the command does
			// nothing once its run has been cancelled.
			if(read_IdTable(mother.ExecId) == null) {
				mother.uLogError(tag + " Canceled. ExecId=" + mother.ExecId);
				return 3;
			}

			string parname;

			TripleStr triple = null;
			// The arguments are only parsed from the part after the first ':' of the command. A
			// null triple means the command is malformed and returns 2 without touching any result
			// variable.
			if(comm != null && comm.useLatter(':')) {
				triple = comm.get_elementValue_bsEsc(true);
			}
			if(triple == null) {
				mother.uLogError(tag + " ? " + comm.String);
				return 2;
			}

			object hashkeyRslt = null;
			// int.MinValue acts as a "no type" sentinel; without O:rslt the hash key stays null
			// and later setValue_fromString calls get that null key.
			KjMacro.varType varTypeRslt = (KjMacro.varType)int.MinValue;
			if((parname = triple.get2ndString_igC("O:rslt")) != null) {
				hashkeyRslt = mother.get_varHashkey(parname, out varTypeRslt);
			}

			//
			parname = triple.get2ndString_igC("w");
			// The text to draw comes from "w"; a missing value becomes an empty string rather than
			// null.
			string fam = null;
			if(!mother.getStringValue(parname, ref fam)) {
				fam = "";
			}

			//
			string backimg = null;
			parname = triple.get2ndString_igC("src");
			if(!mother.getStringValue(parname, ref backimg)) {
				backimg = null;
			}
			// A src that does not resolve to an existing file is treated as no base image, which
			// later makes the background default to WhiteSmoke.
			if(!KjFile.Exists(backimg, true)) {
				backimg = null;
			}

			//
			string dest = null;
			parname = triple.get2ndString_igC("dest");
			if(!mother.getStringValue(parname, ref dest)) {
				dest = "";
			}

			// When isNOZLS holds for dest, the command still returns 0, but the result variable
			// receives an NG_PREFIX message that includes the whole command text.
			if(KjString.isNOZLS(dest)) {
				parname = KjString.NG_PREFIX + " ? dest NOZLS, " + comm.String;
				mother.uLogError(tag + parname);
				mother.setValue_fromString(parname, hashkeyRslt, varTypeRslt);
				return 0;
			}

			// The three strings are used as directory, base name and extension. A missing
			// directory falls back to the desktop, an empty name to a fixed name and an empty
			// extension to bmp.
			string[] ss = KjFile.get_fInfStrings(dest);
			if(!KjDir.Exists(ss[0], true)) {
				ss[0] = KjDir.DesktopDirectory;
			}
			if(KjString.isNOZLS(ss[1])) {
				ss[1] = "Ex：Img.Write";
			}
			if(KjString.isNOZLS(ss[2])) {
				ss[2] = "bmp";
			}

			// When several flags are given, center wins over right and right over left; with none
			// of them set, StringFormat keeps its own default alignment.
			StringFormat texFormat = new StringFormat();
			if(mother.isFlagged(triple, "center")) {
				texFormat.Alignment = StringAlignment.Center;
			}
			else if(mother.isFlagged(triple, "right")) {
				texFormat.Alignment = StringAlignment.Far;
			}
			else if(mother.isFlagged(triple, "left")) {
				texFormat.Alignment = StringAlignment.Near;
			}

			if(mother.isFlagged(triple, "vcenter")) {
				texFormat.LineAlignment = StringAlignment.Center;
			}
			else if(mother.isFlagged(triple, "top")) {
				texFormat.LineAlignment = StringAlignment.Near;
			}
			else if(mother.isFlagged(triple, "bottom")) {
				texFormat.LineAlignment = StringAlignment.Far;
			}

			// 元画像の大きさ
			//
			//   src.width, src.height ... 指定しない場合は -1
			//
			long ww = -1;
			long wh = -1;
			// A src.width or src.height that cannot be read stays -1, which means the size of the
			// source image itself.
			parname = triple.get2ndString_igC("src.width");
			if(!mother.getLongValue(parname, ref ww)) {
				ww = -1;
			}
			parname = triple.get2ndString_igC("src.height");
			if(!mother.getLongValue(parname, ref wh)) {
				wh = -1;
			}

			// 画像背景の描画用brushで、pngのような透明用画像ファイルの場合、未設定とする
			//
			//   src.BackColor ... 指定がない場合（かつsrc未存在の場合）は、白
			//
			Brush backBrush = null;
			// The background brush is only built when src.BackColor has a value; it receives the
			// source size and image path so Brush_fromString can size it.
			string str = mother.getStrValue(triple, "src.BackColor");
			if(!KjString.isNOZLS(str)) {
				backBrush = Brush_fromString(str, (int)ww, (int)wh, backimg);
			}
			// Without a base image and without a usable BackColor, the canvas is filled with the
			// shared WhiteSmoke brush; with a base image and no BackColor the brush stays null.
			if(backimg == null && backBrush == null) {
				backBrush = Brushes.WhiteSmoke;
			}

			// 書込み座標
			//
			//   w.xPos,w.yPos .... 指定がなければ 0、負値の場合は画像の中央等から算出
			//
			long wx = 0;
			long wy = 0;
			parname = triple.get2ndString_igC("w.xPos");
			if(!mother.getLongValue(parname, ref wx)) {
				wx = 0;
			}
			// A negative xPos is replaced. With the center flag it becomes 0, since the alignment
			// itself centres the text. With a base image it becomes half the image width, for
			// example 0 for a width of 1 (1 >> 1) and 320 for a width of 640. Without a base image
			// it becomes half of src.width.
			if(wx < 0) {
				if(mother.isFlagged(triple, "center")) {
					wx = 0;
				}
				else if(backimg != null) {
					KjGraphics gObj = new KjGraphics();
					int[] iimg = gObj.get_imageSize(backimg);
					if(iimg != null) {
						wx = ((int)iimg[0]) >> 1;
						if(wx < 1) {
							wx = 0;
						}
					}
				}
				else {
					// Without a base image and without src.width, ww is -1, and -1 >> 1 is still
					// -1, so the position stays negative.
					wx = ww >> 1;
				}
			}
			parname = triple.get2ndString_igC("w.yPos");
			if(!mother.getLongValue(parname, ref wy)) {
				wy = 0;
			}
			if(wy < 0) {
				if(!mother.isFlagged(triple, "vcenter")) {
					wy = 0;
				}
				else if(backimg != null) {
					KjGraphics gObj = new KjGraphics();
					int[] iimg = gObj.get_imageSize(backimg);
					if(iimg != null) {
						wy = ((int)iimg[1]) >> 1;
						if(wy < 1) {
							wy = 0;
						}
					}
				}
				else {
					wy = wh >> 1;
				}
			}

			// 書込み対象画像（描画面の重ね合わせ対象）の大きさ
			long width = -1;
			long height = -1;
			parname = triple.get2ndString_igC("w.width");
			if(!mother.getLongValue(parname, ref width)) {
				width = -1;
			}
			parname = triple.get2ndString_igC("w.height");
			if(!mother.getLongValue(parname, ref height)) {
				height = -1;
			}

			// The destination rectangle is only set when both w.width and w.height are positive;
			// otherwise it stays Rectangle.Empty and has zero width and height.
			Rectangle dstRect = Rectangle.Empty;

			if(width > 0 && height > 0) {
				dstRect = new Rectangle((int)wx, (int)wy, (int)width, (int)height);
			}

			// 描画色設定
			Brush writeBrush = null;
			parname = mother.getStrValue(triple, "w.Color");
			if(!KjString.isNOZLS(parname)) {
				// The write brush is sized from src.width and src.height, falling back to the
				// rectangle size. With no src.width and no w.width, the width passed is 0 from
				// Rectangle.Empty.
				int wwww = (int)ww;
				if(wwww < 0) {
					wwww = dstRect.Width;
				}
				int whhh = (int)wh;
				if(whhh < 0) {
					whhh = dstRect.Height;
				}
				writeBrush = Brush_fromString(parname, wwww, whhh, backimg);
			}
			if(writeBrush == null) {
				// DarkGray is a shared stock brush, which is why the dispose step further down
				// compares against it by reference.
				writeBrush = Brushes.DarkGray;
			}

			// Quality defaults to 80 and is passed through without a range check.
			long quality = 80;
			parname = triple.get2ndString_igC("quality");
			if(!(mother.getLongValue(parname, ref quality))) {
				quality = 80;
			}

			Pen borderPen = null;
			long penWidth = 1;
			parname = triple.get2ndString_igC("w.PenWidth");
			if(!(mother.getLongValue(parname, ref penWidth))) {
				penWidth = 1;
			}
			// A pen width of zero or less is raised to 1, so a PenColor always produces a visible
			// outline at least one unit thick.
			if(penWidth < 1) {
				penWidth = 1;
			}
			// borderPen stays null unless w.PenColor has a value, so no outline is requested by
			// default.
			parname = mother.getStrValue(triple, "w.PenColor");
			if(!KjString.isNOZLS(parname)) {
				Color cr = Color_fromString(parname, Color.Black);
				borderPen = new Pen(cr, (float)penWidth);
			}

			// フォント設定
			parname = triple.get2ndString_igC("w.Font");
			string fontFile = null;
			if(!(mother.getStringValue(parname, ref fontFile))) {
				fontFile = null;
			}
			// Passing true means a missing or unreadable font file yields SystemFonts.DefaultFont
			// rather than null.
			Font fnt = getFontObject(fontFile, true);

			mother.uLog(tag + " src=" + backimg + " dest=" + dest + " x="
					+ wx + " y=" + wy + " w=" + ww + " h=" + wh);

			//
			KjGraphics gImg = new KjGraphics();
			gImg.log = _log;

			// All three trim amounts are passed as zero.
			int rtrim = 0, btrim = 0, ltrim = 0;
			// The returned string replaces fam and becomes the value stored in O:rslt.
			fam = gImg.writeFuchidori(backimg, fam, fnt, dstRect,
					(int)wx, (int)wy,
					texFormat, rtrim, btrim, ltrim,
					writeBrush, borderPen, (int)ww, (int)wh, backBrush,
					ss[0], ss[1], ss[2], quality);
			// Only brushes created for this call are disposed; the stock Brushes instances are
			// shared across the process and are skipped by reference comparison. borderPen and
			// texFormat are not disposed here.
			if(!ReferenceEquals(writeBrush, Brushes.DarkGray) && !ReferenceEquals(writeBrush, Brushes.WhiteSmoke)) {
				writeBrush.Dispose();
			}
			if(backBrush != null && !ReferenceEquals(backBrush, Brushes.WhiteSmoke)) {
				backBrush.Dispose();
			}

			//

			mother.setValue_fromString(fam, hashkeyRslt, varTypeRslt);

			//
			mother.uLog(tag + KjString.str_End + ", newf=" + fam);

			// Returns 0 whenever the command ran, whether the stored result reports success or
			// not.
			return 0;
		}

		/// <summary>
		/// Restricts what BinaryFormatter may materialise. Only Font, Color, FontStyle and
		/// GraphicsUnit, from an assembly whose name starts with System.Drawing, are resolved; any
		/// other type makes BindToType throw, which aborts Deserialize.
		/// </summary>
		sealed class DrawingObjectBinder : SerializationBinder
		{
			public override Type BindToType(string assemblyName, string typeName)
			{
				if(assemblyName != null && assemblyName.StartsWith("System.Drawing", StringComparison.Ordinal)
						&& (typeName == "System.Drawing.Font" || typeName == "System.Drawing.Color"
						|| typeName == "System.Drawing.FontStyle" || typeName == "System.Drawing.GraphicsUnit")) {
					// The type is loaded by its assembly-qualified name, built from the requested
					// type name and assembly name.
					return Type.GetType(typeName + ", " + assemblyName);
				}
				// The exception propagates out of Deserialize into the caller's catch, which logs
				// it and falls back to the default value.
				throw new SerializationException("type not allowed: " + typeName);
			}
		}

		/// <summary>
		/// Reads a Font serialized by comm_imgGetObject. Every failure path (missing file, refused
		/// type, bad data, null result) ends in DefaultFont when returnDefIfError is true,
		/// otherwise in null.
		/// </summary>
		private Font getFontObject(string fname, bool returnDefIfError)
		{
			// 毎度Renewだ！
			try {
				// KjFile.Exists receives fname by ref, so the path actually opened is whatever
				// that call leaves in fname.
				if(!KjFile.Exists(ref fname, true)) {
					if(returnDefIfError) {
						return SystemFonts.DefaultFont;
					}
					return null;
				}

				BinaryFormatter formatter = null;
				FileStream iput = null;
				formatter = new BinaryFormatter();
				// The binder must be set before Deserialize so that type resolution for the whole
				// object graph passes through DrawingObjectBinder.
				formatter.Binder = new DrawingObjectBinder();
				iput = new FileStream(fname, FileMode.Open);

				Font retval;
				try {
					retval = (Font)formatter.Deserialize(iput);
				}
				catch {
					// The stream is closed before rethrowing so a failed read does not keep the
					// file open; the outer catch then logs the error.
					iput.Close();
					throw;
				}
				try {
					iput.Close();
				}
				catch {
				}
				// A stream that deserializes to null is handled the same way as a missing file.
				if(retval == null) {
					if(returnDefIfError) {
						return SystemFonts.DefaultFont;
					}
					return null;
				}
				return retval;
			}
			catch(Exception exc) {
				// Exceptions are only logged; control falls through to the default return below.
				eLog(exc.ToString());
			}

			if(returnDefIfError) {
				return SystemFonts.DefaultFont;
			}
			return null;
		}

		/// <summary>
		/// Same read path as getFontObject, but for a serialized Color; any failure returns def
		/// instead of throwing.
		/// </summary>
		private Color getColorObject(string fname, Color def)
		{
			try {
				if(!KjFile.Exists(ref fname, true)) {
					return def;
				}

				BinaryFormatter formatter = null;
				FileStream iput = null;
				formatter = new BinaryFormatter();
				formatter.Binder = new DrawingObjectBinder();
				iput = new FileStream(fname, FileMode.Open);

				Color retval;
				try {
					// Unboxes the deserialized object to Color, so a file holding a Font ends in
					// an exception and the def return.
					retval = (Color)formatter.Deserialize(iput);
				}
				catch {
					iput.Close();
					throw;
				}
				try {
					iput.Close();
				}
				catch {
				}

				return retval;
			}
			catch(Exception exc) {
				eLog(exc.ToString());
			}

			return def;
		}

		/// <summary>
		/// Builds a transparent GIF from src. The transparent colour comes either from a pixel
		/// position found in a trColor.image file or from a trColor value; when neither gives
		/// anything, the source is only copied to dest.
		/// </summary>
		int comm_imgGetTransparentGif(KjMacro mother, KjString comm)
		{
			//$(M:IMG.GetTransparentGif=O:rslt=ret; src=mem://key; "dest=image.gif" [F:trColor=0,0,0]  [F:trColor.image=image.(JPG|BMP|GIF|PNG|TIF)] )
			string tag = "[comm_imgGetTransparentGif][Id=" + mother.ExecId + "]";
			mother.uLog(tag + KjString.str_Enter);

			if(read_IdTable(mother.ExecId) == null) {
				mother.uLogError(tag + " Canceled. ExecId=" + mother.ExecId);
				return 3;
			}

			string parname;

			TripleStr triple = null;
			if(comm != null && comm.useLatter(':')) {
				triple = comm.get_elementValue_bsEsc(true);
			}
			if(triple == null) {
				mother.uLogError(tag + " ? " + comm.String);
				return 2;
			}

			object hashkeyRslt = null;
			KjMacro.varType varTypeRslt = (KjMacro.varType)int.MinValue;
			if((parname = triple.get2ndString_igC("O:rslt")) != null) {
				hashkeyRslt = mother.get_varHashkey(parname, out varTypeRslt);
			}

			//
			string dest = null;
			parname = triple.get2ndString_igC("dest");
			if(!mother.getStringValue(parname, ref dest)) {
				dest = "";
			}
			if(KjString.isNOZLS(dest)) {
				parname = KjString.NG_PREFIX + " ? dest NOZLS, " + comm.String;
				mother.uLogError(tag + parname);
				mother.setValue_fromString(parname, hashkeyRslt, varTypeRslt);
				return 0;
			}

			// The dest path goes through convert_Keywords before use, so keywords in the path are
			// replaced first.
			dest = KjLog.convert_Keywords(dest);

			//
			string src = null;
			parname = triple.get2ndString_igC("src");
			mother.getStringValue(parname, ref src);
			// A missing src is reported as NG in the result variable, but the command still
			// returns 0.
			if(!KjFile.Exists(ref src, true)) {
				parname = "NG: " + tag + " ? src";
				mother.setValue_fromString(parname, hashkeyRslt, varTypeRslt);
				mother.uLogError(parname);
				return 0;
			}

			//
			int seekFromTop = -1, seekFromLeft = -1;
			Color trColor = Color.Black;
			// anyOk collects bits: 1 when trColor.image has a supported extension, 2 when no
			// transparent pixel position was found in it, and 4 when trColor is empty.
			int anyOk = 0;

			// seek from image JPG,PNG,GIF,BMP
			parname = mother.getStrValue(triple, "trColor.image");
			// The image's transparent pixel position is written to seekFromTop and seekFromLeft; a
			// negative value in either means no position was found.
			if(KjImageView.isSupportedExtension(parname)) {
				anyOk |= 1;
				KjGraphics g = new KjGraphics();
				g.log = _log;
				parname = g.get_transparentPixelPos(parname, out seekFromTop, out seekFromLeft);
				if(seekFromTop < 0 || seekFromLeft < 0) {
					anyOk |= 2;
				}
			}

			// trColor is read unless exactly bit 1 is set. For example, an image with a found
			// pixel gives 1 and skips it, while no image gives 0 and reads it.
			if(anyOk != 1) {
				string val = mother.getStrValue(triple, "trColor");
				if(KjString.isNOZLS(val)) {
					anyOk |= 4;
				}
				else {
					trColor = Color_fromString(val, Color.Black);
				}
			}

			mother.uLog(tag + " src=" + src + " x_tpos=" + seekFromTop
					+ " y_tpos=" + seekFromLeft + " flg_copyOnly="
					+ anyOk + " trcx=" + trColor.ToString());
			//
			if(anyOk == 7) {
				// A value of 7 (image given, no pixel found, no trColor) copies src to dest
				// unchanged and reports OK_PREFIX plus COPY:. With no image and no trColor, anyOk
				// is 4, so the conversion still runs with black and positions of -1.
				KjFile.copyFileAtoB(src, dest, true);
				mother.setValue_fromString(KjString.OK_PREFIX + "COPY:", hashkeyRslt, varTypeRslt);
				mother.uLog(tag + KjString.str_End + ", CopyMode" + ", dest=" + dest);
				return 0;
			}

			KjGraphics g2 = new KjGraphics();
			g2.log = _log;
			// The result string of createTransparentGif is stored either way; a leading NG_PREFIX
			// only adds an error log entry.
			parname = g2.createTransparentGif(src, trColor,
					seekFromTop, seekFromLeft, dest);
			if(parname.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
				mother.setValue_fromString(parname, hashkeyRslt, varTypeRslt);
				mother.uLogError(parname);
				return 0;
			}

			//
			mother.setValue_fromString(parname, hashkeyRslt, varTypeRslt);
			mother.uLog(tag + KjString.str_End + ", dest=" + dest);

			return 0;
		}

		/// <summary>
		/// Builds a Color or Font from arguments and writes it to dest with BinaryFormatter,
		/// producing the files that getColorObject and getFontObject read back.
		/// </summary>
		int comm_imgGetObject(KjMacro mother, KjString comm)
		{
			//$(M:IMG.GetObject=O:rslt=ret; dest=file;
			//  "type=(Color|Font)"  :  "... [F:a=255 ; r=255 ; g=255 ; b=0]" 
			//  "... [F:family=ff ; size=ss ; bold ; italic ; underline ; strikeout ; unit=(世界|デバイス|ピクセル|ポイント|インチ|ミリメートル)"
			string tag = "[comm_imgGetObject][Id=" + mother.ExecId + "]";
			mother.uLog(tag + KjString.str_Enter);

			if(read_IdTable(mother.ExecId) == null) {
				mother.uLogError(tag + " Canceled. ExecId=" + mother.ExecId);
				return 3;
			}

			string parname;

			TripleStr triple = null;
			if(comm != null && comm.useLatter(':')) {
				triple = comm.get_elementValue_bsEsc(true);
			}
			if(triple == null) {
				mother.uLogError(tag + " ? " + comm.String);
				return 2;
			}

			object hashkeyRslt = null;
			KjMacro.varType varTypeRslt = (KjMacro.varType)int.MinValue;
			if((parname = triple.get2ndString_igC("O:rslt")) != null) {
				hashkeyRslt = mother.get_varHashkey(parname, out varTypeRslt);
			}

			string dest = null;
			parname = triple.get2ndString_igC("dest");
			if(!mother.getStringValue(parname, ref dest)) {
				dest = "";
			}
			if(KjString.isNOZLS(dest)) {
				parname = KjString.NG_PREFIX + " ? dest NOZLS, " + comm.String;
				mother.uLogError(tag + parname);
				mother.setValue_fromString(parname, hashkeyRslt, varTypeRslt);
				return 0;
			}

			dest = KjLog.convert_Keywords(dest);

			//
			parname = triple.get2ndString_igC("type");
			string type = null;
			if(!(mother.getStringValue(parname, ref type))) {
				type = null;
			}
			// Type is compared ignoring case, so "color" and "FONT" are both accepted; anything
			// else is reported as NG and returns 0.
			if(type == null || (!type.Equals("Color", StringComparison.OrdinalIgnoreCase)
					&& !type.Equals("Font", StringComparison.OrdinalIgnoreCase))) {
				parname = "NG: " + tag + " ? type";
				mother.setValue_fromString(parname, hashkeyRslt, varTypeRslt);
				mother.uLogError(parname);
				return 0;
			}

			//
			long xx = 255;

			long a = 255;
			long r = 255;
			long g = 255;
			long b = 255;

			// Each channel defaults to 255 and is clamped to 0..255; for example a=300 becomes 255
			// and r=-5 becomes 0. With no arguments the colour is opaque white.
			parname = triple.get2ndString_igC("a");
			if(!(mother.getLongValue(parname, ref xx))) {
				xx = 255;
			}
			if(xx < 0) {
				xx = 0;
			}
			else if(xx > 255) {
				xx = 255;
			}
			a = xx;

			xx = 255;
			parname = triple.get2ndString_igC("r");
			if(!(mother.getLongValue(parname, ref xx))) {
				xx = 255;
			}
			if(xx < 0) {
				xx = 0;
			}
			else if(xx > 255) {
				xx = 255;
			}
			r = xx;

			xx = 255;
			parname = triple.get2ndString_igC("g");
			if(!(mother.getLongValue(parname, ref xx))) {
				xx = 255;
			}
			if(xx < 0) {
				xx = 0;
			}
			else if(xx > 255) {
				xx = 255;
			}
			g = xx;

			xx = 255;
			parname = triple.get2ndString_igC("b");
			if(!(mother.getLongValue(parname, ref xx))) {
				xx = 255;
			}
			if(xx < 0) {
				xx = 0;
			}
			else if(xx > 255) {
				xx = 255;
			}
			b = xx;

			//
			Font initFont = SystemFonts.DefaultFont;

			// The font fields start from SystemFonts.DefaultFont, so any argument that is left out
			// keeps the system default.
			string ftFamily = initFont.FontFamily.Name;
			log(tag + " default ftFamily=" + ftFamily);
			float szBy = initFont.Size;
			FontStyle ftStyle = initFont.Style;
			GraphicsUnit ftUnit = initFont.Unit;
			byte charSet = initFont.GdiCharSet;
			bool isVFont = initFont.GdiVerticalFont;
			float szBy2;
			bool b2;
			KjMacro.varKind vk;

			// The font arguments are only read for type Font; a Color request ignores them.
			if(type.Equals("Font", StringComparison.OrdinalIgnoreCase)) {
				if(!(mother.getStringValue(triple.get2ndString_igC("family"), ref parname))) {
					parname = null;
				}
				if(KjString.notNOZLS(parname)) {
					ftFamily = parname;
				}

				if(!(mother.getStringValue(triple.get2ndString_igC("size"), ref parname))) {
					parname = null;
				}
				if(KjString.notNOZLS(parname)) {
					try {
						szBy2 = Convert.ToSingle(parname);
						// Sizes of 4 or less, and strings that cannot be converted, leave the
						// default size; for example "3.5" keeps the default and "12" gives 12.
						if(szBy2 > 4) {
							szBy = szBy2;
						}
					}
					catch {
					}
				}

				b2 = false;
				// A style flag is only changed when readAsBool reports a kind other than
				// int.MinValue. An absent flag keeps the style from the default font, and a false
				// flag clears that bit.
				vk = mother.readAsBool(triple.get2ndString_igC("bold"), ref b2);
				if(vk != (KjMacro.varKind)(int.MinValue)) {
					if(b2) {
						ftStyle |= FontStyle.Bold;
					}
					else {
						ftStyle &= ~FontStyle.Bold;
					}
				}

				vk = mother.readAsBool(triple.get2ndString_igC("italic"), ref b2);
				if(vk != (KjMacro.varKind)(int.MinValue)) {
					if(b2) {
						ftStyle |= FontStyle.Italic;
					}
					else {
						ftStyle &= ~FontStyle.Italic;
					}
				}

				vk = mother.readAsBool(triple.get2ndString_igC("underline"), ref b2);
				if(vk != (KjMacro.varKind)(int.MinValue)) {
					if(b2) {
						ftStyle |= FontStyle.Underline;
					}
					else {
						ftStyle &= ~FontStyle.Underline;
					}
				}

				vk = mother.readAsBool(triple.get2ndString_igC("strikeout"), ref b2);
				if(vk != (KjMacro.varKind)(int.MinValue)) {
					if(b2) {
						ftStyle |= FontStyle.Strikeout;
					}
					else {
						ftStyle &= ~FontStyle.Strikeout;
					}
				}

				if(!(mother.getStringValue(triple.get2ndString_igC("unit"), ref parname))) {
					parname = null;
				}
				if(KjString.notNOZLS(parname)) {
					// The unit name is mapped by create_graphicsUnit, which receives the current
					// unit as its fallback.
					ftUnit = KjProcess.create_graphicsUnit(parname, ftUnit);
				}
			}

			mother.uLog(tag + " type=" + type);

			object rslt = null;

			try {
				if(type.Equals("Color", StringComparison.OrdinalIgnoreCase)) {
					// The clamped longs all fit in 0..255, so the int casts cannot overflow for
					// FromArgb.
					Color cr = Color.FromArgb((int)a, (int)r, (int)g, (int)b);
					rslt = cr;
				}

				if(type.Equals("Font", StringComparison.OrdinalIgnoreCase)) {
					Font ft1 = null;
					try {
						// If the Font constructor throws, for example for an unknown family, the
						// default font is used instead.
						ft1 = new Font(ftFamily, szBy,
								ftStyle, ftUnit, charSet, isVFont);
					}
					catch {
					}
					if(ft1 == null) {
						ft1 = initFont;
					}
					rslt = ft1;
				}
			}
			catch {
			}

			//
			KjFile.Delete(dest);

			// The old dest is deleted first, and FileMode.Create then writes a new file.
			FileStream ot = null;
			BinaryFormatter formatter = null;
			try {
				formatter = new BinaryFormatter();
				ot = new FileStream(dest, FileMode.Create);
				// The whole Color or Font is serialized; on failure the exception text goes into
				// the result variable with NG_PREFIX and the command still returns 0.
				formatter.Serialize(ot, rslt);
			}
			catch(Exception exc) {
				try {
					ot.Close();
				}
				catch {
				}

				parname = KjString.NG_PREFIX + tag + exc.ToString();
				mother.setValue_fromString(parname, hashkeyRslt, varTypeRslt);
				mother.uLogError(parname);
				return 0;
			}
			try {
				ot.Close();
			}
			catch {
			}

			//
			mother.setValue_fromString(Prefix_OK + dest, hashkeyRslt, varTypeRslt);
			// On success the result variable holds Prefix_OK followed by the dest path.
			mother.uLog(tag + " End, newf=" + dest);

			return 0;
		}

		//
		int comm_resolveRelativeLink(KjMacro mother, KjString comm)
		{
			//$(M:Html.resolveRelativeLink=O:rslt=ret; src=source; baseUrl="http://www.example.org"
			//   [O:text=ret]  [F:url-rc] )
			// 相対リンクのURLを絶対URLに解決する
			//   rslt         ... リザルトコード（OK:絶対URLアドレス　/　NG:事由）
			//   text         ... var.take相当に使用されたときはとのプロパティ名指定、
			//                    NGの場合は参照は行われない
			// 主に
			//   <a href="..."> <img src="..."> <form action="..."> <link rel=.. href="...">
			// 上記記述以外もなんとか解釈できれば
			//
			string tag = "[comm_resolveRelativeLink][Id=" + mother.ExecId + "]";
			// Every exception in this command is caught and logged, which makes the command return
			// 2.
			try {
				mother.uLog(tag + KjString.str_Enter);

				string parname;

				object hashkeyRslt;
				KjMacro.varType varTypeRslt;
				TripleStr triple;
				int rtnCode;
				// get_hkey_rslt does the argument parsing and the result lookup in one step; a
				// nonzero code from it is returned as is.
				rtnCode = get_hkey_rslt(mother, comm, tag, out triple
					, out hashkeyRslt, out varTypeRslt);
				if(rtnCode != 0) {
					return rtnCode;
				}

				//
				string src = null;
				parname = triple.get2ndString_igC("src");
				mother.getStringValue(parname, ref src);
				// An empty src stores an NG message and returns 0.
				if(KjString.isNOZLS(src)) {
					mother.setValue_fromString(KjString.NG_PREFIX
							+ " src= is empty", hashkeyRslt, varTypeRslt);
					return 0;
				}

				string baseUrl = null;
				parname = triple.get2ndString_igC("baseUrl");
				mother.getStringValue(parname, ref baseUrl);
				// When isNOZLS holds for baseUrl, an empty string is passed, so resolution runs
				// without a base.
				if(KjString.isNOZLS(baseUrl)) {
					baseUrl = "";
				}
				mother.uLog(tag + " baseUrl=" + baseUrl);

				//
				bool rc = mother.readAsBool(triple, "url-rc", false);// Result-CodeをOK:やNG prefix付加
				// url-rc defaults to false and is passed to resolve, which is where OK: or NG:
				// prefixes are added to the result.
				mother.uLog(tag + " URL-RC=" + rc);

				//
				ResolveHtmlRelLink o = new ResolveHtmlRelLink(src, baseUrl);
				o.Log = _log;
				// When resolve returns null, src keeps its original text and that text is what
				// gets stored.
				StringUtil resolved = o.resolve(ResolveHtmlRelLink.SrcMode.AutoDetect
						, null, rc);
				if(resolved != null) {
					src = resolved.get_connectedValue(null, false);
				}

				//
				object hashkeyText = null;
				KjMacro.varType varType = (KjMacro.varType)int.MinValue;
				if((parname = triple.get2ndString_igC("O:text")) != null) {
					hashkeyText = mother.get_varHashkey(parname, out varType);
				}
				// With O:text, the resolved link goes there and O:rslt receives only OK_PREFIX.
				// Without it, the link itself goes into O:rslt.
				if(hashkeyText != null) {
					mother.setValue_fromString(src, hashkeyText, varType);
					mother.setValue_fromString(KjString.OK_PREFIX, hashkeyRslt, varTypeRslt);
				}
				else {
					mother.setValue_fromString(src, hashkeyRslt, varTypeRslt);
				}

				return 0;
			}
			catch(Exception exc) {
				mother.uLogError(tag + exc.ToString());
			}
			return 2;
		}

		/// <summary>
		/// Finds the first occurrence of a tag, optionally with a matching attribute name and
		/// value, searching from sPos. It returns its index and can fill optional variables with
		/// the opening tag, the inner text and the text before and after the element.
		/// </summary>
		int comm_tagFindGetIndex(KjMacro mother, KjString comm)
		{
			//$(M:strFind.tagAttribute=O:rslt=str; src=\"...\" tag="td"|"font"|"div"|"b" sPos=<long> [name=<tag内の属性名>]  [value=<tag内の属性値(属性名に対応)>] [mode=(equ|inc|start|end)] [F:igC] [O:index=index] [O:sTag=sTag] [O:inner=inner] [O:nextPos=inner-end-idx] [O:outerPrev=outerPrev] [O:outerNext=outerNext])
			string tag = "[comm_tagFindGetIndex][Id=" + mother.ExecId + "]";
			mother.uLog(tag + KjString.str_Enter);

			if(read_IdTable(mother.ExecId) == null) {
				mother.uLogError(tag + " Canceled. ExecId=" + mother.ExecId);
				return 3;
			}

			string parname;

			TripleStr triple = null;
			if(comm != null && comm.useLatter(':')) {
				triple = comm.get_elementValue_bsEsc(true);
			}
			if(triple == null) {
				mother.uLogError(tag + " ? " + comm.String);
				return 2;
			}

			// The shared _tagFindInfo field is cleared before each search, so a failed call does
			// not leave information from an earlier match.
			_tagFindInfo = null;

			string src = null;
			parname = triple.get2ndString_igC("src");
			if(!mother.getStringValue(parname, ref src)) {
				mother.uLogError(tag + " ? src " + comm.String);
				return 2;
			}

			string tagN = null;
			parname = triple.get2ndString_igC("tag");
			if(!mother.getStringValue(parname, ref tagN)) {
				mother.uLogError(tag + " ? tag " + comm.String);
				return 2;
			}
			// The search text is the tag name with '<' in front, for example "td" becomes "<td".
			// Substring(1) below removes it again for getTagInner.
			tagN = "<" + tagN;

			long sPos2 = 0;
			parname = triple.get2ndString_igC("sPos");
			// sPos is optional and defaults to 0, but a value given that is not a number ends the
			// command with 2.
			if(parname != null && !mother.getLongValue(parname, ref sPos2)) {
				mother.uLogError(tag + " ? sPos " + comm.String);
				return 2;
			}

			string aName = null;
			parname = triple.get2ndString_igC("name");
			if(parname != null && !mother.getStringValue(parname, ref aName)) {
				mother.uLogError(tag + " ? name " + comm.String);
				return 2;
			}
			// The attribute name is lower-cased, and an empty name counts as no name.
			if(aName != null) {
				aName = aName.ToLower();
				if(aName.Length < 1) {
					aName = null;
				}
			}

			string aValue = null;
			parname = triple.get2ndString_igC("value");
			if(parname != null && !mother.getStringValue(parname, ref aValue)) {
				mother.uLogError(tag + " ? value " + comm.String);
				return 2;
			}

			// The igC flag adds the igC bit to whichever comparison mode is chosen below.
			StringUtil.cmpMode cMode = (StringUtil.cmpMode)0;
			if(mother.isFlagged(triple, "igC")) {
				cMode |= StringUtil.cmpMode.igC;
			}

			string mode = null;
			parname = triple.get2ndString_igC("mode");
			// Without mode the comparison is cmpMode.all. An empty mode counts as "equ". Only the
			// first three letters are checked, ignoring case, so "start" and "starts" both give
			// start.
			if(parname == null) {
				cMode |= StringUtil.cmpMode.all;
			}
			else {
				if(!mother.getStringValue(parname, ref mode)) {
					mother.uLogError(tag + " ? mode " + comm.String);
					return 2;
				}
				if(KjString.isNOZLS(mode)) {
					mode = "equ";
				}
				// Any other mode text ends the command with return code 2.
				if(mode.StartsWith("equ", StringComparison.OrdinalIgnoreCase)) {
					cMode |= StringUtil.cmpMode.all;
				}
				else if(mode.StartsWith("sta", StringComparison.OrdinalIgnoreCase)) {
					cMode |= StringUtil.cmpMode.start;
				}
				else if(mode.StartsWith("end", StringComparison.OrdinalIgnoreCase)) {
					cMode |= StringUtil.cmpMode.end;
				}
				else if(mode.StartsWith("inc", StringComparison.OrdinalIgnoreCase)) {
					cMode |= StringUtil.cmpMode.include;
				}
				else {
					mother.uLogError(tag + " ? mode " + comm.String);
					return 2;
				}
			}

			mother.uLog(tag + " cMode=" + cMode);

			//
			int rslt = KjTcpIp.webPageFormParams.findTagByAttribute(src,
					(int)sPos2, tagN, aName, aValue, cMode, out _tagFindInfo);

			//
			object hashkeyIdx = null;
			// O:index receives the raw search result, including negative values when nothing was
			// found.
			KjMacro.varType varTypeIdx = (KjMacro.varType)int.MinValue;
			if((parname = triple.get2ndString_igC("O:index")) != null) {
				hashkeyIdx = mother.get_varHashkey(parname, out varTypeIdx);
			}
			if(hashkeyIdx != null) {
				mother.setValue_fromLong(rslt, hashkeyIdx, varTypeIdx);
			}

			// A negative index means no match; only the log is written, and every output variable
			// except O:index keeps its previous value.
			if(rslt < 0) {// not Found!
				mother.uLog(tag + " NotFound, sPos=" + sPos2 + " tagName="
						+ tagN + " aName=" + aName + " aValue=" + aValue);
			}
			else {
				int s2, e2;

				// getTagInner returns the inner text and reports its bounds in s2 and e2; a null
				// inner is stored as an empty string.
				string sString = webPageFormParams.getTagInner(src, rslt,
						tagN.Substring(1), out s2, out e2);
				if(sString == null) {
					sString = "";
				}

				// nPos1 is the index just after the first '>' from the match, or -1 when there is
				// none or it is the last character. For example, in "ab<td x=1>hi" the match is at
				// 2, '>' is at 9 and nPos1 is 10.
				int nPos1 = src.IndexOf('>', rslt);
				if(nPos1 >= 0) {
					++nPos1;
					if(nPos1 >= src.Length) {
						nPos1 = -1;
					}
				}

				// var A N)
				if((parname = triple.get2ndString_igC("O:sTag")) != null) {
					KjMacro.varType varType2 = (KjMacro.varType)int.MinValue;
					object hkey1 = mother.get_varHashkey(parname, out varType2);

					string tagPart = "";
					// The opening tag is the text from the match up to nPos1; in the example that
					// is "<td x=1>". With nPos1 at -1, an empty string is stored.
					if(nPos1 > rslt) {
						tagPart = src.Substring(rslt, nPos1 - rslt);
					}

					mother.setValue_fromString(tagPart, hkey1, varType2);
				}

				// var B N)
				if((parname = triple.get2ndString_igC("O:sTag.NextPos")) != null) {
					KjMacro.varType varType2 = (KjMacro.varType)int.MinValue;
					object hkey1 = mother.get_varHashkey(parname, out varType2);
					mother.setValue_fromLong(nPos1, hkey1, varType2);
				}

				// var C N)
				object hashkeyInner = null;
				KjMacro.varType varTypeINNER = (KjMacro.varType)int.MinValue;
				if((parname = triple.get2ndString_igC("O:inner")) != null) {
					hashkeyInner = mother.get_varHashkey(parname, out varTypeINNER);
				}
				if(hashkeyInner != null) {
					mother.setValue_fromString(sString, hashkeyInner, varTypeINNER);
				}

				// var D N)
				object hashkeyOuterP = null;
				KjMacro.varType varTypeOuterP = (KjMacro.varType)int.MinValue;
				if((parname = triple.get2ndString_igC("O:outerPrev")) != null) {
					hashkeyOuterP = mother.get_varHashkey(parname, out varTypeOuterP);
				}
				if(hashkeyOuterP != null) {
					// The search goes back from just before s2 to the nearest '<', and everything
					// before that point is stored; a position of 0 or less stores an empty string.
					if(s2 > 0) {
						s2 = src.LastIndexOf('<', s2 - 1);
					}
					if(s2 > 0) {
						parname = src.Substring(0, s2);
					}
					else {
						parname = "";
					}
					mother.setValue_fromString(parname, hashkeyOuterP, varTypeOuterP);
				}

				// var E N)
				object hashkeyOuterN = null;
				KjMacro.varType varTypeOuterN = (KjMacro.varType)int.MinValue;
				if((parname = triple.get2ndString_igC("O:outerNext")) != null) {
					hashkeyOuterN = mother.get_varHashkey(parname, out varTypeOuterN);
				}
				if(hashkeyOuterN != null) {
					// Everything from e2 to the end of src is stored; an e2 of 0 or less stores an
					// empty string.
					if(e2 > 0) {
						parname = src.Substring(e2);
					}
					else {
						parname = "";
					}
					mother.setValue_fromString(parname, hashkeyOuterN, varTypeOuterN);
				}

				// var F N)
				object hashkeyNpos = null;
				KjMacro.varType varTypeNpos = (KjMacro.varType)int.MinValue;
				if((parname = triple.get2ndString_igC("O:nextPos")) != null) {
					hashkeyNpos = mother.get_varHashkey(parname, out varTypeNpos);
				}
				if(hashkeyNpos != null) {
					// O:nextPos receives e2, which is where a following search can start.
					mother.setValue_fromLong(e2, hashkeyNpos, varTypeNpos);
				}

				//
				mother.uLog(tag + " Got index; " + rslt);
			}

			//
			log(tag + KjString.str_End);

			// Returns 0 whether or not the tag was found; callers tell the two apart through
			// O:index.
			return 0;
		}
	}
}
