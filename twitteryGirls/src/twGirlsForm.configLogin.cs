/*
 * Sets up the main form's environment and walks a new Twitter account through login. setForm1Color
 * loads the config and registry files, the optional debug log, the launch manager, the chime
 * settings and the colour, and it stores the colour. The login menu opens an input form, and an
 * optional second form takes a custom consumer key and secret. The entered values go to
 * twitterLogin_th on a worker thread. That thread calls getToken_appLogin_cft, which fetches the
 * OAuth authorize page and posts the credentials with cookies, using the two redirect-following
 * HTTP helpers. It reads the PIN, gets an access token and writes an account file, which is then
 * loaded.
 */
using System;

namespace twitteryGirls
{
    public partial class twGirlsForm : System.Windows.Forms.Form
    {
        //change form color
        string setForm1Color(string colName)
        {
            // Log tag. It prefixes the "Logging start" line written once a debug log is
            // configured.
            string _d = "[setForm1Color]";
            //
            this.Env = new KjFormClassNs.ColorPack(colName, _log); //環境検査
            // Env.CtrlDir must be set here, because every path below is built from it.
            setDir(ref Env); //関連dirを一括セット

            //Twitteryのコンフィグファイル
            string fn = this.Env.CtrlDir + @"\twitteryGirls.cfg";
            //文字列ファイル読みこみ
            TorveNix.KjLog c = new TorveNix.KjLog(fn, false);

            //コンフィグをすべて読みこむ
            Config = c.readFile_flags(TorveNix.KjLog.rMode.realTrimDQ |
                TorveNix.KjLog.rMode.noAddBlank | TorveNix.KjLog.rMode.finderDelBox);

            //環境レジストリファイル
            fn = Config.getValue_ssC("file.registry", this.Env.CtrlDir + @"\twitteryGirls.reg");
            // The registry file path can be overridden by "file.registry" in the config. It falls
            // back to twitteryGirls.reg in the control directory. The shortcut, mute and colour
            // steps all read or write this object.
            this.Env.Reg = new TorveNix.registryFile(fn, _log);

            //shortcutファイルを作成
            fn = this.Env.Reg.getString("twGirlsForm.Version.executed", null);
            // The shortcut is made only when the stored executed-version is null or empty, or
            // differs from twGirlsForm.Version. Saving the version afterwards means a given
            // version creates it only once.
            if (!string.IsNullOrEmpty(fn) == false ||
                 !fn.Equals(twGirlsForm.Version, StringComparison.Ordinal))
            {
                // A failed shortcut only shows an error box. The version is still recorded, so it
                // is not retried for this version.
                if (Setup.createShortcut(true) == false)
                {
                    System.Windows.Forms.MessageBox.Show(this, "デスクトップにショートカットを作成できません。",
                        "Shortcut couldn't be created",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Error);
                }
                // Recorded whether or not the shortcut succeeded.
                this.Env.Reg.setString("twGirlsForm.Version.executed", twGirlsForm.Version);
            }


            //debug
            fn = Config.getValue_ssC("debug.log", null);
            // The debug log is replaced only when "debug.log" names a file. Otherwise the existing
            // _log is kept.
            int logSize;
            if (TorveNix.KjString.notNOZLS(fn))
            {
                _log = new TorveNix.DbgLog(fn, true);
                // "debug.log.size" is in kilobytes and defaults to 2000. For example, 2000 gives a
                // MaxSize of 2000 * 1024 = 2,048,000.
                logSize = Config.getValue_asInt("debug.log.size", 2000);
                _log.encoding = "UTF-8";
                _log.MaxSize = logSize * 1024;
                // The first line written through the newly opened debug log.
                log(_d + " Logging start, LogSize=" + logSize);
            }

            //実行ファイル起動マネージャ
            this.Env.plMngr = new PellaLin.ProccessLaunchManager(_log,
                this.Env.CtrlDir + @"\extRelations.txt", //外部exe起動指示ファイル
                    this.Env.CtrlDir + @"\preRunExes.txt", //先行実行exe起動指示ファイル
                    this.Env.CtrlDir + @"\" + PellaLin.AppKeyPathRelations.KEY_PATH_RelationFile, //アプリケーションとGUID-Pathの関係ファイル
                    this.Env.CtrlDir + @"\uaidAppkeyRel.txt",
                    this.Env.CtrlDir + @"\uaidPattern.txt",
                    this.Env.CtrlDir + @"\host-appKey_Relations.txt");   //host-AppKeyとの関係ファイル


            //chime mute
            bool muteOld = false;
            // The flag is read into muteOld, which starts false. Only a stored true changes
            // Env.Mute; a false flag leaves Mute as ColorPack set it.
            this.Env.Reg.get_flag("setting.autoSound.stop", ref muteOld);
            // There is no else branch, so a false flag never clears a Mute that is already set.
            if (muteOld) this.Env.Mute = true;
            //sound
            lock (Config.SyncRoot)
            {
                // The chime reads are grouped under Config.SyncRoot, so another thread holding
                // that lock can't interleave with them. A missing key returns null and keeps Env's
                // existing sound for that event.
                fn = Config.getValue_ssC("Sound.wav.onCopy", null);
                if (fn != null) this.Env.ChimeCopy = fn;
                fn = Config.getValue_ssC("Sound.wav.onTrash", null);
                if (fn != null) this.Env.ChimeDel = fn;
                fn = Config.getValue_ssC("Sound.wav.onMove", null);
                if (fn != null) this.Env.ChimeMove = fn;
                fn = Config.getValue_ssC("Sound.wav.onNetworkError", null);
                if (fn != null) this.Env.ChimeNetworkError = fn;
                fn = Config.getValue_ssC("Sound.wav.onWarning", null);
                if (fn != null) this.Env.ChimeWarning = fn;
            }


            //colorの決定;
            if (colName == null)
            {
                //color file 復帰
                colName = this.Env.Reg.getString("form1_color", "back:white");
            }

            // The four suffix checks keep a name that matches black, navy, lgreen or lcyan.
            // Anything else, including the "back:white" default, drops to the else branch, which
            // normalises it to exactly "back:white".
            if (TorveNix.KjString.EndsWith_ssC("black", colName, 5))
            {
                // The black, navy, lgreen and lcyan branches are identical. The matched name is
                // stored unchanged.
                this.Env.backColor = colName;
            }
            else if (TorveNix.KjString.EndsWith_ssC("navy", colName, 5))
            {
                this.Env.backColor = colName;
            }
            else if (TorveNix.KjString.EndsWith_ssC("lgreen", colName, 5))
            {
                this.Env.backColor = colName;
            }
            else if (TorveNix.KjString.EndsWith_ssC("lcyan", colName, 5))
            {
                this.Env.backColor = colName;
            }
            else
            {
                //color file 初期化
                colName = "back:white";
                // An unrecognised colour is replaced, so the value saved to the registry and
                // returned is always one that the checks above accept or "back:white".
                this.Env.backColor = colName;
            }
            // Env.Back0 is read only after Env.backColor has been assigned for this call.
            this.BackColor = this.Env.Back0;
            //color file 保存
            this.Env.Reg.setString("form1_color", colName);

            // The caller gets the name that was actually applied and saved. This can differ from
            // colName as passed, for example when it was null or not recognised.
            return colName;
        }

