/*
 * Keeps locally downloaded ad-filter archives up to date from servers listed in configuration. The
 * form calls execute, which allows at most one background run per 15 minutes. Each run takes every
 * configured setting URL and skips it if it was checked in the last 120 minutes. Otherwise it
 * fetches the URL and acts only when the MD5 of the body differs from the hash stored in the
 * form's Reg. It then handles each "File:" line by deleting a file or downloading and unzipping a
 * "latest" archive into the antiAdList directory.
 */
using System;
using System.Text;
using System.Threading;
using TorveNix;
using KjTcpIp;

namespace RenvoTix
{
    public class Update_AntiAdList
    {
        Form1 _f1;
        DbgLog _log;

        ProxySet _prxSet;
        String _antiAdDir;

        void log(String str)
        {
            if (_log == null) return;
            _log.wLog("[Update_AntiAdList]" + str);
        }
        void eLog(String str)
        {
            log("[!]" + str);
        }


        long _intavalSec= 15 * 60;
        long _execTimeSec;

        
        public Update_AntiAdList(RenvoTix.Form1 f1)
        {
            _f1 = f1;
            _log = f1.Log;
            _prxSet = f1.PROXY;

            // Downloaded archives live here under MD5-derived names (see get_localFname).
            _antiAdDir = f1.CtrlDir + "\\antiAdList";
            

            // Removes every cached zip at startup, so the Exists check in get_settingFile finds no
            // archive from an earlier session.
            StringUtil sUtl = KjDir.get_fileList(_antiAdDir,"*.zip");
            String fname;
            while ( (fname = sUtl.getTop()) != null) {
                KjFile.Delete(fname);
            }

        }

        /// <summary>
        /// Returns false without starting a thread while inside the interval. For example, a call
        /// at second 1000 sets the next allowed time to 1900, and any call before then is ignored.
        /// </summary>
        public Boolean execute()
        {
            if (_execTimeSec > KjTime.NowInSec) return false;
            _execTimeSec = KjTime.NowInSec + _intavalSec;
            Threader th = new Threader(accessServer_th, "dummy");
            th.priority = -2;
            return th.go();
        }

        /// <summary>
        /// Reads "AntiAd.list" as ';'-separated URLs and drops empty entries. Returns null when the
        /// value is missing or has no entries.
        /// </summary>
        StringUtil get_servList()
        {
            String intv = _f1.Config.getValue_wM("AntiAd.list");
            if (intv == null) return null;

            StringUtil sUtl = new StringUtil();
            sUtl.split_byString(intv, ";");
            sUtl.deleteAllIfEmpty();
            if (sUtl.Length < 1) return null;

            return sUtl;
        }

        void accessServer_th(Object[] prm)
        {
            String aId = "[accessServer_th]";
            log(aId + KjString.str_Enter);

            

            String sTmp;
            StringUtil sUtl2;

            
            StringUtil serv_sUtl = get_servList();
            if (serv_sUtl == null)
            {
                log(aId + " End, empty");
                return;
            }
            
            


            
            // AYUMI is tested before and after taking the next URL, so the loop stops as soon as
            // it turns false.
            while (_f1.AYUMI && (sTmp = serv_sUtl.getTop()) != null && _f1.AYUMI)
            {
                String setting_url = sTmp;
                String regKey = get_regKey(setting_url);
                if (regKey == null) continue;


                if (isCheckedRecently(regKey) == true)
                {
                    log(aId + " Recently checked: " + setting_url);
                    continue;
                }


                log(aId + " Access " + setting_url);
                HttpAccess httpA = get_httpInfo(setting_url);
                if (httpA == null) continue;

                sTmp = httpA.PageTextBody;
                // An empty body or an unchanged hash skips the URL, so files are only processed
                // when the server's listing changes.
                if (infoDataIsChanged(setting_url, sTmp) == false) continue;

                
                
                Boolean lorrofenFile = ShopDirect.isOfficialWebsite(setting_url);

                if (_f1.DebugNow)
                {
                    log(aId + " lorrofenFile=" + lorrofenFile + ", url=" + setting_url);
                }
                

                sUtl2 = new StringUtil();
                sUtl2.split_byLine(sTmp);

                while (_f1.AYUMI)
                {
                    if ((sTmp = sUtl2.getTop()) == null) break;
                    
                    if (sTmp.StartsWith("File:"))
                    {
                        // Forgetting the stored hash on failure makes infoDataIsChanged report a
                        // change next time, so the listing is processed again after the 120-minute
                        // window.
                        if (get_settingFile(sTmp, lorrofenFile) == false)
                            _f1.Reg.unregAllKeys("AntiAdList.Info." + setting_url.Replace(':', '：'));
                    }
                }
                

            }




            log(aId + KjString.str_End);
            System.Threading.Thread.CurrentThread.Abort();
        }

