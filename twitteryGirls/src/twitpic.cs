/*
 * Uploads one image file to twitpic or yfrog for a Twitter account and reports the outcome as a
 * string beginning with the library's OK, NG or NGEX prefix instead of throwing. The constructor
 * stores the form, account, file name and message, and reads the consumer key and secret plus the
 * account's access token and secret; a failure there is kept in ERROR. httpPost sends every
 * credential as a multipart form field to the v1 endpoint and follows redirects itself.
 * httpPost_v2 and httpPost_yfrog call private OAuth echo helpers, which sign a Twitter
 * verify-credentials GET and forward that signature in headers. All three public methods turn an
 * HTTP status of 400 or more into an NG string that carries the XML "message" element from the
 * response.
 */
using System;

using KjTcpIp;
using TorveNix;

namespace twitteryGirls
{
    /// <summary>
    /// Each instance serves one file and one message. The constructor never throws and the upload
    /// methods do not read ERROR, so callers check ERROR themselves after construction.
    /// </summary>
    public class twitpic {
        /// <summary>
        /// MyApp key of twitpic.
        ///   Go to https://dev.twitpic.com/apps/new
        ///   Register your apps, and edit "TwitpicKeyDefault" definition.
        /// </summary>
        static readonly string TwitpicKeyDefault = "YOUR_TWITPIC_API_KEY";


        

        /// <summary>
        /// yfrog key
        ///   Go to code.google.com/p/yfrog/wiki/API_Key
        ///   Register your apps, and edit "yfrogKeyDefault" definition.
        /// </summary>
        static readonly string yfrogKeyDefault = "YOUR_YFROG_API_KEY";


        /// <summary>
        /// Source of the debug log, the work directory (Env.WorkDir) and the proxy settings (PROXY)
        /// that httpPost uses.
        /// </summary>
        private twGirlsForm _f1;
        private AccountContainer _ac;
        private string _fname;
        private string _message;
        /// <summary>
        /// Filled together with _postData by get_postData and sent with it by httpPost, so the body
        /// and its content type always come from the same build.
        /// </summary>
        private string _cType;
        /// <summary>
        /// Stays at its default until get_postData runs; httpPost reads its Byte array only after a
        /// successful build.
        /// </summary>
        private KjByte _postData = default;


        // twitpic v2 
        private string _consumerToken;
        /// <summary>
        /// Of these three fields and _consumerToken, only httpPost reads them, sending them as
        /// plain form fields. The v2 and yfrog paths sign through the account's own oAuthTwitter
        /// object instead.
        /// </summary>
        private string _consumerSecret;
        private string _oauthToken;
        private string _oauthSecret;
        /// <summary>
        /// Error Message
        /// </summary>
        public string ERROR;

        /// <summary>
        /// Null when the form has no log; log and eLog then drop their messages silently.
        /// </summary>
        private DbgLog _log = null;
        public DbgLog Log { get { return _log; } }
        /// <summary>
        /// The "[twitpic]" and "[!][twitpic]" tags let normal and error lines from this class be
        /// told apart in a shared log.
        /// </summary>
        private void log(string mess) { if (_log == null) return;  _log.wLog("[twitpic]" + mess); }
        private void eLog(string str) { if (_log == null) return;  _log.wLog("[!][twitpic]" + str); }

