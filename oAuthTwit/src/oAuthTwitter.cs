/*
 * Signs and sends Twitter OAuth 1.0 requests through a proxy-aware HTTP layer, and runs the
 * request-token and access-token steps. The token pair in _oauth_token/_oauth_token_secret is the
 * shared state: the constructor can seed it from stored access tokens, get_authorizationLink
 * replaces it with a request token, and get_accessToken replaces it with the token the server
 * returns, so the usual order is get_authorizationLink, user approval (PinCode), then
 * get_accessToken. oAuthWebRequest signs with the current pair and hands off to WebRequest, which
 * retries on 502 and delegates to httpGet or httpPost, which follow relocations and carry cookies.
 * Most methods report failure as a returned string starting with a KjString prefix rather than by
 * throwing.
 */
using System;
using System.Web;
using System.Collections.Specialized;
using KjTcpIp;
using TorveNix;
using System.IO;
using System.Net;
using System.Threading;

namespace oAuthTwit
{
    /// <summary>
    /// Builds on OAuthBase for nonce, timestamp and signature generation, the query-string key
    /// names used when parsing token responses, and the inherited Log member.
    /// </summary>
    public class oAuthTwitter : OAuthBase
    {
        #region Properties
        /// <summary>
        /// Endpoint for the first OAuth step; its response body carries the temporary token pair
        /// parsed in get_authorizationLink.
        /// </summary>
        public const string REQUEST_TOKEN = "https://twitter.com/oauth/request_token";
        /// <summary>
        /// The user is sent here with the request token appended as oauth_token to approve access.
        /// </summary>
        public const string AUTHORIZE = "https://twitter.com/oauth/authorize";
        public const string ACCESS_TOKEN = "https://twitter.com/oauth/access_token";

        private string _consumerKey = "";
        private string _consumerSecret = "";
        /// <summary>
        /// Token pair used to sign every request; it holds whichever token (request or access) was
        /// obtained or supplied most recently.
        /// </summary>
        private string _oauth_token = "";
        private string _oauth_token_secret = "";
        /// <summary>
        /// Set only by the constructor, and only when both stored values are non-empty.
        /// </summary>
        private string _access_token = "";
        private string _access_token_secret = "";
        public string AuthenticityToken;
        /// <summary>
        /// Passed as the last argument to every GenerateSignature call and written to the debug
        /// log; callers set it after the user approves access.
        /// </summary>
        public string PinCode;

        #endregion
        /// <summary>
        /// Resolves host, port and scheme for each URL and supplies the AbsoluteURI flag for
        /// request headers.
        /// </summary>
        ProxySet _proxy;
        /// <summary>
        /// Passed to every HttpAccess created here.
        /// </summary>
        String _workDir;
        DbgLog _log;
        public string oAuth_Token
        {
            get { return _oauth_token; }
        }

        public string oAuth_Token_Secret
        {
            get { return _oauth_token_secret; }
        }
        #region Constructor
        /// <summary>
        /// Both logging helpers do nothing when no DbgLog was supplied, so the class works without
        /// a logger; eLog marks error lines with an extra prefix.
        /// </summary>
        void log(string mess) {
            if (_log == null) return;
            _log.wLog("[oAuthTwitter]" + mess);
        }
        void eLog(string str) {
            if (_log == null) return;
            _log.wLog("[!][oAuthTwitter]" + str);
        }
        /// <summary>
        /// Stored access tokens are used only when both are non-empty; if either is missing, the
        /// signing pair stays empty and get_AuthorizationHeader will fetch a request token before
        /// signing.
        /// </summary>
        public oAuthTwitter(string workDir, KjTcpIp.ProxySet pxy
            , string consumerKey
            , string consumerSecret
            , string access_token
            , string access_token_secret
            , DbgLog log
            ) {
            _workDir = workDir;
            _proxy = pxy;
            _consumerKey = consumerKey;
            _consumerSecret = consumerSecret;
            // Copying the access token into the signing pair lets a returning user sign requests
            // directly without repeating the authorization steps.
            if (!String.IsNullOrEmpty(access_token) && !String.IsNullOrEmpty(access_token_secret)) {
                _access_token = access_token;
                _access_token_secret = access_token_secret;
                _oauth_token = access_token;
                _oauth_token_secret = access_token_secret;
            }
            _log = log;
            // Hands the same logger to the base class so its signing code logs to the same place.
            this.Log = log;
        }

        
        #endregion

