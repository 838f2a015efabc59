/*
 * Scans an HTML page, read from a file or given as text, for URLs and sorts them into image
 * entries and link entries, each with a referer. collect loads the text and hands it to
 * collect_inside, which strips script blocks, derives the server root and page directory from _url
 * or a base tag, then resolves meta content, img src, a href, link href and script src values into
 * absolute URLs. The clt_ fields are state that collect_inside sets before collectTags and addUrl
 * use them. collectImageUrls_fromSorce is a separate token-based pass into two hashtables, which
 * get_collectedImageUrls turns back into url and referer pairs.
 */
using System ;

using TorveNix ;

namespace KjTcpIp
{
    public class HttpUrlCollector
    {
        /// <summary>
        /// Resolves relative links and is the default referer; when it fails isNOZLS, a fallback
        /// URL is used for resolution and referers become the found URL plus .html.
        /// </summary>
        string _url ; // たとえば、元ページのURLが http://wwww.example.com/index.html
        /// <summary>
        /// A file path in file mode, but the HTML text itself after set_textMode.
        /// </summary>
        string _file;
        DbgLog _log;

        /// <summary>
        /// Set by collect_inside: host, scheme plus host plus slash, and the page directory with a
        /// trailing slash; they hold stale or null values until collect_inside has run.
        /// </summary>
        string clt_servName ;
        string clt_servPath ;
        string clt_urlDirPath ;

        string _mode ="file";

        /// <summary>
        /// Matched case-insensitively at the end of a URL; the video extensions mean those files
        /// are also treated as images by every check here.
        /// </summary>
        string[] _imgExts =
        { 	".jpeg",
			".jpg",
			".jpe",
			".gif",
			".png",
			".bmp",
			".tiff",	
			".tif",
			".mpeg",
			".mpg",
			".mov",
			".wmv",
			".flv"
		} ;

        public HttpUrlCollector(string url, string file)
        {
            _url = url ;
            _file = file ;
            _log = null;
        }

        /// <summary>
        /// Must be called before collect for _file to be taken as HTML text rather than a path.
        /// </summary>
        public void set_textMode()
        {
            _mode = "text";
        }

        /// <summary>
        /// Returns the number of new image entries added to su; new links go into linkUrls but are
        /// not counted. Both tables are created when null and handed back through ref. A missing
        /// file or contents failing isNOZLS return 0 before either table is created.
        /// </summary>
        public int collect(ref SSSutil su, ref SSSutil linkUrls)
        {
            string tag0 = "[collect]" ;
            string buf = null ;
            log(tag0 + KjString.str_Enter) ;

            if (_mode.Equals("file"))
            {
                if (! KjFile.Exists(ref _file, true))
                {
                    eLog(tag0 + " No file! " + _file, null/*xcp*/);
                    return (0) ;
                }
                // 元ファイルを load
                KjLog kjw = new KjLog(_file, false); // KjLog は、 log をセットすると、 close するときログに記録する.
                kjw.log = _log ;
                int defaultRecode = -1 ;
                buf = null ;
                string defaultCode = null ;
                kjw.readFileContents(ref buf, ref defaultCode, ref defaultRecode);
            }
            if (_mode.Equals("text"))
            {
                buf = _file ;
            }
            if (KjString.isNOZLS(buf))
            {
                log(tag0 + " No contents! " + _file);
                return (0) ;
            }
            if (su == null)
            {
                su = new SSSutil();
            }
            if (linkUrls == null)
            {
                linkUrls = new SSSutil();
            }
            // collect_inside needs a URL to split into host and directory, so an empty _url is
            // swapped here; collect_inside still tests _url itself when choosing referers.
            string url = _url ;
            if (KjString.isNOZLS(_url))
            {
                url = "http://www.example.com/dummy.html";
            }
            int n = collect_inside(buf, url, ref su, ref linkUrls);
            log(tag0 + KjString.str_End);
            return n ;
        }

