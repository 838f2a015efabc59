/*
 * Rewrites relative link targets in HTML text into absolute URLs. resolve takes the source as text
 * or as a file path, which it can auto-detect. It flattens line breaks and tabs to spaces and
 * splits the text on '<' and '>'. A base tag's href, if found, replaces the constructor's base
 * URL. resolve then runs convLink for each element/attribute pair: a href, script src, img src,
 * link href, form action, input src and iframe src. Errors go to the optional DbgLog, and resolve
 * returns null on failure.
 */
using System;
using TorveNix;
using KjTcpIp;
using System.Windows.Forms;

namespace KjMacroExNs
{
  /// <summary>
  /// 絶対リンクへ変換用に使用
  /// </summary>
  public class ResolveHtmlRelLink
  {

    #region - Любое debug сообщение будет выводиться на log диалоговом окне
    private DbgLog _log;
    /// <summary>
    /// Любое debug сообщение будет выводиться на log диалоговом окне
    /// </summary>
    public DbgLog Log { set { _log = value; } }
    /// <summary>
    /// Does nothing until a DbgLog is assigned through Log.
    /// </summary>
    private void log(string str)
    {
      if (_log == null) return;
      _log.wLog("[ResolveHtmlRelLink]" + str);
    }
    /// <summary>
    /// Same as log, but marks the entry with "[!]" as an error.
    /// </summary>
    private void eLog(string str)
    {
      if (_log == null) return;
      _log.wLog("[!][ResolveHtmlRelLink]" + str);
    }
    #endregion

    #region ctor
    /// <summary>
    /// src は、ファイル名にすることが出来ます。
    /// </summary>
    public ResolveHtmlRelLink(string src, string baseUrl)
    {
      // A null source becomes empty so that the Length check in resolve can run.
      if (src == null) src = "";
      _src = src;
      _baseUrl = baseUrl;
    }
    private string _src;
    private string _baseUrl;
    #endregion

    #region メソッド
    /// <param name="rcMode">true なら、変換後のURLに baseURL を付記する</param>
    public StringUtil resolve(SrcMode mode, string encType, bool rcMode)
    {
      StringUtil rt = null;
      try
      {
        if (mode == SrcMode.AutoDetect)
        {
          // ファイルシステムにアクセスするため、長さを短くして、スピードディレイを縮める
          if (_src.Length < 1024 && TorveNix.KjFile.Exists(_src, true))
          {
            mode = SrcMode.isFile;
          }
          else
          {
            mode = SrcMode.isString;
          }
        }
        // After this read, _src holds the file contents rather than the path, so a later resolve
        // call on the same instance works on that text.
        if (mode == SrcMode.isFile)
        {
          _src = KjLog.readFile2(_src, encType, "\r\n", false);
          if (_src == null) _src = "";
        }

        KjString ksSrc = new KjString(_src);
        // "\r\n" is replaced before "\r" and "\n" so that a CRLF pair becomes one space. The
        // spaces let convLink's check for a space after the element name and its " attr=" search
        // match tags that are broken across lines or use tabs.
        ksSrc.Replace("\r\n", " ", true);
        ksSrc.Replace("\r", " ", true);
        ksSrc.Replace("\n", " ", true);
        ksSrc.Replace("\t", " ", true);
        rt = ksSrc.splitBy_embracingChar_noEsc('<', '>');
        // A base tag overrides the constructor URL, and the new value stays in _baseUrl for later
        // calls.
        string strBase = getUrl_baseTag(rt);
        if (strBase != null)
        {
          _baseUrl = strBase;
        }
        convLink(ref rt, "<a", "href", _baseUrl, rcMode);
        convLink(ref rt, "<script", "src", _baseUrl, rcMode);
        convLink(ref rt, "<img", "src", _baseUrl, rcMode);
        convLink(ref rt, "<link", "href", _baseUrl, rcMode);
        convLink(ref rt, "<form", "action", _baseUrl, rcMode);
        convLink(ref rt, "<input", "src", _baseUrl, rcMode);
        convLink(ref rt, "<iframe", "src", _baseUrl, rcMode);
        return rt;
      }
      catch (Exception ex)
      {
        // Any exception is logged and turns into a null result.
        eLog("[resolve]" + ex.ToString());
      }
      return null;
    }