        public string ConsumerKey
        {
            get { return _consumerKey; }
        }

        public string ConsumerSecret
        {
            get { return _consumerSecret; }
        }

        #region oAuth Process
        /// <summary>
        /// ユーザー認証でログインする際に、twitter.comで認証を行うために必要なトークンを取得する
        /// </summary>
        /// <returns>認証用URL。失敗時は NG_PREFIX で始まる文字列</returns>
        public string get_authorizationLink(out string response) {
            String logM = "[get_authorizationLink]";
            response = null;
            try {
                int rc;
                // An empty postData means the request URL gets only a trailing "?" before signing;
                // the response body is returned, or an NG-prefixed string on HTTP failure.
                response = oAuthWebRequest(Method.GET, REQUEST_TOKEN, string.Empty, out rc);

                if (KjString.isNOZLS(response)) {
                    return KjString.NG_PREFIX + " No Response for " + REQUEST_TOKEN + " get";
                }

                // A successful response body is form-encoded, so it is parsed as a query string to
                // read the token and secret.
                NameValueCollection qs = HttpUtility.ParseQueryString(response);
                if (KjString.isNOZLS(qs[OAuthTokenKey])) {
                    return KjString.NG_PREFIX + " oauth_token NotFound in " + REQUEST_TOKEN + " response";
                }
                // Overwrites the signing pair with the request token, so the next signed call
                // (normally get_accessToken) uses it.
                if (KjString.notNOZLS(qs[OAuthTokenKey])) _oauth_token = qs[OAuthTokenKey];
                if (KjString.notNOZLS(qs[OAuthTokenSecretKey])) _oauth_token_secret = qs[OAuthTokenSecretKey];
                log(logM + " _oauth_token=" + _oauth_token + " _oauth_token_secret=***");
                // For a token value T the result is AUTHORIZE + "?oauth_token=" + T, which the
                // caller shows to the user.
                return AUTHORIZE + "?oauth_token=" + _oauth_token;
            } catch (Exception ex) {
                // Exceptions become a failure string, so callers only need to check the prefix.
                return KjString.NG_PREFIX + ex.ToString();
            }
        }

        /// <summary>Form of get_authorizationLink for callers that pass the response by ref.</summary>
        public string get_authorizationLink(ref string response, bool byRef = true) {
            // byRef only distinguishes this overload's signature; it is not read.
            return get_authorizationLink(out response);
        }

        /// <summary>
        /// 認証でユーザの許可を得てからtwitter.comから 認証に必要なaccess tokenを取得する
        /// </summary>
        /// <returns>成功時は OK_PREFIX、失敗時は NG_PREFIX で始まる文字列</returns>
        public string get_accessToken(out string response) {
            response = null;
            try {
                int rc;
                // Sent as POST, so the signed OAuth parameters travel in the request body rather
                // than the URL.
                response = oAuthWebRequest(Method.POST, ACCESS_TOKEN, string.Empty, out rc);

                if (KjString.isNOZLS(response)) {
                    return KjString.NG_PREFIX 
                        + rc.ToString() 
                        + ": No Response for " + ACCESS_TOKEN + " http-get";
                }
                // Passes HTTP errors from oAuthWebRequest straight to the caller, including the
                // status code and body text.
                if (response.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) return response;

                NameValueCollection qs = HttpUtility.ParseQueryString(response);
                // Each value replaces the current one only when present, so a response missing the
                // secret keeps the request-token secret.
                if (KjString.notNOZLS(qs[OAuthTokenKey])) _oauth_token = qs[OAuthTokenKey];
                if (KjString.notNOZLS(qs[OAuthTokenSecretKey])) _oauth_token_secret = qs[OAuthTokenSecretKey];
                return KjString.OK_PREFIX;
            } catch (Exception ex) {
                // Exceptions here use NGEX_PREFIX, unlike the NG_PREFIX used for a missing
                // response.
                return KjString.NGEX_PREFIX + ex.ToString();
            }
        }

