/*
 * Runs an ElvaTo_antiLinkThread for one start address on a background thread and reports the end
 * through an event that carries the files, image URLs and href URLs gathered. The five-argument
 * constructor sets the address, base URL and time limit, and then executeGet starts the thread.
 * That thread waits until thCount drops below 1 or the time limit runs out, then raises OnGetEnd.
 * putImageURL and putHrefURL fill the URL sets without duplicates. A process-wide list read from
 * outOfAntiLink.txt turns antiLinkOFF on for matching start addresses, and a dialog can edit that
 * list.
 */
namespace RenvoTix
{
    using System;
    using KjFormClassNs;
    using KjFormMultiSelectNs;
    using TorveNix;
    using KjTcpIp;
    using System.Windows.Forms;



    public class ElvaTo_antiLinkGet
    {public Form1 _form1;
        /// <summary>
        /// Static, so the first five-argument constructor call loads it from allowLink.txt and
        /// every later instance shares it.
        /// </summary>
        public static TorveNix.StringUtil _allowLink = null;
        /// <summary>
        /// Gets the allowLink.txt entries that begin with "! ", with that two-character prefix
        /// removed.
        /// </summary>
        public static TorveNix.StringUtil _allowLink_i = null;
        private DbgLog _log;
        /// <summary>
        /// Static and shared by all instances. Code that reads or changes it locks on this object,
        /// which also guards the loaded flag below.
        /// </summary>
        private static StringUtil outOfAntiLinkList = new StringUtil(null, 0);
        private static bool outOfAntiLinkList_loaded = false;
        public string _1stAddress;
        public string _baseUrl;
        public bool antiLinkOFF;
        public int _limitMsec;
        public ProxySet _prxSet;
        /// <summary>
        /// The wait loop in executeGet_thread treats a value below 1 as "no work left".
        /// </summary>
        public TorveNix.MonitoredInt thCount = new TorveNix.MonitoredInt(0);
        public string workDir;
        private GetEndEventHandler af;
        public SSSutil _files = new SSSutil();
        private SSSutil _imageFiles = new SSSutil();
        private SSSutil _hrefCollection = new SSSutil();
        /// <summary>
        /// Counter for this instance only. Each get_localFilename call adds one, so names made
        /// within the same second still differ.
        /// </summary>
        private MonitoredInt _seq = new MonitoredInt(0);

        private void log(string str)
        {
            if (this._log == null)
            {
                return;
            }
            this._log.wLog("[antiLink]" + str);
        }

        private void eLog(string str, Exception ex)
        {
            if (this._log == null)
            {
                return;
            }
            this._log.wLog("[!][antiLink]" + str);
            if (ex != null)
            {
                this._log.wLog(" Exception Inf:" + ex.ToString());
            }
        }