        String get_regKey(String url)
        {
            KjString kStr = new KjString(url);
            if (kStr.Divide("://") == false) return null;
            kStr.useLatter();
            if (kStr.NOZLS == true) return null;


            kStr.swap_str(':', "：", true);


            return "AntiAdList.Update." + kStr.String;
        }

        /// <summary>
        /// Stores time in whole minutes. With a stored value of 1000, a check at minute 1100
        /// returns true (1120 &gt; 1100), but at minute 1130 it returns false and records 1130. The
        /// stamp is written before the fetch, so a failed fetch also waits out the window.
        /// </summary>
        Boolean isCheckedRecently(String regKey)
        {
            Int32 preCheckMin = _f1.Reg.get_asInt(regKey);

            if (preCheckMin < 1)
            {
                isCheckedRecently_regUpdate(regKey);
                return false;
            }

            Int64 nMin = KjTime.NowInSec;
            nMin /= 60;
            if (preCheckMin + 120 > nMin) return true;


            isCheckedRecently_regUpdate(regKey);
            return false;
        }

        void isCheckedRecently_regUpdate(String regKey)
        {
            Int32 nMin = (Int32)(KjTime.NowInSec/60);
            _f1.Reg.setString(regKey, nMin + "");
        }
        
        
        /// <summary>
        /// The key uses the full URL with the full-width colon swap. It holds the body's hash, and
        /// true means the new hash was just saved.
        /// </summary>
        Boolean infoDataIsChanged(String url, String info)
        {
            if (KjString.isNOZLS(url)) return false;
            String regKey = "AntiAdList.Info." + url.Replace(':', '：');
            if (KjString.isNOZLS(info))
            {
                _f1.Reg.unregAllKeys(regKey);
                return false;
            }

            String b64 = "X2";
            if (EncDec.get_MD5hash(info, "UTF-8", ref b64) == null) return false;


            String str;
            str = _f1.Reg.getString(regKey, "");

            if (str.Equals(b64)) return false;
            _f1.Reg.setString(regKey, b64);
            return true;
        }



        /// <summary>
        /// Follows relocations by fetching each new location, up to 8 requests. Each pass picks the
        /// proxy for the current URL and passes the retry count to getWebPage. Any init or fetch
        /// failure returns null.
        /// </summary>
        HttpAccess get_httpInfo(String url)
        {
            String aId = "[get_httpInfo]";
            log(aId + KjString.str_Enter + ", " + url);

            HttpAccess httpA = null;
            String sTmp, locUrl = url;
            for (int retryCount = 0; retryCount < 8; retryCount++)
            {
                if (KjString.isNOZLS(locUrl)) return null;

                httpA = new HttpAccess(null, locUrl, null, false,
                            _f1.Colors.WorkDir);
                httpA.log = _log;


                httpA.minimumWaitMsec = 4 * 1000;
                String pServ;
                int pPort;
                Boolean useProxy;
                _prxSet.getServer(locUrl, out pServ, out pPort, out useProxy);
                
                if (httpA.init_getHeader(pServ, pPort, _prxSet.AbsoluteURI,false) == false)
                    return null;

                if (httpA.getWebPage(30,retryCount,useProxy) == false)
                    return null;

                if ((sTmp = httpA.isRelocated()) == null) break;


                locUrl = sTmp;
            }

            

            return httpA;
        }
        

