/*
 * Parses a saved HTTP response file and turns its body into a named file. The constructor reads
 * the file, finds the end of the headers at a CRLFCRLF or else a LFLF, and records the body
 * offset. AnalyzeHeader then fills the status code, Content-Length, encodings, content type and
 * charset. dechunk_and_unzip passes the body through up to three stages: dechunking, decompression
 * via the static unGzip, or a plain copy past the header. It then renames the result to
 * dir\midName.ext. unGzip picks zlib, gzip or raw deflate and writes the decompressed bytes to a
 * work file.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

using TorveNix;
using KjTcpIp;
using KjString = TorveNix.KjString;

namespace RenvoTix {
  public class HttpDataConvert {
    /// <summary>
    /// Header text before the blank line, decoded as UTF-8; stays null when no separator is found.
    /// </summary>
    string _headers;

    public int    httpReplyCode;
    public string contentEncoding;
    public string transferEncoding;
    public string charset;
    public string contentType;

    string _srcfile;
    string _workDir;
    DbgLog _log;
    void log(string str) {
      if (_log != null) {_log.wLog("[HttpDataConvert]"+str);}
    }
    void eLog(string str) {
      if (_log != null) {_log.wLog("[!][HttpDataConvert]"+str);}
    }

    /// <summary>
    /// Byte offset of the body in _srcfile; -1 when no separator was found, which makes
    /// getBodyLength return -2 and dechunk_and_unzip fail.
    /// </summary>
    int _bodyPos = -1;
    /// <summary>
    /// Stays -1 unless a Content-Length header parses to a value.
    /// </summary>
    public int contentLength = -1;
    public HttpDataConvert(string srcfile, string workDir, DbgLog log) {
      _srcfile = srcfile;
      _workDir = workDir;
      _log     = log;
      byte[] src = KjLog.readBinFile(srcfile, 10000);
      if (src == null || src.Length < 1) {return;}
      KjByte kb = new KjByte(src);
      int hSep;

      // CRLFCRLF is tried first and the body starts 4 bytes after it, so a separator at 120 gives
      // a body at 124; the LfLf fallback adds 2 instead.
      hSep = kb.indexOf(KjByte.CrLfCrLf, 0);
      if (hSep >= 0) {
        _headers = kb.getAsUtf8(0, hSep);
        _bodyPos = hSep + 4;
        AnalyzeHeader();
        return;
      }
      hSep = kb.indexOf(KjByte.LfLf, 0);
      if (hSep >= 0) {
        _headers = kb.getAsUtf8(0, hSep);
        _bodyPos = hSep + 2;
        AnalyzeHeader();
        return;
      }
    }

    /// <summary>
    /// Length is file size minus _bodyPos, e.g. 1124 - 124 = 1000. It returns -1 when the size is
    /// unreadable, -2 without a header and -3 on an exception.
    /// </summary>
    public int getBodyLength() {
      try {
        long len = KjFile.Size(_srcfile);
        if (len < 0) {return -1;}
        if (_bodyPos < 0) {return -2;}
        return (int)(len - _bodyPos);
      } catch {}
      return -3;
    }

    /// <summary>
    /// Each header is searched with a leading "\n", so a match must begin a line and the status
    /// line is never taken as a header. The value runs up to the next CRLF.
    /// </summary>
    void AnalyzeHeader() {
      string hdr = "[AnalyzeHeader]";
      try {
        string tmp;
        KjString ks = new KjString(_headers);
        int k = ks.indexOf_igC(0, "\nContent-Length:", false);
        if (k >= 0) {
          // 16 is the length of "\nContent-Length:", so k lands just after the colon; 18, 19 and
          // 14 below do the same for their headers.
          k += 16;
          tmp = ks.substringUntil(k, "\r\n", null, true);
          KjString cl = new KjString(tmp);
          cl.Trim(null, ' ', '\t');
          if (!cl.convertToInt32_hyper(ref contentLength)) {
            eLog(hdr + " Content-Lengthヘッダ読み取りエラー");
            goto em;
          }
          // A negative parsed value is logged as unreadable; the em label only ends this block.
          if (contentLength >= 0) {
            log(hdr + " Content-Length=" + contentLength);
            goto em;
          }
          eLog(hdr + " Content-Length: Found, but cannot read!");
        em:;
        }
        tmp = ks.substringUntil(0, "\r\n", null, true);
        KjString bs = new KjString(tmp);
        bs.useLatter(' ');
        bs.convertToInt32_hyper(ref httpReplyCode);
        // Encoding values are trimmed and lowercased, so the later comparisons in this class only
        // need lowercase text.
        k = ks.indexOf_igC(0, "\nContent-Encoding:", false);
        if (k >= 0) {
          k += 18;
          tmp = ks.substringUntil(k, "\r\n", null, true);
          KjString ce = new KjString(tmp);
          ce.Trim(null, ' ', '\t');
          ce.ToLower();
          contentEncoding = ce.String;
        }
        k = ks.indexOf_igC(0, "\nTransfer-Encoding:", false);
        if (k >= 0) {
          k += 19;
          tmp = ks.substringUntil(k, "\r\n", null, true);
          KjString ce = new KjString(tmp);
          ce.Trim(null, ' ', '\t');
          ce.ToLower();
          transferEncoding = ce.String;
        }
        // A failure here is logged and ends analysis; Content-Type is the last step, so nothing
        // else is skipped.
        try {
          k = ks.indexOf_igC(0, "\nContent-Type:", false);
          if (k >= 0) {
            k += 14;
            tmp = ks.substringUntil(k, "\r\n", null, true);

            int k2 = -1;
            // A charset parameter is taken from the Content-Type line up to the next ';', with
            // spaces, tabs and quotes trimmed. The 8 added next skips "charset=".
            if ((k2 = tmp.IndexOf("charset=", 0, StringComparison.OrdinalIgnoreCase)) >= 0) {
              k2 += 8;
              KjString cs = new KjString(tmp.Substring(k2));
              cs.useFormer(';');
              cs.Trim("", ' ', '\t', '"', '\'');
              cs.ToLower();
              charset = cs.String;
            }

            // The media type is the text before the first ';', so "Text/HTML; charset=UTF-8" gives
            // contentType "text/html" and charset "utf-8".
            KjString cType = new KjString(tmp);
            cType.useFormer(';');
            cType.Trim("", ' ', '\t');
            cType.ToLower();
            contentType = cType.String;

            log(hdr + " contentType=" + contentType +", charset=" + charset);
          }
        } catch (Exception e) {
          eLog(hdr + e.ToString());
          return;
        }

      } catch (Exception e) {eLog(hdr + e.ToString());}
    }

    /// <summary>
    /// True only when the whole value is "chunked"; a list such as "gzip, chunked" gives false.
    /// </summary>
    public bool isChunked {
      get {
        if (transferEncoding == null) {return false;}
        if (transferEncoding.Equals("chunked", StringComparison.OrdinalIgnoreCase)) {return true;}
        return false;
      }
    }

    /// <summary>
    /// Returns the OK prefix with destfile set to dir\midName.ext, or an NG-prefixed error. After
    /// each stage, a destfile with content makes later stages read it from offset 0 instead of
    /// _srcfile at bodyPos.
    /// </summary>
    public string dechunk_and_unzip(string dir, string midName, out string destfile) {
      string fnc = "[dechunk_and_unzip]";
      destfile = "";

      string err;
      string err_pfx;

      try {
        log(fnc + KjString.str_Enter);

        if (_bodyPos < 0) {err_pfx = KjString.NG_PREFIX + " ? _bodyPos"; goto lErr;}
        int bodyPos = _bodyPos;
        if (bodyPos < 0) {bodyPos = 0;}
        // If isNOZLS(midName) holds, the name defaults to "unGzip".
        if (KjString.isNOZLS(midName)) {midName = "unGzip";}

        if (isChunked) {
          log(fnc + " deChunking...");
          deChunker dC = new deChunker(_log);
          // The result is only logged; whether destfile has content decides what follows.
          err = dC.dechunkFile(_srcfile, bodyPos, _workDir, out destfile);
          eLog(fnc + " dechunkFile() returned "+ err);
        }
        if (KjFile.Size(destfile) > 0) {bodyPos = 0;}

        int cmpr = 0;
        if (contentEncoding != null) {
          // Only "gzip" or "deflate" triggers decompression; any other encoding leaves the body to
          // the raw copy below.
          if (contentEncoding.Equals("gzip") || contentEncoding.Equals("deflate")) {
            cmpr = -1;
          }
          if (cmpr == -1) {
            log(fnc + " unGzipping...");
            string destf = "";
            // bodyPos > 0 means no dechunked file exists, so _srcfile is decompressed with the
            // header skipped; otherwise the dechunked file is read from its start.
            if (bodyPos > 0) {
              err = unGzip(CompressType.unknown, null, _srcfile, bodyPos, _workDir, midName, out destf, _log);
            } else {
              err = unGzip(CompressType.unknown, null, destfile, 0      , _workDir, midName, out destf, _log);
            }
            destfile = destf;
            if (KjString.isNG_prefixed(err)) {eLog(fnc + " unGzip() returned "+ err);}
          }
        }
        if (KjFile.Size(destfile) > 0) {bodyPos = 0;}

        // Neither stage produced a file, so the bytes past the header are copied to a "tmp" work
        // file. The first loop reads and discards bodyPos bytes in pieces of at most 5000, e.g.
        // 12000 becomes 5000, 5000 and 2000. The second loop copies the rest.
        if (bodyPos > 0) {
          byte[] tmp = new byte[5000];
          KjLog rlog = new KjLog(_srcfile, false);
          rlog.readBin_open();
          int pz = 0; //to position
          while (pz < bodyPos) {
            int sz = bodyPos - pz;
            if (sz > tmp.Length) {sz = tmp.Length;}
            int rs = rlog.readBin_read(sz, ref tmp);
            if (rs < 1) {break;}
            pz += rs;
          }
          KjLog log2 = new KjLog(_workDir, fnc, 0, "tmp");
          log2.writeBin_open(true);
          for (;;) {
            int rs = rlog.readBin_read(tmp.Length, ref tmp);
            if (rs < 1) {break;}
            log2.writeBin_one(tmp, rs);
          }

          rlog.Close();
          log2.Close();
          destfile = log2.FileName;
        }

        if (!KjFile.Exists(destfile, true)) {
          err_pfx = KjString.NG_PREFIX + "NOFILE:"; goto lErr;
        }
        //ファイル名は、midName.extで確定
        string dest = dir+"\\"+midName+"."+MailAnalyze.get_fileExtension(contentType);
        err = KjFile.Rename(destfile, dest, true);
        if (KjString.isNG_prefixed(err)) {err_pfx = err; goto lErr;}
        destfile = dest;

        log(fnc + KjString.str_End);
        return KjString.OK_PREFIX;
      } catch(Exception e) {eLog(fnc + e.ToString()); err_pfx = KjString.NG_PREFIX + e.ToString();}
      lErr:
      return err_pfx;
    }

    /// <summary>
    /// unknown makes unGzip detect the format from the data itself.
    /// </summary>
    public enum CompressType {
      unknown = 1,
      Deflate = 1851,
      Zlib    = 1950,
      Gzip    = 1952,
    }

    /// <summary>
    /// Decompresses src, or alt_srcfile when src is null, starting skip bytes in. The output goes
    /// to a new "bin" work file named from midName, and its path is returned after OK_PREFIX and
    /// set in destfile.
    /// </summary>
    public static string unGzip(CompressType cpType, byte[] src, string alt_srcfile, int skip, string workDir, string midName, out string destfile, DbgLog dbglog) {
      string fnc = "[unGzip]";
      destfile = "";
      if (dbglog != null) {dbglog.wLog(fnc + " Enter, ungzip_file=" + alt_srcfile);}
      if (KjString.isNOZLS(midName)) {midName = "unGzip";}

      KjLog l = new KjLog(workDir, midName, 0, "bin");
      if (!l.writeBin_open(true)) {return KjString.NG_PREFIX + " Cannot w-open";}

      long maxm;
      // A caller-supplied src skips both the size limit and the check that data remains past skip.
      if (src == null) {
        maxm = 3145728;
        if (KjFile.Size(alt_srcfile) < maxm) {src = KjLog.readBinFile(alt_srcfile);}
        // A file of 3 MiB or more leaves src null and is read through the FileStream branch, so
        // its size is checked against skip instead.
        if (src == null ? KjFile.Size(alt_srcfile) <= skip : src.Length <= skip) {l.Close(); return KjString.NG_PREFIX + " ? " + alt_srcfile;}
      }

      MemoryStream m = null;
      FileStream m2  = null;
      if (src != null) {
        if (dbglog != null) {dbglog.wLog(fnc + " MemoryStream Mode");}
        KjByte t = new KjByte(src, src.Length);
        t.StartPos = skip;
        m = t.getAsMemoryStream(0);
        m.Seek(0, SeekOrigin.Begin);
      } else {
        if (dbglog != null) {dbglog.wLog(fnc + " FileStream Mode");}
        try {
          m2 = new FileStream(alt_srcfile, FileMode.Open, FileAccess.Read);
        } catch(Exception e) {
          l.Close(); return KjString.NG_PREFIX + e.ToString();
        }
        // The skip bytes are read and then Seek sets the position explicitly, whatever count Read
        // returned.
        if (skip > 0) {
          byte[] tmp = new byte[skip];
          try {
            m2.Read(tmp, 0, skip);
          } catch {}
        }
        m2.Seek(skip, SeekOrigin.Begin);
      }

      // With an unknown type the format is guessed from the first two bytes: 0x78 with a valid zlib
      // header check means zlib and a leading 0x1F means gzip. Anything else, including a read error, is treated as raw
      // deflate.
      if (cpType == CompressType.unknown) {
        //memStream/FileStreamの先頭から判定する
        try {
          byte[] front2ch = new byte[2];
          // After peeking, each stream is put back at its starting point: 0 for the memory stream,
          // skip for the file stream.
          if (m  != null) {m.Read(front2ch, 0, 2);  m.Seek( 0, SeekOrigin.Begin);}
          if (m2 != null) {m2.Read(front2ch, 0, 2); m2.Seek(skip, SeekOrigin.Begin);}
          // A leading 0xED 0xBD pair selects raw deflate directly.
          if (front2ch[0] == 0xed && front2ch[1] == 0xbd) {
            cpType = CompressType.Deflate;
            goto decideCpType;
          }
          // The first two bytes, read as a big-endian number, must be a multiple of 31; e.g. 0x78
          // 0x9C gives 30876 = 31 × 996.
          if (front2ch[0] == 0x78 && (front2ch[0] * 256 + front2ch[1]) % 31 == 0) {
            cpType = CompressType.Zlib;
            goto decideCpType;
          }
          if (front2ch[0] == 0x1f) {
            cpType = CompressType.Gzip;
            goto decideCpType;
          }
        } catch{}
        cpType = CompressType.Deflate;
      }
  decideCpType:

      if (cpType == CompressType.Zlib) {
        if (dbglog != null) {dbglog.wLog(fnc + " ZLIB(RFC1950) Mode");}
    #region ZLIB
        DeflateStream s = null;
        // The zlib header is skipped first because DeflateStream reads raw deflate data only.
        if (m != null) {s = new DeflateStream(HttpAccess.skipZlibHeader(m), CompressionMode.Decompress);}
        else           {s = new DeflateStream(HttpAccess.skipZlibHeader(m2), CompressionMode.Decompress);}
        byte[] bSrc = new byte[4096];
        try {
        for (;;) {
          int rs = s.Read(bSrc, 0, 4096);
          if (rs == 0) {break;}
          if (rs < 0) {
            if (dbglog != null) {dbglog.wLog(fnc + KjString.NG_PREFIX + " inStream.Read() returned " + rs);}
            break;
          }
          l.writeBin_one(bSrc, rs);
        }
        } catch { l.Close(); throw; }
    #endregion
      }

      else if (cpType == CompressType.Gzip) {
        if (dbglog != null) {dbglog.wLog(fnc + " GZIP(RFC1952) Mode");}
    #region GZIP
        GZipStream gs = null;
        if (m != null) {gs = new GZipStream(m, CompressionMode.Decompress);}
        else           {gs = new GZipStream(m2, CompressionMode.Decompress);}
        byte[] bSrc = new byte[4096];
        try {
        for (;;) {
          int rs = gs.Read(bSrc, 0, 4096);
          if (rs == 0) {break;}
          if (rs < 0) {
            if (dbglog != null) {dbglog.wLog(fnc + KjString.NG_PREFIX + " s.Read() returned " + rs);}
            break;
          }
          l.writeBin_one(bSrc, rs);
        }
        } catch { l.Close(); throw; }
    #endregion
      }

      else {
        if (dbglog != null) {dbglog.wLog(fnc + " EDBD(RFC1951 deflate) Mode");}
    #region DEFLATE
        DeflateStream s = null;
        // Testing src is the same as testing m, since m is set exactly when src is non-null.
        if (src != null) {s = new DeflateStream(m, CompressionMode.Decompress, false);}
        else {s = new DeflateStream(m2, CompressionMode.Decompress, false);}
        byte[] bSrc = new byte[4096];
        // A read exception is logged and treated as end of data, so partial output is still
        // returned with OK_PREFIX.
        for (;;) {
          int rs = 0;
          try {
            rs = s.Read(bSrc, 0, 4096);
          } catch(Exception e) {
            if (dbglog != null) {dbglog.wLog(fnc + KjString.NG_PREFIX + e.ToString());}
          }
          if (rs < 1) {
            if (rs < 0) {
              if (dbglog != null) {dbglog.wLog(fnc + KjString.NG_PREFIX + " Read() returned " + rs);}
            }
            break;
          }
          l.writeBin_one(bSrc, rs);
        }
    #endregion
      }
      l.Close();
      destfile = l.FileName;
      if (dbglog != null) {dbglog.wLog(fnc + " End, " + l.FileName);}
      return KjString.OK_PREFIX + l.FileName;
    }
  }
}