        #region アカウント追加-認証
        /// <summary>
        /// Builds the "new login" input form. The form is shown modelessly; its completion arrives
        /// later in twitterLoginEv, registered through addEv_OnInputEnd. Exceptions while building
        /// it are swallowed, so a failure simply shows no form.
        /// </summary>
        void loginToolStripMenuItem1_Click(object sender, EventArgs e)
        {
            try
            {
                //
                KjFormClassNs.KjInputForm f;
                f = new KjFormClassNs.KjInputForm(this.Left + 10, this.Top + 10,
                    "【新規ログイン】" + TorveNix.KjString.CrLf +
                    "Witches Tweetにアカウントを登録します (※アカウントはWebで作成したものが必要)",
                    "☑ twitter New Login - Witches Tweet", this.Env);
                f.HelpPage = this.Env.HelpDir + @"\wt_loginNew.html";
                TorveNix.StringUtil s = new TorveNix.StringUtil();
                // Field 1 choices are built in this order: the last user typed this session (if
                // any), a blank, the previous address from the registry (if any) and another
                // blank, then a placeholder example address.
                if (!string.IsNullOrEmpty(this._twLoginUserCache)) s.add(this._twLoginUserCache);
                s.add("");
                string ss = this.Env.Reg.getString("login.usedAddr.Prev", null);
                if (!string.IsNullOrEmpty(ss))
                {
                    s.add(ss);
                    s.add("");
                }
                s.add("your_mailAddress@mail.example.com");
                f.set_selectList(1, ref s, "User: 登録したメールアドレス (またはScreen Name)", false);
                // Field 1 is trimmed of spaces, line breaks and the listed punctuation, and it
                // restricts non-alphanumerics in ASCII mode to "@._-+", which is what an address
                // or screen name needs.
                f.P_TrimChars[1] = TorveNix.KjString.SpCrLfString + "@<>[]()\"'#";
                f.P_TailChars[1] = TorveNix.KjString.SpCrLfString;
                f.P_AsciiMode[1] = "@._-+";
                f.P_pasteAtOnce[1] = "/";
                TorveNix.StringUtil p = new TorveNix.StringUtil();
                f.set_selectList(2, ref p, "Password: ログインパスワード", false);
                // Field 2 starts with an empty list and is put into password mode 2 for the
                // password entry.
                f.passwMode = 2;
                twAccessInterval.get_inputSelector(f, 3, "TL Interval: TL自動更新間隔", 60, 300);
                // The checkbox chooses the two-page flow. When it is checked, twitterLoginEv opens
                // the consumer key/secret form before logging in.
                f.set_checkBox1("Import (Application Portability)", false, 0, null);
                f.addEv_OnInputEnd(twitterLoginEv);
                // 1 | 2 | 4 equals 7, one bit each for fields 1, 2 and 3.
                f.Obligatory = 1 | 2 | 4;
                f.TopLevel = true;
                f.Show(this);
            }
            catch { }
        }