        Boolean get_settingFile(String str, Boolean lorrofenFile)
        {
            String aId = "[get_settingFile]";
            log(aId + KjString.str_Enter + ", " + str);

            String dName;
            KjString kStr = new KjString(str);
            if (kStr.Divide(":") == false) return false;
            kStr.useLatter();
            
            if (kStr.StartsWith_igC("latest:"))
            {

                if (kStr.Divide(":") == false) return false;
                kStr.useLatter();
                
                dName = get_localFname(kStr);
                if (dName == null) return false;

                // An existing local file means this archive was already fetched in this session,
                // so it counts as success.
                if (KjFile.Exists(dName) == true)
                {
                    log(aId + " Exists \"" + dName + "\", (" + kStr.String + ")");
                    return true;
                }

                // Without RegularUser, archives from an official site are not fetched. A 30-second
                // modeless popup explains this, and the method still returns true, so the stored
                // hash is kept.
                if (_f1.Util.RegularUser == false && lorrofenFile == true)
                {
                    KjFormClassNs.PopupMessage.execBy_DLG(_f1, "サーバに最新のAntiAdフィルタがありますが、\r\n"
                        + "まだ「正規ユーザ」登録されていない為、\r\n自動更新は実行されません。\r\nFile: " + kStr.String,
                        30, KjFormClassNs.PopupMessage.DispMode.modeless, _f1.Colors);

                    return true;
                }
            }
            else
            {
                if (kStr.Divide(":") == false) return false;
                kStr.useLatter();

                dName = get_localFname(kStr);
                log(aId + " Delete \"" + dName + "\", (" + kStr.String + ")");
                KjFile.Delete(dName);
                return true;
            }
            

            // Reaching here means a "latest" entry with no local copy that may be downloaded.
            HttpAccess httpA = get_httpInfo(kStr.String);
            if (httpA == null) return false;

            // A result below 1 counts as failure, which makes the caller forget the stored hash.
            if (httpA.get_recvBinary(dName) < 1) return false;
            
            log(aId + " Downloaded as \"" + dName + "\", (" + kStr.String + ")");
            KjFormClassNs.PopupMessage.execBy_DLG( _f1, "AntiAd updated. Zip file is downloaded.\r\n" +
                "From: " + kStr.String + "\r\n" +
                "Saved as: " + dName, 5,
                KjFormClassNs.PopupMessage.DispMode.modeless, _f1.Colors);
            
            unzipWrite(dName);             

            return true;
        }
        



        
        String get_localFname(KjString url)
        {
            url.Trim();
            if (url.NOZLS) return null;


            Int32 pos;
            pos = url.lastIndexOf(-1, 0, ".");
            if (pos < 0) return null;
            String extn = url.substring(pos);


            String b64 = "x2";
            if (EncDec.get_MD5hash(url.String, "UTF-8", ref b64) == null) return null;

            String fname = _antiAdDir + "\\" + b64 + extn;

            return fname;
        }



        /// <summary>
        /// Extracts the archive into antiAdDir with Shift_JIS encoding. In debug mode extra starts
        /// empty so details can be collected, and any non-empty result is passed to
        /// Henrietta.add_wM. Exceptions are only logged.
        /// </summary>
        public void unzipWrite(String srcPath)
        {
            String aId = "[unzipWrite]";
            try
            {
                log(aId + KjString.str_Enter);
                UpdateEngineCore unzCore = new UpdateEngineCore(_f1, _antiAdDir, false);

                StringUtil unUtl =null;
                String extra = null;
                if (_f1.DebugNow == true) extra = "";
                Encoding enc = TextEnc.getEncoding("Shift_JIS");
                unzCore.unzipAndWrite(srcPath, enc, true, ref unUtl, ref extra);

                if (KjString.notNOZLS(extra)) _f1.Henrietta.add_wM(extra);
                log(aId + KjString.str_End);
            }
            catch (Exception ex)
            {
                eLog(aId + ex.Message);
            }
        }
    }
}
