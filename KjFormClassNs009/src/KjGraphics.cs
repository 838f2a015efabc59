/*
 * Wraps System.Drawing and WinForms image work: it loads pictures into Button, GroupBox and
 * PictureBox controls (shrunk to fit and faded through an alpha ColorMatrix), splits multi-page
 * TIFFs into per-page TIFF or BMP files and joins Bitmaps into one multi-page TIFF, crops,
 * recolours and inverts images, stamps images or outlined text onto other images, shrinks a file
 * until it is under a byte limit, and turns a palette colour transparent in GIFs. Every log line
 * goes through wLog/eLog, which do nothing until set_log or the public log field supplies a
 * DbgLog. Most methods report failure as false, null or a string starting with KjString.NG_PREFIX
 * instead of throwing. drawPicBox_byDLG and drawLinkLabel_byDLG queue their work on the form's UI
 * thread with BeginInvoke.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using TorveNix;

namespace KjFormClassNs
{
    /// <summary>
    /// PictureBoxなどへの画像描画、Tiffの分割・結合、画像の加工と保存を行う。
    /// </summary>
    public partial class KjGraphics
    {
        /// <summary>
        /// log out, Handler
        /// </summary>
        /// <summary>The logger (also set by set_log).</summary>
        public DbgLog log;
        /// <summary>
        /// Private alias over the public log field, so assigning either one changes the logger that
        /// wLog and eLog use.
        /// </summary>
        private DbgLog _log{ get{ return log; } set{ log=value; } }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public KjGraphics()
        {
            // Starts with no logger, so every wLog/eLog call is a no-op until set_log runs or log
            // is assigned.
            _log = null;
        }

        /// <summary>
        /// DbgLog
        /// </summary>
        /// <param name="log">ログハンドラ </param>
        public void set_log(DbgLog log)
        {
            // Passing null here turns logging off again, because wLog and eLog return early on a
            // null logger.
            _log = log;
        }

        /// <summary>
        /// log out
        /// </summary>
        /// <param name="str"> </param>
        private void wLog(string str)
        {
            if (_log == null) return;
            // Normal messages are tagged "[KjGraph]" so lines from this class can be told apart in
            // a shared DbgLog.
            _log.wLog("[KjGraph]" + str);
        }

        /// <summary>
        /// logger error()
        /// </summary>
        /// <param name="str"></param>
        /// <param name="ex"></param>
        private void eLog(string str, Exception? ex)
        {
            if (_log == null) return;
            // Error lines carry "[!]" before the class tag; ex is null for errors found by checks
            // rather than by a catch, and then only the message line is written.
            _log.wLog("[!][KjGraph]" + str);
            if (ex != null)
            {
                _log.wLog(" Exception Inf:" + ex.ToString());
            }
        }
        //==================@@@@@=====================
        /// <summary>
        /// ボタンに背景画像を描画
        /// 　obj_type
        /// 　 0:Button
        /// 　 1:GroupBox
        /// </summary>
        /// <param name="fname"></param>
        /// <param name="obj_type">描画位置 0:Button, 1:GroupBox</param>
        /// <param name="obj">描画位置を注入</param>
        /// <param name="setVisiYes"></param>
        /// <param name="aValue">透過度 0.0f-1.0f(濃)</param>
        /// <returns></returns>
        public bool drawBackImage(string fname, int obj_type, object obj, bool setVisiYes, float aValue)
        {
            Bitmap? bmap = null;
            // Keywords in the path are expanded through KjLog.convert_Keywords before the
            // existence check, so the checked file and the loaded file are the expanded path.
            fname = KjLog.convert_Keywords(fname);
            if (!KjFile.Exists(fname, false))
            {
                return false;
            }
            // A file that exists but cannot be decoded makes the Bitmap constructor throw, which
            // is reported as false without any log entry.
            try
            {
                bmap = new Bitmap(fname);
            }
            catch
            {
                return false;
            }
            bool loaded = false; 
            if(bmap != null)
            {
                // The overload below draws bmap into a new Bitmap that it gives to the control, so
                // the file bitmap can be disposed right afterwards; that also frees the lock GDI+
                // keeps on a file that a Bitmap was loaded from.
                loaded = drawBackImage(bmap, obj_type, obj, setVisiYes, aValue); 
                try { bmap.Dispose(); } catch { }
            }
            return loaded;
        }
        /// <summary>
		/// 画像透過度
		/// </summary>
		/// <param name="aValue">透過度 0.0f-1.0f(濃)</param>
		private ImageAttributes get_imAttr(float aValue)
        {
            // This is the identity matrix except for the alpha scale: Matrix33 multiplies every
            // pixel's alpha by aValue, so 0.5f draws at half opacity and 1.0f leaves pixels
            // unchanged. The caller owns the returned ImageAttributes, and the callers here
            // dispose it with using.
            ColorMatrix cMatrix = new ColorMatrix();
            cMatrix.Matrix00 = 1.0f;
            cMatrix.Matrix11 = 1.0f;
            cMatrix.Matrix22 = 1.0f;
            cMatrix.Matrix33 = aValue;
            cMatrix.Matrix44 = 1.0f;

            ImageAttributes imgAttr = new ImageAttributes();
            imgAttr.SetColorMatrix(cMatrix);
            return imgAttr;
        }

        /// <summary>
        /// ボタンに背景画像を描画
        /// 　obj_type
        /// 　 0:Button
        /// 　 1:GroupBox
        /// </summary>
        /// <param name="bmap"></param>
        /// <param name="obj_type"></param>
        /// <param name="obj"></param>
        /// <param name="setVisiYes"></param>
        /// <param name="aValue">透過度 0.0f-1.0f(濃)</param>
        /// <returns></returns>
        public bool drawBackImage(Bitmap bmap, int obj_type, object obj, bool setVisiYes, float aValue)
        {
            string pre_str = "[drawBackImage]";
            Bitmap? bmap_back = null;
            Graphics? gph = null;
            try
            {
                // obj_type picks the control type that obj is cast to. A mismatched or null obj
                // leaves the variable null, the first ClientSize access throws, and the catch
                // returns false. Any other obj_type leaves box_w and box_h at 0, so the image
                // never fits; the scaling branch then asks for a 0x0 Bitmap, whose constructor
                // throws, and the result is also false.
                Button? button = null;
                GroupBox? groupBox = null;
                int box_w=0, box_h=0;
                if (obj_type == 0)
                {
                    //ボタンタイプ
                    button = obj as Button;
                    box_w = button.ClientSize.Width;
                    box_h = button.ClientSize.Height;
                }
                else if (obj_type == 1)
                {
                    //GroupBox
                    groupBox = obj as GroupBox;
                    box_w = groupBox.ClientSize.Width;
                    box_h = groupBox.ClientSize.Height;
                }
                // The image is copied at its own size only when it fits the client area in both
                // directions; smaller images are never enlarged.
                if (bmap.Width <= box_w && bmap.Height <= box_h)
                {
                    bmap_back = new Bitmap(bmap.Width, bmap.Height);
                    gph = Graphics.FromImage(bmap_back);
                    using ImageAttributes imgAttr = get_imAttr(aValue);
                    // Below full opacity the new bitmap is first filled with white, so the faded
                    // pixels blend toward white. At exactly 1.0f the clear is skipped and the new
                    // bitmap keeps its transparent starting pixels wherever the image itself is
                    // transparent.
                    if(aValue != 1.0f)
                    {
                        gph.Clear(Color.White);
                    }
                    gph.DrawImage(bmap, new Rectangle(0, 0, bmap.Width, bmap.Height), 0, 0, bmap.Width, bmap.Height, GraphicsUnit.Pixel, imgAttr);
                    gph.Dispose();
                    if (obj_type == 0)
                    {
                        // Ownership of bmap_back passes to the control as its BackgroundImage.
                        button.BackgroundImage = bmap_back;
                    }
                    else if (obj_type == 1)
                    {
                        groupBox.BackgroundImage = bmap_back;
                    }
                }
                else
                {
                    //button のインプット領域のサイズより画像が大きいので縮小する。
                    wLog("[drawButtonBackImage] box_w=" + box_w.ToString() + " box_h=" + box_h.ToString());
                    // The smaller of the two ratios is used, so both sides fit while the aspect
                    // ratio is kept. Example: a 100x50 box and a 400x100 image give rw=0.25 and
                    // rh=0.5, so zPara=0.25 and the copy is 100x25.
                    float zPara = 1.0f;
                    float rw = (float)box_w / (float)bmap.Width;
                    float rh = (float)box_h / (float)bmap.Height;
                    if (rw > rh)
                    {
                        zPara = rh;
                    }
                    else
                    {
                        zPara = rw;
                    }
                    // The int casts truncate. A very thin image can therefore scale to 0 pixels on
                    // one side, and the Bitmap constructor then throws, which ends in false
                    // through the catch.
                    int w0 = (int)(bmap.Width * zPara);
                    int h0 = (int)(bmap.Height * zPara);
                    wLog("[drawButtonBackImage] zPara=" + zPara.ToString() + " w0=" + w0.ToString() + " h0=" + h0.ToString());
                    bmap_back = new Bitmap(w0, h0);
                    gph = Graphics.FromImage(bmap_back);
                    using ImageAttributes imgAttr = get_imAttr(aValue);
                    if (aValue != 1.0f)
                    {
                        gph.Clear(Color.White);
                    }
                    gph.DrawImage(bmap, new Rectangle(0, 0, w0, h0), 0, 0, bmap.Width, bmap.Height, GraphicsUnit.Pixel, imgAttr);
                    gph.Dispose();
                    if (obj_type == 0)
                    {
                        button.BackgroundImage = bmap_back;
                    }
                    else if (obj_type == 1)
                    {
                        groupBox.BackgroundImage = bmap_back;
                    }
                }
                // setVisiYes can only show the control; false leaves Visible as it was.
                if (setVisiYes)
                {
                    if (obj_type == 0)
                    {
                        button.Visible = true;
                    }
                    else if (obj_type == 1)
                    {
                        groupBox.Visible = true;
                    }
                }
            }
            catch (Exception ex)
            {
                eLog(pre_str, ex);
                return false;
            }
            // The end marker is logged only after the draw branch and the visibility step have
            // both finished.
            wLog(pre_str + KjString.str_End);
            return true;
        }

        //===============================================
        /// <summary>
        /// GetFrameCount()	(Bitmap)bmap.Image は非対応
        /// Image）img.GetFrameCount(fd) には対応
        /// </summary>
        /// <param name="bmap"></param>
        /// <param name="dispIndex"></param>
        /// <returns></returns>
        public int pageCount(Bitmap bmap, int dispIndex)
        {
            int pages = -1;
            try
            {
                // Frames are counted along the first frame dimension the image reports, for
                // example pages for TIFF. When dispIndex lies in 0..pages-1 that frame becomes
                // active, so later drawing or saving of bmap uses it; an index outside that range
                // is ignored and only the count is returned.
                FrameDimension fd = new FrameDimension(bmap.FrameDimensionsList[0]);
                pages = bmap.GetFrameCount(fd);
                if (dispIndex >= 0 && pages > dispIndex)
                {
                    bmap.SelectActiveFrame(fd, dispIndex);
                }
            }
            catch
            {
                // Any failure, such as an image with no frame dimensions, gives -1, which is never
                // a frame count.
                return -1;
            }
            return pages;
        }
        //===============================================
        /// <summary>
        /// GetFrameCount()	(Bitmap)bmap.Image は非対応
        /// Image）img.GetFrameCount(fd) には対応
        /// </summary>
        /// <param name="img"></param>
        /// <param name="dispIndex"></param>
        /// <returns></returns>
        public int pageCount(Image img, int dispIndex)
        {
            int pages = -1;
            try
            {
                FrameDimension fd = new FrameDimension(img.FrameDimensionsList[0]);
                pages = img.GetFrameCount(fd);
                // Works like the Bitmap overload but also logs the chosen frame. An error line is
                // logged for any dispIndex that is negative or not below the page count, including
                // -1 passed only to get the count.
                if (dispIndex >= 0 && pages > dispIndex)
                {
                    img.SelectActiveFrame(fd, dispIndex);
                    wLog("[pageCount][pages=" + pages + "] set dispIndex=" + dispIndex);
                }
                else
                {
                    eLog("[pageCount][pages=" + pages + "] BAD dispIndex value=" + dispIndex, null);
                }
            }
            catch
            {
                return -1;
            }
            return pages;
        }

        //----------------------------------
        /// <summary>
        /// picture boxに画像を描く。
        /// 枠に収まらない場合はリサイズ
        /// </summary>
        /// <param name="fname"></param>
        /// <param name="pBox"></param>
        /// <param name="setVisiYes"></param>
        /// <param name="imgAttr"></param>
        /// <returns></returns>
        public string? drawPicBox_justFit(string fname, PictureBox pBox, bool setVisiYes, ImageAttributes imgAttr)
        {
            // Passes true as the last argument of KjFormCls.drawPicBox; dlg_dispPicBox fills that
            // same argument from drawMode.justFit. The returned string comes straight from that
            // call.
            return KjFormCls.drawPicBox(fname, pBox, setVisiYes, imgAttr,true);
        }
        //-------------------------------
        /// <summary>
        /// picture boxに画像を描く。
        /// 枠に収まらない場合はリサイズ
        /// </summary>
        /// <param name="bmap"></param>
        /// <param name="pBox"></param>
        /// <param name="setVisiYes"></param>
        /// <param name="imgAttr"></param>
        /// <returns></returns>
        public string? drawPicBox_justFit(Bitmap bmap, PictureBox pBox, bool setVisiYes, ImageAttributes imgAttr)
        {
            // Bitmap overload of the same call; the Bitmap is passed on as given.
            return KjFormCls.drawPicBox(bmap, pBox, setVisiYes, imgAttr,true);
        }
        //-------------------------------
        /// <summary>
        /// 文字列 str のビットマップを描き、指定した picbox　に表示する
        /// </summary>
        /// <param name="pBox"></param>
        /// <param name="str"></param>
        /// <param name="font"></param>
        /// <param name="setVisiYes"></param>
        /// <param name="hB_style"></param>	//▼System.Drawing.Drawing2D.HatchStyle
        /// <param name="c_back1"></param>		//背景色1
        /// <param name="c_back2"></param>		//背景色2
        /// <param name="c_text"></param>		//文字色
        /// <returns></returns>
        public bool drawPicBox_Text(PictureBox pBox, string str, Font font, bool setVisiYes, HatchStyle hB_style, Color c_back1, Color c_back2, Color c_text)
        {
            Bitmap? bmap = null;
            Graphics? gph = null;
            StringFormat? sf = null;
            SolidBrush? sBrush = null;
            HatchBrush? hBrush = null;
            try
            {
                // A new bitmap is made at the size of the box's client area and filled with the
                // hatch pattern (c_back1 as the hatch colour, c_back2 as the background). Then str
                // is drawn in c_text across the whole client rectangle.
                hBrush = new HatchBrush(hB_style, c_back1, c_back2);
                bmap = new Bitmap(pBox.ClientSize.Width, pBox.ClientSize.Height);
                gph = Graphics.FromImage(bmap);
                gph.FillRectangle(hBrush, 0, 0, bmap.Width, bmap.Height);
                sBrush = new SolidBrush(c_text);
                // NoClip lets glyphs that run past the layout rectangle still be drawn rather than
                // cut at its edge; anything outside the bitmap itself is still lost.
                sf = new StringFormat(StringFormatFlags.NoClip);
                gph.DrawString(str, font, sBrush, (RectangleF)pBox.ClientRectangle, sf);
                gph.Dispose();

                // The previous image is disposed before the new one is set, so no other control or
                // code may still be using that previous image.
                if (pBox.Image != null)
                {
                    pBox.Image.Dispose();
                }
                pBox.Image = bmap;
                if (setVisiYes)
                {
                    if (pBox.Visible == false)
                    {
                        pBox.Visible = true;
                    }
                }
            }
            catch (Exception e)
            {
                eLog("[drawPicBox_Text] Error. ", e);
                return false;
            }
            // Cleanup runs after the success path, and each Dispose is guarded on its own so that
            // one failure does not stop the others.
            try
            {
                if (sf != null)
                {
                    sf.Dispose();
                    sf = null;
                }
            }
            catch
            {
            }
            try
            {
                if (hBrush != null)
                {
                    hBrush.Dispose();
                    hBrush = null;
                }
            }
            catch
            {
            }
            try
            {
                if (sBrush != null)
                {
                    sBrush.Dispose();
                    sBrush = null;
                }
            }
            catch
            {
            }
            wLog("[drawPicBox_Text] Image is loaded in " + pBox.ToString());
            return true;
        }
        //-------------------------
        /// <summary>
        /// Clean_picBox
        /// </summary>
        /// <param name="pBox"></param>
        /// <param name="setUnvisiYes"></param>
        public void Clean_picBox(PictureBox pBox, bool setUnvisiYes)
        {
            // Delegates to KjFormCls.Clear_picBox and passes setUnvisiYes through unchanged.
            KjFormCls.Clear_picBox(pBox, setUnvisiYes);
        }

        //----------------------------------
        /// <summary>
        /// PicBoxの内容のコピー
        /// </summary>
        /// <param name="pBox_src"></param>
        /// <param name="pBox_dst"></param>
        /// <param name="dispError"></param>
        /// <returns></returns>
        public bool copy_picBox(PictureBox pBox_src, PictureBox pBox_dst, bool dispError)
        {
            Image? img = null;
            try
            {
                // The destination is cleared first without hiding it. The source image is then
                // scaled into a new Bitmap at the destination's outer Width and Height, not its
                // ClientSize, so the copy is stretched to that size whatever the source's aspect
                // ratio.
                Clean_picBox(pBox_dst, false);
                img = pBox_src.Image;
                Bitmap bmap = new Bitmap(img, pBox_dst.Width, pBox_dst.Height);
                pBox_dst.Image = bmap;
            }
            catch (Exception ee)
            {
                eLog("[copy_picBox] Error.",ee);
                if (dispError)
                {
                    // With dispError the full exception text is shown in a message box, which
                    // blocks until the user closes it.
                    System.Windows.Forms.MessageBox.Show(ee.ToString());
                }
                return false;
            }
            return true;
        }
        //-------------------
        /// <summary>
		/// EncoderValue  COMPRESSION_NONE, CCITT3, CCITT4, LZW, or NONE.
		/// </summary>
		/// <param name="enc"></param>
		/// <returns></returns>
		private EncoderValue get_emcoderValue(string enc)
        {
            // Maps a compression name, compared after ToLower, to an EncoderValue: "lzw", "ccitt3"
            // or "g3fax", and "ccitt4" or "g4fax". Values that KjString.isNOZLS accepts, and any
            // unrecognised name, fall back to CompressionNone. For example "G4FAX" gives
            // CompressionCCITT4 and "zip" gives CompressionNone.
            enc = enc.ToLower();
            if (KjString.isNOZLS(enc))
            {
                return EncoderValue.CompressionNone;
            }
            if (enc.Equals("lzw"))
            {
                return EncoderValue.CompressionLZW;
            }
            if (enc.Equals("ccitt3") || enc.Equals("g3fax"))
            {
                return EncoderValue.CompressionCCITT3;
            }
            if (enc.Equals("ccitt4") || enc.Equals("g4fax"))
            {
                return EncoderValue.CompressionCCITT4;
            }
            return EncoderValue.CompressionNone; 
        }
        //-------------------------------
        /// <summary>
        /// Tiffイメージファイルをページ毎に分割して保存する。encはファイルの圧縮形式:G3Fax, G4Fax, CCITT3, CCITT4, LZW
        /// </summary>
        /// <param name="srcTiff"></param>
        /// <param name="outDir"></param>
        /// <param name="enc"></param>
        /// <returns></returns>
        public StringUtil? splitTiffImage(String srcTiff, String outDir, String enc)
        {
            // Turns the text name into an EncoderValue, then runs the EncoderValue overload.
            EncoderValue encVal = get_emcoderValue(enc);
            return splitTiffImage(srcTiff, outDir, encVal);
        }

        //-------------------------------
        /// <summary>
        /// Tiffイメージファイルをページ毎に分割して保存する。encVal はファイルの圧縮形式:CompressionG3, CompressionG4 etc.
        /// </summary>
        /// <param name="srcTiff"></param>
        /// <param name="outDir"></param>
        /// <param name="encVal"></param>
        /// <returns></returns>
        public StringUtil? splitTiffImage(String srcTiff, String outDir, EncoderValue encVal)
        {
            Image? img = null;
            // fInf[1] becomes the stem of every output name. In this class element 0 of
            // get_fInfStrings is treated as the directory, element 1 as the name stem and element
            // 2 as the extension.
            string[] fInf = KjFile.get_fInfStrings(srcTiff);
            try
            {
                // Image.FromFile keeps the source file open until the image is disposed, which
                // happens after the split. A failed load is logged and gives null.
                img = System.Drawing.Image.FromFile(srcTiff);
                if (img == null)
                {
                    return null;
                }
            }
            catch (Exception eee)
            {
                eLog("[splitTiffImage] Error.",eee);
                return null;
            }
            // Page files are named from the source stem; for example, scan.tif split into outDir
            // gives outDir\scan_0.tiff, outDir\scan_1.tiff and so on.
            StringUtil? sX = splitTiffImage(img, outDir, fInf[1], encVal);
            img.Dispose();
            return sX;
        }
        //-------------------------------
        /// <summary>
        /// Tiffイメージファイルをページ毎に分割して保存する。encはファイルの圧縮形式:CompressionG3, CompressionG4 etc.
        /// </summary>
        /// <param name="image"></param>
        /// <param name="outDir"></param>
        /// <param name="outFnameM"></param>
        /// <param name="encVal"></param>
        /// <returns></returns>
        public StringUtil? splitTiffImage(Image image, string outDir, string outFnameM, EncoderValue encVal)
        {
            StringUtil sX = new StringUtil();
            try
            {
                //イメージオブジェクトに関連づけられているFrameDimensionオブジェクトを取得
                FrameDimension fd = FrameDimension.Page;
                int frameCount = image.GetFrameCount(fd);//ページ数を取得する
                // Each page is selected in turn and saved as a single-page TIFF, and the returned
                // StringUtil lists the paths in page order. If any page fails, the whole call
                // returns null, although earlier pages are already on disk.
                for (int page = 0; page < frameCount; page++)
                {
                    //アクティブフレームを選択（保存されているTIFFの何ページ目かを指定する）
                    image.SelectActiveFrame(fd, page);
                    //pageのTIFFフレームを encVal の圧縮方法で出力する
                    EncoderParameters eParams = new EncoderParameters(1);
                    eParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Compression, (long)encVal);
                    //Tiffエンコーダの取得
                    ImageCodecInfo encoder = GetEncoderInfo("image/tiff");
                    //保存 outFnameM + "_" + ページ番号
                    string outFile = outDir + @"\" + outFnameM + "_" + page + ".tiff";
                    image.Save(outFile, encoder, eParams);
                    sX.put(outFile);
                }
            }
            catch (Exception exx)
            {
                eLog("[splitTiffImage] Error.",exx);
                return null;
            }
            return sX;
        }
        //-------------------------------
        /// <summary>
        ///  MIMEタイプに対応するエンコーダを返す
        /// </summary>
        /// <param name="mimeType"></param>
        /// <returns></returns>
        private ImageCodecInfo? GetEncoderInfo(String mimeType)
        {
            int j;
            ImageCodecInfo[] encoders;
            // Searches the installed GDI+ encoders one by one for an exact, case-sensitive
            // MimeType match and returns null when none matches; for example "image/TIFF" written
            // in capitals finds nothing.
            encoders = ImageCodecInfo.GetImageEncoders();
            for (j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }
            return null;
        }
        //-------------------------------
        /// <summary>
        /// Tiffイメージファイルをページ毎に分割して保存する
        /// </summary>
        /// <param name="image"></param>
        /// <param name="outDir"></param>
        /// <param name="outFnameM"></param>
        /// <returns></returns>
        public StringUtil? splitTiffImage_toBitmap(Image image, string outDir, string outFnameM)
        {
            StringUtil sX = new StringUtil();
            try
            {
                //イメージオブジェクトに関連づけられているFrameDimensionオブジェクトを取得
                FrameDimension fd = FrameDimension.Page;
                int frameCount = image.GetFrameCount(fd);//ページ数を取得する
                // Uses the same page loop as the TIFF splitter, but each page is sent to the BMP
                // encoder with a CompressionNone parameter and given a .bmp name.
                for (int page = 0; page < frameCount; page++)
                {
                    //アクティブフレームを選択（保存されているTIFFの何ページ目かを指定する）
                    image.SelectActiveFrame(fd, page);
                    EncoderParameters eParams = new EncoderParameters(1);
                    eParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Compression, (long)EncoderValue.CompressionNone);
                    //encoder: .Nameで調べた。「BMP」、「GIF」、「EXIF」、「JPG」 、「PNG」、「TIFF」、「ICON」。
                    //また、category:「image/bmp」、「image/gif」、「image/x-emf」、「image/jpeg」、「image/x-png」、「image/TIFF」、「image/x-icon」
                    ImageCodecInfo encoder = GetEncoderInfo("image/bmp");
                    //保存 outFnameM + "_" + ページ番号
                    string outFile = outDir + @"\" + outFnameM + "_" + page + ".bmp";
                    image.Save(outFile, encoder, eParams);
                    sX.put(outFile);
                }
            }
            catch (Exception e)
            {
                eLog("[splitTiffImage_toBitmap] Error.", e);
                return null;
            }
            return sX;
        }

        //-------------------------------
        /// 指定したtiffファイル（マルチページイメージ)をビットマップファイルに変換する
        public StringUtil? splitTiffImage_toBitmap(String srcTiff, string outDir)
        {
            Image? img = null;
            // As in the TIFF splitter, the stem of srcTiff names the output files; for example
            // scan.tif gives scan_0.bmp, scan_1.bmp and so on.
            string[] fInf = KjFile.get_fInfStrings(srcTiff);
            try
            {
                img = System.Drawing.Image.FromFile(srcTiff);
                if (img == null)
                {
                    return null;
                }
            }
            catch (Exception eee)
            {
                eLog("[splitTiffImage] Error.", eee);
                return null;
            }
            // Exceptions from the split are swallowed and leave ss null, so img.Dispose is reached
            // on every path after a successful load.
            StringUtil? ss = null;
            try
            {
                ss = splitTiffImage_toBitmap(img, outDir, fInf[1]);
            }
            catch
            {
            }
            img.Dispose();
            return ss;
        }
        //-------------------------------
        /// <summary>
        /// StringUtilから図ファイル名を抽出し、Bitmapを生成する。
        /// </summary>
        /// <param name="files"> 図のフルパス</param>
        /// <param name="enLargePxl">0以上で指定</param>
        /// <param name="enLarge">0以上で指定</param>
        /// <returns></returns>
        public Bitmap[]? getBitmaps(StringUtil files, float enLargePxl, float enLarge, int pixInf)
        {
            int[]? ids = null;
            string[]? paths = null;
            int k = 0;
            // collectIndexAndMembers fills ids and paths and sets k to the count. A false result
            // or a count below 1 gives null, and paths[0..k-1] are the files that get loaded.
            if (files.collectIndexAndMembers(ref ids, ref paths, ref k) == false)
            {
                return null;
            }
            if (k < 1)
            {
                return null;
            }
            Bitmap[] bs = new Bitmap[k];
            for (int i = 0; i < k; i++)
            {
                Image img = System.Drawing.Image.FromFile(paths[i]);
                float w, h;
                // enLargePxl scales the canvas: a 200x100 image with enLargePxl 2 gets a 400x200
                // bitmap. enLarge scales the drawing separately through ScaleTransform, so the
                // picture itself grows only if enLarge is set as well. DrawImage at a Point uses
                // the image's physical size, so a source whose DPI differs from the new bitmap's
                // is drawn larger or smaller than its pixel count.
                if (enLargePxl > 0)
                {
                    w = img.Width * enLargePxl;
                    h = img.Height * enLargePxl;
                }
                else
                {
                    w = img.Width;
                    h = img.Height;
                }
                // pixInf selects the pixel format: 32 gives 32bpp ARGB, 24 gives 24bpp RGB, and
                // any other value falls back to 16bpp RGB555, which keeps only 5 bits per channel.
                PixelFormat pixelFormat = PixelFormat.Format16bppRgb555;
                if (pixInf == 32)
                {
                    pixelFormat = PixelFormat.Format32bppArgb;
                }
                else if (pixInf == 24)
                {
                    pixelFormat = PixelFormat.Format24bppRgb;
                }
                // The int casts truncate fractional sizes; for example 101 x 1.5 = 151.5 becomes
                // 151.
                Bitmap b = new Bitmap((int)w, (int)h, pixelFormat);
                Graphics g = System.Drawing.Graphics.FromImage(b);
                g.ResetTransform();
                if (enLarge > 0)
                {
                    g.ScaleTransform(enLarge, enLarge);
                }
                g.DrawImage(img, new Point(0, 0));
                bs[i] = b;
                // Each source image is disposed after drawing, which frees its file. The returned
                // bitmaps are new and belong to the caller, who can pass them to disposeBitmaps. A
                // file that fails to load throws out of the method.
                img.Dispose(); img = null;
                g.Dispose(); g = null;
            }
            return bs;
        }

        //-------------------------------
        /// <summary>
        ///  check
        /// </summary>
        /// <param name="imgs"></param>
        /// <param name="path"></param>
        /// <param name="fnameM"></param>
        /// <param name="extension"></param>
        /// <returns></returns>
        public StringUtil? saveImages(Bitmap[] imgs, string path, string fnameM, string extension)
        {
            StringUtil sX = new StringUtil();
            if (imgs == null)
            {
                return null;
            }
            for (int k = 0; k < imgs.Length; k++)
            {
                // The extension falls back to "bmp" when KjString.isNOZLS accepts it. It also
                // picks the encoder: jpg, jpeg and jpe map to JPEG, tif and tiff to TIFF, gif to
                // GIF and png to PNG. Any other text saves BMP data under that extension.
                if (KjString.isNOZLS(extension))
                {
                    extension = "bmp";
                }
                var outLog = new KjLog(path, fnameM, 0, extension);
                ImageFormat imgFormat = ImageFormat.Bmp;
                string extLower = extension.ToLower();
                if (extLower.Equals("jpg") || extLower.Equals("jpeg") || extLower.Equals("jpe"))
                {
                    imgFormat = ImageFormat.Jpeg;
                }
                else if (extLower.Equals("tif") || extLower.Equals("tiff"))
                {
                    imgFormat = ImageFormat.Tiff;
                }
                else if (extLower.Equals("gif"))
                {
                    imgFormat = ImageFormat.Gif;
                }
                else if (extLower.Equals("png"))
                {
                    imgFormat = ImageFormat.Png;
                }
                // The output path is KjLog.FileName for the given path, stem and extension, and it
                // is added to the returned list in array order. Save errors are not caught and
                // reach the caller.
                imgs[k].Save(outLog.FileName, imgFormat);

                sX.put(outLog.FileName);
            }
            return sX;
        }
        //--------------------------------------
        /// <summary>
        /// 画像から部分的に切り出して新しいBitmapを返す。img, img_dest のPixelFormat は同じ。
        /// </summary>
        /// <param name="img"></param>
        /// <param name="xPos"></param>
        /// <param name="yPos"></param>
        /// <param name="widt"></param>
        /// <param name="heig"></param>
        /// <param name="img_new"></param>
        /// <returns></returns>
        public static string copyImagePartial(Bitmap img, int xPos, int yPos, int widt, int heig, out Bitmap? img_new)
        {
            img_new = null;
            try
            {
                // The requested width and height are shrunk so the rectangle ends at the image
                // edge; for a 100x80 image, x=70 with w=50 becomes w=30. Negative positions and
                // starts past the edge are left as they are, so Clone throws and the exception
                // text is returned after NG_PREFIX.
                if (img.Width < xPos + widt)
                {
                    widt = img.Width - xPos;
                }
                if (img.Height < yPos + heig)
                {
                    heig = img.Height - yPos;
                }
                Rectangle rect = new Rectangle(xPos, yPos, widt, heig);
                // Clone keeps the source pixel format, so the crop has the same format as the
                // original.
                img_new = img.Clone(rect, img.PixelFormat);

                return KjString.OK_PREFIX;
            }
            catch (Exception e)
            {
                return (KjString.NG_PREFIX + e.ToString());
            }
        }
        /// <summary>
        /// src から部分的に切り出 し、保存する。
        /// </summary>
        /// <param name="srcf"></param>
        /// <param name="dest">目的ファイル名である必要はない。ディレクトリ、ファイル名主、拡張子のセットの表記</param>
        /// <param name="xPos">-1:creft at left edge</param>
        /// <param name="yPos">-1:creft at top edge</param>
        /// <param name="newWidth">(xPos>0 && newWidt>0)、　0:画像の切り出し領域と同じ</param>
        /// <param name="newHeight">(yPos>0 && newHeight>0)、　0:画像の切り出し領域と同じ</param>
        /// <param name="new_xPos">新規オブジェクトのx開始位置</param>
        /// <param name="new_yPos">新規オブジェクトのy開始位置</param>
        /// <param name="bk"></param>切り出し位置のバックグラウンドブラシ
        /// <param name="quality">無関係</param>
        /// <param name="invert">Trueであれば階調反転</param>
        /// <param name="matrixFiles">マトリクスファイル群</param>
        /// <returns></returns>
        public string saveImagePartial(string srcf, string dest, int xPos, int yPos, int widt, int heig, int newWidth, int newHeight, int new_xPos, int new_yPos, Brush bk, int quality, bool invert, string[]? matrixFiles)
        {
            string pre_str = "[saveImagePartial]";
            try
            {
                if (_log != null)
                {
                    wLog(pre_str + KjString.str_Enter + ", srcf=" + srcf);
                }
                // A missing or unreadable file makes the constructor throw, and the outer catch
                // turns that into an NG_PREFIX string with the exception text.
                Bitmap? bmap = new Bitmap(srcf);
                if (bmap == null)
                {
                    return KjString.NG_PREFIX + " Bad File, " + srcf;
                }
                // A negative position means the left or top edge, and a width or height below 1
                // means everything to the right or below. For a 640x480 image, xPos -1 with widt 0
                // selects x 0 and width 640.
                if (xPos < 0)
                {
                    xPos = 0;
                }
                if (yPos < 0)
                {
                    yPos = 0;
                }
                if (widt < 1)
                {
                    widt = bmap.Width - xPos;
                }
                if (heig < 1)
                {
                    heig = bmap.Height - yPos;
                }
                Bitmap? bmap_n;
                string ret = copyImagePartial(bmap, xPos, yPos, widt, heig, out bmap_n);
                if (bmap_n == null)
                {
                    bmap.Dispose();
                    return KjString.NG_PREFIX + " copyImagePartial() returned " + ret + ", src=" + srcf + " x=" + xPos + " y=" + yPos + " w=" + widt + " h=" + heig;
                }
                // Only when both newWidth and newHeight are positive is the crop placed, unscaled,
                // at (new_xPos, new_yPos) on a new canvas of that size. Parts beyond the canvas
                // are cut off, and the rest of the canvas shows bk, or stays transparent when bk
                // is null.
                if (newWidth > 0 && newHeight > 0)
                {
                    Bitmap bmap_dest = new Bitmap(newWidth, newHeight);
                    //取り込まれた画像データの解像度（１ピクセルが１インチの何 分の１になるか）に合わせる
                    try
                    {
                        // Copying the crop's DPI keeps the canvas at the same physical size; if
                        // this fails the default resolution is kept.
                        bmap_dest.SetResolution(bmap_n.HorizontalResolution, bmap_n.VerticalResolution);
                    }
                    catch
                    {
                    }

                    Graphics gra = Graphics.FromImage(bmap_dest);
                    if (bk != null)
                    {
                        gra.FillRectangle(bk, 0, 0, newWidth, newHeight);
                        if (_log != null)
                        {
                            wLog(pre_str + " filled, w=" + newWidth + " h=" + newHeight);
                        }
                    }
                    Rectangle srcRect = new Rectangle(0, 0, widt, heig);
                    Rectangle destRect = new System.Drawing.Rectangle(new_xPos, new_yPos, widt, heig);
                    gra.DrawImage(bmap_n, destRect, srcRect, GraphicsUnit.Pixel);
                    gra.Dispose();

                    bmap_n.Dispose();
                    bmap_n = bmap_dest;
                }
                // Inversion runs after the canvas step, so a bk fill is inverted too, and
                // ImageInvert's result replaces bmap_n.
                if (invert == true)
                {
                    ImageInvert inv = new ImageInvert(bmap_n);
                    inv.invert();
                    bmap_n = inv.getBitmapDirect(true);
                }
                // Each matrix file is applied to the output of the one before it, so the order of
                // matrixFiles matters. A file that cannot be read, or an apply that fails, is
                // skipped with a log entry and the image goes on unchanged.
                if (matrixFiles != null && matrixFiles.Length > 0)
                {
                    for (int j = 0; j < matrixFiles.Length; j++)
                    {
                        wLog(pre_str + " matrixFiles[" + j + "] " + matrixFiles[j]);
                        try
                        {
                            ImageAttributes imgAttr = imageAttributes_readFile(matrixFiles[j]);
                            if (imgAttr != null)
                            {
                                Bitmap? transBitmap = apply_attributes(bmap_n, -1, -1, imgAttr);
                                if (transBitmap != null)
                                {
                                    bmap_n.Dispose();
                                    imgAttr.Dispose();
                                    bmap_n = transBitmap;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            eLog(pre_str, e);
                        }
                    }
                }
                // dest is split into directory, stem and extension. A directory that does not
                // exist is replaced by KjDir.myPictures, an empty stem by the current KjTime.Now
                // text, and an empty extension by "bmp".
                string[] del_name = KjFile.get_fInfStrings(dest);
                if (!KjDir.Exists(del_name[0],true))
                {
                    del_name[0] = KjDir.myPictures;
                }
                if (KjString.isNOZLS(del_name[1]))
                {
                    del_name[1] = KjTime.Now.ToString();
                }
                if (KjString.isNOZLS(del_name[2])){
                    del_name[2] = "bmp";
                }
                // quality is passed on to KjFormCls.saveImage, whose string becomes this method's
                // result. The source and final bitmaps are then both disposed.
                string cret = KjFormCls.saveImage(bmap_n, del_name[0], del_name[1], del_name[2], quality);
                try
                {
                    bmap.Dispose();
                }
                catch
                {
                }
                try
                {
                    bmap_n.Dispose();
                }
                catch
                {
                }
                return cret;
            }
            catch (Exception e)
            {
                eLog(pre_str, e);
                return KjString.NG_PREFIX + e.ToString();
            }
        }
        //-----------------------------
        /// <summary>
        /// マトリクスファイルを読んできて、ImageAttributes(imgAttr)を作る
        /// </summary>
        /// <param name="fname"></param>
        /// <returns></returns>
        private ImageAttributes? imageAttributes_readFile(string fname)
        {
            string pre_str = "[imageAttributes_readFile]";
            try
            {
                wLog(pre_str + KjString.str_Enter);
                // The parsed rows become a 5x5 ColorMatrix inside new ImageAttributes owned by the
                // caller. Any read or parse failure gives null, and saveImagePartial then skips
                // that file.
                float[][]? array = matrix_readFile(fname);
                if (array == null)
                {
                    eLog(pre_str + KjString.str_End + " matrix_readFile() returned null", null);
                    return null;
                }
                ColorMatrix colorMatrix = new ColorMatrix(array);
                //属性オブジェクトの生成
                ImageAttributes imgAtt = new ImageAttributes();
                //属性オブジェクトにカラーマトリクスを設定
                imgAtt.SetColorMatrix(colorMatrix);
                wLog(pre_str + KjString.str_End);
                return imgAtt;
            }
            catch (Exception e)
            {
                eLog(pre_str, e);
            }
            return null;
        }

        /// <summary>
        /// マトリクスファイルを読み、フレキシブルアレイを返す
        /// </summary>
        /// <param name="fname"></param>
        /// <returns></returns>
        private float[][]? matrix_readFile(string fname)
        {
            string pre_str = "[matrix_readFile]";
            try
            {
                wLog(pre_str + KjString.str_Enter + ", fname=" + fname);
                //マトリクスファイルを読む
                KjLog matrixFile = new KjLog(fname, false);
                // The file is read with the delComment and clean flags, and getTop(true) takes one
                // line for each matrix row.
                StringUtil? ss = matrixFile.readFile_flags(KjLog.rMode.delComment | KjLog.rMode.clean, 0);
                if (ss == null)
                {
                    eLog(pre_str + " ? file", null);
                    return null;
                }
                char[] cma = { ',' };
                // Every row starts at zero except that the last row's final element is 1, the
                // homogeneous term of a ColorMatrix. Rows that are never read keep these defaults.
                float[] values1 = new float[5] { 0, 0, 0, 0, 0 };
                float[] values2 = new float[5] { 0, 0, 0, 0, 0 };
                float[] values3 = new float[5] { 0, 0, 0, 0, 0 };
                float[] values4 = new float[5] { 0, 0, 0, 0, 0 };
                float[] values5 = new float[5] { 0, 0, 0, 0, 1 };
                float[]? set_values = null;
                for (int i = 0; i < 5; i++)
                {
                    string lineS = ss.getTop(true);
                    if (lineS == null) break;
                    // At most five comma-separated items are split off and empty ones are dropped.
                    // A line with fewer than four items stops the reading and leaves this row and
                    // all later rows at their defaults. Only items 0..3 are used, so the fifth
                    // column stays 0, or 1 in the last row.
                    string[] items = lineS.Split(cma, 5, StringSplitOptions.RemoveEmptyEntries);
                    if (items == null || items.Length < 4) break;
                    if (i == 0)
                    {
                        set_values = values1;
                    }
                    else if (i == 1)
                    {
                        set_values = values2;
                    }
                    else if (i == 2)
                    {
                        set_values = values3;
                    }
                    else if (i == 3)
                    {
                        set_values = values4;
                    }
                    else
                    {
                        set_values = values5;
                    }
                    for (int j = 0; j < 4; j++)
                    {
                        int itm;
                        itm = 0;
                        // Each item is an integer percentage: "100" becomes 1.0f and "50" becomes
                        // 0.5f, and text that convertToInt32_strict leaves at 0 gives a 0 cell.
                        // Four lines of "100,0,0,0", "0,100,0,0", "0,0,100,0" and "0,0,0,100" give
                        // the identity matrix.
                        KjString.convertToInt32_strict(items[j], ref itm);
                        set_values[j] = 0;
                        if (itm != 0)
                        {
                            set_values[j] = (float)itm / 100;
                        }
                    }
                }
                // The rows are returned as a jagged array in the layout that the
                // ColorMatrix(float[][]) constructor takes.
                float[][] array = new float[][]
                {
                    values1,
                    values2,
                    values3,
                    values4,
                    values5
                };
                wLog(pre_str + KjString.str_End);
                return array;
            }
            catch (Exception ee)
            {
                eLog(pre_str, ee);
            }
            return null;
        }

        /// <summary>
        /// 属性付きのBitmapを、新規Bitmapに変換する。
        /// そのさい、新規Bitmapの属性はリセットされている。
        /// 大きさは維持されるが、new_height を指定することで縦横比を維持してのBitmap生成も可能。
        /// </summary>
        /// <param name="src"></param>
        /// <param name="new_width"></param>
        /// <param name="new_height"></param>
        /// <param name="imgAttr"></param>
        /// <returns></returns>
        public Bitmap? apply_attributes(Bitmap src, int new_width, int new_height, ImageAttributes imgAttr)
        {
            try
            {
                // If both sizes are below 1 the source size is kept. If only one size is positive,
                // the other follows the aspect ratio by integer division and is at least 1; for
                // example a 400x300 source with new_width -1 and new_height 150 gives 150*400/300
                // = 200, so the result is 200x150. Two positive sizes are used as given and may
                // stretch the image.
                if (new_width < 1 && new_height < 1)
                {
                    new_width = src.Width;
                    new_height = src.Height;
                }
                else if (new_width < 1 && new_height > 0)
                {
                    new_width = new_height * src.Width / src.Height;
                    if (new_width < 1) new_width = 1;
                }
                else if (new_height < 1 && new_width > 0)
                {
                    new_height = new_width * src.Height / src.Width;
                    if (new_height < 1) new_height = 1;
                }
                // Only the DPI is carried over to the new Bitmap, so its physical size matches the
                // source while its other properties start fresh.
                Bitmap dest = new Bitmap(new_width, new_height);
                try
                {
                    dest.SetResolution(src.HorizontalResolution, src.VerticalResolution);
                }
                catch
                {
                }
                using Graphics gp = Graphics.FromImage(dest);
                // The whole source is drawn into the whole destination through imgAttr, so the
                // colour changes are baked into the returned pixels. Any failure gives null, and
                // src and imgAttr stay with the caller.
                gp.DrawImage(src, new Rectangle(0, 0, dest.Width, dest.Height), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel, imgAttr);
                return dest;
            }
            catch
            {
            }
            return null;
        }
        /// <summary>
        /// データサイズ軽減のため、encで指定した圧縮方法を使う。
        /// </summary>
        /// <param name="bmps"></param>
        /// <param name="fname"></param>
        /// <param name="enc">圧縮方法</param>
        /// <returns></returns>
        public bool getMultipagedTiff(Bitmap[] bmps, string fname, string enc)
        {
            // All bitmaps are written into one TIFF. The first Save opens the file in MultiFrame
            // mode, each later bitmap is appended with SaveAdd and FrameDimensionPage, and a final
            // SaveAdd with Flush closes the file. bmps[0] carries the encoder state for the whole
            // sequence, so it must stay undisposed until the flush.
            ImageCodecInfo info = GetEncoderInfo("image/tiff");
            Encoder saveEncoder = Encoder.SaveFlag;
            Encoder compressionEncoder = Encoder.Compression;
            Encoder colorDepthEncoder = Encoder.ColorDepth;
            EncoderParameters saveEncoderParameters = new EncoderParameters(3);
            EncoderParameters saveEncoderParameters1 = new EncoderParameters(2);
            int n = bmps.Length;
            EncoderValue encVal = get_emcoderValue(enc);
            for (int k = 0; k < n; k++)
            {
                if (k == 0)
                {
                    saveEncoderParameters.Param[0] = new EncoderParameter(saveEncoder, (long)EncoderValue.MultiFrame);
                    saveEncoderParameters.Param[1] = new EncoderParameter(compressionEncoder, (long)encVal);
                    // ColorDepth 1 is requested for every page, the one-bit depth that the CCITT
                    // codecs work on.
                    saveEncoderParameters.Param[2] = new EncoderParameter(colorDepthEncoder, (long)1);
                    bmps[0].Save(fname, info, saveEncoderParameters);
                }
                else
                {
                    saveEncoderParameters.Param[0] = new EncoderParameter(saveEncoder, (long)EncoderValue.FrameDimensionPage);
                    saveEncoderParameters.Param[1] = new EncoderParameter(compressionEncoder, (long)encVal);
                    saveEncoderParameters.Param[2] = new EncoderParameter(colorDepthEncoder, (long)1);
                    bmps[0].SaveAdd(bmps[k], saveEncoderParameters);
                }
            }
            // The flush step uses a separate two-slot parameter set that holds only the save flag
            // and the compression.
            saveEncoderParameters1.Param[0] = new EncoderParameter(saveEncoder, (long)EncoderValue.Flush);
            saveEncoderParameters1.Param[1] = new EncoderParameter(compressionEncoder, (long)encVal);
            bmps[0].SaveAdd(saveEncoderParameters1);
            // Nothing is caught here: an empty array makes bmps[0] throw at the flush step, and
            // encoder or IO errors also reach the caller. true is returned only after the flush.
            return true;
        }

        /// <summary>
        /// Runs the same Save, SaveAdd and Flush sequence as the overload above, but passes only
        /// the save flag, so each page uses the encoder's default compression and colour depth.
        /// </summary>
        public bool getMultipagedTiff(Bitmap[] bmps, String fname)
        {
            ImageCodecInfo info = GetEncoderInfo("image/tiff");
            Encoder saveEncoder = Encoder.SaveFlag;
            EncoderParameters saveEncoderParameters = new EncoderParameters(1);
            int n = bmps.Length;
            for (int k = 0; k < n; k++)
            {
                if (k == 0)
                {
                    saveEncoderParameters.Param[0] = new EncoderParameter(saveEncoder, (long)EncoderValue.MultiFrame);
                    bmps[0].Save(fname, info, saveEncoderParameters);
                }
                else
                {
                    saveEncoderParameters.Param[0] = new EncoderParameter(saveEncoder, (long)EncoderValue.FrameDimensionPage);
                    bmps[0].SaveAdd(bmps[k], saveEncoderParameters);
                }
            }
            saveEncoderParameters.Param[0] = new EncoderParameter(saveEncoder, (long)EncoderValue.Flush);
            bmps[0].SaveAdd(saveEncoderParameters);
            return true;
        }

        /// <summary>
        ///  check
        /// </summary>
        /// <param name="bmps"></param>
        public void disposeBitmaps(Bitmap[]? bmps)
        {
            if (bmps == null)
            {
                return;
            }
            // Each non-null bitmap is disposed and its slot set to null, so a second call on the
            // same array does nothing; a failing Dispose is ignored and the loop goes on.
            for (int i = 0; i < bmps.Length; i++)
            {
                try
                {
                    if (bmps[i] != null)
                    {
                        bmps[i].Dispose();
                        bmps[i] = null;
                    }
                }
                catch
                {
                }
            }
        }

        //-------------------------------
        /// <summary>
        /// 画像をG4Fax圧縮のtiffファイルとして保存する
        /// </summary>
        /// <param name="image"></param>
        /// <param name="outDir"></param>
        /// <param name="outFnameM"></param>
        /// <returns>作られたファイルのフルパス、　エラー時：null</returns>
        public string? g4fax(Image image, string outDir, string outFnameM)
        {
            // Saves one image as a TIFF with the CCITT4 value from get_emcoderValue("g4fax"). The
            // path is KjLog.FileName for outDir, outFnameM, 0 and "tiff". On failure the error is
            // logged, shown in a blocking message box, and null is returned.
            EncoderValue encVal = get_emcoderValue("g4fax");
            try
            {
                EncoderParameters encP = new EncoderParameters(1);
                encP.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Compression, (long)encVal);
                ImageCodecInfo encoder = GetEncoderInfo("image/tiff");
                KjLog fX = new KjLog(outDir, outFnameM, 0, "tiff");

                image.Save(fX.FileName, encoder, encP);
                return fX.FileName;
            }
            catch (Exception e)
            {
                eLog("[splitTiffImage]", e);
                System.Windows.Forms.MessageBox.Show("[g3fax] " + e.ToString() + " encVal=" + encVal.ToString());
                return null;
            }
        }

        /// <summary>
        /// Thresholds src into a 1bpp indexed bitmap: a pixel whose Color.GetBrightness value
        /// (0..1) is above shikii gets its bit set, and every other pixel keeps the bit of the new
        /// bitmap unchanged. Calling GetPixel for every pixel makes this slow on large images.
        /// </summary>
        public Bitmap create_1bppiBitmap(Bitmap src, Single shikii)
        {
            Bitmap b = new Bitmap(src.Width, src.Height, PixelFormat.Format1bppIndexed);
            // The whole target is locked once in 1bpp format so setIndexedPixel can write into the
            // buffer directly; UnlockBits then commits those writes.
            BitmapData bmData = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadWrite, PixelFormat.Format1bppIndexed);
            for (int h = 0; h < src.Height; ++h)
            {
                for (int x = 0; x < src.Width; ++x)
                {
                    if (src.GetPixel(x, h).GetBrightness() > shikii)
                    {
                        setIndexedPixel(x, h, bmData, true);
                    }
                }
            }
            b.UnlockBits(bmData);
            return b;
        }

        /// <summary>
        /// Writes one bit in a locked 1bpp buffer: rows are Stride bytes apart, eight pixels share
        /// a byte, and the leftmost pixel is the high bit. For x=10 the byte is row start + 1 and
        /// the mask is 0x80 &gt;&gt; 2 = 0x20. true ORs the bit in, and false clears it with the
        /// inverted mask. It needs an unsafe build and a buffer locked in Format1bppIndexed.
        /// </summary>
        private unsafe void setIndexedPixel(int x, int y, BitmapData bmData, bool pixel)
        {
            byte* scan0 = (byte*)bmData.Scan0.ToPointer();
            int i = y * bmData.Stride + (x >> 3);
            byte mask = (byte)(0x80 >> (x & 0x7));
            if (pixel)
            {
                scan0[i] |= mask;
            }
            else
            {
                scan0[i] &= (byte)(mask ^ 0xff);
            }
        }
        //-----------------------------
        public enum drawMode :byte
        {
            /// <summary>
            /// The values are bit flags that dlg_dispPicBox tests with AND, so they can be
            /// combined; for example justFit | invisible = 0b101. ASFULLAS is a second name with
            /// the same value as justFit.
            /// </summary>
            justFit = 0b1,
            disposeBeforeDraw = 0b10,
            invisible = 0b100,
            ASFULLAS = justFit,
        }
        /// <summary>
        /// kj042　Dialog
        /// </summary>
        /// <param name="form"></param>
        /// <param name="bmap"></param>
        /// <param name="pBox"></param>
        /// <param name="imgAttr"></param>
        /// <returns></returns>
        public bool drawPicBox_byDLG(System.Windows.Forms.Form form, Bitmap? bmap, System.Windows.Forms.PictureBox pBox, ImageAttributes imgAttr, KjGraphics.drawMode drawmode)
        {
            string pre_str = "[drawPicBox_byDLG]";
            try
            {
                // The array order matches the parameters of DLG_dispPicBox (bitmap, box, mode,
                // attributes). BeginInvoke queues dlg_dispPicBox on the form's UI thread and
                // returns before any drawing, so true only means the call was queued, and bmap
                // must stay undisposed until it runs. BeginInvoke throws, and this returns false,
                // when the form has no window handle yet.
                object[] obj = { bmap, pBox, drawmode, imgAttr };
                DLG_dispPicBox ddd = new DLG_dispPicBox(dlg_dispPicBox);
                form.BeginInvoke(ddd, obj);
                return true;
            }
            catch (Exception ex)
            {
                eLog(pre_str + " Excep!", ex);
            }
            return false;
        }
        //---------
        private void dlg_dispPicBox(object? obj_bmap, object obj_pBox, object? o_mode, object? o_imgAttr)
        {
            string pre_str = "[dlg_dispPicBox]";
            try
            {
                PictureBox pBox = obj_pBox as PictureBox;
                string? rett;
                // Unboxing requires o_mode to hold a drawMode value; anything else throws and is
                // logged by the outer catch.
                drawMode dmode = (drawMode)o_mode;
                ImageAttributes? imgAttr = o_imgAttr as ImageAttributes;
                try
                {
                    // invisible hides the box first; a failure here is ignored so drawing still
                    // goes ahead.
                    if((byte)(dmode & KjGraphics.drawMode.invisible) == (byte)KjGraphics.drawMode.invisible)
                    {
                        pBox.Visible = false;
                    }
                }
                catch
                {
                }
                // disposeBeforeDraw clears the box through Clean_picBox and passes true for its
                // hide argument.
                if ((byte)(dmode & KjGraphics.drawMode.disposeBeforeDraw) == (byte)KjGraphics.drawMode.disposeBeforeDraw)
                {
                    Clean_picBox(pBox, true);
                }
                if (obj_bmap != null)
                {
                    Bitmap bmap = (Bitmap)obj_bmap;
                    bool justFit = false;
                    if ((byte)(dmode & KjGraphics.drawMode.justFit) == (byte)KjGraphics.drawMode.justFit)
                    {
                        justFit = true;
                    }
                    // true is passed in the position that drawPicBox_justFit fills from its
                    // setVisiYes parameter, and justFit is taken from the mode flags.
                    rett = KjFormCls.drawPicBox(bmap, pBox, true, imgAttr, justFit);
                    // Only the NG_PREFIX start of the result is checked. Because this runs queued
                    // on the UI thread, a failure can only be logged.
                    if (rett.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                    {
                        eLog(pre_str + " drawPicBox() returned " + rett, null);
                    }
                }
                else
                {
                    // A null bitmap empties the box.
                    pBox.Image = null;
                }
            }
            catch (Exception e)
            {
                eLog(pre_str, e);
            }
        }
        //---------
        /// <summary>
        /// kj042　Dialog
        /// </summary>
        /// <param name="form"></param>
        /// <param name="str"></param>
        /// <param name="lkLabel"></param>
        /// <returns></returns>
        public bool drawLinkLabel_byDLG(System.Windows.Forms.Form form, string str, System.Windows.Forms.LinkLabel lkLabel)
        {
            String pre_str = "[drawLinkLabel_byDLG]";
            try
            {
                // The text and label are packed in the order of DLG_dispLinkLabel's parameters and
                // handed to the form's UI thread, so this can be called from worker threads; true
                // only means the call was queued.
                object[] obj = { str,  lkLabel };
                DLG_dispLinkLabel ddd = new DLG_dispLinkLabel(dlg_dispLinkLabel);
                form.BeginInvoke(ddd, obj);
                return true;
            }
            catch (Exception ex)
            {
                eLog(pre_str + " Excep!", ex);
            }
            return false;
        }
        //---------
        private void dlg_dispLinkLabel(object obj_str, object obj_lkLabel)
        {
            string? rstr = null;
            String pre_str = "[dlg_dispLinkLabel]";
            try
            {
                LinkLabel lkLabel = (LinkLabel)obj_lkLabel;
                rstr = obj_str as string;
                // Text that KjString.isNOZLS accepts blanks and hides the label and sets
                // LinkArea(0, 1). Other text is shown and linked from its first character to its
                // last, so "readme" gets LinkArea(0, 6) and the label becomes visible.
                if (KjString.isNOZLS(rstr))
                {
                    lkLabel.Text = "";
                    lkLabel.LinkArea = new LinkArea(0, 1);
                    if (lkLabel.Visible == true)
                    {
                        lkLabel.Visible = false;
                    }
                }
                else
                {
                    lkLabel.Text = rstr;
                    lkLabel.LinkArea = new LinkArea(0, rstr.Length);
                    if (lkLabel.Visible == false)
                    {
                        lkLabel.Visible = true;
                    }
                }
            }
            catch (Exception e)
            {
                eLog(pre_str + " Excep!", e);
            }
        }
        //---------
        private delegate void DLG_dispPicBox(object? bmap, object pBox, object? mode, object? imgAttr);
        /// <summary>
        /// These signatures match dlg_dispPicBox and dlg_dispLinkLabel. BeginInvoke hands the
        /// object array elements to the parameters in order, so the packing order in the callers
        /// must match.
        /// </summary>
        private delegate void DLG_dispLinkLabel(object? str, object lkLabel);

        //============================
        /// <summary>
        /// 書込み先パス名、書込み先領域左端Xpos、書込み先領域上端Yposを指定すると、
        /// 画像ファイルimgFnameを現在の書込み先画像にオーバーライトし、
        /// 更新後の画像をpath+fnameMファイルに保存する
        /// </summary>
        /// <param name="imgFname"></param>
        /// <param name="baseFname"></param>
        /// <param name="posX">書込み先領域左端X（負値を指定でゼロとして扱う）</param>
        /// <param name="posY">書込み先領域上端Y（負値を指定でゼロとして扱う）</param>
        /// <param name="wriWidt">書込み先領域の幅（負値を指定でimgWidtと同じとして扱う）</param>
        /// <param name="wriHeig">書込み先領域の高さ（負値を指定でimgHeigと同じとして扱う）</param>
        /// <param name="imgX">オーバーライト画像の左端X（負値を指定でゼロとして扱う）</param>
        /// <param name="imgY">オーバーライト画像の上端Y（負値を指定でゼロとして扱う）</param>
        /// <param name="imgWidt">オーバーライト画像の幅（負値を指定で、imgWidt=イメージの幅-imgX）</param>
        /// <param name="imgHeig">オーバーライト画像の高さ（負値を指定で、imgHeig=イメージの高さ-imgY）</param>
        /// <param name="path"></param>
        /// <param name="fnameM"></param>
        /// <param name="ext"></param>
        /// <param name="quality"></param>
        /// <returns>OK_PREFIX ** / NG_PREFIX **</returns>
        public string overwriteImage(string baseFname, Bitmap bmap_w, int posX, int posY, int wriWidt, int wriHeig
            , string imgFname, Bitmap bmap_ovw, int imgX, int imgY, int imgWidt, int imgHeig
            , string path, string fnameM, string ext, long quality)
        {
            string pre_str = "[overwriteImage]";
            string ret = "";
            Graphics? gph = null;
            bool bmap_w_dynamic = false;
            bool bmap_ovw_dynamic = false;
            try
            {
                // Either bitmap may be passed in already loaded. Only when one is null is it
                // loaded from its file name, and the _dynamic flags record that, so only bitmaps
                // loaded here are disposed here.
                if (bmap_w == null)
                {
                    if (!KjFile.Exists(ref baseFname, true))
                    {
                        return KjString.NG_PREFIX + pre_str + " NoFile: " + baseFname;
                    }
                    bmap_w = new Bitmap(baseFname);
                    bmap_w_dynamic = true;
                }
                // Graphics.FromImage throws for indexed formats such as 8bpp GIF. In that case the
                // base is redrawn into a new 32bpp ARGB bitmap of the same size and DPI, the
                // original bmap_w is disposed (even one the caller passed in), and the copy is
                // what gets drawn on and saved.
                try
                {
                    gph = Graphics.FromImage(bmap_w);
                }
                catch
                {
                }
                if (gph == null)
                {
                    Bitmap b = new Bitmap(bmap_w.Width, bmap_w.Height);
                    b.SetResolution(bmap_w.HorizontalResolution, bmap_w.VerticalResolution);
                    try
                    {
                        gph = Graphics.FromImage(b);
                    }
                    catch
                    {
                    }
                    if (gph == null)
                    {
                        return "NG:" + pre_str + " gphic error, " + baseFname;
                    }
                    Rectangle srectw = new Rectangle(0, 0, b.Width, b.Height);
                    gph.DrawImage(bmap_w, srectw, 0, 0, bmap_w.Width, bmap_w.Height, GraphicsUnit.Pixel);
                    try
                    {
                        bmap_w.Dispose();
                    }
                    catch
                    {
                    }
                    bmap_w = b;
                    wLog(pre_str + " System.Drawing.Graphics is newly created");
                }
                if (bmap_ovw == null)
                {
                    bmap_ovw = new Bitmap(imgFname);
                    bmap_ovw_dynamic = true;
                }
                // Negative imgX and imgY mean 0, and negative imgWidt and imgHeig run to the
                // overlay's right or bottom edge. Negative posX and posY mean 0, and negative
                // wriWidt and wriHeig take the source size, while 0 stays 0. Example: a 200x100
                // overlay with imgX 50 and imgWidt -1 gives a source 150 wide, drawn 150 wide
                // unless wriWidt is set.
                if (imgX < 0)
                {
                    imgX = 0;
                }
                if (imgY < 0)
                {
                    imgY = 0;
                }
                if (imgWidt < 0)
                {
                    imgWidt = bmap_ovw.Width - imgX;
                }
                if (imgHeig < 0)
                {
                    imgHeig = bmap_ovw.Height - imgY;
                }
                if (posX < 0)
                {
                    posX = 0;
                }
                if (posY < 0)
                {
                    posY = 0;
                }
                if (wriWidt < 0)
                {
                    wriWidt = imgWidt;
                }
                if (wriHeig < 0)
                {
                    wriHeig = imgHeig;
                }
                Rectangle drectw = new Rectangle(posX, posY, wriWidt, wriHeig);
                // DrawImage maps the source rectangle onto the destination rectangle, so different
                // sizes stretch or shrink the overlay.
                gph.DrawImage(bmap_ovw, drectw, imgX, imgY, imgWidt, imgHeig, GraphicsUnit.Pixel);
                gph.Dispose();
                try
                {
                    if (bmap_ovw_dynamic)
                    {
                        bmap_ovw.Dispose();
                    }
                }
                catch
                {
                }
                // The updated base is saved through KjFormCls.saveImage, and that string is
                // returned as it is. A base bitmap passed in by the caller stays open and now
                // holds the overlay.
                ret = KjFormCls.saveImage(bmap_w, path, fnameM, ext, quality);
                try
                {
                    if (bmap_w_dynamic)
                    {
                        bmap_w.Dispose();
                    }
                }
                catch
                {
                }
                if (ret == null)
                {
                    return KjString.NG_PREFIX + pre_str + " saveImage() returned null";
                }
            }
            catch (Exception e)
            {
                return KjString.NG_PREFIX + pre_str + " " + e.ToString();
            }
            return ret;
        }

        /// <summary>
        /// 書込み先パス名を指定すると、
        /// 文字列messを現在の書込み先画像にオーバーライトし、
        /// 更新後の画像をpath+fnameMファイルに保存する
        /// </summary>
        /// <param name="path"></param>
        /// <param name="baseFname">書き込み先の画像</param>
        /// <param name="mess">写真内に記録したい文字列</param>
        /// <param name="font">フォント</param>
        /// <param name="mess_rect">書込み領域、Empty指定可</param>
        /// <param name="sf">文字列描画属性、nullも可</param>
        /// <param name="rotate">-360..360</param>
        /// <param name="tranX">原点位置X</param>
        /// <param name="tranY">原点位置Y</param>
        /// <param name="bru">塗りつぶす色、nullも可</param>
        /// <param name="pen">境界線色、nullも可</param>
        /// <param name="bmapWidth">画像を新規に作る場合の縦寸法、baseFnameに該当がない場合に有効、baseFnameと同じなら画像保存するとき上書きする。</param>
        /// <param name="bmapHeight">画像を新規に作る場合の縦寸法、baseFnameに該当がない場合に有効、baseFnameと同じなら画像保存するとき上書きする。</param>
        /// <param name="fnameM">記録保存するファイル名主</param>
        /// <param name="ext">記録保存するファイルの拡張子、空白で書いた場合、ビットマップ、引数で"bmp"に変わる</param>
        public string writeFuchidori(string baseFname, string mess, Font font, Rectangle mess_rect, int posX, int posY
            , StringFormat sf, int rotate, int tranX, int tranY, Brush bru, Pen pen
            , int bmapWidth, int bmapHeight, Brush backBrush
            , string path, string fnameM, string ext, long quality)
        {
            string pre_str = "[writeFuchidori]";
            string ret = "";
            Graphics gph = null;
            Bitmap bmap = null;
            try
            {
                // The text is built as a GraphicsPath so that it can be both filled with bru and
                // outlined with pen. Without mess_rect the text starts at (posX, posY); with it,
                // the text is laid out inside the rectangle through sf, and posX and posY have no
                // effect.
                if (sf == null)
                {
                    sf = new StringFormat();
                }
                using GraphicsPath gPath = new GraphicsPath();
                if (mess_rect == Rectangle.Empty)
                {
                    gPath.AddString(mess, font.FontFamily, (int)font.Style, font.Size, new Point(posX, posY), sf);
                }
                else
                {
                    gPath.AddString(mess, font.FontFamily, (int)font.Style, font.Size, mess_rect, sf);
                }
                // The base file is read into memory first, so the Bitmap does not keep the file
                // locked and the file can be written again by the save.
                if (KjFile.Exists(ref baseFname, true))
                {
                    bmap = new Bitmap(new System.IO.MemoryStream(System.IO.File.ReadAllBytes(baseFname)));
                    try
                    {
                        gph = Graphics.FromImage(bmap);
                    }
                    catch (Exception ee)
                    {
                        eLog(pre_str, ee);
                        // As in overwriteImage, an indexed image that cannot give a Graphics is
                        // redrawn into a new 32bpp ARGB bitmap of the same size and DPI.
                        Bitmap b = new Bitmap(bmap.Width, bmap.Height);
                        b.SetResolution(bmap.HorizontalResolution, bmap.VerticalResolution);
                        gph = Graphics.FromImage(b);
                        Rectangle srectw = new Rectangle(0, 0, b.Width, b.Height);
                        gph.DrawImage(bmap, srectw, 0, 0, bmap.Width, bmap.Height, GraphicsUnit.Pixel);
                        if (gph != null)
                        {
                            bmap.Dispose();
                            bmap = b;
                            wLog(pre_str + " System.Drawing.Graphics is newly created");
                        }
                    }
                    // For an existing base image, a non-null backBrush is painted over the whole
                    // picture before the text, so an opaque brush hides the original.
                    if(backBrush != null)
                    {
                        try { gph.FillRectangle(backBrush, 0, 0, bmap.Width, bmap.Height); } catch { }
                    }
                }
                else
                {
                    // When the file is missing, a blank bmapWidth x bmapHeight canvas is made and
                    // filled with backBrush, or white when it is null; without a positive size the
                    // call fails with an "NG:" string.
                    if (bmapWidth < 1 || bmapHeight < 1)
                    {
                        return "NG:" + pre_str + " No file. " + baseFname;
                    }
                    bmap = new Bitmap(bmapWidth, bmapHeight);
                    if(backBrush == null) backBrush = Brushes.White;
                    gph = Graphics.FromImage(bmap);
                    gph.FillRectangle(backBrush, 0, 0, bmapWidth, bmapHeight);
                }
                // Both transforms act on the path: its point (0,0) lands on (tranX, tranY), and
                // the text turns by rotate degrees about that point, clockwise on screen. Example:
                // tranX 100, tranY 50 and rotate 90 turn the text a quarter turn about pixel (100,
                // 50).
                if (tranX != 0 || tranY != 0)
                {
                    gph.TranslateTransform(tranX, tranY);
                }
                if (rotate != 0)
                {
                    gph.RotateTransform(rotate);
                }
                // The fill is drawn before the outline so the pen edge stays on top; either brush
                // or pen may be null to skip that step.
                if (bru != null)
                {
                    gph.FillPath(bru, gPath);
                }
                if (pen != null)
                {
                    gph.DrawPath(pen, gPath);
                }
                gph.Dispose();
                ret = KjFormCls.saveImage(bmap, path, fnameM, ext, quality);
            }
            catch (Exception e)
            {
                try { gph?.Dispose(); bmap?.Dispose(); } catch { }
                return "NG:" + pre_str + " " + e.ToString();
            }
            try
            {
                bmap.Dispose();
            }
            catch
            {
            }
            bmap = null;
            gph = null;

            // Success gives "OK:" followed by whatever saveImage returned, while errors inside
            // this method give strings that start with "NG:".
            return "OK:" + ret;
        }

        //--------------------------
        /// <summary>
        /// 画像ファイルのサイズを percentage % に縮小する。
        /// </summary>
        /// <param name="fname"></param>
        /// <param name="newFile"></param>
        /// <param name="percentage"></param>
        /// <param name="quality"></param>
        /// <returns></returns>
        public string? get_halfSize(string fname, string newFile, int percentage, long quality)
        {
            try
            {
                using Bitmap source = new Bitmap(fname);
                // percentage scales each side: 50 halves it and 25 quarters it. Integer arithmetic
                // truncates, so 1001 x 50 / 100 = 500; a result of 0 makes the Bitmap constructor
                // throw and gives an NG_PREFIX string.
                int w = source.Width * percentage / 100;
                int h = source.Height * percentage / 100;
                Bitmap b = new Bitmap(source, w, h);
                // The format follows newFile's extension through KjFormCls.get_imFormat, falling
                // back to JPEG. Only JPEG uses quality, clamped to 0..100 (150 becomes 100); other
                // formats save with default settings.
                ImageFormat? format = KjFormCls.get_imFormat(newFile);
                if (format == null)
                {
                    format = ImageFormat.Jpeg;
                }
                if (format == ImageFormat.Jpeg)
                {
                    ImageCodecInfo cInfo = KjFormCls.getImageEncoder(format);
                    if (cInfo == null)
                    {
                        return null;
                    }
                    Encoder enc = Encoder.Quality;
                    if (quality < 0L)
                    {
                        quality = 0L;
                    }
                    else if (quality > 100L)
                    {
                        quality = 100L;
                    }
                    EncoderParameters ePara = new EncoderParameters(1);
                    EncoderParameter eParam = new EncoderParameter(enc, quality);
                    ePara.Param[0] = eParam;
                    b.Save(newFile, cInfo, ePara);
                }
                else
                {
                    b.Save(newFile, format);
                }
                b.Dispose();
                return newFile;
            }
            catch(Exception e)
            {
                return KjString.NG_PREFIX + e.ToString();
            }
        }
        //-----------------------------
        /// <summary>
        /// 画像ファイルのサイズを limitsize 未満に小さくする
        /// </summary>
        /// <param name="src"></param>
        /// <param name="limitsize"></param>
        /// <param name="workdir"></param>
        /// <returns>非NULL:limitsize以下に非可逆圧縮した画像 , NULL:失敗</returns>
        public string get_reducedImage(string src, long limitsize, long quality, string workdir)
        {
            string pre_str = "[get_reducedImage]";
            try
            {
                wLog(pre_str + KjString.str_Enter);
                // A file already at or under limitsize is returned as it is, without a copy.
                // Otherwise the image is saved again at different scales through get_halfSize into
                // workdir, and the scale is moved step by step until an output fits.
                if (KjFile.Size(src) <= limitsize)
                {
                    return src;
                }
                string[] fInf = KjFile.get_fInfStrings(src);
                if(String.IsNullOrEmpty(fInf[2]))
                {
                    return KjString.NG_PREFIX + "BadFile:";
                }
                KjGraphics ph = new KjGraphics();
                string delF = null;
                string? delfG = null;
                // Search state: zPara is the scale in percent, delta the next step, delfG the
                // newest output and delF the one before it. f and f_last say whether the newest
                // and the previous output fit (1), missed (0) or are not yet known (-1). At most
                // two work files exist at once; older ones are deleted as the pair moves on.
                int f_last = -1;
                int f = -1;
                int zPara = 100;
                int delta = -50;
                for (int i = 0; i < 512; i++)
                {
                    int beforein = zPara;
                    // A step that would reach 99% or more, or 0% or less, is halved and then
                    // applied. Example: at zPara 75 with delta +50 the next value would be 125, so
                    // delta becomes 25 and zPara becomes 100.
                    int preNex = zPara + delta;
                    if (preNex >= 99)
                    {
                        delta = delta / 2;
                        zPara = zPara + delta;
                    }
                    else if (preNex <= 0)
                    {
                        delta = delta / 2;
                        zPara = zPara + delta;
                    }
                    else
                    {
                        zPara = preNex;
                    }
                    // When the scale stops changing, the newer file is returned if it fits, else
                    // the older one; otherwise both are deleted and an NG_PREFIX "ERROR:" string
                    // is returned.
                    if (beforein == zPara)
                    {
                        if (delfG != null)
                        {
                            if (KjFile.Size(delfG) <= limitsize)
                            {
                                get_reducedImage_deleteThis(delF);
                                return delfG;
                            }
                            if (KjFile.Size(delF) <= limitsize)
                            {
                                get_reducedImage_deleteThis(delfG);
                                return delF;
                            }
                        }
                        get_reducedImage_deleteThis(delF);
                        get_reducedImage_deleteThis(delfG);
                        return KjString.NG_PREFIX + "ERROR:";
                    }
                    // Each try gets its own name from the source stem, the scale and KjTime.Now,
                    // with the source's extension, for example photo_50%_<time>.jpg.
                    string fname_n = workdir + @"\" + fInf[1] + "_" + zPara + "%_" + KjTime.Now + "." + fInf[2];
                    string cret = ph.get_halfSize(src, fname_n, zPara, quality);
                    wLog(pre_str + " get_halfSize() " + zPara + "[%] returned " + cret);
                    // If resizing fails, both work files are deleted; the failed output is still
                    // returned if it exists and fits, otherwise the error text is returned.
                    if (cret.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                    {
                        get_reducedImage_deleteThis(delF);
                        get_reducedImage_deleteThis(delfG);
                        if (KjFile.Size(fname_n) <= limitsize)
                        {
                            return fname_n;
                        }
                        return cret;
                    }
                    // The pair moves on: the older file is deleted, the previous newest becomes
                    // delF, this output becomes delfG, and f_last keeps the previous fit result.
                    f_last = f;
                    get_reducedImage_deleteThis(delF);
                    delF = delfG;
                    delfG = fname_n;
                    if (KjFile.Size(delfG) <= limitsize)
                    {
                        f = 1;
                    }
                    else
                    {
                        f = 0;
                    }
                    // The output fits. With a step within -1..1 the search ends with this file. On
                    // a downward step, a previous fit reverses the direction, while a previous
                    // miss halves the step (-20 becomes -10). On an upward step after a miss the
                    // step is also halved (20 becomes 10). If a halved step would fall within
                    // -1..1, the search ends with this file instead.
                    if (f == 1)
                    {
                        if (delta >= -1 && delta <= 1)
                        {
                            //小さくなってsize内に収まった
                            get_reducedImage_deleteThis(delF);

                            return delfG;
                        }
                        if (delta < -1)
                        {    //条件を満たしている時に繰り返し小さくする設定
                            if (f_last == 1)
                            {
                                //継続しての、小さめ
                                delta = -delta;
                            }
                            else if (f_last == 0)
                            {
                                //初めての小さめ値
                                int delta_r = delta / 2;
                                delta_r = -delta_r;  //符号を逆
                                if (delta_r >= -1 && delta_r <= 1)
                                {
                                    //今回の処理を単に残す
                                    get_reducedImage_deleteThis(delF);
                                    return delfG;
                                }
                                else
                                {
                                    //次回の値をセットする。
                                    delta += delta_r;
                                }
                            }
                        }
                        else
                        {   //縮小率を大きくする方向であり、sizeも制約をクリアしているので
                            //さらなる実験をvoidする。
                            if (f_last != 1)
                            {
                                if (f_last == 0)
                                {
                                    //値を1回で中途まで大きくしてみる
                                    int delta_r = delta / 2;
                                    delta_r = -delta_r;  //符号を逆
                                    if (delta_r >= -1 && delta_r <= 1)
                                    {
                                        get_reducedImage_deleteThis(delF);
                                        return delfG;
                                    }
                                    else
                                    {
                                        delta += delta_r;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        //縮小（サイズ命令値以上） zPara小
                        if (delta >= -1 && delta <= 1)
                        {
                            // Too large with a step within -1..1: if the previous output fit, that
                            // one is returned and this one deleted; otherwise the step resets to
                            // -5 to keep shrinking.
                            if (f_last == 1)
                            {
                                //ひとつ小さくしておく
                                get_reducedImage_deleteThis(delfG);

                                return delF;
                            }
                            else
                            {
                                delta = -5;
                            }
                        }
                        else if (delta < -1)
                        { //縮小率を大きくする方向
                            if (f_last == 1)
                            {
                                //さらなる実験をvoidする。
                                get_reducedImage_deleteThis(delF);
                                return delfG;
                            }
                        }
                        else
                        {//縮小率を小さくする方向
                            // Too large after an upward step: after a fit the step is halved, and
                            // the older, fitting file is returned if the half would be within
                            // -1..1; after a miss the direction flips so the scale shrinks again.
                            if (f_last == 1)
                            {
                                //ひとつ小さくしておく
                                int delta_r = delta / 2;
                                delta_r = -delta_r;  //符号を逆
                                if (delta_r >= -1 && delta_r <= 1)
                                {
                                    //今回の処理を単に残す
                                    get_reducedImage_deleteThis(delfG);
                                    return delF;
                                }
                                else
                                {
                                    delta += delta_r;
                                }
                            }
                            else if (f_last == 0)
                            {
                                //初めて小さくする場合
                                //ひとつ小さくしておく
                                delta = -delta;
                            }
                        }
                    }
                }
                wLog(pre_str + KjString.str_End);
                // After 512 rounds with no decision the call ends with an NG_PREFIX "MAZE:"
                // string.
                return KjString.NG_PREFIX + "MAZE:";
            }
            catch (Exception e)
            {
                // Unexpected exceptions come back as NGEX_PREFIX plus the exception text.
                return KjString.NGEX_PREFIX + e.ToString();
            }
        }
        //------------------
        private bool get_reducedImage_deleteThis(string @file)
        {
            try
            {
                if (file == null)
                {
                    return true;
                }
                // The delete is retried every 500 ms for up to 30 s, 60 tries in all, with
                // GC.Collect called between tries. A null path counts as success, and a timeout or
                // an exception gives false.
                int timeOut = 30000;
                while (timeOut > 0)
                {
                    if (KjFile.Delete(file, 0))
                    {
                        return true;
                    }
                    System.Threading.Thread.Sleep(500);
                    timeOut -= 500;
                    GC.Collect();
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        //-------------
        /// <summary>
        /// 画像の幅と高さを返す
        /// </summary>
        /// <param name="fname"></param>
        /// <returns>[0]=width, [1]=height</returns>
        public int[]? get_imageSize(string fname)
        {
            int[] wh = new int[2];
            // KjFile.Exists takes fname by ref, so the path used afterwards is whatever that call
            // leaves in it.
            if (!KjFile.Exists(ref fname, true))
            {
                return null;
            }
            string fLower = fname.ToLower();
            // A .jpeg, .jpg or .jpe name is first tried with get_imageSize_Jpeg. If that gives
            // null, or the file is of another type, the image is fully decoded to read its size.
            if (fLower.EndsWith(".jpeg", StringComparison.Ordinal) || fLower.EndsWith(".jpg", StringComparison.Ordinal) || fLower.EndsWith(".jpe", StringComparison.Ordinal))
            {
                int[] ret = get_imageSize_Jpeg(fname);
                if (ret != null)
                {
                    return ret;
                }
            }
            try
            {
                // Decoding from an in-memory copy leaves the file unlocked; any decode failure
                // gives null.
                Bitmap bmap = new Bitmap(new System.IO.MemoryStream(System.IO.File.ReadAllBytes(fname)));
                if (bmap == null)
                {
                    return null;
                }
                wh[0] = bmap.Width;
                wh[1] = bmap.Height;
                bmap.Dispose();
                bmap = null;
            }
            catch
            {
                return null;
            }
            return wh;
        }

        //--------
        /// <summary>
        /// 画像ファイルを表示するPictureBoxを生成する
        /// </summary>
        /// <param name="fname"></param>
        /// <param name="c_back"></param>
        /// <param name="pBoxName"></param>
        /// <param name="fullAnchor"></param>
        /// <returns></returns>
        public PictureBox? createPictureBox(string fname, Color c_back, string pBoxName, bool fullAnchor)
        {
            Bitmap bmap = null;
            fname = KjLog.convert_Keywords(fname);
            if (!KjFile.Exists(fname,false))
            {
                wLog("[createPictureBox] No file. \"" + fname + "\" ");
                return null;
            }
            try
            {
                // A Bitmap loaded from a path keeps that file locked while it is in use, and here
                // it becomes the box's Image.
                bmap = new Bitmap(fname);
            }
            catch (Exception e)
            {
                eLog("[createPictureBox] new Bitmap(\"" + fname + "\") error.", e);
                return null;
            }
            // The box is placed at (0,0) and sized to the image's pixels; fullAnchor anchors all
            // four sides so the box resizes with its parent.
            PictureBox pBox = new PictureBox();
            if (fullAnchor)
            {
                pBox.Anchor = (AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
            }
            pBox.BackColor = c_back;
            pBox.Location = new System.Drawing.Point(0, 0);
            if (pBoxName != null)
            {
                pBox.Name = pBoxName;
            }
            pBox.Size = new System.Drawing.Size(bmap.Width, bmap.Height);
            pBox.TabIndex = 0;
            pBox.TabStop = false;
            pBox.Image = bmap;
            return pBox;
        }

        //-------
        /// <summary>
        /// 透過度を指定してPictureBoxに画像を描く
        /// </summary>
        /// <param name="fname"></param>
        /// <param name="pBox"></param>
        /// <param name="setVisiYes"></param>
        /// <param name="opacity"></param>
        /// <returns></returns>
        public bool drawPicBox_usingOpacity(string fname, PictureBox pBox, float opacity, bool setVisiYes)
        {
            string pre_str = "[drawPicBox_usingOpacity]";
            try
            {
                // Paints straight onto the control through CreateGraphics instead of setting
                // pBox.Image, so the picture is not kept and the next repaint of the box erases
                // it. The image is drawn at its pixel size at the top-left, without fitting.
                Graphics gph = pBox.CreateGraphics();
                Image? img = Image.FromFile(fname);
                if (img == null)
                {
                    wLog(pre_str + " img null fname=" + fname);
                    return false;
                }
                //透過度を設定するカラーマトリックス
                ColorMatrix cm = new ColorMatrix
                {
                    Matrix00 = 1.0f,
                    Matrix11 = 1.0f,
                    Matrix22 = 1.0f,
                    Matrix33 = opacity,
                    Matrix44 = 1.0f
                };
                //ImageAttributesオブジェクト、これが属性毎にオブジェクトを付与する形式
                ImageAttributes imgAttr = new ImageAttributes();
                //ImageAttributesにColorMatrix(カラーマトリックス)を追加
                imgAttr.SetColorMatrix(cm);
                wLog(pre_str + " fname=" + fname + " w=" + img.Width + " h=" + img.Height);
                //Imageオブジェクトの描画処理時にImageAttributesを追加付与する
                gph.DrawImage(img, new Rectangle(0, 0, img.Width, img.Height), 0, 0, img.Width, img.Height, GraphicsUnit.Pixel, imgAttr);
                if (setVisiYes)
                {
                    if (!pBox.Visible)
                    {
                        pBox.Visible = true;
                    }
                }
                img.Dispose();
                gph.Dispose();
                return true;
            }
            catch (Exception e)
            {
                eLog(pre_str, e);
            }
            return false;
        }

        //-----------------------------
        /// <summary>
        /// *.gif、切り取り透過色色化
        /// </summary>
        /// <param name="srcFile"></param>
        /// <param name="trc">
        /// trcXpos<0 || trcYpos<0　のとき、透過色化する色
        /// </param>
        /// <param name="trcXpos"></param>
        /// <param name="trcYpos"></param>
        /// <param name="destFile"></param>
        /// <returns></returns>
        public string createTransparentGif(string srcFile, Color trc, int trcXpos, int trcYpos, string destFile)
        {
            string pre_str = "[createTransparentGif]";
            try
            {
                Image? img = Image.FromFile(srcFile);
                if (img == null)
                {
                    return KjString.NG_PREFIX + " ? " + srcFile;
                }
                // An image with no palette entries is loaded again and converted to 8bpp indexed
                // through KjFormCls.convertPixelFormat. The loop body either returns or breaks, so
                // it runs at most once.
                ColorPalette pal = img.Palette;
                while (pal.Entries.Length < 1)
                {
                    try
                    {
                        img.Dispose();
                        Bitmap? srcBmap = new Bitmap(srcFile);
                        string ret = KjFormCls.convertPixelFormat(srcBmap, PixelFormat.Format8bppIndexed, out Bitmap? img_c);
                        if (ret.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                        {
                            srcBmap.Dispose();
                            return ret;
                        }
                        srcBmap.Dispose();
                        img = img_c;
                        pal = img.Palette;
                        break;
                    }
                    catch (Exception ee)
                    {
                        return KjString.NG_PREFIX + pre_str + ee.ToString();
                    }
                }
                // The first palette entry with alpha 0 becomes the transparent index; if there is
                // none, index 0 is used, so matching pixels are remapped to whatever entry 0
                // holds.
                int transparentIndex = 0;
                for (int i = 0; i < pal.Entries.Length; i++)
                {
                    if (pal.Entries[i].A == 0)
                    {
                        transparentIndex = i;
                        break;
                    }
                }

                int w = img.Width;
                int h = img.Height;
                wLog(pre_str + " w=" + w + " h=" + h + " cp.Entries=" + pal.Entries.Length + " alpha=" + transparentIndex);
                var imgB = (Bitmap)img;
                Rectangle imageRect = new Rectangle(0, 0, w, h);
                // The bitmap is locked in its own format and read one byte per pixel. Rows are
                // Stride bytes apart, and Stride can exceed the width, so each row starts at
                // stride * row.
                BitmapData map = imgB.LockBits(imageRect, ImageLockMode.ReadWrite, img.PixelFormat);
                if (map == null)
                {
                    return KjString.NG_PREFIX + "LockBits() returned null";
                }
                int stride = map.Stride;
                //PixelFormat.Format8bppIndexedのため、各画素は1つのバイトに格納されている
                byte[] values = new byte[stride * h];
                System.Runtime.InteropServices.Marshal.Copy(map.Scan0, values, 0, values.Length);

                // With a non-negative position, the colour to replace comes from that pixel's
                // palette entry and overrides trc; for example (0, 0) takes the top-left pixel's
                // colour. An out-of-range position is only logged, and trc is kept.
                if (trcXpos >= 0 && trcYpos >= 0)
                {
                    try
                    {
                        int pos = trcYpos * stride + trcXpos;
                        int idx = values[pos];
                        trc = pal.Entries[idx];
                        wLog(pre_str + "透過色決定: trcYpos=" + trcYpos + " trcXpos=" + trcXpos + " cp.Entries[" + idx + "]=" + trc.ToString());
                    }
                    catch (Exception ee)
                    {
                        eLog(pre_str, ee);
                    }
                }

                int backValue = -1;
                int hIdx = 0;
                int xIdx = 0;
                for (hIdx = 0; hIdx < h; hIdx++)
                {
                    int x0 = stride * hIdx;
                    for (xIdx = 0; xIdx < w; xIdx++)
                    {
                        try
                        {
                            backValue = values[x0 + xIdx];
                            // A pixel is rewritten to the transparent index only when its palette
                            // colour equals trc in all four ARGB channels; near shades are left
                            // alone.
                            if (pal.Entries[backValue].ToArgb() == trc.ToArgb())
                            {
                                values[x0 + xIdx] = (byte)transparentIndex;
                            }
                        }
                        catch (Exception ee)
                        {
                            eLog(pre_str + " hIdx=" + hIdx + " xIdx=" + xIdx + " x0=" + x0, ee);
                        }
                    }
                }
                // The edited bytes are copied back before UnlockBits, and the result is then saved
                // as a GIF to destFile.
                System.Runtime.InteropServices.Marshal.Copy(values, 0, map.Scan0, values.Length);
                imgB.UnlockBits(map);
                img.Save(destFile, ImageFormat.Gif);
                try
                {
                    img.Dispose();
                }
                catch
                {
                }
                return KjString.OK_PREFIX;
            }
            catch (Exception e)
            {
                eLog(pre_str, e);
                return KjString.NG_PREFIX + e.ToString();
            }
        }

        //-----------------------------------
        /// <summary>
        /// *.gif、切り取り透過色の座標を返す
        /// </summary>
        /// <param name="srcFile"></param>
        /// <param name="xPos"></param>
        /// <param name="yPos"></param>
        /// <returns>OK: / NG**</returns>
        public string get_transparentPixelPos(string srcFile, out int xPos, out int yPos)
        {
            string pre_str = "[get_transparentPixelPos]";
            xPos = -1;
            yPos = -1;
            try
            {
                Image? img = Image.FromFile(srcFile);
                if (img == null)
                {
                    return KjString.NG_PREFIX + " ? " + srcFile;
                }
                // Reports the first pixel, scanning rows from the top and each row from the left,
                // whose palette index is the first alpha-0 entry. Images without a palette, or
                // whose palette has no alpha-0 entry, give NG_PREFIX strings. If no pixel uses
                // that entry the result is still OK_PREFIX with both positions at -1, so callers
                // must check them before passing them to createTransparentGif.
                ColorPalette pal = img.Palette;
                if(pal.Entries.Length < 1)
                {
                    return KjString.NG_PREFIX + "NO_PALETTE: " + srcFile;
                }
                int transparentIndex = -1;
                for (int i = 0; i < pal.Entries.Length; i++)
                {
                    if (pal.Entries[i].A == 0)
                    {
                        transparentIndex = i;
                        break;
                    }
                }
                int w = img.Width;
                int h = img.Height;
                wLog(pre_str + " w=" + w + " h=" + h + " cp.Entries=" + pal.Entries.Length + " alphaZeroIndex=" + transparentIndex);
                if (transparentIndex < 0)
                {
                    try
                    {
                        img.Dispose();
                    }
                    catch
                    {
                    }
                    return KjString.NG_PREFIX + "NO_ENTRY:";
                }
                var imgB = (Bitmap)img;
                Rectangle imageRect = new Rectangle(0, 0, w, h);
                BitmapData? map = null;
                try
                {
                    map = imgB.LockBits(imageRect, ImageLockMode.ReadWrite, img.PixelFormat);
                }
                catch (Exception ee)
                {
                    eLog(pre_str, ee);
                    try
                    {
                        img.Dispose();
                    }
                    catch
                    {
                    }
                    return KjString.NG_PREFIX + " LockBits() " + ee.ToString();
                }
                if (map == null)
                {
                    return KjString.NG_PREFIX + " LockBits() returned null";
                }
                int stride = map.Stride;
                //PixelFormat.Format8bppIndexedのため、各画素は1つのバイトに格納されている
                byte[] values = new byte[stride * h];
                // The pixel bytes are copied once into a managed array and scanned there, one byte
                // per pixel.
                System.Runtime.InteropServices.Marshal.Copy(map.Scan0, values, 0, values.Length);

                int backValue = -1;
                int hIdx = 0;
                int xIdx = 0;
                bool found = false;
                for (hIdx = 0; hIdx < h; hIdx++)
                {
                    // found stops the outer loop once the inner loop has recorded the first match.
                    if (found) break;
                    int x0 = stride * hIdx;
                    for (xIdx = 0; xIdx < w; xIdx++)
                    {
                        try
                        {
                            backValue = values[x0 + xIdx];
                            if (backValue == transparentIndex)
                            {
                                xPos = xIdx;
                                yPos = hIdx;
                                found = true;
                                break;
                            }
                        }
                        catch (Exception ee)
                        {
                            eLog(pre_str + " hIdx=" + hIdx + " xIdx=" + xIdx + " x0=" + x0, ee);
                        }
                    }
                }
                try
                {
                    // Unlock and dispose are guarded separately so a failure there cannot turn a
                    // found position into an error.
                    imgB.UnlockBits(map);
                }
                catch
                {
                }
                try
                {
                    img.Dispose();
                }
                catch
                {
                }
                return KjString.OK_PREFIX;
            }
            catch (Exception e)
            {
                eLog(pre_str, e);
                return KjString.NG_PREFIX + e.ToString();
            }
        }
    }
}
