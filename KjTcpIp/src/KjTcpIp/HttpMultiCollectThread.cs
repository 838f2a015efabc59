/*
 * Fetches one URL on a worker thread for HttpMultiCollector and writes the outcome into the
 * collector's _files table at this thread's index. exec_thread registers with the collector, takes
 * a thread id from _tBind and runs exec_thread_inside. It then reports the result and terminates
 * the id, even when an exception was caught. exec_thread_inside gets a reply through
 * exec_thread_inside_serverAccess and builds a local file name from the host and path. It saves
 * the body under workDir with a timestamp prefix and stores the path, a "text" or "bin" mode and
 * the packed url/baseUrl pair. On failure it stores error text with mode "error".
 */
using System;
using System.Threading;
using System.Net.Sockets;
using TorveNix;

namespace KjTcpIp
{
	//HTTP Multi Collect Thread.
	public class HttpMultiCollectThread
	{
		private HttpMultiCollector _mother;
		private int _idx;
		private string _url, _baseUrl;
		private int _msec;
		private DbgLog _log;
		private string _workDir;
		private int _tryAgainCounter, _tryAgainSleepMsec;
		public DbgLog get_log() {return _log;}
		public void set_log(DbgLog log) {_log = log;}
		private bool _imgMode;
		private void log(string str) {if (_log == null) return; _log.wLog("[MultiCollectTh]"+str);}
		private void eLog(string str, Exception ex) {if (_log == null) return; _log.wLog("[!][MultiCollectTh]"+str); if (ex != null) _log.wLog(" Exception Inf:"+ex.ToString());}
		//-----------------------------------
		private int _threadId = -1;
		/// <summary>
		/// isKnownExtensions checks the lowercased, sanitized extension against this list; any
		/// other extension is folded into the file name and the file is saved as html.
		/// </summary>
		private string[] _knownExtensions = {
			"avi", "mpg", "mpeg", "mov", "wmv", "swf", "flv",	//VIDEO
			"jpg", "jpeg", "tif", "tiff", "gif", "png", "bmp", "ico",	//IMAGE
			"mid", "midi", "wav", "ra", "mp3",	//SOUND
			"shtml", "html", "htm", "xml", "rdf", "rss", "css",	//TEXT
			"doc", "zip", "lzh", "pdf"	//ETC.
		};

		public HttpMultiCollectThread(bool imgMode,
					int idx, string url, string baseUrl, int msec, HttpMultiCollector mother,
					int tryAgainCounter, int tryAgainSleepMsec)
		{
			_imgMode = imgMode;
			_mother = mother;
			_workDir = mother.workDir;
			_idx = idx; _url = url; _baseUrl = baseUrl; _msec = msec;
			_log = mother.get_log();
			_tryAgainCounter = tryAgainCounter;
			_tryAgainSleepMsec = tryAgainSleepMsec;
		}

		public void exec_thread()
		{
			string func = "[exec_thread]";
			bool rslt = false;
			try
			{
				_mother.thread_start(_idx);
				_threadId = _mother._tBind.takeOutThreadId();
				func += "["+_idx+"][Th-Id="+_threadId+"]";
				log(func+" Enter. _url="+_url+" baseUrl="+_baseUrl);
				rslt = exec_thread_inside();
			}
			catch (Exception ex) { eLog(func, ex); }
			// These calls sit outside the try, so the slot and the thread id are released whatever
			// happened inside.
			_mother.thread_setNull(_idx, rslt);
			_mother._tBind.terminateThread(_threadId, false);
		}