        public event GetEndEventHandler OnGetEndHandler
        {
            // The add and remove accessors are synchronized, so concurrent subscribers don't lose
            // each other's handlers. addEv_OnGetEnd and remEv_OnGetEnd change the same delegate
            // without this attribute.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add
            {
                this.af += value;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove
            {
                this.af -= value;
            }
        }

        public void addEv_OnGetEnd(GetEndEventHandler hdr)
        {
            this.af += hdr;
        }

        public void remEv_OnGetEnd(GetEndEventHandler hdr)
        {
            this.af -= hdr;
        }

        /// <summary>
        /// Sets only the form, log and work directory. The address stays null and _limitMsec stays
        /// 0, so a wait loop run on such an instance ends at once.
        /// </summary>
        public ElvaTo_antiLinkGet(Form1 f1)
        {
            this._form1 = f1;
            this._log = f1.Log;
            this.workDir = f1.WorkDir;
        }

        public ElvaTo_antiLinkGet(string UrlAddress, string baseUrl, int msec, Form1 f1, ProxySet prxSet)
        {
            string retCmp = null;
            this._form1 = f1;
            this._log = f1.Log;
            this.workDir = f1.WorkDir;
            this._prxSet = prxSet;
            if (UrlAddress != null)
            {
                // Anything from the first '#' onward is removed, so "page.html#top" and
                // "page.html" give the same start address.
                int cs = UrlAddress.IndexOf('#');
                if (cs >= 0)
                {
                    UrlAddress = UrlAddress.Substring(0, cs);
                }
            }
            this._1stAddress = UrlAddress;
            this._baseUrl = baseUrl;
            // Enforces a minimum of 6000 ms: a request for 2000 becomes 6000, and 10000 stays as
            // it is.
            if (msec < 0x1770)
            {
                msec = 0x1770;
            }
            this._limitMsec = msec;
            if (_allowLink == null)
            {
                KjLog log = new KjLog(false, f1.CtrlDir, "allowLink", "txt");
                _allowLink = log.readFile_flags(KjLog.rMode.commentIgnore, 0);
                _allowLink_i = new StringUtil(null, 0);
                // Each pass moves one "! " line from _allowLink to _allowLink_i. The loop ends
                // when no such line is left. That return leaves the constructor, which is fine
                // here because nothing follows the loop.
                while (true)
                {
                    int index = _allowLink.getIndex_cmp("! ", StringUtil.cmpMode.startsWith, ref retCmp);
                    if (index == _allowLink.NullIndex)
                    {
                        return;
                    }
                    _allowLink_i.put(retCmp.Substring(2));
                    _allowLink.delete(index);
                }
            }
        }

        /// <summary>
        /// Both values go through convHtmlmetaToString before the duplicate check, so the check
        /// compares converted forms. Any exception is swallowed and the URL is dropped.
        /// </summary>
        public void putImageURL(string url, string baseUrl)
        {
            try
            {
                url = KjTcpIp.HttpAccess.convHtmlmetaToString(url);
                baseUrl = KjTcpIp.HttpAccess.convHtmlmetaToString(baseUrl);
                this._imageFiles.mLock();
                // Only the URL itself is checked. The same URL with a different base URL is not
                // added a second time.
                if (!this._imageFiles.Su0.Contains(url))
                {
                    this._imageFiles.put_nM(url, baseUrl, null);
                }
                this._imageFiles.mUnlock();
            }
            catch
            {
            }
        }

        public void putHrefURL(string url, string baseUrl)
        {
            try
            {
                url = KjTcpIp.HttpAccess.convHtmlmetaToString(url);
                baseUrl = KjTcpIp.HttpAccess.convHtmlmetaToString(baseUrl);
                this._hrefCollection.mLock();
                if (!this._hrefCollection.Su0.Contains(url))
                {
                    this._hrefCollection.put_nM(url, baseUrl, null);
                }
                this._hrefCollection.mUnlock();
            }
            catch
            {
            }
        }

        public bool executeGet(bool antiLinkNo)
        {
            try
            {
                // A caller's true is kept as it is. A false is replaced by the out-of-list check
                // for the start address.
                if (!antiLinkNo)
                {
                    antiLinkNo = this.is_outOfAntiLink();
                }
                this.antiLinkOFF = antiLinkNo;
                // The method returns true as soon as the thread has started. The real outcome
                // arrives later through OnGetEnd.
                System.Threading.Thread thr = new System.Threading.Thread(new System.Threading.ThreadStart(this.executeGet_thread));
                if (thr != null)
                {
                    thr.IsBackground = true;
                    thr.Start();
                }
            }
            catch (Exception ex)
            {
                this.eLog("[executeGet]", ex);
                return false;
            }
            return true;
        }

        private void executeGet_thread()
        {
            string pgNam = "[executeGet_thread]";
            try
            {
                this.log(pgNam + KjString.str_Enter);
                ElvaTo_antiLinkThread als = new ElvaTo_antiLinkThread(this._1stAddress, this._baseUrl, this._form1, this);
                als.exec_byThread();
                int i = 0;
                // Polls every 50 ms, so the wait stops at most about 50 ms after thCount falls
                // below 1, or once _limitMsec is reached. Reaching the limit still reports
                // success.
                while (i < this._limitMsec)
                {
                    if (this.thCount.Value < 1)
                    {
                        break;
                    }
                    System.Threading.Thread.Sleep(50);
                    i += 50;
                }
                this.log(pgNam + " thCount=" + this.thCount.Value);
                // The event gets the live collections of this instance, not copies made by this
                // code.
                GetEndEventArgs e = new GetEndEventArgs(true, this._1stAddress, this._files, this._imageFiles, this._hrefCollection);
                this.OnGetEnd(e);
                this.log(pgNam + KjString.str_End);
            }
            catch (Exception ex)
            {
                // An exception still raises OnGetEnd, but with false, so subscribers always hear
                // once from each thread run.
                GetEndEventArgs e = new GetEndEventArgs(false, this._1stAddress, this._files, this._imageFiles, this._hrefCollection);
                this.OnGetEnd(e);
                this.eLog(pgNam, ex);
            }
        }

        protected void OnGetEnd(GetEndEventArgs e)
        {
            try
            {
                // Exceptions thrown by subscribers are caught here and ignored, so they never
                // reach the worker thread's own catch.
                if (this.af != null)
                {
                    this.af(this, e);
                }
            }
            catch
            {
            }
        }

        public string[] get_localFilename(string url_str)
        {
            // If the timestamp can't be produced, the literal placeholders "YYYYMMDD" and "HHMMSS"
            // fill the name instead.
            string[] dates = KjTime.convTicksToString(-1L, null, null);
            if (dates == null)
            {
                dates = new string[] { "YYYYMMDD", "HHMMSS" };
            }
            string itsExt = "html";
            string fnam = "antiLink_" + dates[0] + "_" + dates[1] + "_" + this._seq.addAndRead(1);
            KjString virUrl = new KjString(url_str);
            virUrl.Replace("http://", "", true);
            virUrl.Replace("https://", "", true);
            if (virUrl.Divide("?", ""))
            {
                virUrl.useFormer();
            }
            // '.' is not in this character set, so dots survive until the extension is split off
            // below.
            virUrl.swap_chars("\\\t\r\n\"'<>{},=~@`!$%&#/:*+?| ", "_", true);
            if (virUrl.NOZLS)
            {
                return new string[] { fnam, itsExt };
            }
            // With no '.' left, the name is only the timestamp and sequence part, with "html" as
            // the extension.
            if (!virUrl.LastDivide(".", null))
            {
                return new string[] { fnam, itsExt };
            }
            itsExt = virUrl.DivLatter;
            itsExt = itsExt.ToLower();
            virUrl.useFormer();
            virUrl.swap_chars(".", "_", true);
            fnam = fnam + "_" + virUrl.ToString();
            // Only page-type extensions are kept, lowercased first. A URL ending in ".XML" gives
            // "xml", and one ending in ".php" or ".jpg" gives "html".
            if (!itsExt.Equals("shtml") && !itsExt.Equals("html") && !itsExt.Equals("htm") && !itsExt.Equals("xml"))
            {
                itsExt = "html";
            }
            return new string[] { fnam, itsExt };
        }
        public bool is_outOfAntiLink()
        {
            this.load_antiLinkList();
            lock (outOfAntiLinkList)
            {
                // Matching uses the 's' partial mode with ordinal, case-sensitive comparison
                // against the fragment-stripped start address.
                if (outOfAntiLinkList.getIndex_partialOf(this._1stAddress, 's', System.StringComparison.Ordinal) != outOfAntiLinkList.NullIndex)
                {
                    return true;
                }
                return false;
            }
        }

        private void load_antiLinkList()
        {
            lock (outOfAntiLinkList)
            {
                // The file is read at most once per process. If the read returns null, the list
                // stays empty but the flag is still set, so it is not tried again.
                if (outOfAntiLinkList_loaded)
                {
                    return;
                }
                KjLog kjl = new KjLog(false, this._form1.CtrlDir, "outOfAntiLink", "txt");
                StringUtil buff = kjl.readFile_flags(KjLog.rMode.ignoreComments, 0);
                if (buff != null)
                {
                    outOfAntiLinkList.moveFrom(buff);
                }
                outOfAntiLinkList_loaded = true;
            }
        }

        public void input_outOfAntiLink(Form form)
        {
            this.load_antiLinkList();
            KjMultiSelectForm form2 = new KjMultiSelectForm(form.Left + 10, form.Top + 10, "AntiLinkの対象外にするURLを設定してください。(例：\"http://nnn.mmm.com\")", "Select Keywords", this._form1.Colors);
            form2.disableAdd_ifExists = true;
            form2.setSelectedAlready(outOfAntiLinkList);
            string str = KjFormCls.getClipboard("").String;
            while (str != null)
            {
                if ((!KjString.StartsWith_igC(str, 0, "http://") || (str.Length < 10)) || (str.Length > 0x63))
                {
                    break;
                }
                form2.setSelectSource(str);
                break;
            }
            // Adds the items saved from the last accepted dialog under "f3.antiLink.unselects" to
            // the choices offered.
            str = this._form1.Reg.getString("f3.antiLink.unselects", null);
            form2.setSelectSource(str);
            form2.addEv_OnMselectEnd(new KjMultiSelectForm.MselectEndEventHandler(this.input_outOfAntiLink_Ev));
            form2.ShowDialog();
        }

        private void input_outOfAntiLink_Ev(object s, MselectEndEventArgs ev)
        {
            // A cancelled dialog changes neither the list, the registry nor the file.
            if (ev.result)
            {
                lock (outOfAntiLinkList)
                {
                    string savstr;
                    // The whole list is replaced by the dialog's list, not merged with it, while
                    // other readers are held off by the lock.
                    outOfAntiLinkList.deleteALL();
                    outOfAntiLinkList.moveFrom(ev.list);
                    savstr = KjMultiSelectForm.conv_result_to_string(ev.okiz, true, null);
                    this._form1.Reg.setString("f3.antiLink.unselects", savstr);
                    // The old file is renamed to a .bak file before a fresh UTF-8 file is written
                    // from the new list. The next load in another process then reads this file.
                    KjFile.changeExtension(this._form1.CtrlDir + "\\outOfAntiLink.txt", "bak");
                    KjLog outLog = new KjLog(false, this._form1.CtrlDir, "outOfAntiLink", "txt");
                    outLog.writeText_openAfresh("UTF-8", true);
                    outLog.writeStringUtil(outOfAntiLinkList, null);
                    outLog.Close();
                    outLog = null;
                }
            }
        }

        public delegate void GetEndEventHandler(object sender, GetEndEventArgs e);
    }
}