        /// <summary>
        /// Removes each span from &lt;script up to and including &lt;/script&gt;, searching a
        /// lowercased copy so &lt;SCRIPT also matches while the kept text comes from the original.
        /// Example: for ab&lt;script&gt;x&lt;/script&gt;cd, pos1 = 2 appends ab, pos2 = 11 moves
        /// pos0 to 20, the next search finds nothing and appends cd, giving abcd. A null input
        /// returns an empty string.
        /// </summary>
        string collect_cutScript(string str)
        {
            if (str == null)
            {
                return ("") ;
            }
            string cmp = str.ToLower();
            int pos0 = 0 ;
            int pos1, pos2 ;
            System.Text.StringBuilder sb = new System.Text.StringBuilder(1024);
            while (pos0 < str.Length)
            {
                pos1 = cmp.IndexOf("<script", pos0);
                if (pos1 < 0)
                {
                    sb.Append(str.Substring(pos0));
                    break;
                }
                if (pos1 > pos0)
                {
                    sb.Append(str.Substring(pos0, pos1-pos0));
                    pos0 = pos1;
                }

                pos2 = cmp.IndexOf("</script>", pos0);
                if (pos2 < 0)
                {
                    // An opening tag with no closing tag drops everything from that tag to the end
                    // of the text.
                    break;
                }
                // 9 is the length of </script>, so scanning resumes just after the closing tag.
                pos0 = pos2 + 9;
            }
            return (sb.ToString());
        }

