/*
 * Pulls macro updates from servers listed in the configuration and applies them to the macro
 * folder under CtrlDir. execute is polled and, at most once per interval, starts a worker thread
 * running accessServer_th. That worker visits each server URL and skips any checked within the
 * last 120 minutes. It fetches the page, following relocations, and goes on only when the body's
 * MD5 differs from the stored one. Each "File:" line then either downloads a "latest" zip into a
 * file named by the URL's MD5 and unpacks it, or deletes that local file.
 */
using System;
using System.Text;

namespace RenvoTix
{
    public class Update_ctrlMacro
    {
        #region 宣言部

        private Form1 _f1;
        private TorveNix.DbgLog _log;
        /// <summary>
        /// Form1's configuration list; get_servList reads the server list from it.
        /// </summary>
        private TorveNix.StringUtil _cfg;

        private KjTcpIp.ProxySet _prxSet;   // ThreadでHTML収集を行う時の

        /// <summary>
        /// Folder CtrlDir\macro, which holds the downloaded zips named by get_localFname.
        /// </summary>
        private string _macroDir;

        /// <summary>
        /// サーバからマクロを定期的に収得する間隔[秒]
        /// </summary>
        private long _intavalSec;

        /// <summary>
        /// Earliest NowInSec at which execute starts the next run. It is 0 after construction, so
        /// the first call runs right away.
        /// </summary>
        private long _execTimeSec;

        void log(string str) { if (_log == null) return; _log.wLog("[Update_ctrlMacro]" + str); }
        void eLog(string str) { log("[!]" + str); }

        #endregion

        #region 初期化、現居確認

        public Update_ctrlMacro(Form1 f1)
        {
            // 1800 seconds gives 30 minutes between runs.
            _intavalSec = 1800;  // 半刻
            _f1 = f1;
            _cfg = f1.get_cfg();
            _log = f1.Log;
            _prxSet = f1.PROXY;
            _macroDir = f1.CtrlDir + @"\macro";

            // マクロ圧縮ファイルはテンポラリファイルなのでいらない
            TorveNix.StringUtil lst = TorveNix.KjDir.get_fileList(_macroDir, "*.zip", -1);
            string fp;
            // getTop(true) yields entries until null and each is deleted. get_settingFile's
            // existence check then no longer skips those URLs after a new start.
            while ((fp = lst.getTop(true)) != null)
            {
                TorveNix.KjFile.Delete(fp);
            }
        }


        /// <summary>
        /// 実行するべき時刻になっているかを返すと同時に、自身を実行する。
        /// ※実行するか否かはインターバル時間による。
        /// </summary>
        /// <returns></returns>
        public bool execute()
        {
            // With NowInSec at 10000, a run sets the next due time to 11800. Calls before that
            // return false without starting anything.
            if (_execTimeSec > TorveNix.KjTime.NowInSec)
                return false;   //---------------> OUT

            // The due time is moved before the thread starts, so a run that fails still waits a
            // full interval.
            _execTimeSec = TorveNix.KjTime.NowInSec + _intavalSec;

            TorveNix.Threader.X dlg = new TorveNix.Threader.X(accessServer_th);
            object[] prm = new object[] { "" };
            TorveNix.Threader threader = new TorveNix.Threader(dlg, prm);
            threader.priority = -2;
            // Returns go()'s result, not whether any server was reached.
            return threader.go();
        }

        #endregion



        #region 設定情報ファイルの読込み

        /// <summary>
        /// 更新サーバの一覧を収得
        /// </summary>
        /// <returns></returns>
        private TorveNix.StringUtil get_servList()
        {
            // The list is a ';'-separated config value. Null is returned when the value is missing
            // or nothing remains after deleteAllIfEmpty.
            string str = _cfg.getValue_wM("CtrlMacro.updateServer.list", null);
            if (str == null)
                return null;

            TorveNix.StringUtil cl = new TorveNix.StringUtil(null, 0);
            cl.split_byString(str, ";", false, null);
            cl.deleteAllIfEmpty(7);
            if (cl.Length < 1)
                return null;

            return cl;
        }

