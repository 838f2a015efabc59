using System;
using oAuthTwit;
using Xunit;

namespace Suite.Tests.Misc
{
    public class OAuthTests
    {
        /// <summary>The HMAC-SHA1 example of the OAuth Core 1.0a specification (appendix A.5).</summary>
        [Fact]
        public void SignatureMatchesTheSpecificationExample()
        {
            var tw = new oAuthTwitter(null, null, "dpf43f3p2l4k3l03", "kd94hf93k423kf44", "nnch734d00sl2jdk", "pfkkdhi9sl3r4s00", null);
            string url, prms;
            string sig = tw.GenerateSignature(new Uri("http://photos.example.net/photos?file=vacation.jpg&size=original"),
                tw.ConsumerKey, tw.ConsumerSecret, tw.oAuth_Token, tw.oAuth_Token_Secret,
                oAuthTwitter.Method.GET.ToString(), "1191242096", "kllo9940pd9333jh", out url, out prms, null);
            Assert.Equal("tR3+Ty81lMeYAr/Fid0kMTYa/WM=", sig);
            Assert.Equal("http://photos.example.net/photos", url);
            Assert.Equal("file=vacation.jpg&oauth_consumer_key=dpf43f3p2l4k3l03&oauth_nonce=kllo9940pd9333jh"
                + "&oauth_signature_method=HMAC-SHA1&oauth_timestamp=1191242096&oauth_token=nnch734d00sl2jdk"
                + "&oauth_version=1.0&size=original", prms);

            // the verifier (1.0a) is signed too
            string sig2 = tw.GenerateSignature(new Uri("http://photos.example.net/photos?file=vacation.jpg&size=original"),
                tw.ConsumerKey, tw.ConsumerSecret, tw.oAuth_Token, tw.oAuth_Token_Secret,
                "GET", "1191242096", "kllo9940pd9333jh", out url, out prms, "1234");
            Assert.Contains("&oauth_verifier=1234", prms);
            Assert.NotEqual(sig, sig2);
        }

    }
}