        /// <summary>
        /// Returns the count of new entries added to result by the meta pass and the four
        /// collectTags passes; linkUrls additions are not counted. The clt_ fields must be computed
        /// from httpUrl and any base tag before any value is resolved, which is why that work comes
        /// first.
        /// </summary>
        int collect_inside(string str, string httpUrl, ref SSSutil result, ref SSSutil linkUrls)
        {
            string tag0 = "[collect_inside]" ;
            log(tag0 + " Enter, httpUrl=" + httpUrl) ;

            if (httpUrl == null)
            {
                httpUrl = "" ;
            }

            // SCRIPT の挿入URLが無視できない場合があるので、とりあえず尻尾を切る
            str = collect_cutScript(str);

            string temp;

            bool isDummyUrl = false ;
            if ( KjString.isNOZLS(_url) )
            {
                isDummyUrl = true ;
            }
           
            string tp0 = "http://" ;
            if (httpUrl.IndexOf("tps://", 0, System.StringComparison.OrdinalIgnoreCase) > 0)
            {
                tp0 = "https://" ;
            }
            KjString tr = new KjString(httpUrl);
            // With the scheme dropped, the host is the part before the first slash, or the whole
            // remainder when there is no slash.
            if (tr.Divide("://", ""))
            {
                tr.useLatter();
            }
            string httpUrl2 = tr.String ;
            if (! tr.Divide("/", ""))
            {
                this.clt_servName = tr.String ;
                this.clt_servPath = tp0 + clt_servName + "/" ;
            }
            else
            {
                this.clt_servName = tr.DivFormer ;
                this.clt_servPath = tp0 + clt_servName + "/" ;
            }

            tr = new KjString(httpUrl2) ;
            // Cutting at '?' first keeps slashes inside a query string from moving the directory;
            // with no slash left, the directory is the server root.
            tr.useFormer('?');
            if (! tr.LastDivide("/", ""))
            {
                this.clt_urlDirPath = clt_servPath;
            }
            else
            {
                this.clt_urlDirPath = tp0 + tr.DivFormer + "/" ;
            }
            // http://www.example.com/fugafuga/index.html ならば、
            // servName は www.example.com
            // servPath は http://www.example.com/
            // urlDirPath は http://www.example.com/fugafuga/
            log(tag0 + " httpUrl=" + httpUrl + " servPath=" + clt_servPath
                + " urlDirPath=" + this.clt_urlDirPath);

            tr = new KjString(str);
            // Splits the text at angle brackets so each tag is an element that Xml_getTag can
            // search.
            StringUtil su = tr.splitBy_embracingChar_noEsc('<','>');

            int len = su.Length ;
            log(tag0 + " len=" + len);

            // ベースディレクトリを取得する
            // <base からはじめてなければいけないというか, <BASE は無いと思う
            temp = su.Xml_getTag("<base", true);
            // <base href="http://www.example.com/sample.html"> という書法です。<BASE> ではだめですね
            while (temp != null)
            {
                // Every path through this loop ends in break, so only the first base tag is
                // examined; the tag text is lowercased, so a servPath taken from it is lowercase
                // too.
                temp = temp.ToLower() ;
                KjString kjs = new KjString(temp) ;
                if (! kjs.Divide("href", ""))
                {
                    break ;
                }
                kjs.useLatter();
                kjs.Trim("", new char[]{' ', '\t'});
                if (! kjs.StartsWith("="))
                {
                    break ;
                }
                kjs.substring(1, true);
                kjs.Trim("", new char[]{' ', '\t'});
                log(tag0 + " href=後半 \"" + kjs.ToString() +"\" ");
                // A quoted value ends at its closing quote; with no closing quote it ends at the
                // first space, tab, slash or '>'.
                if (kjs.StartsWith("\""))
                {
                    kjs.substring(1, true);
                    if (kjs.Divide("\"", ""))
                    {
                        kjs.useFormer();// base=... は base="... だと、 "とおなじに見なす
                    }
                    else 
                    {
                        // 閉じ記号がないのでそのまま分否
                        StringUtil ktr = kjs.split(" \t/>", 100, false, false);
                        kjs = new KjString(ktr.getString(0)) ;
                    }
                }
                else
                {
                    // Unquoted values are cut at the first space, tab, slash or '>' as well.
                    StringUtil ktr = kjs.split(" \t/>", 100, false, false);
                    kjs = new KjString(ktr.getString(0)) ;
                }
                // "http://" が含まれないといけない。
                // また最後は、"/" で終わるならそのまま baseDir に代入するし、
                // それでないならば、最後に "/" を補足して代入する。
                temp = "http://" ;
                if (! kjs.StartsWith_igC(ref temp))
                {
                    break;
                }
                if (kjs.EndsWith_ssC("/"))
                {
                    clt_servPath = kjs.ToString() ;
                    break ;
                }
                // A trailing slash is added when missing so root-relative paths can be appended
                // directly.
                this.clt_servPath = kjs.ToString() + "/" ;
                log(tag0 + " Got base dir, servPath=\"" + clt_servPath + "\" ");
                break ;
            }

            int imgCount = 0 ; // result への登録を数えるだけ

            /* META処理 */
            log(tag0 + " META処理 開始");
            // META-TAGで、データをもっている部分がある<meta http-equiv="Set-Cookie" content=". . .">
            int pos0 = -1 ;
            int len0 = -1;
            StringUtil xsp1 =  su ;
            StringUtil xsp2 = null ;
            // xsp2 gives where the next <meta search starts, so each meta tag is visited once
            // until Xml_getTag returns null.
            for(; xsp1 != null ; xsp1 = xsp2)
            {
                temp = xsp1.Xml_getTag("<meta", true, out pos0, out xsp2, ref len0);
                if (temp == null)
                {
                    break ;
                }
                // <meta +hit temp + "> が存在して、 temp にその部分（の内じ）が格納される
                KjString kjm = new KjString("<meta" + temp );
                int pos1 = 0 ;
                // The inner loop ends once one content attribute is processed, image or not,
                // because every such path sets kjm to null.
                while (kjm != null)
                {
                    log(tag0 + " Check META-TAG, meTag=\"" + kjm.String + "\" pos0=" + pos1 );
                    int pos2 = kjm.indexOf_igC(pos1, "content");
                    if (pos2 < 0)
                    {
                        break ;
                    }
                    //  先行区切り探索: <meta content=". . ."> は有効だが、 <metacontent =... は無効とすること
                    bool hitcs = false;
                    // content counts only after whitespace, so text like metacontent is skipped by
                    // moving pos1 past the 7 letters of content.
                    if (kjm.isCharOfAny(pos2 - 1, " \t\r\n"))
                    {
                        hitcs = true ;
                    }
                    if (! hitcs)
                    {
                        pos1 = pos2 + 7;
                        continue ;
                    }
                    // An '=' must follow content with only spaces or tabs between; otherwise the
                    // search resumes after content.
                    int pos2x = kjm.StartsWithChar('=',pos2+7, " \t");
                    if (pos2x < 0)
                    {
                        pos1 = pos2 + 7;
                        continue ;
                    }
                    KjString okm = new KjString(kjm.substring(pos2x+1,false)) ;
                    if (! okm.TrimStart(new char[]{' ', '\t'}))
                    {
                        okm.String = null ;
                    }
                    okm.skipGet_oneWord_keyChars = " \t;><" ;
                    KjString okm2 = new KjString(okm.skipGet_oneWord(null, false, "")) ;
                    // When the word contains url= in any case, only what follows it is kept.
                    if (okm2.Divide_igC("url=", null))
                    {
                        okm2.useLatter(); // content=". . . url= ここを取得．
                    }
                    temp = okm2.String ;
                    if (okm.StartsWith("\""))
                    {
                        if (! okm.skipTo(1, '"'))
                        {
                            okm = new KjString(" >") ;
                        }
                        else
                        {
                            okm.substring(1,true);
                        }
                    }
                    else if (okm.skipTo(1, ' '))
                    {
                    }
                    else if (okm.skipTo(1, '\t'))
                    {
                    }
                    else
                    {
                        okm.skipTo(1, '>');
                    }
                    // 拡張型
                    string temp2 = isImage(ref temp);
                    if (temp2 != null)
                    {
                        //===ここから本題
                        if (temp.StartsWith("/"))
                        {
                            // Root-relative: the leading slash is dropped and clt_servPath
                            // prepended. In all four branches the referer is the suffix host when
                            // given, else the URL plus .html when _url fails isNOZLS, else _url; a
                            // URL already in Su0 is skipped inside the lock and not counted.
                            kjm = null ;
                            temp = clt_servPath + temp.Substring(1);
                            temp = HttpAccess.convHtmlmetaToString(temp);
                            result.mLock();
                            if (!result.Su0.Contains(temp))
                            {
                                // 絶対パスならば, "/" をとって、 serv -- dir に追加
                                if (temp2.Length > 0) //*.html とか．
                                {
                                    result.put_nM(temp, temp2, null);
                                }
                                else
                                {
                                    if (isDummyUrl)
                                    {
                                        result.put_nM(temp, temp + ".html", null);
                                    }
                                    else
                                    {
                                        result.put_nM(temp, this._url, null);
                                    }
                                }
                                imgCount++ ;
                            }
                            result.mUnlock();
                        }
                        else if (temp.StartsWith("./"))
                        {
                            // ./ relative: those two characters are replaced by the page
                            // directory.
                            kjm = null ;
                            temp = clt_urlDirPath + temp.Substring(2);
                            temp = HttpAccess.convHtmlmetaToString(temp);
                            result.mLock();
                            if (!result.Su0.Contains(temp)) 
                            {
                                // 相対パス 「./」　なら serv -- dir
                                if (temp2.Length > 0) //*.html とか．
                                {
                                    result.put_nM(temp, temp2, null);
                                }
                                else
                                {
                                    if (isDummyUrl)
                                    {
                                        result.put_nM(temp, temp + ".html", null);
                                    }
                                    else
                                    {
                                        result.put_nM(temp, this._url, null);
                                    }
                                }
                                imgCount++ ;
                            }
                            result.mUnlock();
                        }
                        else if (isFullUrl(temp))
                        {
                            // Already absolute with http or https, so only convHtmlmetaToString is
                            // applied.
                            kjm = null ;
                            temp = HttpAccess.convHtmlmetaToString(temp);
                            result.mLock();
                            if (!result.Su0.Contains(temp))
                            {
                                // http:// から始まる
                                // フルアドレスならそのまま dir追加
                                if (temp2.Length > 0) //*.html とか．
                                {
                                    result.put_nM(temp, temp2, null);
                                }
                                else
                                {
                                    if (isDummyUrl)
                                    {
                                        result.put_nM(temp, temp + ".html", null);
                                    }
                                    else
                                    {
                                        result.put_nM(temp, this._url, null);
                                    }
                                }
                                imgCount++ ;
                            }
                            result.mUnlock();
                        }
                        else
                        {
                            // Any other value is joined to the page directory; this branch does
                            // not call convHtmlmetaToString.
                            kjm = null ;
                            temp = clt_urlDirPath + temp;
                            result.mLock();
                            if (!result.Su0.Contains(temp))
                            {
                                // 名前のみなら urlDir 追加
                                if (temp2.Length > 0) //*.html とか．
                                {
                                    result.put_nM(temp, temp2, null);
                                }
                                else
                                {
                                    if (isDummyUrl)
                                    {
                                        result.put_nM(temp, temp + ".html", null);
                                    }
                                    else
                                    {
                                        result.put_nM(temp, this._url, null);
                                    }
                                }
                                imgCount++ ;
                            }
                            result.mUnlock();
                        }
                    }
                    else
                    {
                        kjm = null ;
                    }
                }
            }
            log(tag0 + " META処理 終了");

            //====+++IMG TAG ここから始める
            imgCount += collectTags(su, "img", "src", ref result, ref linkUrls);
            // A-TAG
            imgCount += collectTags(su, "a", "href", ref result, ref linkUrls);
            // LINK-TAG
            imgCount += collectTags(su, "link", "href", ref result, ref linkUrls);
            // SCRIPT
            imgCount += collectTags(su, "script", "src", ref result, ref linkUrls);

            //====+++IMG TAG ここまで

            
            log(tag0 + " End, imgCount=" + imgCount);
            return (imgCount) ;
        }