    /// <summary>
    /// 相対記入パスで記入された箇所を、絶対パスに変換する。
    /// </summary>
    /// <param name="su">対象となる文字列</param>
    /// <param name="elem">対象となるHTML素因</param>
    /// <param name="attr">対象となるHTML素因の属性</param>
    /// <param name="baseUrl">相対パスを補完するために開いているドキュメントの絶対パス</param>
    /// <param name="rcMode">true なら、変換後のURLに baseUrl を付記する</param>
    private void convLink(ref StringUtil su, string elem, string attr, string baseUrl, bool rcMode)
    {
      string preLog = "[convLink][" + elem + "][" + attr + "]";
      string tmp = null;
      KjString rcFirst = null;
      try
      {
        log(preLog + " Enter, baseUrl=" + baseUrl);

        if (rcMode)
        {
          rcFirst = new KjString(baseUrl);
          if (rcFirst.Divide("://", ""))
          {
            rcFirst.useLatter();
          }
        }
        StringUtil me = su;
        StringUtil fetched_next = null;
        int fetchedIndex = -1;
        for (; me != null; me = fetched_next)
        {
          me.fetchNext(ref fetchedIndex, ref tmp, ref fetched_next);
          // The walk stops when no further segment text is fetched.
          if (tmp == null) break;

          // The prefix match ignores case. The space check below rejects longer names, so "<abbr"
          // fails for "<a" because tmp[2] is 'b'. A segment equal to elem throws on the index and
          // leaves ch as '\0'.
          if (tmp.StartsWith(elem, StringComparison.OrdinalIgnoreCase))
          {
            log(preLog + " tmp=" + tmp);
            char ch = '\0';
            try { ch = tmp[elem.Length]; }
            catch { }
            if (ch != '\0' && ch == ' ')
            {
              int ii = KjString.indexOf_igC(tmp, 0, " ", attr, "=");
              if (ii < 0) continue;
              // Taking ii as the start of the name, ii_next is the first character after '='. In '
              // href="p.html"' with 'h' at 3, ii_next is 8, the quote.
              int ii_next = ii + attr.Length + 1;
              ch = '\0';
              try { ch = tmp[ii_next]; }
              catch { }
              if (ch == '\0') continue;
              int ii_end = -1;
              // Quoted values start after the quote and end before the matching one (9 to 15
              // above, length 6). Unquoted values end at the next space or '>'.
              if (ch == '\"')
              {
                ii_next++;
                try
                {
                  ii_end = tmp.IndexOf('\"', ii_next);
                }
                catch { }
              }
              else if (ch == '\'')
              {
                ii_next++;
                try
                {
                  ii_end = tmp.IndexOf('\'', ii_next);
                }
                catch { }
              }
              else
              {
                char[] chs = { ' ', '>' };
                try
                {
                  ii_end = tmp.IndexOfAny(chs, ii_next + 1);
                }
                catch { }
              }

              // Without a closing delimiter the segment is left unchanged.
              if (ii_end < 0) continue;
              int ii_len = ii_end - ii_next;
              string prv, aft, absUrl;
              // prv keeps the opening quote and aft starts at the closing delimiter, so the
              // original quoting survives the replacement.
              prv = tmp.Substring(0, ii_next);
              aft = tmp.Substring(ii_end);
              absUrl = KjTcpIp.HttpAccess.createURL(baseUrl, tmp.Substring(ii_next, ii_len));
              if (rcMode)
              {
                absUrl += "(base=//" + rcFirst.String + ")";
              }
              log(preLog + " tmp=" + tmp + "\r\nprv=" + prv + "\r\naft=" + aft + "\r\nabsUrl=" + absUrl);
              fetched_next.replaceOneByLocalIndex(fetchedIndex, prv + absUrl + aft);
            }
          }
        }
        log(preLog + KjString.str_End);
      }
      catch (Exception ex)
      {
        // Segments already rewritten before an exception stay rewritten.
        eLog(preLog + ex.ToString());
      }
    }

    /// <summary>
    /// Baseタグ(のhref)を解釈し、なければ、nullを返す。
    /// </summary>
    static public string getUrl_baseTag(StringUtil su)
    {
      try
      {
        string tmp = null;

        // Looks for a segment starting with "<base ", ignoring case.
        int ii = su.getIndex_cmp("<base ", StringUtil.cmpMode.igC | StringUtil.cmpMode.startWith, ref tmp);
        if (ii == su.NullIndex) return null;
        if (tmp == null) return null;
        if (tmp.Length < 23) return null;
        // The attribute name is found in any case, so the returned base URL keeps its case.
        string tmp2;
        KjString kst = new KjString(tmp);
        if (!kst.Divide_igC("href", "")) return null;

        kst.useLatter();
        kst.Trim("", new char[] { ' ', '\t' });

        // Only spaces or tabs may sit between href and '='.
        if (!kst.StartsWith("=")) return null;
        kst.substring(1, true);
        kst.Trim("", new char[] { ' ', '\t' });

        // A quoted value is cut at its closing quote. An unquoted one has trailing spaces, tabs,
        // '/' and '>' trimmed.
        if (kst.StartsWith("\""))
        {
          tmp2 = kst.substringUntil(1, "\"", null, false);
          kst.String = tmp2;
          kst.Trim(null, new char[] { ' ', '\t' });
        }
        else
        {
          kst.Trim(null, new char[] { ' ', '\t', '/', '>' });
        }

        tmp2 = "http://";
        if (!kst.StartsWith_igC(ref tmp2)) return null;
        string rt = "";
        if (kst.EndsWith_ssC("/"))
        {
          rt = kst.String;
        }
        else
        {
          rt = kst.String + "/";
        }
        return rt;
      }
      catch
      {
        // Any exception while parsing means no base URL.
        return null;
      }
    }
    #endregion

    #region SrcMode
    /// <summary>
    /// AutoDetect is turned into isFile or isString inside resolve.
    /// </summary>
    public enum SrcMode
    {
      isFile = 1,
      isString = 2,
      AutoDetect = 3
    }
    #endregion
  }
}