        /// <summary>
        /// Constructor
        /// </summary>
        public twitpic(twGirlsForm f1, AccountContainer ac,
                            string fname, string message_str)
        {
            // Any exception here, such as a null form or account, ends up in ERROR as NGEX prefix
            // plus the exception text, so construction never fails outward.
            try
            {
                _f1 = f1;
                _log = _f1.Log;
                _ac = ac;
                _fname = fname;
                _message = message_str;

                //  oAuth comes from .twpilist (_ac)
                _consumerToken = ac.get_oAuthTwitter().ConsumerKey;
                _consumerSecret = ac.get_oAuthTwitter().ConsumerSecret;
                // oAuthToken_get reports through a status string; an NG prefix means the access
                // token pair could not be obtained.
                string errstr = ac.oAuthToken_get(out _oauthToken, out _oauthSecret);
                // Ordinal comparison matches the prefix byte for byte, whatever the current
                // culture.
                if (errstr.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                {
                    ERROR = errstr;
                    // The fields assigned earlier stay set, so the object still exists but ERROR
                    // marks it as unusable.
                    return;
                }
            }
            catch (Exception ex) { ERROR = KjString.NGEX_PREFIX + ex.ToString(); }
        }

        /// <summary>
        /// build the multipart post data for uploading
        /// </summary>
        /// <param name="wp">form parameters to post</param>
        /// <returns>length of the post data, -1 on error</returns>
        private int get_postData(webPageFormParams wp)
        {
            string zName = "[get_postData]";
            // The form fields are encoded as UTF-8 multipart data, and the content type comes back
            // through _cType.
            try
            {
                // twitpic cannot accept flg_useIndex
                _postData = wp.get_postData_multipartFormData("UTF-8", out _cType);

                // In debug mode the exact request body is written to a binary log under the work
                // directory, labelled with the account's screen name, so the bytes sent can be
                // inspected.
                if (twGirlsForm.DebugNow)
                {
                    KjLog f1 = new KjLog(
                        _f1.Env.WorkDir,
                        "[DEBUG]" + zName + " " + _ac.ScreenName,
                        0, "bin"
                        );
                    f1.writeBinData(_postData);
                    log(zName + " Got _postData, length=" + _postData.Length
                            + " file=" + f1.FileName);
                }

                // An empty body gives 0, which httpPost accepts; only a negative value counts as a
                // failure.
                return _postData.Length;
            }
            catch (Exception ex)
            {
                // Any exception while building or dumping the body is logged and reported as -1.
                // _postData may then hold a partial or default value.
                eLog(zName + ex.ToString());
                return -1;
            }
        }

        /// <summary>
        /// upload data to an Url by "HTTP.POST" method
        /// </summary>
        /// <param name="acc"></param>
        /// <returns></returns>
        public string httpPost(out HttpAccess acc)
        {
            string zName = "[httpPost]";
            // acc stays null if the method returns before its first request, so callers must
            // null-check it on NG results.
            acc = null;

            /*  http://dev.twitpic.com/docs/2/upload/

                POST http://api.twitpic.com/2/upload.json
                POST http://api.twitpic.com/2/upload.xml
                POST http://api.twitpic.com/2/upload.xml?response=dict

                HTTP POST request. For a full-page upload form to upload directly from a web form, see Uploading with a web form. (The above request URL is entirely an example. You may replace upload with photos/upload or with photo/upload.) HTTP Headers

                X-Auth-Service-Provider: (the oauth/account/verify_credentials.json URL)
                X-Verify-Credentials-Authorization: (your OAuth headers to that URL)

                If you wish to use OAuth Echo (! which twitpic hasn't reg'd yet), or if you're on a server that doesn't pass those headers through, you have an alternative: you may supply them as GET (URL) or POST parameters instead.

                1. You may use the key the other way around if you prefer: X-Verify-Credentials-Authorization first, and X-Auth-Service-Provider second.

                2. If you don't like putting oauth_token and oauth_secret into the X-Verify-Credentials-Authorization header, you may send them as separate twitpic-oauth_token and twitpic-oauth_secret keys.

                GET or POST Parameters

                key, consumer_token, consumer_secret, oauth_token, and oauth_secret go in the upload URL.
                message should be the first text field of the message

                http://api.twitpic.com/2/upload.xml?key=&consumer_token=&consumer_secret=&oauth_token=&oauth_secret=
            */

            string httpUrl = "https://api.twitpic.com/1/upload.xml";

            try
            {
                if (twGirlsForm.DebugNow) log(zName + KjString.str_Enter
                    + " Getting " + httpUrl + " Now...");

                //-------
                webPageFormParams wp = new webPageFormParams(null, 0, _log);
                // This path always sends TwitpicKeyDefault. The v2 helper instead prefers the
                // account's own AppKey_twitpic.
                wp.Add_textInput(false, "key", TwitpicKeyDefault , false, false);
                wp.Add_textInput(false, "consumer_token", _consumerToken, false, false);
                wp.Add_textInput(false, "consumer_secret", _consumerSecret, false, false);
                wp.Add_textInput(false, "oauth_token", _oauthToken, false, false);
                wp.Add_textInput(false, "oauth_secret", _oauthSecret, false, false);
                wp.Add_textInput(false, "message", _message, false, false);
                // The file goes last, after all the text fields, as the media part.
                wp.Add_fileInput(false, "media", _fname, false, false);

                // Must run before the loop, because init_postHeader reads the _cType and _postData
                // it produces.
                int szLoaded = get_postData(wp);
                if (szLoaded < 0)
                    return KjString.NG_PREFIX + " get_postData() failed, fname=" + _fname;

                if (twGirlsForm.DebugNow)
                    log(zName + " fname=\"" + _fname + "\" sz=" + szLoaded);

                // target_url changes when a redirect is followed. nextRef stays null, and cIR
                // carries cookies from one round to the next.
                string target_url = httpUrl;
                string nextRef = null;
                TripleStr cIR = new TripleStr(0);
                // Passed to isRelocated on each round; it is separate from the 16-round limit of
                // the loop below.
                const int nLoops = 3;
                // fg_post is never cleared, so every round, redirect follow-ups included, repeats
                // the POST with the same body.
                bool fg_post = true;
                int i;
                // Runs at most 16 rounds and stops early when no relocation is reported. If all 16
                // rounds report a relocation, the loop ends and the status check below applies to
                // the last response.
                for (i = 0; i < 16; i++)
                {
                    // Checked on every round, because a redirect may have replaced target_url.
                    if (KjString.isNOZLS(target_url))
                        return KjString.NG_PREFIX + " httpUrl is NOZLS";

                    // A fresh HttpAccess is made each round; the out parameter ends up holding the
                    // one from the last request.
                    acc = new HttpAccess(oAuthTwit.oAuthTwitter.web_UserAgent, target_url, nextRef, false, _f1.Env.WorkDir);
                    if (twGirlsForm.DebugNow) acc.log = _log;
                    acc.mDLG_notice = dlg_downloadNotice;
                    acc.dlg_NoticeUserInfo = "dummy";
                    acc.Header_AcceptLang = oAuthTwit.oAuthTwitter.web_AcceLang;
                    acc.Header_AcceptChar = "Shift_JIS,utf-8;q=0.7,*;q=0.7";
                    acc.Header_NoCache = false;

                    string hhName;
                    int hhPort;
                    bool hhUseSsl;
                    // Picks the host, port and SSL flag to connect to for this URL from the form's
                    // proxy settings.
                    _f1.PROXY.getServer(target_url, out hhName, out hhPort, out hhUseSsl);

                    if (fg_post)
                    {
                        if (!acc.init_postHeader(
                                hhName, hhPort, _f1.PROXY.AbsoluteURI,
                                _cType, _postData.Byte))
                            return KjString.NG_PREFIX + " init_postHeader() returned false";
                    }
                    else
                    {
                        if (!acc.init_getHeader(
                                hhName, hhPort, _f1.PROXY.AbsoluteURI,
                                true))
                            return KjString.NG_PREFIX + " init_getHeader() returned false";
                    }

                    // Cookies collected in earlier rounds are attached before sending.
                    // receivedCookies after the response merges in the new ones.
                    acc.setCookie(cIR, target_url);
                    // 120000 ms is two minutes.
                    acc.minimumWaitMsec = 120000;
                    // On a transport failure the result code is logged and returned, for example
                    // NG prefix + "RC=" + code + ":" + the same text.
                    if (!acc.getWebPage(60, 256, hhUseSsl))
                    {
                        string handl; handl =
                            " ? getWebPage(), result=" + acc.ResultCode_getWebPage
                            + " httpUrl=" + target_url;
                        eLog(zName + handl);
                        return KjString.NG_PREFIX + "RC=" + acc.ResultCode_getWebPage
                            + ":" + handl;
                    }

                    acc.receivedCookies(ref cIR);

                    // A null from isRelocated means the final response has arrived. An empty
                    // string repeats the request to the same URL, and a non-empty one becomes the
                    // next target.
                    string relo; relo = acc.isRelocated(nLoops); if (relo == null) break;
                    if (relo.Length>0) target_url = relo;

                    if (twGirlsForm.DebugNow) log(zName + "[" + i + "] TryLoop. httpUrl=" + target_url);
                }
                // Example: status 401 with a body whose message element is "x" gives NG prefix +
                // "401:x". A body without that element gives NG prefix + "401:(Unkown)".
                if (acc.ResultCode.Value>=400)
                {
                    eLog(zName + " ResultCode=" + acc.ResultCode.Value
                        + ", PageTextBody is:" + KjString.CrLf + acc.PageTextBody);

                    string mes12; mes12 = new KjString(acc.PageTextBody).Xml_getElement("message");
                    if (String.IsNullOrEmpty(mes12))
                        return KjString.NG_PREFIX + acc.ResultCode.Value + ":(Unkown)";
                    else
                        return KjString.NG_PREFIX + acc.ResultCode.Value + ":" + mes12;
                }

                if ( twGirlsForm.DebugNow ) log(zName + KjString.str_End);
                // Success returns only the OK prefix; the response itself stays available through
                // acc.
                return KjString.OK_PREFIX;
            }
            catch ( Exception ex )
            {
                // The full exception text goes both to the error log and into the returned string.
                eLog(zName + ex.ToString());
                return KjString.NGEX_PREFIX + ex.ToString();
            }
        }

        //---------------------------------------------------------------------
        //---------------------------------------------------------------------
        //---------------------------------------------------------------------
        private bool dlg_downloadNotice(int id, int recvSz, int totalSz, object userInfo) {
            string zName = null;
            try {
                // Progress callback for HttpAccess. It only logs received and total sizes in debug
                // mode and returns true, or false only if the logging throws.
                if (twGirlsForm.DebugNow) {
                    zName = "[dlg_downloadNotice]" + "[" + id + "]";
                    log(zName + " recvSz=" + recvSz + " totalSz=" + totalSz);
                }
                return true;
            } catch {
                return false;
            }
        }

        //---------------------------------------------------------------------
        //---------------------------------------------------------------------
        //---------------------------------------------------------------------
        /// <summary>
        /// upload an image file to twitpic with OAuth echo
        /// </summary>
        /// <param name="ac"></param>	
        /// <param name="imgfile"></param>	
        /// <param name="acc"></param>
        /// <returns></returns>
        private string oAuthWebRequest_uploadImage_twitpic(AccountContainer ac, string imgfile, out HttpAccess acc)
        {
            string zName = "[oAuthWebRequest_uploadImage_twitpic]";
            // The v2 upload endpoint. Unlike httpPost, the user's tokens travel in the signed echo
            // header here, not in form fields.
            string url = "http://api.twitpic.com/2/upload.xml";
            // Twitter's verify-credentials URL. Its request is signed but not sent from here; the
            // upload service uses the signature and this URL to check the user.
            string mediaUrl = "https://api.twitter.com/1/account/verify_credentials.json";
            acc = null;

            try {
                if (twGirlsForm.DebugNow) {
                    // The account name is added to the tag only in debug mode, and it also names
                    // the debug dump file below.
                    zName = zName + "[" + ac.LongName + "]";
                    log(zName + KjString.str_Enter + ", url=" + url
                            + " imgfile=" + imgfile);
                }

                // A missing OAuth object gives a bare NG prefix with no further text.
                oAuthTwit.oAuthTwitter oAuth = ac.get_oAuthTwitter();
                if (oAuth == null)
                    return KjString.NG_PREFIX;

                // check file existence
                if (!KjFile.Exists(imgfile, true))
                    return KjString.NG_PREFIX + "NOFILE:" + imgfile;
                string imgFileType = KjFile.get_fInfStrings(imgfile)[2];   //imgFt will be string.Empty for UNKOWN

                // -------------------- v2 (X-Verify-Credentials-Authorization)
                string req_url;
                // Null because a GET has no body; it is passed by reference since the signer may
                // change it.
                string postData = null;
                // Signs a GET to mediaUrl, not to the upload URL. That is what OAuth echo needs:
                // the upload service replays this signature against Twitter.
                string authorizationLine = oAuth.get_AuthorizationHeader(
                                    oAuthTwit.oAuthTwitter.Method.GET, mediaUrl, ref postData, out req_url);
                if (twGirlsForm.DebugNow) {
                    log(zName + " get_AuthorizationHeader() postdat=" + postData
                            + " req_url=" + req_url + " returned:" + KjString.CrLf
                            + authorizationLine);
                }

                if (authorizationLine.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                    return authorizationLine;
                // Prefixes the header line returned by the signer so its Authorization header is
                // sent under the X-Verify-Credentials- name that the echo scheme uses.
                authorizationLine = "X-Verify-Credentials-" + authorizationLine;

                string app_key;
                // An account-specific key wins; an empty or null one falls back to
                // TwitpicKeyDefault.
                app_key = ac.AppKey_twitpic;
                if (String.IsNullOrEmpty(app_key))
                    app_key = TwitpicKeyDefault;
                if (twGirlsForm.DebugNow) log(zName + " app_key=" + app_key);

                webPageFormParams wp = new webPageFormParams(null, 0, _log);
                wp.Add_textInput(false, "key", app_key, false, false);
                // The message text sent here is the account's LongName, not the message given to
                // the constructor.
                wp.Add_textInput(false, "message", (ac.LongName), false, false);
                wp.Add_fileInput(false, "media", imgfile, false, false);
                string tmpType;
                // Builds a separate body and content type; _postData and _cType are not touched by
                // this path.
                KjByte postData2 = wp.get_postData_multipartFormData("UTF-8", out tmpType);

                //  acc
                TripleStr cInsideRedirect = new TripleStr(0);
                string[] addlHeaders;
                addlHeaders = new string[1];
                // Names the service that the echo signature belongs to, matching the URL signed
                // above.
                addlHeaders[0] = "X-Auth-Service-Provider: " + mediaUrl;

                // httpPost_multiPart reports through its returned string, and acc may come back
                // null, which the log lines below allow for.
                string res = oAuth.httpPost_multiPart(
                            9999, url, authorizationLine, tmpType, postData2.Byte,  //its TimeLimit=9999Sec
                            ref cInsideRedirect, out acc, addlHeaders);

                // These lines are written whenever a log exists, not only in debug mode.
                if (acc == null)
                    log(zName + " httpPost_multiPart() returned " + res + ", acc is null");
                else 
                    log(zName + " httpPost_multiPart() returned " + res
                                + ", resultCode=" + acc.ResultCode.Value);

                // for DEBUG
                if ( res.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) && twGirlsForm.DebugNow ) {
                    // On failure in debug mode the whole request body is written to a .bin file on
                    // the desktop, named after zName.
                    KjLog f1; f1 = new KjLog(KjDir.DesktopDirectory + "\\" + zName +".bin", false);
                    f1.writeBin_open(true);
                    f1.writeBin_one(postData2);
                    f1.Close();
                }

                //-----
                if (twGirlsForm.DebugNow) log(zName + KjString.str_End);
                // The result string is passed up unchanged; the caller still checks the HTTP
                // status in acc.
                return res;
            } catch (Exception ex) {
                eLog(zName + ex.ToString());
                return KjString.NGEX_PREFIX + ex.ToString();
            }
        }



        /// <summary>
        /// upload the image to twitpic server by HTTP.POST method
        /// </summary>
        /// <param name="acc"></param>
        /// <returns></returns>
        public string httpPost_v2(out HttpAccess acc)
        {
            string zName = "[httpPost_v2]";
            acc = null;

            try {
                if (twGirlsForm.DebugNow) {
                    zName = zName + "[" + _ac.LongName + "]";
                    log(zName + KjString.str_Enter);
                }

                string res;
                // -------------------------------------
                //    oAuth (X-Verify-Credentials-Authorization) Edition
                // -------------------------------------
                res = oAuthWebRequest_uploadImage_twitpic(_ac, _fname, out acc);
                // Helper failures, including a missing file or a failed signature, pass through as
                // they are.
                if (res.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                    return res;

                // An OK result with no HttpAccess object has no status to check, so it is reported
                // as NG with "RC=2".
                if (acc == null)
                    return KjString.NG_PREFIX + "RC=2:acc null";
                // Same error mapping as httpPost: status 400 or more becomes NG prefix + code +
                // ":" + the XML message, or "(Unkown)" when there is none.
                if (acc.ResultCode.Value>=400)
                {
                    eLog(zName + " ResultCode=" + acc.ResultCode.Value
                        + ", PageTextBody is:" + KjString.CrLf + acc.PageTextBody);

                    string mes12; mes12 = new KjString(acc.PageTextBody).Xml_getElement("message");
                    if (String.IsNullOrEmpty(mes12))
                        return KjString.NG_PREFIX + acc.ResultCode.Value + ":(Unkown)";
                    else
                        return KjString.NG_PREFIX + acc.ResultCode.Value + ":" + mes12;
                }

                if (twGirlsForm.DebugNow) log(zName + KjString.str_End);
                // Only the OK prefix is returned; any response data stays in acc.
                return KjString.OK_PREFIX;
            } catch (Exception ex) {
                eLog(zName + ex.ToString());
                return KjString.NGEX_PREFIX + ex.ToString();
            }
        }

        //---------------------------------------------------------------------
        //---------------------------------------------------------------------
        //---------------------------------------------------------------------
        /// <summary>
        /// upload an image file to yfrog with OAuth echo
        /// </summary>
        /// <param name="ac"></param>	
        /// <param name="imgfile"></param>	
        /// <param name="acc"></param>
        /// <returns></returns>
        private string oAuthWebRequest_uploadImage_yfrog(AccountContainer ac, string imgfile, out HttpAccess acc)
        {
            string zName = "[oAuthWebRequest_uploadImage_yfrog]";
            string url = "http://yfrog.com/api/xauth_upload";
            // The XML form of verify-credentials is signed here, where the twitpic helper signs
            // the JSON form.
            string mediaUrl = "https://api.twitter.com/1/account/verify_credentials.xml";
            acc = null;

            try {
                if (twGirlsForm.DebugNow) {
                    zName = zName + "[" + ac.LongName + "]";
                    log(zName + KjString.str_Enter + ", url=" + url
                            + " imgfile=" + imgfile);
                }

                oAuthTwit.oAuthTwitter oAuth = ac.get_oAuthTwitter();
                if (oAuth == null)
                    return KjString.NG_PREFIX;

                // check file existence
                if (!KjFile.Exists(imgfile, true))
                    return KjString.NG_PREFIX + "NOFILE:" + imgfile;
                string imgFileType = KjFile.get_fInfStrings(imgfile)[2];   //imgFt will be string.Empty for UNKOWN

                // -------------------- v2 (X-Verify-Credentials-Authorization)
                // OAuth echo
                string req_url;
                string postData = null;
                string authorizationLine = oAuth.get_AuthorizationHeader(
                                    oAuthTwit.oAuthTwitter.Method.GET, mediaUrl, ref postData, out req_url);
                if (twGirlsForm.DebugNow) {
                    log(zName + " get_AuthorizationHeader() postdat=" + postData
                            + " req_url=" + req_url + " returned:" + KjString.CrLf
                            + authorizationLine);
                }

                if (authorizationLine.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                    return authorizationLine;
                authorizationLine = "X-Verify-Credentials-" + authorizationLine;

                string app_key;
                // The account's yfrog key is preferred, with yfrogKeyDefault as the fallback when
                // it is empty or null.
                app_key = ac.AppKey_yfrog;
                if (String.IsNullOrEmpty(app_key))
                    app_key = yfrogKeyDefault;
                if (twGirlsForm.DebugNow) log(zName + " app_key=" + app_key);

                webPageFormParams wp = new webPageFormParams(null, 0, _log);
                wp.Add_textInput(false, "key", app_key, false, false);
                // The yfrog body carries only the key and the media file, with no message field.
                wp.Add_fileInput(false, "media", imgfile, false, false);
                string tmpType;
                KjByte postData2 = wp.get_postData_multipartFormData("UTF-8", out tmpType);

                //  acc
                TripleStr cInsideRedirect = new TripleStr(0);
                string[] addlHeaders;
                addlHeaders = new string[1];
                addlHeaders[0] = "X-Auth-Service-Provider: " + mediaUrl;

                // Same echo upload call as the twitpic helper, with the same single
                // X-Auth-Service-Provider header.
                string res = oAuth.httpPost_multiPart(
                            9999, url, authorizationLine, tmpType, postData2.Byte,  //its TimeLimit=9999Sec
                            ref cInsideRedirect, out acc, addlHeaders);

                if (acc == null)
                    log(zName + " httpPost_multiPart() returned " + res + ", acc is null");
                else 
                    log(zName + " httpPost_multiPart() returned " + res
                                + ", resultCode=" + acc.ResultCode.Value);

                // for DEBUG
                if ( res.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal) && twGirlsForm.DebugNow ) {
                    // On failure in debug mode the request body is written to a desktop .bin file
                    // named after zName.
                    KjLog f1; f1 = new KjLog(KjDir.DesktopDirectory + "\\" + zName +".bin", false);
                    f1.writeBin_open(true);
                    f1.writeBin_one(postData2);
                    f1.Close();
                }

                //-----
                if (twGirlsForm.DebugNow) log(zName + KjString.str_End);
                // Returned unchanged; httpPost_yfrog turns HTTP error statuses into NG strings.
                return res;
            } catch (Exception ex) {
                eLog(zName + ex.ToString());
                return KjString.NGEX_PREFIX + ex.ToString();
            }
        }

        /// <summary>
        /// upload the image to yfrog server by HTTP.POST method
        /// </summary>
        /// <param name="acc"></param>
        /// <returns></returns>
        public string httpPost_yfrog(out HttpAccess acc)
        {
            string zName = "[httpPost_yfrog]";
            acc = null;

            try {
                if (twGirlsForm.DebugNow) {
                    zName = zName + "[" + _ac.LongName + "]";
                    log(zName + KjString.str_Enter);
                }

                string res;
                // -------------------------------------
                //    oAuth (X-Verify-Credentials-Authorization) Edition
                // -------------------------------------
                res = oAuthWebRequest_uploadImage_yfrog(_ac, _fname, out acc);
                // NG results from the yfrog helper, such as NOFILE or a signing failure, are
                // returned as they are.
                if (res.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal))
                    return res;

                if (acc == null)
                    return KjString.NG_PREFIX + "RC=2:acc null";
                // A yfrog error response is mapped through its XML message element in the same way
                // as the twitpic paths.
                if (acc.ResultCode.Value>=400)
                {
                    eLog(zName + " ResultCode=" + acc.ResultCode.Value
                        + ", PageTextBody is:" + KjString.CrLf + acc.PageTextBody);

                    string mes12; mes12 = new KjString(acc.PageTextBody).Xml_getElement("message");
                    if (String.IsNullOrEmpty(mes12))
                        return KjString.NG_PREFIX + acc.ResultCode.Value + ":(Unkown)";
                    else
                        return KjString.NG_PREFIX + acc.ResultCode.Value + ":" + mes12;
                }

                if (twGirlsForm.DebugNow) log(zName + KjString.str_End);
                // Success is reported as the bare OK prefix, and the response stays in acc for the
                // caller.
                return KjString.OK_PREFIX;
            } catch (Exception ex) {
                eLog(zName + ex.ToString());
                return KjString.NGEX_PREFIX + ex.ToString();
            }
        }
    }
}