        private void accessServer_th(object[] prm)
        {
            string mn = "[accessServer_th]";

            // このスレッドではウィンドウ処理はしない。
            // http通信をしてファイル処理だけ

            log(mn + TorveNix.KjString.str_Enter);
            string url;

            // サーバ一覧を順番に見る
            TorveNix.StringUtil servLst = get_servList();
            if (servLst == null)
            {
                log(mn + " End, empty");
                return;
            }


            // _f1.AYUMI is checked before and after taking each URL and before each line, so
            // clearing it stops the run between steps.
            while (_f1.AYUMI)
            {
                if ((url = servLst.getTop(true)) == null)
                    break;

                if (!_f1.AYUMI)
                    break;

                string url_top = url;
                string regKey = get_regKey(url_top);
                // URLs without "://", or with nothing after it, are skipped.
                if (regKey == null)
                    continue;

                // The access time is recorded inside isCheckedRecently before the fetch, so a
                // server that cannot be reached also waits out the cooldown.
                if (isCheckedRecently(regKey))
                {
                    log(mn + " Recently checked: " + url_top);
                    continue;
                }

                log(mn + " Access " + url_top);

                // Webページの内容を収集する
                KjTcpIp.HttpAccess httpi = get_httpInfo(url_top);
                if (httpi == null)
                    continue;

                string body = httpi.PageTextBody;

                // Unchanged or empty bodies are skipped; infoDataIsChanged has already stored the
                // new hash when it returns true.
                if (infoDataIsChanged(url_top, body) == false)
                    continue;

                // 読み込んだ情報ファイルを一行ずつ処理する
                TorveNix.StringUtil lst = new TorveNix.StringUtil(null, 0);
                lst.split_byLine(body);

                while (_f1.AYUMI)
                {
                    if ((url = lst.getTop(true)) == null)
                        break;

                    // Only lines starting with "File:" are acted on.
                    if (url.StartsWith("File:"))
                    {
                        // On failure the stored hash for this page is blanked. The next visit then
                        // sees the body as changed and retries its lines.
                        if (!get_settingFile(url))
                            _f1.Reg.setString(("ctrlMacroList.Info." + url_top).Replace(':', '：'), "");
                    }
                }
            }

            log(mn + TorveNix.KjString.str_End);
            System.Threading.Thread.CurrentThread.Abort();
        }


        /// <summary>
        /// URLからregistry-keyを求める
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private string get_regKey(string url)
        {
            TorveNix.KjString r = new TorveNix.KjString(url);
            if (r.Divide("://", null) == false)
                return null;

            r.useLatter();
            if (r.NOZLS)
                return null;

            r.swap_str(':', "：", true);
            return "ctrlMacroList.Update." + r.String;
        }

        /// <summary>
        /// 最近行われているか否か。行われていなかったら、記録する。
        /// </summary>
        /// <param name="regKey"></param>
        /// <returns></returns>
        private bool isCheckedRecently(string regKey)
        {
            // Times are stored as whole minutes, NowInSec / 60. A missing or non-positive value
            // counts as first access, which is recorded before returning false.
            long lastMnts = _f1.Reg.get_asInt(regKey, 0);
            if (lastMnts < 1)
            {
                // 初取得
                isCheckedRecently_regUpdate(regKey);
                return false;
            }

            long nowMnt = TorveNix.KjTime.NowInSec;
            nowMnt /= 60;  // [分]
            
            // Cooldown is 120 minutes. With 1000 stored and now at 1100, 1120 > 1100 means it is
            // still cooling; from minute 1120 the check passes and 1120 is stored.
            if (lastMnts + 120 > nowMnt)    //===変更時注意
                return true;  // まだクールタイム中

            isCheckedRecently_regUpdate(regKey);
            return false;  // 更新して、処理を継続して良い
        }

        private void isCheckedRecently_regUpdate(string regKey)
        {
            long nowMnt = TorveNix.KjTime.NowInSec;
            nowMnt /= 60;
            _f1.Reg.setString(regKey, ((int)nowMnt).ToString());
        }




