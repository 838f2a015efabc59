/*
 * Searches for images matching a keyword on a background thread and reports what it found through
 * an event. getImages stores the trimmed keyword and limit and starts getImages_th, which calls
 * getOnePage repeatedly with a growing start offset. Each page is fetched over HTTP, following
 * relocations, and is parsed for image URL, source-page URL and thumbnail URL. When a page has no
 * "/imgres?" links, getOnePage2 reads its dyn.Img script calls instead. Every hit goes into the
 * shared _collection, _subInfo and _collectInfo, which GoogleImageEndEventArgs hands to
 * subscribers at the end; nothing here resets them between searches.
 */
using System;
using TorveNix;
using KjTcpIp;

namespace RenvoTix {
	public class ElvaTo_getImages {
		private Form1 _form1;
		private TorveNix.DbgLog _log;
		/// <summary>
		/// Never read here; it is only passed back unchanged in every GoogleImageEndEventArgs.
		/// </summary>
		private object _userInfo;
		public delegate void GoogleImageEndEventHandler(object sender, GoogleImageEndEventArgs e);
		public event GoogleImageEndEventHandler OnGoogleImageEndEvHandler;
		public void addEv_OnGoogleImageEnd(GoogleImageEndEventHandler hdr) { OnGoogleImageEndEvHandler += hdr; }
		public void remEv_OnGoogleImageEnd(GoogleImageEndEventHandler hdr) { OnGoogleImageEndEvHandler -= hdr; }
		protected void OnGoogleImageEnd(GoogleImageEndEventArgs e) {
			// Runs on the worker thread from getImages_th, not the caller's thread.
			if( OnGoogleImageEndEvHandler!=null ) OnGoogleImageEndEvHandler(this, e);
		}
		public ElvaTo_getImages(Form1 f1, object userInfo, SSSutil collectInfo) {
			_form1 = f1;
			_log = f1.Log;
			_userInfo = userInfo;
			_collectInfo = collectInfo;
		}
		/// <summary>
		/// Replaces the logger taken from Form1 in the constructor and writes a start marker to it.
		/// </summary>
		public void set_log(DbgLog s) { _log=s; log("[LOGGING START]"); }
		private void log(string str) { if( _log==null ) return; _log.wLog("[ElvaTo_getImages]"+str); }
		private void eLog(string str) { if( _log==null ) return; _log.wLog("[!][ElvaTo_getImages]"+str); }
		//
		//	<<<===  ここから Googleイメージ検索(キーワード文字列)***************
		//
		private string _keyword;
		private int _maxCount;
		/// <summary>
		/// Returns true as soon as the worker thread starts, and false when the trimmed keyword is
		/// NOZLS or the thread can't be created. Results arrive only through
		/// OnGoogleImageEndEvHandler.
		/// </summary>
		public bool getImages(string keyword, int count) {
			KjString ks = new KjString(keyword);
			ks.Trim(null, KjString.SpCrLfChars);
			if( ks.NOZLS ) return false;
			_keyword = ks.String;	// Here, not "UTF-8 encoded String"
			_maxCount = count;
			try {
				System.Threading.Thread theTh = new System.Threading.Thread(
									new System.Threading.ThreadStart(getImages_th));
				if( theTh==null ) return false;
				theTh.IsBackground = true;
				theTh.Start();
				return true;
			}
			catch {
				return false;
			}
		}
		private void getImages_th() {
			string th = "[getImages_th][max="+_maxCount+"]";
			int imagesN, imagesT;
			imagesT = 0;
			try {
				log(th+KjString.str_Enter);
				KjString kTmp;
				kTmp = new KjString(_keyword);
				kTmp.Trim(null, KjString.SpCrLfChars);
				GoogleImageEndEventArgs e2;
				// Still raises the end event, with a null collection, so subscribers learn the
				// search ended.
				if( kTmp.NOZLS ) {
					e2 = new GoogleImageEndEventArgs(null, _collectInfo, null, _keyword, _userInfo);
					OnGoogleImageEnd(e2);
					eLog(th+" key NOZLS");
					return;
				}
				// Pages until one yields fewer than 10 items or the total reaches _maxCount. With
				// _maxCount 50 and 20 items per page, imagesT goes 20, 40, 60 and the loop stops.
				// A short last page isn't added to imagesT, but its items are already in
				// _collection.
				while(true) {
					imagesN = getOnePage(kTmp.String, imagesT);
					if( imagesN<10 ) {
						log(th+" Got "+imagesN+" items, Exit loop");
						break;
					}
					imagesT += imagesN;
					if( imagesT>=_maxCount ) {
						log(th+" Total "+imagesT+" items, Exit loop");
						break;
					}
				}
				e2 = new GoogleImageEndEventArgs(_collection , _collectInfo, _subInfo, _keyword, _userInfo);
				OnGoogleImageEnd(e2);
			}
			catch( Exception e ) {
				eLog(th+e.ToString());
			}
			log(th+KjString.str_End);
		}
		private TorveNix.TripleStr _collection = null;
		private TorveNix.SSSutil _collectInfo = null;
		private TorveNix.TripleStr _subInfo = null;
		//	8回試行するだけ
		private int getOnePage(string keyword, int index) {
			string newUrl;
			string th = "[getOnePage]["+keyword+"]";
			int i;
			int imageCount = 0;
			KjTcpIp.HttpAccess ha = null;
			// Created on the first page only, so later pages and later searches on this instance
			// append to the same lists.
			if( _collection==null ) {
				_collection = new TripleStr(0);
				_subInfo = new TripleStr(0);
			}
			//  Keyword -> UTF-8 encoded -> URL encoded
			KjString ks = new KjString(keyword);
			ks.UrlEncodeX("utf-8", false, null, false, null);
			if( _form1.DebugNow) log(th+" Url-encoded as \""+ks.String+"\"");
			string httpGetUrl;
			// start is the number of items already counted, so each request asks for the next page
			// of results.
			httpGetUrl = "http://images.google.co.jp/images?"+
							"q="+ks.String+
							"&start="+index+
							"&filter=0&safe=off";
			// At most 8 requests. A null from isRelocated(3) means the page is final. An empty
			// string retries the same URL, and any other value becomes the next URL.
			for(i=0; i<8; i++) {			// try until 8 times
				if( KjString.isNOZLS(httpGetUrl) ) {
					eLog(th+" httpUrl is NOZLS!");
					return 0;
				}
				ha = new KjTcpIp.HttpAccess(null, httpGetUrl, null,
											false, _form1.Colors.WorkDir);
				ha.log = _log;
				ha.minimumWaitMsec = 20000;
				string host;
				int port;
				bool proxy;
				_form1.PROXY.getServer(httpGetUrl, out host, out port, out proxy);
				bool absURI = false;
				if( !ha.init_getHeader(host, port, _form1.PROXY.AbsoluteURI, absURI) ) {
					eLog(th+" init_header() failed.");
					return 0;
				}
				if( !ha.getWebPage(60, 1, proxy) ) {		// wait until 60sec & ReadLine()
					eLog(th+" getWebPage() failed, 60[sec] Timeout!");
					return 0;
				}
				if( (newUrl = ha.isRelocated(3))==null )
					break;
				if( newUrl.Length>0 )
					httpGetUrl = newUrl;
			}
			//	A thumbnail has a pair (<a href=/imgres?imgurl=...imgrefurl=...>)
			//  Get all thumbnails "<a href=/imgres?imgurl=...imgrefurl=...>"
			if( _form1.DebugNow )
				log(th+" Got web page");
			// With DebugNow set, the raw page is also written to an html file in WorkDir.
			KjString content = new KjString(ha.PageTextBody);
			if( _form1.DebugNow) {
				KjLog p2;
				p2 = new KjLog(_form1.Colors.WorkDir, "ElvaTo_getImages", 0, "html");
				p2.writeText_openAfresh("UTF-8", false);
				p2.writeText_noCRLF(content.String);
				p2.Close();
			}
			int pPos = 0;
			string urlOfImage;
			string find;
			for(;;) {				// get all images
				find = "/imgres?";
				if( (pPos = content.indexOf_igC(pPos, find))<0 ) break;
				pPos += find.Length;
				// Stepping back one character leaves pPos on the '?', so get_HttpGetParam can
				// match "?imgurl=".
				pPos--;						// before '?'
				urlOfImage = get_HttpGetParam(content, pPos, "imgurl");
				// pPos has already moved past "/imgres", so continuing resumes the search from the
				// next link.
				if( urlOfImage==null ) continue;
				if( _form1.DebugNow)
					log(th+" imgUrl="+urlOfImage);
				string srcPageUrl;
				srcPageUrl = get_HttpGetParam(content, pPos, "imgrefurl");
				if( srcPageUrl==null ) continue;
				if( _form1.DebugNow)
					log(th+" pageUrl="+srcPageUrl);
				pPos = content.indexOf_igC(pPos, "<img ");
				if( pPos<0 ) break;			//  get <img src=...>
				pPos = content.indexOf_igC(pPos, " src=");
				if( pPos<0) break;
				pPos += " src=".Length;
				// An optional opening quote is skipped. The URL runs until a space, tab, quote,
				// '>' or line break.
				if( content[pPos]=='"' ) pPos ++;
				string snlUrl = content.substringUntil(pPos, " \t\">\r\n", null, false);
				if( _form1.DebugNow )
					log(th+" snlUrl(raw)="+snlUrl);
				if( snlUrl==null ) snlUrl = "";
				pPos += snlUrl.Length;
				// A relative thumbnail path is joined to the image host.
				snlUrl = HttpAccess.createURL("http://images.google.co.jp", snlUrl);
				if( _form1.DebugNow )
					log(th+" snlUrl(full)="+snlUrl);
				int idxG;
				// The index returned here keys the matching _subInfo entry. Links from this HTML
				// form get an empty caption.
				idxG = _collection.add_nM(urlOfImage, srcPageUrl, snlUrl);
				if( _form1.DebugNow)
					log(th+" _collection.add_nM("+urlOfImage+", "+srcPageUrl+", "+snlUrl+") returned "+idxG);
				if( _collectInfo!=null )
					_collectInfo.put_nM(urlOfImage, srcPageUrl, null);
				_subInfo.addNS_nM(idxG, "");
				imageCount++;
			}
			if( _form1.DebugNow) log(th+" count="+imageCount);
			//  <<<=============== New type of Google image site
			if( imageCount<1 ) {
				imageCount += getOnePage2(content);
				if( _form1.DebugNow) log(th+" dyn.Img, count="+imageCount);
			}
			return imageCount;
		}
		private string get_HttpGetParam(KjString src, int sPos, string key) {
			try {
				string find = null;
				int pos = -1;
				find = "?"+key+"=";
				if( (pos = src.indexOf_igC(sPos, find)) < 0 ) {
					find = "&"+key+"=";
					if( (pos = src.indexOf_igC(sPos, find)) < 0 ) {
						find = ";"+key+"=";
						if( (pos = src.indexOf_igC(sPos, find)) < 0 ) {
							return null;
						}
					}
				}
				pos += find.Length;
				return src.substringUntil(pos, "?&> \"\t\r\n", null, false);
			}
			catch {
				return null;
			}
		}
		//	New type of Google images
		//	<TABLE cellpadding="2" align=center>
		//	  <TR>
		//	   <TD ...><div style="fixed height/width"><script>dyn.Img("tbnid1","gsrc1",w1,h1,"title1","&h=xx&w=yy&sz=ZZ&tbnid=abcdef&tbnh=aa&tbnw=bb&prev=/images%3Fq%3Dtbn:abcdef:$encoded-keyword",260,223,"image/jpeg",null,"http://www.1.example.net/thread/12-34567890?s1=a1",-1,false,false);</script></div></TR><TR bgcolor="#ffffff"><TD width="128..."><A  href="/imgres?imgurl=$okIMGSRC2&amp;imgrefurl=$encoded-keyword" id=tDesc1t></A><font color=#008000 size=-1>1.example.net/18673967</font><font size="-1"></font></TD></TR>
		//	   <TD ...> ... </TR> ...
		//	  </TR>
		//	 </TABLE>
		private int getOnePage2(KjString kjs) {
			string th = "[getOnePage2]";
			int imageCount = 0;
			SSSutil hRef = null;
			// Quoted spans in kjs are swapped for "**URL**" and their text is kept in hRef, so
			// commas inside quotes don't split the arguments. Each field restores its text later
			// with embracingReplacer_reverse(hRef).
			kjs.embracingReplacer('"', '"', true, ref hRef, "**URL**");
			KjString.embracingReplacer_reverseEscaping(ref hRef, '"', '"');
			string preKey = "dyn.Img(";
			int pPos = 0;
			for(;;) {
				if( (pPos = kjs.indexOf(preKey, pPos))<0 ) break;
				pPos += preKey.Length;
				int ePos = kjs.indexOf(");", pPos);
				if( ePos<0) break;
				// A call whose argument text is under 41 characters stops the scan and logs the
				// whole page.
				if( (ePos-pPos)<41 ) {
					eLog(th+" ? kjs="+kjs.String);
					break;
				}
				KjString sub;
				sub = new KjString(kjs.substring(pPos, ePos-pPos));
				StringUtil args;
				// Splits the arguments into at most 16 fields.
				args = sub.split(",", 16, true, true);		// tbnid,gsrc,wid,hei,title
				if( args!=null ) {							// snlUrl,snlWid,snlHei,snlType,null
					KjString okIMGSRC = new KjString(args[3]);
					okIMGSRC.embracingReplacer_reverse(hRef);
					okIMGSRC.Trim_byPairOnce('"', '"', "");
					if( !okIMGSRC.StartsWith("http://")&&
						!okIMGSRC.StartsWith("https://") )
						okIMGSRC.prepend("http://");
					KjString okIMGREFURL = new KjString(args[0]);
					okIMGREFURL.embracingReplacer_reverse(hRef);
					okIMGREFURL.Trim_byPairOnce('"', '"', "");
					// Field 0 is cut at its last "&h=" and only the text before it is kept.
					if( okIMGREFURL.LastDivide("&h=", null) )
						okIMGREFURL.useFormer();
					// Field 2 becomes a thumbnail query URL, with the image URL appended.
					KjString clsUrl = new KjString(args[2]);
					clsUrl.embracingReplacer_reverse(hRef);
					clsUrl.Trim_byPairOnce('"', '"', "");
					clsUrl.prepend("http://images.google.co.jp/images?q=tbn:");
					clsUrl.append(okIMGSRC.String);
					KjString cpInfo = new KjString(args[9]);					// caption
					cpInfo.embracingReplacer_reverse(hRef);
					log(th+" imgUrl="+okIMGSRC+" pageUrl="+okIMGREFURL+" tbnUrl="+clsUrl);
					int idxG;
					idxG = _collection.add_nM(okIMGSRC.String, okIMGREFURL.String, clsUrl.String);
					if( _collectInfo!=null )
						_collectInfo.put_nM(okIMGSRC.String, okIMGREFURL.String, null);
					_subInfo.addNS_nM(idxG, cpInfo.String);
					imageCount++;
				}
				// Skips the closing ");" so the next search starts after this call.
				pPos = ePos+2;
			}
			return imageCount;
		}
	}
}