        bool isFullUrl(string url)
        {
            try {
                if (url.StartsWith("http://", System.StringComparison.OrdinalIgnoreCase))
                {
                    return (true) ;
                }
                if (url.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase))
                {
                    return (true) ;
                }
            }
            catch
            {
            }
            return (false) ;
        }

        /// <summary>
        /// Applies the meta pass's four resolution cases to one tag and attribute, such as img and
        /// src, handing each absolute URL to addUrl. Returns how many calls added a new image
        /// entry; an exception stops the scan, is logged, and the count so far is returned.
        /// </summary>
        int collectTags(StringUtil su, string tagName, string attrName, ref SSSutil imgs, ref SSSutil dest )
        {
            string tag0 = "[collectTags][" + tagName + "][" + attrName + "]" ;
            string buf;
            int imgCount = 0 ;
            try {
                log(tag0 + KjString.str_Enter) ;
                bool stat = false ;
                int pos0 = -1 ;
                int len0 = -1;
                StringUtil xsp1 = su ;
                StringUtil xsp2 = null ;
                for(; xsp1 != null ; xsp1 = xsp2)
                {
                    buf = xsp1.Xml_getTag("<" + tagName, true, out pos0, out xsp2, ref len0);
                    if (buf == null)
                    {
                        break ;
                    }
                    if (_log != null)
                    {
                        log(tag0 + " Xml_getTag() returned " + buf);
                    }
                    // The key includes '=', so srcset= does not contain src= and is not taken for
                    // it.
                    string ft = attrName + "=";
                    KjString kj = null ;
                    KjString kj2 = null ;
                    stat = get_Url_and_Referer(buf, ft , ref kj, ref kj2);
                    if (stat)
                    {
                        if (_log != null)
                        {
                            log(tag0 + " Check tgUrl=" + kj.String +", refUrl=" + kj2.String );
                        }

                        // Root-relative, ./ relative, absolute, or a bare name joined to the page
                        // directory, in that order of testing.
                        if (kj.StartsWith("/"))
                        {
                            buf = clt_servPath + kj.substring(1);
                            buf = HttpAccess.convHtmlmetaToString(buf);
                            stat = addUrl(buf, kj2.String, tagName, ref imgs, ref dest);
                            if (stat)
                            {
                                imgCount++ ;
                            }
                        }
                        else if (kj.StartsWith("./"))
                        {
                            buf = clt_urlDirPath + kj.substring(2);
                            buf = HttpAccess.convHtmlmetaToString(buf);
                            stat = addUrl(buf, kj2.String, tagName, ref imgs, ref dest);
                            if (stat)
                            {
                                imgCount++ ;
                            }
                        }
                        else if (isFullUrl(kj.String))
                        {
                            buf = HttpAccess.convHtmlmetaToString(kj.String);
                            stat = addUrl(buf, kj2.String, tagName, ref imgs, ref dest);
                            if (stat)
                            {
                                imgCount++ ;
                            }
                        }
                        else
                        {
                            buf = clt_urlDirPath + kj.String ;
                            buf = HttpAccess.convHtmlmetaToString(buf);
                            stat = addUrl(buf, kj2.String, tagName, ref imgs, ref dest);
                            if (stat)
                            {
                                imgCount++ ;
                            }
                        }
                    } // if (stat)
                }
                log(tag0 + " End, retv=" + imgCount);
                return (imgCount) ;
            }
            catch (Exception ex)
            {
                eLog(tag0, ex);
            }
            return (imgCount) ;
        }