        //入力終了
        void twitterLoginEv(object s, KjFormClassNs.InputEndEventArgs ev)
        {
            // Runs when the first form closes. It does no network work itself and only decides
            // which worker thread to start.
            string _d = "[twitterLoginEv]";
            try
            {
                log(_d + TorveNix.KjString.str_Enter);

                // A false result (the form was not confirmed) ends here: nothing is cached and no
                // thread starts.
                if (ev.result == false) return;

                //アプリケーション認証
                if (!string.IsNullOrEmpty(ev.Select1))
                {
                    // The entered user is remembered in the session cache and in the registry, so
                    // the next login form offers it first.
                    this._twLoginUserCache = ev.Select1;
                    this.Env.Reg.setString("login.usedAddr.Prev", (string)ev.Select1);
                }
                // check1 == 1 means the import box was ticked. The second page runs on a thread,
                // and twitterLogin_th runs later from its completion. Otherwise twitterLogin_th is
                // started directly with the first form's arguments.
                if (ev.check1 == 1)
                {
                    TorveNix.Threader my_thre;
                    my_thre = new TorveNix.Threader(new TorveNix.Threader.X(twitterLogin2_th), ev);
                    // Both branches use the same reduced priority (-2), so the login work yields
                    // to the UI.
                    my_thre.priority = -2;
                    my_thre.go();
                }
                else
                {
                    TorveNix.Threader my_thre;
                    my_thre = new TorveNix.Threader(new TorveNix.Threader.X(twitterLogin_th), ev);
                    my_thre.priority = -2;
                    my_thre.go();
                }

                log(_d + TorveNix.KjString.str_End);
            }
            catch { }
        } // twitterLoginEv

        //拡張ログイン:入力画面２
        void twitterLogin2_th(object[] prm)
        {
            try
            {
                // Sleep(0) only gives up the rest of the time slice before the second dialog is
                // requested.
                System.Threading.Thread.Sleep(0);
                // prm, which holds the first form's event args, travels on to dlg_login_page2,
                // which stores it as the second form's UserObj. twitterLogin_th later recovers the
                // first page's user and password from it.
                execDlg_p1(dlg_login_page2, prm);
            }
            catch { }
        }
        /// <summary>
        /// Builds the consumer key/secret form. UserObj links it back to the first page, so one
        /// completion event carries both pages' input.
        /// </summary>
        void dlg_login_page2(object prms)
        {
            try
            {
                KjFormClassNs.KjInputForm f;
                f = new KjFormClassNs.KjInputForm(this.Left + 15, this.Top + 15,
                    "Import (oAuth Application Portability)",
                    "Twitter Login - Witches Tweet", this.Env);
                f.HelpPage = this.Env.HelpDir + @"\wt_loginNew_appPort.html";
                TorveNix.StringUtil s = new TorveNix.StringUtil();
                // Each key list starts with a blank entry followed by a placeholder text, for both
                // key and secret.
                s.add("");
                s.add("YOUR_CONSUMER_KEY");
                f.set_selectList(1, ref s, "cKey: ConsumerKey", false);
                f.P_pasteAtOnce[1] = "/";
                TorveNix.StringUtil ss = new TorveNix.StringUtil();
                ss.add("");
                ss.add("YOUR_CONSUMER_SECRET");
                f.set_selectList(2, ref ss, "cSec: ConsumerSecret", false);
                // Field 3 here is the direct-message interval. twitterLogin_th parses it into kdel
                // for read_interval.DM.
                twAccessInterval.get_inputSelector(f, 3, "DM Interval: DM自動取得間隔", 30, 150);
                f.addEv_OnInputEnd(twitterLoginPage2Ev);
                f.Obligatory = 1 | 2 | 4;
                f.TopLevel = true;
                f.UserObj = prms;
                f.Show(this);
            }
            catch { }
        }
        /// <summary>
        /// Completion of the second form. The event passed on is this page's args; twitterLogin_th
        /// detects the two-page case through its UserObj.
        /// </summary>
        void twitterLoginPage2Ev(object s, KjFormClassNs.InputEndEventArgs ev)
        {
            string _d = "[twitterLoginPage2Ev]";
            try
            {
                log(_d + TorveNix.KjString.str_Enter);

                // A form that was not confirmed cancels the whole login, including the first
                // page's input.
                if (ev.result == false) return;

                //apploginされた状態でログインする。
                TorveNix.Threader my_thre;
                my_thre = new TorveNix.Threader(new TorveNix.Threader.X(twitterLogin_th), ev);
                my_thre.priority = -2;
                my_thre.go();

                log(_d + TorveNix.KjString.str_End);
            }
            catch { }
        }
        #endregion 認証

        #region アプリケーション認証


