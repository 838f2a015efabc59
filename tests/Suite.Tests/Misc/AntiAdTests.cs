using AntiAdNs;
using Suite.Tests.TorveNix;
using TorveNix;
using Xunit;

namespace Suite.Tests.Misc
{
    public class AntiAdTests
    {
        [Fact]
        public void AdListDecidesUrlsAndExceptionalHosts()
        {
            using (var t = new TorveNixTestDir())
            {
                t.Write("antiAd.txt", "# ad list", "http://ads.example.com/", "$ /track.gif");
                var aa = new AntiAd(new StringUtil(null, 0), t.Dir, t.Dir, null, null, null);
                StringUtil filters;
                Assert.NotNull(aa.isListed("http://ads.example.com/b.js", null, out filters));
                Assert.NotNull(aa.isListed("www.example.com/x/track.gif", null, out filters));
                Assert.Null(aa.isListed("http://www.example.com/index.html", null, out filters));

                Assert.Equal(1, aa.isTargetHost("www.example.com"));
                aa.exceptionalHosts_addOne("www.example.com", "strict");
                aa.exceptionalHosts_addOne("ref.example.com", "referer");
                Assert.Equal(-1, aa.isTargetHost("www.example.com"));
                Assert.Equal(-2, aa.isTargetHost("ref.example.com"));
                // a request referred by a referer-mode host passes for a while
                Assert.Equal("allow:", aa.isListed("http://ads.example.com/b.js", "ref.example.com", out filters));
            }
        }

        [Fact]
        public void AffiliateIdsAreSwapped()
        {
            using (var t = new TorveNixTestDir())
            {
                var cfg = new StringUtil(null, 0);
                cfg.add("AIS.Id.amazon: mydummy-22");
                var aa = new AntiAd(cfg, t.Dir, t.Dir, null, null, null);

                string u = "http://www.amazon.co.jp/dp/4000000000/?tag=someone-22&ref=x";
                Assert.True(aa.affIdSwap_amz(ref u));
                Assert.Equal("http://www.amazon.co.jp/dp/4000000000/?tag=mydummy-22&ref=x", u);
                u = "http://www.amazon.co.jp/exec/obidos/ASIN/4000000000/someone-22/";
                Assert.True(aa.affIdSwap_amz(ref u));
                Assert.Equal("http://www.amazon.co.jp/exec/obidos/ASIN/4000000000/mydummy-22/", u);
                u = "http://www.amazon.co.jp/dp/4000000000/";
                Assert.False(aa.affIdSwap_amz(ref u));
                u = "http://www.example.com/?tag=someone-22";
                Assert.False(aa.affIdSwap_amz(ref u));

                u = "http://hb.afl.rakuten.co.jp/hgc/0/?pc=http%3A%2F%2Fitem.rakuten.co.jp%2Fshop%2Fa%2F&m=x";
                Assert.True(aa.affIdSwap_rak(ref u));
                Assert.Equal("http://item.rakuten.co.jp/shop/a/", u);
                u = "http://www.bidders.co.jp/pitem/123/aff/1/";
                Assert.True(aa.affIdSwap_bid(ref u));
                Assert.Equal("http://www.bidders.co.jp/item/123", u);
            }
        }
    }
}