        /// <summary>
        /// Image URLs go into imgs with referer and tagName, and true means a new entry. Every
        /// other URL goes into links; then, if removing its last extension leaves an image URL
        /// (x.png.html becomes x.png), that shorter URL is also added to imgs. Only imgs additions
        /// return true. Each Contains check and its put run between mLock and mUnlock.
        /// </summary>
        bool addUrl(string url, string referer, string tagName, ref SSSutil imgs, ref SSSutil links)
        {
            bool stat = false;

            try {
                if (isImage(url))
                {
                    imgs.mLock();
                    if (!imgs.Su0.Contains(url))
                    {
                        imgs.put_nM(url, referer, tagName);
                        stat = true ;
                    }
                    imgs.mUnlock();
                    return (stat);
                }

                // link url 
                links.mLock();
                if (! links.Su0.Contains(url))
                {
                    links.put_nM(url, referer, tagName);
                }
                links.mUnlock();
                
                KjString ts = new KjString(url);
                // Without a dot there is no extension to strip, so the URL is only a link.
                if (! ts.LastDivide(".", null))
                {
                    return (false) ;
                }
                if (! isImage(ts.DivFormer))
                {
                    return (false) ;
                }
                imgs.mLock();
                if (! imgs.Su0.Contains(ts.DivFormer) )
                {
                    imgs.put_nM(ts.DivFormer, ts.String, tagName);
                    stat = true ;
                }
                imgs.mUnlock();
                return (stat);
            }
            catch
            {
            }
            return (false);

        }