		public bool exec_thread_inside()
		{
			string func = "[exec_thread_inside]["+_idx+"][Th-Id="+_threadId+"]";
			string errStr;
			string httpUrl;
			HttpAccess ha;
			if (! _imgMode)
			{
				httpUrl = _url;
				ha = exec_thread_inside_serverAccess(_idx, ref httpUrl, _baseUrl, _tryAgainCounter, out errStr);
				if (ha == null)
				{
					_mother._files.putNS_wM(_idx, errStr, "error", null);
					return false;
				}
			}
			else
			{
				//----------------------------
				httpUrl = _url;
				ha = exec_thread_inside_serverAccess(_idx, ref httpUrl, _baseUrl, _tryAgainCounter, out errStr);
				//----------------------------
				if (ha == null
				|| (! ha.get_replyContentType("").StartsWith("image/")
				 && ! ha.get_replyContentType("").StartsWith("video/")))
				{
					//----------------------------
					httpUrl = _url;
					// In image mode, a reply that is missing or not image/ or video/ is fetched
					// again with a null base URL, and then with _url+".html". _baseUrl is set to
					// whichever attempt returned media, so that value is stored with the file. If
					// the third attempt returns any other content, that reply is still saved.
					ha = exec_thread_inside_serverAccess(_idx, ref httpUrl, null, _tryAgainCounter, out errStr);
					//----------------------------
					if (ha != null && ha.get_replyContentType("").StartsWith("image/"))
						_baseUrl = null;
					else if (ha != null && ha.get_replyContentType("").StartsWith("video/"))
						_baseUrl = null;
					else
					{
						//----------------------------
						httpUrl = _url;
						ha = exec_thread_inside_serverAccess(_idx, ref httpUrl, _url+".html", _tryAgainCounter, out errStr);
						//----------------------------
						if (ha != null)
						{
							if (ha.get_replyContentType("").StartsWith("image/"))
								_baseUrl = _url+".html";
							else if (ha.get_replyContentType("").StartsWith("video/"))
								_baseUrl = _url+".html";
						}
						else
						{
							_mother._files.putNS_wM(_idx, errStr, "error", null);
							return false;
						}
					}
				}
			}
			//---------------
			KjString kjs = new KjString(httpUrl);
			errStr = kjs.substringUntil(("http://").Length, "/", "unknown", true);
			KjString kjsAddr = new KjString(errStr);
			kjsAddr.swap_chars("\\\"'\t /;?&.,*+<>{}", "_", true);
			string filename = kjsAddr.ToString();
			string guiExt = "html";
			if (kjs.LastDivide("/", kjsAddr+".html"))
			{
				kjs.useLatter();
				if (kjs.LastDivide(".", null))
				{	//拡張子があった
					filename = kjs.DivFormer;
					kjs.useLatter(); kjs.ToLower(); kjs.swap_chars("\\\"'\t /;?&.,*+<>{}", "_", true);
					if (! isKnownExtensions(kjs))
					{	//既知の拡張子ではなかった
						filename = filename + "__" + kjs.String;
						kjs.String = "html";
					}
					guiExt = kjs.String;
				}
			}
			kjs = new KjString(filename);
			kjs.swap_chars("\\\"'\t /;?&.,*+<>{}", "_", true);
			filename = kjs.ToString();
			//---------------
			string[] ymdhms = KjTime.convTicksToString(-1L, null, null);
			if (ymdhms == null)
				ymdhms = new string[]{"YYYMMDD", "HHMMSS"};
			KjLog locatedLog = new KjLog(_workDir, ymdhms[0]+"_"+ymdhms[1]+"_"+filename, 0, guiExt);
			locatedLog.setTrunc(true);
			string tMode = "bin";
			// ha is non-null here: every branch above either returns on a null reply or keeps a
			// non-null one.
			if (ha.textMode)
				tMode = "text";
			// Fewer than 1 byte written counts as no content, so the empty file is removed and the
			// slot is marked as an error.
			if (ha.get_recvBinary(locatedLog.FileName) < 1)
			{
				_mother._files.putNS_wM(_idx, "NG: No contents", "error", null);
				locatedLog.remove();
				eLog(func+" get_recvBinary() returned NULL!", null);
				return false;
			}
			// This record's mode and packed pair are what CollectEndEventArgs.getTop later returns
			// and unpacks.
			int tIdx = _mother._files.putNS_wM(_idx, locatedLog.FileName, tMode, KjString.yinyangPack(new string[]{_url, _baseUrl}));
			log(func+" End. Local=\""+locatedLog.FileName+"\"  httpUrl="+httpUrl+"  _url="+_url+"  tIdx(_files)="+tIdx);
			return true;
		}


		/// <summary>
		/// Makes at most 8 accesses, each with a new HttpAccess. A non-empty relocation replaces
		/// httpUrl, so the caller sees the final URL. An empty relocation retries while tryCount
		/// lasts, sleeping _tryAgainSleepMsec each time, and a null one ends the loop. After 8
		/// passes the last reply is returned.
		/// </summary>
		public HttpAccess exec_thread_inside_serverAccess(int idx, ref string httpUrl, string baseUrl, int tryCount, out string rslt)
		{
			string func = "[exec_thread_inside_serverAccess]["+idx+"][Th-Id="+_threadId+"]";
			int i;
			HttpAccess ha = null;
			rslt = "OK:";
			for (i=0; i<8; i++)
			{
				if (KjString.isNOZLS(httpUrl))
				{
					rslt = "NG: BAD Location, httpUrl is NOZLS";
					eLog(func+rslt, null);
					return null;
				}
				ha = new HttpAccess(null, httpUrl, baseUrl, false, _workDir);
				ha.set_log(_log);
				ha.NoticeDLG = new HttpAccess.NoticeStateDelegate(this.NoticeMePlease);
				string pHost;
				int pPort;
				bool pNoProxy;
				_mother._prxSet.getServer(httpUrl, out pHost, out pPort, out pNoProxy);
				bool use_proxy = false;
				if (! ha.init_getHeader(pHost, pPort, _mother._prxSet.AbsoluteURI, use_proxy))
				{
					rslt = "NG: init_header() failed";
					eLog(func+rslt, null);
					return null;
				}
				// The timeout is passed in whole seconds, so 2500 msec becomes 2.
				if (! ha.getWebPage(_msec/1000, _threadId, pNoProxy))
				{
					rslt = "NG: Server Access Timeout ("+_msec+"[msec])";
					eLog(func+rslt+", getWebPage() returned false", null);
					return null;
				}
				string relocate = ha.isRelocated(3);
				if (relocate == null)
					break;
				if (relocate.Length < 1)
				{	//リトライを検討する
					if (tryCount < 1)
						//リトライしない
						break;
					//リトライだ
					tryCount--;
					Thread.Sleep(_tryAgainSleepMsec);
					log(func+" TryAgain httpUrl="+httpUrl);
				}
				else
					//relocateな再アクセス
					httpUrl = relocate;
			}
			log(func+" Received, _url=\""+_url+"\", maxWait="+_msec+"[msec], httpUrl="+httpUrl);
			return ha;
		}


		private bool isKnownExtensions(KjString kjs)
		{
			for (int i=0; i<_knownExtensions.Length; i++)
			{
				if (kjs.Equals(_knownExtensions[i]))
					return true;
			}
			return false;
		}

		/// <summary>
		/// The progress callback keeps this thread's last-access time fresh in _tBind for the given
		/// id.
		/// </summary>
		private void NoticeMePlease(int id, long sz, char status)
		{
			string func = "[NoticeMePlease]["+_idx+"][Th-Id="+_threadId+"]";
			log(func+" Enter, id="+id+" sz="+sz+" status="+status);
			_mother._tBind.updateLastAccTime(id);
		}
	}
}
