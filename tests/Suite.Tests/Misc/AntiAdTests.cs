using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using AntiAdNs;
using KjTcpIp;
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
                t.Write("antiAd.txt", "# ad list", "http://ads.example.com/", "$ /track.gif",
                    "RefSw www.example.com /img/ http://{{HOST}}{{PATH}}",
                    "UrlNotice .example.com /news/ 60000 inf=news-seen");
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

                // the Referer of a request under a swapped prefix is rewritten
                var req = new KjByte("GET /img/a.png HTTP/1.1\r\nHost: www.example.com\r\nReferer: http://other/\r\n\r\n");
                int crlf = -1;
                Assert.True(aa.RefSwap.swap("www.example.com", "GET /img/a.png HTTP/1.1", ref req, ref crlf));
                Assert.Equal("GET /img/a.png HTTP/1.1\r\nHost: www.example.com\r\nReferer: http://www.example.com/img/a.png\r\n\r\n", req.getAsAscii());

                // a watched URL is notified once per interval
                Assert.Equal("news-seen", aa.UrlNotif.getCallbackInfo("www.example.com", "www.example.com/news/a.html"));
                Assert.Null(aa.UrlNotif.getCallbackInfo("www.example.com", "www.example.com/news/b.html"));
                Assert.Null(aa.UrlNotif.getCallbackInfo("www.example.com", "www.example.com/other/"));
            }
        }

        [Fact]
        public void OnLoadListIsDownloadedThroughHttpAccess()
        {
            int port = MiscRepo.FreePort();
            var l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            l.Start();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                HttpListenerContext c = l.GetContext();
                byte[] b = Encoding.ASCII.GetBytes("http://tracker.example.net/\r\n");
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            });
            try
            {
                using (var t = new TorveNixTestDir())
                {
                    string dest = t.Dir + "\\antiAdList\\dl.txt";
                    Directory.CreateDirectory(Path.Combine(t.Dir.Replace('\\', '/'), "antiAdList"));
                    t.Write("antiAd.txt", "OnLoad.Http-Get: http://127.0.0.1:" + port + "/list.txt " + dest);
                    var saved = new ManualResetEvent(false);
                    var aa = new AntiAd(new StringUtil(null, 0), t.Dir, t.Dir, new ProxySet(false, true, null, 0, null, 0, null), null,
                        info => { saved.Set(); return true; });
                    StringUtil filters;
                    aa.isListed("http://www.example.com/", null, out filters);   // loads the list, which starts the download
                    Assert.True(saved.WaitOne(30000));
                    Assert.Equal("http://tracker.example.net/\r\n", File.ReadAllText(dest.Replace('\\', '/')));
                }
            }
            finally { l.Close(); }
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