        /// <summary>
        /// 情報取得履歴があるか？
        /// 情報が保存されているコンテンツが変わっていないかを判定
        /// </summary>
        /// <param name="url"></param>
        /// <param name="info"></param>
        /// <returns></returns>
        private bool infoDataIsChanged(string url, string info)
        {
            // An empty URL reports no change.
            if (TorveNix.KjString.isNOZLS(url))
                return false;

            string regKey = ("ctrlMacroList.Info." + url).Replace(':', '：');

            // An empty body clears the stored keys under this name and counts as unchanged.
            if (TorveNix.KjString.isNOZLS(info))
            {
                _f1.Reg.unregAllKeys(regKey);
                return false;
            }

            // md5X2 goes in holding "X2" and is what gets compared with and saved to the registry
            // afterward.
            string md5X2 = "X2";
            byte[] md5 = TorveNix.EncDec.get_MD5hash(info, "UTF-8", ref md5X2);
            if (md5 == null)
                return false;

            // 比較
            string mm = _f1.Reg.getString(regKey, "");
            // A matching hash means nothing new. Otherwise the hash is saved before returning
            // true, so a later failing File: line must blank it again to get a retry.
            if (mm.Equals(md5X2))
                return false;

            _f1.Reg.setString(regKey, md5X2);
            return true;
        }

        #endregion



        #region 指定された情報を取りに行く

        /// <summary>
        /// 情報ファイルなどを指定URLから取得する
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private KjTcpIp.HttpAccess get_httpInfo(string url)
        {
            string mn = "[get_httpInfo]";
            log(mn + TorveNix.KjString.str_Enter + ", " + url);

            KjTcpIp.HttpAccess httpi = null;  // 呼出し位置に注意

            string url2 = url;
            int relocat;
            // Up to 8 passes follow relocations. Each pass gets the server for the current URL
            // from _prxSet, fetches, and stops when isRelocated(3) returns null. After eight
            // relocations the last response is returned as it stands.
            for (relocat = 0; relocat < 8; relocat++)
            {
                if (TorveNix.KjString.isNOZLS(url2))
                    return null;

                httpi = new KjTcpIp.HttpAccess(null, url2, null, false, _f1.Colors.WorkDir);
                httpi.log = _log;

                httpi.minimumWaitMsec = 4 * 1000;   // 最小インターバル 4秒

                string svrHost;
                int svrPort;
                bool prxUsed;
                _prxSet.getServer(url2, out svrHost, out svrPort, out prxUsed);
                // Any setup or fetch failure returns null, which callers treat as skip or failure.
                if (httpi.init_getHeader(svrHost, svrPort, _prxSet.AbsoluteURI, false) == false)
                    return null;

                if (httpi.getWebPage(30, relocat, prxUsed) == false)
                    return null;

                string tmp2 = httpi.isRelocated(3);
                if (tmp2 == null)
                    break;

                url2 = tmp2;
            }

            return httpi;
        }