        bool get_Url_and_Referer(string src, string attrib, ref KjString rcUrl, ref KjString refUrl)
        {
            string tag0 = "[get_Url_and_Referer][" + attrib + "]" ;
            try {
                if (_log != null)
                {
                    log(tag0 + KjString.str_Enter);
                }
                // url="hogehoge" の url を切り出す.
                rcUrl = new KjString(src);

                if (! rcUrl.DivideKey_igC(attrib) )
                {
                    return (false) ;
                }
                rcUrl.useLatter() ;
                // The value stops at a space, tab, semicolon or angle bracket.
                rcUrl.skipGet_oneWord_keyChars = " \t;><";
                rcUrl.skipGet_oneWord(KjString.SpCrLfString, false, null, true);
                if (rcUrl.isNull)
                {
                    return (false) ;
                }
                if (_log != null)
                {
                    log(tag0 + " attrib-value is: " + rcUrl.String);
                }
                // 例: <a href="index.html(base=//www.example.com)">Index</a>
                if (! rcUrl.Divide("(base=//", null) )
                {
                    if (KjString.isNOZLS(_url))
                    {
                        refUrl = new KjString(rcUrl.String + ".html") ;
                    }
                    else
                    {
                        refUrl = new KjString(_url) ;
                    }
                }
                else
                {
                    refUrl = new KjString("http://" + rcUrl.DivLatter );
                    refUrl.trim(KjString.SpCrLfString  ,true);
                    if (refUrl.get_Item(-1) == ')')
                    {
                        refUrl.trimTail(1, null, true);
                    }
                    rcUrl.useFormer();
                    rcUrl.trim(KjString.SpCrLfString  ,true);
                }
                return (true) ;
            }
            catch
            {
                /* index out of bound etc... */
            }
            return (false) ;
        }

        /// <summary>
        /// Web Image を、画像だと決めつけないで、切り出そう．
        /// src="img/but_0.gif(base=//www.example.com" という書き方もある。
        /// str は、捨てられるので、 ref パラメタにした
        /// image でなかったら (string)nullを返す.
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        string isImage(ref string str)
        {
            if (str == null)
            {
                str = "" ;
                return (null) ;
            }
            // Tries the value as is, then again without its last extension, so a.png.html matches
            // as a.png and str is left as a.png.
            string temp = _isImage(ref str);
            if (temp != null)
            {
                return (temp) ;
            }

            KjString kjs = new KjString(str);
            if (! kjs.LastDivide(".", null))
            {
                return (null) ;
            }
            str = kjs.DivFormer ;
            temp = _isImage(ref str);
            if (temp != null)
            {
                return (temp);
            }
            return (null);
        }

        string _isImage(ref string str)
        {
            string buf = "" ;
            try {
                KjString urlHd = new KjString(str);
                if (urlHd.Divide("(base=//", null))
                {
                    if (! urlHd.isNOZLS_divLatter)
                    {
                        buf = "http://" + urlHd.DivLatter ;
                    }
                    urlHd.useFormer();
                    str = urlHd.String ;
                }
                for(int i=0; i<_imgExts.Length; i++)
                {
                    if (urlHd.EndsWith_igC(_imgExts[i]))
                    {
                        return (buf) ;
                    }
                }
            }
            catch
            {
                /* index out of bound etc... */
            }
            return (null);
        }

