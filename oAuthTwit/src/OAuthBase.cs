using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using TorveNix;

namespace oAuthTwit
{
    /// <summary>
    /// OAuth 1.0a signing (HMAC-SHA1): nonce, timestamp, the normalized request and its signature.
    /// The query of the Uri passed to GenerateSignature holds the request parameters, already
    /// URL-encoded; each value is decoded and encoded again by UrlEncode, as OAuth normalizes them.
    /// </summary>
    public class OAuthBase
    {
        public const string OAuthVersion = "1.0";
        public const string OAuthConsumerKeyKey = "oauth_consumer_key";
        public const string OAuthVersionKey = "oauth_version";
        public const string OAuthSignatureMethodKey = "oauth_signature_method";
        public const string OAuthTimestampKey = "oauth_timestamp";
        public const string OAuthNonceKey = "oauth_nonce";
        public const string OAuthTokenKey = "oauth_token";
        public const string OAuthTokenSecretKey = "oauth_token_secret";
        public const string OAuthVerifierKey = "oauth_verifier";
        public const string HMACSHA1SignatureType = "HMAC-SHA1";

        const string unreservedChars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-_.~";
        static readonly Random random = new Random();

        DbgLog _baseLog;
        public DbgLog Log {
            get { return _baseLog; }
            set { _baseLog = value; }
        }

        /// <summary>RFC 3986 percent-encoding with upper-case hex, as OAuth requires.</summary>
        public static string UrlEncode(string value) {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(value ?? "")) {
                if (unreservedChars.IndexOf((char)b) >= 0) sb.Append((char)b);
                else sb.Append('%').Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        public static string GenerateTimeStamp() {
            TimeSpan ts = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return Convert.ToInt64(ts.TotalSeconds).ToString();
        }

        public static string GenerateNonce() {
            lock (random) {
                return random.Next(123400, 9999999).ToString();
            }
        }

        /// <summary>
        /// Signs the request. normalizedUrl is scheme://host[:port]/path, normalizedRequestParameters
        /// the sorted parameters (request and oauth_*) joined by '&amp;', without oauth_signature.
        /// </summary>
        public string GenerateSignature(Uri url, string consumerKey, string consumerSecret,
            string token, string tokenSecret, string httpMethod, string timeStamp, string nonce,
            out string normalizedUrl, out string normalizedRequestParameters, string verifier) {
            List<KeyValuePair<string, string>> prms = new List<KeyValuePair<string, string>>();
            // Mono's Uri.Query unescapes the values, so the query is cut from the string as given.
            string query = url.OriginalString;
            query = query.IndexOf('?') < 0 ? "" : query.Substring(query.IndexOf('?'));
            if (query.StartsWith("?")) query = query.Substring(1);
            foreach (string pair in query.Split('&')) {
                if (pair.Length == 0 || pair.StartsWith("oauth_")) continue;
                int eq = pair.IndexOf('=');
                if (eq < 0) prms.Add(new KeyValuePair<string, string>(pair, ""));
                else prms.Add(new KeyValuePair<string, string>(pair.Substring(0, eq), UrlEncode(Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' ')))));
            }
            prms.Add(new KeyValuePair<string, string>(OAuthVersionKey, OAuthVersion));
            prms.Add(new KeyValuePair<string, string>(OAuthNonceKey, nonce));
            prms.Add(new KeyValuePair<string, string>(OAuthTimestampKey, timeStamp));
            prms.Add(new KeyValuePair<string, string>(OAuthSignatureMethodKey, HMACSHA1SignatureType));
            prms.Add(new KeyValuePair<string, string>(OAuthConsumerKeyKey, consumerKey));
            if (!string.IsNullOrEmpty(token)) prms.Add(new KeyValuePair<string, string>(OAuthTokenKey, token));
            if (!string.IsNullOrEmpty(verifier)) prms.Add(new KeyValuePair<string, string>(OAuthVerifierKey, verifier));
            prms.Sort((a, b) => {
                int c = string.CompareOrdinal(a.Key, b.Key);
                return c != 0 ? c : string.CompareOrdinal(a.Value, b.Value);
            });

            normalizedUrl = url.Scheme + "://" + url.Host;
            if (!((url.Scheme == "http" && url.Port == 80) || (url.Scheme == "https" && url.Port == 443))) {
                normalizedUrl += ":" + url.Port;
            }
            normalizedUrl += url.AbsolutePath;

            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> p in prms) {
                if (sb.Length > 0) sb.Append('&');
                sb.Append(p.Key).Append('=').Append(p.Value);
            }
            normalizedRequestParameters = sb.ToString();

            string signatureBase = httpMethod.ToUpper() + "&" + UrlEncode(normalizedUrl) + "&" + UrlEncode(normalizedRequestParameters);
            if (_baseLog != null) _baseLog.wLog("[OAuthBase] signatureBase=" + signatureBase);

            using (HMACSHA1 hmac = new HMACSHA1(Encoding.ASCII.GetBytes(UrlEncode(consumerSecret) + "&" + UrlEncode(tokenSecret)))) {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(signatureBase)));
            }
        }
    }
}