        /// <summary>
        /// Runs the OAuth PIN flow by scraping the authorize page. Each failure returns NG_PREFIX
        /// plus a tag: AL1 for no auth link, AL2 for a failed GET, AL3 for no authenticity token,
        /// OA-POST for a failed post, SERVER-ERROR, oauth_pin:, POST-RESP and AC-TOK.
        /// twitterLogin_th matches the oauth_pin: and AC-TOK: prefixes. On success it returns
        /// OK_PREFIX, and qs holds the access-token response fields. tw and qs may be null, or tw
        /// partly filled, on failure.
        /// </summary>
        public string getToken_appLogin_cft(string user_mailaddr, string user_passw,
            string cKey, string cSec,
            out oAuthTwit.oAuthTwitter tw, out System.Collections.Specialized.NameValueCollection qs)
        {
            // authD receives raw response text: first from the authorization-link request, then
            // from the access-token request. Its final value is the text parsed into qs.
            string e, authD = null; //work
            string ret;

            e = "[getToken_appLogin_cft][" + user_mailaddr + "]";
            // The out parameters are set to null before the try block. An early return or a caught
            // exception then still leaves them defined.
            tw = null;
            qs = null;

            try
            {
                log(e + TorveNix.KjString.str_Enter);

                //無名アプリケーションのcKey, cSecWebUrl
                tw = new oAuthTwit.oAuthTwitter(this.Env.WorkDir,
                    PROXY, cKey, cSec, null, null, _log);

                //authlink取得
                string authlink = tw.get_authorizationLink(ref authD);
                // The raw authD is logged here, and the link is also sent to the user's message
                // area.
                log(e + " authlink=" + authlink + " resp=" + authD);
                showUserMessage_cft(null, "AppLogin: authlink=" + authlink, true);
                // The library reports failure through the link text itself, using NG_PREFIX, not
                // through an exception.
                if (authlink.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal))
                {
                    KjFormClassNs.PopupMessage.execBy_DLG(this,
                        "authlink cannot get, " + authlink,
                        40, KjFormClassNs.PopupMessage.DispMode.DelayClose, this.Env);
                    // The failure tag AL1 is followed by the returned link text, which carries the
                    // library's NG message.
                    return TorveNix.KjString.NG_PREFIX + "AL1:" + authlink;
                }
                log(e + " authlink=" + authlink +
                    " tw.oAuth_Token=" + tw.oAuth_Token);

                //認証ページを取得する。→認証KeyPage取得(get), cokie用意する。
                TorveNix.TripleStr tsCookie = null;
                // httpId is passed to both HTTP helpers as the exec id, and it also appears in the
                // names of the saved response files.
                int httpId = 999;
                // tsCookie starts as null and is filled by the GET. The same cookie set is later
                // extended and sent with the POST, so the session from the authorize page carries
                // over.
                string err = twitterLogin_httpGet(httpId, authlink, ref tsCookie, out KjTcpIp.HttpAccess acc);
                if (err.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal))
                {
                    //getしたが失敗した。
                    KjFormClassNs.PopupMessage.execBy_DLG(this,
                        "!authlink http-get error, " + err,
                        40, KjFormClassNs.PopupMessage.DispMode.DelayClose, this.Env);
                    // The failure tag AL2 carries the authlink, while the popup shows the helper's
                    // error text.
                    return TorveNix.KjString.NG_PREFIX + "AL2:" + authlink;
                }
                // The authorize page is saved as an HTML file in the work directory. It is opened
                // in a browser if the token can't be found.
                TorveNix.KjLog kLog = new TorveNix.KjLog(this.Env.WorkDir, "witchesTweet_oAuth_" + httpId + "_get",
                    0, "html");
                kLog.writeText_openAfresh(null, false);
                kLog.writeText_one(acc.PageTextBody);
                kLog.Close();
                log(e + " Got authlink http-get resp, see " + kLog.FileName);

                TorveNix.KjString kStrAuth = new TorveNix.KjString(acc.PageTextBody);
                // The token is taken from the text after the first ".form_authenticity_token" and
                // between the next pair of single quotes. For example, ...form_authenticity_token
                // = 'abc'; yields abc. If any step fails, AuthenticityToken keeps its previous
                // value.
                if (kStrAuth.Divide_igC(".form_authenticity_token", ""))
                {
                    kStrAuth.useLatter();
                    if (kStrAuth.useLatter('\'') && kStrAuth.useFormer('\''))
                    {
                        tw.AuthenticityToken = kStrAuth.String;
                    }
                }
                // A missing token stops the login. The saved page is opened for the user to
                // inspect.
                if (TorveNix.KjString.isNOZLS(tw.AuthenticityToken))
                {
                    KjFormClassNs.PopupMessage.execBy_DLG(this,
                        "!Error, AuthenticityToken is NOZLS",
                        40, KjFormClassNs.PopupMessage.DispMode.DelayClose, this.Env);
                    //?web
                    this.Env.execWebApp(kLog.FileName);
                    return TorveNix.KjString.NG_PREFIX + "AL3:";
                }

                //post
                TorveNix.KjString kStrEmail = new TorveNix.KjString(user_mailaddr);
                TorveNix.KjString kStrPa = new TorveNix.KjString(user_passw);
                // The form whose id is login_form is used. If none is found, index 0, the first
                // form on the page, is used instead.
                int loginForm = KjTcpIp.webPageFormParams.findFormByAttribute(acc.PageTextBody, "id", "login_form");
                if (loginForm < 0) loginForm = 0;
                KjTcpIp.webPageFormParams pars = new KjTcpIp.webPageFormParams(acc.PageTextBody, loginForm,
                     _log);
                // A literal "+" in the address is replaced by %2B before the field is set.
                kStrEmail.Replace("+", "%2B", true);
                // The normal set is tried first. If it fails, a second call with IfNotExistThenAdd
                // can add the field. A failure in both is only logged, and the post still goes
                // ahead.
                if (pars.setParam("username_or_email", true, kStrEmail.String, false) == false)
                {
                    if (pars.setParam("username_or_email",
                        KjTcpIp.webPageFormParams.setParamMode.IfNotExistThenAdd, kStrEmail.String, true)
                        == false)
                    {
                        eLog(e + " username_or_email param Error");
                    }
                }
                if (pars.setParam("password", true, kStrPa.String, false) == false)
                {
                    if (pars.setParam("password",
                        KjTcpIp.webPageFormParams.setParamMode.IfNotExistThenAdd, kStrPa.String, false) == false)
                    {
                        eLog(e + " password param Error");
                    }
                }

                // Removing the cancel and deny fields leaves only the approving submit data in the
                // posted form.
                pars.deleteParam("cancel", true);
                pars.deleteParam("deny", true);
                string postData = pars.get_postData_urlencoded("UTF-8");

                string charset = "UTF-8";
                // The form is posted as UTF-8 bytes. charset is passed by ref and is reused below
                // for another value.
                byte[] post_utf8 = TorveNix.ByteConv.Uni2Other(postData, ref charset);