        /// <summary>Form of get_accessToken for callers that pass the response by ref.</summary>
        public string get_accessToken(ref string response, bool byRef = true) {
            return get_accessToken(out response);
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// 認証のためのヘッダを作成する
        /// </summary>
        /// <param name="method">HTTP Method</param>
        /// <param name="url">ベースURL</param>
        /// <param name="postData">POSTデータ。URLエンコード済のこと。URLエンコードは = と & でスプリットしてEncode</param>
        /// <returns>認証のために付加するヘッダ(先頭を Authorization: OAuth で始める)</returns>
        public string get_AuthorizationHeader(Method method, string url, ref string postData, out string req_url) {
            String logM = "[get_AuthorizationHeader]";
            bool isDebug = false;
            // Stays null on every failure return, so callers must check the returned prefix before
            // using it.
            req_url = null;
            try {
                #region for SimpleStaticGui
                // Debug output is turned on simply by having a logger; secrets are masked as
                // "***".
                if (_log != null) {
                    isDebug = true;
                    if (isDebug) {
                        log(logM + KjString.str_Enter);
                        log(logM + "　url=" + url);
                        log(logM + "　postData=" + postData);
                        log(logM + "　cKey/cSec=" + ConsumerKey + " / ***");
                        log(logM + "　oAuth_Token=" + oAuth_Token);
                        log(logM + "　oAuth_Token_Secret=***");
                        log(logM + "　PinCode=" + PinCode);
                    }
                }
                #endregion

                // Signing needs a token pair, so when either half is empty a request token is
                // fetched first and stored in the pair; if that fails its NG-prefixed message is
                // returned in place of a header.
                if (string.IsNullOrEmpty(oAuth_Token) || string.IsNullOrEmpty(oAuth_Token_Secret)) {
                    String resp_req_token;
                    String s1 = get_authorizationLink(out resp_req_token);
                    log(logM + " get_authorizationLink() returned " + s1);
                    if (s1.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) return s1;
                }


                // A null body is treated as empty so the concatenation below never appends "null".
                if (postData == null) postData = string.Empty;

                if (isDebug) {
                    log(logM + " postData=" + postData);
                }
                if (url.IndexOf('?') > 0) {
                    url = url + "&" + postData;
                } else {
                    url = url + "?" + postData;
                }
                // The true argument tells Uri the string is already escaped, which is why postData
                // must arrive URL-encoded.
                Uri uri = new Uri(url, true);
                if (isDebug) {
                    log(logM + " uri.Query=" + uri.Query);
                }

                // A fresh nonce and timestamp are made per call and reused in both the signature
                // and the header, so they must match.
                string nonce = OAuthBase.GenerateNonce();
                string timeStamp = OAuthBase.GenerateTimeStamp();
                string sig, outUrl, querystring;

                // Besides the signature, this yields the base URL and the normalized parameter
                // string used to build req_url.
                string s = GenerateSignature(uri,
                    ConsumerKey,
                    ConsumerSecret,
                    oAuth_Token,
                    oAuth_Token_Secret,
                    method.ToString(),
                    timeStamp,
                    nonce,
                    out outUrl,
                    out querystring,
                    PinCode
                    );
                if (isDebug) {
                    log(logM + " GenerateSignature() returned " + s);
                }
                // The signature is URL-encoded before joining so characters such as "+" and "="
                // survive as one parameter value.
                querystring += "&oauth_signature=" + HttpUtility.UrlEncode(s);
                sig = s;

                if (isDebug) {
                    log(logM + " sig=" + sig + " outUrl=" + outUrl 
                        + " querystring=" + querystring
                        );
                }

                //set_http_postData
                if (method == Method.POST) {
                    // For POST the signed parameters go back to the caller through the ref
                    // postData as the body, and the URL carries no query.
                    postData = querystring;
                    querystring = "";
                }

                //URL作成
                if (querystring.Length > 0) {
                    // A "?" is added only when a query remains, so POST URLs come back as the bare
                    // base URL.
                    outUrl += "?";
                }

                //それぞれ返却する
                req_url = outUrl + querystring;
                
                String header;
                // Fields are joined as comma-separated quoted pairs; the nonce, timestamp and
                // signature here are the same values that were signed.
                header = "Authorization: OAuth realm=\"http://api.twitter.com/\",";
                header += " oauth_nonce=\"" + nonce + "\", oauth_signature_method=\"HMAC-SHA1\",";
                header += " oauth_timestamp=\"" + timeStamp + "\",";
                header += " oauth_consumer_key=\"" + ConsumerKey + "\",";
                header += " oauth_token=\"" + oAuth_Token + "\",";
                header += " oauth_signature=\"" + HttpUtility.UrlEncode(sig) + "\",";
                header += " oauth_version=\"1.0\"";

                if (isDebug) {
                    log(logM + " header is: " + header);
                }

                if (isDebug) {
                    log(logM + KjString.str_End);
                }
                // Returns the full header line including the "Authorization:" name, so it can be
                // passed as a raw header such as auth_header in httpPost_multiPart.
                return header;
            } catch (Exception ex) {
                eLog(logM + ex.ToString());
                // Errors are returned with NGEX_PREFIX in place of a header, so callers must check
                // the prefix before sending it.
                return KjString.NGEX_PREFIX + ex.ToString();
            }
        }

        /// <summary>
        /// OAo uthでの認証を行ったWebRequestを行う
        /// </summary>
        /// <param name="method">GET/POSTメソッド</param>
        /// <param name="url">リクエストベースURL</param>
        /// <param name="postData">認証用のPOSTデータ。認証に必要なquerystringを付加する際に使用される</param>
        /// <returns>結果</returns>
        public string oAuthWebRequest(Method method, string url, string postData,
        out int resultCode
        ) {
            String logM = "[oAuthWebRequest]";
            string querystring2 = String.Empty;
            string postUrl = String.Empty;
            string retRetr = String.Empty;
            // Stays -1 when no HTTP status could be read, including on exceptions.
            resultCode = -1;
            try {
                bool isDebug = false;
                
                #region for SimpleStaticGui
                if (_log != null) {
                    isDebug = true;
                    if (isDebug) {
                        log(logM + KjString.str_Enter);
                        log(logM + "　url=" + url);
                        log(logM + "　postData=" + postData);
                        log(logM + "　cKey/cSec=" + ConsumerKey + " / ***");
                        log(logM + "　PinCode=" + PinCode);
                    }
                }
                #endregion

                // Same URL-building rule as get_AuthorizationHeader: postData is joined with "&"
                // or "?" and must already be URL-encoded.
                if (postData == null) postData = string.Empty;

                log(logM + " postData=" + postData);
                if (url.IndexOf('?') > 0) {
                    url = url + "&" + postData;
                } else {
                    url = url + "?" + postData;
                }
                Uri uri = new Uri(url, true);
                if (isDebug) {
                    log(logM + " new Uri(" + url + ",true); uri.Query=" + uri.Query);
                }

                string nonce = OAuthBase.GenerateNonce();
                string timeStamp = OAuthBase.GenerateTimeStamp();
                string sig, normalizedUrl, normalizedRequestParameters;
                // Signs with whatever token pair is current, so calling before a token exists
                // signs with empty token values.
                sig = GenerateSignature(uri,
                    ConsumerKey,
                    ConsumerSecret,
                    oAuth_Token,
                    oAuth_Token_Secret,
                    method.ToString(),
                    timeStamp,
                    nonce,
                    out normalizedUrl,
                    out normalizedRequestParameters,
                    PinCode
                    );
                if (isDebug) {
                    log(logM + " GenerateSignature() returned " + sig);
                }

                querystring2 = normalizedRequestParameters;
                // The encoded signature becomes the last parameter of the query (for GET) or of
                // the body (for POST).
                querystring2 += "&oauth_signature=" + HttpUtility.UrlEncode(sig);

                if (isDebug) {
                    log(logM + " querystring=" + querystring2);
                }
                
                //set_http_postData
                if (method == Method.POST) {
                    // POST moves all signed parameters into the body; the body passed in is
                    // replaced by them.
                    postData = querystring2;
                    querystring2 = "";
                }

                //URL作成
                if (querystring2.Length > 0) {
                    normalizedUrl += "?";
                }
                // Serializes network calls made through this instance.
                lock (this) {
                    retRetr = WebRequest(method, normalizedUrl + querystring2, postData, out postUrl, out resultCode);
                }
                if (isDebug) {
                    log(logM + " WebRequest() returned resultCode=" + resultCode + ", " + retRetr);
                }
                // On HTTP errors the NG-prefixed message from WebRequest replaces the page text as
                // the result.
                if (retRetr.StartsWith(KjString.NG_PREFIX, StringComparison.Ordinal)) postUrl = retRetr;
                if (isDebug) {
                    log(logM + KjString.str_End);
                }
                // postUrl receives the page text from WebRequest, so on success the response body
                // is returned.
                return postUrl;
            } catch (Exception ex) {
                eLog(logM + ex.ToString());
                return KjString.NG_PREFIX + ex.ToString();
            }
        }

        /// <summary>Form of oAuthWebRequest for callers that pass the result code by ref.</summary>
        public string oAuthWebRequest(Method method, string url, string postData, ref int resultCode, bool byRef = true) {
            return oAuthWebRequest(method, url, postData, out resultCode);
        }

        #region supplied WebRequest Function
        /// <summary>
        /// Shared by all instances and passed to every HttpAccess created here; changing it affects
        /// every later request.
        /// </summary>
        static public string web_UserAgent = " Mozilla/5.0 (Windows; U; Windows NT 5.1; ja; rv:1.9.2) Gecko/20100115 Firefox/3.6 (.NET CLR 2.0.50727; .NET CLR 3.0.4506.2152; .NET CLR 3.5.30729)";
        /// <summary>
        /// Assigned to Header_AcceptLang on every HttpAccess created here.
        /// </summary>
        static public string web_AcceLang = "ja,en-us;q=0.7,en;q=0.3";
        public enum Method { GET, POST };
        /// <summary>
        /// Returns an OK or NG status string, while pageText and resultCode carry the body and HTTP
        /// status of the last attempt.
        /// </summary>
        private string WebRequest(Method method, string url, string postData, out string pageText, out int resultCode) {
            String logM = "[WebRequest]";
            string retrn = null;
            pageText = null;
            resultCode = -1;
            try {
                if (_log != null) {
                    log(logM + KjString.str_Enter + ", url=" + url);
                }
                // GET and POST share the same retry policy: at most three attempts, 500 ms apart.
                if (method == Method.GET) {
                    #region GetSpartan
                    // Cookies start empty for each call and carry across attempts and relocations
                    // within it.
                    TripleStr cookie = null;
                    for (int i = 0; i < 3; i++) {
                        if (i != 0) Thread.Sleep(500);
                        pageText = null;
                        resultCode = -1;
                        if (_log != null) {
                            log(logM + "[i=" + i + "] try httpGet() ...");
                        }
                        // url is passed by ref, so relocations are followed and it ends at the
                        // last URL fetched.
                        retrn = httpGet(1000, ref url, ref cookie, out KjTcpIp.HttpAccess p);

                        // p can be null or lack a status when the request failed early; the
                        // exception is swallowed so pageText stays null and resultCode stays -1.
                        try {
                            pageText = p.PageTextBody;
                        } catch { }
                        try {
                            resultCode = p.ResultCode.Value;
                        } catch { }
                        bool isRetryContinue = false;
                        // Client errors are not retried; e.g. a 401 with body B gives NG_PREFIX +
                        // "401:" + B.
                        if (400 <= resultCode && resultCode < 500) {
                            retrn = KjString.NG_PREFIX + resultCode.ToString() + ":" + pageText;
                            break;
                        }
                        // Among 5xx codes only 502 is retried; e.g. 503 fails at once as NG_PREFIX
                        // + "503:" + body.
                        if (500 <= resultCode && resultCode < 600) {
                            if (resultCode != 502) {
                                retrn = KjString.NG_PREFIX + resultCode.ToString() + ":" + pageText;
                                break;
                            } else isRetryContinue = true;
                        }
                        // Any code outside 400–599, including -1, ends the loop after one attempt;
                        // after three 502s the result from the last httpGet stays as the return
                        // value.
                        if (!isRetryContinue) break;
                    }
                    if (_log != null) {
                        log(logM + KjString.str_End + " (GET)");
                    }
                    #endregion
                } else if (method == Method.POST) {
                    #region PosTSpartan
                    // The body is converted to bytes once, before the retry loop, using the
                    // encoding named by enc.
                    string enc = "UTF-8";
                    byte[] cont_byte = TorveNix.ByteConv.Uni2Other(postData, ref enc);
                    log(logM + " posting... postData=" + postData);
                    TripleStr cookie = null;
                    for (int i = 0; i < 3; i++) {
                        if (i != 0) Thread.Sleep(500);
                        pageText = null;
                        resultCode = -1;
                        if (_log != null) {
                            log(logM + "[i=" + i + "] try httpPost() ...");
                        }
                        // Each attempt resends the same bytes with the shared cookie holder.
                        retrn = httpPost(1000, url, cont_byte, ref cookie, out KjTcpIp.HttpAccess p);
                        try {
                            pageText = p.PageTextBody;
                        } catch { }
                        try {
                            resultCode = p.ResultCode.Value;
                        } catch { }
                        bool isRetryContinue = false;
                        if (400 <= resultCode && resultCode < 500) {
                            retrn = KjString.NG_PREFIX + resultCode.ToString() + ":" + pageText;
                            break;
                        }
                        if (500 <= resultCode && resultCode < 600) {
                            if (resultCode != 502) {
                                retrn = KjString.NG_PREFIX + resultCode.ToString() + ":" + pageText;
                                break;
                            } else isRetryContinue = true;
                        }
                        if (!isRetryContinue) break;
                    }
                    if (_log != null) {
                        log(logM + KjString.str_End + " (POST)");
                    }
                    #endregion
                } else {
                    if (_log != null) {
                        log(logM + KjString.str_End + " (ERROR)");
                    }
                    // A method other than GET or POST gives just the bare NG prefix.
                    retrn = KjString.NG_PREFIX;
                }
            } catch (Exception ex) {
                eLog(logM + ex.ToString());
                // Exceptions use NGEX_PREFIX; pageText and resultCode keep whatever the last
                // attempt set.
                retrn = KjString.NGEX_PREFIX + ex.ToString();
            }
            return retrn;
        }

        /// <summary>
        /// Reads the whole response body as text; errors propagate to the caller, and the reader
        /// and response are closed either way.
        /// </summary>
        public string WebResponseGet(HttpWebRequest webRequest) {
            StreamReader responseReader = null;
            WebResponse webResponse = null;
            string returnText = "";
            try {
                webResponse = webRequest.GetResponse();
                responseReader = new StreamReader(webResponse.GetResponseStream());
                returnText = responseReader.ReadToEnd();
            } catch {
                throw;
            } finally {
                if (responseReader != null) responseReader.Close();
                if (webResponse != null) webResponse.Close();
                responseReader = null;
            }
            return returnText;
        }
        /// <summary>
        /// Fetches httpUrl, following relocations for up to 16 passes; on success the last
        /// HttpAccess is handed back in acc for reading body and status, and httpUrl holds the
        /// final URL.
        /// </summary>
        string httpGet(int exec_id, ref string httpUrl,
            ref TripleStr cookie,
            out KjTcpIp.HttpAccess acc
            ) {
            String logM = "[httpGet][exec_id=" + exec_id + "]";
            acc = null;
            int i;
            String str;
            // Passed to isRelocated on each pass.
            int maxRelocCount = 3;
            try {
                log(logM + KjString.str_Enter + " Getting " + httpUrl + " Now...");
                // Each pass builds a fresh HttpAccess for the current URL, since the URL may
                // change after a relocation.
                for (i = 0; i < 16; i++) {
                    if (KjString.isNOZLS(httpUrl)) {
                        return KjString.NG_PREFIX + " httpUrl is NOZLS";
                    }
                    // Long waits are allowed: minimumWaitMsec is 30000 and getWebPage gets 90
                    // below.
                    acc = new KjTcpIp.HttpAccess(web_UserAgent, httpUrl, null, false, _workDir);
                    acc.log = _log;
                    acc.Header_AcceptLang = web_AcceLang;
                    acc.minimumWaitMsec = 30000;

                    string hostNm;
                    int portNo;
                    bool isHttps;
                    // The proxy decides host, port and whether HTTPS is used for this URL.
                    _proxy.getServer(httpUrl, out hostNm, out portNo, out isHttps);
                    if (!acc.init_getHeader(hostNm, portNo, _proxy.AbsoluteURI, true)) {
                        return KjString.NG_PREFIX + " init_getHeader() returned false";
                    }
                    // Cookies gathered on earlier passes are sent again for the new URL.
                    acc.setCookie(cookie, httpUrl);

                    bool isSuccess = false;
                    // Up to five fetch attempts, 200 ms apart; only after all five fail does the
                    // method return NG with the last ResultCode_getWebPage.
                    for (int ii = 0; ii < 5; ii++) {
                        if (acc.getWebPage(90, exec_id, isHttps)) {
                            isSuccess = true;
                            break;
                        }
                        str = "[try:" + ii + "] acc.getWebPage() returned false"
                            + ", code=" + acc.ResultCode_getWebPage
                            + " httpUrl=" + httpUrl
                            ;
                        eLog(logM + str);
                        Thread.Sleep(200);
                    }
                    if (!isSuccess) {
                        return KjString.NG_PREFIX + "GetError:Code=" + acc.ResultCode_getWebPage.ToString() + ":";
                    }

                    // Adds this response's cookies to the shared holder so later passes and
                    // attempts send them.
                    acc.receivedCookies(ref cookie);

                    // null means no further relocation and ends the loop; a non-empty string is
                    // the next URL; an empty string repeats the same URL on the next pass.
                    str = acc.isRelocated(maxRelocCount);
                    if (str == null) break;
                    if (0 < str.Length) {
                        httpUrl = str;
                    }
                    log(logM + "[" + i + "] TryLoop. httpUrl=" + httpUrl);
                }
                log(logM + KjString.str_End);
                // Also reached when all 16 passes are used without isRelocated returning null.
                return KjString.OK_PREFIX;
            } catch (Exception ex) {
                eLog(logM + ex.ToString());
                return KjString.NG_PREFIX + ex.ToString();
            }
        }
        /// <summary>
        /// Like httpGet, but the first pass sends postData as a form-encoded POST body; url is
        /// taken by value, so the final location is not returned.
        /// </summary>
        string httpPost(int exec_id, string url, byte[] postData,
            ref TripleStr cookie, out KjTcpIp.HttpAccess acc) {
            String logM = "[httpPost][exec_id=" + exec_id + "]";
            acc = null;
            int i;
            String str, httpUrl;
            // Stays true until a relocation gives a new URL; after that, passes are sent as GET
            // without the body.
            bool isFirstPost = true;
            int maxRelocCount = 3;
            try {
                log(logM + KjString.str_Enter + " Getting " + url + " Now...");
                httpUrl = url;
                for (i = 0; i < 16; i++) {
                    if (KjString.isNOZLS(httpUrl)) {
                        return KjString.NG_PREFIX + " httpUrl is NOZLS";
                    }
                    acc = new KjTcpIp.HttpAccess(web_UserAgent, httpUrl, null, false, _workDir);
                    acc.log = _log;
                    acc.Header_AcceptLang = web_AcceLang;
                    acc.minimumWaitMsec = 30000;

                    string hostNm;
                    int portNo;
                    bool isHttps;
                    _proxy.getServer(httpUrl, out hostNm, out portNo, out isHttps);
                    // The content type is fixed to form encoding here, matching the URL-encoded
                    // parameters built by oAuthWebRequest.
                    if (isFirstPost) {
                        String contentType = "application/x-www-form-urlencoded";
                        if (!acc.init_postHeader(hostNm, portNo, _proxy.AbsoluteURI,
                            contentType, postData)) {
                            return KjString.NG_PREFIX + " init_postHeader() returned false";
                        }
                    } else {
                        // Requests after a relocation carry no body, so a redirected POST is
                        // followed as a GET.
                        if (!acc.init_getHeader(hostNm, portNo, _proxy.AbsoluteURI, true)) {
                            return KjString.NG_PREFIX + " init_getHeader() returned false";
                        }
                    }
                    acc.setCookie(cookie, httpUrl);

                    bool isSuccess = false;
                    for (int ii = 0; ii < 5; ii++) {
                        if (acc.getWebPage(90, exec_id, isHttps)) {
                            isSuccess = true;
                            break;
                        }
                        str = "[try:" + ii + "] acc.getWebPage() returned false"
                            + ", code=" + acc.ResultCode_getWebPage
                            + " httpUrl=" + httpUrl
                            ;
                        eLog(logM + str);
                        Thread.Sleep(200);
                    }
                    if (!isSuccess) {
                        return KjString.NG_PREFIX + "GetError:Code=" + acc.ResultCode_getWebPage.ToString()
                            + ":";
                    }

                    acc.receivedCookies(ref cookie);

                    str = acc.isRelocated(maxRelocCount);
                    if (str == null) break;
                    // An empty relocation string keeps isFirstPost true, so the same URL is posted
                    // again with the body.
                    if (0 < str.Length) {
                        httpUrl = str;
                        isFirstPost = false;
                    }
                    log(logM + "[" + i + "] TryLoop. httpUrl=" + httpUrl);
                }
                log(logM + KjString.str_End);
                return KjString.OK_PREFIX;
            } catch (Exception ex) {
                eLog(logM + ex.ToString());
                return KjString.NG_PREFIX + ex.ToString();
            }
        }

        /// <summary>
        /// Posts a body with a caller-chosen content type and raw headers, following relocations
        /// like httpPost; the result is OK_PREFIX or NG_PREFIX followed by the final HTTP status
        /// and ":", e.g. OK_PREFIX + "200:".
        /// </summary>
        public string httpPost_multiPart(int exec_id,
            string url, string auth_header, string cType, byte[] postData,
            ref TripleStr cookie, out KjTcpIp.HttpAccess acc, string[] add_headers) {
            String logM = "[httpPost_multiPart][exec_id=" + exec_id + "]";
            acc = null;
            int i;
            String str, httpUrl;
            bool isFirstPost = true;
            int maxRelocCount = 3;
            try {
                log(logM + KjString.str_Enter + " Posting " + url + " Now...");
                httpUrl = url;
                for (i = 0; i < 16; i++) {
                    if (KjString.isNOZLS(httpUrl)) {
                        return KjString.NG_PREFIX + " httpUrl is NOZLS";
                    }
                    acc = new KjTcpIp.HttpAccess(web_UserAgent, httpUrl, null, false, _workDir);
                    acc.log = _log;
                    acc.Header_AcceptLang = web_AcceLang;
                    acc.minimumWaitMsec = 30000;

                    string hostNm;
                    int portNo;
                    bool isHttps;
                    _proxy.getServer(httpUrl, out hostNm, out portNo, out isHttps);

                    // auth_header and the extra headers are added on every pass, including passes
                    // that follow a relocation; a null or empty add_headers array adds nothing.
                    acc.addHeader(auth_header);
                    if (add_headers != null && 0 < add_headers.Length) {
                        for (int yy = 0; yy < add_headers.Length; yy++) acc.addHeader(add_headers[yy]);
                    }
                    // cType is sent unchanged, so the caller must supply any boundary parameter
                    // the body needs.
                    if (isFirstPost) {
                        if (!acc.init_postHeader(hostNm, portNo, _proxy.AbsoluteURI, cType, postData)) {
                            return KjString.NG_PREFIX + " init_postHeader() returned false";
                        }
                    } else {
                        if (!acc.init_getHeader(hostNm, portNo, _proxy.AbsoluteURI, true)) {
                            return KjString.NG_PREFIX + " init_getHeader() returned false";
                        }
                    }
                    acc.setCookie(cookie, httpUrl);
                    bool isSuccess = false;
                    // Fewer, slower retries than httpGet and httpPost: up to three attempts, 2 s
                    // apart, with no wait before the first.
                    for (int ii = 0; ii < 3; ii++) {
                        if (ii != 0) Thread.Sleep(2000);
                        if (acc.getWebPage(90, exec_id, isHttps)) {
                            isSuccess = true;
                            break;
                        }
                        str = " ? getWebPage(), ii=" + ii
                            + " httpUrl=" + httpUrl;
                        eLog(logM + str);
                    }
                    if (!isSuccess) {
                        return KjString.NG_PREFIX + "GetError:RC=" + acc.ResultCode_getWebPage;
                    }

                    acc.receivedCookies(ref cookie);

                    str = acc.isRelocated(maxRelocCount);
                    if (str == null) break;
                    if (0 < str.Length) {
                        httpUrl = str;
                        isFirstPost = false;
                    }
                    log(logM + "[" + i + "] TryLoop. httpUrl=" + httpUrl);
                }
                // Any final status of 400 or above is reported as failure even though the transfer
                // itself succeeded; a missing status throws and is returned as NGEX_PREFIX.
                if (acc.ResultCode.Value >= 400) {
                    return KjString.NG_PREFIX + acc.ResultCode.Value.ToString() + ":";
                }
                log(logM + KjString.str_End);
                // The status is appended so callers can tell apart success codes such as 200 and
                // 201.
                return KjString.OK_PREFIX + acc.ResultCode.Value.ToString() + ":";
            } catch (Exception ex) {
                eLog(logM + ex.ToString());
                return KjString.NGEX_PREFIX + ex.ToString();
            }
        }
        #endregion
        #endregion
    }
}
