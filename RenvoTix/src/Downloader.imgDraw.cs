/*
 * Implements macro commands that crop and resize an image, draw one image onto another, draw text
 * onto an image and make a transparent GIF, plus helpers that turn text or saved files into
 * colours, brushes and fonts. Each command takes the macro runner and its command string, checks
 * that the run id is still in the id table, parses the arguments into key-value elements, reads
 * each option through the runner's variable lookups and hands the work to a new KjGraphics. The
 * outcome string, either an NG-prefixed message or the graphics call's result, is stored in the
 * variable named by O:rslt. Commands return 3 when the run is cancelled, 2 when the arguments
 * cannot be parsed, and 0 otherwise, including for failures that are reported through the result.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Windows.Forms;
using TorveNix;
using PellaLin;
using KjFormClassNs;

namespace RenvoTix {
	partial class Downloader {
		/// <summary>
		/// Binder given to each BinaryFormatter in this file. It resolves only Color, Font,
		/// FontStyle and GraphicsUnit from an assembly whose name begins with System.Drawing and
		/// throws SerializationException for any other type, so a colour or font file that names
		/// other types fails to load and the caller falls back to its default.
		/// </summary>
		private sealed class DrawingTypeBinder : SerializationBinder {
			public override Type BindToType(string assemblyName, string typeName) {
				if (assemblyName != null && assemblyName.StartsWith("System.Drawing,", StringComparison.Ordinal)
					&& (typeName == "System.Drawing.Color"
						|| typeName == "System.Drawing.Font"
						|| typeName == "System.Drawing.FontStyle"
						|| typeName == "System.Drawing.GraphicsUnit")) {
					// The type is looked up in the assembly that holds Color, not by the full name
					// in the stream, so the version and culture after the comma in assemblyName do
					// not affect the result.
					return typeof(Color).Assembly.GetType(typeName);
				}
				throw new SerializationException("type not allowed: " + typeName);
			}
		}
		/// <summary>
		/// Crops a rectangle from the src image, optionally rescales it and places it on a canvas,
		/// then saves the result to dest. Each numeric option falls back to a default when it is
		/// missing or unparsable and is then clamped: xPos, yPos, new_x and new_y below their lower
		/// bound become 0, while width, height, new_width and new_height below 1 become -1, which
		/// is passed on to saveImagePartial as unset.
		/// </summary>
		private int comm_img_savePartial(KjMacro mother, KjString comm) {
			string fF = "[comm_img_savePartial][Id=" + mother.ExecId + "]";
			mother.uLog(fF + KjString.str_Enter);
			// A missing id-table entry means the run was cancelled; 3 is returned and no result is
			// written.
			if (this.read_IdTable(mother.ExecId) == null) {
				mother.uLogError(fF + " Canceled. ExecId=" + mother.ExecId);
				return 3;
			}
			string tmpks;
			TripleStr ts = null;
			// When useLatter(':') fails, ts stays null and the method returns 2 without writing a
			// result.
			if (comm != null && comm.useLatter(':')) {
				ts = comm.get_elementValue_bsEsc();
			}
			if (ts == null) {
				mother.uLogError(fF + " ? " + comm.String);
				return 2;
			}
			object ovarKey = null;
			KjMacro.varType t0varType = KjMacro.varType.Unknown;
			// O:rslt names the macro variable that receives the outcome; without it ovarKey stays
			// null.
			if ((tmpks = ts.get2ndString_igC("O:rslt")) != null) {
				ovarKey = mother.get_varHashkey(tmpks, out t0varType);
			}
			tmpks = ts.get2ndString_igC("src");
			string src = null;
			if (!mother.getStringValue(tmpks, ref src)) {
				src = "";
			}
			// A missing source is logged and stored as an NG message in the result variable, but
			// the method still returns 0 rather than an error code.
			if (!KjFile.Exists(src)) {
				tmpks = KjString.NG_PREFIX + " ? file \"" + src + "\" NotFound, " + comm.String;
				mother.uLogError(fF + tmpks);
				mother.setValue_fromString(tmpks, ovarKey, t0varType);
				return 0;
			}
			tmpks = ts.get2ndString_igC("dest");
			string dest = null;
			if (!mother.getStringValue(tmpks, ref dest)) {
				dest = "";
			}
			if (KjString.isNOZLS(dest)) {
				tmpks = KjString.NG_PREFIX + " ? dest NOZLS, " + comm.String;
				mother.uLogError(fF + tmpks);
				mother.setValue_fromString(tmpks, ovarKey, t0varType);
				return 0;
			}
			long quality = 80;
			tmpks = ts.get2ndString_igC("quality");
			if (!mother.getLongValue(tmpks, ref quality)) {
				quality = 80;
			}
			long xPos = 0, yPos = 0;
			tmpks = ts.get2ndString_igC("xPos");
			if (!mother.getLongValue(tmpks, ref xPos)) {
				xPos = 0;
			}
			if (xPos < 0) { xPos = 0; }
			tmpks = ts.get2ndString_igC("yPos");
			if (!mother.getLongValue(tmpks, ref yPos)) {
				yPos = 0;
			}
			if (yPos < 0) { yPos = 0; }
			long width = -1;
			long height = -1;
			tmpks = ts.get2ndString_igC("width");
			if (!mother.getLongValue(tmpks, ref width)) {
				width = -1;
			}
			// For example, width=0 and width=-5 both end as -1, the same value as a missing width.
			if (width < 1) { width = -1; }
			tmpks = ts.get2ndString_igC("height");
			if (!mother.getLongValue(tmpks, ref height)) {
				height = -1;
			}
			if (height < 1) { height = -1; }
			long new_width = -1, new_height = -1;
			tmpks = ts.get2ndString_igC("new_width");
			if (!mother.getLongValue(tmpks, ref new_width)) {
				new_width = -1;
			}
			if (new_width < 1) { new_width = -1; }
			tmpks = ts.get2ndString_igC("new_height");
			if (!mother.getLongValue(tmpks, ref new_height)) {
				new_height = -1;
			}
			if (new_height < 1) { new_height = -1; }

			Brush backBrush = null;
			tmpks = mother.getStrValue(ts, "BackColor");
			// The background brush is sized to the new size when given, else to the crop size.
			// Example: new_width=-1 and width=300 gives lw=300. If both are -1, a gradient takes
			// its size from the source image instead.
			if (!KjString.isNOZLS(tmpks)) {
				int lw = (int)new_width;
				int lh = (int)new_height;
				if (lw < 0) { lw = (int)width; }
				if (lh < 0) { lh = (int)height; }
				backBrush = this.Brush_fromString(tmpks, lw, lh, src);
			}
			long new_x = 0, new_y = 0;
			tmpks = ts.get2ndString_igC("new_x");
			if (!mother.getLongValue(tmpks, ref new_x)) {
				new_x = 0;
			}
			// Any negative offset, like a missing one, becomes 0.
			if (new_x < 1) { new_x = 0; }
			tmpks = ts.get2ndString_igC("new_y");
			if (!mother.getLongValue(tmpks, ref new_y)) {
				new_y = 0;
			}
			if (new_y < 1) { new_y = 0; }

			string[] colorMatrix = null;
			tmpks = mother.getStrValue(ts, "colorMatrix");
			// The while runs at most once and serves as a breakable block: colorMatrix is set only
			// when the text splits by ";;" into at least one part, and otherwise stays null.
			while (KjString.notNOZLS(tmpks)) {
				KjString kj;
				kj = new KjString(tmpks);
				StringUtil sr;
				sr = kj.split_byStr(";;");
				if (sr.Length < 1) { break; }
				colorMatrix = sr.asStringArray;
				break;
			}
			bool bln_invert = false;
			if (mother.isFlagged(ts, "invert")) {
				bln_invert = true;
			}
			mother.uLog(fF + " src=" + src + " dest=" + dest + " x=" + xPos + " y=" + yPos + " w=" + width + " h=" + height + " quality=" + quality);
			KjGraphics gr = new KjGraphics();
			gr.log = this._log;
			string newf = gr.saveImagePartial(src, dest, (int)xPos, (int)yPos, (int)width, (int)height, (int)new_width, (int)new_height, (int)new_x, (int)new_y, backBrush, (int)quality, bln_invert, colorMatrix);
			// Brushes.WhiteSmoke is a shared system brush that Brush_fromString returns on
			// failure, so it must not be disposed; any other brush was created for this call and
			// is released after the save.
			if (backBrush != null && backBrush != Brushes.WhiteSmoke) { backBrush.Dispose(); }
			// The saveImagePartial result is stored as returned, with no OK prefix added.
			mother.setValue_fromString(newf, ovarKey, t0varType);
			mother.uLog(fF + " End, newf=" + newf);
			return 0;
		}
		/// <summary>
		/// Draws the image.fore file onto the image.back file and writes the combined image to a
		/// file built from dest. Both images must exist and dest must be non-empty, or an NG
		/// message is stored and 0 returned. Unlike comm_img_savePartial, the x, y, w, h and
		/// image.fore.* values are passed to overwriteImage without clamping, with -1 as the
		/// default for sizes.
		/// </summary>
		private int comm_imgDraw(KjMacro mother, KjString comm) {
			string fF = "[comm_imgDraw][Id=" + mother.ExecId + "]";
			mother.uLog(fF + KjString.str_Enter);
			if (this.read_IdTable(mother.ExecId) == null) {
				mother.uLogError(fF + " Canceled. ExecId=" + mother.ExecId);
				return 3;
			}
			string tmpks;
			TripleStr ts = null;
			if (comm != null && comm.useLatter(':')) {
				ts = comm.get_elementValue_bsEsc();
			}
			if (ts == null) {
				mother.uLogError(fF + " ? " + comm.String);
				return 2;
			}
			object ovarKey = null;
			KjMacro.varType t0varType = KjMacro.varType.Unknown;
			if ((tmpks = ts.get2ndString_igC("O:rslt")) != null) {
				ovarKey = mother.get_varHashkey(tmpks, out t0varType);
			}
			tmpks = ts.get2ndString_igC("image.back");
			string img_back = null;
			// The result of getStringValue is not checked here; the existence test alone decides
			// whether to continue.
			mother.getStringValue(tmpks, ref img_back);
			if (!KjFile.Exists(img_back)) {
				tmpks = KjString.NG_PREFIX + " ? NotFound, " + img_back;
				mother.uLogError(fF + tmpks);
				mother.setValue_fromString(tmpks, ovarKey, t0varType);
				return 0;
			}
			tmpks = ts.get2ndString_igC("image.fore");
			string img_fore = null;
			mother.getStringValue(tmpks, ref img_fore);
			if (!KjFile.Exists(img_fore)) {
				tmpks = KjString.NG_PREFIX + " ? NotFound, " + img_fore;
				mother.uLogError(fF + tmpks);
				mother.setValue_fromString(tmpks, ovarKey, t0varType);
				return 0;
			}
			tmpks = ts.get2ndString_igC("dest");
			string dest = null;
			if (!mother.getStringValue(tmpks, ref dest)) {
				dest = "";
			}
			if (KjString.isNOZLS(dest)) {
				tmpks = KjString.NG_PREFIX + " ? dest NOZLS, " + comm.String;
				mother.uLogError(fF + tmpks);
				mother.setValue_fromString(tmpks, ovarKey, t0varType);
				return 0;
			}
			// dest is split into folder, base name and extension, and each part is filled in when
			// missing: a folder that does not exist becomes the desktop directory, an empty base
			// name a fixed default and an empty extension bmp.
			string[] fn = KjFile.get_fInfStrings(dest);
			if (!KjDir.Exists(fn[0])) {
				fn[0] = KjDir.DesktopDirectory;
			}
			if (KjString.isNOZLS(fn[1])) {
				fn[1] = "Ex：Img.Draw";
			}
			if (KjString.isNOZLS(fn[2])) {
				fn[2] = "bmp";
			}

			long x = 0, y = 0, w = -1, h = -1;
			tmpks = ts.get2ndString_igC("x");
			if (!mother.getLongValue(tmpks, ref x)) {
				x = 0;
			}
			tmpks = ts.get2ndString_igC("y");
			if (!mother.getLongValue(tmpks, ref y)) {
				y = 0;
			}
			tmpks = ts.get2ndString_igC("w");
			if (!mother.getLongValue(tmpks, ref w)) {
				w = -1;
			}
			tmpks = ts.get2ndString_igC("h");
			if (!mother.getLongValue(tmpks, ref h)) {
				h = -1;
			}

			long ix = 0, iy = 0, iw = -1, ih = -1;
			tmpks = ts.get2ndString_igC("image.fore.x");
			if (!mother.getLongValue(tmpks, ref ix)) {
				ix = 0;
			}
			tmpks = ts.get2ndString_igC("image.fore.y");
			if (!mother.getLongValue(tmpks, ref iy)) {
				iy = 0;
			}
			tmpks = ts.get2ndString_igC("image.fore.w");
			if (!mother.getLongValue(tmpks, ref iw)) {
				iw = -1;
			}
			tmpks = ts.get2ndString_igC("image.fore.h");
			if (!mother.getLongValue(tmpks, ref ih)) {
				ih = -1;
			}

			long quality = 80;
			tmpks = ts.get2ndString_igC("quality");
			if (!mother.getLongValue(tmpks, ref quality)) {
				quality = 80;
			}
			mother.uLog(fF + " img_back=" + img_back + " dest=" + dest + " x=" + x + " y=" + y + " w=" + w + " h=" + h);
			KjGraphics gr = new KjGraphics();
			gr.log = this._log;
			string newf = gr.overwriteImage(img_back, null, (int)x, (int)y, (int)w, (int)h, img_fore, null, (int)ix, (int)iy, (int)iw, (int)ih, fn[0], fn[1], fn[2], quality);
			// overwriteImage reports failure with an NG: prefix; any other result gets OK:
			// prepended before it is stored.
			if (newf.StartsWith("NG:")) {
				mother.setValue_fromString(newf, ovarKey, t0varType);
			} else {
				mother.setValue_fromString("OK:" + newf, ovarKey, t0varType);
			}
			mother.uLog(fF + " End, retv=" + newf);
			return 0;
		}
		/// <summary>
		/// Resolves str in three tries: a seven-character #RRGGBB code, then a path to a file
		/// holding a serialized Color, then a known colour name. Example: "#FF8000" yields
		/// Color.FromArgb(255, 128, 0). Any exception, including a null str failing on Length,
		/// returns def.
		/// </summary>
		private Color Color_fromString(string str, Color def) {
			try {
				if (str.Length == 7) {
					if (str[0] == '#') {
						int r = -1, g = -1, b = -1;
						// Each pair gets a 0x prefix for convToInteger32, and values outside
						// 0..255 are rejected. A failed pair does not return def at once; the text
						// falls through to the file and name tests.
						if (KjString.convToInteger32("0x" + str.Substring(1, 2), ref r)
							&& r >= 0 && r <= 0xff
							&& KjString.convToInteger32("0x" + str.Substring(3, 2), ref g)
							&& g >= 0 && g <= 0xff
							&& KjString.convToInteger32("0x" + str.Substring(5, 2), ref b)
							&& b >= 0 && b <= 0xff) {
							return Color.FromArgb(r, g, b);
						}
					}
				}
				// When the file exists its content decides the result: a failed read or a
				// disallowed type returns def, and the name lookup is not tried.
				if (KjFile.Exists(str)) {
					Color ret;
					ret = def;
					FileStream fs;
					fs = null;
					try {
						BinaryFormatter bf;
						bf = null;
						bf = new BinaryFormatter();
						bf.Binder = new DrawingTypeBinder();
						fs = new FileStream(str, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
						ret = (Color)bf.Deserialize(fs);
					} catch {
					}
					// The stream is closed after the read whether or not deserialization threw.
					try {
						if (fs != null) { fs.Close(); }
					} catch {
					}
					return ret;
				}
				Color tmpc;
				// Color.FromName gives a colour with all-zero ARGB for an unknown name, which by
				// RGB looks like black, so the name itself is compared to keep a real request for
				// black.
				tmpc = Color.FromName(str);
				if (tmpc.R == 0 && tmpc.G == 0 && tmpc.B == 0) {
					if (str.Equals("black", StringComparison.OrdinalIgnoreCase)) {
						return tmpc;
					}
					return def;
				}
				return tmpc;
			} catch {
				return def;
			}
		}
		/// <summary>
		/// Builds a brush from text. grad:colour1→colour2, optionally followed by ;angle=, ;w= and
		/// ;h= parts, makes a LinearGradientBrush; anything else makes a SolidBrush through
		/// Color_fromString, with WhiteSmoke for unresolved colours. Example:
		/// grad:#000000→#FFFFFF;angle=45 with w=h=-1 and an unreadable srcfile gives a 100x100
		/// gradient at 45 degrees. Any exception returns the shared Brushes.WhiteSmoke, which
		/// callers test for so they do not dispose it.
		/// </summary>
		private Brush Brush_fromString(string str, int w, int h, string srcfile) {
			try {
				// The while is a breakable block: without a → separator it breaks out and the
				// whole text, prefix included, goes to the solid-colour path.
				while (str.StartsWith("grad:", StringComparison.Ordinal)) {
					KjString ks;
					ks = new KjString(str.Substring(5));
					if (!ks.Divide("→", null)) { break; }
					string colordef1;
					string colordef2;
					colordef1 = ks.DivFormer;
					colordef2 = null;
					string extcolordef;
					extcolordef = null;
					// After useLatter the text holds the part after →; a ';' then splits it into
					// the second colour and the option list.
					ks.useLatter();
					if (ks.Divide(";", null)) {
					    colordef2 = ks.DivFormer;
					    extcolordef = ks.DivLatter;
					} else {
					    colordef2 = ks.String;
					    extcolordef = null;
					}
					float angle;
					// The angle defaults to 90 degrees; an option value that fails to convert is
					// skipped and the earlier value kept.
					angle = 90;
					while (extcolordef != null) {
						string[] splstr;
						splstr = null;
						splstr = extcolordef.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
						if (splstr == null || splstr.Length < 1) { break; }
						for (int ix1 = 0; ix1 < splstr.Length; ++ix1) {
							if (splstr[ix1].StartsWith("angle=", StringComparison.OrdinalIgnoreCase)) {
								try {
									angle = Convert.ToSingle(splstr[ix1].Substring("angle=".Length));
								} catch {
								}
							}
							if (splstr[ix1].StartsWith("w=", StringComparison.OrdinalIgnoreCase)) {
								try {
									w = Convert.ToInt32(splstr[ix1].Substring("w=".Length));
								} catch {
								}
							}
							if (splstr[ix1].StartsWith("h=", StringComparison.OrdinalIgnoreCase)) {
								try {
									h = Convert.ToInt32(splstr[ix1].Substring("h=".Length));
								} catch {
								}
							}
						}
						break;
					}
					// When either size is still negative, both are replaced by the source image
					// size if it can be read; a size that is still negative then becomes 100.
					if (w < 0 || h < 0) {
						KjGraphics gpsz;
						gpsz = new KjGraphics();
						int[] gpszret;
						gpszret = gpsz.get_imageSize(srcfile);
						if (gpszret != null) {
							w = gpszret[0];
							h = gpszret[1];
						}
					}
					if (w < 0) { w = 100; }
					if (h < 0) { h = 100; }
					Color cd1, cd2;
					cd1 = this.Color_fromString(colordef1, Color.WhiteSmoke);
					cd2 = this.Color_fromString(colordef2, Color.WhiteSmoke);
					// The angle is given to LinearGradientBrush in degrees, measured clockwise
					// from the x axis.
					return new LinearGradientBrush(new Rectangle(0, 0, w, h), cd1, cd2, angle);
				}
				Color def;
				def = Color_fromString(str, Color.WhiteSmoke);
				return new SolidBrush(def);
			} catch {
			}
			return Brushes.WhiteSmoke;
		}
		/// <summary>
		/// Draws the text option w onto the src image, or onto a canvas when src is absent or
		/// missing, and saves it to a file built from dest as in comm_imgDraw. A pen is passed only
		/// when w.PenColor is given, and a font file from w.Font only when it exists.
		/// </summary>
		private int comm_imgWrite(KjMacro mother, KjString comm) {
			string fF = "[comm_imgWrite][Id=" + mother.ExecId + "]";
			mother.uLog(fF + KjString.str_Enter);
			if (this.read_IdTable(mother.ExecId) == null) {
				mother.uLogError(fF + " Canceled. ExecId=" + mother.ExecId);
				return 3;
			}
			string tmpks;
			TripleStr ts = null;
			if (comm != null && comm.useLatter(':')) {
				ts = comm.get_elementValue_bsEsc();
			}
			if (ts == null) {
				mother.uLogError(fF + " ? " + comm.String);
				return 2;
			}
			object ovarKey = null;
			KjMacro.varType t0varType = KjMacro.varType.Unknown;
			if ((tmpks = ts.get2ndString_igC("O:rslt")) != null) {
				ovarKey = mother.get_varHashkey(tmpks, out t0varType);
			}
			tmpks = ts.get2ndString_igC("w");
			string w = null;
			if (!mother.getStringValue(tmpks, ref w)) {
				w = "";
			}
			tmpks = ts.get2ndString_igC("src");
			string src = null;
			if (!mother.getStringValue(tmpks, ref src)) {
				src = null;
			}
			if (!KjFile.Exists(src)) {
				src = null;
			}
			tmpks = ts.get2ndString_igC("dest");
			string dest = null;
			if (!mother.getStringValue(tmpks, ref dest)) {
				dest = "";
			}
			if (KjString.isNOZLS(dest)) {
				tmpks = KjString.NG_PREFIX + " ? dest NOZLS, " + comm.String;
				mother.uLogError(fF + tmpks);
				mother.setValue_fromString(tmpks, ovarKey, t0varType);
				return 0;
			}
			string[] fn = KjFile.get_fInfStrings(dest);
			if (!KjDir.Exists(fn[0])) {
				fn[0] = KjDir.DesktopDirectory;
			}
			if (KjString.isNOZLS(fn[1])) {
				fn[1] = "Ex：Img.Write";
			}
			if (KjString.isNOZLS(fn[2])) {
				fn[2] = "bmp";
			}

			StringFormat sf;
			sf = new StringFormat();
			// Horizontal flags are tested in the order center, right, left, so the first one set
			// wins; with none set, the StringFormat keeps its default. The vertical flags vcenter,
			// top and bottom work the same way.
			if (mother.isFlagged(ts, "center")) {
				sf.Alignment = StringAlignment.Center;
			} else if (mother.isFlagged(ts, "right")) {
				sf.Alignment = StringAlignment.Far;
			} else if (mother.isFlagged(ts, "left")) {
				sf.Alignment = StringAlignment.Near;
			}
			if (mother.isFlagged(ts, "vcenter")) {
				sf.LineAlignment = StringAlignment.Center;
			} else if (mother.isFlagged(ts, "top")) {
				sf.LineAlignment = StringAlignment.Near;
			} else if (mother.isFlagged(ts, "bottom")) {
				sf.LineAlignment = StringAlignment.Far;
			}
			long src_w = -1, src_h = -1;
			tmpks = ts.get2ndString_igC("src.width");
			if (!mother.getLongValue(tmpks, ref src_w)) {
				src_w = -1;
			}
			tmpks = ts.get2ndString_igC("src.height");
			if (!mother.getLongValue(tmpks, ref src_h)) {
				src_h = -1;
			}
			Brush srcbackBrush;
			srcbackBrush = null;
			string col;
			col = mother.getStrValue(ts, "src.BackColor");
			if (!KjString.isNOZLS(col)) {
				srcbackBrush = this.Brush_fromString(col, (int)src_w, (int)src_h, src);
			}
			// With no source image and no background colour the canvas gets the shared WhiteSmoke
			// brush, which is excluded from disposal below.
			if (src == null && srcbackBrush == null) {
				srcbackBrush = Brushes.WhiteSmoke;
			}
			long wxpos = 0;
			tmpks = ts.get2ndString_igC("w.xPos");
			if (!mother.getLongValue(tmpks, ref wxpos)) {
				wxpos = 0;
			}
			// A negative w.xPos is resolved once: with the center flag it becomes 0, otherwise
			// half the source image width, or half of src.width when there is no src. Example: a
			// 640-wide src gives 320. If the image size cannot be read the value stays negative,
			// and with src.width unset -1 >> 1 is still -1.
			while (wxpos < 0) {
				if (mother.isFlagged(ts, "center")) {
					wxpos = 0;
					break;
				}
				if (src != null) {
					KjGraphics ldr;
					ldr = new KjGraphics();
					int[] szer;
					szer = ldr.get_imageSize(src);
					if (szer == null) {
						break;
					}
					wxpos = szer[0] / 2;
					if (wxpos < 1) { wxpos = 0; }
					break;
				}
				wxpos = src_w >> 1;
				break;
			}
			long wypos = 0;
			tmpks = ts.get2ndString_igC("w.yPos");
			if (!mother.getLongValue(tmpks, ref wypos)) {
				wypos = 0;
			}
			// Here the vcenter flag must be set for the half-height rule; without it a negative
			// w.yPos becomes 0.
			while (wypos < 0) {
				if (!mother.isFlagged(ts, "vcenter")) {
					wypos = 0;
					break;
				}
				if (src != null) {
					KjGraphics ldr;
					ldr = new KjGraphics();
					int[] szer;
					szer = ldr.get_imageSize(src);
					if (szer == null) {
						break;
					}
					wypos = szer[1] / 2;
					if (wypos < 1) { wypos = 0; }
					break;
				}
				wypos = src_h >> 1;
				break;
			}
			long wwidt = -1, whigt = -1;
			tmpks = ts.get2ndString_igC("w.width");
			if (!mother.getLongValue(tmpks, ref wwidt)) {
				wwidt = -1;
			}
			tmpks = ts.get2ndString_igC("w.height");
			if (!mother.getLongValue(tmpks, ref whigt)) {
				whigt = -1;
			}
			Rectangle wrect;
			wrect = Rectangle.Empty;
			// A layout rectangle is set only when w.width and w.height are both positive;
			// otherwise it stays Rectangle.Empty and only the xPos, yPos point is given.
			if (wwidt > 0 && whigt > 0) {
				wrect = new Rectangle((int)wxpos, (int)wypos, (int)wwidt, (int)whigt);
			}
			Brush fontBrush = null;
			tmpks = mother.getStrValue(ts, "w.Color");
			if (!KjString.isNOZLS(tmpks)) {
				// A gradient text brush spans the canvas size. If that is unset it spans the
				// layout rectangle, when one is set.
				int dw = (int)src_w;
				if (dw < 0 && wrect.Width > 0) { dw = wrect.Width; }
				int dh = (int)src_h;
				if (dh < 0 && wrect.Height > 0) { dh = wrect.Height; }
				fontBrush = this.Brush_fromString(tmpks, dw, dh, src);
			}
			// DarkGray is the default text brush; it is shared and so excluded from disposal.
			if (fontBrush == null) {
				fontBrush = Brushes.DarkGray;
			}
			long quality = 80;
			tmpks = ts.get2ndString_igC("quality");
			if (!mother.getLongValue(tmpks, ref quality)) {
				quality = 80;
			}
			Pen pn;
			pn = null;
			long penwid = 1;
			tmpks = ts.get2ndString_igC("w.PenWidth");
			if (!mother.getLongValue(tmpks, ref penwid)) {
				penwid = 1;
			}
			// The pen width is at least 1, and an unresolved w.PenColor gives a black pen.
			if (penwid < 1) { penwid = 1; }
			tmpks = mother.getStrValue(ts, "w.PenColor");
			if (!KjString.isNOZLS(tmpks)) {
				Color cpen;
				cpen = this.Color_fromString(tmpks, Color.Black);
				pn = new Pen(cpen, (float)penwid);
			}
			tmpks = ts.get2ndString_igC("w.Font");
			string wfont_file = null;
			if (!mother.getStringValue(tmpks, ref wfont_file)) {
				wfont_file = null;
			}
			// A missing or unreadable font file gives SystemFonts.DefaultFont, since
			// returnDefIfError is true.
			Font wfont = this.getFontObject(wfont_file, true);
			mother.uLog(fF + " src=" + src + " dest=" + dest + " x=" + wxpos + " y=" + wypos + " w=" + src_w + " h=" + src_h);
			KjGraphics gr;
			gr = new KjGraphics();
			gr.log = this._log;
			int ignX, ignY, ignW;
			ignX = 0; ignY = 0; ignW = 0;
			string newf;
			newf = gr.writeFuchidori(src, w, wfont, wrect, (int)wxpos, (int)wypos, sf, ignX, ignY, ignW, fontBrush, pn, (int)src_w, (int)src_h, srcbackBrush, fn[0], fn[1], fn[2], quality);
			// Objects created here are released after the save: the StringFormat, the pen, and
			// each brush or font unless it is shared; IsSystemFont is true for
			// SystemFonts.DefaultFont, so that font is kept.
			sf.Dispose();
			if (pn != null) { pn.Dispose(); }
			if (fontBrush != Brushes.DarkGray && fontBrush != Brushes.WhiteSmoke) { fontBrush.Dispose(); }
			if (srcbackBrush != null && srcbackBrush != Brushes.WhiteSmoke) { srcbackBrush.Dispose(); }
			if (!wfont.IsSystemFont) { wfont.Dispose(); }
			mother.setValue_fromString(newf, ovarKey, t0varType);
			mother.uLog(fF + KjString.str_End + ", newf=" + newf);
			return 0;
		}
		/// <summary>
		/// Loads a Font serialized with BinaryFormatter from fname, with types limited by
		/// DrawingTypeBinder. A missing file, a null result or any exception gives
		/// SystemFonts.DefaultFont when returnDefIfError is true and null otherwise; exceptions are
		/// also logged through eLog.
		/// </summary>
		private Font getFontObject(string fname, bool returnDefIfError) {
			try {
				if (!KjFile.Exists(ref fname)) {
					if (returnDefIfError) {
						return SystemFonts.DefaultFont;
					}
					return null;
				}
				BinaryFormatter bf;
				bf = null;
				FileStream fs;
				fs = null;
				bf = new BinaryFormatter();
				bf.Binder = new DrawingTypeBinder();
				fs = new FileStream(fname, FileMode.Open);
				Font fo;
				// The finally closes the stream even when deserialization or the cast throws; the
				// exception then reaches the outer catch.
				try {
					fo = (Font)bf.Deserialize(fs);
				} finally {
					try {
						fs.Close();
					} catch {
					}
				}
				if (fo == null) {
					if (returnDefIfError) {
						return SystemFonts.DefaultFont;
					}
					return null;
				}
				return fo;
			} catch (Exception ex) {
				this.eLog(ex.ToString());
			}
			if (returnDefIfError) {
				return SystemFonts.DefaultFont;
			}
			return null;
		}
		/// <summary>
		/// Loads a serialized Color the same way as getFontObject; a missing file or any exception,
		/// which is logged, returns def.
		/// </summary>
		private Color getColorObject(string fname, Color def) {
			try {
				if (!KjFile.Exists(ref fname)) {
					return def;
				}
				BinaryFormatter bf;
				bf = null;
				FileStream fs;
				fs = null;
				bf = new BinaryFormatter();
				bf.Binder = new DrawingTypeBinder();
				fs = new FileStream(fname, FileMode.Open);
				Color co;
				try {
					co = (Color)bf.Deserialize(fs);
				} finally {
					try {
						fs.Close();
					} catch {
					}
				}
				return co;
			} catch (Exception ex) {
				this.eLog(ex.ToString());
			}
			return def;
		}
		/// <summary>
		/// Makes a GIF from src with one colour made transparent and saves it to dest, or copies
		/// src to dest unchanged when no colour is given. The colour comes from a pixel position
		/// that get_transparentPixelPos finds in trColor.image, or else from the trColor text.
		/// </summary>
		private int comm_imgGetTransparentGif(KjMacro mother, KjString comm) {
			string fF;
			fF = "[comm_imgGetTransparentGif][Id=" + mother.ExecId + "]";
			mother.uLog(fF + KjString.str_Enter);
			if (this.read_IdTable(mother.ExecId) == null) {
				mother.uLogError(fF + " Canceled. ExecId=" + mother.ExecId);
				return 3;
			}

			TripleStr ts;
			ts = null;
			if (comm != null && comm.useLatter(':')) {
				ts = comm.get_elementValue_bsEsc();
			}
			if (ts == null) {
				mother.uLogError(fF + " ? " + comm.String);
				return 2;
			}
			object ovarKey;
			KjMacro.varType t0varType;
			ovarKey = null;
			t0varType = KjMacro.varType.Unknown;
			string tmps;
			if ((tmps = ts.get2ndString_igC("O:rslt")) != null) {
				ovarKey = mother.get_varHashkey(tmps, out t0varType);
			}
			tmps = ts.get2ndString_igC("dest");
			string dest = null;
			if (!mother.getStringValue(tmps, ref dest)) {
				dest = "";
			}
			if (KjString.isNOZLS(dest)) {
				tmps = KjString.NG_PREFIX + " ? dest NOZLS, " + comm.String;
				mother.uLogError(fF + tmps);
				mother.setValue_fromString(tmps, ovarKey, t0varType);
				return 0;
			}
			dest = KjLog.convert_Keywords(dest);
			tmps = ts.get2ndString_igC("src");
			string src = null;
			mother.getStringValue(tmps, ref src);
			if (!KjFile.Exists(ref src)) {
				tmps = "NG: " + fF + " ? src";
				mother.setValue_fromString(tmps, ovarKey, t0varType);
				mother.uLogError(tmps);
				return 0;
			}
			int x_tpos, y_tpos;
			x_tpos = -1;
			y_tpos = -1;
			// flg_copyOnly holds bits: 0x1 means trColor.image has a supported extension, 0x2 that
			// no pixel position was found in it, 0x4 that the trColor text is empty as well.
			// Example: no trColor.image and an empty trColor give 0x4, so the file is copied.
			int flg_copyOnly;
			Color tpcolx;
			tpcolx = Color.Black;
			flg_copyOnly = 0;
			tmps = mother.getStrValue(ts, "trColor.image");
			if (KjImageView.isSupportedExtension(tmps)) {
				flg_copyOnly |= 0x1;
				KjGraphics gx;
				gx = new KjGraphics();
				gx.log = this._log;
				tmps = gx.get_transparentPixelPos(tmps, out x_tpos, out y_tpos);
				if (x_tpos < 0 || y_tpos < 0) {
					flg_copyOnly |= 0x2;
				}
			}
			// The trColor text is read only when no image was given or its pixel lookup failed;
			// unresolved colour text becomes black.
			if ((flg_copyOnly & 0x1) == 0 || (flg_copyOnly & 0x2) != 0) {
				tmps = mother.getStrValue(ts, "trColor");
				if (KjString.isNOZLS(tmps)) {
					flg_copyOnly |= 0x4;
				} else {
					tpcolx = this.Color_fromString(tmps, Color.Black);
				}
			}
			mother.uLog(fF + " src=" + src + " x_tpos=" + x_tpos + " y_tpos=" + y_tpos + " flg_copyOnly=" + flg_copyOnly + " trcx=" + tpcolx.ToString());
			// Copy mode applies when neither an image pixel nor colour text gave a transparent
			// colour.
			if ((flg_copyOnly & 0x4) != 0) {
				KjFile.copyFileAtoB(src, dest, true);
				mother.setValue_fromString(KjString.OK_PREFIX + "COPY:", ovarKey, t0varType);
				mother.uLog(fF + KjString.str_End + ", CopyMode, dest=" + dest);
				return 0;
			}
			KjGraphics gr;
			gr = new KjGraphics();
			gr.log = this._log;
			// createTransparentGif receives both the colour and the position: when the position
			// came from the image, tpcolx is still its black default, and when the colour came
			// from text the positions may be -1.
			tmps = gr.createTransparentGif(src, tpcolx, x_tpos, y_tpos, dest);
			if (tmps.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) {
				mother.setValue_fromString(tmps, ovarKey, t0varType);
				mother.uLogError(tmps);
				return 0;
			}
			// A successful result is stored as returned, with no OK prefix added.
			mother.setValue_fromString(tmps, ovarKey, t0varType);
			mother.uLog(fF + KjString.str_End + ", dest=" + dest);
			return 0;
		}
	}
}