                //cokieにoAuth用の情報も埋め込んでおく。
                charset = TorveNix.KjTime.convTime_tZone(KjTcpIp.HttpAccess.TimeZone, "+0900", out int tzOffs);
                // The offset from convTime_tZone is multiplied by 60 to get seconds. For example,
                // 540 becomes 32400. It is sent as the tz_offset_sec cookie for .twitter.com.
                tzOffs *= 60; //sec
                KjTcpIp.HttpAccess.setCookieManually(ref tsCookie,
                    "tz_offset_sec", tzOffs.ToString(), ".twitter.com", "/");
                if (twGirlsForm.DebugNow) log(e + " tz_offset_sec=\"" + tzOffs.ToString()
                    + "\" , domain=\".twitter.com\" , path=\"/\"");

                if (twGirlsForm.DebugNow) log(e + " posting... postData.Length=" + (postData == null ? 0 : postData.Length));
                // The cookie dump is written through _log only while tsCookie.Log is set. It is
                // reset to null right after, so later cookie operations don't log.
                if (twGirlsForm.DebugNow)
                {
                    tsCookie.Log = this._log;
                    tsCookie.dump(e + "[Cookie]");
                    tsCookie.Log = null;
                }
                //認証ページを取得する。→認証KeyPage取得

                string authWebsite = "https://twitter.com/oauth/authorize";
                // The POST goes to the fixed authorize URL with authlink as the referer. The
                // helper switches to GET for any redirect it follows.
                err = twitterLogin_httpPost(httpId, authWebsite /*form-action-link*/, authlink, //refere-link
                     post_utf8, ref tsCookie, out acc);

                if (err.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal))
                {
                    //postしたがエラーになった。
                    KjFormClassNs.PopupMessage.execBy_DLG(this,
                        "!Error, login post error, " + err,
                        40, KjFormClassNs.PopupMessage.DispMode.DelayClose, this.Env);
                    // On a post failure the auth link is opened in the browser, so the user can
                    // finish authorisation by hand.
                    this.Env.execWebApp(authlink);
                    return TorveNix.KjString.NG_PREFIX + "OA-POST:";
                }

                //応答確認
                kLog = new TorveNix.KjLog(this.Env.WorkDir, "oAuth_" + httpId + "_post",
                    0, "tmp");
                // The post response is saved as a .tmp file in the work directory for diagnosis.
                kLog.writeText_openAfresh(null, true);
                kLog.writeText_one(acc.PageTextBody);
                kLog.Close();
                log(e + " posted, see " + kLog.FileName);

                //oauth_pin取り出し
                int divPin = KjTcpIp.webPageFormParams.findTagByAttribute(acc.PageTextBody, 0,
                     "<div", "id", "oauth_pin");
                // With no oauth_pin div, a "Something is technically wrong" page is reported as a
                // server error. Any other page returns the oauth_pin: tag, which twitterLogin_th
                // treats as a possibly unconfirmed account. Both cases open the auth link.
                if (divPin < 0)
                {
                    if (acc.PageTextBody != null && acc.PageTextBody.IndexOf(
                        "<h2>Something is technically wrong",
                        StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        KjFormClassNs.PopupMessage.execBy_DLG(this,
                        "!サーバーで技術的なエラーです。後でアクセスしてください。" + TorveNix.KjString.CrLf +
                        TorveNix.KjString.CrLf + authlink,
                        40, KjFormClassNs.PopupMessage.DispMode.DelayClose, this.Env);
                        this.Env.execWebApp(authlink);
                        return TorveNix.KjString.NG_PREFIX + "SERVER-ERROR: Something is technically wrong";
                    }

                    this.Env.execWebApp(authlink);
                    return TorveNix.KjString.NG_PREFIX + "oauth_pin:";
                }
                int divEnd, ss;
                // The PIN is the inner text of the oauth_pin div, with spaces and line breaks
                // trimmed. divEnd and ss are required out parameters and are not used.
                string oauth_pin = KjTcpIp.webPageFormParams.getTagInner(acc.PageTextBody, divPin, "div", out divEnd, out ss);
                if (oauth_pin != null) oauth_pin = oauth_pin.Trim(TorveNix.KjString.SpCrLfChars);
                if (TorveNix.KjString.isNOZLS(oauth_pin))
                {
                    //postしたがエラーになった。
                    KjFormClassNs.PopupMessage.execBy_DLG(this,
                        "!Error, oauth_pin empty",
                        40, KjFormClassNs.PopupMessage.DispMode.DelayClose, this.Env);
                    return TorveNix.KjString.NG_PREFIX + "POST-RESP:Empty: oauth_pin";
                }

                // If the div wraps the PIN in a code tag, the text between "<code>" and the next
                // "<" is kept. For example, <code>1234567</code> gives 1234567. An empty result
                // keeps the untrimmed text.
                if (oauth_pin.IndexOf("<code>") >= 0)
                {
                    TorveNix.KjString ks = new TorveNix.KjString(oauth_pin);
                    if (ks.Divide("<code>", null)) ks.useLatter();
                    ks.useFormer('<');
                    if (ks.not_NOZLS) oauth_pin = ks.String;
                }
                log(e + " oauth_pin=" + oauth_pin);
                showUserMessage_cft(null, "AppLogin: oauth_pin=" + oauth_pin, true);

                //アクセストークンを得る。
                tw.PinCode = oauth_pin;
                // The access-token exchange uses the PIN and fills authD with the response text.
                // An NG result maps to the AC-TOK: tag.
                err = tw.get_accessToken(ref authD);
                if (twGirlsForm.DebugNow) log(e + " get_accessToken() returned " + err + ", resp.Length=" + (authD == null ? 0 : authD.Length));
                if (err.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal))
                {
                    //postしたがエラーになった。
                    KjFormClassNs.PopupMessage.execBy_DLG(this,
                        "!Error, get_accessToken() returned " + err,
                        40, KjFormClassNs.PopupMessage.DispMode.DelayClose, this.Env);
                    return TorveNix.KjString.NG_PREFIX + "AC-TOK:";
                }