        /// <summary>
        /// 書いてある内容を分析して、
        /// FileのURL、消すべきファイル、などを判定する
        /// </summary>
        /// <param name="str"></param>
        private bool get_settingFile(string str)
        {
            string mn = "[get_settingFile]";
            log(mn + TorveNix.KjString.str_Enter + ", " + str);

            string fname;

            TorveNix.KjString r = new TorveNix.KjString(str);

            // Line shapes: "File:latest:<url>" downloads and unpacks, and "File:<word>:<url>" with
            // any other word deletes the local copy of <url>. Each Divide at ':' followed by
            // useLatter drops the leading part.
            if (r.Divide(":", null) == false)
                return false;   // ==> OUT

            r.useLatter();

            if (r.StartsWith_igC("latest:"))
            {
                if (r.Divide(":", null) == false)
                    return false;   // ==> OUT

                r.useLatter();

                fname = get_localFname(r);
                if (fname == null)
                    return false;

                // The file named by this URL's hash already exists, so the URL counts as done and
                // is not downloaded again.
                if (TorveNix.KjFile.Exists(fname, false))
                {
                    log(mn + " Exists \"" + fname + "\", (" + r.String + ")");
                    return true;
                }

                // Without RegularUser a popup is shown and true is returned. The page hash stays,
                // so this line is not retried until the page changes.
                if (!_f1.Util.RegularUser)
                {
                    // 正規ユーザ未登録なので保留
                    KjFormClassNs.PopupMessage.execBy_DLG(_f1,
                        "サーバに最新のマクロがありますが、\r\n"
                        + "まだ「正規ユーザ」登録されていない為、\r\n"
                        + "自動更新は実行されません。\r\n"
                        + "File: " + r.String,
                        30, KjFormClassNs.PopupMessage.DispMode.WorkArea_LowerRight, _f1.Colors);
                    return true;
                }

                KjTcpIp.HttpAccess httpi = get_httpInfo(r.String);
                if (httpi == null)
                    return false;

                // A download of under 1 byte counts as failure, which makes the caller blank the
                // page hash.
                if (httpi.get_recvBinary(fname) < 1)
                    return false;

                log(mn + " Downloaded as \"" + fname + "\", (" + r.String + ")");

                KjFormClassNs.PopupMessage.execBy_DLG(_f1,
                    "Macro updated. Zip file is downloaded.\r\nFrom: "
                        + r.String + "\r\nSaved as: " + fname,
                    5, KjFormClassNs.PopupMessage.DispMode.WorkArea_LowerRight, _f1.Colors);

                // Unpacking starts only after the zip is saved; unzipWrite logs its own
                // exceptions.
                unzipWrite(fname);

                return true;
            }

            // Any marker other than "latest" reaches this delete branch.
            if (r.Divide(":", null) == false)
                return false;   // ==> OUT
            r.useLatter();

            fname = get_localFname(r);
            log(mn + " Delete \"" + fname + "\", (" + r.String + ")");
            TorveNix.KjFile.Delete(fname);

            return true;
        }

        #endregion



        #region マクロのunzip

        /// <summary>
        /// urlからローカルマクロzipファイルのパスを収得
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private string get_localFname(TorveNix.KjString url)
        {
            TorveNix.KjString str = url;
            //字句解析

            // 文末の空白文字は削除
            str.Trim(null, new char[] { ' ', '\t', '\u3000' });

            // The local name is _macroDir, '\', the MD5 text of the trimmed URL, then the ext
            // substring taken at its last '.'. Each distinct URL string maps to one file.
            if (url.NOZLS)
                return null;

            int dotP = url.lastIndexOf(-1, 0, ".", false);
            // A URL without any '.' gives null.
            if (dotP < 0)
                return null;

            string ext = url.substring(dotP, false);

            // md5 goes in holding "x2" and is the text used in the name afterward; a null hash
            // result gives null.
            string md5 = "x2";
            if (TorveNix.EncDec.get_MD5hash(url.String, "UTF-8", ref md5) == null)
                return null;

            string fullname = _macroDir + "\\" + md5 + ext;

            return fullname;
        }


        public void unzipWrite(string srcPath)
        {
            try
            {
                UpdateEngineCore core = new UpdateEngineCore(_f1, _macroDir, false);

                string outErrMsg = null;
                // outErrMsg starts as "" only when _f1.DebugNow is set, null otherwise. Any
                // non-empty text that comes back is added to _f1.Henrietta.
                if (_f1.DebugNow)
                    outErrMsg = "";

                TorveNix.StringUtil msgs = null;
                // pstwEnc is the Shift_JIS encoding handed to unzipAndWrite.
                System.Text.Encoding pstwEnc = TorveNix.TextEnc.getEncoding("Shift_JIS");
                core.unzipAndWrite(
                    srcPath,
                    pstwEnc,
                    true,
                    ref msgs,
                    ref outErrMsg);

                if (TorveNix.KjString.notNOZLS(outErrMsg))
                    _f1.Henrietta.add_wM(outErrMsg);
            }
            catch (Exception ex)
            {
                // Exceptions are logged with path and message only; callers get no failure signal.
                eLog("[unzipWrite] " + srcPath + ", " + ex.Message);
            }
            return;
        }
        #endregion

    }  // class Update_ctrlMacro
}  // RenvoTix