        /// <summary>
        /// A plain extension test; a null str throws inside the try and yields false.
        /// </summary>
        bool isImage(string str)
        {
            try {
                for(int i=0; i<_imgExts.Length; i++)
                {
                    if (str.EndsWith(_imgExts[i], System.StringComparison.OrdinalIgnoreCase))
                    {
                        return (true) ;
                    }
                }
            }
            catch
            {
                /* index out of bound etc... */
            }
            return (false) ;
        }

        /// <summary>
        /// 【拡張型】
        /// sss.png.html の形で、冗長なファイル名を作っているのを検出する.
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        string isWrappedImageUrl(string url, params string[] tails)
        {
            // Tails are tried in the order given, each against every extension. With .html, .htm
            // and .cgi, a.jpg.htm fails on .html, matches .jpg plus .htm, and returns a.jpg. A
            // null url yields null.
            try {
                for(int j=0; j<tails.Length; j++)
                {
                    for(int i=0; i<_imgExts.Length; i++)
                    {
                        if (url.EndsWith(_imgExts[i] + tails[j], System.StringComparison.OrdinalIgnoreCase))
                        {
                            return (url.Substring(0, url.Length - tails[j].Length));
                        }
                    }
                }
                return (null);
            }
            catch 
            {
            }
            return (null);
        }

        /// <summary>
        /// 拡張子から img url であるか否かを判定する
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        bool isImageUrl(string url)
        {
            // The same extension test as isImage(string), used by the token-based pass.
            try {
                for(int i=0; i<_imgExts.Length; i++)
                {
                    if (url.EndsWith(_imgExts[i], System.StringComparison.OrdinalIgnoreCase))
                    {
                        return (true);
                    }
                }
                return (false) ;
            }
            catch
            {
                /* index out of bound etc... */
            }
            return (false) ;
        }