                // The access-token response is parsed as a query string. twitterLogin_th reads
                // oauth_token, oauth_token_secret, user_id and screen_name from qs.
                qs = System.Web.HttpUtility.ParseQueryString(authD);
                ret = TorveNix.KjString.OK_PREFIX;

            }
            catch (Exception ex)
            {
                // Any exception becomes an NGEX_PREFIX result, which the caller checks only
                // through its NG prefix test.
                ret = TorveNix.KjString.NGEX_PREFIX + ex.ToString();
            }

            return ret;
        }



        #endregion

        //login & token後
        void twitterLogin_th(object[] prm)
        {
            // Worker thread for both login paths. It gets tokens, checks the screen name and
            // writes the account file, then loads it and re-enables the top menu. Exceptions are
            // only logged, so a failure after the file is written leaves the file in place.
            string _d = "[twitterLogin_th]";

            try
            {
                // execId is advanced on every call. Its previous value appears in the log tag only
                // while debugging.
                if (twGirlsForm.DebugNow) _d = _d + "[" + execId.readAndAdd(1) + "]"; else execId.readAndAdd(1);
                // A short pause before any login work starts on this thread.
                System.Threading.Thread.Sleep(50);
                log(_d + TorveNix.KjString.str_Enter);

                //#1. 情報を収集
                KjFormClassNs.InputEndEventArgs ev =
                    prm[0] as KjFormClassNs.InputEndEventArgs;
                KjFormClassNs.InputEndEventArgs ev2 = null;
                // A set UserObj means the call came from the second page. ev2 then holds the key,
                // secret and DM interval, and ev is replaced by the first page's args taken from
                // UserObj[0], which hold the user and password.
                if (ev.UserObj != null)
                {
                    object[] objs = ev.UserObj as object[];
                    ev2 = ev;
                    ev = objs[0] as KjFormClassNs.InputEndEventArgs;
                    if (ev == null)
                    {
                        eLog(_d + " ? InputEndEventArgs");
                        return;
                    }
                }

                //cKey, cSec
                string cKey = TW_consumerkey;
                string cSec = TW_consumersecret;

                //用途
                TorveNix.KjString kdel = new TorveNix.KjString("300");

                //第2ページから呼び出された？
                bool applyConfFile = true;//TL用のconfファイルに適用する
                // Only the part of the chosen interval before "(" is kept. If that is empty after
                // trimming, it reverts to "300".
                if (ev2 != null)
                {
                    if (string.IsNullOrEmpty(ev2.Select1) == false &&
                        string.IsNullOrEmpty(ev2.Select2) == false)
                    {
                        cKey = ev2.Select1;
                        cSec = ev2.Select2;
                        // A custom key turns applyConfFile off. This is what writes ConsumerKey
                        // and ConsumerSecret into the account file below.
                        applyConfFile = false;//標準keyでだけ、conf適用する
                    }
                    kdel.String = ev2.Select3;
                    if (kdel.Divide("(", null)) kdel.useFormer();
                    kdel.Trim(null, TorveNix.KjString.CrLfChars);
                    if (kdel.NOZLS) kdel.String = "300";
                }

                //#3. TLログイン
                string ret = getToken_appLogin_cft(ev.Select1, ev.Select2,
                    cKey, cSec,
                    out oAuthTwit.oAuthTwitter tw, out System.Collections.Specialized.NameValueCollection qs);
                log(_d + " getToken_appLogin_cft() returned " + ret);
                // Any NG result aborts the login with a message. The oauth_pin: and AC-TOK:
                // failures get the extra hint about unconfirmed mail verification; all others get
                // a plain retry message.
                if (ret.StartsWith(TorveNix.KjString.NG_PREFIX, StringComparison.Ordinal))
                {
                    //ログイン失敗
                    bool bRet = false;
                    if (ret.StartsWith(TorveNix.KjString.NG_PREFIX + "oauth_pin:",
                        StringComparison.Ordinal))
                    {
                        bRet = true;
                    }
                    else if (ret.StartsWith(TorveNix.KjString.NG_PREFIX + "AC-TOK:",
                        StringComparison.Ordinal))
                    {
                        bRet = true;
                    }
                    if (bRet)
                    {
                        showUserMessage_cft("!「" + ev.Select1 + "」でログインできません。アカウントのメール認証が" +
                            "完了していない可能性があります。" + TorveNix.KjString.CrLf +
                            "後でやりなおしてください。" +
                            TorveNix.KjString.CrLf + ret,
                            "Login Error: Check account confirmation status (see received mail). " +
                            ret, false);
                    }
                    else
                    {
                        showUserMessage_cft("!「" + ev.Select1 + "」でログインできません。後でやりなおしてください。" +
                            TorveNix.KjString.CrLf +
                            ret,
                            "Login Error: " + ret, false);
                    }
                    return;
                }

                //#4. get screen name
                ret = get_userDetailInfo(tw, qs["screen_name"], out System.Collections.Hashtable ht);
                log(_d + " get_userDetailInfo() returned " + ret);
                // Only an empty result counts as failure here. An NG-prefixed string would pass
                // this check.
                if (string.IsNullOrEmpty(ret))
                {
                    showUserMessage_cft("!「" + ev.Select1 + "」でログインできません (Scrren Name 取得NG)。後でやりなおしてください。" +
                        TorveNix.KjString.CrLf + ret,
                        "Login Error: " + ret, false);
                    return;
                }

                //#5. アカウント情報保存
                //#5.1 CharSave
                string fp = AccountDir;//填める先
                // If AccountDir does not exist, the file goes to the user's Documents folder.
                if (TorveNix.KjDir.Exists(fp, true) == false)
                {
                    fp = TorveNix.KjDir.myDocDir; //マイドキを利用する
                }
                ret = TorveNix.KjString.FilenameCharsConvert(qs["screen_name"],
                    TorveNix.KjString.filenameCharsMode.All_asIs
                        | TorveNix.KjString.filenameCharsMode.Default);
                // The account file is named tw_{user_id}_{screen_name}.txt, with the screen name
                // converted to filename characters. For example, user 42 with screen name abc
                // gives tw_42_abc.txt.
                string fn = fp + "\\tw_" + qs["user_id"] + "_" + ret + ".txt";
                // An existing file for the same account is renamed to .bak before the new one is
                // written.
                if (TorveNix.KjFile.Exists(fn, true))
                {
                    //バックアップ
                    TorveNix.KjFile.Rename(fn, fn + ".bak", true);
                }

                //#5.2 
                TorveNix.KjLog kLog = new TorveNix.KjLog(fn, true);
                kLog.writeText_openAfresh(null, true);
                kLog.writeText_one("//ついった (Generated: " + TorveNix.KjTime.convTicksToString(-1, "") + ")");
                kLog.writeText_one("user: " + ev.Select1);
                // The password is not stored as entered. It is written as the output of
                // Rossa.encode with AccountContainer.Pleroma, in double quotes.
                string ss = KjTcpIp.Rossa.encode(ev.Select2,
                    AccountContainer.Pleroma);
                kLog.writeText_one("Wssap: \"" + ss + "\"");
                kLog.writeText_one("oauth_token: " + qs["oauth_token"]);
                kLog.writeText_one("oauth_token_secret: " + qs["oauth_token_secret"]);
                kLog.writeText_one("user_id: " + qs["user_id"]);
                kLog.writeText_one("screen_name: " + qs["screen_name"]);
                //ここはhashTableから取得する
                kLog.writeText_one("name: \"" +
                    TorveNix.KjString.escapeQuote(ht["name"] as string) + "\"");
                // The keys are written only for the page-2 custom-key path. On the default path,
                // the built-in keys are used.
                if (applyConfFile == false)
                {
                    //特殊-export
                    kLog.writeText_one("ConsumerKey: " + cKey);
                    kLog.writeText_one("ConsumerSecret: " + cSec);
                }
                // The first page's interval is parsed the same way as the DM interval: the part
                // before "(", defaulting to "300".
                TorveNix.KjString kint = new TorveNix.KjString(ev.Select3);//UserSideの指定
                if (kint.Divide("(", null)) kint.useFormer();
                kint.Trim(null, TorveNix.KjString.CrLfChars);
                if (kint.NOZLS) kint.String = "300";
                kLog.writeText_one("read_interval: " + kint.String);

                kLog.writeText_one("read_interval.DM: " + kdel.String);
                kLog.Close();
                // The freshly written file is loaded as an account.
                MyAccounts_loadFile(kLog.FileName, false/*conf適用*/);

                string name = ht["name"] as string;
                string nameSn = name + "(" + qs["screen_name"] + ")";

                showUserMessage_cft("アカウント「" + nameSn + "」を登録しました。", nameSn +
                    ": Registed, (Twitter User Id=" + qs["user_id"] + ")", false);

                // The top menu is re-enabled only after a successful registration.
                enableTopMenu(true);

                log(_d + TorveNix.KjString.str_End + " (file=" + kLog.FileName + ")");
            }
            catch (Exception ex)
            {
                eLog(_d + ex.ToString());
            }
        } // twitterLogin_th

        #region http access
        //acc はdefault値なしとする
        string twitterLogin_httpGet(int exec_id, string authlink, ref TorveNix.TripleStr cookie,
            out KjTcpIp.HttpAccess acc)
        {
            // GETs authlink and follows redirects, for at most 16 requests. Cookies received on
            // each hop are merged into cookie and sent on the next. The acc of the last request is
            // returned through the out parameter.
            string e = "[twitterLogin_httpGet][exec_id=" + exec_id + "]";
            acc = null;
            try
            {
                log(e + TorveNix.KjString.str_Enter + " GettingNow...");
                int i, tryMax = 16;
                string visit = authlink;
                const int reLocateTryMax = 3;
                // If all 16 tries end in relocation, the loop exits and still returns OK_PREFIX
                // with the last response.
                for (i = 0; i < tryMax; i++)
                {
                    //確認
                    if (TorveNix.KjString.isNOZLS(visit))
                    {
                        return TorveNix.KjString.NG_PREFIX + " httpUrl is NOZLS";
                    }

                    // A fresh HttpAccess is made for each hop. Only the cookie set and the URL
                    // carry between iterations.
                    acc = new KjTcpIp.HttpAccess(oAuthTwit.oAuthTwitter.web_UserAgent, visit, null,
                        false, this.Env.WorkDir);

                    acc.mDLG_notice = dlg_downloadNotice;
                    // Setting a dummy notice-user value makes the download-notice callback ignore
                    // these requests.
                    acc.dlg_NoticeUserInfo = "dummy";//デフォルト無視のため
                    acc.Header_AcceptLang = oAuthTwit.oAuthTwitter.web_AcceLang;

                    // PROXY resolves the server, port and SSL flag for each URL, so a redirect to
                    // another host or scheme is handled.
                    PROXY.getServer(visit, out string server, out int port, out bool ssl);
                    if (acc.init_getHeader(server, port, PROXY.AbsoluteURI, true) == false)
                    {
                        return TorveNix.KjString.NG_PREFIX + " init_getHeader() returned false";
                    }
                    acc.setCookie(cookie, visit);
                    if (acc.getWebPage(60, exec_id, ssl) == false)
                    {
                        string d = " ? getWebPage(), httpUrl=" + visit;
                        eLog(e + d);
                        return TorveNix.KjString.NG_PREFIX + d;
                    }
                    // Cookies must be collected before the relocation check. Otherwise the next
                    // hop would lose cookies set by a redirect response.
                    acc.receivedCookies(ref cookie);
                    string retvS;
                    // isRelocated returns null when there is no redirect, which ends the loop. An
                    // empty string repeats the same URL; any other string becomes the next URL.
                    if ((retvS = acc.isRelocated(reLocateTryMax)) == null) { break; }
                    if (retvS.Length > 0) visit = retvS;
                    log(e + "[" + i + "] TryLoop. httpUrl=" + visit);
                }
                log(e + TorveNix.KjString.str_End);
                return TorveNix.KjString.OK_PREFIX;
            }
            catch (Exception ex)
            {
                eLog(e + ex.ToString());
                return TorveNix.KjString.NG_PREFIX + ex.ToString();
            }
        }

        /// <summary>
        /// Same redirect loop as twitterLogin_httpGet, but the first request POSTs the form bytes
        /// with the given referer. Any redirect it follows is fetched with GET. The referer stays
        /// the original one on every hop.
        /// </summary>
        string twitterLogin_httpPost(int exec_id, string authlink, string referer, byte[] postData,
            ref TorveNix.TripleStr cookie,
            out KjTcpIp.HttpAccess acc)
        {
            string e = "[twitterLogin_httpPost][exec_id=" + exec_id + "]";
            acc = null;
            try
            {
                log(e + TorveNix.KjString.str_Enter + " GettingNow...");
                int i, tryMax = 16;
                string visit = authlink;
                bool bPost = true;
                const int reLocateTryMax = 3;
                for (i = 0; i < tryMax; i++)
                {
                    //確認
                    if (TorveNix.KjString.isNOZLS(visit))
                    {
                        return TorveNix.KjString.NG_PREFIX + " httpUrl is NOZLS";
                    }

                    acc = new KjTcpIp.HttpAccess(oAuthTwit.oAuthTwitter.web_UserAgent, visit, referer,
                        false, this.Env.WorkDir);
                    if (twGirlsForm.DebugNow) acc.log = this._log;
                    acc.mDLG_notice = dlg_downloadNotice;
                    acc.dlg_NoticeUserInfo = "dummy";//デフォルト無視のため
                    acc.Header_AcceptLang = oAuthTwit.oAuthTwitter.web_AcceLang;
                    // Each request here sets minimumWaitMsec to 60 * 1000 (60000 ms); the GET
                    // helper does not set it.
                    acc.minimumWaitMsec = 60 * 1000;

                    PROXY.getServer(visit, out string server, out int port, out bool ssl);
                    if (bPost)
                    {
                        //postで取得
                        string formCont = "application/x-www-form-urlencoded";
                        if (acc.init_postHeader(server, port, PROXY.AbsoluteURI,
                             formCont, postData) == false)
                        {
                            return TorveNix.KjString.NG_PREFIX + " init_postHeader() returned false";
                        }
                    }
                    else
                    {
                        //getで取得
                        if (acc.init_getHeader(server, port, PROXY.AbsoluteURI, true) == false)
                        {
                            return TorveNix.KjString.NG_PREFIX + " init_getHeader() returned false";
                        }
                    }
                    // The cookie set passed in from the GET phase is sent, so the post runs in the
                    // same session.
                    acc.setCookie(cookie, visit);
                    if (acc.getWebPage(60, exec_id, ssl) == false)
                    {
                        string d = " ? getWebPage(), httpUrl=" + visit;
                        eLog(e + d);
                        return TorveNix.KjString.NG_PREFIX + d;
                    }
                    acc.receivedCookies(ref cookie);
                    string retvS;
                    if ((retvS = acc.isRelocated(reLocateTryMax)) == null) { break; }
                    // After the first redirect, bPost is false for good, so the form data is sent
                    // only once. An empty relocation string repeats the request without changing
                    // the method.
                    if (retvS.Length > 0)
                    {
                        visit = retvS; bPost = false;
                    }
                    log(e + "[" + i + "] TryLoop. httpUrl=" + visit);
                }
                log(e + TorveNix.KjString.str_End);
                return TorveNix.KjString.OK_PREFIX;
            }
            catch (Exception ex)
            {
                eLog(e + ex.ToString());
                return TorveNix.KjString.NG_PREFIX + ex.ToString();
            }
        }
        #endregion
    }
}
