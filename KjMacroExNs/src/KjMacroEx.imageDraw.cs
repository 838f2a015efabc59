/*
 * Holds the handlers for the macro commands on HTML text and image files. They all run the same
 * way: they split the command text after ':' into key/value parameters, read inputs through the
 * calling KjMacro's variable getters, do the work, and write the result back into the output
 * variables named in the parameters. Most handlers return 3 when ExecId has no entry in the id
 * table. They return 2 when the parameters cannot be parsed or an exception escapes, and 0
 * otherwise, even when the work failed. A failure is then reported as an NG-prefixed string in the
 * result variable. Color_fromString and Brush_fromString turn the BackColor text of the
 * partial-save command into a brush.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using KjFormClassNs;
using TorveNix;
using PellaLin;

using KjTcpIp;

namespace KjMacroExNs
{
  public partial class KjMacroEx {


    /// <summary>
    /// Resolves the "src" parameter as a variable and converts the HTML meta text in it with
    /// HttpAccess.convHtmlmetaToString. When the "entity" flag is set, it also converts entities.
    /// The text goes to "O:text" if that key is given. Returns 3 when cancelled and 2 when the
    /// parameters, src or its text are unusable.
    /// </summary>
    private int comm_html_convMetaToString(KjMacro mother,KjString comm)
    {
      string head="[comm_html_convMetaToString]"
        +"[Id="+mother.ExecId.ToString()+"]";

      mother.uLog(head +KjString.str_Enter);

      // A missing id-table entry for this ExecId means the run was cancelled. It gets code 3 so
      // callers can tell it apart from a parameter error (2).
      if (read_IdTable(mother.ExecId)==null) {
        mother.uLogError(head+" Canceled. ExecId="+mother.ExecId.ToString());
        return 3;
      }

      // first:comm split
      string targ;
      TripleStr kvPars=null;

      // kvPars stays null when comm is null or has no ':'. Both cases end in the return 2 below.
      if (comm!=null && comm.useLatter(':'))
      {
        kvPars = comm.get_elementValue_bsEsc(true);
      }
      if (kvPars==null) {
        mother.uLogError(head+" ? "+comm.String);
        return 2;
      }

      targ=kvPars.get2ndString_igC("src");
      string text=null;

      // src is a variable reference. If it cannot be resolved, the handler returns 2 without
      // logging an error.
      if (! mother.getStringValue(targ,ref text)) {
        return 2;
      } 
      if (KjString.isNOZLS(text)) {
        return 2;
      }
      mother.uLog(head+" src="+targ);

      // convMeta
      text= HttpAccess.convHtmlmetaToString(text);

      // Entity conversion runs after the meta conversion, so it sees the text the first step
      // already converted.
      if (mother.isFlagged(kvPars,"entity")) {
        text= KjTcpIp.webPageFormParams.convFromHtmlMetaToChar( text);
      }


      mother.uLog(head+" converted="+text);

      // finally, to the user
      if ((targ=kvPars.get2ndString_igC("O:text"))!=null) {

        // O:text is optional. Without it the converted text only reaches the log.
        KjMacro.varType targtype=KjMacro.varType.INVALID;

        object vHkey =mother.get_varHashkey( targ,out targtype);
        mother.setValue_fromString(text,vHkey,targtype);
      }

      return 0;
    }


    /// <summary>
    /// Sets "O:encType" to the detected text encoding of the src value and writes OK_PREFIX to the
    /// result variable. get_hkey_rslt does the parsing and result-variable lookup, and any non-zero
    /// status it gives is returned unchanged. An exception becomes NG_PREFIX plus the exception
    /// text, still with return 0.
    /// </summary>
    private int comm_html_getEncTypeString(KjMacro mother,KjString comm)
    {
      string head="[comm_html_getEncTypeString]"
        +"[Id="+mother.ExecId.ToString()+"]";

      // rslt
      TripleStr kvPars=null;
      object vHkey=null; KjMacro.varType varType=KjMacro.varType.INVALID;

      try {
        mother.uLog(head + KjString.str_Enter);
        int st=get_hkey_rslt(mother,comm,head,out kvPars,out vHkey,out varType);
        if (st!=0) {
          return st;
        }

        // ファイル判定
        string targ=kvPars.get2ndString_igC("src");
        string strf=null;
        // The return value is ignored. If the lookup fails, strf stays null and the emptiness
        // check below catches it.
        mother.getStringValue(targ,ref strf);
        if (KjString.isNOZLS(strf)) {
          mother.setValue_fromString(KjString.NG_PREFIX + " src= empty" ,vHkey,varType);
          return 0;
        }

        int ecodePageNo=0;

        // エンコード判定
        TextEnc.getEncodeInt(ref strf, out ecodePageNo,false);
        // getEncodeInt takes strf by ref. Whatever it leaves in strf is what goes to O:encType,
        // and the code page comes back through ecodePageNo.
        mother.uLog(head+" CodePage値="+ecodePageNo.ToString());

        // A negative code page means the encoding could not be detected. The name then falls back
        // to "UTF-8".
        if (ecodePageNo<0) {
          // エンコード判定不能
          strf="UTF-8";ecodePageNo= 65001;
        }


        mother.setValue_fromString(kvPars,"O:encType",strf);

        mother.setValue_fromString(KjString.OK_PREFIX, vHkey,varType);
        return 0;

      }
      catch ( Exception ex) {
        mother.setValue_fromString(KjString.NG_PREFIX + ex.ToString(), vHkey,varType);
        return 0;
      }
    }



    /// <summary>
    /// Writes the pixel width and height of the image file named by "src" into "O:width" and
    /// "O:height". Only the outputs that are actually named get a value. A missing src, a missing
    /// file or an unreadable image is reported as NG in the result variable with return 0. An
    /// exception is only logged, with return 2.
    /// </summary>
    private int comm_imgInfo(KjMacro mother,KjString comm)
    {
      string head="[comm_imgInfo]"
        +"[Id="+mother.ExecId.ToString()+"]";

      try {

        mother.uLog(head + KjString.str_Enter);

        TripleStr kvPars;
        object vHkey; KjMacro.varType varType;
        int st=get_hkey_rslt(mother,comm,head,out kvPars,out vHkey,out varType);

        if (st!=0) {
          return st;
        }

        string targ=null;

        // ファイル判定
        string f=null;
        // src:ファイルパスを、取得する。
        targ=kvPars.get2ndString_igC("src");

        // ファイル判定
        if  (!mother.getStringValue(targ, ref f)) {
          mother.uLogError(head
            +" ? src "+comm.String);
          mother.setValue_fromString(KjString.NG_PREFIX+"PARAM:? src=",vHkey,varType);

          return 0;
        }
        if  ( ! KjFile.Exists(f, true)) {
          mother.setValue_fromString(KjString.NG_PREFIX+"NoFile:"+f,vHkey,varType);
          return 0;
        }

        KjGraphics kg= new KjGraphics();

        int[] size = null;

        object vHkeyWidth = null;
        KjMacro.varType typeWidth;
        object vHkeyHeight = null;
        KjMacro.varType typheHeight;

        // O:width

        vHkeyWidth=mother.get_varHashkey(kvPars,"O:width",out typeWidth);
        // The while/break pair works as a one-pass if. size is shared with the height block below,
        // so the file is measured at most once and only if some output needs it.
        while (vHkeyWidth!=null) {
          if (size==null) {
            
            // get_imageSize returns null for a file it cannot read as an image. Otherwise size[0]
            // is the width and size[1] the height.
            size=kg.get_imageSize( f);
            if (size==null) {
              mother.setValue_fromString(KjString.NG_PREFIX+"BadFile:"+f,vHkey,varType);
              return 0;
            }
          }
          mother.setValue_fromLong(size[0],vHkeyWidth,typeWidth);
          break;
        }
        // O:height
        vHkeyHeight=mother.get_varHashkey(kvPars,"O:height",out typheHeight);
        while (vHkeyHeight!=null) {
          if (size==null) {
            size=kg.get_imageSize( f);
            if (size==null) {
              mother.setValue_fromString(KjString.NG_PREFIX+"BadFile:"+f,vHkey,varType);
              return 0;
            }
          }
          mother.setValue_fromLong(size[1],vHkeyHeight,typheHeight);
          break;
        }




        mother.uLog(head + KjString.str_End);
        return 0;
      }
      catch (System.Exception ex) {
        mother.uLogError(head + KjString.NGEX_PREFIX+ ex.ToString());
        return 2;
      }
    }


    /// <summary>
    /// Joins several image files into one new image, side by side when sideMode is true and stacked
    /// top to bottom otherwise. For example, images of 100x50, 80x60 and 120x40 give a 300x60
    /// canvas side by side, or 120x150 stacked. Each image sits at the top-left corner of its slot,
    /// so smaller images leave an empty strip. The result variable receives "OK: " plus the saved
    /// path, or an NG message.
    /// </summary>
    private int comm_imgConnect(KjMacro mother,KjString comm,bool sideMode)
    {
      string head="[comm_imgConnect]";


      try {
        if (read_IdTable(mother.ExecId)==null) {
          mother.uLogError(head+" Canceled. ExecId="+mother.ExecId.ToString());
          return 3;
        }

        // first:comm split

        string targ;
        TripleStr kvPars=null;

        if (comm!=null && comm.useLatter(':'))
        {
          kvPars = comm.get_elementValue_bsEsc(true);
        }
        if (kvPars==null) {
          mother.uLogError(head+" ? "+comm.String);
          return 2;
        }

        // O:Result
        object vHkey=null;
        KjMacro.varType typeV=KjMacro.varType.INVALID;
        if ((targ=kvPars.get2ndString_igC("O:result"))!=null) {

          vHkey =mother.get_varHashkey( targ,out typeV);
        }

        // idx_pre Index & type&kind pre search
        object hkey_idx;
        KjMacro.varType idPre;
        KjMacro.varKind idxSpecs; 
        // first seach:'files.Index'
        // second seach:'index'
        hkey_idx = mother.get_varPrefix_and_targetType(kvPars, "files.Index", out idPre,out idxSpecs,true);
        if (hkey_idx==null) {
          hkey_idx = mother.get_varPrefix_and_targetType(kvPars, "index", out idPre, out idxSpecs,true);
          if (hkey_idx==null) {
            // 0。整数指定。
            hkey_idx = 0L;
            idPre = KjMacro.varType.asValue;
            idxSpecs = KjMacro.varKind.Nonindexed;
          }
        }


        // 1. Files Count
        long cnt=0;

        targ = kvPars.get2ndString_igC("files.Count");
        mother.getLongValue(targ,ref cnt);
        // A missing or unreadable "files.Count" leaves cnt at 0, so it is rejected like an
        // explicit count below 1.
        if (cnt<1) {
          string erstr=KjString.NG_PREFIX+ "? count=, " +comm.String;
          mother.uLogError(head+erstr);
          mother.setValue_fromString(erstr,vHkey,typeV);
          return 0;
        }

        // 2. Files[]
        
        // 2.1 Files[] 格納配列:files
        string[] files=new string[cnt];

        // 2.2 Files[] 格納

        for ( int i = 0; i < cnt; i++) {

          // Per-file logging happens only when the low bit of idPre's numeric value is set.
          if (  ((int)idPre & 1) == 1) {
            mother.uLog(head+" pIdx_vType="+ idPre.ToString()
              +" imgidxKind="+ idxSpecs.ToString()
              +" hkey_imgIndex="+hkey_idx.ToString()
              +", i="+i.ToString());
          }
          files[i] = mother.getStoredValue_asString(idPre,idxSpecs,hkey_idx, i);    
        }

        // 3. Quality
        long quality=80;
        // Quality defaults to 80 when it is absent or not a number.
        targ = kvPars.get2ndString_igC("quality");
        if  (! mother.getLongValue(targ, ref quality)) {
          quality=80;
        }

        // 4. Destination
        string []dfInf;

        targ = kvPars.get2ndString_igC("dest");
        string dest=null;

        if  (! mother.getStringValue(targ, ref dest)) {
          dest="";
        }

        // 成形

        if (KjString.notNOZLS(dest)) {
          dfInf=KjFile.get_fInfStrings(dest);
        } else {
          dfInf=null;
        }

        // get_fInfStrings must give exactly three parts, used as directory, name and extension.
        // Anything else, including an empty dest, falls back to the working directory, a name made
        // from head plus the current time, and "jpg".
        if (dfInf==null || dfInf.Length!=3) {
          dfInf=new String[3];
          dfInf[0]=Env.WorkDir;
          dfInf[1]=head +
            KjTime.Now.ToString();
          dfInf[2]="jpg";
        }

        //  画像合成
        int max_w=0;
        int max_h=0;

        int sum_w=0;
        int sum_h=0;

        KjGraphics kg= new KjGraphics();

        // First pass: measure every file to size the canvas. A single unreadable file stops the
        // command before any bitmap is allocated.
        for ( int i = 0; i < files.Length; i++) {


          int[] size=kg.get_imageSize(files[i]);
          if (size!=null) {
            if (size[0]>max_w) {
              max_w=size[0];
            }
            if (size[1]>max_h) {
              max_h=size[1];
            }
            if (sideMode) {
              sum_w+=size[0];
            }
            else {
              sum_h+=size[1];
            }
          } else {
            string erstr=
              "NG: files["+i.ToString()+"] is BAD Imagefile, "+files[i];
            mother.uLogError(head+erstr);
            mother.setValue_fromString(erstr,vHkey,typeV);
            return 0;
          }
        }

        // Keeps a zero-sized canvas from reaching the Bitmap constructor.
        if (max_w<1 ||max_h<1) {
          string erstr=KjString.NG_PREFIX +"? Bad image file, " +comm.String;
          mother.uLogError(head+erstr );
          mother.setValue_fromString(erstr,vHkey,typeV);
          return 0;
        }

        // The summed axis comes from the loop above, and the cross axis is the largest image on
        // that axis.
        if (sideMode) {
          sum_h=max_h;
        }
        else {
          sum_w=max_w;
        }

        mother.uLog(head+" BaseImage is w="+sum_w.ToString()
          +", h="+sum_h.ToString());

        Bitmap baseImg=new Bitmap( sum_w, sum_h);
        try {
        Graphics g0=Graphics.FromImage(baseImg);
        try {

        int cur_X=0;
        int cur_Y=0;
        for ( int i = 0; i < files.Length; i++) {
          // Second pass: each file is opened again and measured again for its target rectangle. A
          // failed draw is ignored and leaves that slot blank, while the cursor still moves on.
          Bitmap baseImg1=new Bitmap(files[i]);

          int[] size=kg.get_imageSize(files[i]);
          Rectangle r_dist=
            new Rectangle(cur_X, cur_Y,size[0],size[1]);

          try {
            g0.DrawImage(baseImg1, r_dist,0,0,size[0],size[1]
              , System.Drawing.GraphicsUnit.Pixel);
          }
          catch {
            ;
          }
          try {
            baseImg1.Dispose();
          }
          catch {
            ;
          }

          // The cursor moves by this image's own size, not by the maximum, so images of different
          // sizes pack without gaps.
          if (sideMode) {
            cur_X+=size[0];
          } else {
            cur_Y+=size[1];
          }
        }
        } finally {
          g0.Dispose();
        }

        // saveImage returns a string, which is reported after "OK: " without further checks.
        string rstr=KjFormClassNs.KjFormCls.saveImage(baseImg,
          dfInf[0],dfInf[1],dfInf[2],quality);

        try {
          baseImg.Dispose();
        }
        catch {
          ;
        }

        mother.setValue_fromString("OK: "+rstr,vHkey,typeV);

        return 0;
        } finally {
          // The finally block also releases the canvas when saveImage or a draw step throws.
          baseImg.Dispose();
        }
      }
      catch (System.Exception ex) {
        mother.uLogError(head+ex.ToString());
      }

      // Reached only through the catch above, after the exception has been logged.
      return 2;
    }

    /// <summary>
    /// Saves a region of the "src" image to "dest". The region is given by xPos, yPos, width and
    /// height. The region can be placed on a new canvas (new_width, new_height, new_x, new_y) over
    /// a BackColor brush, with an optional colour matrix and inversion. A value of -1 means "not
    /// given" and is passed to KjGraphics.saveImagePartial like that. The returned path goes to the
    /// "O:rslt" variable.
    /// </summary>
    private int comm_img_savePartial(KjMacro mother,KjString comm) 
    {
      string head="[comm_img_savePartial]"
        +"[Id="+mother.ExecId.ToString()+"]";

      mother.uLog(head+KjString.str_Enter);

      if (read_IdTable(mother.ExecId)==null) {
        mother.uLogError(head+" Canceled. ExecId="+mother.ExecId.ToString());
        return 3;
      }

      // first:comm split

      string targ;
      TripleStr kvPars=null;

      if (comm!=null && comm.useLatter(':'))
      {
        kvPars = comm.get_elementValue_bsEsc(true);
      }
      if (kvPars==null) {
        mother.uLogError(head+" ? "+comm.String);
        return 2;
      }

      // O:Result
      object vHkey=null;
      KjMacro.varType typeV=KjMacro.varType.INVALID;
      if ((targ=kvPars.get2ndString_igC("O:rslt"))!=null) {

        vHkey =mother.get_varHashkey( targ,out typeV);
      }

      // Src
      targ=kvPars.get2ndString_igC("src");

      string strf=null;


      if (! mother.getStringValue(targ,ref strf)) {
        strf="";
      }

      // メッセージ表示: 上手くいかなかった時。
      if (!KjFile.Exists(strf,true)) {
        targ=KjString.NG_PREFIX
          +" ? file \"" + strf +"\" NotFound, "+comm.String;
        mother.uLogError(head+targ);
        mother.setValue_fromString(targ,vHkey,typeV);

        return 0;
      }



      // dest
      targ=kvPars.get2ndString_igC("dest");
      string dest=null;

      if (! mother.getStringValue(targ,ref dest)) {
        dest="";
      }
      if (KjString.isNOZLS(dest)) {
        targ=KjString.NG_PREFIX
          +" ? dest NOZLS, "+comm.String;
        mother.uLogError(head+targ);
        mother.setValue_fromString(targ,vHkey,typeV);

        return 0;
      }
      // Quality
      long quality=80;
      targ = kvPars.get2ndString_igC("quality");
      if  (! mother.getLongValue(targ, ref quality)) {
        quality=80;
      }

      // スキャン開始位置
      long xPos=0;
      long yPos=0;
      targ = kvPars.get2ndString_igC("xPos");
      if  (! mother.getLongValue(targ, ref xPos)) {
        xPos=0;
      }
      // Negative start positions are clamped to 0.
      if (xPos<0) xPos=0;

      targ = kvPars.get2ndString_igC("yPos");
      if  (! mother.getLongValue(targ, ref yPos)) {
        yPos=0;
      }
      if (yPos<0) yPos=0;

      // スキャン領域
      long w=-1;
      long h=-1;
      targ = kvPars.get2ndString_igC("width");
      if  (! mother.getLongValue(targ, ref w)) {
        w=-1;
      }
      // A width of 0 also becomes -1 here, which the height check below does not do.
      if (w<1) w=-1;

      targ = kvPars.get2ndString_igC("height");
      // A missing height becomes -1 as for width; a negative given value also becomes -1.
      if  (! mother.getLongValue(targ, ref h)) {
        h=-1;
      }
      if (h<0) h=-1;

      // フォーマット・領域
      long new_w=-1;
      long new_h=-1;
      targ = kvPars.get2ndString_igC("new_width");
      if  (! mother.getLongValue(targ, ref new_w)) {
        new_w=-1;
      }
      // New canvas sizes below 1 become -1, meaning "not given".
      if (new_w<1) new_w=-1;

      targ = kvPars.get2ndString_igC("new_height");
      if  (! mother.getLongValue(targ, ref new_h)) {
        new_h=-1;
      }
      if (new_h<1) new_h=-1;

      // Gradient brushes are sized to the new canvas, or to the crop size when the new size is not
      // given. If both are -1, Brush_fromString falls back to the source image size.
      Brush backBrush=null;
      targ=mother.getStrValue(kvPars,"BackColor");
      if (!KjString.isNOZLS(targ)) {
        int w1=(int)new_w;
        int h1=(int)new_h;
        if (w1<0)w1=(int)w;
        if (h1<0)h1=(int)h;
        backBrush=Brush_fromString(targ,w1,h1,strf);
      }

      // フォーマット・開始位置
      long new_X=0;
      long new_Y=0;
      targ = kvPars.get2ndString_igC("new_x");
      if  (! mother.getLongValue(targ, ref new_X)) {
        new_X=0;
      }
      // Offsets of 0 or below are treated the same way: the region is placed at 0.
      if (new_X<1) new_X=0;

      targ = kvPars.get2ndString_igC("new_y");
      if  (! mother.getLongValue(targ, ref new_Y)) {
        new_Y=0;
      }
      if (new_Y<1) new_Y=0;


      // 色調
      string[] strMatrix=null;
      targ=mother.getStrValue(kvPars,"colorMatrix");
      // colorMatrix is split on ";;" and the pieces are passed on as strings. The while/break
      // works as a one-pass if, and an empty split leaves strMatrix null.
      while (KjString.notNOZLS(targ)) {
        KjString ks=new KjString(targ);

        StringUtil su=ks.split_byStr(";;");

        if (su.Length<1) {
          break;
        }
        strMatrix=su.asStringArray;
        break;
      }

      bool cMatri_invert=false;
      if (mother.isFlagged(kvPars,"invert")) {
        cMatri_invert=true;
      }

      mother.uLog(head
        +" src="+strf
        +" dest="+dest
        +" x="+xPos.ToString()
        +" y="+yPos.ToString()
        +" w="+w.ToString()
        +" h="+h.ToString()
        +" quality="+quality.ToString());

      KjGraphics kg=new KjGraphics();
      kg.log=_log;

      string nwPath=kg.saveImagePartial(strf,dest,
        (int)xPos,(int)yPos,(int)w,(int)h,
        (int)new_w,(int)new_h,(int)new_X,(int)new_Y, backBrush,
        (int)quality, cMatri_invert, strMatrix);

      // Brushes.WhiteSmoke is the shared system brush that Brush_fromString returns on failure, so
      // it must not be disposed. Any brush created for this call is released once saving is done.
      if (backBrush!=null && !ReferenceEquals(backBrush,Brushes.WhiteSmoke)) {
        backBrush.Dispose();
      }

      mother.setValue_fromString(nwPath,vHkey,typeV);
      mother.uLog(head+" End, newf="+nwPath);

      return 0;
    }




    /// <summary>
    /// Draws a region of "image.fore" onto a region of "image.back" and saves the result under
    /// "dest". Both source files and a non-empty dest are required, and their absence is reported
    /// as NG with return 0. Region values default to 0 for x and y and to -1 for w and h.
    /// </summary>
    private int comm_imgDraw(KjMacro mother,KjString comm) 
    {
      string head="[comm_imgDraw]"
        +"[Id="+mother.ExecId.ToString()+"]";
      mother.uLog(head+KjString.str_Enter);

      if (read_IdTable(mother.ExecId)==null) {
        mother.uLogError(head+" Canceled. ExecId="+mother.ExecId.ToString());
        return 3;
      }

      // first:comm split

      string targ;
      TripleStr kvPars=null;

      if (comm!=null && comm.useLatter(':'))
      {
        kvPars = comm.get_elementValue_bsEsc(true);
      }
      if (kvPars==null) {
        mother.uLogError(head+" ? "+comm.String);
        return 2;
      }

      // O:Result
      object vHkey=null;
      KjMacro.varType typeV=KjMacro.varType.INVALID;
      if ((targ=kvPars.get2ndString_igC("O:rslt"))!=null) {

        vHkey =mother.get_varHashkey( targ,out typeV);
      }



      // image.back
      targ=kvPars.get2ndString_igC("image.back");

      string imgb=null;


      mother.getStringValue(targ,ref imgb);

      if (!KjFile.Exists(imgb,true)) {
        targ=KjString.NG_PREFIX
          +" ? NotFound, "+imgb;
        mother.uLogError(head+targ);
        mother.setValue_fromString(targ,vHkey,typeV);

        return 0;
      }


      // image.fore
      targ=kvPars.get2ndString_igC("image.fore");

      string imgf=null;

      mother.getStringValue(targ, ref imgf);


      if (!KjFile.Exists(imgf,true)) {
        targ=KjString.NG_PREFIX
          +" ? NotFound, "+imgf;
        mother.uLogError(head+targ);
        mother.setValue_fromString(targ,vHkey,typeV);

        return 0;
      }


      // dest
      targ=kvPars.get2ndString_igC("dest");
      string dest=null;

      if (! mother.getStringValue(targ,ref dest)) {
        dest="";
      }
      if (KjString.isNOZLS(dest)) {
        targ=KjString.NG_PREFIX
          +" ? dest NOZLS, "+comm.String;
        mother.uLogError(head+targ);
        mother.setValue_fromString(targ,vHkey,typeV);

        return 0;
      }



      // Each of the three dest parts is patched separately. A missing directory becomes the
      // desktop, an empty name becomes "Ex：Img.Draw" and an empty extension becomes "bmp".
      string[] diInf=KjFile.get_fInfStrings(dest);
      if (!KjDir.Exists(diInf[0],true)) {
        diInf[0]=KjDir.DesktopDirectory;
      }
      if (KjString.isNOZLS(diInf[1])) {
        diInf[1]="Ex：Img.Draw";
      }
      if (KjString.isNOZLS(diInf[2])) {
        diInf[2]="bmp";
      }

      // image.back part:  
      long x=0,y=0,w=-1,h=-1;

      targ=kvPars.get2ndString_igC("x");
      if (!mother.getLongValue(targ,ref x)) {
        x=0;
      }
      targ=kvPars.get2ndString_igC("y");
      if (!mother.getLongValue(targ,ref y)) {
        y=0;
      }

      targ=kvPars.get2ndString_igC("w");
      if (!mother.getLongValue(targ,ref w)) {
        w=-1;
      }
      targ=kvPars.get2ndString_igC("h");
      if (!mother.getLongValue(targ,ref h)) {
        h=-1;
      }

      // image.fore part:  
      long fx=0,fy=0,fw=-1,fh=-1;

      targ=kvPars.get2ndString_igC("image.fore.x");
      if (!mother.getLongValue(targ,ref fx)) {
        fx=0;
      }
      targ=kvPars.get2ndString_igC("image.fore.y");
      if (!mother.getLongValue(targ,ref fy)) {
        fy=0;
      }

      targ=kvPars.get2ndString_igC("image.fore.w");
      if (!mother.getLongValue(targ,ref fw)) {
        fw=-1;
      }
      targ=kvPars.get2ndString_igC("image.fore.h");
      if (!mother.getLongValue(targ,ref fh)) {
        fh=-1;
      }


      // Quality
      long quality=80;
      targ = kvPars.get2ndString_igC("quality");
      if  (! mother.getLongValue(targ, ref quality)) {
        quality=80;
      }

      mother.uLog(head
        +" img_back="+imgb
        +" dest="+dest
        +" x="+x.ToString()
        +" y="+y.ToString()
        +" w="+w.ToString()
        +" h="+h.ToString()

        );

      KjGraphics kg=new KjGraphics();
      kg.log=_log;

      string rsltPath=kg.overwriteImage(imgb,null, (int)x,(int)y,(int)w,(int)h, 
        imgf,null,(int)fx,(int)fy,(int)fw,(int)fh, diInf[0],diInf[1],diInf[2], quality);

      // overwriteImage reports failure as a string starting with "NG:", which is passed on
      // unchanged. Any other string is taken as the output path.
      if (rsltPath.StartsWith("NG:")) {
        mother.setValue_fromString(rsltPath, vHkey,typeV);
      } else {
        mother.setValue_fromString(KjString.OK_PREFIX+rsltPath, vHkey,typeV);
      }

      mother.uLog(head +" End, retv="+rsltPath);

      return 0;
    }

    /// <summary>
    /// Limits binary deserialization to System.Drawing.Color. Any other type name throws
    /// SerializationException, which Color_fromString catches and turns into its default.
    /// </summary>
    private sealed class ColorOnlyBinder : System.Runtime.Serialization.SerializationBinder {
      public override Type BindToType(string assemblyName, string typeName) {
        if (typeName == typeof(Color).FullName) {
          return typeof(Color);
        }
        throw new System.Runtime.Serialization.SerializationException("type not allowed: " + typeName);
      }
    }

    /// <summary>
    /// Accepts three forms. "#RRGGBB" hex gives, for example, R=255, G=128, B=0 from "#FF8000". An
    /// existing file gives a binary-serialized Color. Anything else is treated as a known colour
    /// name. Every failure, including a null str, gives def.
    /// </summary>
    private Color Color_fromString(string str, Color def) {
      try {
        // The while works as a breakable block. A hex pair outside 0–255 or one that cannot be
        // parsed drops through to the file and name lookup, not straight to def.
        while (str.Length == 7 && str[0] == '#') {
          int R = -1;
          if (!KjString.convToInteger32("0x" + str.Substring(1, 2), ref R)
            || R < 0 || R > 255) {
              break;
            }
          int G = -1;
          if (!KjString.convToInteger32("0x" + str.Substring(3, 2), ref G)
            || G < 0 || G > 255) {
              break;
            }
          int B = -1;
          if (!KjString.convToInteger32("0x" + str.Substring(5, 2), ref B)
            || B < 0 || B > 255) {
              break;
            }

          return Color.FromArgb(R, G, B);
        }

        if (KjFile.Exists(str,true)) {
          Color retv=def;
          System.IO.FileStream fs = null;
          try {
            System.Runtime.Serialization.IFormatter ift = 
              new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            ift.Binder = new ColorOnlyBinder();
            fs = new System.IO.FileStream(str, 
              System.IO.FileMode.Open);
            // Any failure to open or deserialize the file keeps retv at def.
            retv=(Color)ift.Deserialize(fs);

          } catch {
            // Ignore errors
          }
          try {
            if (fs!=null) fs.Close();
          } catch {
          }
          return retv;

        } else {
          Color col=Color.FromName(str);
          // For a name it does not know, Color.FromName gives zero RGB. A zero-RGB result
          // therefore counts as valid only when the text really is "black".
          if (    col.R==0
            &&  col.G==0
            &&  col.B==0) {
              if (str.Equals("black",StringComparison.OrdinalIgnoreCase)) {
                return col;
              }
              return def;
            }
          return col;
        }

      } catch {
        // Ignore errors
      }
      return def;
    }

    /// <summary>
    /// "grad:A→B;angle=..;w=..;h=.." gives a LinearGradientBrush from colour A to colour B over a
    /// w×h rectangle, with a default angle of 90. Any other text gives a SolidBrush. A colour that
    /// cannot be parsed becomes WhiteSmoke, and an exception returns the shared Brushes.WhiteSmoke.
    /// </summary>
    private Brush Brush_fromString(string str,
      int w,int h, string srcfile) {
        try {
          while(str.StartsWith("grad:",StringComparison.Ordinal)) {
            KjString ks=new KjString(str.Substring(5));
            // Without "→" the loop is left, and the whole text, "grad:" included, is parsed as a
            // single colour.
            if (!ks.Divide("→")) break;

            string say_A=ks.DivFormer;
            string say_B=null;
            string secondar=null;

            // The rest of the parsing works on the text after the arrow. Colour B is whatever
            // comes before the first ';'.
            ks.useLatter();

            if (ks.Divide(";")) {
              say_B=ks.DivFormer;
              secondar=ks.DivLatter;
            } else {
              say_B=ks.String;
              secondar=null;
            }

            // FirstProc:so we get "said" color and image_size;
            float angle=90;

            while (secondar!=null) {
              string[] details=null;
              char[] sep= new char[] {';'};
              // Keys are matched by prefix, without regard to case. Unknown entries are ignored,
              // and a number that cannot be parsed keeps the earlier value.
              details=secondar.Split(sep,StringSplitOptions.RemoveEmptyEntries);
              if (details==null||details.Length<1)  {
                break;
              }

              for ( int i=0;i<details.Length;i++) {
                if (details[i].StartsWith("angle=",StringComparison.OrdinalIgnoreCase)) {
                  try {
                    angle=Convert.ToSingle(details[i].Substring("angle=".Length));
                  } catch {
                  }
                }
                if (details[i].StartsWith("w=",StringComparison.OrdinalIgnoreCase)) {
                  try {
                    w=Convert.ToInt32(details[i].Substring("w=".Length));
                  } catch {
                  }
                }
                if (details[i].StartsWith("h=",StringComparison.OrdinalIgnoreCase)) {
                  try {
                    h=Convert.ToInt32(details[i].Substring("h=".Length));
                  } catch {
                  }
                }
              }
              break;
            }

            // If either size is negative, both are replaced by the src image size. So w=200 with
            // h=-1 and a 640x480 source gives 640x480. If the image cannot be read, each negative
            // side becomes 100.
            if (w<0 || h<0) {
              KjGraphics kg=new KjGraphics();
              int[] xx=kg.get_imageSize(srcfile);
              if (xx!=null) {
                w=xx[0];
                h=xx[1];
              }
            }

            if (w<0) w=100;
            if (h<0) h=100;

            Color col_A=Color_fromString(say_A,Color.WhiteSmoke);
            Color col_B=Color_fromString(say_B,Color.WhiteSmoke);

            Rectangle rct=new Rectangle(0,0,w,h);
            Brush gb=new System.Drawing.Drawing2D.LinearGradientBrush(rct,
              col_A,col_B,angle);

            return gb;
          }

          Color col_S=Color_fromString(str,Color.WhiteSmoke);

          Brush sb=new SolidBrush(col_S);

          return sb;

        }
        catch {
          // Ignore errors
        }
        // Fallback after any exception. The caller checks for this shared brush and does not
        // dispose it.
        return Brushes.WhiteSmoke;
    }

  }
}