        public bool collectImageUrls_fromSorce(string src,
                ref System.Collections.Hashtable imgs, ref System.Collections.Hashtable oths)
        {
            string tag0 = "[collectImageUrls_fromSorce]" ;
            try {
                log(tag0 + KjString.str_Enter);
                if (imgs == null)
                {
                    imgs = new System.Collections.Hashtable();
                }
                if (oths == null)
                {
                    oths = new System.Collections.Hashtable();
                }

                // とりあえず、スペースと、ダブルクォートと, < と > 区切りにすると、
                // いろんなタグが分離できる.
                // その中の http:// 始まりだけ取り出してきて、 img と 他に分ける.

                char[] ch = (" \t\u3000\"'\r\n<>").ToCharArray();
                string[] arr = src.Split(ch, int.MaxValue, System.StringSplitOptions.RemoveEmptyEntries);
                // ここでは、 Path だけ出す
                for(int i=0; i<arr.Length; i++)
                {
                    string url2 = _url ;
                    if (arr[i].IndexOf("(base=//") > 0 && arr[i].EndsWith(")"))
                    {
                        KjString ts = new KjString(arr[i]);
                        ts.Divide("(base=//", null);
                        arr[i] = ts.DivFormer ;
                        ts.useLatter();
                        ts.trimTail(1, null, true);
                        url2 = "http://" + ts.String ;
                    }


                    bool toBreak;

                    toBreak = false ;
                    if (arr[i].IndexOf("://") >= 0)
                    {
                        toBreak = true ;
                    } else if (arr[i].StartsWith("www.", System.StringComparison.OrdinalIgnoreCase))
                    {
                        toBreak = true ;
                    }
                    if (toBreak)
                    {
                        if (! arr[i].StartsWith("http://", System.StringComparison.OrdinalIgnoreCase)
                                &&
                            ! arr[i].StartsWith("https://", System.StringComparison.OrdinalIgnoreCase))
                        {
                            if (arr[i].StartsWith("ttp://", System.StringComparison.OrdinalIgnoreCase))
                            {
                                arr[i] = "h" + arr[i];
                            }
                            else if (arr[i].StartsWith("ttps://", System.StringComparison.OrdinalIgnoreCase))
                            {
                                arr[i] = "h" + arr[i];
                            }
                            else
                            {
                                KjString kjs = new KjString(arr[i]);
                                if (kjs.Divide("://", null))
                                {
                                    arr[i] = "http://" + kjs.DivLatter ;
                                }
                                else
                                {
                                    arr[i] = "http://" + arr[i];
                                }
                            }
                        }
                        string urlPlusRefUrl = KjString.yinyangPack(new string[]{ arr[i] , url2 });
                        // Image extensions go only into imgs.
                        if (isImageUrl(arr[i]))
                        {
                            try {
                                imgs.Add(urlPlusRefUrl, null);
                            }
                            catch 
                            {
                            }
                            log(tag0 + " ImageUrl " + arr[i]);
                            continue ;
                        }
                        // そうでないなら, img と決める前に、 isWrappedImageUrl で確認しよう
                        string temp7 = arr[i];
                        // A wrapped name such as a.png.html adds a.png to imgs with the full token
                        // as referer, then falls through, so the .html token also goes into oths
                        // below.
                        string xx = isWrappedImageUrl(temp7, ".html", ".htm", ".cgi");
                        if (xx != null)
                        {
                            try {
                                imgs.Add(KjString.yinyangPack(new string[]{xx, arr[i]}),
                                        null);
                            }
                            catch 
                            {
                            }
                            log(tag0 + " WrappedImageUrl " + arr[i]);
                        }

                        // html と htm では，自動的に imgs に登録しない.
						bool isDocument = false ;
                        // .html, .htm and .txt go only into oths; any other URL is unclassified
                        // and goes into both tables.
                        if (arr[i].EndsWith(".html",System.StringComparison.OrdinalIgnoreCase))
                        {
                            isDocument = true;
                        }
                        else if (arr[i].EndsWith(".htm",System.StringComparison.OrdinalIgnoreCase))
                        {
                            isDocument = true;
                        }
						else if (arr[i].EndsWith(".txt",System.StringComparison.OrdinalIgnoreCase))
						{
							isDocument = true ;
						}
                        if (isDocument)
                        {
                            try {
                                oths.Add(urlPlusRefUrl, null);
                            }
                            catch 
                            {
                            }
                            log(tag0 + " DocumentUrl " + arr[i]);
                            continue ;
                        }
                        try {
                            imgs.Add(urlPlusRefUrl, null);
                        }
                        catch 
                        {
                        }
                        try {
							oths.Add(urlPlusRefUrl, null);
                        }
                        catch 
                        {
                        }
                        log(tag0 + " UnknownUrl " + arr[i]);
                        continue ;
                    }
                }
                return (true) ;
            }
            catch
            {
            }
            return (false) ;
        }

        /// <summary>
        /// Unpacks each yinyangPack key into a url and referer pair appended to the result. Keys
        /// that are not strings or fail notNOZLS are skipped. A null table throws inside the try
        /// and yields an empty result, and an exception partway returns the pairs appended so far.
        /// </summary>
        public SSSutil get_collectedImageUrls(System.Collections.Hashtable infos)
        {
            SSSutil su = new SSSutil();
            try {
                foreach(object key0 in infos.Keys)
                {
                    string key = key0 as string ;
                    if (KjString.notNOZLS(key))
                    {
                        string[] stk = KjString.yinyangUnpack(key);
                        su.putAtLast_nM(stk[0], stk[1], null);
                    }
                }
            }
            catch 
            {
            }
            return (su) ;
        }

        #region DBG

        /// <summary>
        /// Logging stays off until this is given a non-null log; the helpers check _log before
        /// writing.
        /// </summary>
        public void set_log(DbgLog log)
        {
            this._log = log ;
            if (log != null)
            {
                this.log("[LOGGING START] _url=" + _url + " _file=" + _file);
            }
        }


        private void log(string str)
        {
            if (_log == null)
            {
                return ;
            }
            _log.wLog("[HttpUrlCollector]" + str);
        }

        /// <summary>
        /// When ex is given, its text is written on a separate line after the message.
        /// </summary>
        private void eLog(string str, Exception ex)
        {
            if (_log == null)
            {
                return ;
            }
            _log.wLog("[!][HttpUrlCollector]" + str);
            if (ex != null)
            {
                _log.wLog(" Exception Inf:" + ex.ToString());
            }
        }

        #endregion
    }
}
